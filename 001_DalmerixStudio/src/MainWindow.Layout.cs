using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio;

// Dựng cửa sổ: menu, ribbon, thẻ bản vẽ, khung vẽ (+ chia đôi, 3D), bảng bên, dòng lệnh, dòng trạng thái.
public sealed partial class MainWindow : Window
{
    public readonly List<DocTab> Tabs = new();
    public string DocName = "", DocPath = "";
    List<string> history = new();
    readonly List<string> typed = new();
    string? lastNote;
    double lastX = double.NaN;
    static readonly CultureInfo UCI = CultureInfo.InvariantCulture, AiCI = CultureInfo.InvariantCulture;
    static readonly JsonSerializerOptions AiJsonOpt = new()
    { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>Lệnh AI chỉ chạy khi người dùng đồng ý (confirm = true).</summary>
    static readonly HashSet<string> AiDanger = new(StringComparer.OrdinalIgnoreCase)
    { "PURGE", "OVERKILL", "AUDIT", "QUIT", "EXIT", "CLOSEALL", "NEW", "OPEN", "SAVEAS", "WBLOCK", "-PURGE" };
    internal static string UiStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "giaodien.txt");
    // chủ đề đã chọn (có hiệu lực từ lần mở sau)
    bool themeAuto = ThemeAva.Auto, lightUi = ThemeAva.Light;

    // Bảng bên: thẻ 0 Thuộc tính, 1 Khối, 2 Bộ bản vẽ, 3 Dự án, 4 Trợ lý AI.
    static readonly string[] SideNames = { "Thuộc tính", "Khối", "Bộ bản vẽ", "Dự án", "Trợ lý AI" };
    static readonly string[] SideKeys = { "Ctrl+1", "", "", "", "" };
    static readonly string[] SideIcons = { "props", "minsert", "sheetset", "layout", "assist" };
    int assistTab = 4;
    readonly List<Button> sideStripBtns = new();
    internal int SideTab
    {
        get => sideTabs?.SelectedIndex ?? 0;
        set { if (sideTabs != null) sideTabs.SelectedIndex = value; }
    }

    static IBrush Dim => DlgUi.Dim;
    static IBrush PanelBg => Tok.PanelBrush;
    static IBrush Line => Tok.LineBrush;
    static IBrush BarBg => new SolidColorBrush(Color.FromRgb(0x1E, 0x23, 0x29));
    static IBrush RibbonBg => new SolidColorBrush(Color.FromRgb(0x2A, 0x31, 0x38));
    static IBrush CtxFg => Tok.AccentBrush;
    static IBrush Accent => Tok.AccentBrush;

