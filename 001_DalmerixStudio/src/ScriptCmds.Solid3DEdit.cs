/*
 * Implements the script commands that build and edit 3D solids: SWEEP, LOFT and PRESSPULL create
 * new solids from closed profiles, while 3DMOVE, 3DROTATE, MIRROR3D and SLICE rewrite the SAB data
 * of solids the user selected. Each command is an iterator that yields an Ask prompt and reads the
 * answer from c.R when it resumes; c.R.None means the prompt was cancelled. AskPlane is a shared
 * sub-dialogue whose prompts are forwarded by the caller, and it reports its result through a
 * callback. Changes that add, replace or delete several entities are wrapped in c.Ed.Begin/End so
 * they land as one editor step. RegSolid3 and RegSolid4 register the handlers under their command
 * names and aliases.
 */
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Blocks;
using CSMath;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Line = ACadSharp.Entities.Line;
using Arc = ACadSharp.Entities.Arc;
using Ellipse = ACadSharp.Entities.Ellipse;

namespace Dalmerix.Studio;

// Khối 3D — quét dọc / loft / ấn-kéo; dời/xoay/gương khối 3D; cắt khối 3D (SLICE)
// qua SolidCsg.

public static partial class ScriptCmds
{
    // ---------- quét dọc / loft — khối 3D từ tiết diện ----------
    static IEnumerable<Ask> SweepCmd(ScriptCtx c)
    {
        // Both inputs are required: the closed profiles come first, then one path entity. Each
        // profile is centred on its own centroid before it is swept, so its placement in the plan
        // does not shift the result away from the path.
        yield return c.Select("chọn tiết diện kín để quét");
        if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
        // Each entry pairs a boundary loop with the entity that owns it; the owner is what gets
        // styled from and deleted afterwards.
        var loops = ClosedLoops(c.R.Sel, out var het);
        if (loops.Count == 0) { c.Note("SWEEP: không có tiết diện kín"); yield break; }
        // The validator returns null to accept the entity, or a message string to reject it.
        yield return c.Pick("chọn đường quét (LINE / đa tuyến / POLYLINE 3D / cung)",
            e => e is Line or LwPolyline or Polyline3D or Arc ? null : "chọn đường quét");
        if (c.R.None || c.R.Ent == null) yield break;
        var path = PathPoints(c.R.Ent);
        var pathEnt = c.R.Ent;

        var solids = new List<Entity>();
        double vol = 0;
        var why = new List<string>();
        var delIds = new List<Entity>();
        foreach (var (boundary, owner) in loops)
        {
            // If the path entity was also picked as a profile, it is skipped so it is not swept
            // along itself.
            if (owner == pathEnt) continue;
            var poly = AcisWriter.LoopPoints(boundary);
            // dời tiết diện về gốc theo trọng tâm của nó
            double area = 0, cx = 0, cy = 0;
            // Shoelace sum for signed area and centroid. For the square (0,0),(2,0),(2,2),(0,2),
            // area is 4, the cx and cy sums are both 4, and the centroid is (1,1). A clockwise
            // loop gives a negative area, but the division still yields the right centroid.
            for (int i = 0; i < poly.Count; i++)
            {
                var p1 = poly[i]; var p2 = poly[(i + 1) % poly.Count];
                double cc = p1.X * p2.Y - p2.X * p1.Y;
                area += cc / 2; cx += (p1.X + p2.X) * cc / 6; cy += (p1.Y + p2.Y) * cc / 6;
            }
            // A degenerate profile is rejected here because the centroid division below would
            // divide by zero.
            if (Math.Abs(area) < 1e-9) { why.Add("tiết diện diện tích 0"); continue; }
            cx /= area; cy /= area;
            double len;
            var brep = AcisWriter.Sweep(poly.Select(p => new XY(p.X - cx, p.Y - cy)).ToList(), path, out len,
                out string swhy);
            if (brep == null) { why.Add(swhy); continue; }
            // Check returns null for a valid brep, otherwise a reason, which is collected rather
            // than aborting the other profiles.
            var why2 = AcisWriter.Check(brep, out _);
            if (why2 != null) { why.Add("khối quét tự cắt / lỗi topo (" + why2 + ")"); continue; }
            var sd = NewSolid(c, brep);
            // A null from NewSolid drops this profile without adding a reason to the report.
            if (sd == null) continue;
            // Only profiles that have an owner entity pass on their look and are queued for
            // deletion; several loops can share one owner, hence Distinct when deleting.
            if (owner != null) { CopyLook(owner, sd); delIds.Add(owner); }
            // The value Sweep returns through len is summed here and reported as the volume,
            // divided by 1e9.
            solids.Add(sd); vol += len;
        }
        if (solids.Count == 0)
        {
            c.Note("SWEEP: " + string.Join("; ", why.Distinct()));
            yield break;
        }
        // Begin/End make adding the solids and deleting their source profiles one step; finally
        // guarantees End even if an edit throws.
        c.Ed.Begin("SWEEP");
        try
        {
            c.Ed.AddEntities(solids, "SWEEP");
            c.Ed.Delete(delIds.Distinct().ToList());
        }
        finally { c.Ed.End(); }
        c.Note($"SWEEP: {solids.Count} khối quét dọc {path.Count} điểm, thể tích {F(vol / 1e9)} m³" +
            (why.Count > 0 ? "; bỏ qua: " + string.Join("; ", why.Distinct()) : ""));
    }

