/*
 * Builds floor-tiling hatches for rooms. A room boundary (a closed LwPolyline or an ACIS Region)
 * is read into vertex loops in mm and sorted largest first, so loop 0 is the outer edge and the
 * rest are holes; AreaM2, InsideLoops and TileCount all rely on that order. Make fills the loops
 * with a KtPatterns.Floor pattern and tags the hatch through Kx with the boundary handle, label,
 * area and counts. For simple two-row grid patterns it also counts whole and cut tiles cell by
 * cell; otherwise it reports area only. RoomAt picks the smallest room containing a point, and Old
 * finds hatches already linked to a boundary.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// KT_FLOOR: lát gạch tự tính viên theo mẫu có sẵn.
public static class KtFloor
{
    public const string App = "KT_FLOOR";
    public const string Layer = "KT-SAN";
    const string RoomLayer = "KT-BIEN-PHONG";
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Turns a pattern name into a display label, checking the fixed plank names first, then the
    /// prefixes. Example: "30x60ALT" starts with a digit, so TDisplayA reads 30 and 60, scales each
    /// by ten, and the result is "GACH 300x600 lat so le".
    /// </summary>
    public static string Label(string name)
    {
        string u = name.ToUpperInvariant();
        string alt = u.EndsWith("ALT") ? " lat so le" : "";
        // With no 'x' both sides reuse the first number, so "60" gives "600x600".
        Func<string, string> TDisplayA = delegate(string s)
        {
            int x = s.IndexOf('x');
            int a = Lead(s);
            int b = x >= 0 ? Lead(s.Substring(x + 1)) : a;
            return (10 * a).ToString(IC) + "x" + (10 * b).ToString(IC);
        };
        if (u == "PLANKMINI") return "SAN GO van 90x900 lat so le";
        if (u == "PLANKGENERAL") return "SAN GO van 120x1200 lat so le";
        if (u == "PLANKPRO") return "SAN GO van 180x1520 lat so le";
        if (u == "PLANKPROMAX") return "SAN GO van 200x1800 lat so le";
        if (u.StartsWith("HERB") && u.Length > 4 && char.IsDigit(u[4])) return "SAN GO xuong ca " + TDisplayA(name.Substring(4));
        if (u.StartsWith("HL") && u.Length > 2 && char.IsDigit(u[2])) return "GACH " + TDisplayA(name.Substring(2)) + " ron rong" + alt;
        if (char.IsDigit(u[0])) return "GACH " + TDisplayA(name) + alt;
        if (u.StartsWith("LAMGO")) return "LAM GO mau " + name.Substring(5);
        if (u == "GACHTHEQUE") return "GACH THE";
        if (u.StartsWith("INAX")) return "GACH INAX " + name.Substring(4);
        return u;
    }

    /// <summary>
    /// Reads the leading run of digits. With no digits the substring is empty, TryParse fails, and
    /// the result is 0.
    /// </summary>
    static int Lead(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        return int.TryParse(s.Substring(0, i), out int v) ? v : 0;
    }

    /// <summary>
    /// Checks run in order, so any name starting with PLANK is 1 and any starting with HERB is 2,
    /// even with no digit after it, unlike Label.
    /// </summary>
    public static int Kind(string name)
    {
        string u = name.ToUpperInvariant();
        if (u.StartsWith("PLANK")) return 1;
        if (u.StartsWith("HERB")) return 2;
        if (char.IsDigit(u[0]) || (u.StartsWith("HL") && u.Length > 2 && char.IsDigit(u[2]))) return 0;
        return 3;
    }

    // {rộng, cao} mẫu gốc (mm); null nếu mẫu không phải lưới đơn giản.
    public static double[]? TileSize(int mat)
    {
        // Material numbers map to Floor entries offset by 7, so mat 7 is entry 0.
        double[][] rows = KtPatterns.Floor[mat - 7].Rows;
        if (rows.Length != 2) return null;
        var h = rows.FirstOrDefault(r => r[0] == 0);
        var v = rows.FirstOrDefault(r => r[0] == 90);
        // Only a grid with exactly one 0° row and one 90° row, both with element 3 equal to zero,
        // counts as a plain tile grid.
        if (h == null || v == null || Math.Abs(h[3]) > 1e-9 || Math.Abs(v[3]) > 1e-9) return null;
        return new[] { v[4], h[4] }; // rộng = khe đứng, cao = khe ngang
    }

    // Biên phòng dưới dạng vòng đỉnh mm: LwPolyline đã khép hoặc ACIS region.
    public static List<double[]> Loops(Entity? b)
    {
        var all = new List<double[]>();
        if (b is LwPolyline lw)
        {
            var segs = new List<Seg>();
            HatchBoundary.Collect(lw, segs);
            var pts = new List<double>();
            // Each edge adds only its start point, since the loop closes implicitly. Arcs are
            // split into steps of at most π/32 and at least 2, so a 90° arc adds 16 points.
            foreach (var s in segs) if (!s.IsArc) { pts.Add(s.X0); pts.Add(s.Y0); }
            else { int m = Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 32))); for (int i = 0; i < m; i++) { var p = s.At((double)i / m); pts.Add(p.X); pts.Add(p.Y); } }
            // At least three vertices, six coordinates, are needed to form a loop.
            if (pts.Count >= 6) all.Add(pts.ToArray());
        }
        else if (b is Region r && r.AcisData != null)
        {
            var o = AcisOutline.From(r.AcisData, r.IsBinaryAcisData);
            // A failed ACIS read leaves the list empty, which callers treat as an unreadable
            // boundary.
            if (o.Error == null) all.AddRange(o.Loops);
        }
        // Sorting by absolute area puts the outer loop first whatever its winding.
        return all.OrderByDescending(l => Math.Abs(KtWalls.Area(l))).ToList();
    }

    // Diện tích gạch = outer − holes (m²).
    public static double AreaM2(List<double[]> loops) =>
        loops.Count == 0 ? 0 : (Math.Abs(KtWalls.Area(loops[0])) - loops.Skip(1).Sum(l => Math.Abs(KtWalls.Area(l)))) / 1e6;

    /// <summary>
    /// A point counts only if it is inside the outer loop and outside every hole.
    /// </summary>
    static bool InsideLoops(double x, double y, List<double[]> loops)
    {
        if (loops.Count == 0 || !KtWalls.Inside(loops[0], x, y)) return false;
        for (int i = 1; i < loops.Count; i++) if (KtWalls.Inside(loops[i], x, y)) return false;
        return true;
    }

    /// <summary>
    /// Tests crossing from the signs of cross products on both segments. A zero is treated like a
    /// negative side, so endpoints lying exactly on the other line may still count.
    /// </summary>
    static bool SegCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        double d1 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
        double d2 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
        double d3 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        double d4 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
    }

    public static int[]? TileCount(List<double[]> loops, double ox, double oy, double ang, double w, double h)
    {
        double c = Math.Cos(ang), s = Math.Sin(ang);
        // Moves the loops into the pattern frame: shifted by the origin, then rotated by -ang so
        // the grid lines become axis-aligned.
        var local = loops.Select(l => { var o = new double[l.Length]; for (int i = 0; i + 1 < l.Length; i += 2) { double dx = l[i] - ox, dy = l[i + 1] - oy; o[i] = dx * c + dy * s; o[i + 1] = -dx * s + dy * c; } return o; }).ToList();
        double x0 = local.SelectMany(l => l.Where((v, i) => i % 2 == 0)).Min(), x1 = local.SelectMany(l => l.Where((v, i) => i % 2 == 0)).Max();
        double y0 = local.SelectMany(l => l.Where((v, i) => i % 2 == 1)).Min(), y1 = local.SelectMany(l => l.Where((v, i) => i % 2 == 1)).Max();
        // Example: x from 0 to 3050 with w = 600 gives columns 0 to 6, which is six cells.
        int cx0 = (int)Math.Floor(x0 / w), cx1 = (int)Math.Ceiling(x1 / w), cy0 = (int)Math.Floor(y0 / h), cy1 = (int)Math.Ceiling(y1 / h);
        // More than 40000 cells returns null, and Make then reports area only.
        if ((long)(cx1 - cx0) * (cy1 - cy0) > 40000) return null;
        var segs = new List<double[]>();
        foreach (var l in local) { int n = l.Length / 2; for (int i = 0; i < n; i++) { int j = (i + 1) % n; segs.Add(new[] { l[2 * i], l[2 * i + 1], l[2 * j], l[2 * j + 1] }); } }
        int full = 0, cut = 0;
        for (int i = cx0; i < cx1; i++)
            for (int j = cy0; j < cy1; j++)
            {
                // Each cell shrinks 0.5 mm per side, so a boundary lying exactly on a grid line is
                // not read as crossing.
                double X0 = i * w + .5, X1 = (i + 1) * w - .5, Y0 = j * h + .5, Y1 = (j + 1) * h - .5;
                double[][] cs = { new[] { X0, Y0 }, new[] { X1, Y0 }, new[] { X1, Y1 }, new[] { X0, Y1 } };
                int inside = cs.Count(p => InsideLoops(p[0], p[1], local));
                // A cell is touched if a boundary edge crosses its sides or a boundary vertex lies
                // inside it, which catches small notches that miss every corner.
                bool touch = segs.Any(g => { for (int k = 0; k < 4; k++) if (SegCross(g[0], g[1], g[2], g[3], cs[k][0], cs[k][1], cs[(k + 1) % 4][0], cs[(k + 1) % 4][1])) return true; return false; }) ||
                             local.Any(l => { for (int i2 = 0; i2 + 1 < l.Length; i2 += 2) if (l[i2] > X0 && l[i2] < X1 && l[i2 + 1] > Y0 && l[i2 + 1] < Y1) return true; return false; });
                // A cell is whole if all four corners are inside and nothing touches it; cut if
                // any corner is inside or it is touched; otherwise it lies outside and is ignored.
                if (inside == 4 && !touch) full++;
                else if (inside > 0 || touch) cut++;
            }
        return new[] { full, cut };
    }

    // Phòng chứa điểm (x,y): phòng nhỏ hơn thắng (lồng nhau).
    public static Entity? RoomAt(CadDocument doc, double x, double y)
    {
        // The smallest area wins, so a room nested inside another is chosen.
        Entity? best = null; double besta = double.MaxValue;
        foreach (var e in doc.Entities)
        {
            if (e.Layer == null || !string.Equals(e.Layer.Name, RoomLayer, StringComparison.OrdinalIgnoreCase)) continue;
            // Open polylines and other entity types are skipped.
            if (e is not (LwPolyline { IsClosed: true } or Region)) continue;
            var loops = Loops(e);
            if (loops.Count == 0 || !InsideLoops(x, y, loops)) continue;
            double a = AreaM2(loops);
            if (a < besta) { besta = a; best = e; }
        }
        return best;
    }

    public static Hatch Make(CadDocument doc, Entity bound, int mat, double ox, double oy, double ang,
        double waste, out string info)
    {
        var loops = Loops(bound);
        // When the boundary cannot be read, the method returns null and the reason goes in info.
        if (loops.Count == 0) { info = "biên phòng không đọc được"; return null!; }
        var h = new Hatch { Layer = KtWalls.EnsureLayer(doc, Layer) };
        // Each loop becomes its own closed polyline boundary path, holes included.
        for (int k = 0; k < loops.Count; k++)
        {
            var path = new Hatch.BoundaryPath();
            var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            var loop = loops[k];
            for (int i = 0; i + 1 < loop.Length; i += 2) pl.Vertices.Add(new XYZ(loop[i], loop[i + 1], 0));
            path.Edges.Add(pl);
            h.Paths.Add(path);
        }
        string name = KtPatterns.Floor[mat - 7].Name;
        // The same origin and angle are used in TileCount, so the counts match the drawn pattern.
        KtPatterns.Apply(h, mat, 0, ang, new XY(ox, oy));
        var t = TileSize(mat);
        var cnt = t != null ? TileCount(loops, ox, oy, ang, t[0], t[1]) : null;
        double a = AreaM2(loops);
        // A count of -1 is stored when tiles were not counted.
        Kx.Set(h, App, bound.Handle, Label(name), a, t?[0] ?? 0, t?[1] ?? 0, (short)(cnt?[0] ?? -1), (short)(cnt?[1] ?? -1), waste);
        // Example: 100 whole + 15 cut with 10% waste gives 115 × 1.1 = 126.5, rounded up to 127
        // tiles.
        info = Label(name) + ": " + a.ToString("0.00", IC) + " m²" +
            (cnt != null ? ", " + cnt[0] + " viên nguyên + " + cnt[1] + " viên cắt, cần mua " + (int)Math.Ceiling((cnt[0] + cnt[1]) * (1 + waste / 100)) + " viên (+" + waste.ToString("0", IC) + "%)"
                         : ", cần " + (a * (1 + waste / 100)).ToString("0.00", IC) + " m² (+" + waste.ToString("0", IC) + "%)");
        return h;
    }

    /// <summary>
    /// Matches every hatch whose Kx-stored handle equals the boundary's handle.
    /// </summary>
    public static List<Entity> Old(CadDocument doc, Entity bound) =>
        doc.Entities.Where(e => e is Hatch && Kx.Handle(e, App) == bound.Handle).ToList();
}
