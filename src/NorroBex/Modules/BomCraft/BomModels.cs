/*
 * Holds the persisted settings of the BOM module: column kinds, column and template definitions,
 * options for adding parts from a material list, and a root settings object. Load reads the stored
 * document and passes it through Ensure, which replaces null members and reseeds empty template
 * lists. CreateDefault builds a fresh set whose property names are Turkish or English depending on
 * L.IsTurkish. CurrentTemplate and CurrentErpTemplate resolve the active names with fallbacks, so
 * callers get a template even when the stored name matches none.
 */
using System.Collections.Generic;
using System.Linq;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.Settings;

namespace NorroBex.Modules.BomCraft
{
    /// <summary>Column kinds.</summary>
    public static class BomColumnKinds
    {
        public const string FileName = "FileName";          // without extension
        public const string FileNameExt = "FileNameExt";    // with extension
        public const string Config = "Config";
        public const string LevelNo = "LevelNo";            // 1,2,3… by depth
        public const string Level = "Level";               // formatted path
        public const string QtyTotal = "QtyTotal";          // total for whole top-level assembly
        public const string QtyPerParent = "QtyPerParent";  // qty per unit of its immediate parent
        public const string Property = "Property";          // custom property
        public const string Description = "Description";
        public const string Material = "Material";
        public const string Mass = "Mass";
        public const string Thumbnail = "Thumbnail";
        public const string BoundingSize = "BoundingSize";  // bounding W x D x H
        public const string Path = "Path";
        public const string Folder = "Folder";
        public const string SheetMetal = "SheetMetal";       // is it a sheet-metal part? yes/no
        public const string DocType = "DocType";             // "File (doc type)"

        /// <summary>Kinds whose values come from the SolidWorks model (need to open/COM).</summary>
        public static bool NeedsModel(string kind) =>
            kind == Property || kind == Description || kind == Material || kind == Mass || kind == BoundingSize || kind == SheetMetal;
        /// <summary>
        /// Holds each of the seventeen kind constants once, in declaration order.
        /// </summary>
        public static readonly string[] All = { FileName, FileNameExt, Config, LevelNo, Level, QtyTotal, QtyPerParent, Property, Description, Material, Mass, Thumbnail, BoundingSize, Path, Folder, SheetMetal, DocType };
    }

    public sealed class BomColumn
    {
        public string Kind { get; set; } = BomColumnKinds.FileName;
        public string Header { get; set; } = "";
        public string Property { get; set; } = "";                 // for Kind=Property
        public string Scope { get; set; } = "ConfigThenFile";      // for Property: File | Config | ConfigThenFile
        public double Width { get; set; } = 120;
        /// <summary>
        /// Property columns include scope and property name, so "P:File:Weight" and
        /// "P:Config:Weight" are distinct, while other kinds use the bare kind, so two columns of
        /// the same non-property kind share an Id.
        /// </summary>
        public string Id => Kind == BomColumnKinds.Property ? "P:" + Scope + ":" + Property : Kind;
        /// <summary>
        /// A member-wise copy is enough here because every member is a string or a double.
        /// </summary>
        public BomColumn Clone() => (BomColumn)MemberwiseClone();
    }

    /// <summary>A BOM column set.</summary>
    public sealed class BomTemplate
    {
        public string Name { get; set; } = "";
        public List<BomColumn> Columns { get; set; } = new List<BomColumn>();
        /// <summary>
        /// Each column is cloned, so edits to the copy's columns leave the original template
        /// unchanged.
        /// </summary>
        public BomTemplate Clone() => new BomTemplate { Name = Name, Columns = Columns.Select(c => c.Clone()).ToList() };
    }

    public sealed class BcAddOptions
    {
        public string CodeColumn { get; set; } = "Code";
        public string QtyColumn { get; set; } = "Qty";
        public string ConfigColumn { get; set; } = "";             // optional
        public string MatchBy { get; set; } = "FileName";          // FileName | Property
        public string MatchProperty { get; set; } = "Part Number";
        public List<string> SearchFolders { get; set; } = new List<string>();
        public bool Recursive { get; set; } = true;
        public bool UseFirstOnAmbiguous { get; set; }
        public bool IncludeAssemblies { get; set; } = true;
        public double SpacingMm { get; set; } = 250;
        public int PerRow { get; set; } = 10;
        public string LastFile { get; set; } = "";
    }