    // LOFT — khối nắn qua nhiều tiết diện kín lần lượt từ dưới lên
    static IEnumerable<Ask> LoftCmd(ScriptCtx c)
    {
        // Sections are picked one at a time until Enter. Closed lightweight polylines, full
        // circles (an Arc is also a Circle, so arcs are excluded) and ellipses are accepted, and
        // re-picking an entity is refused.
        var secs = new List<Entity>();
        while (true)
        {
            yield return c.Pick("chọn tiết diện " + (secs.Count + 1) + " theo thứ tự (Enter = xong)", e =>
                (e is LwPolyline lw && lw.IsClosed) || (e is Circle && e is not Arc) || e is Ellipse
                    ? (secs.Contains(e) ? "đã chọn" : null) : "chọn đường kín");
            if (c.R.None || c.R.Ent == null) break;
            secs.Add(c.R.Ent);
        }
        if (secs.Count < 2) { c.Note("LOFT: cần ít nhất 2 tiết diện"); yield break; }
        var sections = new List<Tuple<List<XY>, double>>();
        bool arcs = false;
        foreach (var e in secs)
        {
            // Only the first loop found for each section is used.
            var loops = RegionOps.Loops(new Entity[] { e }, out _, out _, out _);
            if (loops.Count == 0) { c.Note("LOFT: tiết diện không đọc được"); yield break; }
            // Any arc segment turns off point-for-point matching of the sections below.
            if (loops[0].Any(s => s.IsArc)) arcs = true;
            sections.Add(Tuple.Create(AcisWriter.LoopPoints(loops[0]), ElevOf(e)));
        }
        // Only the first and last elevations are compared; if the stack was picked top-down the
        // whole list is reversed, and intermediate sections keep their picked order.
        if (sections[sections.Count - 1].Item2 < sections[0].Item2) sections.Reverse();
        // Vertices are matched directly only when no section has arcs and all sections have the
        // same point count; otherwise Loft resamples each section to 64 points, as the final
        // message states.
        bool same = !arcs && sections.All(x => x.Item1.Count == sections[0].Item1.Count);
        var brep = AcisWriter.Loft(sections, same, 64, out var why);
        if (brep == null) { c.Note("LOFT: " + why); yield break; }
        var why2 = AcisWriter.Check(brep, out _);
        if (why2 != null) { c.Note("LOFT: khối lỗi topo (" + why2 + ")"); yield break; }
        var solid = NewSolid(c, brep);
        if (solid == null) yield break;
        // The solid takes its look from the first picked section, and all sections are deleted in
        // the same step.
        CopyLook(secs[0], solid);
        c.Ed.Begin("LOFT");
        try
        {
            c.Ed.AddEntities(new List<Entity> { solid }, "LOFT");
            c.Ed.Delete(secs);
        }
        finally { c.Ed.End(); }
        // PolyVolume is taken as an absolute value, so the orientation of the result does not
        // change the reported volume.
        c.Note($"LOFT: khối qua {secs.Count} tiết diện" +
            (same ? "" : " (lấy mẫu 64 điểm mỗi tiết diện)") +
            $", thể tích {F(Math.Abs(AcisWriter.PolyVolume(brep)) / 1e9)} m³");
    }

