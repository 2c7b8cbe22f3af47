/*
 * Holds the PropertyStudio user profile: the column layout, auto-fill rules, PDM check-out and
 * check-in options, Document Manager settings, quantity options, cleanup options, card layout and
 * mapping options. SettingsStore persists it at a location built from the two constants below.
 * Load reads the stored profile and passes it through Ensure, which seeds a starter layout on a
 * first run. Save writes the current instance back to the same place. Some defaults, such as the
 * quantity and map property names, depend on L.IsTurkish when the object is created.
 */
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using NorroBex.Modules.PropertyStudio;
using System.Collections.Generic;

namespace NorroBex.Modules.PropertyStudio
{
    public sealed class PsProfile
    {
        /// <summary>
        /// Both Load and Save use these two values to locate the stored profile. If either changes,
        /// profiles saved earlier will no longer be found.
        /// </summary>
        public const string SettingsProduct = "NorroBex";
        public const string SettingsName = "PropertyStudio";

        /// <summary>
        /// The auto-fill rules start empty, and ApplyStarterTemplate does not touch them.
        /// </summary>
        public System.Collections.Generic.List<PsAutoProp> AutoProps { get; set; } = new System.Collections.Generic.List<PsAutoProp>();

        public int Version { get; set; } = 1;
        public List<PsField> Columns { get; set; } = new List<PsField>();

        /// <summary>Sütun listesinden gizlenen özellik adları.</summary>
        public List<string> HiddenProperties { get; set; } = new List<string>();

        public bool OnlyProfileColumns { get; set; }
        public bool IncludeConfigs { get; set; } = true;
        public bool IncludeCutLists { get; set; }
        public bool IncludeDrawings { get; set; }
        public bool SkipToolbox { get; set; } = true;

        /// <summary>Tırnaklı/bağıntılı ham değerler yerine çözülmüş değerler işlenir.</summary>
        public bool ShowResolvedValues { get; set; } = true;

        /// <summary>Kaydederken PDM'de yazma izni alınmamışsa otomatik "Check Out" et.</summary>
        public bool PdmAutoCheckOut { get; set; } = true;

        public bool PdmCheckInAfter { get; set; }

        public string PdmCheckInComment { get; set; } = "PropertyStudio";

        /// <summary>Document Manager lisans anahtarı.</summary>
        public string DmLicenseKey { get; set; } = "";

        /// <summary>Document Manager ile okuma/yazma açık mı.</summary>
        public bool UseDocumentManager { get; set; } = true;

        /// <summary>Adet için kullanılan özellik adı.</summary>
        public string QtyProperty { get; set; } = L.IsTurkish ? "Adet" : "Qty";

        public bool QtyRespectBomSettings { get; set; }

        public bool QtyPerConfig { get; set; } = true;



        public bool QtyWriteZeroForUncounted { get; set; } = true;

        public bool QtyTopAssemblyOne { get; set; } = true;

        /// <summary>Temizliğin koruyacağı özellik adları.</summary>
        public List<string> CleanKeepProperties { get; set; } = new List<string>();

        public bool CleanConfigs { get; set; } = true;
        public bool CleanDrawings { get; set; }

        /// <summary>Kart düzeni.</summary>
        public List<PsField> CardFields { get; set; } = new List<PsField>();
        public bool CardShowConfigFields { get; set; } = true;
        public string MapProperty { get; set; } = L.IsTurkish ? "Stok Kodu" : "Stock Code";
        public string MapFile { get; set; } = "";

        /// <summary>Haritadaki anahtarı okuduğu sütun; boşsa izlenen ilk özellik kullanılır.</summary>
        public string MapFromColumn { get; set; } = "";

        /// <summary>Dosyadaki değerin yazılacağı sütun; "" → aynı ad.</summary>
        public string MapToColumn { get; set; } = "";

        public bool MapIncludeConfigs { get; set; } = true;



        /// <summary>
        /// Ensure reads the loaded object directly, so it runs on every profile SettingsStore
        /// returns, before the caller sees it.
        /// </summary>
        public static PsProfile Load() => Ensure(SettingsStore.Load<PsProfile>(SettingsLocation.Resolve(SettingsProduct), SettingsName));
        public void Save() => SettingsStore.Save(SettingsLocation.Resolve(SettingsProduct), SettingsName, this);

        private static PsProfile Ensure(PsProfile p)
        {
            // The starter template is applied only when both lists are empty. A profile whose card
            // fields were cleared but whose columns remain is returned as it is.
            if (p.CardFields.Count == 0 && p.Columns.Count == 0) p.ApplyStarterTemplate();
            return p;
        }

        /// <summary>Başlangıç sütunlarını kurar ve kart alanlarını onlardan kopyalar.</summary>
        public void ApplyStarterTemplate()
        {
            bool tr = L.IsTurkish;
            // Assigning a new list replaces any existing columns instead of adding to them. Only
            // Description sets a width. Drawn by and Date get default templates, and Revision is a
            // list limited to A through D.
            Columns = new List<PsField>
            {
                new PsField{ Name = tr ? "Açıklama" : "Description", Label = tr ? "Açıklama" : "Description", Width = 220 },
                new PsField{ Name = tr ? "Parça No" : "PartNo", Label = tr ? "Parça No" : "Part No" },
                new PsField{ Name = tr ? "Malzeme" : "Material", Label = tr ? "Malzeme" : "Material" },
                new PsField{ Name = tr ? "Çizen" : "DrawnBy", Label = tr ? "Çizen" : "Drawn by", DefaultTemplate = "{User}" },
                new PsField{ Name = tr ? "Tarih" : "Date", Label = tr ? "Tarih" : "Date", Type="Date", DefaultTemplate = "{Date:dd.MM.yyyy}" },
                new PsField{ Name = tr ? "Revizyon" : "Revision", Label = tr ? "Revizyon" : "Revision", Type="List", Values = new List<string>{ "A","B","C","D" } },
            };
            // Card fields are built as a new list from the columns. Adding or removing card fields
            // later does not change the Columns list.
            CardFields = new List<PsField>(Columns);
        }
    }
}
