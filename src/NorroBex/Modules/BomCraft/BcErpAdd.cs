/*
 * Reads a spreadsheet or text list of codes and quantities and adds the matching SolidWorks parts
 * or assemblies to the open assembly as components. Run shows the option dialog, stores the
 * answers in s.Add and checks the inputs. It then calls Resolve inside a job to merge the list and
 * match each code to files in the search folders, shows the outcome in a preview window, and
 * passes only the lines that got a Path to Insert in a second job. Insert places every instance on
 * one flat grid that runs across all lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.BomCraft
{
    internal static class BcErpAdd
    {
        public static void Run(ISldWorks app, IModelDoc2 asmModel, BcSettings s)
        {
            var o = s.Add;
            var matchModes = new[] { L.T("BC.Add.MatchFileName"), L.T("BC.Add.MatchProperty") };
            var dlg = FormDialog.Ask(L.T("BC.Add.Title"), L.T("BC.Add.Desc"), 640, new[]
            {
                new FormField { Key = "file", Label = L.T("BC.Add.File"), Kind = FieldKind.File,
                    Value = o.LastFile, Filter = L.T("Common.ExcelFilter") + "|*.xlsx;*.csv;*.txt", Required = true },
                new FormField { Key = "code", Label = L.T("BC.Add.CodeColumn"), Value = o.CodeColumn, Required = true },
                new FormField { Key = "qty", Label = L.T("BC.Add.QtyColumn"), Value = o.QtyColumn, Hint = L.T("BC.Add.QtyHint") },
                new FormField { Key = "cfg", Label = L.T("BC.Add.ConfigColumn"), Value = o.ConfigColumn },
                new FormField { Key = "match", Label = L.T("BC.Add.MatchBy"), Kind = FieldKind.Combo,
                    Options = matchModes, Value = o.MatchBy == "Property" ? matchModes[1] : matchModes[0] },
                new FormField { Key = "prop", Label = L.T("BC.Add.MatchProperty"), Value = o.MatchProperty },
                new FormField { Key = "folders", Label = L.T("BC.Add.Folders"), Kind = FieldKind.Multiline,
                    Value = string.Join("\r\n", o.SearchFolders), Hint = L.T("BC.Add.FoldersHint"), Required = true },
                new FormField { Key = "rec", Label = L.T("Sw.Source.IncludeSubfolders"), Kind = FieldKind.Check, Checked = o.Recursive },
                new FormField { Key = "asm", Label = L.T("BC.Add.IncludeAssemblies"), Kind = FieldKind.Check, Checked = o.IncludeAssemblies },
                new FormField { Key = "first", Label = L.T("BC.Add.UseFirst"), Kind = FieldKind.Check, Checked = o.UseFirstOnAmbiguous },
                new FormField { Key = "space", Label = L.T("BC.Add.Spacing"), Kind = FieldKind.Number,
                    Value = o.SpacingMm.ToString(CultureInfo.InvariantCulture) },
                new FormField { Key = "row", Label = L.T("BC.Add.PerRow"), Kind = FieldKind.Number, Value = o.PerRow.ToString() }
            });
            // A null result means the dialog was cancelled, so nothing is saved or changed.
            if (dlg == null) return;

            // The answers are written back to s.Add and saved before the file and folder checks
            // below, so a run that is rejected still keeps what was typed.
            o.LastFile = dlg["file"].Trim(); o.CodeColumn = dlg["code"].Trim();
            o.QtyColumn = (dlg["qty"] ?? "").Trim(); o.ConfigColumn = (dlg["cfg"] ?? "").Trim();
            // The combo shows translated labels but the setting stores the language-neutral
            // "Property" or "FileName", which Resolve compares against.
            o.MatchBy = dlg["match"] == matchModes[1] ? "Property" : "FileName";
            o.MatchProperty = (dlg["prop"] ?? "").Trim();
            o.SearchFolders = UiKit.SplitList(dlg["folders"]);
            o.Recursive = dlg.Checked("rec"); o.IncludeAssemblies = dlg.Checked("asm");
            o.UseFirstOnAmbiguous = dlg.Checked("first");
            // Both values are clamped to at least 1, so the grid pitch is never zero and the row
            // division in Insert never divides by zero.
            o.SpacingMm = Math.Max(1, dlg.Number("space", 250));
            o.PerRow = (int)Math.Max(1, dlg.Number("row", 10));
            // A failure to save settings is ignored so that it cannot block the command.
            try { s.Save(); } catch { }

            if (!File.Exists(o.LastFile)) { Msg.Warn(L.T("Sw.Missing") + ": " + o.LastFile); return; }
            var missingFolder = o.SearchFolders.Where(f => !Directory.Exists(f)).ToList();
            if (missingFolder.Count > 0)
            { Msg.Warn(L.T("BC.Add.FolderMissing") + "\n" + string.Join("\n", missingFolder)); return; }
            if (o.MatchBy == "Property" && string.IsNullOrWhiteSpace(o.MatchProperty))
            { Msg.Warn(L.F("Common.FieldRequired", L.T("BC.Add.MatchProperty"))); return; }

            List<BcAddLine> lines = null;
            // lines is only assigned when Resolve returns, and a null or empty result ends the
            // command here.
            JobRunner.Run(L.T("BC.Add.Resolving"), ctx => { lines = Resolve(o, s, ctx); }, true);
            if (lines == null || lines.Count == 0) return;

            var preview = PreviewTable(lines);
            // Counts component instances, not list lines, using the same rounding as Insert, so
            // quantities 2.5 and 0.2 add 3 and 1 to the total.
            var insertable = lines.Where(l => l.Path != null).Sum(l => Instances(l.Qty));
            var win = new BcTableWindow(L.T("BC.Add.PreviewTitle"),
                L.F("BC.Add.PreviewSummary",
                    lines.Count(l => l.Status == "Resolved"),
                    lines.Count(l => l.Status == "Missing"),
                    lines.Count(l => l.Status == "Ambiguous"),
                    insertable),
                preview, L.T("BC.Add.Insert"), insertable > 0);
            if (win.ShowDialogOwned(IntPtr.Zero) != true) return;
            // Large insertions above 300 instances need an extra confirmation.
            if (insertable > 300 && !Msg.Confirm(L.F("BC.Add.ManyInstances", insertable))) return;
            var toAdd = lines.Where(l => l.Path != null).ToList();
            JobRunner.Run(L.T("BC.Add.Inserting"), ctx => Insert(asmModel, toAdd, o, ctx), false);
        }

        /// <summary>
        /// Rounds half away from zero and never returns less than 1, so 2.5 gives 3 and 0.4 gives
        /// 1; quantities of zero or less never get here because Resolve drops them.
        /// </summary>
        static int Instances(double qty) { return Math.Max(1, (int)Math.Round(qty, MidpointRounding.AwayFromZero)); }

        /// <summary>
        /// Works in three phases: read and merge the list, index the candidate files by file name
        /// or property value, then give each merged line a status of Resolved, Missing or
        /// Ambiguous.
        /// </summary>
        public static List<BcAddLine> Resolve(BcAddOptions o, BcSettings s, JobContext ctx)
        {
            ctx.StepName = L.T("BC.Add.ReadingList");
            var rows = XlsxReader.ReadTable(o.LastFile);
            // The header is checked only when there are rows, so an empty list yields an empty
            // result instead of an error.
            if (rows.Count > 0 && !rows[0].ContainsKey(o.CodeColumn))
                throw new InvalidOperationException(
                    L.F("BC.Add.ColumnMissing", o.CodeColumn, string.Join(", ", rows[0].Keys)));

            var merged = new List<BcAddLine>();
            var keys = new Dictionary<string, BcAddLine>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var code = (row.TryGetValue(o.CodeColumn, out var c) ? c : "").Trim();
                if (code.Length == 0) continue;
                // Quantity defaults to 1 when no quantity column is set, the cell is absent or the
                // text does not parse.
                double qty = 1;
                if (!string.IsNullOrEmpty(o.QtyColumn) && row.TryGetValue(o.QtyColumn, out var q)
                    && BomLogic.TryParseNumber(q, out var qn)) qty = qn;
                if (qty <= 0) continue;
                var cfg = !string.IsNullOrEmpty(o.ConfigColumn) && row.TryGetValue(o.ConfigColumn, out var cv) ? (cv ?? "").Trim() : "";
                // Rows are merged on code plus configuration, ignoring case, and their quantities
                // are summed: "A" with qty 2 and "a" with qty 3, both with no config, become one
                // line "A" with qty 5. The same code in two configurations stays as two lines.
                var key = code + "|" + cfg;
                if (keys.TryGetValue(key, out var dup)) dup.Qty += qty;
                else { var l = new BcAddLine { Code = code, Config = cfg, Qty = qty }; keys[key] = l; merged.Add(l); }
            }

            ctx.StepName = L.T("BC.Add.Indexing");
            var exts = o.IncludeAssemblies ? new[] { ".sldprt", ".sldasm" } : new[] { ".sldprt" };
            // Distinct removes the same file found through overlapping or nested search folders.
            var files = o.SearchFolders.SelectMany(f => SwDocs.FilesInFolder(f, o.Recursive, exts))
                                      .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Maps a trimmed key to a list of paths with no repeats; blank keys are skipped, so
            // files with an empty property value are never indexed.
            void Add(string key, string path)
            {
                if (string.IsNullOrWhiteSpace(key)) return;
                key = key.Trim();
                if (!index.TryGetValue(key, out var l)) index[key] = l = new List<string>();
                if (!l.Contains(path, StringComparer.OrdinalIgnoreCase)) l.Add(path);
            }

            // In property mode only values that equal a wanted code are indexed. The SolidWorks
            // Document Manager reader is used when a license key is set and it reports as
            // available; otherwise each file is opened in SolidWorks, which is flagged as slow. A
            // failure on one file is logged as a warning and the scan continues.
            if (o.MatchBy == "Property")
            {
                var wanted = new HashSet<string>(merged.Select(l => l.Code), StringComparer.OrdinalIgnoreCase);
                bool useDm = !string.IsNullOrWhiteSpace(s.DmLicenseKey) && DmPropDocument.IsAvailable(s.DmLicenseKey, out _);
                if (!useDm) ctx.Warn("", L.T("BC.Add.SlowNoDm"));
                ctx.Total = files.Count;
                foreach (var path in files)
                {
                    ctx.Check();
                    ctx.SetCurrent(Path.GetFileName(path));
                    try
                    {
                        foreach (var v in ReadPropertyValues(path, o.MatchProperty, useDm, s.DmLicenseKey))
                            if (wanted.Contains(v.Trim())) Add(v, path);
                    }
                    catch (Exception ex) { ctx.Warn(path, ex.GetBaseException().Message); }
                    ctx.Step();
                }
            }
            else foreach (var path in files) Add(Path.GetFileNameWithoutExtension(path), path);

            foreach (var l in merged)
            {
                l.Candidates = index.TryGetValue(l.Code, out var c) ? c : new List<string>();
                // With UseFirstOnAmbiguous, the first candidate in folder enumeration order is
                // taken; otherwise several candidates leave the line Ambiguous with no Path.
                if (l.Candidates.Count == 1 || (l.Candidates.Count > 1 && o.UseFirstOnAmbiguous))
                { l.Path = l.Candidates[0]; l.Status = "Resolved"; }
                else l.Status = l.Candidates.Count == 0 ? "Missing" : "Ambiguous";
                if (l.Status == "Missing") ctx.Warn(l.Code, L.T("BC.Add.Status.Missing"));
                else if (l.Status == "Ambiguous") ctx.Warn(l.Code, L.T("BC.Add.Status.Ambiguous") + ": " + string.Join(" | ", l.Candidates));
            }
            ctx.Info(L.F("BC.Add.IndexInfo", files.Count, merged.Count));
            return merged;
        }

        /// <summary>
        /// Returns the value of the property from every scope that has it, preferring the resolved
        /// text over the raw text. One file can therefore give several values and be indexed under
        /// more than one code.
        /// </summary>
        static IEnumerable<string> ReadPropertyValues(string path, string prop, bool useDm, string dmKey)
        {
            if (useDm)
            {
                using (var dm = new DmPropDocument(path, dmKey, readOnly: true))
                {
                    var list = new List<string>();
                    foreach (var scope in dm.Scopes())
                        list.AddRange(dm.Read(scope).Where(v => string.Equals(v.Name, prop, StringComparison.OrdinalIgnoreCase))
                            .Select(v => v.Resolved ?? v.Raw ?? ""));
                    return list;
                }
            }
            using (var r = SwDocs.Open(path, readOnly: true, silent: false))
            {
                // A file that SolidWorks fails to open adds no values rather than raising an
                // error.
                if (r.Model == null) return Enumerable.Empty<string>();
                var list = new List<string>();
                foreach (var scope in SwProps.Scopes(r.Model))
                {
                    var v = SwProps.Get(SwProps.Manager(r.Model, scope), prop);
                    if (v != null) list.Add(v.Resolved ?? v.Raw ?? "");
                }
                return list;
            }
        }

        /// <summary>
        /// Builds the preview grid; the File column shows the chosen path, or all candidates for an
        /// ambiguous line, and is empty for a missing one.
        /// </summary>
        static System.Data.DataTable PreviewTable(List<BcAddLine> lines)
        {
            var dt = new DataTable();
            dt.Columns.Add("Code").Caption = L.T("BC.Add.Code");
            dt.Columns.Add("Config").Caption = L.T("BC.Col.Config");
            dt.Columns.Add("Qty", typeof(double)).Caption = L.T("BC.Col.QtyTotal");
            dt.Columns.Add("Status").Caption = L.T("Common.Status");
            dt.Columns.Add("File").Caption = L.T("Common.Path");
            foreach (var l in lines)
            {
                var r = dt.NewRow();
                r["Code"] = l.Code; r["Config"] = l.Config; r["Qty"] = l.Qty;
                // The status text is localized by appending the stored status to a resource key
                // prefix.
                r["Status"] = L.T("BC.Add.Status." + l.Status);
                r["File"] = l.Path ?? string.Join(" | ", l.Candidates);
                dt.Rows.Add(r);
            }
            return dt;
        }

        /// <summary>
        /// Adds Instances(Qty) copies of each line's file to the assembly. Errors on one line are
        /// logged and the loop moves to the next, except cancellation, which is rethrown so the job
        /// stops.
        /// </summary>
        public static void Insert(IModelDoc2 asmModel, List<BcAddLine> lines, BcAddOptions o, JobContext ctx)
        {
            var asm = asmModel as IAssemblyDoc
                ?? throw new InvalidOperationException(L.T("Sw.NeedAssembly"));
            ctx.StepName = L.T("BC.Add.Inserting");
            ctx.Total = lines.Count;
            // Spacing is entered in millimetres and converted to metres for the placement
            // coordinates.
            double pitch = o.SpacingMm / 1000.0;
            int perRow = Math.Max(1, o.PerRow);
            // slot is shared across all lines, so each file continues the grid where the previous
            // one stopped.
            int slot = 0;

            foreach (var line in lines)
            {
                ctx.Check();
                ctx.SetCurrent(Path.GetFileName(line.Path));
                try
                {
                    using (var r = SwDocs.Open(line.Path))
                    {
                        if (r.Model == null) { ctx.Error(line.Path, L.F("Sw.OpenFailed", r.Errors)); ctx.Step(); continue; }
                        var cfg = line.Config ?? "";
                        // A configuration that the file does not contain falls back to "" after a
                        // warning, instead of failing the line.
                        if (cfg.Length > 0 && !SwDocs.ConfigurationNames(r.Model).Contains(cfg, StringComparer.OrdinalIgnoreCase))
                        { ctx.Warn(line.Path, L.F("BC.Add.ConfigMissing", cfg)); cfg = ""; }

                        int n = Instances(line.Qty);
                        int added = 0;
                        if (Math.Abs(line.Qty - Math.Round(line.Qty)) > 1e-9)
                            ctx.Warn(line.Code, L.F("BC.Add.Rounded", line.Qty, n));

                        for (int i = 0; i < n; i++)
                        {
                            // Fills rows along +X and starts new rows toward -Z, with Y always 0:
                            // with perRow 10 and pitch 0.25, slot 12 lands at x 0.5 and z -0.25.
                            double x = slot % perRow * pitch;
                            double z = -(slot / perRow) * pitch;
                            // A null return counts as a failed instance; the slot still advances,
                            // so later parts keep their grid positions.
                            if (asm.AddComponent5(line.Path, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig, "", false, cfg, x, 0, z) != null) added++;
                            slot++;
                            // Checks for cancellation every 10 instances as well as once per line,
                            // so a large quantity can still be stopped.
                            if (i % 10 == 9) ctx.Check();
                        }
                        if (added == n) ctx.Ok(line.Code, L.F("BC.Add.Added", added, Path.GetFileName(line.Path)));
                        else ctx.Error(line.Code, L.F("BC.Add.AddedPartial", added, n));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(line.Code, ex); }
                ctx.Step();
            }
            // Rebuild and zoom run once at the end, and their failures are ignored because the
            // components are already added.
            try { asmModel.EditRebuild3(); asmModel.ViewZoomtofit2(); } catch { }
        }
    }
}
