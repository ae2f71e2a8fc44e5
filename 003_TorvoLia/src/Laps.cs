/*
 * Decides where long beam bars must be spliced and turns those decisions into separate bar pieces.
 * Apply resets each run, compares its developed length with the stock length (less any kink
 * allowance), and finds cut points. For multi-bar runs it adds a second, staggered group. Cuts
 * tries both directions through CutsDir, preferring cuts whose lap lies inside the allowed zones
 * from Zones and clear of columns. Plan repeats the search on a copy for FixLaps, which updates
 * lap counts and lengths. Expand then replaces each split bar with one bar per distinct piece
 * shape and renumbers the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Một đoạn thép dầm. Tọa độ: s dọc trục, t ngang (theo bề rộng).
    /// </summary>
    public class BeamRun
    {
        public string Key;
        public Bar Bar;
        /// <summary>
        /// Band 3 runs are excluded from the kink allowance and kink assignment applied to top
        /// runs.
        /// </summary>
        public int Band;
        public bool Top, CanSplit;
        public double D, X1, X2;
        public double LegL, LegR; // đuôi uốn hai đầu
        public double Lap;
        public int N;
        public List<double> CA = new List<double>(), CB = new List<double>(); // vị trí nối
        public List<BeamPiece> PA = new List<BeamPiece>(), PB = new List<BeamPiece>();
        /// <summary>
        /// Bar counts carried by piece groups A and B. Apply sets NA = N and NB = 0 until a
        /// staggered split divides them.
        /// </summary>
        public int NA, NB;

        public bool Split => CA.Count > 0;
        /// <summary>
        /// Developed length: the straight run plus both bent tails. Apply and Plan compare this
        /// with the stock limit.
        /// </summary>
        public double Dev => LegL + (X2 - X1) + LegR;
    }

    public class BeamPiece
    {
        public double X0, X1, H0, H1; // tọa độ dọc, đuôi uốn hai đầu
        public Bar Bar;
        public bool Out;              // điểm nối không nằm trong vùng nối
        /// <summary>
        /// Each entry's second and third values act as the horizontal and vertical legs of a kink.
        /// Expand adds √(h² + v²) − h per entry to the length.
        /// </summary>
        public List<double[]> K;      // điểm gãy
    }

    public static class BeamLap
    {
        /// <summary>0 = không chia · 1 = hiện khi có chia · 2 = luôn hiện.</summary>
        public static int Mode => (int)Math.Round(Ctx.G("detD"));

        /// <summary>
        /// Nothing is shown for a null result or one without runs, whatever the mode.
        /// </summary>
        public static bool Show(Res r)
        {
            int m = Mode;
            if (r == null || r.Runs.Count == 0) return false;
            return m == 2 || (m == 1 && r.Runs.Any(q => q.Split));
        }

        /// <summary>
        /// Vùng cho phép nối theo nhịp.
        /// top: giữa nhịp (bỏ 1/4 hai đầu) · đáy: 1/4 nhịp quanh gối và hai mút.
        /// </summary>
        public static List<double[]> Zones(BeamGeo g, bool top)
        {
            // Each span with a positive clear length adds zones. Top bars get the middle half of
            // the span, so ln = 6000 gives [FaceL + 1500, FaceR − 1500]. Bottom bars get a zone
            // spanning each support between adjacent positive spans, plus the outer quarter at
            // each end of the beam.
            var a = new List<double[]>();
            for (int b = 0; b < g.N; b++)
            {
                double ln = g.Ln(b);
                if (ln <= 0) continue;
                if (top) a.Add(new[] { g.FaceL(b) + ln / 4, g.FaceR(b) - ln / 4 });
                else
                {
                    if (b == 0) a.Add(new[] { g.FaceL(0), g.FaceL(0) + ln / 4 });
                    if (b + 1 < g.N && g.Ln(b + 1) > 0) a.Add(new[] { g.FaceR(b) - ln / 4, g.FaceL(b + 1) + g.Ln(b + 1) / 4 });
                    else if (b == g.N - 1) a.Add(new[] { g.FaceR(b) - ln / 4, g.FaceR(b) });
                }
            }
            return a;
        }

        /// <summary>Đoạn [a, b] có chạm cột nào không.</summary>
        private static bool InCol(BeamGeo g, double a, double b)
        {
            // Support i occupies [Ax[i] − CL[i], Ax[i] + CR[i]] for i = 0..N. The test is an
            // open-interval overlap, so merely touching a column face does not count.
            for (int i = 0; i <= g.N; i++) if (b > g.Ax[i] - g.CL[i] && a < g.Ax[i] + g.CR[i]) return true;
            return false;
        }

        /// <summary>
        /// Tìm điểm nối theo cả hai hướng, chọn hướng có ít điểm nối ngoài vùng hơn
        /// (bằng nhau thì hướng có ít điểm nối hơn).
        /// </summary>
        private static List<double> Cuts(BeamRun ru, BeamGeo g, List<double[]> zones, double lmax,
                                         List<double> avoid, double shift, List<bool> outs)
        {
            // The backward search mirrors every coordinate: it negates and swaps the ends, legs,
            // zones, avoid list and column test. The same greedy routine then fills the run from
            // the X2 end.
            var colf = new List<bool>();
            var cuts = CutsDir(ru.X1, ru.X2, ru.LegL, ru.LegR, ru.Lap, zones, lmax, avoid, shift,
                               (a, b) => InCol(g, a, b), colf);
            var colb = new List<bool>();
            var back = CutsDir(-ru.X2, -ru.X1, ru.LegR, ru.LegL, ru.Lap,
                               zones.Select(z => new[] { -z[1], -z[0] }).ToList(), lmax,
                               avoid.Select(v => -v).ToList(), shift,
                               (a, b) => InCol(g, -b, -a), colb);
            // Maps backward cuts to ascending order and reverses their flags to match. This keeps
            // outs aligned index-for-index with the returned list.
            back = back.Select(c => -c).Reverse().ToList();
            colb.Reverse();
            int o1 = colf.Count(o => o), o2 = colb.Count(o => o);
            // On a full tie the forward result is kept.
            bool pickBack = o2 < o1 || (o2 == o1 && back.Count < cuts.Count);
            outs.AddRange(pickBack ? colb : colf);
            return pickBack ? back : cuts;
        }

        private static List<double> CutsDir(double x1, double x2, double legL, double legR, double lap,
                                            List<double[]> zones, double lmax, List<double> avoid, double shift,
                                            Func<double, double, bool> inCol, List<bool> outs)
        {
            var cuts = new List<double>();
            double x0 = x1;
            // Greedy splitter, capped at 60 cuts. Each iteration stops if the rest of the bar
            // (rounded up to 10, plus the right tail and, before any cut, the left tail) fits in
            // lmax. Otherwise it places one cut and restarts at cut − lap/2.
            for (int iter = 0; iter < 60; iter++)
            {
                double l0 = cuts.Count == 0 ? legL : 0;
                double consec = Up10(x2 - x0) + legR + l0;
                if (consec <= lmax + 0.5) break;
                // hi keeps the current piece (start, left tail, half lap) at least 10 under lmax.
                // lo puts each cut at least 1000 past the previous one. For example, lmax 11700,
                // lap 800, left tail 300 from 0 gives a window of 1400..10990.
                double hi = x0 + lmax - l0 - lap / 2 - 10;
                double lo = x0 + lap / 2 + 1000;
                // A candidate must stay at least shift − 0.5 from every cut in the other group.
                // Its lap must also end at least 300 before the bar's end.
                Func<double, bool> ok = c => avoid.All(v => Math.Abs(v - c) >= shift - 0.5)
                                             && c + lap / 2 <= x2 - 300;
                double pick = double.NaN;
                bool bad = false;
                for (int pass = 0; pass < 2 && double.IsNaN(pick); pass++)
                {
                    foreach (var z in zones)
                    {
                        // The first pass needs the whole lap inside a zone. The second pass only
                        // needs the cut point inside. A cut found only in the second pass is
                        // flagged as out of zone.
                        double edge = pass == 0 ? lap / 2 : 0;
                        double zhi = Math.Min(z[1] - edge, hi);
                        double zlo = Math.Max(z[0] + edge, lo);
                        // Scans downward in steps of 10, taking the highest valid point in each
                        // zone, and keeps the largest across all zones. This makes each piece as
                        // long as possible.
                        for (double c = Math.Floor(zhi / 10) * 10; c >= zlo; c -= 10)
                            if (ok(c)) { if (double.IsNaN(pick) || c > pick) pick = c; break; }
                    }
                    if (pass > 0 && !double.IsNaN(pick)) bad = true;
                }
                // No zone fits, so any valid point whose lap clears every column is tried, flagged
                // bad. After that comes any valid point, and finally the window top with no
                // checks.
                if (double.IsNaN(pick))
                {
                    bad = true;
                    for (double c = Math.Floor(hi / 10) * 10; c >= lo; c -= 10)
                        if (ok(c) && !inCol(c - lap / 2, c + lap / 2)) { pick = c; break; }
                }
                if (double.IsNaN(pick))
                    for (double c = Math.Floor(hi / 10) * 10; c >= lo; c -= 10)
                        if (ok(c)) { pick = c; break; }
                if (double.IsNaN(pick)) pick = Math.Floor(hi / 10) * 10;
                cuts.Add(pick);
                outs.Add(bad);
                x0 = pick - lap / 2;
            }
            return cuts;
        }

        private static List<BeamPiece> Pieces(BeamRun ru, List<double> cuts, List<bool> outs)
        {
            var ps = new List<BeamPiece>();
            double x0 = ru.X1;
            // Consecutive pieces overlap by exactly the lap centred on each cut: piece i ends at
            // cut + lap/2 and the next begins at cut − lap/2. Bent tails stay only on the first
            // and last piece.
            for (int i = 0; i <= cuts.Count; i++)
            {
                double seg = i < cuts.Count ? cuts[i] + ru.Lap / 2 : ru.X2;
                ps.Add(new BeamPiece
                {
                    X0 = x0, X1 = seg,
                    H0 = i == 0 ? ru.LegL : 0,
                    H1 = i == cuts.Count ? ru.LegR : 0,
                    Out = i < cuts.Count && outs[i],
                });
                if (i < cuts.Count) x0 = cuts[i] - ru.Lap / 2;
            }
            return ps;
        }

        /// <summary>
        /// Rounds up to a multiple of 10. The 1e-9 keeps exact multiples unchanged: 5000 stays
        /// 5000, 5001 becomes 5010.
        /// </summary>
        private static double Up10(double v) => Math.Ceiling(v / 10 - 1e-9) * 10;

        /// <summary>Hình dạng thanh theo đuôi uốn hai đầu.</summary>
        public static string Shape(BeamPiece q, bool top, out double[] dims)
        {
            // Tails on both ends give a U (Un for top bars) with dims [left, length, right]. One
            // tail gives L with [length, tail], which no longer records which end it was on. No
            // tails gives a straight I.
            double len = Up10(q.X1 - q.X0);
            if (q.H0 > 0 && q.H1 > 0) { dims = new[] { q.H0, len, q.H1 }; return top ? "Un" : "U"; }
            if (q.H0 > 0 || q.H1 > 0) { dims = new[] { len, Math.Max(q.H0, q.H1) }; return "L"; }
            dims = new[] { len };
            return "I";
        }

        /// <summary>Chia các đoạn thép dài theo điểm nối; nhiều thanh thì chia hai nhóm so le.</summary>
        public static void Apply(BeamGeo g, Res r)
        {
            if (Mode <= 0) return;
            double lmax = Ctx.G("Lmax");
            // A Lmax below 1000 (including unset) falls back to 11700.
            if (lmax < 1000) lmax = 11700;
            foreach (var ru in r.Runs)
            {
                // Every run starts as one unsplit piece carrying all N bars. This holds even for
                // runs skipped below, which keep that state.
                ru.NA = ru.N; ru.NB = 0;
                ru.PA = new List<BeamPiece> {
                    new BeamPiece { X0 = ru.X1, X1 = ru.X2, H0 = ru.LegL, H1 = ru.LegR } };
                // Top runs other than band 3 on a beam with HasHd lose the kink allowance, rounded
                // up, from the stock limit.
                double limit = ru.Top && ru.Band != 3 && g.HasHd
                    ? lmax - Math.Ceiling(g.KinkExtra(ru.X1, ru.X2)) : lmax;
                if (!ru.CanSplit || ru.Bar == null || ru.Dev <= limit + 0.5) continue;
                ru.Lap = Tcvn.Lap(ru.D, 0);
                var zones = Zones(g, ru.Top);
                double shift = Tcvn.StaggerShift(ru.Lap);
                var outs = new List<bool>();
                ru.CA = Cuts(ru, g, zones, limit, new List<double>(), shift, outs);
                if (ru.CA.Count == 0) continue;
                ru.PA = Pieces(ru, ru.CA, outs);
                // With several bars, group B avoids group A's cuts by the stagger distance. The
                // bars are shared with A taking the extra: N = 5 gives NA = 3 and NB = 2.
                if (ru.N > 1)
                {
                    var outsB = new List<bool>();
                    ru.CB = Cuts(ru, g, zones, limit, ru.CA, shift, outsB);
                    ru.PB = Pieces(ru, ru.CB, outsB);
                    ru.NA = (ru.N + 1) / 2; ru.NB = ru.N / 2;
                }
            }
            // Kinks are attached after all pieces exist, only for top runs outside band 3, and
            // only when HasHd is set.
            if (!g.HasHd) return;
            foreach (var ru in r.Runs)
            {
                if (!ru.Top || ru.Band == 3) continue;
                foreach (var q in ru.PA.Concat(ru.PB)) q.K = g.Kinks(q.X0, q.X1);
            }
        }

        /// <summary>Phương án nối của một đoạn, không sửa đoạn đó.</summary>
        public static bool Plan(BeamGeo g, BeamRun ru, out List<double> ca, out List<double> cb, out double lap)
        {
            ca = new List<double>(); cb = new List<double>(); lap = 0;
            if (!ru.CanSplit || ru.Bar == null || ru.N <= 0) return false;
            double lmax = Ctx.G("Lmax");
            if (lmax < 1000) lmax = 11700;
            double limit = ru.Top && ru.Band != 3 && g.HasHd
                ? lmax - Math.Ceiling(g.KinkExtra(ru.X1, ru.X2)) : lmax;
            if (ru.Dev <= limit + 0.5) return false;
            // Copy with Lap filled in, so the search runs without changing ru's cuts, pieces or
            // counts. The out-of-zone flags are discarded.
            var tmp = new BeamRun
            {
                Key = ru.Key, Bar = ru.Bar, Band = ru.Band, Top = ru.Top, CanSplit = true,
                D = ru.D, N = ru.N, X1 = ru.X1, X2 = ru.X2, LegL = ru.LegL, LegR = ru.LegR,
                Lap = Tcvn.Lap(ru.D, 0),
            };
            var zones = Zones(g, tmp.Top);
            double shift = Tcvn.StaggerShift(tmp.Lap);
            ca = Cuts(tmp, g, zones, limit, new List<double>(), shift, new List<bool>());
            if (ca.Count > 0 && tmp.N > 1) cb = Cuts(tmp, g, zones, limit, ca, shift, new List<bool>());
            lap = tmp.Lap;
            return ca.Count > 0;
        }

        /// <summary>Tính lại số mối nối và chiều dài của thanh theo phương án nối.</summary>
        public static void FixLaps(BeamGeo g, Res r)
        {
            double lmax = Ctx.G("Lmax");
            if (lmax < 1000) lmax = 11700;
            foreach (var b in r.Bars)
            {
                if (b.Type == "O" || b.Type == "S" || b.Nl <= 0) continue;
                double lap = Tcvn.Lap(b.D, 0);
                // rem is the bar length without the laps counted so far. The new length adds back
                // k laps for the cut count chosen below.
                double rem = b.Len - b.Nl * lap;
                int k = 0;
                foreach (var ru in r.Runs.Where(q => ReferenceEquals(q.Bar, b)))
                {
                    if (!Plan(g, ru, out var ca, out var cb, out _)) continue;
                    k = Math.Max(k, Math.Max(ca.Count, cb.Count));
                }
                // Independently of the plans, a remainder still over lmax needs at least ⌈(rem −
                // lap)/(lmax − lap)⌉ − 1 splices. For example, rem 20000, lmax 11700, lap 800
                // gives ⌈1.76⌉ − 1 = 1.
                if (rem > lmax + 0.5 && lmax - lap > 1)
                    k = Math.Max(k, (int)Math.Ceiling((rem - lap) / (lmax - lap) - 1e-9) - 1);
                b.Nl = k;
                b.Len = (int)Math.Round(rem + k * lap);
            }
        }

        /// <summary>Tách thanh đã chia thành các đoạn, gộp đoạn cùng hình dạng.</summary>
        public static void Expand(Res res)
        {
            // Bar lists without any split run are left untouched, including numbering and weight.
            if (!res.Runs.Any(q => q.Split)) return;
            var out0 = new List<Bar>();
            foreach (var b in res.Bars)
            {
                var rs = res.Runs.Where(q => q.Split && ReferenceEquals(q.Bar, b)).ToList();
                if (rs.Count == 0) { out0.Add(b); continue; }
                // Each entry holds the piece, its bar count (NA or NB), the group (0 = A, 1 = B)
                // and whether the bars are top bars.
                var all = new List<Tuple<BeamPiece, int, int, bool>>();
                foreach (var ru in rs)
                {
                    if (ru.NA > 0) all.AddRange(ru.PA.Select(q => Tuple.Create(q, ru.NA, 0, ru.Top)));
                    if (ru.NB > 0) all.AddRange(ru.PB.Select(q => Tuple.Create(q, ru.NB, 1, ru.Top)));
                }
                var map = new Dictionary<string, Bar>();
                char mk = 'a'; var grp = new List<Bar>();
                // Ordering by rounded start and then by group fixes the letter order: pieces
                // nearer the start get earlier letters.
                foreach (var t in all.OrderBy(t => Math.Round(t.Item1.X0)).ThenBy(t => t.Item3))
                {
                    var q = t.Item1;
                    double[] d;
                    string sh = Shape(q, t.Item4, out d);
                    // Pieces share a bar only when their shape, rounded dimensions and kink list
                    // all match. Their counts then add together.
                    string key = sh + "|" + string.Join(",", d.Select(v => Calc.I(v)))
                        + (q.K != null && q.K.Count > 0 ? "|k" + string.Join(",", q.K.Select(k => Calc.I(k[0]) + "/" + Calc.I(k[1]) + "/" + Calc.I(k[2]))) : "");
                    Bar seg;
                    if (!map.TryGetValue(key, out seg))
                    {
                        // Child key is parent key + "#" + letter; the mark is parent mark +
                        // letter. Letters run from 'a' in order of first appearance.
                        seg = Calc.Bar(b.Key + "#" + mk, b.Name + " - đoạn " + mk, b.D, sh, d, 0, b.Lab);
                        seg.Mark = b.Mk + mk; mk++;
                        map[key] = seg; grp.Add(seg);
                        if (q.K != null && q.K.Count > 0)
                        {
                            seg.Kinks = q.K;
                            seg.KinkR = q.H1 > 0 && q.H0 <= 0;
                            // Sets KinkR only when the piece has a right tail and no left one. The
                            // length grows by each kink's slope length minus its horizontal leg.
                            seg.Len += (int)Math.Round(q.K.Sum(k => Math.Sqrt(k[1] * k[1] + k[2] * k[2]) - k[1]));
                        }
                    }
                    seg.N += t.Item2;
                    q.Bar = seg;
                }
                foreach (var bg in grp) bg.Lab = Calc.LabN(bg.N, bg.D);
                out0.AddRange(grp);
            }
            // All bars, kept and new, are renumbered from 1 in list order, and the total weight is
            // recomputed from KgPer.
            for (int i = 0; i < out0.Count; i++) out0[i].No = i + 1;
            res.Bars = out0;
            res.Kg = out0.Sum(b => b.KgPer);
        }
    }
}
