using System.Reflection;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio;

public sealed partial class CadEditor
{
    // ───── thêm, xóa ─────

    /// <summary>Thêm vào không gian đang vẽ thành một bước.</summary>
    public void AddEntities(IEnumerable<Entity> ents, string name) => AddTo(Space, ents, name);

    public void AddTo(BlockRecord owner, IEnumerable<Entity> ents, string name)
    {
        var list = ents.Where(e => e != null).ToList();
        if (list.Count == 0) return;
        Guard(name);
        Record(name, () => { foreach (var e in list) Attach(owner, e); },
            () => { foreach (var e in list) Remove(e); }, list, true);
    }

    /// <summary>Gắn e vào owner, giữ lại handle cũ khi thêm lại sau hoàn tác.</summary>
    static void Attach(BlockRecord owner, Entity e)
    {
        if (e.Handle == 0 && Handles.TryGetValue(e, out var h)) HandleProp.SetValue(e, h.Value);
        owner.Entities.Add(e);
    }

    static void Remove(Entity e)
    {
        if (e.Owner is not BlockRecord b) return;
        Handles.AddOrUpdate(e, new StrongBox<ulong>(e.Handle));
        b.Entities.Remove(e);
    }

    static readonly ConditionalWeakTable<Entity, StrongBox<ulong>> Handles = new();
    static readonly PropertyInfo HandleProp = typeof(CadObject).GetProperty("Handle")!;

    /// <summary>Handle của e, kể cả khi e đã rời bản vẽ.</summary>
    public static ulong HandleOf(Entity e) => e.Handle != 0 ? e.Handle : Handles.TryGetValue(e, out var h) ? h.Value : 0;

    public int Delete(IEnumerable<Entity> ents)
    {
        var list = ents.Where(e => e?.Owner is BlockRecord).Distinct().ToList();
        if (list.Count == 0) return 0;
        Guard("Xóa");
        var owners = list.Select(e => (BlockRecord)e.Owner).ToList();
        Record("Xóa " + list.Count + " đối tượng", () => { foreach (var e in list) Remove(e); },
            () => { for (int i = 0; i < list.Count; i++) Attach(owners[i], list[i]); }, list, true);
        foreach (var e in list) Selection.Remove(e);
        lastErased = list;
        lastErasedOwners = owners;
        return list.Count;
    }

    List<BlockRecord> lastErasedOwners;

    /// <summary>OOPS: đưa lại các đối tượng của lần xóa cuối; trả số đối tượng.</summary>
    public int Oops()
    {
        if (lastErased == null) return 0;
        var list = lastErased.Where(e => e.Document == null).ToList();
        if (list.Count == 0) return 0;
        var owners = list.Select(e => lastErasedOwners[lastErased.IndexOf(e)]).ToList();
        Guard("OOPS");
        Record("OOPS", () => { for (int i = 0; i < list.Count; i++) Attach(owners[i], list[i]); },
            () => { foreach (var e in list) Remove(e); }, list, true);
        return list.Count;
    }

    public Line AddLine(double x0, double y0, double x1, double y1)
    {
        var l = new Line { StartPoint = new XYZ(x0, y0, 0), EndPoint = new XYZ(x1, y1, 0) };
        ApplyCurrent(l);
        AddEntities(new List<Entity> { l }, "Vẽ đường thẳng");
        return l;
    }

    public LwPolyline AddPolyline(List<XY> pts, bool closed)
    {
        var pl = new LwPolyline { IsClosed = closed };
        foreach (var p in pts) pl.Vertices.Add(new LwPolyline.Vertex(p));
        ApplyCurrent(pl);
        AddEntities(new List<Entity> { pl }, "Vẽ đa tuyến");
        return pl;
    }

    public TextEntity AddText(string s, double x, double y, double h, double rot, Action<TextEntity> fix = null)
    {
        var t = new TextEntity { Value = s, InsertPoint = new XYZ(x, y, 0), Height = h, Rotation = rot };
        var st = NewTextStyle();
        if (st != null) t.Style = st;
        ApplyCurrent(t);
        fix?.Invoke(t);
        AddEntities(new List<Entity> { t }, "Viết chữ");
        return t;
    }

    /// <summary>Lớp hiện hành của bản vẽ (đối tượng mới vẽ lên đây).</summary>
    public Layer CurrentLayer
    {
        get => Doc.Layers.TryGetValue(Doc.Header.CurrentLayerName ?? "0", out Layer l) ? l : null;
        set { if (value != null) Doc.Header.CurrentLayerName = value.Name; }
    }

