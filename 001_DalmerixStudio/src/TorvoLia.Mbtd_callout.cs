/*
 * Builds detail-callout graphics with ACadSharp: a rounded frame around a detail box, a filled dot
 * on one box edge, a leader to a two-line label, all tagged with App. WcCallouts reads WC rooms
 * from nested-list plan data and works in the lot's own frame. For each room it scores candidate
 * leader heights against visible text and circle obstacles and against earlier leaders, restacks
 * the labels, and draws each through Place and Build. The caller owns the running WC number wcn,
 * passed by ref, and can collect the results in wcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Chỉ dẫn chi tiết (MBTD): khung bo góc `KT-CHIDAN` quanh ô chi tiết, chấm tô đặc ở cạnh ô phía `side`,
/// đường dẫn (gãy khúc khi chữ lệch cao độ) tới 2 dòng chữ quay theo hướng trục. Cả nhóm mang `VNM_CALLOUT`
/// (giá trị là dòng chữ thứ nhất).
/// </summary>
public static class KtCallout
{
    public const string App = "VNM_CALLOUT";
    public const string LayerName = "KT-CHIDAN";

    /// <summary>
    /// Returns the existing KT-CHIDAN layer, or creates it in colour 8 with the line weight and
    /// line type of KT-KHUAT, which EnsureLayer creates first if needed.
    /// </summary>
    public static Layer Layer(CadDocument doc)
    {
        if (doc.Layers.TryGetValue(LayerName, out var l)) return l;
        var g = KtWalls.EnsureLayer(doc, "KT-KHUAT");
        l = new Layer(LayerName) { Color = new Color(8), LineWeight = g.LineWeight, PlotFlag = true };
        if (g.LineType != null) l.LineType = g.LineType;
        doc.Layers.Add(l);
        return l;
    }

    /// <summary>
    /// Falls back from KT-TEXT to DALMERIX to Standard; null leaves the text style unset.
    /// </summary>
    internal static TextStyle? Style(CadDocument doc) =>
        doc.TextStyles.TryGetValue("KT-TEXT", out var s) || doc.TextStyles.TryGetValue("DALMERIX", out s) || doc.TextStyles.TryGetValue("Standard", out s) ? s : null;

    /// <summary>
    /// Uses the measured text width; if DimGen.TextBox throws, it estimates 0.8·h per character,
    /// e.g. 10 characters at h = 220 give 1760.
    /// </summary>
    internal static double TW(CadDocument doc, string s, double h)
    {
        try { DimGen.TextBox(s ?? "", Style(doc), h, out var w, out _, out _); return w; }
        catch { return 0.8 * h * (s ?? "").Length; }
    }

    /// <summary>
    /// All box, dot and text coordinates are local: x runs along (rx, ry) and y across it, from
    /// (ox, oy). side +1 puts the dot on the x1 edge with left-aligned text at xt. Other values use
    /// the x0 edge, and a negative value right-aligns the text.
    /// </summary>
    public static List<ACadSharp.Entities.Entity> Build(CadDocument doc, double S,
        double ox, double oy, double rx, double ry, double x0, double y0, double x1, double y1,
        int side, double xt, string l1, string l2, double yl = double.NaN, double yt = double.NaN, double yc = double.NaN)
    {
        var ents = new List<ACadSharp.Entities.Entity>();
        // Corner radius is 250, capped at a fifth of the box width and height; e.g. a 2000 × 800
        // box gives min(250, 400, 160) = 160.
        double c = Math.Min(250, Math.Min(0.2 * (x1 - x0), 0.2 * (y1 - y0)));
        // A bulge of tan(π/8) turns the segment that starts at that vertex into a quarter arc, so
        // each corner is rounded with radius c.
        const double knee = 0.41421356;
        // Fallback chain: the dot height yEnd defaults to the box middle, the corridor height ytxt
        // to yEnd, and the text anchor yAnc to ytxt. With all three NaN the leader is one straight
        // line.
        double yEnd = double.IsNaN(yl) ? (y0 + y1) / 2 : yl;
        double th = 2.2 * S;
        double rot = Math.Atan2(ry, rx);
        double ytxt = double.IsNaN(yc) ? yEnd : yc;
        double yAnc = double.IsNaN(yt) ? ytxt : yt;
        CSMath.XY L(double x, double y) => new CSMath.XY(ox + x * rx - y * ry, oy + x * ry + y * rx);

        var lay = KtWalls.EnsureLayer(doc, "KT-GHICHU");
        var pl = new LwPolyline { IsClosed = true, Layer = Layer(doc), LineTypeScale = S };
        foreach (var v in new[] { new[] { x0 + c, y0, 0.0 }, new[] { x1 - c, y0, knee }, new[] { x1, y0 + c, 0.0 },
            new[] { x1, y1 - c, knee }, new[] { x1 - c, y1, 0.0 }, new[] { x0 + c, y1, knee }, new[] { x0, y1 - c, 0.0 }, new[] { x0, y0 + c, knee } })
        {
            var p = L(v[0], v[1]);
            pl.Vertices.Add(new LwPolyline.Vertex(p) { Bulge = v[2] });
        }
        ents.Add(pl);

        // Chấm gốc dẫn nằm trên cạnh ô phía side (side = -1 ⇒ cạnh x0).
        double ex = side > 0 ? x1 : x0;
        var org = L(ex, yEnd);
        const double rr = 0.45;
        ents.Add(new Circle { Center = new CSMath.XYZ(org.X, org.Y, 0), Radius = rr * S, Layer = lay });
        // The hatch is built on a 12-sided polygon at 30° steps around the dot. Any failure is
        // swallowed, leaving the outline circle alone.
        try
        {
            var cv = new double[24];
            for (int k = 0; k < 12; k++) { cv[2 * k] = org.X + rr * S * Math.Cos(k * Math.PI / 6); cv[2 * k + 1] = org.Y + rr * S * Math.Sin(k * Math.PI / 6); }
            if (KtWalls.MakeHatch(doc, new List<double[]> { cv }, 6, S, Math.PI / 4) is { } hh) ents.Add(hh);
        }
        catch { }

        // The leader ends 200 beyond the longer of the two lines on the side given by side, so it
        // runs under the whole label.
        var anc = L(xt + side * (200 + Math.Max(TW(doc, l1, th), TW(doc, l2, th))), yAnc);
        var path = new List<CSMath.XY> { new(org.X, org.Y) };
        // Slants from the dot to the corridor height with a horizontal run equal to the height
        // change (45°), but at least 2·S. WcCallouts scores this same run as jog.
        if (Math.Abs(ytxt - yEnd) >= 1) path.Add(L(ex + side * Math.Max(2 * S, Math.Abs(ytxt - yEnd)), ytxt));
        // When the text anchor differs from the corridor, a step is added just before the text
        // column, from 6·S to 2·S ahead of xt.
        if (Math.Abs(yAnc - ytxt) >= 1) { path.Add(L(xt - side * 6 * S, ytxt)); path.Add(L(xt - side * 2 * S, yAnc)); }
        path.Add(anc);
        if (path.Count == 2)
            ents.Add(new Line { StartPoint = new CSMath.XYZ(org.X, org.Y, 0), EndPoint = new CSMath.XYZ(anc.X, anc.Y, 0), Layer = lay });
        else
        {
            var dl = new LwPolyline { IsClosed = false, Layer = lay };
            foreach (var p in path) dl.Vertices.Add(new LwPolyline.Vertex(p));
            ents.Add(dl);
        }

        var style = Style(doc);
        // The first baseline sits 0.5·th above the leader and the second 1.5·th below it, so the
        // second line's top stays 0.5·th under the leader.
        foreach (var (txt, yy) in new[] { (l1, yAnc + 0.5 * th), (l2, yAnc - 1.5 * th) })
        {
            var p = L(xt, yy);
            var t = new TextEntity { Value = txt ?? "", Height = th, InsertPoint = new CSMath.XYZ(p.X, p.Y, 0), Rotation = rot, Layer = lay };
            if (style != null) t.Style = style;
            // Right alignment is positioned by AlignmentPoint, so xt becomes the right edge of the
            // text.
            if (side < 0) { t.HorizontalAlignment = TextHorizontalAlignment.Right; t.VerticalAlignment = TextVerticalAlignmentType.Baseline; t.AlignmentPoint = new CSMath.XYZ(p.X, p.Y, 0); }
            ents.Add(t);
        }
        foreach (var e in ents) Kx.Set(e, App, l1 ?? "");
        return ents;
    }

    public static List<ACadSharp.Entities.Entity> Place(CadEditor ed, double S, double ox, double oy, double rx, double ry,
        double x0, double y0, double x1, double y1, int side, double xt, string l1, string l2, double yl = double.NaN, double yt = double.NaN, double yc = double.NaN)
    {
        var ents = Build(ed.Doc, S, ox, oy, rx, ry, x0, y0, x1, y1, side, xt, l1, l2, yl, yt, yc);
        // Nothing is added for an empty list; the list is returned either way.
        if (ents.Count > 0) ed.AddEntities(ents, "Chỉ dẫn " + l1);
        return ents;
    }

    /// <summary>
    /// Examples: an empty name becomes "CHI TIẾT 01" and "wc2" becomes "CHI TIẾT wc2". "ct-3" stays
    /// as it is, because its upper case starts with "CT". An empty sheet gives "XEM BẢN VẼ CHI
    /// TIẾT", and "KT-05" gives "XEM KT-05".
    /// </summary>
    public static void Normalize(ref string name, ref string sheet)
    {
        name = (name ?? "").Trim();
        sheet = (sheet ?? "").Trim();
        if (name == "") name = "CHI TIẾT 01";
        string up = name.ToUpperInvariant();
        if (!up.StartsWith("CHI TI", StringComparison.Ordinal) && !up.StartsWith("CT", StringComparison.Ordinal)) name = "CHI TIẾT " + name;
        if (sheet == "") sheet = "XEM BẢN VẼ CHI TIẾT";
        else if (!sheet.ToUpperInvariant().StartsWith("XEM", StringComparison.Ordinal)) sheet = "XEM " + sheet;
    }

    /// <summary>Ô WC đã được chỉ dẫn: tên, dữ liệu phòng, cao tầng và chỉ số tầng.</summary>
    public sealed class Wc { public string Name = ""; public List<object> Room = null!; public double FloorH; public int Fi; }

    /// <summary>
    /// Returns the number of WC callouts made, or 0 when the lot has fewer than four valid corners
    /// or there are no WC rooms. Each WC advances wcn by one.
    /// </summary>
    public static int WcCallouts(CadEditor ed, double S, List<object>? rooms, List<object>? lot,
        List<object>? axes, double floorH, int fi, ref int wcn, List<Wc>? wcs)
    {
        if (rooms == null || lot == null || lot.Count < 4) return 0;
        var lc = lot.Take(4).Select(KtMbD.P).ToArray();
        if (lc.Any(q => q == null)) return 0;
        // lc[0] is the origin, and the edge to lc[1] fixes the u axis. Its length is clamped to at
        // least 1, so coincident corners don't divide by zero.
        double[] org = lc[0]!; double ul = Math.Max(1, Math.Sqrt((lc[1]![0] - org[0]) * (lc[1]![0] - org[0]) + (lc[1]![1] - org[1]) * (lc[1]![1] - org[1])));
        double rx = (lc[1]![0] - org[0]) / ul, ry = (lc[1]![1] - org[1]) / ul, vx = -ry, vy = rx;
        // Projects a world point to (u along the first lot edge, v across it), the frame used by
        // every later box.
        Func<double[], double[]> toU = q => new[] { (q[0] - org[0]) * rx + (q[1] - org[1]) * ry, (q[0] - org[0]) * vx + (q[1] - org[1]) * vy };
        double ylU = toU(lc[1]!)[0];
        int made = 0;
        var axL = (axes ?? new List<object>()).Select(KtMbD.L).Where(a => a != null).ToList();
        // mép trái cột chữ: 5800 sau mép lô nếu có trục mang điểm, không thì 4200
        double xtCap = ylU + (axL.Any(a => KtMbD.P(KtMbD.At(a, 3)) != null) ? 5800 : 4200);
        // Pushes the text column right so it clears each axis point at index 3 by at least 24·S.
        foreach (var ax in axL)
        {
            var fc = KtMbD.P(KtMbD.At(ax, 3));
            if (fc != null) xtCap = Math.Max(xtCap, toU(fc)[0] + 24 * S);
        }
        var wcR = new List<object[]>();
        foreach (var fo in rooms)
        {
            var fl = KtMbD.L(fo);
            string kind = KtMbD.At(fl, 0) as string ?? "";
            if (kind != "WC" && kind != "WCR" || fl == null) continue;
            var di = KtMbD.Flat(KtMbD.At(fl, 3)).Select(toU).ToList();
            if (di.Count < 3) continue;
            // Each entry is {room, x0, y0, x1, y1}: the outline's bounds in the lot frame, padded
            // by 450 on every side.
            wcR.Add(new object[] { fl, di.Min(q => q[0]) - 450, di.Min(q => q[1]) - 450, di.Max(q => q[0]) + 450, di.Max(q => q[1]) + 450 });
        }
        if (wcR.Count == 0) return 0;
        double th = 2.2 * S;
        double yMin = wcR.Min(t => (double)t[2]) - 2000, yMax = wcR.Max(t => (double)t[4]) + 2000;

        // Vật cản trên mặt bằng: TEXT/MTEXT (nhãn cửa lấy theo khung thẻ) và vòng bán kính ≥ 2S,
        // trừ đồ hoạ chỉ dẫn đã vẽ.
        var obs = new List<double[]>();
        foreach (var ed0 in ed.Doc.Entities)
        {
            bool big = ed0 is Circle big0 && ed0 is not Arc && big0.Radius >= 2 * S;
            if (ed0.IsInvisible || !((ed0 is TextEntity || ed0 is MText || big) && !Kx.Has(ed0, App))) continue;
            double[]? bx = null;
            try
            {
                if (big) { var o = (Circle)ed0; bx = new[] { o.Center.X - o.Radius, o.Center.Y - o.Radius, o.Center.X + o.Radius, o.Center.Y + o.Radius }; }
                else if (ed0 is TextEntity dt && Kx.Has(dt, "KT_DOOR_LABEL"))
                {   // nhãn cửa: hộp theo kích thước thẻ, xoay theo góc chữ
                    double[]? tg = KtDoors.TagSize(ed.Doc, dt);
                    var ap = dt.HorizontalAlignment != TextHorizontalAlignment.Left ? dt.AlignmentPoint : dt.InsertPoint;
                    if (tg != null)
                    {
                        double ca = Math.Abs(Math.Cos(dt.Rotation)), sa = Math.Abs(Math.Sin(dt.Rotation));
                        // Gives the half extents of the tag rotated by the text angle; e.g. a 600
                        // × 300 tag at 90° gives hw = 150 and hh = 300.
                        double hw = tg[0] / 2 * ca + tg[1] / 2 * sa, hh = tg[0] / 2 * sa + tg[1] / 2 * ca;
                        bx = new[] { ap.X - hw, ap.Y - hh, ap.X + hw, ap.Y + hh };
                    }
                }
                bx ??= KtMbtd.TextBoxOf(ed0);
            }
            catch { continue; }
            if (bx == null) continue;
            // The world box corners pass through toU and are re-bounded, so a lot at an angle
            // yields a larger box.
            var cn = new[] { toU(new[] { bx[0], bx[1] }), toU(new[] { bx[2], bx[1] }), toU(new[] { bx[2], bx[3] }), toU(new[] { bx[0], bx[3] }) };
            var ub = new[] { cn.Min(q => q[0]), cn.Min(q => q[1]), cn.Max(q => q[0]), cn.Max(q => q[1]) };
            if (ub[3] >= yMin && ub[1] <= yMax && ub[2] >= wcR.Min(t => (double)t[1]) && ub[0] <= xtCap) obs.Add(ub);
        }
        var off = new double[wcR.Count];
        var ycs = new double[wcR.Count];
        var placed = new List<double[]>();   // đường dẫn đã đặt {x chấm, yc} — đường WC sau không giẫm lên
        Func<double[], double, double, double, double, bool> crosses = (b, ax, ay, bx2, by2) =>
        {   // đoạn (ax,ay)→(bx2,by2) có cắt hộp b (nới 0.6S theo y), xét 13 điểm mẫu
            for (int j = 0; j <= 12; j++)
            { double u = j / 12.0, x = ax + (bx2 - ax) * u, y = ay + (by2 - ay) * u;
              if (x > b[0] && x < b[2] && y > b[1] - 0.6 * S && y < b[3] + 0.6 * S) return true; }
            return false;
        };
        // Each WC, in input order, tries corridor heights from 3000 below to 1000 above its box in
        // steps of S, and keeps the cheapest.
        for (int i = 0; i < wcR.Count; i++)
        {
            double dx = (double)wcR[i][3], y0i = (double)wcR[i][2], y1i = (double)wcR[i][4];
            // Example: a box spanning y 0…1200 gives rowPad 300, so the dot stays within 300…900.
            double ymid = (y0i + y1i) / 2, rowPad = Math.Min(400, 0.25 * (y1i - y0i));
            double bestCost = double.MaxValue;
            off[i] = ycs[i] = ymid;
            for (double yc = y0i - 3000; yc <= y1i + 1000 + 1e-6; yc += S)
            {   // yb: chấm kẹp trong ô, cách mép rowPad
                double yb = Math.Max(y0i + rowPad, Math.Min(y1i - rowPad, yc));
                // In that box, yc = 1500 clamps yb to 900 and gives jog = max(2·S, 600). For yc
                // inside 300…900 there is no jog.
                double jog = Math.Abs(yc - yb) < 1 ? 0 : Math.Max(2 * S, Math.Abs(yc - yb));
                // The base cost is a slight pull toward the box middle, plus 2·S and 0.3 of the
                // jog when the leader bends.
                double cost = 0.001 * Math.Abs(yc - ymid) + (jog > 0 ? 2 * S + 0.3 * jog : 0);
                double x0l = dx + jog;   // x bắt đầu đoạn ngang của đường dẫn
                foreach (var b in obs)
                {
                    // Adds the length of corridor that crosses an obstacle between x0l and xtCap,
                    // for obstacles within 0.6·S of yc.
                    if (b[1] < yc + 0.6 * S && b[3] > yc - 0.6 * S && b[2] > x0l && b[0] < xtCap)
                        cost += Math.Min(b[2], xtCap) - Math.Max(b[0], x0l);
                    // đoạn gãy từ chấm (dx,yb) tới (x0l,yc) có cắt vật không
                    if (jog > 0 && crosses(b, dx, yb, x0l, yc)) cost += Math.Max(S, b[2] - b[0]);
                }
                // hai đường dẫn WC gần cùng cao độ (< 2 dòng chữ) — phạt nặng
                foreach (var pl in placed)
                    if (Math.Abs(pl[1] - yc) < 2 * th) cost += 10 * (xtCap - Math.Max(pl[0], dx));
                if (cost < bestCost - 1e-9) { bestCost = cost; off[i] = yb; ycs[i] = yc; }
            }
            placed.Add(new[] { dx, ycs[i] });
            if (Environment.GetEnvironmentVariable("LORLEFEN_TIDY_DEBUG") == "1")
                Console.WriteLine("chỉ dẫn WC " + (wcn + i + 1) + ": khung x1 " + dx.ToString("0", IC) + " y " + y0i.ToString("0", IC) + "…" + y1i.ToString("0", IC) +
                    " → chấm y " + off[i].ToString("0", IC) + ", hành lang y " + ycs[i].ToString("0", IC) + " chi phí " + bestCost.ToString("0", IC) + " (" + obs.Count + " vật cản)");
        }
        // xếp lại cao độ chữ từ dưới lên để các khối chữ cách nhau ít nhất 5 dòng
        var ord2 = Enumerable.Range(0, wcR.Count).OrderBy(i => ycs[i]).ToList();
        var ycs2 = new double[wcR.Count];
        double last = double.MinValue;
        // Example: S = 100 gives th = 220 and a 1100 minimum gap, so corridors at 500 and 800 get
        // text heights 500 and 1600. The corridor heights in ycs stay unchanged.
        foreach (int i in ord2) { ycs2[i] = Math.Max(ycs[i], last + 5 * th); last = ycs2[i]; }
        for (int i = 0; i < wcR.Count; i++)
        {
            var fl = (List<object>)wcR[i][0];
            made++;
            wcn += 1;
            var num = (wcn < 10 ? "0" : "") + wcn.ToString(IC);
            // Passes side 1 and xt = xtCap; off, ycs2 and ycs become Build's yl (dot), yt (text
            // anchor) and yc (corridor).
            try { Place(ed, S, org[0], org[1], rx, ry, (double)wcR[i][1], (double)wcR[i][2], (double)wcR[i][3], (double)wcR[i][4], 1, xtCap, "CHI TIẾT WC " + num, "XEM CHI TIẾT WC", off[i], ycs2[i], ycs[i]); }
            catch (Exception dt) { TorvoLia.RibbonUi.Log("MBTD chi dan WC: " + dt.Message); }
            // The Wc is recorded and counted even when Place failed and was only logged. A floor
            // height of 0 or less becomes 3300.
            wcs?.Add(new Wc { Name = "WC " + num, Room = fl, FloorH = floorH > 0 ? floorH : 3300, Fi = fi });
        }
        return made;
    }

    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
}
