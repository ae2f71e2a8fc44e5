using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// Sửa đa tuyến (PEDIT), vát góc, đổi chiều dài, chép / chọn theo nhóm, vòng biên của hatch,
// nét lớp KT và các phần chung của những lệnh khác.
public static partial class ScriptCmds
{
    static string Tx(string vi, string en) => L(vi, en);

    /// <summary>Lọc chọn: đường, cung hay đa tuyến hở.</summary>
    static string OpenCurve(Entity e) =>
        Curves.Of(e, out bool closed) != null && !closed ? null : L("Chọn đường, cung hoặc đa tuyến hở", "Select a line, arc or open polyline.");

    /// <summary>Chuỗi đoạn đổi chiều dài delta ở đầu cuối (atEnd) hay đầu đầu; null khi rút quá đoạn đó hoặc cung vượt 360°.</summary>
    static List<Seg> LengthenSegs(List<Seg> segs, bool atEnd, double delta)
    {
        var o = segs.ToList();
        int i = atEnd ? o.Count - 1 : 0;
        var s = o[i];
        double len = s.Length + delta;
        if (len <= 1e-9) return null;
        if (s.IsArc)
        {
            double sw = Math.Sign(s.Sw) * len / s.R;
            if (Math.Abs(sw) >= 2 * Math.PI) return null;
            o[i] = atEnd ? Seg.Arc(s.Cx, s.Cy, s.R, s.A0, sw) : Seg.Arc(s.Cx, s.Cy, s.R, s.A0 + s.Sw - sw, sw);
        }
        else
        {
            var d = s.Dir(0);
            o[i] = atEnd ? Seg.Line(s.X0, s.Y0, s.X0 + d.X * len, s.Y0 + d.Y * len) : Seg.Line(s.X1 - d.X * len, s.Y1 - d.Y * len, s.X1, s.Y1);
        }
        return o;
    }

    /// <summary>Độ đổi chiều dài để đầu (atEnd: đầu cuối) của đoạn s tới chiếu của (x, y) trên đường / đường tròn của nó.</summary>
    static double DeltaTo(Seg s, bool atEnd, double x, double y)
    {
        if (!s.IsArc)
        {
            double t = s.Param(x, y);
            return (atEnd ? t - 1 : -t) * s.Length;
        }
        double a = Math.Atan2(y - s.Cy, x - s.Cx), dir = Math.Sign(s.Sw);
        // Góc từ đầu kia của cung tới điểm, theo chiều của cung, trong (0, 2π].
        double from = atEnd ? s.A0 : s.A0 + s.Sw;
        double u = atEnd ? dir * (a - from) : dir * (from - a);
        u %= 2 * Math.PI; if (u <= 0) u += 2 * Math.PI;
        return u * s.R - s.Length;
    }

    /// <summary>Chép sel theo từng phép biến đổi thành một bước; trả các bản chép.</summary>
    static List<Entity> CopyBy(ScriptCtx c, List<Entity> sel, params Xf2[] xfs) =>
        c.Ed.CopyXform(sel, xfs, "Chép " + sel.Count + " đối tượng");

    /// <summary>Hỏi chọn đối tượng; đối tượng thuộc nhóm kéo theo cả nhóm. Kết quả thêm vào sel.</summary>
    static IEnumerable<Ask> SelectGroup(ScriptCtx c, List<Entity> sel)
    {
        yield return c.Select();
        if (c.R.None || c.R.Sel == null) yield break;
        sel.AddRange(c.Group(c.R.Sel).Except(sel));
    }

    /// <summary>Chạy lệnh đã chọn trong hộp thoại.</summary>
    static void RunHopCmd(ScriptCtx c, string cmd) => c.C.Start(EditController.Alias(cmd) ?? cmd);

    /// <summary>Chép các đối tượng của bản vẽ khác vào không gian đang vẽ (lớp, block … theo tên); trả các bản chép.</summary>
    internal static List<Entity> CopyAcross(ScriptCtx c, CadDocument src, List<Entity> ents) =>
        PasteData(c, ClipOf(src, ents, out _), 0, 0, out _);

