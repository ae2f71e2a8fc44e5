/*
 * Stores geometric and dimensional constraints on lines, lightweight polylines, circles and arcs
 * as pipe-separated text rows in a document record, and moves shapes so the constraints hold. Each
 * shape is turned into a flat coordinate vector (Vars/SetVars), and Pt and Seg read points and
 * segments of a referenced part out of that vector. The usual path is: Load the rows, recompute
 * parameter values with EvalExprs, take the connected group with Component, Solve it, then Apply
 * the result. Apply and Put each record a single undoable step through the editor. Residuals gives
 * each constraint one or more error values, and Solve drives them toward zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Ràng buộc hình học và kích thước có tham số. Phần của hình (Sub): điểm 0, 1 (đường, cung),
/// đỉnh k (đa tuyến); đoạn 1000 + k; tâm 2000; cả đường tròn 3000. Biến của hình: đường x1 y1 x2 y2,
/// đa tuyến x y mỗi đỉnh, tròn cx cy r, cung cx cy r a0 a1. Giải bằng bước Gauss–Newton chuẩn nhỏ
/// nhất (hình dời ít nhất), các biến "nặng" giữ nguyên. Lưu trong bản vẽ (XRecord DALMERIX_RANGBUOC).</summary>
public static class Constraints
{
    /// <summary>
    /// Name of the document record that holds one text row per constraint.
    /// </summary>
    const string Key = "DALMERIX_RANGBUOC";
    /// <summary>
    /// Invariant culture, so numbers are written and read with '.' whatever the user's locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// Display names for the type codes kept in Cons.Type; Residuals switches on the same codes.
    /// </summary>
    public static readonly Dictionary<string, string> Names = new()
    {
        ["H"] = "Ngang", ["V"] = "Đứng", ["PA"] = "Song song", ["PE"] = "Vuông góc", ["C"] = "Trùng điểm",
        ["COL"] = "Thẳng hàng", ["EQ"] = "Bằng nhau", ["CON"] = "Đồng tâm", ["T"] = "Tiếp xúc", ["F"] = "Cố định",
        ["SY"] = "Đối xứng", ["DA"] = "Khoảng cách", ["DH"] = "Khoảng cách ngang", ["DV"] = "Khoảng cách đứng",
        ["DAN"] = "Góc", ["DR"] = "Bán kính", ["DD"] = "Đường kính",
    };

    public sealed class Ref
    {
        public ulong H; public int Sub;
        public Ref(ulong h, int sub) { H = h; Sub = sub; }
    }

    public sealed class Cons
    {
        /// <summary>
        /// Put removes constraints by Key, so each new constraint gets a fresh GUID. Name is the
        /// parameter name other expressions can use, and a non-empty Expr recomputes V in
        /// EvalExprs.
        /// </summary>
        public string Type = "", Name = "", Expr = "", Key = Guid.NewGuid().ToString("N");
        public List<Ref> Refs = new();
        public double V, V2;
        /// <summary>
        /// Only these dimension types take part in expression evaluation and naming.
        /// </summary>
        public bool IsDim => Type is "DA" or "DH" or "DV" or "DAN" or "DR" or "DD";
        /// <summary>
        /// Refs are copied one by one, so changing the copy's references leaves the original's list
        /// untouched.
        /// </summary>
        public Cons Clone() { var c = (Cons)MemberwiseClone(); c.Refs = Refs.Select(r => new Ref(r.H, r.Sub)).ToList(); return c; }
    }

    public sealed class Result
    {
        /// <summary>
        /// Vals maps a handle to its new variable vector and holds only shapes whose vector
        /// changed.
        /// </summary>
        public bool Ok; public string Why;
        public Dictionary<ulong, double[]> Vals = new();
    }

    // ------------------------------------------------------------------ lưu

    public static bool Any(CadDocument doc) => (KtTeam.XGet(doc, Key)?.Count ?? 0) > 0;

    /// <summary>
    /// Reads rows of the form Key|Type|V|V2|Name|Expr|refs, where refs is a comma list of
    /// hexHandle:sub, for example "1F:0,20:1001". Rows with fewer than seven fields are skipped,
    /// and malformed references are dropped.
    /// </summary>
    public static List<Cons> Load(CadDocument doc)
    {
        var o = new List<Cons>();
        foreach (var ln in KtTeam.XGet(doc, Key) ?? new List<string>())
        {
            var p = ln.Split('|');
            if (p.Length < 7) continue;
            var k = new Cons { Key = p[0], Type = p[1], Name = p[4], Expr = p[5] };
            // A number that fails to parse leaves V or V2 at 0, because TryParse writes 0 on
            // failure.
            double.TryParse(p[2], NumberStyles.Float, IC, out k.V); double.TryParse(p[3], NumberStyles.Float, IC, out k.V2);
            foreach (var r in p[6].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var hs = r.Split(':');
                // The handle is hexadecimal and the sub index is decimal, matching what Row
                // writes.
                if (hs.Length == 2 && ulong.TryParse(hs[0], NumberStyles.HexNumber, IC, out var h) && int.TryParse(hs[1], out var s)) k.Refs.Add(new Ref(h, s));
            }
            o.Add(k);
        }
        return o;
    }

    /// <summary>
    /// Inverse of Load. The "R" format round-trips doubles exactly, and pipes in Name or Expr
    /// become spaces so they cannot split the row.
    /// </summary>
    static string Row(Cons k) => string.Join("|", k.Key, k.Type, k.V.ToString("R", IC), k.V2.ToString("R", IC),
        k.Name.Replace('|', ' '), k.Expr.Replace('|', ' '), string.Join(",", k.Refs.Select(r => r.H.ToString("X") + ":" + r.Sub)));

    /// <summary>Bỏ các ràng buộc remove (theo Key) rồi thêm add, một bước hoàn tác.</summary>
    public static void Put(CadEditor ed, List<Cons> add, List<Cons> remove, string label)
    {
        // The old rows are captured before the change, so undo restores them exactly or deletes
        // the record if none existed. The new lines are built once, outside the redo action.
        var doc = ed.Doc;
        var old = KtTeam.XGet(doc, Key);
        var gone = new HashSet<string>((remove ?? new List<Cons>()).Select(k => k.Key));
        var lines = Load(doc).Where(k => !gone.Contains(k.Key)).Concat(add ?? new List<Cons>()).Select(Row).ToList();
        ed.RunFn(label, () => KtTeam.XSet(doc, Key, lines),
            () => { if (old != null) KtTeam.XSet(doc, Key, old); else KtTeam.XDel(doc, Key); }, null);
    }

    // ------------------------------------------------------------------ hình

    public static bool Supported(Entity e) => e is Line or LwPolyline or Circle;

    /// <summary>
    /// Returns null when the handle is unknown or the object is not an entity.
    /// </summary>
    static Entity Ent(CadDocument doc, ulong h) => doc.TryGetCadObject<CadObject>(h, out var o) ? o as Entity : null;

    /// <summary>
    /// Arc is tested before Circle because an arc is also a circle; in the other order, arcs would
    /// lose their two angles.
    /// </summary>
    static double[] Vars(Entity e) => e switch
    {
        Line l => new[] { l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y },
        LwPolyline p => p.Vertices.SelectMany(v => new[] { v.Location.X, v.Location.Y }).ToArray(),
        Arc a => new[] { a.Center.X, a.Center.Y, a.Radius, a.StartAngle, a.EndAngle },
        Circle c => new[] { c.Center.X, c.Center.Y, c.Radius },
        _ => Array.Empty<double>(),
    };

    /// <summary>
    /// Expects the same layout and length that Vars produced. Existing Z values are kept, so the
    /// solver works only in the plan.
    /// </summary>
    static void SetVars(Entity e, double[] v)
    {
        switch (e)
        {
            case Line l: l.StartPoint = new XYZ(v[0], v[1], l.StartPoint.Z); l.EndPoint = new XYZ(v[2], v[3], l.EndPoint.Z); break;
            case LwPolyline p: for (int i = 0; i < p.Vertices.Count; i++) p.Vertices[i].Location = new XY(v[2 * i], v[2 * i + 1]); break;
            case Arc a: a.Center = new XYZ(v[0], v[1], a.Center.Z); a.Radius = v[2]; a.StartAngle = v[3]; a.EndAngle = v[4]; break;
            case Circle c: c.Center = new XYZ(v[0], v[1], c.Center.Z); c.Radius = v[2]; break;
        }
    }

    /// <summary>
    /// Count is the vertex count for polylines and 2 otherwise; Seg uses it to wrap the closing
    /// segment of a polyline.
    /// </summary>
    static int Count(Entity e) => e is LwPolyline p ? p.Vertices.Count : 2;

    /// <summary>Điểm của phần sub theo vectơ biến v của hình e.</summary>
    static XY Pt(Entity e, double[] v, int sub)
    {
        // For circle shapes, sub ≥ 2000 or a plain circle gives the centre. Arc sub 0 or 1 picks
        // the start or end angle in radians: centre (0,0), radius 10, start 0 gives (10,0) for sub
        // 0.
        if (e is Circle)
        {
            if (sub >= 2000 || e is not Arc) return new XY(v[0], v[1]);
            double a = v[3 + Math.Clamp(sub, 0, 1)];
            return new XY(v[0] + v[2] * Math.Cos(a), v[1] + v[2] * Math.Sin(a));
        }
        // Segment sub 1000+k starts at vertex k. The index is clamped, so an out-of-range sub
        // yields the last vertex instead of throwing.
        int k = sub >= 1000 ? sub - 1000 : sub;
        k = Math.Clamp(k, 0, v.Length / 2 - 1);
        return new XY(v[2 * k], v[2 * k + 1]);
    }

    static void Seg(Entity e, double[] v, int sub, out XY a, out XY b)
    {
        // A sub that is not a segment sub falls back to segment 0. The end is vertex 1 for a line,
        // else the next vertex with wrap-around: on a 4-vertex polyline, 1003 runs from vertex 3
        // to vertex 0.
        int k = sub >= 1000 ? sub - 1000 : 0, n = Count(e);
        a = Pt(e, v, k); b = Pt(e, v, e is Line ? 1 : (k + 1) % n);
    }

    /// <summary>
    /// Arcs yield their ends 0 and 1 and then, through the circle branch, the centre 2000. Circles
    /// yield only 2000; lines and polylines yield every vertex.
    /// </summary>
    public static IEnumerable<KeyValuePair<int, XY>> PointsOf(Entity e)
    {
        var v = Vars(e);
        if (e is Arc) { yield return new(0, Pt(e, v, 0)); yield return new(1, Pt(e, v, 1)); }
        if (e is Circle) { yield return new(2000, Pt(e, v, 2000)); yield break; }
        for (int i = 0; i < v.Length / 2; i++) yield return new(i, Pt(e, v, i));
    }

    static double D2(XY a, double x, double y) => (a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y);

    /// <summary>
    /// Returns -1 only when the shape yields no points.
    /// </summary>
    public static int NearestPoint(Entity e, double x, double y)
    {
        int best = -1; double bd = double.MaxValue;
        foreach (var kv in PointsOf(e)) { double d = D2(kv.Value, x, y); if (d < bd) { bd = d; best = kv.Key; } }
        return best;
    }

    /// <summary>
    /// A line is always segment 1000. On a polyline, bulged (curved) segments are skipped, and a
    /// closed polyline also includes its closing segment. -1 means no straight segment was found.
    /// </summary>
    public static int NearestSeg(Entity e, double x, double y)
    {
        if (e is Line) return 1000;
        if (e is not LwPolyline p || p.Vertices.Count < 2) return -1;
        var v = Vars(e); int n = p.IsClosed ? p.Vertices.Count : p.Vertices.Count - 1, best = -1; double bd = double.MaxValue;
        for (int k = 0; k < n; k++)
        {
            if (Math.Abs(p.Vertices[k].Bulge) > 1e-9) continue;
            Seg(e, v, 1000 + k, out var a, out var b);
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            // t is clamped to [0,1], so the distance is to the segment itself and not to the
            // infinite line.
            double t = l2 > 0 ? Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / l2, 0, 1) : 0;
            double d = D2(new XY(a.X + t * dx, a.Y + t * dy), x, y);
            if (d < bd) { bd = d; best = 1000 + k; }
        }
        return best;
    }

    public static XY? PointOf(CadDocument doc, Ref r)
    {
        var e = Ent(doc, r.H);
        return e == null || !Supported(e) ? null : Pt(e, Vars(e), r.Sub);
    }

    /// <summary>
    /// Gives 0 when the handle is not a circle or arc.
    /// </summary>
    public static double RadiusOf(CadDocument doc, ulong h) => Ent(doc, h) is Circle c ? c.Radius : 0;

    public static void SegEnds(CadDocument doc, Ref r, out XY a, out XY b)
    {
        var e = Ent(doc, r.H);
        // Both ends stay at the origin when the entity is missing.
        a = b = new XY();
        if (e != null) Seg(e, Vars(e), r.Sub, out a, out b);
    }

    /// <summary>Chỗ đặt ký hiệu: điểm của phần, giữa đoạn, hoặc đỉnh trên của đường tròn.</summary>
    public static XY? Anchor(CadDocument doc, Ref r)
    {
        var e = Ent(doc, r.H);
        if (e == null || !Supported(e)) return null;
        var v = Vars(e);
        // Sub 3000 (the whole circle) puts the symbol at the top of the circle.
        if (r.Sub == 3000 && e is Circle) return new XY(v[0], v[1] + v[2]);
        if (r.Sub >= 1000 && r.Sub < 2000) { Seg(e, v, r.Sub, out var a, out var b); return new XY((a.X + b.X) / 2, (a.Y + b.Y) / 2); }
        return Pt(e, v, r.Sub);
    }

    /// <summary>
    /// Mirrors p about the foot of its perpendicular on line ab. When a equals b, t is 0, so p is
    /// mirrored through a.
    /// </summary>
    static XY Reflect(XY p, XY a, XY b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        double t = l2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2 : 0;
        double fx = a.X + t * dx, fy = a.Y + t * dy;
        return new XY(2 * fx - p.X, 2 * fy - p.Y);
    }

    /// <summary>Đối xứng hai đoạn: 0 khi ảnh đầu đoạn 1 qua trục gần đầu đoạn 2 hơn, 1 khi gần cuối.</summary>
    public static double SymPairing(CadDocument doc, Ref r0, Ref r1, Ref axis)
    {
        // Point references have no pairing to choose, so they give 0.
        if (r0.Sub < 1000 || r0.Sub >= 2000 || r1.Sub < 1000 || r1.Sub >= 2000) return 0;
        SegEnds(doc, r0, out var a0, out _); SegEnds(doc, r1, out var a1, out var b1); SegEnds(doc, axis, out var xa, out var xb);
        var m = Reflect(a0, xa, xb);
        // Residuals reads this value from V of an SY constraint: 0 pairs start with start and end
        // with end, 1 pairs them crosswise.
        return D2(m, a1.X, a1.Y) <= D2(m, b1.X, b1.Y) ? 0 : 1;
    }

    /// <summary>Giá trị hiện tại của ràng buộc kích thước; tgt giữ chiều (dấu) của nó.</summary>
    public static double Measure(CadDocument doc, Cons k, out double tgt)
    {
        var es = k.Refs.Select(r => Ent(doc, r.H)).ToList();
        var vs = es.Select(e => e == null ? Array.Empty<double>() : Vars(e)).ToList();
        return Value(k, es, vs, out tgt);
    }

    /// <summary>
    /// DAN is atan2(cross, dot) of the two segment directions, returned in degrees with its sign in
    /// tgt: +X to +Y gives 90 and tgt 1. DA returns the plain distance and leaves tgt at 0.
    /// </summary>
    static double Value(Cons k, List<Entity> es, List<double[]> vs, out double tgt)
    {
        tgt = 0;
        switch (k.Type)
        {
            case "DR": return vs[0][2];
            case "DD": return 2 * vs[0][2];
            case "DAN":
            {
                Seg(es[0], vs[0], k.Refs[0].Sub, out var a, out var b); Seg(es[1], vs[1], k.Refs[1].Sub, out var c, out var d);
                double ang = Math.Atan2((b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X), (b.X - a.X) * (d.X - c.X) + (b.Y - a.Y) * (d.Y - c.Y));
                tgt = ang < 0 ? -1 : 1;
                return Math.Abs(ang) * 180 / Math.PI;
            }
            default:
            {
                var p = Pt(es[0], vs[0], k.Refs[0].Sub); var q = Pt(es[1], vs[1], k.Refs[1].Sub);
                // DH and DV return magnitudes; tgt records whether the second point lies left of
                // or below the first.
                if (k.Type == "DH") { tgt = q.X < p.X ? -1 : 1; return Math.Abs(q.X - p.X); }
                if (k.Type == "DV") { tgt = q.Y < p.Y ? -1 : 1; return Math.Abs(q.Y - p.Y); }
                return Math.Sqrt(D2(p, q.X, q.Y));
            }
        }
    }

    // ------------------------------------------------------------------ biểu thức

    static readonly Regex Ident = new(@"(?<![A-Za-z0-9_.])[A-Za-z_][A-Za-z0-9_]*");
    /// <summary>
    /// Names left for CalcValue to handle, matched case-insensitively.
    /// </summary>
    static readonly HashSet<string> Funcs = new(StringComparer.OrdinalIgnoreCase)
    { "pi", "e", "sin", "cos", "tan", "asin", "acos", "atan", "sqrt", "sqr", "abs", "ln", "log", "exp", "round", "trunc", "d2r", "r2d" };

    /// <summary>Tính biểu thức với tham số env (tên → giá trị); trả lỗi hoặc null.</summary>
    public static string Eval(string text, Dictionary<string, double> env, out double v)
    {
        // Each known parameter is replaced by its value in parentheses, so "-a" with a = -2
        // becomes "-(-2)". Only the first unknown name is reported.
        v = 0; string err = null;
        var s = Ident.Replace(text ?? "", m =>
        {
            if (env != null && env.TryGetValue(m.Value, out var x)) return "(" + x.ToString("R", IC) + ")";
            if (!Funcs.Contains(m.Value)) err ??= "không có tham số " + m.Value;
            return m.Value;
        });
        if (err != null) return err;
        // Exceptions from CalcValue come back as their message, and infinite or NaN results count
        // as an error.
        try { v = ScriptCmds.CalcValue(s); }
        catch (Exception ex) { return ex.Message; }
        return double.IsFinite(v) ? null : "không ra số";
    }

    /// <summary>Tính lại các tham số có biểu thức theo thứ tự phụ thuộc; lỗi đầu tiên hoặc vòng lặp.</summary>
    public static string EvalExprs(List<Cons> all)
    {
        // Evaluates in passes. Example: a = "b*2" and b = "3" → pass 0 evaluates b; pass 1 then
        // sees b = 3 and sets a = 6. The new V values are written immediately, so later passes
        // read them.
        var dims = all.Where(k => k.IsDim).ToList();
        var todo = dims.Where(k => k.Expr.Length > 0).ToList();
        for (int pass = 0; todo.Count > 0; pass++)
        {
            var names = new HashSet<string>(todo.Select(k => k.Name), StringComparer.OrdinalIgnoreCase);
            // A constraint is ready when its expression names no other pending parameter. Its own
            // name does not block it, but the env below excludes the constraint itself.
            var ready = todo.Where(k => !Ident.Matches(k.Expr).Any(m => names.Contains(m.Value) && !string.Equals(m.Value, k.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (ready.Count == 0) return "biểu thức vòng quanh: " + string.Join(", ", todo.Select(k => k.Name));
            foreach (var k in ready)
            {
                // When two dimensions share a name, the first in the list supplies the value.
                var env = dims.Where(o => o.Key != k.Key && o.Name.Length > 0).GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().V, StringComparer.OrdinalIgnoreCase);
                var e = Eval(k.Expr, env, out double v);
                if (e != null) return k.Name + ": " + e;
                k.V = v;
                todo.Remove(k);
            }
        }
        return null;
    }

    /// <summary>Các ràng buộc nối với seeds qua hình dùng chung (bắc cầu).</summary>
    public static List<Cons> Component(List<Cons> all, IEnumerable<Cons> seeds)
    {
        // Flood fill over shared handles: a constraint touching any collected handle joins, and
        // its handles widen the set until a pass adds nothing.
        var hs = new HashSet<ulong>(seeds.SelectMany(k => k.Refs.Select(r => r.H)));
        var o = new List<Cons>(); var left = all.ToList();
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var k in left.ToList())
                if (k.Refs.Any(r => hs.Contains(r.H)))
                {
                    o.Add(k); left.Remove(k); grew = true;
                    foreach (var r in k.Refs) hs.Add(r.H);
                }
        }
        // Seeds not found in all are still returned, after the discovered constraints.
        foreach (var s in seeds) if (!o.Contains(s)) o.Add(s);
        return o;
    }

    // ------------------------------------------------------------------ giải

    static double Cross(XY a, XY b, XY c, XY d) => (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
    static double Len(XY a, XY b) => Math.Sqrt(D2(a, b.X, b.Y));

    /// <summary>
    /// Appends values that are zero when the constraint holds. side keeps per-constraint state for
    /// the length of one solve.
    /// </summary>
    static void Residuals(Cons k, List<Entity> es, List<double[]> vs, List<double> o, Dictionary<Cons, double> side)
    {
        XY P(int i) => Pt(es[i], vs[i], k.Refs[i].Sub);
        void S(int i, out XY a, out XY b) => Seg(es[i], vs[i], k.Refs[i].Sub, out a, out b);
        double R(int i) => vs[i][2];
        switch (k.Type)
        {
            // H makes a segment's rise zero; V makes its run zero.
            case "H": { S(0, out var a, out var b); o.Add(b.Y - a.Y); break; }
            case "V": { S(0, out var a, out var b); o.Add(b.X - a.X); break; }
            case "PA": case "PE":
            {
                S(0, out var a, out var b); S(1, out var c, out var d);
                double l = Math.Max(1e-12, Len(a, b));
                // Dividing by the first length makes PA equal to |cd|·sin and PE equal to |cd|·cos
                // of the angle between the segments, so both are measured in length units.
                o.Add(k.Type == "PA" ? Cross(a, b, c, d) / l : ((b.X - a.X) * (d.X - c.X) + (b.Y - a.Y) * (d.Y - c.Y)) / l);
                break;
            }
            // C and CON share one residual: both referenced points, or centres, coincide.
            case "C": case "CON": { var p = P(0); var q = P(1); o.Add(q.X - p.X); o.Add(q.Y - p.Y); break; }
            case "COL":
            {
                S(0, out var a, out var b); S(1, out var c, out var d); double l = Math.Max(1e-12, Len(a, b));
                // Both ends of the second segment must lie on the line through the first.
                o.Add(Cross(a, b, a, c) / l); o.Add(Cross(a, b, a, d) / l);
                break;
            }
            case "EQ":
                // Sub 3000 on the first reference compares radii; otherwise it compares segment
                // lengths.
                if (k.Refs[0].Sub == 3000) o.Add(R(1) - R(0));
                else { S(0, out var a, out var b); S(1, out var c, out var d); o.Add(Len(c, d) - Len(a, b)); }
                break;
            case "T":
            {
                // ci is -1 for two circles, else the index of the circle. For two circles, the
                // centre distance must equal the sum of the radii, or their difference when V < 0.
                int ci = k.Refs[0].Sub == 3000 && k.Refs[1].Sub == 3000 ? -1 : k.Refs[0].Sub == 3000 ? 0 : 1;
                if (ci < 0)
                {
                    var p = P(0); var q = P(1); double d = Len(p, q);
                    o.Add(d - (k.V < 0 ? Math.Abs(R(0) - R(1)) : R(0) + R(1)));
                }
                else
                {
                    // Khoảng cách có dấu từ tâm tới đường, giữ phía tâm nằm lúc bắt đầu giải.
                    S(1 - ci, out var a, out var b); var c = P(ci);
                    double cr = Cross(a, b, a, c) / Math.Max(1e-12, Len(a, b));
                    // The sign is fixed on the first evaluation within a solve, so the centre
                    // cannot jump to the other side of the line during iterations.
                    if (!side.TryGetValue(k, out var sg)) side[k] = sg = cr < 0 ? -1 : 1;
                    o.Add(sg * cr - R(ci));
                }
                break;
            }
            // F pins a point at (V, V2).
            case "F": { var p = P(0); o.Add(p.X - k.V); o.Add(p.Y - k.V2); break; }
            // For each point pair, the midpoint must lie on the axis and the joining vector must
            // be perpendicular to it. Two whole circles must also have equal radii.
            case "SY":
            {
                S(2, out var xa, out var xb); double l = Math.Max(1e-12, Len(xa, xb));
                void Pair(XY p, XY q)
                {
                    var m = new XY((p.X + q.X) / 2, (p.Y + q.Y) / 2);
                    o.Add(Cross(xa, xb, xa, m) / l);
                    o.Add(((q.X - p.X) * (xb.X - xa.X) + (q.Y - p.Y) * (xb.Y - xa.Y)) / l);
                }
                bool seg0 = k.Refs[0].Sub >= 1000 && k.Refs[0].Sub < 2000;
                if (seg0)
                {
                    S(0, out var a, out var b); S(1, out var c, out var d);
                    if (k.V == 0) { Pair(a, c); Pair(b, d); } else { Pair(a, d); Pair(b, c); }
                }
                else
                {
                    Pair(P(0), P(1));
                    if (k.Refs[0].Sub == 3000 && k.Refs[1].Sub == 3000) o.Add(R(1) - R(0));
                }
                break;
            }
            case "DR": o.Add(R(0) - k.V); break;
            case "DD": o.Add(2 * R(0) - k.V); break;
            case "DA": o.Add(Len(P(0), P(1)) - k.V); break;
            // V is a magnitude, and a negative V2 flips it, so the direction recorded by Measure
            // is kept.
            case "DH": o.Add(P(1).X - P(0).X - (k.V2 < 0 ? -k.V : k.V)); break;
            case "DV": o.Add(P(1).Y - P(0).Y - (k.V2 < 0 ? -k.V : k.V)); break;
            case "DAN":
            {
                S(0, out var a, out var b); S(1, out var c, out var d);
                double ang = Math.Atan2(Cross(a, b, c, d), (b.X - a.X) * (d.X - c.X) + (b.Y - a.Y) * (d.Y - c.Y));
                // IEEERemainder wraps the error into [-π, π], so 359° against 1° counts as 2°.
                // Multiplying by the second length (at least 1) weighs the angle like a distance.
                double want = (k.V2 < 0 ? -1 : 1) * k.V * Math.PI / 180, r = ang - want;
                r = Math.IEEERemainder(r, 2 * Math.PI);
                o.Add(r * Math.Max(1, Len(c, d)));
                break;
            }
        }
    }

    /// <summary>Giải nhóm ràng buộc: bước Gauss–Newton chuẩn nhỏ nhất trên các biến không "nặng"
    /// (heavy(e, i) = giữ biến i của hình e, khi còn giải được). Ok khi mọi phần dư dưới 1e-7 lần cỡ hình.</summary>
    public static Result Solve(CadDocument doc, List<Cons> comp, Func<Entity, int, bool> heavy)
    {
        var res = new Result();
        var hs = comp.SelectMany(k => k.Refs.Select(r => r.H)).Distinct().ToList();
        var ents = new Dictionary<ulong, Entity>(); var vals = new Dictionary<ulong, double[]>();
        foreach (var h in hs)
        {
            var e = Ent(doc, h);
            // The whole group fails if any referenced shape is gone or unsupported.
            if (e == null || !Supported(e)) { res.Why = "ràng buộc trỏ tới đối tượng không còn"; return res; }
            ents[h] = e; vals[h] = Vars(e);
        }
        // Biến tự do: (hình, chỉ số) không nặng.
        var free = new List<(ulong h, int i)>();
        // Without heavy, every variable is free.
        foreach (var h in hs)
            for (int i = 0; i < vals[h].Length; i++)
                if (heavy == null || !heavy(ents[h], i)) free.Add((h, i));
        var side = new Dictionary<Cons, double>();
        List<double> F()
        {
            var o = new List<double>();
            foreach (var k in comp) Residuals(k, k.Refs.Select(r => ents[r.H]).ToList(), k.Refs.Select(r => vals[r.H]).ToList(), o, side);
            return o;
        }
        // Example: coordinates up to 5000 give an early stop below 5e-9 and success below 5e-4.
        double scale = Math.Max(1, vals.Values.SelectMany(v => v).Select(Math.Abs).DefaultIfEmpty(1).Max());
        double tol = 1e-12 * scale;
        var r0 = F();
        // At most 100 iterations.
        for (int it = 0; it < 100 && r0.Count > 0 && r0.Max(Math.Abs) > tol; it++)
        {
            int m = r0.Count, n = free.Count;
            if (n == 0) break;
            var J = new double[m, n];
            for (int j = 0; j < n; j++)
            {
                // Central difference with a step relative to the value's size; each variable is
                // restored after both probes.
                var (h, i) = free[j]; double x0 = vals[h][i], dh = 1e-7 * Math.Max(1, Math.Abs(x0));
                vals[h][i] = x0 + dh; var rp = F(); vals[h][i] = x0 - dh; var rm = F(); vals[h][i] = x0;
                for (int q = 0; q < m; q++) J[q, j] = (rp[q] - rm[q]) / (2 * dh);
            }
            // Δ = −Jᵀ (J Jᵀ + λI)⁻¹ r : bước chuẩn nhỏ nhất, λ nhỏ cho hệ suy biến.
            var A = new double[m, m];
            for (int a = 0; a < m; a++)
                for (int b = 0; b < m; b++) { double s = 0; for (int j = 0; j < n; j++) s += J[a, j] * J[b, j]; A[a, b] = s; }
            double tr = 0; for (int a = 0; a < m; a++) tr += A[a, a];
            // λ is 1e-12 times the average diagonal, which keeps rank-deficient systems solvable.
            for (int a = 0; a < m; a++) A[a, a] += 1e-12 * Math.Max(tr / m, 1e-30);
            // y solves (JJᵀ + λI)y = r, and the step Jᵀy is the smallest change that cancels r to
            // first order.
            var y = SolveDense(A, r0.ToArray());
            if (y == null) break;
            double step = 1;
            double n0 = r0.Sum(x => x * x);
            var save = free.Select(f => vals[f.h][f.i]).ToArray();
            // Halves the step until the sum of squares drops. After 20 failures it restores the
            // saved values and ends the loop by setting it to 100.
            for (int tries = 0; tries < 20; tries++)
            {
                for (int j = 0; j < n; j++)
                {
                    double s = 0; for (int a = 0; a < m; a++) s += J[a, j] * y[a];
                    vals[free[j].h][free[j].i] = save[j] - step * s;
                }
                var r1 = F();
                if (r1.Sum(x => x * x) < n0) { r0 = r1; break; }
                if (tries == 19) { for (int j = 0; j < n; j++) vals[free[j].h][free[j].i] = save[j]; it = 100; }
                step /= 2;
            }
        }
        // Held shapes are only a preference: when holding them leaves no solution, all may move.
        if (r0.Count > 0 && r0.Max(Math.Abs) > 1e-7 * scale && heavy != null) return Solve(doc, comp, null);
        if (r0.Count > 0 && r0.Max(Math.Abs) > 1e-7 * scale)
        { res.Why = "ràng buộc mâu thuẫn hoặc thiếu bậc tự do (hình giữ nguyên)"; return res; }
        res.Ok = true;
        // The document is not changed here; only vectors that differ from the shapes are returned.
        foreach (var h in hs) if (!vals[h].SequenceEqual(Vars(ents[h]))) res.Vals[h] = vals[h];
        return res;
    }

    /// <summary>
    /// Gaussian elimination with partial pivoting on copies of A and b; null when a pivot falls
    /// below 1e-300.
    /// </summary>
    static double[] SolveDense(double[,] A, double[] b)
    {
        int n = b.Length; var a = (double[,])A.Clone(); var x = (double[])b.Clone();
        for (int k = 0; k < n; k++)
        {
            int p = k; for (int i = k + 1; i < n; i++) if (Math.Abs(a[i, k]) > Math.Abs(a[p, k])) p = i;
            if (Math.Abs(a[p, k]) < 1e-300) return null;
            if (p != k) { for (int c = 0; c < n; c++) (a[k, c], a[p, c]) = (a[p, c], a[k, c]); (x[k], x[p]) = (x[p], x[k]); }
            for (int i = k + 1; i < n; i++)
            {
                double f = a[i, k] / a[k, k]; if (f == 0) continue;
                for (int c = k; c < n; c++) a[i, c] -= f * a[k, c];
                x[i] -= f * x[k];
            }
        }
        // Back substitution on the upper-triangular result.
        for (int k = n - 1; k >= 0; k--) { double s = x[k]; for (int c = k + 1; c < n; c++) s -= a[k, c] * x[c]; x[k] = s / a[k, k]; }
        return x;
    }

    /// <summary>Ghi hình mới của lời giải vào bản vẽ, một bước hoàn tác.</summary>
    public static void Apply(CadEditor ed, Result r, string label)
    {
        // Does nothing on a failed or empty result, and shapes deleted since the solve are
        // dropped.
        if (r == null || !r.Ok || r.Vals.Count == 0) return;
        var ents = r.Vals.Keys.Select(h => Ent(ed.Doc, h)).Where(e => e != null).ToList();
        // The old vectors are captured before the redo action runs, so undo restores exactly what
        // was drawn.
        var before = ents.ToDictionary(e => e.Handle, Vars);
        ed.RunFn(label, () => { foreach (var e in ents) SetVars(e, r.Vals[e.Handle]); },
            () => { foreach (var e in ents) SetVars(e, before[e.Handle]); }, ents);
    }
}
