/*
 * Holds a DXF-style drawing as a flat list of entities (lines, circles, arcs, bulged polylines and
 * text) and computes geometry on it: bounding boxes, path lengths, tessellation into straight
 * segments, and scale, rotate and translate transforms. DxfDrawing hands per-entity work to the
 * static DxfGeom methods, and its transform methods build a new drawing from transformed copies of
 * each entity. Angles are in degrees, counter-clockwise, and an arc runs from Start to End
 * counter-clockwise as measured by Sweep. A non-uniform scale turns arcs and bulged polylines into
 * tessellated straight-segment polylines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorroBex.Modules.SheetPro.Engine
{
    /// <summary>
    /// A polyline vertex whose Bulge shapes the segment from this vertex to the next; zero means a
    /// straight segment.
    /// </summary>
    internal struct DxfVertex
{
    public double X;
    public double Y;
    /// <summary>
    /// A positive bulge gives an arc running counter-clockwise from this vertex to the next, and a
    /// negative one runs clockwise.
    /// </summary>
    public double Bulge;
    public DxfVertex(double x, double y, double bulge = 0) { X = x; Y = y; Bulge = bulge; }
}

/// <summary>
/// One shape for every kind, where Kind decides which fields matter: Line uses X1..Y2, Text uses
/// X1/Y1 with Height and Rotation, Circle and Arc use Cx, Cy and R, Arc adds Start/End in degrees,
/// and Polyline uses Vertices and Closed.
/// </summary>
internal sealed class DxfEntity
{
    public DxfKind Kind;
    public string Layer = "0";
    public int Color = 256;
    public double X1, Y1, X2, Y2;
    public double Cx, Cy, R, Start, End;
    public List<DxfVertex> Vertices;
    public bool Closed;
    public string Text;
    public double Height, Rotation;
    public DxfEntity Clone()
    {
        // MemberwiseClone would share the Vertices list, so the list is copied; the vertices are
        // structs, so editing the clone's list leaves the source alone.
        var c = (DxfEntity)MemberwiseClone();
        if (Vertices != null) c.Vertices = new List<DxfVertex>(Vertices);
        return c;
    }
}

/// <summary>
/// Starts inverted so the first Add sets both min and max, and IsEmpty stays true until then.
/// </summary>
internal sealed class DxfBounds
{
    public double MinX = double.MaxValue, MinY = double.MaxValue,
                  MaxX = double.MinValue, MaxY = double.MinValue;
    public bool IsEmpty { get { return MinX > MaxX; } }
    public double Width { get { return IsEmpty ? 0 : MaxX - MinX; } }
    public double Height { get { return IsEmpty ? 0 : MaxY - MinY; } }
    public void Add(double x, double y)
    {
        // These are separate ifs rather than else branches because the first point added must set
        // both the minimum and the maximum.
        if (x < MinX) MinX = x; if (y < MinY) MinY = y;
        if (x > MaxX) MaxX = x; if (y > MaxY) MaxY = y;
    }
}

internal sealed class DxfDrawing
{
    public readonly List<DxfEntity> Entities = new List<DxfEntity>();
    public readonly Dictionary<string, int> Ignored = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public int InsUnits;

    /// <summary>
    /// Millimetres per drawing unit for the InsUnits code; any code not listed, including 0 and 4,
    /// gives 1, and a factor of 25.4 turns a length of 2 into 50.8.
    /// </summary>
    public double UnitToMm
    {
        get
        {
            switch (InsUnits)
            {
                case 1: return 25.4;
                case 2: return 304.8;
                case 5: return 10;
                case 6: return 1000;
                case 8: return 2.54e-5;
                case 9: return 0.0254;
                case 13: return 1e-3;
                case 14: return 100;
                default: return 1;
            }
        }
    }

    /// <summary>
    /// A null filter takes every entity; Text adds nothing because AddBounds has no case for it.
    /// </summary>
    public DxfBounds Bounds(Func<DxfEntity, bool> filter = null)
    {
        var b = new DxfBounds();
        foreach (var e in Entities)
            if (filter == null || filter(e)) DxfGeom.AddBounds(e, b);
        return b;
    }

    public double TotalLength(Func<DxfEntity, bool> filter = null)
    {
        // Text and any other unhandled kind count as length 0.
        return Entities.Where(e => filter == null || filter(e)).Sum(DxfGeom.Length);
    }

    public IEnumerable<string> Layers
    {
        get
        {
            // A null layer counts as "0", and names differing only in case collapse to their first
            // spelling.
            return Entities.Select(e => e.Layer ?? "0")
                           .Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    public DxfDrawing Scaled(double factor)
    {
        // The result is marked with code 4, which UnitToMm maps to 1, so calling ToMm on the
        // output of ToMm scales only once.
        var d = new DxfDrawing { InsUnits = 4 };
        foreach (var e in Entities) d.Entities.Add(DxfGeom.Transform(e, factor, factor, 0, 0, 0));
        return d;
    }

    /// Transform - angle counter-clockwise in degrees - then translate.
    public DxfDrawing Transformed(double angleDeg, double dx, double dy)
    {
        // Rotation and translation do not change scale, so the unit code carries over.
        var d = new DxfDrawing { InsUnits = InsUnits };
        foreach (var e in Entities)
            d.Entities.Add(DxfGeom.Transform(e, 1, 1, angleDeg, dx, dy));
        return d;
    }

    public DxfDrawing ToMm()
    {
        double u = UnitToMm;
        // When the factor is already 1 this returns the same instance rather than a copy, so the
        // result shares its entities with this drawing.
        return Math.Abs(u - 1.0) < 1e-12 ? this : Scaled(u);
    }
}
internal static class DxfGeom
{
    public const double Deg = Math.PI / 180.0;

    /// <summary>
    /// Out parameters let the mapping write straight into entity fields, such as out d.X1.
    /// </summary>
    private delegate void PointMap(double x, double y, out double ox, out double oy);

    /// <summary>
    /// Counter-clockwise sweep in (0, 360]. C# % keeps the dividend's sign, so Sweep(350, 10) gives
    /// -340, then 20. Equal angles give a full 360.
    /// </summary>
    public static double Sweep(double startDeg, double endDeg)
    {
        double s = (endDeg - startDeg) % 360.0;
        if (s <= 1e-9) s += 360.0;
        return s;
    }

    public static void AddArcBounds(double cx, double cy, double r,
                                    double a1, double a2, DxfBounds b)
    {
        // Adds both end points, then every axis extreme (a multiple of 90°) strictly inside the
        // sweep.
        double sw = Sweep(a1, a2);
        b.Add(cx + r * Math.Cos(a1 * Deg), cy + r * Math.Sin(a1 * Deg));
        b.Add(cx + r * Math.Cos((a1 + sw) * Deg), cy + r * Math.Sin((a1 + sw) * Deg));
        // The start is normalised to [0, 360) and the sweep can reach 360, so candidates run to
        // 630°. For an arc from 350 to 100 this adds 360 (+x) and 450 (+y).
        double start = ((a1 % 360) + 360) % 360;
        for (int i = 0; i < 8; i++)
        {
            double ext = i * 90.0;
            if (ext > start + 1e-9 && ext < start + sw - 1e-9)
                b.Add(cx + r * Math.Cos(ext * Deg), cy + r * Math.Sin(ext * Deg));
        }
    }

    /// Bulge = tan(swept angle / 4); sign is the sweep direction.
    public static bool BulgeArc(DxfVertex p1, DxfVertex p2,
                                out double cx, out double cy, out double r,
                                out double a1, out double a2)
    {
        // Returns false with zeroed outputs for a straight or zero-length segment, and callers
        // then treat that segment as straight.
        cx = cy = r = a1 = a2 = 0;
        double bu = p1.Bulge, dx = p2.X - p1.X, dy = p2.Y - p1.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        if (Math.Abs(bu) < 1e-12 || chord < 1e-12) return false;
        double mx = (p1.X + p2.X) / 2, my = (p1.Y + p2.Y) / 2;
        // Unit normal to the left of the chord direction.
        double nx = -dy / chord, ny = dx / chord;
        // Signed distance of the centre from the chord midpoint along that normal. For chord 2 and
        // bulge 1 this gives off 0 and r 1 (a semicircle). For bulge 0.5 it gives off 0.75 and r
        // 1.25.
        double off = chord * (1 - bu * bu) / (4 * bu);
        cx = mx + nx * off;
        cy = my + ny * off;
        r = chord * (1 + bu * bu) / (4 * Math.Abs(bu));
        double ang1 = Math.Atan2(p1.Y - cy, p1.X - cx) / Deg;
        double ang2 = Math.Atan2(p2.Y - cy, p2.X - cx) / Deg;
        // Outputs are always a counter-clockwise start and end, so a negative bulge swaps them and
        // the arc runs from p2 to p1.
        if (bu > 0) { a1 = ang1; a2 = ang2; } else { a1 = ang2; a2 = ang1; }
        return true;
    }

    public static void AddBounds(DxfEntity e, DxfBounds b)
    {
        switch (e.Kind)
        {
            case DxfKind.Line:
                b.Add(e.X1, e.Y1); b.Add(e.X2, e.Y2); break;
            case DxfKind.Circle:
                // A circle contributes its full bounding square.
                b.Add(e.Cx - e.R, e.Cy - e.R); b.Add(e.Cx + e.R, e.Cy + e.R); break;
            case DxfKind.Arc:
                AddArcBounds(e.Cx, e.Cy, e.R, e.Start, e.End, b); break;
            case DxfKind.Polyline:
                if (e.Vertices == null || e.Vertices.Count == 0) break;
                int n = e.Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    var v = e.Vertices[i];
                    b.Add(v.X, v.Y);
                    // An open polyline's last vertex has no outgoing segment; a closed one wraps
                    // to the first vertex through the modulo.
                    if (i == n - 1 && !e.Closed) break;
                    var v2 = e.Vertices[(i + 1) % n];
                    double cx, cy, r, a1, a2;
                    if (BulgeArc(v, v2, out cx, out cy, out r, out a1, out a2))
                        AddArcBounds(cx, cy, r, a1, a2, b);
                }
                break;
        }
    }

    public static double Length(DxfEntity e)
    {
        switch (e.Kind)
        {
            case DxfKind.Line:
                return Math.Sqrt((e.X2 - e.X1) * (e.X2 - e.X1) + (e.Y2 - e.Y1) * (e.Y2 - e.Y1));
            case DxfKind.Circle:
                return 2 * Math.PI * e.R;
            case DxfKind.Arc:
                // Using Sweep means Start equal to End measures as a full circle.
                return e.R * Sweep(e.Start, e.End) * Deg;
            case DxfKind.Polyline:
                if (e.Vertices == null) return 0;
                double total = 0;
                int n = e.Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    if (i == n - 1 && !e.Closed) break;
                    var v = e.Vertices[i];
                    var w = e.Vertices[(i + 1) % n];
                    double dx = w.X - v.X, dy = w.Y - v.Y;
                    double seg = Math.Sqrt(dx * dx + dy * dy);
                    if (Math.Abs(v.Bulge) < 1e-12) total += seg;
                    else
                    {
                        // Swept angle is 4·atan|bulge| and arc length is radius times angle, so
                        // chord 2 with bulge 1 gives angle π, radius 1 and length π.
                        double sw = 4 * Math.Atan(Math.Abs(v.Bulge));
                        double rr = seg * (1 + v.Bulge * v.Bulge) / (4 * Math.Abs(v.Bulge));
                        total += rr * sw;
                    }
                }
                return total;
            default:
                return 0;
        }
    }

    /// Polyline along an arc from a1 to a2 (degrees, ccw) at stepDeg granularity.
    public static List<DxfVertex> ArcPoints(double cx, double cy, double r,
                                            double a1, double a2, double stepDeg = 5)
    {
        double sw = Sweep(a1, a2);
        // Always at least two segments; a 90° sweep at 5° steps gives 18 segments and 19 points,
        // end points included.
        int seg = Math.Max(2, (int)Math.Ceiling(sw / stepDeg));
        var pts = new List<DxfVertex>(seg + 1);
        for (int i = 0; i <= seg; i++)
        {
            double ang = (a1 + sw * i / seg) * Deg;
            pts.Add(new DxfVertex(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)));
        }
        return pts;
    }

    /// Linearise an entity to straight segments with <= stepDeg of arc per chord.
    public static List<DxfVertex> Tessellate(DxfEntity e, double stepDeg = 5)
    {
        switch (e.Kind)
        {
            case DxfKind.Line:
                return new List<DxfVertex> { new DxfVertex(e.X1, e.Y1), new DxfVertex(e.X2, e.Y2) };
            case DxfKind.Circle:
                // Sweep(0, 360) is 360, so the first and last points coincide.
                return ArcPoints(e.Cx, e.Cy, e.R, 0, 360, stepDeg);
            case DxfKind.Arc:
                return ArcPoints(e.Cx, e.Cy, e.R, e.Start, e.End, stepDeg);
            case DxfKind.Polyline:
                var pts = new List<DxfVertex>();
                if (e.Vertices == null || e.Vertices.Count == 0) return pts;
                int n = e.Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    var v = e.Vertices[i];
                    if (i == n - 1 && !e.Closed) { pts.Add(new DxfVertex(v.X, v.Y)); break; }
                    var w = e.Vertices[(i + 1) % n];
                    double cx, cy, r, a1, a2;
                    if (BulgeArc(v, w, out cx, out cy, out r, out a1, out a2))
                    {
                        var arc = ArcPoints(cx, cy, r, a1, a2, stepDeg);
                        // ArcPoints runs from a1, which lies at w for a negative bulge, so
                        // reversing makes the points start at v.
                        if (v.Bulge < 0) arc.Reverse();
                        // Each segment drops its last point because the next segment starts there,
                        // avoiding duplicates.
                        pts.AddRange(arc.Take(arc.Count - 1));
                    }
                    else
                        pts.Add(new DxfVertex(v.X, v.Y));
                    // For a closed polyline this appends the first vertex again, so the output
                    // ends where it began.
                    if (i == n - 1) pts.Add(new DxfVertex(w.X, w.Y));
                }
                return pts;
            default:
                return new List<DxfVertex>();
        }
    }

    /// Apply sx, sy, rotation (counter-clockwise, degrees) and translation dx, dy.
    public static DxfEntity Transform(DxfEntity src, double sx, double sy,
                                      double angleDeg, double dx, double dy)
    {
        double cos = Math.Cos(angleDeg * Deg), sin = Math.Sin(angleDeg * Deg);
        // At exact multiples of 90° the sine and cosine snap to -1, 0 or 1, so axis-aligned
        // rotations add no rounding noise.
        if (Math.Abs(angleDeg % 90) < 1e-12) { cos = Math.Round(cos); sin = Math.Round(sin); }
        // Compares magnitudes only, so a pure mirror such as sx -1, sy 1 still counts as uniform.
        bool uniform = Math.Abs(Math.Abs(sx) - Math.Abs(sy)) < 1e-12;

        // Scales first, then rotates about the origin, then translates.
        PointMap map = (double px, double py, out double qx, out double qy) =>
        {
            double ox = px * sx, oy = py * sy;
            qx = ox * cos - oy * sin + dx;
            qy = ox * sin + oy * cos + dy;
        };
        // A single reflection reverses direction, so bulge signs flip; a double reflection keeps
        // them.
        bool mirror = sx * sy < 0;
        Func<DxfVertex, DxfVertex> mapV = v =>
        {
            double px, py;
            map(v.X, v.Y, out px, out py);
            return new DxfVertex(px, py, mirror ? -v.Bulge : v.Bulge);
        };

        var d = src.Clone();
        switch (src.Kind)
        {
            case DxfKind.Line:
                map(src.X1, src.Y1, out d.X1, out d.Y1);
                map(src.X2, src.Y2, out d.X2, out d.Y2);
                break;
            case DxfKind.Text:
                map(src.X1, src.Y1, out d.X1, out d.Y1);
                // Text height follows |sy| and rotation adds the angle; a mirror does not change
                // the rotation.
                d.Height = src.Height * Math.Abs(sy);
                d.Rotation = src.Rotation + angleDeg;
                break;
            case DxfKind.Arc:
            case DxfKind.Circle:
                // An ellipse has no entity kind here, so the arc is tessellated in source
                // coordinates and the resulting polyline goes back through Transform. It has no
                // bulges, so it takes the vertex path and does not recurse again.
                if (!uniform)
                {
                    // non-uniform transform of an arc yields an ellipse - approximate with polyline
                    var dv = new DxfEntity
                    {
                        Kind = DxfKind.Polyline,
                        Layer = src.Layer, Color = src.Color,
                        Closed = (src.Kind == DxfKind.Circle),
                        Vertices = Tessellate(src)
                    };
                    // Closed already supplies the closing segment, so the duplicate end point from
                    // Tessellate is dropped.
                    if (dv.Closed && dv.Vertices.Count > 1) dv.Vertices.RemoveAt(dv.Vertices.Count - 1);
                    return Transform(dv, sx, sy, angleDeg, dx, dy);
                }
                map(src.Cx, src.Cy, out d.Cx, out d.Cy);
                // Valid only because scaling is uniform here, so |sx| equals |sy|.
                d.R = src.R * Math.Abs(sx);
                if (src.Kind == DxfKind.Arc)
                {
                    double a1 = src.Start, a2 = src.End;
                    // Mirroring both axes is a 180° turn. A mirror in x maps θ to 180−θ and
                    // reverses direction, so start and end swap; for sx −1, 0→90 becomes 90→180. A
                    // mirror in y maps θ to −θ.
                    if (sx < 0 && sy < 0) { a1 += 180; a2 += 180; }
                    else if (sx < 0) { double t = a1; a1 = 180 - a2; a2 = 180 - t; }
                    else if (sy < 0) { double t = a1; a1 = -a2; a2 = -t; }
                    d.Start = Norm(a1 + angleDeg);
                    d.End = Norm(a2 + angleDeg);
                }
                break;
            case DxfKind.Polyline:
                if (src.Vertices != null)
                {
                    // Straight segments stay straight under any linear map, so a polyline without
                    // bulges is mapped vertex by vertex even when scaling is non-uniform.
                    bool arcy = src.Vertices.Any(v => Math.Abs(v.Bulge) > 1e-12);
                    if (!uniform && arcy)
                    {
                        var dv = new DxfEntity
                        {
                            Kind = DxfKind.Polyline,
                            Layer = src.Layer, Color = src.Color, Closed = src.Closed,
                            Vertices = Tessellate(src)
                        };
                        if (dv.Closed && dv.Vertices.Count > 1) dv.Vertices.RemoveAt(dv.Vertices.Count - 1);
                        return Transform(dv, sx, sy, angleDeg, dx, dy);
                    }
                    d.Vertices = src.Vertices.Select(mapV).ToList();
                }
                break;
        }
        return d;
    }

    public static double Norm(double a)
    {
        // Normalises to [0, 360): Norm(-30) is 330 and Norm(720) is 0.
        a %= 360; if (a < 0) a += 360; return a;
    }
}
}
