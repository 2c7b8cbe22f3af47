/*
 * Converts between ASCII DXF text and a DxfDrawing model. DxfReader splits the file into
 * code/value pairs and walks them as a small state machine. It tracks the current section, the
 * entity being filled and an open POLYLINE, and hands each finished entity to Add, while Set maps
 * group codes onto entity fields. DxfWriter emits a fixed HEADER and TABLES block, then one record
 * per entity, and buffers everything in memory before a single file write. Numbers go through the
 * invariant culture both ways, so results do not depend on the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>
    /// ASCII DXF okuyucu: ENTITIES bölümündeki LINE, ARC, CIRCLE, LWPOLYLINE, POLYLINE/VERTEX,
    /// TEXT/MTEXT. Başka varlıklar <see cref="DxfDrawing.Ignored"/> içinde sayılır. $INSUNITS okunur.
    /// </summary>
    internal static class DxfReader
    {
        public static DxfDrawing Read(string path)
        {
            // Group code and value alternate line by line, so lines are consumed two at a time. A
            // pair whose code line is not an integer is skipped while the stride stays two, and a
            // trailing odd line is dropped.
            var lines = File.ReadAllLines(path);
            var pairs = new List<(int Code, string Value)>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
                if (int.TryParse(lines[i].Trim(), out int code)) pairs.Add((code, lines[i + 1].Trim()));

            // section holds the name of the current SECTION, cur the entity receiving group codes,
            // and poly an open POLYLINE that keeps collecting VERTEX records until SEQEND.
            var d = new DxfDrawing();
            string section = null;
            DxfEntity cur = null, poly = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                var (code, val) = pairs[i];
                if (code == 0)
                {
                    // A code 0 ends the previous entity, so it is flushed here. An open POLYLINE
                    // is excluded because it is only added at SEQEND, after its vertices.
                    if (cur != null && cur != poly) Add(d, cur);
                    cur = null;
                    // The section name comes from the code 2 pair that follows SECTION; without
                    // one the section is unnamed and its contents are skipped.
                    if (val == "SECTION") { section = i + 1 < pairs.Count && pairs[i + 1].Code == 2 ? pairs[i + 1].Value : null; continue; }
                    if (val == "ENDSEC") { section = null; continue; }
                    if (section != "ENTITIES") continue;
                    // Each VERTEX starts a (0,0) vertex on the open POLYLINE, and its 10/20/42
                    // values then overwrite that last vertex below. A VERTEX with no open POLYLINE
                    // falls to the default case and is counted as ignored.
                    if (val == "VERTEX" && poly != null) { poly.Vertices.Add(new DxfVertex(0, 0)); continue; }
                    if (val == "SEQEND") { if (poly != null) Add(d, poly); poly = null; continue; }
                    switch (val)
                    {
                        case "LINE": cur = new DxfEntity { Kind = DxfKind.Line }; break;
                        case "ARC": cur = new DxfEntity { Kind = DxfKind.Arc }; break;
                        case "CIRCLE": cur = new DxfEntity { Kind = DxfKind.Circle }; break;
                        case "TEXT": case "MTEXT": cur = new DxfEntity { Kind = DxfKind.Text }; break;
                        case "LWPOLYLINE": cur = new DxfEntity { Kind = DxfKind.Polyline, Vertices = new List<DxfVertex>() }; break;
                        case "POLYLINE": poly = cur = new DxfEntity { Kind = DxfKind.Polyline, Vertices = new List<DxfVertex>() }; break;
                        // Unsupported entity names are tallied; for example, three INSERT records
                        // give Ignored["INSERT"] = 3. Their group codes are then dropped because
                        // cur stays null.
                        default: d.Ignored[val] = d.Ignored.TryGetValue(val, out int n) ? n + 1 : 1; break;
                    }
                    continue;
                }
                // $INSUNITS takes its value from the pair right after the variable name; an
                // unparsable value leaves InsUnits at 0.
                if (section == "HEADER" && code == 9 && val == "$INSUNITS" && i + 1 < pairs.Count)
                { int.TryParse(pairs[i + 1].Value, out d.InsUnits); continue; }
                // POLYLINE'dan sonra gelen VERTEX değerleri son köşeye yazılır.
                if (cur == null && poly != null && poly.Vertices.Count > 0)
                {
                    int k = poly.Vertices.Count - 1;
                    var v = poly.Vertices[k];
                    if (code == 10) v.X = Num(val); else if (code == 20) v.Y = Num(val); else if (code == 42) v.Bulge = Num(val);
                    poly.Vertices[k] = v;
                    continue;
                }
                // While the POLYLINE header is current, only layer, color and flags are kept;
                // otherwise its 10/20 point would become a vertex in Set.
                if (cur != null && cur == poly && code != 8 && code != 62 && code != 70) continue;   // POLYLINE başlığı
                if (cur != null) Set(cur, code, val);
            }
            if (cur != null && cur != poly) Add(d, cur);
            return d;
        }

        static void Add(DxfDrawing d, DxfEntity e)
        {
            // Polylines without vertices are dropped; other kinds are added whatever fields they
            // received.
            if (e.Kind == DxfKind.Polyline && (e.Vertices == null || e.Vertices.Count == 0)) return;
            d.Entities.Add(e);
        }

        /// <summary>
        /// Codes 8, 62, 1 and 70 carry text or integers and are handled before parsing. Any other
        /// code is parsed as a double, with 0 on failure.
        /// </summary>
        static void Set(DxfEntity e, int code, string val)
        {
            switch (code)
            {
                case 8: e.Layer = val; return;
                case 62: int.TryParse(val, out e.Color); return;
                case 1: e.Text = val; return;
                // Bit 1 of flag 70 marks a closed polyline: 1 or 129 gives true, 128 gives false.
                case 70: if (e.Kind == DxfKind.Polyline) e.Closed = ((int)Num(val) & 1) != 0; return;
            }
            double x = Num(val);
            if (e.Kind == DxfKind.Polyline)
            {
                // Each code 10 opens a new vertex and 20/42 fill the latest one, so groups 10 5,
                // 20 3, 42 0.5, 10 8, 20 3 yield (5,3, bulge 0.5) and (8,3). A 20 or 42 before any
                // 10 is ignored.
                if (code == 10) e.Vertices.Add(new DxfVertex(x, 0));
                else if (code == 20 && e.Vertices.Count > 0) { var v = e.Vertices[e.Vertices.Count - 1]; v.Y = x; e.Vertices[e.Vertices.Count - 1] = v; }
                else if (code == 42 && e.Vertices.Count > 0) { var v = e.Vertices[e.Vertices.Count - 1]; v.Bulge = x; e.Vertices[e.Vertices.Count - 1] = v; }
                return;
            }
            // Arcs and circles store 10/20 as centre and 40 as radius; lines and text use the
            // first point, and text uses 40 as height.
            bool round = e.Kind == DxfKind.Arc || e.Kind == DxfKind.Circle;
            switch (code)
            {
                case 10: if (round) e.Cx = x; else e.X1 = x; break;
                case 20: if (round) e.Cy = x; else e.Y1 = x; break;
                case 11: e.X2 = x; break;
                case 21: e.Y2 = x; break;
                case 40: if (round) e.R = x; else e.Height = x; break;
                // Code 50 is rotation for text but start angle for arcs; 51 is the end angle.
                case 50: if (e.Kind == DxfKind.Text) e.Rotation = x; else e.Start = x; break;
                case 51: e.End = x; break;
            }
        }

        static double Num(string s)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }

    /// <summary>
    /// Sade ASCII DXF (R12) yazıcı. Katman renkleri ACI numarası olarak verilir; listede olmayan
    /// katman 7 (beyaz/siyah) olur. Birim: milimetre ($INSUNITS 4).
    /// </summary>
    internal static class DxfWriter
    {
        public static void Write(string path, DxfDrawing d, Dictionary<string, int> layerColors)
        {
            // Output is buffered and written with one File.WriteAllText at the end, so an
            // exception while formatting leaves an existing file untouched.
            var w = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
            // P right-aligns the group code in three columns and writes the value invariantly. Xy
            // adds the matching Y code, which is the X code plus 10 (10/20, 11/21).
            void P(int code, object v) { w.WriteLine(code.ToString().PadLeft(3)); w.WriteLine(Convert.ToString(v, CultureInfo.InvariantCulture)); }
            void Xy(int code, double x, double y) { P(code, R(x)); P(code + 10, R(y)); }

            P(0, "SECTION"); P(2, "HEADER");
            P(9, "$ACADVER"); P(1, "AC1009");
            // An InsUnits of 0 is written as 4, millimetres.
            P(9, "$INSUNITS"); P(70, d.InsUnits == 0 ? 4 : d.InsUnits);
            P(0, "ENDSEC");

            // Layers are the drawing's own plus every colored layer, de-duplicated ignoring case
            // with the first spelling kept, so the LAYER table lists each once.
            var layers = d.Layers.Concat(layerColors?.Keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            P(0, "SECTION"); P(2, "TABLES");
            // A single CONTINUOUS line type is declared because every LAYER record below refers to
            // it.
            P(0, "TABLE"); P(2, "LTYPE"); P(70, 1);
            P(0, "LTYPE"); P(2, "CONTINUOUS"); P(70, 0); P(3, "Solid line"); P(72, 65); P(73, 0); P(40, 0);
            P(0, "ENDTAB");
            P(0, "TABLE"); P(2, "LAYER"); P(70, layers.Count);
            foreach (var l in layers)
            {
                // Colors are looked up with layerColors' own key comparison; a layer missing
                // there, or a null map, gets ACI 7.
                int aci = layerColors != null && layerColors.TryGetValue(l, out int c) ? c : 7;
                P(0, "LAYER"); P(2, l); P(70, 0); P(62, aci); P(6, "CONTINUOUS");
            }
            P(0, "ENDTAB");
            P(0, "ENDSEC");

            P(0, "SECTION"); P(2, "ENTITIES");
            foreach (var e in d.Entities)
            {
                switch (e.Kind)
                {
                    case DxfKind.Line: P(0, "LINE"); Head(e, P); Xy(10, e.X1, e.Y1); Xy(11, e.X2, e.Y2); break;
                    case DxfKind.Circle: P(0, "CIRCLE"); Head(e, P); Xy(10, e.Cx, e.Cy); P(40, R(e.R)); break;
                    case DxfKind.Arc: P(0, "ARC"); Head(e, P); Xy(10, e.Cx, e.Cy); P(40, R(e.R)); P(50, R(e.Start)); P(51, R(e.End)); break;
                    case DxfKind.Text:
                        P(0, "TEXT"); Head(e, P); Xy(10, e.X1, e.Y1); P(40, R(e.Height)); P(1, e.Text ?? "");
                        // Rotation is written only when nonzero; the reader treats a missing code
                        // 50 as 0.
                        if (Math.Abs(e.Rotation) > 1e-9) P(50, R(e.Rotation));
                        break;
                    case DxfKind.Polyline:
                        if (e.Vertices == null || e.Vertices.Count == 0) break;
                        // R12 polyline form: 66 1 says vertices follow, the 10/20 point is a
                        // placeholder at the origin, and flag 70 bit 1 marks closure.
                        P(0, "POLYLINE"); Head(e, P); P(66, 1); Xy(10, 0, 0); P(70, e.Closed ? 1 : 0);
                        foreach (var v in e.Vertices)
                        {
                            P(0, "VERTEX"); P(8, e.Layer ?? "0"); Xy(10, v.X, v.Y);
                            // A near-zero bulge is left out, which gives a straight segment to the
                            // next vertex.
                            if (Math.Abs(v.Bulge) > 1e-12) P(42, R(v.Bulge));
                        }
                        P(0, "SEQEND"); P(8, e.Layer ?? "0");
                        break;
                }
            }
            P(0, "ENDSEC");
            P(0, "EOF");
            File.WriteAllText(path, w.ToString());
        }

        static void Head(DxfEntity e, Action<int, object> p)
        {
            p(8, string.IsNullOrEmpty(e.Layer) ? "0" : e.Layer);
            // Color 256 is BYLAYER, so it is omitted and the layer color applies.
            if (e.Color != 256) p(62, e.Color);
        }

        /// <summary>
        /// Writes at most six decimals with trailing zeros trimmed: 2.5 prints as 2.5, 0.1234567 as
        /// 0.123457, and 3.0 as 3.
        /// </summary>
        static string R(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
