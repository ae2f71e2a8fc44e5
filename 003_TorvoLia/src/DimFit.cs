namespace TorvoLia;

/// <summary>
/// Đặt chữ kích thước để các kích thước trên cùng một dòng (cùng trục, cùng đường đo) không đè nhau.
/// Dòng đủ chỗ giữ chữ ở đường đo. Với dòng chật, chữ được gói chung theo dòng rồi đặt ở vị trí ít va
/// chạm nhất với chữ, đường gióng, đường đo khác và chữ/nút trên bản vẽ. Đường gióng cắt qua chữ của
/// kích thước khác được rút về đường đo của kích thước đó. Bề rộng chữ tính theo standard.shx
/// (0.952n-0.286) khi Shx bật, ngược lại theo TTF.
/// </summary>
public static class DimFit
{
    public static bool Shx;
    public class Result
    {
        public Dictionary<E, double[]> Text = new();
        public Dictionary<E, double[]> Ext = new();
    }
    class D
    {
        public E E; public bool H; public double A, B, Line;
        public double Ref1, Ref2, W; public bool Fit; public Box Txt; public string Row;
        public double Mid => (A + B) / 2;
    }
    class Box
    {
        public double X0, Y0, X1, Y1;
        public Box(double a, double b, double c, double d) { X0 = Math.Min(a, c); Y0 = Math.Min(b, d); X1 = Math.Max(a, c); Y1 = Math.Max(b, d); }
    }
    /// <summary>
    /// Boxes that only share an edge do not overlap.
    /// </summary>
    static bool Hit(Box a, Box b) => a != null && b != null && a.X0 < b.X1 && b.X0 < a.X1 && a.Y0 < b.Y1 && b.Y0 < a.Y1;
    /// <summary>Đoạn thẳng cắt khung (Liang-Barsky).</summary>
    static bool SegHit(double x0, double y0, double x1, double y1, Box b)
    {
        double t0 = 0, t1 = 1, dx = x1 - x0, dy = y1 - y0;
        double[] p = { -dx, dx, -dy, dy }, q = { x0 - b.X0, b.X1 - x0, y0 - b.Y0, b.Y1 - y0 };
        for (int i = 0; i < 4; i++)
        {
            // A segment parallel to a box edge pair misses when it lies outside that slab, and
            // that edge pair adds no limit otherwise.
            if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; else continue; }
            double t = q[i] / p[i];
            if (p[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
        }
        // Touching only at an edge or a corner does not count as a hit.
        return t0 < t1;
    }
    static Box TBox(bool horiz, double cx, double cy, double w, double h)
    => horiz ? new Box(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2) : new Box(cx - h / 2, cy - w / 2, cx + h / 2, cy + w / 2);
    /// <summary>
    /// Width grows linearly with the character count; with Shx one character at h=1 gives 0.666.
    /// </summary>
    public static double W(string s, double h) => Shx ? (0.952 * s.Length - 0.286) * h : (0.69 * s.Length + 0.12) * h;
    public static double TextW(E e, double h)
        => W(Math.Round((e.T == 'H' ? Math.Abs(e.X2 - e.X1) : Math.Abs(e.Y2 - e.Y1)) * (e.Lf > 0 ? e.Lf : 1)).ToString(System.Globalization.CultureInfo.InvariantCulture), h);
    static List<double> Pack(List<double> mid, List<double> w, double gp)
    {
        int n = mid.Count;
        var o = new double[n];
        // Forward pass: each label starts at its own midpoint or just past the previous label plus
        // half-widths and the gap, whichever is larger, so labels never overlap. Inputs must be
        // sorted by position.
        for (int i = 0; i < n; i++) o[i] = i == 0 ? mid[i] : Math.Max(mid[i], o[i - 1] + (w[i - 1] + w[i]) / 2 + gp);
        int st = 0;
        // A run closes at the first label that was not pushed; the whole run is shifted back by
        // its mean displacement so it stays centred. Example: mids 0,0 with push 3 give 0,3,
        // shifted to -1.5,1.5.
        for (int i = 1; i <= n; i++)
        {
            if (i == n || o[i] <= mid[i] + 1e-9)
            {
                double d = 0; for (int j = st; j < i; j++) d += o[j] - mid[j]; d /= i - st;
                for (int j = st; j < i; j++) o[j] -= d;
                st = i;
            }
        }
        // Shifting runs back can make a run overlap the one before it, so a second forward pass
        // restores the minimum spacing.
        for (int i = 1; i < n; i++) o[i] = Math.Max(o[i], o[i - 1] + (w[i - 1] + w[i]) / 2 + gp);
        return o.ToList();
    }
    /// <summary>es: các kích thước đã có Line/Ref. Trả vị trí chữ và đường gióng (Ext) cho từng E.</summary>
    public static Result Place(IList<E> es, double S, Dictionary<string, double> std)
    {
        var r = new Result();
        double txt = std["txt"] * S, gap = std["gap"] * S, exe = std["exe"] * S;
        double dle = std["mark"] > 0 ? 0 : std["dle"] * S;
        // khi dùng dấu mũi tên: chừa chỗ cho hai mũi tên trong khoảng đo.
        double mark = std["mark"] > 0 ? 2 * std["asz"] * S : 0;
        // lề thêm khi chữ ở đường đo: tăng theo mũi tên và bề rộng nét.
        double tk = std["mark"] > 0 ? 0 : (0.6 * std["asz"] + 0.4 * std["tw"]) * S;
        var ds = new List<D>();
        foreach (var e in es)
        {
            if (e.T != 'H' && e.T != 'V') continue;
            bool h = e.T == 'H';
            var d = new D
            {
                E = e, H = h, A = h ? Math.Min(e.X1, e.X2) : Math.Min(e.Y1, e.Y2),
                B = h ? Math.Max(e.X1, e.X2) : Math.Max(e.Y1, e.Y2),
                Line = h ? e.Y2 : e.X2, W = TextW(e, txt)
            };
            // Zero-length spans have no label to place and are dropped.
            if (d.B - d.A < 1e-6) continue;
            d.Ref1 = d.Ref2 = h ? e.Y1 : e.X1;
            // Fits when the span holds the label, a gap on each side and room for both arrowheads
            // when arrows are used.
            d.Fit = d.B - d.A >= d.W + 2 * gap + mark;
            // Row key groups dimensions of the same type whose dimension lines round to the same
            // step of 0.2*S, so lines that differ only slightly share a row.
            d.Row = e.T + ":" + Math.Round(d.Line / Math.Max(1e-6, 0.2 * S));
            double m = (h ? 1 : -1) * (gap + txt / 2);
            if (d.Fit)
            {
                // đủ chỗ: giữ chữ ở đường đo; nếu khoảng đo hẹp thì đẩy chữ ra xa đường đo thêm một lề.
                d.Txt = h ? TBox(true, d.Mid, d.Line + m, d.W, txt) : TBox(false, d.Line + m, d.Mid, d.W, txt);
                // Narrow span: the label gets a stored offset, and a further tk margin when even
                // the tk margin does not fit.
                if (d.B - d.A < d.W + 2 * gap + 2 * txt)
                {
                    double oo = d.B - d.A < d.W + 2 * gap + 2 * tk ? m + (h ? 1 : -1) * tk : m;
                    r.Text[e] = h ? new[] { d.Mid, d.Line + oo } : new[] { d.Line + oo, d.Mid };
                    d.Txt = h ? TBox(true, d.Mid, d.Line + oo, d.W, txt) : TBox(false, d.Line + oo, d.Mid, d.W, txt);
                }
            }
            ds.Add(d);
        }
        // With no usable dimension the result is empty.
        if (ds.Count == 0) return r;
        // Vật chắn: khung chữ ('T') và khung nút/menu ('K') trên bản vẽ.
        var obst = new List<Box>();
        foreach (var n in es)
        {
            if (n.T == 'T' && !string.IsNullOrEmpty(n.S))
            {
                double tw = n.S.Length * 0.62 * n.H;
                double ox = n.Ha == 'c' ? -tw / 2 : n.Ha == 'r' ? -tw : 0;
                double oy = n.Va == 'm' ? -n.H / 2 : n.Va == 't' ? -n.H : 0;
                // Text rotated about ±90° gets its box swapped to vertical.
                bool up = Math.Abs(Math.Abs(n.Rot) - 90) < 1;
                obst.Add(up
                    ? new Box(n.X1 - oy - n.H - gap, n.Y1 + ox - gap, n.X1 - oy + gap, n.Y1 + ox + tw + gap)
                    : new Box(n.X1 + ox - gap, n.Y1 + oy - gap, n.X1 + ox + tw + gap, n.Y1 + oy + n.H + gap));
            }
            else if (n.T == 'K')
            {
                double rr = n.R;
                // Buttons are at least three characters wide plus the radius on both ends, and
                // reach left or right by alignment.
                double mw = Math.Max(3, (n.S ?? "").Length) * 0.5 * n.H + 2 * rr;
                obst.Add(n.Ha == 'r'
                    ? new Box(n.X1 - mw, n.Y1 - 1.3 * n.H, n.X1 + 2 * rr, n.Y1 + 1.3 * n.H)
                    : new Box(n.X1 - 2 * rr, n.Y1 - 1.3 * n.H, n.X1 + mw, n.Y1 + 1.3 * n.H));
            }
        }
        // Mọi đường sẽ vẽ của một kích thước (2 đường gióng + đường đo). Dùng cho va chạm.
        Func<D, List<double[]>> lines = d =>
        {
            // Extension lines overshoot the dimension line by exe on the side away from the
            // origin; a zero sign is treated as downward or leftward.
            double s = Math.Sign(d.Line - d.Ref1); if (s == 0) s = -1;
            var L = new List<double[]>();
            if (d.H)
            {
                L.Add(new[] { d.A, d.Ref1, d.A, d.Line + s * exe });
                L.Add(new[] { d.B, d.Ref2, d.B, d.Line + s * exe });
                L.Add(new[] { d.A - dle, d.Line, d.B + dle, d.Line });
            }
            else
            {
                L.Add(new[] { d.Ref1, d.A, d.Line + s * exe, d.A });
                L.Add(new[] { d.Ref2, d.B, d.Line + s * exe, d.B });
                L.Add(new[] { d.Line, d.A - dle, d.Line, d.B + dle });
            }
            return L;
        };
        // Mức va chạm của một khung chữ (cao hơn = nặng hơn)
        Func<Box, D, int> hit = (bx, self) =>
        {
            int h = 0;
            foreach (var d in ds)
            {
                if (ReferenceEquals(d, self)) continue;
                // Label overlaps weigh 3 and line crossings 2 each, so clashes with text cost more
                // than clashes with lines.
                if (Hit(bx, d.Txt)) h += 3;
                foreach (var L in lines(d)) if (SegHit(L[0], L[1], L[2], L[3], bx)) h += 2;
            }
            foreach (var b in obst) if (Hit(bx, b)) h += 3;
            return h;
        };
        // 1) Gói chữ của các kích thước chật theo từng dòng.
        var f = new Dictionary<D, double>();
        foreach (var g in ds.Where(x => !x.Fit).GroupBy(x => x.Row))
        {
            var row = g.OrderBy(x => x.A).ToList();
            var pos = Pack(row.Select(x => x.Mid).ToList(), row.Select(x => x.W).ToList(), 1.5 * gap);
            for (int i = 0; i < row.Count; i++) f[row[i]] = pos[i];
        }
        // 2) Chọn vị trí chữ ít va chạm nhất cho từng kích thước chật.
        var unfit = ds.Where(x => !x.Fit).OrderBy(x => x.Row).ThenBy(x => x.A).ToList();
        // Three passes let labels react to positions chosen later in the same pass, since each
        // penalty uses the current Txt of the other dimensions.
        for (int rep = 0; rep < 3; rep++)
            foreach (var d in unfit)
            {
                // Neighbours sharing an end (within 0.5) block the outside position on that side,
                // so chained dimensions do not push labels into each other.
                var same = ds.Where(x => x.Row == d.Row && !ReferenceEquals(x, d)).ToList();
                var L = same.Where(x => Math.Abs(x.B - d.A) < .5).OrderByDescending(x => x.B - x.A).FirstOrDefault();
                var Rt = same.Where(x => Math.Abs(x.A - d.B) < .5).OrderByDescending(x => x.B - x.A).FirstOrDefault();
                double s2 = d.H ? 1 : -1;
                double o2 = d.Line + s2 * (gap + txt / 2);
                double oA = d.Line + s2 * (gap + tk + txt / 2);
                // With the origin on the dimension line the side is undefined, so the label goes
                // opposite to the normal text side.
                double sA = Math.Sign(d.Line - d.Ref1); if (sA == 0) sA = -s2;
                double oB = d.Line + sA * (exe + gap + txt / 2);
                double outL = d.A - gap - tk - d.W / 2, outR = d.B + gap + tk + d.W / 2;
                var c = new List<double[]>();
                if (d.B - d.A >= d.W + .4 * gap + mark) c.Add(new[] { d.Mid, oA });
                if (L == null) c.Add(new[] { outL, o2 });
                if (Rt == null) c.Add(new[] { outR, o2 });
                // kích thước kề đủ rộng: đặt chữ lấn sang phía đó
                foreach (var nb in new[] { Rt, L }.Where(x => x != null && x.Fit && (x.B - x.A - x.W) / 2 >= d.W + 2 * gap + tk).OrderByDescending(x => x.B - x.A))
                    c.Add(new[] { ReferenceEquals(nb, Rt) ? outR : outL, o2 });
                // Candidates are ordered by preference; the first with zero penalty is kept at
                // once, otherwise the lowest penalty wins, with earlier candidates winning ties.
                c.Add(new[] { f[d], oB });
                c.Add(new[] { d.Mid, oB });
                if (L == null) c.Add(new[] { outL, oB });
                if (Rt == null) c.Add(new[] { outR, oB });
                // Extra candidates step along the line by half and full label widths, on the outer
                // offset and one text height plus gap beyond it; the unshifted outer spot is
                // already listed.
                foreach (var s in new[] { 0, 1 })
                    foreach (var pos in new[] { 0, -(d.W / 2 + gap), d.W / 2 + gap, -(d.W + 2 * gap), d.W + 2 * gap })
                        if (s > 0 || pos != 0) c.Add(new[] { d.Mid + pos, oB + sA * s * (txt + gap) });
                Box best = null; double[] bp = null; int pen = int.MaxValue;
                foreach (var p in c)
                {
                    var bx = d.H ? TBox(true, p[0], p[1], d.W, txt) : TBox(false, p[1], p[0], d.W, txt);
                    int pp = hit(bx, d);
                    if (pp < pen) { pen = pp; best = bx; bp = p; }
                    if (pp == 0) break;
                }
                d.Txt = best;
                r.Text[d.E] = d.H ? new[] { bp[0], bp[1] } : new[] { bp[1], bp[0] };
            }
        // 3) Đường gióng cắt qua chữ của kích thước khác nằm giữa gốc và đường đo: rút gốc gióng về
        //    đường đo của kích thước đó.
        foreach (var d in ds)
        {
            bool moved = false;
            for (int side = 0; side < 2; side++)
            {
                double q = side == 0 ? d.A : d.B, refSelf = side == 0 ? d.Ref1 : d.Ref2;
                foreach (var o in ds.Where(x => !ReferenceEquals(x, d) && x.Txt != null && x.H == d.H).OrderBy(x => Math.Abs(x.Line - d.Line)))
                {
                    // Only another dimension whose line lies strictly between this origin and this
                    // dimension line can be crossed by the extension line; the product is negative
                    // only in that case.
                    if ((o.Line - refSelf) * (o.Line - d.Line) >= 0) continue;
                    // The nearest crossed label wins and the origin moves to that dimension's
                    // line; later candidates are skipped by the break.
                    if (d.H ? SegHit(q, refSelf, q, d.Line, o.Txt) : SegHit(refSelf, q, d.Line, q, o.Txt)) { refSelf = o.Line; moved = true; break; }
                }
                if (side == 0) d.Ref1 = refSelf; else d.Ref2 = refSelf;
            }
            // Ext holds entries only for dimensions whose origin was moved.
            if (moved) r.Ext[d.E] = new[] { d.Ref1, d.Ref2 };
        }
        return r;
    }
}
