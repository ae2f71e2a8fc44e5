using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh bản vẽ bổ sung trong kịch bản — ký hiệu trục, mũi tên, ghi chú, tường, cầu thang, sàn, móng, đánh cốt.</summary>
public static partial class ScriptCmds
{
    /// <summary>Ký hiệu trục: vòng tròn + tên trục ở tâm, đặt theo hướng điểm 2.</summary>
    static IEnumerable<Ask> AxisMarkCmd(ScriptCtx c)
    {
        var sc = Sc(c);
        var rad = c.Mem("r", 4 * sc);
        yield return c.Point("điểm đầu trục");
        if (c.R.None) yield break;
        var p1 = c.R.P;
        yield return c.Point("hướng đặt ký hiệu", p1);
        if (c.R.None) yield break;
        var d = Dir(p1, c.R.P, out _);
        yield return c.Text("tên trục", "1", true);
        if (c.R.None) yield break;
        var tag = c.R.Text ?? "";
        // The circle centre sits one radius from p1 toward the direction point, so the circle
        // touches the axis end.
        var center = Add(p1, d.X * rad, d.Y * rad);
        var ent = new List<Entity> { Cir(c, center, rad) };
        // Tags longer than 2 characters are drawn at 0.7·rad so they fit inside the circle.
        if (tag.Length > 0)                                      // chuỗi dài thì thu nhỏ chữ trong vòng
            ent.Add(Txt(c, tag, center, tag.Length > 2 ? 0.7 * rad : rad, 0, 1, 2));
        c.Ed.AddEntities(ent, "Ký hiệu trục");
        c.Note("Đã vẽ ký hiệu trục " + tag);
    }

    /// <summary>Ký hiệu đối xứng: đoạn trục + 2 vạch vuông góc ở mỗi đầu.</summary>
    static IEnumerable<Ask> SymMarkCmd(ScriptCtx c)
    {
        var sc = Sc(c);
        var lbar = 6 * sc; var gap = 1.5 * sc; var ins = 1.5 * sc;
        yield return c.Point("điểm đầu trục đối xứng");
        if (c.R.None) yield break;
        var p1 = c.R.P;
        yield return c.Point("điểm cuối trục", p1);
        if (c.R.None) yield break;
        var p2 = c.R.P;
        var u = Dir(p1, p2, out var len);
        // A zero-length axis has no direction for the perpendicular ticks, so nothing is drawn.
        if (len < 1e-9) yield break;
        var perp = new XY(-u.Y, u.X);
        var ent = new List<Entity> { Ln(c, p1, p2) };
        foreach (var (start, sign) in new[] { (p1, 1.0), (p2, -1.0) })
            for (int k = 0; k < 2; k++)
            {
                // sign turns the ticks inward from each end. The two ticks sit at ins and ins+gap
                // along the axis. Example: with sc=1 they are 1.5 and 3.0 from p1, and from p2
                // they go the other way.
                var mid = Add(start, u.X * sign * (ins + k * gap), u.Y * sign * (ins + k * gap));
                ent.Add(Ln(c, Add(mid, perp.X * lbar / 2, perp.Y * lbar / 2), Add(mid, -perp.X * lbar / 2, -perp.Y * lbar / 2)));
            }
        c.Ed.AddEntities(ent, "Ký hiệu đối xứng");
        c.Note("Đã vẽ ký hiệu đối xứng dài " + F(len));
    }

    // ---- đầu mũi tên: 2 = chấm, 3 = gạch chéo, còn lại = tam giác ----
    static List<Entity> Head(ScriptCtx c, XY tip, XY u, int kind, double S)
    {
        var perp = new XY(-u.Y, u.X);
        var hl = 3 * S; var hw = 0.6 * S;                        // đầu mũi tên thon nhẹ
        // Kind 2 ignores u and draws a dot centred on the tip.
        if (kind == 2) return new List<Entity> { Dot(c, tip, 1.2 * S) };
        if (kind == 3)
        {
            var s = 1.2 * S;
            return new List<Entity>
            {
                Ln(c, Add(tip, (-u.X + perp.X) * s, (-u.Y + perp.Y) * s), Add(tip, (u.X - perp.X) * s, (u.Y - perp.Y) * s))
            };
        }
        return new List<Entity> { Tri(c, tip, Add(tip, u.X * hl + perp.X * hw, u.Y * hl + perp.Y * hw),
                                              Add(tip, u.X * hl - perp.X * hw, u.Y * hl - perp.Y * hw)) };
    }

