/*
 * Keyboard-driven script commands that store plan view-range settings in UiMem, add a new storey
 * level at a picked or typed elevation, detach and re-attach dimension associations, and inspect
 * or edit discipline classification of layers. Each command is an iterator of Ask prompts: after
 * each yield the answer is read from c.R, and a None answer ends the command. Dimension
 * association changes go through CadEditor.RunFn with a do and an undo delegate, and they keep the
 * ACAD_DIMASSOC XDictionary entry and the editor's DimLinks registry in step. The discipline
 * commands use a dialog hook when one is set and fall back to command-line versions otherwise.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;
using TorvoLia;
namespace Dalmerix.Studio;

/// <summary>Lệnh theo kịch bản — tương tác bàn phím ([ScriptCtx]) thay vì cửa sổ.</summary>
public static partial class ScriptCmds
{
    // ===== Khoảng nhìn — mặt phẳng hiện tại cắt thế nào =====
    static IEnumerable<Ask> DatumViewRange(ScriptCtx c)
    {
        // Values are parsed with the invariant culture, so a stored "1200.5" reads the same in any
        // locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var ns = System.Globalization.NumberStyles.Float;
        // A missing, unparsable or negative stored value falls back to the defaults of 1200 mm for
        // the plan cut and 2300 mm for the ceiling cut.
        double cur = double.TryParse(UiMem.Get("mb_cat"), ns, inv, out var cc) && cc >= 0 ? cc : 1200;
        double curTr = double.TryParse(UiMem.Get("mb_cattran"), ns, inv, out var ct) && ct >= 0 ? ct : 2300;
        // Any stored value except "0" counts as on, so a key that was never set reads as on.
        bool d3 = UiMem.Get("mb_3d") != "0";
        bool b2 = UiMem.Get("mb_2d") != "0";
        // The number default is the current cut height, and the keyword list accepts both full
        // words and single letters, for example TRAN or R.
        yield return c.Number("khoảng nhìn — mặt phẳng cắt cao hơn sàn tầng (mm, 0 = cả tầng; trên mặt bằng 2D "
                              + (b2 ? "bật" : "tắt") + ", khung 3D " + (d3 ? "bật" : "tắt") + ", trần " + Dwg.FmtElev(curTr / 1000.0) + ") "
                              + "hoặc [Bat/Tat khung 3D/tRan/Mat bang 2D]", cur, null, false, false, "BAT TAT TRAN MATBANG B T R M");
        // An empty or cancelled answer returns here, so nothing is stored and PlanChangedHook is
        // not scheduled.
        if (c.R.None) yield break;
        switch (c.R.Key)
        {
            case "TRAN": case "R":
                yield return c.Number("mặt cắt của MẶT BẰNG TRẦN cao hơn sàn tầng (mm; mặc định 2300)", curTr);
                if (c.R.None) yield break;
                {
                    double tr = c.R.Num;
                    // An out-of-range value leaves the stored setting unchanged and returns before
                    // the hook is scheduled.
                    if (tr < 0 || tr > 20000) { c.Note("KHOANGNHIN: mặt phẳng cắt 0…20000 mm."); yield break; }
                    // The "0.###" format keeps at most three decimals, for example 2300.25 is
                    // stored as "2300.25" and 2300.0004 as "2300".
                    UiMem.Set("mb_cattran", tr.ToString("0.###", inv));
                    c.Note("Mặt bằng trần: cắt ở " + Dwg.FmtElev(tr / 1000.0) + " so với sàn tầng — khối cả dưới mặt cắt vẽ mờ, khung 3D nhìn từ mặt cắt lên.");
                }
                break;
            case "MATBANG": case "M":
                // The toggle flips the value read at the start of the command, so each run
                // alternates between on and off.
                b2 = !b2;
                UiMem.Set("mb_2d", b2 ? "1" : "0");
                c.Note("Khoảng nhìn trên mặt bằng 2D: " + (b2
                    ? "BẬT (trên mặt cắt nét đứt, trần / đèn ẩn, dưới sàn mờ)" : "TẮT") + ".");
                break;
            default:
            {
                // Any keyword other than TRAN/R/MATBANG/M lands here. Only its first letter
                // matters, so BAT or B turns the 3D frame on and TAT or T turns it off. A null Key
                // means a number was typed.
                if (c.R.Key != null)
                {
                    d3 = c.R.Key.StartsWith("B");
                    UiMem.Set("mb_3d", d3 ? "1" : "0");
                    c.Note("Khung 3D theo mặt bằng đang mở: " + (d3 ? "BẬT" : "TẮT") + ".");
                }
                else
                {
                    // A height of 0 means the whole storey. The note explains that in this case
                    // the 2D plan does not apply the cut.
                    double h = c.R.Num;
                    if (h < 0 || h > 20000) { c.Note("KHOANGNHIN: mặt phẳng cắt 0…20000 mm."); yield break; }
                    UiMem.Set("mb_cat", h.ToString("0.###", inv));
                    c.Note("Khoảng nhìn: cắt ở " + (h > 0
                        ? Dwg.FmtElev(h / 1000.0) + " so với sàn tầng — trên mặt bằng 2D và khung 3D sống"
                        : "cả tầng (khung 3D tới dưới sàn tầng trên; mặt bằng 2D không áp)") + ".");
                }
                break;
            }
        }
        // This line is reached only after one of the settings has been stored, because every path
        // that rejects input returns earlier.
        if (PlanChangedHook != null) c.Later(PlanChangedHook);
    }

    /// <summary>CAODO ▸ Thêm — bấm trên mặt cắt / đứng (hoặc gõ G) tại cao độ tầng mới; tên gợi ý "Tầng N".</summary>
    static IEnumerable<Ask> DatumAddLevel(ScriptCtx c, TorvoLia.Project prj)
    {
        yield return c.Point("bấm trên mặt cắt / mặt đứng tại cao độ tầng mới hoặc [G gõ cao độ]", null, "G");
        string? view = null;
        double z;
        // The typed elevation is in metres and is kept in millimetres, for example 3.3 becomes
        // 3300.
        if (c.R.Is("G"))
        {
            yield return c.Number("cao độ sàn tầng mới (m)");
            if (c.R.None) yield break;
            z = c.R.Num * 1000.0;
        }
        else
        {
            if (c.R.None) yield break;
            // ElevAt returns NaN when the point lies on no section or elevation view, and it also
            // reports that view's name.
            z = KtDatum.ElevAt(c.Doc, c.R.X, c.R.Y, out view);
            if (double.IsNaN(z)) { c.Note("Điểm không nằm trên mặt cắt / mặt đứng nào (MCAT / MDUNG) — chạy lại, gõ G để nhập cao độ."); yield break; }
            // The height is rounded to 10 mm with Math.Round's default round-half-to-even: 3304.6
            // → 330.46 → 330 → 3300, and 3315 → 331.5 → 332 → 3320.
            z = Math.Round(z / 10) * 10;
        }
        var sts = Storeys.Get(prj);
        // gợi ý tên: Tầng N chưa dùng
        string? def = null;
        // The loop picks the smallest "Tầng n" whose name no existing storey already uses,
        // ignoring case. It ends because the storey list is finite.
        for (int n = 1; def == null; n++)
        {
            string nm = "Tầng " + n;
            if (!sts.Any(t => string.Equals(t.Name, nm, StringComparison.OrdinalIgnoreCase))) def = nm;
        }
        yield return c.Text("tên tầng mới (Enter = " + def + ")", def);
        string name = DAns(c, def!);
        // AddLevel returns an error text or null. On an error only a note is shown and no storey
        // is reported.
        string? err = KtDatum.AddLevel(c.Ed, prj, name, z, out var storey);
        if (err != null) { c.Note("CAODO: " + err); yield break; }
        // When the new storey has its own plan region, its X range is shown rounded to whole
        // units.
        c.Note("Đã thêm cao độ " + storey.Name + " " + Dwg.FmtElev(storey.Elev) + (view != null ? " (bấm trên " + view + ")" : "")
            + (storey.HasRegion ? "; mặt bằng tầng mới tại x " + Math.Round(storey.X0) + "…" + Math.Round(storey.X1)
               + " (lưới trục chung đã vẽ) — chép nội dung bằng TANG ▸ Chép." : "."));
    }
    // ===== Kích thước liên kết hình — bỏ / gắn lại (DDA / DRE) =====

    static void RegDimAssoc()
    {
        // Each registration passes a command name, a display label, space-separated aliases and
        // the handler.
        Reg("DIMDISASSOCIATE", "BỎ LIÊN KẾT DIM",
            "DDA DIMDISASSOCIATE", DimDisassocCmd);
        Reg("DIMREASSOCIATE", "GẮN LẠI LIÊN KẾT DIM",
            "DRE DIMREASSOCIATE", DimReassocCmd);
    }

    /// <summary>Bỏ liên kết (DDA): lọc DIM có ACAD_DIMASSOC trong XDictionary → bỏ liên kết + xóa khỏi
    /// [CadEditor.DimLinks].</summary>
    static IEnumerable<Ask> DimDisassocCmd(ScriptCtx c)
    {
        yield return c.Select(L("chọn kích thước cần bỏ liên kết với hình", "Select dimensions to disassociate"));
        if (c.R.None || c.R.Sel == null) yield break;
        // Only Dimension entities from the selection are passed on, so other selected entities are
        // ignored.
        var dims = c.R.Sel.OfType<ACadSharp.Entities.Dimension>().ToList();
        int n = DimDisassociate(c.Ed, dims);
        c.Note(L(n + " kích thước đã bỏ liên kết", n + " disassociated."));
    }

    /// <summary>Bỏ liên kết hàng loạt — một bước Undo cho cả lô; trả số DIM đã bỏ.</summary>
    internal static int DimDisassociate(CadEditor ed, IEnumerable<ACadSharp.Entities.Dimension> dims)
    {
        // The association objects are captured before RunFn, so the undo delegate can put the same
        // objects back.
        var pairs = new List<KeyValuePair<ACadSharp.Entities.Dimension, ACadSharp.Objects.NonGraphicalObject>>();
        foreach (var d in dims)
            if (d.XDictionary != null && d.XDictionary.TryGetEntry<ACadSharp.Objects.DimensionAssociation>(
                    "ACAD_DIMASSOC", out var ng) && ng != null)
                pairs.Add(new KeyValuePair<ACadSharp.Entities.Dimension, ACadSharp.Objects.NonGraphicalObject>(d, ng));
        // When no selected dimension has an association, no RunFn step is recorded.
        if (pairs.Count == 0) return 0;
        ed.RunFn("Bỏ liên kết DIM", delegate
        {
            foreach (var pr in pairs)
            {
                // The ContainsKey check skips dimensions whose entry is already gone when the do
                // delegate runs again.
                if (pr.Key.XDictionary.ContainsKey("ACAD_DIMASSOC"))
                    pr.Key.XDictionary.Remove("ACAD_DIMASSOC");
                ed.DimLinks?.Drop(pr.Key);
            }
        }, delegate
        {
            foreach (var pr in pairs)
            {
                if (!pr.Key.XDictionary.ContainsKey("ACAD_DIMASSOC"))
                {
                    // The name is set before Add because the dictionary files the object under its
                    // Name.
                    pr.Value.Name = "ACAD_DIMASSOC";
                    pr.Key.XDictionary.Add(pr.Value);
                }
                ed.DimLinks?.AddLink(pr.Key);
            }
        });
        // The count is the number of dimensions that had an association when the command started.
        return pairs.Count;
    }

    /// <summary>Gắn lại liên kết (DRE): chọn DIM thẳng → lần lượt bấm hai gốc gióng mới (bắt điểm
    /// trên hình → DIM bám hình; điểm tự do → gốc đó thành gốc gióng mới). Enter = giữ.</summary>
    static IEnumerable<Ask> DimReassocCmd(ScriptCtx c)
    {
        yield return c.Select(L("chọn kích thước cần gắn lại liên kết", "Select dimensions to reassociate"));
        if (c.R.None || c.R.Sel == null) yield break;
        // Only DimensionAligned entities, including their subtypes, that belong to the current
        // document are processed.
        var thang = c.R.Sel.OfType<ACadSharp.Entities.Dimension>()
            .OfType<ACadSharp.Entities.DimensionAligned>().Where(d => d.Document == c.Doc).Cast<ACadSharp.Entities.Dimension>().ToList();
        // Dimensions from another document are also counted among the skipped ones.
        int khac = c.R.Sel.OfType<ACadSharp.Entities.Dimension>().Count() - thang.Count;
        if (khac > 0) c.Note(L(khac + " kích thước không phải DIM thẳng / nghiêng — bỏ qua (Lorlefen gắn lại liên kết cho DIM thẳng / nghiêng)",
            khac + " dimensions skipped (Lorlefen reassociates linear / aligned dimensions)."));
        int done = 0;
        foreach (var dr in thang)
        {
            var d = (ACadSharp.Entities.DimensionAligned)dr;
            // The current dimension is selected while its two origin prompts are shown.
            c.SetSelection(new List<ACadSharp.Entities.Entity> { d });
            // The NEXT keyword keeps the dimension's existing first point.
            yield return c.Point(L("gốc đường gióng thứ nhất (Enter = giữ)", "Specify first extension line origin <next>"), null, "NEXT", "NEXT");
            // Dimensions finished earlier in the loop keep their new links. The current dimension
            // has not been changed yet.
            if (c.R.None) yield break;                           // hủy: DIM giữ liên kết cũ
            bool giu1 = c.R.Is("NEXT");
            var p1 = giu1 ? d.FirstPoint : new CSMath.XYZ(c.R.X, c.R.Y, 0);
            // A link source exists only when the pick snapped to geometry. A free point moves the
            // origin but links nothing.
            DimLinks.Src? g1 = giu1 || c.R.Snap == null ? null : DimLinks.FromSnap(c.R.Snap.Value, c.Doc);
            // The first origin is passed as the base point of the second prompt.
            yield return c.Point(L("gốc đường gióng thứ hai (Enter = giữ)", "Specify second extension line origin <next>"), new CSMath.XY(p1.X, p1.Y), "NEXT", "NEXT");
            if (c.R.None) yield break;
            bool giu2 = c.R.Is("NEXT");
            var p2 = giu2 ? d.SecondPoint : new CSMath.XYZ(c.R.X, c.R.Y, 0);
            DimLinks.Src? g2 = giu2 || c.R.Snap == null ? null : DimLinks.FromSnap(c.R.Snap.Value, c.Doc);
            // When neither pick snapped, free points are also discarded, so the dimension keeps
            // both its geometry and its old association.
            if (g1 == null && g2 == null) continue;              // không gốc nào bám hình → bỏ qua
            // Hai bước Undo: (1) bỏ liên kết cũ + dời gốc + dựng lại; (2) gắn liên kết mới + nạp danh bạ.
            DimDisassociate(c.Ed, new[] { (ACadSharp.Entities.Dimension)d });
            // A rebuild is needed only when at least one origin was changed.
            if (!giu1 || !giu2)
            {
                // When the dimension cannot be rebuilt, the loop moves to the next one. The
                // disassociation recorded just above stays in place.
                if (!DimGen.CanRebuild(d))
                { c.Note(L("Chưa dựng lại được DIM này", "This dimension cannot be rebuilt in Lorlefen.")); continue; }
                // EditProps records the move and rebuild of the origins as a separate editor step.
                c.Ed.EditProps(new[] { (ACadSharp.Entities.Entity)d }, x =>
                {
                    var dd = (ACadSharp.Entities.DimensionAligned)x;
                    dd.FirstPoint = p1; dd.SecondPoint = p2;
                    DimGen.Rebuild(dd);
                }, "Dời gốc gióng DIM");
            }
            // The array order matches the first and second extension line origins, and a null
            // entry leaves that origin unlinked.
            DimLinks.Src?[] refs = { g1, g2 };
            // got is assigned inside the do delegate and read after RunFn returns.
            int got = 0;
            c.Ed.RunFn("Gắn liên kết DIM", delegate
            {
                got = DimLinks.Attach(d, refs);
                if (got > 0) c.Ed.DimLinks?.AddLink(d);
            }, delegate
            {
                // The undo delegate removes whatever association Attach created and drops the
                // dimension from DimLinks.
                if (d.XDictionary != null && d.XDictionary.ContainsKey("ACAD_DIMASSOC"))
                    d.XDictionary.Remove("ACAD_DIMASSOC");
                c.Ed.DimLinks?.Drop(d);
            });
            // Only dimensions that received at least one link are counted as reassociated.
            if (got > 0) done++;
        }
        // The selection is cleared so the last processed dimension is not left selected.
        c.SetSelection(new List<ACadSharp.Entities.Entity>());
        c.Note(L(done + " kích thước đã gắn lại liên kết", done + " reassociated."));
    }
    // ===== Khung nhìn bộ môn =====

    static void RegDiscipline()
    {
        // BOMONSUA and BOMONSOAT each have a dialog form and a "-" command-line form.
        Reg("BOMON", "XEM THEO BỘ MÔN (MÔ HÌNH)", "BOMON DISCIPLINE HIENBOMON", DisciplineCmd);
        Reg("BOMONSUA", "SỬA MẪU HIỂN THỊ BỘ MÔN", "BOMONSUA MAUBOMON DISCIPLINETEMPLATE", DisciplineEditCmd);
        Reg("-BOMONSUA", "SỬA MẪU BỘ MÔN (DÒNG LỆNH)", "-BOMONSUA -MAUBOMON", DisciplineEditLineCmd);
        Reg("BOMONSOAT", "SOÁT PHÂN LOẠI BỘ MÔN", "BOMONSOAT SOATBOMON DISCIPLINECHECK", DisciplineCheckCmd);
        Reg("-BOMONSOAT", "SOÁT PHÂN LOẠI BỘ MÔN (DÒNG LỆNH)", "-BOMONSOAT -SOATBOMON", DisciplineCheckLineCmd);
    }

    /// <summary>BOMONSOAT — soát phân loại bộ môn trong cửa sổ ([DisciplineCheckHook]); trả về phân loại
    /// đã sửa thì gán lại các lớp và bộ môn của tệp. Không có cửa sổ → dòng lệnh (-BOMONSOAT).</summary>
    static IEnumerable<Ask> DisciplineCheckCmd(ScriptCtx c)
    {
        // The command-line report is used when no check hook is set or when there is no UI.
        if (DisciplineCheckHook == null || !Dlg.HasUi)
        {
            foreach (var step in DisciplineCheckLineCmd(c)) yield return step;   // không có cửa sổ: báo cáo dòng lệnh (-BOMONSOAT)
            yield break;
        }
        var cur = DisciplineView.Assigned(c.Doc);
        string? host = null;
        // A failure while resolving the host path is ignored, and the hook receives null.
        try { host = XrefCache.HostPath(c.Doc); } catch { }
        // The hook gets a case-insensitive copy, so its edits do not change cur before the
        // comparison below.
        var res = DisciplineCheckHook(c.Doc, host, new(cur, StringComparer.OrdinalIgnoreCase));
        if (res == null) yield break;                           // đóng cửa sổ / Esc
        // The count covers layers whose class is new or different plus layers that were removed,
        // excluding "*". For example, cur {A:S, B:M} and res {A:S, B:E, C:M} gives B and C, so 2.
        int changed = res.Count(kv => kv.Key != "*" && (!cur.TryGetValue(kv.Key, out var v) || v != kv.Value))
                    + cur.Count(kv => kv.Key != "*" && !res.ContainsKey(kv.Key));
        // Bộ môn của tệp nằm ở khóa "*".
        cur.TryGetValue("*", out string? filePrev); res.TryGetValue("*", out string? fileNow);
        // A null and an empty file discipline count as equal.
        bool fileChanged = (filePrev ?? "") != (fileNow ?? "");
        if (changed == 0 && !fileChanged) c.Note("Soát phân loại bộ môn: không đổi gì.");
        else
        {
            // SetTemplates is given the new layer classes and null as the view overrides.
            DisciplineView.SetTemplates(c.Ed, res, null, "Soát phân loại bộ môn");
            // Layers still unclassified after the update are counted for the note.
            int n = DisciplineView.UnknownLayers(c.Doc).Count;
            c.Note("Đã gán bộ môn " + changed + " lớp" + (fileChanged ? ", bộ môn của tệp → " + DisciplineView.ClassName(fileNow ?? "") : "")
                + (n > 0 ? "; còn " + n + " lớp chưa rõ." : "; không còn lớp chưa rõ."));
        }
    }

    /// <summary>BOMONSOAT dòng lệnh (-BOMONSOAT · -SOATBOMON) — không có cửa sổ: liệt kê phân loại từng lớp
    /// ra báo cáo; phím Q áp bộ quy tắc dựng sẵn.</summary>
    static IEnumerable<Ask> DisciplineCheckLineCmd(ScriptCtx c)
    {
        var ex = DisciplineView.Explainer(c.Doc, DisciplineView.DalmerixLayers(c.Doc), null, null, null);
        var cnt = DisciplineView.LayerCounts(c.Doc);
        // Unknown layers come first, then layers by descending object count, then by name ignoring
        // case.
        var rows = cnt.Select(kv => (Name: kv.Key, Cnt: kv.Value, Inf: ex(kv.Key)))
                      .OrderBy(t => t.Inf.Unknown ? 0 : 1).ThenByDescending(t => t.Cnt)
                      .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // FileClassWhy returns the file discipline, or null, and a hint explaining how it was
        // found.
        string? fileNow = DisciplineView.FileClassWhy(c.Doc, DisciplineView.Assigned(c.Doc), out string? fileHint);
        var sb = new System.Text.StringBuilder();
        sb.Append("Bộ môn của tệp: " + (fileNow != null ? DisciplineView.ClassName(fileNow) + " (" + fileHint + ")" : "không rõ") + "\n");
        sb.Append(DisciplineView.IsDalmerixDrawing(c.Doc) ? "Bản vẽ Dalmerix\n" : "Bản vẽ ngoài\n");
        int unk = 0, unkCnt = 0;
        foreach (var (Name, Cnt, Inf) in rows)
        {
            if (Inf.Unknown) { unk++; unkCnt += Cnt; }
            // Each report line holds the layer name, object count, class and reason, separated by
            // tabs. "quy tắc Dalmerix" is shown when a layer is known but has no code.
            sb.Append(Name).Append('\t').Append(Cnt).Append('\t')
              .Append(Inf.Unknown ? "CHƯA RÕ" : Inf.Code == null ? "quy tắc Dalmerix" : DisciplineView.ClassName(Inf.Code))
              .Append('\t').Append(Inf.Reason ?? "").Append('\n');
        }
        c.Report("Soát phân loại bộ môn — " + rows.Count + " lớp, chưa rõ " + unk + " lớp / " + unkCnt + " đối tượng", sb.ToString());
        // Áp bộ quy tắc ngay = phím tùy chọn trên bảng lệnh
        yield return c.Key("Áp bộ quy tắc [Q quốc tế AIA / NCS] <xong>", "Q");
        // Any answer other than Q leaves the classification unchanged.
        if (c.R.None || c.R.Key != "Q") yield break;
        // The first built-in rule set in the library is used. When there is none, the command ends
        // silently.
        var aia = DisciplineView.Library().FirstOrDefault(x => x.BuiltIn);
        if (aia == null) yield break;
        var asn = DisciplineView.Assigned(c.Doc);
        int n = DisciplineView.ApplyRules(aia, cnt.Keys, asn);
        // When no layer matches, SetTemplates is not called.
        if (n == 0) { c.Note("Bộ quy tắc \"" + aia.Name + "\": không lớp nào khớp."); yield break; }
        DisciplineView.SetTemplates(c.Ed, asn, null, "Áp bộ quy tắc bộ môn");
        c.Note("Bộ quy tắc \"" + aia.Name + "\": gán " + n + " lớp.");
    }

    /// <summary>BOMONSUA — sửa mẫu hiển thị từng khung nhìn bộ môn và phân loại lớp qua hộp thoại
    /// ([DisciplineDialogHook]); không có hộp thoại → dòng lệnh (-BOMONSUA).</summary>
    static IEnumerable<Ask> DisciplineEditCmd(ScriptCtx c)
    {
        // Mẫu + phân loại hiện tại → hộp thoại.
        if (DisciplineDialogHook == null) { foreach (var step in DisciplineEditLineCmd(c)) yield return step; yield break; }
        var cur = DisciplineView.Overrides(c.Doc);
        var curCls = DisciplineView.Assigned(c.Doc);
        // The seed is a deep, case-insensitive copy, so the dialog cannot alter cur, which is
        // later compared with its result.
        var seed = cur.ToDictionary(kv => kv.Key, kv => new System.Collections.Generic.Dictionary<string, char>(kv.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var res = DisciplineDialogHook(c.Doc, c.Ed.Discipline, seed, new(curCls, StringComparer.OrdinalIgnoreCase));
        if (res == null) yield break;
        // A null result part is treated as empty. A missing Item1 is therefore compared as if
        // every view had no override.
        var ovs = res.Item1 ?? new();
        var ncls = res.Item2 ?? new();
        int changed = 0;
        // Only views listed in DisciplineView.Views are compared. A view missing from both sides
        // counts as unchanged because Same treats null as empty.
        foreach (var d in DisciplineView.Views) { cur.TryGetValue(d.Key, out var oo); ovs.TryGetValue(d.Key, out var no); if (!Same(oo, no)) changed++; }
        int clsChanged = ncls.Count(kv => kv.Key != "*" && (!curCls.TryGetValue(kv.Key, out var v2) || v2 != kv.Value)) + curCls.Count(kv => kv.Key != "*" && !ncls.ContainsKey(kv.Key));
        // Bộ môn của tệp nằm ở khóa "*".
        curCls.TryGetValue("*", out string? filePrev); ncls.TryGetValue("*", out string? fileNow);
        bool fileChanged = (filePrev ?? "") != (fileNow ?? "");
        if (changed == 0 && clsChanged == 0 && !fileChanged) c.Note("Mẫu bộ môn: không đổi gì.");
        else
        {
            // sf is the number of Layout viewports whose frozen layers SetTemplates updated, and
            // it is reported only when positive.
            int sf = DisciplineView.SetTemplates(c.Ed, ncls, ovs, "Mẫu bộ môn");
            var bits = new System.Collections.Generic.List<string>();
            if (changed > 0) bits.Add("sửa mẫu " + changed + " khung");
            if (clsChanged > 0) bits.Add("gán bộ môn " + clsChanged + " lớp");
            if (fileChanged) bits.Add("bộ môn của tệp → " + DisciplineView.ClassName(fileNow ?? ""));
            c.Note("Đã " + string.Join(", ", bits) + (sf > 0 ? "; cập nhật lớp đóng băng " + sf + " khung nhìn Layout" : "") + ".");
        }
    }

    /// <summary>Hai miền có cùng mẫu? (null ≡ rỗng.)</summary>
    static bool Same(System.Collections.Generic.Dictionary<string, char>? a, System.Collections.Generic.Dictionary<string, char>? b)
    {
        int na = a?.Count ?? 0, nb = b?.Count ?? 0;
        // Equal counts plus every key of a found in b with the same char mean the two maps hold
        // the same entries.
        if (na != nb) return false;
        if (na == 0) return true;
        foreach (var kv in a!)
            if (!b!.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
        return true;
    }
}
