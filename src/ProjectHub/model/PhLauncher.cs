/*
 * Parses and rebuilds the hub's command-line arguments and starts the hub executable with them.
 * PhArgs.Parse reads --name or /name switches into three settings. ToCommandLine writes the same
 * settings back as --name switches, with Quote escaping the vault name. PhLauncher.Candidates
 * yields possible executable paths lazily in priority order, and Find returns the first one that
 * exists. Launch starts that file with the rebuilt arguments, logging and returning false when
 * nothing is found or the start throws.
 */
using Sofa.Core.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Sofa.ProjectHub
{
    /// <summary>Hub uygulamasının komut satırı argümanları.</summary>
    internal sealed class PhArgs
    {
        public string Vault { get; set; }
        public int FolderId { get; set; }
        public bool Settings { get; set; }

        public static PhArgs Parse(IList<string> args)
        {
            var a = new PhArgs();
            // A null list is treated as empty.
            for (int i = 0; i < (args?.Count ?? 0); i++)
            {
                string s = (args[i] ?? "").Trim();
                // Next consumes the following argument by advancing i, so a value is never reread
                // as a switch; at the end of the list it returns null.
                string Next() => i + 1 < args.Count ? args[++i] : null;
                // A later repeat of a switch overwrites the earlier one. A --folderId value that
                // is not a positive integer is still consumed but leaves FolderId at 0, and
                // unrecognized arguments are skipped.
                if (Is(s, "vault")) a.Vault = Next()?.Trim();
                else if (Is(s, "folderId") && int.TryParse(Next(), System.Globalization.NumberStyles.Integer,
                           System.Globalization.CultureInfo.InvariantCulture, out int id) && id > 0) a.FolderId = id;
                else if (Is(s, "settings")) a.Settings = true;
            }
            return a;
        }

        /// <summary>
        /// Switch names compare case-insensitively, so "--VAULT" and "/vault" both match.
        /// </summary>
        private static bool Is(string arg, string name)
            => string.Equals(arg, "--" + name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "/" + name, StringComparison.OrdinalIgnoreCase);

        /// <summary>Argümanları gerektiğinde tırnaklayarak komut satırına çevirir.</summary>
        public string ToCommandLine()
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Vault)) { parts.Add("--vault"); parts.Add(Quote(Vault)); }
            // Invariant culture writes plain digits whatever the machine's culture.
            if (FolderId > 0) { parts.Add("--folderId"); parts.Add(FolderId.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            if (Settings) parts.Add("--settings");
            return string.Join(" ", parts);
        }

        public static string Quote(string s)
        {
            if (string.IsNullOrEmpty(s)) return "\"\"";
            // Arguments without a space, tab or quote are passed through unchanged.
            if (s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
            var sb = new System.Text.StringBuilder("\"");
            // Holds the length of a pending run of backslashes, whose output depends on the
            // character that follows it.
            int backslashes = 0;
            foreach (char c in s)
            {
                // Before a quote, the run is doubled and one more backslash is added to escape the
                // quote; before any other character, the run is written as is. For example, a"b
                // becomes "a\"b".
                if (c == '\\') backslashes++;
                else if (c == '"') { sb.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; }
                else { sb.Append('\\', backslashes).Append(c); backslashes = 0; }
            }
            // A trailing run is doubled so it does not escape the closing quote: C:\My Dir\
            // becomes "C:\My Dir\\".
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }
    }

    /// <summary>Proje Hub uygulamasını bulur ve başlatır; aday yollar sırayla denenir.</summary>
    internal static class PhLauncher
    {
        public const string ExeName = "ProjectHub.App.exe";

        /// <summary>Ayarlanan yol → çağıran derlemenin dizini → %ProgramFiles% altındaki kurulum klasörleri.</summary>
        public static string Find(string configuredPath, System.Reflection.Assembly caller = null)
        {
            // Candidates are produced lazily, so later paths are not computed once one exists.
            foreach (string c in Candidates(configuredPath, caller))
            {
                try { if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c; } catch { }
            }
            return null;
        }

        public static IEnumerable<string> Candidates(string configuredPath, System.Reflection.Assembly caller)
        {
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                // Surrounding quotes are stripped and environment variables are expanded. A path
                // naming a directory gets the executable name appended; any other value is tried
                // as the file itself.
                string p = Environment.ExpandEnvironmentVariables(configuredPath.Trim().Trim('"'));
                yield return Directory.Exists(p) ? Path.Combine(p, ExeName) : p;
            }
            // Without a caller, the directory of this code's own assembly is used.
            string dir = AssemblyDir(caller ?? typeof(PhLauncher).Assembly);
            if (dir != null)
            {
                yield return Path.Combine(dir, ExeName);
                yield return Path.Combine(dir, "lib", ExeName);
                yield return Path.Combine(dir, "ProjectHub", ExeName);
            }
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Three install folders under the Program Files folder are tried last, in this order.
            foreach (string folder in new[] { "ProjectHub", "PDMPlus", "NorroBex" })
                yield return Path.Combine(pf, "VeltaVio", folder, ExeName);
        }

        private static string AssemblyDir(System.Reflection.Assembly a)
        {
            // When Location is empty, the CodeBase URI is converted to a local path instead; any
            // failure yields null and the directory-based candidates are skipped.
            try { return Path.GetDirectoryName(string.IsNullOrEmpty(a.Location) ? new Uri(a.CodeBase).LocalPath : a.Location); }
            catch { return null; }
        }

        /// <summary>Hub'ı argümanlarla başlatır; bulunamaz ya da başlatılamazsa false döner.</summary>
        public static bool Launch(string configuredPath, PhArgs args, System.Reflection.Assembly caller = null)
        {
            string exe = Find(configuredPath, caller);
            if (exe == null) { Log.Warn("ProjectHub.App.exe bulunamadı"); return false; }
            try
            {
                // A null args launches with no arguments; the working directory is the
                // executable's folder.
                Process.Start(new ProcessStartInfo(exe, args?.ToCommandLine() ?? "")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                Log.Info("ProjectHub panosu başlatıldı: " + exe + " " + args?.ToCommandLine());
                return true;
            }
            catch (Exception ex) { Log.Error("ProjectHub panosu başlatılamadı", ex); return false; }
        }
    }
}
