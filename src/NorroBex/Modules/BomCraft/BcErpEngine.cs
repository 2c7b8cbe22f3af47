/*
 * Turns an assembly's BOM into ERP rows using a template and writes them to a file. Prepare
 * gathers the BOM items, maps each item key to a loaded model, computes material and mass only
 * when the template's columns or header lines use those tokens, and gives ErpRows a lazy property
 * reader that caches per key. Export runs Prepare, picks the folder and file name, and hands the
 * rows and the top-level context row to ErpRenderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.BomCraft
{
    internal static class BcErpEngine
    {
        /// <summary>
        /// Rows holds one entry per BOM output line; Context is built from the top assembly for
        /// values that are not tied to a line.
        /// </summary>
        public sealed class Prepared { public List<ErpRow> Rows; public ErpRow Context; }

        public static Prepared Prepare(IModelDoc2 asm, ErpTemplate t, double multiplier, BcSettings s, JobContext ctx)
        {
            ctx.StepName = L.T("BC.Erp.Preparing");
            ctx.SetCurrent(asm.GetTitle());
            var bom = BcBomEngine.Items(asm, multiplier, t.RespectBomChildDisplay, !t.SkipToolbox);
            // Tokens come from both column templates and header lines, ignoring case, so a
            // Material or Mass token anywhere turns on the expensive lookups.
            var tokens = new HashSet<string>(t.Columns.SelectMany(c => Sofa.Core.Text.TokenTemplate.Tokens(c.Value))
                .Concat((t.HeaderLines ?? new List<string>()).SelectMany(Sofa.Core.Text.TokenTemplate.Tokens)),
                StringComparer.OrdinalIgnoreCase);
            bool needMat = tokens.Contains("Material"), needMass = tokens.Contains("Mass");
            var cache = new Dictionary<string, Func<string, string>>();
            var models = new Dictionary<string, IModelDoc2>();
            // The top key maps to the open assembly itself; other keys get the first non-null
            // model found for them.
            models[bom.Top.Key] = asm;

            foreach (var kv in bom.Nodes)
                if (!models.ContainsKey(kv.Key.Key)) { var m = kv.Value.Model(); if (m != null) models[kv.Key.Key] = m; }

            if (needMat || needMass)
            {
                ctx.StepName = L.T("BC.Bom.Reading");
                // Material and mass are computed once per distinct item key and copied to every
                // item in the group. After a read error the group gets a null Material, and Mass
                // is left unset.
                var groups = bom.Items.GroupBy(i => i.Key).ToList();
                ctx.Total = groups.Count;
                foreach (var g in groups)
                {
                    ctx.Check();
                    var rep = g.First();
                    bom.Nodes.TryGetValue(rep, out var n);
                    var m = n?.Model();
                    object mat = null, mass = null;
                    try
                    {
                        if (needMat) mat = BcBomEngine.Material(m, rep, s);
                        if (needMass) mass = BcBomEngine.Mass(asm, n, m, rep, s);
                    }
                    catch (Exception ex) { ctx.Warn(rep.Path, ex.GetBaseException().Message); }
                    foreach (var i in g) { if (needMat) i.Values["Material"] = mat; if (needMass && mass != null) i.Values["Mass"] = mass; }
                    ctx.Step();
                }
            }

            // One reader is built per item key and reused, capturing the configuration of the
            // first item seen with that key. Each property name is read at most once per key, and
            // a read that throws is cached as "".
            Func<BomItem, Func<string, string>> props = item =>
            {
                if (cache.TryGetValue(item.Key, out var f)) return f;
                models.TryGetValue(item.Key, out var m);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                f = name =>
                {
                    if (string.IsNullOrEmpty(name)) return null;
                    if (values.TryGetValue(name, out var v)) return v;
                    try { v = BcBomEngine.ReadProp(m, item.Config, name, "ConfigThenFile"); }
                    catch { v = ""; }
                    values[name] = v; return v;
                };
                cache[item.Key] = f; return f;
            };
            return new Prepared { Rows = ErpRows.Build(bom.Items, bom.Top, t, bom.Multiplier, props), Context = ErpRows.Context(bom.Top, bom.Multiplier, props) };
        }

        public static string Export(IModelDoc2 asm, ErpTemplate t, double multiplier, string folder, BcSettings s, JobContext ctx, string fileNameOverride = null)
        {
            var prepared = Prepare(asm, t, multiplier, s, ctx);
            // An empty folder means the assembly's own folder; the name defaults to the
            // "{FileName}_ERP" template when no name is given.
            if (string.IsNullOrWhiteSpace(folder)) folder = System.IO.Path.GetDirectoryName(asm.GetPathName());
            var stem = BcBomEngine.RenderName(string.IsNullOrWhiteSpace(fileNameOverride) ? t.FileName : fileNameOverride, asm, "{FileName}_ERP");
            var path = System.IO.Path.Combine(folder, stem + t.Extension);
            ctx.StepName = L.T("BC.Erp.Writing");
            ctx.SetCurrent(System.IO.Path.GetFileName(path));
            ErpRenderer.Write(path, prepared.Rows, t, prepared.Context);
            ctx.Ok(path, L.F("BC.Erp.Written", prepared.Rows.Count));
            return path;
        }
    }
}
