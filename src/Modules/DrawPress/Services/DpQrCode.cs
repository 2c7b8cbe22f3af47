/*
 * Turns a non-empty string into PNG bytes of a QR code with QRCoder. The text is encoded as UTF-8
 * with the UTF-8 ECI mode and no BOM. The one-letter error-correction level is parsed by ParseEcc.
 */
using System;
using QRCoder;

namespace NorroBex.Modules.DrawPress
{
    /// QR kód — PNG rendering přes QRCoder.
    internal static class DpQrCode
    {
        /// PNG bajty QR kódu; velikost modulu je omezena na 1–50 px.
        public static byte[] Png(string text, int pixelsPerModule = 10, string ecc = "M")
        {
            // Null or empty text is rejected before any encoding.
            if (string.IsNullOrEmpty(text))
                throw new ArgumentException("Empty QR text");

            QRCodeGenerator.ECCLevel level = ParseEcc(ecc);
            using (QRCodeGenerator gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(text, level, forceUtf8: true, utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Utf8))
            {
                PngByteQRCode png = new PngByteQRCode(data);
                // Module size is clamped, so 0 becomes 1 and 80 becomes 50.
                int px = Math.Max(1, Math.Min(50, pixelsPerModule));
                // The quiet-zone border is drawn, which makes the image larger than the modules
                // alone.
                return png.GetGraphic(px, drawQuietZones: true);
            }
        }

        public static QRCodeGenerator.ECCLevel ParseEcc(string ecc)
        {
            // Matching ignores case and surrounding spaces, so " q " gives Q; null or any unknown
            // letter gives M.
            switch ((ecc ?? "M").Trim().ToUpperInvariant())
            {
                case "L": return QRCodeGenerator.ECCLevel.L;
                case "Q": return QRCodeGenerator.ECCLevel.Q;
                case "H": return QRCodeGenerator.ECCLevel.H;
                default: return QRCodeGenerator.ECCLevel.M;
            }
        }
    }
}
