/*
 * Reads and edits custom properties of a SOLIDWORKS file on disk through the Document Manager COM
 * library. One Document Manager application object is created per key and kept in static fields,
 * so instances opened with the same key reuse it. Each instance opens one document in its
 * constructor and lists file and configuration scopes. It reads properties with their link text
 * and evaluated values and changes them through Set and Delete, which reach the file only after
 * Save. Dispose closes the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swdocumentmgr;

namespace Sofa.Sw
{
    /// <summary>
    /// IPropDocument over the SOLIDWORKS Document Manager: file and configuration properties
    /// straight from disk, without opening the document in SOLIDWORKS. Cut lists are not
    /// offered (callers read those through SwPropDocument).
    /// </summary>
    internal sealed class DmPropDocument : IPropDocument, IDisposable
    {
        /// <summary>
        /// Shared by all instances and rebuilt only when a call passes a key different from _key.
        /// </summary>
        private static SwDMApplication _app;
        private static string _key;
        private readonly SwDMDocument _doc;

        /// <summary>
        /// Throws IOException with the open error when no document comes back, so a constructed
        /// instance always holds an open document. readOnly goes to the open call and also gates
        /// Set, Delete and Save.
        /// </summary>
        public DmPropDocument(string path, string dmKey, bool readOnly)
        {
            Path = path;
            IsReadOnly = readOnly;
            SwDmDocumentOpenError err;
            _doc = App(dmKey).GetDocument(path, DmType(path), readOnly, out err);
            if (_doc == null) throw new IOException("Document Manager: " + err);
        }

        /// <summary>
        /// Probes the key by building or reusing the application object. Any failure, such as a
        /// blank key or a missing install, becomes false with the exception message in error.
        /// </summary>
        public static bool IsAvailable(string key, out string error)
        {
            error = null;
            try { return App(key) != null; }
            catch (Exception e) { error = e.Message; return false; }
        }

        private static SwDMApplication App(string key)
        {
            // The cached key is compared as given, while the trimmed key is what GetApplication
            // receives.
            if (_app != null && _key == key) return _app;
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Document Manager key missing");
            var t = Type.GetTypeFromProgID("SwDocumentMgr.SwDMClassFactory")
                ?? throw new InvalidOperationException("Document Manager not installed");
            var f = (ISwDMClassFactory)Activator.CreateInstance(t);
            _app = f.GetApplication(key.Trim());
            _key = key;
            return _app;
        }

        /// <summary>
        /// Anything other than a part, assembly or drawing is opened as an unknown type.
        /// </summary>
        private static SwDmDocumentType DmType(string path)
        {
            switch (SwDocs.TypeFromPath(path))
            {
                case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART: return SwDmDocumentType.swDmDocumentPart;
                case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY: return SwDmDocumentType.swDmDocumentAssembly;
                case SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING: return SwDmDocumentType.swDmDocumentDrawing;
                default: return SwDmDocumentType.swDmDocumentUnknown;
            }
        }

        public string Path { get; }
        public bool IsReadOnly { get; }

        /// <summary>
        /// The file scope comes first, then one scope per configuration name. Cut-list scopes are
        /// never added, whatever includeCutLists says.
        /// </summary>
        public List<PropScope> Scopes(bool includeConfigs = true, bool includeCutLists = false)
        {
            var list = new List<PropScope> { PropScope.FileScope };
            if (includeConfigs)
                foreach (string c in SwDocs.ToObjects(_doc.ConfigurationManager.GetConfigurationNames()).OfType<string>())
                    list.Add(PropScope.Config(c));
            return list;
        }

        private ISwDMConfiguration Config(PropScope scope)
            => scope.Kind == PropScopeKind.Config ? _doc.ConfigurationManager.GetConfigurationByName(scope.Name) as ISwDMConfiguration : null;

        public List<PropValue> Read(PropScope scope)
        {
            var list = new List<PropValue>();
            object names = null, types = null, linked = null, values = null;
            // Needs ISwDMDocument13 for the file and ISwDMConfiguration5 for a configuration. When
            // the cast fails or the configuration is missing, the four out values stay null.
            if (scope.Kind == PropScopeKind.File)
                (_doc as ISwDMDocument13)?.GetAllCustomPropertyNamesAndValues(out names, out types, out linked, out values);
            else if (Config(scope) is ISwDMConfiguration5 c)
                c.GetAllCustomPropertyNamesAndValues(out names, out types, out linked, out values);
            object[] nm = SwDocs.ToObjects(names), tp = SwDocs.ToObjects(types), lk = SwDocs.ToObjects(linked), vl = SwDocs.ToObjects(values);
            for (int i = 0; i < nm.Length; i++)
            {
                // Each index is checked against the other arrays' lengths. A linked property keeps
                // its link text as Raw and the evaluated text as Resolved. An unlinked "Steel"
                // gives "Steel" in both. A missing type defaults to text.
                string link = i < lk.Length ? lk[i] as string : null, value = i < vl.Length ? vl[i] as string : null;
                list.Add(new PropValue
                {
                    Name = nm[i] as string,
                    Type = i < tp.Length ? Convert.ToInt32(tp[i]) : (int)SwDmCustomInfoType.swDmCustomInfoText,
                    Raw = string.IsNullOrEmpty(link) ? value : link,
                    Resolved = value,
                    Linked = !string.IsNullOrEmpty(link)
                });
            }
            return list;
        }

        public bool Set(PropScope scope, string name, string value, int? type = null)
        {
            if (IsReadOnly || string.IsNullOrWhiteSpace(name) || scope.Kind == PropScopeKind.CutList) return false;
            // The name match ignores case, and the property keeps its stored spelling because
            // old.Name is what gets written.
            var old = Read(scope).FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            // The property is then re-added below with the new type. For example, a text property
            // set with a number type is removed and added back as a number.
            if (old != null && type.HasValue && old.Type != type.Value) { Delete(scope, name); old = null; }   // DM cannot change a type in place
            var c = Config(scope);
            // A missing configuration returns false instead of falling through to the file's
            // properties.
            if (scope.Kind == PropScopeKind.Config && c == null) return false;
            if (old != null)
            {
                if (c != null) c.SetCustomProperty(old.Name, value ?? ""); else _doc.SetCustomProperty(old.Name, value ?? "");
                return true;
            }
            // New properties default to text, and a null value is written as an empty string.
            var t = (SwDmCustomInfoType)(type ?? (int)SwDmCustomInfoType.swDmCustomInfoText);
            return c != null ? c.AddCustomProperty(name, t, value ?? "") : _doc.AddCustomProperty(name, t, value ?? "");
        }

        public bool Delete(PropScope scope, string name)
        {
            if (IsReadOnly || scope.Kind == PropScopeKind.CutList) return false;
            var c = Config(scope);
            // A missing configuration returns false instead of deleting a file-level property with
            // that name.
            if (scope.Kind == PropScopeKind.Config) return c != null && c.DeleteCustomProperty(name);
            return _doc.DeleteCustomProperty(name);
        }

        public bool Save(out string error)
        {
            error = null;
            // A read-only document is refused without calling Save and reports the read-only save
            // error name.
            if (IsReadOnly) { error = SwDmDocumentSaveError.swDmDocumentSaveErrorReadOnly.ToString(); return false; }
            var r = (SwDmDocumentSaveError)_doc.Save();
            if (r != SwDmDocumentSaveError.swDmDocumentSaveErrorNone) error = r.ToString();
            return r == SwDmDocumentSaveError.swDmDocumentSaveErrorNone;
        }

        /// <summary>
        /// Close errors are swallowed so Dispose never throws.
        /// </summary>
        public void Dispose() { try { _doc.CloseDoc(); } catch { } }
    }
}