    public MainWindow()
    {
        ImportWpfSettings();
        Title = "Lorlefen" + LicenseTitleTail();
        Width = 1400; Height = 900;
        MinWidth = 640; MinHeight = 420;
        Ctl = new EditController();
        View = new CadView { Ctl = Ctl };

        // dòng lệnh: lịch sử, lời nhắc + tuỳ chọn, ô gõ lệnh
        historyText = new TextBlock { FontSize = 12, Foreground = Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 8, 2) };
        historyScroll = new ScrollViewer { Content = historyText, Height = 64 };
        promptText = new TextBlock { Text = Lang.T("Lệnh:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) };
        optionsRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        CmdBox = new CmdLineBox { Name = "cmd", MinWidth = 200, BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center };
        var row = new DockPanel { Height = 30, Background = BarBg };
        DockPanel.SetDock(promptText, Dock.Left); row.Children.Add(promptText);
        DockPanel.SetDock(optionsRow, Dock.Left); row.Children.Add(optionsRow);
        row.Children.Add(CmdBox);
        InitAutoComplete(row);
        var cmdStack = new DockPanel { Background = PanelBg };
        DockPanel.SetDock(row, Dock.Bottom); cmdStack.Children.Add(row);
        cmdStack.Children.Add(historyScroll);
        cmdArea = new Border { Child = cmdStack, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };

        // dòng trạng thái: toạ độ, thông báo, nút bộ môn, các bật/tắt trợ giúp vẽ
        statusCoord = new TextBlock { Width = 190, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Dim };
        statusInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Dim };
        discBar = new Button { Background = Brushes.Transparent, Padding = new Thickness(8, 0), Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        discBar.Click += (_, _) => ShowDisciplineMenu();
        var status = new DockPanel { Height = 28, Background = BarBg };
        DockPanel.SetDock(statusCoord, Dock.Left); status.Children.Add(statusCoord);
        var aids = BuildAids();
        DockPanel.SetDock(aids, Dock.Right); status.Children.Add(aids);
        DockPanel.SetDock(discBar, Dock.Right); status.Children.Add(discBar);
        status.Children.Add(statusInfo);

        // bảng bên
        propTitle = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(10, 8, 10, 4) };
        propHost = new StackPanel { Margin = new Thickness(6, 0, 6, 6) };
        var props = new ScrollViewer { Content = new StackPanel { Children = { propTitle, propHost } } };
        blockPal = new BlockPalette(this);
        sheetPanel = new SheetSetPanel(this);
        browser = new ProjectBrowserPanel(this);
        sideTabs = new TabControl();
        foreach (var c in new Control[] { props, blockPal, sheetPanel, browser, BuildAssistChat() })
            sideTabs.Items.Add(new TabItem { Content = c });
        propsPanel = WrapSide(sideTabs);
        var strip = BuildSideStrip();

        // khung vẽ: bản vẽ (+ khung 3D, chia đôi); thẻ Model/Layout; thẻ bộ bản vẽ
        canvasHost = new Panel { ClipToBounds = true };
        canvasHost.Children.Add(WrapDocSplit(WrapLive3D(View)));
        var center = new DockPanel();
        var docRow = BuildDocTabs();
        DockPanel.SetDock(docRow, Dock.Top); center.Children.Add(docRow);
        var layRow = new DockPanel { Background = BarBg };
        var planBtn = BuildPlanBtn();
        DockPanel.SetDock(planBtn, Dock.Right); layRow.Children.Add(planBtn);
        layRow.Children.Add(BuildLayoutTabs());
        DockPanel.SetDock(layRow, Dock.Bottom); center.Children.Add(layRow);
        center.Children.Add(canvasHost);

        menuBar = BuildMenu();
        ribbonBar = BuildRibbon();
        var root = new DockPanel();
        DockPanel.SetDock(menuBar, Dock.Top); root.Children.Add(Scaled(menuBar));
        DockPanel.SetDock(ribbonBar, Dock.Top); root.Children.Add(Scaled(ribbonBar));
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(Scaled(status));
        DockPanel.SetDock(cmdArea, Dock.Bottom); root.Children.Add(Scaled(cmdArea));
        DockPanel.SetDock(strip, Dock.Right); root.Children.Add(Scaled(strip));
        DockPanel.SetDock(propsPanel, Dock.Right); root.Children.Add(Scaled(propsPanel));
        root.Children.Add(center);
        Content = root;
        BuildQpCard();

        Wire();
        // Tên tắt và phím tắt người dùng (tentat.txt, phimtat.txt) nạp lúc khởi động; phím tắt đi trước ô lệnh.
        AliasStore.Dir = AppDir;
        AliasStore.Load();
        AddHandler(KeyDownEvent, (_, e) => { if (!(e.Source is TextBox box && box != CmdBox) && ShortcutKey(e.Key, e.KeyModifiers)) e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        InitUiScale();
        LoadUiState();
        ReleaseStartup();
        UpdateDisciplineBtn();
    }

    /// <summary>Mở các bản vẽ ở dòng lệnh (bỏ cờ --…); không có thì bản vẽ mới + trang bắt đầu.</summary>
    public void Startup(string[] args)
    {
        var files = (args ?? Array.Empty<string>()).Where(a => !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a)).ToList();
        if (files.Count > 0) { OpenMany(files); return; }
        NewDrawing();
        if (!NoClosePrompt) ShowStartPage();
    }

    /// <summary>Chạy trên luồng giao diện (ngay nếu đang ở đó).</summary>
    void UiDo(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    /// <summary>Chữ cuối tiêu đề cửa sổ: trạng thái bản quyền (dùng thử, chế độ xem…).</summary>
    static string LicenseTitleTail()
    {
        if (LorlefenLic.Platform == null) return "";
        var st = LorlefenLic.Status(false);
        return string.IsNullOrEmpty(st.Text) ? "" : " — " + st.Text;
    }

    // Chữ ký bản vẽ cho AI: mã (handle) mọi đối tượng của không gian đang vẽ.
    HashSet<ulong> AiSig() => new(AiSpace().Select(e => e.Handle));

    /// <summary>Bảng Thuộc tính (và thẻ Thuộc tính nhanh): các dòng PropModel của các đối tượng đang chọn, dòng có Set sửa được.</summary>
    void RefreshProps()
    {
        if (propHost == null || propBusy) return;
        propBusy = true;
        try
        {
            propHost.Children.Clear();
            var sel = Ed?.Selection.ToList() ?? new List<ACadSharp.Entities.Entity>();
            propTitle.Text = sel.Count == 0 ? Lang.T("Không chọn đối tượng") : Lang.T("Đã chọn ") + sel.Count;
            foreach (var r in sel.Count == 0 ? new List<PropRow>() : PropModel.Build(Ed, sel))
            {
                var line = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var name = new TextBlock { Text = Lang.T(r.Name), Width = 120, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(name, Dock.Left);
                line.Children.Add(name);
                line.Children.Add(PropEditor(r));
                propHost.Children.Add(line);
            }
            QpRefresh(false, false);
        }
        finally { propBusy = false; }
    }

    /// <summary>Ô của một dòng: chọn trong danh sách, hoặc gõ rồi Enter; lời Set trả về (lỗi) vào lịch sử.</summary>
    Control PropEditor(PropRow r)
    {
        if (r.Set == null || r.Edit == PropEdit.None) return new TextBlock { Text = r.Value, TextWrapping = TextWrapping.Wrap };
        Action<string> set = v =>
        {
            AddHistory(r.Set(v));
            if (PropModel.PendingCmd is string c) { PropModel.PendingCmd = null; StartCmd(c); }
            View.InvalidateScene();
            Dispatcher.UIThread.Post(RefreshProps);
        };
        if (r.Edit == PropEdit.Choice)
        {
            var cb = new ComboBox { ItemsSource = r.Choices, SelectedItem = r.Value, Focusable = false };
            cb.SelectionChanged += (_, _) => { if (cb.SelectedItem is string v && v != r.Value) set(v); };
            return cb;
        }
        var tb = new TextBox { Text = r.Value };
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; set(tb.Text ?? ""); } };
        return tb;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (FindKey(e) || StartPageKey(e) || Live3DKey(e)) return;
        // A key typed into another text box (the AI chat, a panel's field) stays in that box.
        if (!(e.Source is TextBox box && box != CmdBox) && StudioKey(e.Key, e.Source == CmdBox)) e.Handled = true;
        base.OnKeyDown(e);
    }

    /// <summary>Phím của cửa sổ như người dùng bấm: Enter / Space gửi dòng lệnh (Space gõ dấu cách trong biểu thức Lisp đang mở và câu hỏi "?…"), Esc huỷ lệnh, ↑ ↓ gọi lại lệnh đã gõ.</summary>
    internal bool StudioKey(Key k, bool inBox = true)
    {
        switch (k)
        {
            case Key.Enter:
            case Key.Space when !Ctl.WantsRawText && !LispOpen(CmdBox.Text) && !(Ctl.IsIdle && CmdBox.Text?.StartsWith('?') == true):
                View.InvalidateVisual();   // the tip beside the cursor shows the next prompt
                if (AcEnter()) return true;
                Submit();
                return true;
            case Key.Escape:
                CloseAc();
                Ctl.Escape();
                CmdBox.Text = "";
                View.InvalidateVisual();
                return true;
            case Key.Up:
            case Key.Down:
                if (AcOpen) { AcMove(k == Key.Up ? -1 : 1); return true; }
                if (typed.Count == 0) return false;
                typedAt = Math.Max(0, Math.Min(typed.Count - 1, (typedAt < 0 ? typed.Count : typedAt) + (k == Key.Up ? -1 : 1)));
                CmdBox.Text = typed[typedAt];
                CmdBox.CaretIndex = CmdBox.Text.Length;
                return true;
        }
        if (!inBox && !CmdBox.IsFocused) CmdBox.Focus();
        return false;
    }

    /// <summary>Phím tắt: phím người dùng đặt (phimtat.txt), rồi phím của lệnh trong MacGestures (Ctrl thay ⌘ ngoài macOS,
    /// nơi menu gốc đã nhận chúng); chạy lệnh của phím và trả true.</summary>
    internal bool ShortcutKey(Key k, KeyModifiers m)
    {
        string key = k is >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F12 ? k.ToString() : k is >= Key.D0 and <= Key.D9 ? (k - Key.D0).ToString(UCI) : null;
        string name = key == null ? null : AliasStore.NormKey((CtrlOrCmd(m) ? "Ctrl+" : "") + ((m & KeyModifiers.Alt) != 0 ? "Alt+" : "") + ((m & KeyModifiers.Shift) != 0 ? "Shift+" : "") + key);
        if (name == null) return false;
        string cmd = AliasStore.Keys.TryGetValue(name, out var own) ? own
            : OperatingSystem.IsMacOS() ? null : MacGestures.FirstOrDefault(g => AliasStore.NormKey(g.Value.Replace("Cmd", "Ctrl")) == name).Key;
        if (cmd == null) return false;
        RunUi(cmd);
        return true;
    }

    /// <summary>True while a typed Lisp expression ("(" first) still has a parenthesis or a quote open.</summary>
    static bool LispOpen(string t)
    {
        t = (t ?? "").TrimStart();
        if (!t.StartsWith('(')) return false;
        int depth = 0;
        bool quoted = false;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (quoted) { if (c == '\\') i++; else if (c == '"') quoted = false; }
            else if (c == '"') quoted = true;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
        }
        return quoted || depth > 0;
    }