    /// <summary>Kiểu chữ cho chữ mới: kiểu đã chọn, không thì kiểu hiện hành của bản vẽ.</summary>
    public TextStyle NewTextStyle() =>
        ChosenTextStyle ?? (Doc.TextStyles.TryGetValue(Doc.Header.CurrentTextStyleName ?? "Standard", out TextStyle s) ? s : null);

    /// <summary>Lớp, màu, kiểu đường, nét hiện hành (hay của LikeEntity) cho đối tượng mới.</summary>
    public void ApplyCurrent(Entity e)
    {
        if (LikeEntity is { } like)
        {
            e.Layer = like.Layer; e.Color = like.Color; e.LineType = like.LineType;
            e.LineWeight = like.LineWeight; e.LineTypeScale = like.LineTypeScale;
            return;
        }
        var l = CurrentLayer;
        if (l != null) e.Layer = l;
        e.Color = Doc.Header.CurrentEntityColor;
        if (Doc.Header.CurrentLineType != null) e.LineType = Doc.Header.CurrentLineType;
        e.LineWeight = Doc.Header.CurrentEntityLineWeight;
        e.LineTypeScale = Doc.Header.CurrentEntityLinetypeScale;
    }

    // ───── sửa thuộc tính: chụp trước / sau, hoàn tác đặt lại ─────

    sealed class Shot { public Entity Deep; public object Flat; public List<Entity> DimBlock; }

    static readonly MethodInfo Mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    static Shot Take(Entity e) => new() { Deep = (Entity)e.Clone(), Flat = Mwc.Invoke(e, null),
        DimBlock = e is Dimension { Block: { } b } ? b.Entities.Select(x => (Entity)x.Clone()).ToList() : null };

    /// <summary>
    /// Đặt lại trạng thái của e theo ảnh chụp s (e giữ danh tính, handle, chủ). Tham chiếu tới
    /// đối tượng của bản vẽ (lớp, kiểu, block) lấy nguyên; phần còn lại lấy từ một bản sao mới.
    /// </summary>
    static void Put(Entity e, Shot s)
    {
        var fresh = (Entity)s.Deep.Clone();
        Restore(e, s.Flat, fresh);
        // A dimension's picture is its block, rebuilt in place by edits: its entities are put back too.
        if (s.DimBlock != null && e is Dimension { Block: { } db }) { db.Entities.Clear(); db.Entities.AddRange(s.DimBlock.Select(x => (Entity)x.Clone())); }
        // The extension dictionary keeps its identity; its entries (scales, breaks, clips …) are put back from the copy.
        if (e.XDictionary == null && fresh.XDictionary == null) return;
        var xd = e.XDictionary ?? e.CreateExtendedDictionary();
        foreach (var n in xd.EntryNames.ToList()) xd.Remove(n);
        foreach (var o in fresh.XDictionary?.ToList() ?? new()) xd.Add(o.Name, fresh.XDictionary.Remove(o.Name));
    }

    static readonly string[] Identity = { "handle", "owner", "document", "xdictionary", "reactors" };

    static void Restore(object live, object flat, object fresh)
    {
        for (var t = live.GetType(); t != null && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (Identity.Any(n => f.Name.Contains(n, StringComparison.OrdinalIgnoreCase))) continue;
                object was = f.GetValue(flat), now = f.GetValue(live), copy = f.GetValue(fresh);
                if (was is CadObject co && co.Document != null) { f.SetValue(live, was); continue; }
                // Parts the entity owns keep their identity (and owner): their state is put back
                // in place, attached sub-entities one by one.
                if (now is ACadSharp.XData.ExtendedDataDictionary && copy != null) { Restore(now, copy, copy); continue; }
                if (now is System.Collections.IEnumerable live1 && now is not string && copy is System.Collections.IEnumerable copy1
                    && live1.Cast<object>().FirstOrDefault() is CadObject { Document: not null })
                {
                    var a = live1.Cast<object>().ToList(); var b = copy1.Cast<object>().ToList();
                    if (a.Count == b.Count) for (int i = 0; i < a.Count; i++) Restore(a[i], b[i], b[i]);
                    continue;
                }
                f.SetValue(live, copy);
            }
    }

