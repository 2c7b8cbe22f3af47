/*
 * Sheet geometry for drawing layout, with sizes in millimetres and the origin at the bottom left.
 * DpGeometry places a box in a sheet corner, names a sheet size against the ISO A series, picks a
 * template path for that size name, and parses and chooses scales. DpViewLayout.Compute picks a
 * scale through PickScale, whose list ParseScales can supply, to fit front, top, side and
 * isometric views into the sheet area left after margins and reserved strips. It returns the
 * views' centres. DpMergeDoc and DpGroup only hold data, and a group collects its documents in
 * Docs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorroBex.Modules.DrawPress
{
    /// Geometrie listu: rohy, velikost, šablony a měřítka.
    internal static class DpGeometry
    {
        /// <summary>
        /// Each entry lists the short edge first; SizeKey handles orientation.
        /// </summary>
        static readonly (string Name, double W, double H)[] IsoA =
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594),
            ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210)
        };

        // ------------------------------------------------------------ roh

        /// Levý spodní roh boxu pro daný roh listu (Left-bottom paper origin).
        public static (double X, double Y) CornerOrigin(string corner,
            double sheetW, double sheetH, double offX, double offY, double size)
        {
            // Null or any unrecognised corner falls to bottom-right. For example, with sheetW 420,
            // offX 10 and size 50, the box starts at X = 360.
            switch ((corner ?? "BottomRight").ToLowerInvariant())
            {
                case "topleft": return (offX, sheetH - offY - size);
                case "topright": return (sheetW - offX - size, sheetH - offY - size);
                case "bottomleft": return (offX, offY);
                default: return (sheetW - offX - size, offY);
            }
        }

        // ------------------------------------------------------------ velikost

        /// "A4", "A3V" … Jiné velikosti: "{W}x{H}".
        public static string SizeKey(double widthMm, double heightMm, double tolerance = 2.0)
        {
            // Edges are compared sorted, so orientation does not matter. 420x297 matches A3 and
            // gives "A3", 297x420 gives "A3V", and 300x500 gives "300x500".
            double shortE = Math.Min(widthMm, heightMm);
            double longE = Math.Max(widthMm, heightMm);
            foreach (var a in IsoA)
            {
                if (Math.Abs(a.W - shortE) <= tolerance && Math.Abs(a.H - longE) <= tolerance)
                    return a.Name + (heightMm > widthMm ? "V" : "");
            }
            return Math.Round(widthMm).ToString(CultureInfo.InvariantCulture)
                 + "x" + Math.Round(heightMm).ToString(CultureInfo.InvariantCulture);
        }

        public static string PickTemplate(IEnumerable<DpSizeTemplate> map, string sizeKey, string fallback)
        {
            // Entries with a blank Path are dropped; Size is compared trimmed and
            // case-insensitively.
            var list = (map ?? Enumerable.Empty<DpSizeTemplate>()).Where(m => !string.IsNullOrWhiteSpace(m.Path)).ToList();
            DpSizeTemplate find(string k) => list.FirstOrDefault(m =>
                string.Equals((m.Size ?? "").Trim(), k, StringComparison.OrdinalIgnoreCase));

            // Lookup order is the exact key, then the key without a trailing V (so "A3V" can use
            // an "A3" entry), then "*", then a non-blank fallback, else null.
            var hit = find(sizeKey);
            if (hit == null && sizeKey.EndsWith("V", StringComparison.OrdinalIgnoreCase))
                hit = find(sizeKey.Substring(0, sizeKey.Length - 1));
            if (hit == null)
                hit = find("*");
            return hit?.Path ?? (string.IsNullOrWhiteSpace(fallback) ? null : fallback);
        }

        // ------------------------------------------------------------ měřítka

        /// Scales list sorted descending, parsed from "1:1;1:2;1:5;1:10".
        public static List<(double Num, double Den)> ParseScales(string s)
        {
            var list = new List<(double Num, double Den)>();
            // Entries can be separated by semicolons, commas or newlines. Entries that are not
            // "a:b" with two positive numbers are skipped silently.
            foreach (string part in DpNaming.SplitList(s, ";,\n"))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 &&
                    double.TryParse(kv[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) &&
                    double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) &&
                    n > 0 && d > 0)
                {
                    list.Add((n, d));
                }
            }
            // When nothing valid parses, the defaults 1:1, 1:2, 1:5 and 1:10 are used.
            if (list.Count == 0)
                list.AddRange(new[] { (1.0, 1.0), (1.0, 2.0), (1.0, 5.0), (1.0, 10.0) });
            // The list is sorted largest ratio first; PickScale relies on this order.
            return list.OrderByDescending(x => x.Num / x.Den).ToList();
        }

        /// První (největší) měřítko, které vejde do `maxScale`; jinak to nejmenší.
        public static (double Num, double Den) PickScale(IList<(double Num, double Den)> scales, double maxScale)
        {
            // Returns the first scale whose ratio does not exceed maxScale, with 1e-9 slack for
            // rounding. For example, with the default list and maxScale 0.3 this gives 1:5; if
            // none fits, the last and smallest scale is returned.
            foreach (var s in scales)
                if (s.Num / s.Den <= maxScale + 1e-9)
                    return s;
            return scales[scales.Count - 1];
        }
    }

    /// Rozvržení pohledů na listu včetně volby měřítka.
    internal sealed class DpViewLayout
    {
        /// <summary>
        /// View centres on the sheet; any view that is not present stays at (0,0).
        /// </summary>
        public (double X, double Y) Front, Top, Side, Iso;
        public double ScaleNum = 1;
        public double ScaleDen = 1;

        public double Scale => ScaleNum / ScaleDen;

        /// Compute from sheet dimensions, reserves, and gap.
        public static DpViewLayout Compute(
            double sheetW, double sheetH, double margin, double reserveBottom, double reserveRight, double gap,
            (double W, double H) front, (double W, double H)? top, (double W, double H)? side, (double W, double H)? iso,
            bool firstAngle,
            IList<(double Num, double Den)> scales, bool autoScale, (double Num, double Den) currentScale)
        {
            // The usable area after margins and reserved strips, floored at 1e-6 so it never
            // reaches zero or goes negative.
            double avW = Math.Max(1e-6, sheetW - 2 * margin - reserveRight);
            double avH = Math.Max(1e-6, sheetH - 2 * margin - reserveBottom);

            // The front column holds front and top, the side view sits right of front, and iso
            // sits right of side. The height is the front row plus top, or iso's height if that is
            // larger.
            double frontColW = Math.Max(front.W, top?.W ?? 0);
            double sideW = side?.W ?? 0;
            double isoW = iso?.W ?? 0;
            double frontRowH = Math.Max(front.H, side?.H ?? 0);
            double topH = top?.H ?? 0;
            double isoH = iso?.H ?? 0;
            double totalW = frontColW + sideW + isoW;
            double maxH = Math.Max(frontRowH + topH, isoH);
            int gapsH = (side != null ? 1 : 0) + (iso != null ? 1 : 0);
            int gapsV = top != null ? 1 : 0;

            var l = new DpViewLayout();
            if (autoScale && scales != null && scales.Count > 0 && totalW > 0 && maxH > 0)
            {
                // The largest ratio that fits both directions after the gaps. For example, with
                // avW 380, one horizontal gap of 20 and totalW 720, the width ratio is 0.5; with
                // avH 250 and maxH 300 the height ratio is 0.767. The minimum, 0.5, picks 1:2.
                double maxRatio = Math.Min((avW - gapsH * gap) / totalW, (avH - gapsV * gap) / maxH);
                var s = DpGeometry.PickScale(scales, maxRatio);
                l.ScaleNum = s.Num;
                l.ScaleDen = s.Den;
            }
            else
            {
                // With auto-scale off or no usable scales, the caller's current scale is kept.
                l.ScaleNum = currentScale.Num;
                l.ScaleDen = currentScale.Den;
            }

            double sc = l.Scale;
            double dW = sc * totalW + gapsH * gap;
            // The vertical gap is counted only when the front-plus-top stack is at least as tall
            // as iso.
            double dH = sc * maxH + (top != null && frontRowH + topH >= isoH ? gapsV * gap : 0);

            // The block is centred in the usable area; if it is larger than that area, it is
            // pinned to the margin instead.
            double x0 = margin + Math.Max(0, (avW - dW) / 2);
            double drawY0 = margin + reserveBottom + Math.Max(0, (avH - dH) / 2);

            double fy;
            double topY = 0;
            if (top == null)
            {
                // Without a top view, the front row is centred vertically in the block.
                fy = drawY0 + Math.Max(sc * frontRowH, dH) / 2;
            }
            else if (firstAngle) // dole
            {
                // With Y growing upward, first-angle places top below front and third-angle places
                // it above.
                topY = drawY0 + sc * topH / 2;
                fy = drawY0 + sc * topH + gap + sc * frontRowH / 2;
            }
            else // nahoře
            {
                fy = drawY0 + sc * frontRowH / 2;
                topY = drawY0 + sc * frontRowH + gap + sc * topH / 2;
            }

            // Front and top share the front column's centre X.
            double fx = x0 + sc * frontColW / 2;
            l.Front = (fx, fy);
            if (top.HasValue)
                l.Top = (fx, topY);

            // col tracks the right edge of the views placed so far.
            double col = x0 + sc * frontColW;
            if (side.HasValue)
            {
                l.Side = (col + gap + sc * sideW / 2, fy);
                col += gap + sc * sideW;
            }

            if (iso != null)
            {
                // Iso is aligned to the top of the block, so its centre sits half its scaled
                // height below the block's top.
                l.Iso = (col + gap + sc * isoW / 2,
                    drawY0 + dH - sc * isoH / 2);
            }
            return l;
        }
    }

    /// Výkres zařazený do slučování.
    internal sealed class DpMergeDoc
    {
        public string DrawingPath, ModelPath, FileName;
        public string LevelNo, GroupValue, OrderValue, Title;
        public string PdfPath;
        public DpNameContext Context;
        public int Sequence;
        /// <summary>
        /// Always initialised and never reassigned, so callers can add to it without a null check.
        /// </summary>
        public readonly List<string> Missing = new List<string>();
    }

    internal sealed class DpGroup
    {
        public string Name;
        public double Order;
        public string FileTemplate;
        public bool IsOther, IsCombined;
        public readonly List<DpMergeDoc> Docs = new List<DpMergeDoc>();
        /// <summary>
        /// Shows the name and the document count, for example "Parts (3)".
        /// </summary>
        public override string ToString() => Name + " (" + Docs.Count + ")";
    }
}
