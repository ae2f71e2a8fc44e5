using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Lệnh kịch bản của Studio: tập bản vẽ (khung tên theo tập), ghi chú công trường (GCCT/XLCT/DSCT/BCCT/XGCT/NGCT), đăng ký khối 3D
/// (BOX/WEDGE/CYLINDER/CONE/SPHERE/TORUS/PYRAMID/EXTRUDE/MH3D) và PHOICANH/RENDER (phối cảnh ảnh PNG, camera lấy từ khung 3D).
/// </summary>
public static partial class ScriptCmds
{
    /// <summary>Ghi các thuộc tính khung tên theo tập cho từng Tờ của tệp này — dưới một lần hoàn
    /// tác chung (Ctrl+Z hoàn lại toàn bộ). Trả số thuộc tính ghi.</summary>
    public static int SheetTitleBlocks(CadEditor ed, SheetSet? set, string? file)
    {
        if (ed == null || set == null || string.IsNullOrEmpty(file)) return 0;
        // MỌI tờ của tệp gom vào một lần hoàn tác chung.
        var chg = new Dictionary<AttributeEntity, Tuple<string, string>>(ReferenceEqualityComparer.Instance);
        foreach (var sh in set.Sheets)
        {
            // Only sheets whose resolved path matches this file, ignoring case, are written;
            // sheets of other drawings in the set are skipped because their layouts are not in
            // this document.
            if (!string.Equals(set.FullPath(sh), System.IO.Path.GetFullPath(file!), StringComparison.OrdinalIgnoreCase)) continue;
            var lay = LayoutOps.ByName(ed.Doc, sh.Layout);
            if (lay == null) continue;
            // TitleBlockChanges yields only attributes whose value differs; keys are compared by
            // reference, so a later sheet writing the same attribute replaces the earlier target
            // value instead of adding a second entry.
            foreach (var kv in set.TitleBlockChanges(lay, sh))
                chg[kv.Key] = Tuple.Create(kv.Key.Value ?? "", kv.Value);
        }
        // With nothing to change no undo step is recorded, and the caller reports that the title
        // block already matches the set.
        if (chg.Count == 0) return 0;
        // The owning entities of the changed attributes are passed to RunFn once each; attributes
        // without an Entity owner are dropped from this list but are still written.
        var owners = chg.Keys.Select(a => a.Owner as Entity).Where(o => o != null).Distinct().ToList()!;
        // Both directions run inside one RunFn, so a single Ctrl+Z reverts every sheet of the file
        // together.
        ed.RunFn("Khung tên theo tập bản vẽ",
                 () => { foreach (var kv in chg) kv.Key.Value = kv.Value.Item2; },
                 () => { foreach (var kv in chg) kv.Key.Value = kv.Value.Item1; },
                 owners!);
        return chg.Count;
    }