    /// <summary>Sửa thuộc tính bằng apply thành một bước; trả số đối tượng đã sửa.</summary>
    public int EditProps(IEnumerable<Entity> ents, Action<Entity> apply, string name)
    {
        var list = ents.Where(e => e != null).Distinct().ToList();
        if (list.Count == 0) return 0;
        Guard(name);
        var before = list.Select(Take).ToList();
        foreach (var e in list) apply(e);
        Changes(name, list, before);
        return list.Count;
    }

    /// <summary>Ghi thay đổi đã áp lên list (before = ảnh trước) thành một thay đổi hoàn tác được.</summary>
    void Changes(string name, List<Entity> list, List<Shot> before)
    {
        var after = list.Select(Take).ToList();
        Record(name, () => { for (int i = 0; i < list.Count; i++) Put(list[i], after[i]); },
            () => { for (int i = 0; i < list.Count; i++) Put(list[i], before[i]); }, list, false);
    }

    public void EditEntity(Entity e, Action apply, string name) => EditProps(new[] { e }, _ => apply(), name);

    /// <summary>
    /// Sửa chú thích tự co: apply trả lý do bỏ qua (null = đã sửa). Trả số đối tượng đã sửa;
    /// skip = lý do đầu tiên.
    /// </summary>
    public int AnnoEdit(IEnumerable<Entity> ents, Func<Entity, string> apply, string name, out string skip)
    {
        skip = null;
        var list = ents.Where(e => e != null).Distinct().ToList();
        if (list.Count == 0) return 0;
        Guard(name);
        var before = list.Select(Take).ToList();
        var done = new List<Entity>(); var shots = new List<Shot>();
        for (int i = 0; i < list.Count; i++)
        {
            string why = apply(list[i]);
            if (why == null) { done.Add(list[i]); shots.Add(before[i]); }
            else skip ??= why;
        }
        if (done.Count > 0) Changes(name, done, shots);
        return done.Count;
    }

    /// <summary>Đổi nội dung chữ (TEXT, MTEXT, thuộc tính); false = đối tượng không có chữ.</summary>
    public bool SetText(Entity e, string s)
    {
        switch (e)
        {
            case TextEntity t: EditProps(new[] { e }, _ => t.Value = s, "Sửa chữ"); return true;
            case MText m: EditProps(new[] { e }, _ => m.Value = s, "Sửa chữ"); return true;
            default: return false;
        }
    }

    public int SetLayer(IEnumerable<Entity> ents, Layer l) => EditProps(ents, e => e.Layer = l, "Đổi lớp " + l.Name);

    /// <summary>Bật/tắt và đóng băng/tan một lớp thành một bước.</summary>
    public void SetLayerState(Layer l, bool on, bool frozen)
    {
        bool on0 = l.IsOn; var f0 = l.Flags;
        var f1 = frozen ? f0 | LayerFlags.Frozen : f0 & ~LayerFlags.Frozen;
        if (on0 == on && f0 == f1) return;
        void State(bool o, LayerFlags f)
        {
            l.IsOn = o; l.Flags = f;
            ModelCs.SyncLayers();
            foreach (var cs in blockScenes.Values) cs.SyncLayers();
        }
        RunFn("Lớp " + l.Name, () => State(on, f1), () => State(on0, f0));
    }

    /// <summary>Thay các đối tượng của block b bằng ents; refresh = các bản chèn vẽ lại theo.</summary>
    public void Redefine(BlockRecord b, List<Entity> ents, string name, List<Entity> refresh = null)
    {
        Guard(name);
        var old = b.Entities.ToList();
        var touched = (refresh ?? Doc.Entities.OfType<Insert>().Where(i => i.Block == b).Cast<Entity>()).ToList();
        Record(name, () => { foreach (var e in old) Remove(e); foreach (var e in ents) Attach(b, e); },
            () => { foreach (var e in ents) Remove(e); foreach (var e in old) Attach(b, e); }, touched, true);
    }

    // ───── biến đổi hình học ─────

    public string Move(IEnumerable<Entity> ents, double dx, double dy)
    {
        var list = ents.ToList();
        return Xform(list, Xf2.Move(dx, dy), "Dời " + list.Count + " đối tượng");
    }

    public string Rotate(IEnumerable<Entity> ents, double cx, double cy, double ang) => Xform(ents.ToList(), Xf2.Rotate(cx, cy, ang), "Xoay");

    public string Scale(IEnumerable<Entity> ents, double bx, double by, double k) => Xform(ents.ToList(), Xf2.Scale(bx, by, k), "Tỉ lệ");