    /// <summary>Các vòng biên của hatch theo toạ độ OCS của nó (cung giữ là cung, elip và spline thành đoạn thẳng).</summary>
    internal static List<List<Seg>> HatchLoops(Hatch h)
    {
        var loops = new List<List<Seg>>();
        foreach (var p in h.Paths)
        {
            var l = new List<Seg>();
            foreach (var ed in p.Edges)
                switch (ed)
                {
                    case Hatch.BoundaryPath.Polyline pl:
                        int n = pl.Vertices.Count;
                        for (int i = 0; i < (pl.IsClosed ? n : n - 1); i++)
                        {
                            var a = pl.Vertices[i]; var b = pl.Vertices[(i + 1) % n];
                            l.Add(Seg.Bulge(a.X, a.Y, b.X, b.Y, a.Z));
                        }
                        break;
                    case Hatch.BoundaryPath.Line ln: l.Add(Seg.Line(ln.Start.X, ln.Start.Y, ln.End.X, ln.End.Y)); break;
                    case Hatch.BoundaryPath.Arc ar:
                    {
                        // Cung theo chiều kim đồng hồ lưu góc đo ngược chiều.
                        double a0 = ar.CounterClockWise ? ar.StartAngle : -ar.StartAngle, a1 = ar.CounterClockWise ? ar.EndAngle : -ar.EndAngle;
                        double sw = a1 - a0;
                        if (ar.CounterClockWise) { while (sw <= 0) sw += 2 * Math.PI; } else { while (sw >= 0) sw -= 2 * Math.PI; }
                        l.Add(Seg.Arc(ar.Center.X, ar.Center.Y, ar.Radius, a0, sw));
                        break;
                    }
                    case Hatch.BoundaryPath.Ellipse el:
                    {
                        double mx = el.MajorAxisEndPoint.X, my = el.MajorAxisEndPoint.Y, k = el.RadiusRatio;
                        double t0 = el.StartAngle, t1 = el.EndAngle;
                        if (!el.CounterClockWise) { t0 = -t0; t1 = -t1; }
                        double sw = t1 - t0;
                        if (el.CounterClockWise) { while (sw <= 0) sw += 2 * Math.PI; } else { while (sw >= 0) sw -= 2 * Math.PI; }
                        XY At(double t) => new(el.Center.X + mx * Math.Cos(t) - my * k * Math.Sin(t), el.Center.Y + my * Math.Cos(t) + mx * k * Math.Sin(t));
                        int m = Math.Max(4, (int)Math.Ceiling(Math.Abs(sw) / (Math.PI / 32)));
                        for (int i = 0; i < m; i++) { XY a = At(t0 + sw * i / m), b = At(t0 + sw * (i + 1) / m); l.Add(Seg.Line(a.X, a.Y, b.X, b.Y)); }
                        break;
                    }
                    case Hatch.BoundaryPath.Spline sp:
                    {
                        var pts = sp.FitPoints.Count >= 2 ? sp.FitPoints : sp.ControlPoints.Select(q => new XY(q.X, q.Y)).ToList();
                        for (int i = 0; i + 1 < pts.Count; i++) l.Add(Seg.Line(pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y));
                        break;
                    }
                }
            if (l.Count > 0) loops.Add(l);
        }
        return loops;
    }

