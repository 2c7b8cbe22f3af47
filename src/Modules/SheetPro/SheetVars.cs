/*
 * Lets sheet-metal parameters and material be read into a grid, edited and written back. SvRow
 * keeps the current editable values next to an O* baseline, and its *Changed flags compare the
 * two. Load makes one row per sheet-metal feature and commits it, so a freshly loaded grid shows
 * nothing changed. Apply reopens the affected documents writable and pushes each changed row
 * through ApplyRow. After a save it commits only the rows that succeeded, so failed rows stay
 * marked as changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using SolidWorks.Interop.sldworks;
using NorroBex.Modules.SheetPro.Engine;
using Sofa.Core.Excel;
using Sofa.Core.UI;
using Sofa.Core.Util;
using Sofa.Sw;
using Sofa.Core.Localization;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>Okunan değer + yerel düzenleme (DataGrid satırı).</summary>
    public sealed class SvRow : ObservableObject
    {
        double _thk, _rad, _k, _ba;
        int _baType;
        /// <summary>
        /// Baseline values, written by Commit and restored by Revert.
        /// </summary>
        internal double OThk, ORad, OK, OBa;
        internal int OBaType;
        public string File { get { return System.IO.Path.GetFileNameWithoutExtension(Path); } }

        public bool IsBodyLevel { get; set; }
        public string Path { get; set; } = "";
        public string Config { get; set; } = "";
        public string Feature { get; set; } = "";

        /// <summary>
        /// The setters raise "Changed" only when the value actually differs, so the grid re-reads
        /// the flag.
        /// </summary>
        public double Thickness { get { return _thk; } set { if (Set(ref _thk, value)) OnPropertyChanged("Changed"); } }
        public double Radius { get { return _rad; } set { if (Set(ref _rad, value)) OnPropertyChanged("Changed"); } }
        /// <summary>2 K-Faktör, 3 BA, 4 BD.</summary>
        public int BaType { get { return _baType; } set { if (Set(ref _baType, value)) OnPropertyChanged("Changed"); } }
        public double KFactor { get { return _k; } set { if (Set(ref _k, value)) OnPropertyChanged("Changed"); } }
        public double BaValue { get { return _ba; } set { if (Set(ref _ba, value)) OnPropertyChanged("Changed"); } }

        internal string OMat = "";
        string _mat = "";
        public string Material { get { return _mat; } set { if (Set(ref _mat, value ?? "")) OnPropertyChanged("Changed"); } }

        string _status = "";
        public string Status { get { return _status; } set { Set(ref _status, value); } }

        /// <summary>
        /// A 1e-9 tolerance, so rounding noise does not count as an edit.
        /// </summary>
        public bool ThicknessChanged { get { return Math.Abs(_thk - OThk) > 1e-9; } }
        public bool RadiusChanged { get { return Math.Abs(_rad - ORad) > 1e-9; } }
        public bool AllowanceChanged { get { return _baType != OBaType || Math.Abs(_k - OK) > 1e-9 || Math.Abs(_ba - OBa) > 1e-9; } }
        /// <summary>
        /// Case-sensitive after trimming. ApplyRow's read-back check ignores case.
        /// </summary>
        public bool MaterialChanged { get { return !string.Equals((_mat ?? "").Trim(), (OMat ?? "").Trim(), StringComparison.Ordinal); } }
        public bool Changed { get { return ThicknessChanged || RadiusChanged || AllowanceChanged || MaterialChanged; } }

        /// <summary>
        /// Makes the current values the new baseline, after which Changed is false.
        /// </summary>
        internal void Commit() { OThk = _thk; ORad = _rad; OK = _k; OBa = _ba; OBaType = _baType; OMat = _mat; OnPropertyChanged("Changed"); }
        /// <summary>
        /// Goes through the setters, so each restored value raises its notifications.
        /// </summary>
        public void Revert() { Thickness = OThk; Radius = ORad; KFactor = OK; BaValue = OBa; BaType = OBaType; Material = OMat; }
    }

    internal static class SheetVars
    {
        /// <summary>
        /// The first two are passed to SetOverrideDefaultParameter2. The last three match the
        /// BaType values.
        /// </summary>
        const int OverrideThicknessParam = 0;
        const int OverrideBendAllowanceParam = 1;
        const int BaKFactor = 2;
        const int BaAllowance = 3;
        const int BaDeduction = 4;

        /// <summary>
        /// When a part has several SheetMetal features, every feature after the first is marked
        /// body-level. Values are rounded to 6 decimals before the baseline is set.
        /// </summary>
        public static List<SvRow> Load(List<SpTarget> targets, SpSettings s, JobContext ctx)
        {
            var rows = new List<SvRow>();
            ctx.StepName = L.T("SP.Vars.Title");
            SpScan.Run(targets, s, ctx, SpScanFilter.SheetMetal, item =>
            {
                var feats = SwSheet.FeaturesOfType(item.Model, "SheetMetal");
                string mat = "";
                // Any failure, or a document that is not a part, leaves the material empty.
                try { string db; mat = (item.Model as IPartDoc)?.GetMaterialPropertyName2(item.Config, out db) ?? ""; } catch { }
                for (int fi = 0; fi < feats.Count; fi++)
                {
                    var feat = feats[fi];
                    var b = new SmBody();
                    SwSheet.ReadSheetMetalData(feat, b);
                    var row = new SvRow
                    {
                        Path = item.Path, Config = item.Config, Feature = feat.Name,
                        IsBodyLevel = feats.Count > 1 && fi > 0,
                        Thickness = Math.Round(b.ThicknessMm, 6),
                        Radius = Math.Round(b.BendRadiusMm, 6),
                        BaType = b.BendAllowanceType,
                        KFactor = Math.Round(b.KFactor, 6), BaValue = Math.Round(b.BendAllowanceValueMm, 6),
                        Material = mat
                    };
                    // Without this call, the initial values would differ from the zero baseline
                    // and every row would count as changed.
                    row.Commit();
                    rows.Add(row);
                }
                // One success entry per document, carrying the feature count.
                ctx.Ok(FlatExporter.Label(item, null, 1), L.F("SP.Vars.Features", feats.Count));
            });
            return rows;
        }

        /// <summary>
        /// Returns at once when no row is changed.
        /// </summary>
        public static void Apply(List<SvRow> rows, SpSettings s, JobContext ctx)
        {
            var changed = rows.Where(r => r.Changed).ToList();
            if (changed.Count == 0) return;
            ctx.StepName = L.T("SP.Vars.Applying");
            // Each path (by SwDocs.Key) and configuration pair becomes one target, however many
            // rows it has.
            var targets = SpScan.PrepareWritable(changed.GroupBy(r => SwDocs.Key(r.Path) + "|" + r.Config)
                .Select(g => new SpTarget { Path = g.First().Path, Config = g.First().Config }).ToList(), s, ctx);
            // Holds paths with at least one successful row. The save callback saves only these
            // documents.
            var modified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SpScan.Run(targets, s, ctx, SpScanFilter.SheetMetal, item =>
            {
                if (SwDocs.IsReadOnly(item.Model)) { ctx.Skip(FlatExporter.Label(item, null, 1), L.T("Sw.ReadOnly")); return; }
                // Rows must match both the document key and the configuration.
                foreach (var r in changed.Where(r => SwDocs.Key(r.Path) == SwDocs.Key(item.Path) && r.Config == item.Config).ToList())
                {
                    try
                    {
                        string msg;
                        if (ApplyRow(item.Model, r, s, out msg)) { r.Status = L.T("Job.Status.Ok"); modified.Add(item.Path); ctx.Ok(FlatExporter.Label(item, null, 1) + " · " + r.Feature, msg); }
                        else { r.Status = msg; ctx.Error(FlatExporter.Label(item, null, 1) + " · " + r.Feature, msg); }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { r.Status = ex.GetBaseException().Message; ctx.Error(FlatExporter.Label(item, null, 1) + " · " + r.Feature, ex); }
                }
                // One rebuild after all rows of the document, with errors ignored.
                try { item.Model.ForceRebuild3(false); } catch { }
            }, false, (model, path) =>
            {
                // Documents where every row failed are not saved.
                if (!modified.Contains(path)) return;
                // A path that does not exist on disk is not saved, and its rows stay changed.
                if (!System.IO.File.Exists(path)) { ctx.Warn(path, L.T("SP.VirtualNotSaved")); return; }
                if (SpScan.Save(model, path, s, ctx, L.T("Sw.Saved")))
                    foreach (var r in changed.Where(x => SwDocs.Key(x.Path) == SwDocs.Key(path) && x.Status == L.T("Job.Status.Ok"))) r.Commit();
            });
        }

        /// <summary>
        /// Feature parameters are handled first, then material. It returns false with a message at
        /// the first failure. A material failure after a successful feature edit still returns
        /// false. On success the message lists each step done, joined with " · ".
        /// </summary>
        static bool ApplyRow(IModelDoc2 model, SvRow r, SpSettings s, out string message)
        {
            message = null;
            var done = new List<string>();

            if (r.ThicknessChanged || r.RadiusChanged || r.AllowanceChanged)
            {
                var feat = (model as IPartDoc)?.FeatureByName(r.Feature) as IFeature;
                var data = feat?.GetDefinition() as ISheetMetalFeatureData;
                if (data == null) { message = L.T("SP.Vars.NoFeature"); return false; }
                // Must succeed before any property is written. The finally releases access only
                // while ok is false, which covers every early return inside the try.
                if (!data.AccessSelections(model, null)) { message = L.T("SP.Vars.AccessFailed"); return false; }
                bool ok = false;
                try
                {
                    if (r.ThicknessChanged || r.RadiusChanged)
                    {
                        // Ağ tablosu açıkken kalınlık tablodan gelir.
                        bool gauge = false; string gt;
                        // If the read throws, gauge stays false and the table is treated as off.
                        try { data.GetUseGaugeTable(out gauge, out gt); } catch { }
                        if (gauge)
                        {
                            // The setting decides whether the gauge table is switched off or the
                            // row is refused.
                            if (s.VarsDisableGaugeTable)
                            {
                                data.SetUseGaugeTable(false, "");
                                done.Add(L.T("SP.Vars.GaugeOff"));
                            }
                            else { message = L.T("SP.Vars.GaugeOn"); return false; }
                        }
                        // Exceptions here are swallowed, but the refusal return still leaves the
                        // method.
                        try
                        {
                            if (data.UseMaterialSheetMetalParameters)
                            {
                                if (s.VarsDisableMaterialParams)
                                {
                                    data.UseMaterialSheetMetalParameters = false;
                                    done.Add(L.T("SP.Vars.MatParamsOff"));
                                }
                                else { message = L.T("SP.Vars.MatParamsOn"); return false; }
                            }
                        }
                        catch { }
                        if (r.IsBodyLevel) { try { data.SetOverrideDefaultParameter2(OverrideThicknessParam, true); } catch { } }
                        // Grid values are in millimetres and the feature takes metres: 2 becomes
                        // 0.002.
                        if (r.ThicknessChanged) data.Thickness = r.Thickness / 1000.0;
                        if (r.RadiusChanged) data.BendRadius = r.Radius / 1000.0;
                    }
                    if (r.AllowanceChanged)
                    {
                        if (r.IsBodyLevel) { try { data.SetOverrideDefaultParameter2(OverrideBendAllowanceParam, true); } catch { } }
                        // Changes to the allowance apply only through SetCustomBendAllowance
                        // below.
                        var ba = data.GetCustomBendAllowance();
                        if (ba == null) { message = L.T("SP.Vars.NoAllowance"); return false; }
                        ba.Type = r.BaType;
                        // The K-factor is written unscaled. Allowance and deduction go from mm to
                        // m. For any other type, only Type is set.
                        if (r.BaType == BaKFactor) ba.KFactor = r.KFactor;
                        else if (r.BaType == BaAllowance) ba.BendAllowance = r.BaValue / 1000.0;
                        else if (r.BaType == BaDeduction) ba.BendDeduction = r.BaValue / 1000.0;
                        data.SetCustomBendAllowance(ba);
                    }
                    ok = feat.ModifyDefinition(data, model, null);
                    if (!ok) { message = L.T("SP.Vars.ModifyFailed"); return false; }
                    done.Add(L.T("SP.Vars.Modified"));
                }
                finally { if (!ok) { try { data.ReleaseSelectionAccess(); } catch { } } }
            }

            if (r.MaterialChanged)
            {
                var part = model as IPartDoc;
                if (part == null) { message = L.T("SP.NotPart"); return false; }
                // Uses the database from settings, or empty when that is null.
                part.SetMaterialPropertyName2(r.Config, s.VarsMaterialDatabase ?? "", (r.Material ?? "").Trim());
                string back = "", db;
                // Reads the material back to confirm it. A trimmed, case-insensitive mismatch
                // fails the row.
                try { back = part.GetMaterialPropertyName2(r.Config, out db) ?? ""; } catch { }
                if (!string.Equals(back.Trim(), (r.Material ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                { message = L.F("SP.Vars.MaterialFailed", r.Material, s.VarsMaterialDatabase); return false; }
                done.Add(L.T("SP.Col.Material") + " = " + r.Material);
            }
            message = string.Join(" · ", done);
            return true;
        }
    }
}
