/*
 * Interactive drawing commands written as iterators of Ask prompts: after each yield the command
 * reads the user's reply from c.R, and a None reply ends it with no change. The commands edit
 * group membership and names, clip raster images, draw a break-line symbol, evaluate numeric
 * expressions, trim curves against a picked boundary on a clicked side, and place a jogged radius
 * dimension with live previews. Changes go through c.Ed, either as RunFn do/undo lambda pairs,
 * EditProps on selected entities, or a Begin/End bracket around deletions and additions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CSMath;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{

    // ── G003 ĐỊNH NGHĨA NHÓM (GROUP) — sửa/bớt/thêm nhóm, đổi tên ──

    private static IEnumerable<Ask> GroupEditCmd(ScriptCtx c)
    {
        // The pick validator returns null to accept an entity, or a message that rejects entities
        // belonging to no group.
        yield return c.Pick("chọn một thành viên của nhóm", e =>
            GroupOps.Containing(c.Doc, e).Count == 0 ? "không thuộc nhóm nào" : null);
        if (c.R.None || c.R.Ent is null) yield break;
        // When the entity belongs to several groups only the first one returned is edited; the
        // validator guarantees at least one.
        var g = GroupOps.Containing(c.Doc, c.R.Ent).First();
        yield return c.Key("nhóm \"" + g.Name + "\" (" + g.Entities.Count() + " thành viên) [A thêm / R bớt / REN đổi tên]",
            "A R REN", "A");
        if (c.R.None) yield break;
        var k = c.R.Key;
        switch (k)
        {
            case "REN":
                yield return c.Text("tên mới", g.Name);
                if (c.R.None) yield break;
                var nm = c.R.Text.Trim(); var on = g.Name;
                // The new name is rejected when it is blank or already a key, which also rejects
                // renaming a group to its current name.
                if (nm.Length == 0 || GroupOps.Of(c.Doc).ContainsKey(nm))
                { c.Note("Tên trống hoặc đã có nhóm \"" + nm + "\""); yield break; }
                var gs = GroupOps.Of(c.Doc);
                // The group collection is looked up by name, so both the do and undo lambdas
                // remove the entry under the old key, change Name, and add it back so the key
                // matches the name.
                c.Ed.RunFn("Đổi tên nhóm", () => { gs.Remove(on); g.Name = nm; gs.Add(g); },
                           () => { gs.Remove(nm); g.Name = on; gs.Add(g); });
                c.Note("Đã đổi tên nhóm \"" + on + "\" → \"" + nm + "\"");
                break;
            default:
                yield return c.Select(k == "A" ? "chọn đối tượng thêm vào nhóm" : "chọn đối tượng bớt khỏi nhóm");
                if (c.R.None || c.R.Sel is null) yield break;
                var mem = g.Entities.ToList();
                // Adding keeps only picked entities that are not members yet, and removing keeps
                // only current members, so no member is added twice and no outsider is removed.
                var es = k == "A" ? c.R.Sel.Where(e => !mem.Contains(e)).ToList()
                                  : c.R.Sel.Where(mem.Contains).ToList();
                if (es.Count == 0) { c.Note("Không có đối tượng thay đổi"); yield break; }
                // Because es is a subset of the current members, a count at or above the member
                // count means every member would go, which is refused.
                if (k == "R" && es.Count >= mem.Count)
                { c.Note("Không bớt hết thành viên (dùng UNGROUP)"); yield break; }
                // The undo lambda applies the opposite operation to the same list es, restoring
                // exactly the entities that changed.
                c.Ed.RunFn(k == "A" ? "Thêm vào nhóm" : "Bớt khỏi nhóm",
                    () => { foreach (var e in es) { if (k == "A") g.Add(e); else g.Remove(e); } },
                    () => { foreach (var e in es) { if (k == "A") g.Remove(e); else g.Add(e); } });
                c.Note((k == "A" ? "Đã thêm " : "Đã bớt ") + es.Count + " đối tượng — nhóm \"" +
                       g.Name + "\" còn " + g.Entities.Count() + " thành viên");
                break;
        }
    }

    // ── G007 CẮT ẢNH THEO ĐƯỜNG BAO (IMAGECLIP) — ON/OFF/D/N ──

    /// <summary>Tọa độ ảnh (cột, hàng-từ-trên) của một điểm modelspace qua ma trận đáy trên/phải.</summary>
    private static XY ImagePix(RasterImage ri, double x, double y)
    {
        // Solves P = InsertPoint + col·U + rowUp·V in the XY plane by Cramer's rule; det is zero
        // when U and V are parallel.
        XYZ u = ri.UVector, v = ri.VVector;
        double det = u.X * v.Y - u.Y * v.X;
        double dx = x - ri.InsertPoint.X, dy = y - ri.InsertPoint.Y;
        double col = (dx * v.Y - dy * v.X) / det;            // giải hệ P = O + col·u + rowUp·v
        double rowUp = (u.X * dy - u.Y * dx) / det;
        // Subtracts half a pixel and flips rows so row 0 is at the top; e.g. U=(1,0), V=(0,1),
        // insert (0,0), Size.Y=100 and point (10,20) give col 10, rowUp 20 and result (9.5, 79.5).
        return new XY(col - 0.5, ri.Size.Y - rowUp - 0.5);
    }

    private static IEnumerable<Ask> ImageClipCmd(ScriptCtx c)
    {
        // Accepts RasterImage entities other than Wipeout.
        yield return c.Pick("chọn ảnh cần cắt", e =>
            e is RasterImage && e is not Wipeout ? null : "không phải ảnh (IMAGE)");
        if (c.R.None || c.R.Ent is null) yield break;
        var ri = (RasterImage)c.R.Ent;
        yield return c.Key("cắt ảnh [ON / OFF / D xóa biên / N biên mới]", "ON OFF D N", "N");
        if (c.R.None) yield break;
        if (c.R.Key != "N")
        {
            string opt = c.R.Key;
            c.Ed.EditProps(new[] { ri }, e =>
            {
                var x = (RasterImage)e;
                if (opt == "D")
                {
                    // D discards the stored boundary as well as switching clipping off.
                    x.ClippingState = false; x.ClipBoundaryVertices = new List<XY>();
                    x.Flags &= ~ImageDisplayFlags.UseClippingBoundary;
                    return;
                }
                // ON only enables clipping when a boundary of at least two vertices is stored;
                // otherwise it behaves like OFF, and the display flag is kept in step with
                // ClippingState.
                x.ClippingState = opt == "ON" && x.ClipBoundaryVertices is { Count: >= 2 };
                if (x.ClippingState) x.Flags |= ImageDisplayFlags.UseClippingBoundary;
                else x.Flags &= ~ImageDisplayFlags.UseClippingBoundary;
            }, "IMAGECLIP");
            c.Ed.Regen();
            c.Note("IMAGECLIP " + opt);
            yield break;
        }
        yield return c.Key("kiểu biên [R chữ nhật / P đa giác]", "R P", "R");
        if (c.R.None) yield break;
        var pts = new List<XY>();
        bool rect;
        if (c.R.Is("R"))
        {
            yield return c.Point("góc thứ nhất");
            if (c.R.None) yield break;
            var p1 = c.R.P;
            yield return c.Point("góc đối diện", p1);
            if (c.R.None) yield break;
            var p2 = c.R.P;
            var a1 = ImagePix(ri, p1.X, p1.Y); var a2 = ImagePix(ri, p2.X, p2.Y);
            // A rectangle is stored as two opposite corners in pixel space, normalised to min and
            // max because the row flip can swap the picked order.
            pts.Add(new XY(Math.Min(a1.X, a2.X), Math.Min(a1.Y, a2.Y)));
            pts.Add(new XY(Math.Max(a1.X, a2.X), Math.Max(a1.Y, a2.Y)));
        }
        else
        {
            XY? last = null;
            while (true)
            {
                // From the fourth point on, an empty-string option lets Enter close the polygon;
                // any keyword reply or a None reply leaves the loop.
                yield return c.Point(pts.Count < 3 ? "điểm biên" : "điểm biên (Enter = khép)", last, null, pts.Count >= 3 ? "" : null);
                if (c.R.None || c.R.Key != null) break;
                last = c.R.P;
                pts.Add(ImagePix(ri, c.R.X, c.R.Y));
            }
            if (pts.Count < 3) { c.Note("Cần ít nhất 3 điểm"); yield break; }
            // Repeating the first vertex closes the polygon, so the vertex count reported later is
            // pts.Count - 1.
            pts.Add(pts[0]);                                  // khép đa giác
        }
        // A polygon always has at least four entries (three points plus the closing copy), so
        // exactly two means the rectangle case.
        rect = pts.Count == 2;
        c.Ed.EditProps(new[] { ri }, e =>
        {
            var x = (RasterImage)e;
            // Stores a copy of pts in the image.
            x.ClipBoundaryVertices = pts.ToList();
            x.ClippingState = true;
            x.Flags |= ImageDisplayFlags.UseClippingBoundary;
        }, "IMAGECLIP");
        c.Ed.Regen();
        c.Note("IMAGECLIP: biên " + (rect ? "chữ nhật" : "đa giác " + (pts.Count - 1) + " đỉnh"));
    }

    private static IEnumerable<Ask> BreakLineCmd(ScriptCtx c)
    {
        // Default symbol size and extension scale with the drawing scale and are remembered
        // between runs through Mem/SetMem.
        double scale = KtDims.Scale(c.Doc);
        double size = c.Mem("size", 5.0 * scale), ext = c.Mem("ext", 2.5 * scale);
        // S and E replies change a setting and reprompt; any other reply, normally a point, leaves
        // the loop with that point still in c.R.
        while (true)
        {
            yield return c.Point("điểm đầu đường cắt gãy [S cỡ ký hiệu " + F(size) + " / E kéo dài " + F(ext) + "]", null, "S E");
            if (c.R.None) yield break;
            if (c.R.Is("S"))
            {
                yield return c.Number("cỡ ký hiệu", size);
                // Only a positive size is kept; a non-positive or cancelled entry leaves the old
                // size.
                if (!c.R.None && c.R.Num > 0) { size = c.R.Num; c.SetMem("size", size); }
                continue;
            }
            if (!c.R.Is("E")) break;
            yield return c.Number("kéo dài hai đầu", ext);
            if (!c.R.None && c.R.Num >= 0) { ext = c.R.Num; c.SetMem("ext", ext); }
        }
        var p1 = c.R.P;
        yield return c.Point("điểm cuối", p1);
        if (c.R.None) yield break;
        var p2 = c.R.P;
        double L = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
        // A zero-length base line ends the command without drawing.
        if (L < 1e-9) yield break;
        double ux = (p2.X - p1.X) / L, uy = (p2.Y - p1.Y) / L;
        var mid = new XY((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        yield return c.Point("vị trí ký hiệu (Enter = giữa)", mid, null, "");
        // The picked point is projected onto the base line and clamped to [size/2, L - size/2];
        // e.g. L=100, size=5 and a projection of 120 give pa=97.5.
        double pa = L / 2;                                   // vị trí ký hiệu dọc đường cơ sở (mặc định giữa)
        if (!c.R.None && c.R.Key == null)
            pa = Math.Max(size / 2, Math.Min(L - size / 2, (c.R.X - p1.X) * ux + (c.R.Y - p1.Y) * uy));
        // khung local: trục dọc đường, gốc tại điểm đầu — một polyline mở.
        static XY L2(XY o, double ux, double uy, double s, double v) => new XY(o.X + ux * s - uy * v, o.Y + uy * s + ux * v);
        // Six vertices: the start pushed back by ext, the break start, a peak 0.6·size to the
        // left, a trough 0.6·size to the right, the break end, and the end pushed on by ext; with
        // size 5 and pa 50 the break runs at s = 47.5, 48.75, 51.25, 52.5.
        var pts = new List<XY>
        {
            L2(p1,ux,uy,-ext,0), L2(p1,ux,uy,pa-size/2,0), L2(p1,ux,uy,pa-size/4, .6*size),
            L2(p1,ux,uy,pa+size/4,-.6*size), L2(p1,ux,uy,pa+size/2,0), L2(p1,ux,uy, L+ext,0)
        };
        c.Ed.AddPolyline(pts, false);
        c.Note("BREAKLINE: dài " + F(L + 2 * ext) + ", ký hiệu cỡ " + F(size));
    }

    // ── D001 BỘ TÍNH VÔ HƯỚNG (CAL) — vd (3600+2*220)/2 ──

    /// <summary>Tính một biểu thức số. Trả null + thông báo khi sai.</summary>
    public static double? Evaluate(string expr, out string err)
    {
        err = null;
        // Any exception from parsing or evaluation is turned into a null result with its message
        // in err.
        try { return new CalcExpr(expr).Run(); }
        catch (Exception e) { err = e.Message; return null; }
    }

    private static IEnumerable<Ask> CalCmd(ScriptCtx c)
    {
        while (true)
        {
            yield return c.Text("biểu thức (vd. (3600+2*220)/2, sqrt(2)*1000, sin(30); Enter = thoát)", "");
            // An empty or whitespace entry ends the calculator loop.
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            var v = Evaluate(c.R.Text, out var err);
            if (v == null) { c.Note("CAL: " + err); continue; }
            // Each successful result is remembered under "last"; errors are only reported and the
            // loop asks again.
            c.SetMem("last", v.Value);
            c.Note(c.R.Text.Trim() + " = " + v.Value.ToString("0.##########", U7));
        }
    }

    // ── E004 XÉN NGẮN ĐỐI TƯỢNG (EXTRIM) — bám biên chọn, xén mọi đường theo phía chuột ──

    /// <summary>Điểm trong/ngoài BIÊN KÍN (đa tuyến kín, tròn)?</summary>
    private static bool InsideLoop(List<Seg> segs, double x, double y)
    {
        var pts = new List<XY>();
        foreach (var s in segs)
        {
            // Arcs are flattened into one chord per π/64 of sweep with at least four, so a full
            // circle gives 128 points; a straight segment adds only its start, relying on the next
            // segment to supply its end.
            int n = s.IsArc ? Math.Max(4, (int)Math.Ceiling(Math.Abs(s.Sw) / (Math.PI / 64))) : 1;
            for (int i = 0; i < n; i++) pts.Add(s.At((double)i / n));
        }
        bool inside = false;
        // Even-odd ray casting towards +X; horizontal edges never satisfy the first test, so the
        // division is never by zero.
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            if ((pts[i].Y > y) != (pts[j].Y > y) &&
                x < (pts[j].X - pts[i].X) * (y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X) inside = !inside;
        return inside;
    }

    /// <summary>Phía của điểm so với BIÊN NGẮT (chuỗi): +1/-1 trái/phải theo chiều đường, 0 = trên đường.</summary>
    private static int SideOf(List<Seg> segs, double x, double y)
    {
        // The nearest parameter's integer part is the segment index and its fraction the position
        // within that segment; the index is clamped because the parameter can equal segs.Count at
        // the far end.
        double par = Curves.NearestParam(segs, x, y, out _);
        int idx = Math.Min(segs.Count - 1, (int)Math.Floor(par));
        var p = segs[idx].At(par - idx);
        var dir = segs[idx].Dir(par - idx);
        // Sign of the cross product of the tangent with the offset to the point: positive on the
        // left of the direction of travel, zero on the line.
        return Math.Sign(dir.X * (y - p.Y) - dir.Y * (x - p.X));
    }

    private static IEnumerable<Ask> ExTrimCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn đường biên cắt (LINE, đa tuyến, tròn, cung)",
            e => Curves.Of(e, out _) != null ? null : "không phải đường");
        if (c.R.None || c.R.Ent is null) yield break;
        var edge = c.R.Ent;
        var es = Curves.Of(edge, out bool closed);
        yield return c.Point("bấm phía cần cắt bỏ");
        if (c.R.None) yield break;
        double cx = c.R.X, cy = c.R.Y;
        // A closed boundary classifies points as inside or outside, an open one by left or right
        // side; OnSide uses whichever applies and compares against the clicked side.
        bool sideIn = closed && InsideLoop(es, cx, cy);
        int sideSign = closed ? 0 : SideOf(es, cx, cy);
        bool OnSide(XY p) => closed ? InsideLoop(es, p.X, p.Y) == sideIn : SideOf(es, p.X, p.Y) == sideSign;
        var bb = RegionOps.Bounds(es);
        // The boundary's box is grown by one drawing unit, and the boundary itself and entities
        // with a different owner are left out.
        var ents = c.InBox(bb[0] - 1, bb[1] - 1, bb[2] + 1, bb[3] + 1, true)
            .Where(e => e != edge && e.Owner == edge.Owner).ToList();
        var rm = new List<Entity>();
        var add = new List<Entity>();
        int cut = 0;
        foreach (var ent in ents)
        {
            var segs = Curves.Of(ent, out bool cl);
            // Entities that are not curves, or that sit on locked layers, are skipped.
            if (segs is null || LayerTools.IsLocked(ent.Layer)) continue;
            int N = segs.Count;
            var hits = new List<double>();
            for (int k = 0; k < N; k++)
                foreach (var s in es)
                    foreach (var it in Curves.Intersect(segs[k], s, false))
                        hits.Add(k + Math.Max(0, Math.Min(1, it[2])));
            // Hits are sorted and any within 1e-9 of the previous kept hit are merged.
            hits = hits.OrderBy(v => v).Aggregate(new List<double>(), (lst, v) =>
            { if (lst.Count == 0 || v - lst[lst.Count - 1] > 1e-9) lst.Add(v); return lst; });
            if (hits.Count == 0) continue;
            var pieces = new List<List<Seg>>();
            if (!cl)                       // hở: [0, a1, a2, …, N] theo thứ tự
            {
                // For an open curve, hits at the very ends are dropped to avoid empty pieces; e.g.
                // N=3 with hits 0.5 and 2.2 gives pieces [0,0.5], [0.5,2.2], [2.2,3].
                var bnd = new List<double> { 0 }; bnd.AddRange(hits.Where(v => v > 1e-9 && v < N - 1e-9)); bnd.Add(N);
                for (int k = 0; k + 1 < bnd.Count; k++)
                    if (bnd[k + 1] - bnd[k] > 1e-9) pieces.Add(Curves.Piece(segs, bnd[k], bnd[k + 1]));
            }
            else                           // kín: xoay biên quanh đỉnh chạm
            {
                // For a closed curve a hit at N is folded to 0; at least two hits are needed to
                // split the loop, and the last piece wraps past the end, e.g. N=4 with hits 1.5
                // and 3 gives [1.5,3] and [3,5.5].
                var h = hits.Select(v => v >= N - 1e-9 ? v - N : v).Distinct().OrderBy(v => v).ToList();
                if (h.Count < 2) continue;
                for (int k = 0; k < h.Count; k++)
                {
                    double a = h[k], b = k + 1 < h.Count ? h[k + 1] : h[0] + N;
                    pieces.Add(Curves.Piece(segs, a, b));
                }
            }
            var keep = pieces.Where(pc =>
            {
                // Each piece is judged at its arc-length midpoint and kept when that point is not
                // on the clicked side; an empty piece is kept but later not rebuilt.
                double mid = pc.Sum(s => s.Length) / 2, acc = 0;
                foreach (var s in pc)
                {
                    if (acc + s.Length >= mid)
                    {
                        var p = s.At(s.Length > 0 ? (mid - acc) / s.Length : 0);
                        return !OnSide(p);
                    }
                    acc += s.Length;
                }
                return true;
            }).ToList();
            // If every piece is kept the entity stays untouched and is not counted.
            if (keep.Count == pieces.Count) continue;       // không cắt gì
            cut++;
            rm.Add(ent);
            // Each surviving piece is rebuilt from the original entity and its segments; the
            // original is queued for deletion.
            foreach (var pc in keep) if (pc.Count > 0) add.Add(DraftOps.Build(ent, pc, false));
        }
        if (cut == 0) { c.Note("EXTRIM: không có đường nào cắt qua biên về phía đã chọn"); yield break; }
        // Deletions and additions share one Begin/End bracket, and the finally block makes End run
        // even if an edit throws.
        c.Ed.Begin("EXTRIM");
        try { c.Ed.Delete(rm); if (add.Count > 0) c.Ed.AddEntities(add, "EXTRIM"); }
        finally { c.Ed.End(); }
        c.Note("EXTRIM: cắt " + cut + " đường (" + add.Count + " phần giữ lại)");
    }

    // ── Nhóm 8 — kích thước phụ trợ ─────────────

    private static void RegUtil8()
    {
        // Each registration gives the command name, a display title, space-separated aliases and
        // the iterator that runs it.
        Reg("DIMORDINATE", "KÍCH THƯỚC TỌA ĐỘ", "DOR DIMORD DIMORDINATE", DimOrdinateCmd);
        Reg("DIMARC", "KÍCH THƯỚC CHIỀU DÀI CUNG", "DAR DIMARC", DimArcCmd);
        Reg("DIMJOGGED", "BÁN KÍNH GÃY", "DJO JOG DIMJOGGED", DimJoggedCmd);
        Reg("DIMJOGLINE", "KÝ HIỆU GÃY ĐƯỜNG DIM", "DJL DIMJOGLINE", DimJogLineCmd);
        Reg("DIMBREAK", "CẮT ĐƯỜNG DIM", "DIMBREAK", DimBreakCmd);
    }

    /// <summary>
    /// Lifts a 2D point to 3D at Z = 0.
    /// </summary>
    private static CSMath.XYZ Z3(XY p) => new CSMath.XYZ(p.X, p.Y, 0);
    /// <summary>Hình xem trước của một kích thước, dựng qua DimGen.Build.</summary>
    private static List<Prim> DimGhost(Dimension d, ACadSharp.CadDocument doc)
    {
        // Fills in the current dimension style when the dimension has none; this changes the
        // passed object. An unbuildable dimension gives an empty preview.
        d.Style = d.Style ?? KtDims.Current(doc);
        if (DimGen.Build(d, doc, out _) is { } r) return GhostPrims(r.Ents);
        return new List<Prim>();
    }

    /// <summary>Tâm, bán kính, góc đầu và góc quét của cung, hoặc của đoạn cung đa tuyến gần điểm bấm.</summary>
    private static bool ArcOf(Entity e, double px, double py, out CSMath.XYZ C, out double R, out double a0, out double sw)
    {
        // Outputs are zeroed first so a false return still leaves defined values.
        C = CSMath.XYZ.Zero; R = a0 = sw = 0;
        if (e is Arc arc)
        {
            // Arcs whose normal points down are rejected.
            if (arc.Normal.Z < 0) return false;
            C = new CSMath.XYZ(arc.Center.X, arc.Center.Y, 0);
            R = arc.Radius; a0 = arc.StartAngle; sw = arc.EndAngle - arc.StartAngle;
            while (sw <= 0) sw += Math.PI * 2;
            return true;
        }
        if (e is LwPolyline && Curves.Of(e, out _) is { } segs)
        {
            // For a polyline, the segment nearest the picked point is used, and it must be an arc
            // segment.
            var s = segs[Math.Min(segs.Count - 1, (int)Math.Floor(Curves.NearestParam(segs, px, py, out _)))];
            if (!s.IsArc) return false;
            C = new CSMath.XYZ(s.Cx, s.Cy, 0); R = s.R;
            // A negative sweep is turned around to start at the far end with a positive sweep;
            // e.g. A0=90° and Sw=-30° give a0=60° and sw=30°.
            if (s.Sw >= 0) { a0 = s.A0; sw = s.Sw; } else { a0 = s.A0 + s.Sw; sw = -s.Sw; }
            return true;
        }
        return false;
    }

    private static IEnumerable<Ask> DimJoggedCmd(ScriptCtx c)
    {
        var st = KtDims.Current(c.Doc);
        yield return c.Pick("chọn cung hoặc đường tròn", e => e is Circle ? null : "không phải cung / tròn");
        if (c.R.None || c.R.Ent is null) yield break;
        var a = (Circle)c.R.Ent;
        var C = new CSMath.XYZ(a.Center.X, a.Center.Y, 0); double R = a.Radius;
        yield return c.Point("vị trí tâm thay thế");                 // Origin: tâm giả, kéo tùy ý
        if (c.R.None) yield break;
        var O = Z3(c.R.P);
        Ask b = c.Point("vị trí đường kích thước (chữ)");
        // While the text position is chosen, the preview puts the jog at the midpoint between the
        // substitute center O and the true center C.
        b.Live = (x, y, s) =>
        {
            CSMath.XYZ C2 = C, O2 = O, P = new CSMath.XYZ(x, y, 0), M = new CSMath.XYZ((O2.X + C2.X) / 2, (O2.Y + C2.Y) / 2, 0);
            double R2 = R;
            Dimension dim = (Dimension)DimGen.NewJogged(C2, R2, O2, P, M); dim.Style = st;
            return DimGhost(dim, c.Doc);
        };
        yield return b;
        if (c.R.None) yield break;
        var def = Z3(c.R.P);
        Ask d = c.Point("vị trí gãy");
        d.Live = (x, y, s) =>
        {
            // The second preview fixes the chosen text position and uses the cursor as the jog
            // point.
            CSMath.XYZ C2 = C, O2 = O, def2 = def, P = new CSMath.XYZ(x, y, 0);
            double R2 = R;
            Dimension dim = (Dimension)DimGen.NewJogged(C2, R2, O2, def2, P); dim.Style = st;
            return DimGhost(dim, c.Doc);
        };
        yield return d;
        if (c.R.None) yield break;
        // The final dimension uses the same inputs as the last preview with the picked jog point.
        var e = DimGen.NewJogged(C, R, O, def, Z3(c.R.P));
        // The string returned by KtDims.Add is shown when not null; otherwise the note reports the
        // radius.
        string? i = KtDims.Add(c.Ed, new List<Dimension> { (Dimension)e }, "DIMJOGGED");
        c.Note(i ?? "DIMJOGGED: R" + F(R));
    }
}