    public sealed class BcSettings
    {
        public const string SettingsProduct = "NorroBex";
        public const string SettingsName = "BomCraft";
        public int Version { get; set; } = 1;

        // templates
        public List<BomTemplate> Templates { get; set; } = new List<BomTemplate>();
        /// <summary>
        /// CurrentTemplate matches this against template names without regard to case; an empty or
        /// unknown name selects the first template.
        /// </summary>
        public string ActiveTemplate { get; set; } = "";

        // drawing-table options
        public bool RespectBomChildDisplay { get; set; } = true;
        public bool IncludeToolbox { get; set; } = true;
        public string DescriptionProperty { get; set; } = "Description";
        public string MaterialProperty { get; set; } = "";
        public bool IncludeExcludedFromBom { get; set; }
        public string MassUnit { get; set; } = "kg";               // g | kg | lb | oz
        public int MassDecimals { get; set; } = 3;
        public int ThumbnailSize { get; set; } = 64;

        // export
        public string BomFileName { get; set; } = "{FileName}_BOM_{Date:yyyyMMdd}";

        // Level
        public BcLevelOptions Level { get; set; } = new BcLevelOptions();

        // ERP
        public List<ErpTemplate> ErpTemplates { get; set; } = new List<ErpTemplate>();
        /// <summary>
        /// CurrentErpTemplate resolves this the same way against ErpTemplates.
        /// </summary>
        public string ActiveErpTemplate { get; set; } = "";
        public string ErpOutputFolder { get; set; } = "";          // last used output folder

        // Add
        public BcAddOptions Add { get; set; } = new BcAddOptions();

        // PDM
        public bool PdmAutoCheckOut { get; set; } = true;
        public string PdmCheckInComment { get; set; } = "BomCraft";
        public bool PdmCheckInAfter { get; set; }

        public string DmLicenseKey { get; set; } = "";

        /// <summary>Selected BOM type for Insert/Draw.</summary>
        public BomType DefaultBomType { get; set; }

        /// <summary>
        /// The raw text is read first only to tell an absent or blank document from a real one; a
        /// read that throws leaves raw null, so both cases lead to CreateDefault instead of
        /// deserialising.
        /// </summary>
        public static BcSettings Load()
        {
            var backend = SettingsLocation.Resolve(SettingsProduct);
            string raw = null;
            try { raw = backend.Read(SettingsName); }
            catch { }
            if (string.IsNullOrWhiteSpace(raw)) return CreateDefault();
            // Passing the deserialised object through Ensure lets later code rely on non-null
            // Level, Add, template lists and search folders.
            return Ensure(SettingsStore.Load<BcSettings>(backend, SettingsName));
        }
        /// <summary>
        /// The storage location is resolved on each call, and the whole object is written under the
        /// same name that Load reads.
        /// </summary>
        public void Save() => SettingsStore.Save(SettingsLocation.Resolve(SettingsProduct), SettingsName, this);

        /// <summary>Fill in defaults that older/missing documents wouldn't have.</summary>
        public static BcSettings Ensure(BcSettings s)
        {
            if (s.Level == null) s.Level = new BcLevelOptions();
            if (s.Add == null) s.Add = new BcAddOptions();
            if (s.Templates == null) s.Templates = new List<BomTemplate>();
            if (s.ErpTemplates == null) s.ErpTemplates = new List<ErpTemplate>();
            // This runs after the null checks, so Count never sees null; an emptied list is
            // refilled on every Ensure, so deleting all templates brings the starters back on the
            // next load.
            if (s.Templates.Count == 0) s.Templates.AddRange(StarterTemplates());
            // The ERP presets come from ErpRenderer, in the language chosen by L.IsTurkish.
            if (s.ErpTemplates.Count == 0) s.ErpTemplates.AddRange(ErpRenderer.Presets(L.IsTurkish));
            if (s.ActiveTemplate == null) s.ActiveTemplate = "";
            // This depends on the Add check above having replaced a null Add.
            if (s.Add.SearchFolders == null) s.Add.SearchFolders = new List<string>();
            // Each ERP template, including presets just added, gets non-null Columns and
            // HeaderLines.
            foreach (var tpl in s.ErpTemplates) { if (tpl.Columns == null) tpl.Columns = new List<ErpColumn>(); if (tpl.HeaderLines == null) tpl.HeaderLines = new List<string>(); }
            return s;
        }

