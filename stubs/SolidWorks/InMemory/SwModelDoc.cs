// Stand-in for SolidWorks: the document of the in-memory SolidWorks. What parts, assemblies and
// drawings share: path and title, configurations, file- and configuration-level custom properties,
// the feature tree, selection, read-only and save flags, Save3/SaveAs writing a file (a small JSON
// file of the document for the SolidWorks formats, a minimal file of the type for exports).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public abstract partial class SwModelDoc : IModelDoc2
    {
        private int _pictures;

        protected SwModelDoc(SwApp app, string path, swDocumentTypes_e type)
        {
            App = app;
            PathName = path ?? "";
            Type = type;
            Properties = new SwCustomPropertyManager(this, null);
            Extension = new SwModelDocExtension(this);
            Selection = new SwSelectionMgr();
            Sketches = new SwSketchManager(this);
            Visible = true;
        }

        public SwApp App { get; }
        public swDocumentTypes_e Type { get; }
        /// <summary>Full path; "" for a new document never saved.</summary>
        public string PathName { get; set; }
        internal string UntitledName { get; set; }
        public string Title => PathName.Length > 0 ? Path.GetFileName(PathName) : UntitledName ?? "";
        public bool ReadOnly { get; set; }
        public bool Visible { get; set; }
        /// <summary>The save flag: changed since the last save.</summary>
        public bool Dirty { get; set; }
        public int Rebuilds { get; private set; }

        /// <summary>File-level custom properties.</summary>
        public SwCustomPropertyManager Properties { get; }
        public List<SwConfiguration> Configurations { get; } = new List<SwConfiguration>();
        public SwConfiguration ActiveConfiguration { get; private set; }
        /// <summary>Top-level features, in tree order.</summary>
        public List<SwFeature> Features { get; } = new List<SwFeature>();
        public SwSelectionMgr Selection { get; }
        public SwSketchManager Sketches { get; }
        public SwModelDocExtension Extension { get; }
        IModelDocExtension IModelDoc2.Extension => Extension;

        /// <summary>Document-level user preferences (IModelDocExtension.GetUserPreferenceInteger/String).</summary>
        public Dictionary<int, int> IntegerPreferences { get; } = new Dictionary<int, int>();
        public Dictionary<int, string> StringPreferences { get; } = new Dictionary<int, string>();
        /// <summary>Appearance of the document (IModelDocExtension.Get/SetMaterialPropertyValues).</summary>
        public SwAppearance Appearance { get; } = new SwAppearance();
        /// <summary>Plain values a test sets in place of what the geometry kernel would compute.</summary>
        public double Mass { get; set; }
        public double Volume { get; set; }
        public byte[] PreviewBitmap { get; set; }
        public string DraftingStandard { get; set; }

        // ------------------------------------------------------------ building by a test

        public SwConfiguration AddConfiguration(string name)
        {
            if (Type == swDocumentTypes_e.swDocDRAWING || string.IsNullOrEmpty(name) || FindConfiguration(name) != null) return null;
            var c = new SwConfiguration(this, name);
            Configurations.Add(c);
            if (ActiveConfiguration == null) ActiveConfiguration = c;
            Dirty = true;
            return c;
        }

        public SwConfiguration FindConfiguration(string name)
            => Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public SwFeature AddFeature(string name, string typeName, object specificFeature = null)
        {
            var f = new SwFeature(this, null, name, typeName, specificFeature);
            Features.Add(f);
            return f;
        }

        /// <summary>Every feature, sub-features included, in tree order.</summary>
        public IEnumerable<SwFeature> AllFeatures() => Features.SelectMany(f => f.SelfAndSubFeatures());

        internal SwCustomPropertyManager PropertyManager(string config)
        {
            if (string.IsNullOrEmpty(config)) return Properties;
            return FindConfiguration(config)?.Properties;
        }

        internal string ActiveConfigurationName => ActiveConfiguration?.Name ?? "";

        /// <summary>Configuration names an "in configuration" option picks (swInConfigurationOpts_e).</summary>
        internal string[] ConfigurationsFor(int option, object names)
        {
            switch (option)
            {
                case (int)swInConfigurationOpts_e.swAllConfiguration: return Configurations.Select(c => c.Name).ToArray();
                case (int)swInConfigurationOpts_e.swSpecifyConfiguration: return (names as object[])?.OfType<string>().ToArray() ?? new string[0];
                default: return new[] { ActiveConfigurationName };
            }
        }

        /// <summary>Paths of the documents this one references (components, views).</summary>
        public virtual IEnumerable<string> References() => Enumerable.Empty<string>();
        internal virtual bool ReplaceReference(string oldPath, string newPath) => false;

        // ------------------------------------------------------------ IModelDoc2

        int IModelDoc2.GetType() => (int)Type;
        public string GetPathName() => PathName;
        public string GetTitle() => Title;
        public object SelectionManager => Selection;
        public ISketchManager SketchManager => Sketches;

        public object GetActiveConfiguration() => ActiveConfiguration;
        public object GetConfigurationByName(string Name) => FindConfiguration(Name);
        public object GetConfigurationNames() => Configurations.Select(c => c.Name).ToArray();

        public bool ShowConfiguration2(string ConfigurationName)
        {
            var c = FindConfiguration(ConfigurationName);
            if (c == null) return false;
            ActiveConfiguration = c;
            return true;
        }

        public object FirstFeature() => Features.FirstOrDefault();
        public object GetNext() => App.NextAfter(this);

        public bool IsOpenedReadOnly() => ReadOnly;
        public bool GetSaveFlag() => Dirty;
        public void SetSaveFlag() => Dirty = true;
        /// <summary>
        /// Both rebuild calls only add to Rebuilds, and TopOnly is ignored; nothing is regenerated,
        /// unlike SolidWorks, which rebuilds the model.
        /// </summary>
        public bool EditRebuild3() { Rebuilds++; return true; }
        public bool ForceRebuild3(bool TopOnly) { Rebuilds++; return true; }
        /// <summary>
        /// Empty here; SolidWorks redraws the graphics area.
        /// </summary>
        public void GraphicsRedraw2() { }
        /// <summary>
        /// Empty here; SolidWorks zooms the view to fit the model.
        /// </summary>
        public void ViewZoomtofit2() { }
        public void ClearSelection2(bool All) => Selection.Clear();

        /// <summary>Deletes what is selected: components, features, views, annotations.</summary>
        public void EditDelete()
        {
            foreach (var o in Selection.Objects.ToList()) if (Delete(o)) Dirty = true;
            Selection.Clear();
        }

        internal virtual bool Delete(object o)
        {
            if (o is SwFeature f) return f.Parent != null ? f.Parent.SubFeatures.Remove(f) : Features.Remove(f);
            return false;
        }

        /// <summary>Reloads the document from disk (its own file, or <paramref name="ReplaceFileName"/>); 0 on success.</summary>
        public int ReloadOrReplace(bool ReadOnly, string ReplaceFileName, bool DiscardChanges)
        {
            string file = string.IsNullOrEmpty(ReplaceFileName) ? PathName : ReplaceFileName;
            if (Dirty && !DiscardChanges) return 1;
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return 1;
            SwDocumentFile.ReadInto(this, file);
            PathName = file;
            this.ReadOnly = ReadOnly || (File.GetAttributes(file) & FileAttributes.ReadOnly) != 0;
            Dirty = false;
            return 0;
        }

        /// <summary>
        /// Options are ignored and Warnings is always left at 0, whereas SolidWorks applies the
        /// swSaveAsOptions_e flags passed in Options and can report save warnings.
        /// </summary>
        public bool Save3(int Options, ref int Errors, ref int Warnings)
        {
            Errors = 0; Warnings = 0;
            if (PathName.Length == 0) { Errors = (int)swFileSaveError_e.swFileNameEmpty; return false; }
            if (ReadOnly) { Errors = (int)swFileSaveError_e.swReadOnlySaveError; return false; }
            if (FireFileSaveNotify(PathName) != 0) { Errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
            if (!SaveReferenced(ref Errors)) return false;
            if (!Write(PathName, ref Errors)) return false;
            Dirty = false;
            FireFileSavePostNotify((int)swFileSaveTypes_e.swFileSave, PathName);
            return true;
        }

        /// <summary>Saving an assembly also saves the changed documents it references.</summary>
        protected virtual bool SaveReferenced(ref int errors) => true;

        internal bool SaveAs(string name, int options, object exportData, ref int errors, ref int warnings)
        {
            errors = 0; warnings = 0;
            if (string.IsNullOrWhiteSpace(name)) { errors = (int)swFileSaveError_e.swFileNameEmpty; return false; }
            string dir = Path.GetDirectoryName(Path.GetFullPath(name));
            if (!Directory.Exists(dir)) { errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
            bool copy = (options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) != 0;
            var nativeType = SwApp.TypeFromExtension(name);
            if (nativeType == swDocumentTypes_e.swDocNONE)
            {
                if (!SwExportFiles.CanWrite(name)) { errors = (int)swFileSaveError_e.swFileSaveFormatNotAvailable; return false; }
                try { SwExportFiles.Write(this, name, exportData as SwExportPdfData); }
                catch (UnauthorizedAccessException) { errors = (int)swFileSaveError_e.swReadOnlySaveError; return false; }
                catch (IOException) { errors = (int)swFileSaveError_e.swFileLockError; return false; }
                return true;
            }
            if (nativeType != Type) { errors = (int)swFileSaveError_e.swFileSaveAsInvalidFileExtension; return false; }
            if (FireFileSaveAsNotify2(name) != 0) { errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
            if (!Write(name, ref errors)) return false;
            if (!copy)
            {
                PathName = Path.GetFullPath(name);
                ReadOnly = false;
                Dirty = false;
            }
            FireFileSavePostNotify((int)(copy ? swFileSaveTypes_e.swFileSaveAsCopy : swFileSaveTypes_e.swFileSaveAs), name);
            return true;
        }

        private bool Write(string path, ref int errors)
        {
            try { SwDocumentFile.Save(this, path); return true; }
            catch (UnauthorizedAccessException) { errors = (int)swFileSaveError_e.swReadOnlySaveError; }
            catch (IOException) { errors = (int)swFileSaveError_e.swGenericSaveError; }
            return false;
        }

        internal SwSketchPicture InsertPicture(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            var pic = new SwSketchPicture(file);
            pic.Feature = AddFeature("Sketch Picture" + ++_pictures, "SketchBitmap", pic);
            Dirty = true;
            return pic;
        }

        // ------------------------------------------------------------ document events

        internal void OnClosed() => FireDestroyNotify2(0);
        protected abstract int FireFileSaveNotify(string fileName);
        protected abstract int FireFileSaveAsNotify2(string fileName);
        protected abstract int FireFileSavePostNotify(int saveType, string fileName);
        protected abstract int FireDestroyNotify2(int destroyType);

        public override string ToString() => Title;
    }

    /// <summary>A configuration of a part or assembly: its own custom properties, material and BOM option.</summary>
    public partial class SwConfiguration : IConfiguration
    {
        internal SwConfiguration(SwModelDoc doc, string name)
        {
            Doc = doc;
            Name = name;
            Properties = new SwCustomPropertyManager(doc, this);
        }

        public SwModelDoc Doc { get; }
        public string Name { get; set; }
        public SwCustomPropertyManager Properties { get; }
        /// <summary>swChildComponentInBOMOption_e; 2 = show.</summary>
        public int ChildComponentDisplayInBOM { get; set; } = 2;
        public string Material { get; set; } = "";
        public string MaterialDatabase { get; set; } = "";

        public IComponent2 GetRootComponent3(bool Resolve) => (Doc as SwAssemblyDoc)?.Root;

        public override string ToString() => Name;
    }
}
