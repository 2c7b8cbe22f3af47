/*
 * Connects the add-in to SolidWorks. Connect creates each product module on its own, attaches it,
 * builds one command group per module plus an "SW+" tab for parts, assemblies and drawings, opens
 * the task pane and subscribes to document events. Menu and toolbar callbacks come back as text
 * ids. Execute and CanExecute map those ids through _commands to a module and command, checking
 * the license and the active document type. Current and Sofa.Sw.SwDocs.App are shared static state
 * set in Connect and cleared by Disconnect, which tears down in an order that keeps events and
 * callbacks away from detached modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using NorroBex.Modules.ProjectHub;

namespace NorroBex.Host
{
    internal sealed class SwHost
    {
        public const string TabName = "SW+";
        public const int CoreGroupId = 9000;

        private readonly SwAddin _addin;
        private readonly List<SwModule> _modules = new List<SwModule>();
        /// <summary>
        /// Keyed by the user id computed in BuildCommands, GroupId * 100 + command Id, so a
        /// callback id leads back to both its module and its command.
        /// </summary>
        private readonly Dictionary<int, (SwModule Module, SwCommand Cmd)> _commands
            = new Dictionary<int, (SwModule, SwCommand)>();
        private ICommandManager _cmdMgr;
        private int _cookie;
        private TaskPaneHost _taskPane;
        /// <summary>
        /// Same object as App, cast to the class type that exposes the notify events; it is kept so
        /// Disconnect can unsubscribe the same handlers.
        /// </summary>
        private SldWorks _events;

        /// <summary>
        /// Three-part assembly version, logged on connect and passed to every IconFactory.Strip
        /// call.
        /// </summary>
        public string Version { get; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        public static SwHost Current { get; private set; }
        public ISldWorks App { get; private set; }
        public LicenseManager License { get; private set; }
        public IReadOnlyList<SwModule> Modules => _modules;
        public IModelDoc2 ActiveDoc => App?.ActiveDoc as IModelDoc2;

        public SwHost(SwAddin addin) { _addin = addin; }

        // ---------------------------------------------------------------- bağlan / ayrıl

        public bool Connect(object thisSW, int cookie)
        {
            App = (ISldWorks)thisSW;
            _cookie = cookie;
            // Current and SwDocs.App are set before any module is created, so module constructors
            // and Register can already reach them.
            Current = this;
            Sofa.Sw.SwDocs.App = App;
            App.SetAddinCallbackInfo2(0, _addin, cookie);
            License = new LicenseManager();

            // Her modül kendi yapıcısıyla: yüklenemeyen (ör. WPF yoksa paneli olan) modül yalnız kendisi düşer.
            var modules = new Func<SwModule>[]
            {
                () => new NorroBex.Modules.PropertyStudio.PropertyStudioModule(),
                () => new NorroBex.Modules.BomCraft.BomCraftModule(),
                () => new NorroBex.Modules.SheetPro.SheetProModule(),
                () => new NorroBex.Modules.DrawPress.DrawPressModule(),
                () => new NorroBex.Modules.DesignCheck.DesignCheckModule(),
                () => new NorroBex.Modules.PackFlow.PackFlowModule(),
                () => new NorroBex.Modules.WorkTools.WorkToolsModule(),
                () => new ProjectHubSwModule(),
            };
            // Each module is built and attached inside its own try, so a failing constructor or
            // Register skips only that module. This list order is also the order of the task pane
            // tabs.
            foreach (var create in modules)
            {
                SwModule m = null;
                try { m = create(); _modules.Add(m); m.Attach(this); }
                catch (Exception ex) { Log.Error("Module " + m?.Title, ex); }
            }

            // Commands are built only after all modules are attached, because BuildCommands reads
            // each module's Commands list filled by Register.
            _cmdMgr = App.GetCommandManager(cookie);
            BuildCommands();

            // The pane reads Modules, so it must follow module creation. A failure here is logged
            // and leaves the add-in running without a pane.
            try { CreateTaskPane(); }
            catch (Exception ex) { Log.Error("TaskPane", ex); }

            _events = (SldWorks)App;
            _events.ActiveDocChangeNotify += OnActiveDocChanged;
            _events.FileCloseNotify += OnFileClose;
            Log.Info("SW+ " + Version);
            return true;
        }

        // Görev bölmesi ayrı yöntemlerde: WPF yüklenemezse yalnız bölme düşer, eklenti çalışır.
        private void CreateTaskPane() { _taskPane = new TaskPaneHost(this); }
        private void DisposeTaskPane() { _taskPane?.Dispose(); _taskPane = null; }

        public void Disconnect()
        {
            // Events are unhooked first so no document notification reaches a module that is being
            // detached.
            if (_events != null)
            {
                _events.ActiveDocChangeNotify -= OnActiveDocChanged;
                _events.FileCloseNotify -= OnFileClose;
                _events = null;
            }
            foreach (var m in _modules) { try { m.Detach(); } catch (Exception ex) { Log.Error("Detach " + m.Title, ex); } }
            try { DisposeTaskPane(); }
            catch (Exception ex) { Log.Error("TaskPane", ex); }
            // RemoveCommands walks _modules to find the group ids, so it has to run before
            // _modules is cleared below.
            RemoveCommands();
            if (_cmdMgr != null && Marshal.IsComObject(_cmdMgr)) Marshal.ReleaseComObject(_cmdMgr);
            _cmdMgr = null;
            _commands.Clear();
            _modules.Clear();
            License = null;
            Sofa.Sw.SwDocs.App = null;
            Current = null;
        }

        // ---------------------------------------------------------------- SolidWorks olayları

        private int OnActiveDocChanged()
        {
            // Each module is called in its own try, so one throwing handler does not stop the
            // others from hearing about the change.
            foreach (var m in _modules) { try { m.OnActiveDocChanged(); } catch (Exception ex) { Log.Error("ActiveDocChanged " + m.Title, ex); } }
            return 0;
        }
        private int OnFileClose(string fileName, int reason) { return 0; }

        private SwModule CoreModule => _modules.FirstOrDefault(m => m.GroupId == CoreGroupId);

        // ---------------------------------------------------------------- komutlar

        /// <summary>The document types that get the "SW+" tab.</summary>
        private static readonly int[] TabDocTypes = { (int)swDocumentTypes_e.swDocPART, (int)swDocumentTypes_e.swDocASSEMBLY, (int)swDocumentTypes_e.swDocDRAWING };

        private void BuildCommands()
        {
            var groupCmds = new Dictionary<SwModule, List<(int Item, SwCommand Cmd)>>();

            foreach (var m in _modules)
            {
                // Any group already registered under this id is removed first, so the group is
                // created afresh on each connect.
                _cmdMgr.RemoveCommandGroup2(m.GroupId, false);
                int errors = 0;
                var group = _cmdMgr.CreateCommandGroup2(m.GroupId, "SW+\\" + m.Title, m.Title, m.Title, -1, true, ref errors);
                // A skipped module puts no entries into _commands, so Execute and CanExecute
                // ignore its ids.
                if (group == null) { Log.Warn("Komut grubu oluşturulamadı: " + m.Title + " (" + errors + ")"); continue; }

                var abbrevs = m.Commands.Select(c => c.Abbrev).ToList();
                // One icon per command, in command order, which is why AddCommandItem2 below
                // passes i as the image index.
                var icons = IconFactory.Strip("g" + m.GroupId, m.Color, abbrevs, Version);
                var mainIcons = IconFactory.Strip("m" + m.GroupId, m.Color, new[] { Initials(m.Title) }, Version);
                group.IconList = icons;
                group.MainIconList = mainIcons;

                var list = new List<(int Item, SwCommand Cmd)>();
                for (int i = 0; i < m.Commands.Count; i++)
                {
                    var c = m.Commands[i];
                    // For example, group 9000 and command 3 give 900003. Ids stay distinct across
                    // modules only while command Ids remain between 0 and 99.
                    int userId = m.GroupId * 100 + c.Id;
                    _commands[userId] = (m, c);
                    var title = L.T(c.TitleKey);
                    // Falls back to the title when the localization has no hint key.
                    var hint = L.Has(c.HintKey) ? L.T(c.HintKey) : title;
                    int item = group.AddCommandItem2(
                        title, -1, hint, title, i,
                        "OnCmd(" + userId + ")", "OnCmdEnable(" + userId + ")", userId,
                        (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem));
                    list.Add((item, c));
                }
                group.HasToolbar = true;
                group.HasMenu = true;
                group.Activate();
                // AddCommandItem2 returns an item index. The command ids the tab needs are read
                // through CommandID after Activate, once the group has assigned them.
                groupCmds[m] = list.Select(x => (group.CommandID[x.Item], x.Cmd)).ToList();
            }

            // Each tab is deleted and recreated. It then gets one box per module holding that
            // module's tab-visible commands that apply to this document type; a module with none
            // gets no box.
            foreach (int docType in TabDocTypes)
            {
                var tab = _cmdMgr.GetCommandTab(docType, TabName);
                if (tab != null) _cmdMgr.RemoveCommandTab(tab);
                tab = _cmdMgr.AddCommandTab(docType, TabName);
                if (tab == null) continue;

                foreach (var kv in groupCmds)
                {
                    var items = kv.Value.Where(x => x.Cmd.ShowInTab && Applies(x.Cmd.Docs, docType)).Select(x => x.Item).ToArray();
                    if (items.Length == 0) continue;
                    var box = tab.AddCommandTabBox();
                    // Every command in the box gets the same display style value.
                    box.AddCommands(items, items.Select(_ => 2).ToArray());
                }
            }
        }

        /// <summary>
        /// Each removal is wrapped on its own, so one failing COM call does not stop the rest.
        /// </summary>
        private void RemoveCommands()
        {
            if (_cmdMgr == null) return;
            foreach (int docType in TabDocTypes)
                try { var tab = _cmdMgr.GetCommandTab(docType, TabName); if (tab != null) _cmdMgr.RemoveCommandTab(tab); } catch { }
            foreach (var m in _modules) try { _cmdMgr.RemoveCommandGroup2(m.GroupId, true); } catch { }
        }

        /// <summary>
        /// Maps a SolidWorks document type to its DocMask flag. For swDocNONE or any other type it
        /// falls through to DocMask.None.
        /// </summary>
        private static bool Applies(DocMask mask, int docType)
        {
            switch (docType)
            {
                case (int)swDocumentTypes_e.swDocPART:     return mask.HasFlag(DocMask.Part);
                case (int)swDocumentTypes_e.swDocASSEMBLY: return mask.HasFlag(DocMask.Assembly);
                case (int)swDocumentTypes_e.swDocDRAWING:  return mask.HasFlag(DocMask.Drawing);
                default: return mask.HasFlag(DocMask.None);
            }
        }

        // ---------------------------------------------------------------- geri çağrılar

        public void Execute(string id)
        {
            // Unparsable ids and ids with no registered command are ignored.
            if (!int.TryParse(id, out var userId) || !_commands.TryGetValue(userId, out var t)) return;
            var (module, cmd) = t;
            // A module with a null ProductCode is not license-gated. Otherwise LicenseGate.Require
            // decides for the product and the command's Feature, and a false result stops the
            // command.
            if (module.ProductCode != null && !LicenseGate.Require(License, module.ProductCode, cmd.Feature)) return;
            Log.Info("Komut: " + module.Title + " / " + cmd.TitleKey);
            Msg.Guard(cmd.Execute);
        }

        public int CanExecute(string id)
        {
            if (!int.TryParse(id, out var userId) || !_commands.TryGetValue(userId, out var t)) return 0;
            // Returns 1 to enable the item and 0 to disable it. With no open document the type is
            // swDocNONE, which goes to the default branch of Applies.
            return Applies(t.Cmd.Docs, ActiveDoc?.GetType() ?? (int)swDocumentTypes_e.swDocNONE) ? 1 : 0;
        }

        public void ShowLicense() => new LicenseWindow(License).ShowDialogOwned();
        public void ShowTaskPane(string panelTitle = null) => _taskPane?.Show(panelTitle);

        /// <summary>
        /// "PropertyStudio" gives "PS". A title without capitals, such as "tools", gives its first
        /// two characters "to", and an empty title gives "".
        /// </summary>
        private static string Initials(string s)
        {
            var up = new string(s.Where(char.IsUpper).Take(2).ToArray());
            return up.Length > 0 ? up : s.Substring(0, Math.Min(2, s.Length));
        }
    }
}
