/*
 * Implements the rebar drawing commands. A bar's data (mark, diameter, length, count, spacing,
 * kind, member and an optional shape code) is kept in the entity's extended data under ThepApp
 * with a "v1" tag; BarOf reads it back and SetBar writes it. Shape codes are plain strings of
 * three kinds: E for a straight body with end treatments, D for a stirrup and P for a bent path.
 * ShapeOf derives a code for bars that have none, ShapeOfEntity derives one from geometry, and
 * ShapeSketch draws a code scaled into a cell. BarSlabOneCmd prompts step by step, then computes
 * length, shape and count from the picked points and adds the polyline and its label as one undo
 * group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Registers twelve commands; BARBOTTOM and BARTOP share BarSlabOneCmd and differ only by the
    /// kind character, 'S' for bottom bars or 'M' for top bars.
    /// </summary>
    private static void RegVnThep()
    {
        Reg("BARBOTTOM", "VẼ CỐT THÉP DƯỚI SÀN", "BARBOTTOM", c => BarSlabOneCmd(c, 'S'));
        Reg("BARTOP", "VẼ CỐT THÉP MŨ", "BARTOP", c => BarSlabOneCmd(c, 'M'));
        Reg("BARSLAB", "VẼ CỐT THÉP Ô SÀN + MŨ", "BARSLAB", BarSlabCmd);
        Reg("BARHOOK", "BẺ MÓC THÉP", "BARHOOK", BarHookCmd);
        Reg("BARDOT", "VẼ CHẤM THÉP", "BARDOT", BarDotCmd);
        Reg("BARSTIRRUP", "RẢI CỐT THÉP ĐAI", "BARSTIRRUP", BarStirrupCmd);
        Reg("BARNOTEBEAM", "GHI CHÚ THÉP DẦM", "BARNOTEBEAM", BarNoteBeamCmd);
        Reg("BARNOTESLAB", "GHI CHÚ THÉP SÀN", "BARNOTESLAB", BarNoteSlabCmd);
        Reg("BARTABLE", "CHÈN BẢNG THỐNG KÊ THÉP", "BARTABLE", BarTableCmd);
        Reg("BARSCHEDULE", "THỐNG KÊ THÉP", "BARSCHEDULE", BarScheduleCmd);
        Reg("BARZERO", "BẬT / TẮT GIÁ TRỊ 0 CỦA BẢNG", "BARZERO", BarZeroCmd);
        Reg("BARSUMMARY", "TỔNG HỢP CỐT THÉP", "BARSUMMARY", BarSummaryCmd);
    }

    // Thanh thép đọc từ XDATA của đối tượng.
    internal static Bar? BarOf(Entity e)
    {
        // Value layout is 0 tag "v1", 1 mark, 2 to 5 diameter, length, count and spacing, 6 kind,
        // 7 member, 8 shape. The last two are optional, and D returns 0 for a missing or
        // non-numeric slot.
        var v = Kx.Values(e, ThepApp);
        if (v.Count < 7 || v[0] as string != "v1") return null;
        double D(int i) => i < v.Count && v[i] is double d ? d : 0;
        return new Bar
        {
            Mark = v[1] as string ?? "",
            Dia = D(2), Len = D(3), Count = D(4), A = D(5),
            Kind = v[6] as string ?? "S",
            Member = v.Count > 7 ? v[7] as string ?? "" : "",
            Shape = v.Count > 8 ? v[8] as string ?? "" : "",
        };
    }

    private static void SetBar(Entity e, Bar b)
    {
        // The shape is appended only when present, so a shapeless bar stores eight values and
        // BarOf reads the absent ninth slot back as an empty string.
        if (string.IsNullOrEmpty(b.Shape))
            Kx.Set(e, ThepApp, "v1", b.Mark, b.Dia, b.Len, b.Count, b.A, b.Kind, b.Member);
        else
            Kx.Set(e, ThepApp, "v1", b.Mark, b.Dia, b.Len, b.Count, b.A, b.Kind, b.Member, b.Shape);
    }

    // Hình dạng thanh (mm):
    //   E:thân:e1:e2 — thân + đầu mút V(chân)/R(móc tròn)/0 ở hai đầu;
    //   D:cạnh       — đai hình chữ nhật;
    //   P:x,y;...    — sợi uốn theo các đỉnh.
    private static string ShapeE(double body, string e1, string e2) =>
        "E:" + F(Math.Round(body)) + ":" + e1 + ":" + e2;

    /// <summary>
    /// A stored shape always wins. A bottom bar's body reverses SlabBarLen's 12.5d hook allowance,
    /// for example Len 1100 and Dia 8 give body 1000 with round hooks. A stirrup gets side 0, which
    /// ShapeSketch leaves unlabelled.
    /// </summary>
    internal static string ShapeOf(Bar b)
    {
        if (!string.IsNullOrEmpty(b.Shape)) return b.Shape;
        if (b.Kind == "S") return ShapeE(Math.Max(0, b.Len - 12.5 * b.Dia), "R", "R");
        if (b.Kind == "D") return "D:0";
        return ShapeE(b.Len, "0", "0");
    }

    // Số đọc bằng invariant: "," là dấu phân đoạn hình dạng.
    private static double Pd(string s) => double.TryParse(s, NumberStyles.Float, TIC, out var v) ? v : 0;

    // Phác hình dạng thanh trong ô [x0, x1] × [yb, yt], chữ cao h.
    private static List<Entity> ShapeSketch(ScriptCtx c, string shape, double x0, double x1, double yb, double yt, double h)
    {
        // Text is 0.8 of the cell's text height, the drawing is inset 1.2h from each cell edge,
        // and the stroke width scales with Sc.
        double sc = Sc(c), th = 0.8 * h, hgt = yt - yb;
        double left = x0 + 1.2 * h, right = x1 - 1.2 * h, w = 0.3 * sc;
        var outs = new List<Entity>();
        var parts = (shape ?? "").Split(':');
        if (parts.Length >= 4 && parts[0] == "E")
        {
            double body = Pd(parts[1]);
            string e1 = parts[2], e2 = parts[3];
            bool v1 = e1.StartsWith("V"), v2 = e2.StartsWith("V");
            bool r1 = e1 == "R", r2 = e2 == "R";
            // The baseline sits at 62% of the cell height when a leg hangs below, at 35% when
            // round hooks rise above, and at 42% otherwise, so the ends stay inside the cell.
            double y = yb + (v1 || v2 ? 0.62 : r1 || r2 ? 0.35 : 0.42) * hgt;
            double leg = 0.42 * hgt, hook = 0.3 * h, tail = 0.5 * h;
            var pl = new LwPolyline { ConstantWidth = w };
            void V(double x, double yy, double bulge) =>
                pl.Vertices.Add(new LwPolyline.Vertex(new XY(x, yy)) { Bulge = bulge });
            // A bulge of 1 is a half circle, so each round hook is a tail of 0.5h plus a
            // semicircle of diameter 2·hook joining the body end.
            if (r1) { V(left + tail, y + 2 * hook, 0); V(left, y + 2 * hook, 1); }
            if (v1) V(left, y - leg, 0);
            V(left, y, 0);
            V(right, y, r2 ? 1 : 0);
            if (r2) { V(right, y + 2 * hook, 0); V(right - tail, y + 2 * hook, 0); }
            if (v2) V(right, y - leg, 0);
            outs.Add(Cur<LwPolyline>(c, pl));
            outs.Add(Txt(c, F(body), new XY((left + right) / 2, y + 0.3 * h), th, 0, 1, 1));
            // The leg length is the number after the leading "V", so "V100" is labelled 100.
            if (v1) outs.Add(Txt(c, F(Pd(e1.Substring(1))), new XY(left + 0.35 * h, y - leg / 2), th, 0, 0, 2));
            if (v2) outs.Add(Txt(c, F(Pd(e2.Substring(1))), new XY(right - 0.35 * h, y - leg / 2), th, 0, 2, 2));
        }
        else if (parts.Length >= 2 && parts[0] == "D")
        {
            double side = Pd(parts[1]);
            // The box is 62% of the cell height tall and at most 1.6 times that wide, and it is
            // narrowed further to fit between the insets less 4h.
            double bh = 0.62 * hgt, bw = Math.Min(right - left - 4 * h, 1.6 * bh);
            double cx = (x0 + x1) / 2, cy = (yb + yt) / 2;
            var p0 = new XY(cx - bw / 2, cy - bh / 2);
            var p1 = new XY(cx + bw / 2, cy + bh / 2);
            var box = Pl(c, true, new[] { p0, new XY(p1.X, p0.Y), p1, new XY(p0.X, p1.Y) });
            box.ConstantWidth = w;
            outs.Add(box);
            double hk = 0.55 * h;
            // Two short diagonal strokes at the top-left corner stand for the stirrup hook.
            var hook1 = Pl(c, false, new[] { new XY(p0.X, p1.Y - 0.25 * h), new XY(p0.X + hk, p1.Y - 0.25 * h - hk) });
            hook1.ConstantWidth = w;
            outs.Add(hook1);
            var hook2 = Pl(c, false, new[] { new XY(p0.X + 0.25 * h, p1.Y), new XY(p0.X + 0.25 * h + hk, p1.Y - hk) });
            hook2.ConstantWidth = w;
            outs.Add(hook2);
            if (side > 0) outs.Add(Txt(c, F(side), new XY(p0.X - 0.35 * h, cy), th, 0, 2, 2));
        }
        else if (parts.Length >= 2 && parts[0] == "P")
        {
            // Points are separated by ';' and coordinates by ','. A pair that does not split into
            // exactly two parts is dropped, and fewer than two points draws nothing.
            var pts = parts[1].Split(';').Select(s => s.Split(',')).Where(s => s.Length == 2)
                .Select(s => new XY(Pd(s[0]), Pd(s[1]))).ToList();
            if (pts.Count < 2) return outs;
            double mx0 = pts.Min(q => q.X), mx1 = pts.Max(q => q.X);
            double my0 = pts.Min(q => q.Y), my1 = pts.Max(q => q.Y);
            double bx0 = left, bx1 = right, by0 = yb + 0.9 * h, by1 = yt - 1.4 * h;
            // Each axis is stretched separately to fill the box, so proportions are not kept. An
            // axis with no extent is centred instead of divided by zero.
            XY Fit(XY q) => new XY(
                mx1 - mx0 > 1e-9 ? bx0 + (q.X - mx0) / (mx1 - mx0) * (bx1 - bx0) : (bx0 + bx1) / 2,
                my1 - my0 > 1e-9 ? by0 + (q.Y - my0) / (my1 - my0) * (by1 - by0) : (by0 + by1) / 2);
            var fitted = pts.Select(Fit).ToArray();
            var line = Pl(c, false, fitted);
            line.ConstantWidth = w;
            outs.Add(line);
            for (int k = 0; k + 1 < pts.Count; k++)
            {
                // Labels show the real length in mm taken from the unscaled points and skip
                // segments under 0.5 mm. Only their position and angle come from the fitted
                // points.
                double dx = pts[k + 1].X - pts[k].X, dy = pts[k + 1].Y - pts[k].Y;
                double segLen = Math.Sqrt(dx * dx + dy * dy);
                if (segLen < 0.5) continue;
                var u = Dir(fitted[k], fitted[k + 1], out double dl);
                if (dl < 1e-9) continue;
                var n = new XY(-u.Y, u.X);
                // The normal is flipped to point upward, or to the left when it is horizontal. A
                // segment drawn right-to-left, u = (-1,0), therefore still gets its label above.
                if (n.Y < -1e-9 || Math.Abs(n.Y) <= 1e-9 && n.X > 0) n = new XY(-n.X, -n.Y);
                double off = 0.25 * h + th / 2;
                var at = new XY((fitted[k].X + fitted[k + 1].X) / 2 + n.X * off, (fitted[k].Y + fitted[k + 1].Y) / 2 + n.Y * off);
                outs.Add(Txt(c, F(Math.Round(segLen)), at, th, Readable(Math.Atan2(u.Y, u.X)), 1, 2));
            }
        }
        return outs;
    }

    // Hình dạng lấy theo hình học của đối tượng.
    private static string ShapeOfEntity(Entity ent, CadDocument doc, double len)
    {
        // Anything with arcs, an ellipse or no segments falls back to a straight E code with the
        // given length. A single segment uses its own length converted to mm.
        var curve = Curves.Of(ent, out var ellipse);
        if (curve == null || curve.Count == 0 || ellipse || curve.Any(s => s.IsArc))
            return ShapeE(len, "0", "0");
        if (curve.Count == 1)
            return ShapeE(curve[0].Length / Mm(doc), "0", "0");
        double perMm = 1 / Mm(doc), ox = curve[0].X0, oy = curve[0].Y0;
        // The path is relative to the first segment's start and adds only each segment's end
        // point, rounded to 0.1 mm.
        var pts = new List<string> { "0,0" };
        foreach (var s in curve)
            pts.Add(F(Math.Round((s.X1 - ox) * perMm, 1)) + "," + F(Math.Round((s.Y1 - oy) * perMm, 1)));
        return "P:" + string.Join(";", pts);
    }

    // Số hiệu kế tiếp: lớn nhất trong bản vẽ + 1.
    private static string NextMark(CadDocument doc)
    {
        // Non-numeric marks are ignored. Marks 3, "3a" and 7 give "8", and a drawing with no bars
        // gives "1".
        int max = 0;
        foreach (var e in doc.Entities)
            if (BarOf(e) is { } b && int.TryParse(b.Mark, NumberStyles.Integer, TIC, out var n))
                max = Math.Max(max, n);
        return (max + 1).ToString(TIC);
    }

    // Số đơn vị bản vẽ trên một mm.
    private static double Mm(CadDocument doc) => 1 / (ToMeter(doc) * 1000);

    /// <summary>
    /// "%%c" is the DXF diameter-symbol code. Dia 10 with A 200 gives "%%c10a200", and a spacing of
    /// 0 leaves the spacing part off.
    /// </summary>
    private static string BarText(Bar b) => "%%c" + F(b.Dia) + (b.A > 0 ? "a" + F(b.A) : "");

    // Góc chữ luôn đọc được từ trái sang phải, từ dưới lên.
    private static double Readable(double a)
    {
        double cos = Math.Cos(a), sin = Math.Sin(a);
        // Left-pointing or straight-down angles are turned by π, so 135° becomes 315° and the text
        // never reads upside down.
        return cos < -1e-9 || Math.Abs(cos) <= 1e-9 && sin < 0 ? a + Math.PI : a;
    }

    // Vòng tròn số hiệu thanh.
    private static List<Entity> Bubble(ScriptCtx c, XY o, string mark)
    {
        // Marks longer than two characters use smaller 1.8·sc text so they fit inside the 2.5·sc
        // circle.
        double sc = Sc(c), r = 2.5 * sc;
        var outs = new List<Entity> { Cir(c, o, r) };
        if (mark.Length > 0)
            outs.Add(Txt(c, mark, o, mark.Length > 2 ? 1.8 * sc : 2.5 * sc, 0, 1, 2));
        return outs;
    }

    // Nhãn thanh: vòng số hiệu + đường kính/khoảng cách, đặt tại điểm t dọc
    // thanh (0 đầu, 1 cuối), lệch sang phía n.
    private static List<Entity> BarLabel(ScriptCtx c, XY a, XY b, XY n, Bar bar, double t = 0.5)
    {
        double sc = Sc(c), h = c.Mem("h", 2.5 * sc);
        var mid = new XY(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        double rot = Readable(Math.Atan2(b.Y - a.Y, b.X - a.X));
        var ld = new XY(Math.Cos(rot), Math.Sin(rot));
        // The bubble sits 4.5·sc off the bar along n and 3.5·sc back along the reading direction.
        // The text then starts 3.5·sc forward of it, which lands exactly at mid + 4.5·sc·n.
        var o = Add(mid, n.X * 4.5 * sc - ld.X * 3.5 * sc, n.Y * 4.5 * sc - ld.Y * 3.5 * sc);
        var outs = Bubble(c, o, bar.Mark);
        outs.Add(Txt(c, BarText(bar), Add(o, ld.X * 3.5 * sc, ld.Y * 3.5 * sc), h, rot, 0, 2));
        return outs;
    }

    private static Layer ThepLayer(ScriptCtx c) => LayerFor(c, "THEP", 1);

    // Thanh ô sàn: 2 điểm đầu–cuối + phía bẻ → Polyline mở; thanh dưới có móc tròn, thép mũ có chân.
    private static LwPolyline SlabBarShape(ScriptCtx c, XY a, XY b, XY v, char kind)
    {
        double sc = Sc(c), e = 1.0 * sc, w = 2.5 * sc;
        var u = Dir(a, b, out _);
        // s is +1 when v lies to the left of a→b and -1 otherwise. It sets the arc direction of
        // both hooks so they curl toward side v.
        double s = u.X * v.Y - u.Y * v.X > 0 ? 1 : -1;
        var pl = new LwPolyline { ConstantWidth = 0.35 * sc };
        if (kind == 'S')
        {
            // Bottom bar: a short tail pointing inward, a semicircle of diameter 2e back to a, the
            // straight body, then the mirrored hook and tail at b.
            pl.Vertices.Add(new LwPolyline.Vertex(Add(a, v.X * 2 * e + u.X * 1.5 * e, v.Y * 2 * e + u.Y * 1.5 * e)));
            pl.Vertices.Add(new LwPolyline.Vertex(Add(a, v.X * 2 * e, v.Y * 2 * e)) { Bulge = s });
            pl.Vertices.Add(new LwPolyline.Vertex(a));
            pl.Vertices.Add(new LwPolyline.Vertex(b) { Bulge = s });
            pl.Vertices.Add(new LwPolyline.Vertex(Add(b, v.X * 2 * e, v.Y * 2 * e)));
            pl.Vertices.Add(new LwPolyline.Vertex(Add(b, v.X * 2 * e - u.X * 1.5 * e, v.Y * 2 * e - u.Y * 1.5 * e)));
        }
        else
        {
            // Top bar: straight legs of 2.5·sc drawn toward v at both ends. This is only a symbol,
            // as the real leg length goes into the data.
            pl.Vertices.Add(new LwPolyline.Vertex(Add(a, v.X * w, v.Y * w)));
            pl.Vertices.Add(new LwPolyline.Vertex(a));
            pl.Vertices.Add(new LwPolyline.Vertex(b));
            pl.Vertices.Add(new LwPolyline.Vertex(Add(b, v.X * w, v.Y * w)));
        }
        return Cur<LwPolyline>(c, pl);
    }

    // Chiều dài (mm): thân + 12.5d cho thanh dưới, thân + hai chân cho thép mũ.
    private static double SlabBarLen(CadDocument doc, double straight, char kind, double d, double leg)
    {
        double body = straight / Mm(doc);
        // For example, 2000 mm straight with d = 8 gives 2100 for a bottom bar, and a top bar with
        // 100 mm legs gives 2200.
        return Math.Round(kind == 'S' ? body + 12.5 * d : body + 2 * leg);
    }

    // Mã E: móc tròn hai đầu cho thanh dưới, chân V cho thép mũ.
    private static string SlabShape(CadDocument doc, double straight, char kind, double leg)
    {
        // Both ends get the same code, so a top bar with 100 mm legs becomes E:body:V100:V100, and
        // one with zero legs has plain "0" ends.
        string e1 = kind == 'S' ? "R" : (leg > 0 ? "V" + F(leg) : "0");
        return ShapeE(straight / Mm(doc), e1, e1);
    }

    // BARBOTTOM / BARTOP — một thanh, vùng rải tùy chọn để đếm số thanh.
    private static IEnumerable<Ask> BarSlabOneCmd(ScriptCtx c, char kind)
    {
        bool top = kind == 'M';
        yield return c.Point(top ? "điểm đầu thanh thép mũ" : "điểm đầu thanh thép dưới");
        // Every prompt is followed by a None check, so Escape ends the command before anything is
        // drawn.
        if (c.R.None) yield break;
        var a = c.R.P;
        yield return c.Point("điểm cuối thanh", a);
        if (c.R.None) yield break;
        var b = c.R.P;
        var u = Dir(a, b, out double len);
        // Coincident points cancel, because the direction and the normal v would be undefined.
        if (len < 1e-9) yield break;
        var v = new XY(-u.Y, u.X);
        yield return c.Point(top ? "phía bẻ chân mũ (Enter = phía trái hướng vẽ)" : "phía bẻ móc (Enter = phía trái hướng vẽ)", null, null, "");
        // Enter or a keyword keeps the default left side. Otherwise the sign of the picked point's
        // projection on v decides whether to flip.
        if (!c.R.None && c.R.Key == null && (c.R.X - a.X) * v.X + (c.R.Y - a.Y) * v.Y < 0)
            v = new XY(-v.X, -v.Y);
        var bar = new Bar { Kind = top ? "M" : "S" };
        yield return c.Text("số hiệu thanh", NextMark(c.Doc), true);
        if (c.R.None) yield break;
        // A blank answer falls back to the next free mark.
        bar.Mark = string.IsNullOrWhiteSpace(c.R.Text) ? NextMark(c.Doc) : c.R.Text.Trim();
        yield return c.Number("đường kính (mm)", c.Mem("d", top ? 10 : 8));
        // The diameter must be positive, while spacing and leg length may be zero.
        if (c.R.None || c.R.Num <= 0) yield break;
        bar.Dia = c.R.Num; c.SetMem("d", bar.Dia);
        yield return c.Number("khoảng cách a (mm)", c.Mem("a", 200));
        if (c.R.None || c.R.Num < 0) yield break;
        bar.A = c.R.Num; c.SetMem("a", bar.A);
        double leg = 0;
        if (top)
        {
            yield return c.Number("chiều dài một chân mũ (mm)", c.Mem("leg", 100));
            if (c.R.None || c.R.Num < 0) yield break;
            leg = c.R.Num; c.SetMem("leg", leg);
        }
        bar.Len = SlabBarLen(c.Doc, len, kind, bar.Dia, leg);
        bar.Shape = SlabShape(c.Doc, len, kind, leg);
        bar.Count = 1;
        // Vùng rải: chiều rộng đo dọc pháp tuyến v; Enter = chỉ một thanh.
        yield return c.Point("điểm đầu vùng rải thép (Enter = một thanh)", null, null, "");
        // The spread is asked even when spacing is 0, but it is then ignored and the count stays
        // 1.
        if (!c.R.None && c.R.Key == null && bar.A > 0)
        {
            var p2 = c.R.P;
            yield return c.Point("điểm cuối vùng rải", p2);
            if (c.R.None) yield break;
            // The width is measured across the bar along v. If the two points lie along the bar,
            // the straight distance between them is used instead.
            double span = Math.Abs((c.R.X - p2.X) * v.X + (c.R.Y - p2.Y) * v.Y);
            if (span < 1e-9) span = Math.Sqrt((c.R.X - p2.X) * (c.R.X - p2.X) + (c.R.Y - p2.Y) * (c.R.Y - p2.Y));
            // For example, a 1000 mm spread at a = 200 gives 5 + 1 = 6 bars. The 1e-9 keeps a
            // quotient like 4.9999999 from losing a bar.
            bar.Count = Math.Floor(span / Mm(c.Doc) / bar.A + 1e-9) + 1;
        }
        // Begin and End bracket the additions, and the finally block closes the group even if
        // adding fails.
        c.Ed.Begin(top ? "Thép mũ" : "Thép dưới sàn");
        try
        {
            var lay = ThepLayer(c);
            var ent = SlabBarShape(c, a, b, v, kind);
            ent.Layer = lay;
            // Layer and bar data are set before the entities are handed to the editor.
            SetBar(ent, bar);
            var outs = new List<Entity> { ent };
            // Thép mũ: nhãn đặt phía ngược với chân mũ.
            outs.AddRange(BarLabel(c, a, b, top ? new XY(-v.X, -v.Y) : v, bar));
            c.Ed.AddEntities(outs, top ? "Thép mũ" : "Thép dưới sàn");
        }
        finally { c.Ed.End(); }
        // The message swaps the DXF code for a literal Ø, since it is not drawing text.
        c.Note("Thanh " + bar.Mark + ": " + BarText(bar).Replace("%%c", "Ø") + ", dài " + F(bar.Len) + " mm × " + F(bar.Count) + " thanh");
    }
}
