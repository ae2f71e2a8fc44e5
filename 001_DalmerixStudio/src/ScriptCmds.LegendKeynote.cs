/*
 * Runs the view-template, legend, keynote, field-tag and named-3D-view commands as prompt
 * sequences. Each command is an iterator that yields an Ask prompt through the ScriptCtx and reads
 * the answer from c.R on the next step. Most commands stop with yield break as soon as the user
 * cancels. View templates are stored as serialized strings under "dcVT:" keys in the project
 * configuration, opened and saved through KcCad. Legend, keynote and tag geometry is built by
 * KtAnno5 and added with c.Ed.AddEntities. Named 3D views come from a live 3D hook when one is
 * set, otherwise from LastCamera, and are stored through KtViews3D.
 */
using System.Collections;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Avalonia;
using Avalonia.Media;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Turns a comma-separated V/G spec into readable text and drops empty tokens. "A" becomes
    /// hidden, "N" becomes half-tone, "M&lt;x&gt;" becomes colour x, and "W&lt;n&gt;" becomes a
    /// lineweight of n/100 mm with two decimals, so "A,,W25" gives "ẨN, bề dày 0.25 mm". Any other
    /// token, including a W with a non-numeric tail, is kept as written.
    /// </summary>
    static string DescribeVg(string spec)
        => string.Join(", ", spec.Split(',').Where(t => t.Length > 0).Select(t => t == "A" ? "ẨN" : t == "N" ? "nửa tông"
            : t.StartsWith("M") ? "màu " + t[1..] : t.StartsWith("W") && int.TryParse(t[1..], out var lw) ? "bề dày " + (lw / 100.0).ToString("0.00", IC) + " mm" : t));

    /// <summary>MAUKN — mẫu khung nhìn: L lưu từ Mô hình, A áp cho Mô hình, K áp cho khung nhìn Layout,
    /// X xóa, ? danh sách; mẫu gắn bộ môn thì áp luôn bộ môn.</summary>
    static IEnumerable<Ask?> ViewTemplateCmd(ScriptCtx c)
    {
        // The loaded project supplies the template names and contents for listing and applying;
        // saving and deleting open the configuration separately through KcCad.Open.
        var prj = KcCad.Load(c.Doc);
        var names = KtAnno5.Templates(prj);
        yield return c.Key("MẪU KHUNG NHÌN (" + names.Count + ") [L lưu từ Mô hình / A áp cho Mô hình / K áp cho khung nhìn Layout / X xóa / ? danh sách] <A>", "L A K X ?", "A");
        // Enter without a key falls back to A.
        var opt = c.R.Key ?? "A";
        if (opt == "?") { c.Report("Mẫu khung nhìn", names.Count == 0 ? "Chưa có mẫu — MAUKN L."
            : string.Join("\n", names.Select(n => n + ": " + KtAnno5.Template(prj, n).Lines().Count + " thiết lập"))); yield break; }
        if (opt == "L")
        {
            yield return c.Text("tên mẫu", "Mẫu " + (names.Count + 1), true);
            // A name that is empty after cleaning cancels without saving. An existing template
            // with the same name is overwritten, because the entry is assigned by key.
            var nm = KtModelVis.Clean(c.R.Text); if (nm.Length == 0) yield break;
            var vs = KtModelVis.View(c.Doc);                                         // giai đoạn + lọc + phương án + nhóm ẩn + V/G + mức chi tiết, nguyên trạng
            // Discipline 0 is stored as an empty string, so applying the template later skips the
            // discipline step.
            vs.Bomon = c.Ed.Discipline > 0 ? DisciplineView.Views[c.Ed.Discipline].Key : "";
            var par = KcCad.Open(c.Ed);                                          // mẫu khung nhìn: cấu hình dự án
            // The same "dcVT:" prefix is used when X removes a template.
            par.S["dcVT:" + nm] = KtAnno5.Ser(vs);
            KcCad.Save(c.Ed, par);
            c.Note("Đã lưu mẫu khung nhìn \"" + nm + "\" (giai đoạn + lọc, phương án đang xem, nhóm ẩn, V/G màu / bề dày, mức chi tiết" + (vs.Bomon.Length > 0 ? ", bộ môn " + DisciplineView.Title(c.Ed.Discipline) : "") + ").");
            yield break;
        }
        // A, K and X all need at least one template, because names[0] is the default offered
        // below.
        if (names.Count == 0) { c.Note("Chưa có mẫu — MAUKN L."); yield break; }
        List<Viewport>? vps = null;
        if (opt == "K")                                                          // khung nhìn Layout
        {
            yield return c.Select("chọn khung nhìn Layout rồi Enter");
            if (c.R.None || c.R.Sel == null) yield break;
            // Only Viewport entities from the selection are kept; anything else selected is
            // ignored.
            vps = c.R.Sel.OfType<Viewport>().ToList();
            if (vps.Count == 0) { c.Note("Không có khung nhìn Layout nào trong tập chọn."); yield break; }
        }
        yield return c.Text("tên mẫu <" + names[0] + ">", names[0], true);
        if (Match(names, c.R.Text) is not { } nm2) { c.Note("Không có mẫu \"" + c.R.Text + "\"."); yield break; }
        if (opt == "X") { var par = KcCad.Open(c.Ed); par.S.Remove("dcVT:" + nm2); KcCad.Save(c.Ed, par); c.Note("Đã xóa mẫu \"" + nm2 + "\"."); yield break; }
        var vs2 = KtAnno5.Template(prj, nm2);
        // bi stays -1 when the template has no discipline or its key is not found, which skips
        // every discipline step below.
        var bi = string.IsNullOrEmpty(vs2.Bomon) ? -1 : DisciplineView.IndexOf(vs2.Bomon);
        if (vps != null)
        {
            // ApplyTo gets null as its base here, whereas the Model branch passes the current
            // model view state.
            KtModelVis.SetViewportView(c.Ed, vps, KtAnno5.ApplyTo(vs2, null), "Mẫu khung nhìn " + nm2);
            if (bi >= 0) DisciplineView.TagViewports(c.Ed, vps, vs2.Bomon);       // mẫu có bộ môn: gắn bộ môn cho các khung nhìn Layout
            c.Note("Áp mẫu \"" + nm2 + "\" cho " + vps.Count + " khung nhìn Layout" + (bi >= 0 ? " (bộ môn " + DisciplineView.Title(bi) + ")" : "") + ".");
        }
        else
        {
            KtModelVis.SetView(c.Ed, KtAnno5.ApplyTo(vs2, KtModelVis.View(c.Doc)), "Mẫu khung nhìn " + nm2);
            if (bi >= 0) DisciplineView.Apply(c.Ed, bi); // mẫu có bộ môn: áp luôn BỘ MÔN
            c.Note("Áp mẫu \"" + nm2 + "\" cho Mô hình" + (bi >= 0 ? " (bộ môn " + DisciplineView.Title(bi) + ")" : "") + ".");
        }
    }

    //=== CHÚ GIẢI (LEGEND) ===
    // Chú giải kiểu tường / cửa; điểm đặt là góc trái trên.
    static IEnumerable<Ask?> LegendCmd(ScriptCtx c)
    {
        yield return c.Key("CHÚ GIẢI [T kiểu tường / C cửa] <T>", "T C", "T");
        // Any answer other than C, including Enter, builds the wall legend.
        var walls = !c.R.Is("C");
        yield return c.Point("điểm đặt (góc trái trên)");
        if (c.R.None) yield break;
        var ents = walls ? KtAnno5.WallLegend(c.Doc, c.R.X, c.R.Y, AnnoH(c.Doc), out var cw)
                         : KtAnno5.DoorLegend(c.Doc, c.R.X, c.R.Y, AnnoH(c.Doc), out cw);
        // A count of zero means nothing was built, so no entities are added.
        if (cw == 0) { c.Note(walls ? "Chưa có tường KT." : "Chưa có cửa KT."); yield break; }
        c.Ed.AddEntities(ents, "Chú giải");
        c.Note("Chú giải " + (walls ? "tường" : "cửa") + ": " + cw + " mục.");
    }

    //=== CHÚ GIẢI THÀNH PHẦN: ký hiệu lấy đúng hình của cửa/block/
    //tường đã chọn; tường được dựng thành dải mẫu dài L. Chỉ là ghi chú, không vào thống kê. ===
    static IEnumerable<Ask?> LegendCompCmd(ScriptCtx c)
    {
        // The validator returns null to accept and a message to reject. Existing legend components
        // are refused first. Anything that has a legend description is then accepted, and walls
        // without one get a hint to assign a type.
        yield return c.Pick("chọn cửa / block thiết bị, đồ đạc / tường làm mẫu chú giải",
            e => KtAnno5.IsLegendComp(e) ? "đã là thành phần chú giải"
               : KtAnno5.LegendDesc(c.Doc, e) != null ? null
               : KtModel.IsWall(e) ? "tường chưa xác định được cấu tạo (gán kiểu bằng DOIKIEUTUONG trước)" : "chọn cửa, block hoặc tường");
        if (c.R.None || c.R.Ent == null) yield break;
        var src = c.R.Ent;
        // For a KT wall the cluster is expanded and its first wall is used; if none is found, the
        // picked entity stays as the source.
        if (KtModel.IsWall(src)) src = KtModel.ExpandIfKt(c.Doc, [src], false).FirstOrDefault(KtModel.IsWall) ?? src; // tường KT — lấy tường trong cụm
        var wall = KtModel.IsWall(src);
        // Defaults are label on, rotation 0 radians and a wall strip 1500 mm long. The angle is
        // kept in radians and shown in degrees.
        var label = true; var ang = 0.0; var len = 1500.0; var made = 0;
        var desc = KtAnno5.LegendDesc(c.Doc, src);
        // The loop places copies until Enter. Key answers change the label, angle or length
        // between placements, and a point places one symbol.
        while (true)
        {
            yield return c.Point("điểm đặt ký hiệu \"" + desc + "\"" + (made > 0 ? " (đã đặt " + made + ")" : "")
                + " [" + (wall ? "L dài mẫu " + F(len) : "A góc " + F(ang * 180 / Math.PI)) + " / N nhãn " + (label ? "bật" : "tắt") + "] <Enter xong>", keys: wall ? "L N" : "A N");
            if (c.R.None) break;
            if (c.R.Is("N")) label = !label;
            else if (c.R.Is("A")) { yield return c.Number("góc xoay (độ)", ang * 180 / Math.PI); if (!c.R.None) ang = c.R.Num * Math.PI / 180; }
            else if (c.R.Is("L")) { yield return c.Number("chiều dài dải mẫu tường (mm)", len); if (!c.R.None && c.R.Num > 0) len = c.R.Num; }
            else
            {
                var ents = KtAnno5.LegendComponent(c.Doc, src, c.R.X, c.R.Y, ang, len, AnnoH(c.Doc), label, out var why);
                // A failed build ends the loop, but symbols already placed stay in the drawing.
                if (ents.Count == 0) { c.Note("Không dựng được ký hiệu chú giải."); break; }
                c.Ed.AddEntities(ents, "Thành phần chú giải");
                made++;
            }
        }
        // The summary is only shown when at least one symbol was placed.
        if (made > 0) c.Note("Đã đặt " + made + " thành phần chú giải \"" + desc + "\" — chỉ là hình chú thích: không vào bảng thống kê / 3D.");
    }

    //=== GHI CHÚ MÃ + BẢNG GHI CHÚ MÃ (KEYNOTE) ===
    static IEnumerable<Ask?> KeynoteCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn cấu kiện cần ghi chú mã");
        if (c.R.None || c.R.Ent == null) yield break;
        var e = c.R.Ent;
        var all = KtAnno5.Keynotes();
        // The element's existing key, if any, is offered as the default answer.
        var def = KtAnno5.KeyOf(c.Doc, e);
        yield return c.Text("mã ghi chú (? = danh sách)" + (def != null ? " <" + def + ">" : ""), def, true);
        var key = (c.R.Text ?? "").Trim();
        // "?" shows the list and asks once more; a second "?" is then looked up as a key and
        // fails.
        if (key == "?")
        {
            c.Report("Bảng ghi chú mã", string.Join("\n", all.Select(q => q.Key + "\t" + q.Text)));
            yield return c.Text("mã ghi chú" + (def != null ? " <" + def + ">" : ""), def, true);
            key = (c.R.Text ?? "").Trim();
        }
        var kn = KtAnno5.FindKey(all, key);
        if (kn == null) { c.Note("Không có mã \"" + key + "\" trong bảng ghi chú (" + KtAnno5.KeynoteFile + " hoặc bảng mẫu)."); yield break; }
        // The element's anchor point is offered as the default label position.
        yield return c.Point("điểm đặt nhãn", KtAnno5.Anchor(e));
        if (c.R.None) yield break;
        var tag = KtAnno5.KeynoteTag(c.Doc, e, kn.Key, c.R.P, AnnoH(c.Doc));
        c.Ed.AddEntities(tag, "Ghi chú mã");
        // The key is written to the element only when it differs from the stored value, so
        // re-tagging with the same key adds no property edit.
        if (Convert.ToString(Kx.Values(e, "LORLEFEN_KEYNOTE").FirstOrDefault(), IC) != kn.Key)     // nhớ mã trên cấu kiện
            c.Ed.EditProps([e], x => Kx.Set(x, "LORLEFEN_KEYNOTE", kn.Key), "Mã ghi chú của cấu kiện");
        c.Note("Ghi chú mã " + kn.Key + ": " + kn.Text);
    }

    static IEnumerable<Ask?> KeynoteTableCmd(ScriptCtx c)
    {
        var used = KtAnno5.UsedKeys(c.Doc); var all = KtAnno5.Keynotes();
        // The table lists only keys already used by keynote tags in the drawing, so with none
        // there is nothing to build.
        if (used.Count == 0) { c.Note("Chưa có nhãn ghi chú mã (GHICHUKN)."); yield break; }
        yield return c.Point("điểm đặt bảng (góc trái trên)");
        if (c.R.None) yield break;
        // Each row holds the key and its text. Keys missing from the keynote list still get a row
        // with a placeholder text.
        var cell = used.Select(k => { var kq = KtAnno5.FindKey(all, k); return new[] { k, kq != null ? kq.Text : "(không có trong bảng mã)" }; }).ToList();
        // Column widths 8 and 40 are relative text widths; the LORLEFEN_KNTABLE marker identifies the
        // block as a keynote table.
        var bl = KtTables.Make(c.Ed, "BẢNG GHI CHÚ MÃ", ["MÃ", "NỘI DUNG"], cell, c.R.X, c.R.Y, AnnoH(c.Doc), [8, 40], "LORLEFEN_KNTABLE");
        c.Ed.AddEntities([bl], "Bảng ghi chú mã");
        c.Note("Bảng ghi chú mã: " + used.Count + " mã.");
    }

    //=== NHÃN CHO CẤU KIỆN: nhãn đọc một trường của cấu kiện và tự cập nhật. ===
    static IEnumerable<Ask?> TagCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn cấu kiện cần nhãn");
        if (c.R.None || c.R.Ent == null) yield break;
        var e = c.R.Ent;
        yield return c.Number("trường [" + string.Join(" / ", KtAnno5.TagFieldNames.Select((n, i) => (i + 1) + " " + n)) + "] <1>", 1);
        // Enter gives field 1; the next line clamps the value into 1..TagFields.Length and then
        // makes it 0-based, so 9 with five fields gives index 4.
        int fi = c.R.None ? 1 : (int)c.R.Num;
        fi = Math.Max(1, Math.Min(KtAnno5.TagFields.Length, fi)) - 1;
        yield return c.Point("điểm đặt nhãn", KtAnno5.Anchor(e));
        if (c.R.None) yield break;
        // The tag reads the chosen field from the element at the picked point.
        var t = KtAnno5.Tag(c.Doc, e, KtAnno5.TagFields[fi], c.R.P, AnnoH(c.Doc));
        c.Ed.AddEntities([t], "Nhãn");
        c.Note("Nhãn " + KtAnno5.TagFieldNames[fi] + ": \"" + t.Value + "\" — tự cập nhật khi cấu kiện đổi / dời.");
    }

    //=== GÓC NHÌN 3D CÓ TÊN: lưu camera khung 3D thành góc nhìn có tên. ===
    static void RegViews3D() =>
    Reg("GOCNHIN3D", "GÓC NHÌN 3D CÓ TÊN", "GOCNHIN3D GN3D NAMEDVIEW3D LUUGOCNHIN", NamedView3dCmd);

    /// <summary>Góc nhìn đang dùng: khung 3D sống (Windows) trước, rồi LastCamera (CAMERA3D/CAMERABAY).</summary>
    static View3DState? CurrentView3D()
    {
        // The live 3D view hook takes priority over the stored camera.
        var v = View3DGetHook?.Invoke();
        if (v != null) return v;
        // LastCamera needs at least six values, which go to LookFrom in order on a fixed 1800×1200
        // camera.
        if (LastCamera is { Length: >= 6 })
        {
            var cm = new Camera3D { W = 1800, H = 1200 };
            cm.LookFrom(LastCamera[0], LastCamera[1], LastCamera[2], LastCamera[3], LastCamera[4], LastCamera[5]);
            return KtViews3D.FromCamera(cm);
        }
        return null;
    }

    static IEnumerable<Ask?> NamedView3dCmd(ScriptCtx c)
    {
        var all = KtViews3D.All(c.Doc);
        yield return c.Key("GÓC NHÌN 3D (" + all.Count + ") [S lưu / R gọi / D xóa / N đổi tên / ? liệt kê]", "S R D N ?", "S");
        // Enter without a key ends the command, even though S is offered as the default.
        if (c.R.None && c.R.Key == null) yield break;
        var act = (c.R.Key ?? "S").ToUpperInvariant();
        if (act == "?") { c.Report("Góc nhìn 3D", all.Count == 0 ? "(chưa có góc nhìn 3D có tên — GOCNHIN3D S để lưu camera khung 3D)"
            : string.Join("\n", all.Select(v => v.Name + " | " + v.Describe()))); yield break; }
        if (act == "S")
        {
            var cur = CurrentView3D();
            if (cur == null) { c.Note("GOCNHIN3D: chưa có khung 3D sống (LIVE3D) hay camera (CAMERA3D) để lưu."); yield break; }
            var def = KtViews3D.NextName(c.Doc);
            yield return c.Text("tên góc nhìn <" + def + ">", def, true);
            // An empty or cancelled answer keeps the suggested next name.
            var nm = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim();
            if (nm.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0) { c.Note("Tên góc nhìn có ký tự không hợp lệ (< > / \\ \" : ; ? * | , = `)."); yield break; }
            var vw = c.Doc.Views.FirstOrDefault(q => string.Equals(q.Name, nm, StringComparison.OrdinalIgnoreCase));
            // A 2D view with the same name, compared case-insensitively, blocks the save. A
            // same-named 3D view is overwritten instead, which Save reports through repl.
            if (vw != null && !KtViews3D.Is3D(vw)) { c.Note("Đã có khung nhìn 2D tên " + nm + " (VIEW) — chọn tên khác."); yield break; }
            cur.Name = nm; cur.FromAcad = false;
            var repl = KtViews3D.Save(c.Ed, cur);
            c.Note((repl ? "Đã lưu đè" : "Đã lưu") + " góc nhìn 3D " + nm + " — " + cur.Describe() + ". Trình duyệt dự án ▸ 3D, hoặc GOCNHIN3D R để gọi lại; PHOICANH G để dựng ảnh.");
            yield break;
        }
        if (all.Count == 0) { c.Note("Chưa có góc nhìn 3D có tên."); yield break; }
        // The last view in the list is the default target for R, D and N.
        var last = all[^1].Name;
        yield return c.Text("tên góc nhìn (" + string.Join(", ", all.Select(v => v.Name)) + ") <" + last + ">", last, true);
        var target = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? last : c.R.Text.Trim();
        if (KtViews3D.Find(c.Doc, target) is not { } v3) { c.Note("Không có góc nhìn 3D " + target + "."); yield break; }
        if (act == "R")
        {
            // LastView3D is updated even when no set hook exists, so the recalled view is kept
            // either way.
            LastView3D = v3;
            c.Note(View3DSetHook != null ? View3DSetHook(v3) : "Góc nhìn 3D " + v3.Name + ": " + v3.Describe() + " (khung 3D sống chỉ có ở bản Windows).");
        }
        else if (act == "D") { KtViews3D.Delete(c.Ed, v3.Name); c.Note("Đã xóa góc nhìn 3D " + v3.Name + "."); }
        else if (act == "N")
        {
            yield return c.Text("tên mới", null);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            var nm = c.R.Text.Trim();
            // A false result from Rename is reported as a possible duplicate name.
            c.Note(KtViews3D.Rename(c.Ed, v3.Name, nm) ? "Đã đổi tên góc nhìn 3D " + v3.Name + " → " + nm + "." : "Không đổi tên được (trùng tên " + nm + "?).");
        }
    }

    /// <summary>Camera phối cảnh từ góc nhìn 3D; named = false thì bỏ tên camera.</summary>
    internal static KtRender3D.RenderCam? PerspCamOf(View3DState? s, bool named = false)
    {
        if (s == null) return null;
        var cm = KtViews3D.RenderCamOf(s);
        // The render camera's name is cleared unless named is true.
        if (!named) cm.Name = null;
        return cm;
    }
}
