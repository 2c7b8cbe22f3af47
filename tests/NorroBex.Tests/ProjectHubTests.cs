/*
 * Runs ProjectHub's vault jobs and its pure rules against a PdmStandInVault built fresh in a temp
 * root for each test. The constructor writes the files, a .references table of parent, child,
 * quantity and configuration, folder card variables for two projects and the hub settings. It then
 * installs the vault as PdmFiles.Factory, which makes the static PdmFiles calls reach it; Dispose
 * removes the factory and the folder. The job tests call PhVault, PdmFolders, PdmRefs, PdmFiles,
 * PhProjects and PhPublisher as the task pane does, and use the in-memory SwApp to open, insert
 * and save. The rule tests check output state, naming, project merging, command-line arguments and
 * access resolution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EPDM.Interop.epdm;
using Pdm.InMemory;
using SolidWorks.InMemory;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Licensing;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.ProjectHub;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>ProjectHub on the stand-in vault: each job as the task pane runs it (behind PhLicense), then the rules.
    /// The vault: Projects/P-001 Pump (Pump.sldasm with Frame ×2, Bolt ×4, Washer 2+3, Library/Nut; Frame with Bolt ×2;
    /// drawings Pump.slddrw and Parts/Bolt.slddrw), Projects/P-002 Valve, Projects/Archive (no card).</summary>
    [Collection("Pdm")]
    public class ProjectHubTests : IDisposable
    {
        /// <summary>
        /// A unique root per instance keeps tests from seeing each other's vault files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "phvault-" + Guid.NewGuid().ToString("N"));
        private readonly string _pump, _bolt, _washer;
        private readonly PdmStandInVault _vault;

        public ProjectHubTests()
        {
            _pump = Path.Combine(_root, "Projects", "P-001 Pump");
            _bolt = Path.Combine(_pump, "Parts", "Bolt.sldprt");
            _washer = Path.Combine(_pump, "Parts", "Washer.sldprt");
            // Each file's content is its own relative path, which later lets a test prove that
            // GetLatest restored the vault copy. The ".." entries place P-002 Valve and Archive
            // beside P-001 under Projects, and Library at the root.
            foreach (var f in new[] { "Pump.sldasm", "Pump.slddrw", "Frame.sldasm", "Parts/Bolt.sldprt", "Parts/Bolt.slddrw", "Parts/Washer.sldprt",
                                      "Parts/P-001-001.sldprt", "Parts/P-001-007.sldprt", "../P-002 Valve/Valve.sldasm", "../Archive/old.txt", "../../Library/Nut.sldprt" })
            {
                var path = Path.GetFullPath(Path.Combine(_pump, f));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f);
            }
            // Builds vault-relative paths of files in the P-001 project, the form the .references
            // lines use.
            string P(string f) => Path.Combine("Projects", "P-001 Pump", f);
            // Each line holds parent, child, quantity and configuration, separated by tabs. Washer
            // appears twice, with 2 and then 3, and drawings reference their model with an empty
            // configuration.
            File.WriteAllLines(Path.Combine(_root, ".references"), new[]
            {
                P("Pump.sldasm") + "\t" + P("Frame.sldasm") + "\t2\tDefault", P("Pump.sldasm") + "\t" + P("Parts/Bolt.sldprt") + "\t4\tDefault",
                P("Pump.sldasm") + "\t" + P("Parts/Washer.sldprt") + "\t2\tDefault", P("Pump.sldasm") + "\t" + P("Parts/Washer.sldprt") + "\t3\tDefault",
                P("Pump.sldasm") + "\tLibrary/Nut.sldprt\t1\tDefault", P("Frame.sldasm") + "\t" + P("Parts/Bolt.sldprt") + "\t2\tDefault",
                P("Pump.slddrw") + "\t" + P("Pump.sldasm") + "\t1\t", P("Parts/Bolt.slddrw") + "\t" + P("Parts/Bolt.sldprt") + "\t1\t",
            });
            _vault = new PdmStandInVault("Acme", _root);
            // Card variables on a folder make it a project; Archive gets none, so it is never
            // listed.
            Card(_pump, "Code", "P-001"); Card(_pump, "Name", "Pump"); Card(_pump, "Customer", "ACME");
            // The main assembly is stored vault-relative and comes back from PhProjects.List as a
            // full local path.
            Card(_pump, "MainAssembly", P("Pump.sldasm"));
            Card(Path.Combine(_root, "Projects", "P-002 Valve"), "Code", "P-002"); Card(Path.Combine(_root, "Projects", "P-002 Valve"), "Name", "Valve");
            // Default settings with ProjectRoot set to "Projects", saved into the vault itself
            // through PhVaultSettings.
            var settings = PhSettings.Normalize(null);
            settings.ProjectRoot = "Projects";
            settings.Save(new PhVaultSettings(_vault));
            // From here on, every static PdmFiles call works against this vault.
            PdmFiles.Factory = () => _vault;
        }

        public void Dispose()
        {
            PdmFiles.Factory = null;
            // Attributes are reset first so that a read-only file cannot make Directory.Delete
            // fail.
            foreach (var f in Directory.GetFiles(_root, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// SetVar takes the value by ref, as the interface requires, which is why it arrives as an
        /// object parameter.
        /// </summary>
        private void Card(string folder, string variable, object value)
            => ((IEdmEnumeratorVariable5)_vault.GetFolderFromPath(folder)).SetVar(variable, "", ref value);

        private IEdmFolder5 Folder(string path) => _vault.GetFolderFromPath(path);

        private PhVaultItem Describe(string path)
        {
            // Resolves the path to its vault file and folder; Describe needs that folder's id.
            var f = PhVault.FileFromPath(_vault, path, out IEdmFolder5 folder);
            return PhVault.Describe(f, folder.ID);
        }

        private PhContext Context() => new PhContext(PhVault.Connect("Acme", 0));

        private static void Delete(string path) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }

        // ---------- jobs

        [Fact]
        public void Connect_FindsTheViewAndLogsIn_WhileTheLicenceRefusesThePanel()
        {
            // The one view is found before anyone logs in; Connect then logs in to it.
            var view = Assert.Single(PhVault.Views());
            Assert.Equal(("Acme", false), (view.Name, view.LoggedIn));
            var v = PhVault.Connect(view.Name, 0);
            Assert.True(v.IsLoggedIn);

            // With no licence the state is None and the message names ProjectHub, which keeps the
            // panel closed.
            var licence = PhLicense.Check(v, "1.0");
            Assert.False(licence.Enabled);
            Assert.Equal(LicenseState.None, licence.State);
            Assert.Contains("ProjectHub", licence.Message);

            var ctx = new PhContext(v);   // what the panel builds once the licence lets it through
            // The vault's user may view but is not an admin.
            Assert.Equal(("engineer", true, false), (ctx.UserName, ctx.Access.CanView, ctx.Access.IsAdmin));
            // An unknown view name raises a COMException.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => PhVault.Connect("Other", 0));
        }

        [Fact]
        public void Projects_AreTheCardFolders_FilteredAndRefreshedWhenSetActive()
        {
            var ctx = Context();
            var all = PhProjects.List(ctx);
            // Only card folders under Projects are listed, each shown as "Code - Name".
            Assert.Equal(new[] { "P-001 - Pump", "P-002 - Valve" }, all.Select(p => p.DisplayName));
            var pump = all[0];
            Assert.Equal(Path.Combine(_pump, "Pump.sldasm"), pump.MainAssemblyPath);
            // Matches also searches the customer field, ignoring case.
            Assert.Equal(new[] { "P-001 - Pump" }, all.Where(p => p.Matches("acme")).Select(p => p.DisplayName));

            Card(_pump, "Name", "Pump II");
            // Refresh returns a new project read from the changed card and leaves the passed
            // object unchanged; Load by folder id reads the card as it is now.
            Assert.Equal("P-001 - Pump II", PhProjects.Refresh(ctx, pump).DisplayName);
            Assert.Equal("P-001 - Pump", pump.DisplayName);
            Assert.Equal("P-001 - Pump II", PhProjects.Load(ctx, pump.FolderId).DisplayName);
        }

        [Fact]
        public void Tree_ShowsSubfoldersAndFiles_WithVersionStateAndLocalCopy()
        {
            var folder = Folder(_pump);
            Assert.Equal(new[] { "Parts" }, PdmFolders.SubFolders(folder).Select(f => f.Name));
            // A non-recursive listing shows only the project's top-level files, and Parts is the
            // only subfolder.
            var items = PdmFolders.Files(folder, false).Select(f => PhVault.Describe(f, folder.ID)).ToList();
            Assert.Equal(new[] { "Frame.sldasm", "Pump.sldasm", "Pump.slddrw" }, items.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
            var asm = items.Single(i => i.Name == "Pump.sldasm");
            // A newly added file is at version 1 with local copy 1, in the state "Work in
            // progress", and not checked out.
            Assert.Equal((Path.Combine(_pump, "Pump.sldasm"), 1, 1, "Work in progress", (string)null), (asm.Path, asm.Version, asm.LocalVersion, asm.State, asm.CheckedOutBy));
        }

        [Fact]
        public void Search_FindsNamesLikeTheText_UnderTheProjectOnly()
        {
            int fid = Folder(_pump).ID;
            // The % wildcards find both Bolt files in Parts when subfolders are searched. Nut lies
            // outside the project, and without recursion nothing under Parts is found.
            Assert.Equal(new[] { "Bolt.slddrw", "Bolt.sldprt" }, PhVault.Search(_vault, fid, "%bolt%", true).Select(h => h.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Empty(PhVault.Search(_vault, fid, "%nut%", true));
            Assert.Empty(PhVault.Search(_vault, fid, "%bolt%", false));
        }

        [Fact]
        public void Open_FetchesAMissingLocalCopyWithItsReferences_ThenSolidWorksOpensIt()
        {
            var asmPath = Path.Combine(_pump, "Pump.sldasm");
            Delete(asmPath); Delete(_bolt);
            var it = Describe(asmPath);
            // With its local copy deleted, the file reports local version 0.
            Assert.Equal(0, it.LocalVersion);
            // Passing true also fetches the references, which is why the deleted Bolt part comes
            // back together with the assembly.
            PhVault.GetLatest(_vault.FileAt(asmPath), it.FolderId, true, 0);
            Assert.True(File.Exists(asmPath) && File.Exists(_bolt));
            Assert.Equal(1, Describe(_bolt).LocalVersion);

            int err = 0, warn = 0;
            // The file type is taken from the extension, and the restored file opens as an
            // assembly.
            var doc = new SwApp().OpenDoc6(asmPath, (int)SwDocs.TypeFromPath(asmPath), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
            Assert.Equal(swDocumentTypes_e.swDocASSEMBLY, (swDocumentTypes_e)doc.GetType());
        }

        [Fact]
        public void Insert_PutsThePartIntoTheActiveAssembly()
        {
            var app = new SwApp();
            var asm = app.NewAssembly(Path.Combine(_pump, "Pump.sldasm"));
            // Only parts and assemblies may be inserted; a drawing's kind is refused, as the last
            // assertion shows.
            Assert.Contains(PhBomNode.KindOf(_bolt), new[] { PhFileKind.Part, PhFileKind.Assembly });
            int err = 0, warn = 0;
            app.OpenDoc6(_bolt, (int)SwDocs.TypeFromPath(_bolt), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
            var comp = ((IAssemblyDoc)asm).AddComponent5(_bolt, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig, "", false, "", 0, 0, 0);
            Assert.NotNull(comp);
            Assert.Equal(PhFileKind.Drawing, PhBomNode.KindOf(Path.Combine(_pump, "Pump.slddrw")));   // refused by the panel
        }

        [Fact]
        public void Drawing_ComesFromTheVaultReferences_ElseFromTheSameName()
        {
            var bolt = _vault.FileAt(_bolt);
            // Bolt.slddrw references Bolt.sldprt in the .references table, so the lookup finds it
            // through references.
            Assert.Equal("Bolt.slddrw", Assert.Single(PdmRefs.Drawings(bolt, Folder(Path.GetDirectoryName(_bolt)).ID)).Name);

            var frame = Path.Combine(_pump, "Frame.sldasm");
            // Frame has no drawing referencing it and no drawing of the same name.
            Assert.Empty(PdmRefs.Drawings(_vault.FileAt(frame), Folder(_pump).ID));
            Assert.Null(PhVault.FileFromPath(_vault, Path.ChangeExtension(frame, ".slddrw"), out _));
            File.WriteAllText(Path.Combine(_root, "Frame.slddrw"), "drawing");
            // AddFile brings the drawing written at the root into the project folder, after which
            // the same-name path resolves there.
            Folder(_pump).AddFile(0, Path.Combine(_root, "Frame.slddrw"), "", 0);
            Assert.NotNull(PhVault.FileFromPath(_vault, Path.ChangeExtension(frame, ".slddrw"), out IEdmFolder5 folder));
            Assert.Equal(Folder(_pump).ID, folder.ID);
        }

        [Fact]
        public void CheckOutAndIn_LockTheFile_AndMakeANewVersion()
        {
            // Checking out locks the file for the vault's user; the out error text doubles as the
            // assertion message.
            Assert.True(PdmFiles.CheckOut(_bolt, out string err), err);
            Assert.True(PdmFiles.IsCheckedOutByMe(_bolt));
            Assert.Equal("engineer", Describe(_bolt).CheckedOutBy);
            File.WriteAllText(_bolt, "longer bolt");
            // Checking in the changed content creates version 2 and updates the local copy to 2.
            // It also releases the lock and records a date for version 2.
            Assert.True(PdmFiles.CheckIn(_bolt, "longer", out err), err);
            var it = Describe(_bolt);
            Assert.Equal((2, 2, (string)null), (it.Version, it.LocalVersion, it.CheckedOutBy));
            Assert.NotNull(PhVault.VersionDate(_vault.FileAt(_bolt), 2));

            // A path outside the vault gives the error code NotInVault.
            Assert.False(PdmFiles.CheckIn(Path.Combine(Path.GetTempPath(), "elsewhere.sldprt"), "", out err));
            Assert.Equal("NotInVault", err);
        }

        [Fact]
        public void GetLatest_OverAFolder_SkipsOwnCheckOuts_AndFetchesTheRest()
        {
            Assert.True(PdmFiles.CheckOut(_washer, out _));
            File.WriteAllText(_washer, "mine");
            Delete(_bolt);

            var job = new JobContext();
            int done = 0;
            // The recursive listing holds 8 files: Pump asm and drw, Frame, Bolt prt and drw,
            // Washer, P-001-001 and P-001-007. The checked-out Washer is skipped, leaving 7
            // fetched.
            foreach (var f in PdmFolders.Files(Folder(_pump), true).ToList())   // as the panel's job does
            {
                var pos = f.GetFirstFolderPosition();
                // A file's first folder supplies the id needed to get its local path.
                int fid = f.GetNextFolder(pos).ID;
                if (f.IsLocked && PdmFiles.IsCheckedOutByMe(f.GetLocalPath(fid))) { job.Skip(f.Name, "mine"); continue; }
                PhVault.GetLatest(f, fid, false, 0);
                done++;
            }
            Assert.Equal((7, 1), (done, job.Count(ResultStatus.Skipped)));
            // Bolt's deleted copy returns with its vault content, while the local edit to the
            // checked-out Washer is kept.
            Assert.Equal("Parts/Bolt.sldprt", File.ReadAllText(_bolt));
            Assert.Equal("mine", File.ReadAllText(_washer));
        }

        [Fact]
        public void WhereUsed_ListsEveryParentOfTheFile()
        {
            // Distinct keeps one entry per parent path. Bolt is used by Pump directly, by Frame
            // and by its own drawing.
            var parents = PdmRefs.Parents(_vault.FileAt(_bolt), Folder(Path.GetDirectoryName(_bolt)).ID).Select(p => p.FoundPath).Distinct().ToList();
            Assert.Equal(new[] { "Bolt.slddrw", "Frame.sldasm", "Pump.sldasm" }, parents.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Nothing references the top drawing, so it has no parents.
            Assert.Empty(PdmRefs.Parents(_vault.FileAt(Path.Combine(_pump, "Pump.slddrw")), Folder(_pump).ID));
        }

        [Fact]
        public void NewFile_TakesTheNextNumber_AndTheSavedDocumentGoesIntoTheVault()
        {
            var project = PhProjects.List(Context())[0];
            var parts = Path.Combine(project.FolderPath, "Parts");
            // Parts already holds P-001-001 and P-001-007, so the sequence continues after the
            // highest number, giving 008.
            var name = PhNaming.Next("{Code}-{Seq:000}", project, Directory.GetFiles(parts).Select(Path.GetFileNameWithoutExtension));
            Assert.Equal("P-001-008", name);

            // The folder is created in the vault and on disk; asking again returns the very same
            // folder object.
            var spare = PhPublisher.EnsureFolder(_vault, Path.Combine(parts, "Spare"), 0);
            Assert.True(Directory.Exists(spare.LocalPath));
            Assert.Same(spare, PhPublisher.EnsureFolder(_vault, Path.Combine(parts, "Spare"), 0));

            var template = Path.Combine(_root, "part.prtdot");
            File.WriteAllText(template, "template");
            // The new document comes from a template file written just before.
            var model = (IModelDoc2)new SwApp().NewDocument(template, 0, 0, 0);
            SwProps.Set(SwProps.Manager(model, PropScope.FileScope), "Description", "Spacer", (int)swCustomInfoType_e.swCustomInfoText);
            var path = Path.Combine(spare.LocalPath, name + ".SLDPRT");
            int err = 0, warn = 0;
            Assert.True(model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref err, ref warn));
            // Adding the saved file puts it into the vault as version 1.
            spare.AddFile(0, path, "", 0);
            Assert.Equal(1, Describe(path).Version);
        }

        [Fact]
        public void QuickBom_WalksTheReferences_WithQuantitiesPerParentAndTheDrawings()
        {
            var ctx = Context();
            object description = "M8 bolt";
            // The Description is set on Bolt under the "@" configuration name, and the scanned
            // node reads it back through Value.
            _vault.FileAt(_bolt).GetEnumeratorVariable("").SetVar("Description", "@", ref description);
            // The scan starts from the first project's main assembly.
            var root = new PhBomScanner(_vault, ctx.Settings, PhProjects.List(ctx)[0], null, null, false).Build();

            Assert.Equal(("Pump.sldasm", 1), (root.Name, root.Quantity));
            PhBomNode Child(PhBomNode n, string name) => n.Children.Single(c => c.Name == name);
            // Drawings hang under the model they reference, so Pump.slddrw is a child of the root.
            Assert.Equal(PhFileKind.Drawing, Child(root, "Pump.slddrw").Kind);
            Assert.Equal((2, "Default"), (Child(root, "Frame.sldasm").Quantity, Child(root, "Frame.sldasm").Configuration));
            // Quantities are per parent and not multiplied through the tree: 2 bolts under Frame
            // and 4 directly under Pump.
            Assert.Equal(2, Child(Child(root, "Frame.sldasm"), "Bolt.sldprt").Quantity);
            Assert.Equal(4, Child(root, "Bolt.sldprt").Quantity);
            Assert.Equal(5, Child(root, "Washer.sldprt").Quantity);   // two references of one file, one line
            Assert.Equal("M8 bolt", Child(root, "Bolt.sldprt").Value("Description"));
            Assert.Equal("Bolt.slddrw", Assert.Single(Child(root, "Bolt.sldprt").Children).Name);
            Assert.Equal(7, PhBomNode.Flatten(root).Count);
        }

        [Fact]
        public void Dashboard_StartsTheProgramWithVaultAndFolder_OrIsReportedMissing()
        {
            var asm = typeof(ProjectHubTests).Assembly;
            // The program is not in the given folder, so Launch reports it missing.
            Assert.False(PhLauncher.Launch(Path.Combine(_root, "none"), new PhArgs { Vault = "Acme" }, asm));

            var exe = Path.Combine(_root, "bin", PhLauncher.ExeName);
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The program is a shell script that writes its arguments to args.txt next to itself;
            // chmod makes it executable.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            Assert.True(PhLauncher.Launch(Path.GetDirectoryName(exe), new PhArgs { Vault = "Acme", FolderId = Folder(_pump).ID }, asm));
            var args = Path.Combine(_root, "bin", "args.txt");
            // Launch does not wait for the program, so the test polls up to 50 times 100 ms, about
            // 5 s, for the file.
            for (int i = 0; i < 50 && !File.Exists(args); i++) Thread.Sleep(100);
            Assert.Equal("--vault Acme --folderId " + Folder(_pump).ID, File.ReadAllText(args).Trim());
        }

        // ---------- rules

        [Fact]
        public void OutputRules_CurrentStaleOrMissing_AndWhichCandidateCounts()
        {
            var at = new DateTime(2026, 5, 1, 12, 0, 0);
            // No candidate at all means the output is Missing.
            Assert.Equal(PhOutputState.Missing, PhOutputRules.Evaluate(null, 3, at));
            // A linked candidate is Current only when the source version it refers to equals the
            // given version, 3.
            Assert.Equal(PhOutputState.Stale, PhOutputRules.Evaluate(new PhOutputCandidate { Linked = true, SourceVersionRef = 2 }, 3, at));
            Assert.Equal(PhOutputState.Current, PhOutputRules.Evaluate(new PhOutputCandidate { Linked = true, SourceVersionRef = 3 }, 3, at));
            // An unlinked candidate is judged by its date against the time given, allowing a 60 s
            // gap: 30 s earlier is Current and 5 minutes earlier is Stale.
            Assert.Equal(PhOutputState.Current, PhOutputRules.Evaluate(new PhOutputCandidate { OutputDate = at.AddSeconds(-30) }, 3, at, 60));
            Assert.Equal(PhOutputState.Stale, PhOutputRules.Evaluate(new PhOutputCandidate { OutputDate = at.AddMinutes(-5) }, 3, at, 60));
            // A candidate with neither a link nor a date is Stale.
            Assert.Equal(PhOutputState.Stale, PhOutputRules.Evaluate(new PhOutputCandidate(), 3, at));

            var old = new PhOutputCandidate { Linked = true, SourceVersionRef = 1 };
            var newest = new PhOutputCandidate { Linked = true, SourceVersionRef = 4 };
            var byName = new PhOutputCandidate();
            // ReferenceThenName takes the linked candidate with the highest source version and
            // falls back to the name match when there is none. NameOnly ignores linked candidates,
            // and ReferenceOnly with none yields null.
            Assert.Same(newest, PhOutputRules.Choose(PhOutputMatch.ReferenceThenName, new[] { old, newest }, byName));
            Assert.Same(byName, PhOutputRules.Choose(PhOutputMatch.ReferenceThenName, new PhOutputCandidate[0], byName));
            Assert.Same(byName, PhOutputRules.Choose(PhOutputMatch.NameOnly, new[] { newest }, byName));
            Assert.Null(PhOutputRules.Choose(PhOutputMatch.ReferenceOnly, new PhOutputCandidate[0], byName));

            // A trailing separator is optional, and P-0012 does not count as inside P-001.
            Assert.True(PhOutputRules.IsInFolder(@"C:\Vault\P-001\a.sldprt", @"C:\Vault\P-001\"));
            Assert.False(PhOutputRules.IsInFolder(@"C:\Vault\P-0012\a.sldprt", @"C:\Vault\P-001"));
        }

        [Fact]
        public void Naming_TakesTheNextFreeSequence_AndKeepsUnknownTokens()
        {
            var p = new PhProject { Code = "P-001", Name = "Pump" };
            // Only names with the rendered prefix count, so P-002-009 and "other" are ignored and
            // 007 is followed by 008.
            Assert.Equal("P-001-008", PhNaming.Next("{Code}-{Seq:000}", p, new[] { "P-001-001", "P-001-007", "P-002-009", "other" }));
            Assert.Equal("P-001-001", PhNaming.Next("{Code}-{Seq:000}", p, new string[0]));
            // With no matches the last argument becomes the number, and {Seq} without a format
            // adds no padding.
            Assert.Equal("P-001-5", PhNaming.Next("{Code}-{Seq}", p, new string[0], 5));
            Assert.Equal("P-001 - Pump", PhNaming.FolderName(null, p));
            // Unknown tokens stay in the text as written.
            Assert.Equal("P-001 {Unknown}", PhNaming.Render("{Code} {Unknown}", p));
        }

        [Fact]
        public void Projects_MatchTheFilter_AndMergeOnlyFilledChangedCardFields()
        {
            var p = new PhProject { Code = "P-001", Name = "Pump", Customer = "ACME", FolderPath = @"C:\V\P-001 Pump" };
            // The filter is trimmed and compared without regard to case, and an empty filter
            // matches every project.
            Assert.True(p.Matches("  acme ") && p.Matches("pump") && p.Matches(""));
            Assert.False(p.Matches("valve"));

            var card = new PhProject { Name = "Pump II", Customer = "", MainAssemblyFileId = 7, MainAssemblyPath = @"C:\V\P-001 Pump\Pump.sldasm" };
            // Merge copies only filled fields that differ. Name changes and the file id 7 is
            // copied, but the empty Customer keeps ACME; a second merge changes nothing and
            // returns false.
            Assert.True(PhProject.Merge(p, card));
            Assert.Equal(("Pump II", "ACME", 7), (p.Name, p.Customer, p.MainAssemblyFileId));
            Assert.False(PhProject.Merge(p, card));
        }

        [Fact]
        public void DashboardArguments_RoundTripThroughTheCommandLine()
        {
            var a = new PhArgs { Vault = "My \"Vault\" 1", FolderId = 12, Settings = true };
            // The vault name is quoted, with its inner quotes escaped by backslashes.
            Assert.Equal("--vault \"My \\\"Vault\\\" 1\" --folderId 12 --settings", a.ToCommandLine());
            // Parse accepts a "/" prefix and any letter case for option names.
            var back = PhArgs.Parse(new[] { "--vault", "My \"Vault\" 1", "/FOLDERID", "12", "--settings" });
            Assert.Equal((a.Vault, 12, true), (back.Vault, back.FolderId, back.Settings));
            // A negative folder id is read as 0.
            Assert.Equal(0, PhArgs.Parse(new[] { "--folderId", "-3" }).FolderId);
        }

        [Fact]
        public void WithoutAPdmClient_NoVaultViewsAndNoFileIsInAVault()
        {
            PdmFiles.Factory = null;   // COM activation of the PDM client fails here
            Assert.Empty(PhVault.Views());
            Assert.False(PdmFiles.IsInVault(_bolt));
            Assert.False(PdmFiles.CheckOut(_bolt, out string err));
            Assert.Equal("NotInVault", err);
        }

        [Fact]
        public void Access_ComesFromVaultAdmin_ThenUser_ThenGroup_ThenDefault_AndSettingsLiveInTheVault()
        {
            // A group role and a default role of None are saved into the vault; a new context
            // reads them back from there.
            var ctx = Context();
            var s = ctx.Settings;
            s.GroupRoles["Engineering"] = "ProjectManager";
            s.DefaultRole = "None";
            ctx.SaveSettings(s);
            var again = new PhContext(_vault);
            // The user is not yet in Engineering, so the default applies and nothing can be
            // viewed.
            Assert.Equal((PhRole.None, PhRoleSource.Default, false), (again.Access.Role, again.Access.Source, again.Access.CanView));

            _vault.AddGroup("Engineering", true);
            // Once the group is added, its mapped role applies.
            Assert.Equal((PhRole.ProjectManager, PhRoleSource.Group), (PhVault.ResolveAccess(_vault, again.Settings).Role, PhVault.ResolveAccess(_vault, again.Settings).Source));
            // A user entry keyed in upper case still matches the login and takes precedence over
            // the group.
            again.Settings.UserRoles["ENGINEER"] = "Viewer";
            Assert.Equal((PhRole.Viewer, PhRoleSource.User), (PhVault.ResolveAccess(_vault, again.Settings).Role, PhVault.ResolveAccess(_vault, again.Settings).Source));
            // Logging in as a vault admin yields the Admin role whatever the settings say.
            var admin = new PdmStandInVault("Acme", _root, "boss", true);
            Assert.Equal((PhRole.Admin, PhRoleSource.VaultAdmin), (PhVault.ResolveAccess(admin, again.Settings).Role, PhVault.ResolveAccess(admin, again.Settings).Source));
        }
    }
}
