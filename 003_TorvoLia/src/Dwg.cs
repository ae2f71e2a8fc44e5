using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // =====================================================================
    // BỘ VẼ CAD PHẲNG. Toạ độ logic (m hoặc ml đã đổi m); toạ độ mm = Tcad(...) * S.
    // Lớp (Ly): BT · KT(kích thước, ghi chú) · TEXT · THEP · CAT · TRUCKH · DAT · LOT · HATCH
    // =====================================================================
    public class Dwg
    {
        public double S;                  // mm/đơn vị modun
        public List<E> Es = new List<E>();
        public double BubD = 8, BubGap = 0.6, BubTick = 2, BubTxt = 3.5;   // ô trục: Ø8, vòng trong cách 0.6, vạch 2
        public Dwg(double s) { S = s; }

        public void L(double x1, double y1, double x2, double y2, string ly = "BT", string lt = null)
        { Es.Add(new E { T = 'L', X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Ly = ly, Lt = lt }); }
        public void P(IList<double[]> pts, bool cl, string ly = "BT", string lt = null)   // bỏ đỉnh trùng liền kề
        {
            var up = new List<double[]>();
            foreach (var p in pts)
            { if (up.Count > 0) { var q = up[up.Count - 1]; if (Math.Abs(q[0] - p[0]) < 0.01 && Math.Abs(q[1] - p[1]) < 0.01) continue; }
                up.Add(new[] { p[0], p[1] }); }
            // A polyline left with fewer than 2 distinct points is not stored.
            if (up.Count > 1) Es.Add(new E { T = 'P', Pts = up, Cl = cl, Ly = ly, Lt = lt });
        }
        public static List<double[]> Rect(double x1, double y1, double x2, double y2)
        { return new List<double[]> { new[] { x1, y1 }, new[] { x2, y1 }, new[] { x2, y2 }, new[] { x1, y2 } }; }
        public void R(double x1, double y1, double x2, double y2, string ly = "BT", string lt = null)
        { P(Rect(x1, y1, x2, y2), true, ly, lt); }
        public void C(double x, double y, double r, string ly = "BT", string lt = null)
        { Es.Add(new E { T = 'C', X1 = x, Y1 = y, R = r, Ly = ly, Lt = lt }); }
        public void D(double x, double y, double r, string ly = "THEP")
        { Es.Add(new E { T = 'D', X1 = x, Y1 = y, R = r, Ly = ly }); }
        public void Bar(double x, double y, double d)
        { D(x, y, Math.Max(d / 2, 0.55 * S), "THEP"); }
        public void T(double x, double y, string s, double h = 2.5, char ha = 'l', char va = 'b', double rot = 0, string ly = "TEXT", bool b = false)
        { Es.Add(new E { T = 'T', X1 = x, Y1 = y, S = s, H = h * S, Ha = ha, Va = va, Rot = rot, Ly = ly, Bold = b }); }

        // ---------- tô vật liệu (hatch) ----------
        public void Hatch(IList<double[]> poly, string pat, double sc, double ang = 0, string ly = "HATCH")
        { Es.Add(new E { T = 'X', Pts = poly.Select(p => new[] { p[0], p[1] }).ToList(), Pat = pat, Sc = sc * S, Ang = ang, Ly = ly }); }
        public void HatchLot(double x1, double y1, double x2, double y2)
        { R(x1, y1, x2, y2, "LOT"); Hatch(Rect(x1, y1, x2, y2), "AR-CONC", 0.028); }
        public void LotNote(double px, double py, double xEnd, double y)
        {
            var a = "BÊ TÔNG LÓT"; var b = (Ctx.GS("btLot") ?? "").ToUpper(CultureInfo.CurrentCulture);
            // The shelf width follows the longer of the two note lines.
            var gw = 1.25 * S * Math.Max(a.Length, b.Length) + 1.5 * S; var sx = xEnd - gw;
            L(px, py, xEnd, y, "KT"); L(sx, y, xEnd, y, "KT");
            // The second line goes below the shelf, and only when that text is not empty.
            T(sx + 0.5 * S, y + 0.8 * S, a, 2.5); if (b != "") T(sx + 0.5 * S, y - 0.8 * S, b, 2.5, 'l', 't');
        }

        // ---------- kích thước thẳng ----------
        // yr = đường công trình, yd = đường kích thước
        public void DimH(double x1, double x2, double yr, double yd)
        { if (Math.Abs(x2 - x1) < 1) return; Es.Add(new E { T = 'H', X1 = x1, X2 = x2, Y1 = yr, Y2 = yd, Ly = "KT" }); }
        public void DimV(double y1, double y2, double xr, double xd)
        { if (Math.Abs(y2 - y1) < 1) return; Es.Add(new E { T = 'V', Y1 = y1, Y2 = y2, X1 = xr, X2 = xd, Ly = "KT" }); }
        public void ChainH(IList<double> xs, double yr, double yd)
        { for (var i = 0; i + 1 < xs.Count; i++) DimH(xs[i], xs[i + 1], yr, yd); }
        public void ChainV(IList<double> ys, double xr, double xd)
        { for (var i = 0; i + 1 < ys.Count; i++) DimV(ys[i], ys[i + 1], xr, xd); }

        // ---------- cao độ: tam giác + gạch ngang + ghi số ±0.000 ----------
        public static string FmtElev(double v) { return Math.Abs(v) < 0.0005 ? "±0.000" : (v > 0 ? "+" : "") + v.ToString("0.000", CultureInfo.InvariantCulture); }
        public void Elev(double x, double y, double val, int side = -1) { ElevText(x, y, FmtElev(val), side); }
        public void ElevText(double x, double y, string txt, int side = -1)
        {
            var v = 1.4 * S; var y1 = y + 1.6 * v;
            P(new List<double[]> { new[] { x, y }, new[] { x - v, y1 }, new[] { x + v, y1 } }, true, "KT");
            L(x - 3 * S, y, x + 3 * S, y, "KT");
            L(x, y1, x + side * 13 * S, y1, "KT");
            // The text is offset 1.8 units toward the side and aligned away from the triangle.
            T(x + side * 1.8 * S, y1 + 0.6 * S, txt, 2.5, side < 0 ? 'r' : 'l', 'b', 0, "KT");
        }

        // Cắt nhãn ghi chú cốt thép dạng "Ø.. a.." / "Ø.. @..": tách trên|dưới để xếp 2 dòng trong 1 ô;
        // nhãn không có dạng đó → vẫn 1 dòng.
        public static void SplitLab(string lab, out string up, out string dn)
        {
            lab = lab ?? ""; up = lab; dn = "";
            // An 'a' at index 0, or no 'a' at all, falls back to '@'. A split happens only if a
            // 'Ø' comes before the split character. For example, "Ø12 a200" gives up "Ø12" and dn
            // "a200". "2Ø16" stays on one line.
            var k = lab.IndexOf('a'); if (k <= 0) k = lab.IndexOf('@');
            if (k > 0 && lab.IndexOf('Ø') >= 0 && lab.IndexOf('Ø') < k)
            { up = lab.Substring(0, k).Trim(); dn = lab.Substring(k).Trim(); }
        }
        public double LabW(string lab)
        { string u, d; SplitLab(lab, out u, out d); return 1.25 * S * Math.Max(u.Length, d.Length) + 1.6 * S; }
        public void Shelf(double x0, double y, object no, string lab, bool right = true)
        {
            var w = LabW(lab);
            if (right) { L(x0, y, x0 + w, y, "KT"); Key(x0 + w, y, no, lab); }
            else { L(x0 - w, y, x0, y, "KT"); Key(x0 - w, y, no, lab, false); }
        }
        // đoạn thẳng chéo "/" ngắn đánh dấu điểm chân đường dẫn
        public void Tick(double x, double y) { var t = 0.7 * S; L(x - t, y - t, x + t, y + t, "KT"); }

        // ghi chú tập hợp: các thanh cùng nhóm, mỗi thanh 1 dấu "/", 1 đường ray chung
        public void BarsTag(IList<double> xs, double y, double xEdge, object no, string lab)
        {
            // Nothing is drawn for an empty bar list.
            if (xs == null || xs.Count == 0) return;
            L(xs.Min(), y, xEdge, y, "KT");
            foreach (var x in xs) Tick(x, y);
            Shelf(xEdge, y, no, lab);
        }

        // dấu "/" tại thanh + đường dẫn tới giá nhãn
        public void Callout(double tx, double ty, double lx, double ly, object no, string lab)
        { Tick(tx, ty); L(tx, ty, lx, ly, "KT"); Shelf(lx, ly, no, lab); }

        // Đường dẫn của một nhãn trong nhóm:
        // hàng ngang / cột dọc / thẳng hàng chéo: 1 nét nối các thanh, trả về điểm gần giá nhất;
        // còn lại: mỗi thanh 1 đường tới (toX, toY), trả về null.
        public double[] GroupLine(Co c, double toX, double toY)
        {
            var p = new List<double[]> { new[] { c.Tx, c.Ty } }; p.AddRange(c.More);
            foreach (var q in p) Tick(q[0], q[1]);
            if (p.Count == 1) return p[0];
            var xmin = p.Min(q => q[0]); var xmax = p.Max(q => q[0]);
            var ymin = p.Min(q => q[1]); var ymax = p.Max(q => q[1]);
            // For a horizontal row, the returned end is the one nearer the shelf side, judged
            // against the row's midpoint.
            if (ymax - ymin < 0.5) { L(xmin, ymin, xmax, ymin, "KT"); return new[] { toX >= (xmin + xmax) / 2 ? xmax : xmin, ymin }; }  // hàng ngang
            // For a vertical column, the target y is clamped into the column, so the leader leaves
            // from the nearest point on it.
            if (xmax - xmin < 0.5) { L(xmin, ymin, xmin, ymax, "KT"); return new[] { xmin, Math.Max(ymin, Math.Min(ymax, toY)) }; }       // cột dọc
            var a = p.OrderBy(q => q[0]).ThenBy(q => q[1]).First(); var b = p.OrderBy(q => q[0]).ThenBy(q => q[1]).Last();
            { var ddx = b[0] - a[0]; var ddy = b[1] - a[1]; var len = Math.Sqrt(ddx * ddx + ddy * ddy);
                // The points count as collinear when each lies within 1 unit of the line through
                // the two extreme points. Groups shorter than 1 unit skip this test.
                if (len > 1 && p.All(q => Math.Abs((q[0] - a[0]) * ddy - (q[1] - a[1]) * ddx) / len < 1.0)) // chéo cũng vạch thẳng 1 nét
                {
                    L(a[0], a[1], b[0], b[1], "KT"); var ca = Math.Pow(a[0] - toX, 2) + Math.Pow(a[1] - toY, 2);
                    var cb = Math.Pow(b[0] - toX, 2) + Math.Pow(b[1] - toY, 2); return cb <= ca ? b : a;
                }
            }
            // chùm lệch nhau: mỗi thanh 1 đường, tất cả chụm về đúng 1 điểm trước giá
            foreach (var q in p) L(q[0], q[1], toX, toY, "KT");
            // Null tells the caller that the leaders already reach the shelf point.
            return null;
        }

        // Ghi chú về một cột giá tại xCol: xếp theo y, đẩy lên vừa đủ gap để các giá không chồng nhau.
        public void Callouts(List<Co> list, double xCol, double gap)
        {
            // Sorting by y first is required, because the push-up only ever moves shelves upward
            // relative to the previous one.
            list = list.Where(c => c != null).OrderBy(c => c.Ty).ToList();
            double last = -1e18;
            // Each shelf keeps its bar's y unless that would come closer than gap·S to the
            // previous shelf. For example, with gap 4, bars at y 0 and 1 get shelves at 0 and 4·S.
            foreach (var co in list) { co.Ly = Math.Max(co.Ty, last + gap * S); last = co.Ly; }   // đẩy lên vừa đủ
            foreach (var co in list)
            {
                if (co.More.Count == 0) { Callout(co.Tx, co.Ty, xCol, co.Ly, co.No, co.Lab); continue; }
                var g = GroupLine(co, xCol, co.Ly);
                if (g != null) L(g[0], g[1], xCol, co.Ly, "KT");
                Shelf(xCol, co.Ly, co.No, co.Lab);
            }
        }

        // Ghi chú thép trong khung tâm (0,0), nửa cạnh hx×hy: thanh hàng trên lên giá trên,
        // thanh hông ra cạnh bên rồi lên giá trên, thanh hàng dưới xuống giá dưới (nhãn labBot nếu có).
        public void FrameTag(IList<double[]> pts, double hx, double hy, double off, object no, string lab, string labBot = null)
        {
            if (pts == null || pts.Count == 0) return;
            var o = off * S; var xl = -hx - o; var xr = hx + o; var yt = hy + o; var yb = -hy - o;
            var ymax = pts.Max(q => q[1]); var ymin = pts.Min(q => q[1]);
            // A bar within 1 unit of the highest bar counts as top.
            var top = pts.Where(q => q[1] > ymax - 1).ToList();
            // A bottom bar is within 1 unit of the lowest bar and is not already top. When all
            // bars are level, they all go to top and no bottom shelf is drawn.
            var bot = pts.Where(q => q[1] < ymin + 1 && q[1] <= ymax - 1).ToList();
            var mid = pts.Where(q => q[1] <= ymax - 1 && q[1] >= ymin + 1).ToList();
            var left = mid.Where(q => q[0] < 0).ToList(); var right = mid.Where(q => q[0] >= 0).ToList();
            foreach (var p in top) L(p[0], p[1], p[0], yt, "KT");
            foreach (var p in left) L(p[0], p[1], xl, p[1], "KT");
            foreach (var p in right) L(p[0], p[1], xr, p[1], "KT");
            // The top rail starts at the left side line when there are left bars, otherwise at the
            // leftmost top bar.
            var x0 = left.Count > 0 ? xl : top.Count > 0 ? top.Min(q => q[0]) : xr;
            L(x0, yt, xr, yt, "KT");
            if (left.Count > 0) L(xl, yt, xl, left.Min(q => q[1]), "KT");
            if (right.Count > 0) L(xr, yt, xr, right.Min(q => q[1]), "KT");
            Shelf(xr, yt, no, lab);
            if (bot.Count > 0)
            {
                foreach (var p in bot) L(p[0], p[1], p[0], yb, "KT");
                L(bot.Min(q => q[0]), yb, xr, yb, "KT");
                // The bottom shelf uses labBot when given, otherwise the same label.
                Shelf(xr, yb, no, labBot ?? lab);
            }
        }

        // Ghi chú bên PHẢI, giá bám cạnh phải của khung (edgeX) ở mức giá; Py (nếu có) là mức giá mong muốn.
        public void CalloutsNear(List<Co> list, Func<double, double> edgeX, double off, double gap)
        {
            // A preferred level Py, when it is set, replaces the bar's own y for both sorting and
            // stacking.
            Func<Co, double> pref = c => double.IsNaN(c.Py) ? c.Ty : c.Py;
            list = list.Where(c => c != null).OrderBy(pref).ThenBy(c => c.Tx).ToList();
            double last = -1e18; var prevTwo = false;
            foreach (var co in list)
            {
                string u, d; SplitLab(co.Lab, out u, out d); var two = d != "";
                // A two-line label takes more height. The gap grows by 1.45× when either this
                // label or the one just below it has two lines.
                co.Ly = Math.Max(pref(co), last + gap * S * (two || prevTwo ? 1.45 : 1)); last = co.Ly; prevTwo = two;   // nhãn 2 dòng cần cách xa hơn
            }
            foreach (var co in list)
            {
                var fixedY = !double.IsNaN(co.Py);
                // A fixed level takes the frame edge at the shelf level only. Otherwise the
                // farther-right of the edges at the bar level and the shelf level is used, so the
                // leader clears the frame at both heights.
                var edge = fixedY ? edgeX(co.Ly) : Math.Max(edgeX(co.Ty), edgeX(co.Ly));
                var xs = edge + off * S; var fx = co.Tx; var fy = co.Ty;
                if (co.More.Count > 0)
                {
                    var g = GroupLine(co, xs, co.Ly);
                    // If the group is scattered, GroupLine has already drawn a leader from each
                    // bar to the shelf point, so only the shelf remains to draw.
                    if (g == null) { Shelf(xs, co.Ly, co.No, co.Lab); continue; }
                    fx = g[0]; fy = g[1];
                }
                else Tick(co.Tx, co.Ty);
                // A leader goes straight to the shelf when the level is fixed or the shelf is
                // within 0.5 of the bar's height. Otherwise it runs horizontally, then diagonally.
                if (fixedY || Math.Abs(co.Ly - fy) < 0.5) L(fx, fy, xs, co.Ly, "KT");
                else { var xb = Math.Max(fx, edge + 0.8 * S); L(fx, fy, xb, fy, "KT"); L(xb, fy, xs, co.Ly, "KT"); }   // ra ngang khỏi khung rồi mới chéo tới giá
                Shelf(xs, co.Ly, co.No, co.Lab);
            }
        }

        // Như CalloutsNear nhưng giá nằm bên TRÁI khung.
        public void CalloutsNearL(List<Co> list, Func<double, double> edgeX, double off, double gap)
        {
            list = list.Where(c => c != null).OrderBy(c => c.Ty).ThenBy(c => c.Tx).ToList();
            double last = -1e18; var prevTwo = false;
            foreach (var co in list)
            {
                string u, d; SplitLab(co.Lab, out u, out d); var two = d != "";
                co.Ly = Math.Max(co.Ty, last + gap * S * (two || prevTwo ? 1.45 : 1)); last = co.Ly; prevTwo = two;
            }
            foreach (var co in list)
            {
                Tick(co.Tx, co.Ty);
                // The shelf is placed left of the more-leftward frame edge at the bar level or the
                // shelf level.
                var xs = Math.Min(edgeX(co.Ty), edgeX(co.Ly)) - off * S;
                var p = new List<double[]> { new[] { co.Tx, co.Ty } }; p.AddRange(co.More);
                foreach (var m in co.More) Tick(m[0], m[1]);
                // Bars lying on the shelf's own level share one horizontal line, starting from the
                // rightmost of them. Every other bar gets its own leader to the shelf.
                var row = p.Where(q => Math.Abs(q[1] - co.Ly) < 0.5).ToList();
                if (row.Count > 0) L(row.Max(q => q[0]), co.Ly, xs, co.Ly, "KT");
                foreach (var t in p.Where(q => Math.Abs(q[1] - co.Ly) >= 0.5)) L(t[0], t[1], xs, co.Ly, "KT");
                Shelf(xs, co.Ly, co.No, co.Lab, false);
            }
        }

        // đai đơn: ôm thanh ở hai đầu (yB, yT), hai móc 45° quay vào trong
        public void Tie(double xc, double yB, double yT, double dia, double barD)
        {
            // The hook length is at least 50, or 6 times the tie diameter when that is larger.
            var r = barD / 2 + dia / 2; var c45 = 0.7071; var hk = Math.Max(50, 6 * dia);
            P(new List<double[]> {
                new[] { xc - r + hk * c45, yT - hk * c45 }, new[] { xc - r, yT }, new[] { xc - r * c45, yT + r * c45 }, new[] { xc, yT + r },
                new[] { xc + r * c45, yT + r * c45 }, new[] { xc + r, yT }, new[] { xc + r, yB }, new[] { xc + r * c45, yB - r * c45 },
                new[] { xc, yB - r }, new[] { xc - r * c45, yB - r * c45 }, new[] { xc - r, yB }, new[] { xc - r + hk * c45, yB + hk * c45 } }, false, "THEP");
        }

        // đai kín chữ nhật + 2 móc 45° ở góc trên trái
        public void Hoop(double x0, double y0, double x1, double y1, double dia, double barD = 0)
        {
            P(Rect(x0, y0, x1, y1), true, "THEP");
            // Without a given bar diameter, one of 2·dia is assumed for the corner bend.
            if (barD <= 0) barD = 2 * dia;
            var cx = x0 + dia / 2 + barD / 2; var cy = y1 - dia / 2 - barD / 2;
            var r = barD / 2 + dia / 2; var c45 = 0.7071;
            // The hook length is at least 75, or 10·dia, but never more than half the hoop's
            // shorter side.
            var hk = Math.Min(Math.Max(75, 10 * dia), 0.5 * Math.Min(x1 - x0, y1 - y0));
            foreach (var s in new[] { 1, -1 })
            { var hx = cx + s * r * c45; var hy = cy + s * r * c45; L(hx, hy, hx + hk * c45, hy - hk * c45, "THEP"); }
        }

        // Ghi chú nhóm thép ở mép trên (top) hoặc dưới khung: mỗi thanh 1 nhánh thẳng đứng tới giá
        // riêng của nhóm; nhánh bị thanh nhóm khác chặn thì bẻ chéo 45° sang chỗ trống trước.
        // Các giá xếp tầng cách nhau 6 đơn vị, nhóm hẹp gần mép hơn, nhãn nằm bên trái xLeft.
        // Trả về mức giá cuối cùng.
        public double GroupTagsL(List<Co> groups, bool top, double yEdge, double xLeft)
        {
            var all = groups.Where(g => g != null).Select(g =>
            { var P = new List<double[]> { new[] { g.Tx, g.Ty } }; P.AddRange(g.More); return new { C = g, P }; }).ToList();
            var sg = top ? 1.0 : -1.0;
            var gap = 1.8 * S;                       // khoảng tránh giữa nhánh và thanh khác
            var xc = all.Count > 0 ? all.SelectMany(g => g.P).Average(q => q[0]) : 0.0;   // tâm cụm
            Func<int, double, double, bool> blocked = (gi, x, yFrom) =>
                all.Where((g, k) => k != gi).SelectMany(g => g.P).Any(o => Math.Abs(o[0] - x) < gap && sg * (o[1] - yFrom) > -gap);
            var legs = all.Select((g, gi) => g.P.Select(q =>                   // mỗi thanh 1 nhánh
            {
                // The start point is nudged 0.01 toward the edge so the bar's own height does not
                // count as its obstacle.
                if (!blocked(gi, q[0], q[1] + sg * 0.01)) return new[] { q[0], q[1], q[0], q[1] };   // đi thẳng được
                // Depth is the farthest distance toward the edge of the bars blocking this one.
                // The diagonal must clear all of them.
                var depth = all.Where((h, k) => k != gi).SelectMany(h => h.P).Where(o => Math.Abs(o[0] - q[0]) < gap && sg * (o[1] - q[1]) > 0)
                    .Select(o => Math.Abs(o[1] - q[1])).DefaultIfEmpty(0).Max();
                var outward = q[0] > xc + 0.01 ? -1.0 : 1;             // phía ngoài tâm cụm
                foreach (var k in new[] { 1.0, 1.5, 2.0, 2.5 })
                foreach (var s in new[] { outward, -outward })         // thử phía ngoài trước, rồi phía trong
                {
                    // The detour grows from max(depth, 2.5·S) in steps of 1×, 1.5×, 2× and 2.5×.
                    // The outward side is tried first at each size. If every try is blocked, the
                    // leg goes straight anyway.
                    var d = Math.Max(depth, 2.5 * S) * k; var mx = q[0] + s * d; var my = q[1] + sg * d;
                    if (!blocked(gi, mx, my)) return new[] { q[0], q[1], mx, my };
                }
                return new[] { q[0], q[1], q[0], q[1] };
            }).ToList()).ToList();
            // A group's width is the spread of its leg ends. Narrow groups get shelf tiers closer
            // to the edge, so their legs cross fewer other rails.
            Func<int, double> order = i => legs[i].Max(l => l[2]) - legs[i].Min(l => l[2]);   // nhóm HẸP hơn xếp GẦN mép hơn
            var idx = Enumerable.Range(0, all.Count).OrderBy(i => order(i)).ThenBy(i => legs[i].Max(l => l[2])).ToList();
            var x1 = xLeft - 2 * S; var yL = yEdge;
            for (var k = 0; k < idx.Count; k++)
            {
                // Tiers start 4.5 units above the top edge or 5 units below the bottom edge, then
                // step 6 units apart.
                yL = top ? yEdge + (4.5 + 6 * k) * S : yEdge - (5 + 6 * k) * S;
                var g = all[idx[k]];
                // A leg whose end equals its start has no diagonal; only the vertical part is
                // drawn.
                foreach (var s in legs[idx[k]]) { if (s[0] != s[2] || s[1] != s[3]) L(s[0], s[1], s[2], s[3], "KT"); L(s[2], s[3], s[2], yL, "KT"); }
                L(x1, yL, legs[idx[k]].Max(l => l[2]), yL, "KT");
                Shelf(x1, yL, g.C.No, g.C.Lab, false);
            }
            return yL;
        }

        // thép đai: đường định vị thẳng đứng + dấu "/" tại mỗi loạt đai, ray ngang tới giá
        public void StirrupTag(double x, IList<double> ys, double yLead, double xKey, object no, string lab)
        {
            // Nothing is drawn for an empty list of stirrup levels.
            if (ys == null || ys.Count == 0) return;
            var t = 0.7 * S;
            L(x, ys.Min(), x, ys.Max(), "KT");
            foreach (var y in ys) L(x - t, y - t, x + t, y + t, "KT");   // mọi loạt đai đều dấu "/" như nhau
            L(x, yLead, xKey, yLead, "KT"); Shelf(xKey, yLead, no, lab);
        }

        // Cạnh PHẢI của đa giác ở mỗi cao độ y (không giả thiết lồi);
        // y nằm ngoài biên thì lấy cạnh phải của đỉnh hoặc đáy gần nhất.
        public static Func<double, double> RightEdge(IList<double[]> poly)
        {
            var pts = poly.ToList();
            return y =>
            {
                double best = double.NegativeInfinity;
                for (var i = 0; i < pts.Count; i++)
                {
                    var p0 = pts[i]; var p1 = pts[(i + 1) % pts.Count];
                    var lo = Math.Min(p0[1], p1[1]); var hi = Math.Max(p0[1], p1[1]);
                    // A tolerance of 1e-6 keeps heights exactly at a vertex from slipping between
                    // its two edges.
                    if (y < lo - 1e-6 || y > hi + 1e-6) continue;
                    // A horizontal edge at this height contributes its right end. Other edges are
                    // interpolated linearly.
                    var x = Math.Abs(p1[1] - p0[1]) < 1e-9 ? Math.Max(p0[0], p1[0]) : p0[0] + (p1[0] - p0[0]) * (y - p0[1]) / (p1[1] - p0[1]);
                    if (x > best) best = x;
                }
                if (double.IsNegativeInfinity(best))
                {
                    var ymax = pts.Max(p => p[1]); var ymin = pts.Min(p => p[1]);
                    // Above or below the polygon, the rightmost vertex on the nearest top or
                    // bottom level is used. If none is found, the rightmost vertex overall is
                    // used.
                    var side = pts.Where(p => Math.Abs(p[1] - (y > ymax ? ymax : ymin)) < 1e-6).ToList();
                    best = side.Count > 0 ? side.Max(p => p[0]) : pts.Max(p => p[0]);
                }
                return best;
            };
        }

        // ---------- chú thích số hiệu thanh ----------
        // dấu "/" tại thanh, đường dẫn tới (bx, by) rồi giá nhãn bên phải
        public void Tag(double tx, double ty, double bx, double by, object no, string lab)
        { Tick(tx, ty); L(tx, ty, bx, by, "KT"); Shelf(bx, by, no, lab); }

        // ---------- ô số hiệu thép + nhãn (1 hoặc 2 dòng) ----------
        public void Key(double x, double y, object no, string lab, bool right = true, bool oneLine = false)
        {
            string up, dn; SplitLab(lab, out up, out dn);
            // Va encodes the line mode: '0' forces one line, '1' and '2' follow SplitLab.
            Es.Add(new E { T = 'K', X1 = x, Y1 = y, R = 2.5 * S, H = 2.5 * S,
                S = lab ?? "",
                Pat = Convert.ToString(no, CultureInfo.InvariantCulture),
                Ly = "KT", Ha = right ? 'r' : 'l', Va = oneLine ? '0' : (dn != "" ? '2' : '1') });   // 0 = ép 1 dòng, 1 = 1 dòng, 2 = 2 dòng
        }

        // ---------- ghi chú chung cho nhóm thanh ----------
        // yLine: mức đường ghi chú (thường = mép trên/dưới khung); xEnd: đầu ray đường giá
        public void GroupTag(IList<double[]> pts, double yLine, double xEnd, object no, string lab)
        {
            if (pts == null || pts.Count == 0) return;
            foreach (var p in pts) L(p[0], p[1], p[0], yLine, "KT");      // thanh nối tới đường định vị
            // The rail reaches at least past the rightmost bar by one label width, so the key box
            // does not overlap the bars.
            var xl = pts.Min(p => p[0]); var xr = Math.Max(xEnd, pts.Max(p => p[0]) + LabW(lab));
            L(xl, yLine, xr, yLine, "KT"); Key(xr, yLine, no, lab);
        }

        // giá trên 1 hàng ở mức y, xếp trái→phải không chồng nhau
        public void TagRow(List<Co> list, double y)
        {
            list = list.Where(c => c != null).OrderBy(c => c.Tx).ToList();
            var g = 2.5 * S; double prev = -1e18;
            foreach (var co in list)
            {
                var w = LabW(co.Lab) + 2 * g + 1.5 * S;
                // Each shelf starts at its bar's x, or just after the previous shelf's width if
                // that is farther right.
                var x = Math.Max(co.Tx, prev); prev = x + w;
                if (co.More.Count == 0) Tag(co.Tx, co.Ty, x, y, co.No, co.Lab);
                else
                { var g2 = GroupLine(co, x, y); if (g2 != null) L(g2[0], g2[1], x, y, "KT"); Shelf(x, y, co.No, co.Lab); }
            }
        }

        // mặt đất: gạch chéo bên dưới
        public void Ground(double x1, double x2, double y)
        {
            // A ground line shorter than 1 unit is skipped. The hatch strokes are spaced 2.4 units
            // apart.
            if (x2 - x1 < 1) return;
            L(x1, y, x2, y, "DAT");
            var se = 2.4 * S; var l = 1.5 * S;
            for (var x = x1 + se; x <= x2; x += se) L(x, y, x - l * 0.7, y - l, "DAT");
        }
        // dấu ngắt hình (đường gãy) trên đoạn ngang x1..x2
        public void Brk(double x1, double x2, double y)
        {
            var m = (x1 + x2) / 2; var h = 1.4 * S;
            P(new List<double[]> { new[] { x1 - S, y }, new[] { m - h, y }, new[] { m - h / 2, y + h }, new[] { m + h / 2, y - h }, new[] { m + h, y }, new[] { x2 + S, y } }, false, "BT");
        }
        // dấu mặt cắt: vạch dài 5 trên lớp CAT + tên mặt cắt đậm
        public void SecMark(double x, double y, double dx, double dy, string lab, double vx = 0, double vy = 0)
        {
            L(x, y, x + dx * 5 * S, y + dy * 5 * S, "CAT");
            T(x + dx * 2.5 * S + vx * 3.5 * S, y + dy * 2.5 * S + vy * 3.5 * S, lab, 5, 'c', 'm', 0, "TEXT", true);
        }

        // bán kính ngoài của ô trục tính cả vạch
        public double BubR { get { return (BubD / 2 + BubTick) * S; } }
        // Tên trục: "_" thì không ghi; tối đa 3 ký tự thì vẽ ô tròn; dài hơn chỉ ghi chữ.
        public void AxisTag(double x, double y, string name)
        {
            if (name == "_") return;
            // A null name counts as short and gets a bubble.
            if ((name ?? "").Length <= 3) { AxisBubble(x, y, name); return; }
            T(x, y, name, BubTxt * 0.8, 'c', 'm', 0, "TEXT");
        }

        // Ô trục: vòng tròn BubD (+ vòng trong cách BubGap) + 4 vạch chữ thập BubTick,
        // tên cỡ BubTxt. BubGap/BubTick để 0 thì không vẽ phần tương ứng.
        public void AxisBubble(double x, double y, string name)
        {
            var r = BubD / 2 * S; var t = BubTick * S;
            C(x, y, r, "TRUCKH");
            // The inner ring is drawn only when the gap is positive and smaller than the radius.
            if (BubGap > 0 && BubGap * 2 < BubD) C(x, y, r - BubGap * S, "TRUCKH");
            if (t > 0) { L(x + r, y, x + r + t, y, "TRUCKH"); L(x - r, y, x - r - t, y, "TRUCKH"); L(x, y + r, x, y + r + t, "TRUCKH"); L(x, y - r, x, y - r - t, "TRUCKH"); }
            T(x, y, name ?? "", BubTxt, 'c', 'm', 0, "TEXT");
        }
        // tên hình (đậm, cỡ 5) + gạch dưới + dòng phụ (tỉ lệ) nếu có
        public void Title(double x, double y, string a, string b = null)
        {
            T(x, y, a, 5, 'c', 'b', 0, "TEXT", true);
            // The underline width is estimated at 2.75 units per character of the bold title.
            var w = 2.75 * S * a.Length;
            L(x - w / 2, y - 1.5 * S, x + w / 2, y - 1.5 * S, "CAT");
            if (b != null) T(x, y - 6.5 * S, b, 3.5, 'c', 'b');
        }
        // phóng to toàn hình theo k rồi đặt tỉ lệ mới; k=1 thì chỉ đổi tỉ lệ
        public void Enlarge(double k, double newS)
        {
            // When k is 1 only the scale changes, because multiplying every coordinate by 1 would
            // do nothing.
            if (Math.Abs(k - 1) < 1e-9) { S = newS; return; }
            foreach (var e in Es)
            {
                // Radius, text height and hatch scale grow with the coordinates. S is replaced
                // only after the loop, so every entity is scaled by k alone.
                e.X1 *= k; e.Y1 *= k; e.X2 *= k; e.Y2 *= k; e.R *= k; e.H *= k; e.Sc *= k;
                if (e.Pts != null) foreach (var p in e.Pts) { p[0] *= k; p[1] *= k; }
                // A dimension's extension-line factor Lf is divided by k, so its length in mm
                // stays the same after geometry grows k times. An unset Lf of 0 counts as 1; for
                // example, k = 2 gives Lf = 0.5.
                if (e.T == 'H' || e.T == 'V') e.Lf = (e.Lf == 0 ? 1 : e.Lf) / k;   // chiều dài gióng giữ nguyên mm
            }
            S = newS;
        }

        // tịnh tiến toàn bộ hình
        public void Translate(double dx, double dy)
        {
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return;
            foreach (var e in Es)
            {
                // Polyline and hatch entities carry their geometry only in Pts. Their X1..Y2
                // fields are not read by them, so the switch below leaves them alone.
                if (e.Pts != null) foreach (var p in e.Pts) { p[0] += dx; p[1] += dy; }
                switch (e.T)
                {
                    case 'H': case 'L': case 'V': e.X1 += dx; e.X2 += dx; e.Y1 += dy; e.Y2 += dy; break;
                    // Circles, dots, key boxes and text are anchored at a single point. R and H
                    // are sizes, not positions, so they stay unchanged.
                    case 'C': case 'D': case 'K': case 'T': e.X1 += dx; e.Y1 += dy; break;
                }
            }
        }

        // ---------- khung bao toàn hình (đơn vị logic); hình rỗng → (0,0)-(1,1) ----------
        public Bnd Bounds()
        {
            var b = new Bnd();
            foreach (var e in Es)
                switch (e.T)
                {
                    case 'L': b.Add(e.X1, e.Y1); b.Add(e.X2, e.Y2); break;
                    case 'P': case 'X': foreach (var p in e.Pts) b.Add(p[0], p[1]); break;   // X=hatch cũng đo vùng
                    case 'C': case 'D': b.Add(e.X1 - e.R, e.Y1 - e.R); b.Add(e.X1 + e.R, e.Y1 + e.R); break;
                    case 'K':   // ô số hiệu + chiều dài nhãn về phía giá
                        { var w = LabW(e.S);
                          // A key with Ha 'r' puts its label text to the left of the anchor, over
                          // the label width. The numbered box of diameter 2R sits to the right. Ha
                          // 'l' mirrors this.
                          if (e.Ha == 'r') { b.Add(e.X1 - w, e.Y1 - e.R); b.Add(e.X1 + 2 * e.R, e.Y1 + e.R); }
                          else { b.Add(e.X1 - 2 * e.R, e.Y1 - e.R); b.Add(e.X1 + w, e.Y1 + e.R); } } break;
                    // Horizontal dimensions reserve room around the dimension line: 4 units above
                    // it when it sits above the measured feature and 2 units below otherwise, plus
                    // 1.5 units past each end for the ticks.
                    case 'H': b.Add(e.X1, e.Y1); b.Add(e.X2, e.Y1); b.Add(e.X1, e.Y2 + (e.Y2 > e.Y1 ? 4 : -2) * S); b.Add(e.X2 + 1.5 * S, e.Y2); b.Add(e.X1 - 1.5 * S, e.Y2); break;
                    // This mirrors the horizontal case: 2 units outward on one side and 4 on the
                    // other, plus 1.5 units past each end.
                    case 'V': b.Add(e.X1, e.Y1); b.Add(e.X1, e.Y2); b.Add(e.X2 + (e.X2 > e.X1 ? 2 : -4) * S, e.Y1); b.Add(e.X2, e.Y2 + 1.5 * S); b.Add(e.X2, e.Y1 - 1.5 * S); break;
                    case 'T':  // hộp chữ ước theo chiều dài chuỗi, căn theo Ha/Va, xoay theo Rot
                        { var L = 0.55 * e.H * e.S.Length; var H = e.H;
                          var dx = e.Ha == 'c' ? -L / 2 : e.Ha == 'r' ? -L : 0.0;
                          // Baseline text puts about 20% of its height below the anchor for
                          // descenders.
                          var dy = e.Va == 'm' ? -H / 2 : e.Va == 't' ? -H : -0.2 * H;
                          var A = e.Rot * Math.PI / 180; var cs = Math.Cos(A); var sn = Math.Sin(A);
                          // All four corners are rotated about the anchor, so rotated text is
                          // still fully enclosed.
                          foreach (var c in new[] { new[] { dx, dy }, new[] { dx + L, dy }, new[] { dx, dy + H }, new[] { dx + L, dy + H } })
                              b.Add(e.X1 + c[0] * cs - c[1] * sn, e.Y1 + c[0] * sn + c[1] * cs); } break;
                }
            // An empty drawing returns a unit box so callers never get an empty or inverted
            // extent.
            if (b.Empty) { b.Add(0, 0); b.Add(1, 1); }
            return b;
        }
    }
}
