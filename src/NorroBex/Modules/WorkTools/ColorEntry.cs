/*
 * Serializable palette data: named RGB color entries collected into an imported palette.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NorroBex.Modules.WorkTools
{
    /// Paletteki bir renk.
    public sealed class ColorEntry
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Group { get; set; } = "";
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }

        /// <summary>
        /// Formats each component as two uppercase hex digits, so 255, 128, 0 gives #FF8000;
        /// ScriptIgnore keeps it out of JavaScriptSerializer output.
        /// </summary>
        [ScriptIgnore] public string Hex { get { return "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); } }

        public override string ToString() { return string.IsNullOrEmpty(Name) ? Code : Code + " " + Name; }
    }

    /// Kullanıcının içe aktardığı palet.
    public sealed class ColorPalette
    {
        public string Name { get; set; } = "";
        public List<ColorEntry> Colors { get; set; } = new List<ColorEntry>();
    }
}
