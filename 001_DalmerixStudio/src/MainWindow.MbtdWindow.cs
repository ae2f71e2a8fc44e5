/*
 * Builds macOS native menu items that run UI commands and keep their check marks in sync, rebuilds
 * the recent-files submenu, and creates and drives the automatic floor-plan window. The window
 * reads all plan data from the shared static PlanState. It subscribes to PlanState events when it
 * is built and unsubscribes in its Closed handler, and each handler posts its work to the UI
 * thread before touching controls. Option edits go through MbtdRegen, a 400 ms debounce keyed by
 * the mbtdRegen counter; MbtdFlush, MbtdRunCmd and the Closed handler bump the same counter to
 * cancel a pending timer. Drawing and lot selection close the plan windows first, then start a
 * command in the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

partial class MainWindow
{
    // Mac: mục lệnh trong thanh menu gốc. Mục bật/tắt hiện dấu tick; phím tắt
    // lấy từ MacGestures. Bấm mục = chạy lệnh, rồi trả focus về ô Cmd.
    private NativeMenuItem MacCmd(string id, string? label, string? gesture)
    {
        // u stays null when id is not in UiCmds; every later use checks u != null first.
        UiCmds.TryGetValue(id, out var u);
        var lb = label ?? LabelOf(id);
        // With no explicit label, the first space-separated word of u.Typed is appended as a hint
        // unless it contains '+'. For example, Typed "AB CD" gives the label followed by "  (AB)".
        if (label == null && u != null && !string.IsNullOrEmpty(u.Typed))
        {
            var at = u.Typed.Split(' ')[0];
            if (at.IndexOf('+') < 0)
                lb += "  (" + at + ")";
        }
        var it = new NativeMenuItem(lb);
        if (u != null && !string.IsNullOrEmpty(u.Tip))
            it.ToolTip = Lang.T(u.Tip);
        if (u != null && u.Check)
        {
            it.ToggleType = NativeMenuItemToggleType.CheckBox;
            // IsCheckedCmd returns a nullable value here; comparing with true makes null show as
            // unchecked.
            it.IsChecked = IsCheckedCmd(id) == true;
        }
        var g = gesture;
        // An explicit gesture wins; otherwise MacGestures is consulted, and g stays null when the
        // id has no entry.
        if (g == null)
            MacGestures.TryGetValue(id, out g);
        if (g != null)
        {
            // A gesture string that KeyGesture.Parse rejects is dropped, so the item is built
            // without a shortcut instead of failing the whole menu.
            try { it.Gesture = KeyGesture.Parse(g); } catch { }
        }
        var cid = id;
        it.Click += (s, e) =>
        {
            RunUi(cid);
            CmdBox.Focus();
        };
        it.CommandParameter = id; // MacSync dùng để đồng bộ dấu tick
        return it;
    }

    // Đi cây, đồng bộ mục bật/tắt với IsCheckedCmd (bỏ qua cây Mở gần đây).
    private void MacSync(NativeMenu m)
    {
        // Recursive walk: only checkbox items carrying a string CommandParameter are updated;
        // other items are only descended into.
        foreach (var x in m.Items)
            if (x is NativeMenuItem ni)
            {
                if (ni.ToggleType == NativeMenuItemToggleType.CheckBox && ni.CommandParameter is string cm)
                    ni.IsChecked = IsCheckedCmd(cm) == true;
                // The recent submenu is skipped because FillMacRecent rebuilds its items and they
                // carry no CommandParameter.
                if (ni.Menu != null && ni != macRecent)
                    MacSync(ni.Menu);
            }
    }

    // Dựng lại cây Mở gần đây (bấm mục = mở, tệp không còn trên đĩa = mờ, cuối = Xóa danh sách).
    private void FillMacRecent()
    {
        // Nothing is done until macRecent and its submenu exist.
        if (macRecent == null || macRecent.Menu == null)
            return;
        var m = macRecent.Menu;
        // Clearing first means repeated calls replace the entries instead of appending to them.
        m.Items.Clear();
        var lst = RecentList();
        if (lst.Count == 0)
        {
            m.Items.Add(new NativeMenuItem(Lang.T("(chưa có)")) { IsEnabled = false });
            return;
        }
        // n gives 1-based numbering in the label, so the third file shows as "3  name.ext".
        int n = 1;
        foreach (var file in lst)
        {
            var f = file;
            // Existence is checked only while building. A file deleted afterwards keeps an enabled
            // item until the next rebuild.
            bool ok = File.Exists(f);
            var it = new NativeMenuItem(n + "  " + Path.GetFileName(f) + (ok ? "" : Lang.T("  (không còn trên đĩa)")))
            {
                IsEnabled = ok,
                ToolTip = f,
            };
            it.Click += (s, e) =>
            {
                OpenPath(f, true);
                CmdBox.Focus();
            };
            m.Items.Add(it);
            n++;
        }
        m.Items.Add(new NativeMenuItemSeparator());
        var clr = new NativeMenuItem(Lang.T("Xóa danh sách"));
        clr.Click += (s, e) =>
        {
            // Errors from the delete are ignored; the submenu is then rebuilt from whatever
            // RecentList returns.
            try { File.Delete(RecentPath); } catch { }
            FillMacRecent();
        };
        m.Items.Add(clr);
    }

    // --- MBTD: cửa sổ mặt bằng tự động ---

    private void InitMbtd()
    {
        // PlanState and the controller's callers post onto the UI thread through these hooks.
        PlanState.Post = a => Dispatcher.UIThread.Post(a);
        EditController.UiPost = a => Dispatcher.UIThread.Post(a);
        // Exceptions from opening the window go to the history, since no window may exist to show
        // them.
        ScriptCmds.MbtdUiHook = () => Dispatcher.UIThread.Post(() =>
        {
            try
            {
                ShowMbtd();
            }
            catch (Exception ex)
            {
                AddHistory("MBTD: " + ex.Message);
            }
        });
    }

    // Tệp tự lưu phương án; null khi chạy NoClosePrompt hoặc Studio.
    private string? MbtdAutoPath
    {
        get
        {
            // NoClosePrompt or Studio mode yields no autosave path, and so does any failure
            // resolving the application-data folder.
            if (NoClosePrompt || Program.Studio)
                return null;
            try
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "MBTD_TuDongLuu.mbtd");
            }
            catch
            {
                return null;
            }
        }
    }

    public void ShowMbtd()
    {
        // PlanState is loaded before anything below reads its options or plans.
        PlanState.Load();
        // In NoClosePrompt mode, UiMem values for MbtdMemKeys are snapshotted once. The Closed
        // handler writes them back, so edits made during the session are undone. The null check
        // keeps a reopen from overwriting the first snapshot.
        if (NoClosePrompt && mbtdMemBackup == null)
        {
            mbtdMemBackup = new Dictionary<string, string>();
            foreach (var k in MbtdMemKeys)
                mbtdMemBackup[k] = UiMem.Get(k);
        }
        if (mbtdWin != null)
        {
            // An existing window is reused, and its form is rebuilt only when the options object
            // or the signature differs from what the form was built with.
            if (mbtdFormOpt != PlanState.Opt || mbtdFormSig != MbtdSig())
                BuildMbtdForm();
            if (mbtdWin.WindowState == WindowState.Minimized)
                mbtdWin.WindowState = WindowState.Normal;
            mbtdWin.Activate();
            MbtdHead();
            return;
        }
        BuildMbtdWindow();
        var win = mbtdWin!;
        // The window is clamped to the screen before showing. It is owned by the main window only
        // while the main window is visible.
        AvaUi.ClampToScreen(win, this);
        if (IsVisible)
            win.Show(this);
        else
            win.Show();
        MbtdHead();
        // The first open with no plans and no running job starts generation.
        if (PlanState.Plans.Count == 0 && !PlanState.Busy)
        {
            PlanState.Editing = false;
            PlanState.Regenerate(null);
        }
    }

    // Chữ ký trạng thái tùy chọn + lô đất đã dựng bảng.
    private static string MbtdSig()
    {
        // Any change to the saved options text, to HasLot or to LotInfo changes this string.
        // ShowMbtd compares it with mbtdFormSig to decide whether to rebuild the form.
        return (PlanState.Opt != null ? PlanState.Opt.Save() : "") + "|" + PlanState.HasLot + "|" + PlanState.LotInfo;
    }

    private void BuildMbtdWindow()
    {
        var w = new Window
        {
            Title = Lang.T("Mặt bằng tự động"),
            Width = 1280,
            Height = 800,
            MinWidth = 900,
            MinHeight = 560,
            Background = DlgUi.Back,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        DlgUi.Cap(w, 1280, 800);

        var root = new DockPanel { LastChildFill = true };

        // Thanh đáy: nút lệnh (phải) + dòng thông báo
        var bottom = new DockPanel { Margin = new Thickness(10, 6, 10, 10) };
        var btnDraw = DlgUi.Btn("Vẽ vào bản vẽ", false, false);
        btnDraw.Name = "draw";
        ToolTip.SetTip(btnDraw, Lang.T("Vẽ phương án đang xem (hoặc bố trí kéo thả) vào bản vẽ — lệnh MBTDVE"));
        var btnFree = DlgUi.Btn("Tự bố trí…", false, false);
        btnFree.Name = "free";
        ToolTip.SetTip(btnFree, Lang.T("Khung kéo thả: đặt phòng / thang / cửa / đồ nội thất bằng tay"));
        var btnLot = DlgUi.Btn("Chọn khung lô…", false, false);
        btnLot.Name = "lot";
        ToolTip.SetTip(btnLot, Lang.T("Chọn khung lô đất trên bản vẽ (polyline kín hoặc 2 góc) + cạnh mặt tiền — lệnh MBTDLO"));
        var btnClose = DlgUi.Btn("Đóng", false, true);
        btnClose.Name = "cancel";
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var b in new[] { btnDraw, btnFree, btnLot, btnClose })
            buttons.Children.Add(b);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        mbtdMsg = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = DlgUi.Dim,
            Margin = new Thickness(0, 0, 10, 0),
        };
        mbtdMsg.Name = "msg";
        bottom.Children.Add(mbtdMsg);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Docking order matters: the bottom bar and the right panel are added before center. With
        // LastChildFill, center takes the remaining space.
        root.Children.Add(bottom);

        // Bảng tùy chọn bên phải
        mbtdForm = new StackPanel { Margin = new Thickness(14, 2, 18, 12) };
        var scroll = new ScrollViewer
        {
            Content = mbtdForm,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var side = new Border
        {
            Width = 410,
            BorderBrush = Line,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Background = PanelBg,
            Child = scroll,
        };
        DockPanel.SetDock(side, Dock.Right);
        root.Children.Add(side);

        // Giữa: đầu (◀ tiêu đề ▶) + preview
        var center = new DockPanel { Margin = new Thickness(10, 8, 10, 0) };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 6) };
        mbtdPrev = new Button
        {
            Content = "◀",
            MinWidth = 48,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mbtdPrev.Name = "prev";
        ToolTip.SetTip(mbtdPrev, Lang.T("Phương án trước"));
        mbtdNext = new Button
        {
            Content = "▶",
            MinWidth = 48,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mbtdNext.Name = "next";
        ToolTip.SetTip(mbtdNext, Lang.T("Phương án sau"));
        // mbtdPrev keeps the default column 0, so the head reads prev, title, next across the
        // three columns.
        Grid.SetColumn(mbtdNext, 2);
        mbtdTitle = new TextBlock
        {
            FontSize = 13.5,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
        };
        mbtdTitle.Name = "title";
        Grid.SetColumn(mbtdTitle, 1);
        head.Children.Add(mbtdPrev);
        head.Children.Add(mbtdTitle);
        head.Children.Add(mbtdNext);
        DockPanel.SetDock(head, Dock.Top);
        center.Children.Add(head);
        mbtdPv = new MbtdPreviewView();
        mbtdPv.Name = "preview";
        // The preview reports its actions back through MbtdPvApply.
        mbtdPv.Apply = MbtdPvApply;
        center.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Child = mbtdPv });
        root.Children.Add(center);
        w.Content = root;

        mbtdPrev.Click += (s, e) => MbtdStep(-1);
        mbtdNext.Click += (s, e) => MbtdStep(1);
        btnClose.Click += (s, e) => w.Close();
        btnDraw.Click += (s, e) =>
        {
            try
            {
                MbtdDraw();
            }
            catch (Exception ex)
            {
                MbtdSay(ex.Message, true);
            }
        };
        btnFree.Click += (s, e) =>
        {
            try
            {
                ShowMbtdEditStart();
            }
            catch (Exception ex)
            {
                MbtdSay(ex.Message, true);
            }
        };
        // Lot selection goes through MbtdRunCmd, which closes this window before starting the
        // command.
        btnLot.Click += (s, e) => MbtdRunCmd("MBTDLO");

        // Changed may be raised off the UI thread. MbtdHead runs directly when already on it and
        // is posted otherwise.
        mbtdOnChanged = () =>
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                MbtdHead();
                return;
            }
            Dispatcher.UIThread.Post(() => MbtdHead());
        };
        // mbtdEdit is cleared before the editor is closed, and close errors are ignored; the user
        // is told why the drag-and-drop editor disappeared.
        mbtdOnEditReset = () => Dispatcher.UIThread.Post(() =>
        {
            var ed = mbtdEdit;
            if (ed == null)
                return;
            mbtdEdit = null;
            try { ed.Close(); } catch { }
            MbtdSay("Khu đất / số tầng đã đổi — bố trí kéo thả cũ không còn hợp nên đã đóng khung kéo thả; bấm \"Tự bố trí…\" để bắt đầu lại.", true);
        });
        // Refit errors are shown in the message line instead of escaping the posted callback.
        mbtdOnEditRefresh = () => Dispatcher.UIThread.Post(() =>
        {
            var ed = mbtdEdit;
            if (ed != null)
            {
                try
                {
                    ed.Refit();
                }
                catch (Exception ex)
                {
                    MbtdSay(ex.Message, true);
                }
            }
        });
        mbtdOnFlags = () => Dispatcher.UIThread.Post(() => MbtdSyncFlags());
        // The handlers are kept in fields so that Closed can remove these same delegate instances;
        // new lambdas there would not unsubscribe anything.
        PlanState.Changed += mbtdOnChanged;
        PlanState.EditReset += mbtdOnEditReset;
        PlanState.EditRefresh += mbtdOnEditRefresh;
        PlanState.FlagChanged += mbtdOnFlags;

        w.Closed += (s, e) =>
        {
            PlanState.Changed -= mbtdOnChanged;
            PlanState.EditReset -= mbtdOnEditReset;
            PlanState.EditRefresh -= mbtdOnEditRefresh;
            PlanState.FlagChanged -= mbtdOnFlags;
            var ed = mbtdEdit;
            if (ed != null)
            {
                mbtdEdit = null;
                try { ed.Close(); } catch { }
            }
            // The guard clears the shared fields only while they still belong to this window.
            if (mbtdWin == w)
            {
                mbtdWin = null;
                mbtdPv = null;
                mbtdTitle = null;
                mbtdMsg = null;
                mbtdForm = null;
                mbtdPrev = mbtdNext = null;
                mbtdCtl.Clear();
            }
            // In NoClosePrompt mode, bumping mbtdRegen makes any pending debounced Regenerate
            // return without running, and the UiMem snapshot is restored.
            if (NoClosePrompt)
            {
                mbtdRegen++;
                mbtdRegenPending = false;
                if (mbtdMemBackup != null)
                {
                    foreach (var kv in mbtdMemBackup)
                        UiMem.Set(kv.Key, kv.Value);
                    mbtdMemBackup = null;
                }
            }
        };
        mbtdWin = w;
        BuildMbtdForm();
    }

    // Cập nhật tiêu đề, nút ◀ ▶ và vẽ lại preview.
    private void MbtdHead()
    {
        if (mbtdWin == null || mbtdTitle == null)
            return;
        var cur = PlanState.Current;
        // Priority: editing with a plan shows its summary; then busy; then no plan shows Why or a
        // default; otherwise the 1-based position. For example, Index 0 of 3 plans shows "1/3".
        mbtdTitle.Text = PlanState.Editing && cur != null
            ? Lang.T("Tự bố trí (kéo thả)") + ": " + cur.Summary
            : PlanState.Busy
                ? Lang.T("Đang tính phương án…")
                : cur == null
                    ? Lang.T(PlanState.Why ?? "Chưa có phương án.")
                    : Lang.T("Phương án") + " " + (PlanState.Index + 1) + "/" + PlanState.Plans.Count + ": " + cur.Summary;
        // The arrows stay enabled while editing, because either arrow leaves editing; otherwise
        // they need at least two plans.
        mbtdPrev!.IsEnabled = mbtdNext!.IsEnabled = PlanState.Plans.Count > 1 || PlanState.Editing;
        mbtdPv!.InvalidateVisual();
    }

    // Đang kéo thả thì ◀ ▶ trả về phương án tự động; không thì đổi phương án.
    private void MbtdStep(int d)
    {
        // While editing, d is ignored: either arrow returns to the automatic plans, fires
        // PlanState and redraws.
        if (PlanState.Editing)
        {
            PlanState.Editing = false;
            PlanState.Fire();
            MbtdHead();
            return;
        }
        PlanState.Step(d);
    }

    private void MbtdSay(string text, bool bad)
    {
        // With no window, non-empty messages go to the history and empty ones are dropped.
        if (mbtdMsg == null)
        {
            if (!string.IsNullOrEmpty(text))
                AddHistory(text);
            return;
        }
        mbtdMsg.Text = string.IsNullOrEmpty(text) ? "" : Lang.T(text);
        mbtdMsg.Foreground = bad ? DlgUi.Err : DlgUi.Dim;
    }

    // Hẹn Regenerate sau 400 ms; lần đổi mới hơn thay hẹn cũ.
    private void MbtdRegen()
    {
        // Storing the signature here makes ShowMbtd treat the current form as matching the options
        // it just changed, so it does not rebuild.
        mbtdFormSig = MbtdSig();
        // Each call takes a new ticket, and the timer acts only if no later call or cancel has
        // bumped the counter. For example, calls at 0 ms and 150 ms take tickets 5 and 6; the
        // callback at 400 ms sees 5 ≠ 6 and returns, and the one at 550 ms regenerates.
        int my = ++mbtdRegen;
        mbtdRegenPending = true;
        DispatcherTimer.RunOnce(() =>
        {
            if (my != mbtdRegen)
                return;
            mbtdRegenPending = false;
            PlanState.Editing = false;
            PlanState.Regenerate(null);
        }, TimeSpan.FromMilliseconds(400));
    }

    // Chạy ngay Regenerate còn hẹn (hoặc đang tính).
    private void MbtdFlush()
    {
        // With no pending timer and no running job, the current plans already match the options
        // and are kept. Otherwise the timer is cancelled and RegenerateNow is called.
        if (!mbtdRegenPending && !PlanState.Busy)
            return;
        mbtdRegen++;
        mbtdRegenPending = false;
        PlanState.Editing = false;
        PlanState.RegenerateNow();
    }

    private void MbtdDraw()
    {
        // Flushing first makes the plan being drawn reflect the latest option edits.
        MbtdFlush();
        var cur = PlanState.Current;
        if (cur == null)
        {
            MbtdSay(PlanState.Why ?? "Chưa có phương án.", true);
            return;
        }
        // A drag-and-drop layout that PlanGen reports as having errors is not drawn.
        if (PlanState.Editing && PlanGen.EditHasErrors(cur))
        {
            MbtdSay("Bố trí kéo thả còn lỗi (tầng hỏng / ô trống) — bấm \"Tự bố trí…\" để sửa.", true);
            return;
        }
        MbtdRunCmd("MBTDVE");
    }

    private void MbtdRunCmd(string cmd)
    {
        // A pending regenerate is cancelled before the windows close and the command starts.
        mbtdRegen++;
        mbtdRegenPending = false;
        CloseMbtdWindows();
        // The main window is activated so the command runs there; activation errors are ignored.
        try { Activate(); } catch { }
        StartCmd(cmd);
    }

    private void CloseMbtdWindows()
    {
        var ed = mbtdEdit;
        if (ed != null)
        {
            mbtdEdit = null;
            try { ed.Close(); } catch { }
        }
        var win = mbtdWin;
        if (win != null)
        {
            try { win.Close(); } catch { }
        }
    }

    private static bool MbtdHasCmd(string cmd)
    {
        try
        {
            // The result is true when EditController.Alias returns non-null; any exception counts
            // as false.
            return EditController.Alias(cmd) != null;
        }
        catch
        {
            return false;
        }
    }

    // Đồng bộ các ô cờ (f_<cờ>) với PlanState rồi vẽ lại preview.
    private void MbtdSyncFlags()
    {
        if (mbtdWin == null)
            return;
        foreach (var fl in MbtdFlags)
        {
            // Checkbox keys are "f_" plus the flag's Cmd, and flags without a registered control
            // are skipped. IsChecked is assigned only when it differs from PlanState.
            if (mbtdCtl.TryGetValue("f_" + fl.Cmd, out var c))
            {
                var cb = c as CheckBox;
                bool on = PlanState.Flag(fl.Cmd);
                if (cb != null && cb.IsChecked.GetValueOrDefault() != on)
                    cb.IsChecked = on;
            }
        }
        mbtdPv?.InvalidateVisual();
    }

    // Thêm control vào lưới 2 cột, tự thêm hàng.
    private static void Cell2(Grid g, Control c)
    {
        // The grid is expected to hold only cells added here; its two column definitions are not
        // created by this method. A new Auto row is added at each even count. For example, n=4
        // adds a row and places c at row 2, column 0, and n=5 places it at row 2, column 1.
        int n = g.Children.Count;
        if (n % 2 == 0)
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(c, n / 2);
        Grid.SetColumn(c, n % 2);
        g.Children.Add(c);
    }
}
