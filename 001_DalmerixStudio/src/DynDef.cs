/*
 * Reads a dynamic block's evaluation graph once per BlockRecord and sorts its nodes into typed
 * parameter lists, a lookup-action map and per-connection action buckets, collecting every node or
 * entity type it cannot handle into Unsupported. Of is the entry point, and the result is cached
 * weakly for as long as the block lives, so Forget must be called after the block's graph or
 * lookup tables change. Defaults builds a DynValues from the parameters' stored geometry,
 * SetLookup pushes a chosen lookup row into the other parameters' values, and LookupValue works
 * backwards to find the row that the current values match.
 */
using System.Runtime.CompilerServices;
using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;
using EvaluationExpression = ACadSharp.Objects.Evaluations.EvaluationExpression;

namespace Dalmerix.Studio;

/// <summary>Chuyển hình khối động thành danh mục (tên code) để RunJig + draw.js dựng y chiều TS.
/// Danh mục, các tham số/hành vi và giá trị lookup suy trực tiếp từ BlockRecord; KHÔNG suy từ tên khối.</summary>
public sealed class DynDef
{
    public readonly BlockRecord Block;
    public readonly List<Entity> Ents;
    /// <summary>
    /// Holds only nodes that have an expression, keyed by node id, while GraphIds holds every node
    /// id, so the two differ exactly by the expression-less nodes.
    /// </summary>
    public readonly Dictionary<int, EvaluationExpression> Node = new();
    public readonly HashSet<int> GraphIds = new();
    public readonly List<BlockLinearParameter> Linear = new();
    public readonly List<BlockFlipParameter> Flips = new();
    public readonly List<BlockVisibilityParameter> Vis = new();
    public readonly List<BlockPointParameter> Points = new();
    public readonly List<BlockPolarParameter> Polars = new();
    public readonly List<BlockRotationParameter> Rotations = new();
    public readonly List<BlockLookupParameter> Lookups = new();
    /// <summary>
    /// Keyed by the lookup action's own id, which is what BlockLookupParameter.ActionId refers to.
    /// </summary>
    public readonly Dictionary<int, BlockLookupAction> LookActs = new();
    public readonly List<BlockXYParameter> XYs = new();
    public readonly List<BlockArrayAction> Arrays = new();
    /// <summary>
    /// Stretch, move, rotation, scale and polar-stretch actions, grouped by the id of the
    /// connection that drives them; array and flip actions are kept in their own lists instead.
    /// </summary>
    public readonly Dictionary<int, List<BlockAction>> ByParam = new();
    public readonly List<BlockFlipAction> FlipActs = new();
    /// <summary>
    /// Same grouping as ByParam, but for actions whose connection name starts with "Base".
    /// </summary>
    public readonly Dictionary<int, List<BlockAction>> ByParamBase = new();
    /// <summary>
    /// Comma-joined, alphabetically sorted list of unhandled node and entity kinds, or null when
    /// everything in the block is recognised.
    /// </summary>
    public readonly string? Unsupported;
    /// <summary>
    /// True for nodes that are in the graph but carry no expression, which the constructor reports
    /// as constraint or attribute-table parameters.
    /// </summary>
    public bool IsForeignNode(int id) => GraphIds.Contains(id) && !Node.ContainsKey(id);

    /// <summary>
    /// Weak keys let an entry disappear together with its BlockRecord; a null value is never stored
    /// because Of returns before the factory for blocks without a graph.
    /// </summary>
    private static readonly ConditionalWeakTable<BlockRecord, DynDef?> cache = new();

    public static DynDef? Of(BlockRecord? b)
    {
        if (b?.EvaluationGraph is null) return null;
        return cache.GetValue(b, x => new DynDef(x));
    }
    /// <summary>Bỏ bản lưu theo block — dùng khi cấu trúc bên dưới (lookup/tham số) vừa đổi.</summary>
    public static void Forget(BlockRecord? b) { if (b != null) cache.Remove(b); }

