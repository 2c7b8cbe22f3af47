/*
 * Exposes a SOLIDWORKS model's custom properties through IPropDocument. The model is either one
 * the caller already has open or one opened by path through SwDocs. Reads, writes and deletes each
 * resolve a property manager for a scope and pass it to SwProps, and Save goes to SwDocs. Cut-list
 * scopes are found once and cached for the object's life.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Sofa.Sw
{
    /// <summary>
    /// IPropDocument over SW custom properties, opened by path or wrapping an open IModelDoc2.
    /// </summary>
    internal sealed class SwPropDocument : IPropDocument, IDisposable
    {
        private readonly SwDocs.OpenResult _open;
        private readonly IModelDoc2 _model;

        /// <summary>
        /// Wraps an already open model; _open stays null, so Dispose leaves that model alone.
        /// </summary>
        public SwPropDocument(IModelDoc2 model)
        {
            _model = model;
            Path = model.GetPathName();
        }

        public SwPropDocument(string path, bool readOnly)
        {
            Path = path;
            _open = SwDocs.Open(path, readOnly, false, "");
            _model = _open.Model;
            // A failed open surfaces as an IOException carrying the open call's error code instead
            // of a half-built object.
            if (_model == null) throw new IOException("OpenDoc6 error " + _open.Errors);
        }

        public string Path { get; }
        public IModelDoc2 Model { get { return _model; } }
        public bool IsReadOnly { get { return SwDocs.IsReadOnly(_model); } }

        public List<PropScope> Scopes(bool includeConfigs, bool includeCutLists)
        {
            var list = SwProps.Scopes(_model, includeConfigs, false);
            if (includeCutLists) list.AddRange(CutLists());
            return list;
        }

        // cached per document
        private List<PropScope> _cutLists;
        /// <summary>
        /// Computed on first use only, so cut lists added to the model afterwards are not seen by
        /// this instance.
        /// </summary>
        private List<PropScope> CutLists() { return _cutLists ?? (_cutLists = SwProps.CutListScopes(_model)); }

        private ICustomPropertyManager Mgr(PropScope scope)
        {
            // A cut-list scope built without its feature, such as one rebuilt from a name, is
            // swapped for the cached scope of the same name. If none matches, the original scope
            // goes to SwProps unchanged.
            if (scope.Kind == PropScopeKind.CutList && scope.CutListFeature == null)
            {
                var found = CutLists().FirstOrDefault(c => c.Name == scope.Name);
                if (found != null) scope = found;
            }
            return SwProps.Manager(_model, scope);
        }

        public List<PropValue> Read(PropScope scope) { return SwProps.ReadAll(Mgr(scope)); }
        public bool Set(PropScope scope, string name, string value, int? type = null)
            => SwProps.Set(Mgr(scope), name, value, type);
        public bool Delete(PropScope scope, string name) => SwProps.Delete(Mgr(scope), name);
        public bool Save(out string error) => SwDocs.Save(_model, out error);

        public void Dispose() { if (_open != null) _open.Dispose(); }
    }
}
