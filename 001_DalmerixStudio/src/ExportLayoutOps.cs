using Clipper2Lib;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalmerix.Studio;

/// Xuất Layout: trong MỖI khung VIEWPORT đang bật, lấy những gì nhìn thấy được trong Model,
/// đưa ra giấy theo tỉ lệ khung và CẮT theo biên khung (phần nằm ngoài bỏ đi),
/// xong thay Model bằng nội dung giấy đó.
/// Xuất ra file MỚI, không ghi đè nguồn.
public static class ExportLayoutOps
{
    public sealed class Report { public int Paper, Viewports, Kept, Clipped, Pieces, Exploded, Dropped; public string Note = ""; }

    /// layout: tên Layout (không phân biệt hoa thường, khác "Model"). Trả null nếu xuất được, ngược lại là thông báo lỗi.
    public static string? Export(CadDocument doc, string layout, string outPath, out Report r)
    {
        r = new Report();
        var tmp = Path.Combine(Path.GetTempPath(), "lorlefen_exportlayout_" + Guid.NewGuid().ToString("N") + ".dwg");
        try
        {
            DalmerixCad.Save(doc, tmp);
            var d = DalmerixCad.Open(tmp);           // làm việc trên bản sao, nguồn giữ nguyên
            var lay = d.Layouts.FirstOrDefault(l => string.Equals(l.Name, layout, StringComparison.OrdinalIgnoreCase) && l.Name != "Model");
            if (lay == null || lay.AssociatedBlock == null) return "Không có Layout \"" + layout + "\"";
            var ed = new CadEditor(d, CadScene.From(d, "exportlayout"));
            var model = d.ModelSpace.Entities.ToList();
            var paper = lay.AssociatedBlock.Entities.ToList();
            var plot = ((int)lay.LayoutFlags & 1) != 0;

            var keep = new List<Entity>();
            // Viewport Id 1 is skipped here and kept on other layouts below; only viewports that
            // are switched on and have positive width and height are exported.
            foreach (var vp in paper.OfType<Viewport>().Where(v => v.Id > 1 && (v.Status & ViewportStatusFlags.TurnViewportOff) == 0 && v.Width > 0 && v.Height > 0))
            {
                r.Viewports++;
                var poly = ClipPoly(vp);
                var m2p = ScriptCmds.ModelToPaper(vp);
                double k = m2p.K;
                var p2m = ScriptCmds.PaperToModel(vp);
                // hộp model nhìn vào khung — dùng để lọc sơ trước khi cắt
                double mx0 = double.MaxValue, my0 = double.MaxValue, mx1 = double.MinValue, my1 = double.MinValue;
                // The clip outline is mapped back into model space and boxed, so whole entities
                // outside the viewport's view are skipped before any copying or clipping.
                foreach (var v in poly) { var w = p2m.P(new XY(v.x, v.y)); mx0 = Math.Min(mx0, w.X); my0 = Math.Min(my0, w.Y); mx1 = Math.Max(mx1, w.X); my1 = Math.Max(my1, w.Y); }

                var frozen = new HashSet<string>(vp.FrozenLayers.Where(l => l != null).Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
                var cand = model.Where(e => Visible(e, frozen))
                    .Where(e => { var b = ed.Cs.BoxOf(e); return b != null && !(b[2] < mx0 || b[0] > mx1 || b[3] < my0 || b[1] > my1); })
                    .ToList();
                if (cand.Count == 0) continue;

                // xoay + SCALE vào hệ GIẤY của khung
                List<Entity> cop;
                // Candidates are copied through model-to-paper, so all later box, clip and centre
                // tests work in paper units against the same outline.
                try { cop = ed.CopyXform(cand, new[] { m2p }, "EXPORTLAYOUT"); }
                catch (Exception ex) { throw new InvalidOperationException("chép hình khung nhìn: " + ex.Message, ex); }
                // tỉ lệ kiểu đường nhân theo k, trừ khi Layout bật cờ tỉ lệ kiểu đường theo giấy
                if (!plot && Math.Abs(k - 1) > 1e-12) ed.EditProps(cop, e => e.LineTypeScale *= k, "kiểu đường");

                // Kích thước dựng lại được: đặt ghi đè hệ số (mã 40) = hệ số cũ × k rồi dựng lại theo tỉ lệ khung.
                var dimsC = cop.OfType<Dimension>().Where(DimGen.CanRebuild).Cast<Entity>().ToList();
                if (dimsC.Count > 0 && Math.Abs(k - 1) > 1e-12)
                    ed.EditProps(dimsC, e => { var df = (Dimension)e; double s0 = DimGen.VarsOf(df).Scale; if (!(s0 > 0)) return; ScriptCmds.DimSetOverrides(df, new Dictionary<int, object> { { 40, s0 * k } }); DimGen.Rebuild(df); }, "DIM theo tỉ lệ khung");
                // Leader: MLEADER nhân ScaleFactor riêng; LEADER đặt ghi đè hệ số (mã 40) theo k.
                if (Math.Abs(k - 1) > 1e-12)
                {
                    var leads = cop.Where(e => e is Leader || e is MultiLeader).ToList();
                    if (leads.Count > 0)
                        ed.EditProps(leads, e =>
                        {
                            if (e is MultiLeader ml) ml.ScaleFactor *= k;
                            else
                            {
                                var lq = (Leader)e;
                                // An existing DSTYLE override wins over the style's factor; with
                                // neither usable the base is 1, so k = 0.5 gives an override of
                                // 0.5.
                                double baseSf = lq.Style!=null ? lq.Style.ScaleFactor : 1.0, sf0 = DimOverrideScale(lq) ?? baseSf;
                                if (!(sf0 > 0)) sf0 = 1.0;
                                ScriptCmds.DimSetOverrides(lq, new Dictionary<int, object> { { 40, sf0 * k } });
                            }
                        }, "LEADER theo tỉ lệ khung");
                }

                // Each queue item carries its block nesting depth, so exploded pieces re-enter the
                // same in/out/straddle tests.
                var q = new Queue<Tuple<Entity,int>>(cop.Select(e => Tuple.Create(e, 0)));
                while (q.Count > 0)
                {
                    var it = q.Dequeue();
                    var e = it.Item1;
                    var bx = ed.Cs.BoxOf(e);
                    // A null box is treated as straddling (-1 only when a box exists), so such
                    // entities fall through to explode, hatch, curve or centre tests rather than
                    // being dropped outright.
                    int rel = bx == null ? -1 : Where(bx, poly);   // 1 trong, -1 ngoài, 0 vắt
                    if (rel == 1) { keep.Add(e); r.Kept++; continue; }
                    // Deleting here removes the transformed copy only; the original model entities
                    // are deleted together later, after every viewport has taken its copies.
                    if (rel == -1 && bx != null) { ed.Delete(new[] { e }); r.Dropped++; continue; }
                    // Block vắt biên khung: phá ra các entity world rồi xếp lại hàng đợi để cắt từng con;
                    // giới hạn 4 cấp lồng nhau.
                    if (e is Insert bin && it.Item2 < 4)
                    {
                        // Exploding stops past depth 4; a deeper straddling Insert falls to the
                        // centre test below and is kept or dropped whole.
                        var pc = ModifyOps.WorldCopies(ed, bin, out _, out _);
                        if (pc != null && pc.Count > 0)
                        {
                            ed.AddEntities(pc, "phá block vắt khung");
                            ed.Delete(new[] { e });
                            r.Exploded++;
                            foreach (var x in pc) q.Enqueue(Tuple.Create(x, it.Item2 + 1));
                            continue;
                        }
                    }
                    if (e is Hatch h)
                    {
                        var np = ClipHatch(h, poly);
                        // The clipped hatch loses associativity because its new polyline loops no
                        // longer match any boundary object.
                        if (np != null) { ed.EditEntity(h, () => { h.Paths = np; h.IsAssociative = false; }, "cắt hatch"); keep.Add(h); r.Clipped++; }
                        else { ed.Delete(new[] { e }); r.Dropped++; }
                        continue;
                    }
                    // Đường và cung: cắt theo biên khung, bỏ phần nằm ngoài.
                    // Chữ/Dimension/Insert không cắt.
                    bool _c; var segs = (e is TextEntity || e is MText || e is Dimension || e is Insert) ? null : Curves.Of(e, out _c);
                    if (segs != null && segs.Count > 0)
                    {
                        var pieces = new List<Entity>();
                        foreach (var s in segs) foreach (var p in ClipSeg(s, poly)) pieces.Add(Piece(e, p));
                        if (pieces.Count > 0)
                        {
                            ed.AddEntities(pieces, "cắt theo khung nhìn");
                            keep.AddRange(pieces);
                            r.Pieces += pieces.Count;
                        }
                        // bản gốc được thay bằng các đoạn đã cắt
                        ed.Delete(new[] { e });
                        r.Clipped++;
                        continue;
                    }
                    // chữ/dim/insert vắt: giữ nếu tâm hộp bao nằm trong khung
                    double cx = bx == null ? 0 : (bx[0] + bx[2]) / 2, cy = bx == null ? 0 : (bx[1] + bx[3]) / 2;
                    if (bx != null && Inside(poly, cx, cy)) { keep.Add(e); r.Kept++; }
                    else { ed.Delete(new[] { e }); r.Dropped++; }
                }
            }
            // entity giấy nhìn thấy được (trừ Viewport) chuyển sang Model
            var paperKeep = paper.Where(e => !(e is Viewport) && Visible(e, null)).ToList();
            // Model is cleared only after all viewports ran, because each viewport copies from the
            // same original model list; clearing earlier would leave later viewports empty.
            ed.Delete(model);
            foreach (var x in paperKeep) { lay.AssociatedBlock.Entities.Remove(x); d.ModelSpace.Entities.Add(x); }
            r.Paper = paperKeep.Count;
            ed.Delete(paper.Where(e => !paperKeep.Contains(e)).ToList());
            // Other layouts lose everything except their viewport with Id 1, so only the chosen
            // sheet's content survives in the new file.
            foreach (var other in d.Layouts.Where(l => l.Name != "Model" && l.AssociatedBlock != null && l != lay).ToList())
                ed.Delete(other.AssociatedBlock!.Entities.Where(x => !(x is Viewport vx && vx.Id == 1)).ToList());

            // Bỏ mọi XData ứng dụng trên entity Model trước khi lưu, chỉ giữ lại của ACAD.
            foreach (var e in d.ModelSpace.Entities.ToList())
                foreach (var nm in e.ExtendedData.Select(kv => kv.Key.Name).Where(n => !string.Equals(n, "ACAD", StringComparison.OrdinalIgnoreCase)).ToList())
                    Kx.Remove(e, nm);
            DalmerixCad.Save(d, outPath);
            return null;
        }
        catch (Exception ex) { return "Không xuất được: " + ex.Message + (Environment.GetEnvironmentVariable("EXPL_TRACE") == "1" ? " @ " + ex.StackTrace : ""); }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// hệ số ghi đè (xdata ACAD «DSTYLE», mã 40) của LEADER — đọc lại khi xuất theo khung.
    static double? DimOverrideScale(Entity e)
    {
        // Reads the ACAD xdata list after the "DSTYLE" marker and returns the double that follows
        // the first group code 40, or null when absent.
        var l = Kx.Values(e, "ACAD"); bool on = false;
        for (int i = 0; i + 1 < l.Count; i++)
        {
            if (l[i] is string s && s == "DSTYLE") on = true;
            else if (on && l[i] is short && (short)l[i] == 40 && l[i + 1] is double d) return d;
        }
        return null;
    }

    // ---- lọc entity nhìn thấy được ----
    static bool Visible(Entity e, HashSet<string>? frozenVp)
    {
        if (e.IsInvisible) return false;
        var l = e.Layer;
        if (l == null) return true;
        if (!l.IsOn || (l.Flags & LayerFlags.Frozen) != 0) return false;
        return frozenVp == null || !frozenVp.Contains(l.Name);
    }

    /// Đường viền khung: biên cắt không chữ nhật (VPCLIP) nếu có, ngược lại là hộp chữ nhật của Viewport.
    static PathD ClipPoly(Viewport vp)
    {
        // khung cắt không chữ nhật: rải điểm theo biên (cung chia theo góc)
        if ((vp.Status & ViewportStatusFlags.NonRectangularClipping) != 0 && vp.Boundary != null){
            var segs = Curves.Of(vp.Boundary, out _);
            if (segs != null && segs.Count > 0){
                var pp=new PathD();
                foreach (Seg sg in segs){
                    // Arcs are sampled about every pi/64 radians with at least 8 points; a
                    // half-circle gives 64 points. The last point of each segment is omitted
                    // because the next one starts there.
                    int n = sg.IsArc ? Math.Max(8, (int)(Math.Abs(sg.Sw) / (Math.PI / 64))) : 1;
                    for (int i = 0; i < n; i++){
                        var w = sg.At((double)i / n);
                        pp.Add(new PointD(w.X, w.Y));
                    }
                }
                // Fewer than three points cannot enclose an area, so the rectangle of the viewport
                // is used instead.
                if (pp.Count >= 3) return pp;
            }
        }
        double x = vp.Center.X, y = vp.Center.Y, hw = vp.Width / 2, hh = vp.Height / 2;
        return new PathD { new PointD(x - hw, y - hh), new PointD(x + hw, y - hh), new PointD(x + hw, y + hh), new PointD(x - hw, y + hh) };
    }
    static bool Inside(PathD poly, double x, double y) => Clipper.PointInPolygon(new PointD(x, y), poly) != PointInPolygonResult.IsOutside;

    /// -1 ngoài hẳn, 1 trọn trong, 0 vắt biên. Với khung không chữ nhật, 4 đỉnh hộp nằm trong chưa đủ
    /// (khung lõm) — phải kiểm tra hộp trừ khung có rỗng không.
    static int Where(double[] b, PathD poly)
    {
        // Quick reject against the outline's bounding box before any point-in-polygon work.
        double px0 = poly.Min(p => p.x), px1 = poly.Max(p => p.x), py0 = poly.Min(p => p.y), py1 = poly.Max(p => p.y);
        if (b[2] < px0 || b[0] > px1 || b[3] < py0 || b[1] > py1) return -1;
        bool v = Inside(poly, b[0], b[1]) && Inside(poly, b[2], b[1]) && Inside(poly, b[2], b[3]) && Inside(poly, b[0], b[3]);
        // With four vertices the outline is the viewport rectangle and convex, so four inside
        // corners prove containment; longer outlines may be concave and need the area test.
        if (v && poly.Count == 4) return 1;                 // khung 4 đỉnh: đỉnh trong đủ = trọn trong, khỏi Clipper
        if (v)
        {
            // hộp trừ khung: còn lại rỗng ⇒ trọn trong; còn dư ⇒ vắt, cắt thường.
            var big = new PathsD { new PathD { new PointD(b[0], b[1]), new PointD(b[2], b[1]), new PointD(b[2], b[3]), new PointD(b[0], b[3]) } };
            var diff = Clipper.Difference(big, new PathsD { poly }, FillRule.NonZero);
            return diff.Sum(p => Math.Abs(Clipper.Area(p))) < 1e-9 ? 1 : 0;
        }
        // Any corner outside means straddling; an outline lying wholly inside a large box also
        // lands here rather than in the -1 branch.
        return 0;
    }

    // ---- rọc đường cong ----
    static List<Seg> ClipSeg(Seg s, PathD poly)
    {
        var ts = new List<double> { 0, 1 };
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            if (!s.IsArc)
            {
                double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0, ex = b.x - a.x, ey = b.y - a.y;
                double det = dx * ey - dy * ex;
                // Parallel edges give no single crossing and are skipped.
                if (Math.Abs(det) < 1e-15) continue;
                double t = ((a.x - s.X0) * ey - (a.y - s.Y0) * ex) / det;
                double u = ((a.x - s.X0) * dy - (a.y - s.Y0) * dx) / det;
                // Only crossings strictly inside the segment split it; endpoints 0 and 1 are
                // already in the list.
                if (t > 1e-12 && t < 1 - 1e-12 && u >= -1e-12 && u <= 1 + 1e-12) ts.Add(t);
            }
            else
            {
                double ex = b.x - a.x, ey = b.y - a.y, ox = a.x - s.Cx, oy = a.y - s.Cy;
                double A = ex * ex + ey * ey, B = 2 * (ox * ex + oy * ey), C = ox * ox + oy * oy - s.R * s.R;
                double disc = B * B - 4 * A * C;
                if (A < 1e-18 || disc < 0) continue;
                foreach (double sgn in new[] { -1.0, 1.0 })
                {
                    double u = (-B + sgn * Math.Sqrt(disc)) / (2 * A);
                    if (u < -1e-12 || u > 1 + 1e-12) continue;
                    double ang = Math.Atan2(a.y + ey * u - s.Cy, a.x + ex * u - s.Cx) - s.A0;
                    // The angle is wrapped into the sweep's direction so t = ang / Sw falls in
                    // 0..1 for points on the arc, for either sign of Sw.
                    if (s.Sw >= 0) { while (ang < 0) ang += Math.PI * 2; while (ang >= Math.PI * 2) ang -= Math.PI * 2; }
                    else { while (ang > 0) ang -= Math.PI * 2; while (ang <= -Math.PI * 2) ang += Math.PI * 2; }
                    double t = ang / s.Sw;
                    if (t > 1e-12 && t < 1 - 1e-12) ts.Add(t);
                }
            }
        }
        ts.Sort();
        var outs = new List<Seg>();
        for (int i = 0; i + 1 < ts.Count; i++)
        {
            double t0 = ts[i], t1 = ts[i + 1];
            if (t1 - t0 < 1e-12) continue;
            var mid = s.At((t0 + t1) / 2);
            // Each piece between consecutive cut points is wholly in or out, so testing its
            // midpoint decides it.
            if (!Inside(poly, mid.X, mid.Y)) continue;
            if (!s.IsArc)
            {
                var pA = s.At(t0); var pB = s.At(t1);
                outs.Add(Seg.Line(pA.X, pA.Y, pB.X, pB.Y));
            }
            else outs.Add(Seg.Arc(s.Cx, s.Cy, s.R, s.A0 + s.Sw * t0, s.Sw * (t1 - t0)));
        }
        // nối các đoạn liền nhau (chung đỉnh) lại thành một
        for (int i = outs.Count - 1; i > 0; i--)
        {
            var p = outs[i - 1]; var c = outs[i];
            if (Math.Abs(p.X1 - c.X0) + Math.Abs(p.Y1 - c.Y0) < 1e-9)
                outs[i - 1] = p.IsArc ? Seg.Arc(p.Cx, p.Cy, p.R, p.A0, p.Sw + c.Sw) : Seg.Line(p.X0, p.Y0, c.X1, c.Y1);
            else continue;
            outs.RemoveAt(i);
        }
        return outs;
    }

    static Entity Piece(Entity e, Seg s)
    {
        Entity o;
        if (!s.IsArc) o = new Line(new XYZ(s.X0, s.Y0, 0), new XYZ(s.X1, s.Y1, 0));
        else
        {
            // Arc entities run counter-clockwise, so a negative sweep is flipped to start at its
            // far end.
            double a0 = s.Sw >= 0 ? s.A0 : s.A0 + s.Sw, a3 = a0 + Math.Abs(s.Sw);
            // A full 2*pi sweep becomes a Circle, since an arc with equal start and end angles
            // would not show the whole curve.
            o = Math.Abs(Math.Abs(s.Sw) - Math.PI * 2) < 1e-9
                ? new Circle { Center = new XYZ(s.Cx, s.Cy, 0), Radius = s.R }
                : new Arc { Center = new XYZ(s.Cx, s.Cy, 0), Radius = s.R, StartAngle = Norm(a0), EndAngle = Norm(a3) };
        }
        o.Layer = e.Layer; o.Color = e.Color; o.LineType = e.LineType; o.LineTypeScale = e.LineTypeScale;
        o.LineWeight = e.LineWeight; o.Transparency = e.Transparency;
        return o;
    }
    static double Norm(double a) { a %= Math.PI * 2; if (a < 0) a += Math.PI * 2; return a; }

    // ---- rọc hatch: mỗi biên → đa giác, giao với khung bằng Clipper; trả null nếu không còn gì ----
    static List<Hatch.BoundaryPath>? ClipHatch(Hatch h, PathD poly)
    {
        var sub = new PathsD();
        foreach (var bp in h.Paths)
        {
            var path = new PathD();
            foreach (var e in bp.Edges)
            {
                var segs = new List<Seg>();
                if (e is Hatch.BoundaryPath.Polyline pl)
                {
                    var vs = pl.Vertices.ToList(); int n = vs.Count;
                    // Polyline edges with fewer than two vertices add no segments.
                    if (n < 2) continue;
                    for (int i = 0; i < (pl.IsClosed ? n : n - 1); i++)
                    {
                        var a = vs[i]; var b = vs[(i + 1) % n];
                        segs.Add(Seg.Bulge(a.X, a.Y, b.X, b.Y, a.Z));
                    }
                }
                else if (e is Hatch.BoundaryPath.Line ln) segs.Add(Seg.Line(ln.Start.X, ln.Start.Y, ln.End.X, ln.End.Y));
                else if (e is Hatch.BoundaryPath.Arc arc)
                {
                    double s0 = arc.StartAngle, sw = arc.EndAngle - s0;
                    if (sw <= 0) sw += Math.PI * 2;
                    // Clockwise arcs are stored with negated angles and sweep.
                    segs.Add(arc.CounterClockWise ? Seg.Arc(arc.Center.X, arc.Center.Y, arc.Radius, s0, sw) : Seg.Arc(arc.Center.X, arc.Center.Y, arc.Radius, -s0, -sw));
                }
                else if (e is Hatch.BoundaryPath.Ellipse el)
                {
                    // ellipse: xấp xỉ bằng 64 đoạn thẳng
                    double rx = Math.Sqrt(el.MajorAxisEndPoint.X * el.MajorAxisEndPoint.X + el.MajorAxisEndPoint.Y * el.MajorAxisEndPoint.Y);
                    double rot = Math.Atan2(el.MajorAxisEndPoint.Y, el.MajorAxisEndPoint.X), ry = rx * el.RadiusRatio;
                    double s0 = el.StartAngle, sw = el.EndAngle - s0; if (sw <= 0) sw += Math.PI * 2;
                    if (!el.CounterClockWise) sw = -sw;
                    double px = 0, py = 0; const int K = 64;
                    for (int i = 0; i <= K; i++)
                    {
                        double th = s0 + sw * i / K, ex = rx * Math.Cos(th), ey = ry * Math.Sin(th);
                        double x = el.Center.X + ex * Math.Cos(rot) - ey * Math.Sin(rot), y = el.Center.Y + ex * Math.Sin(rot) + ey * Math.Cos(rot);
                        if (i > 0) segs.Add(Seg.Line(px, py, x, y)); px = x; py = y;
                    }
                }
                foreach (var sg in segs)
                {
                    // Hatch arcs use at least 4 sample points, fewer than the 8 used for the
                    // viewport outline.
                    int k = sg.IsArc ? Math.Max(4, (int)(Math.Abs(sg.Sw) / (Math.PI / 64))) : 1;
                    for (int i = 0; i < k; i++) { var p = sg.At((double)i / k); path.Add(new PointD(p.X, p.Y)); }
                }
            }
            if (path.Count >= 3) sub.Add(path);
        }
        if (sub.Count == 0) return null;
        // EvenOdd keeps holes in the hatch as holes after clipping.
        var res = Clipper.Intersect(sub, new PathsD { poly }, FillRule.EvenOdd);
        var list = new List<Hatch.BoundaryPath>();
        foreach (var p in res.Where(q => q.Count >= 3 && Math.Abs(Clipper.Area(q)) > 1e-12))
        {
            // Positive Clipper area marks counter-clockwise outer loops as External; negative ones
            // are holes.
            var bp = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.Polyline | (Clipper.Area(p) > 0 ? BoundaryPathFlags.External : BoundaryPathFlags.Default) };
            var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var v in p) pl.Vertices.Add(new XYZ(v.x, v.y, 0));
            bp.Edges.Add(pl);
            list.Add(bp);
        }
        // Null means nothing is left inside the viewport, and the caller then deletes the hatch.
        return list.Count > 0 ? list : null;
    }
}
