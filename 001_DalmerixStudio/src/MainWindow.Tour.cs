/*
 * Hosts several command entry points of the main window: toggling the tool bars (clean screen),
 * opening a drawing and repairing the faults an audit finds, importing settings from an installed
 * AutoCAD, running .scr script files, packing a drawing into a ZIP, and an interactive quick-start
 * tour. The tour is a list of steps, each with a Done predicate. A card in the canvas host shows
 * the steps, and a 400 ms timer polls the predicates. A static CommandEnded hook records every
 * finished command in tourRan, so steps can be judged either by commands run or by entities
 * present in the tour's tab. BeginTour must run before BuildTourCard and the timer, because both
 * read the tour list it builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Interactivity;

namespace Dalmerix.Studio;

/// <summary>Cửa sổ chính: khung vẽ, thanh lệnh và hướng dẫn nhanh.</summary>
public sealed partial class MainWindow : Window
{
    // ===================== HƯỚNG DẪN NHANH — chạy lệnh thật =====================
    sealed class TourStep
    {
        /// <summary>
        /// Title and Text are run through Lang.T when the card is built, so they hold the
        /// untranslated source strings.
        /// </summary>
        public string Title = "", Text = "";
        /// <summary>
        /// Predicate polled by TourTick; it reads live drawing or view state and may throw, which
        /// TourTick treats as not done.
        /// </summary>
        public Func<bool> Done = null!;
        /// <summary>
        /// Once true, it is never reset by TourTick, so undoing a finished step does not untick it.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Created by BuildTourCard; they stay null until the card exists.
        /// </summary>
        public TextBlock? Mark, Head, Body;
    }

    /// <summary>Bật/tắt màn hình gọn (CLEANSCREEN). Khi tắt thì khôi phục đúng trạng thái hiện của từng thanh.</summary>
    public void CleanScreen(bool? on)
    {
        // A null argument toggles the current state; true or false forces that state.
        var go = on ?? !cleanScreen;
        // Returning early keeps cleanSaved intact: hiding twice would otherwise save the
        // already-hidden state and lose the original visibility.
        if (go == cleanScreen) return;
        // Null bars are dropped, and cleanSaved is aligned by index with this array, so the order
        // here must stay the same on hide and restore.
        var bars = new[] { menuBar, ribbonBar, propsPanel, sideStrip }.Where(x => x != null).ToArray()!;
        if (go) { cleanSaved = bars!.Select(e => e!.IsVisible).ToArray(); foreach (var o in bars!) o!.IsVisible = false; }
        else if (cleanSaved != null) for (int i = 0; i < bars!.Length && i < cleanSaved.Length; i++) bars[i]!.IsVisible = cleanSaved[i];
        // The flag changes only after the bars are handled, so a restore with no saved states
        // still leaves clean mode.
        cleanScreen = go;
        AddHistory(go ? "Màn hình gọn — Ctrl+0 hoặc CLEANSCREENOFF để hiện lại thanh công cụ" : "Đã hiện lại thanh công cụ");
    }

    // ===================== MỞ VÀ CỨU BẢN VẼ (RECOVER) =====================

    /// <summary>RECOVER: chọn tệp (nếu chưa có đường dẫn), mở rồi kiểm và sửa lỗi dữ liệu.</summary>
    public async void RecoverUi(string? path = null)
    {
        // With no path, a file picker is shown; cancelling it ends the command without opening
        // anything.
        if (path == null)
        {
            var fp = new FilePick { Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf|Tất cả|*.*"), Title = Lang.T("Mở và cứu bản vẽ (RECOVER)") };
            if (!Dlg.PickOpen(fp, this)) return;
            path = fp.FileName;
        }
        await RecoverFile(path);
    }

    /// <summary>Mở bản vẽ, kiểm các đối tượng và sửa lỗi tìm thấy. Trả về dòng báo cáo, null nếu không mở được.</summary>
    public async Task<string?> RecoverFile(string path)
    {
        // If the open fails, no audit runs and null is returned.
        if (!await OpenPath(path, true)) return null;
        // Confirms that the active tab is the file just opened, comparing paths
        // case-insensitively, before auditing Doc, which belongs to the current tab.
        if (Cur == null || !string.Equals(Cur.Path, path, StringComparison.OrdinalIgnoreCase)) return null;
        // Audit returns the faults found and reports through checkedCount how many objects it
        // inspected.
        var found = PurgeOps.Audit(Doc, out int checkedCount);
        if (found.Count > 0)
        {
            // Every fault found is passed to Fix, and the report below counts all of them as
            // repaired.
            PurgeOps.Fix(Ed, found);
            View.InvalidateScene();
        }
        var msg = "RECOVER " + Path.GetFileName(path) + ": đã kiểm " + checkedCount + " đối tượng, lỗi tìm thấy " + found.Count + ", đã sửa " + found.Count;
        AddHistory(msg);
        // The detail dialog lists one indented line per fault, and it appears only when there are
        // faults and NoClosePrompt is off.
        if (found.Count > 0 && !NoClosePrompt)
            AvaUi.Report("Mở và cứu bản vẽ", msg + Environment.NewLine + string.Join(Environment.NewLine, found.Select(f => "  " + f.What)));
        return msg;
    }

    /// <summary>Nhập thiết lập từ AutoCAD trên máy. Trả về số thiết lập đã nhập, 0 nếu huỷ, -1 nếu không tìm thấy.</summary>
    public int ImportFromAcad()
    {
        // Scan reports each file it finds through the callback, which adds it to the recent list;
        // a null source means no installation was found.
        var items = AcadImport.Scan((f, force) => AddRecent(f), Ctl, out var source);
        if (source == null)
        {
            Dlg.Msg(Lang.T("Không tìm thấy AutoCAD trên máy này (chưa cài hoặc chưa chạy lần nào)."), Lang.T("Nhập thiết lập từ AutoCAD"), this, DlgIcon.Info);
            return -1;
        }
        // When ImportProbe is set, it replaces the modal dialog; a false answer or a closed dialog
        // returns 0 and applies nothing.
        if (!(ImportProbe != null ? ImportProbe(items, source) : Dlg.ShowModal(new AcadImportDialog(items, source), this).GetValueOrDefault())) return 0;
        int n = AcadImport.Apply(items);
        // After applying, aids are resynced, acAll is cleared and the scene is redrawn so the
        // imported settings take effect.
        SyncAids();
        acAll = null;
        View.InvalidateScene();
        // UI state is saved only when NoClosePrompt is off.
        if (!NoClosePrompt) SaveUiState();
        AddHistory(Lang.T("Đã nhập ") + n + Lang.T(" thiết lập từ AutoCAD"));
        return n;
    }

    /// <summary>SCRIPT: chạy từng dòng của tệp kịch bản .scr như gõ lệnh.</summary>
    public void RunScriptFile(string? path)
    {
        // A script needs an editor to run its commands, so without one nothing happens.
        if (Ed == null) return;
        if (path == null)
        {
            var fp = new FilePick { Filter = Lang.T("Kịch bản AutoCAD (*.scr)|*.scr|Tất cả|*.*"), Title = Lang.T("Chạy kịch bản (SCRIPT)") };
            if (!Dlg.PickOpen(fp, this)) return;
            path = fp.FileName;
        }
        try
        {
            // The whole file is read into lines first, so a read error and a script error both end
            // in the same catch and are reported in history.
            FileOps6.RunScript(Ctl, File.ReadAllLines(path), out var report);
            AddHistory(report);
            View.InvalidateScene();
        }
        catch (Exception ex)
        {
            AddHistory("SCRIPT lỗi: " + ex.Message);
        }
    }

    /// <summary>ETRANSMIT: đóng gói bản vẽ cùng các tệp liên kết thành một tệp ZIP.</summary>
    public string? ETransmit(string? zip = null)
    {
        // Returns null without a document; callers also get null on a cancelled picker or a failed
        // pack.
        if (Doc is null) return null;
        // The base name falls back to "BanVe" for an unsaved drawing; for DocName "nha.dwg" it is
        // "nha", so the suggested archive is "nha_GuiDi.zip".
        var name = string.IsNullOrEmpty(DocName) ? "BanVe" : Path.GetFileNameWithoutExtension(DocName);
        if (zip == null)
        {
            var fp = new FilePick { Filter = "ZIP (*.zip)|*.zip", FileName = name + "_GuiDi.zip", Title = Lang.T("Đóng gói gửi đi (ETRANSMIT)"),
                InitialDirectory = string.IsNullOrEmpty(DocPath) ? null : Path.GetDirectoryName(DocPath) };
            if (!Dlg.PickSave(fp, this)) return null;
            zip = fp.FileName;
        }
        // Linked content is flushed before packing so the archive gets the current state.
        FlushLinks("Đang vẽ lại hình liên kết trước khi đóng gói…");
        try
        {
            var report = FileOps6.Etransmit(Doc, DocPath, name, zip);
            // Only the first line of the report goes to history; a multi-line report is also shown
            // in a dialog unless NoClosePrompt is on.
            AddHistory(report.Split('\n')[0]);
            if (report.Contains("\n") && !NoClosePrompt) AvaUi.Report("ETRANSMIT", report);
            return report;
        }
        catch (Exception ex)
        {
            AddHistory("ETRANSMIT lỗi: " + ex.Message);
            return null;
        }
    }

    internal bool TourActive => tour != null;
    /// <summary>
    /// One character per step in list order: for three steps with the first two done, it is "110".
    /// </summary>
    internal string TourState => tour == null ? "" : string.Concat(tour.Select(t => t.Ok ? "1" : "0"));
    internal string? TourKind => tour == null ? null : tourKind;
    internal int TourSteps => tour?.Count ?? 0;
    /// <summary>
    /// Test hooks that expose the private tour routines.
    /// </summary>
    internal void TestEndTour() => EndTour();
    internal void TestTourTick() => TourTick();
    internal void TestTourSaw(string code) => TourSaw(code);

    /// <summary>
    /// Parses a "#RRGGBB" string into a solid brush at full opacity.
    /// </summary>
    static IBrush Br(string hex) => new SolidColorBrush(Color.Parse(hex), 1);

    void TourSaw(string code)
    {
        // Records only while a tour or ux session exists; && binds tighter than ||, so an empty
        // code is ignored in every case.
        if (tour == null && ux == null || string.IsNullOrEmpty(code)) return;
        // A "UI:" prefix is stripped so commands started from buttons match the typed names.
        if (code.StartsWith("UI:", StringComparison.Ordinal)) code = code.Substring(3);
        tourRan.Add(code);
        var a = EditController.Alias(code);
        // The alias target is recorded too, also without "UI:", so a step can match either
        // spelling of the command.
        if (a != null) tourRan.Add(a.StartsWith("UI:") ? a.Substring(3) : a);
    }
    /// <summary>
    /// A step is met if any given name, or the alias of that name, was recorded by TourSaw since
    /// the tour began.
    /// </summary>
    bool Ran(params string[] names)
    {
        foreach (var n in names)
        {
            if (tourRan.Contains(n)) return true;
            var a = EditController.Alias(n);
            if (a != null && tourRan.Contains(a.StartsWith("UI:") ? a.Substring(3) : a)) return true;
        }
        return false;
    }

    /// <summary>Menu Trợ giúp ▸ Hướng dẫn nhanh. Hướng dẫn Khối lượng bắt đầu bằng bản chép của bản vẽ MẪU nếu máy có (bản gốc giữ nguyên).</summary>
    /// <param name="kind">"kt" = Kiến trúc, "kc" = Kết cấu, "qs" = Khối lượng / dự toán, rỗng = cơ bản.</param>
    public void StartTour(string? kind = null)
    {
        // Any running tour and ux session are closed first, so each start begins with empty state.
        HideStartPage();
        EndTour();
        UxEnd();                                       // mỗi lần bắt đầu là một phiên sạch
        kind ??= "";
        // The quantity tour works on a copy of a sample: it prefers a file whose name contains
        // "5x14", else the first sample.
        if (kind == "qs")
        {
            var files = SampleFiles();
            var master = files.FirstOrDefault(f => f.IndexOf("5x14", StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? files.FirstOrDefault();
            var copy = master != null ? SampleCopyOf(master) : null;
            if (copy != null)
            {
                AddHistory(Lang.T("Hướng dẫn nhanh Khối lượng: đang mở bản vẽ mẫu ") + Path.GetFileName(copy) + "…");
                // OpenPath is awaited through ContinueWith, which may run off the UI thread, so
                // BeginTour is posted back to it; the tour starts even if the open failed, falling
                // back to Cur.
                OpenPath(copy, true).ContinueWith(_ => Dispatcher.UIThread.Post(() => BeginTour(kind, TabOf(copy) ?? Cur)));
                return;
            }
        }
        // Used for the other kinds, or when no sample copy could be made: the tour runs on a new
        // empty drawing.
        NewDrawing();
        BeginTour(kind, Cur);
    }

    // Mỗi bước: lệnh cụ thể + kết quả đo được.
    void BeginTour(string kind, DocTab? tab)
    {
        // Repeated here because the posted path from StartTour can arrive after another tour has
        // started.
        EndTour();
        tourKind = kind;
        tourTab = tab;
        tourMoved = false;
        // The command hook is subscribed only once and reaches the window through tourWin, so it
        // always updates the window that started the latest tour.
        tourWin = this;
        tourRan.Clear();
        // NaN means that no view baseline exists yet; TourTick captures one on its first tick.
        tourK0 = double.NaN;
        if (!tourHooked)
        {
            tourHooked = true;
            EditController.CommandEnded += (c, name, cancelled) =>
            {
                // Cancelled commands and events with no running tour are ignored.
                if (tourWin is not { tour: not null } || cancelled) return;
                if (name is "MOVE") tourWin.tourMoved = true;
                tourWin.TourSaw(name);
            };
        }
        // Thực thể của bản vẽ trong tab hướng dẫn.
        Func<DocTab?, IEnumerable<ACadSharp.Entities.Entity>> ents = t =>
            t?.Doc == null ? Enumerable.Empty<ACadSharp.Entities.Entity>() : t.Doc.Entities;
        // Done once the tour tab has a file path and an editor with no unsaved changes; the same
        // instance ends the kt, kc and basic lists.
        var save = new TourStep { Title = "Lưu bản vẽ", Text = "Ctrl+S — chọn thư mục và tên tệp. Hoàn tác: Ctrl+Z, làm lại: Ctrl+Y.",
            Done = () => tourTab != null && !string.IsNullOrEmpty(tourTab.Path) && tourTab.Ed != null && !tourTab.Ed.Modified };
        if (kind == "kt")
        {
            // Architectural steps check what exists in the tour tab (walls, hosted doors, columns,
            // room tags); only the grid and 3D steps also accept the command having been run.
            tour = new List<TourStep>
            {
                new() { Title = "Lưới trục", Text = "Thẻ Kiến trúc ▸ Lưới trục KT (gõ LUOIKT): nhập khoảng cách, tên trục rồi bấm điểm đặt. Vẽ thẳng tường không cần trục thì bấm \"Bỏ qua bước này\".",
                    Done = () => Ran("LUOIKT") || ents(tourTab).Any(e => e.Layer is { } ly && ly.Name == "KT-TRUC") },
                new() { Title = "Vẽ tường", Text = "Gõ TU, bấm các điểm theo trục tường (gõ D220 đổi bề dày, K chọn kiểu tường), C để khép kín hoặc Enter để xong.",
                    Done = () => ents(tourTab).Any(KtModel.IsWall) },
                new() { Title = "Đặt cửa", Text = "Gõ CUA, chọn mẫu cửa đi / cửa sổ, bấm lên mép tường phía cửa mở về — tường tự cắt ô, cửa có mã và nhãn.",
                    Done = () => ents(tourTab).Any(e => e is ACadSharp.Entities.Insert && Kx.Has(e, "KT_HOST")) },
                new() { Title = "Cột", Text = "Gõ COT, bấm tâm cột (V vuông, C chữ nhật, R tròn, K cạnh). TTCOT cắt tường theo cột.",
                    Done = () => ents(tourTab).Any(KtModel.IsColumn) },
                new() { Title = "Nhãn phòng", Text = "Gõ PHONG, chọn tên phòng rồi bấm vào giữa phòng: Lorlefen dò biên theo tường (đóng ô cửa) và ghi diện tích.",
                    Done = () => ents(tourTab).Any(e => Kx.Has(e, "KT_ROOM")) },
                new() { Title = "Xem 3D", Text = "Gõ 3DS (Khung 3D sống, thẻ 3D): nhà dựng 3D từ mặt bằng theo tầng, tự cập nhật khi bạn sửa tường / cửa.",
                    Done = () => Live3DOn || Ran("LIVE3D", "3DS") },
                save,
            };
        }
        else if (kind == "kc")
        {
            // Structural steps are judged only by the commands run, so running a command ticks its
            // step even if it produced nothing.
            tour = new List<TourStep>
            {
                new() { Title = "Lưới trục", Text = "Thẻ Kết cấu ▸ Lưới trục (gõ LUOI): nhập khoảng cách, tên trục, bóng trục rồi bấm giao trục đầu.",
                    Done = () => Ran("LUOI") },
                new() { Title = "Đặt cột", Text = "Gõ DCOT, chọn cột (hoặc tạo cột mới trong hộp) rồi bấm tâm cột; G = đặt ở mọi giao của các trục chọn.",
                    Done = () => Ran("DCOT") },
                new() { Title = "Đặt dầm", Text = "Gõ DD, chọn dầm rồi bấm lần lượt các gối (tâm cột), Enter xong một dầm — hoặc MBD vẽ nhanh cả mặt bằng dầm theo lưới trục.",
                    Done = () => Ran("DD", "MBD") },
                new() { Title = "Đặt sàn", Text = "Gõ DSAN, chọn sàn rồi bấm hai góc ô sàn; G = mọi ô lưới của các trục chọn.",
                    Done = () => Ran("DSAN") },
                new() { Title = "Phân tích", Text = "Gõ PTKC: Lorlefen dựng mô hình phân tích từ cột, dầm, sàn, tính nội lực và thép theo TCVN 5574:2018, so với thép đã bố trí.",
                    Done = () => Ran("PTKC") },
                new() { Title = "Thống kê thép", Text = "Gõ TKTH chèn bảng thống kê cốt thép; CATTHEP xuất bảng cắt thép tối ưu ra Excel.",
                    Done = () => Ran("TKTH", "CATTHEP") },
                save,
            };
        }
        else if (kind == "qs")
        {
            // The quantity steps are also command-only, and this list has no save step because it
            // works on a sample copy.
            tour = new List<TourStep>
            {
                new() { Title = "Soát dữ liệu", Text = "Lorlefen đã mở bản CHÉP của bản vẽ mẫu (bản gốc giữ nguyên). Gõ SKL: liệt kê tường chưa có cao, cửa chưa liên kết, phòng thiếu sàn / trần… và chọn sẵn nhóm cần sửa.",
                    Done = () => Ran("SKL") },
                new() { Title = "Khối lượng tường / cửa", Text = "Gõ KLT, chọn tường / cửa (gõ ALL = tất cả) → bảng khối lượng tách theo trục, trừ cột và ô cửa, có dòng trát.",
                    Done = () => Ran("KLT") },
                new() { Title = "Tổng hợp theo tầng", Text = "Gõ THKL: bảng tổng hợp xây, trát, sơn, lát, ốp, trần, cửa theo tầng cho cả bản vẽ.",
                    Done = () => Ran("THKL") },
                new() { Title = "Bản vẽ của người khác", Text = "Bản vẽ không vẽ bằng Lorlefen: KLLOP đo theo từng lớp (dài, diện tích, hatch, đếm block) và đối chiếu nhãn L= / S= của QS; NHANTUONG đổi hatch tường thành tường có khối lượng.",
                    Done = () => Ran("KLLOP", "NHANTUONG") },
                new() { Title = "Xuất Excel", Text = "Gõ KLKT: khối lượng theo từng bản vẽ ra Excel có công thức; DUTOAN: dự toán cả công trình (mẫu tiên lượng, mã định mức).",
                    Done = () => Ran("KLKT", "DUTOAN") },
            };
        }
        else
        {
            // Basic steps check for new lines, circles that are not arcs, and dimensions in the
            // tab, plus a view change and a completed MOVE.
            tour = new List<TourStep>
            {
                new() { Title = "Vẽ đường", Text = "Gõ L rồi Enter, bấm 2–3 điểm trên khung vẽ, Enter (hoặc chuột phải) để xong.",
                    Done = () => ents(tourTab).OfType<ACadSharp.Entities.Line>().Any() },
                new() { Title = "Thu phóng, trượt", Text = "Lăn chuột để phóng to / thu nhỏ quanh con trỏ; giữ chuột giữa và kéo để trượt; nháy đúp chuột giữa = xem toàn bộ.",
                    Done = () =>
                    {
                        // want is the visible width in world units: with W=1000 and K=2 it is 500,
                        // so a pan of more than 50 units along X or Y counts.
                        var v = View.View; double want = v.W / Math.Max(1e-9, v.K);
                        // Zoom counts when the scale moves by more than about 16% either way:
                        // K0=1, K=1.2 gives ln 1.2 ≈ 0.18 > 0.15, while K=1.1 gives 0.095 and does
                        // not count.
                        return Math.Abs(Math.Log(Math.Max(1e-12, v.K) / Math.Max(1e-12, tourK0))) > .15
                            || Math.Abs(v.Cx - tourCx0) > .1 * want || Math.Abs(v.Cy - tourCy0) > .1 * want;
                    } },
                new() { Title = "Vẽ tròn, bắt điểm", Text = "Gõ C, rê chuột tới đầu đường vừa vẽ — thấy ô vuông vàng (bắt điểm) thì bấm làm tâm, kéo ra rồi bấm.",
                    Done = () => ents(tourTab).Any(e => e is ACadSharp.Entities.Circle && e is not ACadSharp.Entities.Arc) },
                new() { Title = "Chọn và dời", Text = "Bấm chọn hình tròn, gõ M (dời), bấm điểm gốc rồi điểm đến.",
                    Done = () => tourMoved },
                new() { Title = "Ghi kích thước", Text = "Gõ DLI, bấm hai đầu đường, rồi bấm chỗ đặt đường kích thước.",
                    Done = () => ents(tourTab).OfType<ACadSharp.Entities.Dimension>().Any() },
                save,
            };
        }
        BuildTourCard();
        // The predicates are polled rather than event-driven, so steps tick up to 400 ms after the
        // user's action.
        tourTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        tourTimer.Tick += (_, _) => TourTick();
        tourTimer.Start();
        AddHistory(Lang.T(TourTitle()) + Lang.T(": làm theo thẻ ở góc trên phải — mỗi bước tự đánh dấu khi bạn làm xong."));
        // Focus goes to the command box so the user can type the first command at once.
        CmdBox.Focus();
    }
    string TourTitle() => tourKind == "kt" ? "Hướng dẫn nhanh Kiến trúc" : tourKind == "kc" ? "Hướng dẫn nhanh Kết cấu"
                        : tourKind == "qs" ? "Hướng dẫn nhanh Khối lượng" : "Hướng dẫn nhanh";
    TextBlock Link(string text, Action click)
    {
        // The transparent background makes the whole text area respond to the pointer, not only
        // the glyphs.
        var l = new TextBlock { Text = Lang.T(text), Foreground = Br("#E3A443"), Cursor = new Cursor(StandardCursorType.Hand),
            TextDecorations = TextDecorations.Underline, Background = Brushes.Transparent };
        // The click is marked handled so it is not passed on to the drawing canvas under the card.
        l.PointerReleased += (_, e) => { click(); e.Handled = true; };
        return l;
    }
    void BuildTourCard()
    {
        var fg = Br("#E8ECEF"); var dim = Br("#9AA6B2");
        var panel = new StackPanel();
        // Đóng hướng dẫn (✕) — không cần chờ đủ các bước.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var x = new TextBlock { Text = "✕", Foreground = dim, Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent };
        ToolTip.SetTip(x, Lang.T("Đóng hướng dẫn"));
        // Closing the card ends the tour at once, whatever steps remain.
        x.PointerReleased += (_, e) => { EndTour(); e.Handled = true; };
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        tourHead = new TextBlock { Foreground = fg, FontWeight = FontWeight.SemiBold, FontSize = 14 };
        head.Children.Add(tourHead);
        panel.Children.Add(head);
        // Each step gets a row: a 24-pixel column for the check mark and a star column for the
        // title and wrapped text.
        foreach (var t in tour!)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition(24, GridUnitType.Pixel));
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // The mark starts with no text, and TourRender later sets it for the step's state.
            t.Mark = new TextBlock { Foreground = dim, FontSize = 14 };
            row.Children.Add(t.Mark);
            var col = new StackPanel();
            Grid.SetColumn(col, 1);
            t.Head = new TextBlock { Text = Lang.T(t.Title), Foreground = fg, FontWeight = FontWeight.SemiBold };
            t.Body = new TextBlock { Text = Lang.T(t.Text), Foreground = dim, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            col.Children.Add(t.Head); col.Children.Add(t.Body);
            row.Children.Add(col);
            panel.Children.Add(row);
        }
        // Hàng cuối: nút bỏ qua bước đang chờ.
        tourBottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 2, 0, 0) };
        tourBottom.Children.Add(Link("Bỏ qua bước này", () =>
        {
            // Skipping marks the first unfinished step as done, and Ok is sticky, so TourTick does
            // not check it again.
            var next = tour?.FirstOrDefault(q => !q.Ok);
            if (next != null) { next.Ok = true; TourRender(); }
        }));
        panel.Children.Add(tourBottom);
        tourCard = new Border {
            Child = panel, Width = 340, Margin = new Thickness(0, 12, 14, 0), Padding = new Thickness(14, 10),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(242, 34, 41, 48), 1), BorderBrush = Br("#46525E"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
        };
        // The card is laid over the canvas at the top right, offset from the edges by its margin.
        canvasHost.Children.Add(tourCard);
        TourRender();
    }
    void TourTick()
    {
        if (tour == null) return;
        // The first tick after a start captures the view scale and centre that the zoom and pan
        // step compares against.
        if (double.IsNaN(tourK0)) { tourK0 = View.View.K; tourCx0 = View.View.Cx; tourCy0 = View.View.Cy; }
        bool changed = false;
        foreach (var t in tour)
            if (!t.Ok)
            {
                // A throwing predicate, for example after the tour tab is closed, counts as not
                // done instead of stopping the timer.
                bool d; try { d = t.Done(); } catch { d = false; }
                if (d) { t.Ok = true; changed = true; }
            }
        // The card is redrawn only when at least one step has just finished.
        if (changed) TourRender();
    }
}