    /// <summary>Đồng bộ layer KT lên nhóm nét g (Hoàn tác đủ): màu, kiểu đường, nét. update = ghi cả lớp đã có,
    /// không thì chỉ tạo lớp còn thiếu; objects = đưa đối tượng chưa khóa trên các lớp đó về ByLayer;
    /// only = chỉ những lớp này. Trả {số lớp đã đặt, số đối tượng đã sửa, số đối tượng khóa}.</summary>
    static int[] KtNetSync(ScriptCtx c, int g, bool update, bool objects, string[] only = null)
    {
        var doc = c.Doc;
        var names = new HashSet<string>(only ?? KtWalls.KtLayerNames, StringComparer.OrdinalIgnoreCase);
        var lays = new List<Tuple<Layer, Color, LineType, LineWeightType>>();
        foreach (var n in names)
        {
            if (doc.Layers.Contains(n) && !update) continue;
            KtLayerRow(n, g, out short aci, out int lw, out string lt);
            var ly = KtWalls.EnsureLayer(doc, n);
            var t = lt == "Continuous" ? (doc.LineTypes.TryGetValue("Continuous", out var ct) ? ct : null) : KtWalls.EnsureLinetype(doc, lt);
            lays.Add(Tuple.Create(ly, new Color(aci), t, (LineWeightType)(short)lw));
        }
        var before = lays.Select(t => Tuple.Create(t.Item1, t.Item1.Color, t.Item1.LineType, t.Item1.LineWeight)).ToList();
        Action<List<Tuple<Layer, Color, LineType, LineWeightType>>> apply = ls =>
        {
            foreach (var v in ls) { v.Item1.Color = v.Item2; if (v.Item3 != null) v.Item1.LineType = v.Item3; v.Item1.LineWeight = v.Item4; }
        };
        if (lays.Count > 0) c.Ed.RunFn("Lớp kiến trúc", () => apply(lays), () => apply(before));
        int nObj = 0, nLocked = 0;
        if (objects)
        {
            var onLay = doc.Entities.Where(e => e.Layer != null && names.Contains(e.Layer.Name)).ToList();
            nLocked = onLay.Count(KtLocked);
            var todo = onLay.Where(e => !KtLocked(e) && (!e.Color.IsByLayer || e.LineWeight != LineWeightType.ByLayer)).ToList();
            nObj = c.Ed.EditProps(todo, e => { e.Color = Color.ByLayer; e.LineWeight = LineWeightType.ByLayer; }, "Đối tượng KT về ByLayer");
        }
        return new[] { lays.Count, nObj, nLocked };
    }

    // ---------------------------------------------------------------- PEDIT

    /// <summary>PEDIT: đường / cung thành đa tuyến; đóng, mở, nối thêm, bề rộng, đảo chiều.</summary>
    static IEnumerable<Ask> PEdit(ScriptCtx c)
    {
        yield return c.Pick(L("chọn đa tuyến (hoặc đường / cung)", "Select polyline"),
            e => e is LwPolyline || e is Line || e is Arc ? null : L("chọn đa tuyến, đường hoặc cung", "Select a polyline, line or arc."));
        if (c.R.None || c.R.Ent == null) yield break;
        var src = c.R.Ent;
        var pl = src as LwPolyline;
        if (pl == null)
        {
            yield return c.Key(L("không phải đa tuyến — đổi thành đa tuyến? [C có / K không]", "Object selected is not a polyline. Do you want to turn it into one? [Yes/No]"), "C K", "C");
            if (c.R.None || !c.R.Is("C")) yield break;
            pl = new LwPolyline();
            DraftOps.CopyProps(src, pl);
            DraftOps.SetGeom(pl, Curves.Of(src, out _));
            c.Ed.Begin("PEDIT");
            try { c.Ed.Delete(new[] { src }); c.Ed.AddEntities(new List<Entity> { pl }, "PEDIT"); }
            finally { c.Ed.End(); }
        }
        while (true)
        {
            yield return c.Key(L("[C đóng / O mở / J nối / W bề rộng / R đảo chiều / X xong]", "Enter an option [Close/Open/Join/Width/Reverse/eXit]"), "C O J W R X", "X");
            if (c.R.None || c.R.Is("X")) yield break;
            string k = c.R.Key;
            if (k == "C" || k == "O") { bool cl = k == "C"; c.Ed.EditProps(new[] { pl }, _ => pl.IsClosed = cl, "PEDIT"); }
            else if (k == "W")
            {
                yield return c.Number(L("bề rộng mới", "Specify new width for all segments"), pl.ConstantWidth, null, true);
                if (c.R.None || c.R.Num < 0) continue;
                double w = c.R.Num;
                c.Ed.EditProps(new[] { pl }, _ =>
                {
                    pl.ConstantWidth = w;
                    foreach (var v in pl.Vertices) { v.StartWidth = w; v.EndWidth = w; }
                }, "PEDIT");
            }
            else if (k == "R")
            {
                var segs = Curves.Of(pl, out bool closed);
                if (segs != null) c.Ed.EditProps(new[] { pl }, _ => DraftOps.SetGeom(pl, RevAll(segs), closed), "PEDIT");
            }
            else
            {
                yield return c.Select(L("chọn đối tượng nối vào", "Select objects to join"));
                if (c.R.None || c.R.Sel == null) continue;
                c.Note(JoinEnts(c.Ed, new List<Entity> { pl }.Concat(c.R.Sel.Where(e => e != pl)).ToList(), pl));
            }
        }
    }

