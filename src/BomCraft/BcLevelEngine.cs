/*
 * Plans, previews and writes BOM level numbers and total quantities into the custom properties of
 * every file in an assembly. Plan walks the assembly tree once, caches each document model already
 * open, hands the occurrences to LevelLogic.Plan, and records each assignment's current property
 * values. PreviewTable and Apply both read that same BcLevelPlan (Assignments, Models, Current),
 * so Plan must run first, and Apply writes exactly what the preview showed. Apply groups the
 * assignments by file, writes only values that differ, handles read-only and PDM check-out and
 * check-in, saves each child file, and saves the root assembly last. EditOptions fills a
 * BcLevelOptions from a form dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.BomCraft
{
    internal static class BcLevelEngine
    {
        // ------------------------------------------------------------------
        // PLANEJAR — varre o conjunto e calcula, SEM gravar nada.
        // ------------------------------------------------------------------
        public static BcLevelPlan Plan(IModelDoc2 asm, BcLevelOptions o, JobContext ctx)
        {
            // Progress text is set before the tree build so the user sees the planning step while
            // the traversal runs.
            ctx.StepName = L.T("BC.Level.Planning");
            ctx.SetCurrent(asm.GetTitle());

            // A zero or negative multiplier is replaced by 1 before it reaches the tree builder,
            // so 0 becomes 1 and -2 becomes 1, while 2.5 passes through unchanged.
            var root = Sofa.Sw.SwTree.Build(asm, new Sofa.Sw.SwTreeOptions
            {
                RespectBomChildDisplay = o.RespectBomChildDisplay,
                Multiplier = o.Multiplier <= 0 ? 1d : o.Multiplier
            });

            // The root is registered under its normalized key, so later lookups through SwDocs.Key
            // find it and Apply never tries to open it from disk.
            var plan = new BcLevelPlan { Options = o, TopPath = asm.GetPathName(), Root = asm };
            plan.Models[Sofa.Sw.SwDocs.Key(plan.TopPath)] = asm;

            var ocs = new List<LevelEntry>();
            // Each descendant becomes one LevelEntry. Its LevelNo text is turned into numbers by
            // BomLogic.ParseLevel, so "1.2.10" becomes {1,2,10} and non-numeric pieces are
            // dropped.
            foreach (Sofa.Sw.SwNode n in root.Descendants())
            {
                ocs.Add(new LevelEntry
                {
                    Path = n.Path,
                    Config = n.Config,
                    IsAssembly = n.IsAssembly,
                    IsToolbox = n.IsToolbox,
                    IsVirtual = n.IsVirtual,
                    LevelPath = BomLogic.ParseLevel(n.LevelNo),
                    TotalQty = n.TotalQty
                });

                // guarda o IModelDoc2 que já veio aberto na árvore
                string key = Sofa.Sw.SwDocs.Key(n.Path);
                // The same file can appear many times in the tree, so only the first model found
                // for a key is kept.
                if (!plan.Models.ContainsKey(key))
                {
                    // When a node has no model, the file stays out of Models. The preview then
                    // marks it as not loaded, and Apply opens it from disk.
                    IModelDoc2 m = n.Model();
                    if (m != null) plan.Models[key] = m;
                }
            }
            // The root is described separately from the descendants and always as an assembly,
            // with its own total quantity.
            var rootEntry = new LevelEntry { Path = root.Path, Config = root.Config, IsAssembly = true, TotalQty = root.TotalQty };

            plan.Assignments = LevelLogic.Plan(ocs, rootEntry, o);

            // lê os valores atuais em uma passada só (um por documento)
            ctx.StepName = L.T("BC.Level.ReadingCurrent");
            // The progress total counts assignments here, while Apply counts files.
            ctx.Total = plan.Assignments.Count;
            foreach (LevelAssignment a in plan.Assignments)
            {
                // Called once per item so the job context can interrupt the loop between reads.
                ctx.Check();
                IModelDoc2 m;
                plan.Models.TryGetValue(Sofa.Sw.SwDocs.Key(a.Path), out m);
                // The scope comes from the assignment's config alone: an empty config reads
                // file-level properties and any other config reads that configuration's
                // properties, whatever o.Scope says.
                string scope = string.IsNullOrEmpty(a.Config) ? "File" : "Config";
                string oldLevel = "", oldQty = "";
                // A missing model or a read that throws leaves the old values as "". NeedsWrite
                // then treats any non-null new value as a change.
                try
                {
                    if (m != null)
                    {
                        if (o.WriteLevel) oldLevel = BcBomEngine.ReadProp(m, a.Config, o.LevelProperty, scope);
                        if (o.WriteQty) oldQty = BcBomEngine.ReadProp(m, a.Config, o.QtyProperty, scope);
                    }
                }
                catch { /* segue */ }
                // The key is the assignment object itself, and PreviewTable and NeedsWrite look up
                // the same instances taken from plan.Assignments.
                plan.Current[a] = new System.ValueTuple<string, string>(oldLevel, oldQty);
                ctx.Step();
            }

            return plan;
        }

        // ------------------------------------------------------------------
        // PREVIEW — tabela "de → para"
        // ------------------------------------------------------------------
        public static DataTable PreviewTable(BcLevelPlan plan)
        {
            // The columns follow the options: the old and new level columns appear only with
            // WriteLevel, and the quantity pair only with WriteQty. Path is added last and is
            // meant to stay hidden.
            var t = new DataTable();
            t.Columns.Add("File").Caption = L.T("Common.File");
            t.Columns.Add("Config").Caption = L.T("BC.Col.Config");
            t.Columns.Add("Occ", typeof(int)).Caption = L.T("BC.Level.Occurrences");
            if (plan.Options.WriteLevel)
            {
                t.Columns.Add("OldLevel").Caption = L.T("BC.Level.OldLevel");
                t.Columns.Add("NewLevel").Caption = L.T("BC.Level.NewLevel");
            }
            if (plan.Options.WriteQty)
            {
                t.Columns.Add("OldQty").Caption = L.T("BC.Level.OldQty");
                t.Columns.Add("NewQty").Caption = L.T("BC.Level.NewQty");
            }
            t.Columns.Add("Note").Caption = L.T("BC.Level.Note");
            t.Columns.Add("Path").Caption = L.T("Common.Path");    // oculta

            foreach (LevelAssignment a in plan.Assignments)
            {
                DataRow r = t.NewRow();
                // An assignment missing from Current yields the default tuple, so both old values
                // come out as null.
                plan.Current.TryGetValue(a, out var cur);
                (string oldLevel, string oldQty) = cur;
                // The ▲ marker after the file name shows the row for the root assembly.
                r["File"] = Path.GetFileName(a.Path) + (a.IsTop ? "  ▲" : "");
                // An empty config means the row targets file-level properties, so it shows the
                // localized file-scope label.
                r["Config"] = string.IsNullOrEmpty(a.Config) ? L.T("Sw.FileScope") : a.Config;
                r["Occ"] = a.Occurrences;
                if (plan.Options.WriteLevel)
                {
                    r["OldLevel"] = oldLevel;
                    // A null Level means nothing will be written for this row, so the preview
                    // shows a dash.
                    r["NewLevel"] = a.Level ?? "—";
                }
                if (plan.Options.WriteQty)
                {
                    r["OldQty"] = oldQty;
                    r["NewQty"] = a.Qty ?? "";
                }
                var notes = new List<string>();
                // Skipped duplicates list every level the item had. Otherwise, several levels
                // still earn an informational note listing them.
                if (a.Note == "duplicate-skipped")
                    notes.Add(L.F("BC.Level.DupSkipped", string.Join(", ", a.AllLevels)));
                else if (a.AllLevels.Count > 1)
                    notes.Add(L.F("BC.Level.DupInfo", string.Join(", ", a.AllLevels)));
                if (a.IsVirtual) notes.Add(L.T("BC.Level.Virtual"));
                // The same check Apply makes: a file with no cached model has to be opened from
                // disk before writing.
                if (!plan.Models.ContainsKey(Sofa.Sw.SwDocs.Key(a.Path))) notes.Add(L.T("BC.Level.NotLoaded"));
                r["Note"] = string.Join(" · ", notes);
                r["Path"] = a.Path;
                t.Rows.Add(r);
            }
            return t;
        }

        // ------------------------------------------------------------------
        // APLICAR — grava no que o Preview mostrou, sem re-planejar
        // ------------------------------------------------------------------
        public static void Apply(BcLevelPlan plan, BcSettings s, JobContext ctx)
        {
            // Groups by normalized file key, so each file is checked, opened, saved and checked in
            // once, even when several occurrences or configurations share it.
            BcLevelOptions o = plan.Options;
            // agrupa por arquivo: a mesma peça pode aparecer várias vezes
            var byFile = plan.Assignments.GroupBy(a => Sofa.Sw.SwDocs.Key(a.Path)).ToList();

            ctx.StepName = L.T("BC.Level.Applying");
            ctx.Total = byFile.Count;

            // The root assembly is written inside the loop but saved only after every child file
            // is done.
            bool topEdited = false;

            foreach (var group in byFile)
            {
                ctx.Check();
                // Every assignment in a group shares one file, so path and IsTop are taken from
                // the first.
                string path = group.First().Path;
                bool isTop = group.First().IsTop;
                ctx.SetCurrent(Path.GetFileName(path));

                // Only assignments whose new value differs from the one read in Plan are written.
                // A file with nothing to change is reported as skipped and still counts as a
                // progress step.
                List<LevelAssignment> writes = group.Where(a => NeedsWrite(plan, a)).ToList();
                if (writes.Count == 0)
                {
                    ctx.Skip(path, L.T("BC.Level.Unchanged"));
                    ctx.Step();
                    continue;
                }
                try
                {
                    // m stays null for files the tree did not load. For non-top files it is opened
                    // further down.
                    plan.Models.TryGetValue(group.Key, out IModelDoc2 m);

                    // read-only / PDM
                    if (!isTop)
                    {
                        // The root is exempt from this check. A child counts as read-only when the
                        // file on disk or its open document is read-only.
                        bool ro = Sofa.Sw.SwDocs.IsFileReadOnly(path) || (m != null && Sofa.Sw.SwDocs.IsReadOnly(m));
                        if (ro)
                        {
                            if (s.PdmAutoCheckOut && Sofa.Pdm.PdmFiles.IsInVault(path))
                            {
                                // A failed check-out is reported and the file is left untouched.
                                // After a successful check-out the open document is reloaded, so
                                // it can be written.
                                if (!Sofa.Pdm.PdmFiles.CheckOut(path, out string err))
                                {
                                    ctx.Error(path, L.F("BC.CheckOutFailed", err));
                                    ctx.Step();
                                    continue;
                                }
                                // reabre o que estava aberto em read-only, para gravar
                                try { m?.ReloadOrReplace(false, path, true); } catch { }
                            }
                            else
                            {
                                // A read-only file is skipped when automatic check-out is off or
                                // the file is not in the vault.
                                ctx.Skip(path, L.T("Sw.ReadOnly"));
                                ctx.Step();
                                continue;
                            }
                        }
                    }

                    // abre o que a árvore não trouxe
                    Sofa.Sw.SwDocs.OpenResult opened = null;
                    // The root is never opened here. Only child files missing from Models are
                    // opened, and an open failure ends the work on that file.
                    if (m == null && !isTop)
                    {
                        opened = Sofa.Sw.SwDocs.Open(path, false, false, "");
                        m = opened.Model;
                        if (m == null) { ctx.Error(path, L.F("Sw.OpenFailed", opened.Errors)); ctx.Step(); continue; }
                    }

                    // opened is null when the model came from the tree, which using accepts. Only
                    // a result created here gets disposed.
                    using (opened)
                    {
                        // Only the root can reach this point without a model, namely when it was
                        // not cached under its key.
                        if (m == null) { ctx.Skip(path, L.T("BC.Level.NotLoaded")); ctx.Step(); continue; }

                        // Counts individual property writes, so one assignment that writes both
                        // level and quantity adds 2 to written.
                        int written = 0, failed = 0;
                        foreach (LevelAssignment a in writes)      // ocorrências da MESMA config
                        {
                            // The config is taken from each assignment: "" writes file-level
                            // properties and "Default" writes that configuration's properties.
                            Sofa.Sw.PropScope sc = string.IsNullOrEmpty(a.Config) ? Sofa.Sw.PropScope.FileScope : Sofa.Sw.PropScope.Config(a.Config);
                            ICustomPropertyManager man = Sofa.Sw.SwProps.Manager(m, sc);
                            if (o.WriteLevel && a.Level != null)
                            {
                                if (Sofa.Sw.SwProps.Set(man, o.LevelProperty, a.Level, null)) written++; else failed++;
                            }
                            if (o.WriteQty && a.Qty != null)
                            {
                                if (Sofa.Sw.SwProps.Set(man, o.QtyProperty, a.Qty, null)) written++; else failed++;
                            }
                        }
                        // A child file is saved right away, and its failed writes are added to the
                        // message. Success for the root is reported before it is saved, because
                        // the save comes after the loop.
                        if (isTop) { topEdited = true; ctx.Ok(path, L.F("BC.Level.Written", written)); }
                        else if (Sofa.Sw.SwDocs.Save(m, out string serr))
                            ctx.Ok(path, L.F("BC.Level.Written", written) + (failed > 0 ? " · " + L.F("BC.Level.Failed", failed) : ""));
                        else
                            ctx.Error(path, L.F("Sw.SaveFailed", serr));
                    }

                    // Check-in runs only when the setting is on and the file is checked out by the
                    // current user. A failed check-in is only a warning.
                    if (!isTop && s.PdmCheckInAfter && Sofa.Pdm.PdmFiles.IsCheckedOutByMe(path))
                        if (!Sofa.Pdm.PdmFiles.CheckIn(path, s.PdmCheckInComment, out string cierr))
                            ctx.Warn(path, L.F("BC.CheckInFailed", cierr));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(path, ex); }
                // Each path that continues earlier calls Step itself. This call covers the normal
                // path and the exception path.
                ctx.Step();
            }

            // salva a montagem por último, e nunca como read-only
            if (topEdited && plan.Root != null)
            {
                // Saving the root after its children is the final step. A save error is logged
                // against TopPath.
                if (Sofa.Sw.SwDocs.Save(plan.Root, out string err)) ctx.Ok(plan.TopPath, L.T("Sw.Saved"));
                else ctx.Error(plan.TopPath, err);

                if (s.PdmCheckInAfter && Sofa.Pdm.PdmFiles.IsCheckedOutByMe(plan.TopPath))
                    if (!Sofa.Pdm.PdmFiles.CheckIn(plan.TopPath, s.PdmCheckInComment, out string topCiErr))
                        ctx.Warn(plan.TopPath, L.F("BC.CheckInFailed", topCiErr));
            }
        }

        /// <summary>
        /// A missing entry and a null old value both count as "". The comparison is ordinal, so
        /// "01" against "1" or "a" against "A" counts as a change, while a null new value never
        /// does.
        /// </summary>
        private static bool NeedsWrite(BcLevelPlan plan, LevelAssignment a)
        {
            (string oldLevel, string oldQty) = plan.Current.TryGetValue(a, out var cur) ? cur : ("", "");
            bool lvl = plan.Options.WriteLevel && a.Level != null && !string.Equals(oldLevel ?? "", a.Level, StringComparison.Ordinal);
            bool q = plan.Options.WriteQty && a.Qty != null && !string.Equals(oldQty ?? "", a.Qty, StringComparison.Ordinal);
            return lvl || q;
        }

        // ------------------------------------------------------------------
        // diálogo de opções
        // ------------------------------------------------------------------
        public static bool EditOptions(BcLevelOptions o, bool showSaveDefault, out bool saveDefault)
        {
            // Set first, so a cancelled dialog returns with saveDefault false.
            saveDefault = false;
            var fields = new List<FormField>
            {
                new FormField { Key = "wl", Label = L.T("BC.Level.WriteLevel"), Kind = FieldKind.Check, Checked = o.WriteLevel },
                new FormField { Key = "lp", Label = L.T("BC.Level.LevelProperty"), Value = o.LevelProperty,
                                Required = true },
                new FormField { Key = "sep", Label = L.T("BC.Level.Separator"), Value = o.Separator,
                                Hint = L.T("BC.Level.SeparatorHint") },
                new FormField { Key = "pad", Label = L.T("BC.Level.Pad"), Kind = FieldKind.Number, Value = o.Pad.ToString() },
                new FormField { Key = "pre", Label = L.T("BC.Level.Prefix"), Value = o.Prefix },
                new FormField { Key = "suf", Label = L.T("BC.Level.Suffix"), Value = o.Suffix },
                new FormField { Key = "scope", Label = L.T("BC.ScopeLabel"), Kind = FieldKind.Choice,
                                Options = new[] { L.T("BC.Scope.File"), L.T("BC.Scope.Config") },
                                Value = o.Scope == "Config" ? L.T("BC.Scope.Config") : L.T("BC.Scope.File") },

                new FormField { Key = "wq", Label = L.T("BC.Level.WriteQty"), Kind = FieldKind.Check, Checked = o.WriteQty },
                new FormField { Key = "qp", Label = L.T("BC.Level.QtyProperty"), Value = o.QtyProperty },
                new FormField { Key = "mult", Label = L.T("BC.Multiplier"), Kind = FieldKind.Number,
                                Value = o.Multiplier.ToString(CultureInfo.InvariantCulture) },
                new FormField { Key = "parts", Label = L.T("BC.Level.IncludeParts"), Kind = FieldKind.Check, Checked = o.IncludeParts },
                new FormField { Key = "asms", Label = L.T("BC.Level.IncludeAssemblies"), Kind = FieldKind.Check, Checked = o.IncludeAssemblies },
                new FormField { Key = "dup", Label = L.T("BC.Level.Duplicate"), Kind = FieldKind.Choice,
                                Options = new[] { L.T("BC.Dup.First"), L.T("BC.Dup.Join"), L.T("BC.Dup.Skip") },
                                Value = L.T("BC.Dup." + (o.DuplicateMode ?? "First")) },
                new FormField { Key = "join", Label = L.T("BC.Level.JoinSeparator"), Value = o.JoinSeparator },

                new FormField { Key = "top", Label = L.T("BC.Level.Top"), Kind = FieldKind.Choice,
                                Options = new[] { L.T("BC.Top.Skip"), L.T("BC.Top.Fixed") },
                                Value = L.T("BC.Top." + (o.TopMode ?? "Skip")) },
                new FormField { Key = "topv", Label = L.T("BC.Level.TopValue"), Value = o.TopValue },

                new FormField { Key = "bom", Label = L.T("BC.RespectBom"), Kind = FieldKind.Check, Checked = o.RespectBomChildDisplay },
                new FormField { Key = "tb", Label = L.T("BC.Level.SkipToolbox"), Kind = FieldKind.Check, Checked = o.SkipToolbox },
                new FormField { Key = "virt", Label = L.T("BC.Level.SkipVirtual"), Kind = FieldKind.Check, Checked = o.SkipVirtual },
                new FormField { Key = "reopen", Label = L.T("BC.Level.Reopen"), Kind = FieldKind.Check, Checked = o.ReopenBomManager }
            };
            // The save-as-default box appears only when the caller asks for it, and it always
            // starts unchecked.
            if (showSaveDefault)
                fields.Add(new FormField { Key = "def", Label = L.T("BC.SaveAsDefault"), Kind = FieldKind.Check, Checked = false });

            FormDialog dlg = FormDialog.Ask(L.T("BC.Level.Title"), L.T("BC.Level.Desc"), 620,
                fields.ToArray());
            // A null dialog means the user cancelled, and o is left unchanged.
            if (dlg == null) return false;

            o.WriteLevel = dlg.Checked("wl");
            o.LevelProperty = dlg["lp"].Trim();
            o.Separator = dlg["sep"] ?? "";
            // Pad is clamped to 0..6 and defaults to 2, so 9 becomes 6 and -1 becomes 0.
            o.Pad = (int)Math.Max(0, Math.Min(6, dlg.Number("pad", 2)));
            o.Prefix = dlg["pre"] ?? "";
            o.Suffix = dlg["suf"] ?? "";
            // Choices come back as localized labels, so they are compared with the same L.T texts
            // to get the stored keys.
            o.Scope = dlg["scope"] == L.T("BC.Scope.Config") ? "Config" : "File";

            o.WriteQty = dlg.Checked("wq");
            o.QtyProperty = (dlg["qp"] ?? "").Trim();
            // A multiplier entered as 0 or below becomes 0.000001, so it always stays positive.
            o.Multiplier = Math.Max(0.000001, dlg.Number("mult", 1));
            o.IncludeParts = dlg.Checked("parts");
            o.IncludeAssemblies = dlg.Checked("asms");
            // Any answer that is not the Join or Skip label falls back to "First".
            o.DuplicateMode = dlg["dup"] == L.T("BC.Dup.Join") ? "Join" : dlg["dup"] == L.T("BC.Dup.Skip") ? "Skip" : "First";
            o.JoinSeparator = dlg["join"] ?? ", ";

            o.TopMode = dlg["top"] == L.T("BC.Top.Fixed") ? "Fixed" : "Skip";
            o.TopValue = dlg["topv"] ?? "";

            o.RespectBomChildDisplay = dlg.Checked("bom");
            o.SkipToolbox = dlg.Checked("tb");
            o.SkipVirtual = dlg.Checked("virt");
            o.ReopenBomManager = dlg.Checked("reopen");

            // Quantity writing is switched off silently when no property name was given.
            if (o.WriteQty && string.IsNullOrWhiteSpace(o.QtyProperty)) o.WriteQty = false;
            saveDefault = showSaveDefault && dlg.Checked("def");
            // Returns false when nothing would be written, even though the user confirmed the
            // dialog.
            return o.WriteLevel || o.WriteQty;
        }
    }
}
