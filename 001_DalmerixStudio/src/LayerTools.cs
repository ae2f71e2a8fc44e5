/*
 * Manages drawing layers: lock and freeze flags, transparency, creating and deleting layers, and
 * saving and restoring named layer states. Transparency lives in the layer's AcCmTransparency
 * XData and is encoded and decoded with the same byte formula in several places. Each change that
 * can be undone goes through Edit or directly through CadEditor.RunFn, which receives a redo
 * action and an undo action. Layer states are XRecords stored in a dictionary under the layer
 * table's extended dictionary: SaveState writes them as flat group-code lists, and RestoreState
 * parses them back and applies them through Edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Tables;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.XData;

namespace Dalmerix.Studio;

// Công cụ lớp vẽ: khóa, đóng băng, xuyên suốt, tạo/xóa, trạng thái lớp (có undo qua CadEditor.RunFn)
public static class LayerTools
{
    /// <summary>
    /// A null layer counts as unlocked, so entities with no layer are never treated as locked.
    /// </summary>
    public static bool IsLocked(Layer? l) => l != null && (l.Flags & LayerFlags.Locked) != 0;
    public static bool IsLocked(Entity e) => e != null && IsLocked(e.Layer);
    public static bool IsFrozen(Layer l) => (l.Flags & LayerFlags.Frozen) != 0;

    // Xuyên suốt lưu trong XData AcCmTransparency (không có = 0).
    // Bits 0-7: 255 = đục, 217 ≈ xuyên suốt 15%; bits 24-31 = 0x02.
    public static int Transparency(Layer l)
    {
        foreach (var kv in l.ExtendedData)
            if (kv.Key.Name == "AcCmTransparency")
                foreach (var rec in kv.Value.Records)
                    if (rec.RawValue is int v)
                    {
                        // On little-endian hosts b[0] is the low alpha byte and b[3] is the type
                        // byte. For example, 0x020000D9 gives b[0]=217, and (255-217)*100/255 =
                        // 14.9, which rounds to 15%. Records whose type byte is not 2 are skipped.
                        var b = BitConverter.GetBytes(v);
                        if (b[3] == 2) return (int)Math.Round((255 - b[0]) * 100.0 / 255);
                    }
        return 0;
    }
    // pct 0..90; 0 = bỏ XData
    public static void SetTransparency(Layer l, int pct)
    {
        // Input is clamped first, so -5 becomes 0 and 95 becomes 90.
        pct = Math.Max(0, Math.Min(90, pct));
        Kx.Remove(l, "AcCmTransparency");
        if (pct == 0) return;                           // tắt = bỏ XData
        // Inverts the percentage into an alpha byte. For 15%, 85*255/100 = 216.75 rounds to 217,
        // which Transparency reads back as 15, so the round trip holds.
        int pick = (int)Math.Round((100 - pct) * 255 / 100.0);
        l.ExtendedData.Add("AcCmTransparency",
            new ExtendedData(new List<ExtendedDataRecord> { new ExtendedDataInteger32(33554432 | pick) }));
    }

    // ---------- nhóm sửa thuộc tính (có undo) ----------
    private sealed class Snap { public Color Color; public LineType? Lt; public LineWeightType Lw; public bool Plot, On; public LayerFlags Flags; public int Tr; }
    /// <summary>
    /// Captures every property that Edit can change so that Put can replay it. Transparency is read
    /// from the XData, not from a layer field.
    /// </summary>
    private static Snap Take(Layer l) => new() { Color = l.Color, Lt = l.LineType, Lw = l.LineWeight, Plot = l.PlotFlag, On = l.IsOn, Flags = l.Flags, Tr = Transparency(l) };
    private static void Put(Layer l, Snap s)
    {
        // IsOn is assigned after Color because assigning Color can change IsOn; RestoreState's
        // color branch guards against the same effect.
        l.Color = s.Color; l.LineType = s.Lt; l.LineWeight = s.Lw; l.PlotFlag = s.Plot; l.Flags = s.Flags; l.IsOn = s.On;
        // The XData is rewritten only when the value actually differs.
        if (Transparency(l) != s.Tr) SetTransparency(l, s.Tr);
    }

    // Áp đổi lên các lớp rồi ghi 1 bước undo (before/after)
    public static void Edit(CadEditor ed, IList<Layer> ls, Action<Layer> apply, string name, bool regen = false)
    {
        if (ls == null || ls.Count == 0) return;
        // The license check runs before any snapshot or change, so a throw leaves the layers
        // untouched.
        LorlefenLic.Check(name);
        // The before and after lists are index-aligned with ls, and both closures capture ls
        // itself. The layers are already modified by apply before RunFn receives the redo and undo
        // actions.
        var before = ls.Select(Take).ToList();
        foreach (var l in ls) apply(l);
        var after = ls.Select(Take).ToList();
        ed.RunFn(name, () => { for (int i = 0; i < ls.Count; i++) Put(ls[i], after[i]); },
                       () => { for (int i = 0; i < ls.Count; i++) Put(ls[i], before[i]); });
        // Regeneration is opt-in. RestoreState passes true, while SetFlag passes false.
        if (regen) ed.Regen();
    }

    // Bật/tắt 1 cờ trên tập lớp (Khóa/Đóng băng)
    public static void SetFlag(CadEditor ed, IList<Layer> ls, LayerFlags f, bool on, string name)
        => Edit(ed, ls, l => l.Flags = on ? l.Flags | f : (LayerFlags)((short)l.Flags & ~(short)f), name, false);

    // ---------- lớp: tạo / xóa (có undo) ----------
    // Tên lớp kế "LayerN" trống
    public static string NextName(CadDocument doc)
    { int i = 1; while (doc.Layers.Contains("Layer" + i)) i++; return "Layer" + i; }

    // Tạo lớp mới (mặc định hoặc kế thừa màu/nét/plot của lớp mẫu); err != null nếu trùng/tên lỗi
    public static Layer? New(CadEditor ed, string name, Layer? template, out string? err)
    {
        var doc = ed.Doc; err = null;
        // A null name becomes an empty string and is then rejected as invalid.
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0)
        { err = "Tên lớp không hợp lệ"; return null; }
        if (doc.Layers.Contains(name)) { err = "Đã có lớp " + name; return null; }
        var l = new Layer(name);
        if (template != null)
        {
            l.Color = template.Color; l.LineWeight = template.LineWeight; l.PlotFlag = template.PlotFlag;
            if (template.LineType != null) l.LineType = template.LineType;
        }
        // The template's transparency is read now but applied inside the redo action, because the
        // new layer gets its XData only after it is added to the table.
        int tr = template != null ? Transparency(template) : 0;
        // Both actions check for membership first, so running redo or undo twice does not add or
        // remove the layer twice. The returned layer exists in the document only once redo has
        // run.
        ed.RunFn("Lớp mới " + name, () => { if (!doc.Layers.Contains(l.Name)) { doc.Layers.Add(l); if (tr > 0 && Transparency(l) != tr) SetTransparency(l, tr); } },
                                    () => { if (doc.Layers.Contains(l.Name)) doc.Layers.Remove(l.Name); });
        return l;
    }

    // Lớp còn đối tượng dùng (cả AttributeEntity trong Insert và FrozenLayers của Viewport)
    public static bool Used(CadDocument doc, Layer l)
    {
        // Scans every block record, including model and paper space. A layer counts as used when
        // any entity, any attribute of an Insert, or any Viewport's frozen-layer list refers to
        // it.
        foreach (var b in doc.BlockRecords)
            foreach (var e in b.Entities)
            {
                if (ReferenceEquals(e.Layer, l)) return true;
                if (e is Insert ins && ins.Attributes.Any(a => ReferenceEquals(a.Layer, l))) return true;
                if (e is Viewport vp && vp.FrozenLayers.Contains(l)) return true;
            }
        return false;
    }

    // Xóa lớp (không phải "0"/Defpoints/hiện hành/còn dùng); null nếu OK
    public static string? Delete(CadEditor ed, Layer l)
    {
        var doc = ed.Doc;
        // The checks run in order: a protected name, then the current layer, then usage. The first
        // failure returns its message, and null means the delete step was queued.
        if (l.Name == "0" || l.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase)) return "Không xóa được lớp " + l.Name;
        if (ReferenceEquals(ed.CurrentLayer, l)) return "Không xóa lớp hiện hành";
        if (Used(doc, l)) return "Lớp " + l.Name + " đang có đối tượng (dùng LAYDEL để xóa cả đối tượng)";
        ed.RunFn("Xóa lớp " + l.Name, () => { if (doc.Layers.Contains(l.Name)) doc.Layers.Remove(l.Name); },
                                        () => { if (!doc.Layers.Contains(l.Name)) doc.Layers.Add(l); });
        return null;
    }

    // ---------- trạng thái lớp (LAYERSTATE) ----------
    // Lưu trong từ điển ACAD_LAYERSTATES của bảng lớp: 1 mục/trạng thái (XRecord với cờ-mask).
    private const string StatesDict = "ACAD_LAYERSTATES";

    private static CadDictionary? States(CadDocument doc, bool create)
    {
        var dict = doc.Layers.XDictionary;
        // With create=false a missing dictionary yields null and nothing is written. With
        // create=true both the extended dictionary and ACAD_LAYERSTATES are created on demand.
        if (dict == null) { if (!create) return null; dict = doc.Layers.CreateExtendedDictionary(); } // từ điển của bảng LAYER
        if (dict.TryGetEntry<CadDictionary>(StatesDict, out var d)) return d;
        if (!create) return null;
        d = new CadDictionary(StatesDict);
        dict.Add(d);
        return d;
    }
    public static List<string> StateNames(CadDocument doc)
    {
        var d = States(doc, false);
        // Only XRecord entries count as states. Names are sorted case-insensitively in the current
        // culture.
        return d == null ? new() : d.OfType<XRecord>().Select(x => x.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    private static int Flags(Layer l)
    {
        int f = 0;
        // Bit layout: 1 off, 2 frozen, 4 locked, 8 plottable, 16 frozen in new viewports. An off,
        // locked, plottable layer gives 1|4|8 = 13.
        if (!l.IsOn) f |= 1;
        if ((l.Flags & LayerFlags.Frozen) != 0) f |= 2;
        if ((l.Flags & LayerFlags.Locked) != 0) f |= 4;
        if (l.PlotFlag) f |= 8;
        if ((l.Flags & LayerFlags.FrozenNewViewports) != 0) f |= 16;
        return f;
    }
    // Ghi các lớp vào trạng thái tên; trả lỗi hoặc null
    public static string? SaveState(CadEditor ed, string name, string desc)
    {
        var doc = ed.Doc; name = (name ?? "").Trim();
        if (name.Length == 0) return "Tên trạng thái trống";
        var d = States(doc, true)!;
        var old = d.TryGetEntry<XRecord>(name, out var prev) ? prev : null;
        var x = new XRecord(name);
        // The header comes first: 91 is the mask (2047 = 0x7FF, the same all-bits default
        // RestoreState uses), 301 the description, and 302 the current layer name.
        x.CreateEntry(91, 2047); x.CreateEntry(301, desc ?? ""); x.CreateEntry(290, false);
        x.CreateEntry(302, ed.CurrentLayer?.Name?? "0");
        foreach (var l in doc.Layers)
        {
            // Each layer's group starts with code 330. RestoreState closes the previous group
            // whenever it meets a 330.
            x.CreateEntry(330, l); x.CreateEntry(90, Flags(l));
            // True colors are saved as index 7.
            x.CreateEntry(62, (short)Math.Abs(l.Color.IsTrueColor ? 7 : l.Color.Index));
            x.CreateEntry(370, (short)l.LineWeight); x.CreateEntry(331, l.LineType!);
            // Writes the same encoding as SetTransparency: 15% becomes 33554432 + 217. Zero stays
            // 0, with no type byte.
            x.CreateEntry(440, Transparency(l) == 0 ? 0 : 33554432 + (int)Math.Round((100 - Transparency(l)) * 255 / 100.0));
        }
        ed.RunFn("Lưu trạng thái lớp " + name,
            () => { if (d.TryGetEntry(name, out XRecord _)) d.Remove(name); d.Add(x); },
            () => { if (d.TryGetEntry(name, out XRecord _)) d.Remove(name); if (old != null) d.Add(old); });
        return null;
    }
    public static string? RestoreState(CadEditor ed, string name)
    {
        var doc = ed.Doc; var d = States(doc, false);
        if (d == null || !d.TryGetEntry<XRecord>(name, out var x)) return "Không có trạng thái lớp " + name;
        int mask = 0x7FF; // mặc định tất cả
        string? curName = null;
        var per = new List<Tuple<Layer, int, short?, short?, LineType?, int?>>(); // layer, flags, color, lw, lt, tr
        Layer? l = null; int fl = -1; short? col = null; short? lw = null; LineType? lt = null; int? tr = null;
        // flush closes the pending layer group and resets the accumulators. A group is kept only
        // if a layer was resolved and a 90 flags code was seen.
        Action flush = () => { if (l != null && fl >= 0) per.Add(Tuple.Create(l, fl, col, lw, lt, tr)); l = null; fl = -1; col = null; lw = null; lt = null; tr = null; };
        foreach (var e in x.Entries)
        {
            switch (e.Code)
            {
                case 91: mask = Convert.ToInt32(e.Value); break;
                case 302: curName = e.Value as string; break;
                case 330: flush();
                    // The layer may arrive as an object or as a ulong handle that is resolved
                    // against this document. A group code 8 name, below, is another way to
                    // identify the layer.
                    l = e.Value as Layer
                        ?? (e.Value is ulong h && doc.TryGetCadObject<Layer>(h, out var lh) ? lh : null);
                    break;
                case 8: flush(); l = (e.Value as string) != null && doc.Layers.TryGetValue((string)e.Value, out var ln) ? ln : null; break;
                case 90: fl = Convert.ToInt32(e.Value); break;
                case 62: col = Convert.ToInt16(e.Value); break;
                case 370: lw = Convert.ToInt16(e.Value); break;
                case 331: lt = e.Value as LineType
                            ?? (e.Value is ulong ht && doc.TryGetCadObject<LineType>(ht, out var lth) ? lth : null);
                    break;
                case 6: { if ((e.Value as string) is { } sn && doc.LineTypes.TryGetValue(sn, out var slt)) lt = slt; } break;
                case 440: tr = Convert.ToInt32(e.Value); break;
            }
        }
        flush();
        // Layers from another document are dropped, and duplicate references are collapsed.
        var keep = per.Select(p => p.Item1).Where(p => p != null && ReferenceEquals(p.Document, doc)).Distinct().ToList();
        if (keep.Count == 0) return "Trạng thái " + name + " không có lớp nào của bản vẽ";
        // If a layer appears in more than one group, its last group wins.
        var map = per.Where(p => p.Item1 != null).GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.Last());
        Edit(ed, keep, la =>
        {
            var t = map[la]; var fv = t.Item2;
            // Each property is restored only when its mask bit is set: 1 on, 2 frozen, 4 locked, 8
            // plot, 32 color, 64 line type, 128 line weight, 1024 transparency.
            if ((mask & 1) != 0) la.IsOn = (fv & 1) == 0;
            if ((mask & 2) != 0) la.Flags = (fv & 2) != 0 ? la.Flags | LayerFlags.Frozen : la.Flags & ~LayerFlags.Frozen;
            if ((mask & 4) != 0) la.Flags = (fv & 4) != 0 ? la.Flags | LayerFlags.Locked : la.Flags & ~LayerFlags.Locked;
            if ((mask & 8) != 0) la.PlotFlag = (fv & 8) != 0;
            // Math.Abs strips a negative index, and IsOn is saved around the assignment so that
            // the color does not override the restored on/off state.
            if ((mask & 32) != 0) { if (t.Item3.HasValue) { var isOn = la.IsOn; la.Color = new Color(Math.Abs(t.Item3.Value)); la.IsOn = isOn; } }
            if ((mask & 64) != 0) // 0x40: kiểu nét của lớp (chỉ nhận kiểu nét cùng bản vẽ)
                if (t.Item5 != null && ReferenceEquals(t.Item5.Document, doc)) la.LineType = t.Item5;
            if ((mask & 128) != 0) { if (t.Item4.HasValue) la.LineWeight = (LineWeightType)t.Item4.Value; }
            if ((mask & 1024) != 0)
            {
                // Decodes the value the same way as Transparency. A value without type byte 2
                // decodes as 0, which removes the layer's transparency XData.
                if (t.Item6.HasValue) { var b = BitConverter.GetBytes(t.Item6.Value); int p = b[3] == 2 ? (int)Math.Round((255 - b[0]) * 100.0 / 255) : 0; if (Transparency(la) != p) SetTransparency(la, p); }
            }
        }, "Trả trạng thái lớp " + name, true);
        // Runs after Edit so that the frozen check sees the restored flags.
        if (curName != null && doc.Layers.TryGetValue(curName, out var cl) && !IsFrozen(cl))
            ed.CurrentLayer = cl; // đặt lại lớp hiện hành nếu không bị đóng băng
        return null;
    }
    public static string? DeleteState(CadEditor ed, string name)
    {
        var doc = ed.Doc; var d = States(doc, false);
        if (d == null || !d.TryGetEntry<XRecord>(name, out var x)) return "Không có trạng thái lớp " + name;
        ed.RunFn("Xóa trạng thái lớp " + name, () => { if (d.TryGetEntry(name, out XRecord _)) d.Remove(name); },
            () => { if (!d.TryGetEntry(name, out XRecord _)) d.Add(x); });
        return null;
    }
}
