/*
 * Tests SheetPro's jobs on a SolidWorks model held in memory: flat-pattern DXF export, sheet-metal
 * variables, size reports, weldment cut lists, bar cutting plans, bounding boxes and sheet
 * nesting, then the rules beneath them. The job tests build a sheet-metal or weldment part with
 * the helpers and run an engine on SpScan.FromModel, whose third argument works as the quantity
 * multiplier. Several jobs pass files along: the DXF block leaves its result in the flow context's
 * bag for the nesting block, and flat export writes a manifest that nesting loads again. The rule
 * tests call the cut optimizer, nest engine, DXF writer and reader, name templates and manifest
 * directly with fixed numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Modules.SheetPro;
using NorroBex.Modules.SheetPro.Engine;
using SolidWorks.InMemory;
using SolidWorks.Interop.swconst;
using Sofa.Core.Excel;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>SheetPro: each job through the module's engines (as its command or flow block runs them) on the
    /// in-memory SolidWorks, then the rules they rest on: cutting plans, nesting, DXF, flat names and manifest.</summary>
    [Collection("SolidWorks")]
    public class SheetProTests : InMemorySolidWorksTest
    {
        /// <summary>
        /// Settings with their defaults filled in; xUnit makes a new instance per test, so changes
        /// to _s stay within one test.
        /// </summary>
        private readonly SpSettings _s = SpSettings.Ensure(new SpSettings());

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Blocks_OfferedByTheCatalogue_DxfHandsItsFilesToNesting()
        {
            // Five blocks carry the sheetpro prefix, listed in this order.
            var blocks = NorroBex.Host.FlowBlockCatalog.All().Where(b => b.Id.StartsWith("sheetpro.")).ToList();
            Assert.Equal(new[] { "sheetpro.boundingbox", "sheetpro.cutlist", "sheetpro.dxf", "sheetpro.nesting", "sheetpro.report" },
                blocks.Select(b => b.Id).ToArray());

            // OutputFolder is the root under which the DXF and Nesting subfolders are created.
            var ctx = new NorroBex.Host.FlowContext { App = _app, Model = SheetPart("Bracket"), Job = new JobContext(), OutputFolder = P("flow") };
            blocks.Single(b => b.Id == "sheetpro.dxf").Run(ctx, null);
            // The DXF block leaves its FlatResult under sheetpro.flat, which is where the nesting
            // block finds its input.
            string dxf = ((FlatResult)ctx.Bag["sheetpro.flat"]).Files.Single();
            // The thickness folder is 2mm because the part's sheet-metal thickness is 0.002 m.
            Assert.Equal(P("flow", "DXF", "2mm", "Bracket.dxf"), dxf);
            Assert.Contains(dxf, ctx.ProducedFiles);

            // The stand-in exports no geometry: give the pattern its 300 x 200 outline, as SolidWorks would.
            var d = new DxfDrawing { InsUnits = 4 };
            d.Entities.Add(new DxfEntity { Kind = DxfKind.Polyline, Closed = true,
                Vertices = new List<DxfVertex> { new DxfVertex(0, 0), new DxfVertex(300, 0), new DxfVertex(300, 200), new DxfVertex(0, 200) } });
            // Overwrites the exported file in place, with no layer colour map.
            DxfWriter.Write(dxf, d, null);
            blocks.Single(b => b.Id == "sheetpro.nesting").Run(ctx, null);
            // Nesting output is named material_thickness_sheet number.
            Assert.Contains(P("flow", "Nesting", "S235_2mm_01.dxf"), ctx.ProducedFiles);
            Assert.Equal(0, ctx.Job.Count(ResultStatus.Error) + ctx.Job.Count(ResultStatus.Warning));
        }

        [Fact]
        public void Flat_ExportsEachSheetBodyWithTheNameTemplateAndManifest()
        {
            var part = SheetPart("Bracket");
            var ctx = new JobContext();
            // Quantity 2 here becomes the manifest entry's Qty; a blank SuffixTemplate with
            // AppendSuffix on adds nothing.
            var res = FlatExporter.Run(SpScan.FromModel(part, _s, 2, false), _s, new FlatJobOptions
            {
                OutputFolder = P("DXF"), FileNameTemplate = "{FileName}{ConfigSuffix}{BodySuffix}", FolderTemplate = "{Thickness}mm",
                AppendSuffix = true, SuffixTemplate = "", WriteReport = true, WriteManifest = true
            }, ctx);

            Assert.Equal(new[] { P("DXF", "2mm", "Bracket.dxf") }, res.Files);                  // a blank suffix adds nothing
            Assert.True(File.Exists(res.ReportFile));
            // WriteManifest leaves a manifest in the output root that SpManifest.Load reads back.
            var entry = SpManifest.Load(P("DXF")).Entries.Single();
            Assert.Equal((P("DXF", "2mm", "Bracket.dxf"), 2.0, 2.0, "S235"), (entry.File, entry.Qty, entry.Thickness, entry.Material));
        }

        [Fact]
        public void Vars_ReadAndWrittenBackToTheFeature()
        {
            var part = SheetPart("Cover");
            // Thickness and radius are read in metres from the feature and given back in
            // millimetres: 0.002 → 2, 0.003 → 3.
            var rows = SheetVars.Load(SpScan.FromModel(part, _s, 1, false), _s, new JobContext());
            var row = rows.Single();
            Assert.Equal((2.0, 3.0, "S235"), (row.Thickness, row.Radius, row.Material));

            row.Thickness = 1.5; row.Material = "AISI 304";
            var ctx = new JobContext();
            // Apply converts back to metres (1.5 mm → 0.0015), sets the material, saves the part
            // and clears each row's Changed flag.
            SheetVars.Apply(rows, _s, ctx);
            var data = (SwSheetMetalFeatureData)part.AllFeatures().Single(f => f.TypeName == "SheetMetal").Definition;
            Assert.Equal(0.0015, data.Thickness, 9);
            Assert.Equal("AISI 304", part.GetMaterialPropertyName2("Default", out _));
            Assert.False(part.Dirty);                                   // saved
            Assert.False(row.Changed);
            Assert.Equal(0, ctx.Count(ResultStatus.Error));
        }

        [Fact]
        public void Report_WritesSheetMetalSizesWithThumbnails()
        {
            var part = SheetPart("Plate");
            _s.ReportThumbnails = true;
            // Quantity 3 and thumbnails on; sizes come from the cut-list properties of SheetPart.
            var items = SheetReport.Collect(SpScan.FromModel(part, _s, 3, false), _s, new JobContext());
            var it = items.Single();
            // The cut length is the outer 1000 plus the inner 100.
            Assert.Equal((300.0, 200.0, 2, 1100.0, 3.0), (it.FlatLengthMm, it.FlatWidthMm, it.Bends, it.CutLengthMm, it.Qty));
            Assert.NotNull(it.Thumbnail);

            string xlsx = P("report.xlsx");
            SheetReport.Write(items, _s, xlsx, "Plate");
            var rows = XlsxReader.Read(xlsx);
            // The part name sits in the second row's second cell.
            Assert.Equal("Plate", rows[1][1]);
        }

        [Fact]
        public void CutList_MergesWeldmentMembersIntoExcel()
        {
            var part = WeldPart("Frame");
            var detail = new List<CutRow>();
            var ctx = new JobContext();
            // Quantity 2 over the two Tube bodies gives Qty 4; detail collects the per-body rows
            // written to a second part of the workbook.
            var rows = WeldCutList.Collect(SpScan.FromModel(part, _s, 2, false), _s, ctx, detail);

            var row = rows.Single();
            Assert.Equal(("40x40x3", 1250.0, 45.0, 4.0), (row.Group, row.LengthMm, row.Angle1, row.Qty));
            // The Gusset folder has no LENGTH, so it gives a warning instead of a row.
            Assert.Equal(1, ctx.Count(ResultStatus.Warning));           // the member without a length
            string xlsx = P("cut.xlsx");
            WeldCutList.Write(rows, detail, xlsx, "Frame");
            Assert.Equal("40x40x3", XlsxReader.Read(xlsx)[1][0]);
            // ToPieces keeps the row's quantity for the cut optimizer.
            Assert.Equal(4, WeldCutList.ToPieces(rows).Single().Qty);
        }

        [Fact]
        public void Optimize_PlansBarsAndWritesThePlan()
        {
            // One 6 m stock bar; CutStocks and CutOptions then come from the settings, default
            // kerf included.
            _s.Stocks = new List<SpStock> { new SpStock { Name = "6 m", Length = 6000 } };
            // 16700 mm of pieces need at least three 6000 mm bars.
            var plan = CutOptimizer.Optimize(new[] { Piece(2500, 3), Piece(1200, 5), Piece(800, 4) }, _s.CutStocks(), _s.CutOptions());
            Assert.Equal(3, plan.BarCount);

            string xlsx = P("plan.xlsx");
            CutPlanReport.Write(plan, xlsx, "Plan");
            // One bar's pattern: two 2500 pieces and one 800.
            Assert.Equal("2 x 2500 + 800", XlsxReader.Read(xlsx)[1][4]);
        }

        [Fact]
        public void BBox_InsertsTheFeatureAndWritesTheStockSize()
        {
            var part = SheetPart("Block");
            var ctx = new JobContext();
            // Source Feature measures from the inserted bounding-box feature; the size goes to the
            // Default configuration with the default unit and template.
            BoundingBoxTool.Run(SpScan.FromModel(part, _s, 1, false), _s,
                new BBoxJobOptions { InsertFeature = true, WriteProps = true, Source = "Feature" }, ctx);

            Assert.Contains(part.AllFeatures(), f => f.TypeName == "BoundingBoxProfileFeat");
            Assert.Equal("300 x 200 x 2", SwProps.Get(SwProps.Manager(part, PropScope.Config("Default")), _s.BBoxSizeProp).Display);
            // The job saves the part after inserting the feature.
            Assert.False(part.Dirty);
            Assert.Equal(0, ctx.Count(ResultStatus.Error));

            // From the bodies, in cm rounded up, on the file's properties.
            _s.BBoxUnit = "cm"; _s.BBoxRoundUp = true; _s.BBoxScope = "File"; _s.BBoxTemplate = "{L}x{W}x{T} {Unit}";
            // The box runs from 0 to 0.30001 m, 0.002 m and 0.2 m, an extent of 300.01 mm on the
            // longest side.
            part.Bodies[0].Box = new[] { 0, 0, 0, 0.30001, 0.002, 0.2 };
            BoundingBoxTool.Run(SpScan.FromModel(part, _s, 1, false), _s, new BBoxJobOptions { Source = "Body" }, new JobContext());
            // In cm rounded up: 30.001 becomes 30.1, the others stay 20 and 0.2, largest first.
            Assert.Equal("30.1x20x0.2 cm", SwProps.Get(SwProps.Manager(part, PropScope.FileScope), _s.BBoxSizeProp).Display);
        }

        [Fact]
        public void Nesting_PlacesManifestPartsOnSheetsAndExports()
        {
            Directory.CreateDirectory(P("DXF"));
            var man = new SpManifest();
            // Two outlines in mm: four 1000 × 600 and three 400 × 300, all S235 at 2 mm, so one
            // group.
            foreach (var (name, w, h, qty) in new[] { ("A", 1000.0, 600.0, 4), ("B", 400.0, 300.0, 3) })
            {
                var d = new DxfDrawing { InsUnits = 4 };
                d.Entities.Add(new DxfEntity { Kind = DxfKind.Polyline, Closed = true,
                    Vertices = new List<DxfVertex> { new DxfVertex(0, 0), new DxfVertex(w, 0), new DxfVertex(w, h), new DxfVertex(0, h) } });
                DxfWriter.Write(P("DXF", name + ".dxf"), d, null);
                man.Entries.Add(new SpManifestEntry { File = P("DXF", name + ".dxf"), Qty = qty, Material = "S235", Thickness = 2 });
            }
            // The manifest is saved and loaded back so nesting reads the same file a flat export
            // would leave.
            man.Save(P("DXF"));

            var warnings = new List<string>();
            var parts = NestOutput.LoadParts(SpManifest.Load(P("DXF")).Entries, warnings);
            // Sheets per group come from the settings for that material and thickness.
            var groups = NestEngine.Run(parts, (m, t) => _s.SheetsFor(m, t).ToList(), _s.PackOptions());
            var files = NestOutput.Export(groups, P("Nesting"), _s, "Nesting", out string report);

            Assert.Empty(warnings);
            var g = groups.Single();
            // All 4 + 3 = 7 copies are placed.
            Assert.Equal(7, g.Result.Sheets.Sum(sh => sh.Placements.Count));
            Assert.Contains(P("Nesting", "S235_2mm_01.dxf"), files);
            Assert.True(File.Exists(report));
            // With labels on, each placement on the first sheet gets one text entity.
            Assert.Equal(g.Result.Sheets[0].Placements.Count, DxfReader.Read(files[0]).Entities.Count(e => e.Kind == DxfKind.Text));
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void CutOptimizer_KerfTrimStockLengthsAndPiecesThatDontFit()
        {
            // Bars are 6000 long with 10 trim and 3 kerf; remnants below 500 are not usable.
            var plan = CutOptimizer.Optimize(new[] { Piece(2500, 3), Piece(1200, 5), Piece(800, 4) },
                new[] { new CutStock { Length = 6000 } }, new CutOptions { Kerf = 3, Trim = 10, MinRemnant = 500 });
            Assert.Equal(3, plan.BarCount);
            Assert.Equal(0, plan.UnplacedCount);
            // Needed(3) is a bar's used length with kerf 3, which must stay within the 5990 left
            // after trim.
            Assert.All(plan.Groups[0].Bars, b => Assert.True(b.Needed(3) <= 6000 - 10));
            Assert.Equal(775, plan.UsableRemnant, 3);

            var six = new[] { new CutStock { Length = 6000 } };
            // Two 3000 pieces fill a 6000 bar exactly without kerf.
            Assert.Equal(1, CutOptimizer.Optimize(new[] { Piece(3000, 2) }, six, new CutOptions()).BarCount);
            // With kerf 3 they need 6003, so a second bar is used.
            Assert.Equal(2, CutOptimizer.Optimize(new[] { Piece(3000, 2) }, six, new CutOptions { Kerf = 3 }).BarCount);
            // 5995 exceeds the 5990 left after trim, so the piece stays unplaced.
            Assert.Equal(1, CutOptimizer.Optimize(new[] { Piece(5995, 1) }, six, new CutOptions { Trim = 10 }).UnplacedCount);

            var two = CutOptimizer.Optimize(new[] { Piece(2000, 1) }, new[] { new CutStock { Length = 6000 }, new CutStock { Length = 2500 } },
                new CutOptions { Kerf = 3, Trim = 10 });
            // 2000 plus trim fits the 2500 bar, which is picked over the 6000 one.
            Assert.Equal(2500, two.Groups[0].Bars.Single().Stock.Length);
        }

        [Fact]
        public void Nesting_RotationSpacingAndPartsThatDontFit()
        {
            // Every material and thickness gets the same 1000 × 1500 sheet.
            Func<string, double, List<PackSheet>> sheet = (m, t) => new List<PackSheet> { new PackSheet { Width = 1000, Height = 1500 } };
            // 1200 wide does not fit 1000, but rotated it is 400 × 1200 and fits.
            var rot = NestEngine.Run(new List<NestPart> { Part("long", 1200, 400, 1) }, sheet, new PackOptions { AllowRotate = true });
            Assert.True(rot[0].Result.Sheets.Single().Placements.Single().Rotated);
            var fixedDir = NestEngine.Run(new List<NestPart> { Part("long", 1200, 400, 1) }, sheet, new PackOptions { AllowRotate = false });
            // Without rotation the part fits no sheet at all, reported as NoFit.
            Assert.Equal("NoFit", fixedDir[0].Result.Unplaced.Single().Item2);

            // A single 1010 × 500 sheet is available.
            Func<string, double, List<PackSheet>> strip = (m, t) => new List<PackSheet> { new PackSheet { Width = 1010, Height = 500, Available = 1 } };
            // 500 + 10 + 500 = 1010 fits two squares side by side.
            var tight = NestEngine.Run(new List<NestPart> { Part("sq", 500, 500, 2) }, strip, new PackOptions { Spacing = 10 });
            Assert.Equal(2, tight[0].Result.Sheets.Single().Placements.Count);
            // With spacing 20 they need 1020, so the second square would need another sheet; none
            // is left, so it is NoStock rather than NoFit.
            var wide = NestEngine.Run(new List<NestPart> { Part("sq", 500, 500, 2) }, strip, new PackOptions { Spacing = 20 });
            Assert.Single(wide[0].Result.Sheets);
            Assert.Equal("NoStock", wide[0].Result.Unplaced.Single().Item2);

            // Groups by material and thickness; a sheet with a material only takes that material.
            var s = new SpSettings { Sheets = new List<SpSheet> { new SpSheet { Name = "inox", Width = 2000, Height = 1000, Material = "AISI 304" } } };
            // a and c differ only in letter case and join one group; b is S235.
            var parts = new List<NestPart> { Part("a", 100, 100, 1, "AISI 304", 2), Part("b", 100, 100, 1, "S235", 2), Part("c", 100, 100, 1, "aisi 304", 2) };
            var groups = NestEngine.Run(parts, (m, t) => s.SheetsFor(m, t).ToList(), s.PackOptions());
            Assert.Equal(2, groups.Count);
            Assert.Equal(2, groups.Single(g => g.Material == "AISI 304").Result.Sheets.Single().Placements.Count);
            // The only sheet is for AISI 304, so S235 finds no sheet and is NoFit.
            Assert.Equal("NoFit", groups.Single(g => g.Material == "S235").Result.Unplaced.Single().Item2);
        }

        [Fact]
        public void Dxf_WrittenAndReadBack_AndPlacedOnSheet()
        {
            // InsUnits 1 is the DXF code for inches, which is why ToMm below scales by 25.4.
            var d = new DxfDrawing { InsUnits = 1 };
            d.Entities.Add(new DxfEntity { Kind = DxfKind.Polyline, Closed = true, Layer = "OUTER",
                Vertices = new List<DxfVertex> { new DxfVertex(0, 0), new DxfVertex(4, 0, 1), new DxfVertex(4, 2), new DxfVertex(0, 2) } });
            d.Entities.Add(new DxfEntity { Kind = DxfKind.Circle, Cx = 1, Cy = 1, R = 0.25, Layer = "HOLES", Color = 1 });
            d.Entities.Add(new DxfEntity { Kind = DxfKind.Arc, Cx = 3, Cy = 1, R = 0.5, Start = 0, End = 90 });
            d.Entities.Add(new DxfEntity { Kind = DxfKind.Line, X1 = 0, Y1 = 0, X2 = 4, Y2 = 2, Layer = "BEND" });
            d.Entities.Add(new DxfEntity { Kind = DxfKind.Text, X1 = 1, Y1 = 1, Height = 0.1, Text = "P-1" });
            string path = Path.Combine(_dir, "p.dxf");
            // The map gives the HOLES layer colour 1.
            DxfWriter.Write(path, d, new Dictionary<string, int> { { "HOLES", 1 } });

            var r = DxfReader.Read(path);
            Assert.Equal(new[] { DxfKind.Polyline, DxfKind.Circle, DxfKind.Arc, DxfKind.Line, DxfKind.Text }, r.Entities.Select(e => e.Kind).ToArray());
            // Entities written without a layer come back on layer "0".
            Assert.Equal(new[] { "OUTER", "HOLES", "0", "BEND", "0" }, r.Entities.Select(e => e.Layer));
            Assert.True(r.Entities[0].Closed);
            Assert.Equal(1, r.Entities[0].Vertices[1].Bulge);
            Assert.Equal("P-1", r.Entities[4].Text);
            // Lengths, arcs included, survive the round trip to six decimals.
            Assert.Equal(d.TotalLength(), r.TotalLength(), 6);
            var mm = r.ToMm();
            Assert.Equal(d.Bounds().Width * 25.4, mm.Bounds().Width, 6);

            // On a sheet, a rotated part lands inside its placement rectangle.
            var part = NestEngine.Load(path);
            // A rotated placement swaps the part's width and height in its rectangle.
            var pl = new PackPlacement { Item = new PackItem { Id = part.Name, Tag = part }, X = 100, Y = 50, Width = part.Height, Height = part.Width, Rotated = true };
            var ps = new PackedSheet { Sheet = new PackSheet { Width = 1000, Height = 500 } };
            ps.Placements.Add(pl);
            // Sheet outline and labels are off and text is ignored, so the bounds are the part
            // alone.
            var b = NestEngine.BuildSheet(ps, new NestDrawOptions { SheetOutline = false, Labels = false }).Bounds(e => e.Kind != DxfKind.Text);
            Assert.Equal(100, b.MinX, 6); Assert.Equal(50, b.MinY, 6);
            Assert.Equal(100 + part.Height, b.MaxX, 6); Assert.Equal(50 + part.Width, b.MaxY, 6);
        }

        [Fact]
        public void FlatNames_TemplateFolderUniqueAndManifest()
        {
            // One configuration and one body, so both suffixes stay empty; PartNo holds a slash.
            var one = new FlatNameData { FileName = "Bracket", Config = "Default", ConfigCount = 1, Body = "Body1", BodyCount = 1, ThicknessMm = 1.5, Qty = 4, Seq = 7,
                Material = "S235", Prop = n => n == "PartNo" ? "P/100" : null };
            Assert.Equal("Bracket", SpTemplate.FileName("{FileName}{ConfigSuffix}{BodySuffix}", one));
            // The slash becomes an underscore, Seq is padded to 007 and the thickness uses "," as
            // separator without trailing zeros.
            Assert.Equal("P_100_007_1,5", SpTemplate.FileName("{Prop:PartNo}_{Seq:000}_{Thickness}", one, 2, ","));
            var many = new FlatNameData { FileName = "Bracket", Config = "L", ConfigCount = 2, Body = "B2", BodyCount = 3 };
            // With two configurations and three bodies the suffixes become -L and -B2.
            Assert.Equal("Bracket-L-B2", SpTemplate.FileName("{FileName}{ConfigSuffix}{BodySuffix}", many));
            // An empty result falls back to the file name.
            Assert.Equal("Bracket", SpTemplate.FileName("{Prop:Missing}", one));
            // The ".." segment is dropped and the separator becomes a backslash.
            Assert.Equal("S235\\1.5mm", SpTemplate.Folder("{Material}/../{Thickness}mm", one));

            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string a = Path.Combine(_dir, "x.dxf");
            // The first request keeps the path and records it in used.
            Assert.Equal(a, SpTemplate.Unique(a, used));
            // A repeat gets _2 before the extension.
            Assert.Equal(Path.Combine(_dir, "x_2.dxf"), SpTemplate.Unique(a, used));

            var man = new SpManifest();
            man.Entries.Add(new SpManifestEntry { File = Path.Combine(_dir, "2mm", "a.dxf"), Source = "a.sldprt", Qty = 3, Thickness = 2, Material = "S235" });
            man.Save(_dir);
            // Paths are saved relative to the manifest folder, so the folder itself does not
            // appear in the JSON.
            Assert.DoesNotContain(_dir, File.ReadAllText(Path.Combine(_dir, "sheetpro-flat.json")));
            // Loading turns them back into full paths under _dir.
            var back = SpManifest.Load(_dir).Entries.Single();
            Assert.Equal(Path.Combine(_dir, "2mm", "a.dxf"), back.File);
            Assert.Equal(3, back.Qty);
            // A folder with no manifest gives null, not an empty manifest.
            Assert.Null(SpManifest.Load(Path.Combine(_dir, "none")));
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Sheet-metal part saved on disk: 2 mm, R3, S235; cut list with flat sizes, bends and cut lengths.</summary>
        private SwPartDoc SheetPart(string name)
        {
            // The upper-case extension is kept in the path; output names use only the base name.
            var part = _app.NewPart(P(name + ".SLDPRT"));
            part.SetMaterialPropertyName2("Default", "SOLIDWORKS Materials", "S235");
            // Thickness and bend radius are in metres: 2 mm and 3 mm.
            part.AddFeature("Sheet-Metal1", "SheetMetal").Definition = new SwSheetMetalFeatureData { Thickness = 0.002, BendRadius = 0.003 };
            var body = part.AddBody("Plate1", sheetMetal: true);
            // The box spans 0.3 × 0.002 × 0.2 m, the 300 × 200 × 2 mm the bounding-box test
            // expects.
            body.Mass = 0.9; body.Volume = 0.0001; body.Box = new[] { 0, 0, 0, 0.3, 0.002, 0.2 };
            var folder = new SwBodyFolder { CutListType = 2 };
            folder.Bodies.Add(body);
            // The report reads these cut-list properties for flat size, bends and cut length.
            part.AddFeature("Cut-List-Item1", "CutListFolder", folder).Properties
                .Set("Bounding Box Length", "300").Set("Bounding Box Width", "200").Set("Bends", "2")
                .Set("Cutting Length-Outer", "1000").Set("Cutting Length-Inner", "100");
            part.AddFeature("Flat-Pattern1", "FlatPattern");
            int e = 0, w = 0;
            // Saved silently so jobs that open it from disk, and Dirty checks, start from a saved
            // state.
            part.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref e, ref w);
            return part;
        }

        /// <summary>Weldment: 2 members 40x40x3 of 1250 mm, and one member whose cut list has no length.</summary>
        private SwPartDoc WeldPart(string name)
        {
            // Not saved, unlike SheetPart; the cut-list job reads it from the open document.
            var part = _app.NewPart(P(name + ".SLDPRT"));
            part.AddFeature("Weldment", "Weldment");
            var tube = new SwBodyFolder { CutListType = 3 };
            tube.Bodies.Add(part.AddBody("Tube1")); tube.Bodies.Add(part.AddBody("Tube2"));
            // The tube folder holds two bodies, which the quantity multiplies.
            part.AddFeature("Cut-List-Item1", "CutListFolder", tube).Properties
                .Set("LENGTH", "1250").Set("ANGLE1", "45").Set("ANGLE2", "0").Set("Description", "40x40x3").Set("MATERIAL", "S235");
            var plate = new SwBodyFolder { CutListType = 3 };
            plate.Bodies.Add(part.AddBody("Gusset"));
            // No LENGTH on this folder, which the cut-list job reports as a warning.
            part.AddFeature("Cut-List-Item2", "CutListFolder", plate).Properties.Set("Description", "Gusset");
            return part;
        }

        /// <summary>
        /// Quantity is per piece length, so Piece(2500, 3) is three 2500 pieces.
        /// </summary>
        private static CutPiece Piece(double length, int qty) => new CutPiece { Length = length, Qty = qty };

        private static NestPart Part(string name, double w, double h, int qty, string material = "", double thickness = 0)
        {
            // Bounds from (0,0) to (w,h) give each part a plain rectangle.
            var b = new DxfBounds(); b.Add(0, 0); b.Add(w, h);
            return new NestPart { Name = name, Width = w, Height = h, Bounds = b, Qty = qty, Material = material, Thickness = thickness };
        }
    }

    /// <summary>SheetPro settings job: saved and loaded again through the settings location (a temp folder here).</summary>
    [Collection("SettingsLocation")]
    public class SheetProSettingsTests
    {
        [Fact]
        public void Settings_SavedAndLoadedWithDefaults()
        {
            // A new GUID folder per run keeps saved settings apart from the real location and from
            // other runs.
            string root = SettingsLocation.LocalRoot, dir = Path.Combine(Path.GetTempPath(), "sheetpro-set-" + Guid.NewGuid().ToString("N"));
            // SettingsLocation is global, which is why this class sits in its own collection and
            // restores the root in finally.
            SettingsLocation.LocalRoot = dir;
            try
            {
                var s = SpSettings.Load();
                // The starter options mask that a fresh load yields.
                Assert.Equal(117, s.FlatOptionsMask());
                // Clearing the stocks tests the fallback applied on the next load.
                s.Kerf = 2.5; s.FlatFileNameTemplate = "{Prop:PartNo}"; s.Stocks.Clear();
                s.Save();

                var back = SpSettings.Load();
                Assert.Equal((2.5, "{Prop:PartNo}"), (back.Kerf, back.FlatFileNameTemplate));
                // The reloaded list holds one bar of 6000.
                Assert.Equal(6000, back.Stocks.Single().Length);          // an empty stock list gets the default bar
            }
            finally { SettingsLocation.LocalRoot = root; try { Directory.Delete(dir, true); } catch { } }
        }
    }
}