    /// <summary>
    /// Tập bản vẽ: M mở / N tạo tệp .dcadss, T thêm các Layout của bản vẽ này thành tờ, K ghi khung tên theo tập,
    /// D danh mục, B đóng tập.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Ask> SheetSetCmd(ScriptCtx c)
    {
        var ss = SheetSet.Current;
        yield return c.Key($"Tập bản vẽ{(ss != null ? $" \"{ss.Name}\" ({ss.Sheets.Count} tờ)" : " (chưa mở)")} [M mở / N mới / T thêm bản vẽ này / K khung tên / D danh mục / B bỏ]",
                           "M N T K D B", null);
        if (c.R.None) yield break;
        var k = (c.R.Key ?? "").ToUpperInvariant();
        if (k == "M" || k == "N")
        {
            yield return c.Text(k == "M" ? "Tệp tập bản vẽ (.dcadss)" : "Tệp tập bản vẽ mới (.dcadss)");
            var f = (c.R.Text ?? "").Trim().Trim('"');
            if (f.Length == 0) yield break;
            // The extension is appended when missing, so typing only a name opens or creates
            // name.dcadss.
            if (!f.EndsWith(".dcadss", StringComparison.OrdinalIgnoreCase)) f += ".dcadss";
            try
            {
                // Current is replaced only after Load or Save succeeds; on failure the previously
                // open set stays current.
                if (k == "M") SheetSet.Current = SheetSet.Load(f);
                else { var n = new SheetSet { Name = System.IO.Path.GetFileNameWithoutExtension(f) }; n.Save(f); SheetSet.Current = n; }
            }
            catch (Exception ex) { c.Note($"Không {(k == "M" ? "mở" : "tạo")} được {f}: {ex.Message}"); yield break; }
            SheetSetChanged?.Invoke();
            c.Note($"Tập \"{SheetSet.Current.Name}\": {SheetSet.Current.Sheets.Count} tờ");
            yield break;
        }
        var set = SheetSet.Current;
        if (set == null) { c.Note("Chưa mở tập bản vẽ — chọn M hoặc N trước"); yield break; }
        // DocFile may return an empty path for an unsaved drawing; T checks this explicitly, and K
        // relies on HasFile and SheetTitleBlocks rejecting it.
        var doc = DocFile!(c.Doc);
        switch (k)
        {
            case "T":
                if (string.IsNullOrEmpty(doc)) { c.Note("Lưu bản vẽ thành tệp trước khi thêm vào tập"); yield break; }
                var n = set.AddFile(doc, c.Doc);
                // A save failure is only reported: the sheets are already added in memory and
                // remain in the set.
                try { set.Save(); } catch (Exception ex) { c.Note($"Không lưu được tập: {ex.Message}"); }
                SheetSetChanged?.Invoke();
                c.Note(n == 0 ? "Không có Layout mới để thêm (các Layout của bản vẽ đã ở trong tập / bản vẽ không có Layout)"
                              : $"Đã thêm {n} tờ — tập có {set.Sheets.Count} tờ");
                yield break;
            case "K":
                if (!set.HasFile(doc))
                { c.Note($"Bản vẽ này không thuộc tập \"{set.Name}\""); yield break; }
                int wrote = SheetTitleBlocks(c.Ed, set, doc);
                c.Note(wrote == 0 ? "Khung tên đã đúng theo tập (hoặc không có thuộc tính khung tên SOHIEU / TENBV / SHEETNO / TITLE…)"
                                  : $"Đã ghi {wrote} thuộc tính khung tên theo tập");
                yield break;
            case "D":
                foreach (var a in SheetIndexCmd(c)) yield return a;
                yield break;
            case "B":
                // Closing only drops the current set in memory; the .dcadss file is left as it
                // was.
                SheetSet.Current = null;
                SheetSetChanged?.Invoke();
                c.Note($"Đã đóng tập \"{set.Name}\"");
                yield break;
        }
    }

    /// <summary>Đăng ký các lệnh ghi chú công trường (GCCT/XLCT/DSCT/BCCT/XGCT/NGCT).</summary>
    private static void RegSite()
    {
        Reg("GCCT", "GHI CHÚ CÔNG TRƯỜNG", "GCCT GHICHUCT", SiteNote);
        Reg("XLCT", "ĐÃ XỬ LÝ / MỞ LẠI GHI CHÚ", "XLCT", SiteToggle);
        Reg("DSCT", "DANH SÁCH GHI CHÚ CÔNG TRƯỜNG", "DSCT", SiteList);
        Reg("BCCT", "BÁO CÁO HIỆN TRƯỜNG (PDF)", "BCCT", SiteReport);
        Reg("XGCT", "XUẤT GÓI GHI CHÚ", "XGCT", SiteExport);
        Reg("NGCT", "NHẬP GÓI GHI CHÚ", "NGCT", SiteImport);
    }

    /// <summary>Tỷ lệ bản vẽ, mặc định 100 nếu chưa đặt/không đọc được — co chữ + ký hiệu ghi chú.</summary>
    private static double SiteScale(ScriptCtx c)
    { var s = KtDims.Scale(c.Doc); return s > 0 ? s : 100; }

    /// <summary>
    /// Đường dẫn tệp xuất gói/báo cáo hiện trường: cạnh tệp bản vẽ nếu có; không thì thư mục DALMERIX_OUTDIR; không nữa thì
    /// SiteNotes.RootDir hoặc MyDocuments/Lorlefen. Tên tệp lấy theo tiêu đề bản vẽ (ký tự không hợp lệ → '_') + hậu tố.
    /// </summary>
    private static string SiteOut(ScriptCtx c, string suffix)
    {
        string? dir = null;
        // The drawing's folder is used only when its file really exists on disk; an unsaved or
        // moved drawing falls through, and any path error is swallowed.
        try { var fp = DalmerixCad.PathOf(c.Doc); if (!string.IsNullOrEmpty(fp) && System.IO.File.Exists(fp)) dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fp)); }
        catch { }
        // ??= keeps an already found folder; an unset variable leaves null, and blank values are
        // caught by the check below.
        dir ??= Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        if (string.IsNullOrWhiteSpace(dir))
            dir = SiteNotes.RootDir ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lorlefen");
        // The output folder may not exist yet, for example the Lorlefen folder under MyDocuments on
        // first use.
        System.IO.Directory.CreateDirectory(dir);
        var title = c.Ed.Cs.Scene.Title ?? "BanVe";
        // The scene title can hold characters that are illegal in file names; each is replaced so
        // Combine and the later write do not fail.
        foreach (var ch in System.IO.Path.GetInvalidFileNameChars()) title = title.Replace(ch, '_');
        // The title's own extension, if any, is stripped before the suffix is appended.
        return System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(title) + suffix);
    }

    /// <summary>GCCT — đặt ghi chú công trường tại điểm bấm: nội dung (+ ảnh do Studio cung cấp / gõ tệp), tên người từ UiMem (không có → tên người dùng máy).</summary>
    private static System.Collections.Generic.IEnumerable<Ask> SiteNote(ScriptCtx c)
    {
        yield return c.Point("điểm ghi chú công trường");
        if (c.R.None) yield break;
        var p = c.R.P;
        yield return c.Text("nội dung ghi chú (vd. Tường nứt chân, cần kiểm tra)", "");
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) { c.Note("Chưa có nội dung — thôi."); yield break; }
        var text = c.R.Text.Trim();
        string? photo = null;
        if (SitePhotoHook != null)
            photo = SitePhotoHook();   // ảnh do Studio cung cấp (chụp thẳng từ máy)
        else { yield return c.Text("tệp ảnh (Enter = không ảnh)", ""); if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) photo = c.R.Text.Trim().Trim('"'); }
        // A path that does not exist is discarded rather than aborting, so the note is still
        // placed, just without a photo.
        if (photo != null && !System.IO.File.Exists(photo)) { c.Note($"Không thấy tệp ảnh {photo} — ghi chú không kèm ảnh."); photo = null; }
        // The stored author name takes precedence; a blank value falls back to the OS user name.
        var who = TorvoLia.UiMem.Get("site_who"); if (string.IsNullOrWhiteSpace(who)) who = Environment.UserName;
        var n = SiteNotes.Add(c.Ed, p.X, p.Y, text, photo, who, SiteScale(c));
        c.Note($"Ghi chú {n.No}: {text}" + (string.IsNullOrEmpty(n.Photo) ? "" : $" (ảnh {n.Photo})")
               + " — XLCT: đánh dấu đã xử lý; XGCT: gửi gói ghi chú; BCCT: báo cáo PDF.");
    }

    /// <summary>XLCT — đổi trạng thái "đã xử lý" của một GCCT (bấm gần ký hiệu; lấy ghi chú gần nhất trong 10,5 × tỷ lệ).</summary>
    private static System.Collections.Generic.IEnumerable<Ask> SiteToggle(ScriptCtx c)
    {
        if (SiteNotes.All(c.Doc).Count == 0) { c.Note("Bản vẽ chưa có ghi chú công trường (GCCT)."); yield break; }
        yield return c.Point("bấm vào ký hiệu ghi chú công trường");
        if (c.R.None) yield break;
        var S = SiteScale(c);
        double px = c.R.X, py = c.R.Y;
        SiteNotes.Note? hit = null;
        // Distance is plain Euclidean in drawing units; the pick radius scales with the drawing
        // scale, so at scale 100 a note is hit within 1050 units. The nearest note inside that
        // radius wins and ties keep list order.
        foreach (var q in SiteNotes.All(c.Doc).Select(n => new { n, d = Math.Sqrt((n.X - px) * (n.X - px) + (n.Y - py) * (n.Y - py)) })
                                              .Where(t => t.d <= 10.5 * S).OrderBy(t => t.d)) { hit = q.n; break; }
        if (hit == null) { c.Note("Không có ký hiệu ghi chú công trường gần điểm bấm."); yield break; }
        // The flag is flipped on the note object and then Replace redraws it at the current scale,
        // so the symbol reflects the new state.
        hit.Done = !hit.Done;
        SiteNotes.Replace(c.Ed, hit, S);
        c.Note($"Ghi chú {hit.No}: {(hit.Done ? "ĐÃ XỬ LÝ" : "mở lại (chưa xử lý)")}");
    }

    /// <summary>DSCT — danh sách GCCT (số/trạng thái/ngày/người — nội dung).</summary>
    private static System.Collections.Generic.IEnumerable<Ask> SiteList(ScriptCtx c)
    {
        var all = SiteNotes.All(c.Doc);
        if (all.Count == 0) { c.Note("Bản vẽ chưa có ghi chú công trường (GCCT)."); yield break; }
        var lines = all.Select(n => $"{n.No,3}  {(n.Done ? "[đã xử lý] " : "[CHƯA]     ")}{n.When}  {n.Who}\n     {n.Text.Replace("\n", " ")}"
                                    + (string.IsNullOrEmpty(n.Photo) ? "" : $"\n     ảnh: {n.Photo}"));
        c.Report("Ghi chú công trường",
            $"{all.Count} ghi chú — {all.Count(n => !n.Done)} chưa xử lý, {all.Count(n => n.Done)} đã xử lý\n\n" + string.Join("\n", lines));
        c.Note($"{all.Count} ghi chú: {all.Count(n => !n.Done)} chưa xử lý, {all.Count(n => n.Done)} đã xử lý.");
    }

    /// <summary>BCCT — ghi báo cáo hiện trường ra PDF.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> SiteReport(ScriptCtx c)
    {
        var all = SiteNotes.All(c.Doc);
        if (all.Count == 0) { c.Note("Bản vẽ chưa có ghi chú công trường (GCCT)."); yield break; }
        var path = SiteOut(c, "_BaoCaoHienTruong.pdf");
        try { SiteNotes.Pdf(c.Ed, path, c.Ed.Cs.Scene.Title ?? ""); }
        catch (Exception ex) { c.Note("Không ghi được báo cáo: " + ex.Message); yield break; }
        c.Note($"Báo cáo hiện trường: {all.Count} ghi chú → {path}");
        SiteFileHook?.Invoke(path);   // picker tự xem PDF
    }

    /// <summary>XGCT — xuất gói ghi chú (tệp .dcadct + ảnh) để gửi Zalo / email.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> SiteExport(ScriptCtx c)
    {
        if (SiteNotes.All(c.Doc).Count == 0) { c.Note("Bản vẽ chưa có ghi chú công trường (GCCT)."); yield break; }
        var path = SiteOut(c, "_GhiChu.dcadct");
        int n;
        try { n = SiteNotes.Export(c.Doc, c.Ed.Cs.Scene.Title ?? "", path); }
        catch (Exception ex) { c.Note("Không ghi được gói ghi chú: " + ex.Message); yield break; }
        c.Note($"Gói ghi chú: {n} ghi chú + ảnh → {path} (gửi Zalo / email; máy kia mở cùng bản vẽ, NGCT để nhập).");
        SiteFileHook?.Invoke(path);
    }

    /// <summary>NGCT — nhập gói ghi chú nhận từ máy khác (tệp do Studio cung cấp; không có thì gõ tệp).</summary>
    private static System.Collections.Generic.IEnumerable<Ask> SiteImport(ScriptCtx c)
    {
        // A file supplied by Studio skips the prompt; only when none is given is the user asked to
        // type a path.
        var f = SitePackHook?.Invoke();
        if (f == null)
        {
            yield return c.Text("tệp gói ghi chú (.dcadct)", "");
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            f = c.R.Text.Trim().Trim('"');
        }
        if (!System.IO.File.Exists(f)) { c.Note($"Không thấy tệp {f}"); yield break; }
        int added, updated, same;
        string? doc;
        // Import returns counts in the fixed order added, updated, unchanged.
        try { var r = SiteNotes.Import(c.Ed, f, SiteScale(c), out doc); added = r[0]; updated = r[1]; same = r[2]; }
        catch (Exception ex) { c.Note("Không nhập được gói ghi chú: " + ex.Message); yield break; }
        var curDoc = c.Ed.Cs.Scene.Title ?? "";
        // The warning compares file names without extension and ignoring case; a pack that records
        // no source drawing never warns.
        var warn = !string.IsNullOrEmpty(doc) && !string.Equals(System.IO.Path.GetFileNameWithoutExtension(doc), System.IO.Path.GetFileNameWithoutExtension(curDoc), StringComparison.OrdinalIgnoreCase);
        c.Note($"Nhập gói ghi chú: {added} mới, {updated} cập nhật, {same} giữ nguyên." + (warn ? $" Lưu ý: gói lập từ bản vẽ \"{doc}\" — khác bản vẽ đang mở." : ""));
    }

    private static void RegSolid()
    {
        Reg("BOX", "KHỐI HỘP", "KHOIHOP", BoxCmd);
        Reg("WEDGE", "KHỐI NÊM", "WE KHOINEM", WedgeCmd);
        Reg("CYLINDER", "KHỐI TRỤ", "CYL KHOITRU", CylinderCmd);
        Reg("CONE", "KHỐI NÓN", "KHOINON", ConeCmd);
        Reg("SPHERE", "KHỐI CẦU", "KHOICAU", SphereCmd);
        Reg("TORUS", "KHỐI XUYẾN", "TOR KHOIXUYEN", TorusCmd);
        Reg("PYRAMID", "KHỐI CHÓP", "PYR KHOICHOP", PyramidCmd);
        Reg("EXTRUDE", "ĐÙN KHỐI", "EXT DUNKHOI", ExtrudeCmd);
        Reg("MH3D", "MÔ HÌNH 3D TỪ MẶT BẰNG", "MOHINH3D KT3D", Mh3dCmd);
        Reg("PHOICANH", "PHỐI CẢNH 3D", "PHOICANH PCANH", PerspectiveCmd);
        // RENDER = PHOICANH với chất lượng mặc định T (dò tia trung bình) khi chưa chọn — tương thích tên lệnh RENDER của AutoCAD.
        Reg("RENDER", "DỰNG ẢNH CHẤT LƯỢNG CAO", "RENDER DUNGANH", c => PerspectiveCmd(c, true));
    }

    /// <summary>PHOICANH — bấm điểm đặt ảnh (góc dưới trái) → dựng phối cảnh 3D và ghi PNG.
    /// Camera lấy từ khung 3D HIỆN TẠI của cửa sổ (LIVE3D/CAMERA3D); chưa có gì thì camera tự đặt góc Tây Nam.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Ask> PerspectiveCmd(ScriptCtx c) => PerspectiveCmd(c, false);

    /// <summary>Nhãn chất lượng ảnh hiện lên dòng hỏi (N/D/T/C).</summary>
    private static string QualityName(string q) => q == "D" ? "dò tia nháp" : q == "T" ? "dò tia trung bình" : q == "C" ? "dò tia cao" : "nhanh (quét tam giác)";

    /// <summary>Cùng lệnh; <paramref name="hqCmd"/> (RENDER) = mức mặc định dò tia trung bình (T) khi chất lượng đang là N.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> PerspectiveCmd(ScriptCtx c, bool hqCmd)
    {
        // PHOICANH dựng PHỐI CẢNH 3D từ dữ liệu TẦNG (vùng mặt bằng + gốc trục từng tầng — TANG); không có tầng nào khai báo vùng thì ghi chú hướng dẫn và thôi.
        if (TorvoLia.Storeys.Get(KcCad.Load(c.Doc)).Where(s => s.HasRegion).ToList().Count == 0)
        {
            c.Note("PHOICANH: chưa khai báo tầng (TANG — vùng mặt bằng + gốc trục từng tầng); phối cảnh dựng từ mặt bằng các tầng.");
            yield break;
        }
        var cam = View3DGetHook?.Invoke();
        var rc = PerspCamOf(cam);
        string camName = cam != null ? "camera khung 3D" : "camera tự đặt (góc Tây Nam)";
        string? viewName = null;   // PHOICANH G tên: thêm hậu tố tên góc vào tệp (_PhoiCanh_Ten) để nhiều góc ra nhiều ảnh; K/M/chạy thẳng thì tệp _PhoiCanh
        var q = (TorvoLia.UiMem.Get("phoicanh_q") ?? "").Trim().ToUpperInvariant();
        // Any unknown or empty remembered value falls back to N, the fast scanline mode.
        if (q != "D" && q != "T" && q != "C") q = "N";
        // RENDER upgrades only the default N; an explicitly remembered D or C is kept.
        if (hqCmd && q == "N") q = "T";   // RENDER = PHOICANH mặc định Q T (dò tia trung bình); Q N (nhanh) chọn được trong hội thoại.
        // Lamps are on unless the remembered value is exactly "0", so a first run renders with
        // lamps.
        bool lampsOn = TorvoLia.UiMem.Get("render_den") != "0";
        // Option keys loop back to the prompt; only a picked point, or a G choice that succeeds,
        // leaves the loop with the point in c.R.
        while (true)
        {
            // Sun settings are reloaded on every loop so a change made through N shows in the very
            // next prompt.
            var sun = KtSun.Load(c.Doc);   // đọc lại mỗi vòng: dòng hỏi phản ánh ngay nắng vừa đổi qua N
            yield return c.Point("điểm đặt ảnh phối cảnh (góc dưới trái)"
                + $" — {camName}, chất lượng {QualityName(q)}"
                + $", nắng {(sun.ByTime ? sun.HourText + " " + sun.DateText + " " + sun.Place : "theo khung 3D")}"
                + (q != "N" ? $", đèn {(lampsOn ? "bật" : "tắt")}" : "")
                + " — hoặc [K camera khung 3D / G góc nhìn 3D có tên / M camera tự đặt / Q chất lượng / N nắng theo giờ / D đèn trong nhà]",
                             keys: "K G M Q N D");
            if (c.R.None) yield break;
            if (c.R.Is("D"))   // bật/tắt toàn bộ đèn chiếu sáng trong nhà khi dò tia — nhớ phiên
            {
                yield return c.Key($"đèn trong nhà khi dò tia [B bật / T tắt] <{(lampsOn ? "B" : "T")}>", "B T", lampsOn ? "B" : "T");
                if (!c.R.None) { lampsOn = c.R.Is("B"); TorvoLia.UiMem.Set("render_den", lampsOn ? "1" : "0"); }
                continue;
            }
            if (c.R.Is("N")) { foreach (var a in SunAsk(c)) yield return a; continue; }   // nắng/bóng theo giờ và vị trí
            if (c.R.Is("Q"))   // chọn mức: N nhanh / D dò tia nháp / T trung bình / C cao — nhớ phiên
            {
                yield return c.Key($"chất lượng ảnh [N nhanh (như trước) / D dò tia nháp / T dò tia trung bình / C dò tia cao — ánh sáng gián tiếp, kính, sàn bóng] <{q}>", "N D T C", q);
                if (!c.R.None) foreach (var opt in new[] { "N", "D", "T", "C" }) if (c.R.Is(opt)) { q = opt; TorvoLia.UiMem.Set("phoicanh_q", q); }
                continue;
            }
            // M clears the camera and view name, so PerspCamOf's fallback south-west camera is
            // used and the file has no view suffix.
            if (c.R.Is("M")) { rc = null; viewName = null; camName = "camera tự đặt (góc Tây Nam)"; continue; }
            if (c.R.Is("K"))
            {
                var vc = CurrentView3D();
                if (vc == null) { c.Note("PHOICANH: chưa có khung 3D sống (LIVE3D) hay camera (CAMERA3D) — dùng camera tự đặt."); continue; }
                rc = PerspCamOf(vc);
                viewName = null;
                // The hook is queried again here; a live 3D view wins over a stored CAMERA3D for
                // the label only, the camera itself comes from CurrentView3D.
                camName = View3DGetHook != null && View3DGetHook() != null ? "camera khung 3D" : "camera CAMERA3D";
                continue;
            }
            // Any answer other than an option key is the placement point, so the loop ends and
            // c.R.X/Y are used below.
            if (!c.R.Is("G")) break;

            // G tên: phối cảnh từ góc nhìn 3D đã lưu (GOCNHIN3D), mỗi góc xuất một ảnh riêng.
            var views = KtViews3D.All(c.Doc);
            if (views.Count == 0) { c.Note("PHOICANH: chưa có góc nhìn 3D có tên (GOCNHIN3D S để lưu camera khung 3D)."); continue; }
            string last = views[^1].Name;
            yield return c.Text("tên góc nhìn 3D (" + string.Join(", ", views.Select(v => v.Name)) + ") <" + last + ">", last);
            // An empty answer picks the most recently saved view, the last one in the list.
            string pick = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? last : c.R.Text.Trim();
            var st = KtViews3D.Find(c.Doc, pick);
            if (st == null) { c.Note($"Không có góc nhìn 3D {pick}."); continue; }
            // Picking a named view sets its name, so the output file gets a per-view suffix and
            // several views produce separate images.
            rc = PerspCamOf(st, true);
            viewName = st.Name;
            camName = "góc nhìn 3D " + st.Name;
        }
        var gsc = KtDims.Scale(c.Doc);
        double x = c.R.X, y = c.R.Y;
        string? base0 = null;
        try
        {
            var fp = DalmerixCad.PathOf(c.Doc);
            if (!string.IsNullOrEmpty(fp)) base0 = System.IO.Path.GetFileNameWithoutExtension(fp);
        }
        catch { /* không tên tệp → dùng TEN đã nhớ/BanVe */ }
        // The file name base falls back from the drawing file, to the remembered name, to BanVe.
        if (string.IsNullOrWhiteSpace(base0)) base0 = TorvoLia.Ctx.GS("name");
        if (string.IsNullOrWhiteSpace(base0)) base0 = "BanVe";
        // tên tệp bỏ dấu tiếng Việt (cả tên bản vẽ lẫn tên góc nhìn), khoảng trắng → '_'.
        var viewTag = viewName != null ? "_" + TorvoLia.Cmds.SafeFile(TorvoLia.Ids.Plain(viewName).Replace(' ', '_')) : "";
        // Names are stripped of Vietnamese diacritics and spaces become '_', so for a drawing
        // named Nha Pho and view Goc 1 the file becomes Nha_Pho_PhoiCanh_Goc_1.png.
        var path = System.IO.Path.Combine(OutDir(c), TorvoLia.Cmds.SafeFile(TorvoLia.Ids.Plain(base0).Replace(' ', '_')) + "_PhoiCanh" + viewTag + ".png");
        string msg;
        if (q == "N")   // chất lượng nhanh
        { try { msg = KtRender3D.Perspective(c.Ed, path, x, y, gsc, rc); } catch (Exception ex) { msg = "PHOICANH: lỗi " + ex.Message; } }
        else            // dò tia D/T/C — có thể lâu → thanh tiến trình có nút huỷ
        {
            // The progress bar is disposed when the method ends, including after an error or a
            // cancel.
            using var bar = Progress.Begin("PHOICANH — " + QualityName(q), true);
            var ro = KtRayRender.Opts.Of(q);
            ro.Lamps = lampsOn;
            try { msg = KtRender3D.Perspective(c.Ed, path, x, y, gsc, rc, ro); }
            catch (OperationCanceledException) when (bar.Cancelled) { msg = "PHOICANH: đã hủy dựng ảnh."; }
            catch (Exception ex) { msg = "PHOICANH: lỗi " + ex.Message; }
        }
        c.Note(msg);
    }
}