    /// <summary>Biến đổi các đối tượng theo t thành một bước; trả lý do đầu tiên nếu có đối tượng không biến đổi được.</summary>
    public string Xform(IEnumerable<Entity> ents, Xf2 t, string name)
    {
        var list = ents.Where(e => e != null).Distinct().ToList();
        if (list.Count == 0) return null;
        Guard(name);
        var before = list.Select(Take).ToList();
        string fail = null;
        foreach (var e in list) fail ??= XformDetached(e, t);
        // A dimension's picture is made again at its new place and length.
        foreach (var d in list.OfType<Dimension>().Where(DimGen.CanRebuild)) DimGen.Rebuild(d);
        Changes(name, list, before);
        LastNote = fail ?? name;
        return fail;
    }

    /// <summary>Cặp (gốc, bản sao) của lần chép cuối.</summary>
    public List<KeyValuePair<Entity, Entity>> LastCopyPairs { get; private set; } = new();

    public List<Entity> Copy(IEnumerable<Entity> ents, double dx, double dy)
    {
        var list = ents.ToList();
        return CopyXform(list, new[] { Xf2.Move(dx, dy) }, "Chép " + list.Count + " đối tượng");
    }

    /// <summary>Mỗi phép biến đổi một bản sao của các đối tượng, vào space (null = chỗ của bản gốc).</summary>
    public List<Entity> CopyXform(IEnumerable<Entity> ents, IEnumerable<Xf2> xfs, string name, BlockRecord space = null)
    {
        var list = ents.Where(e => e != null).ToList();
        // Copies keep the drawing order of their originals, whatever order they were chosen in.
        var at = list.Select(e => e.Owner).OfType<BlockRecord>().Distinct().SelectMany(b => b.Entities.Select((x, i) => (x, i))).ToDictionary(p => p.x, p => p.i);
        list = list.OrderBy(e => at.GetValueOrDefault(e, int.MaxValue)).ToList();
        var pairs = new List<KeyValuePair<Entity, Entity>>();
        var owners = new List<BlockRecord>();
        var sets = new List<List<KeyValuePair<Entity, Entity>>>();
        var pics = new List<BlockRecord>();
        string fail = null;
        foreach (var t in xfs)
        {
            sets.Add(new());
            foreach (var e in list)
            {
                var c = CloneEntity(e);
                string why = XformDetached(c, t);
                if (why != null) { fail ??= why; continue; }
                // A copied dimension gets its own picture at its new place, not the original's block.
                if (c is Dimension cd && DimGen.CanRebuild(cd) && DimGen.Prepare(cd, Doc) == null) pics.Add(cd.Block);
                pairs.Add(new(e, c)); sets[^1].Add(new(e, c));
                owners.Add(space ?? e.Owner as BlockRecord ?? Space);
            }
        }
        LastCopyPairs = pairs;
        var copies = pairs.Select(p => p.Value).ToList();
        if (copies.Count == 0) { LastNote = fail ?? "không có đối tượng để chép"; return copies; }
        Guard(name);
        // Each copy set's links among the copied objects point at their copies.
        Record(name, () =>
        {
            foreach (var b in pics) if (!Doc.BlockRecords.Contains(b.Name)) Doc.BlockRecords.Add(b);
            for (int i = 0; i < copies.Count; i++) Attach(owners[i], copies[i]);
            foreach (var set in sets) RemapHandles(set.Select(p => p.Value), set.GroupBy(p => p.Key.Handle).ToDictionary(g => g.Key, g => g.First().Value.Handle));
        },
            () => { foreach (var c in copies) Remove(c); foreach (var b in pics) PurgeOps.DropBlock(Doc, b); }, copies, true);
        LastNote = name;
        return copies;
    }

