/*
 * Appends timestamped lines to one log file per calendar day, in a folder picked on first use and
 * kept for the rest of the process.
 */
using System;
using System.Globalization;
using System.IO;

namespace Sofa.Core.Logging
{
    /// <summary>Day-by-day text log under %LOCALAPPDATA%\NorroBex\logs (the temp folder when that cannot be
    /// written). Logging never throws: a line that cannot be written is dropped.</summary>
    public static class Log
    {
        private static readonly object _gate = new object();
        private static string _folder;

        public static void Info(string message) { Write("INFO ", message, null); }
        public static void Warn(string message) { Write("WARN ", message, null); }
        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                // The line is built before the lock is taken; every line of the exception text is
                // indented four spaces, so a multi-line stack trace stays grouped under its entry.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message
                    + (ex == null ? "" : Environment.NewLine + "    " + ex.ToString().Replace(Environment.NewLine, Environment.NewLine + "    "))
                    + Environment.NewLine;
                lock (_gate)
                {
                    // The folder is looked up once, under the lock, so concurrent first writes
                    // agree on it.
                    string folder = _folder ?? (_folder = Folder());
                    // The date in the file name is read on each write, so a new file starts after
                    // midnight.
                    File.AppendAllText(Path.Combine(folder, "NorroBex-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"), line);
                }
            }
            catch { }
        }

        private static string Folder()
        {
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath() })
            {
                try
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    string dir = Path.Combine(root, "NorroBex", "logs");
                    // CreateDirectory also succeeds when the folder already exists, so a later
                    // start reuses it.
                    Directory.CreateDirectory(dir);
                    return dir;
                }
                catch { }
            }
            // Reached only when neither root works, and then the bare temp path is used without a
            // subfolder.
            return Path.GetTempPath();
        }
    }
}
