/*
 * Holds the shared index record and its container. Each entry keeps a path, UTC modification
 * ticks, size and a property map under short serialized names. The path and time views derived
 * from them are marked ScriptIgnore, so they are not serialized.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NorroBex.Modules.WorkTools
{
    /// Ortak indeks kaydı. JSON alan adları kısa tutulur (P/M/S/X).
    public sealed class IndexEntry
    {
        public string P { get; set; }                 // yol
        public long M { get; set; }                   // değişme zamanı, UTC ticks
        public long S { get; set; }                   // boyut

        /// Dosyadan okunan özellikler.
        public Dictionary<string, string> X { get; set; }

        /// <summary>
        /// Name and Ext treat a null P as an empty string, so an entry without a path gives empty
        /// text instead of throwing.
        /// </summary>
        [ScriptIgnore] public string Name { get { return System.IO.Path.GetFileNameWithoutExtension(P ?? ""); } }
        [ScriptIgnore] public string Ext { get { return (System.IO.Path.GetExtension(P ?? "") ?? "").ToLowerInvariant(); } }
        [ScriptIgnore] public string Folder { get { return System.IO.Path.GetDirectoryName(P ?? ""); } }
        [ScriptIgnore] public DateTime ModifiedLocal { get { return new DateTime(M, DateTimeKind.Utc).ToLocalTime(); } }

        /// Özellik değeri; yoksa "".
        public string Prop(string name)
        {
            string v;
            // A null map, a null name and an absent key all return "", so callers cannot tell a
            // missing property from an empty one.
            if (X == null || name == null || !X.TryGetValue(name, out v)) return "";
            return v;
        }
    }

    public sealed class IndexData
    {
        public DateTime Updated { get; set; }
        public int Version { get; set; } = 1;
        public string Signature { get; set; } = "";
        public List<IndexEntry> Files { get; set; } = new List<IndexEntry>();
    }
}
