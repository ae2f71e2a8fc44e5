/*
 * Turns nested-list building data into a permit drawing set. FromData reads the rows into a House
 * whose lot, footprint, columns and axes are rotated into a frame with u along the first lot edge
 * and v across it. SitePlan, Utilities, FoundationPlan and FoundationSection each make a Pen whose
 * origin offset moves that frame into model space. Each of them adds entities to the Pen's Out
 * list through small helpers, hands the list to the editor, and then adds any dimensions
 * separately. SitePlan and Utilities share Site for the lot, road and neighbour labels, and every
 * drawing method returns its bounding box as [x0, y0, x1, y1].
 */
using Clipper2Lib;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Bộ bản vẽ phục vụ xin giấy phép xây dựng, dựng từ dữ liệu công trình vừa vẽ:
/// mặt bằng tổng thể kèm bảng chỉ tiêu, sơ đồ đấu nối hạ tầng, mặt bằng móng và mặt cắt móng.
/// </summary>
public static class KtPermit
{
    /// <summary>
    /// Used where the text must not change with culture, such as the scale ratio and tag numbers.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Used for areas, ratios and lengths, so they print with the Vietnamese digit grouping and
    /// decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo VI = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Text and distances for the site drawings. Setback and Road are in millimetres and are shown
    /// divided by 1000 as metres. Road is raised to at least 3000 wherever it is used. NorthDeg
    /// turns the north arrow counter-clockwise from +x, so the default 90 points it up the sheet.
    /// </summary>
    public sealed class Info
    {
        public string Owner = "", Address = "", Parcel = "", Street = "ĐƯỜNG HIỆN TRẠNG";
        public double Setback, Road = 6000, NorthDeg = 90;
    }
    /// <summary>
    /// Geometry is in the u/v frame in millimetres, while Floors holds areas in m² and Height is in
    /// metres. Storeys counts rows that are not a tum, and Tum is set if any row is one.
    /// </summary>
    public sealed class House
    {
        public List<double[]> Lot = new(), Foot = new();
        public List<List<double[]>> Cols = new();
        public List<Tuple<string, double[], double[]>> Axes = new();
        public List<Tuple<string, double>> Floors = new();     // tầng → diện tích
        public double Height; public int Storeys; public bool Tum;
    }

    static List<object>? L(object? o) => o as List<object>;
    /// <summary>
    /// Any value that is not a double, including an integer, reads as 0.
    /// </summary>
    static double D(object? o) => o is double d ? d : 0;
    /// <summary>
    /// Returns null unless the list has at least two entries and the first two are both doubles.
    /// Extra entries are ignored.
    /// </summary>
    static double[]? P(object? o) { var l = L(o); return l != null && l.Count >= 2 && l[0] is double a && l[1] is double b ? new[] { a, b } : null; }
    /// <summary>
    /// Pairs a flat list into points, so [1,2,3,4,5] gives (1,2),(3,4); a trailing odd value is
    /// dropped.
    /// </summary>
    static List<double[]> Flat(object? o)
    {
        var l = L(o); var r = new List<double[]>();
        if (l == null) return r;
        for (int i = 0; i + 1 < l.Count; i += 2) r.Add(new[] { D(l[i]), D(l[i + 1]) });
        return r;
    }

    /// <summary>
    /// Each row must have at least 15 entries, and r[14] must hold at least 5 entries whose first
    /// two are points. Other rows are skipped without counting as kept. Returns null for data that
    /// does not parse to a non-empty list, or when the lot ends up with fewer than 3 points.
    /// </summary>
    public static House? FromData(string data)
    {
        var rules = L(KtSection.ReadSexp(data));
        if (rules == null || rules.Count == 0) return null;
        var h = new House();
        for (int ri = 0; ri < rules.Count; ri++)
        {
            var r = L(rules[ri]);
            if (r == null || r.Count < 15) continue;
            var axis = L(r[14]);
            if (axis == null || axis.Count < 5) continue;
            var ori = P(axis[0]); var othr = P(axis[1]);
            if (ori == null || othr == null) continue;
            double ax = othr[0] - ori[0], ay = othr[1] - ori[1];
            double ale = Math.Sqrt(ax * ax + ay * ay);
            // An axis shorter than 1 unit would make the unit vector below divide by almost zero,
            // so that row is dropped.
            if (ale < 1) continue;
            double fux = ax / ale, fuy = ay / ale; // u ∥ mặt tiền, v vuông góc
            // Translates a point by ori and rotates it into the frame. For example, with ori (0,0)
            // and othr (0,10), fu is (0,1), and (5,0) maps to u=0, v=-5.
            Func<double[], double[]> toUV = (q) =>
            {
                double dx = q[0] - ori[0], dy = q[1] - ori[1];
                return new[] { dx * fux + dy * fuy, -dx * fuy + dy * fux };
            };
            // đa giác sàn tầng này: outline (cờ 0)
            var polys = new List<List<double[]>>();
            // Entries of r[5] are [flat coordinates, …, flag]; only pieces with flag 0 become
            // outline polygons, and those with fewer than 3 points are dropped.
            foreach (var f in L(r[5]) ?? new List<object>())
            {
                var fl = L(f);
                if (fl == null || fl.Count < 3 || D(fl[2]) != 0) continue;
                var pl = Flat(fl[0]).Select(toUV).ToList();
                if (pl.Count >= 3) polys.Add(pl);
            }
            var outer = Outer(polys);
            // The fallback number is the row index plus one, so skipped rows still count toward
            // it.
            string name = (r[0] as string) ?? "TẦNG " + (ri + 1);
            // A row is a tum when its name contains "TUM" in any letter case, and such a row adds
            // no storey.
            bool tum = name.ToUpperInvariant().Contains("TUM");
            // Converts mm² to m², so a 5000 × 12000 mm outline gives 60. A row without an outline
            // records 0.
            double amt = outer != null ? Math.Abs(Area(outer)) / 1e6 : 0;
            h.Floors.Add(Tuple.Create(name, amt));
            var hp = L(r[12]);
            // The second entry of r[12] is added as millimetres converted to metres, and tum rows
            // add their height too.
            if (hp != null && hp.Count >= 2) h.Height += D(hp[1]) / 1000;
            if (tum) h.Tum = true; else h.Storeys++;
            // Lot, footprint, columns and grid axes come only from the first kept row. Later rows add
            // only a floor name, an area, a height and a storey or tum count.
            if (h.Floors.Count == 1)
            {
                // Takes the first four axis entries, which are points, and joins their coordinates
                // into one flat list. The lot is therefore those four corners, with axis[0] at
                // (0,0) and axis[1] on the +u side.
                h.Lot = Flat(axis.Take(4).SelectMany(q => L(q) ?? new List<object>()).ToList()).Select(toUV).ToList();
                if (outer != null) h.Foot = outer;
                // Each entry of r[9] is one column outline; any with fewer than 3 points are
                // dropped.
                foreach (var c in L(r[9]) ?? new List<object>())
                {
                    var pl = Flat(c).Select(toUV).ToList();
                    if (pl.Count >= 3) h.Cols.Add(pl);
                }
                // Each axis entry is [label, start point, end point]. A missing label becomes "",
                // and an entry whose start or end is not a point is skipped.
                foreach (var ba in L(r[13]) ?? new List<object>())
                {
                    var bl = L(ba);
                    if (bl == null || bl.Count < 3) continue;
                    var s = P(bl[1]); var e = P(bl[2]);
                    if (s != null && e != null) h.Axes.Add(Tuple.Create(bl[0] as string ?? "", toUV(s), toUV(e)));
                }
            }
        }
        if (h.Lot.Count < 3) return null;
        return h;
    }

