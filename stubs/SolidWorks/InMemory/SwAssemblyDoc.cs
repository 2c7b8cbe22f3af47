// Stand-in for SolidWorks: an assembly of the in-memory SolidWorks: its top-level components (a
// sub-assembly component shows the sub-assembly's own components as its children), adding and
// replacing components, the root component, events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwAssemblyDoc : SwModelDoc, AssemblyDoc
    {
        public SwAssemblyDoc(SwApp app, string path) : base(app, path, swDocumentTypes_e.swDocASSEMBLY)
        {
            Root = new SwComponent(this, null, null) { IsRoot = true };
            AddConfiguration("Default");
            Dirty = false;
        }

        /// <summary>Top-level components.</summary>
        public List<SwComponent> Components { get; } = new List<SwComponent>();
        public SwComponent Root { get; }

        /// <summary>Adds an instance of a document (registered in the session if it is not yet). A virtual
        /// component's document lives inside the assembly: its path is "name^assembly.ext" beside it.</summary>
        public SwComponent AddComponent(SwModelDoc doc, string config = null, bool isVirtual = false)
        {
            if (isVirtual)
                doc.PathName = Path.Combine(Path.GetDirectoryName(PathName) ?? "",
                    Path.GetFileNameWithoutExtension(doc.PathName) + "^" + Path.GetFileNameWithoutExtension(PathName) + Path.GetExtension(doc.PathName));
            App.Register(doc, false);
            var c = NewComponent(doc.PathName, string.IsNullOrEmpty(config) ? doc.ActiveConfigurationName : config);
            c.IsVirtual = isVirtual;
            return c;
        }

        private SwComponent NewComponent(string path, string config)
        {
            string stem = Path.GetFileNameWithoutExtension(path);
            int n = 1;
            while (Components.Any(x => x.Name2 == stem + "-" + n)) n++;
            var c = new SwComponent(this, null, null) { PathName = path, Name2 = stem + "-" + n, ReferencedConfiguration = config ?? "" };
            Components.Add(c);
            Dirty = true;
            return c;
        }

        /// <summary>Every component, top level first then depth first, with sub-assembly children.</summary>
        public IEnumerable<SwComponent> AllComponents()
        {
            foreach (var c in Components)
            {
                yield return c;
                foreach (var d in c.Descendants()) yield return d;
            }
        }

        public override IEnumerable<string> References()
            => Components.Select(c => c.PathName).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);

        internal override bool ReplaceReference(string oldPath, string newPath)
        {
            bool any = false;
            foreach (var c in Components.Where(c => string.Equals(c.PathName, oldPath, StringComparison.OrdinalIgnoreCase)))
            { c.PathName = newPath; any = true; }
            if (any) Dirty = true;
            return any;
        }

        internal override bool Delete(object o)
            => o is SwComponent c && Components.Remove(c) || base.Delete(o);

        protected override bool SaveReferenced(ref int errors)
        {
            foreach (var doc in References().Select(App.Find).Where(d => d != null && d.Dirty && !d.ReadOnly).ToList())
            {
                int e = 0, w = 0;
                if (!doc.Save3(0, ref e, ref w)) { errors = e; return false; }
            }
            return true;
        }

        // ------------------------------------------------------------ IAssemblyDoc

        public IComponent2 AddComponent5(string CompName, int ConfigOption, string NewConfigName, bool UseConfigForPartReferences, string ExistingConfigName, double X, double Y, double Z)
        {
            // ConfigOption, NewConfigName and UseConfigForPartReferences are ignored here, and
            // only an existing configuration can be used; SolidWorks uses ConfigOption to choose
            // between a new and an existing configuration for the added component.
            var doc = App.FindOrLoad(CompName);
            if (doc == null || doc.Type == swDocumentTypes_e.swDocDRAWING) return null;
            string cfg = string.IsNullOrEmpty(ExistingConfigName) ? doc.ActiveConfigurationName : ExistingConfigName;
            if (doc.FindConfiguration(cfg) == null) return null;
            var c = NewComponent(doc.PathName, cfg);
            c.X = X; c.Y = Y; c.Z = Z;
            return c;
        }

        public object GetComponents(bool ToplevelOnly)
            => (ToplevelOnly ? Components : AllComponents()).Cast<object>().ToArray();

        /// <summary>Replaces the selected components (all instances of their file, if asked) with another file.</summary>
        public bool ReplaceComponents2(string FileName, string ConfigName, bool ReplaceAllInstance, int UseConfigChoice, bool ReAttachMates)
        {
            var doc = App.FindOrLoad(FileName);
            var selected = Selection.Objects.OfType<SwComponent>().Where(c => Components.Contains(c)).ToList();
            if (doc == null || selected.Count == 0) return false;
            var targets = ReplaceAllInstance
                ? Components.Where(c => selected.Any(s => string.Equals(s.PathName, c.PathName, StringComparison.OrdinalIgnoreCase))).ToList()
                : selected;
            // ReAttachMates is ignored because these components carry no mates, while SolidWorks
            // re-attaches the old component's mates to the replacement when asked.
            foreach (var c in targets)
            {
                c.PathName = doc.PathName;
                string cfg = !string.IsNullOrEmpty(ConfigName) ? ConfigName
                    : UseConfigChoice == (int)swReplaceComponentsConfiguration_e.swReplaceComponentsConfiguration_MatchName && doc.FindConfiguration(c.ReferencedConfiguration) != null
                        ? c.ReferencedConfiguration : doc.ActiveConfigurationName;
                c.ReferencedConfiguration = cfg;
            }
            Dirty = true;
            return true;
        }

        /// <summary>
        /// WarnUser is ignored and the result is always true: this stub only switches the stored
        /// suppression state, with no prompt, unlike SolidWorks, which can warn the user before
        /// resolving.
        /// </summary>
        public bool ResolveAllLightWeightComponents(bool WarnUser)
        {
            foreach (var c in AllComponents().Where(c => c.Suppression == (int)swComponentSuppressionState_e.swComponentLightweight
                                                       || c.Suppression == (int)swComponentSuppressionState_e.swComponentFullyLightweight))
                c.Suppression = (int)swComponentSuppressionState_e.swComponentResolved;
            return true;
        }

        // ------------------------------------------------------------ events

        public event DAssemblyDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DAssemblyDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
        public event DAssemblyDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        public event DAssemblyDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        protected override int FireFileSaveNotify(string fileName) => FileSaveNotify?.Invoke(fileName) ?? 0;
        protected override int FireFileSaveAsNotify2(string fileName) => FileSaveAsNotify2?.Invoke(fileName) ?? 0;
        protected override int FireFileSavePostNotify(int saveType, string fileName) => FileSavePostNotify?.Invoke(saveType, fileName) ?? 0;
        protected override int FireDestroyNotify2(int destroyType) => DestroyNotify2?.Invoke(destroyType) ?? 0;
    }
}