    /// <summary>Mũi tên ghi chú: điểm mũi → điểm gãy → đoạn ngang theo độ dài chữ, chữ đặt trên đoạn ngang.</summary>
    static IEnumerable<Ask> ArrowNoteCmd(ScriptCtx c, int kind)
    {
        var S = Sc(c);
        var h = c.Mem("h", 2.5 * S);                            // cao chữ, nhớ lần dùng trước
        yield return c.Point($"điểm mũi tên [H cao chữ {F(h)}]", null, "H");
        if (c.R.None) yield break;
        if (c.R.Is("H"))
        {
            yield return c.Number("cao chữ", h);
            if (c.R.None || c.R.Num <= 0) yield break;
            h = c.R.Num; c.SetMem("h", h);
            yield return c.Point("điểm mũi tên");
            if (c.R.None) yield break;
        }
        var tip = c.R.P;
        yield return c.Point("điểm gãy", tip);
        if (c.R.None) yield break;
        var el = c.R.P;
        yield return c.Text("nội dung ghi chú", "", true);
        if (c.R.None) yield break;
        var text = c.R.Text ?? "";
        // The shelf runs along +X when the break point is right of or level with the tip, and
        // along −X otherwise. Text alignment follows the same side.
        var dir = el.X >= tip.X ? 1 : -1;
        // The shelf never gets shorter than 6S, even when the note is empty.
        var run = System.Math.Max(TextW(c, text, h) + 2 * S, 6 * S);   // đoạn ngang dài theo chữ, khoảng đệm 2S
        var end = Add(el, dir * run, 0);
        var u = Dir(tip, el, out _);
        var ent = new List<Entity> { Pl(c, false, tip, el, end) };
        ent.AddRange(Head(c, tip, u, kind, S));
        if (text.Length > 0)
            ent.Add(Txt(c, text, Add(el, dir * S, 0.8 * S), h, 0,   // căn trái +X / căn phải −X, chân chữ trên 0.8S
                        dir > 0 ? 0 : 2, 1));
        c.Ed.AddEntities(ent, "Mũi tên ghi chú");
        c.Note("Đã vẽ mũi tên ghi chú" + (text.Length > 0 ? $" \"{text}\"" : ""));
    }

    /// <summary>Mũi tên theo đường gãy: bấm các đỉnh, Enter để xong, mũi tên ở đỉnh cuối.</summary>
    static IEnumerable<Ask> ArrowPathCmd(ScriptCtx c)
    {
        var S = Sc(c);
        var pts = new List<XY>();
        yield return c.Point("điểm đầu đường");
        if (c.R.None) yield break;
        pts.Add(c.R.P);
        for (; ; )
        {
            yield return c.Point("điểm tiếp theo (Enter = xong, mũi tên ở điểm cuối)", pts[^1], null, "");
            // Pressing Enter ends input as a key, not a point. Both that and cancel finish the
            // path with the points collected so far.
            if (c.R.None || c.R.Key != null) break;
            pts.Add(c.R.P);
        }
        // A single point gives no segment and no direction for the head.
        if (pts.Count < 2) yield break;
        var tip = pts[^1];
        // u points from the tip back toward the previous vertex. Head builds the triangle base
        // along +u, so the head opens behind the tip.
        var u = Dir(tip, pts[^2], out _);
        var ent = new List<Entity>();
        ent.Add(Pl(c, false, pts.ToArray()));
        ent.AddRange(Head(c, tip, u, 1, S));
        c.Ed.AddEntities(ent, "Mũi tên theo đường");
        c.Note("Đã vẽ mũi tên " + (pts.Count - 1) + " đoạn");
    }