    /// <summary>Viền ngoài = polygon diện tích lớn nhất.</summary>
    static List<double[]>? Outer(List<List<double[]>> polys)
    {
        if (polys.Count == 0) return null;
        // hợp các đa giác, nới ra 30 mm rồi co lại 30 mm để lấp khe hở giữa các mảnh
        var joined = Clipper.InflatePaths(Clipper.InflatePaths(
            Clipper.Union(new PathsD(polys.Select(p => new PathD(p.Select(q => new PointD(q[0], q[1]))))),
                FillRule.NonZero), 30, JoinType.Miter, EndType.Polygon, 2, 4), -30, JoinType.Miter, EndType.Polygon, 2, 4);
        // The inflate and deflate steps use miter joins (limit 2, precision 4), and the result can
        // hold several paths. The largest by absolute area is the outline, so holes and smaller
        // islands are dropped.
        var pp = joined.OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
        // The path may run either way round, so callers take Math.Abs of its area.
        return pp == null || pp.Count < 3 ? null : pp.Select(q => new[] { q.x, q.y }).ToList();
    }

    /// <summary>
    /// Shoelace formula giving a signed area that is positive for counter-clockwise order. The
    /// square (0,0),(2,0),(2,2),(0,2) gives terms 0+4+4+0 = 8, halved to 4.
    /// </summary>
    static double Area(List<double[]> p)
    {
        double acc = 0;
        for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; acc += a[0] * b[1] - b[0] * a[1]; }
        return acc / 2;
    }

    // ---------- vẽ ----------
    sealed class Pen
    {
        /// <summary>
        /// Ox and Oy are added to every coordinate, while S only sizes text and symbols and never
        /// scales the geometry itself.
        /// </summary>
        public CadDocument Doc = null!; public double S, Ox, Oy;
        public double X(double x) => Ox + x; public double Y(double y) => Oy + y;
        /// <summary>
        /// Entities build up here until the drawing method passes the whole list to the editor in
        /// one call.
        /// </summary>
        public List<Entity> Out = new();
    }

    static Layer Lay(CadDocument doc, string name, short aci, LineWeightType lw = LineWeightType.ByLayer, string? lt = null)
    {
        // Colour, line weight and line type are applied only when the layer did not exist before,
        // so an existing layer keeps its settings.
        bool fresh = !doc.Layers.Contains(name);
        var l = KtWalls.EnsureLayer(doc, name);
        if (fresh) { l.Color = new Color(aci); if (lw != LineWeightType.ByLayer) l.LineWeight = lw; if (lt != null) { var t = LineTypeOf(doc, lt); if (t != null) l.LineType = t; } }
        return l;
    }
    static LineType? LineTypeOf(CadDocument doc, string name)
    {
        // Looks in the document first and only then builds the line type from the library and
        // registers it. Null means the layer keeps its current line type.
        if (doc.LineTypes.TryGetValue(name, out var lt)) return lt;
        var d = LinetypeLib.Find(name); if (d == null) return null;
        lt = LinetypeLib.Make(d); doc.LineTypes.Add(lt); return lt;
    }
    /// <summary>
    /// Style lookup order is KT-TEXT, then DALMERIX, then Standard. With none of them, the text keeps
    /// its default style.
    /// </summary>
    static TextStyle? Style(CadDocument doc)
        => doc.TextStyles.TryGetValue("KT-TEXT", out var t) ? t
         : doc.TextStyles.TryGetValue("DALMERIX", out t) ? t
         : doc.TextStyles.TryGetValue("Standard", out t) ? t : null;

    static LwPolyline Poly(Pen p, IList<double[]> pts, Layer ly, bool closed)
    {
        var pl = new LwPolyline { IsClosed = closed, Layer = ly };
        foreach (var q in pts) pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(p.X(q[0]), p.Y(q[1]))));
        p.Out.Add(pl); return pl;
    }
    static void Ln(Pen p, double x0, double y0, double x1, double y1, Layer ly)
        => p.Out.Add(new Line { StartPoint = new CSMath.XYZ(p.X(x0), p.Y(y0), 0), EndPoint = new CSMath.XYZ(p.X(x1), p.Y(y1), 0), Layer = ly });
    static void Rect(Pen p, double x0, double y0, double x1, double y1, Layer ly)
        => Poly(p, new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } }, ly, true);
    static void Circ(Pen p, double x, double y, double r, Layer ly)
        => p.Out.Add(new Circle { Center = new CSMath.XYZ(p.X(x), p.Y(y), 0), Radius = r, Layer = ly });
    /// <summary>
    /// Height is in drawing units, and callers pass a paper size times S; at S=100, 2.5*S gives
    /// 250. A nonzero width sets the wrapping width.
    /// </summary>
    static MText Txt(Pen p, double x, double y, string s, double h, Layer ly, double ang = 0, bool left = false, double width = 0)
    {
        var t = new MText
        {
            InsertPoint = new CSMath.XYZ(p.X(x), p.Y(y), 0),
            Height = h, Value = s, Layer = ly, RectangleWidth = width,
            AttachmentPoint = left ? AttachmentPointType.MiddleLeft : AttachmentPointType.MiddleCenter,
            LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1.0,
        };
        // A nonzero angle is set as a unit direction vector on AlignmentPoint, which rotates the
        // text.
        if (Math.Abs(ang) > 1e-9) t.AlignmentPoint = new CSMath.XYZ(Math.Cos(ang), Math.Sin(ang), 0);
        var s2 = Style(p.Doc); if (s2 != null) t.Style = s2;
        p.Out.Add(t); return t;
    }
    /// <summary>Tiêu đề bản vẽ: tên gạch dưới, dòng phụ (nếu có), tỉ lệ.</summary>
    static void Title(Pen p, double cx, double y, string title, double S, string? sub = null)
    {
        var ly = KtWalls.EnsureLayer(p.Doc, "KT-GHICHU");
        // The \L and \l codes turn underlining on and off around the title.
        Txt(p, cx, y, "\\L" + title + "\\l", 5 * S, ly);
        double yy = y - 6.5 * S;
        // A subtitle moves the scale line down by another 5*S.
        if (!string.IsNullOrEmpty(sub)) { Txt(p, cx, yy, sub, 3 * S, ly); yy -= 5 * S; }
        // S is printed with no decimals, so S=100 gives "TỈ LỆ 1:100".
        Txt(p, cx, yy, "TỈ LỆ 1:" + S.ToString("0", IC), 2.5 * S, ly);
    }
    /// <summary>
    /// Draws a circled number: the circle has radius 1.8*S and the digits are 2.2*S high.
    /// </summary>
    static void Tag(Pen p, double x, double y, int n, double S, Layer ly)
    { Circ(p, x, y, 1.8 * S, ly); Txt(p, x, y, n.ToString(IC), 2.2 * S, ly); }

    static Hatch Solid(Pen p, IList<double[]> pts, Layer ly)
    {
        // The hatch has one external polyline boundary built from the pen-shifted points, and it
        // is not associative.
        var h = new Hatch { IsAssociative = false, IsSolid = true, Layer = ly };
        h.Pattern = HatchPattern.Solid;
        var bp = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
        var poly = new Hatch.BoundaryPath.Polyline { IsClosed = true };
        foreach (var q in pts) poly.Vertices.Add(new CSMath.XYZ(p.X(q[0]), p.Y(q[1]), 0));
        bp.Edges.Add(poly); h.Paths.Add(bp); p.Out.Add(h); return h;
    }

    /// <summary>Hatch vật liệu theo đa giác, khoảng cách nét = mặc định × gapK, góc 45°.</summary>
    static void Mat(Pen p, IList<double[]> pts, int mat, double gapK = 1.0)
    {
        // Packs the points into one interleaved x,y array already shifted by the pen origin,
        // forming a single loop.
        var uv = new double[pts.Count * 2];
        for (int i = 0; i < pts.Count; i++) { uv[2 * i] = p.X(pts[i][0]); uv[2 * i + 1] = p.Y(pts[i][1]); }
        var h = KtWalls.MakeHatch(p.Doc, new List<double[]> { uv }, mat,
            KtWalls.DefaultGap(p.Doc) * gapK, Math.PI / 4);
        // When no hatch comes back, nothing is added.
        if (h != null) p.Out.Add(h);
    }

    static void North(Pen p, double x, double y, double deg, double S)
    {
        var ly = Lay(p.Doc, "KT-KYHIEU", 7);
        // At S=100 the circle radius is 700 and the tip sits 805 from the centre along the
        // direction deg.
        double r = 7 * S, a = deg * Math.PI / 180;
        Circ(p, x, y, r, ly);
        // Rotates local (u,v) offsets by the arrow angle around the centre (x, y).
        Func<double, double, double[]> R = (u, v) => new[]
            { x + u * Math.Cos(a) - v * Math.Sin(a), y + u * Math.Sin(a) + v * Math.Cos(a) };
        var t = R(r * 1.15, 0); var l = R(-r * 0.6, r * 0.45);
        var mid = R(-r * 0.3, 0); var rr = R(-r * 0.6, -r * 0.45);
        // Fills only the tip, left wing and notch, so half of the arrowhead is solid while the
        // outline includes both wings.
        Solid(p, new[] { t, l, mid }, ly);
        Poly(p, new[] { t, l, mid, rr }, ly, true);
        // The "B" label sits 3*S beyond the tip, which is 1105 from the centre at S=100.
        var lab = R(r * 1.15 + 3 * S, 0);
        Txt(p, lab[0], lab[1], "B", 4 * S, ly);
    }

    static void Dim(Pen p, List<Dimension> dims, double x0, double y0, double x1, double y1, double lx, double ly, bool horizontal)
    {
        // Both measured points and the dimension-line position go through the pen offset. The
        // rotation is 0 for horizontal and π/2 for vertical.
        var d = KtDims.Linear(new CSMath.XYZ(p.X(x0), p.Y(y0), 0), new CSMath.XYZ(p.X(x1), p.Y(y1), 0),
                              p.X(lx), p.Y(ly), horizontal ? 0 : Math.PI / 2);
        dims.Add(d);
    }
    static string? AddDims(CadEditor ed, List<Dimension> dims, double S)
    {
        // Returns null without doing anything when no dimensions were collected.
        if (dims.Count == 0) return null;
        var st = KtDims.EnsureStyle(ed.Doc, S);
        var ld = KtWalls.EnsureLayer(ed.Doc, "KT-DIM");
        var ents = new List<Entity>();
        // Each dimension gets the shared style, layer and text settings before it is prepared. The
        // first non-null error is returned at once, and because the list is only handed over after
        // the loop, none of the dimensions are added.
        foreach (var d in dims) { d.Style = st; d.Layer = ld; d.AttachmentPoint = AttachmentPointType.MiddleCenter; d.LineSpacingFactor = 1.0; d.LineSpacingStyle = LineSpacingStyleType.AtLeast; var err = DimGen.Prepare(d, ed.Doc); if (err != null) return err; ents.Add(d); }
        ed.AddEntities(ents, "Kích thước");
        return null;
    }

    /// <summary>
    /// Returns [minX, minY, maxX, maxY]. For an empty input the box stays inverted at MaxValue and
    /// MinValue.
    /// </summary>
    static double[] Box(IEnumerable<double[]> pts)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var q in pts) { x0 = Math.Min(x0, q[0]); y0 = Math.Min(y0, q[1]); x1 = Math.Max(x1, q[0]); y1 = Math.Max(y1, q[1]); }
        return new[] { x0, y0, x1, y1 };
    }
    /// <summary>
    /// Uses the vi-VN format, so 1234.5 prints as "1.234,50 m²".
    /// </summary>
    static string M2(double v) => v.ToString("#,0.00", VI) + " m²";

    /// <summary>Mặt bằng tổng thể + bảng chỉ tiêu.</summary>
    public static double[] SitePlan(CadEditor ed, House h, Info inf, double x0, double y0, double S)
    {
        var doc = ed.Doc;
        // lộ giới tối thiểu 3 m
        double rd = Math.Max(3000, inf.Road);
        var bx = Box(h.Lot);
        // Puts the lot's left edge 6000 to the right of x0. v=0, the road edge, is raised by the
        // road width plus 14*S to leave room for the title; at S=100 with a 6000 road, Oy is y0 +
        // 7400.
        var opts = new Pen { Doc = doc, S = S, Ox = x0 - bx[0] + 6000, Oy = y0 + rd + 14 * S };
        // Draws with the footprint hatched and the road label on the left.
        var o = Site(opts, h, inf, S, true, false);
        var txt = KtWalls.EnsureLayer(doc, "KT-GHICHU");
        var setLy = Lay(doc, "KT-CHIGIOI", 1, LineWeightType.ByLayer, "DASHED");
        // The red-line label sits 450 below v=0, inside the road strip that Site draws.
        Txt(opts, o[0] + 300, -450, "CHỈ GIỚI ĐƯỜNG ĐỎ", 2.2 * S, txt, left: true);
        // The setback line and its label appear only for a setback over 1 mm; the label prints it
        // in metres, so 3500 shows as "3,5".
        if (inf.Setback > 1)
        {
            Ln(opts, o[0], inf.Setback, o[2], inf.Setback, setLy);
            Txt(opts, (o[0] + o[2]) / 2, inf.Setback + 600, "CHỈ GIỚI XÂY DỰNG (LÙI " + (inf.Setback / 1000).ToString("0.##", VI) + " m)", 2.5 * S, txt);
        }

        if (h.Foot.Count >= 3)
        {
            var fb = Box(h.Foot);
            Txt(opts, (fb[0] + fb[2]) / 2, (fb[1] + fb[3]) / 2, "CÔNG TRÌNH XÂY MỚI\\P" + h.Storeys +
                    " TẦNG" + (h.Tum ? " + TUM" : ""), 3.5 * S, txt);
            // mũi tên lối vào từ phía đường
            var nk = Lay(doc, "KT-KYHIEU", 7);
            // The entry arrow is at 72% of the footprint width. It runs from 35% of the road width
            // below the edge to 300 short of the footprint front, with an 800-long, 700-wide head.
            double nax = fb[0] + (fb[2] - fb[0]) * 0.72;
            Ln(opts, nax, -rd * 0.35, nax, fb[1] - 300, nk);
            Solid(opts, new[] { new[] { nax, fb[1] - 300 }, new[] { nax - 350, fb[1] - 1100 }, new[] { nax + 350, fb[1] - 1100 } }, nk);
            Txt(opts, nax + 500, -rd * 0.3, "LỐI VÀO", 2.5 * S, txt, left: true);
        }
        // The north arrow goes 2600 to the right of the lot box and 1200 below its top.
        North(opts, o[2] + 2600, o[3] - 1200, inf.NorthDeg, S);

        var dims = new List<Dimension>();
        // Both lot-width points are at v=0, and the dimension line sits 9*S above the lot.
        Dim(opts, dims, bx[0], 0, bx[2], 0, 0, bx[3] + 9 * S, true);        // ngang lô
        Dim(opts, dims, bx[0], 0, bx[0], bx[3], bx[0] - 4000, 0, false);   // dọc lô
        if (inf.Setback > 1) Dim(opts, dims, bx[2], 0, bx[2], inf.Setback, bx[2] + 1500, 0, false);
        if (h.Foot.Count >= 3)
        {
            var fb = Box(h.Foot);
            // The footprint width is dimensioned only when it differs from the lot width by more
            // than 50 mm.
            if (Math.Abs((fb[2] - fb[0]) - (bx[2] - bx[0])) > 50)
                Dim(opts, dims, fb[0], fb[3], fb[2], fb[3], 0, bx[3] + 4.5 * S, true);
            // The distance from the road edge to the footprint front is dimensioned only when it
            // is over 50 mm.
            if (fb[1] > 50)
                Dim(opts, dims, bx[0], 0, bx[0], fb[1], bx[0] - 2000, 0, false);
        }
        Title(opts, (o[0] + o[2]) / 2, -rd - 14 * S, "MẶT BẰNG TỔNG THỂ", S, "(VỊ TRÍ CÔNG TRÌNH TRÊN LÔ ĐẤT)");
        // Entities go in first, and the dimensions follow as their own addition.
        ed.AddEntities(opts.Out, "Mặt bằng tổng thể");
        AddDims(ed, dims, S);

        // bảng chỉ tiêu: lấy từ hình học vừa vẽ
        double landM2 = Math.Abs(Area(h.Lot)) / 1e6;
        // The area comes from the polygon, not its box, and a missing footprint gives 0 and 0%
        // density.
        double footM2 = h.Foot.Count >= 3 ? Math.Abs(Area(h.Foot)) / 1e6 : 0;
        double totalM2 = h.Floors.Sum(f => f.Item2);
        var rows = new List<string[]>();
        // Rows are numbered as they are added, so leaving out an optional owner, address or parcel
        // shifts the numbers.
        void add(string k, string v) => rows.Add(new[] { (rows.Count + 1).ToString(IC), k, v });
        if (!string.IsNullOrWhiteSpace(inf.Owner)) add("Chủ đầu tư", inf.Owner);
        if (!string.IsNullOrWhiteSpace(inf.Address)) add("Địa điểm xây dựng", inf.Address);
        if (!string.IsNullOrWhiteSpace(inf.Parcel)) add("Thửa đất (tờ bản đồ / số thửa)", inf.Parcel);
        add("Loại công trình", "Nhà ở riêng lẻ");
        add("Diện tích lô đất", M2(landM2));
        add("Diện tích xây dựng (tầng 1)", M2(footM2));
        // Density is footprint over land as a percentage; 60 over 80 m² prints "75,0 %". With no
        // land area it shows "-".
        add("Mật độ xây dựng", landM2 > 0 ? (footM2 / landM2 * 100).ToString("0.0", VI) + " %" : "-");
        // Floor labels drop the "MẶT BẰNG " prefix and are lowercased in vi-VN.
        foreach (var f in h.Floors) add("Diện tích sàn " + f.Item1.Replace("MẶT BẰNG ", "").ToLower(VI), M2(f.Item2));
        add("Tổng diện tích sàn xây dựng", M2(totalM2));
        // The land-use ratio is the total floor area divided by the land area, printed with two
        // decimals.
        add("Hệ số sử dụng đất", landM2 > 0 ? (totalM2 / landM2).ToString("0.00", VI) + " lần" : "-");
        add("Số tầng", h.Storeys + " tầng" + (h.Tum ? " + tum" : ""));
        add("Chiều cao công trình (tới sàn mái" + (h.Tum ? " tum" : "") + ")", h.Height.ToString("0.00", VI) + " m");
        add("Cốt nền tầng 1", "±0.000");
        // The table's top-left corner is 12000 to the right of the lot box, level with 3*S above
        // the lot top.
        double tx = opts.X(bx[2] + 12000), ty = opts.Y(bx[3] + 3 * S);
        // Column widths grow by 0.66 per character of the longest cell plus 3, clamped to 20–40
        // and 20–64. A 30-character key gives 22.8.
        double wk = Math.Max(20, Math.Min(40, 0.66 * rows.Max(r => r[1].Length) + 3));
        double wv = Math.Max(20, Math.Min(64, 0.66 * rows.Max(r => r[2].Length) + 3));
        var st = KtTables.Make(ed, "BẢNG THỐNG KÊ CHỈ TIÊU CÔNG TRÌNH",
            new[] { "STT", "Chỉ tiêu", "Giá trị" }, rows, tx, ty, 2.5 * S, new double?[] { 5, wk, wv }, "KT_SITETABLE", null);
        ed.AddEntities(new List<Entity> { st }, "Bảng chỉ tiêu");
        // The widths are multiplied by the 2.5*S text height, so wk=22.8 and wv=20 at S=100 give
        // 250 × 47.8 = 11950.
        double tw = 2.5 * S * (5 + wk + wv);

        // The returned box covers both the lot drawing and the table.
        return new[] { x0, y0, Math.Max(opts.X(bx[2] + 8000), tx + tw), Math.Max(opts.Y(bx[3] + 16 * S), ty) };
    }

    /// <summary>Sơ đồ đấu nối hạ tầng: điện, nước, thoát — vị trí đấu nối + công tơ + đường ống vào nhà.</summary>
    public static double[] Utilities(CadEditor ed, House h, Info inf, double x0, double y0, double S)
    {
        var doc = ed.Doc;
        double rd = Math.Max(3000, inf.Road);
        var bx = Box(h.Lot);
        // Uses the same origin formula as SitePlan, so the same x0, y0 and S place the lot
        // identically.
        var opts = new Pen { Doc = doc, S = S, Ox = x0 - bx[0] + 6000, Oy = y0 + rd + 14 * S };
        // The footprint is not hatched, and the road label is moved to the right.
        var o = Site(opts, h, inf, S, false, true);            // không hatch công trình, tên đường bên phải
        var txt = KtWalls.EnsureLayer(doc, "KT-GHICHU");

        var eLy = Lay(doc, "DN-DAUNOI-DIEN", 1, LineWeightType.W35, "DASHED");
        var wLy = Lay(doc, "DN-DAUNOI-CAPNUOC", 5, LineWeightType.W35);
        var sLy = Lay(doc, "DN-DAUNOI-NUOCTHAI", 6, LineWeightType.W35);
        var rLy = Lay(doc, "DN-DAUNOI-NUOCMUA", 4, LineWeightType.W35, "DASHED");
        // With no footprint, the lot box stands in and every service is placed across the lot.
        var fb = h.Foot.Count >= 3 ? Box(h.Foot) : o;
        double W = fb[2] - fb[0], topY = fb[1];
        double s2 = 2.6 * S;

        // ---- ĐIỆN: công tơ mặt tiền + tủ điện tổng + dây vào nhà ----
        double ex = fb[0] + W * 0.16;
        // The power line rises from 85% of the road width below the edge to just under the
        // footprint front. The meter box spans topY-50 to topY+550, and the panel at
        // topY+2200..2800 is half filled.
        Ln(opts, ex, -rd * 0.85, ex, topY - 50, eLy);            // dây từ điểm đấu nối
        Tag(opts, ex - s2, -rd * 0.85, 1, S, eLy);
        // The box width is 10% of the footprint width, capped at 500.
        double ebw = Math.Min(500, W * 0.1);
        Rect(opts, ex - ebw / 2, topY - 50, ex + ebw / 2, topY + 550, eLy);   // hộp công tơ
        Tag(opts, ex - s2, topY + 250, 2, S, eLy);
        Ln(opts, ex, topY + 550, ex, topY + 2200, eLy);          // dây vào tủ điện tổng
        var td = new[] { new[] { ex - ebw / 2, topY + 2200 }, new[] { ex + ebw / 2, topY + 2200 },
                         new[] { ex + ebw / 2, topY + 2800 }, new[] { ex - ebw / 2, topY + 2800 } };
        Poly(opts, td, eLy, true); Solid(opts, new[] { td[0], td[1], td[2] }, eLy);
        Tag(opts, ex - s2, topY + 2500, 3, S, eLy);

        // ---- NƯỚC SẠCH: vào từ phía lộ giới, đồng hồ ở mặt tiền, bể nước trong nhà ----
        double wx = fb[0] + W * 0.45, ww = Math.Min(1800, W * 0.3);
        // The water pipe stops at -600 and starts again at -100, leaving a gap around the meter
        // circle centred at -350 with radius 250.
        Ln(opts, wx, -rd * 0.65, wx, -600, wLy);
        Tag(opts, wx + s2, -rd * 0.65, 4, S, wLy);
        Circ(opts, wx, -350, 250, wLy);
        Tag(opts, wx + s2, -350, 5, S, wLy);
        Ln(opts, wx, -100, wx, topY + 1000, wLy);
        // The tank width is 30% of the footprint width, capped at 1800.
        Rect(opts, wx - ww / 2, topY + 1000, wx + ww / 2, topY + 2600, wLy);  // bể nước
        Tag(opts, wx, topY + 1800, 6, S, wLy);

        // ---- THOÁT: bể tự hoại → hố ga → cống chung ----
        double sx = fb[0] + W * 0.8, sw = Math.Min(2000, W * 0.3);
        // The septic tank spans topY+600 to topY+3100. The manhole spans -300 to 400, across the
        // road edge. The arrow at 40% of the road width points away from the lot toward the sewer.
        Rect(opts, sx - sw / 2, topY + 600, sx + sw / 2, topY + 3100, sLy);
        Tag(opts, sx, topY + 1850, 7, S, sLy);
        Ln(opts, sx, topY + 600, sx, 400, sLy);
        Rect(opts, sx - 350, -300, sx + 350, 400, sLy);          // hố ga
        Tag(opts, sx + s2, 50, 8, S, sLy);
        Ln(opts, sx, -300, sx, -rd * 0.4, sLy);
        Solid(opts, new[] { new[] { sx, -rd * 0.4 - 500 }, new[] { sx - 250, -rd * 0.4 }, new[] { sx + 250, -rd * 0.4 } }, sLy);
        Tag(opts, sx + s2, -rd * 0.4 - 250, 9, S, sLy);

        // ---- MƯA: bốn ống đứng ở bốn góc nhà → gom về hố ga ----
        var corners = new[] { new[] { fb[0] + 250, fb[1] + 250 }, new[] { fb[2] - 250, fb[1] + 250 },
                              new[] { fb[0] + 250, fb[3] - 250 }, new[] { fb[2] - 250, fb[3] - 250 } };
        // Downpipes sit 250 inside each footprint corner: [0] and [1] are front left and right,
        // [2] and [3] are rear. All runs meet the line at v=50, which reaches the manhole sides at
        // sx ± 350.
        foreach (var c in corners) Circ(opts, c[0], c[1], 120, rLy);
        Tag(opts, corners[2][0] + s2, corners[2][1] - s2, 10, S, rLy);
        Ln(opts, corners[0][0], corners[0][1], corners[0][0], 50, rLy);          // ra rãnh trái
        Ln(opts, corners[0][0], 50, sx - 350, 50, rLy);                          // rãnh → hố ga
        Ln(opts, corners[1][0], corners[1][1], corners[1][0], 50, rLy);
        Ln(opts, corners[1][0], 50, sx + 350, 50, rLy);                          // ra rãnh phải → hố ga
        Ln(opts, corners[2][0], corners[2][1], corners[2][0] - 500, corners[2][1], rLy);
        Ln(opts, corners[2][0] - 500, corners[2][1], corners[2][0] - 500, 50, rLy);
        Ln(opts, corners[2][0] - 500, 50, corners[0][0], 50, rLy);               // ống sau bên trái → rãnh trái
        Ln(opts, corners[3][0], corners[3][1], corners[3][0] + 500, corners[3][1], rLy);
        Ln(opts, corners[3][0] + 500, corners[3][1], corners[3][0] + 500, 50, rLy);
        Ln(opts, corners[3][0] + 500, 50, corners[1][0], 50, rLy);               // ống sau bên phải → rãnh phải

        // ---- chú giải ----
        double lx = o[2] + 3300, ty = o[3] - 500; double rh = 5.5 * S;
        // The legend starts 3300 to the right of the lot box, with rows 5.5*S apart.
        Txt(opts, lx, ty + 2 * S, "CHÚ GIẢI", 3.5 * S, txt, left: true);
        var items = new[] { Tuple.Create(eLy, "Cấp điện"), Tuple.Create(wLy, "Cấp nước sinh hoạt"),
                            Tuple.Create(sLy, "Thoát nước thải sau bể tự hoại"), Tuple.Create(rLy, "Thoát nước mưa") };
        for (int i = 0; i < items.Length; i++)
        {
            double yy = ty - (i + 1) * rh;
            Ln(opts, lx, yy, lx + 12 * S, yy, items[i].Item1);
            Txt(opts, lx + 14 * S, yy, items[i].Item2, 2.5 * S, txt, left: true);
        }
        // The list order matches the tag numbers drawn above: entry i explains tag i+1.
        var items2 = new[] { "Điểm đấu nối lưới điện hạ thế khu vực", "Công tơ điện (hộp công tơ trên tường mặt tiền)",
                             "Tủ điện tổng", "Điểm đấu nối ống cấp nước khu vực", "Đồng hồ nước",
                             "Bể nước ngầm — bơm lên bồn nước mái", "Bể tự hoại", "Hố ga", "Cống thoát nước chung",
                             "Ống đứng thoát nước mưa từ mái" };
        // The numbered list starts one and a half rows below the last line-style row.
        double iy0 = ty - (items.Length + 1.5) * rh;
        for (int i = 0; i < items2.Length; i++)
        {
            double yy = iy0 - i * rh;
            Tag(opts, lx + 2 * S, yy, i + 1, S, txt);
            Txt(opts, lx + 6 * S, yy, items2[i], 2.5 * S, txt, left: true);
        }
        Txt(opts, lx, iy0 - items2.Length * rh - rh * 0.5, "Vị trí, cao độ đấu nối theo thỏa thuận với đơn vị quản lý hạ tầng.", 2.2 * S, txt, left: true);

        Title(opts, (o[0] + o[2]) / 2, -rd - 14 * S, "SƠ ĐỒ ĐẤU NỐI HẠ TẦNG KỸ THUẬT", S, "(ĐIỆN, CẤP NƯỚC, THOÁT NƯỚC)");
        ed.AddEntities(opts.Out, "Sơ đồ đấu nối hạ tầng");
        // Allows 110*S to the right of the legend's left edge for its text.
        return new[] { x0, y0, opts.X(lx + 110 * S), opts.Y(o[3] + 6 * S) };
    }

    /// <summary>Site dùng chung: ranh lô + công trình + đường + nhà lân cận.</summary>
    static double[] Site(Pen p, House h, Info inf, double S, bool hatchFoot, bool roadLabelRight = false)
    {
        var doc = p.Doc;
        var bx = Box(h.Lot);
        // The lot boundary is a closed outline on a layer created with a 0.50 line weight.
        var ran = Lay(doc, "KT-RANHLO", 1, LineWeightType.W50); Poly(p, h.Lot, ran, true);
        var road = Lay(doc, "KT-DUONG", 8);
        var con = Lay(doc, "KT-CONGTRINH", 7, LineWeightType.W35);
        if (h.Foot.Count >= 3)
        {
            Poly(p, h.Foot, con, true);
            // The footprint hatch uses twice the default spacing.
            if (hatchFoot) Mat(p, h.Foot, 5, 2.0);
        }
        // đường phía trước lô
        double gap = 4000, gap2 = roadLabelRight ? 6500.0 : gap;
        // The road lies between v=0 and v=-rw. Its lines extend 4000 past the lot on the left and
        // 4000, or 6500 when the label is on the right, on the other side.
        double rw = Math.Max(3000, inf.Road);
        Ln(p, bx[0] - gap, 0, bx[2] + gap2, 0, road);
        Ln(p, bx[0] - gap, -rw, bx[2] + gap2, -rw, road);
        // A null street name falls back to "ĐƯỜNG", and the width prints in metres, so 6000 shows
        // as "6".
        Txt(p, roadLabelRight ? bx[2] + 600 : bx[0] - gap + 300, -rw / 2,
            (inf.Street ?? "ĐƯỜNG") + " — LỘ GIỚI " + (rw / 1000).ToString("0.##", VI) + " m", 3 * p.S,
            KtWalls.EnsureLayer(doc, "KT-GHICHU"), left: true);
        // Neighbour labels are rotated 90° and sit 1800 outside each side of the lot, at its mid
        // height.
        Txt(p, bx[0] - 1800, (bx[1] + bx[3]) / 2, "NHÀ LÂN CẬN", 3 * p.S, KtWalls.EnsureLayer(doc, "KT-GHICHU"), Math.PI / 2);
        Txt(p, bx[2] + 1800, (bx[1] + bx[3]) / 2, "NHÀ LÂN CẬN", 3 * p.S, KtWalls.EnsureLayer(doc, "KT-GHICHU"), Math.PI / 2);
        // Callers use this lot box as their layout reference.
        return bx;
    }

    // ---------- MÓNG ----------
    /// <summary>Bề rộng đế móng theo số tầng (phương án sơ bộ).</summary>
    public static double FootingB(int storeys) => storeys <= 2 ? 1000 : storeys == 3 ? 1200 : storeys == 4 ? 1400 : 1600;

    /// <summary>Mặt bằng móng: viền nhà, móng đơn M1 dưới tâm mỗi cột, giằng móng, lưới trục, kích thước.</summary>
    public static double[] FoundationPlan(CadEditor ed, House h, double x0, double y0, double S)
    {
        var doc = ed.Doc;
        var bx = Box(h.Lot);
        // Leaves 9000 of margin left of the lot and 22*S + 9000 below v=0.
        var opts = new Pen { Doc = doc, S = S, Ox = x0 - bx[0] + 9000, Oy = y0 + 22 * S + 9000 };
        var mg = Lay(doc, "KC-MONG", 3, LineWeightType.W35);
        var gm = Lay(doc, "KC-GIANG", 2);
        var cot = KtWalls.EnsureLayer(doc, "KT-COT");
        var txt = KtWalls.EnsureLayer(doc, "KT-GHICHU");
        Lay(doc, "KT-CONGTRINH", 7, LineWeightType.W35);
        if (h.Foot.Count >= 3) Poly(p: opts, pts: h.Foot, ly: Lay(doc, "KT-NETMANH", 8), closed: true);

        // The footing width depends on storeys: 2 or fewer give 1000, 3 gives 1200, 4 gives 1400,
        // and 5 or more give 1600 mm. The tie beam is 220 wide.
        double B = FootingB(h.Storeys), bg = 220;
        // Each column becomes [centre x, centre y, width, height] from its bounding box. The
        // footing and the column drawn here are rectangles around that centre, not the original
        // outline.
        var cols = h.Cols
            .Select(c => { var b = Box(c); return new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2, b[2] - b[0], b[3] - b[1] }; })
            .ToList();
        foreach (var c in cols)
        {
            Rect(opts, c[0] - B / 2, c[1] - B / 2, c[0] + B / 2, c[1] + B / 2, mg);
            Poly(p: opts, pts: new[] { new[] { c[0] - c[2] / 2, c[1] - c[3] / 2 }, new[] { c[0] + c[2] / 2, c[1] - c[3] / 2 },
                                 new[] { c[0] + c[2] / 2, c[1] + c[3] / 2 }, new[] { c[0] - c[2] / 2, c[1] + c[3] / 2 } }, ly: cot, closed: true);
            Solid(opts, new[] { new[] { c[0] - c[2] / 2, c[1] - c[3] / 2 }, new[] { c[0] + c[2] / 2, c[1] - c[3] / 2 },
                                new[] { c[0] + c[2] / 2, c[1] + c[3] / 2 }, new[] { c[0] - c[2] / 2, c[1] + c[3] / 2 } }, cot);
            Txt(opts, c[0] + B / 2 + 2 * S, c[1] + B / 2 + 1.5 * S, "M1", 2.5 * S, txt);
        }
        var dims = new List<Dimension>();
        // Beams shorter than 19*S get no label.
        double topM1 = 19 * S;
        // ghi chú giằng móng mỗi 3 đoạn một lần, đếm riêng từng phương
        var giN = new int[2];
        // giằng móng nối các cột cùng hàng, theo hai phương
        foreach (bool alongX in new[] { true, false })
        {
            // Columns share a row when their cross coordinate rounds to the same 60 mm step. For
            // example, 3010 and 3025 both round to 50, while 3000 and 3040 give 50 and 51 and fall
            // apart.
            foreach (var grp in cols.GroupBy(c => Math.Round((alongX ? c[1] : c[0]) / 60)))
            {
                var arr = grp.OrderBy(c => alongX ? c[0] : c[1]).ToList();
                for (int i = 0; i + 1 < arr.Count; i++)
                {
                    // The beam runs from the edge of one footing to the edge of the next at the
                    // midpoint of the two centres. A gap under 50, such as overlapping footings,
                    // draws nothing.
                    double x0m = (alongX ? arr[i][0] : arr[i][1]) + B / 2;
                    double x1m = (alongX ? arr[i + 1][0] : arr[i + 1][1]) - B / 2;
                    double ym = alongX ? (arr[i][1] + arr[i + 1][1]) / 2 : (arr[i][0] + arr[i + 1][0]) / 2;
                    if (x1m - x0m < 50) continue;
                    // For the vertical direction the same values are used with x and y swapped.
                    if (alongX) { Ln(opts, x0m, ym - bg / 2, x1m, ym - bg / 2, gm); Ln(opts, x0m, ym + bg / 2, x1m, ym + bg / 2, gm); }
                    else { Ln(opts, ym - bg / 2, x0m, ym - bg / 2, x1m, gm); Ln(opts, ym + bg / 2, x0m, ym + bg / 2, x1m, gm); }
                    int gi = alongX ? 0 : 1;
                    // The counter only advances for beams long enough to label, because of the &&
                    // short circuit. So the 1st, 4th and 7th qualifying beams in each direction
                    // get "GM 220x300".
                    if (x1m - x0m >= topM1 && giN[gi]++ % 3 == 0)
                        Txt(opts, alongX ? (x0m + x1m) / 2 : ym + bg / 2 + 2.5 * S, alongX ? ym + bg / 2 + 2 * S : (x0m + x1m) / 2,
                            "GM 220x300", 2 * S, txt, alongX ? 0 : Math.PI / 2);
                }
            }
        }
        // lưới trục
        var tru2 = KtWalls.EnsureLayer(doc, "KT-TRUC");
        double tail = 5 * S;   // khoảng từ đầu trục tới đường trục
        foreach (var ax in h.Axes)
        {
            // The line starts tail + 3*S along the axis from its start point, leaving that stretch
            // to the head drawn at the start.
            double ang = Math.Atan2(ax.Item3[1] - ax.Item2[1], ax.Item3[0] - ax.Item2[0]);
            opts.Out.Add(new Line
            {
                StartPoint = new CSMath.XYZ(opts.X(ax.Item2[0] + (tail + 3 * S) * Math.Cos(ang)), opts.Y(ax.Item2[1] + (tail + 3 * S) * Math.Sin(ang)), 0),
                EndPoint = new CSMath.XYZ(opts.X(ax.Item3[0]), opts.Y(ax.Item3[1]), 0), Layer = tru2, LineTypeScale = S
            });
            opts.Out.AddRange(ScriptCmds.AxisHead(doc, opts.X(ax.Item2[0]), opts.Y(ax.Item2[1]), ax.Item1, tail, 3.5 * S, 0.6 * S, 3 * S));
        }

        // kích thước lưới trục ngang/dọc (khi không có trục thì theo tâm cột)
        var xs = h.Axes.Where(a => Math.Abs(a.Item3[0] - a.Item2[0]) < 1).Select(a => a.Item2[0]).Distinct().OrderBy(v => v).ToList();
        var ys = h.Axes.Where(a => Math.Abs(a.Item3[1] - a.Item2[1]) < 1).Select(a => a.Item2[1]).Distinct().OrderBy(v => v).ToList();
        // With no such axes, column centres rounded to the millimetre are used instead.
        if (xs.Count == 0) xs = cols.Select(c => Math.Round(c[0])).Distinct().OrderBy(v => v).ToList();
        if (ys.Count == 0) ys = cols.Select(c => Math.Round(c[1])).Distinct().OrderBy(v => v).ToList();
        double yLine = (cols.Count > 0 ? cols.Min(c => c[1]) : 0) - B / 2 - 9 * S;   // hàng kích thước nằm ngoài đế móng
        double xCol = (cols.Count > 0 ? cols.Min(c => c[0]) : 0) - B / 2 - 9 * S;
        // Consecutive grid lines are chained one span each, with the extension points 3*S inside
        // the dimension line.
        for (int i = 0; i + 1 < xs.Count; i++) Dim(opts, dims, xs[i], yLine + 3 * S, xs[i + 1], yLine + 3 * S, 0, yLine, true);
        for (int i = 0; i + 1 < ys.Count; i++) Dim(opts, dims, xCol + 3 * S, ys[i], xCol + 3 * S, ys[i + 1], xCol, 0, false);
        var fb2 = h.Foot.Count >= 3 ? Box(h.Foot) : bx;
        double dimTop = Math.Min(yLine, fb2[1]);
        // The title must clear the lowest of the dimension row, the footprint bottom and every
        // axis head, which sits tail + 3*S below its start point.
        foreach (var ax in h.Axes) dimTop = Math.Min(dimTop, ax.Item2[1] - tail - 3 * S);
        double dimCx = (fb2[0] + fb2[2]) / 2, txtY = dimTop - 9 * S;
        Title(opts, dimCx, txtY, "MẶT BẰNG MÓNG", S, "(PHƯƠNG ÁN SƠ BỘ)");
        // The note wraps at 120*S and prints the footing width without decimals, such as
        // "1200x1200".
        Txt(opts, dimCx, txtY - 17 * S, "M1: móng đơn BTCT " + B.ToString("0", IC) + "x" + B.ToString("0", IC) + " — GM: giằng móng 220x300\\PKích thước, cốt đáy móng chọn lại theo kết quả khảo sát địa chất", 2.2 * S, txt, width: 120 * S);
        ed.AddEntities(opts.Out, "Mặt bằng móng");
        AddDims(ed, dims, S);
        // The box reaches 6000 past the wider of lot and footprint, and 9000 above the higher.
        return new[] { x0, y0, opts.X(Math.Max(fb2[2], bx[2]) + 6000), opts.Y(Math.Max(fb2[3], bx[3]) + 9000) };
    }

    /// <summary>Mặt cắt móng M1 điển hình: bê tông lót, đế móng, cổ móng, giằng móng, cột.</summary>
    public static double[] FoundationSection(CadEditor ed, double B, double x0, double y0, double SD)
    {
        var doc = ed.Doc;
        // All sizes are in mm. The layers stack upward: "lot" 100 from z0=-1500, then the pad 350
        // to zCs=-1050, then the neck 220 wide up to zCo=-350, where the 300-deep beam ends at
        // top=-50. The column is drawn up to 600.
        double z0 = -1500, lot = 100, pad = 350, coBdy = 220, gh = 300, top = -50, caoCot = 600;
        // Puts the section centre B/2 + 2500 right of x0 and level z0 at y0 + 2200.
        var opts = new Pen { Doc = doc, S = SD, Ox = x0 + B / 2 + 2500, Oy = y0 + 2200 - z0 };
        var mg = Lay(doc, "KC-MONG", 3, LineWeightType.W35);
        var txt = KtWalls.EnsureLayer(doc, "KT-GHICHU");
        var dat = Lay(doc, "KT-DAT", 8);
        double zCs = z0 + lot + pad, zCo = top - gh;
        Func<double, double, double, double, double[][]> rct = (a, b, c, d) =>
            new[] { new[] { a, b }, new[] { c, b }, new[] { c, d }, new[] { a, d } };
        // The lowest layer is 100 wider than the pad on each side.
        var L1 = rct(-B / 2 - 100, z0, B / 2 + 100, z0 + lot); Poly(opts, L1, mg, true); Mat(opts, L1, 2, 0.25);
        var L2 = rct(-B / 2, z0 + lot, B / 2, zCs); Poly(opts, L2, mg, true); Mat(opts, L2, 3, 0.25);
        var L3 = rct(-coBdy / 2, zCs, coBdy / 2, zCo); Poly(opts, L3, mg, true); Mat(opts, L3, 3, 0.25);
        // The beam is drawn 600 wider than the neck on each side.
        var L4 = rct(-coBdy / 2 - 600, zCo, coBdy / 2 + 600, top); Poly(opts, L4, mg, true); Mat(opts, L4, 3, 0.25);
        var L5 = rct(-coBdy / 2, top, coBdy / 2, caoCot); Poly(opts, L5, mg, true); Mat(opts, L5, 3, 0.25);
        // The short line across the column top runs 150 past each face.
        Ln(opts, -coBdy / 2 - 150, caoCot, coBdy / 2 + 150, caoCot, mg);
        Ln(opts, -B / 2 - 1200, 0, B / 2 + 1200, 0, dat);
        Ln(opts, -B / 2 - 1200, -450, -coBdy / 2 - 600, -450, dat);
        KtWalls.EnsureLayer(doc, "KT-KYHIEU");
        // Level marks at ±0.000 and at z0, 1100 to the right of the pad.
        opts.Out.AddRange(KtStair.Level(doc, opts.X(B / 2 + 1100), opts.Y(0), "±0.000", 2.5 * SD, false));
        opts.Out.AddRange(KtStair.Level(doc, opts.X(B / 2 + 1100), opts.Y(z0), "-1.500", 2.5 * SD, true));
        var tags = new[] {
            Tuple.Create(-B / 2 - 50, z0 + lot / 2, "BT lót đá 4x6 M100 dày 100"),
            Tuple.Create(-B / 2 + 150, z0 + lot + pad / 2, "Đế móng BTCT M250"),
            Tuple.Create(-coBdy / 2 - 400, (zCo + top) / 2, "Giằng móng BTCT 220x300"),
            Tuple.Create(-coBdy / 2 + 50, (zCs + zCo) / 2, "Cổ móng 220x220")};
        foreach (var tg in tags)
        {
            // Each leader runs from a point inside its layer to 900 left of the pad edge.
            double lx = -B / 2 - 900;
            Ln(opts, tg.Item1, tg.Item2, lx, tg.Item2, txt);
            // Txt attaches the text on its left, and the override to MiddleRight makes it end 100
            // left of the leader.
            Txt(opts, lx - 100, tg.Item2, tg.Item3, 2.2 * SD, txt, left: true).AttachmentPoint = AttachmentPointType.MiddleRight;
        }
        var dims = new List<Dimension>();
        // Pad width, then the wider lowest layer 450 lower.
        Dim(opts, dims, -B / 2, z0 + lot, B / 2, z0 + lot, 0, z0 - 450, true);
        Dim(opts, dims, -B / 2 - 100, z0, B / 2 + 100, z0, 0, z0 - 900, true);
        // The vertical chain at B/2 + 400 gives 100, 350, and 1050 from the pad top to ground
        // level.
        Dim(opts, dims, B / 2, z0, B / 2, z0 + lot, B / 2 + 400, 0, false);
        Dim(opts, dims, B / 2, z0 + lot, B / 2, zCs, B / 2 + 400, 0, false);
        Dim(opts, dims, B / 2, zCs, B / 2, 0, B / 2 + 400, 0, false);
        Title(opts, 0, z0 - 1700, "MẶT CẮT MÓNG ĐIỂN HÌNH M1", SD, "(PHƯƠNG ÁN SƠ BỘ)");
        ed.AddEntities(opts.Out, "Mặt cắt móng");
        AddDims(ed, dims, SD);
        // The box reaches 3000 past the pad's right edge and 800 above the column top.
        return new[] { x0, y0, opts.X(B / 2 + 3000), opts.Y(caoCot + 800) };
    }
}
