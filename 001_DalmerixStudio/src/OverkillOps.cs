using System.Globalization;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// OVERKILL (CAD chuẩn): dọn nét vẽ thừa. Ba thao tác liên tiếp:
///  A. đoạn thẳng có độ dài ~0;
///  B. nét trùng nhau (cùng loại + cùng thông số hình học theo dung sai; cùng layer/màu/kiểu nét
///     trừ khi bỏ qua thuộc tính);
///  C. đoạn thẳng trùng một phần: cùng thuộc tính, nằm trên cùng đường thẳng, chồng nhau → hợp nhất
///     thành một đoạn dài. Tùy chọn nối đầu mút: gộp cả các đoạn chỉ chạm nhau ở đầu mút.
/// Trả số liệu: trùng, zero, gộp, danh sách nét bị xoá và các đoạn cần đặt lại đầu mút.
/// </summary>
public static class OverkillOps
{
    public sealed class Opts { public double Tol = 1e-6; public bool IgnoreProps; public bool EndToEnd; }

    public sealed class Result
    {
        public int Dup, Zero, Merged;
        public List<Entity> Delete = new();                        // nét bị xoá
        public Dictionary<Line, XYZ[]> Extend = new();             // đoạn thẳng cần đặt 2 đầu mút mới
    }

    static string Props(Entity e, Opts o) => o.IgnoreProps ? e.GetType().Name
        : $"{e.GetType().Name}|{e.Layer?.Name}|{PropModel.ColorText(e.Color)}|{e.LineType?.Name}|{(short)e.LineWeight}|{e.LineTypeScale.ToString("R", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Snaps a value to multiples of tol. For example, with tol 0.001, 12.3456 gives "12346". Two
    /// values that lie close together but on opposite sides of a rounding boundary still get
    /// different keys.
    /// </summary>
    static string Q(double v, double tol) => (Math.Round(v / tol) + 0.0).ToString(CultureInfo.InvariantCulture);
    static string QP(XYZ p, double tol) => Q(p.X, tol) + "," + Q(p.Y, tol);

    /// <summary>Khoá hình dạng hình học (chuẩn hoá) — dùng để xác định nét trùng nhau; null = không xét.</summary>
    static string GeoKey(Entity e, double tol) => e switch
    {
        Line l => Ord(QP(l.StartPoint, tol), QP(l.EndPoint, tol)),
        Arc a => QP(a.Center, tol) + ";" + Q(a.Radius, tol) + ";" + Q(a.StartAngle, 1e-9) + ";" + Q(a.EndAngle, 1e-9),
        Circle c => QP(c.Center, tol) + ";" + Q(c.Radius, tol),
        LwPolyline p => PolyKey(p, tol),
        MText m => QP(m.InsertPoint, tol) + ";" + Q(m.Height, tol) + ";" + Q(m.Rotation, 1e-9) + ";" + m.Value,
        AttributeDefinition => null,                                          // định nghĩa thuộc tính: không xét trùng
        TextEntity t => QP(t.InsertPoint, tol) + ";" + QP(t.AlignmentPoint, tol) + ";" + Q(t.Height, tol) + ";" + Q(t.Rotation, 1e-9) + ";" + ((int)t.HorizontalAlignment) + ((int)t.VerticalAlignment) + ";" + t.Value + ";" + t.Style?.Name,
        Insert i => (i.Block?.Name ?? "") + ";" + QP(i.InsertPoint, tol) + ";" + Q(i.XScale, 1e-9) + "," + Q(i.YScale, 1e-9) + ";" + Q(i.Rotation, 1e-9)
                    + ";" + string.Join(",", i.Attributes.Select(a => a.Tag + "=" + a.Value)),
        Point p => QP(p.Location, tol),
        _ => null,                                                            // loại khác: không xét trùng
    };

