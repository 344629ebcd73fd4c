/*
 * Exercises Preflight.CheckMachine on the real machine and Preflight.Report on issues built by
 * hand. The restart test writes and then removes a key under HKEY_LOCAL_MACHINE, so it needs the
 * rights to do so, and it expects no other finding when no disk space is demanded.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace SQLPlannerSetup.Tests
{
    public class PreflightMachineTests
    {
        const string RebootRequired = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

        [Fact]
        public void CheckMachine_BlocksWhenTheDiskIsTooSmall()
        {
            // A space demand of 1e12 is more than drive C: can hold, so a blocker naming the drive
            // is expected.
            List<PreflightIssue> issues = Preflight.CheckMachine(1e12, false);

            Assert.Contains(issues, i => i.Severity == PreflightSeverity.Blocker && i.Problem.StartsWith("Drive C: has "));
        }

        [Fact]
        public void CheckMachine_PendingRestartBlocksOnlyWhenAsked()
        {
            // Creating this key makes CheckMachine see a pending restart.
            Registry.LocalMachine.CreateSubKey(RebootRequired).Close();
            try
            {
                PreflightIssue blocker = Assert.Single(Preflight.CheckMachine(0, true));
                PreflightIssue warning = Assert.Single(Preflight.CheckMachine(0, false));

                Assert.Equal(PreflightSeverity.Blocker, blocker.Severity);
                Assert.Equal(PreflightSeverity.Warning, warning.Severity);
                Assert.Equal("This computer has a restart pending (Windows Update is waiting for a restart).", warning.Problem);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(RebootRequired);
            }
            // Once the key is gone, no issue is left even with restarts set to block.
            Assert.Empty(Preflight.CheckMachine(0, true));
        }

        [Fact]
        public void Report_LogsEveryFindingAndFailsOnlyOnABlocker()
        {
            var warning = new PreflightIssue(PreflightSeverity.Warning, "Old server.", "Upgrade it.");
            var blocker = new PreflightIssue(PreflightSeverity.Blocker, "No space.", null);
            var log = new List<string>();

            Assert.True(Preflight.Report(new List<PreflightIssue> { warning }, log.Add));
            // The log gathers the lines from both calls; a fix follows on a new indented line
            // after an arrow, and a null fix adds nothing.
            Assert.False(Preflight.Report(new List<PreflightIssue> { blocker, warning }, log.Add));

            string fix = System.Environment.NewLine + "            -> Upgrade it.";
            Assert.Equal(new[] { "[WARNING] Old server." + fix, "[BLOCKER] No space.", "[WARNING] Old server." + fix }, log);
        }
    }
}
