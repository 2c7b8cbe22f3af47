/*
 * WPF window that edits a PfSettings flow library. It shows a read-only grid of flows with delete,
 * up and down tools, and a second tab for the settings location. Edits change only an observable
 * copy of the flow list, and Collect copies that list back into the settings object for the
 * footer's export and apply actions. Import stores settings from a file directly and closes the
 * window without touching the copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorroBex.Modules.BomCraft;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.PackFlow
{
	/// <summary>Flow list + settings location + import/export/apply bar. This window is for
	/// listing, reordering and deleting flows.</summary>
	internal sealed class PfSettingsWindow : SofaWindow
	{
		private readonly PfSettings _s;
		/// <summary>
		/// The grid binds to this copy so removals and moves show at once, while _s.Flows stays
		/// unchanged until Collect.
		/// </summary>
		private readonly ObservableCollection<PfFlow> _flows;
		private readonly UiKit.LocationEditor _location = new UiKit.LocationEditor("NorroBex", "PackFlow");

		public PfSettingsWindow(PfSettings settings)
		{
			// A null argument gives an empty settings object.
			_s = settings ?? new PfSettings();
			if (_s.Flows == null) _s.Flows = new System.Collections.Generic.List<PfFlow>();
			Title = "PackFlow — " + L.T("Common.Settings");
			Width = 760; Height = 520; MinWidth = 600; MinHeight = 400;
			ResizeMode = ResizeMode.CanResizeWithGrip;
			_flows = new ObservableCollection<PfFlow>(_s.Flows);

			// The grid is read-only and single-select, so each toolbar action works on at most one
			// flow.
			DataGrid grid = new DataGrid { ItemsSource = _flows, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
			grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Name"), Binding = new System.Windows.Data.Binding("Name"), Width = 220 });
			grid.Columns.Add(new DataGridTextColumn { Header = L.T("PF.Designer.Steps"), Binding = new System.Windows.Data.Binding("Steps.Count"), Width = 70 });
			grid.Columns.Add(new DataGridTextColumn { Header = L.T("Common.Description"), Binding = new System.Windows.Data.Binding("Description"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

			StackPanel tb = UiKit.Toolbar(
				UiKit.Tool(L.T("Common.Delete"), () => { PfFlow f = grid.SelectedItem as PfFlow; if (f != null && Msg.Confirm(L.T("Common.ConfirmDelete"))) _flows.Remove(f); }),
				UiKit.Tool(L.T("Common.Up"), () => UiKit.Move(_flows, grid.SelectedItem as PfFlow, -1)),
				UiKit.Tool(L.T("Common.Down"), () => UiKit.Move(_flows, grid.SelectedItem as PfFlow, 1)));

			DockPanel flowsTab = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
			TextBlock help = UiKit.Help(L.T("PF.Set.FlowsHelp"));
			DockPanel.SetDock(help, Dock.Top);
			DockPanel.SetDock(tb, Dock.Top);
			flowsTab.Children.Add(help); flowsTab.Children.Add(tb); flowsTab.Children.Add(grid);
			TabControl tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
			tabs.Items.Add(new TabItem { Header = L.T("PF.Set.Flows"), Content = flowsTab });
			tabs.Items.Add(new TabItem { Header = L.T("Common.SettingsLocation"), Content = _location.Build(L.T("BC.Set.LocationHelp")) });

			// The apply action saves the location before Collect().Save() resolves the settings
			// location, then closes with a true result.
			DockPanel footer = UiKit.ProfileBar(this, "PackFlow-profile.json", () => Collect(), Import, () =>
			{
				_location.Save();
				Collect().Save();
				DialogResult = true;
			});
			DockPanel root = new DockPanel();
			// The footer is added first and docked at the bottom, so the tabs fill the remaining
			// space.
			DockPanel.SetDock(footer, Dock.Bottom);
			root.Children.Add(footer); root.Children.Add(tabs);
			Content = root;
		}

		private PfSettings Collect()
		{
			_s.Flows = _flows.ToList();
			// If the last-used flow was deleted, LastFlow moves to the first remaining flow, or to
			// empty when none remain.
			if (_s.Find(_s.LastFlow) == null) _s.LastFlow = _s.Flows.FirstOrDefault()?.Name ?? "";
			return _s;
		}

		private void Import(string path)
		{
			// Imported settings get the same null-list repair as PfSettings.Load before they are
			// saved.
			PfSettings s = Sofa.Core.Settings.SettingsStore.Import<PfSettings>(path);
			if (s.Flows == null) s.Flows = new System.Collections.Generic.List<PfFlow>();
			foreach (PfFlow f in s.Flows) if (f.Steps == null) f.Steps = new System.Collections.Generic.List<PfStep>();
			s.Save();
			Msg.Info(L.T("BC.Set.Imported"));
			DialogResult = true;
		}
	}
}
