/*
 * Works out the geometry, bar schedule and quantities of a sloped slab projecting from a beam, and
 * draws its cross-section, all from one dictionary of named dimensions. Build turns angle,
 * projection, thickness, beam size and cover into outline points and the top and bottom bar
 * polylines; Compute and Sec0 each call it again instead of sharing a result. Compute fills a Res
 * with the main bar, the optional bottom bar and the distribution bar, plus volume and formwork
 * parts. Sec expects a Res that Compute has already filled, since it reads those bars back to
 * label the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorvoLia
{
    public class DtDet
    {
        public string Name; public double? N, D, R, C; public double Q;
    }

    public class DtLine
    {
        public string Part, Code, Name, Unit;
        public double K = 1;
        /// <summary>
        /// Sums the Q of every detail and scales by K, which defaults to 1; no details gives 0.
        /// </summary>
        public double Q => Det.Sum(d => d.Q) * K;
        public List<DtDet> Det = new List<DtDet>();
    }

    public static class OvDoc
    {
        // ------- Ô văng dốc (chọn riêng, không thuộc bộ dầm) -------
        private static double V(Dictionary<string, double> p, string k, double def = 0) { return p.TryGetValue(k, out var v) ? v : def; }
        private static string I(double v) { return Calc.I(v); }
        private static double[] pt(double x, double y) { return new[] { x, y }; }
        /// <summary>
        /// A positive angle or a positive step Hr is enough; a flat slab with no step returns
        /// false.
        /// </summary>
        public static bool On(Dictionary<string, double> p) { return V(p, "goc") > 0 || V(p, "hr") > 0; }
        private static double[] Add(double[] a, double[] b, double k) { return new[] { a[0] + k * b[0], a[1] + k * b[1] }; }
        private static double Dist(double[] a, double[] b) { return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1])); }
        public class Geo
        {
            public double Th, Ls, T, Hr, Bd, Hd;
            public double[] U, N, P0, P1, P2, P3;
            /// <summary>Kích thước cạnh đoạn móc/đoạn thẳng để ghi vào bảng (mép dầm & mép neo, mép chân & mép đỉnh).</summary>
            public double[] TopDims, BotDims;
            public double SlopeTop, SlopeBot;
            public List<double[]> Top = new List<double[]>(), Bot = new List<double[]>();
        }
        public static Geo Build(Dictionary<string, double> p)
        {
            var g = new Geo();
            double th = V(p, "goc") * Math.PI / 180;
            double mB = p["a"], d1 = p["d1"], d3 = V(p, "d3") > 0 ? p["d3"] : p["d1"];
            g.Th = th; g.T = p["t1"]; g.Hr = V(p, "hr"); g.Bd = p["bd"]; g.Hd = p["hd"];
            double bh = p["B"], neo = p["neo"];
            // U runs along the slope towards the tip, with x growing and y falling for a positive
            // angle; N is perpendicular to U and points from the top face into the slab.
            g.U = new[] { Math.Cos(th), -Math.Sin(th) }; g.N = new[] { -Math.Sin(th), -Math.Cos(th) };
            // Ls is the slope length whose horizontal run is B, so P1 lands at x = B; B=1000 at
            // 30° gives about 1155.
            g.Ls = bh / Math.Cos(th);
            g.P0 = pt(0, -g.Hr);
            g.P1 = Add(g.P0, g.U, g.Ls);
            g.P2 = Add(g.P1, g.N, g.T);
            // The bottom face meets the beam face x=0 at a vertical depth of T/cos(th) below P0.
            g.P3 = pt(0, -g.Hr - g.T / Math.Cos(th));

            double dT = mB + d1 / 2, dB = mB + d3 / 2;
            // padT is the gap between the two bar centrelines and serves as hook length, e.g.
            // T=120, a=20, d1=d3=10 gives dT=dB=25 and padT=70; it clamps to 0 for thin slabs.
            double padT = Math.Max(0, g.T - dT - dB);
            var topY = Add(g.P0, g.N, dT);             // điểm thép trên trên mặt cắt tại mép dầm
            var botY = Add(g.P0, g.N, g.T - dB);
            Func<double[], double, double[]> onV = (q, x) => Add(q, g.U, (x - q[0]) / g.U[0]);
            double xP2 = g.Ls - mB;
            // Dot(topY-P0,U) is zero because topY lies on N from P0, so aT is topY moved Ls-mB
            // along the slope, stopping a cover short of the tip.
            var aT = Add(topY, g.U, xP2 - Dot(Sub(topY, g.P0), g.U));
            var aB = Add(botY, g.U, xP2 - Dot(Sub(botY, g.P0), g.U));
            // Anchor x inside the beam: with mB=25, d1=10, ngoai gives -25-8-5-20 = -58 near the
            // x=0 face, otherwise Bd=200 gives -200+25+8+5 = -162 near the far face.
            double anchor = V(p, "ngoai") > 0 // neo ra mặt ngoài khi dốc xuống
                ? -mB - 8 - d1 / 2 - (d1 + 10)
                : -g.Bd + mB + 8 + d1 / 2;

            if (g.Hr <= 0)
            {
                // Dầm biên / dầm ngoài: neo mỏng vào sàn, không cần chân dốc.
                // Lớp 1: hai đầu mép sàn ngoài, dốc từ mép dầm, móc xuống.
                double xUT = Math.Abs(Math.Tan(th)) < 1e-9 ? 0 : topY[0] + (topY[1] + dT) / Math.Tan(th); // x tại mép sàn
                var uT = pt(xUT, -dT);
                g.Top = new List<double[]> { pt(-g.Bd - neo, -dT), uT, aT, Add(aT, g.N, padT) };
                // Dims are the horizontal leg from the left end, the slope run and the tip hook.
                g.TopDims = new[] { Math.Round(xUT + g.Bd + neo), Math.Round(Dist(uT, aT)), Math.Round(padT) };
                var uB = onV(botY, anchor);
                // The bottom layer has only three points: no leg at the anchor end, and the tip
                // hook turns up along -N.
                g.Bot = new List<double[]> { uB, aB, Add(aB, g.N, -padT) };
                g.BotDims = new[] { Math.Round(Dist(uB, aB)), Math.Round(padT) };
            }
            else if (V(p, "vong") > 0)
            {
                var uT = onV(topY, anchor); var uB = onV(botY, anchor);
                // Both layers get padT hooks at both ends, top hooks turning down along N and
                // bottom hooks turning up, so the two polylines mirror each other.
                g.Top = new List<double[]> { Add(uT, g.N, padT), uT, aT, Add(aT, g.N, padT) };
                g.TopDims = new[] { Math.Round(padT), Math.Round(Dist(uT, aT)), Math.Round(padT) };
                g.Bot = new List<double[]> { Add(uB, g.N, -padT), uB, aB, Add(aB, g.N, -padT) };
                g.BotDims = new[] { Math.Round(padT), Math.Round(Dist(uB, aB)), Math.Round(padT) };
            }
            else
            {
                // The bottom anchor sits d1+10 further along x than the top one, and both start
                // with a vertical leg of length neo rising from the anchor.
                var uT = onV(topY, anchor); var uB = onV(botY, anchor + (d1 + 10)); // neo lồng nhau
                g.Top = new List<double[]> { pt(uT[0], uT[1] + neo), uT, aT, Add(aT, g.N, padT) };
                g.TopDims = new[] { neo, Math.Round(Dist(uT, aT)), Math.Round(padT) };
                g.Bot = new List<double[]> { pt(uB[0], uB[1] + neo), uB, aB, Add(aB, g.N, -padT) };
                g.BotDims = new[] { neo, Math.Round(Dist(uB, aB)), Math.Round(padT) };
            }
            // Both values equal Ls-mB in every branch, because topY and botY lie on the normal
            // through P0.
            g.SlopeTop = Dist(topY, aT); g.SlopeBot = Dist(botY, aB);
            return g;
        }
        private static double[] Sub(double[] a, double[] b) { return new[] { a[0] - b[0], a[1] - b[1] }; }
        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1]; }
        public static Res Compute(Dictionary<string, double> p)
        {
            var r = new Res { H = p["t1"] };
            var g = Build(p);
            double L = p["L"], a = p["a"];
            // Bar count is taken over L less the cover at both ends.
            int n = Calc.Cnt(L - 2 * a, p["s1"]);
            // The looped shape applies only with a step Hr; at Hr<=0 the vong flag is ignored, as
            // in Build's first branch.
            bool fold = g.Hr > 0 && V(p, "vong") > 0;
            var l1 = fold ? Calc.Bar("1", "Thép lớp trên ô văng (móc xuống hai đầu)", p["d1"], "Un", g.TopDims, n, "Ø" + I(p["d1"]) + "a" + I(p["s1"])) : Calc.Bar("1", "Thép chịu lực lớp trên ô văng dốc" + (g.Hr > 0 ? " (chân neo trong dầm)" : " (neo vào sàn)"), p["d1"], "Kd", g.TopDims, n, "Ø" + I(p["d1"]) + "a" + I(p["s1"]));
            l1.Mark = "1"; r.Bars.Add(l1);
            bool nd3 = V(p, "d3") > 0;
            if (nd3)
            {
                int n3 = Calc.Cnt(L - 2 * a, V(p, "s3", 200));
                var l3 = fold ? Calc.Bar("3", "Thép lớp dưới ô văng (móc lên hai đầu)", p["d3"], "U", g.BotDims, n3, "Ø" + I(p["d3"]) + "a" + I(V(p, "s3", 200)))
                    : g.Hr > 0 ? Calc.Bar("3", "Thép lớp dưới ô văng dốc (chân neo trong dầm)", p["d3"], "Kd", g.BotDims, n3, "Ø" + I(p["d3"]) + "a" + I(V(p, "s3", 200)))
                      : Calc.Bar("3", "Thép lớp dưới ô văng dốc", p["d3"], "L", g.BotDims, n3, "Ø" + I(p["d3"]) + "a" + I(V(p, "s3", 200)));
                // Marks renumber: the bottom bar shows as 2, and the distribution bar takes 3 with
                // two layers or 2 with one.
                l3.Mark = "2"; r.Bars.Add(l3);
            }
            int nCT = (int)V(p, "nd");
            // An explicit nd count wins; otherwise the looped case spaces along the top bar's
            // slope dimension less 20, and the others along SlopeTop less cover.
            int n2 = nCT > 0 ? nCT : (fold ? Calc.Cnt(g.TopDims[1] - 20, p["s2"]) : Calc.Cnt(g.SlopeTop - a, p["s2"]));
            // Each layer gets its own row, so the count doubles when the bottom layer exists; the
            // spacing text is dropped when nd fixes the count.
            var l2 = Calc.Bar("2", "Thép phân bố ô văng dốc (" + (nd3 ? "hai lớp" : "một lớp") + ")", p["d2"], "I", new[] { L - 2 * a }, n2 * (nd3 ? 2 : 1), "Ø" + I(p["d2"]) + (nCT > 0 ? "" : "a" + I(p["s2"]))); l2.Mark = nd3 ? "3" : "2"; r.Bars.Add(l2);

            double vT = g.Ls * g.T;
            // Section area times length over 1e9, e.g. Ls=1000, T=100, L=3000 gives 0.3;
            // millimetre inputs come out in cubic metres.
            r.Parts.Add(new Part { Code = "BTOV", Name = "Bê tông ô văng dốc dày " + I(g.T) + ", vươn " + I(p["B"]) + ", dài " + I(L), V = vT * L / 1e9 });
            // Soffit plus tip edge, e.g. (1000·3000 + 100·3000)/1e6 = 3.3.
            r.Parts.Add(new Part { Code = "VKOV", Name = "Ván khuôn đáy, mép ô văng dốc", V = (g.Ls * L + g.T * L) / 1e6 });
            return Calc.Done(r);
        }

        // ------- Mặt cắt ngang ô văng dốc (kiểu "vẽ theo kích thước" của ảnh gốc) -------
        public static Dwg Sec(Mong it, Dictionary<string, double> p, Res r)
        {
            double layoutScale = Ctx.G("sDet");
            // Khi ô văng hẹp (B<600) phóng 1:4, còn lại 1:2 cho vừa khổ.
            double b = p["B"] < 600 ? 4 : 2;
            // The section is built at layoutScale/b and then enlarged by b, e.g. sDet 20 with
            // B=500 builds at 5.
            var d = Sec0(it, p, r, layoutScale / b);
            d.Enlarge(b, layoutScale);
            return d;
        }
        private static Dwg Sec0(Mong it, Dictionary<string, double> p, Res r, double S)
        {
            var d = new Dwg(S);
            var g = Build(p);
            double ts = V(p, "ts", 140); double mB = p["a"];
            // With ts<=0 the outline closes around beam and slab; otherwise a 600-long slab strip
            // of depth ts continues left and ends in a break line.
            bool neoSan = ts <= 0;
            // viền trái chạy tới mép ngoài neo chân (hoặc mép trái khi neo vào sàn)
            var out_ = new List<double[]> { pt(neoSan ? -g.Bd : -g.Bd - 600, 0), pt(0, 0) };
            if (g.Hr > 0) out_.Add(g.P0);
            out_.Add(g.P1); out_.Add(g.P2); out_.Add(g.P3);
            // The beam-face corner is added only when P3 sits more than 1 above the beam bottom;
            // otherwise the slab soffit already reaches it.
            if (g.P3[1] > -g.Hd + 1) out_.Add(pt(0, -g.Hd));
            out_.Add(pt(-g.Bd, -g.Hd));
            if (neoSan) d.P(out_, true, "BT");
            else { out_.Add(pt(-g.Bd, -ts)); out_.Add(pt(-g.Bd - 600, -ts)); d.P(out_, false, "BT"); VBrk(d, -g.Bd - 600, -ts, 0); }

            d.P(g.Top, false, "THEP"); d.P(g.Bot, false, "THEP");
            double s2 = p["s2"], nd = V(p, "nd");
            var d2xs = new List<double[]>(); var d3xs = new List<double[]>();
            // Four-point polylines have their slope leg between points 1 and 2; the three-point
            // bottom bar has it between 0 and 1.
            var tq = g.Top.Count == 4 ? new[] { g.Top[1], g.Top[2] } : new[] { g.Top[0], g.Top[1] };
            var bq = g.Bot.Count == 4 ? new[] { g.Bot[1], g.Bot[2] } : new[] { g.Bot[0], g.Bot[1] };
            // Offsets equal half the main bar plus half the distribution bar, so the two bars
            // touch.
            double f1 = p["d1"] / 2 + p["d2"] / 2, f3 = (V(p, "d3") > 0 ? p["d3"] : p["d1"]) / 2 + p["d2"] / 2;
            Action<double[][], double, List<double[]>> place = (ln, off, outp) =>
            {
                double ln_ = Dist(ln[0], ln[1]); var u = new[] { (ln[1][0] - ln[0][0]) / ln_, (ln[1][1] - ln[0][1]) / ln_ };
                int cnt = nd > 0 ? (int)nd : (int)Math.Floor((ln_ - 20) / s2 + 1e-9) + 1;
                for (int i = 0; i < cnt; i++)
                {
                    // Bars are placed back from the far end, e.g. a leg of 1000 with s2=200 gives
                    // cnt=5 at 970, 770, 570, 370 and 170; any that would fall below 20 are
                    // dropped.
                    double s = ln_ - 30 - i * (nd > 0 ? Math.Max(80, (ln_ - 60) / Math.Max(1, cnt)) : s2);
                    if (s < 20) break; var aP = Add(ln[0], u, s);
                    // Top bars shift along +N below the top layer and bottom bars along -N above
                    // the bottom layer, keeping both inside the main mesh.
                    outp.Add(Add(aP, g.N, off));
                }
            };
            place(tq, f1, d2xs);
            // With no bottom layer, only the top layer gets distribution bars,
            // matching the single-layer count in Compute.
            if (V(p, "d3") > 0) place(bq, -f3, d3xs);
            foreach (var dp in d2xs.Concat(d3xs)) d.Bar(dp[0], dp[1], p["d2"]);

            // ----- Chỉ dẫn mặt cắt: dùng vạch gãy + bảng dẫn như mặt cắt ngang thép móng (giống ảnh mẫu), không kéo vạch tới từng đường thép.
            // Lớp trên dính giữa bề dày; lớp dưới/phân bố đặt bảng thấp hơn để không chồng đường kích thước ngoài.
            var l1 = r.BarOf("1"); var l3o = r.BarOf("3"); var l2 = r.BarOf("2");
            // TA is the label row above the slab; TBt sits 4S below the lower of beam bottom and
            // tip bottom.
            double TA = 6 * S, TBt = Math.Min(-g.Hd, g.P2[1]) - 4 * S;
            double topX = Math.Max(g.P1[0], g.P2[0]);
            double[] tanT = Sub(tq[1], tq[0]);
            // tanT is not normalised, so 0.3 means 30% of the way along the top slope leg.
            double[] aTop = Add(tq[0], tanT, 0.3);
            d.Tag(aTop[0], aTop[1], aTop[0] + 3 * S, TA, l1.Mk, l1.Lab + " (lớp trên)");
            if (d2xs.Count > 0)
            {
                var co = Co.Group(d2xs, l2.Mk, l2.Lab + (d3xs.Count > 0 ? " (lớp trên)" : ""));
                // The group label goes 4S right of the rightmost distribution bar in its layer.
                double splitX = d2xs.Max(q => q[0]) + 4 * S;
                double[] __aLine = d.GroupLine(co, splitX, TA + 5 * S);
                if (__aLine != null) d.L(__aLine[0], __aLine[1], splitX, TA + 5 * S, "KT");
                d.Shelf(splitX, TA + 5 * S, l2.Mk, co.Lab, true);
            }
            if (l3o != null)
            {
                double[] bTan = Sub(bq[1], bq[0]);
                double tax = bq[0][0] + 0.55 * bTan[0], ty = bq[0][1] + 0.55 * bTan[1];
                d.Tag(tax, ty, tax + 3 * S, TBt, l3o.Mk, l3o.Lab + " (lớp dưới)");
            }
            if (d3xs.Count > 0)
            {
                var co2 = Co.Group(d3xs, l2.Mk, l2.Lab + " (lớp dưới)");
                double splitX = d3xs.Max(q => q[0]) + 4 * S;
                double[] __bLine = d.GroupLine(co2, splitX, TBt - 5 * S);
                if (__bLine != null) d.L(__bLine[0], __bLine[1], splitX, TBt - 5 * S, "KT");
                d.Shelf(splitX, TBt - 5 * S, l2.Mk, co2.Lab, true);
            }
            // The horizontal chain gives beam width and projection B, 16S below the lowest edge.
            double kY = Math.Min(-g.Hd, g.P2[1]) - 16 * S;
            d.ChainH(new[] { -g.Bd, 0, g.P1[0] }, Math.Min(-g.Hd, g.P2[1]), kY);
            // Vertical drop of the tip, from P1 up to the top at y=0.
            d.DimV(g.P1[1], 0, topX, topX + 6 * S);
            d.T((g.P0[0] + g.P1[0]) / 2, (g.P0[1] + g.P1[1]) / 2 + 3 * S, (V(p, "goc") > 0 ? "DỐC " + I(V(p, "goc")) + "°, " : "") + "DÀY " + I(g.T), 2.2, 'c', 'b', -V(p, "goc"), "TEXT", false);
            if (g.Hr > 0) d.DimV(-g.Hr, 0, 0, 3 * S + g.Bd * 0);
            d.DimV(-g.Hd, 0, -g.Bd, -g.Bd - 8 * S);
            d.Title(g.P1[0] / 2, kY - 22 * S, "MẶT CẮT " + it.Name, "L = " + I(p["L"]) + " (DÀI DỌC MÉP)");
            return d;
        }
        private static void VBrk(Dwg d, double x, double y0, double y1)
        {
            // Draws a zigzag from y0 to y1 that overshoots each end by S, with teeth of 1.4S at
            // mid-height.
            double yM = (y0 + y1) / 2, gg = 1.4 * d.S;
            d.P(new List<double[]> { pt(x, y0 - d.S), pt(x, yM - gg), pt(x + gg, yM - gg / 2), pt(x - gg, yM + gg / 2), pt(x, yM + gg), pt(x, y1 + d.S) }, false, "BT");
        }
    }
}
