/*
 * Collects every document the check should cover, runs each applicable rule on it, and gathers the
 * findings as DcIssue records. Run first builds the complete list: the active document, its
 * assembly components deduplicated by path and configuration, and optionally the same-name drawing
 * of each collected model. Only then does it check them one by one, so the job's Total is known
 * before progress starts. A rule that throws becomes a finding, and a drawing that cannot be
 * opened is logged, so one bad item never ends the run; cancellation is rethrown. WriteReport
 * turns the findings into an xlsx with an issue list and a per-rule summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;

namespace NorroBex.Modules.DesignCheck
{
    /// <summary>One finding.</summary>
    internal sealed class DcIssue
    {
        public bool IsError;
        public string Rule;       // resolved display name
        /// <summary>
        /// The rule's raw type, kept beside the display name in Rule.
        /// </summary>
        public string RuleType;
        public string Path;
        public string Config;
        /// <summary>
        /// One of the strings produced by KindOf: "Part", "Assembly" or "Drawing".
        /// </summary>
        public string DocKind;
        public string Message;

        /// <summary>
        /// Localised each time it is read, so it follows the current UI language.
        /// </summary>
        public string SeverityText { get { return L.T(IsError ? "DC.Severity.Error" : "DC.Severity.Warning"); } }
    }

    /// <summary>A model DesignCheck can read properties from.</summary>
    internal sealed class DcDoc
    {
        public IModelDoc2 Model;
        public string Path;
        public string Kind;       // Part, Assembly, Drawing
        /// <summary>
        /// Empty for drawings opened by Run.
        /// </summary>
        public string Config;
        public ISldWorks App;
    }

    /// <summary>The run's chosen scope, prefilled from the settings.</summary>
    internal sealed class DcRunOptions
    {
        /// <summary>
        /// Copies the scope from the saved settings; the field initialisers below only matter when
        /// an instance is created directly.
        /// </summary>
        public static DcRunOptions From(DcSettings s)
        {
            return new DcRunOptions
            {
                IncludeComponents = s.IncludeComponents,
                IncludeDrawings = s.IncludeDrawings,
                SkipToolbox = s.SkipToolbox,
                SkipVirtual = s.SkipVirtual,
                IncludeSuppressed = s.IncludeSuppressed
            };
        }

        public bool IncludeComponents = true;
        public bool IncludeDrawings;
        public bool SkipToolbox = true;
        public bool SkipVirtual;
        public bool IncludeSuppressed;
    }

    /// <summary>
    /// The whole run: collect every model and drawing in scope, check each
    /// against the applicable rules, and gather the findings.
    /// </summary>
    internal static class DcEngine
    {
        /// <summary>
        /// Any document type other than assembly or drawing is reported as "Part".
        /// </summary>
        public static string KindOf(IModelDoc2 model)
        {
            switch ((swDocumentTypes_e)model.GetType())
            {
                case swDocumentTypes_e.swDocASSEMBLY: return "Assembly";
                case swDocumentTypes_e.swDocDRAWING: return "Drawing";
                default: return "Part";
            }
        }

        /// <summary>
        /// A rule applies only when it is enabled, its type supports the kind, and its own flag for
        /// that kind is set; any kind other than Part or Assembly uses the Drawing flag.
        /// </summary>
        public static bool Applies(DcRule r, string kind)
        {
            return r.Enabled && DcRuleTypes.Supports(r.Type, kind) && (
                kind == "Part" ? r.Part : kind == "Assembly" ? r.Assembly : r.Drawing);
        }

        // ---- The run ------------------------------------------------------

        /// <param name="active">The active document, checked as-is.</param>
        public static List<DcIssue> Run(ISldWorks app, IModelDoc2 active, DcSettings s, DcRunOptions o,
            JobContext ctx, IList<DcRule> rules = null)
        {
            // Callers can pass their own rule list; otherwise the saved rules are used.
            rules = rules ?? s.Rules;
            List<DcIssue> all = new List<DcIssue>();
            List<DcDoc> docs = new List<DcDoc>();
            // Keys are "path|configuration" and case-insensitive, so the same file in the same
            // configuration is checked once.
            HashSet<string> loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // --- Collect ---
            ctx.StepName = L.T("DC.Collecting");
            ctx.SetCurrent(active.GetTitle());

            string activeKind = KindOf(active);
            docs.Add(new DcDoc
            {
                Model = active, Path = active.GetPathName(), Kind = activeKind,
                Config = SwDocs.ActiveConfigurationName(active), App = app
            });
            // Seeded with the active document so a tree node with the same key is not added again.
            loaded.Add(SwDocs.Key(active.GetPathName()) + "|" + SwDocs.ActiveConfigurationName(active));

            // Components are gathered only when the active document is an assembly.
            if (activeKind == "Assembly" && o.IncludeComponents)
            {
                // Components excluded from the BOM are still checked; envelope components never
                // are.
                SwTreeOptions tree = new SwTreeOptions
                {
                    IncludeToolbox = !o.SkipToolbox, IncludeVirtual = !o.SkipVirtual,
                    IncludeSuppressed = o.IncludeSuppressed, IncludeExcludedFromBom = true,
                    IncludeEnvelope = false
                };
                foreach (SwNode n in SwTree.Build(active, tree).Descendants())
                {
                    // A part used five times in one configuration passes here once; repeats fail
                    // the Add and are skipped.
                    if (!loaded.Add(n.Key)) continue;
                    IModelDoc2 m = n.Model();
                    // A node whose model is not available is skipped with a note instead of
                    // stopping the collection.
                    if (m == null) { ctx.Skip(n.Path, L.T("DC.NotLoaded")); continue; }
                    docs.Add(new DcDoc { Model = m, Path = n.Path, Kind = n.IsAssembly ? "Assembly" : "Part", Config = n.Config, App = app });
                }
            }
            // Drawings: the same-name drawing of each collected model.
            List<string> drawings = new List<string>();
            // Drawings are looked up only from a model or assembly, using each distinct non-empty
            // path; a document without a path contributes no drawing.
            if (o.IncludeDrawings && activeKind != "Drawing")
            {
                foreach (string path in docs.Select(t => t.Path).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string drawing = SwDocs.SameNameDrawing(path);
                    if (drawing != null && !drawings.Contains(drawing, StringComparer.OrdinalIgnoreCase)) drawings.Add(drawing);
                }
            }

            // --- Check ---
            ctx.StepName = L.T("DC.Checking");
            // Both lists count toward progress, even drawings that later fail to open.
            ctx.Total = docs.Count + drawings.Count;
            foreach (DcDoc d in docs)
            {
                ctx.Check();
                ctx.SetCurrent(System.IO.Path.GetFileName(d.Path));
                Report(CheckDoc(d, rules), d, all, ctx);
                ctx.Step();
            }
            foreach (string path in drawings)
            {
                ctx.Check();
                ctx.SetCurrent(System.IO.Path.GetFileName(path));
                try
                {
                    // Each drawing is opened only for its check and released when the using block
                    // ends.
                    using (SwDocs.OpenResult r = SwDocs.Open(path, true, false, ""))
                    {
                        // A failed open is a warning, not an error, and produces no findings.
                        if (r.Model == null) ctx.Warn(path, L.F("Sw.OpenFailed", r.Errors));
                        else
                        {
                            DcDoc d = new DcDoc { Model = r.Model, Path = path, Kind = "Drawing", Config = "", App = app };
                            Report(CheckDoc(d, rules), d, all, ctx);
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ctx.Error(path, ex); }
                ctx.Step();
            }

            // The document count includes drawings that could not be opened.
            ctx.Info(L.F("DC.Summary", docs.Count + drawings.Count, all.Count(i => i.IsError), all.Count(i => !i.IsError)));
            return all;
        }

        private static void Report(List<DcIssue> found, DcDoc t, List<DcIssue> all, JobContext ctx)
        {
            all.AddRange(found);
            // A clean document still gets an OK line, so every checked file appears in the job
            // log.
            if (found.Count == 0) { ctx.Ok(t.Path, L.T("DC.NoIssues")); return; }
            foreach (DcIssue i in found)
            {
                string line = i.Rule + ": " + i.Message;
                if (i.IsError) ctx.Error(t.Path, line); else ctx.Warn(t.Path, line);
            }
        }

        /// <summary>Check one document against the applicable rules only.</summary>
        public static List<DcIssue> CheckDoc(DcDoc doc, IEnumerable<DcRule> rules)
        {
            List<DcIssue> found = new List<DcIssue>();
            foreach (DcRule r in rules.Where(r => Applies(r, doc.Kind)))
            {
                // A rule that throws is recorded as a finding with the rule's own severity and the
                // innermost exception's message.
                try { DcRules.Check(r, doc, found); }
                catch (Exception ex)
                {
                    found.Add(new DcIssue
                    {
                        IsError = r.IsError, Rule = RuleName(r), RuleType = r.Type, Path = doc.Path, Config = doc.Config,
                        DocKind = doc.Kind, Message = L.F("DC.RuleFailed", ex.GetBaseException().Message)
                    });
                }
            }
            return found;
        }

        public static string RuleName(DcRule r)
        {
            // An unnamed rule is shown under the localised name of its type.
            return string.IsNullOrWhiteSpace(r.Name) ? L.T("DC.Type." + r.Type) : r.Name;
        }

        // ---- Report ---------------------------------------------------------

        public static void WriteReport(string path, IList<DcIssue> issues, string title)
        {
            XlsxWriter xlsx = new XlsxWriter();
            XlsxSheet ws = xlsx.AddSheet(L.T("DC.Report.Issues"));
            ws.Header(L.T("DC.Col.Severity"), L.T("DC.Col.Rule"), L.T("Common.File"), L.T("DC.Col.Config"), L.T("DC.Col.Message"), L.T("Common.Path"));
            foreach (DcIssue i in issues)
                ws.AppendRow(i.SeverityText, i.Rule, System.IO.Path.GetFileName(i.Path), i.Config, i.Message, i.Path);
            ws.AutoFit(80);

            XlsxSheet sum = xlsx.AddSheet(L.T("DC.Report.Summary"));
            sum.Header(L.T("DC.Col.Rule"), L.T("DC.Severity.Error"), L.T("DC.Severity.Warning"));
            // Grouped by display name, so two rules sharing a name share one summary row.
            foreach (var g in issues.GroupBy(i => i.Rule))
                sum.AppendRow(g.Key, g.Count(i => i.IsError), g.Count(i => !i.IsError));
            // The closing row totals all findings and is labelled with the caller's title.
            sum.AppendRow(title, issues.Count(i => i.IsError), issues.Count(i => !i.IsError));
            sum.AutoFit(60);

            string dir = System.IO.Path.GetDirectoryName(path);
            // Creates the target folder first; a bare file name has no folder and is saved as
            // given.
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            xlsx.Save(path);
        }
    }
}
