/*
 * Shows every text style in the document except shape-file entries, loads the selected style's
 * font, big font, height, width factor, oblique angle and mirror flags into the controls, and
 * writes edits back through ScriptCmds. Fill rebuilds the list and picks a style, then ShowStyle
 * copies that style into the controls and calls Preview, which redraws a sample string with skew
 * and scale transforms. Two flags keep these steps from re-entering each other: filling stops
 * SelectionChanged from running ShowStyle while the list is rebuilt, and loading stops change
 * events from running Preview while ShowStyle sets many fields. Set, Delete, Apply and a
 * successful New end by calling Fill again, so the star on the current style and the field values
 * match the document, and each stores its message in Done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>Quản lý kiểu chữ (STYLE, DDSTYLE của Lorlefen/AutoCAD) : liệt kê mọi kiểu, phông TTF hay SHX, phông lớn, đặt/tạo/xóa hiện hành, xem trước. Phông là TÊN TỆP : gõ thẳng, hoặc chọn trong danh sách phông có trên máy và trong bộ phông của app.</summary>
public sealed class TextStyleDialog : AvaDialog
{
    readonly CadEditor ed;
    readonly ListBox list;
    readonly AutoCompleteBox font, big;
    readonly CheckBox useBig, upside, backw, vert;
    readonly TextBox height, width, oblique;
    readonly TextBlock info, current, preview;
    /// <summary>
    /// filling covers Fill's rebuild of the list; loading covers ShowStyle's writes to the
    /// controls, after which ShowStyle calls Preview once itself.
    /// </summary>
    bool filling, loading;
    /// <summary>
    /// Holds the last action's result message; it stays null until an action runs.
    /// </summary>
    public string Done { get; private set; }
    private ACadSharp.CadDocument Doc => ed.Doc;

    static string L(string vi, string en) => Lang.En ? en : vi;

    static AutoCompleteBox FontBox()
    {
        // A zero prefix length with a Contains filter lets an empty box list everything and any
        // typed substring narrow the list.
        return new AutoCompleteBox { Width = 210, FilterMode = AutoCompleteFilterMode.Contains, MinimumPrefixLength = 0, MaxDropDownHeight = 280 };
    }

    /// <summary>
    /// Wraps the given controls in a framed panel with a bold header above it.
    /// </summary>
    static Control Grp(string head, params Control[] kids)
    {
        var body = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
        foreach (var c in kids) body.Children.Add(c);
        var box = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        box.Children.Add(new TextBlock { Text = head, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 0, 0, 2) });
        box.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = body });
        return box;
    }

    /// <summary>
    /// The label has a fixed width of 110, so the input boxes line up across rows.
    /// </summary>
    static StackPanel Line(string lbl, Control c)
    {
        var sp = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        sp.Children.Add(new TextBlock { Text = lbl, Width = 110, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        sp.Children.Add(c);
        return sp;
    }

    public TextStyleDialog(CadEditor e)
    {
        ed = e;
        Title = L("Kiểu chữ", "Text Style");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        list = new ListBox { Width = 170, Height = 210, Name = "list" };
        font = FontBox(); font.Name = "font";
        big = FontBox(); big.Name = "bigfont";
        useBig = new CheckBox { Name = "usebig" };
        upside = new CheckBox { Name = "upside" }; backw = new CheckBox { Name = "backwards" };
        vert = new CheckBox { Name = "vertical", IsEnabled = false };
        height = DlgUi.Box("", 90); height.Name = "height";
        width = DlgUi.Box("", 90); width.Name = "width";
        oblique = DlgUi.Box("", 90); oblique.Name = "oblique";
        info = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 0), MaxWidth = 640, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        current = new TextBlock { Margin = new Thickness(10, 10, 10, 4) };
        preview = new TextBlock { Text = "AaBb123", FontSize = 30, Foreground = Brushes.White, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var fonts = Fonts().ToList();
        font.ItemsSource = fonts;
        // Phông lớn : mọi phông SHX cài sẵn + những tên big font AutoCAD dùng
        var bigs = fonts.Where(x => x.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)).ToList();
        // Extra big-font names are added only when absent, so the list has no duplicates. They
        // follow the sorted entries rather than being sorted in.
        foreach (var extra in new[] { "gbcbig.shx", "chineset.shx", "extfont.shx", "bigfont.shx" })
            if (!bigs.Contains(extra)) bigs.Add(extra);
        big.ItemsSource = bigs;
        var tip = L("Gõ tên tệp phông (.ttf / .shx): gõ vài chữ để lọc danh sách, xóa trống ô để xem cả danh sách.",
                    "Type the font file name (.ttf / .shx): type a few letters to filter the list, clear the box to see the whole list.");
        ToolTip.SetTip(font, tip);
        ToolTip.SetTip(big, tip);
        useBig.Content = L("Dùng phông lớn (Big Font)", "Use Big Font");
        upside.Content = L("Lộn ngược", "Upside down");
        backw.Content = L("Ngược chiều", "Backwards");
        vert.Content = L("Chữ đứng", "Vertical");
        ToolTip.SetTip(vert, L("Chỉ có với phông SHX hỗ trợ chữ đứng (Lorlefen chưa vẽ).", "Only for SHX fonts that support vertical text."));
        // The tooltip must be allowed on a disabled control, otherwise hovering the
        // always-disabled vert box would show nothing.
        ToolTip.SetShowOnDisabled(vert, true);
        var left = Grp(L("Phông", "Font"), Line(L("Tên phông:", "Font Name:"), font), useBig, Line(L("Phông lớn:", "Big Font:"), big));
        var sizes = Grp(L("Cỡ chữ", "Size"), Line(L("Chiều cao:", "Height:"), height),
            new TextBlock { Text = L("0 = hỏi chiều cao khi viết chữ", "0 = ask for height when writing text"), Foreground = DlgUi.Dim, Margin = new Thickness(0, 2, 0, 0) });
        var col1 = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        col1.Children.Add(upside); col1.Children.Add(backw); col1.Children.Add(vert);
        var col2 = new StackPanel();
        col2.Children.Add(Line(L("Hệ số rộng:", "Width Factor:"), width));
        col2.Children.Add(Line(L("Góc nghiêng:", "Oblique Angle:"), oblique));
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        row.Children.Add(col1);
        row.Children.Add(col2);
        var effects = Grp(L("Hiệu ứng", "Effects"), row);
        var mid = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
        mid.Children.Add(left);
        mid.Children.Add(sizes);
        mid.Children.Add(effects);
        // Trái : danh sách kiểu, xem trước đặt sát dưới — Phải : nút lệnh
        var stack = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        stack.Children.Add(new TextBlock { Text = L("Kiểu:", "Styles:"), Margin = new Thickness(0, 0, 0, 3) });
        stack.Children.Add(list);
        var previewBox = new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Height = 80, Width = 170,
            Margin = new Thickness(0, 8, 0, 0), Background = new SolidColorBrush(Color.FromRgb(33, 40, 48)), Child = preview, ClipToBounds = true };
        stack.Children.Add(previewBox);
        var set = DlgUi.Btn(L("Đặt hiện hành", "Set Current"), false, false); set.Name = "current";
        // Act passes the selected style. The returned string becomes Done, and Fill reselects the
        // same style.
        set.Click += (_, _) => Act(t => { ScriptCmds.StyleSetCurrent(ed, t); return L("Kiểu chữ hiện hành: ", "Current text style: ") + t.Name; });
        var neu = DlgUi.Btn(L("Mới…", "New..."), false, false); neu.Name = "new"; neu.Click += (_, _) => New();
        var del = DlgUi.Btn(L("Xóa", "Delete"), false, false); del.Name = "delete";
        // A non-null result from StyleDelete is shown as is; otherwise the deleted message is
        // used. refill makes Fill select the current style, since the removed one can no longer be
        // selected.
        del.Click += (_, _) => Act(t => ScriptCmds.StyleDelete(ed, t) ?? L("Đã xóa kiểu chữ ", "Deleted text style ") + t.Name, refill: true);
        var rightCol = new StackPanel { Margin = new Thickness(0, 0, 10, 0), Width = 130 };
        foreach (var b in new[] { set, neu, del })
        {
            b.Margin = new Thickness(0, 0, 0, 6);
            b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            rightCol.Children.Add(b);
        }
        var ok = DlgUi.Btn(L("Áp dụng", "Apply"), true, false); ok.Name = "apply"; ok.Click += (_, _) => Apply();
        var cancel = DlgUi.Btn(L("Đóng", "Close"), false, true); cancel.Name = "cancel"; cancel.Click += (_, _) => Close();
        var grid = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        grid.Children.Add(stack);
        grid.Children.Add(mid);
        grid.Children.Add(rightCol);
        var body = new StackPanel();
        body.Children.Add(current);
        body.Children.Add(grid);
        body.Children.Add(info);
        body.Children.Add(DlgUi.Bar(ok, cancel));
        Content = body;
        list.SelectionChanged += (_, _) => { if (!filling) ShowStyle(); };
        font.TextChanged += (_, _) => { if (!loading) Preview(); };
        font.LostFocus += (_, _) => Preview();
        foreach (var c in new[] { upside, backw, useBig }) c.IsCheckedChanged += (_, _) => { if (!loading) Preview(); };
        // Width and oblique edits redraw the preview as they are typed. Height is not hooked,
        // because the preview uses a fixed font size.
        foreach (var t in new[] { width, oblique }) t.TextChanging += (_, _) => { if (!loading) Preview(); };
        // Scrolling waits for Opened, so the list has been laid out first.
        Opened += (_, _) => { if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem); };
        Fill(ScriptCmds.CurrentTextStyle(Doc));
    }

    /// <summary>
    /// Gathers the .ttf file names from the system font folder, lowercased, plus a fixed set of SHX
    /// names. Lowercasing lets Distinct merge names that differ only in case. Any failure reading
    /// the folder is swallowed, leaving only the SHX names.
    /// </summary>
    static IEnumerable<string> Fonts()
    {
        var f = new List<string>();
        try
        {
            f.AddRange(Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "*.ttf")
                .Select(Path.GetFileName).Select(s => s.ToLowerInvariant()));
        }
        catch { }
        f.AddRange(new[] { "romans.shx", "simplex.shx", "txt.shx", "isocp.shx", "vnsimli.shx" });
        return f.Distinct().OrderBy(s => s);
    }

    /// <summary>
    /// The Tag holds the bare style name, because Content carries the star or space prefix.
    /// </summary>
    string SelName => (list.SelectedItem as ListBoxItem)?.Tag as string;
    /// <summary>
    /// Null when nothing is selected or when the name is no longer in the style table.
    /// </summary>
    ACadSharp.Tables.TextStyle Sel => SelName != null && Doc.TextStyles.TryGetValue(SelName, out var t) ? t : null;

    // ==== TEST hook ====
    public bool TestSelect(string name)
    {
        foreach (ListBoxItem it in list.Items.OfType<ListBoxItem>())
            if (string.Equals(it.Tag as string, name, StringComparison.OrdinalIgnoreCase)) { list.SelectedItem = it; return true; }
        return false;
    }

    public string TestSelected => SelName;
    public int TestCount => list.Items.Count;

    /// <summary>
    /// A null argument leaves that box unchanged. A big font with text ticks useBig, and a
    /// whitespace-only one clears it.
    /// </summary>
    public void TestSetFont(string fontFile, string bigFont = null)
    {
        if (fontFile != null) font.Text = fontFile;
        if (bigFont != null) { big.Text = bigFont; useBig.IsChecked = bigFont.Trim().Length > 0; }
        Preview();
    }

    // ==== hien thi ====
    void Fill(ACadSharp.Tables.TextStyle select)
    {
        var cur = ScriptCmds.CurrentTextStyle(Doc);
        var keep = select?.Name;
        object pick = null;
        filling = true;
        try
        {
            list.Items.Clear();
            // Shape-file entries are skipped, and names are sorted case-insensitively in the
            // current culture.
            foreach (var t in Doc.TextStyles.Where(x => !x.IsShapeFile).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The star marks the current style by reference. Three spaces keep the other names
                // aligned with it.
                var it = new ListBoxItem { Content = (ReferenceEquals(t, cur) ? "★ " : "   ") + t.Name, Tag = t.Name, Padding = new Thickness(6, 2, 6, 2), MinHeight = 0 };
                list.Items.Add(it);
                // Uses an exact, case-sensitive name match; the first hit wins.
                if (pick == null && t.Name == keep) pick = it;
            }
            current.Text = L("Kiểu chữ hiện hành: ", "Current text style: ") + (cur?.Name ?? "-");
            if (pick == null && list.Items.Count > 0) pick = list.Items[0];
            list.SelectedItem = pick;
        }
        finally { filling = false; }
        // Called here because the SelectionChanged handler was suppressed while filling was true.
        ShowStyle();
    }

    void ShowStyle()
    {
        var t = Sel;
        // With no selection the controls keep their previous values.
        if (t == null) return;
        loading = true;
        try
        {
            font.Text = t.Filename ?? "";
            height.Text = DlgUi3.F(t.Height);
            // A stored width of zero or less is shown as 1.
            width.Text = DlgUi3.F(t.Width > 0 ? t.Width : 1);
            // The stored angle is in radians and is shown in degrees, so 0.2618 rad appears as
            // about 15.
            oblique.Text = DlgUi3.F(t.ObliqueAngle * 180.0 / Math.PI);
            useBig.IsChecked = !string.IsNullOrWhiteSpace(t.BigFontFilename);
            big.Text = t.BigFontFilename ?? "";
            upside.IsChecked = (t.MirrorFlag & ACadSharp.Entities.TextMirrorFlag.UpsideDown) != 0;
            backw.IsChecked = (t.MirrorFlag & ACadSharp.Entities.TextMirrorFlag.Backward) != 0;
        }
        finally { loading = false; }
        // Counts TextEntity and MText objects in every block record whose Style is this same
        // object. For example, 3 texts in model space and 2 MText in one block definition give 5.
        // A block inserted many times is still counted once.
        int used = Doc.BlockRecords.SelectMany(b => b.Entities).Count(en => (en is ACadSharp.Entities.TextEntity te && te.Style == t)
            || (en is ACadSharp.Entities.MText mt && mt.Style == t));
        info.Text = t.Name + ": " + used + L(" chữ dùng kiểu này.", " texts use this style.");
        Preview();
    }

    /// <summary>
    /// Preview needs a family name, so for a .ttf file FamilyOf derives it. SHX files, or a lookup
    /// that returns nothing, fall back to Arial. An exception from FontFamily is ignored, so the
    /// previous family stays.
    /// </summary>
    void Preview()
    {
        var fam = (font.Text ?? "").Trim();
        // Xem trước cần TÊN HỌ PHÔNG, không phải tên tệp : ScriptCmds.FamilyOf lấy tên họ từ tệp .ttf
        try { preview.FontFamily = new FontFamily(fam.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ? (ScriptCmds.FamilyOf(fam) is { Length: > 0 } f ? f : "Arial") : "Arial"); }
        catch { }
        double w = 1, ob = 0;
        DlgUi3.Num(width, out w); DlgUi3.Num(oblique, out ob);
        // Out-of-range values fall back to neutral ones: width must be in (0, 10], and oblique
        // beyond ±85 degrees, the same limit Apply enforces, becomes 0.
        if (w <= 0 || w > 10) w = 1;
        if (Math.Abs(ob) > 85) ob = 0;
        // The transforms pivot on the centre, so a flipped sample stays inside the preview box.
        preview.RenderTransformOrigin = Avalonia.RelativePoint.Center;
        // The skew is applied before the scale. Backwards negates the X scale, so width 0.8 gives
        // -0.8, and Upside down makes the Y scale -1.
        preview.RenderTransform = new TransformGroup
        {
            Children =
            {
                new SkewTransform(-ob, 0),
                new ScaleTransform(backw.IsChecked == true ? -w : w, upside.IsChecked == true ? -1 : 1)
            }
        };
    }

    /// <summary>
    /// An exception from the action becomes an error message in Done instead of escaping the click
    /// handler. Fill still runs after a failure, and the message passes through Lang.T before
    /// display.
    /// </summary>
    void Act(Func<ACadSharp.Tables.TextStyle, string> f, bool refill = false)
    {
        var t = Sel; if (t == null) return;
        try { Done = f(t); }
        catch (Exception ex) { Done = L("Lỗi: ", "Error: ") + ex.Message; }
        Fill(refill ? ScriptCmds.CurrentTextStyle(Doc) : t);
        info.Text = Lang.T(Done);
    }

    /// <summary>
    /// The selected style, possibly null, is passed to StyleNew with the typed name. Cancelling the
    /// prompt gives null and does nothing. A non-null result from StyleNew is shown as an error,
    /// and the list is left as it was.
    /// </summary>
    void New()
    {
        var t = Sel;
        var name = DlgUi3.Ask(this, L("Kiểu chữ mới", "New Text Style"), L("Tên kiểu:", "Style Name:"), L("KIEU_MOI", "style1"));
        if (name == null) return;
        var err = ScriptCmds.StyleNew(ed, t, name);
        if (err != null) { info.Text = Lang.T(err); return; }
        Done = L("Đã tạo kiểu chữ ", "Created text style ") + name;
        // The new style is looked up by name and selected after the rebuild.
        Fill(Doc.TextStyles[name]);
        info.Text = Done;
    }

    void Apply()
    {
        var t = Sel; if (t == null) return;
        // All three fields must parse. Height may be 0, meaning height is asked for when writing
        // text, width must be positive, and oblique must stay within ±85 degrees, so 90 is
        // rejected.
        if (!DlgUi3.Num(height, out var h) || !DlgUi3.Num(width, out var w) || !DlgUi3.Num(oblique, out var ob) || h < 0 || w <= 0 || Math.Abs(ob) > 85)
        {
            info.Text = L("Ô số không hợp lệ (cao ≥ 0, rộng > 0, nghiêng ≤ 85°).", "Invalid number (height ≥ 0, width > 0, oblique ≤ 85°).");
            return;
        }
        // The flags are rebuilt from None, so clearing a checkbox also clears its bit.
        var flag = ACadSharp.Entities.TextMirrorFlag.None;
        if (backw.IsChecked == true) flag |= ACadSharp.Entities.TextMirrorFlag.Backward;
        if (upside.IsChecked == true) flag |= ACadSharp.Entities.TextMirrorFlag.UpsideDown;
        // Oblique is passed in degrees, as shown in the box. The big font is passed empty whenever
        // useBig is unchecked, even if its box still has text.
        ScriptCmds.StyleModify(ed, t, (font.Text ?? "").Trim(), h, w, ob, useBig.IsChecked == true ? (big.Text ?? "").Trim() : "", flag);
        Done = L("Đã sửa kiểu chữ ", "Modified text style ") + t.Name;
        Fill(t);
        info.Text = Done;
    }
}
