/*
 * Builds wall footprints for a CAD drawing from a point path and the settings in WallOpts. Side
 * offsets the path into one boundary line. Band pairs two such lines into loops: one closed ring
 * for an open path, or an outer and an inner ring for a closed path. Band rejects loops that cross
 * themselves. Make runs the whole chain: core band, finish bands, entity creation, tags and
 * optional hatch. All additions go inside one editor Begin/End block. Layer, linetype and
 * hatch-pattern helpers create the needed KT-* tables when a drawing lacks them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Bản dựng vẽ tường footprint từ bộ thiết lập (tường.tcl / tường.py).</summary>
public sealed class WallOpts
{
    /// <summary>
    /// Width is the core thickness in drawing units when no Type is set; Angle is the hatch line
    /// angle in radians that Make passes to MakeHatch.
    /// </summary>
    public double Width = 200, Angle = System.Math.PI / 4;
    /// <summary>
    /// Indexes JustNames in Describe, so only 0, 1 and 2 are valid.
    /// </summary>
    public int Just;            // 0 giữa, 1 trái, 2 phải
    public double Plaster;      // 0 = không vẽ vữa
    public int PlasterSides;    // 0 hai phía, 1 trái, 2 phải
    public double Gap;
    /// <summary>
    /// The same code indexes MatNames in Describe and HNames in SetPattern, so the two arrays share
    /// this order.
    /// </summary>
    public int Material = 1;    // 0 không, 1 gạch, 2 bê tông, 3 BTCT, 4 đá, 5 chung, 6 tô đặc
    public string Floor = "T1";
    public double Height = 3000;
    /// <summary>
    /// When set, Describe and QtyMaterial read the type instead of Width, Material and Plaster.
    /// </summary>
    public WallType? Type;      // kiểu tường; set = vẽ đủ lớp
    public static readonly string[] MatNames = { "không", "gạch", "bê tông", "BTCT", "đá", "chung", "tô đặc" };
    public static readonly string[] JustNames = { "giữa", "trái", "phải" };
    /// <summary>
    /// Codes 0, 1, 5 and 6 all fall through to "GACH"; for example Material 3 with no Type gives
    /// "BTCT".
    /// </summary>
    public string QtyMaterial => (Type != null ? Type.Hatch : Material) switch { 4 => "DA", 3 => "BTCT", 2 => "BT", _ => "GACH" };

    /// <summary>Tách xác nhận — bỏ kiểu, ghi đúng bộ thiết lập hiện hành (để sửa từng lần).</summary>
    public void Detach()
    {
        // Copies the type's core thickness and hatch code, then checks only the two layers
        // adjacent to the core for plaster ("VUA"). The layer before the core maps to side 1, the
        // one after to side 2. Example: layers [VUA 15, core 200, VUA 20] with CoreIndex 1 give
        // Width 200, Plaster 20, PlasterSides 0.
        var ty = Type; if (ty == null) return;
        Width = ty.CoreT; Material = ty.Hatch;
        int ci = ty.CoreIndex;
        WallLayer? a = ci > 0 ? ty.Layers[ci - 1] : null, b = ci + 1 < ty.Layers.Count ? ty.Layers[ci + 1] : null;
        bool va = a != null && a.Mat == "VUA", vb = b != null && b.Mat == "VUA";
        // A single Plaster value cannot hold two thicknesses, so the larger one is kept for both
        // sides.
        if (va && vb) { Plaster = System.Math.Max(a!.T, b!.T); PlasterSides = 0; }
        else if (va) { Plaster = a!.T; PlasterSides = 1; }
        else if (vb) { Plaster = b!.T; PlasterSides = 2; }
        else Plaster = 0;
        // Cleared last because every line above reads from the type.
        Type = null;
    }

    /// <summary>
    /// Two formats: a type-based wall shows the type's own description, and a flat wall lists
    /// thickness, plaster and hatch from the fields.
    /// </summary>
    public string Describe() => Type != null ? "kiểu \"" + Type.Name + "\" (" + Type.Describe() + "), căn " + JustNames[Just] + ", tầng " + Floor + ", cao " + Height.ToString("0", CultureInfo.InvariantCulture)
        : "dày " + Width.ToString("0.##", CultureInfo.InvariantCulture) + ", căn " + JustNames[Just] +
          ", vữa " + (Plaster > 0 ? Plaster.ToString("0.##", CultureInfo.InvariantCulture) + (PlasterSides == 0 ? " hai phía" : PlasterSides == 1 ? " bên trái" : " bên phải") : "không") +
          ", hatch " + MatNames[Material] + ", tầng " + Floor + ", cao " + Height.ToString("0", CultureInfo.InvariantCulture);
}

public static class KtWalls
{
    // ------------------------------------------------------------- hình học
    static double[] Polar(double x, double y, double a, double d) =>
        new[] { x + d * System.Math.Cos(a), y + d * System.Math.Sin(a) };

    /// <summary>
    /// Solves p1 + s·d1 = p2 + u·d2 by Cramer's rule for s only, then returns the point on the
    /// first line. den is the cross product of the two directions.
    /// </summary>
    static double[]? Inters(double[] p1, double a1, double[] p2, double a2)
    {
        // s*d1 - u*d2 = p2 - p1
        double c1 = System.Math.Cos(a1), s1 = System.Math.Sin(a1), c2 = System.Math.Cos(a2), s2 = System.Math.Sin(a2);
        double den = c1 * s2 - s1 * c2;
        // Near-parallel directions have no usable intersection, so the result is null.
        if (System.Math.Abs(den) < 1e-15) return null;
        double dx = p2[0] - p1[0], dy = p2[1] - p1[1];
        double s = (dx * s2 - dy * c2) / den;
        return new[] { p1[0] + s * c1, p1[1] + s * s1 };
    }

    /// <summary>Đường 1 phía của footprint (offset so với đường nguồn). Lỗi khi đường quay ngược hoặc góc quá nhọn.</summary>
    public static List<double[]>? Side(IList<XY> pts, double offset, double width, bool closed, out string? err)
    {
        // Each vertex moves `offset` along the left normal of its heading (heading + π/2), so
        // positive offsets lie left of travel. End vertices of an open path use their single
        // segment's normal. Interior vertices use the miter point where the two neighbouring
        // offset lines meet.
        err = null;
        var outp = new List<double[]>();
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var P = pts[i];
            // For a closed path, neighbours wrap around; adding n before the modulo keeps the
            // index non-negative at i = 0.
            XY? prev = !closed ? (i > 0 ? pts[i - 1] : null) : pts[(i + n - 1) % n];
            XY? next = !closed ? (i + 1 < n ? pts[i + 1] : null) : pts[(i + 1) % n];
            double[] o;
            if (prev == null)
            {
                double ad = System.Math.Atan2(next!.Value.Y - P.Y, next.Value.X - P.X);
                o = Polar(P.X, P.Y, ad + System.Math.PI / 2, offset);
            }
            else if (next == null)
            {
                double ad = System.Math.Atan2(P.Y - prev.Value.Y, P.X - prev.Value.X);
                o = Polar(P.X, P.Y, ad + System.Math.PI / 2, offset);
            }
            else
            {
                double a1 = System.Math.Atan2(P.Y - prev.Value.Y, P.X - prev.Value.X);
                double a2 = System.Math.Atan2(next.Value.Y - P.Y, next.Value.X - P.X);
                double d1 = a1 + System.Math.PI / 2, d2 = a2 + System.Math.PI / 2;
                double[] p1 = Polar(P.X, P.Y, d1, offset), p2 = Polar(P.X, P.Y, d2, offset);
                // sin(a2 − a1) near zero means the two segments are collinear, so their offset
                // lines are parallel and have no miter point.
                double tuyen = System.Math.Sin(a2 - a1);
                if (System.Math.Abs(tuyen) < 1e-8)
                {
                    // A straight continuation just reuses p1, since both offset points coincide.
                    if (System.Math.Cos(a2 - a1) > 0) o = p1;                                      // gấp khúc nhỏ
                    else { err = "Đường tường quay ngược 180 độ. Hãy chọn lại chuỗi điểm."; return null; }
                }
                else o = Inters(p1, a1, p2, a2)!;
                // A miter point farther than 4 × width from the vertex means a very sharp turn;
                // with width 200, anything beyond 800 is rejected.
                if (o == null || System.Math.Sqrt((o[0] - P.X) * (o[0] - P.X) + (o[1] - P.Y) * (o[1] - P.Y)) > 4 * width)
                {
                    err = "Góc tường quá nhọn. Tách đoạn hoặc chọn lại chuỗi điểm.";
                    return null;
                }
            }
            outp.Add(o);
        }
        return outp;
    }

    /// <summary>
    /// A proper crossing needs c and d on strictly opposite sides of ab, and a and b on strictly
    /// opposite sides of cd. Touching or collinear overlap has a zero cross product and does not
    /// count.
    /// </summary>
    static bool SegCross(double[] a, double[] b, double[] c, double[] d)
    {
        double CrossZ(double[] u, double[] v, double[] w) => (v[0] - u[0]) * (w[1] - u[1]) - (v[1] - u[1]) * (w[0] - u[0]);
        double d1 = CrossZ(a, b, c), d2 = CrossZ(a, b, d), d3 = CrossZ(c, d, a), d4 = CrossZ(c, d, b);
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    /// <summary>
    /// Treats the points as a closed ring and tests each edge against every non-adjacent edge (j ≥
    /// i + 2).
    /// </summary>
    public static bool Crosses(List<double[]> pts)
    {
        int n = pts.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
            {
                // Edge 0 and the closing edge share vertex 0, so they are adjacent. For n = 4 only
                // the pairs (0,2) and (1,3) are tested.
                if (i == 0 && j == n - 1) continue;
                if (SegCross(pts[i], pts[(i + 1) % n], pts[j], pts[(j + 1) % n])) return true;
            }
        return false;
    }

    /// <summary>
    /// Interleaves the points into the flat [x0, y0, x1, y1, …] layout used by MakeHatch, Poly,
    /// Inside and Area.
    /// </summary>
    static double[] Flat(List<double[]> pts) { var v = new double[pts.Count * 2]; for (int i = 0; i < pts.Count; i++) { v[2 * i] = pts[i][0]; v[2 * i + 1] = pts[i][1]; } return v; }

    /// <summary>Một dải (biên, biên) thành loop(s) cho REGION — 1 loop (hở) hoặc 2 (khép). Tự cắt → null.</summary>
    public static List<double[]>? Band(IList<XY> pts, bool closed, double a, double b, double width, out string? err)
    {
        // a and b are the signed offsets of the band's two edges; an error from either Side call
        // is passed through unchanged.
        var s1 = Side(pts, a, width, closed, out err); if (s1 == null) return null;
        var s2 = Side(pts, b, width, closed, out err); if (s2 == null) return null;
        if (!closed)
        {
            var loop = new List<double[]>(s1);
            // For path A→B the ring is s1(A), s1(B), s2(B), s2(A), so the band closes across both
            // path ends.
            for (int i = s2.Count - 1; i >= 0; i--) loop.Add(s2[i]);       // vòng kín mở đường
            if (Crosses(loop)) { err = "Biên tường tự cắt: đoạn quá ngắn hoặc đường dẫn giao nhau. Chưa tạo tường."; return null; }
            return new List<double[]> { Flat(loop) };
        }
        if (Crosses(s1) || Crosses(s2)) { err = "Biên tường khép kín tự cắt: đoạn quá ngắn hoặc đường dẫn giao nhau. Chưa tạo tường."; return null; }
        // The two rings are returned in side order; Reg later sorts them by area, and MakeHatch
        // detects the inner one with Inside.
        return new List<double[]> { Flat(s1), Flat(s2) };                  // dải vành khăn
    }

    // ------------------------------------------------------------- lớp HSKT
    public static readonly string[] KtLayerNames =
    {
        "KT-TRUC", "KT-KYHIEU", "KT-TENTRUC", "KT-COT", "KT-TUONG", "KT-CUA-DI", "KT-CUA-SO",
        "KT-GHICHU", "KT-HATCH", "KT-DIM", "KT-KHUAT", "KT-NHIN", "KT-MATCAT", "KT-VPORT", "KT-KHUNG", "KT-VUA"
    };

    /// <summary>Bảng màu/lineweight/linetype lớp KT-* theo hồ sơ DE. Trả false cho lớp không thuộc chương HSKT.</summary>
    public static bool HsktRow(string name, out short aci, out int lw, out string? lt)
    {
        // Unlisted names keep these defaults (colour 7, lineweight 13, no linetype) and the method
        // returns false.
        aci = 7; lw = 13; lt = null;
        // Matching ignores case, and a null name is treated as empty, which falls to default.
        switch ((name ?? "").ToUpperInvariant())
        {
            // lw is cast straight to LineWeightType in EnsureLayer, so each value here has to be a
            // defined lineweight.
            case "KT-TUONG": aci = 30; lw = 40; return true;
            case "KT-COT": aci = 50; lw = 40; return true;
            case "KT-KHUNG": case "KT-MATCAT": aci = 7; lw = 50; return true;
            case "KT-LANCAN": case "KT-NHIN": aci = 175; lw = 20; return true;
            case "KT-NHIN-XA": aci = 8; lw = 9; return true;
            case "KT-CHITIET": aci = 8; lw = 13; return true;
            case "KT-CUA-DI": case "KT-CUA-SO": aci = 151; lw = 13; return true;
            // The linetype name carries its own scale; EnsureLinetype builds it when missing.
            case "KT-KHUAT": aci = 75; lw = 13; lt = "KT-02-13"; return true;
            case "KT-TRUC": aci = 132; lw = 5; lt = "KT-04-13"; return true;
            case "KT-KYHIEU": aci = 131; lw = 5; return true;
            case "KT-DIM": aci = 254; lw = 9; return true;
            case "KT-NOITHAT": aci = 15; lw = 9; return true;
            case "KT-HATCH": case "KT-SAN": aci = 253; lw = 5; return true;
            case "KT-VUA": case "KT-TRAN": case "KT-BIEN-PHONG": aci = 8; lw = 9; return true;
            case "KT-CAODO": case "KT-GHICHU": case "KT-TEXT": case "KT-TENTRUC": case "KT-NHANCUA": aci = 7; lw = 13; return true;
            case "KT-TENHINH": aci = 7; lw = 25; return true;
            default: return false;
        }
    }

    /// <summary>
    /// An existing layer is returned as it is, even if its properties differ from the table. New
    /// layers come from HsktRow, a few extra names below, or defaults of colour 7, weight W13 and
    /// plotting on.
    /// </summary>
    public static Layer EnsureLayer(CadDocument doc, string name)
    {
        if (doc.Layers.TryGetValue(name, out var lay)) return lay;
        short aci; int lw; string? lt;
        bool known = HsktRow(name, out aci, out lw, out lt);
        // Despite its name, aciType holds the lineweight.
        var aciType = LineWeightType.W13;
        bool plot = true;
        if (known) aciType = (LineWeightType)(short)lw;
        else
        {
            // Unlike HsktRow, this switch is case-sensitive.
            switch (name)
            {
                case "KT-LINK-NOPLOT": aci = 8; aciType = LineWeightType.Default; plot = false; break;
                case "KT-VPORT": aci = 8; plot = false; break;
                case "KT-NGAN-PHONG": aci = 6; lt = null; plot = false; break;
                case "KT-MATCHLINE": aci = 6; aciType = LineWeightType.W50; lt = "KT-04-100"; break;
                case "KT-DOXE": aci = 8; break;
            }
        }
        lay = new Layer(name) { Color = new Color(aci), LineWeight = aciType, PlotFlag = plot };
        if (lt != null)
        {
            var t = EnsureLinetype(doc, lt);
            // If the linetype cannot be built, the layer keeps the default linetype.
            if (t != null) lay.LineType = t;
        }
        doc.Layers.Add(lay);
        return lay;
    }

    /// <summary>Linetype KT-02-* / KT-04-* suy ra từ tên (đơn vị = số cuối / 100).</summary>
    public static LineType? EnsureLinetype(CadDocument doc, string name)
    {
        // The digits after the six-character prefix divided by 100 give the unit. For example,
        // "KT-04-13" gives u = 0.13 and segments 3.12, −0.39, 0, −0.39. Negative lengths are gaps
        // and 0 is a dot.
        if (doc.LineTypes.TryGetValue(name, out var lt)) return lt;
        // Names shorter than seven characters, with a non-numeric or non-positive suffix, or with
        // an unknown prefix return null and add nothing.
        if (name.Length < 7 || !int.TryParse(name.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v <= 0) return null;
        double u = v / 100.0;
        double[] segs; string desc;
        if (name.StartsWith("KT-04-")) { segs = new[] { 24 * u, -3 * u, 0, -3 * u }; desc = "Long dash dot - thin axis"; }
        else if (name.StartsWith("KT-02-")) { segs = new[] { 12 * u, -3 * u }; desc = "Dashed thin hidden line"; }
        else return null;
        lt = new LineType(name) { Description = desc };
        foreach (double L in segs) lt.AddSegment(new LineType.Segment { Length = L });
        doc.LineTypes.Add(lt);
        return lt;
    }

    // ------------------------------------------------------------- HATCH
    static XY Rot(double x, double y, double a, double s) =>
        new XY(s * (x * System.Math.Cos(a) - y * System.Math.Sin(a)), s * (x * System.Math.Sin(a) + y * System.Math.Cos(a)));

    /// <summary>
    /// The base point and the repeat offset both lie perpendicular to the line direction, so
    /// parallel lines are exactly gap apart. An empty dash list draws continuous lines.
    /// </summary>
    static HatchPattern.Line PatLine(double a, double basePerp, double gap, IList<double>? dash) => new()
    {
        Angle = a,
        BasePoint = new XY(basePerp * System.Math.Cos(a + System.Math.PI / 2), basePerp * System.Math.Sin(a + System.Math.PI / 2)),
        Offset = new XY(gap * System.Math.Cos(a + System.Math.PI / 2), gap * System.Math.Sin(a + System.Math.PI / 2)),
        DashLengths = dash != null ? new List<double>(dash) : new List<double>()
    };

    // Hàng pattern AutoCAD: angle, x, y, ∆x, ∆y, rồi cặp gạch/khoảng (âm). Nguồn pattern.py AR-CONC.
    static readonly double[][] ConcRows =
    {
        new double[] { 50, 0, 0, 104.896, -149.807, 19.05, -209.55 },
        new double[] { 355, 0, 0, -51.76101082, 187.25814969, 15.24, -167.64058417 },
        new double[] { 100.4514447, 15.182007, -1.3282535, 145.5569059, -176.270089, 16.1900088, -178.0902446 },
        new double[] { 46.1842, 0, 50.8, 157.343, -224.71, 28.575, -314.325 },
        new double[] { 96.63555761, 22.5899, 47.2965, 218.33577212, -264.40480444, 24.28502314, -267.13560816 },
        new double[] { 351.18415117, 0, 50.8, 196.67912063, 280.88740361, 22.85996707, -251.45973192 },
        new double[] { 21, 25.4, 38.1, 104.89565868, -149.80652586, 19.05, -209.55 },
        new double[] { 326, 25.4, 38.1, -51.7604, 187.258, 15.24, -167.64 },
        new double[] { 71.451445, 38.0345326, 29.5779001, 145.5567546, -176.2700748, 16.1900088, -178.0899376 },
        new double[] { 37.5, 0, 0, 53.9242, 65.2018, 0, -165.608, 0, -170.18, 0, -168.275 },
        new double[] { 7.5, 0, 0, 79.3242, 90.6018, 0, -97.028, 0, -161.798, 0, -64.135 },
        new double[] { -32.5, -56.642, 0, 117.434, 68.0212, 0, -63.5, 0, -198.12, 0, -262.89 },
        new double[] { -42.5, -82.042, 0, 92.0344, 118.821, 0, -82.55, 0, -131.572, 0, -186.69 },
    };

    /// <summary>
    /// Row layout: angle in degrees, base x and y, offset x and y, then dash lengths. The base
    /// point is rotated by the whole pattern rotation. The offset is read in the line's own frame,
    /// so it is rotated by that line's final angle. Every length is multiplied by factor.
    /// </summary>
    static List<HatchPattern.Line> PatRows(double[][] rows, double factor, double rotation)
    {
        var outl = new List<HatchPattern.Line>();
        foreach (var r in rows)
        {
            double ang = rotation + System.Math.PI * r[0] / 180.0;
            var pl = new HatchPattern.Line
            {
                Angle = ang,
                BasePoint = Rot(r[1], r[2], rotation, factor),
                Offset = Rot(r[3], r[4], ang, factor),
                DashLengths = new List<double>()
            };
            for (int k = 5; k < r.Length; k++) pl.DashLengths.Add(r[k] * factor);
            outl.Add(pl);
        }
        return outl;
    }

    /// <summary>
    /// Material codes outside 1..6 yield no hatch, with 0 meaning none.
    /// </summary>
    public static Hatch? MakeHatch(CadDocument doc, IList<double[]> loops, int mat, double gap, double ang)
    {
        if (mat <= 0 || mat > 6) return null;
        var h = new Hatch { IsAssociative = false };
        h.Layer = EnsureLayer(doc, "KT-HATCH");
        SetPattern(h, mat, gap, ang);                                        // SetPattern đặt scale 1 + angle 0 — pattern mang sẵn hướng/độ rộng riêng
        foreach (var loop in loops)
        {
            // A loop is a hole when its first vertex lies inside another loop. For a closed wall
            // the inner ring's first vertex is inside the outer ring, so the inner ring becomes
            // the hole and the outer ring stays external.
            bool hole = loops.Any(o => !ReferenceEquals(o, loop) && Inside(o, loop[0], loop[1]));
            var bp = new Hatch.BoundaryPath { Flags = hole ? BoundaryPathFlags.Polyline : (BoundaryPathFlags.Polyline | BoundaryPathFlags.External) };
            var edge = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            for (int i = 0; i + 1 < loop.Length; i += 2) edge.Vertices.Add(new XYZ(loop[i], loop[i + 1], 0));
            bp.Edges.Add(edge);
            h.Paths.Add(bp);
        }
        return h;
    }

    /// <summary>Gán scale+angle HATCH trực tiếp qua backing field, bỏ qua kiểm tra của property.</summary>
    public static void SetScaleAngle(Hatch h, double scale, double ang)
    {
        // If either private field was not found, the ?. skips the write and that value stays
        // unchanged.
        HatchScaleField?.SetValue(h, scale);
        HatchAngleField?.SetValue(h, ang);
    }

    public static void SetPattern(Hatch h, int mat, double gap, double ang)
    {
        // Code 6 is a solid fill; the others get a custom line pattern named from HNames.
        h.IsSolid = mat == 6;
        if (mat == 6)
        {
            h.Pattern = HatchPattern.Solid;
            h.PatternType = HatchPatternType.PreDefined;
            SetScaleAngle(h, 1, 0);
            return;
        }
        var pat = new HatchPattern(HNames[mat]);
        if (mat == 2 || mat == 3)                                              // bê tông / BTCT: AR-CONC xoay ang - π/4
        {
            // Reinforced concrete adds one continuous line family at ang beneath the concrete
            // pattern.
            if (mat == 3) pat.Lines.Add(PatLine(ang, 0, gap, null));
            // The scale is gap / 50, so gap 70 scales the concrete rows by 1.4.
            pat.Lines.AddRange(PatRows(ConcRows, gap / 50.0, ang - System.Math.PI / 4));
        }
        else if (mat == 4) pat.Lines.Add(PatLine(ang, 0, gap, new[] { 1.5 * gap, -gap }));
        else pat.Lines.Add(PatLine(ang, 0, gap, null));
        h.Pattern = pat;
        h.PatternType = HatchPatternType.Custom;
        SetScaleAngle(h, 1, 0);
    }

    /// <summary>
    /// Unlike SetPattern, it applies the given scale and rotation directly, with no π/4 shift.
    /// </summary>
    public static HatchPattern ArConc(double sc, double ang)
    {
        var pat = new HatchPattern("AR-CONC");
        pat.Lines.AddRange(PatRows(ConcRows, sc, ang));
        return pat;
    }

    /// <summary>Even-odd: điểm nằm trong vòng.</summary>
    public static bool Inside(double[] loop, double x, double y)
    {
        // Casts a ray toward +x and flips the flag at each edge crossed. The division only runs
        // when the edge straddles y, so yj − yi is never zero there.
        bool ins = false;
        int m = loop.Length / 2;
        for (int i = 0, j = m - 1; i < m; j = i++)
        {
            double xi = loop[2 * i], yi = loop[2 * i + 1], xj = loop[2 * j], yj = loop[2 * j + 1];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) ins = !ins;
        }
        return ins;
    }

    /// <summary>
    /// Indexed by the WallOpts material code 0..6.
    /// </summary>
    static readonly string[] HNames = { "NONE", "KT-GACH", "KT-BT", "KT-BTCT", "KT-DA", "KT-CHUNG", "SOLID" };
    // Quét entity tìm KT_SOURCE hoặc hatch KT-GACH; nếu không có thì 0.7 × DIMSCALE (mặc định 100).
    public static double DefaultGap(CadDocument doc)
    {
        // The first entity found wins: a positive second KT_SOURCE value, or else the line spacing
        // of a single-line KT-GACH hatch.
        foreach (Entity e in doc.Entities)
        {
            var kt = Kx.Values(e, "KT_SOURCE");
            if (kt.Count >= 2 && kt[1] is double cum && cum > 0)
                return cum;
            if (e is Hatch { Pattern: { } p } && p.Name == "KT-GACH" && p.Lines.Count == 1)
            {
                var o = p.Lines[0].Offset;
                double gap = System.Math.Sqrt(o.X * o.X + o.Y * o.Y);
                if (gap > 0) return gap;
            }
        }
        double scale = 1;
        // A failed header read keeps scale 1.
        try { scale = doc.Header.DimensionScaleFactor; } catch { }
        // The fallback is 0.7 × DIMSCALE when DIMSCALE is above 1, otherwise 0.7 × 100 = 70;
        // DIMSCALE 50 gives 35.
        return 0.7 * (scale > 1 ? scale : 100.0);
    }
    /// <summary>
    /// Looked up once when the class initialises; SetScaleAngle writes through these fields.
    /// </summary>
    static readonly System.Reflection.FieldInfo? HatchScaleField = typeof(Hatch).GetField("_patternScale", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    static readonly System.Reflection.FieldInfo? HatchAngleField = typeof(Hatch).GetField("_patternAngle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    /// <summary>
    /// Turns a flat coordinate ring into a closed lightweight polyline on the given layer.
    /// </summary>
    private static LwPolyline Poly(double[] l, Layer layer)
    {
        var p = new LwPolyline { IsClosed = true, Layer = layer };
        for (int i = 0; i + 1 < l.Length; i += 2) p.Vertices.Add(new LwPolyline.Vertex(new XY(l[i], l[i + 1])));
        return p;
    }
    private static Region? Reg(List<double[]> loops, Layer layer)
    {
        var f = new AcisWriter.Face();
        foreach (var l in loops) f.Loops.Add(l);
        // Sorts loops by descending absolute area so the largest, outer ring comes first in the
        // face.
        f.Loops.Sort((x, y) => System.Math.Abs(Area(y)).CompareTo(System.Math.Abs(Area(x))));
        var d = AcisWriter.Region(new[] { f });
        // A null result from AcisWriter.Region gives null, which Make reports as a failed region.
        return d == null ? null : new Region { AcisData = d, Layer = layer };
    }
    /// <summary>
    /// Shoelace formula with signed area, positive for counter-clockwise rings. The unit square
    /// (0,0), (1,0), (1,1), (0,1) gives 1.
    /// </summary>
    public static double Area(double[] l)
    {
        double a = 0; int m = l.Length / 2;
        for (int i = 0; i < m; i++) { int j = (i + 1) % m; a += l[2 * i] * l[2 * j + 1] - l[2 * j] * l[2 * i + 1]; }
        return a / 2;
    }

    /// <summary>Một thao tác vẽ tường — trả chuỗi lỗi (UI toast) hoặc null; entity đã AddEntities vào ed.</summary>
    public static string? Make(CadEditor ed, IList<XY> path, bool closed, WallOpts o, out List<Entity> made)
    {
        made = new List<Entity>();
        if (path.Count < (closed ? 3 : 2)) return closed ? "Cần ít nhất 3 điểm để khép kín tường." : "Cần ít nhất 2 điểm.";
        // Writing !(Width > 0) also rejects NaN.
        if (o.Type == null && !(o.Width > 0)) return "Bề dày tường phải > 0.";
        var comp = KtWallTypes.CompOf(path, closed, o);
        var wt = comp.Layers;
        var off = KtWallTypes.Off(comp);
        // total is the larger of the core thickness and the full offset span; it serves as the
        // miter-length limit for the finish bands.
        double totW = wt.CoreT, total = System.Math.Max(totW, off.TotHi - off.TotLo);
        var main = Band(path, closed, off.Lo, off.Hi, totW, out string? err); if (main == null) return err;
        var plTp = new List<Tuple<List<double[]>, KtWallTypes.Fin>>();
        // Any failing finish band aborts the whole wall, with its message prefixed.
        foreach (var fin in off.Fins) { var pl = Band(path, closed, fin.A, fin.B, total, out err); if (pl == null) return "Lớp hoàn thiện: " + err; plTp.Add(Tuple.Create(pl, fin)); }
        var doc = ed.Doc;
        // When finishes exist, the core outline goes on KT-HATCH but borrows KT-TUONG's
        // lineweight.
        bool thick = plTp.Count > 0;
        Layer coreLay = EnsureLayer(doc, thick ? "KT-HATCH" : "KT-TUONG"), plasterLay = EnsureLayer(doc, "KT-VUA");
        Entity? ent = !closed ? (Entity?)Poly(main[0], coreLay) : Reg(main, coreLay); if (ent == null) return "Không tạo được REGION của tường khép kín.";
        if (thick) { var cl = EnsureLayer(doc, "KT-TUONG"); ent.LineWeight = cl.LineWeight; }
        string mat = wt.Hatch switch { 4 => "DA", 3 => "BTCT", 2 => "BT", _ => "GACH" };
        // The thickness label is formatted invariantly; for example, core 200 gives "T200". A null
        // floor becomes "T1".
        Kx.Set(ent, "KT_QTY", "W", "T" + wt.CoreT.ToString("0.##", CultureInfo.InvariantCulture), o.Floor ?? "T1", mat, o.Height, wt.CoreT);
        if (thick) Kx.Set(ent, "KT_WALL_CORE", (short)1);
        KtWallTypes.WriteAxes(ent, new[] { comp });
        // The finally block ensures End runs even if adding an entity throws.
        ed.Begin("Vẽ tường " + (closed ? "khép kín" : (path.Count - 1) + " đoạn"));
        try
        {
            ed.AddEntities(new List<Entity> { ent }, "Thêm đối tượng");
            made.Add(ent);
            // A zero Gap falls back to DefaultGap.
            double gap = o.Gap > 0 ? o.Gap : DefaultGap(doc);
            // The hatch is built only when auto-hatch is on, from the core loops and the wall
            // type's hatch code; code 0 gives no hatch.
            Hatch? hatch = ScriptCmds.KtAutoHatch ? MakeHatch(doc, main, wt.Hatch, gap, o.Angle) : null;
            if (hatch != null)
            {
                // Links the hatch to its wall through the wall's handle.
                Kx.Set(hatch, "KT_OWNER", ent.Handle);
                ed.AddEntities(new List<Entity> { hatch }, "Thêm đối tượng");
                made.Add(hatch);
            }
            foreach (var item in plTp)
            {
                var loops = item.Item1;
                // Finish bands follow the same rule as the core: a polyline for open paths and a
                // region for closed ones. A failed region is simply skipped.
                Entity? pl = !closed ? (Entity?)Poly(loops[0], plasterLay) : Reg(loops, plasterLay);
                if (pl != null)
                {
                    Kx.Set(pl, "KT_FINISH_OWNER", ent.Handle);
                    Kx.Set(pl, "KT_PLASTER", item.Item2.Cum);
                    Kx.Set(pl, "KT_FINISH_MAT", item.Item2.Mat);
                    if (!string.IsNullOrEmpty(item.Item2.Material)) Kx.Set(pl, "LORLEFEN_MAT", item.Item2.Material);
                    ed.AddEntities(new List<Entity> { pl }, "Thêm đối tượng");
                    made.Add(pl);
                }
            }
        }
        finally { ed.End(); }
        ed.LastNote = "Đã vẽ tường (" + o.Describe() + ")" + (closed ? " — REGION khép kín" : "");
        return null;
    }
}
