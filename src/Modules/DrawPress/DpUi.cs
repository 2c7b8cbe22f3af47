/*
 * Builds FormDialog fields with localized labels. Combo stores each field's key and label pairs in
 * a static map keyed by field key, and ComboKey later maps the dialog's chosen label back to its
 * option key through that map. Combo must therefore run for a field before ComboKey reads it, and
 * a later Combo with the same field key replaces the earlier list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace NorroBex.Modules.DrawPress
{
    // Form field helpers. A FormDialog combo hands back the LABEL the user sees; these remember the option
    // keys, so the UI can speak in words and the caller still gets the key back.
    internal static class DpUi
    {
        static readonly Dictionary<string, List<(string key, string label)>> _combos = new Dictionary<string, List<(string, string)>>();

        public static FormField Combo(string fieldKey, string labelKey, string optionPrefix, string value, params string[] keys)
        {
            // An option with no translation under optionPrefix + key shows the raw key as its
            // label.
            var opts = keys.Select(k => (key: k, text: L.Has(optionPrefix + k) ? L.T(optionPrefix + k) : k)).ToList();
            _combos[fieldKey] = opts;
            // Example: value "indented" matches key "Indented" case-insensitively; if nothing
            // matches, the first option is preselected.
            var pick = opts.FirstOrDefault(i => string.Equals(i.key, value, StringComparison.OrdinalIgnoreCase));
            return new FormField { Key = fieldKey, Label = L.T(labelKey), Kind = FieldKind.Combo,
                Options = opts.Select(i => i.text).ToList(), Value = pick.text ?? opts[0].text };
        }

        public static string ComboKey(FormDialog f, string fieldKey)
        {
            var label = f[fieldKey];
            List<(string key, string label)> opts;
            // A field never registered by Combo returns the label itself; an unknown label falls
            // back to the first option's key.
            if (!_combos.TryGetValue(fieldKey, out opts)) return label;
            return opts.FirstOrDefault(i => i.label == label).key ?? opts.FirstOrDefault().key;
        }

        public static FormField Number(string key, string labelKey, double value, string hint = null)
        {
            // Invariant culture keeps the decimal point independent of the user's locale.
            return new FormField { Key = key, Label = L.T(labelKey), Kind = FieldKind.Number,
                Value = value.ToString(System.Globalization.CultureInfo.InvariantCulture), Hint = hint };
        }

        public static FormField Check(string key, string labelKey, bool value)
        {
            return new FormField { Key = key, Label = L.T(labelKey), Kind = FieldKind.Check, Checked = value };
        }

        public const string SheetFormatFilter = "Sheet format (*.slddrt)|*.slddrt";
        public const string StandardFilter = "Drafting standard (*.sldstd)|*.sldstd";
        public const string DrawingTemplateFilter = "Drawing template (*.drwdot)|*.drwdot";
        public const string BomTemplateFilter = "BOM template (*.sldbomtbt)|*.sldbomtbt";
    }
}
