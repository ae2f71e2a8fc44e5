using System.Globalization;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ═══════════════ tỉ lệ chú thích ═══════════════
    /// <summary>Hộp thoại tỉ lệ đối tượng cho OBJECTSCALE. Null = dùng
    /// dòng lệnh -OBJECTSCALE. Nhận (doc, counts [theo K tăng dần],
    /// tổng số đối tượng chọn). Trả danh sách tỉ lệ cuối cùng; null =
    /// hủy; rỗng = bị từ chối.</summary>
    public static Func<CadDocument, List<KeyValuePair<Scale, int>>, int, List<Scale>>? ObjectScaleHook;
    /// <summary>Tỉ lệ theo tên hoặc theo giá trị (vd "1:50" → K=50).</summary>
    private static Scale? FindScale(CadDocument doc, string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;
        var all = doc.Scales.ToList();
        // A name match wins over a value match. A scale whose name happens to read like a ratio is
        // returned even if its own K differs.
        var byName = all.FirstOrDefault(x => x.Name.Equals(s, StringComparison.OrdinalIgnoreCase));
        if (byName != null) return byName;
        double k = 0;
        // Both sides of the ratio must parse and be positive; otherwise the whole string is tried
        // as a single positive number. Anything else leaves k at 0 and returns null.
        var m = Regex.Match(s, @"^\s*([\d.]+)\s*:\s*([\d.]+)\s*$");
        if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a > 0 && b > 0)
            k = b / a;
        else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0) k = v;
        // The parsed K is matched through AnnoTag.Same rather than equality, so a scale is found
        // within that comparison's tolerance. For example, "1:50" gives K = 50 / 1 = 50, "2:1"
        // gives 0.5 and a bare "100" gives 100. Scales with K ≤ 0 never match.
        return k > 0 ? all.FirstOrDefault(x => Annot.K(x) > 0 && AnnoTag.Same(Annot.K(x), k)) : null;
    }
    /// <summary>CANNOSCALE — đặt tỉ lệ chú thích hiện hành. Khi
    /// ANNOAUTOSCALE bật, các đối tượng chú thích mang tỉ lệ cũ nhưng
    /// chưa mang tỉ lệ mới được thêm tỉ lệ mới.</summary>
    private static IEnumerable<Ask> CannoScaleCmd(ScriptCtx c)
    {
        string cur = DictVar(c.Doc, "CANNOSCALE") ?? "1:1";
        var names = c.Doc.Scales.Select(x => x.Name).ToList();
        // The prompt lists at most 14 scale names and marks the rest with an ellipsis.
        yield return c.Text($"Tỉ lệ chú thích hiện hành CANNOSCALE <{cur}> ({string.Join(", ", names.Take(14))}" + (names.Count > 14 ? "…" : "") + ")", cur);
        // Pressing Enter, or answering with nothing, keeps the current scale.
        string s = c.R.None ? cur : (c.R.Text ?? "").Trim();
        if (s.Length == 0 || s.Equals(cur, StringComparison.OrdinalIgnoreCase)) { c.Note($"CANNOSCALE giữ {cur}"); yield break; }
        var sc = FindScale(c.Doc, s);
        if (sc == null) { c.Note($"Không có tỉ lệ \"{s}\" trong danh sách tỉ lệ của bản vẽ"); yield break; }
        var oldScale = FindScale(c.Doc, cur);
        double kOld = oldScale != null ? Annot.K(oldScale) : 0;
        DictVarStep(c.Ed, "CANNOSCALE", sc.Name, $"CANNOSCALE {sc.Name}");
        int auto = AnnoAutoScale, rebound = 0;
        // If the previous CANNOSCALE cannot be resolved, kOld stays 0 and no auto-adding happens,
        // even with ANNOAUTOSCALE on.
        if (auto > 0 && kOld > 0)
        {
            var mine = c.Doc.Entities
                .Where(e => AnnoScale.IsAnnotative(e) && AnnoScale.Editable(e) && AutoLayerOk(e, auto))
                .Where(e =>
                {
                    // Only objects that carry the old scale and lack the new one are picked.
                    // Objects that already have the new scale are left alone, so running the
                    // command again adds nothing twice.
                    var t = Annot.TagOf(e, kOld);
                    return t != null && t.Supports(kOld) && !t.Supports(Annot.K(sc));
                }).ToList();
            if (mine.Count > 0) rebound = c.Ed.AnnoEdit(mine, e => AnnoScale.Add(e, sc), $"ANNOAUTOSCALE {sc.Name}", out _);
        }
        c.Note($"Tỉ lệ chú thích hiện hành: {sc.Name}" + (rebound > 0 ? $" — ANNOAUTOSCALE thêm {sc.Name} cho {rebound} đối tượng chú thích" : c.Ed.ModelCs.AnnoObjects > 0 ? $" — {c.Ed.ModelCs.AnnoObjects} đối tượng chú thích nhiều tỉ lệ hiện theo tỉ lệ này" : ""));
    }
    /// <summary>ANNOAUTOSCALE — lưu trong bộ nhớ giao diện. 1…4 = bật
    /// (phạm vi lớp theo AutoLayerOk), âm = tắt; giá trị không hợp lệ
    /// hoặc chưa đặt = -4.</summary>
    public static int AnnoAutoScale
    {
        // Zero, values outside −4…4 and an unset or unparsable entry all read back as −4, which
        // means off. A stored 0 can therefore never switch auto-scaling on.
        get => int.TryParse(TorvoLia.UiMem.Get("annoautoscale"), out var v) && v != 0 && v >= -4 && v <= 4 ? v : -4;
        set => TorvoLia.UiMem.Set("annoautoscale", value.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>Lớp của đối tượng có được ANNOAUTOSCALE xét không:
    /// 1 = trừ lớp tắt / đóng băng / khóa, 2 = trừ lớp tắt / đóng băng,
    /// 3 = trừ lớp khóa, 4 = mọi lớp.</summary>
    private static bool AutoLayerOk(Entity e, int mode)
    {
        var ly = e.Layer;
        // An object with no layer always passes the layer filter.
        if (ly == null || mode == 4) return true;
        bool off = !ly.IsOn, frozen = (ly.Flags & LayerFlags.Frozen) != 0, locked = (ly.Flags & LayerFlags.Locked) != 0;
        // Any mode other than 1–3 lets every layer through, the same as mode 4.
        return mode switch { 3 => !locked, 2 => !off && !frozen, 1 => !off && !frozen && !locked, _ => true };
    }
    /// <summary>ANNOAUTOSCALE — đặt phạm vi tự thêm tỉ lệ khi đổi tỉ lệ
    /// chú thích hiện hành.</summary>
    private static IEnumerable<Ask> AnnoAutoScaleCmd(ScriptCtx c)
    {
        int cur = AnnoAutoScale;
        string curText = cur.ToString(CultureInfo.InvariantCulture);
        yield return c.Text($"ANNOAUTOSCALE (1 = thêm tỉ lệ mới trừ lớp tắt / đóng băng / khóa, 2 = trừ lớp tắt / đóng băng, 3 = trừ lớp khóa, 4 = mọi đối tượng chú thích; âm = tắt) <{cur}>", curText);
        string s = c.R.None ? curText : (c.R.Text ?? "").Trim();
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v == 0 || v < -4 || v > 4) { c.Note("Gõ −4…−1 hoặc 1…4"); yield break; }
        AnnoAutoScale = v;
        c.Note($"ANNOAUTOSCALE = {v}" + (v > 0 ? " — đổi tỉ lệ chú thích hiện hành sẽ tự thêm tỉ lệ đó cho đối tượng chú thích" : " (tắt)"));
    }
    /// <summary>ANNOALLVISIBLE — hiện (1) hoặc ẩn (0) các đối tượng chú
    /// thích không hỗ trợ tỉ lệ đang xem.</summary>
    private static IEnumerable<Ask> AnnoAllVisibleCmd(ScriptCtx c)
    {
        string cur = Annot.AllVisible(c.Doc) ? "1" : "0";
        yield return c.Text($"ANNOALLVISIBLE (1 = hiện cả đối tượng chú thích không hỗ trợ tỉ lệ đang xem, 0 = ẩn) <{cur}>", cur);
        string s = c.R.None ? cur : (c.R.Text ?? "").Trim();
        if (s != "0" && s != "1") { c.Note("Gõ 0 hoặc 1"); yield break; }
        // Re-entering the current value records no step.
        if (s == cur) yield break;
        DictVarStep(c.Ed, "ANNOALLVISIBLE", s, $"ANNOALLVISIBLE {s}");
        c.Note($"ANNOALLVISIBLE = {s}");
    }

    /// <summary>Nhóm lệnh tỉ lệ đối tượng chú thích: OBJECTSCALE,
    /// -OBJECTSCALE, AIOBJECTSCALEADD / AIOBJECTSCALEREMOVE (thêm / bỏ
    /// tỉ lệ hiện hành), ANNORESET.</summary>
    private static void RegAnnoScale()
    {
        Reg("OBJECTSCALE", "TỈ LỆ ĐỐI TƯỢNG CHÚ THÍCH", "OBJECTSCALE TLDT", ObjectScaleCmd);
        Reg("-OBJECTSCALE", "TỈ LỆ ĐỐI TƯỢNG CHÚ THÍCH (DÒNG LỆNH)", "-OBJECTSCALE", ObjectScaleLineCmd);
        Reg("AIOBJECTSCALEADD", "THÊM TỈ LỆ HIỆN HÀNH CHO CHÚ THÍCH", "AIOBJECTSCALEADD", c => AnnoCannoCmd(c, add: true));
        Reg("AIOBJECTSCALEREMOVE", "BỎ TỈ LỆ HIỆN HÀNH KHỎI CHÚ THÍCH", "AIOBJECTSCALEREMOVE", c => AnnoCannoCmd(c, add: false));
        Reg("ANNORESET", "ĐẶT LẠI VỊ TRÍ CHÚ THÍCH CÁC TỈ LỆ", "ANNORESET", AnnoResetCmd);
    }

    /// <summary>Tỉ lệ hiện hành theo CANNOSCALE; không có thì theo tỉ lệ
    /// kích thước, cuối cùng là tỉ lệ đầu danh sách.</summary>
    internal static Scale? CannoScaleObj(CadDocument doc)
    {
        string cn = DictVar(doc, "CANNOSCALE"); var s = string.IsNullOrEmpty(cn) ? null : FindScale(doc, cn);
        // The fallback order is CANNOSCALE by name or value, then the scale matching the dimension
        // scale, then the first scale in the drawing. The result is null only when the drawing has
        // no scales.
        return s ?? AnnoScale.ScaleOf(doc, DimGen.CannoScale(doc)) ?? doc.Scales.FirstOrDefault();
    }
    internal static Scale? FindScaleName(CadDocument doc, string s) => FindScale(doc, s);

    /// <summary>Lọc các đối tượng chú thích trong tập chọn.</summary>
    private static List<Entity> AnnoSel(IEnumerable<Entity> sel) => sel.Where(AnnoScale.IsAnnotative).ToList();

    /// <summary>Số đối tượng mang từng tỉ lệ — sắp theo K tăng dần, tỉ lệ
    /// cùng K chỉ tính một lần.</summary>
    internal static List<KeyValuePair<Scale, int>> ScaleCountsOf(CadDocument doc, List<Entity> es)
        => ScaleCounts(doc, es);
    private static List<KeyValuePair<Scale, int>> ScaleCounts(CadDocument doc, List<Entity> es)
    {
        var res = new List<KeyValuePair<Scale, int>>();
        foreach (var s in doc.Scales.Where(x => Annot.K(x) > 0).OrderBy(Annot.K))
        {
            // An object counts toward a scale if any of its contexts has that K; contexts with no
            // scale are ignored.
            int n = es.Count(e => AnnoScale.Contexts(e).Any(c => c.Scale != null && AnnoTag.Same(Annot.K(c.Scale), Annot.K(s))));
            // Scales sharing the same K are counted once. Because the loop runs in ascending K
            // order, the first scale seen for a given K is the one that represents it in the list.
            if (n > 0 && !res.Any(kv => AnnoTag.Same(Annot.K(kv.Key), Annot.K(s)))) res.Add(new(s, n));
        }
        return res;
    }
    /// <summary>Áp thêm/bớt tỉ lệ, trả tin nhắn KẾT QUẢ (số đổi / số chọn).</summary>
    internal static string ApplyScales(CadEditor ed, List<Entity> es, List<Scale> add, List<Scale> del)
    {
        if (add.Count == 0 && del.Count == 0) return "Không đổi tỉ lệ nào";
        string first = null; int cnt = ed.AnnoEdit(es, e =>
        {
            string m = null;
            // Only the first non-null message per object is kept, whether it comes from an add or
            // a remove, and it is reported in the result text.
            foreach (var s in add) { var mm = AnnoScale.Add(e, s); if (mm != null && m == null) m = mm; }
            foreach (var s in del) { var mm = AnnoScale.Remove(e, s); if (mm != null && m == null) m = mm; }
            return m;
        }, "Tỉ lệ đối tượng chú thích", out first);
        string verb = (add.Count > 0 ? "thêm " + string.Join(", ", add.Select(s => s.Name)) : "") + (add.Count > 0 && del.Count > 0 ? "; " : "") + (del.Count > 0 ? "bỏ " + string.Join(", ", del.Select(s => s.Name)) : "");
        // When nothing changed, the first reason given by an object is shown instead of the
        // summary; "-" means no reason was given.
        if (cnt <= 0) return $"Không đổi được: {first ?? "-"}";
        return $"Đã {verb} — {cnt} / {es.Count} đối tượng" + (first != null ? $" ({first})" : "");
    }
    private static IEnumerable<Ask> ObjectScaleCmd(ScriptCtx c)
    {
        if (ObjectScaleHook == null) { foreach (var a in ObjectScaleLineCmd(c)) yield return a; yield break; }
        yield return c.Select("chọn đối tượng chú thích (annotative)");
        if (c.R.None || c.R.Sel == null) yield break;
        var es = AnnoSel(c.R.Sel);
        if (es.Count == 0) { c.Note("Không có đối tượng chú thích (annotative) nào trong tập chọn"); yield break; }
        var counts = ScaleCounts(c.Doc, es);
        var final = ObjectScaleHook(c.Doc, counts, es.Count);
        if (final == null) yield break;
        // An empty result is rejected so that objects are not stripped of every scale.
        if (final.Count == 0) { c.Note("Đối tượng phải còn ít nhất một tỉ lệ chú thích"); yield break; }
        // A scale from the dialog is added unless every selected object already carries it. A
        // scale held by only some of them is therefore added to the rest, and brand-new scales are
        // always added.
        var add = final.Where(s => !counts.Any(kv => AnnoTag.Same(Annot.K(kv.Key), Annot.K(s)) && kv.Value == es.Count)).ToList();
        // Every counted scale missing from the final list is removed from all selected objects
        // that carry it.
        var del = counts.Select(kv => kv.Key).Where(s => !final.Any(f => AnnoTag.Same(Annot.K(f), Annot.K(s)))).ToList();
        c.Note(ApplyScales(c.Ed, es, add, del));
    }

    /// <summary>-OBJECTSCALE: thêm / bỏ tỉ lệ chú thích theo tên hoặc giá trị (vd "1:50, 1:100") trên dòng lệnh; ? liệt kê
    /// số đối tượng mang từng tỉ lệ.</summary>
    private static IEnumerable<Ask> ObjectScaleLineCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng chú thích (annotative)");
        if (c.R.None || c.R.Sel == null) yield break;
        var es = AnnoSel(c.R.Sel);
        if (es.Count == 0) { c.Note("Không có đối tượng chú thích (annotative) nào trong tập chọn"); yield break; }
        while (true)
        {
            yield return c.Key("tỉ lệ chú thích [Add thêm / Delete bỏ / ? liệt kê]", "A D ?", "A");
            if (c.R.None) yield break;
            if (c.R.Is("?")) { c.Note(string.Join(", ", ScaleCounts(c.Doc, es).Select(kv => kv.Key.Name + ": " + kv.Value + " / " + es.Count))); continue; }
            bool add = !c.R.Is("D");
            yield return c.Text("tên tỉ lệ, cách nhau dấu phẩy (vd 1:50, 1:100)", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            var names = c.R.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            var found = names.Select(n => FindScale(c.Doc, n)).Where(x => x != null).Select(x => x!).ToList();
            var miss = names.Where(n => FindScale(c.Doc, n) == null).ToList();
            if (found.Count > 0) c.Note(ApplyScales(c.Ed, es, add ? found : new(), add ? new() : found) + (miss.Count > 0 ? " — không có tỉ lệ " + string.Join(", ", miss) : ""));
            else c.Note("Không có tỉ lệ " + string.Join(", ", miss) + " trong danh sách tỉ lệ của bản vẽ");
            yield break;
        }
    }

    /// <summary>AIOBJECTSCALEADD/AIOBJECTSCALEREMOVE: thêm / bỏ TỈ LỆ HIỆN
    /// HÀNH (CANNOSCALE) cho các đối tượng chú thích đã chọn.</summary>
    private static IEnumerable<Ask> AnnoCannoCmd(ScriptCtx c, bool add)
    {
        // The scale is resolved before selection, so a drawing with no scales ends the command
        // without asking for objects.
        var cur = CannoScaleObj(c.Doc); if (cur == null) { c.Note("Bản vẽ không có danh sách tỉ lệ"); yield break; }
        yield return c.Select("chọn đối tượng chú thích (annotative)");
        if (c.R.None || c.R.Sel == null) yield break;
        var es = AnnoSel(c.R.Sel);
        if (es.Count == 0) { c.Note("Không có đối tượng chú thích (annotative) nào trong tập chọn"); yield break; }
        c.Note(ApplyScales(c.Ed, es, add ? new List<Scale> { cur } : new(), add ? new() : new List<Scale> { cur }));
    }
    /// <summary>ANNORESET: đồng bộ lại vị trí chú thích ở mọi tỉ lệ của
    /// đối tượng; đối tượng không sửa được thì bỏ qua kèm lý do.</summary>
    private static IEnumerable<Ask> AnnoResetCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng chú thích (annotative)");
        if (c.R.None || c.R.Sel == null) yield break;
        var es = AnnoSel(c.R.Sel);
        if (es.Count == 0) { c.Note("Không có đối tượng chú thích (annotative) nào trong tập chọn"); yield break; }
        // Objects that cannot be edited return a reason and are skipped; the others are re-synced
        // across all of their scales.
        int n = c.Ed.AnnoEdit(es, e => { if (!AnnoScale.Editable(e)) return "có dữ liệu tỉ lệ Lorlefen chưa sửa được"; AnnoScale.Sync(e); return null; }, "ANNORESET", out var first);
        c.Note("Đã đặt lại vị trí chú thích các tỉ lệ: " + n + " / " + es.Count + " đối tượng" + (first != null ? $" ({first})" : ""));
    }

    // ═══════════════ lệnh kiến trúc — tường chồng / sàn / lỗ ═══════════════
    /// <summary>Lệnh kiến trúc thêm: tường chồng, sàn theo phác, lỗ thông tầng, lỗ trong sàn, điểm cao độ sàn, mặt phẳng tham chiếu.</summary>
    private static void RegArch2()
    {
        Reg("TUONGCHONG", "TƯỜNG CHỒNG", "TUONGCHONG STACKEDWALL", StackWallCmd);
        Reg("SANPHAC", "SÀN THEO PHÁC / SÀN DỐC", "SANPHAC FLOORSKETCH", SketchFloorCmd);
        Reg("LOTHONG", "LỖ THÔNG TẦNG", "LOTHONG SHAFT", ShaftCmd);
        Reg("LOSAN", "LỖ TRONG SÀN PHÁC", "LOSAN FLOOROPENING", FloorHoleCmd);
        Reg("DIEMCAOSAN", "ĐIỂM CAO ĐỘ SÀN (SÀN DỐC NHIỀU MẶT)", "DIEMCAOSAN DCS SHAPEEDIT", FloorPointsCmd);
        Reg("MPTC", "MẶT PHẲNG THAM CHIẾU", "MPTC REFPLANE", RefPlaneCmd);
    }
    /// <summary>Số gọn: tối đa 3 chữ số thập phân, bỏ 0 thừa, dấu chấm thập phân.</summary>
    private static string F3(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>Spec của loại tường: theo tên loại trong danh sách loại tường
    /// của bản vẽ, hoặc phân tích chuỗi spec (tự thêm "*" nếu thiếu).
    /// Trống = lỗi.</summary>
    private static string? SpecOf(CadDocument doc, string s, out string? err)
    {
        err = null; s = (s ?? "").Trim();
        if (s.Length == 0) { err = "trống"; return null; }
        var t = KtWallTypes.Find(doc, s);
        if (t != null) return t.Spec;
        // A spec without "*" gets one appended before parsing. Names from the wall-type list are
        // checked first and are used as they are.
        if (!s.Contains('*')) s += "*";
        var nt = WallType.Parse("", s, out err);
        return nt?.Spec;
    }
    /// <summary>Nhập biên: bấm từng đỉnh (C khép kín, U bỏ điểm) hoặc "C"
    /// chọn đa tuyến kín có sẵn.</summary>
    private static IEnumerable<Ask> BoundaryInput(ScriptCtx c, List<LwPolyline> outPl, List<bool> isNew, bool enterEnds = false)
    {
        if (enterEnds) yield return c.Point("điểm đầu biên lỗ hoặc [C chọn đa tuyến kín có sẵn] (Enter = xong)", default, "C");
        else yield return c.Point("điểm đầu biên hoặc [C chọn đa tuyến kín có sẵn] <C>", default, "C", def: "C");
        if (c.R.None) yield break;
        if (c.R.Is("C"))
        {
            yield return c.Pick("chọn đa tuyến kín", e => e is LwPolyline lp && lp.IsClosed && lp.Vertices.Count >= 3 ? null : "không phải đa tuyến kín");
            if (c.R.None || c.R.Ent == null) yield break;
            // An existing polyline is marked false in isNew so that callers can tell it apart from
            // one built here; the two lists stay index-aligned.
            outPl.Add((LwPolyline)c.R.Ent); isNew.Add(false); yield break;
        }
        var pts = new List<XY> { c.R.P };
        while (true)
        {
            var last = pts[^1]; var first = pts[0];
            var ip = c.Point("điểm tiếp theo hoặc [C khép kín / U bỏ điểm]", last, "C U");
            // The rubber band also draws the closing edge back to the first point, previewing the
            // closed boundary.
            ip.Rubber = (dx, dy) => new List<Seg> { Seg.Line(last.X, last.Y, dx, dy), Seg.Line(dx, dy, first.X, first.Y) };
            yield return ip;
            // Enter ends the loop the same way as C; either way the boundary is closed below.
            if (c.R.None || c.R.Is("C")) break;
            // U never removes the first point.
            if (c.R.Is("U")) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); continue; }
            pts.Add(c.R.P);
        }
        // Fewer than 3 points adds nothing to outPl.
        if (pts.Count < 3) { c.Note("Biên cần ít nhất 3 điểm."); yield break; }
        var pl = new LwPolyline { IsClosed = true };
        foreach (var q in pts) pl.Vertices.Add(new LwPolyline.Vertex(q));
        outPl.Add(pl); isNew.Add(true);
    }
}