    // PRESSPULL — cao độ bằng số trên vùng khép kín, đảo đục lỗ
    static IEnumerable<Ask> PressPullCmd(ScriptCtx c)
    {
        yield return c.Point("bấm bên trong vùng kín cần ấn / kéo", null);
        if (c.R.None) yield break;
        // ScriptRegion finds the closed region around the clicked point, with an outer loop and
        // optional holes.
        var res = c.C.ScriptRegion(c.R.X, c.R.Y, out var why);
        if (res == null || res.Outer == null) { c.Note("PRESSPULL: " + (why ?? "không thấy vùng kín")); yield break; }
        yield return c.Number("chiều cao (âm = xuống dưới)", c.Mem("pp_h", 1000));
        if (c.R.None) yield break;
        double h = c.R.Num;
        // Zero height is rejected because it would give a flat solid.
        if (Math.Abs(h) < 1e-9) { c.Note("Chiều cao bằng 0"); yield break; }
        // The magnitude is remembered as the next default, so after a downward pull the default is
        // positive again.
        c.SetMem("pp_h", Math.Abs(h));
        // The outer loop is forced to positive signed area and the holes to negative, so Extrusion
        // always gets outer and holes in opposite orientations whatever the region returned.
        var outer = RegionOps.SignedArea(res.Outer) < 0 ? RegionOps.Reverse(res.Outer) : res.Outer;
        var loops = new List<List<Seg>> { outer };
        foreach (var hole in res.Holes)
            loops.Add(RegionOps.SignedArea(hole) > 0 ? RegionOps.Reverse(hole) : hole);
        // The extrusion runs from elevation 0 to h, so a negative h goes downward; the region's
        // boundary entities are left in place.
        var brep = AcisWriter.Extrusion(loops, 0, h);
        var solid = NewSolid(c, brep);
        if (solid == null) { c.Note("PRESSPULL: không dựng được khối"); yield break; }
        c.Ed.AddEntities(new List<Entity> { solid }, "PRESSPULL");
        c.Note("PRESSPULL: khối cao " + F(h) + " từ vùng " + F(Math.Abs(res.Area) / 1e6) + " m²" +
            (res.Holes.Count > 0 ? " (" + res.Holes.Count + " đảo)" : "") +
            ", thể tích " + F(AcisWriter.ExtrusionVolume(loops, h) / 1e9) + " m³");
    }

    // ---------- khối 3D (nhóm 4: dời / xoay / gương / cắt / giao thoa) ----------
    static void RegSolid4()
    {
        // Each call gives the command name, a display label, a space-separated list of typed
        // aliases and the handler.
        Reg("3DMOVE", "DỜI 3D", "3M 3DMOVE", Move3dCmd);
        Reg("3DROTATE", "XOAY 3D", "3R 3DROTATE ROTATE3D", Rotate3dCmd);
        Reg("MIRROR3D", "GƯƠNG 3D", "3DMIRROR MIRROR3D", Mirror3dCmd);
        Reg("SLICE", "CẮT KHỐI 3D", "SL SLICE", SliceCmd);
        Reg("INTERFERE", "GIAO THOA KHỐI 3D", "INF INTERFERE", InterfereCmd);
    }

    // áp biến đổi SAB lên các khối đã chọn — native, ghi một bước EditProps; f trả
    // SAB mới hoặc lý do lỗi
    static int ApplySolids(ScriptCtx c, List<Solid3D> ss,
        Func<byte[], Tuple<byte[], string>> f, string name, out string why)
    {
        // Only the first failure reason is kept; solids whose transform fails are left unchanged.
        why = null;
        // Reference equality keys the dictionary by entity identity rather than by any Equals
        // override.
        var nd = new Dictionary<Entity, byte[]>(ReferenceEqualityComparer.Instance);
        foreach (var sd in ss)
        {
            var r = f(sd.AcisData);
            if (r.Item1 != null) nd[sd] = r.Item1;
            else if (why == null) why = r.Item2;
        }
        // Returning 0 without calling EditProps means a command where every transform failed
        // records no edit.
        if (nd.Count == 0) return 0;
        c.Ed.EditProps(nd.Keys.ToList(), e => ((Solid3D)e).AcisData = nd[e], name);
        return nd.Count;
    }