    /// <summary>
    /// Dán: make(i) dựng đối tượng thứ i (null = bản sao dời dx, dy). keepHandles = giữ handle
    /// gốc khi bản vẽ chưa dùng; ph nhận handle gốc của từng đối tượng đã dán.
    /// </summary>
    public List<Entity> Paste(List<Entity> ents, List<ulong> handles, double dx, double dy, Func<int, Entity> make, bool keepHandles, List<ulong> ph = null)
    {
        var made = new List<Entity>();
        for (int i = 0; i < ents.Count; i++)
        {
            var e = make?.Invoke(i);
            if (e == null)
            {
                e = CloneEntity(ents[i]);
                if (XformDetached(e, Xf2.Move(dx, dy)) != null) continue;
            }
            ulong h = handles != null && i < handles.Count ? handles[i] : 0;
            if (keepHandles && h != 0 && !Doc.TryGetCadObject<CadObject>(h, out _)) Handles.AddOrUpdate(e, new StrongBox<ulong>(h));
            made.Add(e);
            ph?.Add(h);
        }
        AddEntities(made, "Dán " + made.Count + " đối tượng");
        LastNote = "Đã dán " + made.Count + " đối tượng";
        return made;
    }

    /// <summary>Đặt handle cho đối tượng (gỡ ra, đặt handle, gắn lại) khi bản vẽ chưa dùng handle đó.</summary>
    public void ForceHandles(List<KeyValuePair<Entity, ulong>> set)
    {
        foreach (var kv in set)
        {
            if (kv.Key.Owner is not BlockRecord b || kv.Key.Handle == kv.Value || Doc.TryGetCadObject<CadObject>(kv.Value, out _)) continue;
            b.Entities.Remove(kv.Key);
            HandleProp.SetValue(kv.Key, kv.Value);
            b.Entities.Add(kv.Key);
        }
    }

    /// <summary>Đổi các handle tham chiếu trong XData của các đối tượng theo map (cũ → mới).</summary>
    public static void RemapHandles(IEnumerable<Entity> ents, Dictionary<ulong, ulong> map)
    {
        foreach (var e in ents)
            foreach (var kv in e.ExtendedData.ToList())
            {
                var recs = kv.Value.Records;
                for (int i = 0; i < recs.Count; i++)
                    if (recs[i] is ACadSharp.XData.ExtendedDataHandle r && map.TryGetValue(r.Value, out ulong n))
                        recs[i] = new ACadSharp.XData.ExtendedDataHandle(n);
            }
    }

    /// <summary>Bản sao để thêm vào bản vẽ này (lớp, kiểu đường dùng chung với bản vẽ).</summary>
    public Entity CloneEntity(Entity e) => CloneShare(e, Doc);

    /// <summary>Bản sao chưa gắn bản vẽ nào, lớp và kiểu đường lấy theo tên trong doc.</summary>
    public static Entity CloneShare(Entity e, CadDocument doc)
    {
        var c = (Entity)e.Clone();
        if (e.Layer != null) c.Layer = doc != null && doc.Layers.TryGetValue(e.Layer.Name, out Layer l) ? l : e.Layer;
        if (e.LineType != null) c.LineType = doc != null && doc.LineTypes.TryGetValue(e.LineType.Name, out LineType lt) ? lt : e.LineType;
        return c;
    }

    /// <summary>Bản sao gỡ hẳn khỏi bản vẽ (handle 0, không chủ) để gắn vào chỗ khác.</summary>
    public static Entity Detach(Entity e) => CloneShare(e, e.Document);

    /// <summary>Bản chèn mới của block b tại gốc (thuộc tính đặt bằng PlaceAttributes).</summary>
    public static Insert InsertOf(BlockRecord b) => new(b);

    /// <summary>Thuộc tính của bản chèn theo ATTDEF của block: thêm thẻ còn thiếu, đặt vị trí, cao, góc.</summary>
    public static void PlaceAttributes(Insert ins)
    {
        var t = new Xf2 { Cos = Math.Cos(ins.Rotation), Sin = Math.Sin(ins.Rotation), Ang = ins.Rotation, K = ins.XScale, Dx = ins.InsertPoint.X, Dy = ins.InsertPoint.Y };
        var bp = ins.Block.BlockEntity.BasePoint;
        foreach (var d in ins.Block.Entities.OfType<AttributeDefinition>())
        {
            var a = ins.Attributes.FirstOrDefault(x => x.Tag == d.Tag);
            if (a == null) { a = new AttributeEntity { Tag = d.Tag, Value = d.Value }; ins.Attributes.Add(a); }
            a.Layer = d.Layer; a.Style = d.Style;
            a.InsertPoint = t.P(new XYZ(d.InsertPoint.X - bp.X, d.InsertPoint.Y - bp.Y, 0));
            a.AlignmentPoint = t.P(new XYZ(d.AlignmentPoint.X - bp.X, d.AlignmentPoint.Y - bp.Y, 0));
            a.Height = d.Height * Math.Abs(ins.YScale);
            a.Rotation = d.Rotation + ins.Rotation;
            a.HorizontalAlignment = d.HorizontalAlignment; a.VerticalAlignment = d.VerticalAlignment;
        }
    }