    public bool Live3DOn => pane3DHost != null && pane3DHost.IsVisible;

    // ───── lệnh cửa sổ: lệnh giao diện (UiCmds.tsv) mà bộ lệnh bản vẽ không có ─────

    /// <summary>Mỗi lệnh cửa sổ: mã, nhãn, tên gõ (cách nhau dấu cách).</summary>
    internal static string[][] WinCmds = Array.Empty<string[]>();

    void InitWinCmds()
    {
        LoadCatalog();
        WinCmds = UiCmds.Values.Where(u => !u.Id.Contains(':') && !ScriptCmds.All.ContainsKey(u.Id))
            .Select(u => new[] { u.Id, u.Label, u.Typed ?? "" }).ToArray();
        // chữ gõ là tên lệnh cửa sổ (SPELL, MENUBAR …) → UI:tên, chạy qua OnUiCommand; móc 3D và Studio nối sau móc này
        EditController.UiAliasHook = t => RunWinCmdKnown(t) ? "UI:" + t : null;
    }

    /// <summary>Chạy lệnh cửa sổ theo mã hay tên gõ; false nếu không phải lệnh cửa sổ.</summary>
    bool RunWinCmd(string code)
    {
        string c = (code ?? "").Trim();
        if (c.StartsWith("UI:", StringComparison.Ordinal)) c = c[3..];
        if (c.Length == 0) return false;
        var hit = WinCmds.FirstOrDefault(w => string.Equals(w[0], c, StringComparison.OrdinalIgnoreCase)
            || w[2].Split(' ').Any(a => string.Equals(a, c, StringComparison.OrdinalIgnoreCase)));
        string id = hit?[0] ?? c.ToUpperInvariant();
        return RunLive3DCmd(id) || RunPanelCmd(id) || RunUiCmd(id);
    }

