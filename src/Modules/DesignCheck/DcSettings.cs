/*
 * Defines the stored Design Check configuration: rules made of a type name plus a string parameter
 * dictionary, on-save fill rules, save-mode and PDF options, and the matching helpers that rules
 * use. DcRuleTypes supplies, for each rule type, the document kinds it applies to and its
 * parameters with defaults; Create turns these into a new rule, and StarterRules builds the
 * default set. DcSettings.Load reads the stored settings and falls back to defaults plus starter
 * rules when nothing is stored. Ensure replaces null collections so callers can iterate without
 * null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Settings;

namespace NorroBex.Modules.DesignCheck
{
    /// <summary>Bir denetleme kuralı: tür + Params sözlüğü. Aynı tür birden çok kez
    /// olabilir — Name ile ayırt edilir.</summary>
    public sealed class DcRule
    {
        /// <summary>
        /// A new 32-hex-digit identifier for each rule; Clone copies it unchanged.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Type { get; set; } = DcRuleTypes.RequiredProperty;
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        /// <summary>"Error" | "Warning".</summary>
        public string Severity { get; set; } = "Error";
        /// <summary>Hangi belge türüne uygulanacağı.</summary>
        public bool Part { get; set; } = true;
        public bool Assembly { get; set; } = true;
        public bool Drawing { get; set; } = false;
        /// <summary>Kaydetme sırasında da çalışır mı. Varsayılan kapalı.</summary>
        public bool OnSave { get; set; } = false;
        /// <summary>
        /// Parameter keys are case-insensitive, so "pattern" and "Pattern" address the same entry.
        /// </summary>
        public Dictionary<string, string> Params { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the default when Params is null, the key is absent or its value is null; an
        /// empty string is returned as-is.
        /// </summary>
        public string P(string key, string def = "") { return Params != null && Params.TryGetValue(key, out var v) && v != null ? v : def; }
        /// <summary>
        /// Unparseable text falls back to the default: "yes" gives def, while "True" parses as
        /// true.
        /// </summary>
        public bool PBool(string key, bool def = false) { bool b; return bool.TryParse(P(key, def ? "true" : "false"), out b) ? b : def; }
        /// <summary>
        /// Uses the same fallback: "abc" gives def, "5" gives 5.
        /// </summary>
        public int PInt(string key, int def = 0) { int n; return int.TryParse(P(key, def.ToString()), out n) ? n : def; }
        public List<string> PList(string key) { return DcMatch.SplitList(P(key, "")); }
        /// <summary>
        /// Every severity other than "Warning" (compared case-insensitively) counts as an error,
        /// including an empty or misspelled value.
        /// </summary>
        public bool IsError { get { return !string.Equals(Severity, "Warning", StringComparison.OrdinalIgnoreCase); } }

        public DcRule Clone()
        {
            // MemberwiseClone shares the Params dictionary with the source, so a new
            // case-insensitive copy is made to keep edits on the clone separate.
            var c = (DcRule)MemberwiseClone();
            c.Params = new Dictionary<string, string>(Params ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            return c;
        }
    }

    /// <summary>
    /// Describes one editable parameter of a rule type, used to build its input control.
    /// </summary>
    public sealed class DcParamDef
    {
        public string Key;
        /// <summary>"Text" | "Number" | "Combo" | "EditableCombo" | "Check".</summary>
        public string Kind = "Text";
        /// <summary>
        /// Choices offered by the Combo and EditableCombo kinds.
        /// </summary>
        public string[] Options;
        public string Default = "";
    }

    public static class DcRuleTypes
    {
        public const string RequiredProperty = "RequiredProperty";
        public const string MaterialAssigned = "MaterialAssigned";
        public const string FileNameRegex = "FileNameRegex";
        public const string ConfigNameRegex = "ConfigNameRegex";
        public const string MissingReferences = "MissingReferences";
        public const string RebuildErrors = "RebuildErrors";
        public const string SuppressedFeatures = "SuppressedFeatures";
        public const string DanglingDimensions = "DanglingDimensions";
        public const string SheetFormat = "SheetFormat";
        public const string TitleBlockProperties = "TitleBlockProperties";
        public const string Units = "Units";
        public const string DraftingStandard = "DraftingStandard";
        /// <summary>
        /// Lists all twelve rule types.
        /// </summary>
        public static readonly string[] All = new[] {
            RequiredProperty, MaterialAssigned, FileNameRegex, ConfigNameRegex, MissingReferences,
            RebuildErrors, SuppressedFeatures, DanglingDimensions, SheetFormat, TitleBlockProperties, Units, DraftingStandard };

        /// <summary>Kural türünün belge türüne uygun olup olmadığı.</summary>
        public static bool Supports(string type, string docKind)
        {
            switch (type)
            {
                case MaterialAssigned: return docKind == "Part";
                // These types apply to parts and assemblies, not drawings.
                case ConfigNameRegex: case RebuildErrors: case SuppressedFeatures: return docKind != "Drawing";
                // Applies to assemblies and drawings only.
                case MissingReferences: return docKind != "Part";
                case DanglingDimensions: case SheetFormat: case TitleBlockProperties: return docKind == "Drawing";
                default: return true;   // Dosya adı / özelliğe bağlı kurallar her belge türünde
            }
        }

        /// <summary>Türün parametre tanımı — panel bunu dinamik düzene çevirir.</summary>
        public static List<DcParamDef> Params(string type)
        {
            // Each parameter's Default is copied into new rules by Create; the default property
            // names follow the UI language.
            switch (type)
            {
                case RequiredProperty:
                    return new List<DcParamDef> {
                        new DcParamDef { Key = "Property", Default = Sofa.Core.Localization.L.IsTurkish ? "Açıklama" : "Description" },
                        new DcParamDef { Key = "Scope", Kind = "Combo", Options = new[] {"ConfigOrFile","File","Config"}, Default = "ConfigOrFile" },
                        new DcParamDef { Key = "Mode", Kind = "Combo", Options = new[] {"NonEmpty","Regex","List"}, Default = "NonEmpty" },
                        new DcParamDef { Key = "Pattern" },
                        new DcParamDef { Key = "Values" },
                        new DcParamDef { Key = "IgnoreCase", Kind = "Check", Default = "true" },
                    };
                case MaterialAssigned: return new List<DcParamDef> { new DcParamDef { Key = "Values" } };
                case FileNameRegex: return new List<DcParamDef> { new DcParamDef { Key = "Pattern", Default = "^[A-Za-z0-9_.\\-]+$" }, new DcParamDef { Key = "IgnoreCase", Kind = "Check", Default = "true" } };
                case ConfigNameRegex: return new List<DcParamDef> { new DcParamDef { Key = "Pattern", Default = "^(Default|Varsayılan|[A-Z0-9\\-]+)$" }, new DcParamDef { Key = "IgnoreCase", Kind = "Check", Default = "true" } };
                case RebuildErrors: return new List<DcParamDef> { new DcParamDef { Key = "IncludeWarnings", Kind = "Check", Default = "false" } };
                case SuppressedFeatures: return new List<DcParamDef> { new DcParamDef { Key = "MaxCount", Kind = "Number", Default = "0" } };
                case DanglingDimensions: return new List<DcParamDef> { new DcParamDef { Key = "DimensionsOnly", Kind = "Check", Default = "false" } };
                case SheetFormat: return new List<DcParamDef> {
                    new DcParamDef { Key = "Mode", Kind = "Combo", Options = new[] {"Regex","List"}, Default = "List" },
                    new DcParamDef { Key = "Pattern" }, new DcParamDef { Key = "Values" } };
                case TitleBlockProperties: return new List<DcParamDef> {
                    new DcParamDef { Key = "Properties", Default = Sofa.Core.Localization.L.IsTurkish ? "Çizen; Tarih" : "DrawnBy; Date" },
                    new DcParamDef { Key = "ModelProperties", Default = Sofa.Core.Localization.L.IsTurkish ? "Açıklama" : "Description" } };
                case Units: return new List<DcParamDef> {
                    new DcParamDef { Key = "UnitSystem", Kind = "Combo", Options = new[] {"MMGS","MKS","CGS","IPS","Custom"}, Default = "MMGS" } };
                case DraftingStandard: return new List<DcParamDef> {
                    new DcParamDef { Key = "Standard", Kind = "EditableCombo", Options = new[] {"ISO","ANSI","DIN","JIS","BS","GOST","GB"}, Default = "ISO" } };
            }
            // Unknown types get no parameters.
            return new List<DcParamDef>();
        }

        public static DcRule Create(string type, string name = null)
        {
            var r = new DcRule { Type = type, Name = name ?? "" };
            // Seeds every declared parameter with its default, with null defaults stored as "".
            foreach (var p in Params(type)) r.Params[p.Key] = p.Default ?? "";
            // Part and Assembly follow Supports directly.
            r.Part = Supports(type, "Part"); r.Assembly = Supports(type, "Assembly");
            // Drawing starts enabled only for the four drawing-oriented types: RequiredProperty
            // supports drawings, but it is created with Drawing off, while FileNameRegex is
            // created with Drawing on.
            r.Drawing = Supports(type, "Drawing") && (type == DanglingDimensions || type == SheetFormat || type == TitleBlockProperties || type == FileNameRegex);
            return r;
        }
    }

    /// <summary>Eşleşme denetimi — Boş / Desen(regex) / Liste.</summary>
    public static class DcMatch
    {
        /// <summary>null ise geçti; aksi halde sorun nedeni ("Empty"|"NoMatch"|"NotInList"|"BadRegex").</summary>
        public static string Check(string value, string mode, string pattern, IEnumerable<string> values, bool ignoreCase)
        {
            // Values are trimmed first, so a value of spaces only counts as empty in every mode.
            string v = (value ?? "").Trim();
            // Mode names match case-insensitively; null or any unknown mode acts as "NonEmpty".
            switch ((mode ?? "NonEmpty").ToLowerInvariant())
            {
                case "regex":
                    // An empty value fails as "Empty" before matching, even when the pattern would
                    // accept an empty string.
                    if (v.Length == 0) return "Empty";
                    // The match is limited to one second; when ignoreCase is false, no options are
                    // used.
                    try { return System.Text.RegularExpressions.Regex.IsMatch(v, pattern ?? "", ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant : System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1)) ? null : "NoMatch"; }
                    catch (ArgumentException) { return "BadRegex"; }
                    catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { return "BadRegex"; }
                case "list":
                    if (v.Length == 0) return "Empty";
                    var cmp = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
                    // Entries are trimmed before comparing; with ignoreCase, "steel" matches the
                    // list entry " Steel ".
                    return (values ?? Enumerable.Empty<string>()).Any(x => cmp.Equals((x ?? "").Trim(), v)) ? null : "NotInList";
                default: return v.Length > 0 ? null : "Empty";
            }
        }

        /// <summary>
        /// Passes null values, which the regex branch does not use.
        /// </summary>
        public static bool RegexOk(string value, string pattern, bool ignoreCase) { return Check(value, "Regex", pattern, null, ignoreCase) == null; }

        /// <summary>";" veya satır sonu ile ayrılmış metni temizlenmiş listeye çevirir.</summary>
        public static List<string> SplitList(string s)
        {
            // Example: "A; B\n\nC;" becomes [A, B, C], with blanks and whitespace-only entries
            // dropped.
            return (s ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }

    /// <summary>Kaydet'te otomatik doldurma kuralı — özellik adı + şablon (token'lar
    /// TokenTemplate: {FileName} {Folder} {FolderName} {Path} {Config} {Prop:Ad}).</summary>
    public sealed class DcFill
    {
        public bool Enabled { get; set; } = true;
        public string Name { get; set; } = "";
        public string Template { get; set; } = "";
        /// <summary>"File" | "Config".</summary>
        public string Scope { get; set; } = "File";
        /// <summary>"IfEmpty" | "Always" (doluysa da şablonla yaz).</summary>
        public string Mode { get; set; } = "IfEmpty";
        public bool Part { get; set; } = true;
        public bool Assembly { get; set; } = true;
        public bool Drawing { get; set; } = true;
    }

    /// <summary>Tasarım Denetimi ayarları.</summary>
    public sealed class DcSettings
    {
        /// <summary>
        /// Product and name used to locate and key the settings storage.
        /// </summary>
        public const string SettingsProduct = "NorroBex";
        public const string SettingsName = "DesignCheck";
        public int Version { get; set; } = 1;

        public List<DcRule> Rules { get; set; } = new List<DcRule>();
        public bool IncludeDrawings { get; set; } = false;
        public bool IncludeComponents { get; set; } = true;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool SkipVirtual { get; set; }
        public bool SkipToolbox { get; set; } = true;

        /// <summary>"Off" | "Ask" | "Block" | "Report" (Denetim sonuçlarını göster).</summary>
        public string SaveMode { get; set; } = "Ask";
        public bool IncludeSuppressed { get; set; } = false;
        /// <summary>
        /// Defaults to false, so the save hooks change nothing until this is turned on.
        /// </summary>
        public bool SaveEnabled { get; set; }
        public bool SaveIncludeWarnings { get; set; } = false;
        public List<DcFill> SaveFills { get; set; } = new List<DcFill>();
        public bool SavePdf { get; set; } = false;
        /// <summary>
        /// Token templates rendered by ExportPdf; a relative result is resolved against the
        /// drawing's folder.
        /// </summary>
        public string SavePdfFolder { get; set; } = "{Folder}";
        public string SavePdfName { get; set; } = "{FileName}";

        public static DcSettings Load()
        {
            // The raw stored text is read first only to decide whether anything is stored.
            var backend = SettingsLocation.Resolve(SettingsProduct);
            string existing = null;
            // A read failure is treated like missing settings.
            try { existing = backend.Read(SettingsName); } catch { }
            // Missing or blank storage yields fresh defaults plus starter rules; stored settings
            // are deserialized with starterIfEmpty false, so a deliberately emptied rule list
            // stays empty.
            return Ensure(string.IsNullOrWhiteSpace(existing) ? new DcSettings() : SettingsStore.Load<DcSettings>(backend, SettingsName),
                          string.IsNullOrWhiteSpace(existing)); // dosya yoksa / boşsa başlangıç seti
        }

        /// <summary>
        /// Writes to the same location and name that Load reads.
        /// </summary>
        public void Save() { SettingsStore.Save(SettingsLocation.Resolve(SettingsProduct), SettingsName, this); }

        /// <summary>
        /// Normalizes deserialized settings: null rule and fill lists and null rule parameters are
        /// replaced by empty ones, so a rule whose Params is null gets an empty case-insensitive
        /// dictionary.
        /// </summary>
        public static DcSettings Ensure(DcSettings s, bool starterIfEmpty = false)
        {
            if (s.Rules == null) s.Rules = new List<DcRule>();
            if (s.SaveFills == null) s.SaveFills = new List<DcFill>();
            foreach (var r in s.Rules) if (r.Params == null) r.Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Starter rules are added only when requested and the rule list is empty.
            if (starterIfEmpty && s.Rules.Count == 0) s.Rules.AddRange(StarterRules());
            return s;
        }

        /// <summary>Create ile temel kural + Enabled/Severity/OnSave.</summary>
        internal static DcRule MakeRule(string type, string name, bool enabled, string severity = "Error", bool onSave = false)
        {
            // Applies Enabled, Severity and OnSave on top of the type defaults from Create.
            var r = DcRuleTypes.Create(type, name); r.Enabled = enabled; r.Severity = severity; r.OnSave = onSave; return r;
        }

        /// <summary>
        /// Builds one rule of each type with names in the UI language; five are enabled, and only
        /// the description, material and rebuild-error rules run on save.
        /// </summary>
        public static List<DcRule> StarterRules()
        {
            bool tr = Sofa.Core.Localization.L.IsTurkish;
            return new List<DcRule> {
                MakeRule(DcRuleTypes.RequiredProperty, tr ? "Açıklama dolu" : "Description filled", true, "Error", true),
                MakeRule(DcRuleTypes.MaterialAssigned, tr ? "Malzeme atanmış" : "Material assigned", true, "Error", true),
                MakeRule(DcRuleTypes.MissingReferences, tr ? "Eksik referans yok" : "No missing references", true, "Error", false),
                MakeRule(DcRuleTypes.RebuildErrors, tr ? "Yeniden oluşturma hatası yok" : "No rebuild errors", true, "Error", true),
                MakeRule(DcRuleTypes.SuppressedFeatures, tr ? "Bastırılmış unsur sayısı" : "Suppressed feature count", false, "Warning", false),
                MakeRule(DcRuleTypes.FileNameRegex, tr ? "Dosya adı kuralı" : "File name rule", false, "Warning", false),
                MakeRule(DcRuleTypes.ConfigNameRegex, tr ? "Konfigürasyon adı kuralı" : "Configuration name rule", false, "Warning", false),
                MakeRule(DcRuleTypes.DanglingDimensions, tr ? "Askıda ölçü yok" : "No dangling dimensions", true, "Warning", false),
                MakeRule(DcRuleTypes.SheetFormat, tr ? "Sayfa formatı" : "Sheet format", false, "Warning", false),
                MakeRule(DcRuleTypes.TitleBlockProperties, tr ? "Antet alanları dolu" : "Title block filled", false, "Error", false),
                MakeRule(DcRuleTypes.Units, tr ? "Birim sistemi" : "Unit system", false, "Warning", false),
                MakeRule(DcRuleTypes.DraftingStandard, tr ? "Çizim standardı" : "Drafting standard", false, "Warning", false),
            };
        }
    }
}