    /// <summary>Đưa danh sách thuộc tính về rỗng.</summary>
    public static void ResetEmpty(ICollection<AttributeEntity> atts)
    {
        foreach (var a in atts.ToList()) atts.Remove(a);
    }

    /// <summary>Đặt lại thứ tự đối tượng của block theo order (đối tượng không có trong order giữ ở cuối).</summary>
    public static void SetEntityOrder(BlockRecord b, List<Entity> order)
    {
        var rest = b.Entities.Where(e => !order.Contains(e)).ToList();
        foreach (var e in b.Entities.ToList()) b.Entities.Remove(e);
        foreach (var e in order.Concat(rest)) b.Entities.Add(e);
    }

    /// <summary>Dời e (chưa ghi bước).</summary>
    public static void Translate(Entity e, double dx, double dy) => XformDetached(e, Xf2.Move(dx, dy));

    /// <summary>Biến đổi e theo t tại chỗ, không ghi bước; trả lý do khi loại đối tượng này không biến đổi được.</summary>
    public static string XformDetached(Entity e, Xf2 t) => XformShape(e, t) ?? XformWorld(e, t);

    /// <summary>Maps every point of the dimension: each is a world point; its normal is not.</summary>
    internal static void DimPoints(Dimension d, Func<XYZ, XYZ> p)
    {
        foreach (var pi in d.GetType().GetProperties())
            if (pi.PropertyType == typeof(XYZ) && pi.CanWrite && pi.Name != nameof(Dimension.Normal))
                pi.SetValue(d, p((XYZ)pi.GetValue(d)));
    }

    static string XformShape(Entity e, Xf2 t)
    {
        switch (e)
        {
            case Line l: l.StartPoint = t.P(l.StartPoint); l.EndPoint = t.P(l.EndPoint); return null;
            case Arc a: a.Center = t.P(a.Center); a.Radius *= t.K; a.StartAngle += t.Ang; a.EndAngle += t.Ang; return null;
            case Circle c: c.Center = t.P(c.Center); c.Radius *= t.K; return null;
            case Ellipse el: el.Center = t.P(el.Center); el.MajorAxisEndPoint = t.V(el.MajorAxisEndPoint); return null;
            case LwPolyline pl:
                foreach (var v in pl.Vertices) v.Location = t.P(v.Location);
                return null;
            case ACadSharp.Entities.Point p: p.Location = t.P(p.Location); return null;
            case AttributeEntity or AttributeDefinition or TextEntity:
                var te = (TextEntity)e;
                te.InsertPoint = t.P(te.InsertPoint); te.AlignmentPoint = t.P(te.AlignmentPoint);
                te.Height *= t.K; te.Rotation += t.Ang;
                return null;
            case MText m:
                m.InsertPoint = t.P(m.InsertPoint); m.AlignmentPoint = t.V(m.AlignmentPoint);
                m.Height *= t.K; m.RectangleWidth *= t.K;
                return null;
            case Insert i:
                i.InsertPoint = t.P(i.InsertPoint); i.Rotation += t.Ang;
                i.XScale *= t.K; i.YScale *= t.K; i.ZScale *= t.K;
                foreach (var a in i.Attributes) XformDetached(a, t);
                return null;
            case PdfUnderlay u:
                u.InsertPoint = t.P(u.InsertPoint); u.Rotation += t.Ang;
                u.XScale *= t.K; u.YScale *= t.K; u.ZScale *= t.K;
                return null;
            case CadWipeoutBase w:
                w.InsertPoint = t.P(w.InsertPoint); w.UVector = t.V(w.UVector); w.VVector = t.V(w.VVector);
                return null;
            case Solid s:
                s.FirstCorner = t.P(s.FirstCorner); s.SecondCorner = t.P(s.SecondCorner);
                s.ThirdCorner = t.P(s.ThirdCorner); s.FourthCorner = t.P(s.FourthCorner);
                return null;
            case Spline sp:
                for (int k = 0; k < sp.ControlPoints.Count; k++) sp.ControlPoints[k] = t.P(sp.ControlPoints[k]);
                for (int k = 0; k < sp.FitPoints.Count; k++) sp.FitPoints[k] = t.P(sp.FitPoints[k]);
                return null;
            case MultiLeader ml: MLeaderOps.Xform(ml, t); return null;
            case Leader ld:
                for (int k = 0; k < ld.Vertices.Count; k++) ld.Vertices[k] = t.P(ld.Vertices[k]);
                ld.HorizontalDirection = t.V(ld.HorizontalDirection);
                return null;
            case Hatch h:
                foreach (var path in h.Paths)
                    foreach (var ed in path.Edges) XformEdge(ed, t);
                if (!h.IsSolid)
                {
                    // Angle and scale turn the pattern's lines about the origin; the move carries them with the boundary.
                    h.PatternAngle += t.Ang; h.PatternScale *= t.K;
                    var o = t.P(new XY(0, 0));
                    foreach (var pl in h.Pattern?.Lines ?? new()) pl.BasePoint = new XY(pl.BasePoint.X + o.X, pl.BasePoint.Y + o.Y);
                }
                return null;
            case Dimension d:
                DimPoints(d, t.P);
                if (d is DimensionLinear dl) dl.Rotation += t.Ang;
                return null;
            case Region r:
                // A region's outline is read, moved and written back as ACIS data.
                var faces = RegionOps.Of(r, out _);
                var data = faces == null ? null : AcisWriter.RegionSegs(faces.Select(f => f.Select(l => l.Select(g => XformSeg(g, t)).ToList()).ToList()).ToList());
                if (data == null) return "không biến đổi được " + e.ObjectName;
                r.AcisData = data; r.IsBinaryAcisData = false;
                return null;
            case Solid3D so:
                {
                    var sab = AcisEdit.XformSab(so.AcisData, t, out var why);
                    if (sab == null) return why ?? "không biến đổi được " + e.ObjectName;
                    so.AcisData = sab;
                    return null;
                }
            default: return "không biến đổi được " + e.ObjectName;
        }
    }

