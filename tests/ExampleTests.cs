/*
 * Runs Example.Main end to end against a SqlServerStandIn on a free loopback port, with every
 * default target file written first. Three calls in turn check the usage exit code, that a login
 * outside sysadmin stops setup before any file is touched, and that a sysadmin login rewrites
 * appsettings.json and saves a state file that can be read back.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using SQLPlannerSetup.Stubs;
using Xunit;

namespace SQLPlannerSetup.Tests
{
    public class ExampleTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "deploy" + Guid.NewGuid().ToString("N"));

        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void Main_RewritesTheFilesOnlyAfterPreflightPasses()
        {
            foreach (ConfigRewriter.FileTarget t in ConfigRewriter.DefaultTargets(root))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(t.Path));
                File.WriteAllText(t.Path, t.Path.EndsWith(".json") ? ConfigRewriterTests.ShippedJson : ConfigRewriterTests.ShippedConfig);
            }
            string appsettings = Path.Combine(root, "appsettings.json");
            // Port 0 lets the OS pick a free port, which is read back through Port; planner is
            // sysadmin and app is not.
            var server = new SqlServerStandIn(new[] { "--port", "0", "--login", "planner:S3cret:sysadmin", "--login", "app:pw" });
            server.Start();
            try
            {
                string sql = "127.0.0.1," + server.Port;
                Assert.Equal(2, Example.Main(new[] { root }));
                Assert.Equal(1, Example.Main(new[] { root, sql, "app", "pw" }));
                Assert.Equal(ConfigRewriterTests.ShippedJson, File.ReadAllText(appsettings));
                Assert.False(File.Exists(Path.Combine(root, "setup.state")));

                Assert.Equal(0, Example.Main(new[] { root, sql, "planner", "S3cret" }));
                Assert.Contains("Server=" + sql + ";Database=SQLPlanner;uid=planner;Password=S3cret", File.ReadAllText(appsettings));
                Assert.Equal("SQLPlannerExample", SetupState.Read(Path.Combine(root, "setup.state")).SiteName);
            }
            finally
            {
                SqlConnection.ClearAllPools();
                server.Stop();
            }
        }
    }
}
