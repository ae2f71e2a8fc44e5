using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using System.Runtime.InteropServices;

namespace Dalmerix.Studio;

/// <summary>Hộp Xuất bản (Publish): chọn tờ trong Layout giấy của mọi bản vẽ đang mở → một PDF nhiều trang.
/// Liệt kê mọi Layout → thiết lập trang gán vào → xuất vector. Tờ dở / thiếu thì báo lý do, bỏ qua.</summary>
public sealed class PublishDialog : AvaDialog
{
    const string Cols = "32,320,170,150";     // hộp | tên tờ | thiết lập trang | bản vẽ
    const double TableW = 672;                // bề rộng bảng (= 32+320+170+150)
    static readonly Thickness Tight = new(0, -2, 0, -2);    // co hộp chọn: chữ + nền hộp thật sát nhau
    static readonly IBrush GroupLine = new SolidColorBrush(Color.FromRgb(74, 85, 96), 1);

    static string L(string vi, string en) => Lang.En ? en : vi;

    /// <summary>
    /// The count for "" is every sheet, and for any other key it is the sheets in that group. For
    /// example, 10 sheets of which 3 are KT gives "All disciplines  (10)" and a KT entry ending "
    /// (3)".
    /// </summary>
    string Lblgroup(string g) => (g == "" ? (Lang.En ? "All disciplines" : "Mọi bộ môn") : g == "T" ? (Lang.En ? "Common / unknown" : "Chung / không rõ") : Lang.T(DisciplineView.GroupName(g))) + "  (" + (g == "" ? all.Count : groups.Count(x => x == g)) + ")";

    public sealed class Sheet { public MainWindow.DocTab S = null!; public PlotPage Page = null!; public string Name = null!; }

