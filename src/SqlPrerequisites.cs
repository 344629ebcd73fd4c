/*
 * Runs checks before setup and turns each problem into a PreflightIssue marked as a blocker or a
 * warning. CheckMachine looks at free space on C: and at a pending Windows restart;
 * CheckExistingSqlServer connects to a SQL Server instance and checks the login's role, whether
 * the server runs on this machine, the backup file's version and the server's version. Registry
 * and drive reads that fail are treated as unknown and raise no issue. Report then logs the
 * collected list and tells the caller whether setup may go on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Principal;

using Microsoft.Win32;

namespace SQLPlannerSetup
{
    /// <summary>
    /// How serious a preflight finding is. Only a Blocker stops setup.
    /// </summary>
    public enum PreflightSeverity { Blocker, Warning }

    /// <summary>
    /// One finding, with the problem text and an optional line of advice.
    /// </summary>
    public class PreflightIssue
    {
        public PreflightSeverity Severity;
        public string Problem;
        public string Fix;             // what to do about it, in plain English
        public PreflightIssue(PreflightSeverity severity, string problem, string fix)
        { Severity = severity; Problem = problem; Fix = fix; }
        public override string ToString()
        {
            // For example, a warning with Problem "p" and Fix "f" gives "[WARNING] p", a new line,
            // then "            -> f"; a null or empty Fix leaves the second line out.
            return (Severity == PreflightSeverity.Blocker ? "[BLOCKER] " : "[WARNING] ")
                 + Problem
                 + (string.IsNullOrEmpty(Fix) ? "" : Environment.NewLine + "            -> " + Fix);
        }
    }

    public static class Preflight
    {
        // Free space, in GB, needed by each setup step.
        public const double SpaceNeededForSqlGb = 6;
        public const double SpaceNeededForAppGb = 1;

        /// <summary>
        /// Translates the well-known Administrators SID, so the name matches the Windows display
        /// language, and falls back to the English name if translation fails.
        /// </summary>
        public static string AdministratorsGroupName()
        {
            try
            {
                var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                return sid.Translate(typeof(NTAccount)).Value;
            }
            catch { return "BUILTIN\\Administrators"; }
        }

        // Returns why Windows is waiting for a restart, or null if it is not.
        public static string GetPendingRebootReason()
        {
            try
            {
                // Opens the 64-bit registry view so that a 32-bit process reads the real keys and
                // not the redirected ones.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Checks run in this order and the first one found gives the reason.
                    if (SubKeyExists(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                        return "a Windows component installation is waiting for a restart";
                    if (SubKeyExists(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                        return "Windows Update is waiting for a restart";
                    using (RegistryKey sessionManager = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                    {
                        if (sessionManager != null)
                        {
                            // The value is a multi-string; any other type gives null through "as"
                            // and counts as no pending rename.
                            string[] renames = sessionManager.GetValue("PendingFileRenameOperations") as string[];
                            if (renames != null && renames.Length != 0)
                                return "files are queued to be renamed on the next restart";
                        }
                    }
                }
            }
            catch { }
            // Any registry error also ends here, so an unreadable registry counts as no restart
            // pending.
            return null;
        }

        /// <summary>
        /// An access error counts the same as a missing key.
        /// </summary>
        private static bool SubKeyExists(RegistryKey root, string path)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(path))
                    return key != null;
            }
            catch { return false; }
        }

        // Free space on the drive holding the path, or -1 if it cannot be read.
        public static double GetFreeSpaceGb(string path)
        {
            try
            {
                // GetFullPath first resolves a relative path against the current folder before its
                // drive root is taken.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                // For example, 10,737,418,240 free bytes divided by 1024 three times gives 10.0
                // GB.
                return drive.IsReady ? drive.AvailableFreeSpace / 1024d / 1024d / 1024d : -1d;
            }
            catch { return -1d; }
        }

        public static List<PreflightIssue> CheckMachine(double requiredGb, bool rebootBlocks)
        {
            var issues = new List<PreflightIssue>();
            double freeGb = GetFreeSpaceGb("C:\\");
            // A result of -1 means the space is unknown, so an unreadable drive never blocks.
            if (freeGb >= 0 && freeGb < requiredGb)
                issues.Add(new PreflightIssue(PreflightSeverity.Blocker,
                    string.Format("Drive C: has {0:0.0} GB free; this step needs about {1:0.0} GB.", freeGb, requiredGb),
                    "Free up space on C: and run setup again."));

            // The caller decides through rebootBlocks whether a pending restart stops setup or
            // only warns.
            string reboot = GetPendingRebootReason();
            if (reboot != null)
                issues.Add(new PreflightIssue(rebootBlocks ? PreflightSeverity.Blocker : PreflightSeverity.Warning,
                    "This computer has a restart pending (" + reboot + ").",
                    "Restart Windows, then run setup again. SQL Server setup and Windows feature installs both refuse to run until the restart is done."));
            return issues;
        }

        public static List<PreflightIssue> CheckExistingSqlServer(string server, string user, string password, string backupPath)
        {
            var issues = new List<PreflightIssue>();
            // The builder escapes values holding ';' or quotes; null arguments become empty
            // strings.
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = server ?? "",
                InitialCatalog = "master",
                UserID = user ?? "",
                Password = password ?? "",
                ConnectTimeout = 15
            };
            try
            {
                using (var conn = new SqlConnection(csb.ConnectionString))
                {
                    conn.Open();
                    bool sysadmin = false;
                    int majorVersion = 0;
                    string serverMachine = null, edition = null;
                    // ISNULL turns a NULL role check or version into 0.
                    using (var cmd = new SqlCommand(
                        "SELECT CAST(ISNULL(IS_SRVROLEMEMBER('sysadmin'),0) AS INT), " +
                        "       CAST(ISNULL(SERVERPROPERTY('ProductMajorVersion'),0) AS INT), " +
                        "       CAST(SERVERPROPERTY('MachineName') AS NVARCHAR(128)), " +
                        "       CAST(SERVERPROPERTY('Edition') AS NVARCHAR(128))", conn))
                    {
                        cmd.CommandTimeout = 30;
                        // If no row comes back, sysadmin stays false, which blocks, and the
                        // version stays 0, which skips the version checks.
                        using (SqlDataReader r = cmd.ExecuteReader())
                            if (r.Read())
                            {
                                sysadmin = r.GetInt32(0) == 1;
                                majorVersion = r.GetInt32(1);
                                serverMachine = r.IsDBNull(2) ? null : r.GetString(2);
                                edition = r.IsDBNull(3) ? null : r.GetString(3);
                            }
                    }

                    if (!sysadmin)
                        issues.Add(new PreflightIssue(PreflightSeverity.Blocker,
                            "The login '" + user + "' is not a member of the sysadmin role on " + server + ".",
                            "Setup restores a database and creates a login, so it needs a sysadmin account. Use 'sa' or another sysadmin login."));

                    // A null or empty machine name counts as neither local nor remote, so it
                    // raises no remote blocker and skips the backup check.
                    bool local = !string.IsNullOrEmpty(serverMachine) &&
                                 string.Equals(serverMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                    if (!local && !string.IsNullOrEmpty(serverMachine))
                        issues.Add(new PreflightIssue(PreflightSeverity.Blocker,
                            "SQL Server '" + server + "' is running on a different machine (" + serverMachine + "), but setup restores the database from a file on this machine.",
                            "Install SQL Planner on the SQL Server machine itself, or choose 'Install SQL Server 2025 Express' to create a local instance."));

                    // The backup header is read only for a local server, since the server reads
                    // the path from its own disk.
                    if (local && !string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                        CheckBackupCompatibility(conn, backupPath, majorVersion, issues);

                    // Version 13 is the SQL Server 2016 line named in the message; 0 means unknown
                    // and is skipped, while 12 gives a warning.
                    if (majorVersion > 0 && majorVersion < 13)
                        issues.Add(new PreflightIssue(PreflightSeverity.Warning,
                            "SQL Server major version " + majorVersion + " (" + edition + ") is older than SQL Server 2016.",
                            "SQL Planner is tested on newer versions; some features may not work."));
                }
            }
            catch (Exception ex)
            {
                // Any failure to connect or query becomes one blocker; issues already added stay
                // in the list.
                issues.Add(new PreflightIssue(PreflightSeverity.Blocker,
                    "Could not connect to SQL Server '" + server + "' as '" + user + "': " + ex.Message,
                    "Check the instance name, that the SQL Server and SQL Browser services are running, that TCP/IP is enabled, and that SQL authentication is allowed."));
            }
            return issues;
        }

        private static void CheckBackupCompatibility(SqlConnection conn, string backupPath, int serverMajor, List<PreflightIssue> issues)
        {
            try
            {
                using (var cmd = new SqlCommand("RESTORE HEADERONLY FROM DISK = @p", conn))
                {
                    // Reading the header makes the server open the file, so the timeout is longer
                    // than for the first query.
                    cmd.CommandTimeout = 120;
                    cmd.Parameters.AddWithValue("@p", backupPath);
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        // A header with no rows adds no issue.
                        if (!r.Read()) return;
                        int backupMajor = ReadInt(r, "SoftwareVersionMajor");
                        int compat      = ReadInt(r, "CompatibilityLevel");

                        // For example, a backup from version 16 on a version 15 server blocks;
                        // only when there is no such blocker does compatibility level 100 on
                        // version 17 or later give a warning. A value of 0 skips either test.
                        if (backupMajor > 0 && serverMajor > 0 && backupMajor > serverMajor)
                            issues.Add(new PreflightIssue(PreflightSeverity.Blocker,
                                "SQLPlanner.bak was created on SQL Server major version " + backupMajor +
                                ", but " + conn.DataSource + " is major version " + serverMajor + ".",
                                "SQL Server cannot restore a backup from a newer version. Use a SQL Server of version " + backupMajor + " or later."));
                        else if (compat > 0 && serverMajor >= 17 && compat < 110)
                            issues.Add(new PreflightIssue(PreflightSeverity.Warning,
                                "SQLPlanner.bak has compatibility level " + compat + ", which recent SQL Server releases may no longer support.",
                                "If the restore fails, re-export SQLPlanner.bak from a newer SQL Server."));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only a warning, so setup may go on to the restore.
                issues.Add(new PreflightIssue(PreflightSeverity.Warning,
                    "Could not read the backup header of " + backupPath + ": " + ex.Message,
                    "Usually means the SQL Server service account cannot read that folder. The restore will fail for the same reason."));
            }
        }

        /// <summary>
        /// Gives 0 for a missing column, a NULL or a value that cannot be converted, and callers
        /// treat 0 as unknown.
        /// </summary>
        private static int ReadInt(SqlDataReader r, string column)
        {
            try
            {
                int ord = r.GetOrdinal(column);
                if (r.IsDBNull(ord)) return 0;
                return Convert.ToInt32(r.GetValue(ord));
            }
            catch { return 0; }
        }

        // Shows every blocker and warning found. Returns false only if there was at
        // least one blocker.
        public static bool Report(List<PreflightIssue> issues, Action<string> log)
        {
            // A null or empty list passes without logging anything.
            if (issues == null || issues.Count == 0) return true;
            bool blocked = false;
            // Logs every issue, and does not stop at the first blocker.
            foreach (PreflightIssue issue in issues)
            {
                log(issue.ToString());
                if (issue.Severity == PreflightSeverity.Blocker) blocked = true;
            }
            return !blocked;
        }
    }
}
