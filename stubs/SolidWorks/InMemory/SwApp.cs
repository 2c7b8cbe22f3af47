// Stand-in for SolidWorks: the application object of the in-memory SolidWorks. It keeps the documents
// of the session by path, the active document, the user preferences, the add-in callbacks, one
// CommandManager, the task-pane views and the application events (which a test raises by hand).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwApp : SldWorks
    {
        private readonly List<SwModelDoc> _docs = new List<SwModelDoc>();
        private SwModelDoc _active;
        private int _untitled;

        public SwApp() { CommandManager = new SwCommandManager(); }

        /// <summary>Every document of the session (opened, or loaded as a component/view reference), in load order.</summary>
        public IReadOnlyList<SwModelDoc> Documents => _docs;
        public object ActiveDoc => _active;

        public Dictionary<int, bool> TogglePreferences { get; } = new Dictionary<int, bool>();
        public Dictionary<int, int> IntegerPreferences { get; } = new Dictionary<int, int>();
        public Dictionary<int, string> StringPreferences { get; } = new Dictionary<int, string>();

        public object AddinCallbacks { get; private set; }
        public int AddinCookie { get; private set; }
        public SwCommandManager CommandManager { get; }
        public List<SwTaskpaneView> TaskpaneViews { get; } = new List<SwTaskpaneView>();

        // ------------------------------------------------------------ documents made by a test

        public SwPartDoc NewPart(string path) => (SwPartDoc)Register(new SwPartDoc(this, path), true);
        public SwAssemblyDoc NewAssembly(string path) => (SwAssemblyDoc)Register(new SwAssemblyDoc(this, path), true);
        public SwDrawingDoc NewDrawing(string path) => (SwDrawingDoc)Register(new SwDrawingDoc(this, path), true);

        internal SwModelDoc Register(SwModelDoc doc, bool activate)
        {
            if (!_docs.Contains(doc)) _docs.Add(doc);
            if (activate) SetActive(doc);
            return doc;
        }

        internal void SetActive(SwModelDoc doc)
        {
            if (ReferenceEquals(_active, doc)) return;
            _active = doc;
            RaiseActiveDocChange();
        }

        /// <summary>A document by full path, title or file name; null when it is not in the session.</summary>
        public SwModelDoc Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _docs.FirstOrDefault(d => d.PathName.Length > 0 && string.Equals(d.PathName, name, StringComparison.OrdinalIgnoreCase))
                ?? _docs.FirstOrDefault(d => string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase))
                ?? _docs.FirstOrDefault(d => d.PathName.Length > 0 && string.Equals(Path.GetFileName(d.PathName), Path.GetFileName(name), StringComparison.OrdinalIgnoreCase)
                                             && !Path.IsPathRooted(name));
        }

        /// <summary>The document of a path, loading it from disk (without activating it) when needed.</summary>
        public SwModelDoc FindOrLoad(string path)
        {
            var doc = Find(path);
            if (doc != null || string.IsNullOrEmpty(path) || !File.Exists(path)) return doc;
            doc = SwDocumentFile.Load(this, path);
            if (doc != null) Register(doc, false);
            return doc;
        }

        internal static swDocumentTypes_e TypeFromExtension(string path)
        {
            switch ((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant())
            {
                case ".sldprt": case ".prtdot": return swDocumentTypes_e.swDocPART;
                case ".sldasm": case ".asmdot": return swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": case ".drwdot": return swDocumentTypes_e.swDocDRAWING;
                default: return swDocumentTypes_e.swDocNONE;
            }
        }

        internal SwModelDoc Create(swDocumentTypes_e type, string path)
        {
            switch (type)
            {
                case swDocumentTypes_e.swDocPART: return new SwPartDoc(this, path);
                case swDocumentTypes_e.swDocASSEMBLY: return new SwAssemblyDoc(this, path);
                case swDocumentTypes_e.swDocDRAWING: return new SwDrawingDoc(this, path);
                default: return null;
            }
        }

        // ------------------------------------------------------------ ISldWorks: documents

        public IModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            Errors = 0; Warnings = 0;
            var doc = Find(FileName);
            if (doc == null)
            {
                if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName)) { Errors = (int)swFileLoadError_e.swFileNotFoundError; return null; }
                var type = TypeFromExtension(FileName);
                if (type == swDocumentTypes_e.swDocNONE || (Type != 0 && Type != (int)type)) { Errors = (int)swFileLoadError_e.swInvalidFileTypeError; return null; }
                doc = SwDocumentFile.Load(this, FileName);
                if (doc == null) { Errors = (int)swFileLoadError_e.swGenericError; return null; }
                doc.ReadOnly = (Options & (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly) != 0
                               || (File.GetAttributes(FileName) & FileAttributes.ReadOnly) != 0;
                if (doc.ReadOnly) Warnings = 2; // swFileLoadWarning_ReadOnly
            }
            if (!string.IsNullOrEmpty(Configuration) && doc.FindConfiguration(Configuration) != null) doc.ShowConfiguration2(Configuration);
            doc.Visible = doc.Visible || !_hiddenTypes.Contains((int)doc.Type);
            Register(doc, doc.Visible);
            return doc;
        }

        public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            var doc = Find(Name);
            if (doc == null) { Errors = (int)swFileLoadError_e.swGenericError; return null; }
            Errors = 0;
            doc.Visible = true;
            SetActive(doc);
            return doc;
        }

        public void CloseDoc(string Name)
        {
            var doc = Find(Name);
            if (doc == null) return;
            _docs.Remove(doc);
            doc.OnClosed();
            RaiseFileClose(doc.PathName, 0);
            if (ReferenceEquals(_active, doc)) SetActive(_docs.LastOrDefault(d => d.Visible));
        }

        /// <summary>
        /// PaperSize, Width and Height are ignored here; SOLIDWORKS uses them for the sheet of a
        /// new drawing.
        /// </summary>
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
        {
            var type = TypeFromExtension(TemplateName);
            if (type == swDocumentTypes_e.swDocNONE || !File.Exists(TemplateName)) return null;
            var doc = SwDocumentFile.Load(this, TemplateName);
            if (doc == null) return null;
            _untitled++;
            doc.PathName = "";
            doc.UntitledName = (type == swDocumentTypes_e.swDocPART ? "Part" : type == swDocumentTypes_e.swDocASSEMBLY ? "Assem" : "Draw") + _untitled;
            doc.Visible = true;
            doc.SetSaveFlag();
            return Register(doc, true);
        }

        public object GetOpenDocumentByName(string DocumentName) => Find(DocumentName);
        public object GetDocuments() => _docs.Cast<object>().ToArray();
        public object GetFirstDocument() => _docs.FirstOrDefault();
        internal SwModelDoc NextAfter(SwModelDoc doc)
        {
            int i = _docs.IndexOf(doc);
            return i >= 0 && i + 1 < _docs.Count ? _docs[i + 1] : null;
        }

        /// <summary>Writes the preview: the bytes a test set on the document (<see cref="SwModelDoc.PreviewBitmap"/>), else a 1×1 bitmap.</summary>
        public bool GetPreviewBitmapFile(string DocumentName, string ConfigName, string BitmapFileName)
        {
            var doc = FindOrLoad(DocumentName);
            if (doc == null || string.IsNullOrEmpty(BitmapFileName)) return false;
            File.WriteAllBytes(BitmapFileName, doc.PreviewBitmap ?? SwExportFiles.Bitmap1x1());
            return true;
        }

        /// <summary>Points the component/view references of a document at another file; a document not in
        /// the session is loaded from disk, changed and written back.</summary>
        public bool ReplaceReferencedDocument(string ReferencingDocument, string ReferencedDocument, string NewReference)
        {
            bool wasLoaded = Find(ReferencingDocument) != null;
            var doc = FindOrLoad(ReferencingDocument);
            if (doc == null) return false;
            bool changed = doc.ReplaceReference(ReferencedDocument, NewReference);
            if (changed && !wasLoaded) { SwDocumentFile.Save(doc, doc.PathName); _docs.Remove(doc); }
            return changed;
        }

        public object GetExportFileData(int FileType)
            => FileType == (int)swExportDataFileType_e.swExportPdfData ? new SwExportPdfData() : null;

        /// <summary>Paths this document references: (file name, full path) pairs; <paramref name="Traverse"/> follows them down.</summary>
        public object GetDocumentDependencies2(string Document, bool Traverse, bool SearchFolders, bool AddReadOnlyInfo)
        {
            var doc = FindOrLoad(Document);
            if (doc == null) return null;
            var seen = new List<string>();
            void Walk(SwModelDoc d)
            {
                foreach (var p in d.References())
                {
                    if (seen.Contains(p, StringComparer.OrdinalIgnoreCase)) continue;
                    seen.Add(p);
                    if (Traverse) { var sub = FindOrLoad(p); if (sub != null) Walk(sub); }
                }
            }
            Walk(doc);
            // SearchFolders and AddReadOnlyInfo are ignored, so the array is always file-name/path
            // pairs; in SOLIDWORKS, AddReadOnlyInfo adds each file's read-only state.
            return seen.SelectMany(p => new[] { Path.GetFileName(p), p }).ToArray();
        }

        // ------------------------------------------------------------ ISldWorks: preferences

        public bool GetUserPreferenceToggle(int UserPreferenceValue) => TogglePreferences.TryGetValue(UserPreferenceValue, out var v) && v;
        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag) => TogglePreferences[UserPreferenceValue] = OnFlag;
        /// <summary>
        /// Here an integer preference never set reads 0, an unset toggle reads false and an unset
        /// string reads ""; SOLIDWORKS returns each preference's own default instead.
        /// </summary>
        public int GetUserPreferenceIntegerValue(int UserPreferenceValue) => IntegerPreferences.TryGetValue(UserPreferenceValue, out var v) ? v : 0;
        /// <summary>
        /// Every value is stored and true returned here; SOLIDWORKS returns false when the value
        /// can't be set.
        /// </summary>
        public bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value) { IntegerPreferences[UserPreferenceValue] = Value; return true; }
        public string GetUserPreferenceStringValue(int UserPreference) => StringPreferences.TryGetValue(UserPreference, out var v) ? v : "";

        // ------------------------------------------------------------ ISldWorks: add-in plumbing

        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            this.AddinCallbacks = AddinCallbacks;
            AddinCookie = Cookie;
            return true;
        }

        /// <summary>Calls an add-in callback the way SolidWorks does, e.g. "OnCmd(910001)": the method of the
        /// callback object by name, with the text between the brackets as its one string argument.</summary>
        public object InvokeCallback(string callback)
        {
            if (AddinCallbacks == null || string.IsNullOrEmpty(callback)) return null;
            int open = callback.IndexOf('(');
            string name = open < 0 ? callback : callback.Substring(0, open);
            string arg = open < 0 ? null : callback.Substring(open + 1).TrimEnd(')');
            var method = AddinCallbacks.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            if (method == null) return null;
            return method.Invoke(AddinCallbacks, method.GetParameters().Length == 0 ? null : new object[] { arg });
        }

        /// <summary>
        /// The cookie is ignored and the one shared CommandManager is returned; SOLIDWORKS gives
        /// the manager of the add-in that the cookie names.
        /// </summary>
        public ICommandManager GetCommandManager(int Cookie) => CommandManager;

        public ITaskpaneView CreateTaskpaneView3(object IconFiles, string ToolTip)
        {
            var view = new SwTaskpaneView(this, IconFiles, ToolTip);
            TaskpaneViews.Add(view);
            return view;
        }

        // ------------------------------------------------------------ events

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;

        public int RaiseActiveDocChange() => ActiveDocChangeNotify?.Invoke() ?? 0;
        public int RaiseFileClose(string fileName, int reason) => FileCloseNotify?.Invoke(fileName, reason) ?? 0;
    }
}