    /// <summary>World points kept in XData (group 1011, e.g. a wall's KT_WALLAX axes) follow the entity.</summary>
    static string XformWorld(Entity e, Xf2 t)
    {
        foreach (var x in e.ExtendedData)
            for (int i = 0; i < x.Value.Records.Count; i++)
                if (x.Value.Records[i] is ExtendedDataWorldCoordinate w) x.Value.Records[i] = new ExtendedDataWorldCoordinate(t.P(w.Value));
        return null;
    }

    static Seg XformSeg(Seg g, Xf2 t)
    {
        if (!g.IsArc) { var a = t.P(new XY(g.X0, g.Y0)); var b = t.P(new XY(g.X1, g.Y1)); return Seg.Line(a.X, a.Y, b.X, b.Y); }
        var c = t.P(new XY(g.Cx, g.Cy));
        return Seg.Arc(c.X, c.Y, g.R * t.K, g.A0 + t.Ang, g.Sw);
    }

    static void XformEdge(Hatch.BoundaryPath.Edge ed, Xf2 t)
    {
        switch (ed)
        {
            case Hatch.BoundaryPath.Line l: l.Start = t.P(l.Start); l.End = t.P(l.End); break;
            case Hatch.BoundaryPath.Arc a: a.Center = t.P(a.Center); a.Radius *= t.K; a.StartAngle += t.Ang; a.EndAngle += t.Ang; break;
            case Hatch.BoundaryPath.Ellipse el:
                el.Center = t.P(el.Center);
                var v = t.V(new XYZ(el.MajorAxisEndPoint.X, el.MajorAxisEndPoint.Y, 0)); el.MajorAxisEndPoint = new XY(v.X, v.Y); break;
            case Hatch.BoundaryPath.Polyline pl:
                for (int k = 0; k < pl.Vertices.Count; k++) { var q = t.P(new XY(pl.Vertices[k].X, pl.Vertices[k].Y)); pl.Vertices[k] = new XYZ(q.X, q.Y, pl.Vertices[k].Z); }
                break;
            case Hatch.BoundaryPath.Spline sp:
                for (int k = 0; k < sp.ControlPoints.Count; k++) { var q = t.P(new XY(sp.ControlPoints[k].X, sp.ControlPoints[k].Y)); sp.ControlPoints[k] = new XYZ(q.X, q.Y, sp.ControlPoints[k].Z); }
                for (int k = 0; k < sp.FitPoints.Count; k++) sp.FitPoints[k] = t.P(sp.FitPoints[k]);
                break;
        }
    }
}