    // khung bao của khối (theo tam giác lưới) — để biết nửa không gian khi cắt
    public static double[] SolidBox(byte[] sab)
    {
        // The box is [minX, minY, minZ, maxX, maxY, maxZ], taken from the flattened x,y,z triples
        // of every face's triangles. It is null when the SAB cannot be read or has no triangles.
        var b = Acis3D.From(sab, true);
        if (b == null) return null;
        var box = new[] { double.MaxValue, double.MaxValue, double.MaxValue,
            double.MinValue, double.MinValue, double.MinValue };
        bool any = false;
        foreach (var f in b.Faces)
            for (int i = 0; i + 2 < f.Tri.Length; i += 3)
            {
                any = true;
                for (int a = 0; a < 3; a++)
                {
                    box[a] = Math.Min(box[a], f.Tri[i + a]);
                    box[a + 3] = Math.Max(box[a + 3], f.Tri[i + a]);
                }
            }
        return any ? box : null;
    }

    // DỜI 3D — dời khối qua hai điểm (cả trục Z)
    static IEnumerable<Ask> Move3dCmd(ScriptCtx c)
    {
        yield return c.Select("chọn khối 3D để dời");
        if (c.R.None || c.R.Sel == null) yield break;
        var ss = c.R.Sel.OfType<Solid3D>().ToList();
        if (ss.Count == 0) { c.Note("3DMOVE: không có khối 3D"); yield break; }
        yield return c.Point("điểm gốc", null);
        if (c.R.None) yield break;
        var bp = new XY(c.R.X, c.R.Y);
        yield return c.Point("điểm đến (mặt bằng)", bp);
        if (c.R.None) yield break;
        // The plan offset comes from the two picked points; Z is asked separately, and cancelling
        // that prompt means 0 rather than aborting.
        double dx = c.R.X - bp.X, dy = c.R.Y - bp.Y;
        yield return c.Number("dời theo Z (mm) <0>", 0);
        double dz = c.R.None ? 0 : c.R.Num;
        string why;
        int n = ApplySolids(c, ss, s =>
            { string w; var b = AcisEdit.TranslateSab(s, dx, dy, dz, out w); return Tuple.Create(b, w); },
            "3DMOVE", out why);
        c.Note("3DMOVE: dời " + n + " khối (" + F(dx) + ", " + F(dy) + ", " + F(dz) + ")" +
            (why != null ? "; không dời được: " + why : ""));
    }

