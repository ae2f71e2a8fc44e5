/*
 * Hooks the main window to the editing controller and runs its file and command-line work: it
 * opens, reverts, saves and creates drawings, dispatches UI command ids, echoes typed input into a
 * capped history, and rebuilds the prompt, option buttons, title and status bar. Controller events
 * arrive through UiDo and end in prompt, status or view refreshes. The regenBusy flag is set while
 * the rest of a drawing is built on a background task. Opening, closing, saving, commands and
 * window closing all check this flag. While it is set, the window blocks editing and lets the user
 * only navigate the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using AC = ACadSharp;
using ACE = ACadSharp.Entities;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs once at window setup. It turns the drafting aids on, starts the 100 ms aid timer,
    /// subscribes to the window and controller events, and calls each feature initialiser in turn.
    /// </summary>
    private void Wire()
    {
        Ctl.SnapOn = true;
        Ctl.PolarOn = true;
        Ctl.OTrackOn = true;
        Ctl.DynOn = true;
        aidTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        aidTimer.Tick += (s, e) =>
        {
            // Ctl.Tick reports whether an aid changed. Only then is the view redrawn. Exceptions
            // are swallowed because the timer starts before any drawing is open.
            try { if (Ed != null && Ctl.Tick()) View.InvalidateVisual(); }
            catch { /* chưa mở bản vẽ */ }
        };
        aidTimer.Start();
        Closing += (s, e) =>
        {
            if (regenBusy)
            {
                // Đóng cửa sổ giữa luồng đang dựng hình — chặn hẳn, chờ dựng xong rồi đóng
                e.Cancel = true;
                AddHistory("Đang dựng lại hình — đợi xong rồi đóng Lorlefen");
                return;
            }
            // If either confirmation refuses, closing is cancelled. NoClosePrompt skips both
            // confirmations and also skips the UI-state save in Closed.
            if (!NoClosePrompt && (!ConfirmCloseAll() || !ConfirmPdfSet())) e.Cancel = true;
        };
        Closed += (s, e) =>
        {
            if (!NoClosePrompt)
            {
                SaveUiState();
                try { CmdStats.Save(); } catch { }
            }
        };
        // Both StateChanged handlers run in subscription order, so the prompt is rebuilt before
        // the context tab is synced.
        Ctl.StateChanged += () => UiDo(UpdatePrompt);
        Ctl.SelectionChanged += () => UiDo(() => { UpdateStatus(); RefreshProps(); RefreshRibbonState(); });
        Ctl.StateChanged += () => UiDo(SyncContextTab);
        // Only a new message refreshes the prompt. Otherwise every overlay change would rebuild
        // the options row. The view is redrawn on every overlay change.
        Ctl.OverlayChanged += () => UiDo(() => { if (Ctl.Message != lastNote) UpdatePrompt(); View.InvalidateVisual(); });
        Ctl.ZoomExtentsRequested += () => UiDo(() => View.ZoomExtents());
        Ctl.ViewChanged += () => UiDo(() => { OnViewChangedVp(); View.InvalidateScene(); });
        Ctl.ReportRequested += (t, s) => UiDo(() => AvaUi.Report(t, s));
        Ctl.UiCommandRequested += id => UiDo(() => OnUiCommand(id));
        InitMspace();
        InitFileDrop();
        InitAutoSave();
        InitWinCmds();
        InitQuickProps();
        InitPasteImage();
        InitView3D();
        InitLive3D();
        InitAssist();
        InitMbtd();
        InitStudio();
        InitLinkDefer();
        // Posting at Background priority lets the window finish showing before any recovery offer
        // appears. Failures are ignored.
        Opened += (s, e) => Dispatcher.UIThread.Post(() => { try { OfferRecovery(); } catch { } },
            DispatcherPriority.Background);

        // Returning true lets the parameter step proceed without asking. This happens when
        // parameter dialogs are off or no dialog UI exists. Otherwise the form's answer decides.
        Ctl.ParamDialog = id => !ParamDialogs || !Dlg.HasUi || ParamForms.Ask(Ctl, id);

        WireDialogs();
        // On the UI thread the form is shown directly. From any other thread the caller blocks on
        // Wait until the UI-thread form returns, then gets its result, which may be null.
        SimpleForm.UiHook = (title, fields, vals, note, ok) =>
        {
            if (Dispatcher.UIThread.CheckAccess()) return AvaUi.Form(title, fields, vals, note, ok);
            Dictionary<string, string>? r = null;
            Dispatcher.UIThread.InvokeAsync(() => { r = AvaUi.Form(title, fields, vals, note, ok); }).Wait();
            return r;
        };
    }

    /// <summary>
    /// Reloads the current tab from disk. It needs a saved path that still exists, and it asks for
    /// confirmation only when there are unsaved edits. It closes the tab with false, then reopens
    /// the file with recent: false, so the file is not pushed onto the recent list again.
    /// </summary>
    private async void Revert()
    {
        var t = Cur;
        if (t == null) return;
        if (string.IsNullOrEmpty(t.Path) || !File.Exists(t.Path))
        {
            AddHistory(Lang.T("REVERT: bản vẽ chưa lưu ra tệp — không có bản trên đĩa để mở lại"));
            return;
        }
        if (t.Ed.Modified && AvaUi.Ask(
                Lang.T("Bỏ mọi thay đổi chưa lưu và mở lại ") + $"\"{t.Name}\"?", "Lorlefen", false) != true)
            return;
        var path = t.Path;
        // If the tab refuses to close, nothing is reopened and the drawing stays as it was.
        if (!CloseTab(t, false)) return;
        await OpenPath(path, recent: false);
        AddHistory(Lang.T("REVERT: đã mở lại ") + Path.GetFileName(path));
    }

    /// <summary>
    /// Maps a command id to a window action. Any "UI:" prefix is removed first, so "UI:SAVE" and
    /// "SAVE" both reach Save(false). Ids that match no case go to RunWinCmd. An unknown id is only
    /// logged.
    /// </summary>
    private void OnUiCommand(string id)
    {
        string cmd = id.StartsWith("UI:") ? id.Substring(3) : id;
        switch (cmd)
        {
            case "NEW":
                NewDrawing();
                return;
            case "OPEN":
                OpenDialog();
                return;
            case "SAVE":
            case "QSAVE":
                Save(false);
                return;
            case "SAVEAS":
                Save(true);
                return;
            case "CLOSE":
                CloseTab(Cur, true);
                return;
            case "REVERT":
                // Revert is async void, so this case returns before the reopen finishes.
                Revert();
                return;
            case "MSPACE":
                MspaceDefault(false);
                return;
            case "DSETTINGS":
                ShowDraftSettings(0);
                return;
            case "CLOSEALL":
                CloseAllTabs();
                return;
            case "TEXTSCR":
                AvaUi.Report("Lịch sử dòng lệnh", string.Join("\n", history!));
                return;
            case "COPYHIST":
                try
                {
                    Dlg.SetClipText(string.Join("\r\n", history!));
                    AddHistory("Đã chép lịch sử dòng lệnh vào bộ nhớ tạm");
                }
                catch (Exception ex)
                {
                    AddHistory("Không chép được: " + ex.Message);
                }
                return;
            case "HELPCMDS":
                ShowCommandList();
                return;
            case "PANELPROPS":
                if (propsPanel == null) return;
                propsPanel.IsVisible = !propsPanel.IsVisible;
                AddHistory(propsPanel.IsVisible ? "<Bảng Thuộc tính hiện>" : "<Bảng Thuộc tính ẩn>");
                return;
            case "DXFOUT":
                DxfOut(null);
                return;
            case "HATCH":
                ShowHatchDialog();
                return;
            case "PSPACE":
                // PSPACE switches only from model space inside a layout. Otherwise the history
                // message tells apart the Model tab (CurLayout null) from already being in paper
                // space.
                if (InMspace)
                {
                    EnterPspace(false, false);
                    return;
                }
                AddHistory(CurLayout == null ? "PSPACE chỉ dùng trong Layout (đang ở thẻ Mô hình)" : "Đang ở không gian giấy");
                return;
            case "EXIT":
            case "QUIT":
                Close();
                return;
            default:
                if (!RunWinCmd(cmd))
                    AddHistory(cmd + ": chưa có trong bản thử Avalonia.");
                return;
        }
    }

    /// <summary>
    /// Each new drawing takes the next newCount, so the second one in a session gets the suffix 2.
    /// It has no path, which makes the first Save ask for a file name.
    /// </summary>
    public void NewDrawing()
    {
        HideStartPage();
        newCount++;
        Load(DalmerixCad.NewDocument(), "Bản vẽ" + newCount, null, null);
    }

    private void OpenDialog()
    {
        string? path = AvaUi.PickOpen("Mở bản vẽ");
        if (path != null) _ = OpenPath(path, true);
    }

    /// <summary>
    /// Declines while a background build runs. An already open path just activates its tab.
    /// openingNow is keyed by the full path, so a second request for the same file while the first
    /// is still loading returns true without opening it twice. If the full path cannot be resolved,
    /// the raw string is used as the key.
    /// </summary>
    public async Task<bool> OpenPath(string path, bool recent = true)
    {
        if (regenBusy)
        {
            AddHistory(Lang.T("Đang dựng hình ở nền — đợi xong rồi mở ") + Path.GetFileName(path));
            return false;
        }
        var open = TabOf(path);
        if (open != null)
        {
            Activate(open);
            AddHistory(Path.GetFileName(path) + " đang mở — chuyển sang thẻ đó");
            return true;
        }
        string key;
        try { key = Path.GetFullPath(path); }
        catch { key = path; }
        if (!openingNow.Add(key)) return true;
        try
        {
            return await OpenPathCore(path, recent);
        }
        finally
        {
            // The key is removed in finally, so a failed open does not block later attempts on the
            // same file.
            openingNow.Remove(key);
        }
    }

    /// <summary>
    /// Second phase of opening. The scene's remaining part is built on a worker thread while the
    /// window allows only view navigation. The caller's stopwatch sw measures the total open time,
    /// and sw2 times only this phase.
    /// </summary>
    private async Task FinishRestUi(CadScene cs, AC.CadDocument d, string path, CadScene.Pending pend, Stopwatch sw)
    {
        // The flag must be set before any await, so that commands, saves, opens and window closing
        // arriving during the build are refused.
        regenBusy = true;
        try { Ctl.OnLeave(); } catch { }
        // Only the controls that this call disabled are recorded. The finally block re-enables
        // exactly those and leaves controls that were already disabled alone.
        var off = DisableAllBut(View);
        View.NavigateOnly = true;
        string? old = statusInfo.Text;
        var sw2 = Stopwatch.StartNew();
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Every 500 ms the status text shows whole elapsed seconds. Integer division turns 1499 ms
        // into 1 s.
        tick.Tick += (s, e) =>
            statusInfo.Text = Lang.T("Đang dựng phần còn lại của bản vẽ (xem / phóng được, chưa sửa được)… ")
                + (sw2.ElapsedMilliseconds / 1000) + " s";
        statusInfo.Text = Lang.T("Đang dựng phần còn lại của bản vẽ (xem / phóng được, chưa sửa được)…");
        tick.Start();
        Exception? err = null;
        try
        {
            using (OpenGcScope.Enter())
            {
                await Task.Run(() =>
                {
                    double waited = sw2.Elapsed.TotalMilliseconds;
                    cs.FinishRest(pend);
                    double rested = sw2.Elapsed.TotalMilliseconds;
                    try { HatchFollow.Precompute(d); } catch { }
                    try { cs.Scene.VisibleExtents(out _, out _, out _, out _); } catch { }
                    // Phase timings go to the console only when the profiling environment variable
                    // is exactly "1".
                    if (Environment.GetEnvironmentVariable("LORLEFEN_OPENPROF") == "1")
                        Console.WriteLine("OPENPROF @" + DateTime.Now.ToString("ss.fff")
                            + " pha 2: chờ bắt đầu " + waited.ToString("0")
                            + " ms, FinishRest " + (rested - waited).ToString("0")
                            + " ms (trong đó chờ khóa vẽ " + cs.LastGateWaitMs.ToString("0")
                            + " ms), phần sau " + (sw2.Elapsed.TotalMilliseconds - rested).ToString("0")
                            + " ms");
                });
            }
        }
        catch (Exception ex)
        {
            err = ex;
        }
        finally
        {
            tick.Stop();
            View.NavigateOnly = false;
            foreach (var c in off) c.IsEnabled = true;
            regenBusy = false;
            statusInfo.Text = old;
        }
        // The indexing and thumbnail steps below run only after the UI is unlocked. The thumbnail
        // is skipped quietly if it fails.
        OpenFullMs = sw.Elapsed.TotalMilliseconds;
        SceneIndex.Prebuild(cs.Scene);
        try { View.InvalidateSceneBackground(); } catch { }
        try { MakeThumb(path); } catch { }
        if (err != null)
            AddHistory(Lang.T("Dựng phần còn lại lỗi: ") + err.Message + Lang.T(" — gõ REGEN"));
        try { CmdBox.Focus(); } catch { }
    }

    /// <summary>
    /// Walks from keep up its ancestors to the window Content. At each Panel parent it disables
    /// every enabled child other than the branch that leads to keep, so keep and its ancestors stay
    /// usable. The walk stops early at a parent that is not a Control.
    /// </summary>
    private List<Control> DisableAllBut(Control keep)
    {
        var off = new List<Control>();
        Control? cur = keep;
        while (cur != null && !ReferenceEquals(cur, Content))
        {
            if (cur.Parent is not Control parent) break;
            if (parent is Panel panel)
                foreach (var c in panel.Children)
                    if (c != cur && c.IsEnabled)
                    {
                        c.IsEnabled = false;
                        off.Add(c);
                    }
            cur = parent;
        }
        return off;
    }

    /// <summary>
    /// Asks for a target file only for Save As or when the drawing has no path. The suggested name
    /// is the document name with a .dwg extension. Cancelling the picker returns false and writes
    /// nothing.
    /// </summary>
    public bool Save(bool saveAs)
    {
        if (Doc == null) return false;
        string? path = DocPath;
        if (saveAs || string.IsNullOrEmpty(path))
        {
            path = AvaUi.PickSave(Path.GetFileNameWithoutExtension(DocName) + ".dwg", "Lưu bản vẽ thành");
            if (path == null) return false;
        }
        return SaveTo(path);
    }

    /// <summary>
    /// In view-only mode, saving is refused if the drawing has real edits or is tainted.
    /// </summary>
    public bool SaveTo(string path)
    {
        // In view mode a drawing that was edited, or touched by a refused step, is not saved (as in the console).
        if (LorlefenLic.ViewOnly && (Ed.RealEdits || Ed.ViewOnlyTainted))
        {
            AddHistory("Không lưu " + path + ": Lorlefen đang ở CHẾ ĐỘ XEM (" + LorlefenLic.Status(false).Text + ") — kích hoạt bản quyền để lưu bản vẽ đã sửa");
            return false;
        }
        // Linked content is redrawn before writing, and the active view is stored into the
        // document, so the file holds both.
        FlushLinks("Đang vẽ lại hình liên kết trước khi lưu…");
        try
        {
            WriteActiveView();
            DalmerixCad.Save(Doc, path);
            // Path and name are updated only after DalmerixCad.Save returns. If the write throws,
            // the previous DocPath is kept.
            DocPath = path;
            DocName = Path.GetFileName(path);
            if (Cur != null)
            {
                Cur.Path = path;
                Cur.Name = DocName;
            }
            Ed.MarkSaved();
            RefreshDocTabs();
            AddRecent(path);
            DropAutoSave(Cur);
            MakeThumb(path);
            SnapAfterSave(path);
            AddHistory("Đã lưu " + path);
            UpdatePrompt();
            return true;
        }
        catch (Exception ex)
        {
            AddHistory("Không lưu được: " + ex.Message);
            AvaUi.Msg("Không lưu được bản vẽ:\n" + ex.Message, "Lưu");
            return false;
        }
    }

    /// <summary>
    /// Ensures the prompt ends with a colon and a space. "Command" and "Pick:" both become "Pick:
    /// "-style text, and a null prompt gives ": ".
    /// </summary>
    private static string Echo(string? prompt)
    {
        string p = (prompt ?? "").TrimEnd();
        return p.EndsWith(":") ? p + " " : p + ": ";
    }

    /// <summary>
    /// Multi-line text is split into separate translated entries. The store is capped at 2000
    /// lines: at 2005 lines the oldest 5 are dropped. Only the newest 200 lines are shown in
    /// historyText.
    /// </summary>
    public void AddHistory(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        UxHistory(s);
        foreach (var line in s.Replace("\r", "").Split('\n'))
            history!.Add(Lang.T(line));
        if (history.Count > 2000) history.RemoveRange(0, history.Count - 2000);
        historyText.Text = string.Join("\n", history.Skip(Math.Max(0, history.Count - 200)));
        // để Layout đo historyText xong mới cuộn (chạy ngay thì Offset = MaxScroll cũ,
        // hàng mới bị lấp bên dưới)
        Dispatcher.UIThread.Post(() => historyScroll.ScrollToEnd(),
            DispatcherPriority.Background);
    }
    public IList<string> History => history!;

    /// <summary>
    /// Funnel for controller actions. A view-only refusal is only logged. Any other exception is
    /// logged and followed by Escape so the controller returns to idle. The prompt is refreshed
    /// afterwards in every case except the regenBusy refusal.
    /// </summary>
    public void RunCmd(Action a)
    {
        if (regenBusy) { AddHistory(Lang.T("Đang dựng hình ở nền — đợi xong rồi thao tác")); return; }
        try { a(); }
        catch (ViewOnlyException ex) { AddHistory(ex.Message); }
        catch (Exception ex)
        {
            AddHistory($"LỖI: {ex.Message}");
            try { Ctl.Escape(); } catch { }   // trả về trạng thái rỗi, không để kẹt vòng lệnh
        }
        UpdatePrompt();
    }

    /// <summary>
    /// Keeps up to 200 non-empty typed lines, dropping the oldest. typedAt is set past the newest
    /// entry.
    /// </summary>
    public void Send(string t)
    {
        t = t ?? "";
        if (t.Length > 0) { typed.Add(t); if (typed.Count > 200) typed.RemoveAt(0); }
        typedAt = typed.Count;
        AddHistory(Echo(Ctl.IsIdle ? "Lệnh:" : Ctl.Prompt) + t);
        // Only commands entered at the idle prompt count as recent or used. Text starting with "("
        // is excluded.
        if (Ctl.IsIdle && t.Trim().Length > 0 && !t.TrimStart().StartsWith("("))
        {
            Recent(t.Trim().ToUpperInvariant());
            CountUsage(t);
        }
        // Input is trimmed unless the controller asks for raw text, for example to keep leading or
        // trailing spaces.
        bool raw = Ctl.WantsRawText;
        RunCmd(() => Ctl.Submit(raw ? t : t.Trim()));
    }

    /// <summary>
    /// Window commands are handled first and are neither logged nor counted. For engine commands, a
    /// running command is escaped first. A name that has an alias is submitted as if typed;
    /// anything else is started directly.
    /// </summary>
    public void StartCmd(string code)
    {
        if (regenBusy) { AddHistory(Lang.T("Đang dựng hình ở nền — đợi xong rồi thao tác")); return; }
        if (RunWinCmd(code)) return;   // lệnh cửa sổ không đụng engine, không tính đếm
        AddHistory("Lệnh: " + code);
        Recent(code);
        bool typedName = EditController.Alias(code) != null;
        RunCmd(() =>
        {
            if (!Ctl.IsIdle) Ctl.Escape();
            if (typedName) Ctl.Submit(code);
            else           Ctl.Start(code);
        });
        CmdBox.Focus();
    }

    /// <summary>
    /// The autocomplete is closed and the box is cleared before sending, so a command that changes
    /// focus or text does not see the old input.
    /// </summary>
    private void Submit()
    {
        CloseAc();
        string text = CmdBox.Text ?? "";
        CmdBox.Text = "";
        Send(text);
    }

    /// <summary>
    /// A controller message is added to history only when it differs from lastNote, so repeated
    /// refreshes do not duplicate it.
    /// </summary>
    public void UpdatePrompt()
    {
        if (Ctl.Message != lastNote)
        {
            lastNote = Ctl.Message;
            AddHistory(lastNote);
        }
        promptText.Text = Lang.T(Ctl.IsIdle ? "Lệnh:" : Ctl.Prompt);
        if (Ctl.IsIdle) RefreshStatusExtras();
        optionsRow.Children.Clear();
        // Up to 8 option buttons are built. Each button captures its own key, so a click submits
        // that option's key.
        if (!Ctl.IsIdle && Ctl.PromptOptions() is { } opts)
            foreach (var o in opts.Take(8))
            {
                string key = o.Key;
                var b = new Button { Content = Lang.T(o.Value), FontSize = 11.5,
                                     Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(4, 0, 0, 0), MinHeight = 22 };
                b.Click += (s, e) => { AddHistory(Echo(Ctl.Prompt) + key); RunCmd(() => Ctl.Submit(key)); CmdBox.Focus(); };
                optionsRow.Children.Add(b);
            }
        // The title lists the document name, then the layout name and MSPACE when in a layout,
        // then " *" when modified, then the licence tail.
        Title = $"Lorlefen (bản thử Avalonia) — {DocName}" + (CurLayout is { } cl ? $" — {cl.Name}" + (InMspace ? " (MSPACE)" : "") : "") + ((Ed != null && Ed.Modified) ? " *" : "") + LicenseTitleTail();
        UpdateStatus();
    }
    private void UpdateStatus()
    {
        // The selection count prefix appears only when something is selected. The entity count
        // appears only when a document is loaded.
        int n = Ed != null ? Ed.Selection.Count : 0;
        statusInfo.Text = (n > 0 ? $"{Lang.T("Đã chọn ")}{n}   ·   " : "")
            + DocName + (Doc != null ? $"   ·   {Doc.Entities.Count()}{Lang.T(" đối tượng")}" : "");
        statusCoord.Text = Coord(lastX, lastY);
        RefreshStatusExtras();
    }
    /// <summary>
    /// True when keyboard focus is in a text box other than the command box, or in a combo box,
    /// list box or list item.
    /// </summary>
    private bool InOtherInput
    {
        get
        {
            var f = FocusManager?.GetFocusedElement();
            return (f is TextBox tb && tb != CmdBox) || f is ComboBox || f is ListBox || f is ListBoxItem;
        }
    }
}
