using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

// Mở rộng MainWindow: chia đôi màn cho 2 bản vẽ + bảng "trợ thủ" rê chuột (kiểu AutoCAD-Map).
public sealed partial class MainWindow
{
    // =================== CHIA ĐÔI MÀN HÌNH (hai bản vẽ cùng lúc) ===================
    // Làm việc ở bản vẽ lúc đó; bên kia chỉ hiện để xem — lăn phóng, kéo trượt, nháy đúp đổi bên.

    private Control WrapDocSplit(Control main)
    {
        LoadSplitPrefs();
        // The three columns are main, splitter and viewer. The splitter and viewer columns start
        // at zero width, so only the main drawing shows until SplitWith widens them.
        docSplit = new Grid { ColumnDefinitions = new ColumnDefinitions("*,0,0") };
        docMain = main;
        Grid.SetColumn(main, 0);
        docSplit.Children.Add(main);
        docSplitter = new GridSplitter
        {
            Width = 5, Background = Line, ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext, IsVisible = false
        };
        Grid.SetColumn(docSplitter, 1);
        docSplit.Children.Add(docSplitter);
        View2 = new CadView { NavigateOnly = true };
        rightTitle = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        syncBtn = new ToggleButton { Content = Lang.T("Đồng bộ khung nhìn"), FontSize = 11,
            Padding = new Thickness(8, 1, 8, 1), MinHeight = 20, Margin = new Thickness(0, 2, 4, 2),
            IsChecked = SplitSync, Focusable = false };
        ToolTip.SetTip(syncBtn, Lang.T(
            "Phóng / trượt bên nào bên kia theo cùng tâm và tỉ lệ; chữ thập cam = vị trí con trỏ ở bên kia (cùng toạ độ)"));
        syncBtn.Click += (_, _) => SetSplitSync(syncBtn.IsChecked == true);
        followBtn = new ToggleButton { Content = Lang.T("Theo chuột"), FontSize = 11,
            Padding = new Thickness(8, 1, 8, 1), MinHeight = 20, Margin = new Thickness(0, 2, 4, 2),
            IsChecked = SplitFollowMouse, Focusable = false };
        ToolTip.SetTip(followBtn, Lang.T(
            "Rê chuột sang khung nào (lúc rảnh) là làm việc bản vẽ đó — tắt thì nháy đúp / ⇄ để đổi bên"));
        followBtn.Click += (_, _) =>
        {
            SplitFollowMouse = followBtn!.IsChecked == true;
            // With NoClosePrompt set the choice is not saved. A failure to save is ignored, and
            // the toggle still takes effect for this session.
            if (!NoClosePrompt) try { UiMem.Set("chia_theochuot", SplitFollowMouse ? "1" : "0"); } catch { }
            // The viewer title is refreshed so that it says whether hovering will switch sides.
            ShowRight(false);   // đang tắt giữa chừng thì bật lại dòng "Theo chuột"
            CmdBox.Focus();
        };
        var swapBtn = new Button { Content = Lang.T("⇄ Làm việc bên này"), FontSize = 11,
            Padding = new Thickness(8, 1, 8, 1), MinHeight = 20, Margin = new Thickness(0, 2, 4, 2), Focusable = false };
        ToolTip.SetTip(swapBtn, Lang.T("Làm việc bản vẽ này — mỗi bản vẽ đứng nguyên chỗ, khung làm việc sang bên này (hoặc nháy đúp chuột trái trong khung)"));
        swapBtn.Click += (_, _) => { SwapSplit(); CmdBox.Focus(); };
        var closeBtn = new Button { Content = "✕", FontSize = 11, Padding = new Thickness(7, 1, 7, 1),
            MinHeight = 20, Margin = new Thickness(0, 2, 4, 2), Focusable = false };
        ToolTip.SetTip(closeBtn, Lang.T("Thôi chia đôi màn hình (CHIADOI)"));
        closeBtn.Click += (_, _) => { SplitOff(); CmdBox.Focus(); };
        var rightHead = new DockPanel { Background = PanelBg };
        var headBtns = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(headBtns, Dock.Right);
        headBtns.Children.Add(syncBtn);
        headBtns.Children.Add(followBtn);
        headBtns.Children.Add(swapBtn);
        headBtns.Children.Add(closeBtn);
        rightHead.Children.Add(headBtns);
        rightHead.Children.Add(rightTitle);
        rightPane = new DockPanel { IsVisible = false, ClipToBounds = true };
        DockPanel.SetDock(rightHead, Dock.Top);
        rightPane.Children.Add(rightHead);
        rightPane.Children.Add(View2);
        Grid.SetColumn(rightPane, 2);
        docSplit.Children.Add(rightPane);
        // đồng bộ khung nhìn hai chiều giữa hai bên:
        View.ViewChanged += () =>
        {
            // The sync is posted rather than run inline, so it runs after the current view change
            // finishes. SyncView checks the flags again because they may have changed before the
            // posted call runs. Without the splitSyncing check, each side's ViewChanged would keep
            // re-syncing the other.
            if (SplitOn && SplitSync && !splitSyncing)
                Dispatcher.UIThread.Post(() => SyncView(View2!, View));
        };
        View2.ViewChanged += () =>
        {
            if (SplitOn && SplitSync && !splitSyncing)
                Dispatcher.UIThread.Post(() => SyncView(View, View2!));
        };
        View.CursorWorld += (x, y) =>
        {
            if (SplitOn && SplitSync)
            {
                // The side under the pointer already draws the real cursor. Only the other side
                // gets the orange ghost at the same world coordinates.
                View2!.Ghost = new[] { x, y };   // bên đang trỏ tự hiện con trỏ thật — chỉ ghost bên kia
                View2.InvalidateVisual();
            }
        };
        View2.CursorWorld += (x, y) =>
        {
            if (SplitOn && SplitSync)
            {
                View.Ghost = new[] { x, y };     // đổi bên rê chuột: bản vẽ làm việc (stale) cũng hiện chữ thập
                View.InvalidateVisual();
            }
        };
        // When the pointer leaves one side, the ghost on the other side is removed.
        View.PointerExited += (_, _) =>
        {
            if (View2!.Ghost != null) { View2.Ghost = null; View2.InvalidateVisual(); }
        };
        View2.PointerExited += (_, _) =>
        {
            if (View.Ghost != null) { View.Ghost = null; View.InvalidateVisual(); }
        };
        View2.NavDoubleClick = () => { SwapSplit(); CmdBox.Focus(); };   // nháy đúp bên phải → đổi bên: phải thành làm việc
        // rê chuột vào khung xem (lúc rảnh) → bản vẽ đó thành làm việc; dừng 150ms mới đổi để chỉ vài cm vẫn không nháy loạn
        hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // The pointer may have left the viewer during the 150 ms wait, so IsPointerOver is checked
        // again before swapping.
        hoverTimer.Tick += (_, _) => { hoverTimer.Stop(); if (View2!.IsPointerOver) SplitHover(); };
        View2.PointerMoved += (_, e) =>
        {
            // While the timer is already running, later moves do not restart it. So a swap comes
            // 150 ms after the first idle move, even if the mouse keeps moving.
            if (!SplitOn || !SplitFollowMouse || hoverTimer!.IsEnabled) return;
            if (e.Pointer.Type == PointerType.Touch) return;   // cảm ứng phỏng chạm = nháy
            var pr = e.GetCurrentPoint(View2).Properties;
            // Any pressed button means the user is panning or clicking in the viewer, so a drag
            // never triggers a swap.
            if (pr.IsLeftButtonPressed || pr.IsMiddleButtonPressed || pr.IsRightButtonPressed) return;
            hoverTimer.Start();
        };
        // Leaving the viewer cancels a pending hover swap.
        View2.PointerExited += (_, _) => hoverTimer!.Stop();
        return docSplit;
    }

