/*
 * Starts the add-in against a fresh in-memory SolidWorks the way SolidWorks loads it, then checks
 * the command groups, tabs and callback names, the per-document enable state of one module's
 * commands, and that the licence gate blocks every product command while no licence is present.
 * Each test connects its own add-in; the last two disconnect in finally, so SwHost.Current is
 * cleared even when an assertion fails.
 */
using System.Linq;
using NorroBex.Host;
using SolidWorks.InMemory;
using Sofa.Core.Licensing;
using Xunit;

// The tests share SwDocs.App, SwHost.Current and the settings folder: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorroBex.Tests
{
    /// <summary>The add-in's start on the in-memory SolidWorks, as SolidWorks loads it.</summary>
    [Collection("SolidWorks")]
    public class StartTests
    {
        [Fact]
        public void Connect_RegistersEveryModulesCommands_AndDisconnectRemovesThem()
        {
            var app = new SwApp();
            var addin = new SwAddin();
            // ConnectToSW returns true and publishes the host as SwHost.Current and the app as
            // SwDocs.App.
            Assert.True(addin.ConnectToSW(app, 7));
            var host = SwHost.Current;
            Assert.Same(addin, app.AddinCallbacks);
            Assert.Same(app, Sofa.Sw.SwDocs.App);

            var cm = app.CommandManager;
            // One group per module, in module order, with these ids.
            Assert.Equal(new[] { 9100, 9200, 9300, 9400, 9500, 9600, 9700, 9800 }, cm.Groups.Select(g => g.UserID));
            Assert.Equal(host.Modules.Select(m => m.GroupId), cm.Groups.Select(g => g.UserID));
            foreach (var m in host.Modules)
            {
                var g = cm.Group(m.GroupId);
                // Group titles are the module title under a "SW+" parent.
                Assert.Equal("SW+\\" + m.Title, g.Title);
                // Each callback carries one number, group id × 100 + command id; for group 9400,
                // command 2 that is OnCmd(940002).
                Assert.Equal(m.Commands.Select(c => "OnCmd(" + (m.GroupId * 100 + c.Id) + ")"), g.Items.Select(i => i.CallbackFunction));
                Assert.DoesNotContain(g.Items, i => i.Name.Contains(".Cmd."));   // the texts are registered
            }
            // One tab per document type 1, 2 and 3, each named "SW+".
            Assert.Equal(new[] { 1, 2, 3 }, cm.Tabs.Select(t => t.DocumentType));
            Assert.All(cm.Tabs, t => Assert.Equal("SW+", t.Name));

            // Disconnect removes every group and tab and clears both statics.
            Assert.True(addin.DisconnectFromSW());
            Assert.Empty(cm.Groups);
            Assert.Empty(cm.Tabs);
            Assert.Null(SwHost.Current);
            Assert.Null(Sofa.Sw.SwDocs.App);
        }

        [Fact]
        public void Commands_EnableAndJoinTheTabs_ByTheirDocumentMask()
        {
            var app = new SwApp();
            var addin = new SwAddin();
            addin.ConnectToSW(app, 7);
            try
            {
                // DrawPress: 1 Convert (Always), 2 Merge (Models)
                int Enabled(int id) => (int)app.InvokeCallback("OnCmdEnable(" + (9400 * 100 + id) + ")");
                // Enable state comes back through OnCmdEnable with the same number scheme; Merge
                // is 0 with no document open, and again once the newest document is a drawing.
                Assert.Equal((1, 0), (Enabled(1), Enabled(2)));                     // no document
                app.NewPart(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "start-mask.SLDPRT"));
                Assert.Equal((1, 1), (Enabled(1), Enabled(2)));
                app.NewDrawing(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "start-mask.SLDDRW"));
                Assert.Equal((1, 0), (Enabled(1), Enabled(2)));

                var g = app.CommandManager.Group(9400);
                int convert = g.Items[0].CommandID, merge = g.Items[1].CommandID;
                // True when any box on the tab for that document type holds the command id.
                bool InTab(int doc, int cmd) => app.CommandManager.Tabs.Single(t => t.DocumentType == doc).Boxes.Any(b => b.CommandIDs.Contains(cmd));
                Assert.Equal((true, true, true), (InTab(1, convert), InTab(2, convert), InTab(3, convert)));
                // Merge joins only the tabs for types 1 and 2.
                Assert.Equal((true, true, false), (InTab(1, merge), InTab(2, merge), InTab(3, merge)));
            }
            finally { addin.DisconnectFromSW(); }
        }

        [Fact]
        public void LicenceGate_RefusesEveryProductCommand_WhileNoLicenceIsPresent()
        {
            var app = new SwApp();
            var addin = new SwAddin();
            addin.ConnectToSW(app, 7);
            try
            {
                var lic = SwHost.Current.License;
                // Only modules with a product code are checked here.
                foreach (var m in SwHost.Current.Modules.Where(x => x.ProductCode != null))
                {
                    Assert.False(lic.IsEnabled(m.ProductCode));
                    Assert.False(LicenseGate.Require(lic, m.ProductCode, null));
                    bool ran = false;
                    var cmd = m.Commands[0];
                    // Execute is replaced with a flag setter; the gate must stop the callback
                    // before it is ever called.
                    cmd.Execute = () => ran = true;
                    app.InvokeCallback("OnCmd(" + (m.GroupId * 100 + cmd.Id) + ")");
                    Assert.False(ran);
                }
            }
            finally { addin.DisconnectFromSW(); }
        }
    }
}
