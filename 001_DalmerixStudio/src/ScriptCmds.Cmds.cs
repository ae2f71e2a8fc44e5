namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

public static partial class ScriptCmds {

    /// <summary>NHAPHO — Nhà phố trọn gói: hỏi thông tin hồ sơ (chủ đầu tư, địa điểm, thửa đất, tên đường,
    /// lộ giới, khoảng lùi, hướng Bắc), vẽ mặt bằng các tầng từ phương án MBTD nếu chưa có vùng tầng, rồi vẽ
    /// hồ sơ xin phép; ở chế độ trọn gói còn làm điện nước, kết cấu móng cọc, phối cảnh 3D, dàn trang + xuất PDF
    /// và dự toán. Cuối cùng báo cáo tóm tắt công việc và thư mục tệp ra.</summary>
    private static IEnumerable<Ask> NhaPho(ScriptCtx c) {
        PlanState.Load();
        if (PlanState.Current == null) {
            c.Note("Chưa có phương án mặt bằng: mở MBTD (bảng Thiết kế) — chọn phương án máy đề xuất hoặc tự bố trí — rồi chạy lại NHAPHO.");
            yield break;
        }
        if (!Storeys.Get(KcCad.Open(c.Ed)).Any(t => t.HasRegion))
            KtMbtd.PrefetchLibs(PlanState.Flag("furn"));
        var prj = KcCad.Open(c.Ed);
        var inf = new KtPermit.Info { Owner = Sx(prj, "xp_cdt"), Address = Sx(prj, "xp_dd"), Parcel = Sx(prj, "xp_thua"),
                                      Street = Sx(prj, "xp_duong", "ĐƯỜNG HIỆN TRẠNG"), Road = Dx(prj, "xp_lg", 6) * 1000,
                                      Setback = Dx(prj, "xp_lui") * 1000, NorthDeg = Dx(prj, "xp_bac", 90) };
        yield return c.Text("chủ đầu tư", inf.Owner);   if (!c.R.None && c.R.Text != null) inf.Owner = c.R.Text.Trim();
        yield return c.Text("địa điểm xây dựng", inf.Address);   if (!c.R.None && c.R.Text != null) inf.Address = c.R.Text.Trim();
        yield return c.Text("thửa đất (tờ bản đồ số …, thửa số …)", inf.Parcel);   if (!c.R.None && c.R.Text != null) inf.Parcel = c.R.Text.Trim();
        yield return c.Text("tên đường trước nhà", inf.Street);   if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) inf.Street = c.R.Text.Trim().ToUpper(CultureInfo.CurrentCulture);
        yield return c.Number("lộ giới đường (m)", inf.Road / 1000);   if (!c.R.None) inf.Road = Math.Max(2, c.R.Num) * 1000;
        yield return c.Number("khoảng lùi xây dựng (m, 0 = không lùi)", inf.Setback / 1000);   if (!c.R.None) inf.Setback = Math.Max(0, c.R.Num) * 1000;
        yield return c.Number("hướng Bắc (độ, 90 = phía sau lô — mặt tiền hướng Nam)", inf.NorthDeg);   if (!c.R.None) inf.NorthDeg = c.R.Num;
        yield return c.Key("làm [T = trọn gói (điện nước, kết cấu, phối cảnh, dàn trang, PDF, dự toán) / X = chỉ hồ sơ xin phép]", "T X", "T");
        var full = !c.R.Is("X");
        var ko = new KcAuto.Opts();
        var kcOn = full && !KcAuto.HasStructure(c.Doc);            // đã có kết cấu → không hỏi (tránh đụng móng vẽ tay)
        if (kcOn) {
            if (prj.S.TryGetValue(FootPcKey, out var pcs) && double.TryParse(pcs, NumberStyles.Float, CultureInfo.InvariantCulture, out var Pc0) && Pc0 > 0) ko.Pc = Pc0;
            yield return c.Number("kết cấu móng CỌC — sức chịu tải tính toán một cọc Pc (kN, theo khảo sát địa chất; 0 = không vẽ kết cấu)", ko.Pc);
            if (!c.R.None) { if (c.R.Num <= 0) kcOn = false; else ko.Pc = Math.Max(50, c.R.Num); }
            try { ko.Party = PlanState.Opt == null || PlanState.Opt.Party; } catch { }
        }
        // lưu thông tin hồ sơ để dùng lại lần sau
        prj.S["xp_cdt"] = inf.Owner; prj.S["xp_dd"] = inf.Address; prj.S["xp_thua"] = inf.Parcel;
        prj.S["xp_duong"] = inf.Street; prj.S["xp_lg"] = (inf.Road / 1000).ToString("R", KIC);
        prj.S["xp_lui"] = (inf.Setback / 1000).ToString("R", KIC); prj.S["xp_bac"] = inf.NorthDeg.ToString("R", KIC);
        if (!string.IsNullOrWhiteSpace(inf.Owner)) {                // tên công trình: "NHÀ Ở <chủ đầu tư>" (chỉ lần đầu)
            if (Sx(prj, "name").StartsWith("Bản vẽ") || Sx(prj, "name").StartsWith("Drawing") || !prj.S.ContainsKey("xp_name0")) {
                prj.S["xp_name0"] = "1";
                prj.S["name"] = "NHÀ Ở " + inf.Owner.ToUpper(CultureInfo.CurrentCulture);
            }
        }
        KcCad.Save(c.Ed, prj);
        Ctx.Prj = prj;
        var log = new List<string>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var pt = CadEditor.Prof != null ? System.Diagnostics.Stopwatch.StartNew() : null;
        Action<string> add = m => { if (!string.IsNullOrWhiteSpace(m)) log.Add(m.Split('\n')[0]); };
        Progress.Phase("Vẽ mặt bằng các tầng", 0.00, 0.25);
        // chưa có vùng tầng nào thì vẽ mặt bằng từ phương án MBTD; đã có thì giữ nguyên
        var hasT = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
        if (hasT.Count == 0) {
            double vx = 0, vy = 0;
            if (c.Ed.Cs.Scene.VisibleExtents(out var dox, out _, out _, out var doy)) { vx = dox; vy = doy + 30000; }
            var gd = PlanState.HasLot ? MbtdCmds.DataStr() : MbtdCmds.DataStr(vx, vy);
            if (gd == null || gd == "NOLOT") { c.Note("Phương án chưa vẽ được (khung kéo thả còn lỗi?)."); yield break; }
            var dt0 = KtMbtd.DoorTableOn; KtMbtd.DoorTableOn = false;   // không vẽ bảng số cửa khi vẽ trọn gói
            try { add(KtMbtd.Draw(c.Ed, gd)); }
            catch (Exception ex) { add("Mặt bằng: lỗi " + ex.Message); }
            finally { KtMbtd.DoorTableOn = dt0; }
            prj = KcCad.Open(c.Ed);                       // MBTD ghi regions+cursor: đọc lại ProjState mới nhất
            hasT = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
        } else add("Mặt bằng các tầng: đã có (" + hasT.Count + " vùng tầng) — không vẽ lại.");
        var first = hasT.OrderBy(t => t.Elev).FirstOrDefault();
        if (first == null) { c.Note("Không có vùng tầng (TANG) sau khi vẽ — dừng. " + string.Join(" · ", log)); yield break; }
        var d0 = PlanState.HasLot ? MbtdCmds.DataStr() : MbtdCmds.DataStr(first.Ox, first.Oy);   // phương án theo tầng thấp nhất — hồ sơ xin phép lấy lô đất từ đây
        var howSo = d0 != null ? KtPermit.FromData(d0) : null;
        if (howSo == null) { c.Note("Không đọc được phương án để vẽ hồ sơ xin phép. " + string.Join(" · ", log)); yield break; }
        var scD = KtDims.Scale(c.Doc); if (!(scD > 0)) scD = 100;
        CadEditor.PT("", pt);
        Progress.Phase("Điện nước", 0.25, 0.45);
        if (full) {   // điện + cấp nước + thoát nước, rồi sơ đồ điện, sơ đồ nước, bảng kê, chú thích
            foreach (var (name, work) in new[] { ("DNBT", (Func<DnCtx, string>)(x => DnCmds.DoElec(x, full: true))),
                    ("DNCN", x => DnCmds.DoWater(x, "C", full: true)), ("DNTN", x => DnCmds.DoWater(x, "T", full: true)) })
                add(NpRun(c, name, work));
            // mỗi sơ đồ/bảng đặt vào chỗ trống tự tìm; không có chỗ thì bỏ qua
            (string name, Func<DnCtx, XY, string> work)[] dni = { ("DIEN", DnSheet.ElecDiagram),
                ("NUOC", DnSheet.WaterDiagram), ("THONGKE", DnSheet.Boq), ("CHUTHICH", DnSheet.Legend) };
            for (int di = 0; di < dni.Length; di++) { var (name, work) = dni[di];
                var at = DnSheetAuto(c.Ed, name);
                if (at == null) add("DN" + name + ": không có chỗ đặt");
                else { var d = at.Value; add("DN" + name + ": " + NpRun(c, "DN" + name, x => work(x, d))); }
            }
        }
        CadEditor.PT("", pt);
        Progress.Phase("Hồ sơ xin phép", 0.45, 0.55);
        // ===== Hồ sơ xin phép (Nghị định 15/2021): mặt bằng tổng thể + bảng chỉ tiêu, sơ đồ đấu nối hạ tầng,
        // mặt bằng móng SƠ BỘ + mặt cắt móng 1-1 =====
        c.Ed.Cs.Scene.VisibleExtents(out var hx0, out var hy0, out _, out _);
        var rect = howSo.Lot; var lw = rect.Max(q => q[1]) - rect.Min(q => q[1]) + inf.Road + 60 * scD;
        var rx = hx0; var ry = hy0 - 25000 - lw;   // hồ sơ xin phép đặt phía dưới vùng đang vẽ
        c.Ed.Begin("Hồ sơ xin phép");
        try {
            rx = KtPermit.SitePlan(c.Ed, howSo, inf, rx, ry, scD)[2] + 25000;
            rx = KtPermit.Utilities(c.Ed, howSo, inf, rx, ry, scD)[2] + 25000;
            rx = KtPermit.FoundationPlan(c.Ed, howSo, rx, ry, scD)[2] + 25000;   // mặt bằng móng (sơ bộ)
            KtPermit.FoundationSection(c.Ed, KtPermit.FootingB(howSo.Storeys), rx, ry, 25);   // mặt cắt móng SƠ BỘ (1-1)
            add("Hồ sơ xin phép: mặt bằng tổng thể + bảng chỉ tiêu, sơ đồ đấu nối hạ tầng, mặt bằng móng + mặt cắt móng (sơ bộ).");
            // Bản vẽ cửa: nhãn cửa chỉ ghi mã (lần đầu) + bảng THỐNG KÊ CỬA nếu chưa có
            if (!c.Doc.RootDictionary.TryGetEntry<ACadSharp.Objects.XRecord>("DALMERIX_NHANCUA", out _)) {
                KtPutRootRecord(c.Ed, "DALMERIX_NHANCUA", 1, "MA", "Kiểu nhãn cửa");
                var dnLs = c.Doc.Entities.OfType<ACadSharp.Entities.Insert>()
                    .Where(d => Kx.Has(d, "KT_OPENING") || Kx.Has(d, "KT_DOOR")).ToList();
                for (int rep = 0; rep < 2; rep++) foreach (var d in dnLs)   // 2 lần: nhãn/ký hiệu giữa tường cũng lên
                    try { KtDoors.LabelSync(c.Ed, d, true); } catch { }
            }
            var dcells = KtSchedules.DoorCells(c.Doc);
            if (dcells != null && dcells.Count > 0 && !c.Doc.Entities.OfType<ACadSharp.Entities.Insert>().Any(i => KtSchedules.IsAuto(i, "KT_DOORSCHEDULE"))) {
                var sc = KtTables.Make(c.Ed, "THỐNG KÊ CỬA", KtSchedules.DoorHeaders, dcells, rx + 20000, ry + lw,
                    2.5 * scD, KtSchedules.DoorWidths, "KT_DOORSCHEDULE");
                KtSchedules.MarkAuto(sc, "KT_DOORSCHEDULE", dcells); c.Ed.AddEntities(new List<ACadSharp.Entities.Entity> { sc }, "THỐNG KÊ CỬA");
                add("Nhãn cửa chỉ ghi mã + bảng thống kê cửa (" + dcells.Count + " mã, tự cập nhật theo mô hình).");
            }
        } catch (Exception ex) { add("Hồ sơ xin phép: lỗi " + ex.Message); }
        finally { c.Ed.End(); }
        CadEditor.PT("", pt);
        Progress.Phase("Kết cấu", 0.55, 0.62);
        if (kcOn) {                                    // kết cấu móng cọc
            try { var kr = KcAuto.Build(c, ko, add); if (kr != null) add("Kết cấu: " + kr); }
            catch (Exception ex) { add("Kết cấu: lỗi " + ex.Message); RibbonUi.Log("NHAPHO ket cau: " + ex); }
            prj = KcCad.Open(c.Ed);
        }
        CadEditor.PT("", pt);
        Progress.Phase("Phối cảnh 3D", 0.62, 0.70);
        string? caPath = null;
        if (full)
            try { c.Ed.Cs.Scene.VisibleExtents(out var cx3, out var cy3, out _, out _);
                caPath = Path.Combine(OutDir(c), Cmds.SafeFile(Ids.Plain(Ctx.GS("name")).Replace(' ', '_')) + "_PhoiCanh.png");
                add(KtRender3D.Perspective(c.Ed, caPath, cx3, cy3 - 30000, scD)); }
            catch (Exception ex) { add("Phối cảnh: lỗi " + ex.Message); }
        CadEditor.PT("", pt);
        Progress.Phase("Dàn trang, xuất PDF", 0.70, 0.95);
        string? pdfH = null, pdfK = null, zk = null;
        if (full) {
            add(NpSheets(c, prj, false, "XP-"));                // tờ hồ sơ xin phép
            if (howSo != null) add(NpSheets(c, prj, true, "DN-"));   // tờ điện nước
            if (KcAuto.HasStructure(c.Doc)) add(NpSheetsKc(c, KcCad.Open(c.Ed), "KC-"));   // tờ kết cấu
            try { var all = Plot.ModelSheets(c.Doc);             // xuất PDF theo từng bộ hồ sơ
                  var sh1 = all.Where(pg => pg.Name.StartsWith("XP-")).OrderBy(pg => pg.Name, StringComparer.Ordinal).ToList();
                  if (sh1.Count > 0) { pdfH = Path.Combine(OutDir(c), Cmds.SafeFile(Ctx.GS("name")) + "_HoSoXinPhep.pdf"); Plot.Pdf(c.Ed.Cs, sh1, new PlotOpts(), pdfH); }
                  var sh2 = all.Where(pg => pg.Name.StartsWith("KC-")).OrderBy(pg => pg.Name, StringComparer.Ordinal).ToList();
                  if (sh2.Count > 0) { pdfK = Path.Combine(OutDir(c), Cmds.SafeFile(Ctx.GS("name")) + "_HoSoKetCau.pdf"); Plot.Pdf(c.Ed.Cs, sh2, new PlotOpts(), pdfK); }
                  var sh3 = sh1.Concat(sh2).Concat(all.Where(pg => pg.Name.StartsWith("DN-")).OrderBy(pg => pg.Name, StringComparer.Ordinal)).ToList();
                  if (sh3.Count > sh1.Count) { zk = Path.Combine(OutDir(c), Cmds.SafeFile(Ctx.GS("name")) + "_HoSoThiCong.pdf"); Plot.Pdf(c.Ed.Cs, sh3, new PlotOpts(), zk); }
                  add("PDF: " + (pdfH != null ? Path.GetFileName(pdfH) + " (" + sh1.Count + " tờ)" : "")
                    + (pdfK != null ? ", " + Path.GetFileName(pdfK) + " (" + sh2.Count + " tờ)" : "")
                    + (zk != null ? ", " + Path.GetFileName(zk) + " (" + sh3.Count + " tờ)" : "")); }
            catch (Exception ex) { add("PDF: lỗi " + ex.Message); }
        }
        CadEditor.PT("", pt);
        Progress.Phase("Dự toán", 0.95, 1.00);
        string? xlPath = null;
        if (full)
            try {
                var sett = PelroroMuc.Load(); var lines = new List<DtLine>(); var keys = new HashSet<string>();
                EstimateCollect(c, prj, Storeys.Get(prj).Where(t => t.HasRegion).ToList(), false, true, sett, lines, keys);
                DnEstimate(c, sett, lines);                     // điện nước
                if (lines.Count > 0) {
                    var snap = DtSnapLoad(c.Doc); var ch = DtDiff(lines, snap?.Item2);
                    var date = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", KIC);
                    xlPath = Path.Combine(OutDir(c), Cmds.SafeFile(Ctx.GS("name")) + "_DuToanCongTrinh.xlsx");
                    DtWrite(xlPath, lines, ch, Ctx.GS("name"), snap?.Item1, date); DtSnapSave(c.Doc, lines, date); c.Ed.SetModified();
                    add("Dự toán: " + lines.Count + " công việc → " + Path.GetFileName(xlPath)); }
            } catch (Exception ex) { add("Dự toán: lỗi " + ex.Message); }
        CadEditor.PT("", pt);
        c.Report("Nhà phố trọn gói", "NHÀ PHỐ TRỌN GÓI — " + Ctx.GS("name") + " (" + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", KIC) + " s)\n\n"
            + string.Join("\n", log.Select(l => "• " + l))
            + "\n\nTệp ra: " + OutDir(c) + "\nHồ sơ xin phép theo thành phần bản vẽ của Nghị định 15/2021/NĐ-CP (nhà ở riêng lẻ) — kiểm tra lại theo quy định địa phương; móng là phương án SƠ BỘ.");
        c.Note("Nhà phố trọn gói xong (" + (sw.ElapsedMilliseconds / 1000.0).ToString("0", KIC) + " s): " + string.Join(" · ", log.Take(3)) + (pdfH != null ? " — PDF xin phép: " + pdfH : ""));
    }

    /// <summary>Bước con của NHAPHO: chạy một công đoạn điện nước trong một lần hoàn tác; lỗi của công đoạn
    /// không chặn các công đoạn sau; trả về dòng đầu của kết quả, có tên công đoạn phía trước.</summary>
    private static string NpRun(ScriptCtx c, string name, Func<DnCtx, string> work) {
        var dx = new DnCtx(c.Ed);
        c.Ed.Begin(name);
        string res;
        try { res = work(dx); }
        catch (Exception ex) { res = name + ": lỗi " + ex.Message; }
        finally { dx.Flush(); c.Ed.End(); }
        return name + ": " + (res ?? "").Split('\n')[0];
    }

    /// <summary>Dàn trang các TỜ KẾT CẤU (khổ A3, trong model, đánh số theo tiền tố) từ các hình kết cấu đã vẽ;
    /// lưu thiết lập dàn trang vào dự án cho In/XuatPDF.</summary>
    private static string NpSheetsKc(ScriptCtx c, TorvoLia.Project prj, string prefix) {
        try {
            var o = SheetCmds.Load(prj, false, false);
            o.Paper = "A3"; o.Prefix = prefix; o.Model = true; o.Dense = true; o.Start = 1;
            Paper.StripPair(o.Paper, out var paper, out var pagePaper);
            var warn = new List<string>();
            var boxes = KcSheet.Collect(c.Ed, prj, o);
            if (boxes.Count == 0) return "DTR: không có hình kết cấu để dàn trang";
            var gopLoai = prj.N.TryGetValue("dtrGopLoai", out var gopN) && gopN > 0;
            var sheets = KcSheet.Pack(c.Ed, prj, o, paper, ref boxes, bs => { if (gopLoai) SheetPacker.MarkPlanScaleRuns(bs); },
                warn, !gopLoai,
                gopLoai, pagePaper);
            SheetFit.Fit(sheets, paper, pagePaper, paper);
            for (int i = 0; i < sheets.Count; i++) { sheets[i].No = o.Prefix + (o.Start + i).ToString("00"); sheets[i].Title = SheetPacker.TitleOf(sheets[i]); }
            LastSheets = sheets;
            var made = new List<string>();
            KcSheet.RunModel(c.Ed, prj, o, paper, sheets, made);
            prj.S[o.K("Paper")] = o.Paper; prj.S[o.K("Prefix")] = o.Prefix;   // lưu cho In/XuatPDF
            prj.S[o.K("Model")] = "1"; prj.S[o.K("Dense")] = "1";
            KcCad.Save(c.Ed, prj);
            return "Kết cấu: " + sheets.Count + " tờ A3 (" + boxes.Count + " hình)";
        } catch (Exception ex) { return "DTR: lỗi " + ex.Message; }
    }
}
