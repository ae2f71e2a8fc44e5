/*
 * Provides script commands that edit a block's attribute definitions, switch perspective in the
 * live 3D view, and place a 3D camera from two plan points. BattmanCmd finds the block from a
 * picked insert or a typed name and builds one AttDefEdit row per definition. It then hands the
 * block to BattmanHook when that is set, or runs its own keyed loop, and passes the rows to
 * BattApply. BattApply checks the tags, then applies the edits, deletions, reordering and optional
 * insert sync inside one ed.Begin/ed.End group. Camera3dCmd maps both points to 3D through
 * PlanTo3D, stores LastCamera and reports through Camera3DHook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Returns a status or error message. Tags are trimmed and uppercased before checking, so " a1"
    /// and "A1" count as duplicates. Both checks return before ed.Begin, so bad input opens no
    /// group.
    /// </summary>
    internal static string BattApply(CadEditor ed, BlockRecord br, List<AttDefEdit> edits, bool sync)
    {
        var defs = AttDefs(br);
        var keepT = edits.Where(x => !x.Delete).Select(x => (x.Tag ?? "").Trim().ToUpperInvariant()).ToList();
        if (keepT.Any(t => t.Length == 0 || t.Contains(" "))) return "Thẻ thuộc tính không được trống / có dấu cách";
        if (keepT.Distinct().Count() != keepT.Count) return "Thẻ thuộc tính bị trùng";

        ed.Begin("Quản lý thuộc tính " + br.Name);
        try
        {
            // Collects inserts of br from every block record, so inserts nested inside other
            // blocks are included.
            var inss = ed.Doc.BlockRecords.SelectMany(b => b.Entities).OfType<Insert>().Where(i => i.Block == br).ToList();
            var keep = edits.Where(x => !x.Delete && x.Def != null).ToList();
            // Definition values are captured before RunFn so the undo lambda can restore them.
            var before = keep.Select(x => new { x.Def, x.Def.Tag, Prompt = x.Def.Prompt, V = x.Def.Value, F = x.Def.Flags }).ToList();
            // The rename loop compares against these captured tags, not live ones. If definitions
            // A and B swap tags, attributes first tagged A become B and those first tagged B
            // become A, and none is renamed twice.
            var refBefore = inss.SelectMany(i => i.Attributes).Select(a => new { A = a, Tag = a.Tag }).ToList();
            // The last argument lists the inserts whose attribute tags this step may change.
            ed.RunFn("Sửa định nghĩa thuộc tính", () =>
            {
                foreach (var x in keep)
                {
                    var t = x.Tag.Trim().ToUpperInvariant();
                    var old = x.Def.Tag;
                    if (t != old)
                        foreach (var r in refBefore)
                            if (r.Tag == old) r.A.Tag = t;
                    x.Def.Tag = t;
                    x.Def.Prompt = x.Prompt ?? "";
                    x.Def.Value = x.Default ?? "";
                    x.Def.Flags = x.Flags;
                }
            }, () =>
            {
                foreach (var b in before) { b.Def.Tag = b.Tag; b.Def.Prompt = b.Prompt; b.Def.Value = b.V; b.Def.Flags = b.F; }
                foreach (var r in refBefore) r.A.Tag = r.Tag;
            }, inss.Cast<Entity>().ToList());

            // XÓA (đánh dấu trong bảng)
            var toDel = edits.Where(x => x.Delete && x.Def != null).Select(x => x.Def).Cast<Entity>().ToList();
            // Only rows with a definition are deleted; rows with no Def are used only for tag
            // validation.
            if (toDel.Count > 0) ed.Delete(toDel);

            // SẮP LẠI thứ tự định nghĩa
            var order = edits.Where(x => !x.Delete && x.Def != null).Select(x => x.Def).ToList();
            // The undo for reordering restores this list but drops entities whose Document is
            // null, so deleted definitions are not put back.
            var oldOrder = br.Entities.ToList();
            // Runs after the deletion, so only the surviving definitions are compared with the
            // wanted order.
            if (!AttDefs(br).SequenceEqual(order))
            {
                Func<List<Entity>> lay = () =>
                {
                    var all = br.Entities.ToList(); var pool = new List<Entity>(); int k = 0;
                    // Each definition slot is filled with the next definition in order, and other
                    // entities keep their place. Example: [Line, DefA, Circle, DefB] with order
                    // [DefB, DefA] gives [Line, DefB, Circle, DefA].
                    foreach (var e in all) pool.Add(e is AttributeDefinition ? (k < order.Count ? order[k++] : e) : e);
                    return pool;
                };
                // The new order is computed once, so the do lambda reapplies the same list on
                // every run.
                var np = lay();
                ed.RunFn("Thứ tự thuộc tính", () => CadEditor.SetEntityOrder(br, np), () => CadEditor.SetEntityOrder(br, oldOrder.Where(e => e.Document != null).ToList()), new List<Entity>());
            }

            // Sync runs last, after tags, deletions and order are settled.
            int synced = sync ? SyncAttributes(ed, br) : 0;
            return "Đã cập nhật " + order.Count + " thuộc tính của block " + br.Name
                + (toDel.Count > 0 ? ", xóa " + toDel.Count : "") + (sync ? ", đồng bộ " + synced + " bản chèn" : "");
        }
        finally { ed.End(); }
    }

    /// <summary>
    /// Shows "—" when none of the four flags is set.
    /// </summary>
    static string Modes(AttributeFlags f)
    {
        var t = new List<string>();
        if ((f & AttributeFlags.Hidden) != 0) t.Add("Ẩn"); if ((f & AttributeFlags.Constant) != 0) t.Add("Hằng");
        if ((f & AttributeFlags.Verify) != 0) t.Add("Kiểm tra"); if ((f & AttributeFlags.Preset) != 0) t.Add("Đặt sẵn");
        return t.Count == 0 ? "—" : string.Join(", ", t);
    }

    static IEnumerable<Ask> BattmanCmd(ScriptCtx c)
    {
        // The filter returns null to accept. It rejects tables and inserts whose block has no
        // attribute definitions, and "N" switches to typing a name.
        yield return c.Pick("chọn bản chèn block (hoặc [N gõ tên block])",
            (e) => e is Insert i && !(e is TableEntity) && i.Block != null && AttDefs(i.Block).Count > 0 ? null : "Block không có thuộc tính", "N", null);
        if (c.R.None) yield break;
        BlockRecord br;
        if (c.R.Is("N"))
        {
            // Names starting with "*" are left out of the list.
            var names = c.Doc.BlockRecords.Where(b => !b.Name.StartsWith("*") && AttDefs(b).Count > 0).Select(b => b.Name).ToList();
            if (names.Count == 0) { c.Note("Bản vẽ không có block nào có thuộc tính"); yield break; }
            // Shows at most 12 names and adds an ellipsis when more exist.
            yield return c.Text("tên block (" + string.Join(", ", names.Take(12)) + (names.Count > 12 ? "…" : "") + ")");
            var nm = (c.R.Text ?? "").Trim();
            br = c.Doc.BlockRecords.FirstOrDefault(b => string.Equals(b.Name, nm, StringComparison.OrdinalIgnoreCase));
            if (br == null || AttDefs(br).Count == 0) { c.Note("Không có block có thuộc tính tên \"" + nm + "\""); yield break; }
        }
        else br = ((Insert)c.R.Ent).Block;

        // Nếu đã nối hộp thoại Battman: dùng luồng hộp thoại, nếu không thì dùng bản dòng lệnh bên dưới.
        var edits = AttDefs(br).Select(d => new AttDefEdit { Def = d, Tag = d.Tag, Prompt = d.Prompt, Default = d.Value, Flags = d.Flags }).ToList();
        // The hook returns the edited rows and a sync flag; null means the dialog was cancelled.
        if (BattmanHook != null)
        {
            var r = BattmanHook(c.Ed, br);
            if (r == null) yield break;
            c.Note(BattApply(c.Ed, br, r.Item1, r.Item2));
            yield break;
        }

        // S or an empty reply leaves the loop; changed decides whether BattApply runs at all.
        bool changed = false;
        while (true)
        {
            yield return c.Key("block " + br.Name + " [L liệt kê / E sửa / U lên / D xuống / X xóa / S lưu + đồng bộ]", "L E U D X S", "S");
            if (c.R.None || c.R.Key == "S") break;
            var cmd = c.R.Key;
            // Lists every row with a 1-based number, including rows already marked for deletion.
            if (cmd == "L") { c.Report("Thuộc tính block " + br.Name, string.Join(Environment.NewLine, edits.Select((x2, i2) => (i2 + 1) + ". " + x2.Tag + (x2.Delete ? " (xóa)" : "") + " | " + x2.Prompt + " | " + x2.Default + " | " + Modes(x2.Flags)))); continue; }
            yield return c.Text("thẻ thuộc tính (" + string.Join(", ", edits.Where(x2 => !x2.Delete).Select(x2 => x2.Tag)) + ")");
            if (c.R.None) continue;
            var tag = (c.R.Text ?? "").Trim().ToUpperInvariant();
            // Matching ignores case and skips deleted rows.
            int idx = edits.FindIndex(x2 => !x2.Delete && x2.Tag.ToUpperInvariant() == tag);
            if (idx < 0) { c.Note("Không có thẻ " + tag); continue; }
            var ed0 = edits[idx];
            if (cmd == "X") { ed0.Delete = true; changed = true; continue; }
            if (cmd == "U" || cmd == "D")
            {
                // Swaps with the neighbour row even when it is a deleted one. U on the first row
                // gives j = -1 and does nothing.
                int j = cmd == "U" ? idx - 1 : idx + 1;
                if (j < 0 || j >= edits.Count) continue;
                edits[idx] = edits[j]; edits[j] = ed0; changed = true; continue;
            }
            // E sửa
            yield return c.Text("thẻ mới <" + ed0.Tag + ">", ed0.Tag);
            // A blank reply keeps the tag; case is normalised later in BattApply.
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) ed0.Tag = c.R.Text.Trim();
            yield return c.Text("lời nhắc <" + ed0.Prompt + ">", ed0.Prompt, true);
            if (!c.R.None && c.R.Text != null) ed0.Prompt = c.R.Text;
            yield return c.Text("giá trị mặc định <" + ed0.Default + ">", ed0.Default, true);
            if (!c.R.None && c.R.Text != null) ed0.Default = c.R.Text;
            yield return c.Key("chế độ [I ẩn / C hằng / V kiểm tra / P đặt sẵn / N thường] <giữ>", "I C V P N", "");
            if (!c.R.None && c.R.Key != null)
            {
                var f = ed0.Flags;
                switch (c.R.Key)
                {
                    case "I": f ^= AttributeFlags.Hidden; break;
                    case "C": f ^= AttributeFlags.Constant; break;
                    case "V": f ^= AttributeFlags.Verify; break;
                    case "P": f ^= AttributeFlags.Preset; break;
                    case "N": f = AttributeFlags.None; break;
                }
                ed0.Flags = f;
            }
            // Any pass through E counts as a change, even if every reply kept the old value.
            changed = true;
        }
        if (!changed) { c.Note("Không có thay đổi"); yield break; }
        c.Note(BattApply(c.Ed, br, edits, true));
    }

    static void RegCamera3D()
    {
        Reg("PERSP3D", "PHỐI CẢNH KHUNG 3D", "PERSP3D PHOICANH3D PERSPECTIVE", Persp3dCmd);
        Reg("CAMERA3D", "ĐẶT CAMERA 3D", "CAMERA3D CAMERA DATCAMERA", Camera3dCmd);
    }

    static System.Collections.Generic.IEnumerable<Ask> Persp3dCmd(ScriptCtx c)
    {
        yield return c.Key("PHỐI CẢNH khung 3D [B bật / T tắt / G góc nhìn] (Enter = đổi)", "B T G");
        // 1 turns perspective on, 0 turns it off, and -1 lets the hook toggle.
        int mode = c.R.Is("B") ? 1 : (c.R.Is("T") ? 0 : -1);
        double deg = 0;
        if (c.R.Is("G"))
        {
            yield return c.Number("góc nhìn đứng (độ, 15–110)", 50);
            if (c.R.None) yield break;
            // The angle is clamped to 15–110, so 120 becomes 110. Choosing an angle also turns
            // perspective on.
            deg = Math.Max(15, Math.Min(110, c.R.Num));
            mode = 1;
        }
        c.Note(Persp3DHook != null
            ? Persp3DHook(mode, deg)
            : "PERSP3D: chỉ có trong khung 3D sống của bản Windows (LIVE3D).");
    }

    /// <summary>Xếp mặt bằng vào tầng KtLive3D chứa nó; trả tọa độ trong khối CS, cốt sàn, tên tầng.</summary>
    public static void PlanTo3D(KtLive3D L, double x, double y, out double X, out double Y, out double floorZ, out string level)
    {
        // Defaults return the plan point unchanged at floor 0 with no level name.
        X = x; Y = y; floorZ = 0; level = null;
        if (L == null || L.Levels.Count == 0) return;
        // Box is read as [minX, minY, maxX, maxY], edges inclusive; the first containing level
        // wins.
        var lv = L.Levels.FirstOrDefault(v => v.Box != null && x >= v.Box[0] && x <= v.Box[2] && y >= v.Box[1] && y <= v.Box[3]);
        // Falls back to the first level only when no level has a box. If boxes exist but none
        // contains the point, the defaults stand.
        if (lv == null && L.Levels.All(v => v.Box == null)) lv = L.Levels[0];
        if (lv == null) return;
        X = x + lv.Dx; Y = y + lv.Dy; floorZ = lv.Z0; level = lv.Name;
    }

    static System.Collections.Generic.IEnumerable<Ask> Camera3dCmd(ScriptCtx c)
    {
        double h;
        // A missing, unparsable or out-of-range (100–50000) saved height falls back to 1600 mm.
        if (!double.TryParse(TorvoLia.UiMem.Get("camera_h"), NumberStyles.Float, CultureInfo.InvariantCulture, out h)
            || h < 100 || h > 50000) h = 1600;
        while (true)
        {
            yield return c.Point("CAMERA 3D: điểm đứng (mắt) trên mặt bằng [H cao mắt " + h.ToString("0", CultureInfo.InvariantCulture) + " mm]", null, "H");
            if (c.R.None) yield break;
            // H edits the height and asks for the point again; any picked point leaves the loop.
            if (!c.R.Is("H")) break;
            yield return c.Number("cao mắt trên sàn tầng (mm)", h);
            // Out-of-range entries are ignored and the current height is kept.
            if (!c.R.None && c.R.Num >= 100 && c.R.Num <= 50000)
            {
                h = c.R.Num;
                TorvoLia.UiMem.Set("camera_h", h.ToString("0", CultureInfo.InvariantCulture));
            }
        }
        double ex = c.R.X, ey = c.R.Y;
        yield return c.Point("điểm nhìn tới", new XY(ex, ey));
        if (c.R.None) yield break;
        double tx = c.R.X, ty = c.R.Y;
        // Rejects points less than 1 unit apart in summed X and Y distance.
        if (Math.Abs(tx - ex) + Math.Abs(ty - ey) < 1) { c.Note("CAMERA3D: điểm nhìn trùng điểm đứng."); yield break; }
        KtLive3D L = null;
        // If building fails, L stays null and PlanTo3D returns plain plan coordinates.
        try { L = KtLive3D.Build(c.Doc); } catch { }
        double ex3, ey3, ezLv, tx3, ty3, tzLv;
        string lv; PlanTo3D(L, ex, ey, out ex3, out ey3, out ezLv, out lv);
        string lvT; PlanTo3D(L, tx, ty, out tx3, out ty3, out tzLv, out lvT);   // điểm nhìn xếp theo TẦNG của điểm nhìn
        // A target on another level, or on none, is shifted by the eye's level offsets so both
        // share one level. L is non-null here because lv was found.
        if (lv != null && lvT != lv)
        {
            var lvT2 = L.Levels.First(v => v.Name == lv);
            tx3 = tx + lvT2.Dx; ty3 = ty + lvT2.Dy;   // điểm nhìn xếp theo tầng của điểm đứng
        }
        // Eye and target share the height floor + h, so the view is level. Example: floor 3000 and
        // h 1600 give z = 4600.
        var eye = new[] { ex3, ey3, ezLv + h };
        var look = new[] { tx3, ty3, ezLv + h };
        // Stored as eye X, Y, Z then target X, Y, Z.
        LastCamera = new[] { eye[0], eye[1], eye[2], look[0], look[1], look[2] };
        // The floor height is shown in metres, so 3000 is shown as "3.00".
        string info = (lv != null ? lv + ", " : "") + "mắt cao " + h.ToString("0", CultureInfo.InvariantCulture) + " mm trên sàn (cốt "
            + (ezLv / 1000).ToString("0.00", CultureInfo.InvariantCulture) + ")";
        c.Note(Camera3DHook != null
            ? Camera3DHook(eye, look) + " — " + info
            : "CAMERA3D: " + info + " (khung 3D sống chỉ có ở bản Windows).");
    }

    static void RegClash()
    {
        Reg("CLASHDETECT", "KIỂM VA CHẠM MÔ HÌNH (A × B)", "CLASHDETECT VACHAMBIM KTVC CLASHDETECTIVE", ClashCmd);
    }

    /// <summary>
    /// Any code other than KT, KC or DN maps to the linked-IFC title.
    /// </summary>
    static string GroupTitle(string g) => g == "KT" ? "kiến trúc" : g == "KC" ? "kết cấu" : g == "DN" ? "điện nước" : "IFC liên kết";
}
