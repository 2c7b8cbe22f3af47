/*
 * Reads sheet-metal data from a SolidWorks part through the interop API and reports lengths in
 * millimetres. AllFeatures walks the feature tree lazily, and the other helpers filter that walk
 * by feature type name. SheetBodies ties them together: it refreshes cut lists, picks cut-list
 * groups or sheet-metal solid bodies, drops groups that repeat bodies, then fills each SmBody with
 * its sheet-metal feature, flat pattern, bend data, material and cut-list properties. Most interop
 * calls are wrapped so that failures become empty, zero, null or -1 results instead of exceptions.
 * Mass, BendCount and Thumbnail work on bodies, a flat pattern or a file path the caller already
 * holds, and CutRow holds one cut-list line.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Sw;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>
    /// SolidWorks modelinden sac malzeme verisi okuyan katman. Uzunluklar milimetre olarak doner.
    /// </summary>
    internal static class SwSheet
    {
        /// <summary>Sac kalinlik/bukum tanimlarindaki feature tur adi.</summary>
        public const string TypeSheetMetal = "SheetMetal";

        /// <summary>Duz acilim feature tur adi.</summary>
        public const string TypeFlatPattern = "FlatPattern";

        // ------------------------------------------------------------------
        // Feature agaci
        // ------------------------------------------------------------------

        /// <summary>Tum ozellikler, agac sirasiyla (tip alt-agaclari dahil, pre-order).</summary>
        public static IEnumerable<IFeature> AllFeatures(IModelDoc2 model)
        {
            // The walk is lazy, so the tree is read only as far as the caller enumerates. A null
            // model gives an empty sequence.
            IFeature f = model?.FirstFeature() as IFeature;
            while (f != null)
            {
                yield return f;
                // Each top-level feature is yielded before its sub-features, so the output stays
                // in pre-order.
                foreach (var s in Subs(f, 1)) yield return s;
                f = f.GetNextFeature() as IFeature;
            }
        }

        // Alt ozellikler, pre-order; derinlik sinirli.
        static IEnumerable<IFeature> Subs(IFeature f, int depth)
        {
            // Subs is first called with depth 1 and stops at depth 4, so at most three levels of
            // sub-features are read under each top-level feature.
            if (depth > 3) yield break;
            IFeature s = null;
            // A failing first-sub-feature call is treated as "no children". Errors from
            // GetNextSubFeature further down are not caught here.
            try { s = f.GetFirstSubFeature() as IFeature; } catch { }
            while (s != null)
            {
                yield return s;
                foreach (var c in Subs(s, depth + 1)) yield return c;
                s = s.GetNextSubFeature() as IFeature;
            }
        }

        /// <summary>Ozellik tur adi; hata durumunda bos.</summary>
        public static string TypeOf(IFeature f)
        {
            // Callers compare against this with ==, so returning "" instead of null keeps those
            // comparisons safe on failure.
            try { return f.GetTypeName2() ?? ""; } catch { return ""; }
        }

        /// <summary>Belirtilen tur ozellikleri, agac sirasiyla (ad tekillestirilmis).</summary>
        public static List<IFeature> FeaturesOfType(IModelDoc2 model, string type)
        {
            var list = new List<IFeature>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in AllFeatures(model))
                if (TypeOf(f) == type && seen.Add(f.Name)) list.Add(f);
            return list;
        }

        /// <summary>Belge bir parca mi.</summary>
        public static bool IsPart(IModelDoc2 model) => model != null && model.GetType() == (int)swDocumentTypes_e.swDocPART;

        /// <summary>Parcada en az bir sac malzeme (SheetMetal) ozelligi var mi.</summary>
        public static bool IsSheetMetal(IModelDoc2 model)
            => IsPart(model) && AllFeatures(model).Any(f => TypeOf(f) == TypeSheetMetal);

        // ------------------------------------------------------------------
        // Model ayarlari
        // ------------------------------------------------------------------

        /// <summary>
        /// Belgenin uzunluk biriminin 1 birimi kac milimetre.
        /// </summary>
        public static double DocLengthToMm(IModelDoc2 model)
        {
            int u;
            // If the preference cannot be read, the method returns 1.0 and treats document lengths
            // as millimetres.
            try { u = model.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, 0); }
            catch { return 1.0; }

            // The result is a multiplier. For example, with a setting of 3 the method returns
            // 25.4, so a document value of 2 becomes 50.8 mm. Codes not listed here, or a failed
            // read, give 1.0.
            switch (u)
            {
                case 1: return 10.0;         // CentiMeter
                case 2: return 1000.0;       // Meter
                case 3: return 25.4;         // Inch
                case 4: return 304.8;        // Foot
                case 5: return 25.4;         // Feet & inches
                case 6: return 0.0000001;    // Angstrom
                case 7: return 0.000001;     // Nanometer
                case 8: return 0.001;        // Micron
                case 9: return 0.0254;       // Mil
                case 10: return 2.54e-5;     // Micro inch
                default: return 1.0;
            }
        }

        /// <summary>Aktif konfigurasyonu verilen ada getirir. Onceki aktif konfigurasyon adini doner.</summary>
        public static string Activate(IModelDoc2 model, string config)
        {
            // The previous name is read before any switch, so the caller can pass it back to
            // restore the original configuration.
            string orig = SwDocs.ActiveConfigurationName(model);
            // The comparison is ordinal, so a name that differs only in case still triggers a
            // switch. A null or empty config leaves the model unchanged.
            if (!string.IsNullOrEmpty(config) && !string.Equals(orig, config, StringComparison.Ordinal))
            {
                // A failed switch is ignored, and the returned value is still the name read before
                // the call.
                try { model.ShowConfiguration2(config); } catch { }
            }
            return orig;
        }

        /// <summary>
        /// Parcadaki kati govdeler.
        /// </summary>
        public static IBody2[] SolidBodies(IModelDoc2 model, bool visibleOnly = true)
        {
            var p = model as IPartDoc;
            // Anything that is not a part document gives an empty array, not null, so callers can
            // use Length and indexing directly.
            if (p == null) return Array.Empty<IBody2>();
            try { return SwDocs.ToObjects(p.GetBodies2((int)swBodyType_e.swSolidBody, visibleOnly)).OfType<IBody2>().ToArray(); }
            catch { return Array.Empty<IBody2>(); }
        }

        /// <summary>
        /// CutListFolder ozellikleri. Govdesi olmayan klasorler atlanir; type sifir
        /// degilse yalnizca o kesim listesi turundekiler doner.
        /// </summary>
        public static List<(IFeature Feature, IBodyFolder Folder)> CutListFolders(IModelDoc2 model, int type = 0)
        {
            var list = new List<(IFeature, IBodyFolder)>();
            foreach (var f in AllFeatures(model))
            {
                if (TypeOf(f) != "CutListFolder") continue;
                // Features whose specific feature is not a body folder are skipped.
                if (!(f.GetSpecificFeature2() is IBodyFolder bf)) continue;

                // If the body count cannot be read, the folder counts as empty and is skipped.
                int n; try { n = bf.GetBodyCount(); } catch { n = 0; }
                if (n <= 0) continue;   // bos klasor

                // If the type cannot be read it becomes 0. Such a folder then passes only when no
                // type filter is given.
                int t; try { t = bf.GetCutListType(); } catch { t = 0; }
                if (type != 0 && t != type) continue;
                list.Add((f, bf));
            }
            return list;
        }

        /// <summary>
        /// Govde klasorlerindeki (SolidBodyFolder) kesim listelerini gunceller.
        /// </summary>
        public static void UpdateCutLists(IModelDoc2 model)
        {
            // Hatalar yutulur; mevcut kesim listesi kullanilir.
            foreach (var f in AllFeatures(model))
            {
                // Only SolidBodyFolder features are updated here. CutListFolder features found by
                // CutListFolders are not touched directly.
                if (TypeOf(f) != "SolidBodyFolder") continue;
                try { (f.GetSpecificFeature2() as IBodyFolder)?.UpdateCutList(); } catch { }
            }
        }

        /// <summary>Bir kesim listesi ozelligindeki ad-deger sozlugu.</summary>
        public static Dictionary<string, string> CutListProps(IFeature cutListFeature)
        {
            // Keys match without regard to case. If two properties have names that differ only in
            // case, the later one overwrites the earlier.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (cutListFeature == null) return d;
            // Each value is taken as Resolved first, then Raw, then "". Properties with no name
            // are dropped. A failure partway through keeps whatever was already added.
            try { foreach (var pv in SwProps.ReadAll(cutListFeature.CustomPropertyManager)) if (!string.IsNullOrEmpty(pv.Name)) d[pv.Name] = pv.Resolved ?? pv.Raw ?? ""; }
            catch { }
            return d;
        }

        /// <summary>
        /// Ozel alan degeri: konfigurasyon, parca, kesim listesi ozelligi sirasiyla.
        /// </summary>
        public static string Prop(IModelDoc2 model, string config, string name, IFeature cutList = null)
        {
            if (model == null || string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                // The order of lookup is: the named configuration, then the file-level manager
                // (empty name), then the cut-list feature. A source whose Display is empty falls
                // through to the next one.
                if (!string.IsNullOrEmpty(config))
                {
                    var pv = Sofa.Sw.SwProps.Get(model.Extension.CustomPropertyManager[config], name);
                    if (!string.IsNullOrEmpty(pv?.Display)) return pv.Display;
                }
                var v = Sofa.Sw.SwProps.Get(model.Extension.CustomPropertyManager[""], name);
                if (!string.IsNullOrEmpty(v?.Display)) return v.Display;
                if (cutList != null)
                {
                    var cl = Sofa.Sw.SwProps.Get(cutList.CustomPropertyManager, name);
                    if (!string.IsNullOrEmpty(cl?.Display)) return cl.Display;
                }
            }
            catch { }
            // An exception in any source ends the search, so null is returned even if a later
            // source holds a value.
            return null;
        }

        /// <summary>
        /// Govde malzemesi. Ayarlarda malzeme ozel alani verilmisse ondan okunur;
        /// yoksa once govdenin, sonra parcanin malzemesi.
        /// </summary>
        public static string Material(IModelDoc2 model, IBody2 body, string config, SpSettings s, IFeature cutList = null)
        {
            // When a material property name is configured, only that property is used. A missing
            // value gives "" and there is no fallback to body or part material.
            if (!string.IsNullOrWhiteSpace(s?.MaterialProperty))
                return Prop(model, config, s.MaterialProperty.Trim(), cutList) ?? "";

            try
            {
                if (body != null)
                {
                    // A null config is passed as "" to both material calls.
                    string name = body.GetMaterialPropertyName(config ?? "", out _);
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
            catch { }
            try { return (model as IPartDoc)?.GetMaterialPropertyName2(config ?? "", out _) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Govdeyi ureten sac ozelligi; bulunamazsa listedeki ilk sac ozelligi.
        /// </summary>
        public static IFeature SheetMetalFeatureOf(IModelDoc2 model, IBody2 body, List<IFeature> all)
        {
            if (body != null)
            {
                try
                {
                    // The first SheetMetal feature among the body's own features wins. If nothing
                    // matches, or the call throws, the first feature in the list is used.
                    foreach (var f in SwDocs.ToObjects(body.GetFeatures()).OfType<IFeature>())
                        if (TypeOf(f) == TypeSheetMetal) return f;
                }
                catch { }
            }
            return all.FirstOrDefault();
        }

        /// <summary>Govdenin FlatPattern ozelligi.</summary>
        public static IFeature FlatPatternOf(IBody2 body, List<IFeature> flatPatterns, int index, int bodyCount)
        {
            if (flatPatterns.Count == 0) return null;
            // With zero or one flat pattern the body is not inspected at all.
            if (flatPatterns.Count == 1) return flatPatterns[0];

            if (body != null)
            {
                try
                {
                    foreach (var f in SwDocs.ToObjects(body.GetFeatures()).OfType<IFeature>())
                        if (TypeOf(f) == TypeFlatPattern) return flatPatterns.FirstOrDefault(x => x.Name == f.Name) ?? f;
                }
                catch { }
            }
            // Matching by position is used only when counts agree. For example, with 3 flat
            // patterns and 3 entries, index 1 gives flatPatterns[1]; with 3 flat patterns and 2
            // entries the result is null.
            return (flatPatterns.Count == bodyCount && index < flatPatterns.Count) ? flatPatterns[index] : null;
        }

        /// <summary>
        /// SheetMetal tanimindan kalinlik, bukum yaricapi ve bukum payi.
        /// </summary>
        public static void ReadSheetMetalData(IFeature smFeature, SmBody target)
        {
            // Without a sheet-metal definition the target is left unchanged.
            if (!(smFeature?.GetDefinition() is ISheetMetalFeatureData sm)) return;

            // Values are multiplied by 1000 to get millimetres, so 0.002 becomes 2 mm. Each field
            // is tried on its own, so one failed read does not block the others.
            try { target.ThicknessMm = sm.Thickness * 1000.0; } catch { }
            try { target.BendRadiusMm = sm.BendRadius * 1000.0; } catch { }

            try
            {
                if (sm.GetCustomBendAllowance() is CustomBendAllowance cb && cb != null)
                {
                    target.BendAllowanceType = cb.Type;
                    target.KFactor = cb.KFactor;
                    // For the deduction type the deduction value is stored; for every other type
                    // the allowance value is stored. Both go into the same field.
                    target.BendAllowanceValueMm = cb.Type == (int)swBendAllowanceTypes_e.swBendAllowanceDeduction ? cb.BendDeduction * 1000.0 : cb.BendAllowance * 1000.0;
                    // Returning here skips the fallback below, so the custom bend allowance takes
                    // priority over the definition's own values.
                    return;
                }
            }
            catch { }

            // Ozel bukum payi okunamazsa tanimin kendi degerleri
            try
            {
                // This fallback runs only when the custom bend allowance is missing or its read
                // throws.
                target.BendAllowanceType = sm.BendAllowanceType;
                target.KFactor = sm.KFactor;
                target.BendAllowanceValueMm = sm.BendAllowance * 1000.0;
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Govde tespiti
        // ------------------------------------------------------------------

        /// <summary>
        /// Raporlanacak sac parcalari. Kesim listesi gruplari varsa her biri bir sac
        /// parca kabul edilir; yoksa sac govdeler tek tek alinir. Acilim ozelligi,
        /// bukum tanimi ve malzeme her parca icin okunur.
        /// </summary>
        public static List<SmBody> SheetBodies(IModelDoc2 model, string config, SpSettings s)
        {
            var list = new List<SmBody>();
            if (!IsPart(model)) return list;

            // A part with no SheetMetal feature yields no entries, even if it has bodies.
            var smFeatures = FeaturesOfType(model, TypeSheetMetal);
            if (smFeatures.Count == 0) return list;
            var flatPatterns = FeaturesOfType(model, TypeFlatPattern);

            // Cut list groups: this is where actual sheets live.
            UpdateCutLists(model);
            // Only folders whose cut-list type equals 2 become groups. The cut lists are updated
            // first so the folders are read after an update attempt.
            var sheetMetalFolders = CutListFolders(model, 2);
            if (sheetMetalFolders.Count > 0)
            {
                foreach (var pair in sheetMetalFolders)
                {
                    var e = new SmBody { CutList = pair.Feature, CutListName = pair.Feature.Name };
                    // Each group keeps all of its folder's bodies. If the body read fails, the
                    // group is still added with an empty body list.
                    try { e.Bodies.AddRange(SwDocs.ToObjects(pair.Folder.GetBodies()).OfType<IBody2>()); } catch { }
                    list.Add(e);
                }
            }
            else
            {
                foreach (var b in SolidBodies(model))
                {
                    bool sm; try { sm = b.IsSheetMetal(); } catch { sm = false; }
                    if (sm) { var ent = new SmBody(); ent.Bodies.Add(b); list.Add(ent); }
                }
                // If no body reports itself as sheet metal but the part has exactly one solid
                // body, that body is still taken as a single entry.
                if (list.Count == 0 && SolidBodies(model).Length == 1) { var e = new SmBody(); e.Bodies.Add(SolidBodies(model)[0]); list.Add(e); }
            }
            // Ayni govdeleri tekrar iceren gruplar atlanir
            var seenBodies = new HashSet<string>(StringComparer.Ordinal);
            // The lambda adds to seenBodies while filtering, so results depend on order and ToList
            // evaluates it once. For example, with groups {B1,B2}, {B2} and {B2,B3}, the second
            // group is dropped and the third is kept because B3 is new.
            list = list.Where(b =>
            {
                var names = b.Bodies.Select(x => { try { return x.Name; } catch { return null; } }).Where(n => !string.IsNullOrEmpty(n)).ToList();
                // A group whose bodies have no readable names is kept as long as it has at least
                // one body.
                if (names.Count == 0) return b.Bodies.Count > 0;
                bool any = false; foreach (var n in names) if (seenBodies.Add(n)) any = true;
                return any;
            }).ToList();

            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                try { r.BodyName = r.Body is { } ? r.Body.Name : ""; } catch { }
                // If the body name is empty or cannot be read, the cut-list name is used instead.
                // For body-based entries that name may also be empty.
                if (string.IsNullOrEmpty(r.BodyName)) r.BodyName = r.CutListName;
                r.SheetMetalFeature = SheetMetalFeatureOf(model, r.Body, smFeatures);
                // The index and count come from the filtered list, so positional matching of flat
                // patterns uses positions after duplicates are removed.
                r.FlatPattern = FlatPatternOf(r.Body, flatPatterns, i, list.Count);
                // The sheet-metal feature must be set first, because bend data is read from it.
                ReadSheetMetalData(r.SheetMetalFeature, r);
                r.Material = Material(model, r.Body, config, s, r.CutList);
                r.Props = CutListProps(r.CutList);
            }
            return list;
        }

        // ------------------------------------------------------------------
        // Kutle ve bukumler
        // ------------------------------------------------------------------

        /// <summary>Govdelerin toplam kutlesi (kg) ve hacmi (m3). Hata durumunda sifir.</summary>
        public static (double Mass, double Volume) Mass(IModelDoc2 model, IEnumerable<IBody2> bodies)
        {
            try
            {
                var mp = model.Extension.CreateMassProperty();
                if (mp == null) return (0, 0);
                // System units are used so the values come back in kilograms and cubic metres.
                mp.UseSystemUnits = true;
                var arr = bodies?.Where(b => b != null).Cast<object>().ToArray();
                // Null bodies are filtered out. When nothing remains, AddBodies is not called and
                // the mass property is read as it was created.
                if (arr != null && arr.Length > 0) mp.AddBodies(arr);
                return (mp.Mass, mp.Volume);
            }
            catch { return (0, 0); }
        }

        /// <summary>
        /// Duz acilimin bukum sayisi; acilim yoksa veya hata durumunda -1.
        /// </summary>
        public static int BendCount(IFeature flatPattern)
        {
            // -1 means "no flat pattern or read failed", which keeps it distinct from a real count
            // of 0 bends.
            if (flatPattern == null) return -1;
            int n = 0;
            try
            {
                // Only direct sub-features of the flat pattern are counted, and only the three
                // bend type names below.
                for (var f = flatPattern.GetFirstSubFeature() as IFeature; f != null; f = f.GetNextSubFeature() as IFeature)
                {
                    string t = TypeOf(f);
                    if (t == "UiBend" || t == "OneBend" || t == "SketchBend") n++;
                }
            }
            catch { return -1; }
            return n;
        }

        // ------------------------------------------------------------------
        // Onizleme
        // ------------------------------------------------------------------

        /// <summary>
        /// Parcanin onizleme goruntusu (PNG), verilen boyuta sigdirilmis, beyaz zeminli.
        /// </summary>
        public static byte[] Thumbnail(string path, string config, int size)
        {
            if (SwDocs.App == null || string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

            // A unique file name keeps concurrent calls from overwriting each other's preview
            // file.
            string tmp = Path.Combine(Path.GetTempPath(), "sheetpro_" + Guid.NewGuid().ToString("N") + ".bmp");
            try
            {
                if (!SwDocs.App.GetPreviewBitmapFile(path, config ?? "", tmp) || !File.Exists(tmp)) return null;

                // The image is disposed before the finally block runs. Image.FromFile keeps the
                // file open until disposal, so the delete would otherwise fail.
                using (var img = Image.FromFile(tmp))
                {
                    // The scale keeps the aspect ratio and fits the larger side. For example, with
                    // size 256 and a 512x384 preview, k = 0.5 and the output is 256x192.
                    double k = Math.Min((double)size / img.Width, (double)size / img.Height);
                    // Each side is at least 1 pixel, so a very small size still produces a valid
                    // Bitmap.
                    int w = Math.Max(1, (int)(img.Width * k)), h = Math.Max(1, (int)(img.Height * k));
                    using (var outImg = new Bitmap(w, h))
                    using (var g = Graphics.FromImage(outImg))
                    using (var ms = new MemoryStream())
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // The canvas is cleared to white before drawing, so transparent areas of
                        // the preview come out white.
                        g.Clear(Color.White);
                        g.DrawImage(img, 0, 0, w, h);
                        outImg.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
            finally
            {
                // The temporary file is deleted on every exit path, including early returns and
                // exceptions. Errors during the delete are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>Bukum payi turu icin metin anahtari.</summary>
        public static string BaTypeKey(int type)
        {
            // Maps the bend allowance type read by ReadSheetMetalData to a text key. Any code not
            // listed, including values from a failed read, maps to the unknown key.
            switch (type)
            {
                case (int)swBendAllowanceTypes_e.swBendAllowanceBendTable: return "SP.Ba.Table";        // Bend table
                case (int)swBendAllowanceTypes_e.swBendAllowanceKFactor: return "SP.Ba.KFactor";      // K-factor
                case (int)swBendAllowanceTypes_e.swBendAllowanceDirect: return "SP.Ba.Allowance";    // Allowance
                case (int)swBendAllowanceTypes_e.swBendAllowanceDeduction: return "SP.Ba.Deduction";    // Deduction
                case (int)swBendAllowanceTypes_e.swBendAllowanceBendCalculationTable: return "SP.Ba.Calc";         // Deduction calculation
                case (int)swBendAllowanceTypes_e.swBendAllowanceGaugeTable: return "SP.Ba.Gauge";        // Gauge table
                default: return "SP.Ba.Unknown";
            }
        }
    }

    /// <summary>
    /// Kesim listesi satiri.
    /// </summary>
    internal sealed class CutRow
    {
        /// <summary>
        /// Lengths are in millimetres, in line with the rest of this module.
        /// </summary>
        public double LengthMm;
        public double Angle1, Angle2;
        public double Qty;
        /// <summary>
        /// String fields start as "" rather than null.
        /// </summary>
        public string Group = "", Description = "", Material = "";
        /// <summary>
        /// The Sources reference cannot be replaced, but callers can add items to the list.
        /// </summary>
        public readonly List<string> Sources = new List<string>();
    }
}
