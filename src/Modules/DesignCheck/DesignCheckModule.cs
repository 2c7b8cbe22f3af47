/*
 * Registers the DesignCheck commands: a validation run, a settings window and an on/off switch for
 * the save feature. While that feature is enabled, it keeps a DcSaveWatcher attached to the active
 * document. Register creates the watcher and tries a first attach; OnActiveDocChanged repeats the
 * attach after the license and settings checks. Run builds a scope dialog suited to the document
 * type, runs DcEngine inside a JobRunner job and shows any issues found. Detach disposes the
 * watcher.
 */
using System;
using System.Drawing;
using System.Linq;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using NorroBex.Host;

namespace NorroBex.Modules.DesignCheck
{
    /// <summary>
    /// DesignCheck — tasarım doğrulama + gelişmiş kaydetme.
    /// Komutlar: DC.Cmd.Run | DC.Cmd.Settings | DC.Cmd.SaveToggle.
    /// </summary>
    internal sealed class DesignCheckModule : SwModule
    {
        public override string ProductCode { get { return "DESIGNCHECK"; } }
        public override string Title { get { return "DesignCheck"; } }
        public override int GroupId { get { return 9500; } }
        public override Color Color { get { return Color.FromArgb(220, 38, 38); } }

        /// <summary>
        /// Created in Register and disposed in Detach; AttachActive assumes Register has already
        /// run.
        /// </summary>
        private DcSaveWatcher _watcher;

        protected override void Register()
        {
            L.Register(typeof(DesignCheckModule).Assembly, "NorroBex.i18n.DesignCheck");

            Cmd(1, "DC.Cmd.Run", "DC", DocMask.AnyDoc, Run);
            Cmd(2, "DC.Cmd.Settings", "⚙", DocMask.Always, delegate
            {
                new DcSettingsWindow(DcSettings.Load()).ShowDialogOwned(IntPtr.Zero);
            });
            Cmd(3, "DC.Cmd.SaveToggle", "GK", DocMask.Always, ToggleSave);

            // The watcher receives a delegate rather than the app, so it reads Host.App each time
            // and gets null when no host is set.
            _watcher = new DcSaveWatcher(delegate { return Host != null ? Host.App : null; });
            // A failure here is only logged, so the commands registered above stay in place.
            try { AttachActive(); } catch (Exception ex) { Log.Warn("Gelişmiş Kaydet bağlanamadı: " + ex.Message); }
        }

        private void AttachActive()
        {
            // Returns early only when a license object exists and reports the product disabled.
            // With no host or no license, the checks continue.
            if (Host != null && Host.License != null && !Host.License.IsEnabled(ProductCode)) return;
            var doc = Host != null ? Host.ActiveDoc : null;
            if (doc == null) return;
            var s = DcSettings.Load();
            if (!s.SaveEnabled) return;           // kapalıyken ek maliyet yok
            _watcher.Attach(doc);
        }

        public override void OnActiveDocChanged()
        {
            AttachActive();
        }

        public override void Detach()
        {
            // Dispose errors are swallowed and the field is cleared, so a second Detach does
            // nothing.
            try { if (_watcher != null) _watcher.Dispose(); } catch { }
            _watcher = null;
        }

        private void Run()
        {
            var doc = Host.ActiveDoc;
            if (doc == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            var s = DcSettings.Load();
            // Runs only with an active document and at least one enabled rule.
            if (!s.Rules.Any(delegate(DcRule r) { return r.Enabled; })) { Msg.Warn(L.T("DC.NoRules")); return; }

            // Bileşen seçeneği yalnızca montajda, çizim seçeneği çizim dışında gösterilir
            bool isAsm = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY;
            bool isDrawing = doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING;

            var opts = new System.Collections.Generic.List<FormField>();
            if (isAsm) opts.Add(new FormField { Key = "comp", Label = L.T("DC.Opt.IncludeComponents"), Kind = FieldKind.Check, Checked = s.IncludeComponents });
            if (!isDrawing) opts.Add(new FormField { Key = "drw", Label = L.T("DC.Opt.IncludeDrawings"), Kind = FieldKind.Check, Checked = s.IncludeDrawings });
            opts.Add(new FormField { Key = "tb", Label = L.T("DC.Opt.SkipToolbox"), Kind = FieldKind.Check, Checked = s.SkipToolbox });
            // A divider showing how many rules are enabled.
            opts.Add(new FormField { Key = "info", Kind = FieldKind.Divider, Label = L.F("DC.Run.RuleCount", s.Rules.Count(delegate(DcRule r) { return r.Enabled; })) });

            var d = FormDialog.Ask(L.T("DC.Run.Title"), System.IO.Path.GetFileName(doc.GetPathName()), 480, opts.ToArray());
            if (d == null) return;

            var ro = DcRunOptions.From(s);
            // The components box exists only for assemblies and the drawings box only outside
            // drawings. The && keeps each option false where its field was never shown.
            ro.IncludeComponents = isAsm && d.Checked("comp");
            ro.IncludeDrawings = !isDrawing && d.Checked("drw");
            ro.SkipToolbox = d.Checked("tb");

            System.Collections.Generic.List<DcIssue> issues = null;
            JobRunner.Run(L.T("DC.Run.Title"), delegate(JobContext ctx)
            {
                issues = DcEngine.Run(Host.App, doc, s, ro, ctx);
            });
            // issues stays null unless the job delegate assigned it, and in that case nothing is
            // shown.
            if (issues == null) return;

            if (issues.Count == 0) { Msg.Info(L.T("DC.NoIssues")); return; }
            new DcResultsWindow(Host.App, issues, L.T("DC.Results.Title")).ShowDialogOwned(IntPtr.Zero);
        }

        private void ToggleSave()
        {
            var s = DcSettings.Load();
            // The toggled flag is saved before attaching, because AttachActive reloads the
            // settings and checks SaveEnabled.
            s.SaveEnabled = !s.SaveEnabled;
            s.Save();
            if (s.SaveEnabled) AttachActive();
            // When on, the message shows the save mode and the number of rules that are both
            // enabled and marked OnSave.
            Msg.Info(s.SaveEnabled
                ? L.F("DC.Save.On", L.T("DC.SaveMode." + s.SaveMode), s.Rules.Count(delegate(DcRule r) { return r.Enabled && r.OnSave; }))
                : L.T("DC.Save.Off"));
        }
    }
}
