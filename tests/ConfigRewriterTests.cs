/*
 * Checks ConfigRewriter against files written into a fresh temporary folder. The shipped JSON and
 * XML text plays the part of what setup finds on disk, Run rewrites the connection details and job
 * paths, and each test then reads back the files and the lines passed to the log callback. A
 * target whose file was never written is expected to be logged as skipped. The constructor builds
 * the targets and folders, and Dispose removes the whole folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SQLPlannerSetup.Tests
{
    public class ConfigRewriterTests : IDisposable
    {
        /// <summary>
        /// Each \\\\ in this C# literal is one escaped backslash in the JSON; the connection string
        /// and three job paths give the six substitutions the first test expects. It is internal so
        /// ExampleTests can write the same text.
        /// </summary>
        internal const string ShippedJson =
            "{ \"ConnectionStrings\": { \"Db\": \"Server=.\\\\SQL2012EXPRESS;Database=SQLPlanner;uid=sa;Password=PLACEHOLDER_PASSWORD\" },\n" +
            "  \"Jobs\": [ \"E:\\\\MyDotNetProjects\\\\SQLTaskRunConsoleApp\\\\SQLTaskRunConsoleApp\\\\bin\\\\Debug\\\\SQLTaskRunConsoleApp.exe\",\n" +
            "            \"E:\\\\SQLPlannerMon\\\\mssqlplanner\\\\DatabaseManagerReportGenerator\\\\bin\\\\Debug\\\\net10.0\\\\DatabaseManagerReportGenerator.exe\",\n" +
            "            \"E:\\\\SQLPlannerMon\\\\mssqlplanner\\\\BiReportRunner\\\\bin\\\\Debug\\\\net10.0\\\\BiReportRunner.exe\" ] }";
        /// <summary>
        /// The first line is one add element whose connectionString the tests parse back, and the
        /// Job path on the second line is expected to stay as it is.
        /// </summary>
        internal const string ShippedConfig =
            "<add connectionString=\"Data Source=DRALADEX-PC\\SQL2012EXPRESS;uid=sa;Password=PLACEHOLDER_PASSWORD\" />\n" +
            "<add key=\"Job\" value=\"E:\\MyDotNetProjects\\SQLTaskRunConsoleApp\\SQLTaskRunConsoleApp\\bin\\Debug\\SQLTaskRunConsoleApp.exe\" />";

        /// <summary>
        /// Each test gets its own folder, because xUnit makes a new instance for every test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "cfg" + Guid.NewGuid().ToString("N"));
        readonly List<string> log = new List<string>();
        readonly List<ConfigRewriter.FileTarget> targets;

        public ConfigRewriterTests()
        {
            targets = ConfigRewriter.DefaultTargets(root);
            // CreateDirectory creates root along with its Release subfolder.
            Directory.CreateDirectory(Path.Combine(root, "Release"));
        }

        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void Run_RewritesEachTargetAsItsKindIsWritten()
        {
            File.WriteAllText(targets[0].Path, ShippedJson);
            File.WriteAllText(targets[3].Path, ShippedConfig);

            // Only targets 0 and 3 have files, so the other three are expected to be logged as
            // skipped, in target order.
            ConfigRewriter.Run(targets, @"DBHOST\PROD", "planner", "S3cret", log.Add);

            string json = File.ReadAllText(targets[0].Path);
            // The server name's backslash comes out doubled because the JSON escapes it.
            Assert.Contains(@"Server=DBHOST\\PROD;Database=SQLPlanner;uid=planner;Password=S3cret", json);
            Assert.Contains(@"C:\\SQLMaintenancePlanner\\Release\\SQLTaskRunConsoleApp.exe", json);
            Assert.Contains(@"C:\\SQLMaintenancePlanner\\DatabaseManagerReportGenerator\\DatabaseManagerReportGenerator.exe", json);
            Assert.Contains(@"C:\\SQLMaintenancePlanner\\BiReportRunner\\BiReportRunner.exe", json);
            string config = File.ReadAllText(targets[3].Path);
            Assert.Contains(@"Data Source=DBHOST\PROD;uid=planner;Password=S3cret", config);
            // The config's E: job path is left alone, so its 3 substitutions are the server, the
            // login and the password only.
            Assert.Contains(@"E:\MyDotNetProjects\SQLTaskRunConsoleApp", config);
            Assert.Equal(new[]
            {
                "Configured: " + targets[0].Path + " (6 substitution(s)).",
                "Skipped (not found): " + targets[1].Path,
                "Skipped (not found): " + targets[2].Path,
                "Configured: " + targets[3].Path + " (3 substitution(s)).",
                "Skipped (not found): " + targets[4].Path
            }, log);
        }

        [Fact]
        public void Run_QuotesAndEscapesALoginAndPasswordThatHoldSpecialCharacters()
        {
            File.WriteAllText(targets[0].Path, ShippedJson);
            File.WriteAllText(targets[3].Path, ShippedConfig);

            // The password holds ; and " and the login holds a backslash, so each file kind must
            // quote and escape them in its own way.
            ConfigRewriter.Run(new[] { targets[0], targets[3] }, "HOST", @"dom\app", "p&\"<;x", log.Add);

            // In the JSON the password is wrapped in single quotes with its double quote escaped,
            // and the login's backslash is doubled.
            Assert.Contains(@"uid=dom\\app;Password='p&\""<;x'""", File.ReadAllText(targets[0].Path));
            // Decoding the XML attribute and then parsing the connection string must give back the
            // exact login and password.
            string connection = System.Xml.Linq.XElement.Parse(File.ReadAllText(targets[3].Path).Split('\n')[0]).Attribute("connectionString").Value;
            var parsed = new System.Data.SqlClient.SqlConnectionStringBuilder(connection);
            Assert.Equal(@"dom\app", parsed.UserID);
            Assert.Equal("p&\"<;x", parsed.Password);
        }

        [Fact]
        public void Run_LeavesALoginThatBeginsWithSaAsAWhole()
        {
            File.WriteAllText(targets[3].Path, ShippedConfig);

            ConfigRewriter.Run(new[] { targets[3] }, "HOST", "sales_app", "pw", log.Add);
            // The second run must find nothing left to replace; if the uid=sa at the start of
            // uid=sales_app were replaced again, the file would read uid=sales_apples_app.
            ConfigRewriter.Run(new[] { targets[3] }, "HOST", "sales_app", "pw", log.Add);

            Assert.Contains("uid=sales_app;Password=pw", File.ReadAllText(targets[3].Path));
            Assert.Equal("Configured: " + targets[3].Path + " (3 substitution(s)).", log[0]);
            Assert.StartsWith("WARNING: " + targets[3].Path + " -- nothing was substituted", log[1]);
        }

        [Fact]
        public void Run_WarnsWhenNothingOrNotEverythingWasReplaced()
        {
            File.WriteAllText(targets[0].Path, "{ \"Db\": \"Server=prod;uid=app\" }");
            File.WriteAllText(targets[3].Path, ShippedConfig);

            // The JSON holds none of the shipped values, and the new server name itself contains
            // SQL2012EXPRESS, so the config is flagged as still holding it.
            ConfigRewriter.Run(new[] { targets[0], targets[3] }, @"HOST\SQL2012EXPRESS", "planner", "pw", log.Add);

            Assert.StartsWith("WARNING: " + targets[0].Path + " -- nothing was substituted", log[0]);
            Assert.Contains("the placeholder 'SQL2012EXPRESS' is STILL present", log[1]);
        }

        [Fact]
        public void Run_LogsAFileThatCannotBeReadAndGoesOn()
        {
            File.WriteAllText(targets[3].Path, ShippedConfig);
            File.WriteAllText(targets[4].Path, ShippedConfig);

            // Another program holding the file open keeps it from being read.
            using (new FileStream(targets[3].Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                ConfigRewriter.Run(new[] { targets[3], targets[4] }, "HOST", "planner", "pw", log.Add);

            Assert.StartsWith("Error configuring " + targets[3].Path + ": ", log[0]);
            Assert.Equal("Configured: " + targets[4].Path + " (3 substitution(s)).", log[1]);
        }

        [Fact]
        public void ValidateConfiguredExePaths_WarnsOnlyForReferencedProgramsThatAreMissing()
        {
            // With no appsettings.json under root, nothing is checked and nothing is logged.
            ConfigRewriter.ValidateConfiguredExePaths(root, log.Add);
            Assert.Empty(log);

            // An appsettings.json that names a program which is not on disk should draw exactly
            // one warning.
            File.WriteAllText(targets[0].Path, "{ \"Job\": \"C:\\\\SQLMaintenancePlanner\\\\BiReportRunner\\\\BiReportRunner.exe\" }");
            ConfigRewriter.ValidateConfiguredExePaths(root, log.Add);

            Assert.Equal(new[] { "WARNING: appsettings.json points at 'C:\\SQLMaintenancePlanner\\BiReportRunner\\BiReportRunner.exe', but that file was NOT installed. " +
                "The scheduled job that runs it will fail until this component is shipped in the setup package." }, log);
        }
    }
}
