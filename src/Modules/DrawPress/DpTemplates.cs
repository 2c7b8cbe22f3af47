/*
 * Holds settings for applying sheet formats and a drafting standard to drawings. SizeMappings
 * pairs a sheet size string with a template path. The list starts empty rather than null, so
 * callers can add to it directly, and all other defaults come from initializers.
 */
using System.Collections.Generic;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// Sayfa boyutuna göre kullanılacak şablon.
    /// </summary>
    public sealed class DpSizeTemplate
    {
        /// <summary>
        /// Defaults to the literal "*", with an empty Path.
        /// </summary>
        public string Size { get; set; } = "*";
        public string Path { get; set; } = "";
    }

    public sealed class DpTemplateSettings
    {
        #region Property;

        public string Target { get; set; } = "AssemblyDrawings";
        public string Folder { get; set; } = "";
        public bool Recursive { get; set; } = true;

        public bool ReplaceFormat { get; set; } = true;
        public string DefaultFormat { get; set; } = "";

        /// <summary>
        /// A fresh list is created per instance, so two settings objects never share mappings.
        /// </summary>
        public List<DpSizeTemplate> SizeMappings { get; set; } = new List<DpSizeTemplate>();

        public string DraftingStandard { get; set; } = "";

        public bool LoadStandard { get; set; }
        public bool RemoveModifiedNotes { get; set; }
        public bool ReloadOnly { get; set; }
        public bool Save { get; set; } = true;
        #endregion
    }
}
