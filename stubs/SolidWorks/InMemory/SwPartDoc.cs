// Stand-in for SolidWorks: a part of the in-memory SolidWorks: bodies (with the values a test sets in
// place of geometry), material per configuration, weldment/sheet-metal flags, DXF export, events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwPartDoc : SwModelDoc, PartDoc
    {
        public SwPartDoc(SwApp app, string path) : base(app, path, swDocumentTypes_e.swDocPART) { AddConfiguration("Default"); Dirty = false; }

        public List<SwBody> Bodies { get; } = new List<SwBody>();

        public SwBody AddBody(string name, bool sheetMetal = false)
        {
            var b = new SwBody(this, name) { SheetMetal = sheetMetal };
            Bodies.Add(b);
            return b;
        }

        // ------------------------------------------------------------ IPartDoc

        public object GetBodies2(int BodyType, bool BVisibleOnly)
            => Bodies.Where(b => (BodyType == (int)swBodyType_e.swAllBodies || b.BodyType == BodyType) && (!BVisibleOnly || b.Visible))
                     .Cast<object>().ToArray();

        /// <summary>A weldment part carries a "Weldment" feature.</summary>
        public bool IsWeldment() => AllFeatures().Any(f => f.TypeName == "Weldment");

        public object FeatureByName(string Name) => AllFeatures().FirstOrDefault(f => f.Name == Name);

        public string GetMaterialPropertyName2(string ConfigName, out string Database)
        {
            var c = string.IsNullOrEmpty(ConfigName) ? ActiveConfiguration : FindConfiguration(ConfigName);
            Database = c?.MaterialDatabase ?? "";
            return c?.Material ?? "";
        }

        public void SetMaterialPropertyName2(string ConfigName, string Database, string Name)
        {
            var c = string.IsNullOrEmpty(ConfigName) ? ActiveConfiguration : FindConfiguration(ConfigName);
            if (c == null) return;
            c.Material = Name ?? "";
            c.MaterialDatabase = Database ?? "";
            Dirty = true;
        }

        /// <summary>Writes a minimal DXF; the flat pattern (Action 1) needs a sheet-metal body.</summary>
        public bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object Alignment, bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views)
        {
            // Only the target folder and, for Action 1, a sheet-metal body are checked. ModelName,
            // ExportToSingleFile, alignment, flips, sheet-metal options and views are ignored, and
            // the file holds no model geometry, unlike SolidWorks.
            if (string.IsNullOrEmpty(FilePath) || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(FilePath)))) return false;
            if (Action == 1 && !Bodies.Any(b => b.SheetMetal)) return false;
            File.WriteAllText(FilePath, SwExportFiles.Dxf(Title));
            return true;
        }

        // ------------------------------------------------------------ events

        public event DPartDocEvents_FileSaveNotifyEventHandler FileSaveNotify;
        public event DPartDocEvents_FileSaveAsNotify2EventHandler FileSaveAsNotify2;
        public event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        public event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        protected override int FireFileSaveNotify(string fileName) => FileSaveNotify?.Invoke(fileName) ?? 0;
        protected override int FireFileSaveAsNotify2(string fileName) => FileSaveAsNotify2?.Invoke(fileName) ?? 0;
        protected override int FireFileSavePostNotify(int saveType, string fileName) => FileSavePostNotify?.Invoke(saveType, fileName) ?? 0;
        protected override int FireDestroyNotify2(int destroyType) => DestroyNotify2?.Invoke(destroyType) ?? 0;
    }
}
