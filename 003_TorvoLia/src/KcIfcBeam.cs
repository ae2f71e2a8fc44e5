/*
 * Converts a beam's parameters and calculation results into IFC concrete solids and reinforcement
 * on a KcElem. Build first adds the concrete boxes span by span. It then asks Layout for the
 * cross-section (y, z) slots of the longitudinal bars; Row, Under and Pick fill these by sharing
 * evenly spaced lateral positions. Pieces turns each slot into straight bars, and Crank bends the
 * top bars when g.HasHd is set. Stirrups, hangers and ties for the row-0 bars come last, each
 * grouping its lines into one KcBars per Bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>Dam -> khoi IFC va thep (thep lay tu ket qua tinh).</summary>
public static class KcIfcBeam
{
    /// <summary>
    /// One row of one run in the cross-section. Row and Top decide the label Build gives the set
    /// and the sign it passes to Pieces.
    /// </summary>
    public class Slot
    {
        public BeamRun R; public int Row;          // 0 gia, 1 tren, 2 tren phu, 3 tren trong, 4 duoi, 5 duoi phu, 6 duoi trong
        public bool Top;
        /// <summary>
        /// One {y, z} pair per bar: y across the width, z negative below the top surface at 0.
        /// </summary>
        public List<double[]> YZ = new List<double[]>();
    }
    /// <summary>
    /// Working record for Layout. N is this row's share of run R's bars, Main marks bars spread
    /// evenly rather than fitted into gaps, and Ys collects the lateral positions chosen for them.
    /// </summary>
    private class Rn { public BeamRun R; public int N; public bool Main; public double D; public List<double> Ys = new List<double>(); }

    public static void Build(KcElem e, Dictionary<string, double> p, Res r)
    {
        var g = new BeamGeo(p, Calc.SpansOf(p));
        // hd is g.c and is passed to Stirrups, where it serves as the bottom offset of each
        // stirrup.
        double hd = g.c, bw = g.b;
        for (int i = 0; i < g.N; i++)
        {
            // The first and last spans extend to g.xs and g.xe instead of the axes, so the
            // cantilever ends fall inside the first and last box.
            double x0 = i == 0 ? g.xs : g.Ax[i], x1 = i == g.N - 1 ? g.xe : g.Ax[i + 1];
            if (!g.HasHd) e.Body.Add(KcSolid.Box(x0, -bw / 2, x1, bw / 2, -g.Hi(i), 0));
            else
            {   // chia nhip theo cac diem be
                var cut = new List<double> { x0, x1 };
                foreach (var h in g.Hd) { cut.Add(h[0]); cut.Add(h[1]); }
                // Cut points more than 0.5 outside the span are dropped and the rest are clamped
                // into [x0, x1]. For example, span 0..6000 with an Hd pair {2000, 3000} gives 0,
                // 2000, 3000, 6000 and three boxes, each topped at -Dz of its midpoint.
                var xs = cut.Where(x => x >= x0 - .5 && x <= x1 + .5).Select(x => Math.Max(x0, Math.Min(x1, x))).OrderBy(x => x).ToList();
                for (int s = 0; s + 1 < xs.Count; s++)
                    if (xs[s + 1] - xs[s] > .5) e.Body.Add(KcSolid.Box(xs[s], -bw / 2, xs[s + 1], bw / 2, -g.Hi(i), -g.Dz((xs[s] + xs[s + 1]) / 2)));
            }
        }
        var lay = Layout(p, r, g);
        foreach (var s in lay)
        {
            var set = new KcBars { Bar = s.R.Bar, Role = "MAIN", Where = s.Row == 0 ? "thép giá" : s.Top ? "lớp trên" : "lớp dưới" };
            // mark records where this slot's sets begin in e.Bars, so that only the bars Pieces
            // adds now are cranked.
            int mark = e.Bars.Count;
            if (s.Row == 0) Pieces(s.R, s.YZ, -1, set, e);
            else
            {
                // Top rows pass -1 and bottom rows +1 as the up sign; row 0 always passes -1.
                Pieces(s.R, s.YZ, s.Top ? -1 : 1, set, e);
                if (g.HasHd && s.Top)
                {   // thep tren di theo mat tren dam co be
                    for (int k = mark; k < e.Bars.Count; k++)
                    {
                        var bs = e.Bars[k];
                        // Crank returns a new array, so each line is replaced in the list.
                        for (int j = 0; j < bs.Lines.Count; j++) bs.Lines[j] = Crank(bs.Lines[j], g);
                    }
                }
            }
        }
        // These run after the longitudinal bars; GiaTies needs the slots from lay.
        Stirrups(e, g, p, r, hd);
        Hangers(e, g, p, r);
        GiaTies(e, g, p, r, lay);
    }

    /// <summary>Ha thanh thep tren theo mat tren dam, them diem tai cac diem gay.</summary>
    static double[][] Crank(double[][] l, BeamGeo g)
    {
        // A single point has no segment to bend and is returned unchanged.
        if (l.Length < 2) return l;
        double xmin = l.Min(q => q[0]), xmax = l.Max(q => q[0]);
        var br = g.TopBreaks(xmin, xmax);
        // A point inside a crank zone takes the offset at this bar's nearest break: the first
        // break if the point is nearer xmin, otherwise the last. Other points take the offset at
        // their own x.
        Func<double, double> at = x =>
        {
            if (br.Count > 0 && g.InCrank(x))
                return g.TopOff(Math.Abs(x - xmin) <= Math.Abs(x - xmax) ? br[0] : br[br.Count - 1]);
            return g.TopOff(x);
        };
        var r = new List<double[]>();
        for (int k = 0; k < l.Length; k++)
        {
            var a = l[k];
            r.Add(new[] { a[0], a[1], a[2] - at(a[0]) });
            if (k + 1 < l.Length)
            {
                var b = l[k + 1]; double dx = b[0] - a[0];
                // Only near-horizontal segments (|dx| at least 1 and a z change of at most 1) get
                // extra points, so vertical legs and hooks pass through as they are.
                if (Math.Abs(dx) < 1 || Math.Abs(b[2] - a[2]) > 1) continue;
                var mid = g.TopBreaks(Math.Min(a[0], b[0]), Math.Max(a[0], b[0]));
                // The breaks are reversed when the segment runs toward smaller x, so the inserted
                // points stay in path order.
                if (dx < 0) mid.Reverse();
                foreach (var bx in mid)
                {
                    // t is the fraction along the segment. For a from x=0 to b at x=4000 with a
                    // break at 1000, t=0.25 interpolates y and z before the top offset at that
                    // break is subtracted.
                    double t = (bx - a[0]) / dx;
                    r.Add(new[] { bx, a[1] + t * (b[1] - a[1]), a[2] + t * (b[2] - a[2]) - g.TopOff(bx) });
                }
            }
        }
        return r.ToArray();
    }

    /// <summary>Thep vai bo tai cac be.</summary>
    static void Hangers(KcElem e, BeamGeo g, Dictionary<string, double> p, Res r)
    {
        var sets = new Dictionary<Bar, KcBars>();
        // sp is b - 2c - 2*p["dd"]. Each group of hangers is spread over sp minus its own
        // diameter, floored at 0.
        double sp = g.b - 2 * g.c - 2 * p["dd"];
        foreach (var h in g.Vb)
        {
            // A hanger needs a bar stored under "vb" plus its index and a positive count;
            // otherwise it is skipped.
            if (!r.At.TryGetValue("vb" + h.I, out var bar) || bar == null || h.N <= 0) continue;
            if (!sets.TryGetValue(bar, out var set)) { set = new KcBars { Bar = bar, Role = "MAIN", Where = "thép vai bò" }; sets[bar] = set; }
            var path = g.VbPath(h);
            var ys = Calc.Spread(Math.Max(0, sp - h.D), h.N);
            for (int k = 0; k < ys.Length; k++)
            {
                double y = ys[k];
                // Path points are (x, z) pairs. Each copy is placed at its own y, with z shifted
                // down by g.Ht.
                set.Lines.Add(path.Select(q => KcIfc.P(q[0], y, q[1] - g.Ht)).ToArray());
            }
        }
        e.Bars.AddRange(sets.Values);
    }

    /// <summary>Đai móc giữ thép giá.</summary>
    static void GiaTies(KcElem e, BeamGeo g, Dictionary<string, double> p, Res r, List<Slot> lay)
    {
        var bar = r.Bars.FirstOrDefault(b => b.Key == "tg");
        // No ties without a "tg" bar and a positive daiGia spacing.
        if (bar is null || !p.TryGetValue("daiGia", out var step) || step <= 0) return;
        var slot = lay.FirstOrDefault(q => q.Row == 0);
        if (slot is null) return;
        // Only the row-0 bars with y < 0 supply tie heights, and each height gets one tie spanning
        // -halfW to halfW.
        var ys = slot.YZ.Where(q => q[0] < 0).Select(q => q[1]).ToList();
        if (!ys.Any()) return;
        double giaH = Ctx.G("kcGiaH");
        double halfW = (g.b - 2 * g.c) / 2d;
        // With kcGiaH positive, a span gets ties only if its depth reaches kcGiaH minus 0.5.
        Func<int, bool> keep = i => giaH <= 0 || g.Hi(i) >= giaH - .5;
        var xx = new List<double>();
        for (int i = 0; i < g.N; i++)
            if (keep(i))
            {
                // Ties start 50 from the left face and are spaced by step. For Ln=1000 and
                // step=300: floor(900/300)+1 = 4 ties at 50, 350, 650 and 950. The 1e-6 keeps
                // exact multiples from losing a tie to rounding.
                int k = (int)Math.Floor(Math.Max(0, g.Ln(i) - 100) / step + 1e-6) + 1;
                for (int n = 0; n < k; n++) xx.Add(g.FaceL(i) + 50 + n * step);
            }
        if (g.CantL && keep(0))
        {
            int k = (int)Math.Floor(Math.Max(0, g.cL - g.CL[0] - 80) / step + 1e-6) + 1;
            // Left cantilever ties run leftward from 40 outside Ax[0]-CL[0], counted on the length
            // cL-CL[0] minus 80.
            for (int n = 0; n < k; n++) xx.Add(g.Ax[0] - g.CL[0] - 40 - n * step);
        }
        if (g.CantR && keep(g.N - 1))
        {
            int k = (int)Math.Floor(Math.Max(0, g.cR - g.CR[g.N] - 80) / step + 1e-6) + 1;
            // The right cantilever mirrors the left, running rightward from Total+CR[N]+40.
            for (int n = 0; n < k; n++) xx.Add(g.Total + g.CR[g.N] + 40 + n * step);
        }
        var set = new KcBars { Bar = bar, Role = "SHEAR", Where = "đai móc giữ thép giá" };
        foreach (var x in xx) foreach (var y in ys)
            set.Lines.Add(KcIfc.Tie(KcIfc.P(x, -halfW, y), KcIfc.P(x, halfW, y), KcIfc.P(0, 0, 1), bar.D, p["dGia"]));
        if (set.Lines.Count > 0) e.Bars.Add(set);
    }

    /// <summary>Vi tri (y, z) cua cac thanh thep doc theo tung hang.</summary>
    public static List<Slot> Layout(Dictionary<string, double> p, Res r, BeamGeo g)
    {
        // av is the width shared by the bars of one row.
        double c = g.c, dd = p["dd"], b = g.b, av = b - 2 * c - 2 * dd;
        var cex = BeamExtra.Of(p).ToDictionary(x => x.Key);

        // nG1 and nN1 equal to 1 put the "sup" and "n" runs into the outer top or bottom row
        // instead of a secondary row.
        int n1 = (int)p["nG1"], n2 = (int)p["nN1"];
        int nt = BeamCalc.Layers(p, "lTop"), nb = BeamCalc.Layers(p, "lBot");
        var k = new List<Rn>(); var fz = new List<Rn>(); var d1 = new List<Rn>();
        var ba = new List<Rn>(); var kIn = new List<Rn>(); var d2 = new List<Rn>();
        var gi = new List<BeamRun>();
        foreach (var ru in r.Runs)
        {
            if (ru.Bar is null || ru.N <= 0) continue;
            if (ru.Key == "gi") { gi.Add(ru); continue; }
            switch (ru.Key)
            {
                case "d1":
                {   // hang ngoai cung, phan du -> hang trong
                    // d1 fills the outer top row up to OuterCount for the nt layers; the leftover
                    // bars go to the inner top row.
                    int o = BeamCalc.OuterCount(ru.N, nt);
                    k.Add(new Rn { R = ru, N = o, Main = true, D = ru.D });
                    if (ru.N > o) kIn.Add(new Rn { R = ru, N = ru.N - o, Main = true, D = ru.D });
                    break;
                }
                case string u when u == "d2" || u.StartsWith("bot"):
                {
                    int o = BeamCalc.OuterCount(ru.N, nb);
                    ba.Add(new Rn { R = ru, N = o, Main = true, D = ru.D });
                    if (ru.N > o) d2.Add(new Rn { R = ru, N = ru.N - o, Main = true, D = ru.D });
                    break;
                }
                case string u when u.StartsWith("sup"):
                    (n1 == 1 ? k : fz).Add(new Rn { R = ru, N = ru.N, D = ru.D });
                    break;
                case string u when u.StartsWith("n"):
                    (n2 == 1 ? ba : d1).Add(new Rn { R = ru, N = ru.N, D = ru.D });
                    break;
                default:
                    // Extra bars follow their chosen side and layer; Lay 2 means the secondary
                    // row. Any other key follows ru.Top into an outer row.
                    if (cex.TryGetValue(ru.Key, out var bx))   // thép gia cường: xếp theo lớp đã chọn
                        (bx.Top ? (bx.Lay == 2 ? fz : k) : (bx.Lay == 2 ? d1 : ba)).Add(new Rn { R = ru, N = ru.N, D = ru.D });
                    else
                        (ru.Top ? k : ba).Add(new Rn { R = ru, N = ru.N, D = ru.D });
                    break;
            }
        }
        // Only the outer rows compute positions. The inner rows reuse them with main=true, and the
        // secondary rows reuse them with main=false.
        double[] rk = Row(k, av), rb = Row(ba, av);
        Under(kIn, rk, true); Under(d2, rb, true);
        Under(fz, rk, false); Under(d1, rb, false);
        double d = p["dTop"];
        // Top levels: the outer row hangs below CT + p["dd"] by half its largest bar. The inner
        // row is one LayerPitch lower. The secondary row sits under the lower of these by a clear
        // gap of max(25, qq) plus both half-diameters; for example, zq=-50, d=20 and qq=16 give
        // dt=-50-25-18=-93.
        double zq = -(g.CT + dd + MaxD(k, d) / 2);
        double dv = zq - BeamCalc.LayerPitch(d);
        double qq = MaxD(fz, p["dG1"]);
        double dt = (kIn.Count > 0 ? dv : zq) - Math.Max(25, qq) - (d + qq) / 2;
        // A run's span is found from its midpoint, clamped into [Ax[0], Total], so runs over
        // cantilevers use the end spans.
        Func<Rn, int> spanOf = (Rn q) => g.SpanAt(Math.Max(g.Ax[0], Math.Min(g.Total, (q.R.X1 + q.R.X2) / 2d)));
        // Bottom levels are measured up from -Hi of the run's span, using that span's BD and, for
        // the outer row, the larger of BD and the bar's own diameter.
        Func<Rn, double> zu = (Rn q) => -g.Hi(spanOf(q)) + c + dd + Math.Max(q.D, g.BD[spanOf(q)]) / 2;
        Func<Rn, double> zBi = (Rn q) => -g.Hi(spanOf(q)) + c + dd + g.BD[spanOf(q)] / 2 + BeamCalc.LayerPitch(g.BD[spanOf(q)]);
        Func<Rn, double> zd2 = (Rn q) =>     // hang phu duoi: tren hang trong (neu nhip co) hoac tren hang duoi
        {
            int i = spanOf(q); double bd = g.BD[i], bi = MaxD(d1, p["dN1"]);
            // The bottom secondary row stacks on the inner bottom row only when some d2 run lies
            // in the same span.
            return (d2.Any(o => spanOf(o) == i) ? zBi(q) : -g.Hi(i) + c + dd + bd / 2) + Math.Max(25, bi) + (bd + bi) / 2;
        };

        var outSlots = new List<Slot>();
        // put emits one slot per run, giving every chosen y the row's single z.
        Action<Rn, double, int, bool> put = (q, z, row, top) =>
        {
            var sl = new Slot { R = q.R, Row = row, Top = top };
            sl.YZ.AddRange(q.Ys.Select(y => new[] { y, z }));
            outSlots.Add(sl);
        };
        foreach (var q in k) put(q, zq, 1, true);                                       // tren
        foreach (var q in kIn) put(q, dv, 3, true);                                     // tren trong
        foreach (var q in fz) put(q, dt, 2, true);                                      // tren phu
        foreach (var q in ba) put(q, zu(q), 4, false);                                  // duoi
        foreach (var q in d2) put(q, zBi(q), 6, false);                                 // duoi trong
        foreach (var q in d1) put(q, zd2(q), 5, false);                                 // duoi phu

        foreach (var ru in gi)
        {
            // Row-0 bars sit on both sides at ±ddp, just inside the width b - 2c - 2*p["dd"].
            double dg = ru.D, ddp = b / 2 - c - dd - dg / 2;
            // Heights come from the shallowest span so that the bars fit every span.
            int i0 = Enumerable.Range(0, g.N).OrderBy(i => g.Hi(i)).First();
            double z0 = -g.Hi(i0) + c + dd + g.BD[i0] / 2;
            double z1 = -(g.CT + dd + d / 2);
            // The left side gets the extra bar when N is odd; for example, N=3 gives 2 left and 1
            // right.
            int ng = (int)Math.Ceiling(ru.N / 2d), nd = ru.N - ng;
            var sl = new Slot { R = ru, Row = 0, Top = true };
            // Skip(1).Take(n) of n+2 values leaves out both ends, keeping the bars between the
            // bottom and top outer levels.
            foreach (var z in Calc.Range(z0, z1, ng + 2).Skip(1).Take(ng)) sl.YZ.Add(new[] { -ddp, z });
            foreach (var z in Calc.Range(z0, z1, nd + 2).Skip(1).Take(nd)) sl.YZ.Add(new[] { ddp, z });
            outSlots.Add(sl);
        }
        return outSlots;
    }

    static double MaxD(List<Rn> l, double def) => l.Count > 0 ? l.Max(q => q.D) : def;

    /// <summary>1 hàng thép: chia vị trí đều theo số thanh lớn nhất tại một mặt cắt;
    /// thanh chính rải đều, thanh phụ lấy vị trí trống từ giữa ra.</summary>
    static double[] Row(List<Rn> rs, double w)
    {
        // An empty row yields no positions, which Under then treats as a single position at 0.
        if (rs.Count == 0) return new double[0];
        var sort = new SortedSet<double>();
        foreach (var q in rs) { sort.Add(q.R.X1); sort.Add(q.R.X2); }
        var pts = sort.ToList();
        int nMax = 1;
        for (int j = 0; j + 1 < pts.Count; j++)
        {
            double x = (pts[j] + pts[j + 1]) / 2;
            // Main runs at one section share positions, so only the largest of them counts, while
            // the other bars add up. nMax is the most bars at any section, and at least 1.
            int inM = rs.Where(q => q.Main && Cov(q, x)).Select(q => q.N).DefaultIfEmpty(0).Max();
            int inO = rs.Where(q => !q.Main && Cov(q, x)).Sum(q => q.N);
            nMax = Math.Max(nMax, inM + inO);
        }
        double dk = rs.Max(q => q.D);
        // The positions are spread over the width less the largest diameter.
        var e = Calc.Spread(Math.Max(0, w - dk), nMax);
        var busy = Enumerable.Range(0, nMax).Select(i => new List<double[]>()).ToList();
        foreach (var q in rs.Where(q => q.Main))
            for (int i0 = 0; i0 < q.N; i0++)
            {
                // Main bars spread over the positions: with nMax=5 and N=3 they take indexes 0, 2
                // and 4. A single bar takes the middle.
                int i = q.N == 1 ? (nMax / 2) : (int)Math.Round(i0 * (nMax - 1.0) / (q.N - 1));
                i = Math.Max(0, Math.Min(nMax - 1, i));
                q.Ys.Add(e[i]); busy[i].Add(new[] { q.R.X1, q.R.X2 });
            }
        // Free positions are offered from the centre outward; for nMax=4 the order is 1, 2, 0, 3.
        var order = Enumerable.Range(0, nMax).OrderBy(i => Math.Abs(i - (nMax - 1d) / 2)).ThenBy(i => i).ToList();
        foreach (var q in rs.Where(q => !q.Main).OrderBy(q => q.R.X1).ThenByDescending(q => q.N))
            Pick(q, e, busy, order);
        return e;
    }

    static bool Cov(Rn q, double x) => q.R.X1 - .5 <= x && x <= q.R.X2 + .5;
    /// <summary>
    /// Intervals that overlap by less than 1 at either end count as free.
    /// </summary>
    static bool Free(List<double[]> busy, double a, double b) => busy.All(iv => iv[1] < a + 1 || iv[0] > b - 1);

    /// <summary>Mỗi thanh nhận đủ số vị trí: vị trí trống trước, phần thiếu lấy vị trí ít thanh nhất.</summary>
    static void Pick(Rn q, double[] ys, List<List<double[]>> busy, List<int> order)
    {
        var take = new List<int>();
        // The first pass takes positions whose intervals do not clash with the run.
        foreach (int i in order) { if (take.Count >= q.N) break; if (Free(busy[i], q.R.X1, q.R.X2)) take.Add(i); }
        // The second pass adds the least occupied positions; OrderBy is stable, so ties keep the
        // centre-out order.
        foreach (int i in order.OrderBy(j => busy[j].Count))
        { if (take.Count >= q.N) break; if (!take.Contains(i)) take.Add(i); }
        // With fewer positions than q.N, the run gets only as many bars as there are positions.
        foreach (int i in take.Take(q.N).OrderBy(i => i))
        { q.Ys.Add(ys[i]); busy[i].Add(new[] { q.R.X1, q.R.X2 }); }
    }

    static void Under(List<Rn> rs, double[] ys1, bool main)
    {
        if (rs.Count == 0) return;
        var s = ys1.Length > 0 ? ys1.OrderBy(v => v).ToArray() : new[] { 0.0 };
        var ord = new List<int>();
        // ord alternates from the outside in: 4 positions give 0, 3, 1, 2.
        for (int a = 0, b = s.Length - 1; a <= b; a++) { ord.Add(a); if (a < b) ord.Add(b--); }
        var rows = Enumerable.Range(0, s.Length).Select(i => new List<double[]>()).ToList();
        foreach (var q in rs.OrderByDescending(q => q.Main).ThenBy(q => q.R.X1).ThenByDescending(q => q.N))
        {
            // A single secondary bar goes nearest y=0. A run with more bars than positions is
            // spread evenly between the outermost ones, without being recorded as busy. Any other
            // run is fitted from the outside in.
            if (q.N == 1 && !main) Pick(q, s, rows, s.Select((v, i) => new { i, v }).OrderBy(t => Math.Abs(t.v)).Select(t => t.i).ToList());
            else if (q.N > s.Length) foreach (double v in Calc.Range(s[0], s[s.Length - 1], q.N)) q.Ys.Add(v);
            else Pick(q, s, rows, ord);
        }
    }

    /// <summary>Thanh lien hoac tach doan theo PA/PB (vi tri le dung PB neu co).
    /// e=null => gop cac doan vao set truyen vao.</summary>
    static void Pieces(BeamRun ru, List<double[]> pos, int up, KcBars set, KcElem e = null)
    {
        // Without CA the run is one continuous bar per position, hooked when LegL is positive.
        if (ru.CA.Count == 0)
        {
            foreach (var q in pos) set.Lines.Add(KcIfc.Straight(ru.Bar, ru.X1, q[0], q[1], up, ru.LegL > 0));
            if (e != null) e.Bars.Add(set);
            return;
        }
        var frags = new Dictionary<Bar, KcBars>();
        for (int i = 0; i < pos.Count; i++)
            foreach (var pc in i % 2 == 1 && ru.PB.Count > 0 ? ru.PB : ru.PA)
            {
                var bar = pc.Bar ?? ru.Bar;
                // Segments are grouped per Bar, falling back to ru.Bar, and each group's label
                // gets the mark appended.
                if (!frags.TryGetValue(bar, out var f)) { f = new KcBars { Bar = bar, Role = set.Role, Where = set.Where + " (đoạn " + bar.Mk + ")" }; frags[bar] = f; }
                f.Lines.Add(KcIfc.Straight(bar, pc.X0, pos[i][0], pos[i][1], up, pc.H0 > 0));
            }
        // With e given, each segment group becomes its own set and the passed set is left unused;
        // otherwise all lines merge into the passed set.
        if (e != null) e.Bars.AddRange(frags.Values);
        else foreach (var f in frags.Values) set.Lines.AddRange(f.Lines);
    }

    /// <summary>Dai dam, dai cong xon va dai gia cuong.</summary>
    static void Stirrups(KcElem e, BeamGeo g, Dictionary<string, double> p, Res r, double hd)
    {
        int nh = (int)p["nh"]; double dd = p["dd"];
        var sets = new Dictionary<Bar, KcBars>();
        Action<Bar, double[][], string> add = (bar, line, where) =>
        {
            if (bar is null) return;
            if (!sets.TryGetValue(bar, out var set)) { set = new KcBars { Bar = bar, Role = "SHEAR", Where = where }; sets[bar] = set; }
            set.Lines.Add(line);
        };
        // A bar matches by name prefix and by height within 1.5 of round(h - hd - CT), read from
        // Dims[0] for type "S" and from Dims[1] otherwise. For h=500, hd=25 and CT=25, that height
        // is 450.
        Func<string, double, Bar> find = (name, h) => r.Bars.FirstOrDefault(bb => bb.Name.StartsWith(name)
            && bb.Dims != null && (bb.Type == "S" ? Math.Abs(bb.Dims[0] - Math.Round(h - hd - g.CT)) < 1.5
                                                  : bb.Dims.Length > 1 && Math.Abs(bb.Dims[1] - Math.Round(h - hd - g.CT)) < 1.5));

        Action<double, double, string, bool> one = (x, h, where, gc) =>
        {
            string role = gc ? "Thép đai gia cường" : "Thép đai dầm";
            // hh is the depth reduced by Dz at x, so stirrups are matched to the depressed top.
            double yb = -g.Dz(x), hh = h + yb;
            if (nh == 1)
            {
                var bar = find(role + " (1 nhánh)", hh);
                // A single-leg tie rises from -h+hd by the bar's length, and this leg count never
                // adds a hoop.
                if (bar != null) add(bar, KcIfc.Tie(KcIfc.P(x, 0, -h + hd), KcIfc.P(x, 0, -h + hd + bar.Dims[0]), KcIfc.P(0, 1, 0), bar.D, Math.Max(p["dTop"], p["dBot"])), where);
                return;
            }
            var hoop = find(role, hh);
            // yb - mid equals the midpoint between -h+hd and yb-CT, which centres the hoop between
            // the bottom offset and the top cover.
            double mid = (hh + g.CT - hd) / 2;
            if (hoop != null)
                add(hoop, KcIfc.Hoop(x, 0, yb - mid, hoop.Dims[0], hoop.Dims[1], hoop.D, p["dTop"]), where);
            // The inner hoop is added only for four legs and not for strengthening stirrups.
            if (nh == 4 && !gc)
            { var g2 = find("Thép đai trong", hh); if (g2 != null) add(g2, KcIfc.Hoop(x, 0, yb - mid, g2.Dims[0], g2.Dims[1], g2.D, p["dTop"]), where); }
        };
        for (int i = 0; i < g.N; i++)
            foreach (var x in BeamCalc.Stirrups(g, p, i)) one(x, g.Hi(i), "đai nhịp " + (i + 1), false);
        // The cantilevers use s1 spacing at both ends and the depth of the adjacent end span.
        if (g.CantL) foreach (var x in BeamCalc.Stirrups(g.xs, -g.CL[0], p["s1"], p["s1"], true)) one(x, g.Hi(0), "đai công xôn trái", false);
        if (g.CantR) foreach (var x in BeamCalc.Stirrups(g.Total + g.CR[g.N], g.xe, p["s1"], p["s1"], true)) one(x, g.Hi(g.N - 1), "đai công xôn phải", false);
        // Each u gives x and a span index for the depth.
        foreach (var u in BeamCalc.GcPos(p, g)) one(u[0], g.Hi((int)u[1]), "đai gia cường", true);
        e.Bars.AddRange(sets.Values);
    }
}
