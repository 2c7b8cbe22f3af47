/*
 * Stamps PDF pages through DpPdf.Stamp and decides where each result goes, and it lists a folder's
 * PDFs while leaving out earlier outputs. Run stamps each file on its own, logs a failure against
 * that file and moves on, and returns only the output paths that were written. OutputPath and
 * PdfsInFolder use the same suffix and subfolder defaults, so a folder scan leaves out files in
 * the current output layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Page stamps on PDF files. It stamps files named in the item list
    /// and/or found by a folder scan.
    /// </summary>
    internal static class DpStampEngine
    {
        public static List<string> Run(DpStampSettings st, System.Collections.Generic.IEnumerable<string> pdfs,
            JobContext job, Func<string, string, string> resolver = null)
        {
            List<string> files = pdfs.ToList();
            List<string> outputs = new List<string>();
            job.StepName = L.T("DP.Stamp.Step");
            job.Total = files.Count;

            foreach (string pdf in files)
            {
                job.Check();
                job.SetCurrent(pdf);
                try
                {
                    string output = OutputPath(pdf, st);
                    // The stamped page count goes into the OK message; the output is listed only
                    // after a successful stamp.
                    int stamped = DpPdf.Stamp(pdf, output, st, resolver);
                    outputs.Add(output);
                    job.Ok(pdf, L.F("DP.Stamp.Done", stamped, output));
                }
                catch (Exception ex) { job.Error(pdf, ex); }
                job.Step();
            }
            return outputs;
        }

        public static string OutputPath(string pdf, DpStampSettings st)
        {
            // A null mode counts as Suffix and any unknown mode falls to the suffix case. Example:
            // C:\d\a.pdf with no suffix set gives C:\d\a_stamped.pdf.
            switch ((st.OutputMode ?? "Suffix").ToLowerInvariant())
            {
                case "overwrite":
                    return pdf;
                case "subfolder":
                    string sub = string.IsNullOrWhiteSpace(st.Subfolder) ? "stamped" : st.Subfolder;
                    // The subfolder setting is resolved against this PDF's naming context before
                    // being joined to the PDF's own folder.
                    string rel = DpNaming.RelativeFolder(sub, new DpNameContext(pdf));
                    return Path.Combine(Path.GetDirectoryName(pdf), rel, Path.GetFileName(pdf));
                default:
                    string dir = Path.GetDirectoryName(pdf);
                    string name = Path.GetFileNameWithoutExtension(pdf);
                    string suffix = string.IsNullOrEmpty(st.Suffix) ? "_stamped" : st.Suffix;
                    return Path.Combine(dir, name + suffix + ".pdf");
            }
        }

        /// <summary>PDFs under a folder, natural order ("5" before "10").
        /// Output files already in the configured layout and the suffixed
        /// outputs are skipped so re-running never stamps its own product.</summary>
        public static System.Collections.Generic.IEnumerable<string> PdfsInFolder(string folder, bool recursive, DpStampSettings st)
        {
            // A missing folder yields no files rather than an error.
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            string suffix = string.IsNullOrEmpty(st.Suffix) ? "_stamped" : st.Suffix;
            string sub = string.IsNullOrWhiteSpace(st.Subfolder) ? "stamped" : st.Subfolder;
            // In Suffix mode, names ending in the suffix are dropped; in Subfolder mode, files
            // whose parent folder has the raw subfolder name are dropped; Overwrite drops nothing.
            // The list is built at once and sorted naturally.
            return Directory.EnumerateFiles(folder, "*.pdf",
                    recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => !string.Equals(st.OutputMode, "Suffix", StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileNameWithoutExtension(f).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Where(f => !string.Equals(st.OutputMode, "Subfolder", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetFileName(Path.GetDirectoryName(f)), sub, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, DpNaming.Natural)
                .ToList();
        }
    }
}
