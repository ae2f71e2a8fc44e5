/*
 * Shows a modal Avalonia dialog that lists the document's multileader styles and lets the user
 * make one current, create one, modify one or delete one. The constructor builds three columns
 * (style list, canvas preview with a summary line, action buttons) and then calls Fill. Fill
 * rebuilds the list, then calls ShowStyle, which reads the selected style and redraws the preview.
 * New and Modify both go through Edit, a nested modal with three tabs; on OK it checks five
 * numbers, passes them to ScriptCmds.MLeaderStyleApply, and refills the list on the edited name. A
 * static TestHook and the Test members let tests drive the open dialog.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// MLEADERSTYLE — bảng kiểu ghi chú dẫn (dictionary): chọn/đặt hiện hành, tạo mới, sửa
/// (Đường dẫn + Cấu trúc + Nội dung), xóa.
/// </summary>
public sealed class MLeaderStyleManager : AvaDialog
{
    readonly CadEditor ed;
    readonly ListBox list;
    readonly Canvas preview;
    readonly TextBlock title;
    readonly TextBlock desc;
    readonly TextBlock current;
    /// <summary>
    /// Fixed preview size; DrawPreview's hard-coded coordinates (arrow tip at 40,160, kink at
    /// 150,70) assume this 300×200 canvas, and desc is wrapped to the same width.
    /// </summary>
    const double PW = 300, PH = 200;
    /// <summary>
    /// True only while Fill clears and repopulates the list, so SelectionChanged does not call
    /// ShowStyle for each intermediate selection; Fill calls ShowStyle once itself afterwards.
    /// </summary>
    bool filling;
    /// <summary>
    /// Static, so it applies to every instance; when set, it is posted to the UI thread from Opened
    /// and receives the dialog once the window has been shown.
    /// </summary>
    internal static Action<MLeaderStyleManager>? TestHook;
    /// <summary>Nhắn của thao tác gần nhất (rỗng → Cancel).</summary>
    public string? Done { get; private set; }

    public MLeaderStyleManager(CadEditor e)
    {
        this.ed = e;
        Title = L("Quản lý kiểu ghi chú dẫn", "Multileader Style Manager");
        SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight;
        CanResize = false;

        list = new ListBox { Name = "list", Width = 190, Height = 230 };
        preview = new Canvas
        {
            Name = "preview",
            Width = PW,
            Height = PH,
            Background = new SolidColorBrush(Color.FromRgb(0x21, 0x28, 0x30)),
            ClipToBounds = true,
        };
        title = new TextBlock { };
        desc = new TextBlock
        {
            Name = "info",
            TextWrapping = TextWrapping.Wrap,
            Foreground = DlgUi.Dim,
            Width = PW,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        current = new TextBlock { Name = "curtext", Margin = new Avalonia.Thickness(10, 10, 10, 4) };

        var left = new StackPanel { Margin = new Avalonia.Thickness(10, 0, 10, 10) };
        left.Children.Add(new TextBlock { Text = L("Kiểu:", "Styles:"), Margin = new Avalonia.Thickness(0, 0, 0, 3) });
        left.Children.Add(list);
        var mid = new StackPanel { Margin = new Avalonia.Thickness(0, 0, 10, 10) };
        mid.Children.Add(title);
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x55, 0x60)),
            BorderThickness = new Avalonia.Thickness(1),
            Child = preview,
            Margin = new Avalonia.Thickness(0, 3, 0, 0),
        };
        mid.Children.Add(border);
        mid.Children.Add(desc);

        var right = new StackPanel { Margin = new Avalonia.Thickness(0, 18, 10, 10), Width = 130 };
        Avalonia.Controls.Button rht(string t, string name)
        {
            var b = new Avalonia.Controls.Button
            {
                Content = t,
                Margin = new Avalonia.Thickness(0, 0, 0, 6),
                Padding = new Avalonia.Thickness(6, 4, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Name = name,
            };
            right.Children.Add(b);
            return b;
        }
        var bCur = rht(L("Đặt hiện hành", "Set Current"), "current");
        var bNew = rht(L("Mới…", "New..."), "new");
        var bMod = rht(L("Sửa…", "Modify..."), "modify");
        var bDel = rht(L("Xóa", "Delete"), "delete");
        // Fill receives the same name, so the star moves to the new current style and the
        // selection stays put; desc is set last because Fill, through ShowStyle, overwrites it.
        bCur.Click += (_, _) =>
        {
            var s = Sel;
            if (s == null) return;
            ScriptCmds.CurrentMLeaderStyle = s.Name;
            Done = L("Kiểu MLEADER hiện hành: ", "Current multileader style: ") + s.Name;
            Fill(s.Name);
            desc.Text = Done;
        };
        bNew.Click += (_, _) =>
        {
            var bas = Sel;                                      // tạo mới dựa trên kiểu đang chọn
            // A null answer means the prompt was cancelled; the default name is "Copy of " plus
            // the selected style's name, or "Copy of Standard" when nothing is selected.
            var n = DlgUi3.Ask(this, L("Tạo kiểu ghi chú dẫn mới", "Create New Multileader Style"),
                L("Tên kiểu mới:", "New style name:"), L("Bản sao ", "Copy of ") + (bas?.Name ?? "Standard"));
            // Edit returns without doing anything if the trimmed name is empty; the selected style
            // is passed only as the source of the starting values.
            if (n != null) Edit(n.Trim(), bas);
        };
        bMod.Click += (_, _) =>
        {
            var s = Sel;
            if (s != null) Edit(s.Name, s);
        };
        bDel.Click += (_, _) =>
        {
            var s = Sel;
            if (s == null) return;
            // A null return means the delete succeeded; any other string is the message explaining
            // the refusal, and in that case the same style is reselected, while after success
            // Fill(null) falls back to the first item.
            var r = ScriptCmds.MLeaderStyleDelete(ed, s.Name);
            Done = r ?? (L("Đã xóa kiểu ", "Deleted style ") + s.Name);
            Fill(r != null ? s.Name : null);
            desc.Text = Lang.T(Done);
        };
        // The filling guard keeps Fill's own Clear and Add calls from redrawing the preview.
        list.SelectionChanged += (_, _) => { if (!filling) ShowStyle(); };
        list.DoubleTapped += (_, _) =>
        {
            var s = Sel;
            if (s != null) Edit(s.Name, s);
        };
        var close = DlgUi.Btn(L("Đóng", "Close"), false, true);
        close.Name = "cancel";
        close.Width = 90;
        close.Click += (_, _) => Close();

        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(left);
        body.Children.Add(mid);
        body.Children.Add(right);
        var bar = DlgUi.Bar(close);
        bar.Margin = new Avalonia.Thickness(0, 0, 10, 10);
        var page = new StackPanel();
        page.Children.Add(current);
        page.Children.Add(body);
        page.Children.Add(bar);
        Content = page;

        Fill(ScriptCmds.CurrentMLeaderStyle);
        Opened += (_, _) =>
        {
            // Brings a preselected current style into view when the list is longer than its 230 px
            // height.
            if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
            if (TestHook != null) Dispatcher.UIThread.Post(() => TestHook?.Invoke(this));
        };
    }

    string? SelName => (list.SelectedItem as ListBoxItem)?.Tag as string;
    /// <summary>
    /// Looks the selected item's Tag name up in the document's style collection on every read,
    /// returning null if nothing is selected, the collection is null, or the name is no longer
    /// present.
    /// </summary>
    ACadSharp.Objects.MultiLeaderStyle? Sel
    {
        get
        {
            var n = SelName;
            return n != null && ed.Doc.MLeaderStyles != null
                && ed.Doc.MLeaderStyles.TryGet(n, out var s) ? s : null;
        }
    }

    // ---- hook cho test ------------------------------------------------------
    public bool TestSelect(string name)
    {
        // Matches the Tag case-insensitively; setting SelectedItem raises SelectionChanged, so
        // ShowStyle runs as it does for a user click.
        foreach (ListBoxItem it in list.Items.OfType<ListBoxItem>())
        {
            if (string.Equals(it.Tag as string, name, StringComparison.OrdinalIgnoreCase))
            {
                list.SelectedItem = it;
                return true;
            }
        }
        return false;
    }
    public string? TestSelected => SelName;
    public int TestCount => list.Items.Count;
    public string TestInfo => desc.Text ?? "";
    public bool TestHasPreview => preview.Children.Count > 0;

    /// <summary>Đặt chữ cho ô nhập (theo tên ô) của hộp sửa đang mở.
    /// Trả về <c>false</c> khi không có ô đó.</summary>
    public bool TestEditSet(string box, string value)
    {
        // Works only while Edit's modal is showing, since editBoxes is assigned just before
        // ShowModal and reset in its finally block; the keys are arrow, landing, scale, height and
        // gap.
        if (editBoxes == null || box == null || !editBoxes.TryGetValue(box, out var b))
            return false;
        b.Text = value ?? "";
        return true;
    }
    Dictionary<string, TextBox>? editBoxes;

    static string L(string vi, string en) => Lang.En ? en : vi;

    // ---- danh sách --------------------------------------------------------
    void Fill(string? select)
    {
        // The current name is read once, so the header text and the star marks agree for this
        // rebuild.
        string cur = ScriptCmds.CurrentMLeaderStyle;
        object? keep = null;
        filling = true;
        try
        {
            list.Items.Clear();
            current.Text = L("Kiểu MLEADER hiện hành: ", "Current multileader style: ") + cur;
            if (ed.Doc.MLeaderStyles != null)
                foreach (var s in ed.Doc.MLeaderStyles.OrderBy(x => x.Name,
                             StringComparer.CurrentCultureIgnoreCase))
                {
                    var it = new ListBoxItem
                    {
                        Content = (s.Name.Equals(cur, StringComparison.OrdinalIgnoreCase) ? "★ " : "   ") + s.Name,
                        Tag = s.Name,
                        Padding = new Avalonia.Thickness(6, 2, 6, 2),
                        MinHeight = 0
                    };
                    list.Items.Add(it);
                    if (keep == null && s.Name == select) keep = it;
                }
            // Falls back to the first item when the requested name is null or absent, so the list
            // is never left without a selection while it has items.
            if (keep == null && list.Items.Count > 0) keep = list.Items[0];
            list.SelectedItem = keep;
        }
        finally { filling = false; }
        // An empty list clears the title and the preview, but desc keeps whatever text it had.
        if (list.Items.Count == 0) { title.Text = ""; preview.Children.Clear(); return; }
        ShowStyle();
    }

    /// <summary>Thông tin + xem trước vẽ thật (kiểu Canvas): mũi tên trên đường dẫn
    /// (góc dưới-trái), đường dẫn → đoạn gãy → khoảng hở → một chữ nằm ngang
    /// đoạn gãy. Đơn vị xem trước px (mm giấy × 7).</summary>
    void ShowStyle()
    {
        // With no resolvable style the previous preview and text stay on screen.
        var ms = Sel;
        if (ms == null) return;
        title.Text = L("Xem trước: ", "Preview of: ") + ms.Name;
        desc.Text = L("Mũi tên ", "Arrowhead ") + F(ms.ArrowheadSize) + L(" · đoạn gãy ", " · landing ") +
                    F(ms.LandingDistance) + L(" · khe ", " · gap ") + F(ms.LandingGap) + L(" · cao chữ ", " · text height ") +
                    F(ms.TextHeight) + L(" (mm giấy) · tỉ lệ 1:", " (paper mm) · scale 1:") +
                    F(ms.ScaleFactor);
        DrawPreview(ms.ArrowheadSize, ms.LandingDistance, ms.LandingGap, ms.TextHeight);
    }

    /// <summary>
    /// Prints at most two decimals in invariant culture: 2.5 gives "2.5", 3.0 gives "3", 2.456
    /// gives "2.46".
    /// </summary>
    static string F(double v) => v.ToString("0.##", CI);
    readonly static System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Draws a simplified leader in canvas pixels: arrowhead at the lower-left tip, a sloped leader
    /// up to the kink, a horizontal landing to the right, then sample text after the gap; all sizes
    /// are paper millimetres times 7.
    /// </summary>
    void DrawPreview(double arrow, double dog, double gap, double txt)
    {
        preview.Children.Clear();
        const double u = 7;                 // px/mm trên khung xem trước
        const double x0 = 40;               // x đầu mũi tên
        double y0 = 160, x1 = 150;          // y0: y đầu mũi tên; x1: điểm gãy của đường dẫn
        double cornerY = 70, kinkX = x1;
        var leader = new SolidColorBrush(Color.FromRgb(0xAA, 0xB0, 0xB6));
        var text = new SolidColorBrush(Color.FromRgb(0x78, 0xC8, 0xFF));

        // đường dẫn (mũi tên → điểm gãy) + đoạn gãy
        var ang = Math.Atan2(cornerY - y0, kinkX - x0);
        // The floor of 1 px keeps a zero arrow size from collapsing the triangle; arrow 2.5 gives
        // tip 17.5 px and half-width wAR about 5.83 px.
        double tip = Math.Max(1, arrow * u);
        // Mũi tên đặc, dài theo cỡ mũi tên.
        double wAR = tip / 3;
        // The triangle's base centre lies tip pixels along the leader; its two corners are offset
        // ±wAR along the perpendicular (sin, -cos), and the leader line starts at this base rather
        // than at the tip.
        double bx = x0 + Math.Cos(ang) * tip, baseY = y0 + Math.Sin(ang) * tip;
        preview.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Fill = leader,
            Data = new PolylineGeometry(new System.Collections.Generic.List<Avalonia.Point>
            {
                new Avalonia.Point(x0, y0),
                new Avalonia.Point(bx - Math.Sin(ang) * wAR, baseY + Math.Cos(ang) * wAR),
                new Avalonia.Point(bx + Math.Sin(ang) * wAR, baseY - Math.Cos(ang) * wAR),
            }, true)
        });
        preview.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Avalonia.Point(bx, baseY), EndPoint = new Avalonia.Point(kinkX, cornerY), Stroke = leader, StrokeThickness = 1
        });
        // Negative landing values are clamped to 0; landing 4 gives 28 px, so landEnd is 178.
        double landEnd = kinkX + Math.Max(0, dog) * u;
        preview.Children.Add(new Avalonia.Controls.Shapes.Line
            { StartPoint = new Avalonia.Point(kinkX, cornerY), EndPoint = new Avalonia.Point(landEnd, cornerY), Stroke = leader, StrokeThickness = 1 });

        // một chữ minh họa, căn trái, ngay sau khe
        var lbl = new TextBlock
        {
            Text = "Default Text",
            Foreground = text,
            FontSize = Math.Max(6, txt * u * 1.4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A 4000 px tall holder with its top at cornerY-2000 has its centre on y=70, so the
        // vertically centred label sits on the landing line without measuring the text; the
        // canvas's ClipToBounds hides the holder's excess.
        var holder = new Border { Height = 4000, Child = lbl, IsHitTestVisible = false };
        // With gap 1 the text starts at 178 + 7 = 185 px.
        Canvas.SetLeft(holder, landEnd + Math.Max(0, gap) * u);
        Canvas.SetTop(holder, cornerY - 2000);     // tâm chữ ngang đoạn gãy
        preview.Children.Add(holder);
    }

    /// <summary>
    /// The content is wrapped in a vertical-only ScrollViewer, so a pane taller than the fixed 190
    /// px TabControl scrolls instead of being cut off.
    /// </summary>
    static TabItem Tab(string h, Control c)
    {
        return new TabItem
        {
            Header = new TextBlock { Text = h, FontSize = 12.5 },
            Padding = new Avalonia.Thickness(10, 2, 10, 2),
            MinHeight = 26,
            Content = new Avalonia.Controls.ScrollViewer { Content = c, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        };
    }

    /// <summary>Hộp sửa ba thẻ, hai cột: tên ô 236 px + ô nhập 90 px
    /// (mũi tên + đoạn gãy/tỉ lệ + nội dung).</summary>
    void Edit(string name, ACadSharp.Objects.MultiLeaderStyle? bas)
    {
        if (string.IsNullOrEmpty(name)) return;
        // Without a base the starting values are 2.5, 4, 1 and 2.5; the scale comes from the base
        // only if it is positive, otherwise from KtDims.Scale on the document.
        double ar = bas?.ArrowheadSize ?? 2.5, dog = bas?.LandingDistance ?? 4,
               gp = bas?.LandingGap ?? 1, th = bas?.TextHeight ?? 2.5,
               sc = (bas?.ScaleFactor ?? 0) > 0 ? bas!.ScaleFactor : KtDims.Scale(ed.Doc);
        var boxes = new Dictionary<string, TextBox>();
        // Each box shows up to three decimals and is registered under its key, which is what
        // TestEditSet looks up.
        TextBox box(double v, string key) { var b = DlgUi.Box(v.ToString("0.###", CI), 90); b.Name = key; boxes[key] = b; return b; }
        var tA = box(ar, "arrow"); var tD = box(dog, "landing");
        var tS = box(sc, "scale"); var tT = box(th, "height"); var tG = box(gp, "gap");

        Control pane(params Control[] rows)
        {
            var s = new StackPanel { Margin = new Avalonia.Thickness(12) };
            foreach (var r in rows) s.Children.Add(r);
            return s;
        }
        Control row(string lbl, Control c)
        {
            var a = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 3, 0, 3) };
            a.Children.Add(new TextBlock { Text = lbl, Width = 236, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 8, 0) });
            a.Children.Add(c);
            return a;
        }
        Control hdr(string lbl, double top) => new TextBlock
            { Text = lbl, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, top, 0, 0) };

        var tabs = new TabControl { Margin = new Avalonia.Thickness(14, 12, 14, 0), Width = 460, Height = 190, Padding = new Avalonia.Thickness(0), Name = "tabs" };
        tabs.Items.Add(Tab(L("Định dạng đường dẫn", "Leader Format"),
            pane(hdr(L("Mũi tên", "Arrowhead"), 0),
                row(L("Cỡ (mm giấy):", "Size (paper mm):"), tA))));
        tabs.Items.Add(Tab(L("Cấu trúc đường dẫn", "Leader Structure"),
            pane(hdr(L("Đoạn gãy", "Landing settings"), 0),
                row(L("Đặt khoảng đoạn gãy (mm giấy):", "Set landing distance (paper mm):"), tD),
                hdr(L("Tỉ lệ", "Scale"), 8),
                row(L("Đặt tỉ lệ (1:N):", "Specify scale (1:N):"), tS))));
        tabs.Items.Add(Tab(L("Nội dung", "Content"),
            pane(hdr(L("Tùy chọn chữ", "Text options"), 0),
                row(L("Cao chữ (mm giấy):", "Text height (paper mm):"), tT),
                hdr(L("Nối đường dẫn", "Leader connection"), 8),
                row(L("Khe chữ (mm giấy):", "Landing gap (paper mm):"), tG))));
        tabs.SelectedIndex = 0;
        var err = new TextBlock { Name = "error", Foreground = DlgUi.Err, Margin = new Avalonia.Thickness(14, 6, 14, 0), IsVisible = false };
        var ok = DlgUi.Btn(L("Đồng ý", "OK"), true, false);
        ok.Name = "ok";
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true);
        cancel.Name = "cancel";
        Control bar = DlgUi.Bar(ok, cancel);
        bar.Margin = DlgUi.BarPad;
        var page = new StackPanel();
        page.Children.Add(tabs);
        page.Children.Add(err);
        page.Children.Add(bar);

        var dlg = new AvaDialog
        {
            Title = L("Sửa kiểu ghi chú dẫn: ", "Modify Multileader Style: ") + name,
            Content = page,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false
        };
        ok.Click += (_, _) =>
        {
            // All five fields must parse; arrow, landing and gap may be zero, but scale and text
            // height must be strictly positive, e.g. scale 0 or height 0 is refused.
            if (!DlgUi3.Num(tA, out double a) || !DlgUi3.Num(tD, out double d) ||
                !DlgUi3.Num(tS, out double scl) || !DlgUi3.Num(tT, out double t) ||
                !DlgUi3.Num(tG, out double g) || a < 0 || d < 0 || scl <= 0 || t <= 0 || g < 0)
            {
                // On a refusal the edit dialog stays open; the second OK handler, which runs after
                // this one, makes the message visible.
                err.Text = L("Số không hợp lệ", "Invalid number");
                return;
            }
            // The same call serves New and Modify, because the style is applied by name; Done
            // keeps the translated result for the caller and for desc.
            Done = Lang.T(ScriptCmds.MLeaderStyleApply(ed, name, a, d, g, t, scl, false));
            dlg.DialogResult = true;
        };
        ok.Click += (_, _) => err.IsVisible = !string.IsNullOrEmpty(err.Text);
        cancel.Click += (_, _) => dlg.Close();
        dlg.Opened += (_, _) =>
        {
            tA.Focus();
            tA.SelectAll();
        };
        // Exposed to TestEditSet only for the lifetime of the modal, and reset in finally even if
        // ShowModal throws.
        editBoxes = boxes;
        bool ok2;
        try { ok2 = Dlg.ShowModal(dlg, this) == true; }
        finally { editBoxes = null; }
        // Cancel or closing the edit window leaves the list untouched; after OK the list is
        // rebuilt selecting the edited name.
        if (!ok2) return;
        Fill(name);
        // Fill, through ShowStyle, has just rewritten desc with the style summary, so the result
        // message is put in front of it instead of replacing it.
        desc.Text = Done + "\n" + desc.Text;
    }

    /// <summary>Hook test: áp kiểu trực tiếp (không qua hộp sửa) rồi nạp lại danh sách.</summary>
    internal void TestNewCurrent(string name, double arrow, double dog, double gap,
                                 double txt, double scale)
    {
        // Skips the edit dialog and its number checks, applying the given values directly and then
        // reselecting the name.
        Done = ScriptCmds.MLeaderStyleApply(ed, name, arrow, dog, gap, txt, scale, true);
        Fill(name);
    }
}
