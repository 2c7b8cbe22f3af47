/*
 * Checks the shared SolidWorks helpers against the in-memory SolidWorks set up by the base class:
 * the component tree and per-file quantities, custom properties at file and configuration scope,
 * opening and closing documents, the flow context's cached tree, and the block catalogue. The
 * Assembly helper builds one fixed structure that the tree and flow tests count against. The class
 * sits in the SolidWorks collection with the other tests that use the same in-memory application.
 */
using System;
using System.IO;
using System.Linq;
using NorroBex.Host;
using SolidWorks.InMemory;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Sw;
using Xunit;

namespace NorroBex.Tests
{
    /// <summary>Shared SolidWorks pieces: SwTree, SwProps, SwDocs, FlowContext and the block catalogue.</summary>
    [Collection("SolidWorks")]
    public class SofaSwTests : InMemorySolidWorksTest
    {
        /// <summary>Top: 2× Bolt, 1× Frame (sub: 1× Bolt, 3× Plate), 1× suppressed Cover.</summary>
        private SwAssemblyDoc Assembly()
        {
            // Each part gets a Default configuration, which the per-configuration quantities below
            // are keyed on.
            var bolt = _app.NewPart(P("Bolt.SLDPRT")); bolt.AddConfiguration("Default");
            var plate = _app.NewPart(P("Plate.SLDPRT")); plate.AddConfiguration("Default");
            var cover = _app.NewPart(P("Cover.SLDPRT")); cover.AddConfiguration("Default");
            var frame = _app.NewAssembly(P("Frame.SLDASM"));
            frame.AddComponent(bolt);
            for (int i = 0; i < 3; i++) frame.AddComponent(plate);
            var top = _app.NewAssembly(P("Top.SLDASM"));
            top.AddComponent(bolt); top.AddComponent(bolt);
            top.AddComponent(frame);
            // The cover is suppressed, so tree builds with default options leave it out.
            top.AddComponent(cover).Suppression = (int)swComponentSuppressionState_e.swComponentSuppressed;
            return top;
        }

        [Fact]
        public void Tree_NestsMergesInstancesAndMultiplies()
        {
            var top = Assembly();
            // Multiplier 2 scales every total: a node counts its own instances times those of each
            // parent, times 2.
            var root = SwTree.Build(top, new SwTreeOptions { Multiplier = 2 });

            // The two bolt instances merge into one node, and the suppressed Cover is absent.
            Assert.Equal(new[] { "Bolt", "Frame" }, root.Children.Select(n => n.FileName));
            var bolt = root.Children[0];
            var frame = root.Children[1];
            // Bolt: 2 instances at the top, 2 × 2 = 4 in total, level number "1" as the first
            // child.
            Assert.Equal((2, 4.0, "1"), (bolt.QtyInParent, bolt.TotalQty, bolt.LevelNo));
            Assert.True(frame.IsAssembly);
            // Inside the frame: 1 bolt × 1 frame × 2 = 2, and 3 plates × 1 × 2 = 6; level numbers
            // append the child position to the parent's "2".
            Assert.Equal(new[] { ("Bolt", 2.0, "2.1"), ("Plate", 6.0, "2.2") },
                frame.Children.Select(n => (n.FileName, n.TotalQty, n.LevelNo)));

            var qty = SwTree.QuantitiesByFile(root);
            Assert.Equal(6, qty[SwDocs.Key(P("Bolt.SLDPRT"))].total);            // 4 at the top + 2 in the frame
            // Quantities are keyed by SwDocs.Key of the path and also split per configuration
            // name.
            Assert.Equal(6, qty[SwDocs.Key(P("Plate.SLDPRT"))].byConfig["Default"]);
            Assert.Equal(2, qty[SwDocs.Key(P("Frame.SLDASM"))].total);
            // Suppressed components are counted nowhere.
            Assert.False(qty.ContainsKey(SwDocs.Key(P("Cover.SLDPRT"))));

            // IncludeSuppressed keeps the cover and marks its node Suppressed.
            var all = SwTree.Build(top, new SwTreeOptions { IncludeSuppressed = true });
            Assert.True(all.Children.Single(n => n.FileName == "Cover").Suppressed);
        }

        [Fact]
        public void Props_ReadWriteDeleteFileAndConfiguration()
        {
            var part = _app.NewPart(P("Shaft.SLDPRT"));
            part.AddConfiguration("Default"); part.AddConfiguration("Long");
            // Two managers over the same part: file scope, and the Long configuration parsed from
            // the "@Long" key.
            var file = SwProps.Manager(part, PropScope.FileScope);
            var cfg = SwProps.Manager(part, PropScope.FromKey("@Long"));

            Assert.True(SwProps.Set(file, "Material", "S235"));
            Assert.True(SwProps.Set(cfg, "Length", "120", SwProps.TypeFromName("Number")));
            Assert.True(SwProps.Set(cfg, "Length", "150"));                       // keeps its type
            Assert.Equal("S235", SwProps.Get(file, "Material").Display);
            var len = SwProps.ReadAll(cfg).Single();
            // ReadAll on the Long scope lists only Length, with Raw "150" and the Number type
            // name.
            Assert.Equal(("Length", "150", "Number"), (len.Name, len.Raw, SwProps.TypeName(len.Type)));
            // A configuration property is not visible from another configuration; Get returns null
            // for it.
            Assert.Null(SwProps.Get(SwProps.Manager(part, PropScope.Config("Default")), "Length"));
            // Scopes lists file scope as the empty key, then each configuration as @name.
            Assert.Equal(new[] { "", "@Default", "@Long" }, SwProps.Scopes(part).Select(s => s.Key));

            Assert.True(SwProps.Delete(cfg, "Length"));
            Assert.Null(SwProps.Get(cfg, "Length"));
            // Deleting a property that is no longer there returns false.
            Assert.False(SwProps.Delete(cfg, "Length"));

            using (var doc = new SwPropDocument(part))                         // the IPropDocument over an open model
            {
                // Set and Save report success as a bool; on failure Save's out text becomes the
                // assert message.
                Assert.True(doc.Set(PropScope.FileScope, "Finish", "Painted"));
                Assert.True(doc.Save(out string err), err);
            }
            Assert.True(File.Exists(P("Shaft.SLDPRT")));
        }

