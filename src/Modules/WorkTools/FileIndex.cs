/*
 * Keeps two incremental file indexes as JSON and searches them. FileIndex stores each file's path,
 * stamp and property values. SearchQuery turns a query string into AND-ed filters that test those
 * entries. WhereUsedIndex stores each parent's list of referenced paths and walks it backwards to
 * find the assemblies that use a file. Both indexes load leniently, then Update diffs a fresh list
 * of FileStamps against the stored entries. Only new or changed files are re-read through a
 * caller-supplied function, and paths no longer listed are dropped unless the run was cancelled. A
 * settings signature forces a full re-read when it changes, and Save writes through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Sofa.Core.Text;
using Sofa.Core.Util;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>
    /// Holds the deserialized IndexData plus a case-insensitive path lookup. Load and Update leave
    /// Data.Files holding the same entries as _byPath.
    /// </summary>
    internal sealed class FileIndex
    {
        public IndexData Data { get; private set; } = new IndexData();

        public int Count { get { return Data.Files.Count; } }

        /// <summary>
        /// An order- and case-insensitive fingerprint of the index settings. Example: folders ["B",
        /// "a "], props ["Desc"], drawings true, configs false gives "a|b#desc#d". Any difference
        /// from the stored value makes Update re-read every file.
        /// </summary>
        public static string Signature(IEnumerable<string> folders, IEnumerable<string> props, bool drawings, bool configs)
        {
            return string.Join("|", (folders ?? new string[0]).Select(delegate (string f) { return f.Trim().ToLowerInvariant(); }).OrderBy(delegate (string x) { return x; })) + "#" +
                string.Join("|", (props ?? new string[0]).Select(delegate (string p) { return p.Trim().ToLowerInvariant(); }).OrderBy(delegate (string x) { return x; })) + "#" +
                (drawings ? "d" : "") + (configs ? "c" : "");
        }

        /// <summary>
        /// A missing, unreadable or unparseable file yields an empty index instead of an exception.
        /// </summary>
        public static FileIndex Load(string path)
        {
            var fi = new FileIndex();
            try
            {
                if (File.Exists(path))
                    fi.Data = Json.Deserialize<IndexData>(File.ReadAllText(path, System.Text.Encoding.UTF8)) ?? new IndexData();
            }
            catch { fi.Data = new IndexData(); }
            if (fi.Data.Files == null) fi.Data.Files = new List<IndexEntry>();
            fi.Rebuild();
            return fi;
        }

        public void Save(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Data is written to "<path>.tmp" first and then swapped in with File.Replace, so an
            // interrupted write leaves the previous index in place. The first save has nothing to
            // replace and moves the file instead.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(Data), new System.Text.UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private Dictionary<string, IndexEntry> _byPath = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Drops entries without a path, keeps the last entry for a duplicate path, and rewraps
        /// each property dictionary with an OrdinalIgnoreCase comparer, whatever comparer
        /// deserialization gave it.
        /// </summary>
        private void Rebuild()
        {
            _byPath = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Data.Files)
            {
                if (e?.P == null) continue;
                // Özel bilgiler büyük/küçük harf duyarsız: her entry'nin property sözlüğü OrdinalIgnoreCase.
                if (e.X != null) e.X = new Dictionary<string, string>(e.X, StringComparer.OrdinalIgnoreCase);
                _byPath[e.P] = e;
            }
            // Data.Files is replaced by the de-duplicated list, so saved data has one entry per
            // path.
            Data.Files = _byPath.Values.ToList();
        }

        /// <summary>
        /// Returns null for a null or unknown path.
        /// </summary>
        public IndexEntry Get(string path) { IndexEntry e; return path != null && _byPath.TryGetValue(path, out e) ? e : null; }

        // =================== INDEX ===================

        public IndexStats Update(IEnumerable<FileStamp> files, string signature,
            Func<string, Dictionary<string, string>> readProps, Func<bool> cancelled = null, Action<int, string> progress = null)
        {
            var st = new IndexStats();
            // Null and empty signatures count as equal; any other difference re-reads every file.
            bool cfgChanged = !string.Equals(Data.Signature ?? "", signature ?? "", StringComparison.Ordinal);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var f in files)
            {
                // On cancellation, the removal of unseen paths and the signature update are
                // skipped. The partial pass then deletes nothing it did not visit, and files it
                // did not reach are re-read on the next run.
                if (cancelled != null && cancelled()) { st.Cancelled = true; break; }
                present.Add(f.Path);
                // progress gets a 1-based running count and the current path.
                if (progress != null) progress(++n, f.Path);
                IndexEntry old = Get(f.Path);
                // A file is skipped only when the settings are unchanged and both its modified
                // stamp and its size match.
                if (old != null && !cfgChanged && old.M == f.Modified && old.S == f.Size) { st.Unchanged++; continue; }

                // Okunamayan dosyanın metaverisi boş geçilir ve sayılır; diğer dosyalar yürür.
                Dictionary<string, string> props = null;
                bool failed = false;
                // Without readProps, entries get a path and stamp but no properties.
                if (readProps != null)
                {
                    // A throwing reader is counted in Failed; the file is still indexed and the
                    // walk goes on.
                    try { props = readProps(f.Path); }
                    catch { st.Failed++; failed = true; }
                }

                var e = new IndexEntry
                {
                    P = f.Path,
                    M = f.Modified,
                    S = f.Size,
                    // büyük/küçük duyarsız property sözlüğü (bkz. Rebuild).
                    X = props != null && props.Count > 0 ? new Dictionary<string, string>(props, StringComparer.OrdinalIgnoreCase) : null
                };
                // After a failed read, the entry keeps only its path, with no stamp or properties.
                if (failed) e = new IndexEntry { P = f.Path };
                // Failed re-reads of known files also count as Updated.
                if (old == null) st.Added++; else st.Updated++;
                _byPath[f.Path] = e;
            }
            if (!st.Cancelled)
            {
                // Keys are copied with ToList before removal, because the dictionary cannot change
                // while it is being enumerated.
                foreach (string k in _byPath.Keys.Where(delegate (string k) { return !present.Contains(k); }).ToList()) { _byPath.Remove(k); st.Removed++; }
                Data.Signature = signature ?? "";
            }
            // Data.Files is refreshed even after cancellation, so work done before the stop is
            // kept.
            Data.Files = _byPath.Values.ToList();
            Data.Updated = DateTime.Now;
            return st;
        }

        /// <summary>
        /// Keeps the entries that match q. Names that start with the first plain-text token come
        /// first, then all are sorted by name ignoring case. Example: "bolt" puts "Bolt M8" before
        /// "Hex bolt". A max of 0 or less means no limit.
        /// </summary>
        public List<IndexEntry> Search(SearchQuery q, int max)
        {
            List<IndexEntry> hits = Data.Files.Where(q.Matches).ToList();
            // Prefix eşleşenler önde.
            string first = q.FirstText;
            return hits.OrderBy(delegate (IndexEntry e) { return first != null && SearchQuery.Fold(e.Name).StartsWith(first, StringComparison.Ordinal) ? 0 : 1; })
                       .ThenBy(delegate (IndexEntry e) { return e.Name; }, StringComparer.OrdinalIgnoreCase)
                       .Take(max <= 0 ? int.MaxValue : max)
                       .ToList();
        }
    }

    /// <summary>Where Used sorgusu. Token'lar (hepsi AND):
    /// düz metin → dosya adı VEYA herhangi bir property değeri · joker dosya adı (*, ?) ·
    /// ext:/type: sldasm|sldprt|slddrw (part/asm/drw kısayolları) · özellik=değer (içerir) /
    /// özellik==değer (tam, büyük-küçük/aksan duyarsız) · folder:/path: yol (içerir).
    /// Çift tırnak içindeki boşluklar korunur.</summary>
    internal sealed class SearchQuery
    {
        private readonly List<string> _texts = new List<string>();
        private readonly List<Regex> _wild = new List<Regex>();
        private readonly List<Tuple<string, string, bool>> _props = new List<Tuple<string, string, bool>>(); // (ad, değer, exact)
        private readonly List<string> _folders = new List<string>();
        /// <summary>
        /// Null means there is no type filter; IsEmpty depends on it staying null until a non-blank
        /// type arrives.
        /// </summary>
        private HashSet<string> _exts;

        public string FirstText { get { return _texts.FirstOrDefault(); } }
        public bool IsEmpty { get { return _texts.Count == 0 && _wild.Count == 0 && _props.Count == 0 && _folders.Count == 0 && _exts == null; } }

        /// <summary>
        /// Query values and entry values both go through this folding, so they compare in the same
        /// lower-case form; null folds to "".
        /// </summary>
        public static string Fold(string s) { return TokenTemplate.ToAscii(s ?? "").ToLowerInvariant(); }

        public static SearchQuery Parse(string text, IEnumerable<string> types = null)
        {
            var q = new SearchQuery();
            foreach (string raw in Tokenize(text))
            {
                string tok = raw.Trim();
                if (tok.Length == 0) continue;
                // A colon before any '=' marks a key:value filter, so "desc=a:b" is a property
                // filter, not a key.
                int colon = tok.IndexOf(':'), eq = tok.IndexOf('=');
                if (colon > 0 && (eq < 0 || colon < eq))
                {
                    string key = tok.Substring(0, colon).ToLowerInvariant(), val = tok.Substring(colon + 1);
                    // Other colon keys, such as "foo:bar", fall through to the property, wildcard
                    // or text rules below.
                    if (key == "ext" || key == "type") { q.AddTypes(val.Split('|', ',')); continue; }
                    if (key == "folder" || key == "path") { if (val.Length > 0) q._folders.Add(Fold(val)); continue; }
                }
                if (eq > 0)
                {
                    // "==" means an exact match, and "=" means the folded value must only be
                    // contained. Example: "Malzeme==st37" adds ("Malzeme", "st37", true). A token
                    // starting with '=' has eq 0 and becomes plain text.
                    bool exact = eq + 1 < tok.Length && tok[eq + 1] == '=';
                    string name = tok.Substring(0, eq).Trim();
                    string val = tok.Substring(eq + (exact ? 2 : 1)).Trim();
                    q._props.Add(Tuple.Create(name, Fold(val), exact));
                    continue;
                }
                if (tok.IndexOf('*') >= 0 || tok.IndexOf('?') >= 0)
                {
                    // Example: "*.sldprt" becomes "^.*\.sldprt$". The pattern is anchored and is
                    // tested against the folded file name only.
                    string pat = "^" + Regex.Escape(Fold(tok)).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    q._wild.Add(new Regex(pat, RegexOptions.CultureInvariant));
                    continue;
                }
                q._texts.Add(Fold(tok)); // serbest metin — dosya adı + tüm property değerleri
            }
            // Types given here join the same set as ext: tokens, so all of them are OR-ed
            // together.
            if (types != null) q.AddTypes(types);
            return q;
        }

        /// <summary>Where Used özelleri için programatik özellik filtresi (örn. Type=Standart Parça).</summary>
        public SearchQuery WithProperty(string prop, string value, bool exact = false)
        {
            // A blank name or value is silently ignored. The method returns this so calls can be
            // chained after Parse.
            if (!string.IsNullOrWhiteSpace(prop) && !string.IsNullOrWhiteSpace(value))
                _props.Add(Tuple.Create(prop.Trim(), Fold(value.Trim()), exact));
            return this;
        }

        private void AddTypes(IEnumerable<string> list)
        {
            foreach (string t in list)
            {
                // Example: "ext:.STEP" becomes ".step". The aliases below fold into the three CAD
                // extensions; anything else is used as its own extension.
                string x = (t ?? "").Trim().TrimStart('.').ToLowerInvariant();
                if (x.Length == 0) continue;
                if (_exts == null) _exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                switch (x)
                {
                    case "part": case "prt": case "sldprt": case "parca": _exts.Add(".sldprt"); break;
                    case "asm": case "sldasm": case "montaj": case "assembly": _exts.Add(".sldasm"); break;
                    case "drw": case "slddrw": case "resim": case "drawing": _exts.Add(".slddrw"); break;
                    default: _exts.Add("." + x); break;
                }
            }
        }

        /// <summary>Boşlukla ayır; çift tırnak içindeki boşluklar korunur (tırnaklar atılır).</summary>
        private static IEnumerable<string> Tokenize(string s)
        {
            if (string.IsNullOrEmpty(s)) yield break;
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char c in s)
            {
                // A quote toggles quoting and is dropped, and an unclosed quote keeps the rest as
                // one token. Example: Açıklama="iç kapak" x gives "Açıklama=iç kapak" and "x".
                if (c == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(c) && !quoted) { if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); } }
                else sb.Append(c);
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        public bool Matches(IndexEntry e)
        {
            if (e?.P == null) return false;
            // Every filter must pass, and the cheaper type and folder checks run first.
            if (_exts != null && !_exts.Contains(e.Ext)) return false;
            if (_folders.Count > 0)
            {
                string fl = Fold(e.Folder);
                // Each folder fragment must occur in the folded folder.
                if (_folders.Any(delegate (string x) { return fl.IndexOf(x, StringComparison.Ordinal) < 0; })) return false;
            }
            foreach (var pr in _props)
            {
                string name = pr.Item1, val = pr.Item2;
                bool exact = pr.Item3;
                string v = Fold(e.Prop(name));
                if (exact ? v != val : v.IndexOf(val, StringComparison.Ordinal) < 0) return false;
            }
            // A query with only type, folder or property filters passes here, and an empty query
            // matches every entry with a path.
            if (_texts.Count == 0 && _wild.Count == 0) return true;
            string nm = Fold(e.Name);
            // Plain text may occur in the name or in any property value; the "\n" joins keep a
            // match from spanning two values.
            string all = nm + "\n" + (e.X == null ? "" : Fold(string.Join("\n", e.X.Values)));
            foreach (string t in _texts) if (all.IndexOf(t, StringComparison.Ordinal) < 0) return false;
            foreach (var w in _wild) if (!w.IsMatch(nm)) return false;
            return true;
        }
    }

    /// <summary>
    /// One parent found by Parents. Via is the assembly through which a deeper hit was reached, and
    /// it is null for direct parents.
    /// </summary>
    internal sealed class WhereUsedHit
    {
        public string Path;
        public bool ByNameOnly;
        /// <summary>1 = doğrudan üst; >1 = iç içe montajlar üzerinden zincirleme.</summary>
        public int Level = 1;
        public string Via;
    }

    /// <summary>Envanter referans kayıtları: üst montaj yolu + harici referanslar.</summary>
    public sealed class RefEntry
    {
        public string P { get; set; }
        public long M { get; set; }
        /// <summary>
        /// Holds the non-blank referenced paths, with duplicates removed ignoring case, as stored
        /// by Update.
        /// </summary>
        public List<string> R { get; set; }
    }

    public sealed class RefIndexData
    {
        public int Version { get; set; } = 1;
        public DateTime Updated { get; set; }
        public string Signature { get; set; } = "";
        public List<RefEntry> Files { get; set; } = new List<RefEntry>();
    }

    /// <summary>
    /// Between Update and Save, _byPath is the working set; Data.Files is copied from it in both.
    /// </summary>
    internal sealed class WhereUsedIndex
    {
        public int Count { get { return _byPath.Count; } }

        public static WhereUsedIndex Load(string path)
        {
            var wi = new WhereUsedIndex();
            try
            {
                if (File.Exists(path))
                    wi.Data = Json.Deserialize<RefIndexData>(File.ReadAllText(path, System.Text.Encoding.UTF8)) ?? new RefIndexData();
            }
            catch { wi.Data = new RefIndexData(); }
            if (wi.Data.Files == null) wi.Data.Files = new List<RefEntry>();
            // Duplicate paths keep the last entry in the lookup; the duplicates are dropped from
            // Data.Files on the next Update or Save.
            foreach (var e in wi.Data.Files) if (e?.P != null) wi._byPath[e.P] = e;
            return wi;
        }

        public void Save(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            Data.Files = _byPath.Values.ToList();
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(Data), new System.Text.UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        public IndexStats Update(IEnumerable<FileStamp> parents, string signature,
            Func<string, List<string>> readRefs, Func<bool> cancelled = null, Action<int, string> progress = null)
        {
            var st = new IndexStats();
            // Unlike FileIndex, an entry counts as unchanged on its modified stamp alone, with
            // size ignored.
            bool cfgChanged = !string.Equals(Data.Signature ?? "", signature ?? "", StringComparison.Ordinal);
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var f in parents)
            {
                if (cancelled != null && cancelled()) { st.Cancelled = true; break; }
                present.Add(f.Path);
                if (progress != null) progress(++n, f.Path);
                RefEntry old; _byPath.TryGetValue(f.Path, out old);
                if (old != null && !cfgChanged && old.M == f.Modified) { st.Unchanged++; continue; }
                List<string> refs;
                try { refs = readRefs(f.Path) ?? new List<string>(); }
                catch { st.Failed++; continue; }
                // Blank references are dropped and duplicates removed ignoring case before
                // storing.
                _byPath[f.Path] = new RefEntry { P = f.Path, M = f.Modified, R = refs.Where(delegate (string r) { return !string.IsNullOrWhiteSpace(r); }).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
                if (old == null) st.Added++; else st.Updated++;
            }
            if (!st.Cancelled)
            {
                foreach (string k in _byPath.Keys.Where(delegate (string k) { return !present.Contains(k); }).ToList()) { _byPath.Remove(k); st.Removed++; }
                Data.Signature = signature ?? "";
            }
            Data.Updated = DateTime.Now;
            Data.Files = _byPath.Values.ToList();
            return st;
        }

        /// <summary>Hedef dosyayı kullanan üst montajlar (dolaysız referans). matchByName: referans yolu
        /// kopyalarda farklı olabildiğinden dosya adı da eşleşir (yalancı pozitif olabilir, işaretlenir).
        /// recursive: bulunan montajların kendi üst montajları da aranır (görsel hiyerarşi için).</summary>
        public List<WhereUsedHit> Parents(string target, bool matchByName, bool recursive = false, int maxLevel = 20)
        {
            var result = new List<WhereUsedHit>();
            // The search is breadth-first from the target at level 0. Seeding seen with the target
            // keeps it from listing itself. Marking each parent once stops cycles and records
            // every assembly at the first level it is found.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { target };
            var queue = new Queue<Tuple<string, int>>();
            queue.Enqueue(Tuple.Create(target, 0));
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue(); string curPath = cur.Item1; int level = cur.Item2;
                // Entries at maxLevel are not expanded further, so no hit goes deeper than
                // maxLevel.
                if (level >= maxLevel) continue;
                string tName = Path.GetFileName(curPath);
                // Each dequeued path scans every stored entry.
                foreach (RefEntry e in _byPath.Values)
                {
                    if (e.R == null || seen.Contains(e.P)) continue;
                    // eşleşme doğrudan `curPath`'e göre yapılır.
                    bool exact = e.R.Any(delegate (string r) { return string.Equals(r, curPath, StringComparison.OrdinalIgnoreCase); });
                    // A file-name match is checked only when no reference matches the full path,
                    // and it is marked ByNameOnly.
                    bool byName = !exact && matchByName && e.R.Any(delegate (string r) { return string.Equals(Path.GetFileName(r), tName, StringComparison.OrdinalIgnoreCase); });
                    if (!exact && !byName) continue;
                    seen.Add(e.P);
                    // ByNameOnly: yol eşleşmedi, yalnızca dosya adı eşleşti.
                    result.Add(new WhereUsedHit { Path = e.P, ByNameOnly = byName, Level = level + 1, Via = level == 0 ? null : curPath });
                    // Only assembly parents are queued, so parts and drawings end the chain.
                    if (recursive && e.P.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
                        queue.Enqueue(Tuple.Create(e.P, level + 1));
                }
            }
            // Hits are sorted by level, then by file name ignoring case.
            return result.OrderBy(delegate (WhereUsedHit h) { return h.Level; })
                         .ThenBy(delegate (WhereUsedHit h) { return Path.GetFileName(h.Path); }, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Paths are compared ignoring case, so the same file with different casing is one entry.
        /// </summary>
        private Dictionary<string, RefEntry> _byPath = new Dictionary<string, RefEntry>(StringComparer.OrdinalIgnoreCase);

        public RefIndexData Data { get; private set; } = new RefIndexData();
    }
}
