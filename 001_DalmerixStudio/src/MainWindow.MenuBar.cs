using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Dalmerix.Studio;

/// <summary>Cửa sổ chính dạng ribbon — đơn vị dựng giao diện của Dalmerix.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Dòng trên cùng: nút menu ứng dụng ☰ bên trái + dải truy cập nhanh bên phải
    /// + thanh menu ở giữa.</summary>
    private Control BuildMenu()
    {
        LoadCatalog();
        var row = new DockPanel { Background = BarBg, Height = 30 };
        // Nút menu ứng dụng (ô chữ D) — dock trái.
        var dmark = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(0x15, 0x21, 0x2B)),
            Child = new TextBlock { Text = "D", FontWeight = FontWeight.Bold, FontSize = 15, Foreground = TabSel,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        appBtn = new Button
        {
            Content = dmark, Padding = new Thickness(3), Margin = new Thickness(4, 0, 2, 0),
            Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center, Focusable = false, Name = "appmenu",
        };
        ToolTip.SetTip(appBtn, Lang.T("Lorlefen — tệp, in, tùy chọn"));
        appBtn.Click += (_, _) => ShowAppMenu(appBtn);
        DockPanel.SetDock(appBtn, Dock.Left);
        row.Children.Add(appBtn);

        // Dải truy cập nhanh — dock phải.
        qatPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var id in new[] { "NEW", "OPEN", "QSAVE", "PLOT", "UNDO", "REDO" })
        {
            // Buttons are created only for commands present in UiCmds, so the strip can have fewer
            // than six buttons.
            if (!UiCmds.TryGetValue(id, out _)) continue;
            var b = new Button { Content = CmdIcon(id, 16), Padding = new Thickness(5, 3, 5, 3), Margin = new Thickness(1, 0, 1, 0),
                Background = Brushes.Transparent, Focusable = false, Name = "qat_" + id };
            ToolTip.SetTip(b, RichTip(id));
            TrackHover(b, id);
            // The id is copied to a local variable so the click handler runs its own command.
            var cid = id; b.Click += (_, _) => RunUi(cid);
            qatPanel.Children.Add(b);
        }
        DockPanel.SetDock(qatPanel, Dock.Right);
        row.Children.Add(qatPanel);

        // Thanh menu — chỉ hiện khi menuBarOn.
        mainMenu = new Menu { Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
        foreach (var def in UiLayout.MenuDef) mainMenu.Items.Add(TopMenu(def));
        menuMore = new MenuItem { Header = "»", IsVisible = false };
        ToolTip.SetTip(menuMore, Lang.T("Các menu còn lại (cửa sổ hẹp)"));
        mainMenu.Items.Add(menuMore);
        mainMenu.IsVisible = menuBarOn;
        row.Children.Add(mainMenu);
        row.PropertyChanged += (_, e) =>
        {
            // Every size change of the row reruns the layout. The rerun is posted at background
            // priority so that it reads bounds only after the current layout pass has finished.
            if (e.Property == Visual.BoundsProperty)
                Dispatcher.UIThread.Post(() => LayoutMenuBar(row), Avalonia.Threading.DispatcherPriority.Background);
        };
        menuRow = row;
        return row;
    }

    /// <summary>Số menu cấp trên đang hiện (0 nếu chưa dựng thanh menu).</summary>
    internal int MenuTopsShown
    {
        get
        {
            if (mainMenu is null) return 0;
            return mainMenu.Items.OfType<MenuItem>().Count(m => m != menuMore && m.IsVisible);
        }
    }
    /// <summary>Có menu «»?</summary>
    internal bool MenuHasMore => menuMore is not null && menuMore.IsVisible;

    /// <summary>Ẩn/hiện menu cấp trên theo bề rộng: menu nào hết chỗ cho vào «».
    /// Bề rộng từng menu đo 1 lần rồi cache.</summary>
    private void LayoutMenuBar(DockPanel row)
    {
        if (mainMenu is null || !mainMenu.IsVisible) return;
        var win = row.Bounds.Width;
        // Very small widths (below 50) are ignored, for example during startup or while minimised.
        if (win < 50) return;
        var all = mainMenu.Items.OfType<MenuItem>().Where(m => m != menuMore).ToList();   // menu cấp trên (trừ «»)
        // Đo bề rộng từng menu lần đầu (khi đã có bounds) — cache để các lần sau chỉ tính toán.
        if (menuW is null || menuW.Length != all.Count || menuW.Any(x => x <= 0))
        {
            // A hidden item reports no usable width, so every menu is shown and the overflow is
            // hidden. The layout then runs again at background priority, after the next layout
            // pass has produced bounds.
            if (all.Any(m => !m.IsVisible))                       // có menu đang ẩn — chưa đo được, hiện hết rồi thử lại nền
            {
                foreach (var m in all) m.IsVisible = true;
                menuMore.IsVisible = false;
                Dispatcher.UIThread.Post(() => LayoutMenuBar(row), Avalonia.Threading.DispatcherPriority.Background);
                return;
            }
            menuW = all.Select(m => m.Bounds.Width).ToArray();
            // Bounds may still be zero before the first arrange. The method then leaves the menus
            // as they are and waits for the next bounds change.
            if (menuW.Any(x => x <= 0)) return;
        }
        // Bề rộng khả dụng cho thanh menu = toàn dòng − các phần tử khác (nút ☰ + dải truy cập nhanh) − 8.
        double static_ = 0;
        // Every other child of the row (the app button and the quick-access strip) is counted with
        // its margins. Only the menu bar's own width is excluded.
        foreach (var c in row.Children) if (!ReferenceEquals(c, mainMenu)) static_ += c.Bounds.Width + c.Margin.Left + c.Margin.Right;
        var avail = row.Bounds.Width - static_ - 8;
        if (menuW.Sum() <= avail)
        {
            foreach (var m in all) m.IsVisible = true;
            menuMore.IsVisible = false;
            return;
        }
        // Giữ các menu đầu vừa chỗ, phần còn lại vào «».
        double reserve = 40;      // chừa chỗ » + đệm
        int keep = 0;
        for (int i = 0; i < all.Count; i++)
        {
            // Menus are kept strictly from the left and stop at the first one that does not fit. A
            // later, narrower menu never skips ahead. For example, with avail 300 and widths 80,
            // 90, 100, the kept menus are 80 and 90 (40+80+90=210), and the third overflows (310 >
            // 300).
            if (reserve + menuW[i] > avail) break;
            reserve += menuW[i]; keep++;
        }
        for (int i = 0; i < all.Count; i++) all[i].IsVisible = (i < keep);
        menuMore.Items.Clear();
        // The overflow gets freshly built copies from MenuDef rather than the hidden items,
        // because a MenuItem can have only one parent. This relies on the order of "all" matching
        // the order of MenuDef.
        for (int i = keep; i < all.Count; i++) menuMore.Items.Add(TopMenu(UiLayout.MenuDef[i]));
        menuMore.IsVisible = keep < all.Count;
    }

    private static string MenuHeader(string raw)
    {
        // Tiếng Việt giữ chuỗi gốc (có `_x` cho phím Alt); tiếng Anh dịch nhãn đã bỏ gạch dưới.
        var plain = raw.Replace("_", "");
        // With the English interface, the label is translated without its underscores, so English
        // headers have no Alt access keys.
        return Lang.En ? Lang.T(plain) : raw;
    }
    /// <summary>Một menu cấp trên; mục là mã lệnh, "-" (vạch chia), "#Nhãn" (nhóm con), "@recent" (bản vẽ gần đây)
    /// hoặc "&gt;Nhãn:prefix*" (gộp các lệnh theo prefix).</summary>
    private MenuItem TopMenu(string[] def)
    {
        var top = new MenuItem { Header = MenuHeader(def[0]) };
        ItemsControl cur = top;
        for (int i = 1; i < def.Length; i++)
        {
            var d = def[i];
            // A "-" closes any open sub-group and adds a separator, but never two in a row and
            // never as the first item.
            if (d == "-") { cur = top; if (top.Items.Count > 0 && top.Items[top.Items.Count - 1] is not Separator) top.Items.Add(new Separator()); continue; }
            if (d.StartsWith("#"))                                       // nhóm con
            {
                var sm = new MenuItem { Header = Lang.T(d[1..]) };
                top.Items.Add(sm); cur = sm;
                continue;
            }
            if (d == "@recent")                                          // menu "Bản vẽ gần đây" động
            {
                cur.Items.Add(BuildRecentMenu(top));
                continue;
            }
            if (d.StartsWith(">"))                                       // nhóm lệnh gộp theo prefix
            {
                var k = d.IndexOf(':');
                // Entries need the form ">Label:prefix"; a missing colon or an empty label is
                // skipped. A trailing "*" is removed, and the rest matches command ids by ordinal
                // prefix in uiOrder order.
                if (k < 2) continue;
                var pre = d[(k + 1)..].TrimEnd('*');
                var sm = new MenuItem { Header = Lang.T(d[1..k]) };
                foreach (var id in uiOrder.Where(x => x.StartsWith(pre, StringComparison.Ordinal))) sm.Items.Add(MenuFor(id));
                cur.Items.Add(sm);
                continue;
            }
            // Ids unknown to UiCmds are dropped silently, so a menu definition may list commands
            // that are not available.
            if (UiCmds.ContainsKey(d)) cur.Items.Add(MenuFor(d));
        }
        while (top.Items.Count > 0 && top.Items[top.Items.Count - 1] is Separator) top.Items.RemoveAt(top.Items.Count - 1);
        // Check states are refreshed each time the menu opens, so toggles changed elsewhere are
        // shown correctly.
        top.SubmenuOpened += (_, _) => SyncChecks(top);                 // làm mới check khi mở menu
        return top;
    }
    private MenuItem MenuFor(string id)
    {
        var u = UiCmds[id];
        var hdr = new DockPanel { MinWidth = 230 };
        if (!string.IsNullOrEmpty(u.Typed))
        {
            // Lối tắt gõ dòng lệnh (chỉ lấy từ đầu) — nằm bên phải, trong header.
            var typed = u.Typed.Split(' ')[0];
            var gesture = new TextBlock { Text = typed, Foreground = Dim, FontSize = 11.5,
                Margin = new Thickness(24, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(gesture, Dock.Right);
            hdr.Children.Add(gesture);
        }
        hdr.Children.Add(new TextBlock { Text = LabelOf(id), VerticalAlignment = VerticalAlignment.Center });
        var it = new MenuItem { Header = hdr, Icon = CmdIcon(id, 16), Tag = id };
        ToolTip.SetTip(it, Lang.T(u.Tip));
        if (u.Check) it.ToggleType = MenuItemToggleType.CheckBox;
        it.Click += (_, _) => RunUi(id);
        return it;
    }
    private void SyncChecks(ItemsControl items)
    {
        foreach (var o in items.Items)
        {
            if (o is MenuItem m)
            {
                // Only items tagged with a command id and set as checkboxes are updated. A null
                // from IsCheckedCmd shows as unchecked.
                if (m.Tag is string id && m.ToggleType == MenuItemToggleType.CheckBox) m.IsChecked = IsCheckedCmd(id) == true;
                // Nested submenus are handled by recursion.
                if (m.Items.Count > 0) SyncChecks(m);
            }
        }
    }
    /// <summary>Menu ứng dụng: lệnh tệp, các nhóm con Nhập/Xuất/Phát hành/In ấn/Tiện ích bản vẽ/Đóng và bản vẽ gần đây.</summary>
    private void ShowAppMenu(Control at)
    {
        var m = new ContextMenu();
        Action<ItemsControl, string> add = (into, id) => { if (UiCmds.ContainsKey(id)) into.Items.Add(MenuFor(id)); };
        Func<string, string, MenuItem> sub = (vi, icon) => new MenuItem { Header = Lang.T(vi), Icon = IconOf(icon, 16) };
        foreach (var id in new[] { "NEW", "OPEN", "QSAVE", "SAVEAS" }) add(m, id);
        var imp = sub("Nhập", "open");
        foreach (var id in new[] { "PDFIMPORT", "XATTACH", "IMAGEATTACH", "PDFATTACH" }) add(imp, id);
        m.Items.Add(imp);
        var exp = sub("Xuất", "plot");
        foreach (var id in new[] { "DXFOUT", "INKHUNG", "ETRANSMIT", "WBLOCK" }) add(exp, id);
        m.Items.Add(exp);
        var pub = sub("Phát hành", "plot");
        foreach (var id in new[] { "PUBLISH", "TAPPDF", "SHEETSET" }) add(pub, id);
        m.Items.Add(pub);
        var prn = sub("In ấn", "plot");
        foreach (var id in new[] { "PLOT", "PAGESETUP", "PREVIEW" }) add(prn, id);
        m.Items.Add(prn);
        var util = sub("Tiện ích bản vẽ", "audit");
        foreach (var id in new[] { "DWGPROPS", "UNITS", "AUDIT", "PURGE", "RECOVER_UI", "DRAWINGRECOVERY" }) add(util, id);
        m.Items.Add(util);
        var closeSub = sub("Đóng", "close");
        foreach (var id in new[] { "CLOSE", "CLOSEALL" }) add(closeSub, id);
        m.Items.Add(closeSub);
        m.Items.Add(new Separator());
        var recentSub = new MenuItem { Header = Lang.T("Bản vẽ gần đây"), Icon = IconOf("open", 16) }; FillRecentInto(recentSub);
        m.Items.Add(recentSub);
        m.Items.Add(new Separator());
        foreach (var id in new[] { "DSETTINGS5", "IMPORTACAD", "MENUBAR" }) add(m, id);
        add(m, "ABOUT");
        add(m, "EXIT");
        SyncChecks(m);                              // check đầy đủ ngay khi mở
        // When AppMenuProbe is set, it receives the built menu instead of the menu being opened.
        if (AppMenuProbe != null) { AppMenuProbe(m); return; }
        m.Open(at);
    }

    /// <summary>Chỉ số tab ribbon đang mở.</summary>
    public int RibbonTab => ribbonTab;

    /// <summary>Tên tab ngữ cảnh đang nối cuối ribbon, hoặc null.</summary>
    internal string? ContextTabName => ctxDef?[0][0];
    /// <summary>Số tab ribbon đang hiện.</summary>
    internal int RibbonTabsShown => tabHeads.Count(h => h.IsVisible);
    /// <summary>Đang thu gọn ribbon còn tên tab?</summary>
    internal bool RibbonMini => ribbonMini;
    /// <summary>Đo bề rộng nội dung tab hiện tại có vừa trong thân ribbon không (xác nhận không chồng nhau).</summary>
    internal bool RibbonFits
    {
        get
        {
            if (groupsHost is null || ribbonBody is null) return false;
            // Measuring with infinite space gives the content's natural width, unclipped by the
            // ribbon body.
            groupsHost.Measure(Size.Infinity);
            // A tolerance of 1 allows for sub-pixel rounding between the measured and arranged
            // widths.
            return groupsHost.DesiredSize.Width <= ribbonBody.Bounds.Width + 1;
        }
    }
}