        public static BcSettings CreateDefault()
        {
            // The language check is read once, so every localized default in this object uses the
            // same language.
            bool tr = L.IsTurkish;
            // Ensure then adds the starter templates and ERP presets, because the new object
            // starts with empty lists.
            return Ensure(new BcSettings
            {
                DescriptionProperty = tr ? "Açıklama" : "Description",
                Level = new BcLevelOptions { LevelProperty = tr ? "Parça Numarası" : "Part Number", QtyProperty = tr ? "Toplam Adet" : "Total Qty" },
                Add = new BcAddOptions { CodeColumn = tr ? "Kod" : "Code", QtyColumn = tr ? "Adet" : "Qty", MatchProperty = tr ? "Stok Kodu" : "Part Number" }
            });
        }

        /// <summary>
        /// Falls back from a name match that ignores case, to the first template, and then to a new
        /// starter template that is not stored in Templates, so changes to it are not saved.
        /// </summary>
        public BomTemplate CurrentTemplate() =>
            Templates.FirstOrDefault(t => string.Equals(t.Name, ActiveTemplate, System.StringComparison.OrdinalIgnoreCase)) ??
            Templates.FirstOrDefault() ?? StarterTemplates()[0];

        /// <summary>
        /// Uses the same fallback chain as CurrentTemplate, ending with the first ERP preset.
        /// </summary>
        public ErpTemplate CurrentErpTemplate() =>
            ErpTemplates.FirstOrDefault(t => string.Equals(t.Name, ActiveErpTemplate, System.StringComparison.OrdinalIgnoreCase)) ??
            ErpTemplates.FirstOrDefault() ?? ErpRenderer.Presets(L.IsTurkish)[0];

        /// <summary>
        /// Builds new objects on each call, so callers may modify or store the result without
        /// affecting other copies; every Header is left empty.
        /// </summary>
        public static List<BomTemplate> StarterTemplates()
        {
            bool tr = L.IsTurkish;
            return new List<BomTemplate>
            {
                new BomTemplate { Name = tr ? "Standart" : "Standard", Columns = new List<BomColumn> {
                    new BomColumn { Kind = BomColumnKinds.LevelNo, Width = 80 },
                    new BomColumn { Kind = BomColumnKinds.FileName, Width = 200 },
                    new BomColumn { Kind = BomColumnKinds.Config, Width = 110 },
                    new BomColumn { Kind = BomColumnKinds.Description, Width = 220 },
                    new BomColumn { Kind = BomColumnKinds.Material, Width = 130 },
                    new BomColumn { Kind = BomColumnKinds.QtyPerParent, Width = 70 },
                    new BomColumn { Kind = BomColumnKinds.QtyTotal, Width = 70 } } },
                new BomTemplate { Name = tr ? "Resimli" : "With images", Columns = new List<BomColumn> {
                    new BomColumn { Kind = BomColumnKinds.Thumbnail, Width = 70 },
                    new BomColumn { Kind = BomColumnKinds.LevelNo, Width = 80 },
                    new BomColumn { Kind = BomColumnKinds.FileName, Width = 200 },
                    new BomColumn { Kind = BomColumnKinds.Description, Width = 220 },
                    new BomColumn { Kind = BomColumnKinds.Material, Width = 130 },
                    new BomColumn { Kind = BomColumnKinds.Mass, Width = 80 },
                    new BomColumn { Kind = BomColumnKinds.BoundingSize, Width = 130 },
                    new BomColumn { Kind = BomColumnKinds.SheetMetal, Width = 70 },
                    new BomColumn { Kind = BomColumnKinds.QtyTotal, Width = 70 } } },
            };
        }
    }
}
