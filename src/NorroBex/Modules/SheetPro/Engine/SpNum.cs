/*
 * Formats numbers for display with a chosen decimal separator, and parses typed numbers written
 * with either separator convention and an optional trailing unit.
 */
using System;
using System.Globalization;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>Sayı okuma/yazma: ayarlardaki ondalık ayırıcı ile yazar, hem ‘,’ hem ‘.’ okur.</summary>
    internal static class SpNum
    {
        /// <summary>En çok <paramref name="decimals"/> basamak; sondaki sıfırlar atılır ("2", "1.5").</summary>
        public static string Format(double v, int decimals, string sep = ".")
        {
            // Decimals are clamped to 0–10; Format(1.50, 2, ",") gives "1,5".
            string s = Math.Round(v, Math.Max(0, Math.Min(10, decimals)))
                .ToString("0." + new string('#', Math.Max(0, Math.Min(10, decimals))), CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(sep) || sep == "." ? s : s.Replace(".", sep);
        }

        /// <summary>"1,5", "1.5", "1.234,5", "1,234.5", "1250 mm" gibi metinler; sondaki birim atılır.</summary>
        public static bool TryParse(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim().Replace(" ", "").Replace("\u00A0", "");
            // Only a leading sign, digits, dots and commas are kept, so "1250 mm" becomes "1250";
            // text before the number leaves nothing, and parsing fails.
            int end = 0;
            while (end < s.Length && (char.IsDigit(s[end]) || s[end] == '.' || s[end] == ',' || (end == 0 && (s[end] == '-' || s[end] == '+')))) end++;
            s = s.Substring(0, end);
            int lastComma = s.LastIndexOf(','), lastDot = s.LastIndexOf('.');
            // With both separators the later one is the decimal point, so "1.234,5" and "1,234.5"
            // both give 1234.5. A lone comma is decimal, so "1,234" gives 1.234.
            if (lastComma >= 0 && lastDot >= 0)
                s = lastComma > lastDot ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            else if (lastComma >= 0)
                s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Okunamayan metin 0 verir.</summary>
        public static double Parse(string s) => TryParse(s, out double v) ? v : 0;
    }
}
