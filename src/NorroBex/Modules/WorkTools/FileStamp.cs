/*
 * Records a file's path, UTC last-write ticks and length, and walks folder trees to produce such
 * stamps for files with chosen extensions. Enumerate is an iterator, so nothing is read from disk
 * until the caller enumerates, and stopping early ends the walk. It uses an explicit stack rather
 * than recursion and skips directories and files it cannot read. Each path is yielded once across
 * all the given folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorroBex.Modules.WorkTools
{
    /// Dosya damgası: yol + son yazma zamanı (UTC ticks) + boyut.
    internal struct FileStamp
    {
        public string Path;
        public long Modified;
        public long Size;

        public FileStamp(string path, long modified, long size)
        {
            Path = path;
            Modified = modified;
            Size = size;
        }

        public static FileStamp Of(string path)
        {
            // Reading Length throws for a path that no longer exists, and Enumerate catches that
            // for each file.
            var fi = new FileInfo(path);
            return new FileStamp(path, fi.LastWriteTimeUtc.Ticks, fi.Length);
        }

        /// Klasörlerdeki uzantısı eşleşen dosyaların damgaları. "~$" geçici dosyaları,
        /// tekrarlanan yollar ve okunamayan dosya/klasörler atlanır.
        public static IEnumerable<FileStamp> Enumerate(IEnumerable<string> folders, bool recursive, params string[] extensions)
        {
            // Extensions are compared with Path.GetExtension output, so they must include the
            // leading dot, e.g. ".csv". The comparison ignores case.
            var exts = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
            // seen is shared across all root folders, so overlapping or repeated roots yield each
            // path text only once, compared case-insensitively.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
                var stack = new Stack<string>();
                stack.Push(folder);
                while (stack.Count > 0)
                {
                    var dir = stack.Pop();
                    string[] files = null;
                    string[] subs = null;
                    // A listing failure leaves files or subs null, so only that directory's
                    // contents are skipped and the walk continues.
                    try { files = Directory.GetFiles(dir); } catch { }
                    if (recursive)
                    {
                        try { subs = Directory.GetDirectories(dir); } catch { }
                    }
                    if (files != null)
                    {
                        foreach (var file in files)
                        {
                            if (System.IO.Path.GetFileName(file).StartsWith("~$")) continue;
                            if (!exts.Contains(System.IO.Path.GetExtension(file))) continue;
                            if (!seen.Add(file)) continue;
                            FileStamp stamp;
                            try { stamp = Of(file); }
                            catch { continue; }
                            yield return stamp;
                        }
                    }
                    // Subfolders are pushed after the current directory's files have been yielded.
                    // The walk is depth-first, and because of the stack, sibling folders are
                    // visited in reverse listing order.
                    if (subs != null)
                        foreach (var sub in subs) stack.Push(sub);
                }
            }
        }
    }
}
