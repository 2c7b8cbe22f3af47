/*
 * Runs a stored flow's steps, one block after another, against a saved SolidWorks model and
 * returns one result per step. RunInteractive picks the active document, the flow and the
 * multiplier, records the flow as the last one used, then calls Run. Run resolves the output
 * folder from the flow's template and builds a single FlowContext that all blocks share. It then
 * runs each step inside a job context. Blocks can talk to each other through the context's Bag,
 * and a non-null value under StopKey ends the loop after the current block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;
using Sofa.Core.Catalog;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.Text;
using Sofa.Core.UI;
using Sofa.Core.Util;
using Sofa.Sw;

namespace NorroBex.Modules.PackFlow
{
	internal static class PfRunner
	{
		/// <summary>Stop key for cooperative flow stop between blocks.</summary>
		public const string StopKey = "flow.stop";

		/// <summary>Block's required feature in the license is active?</summary>
		public static bool IsUnlocked(IFlowBlock b)
		{
			// A block counts as unlocked when there is no host licence manager or the block names
			// no product code; otherwise its product must be enabled and, if it names a feature,
			// that feature must be present.
			Sofa.Core.Licensing.LicenseManager lic = SwHost.Current?.License;
			if (lic == null || b.ProductCode == null) return true;
			return lic.IsEnabled(b.ProductCode) && (b.Feature == null || lic.HasFeature(b.Feature));
		}

		public static string LockReason(IFlowBlock b)
		{
			// Falls back to the raw product code when the catalog has no entry for it.
			string name = ProductCatalog.Instance.GetProduct(b.ProductCode)?.Name ?? b.ProductCode;
			// The feature message is used only when the product itself is enabled, so a missing
			// product is reported as a product lock.
			if (b.Feature != null && SwHost.Current?.License?.IsEnabled(b.ProductCode) == true)
				return L.F("PF.Locked.Feature", name, b.Feature);
			return L.F("PF.Locked.Product", name);
		}

		/// <summary>Output folder: token → absolute folder; relative paths under document folder.</summary>
		public static string ResolveOutputFolder(PfFlow flow, IModelDoc2 model)
		{
			// With no model, the path and configuration are empty strings and every path token
			// resolves against them.
			string path = model?.GetPathName() ?? "";
			string cfg = model != null ? SwDocs.ActiveConfigurationName(model) : "";
			string folder = TokenTemplate.Render(string.IsNullOrWhiteSpace(flow.OutputFolder) ? "{Folder}\\{FileName}_Package" : flow.OutputFolder,
				(n, a) =>
				{
					// Token names match case-insensitively; any other token returns null and is
					// left to TokenTemplate.Render.
					switch (n.ToLowerInvariant())
					{
						case "folder": return Path.GetDirectoryName(path);
						case "foldername": return Path.GetFileName(Path.GetDirectoryName(path) ?? "");
						case "filename": return TokenTemplate.SafeFileName(Path.GetFileNameWithoutExtension(path));
						case "config": return TokenTemplate.SafeFileName(cfg);
						case "flow": return TokenTemplate.SafeFileName(flow.Name);
						// The Prop token needs both an argument and a model; the argument is the
						// property name read through BcBomEngine.
						case "prop" when a != null && model != null: return TokenTemplate.SafeFileName(BcBomEngine.ReadProp(model, cfg, a, "ConfigThenFile"));
						default: return null;
					}
				});
			// A blank rendered template falls back to a Package folder beside the document, or in
			// the temp folder when the path has no directory.
			if (string.IsNullOrWhiteSpace(folder)) folder = Path.Combine(Path.GetDirectoryName(path) ?? Path.GetTempPath(), "Package");
			// Relative results are anchored to the document folder, e.g. "Out\\Pkg" for
			// C:\\Jobs\\a.sldasm becomes C:\\Jobs\\Out\\Pkg.
			if (!Path.IsPathRooted(folder)) folder = Path.Combine(Path.GetDirectoryName(path) ?? "", folder);
			return folder;
		}

		/// <summary>Run a flow on a model — serially in one JobRunner, separately report per step.</summary>
		public static List<PfBlockResult> Run(ISldWorks app, IModelDoc2 model, PfFlow flow, double multiplier, IList<PfStep> steps = null, JobContext job = null)
		{
			List<IFlowBlock> catalog = FlowBlockCatalog.All();
			string output = ResolveOutputFolder(flow, model);
			List<PfBlockResult> results = new List<PfBlockResult>();
			// A caller-supplied list runs exactly as given, disabled steps included; otherwise
			// only enabled steps run.
			List<PfStep> run = (steps ?? flow.Steps.Where(s => s.Enabled)).ToList();

			Action<JobContext> work = (JobContext ctx) =>
			{
				Directory.CreateDirectory(output);
				// A zero or negative multiplier becomes 1.
				FlowContext fctx = new FlowContext { App = app, Model = model, Job = ctx, Multiplier = multiplier <= 0 ? 1 : multiplier, OutputFolder = output };
				fctx.Bag["flow.name"] = flow.Name;
				ctx.Info(L.F("PF.Run.Start", flow.Name, Path.GetFileName(model.GetPathName()), BomLogic.FormatQty(fctx.Multiplier), output));
				int num = 0;
				foreach (PfStep step in run)
				{
					num++;
					ctx.Check();
					IFlowBlock block = catalog.FirstOrDefault(b => b.Id == step.BlockId);
					string bTitle = block != null ? L.T(block.TitleKey) : step.BlockId;
					ctx.StepName = num + "/" + run.Count + " · " + bTitle;
					ctx.SetCurrent(bTitle);
					PfBlockResult pr = new PfBlockResult { Title = bTitle, Status = "Ok" };
					results.Add(pr);
					// An unknown block id counts as one error; StopOnError then decides whether
					// the loop ends or moves to the next step.
					if (block == null) { pr.Status = "Error"; pr.Errors = 1; ctx.Error(bTitle, L.T("PF.Run.BlockMissing")); if (step.StopOnError) break; continue; }
					// Locked blocks are skipped whatever StopOnError says.
					if (!IsUnlocked(block)) { pr.Status = "Skipped"; ctx.Skip(bTitle, LockReason(block)); continue; }
					if (step.PauseBefore)
					{
						bool? answer = Msg.Ask(L.F("PF.Run.PauseAsk", num, bTitle));
						// A null answer aborts the whole run, while No skips only this step.
						if (answer == null) throw new OperationCanceledException();
						if (answer == false) { pr.Status = "Skipped"; ctx.Skip(bTitle, L.T("PF.Run.SkippedByUser")); continue; }
					}

					// Counts are snapshots of the context totals, so a block's errors are the
					// difference, e.g. 3 before and 5 after gives 2.
					int eStart = ctx.Count(ResultStatus.Error), wStart = ctx.Count(ResultStatus.Warning);
					Stopwatch sw = Stopwatch.StartNew();
					// Cancellation is rethrown to end the run; any other exception is logged
					// against the block and so raises its error count.
					try { object options = OptionsFor(block, step); block.Run(fctx, options); }
					catch (OperationCanceledException) { throw; }
					catch (Exception ex) { ctx.Error(bTitle, ex); }
					sw.Stop();
					pr.Elapsed = sw.Elapsed;
					pr.Errors = ctx.Count(ResultStatus.Error) - eStart;
					pr.Warnings = ctx.Count(ResultStatus.Warning) - wStart;
					// Errors take precedence over warnings.
					pr.Status = pr.Errors > 0 ? "Error" : pr.Warnings > 0 ? "Warning" : "Ok";
					// The step label is set again because the block holds the same context through
					// fctx.Job.
					ctx.StepName = num + "/" + run.Count + " · " + bTitle;
					ctx.Info(L.F("PF.Run.BlockDone", bTitle, L.T("PF.Status." + pr.Status), pr.Elapsed.ToString("mm\\:ss"), pr.Errors, pr.Warnings));

					// Checked only after the block's result is recorded; the stored value is shown
					// in the warning.
					if (fctx.Bag.TryGetValue(StopKey, out object stop) && stop != null)
					{
						ctx.Warn(bTitle, L.F("PF.Run.StoppedBy", stop));
						break;
					}
					if (pr.Errors > 0 && step.StopOnError) { ctx.Warn(bTitle, L.T("PF.Run.StoppedOnError")); break; }
				}
				// The summary lists every recorded result, including skipped and missing blocks.
				ctx.StepName = L.T("PF.Run.Summary"); ctx.SetCurrent("");
				foreach (PfBlockResult r in results)
					ctx.Info(L.F("PF.Run.SummaryLine", r.Title, L.T("PF.Status." + r.Status), r.Elapsed.ToString("mm\\:ss"), r.Errors, r.Warnings));
				ctx.Info(L.F("PF.Run.Produced", fctx.ProducedFiles.Count, output));

				if (flow.SaveReport)
				{
					try
					{
						// A blank report name falls back to PackFlow_Report, and the name is
						// sanitised before .xlsx is appended.
						string rptPath = Path.Combine(output, TokenTemplate.SafeFileName(string.IsNullOrWhiteSpace(flow.ReportName) ? "PackFlow_Report" : flow.ReportName) + ".xlsx");
						ctx.ExportReport(rptPath, flow.Name);
						ctx.Ok(rptPath, L.T("PF.Run.ReportSaved"));
					}
					catch (Exception ex) { ctx.Warn(L.T("PF.Run.Report"), ex.GetBaseException().Message); }
				}
			};
			// A supplied job runs the work in that context directly; otherwise JobRunner.Run
			// starts one titled with the flow name.
			if (job != null) work(job); else JobRunner.Run(L.F("PF.Run.Title", flow.Name), work);

			if (flow.OpenFolderAtEnd && Directory.Exists(output)) UiKit.OpenFolder(output);
			return results;
		}

		/// <summary>Working options: user-configured <see cref="PfStep.Options"/> (materialized to in-memory type) or block defaults.</summary>
		public static object OptionsFor(IFlowBlock block, PfStep step)
		{
			object o;
			// A failed conversion and missing options both fall back to the block's defaults.
			try { o = PfJson.Materialize(step.Options, block.OptionsType); } catch { o = null; }
			if (o == null) o = block.CreateDefaultOptions();
			// The typed options are written back to the step, so later runs skip the conversion.
			step.Options = o;
			return o;
		}

		/// <summary>Block invocation from host button/ribbon: current model toward last/sole flow (multi-flow → selection).</summary>
		public static void RunInteractive(ISldWorks app, PfSettings s, PfFlow flow = null, IList<PfStep> steps = null)
		{
			IModelDoc2 model = app?.ActiveDoc as IModelDoc2;
			if (model == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
			// The output folder and tokens are derived from the document path, so an unsaved
			// document is refused.
			if (string.IsNullOrEmpty(model.GetPathName())) { Msg.Warn(L.T("PF.Run.SaveFirst")); return; }
			List<string> names = s.Flows.Select(f => f.Name).ToList();
			// A chooser is offered only when no flow was passed in and more than one flow exists.
			bool pick = flow == null && names.Count > 1;
			if (flow == null)
			{
				if (names.Count == 0) { Msg.Info(L.T("PF.Run.NoFlows")); return; }
				// Falls back to the first flow when LastFlow no longer names an existing flow.
				flow = s.Find(s.LastFlow) ?? s.Flows[0];
			}
			double mult = flow.Multiplier <= 0 ? 1 : flow.Multiplier;
			if (flow.AskMultiplier || pick)
			{
				List<FormField> fields = new List<FormField>();
				if (pick) fields.Add(new FormField { Key = "flow", Label = L.T("PF.Flow"), Kind = FieldKind.Choice, Options = names, Value = flow.Name });
				// The value is formatted in the invariant culture.
				fields.Add(new FormField { Key = "mult", Label = L.T("BC.Multiplier"), Kind = FieldKind.Decimal, Value = mult.ToString(System.Globalization.CultureInfo.InvariantCulture), Hint = L.T("BC.MultiplierHint") });
				FormDialog dlg = FormDialog.Ask(L.F("PF.Run.Title", flow.Name), Path.GetFileName(model.GetPathName()), 480, fields.ToArray());
				if (dlg == null) return;
				// An unmatched chosen name keeps the current flow.
				if (pick) flow = (s.Find(dlg["flow"]) ?? flow);
				// The entered multiplier is clamped to at least 1e-6, so zero or negative input
				// never reaches Run.
				mult = Math.Max(1e-6, dlg.Number("mult", mult));
			}
			// run is used only for the empty check; Run gets the caller's steps and builds the
			// enabled list itself when they are null.
			IList<PfStep> run = steps ?? flow.Steps.Where(x => x.Enabled).ToList();
			if (run.Count == 0) { Msg.Warn(L.T("PF.Run.NoSteps")); return; }
			s.LastFlow = flow.Name;
			// Freshly loaded settings are updated with LastFlow alone, so other unsaved changes in
			// s are not written; any failure here is ignored.
			try { PfSettings persisted = PfSettings.Load(); persisted.LastFlow = flow.Name; persisted.Save(); } catch { }
			Run(app, model, flow, mult, steps);
		}
	}
}
