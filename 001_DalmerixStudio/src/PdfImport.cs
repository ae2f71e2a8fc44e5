namespace Dalmerix.Studio;

using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

/// <summary>
/// Đưa vector đã phân tích của PDF vào bản vẽ — chạy trong luồng nặng
/// </summary><remarks>
/// Là LỚP THUẦN: không động tới UI, không biết tới Avalonia. Nhận bản vẽ,
/// trang đã phân tích, phép đổi toạ độ và bộ lọc — đưa kết quả ra cho luồng
/// UI vẽ. Tách riêng để việc này tự dựng lại được bản vẽ mà không cần dựng
/// cả cửa sổ, và xây kết quả ở nền chứ không chặn UI.
/// </remarks>
public static class PdfImport
{
    /// <summary>
    /// Cách chia lớp khi dựng bản vẽ
    /// </summary><remarks>
    /// 0 = Tách theo tầng (OCG). 1 = Gom vào vài lớp PDF_* cố định. 2 = Vẽ
    /// hết vào lớp hiện tại — dùng khi người dùng cần dữ liệu trong lớp của
    /// mình, vd để cắt bằng tiện ích Crop with Layer.
    /// </remarks>
    public static int LayersMode = 0;

    private static readonly short[] Lws = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };

    /// <summary>
    /// Trọng lượng nét có chuẩn khớp theo mm
    /// </summary>
    /// <param name="mm">Độ dày nét PDF, đơn vị mm</param>
    /// <returns>Lineweight gần nhất</returns>
    /// <remarks>
    /// DWG không lưu bút vẽ của PDF; nét khi hiển thị lấy từ lineweight nên
    /// đó mới là thứ giữ độ đậm của bản vẽ. Chuẩn chỉ có 24 nấc ({0, 5…211})
    /// nên lấy nấc gần nhất.
    /// </remarks>
    public static LineWeightType Lw(double mm)
    {
        // PDF width in mm times 100 gives the hundredths of a millimetre that LineWeightType
        // counts in, so 0.35 mm becomes 35.
        double want = mm * 100;
        short best = 0;
        double bd = double.MaxValue;
        foreach (short l in Lws)
        {
            double d = System.Math.Abs(l - want);
            // Strict less-than means that on a tie the earlier, thinner step wins; for example
            // 0.16 mm (16) sits between 15 and 18 and picks 15.
            if (d < bd)
            {
                bd = d;
                best = l;
            }
        }

        return (LineWeightType)best;
    }

    /// <summary>
    /// Màu DWG khớp nhất với màu PDF
    /// </summary>
    /// <param name="rgb">Màu dạng <c>0xRRGGBB</c></param>
    /// <returns>ByLayer nếu đen, ACI nếu khớp, True Color nếu không</returns>
    /// <remarks>
    /// DWG thường chỉ dùng mã màu AutoCAD (ACI): khớp bằng ACI thì bản vẽ
    /// nhẹ hơn hẳn. ACI 7 là trắng — đen tuyệt đối thì đọc là ByLayer.
    /// </remarks>
    public static Color ColorOf(uint rgb)
    {
        byte r = (byte)(rgb >> 16), g = (byte)(rgb >> 8), b = (byte)rgb;
        if (r == 0 && g == 0 && b == 0)
            return Color.ByLayer; // đen ~ trắng trên nền sáng: không ghi màu tuyệt đối

        // The first exact match in the index table wins, and index 0 (ByBlock) is never tried;
        // only exact RGB equality counts, with no nearest match.
        for (short i = 1; i <= 255; i++)
        {
            var c = Color.GetIndexRGB((byte)i);
            if (c[0] == r && c[1] == g && c[2] == b)
                return new Color(i);
        }

        return new Color(r, g, b);
    }

    private static string Safe(string? s)
    {
        var bad = "<>/\\\":;?*|,=`";
        // Characters that layer and style names cannot hold, and control characters, become '_',
        // so "A:B" turns into "A_B".
        string r = new((s ?? "").Select(ch => bad.IndexOf(ch) >= 0 || ch < 0x20 ? '_' : ch).ToArray());
        // An empty or all-blank name would be rejected as a table key, so it falls back to "0".
        return r.Trim().Length == 0 ? "0" : r.Trim();
    }

    private static ACadSharp.Tables.Layer LayerOf(ACadSharp.CadDocument doc, string name, ACadSharp.Tables.Layer? current)
    {
        // In mode 2 everything goes on the current layer, whatever name was asked for; with no
        // current layer it falls through to naming by kind.
        if (LayersMode == 2 && current != null) return current;
        if (doc.Layers.TryGetValue(name, out var l)) return l;
        l = new ACadSharp.Tables.Layer(name);
        doc.Layers.Add(l);
        // The layer is read back by name, so the caller always holds the instance that the table
        // stores.
        return doc.Layers[name];
    }

    private static ACadSharp.Tables.TextStyle StyleOf(ACadSharp.CadDocument doc, string? font)
    {
        string f = font ?? "Arial";
        int plus = f.IndexOf('+'); // tên nhúng: ABCDEF+Times-Roman
        // A '+' at positions 0 to 7 is taken as a subset tag before the real font name, so
        // "ABCDEF+Times-Roman" becomes "Times-Roman"; a '+' further on is kept as part of the
        // name.
        if (plus >= 0 && plus <= 7) f = f[(plus + 1)..];
        // The PostScript suffixes are stripped and commas turned into '-' so that only the family
        // before the first '-' picks the TTF: "TimesNewRomanPS-BoldMT" becomes
        // "timesnewroman-bold".
        string raw = f.Replace("PSMT", "").Replace("MT", "").Replace("PS", "")
            .Replace(",", "-").ToLowerInvariant();
        bool bold = raw.Contains("bold"), italic = raw.Contains("italic") || raw.Contains("oblique");

        string ttf = raw.Split('-')[0] switch
        {
            "arial" or "helvetica" => bold && italic ? "arialbi.ttf" : bold ? "arialbd.ttf" : italic ? "ariali.ttf" : "arial.ttf",
            "times" or "timesnewroman" => bold && italic ? "timesbi.ttf" : bold ? "timesbd.ttf" : italic ? "timesi.ttf" : "times.ttf",
            "couriernew" or "courier" => bold ? "courbd.ttf" : "cour.ttf",
            "calibri" => bold ? "calibrib.ttf" : "calibri.ttf",
            "tahoma" => bold ? "tahomabd.ttf" : "tahoma.ttf",
            "verdana" => bold ? "verdanab.ttf" : "verdana.ttf",
            "segoeui" => bold ? "segoeuib.ttf" : "segoeui.ttf",
            _ => "arial.ttf", // font lạ: dùng Arial
        };

        // The style is keyed on the cleaned PDF font name, not the TTF, so each PDF font gets its
        // own style even when they map to the same file.
        var name = Safe("PDF " + f);
        if (doc.TextStyles.TryGetValue(name, out var s)) return s;
        s = new ACadSharp.Tables.TextStyle(name) { Filename = ttf };
        doc.TextStyles.Add(s);
        return doc.TextStyles[name];
    }

    private const double Aspect = 0.716; // tỉ lệ MText khớp ảnh cắt chiều cao

    private static double[] Circle3(double ax, double ay, double mx, double my, double dx, double dy)
    {
        double d = 2 * (ax * (my - dy) + mx * (dy - ay) + dx * (ay - my));
        // Three collinear points give a zero determinant; null here tells ArcFit the curve is a
        // straight run, not an arc.
        if (System.Math.Abs(d) < 1e-18) return null!;

        double a2 = ax * ax + ay * ay, m2 = mx * mx + my * my, d2 = dx * dx + dy * dy;
        double cx = (a2 * (my - dy) + m2 * (dy - ay) + d2 * (ay - my)) / d;
        double cy = (a2 * (dx - mx) + m2 * (ax - dx) + d2 * (mx - ax)) / d;
        return new[] { cx, cy, System.Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy)) };
    }

    private static XY Bez(PdfSeg s, double t)
    {
        double u = 1 - t;
        double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, e = t * t * t;
        return new XY(a * s.Ax + b * s.Bx + c * s.Cx + e * s.Dx,
                      a * s.Ay + b * s.By + c * s.Cy + e * s.Dy);
    }

    /// <summary>
    /// Một đoạn cong PDF có thật sự là cung tròn không
    /// </summary><remarks>
    /// Dựng cong thành nhiều đoạn thẳng làm đường mềm nhưng dày gấp bội vào
    /// bản vẽ. Thử dựng tròn từ hai đầu mút và điểm giữa rồi KIỂM các điểm
    /// 1/8, 1/4, 3/8, 5/8, 3/4, 7/8 — cả sáu đều nằm trên vòng tròn thì đó
    /// chính xác là cung tròn. Trả null nếu không phải.
    /// </remarks>
    private static double[] ArcFit(PdfSeg s, Func<double, double, XY> T)
    {
        var a = T(s.Ax, s.Ay);
        var b = T(s.Dx, s.Dy);
        var m = Bez(s, 0.5);
        var mm = T(m.X, m.Y);
        var c = Circle3(a.X, a.Y, mm.X, mm.Y, b.X, b.Y);
        // A near-zero radius would make the relative tolerance below collapse to nothing, so such
        // a curve is not treated as an arc.
        if (c is null || c[2] < 1e-9) return null!;

        foreach (double t in new[] { 0.125, 0.25, 0.375, 0.625, 0.75, 0.875 })
        {
            var p = Bez(s, t);
            var q = T(p.X, p.Y);
            // Tolerance is 0.1% of the radius plus a tiny absolute term, so a radius of 10 allows
            // about 0.01 of drift at each sampled point.
            if (System.Math.Abs(System.Math.Sqrt((q.X - c[0]) * (q.X - c[0]) + (q.Y - c[1]) * (q.Y - c[1])) - c[2])
                > 1e-3 * c[2] + 1e-9)
                return null!;
        }

        double t0 = System.Math.Atan2(a.Y - c[1], a.X - c[0]);
        double t1 = System.Math.Atan2(b.Y - c[1], b.X - c[0]);
        double cross = (mm.X - a.X) * (b.Y - a.Y) - (mm.Y - a.Y) * (b.X - a.X);

        // The sign of the cross product says which side of the chord the midpoint lies on, so it
        // picks the sweep direction: positive sweeps from t0 to t1, negative the other way, and
        // Norm keeps the result in [0, 2π).
        double sweep = Norm(cross > 0 ? t1 - t0 : t0 - t1);
        // Equal start and end angles mean the segment closes on itself, so the sweep is a full
        // turn rather than zero.
        if (sweep < 1e-9) sweep = 2 * System.Math.PI;
        // A full or near-full turn cannot be held by one bulge, since tan(sweep/4) runs off toward
        // infinity near 2π, so such a segment is left for flattening.
        if (sweep > 2 * System.Math.PI - 1e-6) return null!;

        // bulge = tan(sweep/4) có dấu — đúng cái DXF lưu cho đoạn cung của đa tuyến
        return new[] { c[0], c[1], c[2], (cross > 0 ? 1 : -1) * System.Math.Tan(sweep / 4) };
    }

    /// <summary>
    /// Một đường cong PDF có thật sự là ELIP không
    /// </summary><remarks>
    /// Elip trong PDF thường là 4 đoạn Bezie; ArcFit không nhận chúng là
    /// cung tròn. Trình này dựng thẳng ELLIPSE khi bốn đầu đoạn là bốn đỉnh
    /// trục và điểm giữa mỗi đoạn nằm trên elip.
    ///
    /// Trả: [0..1] tâm; [2..3] trục dài (có hướng); [4] tỉ lệ ngắn/dài ≤ 1.
    /// </remarks>
    private static double[] EllipseFit(List<PdfSeg> sub, Func<double, double, XY> T)
    {
        // Only the start points of the segments are used, so this assumes exactly four segments
        // whose starts are the four axis vertices; the caller checks the count is four.
        var pts = sub.Select(s => T(s.Ax, s.Ay)).ToList();
        // Tâm ước tính = trung bình 4 điểm (4 đỉnh trục bao quanh tâm đều nhau)
        double cx = pts.Average(q => q.X), cy = pts.Average(q => q.Y);

        // Hai bán trục lấy từ hai đỉnh đầu
        var dx = pts[0].X - cx; var dy = pts[0].Y - cy;
        var dx2 = pts[1].X - cx; var dy2 = pts[1].Y - cy;
        double len1 = System.Math.Sqrt(dx * dx + dy * dy);
        double len2 = System.Math.Sqrt(dx2 * dx2 + dy2 * dy2);
        if (len1 < 1e-12 || len2 < 1e-12) return null!;

        // Dot phải gần 0 (vuông góc)
        double dot = dx * dx2 + dy * dy2;
        if (System.Math.Abs(dot) > 1e-3 * len1 * len2) return null!;

        // Hai đỉnh còn lại phải đối xứng với hai đỉnh đầu qua tâm
        var A = pts[2]; var B = pts[3];
        double axA = A.X - cx, ayA = A.Y - cy;
        double axB = B.X - cx, ayB = B.Y - cy;
        // Each opposite vertex must mirror its partner through the centre within 0.1% of that
        // semi-axis, which rules out closed curves of four Bezier segments that are not ellipses.
        if (System.Math.Abs(axA + dx) > 1e-3 * len1 || System.Math.Abs(ayA + dy) > 1e-3 * len1
            || System.Math.Abs(axB + dx2) > 1e-3 * len2 || System.Math.Abs(ayB + dy2) > 1e-3 * len2)
            return null!;

        // Điểm giữa 4 đoạn phải nằm trên vỏ đã chọn (x/a)²+(y/b)² = 1
        // Dùng hệ trục: x ∝ dot((P-c), x̂), y ∝ dot((P-c), ŷ)
        foreach (var s in sub)
        {
            var m = Bez(s, 0.5);
            var mm = T(m.X, m.Y);
            double mx = mm.X - cx, my = mm.Y - cy;
            double u = (mx * dx + my * dy) / len1;   // u ∝ cos(theta)·a
            double v = (mx * dx2 + my * dy2) / len2; // v ∝ sin(theta)·b
            // R is 1 for a point on the ellipse with semi-axes len1 and len2; the check allows
            // 0.2% either way.
            double R = u * u / (len1 * len1) + v * v / (len2 * len2);
            if (System.Math.Abs(R - 1) > 0.002) return null!;
        }

        // ACadSharp wants the major axis as a vector from the centre and a ratio of at most 1, so
        // whichever vertex gives the longer axis is used.
        return len1 >= len2
            ? new[] { cx, cy, dx, dy, len2 / len1 }   // trục dài theo đỉnh đầu
            : new[] { cx, cy, dx2, dy2, len1 / len2 }; // trục dài theo đỉnh thứ hai
    }

    private static double Norm(double a)
    {
        while (a < 0) a += 2 * System.Math.PI;
        while (a >= 2 * System.Math.PI) a -= 2 * System.Math.PI;
        return a;
    }

    /// <summary>
    /// Dựng bản vẽ từ một trang — luồng nặng
    /// </summary>
    /// <param name="doc">Bản vẽ đích</param>
    /// <param name="vp">Kết quả bóc tách một trang</param>
    /// <param name="T">Hàm đổi toạ độ PDF sang bản vẽ</param>
    /// <param name="rot">Góc trang, radian</param>
    /// <param name="keep">
    /// Lọc theo điểm (toạ độ PDF), hoặc null để lấy tất cả
    /// </param>
    /// <param name="current">Lớp hiện hành, cho <c>LayersMode</c> = 2</param>
    /// <param name="imgDir">Thư mục xuất ảnh, hoặc null</param>
    /// <param name="imgBase">Tiền tố tên tệp ảnh</param>
    /// <returns>Kết quả dựng</returns>
    /// <remarks>
    /// Các đối tượng được đưa vào <see cref="Result"/> chứ không thêm thẳng
    /// vào bản vẽ; luồng UI thêm chúng sau.
    ///
    /// Xem thêm: <see cref="PdfImport.Lw"/> (chuẩn hóa nét theo bảng
    /// lineweight của AutoCAD 24 cấp độ).
    /// </remarks>
    public static Result Build(CadDocument doc, PdfVecPage vp, Func<double, double, XY> T,
        double rot, Func<double, double, bool> keep, ACadSharp.Tables.Layer? current,
        string? imgDir = null, string? imgBase = null)
    {
        var r = new Result();
        // The length of the image of a one-unit PDF step is the drawing scale; it sizes text and
        // scales every distance tolerance below.
        var o = T(0, 0); var px = T(1, 0);
        double unit = System.Math.Sqrt((px.X - o.X) * (px.X - o.X) + (px.Y - o.Y) * (px.Y - o.Y));

        var buf = new List<double>();
        // Lớp theo LayersMode: tầng OCG của PDF hoặc lớp cố định theo loại
        ACadSharp.Tables.Layer LayerFor(string? ocg, string kind) =>
            LayerOf(doc, LayersMode == 1 || ocg == null ? kind : Safe("PDF_" + ocg), current);

        // Những đoạn có thể nối được: gom lại rồi nối trước khi đưa vào bản vẽ
        var pls = new List<PL>();
        foreach (var sh in vp.Shapes)
        {
            if (keep != null)
            {
                // Only the first subpath's segment midpoints are averaged, so a shape is kept or
                // dropped as a whole by that one point.
                var e = sh.Subs[0];
                double cx = e.Average(q => (q.Ax + q.Dx) / 2), cy = e.Average(q => (q.Ay + q.Dy) / 2);
                if (!keep(cx, cy)) { r.Skipped++; continue; }
            }

            // 1) TÔ ĐẶC → HATCH/SOLID
            if (sh.Fill)
            {
                var subs = new List<List<XY>>();
                bool curved = false;
                foreach (var sub in sh.Subs)
                {
                    var p = new List<XY> { T(sub[0].Ax, sub[0].Ay) };
                    foreach (var s in sub)
                    {
                        // K == 0 is a straight segment and only its end point is added, because
                        // its start is the previous end.
                        if (s.K == 0) { p.Add(T(s.Dx, s.Dy)); continue; }
                        curved = true;
                        buf.Clear();
                        // Curves in fills are always flattened, with no arc fitting, because the
                        // fill needs plain polygon vertices.
                        PdfVector.Flatten(s, 0.1, buf);
                        for (int i = 0; i + 1 < buf.Count; i += 2)
                            p.Add(T(buf[i], buf[i + 1]));
                    }

                    // Bỏ điểm trùng liền nhau và điểm cuối trùng điểm đầu
                    var c = new List<XY>();
                    foreach (var q in p)
                        if (c.Count == 0 || Dist(c[^1], q) > 1e-9 * System.Math.Max(1, unit)) c.Add(q);
                    // A closing point that repeats the first would give SOLID a zero edge and the
                    // hatch a doubled vertex.
                    if (c.Count > 1 && Dist(c[0], c[^1]) < 1e-9 * System.Math.Max(1, unit)) c.RemoveAt(c.Count - 1);
                    // Fewer than three distinct points encloses no area, so the subpath is
                    // dropped.
                    if (c.Count >= 3) subs.Add(c);
                }

                var fillLayer = LayerFor(sh.Layer, "PDF_Solid Fills");
                var fc = ColorOf(sh.FillRgb);

                // SOLID chỉ tô được tam giác và tứ giác lồi: tứ giác lõm thì
                // chẻ ra hai SOLID, đa giác khác thì dùng HATCH SOLID
                if (subs.Count > 0 && !curved && subs.All(l => l.Count <= 4))
                {
                    foreach (var q in subs)
                    {
                        if (q.Count == 4 && !Convex(q))
                        {
                            // Splitting along the diagonal from the reflex vertex always gives two
                            // triangles that lie inside the quad, whichever way round it is wound.
                            int k = Reflex(q);
                            AddSolid(r, new[] { q[k], q[(k + 1) % 4], q[(k + 2) % 4] }, fillLayer, fc);
                            AddSolid(r, new[] { q[k], q[(k + 2) % 4], q[(k + 3) % 4] }, fillLayer, fc);
                            continue;
                        }
                        AddSolid(r, q.ToArray(), fillLayer, fc);
                    }
                }
                else if (subs.Count > 0)
                {
                    var ht = new Hatch { IsAssociative = false };
                    KtWalls.SetPattern(ht, 6, 1, 0); // SOLID
                    ht.Layer = fillLayer;
                    ht.Color = fc;

                    // Vòng nằm trong vòng khác là lỗ
                    foreach (var q in subs)
                    {
                        // Only the first vertex is tested, so a ring counts as a hole when that
                        // vertex lies inside any other ring of the same shape; nesting depth is
                        // not counted.
                        bool hole = subs.Any(o => o != q && Inside(o, q[0]));
                        var bp = new Hatch.BoundaryPath { Flags = hole ? BoundaryPathFlags.Polyline
                                                                       : BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
                        var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
                        foreach (var v in q) pl.Vertices.Add(new CSMath.XYZ(v.X, v.Y, 0));
                        bp.Edges.Add(pl);
                        ht.Paths.Add(bp);
                    }
                    r.Ents.Add(ht);
                    r.Hatches++;
                }
            }

            // 2) Đường nét. Viền cùng màu với phần tô thì bỏ: phần tô đã đủ hình
            if (!sh.Stroke || (sh.Fill && sh.StrokeRgb == sh.FillRgb)) continue;

            var plLayer = LayerFor(sh.Layer, "PDF_Geometry");
            var pc = ColorOf(sh.StrokeRgb);
            // PDF widths are in points, 1/72 inch, so 25.4/72 turns them to mm: 1 pt is about
            // 0.353 mm, giving lineweight 35.
            var pw = Lw(sh.Width * (25.4 / 72));

            for (int sub = 0; sub < sh.Subs.Count; sub++)
            {
                var e = sh.Subs[sub];

                // Kín nếu PDF đánh dấu kín hoặc điểm cuối trùng điểm đầu
                var end = e[^1];
                bool closed = sh.Closed[sub] || (e.Count > 1 &&
                    System.Math.Abs(end.Dx - e[0].Ax) + System.Math.Abs(end.Dy - e[0].Ay) < 1e-6);

                // Mỗi đoạn cong thử khớp thành cung tròn (bulge); không được thì làm phẳng
                var fits = System.Linq.Enumerable.Select(e, s => s.K == 1 ? ArcFit(s, T) : null!).ToList();

                // Đường kín mà mọi đoạn là cung cùng tâm, cùng bán kính, đủ một vòng → CIRCLE
                if (closed && e.Count >= 2 && fits.All(f => f != null))
                {
                    var f0 = fits[0];
                    // Centres and radii must agree within 0.1% of the first radius for the
                    // segments to be one circle.
                    double fTol = 1e-3 * f0[2];
                    if (System.Linq.Enumerable.All(fits, f =>
                            System.Math.Abs(f[0] - f0[0]) < fTol && System.Math.Abs(f[1] - f0[1]) < fTol &&
                            System.Math.Abs(f[2] - f0[2]) < fTol))
                    {
                        // Each bulge gives back its sweep as 4·atan|bulge|; the segments must add
                        // up to one full turn within 1e-3 rad.
                        double total = System.Linq.Enumerable.Sum(fits, f => 4 * System.Math.Atan(System.Math.Abs(f[3])));
                        if (System.Math.Abs(total - 2 * System.Math.PI) < 1e-3)
                        {
                            r.Ents.Add(new ACadSharp.Entities.Circle
                            {
                                Center = new CSMath.XYZ(f0[0], f0[1], 0), Radius = f0[2],
                                Layer = plLayer, Color = pc, LineWeight = pw,
                            });
                            r.Circles++;
                            continue;
                        }
                    }
                }

                // ELIP: 4 Bezie khớp đúng ellipse toán học → DWG ellipse
                if (closed && e.Count == 4 &&
                    e.All(s => s.K == 1) && fits.Any(f => f == null))
                {
                    var eEl = EllipseFit(e.ToList(), T);
                    if (eEl != null)
                    {
                        r.Ents.Add(new ACadSharp.Entities.Ellipse
                        {
                            Center = new CSMath.XYZ(eEl[0], eEl[1], 0),
                            MajorAxisEndPoint = new CSMath.XYZ(eEl[2], eEl[3], 0),
                            RadiusRatio = eEl[4],
                            StartParameter = 0,
                            EndParameter = 2 * System.Math.PI,
                            Layer = plLayer, Color = pc, LineWeight = pw,
                        });
                        r.Ellipses++;
                        continue;
                    }
                }

                var verts = new List<ACadSharp.Entities.LwPolyline.Vertex>
                    { new(T(e[0].Ax, e[0].Ay)) };
                for (int s = 0; s < e.Count; s++)
                {
                    var g = e[s];
                    if (g.K == 1 && fits[s] != null)
                    {
                        // A bulge belongs to the vertex where its edge starts, so it goes on the
                        // last vertex before the arc's end point is added.
                        verts[^1].Bulge = fits[s][3];
                        verts.Add(new ACadSharp.Entities.LwPolyline.Vertex(T(g.Dx, g.Dy)));
                        r.Arcs++;
                        continue;
                    }

                    if (g.K == 0) { verts.Add(new ACadSharp.Entities.LwPolyline.Vertex(T(g.Dx, g.Dy))); continue; }

                    buf.Clear();
                    PdfVector.Flatten(g, 0.1, buf);
                    for (int i = 0; i + 1 < buf.Count; i += 2)
                        verts.Add(new ACadSharp.Entities.LwPolyline.Vertex(T(buf[i], buf[i + 1])));
                }

                // Bỏ điểm trùng: cạnh dài 0
                var vv = new List<ACadSharp.Entities.LwPolyline.Vertex>();
                foreach (var v in verts)
                    if (vv.Count > 0 && Dist(vv[^1].Location, v.Location) < 1e-9 * System.Math.Max(1, unit))
                        vv[^1].Bulge = v.Bulge != 0 ? v.Bulge : vv[^1].Bulge;
                    else vv.Add(v);
                if (closed && vv.Count > 2 && Dist(vv[0].Location, vv[^1].Location) < 1e-9 * System.Math.Max(1, unit))
                    vv.RemoveAt(vv.Count - 1);

                // A path that collapses to one point is given a copy of it, so a dot in the PDF
                // still makes a zero-length polyline.
                if (vv.Count == 1) vv.Add(new ACadSharp.Entities.LwPolyline.Vertex(vv[0].Location));
                if (vv.Count < 2) { r.Skipped++; continue; }
                // A closed flag on two vertices would trace the same edge twice, so it is only
                // kept from three vertices up.
                pls.Add(new PL { V = vv, Closed = closed && vv.Count > 2, L = plLayer, C = pc, W = pw });
            }
        }

        // The join tolerance is a hundred times wider than the one used for removing duplicates,
        // so ends that barely miss still join.
        foreach (var lp in Join(pls, 1e-6 * System.Math.Max(1, unit)))
        {
            var pl = new ACadSharp.Entities.LwPolyline
            {
                IsClosed = lp.Closed, Layer = lp.L, Color = lp.C, LineWeight = lp.W,
            };
            foreach (var v in lp.V) pl.Vertices.Add(v);
            r.Ents.Add(pl);
            r.Polys++;
        }

        // Chữ: gộp các mẩu liền nhau trước, rồi dựng MText một dòng
        foreach (var t in MergeTexts(vp.Texts))
        {
            if (keep != null && !keep(t.X, t.Y)) { r.Skipped++; continue; }

            double hh = t.Size * unit * Aspect;
            if (hh <= 0) continue; // cỡ chữ không hợp lệ: bỏ

            double ang = t.Angle + rot;
            var org = T(t.X, t.Y);
            // The insert point moves half the text height along the normal of the baseline,
            // because the anchor is middle-left and the PDF origin sits on the baseline.
            var pos = new XY(org.X - hh / 2 * System.Math.Sin(ang), org.Y + hh / 2 * System.Math.Cos(ang));

            // MText một dòng, neo giữa-trái, lệch nửa chiều cao khỏi đường gốc
            string ph = (t.Text ?? "").Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
            var mt = new ACadSharp.Entities.MText
            {
                Value = ph,
                Height = hh,
                InsertPoint = new CSMath.XYZ(pos.X, pos.Y, 0),
                AttachmentPoint = ACadSharp.Entities.AttachmentPointType.MiddleLeft,
                AlignmentPoint = new CSMath.XYZ(System.Math.Cos(ang), System.Math.Sin(ang), 0),
                Style = StyleOf(doc, t.Font),
                Layer = LayerFor(null, "PDF_Text"),
                Color = ColorOf(t.Rgb),
            };
            // In modes 0 and 1 all text goes on PDF_Text, whatever its PDF layer; in mode 2
            // LayerFor already returned the current layer.
            if (LayersMode != 2) mt.Layer = LayerOf(doc, "PDF_Text", current);
            r.Ents.Add(mt);
            r.Texts++;
        }

        // Ảnh: xuất ra tệp rồi gắn RASTER IMAGE
        int pic = 0;
        if (imgDir != null)
        {
            foreach (var im in vp.Pictures)
            {
                if (keep != null)
                {
                    var q = im.Corners;
                    // Corners 0-1 and 4-5 are opposite corners, so their midpoint is the image
                    // centre used for the filter.
                    if (!keep((q[0] + q[4]) / 2, (q[1] + q[5]) / 2)) { r.Skipped++; continue; }
                }

                // Giải mã THẤT BẠI (null) thì bỏ qua, không xuất tệp 0 byte + RasterImage trỏ hỏng
                byte[] data;
                try { data = im.Data(); }
                catch { data = null!; }
                if (data == null || data.Length == 0) continue;

                string file;
                try
                {
                    Directory.CreateDirectory(imgDir);
                    // pic is incremented only after a successful decode, so the numbers on image
                    // files run in order with no gaps for images that failed.
                    file = Path.Combine(imgDir, Safe(imgBase ?? "pdf") + "_" + (++pic) + im.Ext);
                    // An existing file is never overwritten; a second number is added until the
                    // name is free.
                    for (int n = 2; File.Exists(file); n++)
                        file = Path.Combine(imgDir, Safe(imgBase ?? "pdf") + "_" + pic + "_" + n + im.Ext);
                    File.WriteAllBytes(file, data);
                }
                catch { continue; }

                // Ảnh có thể xiên: lấy ba góc để dựng hai vector U, V
                var bl = T(im.Corners[0], im.Corners[1]); // dưới-trái
                var br = T(im.Corners[2], im.Corners[3]); // dưới-phải
                var tl = T(im.Corners[6], im.Corners[7]); // trên-trái

                // Tên định nghĩa ảnh không được trùng
                var d = doc.ImageDefinitions;
                var nm = System.IO.Path.GetFileNameWithoutExtension(file); string nm2 = nm; int n2 = 2;
                while ((d?.ContainsKey(nm2) == true) || r.ImageDefs.Any(x => x.Name == nm2)) nm2 = nm + "_" + (n2++);
                var def = new ACadSharp.Objects.ImageDefinition(nm2)
                {
                    FileName = XrefCache.StorePath(doc, file),
                    Size = new XY(im.W, im.H),
                    DefaultSize = new XY(1, 1),
                    Units = ACadSharp.Objects.ResolutionUnit.None,
                    IsLoaded = true,
                };

                r.ImageDefs.Add(def);
                var img = new ACadSharp.Entities.RasterImage(def)
                {
                    InsertPoint = new CSMath.XYZ(bl.X, bl.Y, 0),
                    UVector = new CSMath.XYZ((br.X - bl.X) / im.W, (br.Y - bl.Y) / im.W, 0),
                    VVector = new CSMath.XYZ((tl.X - bl.X) / im.H, (tl.Y - bl.Y) / im.H, 0),
                    Size = new XY(im.W, im.H),
                    Flags = ACadSharp.Entities.ImageDisplayFlags.ShowImage |
                            ACadSharp.Entities.ImageDisplayFlags.ShowNotAlignedImage |
                            ACadSharp.Entities.ImageDisplayFlags.UseClippingBoundary,
                    ClippingState = false,
                    Layer = LayerOf(doc, LayersMode == 0 && im.Layer != null ? Safe("PDF_" + im.Layer) : "PDF_Images", current),
                    ClipBoundaryVertices = new System.Collections.Generic.List<CSMath.XY>
                    {
                        new(-0.5, -0.5),
                        new(im.W - 0.5, im.H - 0.5),
                    },
                };

                r.Ents.Add(img);
                r.Pictures++;
            }
        }

        // Images counts images on the page that were not placed, whether filtered, failed or
        // skipped because no folder was given.
        r.Images = vp.Images.Count - r.Pictures;

        return r;
    }

    private static void AddSolid(Result r, XY[] q, ACadSharp.Tables.Layer? l, ACadSharp.Color c)
    {
        // DWG SOLID stores corners in Z order, so the third and fourth are swapped; a triangle
        // repeats its third point.
        var d = q.Length == 4 ? q[3] : q[2]; // tam giác: đỉnh thứ tư trùng thứ ba
        r.Ents.Add(new ACadSharp.Entities.Solid
        {
            FirstCorner = Z(q[0]), SecondCorner = Z(q[1]),
            ThirdCorner = Z(d), FourthCorner = Z(q[2]),
            Layer = l, Color = c,
        });
        r.Solids++;
    }

    // ---- Chẻ tứ giác lõm thành SOLID ----

    private static double Cross(XY a, XY b, XY c) => (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);

    private static bool Convex(List<XY> q)
    {
        int pos = 0, neg = 0;
        for (int i = 0; i < q.Count; i++)
        {
            double c = Cross(q[i], q[(i + 1) % q.Count], q[(i + 2) % q.Count]);
            if (c > 0) pos++; else if (c < 0) neg++;
        }
        // Zero cross products, from collinear points, are ignored, so a quad with a straight
        // corner still counts as convex.
        return pos == 0 || neg == 0;
    }

    /// <summary>
    /// Đỉnh lõm đầu tiên của đa giác
    /// </summary>
    /// <param name="q">Danh sách đỉnh đa giác đơn giản, đã dựng sang bản vẽ</param>
    /// <returns>Chỉ số đỉnh lõm; 0 nếu không có đỉnh lõm</returns>
    /// <remarks>Dùng để chèn SOLID chẻ đôi đa giác lõm thành lồi.</remarks>
    private static int Reflex(List<XY> q)
    {
        // Chiều đa giác
        double area = 0;
        for (int i = 0; i < q.Count; i++)
        {
            var a = q[i]; var b = q[(i + 1) % q.Count];
            // The sign of twice the area gives the winding; a vertex whose turn has the opposite
            // sign is reflex.
            area += a.X * b.Y - b.X * a.Y;
        }

        for (int i = 0; i < q.Count; i++)
            if (Cross(q[(i + q.Count - 1) % q.Count], q[i], q[(i + 1) % q.Count]) * area < 0) return i;
        return 0;
    }

    // ---- Nối đa tuyến ----

    private static (long, long) Key(XY p, double tol) => ((long)System.Math.Round(p.X / tol), (long)System.Math.Round(p.Y / tol));

    /// <summary>
    /// Nối các đoạn đa tuyến mở liên tiếp
    /// </summary>
    /// <param name="pls">Danh sách đoạn đa tuyến đã bóc tách</param>
    /// <param name="tol">Sai số khi khớp điểm nối</param>
    /// <returns>Đa tuyến kín giữ nguyên cùng các đa tuyến đã nối</returns>
    private static List<PL> Join(List<PL> pls, double tol)
    {
        var outp = pls.Where(p => p.Closed).ToList();
        // Only pieces with the same layer name, colour and lineweight are joined, so merged
        // polylines keep one uniform style.
        foreach (var g in pls.Where(p => !p.Closed)
                             .GroupBy(p => (p.L?.Name, p.C, p.W)))
        {
            var li = g.ToList();
            var used = new bool[li.Count];
            var by = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < li.Count; i++)
                foreach (var k in new[] { Key(li[i].V[0].Location, tol), Key(li[i].V[^1].Location, tol) })
                {
                    if (!by.TryGetValue(k, out var l)) by[k] = l = new List<int>();
                    l.Add(i);
                }

            for (int i = 0; i < li.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var c = li[i].V.Select(v => new ACadSharp.Entities.LwPolyline.Vertex(v.Location) { Bulge = v.Bulge }).ToList();
                int pass = 0;
                // The first pass grows the chain forward; it is then reversed and a second pass
                // grows it from the other end.
                while (pass < 2)
                {
                    var q = c[^1].Location;
                    // Growth stops once the chain has closed on its own start, unless it has two
                    // points or fewer.
                    if (Dist(q, c[0].Location) >= tol || c.Count <= 2)
                    {
                        int n = -1, rev = 0;
                        if (by.TryGetValue(Key(q, tol), out var l))
                            foreach (int j in l)
                            {
                                if (used[j]) continue;
                                if (Dist(li[j].V[0].Location, q) < tol) { n = j; rev = 0; break; }
                                if (Dist(li[j].V[^1].Location, q) < tol) { n = j; rev = 1; break; }
                            }
                        if (n >= 0)
                        {
                            used[n] = true;
                            var v = rev == 1 ? Reverse(li[n].V)
                                             : li[n].V.Select(x => new ACadSharp.Entities.LwPolyline.Vertex(x.Location) { Bulge = x.Bulge }).ToList();
                            // The bulge of the join vertex is taken from the piece added, because
                            // that vertex now starts its first edge.
                            c[^1].Bulge = v[0].Bulge; // bulge của cạnh đầu đoạn nối tiếp
                            for (int k = 1; k < v.Count; k++) c.Add(v[k]);
                            continue; // nối tiếp từ đầu mút mới
                        }
                    }
                    if (pass++ == 0) c = Reverse(c); // chạy từ đầu kia
                }

                // The second pass left the chain reversed, so it is turned back to keep the first
                // piece's direction.
                c = Reverse(c); // trở lại chiều ban đầu
                bool closed = c.Count > 2 && Dist(c[0].Location, c[^1].Location) < tol;
                if (closed) c.RemoveAt(c.Count - 1); // bỏ điểm cuối trùng điểm đầu
                outp.Add(new PL { V = c, Closed = closed, L = li[i].L, C = li[i].C, W = li[i].W });
            }
        }
        return outp;
    }

    // Đảo chiều đa tuyến: bulge thuộc cạnh nên dời sang đỉnh kia của cạnh và đổi dấu
    private static List<ACadSharp.Entities.LwPolyline.Vertex> Reverse(List<ACadSharp.Entities.LwPolyline.Vertex> v)
    {
        int n = v.Count;
        var r = new List<ACadSharp.Entities.LwPolyline.Vertex>(n);
        for (int i = 0; i < n; i++)
            r.Add(new ACadSharp.Entities.LwPolyline.Vertex(v[n - 1 - i].Location)
            {
                Bulge = i < n - 1 ? -v[n - 2 - i].Bulge : 0,
            });
        return r;
    }

    // ---- Nối các mẩu chữ liền nhau trên cùng dòng ----

    private static List<PdfText> MergeTexts(List<PdfText> ts)
    {
        int n = ts.Count;
        if (n < 2) return ts.ToList();
        // Cells are 1.5 times the largest text size, so the 3×3 search around a piece's end
        // reaches every piece allowed by the gap limits below.
        double grid = System.Math.Max(1e-6, ts.Max(t => t.Size) * 1.5);
        var idx = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < n; i++)
        {
            var k = ((long)System.Math.Floor(ts[i].X / grid), (long)System.Math.Floor(ts[i].Y / grid));
            if (!idx.TryGetValue(k, out var l)) idx[k] = l = new List<int>();
            l.Add(i);
        }

        // Ứng cử viên mỗi đoạn khớp; đoạn gần nhất thắng trước
        var pairs = new List<(double dist, int from, int to, double gap)>();
        for (int i = 0; i < n; i++)
        {
            var a = ts[i];
            double cos = System.Math.Cos(a.Angle), sin = System.Math.Sin(a.Angle);
            double ex = a.X + a.Advance * cos, ey = a.Y + a.Advance * sin;
            long bx = (long)System.Math.Floor(ex / grid), by = (long)System.Math.Floor(ey / grid);

            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (idx.TryGetValue((bx + dx, by + dy), out var l))
                        foreach (int j in l)
                        {
                            if (j == i) continue;
                            var b = ts[j];
                            if (System.Math.Abs(b.Angle - a.Angle) > 0.001) continue;
                            if (System.Math.Abs(b.Size - a.Size) > 0.02 * a.Size) continue;
                            if (b.Rgb != a.Rgb) continue; // khác màu: không nối

                            // d1 dọc theo dòng, d2 vuông góc với dòng
                            double d1 = (b.X - ex) * cos + (b.Y - ey) * sin;
                            double d2 = -(b.X - ex) * sin + (b.Y - ey) * cos;
                            if (System.Math.Abs(d2) >= 0.2 * a.Size) continue;
                            // A piece may start up to 0.3 size back, for overlap, or 0.5 size
                            // ahead, for a space, of where the previous piece ends.
                            if (d1 <= -0.3 * a.Size || d1 >= 0.5 * a.Size) continue;
                            pairs.Add((System.Math.Abs(d1) + System.Math.Abs(d2), i, j, d1));
                        }
        }

        var nx = Enumerable.Repeat(-1, n).ToArray();
        var pv = Enumerable.Repeat(-1, n).ToArray();
        var gp = new double[n]; // khoảng hở trước mỗi mẩu được nối
        // Pairs are taken nearest first, and each piece gets at most one successor and one
        // predecessor.
        foreach (var (_, a, b, gap) in pairs.OrderBy(q => q.dist))
            if (nx[a] < 0 && pv[b] < 0)
            {
                int c = a;
                while (pv[c] >= 0 && c != b) c = pv[c];
                if (c != b) { nx[a] = b; pv[b] = a; gp[b] = gap; }
            }

        var outp = new List<PdfText>();
        for (int i = 0; i < n; i++)
        {
            if (pv[i] >= 0) continue;
            var g = ts[i];
            var m = new PdfText
            {
                Text = g.Text, X = g.X, Y = g.Y, Angle = g.Angle, Size = g.Size,
                Advance = g.Advance, Rgb = g.Rgb, Font = g.Font, Layer = g.Layer,
            };
            double cos = System.Math.Cos(g.Angle), sin = System.Math.Sin(g.Angle);
            for (int c = i; nx[c] >= 0; c = nx[c])
            {
                var b = ts[nx[c]];
                if (gp[nx[c]] > 0.15 * b.Size && !(m.Text ?? "").EndsWith(' ') && !(b.Text ?? "").StartsWith(' '))
                    m.Text += " ";
                m.Text += b.Text; // Advance mới tính tới cuối mẩu vừa nối
                // Advance is measured from the merged start to the end of the last piece, so later
                // joins use the right end point.
                m.Advance = (b.X - m.X) * cos + (b.Y - m.Y) * sin + b.Advance;
            }
            outp.Add(m);
        }
        return outp;
    }

    private static CSMath.XYZ Z(XY p) => new(p.X, p.Y, 0);
    private static double Dist(XY a, XY b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static bool Inside(List<XY> q, XY p)
    {
        bool inside = false;
        for (int i = 0, j = q.Count - 1; i < q.Count; j = i++)
            if ((q[i].Y > p.Y) != (q[j].Y > p.Y) &&
                p.X < (q[j].X - q[i].X) * (p.Y - q[i].Y) / (q[j].Y - q[i].Y) + q[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Kết quả dựng của một trang
    /// </summary>
    /// <remarks>
    /// Đếm theo loại để báo cáo. <see cref="ToString"/> rút gọn thành một
    /// chuỗi "… đa tuyến (… đoạn cung), …" rồi đưa vào dòng nhật ký.
    /// </remarks>
    public sealed class Result
    {
        public int Polys, Arcs, Circles, Ellipses, Solids, Hatches, Texts, Images, Skipped, Pictures;
        public readonly List<ACadSharp.Entities.Entity> Ents = new();
        public readonly List<ACadSharp.Objects.ImageDefinition> ImageDefs = new();
        public override string ToString()
        {
            var p = new List<string>();
            if (Polys > 0) p.Add(Polys + " đa tuyến" + (Arcs > 0 ? " (" + Arcs + " đoạn cung)" : ""));

            if (Circles > 0) p.Add(Circles + " đường tròn");

            if (Ellipses > 0) p.Add(Ellipses + " elip");

            if (Solids > 0) p.Add(Solids + " SOLID");

            if (Hatches > 0) p.Add(Hatches + " hatch đặc");

            if (Texts > 0) p.Add(Texts + " chữ");

            if (Pictures > 0) p.Add(Pictures + " ảnh");

            return p.Count > 0 ? string.Join(", ", p) : "không có đối tượng";
        }
    }

    private sealed class PL
    {
        public List<ACadSharp.Entities.LwPolyline.Vertex> V = null!;
        public bool Closed;
        public ACadSharp.Tables.Layer? L;
        public ACadSharp.Color C;
        public LineWeightType W;
    }
}