    /// <summary>Bảng bên theo lệnh: mở thẻ đó, hoặc thu lại nếu thẻ đang mở.</summary>
    bool RunPanelCmd(string id)
    {
        int tab = id switch { "BLOCKSPALETTE" => 1, "SHEETSET" => 2, "PROJECTBROWSER" => BrowserTab, _ => -1 };
        if (tab < 0) return false;
        ToggleSide(tab);
        if (propsPanel.IsVisible) ShowSide(tab);
        CmdBox.Focus();
        return true;
    }

    /// <summary>Hộp Tùy chọn (OP): cỡ giao diện, thanh menu, chủ đề; lưu vào giaodien.txt.</summary>
    void ShowOptions()
    {
        var d = new OptionsDialog(Ctl, uiScale, menuBarOn, themeAuto ? "hethong" : lightUi ? "sang" : "toi");
        bool ok = (OptionsProbe != null ? OptionsProbe(d) : Dlg.ShowModal(d, this)) == true;
        View.InvalidateScene();   // màu khung vẽ chọn trong hộp
        if (!ok) return;
        if (d.UiScale != uiScale) SetUiScale(d.UiScale);
        if (d.MenuBar != menuBarOn) SetMenuBar(d.MenuBar);
        themeAuto = d.Theme == "hethong";
        if (!themeAuto) lightUi = d.Theme == "sang";
        if (!NoClosePrompt) SaveUiState();
        CmdBox.Focus();
    }

