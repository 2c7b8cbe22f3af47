// Stand-in for SolidWorks: exports of the in-memory SolidWorks. There is no renderer: SaveAs to an
// export format writes a minimal file of that type (a valid PDF with one page per sheet, a DXF
// skeleton, an ASCII or binary STL, a STEP skeleton, a 1×1 PNG/BMP; other formats a short text).
// Also the PDF export options and Pack and Go.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwExportPdfData : IExportPdfData
    {
        public bool ExportAs3D { get; set; }
        public bool ViewPdfAfterSaving { get; set; }
        /// <summary>swExportDataSheetsToExport_e; all sheets until SetSheets says otherwise.</summary>
        public int WhichSheets { get; private set; } = (int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets;
        public string[] SheetNames { get; private set; } = new string[0];

        public bool SetSheets(int WhichSheets, object Sheets)
        {
            var names = (Sheets as object[])?.OfType<string>().ToArray() ?? new string[0];
            if (WhichSheets == (int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets && names.Length == 0) return false;
            this.WhichSheets = WhichSheets;
            SheetNames = names;
            return true;
        }
    }

    public static partial class SwExportFiles
    {
        private static readonly string[] Known =
        {
            ".pdf", ".dxf", ".dwg", ".step", ".stp", ".igs", ".iges", ".x_t", ".x_b", ".stl", ".3mf",
            ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".eprt", ".easm", ".edrw"
        };

        public static bool CanWrite(string path) => Known.Contains((Path.GetExtension(path) ?? "").ToLowerInvariant());

        internal static void Write(SwModelDoc doc, string path, SwExportPdfData pdf)
        {
            string title = Path.GetFileNameWithoutExtension(doc.Title);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".pdf": File.WriteAllBytes(path, Pdf(title, PdfPages(doc, pdf))); break;
                case ".dxf": File.WriteAllText(path, Dxf(title)); break;
                case ".stl":
                    if (doc.App.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLBinaryFormat))
                    {
                        var bin = new byte[84];
                        Encoding.ASCII.GetBytes(title.Length > 80 ? title.Substring(0, 80) : title).CopyTo(bin, 0);
                        File.WriteAllBytes(path, bin);
                    }
                    else File.WriteAllText(path, "solid " + title + "\nendsolid " + title + "\n");
                    break;
                case ".step": case ".stp":
                    File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('" + title + "','',(''),(''),'','','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n");
                    break;
                case ".png": File.WriteAllBytes(path, Png1x1()); break;
                case ".bmp": File.WriteAllBytes(path, Bitmap1x1()); break;
                default: File.WriteAllText(path, "SolidWorks stand-in export of " + doc.Title + "\n"); break;
            }
        }

        /// <summary>Page sizes in points: the drawing's sheets the export data picks, else one A4 landscape page.</summary>
        private static List<(double W, double H)> PdfPages(SwModelDoc doc, SwExportPdfData pdf)
        {
            const double PtPerM = 72 / 0.0254;
            if (!(doc is SwDrawingDoc d) || d.Sheets.Count == 0) return new List<(double, double)> { (0.297 * PtPerM, 0.21 * PtPerM) };
            IEnumerable<SwSheet> sheets = d.Sheets;
            if (pdf?.WhichSheets == (int)swExportDataSheetsToExport_e.swExportData_ExportCurrentSheet) sheets = new[] { d.CurrentSheet };
            else if (pdf?.WhichSheets == (int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets)
                sheets = d.Sheets.Where(s => pdf.SheetNames.Contains(s.Name, StringComparer.OrdinalIgnoreCase));
            return sheets.Where(s => s != null).Select(s => (Math.Max(s.Width, 0.01) * PtPerM, Math.Max(s.Height, 0.01) * PtPerM)).ToList();
        }

        /// <summary>A valid PDF with empty pages of the given sizes.</summary>
        public static byte[] Pdf(string title, IList<(double W, double H)> pages)
        {
            var objs = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Title (" + title.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") /Producer (SolidWorks stand-in) >>"
            };
            foreach (var p in pages)
            {
                int contents = objs.Count + 2;
                objs.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << >> /Contents {2} 0 R >>", p.W, p.H, contents));
                objs.Add("<< /Length 0 >>\nstream\n\nendstream");
            }
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(sb.ToString()));
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(sb.ToString());
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R /Info 3 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        public static string Dxf(string title)
            => "999\n" + title + "\n0\nSECTION\n2\nHEADER\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n";

        public static byte[] Png1x1()
            => Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        /// <summary>A 1×1 white 24-bit bitmap.</summary>
        public static byte[] Bitmap1x1()
        {
            var b = new byte[58];
            b[0] = (byte)'B'; b[1] = (byte)'M';
            BitConverter.GetBytes(58).CopyTo(b, 2);
            BitConverter.GetBytes(54).CopyTo(b, 10);
            BitConverter.GetBytes(40).CopyTo(b, 14);
            BitConverter.GetBytes(1).CopyTo(b, 18);
            BitConverter.GetBytes(1).CopyTo(b, 22);
            BitConverter.GetBytes((short)1).CopyTo(b, 26);
            BitConverter.GetBytes((short)24).CopyTo(b, 28);
            BitConverter.GetBytes(4).CopyTo(b, 34);
            b[54] = b[55] = b[56] = 255;
            return b;
        }
    }

    /// <summary>Pack and Go: the document with everything it references (and their drawings), written
    /// under new names with the references between them pointed at the new files.</summary>
    public partial class SwPackAndGo : PackAndGo
    {
        private readonly SwModelDoc _doc;
        private string[] _names, _saveTo;
        private string _folder;

        internal SwPackAndGo(SwModelDoc doc) { _doc = doc; }

        public bool IncludeDrawings { get; set; }
        public bool IncludeSuppressed { get; set; }
        public bool IncludeToolboxComponents { get; set; }
        public bool IncludeSimulationResults { get; set; }
        public bool FlattenToSingleFolder { get; set; }
        public string AddPrefix { get; set; } = "";
        public string AddSuffix { get; set; } = "";

        private string[] DocumentNames()
        {
            var app = _doc.App;
            string toolbox = app.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swFileLocationsToolbox);
            var list = new List<string>();
            void Walk(SwModelDoc d)
            {
                if (d == null || list.Contains(d.PathName, StringComparer.OrdinalIgnoreCase)) return;
                list.Add(d.PathName);
                if (!(d is SwAssemblyDoc a)) return;
                foreach (var c in a.Components)
                {
                    if (c.IsVirtual) continue;
                    if (!IncludeSuppressed && c.Suppression == (int)swComponentSuppressionState_e.swComponentSuppressed) continue;
                    if (!IncludeToolboxComponents && toolbox.Length > 0 && c.PathName.StartsWith(toolbox, StringComparison.OrdinalIgnoreCase)) continue;
                    var sub = app.FindOrLoad(c.PathName);
                    if (sub != null) Walk(sub);
                }
            }
            Walk(_doc);
            if (IncludeDrawings)
                foreach (var m in list.ToList())
                {
                    string drw = Path.ChangeExtension(m, ".SLDDRW");
                    var open = app.Documents.OfType<SwDrawingDoc>().Where(d => d.References().Contains(m, StringComparer.OrdinalIgnoreCase)).Select(d => d.PathName);
                    foreach (var p in open.Concat(File.Exists(drw) ? new[] { drw } : new string[0]))
                        if (!list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);
                }
            return list.ToArray();
        }

        /// <summary>
        /// SaveToOneFolder is ignored here, and files are always written loose under FolderName. In
        /// the SolidWorks API, false for this flag makes Pack and Go write a zip file at FolderName
        /// instead.
        /// </summary>
        public bool SetSaveToName(bool SaveToOneFolder, string FolderName)
        {
            if (string.IsNullOrEmpty(FolderName)) return false;
            _folder = FolderName;
            return true;
        }

        public bool GetDocumentNames(out object Names) { Names = _names ?? DocumentNames(); return true; }

        public bool GetDocumentSaveToNames(out object SaveToNames, out object Statuses)
        {
            var names = _names ?? DocumentNames();
            SaveToNames = _saveTo ?? names.Select(DefaultTarget).ToArray();
            Statuses = names.Select(_ => 0).ToArray();
            return true;
        }

        private string DefaultTarget(string source)
        {
            string folder = _folder ?? Path.GetDirectoryName(source);
            string sub = "";
            if (!FlattenToSingleFolder && _folder != null)
            {
                string top = Path.GetDirectoryName(_doc.PathName) ?? "";
                string dir = Path.GetDirectoryName(source) ?? "";
                if (dir.StartsWith(top, StringComparison.OrdinalIgnoreCase)) sub = dir.Substring(top.Length).TrimStart('\\', '/');
            }
            return Path.Combine(folder, sub, AddPrefix + Path.GetFileNameWithoutExtension(source) + AddSuffix + Path.GetExtension(source));
        }

        public bool SetDocumentSaveToNames(object SaveToNames)
        {
            var names = (SaveToNames as object[])?.Select(o => o as string ?? "").ToArray();
            var docs = DocumentNames();
            if (names == null || names.Length != docs.Length) return false;
            _names = docs;
            _saveTo = names;
            return true;
        }

        /// <summary>Writes each document with a target name; statuses per document (swPackAndGoSaveStatus_e).</summary>
        internal int[] Save()
        {
            var names = _names ?? DocumentNames();
            var targets = _saveTo ?? names.Select(DefaultTarget).ToArray();
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++) if (targets[i].Length > 0) map[names[i]] = targets[i];
            var status = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (targets[i].Length == 0) { status[i] = (int)swPackAndGoSaveStatus_e.swPackAndGoSaveStatus_SkipCopy; continue; }
                var doc = _doc.App.FindOrLoad(names[i]);
                try
                {
                    if (doc == null) throw new IOException(names[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targets[i])));
                    SwDocumentFile.Save(doc, targets[i], p => map.TryGetValue(p, out var t) ? t : p);
                    status[i] = (int)swPackAndGoSaveStatus_e.swPackAndGoSaveStatus_Succeed;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    status[i] = (int)swPackAndGoSaveStatus_e.swPackAndGoSaveStatus_Fail;
                }
            }
            return status;
        }
    }
}