    /// <summary>
    /// Puts the two endpoint keys in ordinal order, so a line and the same line drawn backwards get
    /// one key.
    /// </summary>
    static string Ord(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? a + ";" + b : b + ";" + a;
    /// <summary>Khoá đa tuyến: mỗi đỉnh kèm bulge của cạnh SAU nó; đa tuyến kín giữ nguyên thứ tự đỉnh,
    /// hở ⇒ xét cả hai chiều đi (bulge của đoạn nối đi ngược = −bulge). Nhờ vậy hai đa tuyến hở trùng nhau
    /// nhưng ngược chiều đi vẫn ăn khớp.</summary>
    static string PolyKey(LwPolyline p, double tol)
    {
        var vs = p.Vertices.ToList(); int n = vs.Count;
        // The closed flag goes into the key, so an open and a closed polyline with the same
        // vertices never count as duplicates.
        string fwd = string.Join(";", vs.Select(v => QP(new XYZ(v.Location.X, v.Location.Y, 0), tol) + "," + Q(v.Bulge, 1e-9))) + (p.IsClosed ? "|C" : "");
        if (p.IsClosed) return fwd;
        var rev = new List<string>();
        // This reverse walk gives each vertex the negated bulge of the edge that now leaves it,
        // and the last vertex gets 0 because it starts no edge.
        for (int i = n - 1; i >= 0; i--) rev.Add(QP(new XYZ(vs[i].Location.X, vs[i].Location.Y, 0), tol)
            + "," + Q(i > 0 ? -vs[i - 1].Bulge : 0, 1e-9));
        // The forward walk also sets the last vertex's bulge to 0 so that it matches the form of
        // the reverse walk. Choosing the ordinal-smaller string lets both directions map to one
        // key.
        string rv = string.Join(";", vs.Select((v, i) => QP(new XYZ(v.Location.X, v.Location.Y, 0), tol)
            + "," + Q(i < n - 1 ? v.Bulge : 0, 1e-9)));
        string rvv = string.Join(";", rev);
        return string.CompareOrdinal(rv, rvv) <= 0 ? rv : rvv;
    }

    public static Result Find(IEnumerable<Entity> sel, Opts o)
    {
        // The floor of 1e-12 keeps Q from dividing by zero or by a negative tolerance.
        double tol = Math.Max(1e-12, o.Tol);
        var list = sel.Where(e => e != null).ToList();
        var dead = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        var r = new Result();

        // A. đoạn thẳng độ dài ~0
        foreach (var l in list.OfType<Line>())
        {
            double dx = l.EndPoint.X - l.StartPoint.X, dy = l.EndPoint.Y - l.StartPoint.Y;
            // Lines removed here are skipped by steps B and C. A line of this length would give a
            // zero or unstable direction there.
            if (Math.Sqrt(dx * dx + dy * dy) <= tol) { dead.Add(l); r.Zero++; continue; }
        }

        // B. trùng nhau
        var seen = new Dictionary<string, Entity>();
        foreach (var e in list)
        {
            if (dead.Contains(e)) continue;
            string g = GeoKey(e, tol);
            // Entities that have no key are never removed as duplicates.
            if (g == null) continue;
            string k = Props(e, o) + "#" + g;
            // The first entity with a given key survives, and later ones are removed, so the input
            // order decides which copy stays.
            if (seen.ContainsKey(k)) { dead.Add(e); r.Dup++; }
            else seen[k] = e;
        }

        // C. đoạn thẳng trùng một phần → hợp nhất (cùng phương, cùng đường thẳng, chồng nhau)
        var lines = list.OfType<Line>().Where(l => !dead.Contains(l)).ToList();
        // Lines are only merged with lines whose Props string is identical. With IgnoreProps, that
        // means only the same entity type is required.
        var groups = lines.GroupBy(l => Props(l, o));                       // vẫn yêu cầu cùng kiểu/layer/màu
        foreach (var grp in groups)
        {
            var arr = grp.ToList();
            var merged = new HashSet<Line>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < arr.Count; i++)
            {
                var A = arr[i];
                // A line already absorbed into an earlier group cannot start a new group, so each
                // line ends up in at most one merge.
                if (merged.Contains(A)) continue;
                double ax = A.StartPoint.X, ay = A.StartPoint.Y;
                double dx = A.EndPoint.X - ax, dy = A.EndPoint.Y - ay;
                double la = Math.Sqrt(dx * dx + dy * dy);
                if (la <= tol) continue;
                // After normalising, t is a distance along A measured from A.StartPoint. A itself
                // spans t from 0 to la.
                dx /= la; dy /= la;                                         // hướng đơn vị
                var group = new List<Line> { A };
                double tMin = 0, tMax = la;
                bool grow = true;
                // The scan repeats while anything joined, because a widened [tMin, tMax] can reach
                // lines that were rejected earlier. In the worst case this is quadratic per pass.
                while (grow)
                {
                    grow = false;
                    for (int k = 0; k < arr.Count; k++)
                    {
                        if (k == i) continue;
                        var B = arr[k];
                        if (merged.Contains(B) || group.Contains(B)) continue;
                        double bx = B.StartPoint.X, by = B.StartPoint.Y, cxx = B.EndPoint.X, cyy = B.EndPoint.Y;
                        double perp1 = (bx - ax) * -dy + (by - ay) * dx;
                        double perp2 = (cxx - ax) * -dy + (cyy - ay) * dx;
                        // Both endpoints of B must lie within tol of A's infinite line. The test
                        // is against A's direction only, not the growing span.
                        if (Math.Abs(perp1) > tol || Math.Abs(perp2) > tol) continue;     // không cùng đường thẳng
                        double t1 = (bx - ax) * dx + (by - ay) * dy;
                        double t2 = (cxx - ax) * dx + (cyy - ay) * dy;
                        double lo = Math.Min(t1, t2), hi = Math.Max(t1, t2);
                        // Nối đầu mút: nhận cả đoạn chỉ chạm đầu mút; ngược lại chỉ nhận đoạn chồng lên nhau thật sự.
                        bool ok = o.EndToEnd ? lo <= tMax + tol && hi >= tMin - tol
                                             : lo < tMax - tol && hi > tMin + tol;
                        if (!ok) continue;
                        group.Add(B); tMin = Math.Min(tMin, lo); tMax = Math.Max(tMax, hi);
                        grow = true;
                    }
                }
                if (group.Count < 2) continue;
                foreach (var B in group) merged.Add(B);
                // A is kept and stretched over the whole span, and the other lines in the group
                // are deleted.
                for (int g = 1; g < group.Count; g++) dead.Add(group[g]);   // xoá các đoạn còn lại, giữ đầu
                r.Merged += group.Count - 1;
                // A is only re-pointed when the span grows past its own ends. For example, with A
                // from t 0 to 10 and B from t 2 to 5, A keeps its points and only B is deleted.
                if (tMin < -tol || tMax > la + tol)
                    r.Extend[A!] = new[]
                    {
                        new XYZ(ax + dx * tMin, ay + dy * tMin, A.StartPoint.Z),
                        new XYZ(ax + dx * tMax, ay + dy * tMax, A.EndPoint.Z),
                    };
            }
        }

        // Filtering the list, instead of copying dead, keeps the deletions in selection order.
        r.Delete = list.Where(dead.Contains).ToList();
        return r;
    }

    /// <summary>Đánh dấu xoá (danh sách) + đặt đầu mút mới cho đoạn đã gộp, trong 1 nhóm undo.</summary>
    public static Result Run(CadEditor ed, IList<Entity> sel, Opts o)
    {
        var r = Find(sel, o);
        // When nothing is found, no undo group is opened.
        if (r.Delete.Count == 0 && r.Extend.Count == 0) return r;
        // Begin and End wrap both the edit and the deletion, so one undo reverts the whole
        // command. The finally block closes the group even if an edit throws.
        ed.Begin("OVERKILL");
        try
        {
            // The endpoint edits run before Delete, while the kept lines are still valid and the
            // deleted ones are not yet touched.
            if (r.Extend.Count > 0)
                ed.EditProps(r.Extend.Keys.Cast<Entity>().ToList(), e =>
                {
                    var l = (Line)e; var np = r.Extend[l]; l.StartPoint = np[0]; l.EndPoint = np[1];
                }, "Gộp đường thẳng hàng");
            if (r.Delete.Count > 0) ed.Delete(r.Delete);
        }
        finally { ed.End(); }
        return r;
    }
}