    private DynDef(BlockRecord b)
    {
        Block = b;
        Ents = b.Entities.ToList();
        var unsup = new SortedSet<string>();
        // Nodes are visited in Index order so the typed lists keep the graph's declaration order,
        // which Defaults and anything iterating the lists rely on.
        foreach (var n in b.EvaluationGraph.Nodes.OrderBy(n => n.Index))
        {
            GraphIds.Add(n.Id);
            if (n.Expression is null) { unsup.Add("tham số ràng buộc / bảng thuộc tính"); continue; }
            Node[n.Id] = n.Expression;
            switch (n.Expression)
            {
                case BlockLinearParameter p: Linear.Add(p); break;
                case BlockBasePointParameter: break;
                case BlockFlipParameter p: Flips.Add(p); break;
                case BlockVisibilityParameter p: Vis.Add(p); break;
                case BlockPointParameter p: Points.Add(p); break;
                case BlockRotationParameter p: Rotations.Add(p); break;
                case BlockLookupParameter p: Lookups.Add(p); break;
                case BlockLookupAction a: LookActs[a.Id] = a; break;
                case BlockAlignmentParameter: break;
                case BlockXYParameter p: XYs.Add(p); break;
                case BlockPolarParameter p: Polars.Add(p); break;
                // Uses the end connection when it has a non-zero id, otherwise falls back to the
                // base X delta connection.
                case BlockPolarStretchAction p: Add(p.EndConnection?.Id is int and not 0 ? p.EndConnection : p.BaseXDeltaConnection, p); break;
                case BlockArrayAction p: Arrays.Add(p); break;
                case BlockRotationAction p: Add(p.AngleDeltaConnection, p); break;
                case BlockStretchAction p: Add(Conn(p.EndXDeltaConnection, p.EndYDeltaConnection), p); break;
                case BlockMoveAction p: Add(Conn(p.XDeltaConnection, p.YDeltaConnection), p); break;
                case BlockScaleAction p:
                    // A non-default scale type is reported as unsupported, yet the action is still
                    // bucketed.
                    if (p.ScaleType != default) unsup.Add("Scale XY");
                    Add(p.ScaleConnection, p); break;
                case BlockFlipAction p: FlipActs.Add(p); break;
                case BlockGrip: case BlockGripLocationComponent: break;
                default: unsup.Add(n.Expression.GetType().Name.Replace("Block", "")); break;
            }
        }
        foreach (var e in Ents)
            if (e is not (Line or LwPolyline or Circle or Hatch or Wipeout or Solid or TextEntity or MText or Point) && (e is not Insert || e is TableEntity)) // block-ref con (vd. SETTING O) là trang trí
                unsup.Add("hình " + e.GetType().Name);
        Unsupported = unsup.Count > 0 ? string.Join(", ", unsup) : null;
    }

    /// <summary>
    /// Picks the X connection unless it is null or has id 0, then the Y one; an action driven only
    /// along Y is thus still bucketed.
    /// </summary>
    private static EvalConnection? Conn(EvalConnection? x, EvalConnection? y) => x is null || x.Id == 0 ? y : x;
    private void Add(EvalConnection? c, BlockAction a)
    {
        if (c is null) return;
        // Base1/Base2 là gốc lưới thủ công, không cùng hệ độ lệch với tham số X/Y.
        var d = c.Name is not null && c.Name.StartsWith("Base", StringComparison.OrdinalIgnoreCase) ? ByParamBase : ByParam;
        // Creates the bucket on first use, so each connection id maps to one list in insertion
        // order.
        if (!d.TryGetValue(c.Id, out var l)) d[c.Id] = l = [];
        l.Add(a);
    }

    /// <summary>Giá trị mặc định (đúng thứ tự khai báo Params) — lưới + giá trị TS nếu chạy dynBlock unset.</summary>
    public DynValues Defaults()
    {
        var v = new DynValues();
        // Each linear default is the planar distance between its two points; Z is ignored by Dist.
        foreach (var p in Linear) v.Lin[p.Id] = Dist(p.FirstPoint, p.SecondPoint);
        foreach (var p in Flips) v.Flip[p.Id] = false;
        foreach (var p in Vis) v.Vis[p.Id] = DefState(p);
        foreach (var p in Points) v.Pt[p.Id] = new XY(p.Location.X, p.Location.Y);
        // Passing -1 as the normal means the sign is never flipped for defaults.
        foreach (var p in Rotations) v.Rot[p.Id] = RotValue(p.FirstPoint, p.SecondPoint, p.Point, -1);
        foreach (var p in XYs) v.XYd[p.Id] = new XY(p.SecondPoint.X - p.FirstPoint.X, p.SecondPoint.Y - p.FirstPoint.Y);
        // A polar parameter stores its length in Lin and its angle in Rot under the same id.
        foreach (var p in Polars) { v.Lin[p.Id] = Dist(p.FirstPoint, p.SecondPoint); v.Rot[p.Id] = PolarAngle(p.FirstPoint, p.SecondPoint); }
        // Lookups are resolved last because LookupValue reads the linear, flip, visibility and
        // rotation values filled in above.
        foreach (var p in Lookups) v.Look[p.Id] = LookupValue(v, p);
        return v;
    }
    public static double PolarAngle(XYZ b, XYZ e)
    {
        // Maps atan2 into [0, 2π) and snaps values within 1e-12 of 2π to 0; for example, a
        // direction of (0, -1) gives -π/2, which becomes 3π/2.
        var a = Math.Atan2(e.Y - b.Y, e.X - b.X); if (a < 0) a += 2 * Math.PI; return a > 2 * Math.PI - 1e-12 ? 0 : a;
    }