    // Nạp 2 tuỳ chọn chia đôi (mặc định bật) + phản ánh lên nút.
    private void LoadSplitPrefs()
    {
        try
        {
            // A missing or unreadable value counts as on. Only a stored "0" turns an option off.
            // If reading fails, the current values are kept.
            SplitSync = UiMem.Get("chia_dongbo") != "0";
            SplitFollowMouse = UiMem.Get("chia_theochuot") != "0";
        }
        catch { }
        if (syncBtn != null) syncBtn.IsChecked = SplitSync;
        if (followBtn != null) followBtn.IsChecked = SplitFollowMouse;
    }

    // Rê chuột lúc rảnh: nếu đang chia đôi & bật "Theo chuột" & đang rảnh → đổi bên. Trả true nếu đã đổi.
    internal bool SplitHover()
    {
        // A swap only happens when nothing is in progress: no active command, regen or file open.
        // Switching drawings in the middle of one of these is skipped.
        if (!SplitOn || !SplitFollowMouse || !Ctl.IsIdle || regenBusy || OpenBusy > 0) return false;
        SwapSplit();
        return true;
    }

    private void SwapColumns()    // hoán đổi cột hiển thị: bên phải ↔ bên trái
    {
        MainOnRight = !MainOnRight;
        Grid.SetColumn(docMain!, MainOnRight ? 2 : 0);
        Grid.SetColumn(rightPane!, MainOnRight ? 0 : 2);
    }

