using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp;
using ACadSharp.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Quản lý thiết lập trang (Layout's Page Setup Manager) — xem thiết lập của các Layout trong
/// bản vẽ (khổ giấy / thiết bị / bảng kiểu in) và đặt/sửa bằng đúng hộp thoại in (Page Setup).
/// </summary>
public sealed class PageSetupManager : AvaDialog
{
    private readonly CadDocument doc;
    /// <summary>
    /// Returns true only when the layout was changed; Fill redraws the list only in that case.
    /// </summary>
    private readonly Func<Layout, bool> modify;          // mở Page Setup trên layout đó; true = đã sửa
    private readonly Action<Layout>? setCurrent;         // đặt làm hiện hành (rồi đóng hộp thoại)
    private readonly ListBox list;
    private readonly TextBlock detail;
    private readonly TextBlock current;
    private readonly Layout? cur;
    /// <summary>
    /// Set while Fill swaps ItemsSource and SelectedIndex, so the SelectionChanged events this
    /// raises do not run ShowDetail on a half-filled list.
    /// </summary>
    private bool filling;

    private static string L(string vi, string en) => Lang.En ? en : vi;

    // `cur` = Layout đang hiện hành (tô và chọn); `modify` mở Page Setup trên layout đó;
    // `setCurrent` đặt làm hiện hành rồi đóng hộp thoại.
    public PageSetupManager(CadDocument doc, Layout? cur, Func<Layout, bool> modify, Action<Layout>? setCurrent)
    {
        Title = L("Quản lý thiết lập trang", "Page Setup Manager");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        list = new ListBox { Width = 340, Height = 200 };
        list.Name = "list"; detail = new TextBlock { Width = 340, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 4, 0, 0) };
        detail.Name = "detail"; current = new TextBlock { Margin = new(0, 0, 0, 6) };
        current.Name = "curtext"; // headless test: chữ "Bố cục hiện hành" (để kiểm tra hiện hành có bị lật không)

        DlgUi.Compact(list);
        this.doc = doc; this.cur = cur; this.modify = modify; this.setCurrent = setCurrent;
        current.Text = L("Bố cục hiện hành: ", "Current layout: ") + (cur is not null ? cur.Name : "Model");
        // trái: lưới Layout (bên trên) + chi tiết; phải: 2 nút
        var left = new StackPanel { Margin = new(14, 12, 8, 0) };
        left.Children.Add(current);
        left.Children.Add(new TextBlock { Text = L("Thiết lập trang", "Page setups"), FontWeight = FontWeight.SemiBold, Margin = new(0, 0, 0, 3) });
        left.Children.Add(list);
        left.Children.Add(new TextBlock { Text = L("Chi tiết thiết lập trang đã chọn", "Selected page setup details"), FontWeight = FontWeight.SemiBold, Margin = new(0, 10, 0, 0) });
        left.Children.Add(detail);
        var right = new StackPanel { Margin = new(0, 48, 14, 0), Width = 140 };
        System.Func<string, string, Button> btn = (t, name) => {
            var b = new Button { Content = t, Margin = new(0, 0, 0, 6), Padding = new(6, 4, 6, 4), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            b.Name = name;  // headless test: nhắm Đặt hiện hành/Sửa…
            right.Children.Add(b);
            return b;
        };
        // Sửa (hoặc đúp dòng) mở Page Setup cho Layout đó
        var curBtn = btn(L("Đặt hiện hành", "Set Current"), "current");
        var mod = btn(L("Sửa…", "Modify..."), "modify");
        // Does nothing when no row is selected. A null setCurrent still closes the dialog without
        // changing the current layout.
        curBtn.Click += (_, _) => { if (Sel is { } lay) { setCurrent?.Invoke(lay); Close(); } };
        mod.Click += (_, _) => Modify();
        // double-click a layout row to open Modify (the quickest Page Setup trip)
        list.DoubleTapped += (_, _) => Modify();
        // Skipped while filling. Fill calls ShowDetail itself once the new selection is in place.
        list.SelectionChanged += (_, _) => { if (!filling) ShowDetail(); };

        var close = DlgUi.Btn(L("Đóng", "Close"), cancel: true);
        close.Name = "cancel";              // headless test: nhắm nút Đóng
        close.Width = 90;
        close.Click += (_, _) => Close();

        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(left);
        body.Children.Add(right);
        var bar = DlgUi.Bar(close);
        bar.Margin = DlgUi.BarPad;
        var root = new StackPanel();
        root.Children.Add(body);
        root.Children.Add(bar);
        Content = root;

        Fill(cur);

        // scroll the selected layout into view once the window has opened and the list items exist
        Opened += (_, _) => { if (list.SelectedItem is not null) list.ScrollIntoView(list.SelectedItem); };
    }

    // liệt kê Layout (bỏ Model) theo TabOrder
    private List<Layout> Layouts() => doc.Layouts
        .Where(l => !l.Name.Equals("Model", StringComparison.OrdinalIgnoreCase))
        .OrderBy(l => l.TabOrder).ToList();

    /// <summary>
    /// Rebuilds Layouts() on each call, so the list index maps onto the same Model-free,
    /// TabOrder-sorted order that Fill used. A stale index past the end yields null rather than
    /// throwing.
    /// </summary>
    private Layout? Sel => list.SelectedIndex is var i and >= 0 && i < Layouts().Count ? Layouts()[i] : null;

    // headless test surface
    public int TestCount => Layouts().Count;
    /// <summary>
    /// Calls ShowDetail directly as well as setting the index, so the detail updates even if
    /// SelectionChanged does not fire.
    /// </summary>
    public void TestSelect(int i) { list.SelectedIndex = i; ShowDetail(); }
    public string? TestSelected => Sel?.Name;
    public string TestDetail => detail.Text ?? "";
    public void TestModify() => Modify();

    private void Fill(Layout? select)
    {
        // Rows are strings, not Layout objects, so the selection is tracked only by position in
        // this list.
        var ls = Layouts();
        filling = true;
        try
        {
            // The current layout is matched by reference, not by name, so only the instance passed
            // in gets the "(current)" tag.
            list.ItemsSource = ls.Select(l => "*" + l.Name + "*" + (ReferenceEquals(l, cur) ? L("  (hiện hành)", "  (current)") : "")).ToList();
            var idx = select is not null ? ls.IndexOf(select) : -1;
            // Falls back to the first row when the requested layout is absent or null. -1 is used
            // only for an empty list.
            list.SelectedIndex = idx >= 0 ? idx : (ls.Count > 0 ? 0 : -1);
        }
        finally { filling = false; }
        // With no layouts, Sel is null and ShowDetail returns early, so this message stays on
        // screen.
        if (ls.Count == 0)
            detail.Text = L("Bản vẽ chưa có Layout (LAYOUT N / DTR → Layout).", "The drawing has no Layout (LAYOUT N).");
        ShowDetail();
    }

    private void ShowDetail()
    {
        var l = Sel;
        if (l is null) return;
        var ss = string.IsNullOrWhiteSpace(l.StyleSheet) ? "-" : l.StyleSheet;
        // An empty device name is shown as "DWG To PDF.pc3". Sizes use up to two decimals, e.g.
        // 420 x 297 mm or 215.9 x 279.4 mm.
        detail.Text = L("Tên thiết bị:  ", "Device name:  ") + (string.IsNullOrWhiteSpace(l.SystemPrinterName) ? "DWG To PDF.pc3" : l.SystemPrinterName)
            + "\n" + L("Khổ giấy:  ", "Plot size:  ") + Lang.T(LayoutOps.PaperLabel(l)) + $"  ({l.PaperWidth:0.##} x {l.PaperHeight:0.##} mm)"
            + "\n" + L("Bảng kiểu in:  ", "Plot style table:  ") + ss
            + "\n" + L("Vị trí:  ", "Where:  ") + L("Không gian giấy của ", "Paper space of ") + l.Name;
    }

    private void Modify()
    {
        // The layout is captured before the call, because Fill rebuilds the rows and would
        // otherwise reselect by index.
        if (Sel is not { } l || modify is null) return;
        // modify() ghi Layout (trong bộ nhớ) — nếu đã sửa thì hiện lại lưới với cài đặt trang mới
        if (modify(l)) Fill(l);
    }
}
