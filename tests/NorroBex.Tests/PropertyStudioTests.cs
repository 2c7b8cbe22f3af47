/*
 * Tests PropertyStudio's engine and tools on a SolidWorks model held in memory: loading property
 * rows from an assembly tree, applying edits, text-parsed batch operations, cleaning, quantity
 * writing, automatic properties, CSV value mapping, PDM check-out handling and profile
 * persistence. Most tests build parts and an assembly through the helpers, save them, and run a
 * job with a JobContext that collects result lines. They then read the files back through OnDisk
 * in a separate session, so the checks see what reached disk rather than what the open documents
 * hold. The rule tests at the end call the batch parser, template renderer, scope selector and map
 * loader directly with small inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorroBex.Host;
using NorroBex.Modules.PropertyStudio;
using SolidWorks.InMemory;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>PropertyStudio's jobs behind the licence gate, on the in-memory SolidWorks. Lower-case file names:
    /// the quantity pass reaches uncounted files through SwDocs.Key (lower case).</summary>
    [Collection("SolidWorks")]
    public class PropertyStudioTests : InMemorySolidWorksTest
    {
        /// <summary>
        /// Starter profile passed to every job; xUnit builds a new class instance per test, so each
        /// test starts from a freshly loaded profile object.
        /// </summary>
        private readonly PsProfile _p;

        public PropertyStudioTests()
        {
            _p = PsProfile.Load();
        }

        /// <summary>
        /// A null configuration selects the file-level property manager, any other name that
        /// configuration's manager.
        /// </summary>
        private static ICustomPropertyManager M(IModelDoc2 m, string cfg) => SwProps.Manager(m, cfg == null ? PropScope.FileScope : PropScope.Config(cfg));
        /// <summary>
        /// Writes through the same scope choice as M, so Set(doc, "Length", "50", "Long") lands on
        /// the Long configuration only.
        /// </summary>
        private static void Set(IModelDoc2 m, string name, string value, string cfg = null) => SwProps.Set(M(m, cfg), name, value);

        /// <summary>A property as saved on disk (read by another SolidWorks session).</summary>
        private static string OnDisk(string path, string name, string cfg = null)
        {
            // Error and warning codes from the open call are not checked here.
            int e = 0, w = 0;
            // A new SwApp rather than the test's _app, so the value comes from the saved file and
            // unsaved edits in _app stay invisible.
            var m = new SwApp().OpenDoc6(path, 0, 0, "", ref e, ref w);
            // Returns null when the property does not exist in that scope, which is what the
            // delete and rename checks rely on.
            return SwProps.Get(M(m, cfg), name)?.Raw;
        }

        private SwPartDoc Part(string name, params string[] configs)
        {
            // Configurations are added in the order given, which is the order the scope tests
            // expect back.
            var part = _app.NewPart(P(name));
            foreach (var c in configs) part.AddConfiguration(c);
            return part;
        }

        /// <summary>top: 2× bolt@Default, 1× bolt@Long, 1× plate, 1× suppressed cover; all saved, top active.</summary>
        private SwAssemblyDoc Assembly()
        {
            // Description and Old are file-level; Length exists only on the Long configuration, so
            // a clean that keeps Description must remove the other two.
            var bolt = Part("bolt.sldprt", "Default", "Long");
            Set(bolt, "Description", "Bolt"); Set(bolt, "Old", "x"); Set(bolt, "Length", "50", "Long");
            var plate = Part("plate.sldprt", "Default");
            var cover = Part("cover.sldprt", "Default");
            var top = _app.NewAssembly(P("top.sldasm"));
            top.AddConfiguration("Default");
            // Three bolt instances, two on Default and one on Long, give the per-configuration
            // split 2 and 1 that the quantity tests multiply.
            top.AddComponent(bolt, "Default"); top.AddComponent(bolt, "Default"); top.AddComponent(bolt, "Long");
            top.AddComponent(plate);
            // The suppressed cover must drop out of both the loaded rows and the quantity count.
            top.AddComponent(cover).Suppression = (int)swComponentSuppressionState_e.swComponentSuppressed;
            // Saving all four documents lets OnDisk and jobs that reopen files see the starting
            // properties.
            foreach (SwModelDoc d in new SwModelDoc[] { bolt, plate, cover, top }) Assert.True(SwDocs.Save(d, out _));
            return top;
        }

        private List<string> SavedParts(params (string Name, string Code)[] parts)
        {
            foreach (var (name, code) in parts)
            {
                // Each part gets a Default configuration and a file-level Stock Code, then is
                // saved and closed so jobs reopen it from disk.
                var part = Part(name, "Default");
                Set(part, "Stock Code", code);
                SwDocs.Save(part, out _);
                _app.CloseDoc(P(name));
            }
            // The folder's saved files become the job's target list; later writes in the same
            // folder (map.csv and the like) happen after this list is taken.
            return PsTools.Targets(false, _dir, true, false);
        }

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Studio_LoadsAssemblyWithComponents_AndApplyWritesAndSaves()
        {
            // Leaves top active, which the ActiveWithComponents source reads.
            Assembly();
            var ctx = new JobContext();
            var rows = PsEngine.Load(_app, new PsLoadRequest { Source = PsSource.ActiveWithComponents }, ctx);

            // Rows come file scope first, then each configuration with key "@Name"; the suppressed
            // cover yields no rows at all.
            Assert.Equal(new[] { "top.sldasm|", "top.sldasm|@Default", "bolt.sldprt|", "bolt.sldprt|@Default", "bolt.sldprt|@Long", "plate.sldprt|", "plate.sldprt|@Default" },
                rows.Select(r => r.File.FileName + "|" + r.Scope.Key));
            var bolt = rows.First(r => r.File.FileName == "bolt.sldprt");
            // Qty 3 is the two Default instances plus the Long one; bolt sits on level "1" below
            // top.
            Assert.Equal((3.0, "1"), (bolt.File.Qty, bolt.File.LevelNo));
            // A row key joins SwDocs.Key of the path, a bar and the scope key.
            Assert.Equal("50", rows.Single(r => r.Key == SwDocs.Key(P("bolt.sldprt")) + "|@Long").Values["Length"].Raw);

            // Several rows share one PsFile per path; Apply looks files up by path, so one entry
            // per path is kept, ignoring letter case.
            var files = rows.Select(r => r.File).GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // One file-level set, one configuration delete and one typed set on a property the
            // plate did not have before.
            PsEngine.Apply(new List<PsChange>
            {
                new PsChange { Path = P("bolt.sldprt"), Scope = PropScope.FileScope, Property = "Description", Value = "Hex bolt", Kind = PsChangeKind.Set },
                new PsChange { Path = P("bolt.sldprt"), Scope = PropScope.Config("Long"), Property = "Length", Kind = PsChangeKind.Delete },
                new PsChange { Path = P("plate.sldprt"), Scope = PropScope.Config("Default"), Property = "Thickness", Value = "4", Kind = PsChangeKind.Set,
                               Type = SwProps.TypeFromName("Number") },
            }, files, _p, ctx);

            // OnDisk below proves Apply also saved each touched file.
            Assert.Equal(0, ctx.Count(ResultStatus.Error));
            Assert.Equal("Hex bolt", OnDisk(P("bolt.sldprt"), "Description"));
            Assert.Null(OnDisk(P("bolt.sldprt"), "Length", "Long"));
            Assert.Equal("4", OnDisk(P("plate.sldprt"), "Thickness", "Default"));
        }

        [Fact]
        public void Batch_RunsEveryOperationOverAFolder()
        {
            // Both parts carry Stock Code; b alone will also carry Finish.
            var files = SavedParts(("a.sldprt", "A1"), ("b.sldprt", "B1"));
            // b was closed by SavedParts, so it is reopened, given Finish, saved and closed again
            // to leave only its disk copy.
            Set(_app.FindOrLoad(P("b.sldprt")), "Finish", "Galvanised");
            SwDocs.Save(_app.Find(P("b.sldprt")), out _); _app.CloseDoc(P("b.sldprt"));
            // One line of each kind: DELETE names a property no file has, and RENAME moves Stock
            // Code to PartNo.
            var ops = PsTools.ParseOps("SET Code={FileName}-{Config}\nSETIFEMPTY Finish=Painted\nDELETE Nothing\nRENAME Stock Code>PartNo", out string err);
            Assert.Null(err);

            var ctx = new JobContext();
            // Scope "Both" runs every operation on the file scope and on each configuration.
            PsTools.RunBatch(files, ops, "Both", _p, ctx);

            // One Ok line per file, not per operation.
            Assert.Equal(2, ctx.Count(ResultStatus.Ok));
            // At file scope {Config} renders empty, giving "a-"; on Default it gives "a-Default".
            Assert.Equal(("a-", "a-Default"), (OnDisk(P("a.sldprt"), "Code"), OnDisk(P("a.sldprt"), "Code", "Default")));
            // SETIFEMPTY fills a's missing Finish but leaves b's existing value.
            Assert.Equal(("Painted", "Galvanised"), (OnDisk(P("a.sldprt"), "Finish"), OnDisk(P("b.sldprt"), "Finish")));
            // The rename carries B1 over and removes the old name.
            Assert.Equal(("B1", null), (OnDisk(P("b.sldprt"), "PartNo"), OnDisk(P("b.sldprt"), "Stock Code")));

            // Runs on the file scope only, renaming to the same name in different letter case.
            PsTools.RunBatch(files, PsTools.ParseOps("RENAME PartNo>PARTNO", out _), "File", _p, ctx);
            Assert.Equal("B1", OnDisk(P("b.sldprt"), "PARTNO"));                         // a rename in letter case keeps the value
        }

        [Fact]
        public void CleanQty_DeletesAllButKept_WritesQuantitiesPerConfig_AndAutoRules()
        {
            var top = Assembly();
            // Scope "Both" makes the rule write the file scope and each configuration of every
            // touched file.
            _p.AutoProps.Add(new PsAutoProp { Name = "PartNo", Template = "{FileName}", Scope = "Both" });
            var ctx = new JobContext();
            var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Keeps only Description; touched collects the files the clean changed, which then
            // feed ApplyAutoProps.
            PsTools.Clean(top, true, new HashSet<string>(new[] { "Description" }, StringComparer.OrdinalIgnoreCase), true, false, _p, touched, ctx);
            // Multiplier 2: bolt gets 6 at file level (3 instances × 2), 4 on Default (2 × 2) and
            // 2 on Long (1 × 2).
            PsTools.WriteQuantitiesForFlow(top, _p, "Qty", 2, true, true, false, ctx);
            // Runs after the clean, so the rule's PartNo is not deleted again.
            PsTools.ApplyAutoProps(touched.ToList(), _p, ctx);

            Assert.Equal(0, ctx.Count(ResultStatus.Error));
            string bolt = P("bolt.sldprt");
            // Old (file level) and Length (Long only) are both gone; Description survived as kept.
            Assert.Equal(("Bolt", null, null), (OnDisk(bolt, "Description"), OnDisk(bolt, "Old"), OnDisk(bolt, "Length", "Long")));
            Assert.Equal(("6", "4", "2"), (OnDisk(bolt, "Qty"), OnDisk(bolt, "Qty", "Default"), OnDisk(bolt, "Qty", "Long")));
            // plate has one instance × 2; the suppressed cover is written 0 rather than skipped;
            // top itself gets the multiplier 2.
            Assert.Equal(("2", "0", "2"), (OnDisk(P("plate.sldprt"), "Qty"), OnDisk(P("cover.sldprt"), "Qty"), OnDisk(P("top.sldasm"), "Qty")));
            Assert.Equal(("bolt", "bolt"), (OnDisk(bolt, "PartNo"), OnDisk(bolt, "PartNo", "Long")));
        }

        [Fact]
        public void Card_StarterFieldsFillTheirDefaults()
        {
            // the card is a WPF panel: its defaults come from the profile's card fields through PsEngine.Render
            var file = new PsFile { Path = P("c.sldprt") };
            // Only fields with a non-empty default template; Render gets no property lookup (n =>
            // null) and sequence 1.
            var defaults = _p.CardFields.Where(f => f.DefaultTemplate.Length > 0)
                .ToDictionary(f => f.Name, f => PsEngine.Render(f.DefaultTemplate, file, PropScope.FileScope, n => null, 1));
            // The starter profile has exactly two such fields, and the date depends on the clock,
            // so the test could fail if run across midnight.
            Assert.Equal(new Dictionary<string, string> { ["DrawnBy"] = Environment.UserName, ["Date"] = DateTime.Now.ToString("dd.MM.yyyy") }, defaults);
        }

        [Fact]
        public void Mapping_DryRunOnlyLists_ThenReplacesMappedValues()
        {
            // b's ZZ has no entry in the map, which the warning check at the end relies on.
            var files = SavedParts(("a.sldprt", "OLD-1"), ("b.sldprt", "ZZ"));
            // A header row Old;New, with the columns picked by name below.
            File.WriteAllText(P("map.csv"), "Old;New\nOLD-1;NEW-1\n");
            var map = PsTools.LoadMap(P("map.csv"), "Old", "New");

            var dry = new JobContext();
            // The two runs differ only in the fifth argument: true here lists each replacement
            // without writing.
            PsTools.RunMapping(files, map, "Stock Code", true, true, _p, dry);
            Assert.Equal("OLD-1", OnDisk(P("a.sldprt"), "Stock Code"));
            // The dry run still reports an Ok line with the old and new value.
            Assert.Contains(dry.Lines, l => l.Status == ResultStatus.Ok && l.Message == ": OLD-1 → NEW-1");

            var run = new JobContext();
            PsTools.RunMapping(files, map, "Stock Code", true, false, _p, run);
            // The mapped value is replaced, the unmapped ZZ is kept.
            Assert.Equal(("NEW-1", "ZZ"), (OnDisk(P("a.sldprt"), "Stock Code"), OnDisk(P("b.sldprt"), "Stock Code")));
            // An unmapped value gives a Warning whose Item is that value.
            Assert.Contains(run.Lines, l => l.Status == ResultStatus.Warning && l.Item == "ZZ");
        }

        [Fact]
        public void Settings_StarterProfileSavedLoadedExportedAndImported()
        {
            // The starter profile has six columns, and the first card field is the same object as
            // the first column, so editing one edits the other.
            Assert.Equal(6, _p.Columns.Count);
            Assert.Same(_p.Columns[0], _p.CardFields[0]);
            _p.QtyProperty = "Pieces";
            _p.AutoProps.Add(new PsAutoProp { Name = "PartNo", Template = "{FileName}" });
            // Each Load afterwards reads the stored profile again, so both values must have been
            // persisted.
            _p.Save();
            Assert.Equal(("Pieces", "PartNo"), (PsProfile.Load().QtyProperty, PsProfile.Load().AutoProps.Single().Name));

            SettingsStore.Export(_p, P("PropertyStudio-profile.json"));
            // Deleting the saved settings file makes Load fall back to the starter default Qty.
            File.Delete(Path.Combine(SettingsLocation.DefaultFolder(PsProfile.SettingsProduct), PsProfile.SettingsName + ".json"));
            Assert.Equal("Qty", PsProfile.Load().QtyProperty);
            // Import alone does not restore it; Save writes the imported profile back before Load
            // can see it.
            SettingsStore.Import<PsProfile>(P("PropertyStudio-profile.json")).Save();
            Assert.Equal("Pieces", PsProfile.Load().QtyProperty);
        }

        [Fact]
        public void Blocks_InTheCatalog_MapValuesAndWriteQuantities()
        {
            // Both blocks are taken from the host catalogue, so the test also checks each is
            // registered exactly once.
            var blocks = FlowBlockCatalog.All();
            var mapping = blocks.OfType<PsMappingBlock>().Single();
            var quantity = blocks.OfType<PsQuantityBlock>().Single();
            var top = Assembly();
            // Stock Code goes on top at file level and on plate's Default configuration, to see
            // the mapping reach both scopes.
            Set(top, "Stock Code", "T-1"); Set(_app.Find(P("plate.sldprt")), "Stock Code", "P-1", "Default");
            // No header and comma separated: with no column names given, the first line is data
            // too.
            File.WriteAllText(P("map.csv"), "T-1,T-2\nP-1,P-2\n");
            // Multiplier 3 applies to the quantities the quantity block writes.
            var ctx = new FlowContext { App = _app, Model = top, Job = new JobContext(), Multiplier = 3 };

            mapping.Run(ctx, new PsMappingBlock.Options { Property = "Stock Code", MapFile = P("map.csv") });
            quantity.Run(ctx, new PsQuantityBlock.Options { Property = "Qty" });

            Assert.Equal(0, ctx.Job.Count(ResultStatus.Error));
            Assert.Equal(("T-2", "P-2"), (OnDisk(P("top.sldasm"), "Stock Code"), OnDisk(P("plate.sldprt"), "Stock Code", "Default")));
            // bolt: 3 instances × 3 = 9; top itself gets the multiplier 3.
            Assert.Equal(("9", "3"), (OnDisk(P("bolt.sldprt"), "Qty"), OnDisk(P("top.sldasm"), "Qty")));

            // A part model with no App and default options; the block skips it instead of failing.
            var part = new FlowContext { Model = _app.Find(P("plate.sldprt")), Job = new JobContext() };
            quantity.Run(part, new PsQuantityBlock.Options());
            Assert.Equal(1, part.Job.Count(ResultStatus.Skipped));                      // quantities need an assembly
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void Pdm_ReadOnlyVaultFileCheckedOutAndBackIn_TheUsersOwnCheckOutLeftAlone()
        {
            var files = SavedParts(("a.sldprt", "A1"), ("b.sldprt", "B1"));
            // The vault sees the test folder, so every saved part counts as a vault file that
            // starts checked in.
            var vault = new Pdm.InMemory.PdmStandInVault("Acme", _dir);
            // Factory is global, so it is reset in the finally block to keep the vault away from
            // other tests.
            Sofa.Pdm.PdmFiles.Factory = () => vault;
            try
            {
                // Locking b beforehand marks it as already checked out by the user.
                vault.FileAt(P("b.sldprt")).LockFile(0, 0);                              // checked out by the user before
                _p.PdmCheckInAfter = true;
                var ctx = new JobContext();
                // a must be checked out to be written and, with PdmCheckInAfter, checked back in;
                // b is written in place.
                PsTools.RunBatch(files, PsTools.ParseOps("SET X=1", out _), "File", _p, ctx);

                Assert.Equal(("1", "1"), (OnDisk(P("a.sldprt"), "X"), OnDisk(P("b.sldprt"), "X")));
                // Checking a back in after the write raises its version to 2.
                Assert.Equal((false, 2), (vault.FileAt(P("a.sldprt")).IsLocked, vault.FileAt(P("a.sldprt")).CurrentVersion));
                // The user's own check-out on b is left as it was.
                Assert.True(vault.FileAt(P("b.sldprt")).IsLocked);

                // DELETE of a missing property writes nothing, yet a was checked out for the run.
                PsTools.RunBatch(new List<string> { P("a.sldprt") }, PsTools.ParseOps("DELETE Nothing", out _), "File", _p, ctx);
                Assert.False(vault.FileAt(P("a.sldprt")).IsLocked);                     // checked out, nothing written: back in
            }
            finally { Sofa.Pdm.PdmFiles.Factory = null; }
        }

        [Fact]
        public void BatchParser_ReadsTheFourOperations_AndReportsBadLines()
        {
            // Comment and blank lines are skipped and keywords ignore letter case; names are
            // trimmed, but the split is at the first "=" and the SET value keeps its leading
            // space.
            var ops = PsTools.ParseOps("# comment\n\nset A = {FileName}\nSETIFEMPTY B=x=y\nDELETE C\nRENAME D > E\n", out string err);
            Assert.Null(err);
            // DELETE carries no argument; RENAME trims both sides of ">".
            Assert.Equal(new[] { ("SET", "A", " {FileName}"), ("SETIFEMPTY", "B", "x=y"), ("DELETE", "C", null), ("RENAME", "D", "E") },
                ops.Select(o => (o.Kind, o.Name, o.Arg)));

            Assert.Null(PsTools.ParseOps("SET A=1\nMOVE X", out err));
            Assert.Equal(Sofa.Core.Localization.L.F("PS.Batch.ParseError", 2, "MOVE X"), err);
            // A SET without a name is also rejected.
            Assert.Null(PsTools.ParseOps("SET =1", out err));
            Assert.NotNull(err);
            // A text with only comments parses to an empty list, not null, but still sets the
            // no-operations message.
            Assert.Empty(PsTools.ParseOps("# nothing", out err));
            Assert.Equal(Sofa.Core.Localization.L.T("PS.Batch.NoOps"), err);
        }

        [Fact]
        public void Template_RendersFileScopeAndPropertyTokens()
        {
            // A file with level and quantity set directly, no model behind it.
            var file = new PsFile { Path = P("frame.sldasm"), LevelNo = "1.2", Qty = 2.5 };
            // The property lookup answers only Mat; the last argument 7 is the sequence number.
            string R(string t, PropScope s) => PsEngine.Render(t, file, s, n => n == "Mat" ? "S235" : "", 7);

            // Token names ignore letter case; FileName drops the extension, Ext is upper case
            // without the dot, Folder is the parent folder's name.
            Assert.Equal("frame|frame.sldasm|SLDASM|" + Path.GetFileName(_dir), R("{FileName}|{filenameext}|{Ext}|{Folder}", PropScope.FileScope));
            // Config and Scope render empty at file scope.
            Assert.Equal("|", R("{Config}|{Scope}", PropScope.FileScope));
            Assert.Equal("Long|Long|1.2", R("{Config}|{Scope}|{LevelNo}", PropScope.Config("Long")));
            // Seq takes a format, so 7 with 000 gives 007; Qty uses the localisation culture.
            Assert.Equal("007-S235-" + 2.5.ToString(Sofa.Core.Localization.L.Culture), R("{Seq:000}-{Prop:Mat}-{Qty}", PropScope.FileScope));
            // An unknown token is left in the text as written.
            Assert.Equal("{Unknown}", R("{Unknown}", PropScope.FileScope));
            // A file with no quantity renders Qty as empty, and the sequence argument can be left
            // out.
            Assert.Equal("", PsEngine.Render("{Qty}", new PsFile { Path = P("x.sldprt") }, PropScope.FileScope, n => ""));
        }

        [Fact]
        public void Scopes_FileConfigOrBoth()
        {
            var part = Part("s.sldprt", "Default", "Long");
            using (var doc = new SwPropDocument(part))
            {
                // A null scope name means the file scope only, whose key is empty.
                Assert.Equal(new[] { "" }, PsTools.TargetScopes(doc, null).Select(s => s.Key));
                Assert.Equal(new[] { "@Default", "@Long" }, PsTools.TargetScopes(doc, "Config").Select(s => s.Key));
                // The scope name ignores letter case; file scope comes before the configurations.
                Assert.Equal(new[] { "", "@Default", "@Long" }, PsTools.TargetScopes(doc, "both").Select(s => s.Key));
            }
        }

        [Fact]
        public void MapLoader_FirstTwoColumnsOrNamedHeaders_FirstKeyWins()
        {
            // Values are trimmed; k1 repeats K1 in a different case and is dropped because the
            // first key wins; K3 keeps an empty value.
            File.WriteAllText(P("m.csv"), "K1 ; V1\nk1;V2\nK3;\n");
            // Blank column names mean the first two columns and no header row, so K1 is read as
            // data.
            Assert.Equal(new Dictionary<string, string> { ["K1"] = "V1", ["K3"] = "" }, PsTools.LoadMap(P("m.csv"), "", " "));

            File.WriteAllText(P("h.csv"), "Note;Code;New\nx;A;B\n");
            // Header names match regardless of letter case, and a column before the named ones is
            // ignored.
            Assert.Equal(new Dictionary<string, string> { ["A"] = "B" }, PsTools.LoadMap(P("h.csv"), "code", "NEW"));
            // A named column that the header lacks throws instead of returning an empty map.
            Assert.Throws<InvalidOperationException>(() => PsTools.LoadMap(P("h.csv"), "Code", "Missing"));
        }
    }
}
