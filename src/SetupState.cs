/*
 * Saves and reloads the site, app pool and certificate settings that setup used, as one key=value
 * line per field in a text file. Write creates the folder if needed and writes all six lines; Read
 * parses them back into a new object, skipping lines it cannot use.
 */
using System.IO;

namespace SQLPlannerSetup
{
    public class SetupState
    {
        public string SiteName;
        public string RootAppPoolName;
        public string AppPoolName;
        public string CertThumbprint;
        /// <summary>
        /// Defaults to true, and Read keeps it true unless the stored value parses as false.
        /// </summary>
        public bool UseHttps = true;

        // Only true when setup created the certificate itself.
        public bool CertWasGeneratedBySetup;

        public static void Write(string path, SetupState state)
        {
            string dir = Path.GetDirectoryName(path);
            // An empty directory means a bare file name in the current folder, so nothing is
            // created.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Booleans are written as "True" or "False", which bool.TryParse in Read accepts back.
            string[] lines =
            {
                "SiteName="                  + state.SiteName,
                "RootAppPoolName="           + state.RootAppPoolName,
                "AppPoolName="               + state.AppPoolName,
                "CertThumbprint="            + state.CertThumbprint,
                "CertWasGeneratedBySetup="   + state.CertWasGeneratedBySetup.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "UseHttps="                  + state.UseHttps.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            File.WriteAllLines(path, lines);
        }

        public static SetupState Read(string path)
        {
            // A missing file gives null rather than an object with default values.
            if (!File.Exists(path)) return null;
            var state = new SetupState();
            foreach (string line in File.ReadAllLines(path))
            {
                // Splits on the first '=', so a value may itself hold '='; for example
                // "SiteName=a=b" gives the value "a=b".
                int eq = line.IndexOf('=');
                // Skips lines with no '=' (-1) and lines with an empty key (0).
                if (eq <= 0) continue;
                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1);
                switch (key)
                {
                    case "SiteName":                state.SiteName = value; break;
                    case "RootAppPoolName":         state.RootAppPoolName = value; break;
                    case "AppPoolName":             state.AppPoolName = value; break;
                    case "CertThumbprint":          state.CertThumbprint = value; break;
                    // The two fallbacks differ: an unreadable UseHttps becomes true, an unreadable
                    // CertWasGeneratedBySetup becomes false; "UseHttps=yes" fails TryParse and
                    // gives true.
                    case "UseHttps":                bool u; state.UseHttps = !bool.TryParse(value, out u) || u; break;
                    case "CertWasGeneratedBySetup": bool g; state.CertWasGeneratedBySetup = bool.TryParse(value, out g) && g; break;
                }
            }
            return state;
        }
    }
}
