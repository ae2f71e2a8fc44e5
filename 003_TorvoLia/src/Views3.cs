/*
 * Draws a beam from its parameters and the computed result: an unfolded elevation, cross-sections
 * and a dashed plan outline. Each drawing method rebuilds a BeamGeo from the parameters and their
 * spans, then reads bar runs, bars and stirrup data from the Res. SecSpans and Cuts choose where
 * sections go. DamSec turns a support or mid-span choice into a position x for DamSecX, which uses
 * At to find the runs crossing x. Detail views use the sDet scale and the plan outline uses sLay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Bản vẽ dầm: khai triển (mặt đứng), mặt cắt theo nhịp / tại vị trí, hình bao trên mặt bằng.</summary>
    public static class Views3
    {
        static double G(string k) { return Ctx.G(k); }
        static string I(double v) { return Calc.I(v); }

        /// <summary>Một mặt cắt mỗi nhịp (tuỳ chọn kcMcVt) thay cho cặp gối / nhịp.</summary>
        public static bool OneSec(Dictionary<string, double> p) => G("kcMcVt") > 0;

        /// <summary>Nhịp cần vẽ mặt cắt: nhịp đầu và mỗi nhịp khác cao / khác thép dưới các nhịp trước.</summary>
        public static List<int> SecSpans(BeamGeo g)
        {
            // A span gets a section only when its height and bottom-bar values, rounded by I, have
            // not been seen before; for example, heights 500, 500 and 600 with equal bars give
            // spans 0 and 2.
            var seen = new HashSet<string>(); var l = new List<int>();
            for (int i = 0; i < g.N; i++)
                if (seen.Add(I(g.Hi(i)) + "|" + I(g.BN[i]) + "|" + I(g.BD[i]))) l.Add(i);
            return l;
        }

        /// <summary>Mặt cắt bổ sung: giữa mỗi đoạn thép bổ sung; vị trí có cùng bộ thép bổ sung dùng chung tên.</summary>
        public static List<BeamCut> Cuts(BeamGeo g, Dictionary<string, double> p, List<BeamExtra> extras)
        {
            var l = new List<BeamCut>(); var names = new Dictionary<string, string>();
            foreach (var e in extras.OrderBy(e => (e.A + e.B) / 2))
            {
                // The middle of the extra run is clamped to the beam's ends xs..xe.
                double x = Math.Max(g.xs, Math.Min(g.xe, (e.A + e.B) / 2));
                // The signature joins the indexes of every extra covering x with the span height
                // there, so positions with the same bar set and depth share a name.
                string sig = string.Join(",", extras.Where(q => q.Covers(x)).Select(q => q.I)) + "|" + I(g.Hi(g.SpanAt(x)));
                bool first = !names.TryGetValue(sig, out var nm);
                // Names follow first appearance, so the first new signature is "1-1" and the
                // second "2-2"; First is true only on that first position.
                if (first) { nm = (names.Count + 1) + "-" + (names.Count + 1); names[sig] = nm; }
                l.Add(new BeamCut { X = x, Name = nm, First = first });
            }
            return l;
        }

        // Runs crossing x, each layer stacked from the face inward.
        static List<BeamRun> At(Res r, double x, bool top) =>
            r.Runs.Where(q => q.Top == top && q.X1 - .5 <= x && x <= q.X2 + .5).OrderBy(q => top ? q.Band : -q.Band).ToList();

        public static Dwg DamSec(Mong it, Dictionary<string, double> p, Res r, bool sup, int span, string name)
        {
            var g = new BeamGeo(p, Calc.SpansOf(p));
            // The support section is cut a tenth of the clear span from the left face, the span
            // section at mid-span.
            double x = sup ? g.FaceL(span) + Math.Max(50, g.Ln(span) / 10) : (g.FaceL(span) + g.FaceR(span)) / 2;
            return DamSecX(it, p, r, x, name);
        }

        public static Dwg DamSecX(Mong it, Dictionary<string, double> p, Res r, double x, string name)
        {
            var g = new BeamGeo(p, Calc.SpansOf(p));
            double S = G("sDet"), c = g.c, b = g.b, dd = p["dd"];
            int s = g.SpanAt(x);
            // zt is the top at x after Dz lowers it, and zb is the bottom of the span holding x; h
            // appears only in the title.
            double zt = g.Ht - g.Dz(x), zb = g.Bot(s), h = zt - zb;
            var d = new Dwg(S);
            d.R(-b / 2, zb, b / 2, zt, "BT", null);
            // Slab flanges of depth hs reach 3b/4 outward on the left, and on the right as well
            // unless Edge is set.
            if (g.hs > 0) { d.L(-b / 2, zt - g.hs, -b / 2 - 3 * b / 4, zt - g.hs, "BT"); d.L(-b / 2, zt, -b / 2 - 3 * b / 4, zt, "BT"); if (!g.Edge) { d.L(b / 2, zt - g.hs, b / 2 + 3 * b / 4, zt - g.hs, "BT"); d.L(b / 2, zt, b / 2 + 3 * b / 4, zt, "BT"); } }
            d.Hoop(-b / 2 + c, zb + c, b / 2 - c, zt - g.CT, dd, p["dTop"]);
            // This is the clear width inside the stirrup legs, across which each layer's bars are
            // spread.
            double inner = b - 2 * c - 2 * dd;
            foreach (bool top in new[] { true, false })
            {
                // z starts at the inner face of the stirrup; layer tags move 4.5 S per layer,
                // upward for top bars and downward for bottom bars.
                double z = top ? zt - g.CT - dd : zb + c + dd, tagY = top ? zt + 5 * S : zb - 9 * S;
                var rows = At(r, x, top);
                for (int k = 0; k < rows.Count; k++)
                {
                    var q = rows[k];
                    double zc = top ? z - q.D / 2 : z + q.D / 2;
                    var xs = Calc.Spread(inner - q.D, Math.Max(1, q.N));
                    foreach (var bx in xs) d.Bar(bx, zc, q.D);
                    d.GroupTag(xs.Select(bx => new[] { bx, zc }).ToList(), tagY, b / 2 + 4 * S, q.Bar.Mk, q.Bar.Lab);
                    // The next layer is stepped inward by the layer pitch of this layer's
                    // diameter.
                    z = top ? z - BeamCalc.LayerPitch(q.D) : z + BeamCalc.LayerPitch(q.D);
                    tagY += top ? 4.5 * S : -4.5 * S;
                }
            }
            // The stirrup bar is the span's entry "st"+s in r.At if present, else key "st", else
            // the first bar whose key starts with "st".
            var st = r.BarOf(r.At.Keys.Contains("st" + s) ? r.At["st" + s].Key : "st") ?? r.Bars.FirstOrDefault(q => (q.Key ?? "").StartsWith("st"));
            if (st != null) d.Shelf(b / 2 + 2 * S, (zb + zt) / 2, st.Mk, "Ø" + I(dd) + "a" + I(BeamCalc.SpacingAt(g, p, x)));
            d.ChainH(new[] { -b / 2, b / 2 }, zb, zb - 16 * S);
            // When a slab is present the vertical chain also marks the slab underside and moves
            // out past the flange.
            d.ChainV(g.hs > 0 ? new[] { zb, zt - g.hs, zt } : new[] { zb, zt }, -b / 2 - (g.hs > 0 ? 3 * b / 4 : 0), -b / 2 - (g.hs > 0 ? 3 * b / 4 : 0) - 7 * S);
            d.Title(0, zb - 28 * S, name + " (" + it.Name + " " + I(b) + "x" + I(h) + ")");
            return d;
        }

        /// <summary>Khai triển dầm: cột, đường bao dầm, thép dọc theo từng đoạn chạy, đai, trục và kích thước.</summary>
        public static Dwg DamElev(Mong it, Dictionary<string, double> p, Res r)
        {
            var g = new BeamGeo(p, Calc.SpansOf(p));
            double S = G("sDet"), Ht = g.Ht, c = g.c, dd = p["dd"];
            var d = new Dwg(S);
            // The outline follows the top path, then runs back along the bottom from right to left
            // with two points per span, so depth changes show as vertical steps.
            var top = g.TopPath(g.xs, g.xe, Ht);
            var outline = new List<double[]>(top);
            outline.Add(new[] { g.xe, g.Bot(g.N - 1) });
            for (int i = g.N - 1; i >= 0; i--) { outline.Add(new[] { g.Ax[i + 1], g.Bot(i) }); outline.Add(new[] { g.Ax[i], g.Bot(i) }); }
            outline.Add(new[] { g.xs, g.Bot(0) });
            d.P(outline, true, "BT");
            for (int k = 0; k <= g.N; k++)
            {
                // Each column is drawn 600 below the lower of its neighbouring span bottoms; the
                // index clamps let the end columns use their single span.
                double x0 = g.Ax[k] - g.CL[k], x1 = g.Ax[k] + g.CR[k], zl = Math.Min(g.Bot(Math.Max(0, k - 1)), g.Bot(Math.Min(g.N - 1, k)));
                // At a cantilever end there is no column or axis.
                if (k == 0 && g.CantL || k == g.N && g.CantR) continue;
                d.R(x0, zl - 600, x1, zl, "BT", null);
                d.L(x0, Ht, x0, Ht + 400, "BT"); d.L(x1, Ht, x1, Ht + 400, "BT");
                d.L(g.Ax[k], zl - 600 - 12 * S, g.Ax[k], Ht + 400, "TRUCKH", "CENTER");
                d.AxisBubble(g.Ax[k], zl - 600 - 12 * S - d.BubR, Views.AxisNum(k));
            }
            int row = 0;
            foreach (var q in r.Runs)
            {
                int s = g.SpanAt((q.X1 + q.X2) / 2);
                // Top bars in band 2 or higher drop one layer pitch; bottom bars in band 4 rise
                // one.
                double z = q.Top ? Ht - g.CT - dd - q.D / 2 - (q.Band >= 2 ? BeamCalc.LayerPitch(q.D) : 0) : g.Bot(s) + c + dd + q.D / 2 + (q.Band == 4 ? BeamCalc.LayerPitch(q.D) : 0);
                int up = q.Top ? -1 : 1;
                var pts = new List<double[]>();
                if (q.LegL > 0) pts.Add(new[] { q.X1, z + up * q.LegL });
                pts.Add(new[] { q.X1, z }); pts.Add(new[] { q.X2, z });
                if (q.LegR > 0) pts.Add(new[] { q.X2, z + up * q.LegR });
                d.P(pts, false, "THEP");
                // Labels shift −300, 0 and +300 in turn; row is already incremented when the next
                // line uses it, so the first run sits at height step 1.
                double lx = (q.X1 + q.X2) / 2 + (row++ % 3 - 1) * 300;
                d.Callout(lx, z, lx + 200, q.Top ? Ht + 8 * S + (row % 3) * 4 * S : g.Bot(s) - 8 * S - (row % 3) * 4 * S, q.Bar.Mk, q.Bar.Lab);
            }
            for (int i = 0; i < g.N; i++)
                foreach (var x in BeamCalc.Stirrups(g, p, i)) d.L(x, g.Bot(i) + c, x, Ht - g.TopOff(x) - g.CT, "THEP");
            var ax = new List<double> { g.xs };
            for (int k = 0; k <= g.N; k++) ax.Add(g.Ax[k]);
            ax.Add(g.xe);
            // The dimension line sits below the deepest span bottom minus 600, which clears the
            // column stubs.
            double zmin = Enumerable.Range(0, g.N).Min(i => g.Bot(i)) - 600;
            d.ChainH(Calc.Uniq(ax.ToArray()), zmin, zmin - 24 * S);
            d.Title(g.Total / 2, zmin - 40 * S, "KHAI TRIỂN DẦM " + it.Name + " " + I(g.b) + "x" + I(Ht));
            return d;
        }

        /// <summary>Hình bao dầm trên mặt bằng định vị (nét đứt), tên và tiết diện.</summary>
        public static Dwg FootprintDam(Mong it, Dictionary<string, double> p)
        {
            var g = new BeamGeo(p, Calc.SpansOf(p));
            // The outline is centred on the beam's mid-length, so the name and section labels sit
            // at the origin.
            double S = G("sLay"), y = g.b / 2, mid = (g.xs + g.xe) / 2;
            var d = new Dwg(S);
            d.R(g.xs - mid, -y, g.xe - mid, y, "BT", "DASHED");
            d.T(0, y + 0.8 * S, it.Name, 2.5, 'c', 'b'); d.T(0, -y - 0.8 * S, I(g.b) + "x" + I(g.Ht), 2.5, 'c', 't');
            return d;
        }
    }
}
