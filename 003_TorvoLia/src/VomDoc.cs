/*
 * Computes the steel schedule, concrete volume, formwork area and two drawings for a sloped slab.
 * The slab rises from an eave edge of length L over a horizontal projection B, and either end can
 * have a corner hip. Build turns the parameter dictionary into a Geo of derived levels and
 * offsets. Compute, Sec0 and Plan0 each call Build again, so all three share one geometry. Compute
 * fills a Res with bars and parts. Sec and Plan then draw from that same Res, looking bars up by
 * mark, so Compute must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

// Bản dốc (vom).

public static class VomDoc
{
    /// <summary>
    /// Offset added to every hip cut (Lo, Hi, and the run - HipC shortening), so bars stop short of
    /// the hip line.
    /// </summary>
    private const double HipC = 30;

    public class Geo
    {
        /// <summary>
        /// Lengths are in the same units as the dictionary. Concrete and formwork are divided by
        /// 1e9 and 1e6, which fits millimetres. Th is in radians; Tn and Cs are its tangent and
        /// cosine.
        /// </summary>
        public double Th, Tn, Cs, B, T, Ts, He, Ov, Bd, Hd, Tw, L, A, D1, D3, D2, C1, C3, Xe, X2, Xi, ZBeam;
        public bool H1, H2;
        public double Zt(double x) { return He + x * Tn; }
        /// <summary>
        /// Zt is the top surface level at horizontal x. Depths measured normal to the slope become
        /// vertical offsets by dividing by Cs, as here (T / Cs) and in Z1 and Z2.
        /// </summary>
        public double Zb(double x) { return He + x * Tn - T / Cs; }           // mat duoi
        public double Z1(double x) { return Zt(x) - C1 / Cs; }                // lop tren
        public double Z2(double x) { return Zt(x) - (T - C3) / Cs; }          // lop duoi
        /// <summary>
        /// With a hip, the cut-off grows with x at 45°, so a line farther up the slope starts
        /// farther in. Without a hip, it starts at cover A.
        /// </summary>
        public double Lo(double x) { return H1 ? x + HipC : A; }
        public double Hi(double x) { return L - (H2 ? x + HipC : A); }
        /// <summary>
        /// Horizontal run available at position s along the eave. Hips cap it at s or L - s. For
        /// example, with B = 2000 and a hip at the start, s = 700 gives 700.
        /// </summary>
        public double Run(double s) { double w = B; if (H1) w = Math.Min(w, s); if (H2) w = Math.Min(w, L - s); return w; }
    }

    private static double V(Dictionary<string, double> p, string k, double def = 0)
    { return p.TryGetValue(k, out double v) ? v : def; }
    private static string I(double v) { return Calc.I(v); }

    public static bool On(Dictionary<string, double> p) => V(p, "vom", 0) > 0;

    public static Geo Build(Dictionary<string, double> p)
    {
        var g = new Geo();
        // Slope angle is read in degrees under "goc" (default 26) and stored in radians.
        g.Th = V(p, "goc", 26) * Math.PI / 180;
        g.Tn = Math.Tan(g.Th);
        g.Cs = Math.Cos(g.Th);
        g.B = p["B"]; g.T = p["t1"]; g.Ts = V(p, "ts", 120); g.Ov = V(p, "ov", 450);
        g.Bd = p["bd"]; g.Hd = p["hd"]; g.Tw = V(p, "tw", 150);
        // Without a positive "he", the default is Ts + 0.72·T. For T = 120 and Ts = 120 this gives
        // 206.4.
        g.He = V(p, "he", 0) > 0 ? p["he"] : g.Ts + 0.72 * g.T;
        g.L = p["L"]; g.A = p["a"];
        // Bottom-layer diameter falls back to d1 when "d3" is missing or not positive.
        g.D1 = p["d1"]; g.D3 = V(p, "d3", 0) > 0 ? p["d3"] : p["d1"]; g.D2 = p["d2"];
        g.C1 = g.A + g.D1 / 2;
        g.C3 = g.A + g.D3 / 2;
        g.Xe = g.B - g.C1;                                                     // mep duoi
        g.X2 = g.C1 + g.D1 / 2 + g.D3 / 2 + 2;
        // Solves Zb(x) = Ts, since Zb is linear with slope Tn. With goc 26, T 120, Ts 120: Zb(0) ≈
        // 206.4 − 133.5 = 72.9, so Xi ≈ 47.1 / 0.4877 ≈ 96.6. The result is clamped at 0.
        g.Xi = Math.Max(0, (g.Ts - g.Zb(0)) / g.Tn);                           // giao tuyen long bet
        // Beam underside level at the overhang. Sec0 draws the beam only when this is below −1.
        g.ZBeam = g.Zt(g.Ov) - g.Hd;
        // Both hips default to on when "hip1"/"hip2" are absent.
        g.H1 = V(p, "hip1", 1) > 0; g.H2 = V(p, "hip2", 1) > 0;
        return g;
    }

    // kich thuoc thanh lop tren
    private static double[] Dims1(Geo g, double xTop, bool hook)
    {
        // Vertical leg from the top layer at x = C1 down to level C1. The returned order is hook
        // leg, sloped leg, vertical leg, which matches the polyline in Sec0.
        double h = g.Z1(g.C1) - g.C1;
        double top = (xTop - g.C1) / g.Cs;
        return hook
            ? new[] { (g.T - g.C1 - g.C3) / g.Cs, top, h }
            : new[] { top, h };
    }

    // kich thuoc thanh lop duoi
    private static double[] Dims2(Geo g, double xTop) { return new[] { (xTop - 15 - g.X2) / g.Cs, g.Z2(g.X2) - g.C1 }; }

    // Thanh có chiều dài thay đổi (1A, 2A, 3, 4)
    private static Bar VarBar(string key, string mark, string name, double d, string type, List<double[]> dims, string lab)
    {
        // Returns null for no positions, and the local add() in Compute skips nulls.
        if (dims.Count == 0) return null;
        double lm = Ctx.G("Lmax"), lap = Tcvn.Lap(d), lsum = 0;
        int nl = 0; var ls = new List<int>();
        foreach (var dd in dims)
        {
            double t = dd.Sum(v => Math.Round(v));
            // Splice count per bar. For example, t = 25000 with Lmax 11700 gives ceil(2.14) − 1 =
            // 2 splices, each adding one Tcvn.Lap(d).
            int n = t > lm ? (int)Math.Ceiling(t / lm) - 1 : 0;
            nl = Math.Max(nl, n);
            lsum += t + n * lap;
            ls.Add((int)Math.Round(t + n * lap));
        }
        int m = dims[0].Length;
        var lo = new int[m]; var hi = new int[m];
        // Per-segment min and max across all positions. Dims keeps the max, and Txt shows "lo÷hi"
        // wherever they differ. Every dims entry must have the same length as dims[0].
        for (int i = 0; i < m; i++) { lo[i] = (int)Math.Round(dims.Min(q => q[i])); hi[i] = (int)Math.Round(dims.Max(q => q[i])); }
        return new Bar
        {
            Key = key, Name = name, D = (int)d, Type = type, Dims = hi,
            Len = (int)Math.Round(lsum / dims.Count), N = dims.Count, Nl = nl,
            Lab = lab, Mark = mark, Avg = lo.Where((v, i) => v != hi[i]).Any(),
            Lens = ls.ToArray(),
            Txt = Enumerable.Range(0, m).Select(i => lo[i] == hi[i] ? hi[i].ToString() : lo[i] + "÷" + hi[i]).ToArray()
        };
    }

    // vị trí thanh dọc theo mép mái
    private static double[] Pos(double L, double s)
    {
        // Positions run from 50 to L − 50 at even spacing no larger than s, with at least two. L =
        // 6000, s = 200 gives 31 bars at about 196.7. The 1e-9 keeps an exact multiple from
        // gaining a bar.
        int n = Math.Max(2, (int)Math.Ceiling((L - 100) / s - 1e-9) + 1);
        var r = new double[n]; for (int i = 0; i < n; i++) r[i] = 50 + i * (L - 100) / (n - 1);
        return r;
    }

    //thép dốc
    private static double[] DistX(Geo g, double x0, double x1, double s)
    {
        // Spacing is applied along the sloped length, then mapped back to horizontal x. This keeps
        // the true bar spacing equal to s on the slope.
        double hw = (x1 - x0) / g.Cs;
        int n = Math.Max(2, (int)Math.Ceiling((hw - 100) / s - 1e-9) + 1);
        var r = new double[n]; for (int i = 0; i < n; i++) r[i] = x0 + (50 + i * (hw - 100) / (n - 1)) * g.Cs;
        return r;
    }

    public static Res Compute(Dictionary<string, double> p)
    {
        var r = new Res { H = p["t1"] };
        var g = Build(p);
        double s1 = p["s1"], s3 = V(p, "s3", s1), s2 = p["s2"];
        string l1 = "Ø" + I(g.D1) + "a" + I(s1);
        string l3 = "Ø" + I(g.D3) + "a" + I(s3);
        string l2 = "Ø" + I(g.D2) + "a" + I(s2);
        var d1 = new List<double[]>(); var d1h = new List<double[]>();   // 1, 1A
        var d3l = new List<double[]>(); var d3lh = new List<double[]>(); // 2, 2A
        // Full-width positions get hooked bar 1. Positions shortened by a hip go to 1A, but only
        // if at least 100 of horizontal top leg remains.
        foreach (double s in Pos(g.L, s1))
        {
            double run = g.Run(s);
            if (run >= g.B - 0.5) d1.Add(Dims1(g, g.Xe, true));
            else { double xt = run - HipC; if (xt - g.C1 >= 100) d1h.Add(Dims1(g, xt, false)); }
        }
        foreach (double s in Pos(g.L, s3))
        {
            double run = g.Run(s);
            if (run >= g.B - 0.5) d3l.Add(Dims2(g, g.Xe));
            else { double xt = run - HipC; if (xt - 15 - g.X2 >= 100) d3lh.Add(Dims2(g, xt)); }
        }

        void add(Bar b) { if (b != null) r.Bars.Add(b); }
        // All full-width bar 1 shapes are identical, so the first one stands for the whole count.
        if (d1.Count > 0) { var b = Calc.Bar("1", "Thép lớp trên bản dốc", g.D1, "Vm", d1[0], d1.Count, l1); b.Mark = "1"; add(b); }
        add(VarBar("1A", "1A", "Thép lớp trên bản dốc ở góc giao mái", g.D1, "Vs", d1h, l1));
        if (d3l.Count > 0) { var b = Calc.Bar("2", "Thép lớp dưới bản dốc", g.D3, "Vs", d3l[0], d3l.Count, l3); b.Mark = "2"; add(b); }
        add(VarBar("2A", "2A", "Thép lớp dưới bản dốc ở góc giao mái", g.D3, "Vs", d3lh, l3));

        // 3, 4 cat bien doi
        var l3d = DistX(g, g.C1, g.Xe, s2).Select(x => new[] { g.Hi(x) - g.Lo(x) }).Where(q => q[0] > 100).ToList(); // lop tren
        var l4d = DistX(g, g.X2, g.Xe - 15, s2).Select(x => new[] { g.Hi(x) - g.Lo(x) }).Where(q => q[0] > 100).ToList(); // lop duoi
        // Distribution bars 3 and 4 lie parallel to the eave at each slope position. Their length
        // Hi − Lo shrinks near hips, and pieces of 100 or less are dropped.
        add(VarBar("3", "3", "Thép phân bố lớp trên bản dốc", g.D2, "I", l3d, l2));
        add(VarBar("4", "4", "Thép phân bố lớp dưới bản dốc", g.D2, "I", l4d, l2));

        int nh = (g.H1 ? 1 : 0) + (g.H2 ? 1 : 0);
        // Plan area minus one B²/2 triangle per hip. Dividing by Cs turns it into sloped area.
        double area = g.B * g.L - nh * g.B * g.B / 2;
        r.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông bản dốc dày " + I(g.T) + ", hình chiếu " + I(g.B) + ", dài mép mái " + I(g.L), V = area / g.Cs * g.T / 1e9 });
        // Formwork is the sloped underside plus the upper end face. That face has length L − nh·B,
        // the top edge of the plan trapezoid.
        r.Parts.Add(new Part { Code = "VKOV", Name = "Ván khuôn đáy, đầu bản dốc", V = (area / g.Cs + g.T * (g.L - nh * g.B)) / 1e6 });
        return Calc.Done(r);
    }

    // ---------- Mat cat ----------

    public static Dwg Sec(Mong it, Dictionary<string, double> p, Res r)
    {
        // Draws at scale A/F, then passes F and A to Enlarge.
        double A = Ctx.G("sDet"), F = 2;
        var raw = Sec0(it, p, r, A / F);
        raw.Enlarge(F, A);
        return raw;
    }

    private static Dwg Sec0(Mong it, Dictionary<string, double> p, Res r, double S)
    {
        var d = new Dwg(S);
        var g = Build(p);
        double wE = g.B + 450, bd = g.Ov + g.Bd;

        var ds = new List<double[]> { pt(wE, 0) };
        // Adds the beam outline only when the beam hangs below level 0.
        if (g.ZBeam < -1) { ds.Add(pt(bd, 0)); ds.Add(pt(bd, g.ZBeam)); ds.Add(pt(g.Ov, g.ZBeam)); ds.Add(pt(g.Ov, 0)); }
        ds.Add(pt(0, 0)); ds.Add(pt(0, g.He)); ds.Add(pt(g.B, g.Zt(g.B))); ds.Add(pt(g.B, g.Zb(g.B)));
        ds.Add(pt(bd, g.Zb(bd))); ds.Add(pt(bd, g.Ts));                             // long ban tua
        ds.Add(pt(wE, g.Ts));                                                        // sang wE
        d.P(ds, false, "BT"); VBrk(d, wE, 0, g.Ts);
        // Closed fill between the flat slab top and the slope underside, from Xi to the overhang.
        // It is skipped when the gap is within 20 of Ov.
        if (g.Xi < g.Ov - 20) d.P(new List<double[]> { pt(g.Xi, g.Ts), pt(g.Ov, g.Ts), pt(g.Ov, g.Zb(g.Ov)) }, true, "BT");
        double cw = g.B - g.Tw;
        // cw is the inner face of the wall under the upper end. The dashed wall is drawn only when
        // it clears the beam zone by 50.
        if (cw > bd + 50) d.P(new List<double[]> { pt(cw, g.Ts), pt(cw, g.Zb(cw)), pt(g.B, g.Zb(g.B)), pt(g.B, g.Ts) }, false, "BT", "DASHED");

        var d1 = new List<double[]> { pt(g.Xe, g.Z2(g.Xe)), pt(g.Xe, g.Z1(g.Xe)), pt(g.C1, g.Z1(g.C1)), pt(g.C1, g.C1) };
        var d3 = new List<double[]> { pt(g.Xe - 15, g.Z2(g.Xe - 15)), pt(g.X2, g.Z2(g.X2)), pt(g.X2, g.C1) };
        d.P(d1, false, "THEP"); d.P(d3, false, "THEP");

        double sn = Math.Sin(g.Th), cs = g.Cs;
        // (sn, −cs) is the unit normal into the slab. Top-layer dots are pushed inward below bar
        // 1, and bottom-layer dots, with negative k, are pushed above bar 2.
        Func<double[], double, double[]> nrm = (q, k) => pt(q[0] + k * sn, q[1] - k * cs);
        var d2s = DistX(g, g.C1, g.Xe, p["s2"]).Select(x => nrm(pt(x, g.Z1(x)), g.D1 / 2 + g.D2 / 2)).ToList();
        var d4s = DistX(g, g.X2, g.Xe - 15, p["s2"]).Select(x => nrm(pt(x, g.Z2(x)), -(g.D3 / 2 + g.D2 / 2))).ToList();
        foreach (var a in d2s.Concat(d4s)) d.Bar(a[0], a[1], g.D2);

        // Leader levels sit above the top at B and below the lower of level 0 and the beam, so
        // labels clear the section.
        double y1 = g.Zt(g.B) + 7 * S, y2 = Math.Min(0, g.ZBeam) - 6 * S;

        var b1 = r.BarOf("1") ?? r.BarOf("1A");
        if (b1 != null) { double x = g.C1 + (g.Xe - g.C1) * 0.22; d.Tag(x, g.Z1(x), x + 2 * S, y1, "1", b1.Lab + " (lớp trên)"); }
        var b3 = r.BarOf("3");
        if (b3 != null && d2s.Count > 0)
        {
            var gr = Co.Group(d2s, "3", b3.Lab + " (lớp trên)");
            double xr = g.B + 4 * S, yr = y1 + 6 * S;
            var h = d.GroupLine(gr, xr, yr);
            if (h != null) d.L(h[0], h[1], xr, yr, "KT");
            d.Shelf(xr, yr, "3", gr.Lab, true);
        }
        var b2 = r.BarOf("2") ?? r.BarOf("2A");
        if (b2 != null) { double x = bd + Math.Max(60, (cw - bd) * 0.30); d.Tag(x, g.Z2(x), x + 2 * S, y2, "2", b2.Lab + " (lớp dưới)"); }
        var b4 = r.BarOf("4");
        if (b4 != null && d4s.Count > 0)
        {
            var gr = Co.Group(d4s, "4", b4.Lab + " (lớp dưới)");
            double xr = g.B + 4 * S, yr = y2 - 6 * S;
            var h = d.GroupLine(gr, xr, yr);
            if (h != null) d.L(h[0], h[1], xr, yr, "KT");
            d.Shelf(xr, yr, "4", gr.Lab, true);
        }

        double yb = y2 - 16 * S;
        d.ChainH(new[] { 0, g.Ov, bd, g.B }, Math.Min(0, g.ZBeam), yb);
        d.DimV(0, g.He, 0, -7 * S);
        d.DimV(0, g.Ts, wE, wE + 4 * S);
        d.DimV(g.Zb(g.B), g.Zt(g.B), g.B, g.B + 4 * S);
        double xc = g.B * 0.55;
        d.T(xc - 3 * S * Math.Sin(g.Th), g.Zt(xc) + 2 * S, "DỐC " + I(V(p, "goc", 26)) + "°, DÀY " + I(g.T), 2.2, 'c', 'b', V(p, "goc", 26), "TEXT");
        d.T(bd + (cw - bd) * 0.62, g.Ts + 1.2 * S, "RỖNG", 2.2, 'c', 'b');
        if (cw > bd + 50) d.T(cw + g.Tw / 2, g.Ts + 1.2 * S, "TƯỜNG XÂY " + I(g.Tw), 2.2, 'l', 'm', 90, "TEXT");
        d.T((wE) - 2 * S, -2.5 * S, "SÀN PHẲNG DÀY " + I(g.Ts), 2.2, 'r', 't');
        d.Title(g.B / 2, yb - 20 * S, "MẶT CẮT " + it.Name, "L = " + I(g.L) + " (DÀI MÉP MÁI)");
        var notes = new List<string> { "GHI CHÚ:" };
        if (r.BarOf("1A") != null || r.BarOf("2A") != null) notes.Add("- 1A, 2A: thanh 1, 2 ở góc giao mái, cắt theo đường giao mái (dài thay đổi).");
        if (g.H1 || g.H2) notes.Add("- 3, 4: thép phân bố song song mép mái, cắt theo đường giao mái (dài thay đổi).");
        notes.Add("- Thép sàn phẳng (hai lớp, chạy tới mép mái): xem mặt bằng thép sàn.");
        double yn = yb - 34 * S;
        for (int i = 0; i < notes.Count; i++) d.T(0, yn - i * 4.5 * S, notes[i], 2.5, 'l', 'b', 0, "TEXT", i == 0);
        return d;
    }

    // ---------- Mat bang ----------

    public static Dwg Plan(Mong it, Dictionary<string, double> p, Res r)
    {
        // F stays 1 until L exceeds 170·A, then shrinks in proportion, so long eaves are drawn at
        // a larger scale value.
        double A = Ctx.G("sDet"), F = Math.Min(1, 170 * A / p["L"]);
        var raw = Plan0(it, p, r, A / F);
        raw.Enlarge(F, A);
        return raw;
    }

    private static Dwg Plan0(Mong it, Dictionary<string, double> p, Res r, double S)
    {
        var d = new Dwg(S);
        var g = Build(p);
        double L = g.L, B = g.B;

        // Hips slant the two ends of the upper edge in by B, giving the trapezoid outline.
        double xl = g.H1 ? B : 0, xr = g.H2 ? L - B : L;
        d.P(new List<double[]> { pt(0, 0), pt(L, 0), pt(xr, B), pt(xl, B) }, true, "BT");

        foreach (double s in Pos(L, p["s1"]))
        {
            double run = g.Run(s);
            // Uses the same full-width test and hip shortening as Compute, so the plan lines match
            // bars 1 and 1A. The plan y axis is horizontal distance from the eave.
            double e = run >= B - 0.5 ? g.Xe : run - HipC;
            if (e - g.C1 >= 100) d.L(s, g.C1, s, e, "THEP");
        }
        foreach (double x in DistX(g, g.C1, g.Xe, p["s2"]))
        {
            double lo = g.Lo(x), hi = g.Hi(x);
            // Dashed lines are drawn at the bar 3 positions with the same Lo/Hi cut-offs and 100
            // minimum as Compute.
            if (hi - lo > 100) d.L(lo, x, hi, x, "THEP", "DASHED");
        }

        double yD = -10 * S;
        var xs = new List<double> { 0 };
        // The dimension chain includes the hip ends only when those hips exist.
        if (g.H1) xs.Add(B); if (g.H2) xs.Add(L - B); xs.Add(L);
        d.ChainH(xs, 0, yD);
        d.DimV(0, B, L, L + 6 * S);

        double yn = yD - 7 * S;
        if (g.H1) d.T(B / 2, yn, "1A, 2A", 2.5, 'c', 't');
        d.T((xl + xr) / 2, yn, "1, 2", 2.5, 'c', 't');
        if (g.H2) d.T(L - B / 2, yn, "1A, 2A", 2.5, 'c', 't');
        d.T(L / 2, B + 1.5 * S, "ĐỈNH DỐC (ĐẦU BẢN TỰA TƯỜNG XÂY)", 2.2, 'c', 'b');
        d.T(L + 14 * S, B / 2, "3, 4: song song mép mái", 2.2, 'l', 'm');
        d.T(L / 2, yn - 6 * S, "MÉP MÁI (CHÂN DỐC)", 2.2, 'c', 't');
        d.Title(L / 2, yn - 18 * S, "SƠ ĐỒ THÉP DẢI MÁI " + it.Name, "(HÌNH CHIẾU BẰNG)");
        return d;
    }


    private static double[] pt(double x, double y) { return new[] { x, y }; }
    private static void VBrk(Dwg d, double x, double y0, double y1)
    {
        // The break zigzag is centred between y0 and y1, with sizes taken from the drawing's S. It
        // extends one S past each end.
        double my = (y0 + y1) / 2, dy = 1.4 * d.S;
        d.P(new List<double[]> { pt(x, y0 - d.S), pt(x, my - dy), pt(x + dy, my - dy / 2), pt(x - dy, my + dy / 2), pt(x, my + dy), pt(x, y1 + d.S) }, false, "BT");
    }
}
