/*
 * Builds the drawings for foundation elements: the plan and the two cross-sections of a "don" or
 * "coc" footing, the "bang" section, bar shape sketches, the steel schedule with its notes, the
 * view set for each element type, two-column view placement, plan footprints and the axis grid.
 * Detail is the entry point; it computes one Res through Calc.Run and hands it with the element's
 * parameter dictionary P to the builders. Every builder reads shared settings through G, creates
 * its own Dwg at scale S, and places geometry in millimetres about the element centre. Annotation
 * offsets are multiples of S. Each dimension is tagged by taking d.Es.Count before the dimension
 * call and passing it to PvParam.Tag with a parameter key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
public static class Views
{
    /// <summary>
    /// Every builder reads its settings through this: the scale sDet or sLay, the covers a and c,
    /// the thickness tl and the overhang el.
    /// </summary>
    static double G(string k) => Ctx.G(k);
    static string I(double v) => Calc.I(v);
    /// <summary>
    /// Two-element {x, y} array; this is the point form used for every polyline and callout list
    /// below.
    /// </summary>
    static double[] pt(double x, double y) => new[] { x, y };

    // ---------- Móng bản ----------
    public static Dwg PlanPad(Mong it, Res r)
    {
        // Plan of a "don" footing or a "coc" element with piles, centred on the footing with the
        // column at (ex, ey). Drawing order is: outlines, sloped top, piles, bottom bars, column,
        // axes, section marks, dimensions, callouts, notes and title.
        var p = it.P;
        // S scales every annotation offset below, so 10 * S is a distance in model millimetres
        // that stays the same size on paper.
        double S = G("sDet"), a = G("a"), c = G("c"), el = G("el");
        var d = new Dwg(S);
        bool coc = it.Type == "coc";
        double hx = p["A"] / 2, hy = p["B"] / 2, ex = p["ex"], ey = p["ey"];
        // An offset of more than 0.5 mm on either axis counts as eccentric. That adds the
        // footing-centre mark and the offset note line further down.
        bool eco = Math.Abs(ex) > 0.5 || Math.Abs(ey) > 0.5;
        // The cut-corner outline and the second column are only looked at for "coc". For "don"
        // both flags stay false even if the parameters are set.
        bool cut = coc && PadShape.Cut(p);
        bool col2 = coc && PadShape.Col2(p);
        if (cut)
        {
            // The LOT outline is the concrete outline grown by el. Both use the same
            // PadShape.Outline call with a different offset.
            d.P(PadShape.Outline(p, el), true, "LOT", "DASHED");   // mép lót
            d.P(PadShape.Outline(p, 0),  true, "BT");
        }
        else
        {
            d.R(-hx - el, -hy - el, hx + el, hy + el, "LOT", "DASHED"); // mép lót
            d.R(-hx, -hy, hx, hy, "BT");
        }
        // A sloped top exists only for non-"coc" footings whose h is above r.H1. The top rectangle
        // r.Xt0..r.Yt1 is drawn, and each footprint corner is joined to its top corner.
        if (!coc && p["h"] > r.H1)
        {
            var xs = new[] { r.Xt0, r.Xt1 }; var ys = new[] { r.Yt0, r.Yt1 };
            d.R(r.Xt0, r.Yt0, r.Xt1, r.Yt1, "BT");
            for (int ai = 0; ai < 2; ai++) for (int bi = 0; bi < 2; bi++)
            {
                double cx = ai == 0 ? -hx : hx, cy = bi == 0 ? -hy : hy;
                // A corner that lies within 1 mm of its top corner on both axes gets no slope
                // line, because that face is vertical.
                if (Math.Abs(cx - xs[ai]) > 1 || Math.Abs(cy - ys[bi]) > 1) d.L(cx, cy, xs[ai], ys[bi], "BT");
            }
        }
        if (coc) foreach (var pile in r.Piles)
        {
            // The pile marker is a circle when shape is positive and a square of side Dc
            // otherwise. The short crossing lines are half the pile radius long on each side of
            // the centre.
            double rr = p["Dc"] / 2; double x = pile[0], y = pile[1];
            if (p["shape"] > 0) d.C(x, y, rr, "COC", "DASHED");
            else d.R(x - rr, y - rr, x + rr, y + rr, "COC", "DASHED");
            d.L(x - rr * 0.5, y, x + rr * 0.5, y, "TRUC");
            d.L(x, y - rr * 0.5, x, y + rr * 0.5, "TRUC");
        }
        // BarOf can return null for any of these. The "v" bars are counted into the spread totals,
        // so base and "v" bars share one even spacing across the footing.
        var b1 = r.BarOf("b1"); var b2 = r.BarOf("b2");
        var b1v = r.BarOf("b1v"); var b2v = r.BarOf("b2v");
        // Spread gets the inner width B - 2a and the combined count. For example, b1.N = 10 and
        // b1v.N = 2 spread 12 rows; a missing b1 gives a count of 0.
        var ys1 = Calc.Spread(p["B"] - 2 * a, b1 != null ? b1.N + (b1v != null ? b1v.N : 0) : 0);
        var xs1 = Calc.Spread(p["A"] - 2 * a, b2 != null ? b2.N + (b2v != null ? b2v.N : 0) : 0);
        // In the cut case, spacing-driven PadShape.Pos replaces Spread. The base bar falls back to
        // its "v" variant so that callouts still have a label when only the "v" bar exists.
        if (cut)
        {
            // Đài cắt góc: vị trí thanh theo hình dạng đài
            ys1 = PadShape.Pos(p, true,  p["s1"]);
            xs1 = PadShape.Pos(p, false, p["s2"]);
            if (b1 == null) b1 = b1v;
            if (b2 == null) b2 = b2v;
        }

        // Only half of each mesh is drawn, from the column axis toward the farther edge. hx - ex
        // >= hx + ex holds when ex <= 0, so sigX = 1 picks +x. For example, ex = -200 and hx =
        // 1000 compare 1200 >= 800.
        int sigX = hx - ex >= hx + ex ? 1 : -1;
        int sigY = hy - ey >= hy + ey ? 1 : -1;
        // Mép trong lớp bảo vệ của đài cắt góc
        var inner = cut ? PadShape.Outline(p, -a) : null;
        double fullX = p["A"] - 2 * a, fullY = p["B"] - 2 * a;
        // chord(v, true) gives the [x0, x1] span of a bar along x at height v, and chord(v, false)
        // the [y0, y1] span of a bar along y. The cut case clips against the cover outline, which
        // can return null; the rectangle case always spans the inner cover width.
        Func<double, bool, double[]> chord = (v, tx) => cut ? PadShape.Chord(inner, v, tx)
            : (tx ? new[] { -hx + a, hx - a } : new[] { -hy + a, hy - a });
        // The 1 mm tolerance keeps a bar lying on the column axis. Positions outside the clipped
        // outline, where chord is null, are dropped, so XE and YE below never see a null span.
        var bacY = ys1.Where(y => (y - ey) * sigY >= -1 && chord(y, true) != null).ToArray(); // bắt đầu ngoài cột (dọc A)
        var bacX = xs1.Where(x => (x - ex) * sigX >= -1 && chord(x, false) != null).ToArray(); // bắt đầu ngoài cột (dọc B)
        Func<double, double> XE = y => { var cc = chord(y, true); return sigX > 0 ? cc[1] : cc[0]; }; // đầu thanh
        Func<double, double> YE = x => { var cc = chord(x, false); return sigY > 0 ? cc[1] : cc[0]; };
        // A bar is drawn only if its far end lies strictly beyond the column axis on the chosen
        // side. The line runs from the axis to that end.
        if (b1 != null) foreach (var y in bacY) if ((XE(y) - ex) * sigX > 0) d.L(ex, y, XE(y), y, "THEPMB");
        if (b2 != null) foreach (var x in bacX) if ((YE(x) - ey) * sigY > 0) d.L(x, ey, x, YE(x), "THEPMB");

        // The column is outlined and hatched. The second rectangle, inset by c, goes on layer
        // THEP, and the points in r.Nb.Pts are drawn at diameter dc.
        double ncx = p["bc"] / 2, ncy = p["hc"] / 2;
        var col = Dwg.Rect(ex - ncx, ey - ncy, ex + ncx, ey + ncy);
        d.P(col, true, "BT");
        d.Hatch(col, "ANSI31", 0.6, 0, "HATCH");                 // hatch cột
        d.R(ex - ncx + c, ey - ncy + c, ex + ncx - c, ey + ncy - c, "THEP");
        foreach (var q in r.Nb.Pts) d.Bar(q[0], q[1], p["dc"]);

        // Also requires r.Nb2, so a second column flagged in the parameters but with no bar layout
        // is not drawn.
        if (col2 && r.Nb2 != null)                               // cột phụ
        {
            var c2 = PadShape.Col2Rect(p, 0); d.P(c2, true, "BT");
            d.Hatch(c2, "ANSI31", 0.6, p["rot2"], "HATCH");
            d.P(PadShape.Col2Rect(p, c), true, "THEP");
            foreach (var q in r.Nb2.Pts) d.Bar(q[0], q[1], p["dc2"]);
        }

        // The two CENTER axes pass through the column centre, not the footing centre, and reach 10
        // * S beyond the LOT outline.
        double m2x = hx + el + 10 * S, m2y = hy + el + 10 * S;
        d.L(-m2x, ey, m2x, ey, "TRUC", "CENTER");
        d.L(ex, -m2y, ex, m2y, "TRUC", "CENTER");
        if (eco)
        {
            // Dấu tâm đài/đế
            d.L(-hx * 0.3, 0, hx * 0.3, 0, "TRUC");
            d.L(0, -hy * 0.3, 0, hy * 0.3, "TRUC");
        }

        // Marks "1" sit on the column's y axis and marks "2" on its x axis. The left and bottom
        // marks are placed 23 * S and 19 * S out, the right and top ones only 3 * S out.
        double sxr = hx + el + 3 * S, syr = hy + el + 3 * S;
        double sxr2 = hx + el + 23 * S, syr2 = hy + el + 19 * S;
        d.SecMark(-sxr2, ey, -1, 0, "1", 0, 1);
        d.SecMark(sxr, ey, 1, 0, "1", 0, 1);
        d.SecMark(ex, -syr2, 0, -1, "2", -1, 0);
        d.SecMark(ex, syr, 0, 1, "2", -1, 0);

        // Dimension stations per axis: footing edges and column faces, plus pile centres, the
        // cut-corner inner edges (both in x, only the top one in y) and the second column centre.
        // With kcMongNhan on, pile stations within 1 mm of the column axis are left out.
        var us = new List<double> { -hx, hx, ex - ncx, ex + ncx };
        var vs = new List<double> { -hy, hy, ey - ncy, ey + ncy };
        bool mnDv = G("kcMongNhan") > 0;
        if (coc) { us.AddRange(r.Piles.Select(q => q[0]).Where(v => !mnDv || Math.Abs(v - ex) > 1)); vs.AddRange(r.Piles.Select(q => q[1]).Where(v => !mnDv || Math.Abs(v - ey) > 1)); }
        if (cut) { us.Add(-hx + p["vx"]); us.Add(hx - p["vx"]); vs.Add(hy - p["vy"]); } // mép trong phần cắt góc
        if (col2) { us.Add(p["ex2"]); vs.Add(p["ey2"]); }                          // tâm cột phụ
        // Tra khoá kích thước mặt bằng
        Func<double, double, double, double, bool> mSbSeg = (u0, u1, w0, w1) => Math.Abs(u0 - w0) < 0.5 && Math.Abs(u1 - w1) < 0.5;
        // Maps a dimension span to an editable parameter key, or null when nothing matches within
        // 0.5 mm at both ends. The edge-to-column spans use factor 2 and offset 2n -/+ 2C. For
        // example L = 1000, C = 100, n = 200 gives the span -1000..-100, length 900, and 2 * 900 +
        // 400 - 200 = 2000 = A.
        Func<bool, double, double, string> mapDim = (hor, u0, u1) =>
        {
            double L = hor ? hx : hy, C = hor ? ex : ey, n = hor ? ncx : ncy;
            string A = hor ? "A" : "B";
            if (mSbSeg(u0, u1, -L - el, -L) || mSbSeg(u0, u1, L, L + el)) return "g:el";
            if (mSbSeg(u0, u1, -L, L)) return A;
            if (mSbSeg(u0, u1, C - n, C + n)) return hor ? "bc" : "hc";
            if (mSbSeg(u0, u1, -L, C - n)) return PvParam.MapKey(A, 2, 2 * n - 2 * C, "Mép đế → cổ móng (đổi cạnh " + A + ")");
            if (mSbSeg(u0, u1, C + n, L)) return PvParam.MapKey(A, 2, 2 * n + 2 * C, "Cổ móng → mép đế (đổi cạnh " + A + ")");
            return null;
        };
        // Draws consecutive dimensions between adjacent stations. tk records the entity count
        // before each dimension call, so PvParam.Tag is handed exactly the entities that call
        // added.
        Action<bool, List<double>, double, double> dsA = (hor, us_, r0, r1) =>
        {
            for (int i = 0; i + 1 < us_.Count; i++)
            {
                int tk = d.Es.Count;
                if (hor) d.DimH(us_[i], us_[i + 1], r0, r1); else d.DimV(us_[i], us_[i + 1], r0, r1);
                PvParam.Tag(d, tk, mapDim(hor, us_[i], us_[i + 1]));
            }
        };
        // The first two rows put all stations 11 * S out. The next two rows add the overall
        // LOT-plus-footing chain 18 * S out on the same sides.
        dsA(true, Calc.Uniq(us).ToList(), -hy, -hy - el - 11 * S);
        dsA(false, Calc.Uniq(vs).ToList(), -hx, -hx - el - 11 * S);
        dsA(true, new List<double> { -hx - el, -hx, hx, hx + el }, -hy - el, -hy - el - 18 * S);
        dsA(false, new List<double> { -hy - el, -hy, hy, hy + el }, -hx - el, -hx - el - 18 * S);

        var cos = new List<Co>();
        // Splits the bar positions into full-length bars and shortened ones, where the clipped
        // span is more than 1 mm under the full inner width, and makes one callout group each.
        // Only shortened bars in the cut case switch to the "v" label. Each label point sits 80%
        // of the way from the column axis to the bar end.
        Action<Bar, Bar, double[], bool> addG = (bf, bv, pos, tx) =>
        {
            if (bf == null || pos.Length == 0) return;
            double full = tx ? fullX : fullY;
            Func<double, bool> isFull = v => { var q = chord(v, tx); return q[1] - q[0] >= full - 1; };
            foreach (var grp in new[] { pos.Where(isFull).ToArray(), pos.Where(v => !isFull(v)).ToArray() })
            {
                if (grp.Length == 0) continue;
                var b = cut && !isFull(grp[0]) ? (bv ?? bf) : bf; // đoạn ở góc cắt đổi đường kính
                var pts = tx ? grp.Select(v => pt(ex + (XE(v) - ex) * 0.8, v)).ToList()
                             : grp.Select(v => pt(v, ey + (YE(v) - ey) * 0.8)).ToList();
                cos.Add(Co.Group(pts, b.Mk, b.Lab));
            }
        };
        // b1 ?? b1v lets a cap with only "v" bars still be labelled. Empty position arrays return
        // before isFull is evaluated.
        addG(b1 ?? b1v, b1v, bacY, true);
        addG(b2 ?? b2v, b2v, bacX, false);
        // The band runs from 1.5 * S below to 7 * S above the column axis.
        if (mnDv) AvoidBand(cos, ey - 1.5 * S, ey + 7 * S); // Móng nhân: ghi chú thép né vùng quanh trục cột
        d.Callouts(cos, hx + el + 14 * S, 8);

        // With kcMongNhan on, the title and note lines move 3 * S lower. yt then steps down 5 * S
        // for each note line written.
        double ty = -hy - el - (mnDv ? 33 : 30) * S;
        double yt = -hy - el - (mnDv ? 47 : 44) * S;
        if (coc)
        {
            // The pile note gives the pile count, D or square size, and Lc formatted with at most
            // two decimals. Because of the "0.##" format, 12.50 is written as 12.5.
            d.T(0, yt, r.Piles.Count + (p["shape"] > 0 ? " cọc D" + I(p["Dc"]) : " cọc " + I(p["Dc"]) + "x" + I(p["Dc"])) + ", L = " + p["Lc"].ToString("0.##", Calc.IC) + " m", 2.5, 'c', 'b', 0, "COC", false); yt -= 5 * S;
        }
        if (eco) { d.T(0, yt, "Móng lệch tâm: ex = " + I(ex) + ", ey = " + I(ey) + " (tâm cột so với tâm " + (coc ? "đài" : "đế") + ")", 2.5, 'c', 'b', 0, "TEXT", false); yt -= 5 * S; }
        // The rotation is written only when rot2 differs from zero by more than 0.05 degrees.
        if (col2) { d.T(0, yt, "Cột 2: " + I(p["bc2"]) + "x" + I(p["hc2"]) + ", tâm x = " + I(p["ex2"]) + ", y = " + I(p["ey2"]) +
            (Math.Abs(p["rot2"]) > 0.05 ? ", xoay " + p["rot2"].ToString("0.#", Calc.IC) + "°" : ""), 2.5, 'c', 'b', 0, "TEXT", false); }
        d.Title(0, ty, "MẶT BẰNG " + (coc ? "ĐÀI CỌC " : "MÓNG ") + it.Name);
        return d;
    }

    // Đẩy hộp ghi chú thép dọc nằm trong băng [y0,y1] lên trên hoặc xuống dưới
    static void AvoidBand(List<Co> co, double y0, double y1)
    {
        // For each callout whose Ty lies inside [y0, y1] and that has entries in More, swaps its
        // (Tx, Ty) with the nearest More point above y1, or else the nearest point below y0. The
        // old position is kept in More. Callouts with no such point stay where they are.
        foreach (var c in co.Where(q => q != null))
        {
            if (c.Ty < y0 || c.Ty > y1 || c.More.Count == 0) continue;
            var up = c.More.Where(q => q[1] > y1).OrderBy(q => q[1]).FirstOrDefault();
            var dn = c.More.Where(q => q[1] < y0).OrderByDescending(q => q[1]).FirstOrDefault();
            var np = up != null ? up : dn;
            if (np == null) continue;
            c.More.Remove(np);
            c.More.Add(new[] { c.Tx, c.Ty });
            c.Tx = np[0]; c.Ty = np[1];
        }
    }

    /// <summary>
    /// Places shelf labels to the right of a section. The first pass orders callouts by Py (Ty when
    /// Py is NaN) and sets Ly to grow by at least gap * S. The second pass draws the leaders.
    /// </summary>
    static void CalloutsNearH(Dwg d, List<Co> list, Func<double, double> edgeX, double off, double gap)
    {
        double S = d.S;
        Func<Co, double> p = c => double.IsNaN(c.Py) ? c.Ty : c.Py;
        list = list.Where(c => c != null).OrderBy(p).ThenBy(c => c.Tx).ToList();
        double prevY = -1e18; bool pw = false;
        foreach (var c in list)
        {
            string a, b2; Dwg.SplitLab(c.Lab, out a, out b2);
            bool wide = b2 != "";
            // Ly never falls below the callout's own y and never comes closer than one step to the
            // previous label. The step grows 1.45 times when this label or the previous one splits
            // into two parts. For example, with S = 10 and gap = 7.5 the step is 75, or 108.75.
            c.Ly = Math.Max(p(c), prevY + gap * S * (wide || pw ? 1.45 : 1));
            prevY = c.Ly; pw = wide;
        }
        foreach (var c in list)
        {
            bool pg = !double.IsNaN(c.Py);
            // Callouts with a Py use the edge at label height only. The others take the
            // further-right edge of the two heights, so the leader clears the outline at both
            // ends.
            double ex = pg ? edgeX(c.Ly) : Math.Max(edgeX(c.Ty), edgeX(c.Ly));
            double lx = ex + off * S;                 // đoạn ghi ngoài mép tiết diện
            double kx = lx - 1.2 * S;
            double sx = c.Tx, sy = c.Ty;
            if (c.More.Count > 0)
            {
                // nhóm nhiều thanh: gộp 1 đường dẫn tới 1 ô ghi bên cạnh
                var fit = d.GroupLine(c, lx, c.Ly);
                // When GroupLine returns null, only the shelf is drawn and the loop moves on, so
                // no leader is drawn and the final Shelf call is skipped for that callout.
                if (fit == null) { d.Shelf(lx, c.Ly, c.No, c.Lab, true); continue; }
                sx = fit[0]; sy = fit[1];
            }
            else d.Tick(c.Tx, c.Ty);
            // The leader goes straight when the label height is within 0.5 mm of the start point.
            // Otherwise Py callouts break once at kx, 1.2 * S before the shelf. The rest go out
            // horizontally first.
            if (Math.Abs(c.Ly - sy) < 0.5) d.L(sx, sy, lx, c.Ly, "KT");
            else if (pg)
            {
                if (sx < kx) { d.L(sx, sy, kx, c.Ly, "KT"); d.L(kx, c.Ly, lx, c.Ly, "KT"); }
                else d.L(sx, sy, lx, c.Ly, "KT");
            }
            else
            {
                // bẻ ngang ra ngoài mép rồi lên/xuống tới đoạn ghi
                double knx = Math.Max(sx, ex + 0.8 * S), knx2 = Math.Max(knx, kx);
                d.L(sx, sy, knx, sy, "KT");
                d.L(knx, sy, knx2, c.Ly, "KT");
                if (knx2 < lx) d.L(knx2, c.Ly, lx, c.Ly, "KT");
            }
            d.Shelf(lx, c.Ly, c.No, c.Lab, true);
        }
    }

    // ---------- Móng bản: mặt cắt ngang ----------
    public static Dwg SecPad(Mong it, Res r, bool X)
    {
        // Section 1-1 when X is true (across A, column offset ex) or 2-2 otherwise (across B,
        // offset ey). The origin is at the footing bottom and footing centre. For "coc", h1 and
        // htop both equal H, so the outline has no slope vertices.
        var p = it.P;
        double S = G("sDet"), a = G("a"), c = G("c"), tl = G("tl"), el = G("el"), lap = G("kLap");
        var d = new Dwg(S);
        bool isC = it.Type == "coc";
        bool mn = G("kcMongNhan") > 0;
        double W = X ? p["A"] : p["B"];
        double bw = X ? p["bc"] : p["hc"];
        double htop = isC ? p["H"] : p["h"];
        double h1 = isC ? p["H"] : r.H1;
        double cx = X ? p["ex"] : p["ey"];
        // b and e are the x positions where the slope meets the flat top: the column faces for
        // "coc", the r.Xt or r.Yt limits otherwise.
        double b = isC ? cx - bw / 2 : (X ? r.Xt0 : r.Yt0);
        double e = isC ? cx + bw / 2 : (X ? r.Xt1 : r.Yt1);
        double hc = r.Hc;
        double ztop = htop + hc;
        double nL = cx - bw / 2, nR = cx + bw / 2;
        // The closed outline runs bottom-left, bottom-right, up the right edge, over the slope to
        // the neck, round the neck top when hc > 0, and back down the left side. The slope and
        // neck points are added only when those parts exist.
        var q = new List<double[]> { pt(-W / 2, 0), pt(W / 2, 0), pt(W / 2, h1) };
        if (htop > h1) q.Add(pt(e, htop));
        q.Add(pt(nR, htop));
        if (hc > 0) { q.Add(pt(nR, ztop)); q.Add(pt(nL, ztop)); }
        q.Add(pt(nL, htop));
        if (htop > h1) q.Add(pt(b, htop));
        q.Add(pt(-W / 2, h1));
        d.P(q, true, "BT"); // biên ngoài của khối bê tông

        bool cut = isC && PadShape.Cut(p);
        bool col2 = isC && PadShape.Col2(p) && r.Nb2 != null;
        // PadShape.Pv returns 0 when hsan is absent, and a non-"coc" element always gets 0, so
        // slabs are drawn only for "coc".
        double hsan = isC ? PadShape.Pv(p, "hsan", 0) : 0; // chiều dày sàn hai bên đài
        if (hsan > 0)
        {
            double wsan = 450;
            foreach (int s in new[] { -1, 1 })
            {
                double xo = s * W / 2, xi = s * (W / 2 + wsan);
                double yb = htop - hsan; // mặt dưới sàn
                d.L(xo, htop, xi, htop, "BT"); d.L(xo, yb, xi, yb, "BT");
                // The break symbol amplitude is capped at 18% of the slab thickness and at 2.5 *
                // S.
                double ym = (htop + yb) / 2, amp = Math.Min(hsan * 0.18, 2.5 * S); // đường cắt sàn
                d.P(new List<double[]> { pt(xi, htop + amp), pt(xi, ym + amp), pt(xi + s * amp, ym + amp * 0.4),
                                         pt(xi - s * amp, ym - amp * 0.4), pt(xi, ym - amp), pt(xi, yb - amp) }, false, "BT");
                if (s < 0) d.T(xo - 0.35 * wsan, ym, "SÀN", 2, 'c', 'm', 0, "TEXT", false);
            }
        }
        // For "coc", the section bottom is pushed down by max(900, 2.5 * Dc) below the tl layer so
        // the pile stubs show. The dimension rows and the title hang from ytl.
        double ytl = -tl;
        IList<double> pxs = null;
        if (isC)
        {
            double dp = p["Dc"];
            // Pile coordinates along the section direction, de-duplicated, so every pile row is
            // projected onto this one section.
            pxs = Calc.Uniq(r.Piles.Select(q2 => X ? q2[0] : q2[1]));
            ytl = -tl - Math.Max(900, 2.5 * dp);
            // sph starts as the full hatched width. Each pile removes its own width from every
            // interval, leaving up to two pieces. For example, [-1200, 1200] with a pile at 0 and
            // Dc = 300 becomes [-1200, -150] and [150, 1200].
            var sph = new List<double[]> { pt(-W / 2 - el, W / 2 + el) };
            foreach (var x in pxs)
            {
                var con = new List<double[]>();
                foreach (var iv in sph)
                {
                    if (x + dp / 2 <= iv[0] || x - dp / 2 >= iv[1]) { con.Add(iv); continue; }
                    if (x - dp / 2 > iv[0]) con.Add(pt(iv[0], x - dp / 2)); // phần còn lại hai bên cọc
                    if (x + dp / 2 < iv[1]) con.Add(pt(x + dp / 2, iv[1]));
                }
                sph = con;
            }
            foreach (var iv in sph) d.HatchLot(iv[0], -tl, iv[1], 0); // lót giữa các cọc
            // Pile faces run from the head at ngam down to ytl. The two THEP lines, 45 mm inside
            // the faces, rise dap above the head.
            foreach (var x in pxs)
            {
                d.L(x - dp / 2, p["ngam"], x - dp / 2, ytl, "COC");
                d.L(x + dp / 2, p["ngam"], x + dp / 2, ytl, "COC");
                d.L(x - dp / 2, p["ngam"], x + dp / 2, p["ngam"], "COC", "DASHED"); // đầu cọc
                d.Brk(x - dp / 2, x + dp / 2, ytl);                       // đường cắt thân cọc
                foreach (int s in new[] { -1, 1 })
                    d.L(x + s * (dp / 2 - 45), p["ngam"], x + s * (dp / 2 - 45), p["ngam"] + p["dap"], "THEP");
            }
            // The label is placed just left of pxs[0], the first entry of the de-duplicated list,
            // at mid height between the bottom of the tl layer and ytl.
            d.T(pxs[0] - dp / 2 - 1.5 * S, (ytl - tl) / 2, p["shape"] > 0 ? "CỌC D" + I(dp) : "CỌC " + I(dp) + "x" + I(dp), 2.5, 'r', 'm', 0, "COC", false);
        }
        else d.HatchLot(-W / 2 - el, -tl, W / 2 + el, 0);
        // Móng nhân: nhãn lót đặt tự do bên trái
        if (mn) Views2.LotNoteFree(d, -W / 2, el, tl); else d.LotNote(-W / 2 - el / 2, -tl / 2, -W / 2 - el - 3 * S, -tl - 9 * S);

        // The bottom layer centres at a (aDay for "coc") plus half of d1. The second layer sits on
        // top of it at a + d1 + d2 / 2.
        double yl = (isC ? p["aDay"] : a) + p["d1"] / 2, yl2 = (isC ? p["aDay"] : a) + p["d1"] + p["d2"] / 2;
        var t1 = r.BarOf("b1") ?? r.BarOf("b1v"); var t2 = r.BarOf("b2") ?? r.BarOf("b2v");
        // The bar running across the section is drawn as a hooked line, and the bar running into
        // the section as dots. In section 1-1 the b1 bar is the line on the lower layer and b2 the
        // dots; 2-2 swaps both the bars and the heights.
        Bar b1s = X ? t1 : t2, b2s = X ? t2 : t1; double yb1 = X ? yl : yl2, zB2 = X ? yl2 : yl;
        double xe = W / 2 - a, moc = p["moc"]; // đầu thanh cách mép móng một lớp bảo vệ
        var mocs = new List<Co>();
        var cin = cut ? PadShape.Outline(p, -a) : null;
        double trv = X ? p["ey"] : p["ex"]; // vị trí mặt cắt
        // Without the cut corners every bar is full length. With them, a bar is full when its span
        // inside the cover outline reaches the full width minus 2a, with 1 mm of tolerance.
        Func<double, bool, bool> full = (v, tx) =>
        {
            if (!cut) return true;
            var cc = PadShape.Chord(cin, v, tx);
            return cc != null && cc[1] - cc[0] >= (tx ? p["A"] : p["B"]) - 2 * a - 1;
        };
        // For full bars the base key is tried first and its "v" variant second; for shortened bars
        // the "v" key comes first. Either can return null.
        Func<string, bool, Bar> pick = (k, f) => f ? (r.BarOf(k) ?? r.BarOf(k + "v")) : (r.BarOf(k + "v") ?? r.BarOf(k));
        // Draws every dot, then builds at most two callout groups, full bars and shortened bars. A
        // group is skipped when it is empty or pick finds no bar.
        Action<string, double[], double, double> gr = (k, xs, z, dd) =>
        {
            foreach (var x in xs) d.Bar(x, z, dd);
            foreach (bool f in new[] { true, false })
            {
                var ps = xs.Where(x => full(x, !X) == f).ToList();
                var bb = pick(k, f);
                if (ps.Count > 0 && bb != null) mocs.Add(Co.Group(ps.Select(x => pt(x, z)).ToList(), bb.Mk, bb.Lab));
            }
        };
        if (b1s != null)
        {
            d.P(new List<double[]> { pt(-xe, yb1 + moc), pt(-xe, yb1), pt(xe, yb1), pt(xe, yb1 + moc) }, false, "THEP");
            // The label on the hooked bar depends on whether the section line trv, the column
            // centre across this cut, crosses a full-length span.
            Bar mbar = isC ? pick(X ? "b1" : "b2", full(trv, X)) : b1s;
            if (mbar == null) mbar = b1s;
            mocs.Add(new Co(xe, yb1, mbar.Mk, mbar.Lab));
        }
        if (b2s != null)
        {
            // For "coc", the dot positions come from the spacing s2 or s1 and the labels go
            // through gr. Otherwise they are an even Spread of b2s.N over W - 2a under one label.
            var xs = isC ? PadShape.Pos(p, !X, X ? p["s2"] : p["s1"]) : Calc.Spread(W - 2 * a, b2s.N);
            if (isC) gr(X ? "b2" : "b1", xs, zB2, b2s.D);
            else
            {
                foreach (var x in xs) d.Bar(x, zB2, b2s.D);
                mocs.Add(Co.Group(xs.Select(x => pt(x, zB2)).ToList(), b2s.Mk, b2s.Lab));
            }
        }
        // topBot is the lower face of the top mesh. It stays h1 when there is no top mesh and
        // bounds the side bars and stirrup levels below.
        double topBot = h1; // cao độ dưới lưới thép trên
        if (p["top"] > 0)
        {
            var u1 = r.BarOf("t1") ?? r.BarOf("t1v"); var u2 = r.BarOf("t2") ?? r.BarOf("t2v");
            // The top mesh hangs from h1 less the cover (PadShape.TopA for "coc"), with a second
            // layer d3 lower. Its hooks turn down by mocT instead of up.
            double zt_ = h1 - (isC ? PadShape.TopA(p) : a) - p["d3"] / 2, zu2 = zt_ - p["d3"];
            Bar t1s = X ? u1 : u2, t2s = X ? u2 : u1; double ztt = X ? zt_ : zu2, zut2 = X ? zu2 : zt_;
            if (t1s != null)
            {
                d.P(new List<double[]> { pt(-xe, ztt - p["mocT"]), pt(-xe, ztt), pt(xe, ztt), pt(xe, ztt - p["mocT"]) }, false, "THEP");
                Bar tbar = isC ? pick(X ? "t1" : "t2", full(trv, X)) : t1s;
                if (tbar == null) tbar = t1s;
                mocs.Add(new Co(xe, ztt, tbar.Mk, tbar.Lab));
            }
            if (t2s != null)
            { var xs = isC ? PadShape.Pos(p, !X, p["s3"]) : Calc.Spread(W - 2 * a, t2s.N); if (isC) gr(X ? "t2" : "t1", xs, zut2, t2s.D); else { foreach (var x in xs) d.Bar(x, zut2, t2s.D); mocs.Add(Co.Group(xs.Select(x => pt(x, zut2)).ToList(), t2s.Mk, t2s.Lab)); } } // Trên phẳng, ở góc cắt đổi đường kính
            topBot = zu2;
        }
        if (isC && p["nS"] > 0) // Thép cấu tạo mặt bên đài
        {
            var s1 = r.BarOf("sd");
            // nS levels run from 120 mm above the second bottom layer to 120 mm below the top
            // mesh, or below h1 - a when there is no top mesh. A pair is drawn at -xe and +xe on
            // each level.
            var zs = Calc.Range(yl2 + 120, (p["top"] > 0 ? topBot : h1 - a) - 120, (int)p["nS"]);
            foreach (var z in zs) { d.Bar(-xe, z, p["dS"]); d.Bar(xe, z, p["dS"]); }
            if (s1 != null && zs.Length > 0) mocs.Add(Co.Group(zs.Select(z => pt(xe, z)).ToList(), s1.Mk, s1.Lab));
        }
        var nb = r.Nb;
        double[] nbs = X ? nb.Xs : nb.Ys;
        double zbm = yl2 + p["d2"] / 2;
        // Thép chờ cột: đoạn nối chồng tính từ đỉnh cổ; hai cấp cao thấp xen kẽ
        double lapP = Tcvn.ColLap(p["dc"]), pktra = ztop + PadShape.Pv(p, "hCho", 0) + lapP;
        var nkA = r.BarOf("nk"); var nkB = r.BarOf("nk2"); var stR = r.BarOf("st");
        double pktra2 = nkB != null ? pktra + Calc.ShiftOf(p, lapP, p["dc"]) : pktra;
        int[] lv = new int[nbs.Length];
        // Levels alternate by index. With kcMongNhan, nk2 and section 2-2, the count starts at
        // (Xs.Length - 1) % 2 instead of 0. For example, 4 x-rows make the first bar level 1.
        for (int k = 0; k < nbs.Length; k++) lv[k] = mn && nkB != null && !X ? (nb.Xs.Length - 1 + k) % 2 : k % 2;
        for (int i = 0; i < nbs.Length; i++)
        {
            double xc = nbs[i], cen = xc - cx;
            // The foot of each starter bar turns away from the column centre. A bar within 1 mm of
            // the centre alternates by index. The foot is flipped if it would pass the cover line
            // at +/-xe.
            int si = cen > 1 ? 1 : (cen < -1 ? -1 : (i % 2 == 1 ? 1 : -1));
            if (xc + si * p["chan"] > xe || xc + si * p["chan"] < -xe) si = -si;
            // Each starter bar is a foot of length chan on top of the bottom mesh (zbm), then a
            // vertical up to its own level's top.
            d.P(new List<double[]> { pt(xc + si * p["chan"], zbm), pt(xc, zbm), pt(xc, lv[i] == 1 ? pktra2 : pktra) }, false, "THEP");
        }
        var xs3 = new List<double>();
        // Stirrups inside the neck start 50 mm above htop, repeat every sd and stop 20 mm below
        // the neck top, and only for a neck taller than 50 mm. A positive sd is needed for the
        // loop to advance.
        if (hc > 50) for (double z = htop + 50; z <= ztop - 20; z += p["sd"]) xs3.Add(z);
        double zbr = htop - 60;
        // With kcMongNhan and a top mesh, the locating stirrup drops below that mesh, clearing
        // half of d3 and half of dd plus 20 mm.
        if (mn && p["top"] > 0) zbr = Math.Min(zbr, topBot - p["d3"] / 2 - p["dd"] / 2 - 20); // đai định vị dưới lưới thép trên
        xs3.Add(zbr);
        // A second locating stirrup 150 mm lower is added only while it stays more than 60 mm
        // above the bottom mesh top.
        if (zbr - 150 > zbm + 60) xs3.Add(zbr - 150);
        foreach (var z in xs3) d.L(nL + c, z, nR - c, z, "THEP");
        // The column axis is drawn only when the column is off-centre. The kcMongNhan case also
        // draws it when a pile lies within 1 mm of the column axis, stopping at level 0.
        if (Math.Abs(cx) > 0.5) d.L(cx, ytl - 3 * S, cx, pktra + 4 * S, "TRUC", "CENTER");
        else if (mn && isC && pxs.Any(v => Math.Abs(v - cx) <= 1)) d.L(cx, ytl - 3 * S, cx, 0, "TRUC", "CENTER"); // Móng nhân: có cọc dưới tâm cột thì vẫn kéo trục qua đài

        if (col2) // cốt thép cột phụ
        {
            double px = X ? p["ey2"] : p["ex2"]; // vị trí cột phụ vuông góc mặt cắt
            double H = Math.Max(p["bc2"], p["hc2"]) / 2;
            double fy = X ? p["ex2"] : p["ey2"];
            // The second column's bars are drawn only when its centre lies within half its larger
            // side of the cut line.
            if (Math.Abs(px - (X ? p["ey"] : p["ex"])) < H) // mặt cắt đi qua cột phụ
            {
                var pks = new List<double>();
                // Projected bar positions are thinned, so each kept position is at least 2.5 * dc2
                // from the last kept one.
                foreach (var xp in Calc.Uniq(r.Nb2.Pts.Select(q2 => X ? q2[0] : q2[1])))
                    if (pks.Count == 0 || xp - pks[pks.Count - 1] >= 2.5 * p["dc2"]) pks.Add(xp);
                double lap2 = Tcvn.ColLap(p["dc2"]), pk2 = ztop + PadShape.Pv(p, "hCho", 0) + lap2, pk22 = pk2 + Calc.ShiftOf(p, lap2, p["dc2"]);
                var nk3 = r.BarOf("nk3"); var nk4 = r.BarOf("nk4"); var st2 = r.BarOf("st2");
                for (int k = 0; k < pks.Count; k++)
                {
                    double xc = pks[k], cen = xc - fy;
                    int si = cen > 1 ? 1 : (cen < -1 ? -1 : (k % 2 == 1 ? 1 : -1));
                    if (xc + si * p["chan"] > xe || xc + si * p["chan"] < -xe) si = -si;
                    // Odd-indexed bars go to the higher level only when nk4 exists; otherwise all
                    // stop at pk2.
                    d.P(new List<double[]> { pt(xc + si * p["chan"], zbm), pt(xc, zbm), pt(xc, (k % 2 == 1 && nk4 != null) ? pk22 : pk2) }, false, "THEP");
                }
                // Stirrup lines span the outermost kept bars plus 40 mm each side. Each line is
                // drawn only when it is more than 60 mm above the bottom mesh.
                double xa1 = pks.Min() - 40, xa2 = pks.Max() + 40;
                foreach (var z in mn ? new[] { zbr, zbr - 150 } : new[] { htop - 60, htop - 210 })
                    if (z > zbm + 60) d.L(xa1, z, xa2, z, "THEP");
                if (Math.Abs(fy) > 0.5) d.L(fy, ytl - 3 * S, fy, pk2 + 4 * S, "TRUC", "CENTER");
                // Without nk4 every kept bar goes in the nk3 group. With nk4, the even indices are
                // labelled at 55% of the low bar height and the odd ones at 60% of the way up the
                // extra shift.
                if (nk3 != null)
                    mocs.Add(Co.Group(pks.Where((v, i) => i % 2 == 0 || nk4 == null).Select(v => pt(v, htop + (pk2 - htop) * 0.55)).ToList(), nk3.Mk, nk3.Lab)); // cấp thấp
                if (nk4 != null)
                    mocs.Add(Co.Group(pks.Where((v, i) => i % 2 == 1).Select(v => pt(v, pk2 + (pk22 - pk2) * 0.6)).ToList(), nk4.Mk, nk4.Lab)); // cấp cao
                if (st2 != null)
                    mocs.Add(Co.Group((mn ? new[] { zbr - 150, zbr } : new[] { htop - 210, htop - 60 }).Where(z => !mn || z > zbm + 60).Select(z => pt(xa2 - 40, z)).ToList(),
                        st2.Mk, (mn ? Calc.I(st2.N) + " đai Ø" + Calc.I(st2.D) + " định vị" : st2.Lab + " (đai định vị)")));
            }
        }
        // Levels are in metres and model heights in millimetres, hence the factor 1000. For
        // example, cotDat = -0.5 and cotDay = -2.0 give 1500 mm above the footing bottom.
        double cotChan = (p["cotDat"] - p["cotDay"]) * 1000; // cốt mặt đất so với đáy móng
        // zTop is the ground height plus 5 * S, held between htop and the neck top. It caps where
        // neck tags go, so they stay near the exposed part.
        double zTop = Math.Max(htop, Math.Min(ztop, cotChan + 5 * S));
        double zTagHK = Math.Max(zTop, ztop - 2 * S);
        // Vị trí ghi chú thép chờ: cổ cao (hc>50) ghi trong cổ, cổ thấp ghi trên đỉnh cổ
        double zTag = hc > 50 ? zTop + (zTagHK - zTop) * 0.75 : ztop + (pktra - ztop) * 0.45;
        // For a neck of at most 50 mm, starter labels join the shared callout list. A taller neck
        // tags them directly at nR + 4 * S, one tag per level when nk2 exists.
        if (hc <= 50 && nkA != null) // thép chờ: cổ thấp gộp vào danh sách ghi chú; cổ cao ghi riêng từng cấp
        {
            if (nkB == null) mocs.Add(Co.Group(nbs.Select(x => pt(x, zTag)).ToList(), nkA.Mk, nkA.Lab));
            else
            {
                mocs.Add(Co.Group(nbs.Where((x, i) => lv[i] == 0).Select(x => pt(x, zTag)).ToList(), nkA.Mk, nkA.Lab));
                mocs.Add(Co.Group(nbs.Where((x, i) => lv[i] == 1).Select(x => pt(x, ztop + (pktra2 - ztop) * 0.75)).ToList(), nkB.Mk, nkB.Lab));
            }
        }
        else if (nkA != null && nkB == null) d.BarsTag(nbs, zTag, nR + 4 * S, nkA.Mk, nkA.Lab);
        else if (nkA != null) { d.BarsTag(nbs.Where((x, i) => lv[i] == 0).ToList(), zTag, nR + 4 * S, nkA.Mk, nkA.Lab); d.BarsTag(nbs.Where((x, i) => lv[i] == 1).ToList(), ztop + (pktra2 - ztop) * 0.75, nR + 4 * S, nkB.Mk, nkB.Lab); }
        if (stR != null && xs3.Count > 0 && hc <= 50)
        { // đai định vị thép chờ
            mocs.Add(Co.Group(xs3.OrderBy(z => z).Select(z => pt(nR - c, z)).ToList(), stR.Mk,
                mn ? Calc.I(stR.N) + " đai Ø" + Calc.I(stR.D) + " định vị" : stR.Lab + " (đai định vị)"));
        }
        else if (stR != null && xs3.Count > 0)
        {
            // Cổ cao: một đường dẫn chung cho các đai, chọn đai gần giữa đoạn cổ lộ khỏi đất
            var ysBr = xs3.OrderBy(z => z).ToList();
            // For a tall neck, the shared leader goes to the stirrup nearest the middle of the
            // exposed neck. Stirrups within 3 * S of htop or above the ground minus 5 * S are
            // excluded; if none remain, the middle one by height is used.
            double zTopFree = Math.Min(ztop, cotChan) - 5 * S, zMidFree = (htop + Math.Min(ztop, cotChan)) / 2;
            var inner = ysBr.Where(z => z > htop + 3 * S && z < zTopFree).ToList();
            double yht = inner.Count > 0 ? inner.OrderBy(z => Math.Abs(z - zMidFree)).First() : ysBr[ysBr.Count / 2];
            double xins = cx - (bw / 2 - c) * 0.45;                      // lệch vào trong tiết diện cổ
            double xcal = yht > htop ? nR + 10 * S : W / 2 + 4 * S;      // ô ghi cạnh cổ hoặc ngoài mép móng
            d.StirrupTag(xins, ysBr, yht, xcal, stR.Mk, stR.Lab + (hc > 50 ? "" : " (đai định vị)"));
        }

        // Mặt đất tự nhiên: bám cạnh vát nếu cao độ nằm trong phần vát
        double cotDatP = (p["cotDat"] - p["cotDay"]) * 1000;
        double xrP = W / 2 + el + 8 * S;
        double gl = -W / 2, glv = W / 2;
        if (cotDatP >= htop) { gl = nL; glv = nR; }
        else if (cotDatP > h1)
        {
            double t = (cotDatP - h1) / (htop - h1);
            gl = -W / 2 + (b + W / 2) * t; glv = W / 2 - (W / 2 - e) * t;
        }
        // Ground is drawn only when it lies strictly between the footing bottom and the neck top.
        if (cotDatP > 0 && cotDatP < ztop)
        {
            d.Ground(-xrP, gl, cotDatP);
            // With kcMongNhan, the right ground line stops 3 * S past the outline at ground
            // height, but never beyond xrP.
            d.Ground(glv, mn ? Math.Min(xrP, Dwg.RightEdge(q)(cotDatP) + 3 * S) : xrP, cotDatP);
        }
        var xu = new List<double> { -W / 2 - el, -W / 2, nL, nR, W / 2, W / 2 + el };
        if (isC) xu.AddRange(pxs.Where(u => !mn || Math.Abs(u - cx) > 1));
        string kW = X ? "A" : "B", kC = X ? "bc" : "hc";
        Func<double, double, double, double, bool> eq = (u0, u1, w0, w1) => Math.Abs(u0 - w0) < 0.5 && Math.Abs(u1 - w1) < 0.5;
        // Same mapping as the plan's mapDim, but on the section's own width kW, column size kC and
        // offset cx. With these arguments, twice the span plus bw -/+ 2cx equals W.
        Func<double, double, string> mapW = (u0, u1) =>
        {
            if (eq(u0, u1, -W / 2 - el, -W / 2) || eq(u0, u1, W / 2, W / 2 + el)) return "g:el";
            if (eq(u0, u1, nL, nR)) return kC;
            if (eq(u0, u1, -W / 2, nL)) return PvParam.MapKey(kW, 2, bw - 2 * cx, "Mép đế → cổ móng (đổi cạnh " + kW + ")");
            if (eq(u0, u1, nR, W / 2)) return PvParam.MapKey(kW, 2, bw + 2 * cx, "Cổ móng → mép đế (đổi cạnh " + kW + ")");
            return null;
        };
        // Height spans map to keys. 0..h1 maps to "H" for "coc", or to "h1" when r.H1 matches the
        // h1 parameter within 0.5 mm, else "h". For the slope, the span plus h1 equals htop. For
        // the neck, 0.001 times the span plus cotDay + htop / 1000 equals cotDay + ztop / 1000.
        Func<double, double, string> mapH = (u0, u1) =>
        {
            if (eq(u0, u1, -tl, 0)) return "g:tl";
            if (eq(u0, u1, 0, h1)) return isC ? "H" : (Math.Abs(h1 - p["h1"]) < 0.5 ? "h1" : "h");
            if (!isC && eq(u0, u1, h1, htop)) return PvParam.MapKey("h", 1, h1, "Chiều cao phần vát (đổi h)");
            if (eq(u0, u1, htop, ztop)) return PvParam.MapKey("cotCo", 0.001, p["cotDay"] + htop / 1000, "Chiều cao cổ móng (đổi cốt đỉnh cổ)");
            return null;
        };
        var xu2 = Calc.Uniq(xu).ToList();
        // Chained width dimensions between consecutive stations go 7 * S below ytl, and the
        // overall width 14 * S below.
        for (int i = 0; i + 1 < xu2.Count; i++) { int tk = d.Es.Count; d.DimH(xu2[i], xu2[i + 1], ytl, ytl - 7 * S); PvParam.Tag(d, tk, mapW(xu2[i], xu2[i + 1])); }
        { int tk = d.Es.Count; d.DimH(-W / 2, W / 2, ytl, ytl - 14 * S); PvParam.Tag(d, tk, kW); } // toàn bộ đáy móng
        var yuSt = Calc.Uniq(new[] { -tl, 0, h1, htop, ztop }).ToList();
        // Height stations go -tl, 0, h1, htop, ztop, with duplicates removed, so a missing slope
        // or neck leaves out that span.
        for (int i = 0; i + 1 < yuSt.Count; i++) { int tk = d.Es.Count; d.DimV(yuSt[i], yuSt[i + 1], -W / 2 - el, -W / 2 - el - 7 * S); PvParam.Tag(d, tk, mapH(yuSt[i], yuSt[i + 1])); }
        double xel = -W / 2 - el - 17 * S;
        { int tk = d.Es.Count; d.Elev(xel, 0, p["cotDay"]); PvParam.Tag(d, tk, "cotDay"); }
        { int tk = d.Es.Count; d.Elev(xel, ztop, p["cotCo"]); PvParam.Tag(d, tk, "cotCo"); }
        if (cotDatP > 0 && cotDatP < ztop)
        {
            // With kcMongNhan, the ground level mark sits in the level column at xel, moved 16 * S
            // further out when within 4 * S of the bottom or the neck top. Otherwise it goes 3 * S
            // left of the ground line.
            double xcot = mn ? (Math.Abs(cotDatP) < 4 * S || Math.Abs(cotDatP - ztop) < 4 * S ? xel - 16 * S : xel) : gl - 3 * S;
            int tk = d.Es.Count; d.Elev(xcot, cotDatP, p["cotDat"]); PvParam.Tag(d, tk, "cotDat");
        }
        // Both placers use the outline's right edge at each height, with labels 4 * S out and a
        // 7.5 step.
        if (mn) CalloutsNearH(d, mocs, Dwg.RightEdge(q), 4, 7.5);
        else d.CalloutsNear(mocs, Dwg.RightEdge(q), 4, 7.5);

        d.Title(0, ytl - 26 * S, (X ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
        if (mn && nkA != null && nkB != null) // Móng nhân: ghi rõ hai cấp thép chờ xen kẽ
            d.T(0, ytl - 32.5 * S, "Thép chờ (" + nkA.Mk + ") thấp / (" + nkB.Mk + ") cao xen kẽ theo chu vi cột", 2.5, 'c', 'b', 0, "TEXT", false);
        return d;
    }

    // ---------- Móng băng: mặt cắt 1-1 ----------
    public static Dwg SecStrip1(Mong it, Dictionary<string, double> p, Res r)
    {
        // The "bang" cross-section. Without r.Rib it is a pentagon peaking at (es, h2). With r.Rib
        // it is a base with a rib of width bs centred on es reaching H; a flange is dropped when
        // r.WL or r.WR is below 1.
        double S = G("sDet"), a = G("a"), c = G("c"), tl = G("tl"), el = G("el");
        var d = new Dwg(S);
        double B = p["B"], bs = p["bs"], h1 = p["h1"], h2 = r.H2, H = r.H, es = p["es"];
        bool rib = r.Rib;
        double nL = es - bs / 2, nR = es + bs / 2;
        var q = !rib
            ? new List<double[]> { pt(-B / 2, 0), pt(B / 2, 0), pt(B / 2, h1), pt(es, h2), pt(-B / 2, h1) }
            : new List<double[]> { pt(-B / 2, 0), pt(B / 2, 0), pt(B / 2, r.WR >= 1 ? h1 : H), pt(nR, h2), pt(nR, H), pt(nL, H), pt(nL, h2), pt(-B / 2, r.WL >= 1 ? h1 : H) };
        if (rib)
        {
            // RemoveAt(3) drops (nR, h2). That does not move (nL, h2), which stays second-to-last,
            // so RemoveAt(Count - 2) still hits the left step whichever removal ran first.
            if (r.WR < 1) q.RemoveAt(3);          // không có cánh phải
            if (r.WL < 1) q.RemoveAt(q.Count - 2); // không có cánh trái
        }
        d.P(q, true, "BT");
        d.HatchLot(-B / 2 - el, -tl, B / 2 + el, 0);
        d.LotNote(-B / 2 - el / 2, -tl / 2, -B / 2 - el - 3 * S, -tl - 9 * S);
        // zb3 sits on the bottom mesh plus one stirrup diameter, and zt4 hangs below the top cover
        // and stirrup.
        double z1 = a + p["d1"] / 2, z2 = a + p["d1"] + p["d2"] / 2;
        double zb3 = a + p["d1"] + p["dd"] + p["d3"] / 2, zt4 = H - c - p["dd"] - p["d4"] / 2;
        var b1 = r.BarOf("b1"); var b2 = r.BarOf("b2");
        double xe = B / 2 - a;
        var co = new List<Co>();
        d.P(new List<double[]> { pt(-xe, z1 + p["moc"]), pt(-xe, z1), pt(xe, z1), pt(xe, z1 + p["moc"]) }, false, "THEP");
        // b1 is used without a null check, so this view needs a b1 bar in the result.
        co.Add(new Co(xe, z1, b1.Mk, b1.Lab));
        if (b2 != null && b2.N > 0)
        {
            // With a rib, the distribution bars are split into r.N2L on the left and r.N2R on the
            // right, kept 50 mm clear of the rib faces.
            var xs = rib ? Calc.Range(-xe, nL - 50, r.N2L).Concat(Calc.Range(nR + 50, xe, r.N2R)).ToArray() : Calc.Spread(B - 2 * a, b2.N);
            foreach (var x in xs) d.Bar(x, z2, p["d2"]);
            co.Add(Co.Group(xs.Select(x => pt(x, z2)).ToList(), b2.Mk, b2.Lab));
        }
        if (rib)
        {
            double hw = bs / 2 - c, zh0 = a + p["d1"], zh1 = H - c;
            var st = r.BarOf("st");
            d.Hoop(es - hw, zh0, es + hw, zh1, p["dd"], p["d4"]);
            // An inner hoop is added when nh is 4. Its half width is (bs - 2c) / 6 + d3 / 2, inset
            // 8 mm top and bottom.
            if ((int)p["nh"] == 4) // đai trong
            {
                double hw2 = (bs - 2 * c) / 6 + p["d3"] / 2;
                d.Hoop(es - hw2, zh0 + 8, es + hw2, zh1 - 8, p["dd"], 0);
            }
            double wi = bs - 2 * c - 2 * p["dd"];
            var r3 = r.BarOf("r3"); var r4 = r.BarOf("r4"); var rg = r.BarOf("rg");
            // Bars spread across the inner width minus one diameter and shift to the rib centre.
            // At least one bar is placed even when n3 or n4 is zero.
            var x3 = Calc.Spread(wi - p["d3"], Math.Max(1, (int)p["n3"])).Select(x => x + es).ToArray();
            var x4 = Calc.Spread(wi - p["d4"], Math.Max(1, (int)p["n4"])).Select(x => x + es).ToArray();
            if (r3 != null) foreach (var x in x3) d.Bar(x, zb3, p["d3"]);
            if (r4 != null) foreach (var x in x4) d.Bar(x, zt4, p["d4"]);
            if (rg != null) // thép giá hai mặt bên sườn
            {
                // The left face takes the larger half of nG; for example, nG = 3 gives 2 left and
                // 1 right. Each Range asks for two more levels than bars and the first is skipped,
                // so no side bar is put at zb3.
                int nGL = (int)Math.Ceiling(p["nG"] / 2), nGR = (int)p["nG"] - nGL;
                double gx = bs / 2 - c - p["dd"] - p["dG"] / 2;
                var gs = Calc.Range(zb3, zt4, nGL + 2).Skip(1).Take(nGL).Select(z => pt(es - gx, z)).ToList();
                gs.AddRange(Calc.Range(zb3, zt4, nGR + 2).Skip(1).Take(nGR).Select(z => pt(es + gx, z)));
                foreach (var g in gs) d.Bar(g[0], g[1], p["dG"]);
                if (gs.Count > 0) co.Add(Co.Group(gs, rg.Mk, rg.Lab));
            }
            if (r3 != null)
            {
                var c3 = Co.Group(x3.Select(x => pt(x, zb3)).ToList(), r3.Mk, r3.Lab);
                // The rib's bottom bar group gets a preferred label height 12% of the way up the
                // rib.
                c3.Py = h2 + (H - h2) * 0.12;
                co.Add(c3);
            }
            if (r4 != null) d.GroupTag(x4.Select(x => pt(x, zt4)).ToList(), H + 5 * S, nR + 4 * S, r4.Mk, r4.Lab);
            if (st != null) // đai sườn ghi bên trái
            {
                // The stirrup label sits 60% of the way up the rib, with a leader going left from
                // the hoop side.
                double ys = h2 + (H - h2) * 0.6, xs = nL - 4 * S;
                d.Tick(es - hw, ys);
                d.L(es - hw, ys, xs, ys, "KT");
                d.Shelf(xs, ys, st.Mk, st.Lab, false);
            }
            var st2 = r.BarOf("st2");
            if (st2 != null) co.Add(new Co(es + (bs - 2 * c) / 6 + p["d3"] / 2, H * 0.82, st2.Mk, st2.Lab));
            if (Math.Abs(es) > 0.5) d.L(es, -tl - 3 * S, es, H + 4 * S, "TRUC", "CENTER");
        }

        // Mặt đất tự nhiên: bám cạnh vát nếu cao độ nằm trong phần vát
        double cotDat = (p["cotDat"] - p["cotDay"]) * 1000;
        double ytop = rib ? H : h2;
        double xr = B / 2 + el + 8 * S;
        double gl = -B / 2, gr = B / 2;
        double fl = rib ? nL : es, fr = rib ? nR : es;
        // With a rib, ground at or above h2 meets the rib faces; otherwise it is interpolated
        // along the slope, as in SecPad. The slope case needs h2 > h1 to avoid dividing by zero.
        if (rib && cotDat >= h2) { gl = nL; gr = nR; }
        else if (cotDat > h1 && h2 > h1)
        {
            double t = (cotDat - h1) / (h2 - h1);
            gl = -B / 2 + (fl + B / 2) * t; gr = B / 2 - (B / 2 - fr) * t;
        }
        if (cotDat > 0 && cotDat < ytop)
        {
            d.Ground(-xr, gl, cotDat);
            d.Ground(gr, xr, cotDat);
        }
        d.ChainH(Calc.Uniq(rib ? new[] { -B / 2 - el, -B / 2, nL, nR, B / 2, B / 2 + el } : new[] { -B / 2 - el, -B / 2, B / 2, B / 2 + el }), -tl, -tl - 7 * S);
        d.DimH(-B / 2, B / 2, -tl, -tl - 14 * S);
        d.ChainV(Calc.Uniq(new[] { -tl, 0, h1, h2, ytop }), -B / 2 - el, -B / 2 - el - 7 * S);
        double xel = -B / 2 - el - 17 * S;
        d.Elev(xel, 0, p["cotDay"]);
        // The top level is worked out as cotDay + ytop / 1000, not read from a parameter.
        d.Elev(xel, ytop, p["cotDay"] + ytop / 1000);
        if (cotDat > 0 && cotDat < ytop) d.Elev(gl - 3 * S, cotDat, p["cotDat"]);
        d.CalloutsNear(co, Dwg.RightEdge(q), 4, 7.5);
        d.Title(0, -tl - 26 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    /// <summary>
    /// Text for dimension i is the Txt override when one is present at that index, else the integer
    /// from Dims.
    /// </summary>
    static string Dt(Bar b, int i) => b.Txt != null && i < b.Txt.Length && b.Txt[i] != null ? b.Txt[i] : b.Dims[i].ToString();

    // Thanh có đoạn gập khúc: cánh đứng ở hai đầu, các đoạn khúc vẽ thành bậc
    static void SketchKink(Dwg d, Bar b, double x0, double yc, double w, double t)
    {
        // Draws a bar whose straight run has offsets as a stepped line. A straight piece fills the
        // gap before each kink and is followed by the kink, which moves one level by the sign of
        // k[2], and a final straight piece finishes the run. For example Len = 6000 and one kink
        // (2000, 300, +y) give pieces 2000, 300 kink, 3700.
        double S = d.S;
        double hk = 3.2 * S, dz = 1.2 * S, kw = 1.8 * S; // chiều cao cánh + bậc khuỷu + chỗ dành cho số
        int[] dm = b.Dims;
        var ks = b.Kinks;
        bool cu = b.Type == "Un" || b.Type == "U", cl = b.Type == "L";
        // For U and Un, dm[0] and dm[2] are the end legs and dm[1] the run. For L, the run is
        // dm[0] and the single leg dm[1] goes left unless KinkR.
        double Len = cu ? dm[1] : dm[0];
        double pL = cu ? dm[0] : (cl && !b.KinkR ? dm[1] : 0);
        double pR = cu ? dm[2] : (cl && b.KinkR ? dm[1] : 0);
        var segs = new List<double[]>(); double pos = 0;
        foreach (var k in ks) { segs.Add(new[] { Math.Max(0, k[0] - pos), 0 }); segs.Add(new[] { k[1], Math.Sign(k[2]) }); pos = k[0] + k[1]; }
        segs.Add(new[] { Math.Max(0, Len - pos), 0 });
        double sumL = Math.Max(1, segs.Where(q => q[1] == 0).Sum(q => q[0]));
        // Kinks get a fixed width kw. Straights share the remaining width in proportion to length,
        // with a 4 * S minimum, then all are rescaled to fill ws exactly.
        double ws = w - ks.Count * kw;                                  // bề rộng dành cho các đoạn thẳng, chia theo tỉ lệ chiều dài
        var widths = segs.Select(q => q[1] != 0 ? kw : Math.Max(4 * S, ws * q[0] / sumL)).ToList();
        double sumW = 0; for (int i = 0; i < widths.Count; i++) if (segs[i][1] == 0) sumW += widths[i];
        for (int i = 0; i < widths.Count; i++) if (segs[i][1] == 0) widths[i] *= ws / Math.Max(1, sumW);
        int lv = 0, minL = 0;
        // The lowest level reached sets minL. Yy puts level minL at yc + hk / 2 and steps dz lower
        // for each level above it.
        foreach (var sg in segs) { lv += (int)sg[1]; minL = Math.Min(minL, lv); }
        Func<int, double> Yy = v => yc + hk / 2 - (v - minL) * dz;
        var pts = new List<double[]>();
        double xx = x0; lv = 0;
        if (pL > 0) pts.Add(pt(x0, Yy(0) - hk));
        pts.Add(pt(x0, Yy(0)));
        for (int i = 0; i < segs.Count; i++)
        {
            double x2 = xx + widths[i];
            int lv0 = lv; lv += (int)segs[i][1];
            pts.Add(pt(x2, Yy(lv)));
            if (segs[i][1] == 0)
            {
                if (segs[i][0] > 0) d.T((xx + x2) / 2, Yy(lv) + 0.8 * S, Calc.I(segs[i][0]), t, 'c', 'b', 0, "TEXT", false);
            }
            else d.T((xx + x2) / 2, Math.Min(Yy(lv), Yy(lv0)) - 0.8 * S, Calc.I(segs[i][0]) + "x" + Calc.I(Math.Abs(ks[(i - 1) / 2][2])), t * 0.85, 'c', 't', 0, "TEXT", false);
            xx = x2;
        }
        if (pR > 0) pts.Add(pt(x0 + w, Yy(lv) - hk));
        d.P(pts, false, "THEP");
        if (pL > 0) d.T(x0 - 0.8 * S, Yy(0) - hk / 2, Calc.I(pL), t, 'r', 'm', 0, "TEXT", false);
        if (pR > 0) d.T(x0 + w + 0.8 * S, Yy(lv) - hk / 2, Calc.I(pR), t, 'l', 'm', 0, "TEXT", false);
    }

    public static void Sketch(Dwg d, Bar b, double x0, double yc, double w, double t = 1.8)
    {
        // Picks a fixed schematic by Type, scaled by S. cao is the common leg height, and numbers
        // come from Dims or the Txt overrides through Dt. Kinked I, L, U and Un bars go to
        // SketchKink.
        double S = d.S;
        double cao = 3.2 * S;
        int[] m = b.Dims;
        if (b.Kinks != null && b.Kinks.Count > 0 && (b.Type == "Un" || b.Type == "U" || b.Type == "L" || b.Type == "I"))
        {
            SketchKink(d, b, x0, yc, w, t);
            if (b.Nl > 0) d.T(x0 + w, yc - (3.4 + t) * S, b.Nl + " mối nối", t, 'r', 'b', 0, "KT", false);
            return;
        }
        if (b.Type == "I")
        {
            d.L(x0, yc, x0 + w, yc, "THEP");
            d.T(x0 + w / 2, yc + 0.8 * S, Dt(b, 0), t, 'c', 'b', 0, "TEXT", false);
        }
        else if (b.Type == "Vm" || b.Type == "Vs")
        {
            bool mo = b.Type == "Vm";
            double x1 = x0 + 1.6 * S, x2 = x0 + w - (mo ? 2.4 : 1.6) * S;
            double y0 = yc - 0.6 * S, y1 = yc + 1.8 * S;
            var pts = new List<double[]>();
            if (mo) pts.Add(pt(x2, y1 - 1.2 * S));
            pts.Add(pt(x2, y1)); pts.Add(pt(x1, y0)); pts.Add(pt(x1, y0 - 2 * S));
            d.P(pts, false, "THEP");
            if (mo) d.T(x2 + 0.8 * S, y1 - 0.6 * S, Dt(b, 0), t, 'l', 'm', 0, "TEXT", false);
            d.T((x1 + x2) / 2, (y0 + y1) / 2 + 0.8 * S, Dt(b, mo ? 1 : 0), t, 'c', 'b', 0, "TEXT", false);
            d.T(x1 - 0.8 * S, y0 - 1.0 * S, Dt(b, mo ? 2 : 1), t, 'r', 'm', 0, "TEXT", false);
        }
        else if (b.Type == "S")
        {
            double x1 = x0 + w * 0.3, x2 = x0 + w * 0.7;
            double a = 1.6 * S;
            d.P(new List<double[]> { pt(x1 + a, yc - a), pt(x1, yc), pt(x2, yc), pt(x2 - a, yc - a) }, false, "THEP");
            d.T((x1 + x2) / 2, yc + 0.8 * S, m[0].ToString(), t, 'c', 'b', 0, "TEXT", false);
        }
        else if (b.Type == "U" || b.Type == "Un")
        {
            // U draws its legs upward and Un downward; the sign also moves the run label above or
            // below the line.
            int sa = b.Type == "U" ? 1 : -1;
            double y0 = yc - sa * cao / 2;
            d.P(new List<double[]> { pt(x0, y0 + sa * cao), pt(x0, y0), pt(x0 + w, y0), pt(x0 + w, y0 + sa * cao) }, false, "THEP");
            d.T(x0 + w / 2, y0 + (sa > 0 ? 0.8 * S : -0.8 * S), Dt(b, 1), t, 'c', sa > 0 ? 'b' : 't', 0, "TEXT", false);
            d.T(x0 - 0.8 * S, y0 + sa * cao / 2, Dt(b, 0), t, 'r', 'm', 0, "TEXT", false);
            d.T(x0 + w + 0.8 * S, y0 + sa * cao / 2, Dt(b, 2), t, 'l', 'm', 0, "TEXT", false);
        }
        else if (b.Type == "P")
        {
            double d0 = Math.Min(w * 0.45, 16 * S), hh = 6.5 * S, cx = x0 + w / 2, v = d0 * 0.25;
            d.P(new List<double[]> { pt(cx - d0 / 2, yc - hh / 2), pt(cx + d0 / 2, yc - hh / 2),
                pt(cx + d0 / 2, yc + hh / 2 - v), pt(cx + d0 / 2 - v, yc + hh / 2),
                pt(cx - d0 / 2 + v, yc + hh / 2), pt(cx - d0 / 2, yc + hh / 2 - v) }, true, "THEP");
            d.T(cx, yc + hh / 2 + 0.7 * S, "chu vi " + m[0], t, 'c', 'b', 0, "TEXT", false);
        }
        else if (b.Type == "Kd")
        {
            double n = x0 + w * 0.3, d2 = yc + cao / 2, e1 = x0 + w - 1.6 * S, e2 = yc - cao / 2;
            d.P(new List<double[]> { pt(x0, d2), pt(n, d2), pt(e1, e2), pt(e1 - 1.2 * S, e2 - 1.2 * S) }, false, "THEP");
            d.T((x0 + n) / 2, d2 + 0.8 * S, m[0].ToString(), t, 'c', 'b', 0, "TEXT", false);
            d.T((n + e1) / 2 + 1.5 * S, (d2 + e2) / 2 + 0.6 * S, m[1].ToString(), t, 'l', 'b', 0, "TEXT", false);
            d.T(e1 + 0.8 * S, e2 - 0.6 * S, m[2].ToString(), t, 'l', 'm', 0, "TEXT", false);
        }
        else if (b.Type == "K" || b.Type == "KL")
        {
            double trp = m[0] + m[1];
            // The break position is m[0] / (m[0] + m[1]), clamped to 0.18..0.4 of the width, or
            // 0.3 when both are zero. For example, 500 and 1500 give 0.25.
            double fr = Math.Max(0.18, Math.Min(0.4, trp > 0 ? m[0] / trp : 0.3));
            double xr = x0 + w * fr, ra = S;
            double yd = yc - (b.Type == "KL" ? cao / 2 : 0);
            var pls = new List<double[]> { pt(x0, yd - ra), pt(xr, yd - ra), pt(xr + 1.6 * S, yd), pt(x0 + w, yd) };
            if (b.Type == "KL") pls.Add(pt(x0 + w, yd + cao));
            d.P(pls, false, "THEP");
            d.T((x0 + xr) / 2, yd - ra - 0.7 * S, m[0].ToString(), t, 'c', 't', 0, "TEXT", false);
            d.T((xr + x0 + w) / 2, yd + 0.8 * S, m[1].ToString(), t, 'c', 'b', 0, "TEXT", false);
            if (b.Type == "KL") d.T(x0 + w + 0.8 * S, yd + cao / 2, m[2].ToString(), t, 'l', 'm', 0, "TEXT", false);
        }
        else if ((b.Type == "Tb" || b.Type == "Tm" || b.Type == "Tn") && m.Length >= 3)
        {
            // ======= Thanh xiên hai đầu: Tb / Tm / Tn =======
            bool bN = b.Type == "Tn";
            double hh = cao * 0.9;
            double y0 = yc - hh / 2, y1 = yc + hh / 2;
            // The slanted piece starts 30% of the width in when there is a left straight (not for
            // Tn) and 8% otherwise. Its end is set the same way, using m[2] for Tn.
            double bngX = x0 + (!bN && m[0] > 0 ? w * 0.3 : w * 0.08);
            double bnpX = x0 + w - (bN && m[2] > 0 ? w * 0.3 : w * 0.08);
            var pls = new List<double[]>();
            if (!bN && m[0] > 0) pls.Add(pt(x0, y0));
            if (bN) pls.Add(pt(bngX + 0.7 * S, y0 - 1.3 * S));
            pls.Add(pt(bngX, y0)); pls.Add(pt(bnpX, y1));
            if (b.Type == "Tb" && m[2] > 0) pls.Add(pt(bnpX, y1 + 1.6 * S));
            if (b.Type == "Tm") pls.Add(pt(bnpX + 0.7 * S, y1 - 1.3 * S));
            if (bN && m[2] > 0) pls.Add(pt(x0 + w, y1));
            d.P(pls, false, "THEP");
            if (!bN && m[0] > 0) d.T((x0 + bngX) / 2, y0 - 0.7 * S, Dt(b, 0), t, 'c', 't', 0, "TEXT", false);
            d.T((bngX + bnpX) / 2 - 0.6 * S, (y0 + y1) / 2 + 0.6 * S, Dt(b, 1), t, 'r', 'b', 0, "TEXT", false);
            if (b.Type == "Tb" && m[2] > 0) d.T(bnpX + 0.8 * S, y1 + 0.8 * S, Dt(b, 2), t, 'l', 'm', 0, "TEXT", false);
            if (b.Type == "Tm") d.T(bnpX + 1.4 * S, y1 - 0.8 * S, Dt(b, 2), t, 'l', 'm', 0, "TEXT", false);
            if (bN) d.T(bngX + 1.4 * S, y0 - 1.0 * S, Dt(b, 0), t, 'l', 'm', 0, "TEXT", false);
            if (bN && m[2] > 0) d.T((bnpX + x0 + w) / 2, y1 + 0.8 * S, Dt(b, 2), t, 'c', 'b', 0, "TEXT", false);
        }
        else if (b.Type == "Vb" && m.Length >= 5)
        {
            double hh = cao * 1.1, yTop = yc + hh / 2, yBot = yc - hh / 2;
            // Vb uses fixed fractions: 22% flat ends and 13% slopes, with the middle taking the
            // rest. It labels m[0], m[4], m[2] and m[1], and m[3] is not labelled.
            double seg = w * 0.22, bump = w * 0.13, kW = w - 2 * seg - 2 * bump;
            double lx = x0 + seg, lw = lx + bump, rx = lw + kW, rw = rx + bump;
            d.P(new List<double[]> { pt(x0, yTop), pt(lx, yTop), pt(lw, yBot), pt(rx, yBot), pt(rw, yTop), pt(x0 + w, yTop) }, false, "THEP");
            d.T((x0 + lx) / 2, yTop + 0.8 * S, Dt(b, 0), t, 'c', 'b', 0, "TEXT", false);
            d.T((rw + x0 + w) / 2, yTop + 0.8 * S, Dt(b, 4), t, 'c', 'b', 0, "TEXT", false);
            d.T((lw + rx) / 2, yBot - 0.8 * S, Dt(b, 2), t, 'c', 't', 0, "TEXT", false);
            d.T(lx - 0.2 * S, yc - 0.4 * S, Dt(b, 1), t * 0.85, 'r', 'm', 0, "TEXT", false);
        }
        else if (b.Type == "L")
        {
            double y0 = yc - cao / 2;
            d.P(new List<double[]> { pt(x0, y0 + cao), pt(x0, y0), pt(x0 + w, y0) }, false, "THEP");
            d.T(x0 + w / 2, y0 + 0.8 * S, m[0].ToString(), t, 'c', 'b', 0, "TEXT", false);
            d.T(x0 - 0.8 * S, y0 + cao / 2, m[1].ToString(), t, 'r', 'm', 0, "TEXT", false);
        }
        else if (b.Type == "V" && m.Length >= 3)
        {
            // m[2] is an angle in degrees. The leg is held to 38% of the width, and its length
            // grows as the sine falls but never past 1.6 * cao / 0.35.
            double ang = m[2] * Math.PI / 180;
            double x1 = x0 + w * 0.38, y1 = yc - cao * 0.45;
            double len = Math.Min(w * 0.38, cao * 1.6 / Math.Max(0.35, Math.Sin(ang)));
            double x2 = x1 + len * Math.Cos(ang), y2 = y1 + len * Math.Sin(ang);
            d.P(new List<double[]> { pt(x2, y2), pt(x1, y1), pt(x0 + w, y1) }, false, "THEP");
            d.T((x1 + x0 + w) / 2, y1 + 0.8 * S, m[0].ToString(), t, 'c', 'b', 0, "TEXT", false);
            d.T(x2 - 0.8 * S, y2, m[1].ToString(), t, 'r', 'm', 0, "TEXT", false);
            d.T(x1 + 1.4 * S, y1 + 1.6 * S, m[2] + "°", t, 'l', 'b', 0, "TEXT", false);
        }
        else if (b.Type == "Z" && m.Length >= 3)
        {
            d.P(new List<double[]> { pt(x0, yc + cao), pt(x0, yc), pt(x0 + w, yc), pt(x0 + w, yc - cao) }, false, "THEP");
            d.T(x0 - 0.8 * S, yc + cao / 2, m[0].ToString(), t, 'r', 'm', 0, "TEXT", false);
            d.T(x0 + w / 2, yc + 0.8 * S, m[1].ToString(), t, 'c', 'b', 0, "TEXT", false);
            d.T(x0 + w + 0.8 * S, yc - cao / 2, m[2].ToString(), t, 'l', 'm', 0, "TEXT", false);
        }
        else // đai chữ nhật
        {
            // Any Type not matched above falls here as a rectangle labelled m[0] and m[1]. Type O
            // adds a short diagonal inside the upper-left corner.
            double dia = Math.Min(w * 0.45, 16 * S);
            double hh = 6.5 * S, cx = x0 + w / 2;
            d.R(cx - dia / 2, yc - hh / 2, cx + dia / 2, yc + hh / 2, "THEP");
            d.T(cx, yc + hh / 2 + 0.7 * S, m[0].ToString(), t, 'c', 'b', 0, "TEXT", false);
            d.T(cx + dia / 2 + 0.8 * S, yc, m[1].ToString(), t, 'l', 'm', 0, "TEXT", false);
            if (b.Type == "O") d.L(cx - dia / 2, yc + hh / 2 - 1.6 * S, cx - dia / 2 + 1.6 * S, yc + hh / 2 - 2.6 * S, "THEP");
        }
        if (b.Nl > 0) d.T(x0 + w, yc - (3.4 + t) * S, b.Nl + " mối nối", t, 'r', 'b', 0, "KT", false);
    }

    // ---------- Bảng thống kê thép ----------
    public static void SteelHead(Dwg d, List<double> X, double y, double hh, double S)
    {
        // There are nine headers across ten column boundaries in X. Lines split on '\n' stack 3 *
        // S apart, centred on the cell. Columns 5 and 6 sit low under a shared "SỐ LƯỢNG" header,
        // with a divider at half the header height.
        string[] lab = { "TÊN\nC.KIỆN", "SỐ\nT.T", "HÌNH DẠNG - KÍCH THƯỚC", "ø\nmm", "CHIỀU DÀI\n1 THANH\nmm", "1 C.KIỆN", "T.BỘ", "TỔNG\nCHIỀU DÀI\nm", "TỔNG\nT.LƯỢNG\nkG" };
        for (int i = 0; i < lab.Length; i++)
        {
            if (i == 5 || i == 6) d.T((X[i] + X[i + 1]) / 2, y - hh * 0.75, lab[i], 2, 'c', 'm', 0, "TEXT", false);
            else
            {
                var sp = lab[i].Split('\n');
                for (int k = 0; k < sp.Length; k++)
                    d.T((X[i] + X[i + 1]) / 2, y - hh / 2 + (sp.Length - 1) * 1.5 * S - k * 3 * S, sp[k], 2.2, 'c', 'm', 0, "TEXT", false);
            }
        }
        d.T((X[5] + X[7]) / 2, y - hh * 0.25, "SỐ LƯỢNG", 2.2, 'c', 'm', 0, "TEXT", false);
        d.L(X[5], y - hh / 2, X[7], y - hh / 2, "BANG");
    }

    public static Dwg Schedule(string title, List<Bar> bars, int n, string kind = "mong", string comp = "", double cover = 0, string sub = null, IList<string> lapNote = null, Dictionary<string, double> pk = null)
    {
        // Column widths are given in units of S and summed into the boundary list X. The whole
        // table is drawn only when kcThepTH is zero or less; otherwise only the notes are
        // produced.
        double S = G("sDet");
        var d = new Dwg(S);
        var wh = new[] { 14, 12, 48, 11, 18, 17, 15, 18, 20 }.Select(v => v * S).ToArray();
        var X = new List<double> { 0 };
        foreach (var v in wh) X.Add(X[X.Count - 1] + v);
        double right = X[X.Count - 1];
        double hh = 14 * S, hr = 11 * S, y = 0;
        if (G("kcThepTH") <= 0) // bảng thống kê thép
        {
        // The subtitle defaults to the element count, at least 1, printed with two digits.
        d.Title(right / 2, y + 12 * S, title, sub ?? "(THỐNG KÊ CHO " + Math.Max(1, n).ToString("00") + " CẤU KIỆN)");
        SteelHead(d, X, y, hh, S);
        double y0 = y; y -= hh;
        d.L(0, y0, right, y0, "BANG"); d.L(0, y, right, y, "BANG");
        double total = 0; double y1 = y;
        foreach (var b in bars)
        {
            // KgPer is taken as per element, so the running total is per element and the totals
            // rows multiply by n.
            double kg = b.KgPer; total += kg;
            double cy = y - hr / 2;
            // Cells hold the mark, diameter, length ("TB " prefixed when Avg is set), count per
            // element, count times max(1, n), total length in metres (Len in mm), and total mass.
            // Column 0 is left empty per row, and column 2 holds the sketch.
            var cell = new[] { null, b.Mk, null, b.D.ToString(), (b.Avg ? "TB " : "") + b.Len, b.N.ToString(), (b.N * Math.Max(1, n)).ToString(),
                ((double)b.Len * b.N * Math.Max(1, n) / 1000).ToString("0.0", Calc.IC), (kg * Math.Max(1, n)).ToString("0.0", Calc.IC) };
            for (int i = 1; i < cell.Length; i++)
            {
                if (i == 2)
                    Sketch(d, b, X[2] + 7 * S, cy, X[3] - X[2] - 14 * S);
                else d.T(i >= 7 ? X[i + 1] - 2 * S : (X[i] + X[i + 1]) / 2, cy, cell[i], 2.5, i >= 7 ? 'r' : 'c', 'm', 0, "TEXT", false);
            }
            y -= hr; d.L(X[1], y, right, y, "BANG");
        }
        double midY = (y1 + y) / 2;                    // Tên cấu kiện & số lượng: chữ dọc
        double midX = (X[0] + X[1]) / 2;
        // The element name and count are written rotated 90 degrees down the first column across
        // all bar rows.
        d.T(midX - 2 * S, midY, comp ?? "", 2.5, 'c', 'm', 90, "TEXT", false);
        d.T(midX + 2.2 * S, midY, "SL:" + n.ToString("00"), 2.5, 'c', 'm', 90, "TEXT", false);
        d.L(0, y, right, y, "BANG"); double y3 = y; double tr = 8 * S;
        var trows = new List<Tuple<string, double>> { Tuple.Create("TỔNG KHỐI LƯỢNG CHO 01 CẤU KIỆN (kg)", total) };
        // A second totals row for n elements is added only when n > 1.
        if (n > 1) trows.Add(Tuple.Create("TỔNG KHỐI LƯỢNG CHO " + n.ToString("00") + " CẤU KIỆN (kg)", total * n));
        foreach (var row in trows)
        {
            double cy = y - tr / 2;
            d.T(X[8] - 2 * S, cy, row.Item1, 2.5, 'r', 'm', 0, "TEXT", true);
            d.T(right - 2 * S, cy, row.Item2.ToString("0.0", Calc.IC), 2.5, 'r', 'm', 0, "TEXT", true);
            y -= tr; d.L(0, y, right, y, "BANG");
        }
        d.L(0, y0, 0, y, "BANG"); d.L(right, y0, right, y, "BANG");
        // Inner verticals run down to the bar rows only. The line at X[6] starts below the shared
        // count header, and X[8] is the only inner line continued through the totals rows.
        for (int k = 1; k < X.Count - 1; k++) d.L(X[k], k == 6 ? y0 - hh / 2 : y0, X[k], y3, "BANG");
        d.L(X[8], y3, X[8], y, "BANG"); y -= 8 * S;
        }
        // Ghi chú theo loại cấu kiện, thêm ghi chú nối chồng/neo thép
        var notes = kind == "than" ? new List<string> { "GHI CHÚ:", "1. Bê tông " + Ctx.GS("btThan") + ".", "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                "3. Lớp bê tông bảo vệ cốt thép " + I(cover > 0 ? cover : G("c")) + " mm.", "4. Kích thước ghi bằng mm, cao độ ghi bằng m." }
            : kind == "dam" ? new List<string> { "GHI CHÚ:", "1. Bê tông dầm " + Ctx.GS("btDam") + ".", "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                "3. Lớp bê tông bảo vệ cốt thép dầm " + I(G("c")) + " mm (tính tới mép thép đai).",
                "4. Dầm có sàn: thép sàn lớp trên đặt trên thép dầm (lớp bảo vệ mặt trên dầm = lớp bảo vệ sàn", "   + Ø hai lớp thép trên sàn); dầm chính đặt dưới dầm phụ (thép trên: sàn → dầm phụ → dầm chính;", "   thép dưới: dầm chính ngoài cùng). Giằng qua đài: thép giằng dưới lưới trên đài.",
                "5. Tại nút dầm – cột: thép dầm đặt phía trong thép cột, bẻ xiên 1:6 nếu trùng chỗ;", "   đai đầu dầm đặt sau đoạn bẻ xiên.",
                "6. Thép mũ gối vươn ra tính từ mép cột; đai dày trong đoạn Ln/4 hai đầu nhịp.",
                "7. Không nối thép trên tại gối, thép dưới tại giữa nhịp. Kích thước mm, cao độ m." }
            : kind == "coc" ? new List<string> { "GHI CHÚ:", "1. Bê tông cọc " + Ctx.GS("btCoc") + ".", "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                "3. Lớp bê tông bảo vệ thép dọc cọc " + I(G("c")) + " mm; bản mã nối cọc hàn kín bốn mặt.", "4. Kích thước ghi bằng mm." }
            : kind == "dai" && pk != null ? new List<string> { "GHI CHÚ:", "1. Bê tông móng " + Ctx.GS("btMong") + "; bê tông lót " + Ctx.GS("btLot") + " dày " + I(G("tl")) + " mm.", "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                "3. Lớp bê tông bảo vệ: thành, mặt trên đài " + I(G("a")) + " mm; lưới thép đáy đặt trên đầu cọc, cách đáy đài " + I(pk["aDay"]) + " mm;", "   thép chờ cột (tới mép đai) " + I(G("c")) + " mm.",
                "4. Cọc " + (pk["shape"] > 0 ? "D" + I(pk["Dc"]) : I(pk["Dc"]) + "x" + I(pk["Dc"])) + " ngàm vào đài " + I(pk["ngam"]) + " mm, cao độ đầu cọc " + Dwg.FmtElev(pk["cotDay"] + pk["ngam"] / 1000) + "; đập đầu cọc lộ thép dọc " + I(pk["dap"]) + " mm neo vào đài.", "5. Kích thước ghi bằng mm, cao độ ghi bằng m." }
            : kind == "giang" ? new List<string> { "GHI CHÚ:", "1. Bê tông giằng " + Ctx.GS("btMong") + "; bê tông lót " + Ctx.GS("btLot") + " dày " + I(G("tl")) + " mm.", "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                "3. Lớp bê tông bảo vệ giằng (tới mép thép đai) " + I(G("c")) + " mm.", "4. Kích thước ghi bằng mm, cao độ ghi bằng m." }
            : new List<string> { "GHI CHÚ:", "1. Bê tông móng " + Ctx.GS("btMong") + "; bê tông lót " + Ctx.GS("btLot") + " dày " + I(G("tl")) + " mm.", "2. Thép Ø ≤ 10: " + Ctx.GS("thep1") + "; thép Ø > 10: " + Ctx.GS("thep2") + ".",
                "3. Lớp bê tông bảo vệ: đáy, thành móng " + I(G("a")) + " mm; cổ, sườn móng " + I(G("c")) + " mm.", "4. Kích thước ghi bằng mm, cao độ ghi bằng m." };
        if (kind != "coc") // cọc không kèm ghi chú nối chồng
        {
            // A lapNote supplied by the caller wins over the standard one from Tcvn.Note. For
            // "dai", the column bar heading is rewritten to the starter bar heading.
            var lp = lapNote != null && lapNote.Count > 0 ? lapNote.ToList() : Tcvn.Note(kind == "than" || kind == "mong" || kind == "dai");
            if (kind == "dai") // đài cọc: thép cột ghi là thép chờ
                lp = lp.Select(l => l.Replace("Thép cột, vách:", "Thép chờ cột:")).ToList();
            // The lap note is numbered one past the count of lines that begin with a digit. The
            // default list has items 1 to 4, so it becomes 5; continuation lines starting with
            // spaces are not counted.
            int nn = notes.Count(l => l.Length > 0 && char.IsDigit(l[0])) + 1;
            notes.Add(nn + ". " + lp[0]);
            for (int k = 1; k < lp.Count; k++) notes.Add(lp[k]);
        }
        // With kcGhiChuChung set, notes go to the shared notes section chosen by kind and title.
        // Only when it is off and tkGhiChu is above 0.5 are they drawn here, 4.4 * S apart.
        if (G("kcGhiChuChung") > 0) GhiChuChung.Add(GhiChuChung.SecOf(kind, title), notes); // đem ghi chú xuống cuối bản vẽ
        else if (G("tkGhiChu") > 0.5) // chế độ cũ: ghi chú dán dưới bảng thép
            for (int k = 0; k < notes.Count; k++) { d.T(0, y, notes[k], 2.5, 'l', 'b', 0, "TEXT", k == 0); y -= 4.4 * S; }
        return d;
    }

    // ---------- Bộ view theo loại ----------
    public static List<View> Detail(Mong it, int n, out Res r)
    {
        // Ctx.Mode is scoped by the using block, so the mode chosen by Defs.UsesD holds for every
        // G read while the views are built.
        using (Ctx.Mode(Defs.UsesD(it.Type))) return Detail0(it, n, out r);
    }
    static List<View> Detail0(Mong it, int n, out Res r)
    {
        // The Res computed here is the one returned through r and shared by every view of this
        // element.
        r = Calc.Run(it.Type, it.P);
        if (Defs.IsBody(it.Type)) return BodyViews.Detail(it, n, r);
        bool gmNh = it.Type == "giang" && Calc.GiangRunsOf(it.P).Count > 0;
        bool mnDt = G("kcMongNhan") > 0;
        // With kcMongNhan on, "coc" and "giang" schedules get their own note sets; every other
        // type uses the "mong" notes.
        string nkhNote = mnDt && it.Type == "coc" ? "dai" : mnDt && it.Type == "giang" ? "giang" : "mong";
        // Dầm có ghi chú chung: bảng thống kê lập riêng trong nhánh dầm
        var sch = it.Type == "dam" && G("kcGhiChuChung") > 0 ? null :
            gmNh ? Schedule("THỐNG KÊ CỐT THÉP GIẰNG MÓNG " + it.Name + " (TỔNG L = " + (it.P["L"] / 1000).ToString("0.00", Calc.IC) + " m)",
                    r.Bars, 1, nkhNote, it.Name, 0, "(TỔNG CÁC ĐOẠN GIẰNG ĐÃ VẼ TRÊN MẶT BẰNG, KỂ CẢ ĐOẠN NỐI THANH DÀI > " + I(G("Lmax")) + ")") :
            Schedule("THỐNG KÊ CỐT THÉP " + Defs.Label[it.Type].ToUpper() + " " + it.Name + (Defs.IsLinear(it.Type) ? " (L=" + I(it.P["L"]) + ")" : ""),
                    r.Bars, n, it.Type == "cocbt" ? "coc" : nkhNote, it.Name, 0, null, null, mnDt && it.Type == "coc" ? it.P : null);
        if (it.Type == "dam")
        {
            var sch2 = Schedule("THỐNG KÊ CỐT THÉP DẦM " + it.Name, r.Bars, n, "dam", it.Name);
            var vws = G("kcBoKtDam") > 0 ? new List<View>() : new List<View> { new View("Khai triển dầm", Views3.DamElev(it, it.P, r)) };
            var geo = new BeamGeo(it.P, Calc.SpansOf(it.P));
            var spans = Views3.SecSpans(geo);
            var extras = BeamExtra.Of(it.P);
            // When extra cuts exist, only the first cut of each name is drawn, and the span list
            // is emptied so no standard pairs follow.
            if (extras.Count > 0) // có mặt cắt bổ sung: chỉ vẽ các mặt cắt đó
            {
                foreach (var cut in Views3.Cuts(geo, it.P, extras).Where(q => q.First))
                    vws.Add(new View("Mặt cắt " + cut.Name, Views3.DamSecX(it, it.P, r, cut.X, cut.Name)));
                spans = new List<int>();
            }
            for (int m = 0; m < spans.Count; m++)
            {
                // Each span m gets a pair of names, support and midspan; for example, m = 0 gives
                // "1-1" and "2-2". With OneSec, each span gets only its own number.
                string n1 = (2 * m + 1) + "-" + (2 * m + 1), n2 = (2 * m + 2) + "-" + (2 * m + 2);
                string hs = spans.Count > 1 ? ", h=" + I(geo.Hi(spans[m])) : "";
                if (Views3.OneSec(it.P))
                {
                    n1 = (m + 1) + "-" + (m + 1);
                    // hs starts with ", ", so Substring(2) strips it before the text goes in
                    // brackets.
                    vws.Add(new View("Mặt cắt " + n1 + (hs.Length > 0 ? " (" + hs.Substring(2) + ")" : ""), Views3.DamSec(it, it.P, r, true, spans[m], n1)));
                }
                else
                {
                    vws.Add(new View("Mặt cắt " + n1 + " (gối" + hs + ")", Views3.DamSec(it, it.P, r, true, spans[m], n1)));
                    vws.Add(new View("Mặt cắt " + n2 + " (nhịp" + hs + ")", Views3.DamSec(it, it.P, r, false, spans[m], n2)));
                }
            }
            vws.Add(new View("Thống kê thép", sch2));
            return vws;
        }
        if (it.Type == "giang")
            return new List<View> { new View("Mặt cắt 1-1", Views2.GiangSec(it, it.P, r, true)), new View("Thống kê thép", sch) };
        if (it.Type == "cocbt")
        {
            var cv = new List<View> { new View("Đoạn mũi", Views2.CocElev(it, it.P, r, true)) };
            if (it.P["nDoan"] > 1) cv.Add(new View("Đoạn thân", Views2.CocElev(it, it.P, r, false)));
            cv.Add(new View("Mặt cắt 1-1", Views2.CocSec(it, it.P, r)));
            cv.Add(new View("Lưới thép đầu cọc", Views2.CocMesh(it, it.P, r)));
            cv.Add(new View("Thống kê thép", sch));
            return cv;
        }
        if (it.Type == "bang")
            return new List<View> { new View("Mặt cắt 1-1", SecStrip1(it, it.P, r)), new View("Thống kê thép", sch) };
        // Every type not matched above, including "don" and "coc", gets the plan, both pad
        // sections and the schedule.
        return new List<View> { new View("Mặt bằng", PlanPad(it, r)), new View("Mặt cắt 1-1", SecPad(it, r, true)), new View("Mặt cắt 2-2", SecPad(it, r, false)), new View("Thống kê thép", sch) };
    }

    // Xếp view theo hàng 2 cột (đơn vị Dwg), trả về vị trí đặt từng view
    public static List<Tuple<Dwg, double, double>> Arrange(List<Dwg> ds, double x0, double y0, out double yEnd)
    {
        // Places views two per row. Each view's bounds are shifted so the left edge sits at x and
        // the top edge at y. A row drops by its tallest view plus a gap of 20 * S, using the first
        // view's scale.
        var res = new List<Tuple<Dwg, double, double>>();
        double y = y0;
        for (int i = 0; i < ds.Count; i += 2)
        {
            var row = ds.Skip(i).Take(2).ToList();
            var bs = row.Select(v => v.Bounds()).ToList();
            double gap = 20 * row[0].S, x = x0, ht = bs.Max(b => b.Ht);
            for (int j = 0; j < row.Count; j++)
            {
                var b = bs[j];
                res.Add(Tuple.Create(row[j], x - b.X0, y - b.Y1));
                x += b.W + gap;
            }
            y -= ht + gap;
        }
        yEnd = y; return res;
    }

    // Hình bao cấu kiện trên mặt bằng định vị
    public static Dwg Footprint(Mong it, double L)
    {
        // Each special type returns early. The remaining path draws outline, column and name at
        // layout scale sLay, then translates so the column centre lands at the origin.
        if (it.Type == "giang") return Views2.FootprintGiang(it, L);
        if (it.Type == "dam") using (Ctx.Mode(true)) return Views3.FootprintDam(it, it.P);
        if (it.Type == "cocbt") return new Dwg(G("sLay")); // cọc hoàn chỉnh đã thể hiện ở các mặt cắt
        if (Defs.IsBody(it.Type)) using (Ctx.Mode(true)) return BodyViews.Footprint(it, L);
        var p = it.P;
        double S = G("sLay");
        var d = new Dwg(S);
        if (it.Type == "bang")
        {
            // Móng băng: đường tim và hai vạch đầu
            double hx = L / 2, hy = p["B"] / 2, y0 = p["es"];
            d.L(-hx, y0, hx, y0, "MBTIM");
            d.L(-hx, y0 - hy * 0.3, -hx, y0 + hy * 0.3, "MBTIM");
            d.L(hx, y0 - hy * 0.3, hx, y0 + hy * 0.3, "MBTIM");
            d.T(0, hy + 0.8 * S, it.Name + " (L=" + I(L) + ")", 2.5, 'c', 'b', 0, "TEXT", false);
            d.Translate(0, -y0);
            return d;
        }
        double a2 = p["A"] / 2, b2 = p["B"] / 2, X = p["ex"], Y = p["ey"];
        if (it.Type == "coc" && PadShape.Cut(p)) d.P(PadShape.Outline(p, 0), true, "BT");
        else d.R(-a2, -b2, a2, b2, "BT");
        if (it.Type == "coc" && PadShape.Col2(p))
        {
            var c2 = PadShape.Col2Rect(p, 0); d.P(c2, true, "BT");
            d.Hatch(c2, "ANSI31", 0.25, PadShape.Pv(p, "rot2", 0), "HATCH");
        }
        // The "don" slope lines need the r.Xt and r.Yt limits, so Calc.Run is called again here.
        if (it.Type == "don" && p["h"] > p["h1"])
        {
            var rv = Calc.Run("don", p);
            var xs = new[] { rv.Xt0, rv.Xt1 }; var ys = new[] { rv.Yt0, rv.Yt1 };
            d.R(rv.Xt0, rv.Yt0, rv.Xt1, rv.Yt1, "BT");
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++)
            {
                double cx = i == 0 ? -a2 : a2, cy = j == 0 ? -b2 : b2;
                if (Math.Abs(cx - xs[i]) > 1 || Math.Abs(cy - ys[j]) > 1) d.L(cx, cy, xs[i], ys[j], "BT");
            }
        }
        if (it.Type == "coc") foreach (var pile in Calc.PilePos(p))
        { double rr = p["Dc"] / 2; if (p["shape"] > 0) d.C(pile[0], pile[1], rr, "COC", "DASHED"); else d.R(pile[0] - rr, pile[1] - rr, pile[0] + rr, pile[1] + rr, "COC", "DASHED"); }
        var col = Dwg.Rect(X - p["bc"] / 2, Y - p["hc"] / 2, X + p["bc"] / 2, Y + p["hc"] / 2);
        d.P(col, true, "BT"); d.Hatch(col, "ANSI31", 0.25, 0, "HATCH");
        // The name sits right of the column, at least 110 mm from its centre, level with the top
        // edge.
        d.T(X + Math.Max(p["bc"] / 2, 110) + 4.6 * S, b2 + 0.6 * S, it.Name, 2.5, 'l', 'b', 0, "TEXT", false);
        d.Translate(-X, -Y);
        return d;
    }

    // "W,H" hoặc "NxW,NxH" → mảng khẩu độ
    public static double[] ParseSp(string s)
    {
        // Tokens are split on space, comma, semicolon or tab. × and * count as x, and numbers are
        // read with the invariant culture. "NxV" repeats V N times, so "3x6000,4500" gives 6000,
        // 6000, 6000, 4500. Non-positive or unreadable values are skipped, and the result is
        // capped at 80 entries.
        var list = new List<double>();
        foreach (var tok in (s ?? "").Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = tok.ToLowerInvariant().Replace('×', 'x').Replace('*', 'x');
            int x = t.IndexOf('x');
            if (x > 0)
            {
                int n; double v;
                if (int.TryParse(t.Substring(0, x), out n) && double.TryParse(t.Substring(x + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0)
                    for (int i = 0; i < n && list.Count < 80; i++) list.Add(v);
            }
            else { double v; if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0) list.Add(v); }
        }
        return list.Take(80).ToArray();
    }

    public static string ColName(int i) // 0 -> "A", 25 -> "Z", 26 -> "AA"
    {
        // Bijective base 26 on i + 1. For example, i = 27 becomes 28, giving 'B' with remainder 1,
        // then (28 - 1) / 26 = 1 gives 'A', so the result is "AB".
        string s = "";
        i++;
        for (; i > 0; i = (i - 1) / 26)
        {
            int r = (i - 1) % 26;
            s = (char)('A' + r) + s;
        }
        return s;
    }

    // Phạm vi lưới trục theo kích thước các móng
    public static double GridExt(Project prj)
    {
        // Starts at 1200 mm and grows to half the larger side plus 500 mm of any "don", "coc" or
        // "bang" item.
        double r = 1200;
        foreach (var m in prj.Items.Where(m => m.Type == "don" || m.Type == "coc" || m.Type == "bang"))
            r = Math.Max(r, Math.Max(m.V("A") / 2, m.V("B") / 2) + 500);
        return r;
    }

    // Tên trục số, bắt đầu từ số đầu đã đặt
    public static string AxisNum(int i)
    {
        // An unreadable gN0 falls back to 1, so index 0 is named "1".
        int b; if (!int.TryParse(Ctx.GS("gN0"), out b)) b = 1; return (b + i).ToString();
    }

    public static string AxisChu(int j)
    {
        // Letters of gL0 are read as a base-26 number and other characters are ignored; for
        // example, "C" gives 3, so j = 0 yields "C". An empty setting gives 0, clamped so j = 0
        // yields "A".
        string raw = (Ctx.GS("gL0") ?? "A").Trim().ToUpperInvariant();
        int li = 0;
        foreach (char c in raw) if (c >= 'A' && c <= 'Z') li = li * 26 + (c - 'A' + 1);
        return ColName(Math.Max(0, li - 1) + j);
    }

    // Lưới trục định vị: đường trục, bóng tên trục, chuỗi kích thước nhịp và kích thước tổng
    public static Dwg Grid(double[] xs, double[] ys, double ext)
    {
        double S = G("sLay");
        var d = new Dwg(S);
        // gExt overrides the computed extension for all sides, and each gExtT, gExtB, gExtL and
        // gExtR overrides one side when positive.
        if (G("gExt") > 0) ext = G("gExt");
        double extT = G("gExtT") > 0 ? G("gExtT") : ext, extB = G("gExtB") > 0 ? G("gExtB") : ext,
               extL = G("gExtL") > 0 ? G("gExtL") : ext, extR = G("gExtR") > 0 ? G("gExtR") : ext;
        d.BubD = G("gDia"); d.BubGap = G("gGap"); d.BubTick = G("gTick"); d.BubTxt = G("gTxt");
        double r = d.BubR, bd = 2 * S;
        bool wantT = G("gBT") > 0, wantB = G("gBB") > 0, wantL = G("gBL") > 0, wantR = G("gBR") > 0;
        bool wantDimC = G("gDimC") > 0, wantDimT = G("gDimT") > 0;
        bool wantDim = G("gDim") > 0;
        bool dT = wantDim && G("gDmT") > 0, dB = wantDim && G("gDmB") > 0, dL = wantDim && G("gDmL") > 0, dR = wantDim && G("gDmR") > 0;
        var X = new List<double> { 0 };
        foreach (var v in xs) X.Add(X[X.Count - 1] + v);
        var Y = new List<double> { 0 };
        foreach (var v in ys) Y.Add(Y[Y.Count - 1] + v);
        // X and Y are running sums of the spans, starting at 0, so xr and yt are the total
        // extents.
        double xr = X[X.Count - 1], yt = Y[Y.Count - 1];
        // Chuỗi kích thước theo nhịp (sát trục) và kích thước tổng (xa hơn)
        bool extsC = wantDimC && X.Count > 1;
        bool extlC = wantDimC && Y.Count > 1;
        // The span chain sits 4 * S out, and the overall dimension 11 * S out when a chain is
        // present, else 4 * S. A single span with a chain skips the overall dimension, since it
        // would repeat the chain.
        bool dimH = wantDimT && X.Count > 1 && (X.Count > 2 || !wantDimC); // 1 nhịp đã có chuỗi thì bỏ kích thước tổng
        bool dimV = wantDimT && Y.Count > 1 && (Y.Count > 2 || !wantDimC); // 1 nhịp đã có chuỗi thì bỏ kích thước tổng
        double bsx = extsC ? 11 * S : 4 * S, bsy = extlC ? 11 * S : 4 * S;  // kích thước tổng đặt xa hơn khi có chuỗi nhịp
        double extGN = dimH ? bsx : extsC ? 4 * S : 0, extGW = dimV ? bsy : extlC ? 4 * S : 0;
        // Axis line ends are pushed past the dimension rows on sides that carry dimensions. Bubble
        // centres sit a further 2 * S plus one bubble radius beyond.
        double ayh = yt + extT + (dT ? extGN : 0), ayl = -extB - (dB ? extGN : 0);
        double ayv = -extL - (dL ? extGW : 0), axr = xr + extR + (dR ? extGW : 0);
        double yh = ayh + bd + r, yl = ayl - bd - r, xv = ayv - bd - r, xvr = axr + bd + r;

        for (int i = 0; i < X.Count; i++)
        {
            // When a bubble is drawn, the axis stops one radius short of its centre; otherwise it
            // stops at the plain extension.
            d.L(X[i], wantB ? yl + r : -extB, X[i], wantT ? yh - r : yt + extT, "TRUC", "CENTER");
            if (wantT) d.AxisBubble(X[i], yh, AxisNum(i));
            if (wantB) d.AxisBubble(X[i], yl, AxisNum(i));
        }
        for (int j = 0; j < Y.Count; j++)
        {
            d.L(wantL ? xv + r : -extL, Y[j], wantR ? xvr - r : xr + extR, Y[j], "TRUC", "CENTER");
            if (wantL) d.AxisBubble(xv, Y[j], AxisChu(j));
            if (wantR) d.AxisBubble(xvr, Y[j], AxisChu(j));
        }
        // Kích thước: chuỗi nhịp trước, kích thước tổng sau
        foreach (int sgn2 in new[] { 1, -1 })
        {
            // Dimensions are drawn above the top edge for sgn2 = 1 and below the bottom edge for
            // -1, each only if that side is enabled.
            if (sgn2 > 0 ? !dT : !dB) continue;
            double b0 = sgn2 > 0 ? yt + extT : -extB;
            if (extsC) d.ChainH(X, b0, b0 + sgn2 * 4 * S);              // chuỗi nhịp
            if (dimH) d.DimH(X[0], xr, b0, b0 + sgn2 * bsx);            // toàn bộ
        }
        foreach (int sgn2 in new[] { -1, 1 })
        {
            if (sgn2 < 0 ? !dL : !dR) continue;
            double v0 = sgn2 > 0 ? xr + extR : -extL;
            if (extlC) d.ChainV(Y, v0, v0 + sgn2 * 4 * S);              // chuỗi nhịp
            if (dimV) d.DimV(Y[0], yt, v0, v0 + sgn2 * bsy);            // toàn bộ
        }
        return d;
    }
}
}
