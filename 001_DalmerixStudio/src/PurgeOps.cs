using System.Reflection;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace Dalmerix.Studio;

/// <summary>Dọn/kiểm tra bản vẽ — bám PURGE và AUDIT của AutoCAD.</summary>
public static class PurgeOps
{
    /// <summary>Tài nguyên không thực thể còn dùng thì không được xóa: trỏ từ đâu, liệt kê cả thuộc tính, duyệt tới đóng.
    /// Regapp được tính từ XDATA của mọi đối tượng trong bản vẽ.</summary>
    public static List<Item> Find(CadDocument doc)
    {
        // Every name this method collects ends up on the purge list, so nothing it returns may
        // still be referenced from anywhere it checks.
        var list = new List<Item>();

        // ── Block: bắt đầu từ Model/Paper/layout + block mũi tên của kiểu ghi chú, bám reference ──
        var used = new HashSet<BlockRecord>(ReferenceEqualityComparer.Instance);
        // Reachability walk: the roots are the layout blocks plus any block that a dimension or
        // multileader style points to. Each block is queued only the first time it is added, so
        // nested or cyclic references still end.
        var bq = new Queue<BlockRecord>();
        void Use(BlockRecord? b) { if (b != null && used.Add(b)) bq.Enqueue(b); }
        foreach (var b in doc.BlockRecords) if (IsLayout(doc, b)) Use(b);
        foreach (var ds in doc.DimensionStyles)
            foreach (var b in PropsOf<BlockRecord>(ds)) Use(b);          // mũi tên tùy biến của kiểu ghi chú
        if (doc.MLeaderStyles != null)
            foreach (var ls in doc.MLeaderStyles)
                foreach (var b in PropsOf<BlockRecord>(ls)) Use(b);
        while (bq.Count > 0)
        {
            var b = bq.Dequeue();
            foreach (var e in b.Entities)
            {
                // An exception from the DynBlock.Definition call is ignored, so one odd insert
                // cannot stop the walk. The block it names directly is already marked before that
                // call.
                if (e is Insert ins) { Use(ins.Block); try { Use(DynBlock.Definition(ins)); } catch { } }
                if (e is Dimension d) Use(d.Block);
                // Also marks any other BlockRecord an entity exposes through a public property.
                foreach (var ob in PropsOf<BlockRecord>(e)) Use(ob);
            }
        }
        // Anonymous blocks ("*" names), layout blocks and external references are never offered,
        // even when nothing reaches them.
        foreach (var b in doc.BlockRecords)
            if (!used.Contains(b) && !b.Name.StartsWith("*") && !IsLayout(doc, b)
                && !b.Flags.HasFlag(BlockTypeFlags.XRef) && !b.Flags.HasFlag(BlockTypeFlags.XRefOverlay))
                list.Add(new Item { Kind = KBlock, Name = b.Name, Obj = b });

        // ── Lớp: tính theo thực thể trong block còn dùng (và block ẩn), khung nhìn và lớp hiện hành ──
        var keepB = doc.BlockRecords.Where(b => used.Contains(b) || b.Name.StartsWith("*")).SelectMany(b => b.Entities.Concat(b.Entities.OfType<Insert>().SelectMany(i => i.Attributes))).ToList();
        // Layers count as used only through entities in reached or anonymous blocks, including the
        // attributes attached to inserts. Entities inside unreached blocks do not keep their
        // layers alive.
        var usedLayers = new HashSet<Layer>(ReferenceEqualityComparer.Instance);
        foreach (var e in keepB)
            if (e.Layer != null) usedLayers.Add(e.Layer);
        // A layer frozen in a viewport is still referenced, so it has to stay.
        foreach (var vp in keepB.OfType<Viewport>())
            foreach (var fl in vp.FrozenLayers) if (fl != null) usedLayers.Add(fl);
        // Reading a header value may throw, and that is ignored. The same try/catch pattern guards
        // every header read below.
        try { if (doc.Header.CurrentLayer != null) usedLayers.Add(doc.Header.CurrentLayer); } catch { }
        // "0" và lớp có sẵn trong mẫu (Defpoints) không cho xóa
        foreach (var l in doc.Layers)
            if (!usedLayers.Contains(l) && l.Name != "0" && !l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
                list.Add(new Item { Kind = KLayer, Name = l.Name, Obj = l });

        // ── Kiểu đường: ByLayer/ByBlock/Continuous luôn được giữ ──
        var keptLayers = doc.Layers.Where(l => !list.Any(i => ReferenceEqualityComparer.Instance.Equals(i.Obj, l))).ToList();
        // Line types are counted only from layers that stay. A layer already on the list therefore
        // does not keep its line type, so both can go in one pass.
        var usedLT = new HashSet<LineType>(ReferenceEqualityComparer.Instance);
        foreach (var e in keepB)
            if (e.LineType != null) usedLT.Add(e.LineType);
        foreach (var l in keptLayers)
            if (l.LineType != null) usedLT.Add(l.LineType);
        foreach (var d in doc.DimensionStyles)
            foreach (var l in PropsOf<LineType>(d)) usedLT.Add(l);            // kiểu ghi chú cũng dùng kiểu đường
        try { if (doc.Header.CurrentLineType != null) usedLT.Add(doc.Header.CurrentLineType); } catch { }
        foreach (var lt in doc.LineTypes)
            if (!usedLT.Contains(lt) && !new[] { "ByLayer", "ByBlock", "Continuous" }.Any(n => n.Equals(lt.Name, StringComparison.OrdinalIgnoreCase)))
                list.Add(new Item { Kind = KLinetype, Name = lt.Name, Obj = lt });

        // ── Kiểu kích thước: dùng ở thực thể và header; kiểu con (tên$…) còn dùng thì giữ kiểu cha ──
        var usedDS = new HashSet<DimensionStyle>(ReferenceEqualityComparer.Instance);
        foreach (var e in keepB)
            foreach (var d in PropsOf<DimensionStyle>(e)) usedDS.Add(d);
        try { if (doc.Header.CurrentDimensionStyle != null) usedDS.Add(doc.Header.CurrentDimensionStyle); } catch { }
        // A child style named "parent$…" that is still in use keeps its parent. For example, a
        // used "ISO$2" keeps "ISO".
        foreach (var ds in doc.DimensionStyles)
            if (!usedDS.Contains(ds) && !ds.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase)
                && !doc.DimensionStyles.Any(x => x.Name.StartsWith(ds.Name + "$", StringComparison.OrdinalIgnoreCase) && usedDS.Contains(x)))
                list.Add(new Item { Kind = KDim, Name = ds.Name, Obj = ds });

        var usedTblS = new HashSet<TableStyle>(ReferenceEqualityComparer.Instance);
        foreach (var te in keepB.OfType<TableEntity>()) if (te.Style != null) usedTblS.Add(te.Style);
        if (doc.TableStyles != null)
            foreach (var ts in doc.TableStyles)
                if (!usedTblS.Contains(ts) && !ts.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                    list.Add(new Item { Kind = KTable, Name = ts.Name, Obj = ts });

        var usedMlS = new HashSet<MultiLeaderStyle>(ReferenceEqualityComparer.Instance);
        foreach (var ml in keepB.OfType<MultiLeader>()) if (ml.Style != null) usedMlS.Add(ml.Style);
        if (doc.MLeaderStyles != null)                                     // mặc định Standard KHÔNG được lọt vào đây
            foreach (var ms in doc.MLeaderStyles)
                if (!usedMlS.Contains(ms) && !ms.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                    list.Add(new Item { Kind = KMLeader, Name = ms.Name, Obj = ms });

        // ── Chữ: kiểu kích thước, kiểu ghi chú dẫn và kiểu bảng cũng dùng chữ ──
        var purgeArr = new HashSet<object>(list.Select(i => i.Obj), ReferenceEqualityComparer.Instance);

        // This must run after the dimension, table and multileader checks. purgeArr holds
        // everything already listed for removal, so styles on that list do not keep their text
        // styles alive.
        var usedText = new HashSet<TextStyle>(ReferenceEqualityComparer.Instance);
        foreach (var e in keepB)
            foreach (var t in PropsOf<TextStyle>(e)) usedText.Add(t);
        foreach (var d in doc.DimensionStyles)                             // đừng tính chữ của kiểu sẽ bị gỡ
            if (!purgeArr.Contains(d))
                foreach (var t in PropsOf<TextStyle>(d)) usedText.Add(t);
        if (doc.MLeaderStyles != null)
            foreach (var ms in doc.MLeaderStyles)
                if (!purgeArr.Contains(ms))
                    foreach (var t in PropsOf<TextStyle>(ms)) usedText.Add(t);
        if (doc.TableStyles != null)
            foreach (var ts in doc.TableStyles)
                if (!purgeArr.Contains(ts))
                    foreach (var c in new[] { ts.TitleCellStyle, ts.HeaderCellStyle, ts.DataCellStyle, ts.TableCellStyle }.Concat(ts.CellStyles))
                        if (c != null && c.TextStyle != null) usedText.Add(c.TextStyle);
        foreach (var lt in doc.LineTypes)
            if (!purgeArr.Contains(lt))
                foreach (var s in lt.Segments)
                    foreach (var t in PropsOf<TextStyle>(s)) usedText.Add(t);
        try { if (doc.Header.CurrentTextStyle != null) usedText.Add(doc.Header.CurrentTextStyle); } catch { }
        foreach (var t in doc.TextStyles)
            if (!usedText.Contains(t) && !t.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase)
                && !t.Name.Equals("DALMERIX", StringComparison.OrdinalIgnoreCase)   // kiểu chữ hãng trong mẫu
                && !t.IsShapeFile)
                list.Add(new Item { Kind = KText, Name = t.Name, Obj = t });

        // ── Regapp: chỉ dùng lại khi có XDATA trỏ tới ──
        var usedApp = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ACAD" };
        // A regapp counts as used if any object in the drawing carries XDATA under its name.
        // "ACAD" and every name starting with "Ac" are always kept.
        foreach (var o in AllObjects(doc))
            foreach (var kv in o.ExtendedData) if (kv.Key != null) usedApp.Add(kv.Key.Name);
        foreach (var a in doc.AppIds)
            if (!usedApp.Contains(a.Name) && !a.Name.StartsWith("Ac", StringComparison.OrdinalIgnoreCase))
                list.Add(new Item { Kind = KRegApp, Name = a.Name, Obj = a });

        return list;
    }

    /// <summary>
    /// This reads a non-public field of ACadSharp and is null if the field is not found. AllObjects
    /// then falls back to entities only.
    /// </summary>
    static readonly FieldInfo? ObjsField = typeof(CadDocument).GetField("_cadObjects", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// DropBlock depends on this method being found. When it is null, the call through the
    /// null-forgiving operator throws.
    /// </summary>
    static readonly MethodInfo? DropBlockM = typeof(LayoutWriter).GetMethod("DropBlock", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// With the fallback, XDATA on non-entity objects is not seen. That affects both the regapp
    /// usage count and the handle set that Audit checks against.
    /// </summary>
    static IEnumerable<CadObject> AllObjects(CadDocument doc)            // mọi đối tượng có handle trong bản vẽ
        => ObjsField?.GetValue(doc) is System.Collections.IDictionary d
           ? d.Values.OfType<CadObject>().ToList()
           : AllEntities(doc).Cast<CadObject>();                          // phòng khi ACadSharp đổi tên nội bộ

    /// <summary>Thực thể suy biến trong layout (xấp xỉ PURGE/AUDIT): đoạn 0 chiều, bán kính 0,
    /// đa tuyến &lt; 2 đỉnh hoặc lặp 1 điểm, chữ rỗng. Trả ra mà không tự sửa — người dùng duyệt rồi xóa.</summary>
    public static List<Entity> Degenerate(CadDocument doc)
    {
        var bad = new List<Entity>();
        // Only model space and layout blocks are scanned, so entities inside block definitions are
        // never reported.
        foreach (var b in doc.BlockRecords.Where(x => IsLayout(doc, x)))   // chỉ model/layout, không sục vào block
            foreach (var e in b.Entities)
            {
                bool k = false;
                switch (e)
                {
                    // A line is zero-length when every axis differs by less than 1e-9.
                    case Line l: k = Math.Abs(l.StartPoint.X - l.EndPoint.X) < 1e-9 && Math.Abs(l.StartPoint.Y - l.EndPoint.Y) < 1e-9 && Math.Abs(l.StartPoint.Z - l.EndPoint.Z) < 1e-9; break;
                    case Circle c: k = c.Radius <= 1e-12; break;
                    // A polyline is flagged if it has fewer than 2 vertices, or if all of its
                    // vertices share the first vertex's X and Y within 1e-9. Bulges and Z are
                    // ignored.
                    case LwPolyline p: k = p.Vertices.Count < 2 || p.Vertices.All(v => Math.Abs(v.Location.X - p.Vertices[0].Location.X) < 1e-9 && Math.Abs(v.Location.Y - p.Vertices[0].Location.Y) < 1e-9); break;
                    // This case must stay above TextEntity. Attribute definitions are caught here
                    // first, so an empty tag value is never flagged as empty text.
                    case AttributeDefinition: break;
                    case TextEntity t: k = string.IsNullOrWhiteSpace(t.Value); break;
                    case MText m: k = string.IsNullOrWhiteSpace(m.Value); break;
                }
                if (k) bad.Add(e);
            }
        return bad;
    }
    /// <summary>Gỡ một block + toàn bộ thực thể bên trong khỏi doc.</summary>
    internal static void DropBlock(CadDocument doc, BlockRecord b) => DropBlockM!.Invoke(null, new object[] { doc, b });

    /// <summary>Xóa (chuyển cho lịch sử hoàn tác) các thực thể suy biến, rồi dọn và gỡ
    /// (gỡ trong một thao tác để Ctrl+Z về đúng bản vẽ trước khi dọn). Trả về số vật.</summary>
    public static int Purge(CadEditor ed, IList<Item>? items, IList<Entity>? ents)
    {
        var doc = ed.Doc;
        int n = 0;
        // Entity deletion and table removal share one Begin/End group, so one undo restores both.
        // End runs even if a step throws.
        ed.Begin("Dọn bản vẽ (PURGE)");
        try
        {
            if (ents != null && ents.Count > 0) n += ed.Delete(ents);
            if (items != null && items.Count > 0)
            {
                // gỡ theo danh sách Find đã lập
                var fixedItems = items.ToList();   // chụp lại danh sách cho làm lại/hoàn tác
                // The do and undo actions check Contains first, so re-running either action skips
                // entries that are already gone or already back.
                ed.RunFn($"Dọn {fixedItems.Count} mục", () =>
                {
                    foreach (var it in fixedItems)
                        switch (it.Obj)
                        {
                            case BlockRecord b: DropBlock(doc, b); break;
                            case Layer l: if (doc.Layers.Contains(l.Name)) doc.Layers.Remove(l.Name); break;
                            case LineType l: if (doc.LineTypes.Contains(l.Name)) doc.LineTypes.Remove(l.Name); break;
                            case TextStyle t: if (doc.TextStyles.Contains(t.Name)) doc.TextStyles.Remove(t.Name); break;
                            case DimensionStyle d: if (doc.DimensionStyles.Contains(d.Name)) doc.DimensionStyles.Remove(d.Name); break;
                            case TableStyle ts: if (doc.TableStyles.ContainsKey(ts.Name)) doc.TableStyles.Remove(ts.Name); break;
                            case MultiLeaderStyle ms: if (doc.MLeaderStyles.ContainsKey(ms.Name)) doc.MLeaderStyles.Remove(ms.Name); break;
                            case AppId a: if (doc.AppIds.Contains(a.Name)) doc.AppIds.Remove(a.Name); break;
                        }
                }, () =>
                {
                    // Undo re-adds the items in reverse of the removal order.
                    foreach (var it in ((IEnumerable<Item>)fixedItems).Reverse())
                        switch (it.Obj)
                        {
                            case BlockRecord b: if (!doc.BlockRecords.Contains(b.Name)) doc.BlockRecords.Add(b); break;
                            case Layer l: if (!doc.Layers.Contains(l.Name)) doc.Layers.Add(l); break;
                            case LineType l: if (!doc.LineTypes.Contains(l.Name)) doc.LineTypes.Add(l); break;
                            case TextStyle t: if (!doc.TextStyles.Contains(t.Name)) doc.TextStyles.Add(t); break;
                            case DimensionStyle d: if (!doc.DimensionStyles.Contains(d.Name)) doc.DimensionStyles.Add(d); break;
                            case TableStyle ts: if (!doc.TableStyles.ContainsKey(ts.Name)) doc.TableStyles.Add(ts); break;
                            case MultiLeaderStyle ms: if (!doc.MLeaderStyles.ContainsKey(ms.Name)) doc.MLeaderStyles.Add(ms); break;
                            case AppId a: if (!doc.AppIds.Contains(a.Name)) doc.AppIds.Add(a); break;
                        }
                }, null);
                // The count includes every requested item, even ones the do step skipped because
                // they were already missing.
                n += items.Count;
            }
        }
        finally { ed.End(); }
        return n;
    }

    // ══════════ AUDIT — kiểm tra sức khỏe bản vẽ ══════════

    public sealed class Finding { public string What = ""; public Entity? E; public Action? Fix; public override string ToString() => What; }

    /// <summary>Kiểm tra:
    /// lớp/kiểu đường không còn thuộc bản vẽ, XDATA rỗng hoặc trỏ vào thực thể không có (thứ làm AutoCAD VĂNG khi mở),
    /// hatch liên kết mất biên, chèn block không có định nghĩa, chữ cao ≤ 0, khung nhìn nằm trong Model.
    /// Fix != null thì sửa được ngay, còn lại thì xóa thực thể.</summary>
    public static List<Finding> Audit(CadDocument doc, out int checkedCount)
    {
        var list = new List<Finding>();
        checkedCount = 0;
        // tập handle toàn bản vẽ để xác minh XDATA tham chiếu
        var handles = new HashSet<ulong>(AllObjects(doc).Select(x => x.Handle));

        // If there is no "0" layer or no "ByLayer" line type, the matching fixes do nothing.
        var l0 = doc.Layers.TryGetValue("0", out var z0) ? z0 : null;
        var byLayer = doc.LineTypes.TryGetValue("ByLayer", out var bl) ? bl : null;

        foreach (var b in doc.BlockRecords)
        foreach (var e in b.Entities.ToList())
        {
            checkedCount++;
            // Local copy captured by the fix closures.
            var ee = e;
            var what = e.GetType().Name + " " + e.Handle.ToString("X") + (IsLayout(doc, b) ? "" : " (block " + b.Name + ")");
            if (e.Layer == null || !ReferenceEqualityComparer.Instance.Equals(e.Layer.Document, doc))
                list.Add(new Finding { What = what + ": lớp không thuộc bản vẽ → 0", E = e, Fix = () => { if (l0 != null) ee.Layer = l0; } });
            if (e.LineType != null && !ReferenceEqualityComparer.Instance.Equals(e.LineType.Document, doc))
                list.Add(new Finding { What = what + ": kiểu đường không thuộc bản vẽ → ByLayer", E = e, Fix = () => { if (byLayer != null) ee.LineType = byLayer; } });

            foreach (var xkv in ((CadObject)e).ExtendedData.ToList())
            {
                // XDATA with no records is reported under its app name, and the fix removes the
                // whole entry.
                if (xkv.Value == null || xkv.Value.Records.Count == 0)
                {
                    var app = xkv.Key.Name;
                    list.Add(new Finding { What = what + $": XDATA rỗng \"{app}\" (AutoCAD văng khi mở) → gỡ", E = e, Fix = () => Kx.Remove(ee, app) });
                    continue;
                }
                // Handle 0 is treated as an empty reference and is not reported.
                var bad = xkv.Value.Records.OfType<ExtendedDataHandle>().Where(r => r.Value != 0 && !handles.Contains(r.Value)).ToList();
                if (bad.Count > 0)
                {
                    var xd = xkv.Value; var app = xkv.Key.Name;
                    // The message shows at most three handles. For example, 5 bad handles list the
                    // first 3 and give the count 5.
                    list.Add(new Finding { What = what + $": XDATA \"{app}\" trỏ {bad.Count} handle không có (" + string.Join(", ", bad.Take(3).Select(r => r.Value.ToString("X"))!) + ") → gỡ bản ghi đó",
                        E = e, Fix = () => { foreach (var r in bad) xd.Records.Remove(r); if (xd.Records.Count == 0) Kx.Remove(ee, app); } });
                }
            }

            // The hatch is flagged if any boundary entity is null or belongs to another document.
            // The fix clears every path's entities, not only the broken ones.
            if (e is Hatch h && h.IsAssociative && h.Paths.Any(p => p.Entities.Any(x => x == null || !ReferenceEqualityComparer.Instance.Equals(x.Document, doc))))
                list.Add(new Finding { What = what + ": hatch liên kết mất biên → bỏ liên kết", E = e, Fix = () => { h.IsAssociative = false; foreach (var p in h.Paths) p.Entities.Clear(); } });

            if (e is Insert ins && (ins.Block == null || !ReferenceEqualityComparer.Instance.Equals(ins.Block.Document, doc)))
                list.Add(new Finding { What = what + ": chèn block không có trong bản vẽ → xóa", E = e, Fix = null });
            if (e is LwPolyline lp && lp.Vertices.Count < 2)
                list.Add(new Finding { What = what + ": đa tuyến dưới 2 đỉnh → xóa", E = e, Fix = null });
            // Attributes are excluded from the text-height check.
            if (e is TextEntity txt && txt is not AttributeEntity && txt.Height <= 0)
                list.Add(new Finding { What = what + ": chữ cao ≤ 0 → 2.5", E = e, Fix = () => txt.Height = 2.5 });
            if (e is MText mtxt && mtxt.Height <= 0)
                list.Add(new Finding { What = what + ": MTEXT cao ≤ 0 → 2.5", E = e, Fix = () => mtxt.Height = 2.5 });
            // A viewport is only reported when it sits directly in model space.
            if (e is Viewport && ReferenceEqualityComparer.Instance.Equals(b, doc.ModelSpace))
                list.Add(new Finding { What = what + ": khung nhìn nằm trong Model → xóa", E = e, Fix = null });
        }
        return list;
    }

    /// <summary>Sửa một lượt: gom theo thực thể để nhiều lỗi trên cùng một vật chỉ đẻ một mục lịch sử.
    /// Trả về số lỗi đã xử lý.</summary>
    public static int Fix(CadEditor ed, IList<Finding> fs)
    {
        if (fs.Count == 0) return 0;
        ed.Begin("Sửa lỗi bản vẽ (AUDIT)");
        try
        {
            // Entities with at least one finding that has no fix are deleted. Their other fixes
            // are skipped because the entity goes away anyway.
            var del = fs.Where(f => f.Fix == null && f.E != null).Select(f => f.E!).Distinct().ToList();
            // Fixes are grouped per entity, so several findings on one entity produce a single
            // EditProps history entry.
            foreach (var g in fs.Where(f => f.Fix != null && f.E != null && !del.Contains(f.E)).GroupBy(f => f.E!))
            {
                var acts = g.Select(f => f.Fix!).ToList();
                ed.EditProps(new[] { g.Key }, _ => { foreach (var a in acts) a(); }, "Sửa lỗi");
            }
            if (del.Count > 0) ed.Delete(del);
        }
        finally { ed.End(); }
        // The result counts every finding passed in, including ones without an entity, which are
        // skipped.
        return fs.Count;
    }

    // ══════════ phần chung ══════════

    public sealed class Item { public string Kind = ""; public string Name = ""; public object Obj = default!; public override string ToString() => Kind + ": " + Name; }
    public const string KBlock = "Block", KLayer = "Lớp", KLinetype = "Kiểu đường", KText = "Kiểu chữ",
                        KDim = "Kiểu kích thước", KTable = "Kiểu bảng", KMLeader = "Kiểu ghi chú", KRegApp = "Regapp";

    // duyệt cả thực thể nằm trong block + thuộc tính gắn vào từng Insert
    static IEnumerable<Entity> AllEntities(CadDocument doc)
    {
        foreach (var b in doc.BlockRecords)
            foreach (var e in b.Entities)
            {
                yield return e;
                if (e is Insert ins) foreach (var a in ins.Attributes) yield return a;
            }
    }

    // mọi thuộc tính thuộc kiểu A của B (Lớp, Kiểu đường, Kiểu chữ, Kiểu ghi chú mũi tên, Kiểu bảng…)
    static IEnumerable<T> PropsOf<T>(object? o) where T : class
    {
        if (o == null) yield break;
        foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers are skipped. "Owner" is skipped so that a back-reference to the owning
            // record does not count as a use.
            if (p.GetIndexParameters().Length > 0 || !typeof(T).IsAssignableFrom(p.PropertyType) || p.Name == "Owner") continue;
            T? v = null;
            // A getter that throws is skipped instead of stopping the scan.
            try { v = p.GetValue(o) as T; } catch { continue; }
            if (v != null) yield return v;
        }
    }

    /// <summary>
    /// The model space block, "*Paper_Space…" blocks and any block tied to a layout all count as
    /// layouts.
    /// </summary>
    static bool IsLayout(CadDocument doc, BlockRecord b)
        => ReferenceEqualityComparer.Instance.Equals(b, doc.ModelSpace)
        || b.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)
        || doc.Layouts.Any(l => ReferenceEqualityComparer.Instance.Equals(l.AssociatedBlock, b));
}
