/*
 * Exercises the shared core library through its public entry points: token templates, xlsx and csv
 * reading and writing, settings storage with a local and a shared folder, JSON, job result lines,
 * text catalogues and the unlicensed state. Each test gets its own temporary folder, created by
 * the constructor and removed by Dispose, so files written by one test never reach another. The
 * settings test changes the static SettingsLocation.LocalRoot and restores it in a finally block.
 * The resource helper at the end writes a real assembly to disk so that catalogue registration can
 * be tested against embedded .resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using Sofa.Core.Excel;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Core.Util;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>Sofa.Core: the rules the modules rest on (templates, xlsx/csv, settings, JSON, jobs, texts, licensing).
    /// In the "SettingsLocation" collection: the settings test points SettingsLocation.LocalRoot at a temp folder.</summary>
    [Collection("SettingsLocation")]
    public class SofaCoreTests : IDisposable
    {
        /// <summary>
        /// A fresh folder name per instance; xUnit builds a new instance for each test, so every
        /// test writes under its own GUID-named folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "sofacore-" + Guid.NewGuid().ToString("N"));

        public SofaCoreTests() { Directory.CreateDirectory(_dir); }

        /// <summary>
        /// Deletes the folder and everything under it; any failure, such as a file still held open,
        /// is swallowed so cleanup never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void TokenTemplate_ArgsFiltersDefaultsUnresolvedAndDates()
        {
            // Resolver stub: it gets a token name and its argument (null when the token has none)
            // and returns null for anything it does not know. Prop:PartNo gives an empty string
            // and Prop:Desc padded text with a cedilla, so the default, trim and ascii filters
            // have something to act on; Sheet formats 3 with whatever argument follows the colon.
            Func<string, string, string> r = (n, a) =>
                n == "FileName" ? "Bracket-01" :
                n == "Prop" ? (a == "PartNo" ? "" : a == "Desc" ? "  çelik mil " : null) :
                n == "Sheet" ? (a == null ? "3" : 3.ToString(a)) : null;

            // Sheet:000 passes "000" to the resolver, which gives 3.ToString("000") = "003".
            Assert.Equal("Bracket-01_003", TokenTemplate.Render("{FileName}_{Sheet:000}", r));
            // Filters run left to right after each pipe: upper on the file name; trim and then
            // ascii turn "  çelik mil " into "celik mil".
            Assert.Equal("BRACKET-01|celik mil", TokenTemplate.Render("{FileName|upper}|{Prop:Desc|trim|ascii}", r));
            // PartNo resolves to an empty string, so default= applies and its nested {FileName} is
            // rendered in turn.
            Assert.Equal("Bracket-01", TokenTemplate.Render("{Prop:PartNo|default={FileName}}", r));
            // Tokens the resolver returns null for, and an unclosed brace, are copied through as
            // written rather than removed.
            Assert.Equal("{Unknown} {Prop:Other} {not a token", TokenTemplate.Render("{Unknown} {Prop:Other} {not a token", r));
            // Date is answered by the template itself, not the resolver, and formats the current
            // local time with the given pattern.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd") + "_Bracket-01", TokenTemplate.Render("{Date:yyyyMMdd}_{FileName}", r));
            // Token names come out in order of appearance, including the one nested inside
            // default=, with arguments and filters dropped.
            Assert.Equal(new[] { "Prop", "FileName", "Date" }, TokenTemplate.Tokens("{Prop:PartNo|default={FileName}} {Date:yy}"));
            // Each of /, : and ? becomes an underscore, the trailing one included.
            Assert.Equal("a_b_c_", TokenTemplate.SafeFileName("a/b:c?"));
            // Dotless ı and the letters ş, ğ and ü lose their marks.
            Assert.Equal("Isik Gunes Sogus", TokenTemplate.ToAscii("Işık Güneş Soğuş"));
        }

        [Fact]
        public void Xlsx_WrittenAndReadBack_AndCsvRead()
        {
            // The out subfolder does not exist yet; the read-back below only works if Save creates
            // it.
            string xlsx = Path.Combine(_dir, "out", "report.xlsx");
            var book = new XlsxWriter();
            // ReadTable below finds this sheet as "Parts_ _1_": the colon and both brackets are
            // each replaced by an underscore.
            XlsxSheet sh = book.AddSheet("Parts: [1]");
            sh.Header("Name", "Qty", "Mass", "Date", "Note");
            // AppendRow returns the index of the row it wrote, here 1 with the header at 0; the
            // image below is anchored by that index.
            int r = sh.AppendRow("Plate", 4, 1.25, new DateTime(2024, 3, 1), null);
            // The list overload takes a row style; this row has only three cells, so its Date and
            // Note cells are never written.
            sh.AppendRow(new List<object> { "Bolt", 12, 0.5 }, XlsxStyle.Bold);
            // The image goes at row r, column 4, sized 16 by 16; its bytes come from the inline
            // Base64 text.
            sh.Image(r, 4, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="), 16, 16);
            sh.FreezeHeader = true;
            sh.AutoFilter = true;
            sh.AutoFit(40);
            sh.ColumnWidth(4, 8);
            book.Save(xlsx);

            Assert.Equal(1, r);
            // Read returns every row as strings, header included: one header plus two data rows.
            List<string[]> rows = XlsxReader.Read(xlsx);
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "Name", "Qty", "Mass", "Date", "Note" }, rows[0]);
            // ReadTable keys each row by header text; the lookups below show that keys ignore case
            // ("name") and that a number comes back as the text "1.25".
            var table = XlsxReader.ReadTable(xlsx, "Parts_ _1_");
            Assert.Equal("Plate", table[0]["name"]);
            Assert.Equal("1.25", table[0]["Mass"]);
            Assert.Equal("12", table[1]["Qty"]);
            // A cell the short Bolt row never wrote reads as an empty string, not as a missing
            // key.
            Assert.Equal("", table[1]["Note"]);

            string csv = Path.Combine(_dir, "list.csv");
            // Semicolon-separated text with a byte order mark: the quoted field holds a semicolon
            // and doubled quotes, a blank line sits between the rows, and the last line ends with
            // a bare \n after an empty third field.
            File.WriteAllText(csv, "Code;Qty;Text\r\nA-1;2;\"semi;colon \"\"quoted\"\"\"\r\n\r\nB-2;1;\n", new System.Text.UTF8Encoding(true));
            // Called with only a .csv path, ReadTable reads the file as csv; the blank line gives
            // no row, so two rows remain.
            var list = XlsxReader.ReadTable(csv);
            Assert.Equal(2, list.Count);
            // Quoting keeps the semicolon inside the field, and each doubled quote becomes one
            // quote.
            Assert.Equal("semi;colon \"quoted\"", list[0]["Text"]);
            Assert.Equal("B-2", list[1]["Code"]);
        }

        /// <summary>
        /// Settings shape used by the settings and JSON tests: Name has a non-empty default, so a
        /// freshly created instance is recognisable, and Options is typed object to show what a
        /// nested object deserializes to.
        /// </summary>
        public sealed class DemoSettings
        {
            public string Name { get; set; } = "default";
            public int Count { get; set; }
            public List<string> Items { get; set; } = new List<string>();
            public object Options { get; set; }
        }

        [Fact]
        public void Settings_SavedLoadedExportedImported_LocalAndShared()
        {
            // LocalRoot is static and shared by every test in the process, so the old value is
            // kept here and put back in finally.
            string oldRoot = SettingsLocation.LocalRoot;
            try
            {
                SettingsLocation.LocalRoot = Path.Combine(_dir, "local");
                // Nothing has been saved yet: Load hands back a new instance that carries the
                // property defaults.
                Assert.Equal("default", SettingsStore.Load<DemoSettings>(SettingsLocation.Resolve("NorroBex"), "Demo").Name);

                SettingsStore.Save(SettingsLocation.Resolve("NorroBex"), "Demo", new DemoSettings { Name = "local", Count = 2 });
                Assert.Equal("local", SettingsStore.Load<DemoSettings>(SettingsLocation.Resolve("NorroBex"), "Demo").Name);
                // No shared folder is configured for this name until SetSharedFolder is called.
                Assert.Null(SettingsLocation.GetSharedFolder("NorroBex"));

                string shared = Path.Combine(_dir, "team");
                SettingsLocation.SetSharedFolder("NorroBex", shared);
                Assert.Equal(shared, SettingsLocation.GetSharedFolder("NorroBex"));
                // Once a shared folder is set, Resolve points there, and reading Demo gives null
                // instead of falling back to the local copy saved above.
                Assert.Null(SettingsLocation.Resolve("NorroBex").Read("Demo"));
                SettingsStore.Save(SettingsLocation.Resolve("NorroBex"), "Demo", new DemoSettings { Name = "team", Items = { "a", "b" } });
                // The shared store writes each key as <key>.json directly in the shared folder.
                Assert.True(File.Exists(Path.Combine(shared, "Demo.json")));
                Assert.Equal(new[] { "a", "b" }, SettingsStore.Load<DemoSettings>(SettingsLocation.Resolve("NorroBex"), "Demo").Items);

                SettingsLocation.SetSharedFolder("NorroBex", null);
                // Clearing the shared folder switches Resolve back to the local store, whose
                // earlier save is still there.
                Assert.Equal("local", SettingsStore.Load<DemoSettings>(SettingsLocation.Resolve("NorroBex"), "Demo").Name);
                Assert.StartsWith(SettingsLocation.LocalRoot, SettingsLocation.DefaultFolder("NorroBex"));

                string profile = Path.Combine(_dir, "Demo-profile.json");
                // Export and Import work on an explicit file path, outside both stores.
                SettingsStore.Export(new DemoSettings { Name = "exported", Count = 7 }, profile);
                DemoSettings imported = SettingsStore.Import<DemoSettings>(profile);
                Assert.Equal(7, imported.Count);
                Assert.Equal("exported", imported.Name);
            }
            finally { SettingsLocation.LocalRoot = oldRoot; }
        }

        [Fact]
        public void Json_RoundTrip_ObjectMembersComeBackAsDictionaries()
        {
            var s = new DemoSettings { Name = "x \"q\"", Options = new DemoSettings { Name = "inner", Count = 3 } };
            // Indented output must contain line breaks; the name holds quotes so that escaping is
            // exercised too.
            string json = Json.SerializeIndented(s);
            Assert.Contains(Environment.NewLine, json);

            // GetMethod by name alone needs Json to have exactly one public method called
            // Deserialize; it is made generic for DemoSettings and invoked with the JSON string as
            // its only argument.
            var back = (DemoSettings)typeof(Json).GetMethod("Deserialize").MakeGenericMethod(typeof(DemoSettings)).Invoke(null, new object[] { json });
            Assert.Equal("x \"q\"", back.Name);
            // A member typed object is not rebuilt as DemoSettings: it comes back as a
            // string-keyed dictionary, and Count as a boxed int, since Assert.Equal compares it
            // with the int 3.
            var options = Assert.IsType<Dictionary<string, object>>(back.Options);
            Assert.Equal(3, options["Count"]);
            // Serialize followed by ParseObject round-trips that dictionary; Str reads one member
            // as text.
            Assert.Equal("inner", Json.Str(Json.ParseObject(Json.Serialize(back.Options)), "Name", "?"));
            // Str returns the given fallback for a key that is absent.
            Assert.Equal("?", Json.Str(options, "Missing", "?"));
        }

        [Fact]
        public void JobContext_CountsCancelsAndExportsReport()
        {
            // Total is the expected number of steps; five result lines follow, one per status
            // helper, and the last one (Info) has no item.
            var ctx = new JobContext { Total = 3 };
            ctx.Ok("a.sldprt", "saved");
            ctx.Warn("b.sldprt", "no material");
            // The error wraps an IOException; the stored message is the inner one, "locked".
            ctx.Error("c.sldprt", new InvalidOperationException("outer", new IOException("locked")));
            ctx.Skip("d.sldprt", "read-only");
            ctx.Info("done");
            ctx.Step();
            // Check does not throw while no cancel has been requested.
            ctx.Check();

            Assert.Equal(1, ctx.Count(ResultStatus.Ok));
            // Count(Failed) is 1 for this run, in which exactly one Error line was added.
            Assert.Equal(1, ctx.Count(ResultStatus.Failed));
            Assert.Equal("locked", ctx.Lines.Single(l => l.Status == ResultStatus.Error).Message);

            ctx.Cancel();
            // After Cancel, Check throws OperationCanceledException, which is how a running job
            // notices the request.
            Assert.Throws<OperationCanceledException>(() => ctx.Check());

            string path = Path.Combine(_dir, "report.xlsx");
            // The report is an xlsx file; read back with ReadTable it has one row per result line,
            // five in all.
            ctx.ExportReport(path, "Run");
            var rows = XlsxReader.ReadTable(path, null, 1);
            Assert.Equal(5, rows.Count);
            // Columns are keyed by the texts for Job.Item and Common.Status; the Info line has an
            // empty item.
            Assert.Equal(new[] { "a.sldprt", "b.sldprt", "c.sldprt", "d.sldprt", "" }, rows.Select(x => x[L.T("Job.Item")]).ToArray());
            Assert.Equal(L.T("Job.Status.Error"), rows[2][L.T("Common.Status")]);
        }

        [Fact]
        public void L_LooksUpEveryCatalogueAndFallsBackToKey()
        {
            // Two catalogues, each a base name mapped to its key/value texts, embedded in a fresh
            // assembly on disk.
            Assembly asm = ResourceAssembly(new Dictionary<string, Dictionary<string, string>>
            {
                ["Test.i18n.One"] = new Dictionary<string, string> { ["One.Hello"] = "Hello {0}" },
                ["Test.i18n.Two"] = new Dictionary<string, string> { ["Two.Bye"] = "Bye" },
            });
            L.Register(asm, "Test.i18n.One");
            L.Register(asm, "Test.i18n.Two");
            // The second catalogue is registered twice; the lookups below must still give single,
            // correct results.
            L.Register(asm, "Test.i18n.Two");

            Assert.Equal("Hello World", L.F("One.Hello", "World"));
            Assert.Equal("Bye", L.T("Two.Bye"));
            // Common.Cancel and License.Gate.NotIncluded come from neither test catalogue, so
            // texts registered outside this test are still found beside them.
            Assert.Equal("Cancel", L.T("Common.Cancel"));
            Assert.Equal("PackFlow is not included in your license.", L.F("License.Gate.NotIncluded", "PackFlow"));
            Assert.True(L.Has("Two.Bye"));
            Assert.False(L.Has("Three.Nothing"));
            // A key that no catalogue holds comes back unchanged.
            Assert.Equal("Three.Nothing", L.T("Three.Nothing"));
        }

        [Fact]
        public void LicenseManager_WithoutLicense_EnablesNothing()
        {
            // A new manager with no licence loaded.
            var lic = new LicenseManager();
            Assert.Equal(LicenseState.None, lic.State);
            Assert.False(lic.IsEnabled("PACKFLOW"));
            Assert.False(lic.HasFeature("PREMIUM"));
            // The product catalogue still answers for a product that is not licensed.
            Assert.Equal("PackFlow", Sofa.Core.Catalog.ProductCatalog.Instance.GetProduct("PACKFLOW").Name);
        }

        /// <summary>An assembly on disk whose embedded .resources hold the given texts.</summary>
        private Assembly ResourceAssembly(Dictionary<string, Dictionary<string, string>> catalogues)
        {
            string name = "TextsFor" + Guid.NewGuid().ToString("N");
            // Save access lets the dynamic assembly be written to _dir as a dll; each call uses a
            // GUID name, so repeated calls never collide.
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, _dir);
            ModuleBuilder mb = ab.DefineDynamicModule(name, name + ".dll");
            foreach (var c in catalogues)
            {
                // Each catalogue becomes a public embedded resource named <base name>.resources,
                // the form a ResourceManager with that base name looks for.
                IResourceWriter w = mb.DefineResource(c.Key + ".resources", c.Key, ResourceAttributes.Public);
                foreach (var kv in c.Value) w.AddResource(kv.Key, kv.Value);
            }
            ab.Save(name + ".dll");
            // The assembly is loaded back from disk, so its embedded resources are read the way a
            // compiled assembly's would be.
            return Assembly.LoadFrom(Path.Combine(_dir, name + ".dll"));
        }
    }
}