    private void SyncView(CadView dst, CadView src)
    {
        // Writing !(K > 0) also rejects a NaN scale, not just zero or a negative one. Paper
        // layouts never sync.
        if (!SplitOn || !SplitSync || splitSyncing || CurLayout != null || dst == null || src == null
            || !(src.View.K > 0)) return;   // trang giấy: giữ cố định, bỏ đồng bộ
        // While SetView runs, splitSyncing stays true. So the ViewChanged that dst raises does not
        // post a sync back to src. The finally block resets it even if SetView throws.
        splitSyncing = true;
        try { dst.SetView(src.View.Cx, src.View.Cy, src.View.K); }
        finally { splitSyncing = false; }
    }

    internal void SplitToggle()
    {
        if (SplitOn) { SplitOff(); return; }
        SplitWith(null);
    }

    internal bool SplitWith(DocTab? tab)   // chia đôi: bên đang làm + tab chọn (mặc định: tab vừa làm trước, không thì tab khác đầu tiên)
    {
        if (docSplit == null || Cur == null) return false;
        // If no tab is given, the last other drawing is used if it is still open and not current.
        // Otherwise it falls back to the first other tab.
        if (tab == null)
            tab = (lastOtherTab is not null && !ReferenceEquals(lastOtherTab, Cur) && Tabs.Contains(lastOtherTab))
                ? lastOtherTab : Tabs.FirstOrDefault(t => !ReferenceEquals(t, Cur));
        // With only one open drawing there is nothing to split with. The user just gets a hint.
        if (tab is null || ReferenceEquals(tab, Cur) || !Tabs.Contains(tab))
        {
            AddHistory(Lang.T("Mở thêm một bản vẽ nữa rồi chia đôi màn hình để so sánh, đối chiếu (CHIADOI)"));
            return false;
        }
        RightTab = tab;
        LoadSplitPrefs();
        docSplit.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        docSplit.ColumnDefinitions[1].Width = new GridLength(5);
        docSplit.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        docSplitter!.IsVisible = true;
        rightPane!.IsVisible = true;
        ShowRight(first: true);
        RefreshDocTabs();
        AddHistory(Lang.T("Chia đôi màn hình: ") + Cur.Name + " | " + tab.Name
            + Lang.T(" — bên phải chỉ xem (lăn phóng, kéo trượt); nháy đúp bên phải hoặc ⇄ để làm việc bản vẽ đó; CHIADOI thôi chia"));
        return true;
    }

    private void ShowRight(bool first)
    {
        var R = RightTab;
        if (R == null || View2 == null) return;
        // Only the model space of the viewed drawing is shown. With no model scene the split is
        // turned off.
        var scene = R.Ed != null ? R.Ed.ModelCs?.Scene : null;   // bên xem chỉ mô hình
        if (scene == null) { SplitOff(); return; }
        rightTitle!.Text = R.Name + (SplitFollowMouse
            ? Lang.T("  —  Mô hình (rê chuột vào để làm việc)")
            : Lang.T("  —  Mô hình, chỉ xem"));
        ToolTip.SetTip(rightTitle!, string.IsNullOrEmpty(R.Path) ? R.Name : R.Path);
        // On first show with sync on, the viewer starts at the working view. Otherwise it uses the
        // drawing's saved model view if it has a positive scale, and if not, its default extents.
        if (first && SplitSync && CurLayout == null && View.View.K > 0)
            View2.SetScene(scene, View.View.Cx, View.View.Cy, View.View.K);   // bắt đầu thì đồng bộ luôn
        else if (R.HasView && R.Layout == null && R.K > 0)
            View2.SetScene(scene, R.Cx, R.Cy, R.K);   // khung nhìn đã lưu của bản vẽ đó
        else
            View2.SetScene(scene);
        // Old crosshair positions refer to the previous pairing, so both ghosts are cleared.
        View2.Ghost = null;
        View.Ghost = null;
    }

