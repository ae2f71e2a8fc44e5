using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Cửa sổ CAD trên Avalonia: thanh lệnh + CadView điều khiển bằng máy trạng thái của ACadEd
/// (EditController). Toàn bộ ngữ nghĩa lệnh lấy từ Core; cửa sổ này chỉ là giao diện.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Sửa định nghĩa thuộc tính (ATTDEF) qua hộp thoại; bản chèn đã có chỉ nhận định nghĩa mới
    /// qua ATTSYNC.</summary>
    public void EditAttDef(AttributeDefinition ad)
    {
        if (Ed == null || ad == null) return;
        var dlg = new AttDefDialog(Doc!, ad, ad.Height, ad.Style?.Name);
        if (!Dlg.ShowModal(dlg, this).GetValueOrDefault()) return;
        // The edit runs through EditProps inside RunCmd so the change goes through the editor
        // rather than being set on the entity directly.
        RunCmd(() => Ed!.EditProps(new Entity[] { ad }, e =>
        {
            ad.Tag = dlg.Tag; ad.Prompt = dlg.PromptText; ad.Value = dlg.Default; ad.Flags = dlg.Flags;
            // The dialog gives rotation in degrees and the entity stores radians: 90 becomes π/2,
            // about 1.5708.
            ad.Height = dlg.TextHeight; ad.Rotation = dlg.RotationDeg * Math.PI / 180;
            // An unknown or null style name leaves the current style in place instead of clearing
            // it.
            if (dlg.StyleName != null && Doc!.TextStyles.TryGetValue(dlg.StyleName, out var ts)) ad.Style = ts;
        }, "Sửa định nghĩa thuộc tính " + dlg.Tag));
        // The ATTSYNC hint is added when the definition sits in model space, in a "*Paper" block
        // or has no block owner; for other blocks the message stays short.
        AddHistory("Đã sửa định nghĩa thuộc tính " + dlg.Tag + (ad.Owner is BlockRecord br2 && br2 != Doc!.ModelSpace && !br2.Name.StartsWith("*Paper") ? "" : " — bản chèn đã có: ATTSYNC"));
        View.InvalidateScene();
    }

    private void ShowHatchDialog()
    {
        if (Ed == null) return;
        // A non-positive remembered gap falls back to the document default from
        // KtWalls.DefaultGap.
        double gap = Ctl.HatchGap > 0 ? Ctl.HatchGap : KtWalls.DefaultGap(Ed.Doc);
        string? host = XrefCache.HostPath(Ed.Doc);
        var dlg = new HatchDialog(this, Ctl.HatchMat, gap, Ctl.HatchAngle, Ctl.HatchStd, Ctl.HatchScale, Ctl.HatchAnno,
            host != null ? Path.GetDirectoryName(host) : null);
        if (!Dlg.ShowModal(dlg, null).GetValueOrDefault()) return;
        RunCmd(() =>
        {
            // A chosen standard pattern starts a standard hatch; otherwise a material hatch uses
            // the gap and angle, and the annotative flag is stored on Ctl first.
            if (dlg.Std != null) Ctl.StartHatchStd(dlg.Std, dlg.Scale, dlg.Angle, dlg.Anno);
            else { Ctl.HatchAnno = dlg.Anno; Ctl.StartHatch(dlg.Mat, dlg.Gap, dlg.Angle); }
        });
    }

    /// <summary>
    /// Only paper-space layouts that own a block, in tab order; with no document the list is empty.
    /// </summary>
    public List<ACadSharp.Objects.Layout> PaperLayouts() =>
        Doc == null ? new() : Doc.Layouts.Where(l => l.IsPaperSpace && l.AssociatedBlock != null).OrderBy(l => l.TabOrder).ToList();

    /// <summary>Hộp thoại In — mô hình và các bố cục, chọn khung; lệnh PLOT.</summary>
    public void ShowPlotDialog(List<PlotPage>? frames = null)
    {
        if (Ed == null || Doc == null) return;
        // Linked images are redrawn before frames are read so the print reflects their current
        // state.
        FlushLinks("Đang vẽ lại hình liên kết trước khi in…");     // liên kết vẽ lại trước khi lấy khung/in
        // Phối cảnh tự động: cập nhật ảnh phối cảnh sai theo mô hình trước khi in (hỏi trước).
        try { if (KtPerspAuto.IsStale(Ed)) { int n = KtPerspAuto.All(Doc).Count;
                // Any failure while checking or updating stale perspective images is swallowed so
                // printing can still go on; with prompts off the update runs without asking.
                if (n > 0 && (NoClosePrompt || Dlg.Ask(n + Lang.T(" ảnh phối cảnh chưa theo mô hình mới (đã sửa sau khi dựng ảnh).\n\nCó = vẽ lại ảnh trước khi in (PCCN)\nKhông = in ảnh cũ"), "Lorlefen — In", null, DlgIcon.Question, true))) AddHistory(KtPerspAuto.Update(Ed)); } } catch { }
        var sc = Ed.Cs.Scene; var v = View.View;
        // Model extents are passed as {minX, minY, maxX, maxY} when the scene reports visible
        // extents, otherwise null.
        double[]? modelExt = sc != null && sc.VisibleExtents(out double ex, out double ey, out double ea, out double eb)
            ? new[] { ex, ey, ea, eb }
            : null;
        // The visible screen rectangle in world units; the Y values are swapped because screen Y
        // grows downward: pixel row H is the world bottom.
        double[] screen = new[] { v.Wx(0), v.Wy(v.H), v.Wx(v.W), v.Wy(0) };
        string jobName = PlotJobName();
        string? dir = !string.IsNullOrEmpty(DocPath)
            ? Path.GetDirectoryName(DocPath)!
            : null;
        // The default PDF sits next to the drawing, or in Documents for an unsaved one, named
        // after the job: "Plan.dwg" gives "Plan.pdf".
        string pdf = Path.Combine(dir ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), jobName + ".pdf");
        var dlg = new PlotDialog(this,
            frames ?? Plot.ModelSheets(Doc),   // khung cho sẵn (từ tập bản vẽ) hoặc các khung của mô hình
            Plot.LayoutPages(Doc), modelExt, screen, pdf, KtDims.Scale(Doc), frames != null,
            Doc, dir) { PreviewHook = PlotPreviewPages, DwgName = !string.IsNullOrEmpty(DocPath) ? DocPath : jobName + ".dwg" };
        if (!Dlg.ShowModal(dlg, this).GetValueOrDefault()) return;
        // With window picking the print is deferred until the user picks two points; DoPlot then
        // gets a single page built from them.
        if (dlg.PickWindow)
        {   // Chọn khung 2 điểm trên màn hình rồi in nó.
            RunCmd(() => Ctl.StartPickWindow("IN PDF", (x0, y0, x1, y1) =>
                DoPlot(new List<PlotPage> { dlg.MakeWindowPage(x0, y0, x1, y1) }, dlg)));
            return;
        }
        DoPlot(dlg.Pages, dlg);
    }

    /// <summary>PAGESETUP: thiết lập trang các Layout; Sửa… mở hộp thoại in trên tờ của Layout đó,
    /// Đồng ý ghi khổ giấy và bảng kiểu in đã chọn vào Layout (một bước hoàn tác).</summary>
    private void ShowPageSetup()
    {
        if (Ed == null || Doc == null) return;
        string? dir = !string.IsNullOrEmpty(DocPath) ? Path.GetDirectoryName(DocPath) : null;
        Dlg.ShowModal(new PageSetupManager(Doc, CurLayout, l =>
        {
            double[] sheet = { 0, 0, l.PaperWidth, l.PaperHeight };
            var dlg = new PlotDialog(this, null, null, sheet, sheet, Path.Combine(dir ?? "", l.Name + ".pdf"), 1, false, Doc, dir)
                { Title = Lang.T("Thiết lập trang — ") + l.Name };
            dlg.SelectPaper(l.PaperWidth, l.PaperHeight);
            if (Dlg.ShowModal(dlg) != true || dlg.PickPaper is not { } p) return false;   // chủ = hộp quản lý đang mở
            string n = p.Item1.TrimEnd('D');          // A4D = A4 đứng
            LayoutOps.PageSetup(Ed, l, new TorvoLia.Paper { Name = n, W = p.Item2, H = p.Item3,
                Media = FormattableString.Invariant($"ISO_full_bleed_{n}_({p.Item2:0.00}_x_{p.Item3:0.00}_MM)") }, dlg.StyleSheet);
            return true;
        }, SetLayout), this);
    }

    /// <summary>Tên công việc in: chính tên bản vẽ (không đuôi) — in ra khay/PDF lấy nó làm tên tệp (như AutoCAD).</summary>
    private string PlotJobName()
    {
        string s = Path.GetFileNameWithoutExtension(DocName ?? "");
        // An empty or missing drawing name still yields a usable file name.
        return s.Length > 0 ? s : "BanVe";
    }

    /// <summary>Cảnh cho trang in: có trang bố cục → cảnh mô hình; toàn mô hình → cảnh hiện tại.</summary>
    private CadScene PlotScene(IEnumerable<PlotPage> pages) =>
        pages != null && pages.Any(p => p.Layout != null) ? Ed!.ModelCs : Ed!.Cs;

    /// <summary>Hook xem trước: kết xuất PDF nhiều trang rồi mở trình xem hệ thống (chế độ thử: chỉ ghi đường dẫn).</summary>
    private string? PlotPreviewPages(List<PlotPage> pages, PlotOpts o)
    {
        if (Ed == null || pages == null || pages.Count == 0) return Lang.T("Không có trang để xem trước");
        // The process id plus the low 16 bits of the tick count keep preview files from different
        // runs and repeated previews apart.
        string path = Path.Combine(Path.GetTempPath(), "lorlefen_preview_" + Environment.ProcessId + "_" + (Environment.TickCount & 0xFFFF) + ".pdf");
        string? err;
        try { using (Progress.Begin(Lang.T("Xem trước bản in"), true)) err = Plot.Pdf(PlotScene(pages)!, pages, o, path); }
        catch (OperationCanceledException) { return Lang.T("Đã hủy xem trước"); }
        catch (Exception e) { return e.Message; }
        if (err != null) return err;
        // With prompts off the file is only recorded in LastPreview and no viewer opens.
        if (NoClosePrompt) { LastPreview = path; return null; }            // mã test: không mở trình xem
        try { Dlg.Open(path); return null; }                         // mở bằng trình xem PDF hệ thống
        catch (Exception e) { return Lang.T("Không mở được trình xem PDF: ") + e.Message; }
    }

    /// <summary>In ra máy in CUPS (Linux).</summary>
    private string? PrintCups(List<PlotPage> pages, PlotOpts o)
    {
        string? def = null;
        var printers = PlotCups.Available ? PlotCups.Printers(out def) : null;
        // With no CUPS or no printers, the pages are routed to a PDF instead, and the message says
        // so.
        if (printers == null || printers.Count == 0)
        {   // Máy chưa có máy in: dự phòng qua PDF.
            string msg = PlotDialog.PrintViaPdf(PlotScene(pages)!, pages, o, PlotJobName());
            return Lang.T("Máy này chưa có máy in (Cài đặt hệ thống ▸ Máy in & Máy quét) — ") + msg;
        }
        var pd = new PrinterDialog(printers, def, pages);
        if (!Dlg.ShowModal(pd, this).GetValueOrDefault()) return "Đã hủy in";
        string res;
        try { using var _pr = Progress.Begin("In " + pages.Count + " trang", true);
            // A null result means success; the out message is returned then, so the caller always
            // gets text to show.
            res = PlotCups.Print(PlotScene(pages)!, pages, o, pd.Printer, pd.Copies, pd.Fit, PlotJobName(), out string msg); return res ?? msg; }
        catch (OperationCanceledException) { return "Đã hủy in"; }
        catch (Exception e) { return e.Message; }
    }

    private void DoPlot(List<PlotPage> pages, PlotDialog dlg)
    {
        // Every outcome writes LastPlot, so the last print result can be read back afterwards.
        if (pages == null || pages.Count == 0) { AddHistory(LastPlot = "Không có trang nào để in"); return; }
        if (dlg.ToBatch) { AddToPdfSet(pages, dlg.Opts); return; }          // thêm vào tập PDF
        if (dlg.ToPrinter)
        {   // ra máy in: GDI nếu có (Windows), còn lại qua CUPS.
            // With prompts off the printer dialog is skipped and a fixed note is returned; GDI
            // printing is used wherever Plot.CanPrintGdi is true, otherwise CUPS.
            string? merr = NoClosePrompt ? "(tự thử: bỏ qua hộp chọn máy in)"
                : Plot.CanPrintGdi ? Plot.PrintWin(Hwnd(), PlotScene(pages)!, pages, dlg.Opts, PlotJobName())
                : PrintCups(pages, dlg.Opts);
            if (merr != null) AddHistory(LastPlot = merr);
            return;
        }
        string? err;
        try { using var _p = Progress.Begin("Xuất PDF " + pages.Count + " trang", true);
            err = Plot.Pdf(PlotScene(pages)!, pages, dlg.Opts, dlg.PdfPath); }
        catch (OperationCanceledException) { AddHistory(LastPlot = "Đã hủy xuất PDF"); return; }
        catch (Exception e) { err = e.Message; }
        if (err != null)
        {
            AddHistory(LastPlot = err);
            if (!NoClosePrompt) Dlg.Msg(Lang.T(err), "In PDF", this, DlgIcon.Warning);
            return;
        }
        AddHistory(LastPlot = "Đã in " + pages.Count + " trang ra " + dlg.PdfPath);
        if (dlg.OpenAfter && !NoClosePrompt)
            try { Dlg.Open(dlg.PdfPath); } catch (Exception e) { AddHistory("Không mở được PDF: " + e.Message); }
    }

    // Tập PDF: gom nhiều bản vẽ/bố cục/khung vào một PDF nhiều trang.
    private void AddToPdfSet(List<PlotPage> pages, PlotOpts o)
    {
        try
        {
            // Chưa có tập (hoặc tập cũ đã xuất): tạo tập mới với tệp PDF trong thư mục tạm.
            if (pdfSet == null || pdfSet.Finished) pdfSet = new PdfSet(Path.Combine(Path.GetTempPath(), "Lorlefen_tap_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf"));
            pdfSet.Add(PlotScene(pages)!, pages, o, PlotJobName());
            PlotDialog.BatchInfo = pdfSet!.ToString();                     // in tiếp trang mới: hiện số tập hiện có
            AddHistory(LastPlot = "Tập PDF: thêm " + pages.Count + " trang — có "
                + pdfSet!.ToString() + ". Mở bản vẽ khác rồi In ▸ Thêm vào tập PDF; xong: lệnh TAPPDF (Xuất tập PDF…)");
        }
        catch (Exception e) { AddHistory(LastPlot = "Lỗi thêm vào tập PDF: " + e.Message); }
    }

    /// <summary>Xuất tập PDF đang gom (path null: hộp thoại lưu; tham số để lập trình/thử — vẫn giữ tập). Rỗng → thông báo.</summary>
    public string? ExportPdfSet(string? path = null)
    {
        // Exporting with no set or an empty set returns "không có tập"; the message box only
        // appears for the interactive path.
        if (pdfSet == null || pdfSet.Pages == 0)
        {
            if (path == null) Dlg.Msg(Lang.T("Chưa có tập PDF nào đang gom.\n\nMở hộp In (Ctrl+P) → chọn trang / khung → \"Thêm vào tập PDF\"; mở bản vẽ khác (cùng cửa sổ) rồi thêm tiếp; xong vào Tệp ▸ Xuất tập PDF…."), "Tập PDF", this, DlgIcon.Info);
            return "không có tập";
        }
        if (path == null)
        {
            string dir = !string.IsNullOrEmpty(DocPath) ? Path.GetDirectoryName(DocPath)! : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var pick = new FilePick { Filter = "PDF|*.pdf", FileName = "TapBanVe_" + DateTime.Now.ToString("yyyyMMdd") + ".pdf", InitialDirectory = dir, Title = Lang.T("Xuất tập PDF (") + pdfSet + ")" };
            if (!Dlg.PickSave(pick, this)) return "thôi";
            path = pick.FileName!;
            // The summary is taken before SaveAs so the history entry still describes the set
            // after it is cleared.
            string info = pdfSet.ToString(); string? e0 = pdfSet.SaveAs(path);
            if (e0 != null) { AddHistory(e0); Dlg.Msg(Lang.T(e0), "Tập PDF", this, DlgIcon.Warning); return e0; }
            // The set and the dialog's batch note are cleared only after a successful save; on
            // failure both stay for a retry.
            pdfSet = null; PlotDialog.BatchInfo = null;
            AddHistory("Đã xuất tập PDF " + info + " → " + path);
            try { Dlg.Open(path); } catch { }
            return null;
        }
        string? err = pdfSet!.SaveAs(path);
        if (err == null) { pdfSet = null; PlotDialog.BatchInfo = null; AddHistory("Đã xuất tập PDF → " + path); }
        return err;
    }

    /// <summary>Bỏ tập PDF đang gom (hỏi xác nhận).</summary>
    private void DropPdfSet()
    {
        if (pdfSet == null) { AddHistory("Không có tập PDF đang gom"); return; }
        if (!Dlg.Ask(Lang.T("Bỏ tập PDF đang gom (") + pdfSet + ")?", "Tập PDF", this, DlgIcon.Question, true)) return;
        // The set is disposed before it is dropped, so its temporary file does not stay held.
        pdfSet.Dispose(); pdfSet = null; PlotDialog.BatchInfo = null;
        AddHistory("Đã bỏ tập PDF");
    }

    /// <summary>Đóng cửa sổ có tập chưa xuất: Có = xuất (Lưu dưới…) · Không = bỏ · Thôi = không đóng.</summary>
    private bool ConfirmPdfSet()
    {
        // Closing never waits when prompts are off or there is nothing unsaved: an empty, finished
        // or missing set is disposed and cleared so the window can close.
        if (NoClosePrompt || pdfSet == null || pdfSet.Pages == 0 || pdfSet.Finished) { pdfSet?.Dispose(); pdfSet = null; return true; }
        bool? a = Dlg.AskCancel(Lang.T("Tập PDF đang gom ") + pdfSet + Lang.T(" chưa xuất.\n\nCó: xuất ra tệp  ·  Không: bỏ  ·  Thôi: không đóng."), "Tập PDF", null, DlgIcon.Question, true);
        if (a == null) return false;
        // Export through the save dialog clears pdfSet only on success, so a still-present set
        // means the user cancelled or saving failed; the close is then refused.
        if (a == true) { ExportPdfSet(); if (pdfSet != null) return false; /* huỷ lưu → không đóng */ }
        else { pdfSet.Dispose(); pdfSet = null; PlotDialog.BatchInfo = null; }
        return true;
    }

    /// <summary>Xuất các trang in thẳng xuống PDF (không hộp thoại). Trả đường dẫn hoặc null.</summary>
    public string? OfferPdf(List<PlotPage> pages, string path, bool mono)
    {
        // Failures return null and are only written to history; no dialog is shown.
        if (pages == null || pages.Count == 0 || path == null) { AddHistory("Không có trang nào để in"); return null; }
        string? err = null;
        try {
            string? pe = Plot.Pdf(PlotScene(pages)!, pages, new PlotOpts { Mono = mono }, path);
            // A missing output file counts as failure even when Plot.Pdf reported no error.
            if (!File.Exists(path)) err = pe ?? "không tạo được tệp";
        } catch (Exception e) { err = e.Message; }
        if (err != null) { AddHistory("Không xuất được PDF: " + err); return null; }
        AddHistory("Đã xuất PDF " + pages.Count + " trang → " + path);
        return path;
    }

    /// <summary>Thư viện khối: chọn mẫu (cửa… hoặc nội thất) rồi chèn.</summary>
    public void ShowLibrary(bool furn, int kind)
    {
        if (Ed == null) return;
        var dlg = new DoorDialog(this, furn ? 0 : kind, furn);
        // A cancelled dialog or a dialog with no chosen sample inserts nothing.
        if (!Dlg.ShowModal(dlg, this).GetValueOrDefault() || dlg.Sample == null) return;
        if (furn) RunCmd(() => Ctl.StartFurn(dlg.Sample));
        else RunCmd(() => Ctl.StartDoor(dlg.Sample, dlg.Opts));
    }

    /// <summary>Chế độ chuột phải của khung vẽ (0…2; chưa có khung vẽ: 1).</summary>
    public int RightClickMode { get => View?.RightMode ?? 1; set { if (View != null) View.RightMode = Math.Max(0, Math.Min(2, value)); } }

    /// <summary>Hộp thoại nháp/lưới/bắt điểm; sau khi áp dụng đồng bộ về vport bản vẽ.</summary>
    public void ShowDraftSettings(int tab)
    {
        if (Ed == null) return;
        var dlg = new DraftDialog(Ctl, tab, RightClickMode);
        if (Dlg.ShowModal(dlg, this).GetValueOrDefault())
        {
            RightClickMode = dlg.RightMode;
            WriteVport(); SyncAids(); View.InvalidateScene();
            // UI state is not written when prompts are off.
            if (!NoClosePrompt) SaveUiState();
        }
        CmdBox.Focus();
    }

    /// <summary>Ghi thiết lập lưới/bắt điểm của Ctl về VPort *Active của bản vẽ.</summary>
    private void WriteVport()
    {
        try
        {
            var vp = Doc == null ? null : Doc.VPorts.FirstOrDefault(x => string.Equals(x.Name, "*Active", StringComparison.OrdinalIgnoreCase));
            // Only the "*Active" viewport, matched without regard to case, receives the settings.
            if (vp == null) return;                     // chưa có *Active: bỏ qua
            vp.ShowGrid = Ctl.GridOn;
            vp.SnapOn = Ctl.SnapGridOn;
            vp.SnapSpacing = new CSMath.XY(Ctl.SnapUnit, Ctl.SnapUnit);
            vp.GridSpacing = new CSMath.XY(Ctl.GridUnit, Ctl.GridUnit);
            // Minor lines per major line are clamped to 1…100 so the short cast cannot overflow.
            vp.MinorGridLinesPerMajorGridLine = (short)Math.Max(1, Math.Min(100, Ctl.GridMajor));
        } catch { }
    }

    private void Recent(string c)
    {
        recentCmds.Remove(c);
        recentCmds.Insert(0, c);
        // Keeps eight distinct commands with the newest first; a repeat moves to the front instead
        // of showing twice.
        if (recentCmds.Count > 8) recentCmds.RemoveAt(8);
    }

    /// <summary>Mục menu ngữ cảnh theo trạng thái: đang có lệnh → Enter/Esc/các lựa chọn của lời nhắc;
    /// rảnh → Lặp lại, lệnh gần, mục Sửa (SelMenu), Hoàn tác/Làm lại, Trượt/Thu phóng/Xem hết/Chọn hết.
    /// Khóa null = dấu phân cách; "Cha>Con" = menu con.</summary>
    public List<KeyValuePair<string, Action?>> ContextItems()
    {
        var list = new List<KeyValuePair<string, Action?>>();
        void S(string? t, Action? a) => list.Add(new KeyValuePair<string, Action?>(t!, a));
        // While a command runs, only Enter, Esc and the prompt's own options are offered.
        if (!Ctl.IsIdle)
        {
            S("Enter", () => Send(""));
            S("Thôi (Esc)", () => RunCmd(() => Ctl.Escape()));
            List<KeyValuePair<string, string>>? opts = null;
            try { opts = Ctl.PromptOptions(); } catch { }
            if (opts != null && opts.Count > 0)
            {
                S(null, null);
                // The key is copied into a local so each item sends its own option.
                foreach (var o in opts) { string k = o.Key; S(o.Value, () => Send(k)); }
            }
            return list;
        }
        if (recentCmds.Count > 0) S(Lang.T("Lặp lại ") + recentCmds[0], () => StartCmd(recentCmds[0]));
        // The first recent command is already offered as "repeat", so the list starts at the
        // second and shows at most five.
        foreach (var c in recentCmds.Skip(1).Take(5).ToList()) { string cc = c; S(cc, () => StartCmd(cc)); }
        if (recentCmds.Count > 0) S(null, null);
        foreach (var it in SelMenu.Items(Ed!, true, true))
        {
            if (it == null) { S(null, null); continue; }
            string code = it.Code;
            S(it.Path, () => RunMenuCode(code));
        }
        S(null, null);
        S("Hoàn tác", () => StartCmd("UNDO"));
        S("Làm lại", () => StartCmd("REDO"));
        S(null, null);
        S("Trượt", () => StartCmd("PAN"));
        S("Thu phóng", () => StartCmd("ZOOMCMD"));
        S("Xem hết", () => View.ZoomExtents());
        S("Chọn hết", () => Ctl.SelectAll());
        return list;
    }

    /// <summary>Chạy mã mục menu ngữ cảnh: @DESELECT, @PROPS, @QP, @ORDER:&lt;lựa chọn&gt;; còn lại là tên lệnh.</summary>
    internal void RunMenuCode(string code)
    {
        if (code == "@DESELECT") { Ctl.ClearSelection(); UpdatePrompt(); return; }
        if (code == "@PROPS") { ShowSide(0); return; }      // panel Thuộc tính
        if (code == "@QP") { QpRefresh(true, false); return; }
        if (code.StartsWith("@ORDER:", StringComparison.Ordinal))   // ngữ cảnh Thứ tự vẽ: đáp prompt đang chờ
        {
            string opt = code.Substring("@ORDER:".Length);
            StartCmd("DRAWORDER");
            // The option is sent only if DRAWORDER is still waiting and offers that key; otherwise
            // the command is left at its prompt.
            if (!Ctl.IsIdle && Ctl.PromptOptions().Any(o => o.Key == opt)) Send(opt);
        }
        else StartCmd(code);
    }

    private void ShowContextMenu()
    {
        var menu = new ContextMenu();
        var subs = new Dictionary<string, MenuItem>();
        object? last = null;                 // null|MenuItem|Separator — không để separator liền nhau hay ở đầu
        foreach (var it in ContextItems())
        {
            if (it.Key == null)
            {
                // Separators are skipped at the top and after another separator; "last" tracks
                // what was added, so repeated null keys from ContextItems collapse into one
                // divider.
                if (last != null && last is not Separator) { last = new Separator(); menu.Items.Add(last); }
                continue;
            }
            Action? act = it.Value;
            string lbl = it.Key;
            // Labels of the form "Parent>Child" go into a submenu named Parent; only the first '>'
            // splits, so "A>B>C" becomes parent "A" with item "B>C".
            int gt = lbl.IndexOf('>');
            string name = gt >= 0 ? lbl.Substring(gt + 1) : lbl;
            var item = new MenuItem { Header = Lang.T(name) };
            item.Click += (_, _) => { act!(); CmdBox.Focus(); };
            if (gt < 0) { menu.Items.Add(item); last = item; continue; }
            string parent = lbl.Substring(0, gt);
            // One submenu per parent name: later children with the same parent join the first
            // root, which keeps its position in the menu.
            if (!subs.TryGetValue(parent, out MenuItem? root))
            {
                subs[parent] = root = new MenuItem { Header = Lang.T(parent) };
                menu.Items.Add(root);
                last = root;
            }
            root.Items.Add(item);
        }
        // A separator can only be added after a real item, so the one left last is a trailing
        // separator; removing it keeps the menu from ending with a divider.
        if (last is Separator) menu.Items.Remove(last);    // bỏ separator dư
        menu.Open(View);
    }

    /// <summary>Dải tab Layout ở phía dưới (nội dung dựng ở RefreshLayoutTabs).</summary>
    private Control BuildLayoutTabs()
    {
        layoutTabs = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 10, 0)
        };
        return layoutTabs;
    }

    /// <summary>Dựng lại dải tab: Mô hình + mọi layout giấy (đổi qua SetLayout); + là lệnh layout mới.</summary>
    private void RefreshLayoutTabs()
    {
        if (layoutTabs == null) return;
        layoutTabs.Children.Clear();
        Control Tab(string text, bool on, Action act)
        {
            var t = new ToggleButton
            {
                Content = text, IsChecked = on, FontSize = 11, Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(1, 0, 1, 0), MinHeight = 22, Focusable = false
            };
            t.Click += (_, _) => { act(); CmdBox.Focus(); };
            return t;
        }
        var model = Tab(Lang.T("Mô hình"), CurLayout == null, () => SetLayout(null));
        model.ContextMenu = LayoutTabMenu(null);
        layoutTabs.Children.Add(model);
        foreach (var l in PaperLayouts())
        {
            var ll = l;
            var tab = Tab(l.Name, l == CurLayout, () => SetLayout(ll));
            ToolTip.SetTip(tab, "Layout " + l.Name + " — " + LayoutOps.PaperLabel(l) + Lang.T(" (chuột phải: mới / chép / đổi tên / xóa / thiết lập trang)"));
            tab.ContextMenu = LayoutTabMenu(ll);
            tab.DoubleTapped += (_, e) => { RenameLayoutUi(ll, null); e.Handled = true; };
            layoutTabs.Children.Add(tab);
        }
        var add = Tab("+", false, () => NewLayoutUi());
        ToolTip.SetTip(add, Lang.T("Layout mới (A3 ngang, một khung nhìn nhìn toàn bộ Model)"));
        layoutTabs.Children.Add(add);
        // The checked tab is scrolled into view after layout, at background priority; failures
        // there are ignored.
        var curTab = layoutTabs.Children.OfType<ToggleButton>().FirstOrDefault(x => x.IsChecked.GetValueOrDefault());
        if (curTab != null && layoutScroll != null)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { curTab.BringIntoView(); } catch { } },
                Avalonia.Threading.DispatcherPriority.Background);
    }

    private nint Hwnd()
    {
        var h = this.TryGetPlatformHandle();
        // Without a platform handle zero is returned.
        return h == null ? IntPtr.Zero : h.Handle;
    }

    // ---- 3D: làm việc tại một tầng ----

    /// <summary>Tầng đang làm việc (chỉ 3D); âm = chưa chọn.</summary>
    internal int Work3D { get => work3D; set => work3D = value; }

    /// <summary>Tầng làm việc hiện tại, hoặc null (chưa bật 3D / mô hình trống).</summary>
    internal KtLive3D.Level? WorkLevel3D()
    {
        if (live == null || live.Levels.Count == 0) return null;
        // An unset or out-of-range level is replaced by the level under the view centre.
        if (work3D < 0 || work3D >= live.Levels.Count)
            work3D = LevelOfPlan3D(View.View.Cx, View.View.Cy, 0);
        return live.Levels[work3D];
    }
}
