/*
 * Turns a list of slab panels into text command lines that describe continuous slab reinforcement
 * for a plan drawing. Build drops type-2 panels and maps every remaining panel into one rotated
 * u/v frame. It snaps panel edges to clustered grid lines and removes overlapping duplicates, then
 * writes header, axis, support, outline and per-panel lines. It then calls Dir once per bar
 * direction to group abutting panels into bottom bar, top mesh, cap bar and distribution bar
 * groups. Panel objects are mutated (U0..V1, Sw, Id) and a shared Flags object collects conditions
 * that Notes turns into text at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Thép sàn liền mạch theo mặt bằng: gộp các ô sàn kề nhau thành nhóm thép chạy suốt qua dầm,
    /// xuất ra các dòng lệnh cho bản vẽ.</summary>
    public static class SlabRun
    {
        /// <summary>
        /// Invariant culture keeps a decimal point in every number written, whatever the machine
        /// locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Rounds to a whole number with Math.Round's default to-even midpoint rule, e.g. 1234.6
        /// gives "1235" and 2.5 gives "2".
        /// </summary>
        private static string I(double v) { return Math.Round(v).ToString(IC); }
        /// <summary>
        /// Nearest multiple of 10 with the same to-even rule: 1234 gives 1230, while 1235 gives
        /// 123.5, which rounds to 124, so 1240.
        /// </summary>
        private static double R10(double v) { return Math.Round(v / 10.0) * 10.0; }

        /// <summary>
        /// One input slab panel. P holds named numbers read by key, and a key missing from P throws
        /// when it is read; only "kieu" is checked before use.
        /// </summary>
        public class Pan
        {
            public string Item;
            /// <summary>
            /// Keys read here include "t" (thickness), "a" (cover), "bd", bar keys "d1".."d4" /
            /// "s1".."s4", cap keys "dm", "sm", "dp", "sp", "kM", and the optional "kieu".
            /// </summary>
            public Dictionary<string, double> P;
            public double X, Y, Rot, L, W;   // Rot: góc quay ô sàn (rad); L/W: cạnh ô sàn
            /// <summary>
            /// Written by Build and snapped to the shared grid lines. Every later step reads these,
            /// so they are meaningless before Build has run.
            /// </summary>
            internal double U0, U1, V0, V1;   // vết mép ô, trục cục bộ (sau khi quay)
            internal bool Sw;                 // đổi chỗ L/W (ô quay lẻ 90° so với lưới chung)
            /// <summary>
            /// Sequential index assigned in Build. A Band collects these in a set to count how many
            /// distinct panels a group covers.
            /// </summary>
            internal int Id;
            /// <summary>
            /// Half of "bd". The code uses it as the inset from a grid line to the inner beam face.
            /// </summary>
            internal double H { get { return P["bd"] / 2.0; } }
        }

        /// <summary>
        /// A named grid axis. Build uses it only when the common grid is not rotated.
        /// </summary>
        public class Axis
        {
            public string Name;
            public double At;    // toạ độ trục (cùng hệ với X/Y ô sàn)
        }

        /// <summary>
        /// Used is the panel count after filtering and de-duplication, and Skipped counts both
        /// removed kinds. NB, NT, NM and NP count the B, T, M and P group lines written.
        /// </summary>
        public class Result
        {
            public int Used, Skipped, NB, NM, NP, NT;
            public List<string> Lines = new List<string>();
            public string Msg = "";
        }

        // TOL: sai lệch toạ độ coi như trùng (mm); DT: chênh dày ghi trong ghi chú (mm).
        private const double TOL = 20;
        /// <summary>
        /// DT appears only in note text. The thickness tolerance that actually joins panels in Dir
        /// is the literal 20.5.
        /// </summary>
        private const double DT = 20;

        /// <summary>
        /// numName and chuName label fallback axes by grid index. If elev is NaN, no elevation line
        /// is written. axX and axY may be null.
        /// </summary>
        public static Result Build(List<Pan> all, string ten, List<Axis> axX, List<Axis> axY,
            Func<int, string> numName, Func<int, string> chuName, double elev = double.NaN)
        {
            Result res = new Result();
            // Bỏ các ô sàn kiểu 2 (công xôn): không gộp vào thép sàn liền mạch.
            List<Pan> pans = all.Where(delegate(Pan p) { return !(p.P.ContainsKey("kieu") && p.P["kieu"] == 2); }).ToList();
            // Starts with the number of removed type-2 panels. Duplicates dropped further down are
            // added to it.
            res.Skipped = all.Count - pans.Count;
            // Early return leaves Lines empty, with only the message set.
            if (pans.Count == 0) { res.Msg = "không có ô sàn kê (công xôn không gộp)"; return res; }

            // Lưới chung: góc quay của ô đầu tiên, đưa về [-45°, 45°); mỗi ô tính vết mép theo hệ trục đã quay.
            double aooy = Math.PI / 2.0;
            // C# % keeps the sign of the dividend, so the value lands in (-90°, 90°) and is then
            // folded into [-45°, 45°). For example, 100° gives 10°, 80° gives -10°, and -60° gives
            // 30°.
            double acu = pans[0].Rot % aooy;
            if (acu < -Math.PI / 4) acu += aooy;
            if (acu >= Math.PI / 4) acu -= aooy;
            double aco = Math.Cos(acu), asi = Math.Sin(acu);
            int aid = 0;
            foreach (Pan p in pans)
            {
                // Number of quarter turns from the common angle, forced into 0..3 even for
                // negative turns. With acu = 10°, Rot = 100° gives 1 and Rot = -80° gives -1,
                // which becomes 3; both are odd, so Sw is true.
                int huong = (((int)Math.Round((p.Rot - acu) / aooy)) % 4 + 4) % 4;
                p.Sw = (huong % 2 == 1);                     // ô quay lẻ 90° thì đổi chỗ L/W
                p.Id = aid++;
                // Rotates the panel centre by -acu into the grid frame. Edges are then centre ±
                // half the side lengths, with the sides swapped when Sw is set.
                double uc = p.X * aco + p.Y * asi, vc = -p.X * asi + p.Y * aco;
                double hu = (p.Sw ? p.W : p.L) / 2.0, hv = (p.Sw ? p.L : p.W) / 2.0;
                p.U0 = uc - hu; p.U1 = uc + hu; p.V0 = vc - hv; p.V1 = vc + hv;
            }
            // Sorted edge coordinates, with values within TOL of a kept value merged. These become
            // the common grid lines (supports).
            List<double> us = Cluster(pans.SelectMany(delegate(Pan p) { return new double[] { p.U0, p.U1 }; }));
            List<double> vs = Cluster(pans.SelectMany(delegate(Pan p) { return new double[] { p.V0, p.V1 }; }));
            // Mép lệch nhau ≤ TOL neo về cùng một vết chung.
            foreach (Pan p in pans) { p.U0 = Snap(us, p.U0); p.U1 = Snap(us, p.U1); p.V0 = Snap(vs, p.V0); p.V1 = Snap(vs, p.V1); }

            // Ô chồng lên ô đã có (giao nhau > TOL theo cả hai phương) là trùng — bỏ qua.
            List<Pan> uniq = new List<Pan>();
            // Quadratic scan in which the earlier panel wins. Panels that only share a snapped
            // edge overlap by 0, so both are kept.
            foreach (Pan p in pans)
                if (uniq.Any(delegate(Pan o) { return Math.Min(o.U1, p.U1) - Math.Max(o.U0, p.U0) > TOL && Math.Min(o.V1, p.V1) - Math.Max(o.V0, p.V0) > TOL; })) res.Skipped++;
                else uniq.Add(p);
            pans = uniq;
            res.Used = pans.Count;
            // Origin for all output coordinates. Every later coordinate is written relative to
            // u0/v0.
            double u0 = us.Min(), v0 = vs.Min();

            // Tiêu đề: tên, chiều dày phổ biến nhất, lớp bảo vệ nhỏ nhất, gốc và góc lưới.
            res.Lines.Add("# Dalmerix MBTS: thép sàn liền mạch theo mặt bằng — " + pans.Count + " ô sàn (" + string.Join(", ", pans.Select(delegate (Pan p) { return p.Item; }).Distinct()) + ")");
            res.Lines.Add("TEN " + ten);
            // Most frequent thickness. GroupBy keeps first-seen order and OrderByDescending is
            // stable, so a tie goes to the thickness met first.
            res.Lines.Add("DAY " + I(pans.GroupBy(delegate (Pan p) { return p.P["t"]; }).OrderByDescending(delegate (IGrouping<double, Pan> g) { return g.Count(); }).First().Key));
            res.Lines.Add("BV " + I(pans.Min(delegate (Pan p) { return p.P["a"]; })));
            // Applies the inverse rotation to bring the u/v origin back to plan X/Y, then appends
            // the grid angle in radians.
            res.Lines.Add("GOCW " + (u0 * aco - v0 * asi).ToString("0.###", IC) + " " + (u0 * asi + v0 * aco).ToString("0.###", IC) + " " + acu.ToString("0.########", IC));

            // Trục: chỉ dùng trục thật khi lưới không quay; không có thì đặt tên theo các vạch lưới.
            bool alXY = Math.Abs(acu) < 0.0001 && axX != null && axY != null && axX.Count > 0 && axY.Count > 0;
            List<string> tX = new List<string>(), tY = new List<string>();
            if (alXY)
            {
                foreach (Axis a in axX.Where(delegate (Axis a) { return a.At > us.Min() - 600 && a.At < us.Max() + 600; })) tX.Add(a.Name + ":" + I(a.At - u0));
                foreach (Axis a in axY.Where(delegate (Axis a) { return a.At > vs.Min() - 600 && a.At < vs.Max() + 600; })) tY.Add(a.Name + ":" + I(a.At - v0));
            }
            // Fallback when axes are unusable or none fall in range: one label per grid line,
            // numbered from index 0.
            if (tX.Count == 0) for (int i = 0; i < us.Count; i++) tX.Add(numName(i) + ":" + I(us[i] - u0));
            if (tY.Count == 0) for (int j = 0; j < vs.Count; j++) tY.Add(chuName(j) + ":" + I(vs[j] - v0));
            res.Lines.Add("TRUCX " + string.Join(" ", tX));
            res.Lines.Add("TRUCY " + string.Join(" ", tY));
            // Support lines, meaning the grid lines on which panel edges sit, relative to the
            // origin.
            res.Lines.Add("GOIX " + string.Join(" ", us.Select(delegate (double x) { return I(x - u0); })));
            res.Lines.Add("GOIY " + string.Join(" ", vs.Select(delegate (double y) { return I(y - v0); })));
            // Lỗ sàn: ô lưới trống kẹp giữa các ô sàn; chỉ xét khi tuỳ chọn bật.
            bool loSan = Ctx.G("kcGcSan") > 0;
            List<double[]> lo = loSan ? Holes(pans, us, vs) : new List<double[]>();
            // The smallest half beam width. Holes are grown by it for the outline and shrunk by it
            // for the hole lines. For example, a hole on grid 0..3000 with hh = 100 fills
            // -100..3100 in the outline and is written as 100..2900.
            double hh = pans.Min(delegate (Pan p) { return p.H; });
            List<double[]> loThu = lo.Select(delegate (double[] o) { return new double[] { o[0] - hh - u0, o[1] - hh - v0, o[2] + hh - u0, o[3] + hh - v0 }; }).ToList();
            // Passing the grown hole rectangles as extra coverage fills the holes, so the outline
            // only traces the outer edge of the slab.
            foreach (double[] b in Outline(pans, u0, v0, loThu)) res.Lines.Add("MEP " + I(b[0]) + "," + I(b[1]) + " " + I(b[2]) + "," + I(b[3]));
            // Từng ô: mép trong (trừ nửa bề rộng dầm), tâm và tên.
            foreach (Pan p in pans)
                res.Lines.Add("OSAN " + I(p.U0 + p.H - u0) + "," + I(p.V0 + p.H - v0) + " " + I(p.U1 - p.H - u0) + "," + I(p.V1 - p.H - v0)
                    + " " + p.X.ToString("0.###", IC) + "," + p.Y.ToString("0.###", IC) + " " + p.Item);
            if (loSan)
            {
                // Written only when the option is on and an elevation was supplied.
                if (!double.IsNaN(elev)) res.Lines.Add("CAODO " + elev.ToString("0.###", IC));
                // Chiều dày và vết mép của từng ô.
                foreach (Pan p in pans)
                    res.Lines.Add("DAYO " + I(p.P["t"]) + " " + I(p.U0 - u0) + "," + I(p.V0 - v0) + " " + I(p.U1 - u0) + "," + I(p.V1 - v0) + " " + p.Item);
                // Lỗ sàn, thu vào nửa bề rộng dầm.
                foreach (double[] b in lo) res.Lines.Add("LOSAN " + I(b[0] + hh - u0) + "," + I(b[1] + hh - v0) + " " + I(b[2] - hh - u0) + "," + I(b[3] - hh - v0));
            }

            // One Flags object is shared by both directions, so a note appears if its condition
            // holds in either direction.
            Flags fl = new Flags();
            // For bars along X, A is u and B is v. ItemX picks the panel's first ("1"/"3") or
            // second ("2"/"4") bar set, and the choice flips for swapped panels.
            foreach (bool alongX in new bool[] { true, false })
            {
                // Mỗi phương thanh: vết ô theo dọc thanh (A) và ngang thanh (B).
                List<Q> qs = pans.Select(delegate (Pan p) { return alongX
                    ? new Q { P = p, A0 = p.U0 - u0, A1 = p.U1 - u0, B0 = p.V0 - v0, B1 = p.V1 - v0, ItemX = !p.Sw }
                    : new Q { P = p, A0 = p.V0 - v0, A1 = p.V1 - v0, B0 = p.U0 - u0, B1 = p.U1 - u0, ItemX = p.Sw }; }).ToList();
                // Dir appends group lines and raises counters and flags. The second call sees the
                // first call's counts.
                Dir(qs, alongX, res, loSan, fl);
            }
            if (loSan)
                foreach (string n in Notes(res, fl)) res.Lines.Add("GCHU " + n);
            // The top mesh part of the summary is left out when no top mesh group was written.
            res.Msg = res.NB + " nhóm thép lớp dưới, " + (res.NT > 0 ? res.NT + " nhóm lưới lớp trên, " : "") + res.NM + " nhóm thép mũ, " + res.NP + " nhóm thép phân bố dưới mũ";
            return res;
        }

        /// <summary>
        /// Sorts the values and keeps one only if it is more than TOL above the last kept value,
        /// rounded to 0.1. Because 0, 15, 30 compares against 0, it gives 0 and 30. Empty input
        /// gives an empty list.
        /// </summary>
        private static List<double> Cluster(IEnumerable<double> vals)
        {
            List<double> res = new List<double>();
            foreach (double v in vals.OrderBy(delegate (double x) { return x; }))
                if (res.Count == 0 || v - res[res.Count - 1] > TOL) res.Add(Math.Round(v, 1));
            return res;
        }

        /// <summary>
        /// Nearest grid value. The grid is sorted and OrderBy is stable, so a tie goes to the
        /// smaller value.
        /// </summary>
        private static double Snap(List<double> grid, double v)
        {
            return grid.OrderBy(delegate (double x) { return Math.Abs(x - v); }).First();
        }

        /// <summary>
        /// Ceiling to a multiple of 10. The 1e-9 keeps exact multiples unchanged: 1230 stays 1230,
        /// while 1231 becomes 1240.
        /// </summary>
        private static double Up10(double v) { return Math.Ceiling(v / 10.0 - 1e-9) * 10.0; }

        /// <summary>
        /// A panel seen along one bar direction, with coordinates relative to the origin. Two comes
        /// from BodyCalc.TwoLayer. Top mesh groups use only Two panels, while cap and distribution
        /// bars use only the others.
        /// </summary>
        private class Q
        {
            public Pan P;
            public double A0, A1, B0, B1;
            public bool ItemX;
            public bool Two { get { return BodyCalc.TwoLayer(P.P); } }
        }

        /// <summary>
        /// Run and LastRun are the panel chains in the first and last strip of the group, covering
        /// strips S0..S1. NL/NR and NbL/NbR record an abutting panel before or after the chain. Dt
        /// is set once any chain has a thickness step.
        /// </summary>
        private class Band
        {
            public List<Q> Run, LastRun;
            public int S0, S1;
            public bool NL, NR, Dt;
            public Q NbL, NbR;
            public HashSet<int> Ids = new HashSet<int>();
        }

        /// <summary>
        /// Set inside Dir and read only by Notes to decide which explanatory lines are added.
        /// </summary>
        private class Flags
        {
            public bool CutB, CutT, DtB, DtT, CapT;
        }

        // Thép mũ tại một vạch lưới: ô bên trái (L) và bên phải (R), chỉ lấy thép của ô một lớp.
        private class Seg
        {
            /// <summary>
            /// D is the largest "dm" and S the smallest "sm" over the single-layer sides. Hk is the
            /// smallest t - 2a, and Hb/Hp are the larger and smaller half beam width. A is the
            /// smallest cover.
            /// </summary>
            public Q L, R;
            public double D, S, Hk, CxL, CxR, Hb, Hp, A;
            public string Key;

            /// <summary>
            /// Needs at least one side that is non-null and single-layer, or Max/Min on an empty
            /// list throws. Dir builds a Seg only under that condition.
            /// </summary>
            public Seg(Q l, Q r)
            {
                L = l; R = r;
                List<Q> both = new Q[] { l, r }.Where(delegate (Q x) { return x != null; }).ToList();
                List<Q> one = both.Where(delegate (Q x) { return !x.Two; }).ToList();
                D = one.Max(delegate (Q x) { return x.P.P["dm"]; });
                S = one.Min(delegate (Q x) { return x.P.P["sm"]; });
                Hk = both.Min(delegate (Q x) { return x.P.P["t"] - 2 * x.P.P["a"]; });
                CxL = l != null ? Cap(l) : 0;
                CxR = r != null ? Cap(r) : 0;
                Hb = both.Max(delegate (Q x) { return x.P.H; });
                Hp = both.Min(delegate (Q x) { return x.P.H; });
                A = both.Min(delegate (Q x) { return x.P.P["a"]; });
                // A missing side is written as "-". Equal keys in neighbouring strips merge into
                // one cap group.
                Key = (l != null ? "L" + I(CxL) : "-") + "|" + (r != null ? "R" + I(CxR) : "-") + "|" + I(D) + "|" + I(S) + "|" + I(Hk) + "|" + I(Hb) + "|" + I(Hp);
            }
        }

        // Theo một phương thanh: nhóm thép lớp dưới (B), lưới lớp trên (T), thép mũ (M)
        // và thép phân bố dưới mũ (P).
        private static void Dir(List<Q> qs, bool alongX, Result res, bool opt, Flags fl)
        {
            // dy labels the bar direction. cg labels the cross direction used by distribution
            // bars, which run along the grid line.
            string dy = alongX ? "X" : "Y", cg = alongX ? "Y" : "X";
            // bs are the cross-direction lines that bound the strips and ds are the lines crossed
            // by the bars. With n lines there are n - 1 strips.
            List<double> bs = Cluster(qs.SelectMany(delegate (Q q) { return new double[] { q.B0, q.B1 }; }));
            List<double> ds = Cluster(qs.SelectMany(delegate (Q q) { return new double[] { q.A0, q.A1 }; }));
            int ns = bs.Count - 1;
            // Mỗi dải giữa hai vạch lưới: các ô cắt qua giữa dải, sắp theo dọc thanh.
            List<List<Q>> strips = new List<List<Q>>();
            for (int i = 0; i < ns; i++)
            {
                // Strict midpoint tests mean a panel belongs only to strips it truly spans, not to
                // strips it merely touches at an edge.
                double m = (bs[i] + bs[i + 1]) / 2;
                strips.Add(qs.Where(delegate (Q q) { return q.B0 < m && q.B1 > m; }).OrderBy(delegate (Q q) { return q.A0; }).ToList());
            }
            // Đường kính / bước thép lớp dưới theo phương thanh của ô.
            Func<Q, double> dB = delegate (Q q) { return q.ItemX ? q.P.P["d1"] : q.P.P["d2"]; };
            Func<Q, double> sB = delegate (Q q) { return q.ItemX ? q.P.P["s1"] : q.P.P["s2"]; };
            // Tìm nhóm cho cả hai lớp: ok lọc ô, spec là khoá thép; chuỗi ô liền cùng khoá gộp thành
            // một nhóm, nhóm giống nhau ở các dải kề nhau gộp tiếp.
            Func<Func<Q, bool>, Func<Q, string>, bool, Func<Q, Q, bool>, List<Band>> bands =
            delegate (Func<Q, bool> ok, Func<Q, string> spec, bool ends, Func<Q, Q, bool> join)
            {
                // raw keeps the bands in creation order. open maps each key to its latest band, so
                // a strip merges only into a band that ended at the strip just before.
                List<Band> raw = new List<Band>();
                Dictionary<string, Band> open = new Dictionary<string, Band>();
                // Signature of a neighbour panel. With the option on, it enters the key, so strips
                // merge only when their neighbours match too.
                Func<Q, string> sid = delegate (Q x) { return x == null ? "-" : I(x.A0) + ":" + I(x.A1) + ":" + I(x.P.H) + ":" + x.Two + ":" + (ok(x) ? spec(x) : "x"); };
                for (int j = 0; j < ns; j++)
                {
                    List<Q> run = strips[j].Where(ok).ToList();
                    for (int i = 0; i < run.Count; i++)
                    {
                        List<Q> chain = new List<Q> { run[i] };
                        bool dtb = false;
                        // The chain grows while the next panel starts within 1 mm of the current
                        // end, has the same spec, and passes join. For example, 0..4000 and
                        // 4000..8000 chain, but a gap from 4000 to 4500 breaks it. Advancing i
                        // here makes the for loop skip the chained panels.
                        while (i + 1 < run.Count && Math.Abs(run[i + 1].A0 - run[i].A1) < 1 && spec(run[i + 1]) == spec(run[i]) && (join == null || join(run[i], run[i + 1])))
                        {
                            // A thickness step above 0.5 mm inside a chain marks the band Dt.
                            if (Math.Abs(run[i + 1].P.P["t"] - run[i].P.P["t"]) > 0.5) dtb = true;
                            i++; chain.Add(run[i]);
                        }
                        Q first = chain[0], lastQ = chain[chain.Count - 1];
                        // Neighbours are searched in the whole strip, not just panels passing ok,
                        // so a single-layer panel still counts as the neighbour of a top mesh
                        // chain.
                        Q nL = ends ? strips[j].FirstOrDefault(delegate (Q x) { return Math.Abs(x.A1 - first.A0) < 1; }) : null;
                        Q nR = ends ? strips[j].FirstOrDefault(delegate (Q x) { return Math.Abs(x.A0 - lastQ.A1) < 1; }) : null;
                        bool ch = nL != null, cg2 = nR != null;
                        // The key holds the spec, chain extent, end half beam widths, end covers
                        // and neighbour presence. With the option on it also holds end thicknesses
                        // and neighbour signatures.
                        string key = spec(first) + "|" + I(first.A0) + "|" + I(lastQ.A1) + "|" + I(first.P.H) + "|" + I(lastQ.P.H) + "|" + I(first.P.P["a"]) + "|" + I(lastQ.P.P["a"]) + "|" + ch + cg2;
                        if (opt) key += "|" + I(first.P.P["t"]) + "|" + I(lastQ.P.P["t"]) + "|" + sid(nL) + "|" + sid(nR);
                        Band b;
                        // Extends only a band that ended at strip j - 1. Otherwise a new band
                        // starts and replaces the open entry for that key.
                        if (open.TryGetValue(key, out b) && b.S1 == j - 1) { b.S1 = j; b.LastRun = chain; }
                        else { b = new Band { Run = chain, LastRun = chain, S0 = j, S1 = j, NL = ch, NR = cg2, NbL = nL, NbR = nR }; raw.Add(b); open[key] = b; }
                        if (dtb) b.Dt = true;
                        foreach (Q q in chain) b.Ids.Add(q.P.Id);
                    }
                }
                return raw;
            };
            // Biên ngang và vị trí vẽ của một nhóm — dùng chung hai lớp.
            Func<Band, double[]> geom = delegate (Band bd)
            {
                // The cross range steps in by the smallest half beam width only when every panel
                // on that side starts (or ends) on the boundary line. The third value is the first
                // strip's midpoint rounded to 10, e.g. 0..3000 with H = 110 gives L = 110 and mark
                // 1500.
                List<Q> c0 = bd.Run, c1 = bd.LastRun;
                double L = bs[bd.S0] + (c0.All(delegate (Q q) { return Math.Abs(q.B0 - bs[bd.S0]) < 1; }) ? c0.Min(delegate (Q q) { return q.P.H; }) : 0);
                double R = bs[bd.S1 + 1] - (c1.All(delegate (Q q) { return Math.Abs(q.B1 - bs[bd.S1 + 1]) < 1; }) ? c1.Min(delegate (Q q) { return q.P.H; }) : 0);
                return new double[] { L, R, R10((bs[bd.S0] + bs[bd.S0 + 1]) / 2) };
            };
            // Without the option, thickness is part of the spec, so panels of different thickness
            // never chain. With it, tLe allows steps up to 20.5 mm.
            Func<Q, string> specRun = delegate (Q q) { return I(dB(q)) + "|" + I(sB(q)) + (opt ? "" : "|" + I(q.P.P["t"])); };
            // Khi tuỳ chọn bật: ô chênh dày ≤ 20,5 mm vẫn gộp chung một nhóm lớp dưới.
            Func<Q, Q, bool> tLe = null;
            if (opt) tLe = delegate (Q x, Q y) { return Math.Abs(x.P.P["t"] - y.P.P["t"]) <= 20.5; };
            // Bottom bars consider every panel. Neighbour lookup is on only when the option is on.
            foreach (Band bd in bands(delegate (Q q) { return true; }, specRun, opt, tLe))
            {
                List<Q> c0 = bd.Run;
                Q fq = c0[0], lq = c0[c0.Count - 1];
                double d = dB(fq), s = sB(fq);
                // Starts from the first panel's grid line, moves in by half the beam width, then
                // out by the value from BodyCalc.SlabAnchor for this diameter. The far end mirrors
                // this.
                double Bstart = fq.A0 + fq.P.H - BodyCalc.SlabAnchor(fq.P.P, d);
                double Bend = lq.A1 - lq.P.H + BodyCalc.SlabAnchor(lq.P.P, d);
                if (opt)
                {
                    // With an abutting panel of different bars, the bar reaches at least half a
                    // lap past the grid line, using the larger of the two diameters.
                    if (bd.NbL != null) { Bstart = Math.Min(Bstart, fq.A0 - LapHalf(Math.Max(d, dB(bd.NbL)))); fl.CutB = true; }
                    if (bd.NbR != null) { Bend = Math.Max(Bend, lq.A1 + LapHalf(Math.Max(d, dB(bd.NbR)))); fl.CutB = true; }
                    if (bd.Dt) fl.DtB = true;
                }
                double[] g = geom(bd);
                // Groups narrower than 100 across or with bars shorter than 300 are dropped
                // without counting.
                if (g[1] - g[0] < 100 || Bend - Bstart < 300) continue;
                // The two zero fields sit where top mesh lines give end leg lengths.
                res.Lines.Add("NHOM B " + dy + " " + I(d) + " " + I(s) + " " + I(Bstart) + " " + I(Bend) + " " + I(g[2]) + " " + I(g[0]) + " " + I(g[1]) + " 0 0 " + (bd.Ids.Count > 1 ? bd.Ids.Count + " ô liền" : "1 ô"));
                res.NB++;
            }
            // Lưới lớp trên T (ô sàn hai lớp).
            Func<Q, double> dT = delegate (Q q) { return q.ItemX ? q.P.P["d3"] : q.P.P["d4"]; };
            Func<Q, double> sT = delegate (Q q) { return q.ItemX ? q.P.P["s3"] : q.P.P["s4"]; };
            Func<Q, string> specTop = delegate (Q q) { return I(dT(q)) + "|" + I(sT(q)) + (opt ? "" : "|" + I(q.P.P["t"])); };
            // Top mesh uses only two-layer panels, always looks up neighbours, and passes no join
            // function.
            foreach (Band bd in bands(delegate (Q q) { return q.Two; }, specTop, true, null))
            {
                List<Q> c0 = bd.Run;
                Q fq = c0[0], lq = c0[c0.Count - 1];
                double d = dT(fq), s = sT(fq);
                // t - 2a at each end is written as the end leg length, but only at a free edge; it
                // is zero where a neighbour exists.
                double lt = fq.P.P["t"] - 2 * fq.P.P["a"], rt = lq.P.P["t"] - 2 * lq.P.P["a"];
                // Có ô kề thì qua hết dầm; ở mép sàn thì trừ lớp bảo vệ.
                double LstartT = bd.NL ? fq.A0 - fq.P.H : fq.A0 - fq.P.H + fq.P.P["a"];
                double RendT = bd.NR ? lq.A1 + lq.P.H : lq.A1 + lq.P.H - lq.P.P["a"];
                // Ô kề hai lớp khác thép: vươn sang ô kề Ln/4 + đoạn neo, không quá mép ô kề.
                if (opt)
                {
                    // Reaches past the beam by Reach but is clamped by Math.Max to no further than
                    // the neighbour's far edge. Math.Min keeps whichever start is longer.
                    if (bd.NbL != null && bd.NbL.Two) { LstartT = Math.Min(LstartT, Math.Max(bd.NbL.A0, fq.A0 - Math.Max(fq.P.H, bd.NbL.P.H) - Reach(fq, bd.NbL, d))); fl.CutT = true; }
                    if (bd.NbR != null && bd.NbR.Two) { RendT = Math.Max(RendT, Math.Min(bd.NbR.A1, lq.A1 + Math.Max(lq.P.H, bd.NbR.P.H) + Reach(lq, bd.NbR, d))); fl.CutT = true; }
                    // A single-layer neighbour means cap bars meet the mesh there, which adds the
                    // lap-with-cap note.
                    if ((bd.NbL != null && !bd.NbL.Two) || (bd.NbR != null && !bd.NbR.Two)) fl.CapT = true;
                    if (bd.Dt) fl.DtT = true;
                }
                double[] g = geom(bd);
                if (g[1] - g[0] < 100 || RendT - LstartT < 300) continue;
                res.Lines.Add("NHOM T " + dy + " " + I(d) + " " + I(s) + " " + I(LstartT) + " " + I(RendT) + " " + I(g[2]) + " " + I(g[0]) + " " + I(g[1]) + " " + I(bd.NL ? 0 : lt) + " " + I(bd.NR ? 0 : rt) + " lưới lớp trên " + (bd.Ids.Count > 1 ? bd.Ids.Count + " ô liền" : "1 ô"));
                res.NT++;
            }
            // Each grid line crossed by the bars is checked for cap bars strip by strip.
            foreach (double c in ds)
            {
                // Thép mũ qua vạch lưới dọc thanh, tại cạnh có ô một lớp; các dải kề cùng khoá gộp một nhóm.
                string rk = null; int r0 = -1, r1 = -1; Seg rs = null; List<Tuple<Seg, int, int>> rng = new List<Tuple<Seg, int, int>>();
                // j runs to ns inclusive. The final pass has sg null, which flushes the last open
                // run.
                for (int j = 0; j <= ns; j++)
                {
                    Seg sg = null;
                    if (j < ns)
                    {
                        Q ql = strips[j].FirstOrDefault(delegate (Q q) { return Math.Abs(q.A1 - c) < 1; });
                        Q qr = strips[j].FirstOrDefault(delegate (Q q) { return Math.Abs(q.A0 - c) < 1; });
                        if ((ql != null && !ql.Two) || (qr != null && !qr.Two)) sg = new Seg(ql, qr);
                    }
                    string k = sg == null ? null : sg.Key;
                    // Extends the run when the key repeats in the next strip. Any other case
                    // closes the open run (if any) and starts a new one.
                    if (k != null && k == rk && r1 == j - 1) r1 = j;
                    else { if (rk != null) rng.Add(Tuple.Create(rs, r0, r1)); rk = k; rs = sg; r0 = r1 = j; }
                }
                foreach (Tuple<Seg, int, int> rr in rng)
                {
                    Seg q = rr.Item1;
                    double hb = q.Hb, hp = q.Hp;
                    // With a panel on that side, the cap reaches Hb plus that side's cap length
                    // past the grid line. At a free edge it stops at the outer beam face plus
                    // cover. For c = 6000, hb = 110: CxL = 1000 gives 4890, and no left panel with
                    // A = 20 gives 5910.
                    double lo = q.L != null ? c - hb - q.CxL : c - hb + q.A;
                    double hi = q.R != null ? c + hb + q.CxR : c + hb - q.A;
                    // The cross extent runs from the first strip's line plus hp to the last
                    // strip's line minus hp. The mark sits at the first strip's midpoint.
                    double y0 = bs[rr.Item2] + hp, y1 = bs[rr.Item3 + 1] - hp;
                    double yc = R10((bs[rr.Item2] + bs[rr.Item2 + 1]) / 2);
                    if (y1 - y0 < 100) continue;
                    // Hk is written for both end legs.
                    res.Lines.Add("NHOM M " + dy + " " + I(q.D) + " " + I(q.S) + " " + I(lo) + " " + I(hi) + " " + I(yc) + " " + I(y0) + " " + I(y1) + " " + I(q.Hk) + " " + I(q.Hk) + (q.L != null && q.R != null ? " qua dầm giữa" : " dầm biên"));
                    res.NM++;
                }
                // Thép phân bố dưới mũ, mỗi bên vạch lưới, nhóm theo khổ mũ và thép phân bố của ô một lớp.
                foreach (int side in new int[] { -1, 1 })
                {
                    string pk = null; int p0 = -1, p1 = -1; Q pq = null; double cap = 0;
                    for (int j = 0; j <= ns; j++)
                    {
                        Q pf = null; double cj = 0; string pkj = null;
                        if (j < ns)
                        {
                            pf = strips[j].FirstOrDefault(delegate (Q x) { return Math.Abs((side < 0 ? x.A1 : x.A0) - c) < 1; });
                            // Two-layer panels get no distribution bars here, and they also break
                            // a run.
                            if (pf != null && pf.Two) pf = null;
                            // Cells with the same cap length, "dp", "sp" and half beam width merge
                            // along the grid line.
                            if (pf != null) { cj = Cap(pf); pkj = I(cj) + "|" + I(pf.P.P["dp"]) + "|" + I(pf.P.P["sp"]) + "|" + I(pf.P.H); }
                        }
                        if (pkj != null && pkj == pk && p1 == j - 1) p1 = j;
                        else
                        {
                            // Closes the previous run before starting the next one. The final pass
                            // with j == ns does the same for the last run.
                            if (pk != null)
                            {
                                double ph = pq.P.H, ylo = bs[p0] + ph, yhi = bs[p1 + 1] - ph;
                                // The bars fill the cap zone beside the beam. For side -1, c =
                                // 6000, ph = 110 and cap = 1000, this gives 4890..5890.
                                double lo = side < 0 ? c - ph - cap : c + ph, hi = side < 0 ? c - ph : c + ph + cap;
                                if (yhi - ylo > 300 && hi - lo > 50) { res.Lines.Add("NHOM P " + cg + " " + I(pq.P.P["dp"]) + " " + I(pq.P.P["sp"]) + " " + I(ylo) + " " + I(yhi) + " " + I(R10((lo + hi) / 2)) + " " + I(lo) + " " + I(hi) + " 0 0 dưới mũ"); res.NP++; }
                            }
                            pk = pkj; pq = pf; cap = cj; p0 = p1 = j;
                        }
                    }
                }
            }
        }

        // Nửa đoạn nối chồng, làm tròn lên 10 mm.
        private static double LapHalf(double d) { return Up10(Tcvn.Lap(d, 0, null)) / 2; }

        // Chiều vươn sang ô kề: Ln/4 (nhịp thông thủy lớn hơn của hai ô) + đoạn neo, làm tròn lên 10 mm.
        private static double Reach(Q q, Q s, double d)
        {
            // The larger clear span of the two panels over 4. For example, spans of 4000 and 5000
            // with H = 100 give clear spans 3800 and 4800, so 1200; anchorage from Tcvn.Anchor,
            // rounded up to 10, is added to it.
            double raw = Math.Max(q.A1 - q.A0 - 2 * q.P.H, s.A1 - s.A0 - 2 * s.P.H) / 4;
            return Up10(raw) + Up10(Tcvn.Anchor(d, true, null));
        }
        /// <summary>
        /// "kM" times BodyCalc.CapBase for the panel's bar direction, rounded to 10 mm.
        /// </summary>
        private static double Cap(Q q) { return R10(q.P.P["kM"] * BodyCalc.CapBase(q.P.P, q.ItemX)); }

        /// <summary>
        /// Builds explanatory lines only for group kinds that were written, using the flags. Lines
        /// starting with three spaces continue the line before.
        /// </summary>
        private static List<string> Notes(Result res, Flags fl)
        {
            List<string> n = new List<string>();
            if (res.NB > 0)
            {
                n.Add("Thép lớp dưới chạy suốt qua dầm giữa, đầu thanh neo vào dầm biên" + (fl.DtB ? "; hai ô kề chênh dày ≤ " + I(DT) + " mm: thép vẫn liên tục," : "."));
                if (fl.DtB) n.Add("   kê theo lớp bảo vệ đáy từng ô.");
                if (fl.CutB)
                {
                    n.Add("Dầm giữa hai ô khác thép lớp dưới (khác Ø / bước hoặc chênh dày > " + I(DT) + " mm): thanh hai bên vươn qua trục dầm");
                    n.Add("   một nửa đoạn nối, chồng nhau đủ đoạn nối trên gối.");
                }
            }
            if (res.NT > 0)
            {
                n.Add("Lưới thép lớp trên chạy suốt qua dầm giữa" + (fl.DtT ? " (kể cả giữa các ô khác chiều dày)" : "") + ", đầu thanh ở mép sàn bẻ móc xuống t − 2a");
                n.Add("   theo chiều dày ô tại mép" + (fl.CapT ? "; cạnh kề ô dùng thép mũ: qua hết dầm, chồng với thép mũ." : "."));
                if (fl.CutT)
                {
                    n.Add("Dầm giữa hai ô khác lưới lớp trên (khác Ø / bước): thanh mỗi bên vươn sang ô kề Ln/4 + đoạn neo tính từ mép dầm");
                    n.Add("   (Ln: nhịp thông thủy lớn hơn của hai ô theo phương thanh).");
                }
            }
            if (res.NM > 0) n.Add("Thép mũ vắt qua dầm giữa, vươn vào mỗi ô theo nhịp thông thủy của ô đó; thép phân bố dưới mũ chạy suốt dọc dầm.");
            return n;
        }

        /// <summary>
        /// Grows each panel by its half beam width, adds the extra rectangles, and builds a fine
        /// grid from all their edges. Cells are marked covered by a centre test, then boundary
        /// segments are emitted where coverage changes between neighbouring rows or columns.
        /// </summary>
        private static List<double[]> Outline(List<Pan> pans, double u0, double v0, List<double[]> extra = null)
        {
            List<double[]> rect = pans.Select(delegate (Pan p) { return new double[] { p.U0 - p.H - u0, p.V0 - p.H - v0, p.U1 + p.H - u0, p.V1 + p.H - v0 }; }).ToList();
            if (extra != null) rect.AddRange(extra);
            List<double> us = Cluster(rect.SelectMany(delegate (double[] r) { return new double[] { r[0], r[2] }; }));
            List<double> vs = Cluster(rect.SelectMany(delegate (double[] r) { return new double[] { r[1], r[3] }; }));
            int nx = us.Count - 1, ny = vs.Count - 1;
            // Math.Max avoids a negative size when there are fewer than two coordinates. The loops
            // then do nothing and no segments are returned.
            bool[,] cov = new bool[Math.Max(0, nx), Math.Max(0, ny)];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            {
                double cx = (us[i] + us[i + 1]) / 2, cy = (vs[j] + vs[j + 1]) / 2;
                cov[i, j] = rect.Any(delegate (double[] r) { return cx > r[0] && cx < r[2] && cy > r[1] && cy < r[3]; });
            }
            // Out-of-range cells count as uncovered, so the outer edge of the slab becomes a
            // boundary.
            Func<int, int, bool> inb = delegate (int i, int j) { return i >= 0 && j >= 0 && i < nx && j < ny && cov[i, j]; };
            List<double[]> segs = new List<double[]>();
            // Consecutive cells with a change across row line j merge into one horizontal segment.
            // With three cells covered below a line and none above, one segment spans all three.
            // The next loop does the same for vertical lines.
            for (int j = 0; j <= ny; j++) { int r0 = -1; for (int i = 0; i <= nx; i++) { bool qq = i < nx && inb(i, j - 1) != inb(i, j); if (qq && r0 < 0) r0 = i; if (!qq && r0 >= 0) { segs.Add(new double[] { us[r0], vs[j], us[i], vs[j] }); r0 = -1; } } }
            for (int i = 0; i <= nx; i++) { int c0 = -1; for (int j = 0; j <= ny; j++) { bool qq = j < ny && inb(i - 1, j) != inb(i, j); if (qq && c0 < 0) c0 = j; if (!qq && c0 >= 0) { segs.Add(new double[] { us[i], vs[c0], us[i], vs[j] }); c0 = -1; } } }
            return segs;
        }

        // Lỗ sàn: ô lưới không phủ nằm kẹp giữa hai ô phủ (theo một phương); gộp vùng liền,
        // bỏ lỗ có cạnh lớn hơn 9020 mm.
        private static List<double[]> Holes(List<Pan> pans, List<double> us, List<double> vs)
        {
            // A cell is a hole when its centre lies in no panel and covered cells flank it on both
            // sides in u or in v. 4-connected hole cells are then gathered by flood fill.
            List<double[]> holes = new List<double[]>();
            int nx = us.Count - 1, ny = vs.Count - 1;
            // Fewer than two grid lines in either direction leaves no cells, so there are no
            // holes.
            if (nx < 1 || ny < 1) return holes;
            bool[,] cov = new bool[nx, ny];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            {
                double cx = (us[i] + us[i + 1]) / 2, cy = (vs[j] + vs[j + 1]) / 2;
                cov[i, j] = pans.Any(delegate (Pan p) { return cx > p.U0 && cx < p.U1 && cy > p.V0 && cy < p.V1; });
            }
            Func<int, int, bool> inb = delegate (int i, int j) { return i >= 0 && j >= 0 && i < nx && j < ny && cov[i, j]; };
            bool[,] hole = new bool[nx, ny], seen = new bool[nx, ny];
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
                hole[i, j] = !cov[i, j] && ((inb(i - 1, j) && inb(i + 1, j)) || (inb(i, j - 1) && inb(i, j + 1)));
            for (int i = 0; i < nx; i++) for (int j = 0; j < ny; j++)
            {
                if (!hole[i, j] || seen[i, j]) continue;
                List<int[]> run = new List<int[]>();
                Stack<int[]> st = new Stack<int[]>();
                st.Push(new int[] { i, j }); seen[i, j] = true;
                while (st.Count > 0)
                {
                    int[] c = st.Pop(); run.Add(c);
                    foreach (int[] n in new int[][] { new int[] { c[0] - 1, c[1] }, new int[] { c[0] + 1, c[1] }, new int[] { c[0], c[1] - 1 }, new int[] { c[0], c[1] + 1 } })
                        if (n[0] >= 0 && n[1] >= 0 && n[0] < nx && n[1] < ny && hole[n[0], n[1]] && !seen[n[0], n[1]]) { seen[n[0], n[1]] = true; st.Push(n); }
                }
                int qx0 = run.Min(delegate (int[] c) { return c[0]; }), qx1 = run.Max(delegate (int[] c) { return c[0]; });
                int qy0 = run.Min(delegate (int[] c) { return c[1]; }), qy1 = run.Max(delegate (int[] c) { return c[1]; });
                // If the region fills its bounding box, as six cells in a 2x3 box do, it becomes
                // one rectangle. Otherwise each cell is emitted alone, so an L of three cells
                // gives three rectangles.
                List<int[]> parts = run.Count == (qx1 - qx0 + 1) * (qy1 - qy0 + 1)
                    ? new List<int[]> { new int[] { qx0, qy0, qx1, qy1 } }
                    : run.Select(delegate (int[] c) { return new int[] { c[0], c[1], c[0], c[1] }; }).ToList();
                foreach (int[] pt in parts)
                {
                    double ha = us[pt[0]], hb = vs[pt[1]], hc = us[pt[2] + 1], hd = vs[pt[3] + 1];
                    // A part whose longer side exceeds 9020 is dropped.
                    if (Math.Max(hc - ha, hd - hb) > 9020) continue;
                    holes.Add(new double[] { ha, hb, hc, hd });
                }
            }
            return holes;
        }
    }
}
