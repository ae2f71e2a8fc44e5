/*
 * Implements the sheet-layout, title-block, audit and steel cut-list commands as iterator
 * coroutines. Each one yields an Ask prompt and, when resumed, reads the user's answer from c.R,
 * so the code after a yield runs only once that answer exists. Project settings are opened with
 * KcCad.Open, changed in prj.S and written back with KcCad.Save. Layout commands collect drawing
 * parts, pack them onto papers, number the sheets and place them on Model or Layout. Steel
 * commands build QModels per part, group bar pieces by diameter and export cut plans to .xlsx, or
 * append tab-separated rows to a data file that KcCutMany can merge.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    #region khung tên · dàn trang · soát lỗi
    /// <summary>
    /// Edits the title-block fields. The form gets one text field per TitleInfoKeys entry, with the
    /// key in k[0] and the label in k[1], prefilled from prj.S. Without a UI the command only lists
    /// the accepted keys. Saved values reach existing sheets only after a layout command runs
    /// again.
    /// </summary>
    static IEnumerable<Ask> KcTitleInfo(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        if (!Dlg.HasUi)
        {
            c.Note("Thông tin khung tên: lệnh -TSC <khóa>=<giá trị> — khóa " +
                string.Join(", ", TitleInfoKeys.Select(k => k[0])) + ".");
            yield break;
        }
        SimpleForm.NoMemOnce = true;
        var b = SimpleForm.Ask("Thông tin khung tên hồ sơ (TTHS)", "tths",
            TitleInfoKeys.Select(k => { prj.S.TryGetValue(k[0], out var v); return SimpleForm.Field.Text(k[0], k[1], v ?? ""); }).ToArray(),
            "Khung tên dải đứng bên phải (chuẩn HSKT) của DTR / DTRKT / DTRDN. Dàn trang lại để cập nhật các tờ.", "Lưu");
        // A null result means the form was cancelled, so nothing in the project is touched.
        if (b == null) yield break;
        // Every key is overwritten, so a field left blank clears its stored value. A null field
        // value is stored as an empty string.
        foreach (var f in TitleInfoKeys) prj.S[f[0]] = (b.S(f[0]) ?? "").Trim();
        KcCad.Save(c.Ed, prj);
        // Ctx.Prj is replaced so the in-memory context matches the project just saved.
        Ctx.Prj = prj;
        c.Note("Đã lưu thông tin khung tên — chạy lại DTRKT / DTR / DTRDN để cập nhật các tờ.");
    }

    /// <summary>Dàn trang hồ sơ (DTR kết cấu, DTRKT kiến trúc, DTRDN điện nước): hộp SheetForm, không có cửa sổ thì hỏi ở dòng lệnh.</summary>
    static IEnumerable<Ask> KcSheets(ScriptCtx c, bool arch, bool dn)
    {
        var prj = KcCad.Open(c.Ed);
        var o = SheetCmds.Load(prj, arch, dn);
        if (Dlg.HasUi)
        {
            var f = new SheetForm(o);
            Dlg.ShowModal(f);
            if (!f.Ok) yield break;
        }
        else
        {
            // Command-line path: each prompt is followed by a read of c.R. A null Key or a blank
            // answer keeps the value loaded from the project.
            yield return c.Key("khổ giấy [" + string.Join("/", Paper.Choices) + "]", string.Join(" ", Paper.Choices), Paper.Of(o.Paper).Name);
            if (c.R.Key != null) o.Paper = c.R.Key;
            yield return c.Text("tiền tố số hiệu", o.Prefix);
            if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text)) o.Prefix = c.R.Text.Trim();
            yield return c.Key("thay các trang do lần dàn trước tạo [C = có / K = không]", "C K", "C");
            // Replace is true unless the answer is exactly K, so an empty answer keeps the default
            // C.
            o.Replace = !c.R.Is("K");
            yield return c.Key("dàn trên [L = Layout / M = Model]", "L M", o.Model ? "M" : "L");
            if (c.R.Key != null) o.Model = c.R.Is("M");
        }
        // In strip mode o.Paper is split into a landscape paper and a portrait port. Otherwise
        // port stays null, which KcSheetsRun treats as having no second orientation and no strip
        // message.
        Paper paper, port = null;
        if (o.Strip) Paper.StripPair(o.Paper, out paper, out port); else paper = SheetCmds.DesignPaper(o);
        // A fresh notes list is passed in, and arch || dn sends the electrical/plumbing layout
        // down the architectural collection and packing path.
        foreach (var a in KcSheetsRun(c, prj, o, paper, port, new List<string>(), arch || dn, dn)) yield return a;
    }

    /// <summary>Dàn trang + ghi vào DNG (mở + dựng) hoặc vào Model (thêm vào sau). Chạy sau khi hỏi + khung tên xong.</summary>
    static IEnumerable<Ask> KcSheetsRun(ScriptCtx c, Project prj, SheetCmds.Opt o, Paper paper, Paper port,
        List<string> notes, bool arch, bool dn)
    {
        // DTRDN: làm mờ các lớp nền trước khi dàn trang.
        if (dn)
        try { DnCad.FadeLayers(c.Ed); } catch (System.Exception ex) { RibbonUi.Log("DTRDN nen mo: " + ex.Message); }
        // Architectural runs collect through KtSheetArch; paper and port are handed over only for
        // strip runs that are not DTRDN. Structural runs use KcSheet.Collect.
        var parts = arch ? KtSheetArch.Collect(c.Ed, prj, o, notes, port != null && !dn ? paper : null, !dn ? port : null)
            : KcSheet.Collect(c.Ed, prj, o);
        // The electrical/plumbing empty case is checked first so that its own message, listing the
        // commands that draw its figures, wins over the generic one.
        if (parts.Count == 0 && dn) { c.Note("Không có hình điện nước để dàn trang (chạy DNBT, DNCN, DNTN, DNSD, DNSN, DNTK, DNCT, DNTM trước). " + string.Join(" ", notes)); yield break; }
        if (parts.Count == 0)
        {
            c.Note(arch ? "Không có hình kiến trúc để dàn trang (cần tên hình MẶT BẰNG… / MẶT CẮT… / MẶT ĐỨNG… / CHI TIẾT… / BẢNG… hoặc vùng tầng). " + string.Join(" ", notes)
                        : "Không có nội dung để dàn trang (chưa có vùng mặt bằng tầng — lệnh TANG — hay chi tiết, bảng thép do Dalmerix vẽ).");
            yield break;
        }
        var ntPack = new List<string>(notes); // ghi chú riêng CỦA LẦN DÀN NÀY, không nhiễm phiên trước
        // These flags only change prj.S in memory. They are persisted by the KcCad.Save calls
        // below, which the error exits skip.
        prj.S[o.K("Plans")] = o.Plans ? "1" : "0";
        prj.S[o.K("Details")] = o.Details ? "1" : "0";
        prj.S[o.K("Tables")] = o.Tables ? "1" : "0";
        prj.S[o.K("Index")] = o.Index ? "1" : "0";
        // Grouping by type applies only to structural runs, and only when the project number
        // dtrGopLoai is greater than zero.
        var gopLoai = !arch && !dn && prj.N.TryGetValue("dtrGopLoai", out var _gl) && _gl > 0;
        // Callback handed to KcSheet.Pack; it marks plan-scale runs only when grouping is on.
        Action<List<SheetBox>> err = bs => { if (gopLoai) SheetPacker.MarkPlanScaleRuns(bs); };
        // Three packers: oriented packing with both papers for architectural strip runs, plain
        // Pack for other architectural or DTRDN runs, and KcSheet.Pack for structural runs, which
        // may replace parts by ref. Dense mode passes 1000 in place of SheetPacker.Back.
        var pl = arch && port != null && !dn ? SheetPacker.PackOriented(parts, paper, port, ntPack, o.Dense ? 1000 : SheetPacker.Back)
             : arch ? SheetPacker.Pack(parts, paper, ntPack, true, o.Dense ? 1000 : SheetPacker.Back)
                    : KcSheet.Pack(c.Ed, prj, o, paper, ref parts, err, ntPack, !gopLoai, gopLoai, port);
        SheetFit.Fit(pl, paper, port, paper); // kéo vừa từng tờ vào vùng in được
        LastSheets = pl;

        for (var i = 0; i < pl.Count; i++)
        {
            // Numbering example: Prefix "KC-" with Start 1 gives KC-01, KC-02, and so on. The "00"
            // format pads to two digits, so a hundredth sheet becomes KC-100.
            pl[i].No = o.Prefix + (o.Start + i).ToString("00");
            pl[i].Title = arch ? KtSheetArch.TitleOf(pl[i]) : SheetPacker.TitleOf(pl[i]);
        }
        var calloutMsg = ""; // kết quả ghi số tờ vào chi tiết CHỈ DẪN CHI TIẾT (chỉ DTRKT)
        if (arch && !dn)
        try
        {
            // Runs after numbering because it writes the new sheet numbers into callouts. A
            // failure is only logged and does not stop the layout.
            var n = KtSheetArch.FillCallouts(c.Ed, pl);
            if (n > 0) calloutMsg = " Đã ghi số tờ vào " + n + " chỉ dẫn chi tiết (XEM BẢN VẼ " + o.Prefix + "…).";
        }
        catch (System.Exception ex) { RibbonUi.Log("DTRKT chi dan: " + ex.Message); }

        // A sheet counts as portrait when its paper height exceeds its width; the count appears
        // only in the strip message.
        var portN = pl.Count(s => s.Paper != null && s.Paper.H > s.Paper.W);
        var orientMsg = port == null ? "" : portN == 0 ? ", khung tên dải" : ", khung tên dải — " + portN + " tờ đứng";
        var names = new List<string>();
        var cnt = 0;
        if (o.Model)
        {
            // If RunModel fails, a note is shown and the command stops before any settings are
            // saved.
            try { cnt = KcSheet.RunModel(c.Ed, prj, o, paper, pl, names); }
            catch (System.Exception ex) { c.Note("Lỗi dàn trang: " + ex.Message); yield break; }
            // The run's options are remembered under o.K keys so the next run starts from them;
            // Model is stored as "1".
            prj.S[o.K("Paper")] = o.Paper; prj.S[o.K("Prefix")] = o.Prefix; prj.S[o.K("Ve")] = o.Ve; prj.S[o.K("Kt")] = o.Kt;
            prj.S[o.K("Model")] = "1"; prj.S[o.K("Dense")] = o.Dense ? "1" : "0"; prj.S[o.K("Strip")] = o.Strip ? "1" : "0";
            prj.S[o.K("Cover")] = o.Cover ? "1" : "0"; prj.S[o.K("Legend")] = o.Legend ? "1" : "0";
            KcCad.Save(c.Ed, prj);
            c.Note("Đã dàn " + pl.Count + " tờ khổ " + paper.Label + orientMsg + " trên Model, phía trên bản vẽ (" + (o.Index ? "kèm tờ danh mục " + o.Prefix + "00, " : "") + parts.Count + " hình, " + cnt + " đối tượng chép vào khối hình — bản gốc giữ nguyên): " + string.Join(", ", names) + "." + calloutMsg + (ntPack.Count > 0 ? " Lưu ý: " + string.Join("; ", ntPack) + "." : "") + " In: lệnh INBO / PLOT → Các tờ trên Model.");
        }
        else
        {
            // Begin and End bracket the layout edits; the finally block calls End even when
            // RunLayout throws.
            c.Ed.Begin("Dàn trang trên Layout");
            try { KcSheet.RunLayout(c.Ed, prj, o, paper, pl, names); }
            catch (System.Exception ex) { c.Note("Lỗi dàn trang: " + ex.Message); yield break; }
            finally { c.Ed.End(); }
            // Any exception from the revision update is swallowed, so its failure never blocks the
            // layout result.
            try { KtRevisions.UpdateSheets(c.Ed); } catch { } // đợt thay đổi (KT-ĐT) gắn số TỜ đúng như vừa dàn (im lặng nếu chưa có)
            // The o.K("") entry records the created layout names joined by "~"; only the Layout
            // branch writes it.
            prj.S[o.K("")] = string.Join("~", names); prj.S[o.K("Paper")] = o.Paper; prj.S[o.K("Prefix")] = o.Prefix; prj.S[o.K("Ve")] = o.Ve; prj.S[o.K("Kt")] = o.Kt;
            prj.S[o.K("Model")] = "0"; prj.S[o.K("Dense")] = o.Dense ? "1" : "0"; prj.S[o.K("Strip")] = o.Strip ? "1" : "0";
            prj.S[o.K("Cover")] = o.Cover ? "1" : "0"; prj.S[o.K("Legend")] = o.Legend ? "1" : "0";
            KcCad.Save(c.Ed, prj);
            c.Note("Đã dàn " + pl.Count + " trang khổ " + paper.Label + orientMsg + " (" + (o.Index ? "kèm trang danh mục " + o.Prefix + "00, " : "") + parts.Count + " hình): " + string.Join(", ", names) + "." + calloutMsg + (ntPack.Count > 0 ? " Lưu ý: " + string.Join("; ", ntPack) + "." : "") + " In cả bộ ra PDF: INBO / PLOT → Các Layout.");
        }
    }

    /// <summary>
    /// Runs the project audit and counts findings by Level: 0 errors, 1 warnings, 2 notes. With
    /// text set or no UI it ends with a text report. Otherwise it opens a form that can rerun the
    /// audit through runFix, which reloads the project from the document, sets Ctx.Prj and audits
    /// again.
    /// </summary>
    static IEnumerable<Ask> KcAuditCmd(ScriptCtx c, bool text)
    {
        var prj = KcCad.Open(c.Ed);
        List<Finding> list;
        try { list = KcAudit.Run(c.Doc, prj); }
        catch (System.Exception ex) { c.Note("Lỗi rà soát: " + ex.Message); yield break; }
        c.Note("Rà lỗi hồ sơ: " + list.Count(f => f.Level == 0) + " lỗi, " + list.Count(f => f.Level == 1) + " cảnh báo, " + list.Count(f => f.Level == 2) + " lưu ý");
        if (text || !Dlg.HasUi) { c.Report("Rà lỗi hồ sơ", KcAudit.Text(list)); yield break; }
        Func<List<Finding>> runFix = () => { var f = KcCad.Load(c.Doc); Ctx.Prj = f; return KcAudit.Run(c.Doc, f); };
        // Zooms to a square of side Size centred on the finding. For example, X=100, Y=50, Size=20
        // gives the window from (90,40) to (110,60).
        Action<Finding> show = f => c.ZoomWindow(f.X - f.Size / 2, f.Y - f.Size / 2, f.X + f.Size / 2, f.Y + f.Size / 2);
        Dlg.Show(new KcAuditForm(list, runFix, show), null);
    }

    /// <summary>Lưu bảng tính ra .xlsx: thư mục xuất bảng / thư mục Dalmerix / thư mục tài liệu, hỏi tên khi có UI.</summary>
    static string KcSaveXlsx(Project prj, string fileName, string title, string dir = null)
    {
        string d = dir;
        // Order of fallback: the given folder, the stored export folder, the DALMERIX_OUTDIR
        // variable, then My Documents; a folder that does not exist is skipped.
        if (string.IsNullOrWhiteSpace(d)) prj.S.TryGetValue("xlDir", out d);
        if (string.IsNullOrWhiteSpace(d) || !Directory.Exists(d)) d = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        if (string.IsNullOrWhiteSpace(d) || !Directory.Exists(d)) d = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        var path = Path.Combine(d, fileName);
        // Without a UI the combined path is returned as is, with no overwrite prompt.
        if (!Dlg.HasUi) return path;
        var fp = new FilePick { Filter = "Excel (*.xlsx)|*.xlsx", FileName = Path.GetFileName(path), InitialDirectory = d, Title = Brand.Title(title) };
        // A cancelled dialog returns null, and callers treat null as cancel.
        return Dlg.PickSave(fp) ? fp.FileName : null;
    }

    /// <summary>Mở file vừa xuất bằng chương trình mặc định (bỏ qua nếu chỉ dòng lệnh / lỗi).</summary>
    static void KcOpenFile(string file)
    {
        // Any error from opening the file is ignored.
        if (Dlg.HasUi) try { Dlg.Open(file); } catch { }
    }

    /// <summary>Hỏi phần thép (Tất cả / Móng / Dầm / Thân).</summary>
    static IEnumerable<Ask> KcPartAsk(ScriptCtx c, Action<string> got)
    {
        yield return c.Key("phần [T = tất cả / M = móng / D = dầm / H = phần thân]", "T M D H", "T");
        // When there is neither an answer nor a key, the choice defaults to TatCa.
        if (c.R.None && c.R.Key == null) { got("TatCa"); yield break; }
        // Any answer other than M, D or H also maps to TatCa.
        got(c.R.Is("M") ? "Mong" : c.R.Is("D") ? "Dam" : c.R.Is("H") ? "Than" : "TatCa");
    }

    /// <summary>Dựng QModel theo phần: "TatCa" = cả ba (móng, dầm, phần thân).</summary>
    static List<QModel> KcModels(ScriptCtx c, Project prj, string part, HashSet<ACadSharp.Entities.Entity> only)
    {
        var list = new List<QModel>();
        // Parts are built in a fixed order: foundation under Ctx.Mode(false), beams under
        // Ctx.Mode(true), body under KcMode(2). Each build runs inside its own using scope. A part
        // string matching none of these gives an empty list.
        if (part == "TatCa" || part == "Mong") using (Ctx.Mode(false)) list.Add(KcCad.BuildModel(c.Doc, prj, false, only));
        if (part == "TatCa" || part == "Dam") using (Ctx.Mode(true)) list.Add(KcCad.BuildModel(c.Doc, prj, true, only));
        if (part == "TatCa" || part == "Than") using (KcMode(2)) list.Add(KcCad.BuildModel(c.Doc, prj, true, only));
        return list;
    }

    /// <summary>Chiều dài cây thép MẶC ĐỊNH: giá trị đã nhớ, không thì 11700 mm.</summary>
    static double KcStock()
    {
        // Lmax is read inside Ctx.Mode(false), the same scope KcModels uses for the Mong model.
        double v; using (Ctx.Mode(false)) v = Ctx.G("Lmax");
        // The test also fails for NaN, so a stored value that is missing, unparsable or
        // under 1000 mm falls back to 11700 mm; any value of 1000 or more is kept as remembered.
        return v >= 1000 ? v : 11700;
    }

    /// <summary>Bảng cắt uốn thép: tối ưu lượng đặt hàng theo đường kính, gộp kết quả các phần đã chọn.</summary>
    static IEnumerable<Ask> KcCut(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        string part = "TatCa";
        foreach (var a in KcPartAsk(c, p => part = p)) yield return a;
        HashSet<ACadSharp.Entities.Entity> only = null;
        var picked = false;
        // picked stays false if KcScope never calls back, and then the command ends. A non-null
        // but empty set also ends it, while null is passed on to KcModels as is.
        foreach (var a in KcScope(c, s => { only = s; picked = true; })) yield return a;
        if (!picked) yield break;
        if (only != null && only.Count == 0) yield break;
        var stock = KcStock();
        yield return c.Number("chiều dài cây thép (mm)", stock);
        // The entered length is rounded to whole millimetres. A zero or negative entry keeps the
        // default.
        if (!c.R.None && c.R.Num > 0) stock = Math.Round(c.R.Num);

        // Keyed by bar diameter in a SortedDictionary, so results and report lines come out in
        // ascending diameter.
        var byD = new SortedDictionary<int, List<CutPiece>>();
        Action<QModel> add = M =>
        {
            foreach (var g in M.Gs)
                foreach (var b in g.R.Bars)
                {
                    // The product is computed in long. Example: b.N=4 bars per member and g.N=3
                    // members give 12 pieces of length b.Len.
                    long cnt = (long)b.N * g.N;
                    // This check runs before the Lens branch, so a bar with its own Lens list
                    // still needs a positive count and Len to be cut.
                    if (cnt <= 0 || b.Len <= 0) continue;
                    if (!byD.TryGetValue(b.D, out var lst)) byD[b.D] = lst = new List<CutPiece>();
                    // Pieces are labelled member name, a dash, then bar mark.
                    var lb = g.It.Name + "-" + b.Mk;
                    // thanh có danh sách đoạn riêng (Lens): mỗi cấu kiện cắt đủ các đoạn đó
                    if (b.Lens != null && b.Lens.Length > 0)
                        for (int rep = 0; rep < g.N; rep++)
                            foreach (var len in b.Lens) lst.Add(new CutPiece { Len = len, Label = lb });
                    else
                        for (long n = 0; n < cnt; n++) lst.Add(new CutPiece { Len = b.Len, Label = lb });
                }
        };
        foreach (var M in KcModels(c, prj, part, only)) add(M);

        if (byD.Count == 0) { c.Note("Không có cốt thép để lập bảng cắt."); yield break; }
        // One cut solution per diameter, in the same ascending order.
        var res = byD.Select(kv => CutOpt.Solve(kv.Key, (int)stock, kv.Value, 1000)).ToList();

        var lines = new StringBuilder("Bảng cắt thép (cây " + TorvoLia.Calc.I(stock) + " mm)\n");
        // Lengths are divided by 1000 for metres, and Waste is scaled by 100 for a percentage. For
        // example, Need 23400 prints as 23.40 m.
        foreach (var r in res) lines.AppendLine(string.Format(KIC, "  Ø{0,-3}: cần {1,9:0.00} m → {2,5} cây ({3,9:0.00} m), hao hụt {4:0.0} %", r.D, r.Need / 1000, r.Bars, r.Buy / 1000, r.Waste * 100));
        var file = KcSaveXlsx(prj, Cmds.SafeFile(Ctx.GS("name")) + "_CatThep.xlsx", "Lưu bảng cắt thép");
        // If the save dialog is cancelled, the cut list is shown as a text report instead of a
        // file.
        if (file == null) { c.Report("CATTHEP", lines.ToString()); yield break; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The final argument tells the writer whether the list came from a selection rather
            // than the whole model.
            CutCmds.Write(file, res, (int)stock, part, only != null);
        }
        catch (System.Exception ex) { c.Note("Không ghi được file: " + ex.Message + ". File có đang mở trong Excel không?"); yield break; }
        c.Note("Đã xuất bảng cắt thép: " + file + " — " + res.Sum(r => r.Bars) + " cây, " + res.Count + " đường kính");
        KcOpenFile(file);
    }

    /// <summary>Ghi số hiệu thép của bộ đã dựng vào cuối tệp dữ liệu (để gộp nhiều bộ).</summary>
    static IEnumerable<Ask> KcSteelData(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        yield return c.Text("tệp dữ liệu thép (ghi thêm vào cuối)");
        // No answer or a blank path ends the command before any model is built.
        if (c.R.None) yield break;
        if (string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        var file = c.R.Text.Trim().Trim('"');
        yield return c.Text("tên bộ / phần", Ctx.GS("name"));
        // A blank set name falls back to the project name.
        var bo = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? Ctx.GS("name") : c.R.Text.Trim();
        string part = "TatCa";
        foreach (var a in KcPartAsk(c, p => part = p)) yield return a;
        var sb = new StringBuilder();
        var n = 0;
        var seenIds = new HashSet<string>(); // chống đếm lặp: cùng id chỉ ghi thép một lần
        foreach (var M in KcModels(c, prj, part, null))
        {
            // Ids seen in a model are merged into seenIds only after that whole model is written.
            // A repeated Id inside one model is therefore written each time, while a group whose
            // Id appeared in an earlier part's model is skipped.
            var ids = new HashSet<string>();
            foreach (var g in M.Gs)
            {
                if (seenIds.Contains(g.It.Id)) continue;
                ids.Add(g.It.Id);
                var loai = g.It.Type == "ovang" && VomDoc.On(g.It.P) ? "Dải mái dốc" : Defs.Label[g.It.Type];
                foreach (var b in g.R.Bars)
                {
                    // Bars with a non-positive count or length, or members with no count, are left
                    // out and do not add to n.
                    if (b.N <= 0 || b.Len <= 0 || g.N <= 0) continue;
                    Func<string, string> f = ThepTongHop.F;
                    // One tab-separated row per bar with 15 columns. Text columns pass through
                    // ThepTongHop.F and numbers use KIC. Dims and Lens are joined with commas, Txt
                    // with "|", and Avg is written as 1 or 0.
                    sb.Append(string.Join("\t", new[] { f(bo), f(g.It.Name), f(loai), g.N.ToString(KIC),
                        f(b.Mk), b.D.ToString(KIC), b.Type ?? "",
                        string.Join(",", (b.Dims ?? new int[0]).Select(v => v.ToString(KIC))),
                        b.Txt == null ? "" : string.Join("|", b.Txt.Select(f)),
                        b.Len.ToString(KIC), b.N.ToString(KIC),
                        b.Nl.ToString(KIC), b.Avg ? "1" : "0",
                        b.Lens == null ? "" : string.Join(",", b.Lens.Select(v => v.ToString(KIC))),
                        f(b.Lab)}) + "\n");
                    n++;
                }
            }
            seenIds.UnionWith(ids);
        }
        // UTF-8 without a BOM, so appending one run after another never puts a BOM mark in the
        // middle of the file.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!); File.AppendAllText(file, sb.ToString(), new UTF8Encoding(false)); }
        catch (System.Exception ex) { c.Note("Không ghi được tệp: " + ex.Message); yield break; }
        // n counts the rows written, not distinct bar marks.
        c.Note("Đã ghi " + n + " số hiệu thép (" + bo + ") vào " + file);
    }

    /// <summary>Hỏi các tệp dữ liệu đầu vào (hộp chọn nhiều tệp, hoặc dòng chữ cách nhau bằng ;).</summary>
    static IEnumerable<Ask> KcDataFiles(ScriptCtx c, string what, Action<List<string>> got)
    {
        List<string> fs = null;
        if (Dlg.HasUi)
        {
            var fp = new FilePick { Multiselect = true, Filter = Lang.T("Tệp dữ liệu (*.txt;*.tsv;*.dat)|*.txt;*.tsv;*.dat|Mọi tệp (*.*)|*.*"), Title = Brand.Title("Chọn các tệp dữ liệu " + what) };
            // Cancelling the multi-file dialog leaves fs null, which falls through to the typed
            // prompt.
            if (Dlg.PickOpen(fp)) fs = fp.FileNames.ToList();
        }
        if (fs == null)
        {
            yield return c.Text("các tệp dữ liệu " + what + " (cách nhau bằng ;)");
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            // Paths are split on ";", trimmed, stripped of quotes, and empty entries are dropped.
            fs = c.R.Text.Split(';').Select(s => s.Trim().Trim('"')).Where(s => s != "").ToList();
        }
        var miss = fs.Where(f => !File.Exists(f)).ToList();
        // An empty list or any missing file stops the command without calling got.
        if (fs.Count == 0 || miss.Count > 0) { c.Note("Không thấy tệp: " + string.Join(", ", miss)); yield break; }
        got(fs);
    }

    /// <summary>Bảng cắt uốn thép tổng hợp từ nhiều tệp dữ liệu thép: Excel gồm tóm tắt, khối lượng, bảng thép và các mẫu cắt.</summary>
    static IEnumerable<Ask> KcCutMany(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        List<string> files = null;
        foreach (var a in KcDataFiles(c, "thép (-XTHEP)", f => files = f)) yield return a;
        if (files == null) yield break;
        var stock = KcStock();
        yield return c.Number("chiều dài cây thép (mm)", stock);
        // Same length rule as KcCut: a positive entry is rounded to whole millimetres, otherwise
        // the remembered or default length stays.
        if (!c.R.None && c.R.Num > 0) stock = Math.Round(c.R.Num);
        List<ThepTongHop.Row> rows;
        try { rows = ThepTongHop.Read(files); }
        catch (System.Exception ex) { c.Note("Không đọc được tệp dữ liệu: " + ex.Message); yield break; }
        if (rows.Count == 0) { c.Note("Tệp dữ liệu trống."); yield break; }
        var res = ThepTongHop.Solve(rows, (int)stock);
        // The suggested folder is that of the first data file, ahead of the stored export folder.
        var file = KcSaveXlsx(prj, "CatUonThep_TongHop.xlsx", "Lưu bảng cắt uốn thép tổng hợp", Path.GetDirectoryName(Path.GetFullPath(files[0])));
        if (file == null) yield break;
        // The sheet title joins the project name, each distinct set name from the rows and the
        // stock length.
        var ten = Ctx.GS("name") + " — " + string.Join(", ", rows.Select(q => q.Bo).Distinct()) + " — cây thép " + stock + " mm";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // Workbook order: summary, mass, bar bending schedule, then one or more
            // cutting-pattern sheets appended after them.
            var sheets = new List<XSheet> { CutCmds.SummarySheet(res, (int)stock, ten), ThepTongHop.Mass(rows, ten), ThepTongHop.Bbs(rows, ten) };
            sheets.AddRange(CutCmds.PatternSheets(res, (int)stock, ten)); // mẫu cắt
            Xlsx.Save(file, null, sheets.ToArray());
        }
        catch (System.Exception ex) { c.Note("Không ghi được tệp Excel: " + ex.Message); yield break; }
        c.Note("Đã xuất bảng cắt uốn thép tổng hợp (" + rows.Count + " số hiệu, " + res.Sum(r => r.Bars) + " cây): " + file);
        KcOpenFile(file);
    }
    #endregion
}
