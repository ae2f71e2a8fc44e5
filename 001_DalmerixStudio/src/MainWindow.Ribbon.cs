/*
 * Builds the ribbon: a 28 px head row holding the workspace button, the tab headers, the Find
 * button and the collapse button, above a 96 px body that shows the selected tab's groups. Headers
 * for every tab are built once and are then shown or hidden through IsVisible. SelectRibbonTab
 * records ribbonTab, restyles the headers, then runs LayoutRibbon for the groups and
 * LayoutRibbonTabs to decide which headers fit, with overflow going into ». Bounds changes on the
 * head or the body post deferred relayouts. The workspace fields wsName and wsAdvanced decide
 * which tabs TabAllowed admits, and TextW, ColumnW and GroupW estimate widths using a cache of
 * measured text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow
{
    // ====================== RIBBON ======================

    Control BuildRibbon()
    {
        LoadCatalog();
        var root = new StackPanel { Background = RibbonBg };

        // Head = 28px: workspace ▾ ở trái; nút thu ribbon và nút Find ở phải; giữa là hàng thẻ.
        var head = new Avalonia.Controls.DockPanel { Background = BarBg,
                                                     Height = 28 };
        // The glyph on this button flips between ▴ and ▾ to show whether the ribbon body is
        // collapsed.
        var mini = new Button { Content = new TextBlock { Text = "▴", FontSize = 12, Foreground = Dim },
                                               Background = Brushes.Transparent,
                                               Padding = new Avalonia.Thickness(8, 0, 8, 0), Focusable = false,
                                               VerticalAlignment = VerticalAlignment.Center,
                                               Name = "ribbon_mini" };
        ToolTip.SetTip(mini, Lang.T("Thu / mở ribbon (bấm đúp tên thẻ cũng được)"));
        mini.Click += (_, _) =>
        {
            SetRibbonMini(!ribbonMini);
            ((TextBlock)mini.Content).Text = ribbonMini ? "▾" : "▴";
        };
        Avalonia.Controls.DockPanel.SetDock(mini, Avalonia.Controls.Dock.Right);
        head.Children.Add(mini);
        var findBtn = BuildFindButton();
        Avalonia.Controls.DockPanel.SetDock(findBtn, Avalonia.Controls.Dock.Right);
        head.Children.Add(findBtn);
        // The button is kept in wsBtn so SetWorkspace can rewrite its label later.
        wsBtn = BuildWorkspaceButton();
        Avalonia.Controls.DockPanel.SetDock(wsBtn, Avalonia.Controls.Dock.Left);
        head.Children.Add(wsBtn);
        tabRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(2, 0, 0, 0) };
        // tabRow is added last and has no dock, so as the DockPanel's last child it fills the
        // space between the left and right docked buttons.
        head.Children.Add(tabRow);
        root.Children.Add(head);

        groupsHost = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(4, 3, 4, 0) };
        // The fixed height with ClipToBounds cuts off groups taller than 96 px instead of letting
        // the ribbon grow.
        ribbonBody = new Border { Child = groupsHost, Height = 96, ClipToBounds = true,
                                  BorderBrush = Line, BorderThickness = new Avalonia.Thickness(0, 1, 0, 1),
                                  Background = RibbonBg };
        root.Children.Add(ribbonBody);

        // Thẻ: theo không gian làm việc — dựng SẴN mọi thẻ; hiện/ẩn bằng IsVisible khi đổi.
        // Thứ tự thẻ: theo UiLayout.TabOrder, các thẻ còn lại nối sau.
        var orderIdx = new List<int>();
        // Names in TabOrder are mapped to indices, skipping unknown names (-1) and duplicates. Any
        // tab left unnamed is then appended in index order. For example, with four tabs and
        // TabOrder [C, A, X, A], the result is [2, 0, 1, 3].
        foreach (var nm in UiLayout.TabOrder)
        {
            int ti = RibbonTabIndex(nm);
            if (ti >= 0 && !orderIdx.Contains(ti)) orderIdx.Add(ti);
        }
        for (int ti = 0; ti < UiLayout.RibbonDef.Length; ti++) if (!orderIdx.Contains(ti)) orderIdx.Add(ti);
        // Each header's Tag holds its RibbonDef index, not its position in tabHeads, and all later
        // lookups read Tag. Headers are built for every tab whatever the current workspace.
        foreach (int t in orderIdx) tabHeads.Add(TabHead(UiLayout.RibbonDef[t][0][0], t, false));
        foreach (var h in tabHeads) tabRow.Children.Add(h);
        tabMore = new Button { Content = "»", Background = Brushes.Transparent, Padding = new Avalonia.Thickness(8, 0, 8, 0),
                               Focusable = false, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(tabMore, Lang.T("Các thẻ ribbon còn lại (cửa sổ hẹp)"));
        tabMore.Click += (_, _) =>
        {   // »: liệt kê các thẻ bị ẩn vì cửa sổ hẹp — chọn để mở
            var m = new ContextMenu();
            foreach (Border h in tabHeads)
            {
                // Only headers hidden for lack of width are listed; headers hidden because the
                // workspace excludes them are skipped.
                if (h.IsVisible || !TabAllowed((int)h.Tag)) continue;
                int ti = (int)h.Tag;
                var mi = new MenuItem { Header = Lang.T(UiLayout.RibbonDef[ti][0][0]) };
                mi.Click += (_, _) => SelectRibbonTab(ti);
                m.Items.Add(mi);
            }
            m.Open(tabMore);
        };
        tabRow.Children.Add(tabMore);
        head.PropertyChanged += (_, e) =>
        {
            // The layout is posted at Background priority so it runs after the current layout
            // pass, once Bounds are final.
            if (e.Property == Avalonia.Controls.Control.BoundsProperty)
                Dispatcher.UIThread.Post(LayoutRibbonTabs, DispatcherPriority.Background);
        };
        ribbonBody.PropertyChanged += (_, e) =>
        {   // vùng nhóm nở/teo theo cửa sổ (Bounds, không SizeChanged)
            // Height-only or sub-pixel width changes are ignored. QueueLayoutRibbon also merges
            // repeated changes into a single pass.
            if (e.Property == Avalonia.Controls.Control.BoundsProperty
                && Math.Abs(((Avalonia.Rect)e.NewValue).Width - ((Avalonia.Rect)e.OldValue).Width) > 1)
                QueueLayoutRibbon();
        };
        ribbonHead = head;
        // Tab 0 is the first RibbonDef entry, which need not be the first header shown.
        SelectRibbonTab(0);
        PlaceTopRow();
        return root;
    }

    Avalonia.Controls.Border TabHead(string name, int t, bool ctx)
    {
        var b = new Avalonia.Controls.Border { Child = new TextBlock { Text = Lang.T(name), FontSize = 12.5,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Foreground = ctx ? CtxFg : Dim },
                        Padding = new Avalonia.Thickness(11, 4, 11, 3), Background = Brushes.Transparent,
                        BorderThickness = new Avalonia.Thickness(0, 0, 0, 2), BorderBrush = Brushes.Transparent,
                        Cursor = new Cursor(StandardCursorType.Hand), Tag = t };
        b.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(b).Properties.IsLeftButtonPressed) return;
            // A double-click toggles collapse, and the first press of that pair has already
            // selected the tab. A single click on a collapsed ribbon also expands it.
            if (e.ClickCount == 2) SetRibbonMini(!ribbonMini);
            else { SelectRibbonTab((int)b.Tag); UxTabClick(); if (ribbonMini) SetRibbonMini(false); }
            e.Handled = true;
        };
        return b;
    }

    public void SelectRibbonTab(int t)
    {
        // Index RibbonDef.Length is valid only while a context tab (ctxDef) exists, and any other
        // out-of-range index falls back to 0. With 6 tabs and ctxDef set, indices 0–6 are accepted
        // and 7 becomes 0.
        int total = UiLayout.RibbonDef.Length + (ctxDef != null ? 1 : 0);
        if (t < 0 || t >= total) t = 0;
        ribbonTab = t;
        var heads = AllTabHeads();
        for (int i = 0; i < heads.Count; i++)
        {
            bool sel = (int)heads[i].Tag == t;
            var lbl = (TextBlock)heads[i].Child;
            heads[i].BorderBrush = sel ? TabSel : Brushes.Transparent;
            // Headers past tabHeads.Count can only be the context header, which returns to CtxFg
            // when it is not selected.
            lbl.Foreground = sel ? Brushes.White : (i >= tabHeads.Count ? CtxFg : Dim);
            lbl.FontWeight = sel ? FontWeight.SemiBold : FontWeight.Normal;
        }
        // This call runs without onlyIfChanged, so a tab switch always rebuilds the groups.
        LayoutRibbon();
        LayoutRibbonTabs();
    }

    // Các thẻ trên hàng thẻ: thường + tab ngữ cảnh (không gồm tabMore). LayoutRibbonTabs duyệt danh sách này.
    List<Avalonia.Controls.Border> AllTabHeads()
    {
        // Returns a new list, with the context header always last; LayoutRibbonTabs relies on that
        // order when it treats index n-1 as the context tab.
        var l = new List<Avalonia.Controls.Border>(tabHeads);
        if (ctxHead != null) l.Add(ctxHead);
        return l;
    }

    void SetRibbonMini(bool on)
    {
        ribbonMini = on;
        // Before BuildRibbon has run, ribbonBody is null, but the flag is still recorded.
        if (ribbonBody != null) ribbonBody.IsVisible = !on;
    }

    /// <summary>
    /// Index RibbonDef.Length maps to ctxDef, which may be null. Any other out-of-range index gives
    /// null, and LayoutRibbon then stops.
    /// </summary>
    string[][] TabDef(int t)
        => t >= 0 && t < UiLayout.RibbonDef.Length ? UiLayout.RibbonDef[t]
         : t == UiLayout.RibbonDef.Length ? ctxDef : null;

    void LayoutRibbonTabs()
    {   // Luôn HIỆN KÈM NHÃN: thẻ thu nhỏ dần (Padding), RỘNG ĐỦ thì dàn hết; tab đang chọn luôn
        // hiện; phần tràn lại dồn vào »  (bấm → mở menu chọn thẻ — để mở lại thẻ bị ẩn)
        if (tabRow?.Parent is not Avalonia.Controls.Control p || p.Bounds.Width < 50) return;
        FitFindButton(p.Bounds.Width);   // ô Find tự teo trước khi đụng vùng thẻ
        // The desired widths of the other visible head children (workspace, Find and collapse
        // buttons) are summed, and 6 px of slack is left.
        double fixedW = 0;
        foreach (Avalonia.Controls.Control ch in ((Panel)p).Children)
            if (ch != tabRow && ch.IsVisible)
            { ch.Measure(Size.Infinity); fixedW += ch.DesiredSize.Width; }
        double avail = p.Bounds.Width - fixedW - 6;
        var heads = AllTabHeads();
        // sel is -1 when ribbonTab has no header among the current ones.
        int n = heads.Count, sel = heads.FindIndex(h => (int)h.Tag == ribbonTab);
        // thẻ của NGÀNH KHÁC với không gian đang chọn: KHÔNG tính chỗ lẫn hiện
        bool[] ok = heads.Select((h, i) => i == sel || TabAllowed((int)h.Tag)).ToArray();
        int okN = ok.Count(x => x);
        var @base = heads.Select(h => TextW(((TextBlock)h.Child).Text, 12.5) + 4).ToList();
        var show = new bool[n];
        // giữ nhãn, chỉ bớt padding: 11 → 8 → 5 px/bên; vừa thì hiện mọi thẻ được phép
        double pad = 5;
        // Widths are tried at padding 11, 8 and then 5 px per side, and the first that fits wins.
        // For example, with label widths of 400, 8 allowed tabs and 500 px available: 400+176 and
        // 400+128 fail, while 400+80=480 fits, so pad becomes 5.
        double padW = 0; for (int i = 0; i < n; i++) if (ok[i]) padW += @base[i];
        bool fits = false;
        foreach (double pd in new[] { 11.0, 8.0, 5.0 })
        {
            if (padW + okN * 2 * pd <= avail)
            {
                pad = pd;
                for (int i = 0; i < n; i++) show[i] = ok[i];
                fits = true;
                break;
            }
        }
        // When nothing fits, pad stays at 5 and 34 px are reserved. The selected and context
        // headers are forced visible, and the rest are added in order until the first one that
        // overflows; later, narrower tabs are not tried.
        if (!fits)
        {   // không vừa: thẻ đang chọn + tab ngữ cảnh trước, rồi các thẻ khác theo thứ tự tới khi hết chỗ
            double w0 = 34;   // chỗ cho » + khe
            foreach (int m in new[] { sel, ctxHead != null ? n - 1 : -1 })
                if (m >= 0 && !show[m]) { show[m] = true; w0 += @base[m] + 2 * pad; }
            for (int i = 0; i < n; i++)
            {
                if (show[i] || !ok[i]) continue;
                if (w0 + @base[i] + 2 * pad > avail) break;
                show[i] = true; w0 += @base[i] + 2 * pad;
            }
        }
        for (int i = 0; i < n; i++)
        {
            heads[i].Padding = new Avalonia.Thickness(pad, 4, pad, 3);
            heads[i].IsVisible = show[i];
        }
        // » appears only when some allowed header is hidden, so it never shows on the path where
        // everything fits.
        tabMore.IsVisible = Enumerable.Range(0, n).Any(i => ok[i] && !show[i]);
    }

    // ====================== KHÔNG GIAN LÀM VIỆC ======================

    public string WorkspaceName => wsName;
    public bool WorkspaceAdvanced => wsAdvanced;

    // thẻ có thuộc không gian làm việc đang chọn không (tab ngữ cảnh luôn được)
    bool TabAllowed(int t)
        => t < 0 || t >= UiLayout.RibbonDef.Length
           || UiLayout.TabInWorkspace(UiLayout.RibbonDef[t][0][0], wsName, wsAdvanced);

    public void SetWorkspace(string name, bool? advanced)
    {
        // An unknown or null name leaves wsName as it is, and a null advanced keeps the current
        // flag.
        if (name != null && UiLayout.Workspaces.Any(x => x[0] == name)) wsName = name;
        if (advanced.HasValue) wsAdvanced = advanced.Value;
        // Children[1] is the label TextBlock that BuildWorkspaceButton adds after the icon.
        if (wsBtn != null) ((TextBlock)((StackPanel)wsBtn.Content).Children[1]).Text = Lang.T(wsName) + " ▾";
        // Before BuildRibbon there are no headers to lay out.
        if (tabRow == null) return;
        // thẻ đang hiện bị ẩn → về thẻ đầu
        if (ribbonTab < UiLayout.RibbonDef.Length && !TabAllowed(ribbonTab)) SelectRibbonTab(0);
        else LayoutRibbonTabs();
    }

    /// <summary>
    /// Builds the workspace button, whose label shows the current wsName followed by ▾; a click
    /// opens ShowWorkspaceMenu.
    /// </summary>
    Button BuildWorkspaceButton()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal,
                                       VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(IconOf("bm_all", 14, ThemeAva.Sk(new SkiaSharp.SKColor(0xE3, 0xA4, 0x43))));
        content.Children.Add(new TextBlock { Text = Lang.T(wsName) + " ▾", FontSize = 12, FontWeight = FontWeight.SemiBold,
                                     Foreground = Tok.AccentBrush, Margin = new Avalonia.Thickness(5, 0, 0, 0),
                                     VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = content, Background = Tok.AccentSoft,
                             Padding = new Avalonia.Thickness(8, 1, 8, 1), Margin = new Avalonia.Thickness(4, 2, 4, 2),
                             CornerRadius = new Avalonia.CornerRadius(4), Focusable = false,
                             VerticalAlignment = VerticalAlignment.Center, MinHeight = 0,
                             Name = "workspace" };
        ToolTip.SetTip(b, Lang.T("Không gian làm việc: chọn bộ môn để ribbon chỉ hiện các thẻ cần cho việc đó (như Workspace của AutoCAD). Lệnh của thẻ ẩn vẫn gõ được."));
        b.Click += (_, _) => ShowWorkspaceMenu(b);
        return b;
    }

    void ShowWorkspaceMenu(Control at)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Lang.T("Không gian làm việc"), IsEnabled = false,
                                      FontWeight = FontWeight.SemiBold });
        foreach (var w in UiLayout.Workspaces)
        {
            string nm = w[0];
            // "Vẽ 2D" gets a fixed description, while every other workspace lists its entries
            // after the name as translated tab names.
            string desc = nm == "Vẽ 2D" ? Lang.T("chỉ thẻ chung (vẽ, chú thích, xem…)")
                        : string.Join(", ", w.Skip(1).Select(Lang.T));
            var mi = new MenuItem { Header = Lang.T(nm), ToggleType = MenuItemToggleType.Radio,
                                    IsChecked = nm == wsName, Tag = "ws:" + nm };
            ToolTip.SetTip(mi, Lang.T("Thẻ bộ môn: ") + desc);
            mi.Click += (_, _) => SetWorkspaceUi(nm);
            menu.Items.Add(mi);
        }
        menu.Items.Add(new Separator());
        var link = new MenuItem { Header = Lang.T("Đổi khung bộ môn theo không gian (Kiến trúc / Kết cấu / Điện nước)"),
                                  ToggleType = MenuItemToggleType.CheckBox,
                                  IsChecked = DisciplineLink, Tag = "ws:link" };
        ToolTip.SetTip(link, Lang.T("Chọn không gian Kết cấu → khung Mô hình xem Kết cấu, và ngược lại (Ctrl+Shift+0 / 1 / 2 / 3 = Tất cả / Kiến trúc / Kết cấu / Điện nước)"));
        link.Click += (_, _) => DisciplineLink = !DisciplineLink;
        menu.Items.Add(link);
        var adv = new MenuItem { Header = Lang.T("Hiện thẻ nâng cao (Công cụ Express, LISP Việt, Tham số, Tệp & trợ giúp)"),
                                 ToggleType = MenuItemToggleType.CheckBox,
                                 IsChecked = wsAdvanced, Tag = "ws:adv" };
        // Passing null keeps the workspace name and flips only the advanced flag.
        adv.Click += (_, _) => SetWorkspace(null, !wsAdvanced);
        menu.Items.Add(adv);
        var mbar = new MenuItem { Header = Lang.T("Hiện thanh menu (MENUBAR)"),
                                  ToggleType = MenuItemToggleType.CheckBox,
                                  IsChecked = menuBarOn, Tag = "ws:menubar" };
        mbar.Click += (_, _) => SetMenuBar(!menuBarOn);
        menu.Items.Add(mbar);
        // When WorkspaceMenuProbe is set, it receives the built menu instead of having it opened.
        if (WorkspaceMenuProbe != null) WorkspaceMenuProbe(menu);
        else menu.Open(at);
    }

    double TextW(string s, double fs)
    {
        // The key combines an invariant-culture font size with the text, such as "12.5|Home", so
        // it does not depend on the decimal separator. A null string is measured as empty.
        var key = fs.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + s;
        if (textW.TryGetValue(key, out double w)) return w;
        var tb = new TextBlock { Text = s ?? "", FontSize = fs };
        tb.Measure(Size.Infinity);
        w = tb.DesiredSize.Width;
        textW[key] = w;
        return w;
    }
    /// <summary>
    /// Text width is capped at LargeMaxText, 12 px is added, and the result is at least 50. For
    /// example, a 30 px label gives 42, which rises to 50.
    /// </summary>
    double LargeW(string label) { double tw = TextW(label, 11.5); return Math.Max(50, Math.Min(LargeMaxText, tw) + 12); }
    static IEnumerable<string> ColumnIds(string c) => UiLayout.ColumnIds(c);
    double ColumnW(string c, bool compact) {
        // Column codes are read by prefix: layer column, "@props", "L:" for one large button (0 if
        // the command is unknown), "M:" for a menu button labelled with the text before the next
        // colon (empty if there is none), and otherwise a list of command ids.
        if (UiLayout.IsLayerCol(c)) return (UiLayout.LayerRows(c)).Length != 0 ? 184 : 198;
        if (c == "@props") return 158;
        if (c.StartsWith("L:")) { string id = c.Substring(2);
            return UiCmds.ContainsKey(id) ? LargeW(LabelOf(id)) + 2 : 0; }
        if (c.StartsWith("M:")) { int cco = c.IndexOf(':', 2); return LargeW(Lang.T(cco > 2 ? c.Substring(2, cco - 2) : "") + " ▾") + 2; }
        bool icon = c.StartsWith("I:") || compact;
        var present = ColumnIds(c).Where(UiCmds.ContainsKey).ToList();
        // A column with no known command returns 0.
        if (present.Count == 0) return 0;   // cột không có lệnh → bỏ hẳn
        // Icon-only columns, marked by the "I:" prefix or compact mode, are a fixed 28 px.
        // Otherwise the width is 21 plus the widest label at size 12 plus 14.
        if (icon) return 28;
        return 21 + present.Max(id => TextW(LabelOf(id), 12)) + 14;   // rộng vừa nhãn dài nhất
    }
    // kiểu AutoCAD: độ rộng = ĐÚNG tổng cột + khung nhóm (không nhồi), tối thiểu = tên nhóm
    double GroupW(string[] def, int state) {
        // state 2 collapses the group into a single ▾ button and state 1 makes every column
        // compact. The width is never below the group name's width, and 4 px is added.
        double nameW = TextW(Lang.T(def[0]), 11) + 10;
        if (state == 2) return Math.Max(nameW, LargeW(Lang.T(def[0]) + " ▾")) + 4;                  // nhóm gập: chỉ một nút ▾
        double s = 0;
        for (int k = 1; k < def.Length; k++) s += ColumnW(def[k], state == 1);
        return Math.Max(s, nameW) + 4;
    }

    void QueueLayoutRibbon() {
        // The flag merges bursts of Bounds changes into one posted layout. It is cleared before
        // the layout runs, so a change during that layout queues another.
        if (ribbonLayoutQueued) return;
        ribbonLayoutQueued = true;
        Dispatcher.UIThread.Post(() => { ribbonLayoutQueued = false; LayoutRibbon(true); }, DispatcherPriority.Background);
    }
    void LayoutRibbon() { LayoutRibbon(false); }
    void LayoutRibbon(bool onlyIfChanged) {
        if (groupsHost == null) return;
        // Bố cục ribbon chỉ đổi khi tab/vùng trống đổi — onlyIfChanged: gọi lại y nguyên thì bỏ qua.
        var tab = TabDef(ribbonTab);
        if (tab == null) return;
        // When the body is not yet wider than 20 px, the available width is treated as unlimited.
        double avail = (ribbonBody != null && ribbonBody.Bounds.Width > 20) ? ribbonBody.Bounds.Width - 12 : double.PositiveInfinity;
        // Skips only when the same tab array (compared by reference) meets an available width
        // within 0.5 px of the last run.
        if (onlyIfChanged && tab == lastLayoutTab && Math.Abs(avail - lastLayoutAvail) < 0.5) return;
        LayoutRibbon0(tab, avail);
        // RibbonLayouts counts the layouts that actually ran.
        lastLayoutTab = tab; lastLayoutAvail = avail; RibbonLayouts++;
    }
}
