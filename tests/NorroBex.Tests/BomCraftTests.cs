/*
 * These tests drive BomCraft on the in-memory SolidWorks, using parts and assemblies built by the
 * Part and Assembly helpers under paths made with P. The first group runs whole jobs and asserts
 * the files, properties and job lines they leave behind: the BOM window, the Excel and ERP flow
 * blocks, level numbering (with and without a PDM vault), adding from an ERP list, and settings
 * profiles. The second group feeds hand-built inputs straight to the grouping, level-plan,
 * ERP-rendering, compare and naming rules. The vault test swaps the static PdmFiles.Factory and
 * puts it back to null in a finally block, so later tests do not see that vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;
using SolidWorks.InMemory;
using Sofa.Core.Excel;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>BomCraft: its jobs on the in-memory SolidWorks (behind the licence gate), then the rules they rest on.</summary>
    [Collection("SolidWorks")]
    public class BomCraftTests : InMemorySolidWorksTest
    {
        /// <summary>
        /// Sets the Description at file scope, the material on the "Default" configuration and the
        /// mass in kg. The BOM tests read these back as the Description, Material and Mass cells,
        /// so Mass 0.01 shows up as the double 0.01.
        /// </summary>
        private SwPartDoc Part(string name, string desc, string material, double kg)
        {
            var p = _app.NewPart(P(name + ".SLDPRT"));
            SwProps.Set(SwProps.Manager(p, PropScope.FileScope), "Description", desc);
            p.SetMaterialPropertyName2("Default", "", material);
            p.Mass = kg;
            return p;
        }

        /// <summary>Top: 2× Bolt, 1× Frame (sub: 1× Bolt, 3× Plate).</summary>
        private SwAssemblyDoc Assembly()
        {
            var bolt = Part("Bolt", "Hex bolt, M8", "Steel", 0.01);
            var plate = Part("Plate", "Plate 10", "S235", 1.5);
            var frame = _app.NewAssembly(P("Frame.SLDASM"));
            frame.AddComponent(bolt);
            for (int i = 0; i < 3; i++) frame.AddComponent(plate);
            // For one Top the totals are Bolt 2 + 1 = 3, Plate 3 and Frame 1. The tests that use
            // multiplier 2 therefore expect Bolt 6, Plate 6 and Frame 2.
            var top = _app.NewAssembly(P("Top.SLDASM"));
            top.AddComponent(bolt); top.AddComponent(bolt);
            top.AddComponent(frame);
            return top;
        }

        /// <summary>
        /// The blocks write beneath P("out"); the assertions expect the BOM workbook in its BOM
        /// subfolder and the ERP file in its ERP subfolder.
        /// </summary>
        private FlowContext Flow(SwAssemblyDoc top, double mult) =>
            new FlowContext { App = _app, Model = top, Job = new JobContext(), Multiplier = mult, OutputFolder = P("out") };

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void BomWindow_BuildsTemplateColumnsAndComparesWithAList()
        {
            var top = Assembly();
            var cols = new List<BomColumn>
            {
                new BomColumn { Kind = BomColumnKinds.FileName },
                new BomColumn { Kind = BomColumnKinds.Description },
                new BomColumn { Kind = BomColumnKinds.Material },
                new BomColumn { Kind = BomColumnKinds.Mass },
                new BomColumn { Kind = BomColumnKinds.QtyTotal }
            };
            var res = BcBomEngine.Build(_app, new BcBomRequest { Model = top, Multiplier = 2, Columns = cols }, BcSettings.CreateDefault(), new JobContext());

            // PartsOnly leaves Frame out, so only two rows remain, Bolt and then Plate, each with
            // a total of 6 at multiplier 2.
            var rows = BomLogic.Arrange(res.Items, BomType.PartsOnly);
            Assert.Equal(new object[] { "Bolt", "Hex bolt, M8", "Steel", 0.01, 6.0 }, cols.Select(c => BcBomEngine.Cell(rows[0], c, BomType.PartsOnly)));
            Assert.Equal(new object[] { "Plate", "Plate 10", "S235", 1.5, 6.0 }, cols.Select(c => BcBomEngine.Cell(rows[1], c, BomType.PartsOnly)));

            // The list is ';'-separated. "bolt" still matches Bolt because compare keys ignore
            // case, so Bolt 6 = 6 is a Match. Plate is 4 against 6, a QtyMismatch. Nut appears
            // only in the list, so it is MissingInAssembly.
            File.WriteAllText(P("list.csv"), "Code;Qty\nbolt;6\nPlate;4\nNut;2\n");
            var list = XlsxReader.ReadTable(P("list.csv")).Select(r => new KeyValuePair<string, double>(r["Code"], double.Parse(r["Qty"])));
            var lines = BomCompare.Compare(rows.Select(r => new KeyValuePair<string, double>(r.Item.FileName, r.Qty)), list, 1e-6);
            Assert.Equal(new[] { ("Bolt", CompareStatus.Match), ("Plate", CompareStatus.QtyMismatch), ("Nut", CompareStatus.MissingInAssembly) },
                lines.Select(l => (l.Key, l.Status)));
        }

        [Fact]
        public void BomExcelBlock_WritesTheBomWorkbook()
        {
            var top = Assembly();
            var ctx = Flow(top, 2);
            new BcBomExcelBlock().Run(ctx, new BcBomExcelOptions { BomType = BomType.Flat });

            // The block records its workbook path in the context under "bom.excel"; the file is
            // named after the top document plus "_BOM.xlsx".
            string file = ctx.Get<string>("bom.excel");
            Assert.Equal(Path.Combine(P("out"), "BOM", "Top_BOM.xlsx"), file);
            var table = XlsxReader.ReadTable(file);
            string name = BcBomEngine.Header(new BomColumn { Kind = BomColumnKinds.FileName });
            string qty = BcBomEngine.Header(new BomColumn { Kind = BomColumnKinds.QtyTotal });
            // Unlike PartsOnly, the Flat BOM also lists the subassembly: Frame appears with
            // quantity 2 next to Bolt 6 and Plate 6.
            Assert.Equal(new[] { ("Bolt", "6"), ("Frame", "2"), ("Plate", "6") }, table.Select(r => (r[name], r[qty])));
            Assert.Equal(new[] { file }, ctx.ProducedFiles);
            // The catalogue is expected to hold exactly these three BomCraft blocks, in this
            // order.
            Assert.Equal(new[] { "bomcraft.bomexcel", "bomcraft.erpexport", "bomcraft.levelnumber" },
                FlowBlockCatalog.All().Select(b => b.Id).Where(id => id.StartsWith("bomcraft.")));
        }

        [Fact]
        public void LevelNumbering_WritesLevelsAndQuantities_SkipsReadOnly_SavesTopLast()
        {
            var top = Assembly();
            var plate = (SwPartDoc)_app.Find(P("Plate.SLDPRT"));
            // Making Plate read-only before the run is what produces the Skipped line and leaves
            // Plate's Part Number empty.
            plate.ReadOnly = true;
            var ctx = Flow(top, 1);
            // "Join" keeps every position of a duplicated file, and "Fixed" gives the top the
            // value "00" instead of a computed number.
            var level = new BcLevelOptions { DuplicateMode = "Join", TopMode = "Fixed", TopValue = "00" };
            new BcLevelBlock().Run(ctx, new BcLevelBlockOptions { UseSavedSettings = false, Level = level });

            string Prop(string file, string name) => BcBomEngine.ReadProp(_app.Find(P(file)), "", name, "File");
            // Bolt sits at 01 under Top and at 02-01 as the first child of Frame (02). With Join
            // both numbers are written, separated by ", ". Its Total Qty at multiplier 1 is 2 + 1
            // = 3.
            Assert.Equal(("01, 02-01", "3"), (Prop("Bolt.SLDPRT", "Part Number"), Prop("Bolt.SLDPRT", "Total Qty")));
            Assert.Equal(("02", "1"), (Prop("Frame.SLDASM", "Part Number"), Prop("Frame.SLDASM", "Total Qty")));
            Assert.Equal(("00", "1"), (Prop("Top.SLDASM", "Part Number"), Prop("Top.SLDASM", "Total Qty")));
            Assert.Equal("", Prop("Plate.SLDPRT", "Part Number"));
            Assert.True(File.Exists(P("Bolt.SLDPRT")) && File.Exists(P("Top.SLDASM")));

            var lines = ctx.Job.Lines;
            Assert.Equal(ResultStatus.Skipped, lines.Single(l => l.Item == P("Plate.SLDPRT")).Status);
            // the top is written first and saved once, after every component
            Assert.Equal(new[] { "Top", "Bolt", "Frame", "Top" }, lines.Where(l => l.Status == ResultStatus.Ok).Select(l => Path.GetFileNameWithoutExtension(l.Item)));
            // The skipped read-only file is not counted as an error.
            Assert.Equal(0, lines.Count(l => l.Status == ResultStatus.Error));
        }

        [Fact]
        public void LevelNumbering_ChecksOutReadOnlyVaultFilesAndChecksThemBackIn()
        {
            var top = Assembly();
            // All four files are saved first so they exist on disk before the vault wraps them.
            foreach (string f in new[] { "Bolt.SLDPRT", "Plate.SLDPRT", "Frame.SLDASM", "Top.SLDASM" }) Assert.True(SwDocs.Save(_app.Find(P(f)), out _));
            var vault = new Pdm.InMemory.PdmStandInVault("Acme", _dir);                // checked in: read-only on disk
            Sofa.Pdm.PdmFiles.Factory = () => vault;
            try
            {
                vault.FileAt(P("Top.SLDASM")).LockFile(0, 0);                            // the top checked out by the user
                var s = BcSettings.CreateDefault();
                // With check-in enabled, every file that was checked out for writing is checked
                // back in after the level properties are saved.
                s.PdmCheckInAfter = true;
                var level = s.Level.Clone();
                level.TopMode = "Fixed";
                var ctx = new JobContext();
                // Plan works out the levels from the assembly, and Apply then writes them and
                // handles the vault steps.
                BcLevelEngine.Apply(BcLevelEngine.Plan(top, level, ctx), s, ctx);

                Assert.Equal(0, ctx.Lines.Count(l => l.Status == ResultStatus.Error));
                // Under the default duplicate handling Bolt gets only its first number, 01, not
                // the joined "01, 02-01" from the test above.
                Assert.Equal("01", BcBomEngine.ReadProp(_app.Find(P("Bolt.SLDPRT")), "", "Part Number", "File"));
                // Version 2 with no lock shows the cycle: Bolt was checked out, written and
                // checked in as a new version. The next line confirms the file is read-only on
                // disk again.
                Assert.Equal((false, 2), (vault.FileAt(P("Bolt.SLDPRT")).IsLocked, vault.FileAt(P("Bolt.SLDPRT")).CurrentVersion));
                Assert.True(SwDocs.IsFileReadOnly(P("Bolt.SLDPRT")));
                var topFile = vault.FileAt(P("Top.SLDASM"));                             // saved first, then checked in
                Assert.Equal((false, 2), (topFile.IsLocked, topFile.CurrentVersion));
                // Versions[1] is the second version, and its bytes must equal the saved file on
                // disk. This proves the top was saved before it was checked in.
                Assert.Equal(File.ReadAllBytes(P("Top.SLDASM")), topFile.Versions[1].Content);
            }
            finally { Sofa.Pdm.PdmFiles.Factory = null; }
        }

        [Fact]
        public void ErpExport_BlockRendersTheTemplateToAFile()
        {
            var top = Assembly();
            // The file name template {Prop:Project}_erp reads this file-scope property, giving
            // P-17_erp; the default ERP template supplies the .csv extension.
            SwProps.Set(SwProps.Manager(top, PropScope.FileScope), "Project", "P-17");
            var ctx = Flow(top, 2);
            new BcErpBlock().Run(ctx, new BcErpBlockOptions { FileName = "{Prop:Project}_erp" });

            string file = ctx.Get<string>("erp.file");
            Assert.Equal(Path.Combine(P("out"), "ERP", "P-17_erp.csv"), file);
            // The description holding a comma is quoted. Frame's Description is empty because
            // Assembly never sets one on Frame.
            Assert.Equal(new[]
            {
                "Code,Description,Configuration,Qty,Unit",
                "Bolt,\"Hex bolt, M8\",Default,6,PCS",
                "Frame,,Default,2,PCS",
                "Plate,Plate 10,Default,6,PCS"
            }, File.ReadAllLines(file));
        }

        [Fact]
        public void AddFromErpList_ResolvesByFileNameAndInsertsOnAGrid()
        {
            // Both parts are saved so that resolution can find them on disk by file name.
            Assert.True(SwDocs.Save(Part("Bolt", "", "", 0), out _) && SwDocs.Save(Part("Plate", "", "", 0), out _));
            Directory.CreateDirectory(P("old"));
            // The second copy in "old" makes Plate match two files, which is why it resolves as
            // Ambiguous.
            File.Copy(P("Plate.SLDPRT"), Path.Combine(P("old"), "Plate.SLDPRT"));
            // "Bolt;2" and "bolt;1" are summed without regard to case into Bolt 3. Nut has no file
            // anywhere in the search folders, so it is Missing.
            File.WriteAllText(P("erp.csv"), "Code;Qty\nBolt;2\nbolt;1\nPlate;1\nNut;1\n");
            var o = new BcAddOptions { LastFile = P("erp.csv"), SearchFolders = { _dir }, SpacingMm = 100, PerRow = 2 };
            var ctx = new JobContext();

            var lines = BcErpAdd.Resolve(o, BcSettings.CreateDefault(), ctx);
            Assert.Equal(new[] { ("Bolt", 3.0, "Resolved"), ("Plate", 1.0, "Ambiguous"), ("Nut", 1.0, "Missing") },
                lines.Select(l => (l.Code, l.Qty, l.Status)));

            var asm = _app.NewAssembly(P("Cell.SLDASM"));
            BcErpAdd.Insert(asm, lines.Where(l => l.Path != null).ToList(), o, ctx);
            // The positions are in metres. SpacingMm 100 gives a 0.1 step along X, PerRow 2 puts
            // two components in a row, and the third starts the next row at Z = -0.1.
            Assert.Equal(new[] { (0.0, 0.0), (0.1, 0.0), (0.0, -0.1) }, asm.Components.Select(c => (Math.Round(c.X, 6), Math.Round(c.Z, 6))));
            // The assembly is rebuilt once, after all components are inserted.
            Assert.Equal(1, asm.Rebuilds);
        }

        [Fact]
        public void Settings_ProfileExportImport_AndDefaultsFilledIn()
        {
            var s = BcSettings.CreateDefault();
            Assert.Equal(new[] { "Standard", "With images" }, s.Templates.Select(t => t.Name));
            // A property column with file scope is given the Id "P:File:Code", which the import
            // below must keep.
            s.Templates[0].Columns.Add(new BomColumn { Kind = BomColumnKinds.Property, Property = "Code", Scope = "File" });
            s.ActiveErpTemplate = "XML";
            s.Level.Pad = 3;
            SettingsStore.Export(s, P("BomCraft-profile.json"));

            var back = BcSettings.Ensure(SettingsStore.Import<BcSettings>(P("BomCraft-profile.json")));
            Assert.Equal("P:File:Code", back.CurrentTemplate().Columns.Last().Id);
            Assert.Equal(("XML", ".xml", 3), (back.CurrentErpTemplate().Name, back.CurrentErpTemplate().Extension, back.Level.Pad));

            // Ensure replaces null lists and objects with the defaults: 2 BOM templates and 3 ERP
            // templates.
            var bare = BcSettings.Ensure(new BcSettings { Templates = null, ErpTemplates = null, Level = null, Add = null });
            Assert.Equal((2, 3), (bare.Templates.Count, bare.ErpTemplates.Count));
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void BomTypes_GroupAndSumWithTheMultiplier()
        {
            var res = BcBomEngine.Items(Assembly(), 2, false, true);
            string Rows(BomType t) => string.Join(" ", BomLogic.Arrange(res.Items, t).Select(r => r.Item.FileName + ":" + r.Qty + "/" + r.QtyPerParent));

            // Indented rows show total/per-parent. The top Bolt is 2 per Top × 2 = 4, Frame is 1 ×
            // 2 = 2, Frame's Bolt is 1 × 2 = 2, and Plate is 3 × 2 = 6. TopLevel keeps only the
            // first two of these.
            Assert.Equal("Bolt:4/2 Frame:2/1 Bolt:2/1 Plate:6/3", Rows(BomType.Indented));
            Assert.Equal("Bolt:4/2 Frame:2/1", Rows(BomType.TopLevel));
            // Flat and PartsOnly sum over all positions (Bolt 4 + 2 = 6) and have no per-parent
            // quantity.
            Assert.Equal("Bolt:6/ Frame:2/ Plate:6/", Rows(BomType.Flat));
            Assert.Equal("Bolt:6/ Plate:6/", Rows(BomType.PartsOnly));
            // Top-level items have ParentIndex -1. Frame's children point at index 1, Frame's
            // position in Items.
            Assert.Equal(new[] { -1, -1, 1, 1 }, res.Items.Select(i => i.ParentIndex));

            var level = new BomColumn { Kind = BomColumnKinds.LevelNo };
            // Row 3 of the indented list is Plate, the second child of the second top-level item,
            // hence "2.2". Flat rows have no level number, so the cell is null.
            Assert.Equal("2.2", BcBomEngine.Cell(BomLogic.Arrange(res.Items, BomType.Indented)[3], level, BomType.Indented));
            Assert.Null(BcBomEngine.Cell(BomLogic.Arrange(res.Items, BomType.Flat)[0], level, BomType.Flat));
        }

        [Fact]
        public void LevelPlan_FormatsGroupsAndHandlesDuplicatesAndTop()
        {
            LevelEntry E(string path, string cfg, double qty, params int[] lv) => new LevelEntry { Path = path, Config = cfg, TotalQty = qty, LevelPath = lv };
            var entries = new[] { E("a.sldprt", "A", 2, 1), E("b.sldasm", "", 1, 2), E("A.SLDPRT", "B", 3, 2, 1), new LevelEntry { Path = "tb.sldprt", IsToolbox = true, LevelPath = new[] { 3 } } };
            entries[1].IsAssembly = true;
            var o = new BcLevelOptions { Prefix = "P", Pad = 3, Separator = "." };
            // Prefix "P", padding to 3 digits and "." as the separator turn the path [1, 2] into
            // P001.002.
            Assert.Equal("P001.002", LevelLogic.Format(new[] { 1, 2 }, o));

            o = new BcLevelOptions();
            // With default options, "a.sldprt" (level 1, qty 2) and "A.SLDPRT" (level 2.1, qty 3)
            // count as one file despite the case difference. They merge at the first number 01
            // with qty 5 and 2 occurrences. The toolbox entry is left out.
            var plan = LevelLogic.Plan(entries, null, o);
            Assert.Equal(new[] { ("a.sldprt", "01", "5", 2), ("b.sldasm", "02", "1", 1) }, plan.Select(a => (a.Path, a.Level, a.Qty, a.Occurrences)));

            o.DuplicateMode = "Skip"; o.IncludeAssemblies = false; o.SkipToolbox = false;
            // With Skip, the file seen twice gets no level and the note "duplicate-skipped".
            // b.sldasm drops out because assemblies are excluded, and the toolbox part now keeps
            // 03.
            plan = LevelLogic.Plan(entries, null, o);
            Assert.Equal(new (string, string, string)[] { ("a.sldprt", null, "duplicate-skipped"), ("tb.sldprt", "03", null) }, plan.Select(a => (a.Path, a.Level, a.Note)));

            o.Scope = "Config"; o.TopMode = "Fixed"; o.TopValue = "0";
            // Config scope keeps the two configurations of the same file as separate entries. The
            // given top entry comes first with the fixed "0" and IsTop. The toolbox part, which
            // has no TotalQty, gets "0".
            plan = LevelLogic.Plan(entries, new LevelEntry { Path = "top.sldasm", Config = "Main", TotalQty = 2 }, o);
            Assert.Equal(new[] { ("top.sldasm", "Main", "0", "2", true), ("a.sldprt", "A", "01", "2", false), ("A.SLDPRT", "B", "02-01", "3", false), ("tb.sldprt", "", "03", "0", false) },
                plan.Select(a => (a.Path, a.Config, a.Level, a.Qty, a.IsTop)));
        }

        [Fact]
        public void ErpTemplate_RendersTokensNumbersQuotesAndFormats()
        {
            var top = new BomItem { Path = P("Top.SLDASM"), Config = "Default", IsAssembly = true, TotalQty = 2 };
            var items = new List<BomItem>
            {
                new BomItem { Level = 1, LevelNo = "1", Path = P("Sub.SLDASM"), IsAssembly = true, QtyInParent = 1, TotalQty = 2 },
                new BomItem { Level = 2, LevelNo = "1.1", Path = P("Pin;2.SLDPRT"), QtyInParent = 1.5, TotalQty = 3, ParentIndex = 0 },
            };
            items[1].Values["Mass"] = 0.12345;
            // The property source returns the file name plus a quoted "x" only for "Desc", and
            // null for every other name.
            Func<BomItem, Func<string, string>> props = i => n => n == "Desc" ? i.FileName + " \"x\"" : null;
            var t = new ErpTemplate
            {
                Structure = "Indented", IncludeTop = true, Decimals = 2, DecimalSeparator = ",", HeaderLines = { "#{TopProp:Desc}" },
                Columns = { new ErpColumn { Header = "No", Value = "{RowNo}-{LevelNo}" }, new ErpColumn { Header = "Code", Value = "{FileName}" },
                            new ErpColumn { Header = "Parent", Value = "{ParentProp:Desc}" }, new ErpColumn { Header = "Mass", Value = "{Mass}" }, new ErpColumn { Header = "Qty", Value = "{Qty}" } }
            };
            var rows = ErpRows.Build(items, top, t, 2, props);
            ErpRenderer.Write(P("e.csv"), rows, t, ErpRows.Context(top, 2, props));
            // Expected output: the header line is written unquoted, and rows are ';'-separated.
            // Values with a quote or a ';' are quoted with inner quotes doubled. Mass 0.12345 is
            // written to 2 decimals with the "," separator as 0,12. The top row has an empty
            // LevelNo and parent.
            Assert.Equal(new[] { "#Top \"x\"", "No;Code;Parent;Mass;Qty", "1-;Top;;;2", "2-1;Sub;\"Top \"\"x\"\"\";;2", "3-1.1;\"Pin;2\";\"Sub \"\"x\"\"\";0,12;3" },
                File.ReadAllLines(P("e.csv")));

            t.Format = "Xlsx"; t.Structure = "PartsOnly"; t.HeaderLines.Clear();
            ErpRenderer.Write(P("e.xlsx"), ErpRows.Build(items, top, t, 2, props), t, null);
            Assert.Equal(new[] { "No", "Code", "Parent", "Mass", "Qty" }, XlsxReader.Read(P("e.xlsx"))[0]);
            var table = XlsxReader.ReadTable(P("e.xlsx"));
            // PartsOnly keeps Top and Pin and drops Sub. The top has no Mass, and the workbook
            // cell reads "0.12" with a point even though DecimalSeparator is ",".
            Assert.Equal(("Top", "", "Pin;2", "0.12"), (table[0]["Code"], table[0]["Mass"], table[1]["Code"], table[1]["Mass"]));

            t.Format = "Xml"; t.XmlRoot = "Bom"; t.XmlItem = "Row";
            ErpRenderer.Write(P("e.xml"), ErpRows.Build(items, top, t, 2, props), t, null);
            Assert.Contains("<Row>", File.ReadAllText(P("e.xml")));
            Assert.Contains("<Code>Pin;2</Code>", File.ReadAllText(P("e.xml")));
        }

        [Fact]
        public void Compare_SumsCaseInsensitiveKeysWithinTolerance()
        {
            KeyValuePair<string, double> K(string k, double q) => new KeyValuePair<string, double>(k, q);
            var lines = BomCompare.Compare(new[] { K(" A ", 1), K("a", 1), K("B", 2), K("C", 1), K("", 5) },
                                           new[] { K("A", 2.0000001), K("b", 3), K("D", 1) }, 1e-6);
            // Difference is assembly minus list. " A " is trimmed and summed with "a" to give 2,
            // which matches 2.0000001 within 1e-6. B is 2 − 3 = -1. C exists only in the assembly
            // (+1) and D only in the list (-1). The empty key "" is dropped.
            Assert.Equal(new[] { ("A", CompareStatus.Match, 0.0), ("B", CompareStatus.QtyMismatch, -1.0), ("C", CompareStatus.ExtraInAssembly, 1.0), ("D", CompareStatus.MissingInAssembly, -1.0) },
                lines.Select(l => (l.Key, l.Status, Math.Round(l.Difference, 3))));
        }

        [Fact]
        public void ReadPropAndRenderName_FollowScopesAndFallBack()
        {
            var part = _app.NewPart(P("Shaft.SLDPRT"));
            part.AddConfiguration("Long");
            SwProps.Set(SwProps.Manager(part, PropScope.FileScope), "Code", "F");
            SwProps.Set(SwProps.Manager(part, PropScope.Config("Long")), "Code", "L");
            // ConfigThenFile uses the configuration value if it exists and the file value
            // otherwise. A null document gives "".
            Assert.Equal(("L", "F", "L", "F", ""), (BcBomEngine.ReadProp(part, "Long", "Code", "ConfigThenFile"), BcBomEngine.ReadProp(part, "Default", "Code", "ConfigThenFile"),
                BcBomEngine.ReadProp(part, "Long", "Code", "Config"), BcBomEngine.ReadProp(part, "Long", "Code", "File"), BcBomEngine.ReadProp(null, "", "Code", "File")));

            // {Date:yyyy} is formatted from the current date. A blank template falls back to the
            // default passed as the third argument, and "/" becomes "_" in the name.
            Assert.Equal("Shaft_" + DateTime.Now.ToString("yyyy") + "_F", BcBomEngine.RenderName("{FileName}_{Date:yyyy}_{Prop:Code}", part, "x"));
            Assert.Equal("Shaft_BOM", BcBomEngine.RenderName("  ", part, "{FileName}_BOM"));
            Assert.Equal("a_b", BcBomEngine.RenderName("a/b", part, ""));
        }
    }
}
