/*
 * Runs a usability trial as a card overlaid on the canvas, working through the task list `ux` one
 * index (`uxIdx`) at a time. UxRender rebuilds the card's text and buttons from `uxIdx` and
 * `uxRunning`, so every state change ends by calling it. UxBeginTimer starts timing. UxTick
 * updates the clock and asks the current task's `Done` predicate. UxFinish records the result and
 * seconds, then advances. Once the index passes the end, whether by finishing or by UxStop, UxSave
 * writes a readable .txt and a semicolon-separated .csv into `UxDir`, and UxEnd removes the card
 * and clears the trial state.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio;

/// <summary>
/// Thẻ "Thử nghiệm sử dụng" — mỗi việc có một mục tiêu. Lorlefen chỉ ĐO: thời gian,
/// số lần phải mở tìm lệnh / đổi thẻ ribbon, lệnh gõ không có, lệnh thôi giữa
/// chừng, hoàn tác, F1. Báo cáo LƯU THÀNH FILE (.txt + .csv) trong UxDir trên
/// máy này — không gửi đi đâu.
/// </summary>
public sealed partial class MainWindow
{
    // ---------------------------- thẻ -------------------------------------
    private void BuildUxCard()
    {
        var fg = UxBr("#E8ECEF");
        var mut = UxBr("#9AA6B2");
        var col = new StackPanel();
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // uxTime is docked right and added before uxHead, so the header, as the DockPanel's last
        // child, fills the remaining width and wraps beside the clock.
        uxTime = new TextBlock { Foreground = UxBr("#E3A443"), FontFamily = UiFont.Mono, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(uxTime, Dock.Right);
        top.Children.Add(uxTime);
        uxHead = new TextBlock { Foreground = fg, FontWeight = FontWeight.SemiBold, FontSize = 14,
            TextWrapping = TextWrapping.Wrap };
        top.Children.Add(uxHead);
        col.Children.Add(top);
        uxGoal = new TextBlock { Foreground = fg, FontSize = 15, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) };
        col.Children.Add(uxGoal);
        uxNote = new TextBlock { Foreground = mut, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10) };
        col.Children.Add(uxNote);
        uxBtns = new StackPanel { Orientation = Orientation.Horizontal };
        col.Children.Add(uxBtns);
        // The card sits at the top-right of canvasHost with a nearly opaque background (alpha 242
        // of 255).
        uxCard = new Border
        {
            Child = col, Width = 360, Margin = new Thickness(0, 12, 14, 0), Padding = new Thickness(14, 10, 14, 12),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(242, 34, 41, 48)),
            BorderBrush = UxBr("#E3A443"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Name = "ux_card",
        };
        canvasHost.Children.Add(uxCard);
        // Fills the card at once; UxRender does nothing while `ux` is still null.
        UxRender();
    }

    private Button UxBtn(string text, string name, System.Action a, bool primary = false)
    {
        var b = new Button { Content = Lang.T(text), Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4), Focusable = false };
        if (primary) { b.Background = UxBr("#E3A443"); b.Foreground = UxBr("#15191D"); }
        b.Name = name;
        // Focusable = false plus the explicit CmdBox.Focus() after the action keep keyboard input
        // going to the command line while the trial runs.
        b.Click += (_, _) => { a(); CmdBox.Focus(); };
        return b;
    }

    // ---------------------------- trạng thái ------------------------------
    /// <summary>Vẽ lại thẻ theo trạng thái hiện tại.</summary>
    private void UxRender()
    {
        if (ux == null || uxCard == null) return;
        // Buttons are rebuilt from scratch on every render rather than toggled.
        uxBtns.Children.Clear();
        string title = Lang.T("Thử nghiệm sử dụng — ") + Lang.T(UxTitle(uxKind));
        // `uxIdx >= ux.Count` is the end state, reached either after the last task or when UxStop
        // forces the index to the end.
        if (uxIdx >= ux.Count)
        {
            // Only tasks marked "xong" count as done; skipped and stopped tasks still count in the
            // total ux.Count.
            int done = ux.Count(t => t.Result == "xong");
            uxHead.Text = title; uxTime.Text = "";
            uxGoal.Text = Lang.T("Xong: ") + done + " / " + ux.Count + Lang.T(" việc trong ") + UxFmt(ux.Sum(t => t.Sec)) + ".";
            uxNote.Text = Lang.T("Báo cáo đã lưu: ") + UxLastReport + Lang.T(" — cảm ơn bạn đã làm thử!");
            // Both report buttons do nothing when UxLastReport is null, which happens when saving
            // failed or nothing was recorded. Errors from opening are swallowed.
            uxBtns.Children.Add(UxBtn("Mở báo cáo", "ux_report", () => { if (UxLastReport != null) try { Dlg.Open(UxLastReport); } catch { } }, true));
            uxBtns.Children.Add(UxBtn("Mở thư mục", "ux_dir", () => { if (UxLastReport != null) try { Dlg.Reveal(UxLastReport); } catch { } }));
            uxBtns.Children.Add(UxBtn("Đóng", "ux_close", UxEnd));
            return;
        }
        var t = ux[uxIdx];
        uxHead.Text = title + "  ·  " + Lang.T("việc ") + (uxIdx + 1) + " / " + ux.Count;
        uxGoal.Text = Lang.T(t.Goal);
        if (!uxRunning)
        {
            // The long explanation appears only before the first task; later tasks get the short
            // prompt.
            uxNote.Text = uxIdx == 0
                ? Lang.T("Làm theo cách bạn nghĩ — không có đáp án đúng sai. Lorlefen chỉ đo thời gian, số lần phải tìm lệnh / đổi thẻ ribbon, và lưu báo cáo trên máy này. Đọc việc rồi bấm Bắt đầu.")
                : Lang.T("Bấm Bắt đầu khi sẵn sàng.");
            uxTime.Text = "";
            uxBtns.Children.Add(UxBtn("Bắt đầu", "ux_start", UxBeginTimer, true));
            uxBtns.Children.Add(UxBtn("Dừng", "ux_stop", UxStop));
        }
        else
        {
            // While running, the note shows the previous task's outcome. For example, if task 2
            // finished in 75 s, task 3 shows "✓ <title> — 1:15 phút".
            var prev = uxIdx > 0 ? ux[uxIdx - 1] : null;
            uxNote.Text = prev != null
                ? (prev.Result == "xong" ? "✓ " + Lang.T(prev.Title) + " — " + UxFmt(prev.Sec) : "– " + Lang.T(prev.Title) + Lang.T(" — bỏ qua"))
                : Lang.T("Đang đo — việc xong Lorlefen tự sang việc sau.");
            uxBtns.Children.Add(UxBtn("Bỏ qua (chưa làm được)", "ux_skip", UxSkip));
            uxBtns.Children.Add(UxBtn("Dừng", "ux_stop", UxStop));
        }
    }

    private static string UxFmt(double sec)
    {
        // The value is rounded before the 60 s test. So 42.4 gives "42 s", while 59.6 rounds to 60
        // and gives "1:00 phút".
        int s = (int)System.Math.Round(sec);
        return s < 60 ? s + " s" : (s / 60) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture) + " " + Lang.T("phút");
    }

    private void UxBeginTimer()
    {
        if (ux == null || uxIdx >= ux.Count) return;
        // uxStart is set only for the first task and becomes the date in the report header. uxT0
        // restarts for each task.
        if (uxIdx == 0) uxStart = System.DateTime.Now;
        uxRunning = true; uxT0 = System.DateTime.Now;
        UxRender();
    }

    private void UxTick()
    {
        var t = UxCur;
        if (t == null) return;
        uxTime.Text = UxFmt((System.DateTime.Now - uxT0).TotalSeconds);
        bool done;
        // An exception from a task's Done predicate counts as not done, so a faulty check cannot
        // break the tick.
        try { done = t.Done(); } catch { done = false; }
        if (done) UxFinish("xong");
    }

    private void UxSkip() { if (UxCur != null) UxFinish("bỏ qua"); }

    private void UxFinish(string result)
    {
        var t = UxCur;
        if (t == null) return;
        // Seconds run from uxT0. Resetting uxT0 while uxRunning stays true means the next task is
        // timed immediately, without pressing Start again.
        t.Result = result; t.Sec = (System.DateTime.Now - uxT0).TotalSeconds;
        uxIdx++; uxT0 = System.DateTime.Now;
        // After the last task, timing stops and the report is saved before the final render shows
        // its path.
        if (uxIdx >= ux.Count) { uxRunning = false; UxSave(); uxTimer?.Stop(); }
        UxRender();
    }

    private void UxStop()
    {
        if (ux == null) return;
        var t = UxCur;
        // The task in progress is marked "dừng" with its elapsed time; tasks after it keep a null
        // Result and are left out of the report.
        if (t != null) { t.Result = "dừng"; t.Sec = (System.DateTime.Now - uxT0).TotalSeconds; }
        uxRunning = false; uxIdx = ux.Count; uxTimer?.Stop();
        // A report is written only if at least one task has a result. Otherwise UxLastReport is
        // cleared so the end card shows no stale path.
        if (ux.Any(x => x.Result != null)) UxSave(); else UxLastReport = null;
        UxRender();
    }

    private void UxEnd()
    {
        uxTimer?.Stop(); uxTimer = null;
        if (uxCard != null && canvasHost != null) canvasHost.Children.Remove(uxCard);
        // Clearing `ux` makes later UxRender and UxStop calls return early.
        uxCard = null; ux = null; uxRunning = false; uxTab = null;
    }

    // ---------------------------- báo cáo ---------------------------------
    /// <summary>Lưu báo cáo .txt (đọc được) + .csv (vào bảng).</summary>
    private void UxSave()
    {
        // Any failure while creating the directory or writing either file clears UxLastReport and
        // logs the message to history instead of throwing.
        try
        {
            Directory.CreateDirectory(UxDir);
            string stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // An empty uxKind is tagged "2D" in the file name. The yyyyMMdd_HHmmss stamp keeps
            // each run's files separate, down to the second.
            string tag = uxKind == "" ? "2D" : uxKind.ToUpperInvariant();
            string txt = Path.Combine(UxDir, "ThuNghiem_" + tag + "_" + stamp + ".txt");
            // The .csv shares the .txt's base name, so the two files sit side by side.
            string csv = Path.ChangeExtension(txt, ".csv");
            var sb = new StringBuilder();
            sb.AppendLine("THỬ NGHIỆM SỬ DỤNG LORLEFEN — " + UxTitle(uxKind) + " — " + uxStart.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + " — " + CrashReport.VersionText());
            sb.AppendLine("Không gian làm việc: " + wsName + "; ngôn ngữ: " + (Lang.En ? "English" : "Tiếng Việt") + "; thống kê lệnh: " + (CmdStats.On ? "bật" : "tắt"));
            sb.AppendLine();
            int doneC = 0; double tot = 0; int fo = 0, tb = 0, un = 0, ca = 0, un2 = 0, he = 0;
            for (int i = 0; i < ux.Count; i++)
            {
                // Tasks never reached (Result null) are left out of both the per-task lines and
                // the totals.
                var t = ux[i]; if (t.Result == null) continue;
                if (t.Result == "xong") doneC++;
                tot += t.Sec; fo += t.FindOpens; tb += t.Tabs; un += t.Unknown; ca += t.Cancels; un2 += t.Undo; he += t.Help;
                sb.AppendLine((i + 1) + ". " + t.Title + ": " + t.Goal);
                sb.AppendLine("   kết quả " + t.Result + ", " + UxFmt(t.Sec) + "; mở ô tìm lệnh " + t.FindOpens + ", đổi thẻ ribbon " + t.Tabs + ", lệnh gõ không có " + t.Unknown + ", lệnh thôi giữa chừng " + t.Cancels + ", hoàn tác " + t.Undo + ", F1 / hướng dẫn " + t.Help);
                if (t.Queries.Count > 0) sb.AppendLine("   đã tìm: " + string.Join(" | ", t.Queries));
                // At most 30 commands are listed, followed by "…" when there are more.
                if (t.Cmds.Count > 0) sb.AppendLine("   lệnh đã chạy: " + string.Join(", ", t.Cmds.Take(30)) + (t.Cmds.Count > 30 ? "…" : ""));
            }
            sb.AppendLine();
            sb.AppendLine("TỔNG: xong " + doneC + " / " + ux.Count + " việc, " + UxFmt(tot) + "; mở ô tìm lệnh " + fo + ", đổi thẻ ribbon " + tb + ", lệnh gõ không có " + un + ", lệnh thôi " + ca + ", hoàn tác " + un2 + ", F1 " + he);
            sb.AppendLine("Gợi ý đọc: việc tốn nhiều thời gian / nhiều lần tìm / đổi thẻ là chỗ giao diện khó tìm — so giữa các người làm thử để chọn chỗ sửa.");
            // Written as UTF-8 with a byte-order mark, so the Vietnamese text reads correctly in
            // editors and spreadsheets.
            File.WriteAllText(txt, sb.ToString(), new UTF8Encoding(true));
            // CSV cho bảng.
            var csb = new StringBuilder("Viec;Muc tieu;Ket qua;Giay;Mo o tim lenh;Doi the ribbon;Lenh go khong co;Lenh thoi;Hoan tac;F1;Da tim;Lenh da chay\r\n");
            // Q wraps a field in double quotes, doubles any inner quotes and turns null into an
            // empty field, so semicolons and quotes inside goals or queries do not split the CSV
            // columns.
            string Q(string x) => "\"" + (x ?? "").Replace("\"", "\"\"") + "\"";
            for (int i = 0; i < ux.Count; i++)
            {
                var t = ux[i]; if (t.Result == null) continue;
                // Seconds use one decimal with the invariant culture, so the decimal mark is
                // always "." and cannot be confused with the ";" separator.
                csb.Append(Q((i + 1) + ". " + t.Title)).Append(';').Append(Q(t.Goal)).Append(';').Append(Q(t.Result)).Append(';').Append(t.Sec.ToString("0.0", CultureInfo.InvariantCulture)).Append(';')
                    .Append(t.FindOpens).Append(';').Append(t.Tabs).Append(';').Append(t.Unknown).Append(';').Append(t.Cancels).Append(';').Append(t.Undo).Append(';').Append(t.Help).Append(';')
                    .Append(Q(string.Join(" | ", t.Queries))).Append(';').Append(Q(string.Join(", ", t.Cmds.Take(30)))).Append("\r\n");
            }
            File.WriteAllText(csv, csb.ToString(), new UTF8Encoding(true));
            // UxLastReport points at the .txt; the end card's buttons open it or reveal its
            // folder.
            UxLastReport = txt;
            AddHistory(Lang.T("Thử nghiệm sử dụng: báo cáo ") + txt);
        }
        catch (System.Exception ex) { UxLastReport = null; AddHistory(Lang.T("Không lưu được báo cáo thử nghiệm: ") + ex.Message); }
    }
}
