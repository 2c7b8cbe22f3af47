/*
 * Hosts a WPF panel that connects to a PDM vault, checks the license and the user's access, lists
 * the vault's projects and shows the active project's folder tree. File actions then run on the
 * vault item stored in the selected tree node's Tag. The constructor builds the controls and
 * defers Init to Loaded. Init selects a vault and calls Connect only when a login already exists.
 * Connect sets _vault, _license and _ctx, then LoadProjects, which fills _all and restores the
 * remembered project through SetActive, which in turn runs LoadTree. The fields _vault, _ctx and
 * _project are shared by every action, and _prefs persists the last vault and the active project
 * of each vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.ProjectHub;
using Sofa.Sw;
using EPDM.Interop.epdm;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Msg = Sofa.Core.UI.Msg;

namespace NorroBex.Modules.ProjectHub
{
	/// <summary>SolidWorks Task Pane panel for browsing the vault's projects and working with
	/// their files in the running SolidWorks session.</summary>
	internal sealed class PhProjectsPanel : UserControl
	{
		// ---------- state ----------

		private readonly string _version;
		/// <summary>
		/// Loaded once, when the panel is constructed. Connect, SetActive and Shutdown save it.
		/// </summary>
		private readonly PhSwPrefs _prefs = PhSwPrefs.Load();

		private IEdmVault5 _vault;
		/// <summary>
		/// Null until Connect passes the license check, and reset to null by ShowLocked.
		/// LoadProjects and OpenSettings treat null as "not connected".
		/// </summary>
		private PhContext _ctx;
		private PhLicenseStatus _license;
		/// <summary>
		/// Null until SetActive runs. The file, BOM and new-file actions check it first.
		/// </summary>
		private PhProject _project;
		/// <summary>
		/// Starts as an empty list, so a filter keystroke before any connection filters nothing
		/// instead of failing.
		/// </summary>
		private List<PhProject> _all = new List<PhProject>();

		// ---------- controls ----------

		private readonly ComboBox _vaults = new ComboBox { MinWidth = 120 };
		/// <summary>
		/// Shows the connection summary, the access or licence warnings, or the prompt to press
		/// Connect.
		/// </summary>
		private readonly TextBlock _banner = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 11 };
		private readonly TextBox _projectFilter = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
		private readonly ListBox _projects = new ListBox { Height = 150, Margin = new Thickness(0, 4, 0, 0) };
		private readonly TextBlock _active = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) };
		private readonly TextBox _fileSearch = new TextBox();
		private readonly TreeView _tree = new TreeView { Margin = new Thickness(0, 4, 0, 0) };
		private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 4, 0, 0) };
		private readonly StackPanel _work = new StackPanel();
		/// <summary>
		/// Holds the project list, the tree and the action bar. Connect and ShowLocked enable and
		/// disable it as a whole.
		/// </summary>
		private readonly DockPanel _main = new DockPanel();
		/// <summary>
		/// Takes the place of _main while the license is disabled. ShowLocked refills it.
		/// </summary>
		private readonly StackPanel _locked = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

		/// <summary>
		/// Only the layout is built here. Vault work waits until Loaded and runs under Msg.Guard.
		/// </summary>
		public PhProjectsPanel(string version)
		{
			_version = version;
			Resources.MergedDictionaries.Add(SofaWindow.Theme);
			Content = Build();
			Loaded += (s, e) => Msg.Guard(Init);
		}

		/// <summary>
		/// Read on every access and may be null, so OpenDoc and InsertSelected check it before use.
		/// </summary>
		private SolidWorks.Interop.sldworks.ISldWorks App { get { return Sofa.Sw.SwDocs.App; } }
		/// <summary>
		/// The SolidWorks main window handle, passed to vault calls as their parent window.
		/// </summary>
		private int Hwnd { get { return Sofa.Sw.SwDocs.MainWindowHandle().ToInt32(); } }

		/// <summary>
		/// A DockPanel's last child fills the remaining space, so the order of adds matters. In
		/// root, _main fills below the connection row and _locked. In _main, _tree is added last so
		/// it fills the space between _work and the bottom bar.
		/// </summary>
		private UIElement Build()
		{
			var root = new DockPanel { Margin = new Thickness(8) };

			// connection row
			var top = new StackPanel();
			var vrow = new DockPanel();
			// The connect button lets users reconnect after logging in or changing vaults.
			var connect = PhUi.Button(L.T("PH.Sw.Connect"), () => Connect(_vaults.SelectedItem as PhVaultView));
			connect.Margin = new Thickness(6, 0, 0, 0);
			// The button is docked right before the combo is added, so the combo, as the last
			// child, stretches across the rest of the row.
			DockPanel.SetDock(connect, Dock.Right);
			vrow.Children.Add(connect);
			vrow.Children.Add(_vaults);
			top.Children.Add(vrow);
			top.Children.Add(_banner);
			DockPanel.SetDock(top, Dock.Top);
			root.Children.Add(top);

			// locked view shown when the license is off
			_locked.Visibility = Visibility.Collapsed;
			DockPanel.SetDock(_locked, Dock.Top);
			root.Children.Add(_locked);

			// ---------- main area ----------

			_projectFilter.ToolTip = L.T("PH.Dash.FilterHint");
			_projectFilter.TextChanged += (s, e) => ApplyFilter();
			_projects.DisplayMemberPath = "DisplayName";
			_projects.MouseDoubleClick += (s, e) => Msg.Guard(SetActiveFromList);

			_work.Children.Add(new TextBlock { Text = L.T("PH.Dash.Projects"), Style = PhUi.Style("SectionHeader") });
			_work.Children.Add(_projectFilter);
			_work.Children.Add(_projects);
			var prow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
			prow.Children.Add(PhUi.Button(L.T("PH.Sw.SetActive"), SetActiveFromList, "PrimaryButton"));
			prow.Children.Add(PhUi.Button(L.T("PH.Sw.Dashboard"), OpenDashboard));
			prow.Children.Add(PhUi.Button(L.T("PH.Sw.Bom"), ShowBom));
			// Reloads the list from the vault, which also reapplies the remembered active project.
			prow.Children.Add(PhUi.Button(L.T("Common.Refresh"), () => LoadProjects()));
			_work.Children.Add(prow);

			_work.Children.Add(_active);

			// file tools
			var frow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
			var search = PhUi.Tool(L.T("Common.Search"), SearchFiles);
			search.Margin = new Thickness(6, 0, 0, 0);
			DockPanel.SetDock(search, Dock.Right);
			frow.Children.Add(search);
			_fileSearch.ToolTip = L.T("PH.Sw.SearchHint");
			// Enter runs the same search as the Search button.
			_fileSearch.KeyDown += (s, e) => { if (e.Key == Key.Enter) Msg.Guard(SearchFiles); };
			frow.Children.Add(_fileSearch);
			_work.Children.Add(frow);

			// The most common actions are wrapped instead of scrolling so a narrow dock does not
			// require horizontal scrolling for basic document tasks.
			var btns = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.Open"), OpenSelected));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.Insert"), InsertSelected));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.Drawing"), OpenDrawing));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.CheckOut"), CheckOut));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.CheckIn"), CheckIn));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.GetLatest"), GetLatest));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.WhereUsed"), WhereUsed));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.NewPart"), () => NewFile(PhFileKind.Part)));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.NewAssembly"), () => NewFile(PhFileKind.Assembly)));
			btns.Children.Add(PhUi.Tool(L.T("PH.Sw.NewDrawing"), () => NewFile(PhFileKind.Drawing)));

			var bottom = new StackPanel();
			bottom.Children.Add(btns);
			_status.Foreground = PhUi.Brush("TextMuted");
			bottom.Children.Add(_status);

			DockPanel.SetDock(_work, Dock.Top);
			_main.Children.Add(_work);
			DockPanel.SetDock(bottom, Dock.Bottom);
			_main.Children.Add(bottom);

			_tree.MouseDoubleClick += (s, e) =>
			{
				var it = Selected();
				// A double-click on a folder node does nothing here. On a file node it opens the
				// file.
				if (it != null && !it.IsFolder) Msg.Guard(OpenSelected);
			};
			_main.Children.Add(_tree);
			// The area stays disabled until Connect finds a licence and view access.
			_main.IsEnabled = false;

			root.Children.Add(_main);
			return root;
		}

		// ---------- init ----------

		private void Init()
		{
			// Loaded can fire again when the pane is shown again. A non-null ItemsSource marks the
			// panel as initialised, and an empty vault list also counts.
			if (_vaults.ItemsSource != null) return;
			var vaults = PhVault.Views();
			_vaults.ItemsSource = vaults;
			if (vaults.Count == 0)
			{
				Banner(L.T("PH.Sw.NoVaults"), "Warning");
				return;
			}
			// Matches the saved vault name case-insensitively, so a saved "design" selects a vault
			// named "Design". With no match, the first vault is used.
			var pick = vaults.FirstOrDefault(v => string.Equals(v.Name, _prefs.LastVault, StringComparison.OrdinalIgnoreCase)) ?? vaults[0];
			_vaults.SelectedItem = pick;
			// The task pane may load while SolidWorks is still starting. Reuse an existing
			// login automatically, but never force a vault login from the host application.
			if (pick.LoggedIn) Connect(pick);
			else Banner(L.T("PH.Sw.PressConnect"), "TextMuted");
		}

		private void Banner(string text, string brush)
		{
			// A null text is shown as an empty banner.
			_banner.Text = text ?? "";
			_banner.Foreground = PhUi.Brush(brush);
		}

		private void Status(string text)
		{
			_status.Text = text ?? "";
		}

		// ---------- connection / license ----------

		private void Connect(PhVaultView view)
		{
			// Null when no vault is selected in the combo.
			if (view == null) return;
			// The area is disabled first, so if the connection or licence call throws, the area
			// stays disabled.
			_main.IsEnabled = false;
			_vault = PhVault.Connect(view.Name, Hwnd);
			_license = PhLicense.Check(_vault, _version);
			// The vault is remembered even when the licence or access check below then fails.
			_prefs.LastVault = view.Name;
			_prefs.Save();

			if (!_license.Enabled)
			{
				ShowLocked();
				return;
			}

			_locked.Visibility = Visibility.Collapsed;
			_main.Visibility = Visibility.Visible;
			_ctx = new PhContext(_vault, null, Hwnd);
			// Without view rights, the banner turns to Danger and the main area stays disabled. No
			// projects are loaded.
			if (!_ctx.Access.CanView)
			{
				Banner(L.F("PH.App.NoAccess", _ctx.UserName), "Danger");
				return;
			}
			// Joins the vault name, user and role with a middle dot. The licence message is
			// appended only while a trial is active.
			Banner(view.Name + "  ·  " + _ctx.UserName + "  ·  " + _ctx.Access.RoleText + (_license.State == LicenseState.TrialActive ? "  ·  " + _license.Message : ""), "TextMuted");
			_main.IsEnabled = true;
			LoadProjects();
		}

		/// <summary>
		/// Clearing _ctx makes the projects and settings actions behave as if there were no
		/// connection. The children are cleared first, so repeated checks do not stack duplicate
		/// text.
		/// </summary>
		private void ShowLocked()
		{
			_ctx = null;
			_main.IsEnabled = false;
			_main.Visibility = Visibility.Collapsed;
			_locked.Children.Clear();
			_locked.Visibility = Visibility.Visible;
			_locked.Children.Add(new TextBlock { Text = "ProjectHub", FontSize = 15, FontWeight = FontWeights.SemiBold });
			_locked.Children.Add(new TextBlock { Text = _license?.Message ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
			_locked.Children.Add(new TextBlock { Text = L.T("PH.Sw.LockedHelp"), TextWrapping = TextWrapping.Wrap, Foreground = PhUi.Brush("TextMuted"), Margin = new Thickness(0, 0, 0, 10) });
			// The main area is made visible again before Connect. If the licence is still off,
			// Connect calls ShowLocked, which collapses it again.
			var recheck = PhUi.Button(L.T("PH.Sw.Recheck"), () => { _main.Visibility = Visibility.Visible; Connect(_vaults.SelectedItem as PhVaultView); });
			recheck.HorizontalAlignment = HorizontalAlignment.Left;
			_locked.Children.Add(recheck);
			Banner(L.T("PH.Sw.Locked"), "Warning");
		}

		// ---------- projects ----------

		private void LoadProjects()
		{
			if (_ctx == null) return;
			// The previous cursor is restored in the finally block, even when listing the projects
			// throws.
			var wait = Cursor;
			Cursor = Cursors.Wait;
			try { _all = PhProjects.List(_ctx); }
			finally { Cursor = wait; }
			// Reapplies the current filter text, so the user's filter survives a refresh.
			ApplyFilter();

			// restore the last active project
			int fid;
			// Entries are keyed by vault name. A stored ID of zero or less counts as no saved
			// project.
			if (_prefs.ActiveProjects.TryGetValue(_ctx.VaultName, out fid) && fid > 0)
			{
				// If the saved folder is not among the listed projects, it is loaded directly by
				// its ID.
				var hit = _all.FirstOrDefault(x => x.FolderId == fid) ?? PhProjects.Load(_ctx, fid);
				if (hit != null) SetActive(hit);
			}
			// Counts every listed project, not only those that pass the filter.
			Status(L.F("PH.Dash.ProjectCount", _all.Count));
		}

		private void ApplyFilter()
		{
			// Replacing ItemsSource on each keystroke also clears the list's current selection.
			_projects.ItemsSource = _all.Where(p => p.Matches(_projectFilter.Text)).ToList();
		}

		private void SetActiveFromList()
		{
			var p = _projects.SelectedItem as PhProject;
			if (p != null) SetActive(p);
		}

		private void SetActive(PhProject p)
		{
			// The refreshed project, not the list item, becomes _project and is what gets stored
			// and shown.
			_project = PhProjects.Refresh(_ctx, p);
			_prefs.ActiveProjects[_ctx.VaultName] = _project.FolderId;
			_prefs.Save();
			_active.Text = L.T("PH.Sw.Active") + ": " + _project.DisplayName;
			// clear the file search so the whole project tree is shown
			_fileSearch.Text = "";
			LoadTree();
		}

		/// <summary>Active project.</summary>
		public PhProject ActiveProject { get { return _project; } }

		// ---------- project tree ----------

		private void LoadTree()
		{
			// The tree is cleared first, so it ends up empty when no project is set or its folder
			// is gone.
			_tree.Items.Clear();
			if (_project == null) return;
			// The project folder may no longer exist in the vault, in which case only a status
			// message is shown.
			var folder = PdmVault.Folder(_vault, _project.FolderId);
			if (folder == null)
			{
				Status(L.T("PH.Sw.FolderGone"));
				return;
			}

			var root = FolderNode(folder);
			root.IsExpanded = true;
			_tree.Items.Add(root);
		}

		private TreeViewItem FolderNode(IEdmFolder5 folder)
		{
			// Folder nodes store the folder ID as both Id and FolderId. GetLatest relies on Id to
			// find the folder. The trailing backslash is trimmed from the local path.
			var node = new TreeViewItem { Header = new TextBlock { Text = folder.Name, FontWeight = FontWeights.SemiBold }, Tag = new PhVaultItem { Id = folder.ID, FolderId = folder.ID, Path = (folder.LocalPath ?? "").TrimEnd('\\'), IsFolder = true } };
			// The untagged placeholder child gives the node an expand arrow before its contents
			// are known.
			var dummy = new TreeViewItem { Header = L.T("Common.Loading") };
			node.Items.Add(dummy);
			node.Expanded += (s, e) =>
			{
				// bubbled events from descendant nodes must not re-fill their parents
				if (!ReferenceEquals(e.OriginalSource, node)) return;
				// A single child with a null Tag can only be the placeholder. After FillFolder
				// runs, every child has a Tag, so later expansions do not reload the folder.
				if (node.Items.Count == 1 && ((TreeViewItem)node.Items[0]).Tag == null)
					Msg.Guard(() => FillFolder(node, folder.ID));
			};
			return node;
		}

		private void FillFolder(TreeViewItem item, int folderId)
		{
			// Removes the placeholder before adding the real children. An empty folder ends up
			// with no children.
			item.Items.Clear();
			var folder = PdmVault.Folder(_vault, folderId);
			if (folder == null) return;

			// Subfolders come before files, and each group is sorted by name, ignoring case, in
			// the current culture.
			foreach (var sub in PdmFolders.SubFolders(folder).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
				item.Items.Add(FolderNode(sub));
			foreach (var file in PdmFolders.Files(folder, false).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
				item.Items.Add(FileNode(PhVault.Describe(file, folderId)));
		}

		private TreeViewItem FileNode(PhVaultItem it)
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			var kind = PhBomNode.KindOf(it.Path);
			panel.Children.Add(new Border
			{
				Background = PhUi.Brush(kind == PhFileKind.Drawing ? "Warning" : kind == PhFileKind.Assembly ? "Primary" : kind == PhFileKind.Part ? "TextMuted" : "TextSubtle"),
				CornerRadius = new CornerRadius(3),
				Width = 16,
				Height = 14,
				Margin = new Thickness(0, 0, 5, 0),
				Child = new TextBlock { Text = kind == PhFileKind.Drawing ? "D" : kind == PhFileKind.Part ? "P" : kind == PhFileKind.Assembly ? "A" : "•", Foreground = Brushes.White, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center }
			});
			panel.Children.Add(new TextBlock { Text = it.Name });
			var meta = new List<string>();
			if (!string.IsNullOrEmpty(it.State)) meta.Add(it.State);
			// With Version 5 and LocalVersion 3, this shows "v5" with a localized note for version
			// 3. A LocalVersion of 0 (no local copy) or 5 adds no note.
			if (it.Version > 0) meta.Add("v" + it.Version + (it.LocalVersion > 0 && it.LocalVersion < it.Version ? " (" + L.F("PH.Sw.LocalVer", it.LocalVersion) + ")" : ""));
			if (!string.IsNullOrEmpty(it.Revision)) meta.Add(L.T("PH.Col.Rev") + " " + it.Revision);
			// Items are joined with " · ". When state, version and revision are all missing, the
			// text is empty.
			panel.Children.Add(new TextBlock { Text = meta.Count > 0 ? "   " + string.Join(" · ", meta) : "", Foreground = PhUi.Brush("TextSubtle"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
			if (!string.IsNullOrEmpty(it.CheckedOutBy))
				panel.Children.Add(new TextBlock { Text = "   " + L.F("PH.Sw.CheckedOutBy", it.CheckedOutBy), Foreground = PhUi.Brush("Danger"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center });

			// Selected() reads the PhVaultItem back from this Tag, and the tooltip shows the full
			// path.
			return new TreeViewItem { Header = panel, Tag = it, ToolTip = it.Path };
		}

		private void SearchFiles()
		{
			if (_project == null) return;
			// A blank search restores the normal project tree.
			var needle = _fileSearch.Text.Trim();
			if (needle.Length == 0) { LoadTree(); return; }

			_tree.Items.Clear();
			// The term is wrapped in % wildcards so it can match anywhere in a name, and the
			// search is limited to the project folder.
			var hits = PhVault.Search(_vault, _project.FolderId, "%" + needle + "%", true);
			// At most 500 result rows are added, but the status reports the full count. With 812
			// hits, 500 rows are shown and 812 are reported.
			foreach (var it in hits.Take(500))
			{
				var f = PdmVault.File(_vault, it.Id);
				// Each hit is described again from the live file object. The search item is used
				// as-is when the file cannot be fetched.
				_tree.Items.Add(FileNode(f != null ? PhVault.Describe(f, it.FolderId) : it));
			}
			Status(L.F("PH.Sw.Found", hits.Count));
		}

		private PhVaultItem Selected()
		{
			var node = _tree.SelectedItem as TreeViewItem;
			return node == null ? null : node.Tag as PhVaultItem;
		}

		/// <summary>
		/// Tells the user to pick a file and returns null when nothing or a folder is selected.
		/// Callers simply stop.
		/// </summary>
		private PhVaultItem SelectedFile()
		{
			var it = Selected();
			if (it == null || it.IsFolder)
			{
				Msg.Info(L.T("PH.Sw.SelectFile"));
				return null;
			}
			return it;
		}

		/// <summary>
		/// Rebuilds the selected file node's header and tag from fresh vault data after an action.
		/// The existing node is kept, so the selection and tree position stay unchanged.
		/// </summary>
		private void RefreshSelected()
		{
			var node = _tree.SelectedItem as TreeViewItem;
			var it = node == null ? null : node.Tag as PhVaultItem;
			if (it == null || it.IsFolder) return;
			var f = PdmVault.File(_vault, it.Id);
			if (f == null) return;
			// Reloads the file object's vault state before it is described.
			f.Refresh();
			var fresh = FileNode(PhVault.Describe(f, it.FolderId));
			// Only the header and tag are copied from the throwaway node built by FileNode.
			node.Header = fresh.Header;
			node.Tag = fresh.Tag;
		}

		// ---------- file operations ----------

		private void EnsureLocal(PhVaultItem it)
		{
			// Vault files may exist even when the corresponding working file has not been created
			// yet. Fetch latest before SolidWorks tries to open the missing local path.
			if (File.Exists(it.Path) && it.LocalVersion > 0) return;
			// The fetch happens when the file is missing on disk or the local version is zero.
			var f = PdmVault.File(_vault, it.Id);
			if (f != null) PhVault.GetLatest(f, it.FolderId, true, Hwnd);
		}

		/// <summary>
		/// Reuses a document SolidWorks already has open and otherwise opens it silently. The
		/// document type comes from the file extension. A failed open throws PhException with the
		/// OpenDoc6 error code.
		/// </summary>
		private IModelDoc2 OpenDoc(string path, bool silentHidden = false)
		{
			if (App == null) throw new PhException(L.T("Sw.NoActiveDoc"));
			var open = App.GetOpenDocumentByName(path) as IModelDoc2;
			if (open != null)
			{
				// Helper documents opened silently should not change the visible active document.
				if (!silentHidden) Activate(open);
				return open;
			}
			int err = 0, warn = 0;
			var md = App.OpenDoc6(path, (int)Sofa.Sw.SwDocs.TypeFromPath(path), (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
			if (md == null) throw new PhException(L.F("Sw.OpenFailed", err));
			if (!silentHidden) Activate(md);
			return md;
		}

		private void Activate(IModelDoc2 model)
		{
			int err = 0;
			// Activation uses the document's title and discards the error code.
			App.ActivateDoc3(model.GetTitle(), false, 0, ref err);
		}

		private void OpenSelected()
		{
			var it = SelectedFile();
			if (it == null) return;
			// Non-SolidWorks files are fetched and then opened with the shell's default program
			// for their type.
			if (!Sofa.Sw.SwDocs.IsSwFile(it.Path))
			{
				EnsureLocal(it);
				System.Diagnostics.Process.Start(it.Path);
				return;
			}
			EnsureLocal(it);
			OpenDoc(it.Path);
			// Updates the node so it shows the newly fetched local version.
			RefreshSelected();
		}

		private void InsertSelected()
		{
			var it = SelectedFile();
			if (it == null) return;
			var model = App?.ActiveDoc as IModelDoc2;
			// Insertion only works when the active document is an assembly.
			if (model == null || model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY)
			{
				Msg.Info(L.T("Sw.NeedAssembly"));
				return;
			}
			var kind = PhBomNode.KindOf(it.Path);
			// Only parts and assemblies can become components, so drawings and other files are
			// refused.
			if (kind != PhFileKind.Part && kind != PhFileKind.Assembly)
			{
				Msg.Info(L.T("PH.Sw.NotComponent"));
				return;
			}
			EnsureLocal(it);
			// Insertion needs the source document open, but the assembly remains the active
			// document so the engineer keeps their command context.
			OpenDoc(it.Path, true);
			Activate(model);
			// The component is placed at the origin using its current configuration. A null result
			// means the insertion failed.
			var comp = ((IAssemblyDoc)model).AddComponent5(it.Path, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig, "", false, "", 0, 0, 0);
			if (comp == null) { Msg.Warn(L.T("PH.Sw.InsertFailed")); return; }
			model.GraphicsRedraw2();
			Status(L.F("PH.Sw.Inserted", it.Name));
		}

		private void OpenDrawing()
		{
			var it = SelectedFile();
			if (it == null) return;
			// When a drawing is selected, it is simply opened.
			if (PhBomNode.KindOf(it.Path) == PhFileKind.Drawing) { OpenSelected(); return; }

			var f = PdmVault.File(_vault, it.Id);
			string drw = null;
			int folderId = 0, fileId = 0;
			if (f != null)
			{
				var docs = PdmRefs.Drawings(f, it.FolderId);
				// prefer a drawing whose name matches the model
				var stem = Path.GetFileNameWithoutExtension(it.Path);
				// Ordering by a descending bool puts drawings named like the model first. For
				// Bracket.sldprt, Bracket.slddrw beats Assy.slddrw. Otherwise the first drawing
				// reference wins.
				var best = docs.OrderByDescending(d => string.Equals(Path.GetFileNameWithoutExtension(d.FoundPath), stem, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
				if (best != null) { drw = best.FoundPath; folderId = best.FolderID; fileId = best.FileID; }
			}
			if (drw == null)
			{
				// As a fallback, the model path with a .slddrw extension is looked up in the
				// vault.
				var candidate = Path.ChangeExtension(it.Path, ".slddrw");
				IEdmFolder5 folder;
				var cf = PhVault.FileFromPath(_vault, candidate, out folder);
				if (cf != null) { drw = candidate; folderId = folder.ID; fileId = cf.ID; }
			}
			if (drw == null) { Msg.Info(L.T("PH.Sw.NoDrawing")); return; }
			// A temporary item carries the drawing's IDs, so EnsureLocal can fetch it.
			EnsureLocal(new PhVaultItem { Id = fileId, FolderId = folderId, Path = drw });
			OpenDoc(drw);
		}

		private void CheckOut()
		{
			var it = SelectedFile();
			if (it == null) return;
			string err;
			if (!PdmFiles.CheckOut(it.Path, out err)) { Msg.Warn(L.T("PH.Sw.CheckOutFailed") + "\n" + err); return; }
			// a read-only copy of it might be open in SolidWorks — make it writable
			var open = App?.GetOpenDocumentByName(it.Path) as IModelDoc2;
			// Exceptions from the reload are swallowed, so a successful checkout still refreshes
			// the node and reports success.
			if (open != null && open.IsOpenedReadOnly())
				try { open.ReloadOrReplace(false, it.Path, true); } catch { }
			RefreshSelected();
			Status(L.F("PH.Sw.CheckedOut", it.Name));
		}

		private void CheckIn()
		{
			var it = SelectedFile();
			if (it == null) return;
			var open = App?.GetOpenDocumentByName(it.Path) as IModelDoc2;
			// GetSaveFlag is true when the open document has unsaved changes.
			if (open != null && open.GetSaveFlag())
			{
				// Vault uploads the file on disk, not an unsaved SolidWorks document. Saving is
				// therefore part of the check-in workflow and keeps history matching the model.
				var save = Msg.Ask(L.F("PH.Sw.SaveBeforeCheckIn", it.Name));
				// A null answer cancels the check-in. True saves first and stops if the save
				// fails. False checks in the file on disk as it is.
				if (save == null) return;
				string swErr;
				if (save == true && !Sofa.Sw.SwDocs.Save(open, out swErr)) { Msg.Warn(L.F("Sw.SaveFailed", swErr)); return; }
			}
			// The dialog is pre-filled with the configured default comment. A null result cancels.
			var comment = PhUi.Ask(L.T("PH.Sw.CheckIn"), L.T("PH.Sw.Comment"), _ctx?.Settings.CheckInComment ?? "");
			if (comment == null) return;
			string err;
			if (!PdmFiles.CheckIn(it.Path, comment, out err)) { Msg.Warn(L.T("PH.Sw.CheckInFailed") + "\n" + err); return; }
			RefreshSelected();
			Status(L.F("PH.Sw.CheckedIn", it.Name));
		}

		private void GetLatest()
		{
			var it = Selected();
			// Unlike the other actions, this one also accepts folders.
			if (it == null) { Msg.Info(L.T("PH.Sw.SelectFile")); return; }
			if (it.IsFolder)
			{
				// bulk: latest for every file in the folder and its subfolders, skipping
				// files checked out by the current user
				var folder = PdmVault.Folder(_vault, it.Id);
				if (folder == null) return;
				int done = 0;
				JobRunner.Run(L.T("PH.Sw.GetLatest"), job =>
				{
					var files = PdmFolders.Files(folder, true).ToList();
					job.Total = files.Count;
					foreach (var f in files)
					{
						job.Check();
						try
						{
							var pos = f.GetFirstFolderPosition();
							// Uses the first folder the file is listed in, falling back to the
							// selected folder's ID when there is no folder position.
							int fid = pos != null && !pos.IsNull ? f.GetNextFolder(pos).ID : it.Id;
							// Files checked out by the current user are skipped and reported. They
							// never reach job.Step.
							if (f.IsLocked && PdmFiles.IsCheckedOutByMe(f.GetLocalPath(fid)))
							{ job.Skip(f.Name, L.T("PH.Sw.Mine")); continue; }
							PhVault.GetLatest(f, fid, false, Hwnd);
							done++;
						}
						catch (Exception ex) { job.Error(f.Name, PhText.Error(ex)); }
						job.Step(f.Name);
					}
				});
				Status(L.F("PH.Sw.GotLatest", done));
				return;
			}
			var file = PdmVault.File(_vault, it.Id);
			if (file == null) return;
			// A single file is fetched the same way as in EnsureLocal.
			PhVault.GetLatest(file, it.FolderId, true, Hwnd);
			RefreshSelected();
			Status(L.F("PH.Sw.GotLatest", 1));
		}

		private void WhereUsed()
		{
			var it = SelectedFile();
			if (it == null) return;
			var file = PdmVault.File(_vault, it.Id);
			if (file == null) return;
			// split the vault's parents into those inside the active project and the rest
			var parents = PdmRefs.Parents(file, it.FolderId).Select(p => p.FoundPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			// With no active project, every parent counts as outside the project.
			var inProject = parents.Where(p => _project != null && PhOutputRules.IsInFolder(p, _project.FolderPath)).ToList();
			var outside = parents.Except(inProject).ToList();
			// Lists up to 30 in-project file names and 15 outside full paths, while the counts
			// show the totals.
			var msg = parents.Count == 0 ? L.T("PH.Sw.NotUsed") :
				L.F("PH.Sw.UsedIn", inProject.Count) + "\n" + string.Join("\n", inProject.Select(Path.GetFileName).Take(30))
				+ (outside.Count > 0 ? "\n\n" + L.F("PH.Sw.UsedOutside", outside.Count) + "\n" + string.Join("\n", outside.Take(15)) : "");
			Msg.Info(it.Name + "\n\n" + msg);
		}

		private void NewFile(PhFileKind kind)
		{
			if (_project == null) { Msg.Info(L.T("PH.Sw.NoActive")); return; }
			if (App == null) return;
			// Templates are filtered to the requested kind. When none are configured, one default
			// using the name pattern {Code}-{Seq:000} is added.
			var templates = _ctx.Settings.NewFileTemplates.Where(t => t.KindEnum == kind).ToList();
			if (templates.Count == 0)
				templates.Add(new PhNewFileTemplate { Name = L.T("PH.Kind." + kind), Kind = kind.ToString(), NameTemplate = "{Code}-{Seq:000}" });

			// The dialog receives ExistingStems, so it can see which names are already taken in a
			// chosen subfolder.
			var dlg = new PhNewFileDialog(_project, templates, rel => ExistingStems(rel), kind);
			if (dlg.ShowDialogOwned() != true) return;
			var tpl = dlg.SelectedTemplate;
			// An empty template path falls back to the SolidWorks default template for this kind.
			var templatePath = string.IsNullOrWhiteSpace(tpl.TemplatePath) ? DefaultTemplate(kind) : tpl.TemplatePath;
			if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
			{
				Msg.Warn(L.F("PH.Sw.TemplateMissing", templatePath));
				return;
			}

			// The subfolder is relative to the project folder and is created in the vault if
			// needed.
			var folderPath = Path.Combine(_project.FolderPath, dlg.Subfolder);
			var folder = PhPublisher.EnsureFolder(_vault, folderPath, Hwnd);
			var path = Path.Combine(folder.LocalPath ?? folderPath, dlg.FileName + Ext(kind));
			IEdmFolder5 dummy;
			// Creation is refused when the name exists on disk or only in the vault.
			if (File.Exists(path) || PhVault.FileFromPath(_vault, path, out dummy) != null)
			{
				Msg.Warn(L.F("PH.Sw.Exists", Path.GetFileName(path)));
				return;
			}

			var model = App.NewDocument(templatePath, 0, 0, 0) as IModelDoc2;
			if (model == null) { Msg.Warn(L.F("PH.Sw.NewFailed", templatePath)); return; }

			// The description property is written only when the template names a property and the
			// user entered text.
			if (!string.IsNullOrWhiteSpace(tpl.DescriptionProperty) && !string.IsNullOrWhiteSpace(dlg.Description))
				SwProps.Set(SwProps.Manager(model, PropScope.FileScope), tpl.DescriptionProperty.Trim(), dlg.Description.Trim(), (int)swCustomInfoType_e.swCustomInfoText);

			int err = 0, warn = 0;
			// The save is silent. On failure, the new document stays open but unsaved, and the
			// error code is shown.
			if (!model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
				(int)swSaveAsOptions_e.swSaveAsOptions_Silent,
				null, ref err, ref warn))
			{
				Msg.Warn(L.F("Sw.SaveFailed", err));
				return;
			}

			// A failed add to the vault only warns. The file still counts as created, and the tree
			// is reloaded.
			if (tpl.AddToVault)
			{
				try { folder.AddFile(Hwnd, path, "", 0); }
				catch (Exception ex) { Msg.Warn(L.T("PH.Sw.AddFailed") + "\n" + PhText.Error(ex)); }
			}
			Status(L.F("PH.Sw.Created", Path.GetFileName(path)));
			// Rebuilds the tree from the project root, which collapses any expanded subfolders.
			LoadTree();
		}

		/// <summary>
		/// Collects file names without extensions from disk and from the vault folder, including
		/// files never fetched locally. Duplicates may appear. Errors in either source are
		/// swallowed, so a partial list can be returned.
		/// </summary>
		private IEnumerable<string> ExistingStems(string relative)
		{
			var stems = new List<string>();
			if (_project == null) return stems;
			var disk = Path.Combine(_project.FolderPath, relative ?? "");
			try
			{
				if (Directory.Exists(disk)) stems.AddRange(Directory.GetFiles(disk).Select(Path.GetFileNameWithoutExtension));
			}
			catch { }
			try
			{
				// also files that exist only in the vault and were never extracted
				var folder = PhVault.FolderFromPath(_vault, disk);
				if (folder != null) stems.AddRange(PdmFolders.Files(folder, false).Select(f => Path.GetFileNameWithoutExtension(f.Name)));
			}
			catch { }
			return stems;
		}

		private string DefaultTemplate(PhFileKind kind)
		{
			// standard templates
			var which = kind == PhFileKind.Drawing ? swUserPreferenceStringValue_e.swDefaultTemplateDrawing : kind == PhFileKind.Assembly ? swUserPreferenceStringValue_e.swDefaultTemplateAssembly : swUserPreferenceStringValue_e.swDefaultTemplatePart;
			try { return App.GetUserPreferenceStringValue((int)which); }
			catch { return null; }
		}

		private static string Ext(PhFileKind k)
		{
			// Any kind other than drawing or assembly gets the part extension.
			switch (k) { case PhFileKind.Drawing: return ".SLDDRW"; case PhFileKind.Assembly: return ".SLDASM"; default: return ".SLDPRT"; }
		}

		// ---------- dashboard ----------

		public void OpenDashboard()
		{
			// Falls back to the vault selected in the combo when not connected, and to folder ID 0
			// when no project is active.
			var args = new PhArgs { Vault = _ctx?.VaultName ?? (_vaults.SelectedItem as PhVaultView)?.Name, FolderId = _project?.FolderId ?? 0 };
			if (!PhLauncher.Launch(_ctx?.Settings.DashboardExePath, args, typeof(PhProjectsPanel).Assembly))
				Msg.Warn(L.T("PH.Err.DashboardMissing"));
		}

		public void OpenSettings()
		{
			if (_ctx == null) { Msg.Info(L.T("PH.Sw.PressConnect")); return; }
			// Either an administrator role in the project settings or vault administrator rights
			// is enough.
			if (!_ctx.Access.IsAdmin && !PdmVault.IsAdmin(_vault)) { Msg.Warn(L.T("Pdm.AdminOnly")); return; }
			var args = new PhArgs { Vault = _ctx.VaultName, Settings = true };
			if (!PhLauncher.Launch(_ctx.Settings.DashboardExePath, args, typeof(PhProjectsPanel).Assembly))
				Msg.Warn(L.T("PH.Err.DashboardMissing"));
		}

		private void ShowBom()
		{
			if (_project == null) { Msg.Info(L.T("PH.Sw.NoActive")); return; }
			if (string.IsNullOrEmpty(_project.MainAssemblyPath)) { Msg.Info(L.T("PH.Err.NoMainAssembly")); return; }
			PhBomNode root = null;
			// The project is captured locally, so the scan uses the project that was active when
			// it started.
			var project = _project;
			JobRunner.Run(L.F("PH.Dash.Scanning", project.DisplayName), job =>
			{
				// The scanner reports each node through the job and calls job.Check as it goes.
				root = new PhBomScanner(_vault, _ctx.Settings, project, n => job.SetCurrent(n), job.Check, false).Build();
			});
			// The window opens only when the scan produced a root.
			if (root != null)
				new PhBomQuickWindow(project, root, _ctx.Settings, n => OpenPath(n)).ShowDialogOwned();
		}

		/// <summary>Open a BOM item: vault paths are fetched to local disk first so SolidWorks can load them.</summary>
		private void OpenPath(PhBomNode n)
		{
			// The BOM node's file and folder IDs let EnsureLocal fetch the file when it is missing
			// locally.
			EnsureLocal(new PhVaultItem { Id = n.FileId, FolderId = n.FolderId, Path = n.Path });
			OpenDoc(n.Path);
		}

		public void Shutdown()
		{
			// Saves the remembered vault and project choices one final time.
			_prefs.Save();
		}
	}
}
