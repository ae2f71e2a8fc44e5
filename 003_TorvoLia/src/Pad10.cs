/*
 * Builds detail drawings (Dwg objects) for a foundation item: a giang cross-section, elevation
 * views of a pile's tip or body segment, the square pile section, the pile-head bar mesh, and a
 * dashed plan footprint of the giang. Each public view reads its sizes from the item's parameter
 * dictionary p, bar marks and labels from Res.BarOf, and global settings through G. Every view
 * first places geometry in model units, then adds bars, callout lists, dimension chains and a
 * title offset by multiples of the drawing scale S. Only CocSec and CocMesh create a finer Dwg and
 * then call Enlarge back to the sDet detail scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    public static class Views2
    {
        /// <summary>
        /// Shortcuts so that the view code can read global settings and format numbers tersely; pt
        /// packs an x,y pair as the two-element arrays the Dwg and Co helpers take.
        /// </summary>
        static double G(string k) { return Ctx.G(k); }
        static string I(double v) { return Calc.I(v); }
        static double[] pt(double x, double y) { return new[] { x, y }; }

        // ---- Vi tri dai giang: vung dau buoc s1, doan giua buoc s2, doi xung hai dau ----------------
        static void StirrupX(Dictionary<string, double> p, Res r, out List<double> xs, out double ld)
        {
            // The end zone length comes from r.Wing and is also returned as ld. Example: L=3000,
            // w=600, s1=100, s2=200 gives end stirrups at -1450…-950 (6 bars), middle ones at
            // -700…700 (8 bars), then the 6 negated end positions.
            double L = p["L"], w = r.Wing; ld = w; xs = new List<double>();
            // The first stirrup sits 50 in from the end. The +1 tolerance keeps a stirrup that
            // lands exactly on the zone edge.
            for (double x = -L / 2 + 50; x <= -L / 2 + w + 1; x += p["s1"]) xs.Add(x);
            var cap = new List<double>();
            // The middle run starts one s2 past the end zone and stops 1 short of the far zone, so
            // it does not duplicate the mirrored end stirrups.
            for (double x = -L / 2 + w + p["s2"]; x < L / 2 - w - 1; x += p["s2"]) cap.Add(x);
            // The end positions are copied before AddRange, so the mirror uses only the first
            // zone. The mirrored run is appended in descending x order.
            var head = xs.ToList(); xs.AddRange(cap); xs.AddRange(head.Select(x => -x));
        }

        // ---- Mat cat giang: thep lot, dai, thep doc tren/duoi, thep giua ---------------
        public static Dwg GiangSec(Mong it, Dictionary<string, double> p, Res r, bool goi)
        {
            // sDet is the detail scale. c, tl and el are the cover, the lean-layer thickness and
            // how far the lean layer reaches past each face.
            double S = G("sDet"), c = G("c"), tl = G("tl"), el = G("el");
            var d = new Dwg(S);
            double b = p["b"], h = p["h"], dd = p["dd"]; bool kc = G("kcMongNhan") > 0, kd = G("kcGiangKd") > 0;
            d.R(-b / 2, 0, b / 2, h, "BT", null);
            if (p["lot"] > 0)
            {
                d.HatchLot(-b / 2 - el, -tl, b / 2 + el, 0);
                // With the kcMongNhan setting on, the lean-layer note is dropped below the layer
                // by a leader. Otherwise it is placed diagonally out to the lower left.
                if (kc) LotNoteFree(d, -b / 2, el, tl); else d.LotNote(-b / 2 - el / 2, -tl / 2, -b / 2 - el - 3 * S, -tl - 9 * S);
            }
            d.Hoop(-b / 2 + c, c, b / 2 - c, h - c, dd, p["d1"]);
            // bx is the clear width inside the hoop legs. Bars are spread over bx less one bar
            // diameter, so the outer bar centres stay within the hoop.
            var bx = b - 2 * c - 2 * dd; var d1 = r.BarOf("g1"); var d2 = r.BarOf("g2"); var dG = r.BarOf("gg"); var dst = r.BarOf("st");
            var cos = new List<Co>();
            // Math.Max forces at least one bar per layer even when n1 or n2 is zero.
            var q = Calc.Spread(bx - p["d1"], Math.Max(1, (int)p["n1"])); var s = Calc.Spread(bx - p["d2"], Math.Max(1, (int)p["n2"]));
            // zt and zb are the top and bottom bar centre heights. Example: h=400, c=25, dd=8,
            // d1=16 gives zt=400-25-8-8=359.
            double zt = h - c - dd - p["d1"] / 2, zb = c + dd + p["d2"] / 2;
            foreach (var x in q) d.Bar(x, zt, p["d1"]);
            foreach (var x in s) d.Bar(x, zb, p["d2"]);
            double yL = p["lot"] > 0 ? -tl : 0, out2 = b / 2 + 4 * S;
            d.GroupTag(q.Select(x => new[] { x, zt }).ToList(), h + 5 * S, out2, d1.Mk, d1.Lab);
            d.GroupTag(s.Select(x => new[] { x, zb }).ToList(), yL - 14 * S, out2, d2.Mk, d2.Lab);
            if (dG != null)
            {
                // Middle bars are split with the extra bar on the left. For example, nG=3 gives
                // two on the left face and one on the right face.
                int n1 = (int)Math.Ceiling(p["nG"] / 2.0), n2 = (int)p["nG"] - n1; double gx = b / 2 - c - dd - p["dG"] / 2;
                // Range is asked for n+2 points from zb to zt. The first and last points are
                // skipped because those heights already hold the top and bottom bars.
                var gp = Calc.Range(zb, zt, n1 + 2).Skip(1).Take(n1).Select(z => pt(-gx, z)).ToList();
                gp.AddRange(Calc.Range(zb, zt, n2 + 2).Skip(1).Take(n2).Select(z => pt(gx, z))); // dua goc: bo 2 thanh sat goc
                foreach (var g in gp) d.Bar(g[0], g[1], p["dG"]);
                if (gp.Count > 0) cos.Add(Co.Group(gp, dG.Mk, dG.Lab));
            }
            // Spacings within 0.5 of each other count as equal, which lets the label and note show
            // a single spacing.
            bool eqs = Math.Abs(p["s1"] - p["s2"]) < 0.5;
            // The s2 part of the stirrup label is dropped only when the kcGiangKd setting is on
            // and both spacings are equal.
            cos.Add(new Co(b / 2 - c, h * 0.7, dst.Mk, "\u00d8" + I(dd) + "a" + I(p["s1"]) + ((kd && eqs) ? "" : "/" + I(p["s2"]))));
            double yF = p["lot"] > 0 ? -tl : 0;                                   // mat chuan tai thep lot
            // With a lean layer, the horizontal chain includes the two overhangs and is measured
            // at the lean-layer bottom. Otherwise it spans just the width b.
            d.ChainH(p["lot"] > 0 ? new[] { -b / 2 - el, -b / 2, b / 2, b / 2 + el } : new[] { -b / 2, b / 2 }, yF, yF - 7 * S);
            d.ChainV(Calc.Uniq(p["lot"] > 0 ? new[] { -tl, 0, h } : new[] { 0.0, h }), -b / 2 - el, -b / 2 - el - 7 * S);
            // cot cao do thiet ke pelroro giang (ghi cao do pelroro khoi da chon)
            double hx = -b / 2 - el - 17 * S; d.Elev(hx, h, p["cotPelroro"], -1);
            d.CalloutsNear(cos, y => b / 2, 4.0, 7.5);
            var ghi = new List<string>();
            if (kd)
            {
                var runs = Calc.GiangRunsOf(p); bool onRuns = runs.Count > 0;
                // When the kd parameter is positive it names the dense zone. It is capped at L/2
                // only when GiangRunsOf returns nothing. When kd is not positive the zone reads
                // L/4, with the value added when there are no runs (L=3000 gives "L/4 = 750").
                string zone = p["kd"] > 0 ? Calc.I(onRuns ? p["kd"] : Math.Min(p["kd"], p["L"] / 2)) : (onRuns ? "L/4" : "L/4 = " + Calc.I(p["L"] / 4));
                ghi.Add(eqs ? "\u0110ai \u00d8" + I(dd) + " a" + I(p["s1"]) + " su\u1ed1t chi\u1ec1u d\u00e0i gi\u1eb1ng"
                    : "\u0110ai \u00d8" + I(dd) + " a" + I(p["s1"]) + " trong v\u00f9ng " + zone + " m\u1ed7i \u0111\u1ea7u, a" + I(p["s2"]) + " \u0111o\u1ea1n gi\u1eefa");
            }
            // Rounded goiG selects the wording: 3 means both ends, 1 means the left end, and any
            // other value means the right end.
            int dir = (int)Math.Round(PadShape.Pv(p, "goiG", 0)); int gN = Calc.GoiN(p);
            if (gN > 0)
            {
                // Both calls use the same support geometry. The first gives the embedment xt and
                // top hook length, and the second only the bottom hook. The note reports the
                // distance from the far face as b - xt.
                Calc.GiangGoi(p, p["d1"], out double xt, out double mt);
                Calc.GiangGoi(p, p["d2"], out _, out double mb);
                ghi.Add((dir == 3 ? "Hai đầu" : dir == 1 ? "Đầu trái" : "Đầu phải") + " gối lên giằng khác: thép dọc chạy vào giằng đỡ " + I(xt) + " (cách mặt xa " + I(p["b"] - xt) + "),");
                ghi.Add(Math.Abs(mt - mb) < 0.5 ? "bẻ móc " + I(mt) + " trong giằng đỡ (thép trên móc xuống, thép dưới móc lên)"
                    : "bẻ móc trong giằng đỡ: thép trên móc xuống " + I(mt) + ", thép dưới móc lên " + I(mb));
            }
            d.Title(0, yL - 27 * S, "1 - 1 (" + it.Name + " " + I(b) + "x" + I(h) + ")");
            // Notes are stacked under the title, 4.5·S apart, starting 6.5·S below it.
            for (int i = 0; i < ghi.Count; i++) d.T(0, yL - 27 * S - (6.5 + 4.5 * i) * S, ghi[i], 2.5, 'c', 'b', 0, "TEXT");
            return d;
        }
        public static void LotNoteFree(Dwg d, double xL, double el, double tl)
        {   // ghi chu thep lot dan xuong duoi lop lot
            // The leader starts at mid-height of the lean-layer overhang and runs 11·s below the
            // layer, where the note turns left past the overhang.
            double s = d.S, xt = xL - el / 2, yb = -tl - 11 * s;
            d.L(xt, -tl / 2, xt, yb, "KT"); d.LotNote(xt, yb, xL - el - 9 * s, yb);
        }

        // ---- Coc: mat dung doan coc (mui hoac than) + mat cat + luoi dau coc ----------------
        public static Dwg CocElev(Mong it, Dictionary<string, double> p, Res r, bool tip)
        {
            double S = G("sDet"), c = G("c");
            var d = new Dwg(S);
            // Each segment length is Lc·1000 split evenly over nDoan segments, for example Lc=12,
            // nDoan=2 gives Ld=6000. The tip length is capped at a third of the segment.
            int nDoan = Math.Max(1, (int)p["nDoan"]); double D = p["D"], Ld = p["Lc"] * 1000 / nDoan, lm = tip ? Math.Min(p["lMui"], Ld / 3) : 0, w = r.Wing;
            // The tip outline is a pentagon whose point is at x=0 on the axis. A body segment is a
            // plain rectangle.
            var hp = tip
                ? new List<double[]> { pt(0, 0), pt(lm, -D / 2), pt(Ld, -D / 2), pt(Ld, D / 2), pt(lm, D / 2) }
                : Dwg.Rect(0, -D / 2, Ld, D / 2);
            d.P(hp, true, "BT"); var dM = r.BarOf("cm"); var dD = r.BarOf("cd"); var dL = r.BarOf("cl"); var dU = r.BarOf("cmu");
            var cos = new List<Co>();
            Bar dMM = tip ? r.BarOf("cmm") : null, dMM2 = tip ? r.BarOf("cmm2") : null;
            bool kc = G("kcMongNhan") > 0; double yT = D / 2 - c - p["dd"] - p["dM"] / 2;
            double xT0 = tip ? lm : 30;   // tran mui coc: hàng thep dài bắt đầu sau phần mũi
            d.L(xT0, yT, Ld - 30, yT, "THEP"); d.L(xT0, -yT, Ld - 30, -yT, "THEP");
            // On the tip segment the main bars bend from the end of the straight run to a point on
            // the axis at 0.35·lm.
            if (tip) { d.L(xT0, yT, lm * 0.35, 0, "THEP"); d.L(xT0, -yT, lm * 0.35, 0, "THEP"); }
            if (dMM != null) { cos.Add(new Co(Ld * 0.55, yT, dMM.Mk, dMM.Lab)); if (dMM2 != null) cos.Add(new Co(Ld * 0.4, yT, dMM2.Mk, dMM2.Lab)); }
            else cos.Add(new Co(Ld * 0.55, yT, dM.Mk, dM.Lab + (p["nMain"] == 8 ? " (8 thanh)" : "")));    // dua tren vung thang
            // thep dai
            var xs = Calc.CocDaiX(p, Ld, w, tip); double yp = D / 2 - c;
            foreach (double x in xs) d.L(x, -yp, x, yp, "THEP");
            cos.Add(new Co(Ld - 20 - w * 0.5, -yp * 0.4, dD.Mk, "\u00d8" + I(p["dd"]) + "a" + I(p["s1"])));
            cos.Add(new Co(Ld * 0.5, -yp * 0.7, dD.Mk, "\u00d8" + I(p["dd"]) + "a" + I(p["s2"])));
            // cac lop luoi thep dau coc
            for (int i = 0; i < (int)p["nL"]; i++) { double x = Ld - 50 - i * 50; d.L(x, -D / 2 + 30, x, D / 2 - 30, "THEPMB");
                if (!tip) { double xd = 50 + i * 50; d.L(xd, -D / 2 + 30, xd, D / 2 - 30, "THEPMB"); } }
            cos.Add(new Co(Ld - 50, D / 2 - 40, dL.Mk, dL.Lab));
            // The plate thickness is drawn at no less than 0.35·S so it stays visible at scale.
            // The label still prints the real tBM.
            double t = Math.Max(p["tBM"], 0.35 * S), h = p["hBM"];
            if (t > 0 && h > 0)
            {
                foreach (int sgn in new[] { -1, 1 })
                {
                    d.R(Ld - h, sgn * D / 2, Ld, sgn * (D / 2 + t), "THEP");
                    // Body segments get plates at both ends, and the tip segment only at the head
                    // end.
                    if (!tip) d.R(0, sgn * D / 2, h, sgn * (D / 2 + t), "THEP");
                }
                d.T(Ld - h / 2, D / 2 + t + 1.2 * S, "B\u1ea3n m\u00e3 " + I(h) + "x" + I(p["tBM"]), 2.5, 'c', 'b', 0, "TEXT");
            }
            if (tip && dU != null) { d.L(-150, 0, lm + 150, 0, "THEP"); cos.Add(new Co(lm * 0.6, 0, dU.Mk, dU.Lab)); }
            // Chain points are 0, the tip length (tip only), the two ends of the stirrup zones,
            // and Ld. Uniq drops coincident values.
            var xc = new List<double> { 0 };
            if (tip) xc.Add(lm);     // kich thuoc rieng doan mui
            xc.AddRange(new[] { xT0 + 20 + w, Ld - 20 - w, Ld });
            d.ChainH(Calc.Uniq(xc), -D / 2, -D / 2 - 7 * S);
            d.DimH(0, Ld, -D / 2, -D / 2 - 14 * S);
            d.DimV(-D / 2, D / 2, 0, -9 * S);
            // With kcMongNhan on, the section mark sits midway between the dense zone end and the
            // segment middle, but no further than 0.35·Ld.
            double xS = kc ? Math.Min((xT0 + 20 + w + Ld * 0.5) / 2, Ld * 0.35) : Ld * 0.5;
            if (!tip) d.SecMark(xS, D / 2 + 3 * S, 0, 1, "1");
            if (!tip) d.SecMark(xS, -D / 2 - 16 * S, 0, -1, "1");
            d.TagRow(cos, D / 2 + 10 * S);
            d.Title(Ld / 2, -D / 2 - 28 * S, (tip ? "\u0110O\u1ea0N M\u0168I " : "\u0110O\u1ea0N TH\u00c2N ") + it.Name + " (L = " + I(Ld) + ")");
            return d;
        }
        public static Dwg CocSec(Mong it, Dictionary<string, double> p, Res r)
        {
            // The section is built at a scale 2.5 times finer, rounded and at least 5. S is then
            // re-read from the Dwg, and Enlarge at the end scales it back to sDet.
            double S = G("sDet") / 2.5, c = G("c");
            var d = new Dwg(Math.Max(5, Math.Round(S))); S = d.S;
            double D = p["D"], dd = p["dd"], q = D / 2 - c - dd - p["dM"] / 2;
            d.R(-D / 2, -D / 2, D / 2, D / 2, "BT"); d.Hoop(-D / 2 + c, -D / 2 + c, D / 2 - c, D / 2 - c, dd, p["dM"]);
            var pts = new List<double[]> { pt(-q, -q), pt(q, -q), pt(q, q), pt(-q, q) };
            // Eight-bar piles add one bar at the middle of each side to the four corner bars.
            if (p["nMain"] == 8) { pts.Add(pt(0, -q)); pts.Add(pt(q, 0)); pts.Add(pt(0, q)); pts.Add(pt(-q, 0)); }
            foreach (var k in pts) d.Bar(k[0], k[1], p["dM"]);
            var dM = r.BarOf("cm"); var dD = r.BarOf("cd");
            var cos = new List<Co> { new Co(D / 2 - c, 0, dD.Mk, "\u00d8" + I(dd) + "a" + I(p["s1"]) + "/a" + I(p["s2"])) };
            // In kcMongNhan mode the bars are tagged by row with diameter-based labels, falling
            // back to the cmm bar when cm is absent.
            if (G("kcMongNhan") > 0) { var dC = dM ?? r.BarOf("cmm"); if (dC != null) FrameTag2(d, pts, D / 2, D / 2, 3, dC.Mk, dC.D); }
            else d.FrameTag(pts, D / 2, D / 2, 3, dM.Mk, dM.Lab);
            d.ChainH(new[] { -D / 2, D / 2 }, -D / 2, -D / 2 - 7 * S); d.ChainV(new[] { -D / 2, D / 2 }, -D / 2, -D / 2 - 7 * S);
            d.Callouts(cos, D / 2 + 10 * S, 7.5); d.Title(0, -D / 2 - 22 * S, "1 - 1 (" + it.Name + ")");
            d.Enlarge(G("sDet") / d.S, G("sDet"));
            return d;
        }
        static void FrameTag2(Dwg d, IList<double[]> pts, double hx, double hy, double off, object no, double dia)
        {   // khung dan 2 tang: hang tren va cac canh dan len canh tren, hang duoi dan xuong canh duoi
            if (pts == null || pts.Count == 0) return;
            // The frame lines sit off·s outside the half extents hx and hy on every side.
            double s = d.S, dp = off * s, xl = -hx - dp, xr = hx + dp, yt = hy + dp, yd = -hy - dp;
            double ymax = pts.Max(q => q[1]), ymin = pts.Min(q => q[1]);
            // Rows are grouped with a tolerance of 1. A bar counts as bottom row only if it is not
            // already in the top row, so a single row of bars is tagged only once.
            var hang = pts.Where(q => q[1] > ymax - 1).ToList();                 // hang tren (sat pelroro)
            // For the eight-bar section this gives 3 top bars, 3 bottom bars and 2 middle bars
            // (one per side). The top label therefore counts 5 bars and the bottom label 3.
            var sauTren = pts.Where(q => q[1] < ymin + 1 && q[1] <= ymax - 1).ToList(); // hang duoi
            var mid = pts.Where(q => q[1] <= ymax - 1 && q[1] >= ymin + 1).ToList();     // cac thanh giua hai canh
            var midL = mid.Where(q => q[0] < 0).ToList(); var midR = mid.Where(q => q[0] >= 0).ToList();
            foreach (var q in hang) d.L(q[0], q[1], q[0], yt, "KT");          // dan len canh tren
            foreach (var q in midL) d.L(q[0], q[1], xl, q[1], "KT");          // canh trai ra duong dan trai
            foreach (var q in midR) d.L(q[0], q[1], xr, q[1], "KT");          // canh phai ra duong dan phai
            // The top edge starts at the left leader line when left-side bars exist, else at the
            // leftmost top bar, else at xr.
            double trL = midL.Count > 0 ? xl : (hang.Count > 0 ? hang.Min(q => q[0]) : xr);
            d.L(trL, yt, xr, yt, "KT");                                      // canh tren
            if (midL.Count > 0) d.L(xl, yt, xl, midL.Min(q => q[1]), "KT");   // ha day canh trai
            if (midR.Count > 0) d.L(xr, yt, xr, midR.Min(q => q[1]), "KT");   // ha day canh phai
            d.Shelf(xr, yt, no, Calc.LabN(hang.Count + mid.Count, dia), true); // nhan hang tren + cac canh xuat tu canh phai
            if (sauTren.Count > 0)                                           // hang duoi: dan xuong canh duoi
            {
                foreach (var q in sauTren) d.L(q[0], q[1], q[0], yd, "KT");
                d.L(sauTren.Min(q => q[0]), yd, xr, yd, "KT"); // canh duoi tu mep trai hang duoi
                d.Shelf(xr, yd, no, Calc.LabN(sauTren.Count, dia), true);
            }
        }
        public static Dwg CocMesh(Mong it, Dictionary<string, double> p, Res r)
        {
            // The mesh uses the same finer scale as CocSec and is enlarged back to sDet.
            var d = new Dwg(Math.Max(5, Math.Round(G("sDet") / 2.5)));
            double S = d.S, D = p["D"];
            d.R(-D / 2, -D / 2, D / 2, D / 2, "BT");
            double w = D / 2 - 30;
            // Bars stay 30 inside each face. The count is floor((D-60)/aL)+1, so D=300 and aL=50
            // give 5 positions, used for both directions.
            var b = Calc.Range(-w, w, (int)Math.Floor((D - 60) / p["aL"]) + 1);
            foreach (var x in b) { d.L(x, -w, x, w, "THEP"); d.L(-w, x, w, x, "THEP"); }
            var dL = r.BarOf("cl");
            d.Callouts(new List<Co> { new Co(b[b.Length - 1], w * 0.5, dL.Mk, "\u00d8" + I(p["dL"]) + "a" + I(p["aL"]) + ", " + I(p["nL"]) + " l\u1edbp m\u1ed7i \u0111\u1ea7u") }, D / 2 + 10 * S, 7.5);
            d.ChainH(new[] { -D / 2, -w, w, D / 2 }, -D / 2, -D / 2 - 7 * S);
            d.Title(0, -D / 2 - 22 * S, "L\u01af\u1edaI TH\u00c9P \u0110\u1ea6U C\u1eccC");
            d.Enlarge(G("sDet") / d.S, G("sDet"));
            return d;
        }
        public static Dwg FootprintGiang(Mong it, double L)  // hinh chieu bang cua giang (net dut)
        {
            // The footprint is drawn at the layout scale sLay, with the name above the dashed
            // outline and b×h below it.
            double S = G("sLay");
            var d = new Dwg(S);
            double x = L / 2, y = it.P["b"] / 2;
            d.R(-x, -y, x, y, "BT", "DASHED");
            d.T(0, y + 0.8 * S, it.Name, 2.5, 'c', 'b'); d.T(0, -y - 0.8 * S, I(it.P["b"]) + "x" + I(it.P["h"]), 2.5, 'c', 't');
            return d;
        }
    }
    /// <summary>
    /// A plain record holding a position X, a name and a First flag.
    /// </summary>
    public class BeamCut { public double X; public string Name; public bool First; }
}
