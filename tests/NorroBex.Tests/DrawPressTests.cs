/*
 * Drives each DrawPress job end to end against an in-memory SolidWorks application, then checks
 * the pure naming, grouping, geometry, PDF and QR helpers those jobs rest on. Small builders
 * create parts with custom properties, same-name drawings, a top assembly and blank PDFs. Each
 * engine or flow block writes its problems as lines into one shared JobContext, which Errors
 * flattens. A job test runs setup, then the engine or block, then its assertions in that order. A
 * rule test calls its helper directly with literal inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Host;
using NorroBex.Modules.DrawPress;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using SolidWorks.InMemory;
using SolidWorks.Interop.sldworks;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>DrawPress: each job through its engine (or block) on the in-memory SolidWorks, then the rules under them.</summary>
    [Collection("SolidWorks")]
    public class DrawPressTests : InMemorySolidWorksTest
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so these result lines never carry over
        /// from one test to the next.
        /// </summary>
        private readonly JobContext _job = new JobContext();

        /// <summary>PDFsharp has no system fonts off Windows: every family maps to DejaVu Sans.</summary>
        private sealed class DejaVuFonts : IFontResolver
        {
            /// <summary>
            /// Bold picks the bold face and italic is ignored, so every request resolves to one of
            /// two face names, which GetFont turns into a file name.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo(bold ? "DejaVuSans-Bold" : "DejaVuSans");
            /// <summary>
            /// Reads the TrueType file from the system font folder on every call; a missing file
            /// makes File.ReadAllBytes throw rather than fall back.
            /// </summary>
            public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
        }

        /// <summary>
        /// Runs once before the first test of the class, so the resolver and the text registration
        /// are in place before any PDF is drawn or any localized message is compared.
        /// </summary>
        static DrawPressTests()
        {
            // The null check keeps any resolver already installed in the process instead of
            // replacing it.
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new DejaVuFonts();
            // Registration lets L.T in the auto-drawing block test return the same localized
            // message the block writes.
            Sofa.Core.Localization.L.Register(typeof(DpPdf).Assembly, "NorroBex.i18n.DrawPress");   // as DrawPressModule.RegisterTexts (a WPF type under Mono)
        }

        /// <summary>
        /// Ensure fills a fresh object with its starter rules and groups, so each test starts from
        /// defaults and may change them freely without touching the others.
        /// </summary>
        private static DpSettings Settings() => DpSettings.Ensure(new DpSettings());
        /// <summary>
        /// Each error becomes "item: message", joined with "; ". An empty string therefore means no
        /// line had Error status; warnings and other statuses never show up here.
        /// </summary>
        private string Errors() => string.Join("; ", _job.Lines.Where(l => l.Status == ResultStatus.Error).Select(l => l.Item + ": " + l.Message));

        /// <summary>
        /// Each (Name, Value) pair becomes a file-scope custom property, which later tests read
        /// through {Prop:...} tokens and route grouping.
        /// </summary>
        private SwPartDoc Part(string name, params (string Name, string Value)[] props)
        {
            var p = _app.NewPart(P(name + ".SLDPRT"));
            p.AddConfiguration("Default");
            // Properties are set before the save asserted below, so the saved part carries them.
            foreach (var (n, v) in props) SwProps.Set(SwProps.Manager(p, PropScope.FileScope), n, v);
            // Asserting the save makes a broken setup fail here, instead of surfacing later as an
            // engine error.
            Assert.True(SwDocs.Save(p, out _));
            return p;
        }

        /// <summary>A same-name drawing of the model with A3 landscape sheets.</summary>
        private SwDrawingDoc Drawing(SwModelDoc model, int sheets = 1, string format = "")
        {
            // The drawing takes the model's path with the .SLDDRW extension; the tests find a
            // model's drawing through this same-name pairing.
            var d = _app.NewDrawing(Path.ChangeExtension(model.PathName, ".SLDDRW"));
            // Each sheet is 0.42 × 0.297 m, which SizeKey(420, 297) maps to "A3". Sheets are named
            // Sheet1 to SheetN, the names that appear in error lines such as "Sheet2: ...".
            for (int i = 1; i <= sheets; i++) d.AddSheet("Sheet" + i, format, 0.42, 0.297);
            // Only the first sheet gets a view, of the model's "Default" configuration. Later
            // sheets stay empty but still become pages in a PDF export.
            d.AddView(model.PathName, "Default", d.Sheets[0]);
            Assert.True(SwDocs.Save(d, out _));
            return d;
        }

        /// <summary>
        /// Always saves as Top.SLDASM, with each given part added once in argument order; the merge
        /// books are named after this "Top".
        /// </summary>
        private SwAssemblyDoc Assembly(params SwModelDoc[] parts)
        {
            var a = _app.NewAssembly(P("Top.SLDASM"));
            a.AddConfiguration("Default");
            foreach (var p in parts) a.AddComponent(p);
            Assert.True(SwDocs.Save(a, out _));
            return a;
        }

        /// <summary>
        /// Writes a PDF with the given number of blank pages and returns the path it saved to, for
        /// tests that need real page counts.
        /// </summary>
        private string Pdf(string name, int pages)
        {
            using (var doc = new PdfDocument())
            {
                // AddPage gives default-size empty pages; only the count matters to the
                // assertions.
                for (int i = 0; i < pages; i++) doc.AddPage();
                doc.Save(P(name));
            }
            return P(name);
        }

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Convert_ExportsFolderByRulesWithNames()
        {
            // One part with a two-sheet drawing: the drawing should go to PDF and the part to
            // STEP.
            var plate = Part("Plate", ("PartNo", "P-100"));
            Drawing(plate, 2);
            var s = Settings();
            var items = DpSw.Collect(DpSourceKind.Folder, true, true, _dir, false, null, true, _job);
            // The PDF rule turns off parts and assemblies, so only the drawing exports. It goes
            // into a {Format} subfolder next to the source, named Plate-P-100 from
            // {FileName}-{Prop:PartNo}. The STEP rule turns off drawings and writes to
            // FixedRoot/3D under the plain file name.
            var req = new DpConvertRequest
            {
                Items = items, FixedRoot = P("out"),
                Rules = new List<DpFormatRule>
                {
                    new DpFormatRule { Format = "Pdf", Parts = false, Assemblies = false, FolderMode = "Subfolder", Folder = "{Format}", NameTemplate = "{FileName}-{Prop:PartNo}" },
                    new DpFormatRule { Format = "Step", Drawings = false, FolderMode = "Fixed", Folder = "3D" },
                },
            };

            var produced = DpConvertEngine.Run(s, req, _job);

            Assert.Equal("", Errors());
            // Ordering by whether the path ends in ".pdf", descending, puts the PDF first whatever
            // order the engine returns.
            Assert.Equal(new[] { P(Path.Combine("Pdf", "Plate-P-100.pdf")), P(Path.Combine("out", "3D", "Plate.step")) }, produced.OrderByDescending(f => f.EndsWith(".pdf")));
            // Two pages, one per drawing sheet.
            Assert.Equal(2, DpPdf.PageCount(produced.Single(f => f.EndsWith(".pdf"))));
        }

        [Fact]
        public void Merge_BooksPerRouteGroupAndOneBook()
        {
            // Bracket has one route, Frame two values split on "/", and Pin none.
            var laser = Part("Bracket", ("Route", "Laser"));
            var both = Part("Frame", ("Route", "Laser / Welding"));
            var none = Part("Pin");
            foreach (var m in new[] { laser, both, none }) Drawing(m);
            var top = Assembly(laser, both, none);
            var s = Settings();
            // With no required fields, the missing-field check has nothing to report on these bare
            // parts.
            s.Merge.RequiredFields.Clear();
            s.Merge.OutputMode = "Both";
            s.Merge.CoverPage = true;

            var books = DpMergeEngine.Run(s, top, _job);

            Assert.Equal("", Errors());
            string Book(string n) => P(Path.Combine("PDF", n + ".pdf"));
            // Group books come in group order: Laser, Welding, then Other for the route-less Pin.
            // The whole-assembly book comes last, as OutputMode "Both" asks.
            Assert.Equal(new[] { Book("Top-Laser"), Book("Top-Welding"), Book("Top-Other"), Book("Top") }, books);
            Assert.Equal(1 + 1 + 2, DpPdf.PageCount(Book("Top-Laser")));                // cover, contents, two drawings
            Assert.Equal(1 + 1 + 4, DpPdf.PageCount(Book("Top")));                      // Frame in both groups
            Assert.Equal(4, Directory.GetFiles(P("PDF")).Length);                       // the single PDFs were temporary
        }

        [Fact]
        public void Template_ReplacesSheetFormatBySizeAndSaves()
        {
            // The A3 sheet format file only has to exist; its content is empty.
            File.WriteAllText(P("A3.slddrt"), "");
            // Both sheets start on old.slddrt, a path no file is written to, so a sheet still
            // naming it was left untouched.
            var drw = Drawing(Part("Plate"), 2, P("old.slddrt"));
            drw.Sheets[1].Width = 0.297; drw.Sheets[1].Height = 0.21;           // A4 landscape: no mapping, no default
            var s = Settings();
            // Only A3 is mapped, so the A4 sheet finds neither a mapping nor a default; compare
            // PickTemplate in the sizing test.
            s.Template.SizeMappings.Add(new DpSizeTemplate { Size = "A3", Path = P("A3.slddrt") });

            var targets = DpSw.TargetDrawings("Folder", _dir, false, _job);
            var done = DpTemplateEngine.Run(s, s.Template, targets, _job);

            // The drawing counts as done even though its second sheet failed, and the Dirty check
            // below shows it was saved.
            Assert.Equal(new[] { drw.PathName }, done);
            Assert.Equal(P("A3.slddrt"), drw.Sheets[0].TemplateName);
            Assert.Equal(P("old.slddrt"), drw.Sheets[1].TemplateName);
            Assert.Contains("Sheet2: No sheet format for size A4", Errors());
            Assert.False(drw.Dirty);

            Assembly(_app.Find(P("Plate.SLDPRT")));                                      // active, without a drawing of its own
            // With no source kind and no folder, the lookup goes by the active document, and an
            // assembly without its own drawing yields no targets.
            Assert.Empty(DpSw.TargetDrawings("", null, false, _job));
        }

        [Fact]
        public void Qr_PlacesOnePicturePerSheetAndReplacesItsOwn()
        {
            var drw = Drawing(Part("Plate", ("PartNo", "P-7")), 2);
            var s = Settings();
            s.Qr.Template = "{Prop:PartNo}";
            var targets = new List<DpItem> { new DpItem { Path = drw.PathName } };

            // Running twice checks that a rerun replaces the pictures it placed before rather than
            // adding more; only the second run's result is asserted.
            DpQrEngine.Run(s, s.Qr, targets, _job);
            var saved = DpQrEngine.Run(s, s.Qr, targets, _job);

            Assert.Equal("", Errors());
            Assert.Equal(new[] { drw.PathName }, saved);
            var pics = drw.AllFeatures().Where(f => f.Name.StartsWith("DP_QR")).ToList();
            // One picture per sheet, numbered by sheet from 1.
            Assert.Equal(new[] { "DP_QR-1", "DP_QR-2" }, pics.Select(f => f.Name));
            var pic = (SwSketchPicture)pics[0].GetSpecificFeature2();
            // Rounding to six places absorbs floating-point error. The 0.02-wide picture sits at
            // (0.39, 0.06), 0.01 in from the right edge of the 0.42 sheet, as
            // CornerOrigin("BottomRight", ...) computes in the sizing test.
            Assert.Equal((0.02, 0.39, 0.06), (Math.Round(pic.Width, 6), Math.Round(pic.X, 6), Math.Round(pic.Y, 6)));
        }

        [Fact]
        public void Stamp_WritesSuffixedCopiesOfAFolder()
        {
            // a.pdf has three pages and b.pdf one. With Pages = "Last" a single page of each is
            // stamped, yet the copy keeps every page.
            Pdf("a.pdf", 3); Pdf("b.pdf", 1);
            var st = Settings().Stamp;
            st.Pages = "Last";

            // PdfsInFolder takes the stamp settings, and the final assertion shows it leaves out
            // the suffixed outputs once they exist.
            var pdfs = DpStampEngine.PdfsInFolder(_dir, false, st).ToList();
            var outputs = DpStampEngine.Run(st, pdfs, _job);

            // The starter output mode writes copies beside the source, with "_stamped" added
            // before the extension.
            Assert.Equal(new[] { P("a_stamped.pdf"), P("b_stamped.pdf") }, outputs);
            Assert.Equal(3, DpPdf.PageCount(outputs[0]));
            Assert.Equal(pdfs, DpStampEngine.PdfsInFolder(_dir, false, st));        // its own outputs are not stamped again
        }

        [Fact]
        public void AutoDrawing_CreatesDrawingWithViewsNextToModel()
        {
            var plate = Part("Plate");
            // A one-sheet A3 drawing template is saved and then closed, so the engine has to load
            // it by the path set in the settings.
            var tpl = _app.NewDrawing(P("A3.drwdot"));
            tpl.AddSheet("Sheet1", "", 0.42, 0.297);
            Assert.True(SwDocs.Save(tpl, out _));
            _app.CloseDoc(tpl.PathName);
            var s = Settings();
            s.AutoDrawing.DrawingTemplate = P("A3.drwdot");

            var made = DpAutoDrawingEngine.Run(s, s.AutoDrawing, DpCommands.AutoTargets(plate, false, false), _job);

            Assert.Equal("", Errors());
            Assert.Equal(new[] { P("Plate.SLDDRW") }, made);
            Assert.Null(_app.GetOpenDocumentByName(P("Plate.SLDDRW")));                 // saved and closed
            var drw = (SwDrawingDoc)_app.FindOrLoad(P("Plate.SLDDRW"));
            // The new drawing holds a front view of the plate and an isometric view; any further
            // views are not checked.
            Assert.Contains(drw.AllViews(), v => v.Orientation == "*Front" && v.ModelPath == plate.PathName);
            Assert.Contains(drw.AllViews(), v => v.Orientation == "*Isometric");
        }

        /// <summary>
        /// Clone must copy the lists and the rules themselves. Editing a rule and clearing the
        /// groups on the clone leaves the original's first folder "PDF" and all four groups.
        /// </summary>
        [Fact]
        public void Settings_EnsureSeedsStartersAndCloneIsDeep()
        {
            var s = Settings();
            Assert.Equal(new[] { "Pdf", "Dxf", "Step" }, s.Convert.Rules.Select(r => r.Format));
            Assert.Equal(4, s.Merge.Groups.Count);
            var c = s.Clone();
            c.Convert.Rules[0].Folder = "X";
            c.Merge.Groups.Clear();
            Assert.Equal("PDF", s.Convert.Rules[0].Folder);
            Assert.Equal(4, s.Merge.Groups.Count);
        }

        [Fact]
        public void Blocks_ConvertStampMergeChainInAFlow()
        {
            // The catalog is expected to list exactly these six drawpress ids, in this order.
            Assert.Equal(new[] { "drawpress.autodrawing", "drawpress.convert", "drawpress.pdfmerge", "drawpress.qr", "drawpress.stamp", "drawpress.template" },
                FlowBlockCatalog.All().Select(b => b.Id).Where(id => id.StartsWith("drawpress.")));
            var part = Part("Plate", ("Route", "Laser"));
            Drawing(part);
            var top = Assembly(part);
            // OutputFolder is where the blocks' output paths start, and ProducedFiles gathers
            // every file the blocks write, in block order.
            var ctx = new FlowContext { App = _app, Model = top, Job = _job, OutputFolder = P("flow") };

            // Each block works on what earlier blocks left in the context: the stamp uses the
            // converted PDF, and the merge builds the model's book.
            new DpConvertBlock().Run(ctx, new DpConvertBlockOptions { Formats = "Pdf" });
            new DpStampBlock().Run(ctx, new DpStampBlockOptions { Text = "{FileName}" });
            new DpPdfMergeBlock().Run(ctx, new DpPdfMergeBlockOptions { OutputMode = "Single" });

            // Convert writes under flow/Pdf, named after the format, and the stamped copy sits
            // beside it. The merged book goes to flow/PDF; the two folder names differ only in
            // case.
            Assert.Equal(new[] { P("flow/Pdf/Plate.pdf"), P("flow/Pdf/Plate_stamped.pdf"), P("flow/PDF/Top.pdf") }, ctx.ProducedFiles);
            // The merge block also publishes its books under "pdf.merged" for later blocks.
            Assert.Equal(new[] { P("flow/PDF/Top.pdf") }, ctx.Get<List<string>>("pdf.merged"));
        }

        [Fact]
        public void Blocks_TemplateQrAutoDrawingOnTheModelsDrawings()
        {
            File.WriteAllText(P("A3.slddrt"), "");
            var bolt = Part("Bolt");
            var plate = Part("Plate");
            var drw = Drawing(plate);
            var tpl = _app.NewDrawing(P("A3.drwdot"));
            tpl.AddSheet("Sheet1", "", 0.42, 0.297);
            Assert.True(SwDocs.Save(tpl, out _));
            // No output folder is set: these two blocks change the model's own drawing in place.
            var ctx = new FlowContext { App = _app, Model = plate, Job = _job };

            new DpTemplateBlock().Run(ctx, new DpTemplateBlockOptions { SheetFormat = P("A3.slddrt") });
            new DpQrBlock().Run(ctx, new DpQrBlockOptions { Template = "{FileName}" });
            Assert.Equal(P("A3.slddrt"), drw.Sheets[0].TemplateName);
            Assert.Single(drw.AllFeatures(), f => f.Name == "DP_QR-1");

            // Bolt has no drawing, so the assembly gives the auto-drawing block a part to draw.
            ctx.Model = Assembly(bolt, plate);
            var auto = new DpAutoDrawingBlock();
            Assert.Equal("PREMIUM", auto.Feature);
            auto.Run(ctx, new DpAutoDrawingBlockOptions());                  // the block's template comes from the saved settings
            // The A3.drwdot saved above is never put into the settings, so the run logs an error
            // whose message is the localized DP.Auto.NoTemplate text.
            Assert.Contains(_job.Lines, l => l.Status == ResultStatus.Error && l.Message == Sofa.Core.Localization.L.T("DP.Auto.NoTemplate"));
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void PdfMerge_CoverContentsBookmarksAndPageCount()
        {
            var a = new DpPdfEntry { Pdf = Pdf("a.pdf", 1), Title = "A", Section = "Laser" };
            var b = new DpPdfEntry { Pdf = Pdf("b.pdf", 2), Title = "B", Section = "Laser" };
            // c has no Title, so its bookmark falls back to the file name without extension, "c".
            var c = new DpPdfEntry { Pdf = Pdf("c.pdf", 1), Section = "Welding" };
            File.WriteAllText(P("bad.pdf"), "no pdf");
            // bad.pdf holds plain text and cannot be opened as a PDF.
            var bad = new DpPdfEntry { Pdf = P("bad.pdf") };

            var r = DpPdf.Merge(new[] { a, bad, b, c }, P("out/book.pdf"),
                new DpPdfMergeOptions { CoverPage = true, TocPage = true, CoverTitle = "Top", CoverLines = { "2026" } });

            // Three of the four entries merge. Pages: cover 1 + contents 1 + a 1 + b 2 + c 1 = 6.
            Assert.Equal((3, 6), (r.Merged, r.Pages));                                   // cover + contents + 4
            // Start pages are 1-based: a opens on 3 after cover and contents, b on 4, and c on 4 +
            // 2 = 6.
            Assert.Equal(new[] { 3, 4, 6 }, new[] { a, b, c }.Select(e => r.StartPages[e]));
            // The unreadable entry is reported by path without stopping the merge.
            Assert.Equal(P("bad.pdf"), r.Errors.Single().Item1);
            using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(P("out/book.pdf"), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                // Entries sharing a Section sit under one top-level bookmark, in first-seen order.
                Assert.Equal(new[] { "Laser", "Welding" }, doc.Outlines.Select(o => o.Title));
                Assert.Equal(new[] { "A", "B" }, doc.Outlines[0].Outlines.Select(o => o.Title));
                Assert.Equal("c", doc.Outlines[1].Outlines.Single().Title);
            }

            var plain = DpPdf.Merge(new[] { a }, P("plain.pdf"), new DpPdfMergeOptions { Bookmarks = false });
            // Without cover and contents, the single entry starts on page 1.
            Assert.Equal((1, 1), (plain.Pages, plain.StartPages[a]));
            // When nothing merges, no output file is written.
            Assert.Equal(0, DpPdf.Merge(new[] { bad }, P("none.pdf")).Merged);
            Assert.False(File.Exists(P("none.pdf")));
        }

        [Fact]
        public void PdfStamp_PagesChosenTokensAndOutputs()
        {
            var pdf = Pdf("d.pdf", 3);
            var st = new DpStampSettings { Text = "{FileName} {Page}/{Pages} {Rev}" };
            var asked = new List<string>();
            // The callback records each token name it is asked for and always answers "B".
            Func<string, string, string> rev = (n, a) => { asked.Add(n); return "B"; };

            // All three pages are stamped, and {Rev} is looked up once per page.
            Assert.Equal(3, DpPdf.Stamp(pdf, P("all.pdf"), st, rev));
            Assert.Equal(new[] { "Rev", "Rev", "Rev" }, asked);                    // the file tokens resolve themselves
            st.Pages = "First";
            // "First" stamps only page one; no callback is passed here.
            Assert.Equal(1, DpPdf.Stamp(pdf, P("first.pdf"), st));
            st.Text = "{Rev}";
            Assert.Equal(0, DpPdf.Stamp(pdf, P("none.pdf"), st, (n, a) => ""));       // empty text: page left alone
            Assert.Equal(3, DpPdf.PageCount(P("none.pdf")));

            // The y value is measured from the page top, so BottomLeft on a 300-high page gives
            // 300 − 10 − 5 = 285, with x = 10 + 5.
            Assert.Equal((10.0 + 5, 300 - 10 - 5), DpPdf.Anchor("BottomLeft", 200, 300, 10, 10, 10));
            // The second argument is opacity: 0.25 × 255 = 63.75 rounds to 64 alpha, and the hex
            // pairs give R, G and B.
            Assert.Equal((64, 0x11, 0x22, 0x33), XColorArgb(DpPdf.ParseColor("#112233", 0.25)));
            // A colour name works too, and opacity 0 gives full alpha 255; red comes out as (192,
            // 0, 0).
            Assert.Equal((255, 192, 0, 0), XColorArgb(DpPdf.ParseColor("red", 0)));

            st.OutputMode = "Subfolder"; st.Subfolder = "{FileName}/ok";
            // Tokens in the subfolder template are rendered, giving d/ok under the source's folder
            // with the file name kept.
            Assert.Equal(P(Path.Combine("d", "ok", "d.pdf")), DpStampEngine.OutputPath(pdf, st));
            st.OutputMode = "Overwrite";
            // "Overwrite" returns the source path itself.
            Assert.Equal(pdf, DpStampEngine.OutputPath(pdf, st));
        }

        /// <summary>
        /// XColor keeps alpha as a 0–1 double, so it is scaled back to 0–255 to compare with the
        /// channel bytes.
        /// </summary>
        private static (int, int, int, int) XColorArgb(PdfSharp.Drawing.XColor c) => ((int)Math.Round(c.A * 255), c.R, c.G, c.B);

        /// <summary>
        /// Sets only the fields grouping reads: name, route value, level number and order value.
        /// </summary>
        private static DpMergeDoc Doc(string name, string route, string level = "", string order = "")
            => new DpMergeDoc { FileName = name, GroupValue = route, LevelNo = level, OrderValue = order };

        [Fact]
        public void Grouping_ByRouteValuesModesAndOrder()
        {
            var s = Settings().Merge;
            // A fifth group matches any value by the "RAL*" wildcard; its Order of 5 sorts it
            // after Welding and before the catch-all Other.
            s.Groups.Add(new DpRouteGroup { Name = "Paint", Values = "RAL*", Order = 5 });
            var docs = new[] { Doc("P10", "Laser / Welding", "2"), Doc("P2", "laser", "10"), Doc("X", "Turning"), Doc("C", "RAL 9005", "1") };

            var each = DpGrouping.Group(docs, s);
            // By default a multi-value document joins each of its groups, and Turning falls into
            // Other. Laser gets P10 and the lowercase "laser", so matching ignores case.
            Assert.Equal(new[] { "Laser (2)", "Welding (1)", "Paint (1)", "Other (1)" }, each.Select(g => g.ToString()));
            Assert.Equal(new[] { "P10", "P2" }, each[0].Docs.Select(d => d.FileName));        // by level: "2" before "10"

            s.MultiValueMode = "Combined"; s.UnmatchedMode = "Auto"; s.Order = "FileName";
            var combined = DpGrouping.Group(docs, s);
            // "Combined" gives P10 its own "Laser + Welding" group, and "Auto" names the unmatched
            // group after its value, Turning.
            Assert.Equal(new[] { "Laser", "Laser + Welding", "Paint", "Turning" }, combined.Select(g => g.Name));
            Assert.True(combined[1].IsCombined);

            s.MultiValueMode = "First"; s.UnmatchedMode = "Skip";
            // "First" keeps only Laser for P10, so Welding disappears, and "Skip" drops Turning.
            Assert.Equal(new[] { "Laser (2)", "Paint (1)" }, DpGrouping.Group(docs, s).Select(g => g.ToString()));

            // Values split on any listed separator and are trimmed; duplicates are removed
            // ignoring case, so " a " repeats "A".
            Assert.Equal(new[] { "A", "B" }, DpGrouping.SplitValues(" A+B; a ", "+;"));
            var fields = new[] { new DpRequiredField { Name = "DrawnBy", Label = "Drawn by" }, new DpRequiredField { Name = "Material", Source = "Model" } };
            // DrawnBy reads "-", a listed placeholder, and Material, sourced from the model, reads
            // null; a field is reported by its Label when set, else by its Name.
            Assert.Equal(new[] { "Drawn by", "Material" }, DpGrouping.MissingFields(fields, n => "-", n => n == "DrawnBy" ? "" : null, "-; ?"));
            Assert.Empty(DpGrouping.MissingFields(fields, n => "JD", n => "S235", "-"));
        }

        [Fact]
        public void Naming_TemplatesFoldersOverwriteAndNaturalOrder()
        {
            // PartNo renders as "P/1", whose slash a file name cannot keep.
            var ctx = new DpNameContext(P("Plate.SLDPRT")) { Config = "Long", Format = "Dxf", Prop = n => n == "PartNo" ? "P/1" : null };
            // The slash becomes "_".
            Assert.Equal("P_1-Long", DpNaming.FileName("{Prop:PartNo}-{Config}", ctx));
            Assert.Equal("Plate", DpNaming.FileName("{Prop:Rev|default={FileName}}", ctx));
            Assert.Equal("Plate", DpNaming.FileName("{Prop:Rev}", ctx));                 // renders empty: the file name
            // Unknown tokens stay as written instead of turning empty.
            Assert.Equal("{Unknown}", DpNaming.Render("{Unknown}", ctx));
            // The ".." segment and the trailing slash are dropped, leaving Dxf/Long.
            Assert.Equal(Path.Combine("Dxf", "Long"), DpNaming.RelativeFolder("{Format}/../{Config}/", ctx));

            // Subfolder and NextToFile start from the source file's folder; Fixed starts from the
            // given root unless the template is absolute; a flow root replaces the source folder.
            Assert.Equal(P("Dxf"), DpNaming.OutputFolder("Subfolder", "{Format}", ctx, null));
            Assert.Equal(_dir, DpNaming.OutputFolder("NextToFile", "{Format}", ctx, null));
            Assert.Equal(Path.Combine("/r", "Dxf"), DpNaming.OutputFolder("Fixed", "{Format}", ctx, "/r"));
            Assert.Equal(Path.Combine("/abs", "Long"), DpNaming.OutputFolder("Fixed", "/abs/{Config}", ctx, "/r"));
            Assert.Equal(Path.Combine("/flow", "Dxf"), DpNaming.OutputFolder("Subfolder", "{Format}", ctx, null, "/flow"));

            File.WriteAllText(P("a.pdf"), "");
            var reserved = new HashSet<string>();
            // Skip returns null because a.pdf exists.
            Assert.Null(DpNaming.ApplyOverwrite(P("a.pdf"), "Skip", reserved));
            // Rename takes the first free " (n)" suffix from 2 and reserves it.
            Assert.Equal(P("a (2).pdf"), DpNaming.ApplyOverwrite(P("a.pdf"), "Rename", reserved));
            Assert.Equal(P("a.pdf"), DpNaming.ApplyOverwrite(P("a.pdf"), "Overwrite", reserved));
            // The first Overwrite call returns the path and reserves it; the next gets " (3)"
            // because " (2)" is already reserved.
            Assert.Equal(P("a (3).pdf"), DpNaming.ApplyOverwrite(P("a.pdf"), "Overwrite", reserved));   // not twice in one run

            // Digit runs compare by value and letters ignore case: 2 < 10, and "P10" sorts before
            // "p10b".
            Assert.Equal(new[] { "p2", "P10", "p10b" }, new[] { "P10", "p10b", "p2" }.OrderBy(x => x, DpNaming.Natural));
            // Empty entries and surrounding whitespace are dropped.
            Assert.Equal(new[] { "a", "b" }, DpNaming.SplitList(" a;; b ,", ";,"));
        }

        [Fact]
        public void Sizing_SheetSizeTemplateScaleAndViewLayout()
        {
            // Millimetre sizes match within a small tolerance, so 211 × 296 is still A4, with "V"
            // for portrait; unmatched sizes fall back to "WxH".
            Assert.Equal(("A3", "A4V", "500x300"), (DpGeometry.SizeKey(420, 297), DpGeometry.SizeKey(211, 296), DpGeometry.SizeKey(500, 300)));
            var map = new[] { new DpSizeTemplate { Size = "A4", Path = "a4" }, new DpSizeTemplate { Size = "*", Path = "any" } };
            // "A4V" matches the A4 entry, so orientation is ignored; A1 falls through to "*".
            Assert.Equal(("a4", "any"), (DpGeometry.PickTemplate(map, "A4V", null), DpGeometry.PickTemplate(map, "A1", null)));
            // No entries and an empty default give null.
            Assert.Null(DpGeometry.PickTemplate(new DpSizeTemplate[0], "A1", ""));
            // Far sides subtract the offset and the item size: x = 0.42 − 0.01 − 0.02 = 0.39,
            // while y stays 0.06 from the bottom.
            Assert.Equal((0.42 - 0.01 - 0.02, 0.06), DpGeometry.CornerOrigin("BottomRight", 0.42, 0.297, 0.01, 0.06, 0.02));
            Assert.Equal((0.01, 0.297 - 0.01 - 0.02), DpGeometry.CornerOrigin("TopLeft", 0.42, 0.297, 0.01, 0.01, 0.02));

            // The unparsable "bad" is dropped and the rest sort largest first.
            var scales = DpGeometry.ParseScales("1:5; 2:1; 1:1; bad");
            Assert.Equal(new[] { 2.0, 1, 0.2 }, scales.Select(x => x.Num / x.Den));
            // The largest scale not above 0.3 is 1:5, that is 0.2.
            Assert.Equal((1.0, 5.0), DpGeometry.PickScale(scales, 0.3));
            Assert.Equal((1.0, 5.0), DpGeometry.PickScale(scales, 0.01));             // nothing fits: the smallest

            // 0.4 × 0.2 front, 0.4 × 0.1 top, 0.1 side on an A3 sheet: fits only at 1:2
            var l = DpViewLayout.Compute(0.42, 0.297, 0.01, 0.05, 0, 0.01, (0.4, 0.2), (0.4, 0.1), (0.1, 0.2), null, false,
                DpGeometry.ParseScales("1:1;1:2;1:5"), true, (1, 1));
            // At 1:1 the 0.4 front plus the 0.1 side already overrun the 0.42 sheet, so the layout
            // takes 1:2 before reaching 1:5.
            Assert.Equal((1.0, 2.0), (l.ScaleNum, l.ScaleDen));
            Assert.True(l.Top.Y > l.Front.Y && l.Side.X > l.Front.X && l.Front.Y > 0.06);     // third angle: top above the front
            var first = DpViewLayout.Compute(0.42, 0.297, 0.01, 0.05, 0, 0.01, (0.4, 0.2), (0.4, 0.1), null, null, true, null, false, (1, 2));
            Assert.True(first.Top.Y < first.Front.Y);                                         // first angle: top below
        }

        [Fact]
        public void QrCode_PngSizedByModulesAndEcc()
        {
            // The second argument is pixels per module.
            var small = DpQrCode.Png("P-100", 2);
            var big = DpQrCode.Png("P-100", 80);
            // These are the first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, small.Take(4));
            // A request of 80 is clamped to 50, so the width scales from 2 to 50 pixels per
            // module.
            Assert.Equal(PngWidth(small) / 2 * 50, PngWidth(big));                    // pixels per module clamped to 50
            // Higher error correction needs more modules for the same 40 characters, so H gives a
            // wider image than L.
            Assert.True(PngWidth(DpQrCode.Png(new string('x', 40), 2, "H")) > PngWidth(DpQrCode.Png(new string('x', 40), 2, "L")));
            // An unknown level falls back to M.
            Assert.Equal(QRCoder.QRCodeGenerator.ECCLevel.M, DpQrCode.ParseEcc("x"));
            Assert.Throws<ArgumentException>(() => DpQrCode.Png("", 10));
        }

        /// <summary>
        /// Reads the big-endian image width from the IHDR chunk, which follows the eight-byte
        /// signature and the chunk's length and type fields, at bytes 16 to 19.
        /// </summary>
        private static int PngWidth(byte[] png) => (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
    }
}
