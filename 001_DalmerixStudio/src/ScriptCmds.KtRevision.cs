/*
 * Interactive script commands for an architectural drawing editor, each written as an iterator
 * that yields an Ask prompt and reads the answer from c.R once it resumes. The commands cover
 * several jobs: selecting entities listed by handle in a quantity table, storing plaster face
 * settings on a wall's source entity, keeping the revision list, tagging cloud polylines with a
 * revision, and building custom schedules. Revision commands load the list through KtRevisions,
 * edit it in memory, save it, and then call UpdateSheets to re-stamp the sheet revision tables.
 * c.R holds only the latest answer, so any value needed later is copied out before the next yield.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // =================== Kiến Trúc — khối lượng trát KLT ===================

    /// <summary>Selects the entity whose handle the quantity table lists; a plaster source
    /// selects the surfaces it hosts instead.</summary>
    private static IEnumerable<Ask> KtQtyFind(ScriptCtx c)
    {
        yield return c.Text("nhập HANDLE trong bảng khối lượng", null, false);
        // A cancelled or blank answer ends the command without any message.
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        Entity start=null;
        // The text is parsed as a hexadecimal handle, so "1A3" becomes 419. A non-hex answer, or a
        // handle with no object behind it, leaves start null.
        if(ulong.TryParse(c.R.Text.Trim(), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h)
          && c.Doc.TryGetCadObject<ACadSharp.CadObject>(h, out var ob)) start=ob as Entity;
        // An entity whose Document is null is treated as no longer present in the drawing.
        if(start==null || start.Document==null) { c.Note("Đối tượng không còn tồn tại."); yield break; }
        // An entity marked KT_SOURCE is replaced by every Region or LwPolyline whose KT_HOSTW
        // handle points back to it, and this list can be empty.
        var targets=!Kx.Has(start,"KT_SOURCE") ? new List<Entity> { start }
            : c.Doc.Entities.Where(x=>(x is Region || x is LwPolyline) && Kx.Handle(x,"KT_HOSTW")==start.Handle).ToList();
        c.SetSelection(targets);
        c.Note("Đã chọn cấu kiện tương ứng.");
    }

    /// <summary>
    /// Asks for the wall kind, picks a wall core and resolves its source entity, then orders the
    /// outline's face groups by distance from the pick point. It asks plaster settings per side and
    /// writes the whole face list onto the source in one edit.
    /// </summary>
    private static IEnumerable<Ask> KtQtyPlaster(ScriptCtx c)
    {
        if (!QtyUnitsOk(c)) yield break;

        yield return c.Key("loại tường [T = trong / N = ngoài / B = bỏ]", "T N B", "T");
        // Any answer other than N or B, including Enter on the default T, gives "Trong".
        string kind = c.R.Is("N") ? "Ngoai" : c.R.Is("B") ? "Bo" : "Trong";
        c.Note(kind == "Trong" ? "Tường trong: cả hai mặt đều trát TRONG NHÀ."
             : kind == "Ngoai" ? "Tường ngoài: bấm sát cạnh MẶT TRONG NHÀ để phân biệt hai phía."
             : "Bỏ cấu hình trát của tường.");

        // The validator returns null to accept a pick, or the message to show when it refuses one.
        yield return c.Pick("chọn tường (Enter để hủy)", e => KtQty.WallP(e)
            ? null : "Chọn biên lõi tường KT, không chọn hatch / lớp vữa.");
        if (c.R.None || c.R.Ent == null) yield break;
        // The pick coordinates are kept because they later decide which face group is the inner
        // side.
        var picked = c.R.Ent; double px = c.R.X; double py = c.R.Y;
        var kctx = new KtQty.Ctx(c.Doc);
        Entity src;
        // Source may throw KtQty.Fail, and its message is shown. The lock test covers both the
        // picked entity and its source.
        try { src = KtQty.Source(kctx, picked); } catch (KtQty.Fail ex) { c.Note(ex.Message); yield break; }
        if(KtQty.Locked(picked) || KtQty.Locked(src)) { c.Note("Layer tường bị khóa."); yield break; }
        if (kind == "Bo")
        {
            // Passing null faces to PutFaces clears the stored configuration.
            c.Ed.EditProps([src], e => KtQty.PutFaces(e, null), "Bỏ trát");
            c.Note("Đã gán trát. Dùng KLT hoặc CNKL để tính lại bảng.");
            yield break;
        }
        var meta = KtQty.Meta(src);
        // meta must pass the "W" check before meta[5] is read with invariant culture and passed to
        // FaceGroups.
        if (!KtQty.ValidMeta(meta, "W")) { c.Note("Gán chiều cao / dày tường bằng GCAO trước."); yield break; }
        List<List<double[]>> groups;
        try { groups = KtQty.FaceGroups(KtQty.LoopsOf(KtQty.RegionOf(KtEdit.Loops(src))), Convert.ToDouble(meta[5], CultureInfo.InvariantCulture)); }
        catch (KtQty.Fail ex) { c.Note(ex.Message); yield break; }
        // Both groups are measured from the pick point and swapped when groups[1] is nearer, so
        // groups[0] is always the inner side. For example, d0=40 and d1=12 reverses the list.
        double d0 = KtQty.Nearest(px, py, groups[0]), d1 = KtQty.Nearest(px, py, groups[1]);
        if (d1 < d0) groups.Reverse();
        // Only outer walls need a clear side. A gap under 0.1 between the two distances, such as
        // 50.03 against 50.08, is rejected. d0 and d1 are not swapped, but the absolute difference
        // does not depend on order.
        if (kind == "Ngoai" && Math.Abs(d0 - d1) < 0.1)
        { c.Note("Điểm chọn giữa hai mặt. Chọn lại sát cạnh phía TRONG nhà."); yield break; }
        c.Note("Mặt tô màu xanh lá là phía TRONG. Gán lại sẽ thay thế cấu hình trát cũ.");

        // The inner face's segments preview every numeric answer.
        var inner = groups[0].Select(s => Seg.Line(s[0], s[1], s[2], s[3])).ToList();
        var cfg = new List<object[]>();
        // A "Trong" wall asks one set of answers. A "Ngoai" wall asks two sets, inside first and
        // then outside, so cfg[0] is inside and the last entry is outside.
        foreach (string label in kind == "Ngoai" ? new[] { "TRONG NHA", "NGOAI NHA" }
                                                 : new[] { "TRONG NHA" })
        {
            var ask = c.Number("TRÁT " + label + " — cao độ bắt đầu trát từ chân tường mm", 0);
            ask.Rubber = (x, y) => inner;
            yield return ask;
            // A cancelled or negative answer becomes 0. A height of 0 means up to the top of the
            // wall. Thickness must be above 0, otherwise it falls back to 15.
            double bse = !c.R.None && c.R.Num >= 0 ? c.R.Num : 0;
            ask = c.Number("TRÁT " + label + " — chiều cao trát mm (0 = đến đỉnh tường)", 0);
            ask.Rubber = (x, y) => inner;
            yield return ask;
            double hh = !c.R.None && c.R.Num >= 0 ? c.R.Num : 0;
            ask = c.Number("TRÁT " + label + " — chiều dày vữa trát mm", 15);
            ask.Rubber = (x, y) => inner;
            yield return ask;
            double th = !c.R.None && c.R.Num > 0 ? c.R.Num : 15;
            yield return c.Text("TRÁT " + label + " — vật liệu / mác vữa", "VUA XM", false);
            string mat = c.R.None || string.IsNullOrEmpty(c.R.Text) ? "VUA XM" : c.R.Text;
            // Material text is cut to its first 80 characters.
            if (mat.Length > 80) mat = mat[..80];
            // The slot order is material, height, base, thickness, and the casts below read the
            // slots back by this index.
            cfg.Add(new object[] { mat, hh, bse, th });
        }
        var faces = new List<KtQty.Face>();
        for (int gi = 0; gi < groups.Count; gi++)
        {
            string gk = kind == "Trong" || gi == 0 ? "I" : "O";
            var g = cfg[gk == "I" ? 0 : cfg.Count - 1];
            foreach (var s in groups[gi])
                faces.Add(new KtQty.Face { Ax = s[0], Ay = s[1], Bx = s[2], By = s[3],
                    Kind = gk, Material = (string)g[0], Height = (double)g[1], Base = (double)g[2], Thick = (double)g[3] });
        }
        // The 32-edge limit is checked only after all questions are answered, so every answer is
        // dropped when the limit is exceeded.
        if (faces.Count > 32) { c.Note("Tối đa 32 cạnh mặt trát trên một nguồn; tách tường trước."); yield break; }
        c.Ed.EditProps([src], e => KtQty.PutFaces(e, faces), "Gán trát");
        c.Note("Đã gán trát. Dùng KLT hoặc CNKL để tính lại bảng.");
    }

    // =================== KT revisions ===================
    private static void RegKtRevision()
    {
        Reg("SUADOI","QUẢN LÝ SỬA ĐỔI (LẦN SỬA)","SUADOI REVISIONS LANSUA",KtRevListCmd);
        Reg("MAYSD","ĐÁM MÂY SỬA ĐỔI GẮN LẦN SỬA","MAYSD REVCLOUDTAG",KtRevCloudCmd);
        Reg("GANSD","GÁN LẦN SỬA CHO ĐÁM MÂY","GANSD",KtRevAssignCmd);
        Reg("CNSD","CẬP NHẬT BẢNG SỬA ĐỔI TRÊN TỜ","CNSD",KtRevUpdateCmd);
    }
    // One schedule line per revision: number, date, content, issuer, recipient, the issued
    // flag and the visibility.
    private static string RevLine(Rev r)=>r.No + " | " + r.Date + " | " + r.Desc + (r.By!="" ? " | " + r.By : "") + (r.To!="" ? " → " + r.To : "") + (r.Issued ? " | đã phát hành" : "") + (r.Show>0 ? " | " + KtRevisions.ShowNames[r.Show].ToLowerInvariant() : "");

    /// <summary>Quản lý sửa đổi — the revision list. With a dialog hook the list is edited there;
    /// otherwise T adds (number defaults to the next free one), S edits a row, X deletes (issued
    /// rows refuse — unmark them first), P toggles the issued flag, H sets visibility, N numbers
    /// per project or per sheet; a blank answer ends the loop. One re-stamp runs at the end when
    /// anything changed.</summary>
    private static IEnumerable<Ask> KtRevListCmd(ScriptCtx c)
    {
        // The dialog receives clones, so a null return leaves the stored list untouched.
        // RevPerSheetResult is reset first so that a value from an earlier run is not applied.
        if(RevDialogHook!=null) {
            RevPerSheetResult=null;
            var updated=RevDialogHook(c.Ed,KtRevisions.Load(c.Doc).Select(r=>r.Clone()).ToList());
            if(updated==null) yield break;
            KtRevisions.Save(c.Ed,updated);
            // Numbering mode is written only when the dialog set a value that differs from the
            // stored one. Sheets are re-stamped after every dialog save.
            if(RevPerSheetResult.HasValue && RevPerSheetResult.Value!=KtRevisions.PerSheet(c.Doc)) KtRevisions.SetPerSheet(c.Ed,RevPerSheetResult.Value);
            int refreshed=KtRevisions.UpdateSheets(c.Ed);
            c.Note("Đã lưu " + updated.Count + " lần sửa" + (refreshed>0 ? "; bảng sửa đổi trên " + refreshed + " tờ" : "") + ". MAYSD để vẽ đám mây gắn lần sửa.");
            yield break;
        }
        var list = KtRevisions.Load(c.Doc);
        bool changed = false;
        while (true)
        {
            yield return c.Key("LẦN SỬA (" + list.Count + ") [T thêm / S sửa / X xóa / P phát hành / H hiện / N đánh số / ? liệt kê] (Enter = xong)", "T S X P H N ?");
            if (c.R.None && c.R.Key == null) break;                     // Enter with no keystroke = done
            // The key is copied now because the revision-number question below overwrites c.R
            // before X, P or H is tested.
            var key = (c.R.Key ?? "").ToUpperInvariant();
            // Lists every revision with RevLine and shows the numbering mode, without changing
            // anything.
            if (c.R.Is("?"))
            { c.Report("Lần sửa", (list.Count == 0 ? "(chưa có lần sửa)" : string.Join("\n", list.Select(RevLine)))
                + "\nĐánh số: " + (KtRevisions.PerSheet(c.Doc) ? "theo từng tờ" : "theo dự án")); continue; }
            if (c.R.Is("N"))
            {
                bool ps = KtRevisions.PerSheet(c.Doc);
                yield return c.Key("đánh số lần sửa [D theo dự án / T theo từng tờ] <" + (ps ? "T" : "D") + ">", "D T", ps ? "T" : "D");
                bool nps = c.R.Is("T");
                // A change of mode counts as a change, so the final save and re-stamp also run.
                if (nps != ps) { KtRevisions.SetPerSheet(c.Ed, nps); changed = true; }
                c.Note("Đánh số lần sửa: " + (nps ? "theo từng tờ (1, 2… các lần có trên tờ)" : "theo dự án") + ".");
                continue;
            }
            if (c.R.Is("T"))
            {
                // A new revision defaults to the number from NextNo and today's date in dd/MM/yyyy
                // format. Enter keeps either default.
                var n = new Rev { No = KtRevisions.NextNo(list), Date = DateTime.Now.ToString("dd/MM/yyyy") };
                yield return c.Text("số lần sửa <" + n.No + ">", n.No, true);
                if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) n.No = c.R.Text.Trim();
                // A duplicate number is reported and nothing is added.
                if (list.Any(q => q.No == n.No)) { c.Note("Đã có lần sửa " + n.No + "."); continue; }
                yield return c.Text("ngày <" + n.Date + ">", n.Date, true);
                if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) n.Date = c.R.Text.Trim();
                yield return c.Text("nội dung sửa đổi", "", true);
                // A blank answer stores an empty string, while a cancelled answer leaves the
                // property at the value Rev gives it.
                if (!c.R.None) n.Desc = (c.R.Text ?? "").Trim();
                yield return c.Text("phát hành bởi (Enter = bỏ trống)", "", true);
                if (!c.R.None) n.By = (c.R.Text ?? "").Trim();
                yield return c.Text("gửi cho (Enter = bỏ trống)", "", true);
                if (!c.R.None) n.To = (c.R.Text ?? "").Trim();
                list.Add(n); changed = true;
                c.Note("Thêm lần sửa " + RevLine(n));
                continue;
            }

            // S, X, P and H all reach this point. The number defaults to the last revision in list
            // order, so with revisions 1, 2, 3 Enter selects "3". An unknown number is reported
            // and the loop goes on.
            yield return c.Text("số lần sửa", list.Count > 0 ? list[^1].No : "", true);
            string no = c.R.None ? (list.Count > 0 ? list[^1].No : "") : (c.R.Text ?? "").Trim();
            var cur = list.FirstOrDefault(q => q.No == no);
            if (cur == null) { c.Note("Không có lần sửa " + no + "."); continue; }

            if (key == "X")
            {
                // Issued revisions cannot be deleted. Deleting one leaves the clouds tagged with
                // it in place.
                if (cur.Issued) { c.Note("Lần sửa " + no + " đã phát hành — không xóa được (bỏ đánh dấu phát hành trước)."); continue; }
                list.Remove(cur); changed = true;
                c.Note("Đã xóa lần sửa " + no + " (đám mây gắn lần này giữ nguyên, không còn trong bảng).");
            }
            else if (key == "P")
            {
                cur.Issued = !cur.Issued; changed = true;
                c.Note("Lần sửa " + no + ": " + (cur.Issued ? "đã phát hành" : "bỏ đánh dấu phát hành"));
            }
            else if (key == "H")
            {
                // Show indexes into "MKA", so 0 is M, 1 is K and 2 is A. The answer is mapped back
                // to the same index.
                string def = "MKA".Substring(cur.Show, 1);
                yield return c.Key("lần " + no + " hiện [M mây + ký hiệu / K chỉ ký hiệu / A ẩn] <" + def + ">", "M K A", def);
                cur.Show = c.R.Is("K") ? 1 : c.R.Is("A") ? 2 : 0; changed = true;
                c.Note("Lần sửa " + no + ": " + KtRevisions.ShowNames[cur.Show].ToLowerInvariant() + ".");
            }
            else if (cur.Issued) { c.Note("Lần sửa " + no + " đã phát hành — khóa sửa."); }
            else
            {
                yield return c.Text("ngày <" + cur.Date + ">", cur.Date, true);
                if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) cur.Date = c.R.Text.Trim();
                yield return c.Text("nội dung <" + cur.Desc + ">", cur.Desc, true);
                if (!c.R.None && c.R.Text != null) cur.Desc = c.R.Text.Trim();
                // The edit counts as a change even when both answers keep their old values.
                changed = true;
            }
        }
        // Saving and a single re-stamp happen only when something changed. Leaving without changes
        // writes nothing.
        if (!changed) yield break;
        KtRevisions.Save(c.Ed, list);
        int n2 = KtRevisions.UpdateSheets(c.Ed);
        c.Note("Đã lưu " + list.Count + " lần sửa" + (n2 > 0 ? "; bảng sửa đổi trên " + n2 + " tờ" : "") + ".");
    }

    /// <summary>Shared question chain for the cloud commands: ensures at least one revision
    /// exists (auto-creating revision 1), offers the list and defaults to the newest un-issued
    /// one. On success <paramref name="got"/> receives the chosen revision's number; on an
    /// unknown number <paramref name="got"/> receives null.</summary>
    private static IEnumerable<Ask> AskRev(ScriptCtx c, Action<string> got)
    {
        // An empty list gets revision 1, saved before any question is asked, so it stays even if
        // the user cancels later.
        var list = KtRevisions.Load(c.Doc);
        if (list.Count == 0)
        {
            var r1 = new Rev { No = "1", Date = DateTime.Now.ToString("dd/MM/yyyy"), Desc = "Sửa đổi lần 1" };
            list.Add(r1); KtRevisions.Save(c.Ed, list);
            c.Note("Chưa có lần sửa — đã tạo lần 1 (" + r1.Date + "). SUADOI để sửa nội dung.");
        }
        // The default is the newest revision in list order that is not issued, or the last one
        // when all are issued. For the list 1*, 2, 3* the default is "2".
        string def = (list.LastOrDefault(q => !q.Issued) ?? list[^1]).No;
        // Issued revisions are marked with * in the prompt.
        yield return c.Text("gắn lần sửa số (" + string.Join(", ", list.Select(q => q.No + (q.Issued ? "*" : ""))) + ") <" + def + ">", def, true);
        string no = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim();
        // got(null) is called explicitly so the caller can tell a failed choice apart and stop.
        if (!list.Any(q => q.No == no)) { c.Note("Không có lần sửa " + no + " — SUADOI để thêm."); got(null); yield break; }
        got(no);
    }

    /// <summary>Vẽ đám mây — asks for the revision (auto-creates revision 1 when the list is
    /// empty), draws the cloud, then tags every newly drawn polyline with that revision.</summary>
    private static IEnumerable<Ask> KtRevCloudCmd(ScriptCtx c)
    {
        string no = null;
        // Questions from AskRev are passed on unchanged, and the callback stores the chosen number
        // in no.
        foreach (var a in AskRev(c, s => no = s)) yield return a;
        if (no == null) yield break;
        // Handles in the document and the current space are recorded before drawing, so any
        // LwPolyline with a handle outside this set counts as newly drawn.
        var before = new HashSet<ulong>(c.Doc.Entities.Select(e => e.Handle));
        if (c.Ed.Space != null) before.UnionWith(c.Ed.Space.Entities.Select(e => e.Handle));
        foreach (var a in RevCloud(c)) yield return a;
        var drawn = c.Doc.Entities.OfType<LwPolyline>().Where(p => !before.Contains(p.Handle))
            .Cast<Entity>().ToList();
        // A current space other than model space is scanned separately, and Distinct below removes
        // any entity found twice.
        if (c.Ed.Space != null && c.Ed.Space != c.Doc.ModelSpace)
            drawn.AddRange(c.Ed.Space.Entities.OfType<LwPolyline>().Where(p => !before.Contains(p.Handle)));
        // When nothing was drawn, no tags are written and no re-stamp runs.
        if (drawn.Count == 0) yield break;
        foreach (var e in drawn.Distinct())
            KtRevisions.Tag(c.Ed, e, no);
        int n = KtRevisions.UpdateSheets(c.Ed);
        c.Note("Đã gắn lần sửa " + no + " cho " + drawn.Distinct().Count() + " đám mây" + (n > 0 ? "; bảng sửa đổi trên " + n + " tờ" : "") + ".");
    }

    /// <summary>Gán lần sửa — pick one or more existing untagged cloud polylines, then tag them at
    /// once with one revision. Same question chain as MAYSD.</summary>
    private static IEnumerable<Ask> KtRevAssignCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đám mây sửa đổi (đa tuyến) rồi Enter");
        // A polyline qualifies when it has no LORLEFEN_REVTAG and either IsCloud accepts it or it
        // has at least 3 vertices with every bulge above 0.2 in magnitude. Bulges of 0.5, -0.3 and
        // 0.25 qualify, but any straight segment with bulge 0 rejects the polyline.
        var sel = (c.R.Sel ?? []).Where(e => e is LwPolyline p && !Kx.Has(e, "LORLEFEN_REVTAG")
            && (KtRevisions.IsCloud(e) || (p.Vertices.Count >= 3 && p.Vertices.All(v => Math.Abs(v.Bulge) > 0.2)))).ToList();
        // The selection is filtered before AskRev runs, so an empty result never auto-creates
        // revision 1.
        if (sel.Count == 0) { c.Note("Không có đám mây (đa tuyến toàn cung) nào trong tập chọn."); yield break; }
        string no = null;
        foreach (var a in AskRev(c, s => no = s)) yield return a;
        if (no == null) yield break;
        foreach (var e in sel) KtRevisions.Tag(c.Ed, e, no);
        int n = KtRevisions.UpdateSheets(c.Ed);
        c.Note("Đã gắn lần sửa " + no + " cho " + sel.Count + " đám mây" + (n > 0 ? "; bảng sửa đổi trên " + n + " tờ" : "") + ".");
    }

    private static IEnumerable<Ask> KtRevUpdateCmd(ScriptCtx c)
    {
        // Re-stamps the sheets without asking anything. yield break keeps the method an iterator.
        int n = KtRevisions.UpdateSheets(c.Ed);
        c.Note(n > 0 ? "Bảng sửa đổi trên " + n + " tờ đã cập nhật." : "Không tờ nào có lần sửa (đám mây gắn lần sửa nằm trong khung nhìn của tờ, hoặc trên giấy).");
        yield break;
    }
    // =================== KT schedules & focused editing ===================
    private static void RegKtSched()
    {
        Reg("LBTK","LẬP BẢNG THỐNG KÊ TÙY BIẾN","LBTK SCHEDULE",KtSchedCmd);
        Reg("SUABTK","SỬA BẢNG THỐNG KÊ","SUABTK",KtSchedEditCmd);
        Reg("XUATBTK","XUẤT BẢNG THỐNG KÊ RA CSV","XUATBTK",KtSchedExportCmd);
    }

    /// <summary>Parses a partial v1 definition against its category.</summary>
    private static SchedDef SchedParse(SchedDef bas, string s)
    {
        // The partial text is wrapped as a full definition of the base category. For category X,
        // "f=MA,SL" becomes "v1|cat=X|f=MA,SL". A failed decode returns null.
        var added = SchedDef.Decode("v1|cat=" + bas.Cat + "|" + s.Trim().TrimStart('|')); if (added == null) return null;
        var r=bas.Clone();
        // Only the parts whose keys appear in the text replace the matching parts of the cloned
        // base. All other parts keep the base values.
        if(s.Contains("f=")) r.Fields=added.Fields; if(s.Contains("flt=")) r.Filters=added.Filters; if(s.Contains("sort=")) r.Sorts=added.Sorts;
        if(s.Contains("grp=")) r.Group=added.Group; if(s.Contains("sub=")) r.Sub=added.Sub; if(s.Contains("tot=")) r.Total=added.Total; if(s.Contains("stt=")) r.Stt=added.Stt;
        if(s.Contains("title=")) r.Title=added.Title; if(s.Contains("calc=")) r.Calcs=added.Calcs; if(s.Contains("lk=")) r.Links=added.Links; if(s.Contains("fmt=")) r.Fmts=added.Fmts;
        return r;
    }

    private static string SchedFieldList(string cat)
    {
        // Lists every field of the category as key = label, followed by the help text for the fmt
        // column syntax.
        var fields=KtSchedDef.CatOf(cat).Fields;
        return string.Join(" · ",fields.Select(f=>f.Key+" = "+f.Label)) + " — định dạng cột fmt=KHÓA~tên cột~căn (L trái / C giữa / R phải)~số lẻ (−1 = theo trường)~đơn vị (mm cm m · mm2 cm2 m2 · cm3 dm3 m3)~ký hiệu trong ô 0/1~ẩn 0/1~cộng tổng −1/0/1; nhiều cột cách nhau bằng dấu ;";
    }

    /// <summary>LBTK — schedule builder: category → definition → placement. With the dialog
    /// enabled the definition comes from the dialog instead of the questions.</summary>
    private static IEnumerable<Ask> KtSchedCmd(ScriptCtx c)
    {
        SchedDef def;
        if (KtSchedDef.UseDialog)
        {
            // The remembered category index "cat" is clamped into the range of SchedCatCodes
            // before the default definition is built.
            def = KtSchedDef.DialogHook(c.Ed, KtSchedDef.Default(SchedCatCodes[Math.Max(0, Math.Min(SchedCatCodes.Length - 1, (int)c.Mem("cat", 0))) ]));
            if (def == null) yield break;
        }
        else
        {
            int li = Math.Max(0, Math.Min(SchedCatCodes.Length - 1, (int)c.Mem("cat", 0)));
            yield return c.Key("BẢNG THỐNG KÊ: loại cấu kiện [C cửa / T tường / P phòng / D đồ đạc / O cột / L lỗ mở / V vật liệu tường theo lớp]", "C T P D O L V", SchedCatKeys[li]);
            if (c.R.None && c.R.Key == null) yield break;
            // A key not found in SchedCatKeys gives index -1, which Max turns into 0.
            int k = Math.Max(0, Array.IndexOf(SchedCatKeys, (c.R.Key ?? SchedCatKeys[li]).ToUpperInvariant()));
            def = KtSchedDef.Default(SchedCatCodes[k]);
            // The loop repeats until Enter keeps the current definition or a text parses. "?"
            // shows the field list and asks again.
            while (true)
            {
                yield return c.Text("định nghĩa (Enter = mặc định; ? = danh sách trường) — vd. f=MA,RONG,SL,C1|flt=RONG~>=~800|sort=MA-|grp=1|tot=1|calc=C1~Diện tích hao hụt~DTICH*1.05~2~1|fmt=RONG~Rộng~R~2~m~1~0~-1", "", true);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) break;
                if (c.R.Text.Trim() == "?") { c.Note(SchedFieldList(def.Cat)); continue; }
                var parsed = SchedParse(def, c.R.Text);
                if (parsed != null) { def = parsed; break; }
                else c.Note("Định nghĩa không đọc được");
            }
        }
        // The chosen category is remembered as the default for the next run.
        c.SetMem("cat", Math.Max(0, Array.IndexOf(SchedCatCodes, def.Cat)));
        // Text height is 2.5 times the drawing scale, so a scale of 100 gives 250.
        double th = 2.5 * KtDims.Scale(c.Doc);
        // The cells are computed here only to give the row count shown in the prompt and the final
        // note.
        var cells = KtSchedDef.Cells(c.Doc, def, out _, out _);
        yield return c.Point("điểm đặt góc trên trái của bảng \"" + (string.IsNullOrWhiteSpace(def.Title) ? KtSchedDef.CatOf(def.Cat).DefTitle : def.Title) + "\" (" + cells.Count + " dòng)");
        if (c.R.None) yield break;
        var e = KtSchedDef.Make(c.Ed, def, c.R.X, c.R.Y, th);
        c.Ed.AddEntities(new List<Entity> { e }, "Bảng thống kê");
        string cnote = KtSchedDef.Describe(def, out string cols, out string flt, out _);
        c.Note("Đã lập bảng thống kê " + cnote.ToLowerInvariant() + ": " + cells.Count + " dòng; cột " + cols + "; lọc " + flt + ". Bảng tự cập nhật theo mô hình — sửa định nghĩa: SUABTK hoặc bảng Thuộc tính.");
    }

    /// <summary>Takes a schedule from the current selection, otherwise asks to pick one.</summary>
    private static IEnumerable<Ask> PickSchedule(ScriptCtx c, Action<Insert> got)
    {
        // A schedule already in the selection is used without asking. After a pick that is not a
        // schedule, got is never called.
        if (c.Ed.Selection.FirstOrDefault(KtSchedDef.IsSchedule) is Insert pre) { got(pre); yield break; }
        yield return c.Pick("chọn bảng thống kê tùy biến (lập bằng LBTK)", e => KtSchedDef.IsSchedule(e) ? null : "Không phải bảng lập bằng LBTK");
        if (c.R.Ent is Insert p && KtSchedDef.IsSchedule(p)) got(p);
    }
}
