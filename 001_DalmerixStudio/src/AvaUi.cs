using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại dùng chung của cửa sổ Avalonia: hiện modal (chặn tới khi đóng, vòng thông điệp vẫn
/// chạy), hỏi / báo, sửa chữ, chọn trong danh sách, biểu mẫu SimpleForm, bảng báo cáo, và chuyển
/// ảnh Skia sang ảnh Avalonia.
/// </summary>
public static class AvaUi
{
    /// <summary>
    /// Gọi mỗi khi một hộp thoại modal vừa mở (dùng cho lượt tự thử: điều khiển hộp rồi đóng nó).
    /// </summary>
    public static Func<Window, Task> DialogShown;

    /// <summary>Cửa sổ chính của ứng dụng; null khi chưa có.</summary>
    public static Window Main => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>Cửa sổ đang hoạt động (hộp thoại trên cùng), không có thì cửa sổ chính.</summary>
    public static Window TopOwner()
    {
        var wins = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows;
        return wins?.LastOrDefault(w => w.IsActive && w.IsVisible) ?? Main;
    }

    /// <summary>Chờ một tác vụ của giao diện mà vẫn chạy vòng thông điệp (không khóa luồng UI).</summary>
    public static T Wait<T>(Task<T> t)
    {
        if (!t.IsCompleted)
        {
            var done = new CancellationTokenSource();
            t.ContinueWith(_ => Dispatcher.UIThread.Post(done.Cancel));
            Dispatcher.UIThread.MainLoop(done.Token);
        }
        return t.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Hiện w dạng modal trên owner (mặc định cửa sổ đang hoạt động) và chờ nó đóng. Trả
    /// DialogResult của AvaDialog; cửa sổ khác trả null.
    /// </summary>
    public static bool? ShowModal(Window w, Window owner = null)
    {
        owner ??= TopOwner();
        var shown = DialogShown;
        if (shown != null) w.Opened += async (_, _) => await shown(w);
        var closed = new CancellationTokenSource();
        w.Closed += (_, _) => closed.Cancel();
        // A hidden owner cannot own a dialog, so the window then opens on its own.
        if (owner != null && owner.IsVisible && owner != w) w.ShowDialog(owner); else w.Show();
        Dispatcher.UIThread.MainLoop(closed.Token);
        return (w as AvaDialog)?.DialogResult;
    }

    /// <summary>Thu cửa sổ vào vùng làm việc của màn hình chứa near để nút không bị che.</summary>
    public static void ClampToScreen(Window w, Window near)
    {
        var scr = near != null ? near.Screens.ScreenFromWindow(near) : null;
        scr ??= w.Screens.Primary;
        if (scr == null) return;
        double mw = scr.WorkingArea.Width / scr.Scaling - 16, mh = scr.WorkingArea.Height / scr.Scaling - 40;
        w.MaxWidth = mw; w.MaxHeight = mh;
        if (w.Width > mw) w.Width = mw;
        if (w.Height > mh) w.Height = mh;
    }

    /// <summary>Ảnh Skia → ảnh Avalonia (qua PNG trong bộ nhớ).</summary>
    public static Bitmap ToBitmap(SKBitmap bmp)
    {
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        using var s = data.AsStream();
        return new Bitmap(s);
    }

    /// <summary>
    /// Hộp báo / hỏi. kind 0 = OK, 1 = OK / Thôi, 2 = Có / Không / Thôi, 3 = Có / Không. Trả true
    /// cho OK / Có, false cho Không (và Thôi ở kind 1), null khi đóng hay Thôi ở kind 2.
    /// </summary>
    public static bool? Message(string text, string caption, int kind, DlgIcon icon = DlgIcon.None, bool? def = true, Window owner = null)
    {
        var dlg = new AvaDialog { Title = Lang.T(caption ?? "Lorlefen"), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
        var body = new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(16, 16, 16, 8) };
        var btns = new List<Control>();
        Button B(string t, bool? r, bool cancel)
        {
            var b = DlgUi.Btn(t, r == def, cancel);
            b.Click += (_, _) => { if (r == null) dlg.Close(); else dlg.DialogResult = r; };
            btns.Add(b);
            return b;
        }
        if (kind == 2 || kind == 3) { B("Có", true, false).Name = "yes"; B("Không", false, kind == 3).Name = "no"; }
        else B("OK", true, kind == 0).Name = "ok";
        if (kind == 1) B("Thôi", false, true).Name = "cancel";
        if (kind == 2) B("Thôi", null, true).Name = "cancel";
        var page = new StackPanel();
        page.Children.Add(body);
        page.Children.Add(DlgUi.Bar(btns.ToArray()));
        dlg.Content = page;
        var r = ShowModal(dlg, owner);
        return kind == 1 || kind == 3 ? r == true : r;
    }

    /// <summary>Có / Không / Thôi — null = Thôi hoặc đóng.</summary>
    public static bool? Ask(string text, string caption, bool? def = true) => Message(text, caption, 2, DlgIcon.Question, def);

    /// <summary>Báo một nút OK.</summary>
    public static void Msg(string text, string caption) => Message(Lang.T(text), caption, 0);

    /// <summary>Sửa một chuỗi; multi = ô nhiều dòng. Null khi Thôi.</summary>
    public static string EditText(string title, string cur, bool multi)
    {
        var tb = new TextBox { Text = cur ?? "", AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinWidth = 360, MinHeight = multi ? 140 : 26, Name = "text" };
        var ok = DlgUi.Btn("Đồng ý", !multi, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        var dlg = new AvaDialog { Title = Lang.T(title), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            Content = DlgUi.Shell(tb, DlgUi.Bar(ok, cancel), false) };
        ok.Click += (_, _) => dlg.DialogResult = true;
        cancel.Click += (_, _) => dlg.Close();
        dlg.Opened += (_, _) => { tb.Focus(); tb.SelectAll(); };
        return ShowModal(dlg) == true ? tb.Text ?? "" : null;
    }

    /// <summary>Chọn một mục; trả chỉ số, -1 khi Thôi.</summary>
    public static int PickList(string title, List<string> items)
    {
        var list = new ListBox { ItemsSource = items, SelectedIndex = items.Count > 0 ? 0 : -1, MinWidth = 300, MaxHeight = 420, Name = "list" };
        DlgUi.Compact(list);
        var ok = DlgUi.Btn("Chọn", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        var dlg = new AvaDialog { Title = Lang.T(title), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            Content = DlgUi.Shell(list, DlgUi.Bar(ok, cancel), false) };
        ok.Click += (_, _) => { if (list.SelectedIndex >= 0) dlg.DialogResult = true; };
        list.DoubleTapped += (_, _) => { if (list.SelectedIndex >= 0) dlg.DialogResult = true; };
        cancel.Click += (_, _) => dlg.Close();
        return ShowModal(dlg) == true ? list.SelectedIndex : -1;
    }

    /// <summary>
    /// Biểu mẫu của SimpleForm: ô số / chữ, hoặc danh sách chọn (giá trị là chỉ số). Trả các giá trị
    /// khi bấm OK, null khi Thôi; ô số gõ sai thì báo và không đóng.
    /// </summary>
    public static Dictionary<string, string> Form(string title, SimpleForm.Field[] fields, Dictionary<string, string> vals, string note, string ok)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,200") };
        var read = new List<Func<string>>();
        for (int i = 0; i < fields.Length; i++)
        {
            var f = fields[i];
            vals.TryGetValue(f.Key, out var v);
            v ??= f.Def ?? "";
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var lbl = DlgUi.Label(f.Label, false);
            Grid.SetRow(lbl, i); grid.Children.Add(lbl);
            Control c;
            if (f.Choices != null)
            {
                var cb = new ComboBox { ItemsSource = f.Choices.Select(x => Lang.T(x)).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch, Name = f.Key };
                cb.SelectedIndex = int.TryParse(v, out int k) && k >= 0 && k < f.Choices.Length ? k : 0;
                read.Add(() => cb.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
                c = cb;
            }
            else
            {
                var tb = DlgUi.Box(v); tb.Name = f.Key;
                read.Add(() => tb.Text ?? "");
                c = tb;
            }
            if (!string.IsNullOrEmpty(f.Tip)) ToolTip.SetTip(c, Lang.T(f.Tip));
            c.Margin = new Thickness(0, 3);
            Grid.SetRow(c, i); Grid.SetColumn(c, 1); grid.Children.Add(c);
        }
        var page = new StackPanel();
        page.Children.Add(grid);
        if (!string.IsNullOrEmpty(note)) page.Children.Add(DlgUi.Note(note));
        var err = DlgUi.Note(""); err.Foreground = DlgUi.Err;
        page.Children.Add(err);
        var okB = DlgUi.Btn(string.IsNullOrEmpty(ok) ? "Đồng ý" : ok, true, false); okB.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        var dlg = new AvaDialog { Title = Lang.T(title), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            Content = DlgUi.Shell(page, DlgUi.Bar(okB, cancel), false) };
        Dictionary<string, string> res = null;
        okB.Click += (_, _) =>
        {
            var r = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i++)
            {
                string s = read[i]().Trim();
                if (fields[i].Number && !double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    err.Text = Lang.T("Số không hợp lệ: ") + Lang.T(fields[i].Label);
                    return;
                }
                r[fields[i].Key] = s;
            }
            res = r;
            dlg.DialogResult = true;
        };
        cancel.Click += (_, _) => dlg.Close();
        return ShowModal(dlg) == true ? res : null;
    }

    /// <summary>Bảng báo cáo chữ (chép được), không chặn.</summary>
    public static void Report(string title, string text)
    {
        var tb = new TextBox { Text = text ?? "", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = UiFont.Mono, Name = "text" };
        var copy = DlgUi.Btn("Chép", false, false); copy.Name = "copy";
        var close = DlgUi.Btn("Đóng", true, true); close.Name = "cancel";
        var w = new AvaDialog { Title = Lang.T(title), Content = DlgUi.Shell(tb, DlgUi.Bar(copy, close), false) };
        DlgUi.Resizable(w, 720, 480, 420, 260);
        copy.Click += (_, _) => Dlg.SetClipText(text);
        close.Click += (_, _) => w.Close();
        var owner = Main;
        if (owner != null && owner.IsVisible) w.Show(owner); else w.Show();
    }

    /// <summary>Hộp Mở bản vẽ — null khi Thôi.</summary>
    public static string PickOpen(string title)
        => Dlg.PickOpen(Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf|Mọi tệp (*.*)|*.*"), Lang.T(title), null, TopOwner());

    /// <summary>Hộp Lưu bản vẽ — null khi Thôi.</summary>
    public static string PickSave(string fileName, string title)
        => Dlg.PickSave(Lang.T("Bản vẽ (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf"), fileName, Lang.T(title), null, TopOwner());
}
