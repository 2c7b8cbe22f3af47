/*
 * Registers the WorkTools commands and the task pane panel with the host. CreatePanel builds the
 * panel and keeps its select, document-changed and settings-changed methods as delegates. Tab
 * commands, document changes and the settings dialog later call these delegates, and until the
 * panel exists the calls do nothing. The other commands reload settings, check the active
 * document, and run long work such as cloning, tree building and bulk insertion through JobRunner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NorroBex.Host;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>
    /// WorkTools — günlük araçlar: görev bölmesi (Bilgi, Renkler, Arama), klonla, sonraki numara,
    /// yeniden adlandır, yapı ağacı, montaj yardımcıları, ayarlar.
    /// </summary>
    internal sealed class WorkToolsModule : SwModule
    {
        // Panelin kancaları (bölme kurulunca dolar); alan türü WPF değil, modül WPF'siz de yüklenir.
        private Action<int> _select;
        private Action _docChanged, _settingsChanged;

        public override string ProductCode => "WORKTOOLS";
        public override string Title => "WorkTools";
        public override int GroupId => 9700;
        public override Color Color => Color.FromArgb(71, 85, 105);
        public override string PanelTitle => L.T("WT.Panel.Tab");

        protected override void Register()
        {
            // Registered before the commands, whose labels are given as localization keys.
            L.Register(typeof(WorkToolsModule).Assembly, "NorroBex.i18n.WorkTools");

            Cmd(1, "WT.Cmd.Info", "Bİ", DocMask.Always, () => ShowTab(WorkToolsPanel.TabInfo));
            Cmd(2, "WT.Cmd.Colors", "RN", DocMask.Always, () => ShowTab(WorkToolsPanel.TabColors));
            Cmd(3, "WT.Cmd.Search", "AR", DocMask.Always, () => ShowTab(WorkToolsPanel.TabSearch));
            Cmd(4, "WT.Cmd.Clone", "KL", DocMask.AnyDoc, Clone);
            Cmd(5, "WT.Cmd.SaveNext", "SN", DocMask.AnyDoc, () => NamingTools.SaveAsNext(WtSettings.Load()));
            Cmd(6, "WT.Cmd.Rename", "YA", DocMask.AnyDoc, () => NamingTools.Rename(WtSettings.Load()));
            Cmd(7, "WT.Cmd.Tree", "YP", DocMask.Assembly, Tree);
            Cmd(8, "WT.Cmd.InsertMany", "TE", DocMask.Assembly, InsertMany);
            Cmd(9, "WT.Cmd.Isolate", "İZ", DocMask.Assembly, Isolate);
            Cmd(10, "WT.Cmd.ShowAll", "HG", DocMask.Assembly, () => Msg.Info(L.F("WT.Asm.Shown", WtSw.ShowAll(Host.ActiveDoc))));
            Cmd(11, "WT.Cmd.Replace", "DE", DocMask.Assembly, Replace);
            Cmd(12, "WT.Cmd.Settings", "⚙", DocMask.Always, () =>
            {
                // Only a confirmed dialog (true) tells the panel that settings changed.
                if (new WtSettingsWindow(WtSettings.Load()).ShowDialogOwned() == true) _settingsChanged?.Invoke();
            });
        }

        public override object CreatePanel()
        {
            // The panel receives the Load method itself rather than a settings object, so it can
            // reread settings whenever it needs them.
            var p = new WorkToolsPanel(WtSettings.Load);
            _select = p.Select;
            _docChanged = p.OnActiveDocChanged;
            _settingsChanged = p.OnSettingsChanged;
            return p;
        }

        public override void OnActiveDocChanged() => _docChanged?.Invoke();

        private void ShowTab(int tab)
        {
            // The pane is shown first; the tab is selected only once the panel exists.
            Host.ShowTaskPane(PanelTitle);
            _select?.Invoke(tab);
        }

        private void Clone()
        {
            IModelDoc2 doc = Host.ActiveDoc;
            if (doc == null) { Msg.Warn(L.T("Sw.NoActiveDoc")); return; }
            if (!CloneEngine.EnsureSaved(doc)) return;
            var s = WtSettings.Load();
            // The window starts from items collected with the saved clone options and gets a
            // callback to recollect them when the options change.
            var w = new CloneWindow(s, CloneEngine.Collect(doc, s.Clone), o => CloneEngine.Collect(doc, o));
            if (w.ShowDialogOwned() != true) return;

            List<string> made = null;
            // The Document Manager key is passed only when one is configured; made stays null if
            // the job does not complete.
            JobRunner.Run(L.T("WT.Clone.Title"), ctx =>
                made = CloneEngine.Run(w.Source, w.Options, w.TargetFolder, s.HasDmKey ? s.DmLicenseKey : null, ctx));
            // Finds the top document's row by source path, ignoring case. Its clone opens only
            // when OpenResult is set and that target is among the files produced.
            var top = w.Source.Items.FirstOrDefault(i => string.Equals(i.SourcePath, w.Source.TopPath, StringComparison.OrdinalIgnoreCase));
            if (w.Options.OpenResult && made != null && top != null && made.Contains(top.TargetPath, StringComparer.OrdinalIgnoreCase))
                WtSw.OpenVisible(top.TargetPath);
        }

        private void Tree()
        {
            IModelDoc2 doc = Host.ActiveDoc;
            if (!WtSw.IsAssembly(doc)) { Msg.Warn(L.T("Sw.NeedAssembly")); return; }
            var s = WtSettings.Load();
            TreeNodeData root = null;
            // root stays null if the job does not finish, and then no window opens.
            JobRunner.Run(L.T("WT.Tree.Title"), ctx => root = TreeBuilder.Build(doc, s, ctx), true);
            if (root != null) new TreeWindow(s, root).ShowDialogOwned();
        }

        private void InsertMany()
        {
            IModelDoc2 doc = Host.ActiveDoc;
            if (!WtSw.IsAssembly(doc)) { Msg.Warn(L.T("Sw.NeedAssembly")); return; }
            var files = FormDialog.PickOpenMany(WtSw.SwFilter(false));
            if (files == null || files.Length == 0) return;
            var s = WtSettings.Load();
            int n = 0;
            JobRunner.Run(L.T("WT.Cmd.InsertMany"), ctx =>
                n = WtSw.InsertComponents(doc, files, s.InsertColumns, s.InsertPitchMm / 1000.0, ctx));
            Msg.Info(L.F("WT.Ins.Done", n));
        }

        private void Isolate()
        {
            IModelDoc2 doc = Host.ActiveDoc;
            // Isolate and Replace both stop with a warning unless at least one component is
            // selected.
            if (WtSw.SelectedComponents(doc).Count == 0) { Msg.Warn(L.T("WT.Asm.SelectFirst")); return; }
            Msg.Info(L.F("WT.Asm.Isolated", WtSw.IsolateSelected(doc)));
        }

        private void Replace()
        {
            IModelDoc2 doc = Host.ActiveDoc;
            if (WtSw.SelectedComponents(doc).Count == 0) { Msg.Warn(L.T("WT.Asm.SelectFirst")); return; }
            // The replacement file is required and the all-instances box starts checked; a null
            // answer stops the command.
            var a = FormDialog.Ask(L.T("WT.Cmd.Replace"), L.T("WT.Asm.ReplaceDesc"), 520,
                new FormField { Key = "file", Label = L.T("WT.Asm.ReplaceWith"), Kind = FieldKind.File, Filter = WtSw.SwFilter(false), Required = true },
                new FormField { Key = "all", Label = L.T("WT.Asm.AllInstances"), Kind = FieldKind.Check, Checked = true });
            if (a == null) return;
            if (!WtSw.ReplaceSelected(doc, a["file"], a.Checked("all"))) Msg.Warn(L.T("WT.Asm.ReplaceFailed"));
        }
    }
}
