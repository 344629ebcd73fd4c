/*
 * Runs setup from the command line: it takes four required arguments and an optional backup path,
 * checks the machine and the SQL Server, rewrites the config files, and then saves a state file
 * that it reads straight back. The exit code is 2 for bad usage, 1 when preflight finds a blocker,
 * and 0 when every step ran.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SQLPlannerSetup
{
    /// <summary>
    /// Plays the setup program's part: preflight first, then the config files, then the saved state.
    /// </summary>
    public static class Example
    {
        public static int Main(string[] args)
        {
            // With fewer than four arguments it prints the usage and exits with 2 before any check
            // runs.
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Example.exe <deployRoot> <sqlServer> <sqlUser> <sqlPassword> [backupFile]");
                return 2;
            }
            string deployRoot = args[0], sqlServer = args[1], sqlUser = args[2], sqlPassword = args[3];
            // The backup path is optional, and null means no backup file is handed to the SQL
            // Server check.
            string backupFile = args.Length > 4 ? args[4] : null;
            Action<string> log = Console.WriteLine;

            log("Administrators group: " + Preflight.AdministratorsGroupName());

            // Nothing on disk is touched until preflight passes.
            var issues = new List<PreflightIssue>();
            // Passing false lets a pending restart count only as a warning, as
            // PreflightMachineTests shows.
            issues.AddRange(Preflight.CheckMachine(Preflight.SpaceNeededForAppGb, false));
            issues.AddRange(Preflight.CheckExistingSqlServer(sqlServer, sqlUser, sqlPassword, backupFile));
            // Report logs every issue and returns false if any of them is a blocker, so warnings
            // alone let setup go on.
            if (!Preflight.Report(issues, log))
            {
                log("Setup cannot continue until the blockers above are fixed.");
                return 1;
            }

            ConfigRewriter.Run(ConfigRewriter.DefaultTargets(deployRoot), sqlServer, sqlUser, sqlPassword, log);
            ConfigRewriter.ValidateConfiguredExePaths(deployRoot, log);

            string statePath = Path.Combine(deployRoot, "setup.state");
            SetupState.Write(statePath, new SetupState { SiteName = "SQLPlannerExample", RootAppPoolName = "SQLPlannerExampleRoot", AppPoolName = "SQLPlannerExamplePool" });
            // Reading the file back shows what was saved; UseHttps and CertWasGeneratedBySetup are
            // never set here, so they print whatever their defaults are.
            SetupState state = SetupState.Read(statePath);
            log("Saved state: SiteName=" + state.SiteName + ", RootAppPoolName=" + state.RootAppPoolName +
                ", AppPoolName=" + state.AppPoolName + ", UseHttps=" + state.UseHttps +
                ", CertWasGeneratedBySetup=" + state.CertWasGeneratedBySetup);
            return 0;
        }
    }
}
