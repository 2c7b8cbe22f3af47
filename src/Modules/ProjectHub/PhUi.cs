/*
 * Helpers for the ProjectHub task pane: theme brush and style lookups, buttons whose clicks run
 * through Msg.Guard, a one-line text prompt, and per-user preferences loaded from and saved to the
 * "ProjectHubSw" settings under NorroBex.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sofa.Core.Settings;
using Sofa.Core.UI;

namespace NorroBex.Modules.ProjectHub
{
    /// <summary>Small building blocks of the ProjectHub task pane.</summary>
    internal static class PhUi
    {
        public static Brush Brush(string key)
        {
            // A missing key, or a theme value that is not a Brush, falls back to black.
            return SofaWindow.Theme[key] as Brush ?? Brushes.Black;
        }

        public static Style Style(string key)
        {
            // Gives null when the key is missing or holds no Style.
            return SofaWindow.Theme[key] as Style;
        }

        public static Button Button(string text, Action click, string style = null)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
            // Without a style key the button keeps its default look.
            if (style != null) b.Style = Style(style);
            b.Click += (s, e) => Msg.Guard(click);
            return b;
        }

        public static Button Tool(string text, Action click)
        {
            return Button(text, click, "ToolButton");
        }

        /// <summary>One line of text; null when cancelled.</summary>
        public static string Ask(string title, string prompt, string initial)
        {
            return FormDialog.Input(title, prompt, initial ?? "");
        }
    }

    /// <summary>Per-user preferences of the task pane: last vault and the active project per vault.</summary>
    internal sealed class PhSwPrefs
    {
        private const string SettingsName = "ProjectHubSw";

        public string LastVault { get; set; }
        public Dictionary<string, int> ActiveProjects { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static PhSwPrefs Load()
        {
            PhSwPrefs p = null;
            // Any load error is swallowed, and the preferences fall back to defaults.
            try { p = SettingsStore.Load<PhSwPrefs>(SettingsLocation.Resolve("NorroBex"), SettingsName); } catch { }
            p = p ?? new PhSwPrefs();
            // The dictionary is rebuilt with an OrdinalIgnoreCase comparer so vault keys that
            // differ only in case match; a null dictionary becomes empty.
            p.ActiveProjects = new Dictionary<string, int>(p.ActiveProjects ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
            return p;
        }

        public void Save()
        {
            // Save errors are swallowed, and the preferences are then simply not stored.
            try { SettingsStore.Save(SettingsLocation.Resolve("NorroBex"), SettingsName, this); } catch { }
        }
    }
}
