using System.Globalization;
using ACadSharp;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Thép 3D trong cấu kiện bê tông (Kt3D.KcSolids): sàn lưới hai phương ở đáy, vách hai lớp đứng + ngang,
/// cột thép góc + đai, dầm thép trên / dưới + đai; mỗi thanh là lăng trụ vuông cạnh bằng đường kính, nằm trong lớp bảo vệ.</summary>
public static class KtRebar3D
{
    /// <summary>
    /// Skip lists the descriptions of skipped members, comma-joined.
    /// </summary>
    public sealed class Stats { public int Slabs, Beams, Cols, Walls, Bars; public string Skip = ""; }

    /// <summary>
    /// All in mm: concrete cover 20, main bar spacing 200, stirrup spacing 150.
    /// </summary>
    const double Cover = 20, Step = 200, StirStep = 150;
    static readonly SKColor Main = new(178, 58, 48), Stir = new(214, 140, 52);

    /// <summary>Mác thép theo loại thanh (đai / thanh chính).</summary>
    public static string Grade(CadDocument doc, bool stirrup) => stirrup ? "CB240-T" : "CB400-V";

    /// <summary>Đường kính (mm) ghi trong tên thanh dạng "… Ø12 …"; không có thì 10.</summary>
    public static double DiaOf(string sub)
    {
        // A null name is treated as empty, so it returns 10 before sub is indexed.
        int i = (sub ?? "").IndexOf('Ø');
        if (i < 0) return 10;
        // Takes the digits and dots right after Ø: "Ø12 a200" gives 12. An empty, unparsable or
        // zero value falls back to 10.
        int j = i + 1; while (j < sub.Length && (char.IsDigit(sub[j]) || sub[j] == '.')) j++;
        return double.TryParse(sub.AsSpan(i + 1, j - i - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 10;
    }

    /// <summary>Thêm thép của mọi cấu kiện vào mô hình; main / stirrups bật tắt thanh chính / đai.</summary>
    public static Stats AddTo(Model3D model, CadDocument doc, Kt3D.Result ktr, bool main, bool stirrups, List<KtLive3D.Level> levels)
    {
        var st = new Stats(); var skip = new List<string>();
        var prj = KcMembers.ProjectOf(doc);
        foreach (var s in Kt3D.KcSolids(doc, false))
        {
            // An unknown level gets no offset, and its bars carry level index -1.
            int li = levels.FindIndex(l => l.Name == s.Level);
            double dx = li >= 0 ? levels[li].Dx : 0, dy = li >= 0 ? levels[li].Dy : 0;
            var q = s.Q?.Select(p => new[] { p[0] + dx, p[1] + dy }).ToList();
            // Skipped when the outline has fewer than 3 points or the depth is under 2·20 + 10 =
            // 50 mm.
            if (q == null || q.Count < 3 || s.Zt - s.Zb < 2 * Cover + 10) { skip.Add(s.What); continue; }
            int n0 = model.Items.Count;
            void Bar(double[] a, double[] b, double d, bool stir, string sub)
            {
                // A disabled bar kind is dropped before counting, so Bars counts only bars
                // actually added.
                if (stir ? !stirrups : !main) return;
                model.Add(new Model3D.Item { Face = true, P = Prism(a, b, d), C = stir ? Stir : Main, Cat = stir ? "THEPDAI" : "THEP", Sub = sub, Owner = s.Src, Level = li });
                st.Bars++;
            }
            // hệ trục của cấu kiện: U theo cạnh dài của đa giác
            int e = 0; double best = 0;
            // The longest edge sets the U direction; on equal lengths the first edge wins.
            for (int k = 0; k < q.Count; k++) { var a = q[k]; var b = q[(k + 1) % q.Count]; double l = double.Hypot(b[0] - a[0], b[1] - a[1]); if (l > best) { best = l; e = k; } }
            // V is U turned 90° counter-clockwise, so (U, V) is an orthonormal frame.
            double ux = (q[(e + 1) % q.Count][0] - q[e][0]) / best, uy = (q[(e + 1) % q.Count][1] - q[e][1]) / best, vx = -uy, vy = ux;
            // Extents of the outline measured along U and V.
            double u0 = q.Min(p => p[0] * ux + p[1] * uy), u1 = q.Max(p => p[0] * ux + p[1] * uy), v0 = q.Min(p => p[0] * vx + p[1] * vy), v1 = q.Max(p => p[0] * vx + p[1] * vy);
            // Maps back to plan coordinates. No origin term is needed because u and v are
            // projections of absolute coordinates.
            double[] P(double u, double v, double z) => new[] { u * ux + v * vx, u * uy + v * vy, z };
            switch (s.Type)
            {
                case "san":
                {
                    // The X layer lies on the cover plus half a bar, and the Y layer sits one
                    // diameter above it. With Zb = 0, z1 = 25 and z2 = 35.
                    const double d = 10; double z1 = s.Zb + Cover + d / 2, z2 = z1 + d;
                    // Slab mesh lines follow the global X and Y axes, not the member's U/V frame.
                    foreach (var (a, b) in Lines(q, 0, Step)) Bar(new[] { a[0], a[1], z1 }, new[] { b[0], b[1], z1 }, d, false, "thép sàn Ø10 a200 phương X");
                    foreach (var (a, b) in Lines(q, 1, Step)) Bar(new[] { a[0], a[1], z2 }, new[] { b[0], b[1], z2 }, d, false, "thép sàn Ø10 a200 phương Y");
                    st.Slabs++; break;
                }
                case "vach":
                {
                    const double d = 12;
                    // One layer near each long face, centred one cover plus half a bar inside it.
                    foreach (double v in new[] { v0 + Cover + d / 2, v1 - Cover - d / 2 })
                    {
                        // Vertical bars run the full height from Zb to Zt, with no cover at top or
                        // bottom.
                        for (double u = u0 + Cover + d / 2; u <= u1 - Cover; u += Step) Bar(P(u, v, s.Zb), P(u, v, s.Zt), d, false, "thép vách đứng Ø12 a200");
                        // Horizontal bars start half a spacing above the bottom.
                        for (double z = s.Zb + Step / 2; z < s.Zt; z += Step) Bar(P(u0 + Cover, v, z), P(u1 - Cover, v, z), 10, false, "thép vách ngang Ø10 a200");
                    }
                    var it = prj == null ? null : KcMembers.Of(prj, s.Src)?.It;
                    // Boundary ties are added only when the member's "bien" value is positive.
                    // Each end zone is lb long, default 400 mm.
                    if (it != null && it.V("bien") > 0)
                    {
                        double lb = it.V("lb") > 0 ? it.V("lb") : 400;
                        foreach (var (a, b) in new[] { (u0 + Cover, u0 + lb), (u1 - lb, u1 - Cover) })
                            for (double z = s.Zb + 50; z < s.Zt; z += StirStep) Loop(P(a, v0 + Cover, z), P(b, v0 + Cover, z), P(b, v1 - Cover, z), P(a, v1 - Cover, z), "đai biên vách Ø8 a150");
                    }
                    st.Walls++; break;
                }
                case "cot": case "dam":
                {
                    // The extra 10 mm leaves room for the 6 mm tie centred at e0 = 25. For a
                    // column c = 20 + 10 + 9 = 39; for a beam c = 38.
                    bool col = s.Type == "cot"; double d = col ? 18 : 16, c = Cover + 10 + d / 2;
                    if (col)
                        foreach (var (u, v) in new[] { (u0 + c, v0 + c), (u1 - c, v0 + c), (u1 - c, v1 - c), (u0 + c, v1 - c) }) Bar(P(u, v, s.Zb), P(u, v, s.Zt), d, false, "thép cột Ø18");
                    else
                        foreach (double z in new[] { s.Zb + c, s.Zt - c }) foreach (double v in new[] { v0 + c, v1 - c }) Bar(P(u0 + Cover, v, z), P(u1 - Cover, v, z), d, false, "thép dầm Ø16");
                    // Tie centre line lies 25 mm inside each face.
                    double e0 = Cover + 5;
                    if (col) for (double z = s.Zb + 50; z < s.Zt; z += StirStep) Loop(P(u0 + e0, v0 + e0, z), P(u1 - e0, v0 + e0, z), P(u1 - e0, v1 - e0, z), P(u0 + e0, v1 - e0, z), "đai cột Ø6 a150");
                    else for (double u = u0 + 50; u < u1; u += StirStep) Loop(P(u, v0 + e0, s.Zb + e0), P(u, v1 - e0, s.Zb + e0), P(u, v1 - e0, s.Zt - e0), P(u, v0 + e0, s.Zt - e0), "đai dầm Ø6 a150");
                    if (col) st.Cols++; else st.Beams++;
                    break;
                }
                default: skip.Add(s.What); break;
            }
            // A tie is four 6 mm bars closing a→b→c→d→a.
            void Loop(double[] a, double[] b, double[] c2, double[] d2, string sub) { Bar(a, b, 6, true, sub); Bar(b, c2, 6, true, sub); Bar(c2, d2, 6, true, sub); Bar(d2, a, 6, true, sub); }
        }
        // Blank descriptions are dropped, repeats removed, and at most 8 names kept.
        st.Skip = string.Join(", ", skip.Where(x => !string.IsNullOrEmpty(x)).Distinct().Take(8));
        return st;
    }

    /// <summary>Đoạn các đường song song trục (axis 0: đường theo X, cách nhau step theo Y) nằm trong đa giác, cách mép lớp bảo vệ.</summary>
    static IEnumerable<(double[], double[])> Lines(List<double[]> q, int axis, double step)
    {
        int a = axis, b = 1 - axis;   // a: chiều chạy, b: chiều rải
        double b0 = q.Min(p => p[b]) + Cover, b1 = q.Max(p => p[b]) - Cover;
        // The leftover width is split evenly so the lines are centred. A width of 1050 with step
        // 200 starts at b0 + 25.
        for (double t = b0 + (b1 - b0) % step / 2; t <= b1; t += step)
        {
            var xs = new List<double>();
            for (int k = 0; k < q.Count; k++)
            {
                var p = q[k]; var r = q[(k + 1) % q.Count];
                // The half-open test counts each vertex once and never picks a horizontal edge, so
                // the division cannot be by zero.
                if ((p[b] <= t) != (r[b] <= t)) xs.Add(p[a] + (t - p[b]) / (r[b] - p[b]) * (r[a] - p[a]));
            }
            // Sorted crossings pair up as inside intervals (even–odd rule).
            xs.Sort();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                // Cover is trimmed at both ends, and pieces shorter than 100 mm are dropped.
                double s0 = xs[k] + Cover, s1 = xs[k + 1] - Cover; if (s1 - s0 < 100) continue;
                var A = new double[2]; var B = new double[2]; A[a] = s0; B[a] = s1; A[b] = B[b] = t;
                yield return (A, B);
            }
        }
    }

    /// <summary>Lăng trụ vuông cạnh d quanh đoạn a–b: 4 mặt bên, 8 tam giác.</summary>
    static float[] Prism(double[] a, double[] b, double d)
    {
        double[] t = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }; double l = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]);
        t = new[] { t[0] / l, t[1] / l, t[2] / l };
        // The helper axis is Z unless the bar is nearly vertical, so the cross product below stays
        // non-degenerate.
        double[] n = Math.Abs(t[2]) < 0.9 ? new[] { 0.0, 0, 1 } : new[] { 1.0, 0, 0 };
        double[] p = { t[1] * n[2] - t[2] * n[1], t[2] * n[0] - t[0] * n[2], t[0] * n[1] - t[1] * n[0] }; double pl = Math.Sqrt(p[0] * p[0] + p[1] * p[1] + p[2] * p[2]);
        // p is scaled to d/2 and q = t×p has the same length, so corners ±p±q form a square of
        // side d.
        p = new[] { p[0] / pl * d / 2, p[1] / pl * d / 2, p[2] / pl * d / 2 };
        double[] q = { (t[1] * p[2] - t[2] * p[1]), (t[2] * p[0] - t[0] * p[2]), (t[0] * p[1] - t[1] * p[0]) };
        var c = new[] { new[] { p[0] + q[0], p[1] + q[1], p[2] + q[2] }, new[] { -p[0] + q[0], -p[1] + q[1], -p[2] + q[2] }, new[] { -p[0] - q[0], -p[1] - q[1], -p[2] - q[2] }, new[] { p[0] - q[0], p[1] - q[1], p[2] - q[2] } };
        var o = new List<float>();
        void V(double[] o0, double[] off) { for (int k = 0; k < 3; k++) o.Add((float)(o0[k] + off[k])); }
        for (int k = 0; k < 4; k++)
        {
            var c0 = c[k]; var c1 = c[(k + 1) % 4];
            // Two triangles per side face and no end caps: 4 × 6 vertices × 3 floats = 72 floats.
            V(a, c0); V(b, c0); V(b, c1); V(a, c0); V(b, c1); V(a, c1);
        }
        return o.ToArray();
    }
}