    /// <summary>Mũi tên kéo: điểm đầu → điểm mũi, đầu mũi tên bằng bề rộng đa tuyến.</summary>
    static IEnumerable<Ask> ArrowDrawCmd(ScriptCtx c)
    {
        var S = Sc(c);
        var hl = c.Mem("l", 4 * S);                              // dài đầu mũi tên
        var hw = c.Mem("w", 1.5 * S);                            // rộng đầu
        yield return c.Point($"điểm đầu mũi tên [K cỡ {F(hl)} × {F(hw)}]", null, "K");
        if (c.R.None) yield break;
        if (c.R.Is("K"))
        {
            yield return c.Number("dài đầu mũi tên", hl);
            if (c.R.None || c.R.Num <= 0) yield break;
            hl = c.R.Num; c.SetMem("l", hl);
            yield return c.Number("rộng đầu mũi tên", hw);
            if (c.R.None || c.R.Num <= 0) yield break;
            hw = c.R.Num; c.SetMem("w", hw);
            yield return c.Point("điểm đầu mũi tên");
            if (c.R.None) yield break;
        }
        var tail = c.R.P;
        yield return c.Point("điểm mũi tên", tail);
        if (c.R.None) yield break;
        var tip = c.R.P;
        var u = Dir(tail, tip, out var len);
        // This stops the direction and the head base from being computed from coincident points.
        if (len < 1e-9) yield break;
        // The head length is capped at 60% of the shaft. On short arrows the widened segment then
        // never reaches back past the tail. Example: len=5 and hl=4 give h=3.
        var h = System.Math.Min(hl, 0.6 * len);
        var b = Add(tip, -u.X * h, -u.Y * h);
        var pl = new LwPolyline();
        pl.Vertices.Add(new LwPolyline.Vertex(tail));
        // The width tapers from hw at the head base to 0 at the tip. The shaft segment from tail
        // to b keeps the default width.
        pl.Vertices.Add(new LwPolyline.Vertex(b) { StartWidth = hw, EndWidth = 0 });
        pl.Vertices.Add(new LwPolyline.Vertex(tip));
        c.Ed.AddEntities(new List<Entity> { Cur<LwPolyline>(c, pl) }, "Vẽ mũi tên");
        c.Note("Đã vẽ mũi tên dài " + F(len));
    }

    // ======================= Tường / cầu thang / sàn / móng =======================

    /// <summary>Đặt preset tường (căn, vữa mặc định 15) rồi chạy lệnh WALL.</summary>
    static IEnumerable<Ask> WallPresetCmd(ScriptCtx c, int just, int side)
    {
        var o = c.C.Wall;
        o.Just = just;
        // A plaster thickness already set is kept. Only a value ≤ 0 is replaced by 15.
        o.Plaster = o.Plaster > 0 ? o.Plaster : 15;              // vữa mặc định 15
        o.PlasterSides = side;
        c.Note($"TƯỜNG: căn {WallOpts.JustNames[just]}, vữa {F(o.Plaster)} {(side == 0 ? "hai bên" : "một bên")} (gõ D220 đổi dày, V20 đổi vữa)");
        // WALL is started later, after this command has finished. This avoids launching a command
        // from inside the running one.
        c.Later(() => c.C.Start("WALL"));
        yield break;
    }

    /// <summary>Mặt đứng cầu thang: số bậc, cao, rộng bậc, dày bản thang → đường bao bậc + bản thang + mẫu tô.</summary>
    static IEnumerable<Ask> StairElevCmd(ScriptCtx c)
    {
        yield return c.Point("điểm chân bậc đầu (cốt sàn dưới)");
        if (c.R.None) yield break;
        var o = c.R.P;
        yield return c.Number("số bậc", c.Mem("n", 10));
        if (c.R.None || c.R.Num < 1) yield break;
        // A typed value such as 0.6 passes the < 1 check only if it is ≥ 1. Rounding then gives n
        // ≥ 1, so the loop always draws at least one step.
        var n = (int)Math.Round(c.R.Num);
        c.SetMem("n", n);
        yield return c.Number("chiều cao bậc", c.Mem("h", 150));
        if (c.R.None || c.R.Num <= 0) yield break;
        var h = c.R.Num; c.SetMem("h", h);
        yield return c.Number("bề rộng bậc", c.Mem("b", 270));
        if (c.R.None || c.R.Num <= 0) yield break;
        var b = c.R.Num; c.SetMem("b", b);
        yield return c.Number("chiều dày bản thang", c.Mem("t", 120));
        if (c.R.None || c.R.Num <= 0) yield break;
        var t = c.R.Num; c.SetMem("t", t);
        yield return c.Key("hướng lên [P phải / T trái]", "P T", c.Mem("d", 1) > 0 ? "P" : "T");
        if (c.R.None) yield break;
        var sx = c.R.Is("T") ? -1.0 : 1.0;
        c.SetMem("d", sx);
        // The slope angle is atan2(h, b). The slab thickness t, measured perpendicular to the
        // slope, becomes a vertical drop d = t / cos(a). Example: h=150, b=270 gives a ≈ 29.05°,
        // and t=120 gives d ≈ 137.3.
        var a = Math.Atan2(h, b);
        var d = t / Math.Cos(a);
        var outline = new List<XY>();
        // Each step adds a riser vertex and a tread corner, in the order (k·b, k·h) then (k·b,
        // (k+1)·h). The last tread closes at (n·b, n·h) on the next line.
        for (int k = 0; k < n; k++) { outline.Add(new XY(k * b, k * h)); outline.Add(new XY(k * b, (k + 1) * h)); }
        outline.Add(new XY(n * b, n * h)); outline.Add(new XY(n * b, n * h - d));
        // The underside meets y = 0 at x = d / tan(a). This puts the bottom edge parallel to the
        // top nosing line, offset by d. Example: d ≈ 137.3 and tan(a) = 150/270 give x ≈ 247.1.
        outline.Add(new XY(d / Math.Tan(a), 0));                 // đáy vát khớp mặt nghiêng bản thang
        // The outline is built in local coordinates with x ≥ 0. Here it is mirrored by sx, so "T"
        // flips the stair leftward around o.X without changing heights.
        var p = outline.Select(v => new XY(o.X + sx * v.X, o.Y + v.Y)).ToArray();
        var ent = new List<Entity> { Pl(c, true, p) };
        var hch = KtWalls.MakeHatch(c.Doc, new List<double[]> { p.SelectMany(v => new[] { v.X, v.Y }).ToArray() }, 3,
                                    KtWalls.DefaultGap(c.Doc), Math.PI / 4);   // mẫu tô hướng 45°
        if (hch != null) ent.Add(hch);
        c.Ed.AddEntities(ent, "Mặt đứng cầu thang");
        c.Note($"Đã vẽ cầu thang {n} bậc {F(h)} × {F(b)} (cao {F(n * h)}, dài {F(n * b)})");
    }

