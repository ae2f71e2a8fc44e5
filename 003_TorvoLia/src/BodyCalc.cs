/*
 * Computes rebar schedules, concrete volumes and formwork quantities for columns, slabs, walls,
 * lintels, canopies, stairs and tanks from a dictionary of millimetre inputs. Run dispatches on
 * the element type; each builder fills a Res with Bars made through B and Parts whose Dims are
 * converted to metres by mm or whose V is given directly, then passes it to Calc.Done. Several
 * builders first hand over to a Shop/Doc class when its On(p) test is true. Geometry helpers such
 * as ColRuns, ColTies, StairGeo and Tank are public and are reused by Warnings. Sections lists the
 * quantity headings whose Code values match the Part codes produced here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Bóc tách thép, bê tông và ván khuôn cho cột, sàn, vách, lanh tô, ô văng, thang bộ và bể.
    /// Kích thước đầu vào tính bằng mm; khối lượng xuất ra tính bằng m.
    /// </summary>
    public static class BodyCalc
    {
        static string I(double v) => Calc.I(v);

        /// <summary>
        /// Converts millimetres to metres. Three mm(...) Dims therefore multiply to m³, and two
        /// multiply to m².
        /// </summary>
        static double mm(double v) => v / 1000.0;

        /// <summary>
        /// Every dimension is rounded with Math.Round before Calc.Bar sees it, so bar lengths are
        /// whole millimetres. The mark is set afterwards because Calc.Bar takes no mark argument.
        /// </summary>
        static Bar B(string key, string mark, string name, double d, string type, double[] dims, double n, string lab)
        {
            var bar = Calc.Bar(key, name, d, type, dims.Select(v => Math.Round(v)).ToArray(), n, lab);
            bar.Mark = mark;
            return bar;
        }

        static int Cnt(double span, double s) => Calc.Cnt(span, s);

        public static double Lap(double d) => Tcvn.ColLap(d);

        /// <summary>
        /// Any type string not listed falls to the stair builder, including "thang" itself.
        /// </summary>
        public static Res Run(string type, Dictionary<string, double> p)
        {
            switch (type)
            {
                case "cot": return Cot(p);
                case "san": return San(p);
                case "vach": return Vach(p);
                case "lanhto": return LanhTo(p);
                case "ovang": return OVang(p);
                case "be": return Be(p);
                default: return Thang(p);
            }
        }

        /// <summary>Chiều cao từng tầng cột: tầng 1 lấy H1 nếu có, các tầng còn lại lấy H</summary>
        public static List<double> ColFloors(Dictionary<string, double> p)
        {
            // The floor count is read from "nt" with a default of 1 and clamped to at least 1.
            // Zero, negative or missing values give a single floor.
            int floors = Math.Max(1, (int)Val(p, "nt", 1.0));
            double H = p["H"];
            // H1 replaces the first-floor height only when it is present and positive. Otherwise
            // every floor uses H. Example: nt=3, H=3300, H1=3900 gives [3900, 3300, 3300].
            double h1 = Val(p, "H1", 0.0) > 0 ? p["H1"] : H;
            return Enumerable.Range(0, floors).Select(i => i == 0 ? h1 : H).ToList();
        }

        /// <summary>Gộp các tầng liền nhau cùng chiều cao (và cùng là tầng trên cùng hay không) thành một đoạn</summary>
        public static List<ColRun> ColRuns(Dictionary<string, double> p)
        {
            var heights = ColFloors(p);
            var runs = new List<ColRun>();
            double z = 0;
            for (var i = 0; i < heights.Count; i++)
            {
                // Only the last floor can be marked top, and only when p["top"] is positive. This
                // keeps the top floor in its own run, so its bent-anchor bars are not merged with
                // lap-spliced floors of the same height.
                bool top = i == heights.Count - 1 && p["top"] > 0;
                var last = runs.LastOrDefault();
                // Heights within 0.5 mm count as equal. Example with the floors [3900, 3300, 3300]
                // and top>0: runs are floor 1 (Z0=0), floor 2 (Z0=3900) and floor 3 (Z0=7200,
                // Top). With top=0, floors 2–3 merge into one run.
                if (last != null && Math.Abs(last.H - heights[i]) < 0.5 && last.Top == top)
                    last.To = i + 1;
                else
                    runs.Add(new ColRun { From = i + 1, To = i + 1, H = heights[i], Z0 = z, Top = top });
                // z accumulates the bottom elevation of the next floor, so each new run records
                // where it starts.
                z += heights[i];
            }
            return runs;
        }

        public static Dictionary<string, double> ColP(Dictionary<string, double> p, ColRun ru)
        {
            // Returns a copy with H replaced by the run's height. The caller's dictionary is left
            // unchanged, so per-run tie and zone calculations cannot leak into later runs.
            return new Dictionary<string, double>(p) { ["H"] = ru.H };
        }

        static double Val(Dictionary<string, double> p, string k, double def)
        {
            return p.TryGetValue(k, out var v) ? v : def;
        }

        /// <summary>Chiều dài vùng đai dày ở đầu cột</summary>
        public static double ColZone(Dictionary<string, double> p)
        {
            // clear is the storey height less the beam depth, which is the free column length the
            // tie zones are laid out in.
            double clear = p["H"] - p["hd"];
            // A positive "lz" is used as given. Otherwise the zone is the largest of b, h, clear/6
            // and 500, rounded up to 50 mm. Either result is capped at half the clear height so
            // the two end zones never overlap. Example: H=3300, hd=500, b=300, h=400 gives
            // clear=2800, max(400, 466.7, 500)=500, so the zone is 500.
            return Math.Min(p["lz"] > 0
                ? p["lz"]
                : Math.Ceiling(Math.Max(Math.Max(p["b"], p["h"]), Math.Max(clear / 6, 500.0)) / 50) * 50, clear / 2);
        }

        /// <summary>Cao độ các đai cột tính từ chân cột</summary>
        public static List<double> ColTies(Dictionary<string, double> p)
        {
            double H = p["H"];
            double hd = p["hd"];
            double clear = H - hd;
            double zone = ColZone(p);
            double s1 = p["s1"];
            double s2 = p["s2"];
            var ties = new List<double>();
            // The ties are laid out in four passes starting from z=50. This first pass places the
            // dense bottom zone at spacing s1; the +1 mm tolerance keeps a tie that lands exactly
            // on the zone edge. Continuing the example with s1=100 gives 50, 150, 250, 350, 450.
            for (double z = 50; z <= zone + 1; z += s1) ties.Add(z);
            // upper is where the dense top zone begins.
            double upper = clear - zone;
            // The middle pass uses spacing s2 starting from the last dense tie. With s2=200 it
            // gives 650, 850 … 2250, and stops before upper=2300.
            for (double z = ties.Last() + s2; z < upper - 1; z += s2) ties.Add(z);
            // The dense top zone starts at upper, or half an s1 past the last middle tie if that
            // is higher, and runs to 50 mm below the beam soffit: 2300 … 2700.
            for (double z = Math.Max(upper, ties.Last() + s1 * 0.5); z <= clear - 50 + 1; z += s1) ties.Add(z);
            if (hd > 0)
            {
                // When a beam is present, ties continue through the beam depth from half a spacing
                // above the soffit to 40 mm below the top: 2850 … 3250 in the example, for 25 ties
                // in total.
                for (double z = clear + s1 * 0.5; z < H - 40; z += s1) ties.Add(z);
            }
            return ties;
        }

        static Res Cot(Dictionary<string, double> p)
        {
            // The detailed column module takes over when enabled; everything below is the
            // simplified take-off.
            if (ColShop.On(p)) return ColShop.Compute(p);
            double a = p["a"];
            double b = p["b"];
            double h = p["h"];
            double hd = p["hd"];
            double dM = p["dM"];
            double dd = p["dd"];
            // Both bar counts per face are clamped to at least 2. They feed the cross-tie counts
            // (nB−2, nH−2) further down.
            int nB = Math.Max(2, (int)p["nB"]);
            int nH = Math.Max(2, (int)p["nH"]);
            int nBars = ColShape.BarCount(p);
            bool rect = ColShape.IsRect(p);
            var ties = ColShape.Ties(p);
            string size = ColShape.SizeText(p);
            var runs = ColRuns(p);
            bool split = ColShop.Split;
            // In split mode every multi-floor run is broken into single floors, each with its own
            // Z0. Only the last floor of a top run keeps Top, so each floor can be tagged with its
            // own Tang label.
            if (split)
            {
                runs = runs.SelectMany(ru => Enumerable.Range(ru.From, ru.N).Select(f => new ColRun
                {
                    From = f, To = f, H = ru.H, Z0 = ru.Z0 + (f - ru.From) * ru.H, Top = ru.Top && f == ru.To
                })).ToList();
            }
            // Floor labels are added to names only when there is more than one floor, so a
            // single-storey column keeps plain bar names.
            bool multi = runs.Count > 1 || runs[0].N > 1;
            // H is the total column height over all floors. Wing is the end-zone length of the
            // first run.
            var res = new Res { H = runs.Sum(x => x.H * x.N), Wing = ColZone(ColP(p, runs[0])) };
            int tieTotal = 0;
            for (var u = 0; u < runs.Count; u++)
            {
                var run = runs[u];
                // Keys and marks are indexed per run (m, m1, m2…; marks 1, 2, 3…) so each run gets
                // its own schedule row.
                string key = u == 0 ? "m" : "m" + u;
                string mark = (u + 1).ToString();
                string lab = multi ? " " + run.Lab : "";
                int first = res.Bars.Count;
                // For a staggered top floor the bars are split into two groups. Example: nBars=9
                // gives low=5 and high=4. The high group is shortened by the stagger shift so its
                // splices fall at a different level.
                if (run.Top && Tcvn.Stagger && nBars > 1)
                {
                    int low = (nBars + 1) / 2;
                    int high = nBars - low;
                    double shift = Tcvn.StaggerShift(Lap(dM));
                    res.Bars.Add(B(key, mark, "Thép dọc cột" + lab + " (tầng trên cùng, bẻ neo, nhóm nối thấp)", dM, "L",
                        new[] { 12 * dM, run.H - a }, low * run.N, I(low) + "Ø" + I(dM)));
                    // The high group's mark is runs.Count+1, which is past every per-run mark, so
                    // it cannot collide with them.
                    res.Bars.Add(B(key + "s", (runs.Count + 1).ToString(), "Thép dọc cột" + lab + " (tầng trên cùng, bẻ neo, nhóm nối cao)", dM, "L",
                        new[] { 12 * dM, run.H - a - shift }, high * run.N, I(high) + "Ø" + I(dM)));
                }
                else if (run.Top)
                {
                    // The top floor gets an L bar with a 12·d bend into the slab, length H−a, and
                    // no lap allowance.
                    res.Bars.Add(B(key, mark, "Thép dọc cột" + lab + " (tầng trên cùng, bẻ neo)", dM, "L",
                        new[] { 12 * dM, run.H - a }, nBars * run.N, I(nBars) + "Ø" + I(dM)));
                }
                else
                {
                    // Lower floors get straight bars of storey height plus one lap length, spliced
                    // to the floor above.
                    res.Bars.Add(B(key, mark, "Thép dọc cột" + lab + " (nối chồng tầng trên)", dM, "I",
                        new[] { run.H + Lap(dM) }, nBars * run.N, I(nBars) + "Ø" + I(dM)));
                }
                // Ties are counted with this run's height and multiplied by the number of floors
                // it covers. tieTotal collects them for the non-split listing.
                int runTies = ColTies(ColP(p, run)).Count * run.N;
                tieTotal += runTies;
                if (split)
                {
                    // The cross-tie hook allowance is 6·d, but at least 75 mm. Example: dd=8 gives
                    // 75, dd=16 gives 96.
                    double hookLen = Math.Max(75.0, 6 * dd);
                    for (var t = 0; t < ties.Count; t++)
                    {
                        // In split mode the tie shapes are repeated for every run with
                        // run-specific keys such as st0, st0_1. Each tie shape is counted once per
                        // tie position.
                        res.Bars.Add(B(t == 0 ? "st" + u : "st" + u + "_" + t, t == 0 ? "A" : "A" + (t + 1), ties[t].Name + lab, dd,
                            ties[t].Type, ties[t].Dims, runTies, "Ø" + I(dd) + "a" + I(p["s1"]) + "/a" + I(p["s2"])));
                    }
                    // Cross-ties hold the middle bars on each face. Their count is the number of
                    // interior bars times the ties in the run. Mark C is used for the h face only
                    // when mark B is already taken by the b face.
                    if (rect && p["moc"] > 0 && nB > 2)
                    {
                        res.Bars.Add(B("lh" + u, "B", "Đai móc (giữ thanh giữa cạnh b)" + lab, dd, "I",
                            new[] { h - 2 * a + 2 * hookLen }, (nB - 2) * runTies, "Ø" + I(dd)));
                    }
                    if (rect && p["moc"] > 0 && nH > 2)
                    {
                        res.Bars.Add(B("lb" + u, nB > 2 ? "C" : "B", "Đai móc (giữ thanh giữa cạnh h)" + lab, dd, "I",
                            new[] { b - 2 * a + 2 * hookLen }, (nH - 2) * runTies, "Ø" + I(dd)));
                    }
                    // Every bar added for this run, from index first onward, is tagged with the
                    // run's floor.
                    for (var i = first; i < res.Bars.Count; i++)
                        res.Bars[i].Tang = "TẦNG " + run.From;
                }
            }
            double hook = Math.Max(75.0, 6 * dd);
            // Without split, tie shapes are listed once and counted over all floors with tieTotal,
            // so the counts equal the sum of the per-run counts.
            if (!split)
            {
                for (var t = 0; t < ties.Count; t++)
                {
                    res.Bars.Add(B(t == 0 ? "st" : "st_" + t, t == 0 ? "A" : "A" + (t + 1), ties[t].Name, dd,
                        ties[t].Type, ties[t].Dims, tieTotal, "Ø" + I(dd) + "a" + I(p["s1"]) + "/a" + I(p["s2"])));
                }
                if (rect && p["moc"] > 0)
                {
                    if (nB > 2)
                        res.Bars.Add(B("lh", "B", "Đai móc (giữ thanh giữa cạnh b)", dd, "I",
                            new[] { h - 2 * a + 2 * hook }, (nB - 2) * tieTotal, "Ø" + I(dd)));
                    if (nH > 2)
                        res.Bars.Add(B("lb", nB > 2 ? "C" : "B", "Đai móc (giữ thanh giữa cạnh h)", dd, "I",
                            new[] { b - 2 * a + 2 * hook }, (nH - 2) * tieTotal, "Ø" + I(dd)));
                }
            }
            foreach (var run in runs)
            {
                // Part labels add the floor count when a run spans more than one floor.
                string lab = multi ? " " + run.Lab + (run.N > 1 ? " (" + run.N + " tầng)" : "") : "";
                string tang = split ? "TẦNG " + run.From : null;
                if (rect)
                {
                    // Rectangular concrete is b×h×(H−hd). Other shapes use ColShape.Area (mm²,
                    // divided by 1e6) as one dimension and leave the second null, so the Part
                    // reads as area × height.
                    res.Parts.Add(new Part
                    {
                        Code = "BTCO",
                        Name = "Bê tông cột " + size + lab + " (chân cột → đáy dầm)",
                        Dims = new double?[] { mm(b), mm(h), mm(run.H - hd) },
                        K = run.N,
                        Tang = tang
                    });
                }
                else
                {
                    res.Parts.Add(new Part
                    {
                        Code = "BTCO",
                        Name = "Bê tông cột " + size + lab + " (diện tích tiết diện × chân cột → đáy dầm)",
                        Dims = new double?[] { ColShape.Area(p) / 1e6, null, mm(run.H - hd) },
                        K = run.N,
                        Tang = tang
                    });
                }
                // The formwork area is the section perimeter times the clear height below the
                // beam, multiplied by the run's floor count.
                res.Parts.Add(new Part
                {
                    Code = "VKCO",
                    Name = "Ván khuôn cột" + lab + " (chu vi × chiều cao)",
                    Dims = new double?[] { mm(ColShape.Perimeter(p)), null, mm(run.H - hd) },
                    K = run.N,
                    Tang = tang
                });
            }
            return Calc.Done(res);
        }

        /// <summary>Đoạn neo thép sàn vào dầm biên</summary>
        public static double SlabAnchor(Dictionary<string, double> p, double d)
        {
            // The anchorage length is at least 10·d or half the beam width, whichever is larger,
            // but never more than the beam width less cover. Example: bd=220, a=20, d=10 gives
            // min(200, max(100, 110)) = 110.
            return Math.Min(p["bd"] - p["a"], Math.Max(10 * d, p["bd"] / 2));
        }

        /// <summary>Chiều dài thép mũ gối: kM × nhịp thông thủy, làm tròn 10 mm, cộng phần trên dầm</summary>
        public static double CapLen(Dictionary<string, double> p, double ln)
        {
            // Math.Round rounds midpoints to even. Example: kM=0.25, ln=3600 gives 900, then
            // adding bd−a=200 gives 1100.
            return Math.Round(p["kM"] * ln / 10) * 10 + p["bd"] - p["a"];
        }

        public static bool TwoLayer(Dictionary<string, double> p)
        {
            // A missing "lop" means a single layer; 0.5 or more selects the two-layer mesh.
            return p.TryGetValue("lop", out var v) && v >= 0.5;
        }

        public static double CapBase(Dictionary<string, double> p, bool alongX)
        {
            double lx = p["Lx"] - p["bd"];
            double ly = p["Ly"] - p["bd"];
            // One-way slabs (kieu=1) take the shorter clear span in both directions. Every other
            // kind uses the clear span along the bar's own direction.
            if (!p.ContainsKey("kieu") || p["kieu"] != 1)
                return alongX ? lx : ly;
            return Math.Min(lx, ly);
        }

        static Res San(Dictionary<string, double> p)
        {
            // The detailed slab module and the cantilever variant (kieu=2) each bypass the rest of
            // this method.
            if (SlabShop.On(p)) return SlabShop.Compute(p);
            if (p.ContainsKey("kieu") && p["kieu"] == 2) return SanCX(p);
            double a = p["a"];
            double t = p["t"];
            double bd = p["bd"];
            // The clear spans are the gridline spans minus one beam width, that is, half a beam at
            // each end.
            double lx = p["Lx"] - bd;
            double ly = p["Ly"] - bd;
            // leg is the vertical leg of top-layer U bars: the slab depth less cover top and
            // bottom.
            double leg = t - 2 * a;
            bool oneWay = p.ContainsKey("kieu") && p["kieu"] == 1;
            // For a one-way slab the short direction carries the main bars and the long direction
            // carries the distribution bars. The names reflect which one is X.
            bool xShort = lx <= ly;
            string nameX = oneWay
                ? (xShort ? "Thép chịu lực phương X (phương ngắn)" : "Thép phân bố phương X (phương dài)")
                : "Thép dưới phương X";
            string nameY = oneWay
                ? (xShort ? "Thép phân bố phương Y (phương dài)" : "Thép chịu lực phương Y (phương ngắn)")
                : "Thép dưới phương Y";
            var res = new Res { H = t };
            // Bottom bars span the clear length plus an anchor into each beam. The bars along X
            // are counted across the Y span, and the reverse for Y.
            res.Bars.Add(B("x", "1", nameX, p["d1"], "I", new[] { lx + 2 * SlabAnchor(p, p["d1"]) }, Cnt(ly, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            res.Bars.Add(B("y", "2", nameY, p["d2"], "I", new[] { ly + 2 * SlabAnchor(p, p["d2"]) }, Cnt(lx, p["s2"]), "Ø" + I(p["d2"]) + "a" + I(p["s2"])));
            // A two-layer mesh gets continuous top U bars across the full span plus beam and
            // returns early, so no support cap bars are added.
            if (TwoLayer(p))
            {
                res.Bars.Add(B("tx", "3", "Thép lớp trên phương X (lưới 2 lớp)", p["d3"], "Un", new[] { leg, p["Lx"] + bd - 2 * a, leg }, Cnt(ly, p["s3"]), "Ø" + I(p["d3"]) + "a" + I(p["s3"])));
                res.Bars.Add(B("ty", "4", "Thép lớp trên phương Y (lưới 2 lớp)", p["d4"], "Un", new[] { leg, p["Ly"] + bd - 2 * a, leg }, Cnt(lx, p["s4"]), "Ø" + I(p["d4"]) + "a" + I(p["s4"])));
                res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn (thông thủy giữa các dầm)", Dims = new double?[] { mm(lx), mm(ly), mm(t) } });
                res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn", Dims = new double?[] { mm(lx), mm(ly), null } });
                return Calc.Done(res);
            }
            double capX = CapLen(p, CapBase(p, true));
            double capY = CapLen(p, CapBase(p, false));
            // Cap bars are counted on both opposite supports, hence the factor 2.
            res.Bars.Add(B("mx", "3", "Thép mũ gối trục dọc (vuông góc cạnh Ly)", p["dm"], "Un", new[] { leg, capX, leg }, 2 * Cnt(ly, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            res.Bars.Add(B("my", "4", "Thép mũ gối trục ngang (vuông góc cạnh Lx)", p["dm"], "Un", new[] { leg, capY, leg }, 2 * Cnt(lx, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            // Distribution bars under each cap cover the cap length outside the beam. Example:
            // capX=1100, bd−a=200, sp=250 gives floor(900/250)+1 = 4, at least 2, and then doubled
            // for the two supports.
            int distX = Math.Max(2, (int)Math.Floor((capX - (bd - a)) / p["sp"]) + 1);
            int distY = Math.Max(2, (int)Math.Floor((capY - (bd - a)) / p["sp"]) + 1);
            res.Bars.Add(B("px", "5", "Thép phân bố dưới mũ cạnh Ly", p["dp"], "I", new[] { ly }, 2 * distX, "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Bars.Add(B("py", "6", "Thép phân bố dưới mũ cạnh Lx", p["dp"], "I", new[] { lx }, 2 * distY, "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn (thông thủy giữa các dầm)", Dims = new double?[] { mm(lx), mm(ly), mm(t) } });
            res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn", Dims = new double?[] { mm(lx), mm(ly), null } });
            return Calc.Done(res);
        }

        static Res SanCX(Dictionary<string, double> p)
        {
            double a = p["a"];
            double t = p["t"];
            double bd = p["bd"];
            // Lx is taken whole here as the outward length. reach is the length beyond the beam
            // face, half a beam width inside the gridline.
            double lx = p["Lx"];
            double ly = p["Ly"];
            double reach = lx - bd / 2;
            // The anchorage into the inner slab is the larger of "neo" and half the beam width.
            double anchor = Math.Max(p["neo"], bd / 2);
            double leg = t - 2 * a;
            var res = new Res { H = t };
            // The main top L bar runs from the anchor across the beam and out to cover at the tip,
            // with a downturned leg.
            res.Bars.Add(B("x", "1", "Thép chịu lực lớp trên (neo vào sàn trong)", p["d1"], "L", new[] { anchor + lx - a, leg }, Cnt(ly - 2 * a, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            res.Bars.Add(B("y", "2", "Thép phân bố lớp trên", p["d2"], "I", new[] { ly - 2 * a }, Cnt(anchor + lx - a, p["s2"]), "Ø" + I(p["d2"]) + "a" + I(p["s2"])));
            res.Bars.Add(B("bx", "3", "Thép cấu tạo lớp dưới phương vươn", p["dp"], "I", new[] { reach + bd / 2 - a }, Cnt(ly - 2 * a, p["sp"]), "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Bars.Add(B("by", "4", "Thép cấu tạo lớp dưới dọc gối", p["dp"], "I", new[] { ly - 2 * a }, Cnt(reach - a, p["sp"]), "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn công xôn (từ mép dầm)", Dims = new double?[] { mm(reach), mm(ly), mm(t) } });
            res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn công xôn", Dims = new double?[] { mm(reach), mm(ly), null } });
            // The edge form V is a direct area in m²: the front edge plus two ends, times the
            // thickness.
            res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn mép sàn công xôn (mép ngoài + 2 đầu)", V = (ly + 2 * reach) * t / 1e6 });
            return Calc.Done(res);
        }

        /// <summary>Vị trí thép đứng thân vách (bỏ hai đầu khi có cấu kiện biên)</summary>
        public static List<double> WallVerts(Dictionary<string, double> p)
        {
            double L = p["L"];
            double a = p["a"];
            // With boundary elements, vertical web bars start at the inner edge of each boundary
            // zone. Without them, they start at cover plus a horizontal bar plus half a vertical
            // bar from each end. The layout is symmetric about the wall centre.
            double x0 = p["bien"] > 0 ? -L / 2 + p["lb"] : -L / 2 + a + p["dn"] + p["dv"] / 2;
            double x1 = -x0;
            int n = Math.Max(2, Cnt(x1 - x0, p["sv"]));
            var xs = Calc.Range(x0, x1, n).ToList();
            // The first and last positions fall on the boundary zone edges and are dropped, so
            // they are not counted twice with the boundary element bars.
            if (p["bien"] > 0)
            {
                xs.RemoveAt(0);
                xs.RemoveAt(xs.Count - 1);
            }
            return xs;
        }

        static Res Vach(Dictionary<string, double> p)
        {
            if (WallShop.On(p)) return WallShop.Compute(p);
            double a = p["a"];
            double L = p["L"];
            double t = p["t"];
            double H = p["H"];
            double hd = p["hd"];
            double clear = H - hd;
            var res = new Res { H = H };
            int nVert = WallVerts(p).Count;
            // The vertical web bars are counted per layer from WallVerts and doubled for two
            // faces. Each one is the storey height plus one lap length.
            res.Bars.Add(B("v", "1", "Thép đứng thân vách (2 lớp)", p["dv"], "I", new[] { H + Lap(p["dv"]) }, 2 * nVert, "Ø" + I(p["dv"]) + "a" + I(p["sv"])));
            // The U leg is the wall thickness less both covers and one horizontal bar diameter.
            double leg = t - 2 * a - p["dn"];
            // The horizontal U bars are counted over H−100 and doubled for the two layers.
            res.Bars.Add(B("n", "2", "Thép ngang vách (2 lớp)", p["dn"], "U", new[] { leg, L - 2 * a, leg }, 2 * Cnt(H - 100, p["sn"]), "Ø" + I(p["dn"]) + "a" + I(p["sn"])));
            if (p["bien"] > 0)
            {
                // At least 4 longitudinal bars are used per boundary element, and there are two
                // elements.
                int nb = Math.Max(4, (int)p["nbN"]);
                res.Bars.Add(B("b", "3", "Thép dọc cấu kiện biên", p["db"], "I", new[] { H + Lap(p["db"]) }, 2 * nb, I(nb) + "Ø" + I(p["db"])));
                res.Bars.Add(B("bd", "A", "Đai cấu kiện biên", p["dbd"], "O", new[] { p["lb"] - a, t - 2 * a }, 2 * Cnt(H - 100, p["sbd"]), "Ø" + I(p["dbd"]) + "a" + I(p["sbd"])));
            }
            double hook = Math.Max(75.0, 6 * p["dc"]);
            // The C-hooks form a grid: positions along the web length times positions up the
            // height, both at spacing ac. The web length excludes the boundary zones when they are
            // present and is floored at zero.
            int nHooks = Cnt(Math.Max(0.0, p["bien"] > 0 ? L - 2 * p["lb"] : L - 2 * a), p["ac"]) * Cnt(H - 100, p["ac"]);
            // The hook mark is B when boundary ties already use A.
            res.Bars.Add(B("c", p["bien"] > 0 ? "B" : "A", "Thép móc (đai C) giữ hai lớp", p["dc"], "I", new[] { t - 2 * a + 2 * hook }, nHooks, "Ø" + I(p["dc"]) + "a" + I(p["ac"])));
            res.Parts.Add(new Part { Code = "BTV", Name = "Bê tông vách " + I(L) + "x" + I(t) + " (chân vách → đáy dầm)", Dims = new double?[] { mm(L), mm(t), mm(clear) } });
            // The wall form perimeter counts both faces and both ends, over the clear height below
            // the beam.
            res.Parts.Add(new Part { Code = "VKV", Name = "Ván khuôn vách (2 mặt + 2 đầu)", Dims = new double?[] { mm(2 * (L + t)), null, mm(clear) } });
            return Calc.Done(res);
        }

        static Res LanhTo(Dictionary<string, double> p)
        {
            double a = p["a"];
            // The lintel length is the opening plus bearing g at each side.
            double len = p["L"] + 2 * p["g"];
            double b = p["b"];
            double h = p["h"];
            var res = new Res { H = h };
            res.Bars.Add(B("1", "1", "Thép dưới lanh tô", p["d1"], "I", new[] { len - 2 * a }, p["n1"], I(p["n1"]) + "Ø" + I(p["d1"])));
            res.Bars.Add(B("2", "2", "Thép trên lanh tô", p["d2"], "I", new[] { len - 2 * a }, p["n2"], I(p["n2"]) + "Ø" + I(p["d2"])));
            // A positive "dmoc" switches the ties from closed O hoops to single-leg S hooks across
            // the width.
            if (p.ContainsKey("dmoc") && p["dmoc"] > 0)
                res.Bars.Add(B("st", "A", "Đai móc lanh tô (1 nhánh)", p["dd"], "S", new[] { b - 2 * a }, Cnt(len - 2 * a - 100, p["sd"]), "Ø" + I(p["dd"]) + "a" + I(p["sd"])));
            else
                res.Bars.Add(B("st", "A", "Đai lanh tô", p["dd"], "O", new[] { b - 2 * a, h - 2 * a }, Cnt(len - 2 * a - 100, p["sd"]), "Ø" + I(p["dd"]) + "a" + I(p["sd"])));
            res.Parts.Add(new Part { Code = "BTLT", Name = "Bê tông lanh tô " + I(b) + "x" + I(h), Dims = new double?[] { mm(len), mm(b), mm(h) } });
            res.Parts.Add(new Part { Code = "VKLT", Name = "Ván khuôn thành lanh tô (2 bên)", Dims = new double?[] { mm(2 * len), null, mm(h) } });
            // The soffit form is needed only under the opening, because the bearing ends rest on
            // masonry.
            res.Parts.Add(new Part { Code = "VKLT", Name = "Ván khuôn đáy lanh tô (phần ô cửa)", Dims = new double?[] { mm(p["L"]), mm(b), null } });
            return Calc.Done(res);
        }

        static Res OVang(Dictionary<string, double> p)
        {
            // The two specialised canopy modules are tried in order; the first one that is enabled
            // handles the whole element.
            if (VomDoc.On(p)) return VomDoc.Compute(p);
            if (OvDoc.On(p)) return OvDoc.Compute(p);
            double a = p["a"];
            double L = p["L"];
            double B0 = p["B"];
            double t1 = p["t1"];
            double t2 = p["t2"];
            var res = new Res { H = t1 };
            // The main bar runs the anchor length plus the projection to cover at the tip. Its
            // downturn leg is the tip thickness less both covers, and is never negative.
            double main = p["neo"] + B0 - a;
            double leg = Math.Max(0.0, t2 - 2 * a);
            res.Bars.Add(B("1", "1", "Thép chịu lực lớp trên (neo vào dầm)", p["d1"], "L", new[] { main, leg }, Cnt(L - 2 * a, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            // The distribution bar count gets one extra bar over the count across the projection.
            res.Bars.Add(B("2", "2", "Thép phân bố", p["d2"], "I", new[] { L - 2 * a }, Cnt(B0 - a, p["s2"]) + 1, "Ø" + I(p["d2"]) + "a" + I(p["s2"])));
            // The concrete is a tapered slab: L·B times the mean of root and tip thickness.
            // Example: L=1200, B=600, t1=100, t2=60 gives 57,600,000 mm³ = 0.0576 m³.
            double vol = L * B0 * (t1 + t2) / 2;
            res.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông ô văng " + I(L) + "x" + I(B0) + " (dày " + I(t1) + "→" + I(t2) + ")", V = vol / 1e9 });
            if (p["go"] > 0)
                res.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông gờ ô văng", Dims = new double?[] { mm(L), mm(p["bg"]), mm(p["hg"]) } });
            // Formwork area is the soffit L·B, the front edge L·t2, and two trapezoidal ends whose
            // areas sum to B·(t1+t2).
            double form = L * B0 + L * t2 + B0 * (t1 + t2);
            if (p["go"] > 0)
                form += L * p["hg"] * 2 + 2 * p["bg"] * p["hg"];
            res.Parts.Add(new Part { Code = "VKOV", Name = "Ván khuôn ô văng (đáy, mép, hai đầu" + (p["go"] > 0 ? ", gờ" : "") + ")", V = form / 1e6 });
            return Calc.Done(res);
        }

        /// <summary>Hình học vế thang: số bậc, chiều dài bằng, chiều cao, chiều dài nghiêng, góc nghiêng</summary>
        public static void StairGeo(Dictionary<string, double> p, out int nb, out double Lb, out double Hv, out double Li, out double ang)
        {
            nb = Math.Max(2, (int)p["nb"]);
            // The run uses nb−1 treads. The vertical height Hv counts all nb risers, but the slope
            // uses only nb−1 risers. Example: nb=10, bb=270, hb=160 gives Lb=2430, Hv=1600,
            // rise=1440, Li≈2824.6 and an angle of atan2(1440, 2430).
            Lb = (nb - 1) * p["bb"];
            Hv = nb * p["hb"];
            double rise = (nb - 1) * p["hb"];
            Li = Math.Sqrt(Lb * Lb + rise * rise);
            ang = Math.Atan2(rise, Lb);
        }

        /// <summary>Thông số vế 2 của thang hai vế (không có chiếu nghỉ)</summary>
        public static Dictionary<string, double> Flight2(Dictionary<string, double> p)
        {
            var q = new Dictionary<string, double>(p);
            // The second flight may have its own step count. It has no landing of its own (Lcn=0),
            // and kieu=0 makes Flight treat it as a single flight of width B.
            if (p["nb2"] > 1) q["nb"] = p["nb2"];
            q["Lcn"] = 0;
            q["kieu"] = 0;
            return q;
        }

        static Res Thang(Dictionary<string, double> p)
        {
            if (StairShop.On(p)) return StairShop.Compute(p);
            var res = Flight(p, 0, "");
            if (p.ContainsKey("kieu") && p["kieu"] == 1)
            {
                // Flight-2 marks are offset by 4, giving 5–8. The landing bar is fixed at 9, and
                // sorting by numeric mark interleaves them in order. Non-numeric marks sort last
                // as 99.
                var second = Flight(Flight2(p), 4, " (vế 2)");
                res.Bars.AddRange(second.Bars);
                res.Parts.AddRange(second.Parts);
                res.Bars = res.Bars.OrderBy(x => int.TryParse(x.Mark, out var m) ? m : 99).ToList();
            }
            return Calc.Done(res);
        }

        static Res Flight(Dictionary<string, double> p, int off, string tag)
        {
            double a = p["a"];
            double b = p["B"];
            double t = p["t"];
            double lcn = p["Lcn"];
            StairGeo(p, out var nb, out _, out var hv, out var li, out _);
            var res = new Res { H = hv };
            // The anchor is 30·d1, but at least 300 mm.
            double anchor = Math.Max(300.0, 30 * p["d1"]);
            // For a two-flight stair the landing spans both flights plus the gap between them
            // (2B+khe). Otherwise it is just one flight wide.
            double landW = p.ContainsKey("kieu") && p["kieu"] == 1 ? 2 * b + p["khe"] : b;
            // mk shifts numeric keys and marks by the offset so both flights can share one
            // schedule.
            Func<string, string> mk = k => (int.Parse(k) + off).ToString();
            res.Bars.Add(B(mk("1"), mk("1"), "Thép chịu lực lớp dưới dọc vế" + tag + (lcn > 0 ? " + chiếu nghỉ" : ""), p["d1"], "I", new[] { li + lcn + anchor }, Cnt(b - 2 * a, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            double leg = t - 2 * a;
            // The cap length is kM times the sloped length, rounded to 10 mm with Math.Round.
            double cap = Math.Round(p["kM"] * li / 10) * 10;
            res.Bars.Add(B(mk("2"), mk("2"), "Thép mũ chân vế" + tag, p["dm"], "L", new[] { cap + anchor, leg }, Cnt(b - 2 * a, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            // The head-end cap continues across the landing when there is one; otherwise it ends
            // with a normal anchor.
            res.Bars.Add(B(mk("3"), mk("3"), "Thép mũ đầu vế" + tag + (lcn > 0 ? " (qua chiếu nghỉ)" : ""), p["dm"], "L", new[] { cap + (lcn > 0 ? lcn : anchor), leg }, Cnt(b - 2 * a, p["sm"]), "Ø" + I(p["dm"]) + "a" + I(p["sm"])));
            res.Bars.Add(B(mk("4"), mk("4"), "Thép phân bố" + tag, p["dp"], "I", new[] { b - 2 * a }, Cnt(li + lcn, p["sp"]), "Ø" + I(p["dp"]) + "a" + I(p["sp"])));
            // Only the landing strip between the two flights needs its own bars. It is counted
            // across landW−b and doubled for top and bottom layers.
            if (lcn > 0 && landW > b)
                res.Bars.Add(B("9", "9", "Thép chiếu nghỉ phần giữa hai vế (hai lớp)", p["d1"], "I", new[] { lcn - 2 * a }, 2 * Cnt(landW - b, p["s1"]), "Ø" + I(p["d1"]) + "a" + I(p["s1"])));
            res.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản vế thang" + tag + " (dài nghiêng " + I(li) + ")", Dims = new double?[] { mm(li), mm(b), mm(t) } });
            // Steps are treated as nb−1 triangular prisms of ½·hb·bb·B.
            res.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bậc thang" + tag + " (" + (nb - 1) + " bậc tam giác)", V = (nb - 1) * 0.5 * p["hb"] * p["bb"] * b / 1e9 });
            if (lcn > 0)
                res.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản chiếu nghỉ", Dims = new double?[] { mm(lcn), mm(landW), mm(t) } });
            res.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy bản vế" + tag + (lcn > 0 ? " + chiếu nghỉ" : ""), V = (li * b + lcn * landW) / 1e6 });
            res.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn cổ bậc" + tag, Dims = new double?[] { mm((nb - 1) * p["hb"]), mm(b), null } });
            // Each side form covers the sloped slab edge, the triangular step profiles and the
            // landing edge. The factor 2 is for both sides.
            res.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn thành bên" + tag + " (2 bên)", V = 2 * (li * t + (nb - 1) * 0.5 * p["hb"] * p["bb"] + lcn * t) / 1e6 });
            return res;
        }

        /// <summary>Hình học bể: kích thước ngoài, các ngăn, lỗ thăm, cao độ các lớp thép</summary>
        public static TankG Tank(Dictionary<string, double> p)
        {
            var g = new TankG
            {
                a = p["a"], L = p["L"], B = p["B"], H = p["H"],
                tw = p["tw"], tb = p["tb"], tc = p["tc"], ext = p["ext"], tv = p["tv"],
                Rc = p["kieu"] == 0,
                Top = Val(p, "nt", 0.0) > 0,
                Nv = Math.Max(0, Math.Min(2, (int)Val(p, "nv", 0.0))),
                d1 = p["d1"], d2 = p["d2"], d3 = p["d3"], d4 = p["d4"], d5 = p["d5"], d6 = p["d6"], dg = p["dg"]
            };
            // Outer plan size is the inner size plus two walls. The base adds the projection ext
            // on each side.
            g.Lo = g.L + 2 * g.tw;
            g.Bo = g.B + 2 * g.tw;
            g.Lb = g.Lo + 2 * g.ext;
            g.Bb = g.Bo + 2 * g.ext;
            if (g.Nv >= 1) g.Cells.Add(p["L1"]);
            if (g.Nv >= 2) g.Cells.Add(p["L2"]);
            // The last compartment takes whatever length remains after L1, L2 and the partitions.
            // Example: L=3000, Nv=1, L1=1800, tv=150 gives cells [1800, 1050] and X0 [0, 1950].
            g.Cells.Add(g.L - g.Cells.Sum() - g.Nv * g.tv);
            double x = 0;
            foreach (var cell in g.Cells)
            {
                g.X0.Add(x);
                x += cell + g.tv;
            }
            // The manhole is clipped to 200 less than the narrowest of the smallest cell and the
            // tank width. Anything under 300 drops it, as M=0. Example: B=1200, mh=600 gives
            // min(1050, 1200)−200 = 850, so M=600.
            g.M = p["mh"] <= 0 ? 0 : Math.Min(p["mh"], Math.Min(g.Cells.Min(), g.B) - 200);
            if (g.M < 300) g.M = 0;
            g.lf = Tcvn.AnchorBent(g.d3, null);
            g.lg = Tcvn.Anchor(g.dg, true, null);
            double a = g.a;
            // eV and eH are the offsets from the wall faces to the vertical and horizontal bar
            // centres.
            g.eV = a + g.d3 / 2;
            g.eH = a + g.d3 + g.d4 / 2;
            g.lt = g.lf;
            if (g.M > 0)
            {
                // gap is the smallest clearance from a manhole to the end walls (first and last
                // cell centres) or to the side walls. With the cells above: min(900−300,
                // 3000−2475−300, 300) = 225.
                double gap = Math.Min(Math.Min(g.Hx(0) - g.M / 2, g.L - g.Hx(g.Cells.Count - 1) - g.M / 2), (g.B - g.M) / 2);
                // The outer vertical bar's top leg is shortened to fit the clearance to the
                // manhole edge and rounded down to 10 mm. Example: tw=200, a=25, d3=12, eV=31
                // gives floor(369/10)·10 = 360, capped by lf.
                g.lt = Math.Max(0.0, Math.Min(g.lf, Math.Floor((gap + g.tw - g.eV - a) / 10) * 10));
            }
            // Elevation 0 is the top of the base slab and H is the underside of the cover. In each
            // mat the y-direction bars sit one bar diameter beyond the x-direction bars.
            g.yB1x = -g.tb + a + g.d1 / 2;
            g.yB1y = g.yB1x + g.d1;
            g.yB2x = -a - g.d2 / 2;
            g.yB2y = g.yB2x - g.d2;
            g.yC1x = g.H + a + g.d5 / 2;
            g.yC1y = g.yC1x + g.d5;
            g.yC2x = g.H + g.tc - a - g.d6 / 2;
            g.yC2y = g.yC2x - g.d6;
            // The outer wall verticals start on top of the lower base mat. The inner verticals sit
            // 1.5·d3 higher so the two sets clear each other.
            g.yFo = g.yB1y + g.d1 / 2 + g.d3 / 2;
            g.yFi = g.yFo + 1.5 * g.d3;
            g.yTop = g.H + g.tc - a - g.d3 / 2;
            return g;
        }

        static int Perim(double x, double y, double s)
        {
            // Bars around a rectangle: two sides take the full count, and the other two drop their
            // two corner bars already counted. Example: counts 5 and 4 give 10 + 4 = 14.
            return 2 * Cnt(x, s) + 2 * Math.Max(0, Cnt(y, s) - 2);
        }

        static Res Be(Dictionary<string, double> p)
        {
            var g = Tank(p);
            double a = g.a;
            double leg = g.tb - 2 * a;
            var res = new Res { H = g.tb + g.H + g.tc };
            int counter = 0;
            // next numbers marks sequentially in the order bars are added, so optional bars shift
            // the marks of everything after them.
            Func<string> next = () => (++counter).ToString();
            Func<double, double, string> lab = (d, s) => "Ø" + I(d) + "a" + I(s);
            // Base bars are U-shaped with legs equal to the slab depth less both covers. Lower
            // mats use U and upper mats use Un.
            res.Bars.Add(B("1x", next(), "Thép đáy lớp dưới phương dài", g.d1, "U", new[] { leg, g.Lb - 2 * a, leg }, Cnt(g.Bb - 2 * a, p["s1"]), lab(g.d1, p["s1"])));
            res.Bars.Add(B("1y", next(), "Thép đáy lớp dưới phương ngắn", g.d1, "U", new[] { leg, g.Bb - 2 * a, leg }, Cnt(g.Lb - 2 * a, p["s1"]), lab(g.d1, p["s1"])));
            res.Bars.Add(B("2x", next(), "Thép đáy lớp trên phương dài", g.d2, "Un", new[] { leg, g.Lb - 2 * a, leg }, Cnt(g.Bb - 2 * a, p["s2"]), lab(g.d2, p["s2"])));
            res.Bars.Add(B("2y", next(), "Thép đáy lớp trên phương ngắn", g.d2, "Un", new[] { leg, g.Bb - 2 * a, leg }, Cnt(g.Lb - 2 * a, p["s2"]), lab(g.d2, p["s2"])));
            if (g.Rc)
            {
                double s3 = p["s3"];
                double s4 = p["s4"];
                double hOut = g.yTop - g.yFo;
                double hIn = g.yTop - g.yFi;
                int rings = Cnt(g.H - 100, s4);
                // Inner verticals are counted around each compartment separately, so partitions
                // receive bars on both faces.
                int nIn = g.Cells.Sum(c => Perim(c + 2 * g.eV, g.B + 2 * g.eV, s3));
                int nOut = Perim(g.Lo - 2 * g.eV, g.Bo - 2 * g.eV, s3);
                // When the manhole leaves room, outer verticals get a U shape with a top leg lt
                // into the cover; otherwise they are L bars.
                if (g.lt >= 1)
                    res.Bars.Add(B("vo", next(), "Thép đứng thành mặt ngoài", g.d3, "U", new[] { g.lf, hOut, g.lt }, nOut, lab(g.d3, s3)));
                else
                    res.Bars.Add(B("vo", next(), "Thép đứng thành mặt ngoài", g.d3, "L", new[] { hOut, g.lf }, nOut, lab(g.d3, s3)));
                res.Bars.Add(B("vi", next(), g.Nv > 0 ? "Thép đứng mặt trong thành, vách ngăn" : "Thép đứng thành mặt trong", g.d3, "L", new[] { hIn, g.lf }, nIn, lab(g.d3, s3)));
                res.Bars.Add(B("ho", next(), "Thép ngang thành mặt ngoài (vòng kín)", g.d4, "R", new[] { g.Lo - 2 * g.eH, g.Bo - 2 * g.eH }, rings, lab(g.d4, s4)));
                // Compartments with equal rounded lengths share one ring row. The row's count is
                // rings times the number of compartments, and its name lists the 1-based
                // compartment numbers.
                var groups = g.Cells.Select((c, i) => new { c = Math.Round(c), i }).GroupBy(z => z.c).ToList();
                foreach (var grp in groups)
                {
                    var idx = grp.Select(z => z.i).ToList();
                    string key = "hi" + idx[0];
                    string name = g.Cells.Count == 1
                        ? "Thép ngang thành mặt trong (vòng kín)"
                        : "Thép ngang mặt trong ngăn " + string.Join(", ", idx.Select(i => (i + 1).ToString())) + " (vòng kín)";
                    res.Bars.Add(B(key, next(), name, g.d4, "R", new[] { grp.Key + 2 * g.eH, g.B + 2 * g.eH }, rings * idx.Count, lab(g.d4, s4)));
                }
            }
            // The cover's lower mat is always present. The upper mat is added only when Top is
            // set.
            res.Bars.Add(B("cx", next(), "Thép nắp lớp dưới phương dài", g.d5, "I", new[] { g.Lo - 2 * a }, Cnt(g.Bo - 2 * a, p["s5"]), lab(g.d5, p["s5"])));
            res.Bars.Add(B("cy", next(), "Thép nắp lớp dưới phương ngắn", g.d5, "I", new[] { g.Bo - 2 * a }, Cnt(g.Lo - 2 * a, p["s5"]), lab(g.d5, p["s5"])));
            if (g.Top)
            {
                res.Bars.Add(B("tx", next(), "Thép nắp lớp trên phương dài", g.d6, "I", new[] { g.Lo - 2 * a }, Cnt(g.Bo - 2 * a, p["s6"]), lab(g.d6, p["s6"])));
                res.Bars.Add(B("ty", next(), "Thép nắp lớp trên phương ngắn", g.d6, "I", new[] { g.Bo - 2 * a }, Cnt(g.Lo - 2 * a, p["s6"]), lab(g.d6, p["s6"])));
            }
            int holes = g.M > 0 ? g.Cells.Count : 0;
            int ng = Math.Max(1, (int)p["ng"]);
            // Each manhole gets 4 sides × ng trimmer bars, each extended by the anchorage lg past
            // both corners.
            if (holes > 0)
                res.Bars.Add(B("g", next(), "Thép gia cường quanh lỗ thăm " + I(g.M) + "x" + I(g.M), g.dg, "I", new[] { g.M + 2 * g.lg }, 4 * ng * holes, I(ng) + "Ø" + I(g.dg)));

            // The blinding layer is 100 mm larger on every side, hence +200 on each plan
            // dimension.
            res.Parts.Add(new Part { Code = "BTLB", Name = "Bê tông lót đáy bể (rộng hơn đáy 100 mỗi phía)", Dims = new double?[] { mm(g.Lb + 200), mm(g.Bb + 200), mm(p["tl"]) } });
            res.Parts.Add(new Part { Code = "BTBD", Name = "Bê tông đáy bể " + I(g.Lb) + "x" + I(g.Bb), Dims = new double?[] { mm(g.Lb), mm(g.Bb), mm(g.tb) } });
            if (g.Rc)
            {
                // Long walls use the outer length and short walls the inner width B, so corner
                // concrete is counted once.
                res.Parts.Add(new Part { Code = "BTBT", Name = "Bê tông thành bể dọc (2 thành)", Dims = new double?[] { mm(2 * g.Lo), mm(g.tw), mm(g.H) } });
                res.Parts.Add(new Part { Code = "BTBT", Name = "Bê tông thành bể ngang (2 thành)", Dims = new double?[] { mm(2 * g.B), mm(g.tw), mm(g.H) } });
                if (g.Nv > 0)
                    res.Parts.Add(new Part { Code = "BTBT", Name = "Bê tông vách ngăn (" + g.Nv + " vách)", Dims = new double?[] { mm(g.Nv * g.B), mm(g.tv), mm(g.H) } });
            }
            res.Parts.Add(new Part { Code = "BTBN", Name = "Bê tông nắp bể " + I(g.Lo) + "x" + I(g.Bo), Dims = new double?[] { mm(g.Lo), mm(g.Bo), mm(g.tc) } });
            if (holes > 0)
                res.Parts.Add(new Part { Code = "BTBN", Name = "Trừ lỗ thăm (" + holes + " lỗ " + I(g.M) + "x" + I(g.M) + ")", V = -holes * g.M * g.M * g.tc / 1e9 });
            double holeArea = holes * g.M * g.M;
            double holeSides = holes * 4 * g.M * g.tc;
            res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn thành đáy bể", Dims = new double?[] { mm(2 * (g.Lb + g.Bb)), null, mm(g.tb) } });
            if (g.Rc)
            {
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn thành bể mặt ngoài (lên hết nắp)", Dims = new double?[] { mm(2 * (g.Lo + g.Bo)), null, mm(g.H + g.tc) } });
                // The inner compartment formwork is each cell's perimeter times the wall height,
                // which includes both faces of every partition.
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn mặt trong các ngăn (thành + vách ngăn)", V = g.Cells.Sum(c => 2 * (c + g.B)) * g.H / 1e6 });
                // The cover soffit inside the tank excludes the manhole openings and adds the
                // manhole side forms.
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn đáy nắp trong lòng bể" + (holes > 0 ? " (trừ lỗ thăm) + thành lỗ" : ""), V = (g.Cells.Sum(c => c * g.B) - holeArea + holeSides) / 1e6 });
            }
            else
            {
                // A masonry tank (Rc false) forms the whole cover soffit plus its outer edges,
                // with the same manhole adjustments.
                res.Parts.Add(new Part { Code = "VKB", Name = "Ván khuôn nắp bể (đáy + mép" + (holes > 0 ? ", trừ lỗ thăm, thành lỗ" : "") + ")", V = (g.Lo * g.Bo + 2 * (g.Lo + g.Bo) * g.tc - holeArea + holeSides) / 1e6 });
            }
            return Calc.Done(res);
        }

        /// <summary>Các mục dự toán bê tông, ván khuôn của nhóm cấu kiện thân</summary>
        public static IEnumerable<QSec> Sections()
        {
            // The main concrete grade is read once and reused in every concrete title except
            // blinding, which uses its own grade.
            string grade = Ctx.GS("btThan");
            return new[]
            {
                new QSec { Code = "BTCO", Title = "BÊ TÔNG CỘT " + grade, Unit = "m³" },
                new QSec { Code = "VKCO", Title = "VÁN KHUÔN CỘT", Unit = "m²" },
                new QSec { Code = "BTV", Title = "BÊ TÔNG VÁCH " + grade, Unit = "m³" },
                new QSec { Code = "VKV", Title = "VÁN KHUÔN VÁCH", Unit = "m²" },
                new QSec { Code = "BTS", Title = "BÊ TÔNG SÀN " + grade, Unit = "m³" },
                new QSec { Code = "VKS", Title = "VÁN KHUÔN SÀN", Unit = "m²" },
                new QSec { Code = "BTLT", Title = "BÊ TÔNG LANH TÔ " + grade, Unit = "m³" },
                new QSec { Code = "VKLT", Title = "VÁN KHUÔN LANH TÔ", Unit = "m²" },
                new QSec { Code = "BTOV", Title = "BÊ TÔNG Ô VĂNG " + grade, Unit = "m³" },
                new QSec { Code = "VKOV", Title = "VÁN KHUÔN Ô VĂNG", Unit = "m²" },
                new QSec { Code = "BTT", Title = "BÊ TÔNG THANG BỘ " + grade, Unit = "m³" },
                new QSec { Code = "VKT", Title = "VÁN KHUÔN THANG BỘ", Unit = "m²" },
                new QSec { Code = "BTLB", Title = "BÊ TÔNG LÓT ĐÁY BỂ " + Ctx.GS("btLot"), Unit = "m³" },
                new QSec { Code = "BTBD", Title = "BÊ TÔNG ĐÁY BỂ " + grade, Unit = "m³" },
                new QSec { Code = "BTBT", Title = "BÊ TÔNG THÀNH, VÁCH NGĂN BỂ " + grade, Unit = "m³" },
                new QSec { Code = "BTBN", Title = "BÊ TÔNG NẮP BỂ " + grade, Unit = "m³" },
                new QSec { Code = "VKB", Title = "VÁN KHUÔN BỂ NƯỚC, BỂ PHỐT", Unit = "m²" }
            };
        }

        public static string SteelGroup(string type)
        {
            switch (type)
            {
                case "cot": return "COT";
                case "san": return "SAN";
                case "vach": return "VACH";
                case "lanhto": return "LT";
                case "ovang": return "OV";
                case "thang": return "THANG";
                case "be": return "BE";
                // Any unlisted type, including unknown ones, maps to the MONG group.
                default: return "MONG";
            }
        }

        /// <summary>Cảnh báo cấu tạo theo từng loại cấu kiện</summary>
        public static List<string> Warnings(Mong it)
        {
            var p = it.P;
            var warn = new List<string>();
            // Canopies and tanks get the stricter cover minimum.
            double minCover = Tcvn.MinCover(it.Type == "ovang" || it.Type == "be", false);
            if (p.TryGetValue("a", out var cover))
            {
                string msg = Tcvn.CoverWarn(cover, minCover, "");
                // The replacement collapses a double space that appears in the message from
                // CoverWarn called with an empty suffix.
                if (msg != null) warn.Add(msg.Replace("bảo vệ  ", "bảo vệ "));
            }
            switch (it.Type)
            {
                case "cot":
                {
                    double dM = p["dM"];
                    double a = p["a"];
                    double dd = p["dd"];
                    int nB = (int)p["nB"];
                    int nH = (int)p["nH"];
                    // The clear gap between longitudinal bars is the face width less covers, ties
                    // and bars, divided by the number of gaps, which is at least 1. Example:
                    // b=300, a=25, dd=8, nB=3, dM=20 gives 174/2 = 87.
                    double gapB = (p["b"] - 2 * a - 2 * dd - nB * dM) / Math.Max(1, nB - 1);
                    double gapH = (p["h"] - 2 * a - 2 * dd - nH * dM) / Math.Max(1, nH - 1);
                    if (Math.Min(gapB, gapH) < Math.Max(25.0, dM))
                        warn.Add("Khe hở giữa các thanh thép dọc < max(25, Ø)");
                    if (Math.Max(gapB, gapH) > 400)
                        warn.Add("Khoảng cách thép dọc > 400: nên thêm thanh");
                    // && binds tighter than ||, so H1 is checked only when it is positive.
                    if (p["hd"] >= p["H"] || p["H1"] > 0 && p["hd"] >= p["H1"])
                        warn.Add("Chiều cao dầm lớn hơn chiều cao tầng");
                    if (p["s1"] > p["s2"])
                        warn.Add("Bước đai vùng đầu cột lớn hơn giữa cột");
                    if (p["dd"] < p["dM"] / 4)
                        warn.Add("Ø đai nhỏ hơn 1/4 Ø thép dọc");
                    break;
                }
                case "san":
                    if (p["t"] < 60)
                        warn.Add("Sàn dày < 60 mm");
                    if (Math.Max(p["Lx"], p["Ly"]) / Math.Max(1.0, p["t"]) > 45)
                        warn.Add("Nhịp / chiều dày sàn > 45: kiểm tra độ võng");
                    // For two-way slabs a plan ratio above 2 suggests the one-way type.
                    if (p["kieu"] == 0 && Math.Max(p["Lx"], p["Ly"]) > 2 * Math.Min(p["Lx"], p["Ly"]))
                        warn.Add("Ô sàn có Ly/Lx > 2: nên chọn kiểu Bản loại dầm (một phương)");
                    if (p["kieu"] == 2 && p["neo"] < p["Lx"])
                        warn.Add("Sàn công xôn: đoạn neo nên ≥ chiều vươn ra");
                    if (p["kieu"] == 2 && p["neo"] < Tcvn.Anchor(p["d1"], true, null))
                        warn.Add("Sàn công xôn: neo " + I(p["neo"]) + " < " + I(Tcvn.Anchor(p["d1"], true, null)) + " mm (neo chịu kéo TCVN 5574:2018)");
                    break;
                case "vach":
                    if (p["t"] < 150)
                        warn.Add("Vách dày < 150 mm");
                    if (p["bien"] > 0 && 2 * p["lb"] >= p["L"])
                        warn.Add("Hai vùng biên chồng nhau: giảm chiều dài vùng biên");
                    break;
                case "ovang":
                    if (p["t2"] > p["t1"])
                        warn.Add("Mép ngoài dày hơn chỗ ngàm");
                    if (p["neo"] < p["B"])
                        warn.Add("Đoạn neo nên ≥ chiều vươn ô văng");
                    if (p["neo"] < Tcvn.Anchor(p["d1"], true, null))
                        warn.Add("Neo " + I(p["neo"]) + " < " + I(Tcvn.Anchor(p["d1"], true, null)) + " mm (neo chịu kéo TCVN 5574:2018)");
                    break;
                case "be":
                {
                    // The tank geometry is rebuilt here so the warnings see the same clipped
                    // manhole and shortened legs as Be.
                    var g = Tank(p);
                    if (g.Cells.Any(c => c < 300))
                        warn.Add("Có ngăn lòng < 300 mm: sửa L1, L2 hoặc chiều dài bể");
                    if (p["mh"] > 0 && g.M <= 0)
                        warn.Add("Ngăn quá hẹp để đặt lỗ thăm: bỏ lỗ thăm");
                    else if (p["mh"] > 0 && g.M < p["mh"] - 0.5)
                        warn.Add("Lỗ thăm thu còn " + I(g.M) + " cho vừa ngăn hẹp nhất");
                    if (g.Rc && g.tw < 150)
                        warn.Add("Thành bể BTCT dày < 150 mm");
                    // The outer vertical's bend into the cover should be at least 15·d3 and not
                    // less than 200 mm, with 0.5 mm tolerance.
                    double minBend = Math.Max(15 * g.d3, 200.0);
                    if (g.Rc && g.M > 0 && g.lt < minBend - 0.5)
                        warn.Add("Lỗ thăm sát thành: đầu thép đứng ngoài bẻ vào nắp chỉ còn " + I(g.lt) + " < " + I(minBend) + " mm (thu nhỏ lỗ thăm hoặc tăng lòng ngăn)");
                    // A partition needs room for two covers, two bar sets and 30 mm.
                    if (g.Rc && g.Nv > 0 && g.tv < 2 * (g.a + g.d3 + g.d4) + 30)
                        warn.Add("Vách ngăn mỏng, không đủ đặt 2 lớp thép");
                    if (g.tb < 150)
                        warn.Add("Đáy bể dày < 150 mm");
                    if (g.tc < 80)
                        warn.Add("Nắp bể dày < 80 mm");
                    if (g.Rc && g.H / Math.Max(1.0, g.tw) > 12)
                        warn.Add("Thành cao / dày > 12: kiểm tra chịu áp lực đất, nước");
                    if (!g.Rc && g.tw < 200)
                        warn.Add("Tường gạch bể < 220: kiểm tra chịu áp lực đất, nước");
                    break;
                }
                case "thang":
                    // The detailed stair module supplies its own warnings. Otherwise only the step
                    // proportions are checked: 2h+b must lie in 560–660.
                    if (StairShop.On(p))
                    {
                        warn.AddRange(StairShop.Warn(p));
                    }
                    else
                    {
                        double step = 2 * p["hb"] + p["bb"];
                        if (step < 560 || step > 660)
                            warn.Add("2h + b = " + I(step) + " ngoài khoảng 600 ± 30 (bậc khó đi)");
                        if (p["hb"] > 190)
                            warn.Add("Bậc cao > 190 mm");
                    }
                    break;
            }
            return warn;
        }

        /// <summary>Một đoạn cột gồm các tầng liền nhau cùng chiều cao</summary>
        public class ColRun
        {
            /// <summary>
            /// From and To are inclusive 1-based floor numbers.
            /// </summary>
            public int From;
            public int To;
            public double H;
            /// <summary>
            /// Z0 is the elevation of the run's base above the first floor's base, in mm.
            /// </summary>
            public double Z0;
            public bool Top;

            /// <summary>
            /// Gives the number of floors in the run: 1 when From equals To.
            /// </summary>
            public int N => To - From + 1;

            /// <summary>
            /// The label shows a floor range only for multi-floor runs.
            /// </summary>
            public string Lab => N != 1 ? "tầng " + From + " ÷ " + To : "tầng " + From;
        }

        /// <summary>Hình học bể nước, bể phốt</summary>
        public class TankG
        {
            public double a;
            public double L;
            public double B;
            public double H;
            public double tw;
            public double tb;
            public double tc;
            public double ext;
            public double tv;
            /// <summary>
            /// Lo and Bo are the outer plan dimensions across the walls. Lb and Bb are the base
            /// slab dimensions including the projection.
            /// </summary>
            public double Lo;
            public double Bo;
            public double Lb;
            public double Bb;
            /// <summary>
            /// M is the manhole size after clipping, or 0 when there is none.
            /// </summary>
            public double M;
            public double lf;
            /// <summary>
            /// lt starts as the full bend length lf. Tank shortens it when a manhole is close to a
            /// wall.
            /// </summary>
            public double lt;
            public double lg;
            /// <summary>
            /// True for reinforced concrete walls, which get wall bars, wall concrete and inner
            /// formwork.
            /// </summary>
            public bool Rc;
            public bool Top;
            public int Nv;
            public double d1;
            public double d2;
            public double d3;
            public double d4;
            public double d5;
            public double d6;
            public double dg;
            public double yB1x;
            public double yB1y;
            public double yB2x;
            public double yB2y;
            public double yC1x;
            public double yC1y;
            public double yC2x;
            public double yC2y;
            public double yFo;
            public double yFi;
            public double yTop;
            public double eV;
            public double eH;

            /// <summary>Tâm ngăn thứ i theo phương dài</summary>
            public double Hx(int i) => X0[i] + Cells[i] / 2;

            /// <summary>
            /// Cells holds the clear compartment lengths along L, and X0 the matching start
            /// offsets. Both are filled by Tank in the same order, and Hx indexes them together.
            /// </summary>
            public List<double> Cells = new List<double>();
            public List<double> X0 = new List<double>();
        }
    }
}
