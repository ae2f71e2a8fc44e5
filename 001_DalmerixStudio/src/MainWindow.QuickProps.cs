using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

// Thuộc tính nhanh (thẻ nổi khi chọn), bảng bên, toạ độ con trỏ.
public sealed partial class MainWindow : Window
{
    bool qpMode = true;
    double qpFixedX = double.NaN, qpFixedY;

    /// <summary>QPMODE: thẻ Thuộc tính nhanh hiện khi chọn đối tượng.</summary>
    bool QpMode => qpMode;

    void SetQpMode(bool on)
    {
        qpMode = on;
        if (qpButton != null) qpButton.IsChecked = on;
        if (on) QpRefresh(false, false); else QpHide();
    }

    void InitQuickProps()
    {
        View.CursorWorld += (x, y) => { lastX = x; lastY = y; statusCoord.Text = Coord(x, y); };
    }

    Control BuildQpButton()
    {
        qpButton = Aid("qp", "Thuộc tính nhanh", "thẻ thuộc tính nổi khi chọn đối tượng", "st_qp", () => QpMode, SetQpMode);
        return qpButton;
    }

    void QpHide()
    {
        qpForce = false;
        if (qpCard != null) qpCard.IsVisible = false;
    }

    /// <summary>Đặt thẻ cố định tại lề (x, y) của khung vẽ.</summary>
    void QpSetFixed(double x, double y) { qpFixedX = x; qpFixedY = y; }

    /// <summary>Dựng lại thẻ theo vùng chọn. force = hiện cả khi chế độ tắt (@QP); near = về cạnh đối tượng.</summary>
    void QpRefresh(bool force, bool near)
    {
        if (qpCard == null) return;
        if (near) qpFixedX = double.NaN;
        var sel = Ed?.Selection.ToList();
        if (sel == null || sel.Count == 0 || QpLoc == 0 || !(qpMode || force || qpForce)) { QpHide(); return; }
        qpForce |= force;
        qpTitle.Text = sel.Count == 1 ? sel[0].ObjectName : Lang.T("Đã chọn ") + sel.Count;
        qpBody.Children.Clear();
        void Row(string k, string v)
        {
            var r = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var l = new TextBlock { Text = Lang.T(k), Width = 110, Foreground = Dim };
            DockPanel.SetDock(l, Dock.Left);
            r.Children.Add(l);
            r.Children.Add(new TextBlock { Text = v, TextTrimming = TextTrimming.CharacterEllipsis });
            qpBody.Children.Add(r);
        }
        string One(Func<ACadSharp.Entities.Entity, string> f)
        {
            var vs = sel.Select(f).Distinct().ToList();
            return vs.Count == 1 ? vs[0] : "*" + Lang.T("khác nhau") + "*";
        }
        if (sel.Count > 1) Row("Loại", One(e => e.ObjectName));
        Row("Lớp", One(e => e.Layer?.Name ?? "0"));
        Row("Màu", One(e => e.Color.ToString()));
        Row("Kiểu đường", One(e => e.LineType?.Name ?? "ByLayer"));
        double w = canvasHost.Bounds.Width, h = canvasHost.Bounds.Height;
        double x = qpFixedX, y = qpFixedY;
        if (double.IsNaN(x))
        {
            // QpLoc: 1 trên, 2 dưới, 3 trái, 4 phải (góc dưới phải khu vẽ)
            x = QpLoc == 3 ? 12 : Math.Max(0, w - 302);
            y = QpLoc == 1 ? 12 : Math.Max(0, h - 200);
        }
        qpCard.Margin = new Thickness(x, y, 0, 0);
        qpCard.IsVisible = true;
    }

    /// <summary>Mở bảng bên ở thẻ tab (0 Thuộc tính, 1 Khối, 2 Bộ bản vẽ, 3 Dự án, 4 Trợ lý AI).</summary>
    void ShowSide(int tab)
    {
        if (propsPanel == null) return;
        propsPanel.IsVisible = true;
        SideTab = tab;
        if (tab == 0) RefreshProps();
        else if (tab == 1) blockPal.Refresh();
        else if (tab == 2) sheetPanel.Refresh();
        else if (tab == BrowserTab) browser.Refresh();
    }

    /// <summary>Bản vẽ đổi: bảng Dự án dựng lại sau 300 ms yên (khi đang mở).</summary>
    void BrowserDirty()
    {
        if (browser == null) return;
        if (browserTimer == null)
        {
            browserTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            browserTimer.Tick += (_, _) => { browserTimer.Stop(); if (SideVisible && SideTab == BrowserTab) browser.Refresh(); };
        }
        browserTimer.Stop();
        browserTimer.Start();
    }

    /// <summary>Nhãn ô nhập (cột trái của hàng thông số).</summary>
    static TextBlock FieldLabel(string label)
        => new() { Text = Lang.T(label), Foreground = MbFg, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>HELPCMDS: danh sách mọi lệnh của danh mục (mã — tên, tên gõ).</summary>
    void ShowCommandList()
    {
        LoadCatalog();
        AvaUi.Report(Lang.T("Danh sách lệnh"), string.Join("\n", Catalog.Select(c => c.Code + " — " + Lang.T(c.Name)
            + (string.IsNullOrEmpty(c.Typed) ? "" : "  (" + c.Typed + ")"))));
    }

    /// <summary>Toạ độ con trỏ cho dòng trạng thái.</summary>
    static string Coord(double x, double y)
        => double.IsNaN(x) || double.IsNaN(y) ? "" : x.ToString("0.##", UCI) + ", " + y.ToString("0.##", UCI);

    /// <summary>Ctrl (Windows, Linux) hay ⌘ (macOS).</summary>
    static bool CtrlOrCmd(KeyModifiers m)
        => (m & (OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control)) != 0;

    /// <summary>Thôi trượt khung 2D đang kéo dở.</summary>
    void EndPan() => View.EndPan();

    void CloseAllTabs()
    {
        foreach (var t in Tabs.ToList()) if (!CloseTab(t)) return;
    }
}
