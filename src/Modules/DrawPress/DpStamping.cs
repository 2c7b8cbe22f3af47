/*
 * Holds the PDF watermark options and the QR code placement options as two mutable settings
 * objects. Their defaults come from property initializers. The watermark text and QR template
 * defaults are picked from L.IsTurkish when each instance is constructed, so each object keeps the
 * language that was active at that moment. DpPdf.Stamp and StampPage read the watermark text,
 * font, angle, colour, opacity, position, margin and page options.
 */
using Sofa.Core.Localization;

namespace NorroBex.Modules.DrawPress
{
    /// <summary>
    /// PDF filigran ayarları.
    /// </summary>
    public sealed class DpStampSettings
    {
        #region Property;

        /// <summary>
        /// DpPdf.Stamp resolves only FileName, Page and Pages itself. {Date:…} and {User} are
        /// passed to the caller's resolver. The "\n" splits the stamp into two lines, which
        /// StampPage stacks and centres.
        /// </summary>
        public string Text { get; set; } = L.IsTurkish ? "KONTROLSÜZ KOPYA\n{Date:dd.MM.yyyy} {User}" : "UNCONTROLLED COPY\n{Date:yyyy-MM-dd} {User}";
        public string FontName { get; set; } = "Arial";
        /// <summary>
        /// StampPage falls back to 36 pt when this is 0 or negative, and to Arial when FontName is
        /// blank.
        /// </summary>
        public double FontSize { get; set; } = 40;
        public bool Bold { get; set; } = true;
        /// <summary>
        /// StampPage rotates by −Angle around the block centre and skips rotation entirely when
        /// |Angle| ≤ 0.01.
        /// </summary>
        public double Angle { get; set; } = 45;
        /// <summary>
        /// ParseColor treats 0 or negative as fully opaque and clamps to 1. The default 0.25
        /// becomes alpha 64 (0.25 × 255 = 63.75, rounded).
        /// </summary>
        public double Opacity { get; set; } = 0.25;
        public string Color { get; set; } = "#C00000";
        /// <summary>
        /// Matched case-insensitively by DpPdf.Anchor. An unrecognised value falls through to the
        /// page centre.
        /// </summary>
        public string Position { get; set; } = "Center";
        public double MarginMm { get; set; } = 10;

        /// <summary>
        /// Compared in lower case by Stamp. "first" stamps only page 1 and "last" only the final
        /// page; any other value, including "All", stamps every page.
        /// </summary>
        public string Pages { get; set; } = "All";
        public string OutputMode { get; set; } = "Suffix";
        public string Suffix { get; set; } = "_stamped";
        public string Subfolder { get; set; } = "stamped";
        public string LastFolder { get; set; } = "";

        public bool Recursive { get; set; }
        #endregion
    }

    /// <summary>
    /// Teknik resim sayfalarına QR kodu yerleştirme ayarları.
    /// </summary>
    public sealed class DpQrSettings
    {
        #region Property;

        /// <summary>
        /// The default nests the {FileName} token inside the property token after "|default=". The
        /// property name follows the UI language.
        /// </summary>
        public string Template { get; set; } = L.IsTurkish ? "{Prop:Parça No|default={FileName}}" : "{Prop:PartNo|default={FileName}}";
        public string Ecc { get; set; } = "M";
        public double SizeMm { get; set; } = 20;
        public int PixelsPerModule { get; set; } = 10;

        public string Corner { get; set; } = "BottomRight";
        public double OffsetXMm { get; set; } = 10;
        public double OffsetYMm { get; set; } = 60;

        public bool AllSheets { get; set; } = true;
        public string NamePrefix { get; set; } = "DP_QR";

        public string Target { get; set; } = "ActiveDrawing";
        public string Folder { get; set; } = "";
        public bool Recursive { get; set; } = true;

        public bool SkipEmpty { get; set; } = true;
        public bool Save { get; set; } = true;
        public bool OnSheetFormat { get; set; }
        #endregion
    }
}
