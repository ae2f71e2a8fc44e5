/*
 * Lets the user review and correct the discipline of each layer, plus an optional file-wide
 * discipline kept under the key "*". Fill builds one row per layer from the prepared counts, using
 * DisciplineView explainers for the detected discipline and its reason. Each combo box writes
 * straight into the cls dictionary. Every change calls ShowPreview, which renders on a background
 * task from a snapshot of cls and coalesces requests made while a render runs. Assign copies cls
 * into Result.
 */
using ACadSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp soát phân loại bộ môn (BOMONSOAT): mỗi lớp có đối tượng, bộ môn nhận ra và vì sao (lớp chưa rõ
/// lên đầu), đổi bộ môn từng lớp hoặc của tệp, áp bộ quy tắc dựng sẵn, xem trước khung bộ môn (vẽ ở
/// nền). Đồng ý trả Result = phân loại đã sửa (khóa "*" là bộ môn của tệp).
/// </summary>
public sealed class BomonCheckDialog : AvaDialog
{
    private readonly CadDocument doc;
    private readonly Dictionary<string, string> cls;
    private readonly DisciplineView.Prepared pre;
    private readonly StackPanel rows;
    private readonly ListBox views;
    private readonly Image preview;
    private readonly TextBlock caption, info;
    private Task previewTask;
    /// <summary>
    /// -1 means no preview request is waiting; any other value means ShowPreview was called while a
    /// render was in flight.
    /// </summary>
    private int pending = -1;

    /// <summary>Ảnh xem trước khung (chế độ, phân loại) và dòng chú thích; null = không xem trước.</summary>
    public Func<int, Dictionary<string, string>, Tuple<Bitmap, string>> Preview;
    public Dictionary<string, string> Result { get; private set; }

    private static string L(string vi, string en) => Lang.En ? en : vi;

    public BomonCheckDialog(CadDocument d, string hostPath, Dictionary<string, string> asg, DisciplineView.Prepared prepared)
    {
        doc = d; pre = prepared ?? DisciplineView.Prepare(d);
        // A given asg is used as is, not copied, so each combo change is written into the caller's
        // dictionary at once; Result on Assign is a separate copy.
        cls = asg ?? new(StringComparer.OrdinalIgnoreCase);
        Title = L("Soát phân loại bộ môn", "Check discipline classification") + (string.IsNullOrEmpty(hostPath) ? "" : " — " + Path.GetFileName(hostPath));
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;

        string auto = DisciplineView.AutoFileClass(d);
        var fileBox = new ComboBox { Name = "file", Width = 260, ItemsSource = DisciplineView.FileCodes.Select(c => c.Length == 0
            ? L("Tự động", "Auto") + " (" + (auto != null ? Lang.T(DisciplineView.ClassName(auto)) : L("không rõ", "unknown")) + ")"
            : Lang.T(DisciplineView.ClassName(c))).ToList() };
        cls.TryGetValue("*", out var fv);
        // A missing "*" key, or a code not in FileCodes, gives IndexOf -1, which Math.Max turns
        // into index 0, the Auto entry.
        fileBox.SelectedIndex = Math.Max(0, Array.IndexOf(DisciplineView.FileCodes, fv ?? ""));
        fileBox.SelectionChanged += (_, _) =>
        {
            // Index 0 is Auto, so the "*" key is removed rather than stored. Fill runs again
            // because each row's Auto label is worked out from the file discipline.
            if (fileBox.SelectedIndex <= 0) cls.Remove("*"); else cls["*"] = DisciplineView.FileCodes[fileBox.SelectedIndex];
            Fill(); ShowPreview();
        };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(DlgUi.Label(L("Bộ môn của tệp:", "File discipline:"), false));
        top.Children.Add(fileBox);
        var rules = DlgUi.Btn(L("Áp bộ quy tắc AIA / NCS", "Apply AIA / NCS rules"), false, false); rules.Name = "rules";
        rules.Click += (_, _) =>
        {
            var set = DisciplineView.Library().FirstOrDefault(x => x.BuiltIn);
            // Only the first built-in rule set is used, over the layers that have objects. Rows
            // and preview are rebuilt only when ApplyRules reports at least one change.
            if (set != null && DisciplineView.ApplyRules(set, pre.Counts.Keys, cls) > 0) { Fill(); ShowPreview(); }
        };
        top.Children.Add(rules);

        rows = new StackPanel();
        info = DlgUi.Note("");
        var left = new StackPanel { Width = 620 };
        left.Children.Add(new ScrollViewer { Content = rows, Height = 420 });
        left.Children.Add(info);
        views = new ListBox { Name = "views", Width = 200, Height = 140,
            ItemsSource = Enumerable.Range(0, DisciplineView.Views.Length).Select(i => Lang.T(DisciplineView.Title(i))).ToList(), SelectedIndex = 0 };
        DlgUi.Compact(views);
        views.SelectionChanged += (_, _) => ShowPreview();
        preview = new Image { Name = "preview", Width = 330, Height = 250, Stretch = Stretch.Uniform };
        caption = DlgUi.Note("");
        var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Width = 330 };
        right.Children.Add(views);
        right.Children.Add(new Border { BorderBrush = DlgUi.Frame, BorderThickness = new Thickness(1), Margin = new Thickness(0, 8, 0, 0), Child = preview });
        right.Children.Add(caption);
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(left); body.Children.Add(right);
        var page = new StackPanel();
        page.Children.Add(top); page.Children.Add(body);

        var ok = DlgUi.Btn(L("Gán", "Assign"), true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true); cancel.Name = "cancel";
        ok.Click += (_, _) => { Result = new(cls, StringComparer.OrdinalIgnoreCase); DialogResult = true; };
        cancel.Click += (_, _) => Close();
        Content = DlgUi.Shell(page, DlgUi.Bar(ok, cancel), false);
        // Preview is a public field set after construction, so the constructor does not render;
        // the first image is requested once the window opens.
        Opened += (_, _) => ShowPreview();
        Fill();
    }

    /// <summary>Một dòng mỗi lớp có đối tượng: chưa rõ lên đầu, rồi theo số đối tượng.</summary>
    private void Fill()
    {
        rows.Children.Clear();
        var ex = DisciplineView.Explainer(doc, pre.Dalmerix, new(cls, StringComparer.OrdinalIgnoreCase), null, pre);
        // This explainer sees only the "*" entry, so it tells what a layer would get if its own
        // choice were Auto; its code labels that row's Auto item.
        var auto = DisciplineView.Explainer(doc, pre.Dalmerix, cls.Where(kv => kv.Key == "*").ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase), null, pre);
        int unknown = 0;
        // Unknown layers sort first, then by object count descending, then by name. For example, A
        // (5, known), B (2, unknown) and C (9, known) come out B, C, A.
        foreach (var (name, count, inf) in pre.Counts.Select(kv => (kv.Key, kv.Value, ex(kv.Key)))
                     .OrderBy(t => t.Item3.Unknown ? 0 : 1).ThenByDescending(t => t.Value).ThenBy(t => t.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (inf.Unknown) unknown++;
            string ac = auto(name).Code;
            var combo = new ComboBox { Name = "cls_" + name, Width = 190, ItemsSource = DisciplineView.ClassCodes.Select(c => c.Length == 0
                ? L("Tự động", "Auto") + " (" + (ac != null ? Lang.T(DisciplineView.ClassName(ac)) : "Dalmerix") + ")"
                : Lang.T(DisciplineView.ClassName(c))).ToList() };
            cls.TryGetValue(name, out var cs);
            combo.SelectedIndex = Math.Max(0, Array.IndexOf(DisciplineView.ClassCodes, cs ?? ""));
            string ln = name;
            combo.SelectionChanged += (_, _) =>
            {
                // Choosing Auto drops the layer's key. Only the preview is redrawn here; the
                // reasons and the unknown count keep their values until the next Fill.
                if (combo.SelectedIndex <= 0) cls.Remove(ln); else cls[ln] = DisciplineView.ClassCodes[combo.SelectedIndex];
                ShowPreview();
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("180,60,200,*"), Margin = new Thickness(0, 1) };
            Control[] cells =
            {
                new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = count.ToString(), VerticalAlignment = VerticalAlignment.Center, Foreground = DlgUi.Dim },
                combo,
                new TextBlock { Text = Lang.T(inf.Reason ?? ""), VerticalAlignment = VerticalAlignment.Center, Foreground = DlgUi.Dim,
                                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0) },
            };
            if (inf.Unknown) ((TextBlock)cells[0]).Foreground = DlgUi.Err;
            for (int k = 0; k < cells.Length; k++) { Grid.SetColumn(cells[k], k); grid.Children.Add(cells[k]); }
            rows.Children.Add(grid);
        }
        info.Text = pre.Counts.Count + L(" lớp có đối tượng, chưa rõ ", " layers with objects, unknown ") + unknown + ".";
    }

    /// <summary>Vẽ xem trước khung đang chọn ở nền; yêu cầu mới trong lúc vẽ thì vẽ lại một lần khi xong.</summary>
    private void ShowPreview()
    {
        if (Preview == null) return;
        // No selection (-1) falls back to mode 0.
        int mode = Math.Max(0, views.SelectedIndex);
        // Only one render runs at a time; a request made during it is just remembered.
        if (previewTask != null && !previewTask.IsCompleted) { pending = mode; return; }
        // The render works on a copy, so edits made while it runs cannot change the dictionary
        // under it.
        var asg = new Dictionary<string, string>(cls, StringComparer.OrdinalIgnoreCase);
        var make = Preview;
        previewTask = Task.Run(() => make(mode, asg)).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            // A faulted render or a null result leaves the previous image and caption in place.
            if (t.Status == TaskStatus.RanToCompletion && t.Result != null) { preview.Source = t.Result.Item1; caption.Text = t.Result.Item2; }
            // However many requests arrived during the render, exactly one more follows, reading
            // the current selection and assignments.
            if (pending >= 0) { pending = -1; ShowPreview(); }
        }));
    }

    /// <summary>Chờ ảnh xem trước đang vẽ xong (trước khi bản vẽ đổi tiếp).</summary>
    public void WaitPreview()
    {
        // The wait covers the continuation task, which finishes once the UI update is posted, not
        // once it has run. Any exception is swallowed.
        try { previewTask?.Wait(); } catch { }
    }
}