    /// <summary>Mặt cắt sàn: đoạn mặt trên + chiều dày về phía phải hướng vẽ, viền kín + mẫu tô.</summary>
    static IEnumerable<Ask> SlabSectionCmd(ScriptCtx c)
    {
        yield return c.Point("điểm đầu mặt trên sàn");
        if (c.R.None) yield break;
        var p1 = c.R.P;
        yield return c.Point("điểm cuối mặt trên sàn", p1);
        if (c.R.None) yield break;
        var p2 = c.R.P;
        yield return c.Number("chiều dày sàn", c.Mem("t", 120));
        if (c.R.None || c.R.Num <= 0) yield break;
        var t = c.R.Num;
        c.SetMem("t", t);
        var u = Dir(p1, p2, out var len);
        // With coincident points u has no direction, so the thickness side would be undefined.
        if (len < 1e-9) yield break;
        // The thickness goes to the right of the drawing direction. Drawing right to left puts the
        // slab above the line.
        var nrm = new XY(u.Y, -u.X);                             // phía chiều dày = xoay −90° so với hướng vẽ
        var pts = new[] { p1, p2, Add(p2, nrm.X * t, nrm.Y * t), Add(p1, nrm.X * t, nrm.Y * t) };
        var ent = new List<Entity> { Pl(c, true, pts) };
        var hch = KtWalls.MakeHatch(c.Doc, new List<double[]> { pts.SelectMany(v => new[] { v.X, v.Y }).ToArray() }, 3,
                                    KtWalls.DefaultGap(c.Doc), Math.PI / 4);
        if (hch != null) ent.Add(hch);
        c.Ed.AddEntities(ent, "Mặt cắt sàn");
        c.Note($"Đã vẽ mặt cắt sàn dài {F(len)}, dày {F(t)}");
    }

