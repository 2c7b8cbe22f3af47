using System;
using System.Drawing;
using System.Windows;
using NorroBex.Host;
using Sofa.Core.Localization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.PropertyStudio
{
    internal sealed class PropertyStudioModule : SwModule
    {
        private Action _reloadCard;      // CardPanel.Reload; no WPF type in a field, so the module loads where WPF is missing

        public override string ProductCode { get { return "PROPSTUDIO"; } }
        public override string Title { get { return "PropertyStudio"; } }
        public override int GroupId { get { return 9100; } }
        public override Color Color { get { return Color.FromArgb(37, 99, 235); } }
        public override string PanelTitle { get { return L.T("PS.Card.Tab"); } }

        protected override void Register()
        {
            L.Register(typeof(PropertyStudioModule).Assembly, "NorroBex.i18n.PropertyStudio");

            // mảng các cây lệnh con, đi theo: 1 2 3 4 5 6
            Cmd(1, "PS.Cmd.Studio", "PS", DocMask.Always,           () => Open(PsSource.ActiveWithComponents), null);
            // Opens the pane by its title, so this has to match PanelTitle.
            Cmd(2, "PS.Cmd.Card",   "K",  DocMask.AnyDoc,           () => Host.ShowTaskPane(PanelTitle), null);
            Cmd(3, "PS.Cmd.Batch",  "TB", DocMask.Always,           () => PsTools.Batch(PsProfile.Load()), null);
            Cmd(4, "PS.Cmd.CleanQty", "TA", DocMask.Models,         () => PsTools.CleanAndQuantity(PsProfile.Load()), null);
            Cmd(5, "PS.Cmd.Mapping", "KT", DocMask.Always,          () => PsTools.Mapping(PsProfile.Load()), null);
            // Any profile saved here reaches the card on its next Reload, which reads the profile
            // again.
            Cmd(6, "PS.Cmd.Settings", "⚙", DocMask.Always,          () => new ProfileWindow(PsProfile.Load()).ShowDialogOwned(IntPtr.Zero), null);
        }

        private void Open(PsSource source)
        {
            // Không có tài liệu: mở theo thư mục; Part/Drawing: chỉ tài liệu đang mở.
            IModelDoc2 active = Host.ActiveDoc;
            if (active == null) source = PsSource.Folder;
            else if (active.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY) source = PsSource.Active;
            // The profile is loaded fresh for each window, so settings changes apply without a
            // restart.
            var w = new PropertyStudioWindow(Host.App, PsProfile.Load(), source);
            w.ShowDialogOwned(IntPtr.Zero);
            _reloadCard?.Invoke();           // lưu thuộc tính xong, thẻ bên phải tự cập nhật
        }

        // Thẻ PropertyStudio trên task pane.
        public override object CreatePanel()       // UIElement (see SwModule.CreatePanel)
        {
            // The method group is passed so the card reads the current profile on every Reload.
            // Its studio button asks for Active, which Open turns into Folder when no document is
            // open.
            var card = new CardPanel(PsProfile.Load, () => Open(PsSource.Active));
            // Only the most recently created panel is kept for reloads.
            _reloadCard = card.Reload;
            return card;
        }

        /// <summary>
        /// Rebuilds the card whenever the active document changes.
        /// </summary>
        public override void OnActiveDocChanged() => _reloadCard?.Invoke();
    }
}