    public List<Sheet> Chosen { get; private set; }
    public string PdfPath { get; private set; }
    public bool OpenAfter { get; private set; }
    public bool Mono { get; private set; }
    readonly List<Sheet> all;
    readonly List<CheckBox> boxes = new();
    readonly ComboBox groupBox = new() { MinWidth = 190, MinHeight = 24 };
    List<string> groups = new();            // bộ môn của từng tờ — cùng chỉ số với all/boxes
    readonly TextBox path = DlgUi.Box("", 430);
    readonly CheckBox open = new() { IsChecked = true, Margin = Tight }, mono = new() { IsChecked = true, Margin = new(0, 6, 0, -2) };
    readonly CheckBox allBox = new() { IsChecked = true, MinWidth = 0, MinHeight = 22, Padding = new(0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    readonly TextBlock info = new() { Foreground = DlgUi.Err, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Width = TableW, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new(0, 6, 0, 0) };

    /// <summary>Bộ môn của từng tờ (cùng chỉ số với hộp chọn).</summary>
    public List<string> TestGroups => groups;
    /// <summary>Chọn bộ môn trong hộp lọc như người dùng chọn.</summary>
    public void TestGroup(int i) { groupBox.SelectedIndex = i; }

    public PublishDialog(List<Sheet> sheets, string defaultPdf)
    {
        all = sheets ?? new(); Title = L("Xuất bản (in hàng loạt)", "Publish");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        path.Name = "path"; open.Name = "open"; mono.Name = "mono"; allBox.Name = "all"; info.Name = "info";
        open.Content = L("Mở PDF khi xong", "Open in viewer when done");
        mono.Content = L("Đen trắng khi tờ không có bảng kiểu in", "Monochrome when a sheet has no plot style table");
        path.Text = defaultPdf ?? "";

        var body = new StackPanel { Margin = new(14, 12, 14, 12) };

        // ---- bộ môn suy từ TÊN bản vẽ (DTR-SD1 → SD) + tên tờ; tờ không nhận ra → nhóm "Chung" ----
        groups = all.Select(sh => { try { return DisciplineView.SheetGroup(sh.S?.Doc, sh.Page?.Layout, sh.Name, sh.Page?.Title, sh.S != null ? System.IO.Path.GetFileNameWithoutExtension(sh.S.Path ?? sh.S.Name ?? "") : null); } catch { return "T"; } }).ToList();
        var toolbar = new DockPanel { Width = TableW, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new(0, 0, 0, 3) };
        groupBox.Name = "group";
        // These keys have to match the values SheetGroup returns. A sheet whose group is not in
        // this list is only ticked under "All disciplines".
        var gk = new[] { "", "KT", "KC", "DN", "T" };
        groupBox.ItemsSource = gk.Select(g => Lblgroup(g)).ToList();
        groupBox.SelectedIndex = 0;
        groupBox.SelectionChanged += (_, _) => {
            int g = groupBox.SelectedIndex; if (g < 0) return;
            // Index 0 is the "all disciplines" entry and ticks every box. Any other index ticks
            // exactly the sheets whose group equals gk[g], which clears every other tick, so
            // picking a discipline replaces the current selection instead of adding to it.
            for (int i = 0; i < boxes.Count; i++) boxes[i].IsChecked = g == 0 || groups[i] == gk[g];
        };
        var gl = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal }; gl.Children.Add(new TextBlock { Text = L("Bộ môn:  ", "Discipline:  "), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }); gl.Children.Add(groupBox); DockPanel.SetDock(gl, Dock.Right); toolbar.Children.Add(gl);
        toolbar.Children.Add(new TextBlock { Text = L("Danh sách tờ", "Sheet list"), FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom });
        body.Children.Add(toolbar);
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new(Cols) };
        int r = 0;
        void Add(Control el, int c) { Grid.SetRow(el, r); Grid.SetColumn(el, c); el.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center; grid.Children.Add(el); }   // mọi cột căn giữa hàng
        grid.RowDefinitions.Add(new Avalonia.Controls.RowDefinition(Avalonia.Controls.GridLength.Auto));    // dòng tiêu đề
        Add(allBox, 0);
        Add(new TextBlock { Text = L("Tên tờ", "Sheet Name"), FontWeight = Avalonia.Media.FontWeight.SemiBold }, 1);
        Add(new TextBlock { Text = L("Thiết lập trang", "Page Setup"), FontWeight = Avalonia.Media.FontWeight.SemiBold }, 2);
        Add(new TextBlock { Text = L("Bản vẽ", "Drawing"), FontWeight = Avalonia.Media.FontWeight.SemiBold }, 3);
        foreach (var sh in all)
        {
            r++; grid.RowDefinitions.Add(new Avalonia.Controls.RowDefinition(Avalonia.Controls.GridLength.Auto));
            // A box is named "s" plus its row index, so box n belongs to all[n].
            var box = new CheckBox { IsChecked = true, MinWidth = 0, MinHeight = 22, Padding = new Avalonia.Thickness(0) }; box.Name = "s" + boxes.Count; boxes.Add(box); Add(box, 0);
            Add(new TextBlock { Text = sh.Name, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new(0, 0, 8, 0) }, 1);
            // The scale is shown only for sheets with no Layout that have a positive K. For
            // example, K = 100 gives "  1:100", and K = 2.5 gives "  1:2.5".
            Add(new TextBlock { Text = Lang.T(Plot.PaperName(sh.Page.PW, sh.Page.PH)) + (sh.Page.Layout != null ? "" : sh.Page.K > 0 ? "  1:" + sh.Page.K.ToString("0.##") : ""), Foreground = DlgUi.Dim, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new(0, 0, 8, 0) }, 2);
            Add(new TextBlock { Text = DocName(sh.S), Foreground = DlgUi.Dim, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }, 3);
        }
        // Only Click is handled, not IsChecked changes. Setting allBox from code therefore leaves
        // the rows unchanged unless a click is raised.
        allBox.Click += (_, _) => { foreach (var b in boxes) b.IsChecked = allBox.IsChecked; };
        var scroll = new ScrollViewer { Content = grid, MaxHeight = 360, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        body.Children.Add(new Border { Child = scroll, BorderBrush = GroupLine, BorderThickness = new(1), Padding = new(4), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left });
        if (all.Count == 0) body.Children.Add(new TextBlock { Text = L("Các bản vẽ đang mở chưa có Layout có nội dung hoặc tờ ghép Model (DTR / DTRKT).", "Open drawings have no Layout with content or Dalmerix sheets."), Foreground = DlgUi.Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Width = TableW, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new(0, 6, 0, 0) });

        var outRow = new DockPanel { Margin = new(0, 10, 0, 0), LastChildFill = true };
        var pdfLbl = new TextBlock { Text = L("Xuất ra PDF:  ", "Publish to PDF:  "), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        DockPanel.SetDock(pdfLbl, Dock.Left); outRow.Children.Add(pdfLbl);
        // NaN width lets the DockPanel stretch the path box across the rest of the row, while
        // keeping a minimum of 430.
        path.Width = double.NaN; path.MinWidth = 430;
        var browse = new Button { Content = "…", Padding = new(8, 4, 8, 4), Margin = new(4, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        browse.Name = "browse"; DockPanel.SetDock(browse, Dock.Right);
        ToolTip.SetTip(browse, L("Chọn chỗ lưu tệp PDF…", "Choose where to save the PDF file..."));
        // A failure while reading the folder from the current text is ignored, and the picker then
        // opens with no start folder.
        browse.Click += (_, _) => { var f = new FilePick { Filter = "PDF|*.pdf", FileName = System.IO.Path.GetFileName(path.Text ?? "") }; try { var dir = System.IO.Path.GetDirectoryName(path.Text ?? ""); if (System.IO.Directory.Exists(dir)) f.InitialDirectory = dir; } catch { } if (Dlg.PickSave(f, this)) path.Text = f.FileName; };
        outRow.Children.Add(browse); outRow.Children.Add(path);
        body.Children.Add(outRow);
        body.Children.Add(mono);
        body.Children.Add(open);
        body.Children.Add(info);

        var ok = DlgUi.Btn(L("Xuất bản", "Publish"), true, false); var cancel = DlgUi.Btn(L("Thôi", "Cancel"), false, true);
        ok.Name = "ok"; cancel.Name = "cancel"; var _bar = DlgUi.Bar(ok, cancel); _bar.Margin = new(0, 10, 0, 0); body.Children.Add(_bar);
        Content = body;

        ok.Click += (_, _) => { if (Accept()) DialogResult = true; }; cancel.Click += (_, _) => Close();
        // con trỏ vào OK ngay, mở hộp là gõ Enter là xuất
        Opened += (_, _) => ok.Focus();
    }

    /// <summary>Các tờ CÓ HỘP CHỌN (mọi bộ môn — để kiểm tra tick theo cột Bộ môn); lọc theo lựa chọn lúc Xuất bản.</summary>
    public int TestCount => boxes.Count;
    public int TestChecked => boxes.Count(b => b.IsChecked == true);
    public void TestCheck(params int[] idx) { for (int i = 0; i < boxes.Count; i++) boxes[i].IsChecked = idx != null && Array.IndexOf(idx, i) >= 0; }
    /// <summary>Tích/bỏ tích hộp «Tất cả» giống như người bấm vào nó.</summary>
    public void TestCheckAll(bool check)
    {
        // Setting IsChecked alone would not run the Click handler. Raising ClickEvent afterwards
        // copies the state to every row, the same way a real click does.
        allBox.IsChecked = check; allBox.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }
    /// <summary>Đường vào thật của nút «Xuất bản» — để test chạy không do dự: lỗi cũng trả thành chữ.</summary>
    public string? TestAccept(string? pdf = null)
    {
        if (pdf != null) path.Text = pdf;
        return Accept() ? null : info.Text ?? "";
    }
    public string TestInfo => info.Text ?? "";

    bool Accept()
    {
        // chọn theo hộp đang tích — tờ của bộ môn khác không bị xuất ngầm
        Chosen = new List<Sheet>();
        // Only the boxes decide what is exported, so sheets filtered out by discipline stay
        // unexported. The loop needs boxes and all to share one index, because boxes were built in
        // the same order by the foreach over all.
        for (int i = 0; i < all.Count; i++) if (boxes[i].IsChecked == true) Chosen.Add(all[i]);
        // Surrounding quotes are stripped, so a path pasted with quotes still works. The empty
        // check below runs on the trimmed text, so a path of only spaces or quotes is rejected.
        string pdf = (path.Text ?? "").Trim().Trim('"');
        // An empty selection is checked before the path, so with both missing the user sees the
        // sheet message first. The outputs are set only on success; on failure Chosen holds the
        // partial list but PdfPath is left untouched.
        if (Chosen.Count == 0) { info.Text = L("Chọn ít nhất một tờ", "Select at least one sheet"); return false; }
        if (pdf.Length == 0) { info.Text = L("Chọn tệp PDF", "Choose a PDF file name"); return false; }
        // The extension check ignores case, so "out.PDF" is kept as it is. "out" becomes
        // "out.pdf", while "out.pdf.bak" becomes "out.pdf.bak.pdf".
        if (!pdf.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase)) pdf += ".pdf";
        PdfPath = pdf; OpenAfter = open.IsChecked == true; Mono = mono.IsChecked == true; info.Text = "";
        return true;
    }

    /// <summary>Tên tờ bỏ đuôi .dwg/.dxf — để ghép thành tên trang «mô hình_tờ».</summary>
    static string DocName(MainWindow.DocTab? t)
    { string n = t?.Name ?? ""; return n.EndsWith(".dwg", System.StringComparison.OrdinalIgnoreCase) || n.EndsWith(".dxf", System.StringComparison.OrdinalIgnoreCase) ? n[..^4] : n; }

    /// <summary>Tờ của các bản vẽ đang mở — tờ Model trước, rồi Layout; mỗi tờ dính với bản vẽ của nó.</summary>
    public static List<Sheet> Collect(System.Collections.Generic.IEnumerable<MainWindow.DocTab> sessions)
    {
        var sheets = new List<Sheet>();
        foreach (var t in sessions)
        {
            // A tab with no drawing is skipped. A throw from either listing counts as no sheets
            // for that drawing, so the other open drawings are still collected.
            if (t?.Doc == null) continue;
            List<PlotPage> ms = null!, pages = null!; string dn = DocName(t);
            try { ms = Plot.ModelSheets(t.Doc); } catch { ms = new List<PlotPage>(); }
            try { pages = Plot.LayoutPages(t.Doc); } catch { pages = new List<PlotPage>(); }
            // Model sheets come before Layout pages for each drawing, and the title is appended
            // only when it is non-empty. For example, drawing "A", sheet "1" and title "Plan" give
            // "A-Model 1 Plan".
            foreach (var p in ms) sheets.Add(new Sheet { S = t, Page = p, Name = dn + "-Model " + p.Name + (p.Title.Length > 0 ? " " + p.Title : "") });
            foreach (var p in pages) sheets.Add(new Sheet { S = t, Page = p, Name = dn + "-" + p.Name });
        }
        return sheets;
    }

    /// <summary>Xuất các tờ (gom theo bản vẽ → một PDF).</summary>
    public static string Run(List<Sheet> chosen, string pdf, bool mono)
    {
        // The temporary name combines the process id with the low 16 bits of TickCount. This keeps
        // two running instances from sharing one scratch file. The result is only written to pdf
        // in SaveAs.
        var set = new PdfSet(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Lorlefen_xuatban_" + Environment.ProcessId + "_" + (Environment.TickCount & 0xFFFF) + ".pdf"));
        try
        {
            using (var pv = Progress.Begin(L($"Xuất bản {chosen.Count} tờ", $"Publishing {chosen.Count} sheets"), true))
            {
            try     // PdfSet dựng sẵn cả một PDF; hủy giữa chừng thì xả bản dở
            {
                // Pages are grouped per drawing so each group gets plot options built from its own
                // file's folder. Groups follow the order in which each drawing first appears among
                // the chosen sheets.
                foreach (var g in chosen.GroupBy(c => c.S))
                {
                    // For a drawing with no path, DwgDir is null rather than an empty folder.
                    var opt = new PlotOpts { Mono = mono, TableFromLayout = true, DwgDir = string.IsNullOrEmpty(g.Key.Path) ? null : System.IO.Path.GetDirectoryName(g.Key.Path) };
                    set.Add(g.Key.Ed.ModelCs, g.Select(c => c.Page).ToList(), opt, DocName(g.Key));
                }
            }
            catch (System.OperationCanceledException) when (pv.Cancelled) { set.Dispose(); return L("Đã hủy xuất bản", "Publish canceled"); }
            }
            // Saving happens after the progress scope has closed, so the save itself cannot be
            // canceled from the progress UI.
            return set.SaveAs(pdf);
        }
        catch (Exception ex) { try { set.Dispose(); } catch { } return L("Lỗi xuất bản: ", "Publish error: ") + ex.Message; }
    }
}
