/*
 * These tests run DesignCheck against the in-memory SolidWorks. The Part, Rule, Check and Save
 * helpers build a document, run one rule against it, or save it silently. The first group covers
 * whole runs over an assembly and its same-named drawing, stored settings and profiles, the save
 * watcher with its fills, PDF output and save modes, and the catalogued flow block. The second
 * group checks the matchers, which rules apply to which document kinds, and each rule type passing
 * and failing on documents set up for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Host;
using NorroBex.Modules.DesignCheck;
using SolidWorks.InMemory;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>DesignCheck: the run, settings, the save watcher and the flow block behind the licence gate, then the rules.</summary>
    [Collection("SolidWorks")]
    public class DesignCheckTests : InMemorySolidWorksTest
    {
        public DesignCheckTests()
        {
            L.Register(typeof(DcSettings).Assembly, "NorroBex.i18n.DesignCheck");
        }

        /// <summary>
        /// A null description leaves the property unset, and a null material becomes "" on the
        /// Default configuration. Both count as failures for the starter rules.
        /// </summary>
        private SwPartDoc Part(string name, string description, string material)
        {
            var p = _app.NewPart(P(name));
            if (description != null) p.Properties.Set("Description", description);
            p.FindConfiguration("Default").Material = material ?? "";
            return p;
        }

        /// <summary>
        /// The parameters overwrite the type's defaults. Drawing is switched on whenever the type
        /// supports drawings, because a newly created rule can leave drawings out (see
        /// Rules_ApplyByDocumentKindAndTheRulesOwnFilter).
        /// </summary>
        private static DcRule Rule(string type, params (string Key, string Value)[] ps)
        {
            var r = DcRuleTypes.Create(type, type);
            foreach (var (k, v) in ps) r.Params[k] = v;
            r.Drawing = DcRuleTypes.Supports(type, "Drawing");
            return r;
        }

        /// <summary>
        /// Runs only the given rule on one document, described by its path, its kind and its active
        /// configuration.
        /// </summary>
        private static List<DcIssue> Check(SwModelDoc doc, DcRule r)
            => DcEngine.CheckDoc(new DcDoc { Model = doc, Path = doc.PathName, Kind = DcEngine.KindOf(doc), Config = SwDocs.ActiveConfigurationName(doc) }, new[] { r });

        private static void Save(SwModelDoc doc)
        {
            int e = 0, w = 0;
            Assert.True(doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref e, ref w));
        }

        // ------------------------------------------------------------ jobs

        [Fact]
        public void Run_ChecksAssemblyComponentsAndSameNameDrawing_AndExportsWorkbook()
        {
            var top = _app.NewAssembly(P("Top.SLDASM"));
            top.Properties.Set("Description", "Top");
            top.AddComponent(Part("Bolt.SLDPRT", null, null));
            top.AddComponent(Part("Plate.SLDPRT", "Plate", "Steel"));
            var drw = _app.NewDrawing(P("Top.SLDDRW"));
            drw.AddView(top.PathName).AddAnnotation((int)swAnnotationType_e.swDisplayDimension, "D1", dangling: true);
            // The drawing is saved so that it exists on disk as Top.SLDDRW beside the assembly,
            // which is how the run finds the same-named drawing.
            Save(drw);
            var s = DcSettings.Ensure(new DcSettings(), true);
            var ctx = new JobContext();

            var issues = DcEngine.Run(_app, top, s, new DcRunOptions { IncludeComponents = true, IncludeDrawings = true }, ctx);

            // Bolt fails on both missing Description and missing material. Plate and Top pass, and
            // the drawing has one dangling dimension.
            Assert.Equal(new[] { ("Bolt.SLDPRT", DcRuleTypes.RequiredProperty), ("Bolt.SLDPRT", DcRuleTypes.MaterialAssigned), ("Top.SLDDRW", DcRuleTypes.DanglingDimensions) },
                issues.Select(i => (Path.GetFileName(i.Path), i.RuleType)));
            Assert.Equal("No material assigned", issues[1].Message);
            // Three issues but two errors: the job counts one error line per failing document
            // (Bolt and the drawing).
            Assert.Equal(2, ctx.Count(ResultStatus.Error));
            Assert.Equal(2, ctx.Count(ResultStatus.Ok));       // Top and Plate
            string xlsx = P("out/DesignCheck.xlsx");
            DcEngine.WriteReport(xlsx, issues, "DesignCheck");
            Assert.True(new FileInfo(xlsx).Length > 0);
        }

        [Fact]
        public void Settings_StarterRulesOnFirstLoad_SavedChangesAndImportedProfileKept()
        {
            var s = DcSettings.Load();
            // Loading with nothing stored is expected to give the 12 starter rules, of which 5 are
            // enabled and 3 run on save.
            Assert.Equal((12, 5, 3), (s.Rules.Count, s.Rules.Count(r => r.Enabled), s.Rules.Count(r => r.OnSave)));

            s.SaveMode = "Block"; s.SavePdf = true; s.Rules.RemoveAt(0);
            s.SaveFills.Add(new DcFill { Name = "DrawnBy", Template = "{FileName}" });
            s.Save();
            var back = DcSettings.Load();
            // The changes saved above must survive a reload: the removed rule leaves 11, plus the
            // one added fill.
            Assert.Equal(("Block", true, 11, "DrawnBy"), (back.SaveMode, back.SavePdf, back.Rules.Count, back.SaveFills.Single().Name));

            string profile = P("DesignCheck-profile.json");
            SettingsStore.Export(back, profile);
            var imported = DcSettings.Ensure(SettingsStore.Import<DcSettings>(profile));
            Assert.Equal(("Block", 11), (imported.SaveMode, imported.Rules.Count));
        }

        [Fact]
        public void SaveWatcher_OnSaveFillsPropertiesWritesPdfAndUnhooksOnClose()
        {
            var s = DcSettings.Ensure(new DcSettings(), true);
            s.SaveEnabled = true; s.SaveMode = "Report"; s.SavePdf = true; s.SavePdfFolder = "PDF";
            s.SaveFills.Add(new DcFill { Name = "DrawnBy", Template = "{FileName}-{Prop:Project}" });
            s.Save();
            var drw = _app.NewDrawing(P("Frame.SLDDRW"));
            drw.AddSheet("Sheet1");
            drw.Properties.Set("Project", "P7");
            var watcher = new DcSaveWatcher(() => _app);

            watcher.Attach(drw);
            // Attaching the same document twice still leaves one hook, as the Count of 1 below
            // shows.
            watcher.Attach(drw);
            Save(drw);

            Assert.Equal(1, watcher.Count);
            // The fill template resolves {FileName} to Frame and {Prop:Project} to P7. The PDF
            // lands in the "PDF" folder next to the drawing.
            Assert.Equal("Frame-P7", drw.Properties["DrawnBy"]);
            Assert.True(File.Exists(P("PDF/Frame.pdf")));
            _app.CloseDoc(drw.PathName);
            // Closing the document removes its hook.
            Assert.Equal(0, watcher.Count);
        }

        [Theory]
        [InlineData("Off", true)]
        [InlineData("Report", true)]
        [InlineData("Ask", false)]      // no desktop: the question is answered "no"
        [InlineData("Block", false)]
        public void SaveModes_ErrorsCancelTheSaveOnlyInAskAndBlock(string mode, bool saved)
        {
            var s = DcSettings.Ensure(new DcSettings(), true);
            s.SaveEnabled = true; s.SaveMode = mode;
            s.Save();
            var bolt = Part("Bolt.SLDPRT", null, null);                 // no description, no material: 2 errors
            new DcSaveWatcher(() => _app).Attach(bolt);

            int e = 0, w = 0;
            // Off and Report let the save go through despite the two errors. Ask and Block cancel
            // it, so no file is written.
            Assert.Equal(saved, bolt.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref e, ref w));
            Assert.Equal(saved, File.Exists(bolt.PathName));
        }

        [Fact]
        public void FlowBlock_IsCatalogued_WritesReportAndStopsTheFlowOnErrors()
        {
            var block = FlowBlockCatalog.All().Single(b => b.Id == "designcheck.run");
            var bolt = Part("Bolt.SLDPRT", null, null);
            var ctx = new FlowContext { App = _app, Model = bolt, Job = new JobContext(), OutputFolder = P("out") };

            block.Run(ctx, new DcBlockOptions { FailOnErrors = true });

            // The report is written to the QC subfolder of the output folder, named after the
            // model. The block records the error count and sets the "flow.stop" message that halts
            // the flow.
            string report = P("out/QC/Bolt_DesignCheck.xlsx");
            Assert.True(File.Exists(report));
            Assert.Equal(new[] { report }, ctx.ProducedFiles);
            Assert.Equal(2, ctx.Bag["designcheck.errors"]);
            Assert.Equal("DesignCheck found 2 errors", ctx.Bag["flow.stop"]);
        }

        // ------------------------------------------------------------ rules

        [Fact]
        public void Match_NonEmptyRegexList()
        {
            Assert.Equal("Empty", DcMatch.Check("  ", "NonEmpty", null, null, true));
            // " abc " matches "^a", so the value is trimmed before matching. An invalid pattern
            // gives "BadRegex" instead of throwing.
            Assert.Null(DcMatch.Check(" abc ", "Regex", "^a", null, false));
            Assert.Equal("NoMatch", DcMatch.Check("abc", "Regex", "^b", null, false));
            Assert.Equal("BadRegex", DcMatch.Check("abc", "Regex", "[", null, false));
            // SplitList splits on ';' and on new lines and trims each item. With the last argument
            // true, "steel" matches "Steel"; with false it does not.
            Assert.Null(DcMatch.Check("steel", "List", null, DcMatch.SplitList("Steel; Alu\n"), true));
            Assert.Equal("NotInList", DcMatch.Check("steel", "List", null, DcMatch.SplitList("Steel; Alu\n"), false));
        }

        [Fact]
        public void Rules_ApplyByDocumentKindAndTheRulesOwnFilter()
        {
            var r = DcRuleTypes.Create(DcRuleTypes.RequiredProperty);
            Assert.Equal((true, true, false), (r.Part, r.Assembly, r.Drawing));
            Assert.Equal("ConfigOrFile", r.P("Scope"));
            // Applies needs three things: the rule is enabled, the type supports the kind, and the
            // rule's own flag for that kind is set.
            Assert.True(DcEngine.Applies(r, "Part"));
            Assert.False(DcEngine.Applies(r, "Drawing"));           // supported, but the rule leaves drawings out
            r.Drawing = true;
            Assert.True(DcEngine.Applies(r, "Drawing"));
            Assert.False(DcEngine.Applies(DcRuleTypes.Create(DcRuleTypes.MaterialAssigned), "Assembly"));
            var sheet = DcRuleTypes.Create(DcRuleTypes.SheetFormat);
            sheet.Part = true;
            Assert.False(DcEngine.Applies(sheet, "Part"));           // the type does not support parts
            r.Enabled = false;
            Assert.False(DcEngine.Applies(r, "Drawing"));
        }

        [Fact]
        public void PropertyMaterialAndNameRules_PassAndFail()
        {
            var part = Part("bolt m8.SLDPRT", "File desc", "Steel");
            part.FindConfiguration("Default").Properties.Set("Description", "");
            part.AddConfiguration("Long");

            Assert.Empty(Check(part, Rule(DcRuleTypes.RequiredProperty)));                       // config empty → file
            Assert.Single(Check(part, Rule(DcRuleTypes.RequiredProperty, ("Scope", "Config"))));
            // In List mode the failure message quotes the value found and the allowed values
            // joined with ", ".
            Assert.Equal("Description \"File desc\" is not one of: A, B",
                Check(part, Rule(DcRuleTypes.RequiredProperty, ("Mode", "List"), ("Values", "A;B"))).Single().Message);
            // "steel; Alu" is split into a list, and the part's "Steel" matches it regardless of
            // case.
            Assert.Empty(Check(part, Rule(DcRuleTypes.MaterialAssigned, ("Values", "steel; Alu"))));
            Assert.Single(Check(part, Rule(DcRuleTypes.MaterialAssigned, ("Values", "Alu"))));
            Assert.Single(Check(part, Rule(DcRuleTypes.FileNameRegex)));                          // the space
            Assert.Empty(Check(part, Rule(DcRuleTypes.FileNameRegex, ("Pattern", "^[a-z0-9 ]+$"))));
            Assert.Empty(Check(part, Rule(DcRuleTypes.ConfigNameRegex)));                         // ignore case: "Long" fits [A-Z0-9\-]+
            Assert.Single(Check(part, Rule(DcRuleTypes.ConfigNameRegex, ("IgnoreCase", "false"))));
        }

        [Fact]
        public void ModelStateRules_PassAndFail()
        {
            var part = Part("Shaft.SLDPRT", "Shaft", "Steel");
            Assert.Empty(Check(part, Rule(DcRuleTypes.RebuildErrors)));
            // Fillet1 is a rebuild error, Chamfer1 is suppressed, and Cut1 is only a warning.
            // RebuildErrors reports Cut1 only with IncludeWarnings, and one suppressed feature
            // passes once MaxCount is 1.
            part.AddFeature("Fillet1", "Fillet").ErrorCode = 1;
            part.AddFeature("Chamfer1", "Chamfer").Suppressed = true;
            var warn = part.AddFeature("Cut1", "Cut");
            warn.ErrorCode = 2; warn.IsWarning = true;
            Assert.Single(Check(part, Rule(DcRuleTypes.RebuildErrors)));
            Assert.Equal(2, Check(part, Rule(DcRuleTypes.RebuildErrors, ("IncludeWarnings", "true"))).Count);
            Assert.Single(Check(part, Rule(DcRuleTypes.SuppressedFeatures)));
            Assert.Empty(Check(part, Rule(DcRuleTypes.SuppressedFeatures, ("MaxCount", "1"))));

            part.IntegerPreferences[(int)swUserPreferenceIntegerValue_e.swUnitSystem] = (int)swUnitSystem_e.swUnitSystem_IPS;
            // The default expected unit system is MMGS, so an IPS part fails until the rule's
            // UnitSystem is IPS.
            Assert.Equal("Unit system is IPS, expected MMGS", Check(part, Rule(DcRuleTypes.Units)).Single().Message);
            Assert.Empty(Check(part, Rule(DcRuleTypes.Units, ("UnitSystem", "IPS"))));
            part.IntegerPreferences[13] = (int)swDetailingStandard_e.swDetailingStandardANSI;
            Assert.Single(Check(part, Rule(DcRuleTypes.DraftingStandard)));
            // The Standard parameter is compared without regard to case, so "ansi" accepts the
            // ANSI value set above.
            Assert.Empty(Check(part, Rule(DcRuleTypes.DraftingStandard, ("Standard", "ansi"))));

            var asm = _app.NewAssembly(P("Asm.SLDASM"));
            asm.AddComponent(part);
            Save(asm);
            Save(part);
            Assert.Empty(Check(asm, Rule(DcRuleTypes.MissingReferences)));
            // Deleting the saved part file leaves the saved assembly with a reference that cannot
            // be found.
            File.Delete(part.PathName);
            Assert.Single(Check(asm, Rule(DcRuleTypes.MissingReferences)));
        }

        [Fact]
        public void DrawingRules_PassAndFail()
        {
            var model = Part("Plate.SLDPRT", "", "Steel");
            var drw = _app.NewDrawing(P("Plate.SLDDRW"));
            drw.AddSheet("Sheet1", P("formats/a3 - iso.slddrt"));
            drw.AddSheet("Sheet2", "");
            var view = drw.AddView(model.PathName, "Default", drw.FindSheet("Sheet1"));
            view.AddAnnotation((int)swAnnotationType_e.swNote, "Note1", dangling: true);

            // The dangling note counts as an issue by default but not when DimensionsOnly is set.
            Assert.Single(Check(drw, Rule(DcRuleTypes.DanglingDimensions)));
            Assert.Empty(Check(drw, Rule(DcRuleTypes.DanglingDimensions, ("DimensionsOnly", "true"))));
            // "A3 - ISO" matches Sheet1's format "a3 - iso.slddrt" by name without regard to case
            // or extension, so only Sheet2, which has no format, is reported. The "^a4" pattern
            // fails both sheets.
            Assert.Equal(new[] { "Sheet \"Sheet2\" has no sheet format" },
                Check(drw, Rule(DcRuleTypes.SheetFormat, ("Values", "A3 - ISO"))).Select(i => i.Message));
            Assert.Equal(2, Check(drw, Rule(DcRuleTypes.SheetFormat, ("Mode", "Regex"), ("Pattern", "^a4"))).Count);
            Assert.Equal(3, Check(drw, Rule(DcRuleTypes.TitleBlockProperties)).Count);              // DrawnBy, Date, the model's Description
            drw.Properties.Set("DrawnBy", "AK").Set("Date", "2026-12-10");
            model.Properties.Set("Description", "Plate");
            // Once the drawing's DrawnBy and Date and the model's Description are filled in, no
            // title block property is missing.
            Assert.Empty(Check(drw, Rule(DcRuleTypes.TitleBlockProperties)));
        }

        [Fact]
        public void Fills_IfEmptyOrAlways_ByKindAndScope()
        {
            var part = Part("Bracket.SLDPRT", "Old", "Steel");
            var s = new DcSettings();
            s.SaveFills.Add(new DcFill { Name = "Description", Template = "{FileName}" });                      // already filled: kept
            s.SaveFills.Add(new DcFill { Name = "Number", Template = "{FileName}", Mode = "Always", Scope = "Config" });
            s.SaveFills.Add(new DcFill { Name = "Sheet", Template = "x", Part = false });
            s.SaveFills.Add(new DcFill { Name = "Off", Template = "x", Enabled = false });

            DcSaveWatcher.ApplyFills(part, s);

            Assert.Equal("Old", part.Properties["Description"]);
            // The Always fill with Config scope writes to the Default configuration only, never to
            // the file properties. The Part = false fill and the disabled fill leave the part
            // untouched.
            Assert.Equal("Bracket", part.FindConfiguration("Default").Properties["Number"]);
            Assert.Null(part.Properties["Number"]);
            Assert.Null(part.Properties["Sheet"]);
            Assert.Null(part.Properties["Off"]);
        }
    }
}
