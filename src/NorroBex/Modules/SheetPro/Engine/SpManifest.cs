/*
 * Reads and writes the JSON list that records each generated flat-pattern file with its source,
 * configuration, body, material, quantity and thickness. Save stores paths inside the folder as
 * relative, and Load rebuilds them under whatever folder it is given, so the list still resolves
 * after the folder moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sofa.Core.Util;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>sheetpro-flat.json satırı: üretilen desen dosyası ve kaynağı.</summary>
    public sealed class SpManifestEntry
    {
        public string File { get; set; } = "";
        public string Source { get; set; } = "";
        public string Config { get; set; } = "";
        public string Body { get; set; } = "";
        public string Material { get; set; } = "";
        public double Qty { get; set; } = 1;
        public double Thickness { get; set; }
    }

    /// <summary>
    /// Desen klasörünün içerik listesi (sheetpro-flat.json). Nesting, adet/malzeme/kalınlığı buradan alır.
    /// Klasör altındaki dosyalar göreli yazılır; klasör taşınsa da liste geçerli kalır.
    /// </summary>
    public sealed class SpManifest
    {
        const string FileName = "sheetpro-flat.json";
        public List<SpManifestEntry> Entries { get; set; } = new List<SpManifestEntry>();

        public void Save(string folder)
        {
            // The root ends in exactly one separator, so a sibling sharing the prefix, such as
            // "out2" beside "out", is not treated as inside it.
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Relative paths go into a copy, so the caller's Entries keep full paths after saving.
            var copy = new SpManifest();
            foreach (var e in Entries)
                copy.Entries.Add(new SpManifestEntry
                {
                    File = e.File != null && Path.GetFullPath(e.File).StartsWith(root, StringComparison.OrdinalIgnoreCase)
                        ? Path.GetFullPath(e.File).Substring(root.Length) : e.File,
                    Source = e.Source, Config = e.Config, Body = e.Body, Material = e.Material, Qty = e.Qty, Thickness = e.Thickness
                });
            System.IO.File.WriteAllText(Path.Combine(folder, FileName), Json.SerializeIndented(copy));
        }

        /// <summary>Klasörde liste yoksa null.</summary>
        public static SpManifest Load(string folder)
        {
            string p = Path.Combine(folder ?? "", FileName);
            if (string.IsNullOrEmpty(folder) || !System.IO.File.Exists(p)) return null;
            // A null deserialisation result or a null Entries list becomes an empty list.
            var m = Json.Deserialize<SpManifest>(System.IO.File.ReadAllText(p)) ?? new SpManifest();
            m.Entries = m.Entries ?? new List<SpManifestEntry>();
            // Rooted paths, including those outside the folder that Save left unchanged, are kept
            // as they are.
            foreach (var e in m.Entries)
                if (!string.IsNullOrEmpty(e.File) && !Path.IsPathRooted(e.File)) e.File = Path.Combine(folder, e.File);
            return m;
        }
    }
}