    internal void SplitOff()
    {
        if (docSplit == null) return;
        // The tab strip is refreshed and history is written only if a split was actually on.
        // Repeat calls stay silent.
        var was = RightTab != null;
        RightTab = null;
        // The main drawing goes back to column 0 before columns 1 and 2 shrink to zero. Otherwise
        // it would be left in a zero-width column.
        if (MainOnRight) SwapColumns();
        hoverTimer?.Stop();
        docSplit.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        docSplit.ColumnDefinitions[1].Width = new GridLength(0);
        docSplit.ColumnDefinitions[2].Width = new GridLength(0);
        docSplitter!.IsVisible = false;
        rightPane!.IsVisible = false;
        // SetScene(null) drops the viewer's reference to the other drawing's scene.
        if (View2 != null) { View2.Ghost = null; View2.SetScene(null); }
        if (View.Ghost != null) { View.Ghost = null; View.InvalidateVisual(); }
        if (was) { RefreshDocTabs(); AddHistory(Lang.T("Thôi chia đôi màn hình")); }
    }

    internal void SwapSplit()    // đổi vai: bên xem thành bản vẽ đang làm
    {
        var R = RightTab;
        if (R == null) return;
        // If the viewer tab was closed, the split ends instead of trying to activate it.
        if (!Tabs.Contains(R)) { SplitOff(); return; }
        // Activating the viewer tab makes it current. SplitAfterActivate then swaps the roles and
        // columns.
        Activate(R);   // tab đang chọn = tab bên xem → Activate đổi nó thành bên làm việc + ShowRight bên kia
    }

    internal void SetSplitSync(bool on)   // bật đồng bộ thì đưa bên phải về hình bên trái luôn
    {
        SplitSync = on;
        if (syncBtn != null) syncBtn.IsChecked = on;
        if (!NoClosePrompt) try { UiMem.Set("chia_dongbo", on ? "1" : "0"); } catch { }
        // Turning sync on snaps the viewer to the working view at once, without waiting for the
        // next view change.
        if (on && SplitOn && CurLayout == null)
            View2!.SetView(View.View.Cx, View.View.Cy, View.View.K);
        if (!on) { View.Ghost = null; View2!.Ghost = null; View.InvalidateVisual(); View2.InvalidateVisual(); }   // thôi theo dõi thì quên vị trí cũ
    }

    // Hậu xử lý chia đôi sau mọi Activate: chọn đúng bản vẽ bên xem thì hai bên đổi vai;
    // bên kia = tab vừa làm xong.
    private void SplitAfterActivate(DocTab? prev)
    {
        // This remembers the last other open drawing, so SplitWith(null) can pick it as the
        // default partner.
        if (prev != null && !ReferenceEquals(prev, Cur) && Tabs.Contains(prev)) lastOtherTab = prev;
        if (RightTab == null) return;
        if (ReferenceEquals(RightTab, Cur))
        {
            if (prev != null && !ReferenceEquals(prev, Cur) && Tabs.Contains(prev))
            {
                // bên làm việc mới giữ nguyên khung nhìn đang thấy ở bên phải
                double cx = View2!.View.Cx, cy = View2.View.Cy, k = View2.View.K;
                RightTab = prev;
                ShowRight(first: false);
                // A scale of zero or less, or a paper layout on the new working side, keeps that
                // drawing's own view.
                if (CurLayout == null && k > 0)
                {
                    splitSyncing = true;   // chặn đồng bộ ngược (giống SyncView)
                    try { View.SetView(cx, cy, k); }
                    finally { splitSyncing = false; }
                }
                // Swapping the columns keeps each drawing where it is on screen. Only the working
                // role moves to the other side.
                SwapColumns();   // mỗi bản vẽ đứng nguyên chỗ, chỉ đổi cột
                AddHistory(Lang.T("Làm việc: ") + Cur!.Name + Lang.T("  (bên kia: ") + prev.Name + ")");
            }
            else SplitOff();   // bỏ bản vẽ đang chia đôi (đã đóng) → tự thôi chia & giải phóng vẽ xem
        }
    }

    private void SplitTabClosed(DocTab tab)
    {
        if (ReferenceEquals(lastOtherTab, tab)) lastOtherTab = null;
        // Closing the viewed drawing ends the split, and a closed tab is never kept as the default
        // partner.
        if (ReferenceEquals(RightTab, tab)) SplitOff();
    }

