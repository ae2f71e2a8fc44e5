/*
 * Turns one drawing entity into scene primitives and snap points. Ent1 picks a branch by entity
 * type and maps the entity's coordinates through the transform m, which already holds every outer
 * insert, OCS and block step. It then stamps layer chain, lineweight, colour index, plot style,
 * transparency and line pattern on every item added since it started. Inserts, dimensions and
 * multileaders recurse through Ent with depth + 1, passing down their colour, layer chain and line
 * type. The fields xrefPre, lwByBlock and lwInhLayer act as shared state that an insert sets for
 * its body and restores afterwards. Bulged flattens vertex lists with bulge values into point
 * sequences for the polyline branches.
 */
using ACadSharp.Entities;
using ACadSharp.Tables;
using System.Text.RegularExpressions;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed partial class CadScene
{
    /// <summary>
    /// Runs once for the type, so every scene shares the same empty arrays and the same compiled
    /// regular expressions.
    /// </summary>
    static CadScene()
    {
        // NoChain is the starting layer chain for an entity that has no parent chain.
        NoChain = Array.Empty<int>();
        Unknown = Array.Empty<double>();
        RichCode = new(@"\\[LlOoKkHhQqTtFfCcAaSp]", RegexOptions.Compiled);
        LeadCodes = new(@"^(?:\\[ACFHQTWfcp][^;]*;|\\[LOK])+", RegexOptions.Compiled);
    }

    /// <summary>
    /// Dựng một đối tượng thành các nét của cảnh: chọn theo loại, vẽ qua phép biến đổi m, rồi gắn
    /// chuỗi lớp, màu, nét, độ trong và kiểu in cho mọi nét vừa thêm.
    /// </summary>
    private void Ent1(Entity e, Xf m, SKColor byBlock, int depth, int[]? parentChain, SKColor inhLayer, LineType? byBlockLt, LineType? inhLayerLt, byte aci, short ps)
    {
        // Returning before anything is added means an entity nested too deeply leaves no items
        // behind to stamp.
        if (depth > MaxDepth) return;
        var sc = Scene;
        // n0 marks where this entity's items begin; the closing loop, the XCLIP clipping and the
        // insert's node snap all work on items from n0 on, including those added by nested calls.
        int n0 = sc.Items.Count;
        var col = ColorOf(e, byBlock, depth, inhLayer);
        // Inside an XREF body the prefix makes names such as "xref|layer"; an entity with no layer
        // goes on "0".
        string ly = (xrefPre ?? "") + (e.Layer?.Name ?? "0");
        // Layer "0" under an INSERT is shown and hidden with the INSERT's layer, as it takes its colour.
        var chain = depth > 0 && parentChain != null && IsLayer0(e) ? parentChain : Chain(parentChain ?? NoChain, LayerIndex(ly));
        // Line type and lineweight are resolved here, before the switch, because they are applied
        // to the items only after every branch has run.
        var lt = LtOf(e, depth, byBlockLt, inhLayerLt);
        float lw = LwOf(e, depth);
        // These local functions capture the variable m itself, so when the Arc and Circle branches
        // reassign m to include the OCS, P and Map use the new transform too.
        double[] P(double x, double y) { m.Map(x, y, out var u, out var v); return new[] { u, v }; }
        double[] Map(IEnumerable<(double X, double Y)> pts)
        {
            var o = new List<double>();
            foreach (var (x, y) in pts) { m.Map(x, y, out var u, out var v); o.Add(u); o.Add(v); }
            return o.ToArray();
        }
        Prim Poly(double[] pts, bool closed) => sc.Poly(pts, closed, col, 0, false, ly);
        // Polyline vertices lie in the OCS of the normal n, so om puts the OCS in front of m; only
        // the vertices get End snaps, not the bulge arc points.
        void Verts(XYZ n, List<(double X, double Y, double B)> vs, bool closed)
        {
            var om = Ocs(n).Then(m);
            var p = Poly(MapIn(Bulged(vs, closed).ToArray(), om), closed);
            foreach (var v in vs) { om.Map(v.X, v.Y, out var x, out var y); sc.Snap(x, y, SnapKind.End, p); }
        }
        // Every entity is tallied here before dispatch, so a type that ends up skipped is counted
        // in both Read and Skipped.
        Count(Read, e.ObjectName);
        switch (e)
        {
            case Line l:
                {
                    var a = P(l.StartPoint.X, l.StartPoint.Y); var b = P(l.EndPoint.X, l.EndPoint.Y);
                    var p = sc.Line(a[0], a[1], b[0], b[1], col, 0, false, ly);
                    sc.Snap(a[0], a[1], SnapKind.End, p); sc.Snap(b[0], b[1], SnapKind.End, p);
                    // The midpoint is taken from the mapped ends, which gives the same point as
                    // mapping the midpoint because m is affine.
                    sc.Snap((a[0] + b[0]) / 2, (a[1] + b[1]) / 2, SnapKind.Mid, p);
                    break;
                }
            case Arc a:
                {
                    m = Ocs(a.Normal).Then(m);
                    // The end angle is raised by full turns until it passes the start, so start
                    // 6.1 and end 0.17 become a sweep from 6.1 to about 6.45 rather than a long
                    // arc backwards.
                    double a1 = a.EndAngle; while (a1 <= a.StartAngle) a1 += 2 * Math.PI;
                    var p = Poly(MapIn(Scene.ArcPts(a.Center.X, a.Center.Y, a.Radius, a.StartAngle, a1), m), false);
                    var c = P(a.Center.X, a.Center.Y); sc.Snap(c[0], c[1], SnapKind.Center, p);
                    // The End snaps are read from the first and last generated points, so they
                    // match the drawn arc exactly.
                    if (p != null) { sc.Snap(p.Pts[0], p.Pts[1], SnapKind.End, p); sc.Snap(p.Pts[^2], p.Pts[^1], SnapKind.End, p); }
                    break;
                }
            case Circle c:
                {
                    m = Ocs(c.Normal).Then(m);
                    // With the OCS now in m, P places the centre and the four quadrant snaps below
                    // in the circle's own plane.
                    var p = Poly(MapIn(Scene.ArcPts(c.Center.X, c.Center.Y, c.Radius, 0, 2 * Math.PI), m), true);
                    var q = P(c.Center.X, c.Center.Y); sc.Snap(q[0], q[1], SnapKind.Center, p);
                    // Quadrant snaps sit at 0, 90, 180 and 270 degrees of the circle's plane
                    // before mapping.
                    for (int k = 0; k < 4; k++) { var s = P(c.Center.X + c.Radius * Math.Cos(k * Math.PI / 2), c.Center.Y + c.Radius * Math.Sin(k * Math.PI / 2)); sc.Snap(s[0], s[1], SnapKind.Quad, p); }
                    break;
                }
            case Ellipse el:
                {
                    // The major axis end point is relative to the centre: (3, 4) gives major
                    // radius 5 and rotation about 0.927 rad, and a ratio of 0.5 gives minor radius
                    // 2.5.
                    double mx = el.MajorAxisEndPoint.X, my = el.MajorAxisEndPoint.Y, r = Math.Sqrt(mx * mx + my * my), rot = Math.Atan2(my, mx);
                    double t0 = el.StartParameter, t1 = el.EndParameter; while (t1 <= t0) t1 += 2 * Math.PI;
                    var unit = Scene.ArcPts(0, 0, 1, t0, t1);
                    // A unit arc is scaled to the two radii, rotated onto the major axis, moved to
                    // the centre, then taken through m.
                    var ex = Xf.Scale(r, r * el.RadiusRatio).Then(Xf.Rot(rot)).Then(Xf.Move(el.Center.X, el.Center.Y)).Then(m);
                    // The ellipse counts as closed only when its sweep is a full turn within 1e-9.
                    var p = Poly(MapIn(unit, ex), Math.Abs(t1 - t0 - 2 * Math.PI) < 1e-9);
                    var q = P(el.Center.X, el.Center.Y); sc.Snap(q[0], q[1], SnapKind.Center, p);
                    break;
                }
            case LwPolyline lp:
                Verts(lp.Normal, lp.Vertices.Select(v => (v.Location.X, v.Location.Y, v.Bulge)).ToList(), lp.IsClosed);
                break;
            case Polyline2D p2:
                Verts(p2.Normal, p2.Vertices.Select(v => (v.Location.X, v.Location.Y, v.Bulge)).ToList(), p2.IsClosed);
                break;
            case Spline sp:
                {
                    // Fit points are used when there are at least two, else control points; either
                    // way they are joined by straight segments here.
                    var pts = sp.FitPoints.Count >= 2 ? sp.FitPoints : sp.ControlPoints;
                    var p = Poly(Map(pts.Select(q => (q.X, q.Y))), sp.Flags.HasFlag(SplineFlags.Closed));
                    if (p != null) { sc.Snap(p.Pts[0], p.Pts[1], SnapKind.End, p); sc.Snap(p.Pts[^2], p.Pts[^1], SnapKind.End, p); }
                    break;
                }
            case Leader ld:
                {
                    // The leader path is drawn as an open polyline through its vertices, each of
                    // which also gets an End snap.
                    var p = Poly(Map(ld.Vertices.Select(q => (q.X, q.Y))), false);
                    foreach (var q in ld.Vertices) { var s = P(q.X, q.Y); sc.Snap(s[0], s[1], SnapKind.End, p); }
                    // The arrow sits on the first vertex, its size and leader block (DIMLDRBLK) from the dimension style.
                    if (ld.ArrowHeadEnabled && ld.Vertices.Count >= 2)
                        Arrowhead(ld.Style?.LeaderArrow, ld.Vertices[0].X, ld.Vertices[0].Y, Math.Atan2(ld.Vertices[0].Y - ld.Vertices[1].Y, ld.Vertices[0].X - ld.Vertices[1].X),
                            (ld.Style?.ArrowSize ?? 2.5) * (ld.Style?.ScaleFactor > 0 ? ld.Style.ScaleFactor : 1), m, col, depth, chain, ly, lt);
                    break;
                }
            case XLine xl:
                {
                    // An XLINE runs InfLen both ways from its first point, while a RAY below runs
                    // only forward from its start.
                    var a = P(xl.FirstPoint.X - xl.Direction.X * InfLen, xl.FirstPoint.Y - xl.Direction.Y * InfLen);
                    var b = P(xl.FirstPoint.X + xl.Direction.X * InfLen, xl.FirstPoint.Y + xl.Direction.Y * InfLen);
                    sc.InfiniteLine(a[0], a[1], b[0], b[1], col, ly);
                    break;
                }
            case Ray ry:
                {
                    var a = P(ry.StartPoint.X, ry.StartPoint.Y);
                    var b = P(ry.StartPoint.X + ry.Direction.X * InfLen, ry.StartPoint.Y + ry.Direction.Y * InfLen);
                    sc.InfiniteLine(a[0], a[1], b[0], b[1], col, ly);
                    break;
                }
            case ACadSharp.Entities.Point pt:
                {
                    var a = P(pt.Location.X, pt.Location.Y);
                    // A point is a two-point polyline of zero length, so it still owns an item
                    // that its Node snap can refer to.
                    var p = sc.Poly(new[] { a[0], a[1], a[0], a[1] }, false, col, 0, false, ly);
                    sc.Snap(a[0], a[1], SnapKind.Node, p);
                    break;
                }
            case Solid so:
                {
                    // SOLID corners are stored with the third and fourth in crossed order, so
                    // swapping them gives the outline in perimeter order.
                    var q = new[] { so.FirstCorner, so.SecondCorner, so.FourthCorner, so.ThirdCorner };
                    var o = Map(q.Select(v => (v.X, v.Y)));
                    sc.Fill(new() { o.ToList() }, col, false, ly);
                    break;
                }
            case Hatch h:
                {
                    var loops = new List<List<double>>();
                    foreach (var path in h.Paths)
                    {
                        var l = new List<double>();
                        foreach (var ed in path.Edges) HatchEdge(ed, m, l);
                        // A loop with fewer than two points (four numbers) is dropped, so it never
                        // reaches the fill.
                        if (l.Count >= 4) loops.Add(l);
                    }
                    // A solid hatch fills all its loops together as one fill.
                    if (h.IsSolid) sc.Fill(loops, col, false, ly);
                    // A pattern hatch is a clear fill that carries its pattern lines (at the annotative
                    // scale when one is drawn); one too dense to draw keeps only its outline.
                    else if (h.Pattern is { Lines.Count: > 0 } && !OpenHatchDropped(h) && sc.Fill(loops, col.WithAlpha(0), false, ly) is Prim f)
                    {
                        // The fill has alpha 0 so the pattern lines alone show; the pattern name
                        // is kept on the item.
                        f.Pattern = h.Pattern.Name; f.PatLines = new();
                        foreach (var l in annoHatchLines ?? h.Pattern.Lines)
                        {
                            // The base point is mapped as a point, while direction and offset use
                            // only the linear part A, B, C, D, as they are vectors: a scale of 2
                            // turns offset (0, 3) into (0, 6).
                            var b = P(l.BasePoint.X, l.BasePoint.Y);
                            double ux = Math.Cos(l.Angle), uy = Math.Sin(l.Angle);
                            f.PatLines.Add(new PatLine { Bx = b[0], By = b[1], Dx = m.A * ux + m.C * uy, Dy = m.B * ux + m.D * uy,
                                Ox = m.A * l.Offset.X + m.C * l.Offset.Y, Oy = m.B * l.Offset.X + m.D * l.Offset.Y, Dash = l.DashLengths.ToArray() });
                        }
                    }
                    else foreach (var l in loops) { var p = Poly(l.ToArray(), true); if (p != null) p.Pattern = h.Pattern?.Name; }
                    break;
                }
            case TextEntity t:
                {
                    // Text that is not left and baseline aligned is placed by its alignment point,
                    // except Fit and Aligned, which keep the insert point.
                    bool fitted = t.HorizontalAlignment != TextHorizontalAlignment.Left || t.VerticalAlignment != TextVerticalAlignmentType.Baseline;
                    var at = fitted && t.HorizontalAlignment is not (TextHorizontalAlignment.Fit or TextHorizontalAlignment.Aligned) ? t.AlignmentPoint : t.InsertPoint;
                    var a = P(at.X, at.Y);
                    // Height follows the vertical scale of m; rotation adds m's angle and turns
                    // radians into degrees, so π/2 with no outer rotation gives 90.
                    double hs = m.ScaleY, rot = (t.Rotation + m.Angle) * 180 / Math.PI;
                    char ha = t.HorizontalAlignment switch { TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => 'c', TextHorizontalAlignment.Right => 'r', _ => 'l' };
                    char va = t.VerticalAlignment switch { TextVerticalAlignmentType.Top => 't', TextVerticalAlignmentType.Middle => 'm', TextVerticalAlignmentType.Bottom => 'd', _ => 'b' };
                    // The Middle horizontal mode also centres vertically, whatever the vertical
                    // alignment says.
                    if (t.HorizontalAlignment == TextHorizontalAlignment.Middle) va = 'm';
                    string s = TextValue(t.Value, out var lines);
                    var p = sc.Text(DimGen.DisplayText(t.Style, s), a[0], a[1], t.Height * hs, rot, ha, va, col, t.WidthFactor > 0 ? t.WidthFactor : 1, ly);
                    if (p != null)
                    {
                        p.Lines = lines; p.Oblique = t.ObliqueAngle;
                        // Face, cap ratio and SHX data come only from a style; text without one
                        // keeps the defaults of sc.Text.
                        if (t.Style != null) { p.Face = DimGen.TextFace(t.Style, out float ck); p.CapK = ck; ApplyShx(p, t.Style); }
                        sc.Snap(a[0], a[1], SnapKind.Node, p);
                    }
                    break;
                }
            case MText mt:
                {
                    var a = P(mt.InsertPoint.X, mt.InsertPoint.Y);
                    // The MText direction comes from AlignmentPoint read as a vector, so (0, 1)
                    // gives 90 degrees before m's angle is added.
                    double rot = (Math.Atan2(mt.AlignmentPoint.Y, mt.AlignmentPoint.X) + m.Angle) * 180 / Math.PI;
                    RichMText(sc, mt, a[0], a[1], mt.Height * m.ScaleY, m.ScaleY, rot, col, 1, ly);
                    break;
                }
            // An annotative context in annoMl takes the place of the entity's own; with neither
            // present the multileader falls through to the default branch.
            case MultiLeader ml when (annoMl ?? ml.ContextData) is { } cd:
                {
                    // Each leader runs from its arrow point through its vertices to its root's landing, then along
                    // the dogleg; the content is the context's text (its corner at TextLocation) or block.
                    foreach (var rt in cd.LeaderRoots)
                    {
                        var cp = rt.ConnectionPoint;
                        foreach (var ln in rt.Lines)
                        {
                            // The root's connection point is appended so each leader line ends on
                            // the landing.
                            var pts = ln.Points.Append(cp).ToList();
                            Poly(Map(pts.Select(q => (q.X, q.Y))), false);
                            // The arrow at the first point: the line's size, else the context's, else the leader's times the scale.
                            double asz = ln.ArrowheadSize > 0 ? ln.ArrowheadSize : cd.ArrowheadSize > 0 ? cd.ArrowheadSize : ml.ArrowheadSize * (cd.ScaleFactor > 0 ? cd.ScaleFactor : 1);
                            if (pts.Count >= 2) Arrowhead(ln.Arrowhead ?? ml.Style?.Arrowhead, pts[0].X, pts[0].Y, Math.Atan2(pts[0].Y - pts[1].Y, pts[0].X - pts[1].X), asz, m, col, depth, chain, ly, lt);
                        }
                        // The dogleg runs from the connection point along the root direction for
                        // the landing distance.
                        if (ml.EnableDogleg) Poly(Map(new[] { (cp.X, cp.Y), (cp.X + rt.Direction.X * rt.LandingDistance, cp.Y + rt.Direction.Y * rt.LandingDistance) }), false);
                    }
                    // Text content is drawn as a temporary MText one level deeper, taking its
                    // style from the context, then the leader, then a new "Standard" style.
                    if (cd.HasTextContents)
                        Ent(new MText { Value = cd.TextLabel, InsertPoint = cd.TextLocation, Height = cd.TextHeight, Rotation = cd.TextRotation,
                            AttachmentPoint = (AttachmentPointType)cd.TextAttachmentPoint, Style = cd.TextStyle ?? ml.TextStyle ?? new TextStyle("Standard") },
                            m, col, depth + 1, chain, col, lt, lt);
                    else if (cd.BlockContent != null) MLeaderBlock(ml, cd, m, col, depth, chain, lt);
                    break;
                }
            case Dimension d:
                {
                    // A dimension with no block draws nothing and is recorded as skipped.
                    if (d.Block == null) { Count(Skipped, e.ObjectName); break; }
                    // When an annotative scale is active, its block is used if AnnoDimBlock finds
                    // one, else the dimension's own block.
                    var b = annoDimK > 0 ? AnnoDimBlock(d, annoDimK) ?? d.Block : d.Block;
                    // Dimension block entities are drawn with the same m, with no insert transform
                    // in between.
                    foreach (var be in DrawOrder(b)) Ent(be, m, col, depth + 1, chain, col, lt, lt);
                    break;
                }
            case Insert ins:
                {
                    if (ins.Block == null) { Count(Skipped, e.ObjectName); break; }
                    // The base point falls back to the origin when the block has no block entity.
                    var bp = ins.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
                    // An XREF draws the Model of its file from that file's base point, its layers named "xref|layer".
                    var body = DrawOrder(ins.Block); var preSave = xrefPre;
                    if (XrefCache.IsXref(ins.Block))
                    {
                        Xrefs++;
                        var xd = XrefCache.Resolve(Doc, ins.Block) is string xfile ? XrefCache.Load(xfile, out _) : null;
                        // A missing XREF draws an empty body, but its attributes and node snap
                        // still follow.
                        if (xd == null) { XrefMissing++; body = Enumerable.Empty<Entity>(); }
                        else { body = DrawOrder(xd.ModelSpace); bp = xd.Header.ModelSpaceInsertionBase; xrefPre = preSave + ins.Block.Name + "|"; }
                    }
                    // s0 marks the first snap of this insert so clipping can also cover the snaps
                    // added by its body.
                    int s0 = sc.Snaps.Count;
                    // Counts are at least 1, so a plain insert with zero rows and columns is drawn
                    // once.
                    int rows = Math.Max(1, (int)ins.RowCount), cols = Math.Max(1, (int)ins.ColumnCount);
                    // The insert's lineweight becomes the ByBlock and inherited value for its
                    // body; the finally block restores the outer values and the xref prefix even
                    // if drawing throws.
                    var lwSave = lwByBlock; var lwInh = lwInhLayer; lwByBlock = lw; lwInhLayer = lw;
                    try
                    {
                        for (int r = 0; r < rows; r++)
                            for (int k = 0; k < cols; k++)
                            {
                                // The array offset comes after scaling and before rotation, so
                                // spacing is not scaled but turns with the insert: column 2 with
                                // spacing 10 moves 20 along the rotated x axis.
                                var o2w = Xf.Move(-bp.X, -bp.Y).Then(Xf.Scale(ins.XScale, ins.YScale))
                                    .Then(Xf.Move(k * ins.ColumnSpacing, r * ins.RowSpacing)).Then(Xf.Rot(ins.Rotation))
                                    .Then(Xf.Move(ins.InsertPoint.X, ins.InsertPoint.Y)).Then(Ocs(ins.Normal)).Then(m);
                                foreach (var be in body)
                                    if (be is not AttributeDefinition) Ent(be, o2w, col, depth + 1, chain, col, lt, lt);
                            }
                    }
                    finally { lwByBlock = lwSave; lwInhLayer = lwInh; xrefPre = preSave; }
                    // Attributes are drawn once, with the outer m, not once per array cell.
                    foreach (var att in ins.Attributes) Ent(att, m, col, depth + 1, chain, col, lt, lt);
                    // An XCLIP boundary (block coordinates) that is on (XCLIP ON / OFF) clips what the insert drew.
                    if (XClip.FilterOf(ins) is { DisplayBoundary: true } xf && XClip.DefPolygon(xf, ins.Block) is double[] wp)
                    {
                        // This transform is the cell transform without the array offset, matching
                        // the clip boundary's block coordinates.
                        var b2w = Xf.Move(-bp.X, -bp.Y).Then(Xf.Scale(ins.XScale, ins.YScale)).Then(Xf.Rot(ins.Rotation))
                            .Then(Xf.Move(ins.InsertPoint.X, ins.InsertPoint.Y)).Then(Ocs(ins.Normal)).Then(m);
                        var w2b = b2w.Inverse();
                        // Clipping is skipped when the inverse is not finite, such as for a zero
                        // scale.
                        if (w2b.Finite) ClipRange(n0, s0, wp, b2w, w2b);
                    }
                    var ip = P(ins.InsertPoint.X, ins.InsertPoint.Y);
                    // The node snap is tied to the insert's first drawn item, or to none when it
                    // drew nothing.
                    sc.Snap(ip[0], ip[1], SnapKind.Node, n0 < sc.Items.Count ? sc.Items[n0] : null);
                    break;
                }
            case MLine ml:
                // Each element of each segment is drawn as its visible pieces, as MLEDIT leaves them.
                for (int s = 0; s < ScriptCmds.MlSegCount(ml); s++)
                    for (int k = 0; k < ScriptCmds.MlElemCount(ml); k++)
                        if (ScriptCmds.MlElem(ml, s, k) is { } me)
                            foreach (var pc in ScriptCmds.MlPieces(ml, me))
                            {
                                // Each piece's two parameters are distances along the element's
                                // direction from its origin.
                                var a = P(me.Ox + me.Dx * pc[0], me.Oy + me.Dy * pc[0]); var b = P(me.Ox + me.Dx * pc[1], me.Oy + me.Dy * pc[1]);
                                var p = sc.Line(a[0], a[1], b[0], b[1], col, 0, false, ly);
                                sc.Snap(a[0], a[1], SnapKind.End, p); sc.Snap(b[0], b[1], SnapKind.End, p);
                            }
                break;
            case Tolerance tol:
                Tol(tol, m, col, ly);
                break;
            case Region rg:
                {
                    // A region (a wall's body, a room …) is drawn as the outline of its faces, read from its ACIS data.
                    var faces = RegionOps.Of(rg, out bool inexact);
                    // A region whose faces cannot be read counts as failed and skipped and draws
                    // nothing.
                    if (faces == null) { RegionFail++; Count(Skipped, e.ObjectName); break; }
                    // These totals count regions, approximate reads and summed area across the
                    // whole regeneration.
                    RegionCount++; if (inexact) RegionApprox++;
                    RegionArea += RegionOps.Compute(faces).Area;
                    foreach (var loop in faces.SelectMany(f => f))
                    {
                        var p = Poly(Map(AcisWriter.LoopPoints(loop).Select(q => (q.X, q.Y))), true);
                        // Each edge contributes an End snap at its start point.
                        foreach (var g in loop) { var q = P(g.X0, g.Y0); sc.Snap(q[0], q[1], SnapKind.End, p); }
                    }
                    break;
                }
            case Solid3D so3 when so3.AcisData is { Length: > 0 }:
                // A 3D solid is drawn in plan as its edges (Acis3D.Wire) seen from above, so it can be seen and picked.
                foreach (var w in Acis3D.From(so3.AcisData, so3.IsBinaryAcisData).Wire)
                {
                    // The wire is a flat list of x, y, z triples with z dropped, so nine numbers
                    // give three points.
                    var p = Poly(Map(Enumerable.Range(0, w.Length / 3).Select(i => ((double)w[3 * i], (double)w[3 * i + 1]))), false);
                    if (p != null) { sc.Snap(p.Pts[0], p.Pts[1], SnapKind.End, p); sc.Snap(p.Pts[^2], p.Pts[^1], SnapKind.End, p); }
                }
                break;
            case RasterImage ri when ri is not Wipeout:
                {
                    // An image is a clear fill over its frame that carries its picture's file and corners
                    // (lower left, lower right, upper right, upper left); the frame shows as ImageFrame says.
                    var o = ri.InsertPoint; var u = ri.UVector * ri.Size.X; var w = ri.VVector * ri.Size.Y;
                    // The corners are the origin, origin plus u, plus u and v, and plus v, where u
                    // and v are the image vectors scaled by the image size.
                    var q = Map(new[] { (o.X, o.Y), (o.X + u.X, o.Y + u.Y), (o.X + u.X + w.X, o.Y + u.Y + w.Y), (o.X + w.X, o.Y + w.Y) });
                    var p = sc.Fill(new() { q.ToList() }, SKColors.Transparent, false, ly);
                    p.IsImage = true; p.ImgCorners = q; p.Image = XrefCache.ResolveFile(Doc, ri.Definition?.FileName);
                    // Images and missing images are counted for the whole regeneration.
                    Images++; if (p.Image == null) ImagesMissing++;
                    int fr = ImageFrame(Doc);
                    // A frame value of 0 draws no frame, 1 draws it for display and print, 2 draws
                    // it for display only.
                    if (fr > 0) Poly(q, true).NoPlot = fr == 2;
                    break;
                }
            case Wipeout wp when WipeoutLoop(wp, m) is { } wl:
                {
                    // A wipeout hides what lies under its clip outline; its frame shows as WIPEOUTFRAME says.
                    sc.Fill(new() { wl }, col, true, ly);
                    int wf = WipeVars.Get(Doc);
                    // The wipeout frame follows the same 0, 1, 2 rule as the image frame.
                    if (wf > 0) Poly(wl.ToArray(), true).NoPlot = wf == 2;
                    break;
                }
            default:
                // An unknown type is drawn from its proxy graphics when it carries any, else it is
                // only counted as skipped.
                if (e.ProxyGeometries is { Count: > 0 }) { ProxyDraw(e, m, col, ly); ProxyDrawn++; }
                else Count(Skipped, e.ObjectName);
                break;
        }
        // A line type scale of zero or less counts as 1.
        var pat = lt != null ? LinePattern.Of(lt) : null;
        double ltk = e.LineTypeScale > 0 ? e.LineTypeScale : 1;
        for (int i = n0; i < sc.Items.Count; i++)
        {
            var p = sc.Items[i];
            // Items from nested entities already have a chain and lineweight, so those stay, while
            // a negative lineweight marks one not yet set.
            if (p.Lay == null) p.Lay = chain;
            if (p.Lw < 0) p.Lw = lw;
            // Colour index, plot style and transparency are overwritten on every item from n0 on,
            // so the outermost entity's values end up on nested items as well.
            p.Aci = aci; p.Ps = ps; p.TrA = trCur;
            // Only polylines without a pattern of their own take this entity's line pattern.
            if (p.Lt == null && pat != null && p.Kind == PrimKind.Poly) { p.Lt = pat; p.LtK = ltk; }
        }
    }

    /// <summary>Đỉnh (x, y, bulge) thành dãy điểm, cung bulge được chia nhỏ.</summary>
    static List<double> Bulged(List<(double X, double Y, double B)> v, bool closed)
    {
        var o = new List<double>();
        // No vertices give an empty list.
        if (v.Count == 0) return o;
        o.Add(v[0].X); o.Add(v[0].Y);
        // A closed list has one more segment, back from the last vertex to the first: three
        // vertices give three segments.
        int segs = closed ? v.Count : v.Count - 1;
        for (int i = 0; i < segs; i++)
        {
            var a = v[i]; var b = v[(i + 1) % v.Count];
            Scene.AddBulge(o, a.X, a.Y, b.X, b.Y, a.B);
        }
        // For a closed list the last pair is removed, since the closing segment finishes back on
        // the first vertex and the polyline is already drawn closed.
        if (closed && o.Count >= 4) o.RemoveRange(o.Count - 2, 2);
        return o;
    }
}
