// Stand-in for SolidWorks: custom properties of the in-memory SolidWorks (file level, configuration
// level, cut-list/feature level), kept in order with their type. Values are resolved the way
// SolidWorks resolves the common link texts: $PRP:"name", "SW-File Name", "SW-Folder Name",
// "SW-Configuration Name", "SW-Material", "SW-Mass".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.InMemory
{
    public partial class SwCustomProperty
    {
        public string Name;
        public int Type = (int)swCustomInfoType_e.swCustomInfoText;
        public string Value = "";
    }

    public partial class SwCustomPropertyManager : ICustomPropertyManager
    {
        private readonly SwModelDoc _doc;
        private readonly SwConfiguration _config;

        internal SwCustomPropertyManager(SwModelDoc doc, SwConfiguration config) { _doc = doc; _config = config; }

        public List<SwCustomProperty> Items { get; } = new List<SwCustomProperty>();

        public SwCustomProperty Find(string name)
            => name == null ? null : Items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Sets a property for a test (adds or overwrites, text unless a type is given).</summary>
        public SwCustomPropertyManager Set(string name, string value, swCustomInfoType_e type = swCustomInfoType_e.swCustomInfoText)
        {
            var p = Find(name);
            if (p == null) Items.Add(p = new SwCustomProperty { Name = name });
            p.Type = (int)type;
            p.Value = value ?? "";
            return this;
        }

        /// <summary>The resolved value of a property; null when there is none.</summary>
        public string this[string name] { get { var p = Find(name); return p == null ? null : Resolve(p.Value, 0); } }

        private void Changed() { if (_doc != null) _doc.Dirty = true; }

        // ------------------------------------------------------------ ICustomPropertyManager

        public int GetType2(string FieldName) => Find(FieldName)?.Type ?? (int)swCustomInfoType_e.swCustomInfoUnknown;

        public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
        {
            if (string.IsNullOrWhiteSpace(FieldName)) return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail;
            if (!Fits(FieldType, FieldValue)) return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstSpecifiedType;
            var p = Find(FieldName);
            if (p != null)
            {
                switch (OverwriteExisting)
                {
                    case (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew:
                        return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_GenericFail;
                    case (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue:
                        if (p.Type != FieldType) return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_MismatchAgainstExistingType;
                        p.Value = FieldValue ?? "";
                        Changed();
                        return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
                    default:
                        Items.Remove(p);
                        break;
                }
            }
            Items.Add(new SwCustomProperty { Name = FieldName, Type = FieldType, Value = FieldValue ?? "" });
            Changed();
            return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }

        /// <summary>
        /// UseCached is ignored, WasResolved is always true for a present property and
        /// LinkToProperty always false, unlike SolidWorks, which reports whether the value was
        /// actually resolved and whether it is linked.
        /// </summary>
        public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut, out bool WasResolved, out bool LinkToProperty)
        {
            var p = Find(FieldName);
            LinkToProperty = false;
            if (p == null)
            {
                ValOut = ""; ResolvedValOut = ""; WasResolved = false;
                return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent;
            }
            ValOut = p.Value;
            ResolvedValOut = Resolve(p.Value, 0);
            WasResolved = true;
            return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue;
        }

        public int Delete2(string FieldName)
        {
            var p = Find(FieldName);
            if (p == null) return (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_NotPresent;
            Items.Remove(p);
            Changed();
            return (int)swCustomInfoDeleteResult_e.swCustomInfoDeleteResult_OK;
        }

        public int GetAll3(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved, ref object PropLink)
        {
            PropNames = Items.Select(p => p.Name).ToArray();
            PropTypes = Items.Select(p => p.Type).ToArray();
            PropValues = Items.Select(p => p.Value).ToArray();
            Resolved = Items.Select(p => Resolve(p.Value, 0)).ToArray();
            // PropLink is all zeros here, since links to other properties are not tracked in this
            // stub.
            PropLink = Items.Select(p => 0).ToArray();
            return Items.Count;
        }

        // ------------------------------------------------------------ rules

        /// <summary>A number/double property takes only a number (or a link text SolidWorks evaluates).</summary>
        private static bool Fits(int type, string value)
        {
            if (type != (int)swCustomInfoType_e.swCustomInfoNumber && type != (int)swCustomInfoType_e.swCustomInfoDouble) return true;
            if (string.IsNullOrEmpty(value) || value.StartsWith("\"") || value.StartsWith("$")) return true;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out _);
        }

        private static readonly Regex Link = new Regex("\\$PRP(?:SHEET)?:\"([^\"]*)\"|\"SW-([^\"(@]+)[^\"]*\"", RegexOptions.IgnoreCase);

        private string Resolve(string raw, int depth)
        {
            if (string.IsNullOrEmpty(raw) || depth > 8 || _doc == null) return raw ?? "";
            return Link.Replace(raw, m =>
            {
                if (m.Groups[1].Success)
                {
                    var p = Find(m.Groups[1].Value) ?? (_config != null ? _doc.Properties.Find(m.Groups[1].Value) : null);
                    return p == null ? "" : Resolve(p.Value, depth + 1);
                }
                var cfg = _config ?? _doc.ActiveConfiguration;
                // Only these SW- texts are resolved, and any other SW- text comes back as typed,
                // while SolidWorks resolves its full set of system properties.
                switch (m.Groups[2].Value.Trim().ToLowerInvariant())
                {
                    case "file name": return Path.GetFileNameWithoutExtension(_doc.PathName.Length > 0 ? _doc.PathName : _doc.Title);
                    case "folder name": return (Path.GetDirectoryName(_doc.PathName) ?? "") + (_doc.PathName.Length > 0 ? Path.DirectorySeparatorChar.ToString() : "");
                    case "configuration name": return cfg?.Name ?? "";
                    case "material": return cfg?.Material ?? "";
                    case "mass": return _doc.Mass.ToString("0.###", CultureInfo.InvariantCulture);
                    default: return m.Value;
                }
            });
        }
    }
}
