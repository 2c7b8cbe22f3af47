/*
 * Merges PDF files into one document with an optional cover page, table of contents and bookmarks,
 * and overlays text watermarks on existing PDFs using PDFsharp. Merge opens each input through
 * OpenImport and records unreadable or empty files as errors. It reserves cover and contents pages
 * at the front, copies every page, and draws the cover and contents last, because contents rows
 * need the start pages recorded while copying. Stamp opens a file for modification and renders the
 * text template per page. Each page goes to StampPage, which places the text block via Anchor and
 * colours it via ParseColor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using XFontStyle = PdfSharp.Drawing.XFontStyleEx;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// PDF birleştirme, ToC/bookmark, kapak sayfası ve sayfa üstü filigran.
    /// </summary>
    internal static class DpPdf
    {
        /// <summary>
        /// 72 / 25.4 ≈ 2.8346 points per millimetre. For example, a 10 mm margin becomes about
        /// 28.35 pt.
        /// </summary>
        private const double MmToPt = 72.0 / 25.4;   // 72 pt/inç,  1 inç = 25.4 mm

        /// <summary>
        /// Shared by every XFont created here, so all drawn text uses Unicode encoding.
        /// </summary>
        private static readonly XPdfFontOptions Unicode = new XPdfFontOptions(PdfFontEncoding.Unicode);

        // PDFsharp 6 (Core): Windows altında Windows yazı tiplerini kullan
        static DpPdf() { PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true; }
        #region Birleştirme

        /// <summary>
        /// Girdileri sırayla tek bir PDF'te birleştirir; isteğe bağlı kapak, içindekiler ve yer imleri ekler.
        /// </summary>
        public static DpPdfMergeResult Merge(IList<DpPdfEntry> entries, string outPath, DpPdfMergeOptions o = null)
        {
            // Passing no options gives the defaults of DpPdfMergeOptions.
            o = o ?? new DpPdfMergeOptions();
            var res = new DpPdfMergeResult();

            // açılamayan veya boş PDF'leri atla, hatayı kaydet
            var list = new List<(DpPdfEntry e, PdfDocument doc)>();
            // Each entry is opened on its own, and an exception's base message is stored with the
            // path, so one bad file does not stop the others. Files that open but have zero pages
            // are recorded as "No pages".
            foreach (var e in entries)
            {
                try
                {
                    var d = OpenImport(e.Pdf);
                    if (d.PageCount == 0) { res.Errors.Add((e.Pdf, "No pages")); continue; }
                    list.Add((e, d));
                }
                catch (Exception ex) { res.Errors.Add((e.Pdf, ex.GetBaseException().Message)); }
            }
            // With nothing mergeable, the method returns before any output document exists, so
            // outPath is not written and Merged and Pages keep their initial values.
            if (list.Count == 0) return res;

            using (var outDoc = new PdfDocument())
            {
                // Falls back to the output file name only when CoverTitle is null. An empty string
                // is kept as the title.
                outDoc.Info.Title = o.CoverTitle ?? Path.GetFileNameWithoutExtension(outPath);
                outDoc.Info.Creator = "DrawPress";

                // kapak her zaman ilk sayfa, ardından ToC sayfaları
                PdfPage coverPage = null;                         // kapak
                // Added before anything else so the cover is page 1. Its size is set further down,
                // once the reference size is known.
                if (o.CoverPage) coverPage = outDoc.AddPage();   // kapak sayfa

                // kapak ve ToC boyutu ilk belgenin ilk sayfasından alınır
                var firstPage = list.First().doc.Pages[0];
                // The reference size comes from the first page of the first successfully opened
                // file. If it is not positive, an 842 × 595 pt landscape page is used.
                double pageW = firstPage.Width.Point, pageH = firstPage.Height.Point;
                if (pageW <= 0 || pageH <= 0) { pageW = 842; pageH = 595; }

                var tocLines = BuildTocLines(list.Select(s => s.e).ToList());
                // Subtracts 140 pt for the heading and margins and uses 16 pt per row, with at
                // least 5 rows. For example, a page height of 595 gives (595 − 140) / 16 = 28.4,
                // so 28 rows.
                int linesPerPage = Math.Max(5, (int)((pageH - 140) / 16));
                // Ceiling division with at least one page. For example, 30 lines at 28 per page
                // gives (30 + 27) / 28 = 2 contents pages.
                int tocPages = o.TocPage ? Math.Max(1, (tocLines.Count + linesPerPage - 1) / linesPerPage) : 0;
                var tocPageList = new List<PdfPage>();
                // Contents pages are added before any content page, so the start numbers recorded
                // below already count the cover and contents pages.
                for (int i = 0; i < tocPages; i++) { var p = outDoc.AddPage(); p.Width = XUnit.FromPoint(pageW); p.Height = XUnit.FromPoint(pageH); tocPageList.Add(p); }
                if (coverPage != null) { coverPage.Width = XUnit.FromPoint(pageW); coverPage.Height = XUnit.FromPoint(pageH); }

                // Section bookmarks are matched case-insensitively under the current culture, so
                // "Weld" and "weld" share one parent. The spelling seen first becomes its title.
                var sectionMap = new Dictionary<string, PdfOutline>(StringComparer.CurrentCultureIgnoreCase);

                foreach (var (e, doc) in list)
                {
                    // The 1-based number that the entry's first page will have once appended.
                    int start = outDoc.PageCount + 1;                       // 1 tabanlı sayfa numarası
                    PdfPage firstOut = null;
                    foreach (PdfPage p in doc.Pages)
                    {
                        // AddPage with an imported page copies it into outDoc. The returned page,
                        // not p, is the one bookmarks and links must target.
                        var np = outDoc.AddPage(p);
                        if (firstOut == null) firstOut = np;
                    }
                    // Keyed by entry instance. If the same entry object appears twice, the later
                    // start page replaces the earlier one.
                    res.StartPages[e] = start;
                    res.Merged++;

                    if (o.Bookmarks && firstOut != null)
                    {
                        var title = string.IsNullOrWhiteSpace(e.Title) ? Path.GetFileNameWithoutExtension(e.Pdf) : e.Title;
                        if (!string.IsNullOrWhiteSpace(e.Section))
                        {
                            // A section's parent bookmark is created, expanded, on its first
                            // entry. Later entries of that section nest under it even when other
                            // sections come between them, unlike BuildTocLines, which adds a
                            // heading each time the section changes.
                            if (!sectionMap.TryGetValue(e.Section, out var sectionOutline))
                                sectionMap[e.Section] = sectionOutline = outDoc.Outlines.Add(e.Section, firstOut, true);
                            sectionOutline.Outlines.Add(title, firstOut, false);
                        }
                        else outDoc.Outlines.Add(title, firstOut, false);
                    }
                }

                // Cover and contents are drawn only after all content is copied, because DrawToc
                // reads the start pages gathered in the loop.
                if (coverPage != null) DrawCover(coverPage, o);
                if (tocPages > 0) DrawToc(tocPageList, tocLines, list.Select(s => s.e).ToList(), res.StartPages, linesPerPage, o);

                // The page count includes the cover and contents pages.
                res.Pages = outDoc.PageCount;
                var dir = Path.GetDirectoryName(outPath);
                // Creates the target folder when outPath has a directory part. A bare file name
                // has none and is saved relative to the current directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                outDoc.Save(outPath);
            }
            // The source documents are disposed only after the merged document has been saved.
            foreach (var (e, doc) in list) doc.Dispose();
            return res;
        }

        /// <summary>
        /// İçindekiler satırları: (metin, girdi sırası, grup başlığı mı). Grup başlıklarında sıra -1'dir.
        /// </summary>
        private static List<(string, int, bool)> BuildTocLines(List<DpPdfEntry> entries)
        {
            // Each tuple holds the text, the index into entries (or −1 for a heading) and a
            // heading flag.
            var lines = new List<(string text, int entryIndex, bool isSection)>();
            string last = null;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // A heading is added whenever a non-blank section differs from the previous
                // non-blank one, ignoring case. Sections A, A, B, A give headings A, B, A. Blank
                // sections leave last unchanged, so A, blank, A gives one heading.
                if (!string.IsNullOrWhiteSpace(e.Section) && !string.Equals(e.Section, last, StringComparison.CurrentCultureIgnoreCase))
                { last = e.Section; lines.Add((last, -1, true)); }
                // The title falls back to the PDF file name without extension when blank.
                lines.Add(((string.IsNullOrWhiteSpace(e.Title) ? Path.GetFileNameWithoutExtension(e.Pdf) : e.Title), i, false));
            }
            return lines;
        }

        private static void DrawCover(PdfPage page, DpPdfMergeOptions o)
        {
            // Coordinates here start at the top-left. The layout is an 8 pt band across the top,
            // the title box at 35 % of the height, the subtitle 50 pt below it, and extra lines
            // from 110 pt below it at 18 pt spacing.
            using (var g = XGraphics.FromPdfPage(page))
            {
                double w = page.Width.Point, h = page.Height.Point;
                var titleF = new XFont(o.FontName, 30, XFontStyle.Bold, Unicode);
                var subF = new XFont(o.FontName, 18, XFontStyle.Regular, Unicode);
                var metaF = new XFont(o.FontName, 11, XFontStyle.Regular, Unicode);
                g.DrawRectangle(new XSolidBrush(XColor.FromArgb(30, 58, 138)), 0, 0, w, 8);
                g.DrawString(o.CoverTitle ?? "", titleF, XBrushes.Black, new XRect(40, h * 0.35, w - 80, 40), XStringFormats.Center);
                if (!string.IsNullOrWhiteSpace(o.CoverSubtitle))
                    g.DrawString(o.CoverSubtitle, subF, XBrushes.DimGray, new XRect(40, h * 0.35 + 50, w - 80, 30), XStringFormats.Center);
                double y = h * 0.35 + 110;
                // A null CoverLines list draws nothing. A null line draws blank but still moves y
                // down.
                foreach (var l in (o.CoverLines ?? new List<string>())) { g.DrawString(l ?? "", metaF, XBrushes.Black, new XRect(40, y, w - 80, 16), XStringFormats.Center); y += 18; }
            }
        }

        private static void DrawToc(List<PdfPage> pages, List<(string text, int entryIndex, bool isSection)> lines, List<DpPdfEntry> entries, Dictionary<DpPdfEntry, int> starts, int linesPerPage, DpPdfMergeOptions o)
        {
            var titleF = new XFont(o.FontName, 18, XFontStyle.Bold, Unicode);
            var grF = new XFont(o.FontName, 11, XFontStyle.Bold, Unicode);
            var rowF = new XFont(o.FontName, 10, XFontStyle.Regular, Unicode);
            // li runs across all pages, so each contents page continues from the row where the
            // previous one stopped.
            int li = 0;
            for (int pi = 0; pi < pages.Count; pi++)
            {
                var page = pages[pi];
                double w = page.Width.Point, h = page.Height.Point;
                using (var g = XGraphics.FromPdfPage(page))
                {
                    // The heading sits at y = 60 and rows start at y = 95, spaced 16 pt apart to
                    // match the linesPerPage calculation in Merge.
                    g.DrawString(o.TocTitle ?? "Contents", titleF, XBrushes.Black, 50, 60);
                    double y = 95;
                    for (int r = 0; r < linesPerPage && li < lines.Count; r++, li++)
                    {
                        var (text, src, grp) = lines[li];
                        // Headings are drawn in bold at x = 50. Entry rows are indented to x = 64.
                        if (grp) { g.DrawString(text, grF, XBrushes.Black, 50, y); }
                        else
                        {
                            // An entry missing from the map gets 0, which prints "-" and adds no
                            // link.
                            int startPage = starts.TryGetValue(entries[src], out var v) ? v : 0;
                            // Titles are trimmed to w − 190 pt, leaving room for the leader and
                            // the right-aligned number box, which spans w − 110 to w − 50.
                            string shown = Fit(g, text, rowF, w - 190);
                            g.DrawString(shown, rowF, XBrushes.Black, 64, y);
                            g.DrawString(startPage > 0 ? startPage.ToString(CultureInfo.InvariantCulture) : "-", rowF,
                                XBrushes.Black, new XRect(w - 110, y - 10, 60, 14), XStringFormats.TopRight);
                            // The dotted leader runs from 4 pt after the drawn text to the start
                            // of the number box.
                            g.DrawLine(new XPen(XColors.LightGray, 0.5) { DashStyle = XDashStyle.Dot },
                                64 + g.MeasureString(shown, rowF).Width + 4, y + 1, w - 110, y + 1);
                            if (startPage > 0)
                            {
                                // Tıklama alanı — tüm satır
                                var rect = new PdfRectangle(new XPoint(60, h - (y + 4)), new XPoint(w - 50, h - (y - 11)));
                                // The PDF link rectangle uses bottom-up coordinates, hence h − y.
                                // It covers x 60 to w − 50, from 11 pt above to 4 pt below the
                                // row's y.
                                page.AddDocumentLink(rect, startPage);
                            }
                        }
                        y += 16;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it drops one character at a time until
        /// the text plus "…" fits. It never shortens below 4 characters, so a very narrow width can
        /// still overflow.
        /// </summary>
        private static string Fit(XGraphics g, string text, XFont font, double maxWidth)
        {
            if (g.MeasureString(text, font).Width <= maxWidth) return text;
            string t = text;
            while (t.Length > 4 && g.MeasureString(t + "…", font).Width > maxWidth) t = t.Substring(0, t.Length - 1);
            return t + "…";
        }
        #endregion

        #region Metin & Filigran

        /// <summary>
        /// Reads the whole file into memory before parsing, so no file handle stays open. Import
        /// mode is what lets Merge copy its pages into another document.
        /// </summary>
        public static PdfDocument OpenImport(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            return PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Opens in information-only mode just to read the count. The document is disposed before
        /// returning.
        /// </summary>
        public static int PageCount(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            using (var doc = PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.InformationOnly))
                return doc.PageCount;
        }

        /// <summary>Filigran — {FileName}, {Page}, {Pages} belirteçleri sayfa başına çözülür.</summary>
        public static int Stamp(string inPath, string outPath, DpStampSettings s, Func<string, string, string> resolver = null)
        {
            int pages;
            PdfDocument doc;
            // The input is read fully into memory and the stream is closed once the document has
            // been opened for modification.
            using (var mem = new MemoryStream(File.ReadAllBytes(inPath)))
                doc = PdfReader.Open(mem, PdfDocumentOpenMode.Modify);
            int changed = 0;
            using (doc)
            {
                pages = doc.PageCount;
                for (int i = 0; i < pages; i++)
                {
                    // For "first" or "last", pages other than the chosen one are skipped. Any
                    // other value, including "All", stamps every page. For example, "Last" on a
                    // 5-page file stamps only i = 4.
                    string pg = (s.Pages ?? "All").ToLowerInvariant();
                    if (pg == "first" && i != 0) continue;
                    if (pg == "last" && i != pages - 1) continue;
                    int pageNo = i + 1;
                    // Rendered once per page so {Page} changes. FileName, Page and Pages are
                    // matched case-insensitively here. Every other token goes to resolver with its
                    // name and argument, and yields null when no resolver is given.
                    var text = Sofa.Core.Text.TokenTemplate.Render(s.Text ?? "", (name, arg) =>
                    {
                        switch (name.ToLowerInvariant())
                        {
                            case "filename": return Path.GetFileNameWithoutExtension(inPath);
                            case "page": return pageNo.ToString(CultureInfo.InvariantCulture);
                            case "pages": return pages.ToString(CultureInfo.InvariantCulture);
                            default: return resolver?.Invoke(name, arg);
                        }
                    });
                    // Pages whose rendered text is blank are neither stamped nor counted.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    StampPage(doc.Pages[i], text, s);
                    changed++;
                }
                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The output is written even when no page was stamped. The return value is the
                // number of stamped pages.
                doc.Save(outPath);
            }
            return changed;
        }

        private static void StampPage(PdfPage page, string text, DpStampSettings s)
        {
            XFont font;
            // Append mode draws on top of the existing page content. The font falls back to Arial
            // and 36 pt as described in DpStampSettings.
            using (var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            {
                double pw = g.PageSize.Width, ph = g.PageSize.Height;
                font = new XFont(string.IsNullOrWhiteSpace(s.FontName) ? "Arial" : s.FontName,
                    s.FontSize > 0 ? s.FontSize : 36, s.Bold ? XFontStyle.Bold : XFontStyle.Regular,
                    Unicode);
                var brush = new XSolidBrush(ParseColor(s.Color, s.Opacity));
                // Removing "\r" makes "\r\n" and "\n" split the same way.
                string[] lines = text.Replace("\r", "").Split('\n');
                double lineH = font.GetHeight();
                // Empty lines are measured as a single space. The block is as wide as its widest
                // line and as tall as line height × line count.
                double blockW = lines.Max(l => g.MeasureString(l.Length == 0 ? " " : l, font).Width);
                double blockH = lineH * lines.Length;
                // The margin is converted from millimetres to points before anchoring.
                var (cx, cy) = Anchor(s.Position, pw, ph, blockW, blockH, s.MarginMm * MmToPt);

                // The origin moves to the block centre and rotation happens around it. −Angle
                // makes a positive Angle turn the text counter-clockwise on the page. Restore
                // undoes both transforms.
                var state = g.Save();
                g.TranslateTransform(cx, cy);
                if (Math.Abs(s.Angle) > 0.01) g.RotateTransform(-s.Angle);
                // Lines stack downward from −blockH / 2, so the whole block is centred on the
                // anchor, and each line is centred within blockW.
                double top = -blockH / 2;
                foreach (var line in lines)
                {
                    g.DrawString(line, font, brush, new XRect(-blockW / 2, top, blockW, lineH), XStringFormats.Center);
                    top += lineH;
                }
                g.Restore(state);
            }
        }

        public static (double cx, double cy) Anchor(string position, double pageW, double pageH, double blockW, double blockH, double margin)
        {
            // Each edge case keeps the unrotated block a full margin from the page edge. For
            // example, with pageW 595, blockW 200 and a 28.35 pt margin, left = 128.35 and right =
            // 466.65.
            double left = margin + blockW / 2, right = pageW - margin - blockW / 2;
            double top = margin + blockH / 2, bottom = pageH - margin - blockH / 2;
            // Matched case-insensitively. Null or unknown values give the page centre.
            switch ((position ?? "Center").ToLowerInvariant())
            {
                case "topleft": return (left, top);
                case "top": return (pageW / 2, top);
                case "topright": return (right, top);
                case "bottomleft": return (left, bottom);
                case "bottom": return (pageW / 2, bottom);
                case "bottomright": return (right, bottom);
                default: return (pageW / 2, pageH / 2);
            }
        }

        /// <summary>"#RRGGBB" + saydamlık → <c>XColor</c> </summary>
        public static XColor ParseColor(string hex, double opacity)
        {
            // Opacity 0 or below means fully opaque, and the value is then clamped to 0–1 and
            // scaled to 0–255.
            int a = (int)Math.Round(Math.Max(0, Math.Min(1, opacity <= 0 ? 1 : opacity)) * 255);
            var h = (hex ?? "").Trim().TrimStart('#');
            // Needs exactly six hex digits after an optional '#'. For example, "#C00000" gives
            // 192, 0, 0. Anything else, such as three-digit forms, falls back to (192, 0, 0) with
            // the same alpha.
            if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                return XColor.FromArgb(a, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            return XColor.FromArgb(a, 192, 0, 0);
        }

        #endregion
    }
}
