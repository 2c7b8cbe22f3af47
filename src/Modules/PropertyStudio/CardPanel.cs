/*
 * Builds a WPF panel with one editor for each card field of the current profile, for the active
 * SolidWorks document, then reads those fields from the document's custom properties and writes
 * changes back. Reload picks up the active document, fills the configuration combo and creates the
 * editors, recording each in _editors by field. LoadValues then reads every property in the scope
 * that ScopeFor chooses. FillDefaults changes only the editors. Write checks required fields and
 * read-only state first, then stores only the values that differ from the stored raw text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using Sofa.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>Aktif belgenin kart alanları profilden kurulur; boş alanlar
    /// varsayılan şablonlardan doldurulabilir, gerekli boşlar uyarılır; yazım
    /// özellik tipini alanın tipine göre seçer.</summary>
    internal sealed class CardPanel : UserControl
    {
        /// <summary>
        /// Invoked on every Reload, so a profile edited elsewhere takes effect the next time the
        /// panel reloads.
        /// </summary>
        private readonly Func<PsProfile> _profile;
        private readonly Action _openStudio;
        private IModelDoc2 _model;
        private readonly StackPanel _fields = new StackPanel();
        private readonly TextBlock _title = new TextBlock
            { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly ComboBox _config = new ComboBox { Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBlock _status = new TextBlock
            { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontSize = 11 };
        /// <summary>
        /// LoadValues, FillDefaults and Write all iterate this map, so it decides which fields are
        /// read and written; Reload clears and rebuilds it.
        /// </summary>
        private readonly Dictionary<PsField, Control> _editors = new Dictionary<PsField, Control>();
        /// <summary>
        /// Set while Reload repopulates the configuration combo so SelectionChanged does not run
        /// LoadValues against the old editors; Reload calls LoadValues itself once the new editors
        /// exist.
        /// </summary>
        private bool _loading;

        public CardPanel(Func<PsProfile> profile, Action openStudio)
        {
            _profile = profile;
            _openStudio = openStudio;
            var root = new DockPanel { Margin = new Thickness(10) };
            var head = new StackPanel();
            head.Children.Add(_title);
            head.Children.Add(_config);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var bar = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var write = new Button { Content = L.T("PS.Card.Write"),
                Style = (Style)Sofa.Core.UI.SofaWindow.Theme["PrimaryButton"], Margin = new Thickness(0, 0, 6, 6) };
            write.Click += (s, e) => Msg.Guard(Write);
            var fill = new Button { Content = L.T("PS.FillDefaults"), Margin = new Thickness(0, 0, 6, 6) };
            fill.Click += (s, e) => Msg.Guard(FillDefaults);
            var refresh = new Button { Content = L.T("Common.Refresh"), Margin = new Thickness(0, 0, 6, 6) };
            // Refresh re-reads the active document and rebuilds everything, discarding unsaved
            // editor contents.
            refresh.Click += (s, e) => Reload();
            var studio = new Button { Content = L.T("PS.Card.OpenStudio"), Margin = new Thickness(0, 0, 6, 6) };
            studio.Click += (s, e) => _openStudio();
            bar.Children.Add(write);
            bar.Children.Add(fill);
            bar.Children.Add(refresh);
            bar.Children.Add(studio);
            var bottom = new StackPanel();
            bottom.Children.Add(bar);
            bottom.Children.Add(_status);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            root.Children.Add(new ScrollViewer
            {
                Content = _fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 10, 0, 0)
            });
            Content = root;

            // A configuration change only reloads values, because config-scoped fields read their
            // scope from the selected item at read time.
            _config.SelectionChanged += (s, e) => { if (!_loading) LoadValues(); };
            Reload();
        }

        public void Reload()
        {
            // Null when there is no application, no active document or the document is not an
            // IModelDoc2; every other method returns early in that case.
            _model = Sofa.Sw.SwDocs.App?.ActiveDoc as IModelDoc2;
            _fields.Children.Clear();
            _editors.Clear();
            _status.Text = "";
            if (_model == null)
            {
                _title.Text = L.T("Sw.NoActiveDoc");
                _config.Visibility = Visibility.Collapsed;
                return;
            }
            // An unsaved document has an empty path, so the title is used instead.
            _title.Text = Path.GetFileName(_model.GetPathName()) is string fn && fn.Length > 0
                ? fn : _model.GetTitle();
            var profile = _profile();
            _loading = true;
            _config.Items.Clear();
            var names = Sofa.Sw.SwDocs.ConfigurationNames(_model);
            // The combo is shown only when the document has configurations and at least one field
            // is not file-scoped.
            var hasConfigFields = profile.CardFields.Any(f => f.Scope != "File");
            _config.Visibility = names.Length > 0 && hasConfigFields ? Visibility.Visible : Visibility.Collapsed;
            foreach (var c in names) _config.Items.Add(c);
            // Selecting the active configuration happens while _loading is true, so it does not
            // trigger a second LoadValues.
            _config.SelectedItem = Sofa.Sw.SwDocs.ActiveConfigurationName(_model);
            _loading = false;

            foreach (var f in profile.CardFields)
            {
                // Drawings skip Config-scoped fields; any other non-File scope is still shown and
                // is mapped to file scope by ScopeFor.
                if (_model.GetType() == (int)swDocumentTypes_e.swDocDRAWING && f.Scope == "Config") continue;
                var label = new TextBlock
                {
                    Text = f.Display + (f.Required ? " *" : ""),
                    Foreground = (Brush)Sofa.Core.UI.SofaWindow.Theme["TextMuted"],
                    Margin = new Thickness(0, 8, 0, 3)
                };
                if (f.Scope == "Config") label.Text += "  (" + L.T("PS.Card.ConfigField") + ")";
                _fields.Children.Add(label);
                var ed = CreateEditor(f);
                _editors[f] = ed;
                _fields.Children.Add(ed);
            }
            // The hint appears only for an empty field list; a drawing whose fields are all
            // Config-scoped shows an empty area instead.
            if (profile.CardFields.Count == 0)
                _fields.Children.Add(new TextBlock
                    { Text = L.T("PS.Card.NoFields"), TextWrapping = TextWrapping.Wrap });
            LoadValues();
        }

        /// <summary>
        /// Number and any unrecognised type fall to a plain TextBox; ReadOnly becomes IsReadOnly on
        /// text and combo editors and disables checkboxes and date pickers.
        /// </summary>
        private static Control CreateEditor(PsField f)
        {
            switch (f.Type)
            {
                case "List":
                    return new ComboBox { ItemsSource = f.Values, IsEditable = f.AllowFreeText, IsReadOnly = f.ReadOnly };
                case "YesNo":
                    return new CheckBox { Content = f.Display, IsEnabled = !f.ReadOnly };
                case "Date":
                    return new DatePicker { IsEnabled = !f.ReadOnly, SelectedDateFormat = DatePickerFormat.Short };
                case "Multiline":
                    return new TextBox
                    {
                        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60,
                        IsReadOnly = f.ReadOnly, VerticalContentAlignment = VerticalAlignment.Top
                    };
                default:
                    return new TextBox { IsReadOnly = f.ReadOnly };
            }
        }

        /// <summary>
        /// On a drawing every field uses file properties; otherwise the selected configuration is
        /// used, falling back to file scope when nothing is selected, as with a document that has
        /// no configurations.
        /// </summary>
        private PropScope ScopeFor(PsField f)
        {
            if (f.Scope == "File" || _model.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
                return PropScope.FileScope;
            return _config.SelectedItem != null ? PropScope.Config((string)_config.SelectedItem)
                : PropScope.FileScope;
        }

        private void LoadValues()
        {
            if (_model == null) return;
            foreach (var kv in _editors)
            {
                // The editor gets the raw stored text, and the evaluated value appears as a
                // tooltip only when it differs from the raw text.
                var v = SwProps.Get(SwProps.Manager(_model, ScopeFor(kv.Key)), kv.Key.Name);
                SetEditor(kv.Value, v?.Raw ?? "");
                kv.Value.ToolTip = v != null && v.Resolved != v.Raw ? v.Resolved : null;
            }
        }

        private static void SetEditor(Control c, string value)
        {
            switch (c)
            {
                // Tag keeps the raw value so a non-editable combo whose stored text is not in its
                // list still returns it from GetEditor.
                case ComboBox cb:
                    cb.Text = value;
                    if (!cb.IsEditable) cb.SelectedItem = value;
                    cb.Tag = value;
                    break;
                case CheckBox chk: chk.IsChecked = IsYes(value); break;
                case DatePicker dp:
                    // Parsed with the UI culture; text that does not parse stays visible as the
                    // picker's text instead of being lost.
                    dp.SelectedDate = DateTime.TryParse(value, Sofa.Core.Localization.L.Culture,
                        System.Globalization.DateTimeStyles.None, out var d) ? d : (DateTime?)null;
                    if (dp.SelectedDate == null) dp.Text = value;
                    break;
                case TextBox tb: tb.Text = value; break;
            }
        }

        private static string GetEditor(Control c)
        {
            switch (c)
            {
                // A non-editable combo with no selection falls back to the raw value kept in Tag.
                case ComboBox cb: return cb.IsEditable ? cb.Text : (cb.SelectedItem as string ?? cb.Tag as string ?? "");
                // An unchecked box yields the No text, never an empty string, so checkboxes always
                // pass the required check and FillDefaults never fills them.
                case CheckBox chk: return chk.IsChecked == true ? L.T("Common.Yes") : L.T("Common.No");
                case DatePicker dp: return dp.SelectedDate?.ToString("d", L.Culture) ?? dp.Text ?? "";
                case TextBox tb: return tb.Text;
                default: return "";
            }
        }

        private static bool IsYes(string v)
        {
            var s = (v ?? "").Trim().ToLowerInvariant();
            // Trimmed and case-insensitive, so " Evet " and "Y" give true, while empty or any
            // other text gives false.
            return s is "yes" || s is "evet" || s is "1" || s is "true" || s is "e" || s is "y";
        }

        /// <summary>Boş alanları varsayılan şablonlarından doldurur.</summary>
        private void FillDefaults()
        {
            // Only editor contents change here; nothing reaches the document until Write runs.
            if (_model == null) return;
            var file = new PsFile { Path = _model.GetPathName() };
            foreach (var kv in _editors)
            {
                if (string.IsNullOrWhiteSpace(kv.Key.DefaultTemplate)) continue;
                // Fields that already hold a value are left alone, so defaults never overwrite
                // user input.
                if (!string.IsNullOrWhiteSpace(GetEditor(kv.Value))) continue;
                var scope = ScopeFor(kv.Key);
                // A name in the template resolves first to the current editor text of the field
                // with that name, and otherwise to the stored raw property in the same scope.
                SetEditor(kv.Value, PsEngine.Render(kv.Key.DefaultTemplate, file, scope,
                    n => _editors.FirstOrDefault(e => e.Key.Name == n).Value is Control other
                        ? GetEditor(other) : SwProps.Get(SwProps.Manager(_model, scope), n)?.Raw, 1));
            }
        }

        private void Write()
        {
            if (_model == null) return;
            // All required fields are checked before anything is written, so one empty required
            // field blocks the whole write and the message lists every missing display name.
            var missing = _editors.Where(kv => kv.Key.Required && string.IsNullOrWhiteSpace(GetEditor(kv.Value)))
                                  .Select(kv => kv.Key.Display).ToList();
            if (missing.Count > 0)
            {
                _status.Foreground = (Brush)Sofa.Core.UI.SofaWindow.Theme["Danger"];
                _status.Text = L.F("PS.Card.Missing", string.Join(", ", missing));
                return;
            }
            if (Sofa.Sw.SwDocs.IsReadOnly(_model))
            {
                _status.Foreground = (Brush)Sofa.Core.UI.SofaWindow.Theme["Warning"];
                _status.Text = L.T("Sw.ReadOnly");
                return;
            }
            int written = 0;
            foreach (var kv in _editors)
            {
                if (kv.Key.ReadOnly) continue;
                var scope = ScopeFor(kv.Key);
                var mgr = SwProps.Manager(_model, scope);
                var current = SwProps.Get(mgr, kv.Key.Name)?.Raw ?? "";
                var value = GetEditor(kv.Value);
                // Only changed values are written; a missing property with an empty editor
                // compares "" to "" and is skipped.
                if (current == value) continue;
                // Only Date, Number and YesNo keep their own type; every other field type is
                // written as Text.
                var type = kv.Key.Type == "Date" ? "Date" : kv.Key.Type == "Number" ? "Number"
                    : kv.Key.Type == "YesNo" ? "YesNo" : "Text";
                // A type is passed only when the property does not exist yet; for an existing
                // property null is passed.
                if (SwProps.Set(mgr, kv.Key.Name, value,
                        SwProps.Get(mgr, kv.Key.Name) != null ? null : (int?)SwProps.TypeFromName(type)))
                    written++;
            }
            // The document is marked dirty only if at least one Set succeeded, yet the success
            // message is shown even when the count is zero.
            if (written > 0) _model.SetSaveFlag();
            _status.Foreground = (Brush)Sofa.Core.UI.SofaWindow.Theme["Success"];
            _status.Text = L.F("PS.Card.Written", written);
        }
    }
}
