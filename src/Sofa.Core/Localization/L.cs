using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Sofa.Core.Logging;

namespace Sofa.Core.Localization
{
    /// <summary>
    /// Texts. Every module registers its own catalogue (an embedded .resx, <see cref="Register"/>); a key is
    /// looked up in every registered catalogue and comes back as the key itself when none has it.
    /// Sofa.Core's own catalogue (Common.*, Sw.*, Job.*, License.*, Pdm.*) is always registered.
    /// </summary>
    public static class L
    {
        private const string CoreCatalog = "Sofa.Core.Localization.CoreTexts";

        /// <summary>One registered catalogue: a ResourceManager over a main assembly, or the resource set
        /// of a satellite assembly (then only for its culture).</summary>
        private sealed class Catalog
        {
            public Assembly Assembly;
            public string BaseName;
            public ResourceManager Manager;
            public ResourceSet Set;
            public CultureInfo SetCulture;
        }

        private static readonly object _gate = new object();
        private static Catalog[] _catalogs = new Catalog[0];

        static L()
        {
            Register(typeof(L).Assembly, CoreCatalog);
        }

        /// <summary>UI culture of the texts; the Windows UI language unless set.</summary>
        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

        /// <summary>Turkish UI: Turkish defaults (captions, "," as decimal separator).</summary>
        public static bool IsTurkish => string.Equals(Culture.TwoLetterISOLanguageName, "tr", StringComparison.OrdinalIgnoreCase);

        /// <summary>Languages installed beside the neutral (English) texts: the culture folders next to this
        /// assembly that hold satellite assemblies (e.g. "tr\NorroBex.resources.dll").</summary>
        public static IEnumerable<string> Supported
        {
            get
            {
                try
                {
                    string dir = Path.GetDirectoryName(typeof(L).Assembly.Location);
                    return Directory.GetDirectories(dir)
                        .Where(d => Directory.GetFiles(d, "*.resources.dll").Length > 0)
                        .Select(Path.GetFileName)
                        .Where(IsCulture)
                        .ToArray();
                }
                catch (Exception) { return new string[0]; }
            }
        }

        /// <summary>Registers the embedded catalogue <paramref name="baseName"/> (a .resx compiled into
        /// <c>baseName.resources</c>) of an assembly; a satellite assembly adds its culture's texts.
        /// Registering the same catalogue twice does nothing.</summary>
        public static void Register(Assembly asm, string baseName)
        {
            if (asm == null) throw new ArgumentNullException(nameof(asm));
            if (string.IsNullOrEmpty(baseName)) throw new ArgumentNullException(nameof(baseName));
            lock (_gate)
            {
                if (_catalogs.Any(c => c.Assembly == asm && c.BaseName == baseName)) return;
                var cat = new Catalog { Assembly = asm, BaseName = baseName };
                CultureInfo culture = asm.GetName().CultureInfo;
                if (culture != null && !string.IsNullOrEmpty(culture.Name))
                {
                    var stream = asm.GetManifestResourceStream(baseName + "." + culture.Name + ".resources");
                    if (stream == null) throw new MissingManifestResourceException(baseName + "." + culture.Name + ".resources");
                    cat.Set = new ResourceSet(stream);
                    cat.SetCulture = culture;
                }
                else
                {
                    if (!asm.GetManifestResourceNames().Contains(baseName + ".resources"))
                    {
                        Log.Warn("Text catalogue not found: " + baseName + " in " + asm.GetName().Name);
                        return;
                    }
                    cat.Manager = new ResourceManager(baseName, asm);
                }
                _catalogs = _catalogs.Concat(new[] { cat }).ToArray();
            }
        }

        public static bool Has(string key) => Lookup(key) != null;

        public static string T(string key) => Lookup(key) ?? key ?? "";

        public static string F(string key, params object[] args)
        {
            string text = T(key);
            try { return string.Format(Culture, text, args ?? new object[0]); }
            catch (FormatException) { return text; }
        }

        private static string Lookup(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Catalog[] cats = _catalogs;
            CultureInfo culture = Culture;

            // explicitly registered satellites first: they hold the texts of this culture (or a parent of it)
            foreach (Catalog c in cats)
            {
                if (c.Set == null || !Covers(c.SetCulture, culture)) continue;
                string s = c.Set.GetString(key);
                if (s != null) return s;
            }
            foreach (Catalog c in cats)
            {
                if (c.Manager == null) continue;
                try
                {
                    string s = c.Manager.GetString(key, culture);
                    if (s != null) return s;
                }
                catch (MissingManifestResourceException) { }
                catch (MissingSatelliteAssemblyException) { }
            }
            return null;
        }

        private static bool IsCulture(string name)
        {
            try { return !string.IsNullOrEmpty(CultureInfo.GetCultureInfo(name).Name); }
            catch (CultureNotFoundException) { return false; }
        }

        private static bool Covers(CultureInfo set, CultureInfo culture)
        {
            for (CultureInfo c = culture; c != null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
                if (string.Equals(c.Name, set.Name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