    // ───── bộ môn (khung nhìn theo bộ môn) ─────

    public void SetDiscipline(int i)
    {
        if (Ed == null) return;
        var layer = DisciplineView.WorkLayer(Ed, Ed.Discipline, i);
        DisciplineView.Apply(Ed, i);
        if (layer != null) Ed.CurrentLayer = layer;
        UpdateDisciplineBtn();
        View.InvalidateScene();
    }

    /// <summary>Đổi bộ môn như người dùng chọn ở nút dòng trạng thái.</summary>
    public void SetDisciplineUi(int i)
    {
        SetDiscipline(i);
        AddHistory(Lang.T("Bộ môn: ") + Lang.T(DisciplineView.Title(i)));
        RefreshProps();
        CmdBox.Focus();
    }

    /// <summary>Đổi không gian làm việc như người dùng chọn; khi bật liên kết, khung bộ môn đổi theo
    /// (Kiến trúc → KT, Kết cấu → KC, Điện nước → DN, còn lại → Tất cả).</summary>
    void SetWorkspaceUi(string name)
    {
        SetWorkspace(name, null);
        if (DisciplineLink && Ed != null)
        {
            int v = name switch { "Kiến trúc" => DisciplineView.MainView("KT"), "Kết cấu" => DisciplineView.MainView("KC"),
                "Điện nước" => DisciplineView.MainView("DN"), _ => 0 };
            if (v >= 0 && v != Ed.Discipline) SetDisciplineUi(v);
        }
        if (!NoClosePrompt) SaveUiState();
        CmdBox.Focus();
    }

    void ShowDisciplineMenu()
    {
        var m = new ContextMenu();
        for (int i = 0; i < DisciplineView.Views.Length; i++)
        {
            int ii = i;
            var mi = new MenuItem { Header = Lang.T(DisciplineView.Title(i)) };
            mi.Click += (_, _) => SetDisciplineUi(ii);
            m.Items.Add(mi);
        }
        DiscMenuProbe?.Invoke(m);
        m.Open(discBar);
    }
}
