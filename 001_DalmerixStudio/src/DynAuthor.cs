/*
 * Authors a dynamic block on an open drawing, in three stages. Start reads the block's evaluation
 * graph into a DynModel. The Add, Vis and RemoveParam methods check their input and return an
 * error string, or null on success. They record each accepted change through Step as an undoable
 * edit of the model: pending ops, old node ids marked removed, and visibility states. Build turns
 * the model into a new EvaluationGraph. Commit writes that graph together with XData and hide
 * flags as a single editor step, then recomputes the inserts that use the block. Keys are "E" +
 * node Id for parameters already in the graph and "N" + a sequence number for new ones.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using CV = ACadSharp.Objects.Evaluations.EvaluationExpression;

namespace Dalmerix.Studio;

/// <summary>
/// Soạn Block động trên bản vẽ đang mở: thêm/xóa tham số, hành động, trạng thái
/// hiển thị rồi dựng lại graph đánh giá của block.
/// </summary>
public static class DynAuthor
{
    /// <summary>
    /// XData application name for the definition's true-name record. When the block has none,
    /// Commit creates one holding a single string with the block's name.
    /// </summary>
    public const string TrueNameApp = "AcDbDynamicBlockTrueName";
    /// <summary>
    /// XData application name for the definition's GUID record. When the block has none, Commit
    /// creates one holding a new GUID, upper-cased and wrapped in braces.
    /// </summary>
    public const string GuidApp = "AcDbDynamicBlockGUID";
    /// <summary>
    /// Key under which the DynamicBlockPurgePreventer sits in the block's extension dictionary. Put
    /// removes and adds it together with the graph, so it is only present while a graph is.
    /// </summary>
    public const string PurgeName = "AcDbDynamicBlockRoundTripPurgePreventer";
    /// <summary>
    /// Init writes these two values into Value98 and Value99 of every expression that Build
    /// creates.
    /// </summary>
    const int V98 = 0x21, V99 = 0xE4;
    /// <summary>
    /// Build stores this as the starting EvaluatedValue of the UpdatedEnd X and Y grip location
    /// components of linear, rotation, XY and polar parameters. All other components start at 0.
    /// </summary>
    const double Unset = 1.7976931348623145E+99;

    /// <summary>Định nghĩa block → mô hình soạn; nạp các tham số hiển thị sẵn có.</summary>
    public static DynModel Start(BlockRecord b)
    {
        // The model keeps a reference to the block itself, so later steps read and change the live
        // entities.
        var m = new DynModel { B = b };
        // A plain block has no graph; it gets a model with no visibility entries, and every
        // parameter must then be added.
        var g = b.EvaluationGraph;
        if (g != null) foreach (var nd in g.Nodes)
        {
            // Only visibility parameters are loaded into the model. Params reads the other
            // parameters straight from the graph whenever it is called.
            if (nd.Expression is not BlockVisibilityParameter bvs) continue;
            var v = new DynModel.VisM();
            // All is the set of entities this parameter governs. Null entity references left in
            // the graph are skipped here and in the state sets.
            foreach (var e in bvs.Entities) if (e != null) v.All.Add(e);
            foreach (var st in bvs.States.Values)
            {
                v.Order.Add(st.Name);
                // State sets compare by reference, so two entities that compare equal still count
                // separately; the same comparer is used for every set built later.
                v.Sets[st.Name] = new HashSet<Entity>(st.Entities.Where(e => e != null),
                    ReferenceEqualityComparer.Instance);
            }
            // Trạng thái hiện hành: trạng thái khớp cờ ẩn/hiện thực tế.
            v.Cur = v.Order.FirstOrDefault(nm =>
                v.All.All(e => e.IsInvisible != v.Sets[nm].Contains(e)))
                ?? v.Order.FirstOrDefault();
            // When no state's set matches the current hide flags exactly, Cur falls back to the
            // first state, and it stays null when there are no states. The key "E" + node Id is
            // the one Params gives this parameter, so the UI can pass a PInfo key straight to the
            // Vis methods.
            m.Vis["E" + nd.Id] = v;
        }
        return m;
    }
    /// <summary>
    /// Maps an expression to the kind string used throughout this class. The explicit cases come
    /// first and so take precedence; any other BlockParameter gets its type name with "Block" and
    /// "Parameter" removed, e.g. BlockXYParameter → "XY" and BlockLookupParameter → "Lookup".
    /// Actions, grips and components give null, which is how Params skips them.
    /// </summary>
    static string KindOf(CV x) => x switch
    {
        BlockLinearParameter => "Linear", BlockFlipParameter => "Flip",
        BlockVisibilityParameter => "Vis", BlockPointParameter => "Point",
        BlockRotationParameter => "Rotation", BlockParameter => x.GetType().Name.Replace("Block", "").Replace("Parameter", ""),
        _ => null
    };
    /// <summary>
    /// Takes the label field that matches the parameter type; the XY parameter uses LabelX. A null,
    /// empty or whitespace label falls back to the element name, and then to "", so the result is
    /// never null.
    /// </summary>
    static string LabelOf(CV x) => (x switch
    {
        BlockLinearParameter p => p.Label, BlockFlipParameter p => p.Label,
        BlockVisibilityParameter p => p.Label, BlockRotationParameter p => p.Label,
        BlockPointParameter p => p.Label, BlockXYParameter p => p.LabelX,
        BlockPolarParameter p => p.Label, BlockLookupParameter p => p.Label,
        _ => null
    }) is var n && !string.IsNullOrWhiteSpace(n) ? n : (x as BlockElement)?.ElementName ?? "";

    /// <summary>Danh sách tham số: tham số sẵn có trong graph (trừ đã xóa) + tham số mới thêm.</summary>
    public static List<PInfo> Params(DynModel m)
    {
        // Builds the parameter list in two parts: graph parameters not marked removed, in node
        // Index order, then new parameter ops in the order they were added. This list feeds the
        // UI, NextLabel, AddLookup, AddAction, RemoveParam and Commit's summary.
        var list = new List<PInfo>();
        var g = m.B.EvaluationGraph;
        if (g != null)
        {
            // Actions are collected once, so each parameter can be matched to the actions wired to
            // it by ActionParam.
            var acts = g.Nodes.Select(n => n.Expression).OfType<BlockAction>().ToList();
            foreach (var nd in g.Nodes.OrderBy(q => q.Index))
            {
                var x = nd.Expression; var kind = KindOf(x);
                if (kind == null || m.Removed.Contains(nd.Id)) continue;
                // Old marks entries that come from the graph; their key carries the node Id that
                // RemoveParam parses back.
                var p = new PInfo { Key = "E" + nd.Id.ToString(), Kind = kind, Label = LabelOf(x), Old = true };
                // Two-point parameters report both ends. One-point parameters set P1 and P2 to
                // their location, so callers can always read P1. Z is dropped.
                if (x is Block2PtParameter p2) { p.P1 = new CSMath.XY(p2.FirstPoint.X, p2.FirstPoint.Y); p.P2 = new CSMath.XY(p2.SecondPoint.X, p2.SecondPoint.Y); }
                else if (x is Block1PtParameter p1) p.P1 = p.P2 = new CSMath.XY(p1.Location.X, p1.Location.Y);
                // Graph actions are listed by their element name. Actions already marked removed
                // are left out.
                foreach (var a in acts)
                    if (!m.Removed.Contains(a.Id) && ActionParam(a) == nd.Id)
                        p.Actions.Add(a.ElementName);
                list.Add(p);
            }
        }
        // New parameters list the labels of new action ops whose Param is their key.
        foreach (var op in m.Ops.Where(q => IsParamKind(q.Kind)))
            list.Add(new PInfo { Key = op.Key, Kind = op.Kind, Label = op.Label, P1 = op.P1, P2 = op.P2,
                                 Actions = m.Ops.Where(a => a.Param == op.Key).Select(a => a.Label).ToList() });
        // New actions can also target graph parameters ("E" keys). If that parameter was removed,
        // FirstOrDefault finds nothing and the action is not listed anywhere.
        foreach (var a in m.Ops.Where(q => q.Param != null && q.Param.StartsWith("E")))
        {
            var p = list.FirstOrDefault(q => q.Key == a.Param); p?.Actions.Add(a.Label);
        }
        return list;
    }
    /// <summary>
    /// Returns the Id of the parameter node an action is wired to, read from its first non-null
    /// connection. A lookup action uses the NodeId of its column marked as the lookup property.
    /// Returns 0 when no connection is found, and that matches no parameter in Params or
    /// RemoveParam.
    /// </summary>
    static int ActionParam(BlockAction a) => a switch
    {
        BlockStretchAction s => (s.EndXDeltaConnection ?? s.EndYDeltaConnection)?.Id ?? 0,
        BlockMoveAction mv => (mv.XDeltaConnection ?? mv.YDeltaConnection)?.Id ?? 0,
        BlockFlipAction f => f.FlipConnection?.Id ?? 0,
        BlockScaleAction s => s.ScaleConnection?.Id ?? 0,
        BlockRotationAction r => r.AngleDeltaConnection?.Id ?? 0,
        BlockArrayAction ar => (ar.EndConnection ?? ar.BaseConnection)?.Id ?? 0,
        BlockPolarStretchAction ps => (ps.EndConnection ?? ps.BaseConnection)?.Id ?? 0,
        BlockLookupAction la => la.Columns.FirstOrDefault(q => q.IsLookupProperty)?.NodeId ?? 0,
        _ => 0
    };

    /// <summary>
    /// Separates parameter ops from action ops ("Stretch", "Move", "FlipAct", "Rotate", "Scale",
    /// "Array", "PolarStretch") in m.Ops. Build also uses it to split out "Lookup", which needs the
    /// other parameters' Ids first.
    /// </summary>
    static bool IsParamKind(string k) => k is "Linear" or "Flip" or "Vis" or "Rotation"
        or "Point" or "XY" or "Polar" or "Lookup";
    /// <summary>
    /// Pre-increments the model's counter, so each call gives a key one past the last. It is called
    /// inside Step's change, so the counter moves with the model state.
    /// </summary>
    static string NewKey(DynModel m) => "N" + ++m.Seq;
    /// <summary>Nhãn mới chưa trùng (không phân biệt hoa thường).</summary>
    static string NextLabel(DynModel m, string stem)
    {
        // The taken labels are every parameter label from Params plus every op label, actions
        // included, compared without regard to case. The loop tries stem + 1, stem + 2, …; e.g.
        // when "Góc1" is taken, "Góc2" is returned. Actions pass a stem ending in a space, which
        // gives "Dời 1".
        var used = new HashSet<string>(
            Params(m).Select(p => p.Label).Concat(m.Ops.Select(o => o.Label)).Where(s => s != null),
            StringComparer.OrdinalIgnoreCase);
        int i = 1;
        while (true) { var cand = stem + i; if (!used.Contains(cand)) return cand; i++; }
    }

    /// <summary>Áp thay đổi lên mô hình thành một bước hoàn tác / làm lại được.</summary>
    public static void Step(CadEditor ed, DynModel m, string name, Action<DynModel> change)
    {
        // The before copy must be taken ahead of change, because change edits m in place.
        var s0 = m.Copy();
        // Hide flags are captured separately from the model because some changes (RemoveParam)
        // write IsInvisible on entities directly.
        var f0 = new Dictionary<Entity, bool>(ReferenceEqualityComparer.Instance);
        foreach (var e in m.B.Entities) f0[e] = e.IsInvisible;
        // Dirty tells Commit that the graph must be rebuilt rather than kept.
        change(m); m.Dirty = true;
        var s1 = m.Copy();
        var f1 = new Dictionary<Entity, bool>(ReferenceEqualityComparer.Instance);
        foreach (var e in m.B.Entities) f1[e] = e.IsInvisible;
        // By this point m already holds the changed state. The first delegate restores the after
        // copy and flags and then reruns ApplyFlags, so states decide visibility; the second
        // restores the before copy and raw flags.
        ed.RunFn(name, () => { m.Restore(s1); foreach (var kv in f1) kv.Key.IsInvisible = kv.Value; ApplyFlags(m); }, () =>
        { m.Restore(s0); foreach (var kv in f0) kv.Key.IsInvisible = kv.Value; },
            m.B.Entities.ToList());
    }

    /// <summary>Entity mới thêm vào block được đưa vào trạng thái hiện hành của mỗi tham số hiển thị.</summary>
    static void SyncNew(DynModel m)
    {
        // Any block entity not yet governed by a visibility parameter is added to its All set and
        // its current state; All.Add returns false for entities already present. An entity drawn
        // while state "A" is current therefore shows in "A" and, through ApplyFlags, is hidden in
        // every other state. Parameters without a valid current state are skipped.
        foreach (var v in m.Vis.Values)
            if (v.Cur != null && v.Sets.ContainsKey(v.Cur))
                foreach (var e in m.B.Entities)
                    if (v.All.Add(e)) v.Sets[v.Cur].Add(e);
    }

    /// <summary>Entity chỉ hiện khi mọi tham số hiển thị đều cho hiện ở trạng thái hiện hành (AND).</summary>
    public static void ApplyFlags(DynModel m)
    {
        // With no visibility parameters the flags are left as they are, which is why RemoveParam
        // clears them itself first.
        if (m.Vis.Count == 0) return;
        foreach (var e in m.B.Entities)
        {
            // Combines the parameters with AND. An entity stays visible only if every parameter
            // that governs it includes it in its current state; the first one that excludes it
            // hides it. An entity outside every parameter's All set is always shown.
            bool vis = true;
            foreach (var v in m.Vis.Values)
                if (v.Cur != null && v.All.Contains(e) && v.Sets.TryGetValue(v.Cur, out var set) && !set.Contains(e))
                { vis = false; break; }
            e.IsInvisible = !vis;
        }
    }
    /// <summary>
    /// Adds a pending linear parameter from base point p1 to end point p2. inc, min and max are
    /// stored as given; Build uses min and max only when inc &gt; 0.
    /// </summary>
    public static string AddLinear(CadEditor ed, DynModel m, CSMath.XY p1, CSMath.XY p2,
        string label, double inc, double min, double max)
    {
        // Points closer than 1e-9 count as the same point, because a zero length gives the
        // parameter no direction.
        if (Dist(p1, p2) < 1e-9) return "Điểm gốc trùng điểm cuối";
        string key = null;
        Step(ed, m, "Tham số tuyến tính", mm =>
        {
            key = NewKey(mm);
            mm.Ops.Add(new DynModel.Op { Kind = "Linear", Key = key, P1 = p1, P2 = p2,
                Label = string.IsNullOrWhiteSpace(label) ? NextLabel(mm, "Khoảng cách") : label.Trim(),
                Inc = inc, Min = min, Max = max });
        });
        return null;
    }
    /// <summary>
    /// p1 and p2 define the reflection line. Build places the grip at p1 and the label at the
    /// midpoint.
    /// </summary>
    public static string AddFlip(CadEditor ed, DynModel m, CSMath.XY p1, CSMath.XY p2, string label)
    {
        if (Dist(p1, p2) < 1e-9) return "Hai điểm đường lật trùng nhau";
        Step(ed, m, "Tham số lật", mm =>
            mm.Ops.Add(new DynModel.Op { Kind = "Flip", Key = NewKey(mm), P1 = p1, P2 = p2,
                Label = string.IsNullOrWhiteSpace(label) ? NextLabel(mm, "Lật") : label.Trim() }));
        return null;
    }
    /// <summary>
    /// p1 is the rotation centre and p2 the radius point. The stored range 0..2π is the one Build
    /// writes into the value set.
    /// </summary>
    public static string AddRotation(CadEditor ed, DynModel m, CSMath.XY p1, CSMath.XY p2,
        string label, double inc)
    {
        if (Dist(p1, p2) < 1e-9) return "Tâm trùng điểm bán kính";
        Step(ed, m, "Tham số xoay", mm =>
            mm.Ops.Add(new DynModel.Op { Kind = "Rotation", Key = NewKey(mm), P1 = p1, P2 = p2,
                Label = string.IsNullOrWhiteSpace(label) ? NextLabel(mm, "Góc") : label.Trim(), Inc = inc,
                Min = 0, Max = 2 * Math.PI }));
        return null;
    }

    /// <summary>
    /// A point parameter has one location; it is stored in both P1 and P2 so code that reads either
    /// point works.
    /// </summary>
    public static string AddPoint(CadEditor ed, DynModel m, CSMath.XY at, string label)
    {
        Step(ed, m, "Tham số điểm", mm => mm.Ops.Add(new DynModel.Op { Kind = "Point", Key = NewKey(mm),
            P1 = at, P2 = at,
            Label = string.IsNullOrWhiteSpace(label) ? NextLabel(mm, "Vị trí") : label.Trim() }));
        return null;
    }

    /// <summary>
    /// XY needs a rectangle, so both spans must be nonzero: p1 (0,0) with p2 (5,0) is rejected.
    /// labX and labY become the X and Y labels, and each has its own default stem.
    /// </summary>
    public static string AddXY(CadEditor ed, DynModel m, CSMath.XY p1, CSMath.XY p2,
        string labX, string labY, double inc)
    {
        if (Math.Abs(p2.X - p1.X) < 1e-9 || Math.Abs(p2.Y - p1.Y) < 1e-9) return "Tham số XY cần khoảng X và khoảng Y khác 0";
        Step(ed, m, "Tham số XY", mm => mm.Ops.Add(new DynModel.Op { Kind = "XY", Key = NewKey(mm), P1 = p1, P2 = p2,
            Label = string.IsNullOrWhiteSpace(labX) ? NextLabel(mm, "Rộng") : labX.Trim(),
            Label2 = string.IsNullOrWhiteSpace(labY) ? NextLabel(mm, "Cao") : labY.Trim(), Inc = inc }));
        return null;
    }
    /// <summary>
    /// inc is the distance step and incA the angle step. Each is used only when it is greater than
    /// 0.
    /// </summary>
    public static string AddPolar(CadEditor ed, DynModel m, CSMath.XY p1, CSMath.XY p2,
        string lab, string angLab, double inc, double incA)
    {
        if (Dist(p1, p2) < 1e-9) return "Điểm gốc trùng điểm cuối";
        Step(ed, m, "Tham số cực", mm => mm.Ops.Add(new DynModel.Op { Kind = "Polar", Key = NewKey(mm), P1 = p1, P2 = p2,
            Label = string.IsNullOrWhiteSpace(lab) ? NextLabel(mm, "Độ dài") : lab.Trim(),
            Label2 = string.IsNullOrWhiteSpace(angLab) ? NextLabel(mm, "Góc") : angLab.Trim(), Inc = inc, Inc2 = incA }));
        return null;
    }

    /// <summary>Tham số tra cứu: <paramref name="cols"/> = key các tham số vào (tuyến tính
    /// hoặc hiển thị), mỗi hàng = các giá trị vào + tên tra cứu ở cuối.</summary>
    public static string AddLookup(CadEditor ed, DynModel m, CSMath.XY at, string lab,
                                   List<string> cols, List<string[]> rows, bool reverse)
    {
        // Every check runs before Step, so a rejected table leaves no undo entry.
        if (cols == null || cols.Count == 0) return "Bảng tra cứu cần ít nhất một tham số vào";
        if (rows == null || rows.Count == 0) return "Bảng tra cứu chưa có hàng nào";
        // Column keys may name graph parameters ("E…") or pending ones ("N…"), because Params
        // lists both.
        var ps = Params(m);
        foreach (var k in cols)
        {
            var p = ps.FirstOrDefault(q => q.Key == k);
            if (p == null) return "Không có tham số vào";
            if (p.Kind is not ("Linear" or "Vis"))
                return "Tham số vào của bảng tra cứu phải là tuyến tính hoặc hiển thị (" + p.Label + ")";
        }
        foreach (var r in rows)
        {
            // Each row holds one value per input column plus the lookup name: with 2 input columns
            // a row must have 3 values.
            if (r.Length != cols.Count + 1) return "Mỗi hàng cần " + (cols.Count + 1) + " giá trị (" + cols.Count + " cột vào + tên tra cứu)";
            for (int i = 0; i < cols.Count; i++)
            {
                var p = ps.First(q => q.Key == cols[i]);
                // Linear values must parse in the invariant culture. NumberStyles.Float allows a
                // sign, a decimal point and an exponent but no thousands separator, so "2.5"
                // passes and "2,5" does not.
                if (p.Kind == "Linear" && !double.TryParse(r[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return "Giá trị \"" + r[i] + "\" của " + p.Label + " không phải số";
                // A visibility value must name one of that parameter's states, ignoring case. The
                // check is only made when the model has a Vis entry for that key.
                if (p.Kind == "Vis" && m.Vis.TryGetValue(p.Key, out var v) &&
                    !v.Order.Any(st => string.Equals(st, r[i], StringComparison.OrdinalIgnoreCase)))
                    return "Không có trạng thái \"" + r[i] + "\" của " + p.Label;
            }
            // The last value is the lookup name and must not be blank.
            if (string.IsNullOrWhiteSpace(r[cols.Count])) return "Tên tra cứu rỗng";
        }
        // Tên tra cứu phải duy nhất.
        var dup = rows.GroupBy(r => r[cols.Count], StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        // Names are grouped without regard to case, so "A" and "a" count as the same name.
        if (dup != null) return "Tên tra cứu trùng: " + dup.Key;
        // The column list and each row array are copied, so later edits to the caller's lists do
        // not change the stored op.
        Step(ed, m, "Tham số tra cứu", mm => mm.Ops.Add(new DynModel.Op {
            Kind = "Lookup", Key = NewKey(mm), P1 = at, P2 = at,
            Label = string.IsNullOrWhiteSpace(lab) ? NextLabel(mm, "Tra cứu") : lab.Trim(),
            Cols = cols.ToList(), Rows = rows.Select(r => (string[])r.Clone()).ToList(),
            Reverse = reverse }));
        return null;
    }
    /// <summary>
    /// Also creates the matching model entry, so the new parameter immediately has one state that
    /// the Vis methods can edit.
    /// </summary>
    public static string AddVis(CadEditor ed, DynModel m, CSMath.XY at, string label, string first)
    {
        Step(ed, m, "Tham số hiển thị", mm =>
        {
            var key = NewKey(mm);
            mm.Ops.Add(new DynModel.Op { Kind = "Vis", Key = key, P1 = at, P2 = at,
                Label = string.IsNullOrWhiteSpace(label) ? NextLabel(mm, "Hiển thị") : label.Trim() });
            var v = new DynModel.VisM();
            // Mọi entity thuộc tham số; trạng thái đầu = các entity đang hiện.
            foreach (var e in mm.B.Entities) v.All.Add(e);
            // A blank first name gets a default state name.
            var firstName = string.IsNullOrWhiteSpace(first) ? "Trạng thái 1" : first.Trim();
            v.Order.Add(firstName);
            v.Sets[firstName] = new HashSet<Entity>(mm.B.Entities.Where(e => !e.IsInvisible),
                ReferenceEqualityComparer.Instance);
            v.Cur = firstName;
            // The Vis entry uses the same key as the op, which is also the key Params gives it.
            mm.Vis[key] = v;
        });
        return null;
    }
    /// <summary>
    /// Adds a pending action bound to parameter key param. Its meaning depends on kind: for Stretch
    /// and PolarStretch, c0 and c1 are opposite corners of the stretch frame; for Array, c0 holds
    /// the column (X) and row (Y) step. rotOnly is read only for PolarStretch.
    /// </summary>
    public static string AddAction(CadEditor ed, DynModel m, string kind, string param,
        IList<Entity> sel, CSMath.XY c0, CSMath.XY c1, IList<Entity> rotOnly = null)
    {
        // The parameter may be a graph one or a pending one; any key Params does not list is
        // rejected.
        var pi = Params(m).FirstOrDefault(q => q.Key == param);
        if (pi == null) return "Không có tham số";
        // Each action kind is checked against the parameter kinds it can be wired to. Build relies
        // on these pairings when it chooses connection names.
        if ((kind == "Stretch" || kind == "Move") && pi.Kind is not ("Linear" or "Point" or "XY")) return "Kéo giãn / Dời cần tham số tuyến tính, điểm hoặc XY";
        if (kind == "Array" && pi.Kind is not ("Linear" or "XY" or "Polar")) return "Mảng cần tham số tuyến tính, XY hoặc cực";
        if (kind == "PolarStretch" && pi.Kind != "Polar") return "Kéo giãn cực cần tham số cực";
        // An array with both steps at zero would place every copy on the original, so that is
        // rejected.
        if (kind == "Array" && Math.Abs(c0.X) <= 1e-9 && Math.Abs(c0.Y) <= 1e-9) return "Bước mảng phải khác 0";
        if (kind == "FlipAct" && pi.Kind != "Flip") return "Lật cần tham số lật";
        if (kind == "Rotate" && pi.Kind != "Rotation") return "Xoay cần tham số xoay";
        if (kind == "Scale" && pi.Kind != "Linear") return "Tỉ lệ cần tham số tuyến tính";
        if (sel == null || sel.Count == 0) return "Chưa chọn đối tượng";
        // Kinds not named here, including "FlipAct", take the flip stem.
        var stem = kind == "Stretch" ? "Kéo giãn" : kind == "Move" ? "Dời" : kind == "Rotate" ? "Xoay"
                 : kind == "Scale" ? "Tỉ lệ" : kind == "Array" ? "Mảng" : kind == "PolarStretch" ? "Kéo giãn cực" : "Lật";
        // The selection and rotOnly lists are copied, so later changes to the caller's lists do
        // not reach the op.
        Step(ed, m, "Action " + stem, mm => mm.Ops.Add(new DynModel.Op { Kind = kind, Key = NewKey(mm), Param = param,
            Label = NextLabel(mm, stem + " "), Sel = sel.ToList(), P1 = c0, P2 = c1,
            Sel2 = (rotOnly ?? new List<Entity>()).ToList() }));
        return null;
    }

    /// <summary>Xóa tham số cùng các hành động, thành phần vị trí grip và grip gắn với nó.</summary>
    public static string RemoveParam(CadEditor ed, DynModel m, string key)
    {
        // The label is read before the change so it can name the undo step.
        var pi = Params(m).FirstOrDefault(q => q.Key == key);
        if (pi == null) return "Không có tham số";
        Step(ed, m, "Xóa tham số " + pi.Label, mm =>
        {
            // A pending parameter is removed with its own op and every action op targeting it;
            // nothing in the graph refers to it.
            if (key.StartsWith("N"))
                mm.Ops.RemoveAll(o => o.Key == key || o.Param == key);
            else
            {
                // For a graph parameter the node Id is parsed from the key after "E", and the Id
                // goes into Removed, which Params and Build both skip.
                int id = int.Parse(key.Substring(1));
                mm.Removed.Add(id);
                mm.Ops.RemoveAll(o => o.Param == key);
                // Action tham chiếu tham số, thành phần vị trí grip nối với nó và grip của nó.
                if (mm.B.EvaluationGraph is EvaluationGraph g)
                    foreach (var nd in g.Nodes)
                    {
                        var x = nd.Expression;
                        // A grip is matched by comparing the expression that owns it with the
                        // removed parameter's expression by reference. The nodes found are added
                        // to Removed with the parameter, so Build drops them together. Lookup
                        // columns that point at removed nodes are cut in Build.
                        if (x is BlockAction a && DynAuthor.ActionParam(a) == id
                            || x is BlockGripLocationComponent glc && glc.Connection?.Id == id
                            || x is BlockGrip && DynAuthor.GripOwner(g, nd.Id)
                                == g.Nodes.FirstOrDefault(q => q.Id == id)?.Expression)
                            mm.Removed.Add(nd.Id);
                    }
            }
            // Removing a key that has no Vis entry does nothing.
            mm.Vis.Remove(key);
            foreach (var e in mm.B.Entities) e.IsInvisible = false;   // thoát khỏi trạng thái đã xóa
        });
        // Runs after Step so the remaining parameters decide visibility; if none remain it returns
        // early and everything stays shown.
        ApplyFlags(m);
        return null;
    }

    /// <summary>
    /// Finds the parameter that owns a grip: a two-point parameter whose GripIds list contains the
    /// Id, or a one-point parameter whose GripId equals it. Returns null when no parameter claims
    /// the grip.
    /// </summary>
    static CV GripOwner(EvaluationGraph g, int gripId)
    {
        foreach (var n in g.Nodes)
        {
            if (n.Expression is Block2PtParameter blk && blk.GripIds.Contains(gripId)) return blk;
            if (n.Expression is Block1PtParameter p1 && p1.GripId == gripId) return p1;
        }
        return null;
    }

    // ==== Visibility Set ====

    /// <summary>Tạo trạng thái mới và đặt làm hiện hành. <paramref name="mode"/>: 'A' (ẩn mọi
    /// entity) | 'H' (hiện mọi entity) | khác (chép trạng thái hiện hành).</summary>
    public static string VisNew(CadEditor ed, DynModel m, string key, string name, char mode)
    {
        // Key is a Vis model key, e.g. a PInfo key of kind "Vis".
        if (!m.Vis.TryGetValue(key, out var v)) return "Không có tham số hiển thị";
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Tên trạng thái rỗng";
        // The name is trimmed before this duplicate check and before it is stored.
        if (v.Sets.ContainsKey(name)) return "Đã có trạng thái \"" + name + "\"";
        // SyncNew runs first, so freshly drawn entities are in All and in the old current state
        // before the new set is built from them.
        Step(ed, m, "Trạng thái " + name, mm => { SyncNew(mm); var mv = mm.Vis[key];
            // The three modes: 'A' makes an empty set, hiding every governed entity; 'H' takes a
            // copy of All; any other char copies the current state's set, or All when there is no
            // current state.
            HashSet<Entity> set = mode == 'A' ? new HashSet<Entity>(ReferenceEqualityComparer.Instance)
                               : mode == 'H' ? new HashSet<Entity>(mv.All, ReferenceEqualityComparer.Instance)
                               : new HashSet<Entity>((mv.Cur != null && mv.Sets.TryGetValue(mv.Cur, out var c)) ? c : mv.All, ReferenceEqualityComparer.Instance);
            // The new state goes to the end of Order and becomes current at once.
            mv.Order.Add(name); mv.Sets[name] = set; mv.Cur = name; });
        return null;
    }
    /// <summary>
    /// Switches the current state of one visibility parameter.
    /// </summary>
    public static string VisCurrent(CadEditor ed, DynModel m, string key, string name)
    {
        if (!m.Vis.TryGetValue(key, out var v)) return "Không có tham số hiển thị";
        // The name is trimmed and matched without regard to case; the stored spelling from Order
        // is used from here on.
        var nm = v.Order.FirstOrDefault(s => string.Equals(s, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (nm == null) return "Không có trạng thái \"" + name + "\"";
        // SyncNew must run before Cur changes, so entities drawn under the old state join that
        // state and not the one being switched to.
        Step(ed, m, "Trạng thái hiện hành " + nm, mm => { SyncNew(mm); mm.Vis[key].Cur = nm; });
        return null;
    }
    /// <summary>
    /// Renames only the current state of the parameter.
    /// </summary>
    public static string VisRename(CadEditor ed, DynModel m, string key, string name)
    {
        if (!m.Vis.TryGetValue(key, out var v) || v.Cur == null) return "Không có tham số hiển thị";
        name = (name ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return "Tên rỗng";
        // A name that matches the current one except for case is allowed, so the casing of a state
        // name can be changed.
        if (v.Sets.ContainsKey(name) && !string.Equals(name, v.Cur, StringComparison.OrdinalIgnoreCase))
            return "Đã có trạng thái \"" + name + "\"";
        Step(ed, m, "Đổi tên trạng thái", mm =>
        {
            var mv = mm.Vis[key];
            // The set is moved under the new name, and the Order entry is replaced in place, so
            // the state keeps its position in the list.
            var set = mv.Sets[mv.Cur]; mv.Sets.Remove(mv.Cur);
            mv.Order[mv.Order.FindIndex(x => string.Equals(x, mv.Cur, StringComparison.OrdinalIgnoreCase))] = name;
            mv.Sets[name] = set; mv.Cur = name;
        });
        return null;
    }
    /// <summary>
    /// Deletes a state by name, matched without regard to case.
    /// </summary>
    public static string VisDelete(CadEditor ed, DynModel m, string key, string name)
    {
        if (!m.Vis.TryGetValue(key, out var v)) return "Không có tham số hiển thị";
        var nm = v.Order.FirstOrDefault(s => string.Equals(s, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (nm == null) return "Không có trạng thái \"" + name + "\"";
        // One state must always remain, so Cur can never be left with nothing to point at.
        if (v.Order.Count < 2) return "Tham số hiển thị phải còn ít nhất một trạng thái";
        Step(ed, m, "Xóa trạng thái " + nm, mm =>
        {
            var mv = mm.Vis[key];
            mv.Order.RemoveAll(x => string.Equals(x, nm, StringComparison.OrdinalIgnoreCase));
            mv.Sets.Remove(nm);
            // If the deleted state was current, the first remaining state becomes current.
            if (string.Equals(mv.Cur, nm, StringComparison.OrdinalIgnoreCase)) mv.Cur = mv.Order[0];
        });
        return null;
    }
    /// <summary>Hiện/ẩn các entity đã chọn trong trạng thái hiện hành.</summary>
    public static string VisShowHide(CadEditor ed, DynModel m, string key, IList<Entity> sel, bool show)
    {
        // Shows or hides the selected entities in the current state only; other states are not
        // changed.
        if (!m.Vis.TryGetValue(key, out var v) || v.Cur == null) return "Không có tham số hiển thị";
        Step(ed, m, show ? "Hiện trong trạng thái" : "Ẩn trong trạng thái", mm =>
        {
            // The same SyncNew runs first so entities not yet governed are attached before the
            // selection is applied.
            SyncNew(mm); var mv = mm.Vis[key];
            foreach (var e in sel)
                if (e.Owner == mm.B)
                {
                    // Adding to All makes the parameter govern the entity from now on, even if it
                    // was outside before.
                    mv.All.Add(e);
                    if (show) mv.Sets[mv.Cur].Add(e); else mv.Sets[mv.Cur].Remove(e);
                }
        });
        return null;
    }

    // ==== Build ====

    static T Init<T>(T x, int id, string name) where T : CV
    { x.Id = id; x.Value98 = V98; x.Value99 = V99;
      // Every expression Build creates gets its new Id and the two fixed values. BlockElements
      // also get the element name, or "" when none is given; Glc passes null.
      if (x is BlockElement be) { be.ElementName = name ?? ""; be.Value1071 = 0; }
      return x; }
    /// <summary>
    /// Makes a grip location component that reads output conn of parameter node pid. The flip state
    /// component uses an Int16 zero; every coordinate component uses a Real zero, which callers may
    /// overwrite.
    /// </summary>
    static BlockGripLocationComponent Glc(int id, int pid, string conn, bool i16)
    {
        var glc = new BlockGripLocationComponent { Connection = new EvalConnection { Id = pid, Name = conn } };
        glc.EvaluatedValue = i16 ? new DxfValuePair(DxfCode.Int16, (short)0) : new DxfValuePair(DxfCode.Real, 0d);
        return Init(glc, id, null);
    }
    /// <summary>
    /// Connection value pointing at node id's output or input named name.
    /// </summary>
    static EvalConnection C(int id, string name) => new() { Id = id, Name = name };
    /// <summary>
    /// Lifts a 2D point to 3D with Z = 0.
    /// </summary>
    static CSMath.XYZ Z(CSMath.XY p) => new(p.X, p.Y, 0);
    /// <summary>
    /// Plain Euclidean distance, e.g. (0,0) to (3,4) gives 5.
    /// </summary>
    static double Dist(CSMath.XY a, CSMath.XY b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    /// <summary>
    /// Turns a label into an ASCII PascalCase element name, unique within used. The label is
    /// decomposed (FormD), combining marks are dropped and đ/Đ become d/D, since those letters do
    /// not decompose. ASCII letters and digits are kept, and the letter after any dropped character
    /// is upper-cased: "Khoảng cách" → "KhoangCach".
    /// </summary>
    static string ElemName(string label, HashSet<string> used)
    {
        var sb = new System.Text.StringBuilder();
        bool cap = true;
        foreach (var c0 in (label ?? "").Normalize(System.Text.NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(c0) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            var c = c0 == 'đ' ? 'd' : c0 == 'Đ' ? 'D' : c0;
            if (char.IsLetterOrDigit(c) && c < 128) { sb.Append(cap ? char.ToUpperInvariant(c) : c); cap = false; }
            else cap = true;
        }
        // A label with no usable characters gets the base name "ThamSo".
        var baseName = sb.Length > 0 ? sb.ToString() : "ThamSo";
        var name = baseName;
        // used is shared across one Build and compares without regard to case, so a second
        // "KhoangCach" becomes "KhoangCach1" and a third "KhoangCach2".
        for (int i = 1; !used.Add(name); i++) name = baseName + i;   // trùng → thêm 1, 2…
        return name;
    }
    /// <summary>Bản sao sâu của biểu thức; tham chiếu tới entity không còn trong block bị bỏ.</summary>
    static CV CloneExpr(CV o, HashSet<Entity> alive)
    {
        // Clone gives the starting object, then every field declared on each type from the
        // concrete type up to NonGraphicalObject is replaced with its Map result. The loop walks
        // base types because DeclaredOnly on one type does not return private fields of its bases.
        // Fields of CadObject and NonGraphicalObject keep what Clone gave them.
        var c = (CV)o.Clone();
        for (var t = o.GetType(); t != null && t != typeof(CadObject) && t != typeof(NonGraphicalObject) && t != typeof(object); t = t.BaseType)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                var v = f.GetValue(o);
                f.SetValue(c, v == null ? null : Map(v, alive));
            }
        }
        return c;
    }
    /// <summary>
    /// Copies one field value for CloneExpr. Entity references outside alive become null or are
    /// filtered out of lists. Connections, lists and value sets get new instances, so Renumber can
    /// change the clone without touching the old graph, which Commit's before snapshot still holds.
    /// </summary>
    static object Map(object v, HashSet<Entity> alive)
    {
        if (v is Entity e) return alive.Contains(e) ? e : null;
        if (v is List<Entity> le) return le.Where(x => x != null && alive.Contains(x)).ToList();
        // Stretch bindings keep only entities still in the block, and each binding gets its own
        // copy of the point index list.
        if (v is List<StretchEntityBind> lb) return lb.Where(b => b.Entity != null && alive.Contains(b.Entity)).Select(b => new StretchEntityBind(b.Entity, b.PointIndexes.ToList())).ToList();
        if (v is List<StretchNode> ls) return ls.Select(s => new StretchNode(s.NodeId, s.PointIndexes.ToList())).ToList();
        if (v is Dictionary<string, BlockVisibilityParameter.State> dv)
        {
            // The rebuilt states dictionary matches state names without regard to case; each state
            // keeps only live entities, and its Expressions list is refilled with the same items.
            var nd = new Dictionary<string, BlockVisibilityParameter.State>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var kv in dv)
            {
                var st = new BlockVisibilityParameter.State { Name = kv.Value.Name };
                st.Entities.AddRange(kv.Value.Entities.Where(x => x != null && alive.Contains(x)));
                st.Expressions.AddRange(kv.Value.Expressions);
                nd[kv.Key] = st;
            }
            return nd;
        }
        // These connection copies are what Renumber later edits in place.
        if (v is EvalConnection c) return new EvalConnection { Id = c.Id, Name = c.Name };
        if (v is EvalParameterProperty ep) { var np = new EvalParameterProperty(); foreach (var q in ep.Connections) np.Connections.Add(new EvalConnection { Id = q.Id, Name = q.Name }); return np; }
        if (v is ParameterValueSet pvs) { var nv = new ParameterValueSet { Type = pvs.Type, Minimum = pvs.Minimum, Maximum = pvs.Maximum, Increment = pvs.Increment }; nv.AllowedValues.AddRange(pvs.AllowedValues); return nv; }
        if (v is List<BlockLookupAction.ColumnData> lc) return lc.Select(q => { var nc = new BlockLookupAction.ColumnData { ConnectionName = q.ConnectionName, IsLookupProperty = q.IsLookupProperty, IsReadOnly = q.IsReadOnly, NodeId = q.NodeId, Type = q.Type, UnmatchedName = q.UnmatchedName, ValueType = q.ValueType }; nc.Rows.AddRange(q.Rows); return nc; }).ToList();
        if (v is List<int> li) return li.ToList();
        if (v is List<long> ll) return ll.ToList();
        if (v is List<double> ld) return ld.ToList();
        if (v is List<CSMath.XY> lxy) return lxy.ToList();
        if (v is List<CSMath.XYZ> lxyz) return lxyz.ToList();
        return v;   // kiểu giá trị: giữ nguyên
    }
    /// <summary>
    /// Rewrites every node Id an expression refers to, using map (old Id → new Id). An Id of 0, or
    /// one not in the map, is left as it is. With kept nodes 3, 7, 9 the map is {3→1, 7→2, 9→3}, so
    /// a connection to 7 becomes 2.
    /// </summary>
    static void Renumber(CV x, Dictionary<int, int> map)
    {
        int M(int i) => i != 0 && map.TryGetValue(i, out var v) ? v : i;
        // Same lookup for long Ids, which the map holds as int keys.
        long Mw(long i) => i != 0 && map.TryGetValue((int)i, out var v) ? v : i;
        x.Id = M(x.Id);
        // Finds references through public properties. Indexers and CadObject properties are
        // skipped, and a getter that throws is ignored.
        foreach (var p in x.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (p.GetIndexParameters().Length > 0 || p.DeclaringType == typeof(CadObject)) continue;
            object v; try { v = p.GetValue(x); } catch { continue; }
            switch (v)
            {
                // Connection objects are changed in place; they are the copies made by Map.
                case EvalConnection c: c.Id = M(c.Id); break;
                case EvalParameterProperty ep: foreach (var q in ep.Connections) q.Id = M(q.Id); break;
                case List<long> ll:
                    // Only lists named GripIds and ParametersIds are treated as node Ids; other
                    // integer lists are data.
                    if (p.Name == "GripIds") for (int i = 0; i < ll.Count; i++) ll[i] = Mw(ll[i]);
                    break;
                case List<int> li:
                    if (p.Name == "ParametersIds") for (int i = 0; i < li.Count; i++) li[i] = M(li[i]);
                    break;
                case List<StretchNode> lsn:
                    // Stretch nodes are rebuilt with the mapped NodeId and put back into the same
                    // list instance.
                    var clone = lsn.Select(s => new StretchNode(M(s.NodeId), s.PointIndexes.ToList())).ToList();
                    lsn.Clear(); lsn.AddRange(clone);
                    break;
                case List<BlockLookupAction.ColumnData> lcd:
                    foreach (var q in lcd) q.NodeId = M(q.NodeId);
                    break;
            }
            // Scalar Id properties are found by name and written back only when the property has a
            // setter.
            if (p.CanWrite && p.Name == "ActionId" && v is int aid) p.SetValue(x, M(aid));
            if (p.CanWrite && (p.Name is "ExpressionId1" or "ExpressionId2" or "FlipExpressionId") && v is int ex) p.SetValue(x, M(ex));
            if (p.CanWrite && p.Name == "GripId" && v is long gid) p.SetValue(x, Mw(gid));
        }
    }
    /// <summary>Điểm bên trong (±1e-9) hình chữ nhật stretch của entity, theo INDEX ĐỈNH.</summary>
    static List<int> PtsIn(Entity e, double x0, double y0, double x1, double y1)
    {
        // Returns the indexes of an entity's points that lie inside the box [x0, x1] × [y0, y1],
        // edges included, with a 1e-9 tolerance. It expects x0 ≤ x1 and y0 ≤ y1; Build passes them
        // already ordered.
        bool In(double x, double y) => x >= x0 - 1e-9 && x <= x1 + 1e-9 && y >= y0 - 1e-9 && y <= y1 + 1e-9;
        var l = new List<int>();
        switch (e)
        {
            // Line: index 0 is the start point and 1 the end point.
            case Line g: if (In(g.StartPoint.X, g.StartPoint.Y)) l.Add(0); if (In(g.EndPoint.X, g.EndPoint.Y)) l.Add(1); break;
            case LwPolyline p:
                // When the polyline's normal points down (Z < 0), X is negated before the test.
                double pn = p.Normal.Z < 0 ? -1 : 1;
                for (int i = 0; i < p.Vertices.Count; i++) if (In(pn * p.Vertices[i].Location.X, p.Vertices[i].Location.Y)) l.Add(i);
                break;
            case Wipeout w:
                // Wipeout points come from DynBlock.WipePts, and the indexes refer to that list.
                var wp = DynBlock.WipePts(w);
                for (int i = 0; i < wp.Count; i++) if (In(wp[i].X, wp[i].Y)) l.Add(i);
                break;
            case Solid s:
                // Solid: indexes 0–3 are its four corners in order.
                var cs = new[] { s.FirstCorner, s.SecondCorner, s.ThirdCorner, s.FourthCorner };
                for (int i = 0; i < 4; i++) if (In(cs[i].X, cs[i].Y)) l.Add(i);
                break;
            // Entities with one reference point report index 0 when it is inside. Types not listed
            // give an empty list, so a stretch action never binds them.
            case Circle c: if (In(c.Center.X, c.Center.Y)) l.Add(0); break;
            case Insert i2: if (In(i2.InsertPoint.X, i2.InsertPoint.Y)) l.Add(0); break;
            case TextEntity t: if (In(t.InsertPoint.X, t.InsertPoint.Y)) l.Add(0); break;
            case MText mt: if (In(mt.InsertPoint.X, mt.InsertPoint.Y)) l.Add(0); break;
            case ACadSharp.Entities.Point pt: if (In(pt.Location.X, pt.Location.Y)) l.Add(0); break;
            case Ellipse el: if (In(el.Center.X, el.Center.Y)) l.Add(0); break;
        }
        return l;
    }

    /// <summary>
    /// Rebuilds the whole graph from the model. Node Id = position in nodes + 1, and each conns
    /// entry is {from index, to index, tracked count, flags} using 0-based node indexes. Returns
    /// null with err set only when no node remains.
    /// </summary>
    public static EvaluationGraph Build(DynModel m, out string err)
    {
        err = null;
        // alive holds the block's current entities by reference, so clones drop references to
        // erased entities.
        var b = m.B; var alive = new HashSet<Entity>(b.Entities, ReferenceEqualityComparer.Instance);
        var nodes = new List<CV>();
        var conns = new List<int[]>();
        var keyId = new Dictionary<string, int>();      // key op → CV Id mới
        // Nút cũ còn giữ: clone rồi đánh lại Id liên tục từ 1, giữ các cạnh giữa chúng.
        if (b.EvaluationGraph is { } g0)
        {
            // Old nodes that are kept are cloned in Index order and renumbered 1…n. With four kept
            // nodes, the next new node gets Id 5.
            var oldN = g0.Nodes.Where(n => n.Expression != null && !m.Removed.Contains(n.Id)).OrderBy(n => n.Index).ToList();
            var idMap = new Dictionary<int, int>();
            var indexMap = new Dictionary<int, int>();
            // idMap converts old Ids to new Ids for Renumber; indexMap converts old Index values
            // to new 0-based positions for the edges.
            for (int oi = 0; oi < oldN.Count; oi++) { idMap[oldN[oi].Id] = oi + 1; indexMap[oldN[oi].Index] = oi; }
            foreach (var nd in oldN)
            {
                var x = CloneExpr(nd.Expression, alive);
                // Bỏ cột trỏ tới nút đã gỡ trước khi đánh số lại.
                if (x is BlockLookupAction la) la.Columns.RemoveAll(q => !idMap.ContainsKey(q.NodeId));
                Renumber(x, idMap);
                nodes.Add(x);
                // Records where each graph parameter landed, so lookups, actions and Vis states
                // can find it by its model key.
                keyId["E" + nd.Id] = idMap[nd.Id];
            }
            // An old edge is kept, in its old order and with its counts and flags, only when both
            // of its end nodes were kept.
            foreach (var ed in g0.Edges.OrderBy(q => q.Index))
                if (indexMap.TryGetValue(ed.FromNodeIndex, out var f2) && indexMap.TryGetValue(ed.ToNodeIndex, out var t2))
                    conns.Add(new[] { f2, t2, ed.TrackedCount, ed.Flags });
        }
        // Tên phần tử duy nhất trong toàn graph (nút cũ + nút mới).
        var used = new HashSet<string>(nodes.OfType<BlockElement>().Select(x => x.ElementName ?? ""),
            StringComparer.OrdinalIgnoreCase);
        // Appends a node and returns its Id, which equals the new list count.
        Func<CV, int> add = x => { nodes.Add(x); return nodes.Count; };
        // Lookups are built after this loop because their input columns must already have Ids in
        // keyId.
        foreach (var op in m.Ops.Where(o => IsParamKind(o.Kind) && o.Kind != "Lookup"))
        {
            // Each parameter claims consecutive Ids: parameter, grip, then components. With 4
            // nodes already present, a Point gets parameter 5, grip 6 and components 7 and 8. The
            // add calls must run in that order, or GripIds and ExpressionId references point at
            // the wrong nodes.
            int iParam = nodes.Count + 1;
            switch (op.Kind)
            {
                case "Point":
                {
                    int gPt = iParam + 1, cx = iParam + 2, cy = iParam + 3;
                    var pt = Init(new BlockPointParameter
                    {
                        Location = Z(op.P1), GripId = gPt,
                        Label = op.Label, Description = "",
                        LabelPosition = new CSMath.XYZ(op.P1.X + 4, op.P1.Y - 1, 0),
                        DisplacementX = { Connections = { C(gPt, "DisplacementX") } },
                        DisplacementY = { Connections = { C(gPt, "DisplacementY") } },
                        ShowProperties = true, ChainActions = false
                    }, iParam, ElemName(op.Label, used));
                    add(pt);
                    add(Init(new BlockXYGrip { Location = Z(op.P1),
                            Cycling = true, ExpressionId1 = cx, ExpressionId2 = cy, Value93 = -1 },
                        gPt, "Grip"));
                    // Grip location components read the parameter's updated position; each gets an
                    // edge from the parameter (tracked count 1), and the grip has an edge into the
                    // parameter (tracked count 2).
                    add(Glc(cx, iParam, "UpdatedX", false));
                    add(Glc(cy, iParam, "UpdatedY", false));
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    conns.Add(new[] { gPt - 1, iParam - 1, 2, 0 });
                    break;
                }
                case "Linear":
                {
                    int gProxy = iParam + 1, cx = iParam + 2, cy = iParam + 3;
                    // The label sits opposite the line by 15% of its length, at least 1: length 20
                    // gives -3, length 4 gives -1.
                    var d = Dist(op.P1, op.P2);
                    var bpl = Init(new BlockLinearParameter
                    {
                        FirstPoint = Z(op.P1), SecondPoint = Z(op.P2),
                        LabelOffset = -System.Math.Max(d * 0.15, 1.0),
                        GripIds = { 0, gProxy, 0, 0 },
                        SecondPointDisplacementX = { Connections = { C(gProxy, "DisplacementX") } },
                        SecondPointDisplacementY = { Connections = { C(gProxy, "DisplacementY") } },
                        ValueSet = !(op.Inc > 0) ? new ParameterValueSet { Type = ParameterValueSetType.Anything }
                            : new ParameterValueSet { Type = ParameterValueSetType.Increment, Minimum = op.Min, Maximum = op.Max, Increment = op.Inc },
                        BaseLocation = LinearParameterBaseLocation.First,
                        Label = op.Label, Description = "", ShowProperties = true, ChainActions = false
                    }, iParam, ElemName(op.Label, used));
                    add(bpl);
                    // The linear grip sits on the end point and holds the vector from base to end.
                    add(Init(new BlockLinearGrip { Location = Z(op.P2),
                            DistanceX = op.P2.X - op.P1.X, DistanceY = op.P2.Y - op.P1.Y, DistanceZ = 0,
                            Cycling = true, ExpressionId1 = cx, ExpressionId2 = cy, Value93 = -1 },
                        gProxy, "End Grip"));
                    var ux = Glc(cx, iParam, "UpdatedEndX", false); ux.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(ux);
                    var uy = Glc(cy, iParam, "UpdatedEndY", false); uy.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(uy);
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    conns.Add(new[] { gProxy - 1, iParam - 1, 2, 0 });
                    break;
                }
                case "Flip":
                {
                    // A flip parameter takes five Ids: parameter, grip, flip state component
                    // (Int16), and base X and Y components.
                    int gProxy = iParam + 1, cf = iParam + 2, cx = iParam + 3, cy = iParam + 4;
                    var mid = new CSMath.XY((op.P1.X + op.P2.X) / 2, (op.P1.Y + op.P2.Y) / 2);
                    var bf = Init(new BlockFlipParameter
                    {
                        FirstPoint = Z(op.P1), SecondPoint = Z(op.P2),
                        BaseStateName = "Mặc định", FlippedStateName = "Đảo chiều",
                        LabelPosition = Z(mid), GripIds = { gProxy, 0, 0, 0 },
                        UpdatedFlipConnection = C(gProxy, "UpdatedFlip"),
                        BaseLocation = LinearParameterBaseLocation.First,
                        Label = op.Label, Description = "", ShowProperties = true, ChainActions = false
                    }, iParam, ElemName(op.Label, used));
                    add(bf);
                    // The grip sits on the first point and holds the direction of the flip line.
                    // Its edge into the parameter has tracked count 1, where the other parameters
                    // use 2.
                    add(Init(new BlockFlipGrip { Location = Z(op.P1),
                            DirectionX = op.P2.X - op.P1.X, DirectionY = op.P2.Y - op.P1.Y, DirectionZ = 0,
                            FlipExpressionId = cf, ExpressionId1 = cx, ExpressionId2 = cy, Cycling = false,
                            Value93 = -1 }, gProxy, "Grip"));
                    add(Glc(cf, iParam, "UpdatedFlip", true));
                    add(Glc(cx, iParam, "UpdatedBaseX", false));
                    add(Glc(cy, iParam, "UpdatedBaseY", false));
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cf - 1, 1, 0 });
                    conns.Add(new[] { gProxy - 1, iParam - 1, 1, 0 });
                    break;
                }
                case "Rotation":
                {
                    // P1 is the centre and P2 the radius point; P2 is used both as SecondPoint and
                    // as Point.
                    int gProxy = iParam + 1, cx = iParam + 2, cy = iParam + 3;
                    var d = Dist(op.P1, op.P2);
                    var brp = Init(new BlockRotationParameter
                    {
                        FirstPoint = Z(op.P1), SecondPoint = Z(op.P2), Point = Z(op.P2),
                        LabelOffset = System.Math.Max(d * 0.15, 1.0),
                        GripIds = { 0, gProxy, 0, 0 },
                        SecondPointDisplacementX = { Connections = { C(gProxy, "DisplacementX") } },
                        SecondPointDisplacementY = { Connections = { C(gProxy, "DisplacementY") } },
                        ValueSet = !(op.Inc > 0) ? new ParameterValueSet { Type = ParameterValueSetType.NonNegative, Minimum = 0, Maximum = 2 * Math.PI }
                            : new ParameterValueSet { Type = ParameterValueSetType.Increment, Minimum = 0, Maximum = 2 * Math.PI, Increment = op.Inc },
                        BaseLocation = LinearParameterBaseLocation.First,
                        Label = op.Label, Description = "", ShowProperties = true, ChainActions = false
                    }, iParam, ElemName(op.Label, used));
                    add(brp);
                    add(Init(new BlockRotationGrip { Location = Z(op.P2), Cycling = false,
                            ExpressionId1 = cx, ExpressionId2 = cy, Value93 = -1 }, gProxy, "Grip"));
                    var ux = Glc(cx, iParam, "UpdatedEndX", false); ux.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(ux);
                    var uy = Glc(cy, iParam, "UpdatedEndY", false); uy.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(uy);
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    conns.Add(new[] { gProxy - 1, iParam - 1, 2, 0 });
                    break;
                }
                case "XY":
                {
                    int gProxy = iParam + 1, cx = iParam + 2, cy = iParam + 3;
                    // When Inc > 0 both axes use MinimumIncrement with Minimum = Inc, Maximum = 0
                    // and Increment = Inc; otherwise both take any value.
                    Func<double, ParameterValueSet> xyValues = d => !(op.Inc > 0)
                        ? new ParameterValueSet { Type = ParameterValueSetType.Anything }
                        : new ParameterValueSet { Type = ParameterValueSetType.MinimumIncrement, Minimum = op.Inc, Maximum = 0.0, Increment = op.Inc };
                    var bxy = Init(new BlockXYParameter
                    {
                        FirstPoint = Z(op.P1), SecondPoint = Z(op.P2),
                        LabelOffsetX = 0.15, LabelOffsetY = 0.15,
                        GripIds = { 0, gProxy, 0, 0 },
                        SecondPointDisplacementX = { Connections = { C(gProxy, "DisplacementX") } },
                        SecondPointDisplacementY = { Connections = { C(gProxy, "DisplacementY") } },
                        ValueSetX = xyValues(op.P2.X - op.P1.X),
                        ValueSetY = xyValues(op.P2.Y - op.P1.Y),
                        BaseLocation = LinearParameterBaseLocation.First,
                        LabelX = op.Label, LabelY = op.Label2, DescriptionX = "", DescriptionY = "",
                        ShowProperties = true, ChainActions = false
                    }, iParam, ElemName(op.Label + " " + op.Label2, used));
                    add(bxy);
                    add(Init(new BlockXYGrip { Location = Z(op.P2),
                            Cycling = true, ExpressionId1 = cx, ExpressionId2 = cy, Value93 = -1 }, gProxy, "End Grip"));
                    var ux2 = Glc(cx, iParam, "UpdatedEndX", false); ux2.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(ux2);
                    var uy2 = Glc(cy, iParam, "UpdatedEndY", false); uy2.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(uy2);
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    conns.Add(new[] { gProxy - 1, iParam - 1, 2, 0 });
                    break;
                }
                case "Polar":
                {
                    int gProxy = iParam + 1, cx = iParam + 2, cy = iParam + 3;
                    var d = Dist(op.P1, op.P2);
                    var bp = Init(new BlockPolarParameter
                    {
                        FirstPoint = Z(op.P1), SecondPoint = Z(op.P2),
                        LabelOffset = System.Math.Max(d * 0.15, 1.0),
                        GripIds = { 0, gProxy, 0, 0 },
                        SecondPointDisplacementX = { Connections = { C(gProxy, "DisplacementX") } },
                        SecondPointDisplacementY = { Connections = { C(gProxy, "DisplacementY") } },
                        DistanceValueSet = op.Inc > 0 ? new ParameterValueSet { Type = ParameterValueSetType.MinimumIncrement, Minimum = op.Inc, Maximum = 0.0, Increment = op.Inc }
                            : new ParameterValueSet { Type = ParameterValueSetType.Anything },
                        AngleValueSet = op.Inc2 > 0 ? new ParameterValueSet { Type = ParameterValueSetType.Increment, Minimum = 0.0, Maximum = 2 * Math.PI, Increment = op.Inc2 }
                            : new ParameterValueSet { Type = ParameterValueSetType.Anything },
                        BaseLocation = LinearParameterBaseLocation.First,
                        Label = op.Label, AngleName = op.Label2, Description = "", AngleDescription = "",
                        ShowProperties = true, ChainActions = false
                    }, iParam, ElemName(op.Label, used));
                    add(bp);
                    add(Init(new BlockPolarGrip { Location = Z(op.P2),
                            Cycling = true, ExpressionId1 = cx, ExpressionId2 = cy, Value93 = - 1 }, gProxy, "End Grip"));
                    var ux = Glc(cx, iParam, "UpdatedEndX", false); ux.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(ux);
                    var uy = Glc(cy, iParam, "UpdatedEndY", false); uy.EvaluatedValue = new DxfValuePair(DxfCode.Real, Unset); add(uy);
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    conns.Add(new[] { gProxy - 1, iParam - 1, 2, 0 });
                    break;
                }
                case "Vis":
                {
                    int gPt = iParam + 1, cx = iParam + 2, cy = iParam + 3;
                    // Entities and states are not set here; the Vis loop after the actions fills
                    // them from the model.
                    var bvs = new BlockVisibilityParameter
                    {
                        GripId = gPt, Location = Z(op.P1), Value281 = false, Value91 = false,
                        Label = op.Label, Description = "",
                        ShowProperties = true, ChainActions = true
                    };
                    bvs = Init(bvs, iParam, ElemName(op.Label, used));
                    add(bvs);
                    add(Init(new BlockVisibilityGrip { Location = Z(op.P1),
                            Cycling = false, ExpressionId1 = cx, ExpressionId2 = cy, Value93 = -1 }, gPt, "Grip"));
                    add(Glc(cx, iParam, "UpdatedX", false));
                    add(Glc(cy, iParam, "UpdatedY", false));
                    // Here the grip edge into the parameter comes first, before the parameter's
                    // edges to its components.
                    conns.Add(new[] { gPt - 1, iParam - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cx - 1, 1, 0 });
                    conns.Add(new[] { iParam - 1, cy - 1, 1, 0 });
                    break;
                }
            }
            // The parameter node's Id is recorded under the op key so actions and lookups can
            // reach it.
            keyId[op.Key] = iParam;
        }
        // ---- BlockLookupParameter + BlockLookupAction ----
        foreach (var lu in m.Ops.Where(o => o.Kind == "Lookup"))
        {
            // Each input column key is resolved to its new node Id; 0 marks an input that did not
            // make it into the graph.
            var colNodes = lu.Cols.Select(k => keyId.TryGetValue(k, out var nid) ? nid : 0).ToList();
            if (colNodes.Any(q => q == 0)) continue;     // tham số vào bị gỡ → bỏ qua
            int np = nodes.Count + 1;
            // A lookup takes five Ids: parameter, grip, X and Y components, then the lookup
            // action, which the parameter names through ActionId.
            int gPt = np + 1, cx = np + 2, cy = np + 3, la = np + 4;
            var lp = Init(new BlockLookupParameter { Location = Z(lu.P1), GripId = gPt, ActionId = la,
                    Label = lu.Label, Description = "", ShowProperties = true, ChainActions = false },
                np, ElemName(lu.Label, used));
            add(lp);
            add(Init(new BlockLookupGrip { Location = Z(lu.P1), Cycling = true,
                    ExpressionId1 = cx, ExpressionId2 = cy, Value93 = -1 }, gPt, "Grip"));
            add(Glc(cx, np, "UpdatedX", false));
            add(Glc(cy, np, "UpdatedY", false));

            var act = new BlockLookupAction { UnknownFlag = true,
                    LabelPosition = new CSMath.XYZ(lu.P1.X, lu.P1.Y - 5.0, 0) };
            var la2 = Init(act, la, ElemName("Lookup " + lu.Label, used));
            for (int c = 0; c < colNodes.Count; c++)   // cột vào: khoảng cách hoặc trạng thái hiển thị
            {
                // The column type depends on the input node: a linear parameter gives a distance
                // column, and any other input is treated as a visibility state.
                bool isLin = nodes[colNodes[c] - 1] is BlockLinearParameter;
                var cd = new BlockLookupAction.ColumnData
                    { NodeId = colNodes[c], ConnectionName = isLin ? "UpdatedDistance" : "VisibilityState",
                      Type = isLin ? 2 : 0, ValueType = isLin ? 40 : 1, IsLookupProperty = false, IsReadOnly = true, UnmatchedName = "Custom" };
                foreach (var r in lu.Rows)
                    cd.Rows.Add(isLin
                        ? double.Parse(r[c], NumberStyles.Float, CultureInfo.InvariantCulture).ToString("0.##############", CultureInfo.InvariantCulture)
                        : r[c]);
                la2.Columns.Add(cd);
            }
            // Cột tra cứu: tên tra cứu của chính tham số lookup.
            var lcd = new BlockLookupAction.ColumnData { NodeId = np, ConnectionName = "lookupString", Type = 0x00,
                ValueType = 0x01, IsLookupProperty = true, IsReadOnly = !lu.Reverse, UnmatchedName = "Custom" };
            foreach (var r in lu.Rows) lcd.Rows.Add(r[lu.Cols.Count]);
            la2.Columns.Add(lcd);
            add(la2);
            conns.Add(new[] { gPt - 1, np - 1, 1, 0 });
            conns.Add(new[] { np - 1, cx - 1, 1, 0 });
            conns.Add(new[] { np - 1, cy - 1, 1, 0 });
            // Every input and the lookup parameter are joined to the action by a pair of edges
            // with flag 4, one in each direction; the Data5 pass below links each edge to its
            // partner.
            foreach (var ci in colNodes) { conns.Add(new[] { ci - 1, la - 1, 1, 4 }); conns.Add(new[] { la - 1, ci - 1, 1, 4 }); }
            conns.Add(new[] { la - 1, np - 1, 1, 4 });                   // cột ra
            conns.Add(new[] { np - 1, la - 1, 1, 4 });
            keyId[lu.Key] = np;
        }
        // ---- Action ----
        foreach (var op in m.Ops.Where(o => o.Kind == "Stretch" || o.Kind == "Move" || o.Kind == "FlipAct" || o.Kind == "Rotate" || o.Kind == "Scale" || o.Kind == "Array" || o.Kind == "PolarStretch"))
        {
            // Actions whose parameter was removed, or whose lookup was skipped, are dropped.
            if (!keyId.TryGetValue(op.Param, out var np)) continue;
            // Only selected entities still in the block are kept; an action left with none is
            // dropped.
            var sel = op.Sel.Where(alive.Contains).ToList();
            if (sel.Count == 0) continue;     // không còn đối tượng nào
            var pt = nodes[np - 1];
            // The label goes 100 right and 100 down from the parameter's end point or location;
            // when the node is neither kind, the op's first point is used.
            CSMath.XY q = pt is Block2PtParameter bl ? new CSMath.XY(bl.SecondPoint.X, bl.SecondPoint.Y)
                         : pt is Block1PtParameter b1 ? new CSMath.XY(b1.Location.X, b1.Location.Y)
                         : op.P1;
            // Point parameters expose XDelta/YDelta, while two-point parameters expose
            // EndXDelta/EndYDelta.
            bool pref = pt is BlockPointParameter;
            var loc = new CSMath.XYZ(q.X + 100, q.Y - 100, 0);
            int acId = nodes.Count + 1;
            switch (op.Kind)
            {
                case "Stretch":
                    // The frame is normalised from its two corners, so (10,5) and (0,0) give the
                    // box 0..10 × 0..5.
                    var bTminX = Math.Min(op.P1.X, op.P2.X);
                    var bTminY = Math.Min(op.P1.Y, op.P2.Y);
                    var bTmaxX = Math.Max(op.P1.X, op.P2.X);
                    var bTmaxY = Math.Max(op.P1.Y, op.P2.Y);
                    var act = new BlockStretchAction
                    {
                        EndXDeltaConnection = C(np, pref ? "XDelta" : "EndXDelta"),
                        EndYDeltaConnection = C(np, pref ? "YDelta" : "EndYDelta"),
                        DistanceMultiplier = 1.0, AngleOffset = 0.0, UnknownFlag = 0x00,
                        LabelPosition = loc
                    };
                    var act1 = Init(act, acId, ElemName(op.Label, used));
                    act1.Boundary.Add(new CSMath.XY(bTminX, bTminY));
                    act1.Boundary.Add(new CSMath.XY(bTmaxX, bTmaxY));
                    foreach (var e in sel)
                    {
                        var pts = PtsIn(e, bTminX, bTminY, bTmaxX, bTmaxY);
                        if (pts.Count > 0) act1.Entities.Add(e);
                        // Each bound entity records which of its point indexes lie in the frame;
                        // only those points move.
                        if (pts.Count > 0) act1.StretchBindings.Add(new StretchEntityBind(e, pts));
                    }
                    if (act1.Entities.Count == 0) continue;     // không entity nào có đỉnh trong khung
                    add(act1);
                    conns.Add(new[] { np - 1, acId - 1, 2, 0 });
                    break;
                case "Move":
                    var movAct = new BlockMoveAction
                    {
                        XDeltaConnection = C(np, pref ? "XDelta" : "EndXDelta"),
                        YDeltaConnection = C(np, pref ? "YDelta" : "EndYDelta"),
                        DistanceMultiplier = 1.0, AngleOffset = 0.0, UnknownFlag = 0x00,
                        LabelPosition = loc
                    };
                    var mv = Init(movAct, acId, ElemName(op.Label, used));
                    mv.Entities.AddRange(sel);
                    add(mv);
                    conns.Add(new[] { np - 1, acId - 1, 2, 0 });
                    break;
                case "Scale":
                    // Scale is only wired to a linear parameter; any other target skips the
                    // action.
                    if (nodes[np - 1] is not BlockLinearParameter) continue;
                    var scale = new BlockScaleAction
                    {
                        ScaleConnection = C(np, "Scale"),
                        XScaleConnection = C(np, "XScale"),
                        YScaleConnection = C(np, "YScale"),
                        ScaleType = 0, BasePoint = CSMath.XYZ.Zero,
                        UpdateBaseXConnection = C(np, "UpdatedBaseX"),
                        UpdateBaseYConnection = C(np, "UpdatedBaseY"),
                        Value1012 = CSMath.XYZ.Zero, Value280 = true,
                        LabelPosition = loc
                    };
                    var sc = Init(scale, acId, ElemName(op.Label, used));
                    sc.Entities.AddRange(sel);
                    add(sc);
                    conns.Add(new[] { np - 1, acId - 1, 5, 0 });
                    break;
                case "Array":
                    var ar = new BlockArrayAction
                    {
                        BaseConnection = C(np, "Base"), EndConnection = C(np, "End"),
                        UpdatedBaseConnection = C(np, "UpdatedBase"), UpdatedEndConnection = C(np, "UpdatedEnd"),
                        ColumnOffset = op.P1.X, RowOffset = nodes[np - 1] is BlockXYParameter ? op.P1.Y : 0,
                        LabelPosition = loc
                    };
                    var arr = Init(ar, acId, ElemName(op.Label, used));
                    arr.Entities.AddRange(sel);
                    add(arr);
                    conns.Add(new[] { np - 1, acId - 1, 4, 0 });
                    break;
                case "PolarStretch":
                    var bPminX = Math.Min(op.P1.X, op.P2.X);
                    var bPminY = Math.Min(op.P1.Y, op.P2.Y);
                    var bPmaxX = Math.Max(op.P1.X, op.P2.X);
                    var bPmaxY = Math.Max(op.P1.Y, op.P2.Y);
                    var ps = new BlockPolarStretchAction
                    {
                        BaseConnection = C(np, "Base"),
                        BaseXDeltaConnection = C(np, "EndXDelta"), BaseYDeltaConnection = C(np, "EndYDelta"),
                        EndConnection = C(np, "End"),
                        UpdatedBaseConnection = C(np, "UpdatedBase"), UpdatedEndConnection = C(np, "UpdatedEnd"),
                        DistanceMultiplier = 1.0, AngleOffset = 0.0, LabelPosition = loc
                    };
                    var pst = Init(ps, acId, ElemName(op.Label, used));
                    pst.Boundary.Add(new CSMath.XY(bPminX, bPminY));
                    pst.Boundary.Add(new CSMath.XY(bPmaxX, bPmaxY));
                    foreach (var e in sel)
                    {
                        var pts = PtsIn(e, bPminX, bPminY, bPmaxX, bPmaxY);
                        if (pts.Count > 0) { pst.Entities.Add(e); pst.StretchBindings.Add(new StretchEntityBind(e, pts)); }
                    }
                    // Entities from the rotate-only list that the frame did not bind are added as
                    // rotate bindings, so they turn with the polar angle without stretching.
                    foreach (var e in op.Sel2.Where(alive.Contains))
                        if (!pst.Entities.Contains(e)) { pst.Entities.Add(e); pst.RotateBindings.Add(e); }
                    if (pst.Entities.Count == 0) continue;
                    add(pst);
                    conns.Add(new[] { np - 1, acId - 1, 6, 0 });
                    break;
                case "FlipAct":
                {
                    var fa = new BlockFlipAction
                    {
                        FlipConnection = C(np, "Flip"), UpdatedBaseConnection = C(np, "UpdatedBase"),
                        UpdatedEndConnection = C(np, "UpdatedEnd"), UpdatedFlipConnection = C(np, "UpdatedFlip"),
                        LabelPosition = loc
                    };
                    var fl = Init(fa, acId, ElemName(op.Label, used));
                    fl.Entities.AddRange(sel);
                    add(fl);
                    conns.Add(new[] { np - 1, acId - 1, 4, 0 });
                    break;
                }
                // The when clause makes a rotate action with a non-rotation target match no case,
                // so nothing is added. The base point is the rotation centre.
                case "Rotate" when nodes[np - 1] is BlockRotationParameter rp:
                {
                    var ra = new BlockRotationAction
                    {
                        AngleDeltaConnection = C(np, "AngleDelta"),
                        BasePoint = rp.FirstPoint, UpdateBaseXConnection = C(np, "UpdatedBaseX"),
                        UpdateBaseYConnection = C(np, "UpdatedBaseY"),
                        Value1012 = rp.FirstPoint, Value280 = true, LabelPosition = loc
                    };
                    var rt = Init(ra, acId, ElemName(op.Label, used));
                    rt.Entities.AddRange(sel);
                    add(rt);
                    conns.Add(new[] { np - 1, acId - 1, 3, 0 });
                    break;
                }
            }
        }
        // ---- Trạng thái hiển thị: ghi entity + trạng thái theo mô hình ----
        foreach (var kv in m.Vis)
        {
            // Vis entries whose parameter did not reach the graph, or whose node is not a
            // visibility parameter, are skipped.
            if (!keyId.TryGetValue(kv.Key, out var vid) || nodes[vid - 1] is not BlockVisibilityParameter vp) continue;
            var v = kv.Value;
            // Entities are taken in block order and filtered by the model's sets, so erased
            // entities drop out.
            var ents = b.Entities.Where(v.All.Contains).ToList();
            vp.Entities.Clear();
            vp.Entities.AddRange(ents);
            var states = new Dictionary<string, BlockVisibilityParameter.State>(StringComparer.InvariantCultureIgnoreCase);
            var oldStates = vp.States;
            foreach (var nm in v.Order)
            {
                var st = new BlockVisibilityParameter.State { Name = nm };
                st.Entities.AddRange(b.Entities.Where(e => v.Sets[nm].Contains(e)));
                // Expressions are carried over from a state with the same name in the cloned
                // parameter; new states and new parameters start with none.
                if (oldStates.TryGetValue(nm, out var os)) st.Expressions.AddRange(os.Expressions);
                states[nm] = st;
            }
            // The parameter's private states field is replaced directly with the rebuilt
            // case-insensitive dictionary.
            StatesF.SetValue(vp, states);
        }
        if (nodes.Count == 0) { err = "Block không còn tham số nào"; return null; }
        // Both header counts are set to the number of nodes.
        var g = new EvaluationGraph { Name = "ACAD_ENHANCEDBLOCK", Value96 = nodes.Count, Value97 = nodes.Count };
        for (int i = 0; i < nodes.Count; i++)
        {
            var n = g.CreateNode();
            // Index i and Id i + 1 match the Ids planned above, which is what keeps every stored
            // reference valid.
            n.Index = i; n.Id = i + 1; n.Flags = EvaluationGraph.NodeFlags.Enabled;
            nodes[i].Id = i + 1;
            n.Expression = nodes[i];
        }
        var nl = g.Nodes.ToList();
        // Chỉ số các cạnh vào / ra của từng nút.
        var ins = new List<int>[nodes.Count]; var outs = new List<int>[nodes.Count];
        for (int i = 0; i < nodes.Count; i++) { ins[i] = new List<int>(); outs[i] = new List<int>(); }
        // Lists each node's incoming and outgoing edges in conns order; the edge index is its
        // position in conns.
        for (int ei = 0; ei < conns.Count; ei++) { outs[conns[ei][0]].Add(ei); ins[conns[ei][1]].Add(ei); }
        var typ = typeof(EvaluationGraph.Node);
        for (int i = 0; i < nodes.Count; i++)
        {
            // A node's Data1 and Data2 are its first and last incoming edge, and Data3 and Data4
            // its first and last outgoing edge; -1 means none. A node with incoming edges [2, 5,
            // 9] gets Data1 = 2 and Data2 = 9.
            typ.GetProperty("Data1").SetValue(nl[i], ins[i].Count > 0 ? ins[i][0] : -1);
            typ.GetProperty("Data2").SetValue(nl[i], ins[i].Count > 0 ? ins[i][ins[i].Count - 1] : -1);
            typ.GetProperty("Data3").SetValue(nl[i], outs[i].Count > 0 ? outs[i][0] : -1);
            typ.GetProperty("Data4").SetValue(nl[i], outs[i].Count > 0 ? outs[i][outs[i].Count - 1] : -1);
        }
        // Cạnh: Data1/2 = cạnh vào trước/sau của nút đích, Data3/4 = cạnh ra trước/sau của
        // nút nguồn, Data5 = cạnh ngược chiều (chỉ với cạnh cờ 4).
        for (int ei = 0; ei < conns.Count; ei++)
        {
            var c = conns[ei];
            int fi = c[0], ti = c[1];
            // In that example edge 5 sits at position 1 of the list, so its Data1 is 2 and its
            // Data2 is 9, while edge 2 has Data1 = -1.
            int posIn = ins[ti].IndexOf(ei), posOut = outs[fi].IndexOf(ei);
            int flags = c.Length > 3 ? c[3] : 0;
            int back = -1;
            // Data5 is set only for flag-4 edges: it is the first other flag-4 edge with the same
            // two ends reversed, or -1 if there is none.
            if (flags == 4)
                for (int j = 0; j < conns.Count; j++)
                    if (j != ei && conns[j][0] == ti && conns[j][1] == fi && conns[j].Length > 3 && conns[j][3] == 4) { back = j; break; }
            g.Edges.Add(new EvaluationGraph.Edge { Index = ei, FromNodeIndex = fi, ToNodeIndex = ti,
                TrackedCount = c[2], Flags = flags,
                Data1 = posIn > 0 ? ins[ti][posIn - 1] : -1, Data2 = posIn + 1 < ins[ti].Count ? ins[ti][posIn + 1] : -1,
                Data3 = posOut > 0 ? outs[fi][posOut - 1] : -1, Data4 = posOut + 1 < outs[fi].Count ? outs[fi][posOut + 1] : -1,
                Data5 = back });
        }
        return g;
    }

    // ==== Commit ====

    static ExtendedData XOf(CadObject o, string app) => o.ExtendedData.TryGet(app, out var d) ? d : null;
    /// <summary>
    /// The application must be registered in the document before XData under that name is attached.
    /// </summary>
    static void RegApp(CadDocument doc, string name)
    { if (!doc.AppIds.Contains(name)) doc.AppIds.Add(new AppId(name)); }
    /// <summary>Ảnh chụp graph, XData và cờ ẩn/hiện của block để áp / hoàn tác.</summary>
    sealed class Snap
    {
        /// <summary>
        /// A reference to the graph, not a copy; Put re-attaches this same object.
        /// </summary>
        public EvaluationGraph Graph;
        public DynamicBlockPurgePreventer Pp;
        /// <summary>
        /// Copies of the definition's true-name, GUID and representation-tag XData, keyed by
        /// application name.
        /// </summary>
        public Dictionary<string, ExtendedData> DefX = new();     // app → XData của định nghĩa
        /// <summary>
        /// Each entity's representation-tag XData, keyed by the entity reference.
        /// </summary>
        public Dictionary<Entity, ExtendedData> ETags = new(ReferenceEqualityComparer.Instance);
        public Dictionary<Entity, bool> Flags = new(ReferenceEqualityComparer.Instance);
    }
    /// <summary>
    /// Captures everything Put can restore: the attached graph and purge preventer, copies of the
    /// definition XData, per-entity tags and hide flags.
    /// </summary>
    static Snap Take(BlockRecord b)
    {
        var s = new Snap { Graph = b.EvaluationGraph };
        if (b.XDictionary != null && b.XDictionary.TryGetEntry<DynamicBlockPurgePreventer>(DynAuthor.PurgeName, out var pp)) s.Pp = pp;
        foreach (var n in new[] { TrueNameApp, GuidApp, "AcDbBlockRepETag" })
            if (XOf(b, n) is { } d) s.DefX[n] = new ExtendedData(d.Records.ToList());
        foreach (var e in b.Entities)
        {
            if (Kx.Get(e, "AcDbBlockRepETag") is { } d) s.ETags[e] = new ExtendedData(d.Records.ToList());
            s.Flags[e] = e.IsInvisible;
        }
        return s;
    }
    static void Put(CadDocument doc, BlockRecord b, Snap s)
    {
        // Put replaces rather than merges: the old graph and purge preventer entries are always
        // removed first.
        var d = b.XDictionary;
        if (d != null)
        {
            if (d.ContainsKey("ACAD_ENHANCEDBLOCK")) d.Remove("ACAD_ENHANCEDBLOCK");
            if (d.ContainsKey(DynAuthor.PurgeName)) d.Remove(DynAuthor.PurgeName);
        }
        if (s.Graph != null)
        {
            // An extension dictionary is created only when there is a graph to store. The purge
            // preventer is attached only together with a graph.
            d ??= b.CreateExtendedDictionary();
            s.Graph.Name = "ACAD_ENHANCEDBLOCK";
            d.Add("ACAD_ENHANCEDBLOCK", s.Graph);
            if (s.Pp != null) { s.Pp.Name = DynAuthor.PurgeName; d.Add(DynAuthor.PurgeName, s.Pp); }
        }
        foreach (var n in new[] { TrueNameApp, GuidApp, "AcDbBlockRepETag" })
        {
            // Each XData kind is cleared, then re-added from the snapshot when present, as a new
            // ExtendedData over a copied record list. A snapshot without these entries strips them
            // from the block.
            Kx.Remove(b, n);
            if (s.DefX.TryGetValue(n, out var d2)) { RegApp(doc, n); b.ExtendedData.Add(n, new ExtendedData(d2.Records.ToList())); }
        }
        foreach (var e in b.Entities)
        {
            Kx.Remove(e, "AcDbBlockRepETag");
            // Entities get their tag back followed by DynBlock.FixETag, and entities missing from
            // the snapshot lose theirs. Flags are restored only for entities the snapshot knows.
            if (s.ETags.TryGetValue(e, out var et)) { RegApp(doc, "AcDbBlockRepETag"); e.ExtendedData.Add("AcDbBlockRepETag", new ExtendedData(et.Records.ToList())); DynBlock.FixETag(e); }
            if (s.Flags.TryGetValue(e, out var vis)) e.IsInvisible = vis;
        }
        // DynDef.Forget runs last, after the block's graph and XData are final.
        DynDef.Forget(b);
    }

    /// <summary>Ghi graph đã dựng vào block (một bước hoàn tác được) rồi tính lại các bản chèn.</summary>
    public static string Commit(CadEditor ed, DynModel m)
    {
        var b = m.B;
        var doc = ed.Doc;
        // A block without a graph that the model never changed needs no commit.
        bool had = b.EvaluationGraph != null;
        if (!m.Dirty && !had) return null;
        // Newly drawn entities are added to the current visibility states before the graph is
        // built.
        SyncNew(m);
        // The old definition is read before anything changes, so insert values can later be mapped
        // to the new one.
        var oldDef = had ? DynDef.Of(b) : null;
        var inserts = new List<Tuple<Insert, DynValues>>();
        if (oldDef != null)
            foreach (var br in doc.BlockRecords.ToList())
                foreach (var ins in br.Entities.OfType<Insert>())
                {
                    // Inserts are gathered from every block record. Inserts inside b itself and
                    // inserts of other definitions are skipped, and one whose values cannot be
                    // read is left out.
                    if (ins.Block == b || DynBlock.Definition(ins) != b) continue;
                    DynValues vals = null;
                    try { vals = DynBlock.Values(ins); } catch { }
                    if (vals != null) inserts.Add(Tuple.Create(ins, vals));
                }
        string err = null;
        // Without changes, the existing graph is committed as it is.
        var graph = m.Dirty ? Build(m, out err) : null;
        // An error is reported only for a block that never had a graph. A changed dynamic block
        // whose Build yields nothing gets after.Graph = null, and Put then turns it into a plain
        // block.
        if (m.Dirty && graph == null && err != null && !had) return err;
        var before = Take(b);
        var after = new Snap { Graph = graph ?? (m.Dirty ? null : before.Graph) };
        if (after.Graph != null)
        {
            // An existing purge preventer is reused; otherwise a new one with Version 1 is made.
            // Its non-public Block property is set by reflection to point at b.
            after.Pp = before.Pp ?? new DynamicBlockPurgePreventer { Version = 1 };
            typeof(DynamicBlockPurgePreventer).GetProperty("Block", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(after.Pp, b);
            // Existing true-name and GUID records are kept; only missing ones are created.
            after.DefX[TrueNameApp] = before.DefX.TryGetValue(TrueNameApp, out var tn) ? tn
                : new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataString(b.Name) });
            after.DefX[GuidApp] = before.DefX.TryGetValue(GuidApp, out var gd) ? gd
                : new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataString("{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}") });
            // New entity tags continue from the highest Int32 in the definition's tag XData, or
            // from 0. With a stored value of 7 and two untagged entities, those get 7 and 8, and
            // the definition stores 9.
            int tag = 0;
            if (before.DefX.TryGetValue("AcDbBlockRepETag", out var rep))
                tag = rep.Records.OfType<ExtendedDataInteger32>().Select(r => r.Value).DefaultIfEmpty(0).Max();
            foreach (var e in b.Entities)
            {
                if (before.ETags.TryGetValue(e, out var et)) after.ETags[e] = et;
                else after.ETags[e] = new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataInteger16(1), new ExtendedDataInteger32(tag++) });
            }
            after.DefX["AcDbBlockRepETag"] = new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataInteger16(1), new ExtendedDataInteger32(tag) });
        }
        // Flags are computed from the states and kept as the after values, then reset to the
        // before values, so entity state before RunFn matches the before snapshot and Put writes
        // the after flags.
        ApplyFlags(m);
        foreach (var e in b.Entities) after.Flags[e] = e.IsInvisible;
        foreach (var kv in before.Flags) kv.Key.IsInvisible = kv.Value;
        // Parameter names are collected now for the result message; a block without a graph
        // reports none.
        var ps = after.Graph != null ? Params(m) : new List<PInfo>();
        // The graph, XData and flags change as one undoable step; undo re-applies the before
        // snapshot.
        ed.RunFn("Block động " + b.Name, () => Put(doc, b, after), () => Put(doc, b, before), b.Entities.ToList());
        int ok = 0, kept = 0;
        // The definition is read again from b after RunFn.
        var newDef = after.Graph != null ? DynDef.Of(b) : null;
        foreach (var t in inserts)
        {
            // If there is no new definition, or it has unsupported parts, each insert keeps its
            // current geometry and counts as kept.
            if (newDef == null || newDef.Unsupported != null) { kept++; continue; }
            // Parameter values are carried to the new definition by name; DynBlock.Apply returns
            // null when the insert was recomputed.
            var vals = DynBlock.MapByName(oldDef, t.Item2, newDef);
            if (DynBlock.Apply(ed, t.Item1, vals, "Tính lại block động " + b.Name) == null) ok++; else kept++;
        }
        // Reports the parameter count and labels, and, when inserts exist, how many of them were
        // recomputed and how many kept their old shape.
        if (after.Graph != null)
            return "Block động " + b.Name + ": " + ps.Count + " tham số (" + string.Join(", ", ps.Select(p => p.Label)) + ")"
                + (inserts.Count > 0 ? " — tính lại " + ok + " / " + inserts.Count + " bản chèn"
                    + (kept > 0 ? " (" + kept + " giữ hình cũ: phần chưa hỗ trợ)" : "") : "");
        // A block that never had a graph and still has none gets no message; one that lost its
        // graph gets a message that it became a plain block.
        if (!had) return null;
        return "Block " + b.Name + " không còn tham số — thành block thường";
    }

    static readonly MethodInfo MClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// The private states field of BlockVisibilityParameter, written by Build.
    /// </summary>
    static readonly FieldInfo StatesF = typeof(BlockVisibilityParameter).GetField("_states", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly PropertyInfo VisEntsP = typeof(BlockVisibilityParameter).GetProperty("Entities");

    /// <summary>Thông tin một tham số: key, loại, nhãn, điểm và các hành động gắn với nó.</summary>
    public sealed class PInfo { public string Key, Kind, Label; public CSMath.XY P1, P2; public bool Old;
                                /// <summary>
                                /// Names of the actions bound to the parameter: element names for
                                /// graph actions, op labels for pending ones. Old is true for
                                /// parameters read from the graph.
                                /// </summary>
                                public List<string> Actions = new(); }
}
