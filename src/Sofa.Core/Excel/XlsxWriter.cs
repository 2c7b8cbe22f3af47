/*
 * Builds an .xlsx workbook with ClosedXML by appending sheets and rows. Row and column indexes
 * exposed to callers are 0-based and shifted to ClosedXML's 1-based cells inside. XlsxWriter owns
 * the workbook and its sheets, and Save runs each sheet's Finish step before writing, so
 * FreezeHeader and AutoFilter take effect only if set before Save. Each XlsxSheet tracks the next
 * row and the widest row written; these bound AutoFit and the filter range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Sofa.Core.Excel
{
    /// <summary>Row style of <see cref="XlsxSheet.AppendRow(IEnumerable{object}, XlsxStyle)"/>.</summary>
    public enum XlsxStyle
    {
        Normal = 0,
        Bold = 1,
    }

    /// <summary>A workbook built sheet by sheet, row by row; saved as .xlsx.</summary>
    public sealed class XlsxWriter
    {
        private readonly XLWorkbook _book = new XLWorkbook();
        private readonly List<XlsxSheet> _sheets = new List<XlsxSheet>();

        /// <summary>Adds a sheet; the name is cut to what Excel allows and made unique.</summary>
        public XlsxSheet AddSheet(string name)
        {
            // Characters Excel forbids in sheet names become '_', then surrounding spaces and
            // apostrophes are removed; e.g. "Q1/Q2" becomes "Q1_Q2".
            string clean = new string((name ?? "").Select(c => "[]:*?/\\".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().Trim('\'');
            // An empty result is named by position, e.g. "Sheet3" when two sheets exist.
            if (clean.Length == 0) clean = "Sheet" + (_sheets.Count + 1);
            if (clean.Length > 31) clean = clean.Substring(0, 31);
            string unique = clean;
            // Names are compared ignoring case. Suffixes count up from 2 until a name is free,
            // cutting the base so the whole stays within 31 characters; e.g. a second "Parts"
            // becomes "Parts (2)".
            for (int n = 2; _book.Worksheets.Any(w => string.Equals(w.Name, unique, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string suffix = " (" + n + ")";
                unique = (clean.Length + suffix.Length > 31 ? clean.Substring(0, 31 - suffix.Length) : clean) + suffix;
            }
            var sheet = new XlsxSheet(_book.Worksheets.Add(unique));
            _sheets.Add(sheet);
            return sheet;
        }

        public void Save(string path)
        {
            // A workbook with no sheets gets one empty sheet before saving.
            if (_sheets.Count == 0) AddSheet("Sheet1");
            foreach (XlsxSheet s in _sheets) s.Finish();
            // The target folder is created when missing; a bare file name resolves against the
            // current directory.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            _book.SaveAs(path);
        }
    }

    /// <summary>One sheet. Rows and columns are 0-based: the header (when written first) is row 0.</summary>
    public sealed class XlsxSheet
    {
        private const int MaxText = 32767;
        private readonly IXLWorksheet _ws;
        private int _next;          // next row (0-based)
        private int _columns;       // widest row so far
        /// <summary>
        /// -1 means no header has been written, and Finish then does nothing.
        /// </summary>
        private int _headerRow = -1;

        internal XlsxSheet(IXLWorksheet ws) { _ws = ws; }

        /// <summary>Keeps the header row in view when scrolling.</summary>
        public bool FreezeHeader { get; set; }

        /// <summary>Filter buttons on the header row.</summary>
        public bool AutoFilter { get; set; }

        /// <summary>Writes a bold, shaded header row.</summary>
        public void Header(params string[] titles)
        {
            // The header is simply the next row, so it is row 0 only when written first; null
            // titles write an empty row.
            _headerRow = AppendRow(titles ?? new string[0], XlsxStyle.Bold);
            // Shading and the bottom border cover at least one column, even with no titles.
            IXLRange range = _ws.Range(_headerRow + 1, 1, _headerRow + 1, Math.Max(1, titles?.Length ?? 1));
            range.Style.Fill.BackgroundColor = XLColor.FromArgb(0xE5, 0xE7, 0xEB);
            range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }

        /// <summary>Appends a row; returns its index.</summary>
        public int AppendRow(params object[] cells) => AppendRow((IEnumerable<object>)(cells ?? new object[0]), XlsxStyle.Normal);

        public int AppendRow(IEnumerable<object> cells, XlsxStyle style = default)
        {
            // row is the 0-based index returned to the caller; cells go to row + 1, with columns
            // starting at 1.
            int row = _next++, col = 0;
            foreach (object v in cells ?? Enumerable.Empty<object>())
                SetCell(_ws.Cell(row + 1, ++col), v);
            _columns = Math.Max(_columns, col);
            // Bold covers only the cells actually written in this row.
            if (style == XlsxStyle.Bold && col > 0) _ws.Range(row + 1, 1, row + 1, col).Style.Font.Bold = true;
            return row;
        }

        /// <summary>Widens each column to its content, at most <paramref name="maxWidth"/> characters.</summary>
        public void AutoFit(double maxWidth = 60)
        {
            // With nothing written there are no columns to fit.
            if (_columns == 0) return;
            foreach (IXLColumn c in _ws.Columns(1, _columns))
            {
                c.AdjustToContents();
                // Adds one character of width, capped at maxWidth.
                c.Width = Math.Min(maxWidth, c.Width + 1);
            }
        }

        /// <summary>Column width in characters.</summary>
        public void ColumnWidth(int col0, double width) => _ws.Column(col0 + 1).Width = width;

        /// <summary>Row height in points.</summary>
        public void RowHeight(int row, double height) => _ws.Row(row + 1).Height = height;

        /// <summary>Places a PNG image over a cell, <paramref name="w"/>×<paramref name="h"/> pixels.</summary>
        public void Image(int row, int col, byte[] png, int w, int h)
        {
            if (png == null || png.Length == 0) return;
            // Anchored one pixel in from the cell's corner, then sized to w by h.
            _ws.AddPicture(new MemoryStream(png)).MoveTo(_ws.Cell(row + 1, col + 1), 1, 1).WithSize(w, h);
        }

        internal void Finish()
        {
            if (_headerRow < 0) return;
            // Freezes every row down to and including the header.
            if (FreezeHeader) _ws.SheetView.FreezeRows(_headerRow + 1);
            // The filter runs from the header to the last written row, across the widest row; with
            // only a header, it covers that row alone.
            if (AutoFilter && _columns > 0) _ws.Range(_headerRow + 1, 1, Math.Max(_next, _headerRow + 1), _columns).SetAutoFilter();
        }

        private static void SetCell(IXLCell cell, object v)
        {
            switch (v)
            {
                case null: return;
                case DBNull _: return;
                // Text is cut at 32767 characters, Excel's limit for a cell.
                case string s: cell.Value = s.Length > MaxText ? s.Substring(0, MaxText) : s; return;
                case bool b: cell.Value = b; return;
                case DateTime d:
                    cell.Value = d;
                    // Values at midnight show as a date only; others also show hours and minutes.
                    cell.Style.DateFormat.Format = d.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm";
                    return;
                case byte _: case sbyte _: case short _: case ushort _: case int _: case uint _:
                case long _: case ulong _: case float _: case double _: case decimal _:
                    // Every numeric type is stored as a double, so large long, ulong and decimal
                    // values are rounded to the nearest double; NaN and infinity leave the cell
                    // blank.
                    double n = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                    if (double.IsNaN(n) || double.IsInfinity(n)) return;
                    cell.Value = n;
                    return;
                default:
                    // Any other type is written as its current-culture text, cut at the same
                    // length.
                    string t = Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? "";
                    cell.Value = t.Length > MaxText ? t.Substring(0, MaxText) : t;
                    return;
            }
        }
    }
}
