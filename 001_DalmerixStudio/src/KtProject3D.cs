using System.Diagnostics;
using Clipper2Lib;

namespace Dalmerix.Studio;

/// <summary>
/// Chiếu mô hình 3D lên mặt cắt / mặt đứng: trục u dọc đường cắt từ (ox, oy) theo (rx, ry), trục đứng z,
/// độ sâu d theo hướng nhìn (vx, vy). Mặt của mô hình vào lưới độ sâu Px mm; cạnh (Item.Edges, item nét)
/// lấy mẫu theo lưới: thấy → Seen (sâu hơn mốc + far → Far), bị vật khác che → Hidden nếu loại của nó được
/// chọn. Cắt (cut): vết cắt của các mặt tại d = 0 nối thành vòng, gộp theo loại (Cut) và theo
/// chủ / loại / phụ / vật liệu (Parts). Hai vật cùng loại có mặt đồng phẳng chung một cạnh thì bỏ cạnh nối.
/// </summary>
public static class KtProject3D
{
    public sealed class Part { public object? Owner; public string? Cat, Sub; public DMat? Mat; public PathsD Area = new(); }

    public sealed class Result
    {
        public List<double[]> Seen = new(), Far = new(), Hidden = new();
        public Dictionary<string, PathsD> Cut = new();
        public List<Part> Parts = new();
        public int Tris, CutSegs, Open, Seams;
        public double Ms, Px;
    }

