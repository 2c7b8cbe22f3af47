/*
 * Turns an assembly into bill-of-materials data and output. Items walks the component tree once
 * into a flat list with levels, quantities and parent indices, and maps each item back to its tree
 * node. Build groups items that share a Key and evaluates every requested column once per group
 * from the first item's model. It then copies those values and the thumbnail to every item in the
 * group. Cell picks one row's value for a column, and ExportExcel writes the rows to a workbook.
 * ReadProp, RenderName, Material and Mass also serve other callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.BomCraft
{
    // The BOM engine: reads the assembly tree once, fills the template's
    // column values per item, and turns rows into cells, file names and .xlsx.
    // Other modules use ReadProp and RenderName as well.
    internal static class BcBomEngine
    {
        // Tree → items, in tree order; no column values yet.
        public static BcBomResult Items(IModelDoc2 asm, double mult, bool respectBomChildDisplay, bool includeToolbox, bool includeExcluded = false)
        {
            // A zero or negative multiplier is treated as 1, so total quantities never become zero
            // or negative.
            if (mult <= 0) mult = 1;
            var root = SwTree.Build(asm, new SwTreeOptions
            {
                RespectBomChildDisplay = respectBomChildDisplay,
                IncludeToolbox = includeToolbox,
                IncludeExcludedFromBom = includeExcluded,
                Multiplier = mult
            });
            var res = new BcBomResult { Multiplier = mult };
            // The top assembly is not in Items. It is held separately, with QtyInParent 1 and
            // TotalQty equal to the multiplier.
            res.Top = new BomItem { Level = 0, Path = root.Path ?? "", Config = root.Config ?? "", IsAssembly = true, QtyInParent = 1, TotalQty = mult };
            res.Nodes[res.Top] = root;

            // Maps each node already added to its position in Items, which is what ParentIndex
            // stores. The root is never added, so its direct children, and any node whose parent
            // has not been seen yet, get -1.
            var index = new Dictionary<SwNode, int>();
            foreach (SwNode n in root.Descendants())
            {
                var item = new BomItem
                {
                    Level = n.Level,
                    LevelNo = n.LevelNo ?? "",
                    Path = n.Path ?? "",
                    Config = n.Config ?? "",
                    IsAssembly = n.IsAssembly,
                    IsToolbox = n.IsToolbox,
                    IsVirtual = n.IsVirtual,
                    QtyInParent = n.QtyInParent,
                    TotalQty = n.TotalQty,
                    ParentIndex = n.Parent != null && index.TryGetValue(n.Parent, out int p) ? p : -1
                };
                index[n] = res.Items.Count;
                res.Items.Add(item);
                res.Nodes[item] = n;
            }
            return res;
        }

        // Items plus the values of the request's columns; the model of each
        // file/config is read once.
        public static BcBomResult Build(ISldWorks app, BcBomRequest req, BcSettings s, JobContext ctx)
        {
            ctx.StepName = L.T("BC.Bom.Reading");
            ctx.SetCurrent(req.Model.GetTitle());
            var res = Items(req.Model, req.Multiplier, req.RespectBomChildDisplay, req.IncludeToolbox, req.IncludeExcludedFromBom);
            res.Columns = req.Columns ?? new List<BomColumn>();
            // Previews are rendered only when some column asks for thumbnails, since each one
            // writes and reads a temporary file.
            bool thumbs = res.Columns.Any(c => c.Kind == BomColumnKinds.Thumbnail);

            // Items with the same Key share one set of column values, so a part used in ten places
            // is read once. ctx.Total counts groups, not items.
            var groups = res.Items.GroupBy(i => i.Key).ToList();
            ctx.Total = groups.Count;
            foreach (var g in groups)
            {
                ctx.Check();
                BomItem rep = g.First();
                ctx.SetCurrent(Path.GetFileName(rep.Path));
                res.Nodes.TryGetValue(rep, out SwNode n);
                // The component model is loaded only when at least one column needs it. Otherwise
                // m stays null and model-based columns come back null or empty.
                IModelDoc2 m = res.Columns.Any(c => BomColumnKinds.NeedsModel(c.Kind)) ? n?.Model() : null;
                var values = new Dictionary<string, object>();
                foreach (BomColumn c in res.Columns)
                {
                    // A failing column becomes null for the whole group and logs a warning naming
                    // the file and the column header. The other columns still get their values.
                    try { values[c.Id] = Value(c, rep, n, m, req.Model, s); }
                    catch (Exception ex) { values[c.Id] = null; ctx.Warn(rep.Path, Header(c) + ": " + ex.GetBaseException().Message); }
                }
                // Virtual components get no thumbnail.
                byte[] thumb = thumbs && !rep.IsVirtual ? Thumbnail(app, rep.Path, rep.Config, s.ThumbnailSize) : null;
                foreach (BomItem i in g)
                {
                    foreach (var kv in values) i.Values[kv.Key] = kv.Value;
                    i.Thumbnail = thumb;
                }
                ctx.Step();
            }
            return res;
        }

        // Value of a column that does not depend on the row (quantities and
        // levels are taken from the row in Cell).
        private static object Value(BomColumn c, BomItem i, SwNode n, IModelDoc2 m, IModelDoc2 asm, BcSettings s)
        {
            switch (c.Kind)
            {
                case BomColumnKinds.FileName: return i.FileName;
                case BomColumnKinds.FileNameExt: return Path.GetFileName(i.Path);
                case BomColumnKinds.Config: return i.Config;
                case BomColumnKinds.Path: return i.Path;
                case BomColumnKinds.Folder: return Path.GetDirectoryName(i.Path);
                case BomColumnKinds.DocType: return Path.GetExtension(i.Path).TrimStart('.').ToUpperInvariant();
                case BomColumnKinds.Property: return ReadProp(m, i.Config, c.Property, c.Scope);
                case BomColumnKinds.Description: return ReadProp(m, i.Config, s.DescriptionProperty, "ConfigThenFile");
                case BomColumnKinds.Material: return Material(m, i, s);
                case BomColumnKinds.Mass: return Mass(asm, n, m, i, s);
                case BomColumnKinds.BoundingSize: return BoundingSize(m);
                case BomColumnKinds.SheetMetal: return m == null ? (object)null : IsSheetMetal(m);
                default: return null;
            }
        }

        /// <summary>
        /// Header precedence is the template's own header, then the property name for property
        /// columns, then the localized name of the column kind.
        /// </summary>
        public static string Header(BomColumn c)
        {
            if (!string.IsNullOrWhiteSpace(c.Header)) return c.Header;
            if (c.Kind == BomColumnKinds.Property && !string.IsNullOrWhiteSpace(c.Property)) return c.Property;
            return L.T("BC.Col." + c.Kind);
        }

        // One cell of a row. Levels only mean something where rows are not
        // grouped; the per-parent quantity is null in the grouped types.
        public static object Cell(BomRow row, BomColumn c, BomType type)
        {
            // Quantity, level and thumbnail columns come from the row. Every other kind is looked
            // up in the item's Values by column id, so a column Build did not fill reads as null.
            bool tree = type == BomType.Indented || type == BomType.TopLevel;
            switch (c.Kind)
            {
                case BomColumnKinds.QtyTotal: return row.Qty;
                case BomColumnKinds.QtyPerParent: return row.QtyPerParent;
                case BomColumnKinds.LevelNo: return tree ? row.Item.LevelNo : null;
                case BomColumnKinds.Level: return tree ? (object)row.Item.Level : null;
                case BomColumnKinds.Thumbnail: return row.Item.Thumbnail;
                default: return row.Item.Values.TryGetValue(c.Id, out object v) ? v : null;
            }
        }

        // File name (without extension) from a token template: {FileName},
        // {Folder}, {FolderName}, {Config}, {Date:format}, {Prop:name}.
        // An empty result falls back to the fallback template.
        public static string RenderName(string template, IModelDoc2 doc, string fallback)
        {
            // Without a document, every path token and the configuration render empty.
            string path = doc?.GetPathName() ?? "";
            string cfg = doc != null ? SwDocs.ActiveConfigurationName(doc) : "";
            Func<string, string, string> token = (n, a) =>
            {
                switch (n.ToLowerInvariant())
                {
                    case "filename": return Path.GetFileNameWithoutExtension(path);
                    case "folder":
                    // Both folder and foldername give only the containing folder's name. For
                    // C:\Jobs\Plates\P1.SLDPRT, {FileName} is P1 and {Folder} is Plates.
                    case "foldername": return Path.GetFileName(Path.GetDirectoryName(path) ?? "");
                    case "config": return cfg;
                    // With no format, {Date} uses yyyyMMdd in the invariant culture.
                    case "date": return DateTime.Now.ToString(string.IsNullOrEmpty(a) ? "yyyyMMdd" : a, CultureInfo.InvariantCulture);
                    case "prop": return a == null ? null : ReadProp(doc, cfg, a, "ConfigThenFile");
                    // Unknown token names and {Prop} without an argument return null, and
                    // TokenTemplate.Render decides how to handle them.
                    default: return null;
                }
            };
            // The result goes through SafeFileName and is trimmed. Only if that leaves nothing is
            // the fallback rendered the same way, and its result is returned even when empty.
            string name = TokenTemplate.SafeFileName(TokenTemplate.Render(template ?? "", token)).Trim();
            if (name.Length == 0) name = TokenTemplate.SafeFileName(TokenTemplate.Render(fallback ?? "", token)).Trim();
            return name;
        }

        // The visible rows as an .xlsx sheet: template headers, thumbnails as images.
        public static void ExportExcel(string path, BcBomResult res, List<BomRow> rows, BomType type, BcSettings s, string title)
        {
            var xlsx = new XlsxWriter();
            XlsxSheet sheet = xlsx.AddSheet(string.IsNullOrWhiteSpace(title) ? "BOM" : title);
            sheet.Header(res.Columns.Select(Header).ToArray());
            // -1 when there is no thumbnail column, which turns off all image placement below.
            int thumb = res.Columns.FindIndex(c => c.Kind == BomColumnKinds.Thumbnail);
            foreach (BomRow r in rows)
            {
                // The thumbnail cell is left null so the picture, not its bytes, fills that
                // column.
                object[] cells = res.Columns.Select(c => c.Kind == BomColumnKinds.Thumbnail ? null : Cell(r, c, type)).ToArray();
                int at = sheet.AppendRow(cells);
                if (thumb >= 0 && r.Item.Thumbnail != null)
                {
                    // Rows with a picture are made taller in step with the thumbnail size; a size
                    // of 64 gives a height of 52.
                    sheet.RowHeight(at, s.ThumbnailSize * 0.75 + 4);
                    sheet.Image(at, thumb, r.Item.Thumbnail, s.ThumbnailSize, s.ThumbnailSize);
                }
            }
            sheet.FreezeHeader = true;
            sheet.AutoFilter = true;
            sheet.AutoFit(60);
            xlsx.Save(path);
        }

        // A custom property's value: scope File, Config, or ConfigThenFile
        // (the configuration's value, else the file's). "" when absent.
        public static string ReadProp(IModelDoc2 m, string config, string name, string scope)
        {
            if (m == null || string.IsNullOrWhiteSpace(name)) return "";
            // Scope Config returns the configuration's value even when empty. ConfigThenFile
            // returns it only when non-empty, otherwise it reads the file scope. File, or an empty
            // configuration name, goes straight to the file scope. Resolved text wins over Raw.
            if (scope != "File" && !string.IsNullOrEmpty(config))
            {
                PropValue v = SwProps.Get(SwProps.Manager(m, PropScope.Config(config)), name);
                string value = v?.Resolved ?? v?.Raw ?? "";
                if (scope == "Config" || value.Length > 0) return value;
            }
            PropValue f = SwProps.Get(SwProps.Manager(m, PropScope.FileScope), name);
            return f?.Resolved ?? f?.Raw ?? "";
        }

        // Material: from the material property when one is set, else the part's material.
        public static object Material(IModelDoc2 m, BomItem item, BcSettings s)
        {
            if (m == null) return null;
            // A configured material property name wins over the part's assigned material and is
            // read configuration first, then file.
            if (!string.IsNullOrWhiteSpace(s.MaterialProperty)) return ReadProp(m, item.Config, s.MaterialProperty.Trim(), "ConfigThenFile");
            // Assemblies and other non-part models give an empty string here.
            return (m as IPartDoc)?.GetMaterialPropertyName2(item.Config ?? "", out _) ?? "";
        }

        // Mass in the settings' unit (kg, g, lb, oz), rounded to MassDecimals.
        public static object Mass(IModelDoc2 asm, SwNode n, IModelDoc2 m, BomItem item, BcSettings s)
        {
            // Falls back from the loaded model to the node's model, and for the top row (level 0)
            // to the assembly itself.
            m = m ?? n?.Model() ?? (item.Level == 0 ? asm : null);
            IMassProperty mp = m?.Extension.CreateMassProperty();
            if (mp == null) return null;
            // With system units the mass is in kilograms. The factors convert from there, and an
            // unrecognized unit name leaves kilograms.
            mp.UseSystemUnits = true;
            double kg = mp.Mass;
            double f = s.MassUnit == "g" ? 1000 : s.MassUnit == "lb" ? 2.20462262 : s.MassUnit == "oz" ? 35.2739619 : 1;
            // Decimals are clamped to 0..6. For example, 1.23456 kg with unit g and 1 decimal
            // gives 1234.6.
            return Math.Round(kg * f, Math.Max(0, Math.Min(6, s.MassDecimals)));
        }

        // Bounding box W x D x H in mm.
        private static string BoundingSize(IModelDoc2 m)
        {
            // Parts use the part box and assemblies the assembly box. The first three values are
            // one corner and the last three the opposite corner.
            var box = ((m as IPartDoc)?.GetPartBox(true) ?? (m as IAssemblyDoc)?.GetBox(0)) as double[];
            if (box == null || box.Length < 6) return null;
            // Extents are converted from metres to millimetres. A box from (0,0,0) to
            // (0.1,0.05,0.0025) gives "100 x 50 x 2.5".
            var d = new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] }.Select(v => Math.Abs(v) * 1000).ToArray();
            return string.Format(CultureInfo.InvariantCulture, "{0:0.#} x {1:0.#} x {2:0.#}", d[0], d[1], d[2]);
        }

        private static bool IsSheetMetal(IModelDoc2 m)
        {
            // Stops at the first feature whose type name is SheetMetal. A part without one walks
            // its whole feature list.
            for (var f = m.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
                if (f.GetTypeName2() == "SheetMetal") return true;
            return false;
        }

        // Preview image (PNG) fitted into size × size, without opening the file.
        private static byte[] Thumbnail(ISldWorks app, string path, string config, int size)
        {
            if (app == null || !File.Exists(path)) return null;
            // A unique temp name keeps concurrent calls from sharing a preview file. The finally
            // block deletes it whatever happens, and any exception yields null.
            string tmp = Path.Combine(Path.GetTempPath(), "bomcraft_" + Guid.NewGuid().ToString("N") + ".bmp");
            try
            {
                if (!app.GetPreviewBitmapFile(path, config ?? "", tmp) || !File.Exists(tmp)) return null;
                using (var img = Image.FromFile(tmp))
                {
                    // Scales by the smaller ratio so the image fits both ways. A 200×100 preview
                    // at size 64 gives k = 0.32 and a 64×32 PNG, and neither side drops below 1
                    // pixel.
                    double k = Math.Min((double)size / img.Width, (double)size / img.Height);
                    using (var bmp = new Bitmap(img, Math.Max(1, (int)(img.Width * k)), Math.Max(1, (int)(img.Height * k))))
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
            finally { try { File.Delete(tmp); } catch { } }
        }
    }
}