    /// <summary>Mặt cắt móng: bản móng rộng B, vát 2 bên, cổ móng b, lớp bê tông lót; viền + mẫu tô.</summary>
    static IEnumerable<Ask> FootSectionCmd(ScriptCtx c)
    {
        yield return c.Point("điểm giữa đáy móng (mặt trên bê tông lót)");
        if (c.R.None) yield break;
        var o = c.R.P;
        yield return c.Number("bề rộng móng B", c.Mem("B", 1200));
        if (c.R.None || c.R.Num <= 0) yield break;
        var B = c.R.Num; c.SetMem("B", B);
        yield return c.Number("chiều cao bản móng (phần đứng)", c.Mem("H", 300));
        if (c.R.None || c.R.Num <= 0) yield break;
        var H = c.R.Num; c.SetMem("H", H);
        yield return c.Number("chiều cao vát (0 = không vát)", c.Mem("Hv", 200));
        if (c.R.None || c.R.Num < 0) yield break;
        var Hv = c.R.Num; c.SetMem("Hv", Hv);
        yield return c.Number("bề rộng cổ móng / cột / tường", c.Mem("b", 220));
        // The neck must be narrower than the base width B. Otherwise the bevel would slope outward
        // or vanish.
        if (c.R.None || c.R.Num <= 0 || c.R.Num >= B) yield break;
        var b = c.R.Num; c.SetMem("b", b);
        yield return c.Number("chiều cao cổ móng", c.Mem("Hc", 600));
        if (c.R.None || c.R.Num < 0) yield break;
        var Hc = c.R.Num; c.SetMem("Hc", Hc);
        yield return c.Number("dày bê tông lót", c.Mem("t", 100));
        if (c.R.None || c.R.Num < 0) yield break;
        var lot = c.R.Num; c.SetMem("t", lot);
        XY P(double x, double y) => new XY(o.X + x, o.Y + y);    // x đối xứng quanh o.X, y = 0 là đáy bê tông, lót nằm dưới
        var outline = new List<XY> { P(-B / 2, 0), P(B / 2, 0), P(B / 2, H) };
        // With Hv = 0 the bevel vertex repeats the neck base at height H. The outline then goes
        // straight up from the slab top.
        outline.Add(Hv > 0 ? P(b / 2, H + Hv) : P(b / 2, H));    // đỉnh vát hoặc thẳng lên cổ móng
        outline.Add(P(b / 2, H + Hv + Hc));
        outline.Add(P(-b / 2, H + Hv + Hc));
        outline.Add(Hv > 0 ? P(-b / 2, H + Hv) : P(-b / 2, H));
        outline.Add(P(-B / 2, H));
        var ent = new List<Entity> { Pl(c, true, outline.ToArray()) };
        var hch = KtWalls.MakeHatch(c.Doc, new List<double[]> { outline.SelectMany(v => new[] { v.X, v.Y }).ToArray() }, 3,
                                    KtWalls.DefaultGap(c.Doc), Math.PI / 4);
        if (hch != null) ent.Add(hch);
        if (lot > 0)
        {
            // The overhang is a fixed 100 drawing units. It is not scaled by Sc, unlike the symbol
            // sizes.
            var ext = 100.0;                                     // lót nhô ra mỗi bên bản móng
            XY[] lp = { P(-B / 2 - ext, -lot), P(B / 2 + ext, -lot), P(B / 2 + ext, 0), P(-B / 2 - ext, 0) };
            ent.Add(Pl(c, true, lp));
            // The lean-concrete hatch uses pattern 2 at angle 0. This sets it apart from the 45°
            // hatch used for the footing itself.
            var lh = KtWalls.MakeHatch(c.Doc, new List<double[]> { lp.SelectMany(v => new[] { v.X, v.Y }).ToArray() }, 2,
                                       KtWalls.DefaultGap(c.Doc), 0);
            if (lh != null) ent.Add(lh);
        }
        c.Ed.AddEntities(ent, "Mặt cắt móng");
        c.Note($"Đã vẽ mặt cắt móng B = {F(B)}, cao {F(H + Hv)} + cổ {F(Hc)}{(lot > 0 ? ", lót " + F(lot) : "")}");
    }

    // -------------------- Đánh cốt --------------------