    // XOAY 3D — xoay khối quanh trục X / Y / Z / P hai điểm, qua một điểm
    static IEnumerable<Ask> Rotate3dCmd(ScriptCtx c)
    {
        yield return c.Select("chọn khối 3D để xoay");
        if (c.R.None || c.R.Sel == null) yield break;
        var ss = c.R.Sel.OfType<Solid3D>().ToList();
        if (ss.Count == 0) { c.Note("3DROTATE: không có khối 3D"); yield break; }
        yield return c.Key("trục xoay [X / Y / Z / P hai điểm (trục nằm ngang)] <Z>", "X Y Z P", "Z");
        // When no key is returned, the default Z axis is used.
        string ax = c.R.Key ?? "Z";
        yield return c.Point("điểm gốc (trên trục)", null);
        if (c.R.None) yield break;
        var p0 = new XY(c.R.X, c.R.Y);
        double[] u;
        // The P option uses the unit direction between two plan points, so the axis is always
        // horizontal. Coincident points end the command.
        if (ax == "P")
        {
            yield return c.Point("điểm thứ hai trên trục", p0);
            if (c.R.None) yield break;
            double ln = Math.Sqrt(Math.Pow(c.R.X - p0.X, 2) + Math.Pow(c.R.Y - p0.Y, 2));
            if (ln < 1e-9) yield break;
            u = new double[] { (c.R.X - p0.X) / ln, (c.R.Y - p0.Y) / ln, 0 };
        }
        else u = ax == "X" ? new double[] { 1, 0, 0 } : ax == "Y" ? new double[] { 0, 1, 0 } : new double[] { 0, 0, 1 };
        double z0 = 0;
        // An elevation is asked only for horizontal axes; a Z axis rotation does not depend on the
        // pivot's height.
        if (ax != "Z")
        {
            yield return c.Number("cao độ trục (mm) <0>", 0);
            z0 = c.R.None ? 0 : c.R.Num;
        }
        yield return c.Number("góc xoay (độ, ngược kim nhìn từ đầu trục)", 90);
        if (c.R.None) yield break;
        double ang = c.R.Num * Math.PI / 180;
        // The angle is converted from degrees to radians. RotRow builds the rotation for unit axis
        // u, and AffineSab applies it about centre C with a zero translation.
        var M = AcisEdit.RotRow(u, ang);
        double[] C = { p0.X, p0.Y, z0 };
        string why;
        int n = ApplySolids(c, ss, s =>
            { string w; var b = AcisEdit.AffineSab(s, M, C, new double[3], out w); return Tuple.Create(b, w); },
            "3DROTATE", out why);
        // c.R.Num still holds the angle answer here, since no prompt has been yielded since.
        c.Note("3DROTATE: xoay " + n + " khối " + F(c.R.Num) + "° quanh trục " + (ax == "P" ? "qua hai điểm" : ax) +
            (why != null ? "; không xoay được: " + why : ""));
    }