    // ---------------------------------------------------------------- vát góc

    /// <summary>Vát góc hai đường: mỗi đường giữ phía điểm bấm, rút (hoặc kéo) tới góc rồi lùi d1 / d2;
    /// angle (radian, không phải NaN) = đường vát nghiêng angle so với đường thứ nhất, d2 bỏ qua.
    /// Hai khoảng bằng 0 thì chỉ nối góc. Trả lý do khi không vát được.</summary>
    static string DoChamfer(CadEditor ed, Line l1, XY p1, Line l2, XY p2, double d1, double d2, double angle)
    {
        Seg a = Seg.Line(l1.StartPoint.X, l1.StartPoint.Y, l1.EndPoint.X, l1.EndPoint.Y), b = Seg.Line(l2.StartPoint.X, l2.StartPoint.Y, l2.EndPoint.X, l2.EndPoint.Y);
        var xs = Curves.IntersectInf(a, b);
        if (xs.Count == 0) return "Hai đường song song — không vát được";
        var X = xs[0];
        // Hướng từ góc về phía đầu được giữ (phía điểm bấm).
        XY Keep(Seg s, XY p, out bool keepStart)
        {
            var d = s.Dir(0);
            double tp = (p.X - X.X) * d.X + (p.Y - X.Y) * d.Y, t0 = (s.X0 - X.X) * d.X + (s.Y0 - X.Y) * d.Y, t1 = (s.X1 - X.X) * d.X + (s.Y1 - X.Y) * d.Y;
            if (Math.Abs(tp) < 1e-12) tp = Math.Abs(t0) > Math.Abs(t1) ? t0 : t1;
            double sg = tp >= 0 ? 1 : -1;
            keepStart = sg * t0 >= sg * t1;
            return new XY(sg * d.X, sg * d.Y);
        }
        var u1 = Keep(a, p1, out bool s1); var u2 = Keep(b, p2, out bool s2);
        double th = Math.Acos(Math.Max(-1, Math.Min(1, u1.X * u2.X + u1.Y * u2.Y)));
        if (!double.IsNaN(angle))
        {
            // Tam giác góc X, đỉnh vát trên đường 1 với góc angle: cạnh trên đường 2 theo định lý sin.
            double s = Math.Sin(Math.PI - angle - th);
            if (s <= 1e-12) return "Góc vát không cắt đường thứ hai";
            d2 = d1 * Math.Sin(angle) / s;
        }
        if (d1 < 0 || d2 < 0) return "Khoảng vát phải ≥ 0";
        if (d1 > 0 != d2 > 0) return "Hai khoảng vát phải cùng bằng 0 hoặc cùng dương";
        var c1 = new XYZ(X.X + u1.X * d1, X.Y + u1.Y * d1, l1.StartPoint.Z);
        var c2 = new XYZ(X.X + u2.X * d2, X.Y + u2.Y * d2, l2.StartPoint.Z);
        ed.Begin("Vát góc (CHAMFER)");
        try
        {
            ed.EditProps(new[] { l1 }, _ => { if (s1) l1.EndPoint = c1; else l1.StartPoint = c1; }, "Vát góc");
            ed.EditProps(new[] { l2 }, _ => { if (s2) l2.EndPoint = c2; else l2.StartPoint = c2; }, "Vát góc");
            if (d1 > 0)
            {
                var bevel = new Line { StartPoint = c1, EndPoint = c2 };
                DraftOps.CopyProps(l1, bevel);
                ed.AddEntities(new List<Entity> { bevel }, "Đường vát");
            }
        }
        finally { ed.End(); }
        return null;
    }
}
