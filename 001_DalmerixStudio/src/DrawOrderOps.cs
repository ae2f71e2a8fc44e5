namespace Dalmerix.Studio;

using ACadSharp.Entities;
using ACadSharp.Tables;

/// <summary>
/// THỨ TỰ VẼ (DRAWORDER): đổi chỗ đối tượng trong bảng sắp xếp của block (SortEntitiesTable). Khoá sắp xếp cũ
/// được chia lại theo thứ tự mới; mỗi lần đổi là một bước hoàn tác của CadEditor.
/// </summary>
public static class DrawOrderOps
{
    /// <summary>Đưa các đối tượng xuống dưới cùng (toBottom) hoặc lên trên cùng, giữ thứ tự giữa chúng.</summary>
    public static void Move(CadEditor ed, IList<Entity> ents, bool toBottom, BlockRecord owner = null)
    {
        owner ??= OwnerOf(ents);
        if (owner == null) return;
        var set = new HashSet<Entity>(ents);
        var order = CadScene.DrawOrder(owner).ToList();
        var moved = order.Where(set.Contains).ToList();
        var rest = order.Where(e => !set.Contains(e)).ToList();
        Apply(ed, owner, toBottom ? moved.Concat(rest).ToList() : rest.Concat(moved).ToList(), moved);
    }

    /// <summary>Đặt các đối tượng ngay trên (above) hoặc ngay dưới đối tượng tham chiếu.</summary>
    public static void MoveRelative(CadEditor ed, IList<Entity> ents, Entity reference, bool above, BlockRecord owner = null)
    {
        owner ??= reference?.Owner as BlockRecord ?? OwnerOf(ents);
        if (owner == null || reference == null) return;
        var set = new HashSet<Entity>(ents);
        set.Remove(reference);
        var order = CadScene.DrawOrder(owner).ToList();
        var moved = order.Where(set.Contains).ToList();
        var rest = order.Where(e => !set.Contains(e)).ToList();
        int at = rest.IndexOf(reference);
        if (at < 0) return;
        rest.InsertRange(above ? at + 1 : at, moved);
        Apply(ed, owner, rest, moved);
    }

    /// <summary>Một đối tượng xuống dưới cùng.</summary>
    public static void ToBottom(CadEditor ed, Entity e) => Move(ed, new List<Entity> { e }, true);

    /// <summary>Mỗi Key đặt ngay dưới Value của nó (vd. nền che ngay dưới chữ), một bước hoàn tác.</summary>
    public static void BelowEach(CadEditor ed, IEnumerable<KeyValuePair<Entity, Entity>> pairs)
    {
        foreach (var g in pairs.Where(p => p.Key != null && p.Value != null).GroupBy(p => p.Value.Owner as BlockRecord))
        {
            if (g.Key == null) continue;
            var below = new Dictionary<Entity, List<Entity>>();
            foreach (var p in g) { if (!below.TryGetValue(p.Value, out var l)) below[p.Value] = l = new(); l.Add(p.Key); }
            var keys = new HashSet<Entity>(g.Select(p => p.Key));
            var order = new List<Entity>();
            foreach (var e in CadScene.DrawOrder(g.Key))
            {
                if (keys.Contains(e)) continue;
                if (below.TryGetValue(e, out var l)) order.AddRange(l);
                order.Add(e);
            }
            Apply(ed, g.Key, order, keys.ToList());
        }
    }

    static BlockRecord OwnerOf(IList<Entity> ents) => ents?.Select(e => e?.Owner as BlockRecord).FirstOrDefault(b => b != null);

    /// <summary>Ghi thứ tự mới: các khoá đang dùng (xếp tăng) chia lại theo thứ tự mới; hoàn tác ghi lại bảng cũ.</summary>
    static void Apply(CadEditor ed, BlockRecord owner, List<Entity> order, List<Entity> touched)
    {
        if (touched.Count == 0) return;
        var old = owner.SortEntitiesTable?.Select(s => (s.Entity, s.SortHandle)).ToList() ?? new();
        var st = owner.SortEntitiesTable;
        var keys = order.Select(e => st?.GetSorter(e) ?? e.Handle).OrderBy(k => k).ToList();
        var now = order.Select((e, i) => (e, keys[i])).ToList();
        ed.RunFn("DRAWORDER", () => Write(ed, owner, now), () => Write(ed, owner, old), touched);
    }

    static void Write(CadEditor ed, BlockRecord owner, List<(Entity, ulong)> list)
    {
        var st = owner.CreateSortEntitiesTable();
        st.Clear();
        foreach (var (e, k) in list) st.Add(e, k);
        // Cảnh của Model hay Layout dựng lại theo thứ tự mới; block thường thì các chèn của nó được làm mới qua bước hoàn tác.
        if (owner == ed.Doc.ModelSpace || owner.Layout != null) ed.SceneOf(owner).RegenAll();
    }
}