        [Fact]
        public void Docs_OpenReusesOrOpensAndCloses()
        {
            var part = _app.NewPart(P("Pin.SLDPRT")); part.AddConfiguration("Default");
            // The part is saved first so that a later open can find the file once it has been
            // closed.
            Assert.True(SwDocs.Save(part, out _));
            using (var r = SwDocs.Open(P("Pin.SLDPRT")))
                Assert.False(r.OpenedByUs);                                     // already open: handed back, left open
            _app.CloseDoc(P("Pin.SLDPRT"));

            // Opened read-only after being closed, so this time the helper does the opening
            // itself.
            using (var r = SwDocs.Open(P("Pin.SLDPRT"), readOnly: true))
            {
                Assert.True(r.OpenedByUs);
                Assert.True(SwDocs.IsReadOnly(r.Model));
                // Save refuses a read-only model and gives a non-empty error text.
                Assert.False(SwDocs.Save(r.Model, out string err));
                Assert.False(string.IsNullOrEmpty(err));
            }
            // Disposing a result whose document it opened closes that document again.
            Assert.Null(_app.GetOpenDocumentByName(P("Pin.SLDPRT")));

            // Opening a file that does not exist gives no model and a non-zero error value instead
            // of throwing.
            var missing = SwDocs.Open(P("None.SLDPRT"));
            Assert.Null(missing.Model);
            Assert.NotEqual(0, missing.Errors);
            Assert.False(DmPropDocument.IsAvailable("key", out _));             // no Document Manager here: callers fall back
        }

        [Fact]
        public void FlowContext_TreeAndAllFiles()
        {
            var top = Assembly();
            // Multiplier 3 is passed to the tree, whose root total becomes 3.
            var ctx = new FlowContext { Model = top, Multiplier = 3 };

            Assert.Equal(3, ctx.Tree.TotalQty);
            // AllFiles starts with the model itself and lists each file once, in tree order, with
            // the suppressed Cover left out.
            Assert.Equal(new[] { "Top", "Bolt", "Frame", "Plate" }, ctx.AllFiles().Select(Path.GetFileNameWithoutExtension));

            top.AddComponent(_app.NewPart(P("Nut.SLDPRT")));
            // The tree is built once and cached, so a component added afterwards is not seen yet.
            Assert.DoesNotContain(P("Nut.SLDPRT"), ctx.AllFiles());
            // InvalidateTree drops the cache; the next call rebuilds the tree and finds the nut.
            ctx.InvalidateTree();
            Assert.Contains(P("Nut.SLDPRT"), ctx.AllFiles());

            var partCtx = new FlowContext { Model = _app.NewPart(P("Solo.SLDPRT")) };
            // A part has no tree, and AllFiles then holds just its own path.
            Assert.Null(partCtx.Tree);
            Assert.Equal(new[] { P("Solo.SLDPRT") }, partCtx.AllFiles());
            ctx.Bag["flow.name"] = "F";
            Assert.Equal("F", ctx.Get<string>("flow.name"));
            // Get returns null for a key that is not in Bag.
            Assert.Null(ctx.Get<string>("missing"));
        }

        [Fact]
        public void Catalog_OneInstancePerBlockClass()
        {
            var blocks = FlowBlockCatalog.All();
            Type[] types;
            // GetTypes throws when some types cannot load; the exception still carries the
            // loadable ones, with nulls in place of the rest.
            try { types = typeof(IFlowBlock).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var expected = types.Where(t =>
            {
                // A type whose interfaces cannot be resolved is left out of the expected set.
                try { return !t.IsAbstract && !t.IsInterface && t.GetInterfaces().Contains(typeof(IFlowBlock)); }
                catch (TypeLoadException) { return false; }
            });

            // The catalogue must hold exactly one instance for each concrete IFlowBlock class in
            // that assembly.
            Assert.Equal(expected.OrderBy(t => t.FullName), blocks.Select(b => b.GetType()).OrderBy(t => t.FullName));
            // Block ids must be unique across the catalogue.
            Assert.Equal(blocks.Count, blocks.Select(b => b.Id).Distinct().Count());
            Assert.All(blocks.Zip(FlowBlockCatalog.All(), (a, b) => (a, b)), p => Assert.NotSame(p.a, p.b));   // new instances each call
        }
    }
}
