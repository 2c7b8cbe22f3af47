/*
 * Runs the WorkTools jobs on the in-memory SolidWorks and then checks the rules behind them:
 * cloning and renaming, counter-based naming, the assembly tree and its layout, the file search
 * and where-used indexes, component helpers, colours and profile export. The constructor points
 * the Toolbox location preference at a Toolbox subfolder, so parts the Assembly helper creates
 * there count as Toolbox parts; Part creates any subfolder it needs and can set a file-scope
 * Material. Cloning goes in steps that must follow each other: Collect lists the files, names are
 * set by ComputeNames or by hand, ComputeTargets fills in target paths and statuses, and only then
 * does Run copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Host;
using NorroBex.Modules.WorkTools;
using SolidWorks.InMemory;
using SolidWorks.Interop.swconst;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>WorkTools: its jobs on the in-memory SolidWorks (behind the licence gate), then the rules they rest on.</summary>
    [Collection("SolidWorks")]
    public class WorkToolsTests : InMemorySolidWorksTest
    {
        public WorkToolsTests()
        {
            // Collect lists parts under this folder with IsToolbox set.
            _app.StringPreferences[(int)swUserPreferenceStringValue_e.swFileLocationsToolbox] = P("Toolbox");
        }

        private SwPartDoc Part(string name, string material = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(name)));
            var p = _app.NewPart(P(name));
            p.AddConfiguration("Default");
            // Material is written at file scope, the scope Prop reads back.
            if (material != null) SwProps.Set(SwProps.Manager(p, PropScope.FileScope), "Material", material);
            return p;
        }

        /// <summary>Top: 2× Bolt, Frame (Plate), a Toolbox nut and a library part.</summary>
        private SwAssemblyDoc Assembly()
        {
            var bolt = Part("Bolt.SLDPRT", "S235");
            var frame = _app.NewAssembly(P("sub/Frame.SLDASM"));
            frame.AddComponent(Part("sub/Plate.SLDPRT"));
            var top = _app.NewAssembly(P("Top.SLDASM"));
            top.AddComponent(bolt); top.AddComponent(bolt);
            top.AddComponent(frame);
            // The nut lands under the Toolbox folder and the handle under Lib, which the clone
            // tests pass as a library folder.
            top.AddComponent(Part("Toolbox/Nut.SLDPRT"));
            top.AddComponent(Part("Lib/Handle.SLDPRT"));
            return top;
        }

        /// <summary>
        /// Raw text of a file-scope property, or null when it is absent.
        /// </summary>
        private static string Prop(SwModelDoc doc, string name) => SwProps.Get(SwProps.Manager(doc, PropScope.FileScope), name)?.Raw;

        // ------------------------------------------------------------ jobs

        [Fact]
        public void Clone_CopiesAssemblyUnderNewNames_KeepsSkippedReferences_AndWritesProperties()
        {
            var top = Assembly();
            // Prefix N- renames every copied file; Origin is written on each copy from its old
            // name and its two-digit sequence number.
            var opt = new CloneOptions
            {
                Rule = new RenameRule { Prefix = "N-" }, LibraryFolders = { P("Lib") },
                PropertyUpdates = { new PropUpdate { Name = "Origin", Template = "{oldname} #{seq:00}" } }
            };
            var src = CloneEngine.Collect(top, opt);
            ClonePlan.ComputeNames(src.Items, opt, CloneEngine.PropToken);
            // File.Exists lets ComputeTargets see existing targets, and the four strings are the
            // status texts it sets; it returns true here, where nothing clashes.
            Assert.True(ClonePlan.ComputeTargets(src.Items, opt, P("out"), File.Exists, "dup", "exists", "skipped", "empty"));
            var ctx = new JobContext();
            // Run copies the included items and returns the paths written; the toolbox and library
            // parts are not among them.
            var made = CloneEngine.Run(src, opt, P("out"), null, ctx);

            Assert.Equal(new[] { "N-Bolt.SLDPRT", "N-Frame.SLDASM", "N-Plate.SLDPRT", "N-Top.SLDASM" },
                made.Select(Path.GetFileName).OrderBy(x => x));
            Assert.True(File.Exists(P("out/sub/N-Frame.SLDASM")));              // subfolders kept
            var copy = (SwAssemblyDoc)_app.FindOrLoad(P("out/N-Top.SLDASM"));
            Assert.Equal(new[] { P("Lib/Handle.SLDPRT"), P("out/N-Bolt.SLDPRT"), P("out/sub/N-Frame.SLDASM"), P("Toolbox/Nut.SLDPRT") },
                copy.References().Distinct().OrderBy(x => x));                  // toolbox and library parts stay referenced
            // Sequence numbers follow Collect's order with Top first at 01; the bolt copy gets 03.
            Assert.Equal("Top #01", Prop(copy, "Origin"));
            Assert.Equal("Bolt #03", Prop(_app.FindOrLoad(P("out/N-Bolt.SLDPRT")), "Origin"));
            Assert.Equal(0, ctx.Count(ResultStatus.Error));
        }

        [Fact]
        public void CloneBlock_ClonesIntoTheOutputFolder_AndSkipsDisabledPropertyLines()
        {
            var top = Assembly();
            var ctx = new FlowContext { App = _app, Model = top, Job = new JobContext(), OutputFolder = P("flow") };
            // The block takes flow options: PropertyUpdates is text with one Name=Template per
            // line, and a line starting with # is disabled.
            new WorkToolsCloneBlock().Run(ctx, new CloneFlowOptions { Suffix = "_B", PropertyUpdates = "#Off=x\nNote={newname}" });

            // Output goes to a Clone subfolder of the context's OutputFolder, each name with the
            // suffix added.
            string newTop = P("flow/Clone/Top_B.SLDASM");
            Assert.Contains(newTop, ctx.ProducedFiles);
            // The new top path is also left in Bag for later blocks.
            Assert.Equal(newTop, ctx.Bag["worktools.clone.top"]);
            var copy = _app.FindOrLoad(newTop);
            Assert.Equal("Top_B", Prop(copy, "Note"));
            // The disabled line writes nothing, neither under its bare name nor with the # kept.
            Assert.Null(Prop(copy, "Off"));
            Assert.Null(Prop(copy, "#Off"));
        }

        [Fact]
        public void Rename_ActiveModel_CopiesOnlyTheModelAndItsDrawing_UnderTheNewName()
        {
            var bolt = Part("Bolt.SLDPRT");
            // An empty .SLDDRW file with the part's name is enough for Collect to list it as the
            // drawing.
            File.WriteAllText(P("Bolt.SLDDRW"), "");
            // As NamingTools.RenameActive builds it once the name is chosen
            var opt = new CloneOptions { IncludeDrawings = true, IncludeSuppressed = true, SkipToolbox = true, Flatten = true, DrawingsFollowModel = true };
            var src = CloneEngine.Collect(bolt, opt);
            // Every item, the drawing included, gets the same name, marked as typed rather than
            // made by a rule.
            foreach (var i in src.Items) { i.Include = true; i.NewName = "B-100"; i.ManualName = true; }
            Assert.True(ClonePlan.ComputeTargets(src.Items, opt, _dir, File.Exists, "dup", "exists", "skipped", "empty"));
            var made = CloneEngine.Run(src, opt, _dir, null, new JobContext());
            // Flatten puts both copies directly in _dir, and the drawing shares the model's new
            // name.
            Assert.Equal(new[] { P("B-100.SLDDRW"), P("B-100.SLDPRT") }, made.OrderBy(x => x));
        }

        [Fact]
        public void SaveAsNext_DrawsTheNextFreeNumber_FromTheCounterFile()
        {
            var part = Part("Bolt.SLDPRT");
            var store = new CounterStore(P("counters"));
            // Counting starts at 5 with SkipExisting on, and PRT-005.SLDPRT already exists.
            var scheme = new NamingScheme { Name = "P", Template = "{Type}-{Seq:000}", Start = 5, SkipExisting = true };
            File.WriteAllText(P("PRT-005.SLDPRT"), "");
            var res = NamingTools.Resolver(part);

            // For this part Type renders as PRT through the resolver, and the preview ignores that
            // 005 is taken.
            Assert.Equal("PRT-005", NamingEngine.Preview(store, scheme, res));      // preview does not advance
            // The predicate reports 005 as taken, so Next moves on and returns 6 with its name.
            var (name, seq) = NamingEngine.Next(store, scheme, res, n => File.Exists(P(n + ".SLDPRT")));
            Assert.Equal(("PRT-006", 6L), (name, seq));
            // A second store over the same folder reads the counter from disk; its next value is
            // 7.
            Assert.Equal(7, new CounterStore(P("counters")).Peek("P", 1));
        }

        [Fact]
        public void Tree_BuildsCardsWithProperties_AndTheLayoutCentresParentsOverChildren()
        {
            // Material is the one property copied onto each card.
            var s = new WtSettings { TreeProperties = { "Material" } };
            var root = TreeBuilder.Build(Assembly(), s, new JobContext());

            Assert.Equal("Top", root.Name);
            // Two bolt instances merge into one card with QtyInParent 2.
            var bolt = root.Children.Single(c => c.Name.StartsWith("Bolt"));
            Assert.Equal((2, "S235"), (bolt.QtyInParent, bolt.Props["Material"]));
            // Depth counts levels: Top, Frame and Plate give 3.
            Assert.Equal(3, root.Depth());
            Assert.Same(root, bolt.Parent);

            // A 100×40 parent over two 100-wide children of heights 40 and 60.
            var ln = new LayoutNode { Width = 100, Height = 40, Children = { new LayoutNode { Width = 100, Height = 40 }, new LayoutNode { Width = 100, Height = 60 } } };
            // As the sums below show, the three numbers after the flag are 10 between siblings, 30
            // between levels and a margin of 5.
            var (w, h) = TreeLayout.Arrange(ln, false, 10, 30, 5);
            // Width: 5 + 100 + 10 + 100 + 5 = 220. Height: 5 + parent 40 + 30 + tallest child 60 +
            // 5 = 140.
            Assert.Equal((5 + 210 + 5.0, 5 + 40 + 30 + 60 + 5.0), (w, h));
            // Children are placed from the margin: 5, then 5 + 100 + 10 = 115.
            Assert.Equal((5.0, 115.0), (ln.Children[0].X, ln.Children[1].X));
            // The children span 5 to 215 with middle 110; less half the parent's width, 50, that
            // gives 60.
            Assert.Equal(60.0, ln.X);                                            // centred over both
            // Children start below the parent: 5 + 40 + 30 = 75.
            Assert.Equal(75.0, ln.Children[1].Y);
            // With the flag true, levels run along X: the parent stays at the margin 5 and the
            // first child sits at 5 + 100 + 30 = 135.
            TreeLayout.Arrange(ln, true, 10, 30, 5);
            Assert.Equal((5.0, 135.0), (ln.X, ln.Children[0].X));
        }

        [Fact]
        public void Search_IndexesTheFolders_AndFindsByNameAndProperty()
        {
            Directory.CreateDirectory(P("lib/sub"));
            // Two models, a drawing, a text file, and a part whose name starts with ~$.
            foreach (var f in new[] { "lib/Bolt M8.SLDPRT", "lib/sub/Frame.SLDASM", "lib/Frame.SLDDRW", "lib/~$Bolt.SLDPRT", "lib/notes.txt" })
                File.WriteAllText(P(f), "");
            // Recursive enumeration limited to the two model extensions.
            var files = FileStamp.Enumerate(new[] { P("lib") }, true, ".sldprt", ".sldasm").ToList();
            var index = new FileIndex();
            // The reader supplies each file's properties; entries are stored with the signature
            // string, and another signature makes them be read again, as a later test shows.
            var st = index.Update(files, "sig", p => new Dictionary<string, string> { ["Material"] = p.Contains("Bolt") ? "A2-70" : "S235" });
            index.Save(P("idx/files.json"));
            // Saving and loading back means the searches run on the index as persisted.
            index = FileIndex.Load(P("idx/files.json"));

            // Only Bolt M8 and sub/Frame are added: the drawing, the text file and the ~$ name are
            // not indexed.
            Assert.Equal((2, 2), (st.Added, index.Count));
            Assert.Equal("Bolt M8", index.Search(SearchQuery.Parse("bolt"), 10).Single().Name);
            // A property term and a type filter together pick out the assembly.
            Assert.Equal("Frame", index.Search(SearchQuery.Parse("material=s235 type:asm"), 10).Single().Name);
            // A quoted term matches a property value as well as names.
            Assert.Equal("Bolt M8", index.Search(SearchQuery.Parse("\"a2-70\""), 10).Single().Name);
        }

        [Fact]
        public void InsertMany_PlacesModelsOnAGrid_AndSkipsTheAssemblyItselfAndDrawings()
        {
            var asm = _app.NewAssembly(P("A.SLDASM"));
            // Three parts, the assembly itself, and a drawing path that was never created.
            var files = new List<string> { Part("X.SLDPRT").PathName, Part("Y.SLDPRT").PathName, Part("Z.SLDPRT").PathName, P("A.SLDASM"), P("D.SLDDRW") };
            var ctx = new JobContext();
            // Two columns with 0.25 spacing; the return value counts inserted components.
            Assert.Equal(3, WtSw.InsertComponents(asm, files, 2, 0.25, ctx));
            // Filled row by row: the third part wraps to a new row one step down, at negative Y.
            Assert.Equal(new[] { (0.0, 0.0), (0.25, 0.0), (0.0, -0.25) }, asm.Components.Select(c => (c.X, c.Y)));
            // The assembly itself and the drawing are logged as skipped.
            Assert.Equal(2, ctx.Count(ResultStatus.Skipped));
        }

        [Fact]
        public void AssemblyHelpers_IsolateShowAllAndReplace()
        {
            var top = Assembly();
            var bolt = top.Components[0];
            Assert.Equal(0, WtSw.IsolateSelected(top));                         // nothing selected
            bolt.Select4(false, null, false);
            Assert.Equal(5, WtSw.IsolateSelected(top));                         // the other bolt, frame, its plate, nut, handle
            // The selected bolt stays visible.
            Assert.Equal((int)swComponentVisibilityState_e.swComponentVisible, bolt.Visible);
            Assert.True(WtSw.ShowAll(top) >= 3);
            // After ShowAll every component, nested ones included, is visible again.
            Assert.All(top.AllComponents(), c => Assert.Equal((int)swComponentVisibilityState_e.swComponentVisible, c.Visible));

            var washer = Part("Washer.SLDPRT");
            bolt.Select4(false, null, false);
            // With the flag true, both instances of the bolt are replaced, not only the selected
            // one.
            Assert.True(WtSw.ReplaceSelected(top, washer.PathName, true));
            Assert.Equal(2, top.Components.Count(c => c.PathName == washer.PathName));
        }

        [Fact]
        public void Colours_ApplyToTheDocumentOrComponent_WriteTheProperty_AndRemove()
        {
            var top = Assembly();
            // Looks up one RAL entry by name.
            var ral = ColorCatalog.RalClassic.Single(c => ColorCatalog.Matches(c, "traffic white"));
            // With ColorWriteProperty on, the chosen code and hex go into the Colour property
            // through this template.
            var s = new WtSettings { ColorWriteProperty = true, ColorProperty = "Colour", ColorPropertyTemplate = "{Code} ({Hex})" };

            Assert.Equal(1, ColorApplier.Apply(top, ral, ColorCatalog.RalPaletteName, ColorTarget.Auto, s, out var msg));   // nothing selected: the document
            var v = (double[])top.Extension.GetMaterialPropertyValues((int)swInConfigurationOpts_e.swThisConfiguration, null);
            // The first three values are the hex bytes F1, F1 and EA over 255; the remaining six
            // are expected exactly as listed.
            Assert.Equal(new[] { 0xF1 / 255.0, 0xF1 / 255.0, 0xEA / 255.0, 1, 1, 0.3, 0.3, 0, 0 }, v);
            Assert.Equal("RAL 9016 (#F1F1EA)", Prop(top, "Colour"));

            var bolt = top.Components[0];
            bolt.Select4(false, null, false);
            // With a component selected, Auto colours the component: an appearance for its Default
            // configuration and the property on the component's own model.
            ColorApplier.Apply(top, ral, ColorCatalog.RalPaletteName, ColorTarget.Auto, s, out msg);
            Assert.NotNull(bolt.Appearance.Get(new[] { "Default" }));
            Assert.Equal("RAL 9016 (#F1F1EA)", Prop(bolt.Model, "Colour"));
            // Remove with the Component target returns 1 for the still-selected bolt.
            Assert.Equal(1, ColorApplier.Remove(top, ColorTarget.Component, s));
        }

        [Fact]
        public void Settings_ProfileExportAndImport_KeepTheRulesAndSchemes()
        {
            var s = WtSettings.Load();
            Assert.Contains(s.Schemes, x => x.Name == "PRT");                   // a new store starts with the starter schemes
            s.Clone.Rule.Prefix = "X-";
            s.Clone.PropertyUpdates.Add(new PropUpdate { Enabled = false, Name = "A", Template = "{newname}" });
            s.UserPalettes.Add(new ColorPalette { Name = "Mine", Colors = { new ColorEntry { Code = "C1", R = 1, G = 2, B = 3 } } });
            // Export writes the whole settings object to a profile file.
            SettingsStore.Export(s, P("profile.json"));

            // The profile is imported and passed through Ensure; prefix, disabled line, palette
            // and schemes must all survive.
            var back = WtSettings.Ensure(SettingsStore.Import<WtSettings>(P("profile.json")));
            Assert.Equal("X-", back.Clone.Rule.Prefix);
            Assert.False(back.Clone.PropertyUpdates.Single().Enabled);
            // Hex is derived from R, G, B = 1, 2, 3 as two hex digits each: #010203.
            Assert.Equal("#010203", back.UserPalettes.Single().Colors.Single().Hex);
            Assert.Equal(s.Schemes.Count, back.Schemes.Count);
        }

        // ------------------------------------------------------------ rules

        [Fact]
        public void RenameRules_FindReplaceTemplateAffixesAndSequence()
        {
            // Kind is set from the file extension.
            CloneItem It(string path) => new CloneItem { SourcePath = path, Kind = CloneItem.KindFromPath(path) };
            var items = new List<CloneItem> { It("/a/Top.SLDASM"), It("/a/bolt-old.SLDPRT"), It("/a/Skip.SLDPRT"), It("/a/Own.SLDPRT"), It("/a/Top.SLDDRW") };
            items[2].Include = false;
            items[3].NewName = "Typed"; items[3].ManualName = true;
            // Find/replace ignores case unless told otherwise, the template wraps the result, and
            // the prefix goes on last; counting starts at 10 in steps of 5.
            var opt = new CloneOptions { Rule = new RenameRule { Find = "OLD", Replace = "new", Template = "{Name}_{Seq:000}", Prefix = "P-", CounterStart = 10, CounterStep = 5 } };

            ClonePlan.ComputeNames(items, opt, null);
            // Top: 10 gives P-Top_010. bolt-old: OLD matches old, giving bolt-new and then
            // P-bolt-new_015. Skip is excluded and keeps its name, Typed keeps its manual name,
            // and the drawing follows its model Top.
            Assert.Equal(new[] { "P-Top_010", "P-bolt-new_015", "Skip", "Typed", "P-Top_010" }, items.Select(i => i.NewName));
            // The excluded item gets 0 and draws no number; the manual name and the drawing still
            // take the next numbers, 20 and 25.
            Assert.Equal(new long[] { 10, 15, 0, 20, 25 }, items.Select(i => i.Seq));

            // Now OLD no longer matches the lower-case old, and the drawing is named from its own
            // number, 25.
            opt.Rule.MatchCase = true; opt.DrawingsFollowModel = false;
            ClonePlan.ComputeNames(items, opt, null);
            Assert.Equal(new[] { "P-Top_010", "P-bolt-old_015", "Skip", "Typed", "P-Top_025" }, items.Select(i => i.NewName));

            // Validate rejects an unbalanced regex and gives an error text.
            Assert.False(RenameEngine.Validate(new RenameRule { UseRegex = true, Find = "(" }, out var err));
            Assert.NotEmpty(err);
            // Group references swap the two parts; with no template or prefix the result is just
            // the replaced name.
            opt.Rule = new RenameRule { UseRegex = true, Find = @"^(\w+)-(\w+)$", Replace = "$2_$1" };
            ClonePlan.ComputeNames(items, opt, null);
            Assert.Equal("old_bolt", items[1].NewName);
            // Without a format the number is plain; "000" pads it to three digits.
            Assert.Equal(("7", "007"), (RenameEngine.FormatSeq(7, null), RenameEngine.FormatSeq(7, "000")));
        }

        [Fact]
        public void ClonePlan_TargetsFlagDuplicatesEmptyNamesAndExistingFiles_AndNeverTheSource()
        {
            CloneItem It(string path, string name) => new CloneItem { SourcePath = P(path), NewName = name };
            // A and B share the name A but live in different folders; C has an empty name, and D's
            // target already exists.
            var items = new List<CloneItem> { It("Top.SLDASM", "T"), It("sub/A.SLDPRT", "A"), It("B.SLDPRT", "A"), It("C.SLDPRT", ""), It("D.SLDPRT", "D") };
            var opt = new CloneOptions();
            Func<string, bool> exists = p => p == P("out/D.SLDPRT");

            // Subfolders are kept, so sub/A and A do not clash; C is marked empty and D exists,
            // and the result is false.
            Assert.False(ClonePlan.ComputeTargets(items, opt, P("out"), exists, "dup", "exists", "skipped", "empty"));
            Assert.Equal(new[] { "", "", "", "empty", "exists" }, items.Select(i => i.Status));
            Assert.Equal(P("out/sub/A.SLDPRT"), items[1].TargetPath);

            opt.Flatten = true; opt.Overwrite = true;
            // Flattened, both A files target out/A.SLDPRT and are flagged dup; Overwrite clears
            // D's exists.
            Assert.False(ClonePlan.ComputeTargets(items, opt, P("out"), exists, "dup", "exists", "skipped", "empty"));
            Assert.Equal(new[] { "", "dup", "dup", "empty", "" }, items.Select(i => i.Status));

            items[2].Include = false; items[3].Include = false;
            items[4].NewName = "D"; items[4].SourcePath = P("out/D.SLDPRT");      // overwrite never hits the source itself
            Assert.False(ClonePlan.ComputeTargets(items, opt, P("out"), exists, "dup", "exists", "skipped", "empty"));
            // Excluded items are marked skipped, and D keeps exists because its source is its own
            // target.
            Assert.Equal(new[] { "", "", "skipped", "skipped", "exists" }, items.Select(i => i.Status));
            // IsUnder compares whole folder names: a trailing separator is accepted, and subway is
            // not under sub.
            Assert.True(ClonePlan.IsUnder(P("sub/A.SLDPRT"), P("sub") + "/"));
            Assert.False(ClonePlan.IsUnder(P("subway/A.SLDPRT"), P("sub")));
        }

        [Fact]
        public void CloneCollect_SkipsLibraryParts_ListsToolboxAndDrawingsOnlyWhenAsked()
        {
            var top = Assembly();
            File.WriteAllText(P("Bolt.SLDDRW"), "");
            // With IncludeDrawings off and the default skip flags, no Toolbox item and no drawing
            // is listed, and the library part is listed but not included.
            var src = CloneEngine.Collect(top, new CloneOptions { LibraryFolders = { P("Lib") }, IncludeDrawings = false });
            // The top model comes first.
            Assert.Equal("Top.SLDASM", src.Items[0].FileName);
            Assert.DoesNotContain(src.Items, i => i.IsToolbox || i.Kind == CloneKind.Drawing);
            var lib = src.Items.Single(i => i.IsLibrary);
            Assert.False(lib.Include);

            // With both skips off, the Toolbox and library items are listed and included, and
            // drawings come after all models.
            src = CloneEngine.Collect(top, new CloneOptions { SkipToolbox = false, SkipLibrary = false, LibraryFolders = { P("Lib") } });
            Assert.True(src.Items.Single(i => i.IsToolbox).Include);
            Assert.True(src.Items.Single(i => i.IsLibrary).Include);
            Assert.Equal("Bolt.SLDDRW", src.Items.Last().FileName);             // drawings last
        }

        [Fact]
        public void CounterStore_ReservesPeeksSetsRemovesAndPersists()
        {
            var a = new CounterStore(P("c"));
            // Peek shows the next value without advancing it.
            Assert.Equal(1, a.Peek("k"));
            // Keys are trimmed: " k " is the same counter as "k".
            Assert.Equal(1, a.Next(" k "));
            Assert.Equal(2, a.Reserve("k", 3));                                 // 2, 3, 4
            // Start 100 and step 10 apply to a counter that does not exist yet.
            Assert.Equal(100, a.Next("x", 100, 10));
            var b = new CounterStore(P("c"));
            // A second store over the same folder sees the persisted state; keys also ignore case,
            // and after reserving 2 to 4 the next is 5.
            Assert.Equal(5, b.Peek("K"));
            // x moves on by its step, from 100 to 110.
            Assert.Equal(110, b.Next("x", 100, 10));
            b.Set("k", 50);
            // a sees the value b set: Set fixes the next number returned.
            Assert.Equal(50, a.Next("k"));
            Assert.True(a.Remove("x"));
            Assert.False(a.Remove("x"));
            // After x is removed only k remains.
            Assert.Equal(new[] { "k" }, a.All().Keys);
            // Reserving zero numbers is an error.
            Assert.Throws<ArgumentOutOfRangeException>(() => a.Reserve("k", 0));
            File.WriteAllText(a.FilePath, "{ not json");
            // A corrupt counter file is reported as InvalidDataException rather than reset.
            Assert.Throws<InvalidDataException>(() => a.Next("k"));
        }

        [Fact]
        public void NamingEngine_RendersTokens_AndKeepsACounterPerKey()
        {
            Func<string, string, string> res = (n, a) => n == "Folder" ? "P1" : null;
            // CounterKey is itself a template; here it renders the folder.
            var s = new NamingScheme { Name = "Job", Template = "{Folder}/{Seq:00}", CounterKey = "{Folder}" };
            // The slash from the template becomes an underscore, and Seq:00 pads 7 to 07.
            Assert.Equal("P1_07", NamingEngine.Render(s, 7, res));                // a name stays a file name
            // The counter key joins the scheme name and the rendered key with |.
            Assert.Equal("Job|P1", NamingEngine.CounterKey(s, res));
            // A scheme with no name and no key uses "default".
            Assert.Equal("default", NamingEngine.CounterKey(new NamingScheme(), null));
            // An empty template renders just the number.
            Assert.Equal("3", NamingEngine.Render(new NamingScheme { Template = "" }, 3));

            var store = new CounterStore(P("c"));
            // A new counter for Job|P1 starts at 1.
            Assert.Equal("P1_01", NamingEngine.Next(store, s, res, null).Item1);
            Assert.Equal(new[] { "Job|P1" }, store.All().Keys);                  // one counter per folder
        }

        [Fact]
        public void SearchQuery_TokensAndIndexUpdateCounts()
        {
            var e = new IndexEntry { P = "/v/Proj A/Bolt M8.SLDPRT", X = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Material"] = "Çelik" } };
            // A plain word matches the file name, ignoring case.
            Assert.True(SearchQuery.Parse("bolt").Matches(e));
            // A * wildcard in a name term, a type filter, and a quoted folder term that contains a
            // space.
            Assert.True(SearchQuery.Parse("b*8 type:part folder:\"proj a\"").Matches(e));
            // == needs the whole value, with case and Ç folded: celik matches Çelik.
            Assert.True(SearchQuery.Parse("material==celik").Matches(e));
            // = matches part of the value, while == with that same part does not.
            Assert.True(SearchQuery.Parse("material=cel").Matches(e));
            Assert.False(SearchQuery.Parse("material==cel").Matches(e));
            // A type list passed to Parse limits matches to those types, and a part is not asm.
            Assert.False(SearchQuery.Parse("bolt", new[] { "asm" }).Matches(e));
            Assert.False(SearchQuery.Parse("m9").Matches(e));

            var index = new FileIndex();
            var f1 = new FileStamp("/v/a.sldprt", 1, 10);
            var f2 = new FileStamp("/v/b.sldprt", 1, 10);
            index.Update(new[] { f1, f2 }, "s", null);
            // Second pass: a is unchanged, b is gone, and c is new but its reader throws.
            var st = index.Update(new[] { f1, new FileStamp("/v/c.sldprt", 1, 1) }, "s", p => throw new IOException());
            Assert.Equal("+1 ~0 -1 =1 !1", st.ToString());
            Assert.Equal(1, index.Update(new[] { f1, new FileStamp("/v/c.sldprt", 1, 1) }, "s", null).Updated);   // the unread file is read again
            Assert.Equal(1, index.Update(new[] { f1 }, "s2", null).Updated);     // another signature reads again
        }

        [Fact]
        public void WhereUsed_FindsParentsDirectlyNestedAndByName()
        {
            var wu = new WhereUsedIndex();
            // Each assembly's reference list; Copy refers to a Bolt in another folder.
            var refs = new Dictionary<string, List<string>>
            {
                ["/p/Frame.sldasm"] = new List<string> { "/p/Bolt.sldprt" },
                ["/p/Top.sldasm"] = new List<string> { "/p/Frame.sldasm" },
                ["/q/Copy.sldasm"] = new List<string> { "/old/Bolt.sldprt" },
            };
            // The reader looks each assembly's references up in the map.
            wu.Update(refs.Keys.Select(k => new FileStamp(k, 1, 1)), "s", p => refs[p]);
            wu.Save(P("refs.json"));
            wu = WhereUsedIndex.Load(P("refs.json"));

            // Without nesting, only the direct parent is found.
            Assert.Equal(new[] { "/p/Frame.sldasm" }, wu.Parents("/p/Bolt.sldprt", false).Select(h => h.Path));
            var all = wu.Parents("/p/Bolt.sldprt", true, true);
            // With nesting and by-name matching: Copy at level 1 through a same-named file only,
            // Frame at level 1, and Top at level 2 through Frame.
            Assert.Equal(new[] { ("/q/Copy.sldasm", 1, true), ("/p/Frame.sldasm", 1, false), ("/p/Top.sldasm", 2, false) },
                all.Select(h => (h.Path, h.Level, h.ByNameOnly)));
            Assert.Equal("/p/Frame.sldasm", all.Last().Via);
        }

        [Fact]
        public void RalCatalogue_LookupCsvImportAndMaterialValues()
        {
            // The built-in classic catalogue holds 216 entries.
            Assert.Equal(216, ColorCatalog.RalClassic.Count);
            // Matching ignores case and the space between RAL and the number.
            var red = ColorCatalog.RalClassic.Single(c => ColorCatalog.Matches(c, "ral3020"));
            Assert.Equal(("Traffic red", "#BB1E10", "3000"), (red.Name, red.Hex, red.Group));
            // Ten entries have traffic in their names.
            Assert.Equal(10, ColorCatalog.RalClassic.Count(c => ColorCatalog.Matches(c, "traffic")));

            var errors = new List<string>();
            // The header line is skipped. The lines give a hex colour, three RGB numbers, or a
            // name with a colour, in varying positions; a six-digit hex without # is still read as
            // a colour, and bad;line, with no colour, is the single error.
            var list = ColorCatalog.ParseCsv(new[] { "Code;Name;R;G;B", "#FF0000;C1;Red", "C2;0;128;255", "C3;Blue;0;0;255", "C4;00FF00", "C5;Lime;#00FF00", "bad;line" }, errors);
            Assert.Equal(new[] { "C1", "C2", "C3", "C4", "C5" }, list.Select(c => c.Code));
            // C2: 0, 128, 255 gives #0080FF.
            Assert.Equal(new[] { "#FF0000", "#0080FF", "#0000FF", "#00FF00", "#00FF00" }, list.Select(c => c.Hex));
            Assert.Equal(new[] { "Red", "", "Blue", "", "Lime" }, list.Select(c => c.Name));
            Assert.Single(errors);

            var keep = new[] { 0, 0, 0, 0.5, 0.6, 0.7, 0.8, 0.1, 0.2 };
            // With a full nine-value array to keep, only the first three are replaced by the
            // colour, FF0000 giving 1, 0, 0.
            Assert.Equal(new[] { 1, 0, 0, 0.5, 0.6, 0.7, 0.8, 0.1, 0.2 }, ColorCatalog.MaterialValues(list[0], new WtSettings(), keep));
            // With a keep array too short to use and ColorAmbient set to 2, the values after the
            // colour come out as 1, 1, 0.3, 0.3, 0, 0.
            Assert.Equal(new[] { 1, 0, 0, 1, 1, 0.3, 0.3, 0, 0 }, ColorCatalog.MaterialValues(list[0], new WtSettings { ColorAmbient = 2 }, new[] { -1.0 }));
            // ToString joins the code and the name.
            Assert.Equal("C1 Red", list[0].ToString());
        }
    }
}
