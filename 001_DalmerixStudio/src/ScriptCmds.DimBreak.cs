/*
 * Implements three interactive commands as iterator routines: a jog mark on a dimension, breaks in
 * a dimension's lines, and a spline blend between two open curves. It also registers a further
 * group of commands. Each routine yields an Ask prompt, and the next line reads the answer from
 * c.R, so any answer needed later must be copied out before the next prompt. Dimension edits run
 * inside c.Ed.EditProps: the lambda changes the jog or break data, then calls DimGen.Rebuild so
 * the drawn block matches. Automatic breaks build the dimension once with all cuts removed, find
 * what crosses it, and store object references in BreakData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Nhóm lệnh tiện ích theo CAD cơ bản: ký hiệu gãy DIM, cắt DIM, nối cong hai đường.
/// </summary>
public static partial class ScriptCmds
{
    // ==================================================================
    // DIMJOGLINE — Ký hiệu gãy của DIM (tab Chú thích).
    // Chọn DIM thẳng/nghiêng rồi chọn vị trí gãy (chiếu vuông góc lên
    // phương DIM); Enter = giữa chữ và đường gióng 1; "R" bỏ ký hiệu gãy.
    // ==================================================================

    static IEnumerable<Ask> DimJogLineCmd(ScriptCtx c)
    {
        // The filter returns null to accept a pick or a message to reject it. Only
        // DimensionAligned passes, which includes DimensionLinear since it is cast from the same
        // entity below. "R" is offered as a keyword.
        yield return c.Pick("chọn DIM thẳng / nghiêng cần ký hiệu gãy hoặc [R bỏ ký hiệu]",
            e => e is DimensionAligned ? null : "chỉ DIM thẳng / nghiêng", "R");
        if (c.R.None) yield break;
        // The removal path asks for a second pick. That pick accepts any Dimension that already
        // carries a jog position.
        if (c.R.Is("R"))
        {
            yield return c.Pick("chọn DIM cần bỏ ký hiệu gãy",
                e => e is Dimension d && DimGen.JogPosition(d) != null
                    ? null : "DIM không có ký hiệu gãy");
            if (c.R.None || c.R.Ent == null) yield break;
            var d = (Dimension)c.R.Ent;
            // The jog is cleared and the block rebuilt in one edit, so the drawn dimension never
            // keeps a stale jog.
            c.Ed.EditProps(new Dimension[] { d }, e =>
            {
                DimGen.SetJogPosition((Dimension)e, null);
                DimGen.Rebuild((Dimension)e);
            }, "Bỏ ký hiệu gãy");
            c.Note("Đã bỏ ký hiệu gãy");
            yield break;
        }
        if (c.R.Ent == null) yield break;
        var aligned = (DimensionAligned)c.R.Ent;
        var lin = aligned as DimensionLinear;
        // The measuring direction comes from the rotation angle for linear dimensions, or from the
        // unit vector FirstPoint→SecondPoint for aligned ones. Norm3 falls back to +X when the two
        // points coincide.
        XYZ dir = lin != null
            ? new XYZ(Math.Cos(lin.Rotation), Math.Sin(lin.Rotation), 0)
            : Norm3(aligned.SecondPoint - aligned.FirstPoint);
        // chân đường gióng 1 trên đường DIM (chiếu vuông góc lên phương DIM)
        double tP = (aligned.FirstPoint.X - aligned.DefinitionPoint.X) * dir.X +
                    (aligned.FirstPoint.Y - aligned.DefinitionPoint.Y) * dir.Y;
        // tP is the signed distance along dir from DefinitionPoint, which lies on the dimension
        // line, to the projection of FirstPoint. Example: DefinitionPoint (10,5), dir (1,0),
        // FirstPoint (0,0) gives tP = -10 and P = (0,5).
        var P = new XYZ(aligned.DefinitionPoint.X + dir.X * tP,
                        aligned.DefinitionPoint.Y + dir.Y * tP, 0);
        // mặc định: giữa chữ DIM và đường gióng 1
        double tT = (aligned.TextMiddlePoint.X - aligned.DefinitionPoint.X) * dir.X +
                    (aligned.TextMiddlePoint.Y - aligned.DefinitionPoint.Y) * dir.Y;
        // The text middle point is projected onto the dimension line the same way.
        var Pm = new XYZ(aligned.DefinitionPoint.X + dir.X * tT,
                         aligned.DefinitionPoint.Y + dir.Y * tT, 0);
        // The default jog sits midway between both projections, e.g. P (0,5) and Pm (20,5) give
        // (10,5).
        var def = new XYZ((P.X + Pm.X) / 2, (P.Y + Pm.Y) / 2, 0);
        yield return c.Point("vị trí gãy (Enter = giữa chữ và gióng 1)", null, null, "");
        // A cancelled prompt or any keyword answer (Enter) falls back to the default. Otherwise
        // the picked point is flattened to Z = 0.
        XYZ J = (c.R.None || c.R.Key != null) ? def : Z3(c.R.P);
        // The chosen point is projected back onto the dimension line, so the jog always lies on it
        // wherever the user clicks. Example: click (7,9), DefinitionPoint (10,5), dir (1,0) gives
        // tJ = -3 and J = (7,5).
        double tJ = (J.X - aligned.DefinitionPoint.X) * dir.X + (J.Y - aligned.DefinitionPoint.Y) * dir.Y;
        J = new XYZ(aligned.DefinitionPoint.X + dir.X * tJ,
                    aligned.DefinitionPoint.Y + dir.Y * tJ, 0);
        c.Ed.EditProps(new[] { aligned }, e =>
        {
            DimGen.SetJogPosition((Dimension)e, J);
            DimGen.Rebuild((Dimension)e);
        }, "DIMJOGLINE");
        c.Note("DIMJOGLINE: đã thêm ký hiệu gãy");
    }

    /// <summary>
    /// Normalizes in the XY plane only and drops Z. Near-zero vectors map to +X, which avoids
    /// dividing by zero.
    /// </summary>
    static XYZ Norm3(XYZ v)
    {
        double L = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        return L > 1e-12 ? new XYZ(v.X / L, v.Y / L, 0) : new XYZ(1, 0, 0);
    }

    // ==================================================================
    // DIMBREAK — Cắt DIM: chọn DIM rồi "A" tự cắt theo mọi đối tượng cắt
    // qua (ghi BreakData), "M" cắt một khe giữa hai điểm, "R" bỏ mọi cắt.
    // ==================================================================

    static List<Line> UncutLines(CadDocument doc, Dimension d)
    {
        // Saves both kinds of cut, builds the dimension with none, and restores them in finally.
        // The dimension is therefore left as it was even if Build throws. Only the Line entities
        // of the build are returned, or an empty list when Build returns null.
        var saved = DimGen.Breaks(d);
        var bd0 = DimGen.BreakDataOf(d, false);
        var oldRefs = bd0?.PointRefs;
        // Both the build-time breaks and the BreakData references must be cleared before Build;
        // otherwise the returned lines would already contain gaps.
        DimGen.SetBreaks(d, null);                 // dựng lại: đường gióng gốc chưa cắt
        // A new list is assigned rather than clearing the old one, so oldRefs still holds the
        // original entries for the restore.
        if (bd0 != null) bd0.PointRefs = new List<BreakData.BreakPointRef>();
        try
        {
            DimGen.Result r = DimGen.Build(d, doc, out _);
            return r != null ? r.Ents.OfType<Line>().ToList() : new List<Line>();
        }
        finally
        {
            DimGen.SetBreaks(d, saved);
            if (bd0 != null) bd0.PointRefs = oldRefs;
        }
    }

    /// <summary>
    /// Keeps those entities, other than d and other than any dimension, for which GapsOf against
    /// the uncut lines at the dimension's break size yields at least one gap.
    /// </summary>
    public static List<Entity> CrossingObjects(CadDocument doc, Dimension d,
        IEnumerable<Entity> others)
    {
        var lines = UncutLines(doc, d);
        double sz = DimGen.BreakSize(d);
        return others.Where(e => e != (Entity)d && !(e is Dimension) &&
            DimGen.GapsOf(e, lines, sz).Count > 0).ToList();
    }

    // danh sách gap tự động = hợp gap của mọi đối tượng khác cắt qua DIM
    public static List<XYZ[]> AutoBreaks(CadDocument doc, Dimension d,
        IEnumerable<Entity> others)
    {
        // Unlike CrossingObjects, other dimensions are not excluded. The gaps of all entities are
        // concatenated in order, one array per gap.
        var lines = UncutLines(doc, d);                 // DIM chưa cắt
        double sz = DimGen.BreakSize(d);
        return others.Where(e => e != (Entity)d)
            .SelectMany(e => DimGen.GapsOf(e, lines, sz)).ToList();
    }

    /// <summary>
    /// Returns 0 when FirstPoint lies on the infinite line through l, 1 when SecondPoint does,
    /// otherwise 3. Non-aligned dimensions always get 3. The test is the perpendicular distance
    /// |cross| / length against 1e-6 × max(1, length). Example: line (0,0)-(0,10) with FirstPoint
    /// (0,-2) gives a cross product of 0, so the result is 0.
    /// </summary>
    static int ComponentOf(Dimension d, Line l)
    {
        if (d is DimensionAligned a)
        {
            var s = Seg.Line(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y);
            double tol = 1e-6 * Math.Max(1, s.Length);
            Func<XYZ, bool> On = p => Math.Abs((p.X - s.X0) * (s.Y1 - s.Y0) - (p.Y - s.Y0) * (s.X1 - s.X0))
                                      / Math.Max(s.Length, 1e-12) <= tol;
            if (On(a.FirstPoint)) return 0;
            if (On(a.SecondPoint)) return 1;
        }
        return 3;
    }

    static IEnumerable<Ask> DimBreakCmd(ScriptCtx c)
    {
        yield return c.Select("chọn DIM cần cắt (một hay nhiều)");
        if (c.R.None || c.R.Sel == null) yield break;
        // Dimensions for which DimGen.Unsupported reports a reason are dropped silently. Only the
        // rest are edited.
        var dims = c.R.Sel.OfType<Dimension>().Where(d => DimGen.Unsupported(d, null) == null).ToList();
        if (dims.Count == 0) { c.Note("Không có DIM dựng lại được trong tập chọn"); yield break; }
        yield return c.Key("cắt [A tự động theo đường cắt qua / M hai điểm / R bỏ vết cắt]", "A M R", "A");
        if (c.R.None) yield break;
        switch (c.R.Key)
        {
            // Both cut sources are cleared: the build-time breaks and the BreakData point
            // references. nr is the count EditProps returns.
            case "R":
                int nr = c.Ed.EditProps(dims, e =>
                {
                    var d = (Dimension)e;
                    DimGen.SetBreaks(d, null);          // tab Dựng
                    var bd = DimGen.BreakDataOf(d, false);
                    if (bd != null) bd.PointRefs = new List<BreakData.BreakPointRef>();   // tab Cắt
                    DimGen.Rebuild(d);
                }, "Bỏ vết cắt DIM");
                c.Note("DIMBREAK: bỏ vết cắt " + nr + " DIM");
                break;
            case "M":                                   // cắt một đoạn giữa hai điểm chọn
                if (dims.Count != 1) { c.Note("Cắt hai điểm: chọn MỘT DIM"); yield break; }
                yield return c.Point("điểm cắt thứ nhất", null, null, null);
                if (c.R.None) yield break;
                var p1 = Z3(c.R.P);
                yield return c.Point("điểm cắt thứ hai", c.R.P, null, null);
                if (c.R.None) yield break;
                var p2 = Z3(c.R.P);
                var d0 = dims[0];
                // The current build, with its existing cuts, is used so that the chosen line is
                // one actually drawn. The line nearest the first picked point is taken.
                var gaps = DimGen.Build(d0, c.Doc, out _);   // DIM dựng hiện hành → đúng thành phần
                var line = gaps == null ? null
                    : gaps.Ents.OfType<Line>().OrderBy(l => Seg.Line(l.StartPoint.X, l.StartPoint.Y,
                        l.EndPoint.X, l.EndPoint.Y).Dist(p1.X, p1.Y)).FirstOrDefault();
                if (line == null) { c.Note("Không có đường DIM để cắt"); yield break; }
                var s = Seg.Line(line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y);
                // Each picked point is mapped to the point of s at the parameter Seg.Param returns
                // for it. Both gap ends are therefore tied to the chosen line.
                Func<XYZ, XYZ> Proj = p =>
                {
                    double u = s.Param(p.X, p.Y); var q = s.At(u);
                    return new XYZ(q.X, q.Y, 0);
                };
                var gap = new[] { Proj(p1), Proj(p2) };
                int comp = ComponentOf(d0, line);      // tính trên trạng thái DIM hiện hành
                c.Ed.EditProps(new Dimension[] { d0 }, e =>
                {
                    var d = (Dimension)e;
                    // Passing true lets BreakDataOf supply a BreakData even when none exists yet;
                    // the false calls elsewhere are null-checked. Existing references are kept and
                    // the new type-2 gap is appended.
                    var bd = DimGen.BreakDataOf(d, true);   // ghi BreakData.PointRefs (tab Cắt)
                    var refs = bd.PointRefs.ToList();
                    refs.Add(new BreakData.BreakPointRef
                    {
                        BreakType = 2, ComponentIndex = comp, Point1 = gap[0], Point2 = gap[1]
                    });
                    bd.PointRefs = refs;
                    DimGen.Rebuild(d);
                }, "DIMBREAK");
                c.Note("DIMBREAK: đã cắt một khe");
                break;
            default:                                    // "A": khe theo mỗi đối tượng cắt qua DIM
                int nd = 0, objs = 0;
                c.Ed.EditProps(dims, e =>
                {
                    var d = (Dimension)e;
                    // DimBox returns null when the dimension has no block or the block has no
                    // lines. That dimension is then skipped and not counted.
                    var box = DimBox(d);
                    if (box == null) return;
                    // mọi đối tượng trong khung bao phần vẽ của DIM
                    var crossed = CrossingObjects(c.Doc, d, c.InBox(box[0], box[1], box[2], box[3], true));
                    // Candidates are the entities InBox returns for the dimension's drawn extent.
                    // Only those that really cross the uncut lines are kept.
                    var bd = DimGen.BreakDataOf(d, true);   // ghi BreakData.PointRefs (tab Cắt)
                    // Previous type-0 references are dropped and every other type, such as manual
                    // two-point gaps, is kept. Running "A" again therefore replaces the automatic
                    // breaks instead of duplicating them.
                    var refs = bd.PointRefs.Where(p => p.BreakType != 0).ToList();
                    foreach (var o in crossed)          // type-0: object BreakPoint reference (persistent)
                    {
                        refs.Add(new BreakData.BreakPointRef
                        {
                            BreakType = 0,
                            ComponentIndex = -1,
                            Path = new List<Entity> { o }
                        });
                        // The BreakData is registered as a reactor on each crossing object. The
                        // Contains check keeps it from being added twice on reruns.
                        if (!o.Reactors.Contains(bd)) o.AddReactor(bd);
                    }
                    bd.PointRefs = refs;
                    DimGen.SetBreaks(d, null);          // bỏ khe cắt của tab Dựng
                    DimGen.Rebuild(d);
                    // Only dimensions that got at least one crossing object are counted in the
                    // final note.
                    if (crossed.Count > 0) { nd++; objs += crossed.Count; }
                }, "DIMBREAK");
                c.Note("DIMBREAK: " + nd + " DIM bị cắt theo " + objs + " đối tượng cắt qua");
                break;
        }
    }

    // khung bao các LINE trong khối vẽ của DIM → { minX, minY, maxX, maxY }
    static double[] DimBox(Dimension d)
    {
        var blk = d.Block; if (blk == null) return null;
        // With no lines, x0 stays at MaxValue and x1 at MinValue, so the check at the end yields
        // null.
        double x0 = double.MaxValue, y0 = double.MaxValue;
        double x1 = double.MinValue, y1 = double.MinValue;
        foreach (var l in blk.Entities.OfType<Line>())
            foreach (var p in new[] { l.StartPoint, l.EndPoint })
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
            }
        return x0 <= x1 ? new[] { x0, y0, x1, y1 } : null;
    }

    /// <summary>
    /// Each Reg call passes a command name, a Vietnamese title, a space-separated string of command
    /// names, and the iterator that runs it.
    /// </summary>
    static void RegUtil9()
    {
        // ----------------- sửa mô hình -----------------
        Reg("BLEND", "NỐI CONG HAI ĐƯỜNG", "BLEND", BlendCmd);
        Reg("SPLINEDIT", "SỬA SPLINE", "SPE SPLINEDIT", SplineEditCmd);
        Reg("MLEADERSTYLE", "KIỂU GHI CHÚ MLEADER", "MLS MLEADERSTYLE", MLeaderStyleCmd);
        Reg("MLEADEREDIT", "SỬA ĐƯỜNG DẪN MLEADER", "MLE MLEADEREDIT", MLeaderEditCmd);
        Reg("MLEADERALIGN", "XẾP THẲNG MLEADER", "MLA MLEADERALIGN", MLeaderAlignCmd);
        Reg("GRADIENT", "HATCH DẢI MÀU", "GD GRADIENT", GradientCmd);
        Reg("LAYWALK", "DUYỆT LỚP", "LAYWALK", LayWalkCmd);
        Reg("ATTDISP", "HIỆN THUỘC TÍNH", "ATTDISP", AttDispCmd);
        Reg("TEXTALIGN", "XẾP THẲNG CHỮ", "TA TEXTALIGN", TextAlignCmd);
        Reg("CENTERLINE", "ĐƯỜNG TÂM", "CL CENTERLINE", CenterLineCmd);
        Reg("TOLERANCE", "DUNG SAI HÌNH HỌC", "TOL TOLERANCE", ToleranceCmd);
        Reg("XBIND", "GẮN ĐỐI TƯỢNG CỦA XREF", "XB XBIND -XBIND", XBindCmd);
        Reg("SHEETINDEX", "DANH MỤC TẬP BẢN VẼ", "SHEETINDEX DMTAP", SheetIndexCmd);
        Reg("-SHEETSET", "TẬP BẢN VẼ (DÒNG LỆNH)", "-SHEETSET -SSM -TAPBV", SheetSetCmd);
        Reg("CANNOSCALE", "TỈ LỆ CHÚ THÍCH HIỆN HÀNH", "CANNOSCALE TLCT", CannoScaleCmd);
        Reg("ANNOALLVISIBLE", "HIỆN MỌI CHÚ THÍCH", "ANNOALLVISIBLE", AnnoAllVisibleCmd);
        Reg("ANNOAUTOSCALE", "TỰ THÊM TỈ LỆ CHÚ THÍCH", "ANNOAUTOSCALE", AnnoAutoScaleCmd);
    }

    // ==================================================================
    // BLEND — nối cong hai đường hở bằng một SPLINE giữa hai đầu được
    // chọn — nối TRƠN (bậc 5) hoặc TIẾP TUYẾN (bậc 3).
    // ==================================================================

    // đầu của đường hở gần (px,py) → điểm P và tiếp tuyến T hướng ra ngoài
    static bool EndOf(Entity e, double px, double py, out XY P, out XY T)
    {
        // The outputs are zeroed first because the early false returns must still assign them.
        P = T = new XY(0, 0);
        if (e is Spline s)
        {
            // The spline is sampled into a flat x,y array. At least two points (four numbers) are
            // needed to form an end tangent.
            var pts = SplineEval.Sample(s, 64);
            if (pts == null || pts.Length < 4) return false;
            int n = pts.Length / 2;
            var a = new XY(pts[0], pts[1]); var b = new XY(pts[2 * n - 2], pts[2 * n - 1]);
            // The endpoint nearer (px,py) is chosen by squared distance, and a tie goes to the
            // start.
            bool first = (a.X - px) * (a.X - px) + (a.Y - py) * (a.Y - py) <=
                         (b.X - px) * (b.X - px) + (b.Y - py) * (b.Y - py);
            P = first ? a : b;
            // The tangent runs from the neighbouring sample to the end sample, so it points
            // outward. Example: samples (0,0),(1,0) at the start give T = (-1,0).
            T = first ? Nrm(new XY(pts[0] - pts[2], pts[1] - pts[3]))      // tiếp tuyến, hướng ra ngoài
                      : Nrm(new XY(pts[2 * n - 2] - pts[2 * n - 4], pts[2 * n - 1] - pts[2 * n - 3]));
            return true;
        }
        // Other entities are split into segments. Closed curves are rejected. At the start the
        // segment direction is negated so the tangent points outward; at the end it is used as is.
        var segs = Curves.Of(e, out bool closed);
        if (segs == null || closed) return false;
        var f = segs[0]; var l = segs[segs.Count - 1];
        double d0 = (f.X0 - px) * (f.X0 - px) + (f.Y0 - py) * (f.Y0 - py);
        double d1 = (l.X1 - px) * (l.X1 - px) + (l.Y1 - py) * (l.Y1 - py);
        if (d0 <= d1) { P = new XY(f.X0, f.Y0); var d = f.Dir(0); T = new XY(-d.X, -d.Y); }
        else { P = new XY(l.X1, l.Y1); T = l.Dir(1); }
        return true;
    }

    static XY Nrm(XY v)
    {
        double L = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        return L > 1e-12 ? new XY(v.X / L, v.Y / L) : new XY(1, 0);
    }

    // Spline nối từ P0 (rời theo T0) đến P1 (đến theo T1).
    public static Spline BlendSpline(XY P0, XY T0, XY P1, XY T1, bool smooth)
    {
        // d, the chord length, scales the tangent arms and is the knot span of the cubic branch.
        double dx = P1.X - P0.X, dy = P1.Y - P0.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        var sp = new Spline { Flags = SplineFlags.Planar, KnotParametrization = KnotParametrization.Custom,
                              Normal = XYZ.AxisZ };
        Func<XY, XYZ> Z = p => new XYZ(p.X, p.Y, 0);
        // Four control points with arms of d/3 and clamped knots 0..d. Example: P0 (0,0), P1
        // (9,0), T0 = T1 = (1,0) give (0,0),(3,0),(6,0),(9,0). When P0 and P1 coincide, d is 0 and
        // every arm and knot collapses to zero.
        if (!smooth)                                // tiếp tuyến — bậc 3, cánh tay d/3
        {
            sp.Degree = 3;
            foreach (var p in new[] { P0, new XY(P0.X + T0.X * d / 3, P0.Y + T0.Y * d / 3),
                new XY(P1.X - T1.X * d / 3, P1.Y - T1.Y * d / 3), P1 })
                sp.ControlPoints.Add(Z(p));
            foreach (var k in new[] { 0, 0, 0, 0, d, d, d, d }) sp.Knots.Add(k);
        }
        else                                        // trơn — bậc 5
        {
            // Six control points with clamped knots 0..1. The inner arms a1 and a2 depend on d, on
            // the chord projected onto each tangent, and on the tangents' dot product. Example: P0
            // (0,0), P1 (10,0), T0 = T1 = (1,0) give a1 = a2 = (20+30-10)/10 = 4 and evenly spaced
            // points 0,2,4,6,8,10.
            sp.Degree = 5;
            double TT = T0.X * T1.X + T0.Y * T1.Y;
            double s0 = dx * T0.X + dy * T0.Y;
            double s1 = dx * T1.X + dy * T1.Y;
            double a1 = (2 * d + 3 * s0 - d * TT) / 10;     // theo P0
            double a2 = (2 * d + 3 * s1 - d * TT) / 10;     // theo P1
            foreach (var p in new[] { P0, new XY(P0.X + T0.X * d / 5, P0.Y + T0.Y * d / 5),
                new XY(P0.X + T0.X * a1, P0.Y + T0.Y * a1),
                new XY(P1.X - T1.X * a2, P1.Y - T1.Y * a2),
                new XY(P1.X - T1.X * d / 5, P1.Y - T1.Y * d / 5), P1 })
                sp.ControlPoints.Add(Z(p));
            foreach (var k in new double[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1 }) sp.Knots.Add(k);
        }
        return sp;
    }

    static IEnumerable<Ask> BlendCmd(ScriptCtx c)
    {
        // The continuity mode is kept in c.Mem between runs and defaults to tangent (0).
        bool smooth = c.Mem("smooth", 0) != 0;
        // The first pick repeats after each "CON" answer and leaves the loop once a curve is
        // picked.
        while (true)                                // vòng CON về chính lệnh BLEND
        {
            yield return c.Pick("chọn đường thứ nhất (gần đầu cần nối) hoặc [CON liên tục: "
                + (smooth ? "Trơn" : "Tiếp tuyến") + "]",
                e => EndOf(e, 0, 0, out _, out _) ? null : "chọn đường hở (LINE, ARC, đa tuyến, SPLINE)", "CON");
            if (c.R.None) yield break;
            if (!c.R.Is("CON")) break;
            yield return c.Key("liên tục [T tiếp tuyến / S trơn]", "T S", smooth ? "S" : "T");
            // Cancelling the key prompt keeps the previous mode unchanged.
            if (!c.R.None) { smooth = c.R.Is("S"); c.SetMem("smooth", smooth ? 1 : 0); }
        }
        var e1 = c.R.Ent; double x1 = c.R.X, y1 = c.R.Y;   // capture TRƯỚC pick 2 (Select dùng chung R)
        yield return c.Pick("chọn đường thứ hai (gần đầu cần nối)",
            e => (e == e1 || !EndOf(e, 0, 0, out _, out _)) ? "chọn đường hở khác" : null);
        if (c.R.None || c.R.Ent == null) yield break;
        // Each end is now chosen from the actual pick positions. The return values are ignored
        // because both filters already accepted these entities.
        EndOf(e1, x1, y1, out XY A0, out XY A1);
        EndOf(c.R.Ent, c.R.X, c.R.Y, out XY B0, out XY B1);
        // đoạn nối rời A0 theo A1 (ra ngoài M1), đi vào B0 theo -B1 (vào trong M2)
        var sp = BlendSpline(A0, A1, B0, new XY(-B1.X, -B1.Y), smooth);
        c.Ed.ApplyCurrent(sp);                       // layer + kiểu hiện hành
        c.Ed.AddEntities(new List<Entity> { sp }, "BLEND");
        c.Note("BLEND: SPLINE bậc " + sp.Degree + " (" + (smooth ? "trơn" : "tiếp tuyến") + ")");
    }
}
