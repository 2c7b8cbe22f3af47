/*
 * Holds the vault-wide ProjectHub settings as one JSON object in an entry of the vault's
 * "ProjectHub" dictionary, together with the records it contains: card fields, BOM columns, output
 * formats, new-file templates, SQL settings and permission rules. Load reads the entry,
 * deserializes it and passes the result through Normalize, so every top-level list and dictionary
 * and the SQL settings are non-null. Empty card fields, BOM columns and output formats get
 * built-in defaults. Save writes the whole object back. Enum options are stored as text and read
 * through ScriptIgnore properties that parse them ignoring case and fall back to a default, so an
 * unknown name in the JSON does not stop loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Sofa.Core.Localization;
using Sofa.Core.Util;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>Kasa genelindeki ProjectHub ayarları; kasanın sözlüğünde JSON olarak durur.</summary>
    internal sealed class PhSettings
    {
        /// <summary>
        /// Name of the dictionary entry that holds the settings JSON.
        /// </summary>
        public const string StoreName = "Settings";

        public List<PhCardField> CardFields { get; set; } = new List<PhCardField>();
        public List<PhBomColumn> BomColumns { get; set; } = new List<PhBomColumn>();
        public List<PhOutputFormat> OutputFormats { get; set; } = new List<PhOutputFormat>();
        public List<string> ConfigFallbacks { get; set; } = new List<string>();
        /// <summary>
        /// Stored as text; OutputMatchEnum parses it.
        /// </summary>
        public string OutputMatch { get; set; } = PhOutputMatch.ReferenceThenName.ToString();
        public int StaleToleranceSeconds { get; set; } = 60;
        public List<PhNewFileTemplate> NewFileTemplates { get; set; } = new List<PhNewFileTemplate>();
        public string CheckInComment { get; set; } = "";
        public string DashboardExePath { get; set; } = "";
        /// <summary>Projelerin alt klasör olarak durduğu kasa klasörü (kasa köküne göre; boş = kök).</summary>
        public string ProjectRoot { get; set; } = "";
        /// <summary>Kullanıcı / grup adı → rol (PhRole adı).</summary>
        public Dictionary<string, string> UserRoles { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Same shape as UserRoles but keyed by group name; ResolveAccess consults it only when no
        /// user entry matches.
        /// </summary>
        public Dictionary<string, string> GroupRoles { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Role text for users with no matching user or group entry.
        /// </summary>
        public string DefaultRole { get; set; } = PhRole.Designer.ToString();
        public bool UseSql { get; set; }
        public PhSqlSettings Sql { get; set; } = new PhSqlSettings();

        /// <summary>
        /// ScriptIgnore keeps this computed property out of the stored JSON.
        /// </summary>
        [ScriptIgnore]
        public IEnumerable<PhOutputFormat> ActiveFormats => OutputFormats.Where(f => f.Enabled);

        [ScriptIgnore]
        public PhOutputMatch OutputMatchEnum
            => Enum.TryParse(OutputMatch, true, out PhOutputMatch m) ? m : PhOutputMatch.ReferenceThenName;

        public static PhSettings Load(PhVaultSettings store)
        {
            string json = store.Read(StoreName);
            // A blank or missing entry gives fresh defaults; stored JSON may lack fields or hold
            // explicit nulls, which Normalize repairs.
            return Normalize(string.IsNullOrWhiteSpace(json) ? new PhSettings() : Json.Deserialize<PhSettings>(json));
        }

        /// <summary>
        /// Serializes the whole object and replaces the previous entry.
        /// </summary>
        public void Save(PhVaultSettings store) { store.Write(StoreName, Json.SerializeIndented(this)); }

        /// <summary>Boş listeleri başlangıç değerleriyle doldurur.</summary>
        public static PhSettings Normalize(PhSettings s)
        {
            // A null input, such as JSON "null", becomes a new settings object.
            s = s ?? new PhSettings();
            // An empty card list is replaced by one field per built-in key, with the variable
            // equal to the key and a localized label. The kind is chosen by key: StartDate and
            // DueDate are Date, Description is Multiline, Manager is User, and every other key is
            // Text. A saved empty card list therefore comes back filled.
            if (s.CardFields == null || s.CardFields.Count == 0)
                s.CardFields = PhKeys.BuiltIn.Select(k => new PhCardField { Key = k, Variable = k, Display = L.T("PH.Field." + k),
                    Kind = (k == PhKeys.StartDate || k == PhKeys.DueDate ? PhFieldKind.Date : k == PhKeys.Description ? PhFieldKind.Multiline
                        : k == PhKeys.Manager ? PhFieldKind.User : PhFieldKind.Text).ToString() }).ToList();
            // Default BOM columns are Number and Description.
            if (s.BomColumns == null || s.BomColumns.Count == 0)
                s.BomColumns = new List<PhBomColumn> { new PhBomColumn { Variable = "Number", Display = L.T("PH.Col.Number") },
                    new PhBomColumn { Variable = "Description", Display = L.T("Common.Description") } };
            // Default formats make PDF from drawings and STEP from parts and assemblies, each in a
            // subfolder named after the format; STEP also accepts the .stp extension.
            if (s.OutputFormats == null || s.OutputFormats.Count == 0)
                s.OutputFormats = new List<PhOutputFormat>
                {
                    new PhOutputFormat { Name = "PDF", Extension = ".pdf", Subfolder = "PDF", SourceExtensions = { ".slddrw" } },
                    new PhOutputFormat { Name = "STEP", Extension = ".step", Subfolder = "STEP", SourceExtensions = { ".sldprt", ".sldasm" }, AlternateExtensions = { ".stp" } },
                };
            // These collections may stay empty; only null is replaced.
            if (s.ConfigFallbacks == null) s.ConfigFallbacks = new List<string>();
            if (s.NewFileTemplates == null) s.NewFileTemplates = new List<PhNewFileTemplate>();
            if (s.UserRoles == null) s.UserRoles = new Dictionary<string, string>();
            if (s.GroupRoles == null) s.GroupRoles = new Dictionary<string, string>();
            if (s.Sql == null) s.Sql = new PhSqlSettings();
            return s;
        }
    }

    internal sealed class PhCardField
    {
        public string Key { get; set; }
        public string Variable { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// Stored as text; KindEnum parses it and falls back to Text.
        /// </summary>
        public string Kind { get; set; } = PhFieldKind.Text.ToString();

        [ScriptIgnore]
        public PhFieldKind KindEnum => Enum.TryParse(Kind, true, out PhFieldKind k) ? k : PhFieldKind.Text;
    }

    internal sealed class PhBomColumn
    {
        public string Variable { get; set; }
        public string Display { get; set; }
    }

    /// <summary>Çıktı biçimi: kaynak uzantılarından üretilen dosya ve proje içindeki alt klasörü.</summary>
    internal sealed class PhOutputFormat
    {
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public string Extension { get; set; }
        public string Subfolder { get; set; }
        public List<string> SourceExtensions { get; set; } = new List<string>();
        public List<string> AlternateExtensions { get; set; } = new List<string>();
    }

    /// <summary>Yeni dosya şablonu: adlandırma kalıbı ve SolidWorks şablon dosyası.</summary>
    internal sealed class PhNewFileTemplate
    {
        public string Name { get; set; }
        public string Kind { get; set; } = PhFileKind.Part.ToString();
        public string NameTemplate { get; set; } = "{Code}-{Seq:000}";
        public string TemplatePath { get; set; }
        public string DescriptionProperty { get; set; } = "Description";
        public bool AddToVault { get; set; } = true;

        [ScriptIgnore]
        public PhFileKind KindEnum => Enum.TryParse(Kind, true, out PhFileKind k) ? k : PhFileKind.Part;

        public override string ToString() => Name;
    }

    internal sealed class PhSqlSettings
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        /// <summary>PhSecret ile korunmuş parola (Base64).</summary>
        public string PasswordProtected { get; set; }
        public bool IntegratedSecurity { get; set; }
        public bool UsesPassphrase { get; set; }
        public int ConnectTimeout { get; set; } = 10;

        [ScriptIgnore]
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Database);
    }

    /// <summary>Ayar deposu: kasanın "ProjectHub" sözlüğü.</summary>
    internal sealed class PhVaultSettings
    {
        public const string Dictionary = "ProjectHub";
        private readonly EPDM.Interop.epdm.IEdmVault5 _vault;

        public PhVaultSettings(EPDM.Interop.epdm.IEdmVault5 vault) { _vault = vault; }

        /// <summary>
        /// Errors from the PdmVault dictionary helpers are not caught here, unlike in
        /// GetMainAssembly.
        /// </summary>
        public string Read(string name) => PdmVault.DictGet(_vault, Dictionary, name);

        public void Write(string name, string json) => PdmVault.DictSet(_vault, Dictionary, name, json);
    }

    /// <summary>Kasada tutulan proje verileri (kart dışı).</summary>
    internal static class PhVaultData
    {
        public static string GetMainAssembly(EPDM.Interop.epdm.IEdmVault5 v, int folderId)
        {
            // A per-project key in the same dictionary, e.g. "MainAssembly.42" for folder 42; any
            // failure gives null.
            try { return PdmVault.DictGet(v, PhVaultSettings.Dictionary, "MainAssembly." + folderId); }
            catch { return null; }
        }
    }

    /// <summary>Oturumdaki kullanıcının rolü ve kaynağı.</summary>
    internal sealed class PhAccess
    {
        public PhRole Role { get; set; }
        public PhRoleSource Source { get; set; }
        /// <summary>
        /// Any role other than None may view.
        /// </summary>
        public bool CanView => Role != PhRole.None;
        public bool IsAdmin => Role == PhRole.Admin;
        /// <summary>
        /// The localized label is looked up by the role name, e.g. "PH.Role.Admin".
        /// </summary>
        public string RoleText => L.T("PH.Role." + Role);
    }

    internal sealed class PhPermissionPreset
    {
        public List<PhPermissionRule> Rules { get; set; } = new List<PhPermissionRule>();
    }

    internal sealed class PhPermissionRule
    {
        /// <summary>Kullanıcı, grup ya da {Manager} / {Creator}.</summary>
        public string Owner { get; set; }
        public string Level { get; set; }
        public string Subfolder { get; set; }

        [ScriptIgnore]
        public PhPermissionLevel? LevelEnum
            => Enum.TryParse((Level ?? "").Trim(), true, out PhPermissionLevel l) && Enum.IsDefined(typeof(PhPermissionLevel), l) ? l : (PhPermissionLevel?)null;
    }

    internal sealed class PhException : Exception
    {
        /// <summary>
        /// Carries a message meant for the user; PhText.Error shows it unchanged.
        /// </summary>
        public PhException(string message) : base(message) { }
    }
}
