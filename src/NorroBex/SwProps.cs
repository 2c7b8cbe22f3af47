/*
 * Reads and writes custom properties at file, configuration and cut-list level. A PropScope names
 * the level and round-trips through a short string key. Manager turns a scope into the
 * ICustomPropertyManager that ReadAll, Get, Set, Delete and Rename act on; a null manager makes
 * each of them return nothing or false. CutListScopes finds cut-list folders that hold bodies in a
 * part's feature tree, and Scopes lists file, configuration and cut-list scopes in that order.
 * TypeName and TypeFromName convert between type codes and short labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Sofa.Sw
{
    /// <summary>
    /// Where to read custom properties *from* — SW has three levels of them: the file itself,
    /// each configuration, and each cut-list (weldment) item.
    /// </summary>
    internal enum PropScopeKind { File, Config, CutList }

    /// <summary>
    /// Only cut-list scopes use CutListFeature; scopes rebuilt by FromKey lack it, so Manager looks
    /// the feature up by name.
    /// </summary>
    internal sealed class PropScope
    {
        public PropScopeKind Kind;
        public string Name;                 ///< config name or cutlist feature name ("" for file)
        public IFeature CutListFeature;     ///< for CutList scope, the owning weldment feature

        /// <summary>
        /// One shared instance serves every file scope.
        /// </summary>
        public static readonly PropScope FileScope = new PropScope { Kind = PropScopeKind.File, Name = "" };
        /// <summary>
        /// Builds a configuration scope, using the name as given.
        /// </summary>
        public static PropScope Config(string name) => new PropScope { Kind = PropScopeKind.Config, Name = name };

        /// <summary>Stable key for UI maps: "", "@Name" for config, "#Name" for cut-list.</summary>
        public string Key
        {
            get
            {
                // The prefix tells FromKey the kind: configuration "Default" gives "@Default" and
                // cut-list "Item1" gives "#Item1".
                switch (Kind)
                {
                    case PropScopeKind.File: return "";
                    case PropScopeKind.Config: return "@" + Name;
                    // Every kind other than File and Config, that is CutList, gets the "#" prefix.
                    default: return "#" + Name;
                }
            }
        }

        public static PropScope FromKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return FileScope;
            if (key[0] == '@') return Config(key.Substring(1));
            if (key[0] == '#') return new PropScope { Kind = PropScopeKind.CutList, Name = key.Substring(1) };
            return Config(key);
        }

        public override string ToString() => Key;
    }

    /// <summary>
    /// One property as returned by ReadAll or Get.
    /// </summary>
    internal sealed class PropValue
    {
        public string Name;
        public int Type;            ///< swCustomInfoType_e
        public string Raw;          ///< unresolved value (may contain $PRP:"SW-File Name" links)
        public string Resolved;     ///< evaluated value
        public bool Linked;
        /// <summary>
        /// The evaluated text when present, otherwise the raw text.
        /// </summary>
        public string Display => Resolved ?? Raw;
    }

    /// <summary>
    /// Custom-property CRUD across file, configuration and cut-list scopes.
    /// </summary>
    internal static class SwProps
    {
        /// <summary>
        /// The file scope asks for the manager with an empty configuration name. Cut-list scopes
        /// use their stored feature or the first cut-list folder with the same name, and give null
        /// if none is found.
        /// </summary>
        public static ICustomPropertyManager Manager(IModelDoc2 model, PropScope scope)
        {
            switch (scope.Kind)
            {
                case PropScopeKind.File:
                    return model.Extension.get_CustomPropertyManager("");
                case PropScopeKind.Config:
                    return model.Extension.get_CustomPropertyManager(scope.Name);
                default:
                    // A scope rebuilt by FromKey has no feature, so CutListScopes rescans the part
                    // on each such call.
                    IFeature f = scope.CutListFeature ?? CutListScopes(model)
                        .FirstOrDefault(s => s.Name == scope.Name)?.CutListFeature;
                    return f?.CustomPropertyManager;
            }
        }

        public static List<PropValue> ReadAll(ICustomPropertyManager cpm)
        {
            var list = new List<PropValue>();
            // A missing manager yields an empty list rather than null.
            if (cpm == null) return list;
            object names = null, types = null, raws = null, resolved = null, linked = null;
            int n;
            // GetAll3 fills parallel arrays and returns the count; an exception yields the empty
            // list.
            try { n = cpm.GetAll3(ref names, ref types, ref raws, ref resolved, ref linked); }
            catch { return list; }
            // Without a name array there is nothing to index, so the result is empty.
            if (n <= 0 || !(names is object[] nm)) return list;
            // Types and link flags may arrive as object or int arrays; both are normalised to
            // object arrays.
            object[] tp = types as object[] ?? (types as int[])?.Cast<object>().ToArray();
            object[] rw = raws as object[];
            object[] rv = resolved as object[];
            object[] lk = linked as object[] ?? (linked as int[])?.Cast<object>().ToArray();
            // Each name gives one entry; a missing or shorter array falls back to text type, null
            // values and not linked.
            for (int i = 0; i < nm.Length; i++)
                list.Add(new PropValue
                {
                    Name = nm[i] as string,
                    Type = tp != null && i < tp.Length ? Convert.ToInt32(tp[i]) : (int)swCustomInfoType_e.swCustomInfoText,
                    Raw = rw != null && i < rw.Length ? rw[i] as string : null,
                    Resolved = rv != null && i < rv.Length ? rv[i] as string : null,
                    Linked = lk != null && i < lk.Length && Convert.ToInt32(lk[i]) != 0
                });
            return list;
        }

        public static PropValue Get(ICustomPropertyManager cpm, string name)
        {
            // A null manager counts as the property being absent.
            if (cpm == null) return null;
            string val, resVal;
            bool wasResolved, link;
            // Only NotPresent counts as missing; any other return code still builds a value from
            // the out parameters.
            if (cpm.Get6(name, false, out val, out resVal, out wasResolved, out link) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                return null;
            // The type is read separately with GetType2.
            return new PropValue { Name = name, Raw = val, Resolved = resVal, Linked = link, Type = cpm.GetType2(name) };
        }

        /// <summary>Set (create or overwrite) a property. Returns true on success.</summary>
        public static bool Set(ICustomPropertyManager cpm, string name, string value,
            int? type = null)
        {
            // A null manager or a blank name is refused before anything is written.
            if (cpm == null || string.IsNullOrWhiteSpace(name)) return false;
            int t = cpm.GetType2(name);
            // Type priority is the explicit argument, then the existing type if GetType2 gave a
            // positive code, then text. Overwriting an existing number property without a type
            // keeps it a number.
            t = type ?? (t > 0 ? t : (int)swCustomInfoType_e.swCustomInfoText);
            // Replaces any existing value and writes null as an empty string; only AddedOrChanged
            // counts as success.
            return cpm.Add3(name, t, value ?? "", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue)
                   == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }

        public static bool Delete(ICustomPropertyManager cpm, string name)
        {
            if (cpm == null) return false;
            // Only the OK result counts as deleted.
            return cpm.Delete2(name) == (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_OK;
        }

        public static bool Rename(ICustomPropertyManager cpm, string oldName, string newName)
        {
            // Takes the raw text and type so links and the type carry over to the new name; a
            // missing property makes the rename fail.
            PropValue v = Get(cpm, oldName);
            if (v == null) return false;
            // Renaming to the identical name succeeds without writing.
            if (oldName == newName) return true;
            // A rename that only changes letter case deletes the old entry first and then adds the
            // new one.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
                return Delete(cpm, oldName) && Set(cpm, newName, v.Raw, v.Type);
            // Other renames add the new name first and delete the old one only if that worked, so
            // a failed add leaves the original untouched.
            if (!Set(cpm, newName, v.Raw, v.Type)) return false;
            return Delete(cpm, oldName);
        }

        /// <summary>Every cut-list (weldment) scope in a part document, or none for other doc types.</summary>
        public static List<PropScope> CutListScopes(IModelDoc2 model)
        {
            var list = new List<PropScope>();
            // Cut lists exist only in parts; null and other document types give an empty list.
            if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocPART) return list;
            // Walks the top-level features only.
            for (var f = model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
            {
                // Cut-list folders are searched for only among the sub-features of
                // "SolidBodyFolder" features.
                if (f.GetTypeName2() != "SolidBodyFolder") continue;
                for (var sub = f.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                {
                    if (sub.GetTypeName2() != "CutListFolder") continue;
                    var bf = sub.GetSpecificFeature2() as IBodyFolder;
                    // Empty cut-list folders are skipped; each kept scope stores its feature so
                    // Manager need not search again.
                    if (bf != null && bf.GetBodyCount() > 0)
                        list.Add(new PropScope { Kind = PropScopeKind.CutList, Name = sub.Name, CutListFeature = sub });
                }
            }
            return list;
        }

        /// <summary>All scopes for a document: file + every configuration (+ cut lists for parts).</summary>
        public static List<PropScope> Scopes(IModelDoc2 model, bool includeConfigs = true, bool includeCutLists = false)
        {
            // The file scope comes first, then the configurations, then the cut lists.
            var list = new List<PropScope> { PropScope.FileScope };
            if (includeConfigs)
                foreach (string c in SwDocs.ConfigurationNames(model)) list.Add(PropScope.Config(c));
            if (includeCutLists) list.AddRange(CutListScopes(model));
            return list;
        }

        /// <summary>
        /// Codes not listed here, text included, map to "Text".
        /// </summary>
        public static string TypeName(int type)
        {
            switch ((swCustomInfoType_e)type)
            {
                case swCustomInfoType_e.swCustomInfoDate: return "Date";
                case swCustomInfoType_e.swCustomInfoNumber: return "Number";
                case swCustomInfoType_e.swCustomInfoDouble: return "Double";
                case swCustomInfoType_e.swCustomInfoYesOrNo: return "YesNo";
                case swCustomInfoType_e.swCustomInfoEquation: return "Equation";
                default: return "Text";
            }
        }

        /// <summary>
        /// Matching ignores case and null reads as empty. There is no "equation" entry, so the
        /// "Equation" label from TypeName maps back to the text code.
        /// </summary>
        public static int TypeFromName(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "date": return (int)swCustomInfoType_e.swCustomInfoDate;
                case "number": return (int)swCustomInfoType_e.swCustomInfoNumber;
                case "double": return (int)swCustomInfoType_e.swCustomInfoDouble;
                case "yesno": return (int)swCustomInfoType_e.swCustomInfoYesOrNo;
                default: return (int)swCustomInfoType_e.swCustomInfoText;
            }
        }
    }
}
