using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using CSMath;
namespace Dalmerix.Studio;
/// <summary>Đường tâm liên kết (Line con của 2 cạnh) và dấu tâm liên kết (của Circle). Khi cạnh hay đường tròn gốc
/// bị sửa thì con được cập nhật; khi gốc bị xoá thì bỏ liên kết. Dữ liệu liên kết nằm trong XData (LORLEFEN_CENTERLINE/LORLEFEN_CENTERMARK).</summary>
public static class CenterAssoc
{
    public const string LineApp = "LORLEFEN_CENTERLINE";
    public const string MarkApp = "LORLEFEN_CENTERMARK";

    /// <summary>
    /// Wraps both LINEs as segments with index -1; SegOf ignores the index for a LINE, so any value
    /// works there.
    /// </summary>
    public static XYZ[] LineGeom(ACadSharp.Entities.Line l1, ACadSharp.Entities.Line l2, double ext)
    {
        return LineGeom(SegOf(l1, -1), SegOf(l2, -1), ext);
    }
    /// <summary>g = {x1,y1,x2,y2} của một đoạn (LINE hoặc cạnh LWPOLYLINE i); null nếu không dùng được.</summary>
    public static double[] SegOf(Entity e, int i)
    {
        if (e is ACadSharp.Entities.Line l) return new[] { l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y };
        if (e is LwPolyline p && i >= 0)
        {
            int n = p.Vertices.Count, j = i + 1;
            // The edge after the last vertex exists only on a closed polyline and wraps to vertex
            // 0.
            if (j >= n) { if (!p.IsClosed) return null; j = 0; }
            // A vertex with non-zero bulge starts an arc, which has no straight direction, so that
            // edge is refused rather than treated as a chord.
            if (i >= n || Math.Abs(p.Vertices[i].Bulge) > 1e-12) return null; // cung: không coi là đoạn thẳng
            // An LWPOLYLINE whose normal points down has its OCS x axis mirrored, so x is negated
            // to get world coordinates; y is left as is.
            double nz = p.Normal.Z < 0 ? -1 : 1; // mặt phẳng OCS z<0 → x lật
            XY a = p.Vertices[i].Location, b = p.Vertices[j].Location;
            return new[] { nz * a.X, a.Y, nz * b.X, b.Y };
        }
        return null;
    }
    /// <summary>Chỉ số cạnh thẳng của LWPOLYLINE gần điểm (x,y) nhất; -1 nếu không có.</summary>
    public static int NearestSeg(LwPolyline p, double x, double y)
    {
        int best = -1;
        double bestD = double.MaxValue;
        int n = p.Vertices.Count;
        for (int k = 0; k < n; k++)
        {
            double[] g = SegOf(p, k);
            if (g == null) continue;
            double dx = g[2] - g[0], dy = g[3] - g[1], l2 = dx * dx + dy * dy;
            // t is the projection clamped to [0,1] so the distance is to the segment, not the
            // infinite line; a zero-length edge uses its start point.
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - g[0]) * dx + (y - g[1]) * dy) / l2));
            double ex = g[0] + dx * t - x, ey = g[1] + dy * t - y, d = ex * ex + ey * ey;
            if (d < bestD) { bestD = d; best = k; }
        }
        return best;
    }
    /// <summary>Đường tâm của 2 đoạn: nối trung điểm 2 đầu tương ứng (đoạn 2 ngược chiều thì đảo), kéo dài ext mỗi đầu.
    /// Suy biến → null.</summary>
    public static XYZ[] LineGeom(double[] g1, double[] g2, double ext)
    {
        if (g1 == null || g2 == null) return null;
        double ax = g1[0], ay = g1[1], bx = g1[2], by = g1[3], cx = g2[0], cy = g2[1], dx = g2[2], dy = g2[3];
        // If the second segment runs against the first (negative dot product) its ends are swapped
        // so start pairs with start; otherwise the centre line would join crossing midpoints.
        if ((bx - ax) * (dx - cx) + (by - ay) * (dy - cy) < 0) { (cx, dx) = (dx, cx); (cy, dy) = (dy, cy); }
        // Example: (0,0)-(10,0) and (0,4)-(10,4) give midpoints (0,2) and (10,2); with ext 1 the
        // result is (-1,2)-(11,2).
        double sx = (ax + cx) / 2, sy = (ay + cy) / 2, ex = (bx + dx) / 2, ey = (by + dy) / 2;
        double ux = ex - sx, uy = ey - sy, len = Math.Sqrt(ux * ux + uy * uy);
        // Both midpoints coincide, so no direction can be normalised.
        if (len < 1e-9) return null;
        ux /= len; uy /= len;
        return new[] { new XYZ(sx - ux * ext, sy - uy * ext, 0), new XYZ(ex + ux * ext, ey + uy * ext, 0) };
    }
    public static void TagLine(ACadSharp.Entities.Line cl, ACadSharp.Entities.Line l1, ACadSharp.Entities.Line l2, double ext)
    {
        Kx.Set(cl, LineApp, l1.Handle, l2.Handle, ext);
    }
    /// <summary>Cạnh nguồn có thể là LINE hoặc cạnh LWPOLYLINE; LineApp mang thêm chỉ số cạnh s1/s2.</summary>
    public static void TagLine(ACadSharp.Entities.Line cl, Entity e1, int s1, Entity e2, int s2, double ext)
    { Kx.Set(cl, LineApp, e1.Handle, e2.Handle, ext, (double)s1, (double)s2); }
    /// <summary>Mỗi phần của dấu tâm mang MarkApp: handle đường tròn, dimcen và gid của nhóm.</summary>
    public static void TagMark(IEnumerable<ACadSharp.Entities.Entity> parts, Circle c, double dimcen, string gid)
    {
        foreach (var ix in parts) Kx.Set(ix, MarkApp, c.Handle, dimcen, gid);
    }
    static Entity Obj(ACadSharp.CadDocument doc, ulong h)
    {
        if (h == 0) return null;
        // Handle 0 means no link; an object found by handle counts only if it is an Entity still
        // in a document.
        return doc.TryGetCadObject<ACadSharp.CadObject>(h, out var o) && o is Entity r && r.Document != null ? r : null;
    }
    /// <summary>Quét: mỗi đường tâm/dấu tâm liên kết mà nguồn bị sửa → cập nhật con; nguồn không còn → bỏ liên kết.</summary>
    public static int Follow(CadEditor ed, System.Collections.Generic.HashSet<ACadSharp.Entities.Entity> touched)
    {
        if (touched == null || touched.Count == 0) return 0;
        // Nothing to do unless a possible source changed or something was deleted.
        if (!touched.Any(e => e is ACadSharp.Entities.Line || e is Circle || e is LwPolyline || e.Document == null)) return 0;
        var doc = ed.Doc;
        int n = 0;
        // Only touched entities that are not themselves centre lines or marks act as sources, so
        // redrawing children does not retrigger itself.
        var seed = new HashSet<ulong>(touched.Where(e => e.Document != null && !Kx.Has(e, LineApp) && !Kx.Has(e, MarkApp)).Select(e => e.Handle));
        bool anyDead = touched.Any(e => e.Document == null); // có nguồn bị xoá
        var upd = new Dictionary<ACadSharp.Entities.Entity, XYZ[]>(ReferenceEqualityComparer.Instance);
        var del = new List<ACadSharp.Entities.Entity>();
        foreach (var cl in doc.Entities.OfType<ACadSharp.Entities.Line>().Where(e => Kx.Has(e, LineApp)).ToList())
        {
            var data = Kx.Values(cl, LineApp);
            var H = data.OfType<ulong>().ToList();
            if (H.Count < 2) continue;
            if (!seed.Contains(H[0]) && !seed.Contains(H[1]) && !anyDead) continue;
            var o1 = Obj(doc, H[0]); var o2 = Obj(doc, H[1]);
            // A source that no longer resolves drops the link only when this pass saw a deletion;
            // otherwise the child is left untouched.
            if (!(o1 is ACadSharp.Entities.Line or LwPolyline) || !(o2 is ACadSharp.Entities.Line or LwPolyline)) { if (anyDead) del.Add(cl); continue; }
            // Reached with anyDead but neither source touched, so geometry is not recomputed.
            if (!seed.Contains(H[0]) && !seed.Contains(H[1])) continue;
            var m = data.OfType<double>().ToList();
            // Edge indices are read only when both are stored after ext; older tags with just ext
            // use -1.
            double ext = m.Count > 0 ? m[0] : 0; int segb = m.Count > 2 ? (int)m[1] : -1, sege = m.Count > 2 ? (int)m[2] : -1;
            var g = LineGeom(SegOf(o1, segb), SegOf(o2, sege), ext);
            if (g == null) continue;
            // Skips sub-tolerance changes so no empty edit is recorded.
            if (Math.Abs(g[0].X - cl.StartPoint.X) + Math.Abs(g[0].Y - cl.StartPoint.Y) + Math.Abs(g[1].X - cl.EndPoint.X) + Math.Abs(g[1].Y - cl.EndPoint.Y) > 1e-9)
                upd[cl] = g;
        }
        if (upd.Count > 0) { ed.EditProps(upd.Keys.ToList(), e => { var l = (ACadSharp.Entities.Line)e; var p = upd[e]; l.StartPoint = p[0]; l.EndPoint = p[1]; }, "Đường tâm theo đối tượng gốc"); n += upd.Count; }
        // Mark parts are grouped by their gid string; parts without one fall into a single group
        // keyed by an empty string.
        foreach (var grp in doc.Entities.Where(e => Kx.Has(e, MarkApp)).GroupBy(e => Kx.Values(e, MarkApp).OfType<string>().FirstOrDefault() ?? "").ToList()) // key = gid
        {
            var parts = grp.ToList();
            ulong cirH = Kx.Handle(parts[0], MarkApp);
            bool ok = seed.Contains(cirH);
            var c = Obj(doc, cirH) as ACadSharp.Entities.Circle;
            if (c == null) { if (anyDead) del.AddRange(parts); continue; }
            if (!ok) continue;
            double dimcen = Kx.Values(parts[0], MarkApp).OfType<double>().FirstOrDefault();
            // A zero dimcen cannot rebuild a mark, so the existing parts stay.
            if (Math.Abs(dimcen) < 1e-12) continue;
            var nw = ScriptCmds.CenterMark(c.Center, c.Radius, dimcen);
            var layparts = parts.ToList();
            // New parts copy display properties of the first old part so a redraw keeps the user's
            // styling.
            foreach (var ix in nw) { ix.Layer = parts[0].Layer; ix.Color = parts[0].Color; ix.LineType = parts[0].LineType; ix.LineTypeScale = parts[0].LineTypeScale; ix.LineWeight = parts[0].LineWeight; }
            TagMark(nw, c, dimcen, grp.Key);
            // Replacing only on a real geometric change avoids a delete/add cycle on every touch.
            if (!Same(layparts, nw))
                { ed.Delete(layparts); ed.AddEntities(nw, "Dấu tâm theo đường tròn"); n += nw.Count; }
        }
        if (del.Count > 0) { ed.EditProps(del, e => { Kx.Remove(e, LineApp); Kx.Remove(e, MarkApp); }, "Bỏ liên kết đường tâm"); n += del.Count; }
        return n;
    }
    /// <summary>2 nhóm đối tượng trùng nhau (làm tròn 6 chữ số), bất kể thứ tự.</summary>
    static bool Same(List<Entity> a, List<Entity> b)
    {
        if (a.Count != b.Count) return false;
        // Non-line parts compare by type name only; lines compare by endpoints rounded to 6
        // decimals, sorted so order does not matter.
        static string Sig(Entity e) => e is not ACadSharp.Entities.Line l ? e.GetType().Name :
            $"{Math.Round(l.StartPoint.X, 6)},{Math.Round(l.StartPoint.Y, 6)};{Math.Round(l.EndPoint.X, 6)},{Math.Round(l.EndPoint.Y, 6)}";
        return a.Select(Sig).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(b.Select(Sig).OrderBy(x => x, StringComparer.Ordinal));
    }
}
