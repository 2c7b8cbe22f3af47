/*
 * One editable field of a property profile: the property name, its input kind, allowed values, a
 * default template such as {Seq:000}, the scope it is written to, and its grid column width.
 */
using System.Collections.Generic;

namespace NorroBex.Modules.PropertyStudio
{
    /// <summary>Profildeki bir satır: özellik adı + giriş türü + değer/şablon.</summary>
    public sealed class PsField
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public string Type { get; set; } = "Text";
        public List<string> Values { get; set; } = new List<string>();
        public bool Required { get; set; }
        public bool ReadOnly { get; set; }
        public bool AllowFreeText { get; set; } = true;
        public string DefaultTemplate { get; set; } = "";   // {Seq:000}, {FileName} ...
        public string Scope { get; set; } = "File";         // File | Config

        /// <summary>
        /// Falls back to Name when Label is blank or whitespace, so every field has a caption.
        /// </summary>
        public string Display { get { return string.IsNullOrWhiteSpace(Label) ? Name : Label; } }
        public double Width { get; set; } = 140;
    }
}