    public static Result Run(Model3D m, double ox, double oy, double rx, double ry, double vx, double vy, double len, double depth,
        bool cut, double zLo = double.NegativeInfinity, double far = 0, IList<string>? hid = null)
    {
        var sw = Stopwatch.StartNew();
        var r = new Result();
        double[] Map(float[] a, int i) { double x = a[i] - ox, y = a[i + 1] - oy; return new[] { x * rx + y * ry, (double)a[i + 2], x * vx + y * vy }; }
        // Giới hạn: 0 ≤ u ≤ len, z ≥ zLo, 0 ≤ d ≤ depth (mỗi hàm ≥ 0 là phía giữ lại).
        var lims = new List<Func<double[], double>> { p => p[0], p => len - p[0], p => p[2], p => depth - p[2] };
        if (!double.IsNegativeInfinity(zLo)) lims.Add(p => p[1] - zLo);
        var owners = new List<object?>();
        int OwnerId(object? o) { int i = owners.FindIndex(x => ReferenceEquals(x, o)); if (i < 0) { owners.Add(o); i = owners.Count - 1; } return i; }

        var tris = new List<(double[] A, double[] B, double[] C, int O)>();
        double dRef = double.MaxValue, dAll = double.MaxValue;
        var cutSegs = new Dictionary<(object?, string?, string?, DMat?), List<double[]>>();
        foreach (var it in m.Items.Where(q => q.Face))
        {
            int oid = OwnerId(it.Owner);
            for (int i = 0; i + 8 < it.P.Length; i += 9)
            {
                r.Tris++;
                var t = new List<double[]> { Map(it.P, i), Map(it.P, i + 3), Map(it.P, i + 6) };
                if (cut && Section(t) is double[] sg)
                {
                    var key = (it.Owner, it.Cat, it.Sub, it.Mat);
                    if (!cutSegs.TryGetValue(key, out var l)) cutSegs[key] = l = new();
                    l.Add(sg); r.CutSegs++;
                }
                foreach (var f in lims) t = Clip(t, f);
                for (int k = 1; k + 1 < t.Count; k++) tris.Add((t[0], t[k], t[k + 1], oid));
                foreach (var v in t) { dAll = Math.Min(dAll, v[2]); if (it.Cat == "TUONG") dRef = Math.Min(dRef, v[2]); }
            }
        }
        // Vết cắt: nối đoạn thành vòng; vòng kín thành vùng cắt, cũng che phần sau nó ở d = 0.
        var cutPolys = new List<(PathD P, int O)>();
        foreach (var kv in cutSegs)
        {
            var area = new PathsD();
            foreach (var ch in Chains(kv.Value))
                if (ch.Count >= 4 && ch[0].Dist(ch[^1]) < 0.5) { ch.RemoveAt(ch.Count - 1); area.Add(new PathD(ch.Select(q => new PointD(q.X, q.Y)))); }
                else r.Open++;
            area = Clipper.Union(area, FillRule.EvenOdd);
            if (area.Count == 0) continue;
            r.Parts.Add(new Part { Owner = kv.Key.Item1, Cat = kv.Key.Item2, Sub = kv.Key.Item3, Mat = kv.Key.Item4, Area = area });
            string cat = kv.Key.Item2 ?? "";
            r.Cut[cat] = r.Cut.TryGetValue(cat, out var had) ? Clipper.Union(had, area, FillRule.NonZero) : area;
            foreach (var p in area) cutPolys.Add((p, OwnerId(kv.Key.Item1)));
        }

        // Lưới độ sâu trên (u, z).
        double z0 = double.MaxValue, z1 = double.MinValue;
        foreach (var t in tris) foreach (var p in new[] { t.A, t.B, t.C }) { z0 = Math.Min(z0, p[1]); z1 = Math.Max(z1, p[1]); }
        foreach (var it in m.Items) for (int i = 0; i + 2 < it.P.Length; i += 3) { z0 = Math.Min(z0, it.P[i + 2]); z1 = Math.Max(z1, it.P[i + 2]); }
        if (z0 > z1) { r.Ms = sw.Elapsed.TotalMilliseconds; return r; }
        double px = r.Px = Math.Max(5, Math.Ceiling(Math.Max(len, z1 - z0) / 1200));
        double gu = -0.37 * px, gz = z0 - 0.37 * px;   // gốc lưới lệch để cạnh không trùng biên ô
        int W = (int)((len - gu) / px) + 2, H = (int)((z1 - gz) / px) + 2;
        var buf = new float[W * H]; var who = new int[W * H];
        Array.Fill(buf, float.MaxValue); Array.Fill(who, -1);
        foreach (var (A, B, C, O) in tris) Raster(A, B, C, O);
        foreach (var (P, O) in cutPolys)
        {
            var ring = P.Select(q => new[] { q.x, q.y, 0.0 }).ToList();
            for (int k = 1; k + 1 < ring.Count; k++) Raster(ring[0], ring[k], ring[k + 1], O, P);
        }
        void Raster(double[] a, double[] b, double[] c, int o, PathD? poly = null)
        {
            double den = (b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]);
            if (Math.Abs(den) < 1e-9) return;
            int i0 = Math.Max(0, (int)((Math.Min(a[0], Math.Min(b[0], c[0])) - gu) / px)), i1 = Math.Min(W - 1, (int)((Math.Max(a[0], Math.Max(b[0], c[0])) - gu) / px));
            int j0 = Math.Max(0, (int)((Math.Min(a[1], Math.Min(b[1], c[1])) - gz) / px)), j1 = Math.Min(H - 1, (int)((Math.Max(a[1], Math.Max(b[1], c[1])) - gz) / px));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    double u = gu + (i + 0.5) * px, z = gz + (j + 0.5) * px;
                    double l1 = ((b[0] - u) * (c[1] - z) - (c[0] - u) * (b[1] - z)) / den, l2 = ((c[0] - u) * (a[1] - z) - (a[0] - u) * (c[1] - z)) / den, l3 = 1 - l1 - l2;
                    // Vùng cắt lõm: đa giác chia quạt thì xét thêm điểm có thật trong vùng không.
                    if (poly != null) { if (Clipper.PointInPolygon(new PointD(u, z), poly) == PointInPolygonResult.IsOutside) continue; }
                    else if (l1 < 0 || l2 < 0 || l3 < 0) continue;
                    float d = poly != null ? 0f : (float)(l1 * a[2] + l2 * b[2] + l3 * c[2]);
                    int k = j * W + i;
                    if (d < buf[k]) { buf[k] = d; who[k] = o; }
                }
        }

        // Cạnh: gộp đoạn trùng nhau; hai chủ khác nhau cùng loại có mặt đồng phẳng chung cạnh ⇒ đường nối, bỏ
        // (y trùng khít một mặt của chủ x, như bản vẽ liên kết vào chính nó, thì không là đường nối).
        var segs = new Dictionary<string, List<(float[] P, int I, Model3D.Item It, double[]? Pl)>>();
        foreach (var it in m.Items)
        {
            double[]? pl = it.Face ? Plane(it.P) : null;
            if (it.Face) { if (it.Edges != null) foreach (var e in it.Edges) for (int i = 0; i + 5 < e.Length; i += 3) Put(e, i, it, pl); }
            else for (int i = 0; i + 5 < it.P.Length; i += 3) Put(it.P, i, it, null);
        }
        void Put(float[] a, int i, Model3D.Item it, double[]? pl)
        {
            string k1 = $"{Math.Round(a[i], 1)},{Math.Round(a[i + 1], 1)},{Math.Round(a[i + 2], 1)}", k2 = $"{Math.Round(a[i + 3], 1)},{Math.Round(a[i + 4], 1)},{Math.Round(a[i + 5], 1)}";
            if (k1 == k2) return;
            string key = string.CompareOrdinal(k1, k2) < 0 ? k1 + ";" + k2 : k2 + ";" + k1;
            if (!segs.TryGetValue(key, out var l)) segs[key] = l = new();
            l.Add((a, i, it, pl));
        }
        if (dRef == double.MaxValue) dRef = dAll;   // mốc xa: mặt tường gần nhất, không có tường thì mặt gần nhất
        double tol = 2 + 3 * px;
        foreach (var g in segs.Values)
        {
            bool seam = g.Any(x => g.Any(y => !ReferenceEquals(x.It.Owner, y.It.Owner) && x.It.Cat != null && x.It.Cat == y.It.Cat
                && x.Pl != null && y.Pl != null && Coplanar(x.Pl, y.Pl)
                && !g.Any(z => ReferenceEquals(z.It.Owner, x.It.Owner) && z.It.P.AsSpan().SequenceEqual(y.It.P))));
            if (seam) { r.Seams++; continue; }
            var (a, i, it, _) = g[0];
            int oid = OwnerId(it.Owner);
            bool wantHid = hid != null && (hid.Count == 0 || it.Cat != null && hid.Contains(it.Cat));   // an empty list = every kind
            var s = new List<double[]> { Map(a, i), Map(a, i + 3) };
            foreach (var f in lims) s = ClipSeg(s, f);
            if (s.Count < 2) continue;
            double[] p = s[0], q = s[1];
            double pl = Math.Sqrt((q[0] - p[0]) * (q[0] - p[0]) + (q[1] - p[1]) * (q[1] - p[1]));
            if (pl < 1) continue;
            int n = Math.Max(2, (int)Math.Ceiling(pl / (0.5 * px)));
            int state = -1; double tStart = 0;
            for (int k = 0; k <= n; k++)
            {
                double t = (double)k / n, u = p[0] + (q[0] - p[0]) * t, z = p[1] + (q[1] - p[1]) * t, d = p[2] + (q[2] - p[2]) * t;
                int ci = Math.Min(W - 1, Math.Max(0, (int)((u - gu) / px))), cj = Math.Min(H - 1, Math.Max(0, (int)((z - gz) / px)));
                float b = buf[cj * W + ci];
                // 0 thấy, 1 thấy xa, 2 khuất sau vật khác, 3 tự khuất (bỏ)
                int st = d <= b + tol ? (far > 0 && d - dRef > far ? 1 : 0) : who[cj * W + ci] == oid ? 3 : 2;
                if (k == 0) { state = st; continue; }
                if (st != state || k == n)
                {
                    double tEnd = st != state ? t - 0.5 / n : 1;
                    Emit(state, tStart, tEnd);
                    state = st; tStart = tEnd;
                }
            }
            if (tStart < 1) Emit(state, tStart, 1);
            void Emit(int st, double ta, double tb)
            {
                if (tb - ta < 1e-9) return;
                var seg = new[] { p[0] + (q[0] - p[0]) * ta, p[1] + (q[1] - p[1]) * ta, p[0] + (q[0] - p[0]) * tb, p[1] + (q[1] - p[1]) * tb };
                if (st == 0) r.Seen.Add(seg); else if (st == 1) r.Far.Add(seg); else if (st == 2 && wantHid) r.Hidden.Add(seg);
            }
        }
        r.Ms = sw.Elapsed.TotalMilliseconds;
        return r;
    }

    /// <summary>Mặt phẳng (pháp tuyến đơn vị, hằng số) của một item phẳng; null khi các tam giác không cùng mặt phẳng.</summary>
    static double[]? Plane(float[] t)
    {
        double[]? pl = null;
        for (int i = 0; i + 8 < t.Length; i += 9)
        {
            double ux = t[i + 3] - t[i], uy = t[i + 4] - t[i + 1], uz = t[i + 5] - t[i + 2], wx = t[i + 6] - t[i], wy = t[i + 7] - t[i + 1], wz = t[i + 8] - t[i + 2];
            double nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx, l = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (l < 1e-9) continue;
            nx /= l; ny /= l; nz /= l;
            double c = nx * t[i] + ny * t[i + 1] + nz * t[i + 2];
            if (pl == null) pl = new[] { nx, ny, nz, c };
            else if (Math.Abs(pl[0] * nx + pl[1] * ny + pl[2] * nz - 1) > 1e-6 || Math.Abs(pl[3] - c) > 0.5) return null;
        }
        return pl;
    }

    static bool Coplanar(double[] a, double[] b)
    {
        double k = a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        return Math.Abs(Math.Abs(k) - 1) < 1e-6 && Math.Abs(a[3] - Math.Sign(k) * b[3]) < 0.5;
    }

    /// <summary>Vết của tam giác (u, z, d) trên mặt phẳng d = 0: đoạn [u0, z0, u1, z1], null khi không cắt ngang.</summary>
    static double[]? Section(List<double[]> t)
    {
        var pts = new List<double[]>();
        for (int k = 0; k < 3; k++)
        {
            var a = t[k]; var b = t[(k + 1) % 3];
            if ((a[2] < 0) != (b[2] < 0)) { double s = a[2] / (a[2] - b[2]); pts.Add(new[] { a[0] + (b[0] - a[0]) * s, a[1] + (b[1] - a[1]) * s }); }
        }
        return pts.Count == 2 ? new[] { pts[0][0], pts[0][1], pts[1][0], pts[1][1] } : null;
    }

    /// <summary>Nối các đoạn có đầu mút trùng nhau (0,5 mm) thành chuỗi điểm.</summary>
    static List<List<TorvoLia.RP>> Chains(List<double[]> segs)
    {
        var left = segs.Select(s => (A: new TorvoLia.RP(s[0], s[1]), B: new TorvoLia.RP(s[2], s[3]))).ToList();
        var o = new List<List<TorvoLia.RP>>();
        while (left.Count > 0)
        {
            var ch = new List<TorvoLia.RP> { left[0].A, left[0].B }; left.RemoveAt(0);
            for (bool grew = true; grew && ch[0].Dist(ch[^1]) >= 0.5;)
            {
                grew = false;
                for (int i = 0; i < left.Count; i++)
                {
                    if (left[i].A.Dist(ch[^1]) < 0.5) ch.Add(left[i].B);
                    else if (left[i].B.Dist(ch[^1]) < 0.5) ch.Add(left[i].A);
                    else continue;
                    left.RemoveAt(i); grew = true; break;
                }
            }
            o.Add(ch);
        }
        return o;
    }

    /// <summary>Cắt đa giác (Sutherland–Hodgman) giữ phần f ≥ 0.</summary>
    static List<double[]> Clip(List<double[]> poly, Func<double[], double> f)
    {
        var o = new List<double[]>();
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            double fa = f(a), fb = f(b);
            if (fa >= 0) o.Add(a);
            if ((fa < 0) != (fb < 0)) o.Add(Lerp(a, b, fa / (fa - fb)));
        }
        return o;
    }

    static List<double[]> ClipSeg(List<double[]> s, Func<double[], double> f)
    {
        if (s.Count < 2) return s;
        double fa = f(s[0]), fb = f(s[1]);
        if (fa < 0 && fb < 0) return new();
        if (fa >= 0 && fb >= 0) return s;
        var x = Lerp(s[0], s[1], fa / (fa - fb));
        return fa < 0 ? new() { x, s[1] } : new() { s[0], x };
    }

    static double[] Lerp(double[] a, double[] b, double t) => new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t, a[2] + (b[2] - a[2]) * t };
}
