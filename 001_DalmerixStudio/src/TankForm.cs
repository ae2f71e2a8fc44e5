using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại "Chi tiết bể phốt / bể nước ngầm": số người, tiêu chuẩn, số ngày, dung tích tối thiểu,
/// ngăn, tường và kích thước lòng bể; dung tích và chiều dài ngăn tự tính theo số người.
/// </summary>
public sealed class TankForm : AvaDialog, IDisposable
{
    public TankP P;
    readonly int kind;
    readonly Dictionary<string, TextBox> box = new();
    readonly ComboBox cCham, cLayout, cWall;
    readonly TextBlock lblInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public TankForm(double scale, int kind)
    {
        this.kind = kind;
        Title = Lang.T(kind == 0 ? "Chi tiết bể phốt" : "Chi tiết bể nước ngầm");
        StairForm.FitSize(this, 560, 620, 460, 420);
        var t = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*"), Margin = new Thickness(14, 12, 14, 0) };
        TextBox T(string k, string label) { var b = DlgUi.Box("", double.NaN); b.Name = k; box[k] = b; StairForm.AddRow(t, label, b); return b; }

        StairForm.AddHead(t, "Dung tích");
        T("People", "Số người dùng");
        T("Q", kind == 0 ? "Lưu lượng nước thải (l/ng.ngđ)" : "Tiêu chuẩn dùng nước (l/ng.ngđ)");
        T("Days", kind == 0 ? "Thời gian lưu nước (ngày)" : "Số ngày dự trữ");
        T("Vmin", "Dung tích tối thiểu (m³)");
        StairForm.AddHead(t, "Bể");
        cCham = StairForm.Combo(new[] { "2 ngăn", "3 ngăn" }); cCham.Name = "Cham";
        cLayout = StairForm.Combo(TankP.Layouts); cLayout.Name = "Layout";
        cWall = StairForm.Combo(TankP.Walls); cWall.Name = "WallMat";
        if (kind == 0) { StairForm.AddRow(t, "Số ngăn", cCham); StairForm.AddRow(t, "Bố trí ngăn", cLayout); }
        StairForm.AddRow(t, "Tường bể", cWall);
        T("B", "Rộng lòng bể (mm)"); T("Hn", "Chiều sâu nước (mm)"); T("Tw", "Tường dày (mm)"); T("Zc", "Cao độ nắp (mm)");
        T("Scale", "Tỉ lệ chi tiết 1:");
        StairForm.AddSpan(t, lblInfo);

        var ok = DlgUi.Btn("Đồng ý — chọn điểm đặt", true); ok.Name = "ok"; ok.MinWidth = 190;
        ok.Background = StairForm.Brown; ok.Foreground = Brushes.White;
        var cancel = DlgUi.Btn("Hủy", false, true); cancel.Name = "cancel"; cancel.MinWidth = 90;
        var bot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 8, 14, 12) };
        bot.Children.Add(ok); bot.Children.Add(cancel);
        var root = new DockPanel();
        DockPanel.SetDock(bot, Dock.Bottom); root.Children.Add(bot);
        root.Children.Add(new ScrollViewer { Content = t });
        Content = root;

        Preset(TankP.Defaults(kind));
        foreach (var b in box.Values) b.TextChanging += (_, _) => Info();
        ok.Click += (_, _) => { P = Read(); DialogResult = true; };
        cancel.Click += (_, _) => Close();
    }

    public void Dispose() { }

    /// <summary>Đổ thông số <paramref name="p"/> vào các ô.</summary>
    public void Preset(TankP p)
    {
        foreach (var (k, v) in new (string, double)[] { ("People", p.People), ("Q", p.Q), ("Days", p.Days), ("Vmin", p.Vmin), ("B", p.B), ("Hn", p.Hn), ("Tw", p.Tw), ("Zc", p.Zc), ("Scale", p.Scale > 0 ? p.Scale : 50) })
            box[k].Text = StairForm.F(v);
        StairForm.SetIdx(cCham, p.Cham == 2 ? 0 : 1); StairForm.SetIdx(cLayout, p.Layout); StairForm.SetIdx(cWall, p.WallMat);
        Info();
    }

    /// <summary>Thông số trên các ô, đã chỉnh về giới hạn dùng được; dung tích tự tính theo số người.</summary>
    TankP Read(List<string> warn = null)
    {
        var d = TankP.Defaults(kind);
        double N(string k, double def) => StairForm.Num(box[k], def);
        var q = new TankP { Kind = kind, People = (int)N("People", d.People), Q = N("Q", d.Q), Days = N("Days", d.Days), Vmin = N("Vmin", d.Vmin),
            Cham = kind == 0 ? (cCham.SelectedIndex == 0 ? 2 : 3) : 1, Layout = Math.Max(0, cLayout.SelectedIndex), WallMat = Math.Max(0, cWall.SelectedIndex),
            B = N("B", d.B), Hn = N("Hn", d.Hn), Tw = N("Tw", d.Tw), Zc = N("Zc", d.Zc), Scale = N("Scale", 50), Auto = true };
        return q.Checked(warn ?? new List<string>());
    }

    void Info()
    {
        var warn = new List<string>();
        var q = Read(warn);
        lblInfo.Text = Lang.T("Dung tích") + " " + StairForm.F(q.Volume) + " m³ — " + Lang.T("dài lòng") + " " + StairForm.F(q.L) + " mm"
            + (warn.Count > 0 ? " (" + string.Join("; ", warn) + ")" : "");
    }
}
