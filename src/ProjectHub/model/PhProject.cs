/*
 * Holds a project record whose descriptive fields live in a case-insensitive key/value map, with
 * typed properties layered over the built-in keys. Get and Set turn null into an empty string, so
 * an unset field reads as "". Dates are stored as invariant yyyy-MM-dd text through PhDates and
 * parsed back leniently. Merge copies non-empty card fields and changed folder or main-assembly
 * references onto an existing record, and Clone returns a copy with its own map.
 */
using System;
using System.Collections.Generic;

namespace Sofa.ProjectHub
{
    internal static class PhKeys
    {
        // proje alanları
        public const string Code = "Code", Name = "Name", Customer = "Customer",
            Description = "Description", Manager = "Manager", StartDate = "StartDate",
            DueDate = "DueDate", Status = "Status", MainAssembly = "MainAssembly";

        /// <summary>
        /// Holds all nine field key constants in declaration order.
        /// </summary>
        public static readonly string[] BuiltIn =
            { Code, Name, Customer, Description, Manager, StartDate, DueDate, Status, MainAssembly };
    }

    /// <summary>Proje kaydı: klasör, ana montaj ve proje alanları.</summary>
    internal sealed class PhProject
    {
        public int Id { get; set; }
        public string VaultName { get; set; }
        public int FolderId { get; set; }
        public string FolderPath { get; set; }
        public int MainAssemblyFileId { get; set; }
        public string MainAssemblyPath { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? LastScanAt { get; set; }

        // proje alanları
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null key, a null map, a missing key and a stored null all read as "".
        /// </summary>
        public string Get(string key) { return key != null && Values != null && Values.TryGetValue(key, out string v) ? v ?? "" : ""; }
        /// <summary>
        /// The map is recreated with the case-insensitive comparer if it was nulled, and a null
        /// value is stored as "".
        /// </summary>
        public void Set(string key, string value) { if (Values == null) Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); Values[key] = value ?? ""; }

        public string Code { get => Get(PhKeys.Code); set => Set(PhKeys.Code, value); }
        public string Name { get => Get(PhKeys.Name); set => Set(PhKeys.Name, value); }
        public string Customer { get => Get(PhKeys.Customer); set => Set(PhKeys.Customer, value); }
        public string Manager { get => Get(PhKeys.Manager); set => Set(PhKeys.Manager, value); }
        public string Description { get => Get(PhKeys.Description); set => Set(PhKeys.Description, value); }
        /// <summary>
        /// Stored text that no PhDates format or culture accepts reads back as null; assigning null
        /// stores "".
        /// </summary>
        public DateTime? StartDate { get => PhDates.Parse(Get(PhKeys.StartDate)); set => Set(PhKeys.StartDate, PhDates.Format(value)); }
        public int FileCount { get; set; }
        public int OutputsCurrent { get; set; }
        public int OutputsStale { get; set; }
        public int OutputsMissing { get; set; }

        /// <summary>
        /// The trailing backslash is trimmed first, so a path like C:\Vault\Proj\ gives "Proj"
        /// rather than "".
        /// </summary>
        public string FolderName => string.IsNullOrEmpty(FolderPath)
            ? "" : System.IO.Path.GetFileName(FolderPath.TrimEnd('\\'));

        public string DisplayName
        {
            get
            {
                // Code "P-01" with Name "Pump" gives "P-01 - Pump"; with neither set, the folder
                // name is shown.
                if (!string.IsNullOrEmpty(Code) && !string.IsNullOrEmpty(Name)) return Code + " - " + Name;
                if (!string.IsNullOrEmpty(Code)) return Code;
                if (!string.IsNullOrEmpty(Name)) return Name;
                return FolderName;
            }
        }

        /// <summary>
        /// Empty fields only leave extra spaces, which do not affect substring matching.
        /// </summary>
        public string SearchText => Code + " " + Name + " " + Customer + " " + Manager + " " + FolderName;

        /// <summary>
        /// A blank filter matches every project; otherwise the trimmed filter is searched as a
        /// substring, ignoring case under the current culture.
        /// </summary>
        public bool Matches(string filter)
            => string.IsNullOrWhiteSpace(filter)
            || SearchText.IndexOf(filter.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>Kartın dolu ve farklı alanlarını hedefe yazar; klasör yolu ya da ana montaj
        /// değiştiyse onları da günceller. Değiştiyse true.</summary>
        public static bool Merge(PhProject target, PhProject card)
        {
            bool changed = false;
            foreach (var kv in card.Values)
            {
                // Empty card values are skipped, so Merge never clears a field on the target.
                if (string.IsNullOrEmpty(kv.Value)) continue;
                // Values compare ordinally, so a value that differs only in case counts as a
                // change and is written.
                if (kv.Value == target.Get(kv.Key)) continue;
                target.Set(kv.Key, kv.Value);
                changed = true;
            }
            // Folder paths that differ only in case count as the same, so no change is recorded.
            if (!string.IsNullOrEmpty(card.FolderPath)
                && !string.Equals(card.FolderPath, target.FolderPath, StringComparison.OrdinalIgnoreCase))
            { target.FolderPath = card.FolderPath; changed = true; }
            // The main assembly path is copied together with its id, and only when the card's id
            // is positive and different; a changed path under the same id is ignored.
            if (card.MainAssemblyFileId > 0 && card.MainAssemblyFileId != target.MainAssemblyFileId)
            { target.MainAssemblyFileId = card.MainAssemblyFileId; target.MainAssemblyPath = card.MainAssemblyPath; changed = true; }
            return changed;
        }

        public PhProject Clone()
        {
            // MemberwiseClone would share the Values dictionary, so a new one is built; the other
            // members are value types or strings.
            var c = (PhProject)MemberwiseClone();
            c.Values = new Dictionary<string, string>(Values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            return c;
        }

        public override string ToString() => DisplayName;
    }

    internal static class PhDates
    {
        /// <summary>Kültürden bağımsız saklama biçimi.</summary>
        public const string StorageFormat = "yyyy-MM-dd";

        /// <summary>Tarihi saklama biçimine çevirir — kültüre bağlı değil.</summary>
        public static string Format(DateTime? d) => d.HasValue
            ? d.Value.ToString(StorageFormat, System.Globalization.CultureInfo.InvariantCulture) : "";

        /// <summary>Önce sabit biçimleri, sonra geçerli, tr-TR ve en-US kültürlerini dener;
        /// yalnızca tarih kısmı döner.</summary>
        public static DateTime? Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            const System.Globalization.DateTimeStyles Styles = System.Globalization.DateTimeStyles.AllowWhiteSpaces;
            // Exact invariant formats are tried first, so stored values parse the same under any
            // culture; every result drops its time part.
            if (DateTime.TryParseExact(s, new[] { StorageFormat, "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss" },
                System.Globalization.CultureInfo.InvariantCulture, Styles, out DateTime d)) return d.Date;
            // Culture order decides ambiguous day/month text: the current culture wins, then
            // tr-TR, then en-US.
            foreach (var ci in new[] { System.Globalization.CultureInfo.CurrentCulture,
                new System.Globalization.CultureInfo("tr-TR"), new System.Globalization.CultureInfo("en-US") })
                if (DateTime.TryParse(s, ci, Styles, out d)) return d.Date;
            return null;
        }
    }
}
