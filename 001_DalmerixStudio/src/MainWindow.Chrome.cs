using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Dalmerix.Studio;

public sealed partial class MainWindow
{
    // ======================================================================
    //  BẢNG BÊN: [thanh biểu tượng dọc ở mép] + [bảng dock chiều rộng cố định,
    //  có đầu bảng + nút thu + nút tách]. Bấm biểu tượng trên thanh để mở/thu bảng;
    //  nút » trên đầu bảng thu nhanh.
    // ======================================================================

    // Ẩn ItemsPresenter của TabControl (dải tiêu đề thẻ) — chọn thẻ bằng các nút ở thanh biểu tượng.
    private DockPanel WrapSide(TabControl tabs)
    {
        // The style targets the ItemsPresenter inside the tab control's template, so only the
        // header row is hidden and the selected content still shows.
        tabs.Styles.Add(new Avalonia.Styling.Style(x =>
            x.OfType<TabControl>().Template().OfType<Avalonia.Controls.Presenters.ItemsPresenter>())
        {
            Setters = { new Avalonia.Styling.Setter(TabControl.IsVisibleProperty, false) }
        });

        var dock = new DockPanel { Width = 300, Background = PanelBg };   // chiều rộng cố định — bố cục ổn định

        var head = new DockPanel { Height = 32, Background = PanelBg };
        var strip = new Border { Height = 1, Background = Line };
        DockPanel.SetDock(strip, Dock.Bottom); head.Children.Add(strip);
        // Đầu bảng: nút thu »» + nút tách ⧉ ở bên phải, tiêu đề thẻ đang mở ở bên trái.
        var hide = HeadBtn("»", "Thu bảng — bấm lại biểu tượng bên phải để mở");
        hide.Name = "side_hide";
        hide.Click += (_, _) => { if (propsPanel != null) propsPanel.IsVisible = false; CmdBox.Focus(); };
        DockPanel.SetDock(hide, Dock.Right); head.Children.Add(hide);
        sideDetachBtn = HeadBtn("⧉", "Tách bảng ra cửa sổ riêng (kéo sang màn hình phụ) — bấm lại hoặc đóng cửa sổ đó để ghép vào");
        sideDetachBtn.Name = "side_detach";
        sideDetachBtn.Click += (_, _) => { if (sideFloat != null) AttachSide(); else DetachSide(); };
        DockPanel.SetDock(sideDetachBtn, Dock.Right); head.Children.Add(sideDetachBtn);
        sideTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0),
            TextTrimming = TextTrimming.CharacterEllipsis };
        head.Children.Add(sideTitle);
        DockPanel.SetDock(head, Dock.Top); dock.Children.Add(head);
        dock.Children.Add(tabs);
        sidePanel = dock;

        // Đổi thẻ ⇒ đổi tiêu đề + đồng bộ thanh biểu tượng.
        tabs.SelectionChanged += (_, e) => { if (e.Source == tabs) SyncSideStrip(); };
        // Bảng thu/mở qua bất kỳ lối nào ⇒ giữ khớp cửa sổ nổi ↔ thanh biểu tượng.
        dock.PropertyChanged += (_, e) =>
        {
            // Only visibility changes matter here; every other property change is ignored.
            if (e.Property != Visual.IsVisibleProperty) return;
            // Bảng đã TÁCH: hiện/ẩn cửa sổ nổi theo bảng.
            if (sideFloat != null)
            {
                // While detached, collapsing or opening the panel by any path hides or shows the
                // floating window, so the two stay in step.
                if (dock.IsVisible) { if (!sideFloat.IsVisible) sideFloat.Show(this); }
                else if (sideFloat.IsVisible) sideFloat.Hide();
            }
            SyncSideStrip();
        };
        return dock;
    }

    static Button HeadBtn(string text, string tip)
    {
        var b = new Button { Content = new TextBlock { Text = text, FontSize = 14, Foreground = Tok.DimBrush },
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 0, 8, 1),
            Margin = new Thickness(0, 0, 2, 0), Focusable = false,
            VerticalAlignment = VerticalAlignment.Center, MinHeight = 24,
            CornerRadius = new CornerRadius(4) };
        ToolTip.SetTip(b, Lang.T(tip));
        return b;
    }

    // Thanh biểu tượng dọc ở mép phải: Border rộng 38, nền thanh chung + viền trái 1px,
    // các nút vuông 34 xếp chặt (margin 1px); mục đang mở = viền trái accent + nền accent mờ.
    Control BuildSideStrip()
    {
        sideStripIcons = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 4, 0, 0) };
        // Once sideTabs exists, one button is made per tab, capped at SideNames.Length. The
        // SideIcons and SideKeys entries are read with the same index.
        int wired = sideTabs is { } tw ? tw.ItemCount : SideNames.Length;   // MỌI thẻ
        for (int i = 0; i < wired && i < SideNames.Length; i++)
        {
            int ii = i;
            var img = new Image { Width = 20, Height = 20 };
            // Nét biểu tượng #D8DEE6, điểm nhấn cam #E3A443.
            try { img.Source = IconArt.Get(SideIcons[i], 40,
                    ThemeAva.Sk(new SkiaSharp.SKColor(0xD8, 0xDE, 0xE6)),
                    ThemeAva.Sk(new SkiaSharp.SKColor(0xE3, 0xA4, 0x43))); }
            catch { }
            var btn = new Button { Content = img,
                Width = 34, Height = 34,
                Padding = new Thickness(0), Margin = new Thickness(1, 1, 1, 1),
                Background = Brushes.Transparent,
                Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(2, 0, 0, 0),    // vạch đánh dấu mục đang mở (bên trái)
                BorderBrush = Brushes.Transparent,
                CornerRadius = new CornerRadius(0) };
            btn.Name = "side_" + i;
            // Keys with an empty string add no shortcut hint to the tooltip.
            ToolTip.SetTip(btn, Lang.T(SideNames[i]) + (SideKeys[i].Length > 0 ? "  (" + SideKeys[i] + ")" : "")
                + Lang.T(" — bấm lần nữa để thu bảng"));
            ToolTip.SetPlacement(btn, PlacementMode.Left);
            btn.Click += (_, _) => { ToggleSide(ii); CmdBox.Focus(); };
            sideStripBtns.Add(btn);
            sideStripIcons.Children.Add(btn);
        }
        sideStrip = new Border { Width = 38, Background = BarBg,
            BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0),
            Child = sideStripIcons };
        SyncSideStrip();                 // đánh dấu mục đang mở
        return sideStrip;
    }

    // Mục đang mở (khi bảng mở) được tô accent; tiêu đề bảng = tên thẻ đang mở.
    void SyncSideStrip()
    {
        int i = SideTab;
        bool open = propsPanel != null && propsPanel.IsVisible;
        // An out-of-range SideTab leaves the title empty instead of throwing.
        if (sideTitle != null) sideTitle.Text = (i >= 0 && i < SideNames.Length) ? Lang.T(SideNames[i]) : "";
        for (int k = 0; k < sideStripBtns.Count; k++)
        {
            // No button is highlighted while the panel is collapsed, even though a tab stays
            // selected.
            bool on = open && k == i;
            sideStripBtns[k].Background   = on ? ThemeAva.Map(Tok.AccentSoft) : Brushes.Transparent;
            sideStripBtns[k].BorderBrush  = on ? ThemeAva.Map(Tok.AccentBrush) : Brushes.Transparent;
        }
        // Gợi ý nút tách đổi theo trạng thái: đang tách thì ghép lại.
        if (sideDetachBtn != null)
            ToolTip.SetTip(sideDetachBtn, Lang.T(sideFloat != null
                ? "Ghép bảng lại vào cửa sổ chính"
                : "Tách bảng ra cửa sổ riêng (kéo sang màn hình phụ) — bấm lại hoặc đóng cửa sổ đó để ghép vào"));
        // Nắm tách hiện khi bảng DOCK MỞ.
        if (sideGripCtl != null) sideGripCtl.IsVisible = open && sideFloat == null;
    }

    // --- TÁCH BẢNG BÊN THÀNH CỬA SỔ RIÊNG (đưa sang màn hình phụ); bấm lại là ghép về ---
    internal void DetachSide()
    {
        if (sideFloat != null || sidePanel == null) return;
        // The panel must sit inside its LayoutTransformControl home to be detached; any other
        // parent means it is already out of the dock, so nothing happens.
        if (sidePanel.Parent is not LayoutTransformControl home) return;   // đã tách rồi
        // The docked width is kept for reattaching; a zero or unset width falls back to 300, the
        // width WrapSide gives.
        sideHome = home; sideDockW = sidePanel.Width > 0 ? sidePanel.Width : 300;
        // The panel has to be cleared from its old parent before it can become the child of the
        // floating wrapper.
        home.Child = null;
        sidePanel.Width = double.NaN;                       // lấp đầy cửa sổ nổi
        sideFloatWrap = new LayoutTransformControl { Child = sidePanel,
            LayoutTransform = new ScaleTransform(UiScaleAva.K, UiScaleAva.K) };
        // The window width counts the UI scale; with width 300 and K = 1.25 it is 300 * 1.25 + 2 =
        // 377.
        var f = new Window { Title = "Lorlefen — " + Lang.T("Bảng"),
            Width = (sideDockW * UiScaleAva.K) + 2,
            Height = Math.Max(420, Bounds.Height * 0.72),
            Content = sideFloatWrap, ShowInTaskbar = false,
            Background = PanelBg,
            CanResize = true, Icon = Icon, WindowStartupLocation = WindowStartupLocation.Manual };
        double sc = RenderScaling;
        // The window is placed in device pixels near the main window's right edge, clamped so the
        // X offset is never negative. Both offsets are multiplied by RenderScaling because
        // Position is in pixels and Bounds is not.
        f.Position = new PixelPoint(
            Position.X + (int)Math.Max(0, (Bounds.Width - (sideDockW * UiScaleAva.K) - 80) * sc),
            Position.Y + (int)(150 * sc));
        // Automated runs with NoClosePrompt set keep the floating window off screen unless
        // AVATEST_SHOW is "1". macOS gets position 0,0 with zero opacity and no activation instead
        // of a far negative offset.
        if (NoClosePrompt && Environment.GetEnvironmentVariable("AVATEST_SHOW") != "1")
        {
            // Chạy thử tự động: không để cửa sổ nổi hiện trên màn hình.
            if (OperatingSystem.IsMacOS()) { f.Position = new PixelPoint(0, 0); f.Opacity = 0; f.ShowActivated = false; }
            else f.Position = new PixelPoint(-20000, -20000);
        }
        // Reattach is skipped if this window is no longer sideFloat, so a window already detached
        // by AttachSide cannot reattach the panel a second time.
        f.Closing += (_, _) => { if (sideFloat == f) Reattach(); };   // đóng cửa sổ riêng = ghép lại
        sideFloat = f;
        // The panel is forced visible so the floating window never opens empty after being
        // collapsed in the dock.
        sidePanel.IsVisible = true;
        f.Show(this);
        SyncSideStrip();
        AddHistory(Lang.T("Bảng đã tách ra cửa sổ riêng — bấm ⧉ trên đầu bảng hoặc đóng cửa sổ đó để ghép lại"));
    }

    internal void AttachSide()
    {
        var f = sideFloat;
        if (f == null) return;
        // Reattach runs before Close, so by the time Closing fires sideFloat is already null and
        // the Closing handler does nothing.
        Reattach();
        try { f.Close(); } catch { }
    }

    void Reattach()
    {
        if (sideFloat == null) return;
        sideFloat = null;
        if (sideFloatWrap != null) sideFloatWrap.Child = null;
        // The null-forgiving operator relies on DetachSide having set sidePanel before sideFloat
        // could be non-null. Restoring the saved width undoes the NaN set for the floating window.
        sidePanel!.Width = sideDockW;
        if (sideHome != null) sideHome.Child = sidePanel;
        sidePanel.IsVisible = true;
        SyncSideStrip();
    }

    // Màn bắt đầu hiện ⇒ thu bảng để nhường chỗ; thanh biểu tượng giữ lại. Khi màn bắt đầu
    // đóng thì mở lại bảng (trừ khi đang ở chế độ màn hình sạch).
    void SideForStartPage(bool showing)
    {
        if (propsPanel == null) return;
        if (showing)
        {
            // The panel is hidden only when it is docked and open. Marking it with
            // sideHiddenByStart means closing the start page reopens only what this method closed.
            if (!sideHiddenByStart && propsPanel.IsVisible && sideFloat == null)
            { sideHiddenByStart = true; propsPanel.IsVisible = false; }
        }
        else if (sideHiddenByStart)
        {
            sideHiddenByStart = false;
            // The flag is cleared even in clean-screen mode, so a later start page close does not
            // reopen the panel.
            if (!cleanScreen) propsPanel.IsVisible = true;
        }
    }

    internal bool SplitOn => RightTab != null;

}