    /// <summary>Chọn bảng lookup của tham số — ưu tiên cột chứa chính tham số đó, không chỉ action đầu tiên.</summary>
    public BlockLookupAction? LookupTable(BlockLookupParameter? lk)
    {
        if (lk is null) return null;
        // The action named by ActionId wins only if it really has a lookup-property column for
        // this parameter; otherwise any action holding such a column is taken.
        if (LookActs.TryGetValue(lk.ActionId, out var t) && t.Columns.Any(c => c.IsLookupProperty && c.NodeId == lk.Id)) return t;
        return LookActs.Values.FirstOrDefault(x => x.Columns.Any(c => c.IsLookupProperty && c.NodeId == lk.Id));
    }
    private static BlockLookupAction.ColumnData? LookCol(BlockLookupAction? t, BlockLookupParameter lk) =>
        t?.Columns.FirstOrDefault(c => c.IsLookupProperty && c.NodeId == lk.Id);

    public List<string> LookupChoices(BlockLookupParameter lk)
    {
        // Empty row names are dropped and repeats collapse to one entry, so the list can be
        // shorter than the table.
        var c = LookCol(LookupTable(lk), lk); return c?.Rows.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList() ?? [];
    }
    /// <summary>Lookup single-axis: chọn hàng theo tên. Lỗi chọn → false, mặc định giữ nguyên.</summary>
    public bool SetLookup(DynValues v, BlockLookupParameter lk, string value, int depth = 0)
    {
        var action = LookupTable(lk);
        // Depth is capped at 8 because a lookup column may feed another lookup parameter, and
        // chains could otherwise recurse without end.
        var c = LookCol(action, lk); if (c is null || depth > 8) return false;
        var i = c.Rows.FindIndex(s => string.Equals(s, value, StringComparison.Ordinal));
        // An exact ordinal match is preferred; the case-insensitive match is only a fallback, so
        // "Big" and "BIG" rows resolve to the exact one when it exists.
        if (i < 0) i = c.Rows.FindIndex(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        // The column is non-null here, which implies the action was found.
        foreach (var inp in action!.Columns)
            if (!inp.IsLookupProperty && i < inp.Rows.Count)
                SetInput(v, inp, inp.Rows[i], depth);
        v.Look[lk.Id] = c.Rows[i];
        return true;
    }
    private void SetInput(DynValues v, BlockLookupAction.ColumnData c, string s, int depth)
    {
        if (string.IsNullOrEmpty(s) || !Node.TryGetValue(c.NodeId, out var node)) return;
        switch (node)
        {
            case BlockLinearParameter p:
                // A lookup-set length is recorded in Forced in addition to its value.
                if (LookNum(s, out var d)) { v.Lin[p.Id] = d; v.Forced.Add(p.Id); }
                break;
            case BlockVisibilityParameter p:
                // The state key is stored in its own spelling, not in the spelling of the table
                // cell.
                if (p.States.Keys.FirstOrDefault(k => string.Equals(k, s, StringComparison.OrdinalIgnoreCase)) is { } name) v.Vis[p.Id] = name;
                break;
            case BlockFlipParameter p: v.Flip[p.Id] = string.Equals(s, p.FlippedStateName, StringComparison.OrdinalIgnoreCase) || s == "1"; break;
            case BlockRotationParameter p:
                // Degrees become radians in [0, 2π); for example, -90 gives -π/2 % 2π = -π/2, then
                // +2π = 3π/2.
                if (LookNum(s, out var a)) { var r = a * Math.PI / 180 % (2 * Math.PI); v.Rot[p.Id] = r < 0 ? r + 2 * Math.PI : r; }
                break;
            case BlockLookupParameter p: SetLookup(v, p, s, depth + 1); break;
        }
    }

    /// <summary>Hàng đầu tiên mà mọi cột đầu vào khớp giá trị hiện tại; không có → tên unmatched hoặc "Custom".</summary>
    public string LookupValue(DynValues v, BlockLookupParameter lk, int depth = 0)
    {
        var t = LookupTable(lk); var c = LookCol(t, lk); if (c is null) return "";
        var inputs = t!.Columns.Where(z => !z.IsLookupProperty).ToList();
        for (var i = 0; i < c.Rows.Count; i++)
            if (inputs.Count > 0 && inputs.All(z => i < z.Rows.Count && Matches(v, z, z.Rows[i], depth)))
                return c.Rows[i];
        return c.UnmatchedName is { Length: > 0 } name ? name : "Custom";
    }
    private bool Matches(DynValues v, BlockLookupAction.ColumnData c, string s, int depth)
    {
        // Columns pointing at unknown nodes, and node types not listed below, never block a match.
        if (!Node.TryGetValue(c.NodeId, out var node)) return true;
        switch (node)
        {
            case BlockLinearParameter p: return v.Lin.TryGetValue(p.Id, out var x) && NumMatch(s, x);
            case BlockVisibilityParameter p: return v.Vis.TryGetValue(p.Id, out var vs) && string.Equals(vs, s, StringComparison.OrdinalIgnoreCase);
            case BlockFlipParameter p:
            {
                var on = v.Flip.TryGetValue(p.Id, out var b) && b;
                return string.Equals(s, on ? p.FlippedStateName : p.BaseStateName, StringComparison.OrdinalIgnoreCase) || s == (on ? "1" : "0");
            }
            // Stored radians are converted back to degrees because table cells hold degrees.
            case BlockRotationParameter p: return v.Rot.TryGetValue(p.Id, out var r) && NumMatch(s, r * 180 / Math.PI);
            // Beyond depth 8 a nested lookup counts as a mismatch.
            case BlockLookupParameter p: return depth < 8 && string.Equals(LookupValue(v, p, depth + 1), s, StringComparison.OrdinalIgnoreCase);
            default: return true;
        }
    }
    // Culture-invariant: LookupTableNumber "1" = "1.0" đều khớp, parse fail = mismatch (không ném FormatException).
    private static bool LookNum(string s, out double d) =>
        double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
    private static bool NumMatch(string s, double d)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return false;
        // Tolerance is relative with a floor of 1e-6: for b = 1000 it is 1e-3, and for b = 0.5 it
        // is 1e-6.
        bool Eq(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Abs(b));
        if (LookNum(s, out var v)) return Eq(d, v);
        // Two-character operators are tried before the one-character ones so "<=5" is not read as
        // "<" followed by "=5".
        if (s.StartsWith("<=") && LookNum(s[2..], out v)) return d <= v || Eq(d, v);
        if (s.StartsWith(">=") && LookNum(s[2..], out v)) return d >= v || Eq(d, v);
        if (s.StartsWith('<') && LookNum(s[1..], out v)) return d < v && !Eq(d, v);
        if (s.StartsWith('>') && LookNum(s[1..], out v)) return d > v && !Eq(d, v);
        // Interval form such as "(2,5]" means above 2 and at most 5; an empty bound as in "[,10)"
        // is unbounded.
        if ((s[0] is '(' or '[') && s[^1] is ')' or ']')
        {
            var parts = s[1..^1].Split(',', 2);
            if (parts.Length == 2)
            {
                var lo = parts[0].Trim();
                var hi = parts[1].Trim();
                double lv = double.NegativeInfinity, uv = double.PositiveInfinity;
                if ((lo == "" || LookNum(lo, out lv)) && (hi == "" || LookNum(hi, out uv)))
                {
                    if (lo == "") lv = double.NegativeInfinity;
                    if (hi == "") uv = double.PositiveInfinity;
                    var lok = s[0] == '[' ? d >= lv || Eq(d, lv) : d > lv && !Eq(d, lv);
                    var hik = s[^1] == ']' ? d <= uv || Eq(d, uv) : d < uv && !Eq(d, uv);
                    return lok && hik;
                }
            }
        }
        return false;
    }
    private static string? DefState(BlockVisibilityParameter p)
    {
        foreach (var state in p.States.Values)
        {
            var on = new HashSet<Entity>(state.Entities, ReferenceEqualityComparer.Instance);
            // A state matches when every entity controlled by the parameter is invisible exactly
            // when it is absent from that state, compared by reference.
            if (p.Entities.All(e => e.IsInvisible != on.Contains(e))) return state.Name;
        }
        // With no exact match the first state is taken, or null when there are no states.
        return p.States.Values.FirstOrDefault()?.Name;
    }
    public static double Dist(XYZ a, XYZ b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static double RotValue(XYZ b, XYZ end, XYZ refPt, double normalZ)
    {
        var d = Math.Atan2(end.Y - b.Y, end.X - b.X) - Math.Atan2(refPt.Y - b.Y, refPt.X - b.X);
        // A positive normal Z reverses the direction of the measured angle.
        if (normalZ > 0) d = -d;     // OCS mirror (whole-drawing flip): DIST_ANG ngược chiều
        // For b at the origin, ref (1,0) and end (0,1), d = π/2 - 0 = π/2, already in range.
        d %= 2 * Math.PI; if (d < 0) d += 2 * Math.PI;
        return d > 2 * Math.PI - 1e-12 ? 0 : d;
    }
}