    static double? Cot0(ACadSharp.CadDocument doc)
    {
        var v = DictVar(doc, Cot0Var);
        // A missing or unparsable stored value counts as "no zero level set". Parsing is
        // culture-invariant, matching the "R" format used when saving.
        return v != null && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
    /// <summary>
    /// Values under half a millimetre in metres round to "±0.000". This avoids showing "+0.000" or
    /// "-0.000". Example: 3.2 gives "+3.200".
    /// </summary>
    static string CotText(double m) => Math.Abs(m) < 0.0005 ? "±0.000"
        : (m > 0 ? "+" : "-") + Math.Abs(m).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Ký hiệu cốt: tam giác chỉ điểm cao độ + vạch ngang đỡ chữ + giá trị cốt.</summary>
    static List<Entity> ElevSymbol(ScriptCtx c, XY p, string s, double sx)
    {
        var S = Sc(c);
        var hl = 1.5 * S; var lift = 2.5 * S;
        var h = c.Mem("h", 2.5 * S);
        // The text shelf is at least 10S long, so short values still get a visible bar.
        var span = Math.Max(TextW(c, s, h) + 2 * S, 10 * S);     // vạch ngang đỡ chữ
        var yy = p.Y + lift;
        return new List<Entity>
        {
            Pl(c, true, p, new XY(p.X - hl, yy), new XY(p.X + hl, yy)),   // tam giác viền
            Tri(c, p, new XY(p.X, yy), new XY(p.X + sx * hl, yy)),        // nửa tam giác tô
            Ln(c, new XY(p.X - sx * hl, yy), new XY(p.X + sx * span, yy)),
            Txt(c, s, new XY(p.X + sx * (hl + 0.5 * S), yy + 0.7 * S), h, 0, sx > 0 ? 0 : 2, 1),
        };
    }

    /// <summary>Định vị điểm cốt ±0.000 của bản vẽ (mọi lệnh đánh cốt dùng chung).</summary>
    static IEnumerable<Ask> ElevZeroCmd(ScriptCtx c)
    {
        var y0 = Cot0(c.Doc);
        yield return c.Point("điểm cốt ±0.000" + (y0 != null ? " (đang ở y = " + F(y0.Value) + ")" : ""));
        if (c.R.None) yield break;
        var y = c.R.Y;
        // The Y value is stored round-trip ("R") with invariant culture. Later level values then
        // use the exact clicked height.
        DictVarStep(c.Ed, Cot0Var, y.ToString("R", CultureInfo.InvariantCulture), "Cốt ±0.000");
        c.Note("Đã định vị cốt ±0.000 tại y = " + F(y) + " — DC / VCT tính cốt theo điểm này");
    }

    /// <summary>Đánh cốt tự động: (nếu chưa có) bấm điểm ±0.000, chọn vị trí ngang của ký hiệu, rồi bấm các điểm cao độ → cốt tự tính.</summary>
    static IEnumerable<Ask> ElevAutoCmd(ScriptCtx c)
    {
        var y0 = Cot0(c.Doc);
        if (y0 == null)
        {
            yield return c.Point("chưa có cốt ±0.000 — bấm điểm cốt ±0.000");
            if (c.R.None) yield break;
            y0 = c.R.Y;
            // The zero level picked here is stored in the document. Later level commands reuse it
            // without asking again.
            DictVarStep(c.Ed, Cot0Var, y0.Value.ToString("R", CultureInfo.InvariantCulture), "Cốt ±0.000");
        }
        yield return c.Point("điểm đặt cột ký hiệu cốt (theo phương ngang)");
        if (c.R.None) yield break;
        var x = c.R.X;
        yield return c.Key("chữ cốt [P bên phải / T bên trái]", "P T", c.Mem("d", 1) > 0 ? "P" : "T");
        if (c.R.None) yield break;
        var sx = c.R.Is("T") ? -1.0 : 1.0; c.SetMem("d", sx);
        // Height differences are in drawing units, and u converts them to metres for the level
        // text. Example: 3000 units in millimetres times 0.001 gives +3.000.
        var u = ToMeter(c.Doc);
        int n = 0;
        for (; ; )
        {
            yield return c.Point("điểm cao độ cần đánh cốt (Enter = xong)", null, null, "");
            if (c.R.None || c.R.Key != null) break;
            // The level value is computed from the clicked Y alone. The point's X is ignored.
            var s = CotText((c.R.Y - y0.Value) * u);
            // Every symbol sits on the same vertical line x. Only its height comes from the picked
            // point, so a series lines up.
            c.Ed.AddEntities(ElevSymbol(c, new XY(x, c.R.Y), s, sx), "Đánh cốt " + s);
            n++;
        }
        if (n > 0) c.Note($"Đã đánh {n} cốt mặt đứng");
    }

    /// <summary>Ký hiệu cốt tại một điểm; giá trị gợi ý tính từ cốt ±0.000 nếu đã có.</summary>
    static IEnumerable<Ask> ElevMarkCmd(ScriptCtx c)
    {
        yield return c.Point("điểm cốt (mũi ký hiệu)");
        if (c.R.None) yield break;
        var p = c.R.P;
        var y0 = Cot0(c.Doc);
        var def = y0 != null ? CotText((p.Y - y0.Value) * ToMeter(c.Doc)) : "±0.000";
        yield return c.Text("giá trị cốt", def, true);
        if (c.R.None) yield break;
        // Blank input falls back to the suggested value, so pressing Enter accepts the computed
        // level.
        var s = string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim();
        c.Ed.AddEntities(ElevSymbol(c, p, s, 1), "Ký hiệu cốt " + s);
        c.Note("Đã vẽ ký hiệu cốt " + s);
    }
}