    private void DocTabMenu(DocTab tab, Control at)
    {
        var cm = new ContextMenu();
        // The current drawing has no split entry, because it cannot be split against itself.
        if (!ReferenceEquals(tab, Cur))
        {
            var m1 = new MenuItem
            {
                Header = ReferenceEquals(tab, RightTab)
                    ? Lang.T("⇄ Làm việc bản vẽ này (đổi bên)")
                    : Lang.T("Xem cạnh bản vẽ đang làm (chia đôi màn hình)")
            };
            m1.Click += (_, _) => { if (ReferenceEquals(tab, RightTab)) SwapSplit(); else SplitWith(tab); CmdBox.Focus(); };
            cm.Items.Add(m1);
        }
        if (SplitOn)
        {
            var m2 = new MenuItem { Header = Lang.T("Thôi chia đôi màn hình") };
            m2.Click += (_, _) => { SplitOff(); CmdBox.Focus(); };
            cm.Items.Add(m2);
        }
        var m3 = new MenuItem { Header = Lang.T("Đóng") };
        m3.Click += (_, _) => { CloseTab(tab, true); CmdBox.Focus(); };
        cm.Items.Add(m3);
        cm.Open(at);
    }

    // =================== MIỀN TOÁ ĐỘ: trợ thủ rê chuột + bảng trợ thủ (kiểu AutoCAD-Map) ===================
    internal string StatusUnitsText => unitsText?.Text;   // (test) 'ĐƠN VỊ: ...'
    internal string StatusScaleText => scaleText?.Text;
    internal System.Collections.Generic.List<string> StatusShown   // (test) nhãn đang hiện (đã lọc 'ẩn')
        => StatusParts().Where(p => p.Item2.IsVisible).Select(p => p.Item1).ToList();
    /// <summary>
    /// Ordinal sorting keeps the hidden list text the same whatever the set's order or culture.
    /// </summary>
    internal string StatusHiddenText => string.Join(",", statusHidden.OrderBy(x => x, StringComparer.Ordinal));  // 'Ẩn:'
    internal double AidsWidth => aidsPanel?.Bounds.Width ?? 0;   // (test) bảng trợ thủ đã ĐO ra so với nhãn UI

    private static SkiaSharp.SKColor AidOnFg => ThemeAva.Sk(new SkiaSharp.SKColor(0xE6, 0xEB, 0xF0));
    private static SkiaSharp.SKColor AidOnAcc => ThemeAva.Sk(new SkiaSharp.SKColor(0xE3, 0xA4, 0x43));
    private static SkiaSharp.SKColor AidOff => ThemeAva.Sk(new SkiaSharp.SKColor(0x8A, 0x96, 0xA3));

    private ToggleButton Aid(string key, string text, string tip, string icon, Func<bool> get, Action<bool> set)
    {
        var d = new AidDef { Key = key, Text = text, Tip = tip, Icon = icon, Get = get, Set = set,
            Img = new Image { Width = 16, Height = 16 } };
        var b = new ToggleButton
        {
            Content = d.Img, Padding = new Thickness(5, 2, 5, 2), Margin = new Thickness(1, 0, 1, 0),
            MinHeight = 22, MinWidth = 26, Tag = get, CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center, Name = "aid_" + key
        };
        ToolTip.SetTip(b, Lang.T(text) + " — " + Lang.T(tip));
        // After a click, every aid re-reads its state. One setting may change others.
        b.Click += (_, _) => { set(b.IsChecked == true); SyncAids(); CmdBox.Focus(); };
        // The icon is redrawn on every IsChecked change, including the ones SyncAids makes in
        // code, not just clicks.
        b.PropertyChanged += (_, e) => { if (e.Property == ToggleButton.IsCheckedProperty) AidImage(d); };
        d.Btn = b;
        aidDefs.Add(d);
        AidImage(d);
        return b;
    }

    // icon đổi theo trạng thái: nút TẮT thì xám hẳn (không cần soi màu)
    private static void AidImage(AidDef d)
    {
        bool on = d.Btn != null && d.Btn.IsChecked == true;
        // If icon drawing fails, the button keeps its previous image instead of throwing.
        try { d.Img!.Source = IconArt.Get(d.Icon, 32, on ? AidOnFg : AidOff, on ? AidOnAcc : AidOff); } catch { }
    }

    /// <summary>
    /// Each button's check state follows its getter. Btn is always set in Aid before the def is
    /// added to aidDefs.
    /// </summary>
    public void SyncAids() { foreach (var d in aidDefs) d.Btn!.IsChecked = d.Get(); }
}
