/*
 * Script commands run as iterators: each one yields an Ask prompt, and after the script engine
 * resumes it, the answer is read from c.R. Edits are grouped between c.Ed.Begin and c.Ed.End, or
 * handed to c.Ed.RunFn as an apply/undo pair, so one undo reverses a whole command. HsbPath builds
 * the boundary loops that HATCHSETBOUNDARY installs. TextOutlines turns text prims into
 * world-coordinate outlines by rendering them to an in-memory SVG and reading back its path data.
 */
using System;
using System.Linq;

namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;

using System.IO;

using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;
using Entity = ACadSharp.Entities.Entity;
using BoundaryPath = ACadSharp.Entities.Hatch.BoundaryPath;

/// <summary>
/// Các lệnh script: TFRAMES, TORIENT, MPEDIT, XLIST, SKETCH, HATCHSETBOUNDARY.
/// </summary>
public static partial class ScriptCmds
{
    #region Khung ảnh + chữ + đa tuyến (các lệnh script TFRAMES, TORIENT, MPEDIT)

    /// <summary>Lệnh script TFRAMES (AutoCAD gốc Lisp): bật/tắt hiển thị khung ảnh (IMAGEFRAME) + vùng nền/wipeout (WIPEOUTFRAME) — hai công tắc đi cùng nhau.</summary>
    private static IEnumerable<Ask> TFramesCmd(ScriptCtx c)
    {
        int f = WipeVars.Get(c.Doc);
        RasterVariables? rv = c.Doc.RootDictionary != null && c.Doc.RootDictionary.TryGetEntry("ACAD_IMAGE_VARS", out RasterVariables? v) ? v : null;
        // The toggle turns both frames on only when the wipeout frame is 0 and image frames are
        // not shown, or no raster variables exist. Any other mix, for example f = 1, turns both
        // off.
        bool on = f == 0 && (rv == null || !rv.IsDisplayFrameShown);
        c.Ed.Begin("TFRAMES");
        try
        {
            // Both settings change inside the same Begin/End group, so they undo together.
            WipeVars.SetUndoable(c.Ed, on ? 1 : 0);
            if (rv != null)
            {
                RasterVariables rr = rv;
                // The previous value is captured for the undo lambda. Both lambdas refresh Cs with
                // every entity so frames redraw right away.
                bool old = rr.IsDisplayFrameShown;
                c.Ed.RunFn("IMAGEFRAME " + (on ? 1 : 0), () => { rr.IsDisplayFrameShown = on; c.Ed.Cs.Update(c.Doc.Entities.ToList()); }, () => { rr.IsDisplayFrameShown = old; c.Ed.Cs.Update(c.Doc.Entities.ToList()); });
            }
        }
        finally { c.Ed.End(); }
        c.Note($"TFRAMES: khung ảnh + vùng che {(on ? "BẬT (IMAGEFRAME 1, WIPEOUTFRAME 1)" : "TẮT (IMAGEFRAME 0, WIPEOUTFRAME 0)")}.");
        // yield break keeps this method an iterator even though it never prompts.
        yield break;
    }

