/*
 * Exercises PackFlow against the in-memory SolidWorks that the base class prepares for each test.
 * Flows are built from catalogue block ids and round-tripped through the JSON flow file and the
 * settings library. They are run either whole through PfRunner.Run with a directly built
 * JobContext, or block by block with a hand-made FlowContext. Top builds the shared assembly and
 * the loose files beside it, and Flow gives every flow one output-folder pattern so the resulting
 * folder name is predictable. The assertions check per-step statuses, job lines and counts, and
 * the files and zip entries left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NorroBex.Host;
using NorroBex.Modules.DesignCheck;
using NorroBex.Modules.PackFlow;
using SolidWorks.InMemory;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>PackFlow: flows, their file, the runner (with a JobContext built directly) and its two blocks.</summary>
    [Collection("SolidWorks")]
    public class PackFlowTests : InMemorySolidWorksTest
    {
        public PackFlowTests()
        {
            // xUnit builds a new instance for each test, so the PackFlow strings are registered
            // before every test; the stop and licence messages asserted later are read from these
            // resources.
            L.Register(typeof(PfRunner).Assembly, "NorroBex.i18n.PackFlow");   // as PackFlowModule.Register does
        }

        /// <summary>Top (config Default, file property Project=P-42): Bolt, Plate; beside them Bolt.pdf, Plate.dxf, Other.pdf.</summary>
        private SwAssemblyDoc Top()
        {
            // Every model gets a Default configuration; the {Config} token of the shared output
            // pattern resolves to it, giving the Top_Default_P-42 folder asserted later.
            var bolt = _app.NewPart(P("Bolt.SLDPRT")); bolt.AddConfiguration("Default");
            var plate = _app.NewPart(P("Plate.SLDPRT")); plate.AddConfiguration("Default");
            var top = _app.NewAssembly(P("Top.SLDASM")); top.AddConfiguration("Default");
            top.AddComponent(bolt); top.AddComponent(plate);
            // This file-scope property feeds the {Prop:Project} token, both in output folder names
            // and in the note's file name (P-42.txt).
            SwProps.Set(SwProps.Manager(top, PropScope.FileScope), "Project", "P-42");
            // Each loose file holds its own name as content. Bolt.pdf and Plate.dxf share names
            // with components while Other.pdf does not, and the run test's zip listing shows only
            // the first two.
            foreach (var f in new[] { "Bolt.pdf", "Plate.dxf", "Other.pdf" }) File.WriteAllText(P(f), f);
            return top;
        }

        /// <summary>
        /// With no options the runner falls back to the block's own defaults, as the designer test
        /// asserts for packflow.note; stopOnError defaults to true, so a failing step ends the
        /// flow.
        /// </summary>
        private static PfStep Step(string id, object options = null, bool stopOnError = true)
            => new PfStep { BlockId = id, Options = options, StopOnError = stopOnError };

        /// <summary>
        /// For Top this pattern resolves to Top_Default_P-42 inside the model's folder.
        /// </summary>
        private static PfFlow Flow(params PfStep[] steps)
            => new PfFlow { Name = "Pack", Steps = steps.ToList(), OutputFolder = "{FileName}_{Config}_{Prop:Project}", AskMultiplier = false, OpenFolderAtEnd = false };

        private static string[] Entries(string zip)
        {
            // Entry names are sorted so the assertions do not depend on the order in which the zip
            // was written.
            using (var z = ZipFile.OpenRead(zip)) return z.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void Designer_FlowOfCatalogueBlocksSavedAndLoadedAsPackflowJson()
        {
            // Both PackFlow blocks have to be in the catalogue, because later lookups resolve
            // blocks by id with Single.
            var ids = FlowBlockCatalog.All().Select(b => b.Id).ToList();
            Assert.Contains("packflow.collect", ids);
            Assert.Contains("packflow.note", ids);

            var flow = Flow(Step("packflow.collect", new PfCollectOptions { Zip = true, Patterns = "*.pdf" }), Step("packflow.note"));
            flow.Steps[1].PauseBefore = true;
            string file = P("Pack.packflow.json");
            // Written with a UTF-8 byte order mark; File.ReadAllText with Encoding.UTF8 drops the
            // mark again, so Import receives plain JSON.
            File.WriteAllText(file, PfJson.Export(flow), new UTF8Encoding(true));

            var back = PfJson.Import(File.ReadAllText(file, Encoding.UTF8));
            // Besides the name and step count, the PauseBefore flag set on the second step must
            // survive the round trip.
            Assert.Equal(("Pack", 2, true), (back.Name, back.Steps.Count, back.Steps[1].PauseBefore));
            var collect = FlowBlockCatalog.All().Single(b => b.Id == "packflow.collect");
            // OptionsFor turns the step's saved options back into the block's own typed options
            // class.
            var opts = Assert.IsType<PfCollectOptions>(PfRunner.OptionsFor(collect, back.Steps[0]));
            Assert.Equal((true, "*.pdf"), (opts.Zip, opts.Patterns));
            Assert.IsType<PfNoteOptions>(PfRunner.OptionsFor(FlowBlockCatalog.All().Single(b => b.Id == "packflow.note"), back.Steps[1]));   // none saved: the block's defaults
            // "A" is taken and "a (2)" counts as taken once case is ignored, so the next free name
            // is "A (3)".
            Assert.Equal("A (3)", PfJson.UniqueName(new[] { "A", "a (2)" }, "A"));
        }

        [Fact]
        public void Settings_FlowLibrarySavedAndLoaded()
        {
            var s = new PfSettings { LastFlow = "Pack" };
            s.Flows.Add(new PfFlow { Name = "Pack", Steps = { new PfStep { BlockId = "packflow.collect", Options = new PfCollectOptions { SubFolder = "P" } } } });
            // A flow saved with null Steps comes back with an empty list. Find matches names
            // without regard to case, so "EMPTY" finds "Empty".
            s.Flows.Add(new PfFlow { Name = "Empty", Steps = null });
            s.Save();

            var back = PfSettings.Load();
            Assert.Equal(new[] { "Pack", "Empty" }, back.Flows.Select(f => f.Name));
            Assert.Empty(back.Find("EMPTY").Steps);
            var collect = FlowBlockCatalog.All().Single(b => b.Id == "packflow.collect");
            // LastFlow names the flow to look up, and its first step's options come back with
            // SubFolder kept.
            Assert.Equal("P", ((PfCollectOptions)PfRunner.OptionsFor(collect, back.Find(back.LastFlow).Steps[0])).SubFolder);
        }

        [Fact]
        public void Run_FlowOnModel_OutputFolderBlocksInOrderAndReport()
        {
            var top = Top();
            // A note, a block from another module and a zipping collect; all three must report Ok.
            var flow = Flow(Step("packflow.note"), Step("bomcraft.bomexcel"), Step("packflow.collect", new PfCollectOptions { Zip = true }));

            var job = new JobContext();
            var results = PfRunner.Run(_app, top, flow, 2, null, job);

            // FileName Top, Config Default and Prop:Project P-42 placed in the model's folder.
            string output = P("Top_Default_P-42");
            Assert.Equal(new[] { "Ok", "Ok", "Ok" }, results.Select(r => r.Status));
            Assert.Contains("Multiplier: 2", File.ReadAllText(Path.Combine(output, "Top_Info.txt")));
            // Files are grouped by upper-case extension. The zip holds the earlier steps' outputs
            // plus the loose files named after components, so Other.pdf is left out.
            Assert.Equal(new[] { "DXF/Plate.dxf", "PDF/Bolt.pdf", "TXT/Top_Info.txt", "XLSX/Top_BOM.xlsx" }, Entries(Path.Combine(output, "Top_Package.zip")));
            // Besides the steps' outputs, the runner writes its own report workbook into the
            // output folder.
            Assert.True(File.Exists(Path.Combine(output, "PackFlow_Report.xlsx")));
            Assert.Equal(0, job.Count(ResultStatus.Error));
        }

        [Fact]
        public void Collect_SameNamesKeptApartInZip_SwFilesAndNoOverwrite()
        {
            var top = Top();
            Directory.CreateDirectory(P("Sub"));
            // A second part also called Bolt, in Sub, gives two Bolt.pdf files with the same name.
            var pin = _app.NewPart(Path.Combine(P("Sub"), "Bolt.SLDPRT")); pin.AddConfiguration("Default");
            top.AddComponent(pin);
            File.WriteAllText(Path.Combine(P("Sub"), "Bolt.pdf"), "other bolt");
            // A drawing and assembly file beside the model, which IncludeSwFiles is expected to
            // pick up.
            File.WriteAllText(P("Top.SLDDRW"), "drawing");
            File.WriteAllText(P("Top.SLDASM"), "asm");
            var out1 = P("out");
            var ctx = new FlowContext { App = _app, Model = top, Job = new JobContext(), OutputFolder = out1 };
            // {Ext}/{Source} puts each file under its extension and then its source folder's name,
            // which keeps the two Bolt.pdf files apart; {FileName}_Zip gives Top_Zip.zip.
            var o = new PfCollectOptions { Patterns = "*.pdf", FolderRule = "{Ext}/{Source}", IncludeSwFiles = true, Zip = true, ZipName = "{FileName}_Zip" };

            new PfCollectBlock().Run(ctx, o);

            string zip = Path.Combine(out1, "Top_Zip.zip");
            // Files beside Top come from the test's temp folder itself, so that folder's name
            // appears in their entry paths.
            string src = Path.GetFileName(_dir);
            // Only the pdf pattern plus the model's own assembly and drawing are collected; the
            // component part files do not appear.
            Assert.Equal(new[] { "PDF/" + src + "/Bolt.pdf", "PDF/Sub/Bolt.pdf", "SLDASM/" + src + "/Top.SLDASM", "SLDDRW/" + src + "/Top.SLDDRW" }, Entries(zip));
            // With Zip on, only the zip is recorded as produced, not the copies that went into it.
            Assert.Equal(new[] { zip }, ctx.ProducedFiles);

            // A second run into the same folder, unzipped and with Overwrite off, counts each of
            // the four files as Skipped in the job.
            o.Overwrite = false; o.Zip = false;
            new PfCollectBlock().Run(ctx, o);
            Assert.Equal(4, ctx.Job.Count(ResultStatus.Skipped));

            var out2 = P("out2");                                                        // the default rule, {Ext}: one PDF folder
            new PfCollectBlock().Run(new FlowContext { App = _app, Model = top, Job = new JobContext(), OutputFolder = out2 }, new PfCollectOptions { Patterns = "*.pdf" });
            // With {Ext} alone both files go to Package/PDF, so the second is renamed Bolt (2).pdf
            // instead of replacing the first.
            Assert.Equal(new[] { "Bolt (2).pdf", "Bolt.pdf" }, Directory.GetFiles(Path.Combine(out2, "Package", "PDF")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void Note_TokensProducedAndComponents()
        {
            var top = Top();
            // Multiplier 1.5 feeds {Multiplier}, the Bag entry flow.name feeds {Flow}, and the
            // file already in ProducedFiles is listed in the note.
            var ctx = new FlowContext { App = _app, Model = top, Job = new JobContext(), Multiplier = 1.5, OutputFolder = P("out") };
            ctx.Bag["flow.name"] = "Pack";
            ctx.ProducedFiles.Add(Path.Combine(P("out"), "PDF", "a.pdf"));

            // The text renders as "Pack Top x1.5 2", with the component count of 2 coming from
            // Bolt and Plate; the file name {Prop:Project} gives P-42.txt in the output folder.
            new PfNoteBlock().Run(ctx, new PfNoteOptions { FileName = "{Prop:Project}", Text = "{Flow} {FileName} x{Multiplier} {ComponentCount}", IncludeComponents = true });

            string file = Path.Combine(P("out"), "P-42.txt");
            // The note's own file is appended after the files it lists.
            Assert.Equal(file, ctx.ProducedFiles.Last());
            // The note is written as UTF-8 with a byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
            // The layout is the text, a blank line, "Produced files:" with one line per earlier
            // file, a blank line, "Components:" with one indented line per component, and a
            // trailing CRLF that leaves the last element empty.
            var lines = File.ReadAllText(file).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(new[] { "Pack Top x1.5 2", "", "Produced files:" }, lines.Take(3));
            Assert.EndsWith("a.pdf", lines[3]);                                  // relative to the output folder (on Windows)
            Assert.Equal(new[] { "", "Components:", "  Bolt.SLDPRT", "  Plate.SLDPRT", "" }, lines.Skip(4));
        }

        [Fact]
        public void Runner_SkipsDisabledAndLocked_StopsOnErrorStopFlagOrCancel()
        {
            var top = Top();
            var disabled = Step("packflow.note", new PfNoteOptions { FileName = "disabled.txt" }); disabled.Enabled = false;
            // In order: a disabled note, an unknown block that does not stop the flow, a note with
            // defaults, an unknown block that does stop it, and a collect.
            var flow = Flow(disabled, Step("nope.block", null, false), Step("packflow.note"), Step("gone.block"), Step("packflow.collect"));
            // Report saving is switched off so that this run writes only the steps' own output.
            flow.SaveReport = false;

            var results = PfRunner.Run(_app, top, flow, 1, null, new JobContext());
            // The disabled step gives no result at all. nope.block fails but the flow goes on, the
            // note succeeds, and gone.block fails and stops the flow before collect.
            Assert.Equal(new[] { "Error", "Ok", "Error" }, results.Select(r => r.Status));    // disabled not run; stopped at gone.block
            Assert.False(File.Exists(Path.Combine(P("Top_Default_P-42"), "disabled.txt")));

            var job = new JobContext();                                                    // DesignCheck's errors raise the stop flag
            // The DesignCheck step fails with StopOnError false, yet its errors still end the
            // flow: the following note gives no result, and the job records a warning.
            var stopped = PfRunner.Run(_app, top, Flow(Step("designcheck.run", new DcBlockOptions { FailOnErrors = true }, false), Step("packflow.note")), 1, null, job);
            Assert.Equal("Error", stopped.Single().Status);
            Assert.Contains(job.Lines, l => l.Status == ResultStatus.Warning && l.Message.StartsWith("The flow was stopped: "));

            // An already cancelled job makes Run throw instead of returning results.
            var cancelled = new JobContext(); cancelled.Cancel();
            Assert.Throws<OperationCanceledException>(() => PfRunner.Run(_app, top, flow, 1, null, cancelled));

            var current = typeof(SwHost).GetProperty("Current");
            var host = new SwHost(new SwAddin());
            // A LicenseManager holding no licence is put on a new host through reflection, and
            // that host is installed as SwHost.Current.
            typeof(SwHost).GetProperty("License").SetValue(host, new LicenseManager());   // no licence: every block locked
            current.SetValue(null, host);
            try
            {
                job = new JobContext();
                var locked = PfRunner.Run(_app, top, Flow(Step("packflow.note")), 1, null, job);
                Assert.Equal("Skipped", locked.Single().Status);
                Assert.Contains(job.Lines, l => l.Status == ResultStatus.Skipped && l.Message == "PackFlow is not licensed");
            }
            finally { current.SetValue(null, null); }
        }

        [Fact]
        public void OutputFolder_Tokens_RelativeUnderModelFolder()
        {
            var top = Top();
            var flow = new PfFlow { Name = "F:1", OutputFolder = "{Folder}/{FolderName}-{Flow}-{Config}-{Prop:Project}-{Date:yyyy}" };
            // The colon in the flow name "F:1" becomes "F_1". {Folder} is the model's folder,
            // {FolderName} is its name and {Date:yyyy} is the current year; GetFullPath normalises
            // the '/' separators before comparing.
            Assert.Equal(P(Path.GetFileName(_dir) + "-F_1-Default-P-42-" + DateTime.Now.Year), Path.GetFullPath(PfRunner.ResolveOutputFolder(flow, top)));
            flow.OutputFolder = "Out/{FileName}";
            // A relative pattern is placed under the model's folder.
            Assert.Equal(Path.Combine(_dir, "Out/Top"), PfRunner.ResolveOutputFolder(flow, top));
        }

        [Fact]
        public void FlowFile_UnknownBlocksAndOptionKeys_AndBadFiles()
        {
            // The envelope holds Format, Version and Flow. The first step uses a block id the
            // catalogue does not know, and the second carries an option key its options class
            // lacks.
            string json = "{\"Format\":\"NorroBex.PackFlow\",\"Version\":1,\"Flow\":{\"Name\":\"X\",\"Steps\":["
                + "{\"BlockId\":\"other.block\",\"Options\":{\"Foo\":1}},"
                + "{\"BlockId\":\"packflow.note\",\"Options\":{\"FileName\":\"n.txt\",\"Gone\":true}}]}}";
            var flow = PfJson.Import(json);
            // The unknown block id is kept as it is rather than dropped.
            Assert.Equal("other.block", flow.Steps[0].BlockId);
            var note = FlowBlockCatalog.All().Single(b => b.Id == "packflow.note");
            // The unknown "Gone" key is ignored while known keys still load.
            Assert.Equal("n.txt", ((PfNoteOptions)PfRunner.OptionsFor(note, flow.Steps[1])).FileName);
            Assert.Equal("X", PfJson.Import("{\"Name\":\"X\",\"Steps\":[]}").Name);          // a bare flow

            // Blank text, another format name, a null flow and a step with an empty block id each
            // raise FormatException.
            foreach (var bad in new[] { " ", "{\"Format\":\"Other\",\"Flow\":{}}", "{\"Flow\":null}", "{\"Steps\":[{\"BlockId\":\"\"}]}" })
                Assert.Throws<FormatException>(() => PfJson.Import(bad));
        }
    }
}
