/*
 * Builds and runs the plot dialog, which turns the user's choices of device, plot area, paper,
 * scale, plot style table and stamp into the public results Pages, Opts, PdfPath and related
 * flags. The constructor creates every control, restores the previous choices from static fields
 * and wires handlers, so that Sync enables or hides controls for the selected source and printer.
 * Collect checks the inputs in order and returns the first error message, or null after filling
 * the results and storing the choices for the next dialog. The OK, batch and preview buttons all
 * run Collect. For a picked window, the caller gets two points first and then calls
 * MakeWindowPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Hộp thoại In/xuất: chọn máy in (PDF hay máy in), vùng in (các Layout sẵn có, tờ ghép,
    /// toàn bộ hình, khung nhìn hiện tại, hay hai điểm lấy trên bản vẽ), khổ giấy ISO full
    /// bleed (ngang/đứng), tỉ lệ hoặc «Vừa khổ giấy», bảng kiểu in, bề dày nét, dấu in.
    /// </summary>
    public sealed class PlotDialog : AvaDialog
    {
        /// <summary>Kiểm thử: thay cho hộp thoại thiết lập dấu in (không ghi tệp).</summary>
        public static Func<PlotStampDialog, bool?> StampProbe;
        /// <summary>Xem trước các trang với tùy chọn in; trả về lỗi hoặc null.</summary>
        public Func<List<PlotPage>, PlotOpts, string> PreviewHook;
        /// <summary>
        /// Pages, Opts, PdfPath and OpenAfter are set by Collect, so they are valid only after it
        /// returns null; a failed attempt can leave an earlier Opts in place.
        /// </summary>
        public List<PlotPage> Pages { get; private set; }
        public PlotOpts Opts { get; private set; }
        public string PdfPath { get; private set; }
        public bool OpenAfter { get; private set; }
        /// <summary>Bấm OK ở vùng «Chọn khung»: quay về lấy hai điểm rồi tạo trang.</summary>
        public bool PickWindow { get; private set; }
        /// <summary>
        /// True only when OK is pressed while the second device entry (index 1) is selected; it is
        /// reset to false if Collect then reports an error.
        /// </summary>
        public bool ToPrinter { get; private set; }
        /// <summary>Bấm "Thêm vào tập PDF" thay vì In: gom trang của nhiều bản vẽ vào một tệp.</summary>
        public bool ToBatch { get; private set; }
        /// <summary>Tên bản vẽ gửi kèm tùy chọn in (PlotOpts.DwgName).</summary>
        public string DwgName;
        /// <summary>Tập PDF đang gom: "{n} trang · {mm:ss}" — để Huỷ/Đóng không làm mất cả buổi.</summary>
        public static string BatchInfo;
        /// <summary>
        /// Layout widths in device-independent pixels; LblW is the label column width used by Row
        /// and RowFill, and by the scale note so it lines up under the field.
        /// </summary>
        const double LblW = 92, BoxW = 330, LeftW = 422, RightW = 380;
        /// <summary>
        /// Picks the English text when Lang.En is set and the Vietnamese text otherwise; every
        /// visible string in the dialog goes through it.
        /// </summary>
        static string L(string vi, string en) => Lang.En ? en : vi;

        /// <summary>
        /// These statics outlive each dialog instance, so the next dialog opens with the last
        /// successful choices; lastSrc = -1 means no source has been chosen yet, and lastPaper and
        /// lastPrinter are indexes into the paper and device lists.
        /// </summary>
        static int lastSrc = -1, lastPaper = 2, lastPrinter = 0;
        static string lastScale = "";        // gõ "1:100" / số; "" — dùng tỉ lệ bản vẽ
        static bool lastOpen = true;
        static bool lastFit = false;
        static bool lastMore = false;        // hộp thoại gọn, đẩy ▸ để mở rộng
        static bool lastPortrait = false;    // khổ đứng hay ngang (chọn A4D luôn đứng)
        static string lastThin = "0.13", lastBold = "0.30", lastHeavy = "0.50";
        static bool lastExact = true;
        /// <summary>
        /// The stamp switch is read once from UiMem when the class is first used, and Collect
        /// writes it back whenever it changes.
        /// </summary>
        static bool lastStamp = TorvoLia.UiMem.Get("plotstamp_on") == "1";
        static string lastTable = "";        // khóa bảng kiểu in đang dùng

        /// <summary>
        /// sheets and layouts are never null: the constructor replaces a null list with an empty
        /// one, so Count can be read without checks.
        /// </summary>
        readonly List<PlotPage> sheets;
        readonly List<PlotPage> layouts;
        /// <summary>
        /// extents and viewBox hold two corners as {x0, y0, x1, y1} in any order; MakePage sorts
        /// them, and Collect rejects a null extents as an empty drawing.
        /// </summary>
        readonly double[] extents;
        readonly double[] viewBox;
        readonly ComboBox printerBox, srcBox, paperBox, scaleList;
        readonly TextBox scaleBox, thinBox, boldBox, heavyBox, pathBox;
        readonly ListBox sheetList;
        readonly CheckBox openBox, fitBox, exactBox, stampBox;
        readonly RadioButton portrait, landscape;
        readonly TextBlock info;
        readonly ComboBox tableBox;
        /// <summary>
        /// Parallel to the items shown in tableBox: tableKeys[i] is the key for item i, "" for the
        /// drawing's own tables, "-mono", "-color", or a table file name.
        /// </summary>
        readonly List<string> tableKeys = new List<string>();
        readonly TextBlock tableInfo;
        /// <summary>
        /// more is the right-hand options column shown or hidden by the &gt; button; fileRow and
        /// tiers are hidden by Sync depending on the device and the lineweight mode.
        /// </summary>
        readonly Control more, fileRow, tiers;
        readonly Button moreBtn, ok;
        /// <summary>
        /// Set while FillTables replaces the table list, so the SelectionChanged handler does not
        /// call TableNote for each change before the list is complete.
        /// </summary>
        bool filling;
        /// <summary>
        /// The source index (0 or 1) whose pages are currently in sheetList, or -1 before the first
        /// fill; Sync refills the list only when this differs from the selected source.
        /// </summary>
        int listFor = -1;

        ACadSharp.CadDocument doc;           // tờ vẽ — để lấy bảng kiểu in ghi trong Page Setup
        string dwgDir;                       // thư mục bản vẽ — xếp .ctb/.stb cạnh tệp

        /// <summary>
        /// Negative top and bottom margins pull check boxes and radio buttons closer together
        /// vertically.
        /// </summary>
        static readonly Avalonia.Thickness Tight = new Avalonia.Thickness(0, -2, 0, -2);
        static readonly IBrush GroupLine =
            new SolidColorBrush(Avalonia.Media.Color.FromRgb(74, 85, 96), 1);

        /// <summary>
        /// Standard scales offered in the drop-down; the typed scale is matched against these exact
        /// strings, so "1:100" selects an entry but "1: 100" does not.
        /// </summary>
        static readonly string[] StdScales =
        {
            "1:1", "1:2", "1:5", "1:10", "1:20", "1:25", "1:50", "1:75",
            "1:100", "1:125", "1:150", "1:200", "1:250", "1:500", "1:1000"
        };

        static TextBlock Txt(string t) =>
            new TextBlock { Text = t, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

        /// <summary>
        /// frames marks a call from INKHUNG, where the sheet list holds the chosen frames;
        /// defaultScale fills the scale box only when no scale was typed in an earlier dialog.
        /// </summary>
        public PlotDialog(Window owner, List<PlotPage> modelSheets,
            List<PlotPage> layoutPages, double[] ext, double[] view,
            string defaultPdf, double defaultScale, bool frames = false, ACadSharp.CadDocument doc = null,
            string dwgDir = null)
        {
            // doc and dwgDir must be set before FillTables runs further down, because it reads the
            // layouts' style sheets and searches dwgDir for tables.
            this.doc = doc; this.dwgDir = dwgDir;
            Title = L("In / xuất PDF", "Plot");
            SizeToContent = SizeToContent.WidthAndHeight;
            // Cửa sổ thường + Chỉ đóng (✕) — không tối đa hoá
            CanResize = false;
            // A null page list becomes an empty list, so the source counts, Sync and Collect work
            // without null checks.
            sheets = modelSheets ?? new List<PlotPage>();
            layouts = layoutPages ?? new List<PlotPage>();
            extents = ext;
            viewBox = view;

            printerBox = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            printerBox.Name = "printer";
            srcBox = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            srcBox.Name = "source";
            paperBox = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            paperBox.Name = "paper";
            scaleList = new ComboBox { Width = 105, Margin = new Thickness(4, 0, 12, 0) };
            scaleBox = DlgUi.Box("", 90);
            scaleBox.Name = "scale";
            scaleList.Name = "scales";
            // Lineweight boxes are 58 wide, with MinWidth cleared so the three fit on one row with
            // their labels.
            static TextBox Small() { var b = DlgUi.Box("", 58); b.MinWidth = 0; return b; }
            thinBox = Small(); boldBox = Small(); heavyBox = Small();
            thinBox.Name = "thin"; boldBox.Name = "bold"; heavyBox.Name = "heavy";
            pathBox = DlgUi.Box("", double.NaN);
            pathBox.Name = "path";
            // Multiple selection lets the user plot any subset of sheets or layouts; Collect walks
            // the selection by index against the source list.
            sheetList = new ListBox { Height = 140, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                SelectionMode = SelectionMode.Multiple };
            sheetList.Name = "list";
            DlgUi.Compact(sheetList);
            openBox = new CheckBox { Margin = Tight, Name = "open" };
            fitBox = new CheckBox { Margin = Tight, Name = "fit" };
            exactBox = new CheckBox { Margin = Tight, Name = "exact" };
            stampBox = new CheckBox { Margin = Tight, Name = "stamp" };
            portrait = new RadioButton { GroupName = "plotorient", Margin = Tight, Name = "portrait"}; 
            landscape = new RadioButton { GroupName = "plotorient", Margin = Tight, Name = "landscape" };
            
            info = new TextBlock { Foreground = DlgUi.Err, TextWrapping = TextWrapping.Wrap,
                Width = 440, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0) };
            info.Name = "info";
            tableBox = new ComboBox { Width = 250, Name = "table" };
            tableInfo = new TextBlock { Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap,
                Width = 362, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0), Name = "tableinfo" };

            // Plot.CanPrintGdi chooses between the Windows-printer label and tooltip and the
            // system-printer (CUPS) ones; the list still has two entries either way, so index 1
            // always means printing.
            bool canPrint = Plot.CanPrintGdi;
            printerBox.ItemsSource = new List<string>
            {
                L("PDF (Lorlefen) — ghi tệp .pdf", "DWG To PDF (Lorlefen)"),
                canPrint ? L("Máy in Windows…", "Windows printer...")
                    : L("Máy in… (máy in của hệ thống)", "Printer... (system printer)")
            };
            ToolTip.SetTip(printerBox, canPrint
                ? L("PDF (Lorlefen): ghi tệp .pdf vào chỗ chọn ở dưới.\n" +
                    "Máy in Windows: bấm In → hộp chọn máy in của Windows (máy in, khổ giấy, hướng, " +
                    "số bản) → in thẳng; tờ đặt vừa vùng in, căn giữa, xoay khi khác hướng giấy.",
                    "DWG To PDF (Lorlefen): writes the .pdf file chosen below.\n" +
                    "Windows printer: press Plot → the Windows print dialog (printer, paper, orientation, copies) → " +
                    "prints directly; the sheet fits the printable area, centred, rotated when its orientation differs from the paper.")
                : L("PDF (Lorlefen): ghi tệp .pdf vào chỗ chọn ở dưới.\n" +
                    "Máy in: bấm In → hộp chọn máy in của hệ thống (CUPS: máy in, số bản, vừa vùng in" +
                    " / 1:1) → in thẳng, mỗi khổ giấy một việc in. " +
                    "Máy chưa có máy in: mở PDF tạm trong trình xem PDF để in từ đó.", "DWG To PDF (Lorlefen): writes the .pdf file chosen below.\nPrinter: press Plot → choose a system printer (CUPS: printer, copies, fit / 1:1) → prints directly, one job per paper size. No printer installed: opens a temporary PDF in the PDF viewer to print from there."));
            // Index 0 is the PDF writer and index 1 the printer; Sync and the OK handler both test
            // these indexes.
            printerBox.SelectedIndex = lastPrinter;
            // The order of these five entries is fixed: 0 sheets, 1 layouts, 2 extents, 3 current
            // view, 4 picked window; Sync, Collect and the info text all switch on these indexes.
            srcBox.ItemsSource = new List<string>
            {
frames ? L($"Các khung đã chọn — INKHUNG ({sheets.Count} trang)", $"Selected frames — INKHUNG ({sheets.Count} pages)")
                    : Lang.En ? $"Dalmerix sheets in Model ({sheets.Count})"
                        : $"Các tờ ghép trong Model ({sheets.Count} tờ)",
Lang.En ? $"Layouts ({layouts.Count})"
                        : $"Các Layout — dàn trang trên giấy ({layouts.Count})",
                L("Toàn bộ hình", "Extents"),
                L("Khung nhìn hiện tại", "Display"),
                L("Chọn khung (bấm hai góc)…", "Window")
            };
            // Labels are built in Plot.Papers order, so paperBox.SelectedIndex can index
            // Plot.Papers directly.
            paperBox.ItemsSource = Plot.Papers.Select(p => PaperLabel(p)).ToList();
            // A remembered source is reused unless it was 0 or 1 and that list is now empty; in
            // that case, or with no memory, it falls back to sheets, then layouts, then extents.
            // Example: lastSrc = 1 with no layouts and 3 sheets gives index 0.
            srcBox.SelectedIndex = lastSrc < 0 || (lastSrc <= 1 && (lastSrc == 0 ? sheets : layouts).Count <= 0)
                ? (sheets.Count > 0 ? 0 : (layouts.Count > 0 ? 1 : 2))
                : lastSrc;
            // Gọi từ INKHUNG: mở sẵn nguồn các khung đã chọn (tích hết).
            if (frames && sheets.Count > 0)
                srcBox.SelectedIndex = 0;
            // The remembered paper index starts at 2 and is restored as-is; the paper handler
            // below may then force portrait for A4D.
            paperBox.SelectedIndex = lastPaper;

            scaleList.ItemsSource = StdScales.ToList();
            scaleList.PlaceholderText = L("chuẩn…", "std...");
            // Precedence of the initial scale text: the last typed scale, then the drawing's scale
            // (defaultScale 50 gives "1:50", 12.5 gives "1:12.5"), then "1:100".
            string sc = lastScale.Length > 0 ? lastScale
                : defaultScale > 0 ? "1:" + defaultScale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                : "1:100";
            scaleBox.Text = sc;
            // IndexOf returns -1 for a scale not in StdScales, which leaves the standard-scale
            // list with nothing selected.
            scaleList.SelectedIndex = Array.IndexOf(StdScales, sc);
            fitBox.IsChecked = lastFit;
            openBox.IsChecked = lastOpen;
            exactBox.IsChecked = lastExact;
            // SetPortrait checks one radio button and clears the other under orientBusy, so their
            // handlers do not react to this initial setting.
            SetPortrait(lastPortrait);
            thinBox.Text = lastThin; boldBox.Text = lastBold; heavyBox.Text = lastHeavy;
            // defaultPdf may be null; the box then starts empty, and Collect asks for a file name
            // unless printing or batching.
            pathBox.Text = defaultPdf ?? "";
            openBox.Content = L("Mở PDF sau khi in", "Open file after plotting");
            fitBox.Content = L("Vừa khổ giấy", "Fit to paper");
            exactBox.Content = L("In theo bề dày nét của đối tượng", "Plot object lineweights");
            ToolTip.SetTip(exactBox, L("Mỗi nét in đúng lineweight của đối tượng / lớp / block (Default = 0,25 mm). Bỏ chọn: in theo 3 bậc mảnh / đậm / rất đậm.", "Each object plots with its own lineweight (Default = 0.25 mm). Off: three tiers thin / bold / heavy."));
            portrait.Content = L("Đứng", "Portrait");
            landscape.Content = L("Ngang", "Landscape");
            string tipScale = L("Tỉ lệ in: mm giấy = đơn vị bản vẽ — gõ 1:100 (hoặc 100, 2:1) hay chọn tỉ lệ chuẩn ở ô bên cạnh.", "Plot scale: mm = units — type 1:100 (or 100, 2:1) or pick a standard scale in the next box.");
            ToolTip.SetTip(scaleBox, tipScale);
            ToolTip.SetTip(scaleList, tipScale);

            var left = new StackPanel { MinWidth = 440 };
            // Tệp PDF: cả tên lẫn thư mục — kèm nút Duyệt để chọn chỗ lưu.
            var browse = new Button { Content = "…", Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(4, 0, 0, 0), Name = "browse" };
            ToolTip.SetTip(browse, L("Chọn chỗ lưu tệp PDF…", "Choose where to save the PDF file..."));
            // The file picker opens on the folder and file name already typed; SafeDir returns
            // null for a missing or invalid folder, so the picker uses its own default.
            browse.Click += (s, e) =>
            {
                var fp = new FilePick { Filter = "PDF|*.pdf",
                    FileName = Path.GetFileName(pathBox.Text ?? ""),
                    InitialDirectory = SafeDir(pathBox.Text) };
                // pathBox changes only when the save dialog is confirmed; cancelling keeps the
                // typed path.
                if (Dlg.PickSave(fp, this)) pathBox.Text = fp.FileName;
            };
            // fileRow is kept in a field so Sync can hide the file name when the printer is the
            // chosen device.
            fileRow = RowFill(L("Tệp PDF", "File name"), pathBox, browse);
            left.Children.Add(Group(L("Máy in / thiết bị in", "Printer/plotter"),
                RowFill(L("Tên", "Name"), printerBox), fileRow,
                Row("", openBox)));
            left.Children.Add(Group(L("Khổ giấy", "Paper size"), paperBox));
            left.Children.Add(Group(L("Vùng in", "Plot area"), RowFill(L("In gì", "What to plot"), srcBox), sheetList));
            left.Children.Add(Group(L("Tỉ lệ in", "Plot scale"),
                Row(L("Tỉ lệ", "Scale"), scaleBox, scaleList, fitBox),
                new TextBlock { Text = L("(mm giấy = đơn vị bản vẽ)", "(mm = units)"), Foreground = DlgUi.Dim,
                    Margin = new Thickness(LblW, 0, 0, 0) }));
            // A batch started in an earlier dialog is shown here, so the user can see that pages
            // are already collected before cancelling or closing.
            if (BatchInfo != null)
                left.Children.Add(new TextBlock { Text = L("Tập PDF đang gom: ", "PDF batch in progress: ") + BatchInfo,
                    Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, Width = 440,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 6, 0, 0) });
            // info shows both hints (dim) and errors (red); Sync, ShowErr and Preview each set its
            // colour before its text.
            left.Children.Add(info);

            // Nút «Thư mục…» cạnh bảng kiểu in: chọn thư mục chứa .ctb/.stb
            var tabledir = new Button { Content = L("Thư mục…", "Folder..."), Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(4, 0, 0, 0), Name = "tabledir" };
            ToolTip.SetTip(tabledir, L($"Thư mục chứa bảng kiểu in .ctb / .stb (vd. Plot Styles của AutoCAD máy khác, bảng của công ty). Lorlefen tự dò: thư mục bản vẽ, {PlotStyleTable.UserDir}, Plot Styles của AutoCAD trên máy", $"Folder with .ctb / .stb plot style tables. Lorlefen also searches the drawing folder, {PlotStyleTable.UserDir} and AutoCAD Plot Styles on this computer"));
            // Choosing a folder refills the table list, so tables found there appear at once.
            tabledir.Click += (s, e) => ChooseTableDir();
            var tierStack = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            tierStack.Children.Add(new TextBlock { Text = L("Nét (mm)", "Lineweights (mm)") + ":", Foreground = DlgUi.Dim });
            tierStack.Children.Add(Row("", Txt(L("mảnh ", "thin ")), thinBox, Txt(L("  đậm ", "  bold ")), boldBox,
                Txt(L("  rất đậm ", "  heavy ")), heavyBox));
            // The three-tier lineweight row is hidden by Sync when object lineweights are plotted.
            tiers = tierStack;

            var right = new StackPanel();
            var rowOr = new StackPanel();  // khổ đứng/ngang
            rowOr.Children.Add(portrait); rowOr.Children.Add(landscape);
            right.Width = RightW;
            right.Margin = new Thickness(12, 0, 0, 0);
            // Nút Thư mục cùng hàng ô chọn bảng kiểu in
            var tableRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            tableRow.Children.Add(tableBox); tableRow.Children.Add(tabledir);
            var tableStack = new StackPanel();
            tableStack.Children.Add(tableRow); tableStack.Children.Add(tableInfo);
            right.Children.Add(Group(L("Bảng kiểu in (gán bút)", "Plot style table (pen assignments)"), tableStack));
            // Dấu in (PLOTSTAMP) — ghi tên bản vẽ, ngày giờ… ở góc tờ (tùy chọn)
            stampBox.Content = L("Bật dấu in", "Plot stamp on");
            stampBox.IsChecked = lastStamp;
            stampBox.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            ToolTip.SetTip(stampBox, L("Ghi tên bản vẽ, Layout, ngày giờ, người in, thiết bị, khổ giấy, tỉ lệ ở góc tờ (PLOTSTAMP)", "Stamp drawing name, layout, date, user, device, paper size and scale in a corner (PLOTSTAMP)"));
            // Thiết lập dấu in
            var stampSet = new Button { Content = "…", Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(8, 0, 0, 0), Name = "stampset",VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center};
            ToolTip.SetTip(stampSet, L("Thiết lập dấu in…", "Plot Stamp Settings..."));
            stampSet.Click += (s, e) => StampSettings();
            var stampRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0) };
            stampRow.Children.Add(stampBox); stampRow.Children.Add(stampSet);
            right.Children.Add(Group(L("Tùy chọn in", "Plot options"), exactBox, tiers, stampRow));
            right.Children.Add(Group(L("Hướng bản vẽ", "Drawing orientation"), rowOr));
            // The right column is kept in more so SyncMore can show or hide it with the > button.
            more = right;
            // Runs before the SelectionChanged handler below is attached; it sets the note for the
            // initial table itself by calling TableNote.
            FillTables();
            // Ignores selection changes made while FillTables is replacing the items, so the note
            // is written once with the final list.
            tableBox.SelectionChanged += (s, e) => { if (!filling) TableNote(); };

            ok = DlgUi.Btn(L("Đồng ý", "OK"), true);
            ok.Name = "ok";
            var cancel = DlgUi.Btn(L("Thôi", "Cancel"), cancel: true);
            cancel.Name = "cancel";
            // Tập PDF: gom trang của NHIỀU bản vẽ vào MỘT tệp — nhiều bản vẽ
            // in ra 1 PDF thay vì hàng chục file rời
            var batch = DlgUi.Btn(BatchInfo == null
                ? L("Thêm vào tập PDF", "Add to PDF batch")
                : L("Thêm vào tập PDF (+)", "Add to PDF batch (+)"));
            // The label gets a "(+)" when a batch is already open, so the user can see that pages
            // will be added to it.
            batch.Name = "batch";
            ToolTip.SetTip(batch, L("Gom trang của NHIỀU bản vẽ vào MỘT tệp PDF: thêm các trang này vào tập, mở bản vẽ khác rồi thêm tiếp; xong: Tệp ▸ Xuất tập PDF…", "Collect pages of SEVERAL drawings into ONE PDF: add these pages, open another drawing and add again; finally File ▸ Export PDF batch..."));
            var preview = DlgUi.Btn(L("Xem trước…", "Preview..."));
            preview.Name = "preview"; preview.Margin = new Thickness(0);
            moreBtn = new Button { Content = ">", Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(6, 0, 0, 0), MinWidth = 34,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, Name = "more" };
            ToolTip.SetTip(moreBtn, L("Thêm tùy chọn (bảng kiểu in, bề dày nét, hướng giấy)", "More options"));
            // Preview and batch sit on the left of the footer; OK, Cancel and the options toggle
            // sit on the right.
            var footBar = DlgUi.BarLR(new[] { preview, batch }, new[] { ok, cancel, moreBtn });

            // Hai cột: trái luôn hiện, phải (thêm tùy chọn) thu/mở bằng nút >
            var outer = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto") };
            // Column 0 is star-sized and column 1 is Auto, so hiding the right column collapses
            // its width and the dialog shrinks to the left column.
            outer.Children.Add(left);
            Grid.SetColumn(right, 1);
            outer.Children.Add(right);
            // The content is wrapped with scrolling enabled, and Cap limits the window to 1200 ×
            // 800, so a tall dialog scrolls instead of growing past the screen.
            Content = DlgUi.Shell(outer, footBar, scroll: true);
            DlgUi.Cap(this, 1200, 800);

            // ToBatch is set before Collect so an empty PDF file name is accepted for a batch; it
            // is reset if Collect reports an error.
            batch.Click += (s, e) => { ToBatch = true;
                var err = Collect(); if (err == null) { DialogResult = true; return; } ToBatch = false; ShowErr(err); };
            // ToPrinter is read from the device list before Collect for the same reason: printing
            // needs no file name. On error it goes back to false and the message appears in info.
            ok.Click += (s, e) => {
                ToPrinter = printerBox.SelectedIndex == 1;
                var err = Collect(); if (err == null) { DialogResult = true; return; } ToPrinter = false; ShowErr(err); };
            cancel.Click += (s, e) => Close();
            preview.Click += (s, e) => Preview();
            // The toggle flips the static lastMore, so the next dialog opens with the options
            // column in the same state.
            moreBtn.Click += (s, e) => { lastMore = !lastMore; SyncMore(); };
            srcBox.SelectionChanged += (s, e) => Sync();
            // Choosing the A4D paper switches the orientation to portrait; other papers leave the
            // current orientation unchanged.
            paperBox.SelectionChanged += (s, e) => {
                int pi = paperBox.SelectedIndex;
                if (pi >= 0 && pi < Plot.Papers.Length && Plot.Papers[pi].Item1 == "A4D") SetPortrait(true); // A4D luôn ĐỨNG
            };
            printerBox.SelectionChanged += (s, e) => Sync();
            fitBox.IsCheckedChanged += (s, e) => Sync();
            exactBox.IsCheckedChanged += (s, e) => Sync();
            // orientBusy skips the event raised while SetPortrait itself is changing the buttons;
            // a user click on either button goes through SetPortrait so both buttons stay
            // consistent.
            portrait.IsCheckedChanged += (s, e) => { if (!orientBusy && portrait.IsChecked == true) SetPortrait(true); };
            landscape.IsCheckedChanged += (s, e) => { if (!orientBusy && landscape.IsChecked == true) SetPortrait(false); };
            // Picking a standard scale copies it into the text box, unless the text already equals
            // it; scaleBusy stops this while the text handler is moving the selection.
            scaleList.SelectionChanged += (s, e) =>
            {
                if (scaleBusy) return;
                if (scaleList.SelectedItem is string t && t != (scaleBox.Text ?? "")) scaleBox.Text = t;
            };
            // Typing keeps the list in step: "1:50" selects that entry, while "1:60" sets index
            // -1. The list handler then returns early, so it does not write back into the box
            // being edited.
            scaleBox.TextChanging += (s, e) =>
            {
                if (scaleBusy) return;
                scaleBusy = true;
                try { scaleList.SelectedIndex = Array.IndexOf(StdScales, (scaleBox.Text ?? "").Trim()); }
                finally { scaleBusy = false; }
            };
            // Focus goes to OK when the window opens, so Enter plots with the restored settings.
            Opened += (s, e) => ok.Focus();
            // Both syncs run after all handlers are attached, so the initial visibility and hint
            // text match the restored source, device and options.
            SyncMore();
            Sync();
        }

        /// <summary>
        /// Labels put the long side first, whatever order the tuple holds. Example: ("A3", 420,
        /// 297) gives "ISO full bleed A3 (420.00 x 297.00 MM)". A4D is shown as A4 with a portrait
        /// suffix.
        /// </summary>
        static string PaperLabel(Tuple<string, double, double> p)
        {
            string name = p.Item1 == "A4D" ? "A4" : p.Item1;
            double shortMm = Math.Min(p.Item2, p.Item3), longMm = Math.Max(p.Item2, p.Item3);
            return "ISO full bleed " + name + " (" + longMm.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + " x " + shortMm.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " MM)"
                + (p.Item1 == "A4D" ? L(" — đứng", " — portrait") : "");
        }

        /// <summary>Cụm có tiêu đề và khung viền.</summary>
        static Control Group(string head, params Control[] kids)
        {
            // Children go into an inner panel inside a 1-pixel bordered box, with the bold heading
            // above the box in an outer panel.
            var inner = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
            foreach (var k in kids) inner.Children.Add(k);
            var box = new Border
            {
                BorderBrush = GroupLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Child = inner
            };
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            panel.Children.Add(new TextBlock { Text = head, FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(2, 0, 0, 2) });
            panel.Children.Add(box);
            return panel;
        }

        /// <summary>Hàng: nhãn + ô chiếm hết phần còn lại + các nút bên phải.</summary>
        static DockPanel RowFill(string lbl, Control fill, params Control[] right)
        {
            // LastChildFill makes the control added last take the remaining width, so fill is
            // added after the label and the right-hand buttons.
            var dp = new DockPanel { Margin = new Thickness(0, 2, 0, 2), LastChildFill = true };
            // An empty label adds no label column, so the row starts at the left edge.
            if (lbl.Length > 0)
            {
                var l = new TextBlock { Text = lbl, Width = LblW, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                DockPanel.SetDock(l, Dock.Left);
                dp.Children.Add(l);
            }
            // Right-docked children are stacked from the right edge in the order they are added;
            // adding them in reverse keeps the array's left-to-right order on screen.
            for (int i = right.Length - 1; i >= 0; i--)
            {
                right[i].VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                DockPanel.SetDock(right[i], Dock.Right);
                dp.Children.Add(right[i]);
            }
            fill.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            fill.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            // Added last so that the DockPanel stretches it over the space left between the label
            // and the buttons.
            dp.Children.Add(fill);
            return dp;
        }

        /// <summary>Hàng: nhãn + các ô xếp ngang.</summary>
        static StackPanel Row(string lbl, params Control[] els)
        {
            // Unlike RowFill, nothing stretches here; each control keeps its own width, and the
            // label is given the same LblW width so fields line up.
            var sp = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            if (lbl.Length > 0)
                sp.Children.Add(new TextBlock { Text = lbl, Width = LblW, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            foreach (var el in els)
            {
                el.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                sp.Children.Add(el);
            }
            return sp;
        }

        /// <summary>
        /// Set only inside SetPortrait, so the radio-button handlers can tell their own change from
        /// a user click.
        /// </summary>
        bool orientBusy;
        /// <summary>
        /// Applies the static lastMore to the options column and flips the arrow on the toggle:
        /// "&lt;" when open, "&gt;" when closed.
        /// </summary>
        void SyncMore()
        {
            more.IsVisible = lastMore;
            moreBtn.Content = lastMore ? "<" : ">";
        }

        // Đặt hướng giấy; orientBusy chặn vòng lặp sự kiện của hai nút chọn
        void SetPortrait(bool tall)
        {
            // The try/finally clears orientBusy even if a handler throws, so later user clicks are
            // not ignored.
            orientBusy = true;
            try { portrait.IsChecked = tall; landscape.IsChecked = !tall; }
            finally { orientBusy = false; }
        }

        /// <summary>
        /// Errors use the red brush; Sync sets the dim brush back on the next change of source,
        /// device or option.
        /// </summary>
        void ShowErr(string err) { info.Foreground = DlgUi.Err; info.Text = err; }

        /// <summary>Thư mục của tệp sẵn — đưa vào trình chọn tệp (đường dẫn rỗng/sai → null).</summary>
        static string SafeDir(string p)
        {
            // Returns the folder only if it exists; paths that make GetDirectoryName throw also
            // give null, so the picker uses its own default.
            try { string d = Path.GetDirectoryName(p); return Directory.Exists(d) ? d : null; }
            catch { return null; }
        }

        // --- bảng kiểu in (.ctb/.stb) ---
        List<string> usedTables = new List<string>();
        /// <summary>Bảng kiểu in: tất cả các bảng thấy được + "Theo bản vẽ" (ghi trong Page Setup) + "Đen trắng".</summary>
        void FillTables()
        {
            // PlotStyleMode 0 is treated as named mode, so only .stb tables are offered, and .ctb
            // otherwise. usedTables keeps the distinct file names, compared without case, of the
            // layouts' style sheets with that extension.
            bool named = doc != null && doc.Header.PlotStyleMode == 0;   // chế độ NAMED (.stb)
            // không có tờ vẽ → không có Page Setup
            usedTables = doc == null ? new List<string>() : doc.Layouts.Select(l => l.StyleSheet)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => Path.GetFileName(x.Trim()))
                .Where(x => x.EndsWith(named ? ".stb" : ".ctb", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // items and tableKeys are built together so an index in tableBox maps straight to its
            // key.
            var items = new List<string>();
            tableKeys.Clear();
            // "As in drawing" is offered, under key "", only when at least one layout names a
            // table of the current kind.
            if (usedTables.Count > 0)
            {
                items.Add(L("Theo bản vẽ (", "As in drawing (") + string.Join(", ", usedTables) + ")");
                tableKeys.Add("");
            }
            // Tables found by PlotStyleTable.Available for this drawing folder are filtered to the
            // same extension as the used tables.
            foreach (var a in PlotStyleTable.Available(dwgDir)
                .Where(x => x.EndsWith(named ? ".stb" : ".ctb", StringComparison.OrdinalIgnoreCase)))
            { items.Add(a); tableKeys.Add(a); }
            // The monochrome and colour entries are added on every fill, so the list is never
            // empty and Collect can always find a key.
            items.Add(L("Không dùng — đen trắng", "None — monochrome"));
            tableKeys.Add("-mono");
            items.Add(L("Không dùng — màu", "None — color"));
            tableKeys.Add("-color");
            // filling is cleared in finally, so a failing ItemsSource assignment cannot leave the
            // table note frozen.
            filling = true;
            try
            {
                tableBox.ItemsSource = items;
                // The remembered key is matched without case; if it is gone, for example a table
                // from a folder no longer searched, the first entry is selected.
                int j = tableKeys.FindIndex(k => k.Equals(lastTable, StringComparison.OrdinalIgnoreCase));
                tableBox.SelectedIndex = j >= 0 ? j : 0;
            }
            finally { filling = false; }
            // Called explicitly because the handler was suppressed during the fill.
            TableNote();
        }

        void TableNote()
        {
            // An out-of-range index gives the key "", which lists the drawing's own tables or
            // shows nothing when there are none.
            int i = tableBox.SelectedIndex;
            string k = i >= 0 && i < tableKeys.Count ? tableKeys[i] : "";
            // The two "no table" keys get a fixed note and need no table lookup.
            if (k == "-mono") { tableInfo.Text = L("In đen trắng, bề dày theo nét của bản vẽ (hoặc 3 bậc).", "Monochrome, lineweights from the drawing (or three tiers)."); return; }
            if (k == "-color") { tableInfo.Text = L("In màu như bản vẽ (màu 7 / trắng in đen), bề dày theo nét của bản vẽ.", "Colors as in the drawing (color 7 / white plots black)."); return; }
            // A named key is described alone; "" describes every table the layouts name, one line
            // each.
            var keys = k.Length > 0 ? new List<string> { k } : usedTables;
            var lines = new List<string>();
            foreach (var key in keys)
            {
                // Each key is looked up again with the drawing folder; a missing table gets a line
                // saying its pages plot monochrome, and a found one shows its file path, or the
                // built-in label when Path is null.
                var t = PlotStyleTable.Get(key, dwgDir, out string why);
                lines.Add(t == null ? key + L(": KHÔNG có trên máy — trang dùng bảng này in đen trắng theo bề dày nét bản vẽ (chép tệp vào " + PlotStyleTable.UserDir + " hoặc bấm Thư mục…)",
                        ": NOT found on this computer — pages using it plot monochrome (copy the file to " + PlotStyleTable.UserDir + " or click Folder...)")
                    : key + ": " + (t.Path ?? L("bảng chuẩn dựng sẵn", "built-in standard table")));
            }
            // One line per table.
            tableInfo.Text = string.Join("\n", lines);
        }

        /// <summary>
        /// The folder choice is global: PlotStyleTable.ExtraDir is static, so it affects table
        /// lookups after this dialog closes.
        /// </summary>
        void ChooseTableDir()
        {
            // The picker starts in the previous extra folder only if it still exists; otherwise
            // null is passed.
            var dir = Dlg.PickFolder(L("Thư mục chứa bảng kiểu in .ctb / .stb",
                "Folder with .ctb / .stb plot style tables"),
                !string.IsNullOrEmpty(PlotStyleTable.ExtraDir) && Directory.Exists(PlotStyleTable.ExtraDir) ? PlotStyleTable.ExtraDir : null,
                this);
            // A cancelled picker returns null and changes nothing.
            if (dir == null) return;
            PlotStyleTable.ExtraDir = dir;
            // Failure to store the folder in UiMem is ignored; the folder still applies for the
            // rest of the session.
            try { TorvoLia.UiMem.Set("ctb_dir", dir); } catch { }
            // The refill keeps the selected key if it is still listed and adds any tables in the
            // new folder.
            FillTables();
        }

        /// <summary>
        /// Edits a copy built from PlotStamp.Current; the current stamp changes only when the
        /// dialog returns true.
        /// </summary>
        void StampSettings()
        {
            var set = new PlotStampDialog(PlotStamp.Current);
            // StampProbe stands in for the modal dialog; with a probe, the new stamp is applied
            // but PlotStamp.Save is not called.
            if ((StampProbe != null ? StampProbe(set) : Dlg.ShowModal(set, this)) == true)
            { PlotStamp.Current = set.Stamp; if (StampProbe == null) PlotStamp.Save(); }  // kiểm thử (StampProbe): không ghi tệp
        }

        /// <summary>Các trang hiện trong khung «Vùng in» (tờ ghép hay các Layout).</summary>
        List<PlotPage> ListPages => listFor == 0 ? sheets : listFor == 1 ? layouts : null;

        /// <summary>
        /// Refreshes control states from the source, device and check boxes; it is called on each
        /// change and once at construction.
        /// </summary>
        void Sync()
        {
            // Indexes 0 and 1 are page sources whose pages carry their own paper and scale;
            // indexes 2 to 4 use the paper, scale and orientation chosen here.
            int s = srcBox.SelectedIndex;
            bool pages = (s == 0 || s == 1);
            // Refilling selects every page, so switching source drops a hand-made selection;
            // staying on the same source keeps it.
            if (pages && listFor != s)                 // đổi nguồn → điền lại khung và tích hết
            {
                sheetList.ItemsSource = (s == 0 ? sheets : layouts).Select(p => p.ToString()).ToList();
                sheetList.SelectAll();
                listFor = s;
            }
            // Paper, fit, scale and orientation are disabled for page sources because those values
            // come from each page.
            sheetList.IsEnabled = pages;
            paperBox.IsEnabled = !pages;
            fitBox.IsEnabled = !pages;
            // The scale field is also disabled when Fit to paper is ticked, because Collect then
            // ignores the scale text.
            scaleBox.IsEnabled = scaleList.IsEnabled = !pages && fitBox.IsChecked != true;
            portrait.IsEnabled = landscape.IsEnabled = !pages;
            sheetList.IsVisible = pages;
            // The file name row and the open-after option only apply to PDF output, device index
            // 0.
            fileRow.IsVisible = printerBox.SelectedIndex == 0;     // in máy: không tên tệp
            openBox.IsEnabled = printerBox.SelectedIndex == 0;
            // The three tiers are shown only when object lineweights are off.
            tiers.IsVisible = exactBox.IsChecked != true;      // bề dày 3 bậc — chỉ khi không in nét thật
            info.Foreground = DlgUi.Dim;
            // The hint depends on the source: source 4 explains the two-corner pick, and sources 0
            // and 1 change text when their list is empty. Sources 2 and 3 clear the hint.
            info.Text = s == 4 ? L("Sau khi bấm Đồng ý: bấm hai góc khung cần in trên bản vẽ.", "After OK: pick two corners of the window to plot.")
                : s == 1 ? (layouts.Count > 0
                    ? L("Mỗi Layout in cả tờ giấy của nó 1:1 (khổ, khung nhìn, tỉ lệ khung nhìn theo bản vẽ).", "Each Layout plots its whole sheet 1:1 (page setup of the drawing).")
                    : L("Bản vẽ chưa có Layout có nội dung (DTR / DTRKT → Layout).", "The drawing has no Layout with content."))
                : s == 0 ? (sheets.Count == 0
                    ? L("Bản vẽ chưa có tờ ghép (DTR → Model / DTRKM). Chọn vùng khác.", "The drawing has no Dalmerix sheets (DTR → Model / DTRKM). Choose another plot area.")
                    : L("Mỗi tờ in theo khổ và tỉ lệ của tờ; chọn nhiều tờ = một PDF nhiều trang.", "Each sheet plots at its own paper size and scale; several sheets = one multi-page PDF."))
                : "";
        }

        /// <summary>
        /// Guards the two scale handlers against each other while the list selection follows the
        /// typed text.
        /// </summary>
        bool scaleBusy;
        /// <summary>
        /// Accepts only numbers above zero, so a lineweight of 0 or a negative value is rejected.
        /// </summary>
        bool Num(TextBox b, out double v) => Dalmerix.Studio.PropModel.Num(b.Text, out v) && v > 0;

        /// <summary>
        /// Returns k in drawing units per paper millimetre. Examples: "1:100" gives 100, "2:1"
        /// gives 0.5, "100" gives 100. Zero, negative or unreadable parts return false.
        /// </summary>
        static bool ParseScale(string s, out double k)
        {
            k = 0;
            // Spaces are removed, so "1 : 100" parses like "1:100".
            s = (s ?? "").Trim().Replace(" ", "");
            // ':' is tried first and '=' is accepted as the separator when there is no colon, so
            // "1=50" gives 50.
            int c = s.IndexOf(':');
            if (c < 0) c = s.IndexOf('=');
            // A bare number is read as 1:number.
            if (c < 0) return Dalmerix.Studio.PropModel.Num(s, out k) && k > 0;        // chỉ một con số = 1:số
            // Both sides must parse and be positive, so "0:100" and "1:" fail.
            if (!Dalmerix.Studio.PropModel.Num(s.Substring(0, c), out double a) || !Dalmerix.Studio.PropModel.Num(s.Substring(c + 1), out double b) || a <= 0 || b <= 0) return false;
            // Units on the right divided by paper mm on the left.
            k = b / a;                                         // 1:100 = 1mm giấy / 100mm bản vẽ
            return true;
        }

        /// <summary>
        /// Validates in a fixed order and returns the first error message; null means the results
        /// and the remembered settings were filled.
        /// </summary>
        string Collect()
        {
            // All three tiers are checked even when object lineweights are used, because PlotOpts
            // always carries them.
            if (!Num(thinBox, out double thin) || !Num(boldBox, out double bold) || !Num(heavyBox, out double heavy))
                return L("Bề dày nét phải là số > 0 (mm)", "Lineweights must be numbers > 0 (mm)");
            // scale stays 0 for page sources and when Fit to paper is ticked; that 0 goes into the
            // page's K or PickK unchanged.
            double scale = 0;
            int s = srcBox.SelectedIndex;
            // A scale is parsed only for sources 2 to 4 without Fit to paper.
            if (s > 1 && fitBox.IsChecked != true && !ParseScale(scaleBox.Text, out scale))
                return L("Tỉ lệ phải dạng 1:100 (hoặc tích Vừa khổ giấy)", "Scale must look like 1:100 (or tick Fit to paper)");
            // Surrounding spaces and double quotes are stripped, so a pasted quoted path still
            // works.
            string pdf = (pathBox.Text ?? "").Trim().Trim('"');
            // An empty name is an error only for plain PDF output; printing and batching do not
            // need it.
            if (pdf.Length == 0 && !ToPrinter && !ToBatch) return L("Chọn tệp PDF", "Choose a PDF file name");
            // The extension is added when missing: "plan" becomes "plan.pdf"; "plan.PDF" is kept
            // as typed.
            if (pdf.Length > 0 && !pdf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdf += ".pdf";
            // Bảng kiểu in (.ctb/.stb): "" = theo bản vẽ · "-mono" = đen trắng · "-color" = màu · khác = bảng đặt tên
            string tkey = tableBox.SelectedIndex >= 0 && tableBox.SelectedIndex < tableKeys.Count ? tableKeys[tableBox.SelectedIndex] : "-mono";
            PlotStyleTable tbl = null;
            // Only a named table needs loading; "" and the two "-" keys are handled by PlotOpts
            // flags.
            if (tkey.Length > 0 && !tkey.StartsWith("-"))
            {
                tbl = PlotStyleTable.Get(tkey, dwgDir, out string tx);
                // A named table that can't be loaded stops the plot with the lookup's reason,
                // passed through Lang.T.
                if (tbl == null) return L("Không dùng được bảng ", "Cannot use plot style table ") + tkey + ": " + Lang.T(tx ?? "");
            }
            // Mono is false only for "-color", so named tables and the drawing's own tables are
            // also sent with Mono set. The stamp is cloned so later edits do not change these
            // options, and Device is null when printing.
            Opts = new PlotOpts { Mono = tkey != "-color", Thin = thin, Bold = bold, Heavy = heavy, ExactLw = exactBox.IsChecked == true,
                Table = tbl, TableFromLayout = tkey.Length == 0, DwgDir = dwgDir,
                Stamp = stampBox.IsChecked == true ? PlotStamp.Current.Clone() : null,   // PLOTSTAMP — bản sao lúc in
                Device = ToPrinter ? null : "Lorlefen PDF",
                DwgName = DwgName };
            // The stamp switch is stored in UiMem only when it changed and no StampProbe is set.
            if (lastStamp != (stampBox.IsChecked == true)) { lastStamp = stampBox.IsChecked == true; if (StampProbe == null) TorvoLia.UiMem.Set("plotstamp_on", lastStamp ? "1" : "0"); }  // nhớ — lần sau mở sẵn
            lastTable = tkey;
            // StyleSheet is the named table's file name, or null for the drawing's own tables and
            // the two "none" keys.
            StyleSheet = tkey.StartsWith("-") ? null : tkey;
            PdfPath = pdf;
            OpenAfter = openBox.IsChecked == true;
            // Math.Max turns an unselected paper (-1) into index 0; Oriented then swaps width and
            // height if they do not match the chosen orientation. The result is also kept in
            // PickPaper for the window pick.
            var paper = PickPaper = Oriented(Plot.Papers[Math.Max(0, paperBox.SelectedIndex)]);
            Pages = new List<PlotPage>();
            switch (s)
            {
                case 0:
                case 1:
                    // Fills the list if it does not yet hold this source, which also selects every
                    // page.
                    if (listFor != s) Sync();           // khung chưa điền cho nguồn này
                    var src = s == 0 ? sheets : layouts;
                    // Pages keep the order of the source list, not the order in which they were
                    // clicked.
                    for (int i = 0; i < src.Count; i++)
                        if (sheetList.Selection.IsSelected(i)) Pages.Add(src[i]);
                    // An empty selection is an error for each page source.
                    if (Pages.Count == 0)
                        return s == 0 ? L("Chọn ít nhất một tờ", "Select at least one sheet") : L("Chọn ít nhất một Layout", "Select at least one Layout");
                    break;
                case 2:
                    // A null extents stands for an empty drawing; no page is made.
                    if (extents == null) return L("Bản vẽ trống", "The drawing is empty");
                    Pages.Add(MakePage(extents, paper.Item2, paper.Item3, scale, L("Toàn bộ", "Extents")));
                    break;
                case 3:
                    // The current view uses the same paper and scale as extents.
                    Pages.Add(MakePage(viewBox, paper.Item2, paper.Item3, scale, L("Khung nhìn", "Display")));
                    break;
                case 4:
                    // No page is made yet; the caller picks two corners and calls MakeWindowPage,
                    // which uses PickK and PickPaper set here.
                    PickWindow = true;                 // quay về lấy hai điểm trên bản vẽ
                    PickK = scale;
                    break;
            }
            // The settings below are stored only after every check passed; the stamp switch and
            // table key were stored earlier, before the page checks.
            lastSrc = s; lastPaper = paperBox.SelectedIndex;
            lastScale = (scaleBox.Text ?? "").Trim();
            lastOpen = OpenAfter; lastFit = fitBox.IsChecked == true;
            lastPrinter = printerBox.SelectedIndex;
            lastPortrait = portrait.IsChecked == true;
            // If a lineweight box's Text is null, the previous remembered value is kept.
            lastThin = thinBox.Text ?? lastThin; lastBold = boldBox.Text ?? lastBold; lastHeavy = heavyBox.Text ?? lastHeavy;
            lastExact = exactBox.IsChecked == true;
            return null;
        }

        // Xoay khổ giấy khi khác hướng đứng/ngang đã chọn
        Tuple<string, double, double> Oriented(Tuple<string, double, double> p)
        {
            // Square paper counts as landscape, because height must be greater than width to count
            // as tall.
            bool wantTall = portrait.IsChecked == true;
            bool isTall = p.Item3 > p.Item2;
            // Example: (name, 297, 210) with portrait wanted becomes (name, 210, 297); a paper
            // that already matches is returned unchanged.
            return wantTall != isTall ? Tuple.Create(p.Item1, p.Item3, p.Item2) : p;
        }


        /// <summary>Khổ giấy đã chọn (tên, rộng, cao mm): cho vùng «Chọn khung» và Thiết lập trang.</summary>
        public Tuple<string, double, double> PickPaper { get; private set; }
        /// <summary>Chọn sẵn khổ giấy cỡ w × h mm và hướng của nó (Thiết lập trang mở trên khổ của bố cục); không có thì giữ khổ đang chọn.</summary>
        public void SelectPaper(double w, double h)
        {
            // Sizes match within 1 mm; the listed orientation is tried first, then the swapped
            // one, so 420 × 297 finds a paper stored as 297 × 420.
            int i = Array.FindIndex(Plot.Papers, p => Math.Abs(p.Item2 - w) < 1 && Math.Abs(p.Item3 - h) < 1);
            if (i < 0) i = Array.FindIndex(Plot.Papers, p => Math.Abs(p.Item2 - h) < 1 && Math.Abs(p.Item3 - w) < 1);
            // Orientation follows the requested size: portrait when h > w. Without a match, both
            // paper and orientation stay as they are.
            if (i >= 0) { paperBox.SelectedIndex = i; SetPortrait(h > w); }
        }
        /// <summary>Bảng kiểu in đã chọn theo tên (.ctb/.stb); null khi theo bản vẽ hay không dùng bảng.</summary>
        public string StyleSheet { get; private set; }
        /// <summary>
        /// Scale for the picked window, set by Collect for source 4 and read by MakeWindowPage; 0
        /// when Fit to paper was ticked.
        /// </summary>
        double PickK;

        /// <summary>
        /// Runs the same checks as OK and passes the first resulting page and the options to
        /// PreviewHook; any error goes to info.
        /// </summary>
        void Preview()
        {
            // ToBatch is forced on so a missing file name does not block the preview; both flags
            // are put back afterwards. Collect still updates the remembered settings.
            bool oldB = ToBatch, oldP = ToPrinter;
            ToBatch = true;
            string err = Collect();
            ToBatch = oldB; ToPrinter = oldP;
            // Source 4 has no page before the corners are picked, so the preview is refused and
            // PickWindow is cleared so it does not carry over to OK.
            if (err == null && PickWindow) { PickWindow = false; err = L("Vùng \"Chọn khung\": xem trước sau khi bấm hai góc (in rồi mở PDF).", "Window: preview is not available before picking the corners."); }
            if (err == null && PreviewHook == null) err = L("Không xem trước được ở đây.", "Preview is not available.");
            // Only the first page goes to the hook, even when several sheets are selected.
            if (err == null) err = PreviewHook(Pages.Take(1).ToList(), Opts);  // xem trước lấy trang đầu
            info.Foreground = err == null ? DlgUi.Dim : DlgUi.Err;
            info.Text = err ?? L("Đã mở bản xem trước (trang đầu).", "Preview opened (first page).");
        }

        // --- kiểm thử ---
        public int TestSource { get => srcBox.SelectedIndex; set { srcBox.SelectedIndex = value; Sync(); } }
        /// <summary>
        /// Test entry: sets only the values given, then runs the same validation as OK and returns
        /// its error or null.
        /// </summary>
        public string TestCollect(string scale = null, bool? fit = null, bool? portraitOn = null)
        {
            if (scale != null) scaleBox.Text = scale;
            if (fit.HasValue) fitBox.IsChecked = fit;
            if (portraitOn.HasValue) SetPortrait(portraitOn.Value);
            return Collect();
        }
        /// <summary>
        /// Setting the device also runs Sync, as a user change would.
        /// </summary>
        public int TestPrinter { get => printerBox.SelectedIndex; set { printerBox.SelectedIndex = value; Sync(); } }
        /// <summary>Đặt chọn tay cho khung «Vùng in» (chỉ số trang ngoài khoảng bị bỏ qua).</summary>
        public void TestSelectPages(params int[] idx)
        {
            // Indexes outside the current list are skipped; nothing is selected when no page
            // source has filled the list.
            var src = ListPages;
            sheetList.UnselectAll();
            if (src != null && idx != null) foreach (int i in idx) if (i >= 0 && i < src.Count) sheetList.Selection.Select(i);
        }
        /// <summary>
        /// Counts selected indexes against the list currently shown, or 0 when no page source is
        /// filled.
        /// </summary>
        public int TestSelectedCount { get { var src = ListPages; int n = 0; if (src != null) for (int i = 0; i < src.Count; i++) if (sheetList.Selection.IsSelected(i)) n++; return n; } }
        public int TestListCount { get => ListPages == null ? 0 : ListPages.Count; }
        // Chọn bảng kiểu in theo khóa: "" Theo bản vẽ · "-mono"/"-color" · tên tệp .ctb/.stb
        public string TestTable
        {
            // Returns null when nothing valid is selected, unlike Collect, which falls back to
            // "-mono".
            get { int i = tableBox.SelectedIndex; return i >= 0 && i < tableKeys.Count ? tableKeys[i] : null; }
            // An unknown key is ignored and keeps the current selection; null is treated as "".
            set { int i = tableKeys.FindIndex(k => string.Equals(k, value ?? "", StringComparison.OrdinalIgnoreCase)); if (i >= 0) tableBox.SelectedIndex = i; }
        }
        /// <summary>
        /// Writes the static lastMore, so the state also applies to dialogs opened later.
        /// </summary>
        public bool TestMore { get => more.IsVisible; set { lastMore = value; SyncMore(); } }      // trạng thái cột tùy chọn thu/mở
        /// <summary>
        /// Returns whatever text info shows, hint or error.
        /// </summary>
        public string TestInfo => info.Text;

        /// <summary>
        /// Corners are sorted, so any two opposite corners work: {10, 50, 0, 20} gives X0 = 0, Y0 =
        /// 20, X1 = 10, Y1 = 50.
        /// </summary>
        static PlotPage MakePage(double[] b, double pw, double ph, double k, string name) => new PlotPage
        {
            Name = name,
            X0 = Math.Min(b[0], b[2]), Y0 = Math.Min(b[1], b[3]),
            X1 = Math.Max(b[0], b[2]), Y1 = Math.Max(b[1], b[3]),
            PW = pw, PH = ph, K = k
        };

        /// <summary>Trang từ hai điểm (vùng «Chọn khung»).</summary>
        public PlotPage MakeWindowPage(double x0, double y0, double x1, double y1)
        {
            // Without a previous Collect, PickPaper is null and Plot.Papers[2] is used unrotated;
            // PickK is then still 0.
            var paper = PickPaper ?? Plot.Papers[2];
            return MakePage(new[] { x0, y0, x1, y1 }, paper.Item2, paper.Item3, PickK, L("Khung chọn", "Window"));
        }

        /// <summary>Không in thẳng được: vẽ ra PDF tạm bằng chính Lorlefen rồi mở trong
        /// trình xem PDF để in từ đó.</summary>
        public static string PrintViaPdf(CadScene cs, System.Collections.Generic.IList<PlotPage> pages,
            PlotOpts o, string jobName)
        {
            // Every outcome returns a message, success included, so a non-null result does not by
            // itself mean failure.
            if (pages == null || pages.Count == 0) return "Không có trang nào để in";
            // An empty job name becomes "Lorlefen". Characters that are invalid in file names become
            // '_' so Path.Combine cannot fail on them.
            string safe = string.IsNullOrWhiteSpace(jobName) ? "Lorlefen" : jobName.Trim();
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            // The file goes to the temp folder, named after the job and the local time to the
            // second, for example "Plan_in_" followed by "yyyyMMdd_HHmmss" and ".pdf".
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                safe + "_in_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture) + ".pdf");
            // The progress scope is created as cancellable; a cancel inside Plot.Pdf ends with "Đã
            // hủy in", and a cancellation exception while the scope is not cancelled is not
            // caught.
            using (var scope = Progress.Begin("In " + pages.Count + " trang", true))
            {
                try
                {
                    // A rendering error is returned as-is and no viewer is opened.
                    var err = Plot.Pdf(cs, pages, o, path);
                    if (err != null) return err;
                }
                catch (OperationCanceledException) when (scope.Cancelled)
                { return "Đã hủy in"; }
            }
            // The path is included when the viewer cannot be opened, so the user can still find
            // the written file.
            try { if (!Dlg.Open(path)) return "Không mở được trình xem PDF — tệp in ở " + path; }
            catch (System.Exception ex) { return "Không mở được trình xem PDF: " + ex.Message + " — tệp in ở " + path; }
            // On success the message gives the page count and the temp path; the file is left in
            // place for the viewer.
            return "Đã mở " + pages.Count + " trang trong trình xem PDF — in từ đó (" + path + ")";
        }
        /// <summary>
        /// Invariant culture, so numbers and dates are formatted the same way on any system locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    }
}
