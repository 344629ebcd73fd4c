using System;
using System.Collections.Generic;
using System.IO;

namespace SQLPlannerSetup
{
    /// <summary>
    /// Rewrites shipped config files in place so they point at the customer's SQL Server and login,
    /// and at the installed job programs.
    /// </summary>
    public static class ConfigRewriter
    {
        public class FileTarget
        {
            public string Path;
            public bool RewriteExePaths;   // true only for the root appsettings.json
        }

        public static List<FileTarget> DefaultTargets(string deployRoot)
        {
            return new List<FileTarget>
            {
                new FileTarget { Path = Path.Combine(deployRoot, "appsettings.json"), RewriteExePaths = true },
                new FileTarget { Path = Path.Combine(deployRoot, "DatabaseManagerReportGenerator", "appsettings.json"), RewriteExePaths = false },
                new FileTarget { Path = Path.Combine(deployRoot, "BiReportRunner", "appsettings.json"), RewriteExePaths = false },
                new FileTarget { Path = Path.Combine(deployRoot, "Release", "App.config"), RewriteExePaths = false },
                new FileTarget { Path = Path.Combine(deployRoot, "Release", "SQLTaskRunConsoleApp.exe.config"), RewriteExePaths = false }
            };
        }

        // Replaces the SQL Server instance, login and password, in place.
        // Works on plain text so it preserves the existing file layout exactly.
        public static void Run(IEnumerable<FileTarget> targets, string sqlInstance, string sqlUid, string sqlPassword, Action<string> log)
        {
            foreach (FileTarget t in targets)
            {
                try
                {
                    // A missing target is logged and skipped, not treated as an error, so the
                    // other files are still processed.
                    if (!File.Exists(t.Path))
                    {
                        log("Skipped (not found): " + t.Path);
                        continue;
                    }

                    string text = File.ReadAllText(t.Path);
                    // Only .json targets get their search and replacement backslashes doubled. The
                    // .config files are matched as written.
                    bool isJson = t.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                    int hits = 0;

                    // Longest first, so the full instance name is replaced before ".\SQL2012EXPRESS".
                    text = ReplaceToken(text, "DRALADEX-PC\\SQL2012EXPRESS", sqlInstance, isJson, ref hits);
                    text = ReplaceToken(text, ".\\SQL2012EXPRESS", sqlInstance, isJson, ref hits);
                    text = ReplaceCaseInsensitive(text, "uid=sa", EscapeValue("uid", sqlUid, isJson), ref hits, true);
                    text = ReplaceCaseInsensitive(text, "Password=PLACEHOLDER_PASSWORD", EscapeValue("Password", sqlPassword, isJson), ref hits);

                    if (t.RewriteExePaths)
                    {
                        text = ReplaceToken(text, @"E:\MyDotNetProjects\SQLTaskRunConsoleApp\SQLTaskRunConsoleApp\bin\Debug\SQLTaskRunConsoleApp.exe", @"C:\SQLMaintenancePlanner\Release\SQLTaskRunConsoleApp.exe", isJson, ref hits);
                        text = ReplaceToken(text, @"E:\SQLPlannerMon\mssqlplanner\DatabaseManagerReportGenerator\bin\Debug\net10.0\DatabaseManagerReportGenerator.exe", @"C:\SQLMaintenancePlanner\DatabaseManagerReportGenerator\DatabaseManagerReportGenerator.exe", isJson, ref hits);
                        text = ReplaceToken(text, @"E:\SQLPlannerMon\mssqlplanner\BiReportRunner\bin\Debug\net10.0\BiReportRunner.exe", @"C:\SQLMaintenancePlanner\BiReportRunner\BiReportRunner.exe", isJson, ref hits);
                    }

                    // The file is written back even when nothing matched, so the warnings below
                    // describe what is already on disk.
                    File.WriteAllText(t.Path, text);

                    // Runs on the rewritten text, so a replacement value that itself contains a
                    // telltale, such as an instance named SQL2012EXPRESS, still triggers the
                    // warning.
                    string leftover = FindLeftoverPlaceholder(text);
                    if (hits == 0)
                    {
                        log("WARNING: " + t.Path + " -- nothing was substituted (no known placeholder found). " +
                            "This file may already be configured, or it may have been edited by hand. Please verify its connection string.");
                    }
                    else if (leftover != null)
                    {
                        log("WARNING: " + t.Path + " -- applied " + hits + " substitution(s), but the placeholder '" + leftover + "' is STILL present. " +
                            "Please check this file; the app may fail to connect.");
                    }
                    else
                    {
                        log("Configured: " + t.Path + " (" + hits + " substitution(s)).");
                    }
                }
                catch (Exception ex)
                {
                    // One file failing is logged and the loop moves on to the next target.
                    log("Error configuring " + t.Path + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: in a JSON file, .\SQL2012EXPRESS is looked for as .\\SQL2012EXPRESS, and a new
        /// instance SRV\INST is written as SRV\\INST.
        /// </summary>
        private static string ReplaceToken(string text, string searchLiteral, string replaceLiteral, bool isJson, ref int hits)
        {
            // JSON files on disk contain doubled backslashes.
            string search = isJson ? searchLiteral.Replace("\\", "\\\\") : searchLiteral;
            string replace = isJson ? replaceLiteral.Replace("\\", "\\\\") : replaceLiteral;
            return ReplaceCaseInsensitive(text, search, replace, ref hits);
        }

        // Writes key=value as a connection string part, quoted where the value holds a ';', a quote
        // or white space, then escaped for the file: backslashes and quotes in JSON, markup in XML.
        private static string EscapeValue(string key, string value, bool isJson)
        {
            var sb = new System.Text.StringBuilder();
            System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(sb, key, value);
            string part = sb.ToString();
            return isJson ? part.Replace("\\", "\\\\").Replace("\"", "\\\"") : System.Security.SecurityElement.Escape(part);
        }

        /// <summary>
        /// Replaces every occurrence, ignoring case, and adds one to hits per occurrence. For
        /// example, "UID=SA;uid=sa" with "uid=sa" gives 2 hits. An empty search returns the text
        /// unchanged, because IndexOf would otherwise match at the same index forever. With
        /// wholeValue, only a match that ends a value counts, so "uid=sa" leaves "uid=sales" alone.
        /// </summary>
        private static string ReplaceCaseInsensitive(string text, string search, string replace, ref int hits, bool wholeValue = false)
        {
            if (string.IsNullOrEmpty(search)) return text;
            var sb = new System.Text.StringBuilder();
            int start = 0;
            while (true)
            {
                int i = wholeValue ? IndexOfWholeValue(text, search, start) : text.IndexOf(search, start, StringComparison.OrdinalIgnoreCase);
                if (i < 0) { sb.Append(text, start, text.Length - start); break; }
                sb.Append(text, start, i - start).Append(replace);
                // Scanning resumes after the match, so a replacement that contains the search text
                // is never matched again.
                start = i + search.Length;
                hits++;
            }
            return sb.ToString();
        }

        // The first match, ignoring case, that is followed by the end of the text, a ';', a quote,
        // '<' or white space, or -1.
        private static int IndexOfWholeValue(string text, string search, int start)
        {
            int i;
            while ((i = text.IndexOf(search, start, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = i + search.Length;
                if (end == text.Length || ";\"'<".IndexOf(text[end]) >= 0 || char.IsWhiteSpace(text[end])) return i;
                start = i + 1;
            }
            return -1;
        }

        // Returns the first shipped placeholder still present in the text, or null.
        private static string FindLeftoverPlaceholder(string text)
        {
            // These are fragments of the placeholders, so even a partly replaced value is
            // reported. Only the login is matched as a whole value, as a login such as sales
            // is not the placeholder.
            string[] telltales = { "SQL2012EXPRESS", "DRALADEX-PC", "uid=sa", "Password=PLACEHOLDER_PASSWORD" };
            foreach (string t in telltales)
                if ((t == "uid=sa" ? IndexOfWholeValue(text, t, 0) : text.IndexOf(t, StringComparison.OrdinalIgnoreCase)) >= 0) return t;
            return null;
        }

        // Warns when appsettings.json points at a job executable that was not installed.
        public static void ValidateConfiguredExePaths(string deployRoot, Action<string> log)
        {
            string jsonPath = Path.Combine(deployRoot, "appsettings.json");
            // With no root appsettings.json there is nothing to check, and nothing is logged.
            if (!File.Exists(jsonPath)) return;
            string text = File.ReadAllText(jsonPath);
            string[] expected =
            {
                @"C:\SQLMaintenancePlanner\Release\SQLTaskRunConsoleApp.exe",
                @"C:\SQLMaintenancePlanner\DatabaseManagerReportGenerator\DatabaseManagerReportGenerator.exe",
                @"C:\SQLMaintenancePlanner\BiReportRunner\BiReportRunner.exe"
            };
            foreach (string p in expected)
            {
                // Match the doubled-backslash form used inside a JSON string value.
                string needle = p.Replace("\\", "\\\\");
                // Warns only for paths the file actually references. A referenced path that does
                // exist stays silent.
                if (text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 && !File.Exists(p))
                    log("WARNING: appsettings.json points at '" + p + "', but that file was NOT installed. " +
                        "The scheduled job that runs it will fail until this component is shipped in the setup package.");
            }
        }
    }
}
