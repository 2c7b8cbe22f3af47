/*
 * Holds the persisted DrawPress preferences as one object of sub-settings plus PDM check-out and
 * check-in flags, read from and written to a settings store resolved from the product name. Load
 * and Clone both pass their result through Ensure. Ensure replaces a missing root, sub-object or
 * list with an empty instance. It also seeds starter convert rules and merge lists when those are
 * empty.
 */
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.Util;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Kalıcı ayarlar.
    /// </summary>
    public sealed class DpSettings
    {
        /// <summary>
        /// Load and Save both locate the store from these two values, so changing either makes Load
        /// look somewhere other than where earlier Save calls wrote.
        /// </summary>
        public const string SettingsProduct = "NorroBex";
        public const string SettingsName = "DrawPress";

        public int Version { get; set; } = 1;

        /// <summary>
        /// These defaults only cover construction; a stored file can still set any of them to null,
        /// which is why Ensure checks each one again.
        /// </summary>
        public DpConvertSettings Convert { get; set; } = new DpConvertSettings();
        public DpExportPrefs Export { get; set; } = new DpExportPrefs();
        public DpMergeSettings Merge { get; set; } = new DpMergeSettings();
        public DpTemplateSettings Template { get; set; } = new DpTemplateSettings();
        public DpQrSettings Qr { get; set; } = new DpQrSettings();
        public DpStampSettings Stamp { get; set; } = new DpStampSettings();

        /// <summary>Otomatik çizim üretim ayarları.</summary>
        public DpAutoDrawingSettings AutoDrawing { get; set; } = new DpAutoDrawingSettings();

        /// <summary>PDM'den otomatik check-out (varsayılan AÇIK).</summary>
        public bool PdmAutoCheckOut { get; set; } = true;
        public bool PdmCheckInAfter { get; set; }  // varsayılan KAPALI
        public string PdmCheckInComment { get; set; } = "DrawPress";

        public static DpSettings Load()
        {
            // If the store returns null or a partial object, Ensure still hands back a fully
            // populated instance.
            return Ensure(SettingsStore.Load<DpSettings>(SettingsLocation.Resolve(SettingsProduct), SettingsName));
        }

        public void Save()
        {
            SettingsStore.Save(SettingsLocation.Resolve(SettingsProduct), SettingsName, this);
        }

        public DpSettings Clone()
        {
            // Because the copy also goes through Ensure, cloning an instance whose rule list was
            // emptied gives a copy with the three starter rules, not an exact copy.
            return Ensure(Json.Deserialize<DpSettings>(Json.Serialize(this)));
        }

        /// <summary>
        /// Mutates and returns the same instance, or a new one when s is null, so callers must use
        /// the return value.
        /// </summary>
        public static DpSettings Ensure(DpSettings s)
        {
            if (s == null) s = new DpSettings();
            if (s.Convert == null) s.Convert = new DpConvertSettings();
            if (s.Export == null) s.Export = new DpExportPrefs();
            if (s.Merge == null) s.Merge = new DpMergeSettings();
            if (s.Template == null) s.Template = new DpTemplateSettings();
            if (s.Qr == null) s.Qr = new DpQrSettings();
            if (s.Stamp == null) s.Stamp = new DpStampSettings();
            if (s.AutoDrawing == null) s.AutoDrawing = new DpAutoDrawingSettings();
            // The nested lists are checked only after their parents, so Convert, Merge and
            // Template are known to be non-null here.
            if (s.Convert.Rules == null) s.Convert.Rules = new System.Collections.Generic.List<DpFormatRule>();
            if (s.Merge.Groups == null) s.Merge.Groups = new System.Collections.Generic.List<DpRouteGroup>();
            if (s.Merge.RequiredFields == null) s.Merge.RequiredFields = new System.Collections.Generic.List<DpRequiredField>();
            if (s.Template.SizeMappings == null) s.Template.SizeMappings = new System.Collections.Generic.List<DpSizeTemplate>();
            // An empty rule list counts as unset: if a user deletes every rule, the next Load
            // restores the three starter rules.
            if (s.Convert.Rules.Count == 0) s.ApplyStarterRules();
            // Seeds only when both lists are empty; with zero groups but one required field, both
            // lists are kept as they are.
            if (s.Merge.Groups.Count == 0 && s.Merge.RequiredFields.Count == 0) s.ApplyStarterMerge();
            return s;
        }

        /// <summary>Dönüştürme başlangıç kuralları.</summary>
        public void ApplyStarterRules()
        {
            // Replaces the whole list. The PDF rule leaves Enabled at its class default, while DXF
            // and STEP are set to disabled.
            Convert.Rules = new System.Collections.Generic.List<DpFormatRule>
            {
                new DpFormatRule { Format = "Pdf", Parts = false, Assemblies = false, Drawings = true,
                                   FolderMode = "Subfolder", Folder = "PDF", NameTemplate = "{FileName}" },
                new DpFormatRule { Format = "Dxf", Enabled = false, Parts = false, Assemblies = false, Drawings = true,
                                   FolderMode = "Subfolder", Folder = "DXF", NameTemplate = "{FileName}" },
                new DpFormatRule { Format = "Step", Enabled = false, Parts = true, Assemblies = true, Drawings = false,
                                   FolderMode = "Subfolder", Folder = "STEP", NameTemplate = "{FileName}" },
            };
        }

        /// <summary>Rota/not toplama başlangıç grupları + zorunlu alanlar.</summary>
        public void ApplyStarterMerge()
        {
            // The language is read once, so starter names are stored in whatever language is
            // active at seeding and do not change later. In Turkish, Values lists both the Turkish
            // and the English words, separated by semicolons.
            bool tr = L.IsTurkish;
            Merge.Groups = new System.Collections.Generic.List<DpRouteGroup>
            {
                new DpRouteGroup { Name = tr ? "Lazer" : "Laser",
                                   Values = tr ? "Lazer; Laser" : "Laser", Order = 1 },
                new DpRouteGroup { Name = tr ? "Talaşlı" : "Machining",
                                   Values = tr ? "Talaşlı; Talaşlı İmalat; Machining" : "Machining", Order = 2 },
                new DpRouteGroup { Name = tr ? "Kaynak" : "Welding",
                                   Values = tr ? "Kaynak; Welding" : "Welding", Order = 3 },
                new DpRouteGroup { Name = tr ? "Montaj" : "Assembly",
                                   Values = tr ? "Montaj; Assembly" : "Assembly", Order = 4 },
            };
            // Replaces any existing required fields, just as the groups above are replaced.
            Merge.RequiredFields = new System.Collections.Generic.List<DpRequiredField>
            {
                new DpRequiredField { Name = tr ? "Çizen" : "DrawnBy",
                                      Label = tr ? "Çizen" : "Drawn by", Source = "Any" },
                new DpRequiredField { Name = tr ? "Malzeme" : "Material",
                                      Label = tr ? "Malzeme" : "Material", Source = "Model" },
            };
        }
    }
}