    /// <summary>Góc chữ chuẩn hoá về [0, 2π): TEXT/thuộc tính theo Rotation, MText theo hướng trục chữ.</summary>
    private static double TextAngle(Entity e) { double a = e is TextEntity t ? t.Rotation : e is MText m ? Math.Atan2(m.AlignmentPoint.Y, m.AlignmentPoint.X) : e is AttributeBase b ? b.Rotation : 0; a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

    /// <summary>Lệnh script TORIENT (AutoCAD gốc): xoay chữ đang bị ngược sang đọc xuôi (xoay đúng 180° quanh tâm hộp bao; chữ quay lên giữ nguyên). Giữ chỗ điểm đầu.</summary>
    private static IEnumerable<Ask> TOrientCmd(ScriptCtx c)
    {
        yield return c.Select("chọn chữ (TEXT / MTEXT) rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        // Only angles in (π/2, 3π/2] count as upside down, with a 1e-6 tolerance. For example,
        // exactly 90° is kept while 100° and 270° are rotated. MText takes its angle from the
        // direction of AlignmentPoint.
        var txt = c.R.Sel.Where(e => e is TextEntity || e is MText).Where(e => { double a = TextAngle(e); return a > Math.PI / 2 + 1e-6 && a <= 3 * Math.PI / 2 + 1e-6; }).ToList();
        if (txt.Count == 0) { c.Note("TORIENT: không có chữ nào bị ngược."); yield break; }
        c.Ed.Begin("TORIENT");
        try
        {
            foreach (Entity e in txt)
            {
                // The box holds the x extents in b[0] and b[2] and the y extents in b[1] and b[3].
                // A half turn about its center keeps the text in place, and a null box leaves the
                // entity untouched.
                double[]? b = c.Ed.Cs.BoxOf(e);
                if (b != null) c.Ed.Rotate(new[] { e }, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2, Math.PI); // giữ chỗ cả MText (tâm hộp)
            }
        }
        finally { c.Ed.End(); }
        c.Note($"TORIENT: xoay {txt.Count} chữ cho đọc xuôi (giữ chỗ).");
    }

    /// <summary>Lệnh script MPEDIT (AutoCAD gốc, kiểu con): sửa đa tuyến tại chỗ — C khép / O mở, W đổi bề rộng toàn đường, L/LT bật/tắt nét loại đường theo cả đường.</summary>
    private static IEnumerable<Ask> MPeditCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các đa tuyến rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        var pls = c.R.Sel.OfType<LwPolyline>().ToList();
        if (pls.Count == 0) { c.Note("MPEDIT: không có đa tuyến (LWPOLYLINE) nào trong tập chọn."); yield break; }
        // The prompt defaults to C when the user presses Enter.
        yield return c.Key($"{pls.Count} đa tuyến [C khép kín / O mở / W bề rộng / L nét theo cả đường bật / LT tắt]", "C O W L LT", "C");
        if (c.R.Key == null) yield break;
        string? k = c.R.Key; double w = 0;
        // Negative widths are clamped to 0, so -2 becomes 0. The result is remembered under "w" as
        // the next default.
        if (k == "W") { yield return c.Number("bề rộng mới cho mọi đoạn", c.Mem("w", 0)); if (c.R.None) yield break; w = Math.Max(0, c.R.Num); c.SetMem("w", w); }
        // n is whatever EditProps returns, and it is reported as the number of edited polylines.
        int n = c.Ed.EditProps(pls.Cast<Entity>().ToList(), e =>
        {
            var p = (LwPolyline)e;
            // W writes ConstantWidth and also every vertex's start and end width, so no vertex
            // keeps an older taper. L and LT set or clear Plinegen, which makes the linetype
            // pattern run continuously across vertices.
            if (k == "C") p.IsClosed = true;
            else if (k == "O") p.IsClosed = false;
            else if (k == "W") { p.ConstantWidth = w; foreach (var v in p.Vertices) { v.StartWidth = w; v.EndWidth = w; } }
            else if (k == "L") p.Flags |= LwPolylineFlags.Plinegen;
            else if (k == "LT") p.Flags &= ~LwPolylineFlags.Plinegen;
        }, "MPEDIT");
        c.Note($"MPEDIT: {(k == "C" ? "khép kín" : k == "O" ? "mở" : k == "W" ? "bề rộng " + F(w) : k == "L" ? "nét theo cả đường bật" : "nét theo cả đường tắt")} — {n} đa tuyến.");
    }
    #endregion
    #region XLIST + SKETCH + HATCHSETBOUNDARY

    /// <summary>Lệnh script XLIST: báo lớp, màu, kiểu đường, bề dày của nét tại điểm bấm (kể cả nét lồng trong block) kèm chuỗi tên block. Dòng tóm tắt ghi vào khung lịch sử, chi tiết ra cửa sổ Báo cáo.</summary>
    private static IEnumerable<Ask> XListCmd(ScriptCtx c)
    {
        yield return c.Point("bấm vào nét lồng trong block / XREF");
        if (c.R.None) yield break;
        double ax = c.R.X, ay = c.R.Y;
        // Only the top-level entity under the point is found here. Nested entities are reached by
        // the descent below.
        Entity? e = c.EntityAt(ax, ay);
        if (e == null) { c.Note("XLIST: không có đối tượng tại điểm đó."); yield break; }
        var path = new List<string>(); Entity d = e;
        Insert? ins = d as Insert;
        // The descent goes at most 8 levels. Each level expands the insert into world-space copies
        // and follows the copy nearest the pick point. It stops when that copy is not an insert
        // with a block, so path lists block names from outermost to innermost.
        for (int lv = 0; lv < 8 && ins != null; lv++)
        {
            path.Add(ins.Block?.Name ?? "?");
            List<Entity>? kid = ModifyOps.WorldCopies(c.Ed, ins, out _, out _);
            if (kid == null || kid.Count == 0) break;
            d = kid.OrderBy(p => DistTo(p, ax, ay)).First();
            if (d is Insert ni && ni.Block != null) ins = ni; else break;
        }
        // A color prints as ByLayer, ByBlock, RGB for true colors, or else its ACI index.
        Func<ACadSharp.Color, string> cs = cl => cl.IsByLayer ? "ByLayer" : cl.IsByBlock ? "ByBlock" : cl.IsTrueColor ? $"RGB {cl.R},{cl.G},{cl.B}" : $"ACI {cl.Index}";
        string lt = d.LineType?.Name ?? "ByLayer"; Layer? ly = d.Layer;
        // For a ByLayer color, the layer's own color is added in parentheses. A missing layer is
        // shown as "0".
        string msg = $"XLIST: {PropModel.TypeName(d)}{(path.Count > 0 ? $" trong block {string.Join(" ▸ ", path)}" : " (không lồng)")} — lớp {ly?.Name ?? "0"}, màu {cs(d.Color)}{(d.Color.IsByLayer && ly != null ? $" ({cs(ly.Color)})" : "")}, kiểu đường {lt}, bề dày {d.LineWeight}";
        // The report view breaks the summary into one line per field by splitting on " — " and ",
        // ".
        c.Note(msg); c.Report("XLIST", msg.Replace(" — ", "\n").Replace(", ", "\n"));
    }

    /// <summary>Lệnh script SKETCH (AutoCAD-gốc): ghi nét tay — bấm để hạ bút, di chuột vẽ, bấm để nhấc bút.</summary>
    private static IEnumerable<Ask> SketchCmd(ScriptCtx c)
    {
        // The default step is 6 divided by the view scale, but never below 1. For example, ViewK =
        // 2 gives 3, and ViewK = 10 gives 0.6, which becomes 1. Clamping ViewK to 1e-9 avoids
        // division by zero.
        double inc = c.Mem("inc", Math.Max(1, 1 / Math.Max(c.ViewK, 1e-9) * 6));
        // The remembered "pl" value chooses the output: above 0 means a polyline (the default),
        // otherwise separate lines.
        bool asPl = c.Mem("pl", 1) > 0;
        int strokes = 0;
        c.Note($"SKETCH: kiểu {(asPl ? "đa tuyến" : "đường")}, bước ghi {F(inc)} — bấm để hạ bút, di chuột vẽ, bấm để nhấc bút, Enter = xong");
        while (true)
        {
            yield return c.Point("hạ bút: bấm điểm đầu [T kiểu / R bước ghi] (Enter = xong)", keys: "T R");
            if (c.R.None) break;
            if (c.R.Is("T"))
            { yield return c.Key("kiểu ghi [L đường / P đa tuyến]", "L P", asPl ? "P" : "L"); if (c.R.Key != null) c.SetMem("pl", (asPl = c.R.Is("P")) ? 1 : 0); continue; }
            if (c.R.Is("R"))
            { yield return c.Number("bước ghi (khoảng tối thiểu giữa hai điểm)", inc); if (!c.R.None && c.R.Num > 0) { inc = c.R.Num; c.SetMem("inc", inc); } continue; }
            // The pen-down point starts the stroke.
            var pts = new List<XY> { c.R.P };
            int n0; XY pk, lq;
            do
            {
                n0 = pts.Count;
                var seg = c.Point("di chuột để vẽ, bấm để nhấc bút (hoặc gõ điểm tiếp)");
                // While the mouse moves, a point is recorded once it is at least inc from the last
                // one, comparing squared distances. With inc = 3 and last point (0,0), the cursor
                // at (2,2) gives 8 < 9 and is skipped, while (3,0) gives 9 ≥ 9 and is added.
                seg.Track = (x, y) => { var lp = pts[pts.Count - 1]; if ((x - lp.X) * (x - lp.X) + (y - lp.Y) * (y - lp.Y) >= inc * inc) pts.Add(new XY(x, y)); };
                // The preview draws the recorded points plus a live segment to the cursor.
                seg.Rubber = (x, y) => { var rr = new List<Seg>(); for (int i = 0; i + 1 < pts.Count; i++) rr.Add(Seg.Line(pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y)); var lp = pts[pts.Count - 1]; rr.Add(Seg.Line(lp.X, lp.Y, x, y)); return rr; };
                yield return seg;
                // Enter ends the stroke with whatever has been tracked so far.
                if (c.R.None) break; pk = c.R.P; lq = pts[pts.Count - 1];
                // The click point is appended unless it matches the last point within 1e-9 (sum of
                // x and y differences).
                if (Math.Abs(pk.X - lq.X) + Math.Abs(pk.Y - lq.Y) > 1e-9) pts.Add(pk);
            } while (pts.Count - (Math.Abs(pk.X - lq.X) + Math.Abs(pk.Y - lq.Y) > 1e-9 ? 1 : 0) <= n0);
            // Single-point strokes are dropped.
            if (pts.Count >= 2)
            {
                var kids = new List<Entity>();
                if (asPl) { var pl = new LwPolyline(); foreach (var q in pts) pl.Vertices.Add(new LwPolyline.Vertex(q)); kids.Add(OnLayer<LwPolyline>(c, pl)); }
                else for (int i = 0; i + 1 < pts.Count; i++) kids.Add(OnLayer<Line>(c, new Line(new XYZ(pts[i].X, pts[i].Y, 0), new XYZ(pts[i + 1].X, pts[i + 1].Y, 0))));
                // Each stroke is added separately under the SKETCH label, so it can be undone on
                // its own.
                c.Ed.AddEntities(kids, "SKETCH"); strokes++;
            }
        }
        if (strokes > 0) c.Note($"SKETCH: {strokes} nét vẽ tay.");
    }

    /// <summary>Biên mới cho một đối tượng kín: đa tuyến kín (bulge → arc), đường tròn, elip → nhóm cạnh; không dùng được → null.</summary>
    private static BoundaryPath? HsbPath(Entity e)
    {
        var path = new BoundaryPath();
        // Only closed polylines with at least 3 vertices, full circles and full ellipses are
        // accepted, and each must have a normal with positive Z. Anything else returns null.
        if (e is LwPolyline pl && pl.IsClosed && pl.Vertices.Count >= 3 && pl.Normal.Z > 0)
        {
            path.Flags = BoundaryPathFlags.Polyline;
            var poly = new BoundaryPath.Polyline { IsClosed = true };
            // The bulge travels in the Z of each boundary vertex, so arcs in the polyline survive.
            foreach (var v in pl.Vertices) poly.Vertices.Add(new XYZ(v.Location.X, v.Location.Y, v.Bulge));
            path.Edges.Add(poly);
        }
        else if (e is Circle ci && e is not Arc && ci.Normal.Z > 0)
            path.Edges.Add(new BoundaryPath.Arc { Center = new XY(ci.Center.X, ci.Center.Y), Radius = ci.Radius, StartAngle = 0, EndAngle = 2 * Math.PI, CounterClockWise = true });
        else if (e is Ellipse el && Math.Abs(el.EndParameter - el.StartParameter - 2 * Math.PI) < 1e-9 && el.Normal.Z > 0)
            path.Edges.Add(new BoundaryPath.Ellipse { Center = new XY(el.Center.X, el.Center.Y), MajorAxisEndPoint = new XY(el.MajorAxisEndPoint.X, el.MajorAxisEndPoint.Y), RadiusRatio = el.RadiusRatio, StartAngle = 0, EndAngle = 2 * Math.PI, CounterClockWise = true });
        else return null;
        // The source entity is recorded in the path. HATCHSETBOUNDARY reads Entities[0] for the
        // path's box and for reactor links.
        path.Entities.Add(e);
        return path;
    }

    /// <summary>Lệnh script HATCHSETBOUNDARY: gắn biên mới cho hatch — biên mới là chính đối tượng chọn (đa tuyến kín/đường tròn/elip); vòng không nằm trong hộp bao của vòng khác thành vòng ngoài; hatch liên kết với các đối tượng biên mới.</summary>
    private static IEnumerable<Ask> HatchSetBoundaryCmd(ScriptCtx c)
    {
        // The pick filter returns null to accept an entity, or a message to reject it.
        yield return c.Pick("chọn hatch", e => e is Hatch ? null : "không phải hatch");
        if (c.R.Ent is not Hatch h) yield break;
        yield return c.Select("chọn đối tượng kín làm biên mới (đa tuyến kín, đường tròn, elip) rồi Enter");
        if (c.R.None || c.R.Sel == null) yield break;
        var paths = new List<BoundaryPath>(); int skip = 0;
        // The hatch itself is excluded even if it was selected again.
        foreach (Entity e in c.R.Sel.Where(e => e != h))
        {
            BoundaryPath? bp = HsbPath(e);
            if (bp == null) { skip++; continue; }
            paths.Add(bp);
        }
        if (paths.Count == 0) { c.Note($"HATCHSETBOUNDARY: không có đối tượng kín dùng được{(skip > 0 ? $" (bỏ {skip})" : "")}."); yield break; }
        var boxes = paths.Select(p => c.Ed.Cs.BoxOf(p.Entities[0])).ToList(); // khoanh lỗ qua hộp biên
        // A path is marked External unless its box lies inside another path's box, edges included.
        // For example, boxes [0,0,10,10] and [2,2,4,4] make the first External and leave the
        // second as a hole. Two identical boxes contain each other, so neither is External, and a
        // null box is always External.
        for (int i = 0; i < paths.Count; i++)
            if (!(boxes[i] != null && Enumerable.Range(0, paths.Count).Any(j => j != i && boxes[j] != null && boxes[j]![0] <= boxes[i]![0] && boxes[j]![1] <= boxes[i]![1] && boxes[j]![2] >= boxes[i]![2] && boxes[j]![3] >= boxes[i]![3]))) paths[i].Flags |= BoundaryPathFlags.External;
        // The old paths and associativity are captured before apply runs, so undo can restore
        // them.
        var oldPaths = h.Paths.ToList(); bool oldAssoc = h.IsAssociative;
        var oldEnts = oldPaths.SelectMany(p => p.Entities).Distinct().ToList();
        var newEnts = paths.SelectMany(p => p.Entities).ToList();
        Action apply = () =>
        {
            // Apply unlinks the hatch from the old boundary entities through HsbReactors when it
            // is available. It then links the new ones, skipping entities that already list the
            // hatch.
            foreach (var e in oldEnts) (HsbReactors?.GetValue(e) as List<CadObject>)?.Remove(h);
            h.Paths = new List<BoundaryPath>(paths); h.IsAssociative = true;
            foreach (var e in newEnts) { if (!e.Reactors.Contains(h)) e.AddReactor(h); }
        };
        Action undo = () =>
        {
            foreach (var e in newEnts) (HsbReactors?.GetValue(e) as List<CadObject>)?.Remove(h);
            // Undo restores a copy of the old paths. Old reactor links come back only if the hatch
            // was associative before.
            h.Paths = oldPaths.ToList(); h.IsAssociative = oldAssoc;
            if (oldAssoc) foreach (var e in oldEnts) { if (!e.Reactors.Contains(h)) e.AddReactor(h); }
        };
        c.Ed.RunFn("HATCHSETBOUNDARY", apply, undo, new List<Entity> { h });
        // The note counts how many installed loops carry the External flag.
        c.Note($"HATCHSETBOUNDARY: biên mới {paths.Count} vòng ({paths.Count(p => (p.Flags & BoundaryPathFlags.External) != 0)} ngoài), liên kết với đối tượng biên{(skip > 0 ? $"; bỏ {skip} đối tượng không kín" : "")}.");
    }
    #endregion


    #region Đường viền chữ qua SVG

    /// <summary>Đổi các prim chữ thành đường viền: vẽ ra SVG rồi đọc các path d="..." và đổi về toạ độ thế giới (kèm cờ của từng đường).</summary>
    public static List<Tuple<double[], bool>> TextOutlines(Scene src, List<Prim> ps)
    {
        var outs = new List<Tuple<double[], bool>>();
        // Returning early avoids Min and Max on an empty list, which would throw.
        if (ps.Count == 0) return outs;
        double x0 = ps.Min(p => p.Bx0), y0 = ps.Min(p => p.By0), x1 = ps.Max(p => p.Bx1), y1 = ps.Max(p => p.By1);
        // The padding is 10% of the larger side plus 1 unit.
        double pad = Math.Max(x1 - x0, y1 - y0) * 0.1 + 1;
        // The scale maps the padded larger side to 4000 pixels. For a 100×20 box, pad = 11 and k =
        // 4000 / 122 ≈ 32.79, giving W = 4000 and H ≈ 1377.
        double k = 4000 / Math.Max(1e-6, Math.Max(x1 - x0, y1 - y0) + 2 * pad);
        var vx = new ViewXf { Cx = (x0 + x1) / 2, Cy = (y0 + y1) / 2, K = k, W = (x1 - x0 + 2 * pad) * k, H = (y1 - y0 + 2 * pad) * k };
        // The sub-scene copies the source's layer visibility and linetype scale but holds only the
        // given prims.
        var sub = new Scene { ModelDoc = src.ModelDoc, LayerHidden = src.LayerHidden, LayerOff = src.LayerOff, LayerNoPlot = src.LayerNoPlot, LtScale = src.LtScale };
        foreach (var p in ps) { sub.Items.Add(p); sub.Grow(p.Bx0, p.By0); sub.Grow(p.Bx1, p.By1); }
        // The prims are rendered in print style to an SVG canvas in memory, and the result is
        // decoded as UTF-8 text.
        string svg; using (var ms = new MemoryStream()) { using (var cv = SKSvgCanvas.Create(new SKRect(0, 0, (float)vx.W, (float)vx.H), ms)) SceneRenderer.Render(cv, sub, vx, null, new RenderStyle { Background = SKColors.White, Print = true, Xps = true, ExactLw = false }); svg = System.Text.Encoding.UTF8.GetString(ms.ToArray()); }
        // Each match captures the value of a d attribute that follows whitespace.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(svg, "\\sd=\"([^\"]*)\""))
        {
            foreach (var tf in SvgPath(m.Groups[1].Value))
            {
                // Pieces with fewer than 4 numbers, meaning fewer than two points, are skipped.
                if (tf.Item1.Length < 4) continue;
                double[] conv = new double[tf.Item1.Length];
                // Each coordinate pair is mapped from pixel space back to world space through the
                // same view transform; the flag is carried over unchanged.
                for (int i = 0; i + 1 < conv.Length; i += 2) { conv[i] = vx.Wx(tf.Item1[i]); conv[i + 1] = vx.Wy(tf.Item1[i + 1]); }
                outs.Add(Tuple.Create(conv, tf.Item2));
            }
        }
        return outs;
    }
    #endregion
}
