/*
 * Carries one progress update: message, percent, and whether to overwrite.
 */
namespace SQLPlannerSetup
{
    public class SqlInstallProgress
    {
        public string Message;   // Text to display
        public int Percent;
        public bool ReplaceLastLine;
    }
}
