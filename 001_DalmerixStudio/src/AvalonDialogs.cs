/*
 * Holds two Avalonia dialogs. InsertDialog filters the document's block records by name and
 * renders the selected block into a Skia bitmap preview. Its confirm paths first set FilePath,
 * which selects block or file mode, and then call Read, which validates the typed scale and
 * rotation and publishes the results through its properties. KcAuditForm shows a list of findings
 * coloured by level. Fill rebuilds the rows whenever the list is replaced by "Rà lại", Zoom passes
 * the selected finding to the caller's callback, and SaveList writes the findings to a text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Chèn đối tượng vào bản vẽ — block sẵn có hoặc một bản vẽ CAD làm block.
/// </summary>
public sealed partial class InsertDialog : AvaDialog
{
    /// <summary>
    /// Scale and rotation text is formatted with the invariant culture, so the decimal separator is
    /// always a dot whatever the user's locale.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    private readonly ACadSharp.CadDocument doc;
    private readonly List<ACadSharp.Tables.BlockRecord> blocks;
    private readonly TextBox filter;
    private readonly ListBox list;
    private readonly Image preview;
    private readonly TextBox scaleBox, rotBox;
    private readonly CheckBox onScreen;
    private readonly TextBlock info;

    /// <summary>Block đã chọn (null nếu chọn file bản vẽ).</summary>
    public string? BlockName { get; private set; } = "";
    /// <summary>File bản vẽ cần chèn, hoặc null nếu chèn block.</summary>
    public string? FilePath { get; private set; }
    public double Scale { get; private set; } = 1;
    public double RotationDeg { get; private set; }
    public bool OnScreen { get; private set; }

    /// <summary>
    /// Lays out label and control pairs in a two-column grid, with the translated label in column 0
    /// and the control in column 1. Each call appends one Auto row, so r must be the index of that
    /// new row. Target must be set before AddRow is called.
    /// </summary>
    private sealed class RowAdder
    {
        public Grid Target;
        internal void AddRow(int r, string lbl, Control el)
        {
            Target.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = Lang.T(lbl), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 6, 3) };
            Grid.SetRow(t, r); Target.Children.Add(t);
            el.Margin = new Thickness(0, 3, 0, 3);
            el.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            Grid.SetRow(el, r); Grid.SetColumn(el, 1); Target.Children.Add(el);
        }
    }

    /// <summary>Điền sẵn ứng cử viên, tỉ lệ, góc — dùng để test không cần mở cửa sổ.</summary>
    public void TestPick(string name, double? scale, double? rotDeg)
    {
        list.SelectedItem = name;
        // Giving a scale turns off on-screen placement, so Read uses the typed values. A missing
        // rotation becomes 0.
        if (scale != null) { onScreen.IsChecked = false; scaleBox.Text = scale.Value.ToString(CI); rotBox.Text = (rotDeg ?? 0).ToString(CI); }
    }
    /// <summary>Số block trong danh sách, sau khi lọc.</summary>
    public int TestCount => list.ItemCount;
    /// <summary>Có dựng được ảnh xem trước chưa.</summary>
    public bool TestHasPreview => preview.Source != null;

    /// <summary>
    /// Refills the list on every keystroke and passes the current selection so it survives if it
    /// still matches.
    /// </summary>
    private void Filter_TextChanged(object? s, TextChangedEventArgs e) => Fill(list.SelectedItem as string);

    private void List_SelectionChanged(object? s, SelectionChangedEventArgs e) => ShowPreview();

    private void List_DoubleTapped(object? s, Avalonia.Input.TappedEventArgs e)
    {
        if (list.SelectedItem == null) return;
        // A null FilePath puts Read in block mode, so it takes BlockName from the list.
        FilePath = null;
        if (Read()) DialogResult = true;
    }

    private void OnScreen_Changed(object? s, RoutedEventArgs e)
    {
        // In on-screen mode Read ignores these boxes, so they are disabled to match.
        rotBox.IsEnabled = scaleBox.IsEnabled = !(onScreen.IsChecked ?? false);
    }

    private void PickFile_Click(object? s, RoutedEventArgs e)
    {
        var f = new FilePick { Title = Lang.T("Chèn bản vẽ làm block"), Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf") };
        if (!Dlg.PickOpen(f, this)) return;
        // Setting FilePath keeps Read from overwriting the null BlockName, which marks a file
        // insertion.
        FilePath = f.FileName; BlockName = null;
        if (Read()) DialogResult = true;
    }

    private void Ok_Click(object? s, RoutedEventArgs e)
    {
        // OK only accepts a block. A drawing file can be chosen only through PickFile_Click.
        if (list.SelectedItem == null)
        {
            info.Foreground = DlgUi.Err;
            info.Text = Lang.T("Chọn một block hoặc bấm \"Chọn tệp DWG…\"");
            return;
        }
        FilePath = null;
        if (Read()) DialogResult = true;
    }

    private void Cancel_Click(object? s, RoutedEventArgs e) => Close();

    private void Dialog_Opened(object? s, EventArgs e)
    {
        if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
        filter.Focus();
    }

    /// <summary>
    /// Keeps blocks whose name contains the trimmed filter text, ignoring case. An empty filter
    /// keeps all blocks. For example, "door" matches both "Door_900" and "FrontDoor".
    /// </summary>
    private void Fill(string? keep)
    {
        string f = (filter.Text ?? "").Trim();
        var names = blocks.Where(b => f.Length == 0 || b.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(b => b.Name).ToList();
        list.ItemsSource = names;
        // The kept name is reselected if it is still present. Otherwise the first name is
        // selected, and with no matches nothing is selected and ShowPreview clears the preview.
        if (keep != null && names.Contains(keep)) list.SelectedItem = keep;
        else if (names.Count > 0) list.SelectedIndex = 0;
        ShowPreview();
    }

    /// <summary>
    /// Returns false and shows the reason in info when input is invalid, leaving the earlier
    /// results unchanged. In on-screen mode Scale and RotationDeg keep their previous values.
    /// </summary>
    private bool Read()
    {
        OnScreen = onScreen.IsChecked == true;
        if (!OnScreen)
        {
            // A scale within 1e-12 of zero is rejected. A negative scale is accepted, and its sign
            // is dropped at the next assignment, so -2 becomes 2.
            if (!PropModel.Num(scaleBox.Text, out double sc) || Math.Abs(sc) < 1e-12)
            { info.Foreground = DlgUi.Err; info.Text = Lang.T("Tỉ lệ phải là số khác 0"); return false; }
            if (!PropModel.Num(rotBox.Text, out double rd))
            { info.Foreground = DlgUi.Err; info.Text = Lang.T("Góc phải là số (độ)"); return false; }
            Scale = Math.Abs(sc);
            RotationDeg = rd;
        }
        if (FilePath == null) BlockName = list.SelectedItem as string;
        return true;
    }

    /// <summary>Dựng ảnh xem trước cho block đang chọn.</summary>
    private void ShowPreview()
    {
        // The old image is cleared first, so no early return can leave a stale preview on screen.
        preview.Source = null;
        string? name = list.SelectedItem as string;
        if (name == null) { info.Text = ""; return; }
        var br = blocks.FirstOrDefault(x => x.Name == name);
        if (br == null) return;
        try
        {
            Scene scene = CadScene.FromBlock(doc, br, br.Name, false).Scene;
            // This counts the entities in the block record, which can include ones that produce no
            // geometry in the scene.
            int n = br.Entities.Count();
            info.Foreground = DlgUi.Dim;
            if (scene.Empty)
            { info.Text = name + " — " + n + Lang.T(" đối tượng (không có hình)"); return; }
            const int px = 520;
            using var bmp = new SkiaSharp.SKBitmap(px, px, false);
            using var cv = new SkiaSharp.SKCanvas(bmp);
            cv.Clear(SceneRenderer.Background);
            // Each extent is floored at 1e-6, so a block that is a single point or a straight line
            // still gives Fit a non-zero window.
            double bw = Math.Max(scene.X1 - scene.X0, 1e-6), bh = Math.Max(scene.Y1 - scene.Y0, 1e-6);
            // Padding is 6% of the larger side. For a 100 × 40 block the pad is 6, so the fitted
            // window is 112 × 52.
            double pad = Math.Max(bw, bh) * 0.06;
            var v = new ViewXf { W = px, H = px }; v.Fit(scene.X0 - pad, scene.Y0 - pad, scene.X1 + pad, scene.Y1 + pad);
            SceneRenderer.Render(cv, scene, v);
            preview.Source = AvaUi.ToBitmap(bmp);
            info.Text = name + " — " + n + Lang.T(" đối tượng, khung ") + bw.ToString("0.#", CI) + " × " + bh.ToString("0.#", CI) +
                (br.IsDynamic ? Lang.T(" (block động)") : "");
        }
        catch (Exception ex) { info.Foreground = DlgUi.Err; info.Text = Lang.T("Không dựng được ảnh xem trước: ") + ex.Message; }
    }
}

/// <summary>
/// Rà lỗi hồ sơ: danh sách lỗi, cảnh báo, lưu ý — mỗi mục phóng tới vị trí khi chọn.
/// </summary>
public sealed class KcAuditForm : AvaDialog
{
    /// <summary>
    /// This field is not readonly because "Rà lại" replaces it with a fresh result.
    /// </summary>
    private List<Finding> list;
    private readonly Func<List<Finding>> rerun;
    private readonly Action<Finding>? zoom;
    private readonly ListBox lv;
    private readonly TextBlock sum;

    /// <param name="l">Kết quả rà lỗi.</param>
    /// <param name="rerunFn">Hàm chạy lại rà lỗi (dùng cho nút "Rà lại").</param>
    /// <param name="zoomFn">Phóng tới vị trí đối tượng lỗi.</param>
    public KcAuditForm(List<Finding> l, Func<List<Finding>> rerunFn, Action<Finding>? zoomFn)
    {
        // A null result is shown as an empty list.
        list = l ?? new List<Finding>();
        rerun = rerunFn;
        zoom = zoomFn;
        Title = Lang.T("Rà lỗi hồ sơ — ") + Ctx.GS("name");
        Width = 900; Height = 520; MinWidth = 520; MinHeight = 300;

        lv = new ListBox { Name = "list" };
        DlgUi.Compact(lv);
        lv.DoubleTapped += (s, e) => Zoom();
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*"), Background = DlgUi.Head, Margin = new Thickness(10, 0, 10, 0) };
        head.Children.Add(new TextBlock { Text = Lang.T("Mức"), Foreground = DlgUi.Dim, Margin = new Thickness(8, 4, 0, 4) });
        var h2 = new TextBlock { Text = Lang.T("Nội dung"), Foreground = DlgUi.Dim, Margin = new Thickness(8, 4, 0, 4) };
        Grid.SetColumn(h2, 1); head.Children.Add(h2);

        sum = new TextBlock { Name = "sum", Margin = new Thickness(10, 8, 10, 6), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var zb = DlgUi.Btn("Phóng tới", false); zb.Name = "zoom";
        zb.Click += (s, e) => Zoom();
        var rr = DlgUi.Btn("Rà lại", false); rr.Name = "rerun";
        rr.Click += (s, e) =>
        {
            // A null result from rerun becomes an empty list. If rerun throws, the old list is
            // kept and Fill still redraws it.
            try { list = rerun() ?? new List<Finding>(); }
            catch (Exception ex) { Dlg.Msg(ex.Message, Title, this, DlgIcon.Warning); }
            Fill();
        };
        var sv = DlgUi.Btn("Lưu danh sách…", false); sv.Name = "save";
        sv.Click += (s, e) => SaveList();
        var bc = DlgUi.Btn("Đóng", false, true); bc.Name = "cancel";
        bc.Click += (s, e) => Close();

        var bot = DlgUi.Bar(zb, rr, sv, bc);

        // DockPanel docks children in the order they are added. sum is added before head, so it
        // sits above it, and the bordered list, added last, fills the remaining space.
        var panel = new DockPanel();
        DockPanel.SetDock(sum, Avalonia.Controls.Dock.Top); panel.Children.Add(sum);
        DockPanel.SetDock(bot, Avalonia.Controls.Dock.Bottom); panel.Children.Add(bot);
        DockPanel.SetDock(head, Avalonia.Controls.Dock.Top); panel.Children.Add(head);
        panel.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Margin = new Thickness(10, 0, 10, 0), Child = lv });
        Content = panel;
        Fill();
    }

    /// <summary>
    /// Finding.Names is indexed by Level, so every finding's Level must be a valid index into it.
    /// </summary>
    private void Fill()
    {
        var rows = new List<ListBoxItem>();
        foreach (var f in list)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("82,*") };
            // Level 0 is drawn as an error, level 1 as a warning, and any other level dimmed. This
            // local is a brush that hides the ListBox field lv only inside the loop.
            var lv = f.Level == 0 ? ErrBrush : f.Level == 1 ? WarnBrush : (IBrush)DlgUi.Dim;
            row.Children.Add(new TextBlock { Text = Lang.T(Finding.Names[f.Level]), Foreground = lv });
            var t = new TextBlock { Text = Lang.T(f.Text), Foreground = lv, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            Grid.SetColumn(t, 1); row.Children.Add(t);
            // The cell text is trimmed with an ellipsis, so the tooltip carries the full text.
            ToolTip.SetTip(t, f.Text);
            // The Tag holds the finding so Zoom can recover it from the selected row.
            rows.Add(new ListBoxItem { Content = row, Tag = f });
        }
        lv.ItemsSource = rows;
        // Only levels 0, 1 and 2 are counted. For example, two errors and one note read "2 lỗi, 0
        // cảnh báo, 1 lưu ý…".
        sum.Text = list.Count == 0 ? Lang.T("Không phát hiện lỗi.")
            : list.Count(f => f.Level == 0) + Lang.T(" lỗi, ") + list.Count(f => f.Level == 1) + Lang.T(" cảnh báo, ") + list.Count(f => f.Level == 2) + Lang.T(" lưu ý. Bấm đúp một dòng để phóng tới vị trí.");
    }

    private void Zoom()
    {
        if (zoom == null) return;
        // Zoom only happens when a callback was given and the finding has a position. Exceptions
        // from the callback are swallowed so the form stays open.
        if (lv.SelectedItem is ListBoxItem li && li.Tag is Finding f && f.Has)
            try { zoom(f); } catch { /* phóng tới lỗi — không cần dừng form */ }
    }

    /// <summary>Số mục trong danh sách.</summary>
    public int TestCount => list.Count;

    /// <summary>Chọn dòng theo chỉ số.</summary>
    public void TestSelect(int i)
    {
        lv.SelectedIndex = i;
    }

    private static readonly IBrush ErrBrush = new SolidColorBrush(Color.FromRgb(255, 123, 107));
    private static readonly IBrush WarnBrush = new SolidColorBrush(Color.FromRgb(227, 179, 74));

    private void SaveList()
    {
        // The suggested file name is the project name passed through Cmds.SafeFile, followed by
        // "_RaLoi.txt".
        var f = new FilePick { Title = Lang.T("Lưu danh sách lỗi"), Filter = Lang.T("Văn bản (*.txt)|*.txt"),
            FileName = Cmds.SafeFile(Ctx.GS("name")) + "_RaLoi.txt" };
        if (!Dlg.PickSave(f, this)) return;
        try
        {
            // Writes a header with the project name and local time, then one line per finding such
            // as "[level] text  (x, y)". Coordinates appear only when Has is set.
            // UTF8Encoding(true) writes a byte-order mark, and level names are written
            // untranslated.
            File.WriteAllLines(f.FileName,
                new[] { "RÀ LỖI HỒ SƠ — " + Ctx.GS("name") + " — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") }
                    .Concat(list.Select(x => "[" + Finding.Names[x.Level] + "] " + x.Text + (x.Has ? "  (" + Calc.I(x.X) + ", " + Calc.I(x.Y) + ")" : ""))),
                new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) { Dlg.Msg(ex.Message, Title, this, DlgIcon.Warning); }
    }
}