    // ---------- chọn mặt phẳng gương/cắt: XY ngang / YZ / ZX / P hai điểm ----------
    static IEnumerable<Ask> AskPlane(ScriptCtx c, string what, Action<double[], double[], string> got)
    {
        // The caller must forward these prompts with foreach/yield return. got is called only on
        // success, so a caller whose plane stays null knows the dialogue was cancelled.
        yield return c.Key(what + " [XY ngang / YZ / ZX / P mặt đứng qua hai điểm] <P>", "XY YZ ZX P", "P");
        string k = c.R.Key ?? "P";
        yield return c.Point(k == "P" ? "điểm thứ nhất" : "điểm trên mặt phẳng", null);
        if (c.R.None) yield break;
        var p0 = new XY(c.R.X, c.R.Y);
        if (k == "P")
        {
            yield return c.Point("điểm thứ hai", p0);
            if (c.R.None) yield break;
            double dx = c.R.X - p0.X, dy = c.R.Y - p0.Y;
            double ln = Math.Sqrt(dx * dx + dy * dy);
            if (ln < 1e-9) yield break;
            // The normal (-dy, dx)/ln points to the left of the direction from point 1 to point 2.
            // Picks (0,0) then (10,0) give the normal (0,1,0). SLICE's label for the positive side
            // relies on this.
            got(new double[] { p0.X, p0.Y, 0 }, new double[] { -dy / ln, dx / ln, 0 }, "mặt đứng qua hai điểm");
            yield break;
        }
        // Only the horizontal XY plane needs an elevation; the YZ and ZX normals are horizontal,
        // so z = 0 does not move those planes.
        double z = 0;
        if (k == "XY")
        {
            yield return c.Number("cao độ mặt phẳng (mm) <0>", 0);
            z = c.R.None ? 0 : c.R.Num;
        }
        got(new[] { p0.X, p0.Y, z }, k == "XY" ? new double[] { 0, 0, 1 } : k == "YZ" ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 },
            "mặt " + k);
    }

    // GƯƠNG 3D — lấy đối xứng khối qua mặt phẳng
    static IEnumerable<Ask> Mirror3dCmd(ScriptCtx c)
    {
        yield return c.Select("chọn khối 3D để lấy đối xứng");
        if (c.R.None || c.R.Sel == null) yield break;
        var ss = c.R.Sel.OfType<Solid3D>().ToList();
        if (ss.Count == 0) { c.Note("MIRROR3D: không có khối 3D"); yield break; }
        double[] P = null, N = null; string pn = null;
        foreach (var a in AskPlane(c, "mặt gương", (p, n, s) => { P = p; N = n; pn = s; }))
            yield return a;
        if (P == null) yield break;
        yield return c.Key("xóa khối gốc? [C có / K không] <K>", "C K", "K");
        // With C, the originals are mirrored in place through ApplySolids; otherwise mirrored
        // copies are added and the originals are kept.
        bool del = c.R.Is("C");
        var M = AcisEdit.MirrorRow(N);
        string why = null;
        int k = del ? ApplySolids(c, ss, s =>
            { string w; var b = AcisEdit.AffineSab(s, M, P, new double[3], out w); return Tuple.Create(b, w); },
            "MIRROR3D", out why) : 0;
        if (!del)
        {
            var added = new List<Entity>();
            foreach (var sd in ss)
            {
                string w;
                var sab = AcisEdit.AffineSab(sd.AcisData, M, P, new double[3], out w);
                if (sab == null) { why = why ?? w; continue; }
                var ns = new Solid3D();
                ns.AcisData = sab;
                CopyLook(sd, ns);
                added.Add(ns);
            }
            if (added.Count > 0) c.Ed.AddEntities(added, "MIRROR3D");
            k = added.Count;
        }
        c.Note("MIRROR3D: " + k + " khối đối xứng qua " + pn + (del ? " (thay khối gốc)" : " (giữ khối gốc)") +
            (why != null ? "; không làm được: " + why : ""));
    }

    // nửa không gian của mặt phẳng P/N (hộp lớn phía đã định) — để CSG giao/hiệu
    static byte[] HalfSpace(double[] P, double[] N, double[] box)
    {
        // Half-size of the box: four times the solid's summed extents plus 1, plus twice the L1
        // distance from P to the box's min corner. For a box 0..100 on each axis and P=(50,50,50),
        // L = 4·301 + 2·150 = 1504, far larger than the solid.
        double L = 4 * (Math.Abs(box[3] - box[0]) + Math.Abs(box[4] - box[1]) + Math.Abs(box[5] - box[2]) + 1) +
            2 * (Math.Abs(P[0] - box[0]) + Math.Abs(P[1] - box[1]) + Math.Abs(P[2] - box[2]));
        // r is a horizontal vector perpendicular to N, except when N is nearly vertical, where the
        // X axis is used instead. u = N × r completes the in-plane frame.
        var r = Math.Abs(N[2]) < 0.9 ? new double[] { -N[1], N[0], 0 } : new double[] { 1, 0, 0 };
        double ln = Math.Sqrt(r[0] * r[0] + r[1] * r[1] + r[2] * r[2]); r = r.Select(x => x / ln).ToArray();
        var u = new double[] { N[1] * r[2] - N[2] * r[1], N[2] * r[0] - N[0] * r[2], N[0] * r[1] - N[1] * r[0] };
        var vs = new List<double[]>();
        // Vertices 0–3 form a 2L square on the plane centred at P, and 4–7 are the same square
        // moved L along N, so the box fills the side N points to.
        foreach (double off in new[] { 0.0, L })
            foreach (var s in new[] { new[] { -L, -L }, new[] { L, -L }, new[] { L, L }, new[] { -L, L } })
                vs.Add(new double[] { P[0] + r[0] * s[0] + u[0] * s[1] + N[0] * off,
                    P[1] + r[1] * s[0] + u[1] * s[1] + N[1] * off,
                    P[2] + r[2] * s[0] + u[2] * s[1] + N[2] * off });
        // The base quad uses the opposite winding to the top quad, and the four side quads join
        // the two.
        var faces = new List<int[]> { new[] { 3, 2, 1, 0 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        return AcisWriter.Solid(AcisWriter.Polyhedron(vs, faces, true));
    }

    // SLICE — cắt khối bằng mặt phẳng, giữ cả hai (hoặc một phía), native
    static IEnumerable<Ask> SliceCmd(ScriptCtx c)
    {
        yield return c.Select("chọn khối 3D để cắt");
        if (c.R.None || c.R.Sel == null) yield break;
        var ss = c.R.Sel.OfType<Solid3D>().ToList();
        if (ss.Count == 0) { c.Note("SLICE: không có khối 3D"); yield break; }
        double[] P = null, N = null; string pn = null;
        foreach (var a in AskPlane(c, "mặt cắt", (p, n, s) => { P = p; N = n; pn = s; }))
            yield return a;
        if (P == null) yield break;
        string dn = pn == "mặt XY" ? "trên" : pn == "mặt YZ" ? "+X" : pn == "mặt ZX" ? "+Y" : "bên trái hướng điểm 1 → 2";
        yield return c.Key("giữ [B cả hai / D phía dương (" + dn + ") / A phía âm] <B>", "B D A", "B");
        string keep = c.R.Key ?? "B";
        var newData = new Dictionary<Entity, byte[]>(ReferenceEqualityComparer.Instance);
        var addEnts = new List<Entity>();
        var why = new List<string>(); var toDel = new List<Entity>();
        foreach (var sd in ss)
        {
            var box = SolidBox(sd.AcisData);
            if (box == null) { why.Add("khối không đọc được hình"); continue; }
            // The box is built per solid from that solid's own bounds. Nn flips the normal to get
            // the opposite half-space.
            var Nn = N.Select(x => -x).ToArray();
            AcisWriter.Brep a = null, b = null; string wa = null, wb = null;
            // a is the part on the +N side, skipped when only the negative side is kept; b is the
            // −N part, skipped when only the positive side is kept.
            if (keep != "A") a = CsgThread(SolidCsg.Op.Intersect, sd.AcisData,
                new List<byte[]> { HalfSpace(P, N, box) }, out wa, out _);
            if (keep != "D") b = CsgThread(SolidCsg.Op.Intersect, sd.AcisData,
                new List<byte[]> { HalfSpace(P, Nn, box) }, out wb, out _);
            // Any CSG error skips this solid entirely, even if the other side succeeded.
            if (wa != null || wb != null) { why.Add(wa ?? wb); continue; }
            // The first surviving part replaces the original's data, and the second, present only
            // with keep B, becomes a new solid with the same look. If nothing survives, the
            // original is deleted.
            var main = a != null ? a : b;
            var extra = a != null ? b : null;
            if (main == null) { toDel.Add(sd); continue; }        // nằm hết phía bỏ
            newData[sd] = AcisWriter.Solid(main);
            if (extra != null)
            {
                var ns = new Solid3D();
                ns.AcisData = AcisWriter.Solid(extra);
                CopyLook(sd, ns);
                addEnts.Add(ns);
            }
        }
        // Nothing is edited when every solid failed.
        if (newData.Count == 0 && toDel.Count == 0)
        {
            c.Note("SLICE: " + (why.Count > 0 ? string.Join("; ", why.Distinct()) : "không cắt được"));
            yield break;
        }
        c.Ed.Begin("SLICE");
        try
        {
            if (newData.Count > 0)
                c.Ed.EditProps(newData.Keys.ToList(), e => ((Solid3D)e).AcisData = newData[e], "SLICE");
            if (addEnts.Count > 0) c.Ed.AddEntities(addEnts, "SLICE");
            if (toDel.Count > 0) c.Ed.Delete(toDel);
        }
        finally { c.Ed.End(); }
        c.Note("SLICE theo " + pn + ": " + newData.Count + " khối cắt" +
            (addEnts.Count > 0 ? ", thêm " + addEnts.Count + " khối nửa kia" : "") +
            (toDel.Count > 0 ? ", " + toDel.Count + " khối nằm hết phía bỏ — đã xóa" : "") +
            " (kết quả đa diện)" +
            (why.Count > 0 ? "; lỗi: " + string.Join("; ", why.Distinct()) : ""));
    }

    /// <summary>
    /// Registers the commands that create solids from profiles.
    /// </summary>
    static void RegSolid3()
    {
        Reg("SWEEP", "QUÉT KHỐI 3D", "SWEEP", SweepCmd);
        Reg("LOFT", "KHỐI QUA TIẾT DIỆN", "LOFT", LoftCmd);
        Reg("PRESSPULL", "ĐẨY KÉO VÙNG KÍN", "PRESSPULL", PressPullCmd);
    }
}
