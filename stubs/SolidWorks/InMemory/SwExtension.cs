// Stand-in for SolidWorks: IModelDocExtension and ISelectionMgr of the in-memory SolidWorks:
// property managers by configuration, SaveAs, document preferences, selection by name, appearance,
// mass properties, Pack and Go, renaming a selected component's document, What's Wrong.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwModelDocExtension : IModelDocExtension
    {
        private readonly SwModelDoc _doc;

        internal SwModelDocExtension(SwModelDoc doc)
        {
            _doc = doc;
            CustomPropertyManager = new IndexedProperty<string, ICustomPropertyManager>(get_CustomPropertyManager);
        }

        public IndexedProperty<string, ICustomPropertyManager> CustomPropertyManager { get; }
        /// <summary>"" gives the file-level properties; a configuration name its own; null for an unknown configuration.</summary>
        public ICustomPropertyManager get_CustomPropertyManager(string ConfigName) => _doc.PropertyManager(ConfigName);

        public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
            => _doc.SaveAs(Name, Options, ExportData, ref Errors, ref Warnings);

        /// <summary>
        /// A preference never set on the document gives 0 here, and a string preference gives "".
        /// SolidWorks gives the document's actual setting. UserPreferenceOption is ignored in this
        /// stub, while SolidWorks uses it for preferences that differ by option.
        /// </summary>
        public int GetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption)
            => _doc.IntegerPreferences.TryGetValue(UserPreferenceValue, out var v) ? v : 0;
        public string GetUserPreferenceString(int UserPreferenceValue, int UserPreferenceOption)
            => _doc.StringPreferences.TryGetValue(UserPreferenceValue, out var v) ? v : "";

        /// <summary>swToolBoxPartType_e of the document, as a test sets it.</summary>
        public int ToolboxPartType { get; set; }

        public bool LoadDraftingStandard(string FilePath)
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath)) return false;
            _doc.DraftingStandard = FilePath;
            _doc.Dirty = true;
            return true;
        }

        /// <summary>Selects by name: "DRAWINGVIEW"/"SHEET", "COMPONENT" ("name@assembly"), "SOLIDBODY", else a feature.</summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption)
        {
            object found = null;
            SwComponent comp = null;
            // Only the part of the name before '@' is matched. X, Y, Z, Callout and SelectOption
            // are ignored, so an empty name selects nothing here. SolidWorks can select the entity
            // at the given point when the name is empty.
            string name = (Name ?? "").Split('@')[0];
            switch ((Type ?? "").ToUpperInvariant())
            {
                case "DRAWINGVIEW":
                    found = (_doc as SwDrawingDoc)?.AllViews().FirstOrDefault(v => v.Name == name);
                    break;
                case "SHEET":
                    found = (_doc as SwDrawingDoc)?.FindSheet(name)?.SheetView;
                    break;
                case "COMPONENT":
                    found = comp = (_doc as SwAssemblyDoc)?.AllComponents().FirstOrDefault(c => c.Name2 == name);
                    break;
                case "SOLIDBODY":
                    found = (_doc as SwPartDoc)?.Bodies.FirstOrDefault(b => b.Name == name);
                    break;
                default:
                    found = _doc.AllFeatures().FirstOrDefault(f => f.Name == name);
                    break;
            }
            if (found == null) return false;
            _doc.Selection.Add(found, Append, Mark, comp);
            return true;
        }

        public object GetMaterialPropertyValues(int Config_opt, object Config_names) => _doc.Appearance.Get(_doc.ConfigurationsFor(Config_opt, Config_names));
        public bool SetMaterialPropertyValues(object MaterialPropertyValues, int Config_opt, object Config_names)
            => _doc.Appearance.Set(MaterialPropertyValues as double[], _doc.ConfigurationsFor(Config_opt, Config_names));
        public bool RemoveMaterialProperty(int Config_opt, object Config_names) => _doc.Appearance.Remove(_doc.ConfigurationsFor(Config_opt, Config_names));

        public IMassProperty CreateMassProperty() => _doc.Type == swDocumentTypes_e.swDocDRAWING ? null : new SwMassProperty(_doc);

        public PackAndGo GetPackAndGo() => _doc.Type == swDocumentTypes_e.swDocDRAWING || _doc.PathName.Length == 0 ? null : new SwPackAndGo(_doc);
        public object SavePackAndGo(PackAndGo PackAndGo) => (PackAndGo as SwPackAndGo)?.Save();

        /// <summary>Renames the document of the component selected in an assembly (within the session;
        /// the file is written under the new name when the assembly is saved). 0 when renamed.</summary>
        public int RenameDocument(string NewName)
        {
            var comp = _doc.Selection.Objects.OfType<SwComponent>().FirstOrDefault();
            if (!(_doc is SwAssemblyDoc asm) || comp == null) return (int)swRenameDocumentError_e.swRenameDocumentError_Failed;
            if (string.IsNullOrWhiteSpace(NewName) || NewName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return (int)swRenameDocumentError_e.swRenameDocumentError_InvalidName;
            string oldPath = comp.PathName;
            string newPath = Path.Combine(Path.GetDirectoryName(oldPath) ?? "", NewName + Path.GetExtension(oldPath));
            if (File.Exists(newPath) || _doc.App.Find(newPath) != null) return (int)swRenameDocumentError_e.swRenameDocumentError_NameAlreadyExists;
            var model = comp.Model;
            if (model == null || model.ReadOnly) return (int)swRenameDocumentError_e.swRenameDocumentError_ReadOnly;
            model.PathName = newPath;
            model.Dirty = true;
            foreach (var d in _doc.App.Documents.ToList()) d.ReplaceReference(oldPath, newPath);
            asm.Dirty = true;
            return (int)swRenameDocumentError_e.swRenameDocumentError_None;
        }

        public int GetWhatsWrongCount() => _doc.AllFeatures().Count(f => f.ErrorCode != 0);

        public bool GetWhatsWrong(out object Features, out object ErrorCodes, out object WarningOrErrors)
        {
            var list = _doc.AllFeatures().Where(f => f.ErrorCode != 0).ToList();
            Features = list.Cast<object>().ToArray();
            ErrorCodes = list.Select(f => f.ErrorCode).ToArray();
            WarningOrErrors = list.Select(f => f.IsWarning).ToArray();
            return list.Count > 0;
        }
    }

    /// <summary>The selection of a document: objects with their mark and the component they were picked in.</summary>
    public partial class SwSelectionMgr : ISelectionMgr
    {
        private readonly List<(object Obj, int Mark, SwComponent Comp)> _items = new List<(object, int, SwComponent)>();

        public IEnumerable<object> Objects => _items.Select(i => i.Obj);

        public void Add(object obj, bool append, int mark, SwComponent comp)
        {
            if (!append) _items.Clear();
            if (_items.Any(i => ReferenceEquals(i.Obj, obj))) return;
            _items.Add((obj, mark, comp));
        }

        public void Clear() => _items.Clear();

        private List<(object Obj, int Mark, SwComponent Comp)> Marked(int mark) => _items.Where(i => mark == -1 || i.Mark == mark).ToList();
        private (object Obj, int Mark, SwComponent Comp)? At(int index, int mark)
        {
            var l = Marked(mark);
            return index >= 1 && index <= l.Count ? l[index - 1] : ((object, int, SwComponent)?)null;
        }

        public int GetSelectedObjectCount2(int Mark) => Marked(Mark).Count;
        public object GetSelectedObject6(int Index, int Mark) => At(Index, Mark)?.Obj;
        public IComponent2 GetSelectedObjectsComponent4(int Index, int Mark) => At(Index, Mark)?.Comp;

        public int GetSelectedObjectType3(int Index, int Mark)
        {
            switch (At(Index, Mark)?.Obj)
            {
                case SwComponent _: return (int)swSelectType_e.swSelCOMPONENTS;
                case SwFace _: return (int)swSelectType_e.swSelFACES;
                case SwBody _: return (int)swSelectType_e.swSelSOLIDBODIES;
                case SwFeature _: return (int)swSelectType_e.swSelBODYFEATURES;
                case SwView _: return (int)swSelectType_e.swSelDRAWINGVIEWS;
                default: return (int)swSelectType_e.swSelNOTHING;
            }
        }
    }
}
