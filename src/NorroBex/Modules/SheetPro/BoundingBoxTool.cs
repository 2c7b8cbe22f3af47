/*
 * Runs the stock-size job over part targets. SpScan opens each writable part; the per-item
 * callback may insert a best-fit bounding box feature and write the sizes as custom properties.
 * The save callback then saves only the paths that callback recorded in a shared modified set.
 * Sizes come either from the axis-aligned boxes of the bodies or from properties written by the
 * bounding box feature. They are converted to millimetres, sorted largest first, then formatted in
 * the settings' unit and decimals and rendered through a token template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;
using NorroBex.Modules.SheetPro.Engine;

namespace NorroBex.Modules.SheetPro
{
    /// <summary>Bounding box job: what to do, and where the size comes from ("Body" | "Feature").</summary>
    internal sealed class BBoxJobOptions
    {
        /// <summary>
        /// InsertFeature adds a box feature; WriteProps (on by default) writes the size properties.
        /// </summary>
        public bool InsertFeature;
        public bool WriteProps = true;
        /// <summary>
        /// Only the exact value "Feature" reads the feature's properties; any other value measures
        /// the bodies.
        /// </summary>
        public string Source = "Body";
    }

    /// <summary>
    /// Stock size of parts: optionally inserts SolidWorks' bounding box feature, and writes
    /// L x W x T (largest first) as custom properties, per configuration or on the file.
    /// </summary>
    internal static class BoundingBoxTool
    {
        /// <summary>
        /// Feature type name compared with SwSheet.TypeOf to find an existing box, so a part that
        /// already has one is not given a second.
        /// </summary>
        const string FeatureType = "BoundingBoxProfileFeat";

        public static void Run(List<SpTarget> targets, SpSettings s, BBoxJobOptions o, JobContext ctx)
        {
            ctx.StepName = L.T("SP.BBox.Title");
            // Paths are compared ignoring case. The set is shared by both callbacks, and only
            // paths added to it are saved.
            var modified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SpScan.Run(SpScan.PrepareWritable(targets, s, ctx), s, ctx, SpScanFilter.AnyPart, item =>
            {
                string label = FlatExporter.Label(item);
                if (SwDocs.IsReadOnly(item.Model)) { ctx.Skip(label, L.T("Sw.ReadOnly")); return; }
                var done = new List<string>();
                // A new feature is inserted only when asked and when no feature of this type
                // exists yet.
                if (o.InsertFeature && !SwSheet.AllFeatures(item.Model).Any(f => SwSheet.TypeOf(f) == FeatureType))
                {
                    int status;
                    // A null feature means the insert failed. The status code is put in the error
                    // message and the item stops before any properties are written.
                    if (item.Model.FeatureManager.InsertGlobalBoundingBox((int)swGlobalBoundingBoxFitOptions_e.swBoundingBoxType_BestFit,
                            false, s.BBoxIncludeHidden, out status) == null)
                    { ctx.Error(label, L.F("SP.BBox.InsertFailed", status)); return; }
                    modified.Add(item.Path);
                    done.Add(L.T("SP.BBox.Inserted"));
                }
                if (o.WriteProps)
                {
                    // Both sources give three values in mm, largest first, or null when no size
                    // can be found.
                    double[] lwt = o.Source == "Feature" ? FromFeature(item, s) : FromBodies(item.Model, s);
                    // Returning here skips the Ok entry, but a feature inserted just before is
                    // already in modified, so the file is still saved.
                    if (lwt == null) { ctx.Warn(label, L.T("SP.BBox.NoBox")); return; }
                    // v holds the formatted L, W and T, in that order because of the largest-first
                    // sorting.
                    string[] v = lwt.Select(x => Num(x, s)).ToArray();
                    // Token names are matched ignoring case, and unknown tokens get null. Example:
                    // bodies of 120.4 × 80 × 3 mm, unit mm and 0 decimals give "120 x 80 x 3" with
                    // the default template.
                    string text = TokenTemplate.Render(s.BBoxTemplate ?? "{L} x {W} x {T}", (n, a) =>
                    {
                        switch (n.ToLowerInvariant())
                        {
                            case "l": return v[0];
                            case "w": return v[1];
                            case "t": return v[2];
                            case "unit": return s.BBoxUnit;
                            default: return null;
                        }
                    });
                    // Scope "File" writes to the file's custom properties; any other scope writes
                    // to this item's configuration.
                    var cpm = SwProps.Manager(item.Model, s.BBoxScope == "File" ? PropScope.FileScope : PropScope.Config(item.Config));
                    SwProps.Set(cpm, s.BBoxSizeProp, text);
                    // The separate L, W and T properties are written only when their names are
                    // set, and the names are trimmed first.
                    if (!string.IsNullOrWhiteSpace(s.BBoxPropL)) SwProps.Set(cpm, s.BBoxPropL.Trim(), v[0]);
                    if (!string.IsNullOrWhiteSpace(s.BBoxPropW)) SwProps.Set(cpm, s.BBoxPropW.Trim(), v[1]);
                    if (!string.IsNullOrWhiteSpace(s.BBoxPropT)) SwProps.Set(cpm, s.BBoxPropT.Trim(), v[2]);
                    modified.Add(item.Path);
                    done.Add(s.BBoxSizeProp + " = " + text);
                }
                // When neither option is set, done is empty and the item is reported Ok with no
                // detail.
                ctx.Ok(label, string.Join(" · ", done));
            }, false, (model, path) =>
            {
                // Unmodified documents are never saved.
                if (!modified.Contains(path)) return;
                // When the path has no file on disk, the callback warns and skips the save.
                if (!File.Exists(path)) { ctx.Warn(path, L.T("SP.VirtualNotSaved")); return; }
                SpScan.Save(model, path, s, ctx, L.T("Sw.Saved"));
            });
        }

        /// <summary>Axis-aligned box of the part's bodies (hidden / surface bodies per settings), mm, largest first.</summary>
        static double[] FromBodies(IModelDoc2 model, SpSettings s)
        {
            // Passing !IncludeHidden limits the list to visible bodies unless hidden bodies are
            // wanted.
            var bodies = SwSheet.SolidBodies(model, !s.BBoxIncludeHidden).ToList();
            // Sheet (surface) bodies are added only for part documents and when enabled. Any
            // exception is ignored, so a failure here leaves just the solid bodies.
            if (s.BBoxIncludeSurfaces && model is IPartDoc p)
                try { bodies.AddRange(SwDocs.ToObjects(p.GetBodies2((int)swBodyType_e.swSheetBody, !s.BBoxIncludeHidden)).OfType<IBody2>()); } catch { }
            double[] box = null;
            foreach (var b in bodies)
            {
                // GetBodyBox gives the lower corner then the upper corner (x, y, z each); anything
                // shorter than 6 values is skipped.
                if (!(b.GetBodyBox() is double[] bb) || bb.Length < 6) continue;
                // The first box is cloned so that merging the following boxes does not write into
                // the array returned for that body.
                if (box == null) box = (double[])bb.Clone();
                else for (int i = 0; i < 3; i++) { box[i] = Math.Min(box[i], bb[i]); box[i + 3] = Math.Max(box[i + 3], bb[i + 3]); }
            }
            // Extents are in metres and are multiplied by 1000 to get mm. Example: a box from 0 to
            // 0.2, 0.05 and 0.003 gives 200, 50 and 3. No usable body gives null.
            return box == null ? null : Sorted(new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] }.Select(x => x * 1000.0));
        }

        /// <summary>Sizes that the bounding box feature writes into the configuration's properties (document units).</summary>
        static double[] FromFeature(SpScanItem item, SpSettings s)
        {
            // Factor that turns the document's length unit into mm, since the feature writes its
            // values in document units.
            double toMm = SwSheet.DocLengthToMm(item.Model);
            var d = new[] { s.BBoxFeaturePropL, s.BBoxFeaturePropW, s.BBoxFeaturePropT }
                .Select(n => SpNum.TryParse(SwSheet.Prop(item.Model, item.Config, n), out double x) ? x * toMm : -1).ToArray();
            // A property that is missing or does not parse becomes -1, which rejects the whole
            // result. A value of 0 is still accepted.
            return d.Any(x => x < 0) ? null : Sorted(d);
        }

        static double[] Sorted(IEnumerable<double> d) => d.OrderByDescending(x => x).ToArray();

        /// <summary>mm → settings unit, rounded (up when asked) to the settings' decimals.</summary>
        static string Num(double mm, SpSettings s)
        {
            double k;
            // A null or unknown unit is treated as mm (factor 1).
            switch ((s.BBoxUnit ?? "mm").ToLowerInvariant())
            {
                case "cm": k = 0.1; break;
                case "m": k = 0.001; break;
                case "in": k = 1 / 25.4; break;
                default: k = 1; break;
            }
            // f is 10 raised to the number of decimals, with negative decimals counted as 0.
            double f = Math.Pow(10, Math.Max(0, s.BBoxDecimals)), v = mm * k;
            // When rounding up, 1e-6 is subtracted so floating-point noise does not push exact
            // values up. Example: 12.34 mm at 1 decimal gives ceiling(123.399999) = 124, so 12.4;
            // an exact 12.3 stays 12.3. Plain Math.Round rounds midpoints to even, so 2.5 gives 2.
            v = s.BBoxRoundUp ? Math.Ceiling(v * f - 1e-6) / f : Math.Round(v * f) / f;
            return SpNum.Format(v, s.BBoxDecimals, s.DecimalSeparator);
        }
    }
}
