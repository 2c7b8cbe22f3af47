/*
 * Holds the WorkTools settings for cloning, number schemes, file info, the structure tree,
 * colours, multiple insert and search. They are stored through SettingsStore under the product
 * NorroBex and the name WorkTools. Load passes whatever the store returns through Ensure, which
 * turns null into defaults, fills null lists and objects, seeds the starter number schemes when
 * there are none and clamps numeric values. Save writes the whole object back.
 * ResolveCounterFolder and SplitLines are small helpers for the counter folder and for multi-line
 * text entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Sofa.Core.Localization;
using Sofa.Core.Settings;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>WorkTools-Einstellungen: Klonen, Nummernschemata, Info, Baum, Farben, Suche.</summary>
    public sealed class WtSettings
    {
        public const string SettingsProduct = "NorroBex";
        public const string SettingsName = "WorkTools";
        public int Version { get; set; } = 1;

        // --- Klonen ---
        public CloneOptions Clone { get; set; } = new CloneOptions();

        // --- Nummern ---
        public List<NamingScheme> Schemes { get; set; } = new List<NamingScheme>();
        /// <summary>
        /// When left empty, this is filled by ApplyStarterSchemes with the first scheme's name.
        /// </summary>
        public string ActiveScheme { get; set; } = "";
        public string CounterFolder { get; set; } = "";
        public bool NamingIncludeDrawing { get; set; } = true;
        public bool NamingOpenResult { get; set; } = true;

        // --- Info / Verwendungsnachweis ---
        public List<string> WhereUsedFolders { get; set; } = new List<string>();
        public bool WhereUsedSubfolders { get; set; } = true;
        public bool WhereUsedMatchByName { get; set; }
        public bool FileInfoShowPdm { get; set; } = true;

        // --- Document Manager ---
        public bool UseDocumentManager { get; set; }
        public string DmLicenseKey { get; set; } = "";
        /// <summary>
        /// Derived from the two values above; JavaScriptSerializer skips members marked
        /// [ScriptIgnore].
        /// </summary>
        [ScriptIgnore] public bool HasDmKey => UseDocumentManager && !string.IsNullOrWhiteSpace(DmLicenseKey);

        // --- Strukturbaum ---
        public List<string> TreeProperties { get; set; } = new List<string>();
        public bool TreeLeftToRight { get; set; } = true;
        public bool TreeThumbnails { get; set; }
        public bool TreeIncludeToolbox { get; set; } = true;
        public bool TreeIncludeSuppressed { get; set; }

        // --- Mehrfach einfügen ---
        public int InsertColumns { get; set; } = 5;
        public double InsertPitchMm { get; set; } = 250;

        // --- Farben ---
        public bool ColorWriteProperty { get; set; }
        /// <summary>
        /// The default name follows the user interface language at the moment the object is
        /// created.
        /// </summary>
        public string ColorProperty { get; set; } = L.IsTurkish ? "Renk" : "Color";
        public string ColorPropertyTemplate { get; set; } = "{Code}";
        public bool ColorPartLevel { get; set; }
        public bool ColorAllConfigs { get; set; } = true;
        public double ColorAmbient { get; set; } = 1;
        public double ColorDiffuse { get; set; } = 1;
        public double ColorSpecular { get; set; } = 0.3;
        public double ColorShininess { get; set; } = 0.3;
        public double ColorTransparency { get; set; }
        public double ColorEmission { get; set; }
        public List<ColorPalette> UserPalettes { get; set; } = new List<ColorPalette>();
        public List<string> ColorFavorites { get; set; } = new List<string>();

        // --- Suche ---
        public List<string> SearchFolders { get; set; } = new List<string>();
        public List<string> SearchProperties { get; set; } = new List<string>();
        public bool SearchSubfolders { get; set; } = true;
        public bool SearchIncludeDrawings { get; set; }
        public bool SearchConfigProperties { get; set; }
        public int SearchMaxResults { get; set; } = 500;

        /// <summary>Ordner des Suchindex (lokal, je Benutzer).</summary>
        public static string IndexFolder => Path.Combine(SettingsLocation.LocalRoot, SettingsProduct, SettingsName);

        /// <summary>
        /// Even a null result from the store yields a complete object, because Ensure builds the
        /// defaults.
        /// </summary>
        public static WtSettings Load()
            => Ensure(SettingsStore.Load<WtSettings>(SettingsLocation.Resolve(SettingsProduct), SettingsName));

        public void Save() => SettingsStore.Save(SettingsLocation.Resolve(SettingsProduct), SettingsName, this);

        /// <summary>
        /// Fills in missing parts without touching values that are already set, so older or partial
        /// settings can be loaded; it returns the same instance, or a new one for null.
        /// </summary>
        public static WtSettings Ensure(WtSettings s)
        {
            s = s ?? new WtSettings();
            s.Clone = s.Clone ?? new CloneOptions();
            s.Clone.Rule = s.Clone.Rule ?? new RenameRule();
            s.Clone.LibraryFolders = s.Clone.LibraryFolders ?? new List<string>();
            s.Clone.PropertyUpdates = s.Clone.PropertyUpdates ?? new List<PropUpdate>();
            // An existing non-empty scheme list is left as is; the starter schemes are added only
            // when there are none.
            if (s.Schemes == null || s.Schemes.Count == 0) s.ApplyStarterSchemes();
            s.WhereUsedFolders = s.WhereUsedFolders ?? new List<string>();
            s.TreeProperties = s.TreeProperties ?? new List<string>();
            s.UserPalettes = s.UserPalettes ?? new List<ColorPalette>();
            s.ColorFavorites = s.ColorFavorites ?? new List<string>();
            s.SearchFolders = s.SearchFolders ?? new List<string>();
            s.SearchProperties = s.SearchProperties ?? new List<string>();
            // Invalid values are reset: InsertColumns below 1 becomes 5 and a pitch of 0 or less
            // becomes 250, while SearchMaxResults below 10 is raised to 10 rather than reset to
            // 500 (for example, 3 becomes 10).
            if (s.InsertColumns < 1) s.InsertColumns = 5;
            if (s.InsertPitchMm <= 0) s.InsertPitchMm = 250;
            if (s.SearchMaxResults < 10) s.SearchMaxResults = 10;
            return s;
        }

        /// <summary>Fügt die Startschemata hinzu, deren Namen noch fehlen.</summary>
        public void ApplyStarterSchemes()
        {
            if (Schemes == null) Schemes = new List<NamingScheme>();
            var starter = new[]
            {
                new NamingScheme { Name = "PRT", Template = "PRT-{Seq:00000}", Description = "Part numbers" },
                new NamingScheme { Name = "ASM", Template = "ASM-{Seq:00000}", Description = "Assembly numbers" },
                new NamingScheme { Name = "Folder", Template = "{Folder}-{Seq:000}", CounterKey = "{Folder}", Description = "Numbers per folder" },
            };
            foreach (var x in starter)
                if (Schemes.All(s => s.Name != x.Name)) Schemes.Add(x);
            // The list cannot be empty here, so Schemes[0] exists; it may be a user scheme rather
            // than PRT.
            if (string.IsNullOrEmpty(ActiveScheme)) ActiveScheme = Schemes[0].Name;
        }

        /// <summary>Zählerordner: eingestellt, sonst gemeinsamer bzw. lokaler Einstellungsordner.</summary>
        public string ResolveCounterFolder()
        {
            // A configured folder wins and is trimmed; otherwise the shared folder is used, and
            // the local default folder only when no shared one is set.
            if (!string.IsNullOrWhiteSpace(CounterFolder)) return CounterFolder.Trim();
            var shared = SettingsLocation.GetSharedFolder(SettingsProduct);
            return !string.IsNullOrWhiteSpace(shared) ? shared : SettingsLocation.DefaultFolder(SettingsProduct);
        }

        /// <summary>Eine Zeile je Eintrag; Leerzeilen und Doppelte fallen weg.</summary>
        public static List<string> SplitLines(string text)
        {
            // Splitting on CR and LF separately turns CRLF into empty pieces, which are dropped;
            // duplicates are compared case-insensitively and the first one is kept, so "A", "b",
            // "a" gives A and b.
            return (text ?? "").Split('\r', '\n').Select(l => l.Trim()).Where(l => l.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
