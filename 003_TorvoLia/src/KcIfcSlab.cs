/*
 * Builds the 3D concrete solids and reinforcement polylines of a slab element in two ways: Panel
 * works from a parametric panel (span, thickness, cover and a list of bars), and Build works from
 * plan data loaded through SlabShop. Both fill the Body and Bars lists of the KcElem they receive.
 * Run turns each bar into a polyline via KcIfc.Straight, and Legs then shortens its vertical end
 * hooks so they stop before the opposite mesh layer. Build also shifts bars apart when groups in
 * the same layer and direction overlap, and it derives a plan origin offset from the project's
 * axis grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Dựng mô hình KC (bê tông + thép) cho sàn: ô sàn theo tham số và sàn theo mặt bằng (SlabShop).
    /// </summary>
    public static class KcIfcSlab
    {
        static double[] P(double x, double y, double z) { return new double[] { x, y, z }; }
        /// <summary>
        /// Missing keys fall back to def instead of throwing, unlike the direct indexer reads used
        /// elsewhere in this class.
        /// </summary>
        static double V(Dictionary<string, double> p, string k, double def = 0.0)
        {
            double v; return p.TryGetValue(k, out v) ? v : def;
        }

        // Thanh song song X tại (y, D): đổi x↔y nếu chạy theo trục Y
        static double[][] Run(Bar b, bool alongX, double s0, double q, double z, int up, bool legLeft)
        {
            // Straight's output is treated as a bar running along X. For a Y-direction bar the
            // first two coordinates of every point are swapped, so q becomes the x position and
            // the run follows Y.
            var t = KcIfc.Straight(b, s0, q, z, up, legLeft);
            return alongX ? t : t.Select(k => P(k[1], k[0], k[2])).ToArray();
        }

        /// <summary>
        /// Yields n positions centred on zero with step s. For example, n=3 and s=200 give -200, 0
        /// and 200, while n=4 and s=100 give -150, -50, 50 and 150; n=0 yields nothing.
        /// </summary>
        static IEnumerable<double> Lane(int n, double s)
        { for (int k = 0; k < n; k++) yield return -(n - 1) * s / 2 + k * s; }

        /// <summary>Đầu thẳng đứng của thanh: cắt về giới hạn zLim — không cắm vào lớp thép kia.</summary>
        static double[][] Legs(double[][] l, int up, double zLim)
        {
            // Polylines with fewer than three points have no hook to trim and are returned as the
            // same array, not a copy.
            if (l.Length < 3) return l;
            // Each point is copied, so the caller's arrays (possibly shared by Straight) are never
            // changed.
            var l2 = l.Select(q => new[] { q[0], q[1], q[2] }).ToArray();
            foreach (int i in new[] { 0, l2.Length - 1 })
            {
                int j = i == 0 ? 1 : l2.Length - 2;
                // An end counts as a vertical leg only when it shares x and y, within 0.5, with
                // its neighbour.
                if (Math.Abs(l2[i][0] - l2[j][0]) < 0.5 && Math.Abs(l2[i][1] - l2[j][1]) < 0.5)
                {
                    // A downward leg (up<0) that reaches below zLim is raised to zLim, or to the
                    // neighbour's z if that is lower. For example, with zLim=-100, end z=-180 and
                    // neighbour z=-30, the end becomes -100.
                    if (up < 0 && l2[i][2] < zLim) l2[i][2] = Math.Min(zLim, l2[j][2]);
                    if (up > 0 && l2[i][2] > zLim) l2[i][2] = Math.Max(zLim, l2[j][2]);
                }
            }
            return l2;
        }

        public static void Panel(KcElem e, Dictionary<string, double> p, Res r)
        {
            // These keys are read with the indexer and throw if absent; the same holds for s1..s4,
            // sm, sp, dm and dp further down.
            double a = p["a"], t = p["t"], bd = p["bd"], Lx = p["Lx"], Ly = p["Ly"];
            double wx = Lx - bd, wy = Ly - bd;
            // A cantilever box starts at -Lx/2+bd/2 rather than at the clear edge used for other
            // panels.
            if (V(p, "kieu", 0) == 2) // công xôn: chỉ dựng bê tông
            {
                e.Body.Add(KcSolid.Box(-Lx / 2 + bd / 2, -Ly / 2, Lx / 2, Ly / 2, -t, 0));
                e.Notes.Add("sàn công xôn: chưa dựng thép 3D");
                return;
            }
            // The normal panel body spans the clear size (span minus bd), from -t up to 0.
            e.Body.Add(KcSolid.Box(-wx / 2, -wy / 2, wx / 2, wy / 2, -t, 0));

            Func<string, Bar> Get = k => r.Bars.FirstOrDefault(x => x.Key == k);
            // Bars that were not found, and sets that end up without lines, are both left out of
            // e.Bars.
            Action<Bar, string, string, IEnumerable<double[][]>> add = (b, role, where, lines) =>
            {
                if (b == null) return;
                var set = new KcBars { Bar = b, Role = role, Where = where };
                set.Lines.AddRange(lines);
                if (set.Lines.Count > 0) e.Bars.Add(set);
            };

            // ===== Thép chính (dưới) =====
            var ax = Get("x"); var ay = Get("y");
            // Bottom layers are stacked from the soffit. With t=120, a=20, X diameter 10 and Y
            // diameter 8: zx=-95, zy=-86 and the top of the bottom layer zBotTop=-82.
            double zx = -t + a + (ax != null ? ax.D : 0) / 2;
            double zy = -t + a + (ax != null ? ax.D : 0) + (ay != null ? ay.D : 0) / 2;
            double zBotTop = -t + a + (ax != null ? ax.D : 0) + (ay != null ? ay.D : 0); // mặt trên của lớp dưới
            // This is the underside of the top reinforcement: tx plus ty diameters for a two-layer
            // slab, otherwise two dm diameters. For example, a=20 and dm=8 give -36.
            double zTopBot = -a - (BodyCalc.TwoLayer(p) ? (Get("tx") != null ? Get("tx").D : 0) + (Get("ty") != null ? Get("ty").D : 0) : 2 * p["dm"]);

            // Bottom bars are centred on the panel by starting at minus half their developed
            // length. Their upward legs are clipped half a diameter below zTopBot.
            if (ax != null)
                add(ax, "MAIN", "lớp dưới phương X",
                    Lane(ax.N, p["s1"]).Select(q => Legs(Run(ax, true, -ax.Dims.Sum() / 2.0, q, zx, 1, false), 1, zTopBot - ax.D / 2)));
            if (ay != null)
                add(ay, "MAIN", "lớp dưới phương Y",
                    Lane(ay.N, p["s2"]).Select(q => Legs(Run(ay, false, -ay.Dims.Sum() / 2.0, q, zy, 1, false), 1, zTopBot - ay.D / 2)));

            if (BodyCalc.TwoLayer(p))
            {
                // ===== Sàn dày: thêm lớp trên cùng =====
                var atx = Get("tx"); var aty = Get("ty");
                // The top X layer sits just under the top cover and the Y layer directly beneath
                // it; their downward legs stop half a diameter above zBotTop.
                double z1 = -a - (atx != null ? atx.D : 0) / 2;
                double z2 = -a - (atx != null ? atx.D : 0) - (aty != null ? aty.D : 0) / 2;
                if (atx != null) add(atx, "MAIN", "lớp trên phương X",
                    Lane(atx.N, p["s3"]).Select(q => Legs(Run(atx, true, -atx.Dims[1] / 2.0, q, z1, -1, false), -1, zBotTop + atx.D / 2)));
                if (aty != null) add(aty, "MAIN", "lớp trên phương Y",
                    Lane(aty.N, p["s4"]).Select(q => Legs(Run(aty, false, -aty.Dims[1] / 2.0, q, z2, -1, false), -1, zBotTop + aty.D / 2)));
                // A two-layer slab gets no support caps or distribution bars.
                return;
            }

            // ===== Sàn thường: mũ gối + thép phân bố dưới mũ =====
            var mx = Get("mx"); var my = Get("my"); var px = Get("px"); var py = Get("py");
            double sm = p["sm"], sp = p["sp"], dmx = p["dm"], dp = p["dp"];
            // Caps for both edges use dm for their stacking depth, while distribution bars use dp
            // and sit under the corresponding cap layer.
            double zm1 = -a - dmx / 2;
            double zm2 = -a - dmx - dmx / 2;
            double zp1 = -a - dmx - dp / 2;
            double zp2 = -a - 2 * dmx - dp / 2;

            if (mx != null)
            {
                // Half of the cap bars start at the left support edge and the rest end at the
                // right one. With Lx=4000, bd=200, a=20 and w=900: x0=-2080 and x1=1180. With N=9,
                // four bars go left and five go right.
                double w = mx.Dims[1]; double x0 = -Lx / 2 - bd / 2 + a, x1 = Lx / 2 + bd / 2 - a - w; int half = mx.N / 2;
                add(mx, "MAIN", "mũ gối cạnh Ly",
                Lane(half, sm).Select(q => Run(mx, true, x0, q, zm1, -1, false))
                .Concat(Lane(mx.N - half, sm).Select(q => Run(mx, true, x1, q, zm1, -1, false)))
                .Select(l => Legs(l, -1, zBotTop + mx.D / 2)));
            }
            if (my != null)
            {
                double w = my.Dims[1]; double y0 = -Ly / 2 - bd / 2 + a, y1 = Ly / 2 + bd / 2 - a - w; int half = my.N / 2;
                add(my, "MAIN", "mũ gối cạnh Lx",
                Lane(half, sm).Select(q => Run(my, false, y0, q, zm2, -1, false))
                .Concat(Lane(my.N - half, sm).Select(q => Run(my, false, y1, q, zm2, -1, false)))
                .Select(l => Legs(l, -1, zBotTop + my.D / 2)));
            }
            if (px != null)
            {
                // phân bố: nửa số thanh xếp từ mép trái, nửa còn lại từ mép phải
                int n1 = px.N / 2;
                var xs = new List<double>();
                // Distribution bars run along Y and are placed 50 in from each clear edge,
                // stepping inward by sp. For example, wx=3800, sp=250 and N=6 give -1850, -1600,
                // -1350 and 1850, 1600, 1350.
                for (int k = 0; k < n1; k++) xs.Add(-wx / 2 + 50 + k * sp);
                for (int k = 0; k < px.N - n1; k++) xs.Add(wx / 2 - 50 - k * sp);
                add(px, "MAIN", "phân bố dưới mũ cạnh Ly",
                xs.Select(x => Run(px, false, -px.Dims.Sum() / 2.0, x, zp1, -1, false)));
            }
            if (py != null)
            {
                int n1 = py.N / 2;
                var ys = new List<double>();
                for (int k = 0; k < n1; k++) ys.Add(-wy / 2 + 50 + k * sp);
                for (int k = 0; k < py.N - n1; k++) ys.Add(wy / 2 - 50 - k * sp);
                add(py, "MAIN", "phân bố dưới mũ cạnh Lx",
                ys.Select(y => Run(py, true, -py.Dims.Sum() / 2.0, y, zp2, -1, false)));
            }
        }

        /// <summary>
        /// Gx, Gy and Th come from a GOCW line and are used only when World is set; Ox and Oy hold
        /// the grid offset used otherwise.
        /// </summary>
        public class Shop { public KcElem E; public string Storey; public bool World; public double Gx, Gy, Th, Ox, Oy; }

        /// <summary>Đọc các dòng nguồn: đường dẫn tệp hoặc "@tên" dữ liệu nhúng sẵn.</summary>
        public static string[] Lines(Mong it)
        {
            // An empty source gives null, "@" selects embedded data by the name that follows it,
            // and any other value is a file path that gives null if the file does not exist.
            var src = (it.TS("nguon") ?? "").Trim();
            if (src == "") return null;
            if (src.StartsWith("@")) return SlabShop.GetEmb(src.Substring(1));
            return File.Exists(src) ? File.ReadAllLines(src) : null;
        }

        /// <summary>Dựng bê tông và thép sàn từ dữ liệu mặt bằng.</summary>
        public static Shop Build(KcElem e, Mong it, Dictionary<string, double> p, TorvoLia.Project prj, out string err)
        {
            err = null;
            var lines = Lines(it);
            // The plan data is loaded from p; the source lines read above are used only for the
            // GOCW and TANG tags.
            var d = SlabShop.Load(p, out err);
            if (d == null) return null;
            var sh = new Shop { E = e };
            if (lines != null)
            foreach (var raw in lines)
            {
                // Each line is a tag, a space, then arguments. Lines without a space are skipped,
                // and a later GOCW or TANG overrides an earlier one.
                var ln = raw.Trim(); int sp = ln.IndexOf(' ');
                if (sp < 0) continue;
                string tag = ln.Substring(0, sp).ToUpperInvariant(); var a2 = ln.Substring(sp + 1).Trim();
                var tok = a2.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // GOCW needs three numbers parsed with the invariant culture, so a comma decimal
                // separator fails and the line is ignored.
                if (tag == "GOCW" && tok.Length >= 3 && Num(tok[0], out double gx) && Num(tok[1], out double gy) && Num(tok[2], out double th))
                { sh.World = true; sh.Gx = gx; sh.Gy = gy; sh.Th = th; }
                if (tag == "TANG") sh.Storey = a2;
            }
            // khi không có GOCW: dời gốc theo lưới trục của dự án
            sh.Ox = sh.World ? 0 : Offset(d.TX, prj.GridX, true);
            sh.Oy = sh.World ? 0 : Offset(d.TY, prj.GridY, false);
            var res = SlabShop.ComputeOn(d);
            double day = d.Day, bv = d.Bv;

            // Bê tông: bản
            var bao = d.Z.Where(z => z.K == "BAO").ToList();
            var los = d.Z.Where(z => z.K == "LO").Select(z => z.P.ToList()).ToList();
            if (bao.Count > 0)
                foreach (var z in bao)
                {
                    var sol = new KcSolid { Poly = z.P.ToList(), Z0 = -day, Depth = day };
                    // A hole is attached to an outline when the hole's first vertex lies inside
                    // that outline.
                    sol.Holes.AddRange(los.Where(h => Inside(z.P, h[0])));
                    e.Body.Add(sol);
                }
            else if (d.Osan.Count > 0)
                foreach (var r in d.Osan) e.Body.Add(KcSolid.Box(r[0], r[1], r[2], r[3], -day, 0));
            // Each zone with a positive V1 becomes an extra prism from -V1 to 0.
            foreach (var z in d.Z.Where(z => z.K == "VUNG" && z.V1 > 0))
                e.Body.Add(new KcSolid { Poly = z.P.ToList(), Z0 = -z.V1, Depth = z.V1 });
            if (e.Body.Count == 0 && d.G.Count > 0)
            {
                // When no other concrete exists, a box bounds all groups. For along-X groups S is
                // the x span and P the y span; for Y groups the roles are swapped.
                double x0b = d.G.Min(g => g.AlongX ? g.S1 : g.P1), x1b = d.G.Max(g => g.AlongX ? g.S2 : g.P2);
                double y0b = d.G.Min(g => g.AlongX ? g.P1 : g.S1), y1b = d.G.Max(g => g.AlongX ? g.P2 : g.S2);
                e.Body.Add(KcSolid.Box(x0b, y0b, x1b, y1b, -day, 0));
            }

            // cao độ các lớp thép: lớp dưới (B) và lớp trên (T/M/G)
            double bb = DMax(d, 'B', true), yy = DMax(d, 'B', false),
                   xtr1 = Math.Max(DMax(d, 'T', true), Math.Max(DMax(d, 'M', true), DMax(d, 'G', true))),
                   ytr1 = Math.Max(DMax(d, 'T', false), Math.Max(DMax(d, 'M', false), DMax(d, 'G', false)));
            // zU is the underside of the thickest top layers. zL is the top of the bottom layers;
            // for example, day=200, bv=20, bb=12 and yy=10 give zL=-158.
            double zU = -bv - xtr1 - ytr1,
                   zL = -day + bv + bb + yy;

            // gom các đường thép cùng một Bar vào một bộ
            var sets = new Dictionary<Bar, KcBars>();
            // Lines are gathered by Bar object, so groups sharing a bar end up in one set labelled
            // with the first group's label.
            System.Action<Bar, Grp0, double[][]> addG = (b, gr, l) =>
            {
                if (b == null) return;
                KcBars set;
                if (!sets.TryGetValue(b, out set)) { set = new KcBars { Bar = b, Role = "MAIN", Where = gr.Label }; sets[b] = set; e.Bars.Add(set); }
                set.Lines.Add(l);
            };
            // Bars are spread evenly between P1+50 and P2-50, or placed at the midpoint for a
            // single bar. For example, P1=0, P2=1100 and N=3 give 50, 550 and 1050.
            System.Func<SlabShop.Grp, List<double>> posOf = gr => Enumerable.Range(0, gr.N)
                .Select(k => gr.N == 1 ? (gr.P1 + gr.P2) / 2 : gr.P1 + 50 + k * (gr.P2 - gr.P1 - 100) / (gr.N - 1)).ToList();
            // dời vị trí thanh (0, ±1, ±2 bước) để không trùng các nhóm đã xếp cùng lớp, cùng phương, chồng đoạn
            var dzq = new Dictionary<SlabShop.Grp, double[]>();
            var placed = new List<System.Tuple<SlabShop.Grp, double>>();  // (nhóm, vị trí) đã xếp
            // G groups are placed last, so they are the ones shifted around bars already placed.
            foreach (var gr in d.G.OrderBy(q => q.K == 'G' ? 1 : 0))
            {
                bool botg = gr.K == 'B';
                // Only groups in the same layer (bottom or not) and direction whose spans overlap
                // by more than 1 are checked.
                var others = placed.Where(t0 => t0.Item1.K == 'B' == botg && t0.Item1.AlongX == gr.AlongX
                    && t0.Item1.S1 < gr.S2 - 1 && gr.S1 < t0.Item1.S2 - 1).ToList();
                var posL = posOf(gr);
                var dza = new double[posL.Count];
                for (int k = 0; k < posL.Count; k++)
                    foreach (int cand in new[] { 0, 1, -1, 2, -2 })
                    {
                        double q0 = posL[k] + cand * (gr.D + 2);
                        // The check needs a clearance of the mean diameter plus 2. With D=12, a
                        // position 5 from an existing 12 bar fails at shift 0 and is moved +14 to
                        // 19. If no candidate fits, the shift stays 0.
                        if (others.All(tt => Math.Abs(tt.Item2 - q0) >= (gr.D + tt.Item1.D) / 2 + 2)) { dza[k] = cand * (gr.D + 2); break; }
                    }
                dzq[gr] = dza;
                for (int k = 0; k < posL.Count; k++) placed.Add(System.Tuple.Create(gr, posL[k] + dza[k]));
            }
            foreach (var gr in d.G)
            {
                bool botg = gr.K == 'B'; int up = botg ? 1 : -1;
                double[] dzA; dzq.TryGetValue(gr, out dzA);
                // Bottom X bars lie lowest, with Y bars on top of the thickest bottom X; top X
                // bars lie highest, with Y bars under the thickest top X.
                double z = botg ? (gr.AlongX ? -day + bv + gr.D / 2 : -day + bv + bb + gr.D / 2)
                                : (gr.AlongX ? -bv - gr.D / 2 : -bv - xtr1 - gr.D / 2);
                var grp = new Grp0 { Label = gr.Label + " phương " + (gr.AlongX ? "X" : "Y") };
                int ui0 = 0;
                for (int i = 0; i < gr.N; i++)
                {
                    double q = (gr.N == 1 ? (gr.P1 + gr.P2) / 2 : gr.P1 + 50 + i * (gr.P2 - gr.P1 - 100) / (gr.N - 1))
                        + (dzA != null ? dzA[i] : 0);
                    // Without an alternating set every bar uses PA; otherwise even bars use PA and
                    // odd bars use PB.
                    bool A = gr.CA.Count == 0 || i % 2 == 0;
                    List<SlabShop.Piece> pcs;
                    if (d.Cat != null)
                    {
                        // When no chord is found, cs1 and cs2 are set to S2 and S1, so the length
                        // check below skips the bar.
                        var cut = PadShape.Chord(d.Cat, q, gr.AlongX);
                        double cs1 = cut == null ? gr.S2 : Math.Max(gr.S1, cut[0]), cs2 = cut == null ? gr.S1 : Math.Min(gr.S2, cut[1]);
                        // Bars whose cut length is under 300 are dropped.
                        if (cs2 - cs1 < 300) continue;
                        // đoạn cắt trùng hai đầu nhóm (±5mm): dùng bộ mảnh nguyên; khác thì lấy lần lượt bộ mảnh biến đổi (Var)
                        if (Math.Abs(cs1 - gr.S1) < 5 && Math.Abs(cs2 - gr.S2) < 5)
                            pcs = A ? gr.PA : gr.PB;
                        else
                        { if (ui0 >= gr.Var.Count) { continue; } pcs = gr.Var[ui0++]; }
                    }
                    else pcs = A ? gr.PA : gr.PB;
                    for (int m = 0; m < pcs.Count; m++)
                    {
                        var pc = pcs[m];
                        if (pc.Bar == null) continue;
                        // Odd-indexed pieces are moved sideways by one bar step so that lapped
                        // pieces lie side by side.
                        double qq = q - (m % 2) * (gr.D + 2);
                        if (pc.Bar.Avg) // Avg: thanh riêng theo hình dạng cắt của mảnh
                        {
                            double[] dims;
                            string typ = SlabShop.Shape(pc, out dims);
                            // The piece's cut shape becomes a new Bar with rounded dimensions. It
                            // is added as its own set and is not merged through addG.
                            var b2 = new Bar { Type = typ, D = pc.Bar.D, Dims = dims.Select(v => (int)Math.Round(v)).ToArray() };
                            var bk = new KcBars { Bar = pc.Bar, Role = "MAIN", Where = grp.Label + " (cắt theo mép sàn)", Geo = b2.Dims.Sum() };
                            // Legs on bottom bars stop below the top layers, and legs on top bars
                            // stop above the bottom layers.
                            bk.Lines.Add(Legs(Run(b2, gr.AlongX, pc.X0, qq, z, up, pc.H0 > 0 && pc.H1 <= 0), up, botg ? zU - gr.D / 2 : zL + gr.D / 2));
                            e.Bars.Add(bk);
                            continue;
                        }
                        addG(pc.Bar, grp, Legs(Run(pc.Bar, gr.AlongX, pc.X0, qq, z, up, pc.H0 > 0 && pc.H1 <= 0),
                            up, botg ? zU - gr.D / 2 : zL + gr.D / 2));
                    }
                }
            }
            // The weight schedule comes from SlabShop's computation, not from the polylines built
            // here.
            e.KgSched = res.Kg;
            e.Type = "Sàn dày " + Calc.I(day) + " (theo mặt bằng)";
            return sh;
        }

        /// <summary>
        /// Returns 0 when no group has this kind and direction, so absent layers add no depth.
        /// </summary>
        static double DMax(SlabShop.Data dt, char k, bool alongX)
        {
            var l = dt.G.Where(g => g.K == k && g.AlongX == alongX).ToList();
            return l.Count == 0 ? 0 : l.Max(g => g.D);
        }
        static bool Num(string s, out double v)
        { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }
        /// <summary>
        /// Even-odd ray test on x and y. Horizontal edges never satisfy the crossing condition, so
        /// their zero denominator is never reached.
        /// </summary>
        static bool Inside(double[][] pg, double[] pt)
        {
            bool inside = false;
            for (int i = 0, j = pg.Length - 1; i < pg.Length; j = i++)
                if ((pg[i][1] > pt[1]) != (pg[j][1] > pt[1]) &&
                    pt[0] < (pg[j][0] - pg[i][0]) * (pt[1] - pg[i][1]) / (pg[j][1] - pg[i][1]) + pg[i][0]) inside = !inside;
            return inside;
        }

        // Khoảng dời tính từ trục đầu tiên có tên khớp trong lưới trục của dự án.
        internal static double Offset(List<System.Tuple<string, double>> ax, string grid, bool num)
        {
            // Axis coordinates accumulate the parsed spacings, and axis 0 sits at zero. Names are
            // matched without regard to case.
            var sp = TorvoLia.Views.ParseSp(grid);
            double cum = 0; var C = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            C[num ? TorvoLia.Views.AxisNum(0) : TorvoLia.Views.AxisChu(0)] = 0;
            for (int k = 0; k < sp.Length; k++) { cum += sp[k]; C[num ? TorvoLia.Views.AxisNum(k + 1) : TorvoLia.Views.AxisChu(k + 1)] = cum; }
            // The first axis found gives grid position minus local position. For spacings 6000 and
            // 6000, an axis at local 1500 that matches the second grid name gives 4500. If nothing
            // matches, the offset is 0.
            foreach (var a in ax)
            { double v; if (C.TryGetValue(a.Item1.Trim(), out v)) return v - a.Item2; }
            return 0;
        }

        /// <summary>
        /// Only the label is carried, and it is used solely when addG creates a set.
        /// </summary>
        class Grp0 // nhãn nhóm thanh khi gom thép
        { public string Label; }
    }
}
