/*
 * Hosts a dialog that edits CAD multi-line text (MTEXT) as raw code: the stored value becomes
 * display text, where each \P is a line break, and every toolbar action passes the box text and
 * selection to a pure transform in the nested Mx class. Each transform returns a Res with new text
 * and a new selection, which Put writes back under the busy flag. ShowSel then reads the format in
 * effect at the selection to refresh the height box, font watermark and toggle buttons.
 * QueuePreview merges bursts of edits into one ShowPreview, which renders a single-entity drawing
 * to a bitmap. Accept stores Current(), which returns the untouched original code when the
 * normalized text still matches the first display form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Sửa chữ nhiều dòng (MTEXT) CAD: ô soạn hiện mã MTEXT, các nút bọc mã định dạng
/// (đậm, nghiêng, gạch dưới/trên/giữa, phông, cao, màu, phân số) quanh phần chọn; xem trước dựng đúng như bản vẽ.</summary>
public sealed class MTextEditor : AvaDialog
{
    /// <summary>
    /// Base text height used wherever no \H code applies; the constructor falls back to 2.5 when
    /// the caller passes zero or less.
    /// </summary>
    private readonly double baseH;
    private readonly string baseFont;
    /// <summary>
    /// Code exactly as passed in (null becomes ""); Current returns it verbatim when nothing was
    /// edited, so unchanged text keeps its original form byte for byte.
    /// </summary>
    private readonly string original;
    /// <summary>
    /// Normalized display form of the original code, compared against the box text in Current to
    /// detect "no edit".
    /// </summary>
    private readonly string disp0;

    // ---- Hộp thoại ----
    private readonly TextBox box;
    private readonly AutoCompleteBox font;  // danh sách phông có lọc theo gõ
    private readonly ComboBox color;
    private readonly ComboBox sym;
    private readonly TextBox height;        // cao chữ của phần chọn
    private readonly Image preview;          // ảnh xem trước = đúng dựng CAD (SceneRenderer)
    private readonly TextBlock info;
    private readonly List<string> fonts = new List<string>();
    /// <summary>
    /// Localized first entry of the font list; choosing it passes a null font name to SetFont, so
    /// the selection goes back to the text style's font.
    /// </summary>
    private readonly string styleItem;

    // ---- Trạng thái sửa ----
    private readonly ACadSharp.Tables.TextStyle srcStyle;
    private string heightShown = "";   // cao vừa ghi vào ô (biết khi nào người ta sửa tay)
    /// <summary>
    /// Holds the base height and display family; every formatting edit goes through it so generated
    /// codes use the same defaults.
    /// </summary>
    private readonly Mx mx;
    /// <summary>
    /// Toggle buttons for bold, italic, underline, overline and strikethrough; ShowSel sets their
    /// checked state from the format at the selection start.
    /// </summary>
    private ToggleButton bB, bI, bU, bO, bK;
    private bool busy;                       // phép biến đổi tự đổi chữ — bỏ qua sự kiện
    /// <summary>
    /// True while a background preview render has been posted and has not yet run, so further edits
    /// do not post again.
    /// </summary>
    private bool previewQueued;
    /// <summary>
    /// True only when the last ShowPreview found visible extents and drew them.
    /// </summary>
    private bool hasInk;
    /// <summary>
    /// Preview size in layout units; ShowPreview renders at twice these dimensions and the Image
    /// scales the result down.
    /// </summary>
    private const int PvW = 796, PvH = 170;

    /// <summary>
    /// Set only by Accept, to the MTEXT code from Current.
    /// </summary>
    public string Result { get; private set; }
    /// <summary>Chiều rộng khung chữ (đơn vị bản vẽ) để dựng xem trước — đúng chiều rộng hộp MTEXT sẽ sửa.</summary>
    public double PreviewWidth { get; set; }

    /// <summary>
    /// Picks the English or Vietnamese text according to Lang.En.
    /// </summary>
    private static string L(string vi, string en) { return Lang.En ? en : vi; }

    public MTextEditor(string value, double h, string styleFont, ACadSharp.Tables.TextStyle style = null)
    {
        // NewLine is a lone "\n" so the display text uses the same line breaks that Norm and
        // Mx.ToCode expect.
        box = new TextBox
        {
            MinHeight = 120, Margin = new Thickness(10, 6, 10, 6),
            AcceptsReturn = true, AcceptsTab = false, TextWrapping = TextWrapping.Wrap, NewLine = "\n",
            FontFamily = UiFont.Mono, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Top,
            // Mất tiêu điểm KHÔNG bỏ chọn — bấm nút cỡ/màu/phân số rồi ĐỒNG Ý vẫn áp vào phần đã chọn
            ClearSelectionOnLostFocus = false, IsInactiveSelectionHighlightEnabled = true
        };
        // Danh sách phông có lọc (gõ để tìm, không phải kéo)
        font = new AutoCompleteBox { Width = 190, FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 0, MaxDropDownHeight = 320, Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
        color = new ComboBox { Width = 130, Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
        sym = new ComboBox { Width = 110, Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
        height = new TextBox { Width = 64, MinHeight = 26, Padding = new Thickness(5, 2, 5, 2), Margin = new Thickness(0, 0, 6, 4), VerticalAlignment = VerticalAlignment.Center };
        preview = new Image { Width = PvW, Height = PvH, Stretch = Stretch.Uniform };
        info = new TextBlock { Foreground = DlgUi.Err, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 2, 10, 0), IsVisible = false };

        // Defaults keep later arithmetic positive: the preview scale cap divides by baseH, and Mx
        // needs a non-zero base height.
        baseH = h > 0 ? h : 2.5;
        baseFont = string.IsNullOrEmpty(styleFont) ? "Arial" : styleFont;
        srcStyle = style;             // kiểu chữ của thực thể — xem trước cần đúng phông/tỷ lệ
        original = value ?? "";
        // Mx receives the display family, so SHX or file-name fonts become Arial in any \f codes
        // it writes.
        mx = new Mx(baseH, DisplayFamily(baseFont));
        // Normalized here as well, so the comparison in Current is not thrown off by \r\n versus
        // \n.
        disp0 = Norm(Mx.ToDisp(original));
        styleItem = Lang.T("(theo kiểu chữ)");
        Title = Lang.T("Sửa chữ nhiều dòng (MTEXT)");
        DlgUi.Resizable(this, 820, 580, 820, 460);
        box.Name = "text"; font.Name = "font"; height.Name = "height"; color.Name = "color"; sym.Name = "symbol"; preview.Name = "preview";
        box.Text = disp0;

        // ---- Dữ liệu trình đơn ----
        fonts.Add(styleItem);
        // Font enumeration failures are swallowed; names are de-duplicated case-insensitively and
        // sorted by the current culture.
        try { fonts.AddRange(SKFontManager.Default.FontFamilies.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)); } catch { }
        // Fallback names are used when enumeration produced nothing beyond the style entry.
        if (fonts.Count < 2) fonts.AddRange(new[] { "Arial", "Courier New", "Tahoma", "Times New Roman" });
        font.ItemsSource = fonts;
        font.Watermark = Lang.T("Phông…");
        ToolTip.SetTip(font, L("Phông cho phần chọn: gõ vài chữ để lọc rồi chọn trong danh sách, hoặc gõ tên rồi Enter (tên tệp .shx = phông SHX). Chữ mờ = phông đang dùng tại con trỏ.",
                               "Font for the selection: type a few letters to filter and pick from the list, or type a name and press Enter (a .shx file name = SHX font). The dimmed text = font in use at the caret."));
        ToolTip.SetTip(height, L("Cao chữ (đơn vị bản vẽ) cho phần chọn — Enter = áp dụng",
                                 "Text height (drawing units) for the selection — Enter = apply"));
        var colors = new List<string> { Lang.T("Màu…"), Lang.T("Theo lớp") };
        // Color entries are laid out as 0 = placeholder, 1 = by layer, 2..10 = ACI 1..9 in Acis
        // order, then "other color"; the SelectionChanged handler depends on this order.
        for (int i = 0; i < Acis.Length; i++) colors.Add(Acis[i] + " " + Lang.T(AciNames[i]));
        colors.Add(Lang.T("Màu khác…"));
        color.ItemsSource = colors; color.SelectedIndex = 0;
        // Index 0 is a placeholder prompt; entries 1..n map to Syms[0..n-1].
        var syms = new List<string> { Lang.T("Ký hiệu…") }; syms.AddRange(Syms); sym.ItemsSource = syms; sym.SelectedIndex = 0;

        // Thanh trên: phông, cao, 5 kiểu, màu, phân số, ký hiệu.
        var bar = new WrapPanel { Margin = new Thickness(10, 10, 10, 0) };
        bar.Children.Add(font);
        bar.Children.Add(new TextBlock { Text = L("Cao", "Height"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 4) });
        bar.Children.Add(height);
        // Tog also adds each button to the bar, so the order of these calls is the order of the
        // buttons on screen.
        bB = Tog(bar, "B", Lang.T("Đậm (Ctrl+B)"), "bold"); bB.FontWeight = FontWeight.Bold;
        bI = Tog(bar, "I", Lang.T("Nghiêng (Ctrl+I)"), "italic"); bI.FontStyle = FontStyle.Italic;
        bU = Tog(bar, "U", Lang.T("Gạch dưới (Ctrl+U)"), "underline");
        bO = Tog(bar, "Ō", Lang.T("Gạch trên"), "overline");
        bK = Tog(bar, "S̶", Lang.T("Gạch giữa"), "strike"); bK.Margin = new Thickness(0, 0, 6, 4);
        bar.Children.Add(color);
        // Nút phân số: bôi "a/b", "a^b" hoặc "a#b" rồi bấm
        var stack = new Button { Content = "a/b", MinWidth = 34, MinHeight = 28, Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 4), Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Name = "stack" };
        ToolTip.SetTip(stack, Lang.T("Phân số: chọn \"a/b\", \"a^b\" hoặc \"a#b\" rồi bấm"));
        bar.Children.Add(stack);
        bar.Children.Add(sym);

        var hint = new TextBlock
        {
            Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 10, 0),
            Text = Lang.T("Enter = xuống dòng (\\P). Cao chữ gốc ") + F(baseH) + Lang.T(" — ô Cao đổi phần chọn (Enter).") + " "
              + L("Ô soạn hiện mã MTEXT: { } nhóm, \\L gạch dưới, \\O gạch trên, \\K gạch giữa, \\H…; cao, \\f…; phông, \\C…; màu, \\S…; phân số — ký tự \\ { } gõ \\\\ \\{ \\}. Các nút bọc mã quanh phần chọn (không chọn gì: chèn nhóm trống để gõ tiếp). Ctrl+Enter = Đồng ý.",
                  "The box shows MTEXT codes: { } group, \\L underline, \\O overline, \\K strikethrough, \\H…; height, \\f…; font, \\C…; color, \\S…; stack — type \\\\ \\{ \\} for the characters \\ { }. The buttons wrap codes around the selection (nothing selected: insert an empty group to type into). Ctrl+Enter = OK.")
        };
        var card = new Border
        {
            BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 48)),
            Margin = new Thickness(10, 2, 10, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Child = preview
        };
        var ok = DlgUi.Btn("Đồng ý", false, false); ok.Name = "ok";
        ToolTip.SetTip(ok, "Ctrl+Enter");
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        var panel = new DockPanel { LastChildFill = true };
        var okBar = DlgUi.Bar(ok, cancel);
        var lblPv = new TextBlock { Text = Lang.T("Xem trước:"), Margin = new Thickness(10, 8, 10, 2) };
        DockPanel.SetDock(bar, Dock.Top);
        panel.Children.Add(bar);
        DockPanel.SetDock(okBar, Dock.Bottom);
        panel.Children.Add(okBar);
        DockPanel.SetDock(info, Dock.Bottom);
        panel.Children.Add(info);
        DockPanel.SetDock(card, Dock.Bottom);
        panel.Children.Add(card);
        DockPanel.SetDock(lblPv, Dock.Bottom);
        panel.Children.Add(lblPv);
        DockPanel.SetDock(hint, Dock.Bottom);
        panel.Children.Add(hint);
        panel.Children.Add(box);
        Content = panel;

        // Every toolbar action acts on the box's current selection; the box keeps that selection
        // when it loses focus.
        bB.Click += (s, a) => Do(mx.Bold);
        bI.Click += (s, a) => Do(mx.Italic);
        bU.Click += (s, a) => Deco('U');
        bO.Click += (s, a) => Deco('O');
        bK.Click += (s, a) => Deco('K');
        stack.Click += (s, a) => StackSel(false);
        // Closing the drop-down applies a font only when the typed text exactly matches a list
        // entry (case-insensitive), so dismissing the list with partial text changes nothing.
        font.DropDownClosed += (s, a) => FontChosen(true);
        // Enter khi danh sách đóng: lấy chữ đang gõ làm phông (trùng tên trong danh sách, hoặc tên tệp .shx).
        font.AddHandler(InputElement.KeyDownEvent, (s, a) =>
        {
            if (a.Key == Key.Enter && !font.IsDropDownOpen) { a.Handled = true; FontChosen(false); }
        }, RoutingStrategies.Tunnel);
        // Enter applies the typed height to the selection; the event is marked handled so it does
        // not reach the dialog's shortcut handler as a plain key.
        height.KeyDown += (s, a) => { if (a.Key == Key.Enter) { a.Handled = true; ApplyHeight(); } };
        // On leaving the box the height is applied only if the text differs from what was last
        // written into it, so simply tabbing through does not add codes.
        height.LostFocus += (s, a) => { if ((height.Text ?? "") != heightShown) ApplyHeight(); };
        color.SelectionChanged += (s, a) =>
        {
            // Shifts past the placeholder: i = 0 is by layer, 1..9 are ACI entries, 10 opens the
            // color dialog. For example SelectedIndex 4 gives i = 3, and PickColor uses Acis[2] =
            // 3.
            int i = color.SelectedIndex - 1;
            if (i < 0) return;
            // The reset to the placeholder is posted rather than done inside the handler; when it
            // fires SelectionChanged again, i is -1 and the handler returns early.
            Dispatcher.UIThread.Post(() => { color.SelectedIndex = 0; PickColor(i); box.Focus(); });
        };
        sym.SelectionChanged += (s, a) =>
        {
            int i = sym.SelectedIndex;
            if (i <= 0 || i > Syms.Length) return;
            // Inserts only the part before the first space, e.g. "Ø  %%c" inserts "Ø"; entries
            // with no space insert themselves whole.
            string ins = Syms[i - 1].Split(' ')[0];
            Dispatcher.UIThread.Post(() => { sym.SelectedIndex = 0; InsertText(ins); box.Focus(); });
        };
        ok.Click += (s, a) => Accept(); cancel.Click += (s, a) => Close();
        // Typing queues a preview; busy is set while Put rewrites the text, because Put queues its
        // own preview afterwards.
        box.TextChanging += (s, a) => { if (!busy) QueuePreview(); };
        // Any caret or selection move refreshes the toolbar state to match the format there.
        box.PropertyChanged += (s, a) => { if (a.Property == TextBox.SelectionStartProperty || a.Property == TextBox.SelectionEndProperty) ShowSel(); };
        box.GotFocus += (s, a) => ShowSel();
        // Registered on the window with tunnel routing, so the shortcuts are seen before the text
        // box can take Ctrl+Enter or Ctrl+B as input.
        AddHandler(InputElement.KeyDownEvent, OnKeys, RoutingStrategies.Tunnel);
        // The whole text starts selected, so a first button press formats everything.
        Opened += (s, a) => { box.Focus(); box.SelectAll(); ShowSel(); ShowPreview(); };
        // Fills the toolbar state once at construction, before the window opens.
        ShowSel();
    }

    /// <summary>
    /// Creates a non-focusable toggle, so clicking it leaves focus and selection in the text box.
    /// </summary>
    private static ToggleButton Tog(Panel bar, string text, string tip, string name)
    {
        var t = new ToggleButton
        {
            Content = text, MinWidth = 34, MinHeight = 28, Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 4, 4), Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Name = name
        };
        ToolTip.SetTip(t, tip);
        bar.Children.Add(t);
        return t;
    }

    /// <summary>Phím tắt: Ctrl+Enter = Đồng ý, Ctrl+B/I/U = đậm/nghiêng/gạch dưới.</summary>
    private void OnKeys(object sender, KeyEventArgs e)
    {
        var m = e.KeyModifiers;
        // Requires Ctrl or Meta and rejects any combination that includes Alt.
        if ((m & (KeyModifiers.Control | KeyModifiers.Meta)) == 0 || (m & KeyModifiers.Alt) != 0) return;
        switch (e.Key)
        {
            case Key.Enter: e.Handled = true; Accept(); break;
            case Key.B: e.Handled = true; Do(mx.Bold); break;
            case Key.I: e.Handled = true; Do(mx.Italic); break;
            case Key.U: e.Handled = true; Deco('U'); break;
        }
    }

    /// <summary>
    /// Stores the result before setting DialogResult, so the caller can read Result once the dialog
    /// reports success.
    /// </summary>
    private void Accept()
    {
        Result = Current();
        DialogResult = true;
    }

    /// <summary>Mã MTEXT hiện tại; chưa sửa gì thì trả lại nguyên mã gốc.</summary>
    public string Current()
    {
        // When the normalized text equals disp0 the original code is returned as given; otherwise
        // newlines are converted back to \P.
        string t = box.Text ?? "";
        return Norm(t) == disp0 ? original : Mx.ToCode(t);
    }

    /// <summary>
    /// Exposes the editing box itself to code in the same assembly.
    /// </summary>
    internal TextBox Box { get { return box; } }

    // ---- Dùng cho kiểm thử ----
    public void TestSetText(string mtext)
    {
        // Loads new text through Put with the caret at 0, so the busy guard and ShowSel apply as
        // for a real edit; the preview is drawn at once instead of queued.
        Put(new Mx.Res { Text = Mx.ToDisp(mtext ?? ""), A = 0, B = 0 });
        ShowPreview();
    }

    public string TestText { get { return box.Text ?? ""; } }

    public void TestSelect(int start, int length)
    {
        // Clamps the requested range into the text; a negative length becomes an empty selection
        // at start.
        int n = (box.Text ?? "").Length;
        int a = Math.Max(0, Math.Min(n, start));
        int b = Math.Max(a, Math.Min(n, start + Math.Max(0, length)));
        // The caret is placed at the end first, then the selection bounds are set.
        box.CaretIndex = b;
        box.SelectionStart = a;
        box.SelectionEnd = b;
        ShowSel();
    }

    public void TestSelectAll() { TestSelect(0, (box.Text ?? "").Length); }

    /// <summary>
    /// These test wrappers render the preview synchronously, so a check right after them sees the
    /// new image without waiting for the dispatcher.
    /// </summary>
    public bool TestBold() { bool r = Do(mx.Bold); ShowPreview(); return r; }
    public bool TestItalic() { bool r = Do(mx.Italic); ShowPreview(); return r; }
    public bool TestDeco(char kind) { bool r = Deco(kind); ShowPreview(); return r; }

    public bool TestHeight(double h)
    {
        // Writing heightShown too means a later LostFocus on the height box does not apply the
        // same height a second time.
        height.Text = F(h);
        heightShown = height.Text;
        // A non-positive height short-circuits and leaves the text unchanged.
        bool r = h > 0 && Do((t, a, b) => mx.SetHeight(t, a, b, h));
        ShowPreview();
        return r;
    }

    public bool TestAci(short i) { bool r = SetColor(i, -1); ShowPreview(); return r; }
    /// <summary>
    /// The color is packed as B&lt;&lt;16 | G&lt;&lt;8 | R, the same layout PickColor uses; for
    /// example pure red (255, 0, 0) packs to 255.
    /// </summary>
    public bool TestRgb(byte r, byte g, byte b) { bool ok = SetColor(-1, b << 16 | g << 8 | r); ShowPreview(); return ok; }
    public bool TestStack() { bool r = StackSel(true); ShowPreview(); return r; }

    public bool TestFont(string fam)
    {
        // An empty or null family maps to the style entry, which clears the font override.
        bool r = ApplyFont(string.IsNullOrEmpty(fam) ? styleItem : fam);
        ShowPreview();
        return r;
    }

    public void TestSymbol(string s) { InsertText(s ?? ""); ShowPreview(); }

    /// <summary>
    /// True only after a successful render that actually drew something.
    /// </summary>
    public bool TestHasPreview { get { return hasInk && preview.Source != null; } }

    public string TestCurrent { get { return Current(); } }

    public void TestOk() { Accept(); }

    /// <summary>
    /// Invariant format with up to three decimals: 2.5 gives "2.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Turns \r\n and lone \r into \n so text comparisons ignore line-ending style.
    /// </summary>
    private static string Norm(string s) { return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n'); }

    /// <summary>Tên phông để dựng chữ: phông .SHX hay tên tệp có phần mở rộng thì dùng Arial.</summary>
    private static string DisplayFamily(string f) { return string.IsNullOrEmpty(f) || f.EndsWith(".shx", StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(f) != f ? "Arial" : f; }

    /// <summary>Áp dụng biến đổi lên (chữ, phần chọn); dán kết quả và phần chọn mới vào hộp.</summary>
    private bool Do(Func<string, int, int, Mx.Res> op)
    {
        Mx.Res r = null;
        try { r = op(box.Text ?? "", box.SelectionStart, box.SelectionEnd); }
        catch (Exception ex)
        {
            info.Text = L("Lỗi: ", "Error: ") + ex.Message;
            info.IsVisible = true;
        }
        if (r != null) Put(r); else ShowSel();
        return r != null;
    }

    /// <summary>
    /// Writes a transform result into the box; busy suppresses the TextChanging and ShowSel
    /// handlers while text and selection are half-updated, and both run once at the end.
    /// </summary>
    private void Put(Mx.Res r)
    {
        busy = true;
        try
        {
            box.Text = r.Text;
            // The caret goes to the end of the new range before the selection is set, matching
            // TestSelect.
            box.CaretIndex = r.B;
            box.SelectionStart = r.A;
            box.SelectionEnd = r.B;
        }
        finally { busy = false; }
        ShowSel();
        QueuePreview();
    }

    private bool Deco(char kind) { return Do((t, a, b) => mx.Toggle(t, a, b, kind)); }

    private bool SetColor(short aci, int rgb) { return Do((t, a, b) => mx.SetColor(t, a, b, aci, rgb)); }

    private void InsertText(string ins) { Do((t, a, b) => Mx.Ins(t, a, b, ins)); }

    /// <summary>
    /// Accepts a comma as the decimal mark ("3,5" becomes 3.5); unparsable, zero, negative or NaN
    /// input returns false and leaves heightShown unchanged.
    /// </summary>
    private bool ApplyHeight()
    {
        if (!double.TryParse((height.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double hv) || !(hv > 0)) return false;
        bool r = Do((t, a, b) => mx.SetHeight(t, a, b, hv));
        // Records what the box holds, so a LostFocus right after Enter does not apply it again.
        heightShown = height.Text ?? "";
        return r;
    }

    /// <summary>
    /// exactOnly accepts only a case-insensitive exact match; otherwise the first entry starting
    /// with the text wins, then the first containing it, and with no match the raw text is used,
    /// which lets a typed .shx file name through.
    /// </summary>
    private void FontChosen(bool exactOnly)
    {
        string name = (font.Text ?? "").Trim();
        if (name.Length == 0) return;
        string hit = fonts.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        if (hit == null && exactOnly) return;
        if (hit == null)
            hit = fonts.FirstOrDefault(x => x.StartsWith(name, StringComparison.OrdinalIgnoreCase))
               ?? fonts.FirstOrDefault(x => x.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        ApplyFont(hit ?? name);
        // Clearing the text is posted so the drop-down's own handling finishes first; the emptied
        // box then shows the watermark, the font at the caret.
        Dispatcher.UIThread.Post(() => { font.Text = ""; box.Focus(); });
    }

    private bool ApplyFont(string name)
    {
        // The style entry maps to a null font, so SetFont removes the override; a name ending in
        // .shx is written as an SHX \F code.
        bool byStyle = name == styleItem;
        bool shx = !byStyle && name.EndsWith(".shx", StringComparison.OrdinalIgnoreCase);
        string fn = byStyle ? null : name;
        return Do((t, a, b) => mx.SetFont(t, a, b, fn, shx));
    }

    /// <summary>
    /// i comes from the color list with the placeholder removed: 0 = by layer (no ACI, no RGB,
    /// written as \C256;), 1..9 = Acis entries, anything else opens the color dialog.
    /// </summary>
    private void PickColor(int i)
    {
        if (i == 0) { SetColor(-1, -1); return; }
        if (i <= Acis.Length) { SetColor(Acis[i - 1], -1); return; }
        var c = ColorDialog.Pick(this, new ACadSharp.Color(1), false);
        if (!c.HasValue) return;
        // An index in 1..255 from the dialog is used as an ACI color; otherwise a true color is
        // packed as B<<16 | G<<8 | R.
        if (c.Value.Index > 0 && c.Value.Index < 256) { SetColor(c.Value.Index, -1); return; }
        if (c.Value.IsTrueColor) SetColor(-1, c.Value.B << 16 | c.Value.G << 8 | c.Value.R);
    }

    private bool StackSel(bool quiet)
    {
        // Fraction decides by itself whether to stack "a/b" or unstack an existing \S code.
        var r = Mx.Fraction(box.Text ?? "", box.SelectionStart, box.SelectionEnd);
        if (r == null)
        {
            // quiet suppresses this message box, so tests can call it without a modal dialog.
            if (!quiet) Dlg.Msg(Lang.T("Chọn chữ dạng \"a/b\", \"a^b\" hoặc \"a#b\" rồi bấm Phân số"), Title, this, DlgIcon.None);
            return false;
        }
        Put(r);
        return true;
    }

    /// <summary>Cập nhật ô cao, phông và các nút kiểu theo định dạng tại phần chọn.</summary>
    private void ShowSel()
    {
        // Skipped while Put is rewriting the box and until the toggle buttons exist.
        if (busy || bB == null) return;
        try
        {
            string t = box.Text ?? "";
            // Orders and clamps the selection ends, because SelectionStart can be past
            // SelectionEnd after a backward drag.
            int a = Math.Max(0, Math.Min(t.Length, Math.Min(box.SelectionStart, box.SelectionEnd)));
            int b = Math.Max(a, Math.Min(t.Length, Math.Max(box.SelectionStart, box.SelectionEnd)));
            // The format is read at the first real character of the selection, skipping braces and
            // codes, so selecting "{\H3;ab}" reports height 3.
            var f = mx.FmtAt(t, Mx.FirstText(t, a, b));
            // Not overwritten while the user is typing a value into the height box.
            if (!height.IsFocused)
            {
                // Rounded to four places, then shown with at most three.
                string hs = F(Math.Round(f.H, 4));
                if ((height.Text ?? "") != hs) height.Text = hs;
                heightShown = hs;
            }
            // The watermark, not the text, shows the font at the caret; with no \f code in effect
            // it shows the prompt.
            string fn = string.IsNullOrEmpty(f.Font) ? Lang.T("Phông…") : f.Font;
            if (font.Watermark != fn) font.Watermark = fn;
            bB.IsChecked = f.Bold;
            bI.IsChecked = f.Ital;
            bU.IsChecked = f.U;
            bO.IsChecked = f.O;
            bK.IsChecked = f.K;
        }
        catch { }
    }

    /// <summary>Gom các lần đổi chữ liền nhau thành một lần dựng xem trước.</summary>
    private void QueuePreview()
    {
        if (previewQueued) return;
        previewQueued = true;
        // Background priority lets pending input and layout run first, so a burst of keystrokes
        // produces one render.
        Dispatcher.UIThread.Post(() => { previewQueued = false; ShowPreview(); }, DispatcherPriority.Background);
    }

    /// <summary>Kiểu chữ cho bản vẽ xem trước: chép phông/tỷ lệ của kiểu chữ gốc, không có thì theo phông gốc.</summary>
    private ACadSharp.Tables.TextStyle PreviewStyle(ACadSharp.CadDocument doc)
    {
        // Builds the style for the preview drawing in one of three ways: a copy of the entity's
        // style, the base font as a file name when it is SHX or file-like, or ACAD extended data
        // naming the base font family.
        try
        {
            var st = new ACadSharp.Tables.TextStyle("LORLEFEN_XEMTRUOC");
            if (srcStyle != null)
            {
                st.Filename = srcStyle.Filename ?? "";
                st.BigFontFilename = srcStyle.BigFontFilename;
                st.Width = srcStyle.Width > 0 ? srcStyle.Width : 1;
                st.ObliqueAngle = srcStyle.ObliqueAngle;
                // Copies the ACAD records into a new list, so the preview style does not share its
                // record list with the source style.
                if (srcStyle.ExtendedData.TryGet("ACAD", out ACadSharp.XData.ExtendedData xd))
                    st.ExtendedData.Add("ACAD", new ACadSharp.XData.ExtendedData(xd.Records.ToList()));
            }
            else if (DisplayFamily(baseFont) != baseFont)
                st.Filename = baseFont;
            else
                st.ExtendedData.Add("ACAD", new ACadSharp.XData.ExtendedData(new List<ACadSharp.XData.ExtendedDataRecord>
                {
                    new ACadSharp.XData.ExtendedDataString(baseFont),
                    new ACadSharp.XData.ExtendedDataInteger32(34)
                }));
            // The style is registered in the throw-away document; any failure returns null, and
            // the entity then keeps its default style.
            doc.TextStyles.Add(st);
            return st;
        }
        catch { return null; }
    }

    // ---- Xem trước: dựng chữ thật bằng đúng bộ dựng bản vẽ (CadScene + SceneRenderer) ----
    private void ShowPreview()
    {
        // Builds a fresh one-entity document on each call, so nothing from earlier previews
        // survives.
        hasInk = false;
        try
        {
            var pv = new ACadSharp.CadDocument();
            var style = PreviewStyle(pv);
            var ent = new ACadSharp.Entities.MText
            {
                InsertPoint = new CSMath.XYZ(0, 0, 0), Height = baseH,
                RectangleWidth = PreviewWidth > 0 ? PreviewWidth : 0,
                AttachmentPoint = ACadSharp.Entities.AttachmentPointType.TopLeft,
                Value = Mx.ToCode(box.Text ?? ""), LineSpacingStyle = ACadSharp.Entities.LineSpacingStyleType.AtLeast, LineSpacing = 1.0
            };
            if (style != null) ent.Style = style;
            pv.Entities.Add(ent);
            var sc = CadScene.From(pv, "xem trước");
            // Renders at twice the display size for sharper text; the Image scales it down.
            int W = PvW * 2, H = PvH * 2;
            using (var bmp = new SKBitmap(W, H, false))
            using (var g = new SKCanvas(bmp))
            {
                g.Clear(SceneRenderer.Background);
                if (sc.Scene.VisibleExtents(out double xn, out double yn, out double xx, out double yx))
                {
                    double margin = 16;
                    // Scale in pixels per drawing unit: the extents must fit inside a 16-pixel
                    // margin, and the cap of 56/baseH keeps base-height text from exceeding 56
                    // pixels. For example baseH 2.5 caps K at 22.4. The 1e-9 floor avoids dividing
                    // by zero for empty extents.
                    double K = Math.Min(Math.Min((W - 2 * margin) / Math.Max(xx - xn, 1e-9), (H - 2 * margin) / Math.Max(yx - yn, 1e-9)), 56 / baseH);
                    // The view centre is chosen so the left edge xn lands exactly margin pixels
                    // from the left and the top yx margin pixels from the top, since screen x =
                    // W/2 − (Cx − xn)·K = margin.
                    var vx = new ViewXf { W = W, H = H, K = K, Cx = xn + ((W / 2.0 - margin) / K), Cy = yx - ((H / 2.0 - margin) / K) };
                    SceneRenderer.Render(g, sc.Scene, vx, null, null, true, 1.0);
                    hasInk = true;
                }
                // Converted while the SkiaSharp bitmap is still alive, before the using blocks
                // dispose it.
                preview.Source = AvaUi.ToBitmap(bmp);
            }
            info.IsVisible = false;
        }
        catch (Exception ex)
        {
            // A failed render clears the image and shows the reason in the info line.
            preview.Source = null;
            info.Text = Lang.T("Không dựng được ảnh xem trước: ") + ex.Message;
            info.IsVisible = true;
        }
    }

    /// <summary>
    /// ACI indices 1..9, parallel to AciNames; the color list and PickColor both index into this
    /// array.
    /// </summary>
    private static readonly short[] Acis = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
    private static readonly string[] AciNames = { "Đỏ", "Vàng", "Xanh lá", "Xanh lơ", "Xanh dương", "Tím", "Trắng / đen", "Xám", "Xám nhạt" };
    /// <summary>
    /// Each entry's text before the first space is what gets inserted.
    /// </summary>
    private static readonly string[] Syms = { "Ø  %%c", "°  %%d", "±  %%p", "²", "³", "≈", "≤", "≥", "≠", "×", "Δ", "φ", "∞" };

    // ================= PHÉP BIẾN ĐỔI — THUẦN TRÊN MÃ MTEXT =================
    internal sealed class Mx
    {
        /// <summary>
        /// Base height: the format FmtAt reports where no \H code applies.
        /// </summary>
        public readonly double H;
        /// <summary>
        /// Font family written into \f codes when the target format has no explicit font.
        /// </summary>
        public readonly string Family;
        /// <summary>
        /// A private-use Unicode character appended after the parsed prefix so FmtAt can find the
        /// span where the position falls.
        /// </summary>
        private const char Mark = '\uE000';
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Result of a transform: the new text plus the selection [A, B) to show in it.
        /// </summary>
        public sealed class Res
        {
            public string Text;
            public int A;
            public int B;
        }

        public Mx(double baseH, string family)
        {
            H = baseH > 0 ? baseH : 2.5;
            Family = string.IsNullOrEmpty(family) ? "Arial" : family;
        }

        /// <summary>Mã MTEXT → chữ hiện trong ô soạn (\P thành xuống dòng).</summary>
        public static string ToDisp(string code)
        {
            string t = code ?? "";
            var sb = new StringBuilder(t.Length);
            for (int i = 0; i < t.Length;)
            {
                if (t[i] == '\\' && i + 1 < t.Length && t[i + 1] == 'P') { sb.Append('\n'); i += 2; }
                else { int n = TokLen(t, i); sb.Append(t, i, n); i += n; }
            }
            return sb.ToString();
        }

        /// <summary>Chữ trong ô soạn → mã MTEXT (xuống dòng thành \P).</summary>
        public static string ToCode(string disp) { return (disp ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\\P"); }

        /// <summary>Độ dài mã định dạng bắt đầu tại i (0 nếu không phải mã định dạng).</summary>
        public static int CodeLen(string t, int i)
        {
            if (i + 1 >= t.Length || t[i] != '\\') return 0;
            char c = t[i + 1];
            if ("LlOoKk".IndexOf(c) >= 0) return 2;
            if ("HWQTACcfF".IndexOf(c) < 0) return 0;
            int semi = t.IndexOf(';', i + 2);
            return semi >= 0 ? semi - i + 1 : 0;
        }

        /// <summary>Độ dài một đơn vị không tách được tại i (ký tự, mã, phân số \S…;).</summary>
        public static int TokLen(string t, int i)
        {
            if (t[i] != '\\' || i + 1 >= t.Length) return 1;
            int n = CodeLen(t, i);
            if (n > 0) return n;
            char c = t[i + 1];
            if (c == 'S' || c == 'p')
            {
                int semi = t.IndexOf(';', i + 2);
                return semi >= 0 ? semi - i + 1 : t.Length - i;
            }
            return 2;
        }

        /// <summary>Nới phần chọn ra biên các đơn vị để không cắt giữa mã.</summary>
        public static void Snap(string t, ref int a, ref int b)
        {
            if (a > b) { int s = a; a = b; b = s; }
            if (a < 0) a = 0;
            if (b > t.Length) b = t.Length;
            if (a > b) a = b;
            // Only tokens starting before b can contain either end, so the scan stops there.
            for (int i = 0; i < t.Length && i < b;)
            {
                int n = TokLen(t, i);
                if (a > i && a < i + n) a = i;
                if (b > i && b < i + n) b = i + n;
                i += n;
            }
        }

        /// <summary>Vị trí chữ đầu tiên trong [a, b) sau các ngoặc và mã định dạng.</summary>
        public static int FirstText(string t, int a, int b)
        {
            int i = a;
            while (i < b)
            {
                if (t[i] == '{' || t[i] == '}') { i++; continue; }
                int n = CodeLen(t, i);
                if (n == 0 && t[i] == '\\' && i + 1 < t.Length && t[i + 1] == 'p') n = TokLen(t, i);
                if (n == 0) break;
                i += n;
            }
            return Math.Min(i, b);
        }

        /// <summary>
        /// True when braces within [a, b) pair up, no '}' closes a brace opened outside the range,
        /// and no token runs past b.
        /// </summary>
        private static bool Balanced(string t, int a, int b)
        {
            int depth = 0;
            for (int i = a; i < b;)
            {
                if (t[i] == '{') { depth++; i++; }
                else if (t[i] == '}') { if (--depth < 0) return false; i++; }
                else
                {
                    int n = TokLen(t, i);
                    if (i + n > b) return false;
                    i += n;
                }
            }
            return depth == 0;
        }

        /// <summary>
        /// Index of the innermost '{' still open at pos, or -1; a stray '}' with nothing open is
        /// ignored.
        /// </summary>
        private static int OpenBrace(string t, int pos)
        {
            var stk = new Stack<int>();
            for (int i = 0; i < pos && i < t.Length;)
            {
                if (t[i] == '{') { stk.Push(i); i++; }
                else if (t[i] == '}') { if (stk.Count > 0) stk.Pop(); i++; }
                else i += TokLen(t, i);
            }
            return stk.Count > 0 ? stk.Peek() : -1;
        }

        /// <summary>
        /// True when [a, b) consists entirely of whole format codes, including when it is empty.
        /// </summary>
        private static bool OnlyCodes(string t, int a, int b)
        {
            for (int i = a; i < b;)
            {
                int n = CodeLen(t, i);
                if (n == 0 || i + n > b) return false;
                i += n;
            }
            return true;
        }

        /// <summary>
        /// True when s has a format code outside any brace it contains; such a code would leak into
        /// following text unless the replacement is wrapped in a group.
        /// </summary>
        private static bool BareCodes(string s)
        {
            int depth = 0;
            for (int i = 0; i < s.Length;)
            {
                if (s[i] == '{') { depth++; i++; }
                else if (s[i] == '}') { depth--; i++; }
                else
                {
                    int n = CodeLen(s, i);
                    if (n > 0)
                    {
                        if (depth <= 0) return true;
                        i += n;
                    }
                    else i += TokLen(s, i);
                }
            }
            return false;
        }

        /// <summary>
        /// True when s holds at least one character that is not a brace or a code.
        /// </summary>
        private static bool HasText(string s) { return FirstText(s, 0, s.Length) < s.Length; }

        /// <summary>Định dạng đang có hiệu lực tại vị trí pos.</summary>
        public MTextCodec.Fmt FmtAt(string t, int pos)
        {
            t = t ?? "";
            if (pos < 0) pos = 0;
            if (pos > t.Length) pos = t.Length;
            var lines = MTextCodec.Parse(t.Substring(0, pos) + Mark, H);
            for (int li = lines.Count - 1; li >= 0; li--)
                for (int si = lines[li].Count - 1; si >= 0; si--)
                {
                    var sp = lines[li][si];
                    if (sp.F != null && sp.Stack == 0 && sp.Text != null && sp.Text.IndexOf(Mark) >= 0) return sp.F.Clone();
                }
            return new MTextCodec.Fmt { H = H };
        }

        /// <summary>
        /// At most six decimals, invariant culture: 2.5 gives "2.5".
        /// </summary>
        private static string N(double v) { return Math.Round(v, 6).ToString("0.######", CI); }

        /// <summary>
        /// Prefixes the name with F or f, so the same name as SHX and as family compares unequal;
        /// "" means the default font.
        /// </summary>
        private static string FontKey(MTextCodec.Fmt f) { return string.IsNullOrEmpty(f.Font) ? "" : (f.Shx ? "F" : "f") + f.Font; }

        /// <summary>
        /// ACI below 0 or 256 counts as no ACI: the key is "c" plus the packed RGB, or "" if there
        /// is none; otherwise "C" plus the index. For example ACI 3 gives "C3" and RGB 255 gives
        /// "c255".
        /// </summary>
        private static string ColKey(MTextCodec.Fmt f)
        {
            if (f.Aci < 0 || f.Aci == 256) return f.Rgb < 0 ? "" : "c" + f.Rgb.ToString(CI);
            return "C" + f.Aci.ToString(CI);
        }

        /// <summary>Mã cần ghi để đổi định dạng a thành b.</summary>
        public string Diff(MTextCodec.Fmt a, MTextCodec.Fmt b)
        {
            var sb = new StringBuilder();
            bool shx = b.Shx && !string.IsNullOrEmpty(b.Font);
            if (FontKey(a) != FontKey(b) || (!shx && (a.Bold != b.Bold || a.Ital != b.Ital)))
            {
                if (shx) sb.Append("\\F").Append(b.Font).Append(';');
                else sb.Append("\\f").Append(string.IsNullOrEmpty(b.Font) ? Family : b.Font).Append("|b").Append(b.Bold ? 1 : 0).Append("|i").Append(b.Ital ? 1 : 0).Append("|c0|p34;");
            }
            if (b.H > 0 && Math.Abs(b.H - a.H) > 1e-9) sb.Append("\\H").Append(N(b.H)).Append(';');
            string ca = ColKey(a), cb = ColKey(b);
            if (ca != cb)
            {
                if (cb.Length == 0) sb.Append("\\C256;");
                else sb.Append('\\').Append(cb).Append(';');
            }
            if (Math.Abs(b.Wf - a.Wf) > 1e-9) sb.Append("\\W").Append(N(b.Wf)).Append(';');
            if (Math.Abs(b.Obl - a.Obl) > 1e-9) sb.Append("\\Q").Append(N(b.Obl)).Append(';');
            if (Math.Abs(b.Track - a.Track) > 1e-9) sb.Append("\\T").Append(N(b.Track)).Append(';');
            // Vertical alignment is written only for a known target value of 0 or more.
            if (b.VA != a.VA && b.VA >= 0) sb.Append("\\A").Append(b.VA.ToString(CI)).Append(';');
            if (a.U != b.U) sb.Append(b.U ? "\\L" : "\\l");
            if (a.O != b.O) sb.Append(b.O ? "\\O" : "\\o");
            if (a.K != b.K) sb.Append(b.K ? "\\K" : "\\k");
            return sb.ToString();
        }

        /// <summary>Viết lại một mã \f theo định dạng đích (đậm/nghiêng/phông); "" = bỏ mã.</summary>
        private string Refont(string raw, char kind, MTextCodec.Fmt tg)
        {
            var parts = raw.Split('|');
            string name = parts[0];
            bool bold = false, ital = false;
            var rest = new StringBuilder();
            for (int i = 1; i < parts.Length; i++)
            {
                string p = parts[i];
                if (p == "b1") bold = true;
                else if (p == "b0") bold = false;
                else if (p == "i1") ital = true;
                else if (p == "i0") ital = false;
                else rest.Append('|').Append(p);
            }
            if (kind == 'B') bold = tg.Bold;
            else if (kind == 'I') ital = tg.Ital;
            else
            {
                // For a font change, "" drops the code when the target is SHX (Diff writes \F
                // instead) or is the default font with no bold or italic left.
                if (tg.Shx && !string.IsNullOrEmpty(tg.Font)) return "";
                if (string.IsNullOrEmpty(tg.Font))
                {
                    if (!bold && !ital) return "";
                    name = Family;
                }
                else name = tg.Font;
            }
            // A blank name falls back to Family; with no extra parts kept, the fixed suffix from
            // Diff is appended.
            if (name.Trim().Length == 0) name = Family;
            return "\\f" + name + "|b" + (bold ? 1 : 0) + "|i" + (ital ? 1 : 0) + (rest.Length > 0 ? rest.ToString() : "|c0|p34") + ";";
        }

        /// <summary>Bỏ (hoặc viết lại) các mã cùng loại kind bên trong đoạn s.</summary>
        private string Strip(string s, char kind, MTextCodec.Fmt tg)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length;)
            {
                int n = CodeLen(s, i);
                if (n == 0)
                {
                    int k = TokLen(s, i);
                    sb.Append(s, i, k);
                    i += k;
                    continue;
                }
                char c = s[i + 1];
                bool drop = false;
                string rep = null;
                switch (kind)
                {
                    case 'U': drop = c == 'L' || c == 'l'; break;
                    case 'O': drop = c == 'O' || c == 'o'; break;
                    case 'K': drop = c == 'K' || c == 'k'; break;
                    case 'H': drop = c == 'H'; break;
                    case 'C': drop = c == 'C' || c == 'c'; break;
                    case 'B':
                    case 'I':
                    case 'F':
                        if (c == 'F') drop = kind == 'F';
                        else if (c == 'f') rep = Refont(s.Substring(i + 2, n - 3), kind, tg);
                        break;
                }
                if (rep != null) sb.Append(rep);
                else if (!drop) sb.Append(s, i, n);
                i += n;
            }
            return sb.ToString();
        }

        /// <summary>Áp dụng một thay đổi định dạng lên phần chọn [a, b): bôi đúng một nhóm thì sửa mã đầu nhóm,
        /// không chọn gì thì chèn nhóm trống, còn lại bọc từng đoạn giữa các ngoặc.</summary>
        public Res Apply(string t, int a, int b, char kind, Func<MTextCodec.Fmt, Action<MTextCodec.Fmt>> plan)
        {
            t = t ?? ""; Snap(t, ref a, ref b);
            var act = plan(FmtAt(t, FirstText(t, a, b)));
            if (Balanced(t, a, b))
            {
                // bôi cả một nhóm "{...}": lấy phần bên trong, sau các mã đầu nhóm
                if (b - a >= 2 && t[a] == '{' && t[b - 1] == '}' && Balanced(t, a + 1, b - 1))
                {
                    int p = a + 1;
                    while (p < b - 1) { int len = CodeLen(t, p); if (len == 0 || p + len > b - 1) break; p += len; }
                    a = p; b--;
                }
                int gr = OpenBrace(t, a);
                // The selection is the entire body of the innermost enclosing group: only codes
                // sit between its '{' and a, and its '}' follows b.
                if (gr >= 0 && OnlyCodes(t, gr + 1, a) && b < t.Length && t[b] == '}')
                {
                    // phần chọn là trọn thân một nhóm: viết lại mã đầu nhóm
                    var fOld = FmtAt(t, gr);
                    var pre = FmtAt(t, a);
                    act(pre);
                    var diff = Diff(fOld, pre);
                    var body = Strip(t.Substring(a, b - a), kind, pre);
                    // With no difference and no bare codes in the body the braces are removed
                    // entirely, so repeated toggling does not pile up empty groups.
                    bool add = diff.Length > 0 || BareCodes(body);
                    string rep = add ? "{" + diff + body + "}" : body;
                    // An identical result returns null, which Do treats as "no change".
                    if (rep == t.Substring(gr, b + 1 - gr)) return null;
                    // The new selection covers the body, after the '{' and the new codes when the
                    // group is kept.
                    int ns = gr + (add ? 1 + diff.Length : 0);
                    return new Res { Text = t.Substring(0, gr) + rep + t.Substring(b + 1), A = ns, B = ns + body.Length };
                }
            }
            // Empty selection: inserts "{codes}" with the caret inside. For example SetHeight(5)
            // at 3 in "abcdef" with base 2.5 gives "abc{\H5;}def" with the caret at 3 + 1 + 4 = 8.
            if (a >= b)
            {
                // không chọn gì: chèn nhóm trống để gõ tiếp
                var fOld = FmtAt(t, a); var fresh = fOld.Clone(); act(fresh);
                var diff = Diff(fOld, fresh);
                if (diff.Length == 0) return null;
                return new Res { Text = t.Substring(0, a) + "{" + diff + "}" + t.Substring(a), A = a + 1 + diff.Length, B = a + 1 + diff.Length };
            }
            // Phần chọn cắt ngang nhóm: chia theo các ngoặc lẻ, bọc riêng từng đoạn có chữ
            var bp = new List<int>();
            var stk = new Stack<int>();
            for (int i = a; i < b;)
            {
                if (t[i] == '{') { stk.Push(i); i++; }
                else if (t[i] == '}') { if (stk.Count > 0) stk.Pop(); else bp.Add(i); i++; }
                else i += TokLen(t, i);
            }
            bp.AddRange(stk); bp.Sort();
            var sb = new StringBuilder();
            int s = a, na = -1, nb = -1; bool changed = false;
            // Handles each segment between break points, plus the last one ending at b; only
            // segments with real characters are wrapped.
            for (int k = 0; k <= bp.Count; k++)
            {
                int e = k < bp.Count ? bp[k] : b;
                var seg = t.Substring(s, e - s);
                if (HasText(seg))
                {
                    var fOld = FmtAt(t, s); var fresh = fOld.Clone(); act(fresh);
                    var diff = Diff(fOld, fresh);
                    var rep = Strip(seg, kind, fresh);
                    if (diff.Length > 0 || rep != seg)
                    {
                        // After the new group, codes are added that restore the format originally
                        // in effect at e, unless the next character is '}' and that group ends
                        // anyway.
                        string pre = e < t.Length && t[e] == '}' ? "" : Diff(fOld, FmtAt(t, e));  // trả lại định dạng cho phần sau
                        bool add = diff.Length > 0 || BareCodes(rep);
                        // The selection is tracked exactly only when there is a single segment;
                        // otherwise it spans the whole rewritten range.
                        if (bp.Count == 0) { na = a + (add ? 1 + diff.Length : 0); nb = na + rep.Length; }
                        seg = (add ? "{" + diff + rep + "}" : rep) + pre; changed = true;
                    }
                }
                sb.Append(seg);
                // The break brace itself is copied unchanged and the next segment starts after it.
                if (k < bp.Count) { sb.Append(t[e]); s = e + 1; }
            }
            if (!changed) return null;
            if (nb < 0) { na = a; nb = a + sb.Length; }
            return new Res { Text = t.Substring(0, a) + sb.ToString() + t.Substring(b), A = na, B = nb };
        }

        /// <summary>
        /// A plain Family font with no bold, italic or SHX is reset to no font, so Diff and Refont
        /// treat it as the default and can drop the \f code.
        /// </summary>
        private void Fix(MTextCodec.Fmt f)
        {
            if (!f.Bold && !f.Ital && !f.Shx && string.Equals(f.Font, Family, StringComparison.OrdinalIgnoreCase)) f.Font = null;
        }

        /// <summary>Bật/tắt theo định dạng tại chữ đầu tiên của phần chọn.</summary>
        public Res Bold(string t, int a, int b) { return Apply(t, a, b, 'B', f0 => { bool on = !f0.Bold; return f => { f.Bold = on; Fix(f); }; }); }
        public Res Italic(string t, int a, int b) { return Apply(t, a, b, 'I', f0 => { bool on = !f0.Ital; return f => { f.Ital = on; Fix(f); }; }); }
        public Res Toggle(string t, int a, int b, char kind) { return Apply(t, a, b, kind, f0 => { bool on = !(kind == 'U' ? f0.U : kind == 'O' ? f0.O : f0.K); return f => { if (kind == 'U') f.U = on; else if (kind == 'O') f.O = on; else f.K = on; }; }); }
        /// <summary>
        /// Height ignores the current format and always sets h.
        /// </summary>
        public Res SetHeight(string t, int a, int b, double h) { return Apply(t, a, b, 'H', f0 => f => f.H = h); }
        /// <summary>
        /// Setting an ACI clears RGB; ACI -1 with an RGB gives a true color; both -1 mean no color
        /// code, written as \C256;.
        /// </summary>
        public Res SetColor(string t, int a, int b, short aci, int rgb) { return Apply(t, a, b, 'C', f0 => f => { f.Aci = aci; f.Rgb = aci >= 0 ? -1 : rgb; }); }
        /// <summary>
        /// An empty name clears the font; the SHX flag holds only together with a name.
        /// </summary>
        public Res SetFont(string t, int a, int b, string name, bool shx) { return Apply(t, a, b, 'F', f0 => f => { f.Font = string.IsNullOrEmpty(name) ? null : name; f.Shx = shx && !string.IsNullOrEmpty(name); }); }

        /// <summary>Tách/ghép phân số. Ghép: phần chọn "a/b", "a^b" hoặc "a#b" thành \Sa/b;.
        /// Tách: phần chọn đúng một phân số \S…; thì trả về chữ thường.</summary>
        public static Res Fraction(string t, int a, int b)
        {
            t = t ?? ""; Snap(t, ref a, ref b);
            if (a >= b) return null;
            var txt = t.Substring(a, b - a);
            string rep;
            if (txt.Length > 3 && txt[0] == '\\' && txt[1] == 'S' && TokLen(t, a) == b - a)
                rep = txt.Substring(2, txt.Length - 3).Replace("\\^", "^").Replace("\\/", "/").Replace("\\#", "#");
            else
            {
                int i = txt.IndexOfAny(new[] { '^', '/', '#' });
                // Rejected when the separator is first or last, or when the text has a line break,
                // backslash, brace or ';'.
                if (i <= 0 || i == txt.Length - 1 || txt.IndexOfAny(new[] { '\n', '\r', '\\', '{', '}', ';' }) >= 0) return null;
                rep = "\\S" + txt.Substring(0, i + 1) + txt.Substring(i + 1).Replace("^", "\\^").Replace("/", "\\/").Replace("#", "\\#") + ";";
            }
            return new Res { Text = t.Substring(0, a) + rep + t.Substring(b), A = a, B = a + rep.Length };
        }

        /// <summary>Chèn chữ tại phần chọn (thay cả phần chọn), trỏ đặt sau chỗ chèn.</summary>
        public static Res Ins(string t, int a, int b, string ins)
        {
            t = t ?? ""; ins = ins ?? "";
            if (a > b) { int s2 = a; a = b; b = s2; }
            a = Math.Max(0, Math.Min(t.Length, a)); b = Math.Max(a, Math.Min(t.Length, b));
            return new Res { Text = t.Substring(0, a) + ins + t.Substring(b), A = a + ins.Length, B = a + ins.Length };
        }
    }
}
