/*
 * A modal dialog that edits a sheet-layout options object in place. It loads paper size,
 * sheet-number prefix and start, drawer and checker names, the Layout-or-Model target and the
 * page-type switches from the given Opt. On confirm it writes the cleaned values back into that
 * same object. Controls sit in a two-column grid built by a local row helper, labels on the left.
 * The caller checks Ok or the dialog result to learn whether the Opt changed, and cancel closes
 * without touching it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Dàn trang hồ sơ: khổ giấy, tiền tố và số bắt đầu của số hiệu,
/// người vẽ/kiểm tra, Layout hay Model, từng loại trang, dàn kín,
/// khung tên đứng, bìa + ký hiệu.</summary>
public sealed class SheetForm : AvaDialog
{
    /// <summary>
    /// Set to true only by the confirm button, together with DialogResult.
    /// </summary>
    public bool Ok;
    /// <summary>
    /// The caller's options instance itself; confirming assigns straight into it, so the caller
    /// sees the new values without any copy back.
    /// </summary>
    private readonly TorvoLia.SheetCmds.Opt o;
    private readonly ComboBox cbP;
    private readonly TextBox tbPre, tbStart, tbVe, tbKt;
    private readonly RadioButton rL, rM;
    /// <summary>
    /// Invariant culture keeps the start number formatted and parsed the same way whatever the
    /// system locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    private static TextBlock Wrap(string s)
        => new() { Text = Lang.T(s), TextWrapping = TextWrapping.Wrap };

    public SheetForm(TorvoLia.SheetCmds.Opt opt)
    {
        o = opt;
        // Dn is checked before Arch, so a water/electrical set gets that title even when Arch is
        // also set; otherwise the structural title is used.
        Title = Lang.T(o.Dn ? "Dàn trang hồ sơ điện nước" : o.Arch ? "Dàn trang hồ sơ kiến trúc" : "Dàn trang hồ sơ kết cấu");
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        cbP = new ComboBox { Width = 140 };
        tbPre = DlgUi.Box("", 140);
        tbStart = DlgUi.Box("", 80);
        tbVe = DlgUi.Box("", 240);
        tbKt = DlgUi.Box("", 240);
        // The shared group name makes the Layout and Model buttons mutually exclusive.
        rL = new RadioButton { GroupName = "dtr_where" };
        rM = new RadioButton { GroupName = "dtr_where" };
        // These names let tests locate each control.
        cbP.Name = "paper"; tbPre.Name = "prefix"; tbStart.Name = "start"; tbVe.Name = "ve"; tbKt.Name = "kt";
        rL.Name = "layout"; rM.Name = "model";
        // Labels are listed in Paper.Choices order, so a selected index maps straight back to a
        // choice key on confirm.
        cbP.ItemsSource = new List<string>(TorvoLia.Paper.Choices.Select(k => Lang.X(TorvoLia.Paper.Of(k).Label)));
        // An unknown stored paper gives IndexOf -1, which Math.Max turns into the first entry.
        cbP.SelectedIndex = Math.Max(0, Array.IndexOf(TorvoLia.Paper.Choices, TorvoLia.Paper.Of(o.Paper).Name));
        tbPre.Text = o.Prefix ?? "";
        tbStart.Text = o.Start.ToString(IC);
        tbVe.Text = o.Ve ?? "";
        tbKt.Text = o.Kt ?? "";
        rL.Content = Wrap("Layout (mỗi tờ một trang, khung nhìn đúng tỉ lệ)");
        rM.Content = Wrap("Model (như bộ shop HHS-23: các tờ ghép ngay trong Model)");
        rL.IsChecked = !o.Model;
        rM.IsChecked = o.Model;

        var g = new Grid { Margin = new Thickness(12, 12, 12, 0), ColumnDefinitions = new ColumnDefinitions("150,*") };
        int r = 0;
        // Each call appends an auto-height row, puts a non-empty label in column 0 and the control
        // in column 1, then advances r, so call order sets the vertical order.
        void row(string l, Control c)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            if (!string.IsNullOrEmpty(l))
            {
                var t = new TextBlock { Text = Lang.T(l), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 8, 3) };
                Grid.SetRow(t, r); g.Children.Add(t);
            }
            // Toggle controls such as the checkboxes get a slightly negative vertical margin so
            // the list sits tighter than the text fields.
            c.Margin = c is ToggleButton ? new Thickness(0, -2, 0, -2) : c is StackPanel ? new Thickness(0, 2, 0, 2) : new Thickness(0, 3, 0, 3);
            c.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetRow(c, r); Grid.SetColumn(c, 1); g.Children.Add(c);
            r++;
        }
        row("Khổ giấy", cbP);
        row("Tiền tố số hiệu", tbPre);
        row("Số bắt đầu", tbStart);
        row("Người vẽ", tbVe);
        row("Kiểm tra", tbKt);
        var dest = new StackPanel();
        dest.Children.Add(rL); dest.Children.Add(rM);
        row("Dàn trên", dest);

        // Passing an empty label leaves column 0 blank, so each checkbox lines up under the
        // fields.
        CheckBox chk(string l, bool v, string nm)
        {
            var c = new CheckBox { Content = Wrap(l), IsChecked = v };
            c.Name = nm;
            row("", c);
            return c;
        }
        var cPl = chk(o.Arch ? "Mặt bằng các tầng (MBTD / vùng tầng, tên MẶT BẰNG…)" : "Mặt bằng các tầng (vùng khai trong TANG)", o.Plans, "plans");
        var cDe = chk(o.Arch ? "Mặt cắt, mặt đứng, chi tiết (WC, thang, chi tiết trích…)" : "Chi tiết cấu kiện (mỗi hình một khung nhìn)", o.Details, "details");
        var cTa = chk(o.Arch ? "Bảng thống kê (cửa, diện tích, hoàn thiện…)" : "Bảng thống kê cốt thép", o.Tables, "tables");
        var cIx = chk("Trang danh mục bản vẽ", o.Index, "index");
        var cRe = chk("Thay các trang do lần dàn trước tạo", o.Replace, "replace");
        var cDn = chk("Xếp kín tối đa (hình nhỏ lấp chỗ trống các tờ trước)", o.Dense, "dense");
        var cSt = chk("Khung tên dải đứng bên phải (chuẩn HSKT; thông tin: lệnh TTHS)", o.Strip, "strip");
        var cCo = chk("Tờ bìa hạng mục + tờ ký hiệu và ghi chú chung", o.Cover, "cover");

        var note = new TextBlock { Text = Lang.T(o.Arch ? "Hình tìm theo mặt bằng MBTD / vùng tầng, mặt cắt / mặt đứng / chi tiết do Dalmerix vẽ và tên hình (MẶT BẰNG…, MẶT CẮT…, CHI TIẾT…); giữ tỉ lệ vẽ, hình lớn hơn khổ giấy thu tỉ lệ (báo ở dòng lệnh). Dàn trên Model: hình được chép vào khung tờ (bản gốc giữ nguyên, sửa xong DTRKT lại). In cả bộ: lệnh INBO." : "Hình giữ tỉ lệ vẽ (chi tiết 1:25, mặt bằng 1:100…); hình lớn hơn khổ giấy sẽ thu tỉ lệ và được báo ở dòng lệnh. Dàn trên Model: hình được chép vào khung tờ (bản gốc giữ nguyên, sửa xong DTR lại). In cả bộ: lệnh INBO (Layout hoặc Model)."), Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Name = "note" };
        row("", note);
        // Set after row because row overwrites the margin with its default.
        note.Margin = new Thickness(0, 8, 0, 0);

        var ok = DlgUi.Btn("Dàn trang", true, false);
        ok.Name = "ok";
        ok.Click += (s, e) =>
        {
            // Text that is not an integer keeps the previous o.Start; for example "abc" with Start
            // 5 gives 5.
            if (!int.TryParse((tbStart.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer, IC, out int st)) st = o.Start;
            // Clamped to 1–999, so "0" becomes 1 and "1500" becomes 999.
            st = Math.Max(1, Math.Min(999, st));
            string pre = (tbPre.Text ?? "").Trim();
            // No selection (-1) clamps to the first paper choice.
            o.Paper = TorvoLia.Paper.Choices[Math.Max(0, Math.Min(TorvoLia.Paper.Choices.Length - 1, cbP.SelectedIndex))];
            // A blank prefix falls back to DefPrefix instead of storing an empty string.
            o.Prefix = pre == "" ? o.DefPrefix : pre;
            o.Start = st;
            o.Ve = (tbVe.Text ?? "").Trim();
            o.Kt = (tbKt.Text ?? "").Trim();
            o.Plans = cPl.IsChecked == true; o.Details = cDe.IsChecked == true; o.Tables = cTa.IsChecked == true; o.Index = cIx.IsChecked == true;
            o.Replace = cRe.IsChecked == true; o.Model = rM.IsChecked == true; o.Dense = cDn.IsChecked == true; o.Strip = cSt.IsChecked == true;
            // One checkbox drives both Cover and Legend, so they are always saved with the same
            // value.
            o.Cover = o.Legend = cCo.IsChecked == true;
            Ok = true;
            DialogResult = true;
        };
        var cancel = DlgUi.Btn("Hủy", false, true);
        cancel.Name = "cancel";
        // Cancel only closes, leaving Ok false and the options unchanged.
        cancel.Click += (s, e) => Close();

        // The button bar sits below the grid in a vertical stack.
        Content = new StackPanel { Children = { g, DlgUi.Bar(ok, cancel) } };
    }

    /// <summary>Chọn đích dàn (Layout hay Model) từ test.</summary>
    public void TestModel(bool model) { rL.IsChecked = !model; rM.IsChecked = model; }
}
