/*
 * Registers the modify group of script commands and implements the BREAK, BREAKATPOINT, JOIN and
 * ALIGN edits. Each command is an iterator that yields a prompt (Ask), reads the answer from c.R
 * after each yield, and stops when the answer is None. BREAK and BREAKATPOINT turn the entity into
 * a segment chain with Curves.Of, map the picked points to positions on that chain with
 * Curves.NearestParam, and then either reshape the entity in place or replace it through
 * CadEditor. JOIN first tries to merge collinear lines or concentric arcs, then falls back to
 * linking touching open curves end to end into one LwPolyline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Lệnh hiệu chỉnh (Modify) qua kịch bản: cắt rời, cắt tại điểm, nối.
/// </summary>
public static partial class ScriptCmds
{
    /// <summary>Đăng ký nhóm lệnh hiệu chỉnh.</summary>
    private static void RegModify()
    {
        // ---- Nhóm hiệu chỉnh (Modify) ----
        Reg("BREAK", "CẮT RỜI", "BR CATROI", Break);
        Reg("BREAKATPOINT", "CẮT TẠI ĐIỂM", "BRP CATDIEM", BreakAtPoint);
        Reg("JOIN", "NỐI", "J NOI", Join);
        Reg("CHAMFER", "VÁT GÓC", "CHA VATGOC", Chamfer);
        Reg("LENGTHEN", "ĐỔI CHIỀU DÀI", "LEN DOIDAI", CmdLengthen);
        Reg("ALIGN", "CĂN CHỈNH", "AL CANCHINH", Align);
        Reg("PEDIT", "SỬA ĐA TUYẾN", "PE SUADATUYEN", PEdit);
        Reg("SELECTSIMILAR", "CHỌN TƯƠNG TỰ", "SELSIM CHONTUONGTU", SelectSimilar);

        Reg("ADDSELECTED", "THÊM ĐỐI TƯỢNG CÙNG LOẠI", "ADDSELECTED ADDSEL", AddSelectedCmd);
        Reg("COUNTSEL", "ĐẾM ĐỐI TƯỢNG CHỌN", "COUNTSEL DEMCHON", CountSelCmd);

        // The first ClipImpl flag is the only difference between COPYCLIP and CUTCLIP, and the
        // second is the only difference between COPYCLIP and COPYBASE.
        Reg("COPYCLIP", "CHÉP VÀO BỘ NHỚ TẠM", "CCLIP",
            (ScriptCtx c) => ClipImpl(c, false, false));
        Reg("CUTCLIP", "CẮT VÀO BỘ NHỚ TẠM", "XCLIP",
            (ScriptCtx c) => ClipImpl(c, true, false));
        Reg("COPYBASE", "CHÉP KÈM ĐIỂM GỐC", "CBASE",
            (ScriptCtx c) => ClipImpl(c, false, true));
        Reg("PASTECLIP", "DÁN", "PCLIP DAN",
            (ScriptCtx c) => PasteImpl(c, false));
        Reg("PASTEORIG", "DÁN TẠI CHỖ CŨ", "PORIG DANTAICHO",
            (ScriptCtx c) => PasteImpl(c, true));

        Reg("BLOCK", "TẠO BLOCK", "B TAOBLOCK BMAKE", BlockCmd);
        // INSERT and -INSERT share InsertCore and differ only in the boolean argument.
        Reg("INSERT", "CHÈN BLOCK", "I CHENBLOCK DDINSERT", c => InsertCore(c, true));
        Reg("-INSERT", "CHÈN BLOCK (DÒNG LỆNH)", "-INSERT -I", c => InsertCore(c, false));
    }

    // ============ Hiệu chỉnh hình học (BREAK / BREAKATPOINT / JOIN) ============
    // Mọi đường quy về chuỗi đoạn (Curves.Of) rồi tham số hoá theo vị trí trên chuỗi.

    /// <summary>Đảo chiều một đoạn (cung: đổi góc đầu và đảo chiều quét).</summary>
    private static Seg Rev(Seg s) => s.IsArc
        ? new Seg { IsArc = true, Cx = s.Cx, Cy = s.Cy, R = s.R, A0 = s.A0 + s.Sw,
            Sw = -s.Sw, X0 = s.X1, Y0 = s.Y1, X1 = s.X0, Y1 = s.Y0 }
        : Seg.Line(s.X1, s.Y1, s.X0, s.Y0);

    /// <summary>
    /// Reverses every segment and also the list order, so the same path is traced backwards and its
    /// end becomes its start; JOIN uses this when a piece touches the chain with its wrong end.
    /// </summary>
    private static List<Seg> RevAll(IList<Seg> l)
    {
        var c = l.Select(Rev).ToList();
        c.Reverse();
        return c;
    }

    /// <summary>
    /// A per-axis box test, not a Euclidean distance; a tolerance of 1e-9 turns it into a
    /// coincidence check.
    /// </summary>
    private static bool Near(double x0, double y0, double x1, double y1, double tol = JoinTol)
        => Math.Abs(x1 - x0) <= tol && Math.Abs(y1 - y0) <= tol;

    /// <summary>ALIGN: điểm nguồn 1 về điểm đích 1; có cặp điểm thứ hai thì xoay theo hướng hai cặp, và co giãn theo
    /// tỉ số hai khoảng khi chọn Yes. Enter ở cặp thứ hai chỉ dời.</summary>
    private static IEnumerable<Ask> Align(ScriptCtx c)
    {
        yield return c.Select(L("chọn đối tượng cần căn chỉnh rồi Enter", "Select objects"));
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        var es = c.R.Sel.ToList();
        yield return c.Point(L("điểm nguồn thứ nhất", "Specify first source point"));
        if (c.R.None) yield break;
        var s1 = c.R.P;
        yield return c.Point(L("điểm đích thứ nhất", "Specify first destination point"), s1);
        if (c.R.None) yield break;
        var d1 = c.R.P;
        yield return c.Point(L("điểm nguồn thứ hai (Enter = chỉ dời)", "Specify second source point"));
        // Enter at the second source point gives a pure move by d1 − s1, with no rotation or
        // scaling.
        if (c.R.None) { c.Note(c.Xform(es, Xf2.Move(d1.X - s1.X, d1.Y - s1.Y), "ALIGN")); yield break; }
        var s2 = c.R.P;
        yield return c.Point(L("điểm đích thứ hai", "Specify second destination point"), d1);
        if (c.R.None) yield break;
        var d2 = c.R.P;
        double ls = Math.Sqrt((s2.X - s1.X) * (s2.X - s1.X) + (s2.Y - s1.Y) * (s2.Y - s1.Y)), ld = Math.Sqrt((d2.X - d1.X) * (d2.X - d1.X) + (d2.Y - d1.Y) * (d2.Y - d1.Y));
        // A zero source span leaves the direction undefined and would make ld / ls divide by zero.
        if (ls < 1e-9) { c.Note(L("Hai điểm nguồn trùng nhau", "Source points coincide")); yield break; }
        yield return c.Key(L("co giãn đối tượng theo điểm căn chỉnh? [Y có / N không]", "Scale objects based on alignment points? [Yes/No]"), "Y N C K", "N");
        // Example: s1 (0,0), s2 (10,0), d1 (5,5), d2 (5,25) gives ls = 10 and ld = 20, so with Yes
        // k = 2 and a = π/2 − 0 = 90°; with No, or a zero destination span, k stays 1.
        double k = (c.R.Is("Y") || c.R.Is("C")) && ld > 1e-9 ? ld / ls : 1;
        double a = Math.Atan2(d2.Y - d1.Y, d2.X - d1.X) - Math.Atan2(s2.Y - s1.Y, s2.X - s1.X);
        // The transform carries s1 as its base point, the rotation angle a, the scale k and the
        // offset d1 − s1.
        var t = new Xf2 { Cos = Math.Cos(a), Sin = Math.Sin(a), Ang = a, K = k, Bx = s1.X, By = s1.Y, Dx = d1.X - s1.X, Dy = d1.Y - s1.Y };
        c.Note(c.Xform(es, t, "ALIGN"));
    }

    private static IEnumerable<Ask> Break(ScriptCtx c)
    {
        yield return c.Pick(L("chọn đối tượng (điểm bấm = điểm cắt thứ nhất)", "Select object"),
            CurveFilter, null, null);
        if (c.R.None || c.R.Ent is null) yield break;
        var e = c.R.Ent;
        // By default the pick point doubles as the first break point, so two clicks are enough.
        var p1 = c.R.P;                      // mặc định: 2 điểm bấm là 2 điểm cắt
        yield return c.Point(L("điểm cắt thứ hai hoặc [F = chọn lại điểm thứ nhất / @ = cắt tại điểm đã bấm]",
            "Specify second break point or [First point]"), null, L("F @", "FIRST @"), null);
        if (c.R.None) yield break;
        if (c.R.Is("F") || c.R.Is("FIRST"))
        {
            yield return c.Point(L("điểm cắt thứ nhất", "Specify first break point"), null, null, null);
            if (c.R.None) yield break;
            p1 = c.R.P;
            yield return c.Point(L("điểm cắt thứ hai (@ = cắt tại điểm thứ nhất)", "Specify second break point"), null, "@", null);
            if (c.R.None) yield break;
        }
        // "@" reuses the first point, which makes DoBreak split the object at one point instead of
        // removing a span.
        var p2 = c.R.Is("@") ? p1 : c.R.P;
        var mB = DoBreak(c.Ed, e, p1, p2);
        // DoBreak returns null on success, so in English a successful break prints nothing and
        // only error text is shown.
        if (mB != null || !Lang.En) c.Note(mB ?? (Near(p1.X, p1.Y, p2.X, p2.Y, 1e-9)
            ? "Đã cắt tại điểm thành hai đối tượng"
            : "Đã cắt rời"));
    }

    private static IEnumerable<Ask> BreakAtPoint(ScriptCtx c)
    {
        yield return c.Pick(L("chọn đối tượng", "Select object"), CurveFilter, null, null);
        if (c.R.None || c.R.Ent is null) yield break;
        var e = c.R.Ent;
        yield return c.Point(L("điểm cắt", "Specify break point"), null, null, null);
        if (c.R.None) yield break;
        // Passing the same point twice makes DoBreak split the object without removing anything.
        var mP = DoBreak(c.Ed, e, c.R.P, c.R.P);
        if (mP != null || !Lang.En) c.Note(mP ?? "Đã cắt tại điểm");
    }

    internal static string? DoBreak(CadEditor ed, Entity e, XY p1, XY p2)
    {
        var segs = Curves.Of(e, out var wasArc);
        if (segs is null) return "Chưa cắt được " + e.ObjectName;
        int n = segs.Count;
        // Parameters run from 0 at the chain start to n at its end, where n is the segment count.
        double t1 = Curves.NearestParam(segs, p1.X, p1.Y, out _),
               t2 = Curves.NearestParam(segs, p2.X, p2.Y, out _);
        // The points count as one break point when they coincide or when they project to the same
        // parameter.
        bool same = Near(p1.X, p1.Y, p2.X, p2.Y, 1e-9) || Math.Abs(t1 - t2) < 1e-12;
        List<Seg>? a = null, b = null;
        if (wasArc)
        {
            // đường kín: hai điểm bỏ phần giữa, một điểm mở vòng tại đó
            if (same)
            {
                if (e is Circle && e is not Arc) return
                    "Không cắt đường tròn tại một điểm (cung không thể đủ 360°) — chọn hai điểm";
                // On a closed chain one point keeps the whole loop, taken from t1 to t1 + n, so it
                // is reopened at that point.
                a = Curves.Piece(segs, t1, t1 + n);
            }
            else a = Curves.Piece(segs, t2, t1 <= t2 ? t1 + n : t1);
        }
        else
        {
            // Ordering the parameters makes t1..t2 the span to remove on an open chain.
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (same)
            {
                // Splitting at either end would leave one piece empty.
                if (t1 <= 1e-9 || t1 >= n - 1e-9) return
                    "Điểm cắt trùng đầu đường — không có gì để tách";
                a = Curves.Piece(segs, 0, t1);
                b = Curves.Piece(segs, t1, n);
            }
            else
            {
                // An open chain keeps the lead-in up to t1 and the tail from t2; a break point at
                // an end leaves that side null.
                if (t1 > 1e-9) a = Curves.Piece(segs, 0, t1);
                if (t2 < n - 1e-9) b = Curves.Piece(segs, t2, n);
            }
        }
        // Pieces shorter than 1e-9 are dropped, so a break covering the whole curve leaves
        // nothing.
        if (a is not null && Length(a) < 1e-9) a = null;
        if (b is not null && Length(b) < 1e-9) b = null;
        // Removing everything deletes the entity and still counts as success (null).
        if (a is null && b is null) { ed.Delete(new[] { e }); return null; }       // không còn phần nào → xoá

        // Moves the only surviving piece into a, so the code below always has a piece for the
        // original entity.
        if (a is null) { a = b; b = null; }
        // Circles (Arc is excluded because it derives from Circle) and closed chains that are not
        // LwPolyline get a new entity from DraftOps.Build; everything else is edited in place.
        if (e is Circle && e is not Arc || wasArc && e is not LwPolyline)
        {
            // đường tròn / đường kín không phải đa tuyến: dựng đối tượng mới, xoá đối tượng cũ
            var child = DraftOps.Build(e, a);
            ed.Delete(new[] { e });
            ed.AddEntities(new() { child }, "Cắt rời (BREAK)");
        }
        else
        {
            // đường thẳng, cung, đa tuyến: sửa hình ngay trên đối tượng cũ
            bool ok = true;
            var segsA = a;
            // SetGeom reports through ok whether the new shape could be applied, and a failure
            // returns a message.
            ed.EditProps(new[] { e }, x => ok = DraftOps.SetGeom(x, segsA),
                "Cắt rời (BREAK)");
            if (!ok) return "Không dựng lại được hình sau khi cắt";
        }
        // On an open break the second piece becomes a new entity built with e as its template.
        if (b is not null)
            ed.AddEntities(new() { DraftOps.Build(e, b) }, "Cắt rời (BREAK) — phần tách");
        return null;
    }

    private static IEnumerable<Ask> Join(ScriptCtx c)
    {
        yield return c.Select(L("chọn các đối tượng cần nối (đối tượng chọn đầu = nguồn) rồi Enter", "Select source object or multiple objects to join at once"));
        if (c.R.None || c.R.Sel is null) yield break;
        // Passing a null source makes JoinEnts use the first usable selected entity.
        c.Note(JoinEnts(c.Ed, c.R.Sel, null));
    }

    /// <summary>JOIN: nối các đối tượng chạm đầu với đối tượng nguồn thành MỘT đa tuyến.
    /// Toàn đường thẳng cùng phương → một đường thẳng; toàn cung cùng tâm cùng bán kính
    /// → một cung hoặc đường tròn.</summary>
    internal static string? JoinEnts(CadEditor ed, List<Entity> sel, Entity? source)
    {
        // Distinct drops duplicate picks, and entities that Curves.Of cannot turn into segments
        // are filtered out before counting.
        var all = sel.Distinct().Select(e =>
        {
            var s = Curves.Of(e, out var a);
            return new { E = e, S = s, Closed = a };
        }).Where(x => x.S is not null).ToList();
        // không bắt buộc chỉ định nguồn: mặc định là đối tượng chọn đầu tiên
        if (source is null && all.Count > 0) source = all[0].E;
        if (all.Count < 2) return "Cần ít nhất hai đối tượng (đường, cung, đa tuyến hở)";
        if (all.All(x => x.E is Line))
        {
            var ln = (Line)source;
            double ux = ln.EndPoint.X - ln.StartPoint.X, uy = ln.EndPoint.Y - ln.StartPoint.Y;
            double m = Math.Sqrt(ux * ux + uy * uy);
            // A zero-length source line has no direction, so the collinear shortcut is skipped.
            if (m > 1e-12)
            {
                ux /= m; uy /= m;
                bool ok = true;
                double tmin = double.MaxValue, tmax = double.MinValue;
                foreach (var x in all)
                {
                    var l = (Line)x.E;
                    foreach (var pt in new[] { l.StartPoint, l.EndPoint })
                    {
                        double px = pt.X - ln.StartPoint.X, py = pt.Y - ln.StartPoint.Y;
                        // The cross product with the unit direction gives each endpoint's
                        // perpendicular distance; one point beyond JoinTol cancels the merge.
                        if (Math.Abs(px * uy - py * ux) > JoinTol) ok = false;
                        double t = px * ux + py * uy;
                        // The projections give the extent; source (0,0)-(10,0) with another line
                        // (12,0)-(20,0) gives t values 0, 10, 12 and 20, so the result runs 0..20
                        // and the gap is bridged.
                        tmin = Math.Min(tmin, t); tmax = Math.Max(tmax, t);
                    }
                }
                if (ok)
                {
                    var s0 = ln.StartPoint;
                    ed.EditProps(new[] { source }, x =>
                    {
                        var l = (Line)x;
                        l.StartPoint = new XYZ(s0.X + ux * tmin, s0.Y + uy * tmin, s0.Z);
                        l.EndPoint = new XYZ(s0.X + ux * tmax, s0.Y + uy * tmax, s0.Z);
                    }, "Nối (JOIN)");
                    // The source is stretched and kept, so its identity and properties survive,
                    // and the other lines are deleted.
                    ed.Delete(all.Where(x => x.E != source).Select(x => x.E).ToList());
                    return $"Đã nối {all.Count} đường thẳng hàng thành 1 đường dài {F(tmax - tmin)}";
                }
            }
        }
        if (all.All(x => x.E is Arc))
        {
            // thuần cung cùng tâm cùng bán kính: nối lại thành 1 cung (liền khoảng)
            var s0 = all.First(x => x.E == source).S![0];
            // Arcs merge only when all centres and radii match the source within JoinTol.
            if (all.All(x => Near(x.S![0].Cx, x.S[0].Cy, s0.Cx, s0.Cy, JoinTol)
                             && Math.Abs(x.S[0].R - s0.R) <= JoinTol))
            {
                var spans = all
                    .Select(x => {
                        var g = x.S![0];
                        // Each arc becomes a counter-clockwise span starting in [0, 2π); A0 = 1
                        // with Sw = −0.5 gives [0.5, 1.0].
                        double s = g.Sw >= 0 ? g.A0 : g.A0 + g.Sw;
                        s %= 2 * Math.PI; if (s < 0) s += 2 * Math.PI;
                        return new[] { s, s + Math.Abs(g.Sw) };
                    })
                    .OrderBy(v => v[0]).ToList();
                var merged = new List<double[]>();
                // Spans are sorted by start, so overlapping or touching spans fold into the
                // previous one in a single pass.
                foreach (var v in spans)
                    if (merged.Count > 0 && v[0] <= merged[^1][1] + 1e-9)
                        merged[^1][1] = Math.Max(merged[^1][1], v[1]);
                    else
                        merged.Add(new[] { v[0], v[1] });
                // A last span that runs past 2π into the first span is folded into the first one,
                // so the wrap at 0 is not counted as a gap.
                if (merged.Count > 1 && merged[^1][1] >= merged[0][0] + 2 * Math.PI - 1e-9)
                {
                    merged[0][0] = merged[^1][0] - 2 * Math.PI;
                    merged[0][1] = Math.Max(merged[0][1], merged[^1][1] - 2 * Math.PI);
                    merged.RemoveAt(merged.Count - 1);
                }
                // tìm khe hở lớn nhất giữa các khoảng đã gộp
                double st = 0, bestGap = -1;
                // The resulting arc is the complement of the largest gap, so smaller gaps between
                // the arcs get filled.
                for (int gi = 0; gi < merged.Count; gi++)
                {
                    double gs = merged[gi][1], gn = gi + 1 < merged.Count
                        ? merged[gi + 1][0] : merged[0][0] + 2 * Math.PI;
                    if (gn - gs > bestGap) { bestGap = gn - gs; st = gs; }
                }
                var others = all.Where(x => x.E != source).Select(x => x.E).ToList();
                if (bestGap <= 1e-9)     // không còn khe → cả vòng tròn
                {
                    var c = new Circle { Center = new XYZ(s0.Cx, s0.Cy, 0), Radius = s0.R };
                    DraftOps.CopyProps(source, c);
                    ed.Delete(all.Select(x => x.E).ToList());
                    ed.AddEntities(new() { c }, "Nối (JOIN)");
                    return $"Đã nối {all.Count} cung thành đường tròn R{F(s0.R)}";
                }
                // With merged [0,1] and [2,3] the largest gap is 3..2π, so st becomes 2π and en
                // becomes 3 + 2π: the arc covers 0..3, including the gap 1..2.
                double en = st + 2 * Math.PI;            // cung có thể vắt qua 0 (end>2π)
                st += bestGap;                           // cung bắt đầu ở cuối khe hở
                bool ok = true;
                ed.EditProps(new[] { source }, x => ok = DraftOps.SetGeom(x, new() { Seg.Arc(s0.Cx, s0.Cy, s0.R, st, en - st) }),
                    "Nối (JOIN)");
                if (!ok) return "Không dựng lại được cung";
                ed.Delete(others);
                return $"Đã nối {all.Count} cung thành 1 cung (góc ở tâm {F((en - st) * 180.0 / Math.PI)}°)";
            }
        }
        // General case: grow a chain of segments outward from the source, in the source's drawing
        // direction.
        var src = all.FirstOrDefault(x => ReferenceEquals(x.E, source));
        if (src is null || src.Closed) return "Đối tượng nguồn phải là đường hở";
        var chain = new List<Seg>(src.S!);           // chuỗi tham chiếu theo hướng vẽ
        var group = new List<Entity> { src.E };
        var rest = all.Where(x => !ReferenceEquals(x.E, source)).ToList();
        bool grown = true;
        // Passes repeat until one adds nothing, so a piece that touches only a later addition
        // still joins on a later pass.
        while (grown && rest.Count > 0)
        {
            grown = false;
            foreach (var x in rest.ToList())
            {
                var h = chain[0];                    // đầu hiện tại
                var t = chain[^1];                   // cuối hiện tại
                var xs = x.S!;
                var f0 = xs[0];                      // đầu đối tượng này
                var f1 = xs[^1];                     // cuối đối tượng này
                // The four cases append forward, append reversed, prepend forward and prepend
                // reversed; the first match wins and a piece touching neither end is skipped.
                if (Near(t.X1, t.Y1, f0.X0, f0.Y0))
                    chain.AddRange(xs);
                else if (Near(t.X1, t.Y1, f1.X1, f1.Y1))
                    chain.AddRange(RevAll(xs));
                else if (Near(h.X0, h.Y0, f1.X1, f1.Y1))
                    chain.InsertRange(0, xs);
                else if (Near(h.X0, h.Y0, f0.X0, f0.Y0))
                    chain.InsertRange(0, RevAll(xs));
                else continue;
                group.Add(x.E);
                rest.Remove(x);
                grown = true;
            }
        }
        if (group.Count < 2) return $"Không có đối tượng nào chạm đầu với đối tượng nguồn (dung sai {F(JoinTol)})";
        var first = chain[0]; var lastSeg = chain[^1];
        // chuỗi kín: đầu trùng cuối
        bool closed = chain.Count >= 2 && Near(first.X0, first.Y0, lastSeg.X1, lastSeg.Y1);
        // A source that is already an LwPolyline is rebuilt in place and keeps its identity; any
        // other source is replaced by a new polyline that copies its properties.
        if (source is LwPolyline)
        {
            // nguồn đã là đa tuyến: dựng lại hình ngay trên nó, xoá các đối tượng còn lại
            bool ok = true;
            ed.EditProps(new[] { source }, x => ok = DraftOps.SetGeom(x, chain, closed),
                "Nối (JOIN)");
            if (!ok) return "Không dựng lại được đa tuyến";
            ed.Delete(group.Where(x => x != source).ToList());
        }
        else
        {
            // nguồn khác: tạo đa tuyến MỚI mang thuộc tính của nguồn, xoá cả chuỗi
            var built = new LwPolyline();
            DraftOps.CopyProps(source, built);
            DraftOps.SetGeom(built, chain, closed);
            ed.Delete(group);
            ed.AddEntities(new() { built }, "Nối (JOIN)");
        }
        // Selected objects that never touched the chain stay untouched and are only counted in the
        // message.
        int rem = all.Count - group.Count;
        return $"Đã nối {group.Count} đối tượng thành 1 đa tuyến {(closed ? "kín" : "hở")} ({chain.Count} đoạn)"
               + (rem > 0 ? $" — {rem} đối tượng không chạm, bỏ qua" : "");
    }

    // ------- vát góc (CHAMFER) -------

    /// <summary>Bộ lọc chọn cho VÁT GÓC: chỉ nhận đường thẳng (LINE).</summary>
    private static string? LineOnly(Entity e) =>
        e is Line ? null : "VÁT GÓC: chọn đường thẳng (LINE)";
}
