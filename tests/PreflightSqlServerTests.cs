/*
 * Runs Preflight.CheckExistingSqlServer against a SqlServerStandIn set up for each case, where sa
 * is sysadmin and app is not. Each case gives extra settings, the login, a backup header as
 * Name=Value text (null passes no backup), and a pattern the single finding must match, or null
 * when no finding is expected.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using SQLPlannerSetup.Stubs;
using Xunit;

namespace SQLPlannerSetup.Tests
{
    public class PreflightSqlServerTests
    {
        [Theory]
        [InlineData("", "sa", "Secret1", "SoftwareVersionMajor=16\nCompatibilityLevel=160", null)]
        [InlineData("", "app", "pw", null, @"^\[BLOCKER\] The login 'app' is not a member of the sysadmin role")]
        [InlineData("", "sa", "wrong", null, @"^\[BLOCKER\] Could not connect to SQL Server .*Login failed for user 'sa'\.")]
        [InlineData("--machine OTHERBOX", "sa", "Secret1", "SoftwareVersionMajor=17", @"^\[BLOCKER\] SQL Server .* is running on a different machine \(OTHERBOX\)")]
        [InlineData("--version 12", "sa", "Secret1", null, @"^\[WARNING\] SQL Server major version 12 \(Express Edition \(64-bit\)\) is older than SQL Server 2016\.")]
        [InlineData("", "sa", "Secret1", "SoftwareVersionMajor=17", @"^\[BLOCKER\] SQLPlanner\.bak was created on SQL Server major version 17, but .* is major version 16\.")]
        [InlineData("--version 17", "sa", "Secret1", "SoftwareVersionMajor=16\nCompatibilityLevel=100", @"^\[WARNING\] SQLPlanner\.bak has compatibility level 100,")]
        [InlineData("", "sa", "Secret1", "not a header", @"^\[WARNING\] Could not read the backup header of .*incorrectly formed")]
        public void CheckExistingSqlServer_FindsWhatTheServerAndBackupCallFor(string settings, string user, string password, string backup, string finding)
        {
            // Empty entries are dropped, so a case with no settings adds no arguments.
            var server = new SqlServerStandIn(("--port 0 --login sa:Secret1:sysadmin --login app:pw " + settings).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            string backupPath = Path.GetTempFileName();
            // The temp file is made in every case so the finally block can delete it, but it is
            // passed only when a header is given.
            File.WriteAllText(backupPath, backup ?? "");
            server.Start();
            try
            {
                var issues = Preflight.CheckExistingSqlServer("127.0.0.1," + server.Port, user, password, backup == null ? null : backupPath);

                if (finding == null) Assert.Empty(issues);
                else Assert.Matches(finding, Assert.Single(issues).ToString());
            }
            finally
            {
                SqlConnection.ClearAllPools();
                server.Stop();
                File.Delete(backupPath);
            }
        }
    }
}
