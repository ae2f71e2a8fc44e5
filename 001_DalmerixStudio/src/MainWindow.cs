using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // [TEST ONLY] hộp ai_open mở mode sửa (cửa sổ sửa có chạy thật không).
    internal static bool AiOpenEditInTest;

    Window? checkWin;
    internal int CheckRowsForTest;

    // [TEST ONLY] cửa sổ API key Gallebex (False = Huỷ).
    internal Window? GallebexKeyWinForTest;

    // [TEST ONLY] không mở trình duyệt / đăng nhập thật.
    internal static Action<bool>? GallebexLaunchForTest;

    Grid? chatPanel;
    StackPanel? chatList;
    ScrollViewer? chatScroll;
    TextBox? chatInput;
    Button? chatSend;
    TextBlock? chatTitle, chatStatus;
    WrapPanel? chatQuick, chatAtt;
    CancellationTokenSource? chatCts;
    bool chatBusy, chatDirty;
    string chatAccount = ""; // dir file chat hiện tại
    Avalonia.Threading.DispatcherTimer? chatTimer;
    AiMcpServer? aiServer;
    string? aiMcpFile, aiSysFile;
    AiAgent? chatRunning;

    // [TEST ONLY] đổi chế độ khi bắt đầu chat truyền vào agent.
    internal static string? ChatModeForTest;

    // [TEST ONLY] kết quả dán ảnh iris cuối.
    internal string? ChatPasteErr;


    // ────── AUTOCOMPLETE — tìm tên khi gõ ──────
    Avalonia.Controls.Primitives.Popup? acPopup;
    ListBox? acList;
    List<AcItem>? acAll;
    List<FindItem>? findAll;
    bool findAllEn;
    Dictionary<string, FindItem>? findById, findByAlias;
    Border? findBox;
    Control? findHost;
    TextBox? findText;
    ListBox? findList;
    TextBlock? findHead, findFoot;
    Button? findBtn;
    TextBlock? findBtnLabel, findBtnKey;
    Dictionary<string, Tuple<int, string>>? ribbonWhere;
    Dictionary<string, string>? menuWhere;
    string? hoverCmd; Control? hoverCtl;


    public CadView View = null!;
    public EditController Ctl = null!;
    public CadEditor Ed = null!;
    public ACadSharp.CadDocument Doc = null!;
    TextBlock promptText = null!, historyText = null!, statusCoord = null!, statusInfo = null!;
    public CmdLineBox CmdBox = null!;
    StackPanel? optionsRow;
    ScrollViewer? historyScroll;
    Avalonia.Controls.Primitives.ToggleButton tSnap = null!, tOrtho = null!, tGrid = null!,
        tPolar = null!, tOtrack = null!, tDyn = null!;
    Avalonia.Threading.DispatcherTimer aidTimer = null!;
    public bool NoClosePrompt;
    int typedAt = -1000;
    int newCount;
    bool eatSpace;
    double lastY;
    public double OpenReadMs, OpenSceneMs, OpenTotalMs;
    Control propsPanel = null!;
    public System.Threading.Tasks.Task? OpenSnapTask;
    public System.Threading.Tasks.Task? OpenRestTask;
    public double OpenFullMs;
    Button? discBar;
    internal Action<ContextMenu>? DiscMenuProbe;
    internal int LastPreviewInk;
    internal string? LastPreviewProf;

    // ────────── đa tài liệu (tab) ──────────

    public DocTab Cur = null!; // tab hiện tại
    StackPanel docTabs = null!;
    Avalonia.Threading.DispatcherTimer trimTimer = null!;
    public int OpenBusy;        // >0 = vừa đổi/mở tài liệu (chặn trim bộ nhớ)
    public int Trims;           // [TEST] số lần đã trim
    public double LastTrimMs;   // [TEST] thời lượng trim cuối

    // ────────── recent files + autosave ──────────

    const int RecentMax = 12;
    MenuItem? recentMenu;
    Avalonia.Threading.DispatcherTimer autoTimer = null!;
    int autoSeq;                 // để test autosave

    // [TEST] kết quả preview / in gần nhất
    public string? LastPreview, LastPlot;
    PdfSet? pdfSet;

    public ACadSharp.Objects.Layout? CurLayout;
    StackPanel layoutTabs = null!;
    ScrollViewer layoutScroll = null!;
    KtLive3D? gridFor; // cache lưới nhà (đổi tab layout → dựng lại)
    List<double[]>? gridCache;
    internal bool HelpDry;
    internal string? LastHelpOpened;
    Avalonia.Threading.DispatcherTimer linkTimer = null!;
    bool linkPress;
    Func<CadEditor, double[], bool> linkVis = null!;
    public View3DPane Pane3D = null!;
    Grid viewSplit = null!;      // [3D] hàng ngang: khung vẽ 2D | 3D
    GridSplitter split3D = null!;
    Grid pane3DHost = null!;     // [3D] khung chứa pane + thanh nút (Walk)
    WrapPanel pane3DBar = null!;

    // [3D LIVE] mô hình cắm LIVE: vẽ bằng lệnh nào → dựng luôn. Đóng/mở 3D kéo dải
    // → giữ nguyên (không dựng/xoá lại).
    KtLive3D? live;
    CadEditor? liveEd;
    Avalonia.Threading.DispatcherTimer liveTimer = null!;
    MenuItem? miLive3D, miBox3D, miRebar3D;
    Button shadowBtn = null!;

    // ===== macOS menu (G44): menu gốc AppKit trong dải title bar =====
    bool macMenuOn;
    NativeMenuItem? macRecent;

    // ====== MẶT BẰNG TỰ ĐỘNG — cửa sổ (G15) ======
    Window? mbtdWin;
    MbtdPreviewView mbtdPv = null!;
    TextBlock mbtdTitle = null!, mbtdMsg = null!;
    Button mbtdPrev = null!, mbtdNext = null!;
    StackPanel mbtdForm = null!;
    TorvoLia.PgOpt? mbtdFormOpt;
    string mbtdFormSig = "";
    int mbtdRegen;             // [TEST ONLY] số lần dựng lại hộp thoại
    bool mbtdRegenPending;     // [TEST ONLY] debounce ô số (gõ nhanh)
    Action? mbtdOnChanged;     // giá trị ô thay đổi → dựng lại hộp thoại
    Action? mbtdOnEditReset;          // preview ĐỔI ĐƯỜNG (nét bị sửa ở lần trước) → bỏ nét sửa
    Action? mbtdOnEditRefresh;        // preview vẽ LẠI NGUYÊN → nét người sửa GIỮ (kẻo phục hồi oan)
    Action? mbtdOnFlags;              // giá trị ô (s.opt) vừa ĐỔI → lưu ngay BỘ CỜ của phương án
    MbtdEditWindow? mbtdEdit;         // [TEST] cửa sổ sửa nét đang mở
    Dictionary<string, string>? mbtdMemBackup;

    bool vpSyncing;
    Button vpInfo = null!;

    public static bool OpenSnapTest; // [TEST ONLY]

    public double OpenPreviewMs;
    Grid? openOverlay; Stopwatch? openPreviewSw;
    double openCx, openCy, openK;

    // [TEST ONLY] Tools ▸ Options: mẫu test bấm nút Áp dụng/Đóng thay cho người dùng.

    public Func<OptionsDialog, bool?>? OptionsProbe;
    TabControl sideTabs = null!;
    BlockPalette blockPal = null!;
    SheetSetPanel sheetPanel = null!;
    StartPage startPage = null!;
    Panel canvasHost = null!;
    string? palSig;
    ProjectBrowserPanel browser = null!;
    Avalonia.Threading.DispatcherTimer browserTimer = null!;
    const int BrowserTab = 3; // Chỉ mục tab Project Browser (0 Khối,1 Sheet,2 Bắt đầu,3 Dự án)
    internal static bool StartThumbsInTest; // [TEST ONLY] thẻ Bắt đầu kèm ảnh xem trước

    string? clipImgStale; // ảnh clipboard đã dùng — bỏ qua khi vô hiệu
    internal string? PasteLastForTest;
    internal Action<ContextMenu>? PasteSpecialProbe;
    Avalonia.Controls.Button planBar = null!;
    internal Action<ContextMenu>? PlanMenuProbe;
    bool planBoxed; // box phối cảnh 3D (Walk/live reuse) — đổi DựngBox
    internal double[]? PlanBox3DLast;
    Avalonia.Threading.DispatcherTimer planTimer = null!;
    internal double PlanModesMs; // [TEST] chi phí phần dựng menu + nhãn (Stopwatch µs/100)
    KtLive3D? zLv;
    List<Dictionary<object, double[]>>? zLevels;
    List<Dictionary<object, string>>? zCats;
    internal int PlanThroughLast;
    StackPanel propHost = null!;
    TextBlock propTitle = null!;
    bool propBusy;
    // Quick Properties: thẻ nổi nhỏ gốc góc dưới phải khu vẽ (kiểu phantom), CHỈ
    // hiện khi chọn đối tượng. ToggleButton ▮ bên phải ▸ StatusBar (hộp Drafting
    // Settings ▸ Quick Properties). Bỏ cửa sổ riêng cũ (qpWin không còn).
    Border qpCard = null!;
    StackPanel qpBody = null!;
    TextBlock qpTitle = null!;
    bool qpForce; // [TEST] đã hiện bên ngoài vòng chọn (bấm ▮)
    Avalonia.Controls.Primitives.ToggleButton qpButton = null!;
    internal static int QpLoc = 4; // QpPos: 0 Ẩn | 1 Trên | 2 Dưới | 3 Trái | 4 Phải
    bool regenBusy;
    public double LastRegenMs;
    bool finderReady;
    bool updateQueued;
    public int RibbonButtons; // [TEST] số nút đã dựng (để so trước/sau thay DrawMenu)

    // Gán mỗi lệnh vào nhóm dựng sẵn (Block / Axis / Ann / Units)

    static Dictionary<string, string> catOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["B"] = "Block", ["BO"] = "Block", ["BH"] = "Block", ["SPLINE"] = "Block",
        ["POLYLINE"] = "Block", ["POLYGON"] = "Block", ["XLINE"] = "Block", ["RAY"] = "Block",
        ["XA"] = "Axis",
        ["MLEADERSTYLE"] = "Ann", ["DIMSTYLE"] = "Ann", ["TXA"] = "Ann",
        ["UNITS"] = "Units", ["OPTIONS"] = "Units",
        ["JOIN"] = "Modify", ["CHAMFER"] = "Modify", ["FILLET"] = "Modify",
        ["LENGTHEN"] = "Modify", ["ALIGN"] = "Modify", ["REGION"] = "Modify",
        ["ARRAYCLASSIC"] = "Modify", ["ARRAYRECTANGLE"] = "Modify", ["ARRAYPATH"] = "Modify",
    };

    // ────────── ribbon gọn (cửa sổ hẹp) ──────────

    bool phoneRibbon;
    Menu mainMenu = null!;
    DockPanel menuRow = null!;
    DockPanel? ribbonHead;
    Button? appBtn, wsBtn;
    StackPanel qatPanel = null!;
    MenuItem menuMore = null!;
    double[] menuW = null!;
    internal Action<ContextMenu>? AppMenuProbe;
    StackPanel tabRow = null!;
    Border ribbonBody = null!;
    StackPanel? groupsHost;
    Button tabMore = null!;
    int ribbonTab;
    int ctxPrevTab;
    string[][]? ctxDef;
    bool ribbonMini;
    Border? ctxHead;
    internal Action<ContextMenu>? WorkspaceMenuProbe;
    const double LargeMaxText = 72.0; // rộng tối đa nhãn loại Large trước khi rớt xuống hai nét
    bool ribbonLayoutQueued;
    string[][]? lastLayoutTab;
    string? ribbonWidthsKey;
    internal int RibbonMeasures, RibbonLayouts;
    internal ContextMenu? LastMoreMenu;
    internal Action<ContextMenu>? MoreMenuProbe;

    // Đổi nút ComboBox thì ComboBox.SelectItem bắn sự kiện, handler đổi tiếp hai ô còn lại → Emit lại → Rebuild làm nổ tung rồi treo callstack.

    bool comboBusy;
    DockPanel sidePanel = null!;
    Border sideStrip = null!;
    StackPanel? sideStripIcons;
    TextBlock sideTitle = null!;
    Button sideDetachBtn = null!;
    Control sideGripCtl = null!;
    Window? sideFloat;
    LayoutTransformControl sideHome = null!, sideFloatWrap = null!;
    bool sideHiddenByStart;
    Grid docSplit = null!;
    GridSplitter docSplitter = null!;
    DockPanel rightPane = null!;
    TextBlock rightTitle = null!;
    Avalonia.Controls.Primitives.ToggleButton syncBtn = null!, followBtn = null!;
    internal bool MainOnRight;
    Control docMain = null!;
    Avalonia.Threading.DispatcherTimer hoverTimer = null!;
    internal CadView? View2;
    internal DocTab? RightTab;
    bool splitSyncing;
    DocTab? lastOtherTab;
    Button? unitsBtn, scaleBtn;
    Button? statusMenuBtn; // ⋯ đuôi StatusBar: nút nào ẩn thì nằm đây
    TextBlock unitsText = null!, scaleText = null!;
    StackPanel aidsPanel = null!;
    internal Action<ContextMenu>? StatusMenuProbe;
    Window? studioPanel;
    TextBlock? studioStatus, studioCamInfo;
    Avalonia.Threading.DispatcherTimer? studioStatusTimer, studioRecTimer;
    int studioUi;
    bool[]? studioVis;
    string? studioOutDir;
    bool studioPlaying, studioStop;
    bool studioTop0;
    Avalonia.PixelPoint studioPos0;
    double studioW0, studioH0;
    bool studioPlaced;
    Avalonia.Controls.WindowState studioState0;
    StudioRec? studioRec;
    byte[]? studioBuf;
    bool studioCopyBad;
    bool studioScriptBusy;
    double studioMy;
    Control menuBar = null!;
    Control ribbonBar = null!;
    bool cleanScreen;
    bool[]? cleanSaved;
    internal Func<List<AcadImportItem>, string, bool>? ImportProbe;
    List<TourStep>? tour;
    DocTab? tourTab;
    Border? tourCard;
    Avalonia.Threading.DispatcherTimer tourTimer = null!;
    TextBlock tourHead = null!;
    StackPanel tourBottom = null!;
    bool tourMoved;
    double tourK0, tourCx0, tourCy0;
    static bool tourHooked;
    static MainWindow? tourWin;
    Control cmdArea = null!;
    Avalonia.PixelPoint normPos;
    double normW, normH;
    bool normKnown;

    // ───────────────────── USABILITY TEST ─────────────────────

    List<UxTask>? ux;
    int uxIdx = -1;
    bool uxRunning;
    DateTime uxT0, uxStart;
    DocTab? uxTab;
    Border? uxCard;
    Avalonia.Threading.DispatcherTimer uxTimer = null!;
    TextBlock uxHead = null!, uxGoal = null!, uxTime = null!, uxNote = null!;
    StackPanel uxBtns = null!;
    static bool uxHooked;
    static MainWindow? uxWin;
    internal string? UxLastReport;

    View3DPane? main3D;
    Dalmerix.Studio.Model3D? model3;
    CadEditor? model3Ed;
    Avalonia.Threading.DispatcherTimer walkTimer = null!;
    List<double[]>? walkPts;
    KtWalk.Opts? walkOpt;
    double walkS, walkLen;
    bool walkPaused;
    bool walkLockBefore;
    DateTime walkLast;
    public Func<Window, bool>? PublishProbe;
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool CryptProtectData(ref Blob input, string desc, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);
    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref Blob input, IntPtr desc, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr h);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr objc_getClass(string name);
    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr sel_registerName(string name);
    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr ObjcP(IntPtr r, IntPtr s);
    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern void ObjcV(IntPtr r, IntPtr s, IntPtr a);

    /// <summary>
    /// These are the tool definitions offered to the assistant. The Name strings are the
    /// identifiers the model calls by, so renaming one breaks any caller that uses the old name.
    /// Sch takes the parameters as triples: name, type, then description.
    /// </summary>
    internal List<AiMcpServer.Tool> AiModelTools()
    {
        var tools = new List<AiMcpServer.Tool>();
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_click",
            Desc = "BẤM trên model cho lệnh đang chờ (như người dùng bấm chuột): điểm x,y (toạ độ bản vẽ) — lệnh hỏi điểm nhận điểm, lệnh hỏi chọn đối tượng chọn đối tượng tại đó; button = right → Enter (xong / chấp nhận). Xem lời nhắc hiện tại bằng lorlefen_info (prompt). Trả lời nhắc tiếp theo + thay đổi.",
            Schema = Sch(
                "x", "number", "toạ độ X",
                "y", "number", "toạ độ Y",
                "button", "string", "left (mặc định) | right"),
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_mbtd",
            Desc = "MẶT BẰNG TỰ ĐỘNG (MBTD) không qua cửa sổ. action: get (thông số + các phương án) | set (lô, số tầng, công năng → tính lại phương án) | preview (ảnh phương án) | pick (chọn phương án) | draw (VẼ phương án đang chọn vào bản vẽ: x,y = góc trái mặt tiền tầng 1 — chọn chỗ trống, xem extents ở lorlefen_info). Đơn vị w, d, front, rear: MÉT. levels: chuỗi công năng từng tầng dạng \"L2=bancong,khepkin,pn:3,wc:2\" (khach, bep, beprieng, tho, shc, bancong, giat, kho, sthuong, nonbo, khepkin, tum, pn:n, wc:n, xe:0|1|2). opt: chuỗi PgOpt đầy đủ (W=7000;D=18000;…) nếu cần.",
            Schema = Sch(
                "action", "string", "get | set | preview | pick | draw",
                "w", "number", "rộng mặt tiền (m)",
                "d", "number", "chiều sâu lô (m)",
                "front", "number", "lùi trước (m)",
                "rear", "number", "lùi sau (m)",
                "floors", "integer", "số tầng (không kể tum) — dựng lại chương trình mặc định theo lô",
                "tum", "boolean", "có tum",
                "lift", "boolean", "thang máy",
                "villa", "boolean", "biệt thự (false = nhà phố)",
                "levels", "string[]", "công năng từng tầng (ghi đè)",
                "opt", "string", "chuỗi PgOpt",
                "index", "integer", "phương án (từ 1)",
                "x", "number", "draw: X góc trái mặt tiền",
                "y", "number", "draw: Y góc trái mặt tiền"),
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_mbtd_layout",
            Desc = "BỐ TRÍ NHÀ THEO MẪU trên KHUNG KÉO THẢ MBTD (vd. người dùng gửi ẢNH / PDF mặt bằng mẫu → dựng lại đúng mẫu). HỆ LÔ: gốc = góc TRÁI MẶT TIỀN, X dọc mặt tiền (trái → phải nhìn từ đường), Y vào sâu (mặt tiền y = 0), mm. layout = {lot:[rộng, sâu], floors:[{rooms:[{kind, name, rect:[x0,y0,x1,y1]}], doors:[…], h, tum, program}], stairs:[{type:\"T3\", rect, up, mirror, flight, turn}], shafts:[{kind:\"TM|GT\", rect}], auto_doors:true, h1, hn, walls:[220,110]} — phòng là hình chữ nhật theo TIM tường phủ kín lô (cạnh ngoài 0 / rộng / sâu), không chồng nhau; kind: KHACH, BEP, ANBEP, PN, WC, WCR, THO, SHC, HALL, COR, GT, BAL, SAN, SANSAU, STHUONG, PHOI, GIAT, KHO, GARA, XE…; thang / thang máy / giếng trời khai một lần (xuyên tầng). action: propose (bố trí đúng dạng này từ phương án máy đang chọn — lorlefen_mbtd set trước; NÊN bắt đầu từ đây rồi sửa cho khớp mẫu) | current (bố trí đang có trong khung kéo thả — gồm chỉnh tay của người dùng) | check (kiểm: khối chồng, chỗ trống, rules [!] theo quy tắc nhà thật) | load (dựng + NẠP vào khung kéo thả MBTD, mở cho người dùng xem / kéo sửa; còn lỗi [!] thì không nạp trừ accept_rules). Nạp xong: lorlefen_mbtd preview để xem, lorlefen_mbtd draw để vẽ vào bản vẽ.",
            Schema = Sch(
                "action", "string", "propose | current | check | load",
                "layout", "object", "bố trí (check / load)",
                "index", "integer", "propose: phương án (từ 1; mặc định đang chọn)",
                "accept_rules", "boolean", "load dù còn lỗi [!] — CHỈ khi người dùng nói rõ"),
        });
        tools.Add(new AiMcpServer.Tool
        {
            Name = "lorlefen_ui",
            Desc = "HỘP THOẠI / CỬA SỔ đang mở của Lorlefen (lệnh mở hộp thoại, cửa sổ MBTD…): action list (cửa sổ + điều khiển: ô nhập, ô chọn, ô đánh dấu, nút — tên, nhãn, giá trị) | set (target = tên / nhãn / #thứ tự ô; value) | click (target = chữ trên nút hoặc tên) | close. window = một phần tiêu đề (mặc định cửa sổ trên cùng).",
            Schema = Sch(
                "action", "string", "list | set | click | close",
                "window", "string", "một phần tiêu đề cửa sổ",
                "target", "string", "tên / nhãn / #n / chữ trên nút",
                "value", "string", "giá trị (set)"),
        });
        return tools;
    }

    // [TEST] khối bao của hình.
    internal double[]? ScriptBoxForTest(ACadSharp.Entities.Entity e) => AiBox(e);

    // Cửa sổ đang mở mà AI thấy: TRỪ cửa sổ chính và cửa sổ ẩn.
    private List<Window> AiWindows()
    {
        // Outside a classic desktop lifetime there is no window list, so the result is an empty
        // list rather than null, and callers can count it without a null check.
        if (Application.Current?.ApplicationLifetime is not
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime ic)
            return new();
        // The main window is always left out, so the AI can never list or close the drawing window
        // itself. Hidden windows that are still registered with the lifetime are left out too.
        return ic.Windows.Where(d => !ReferenceEquals(d, this)
                                 && d.IsVisible).ToList();
    }

    private Window? AiWin(string? title)
    {
        var ws = AiWindows();
        if (ws.Count == 0) return null;
        // An empty title counts as not given. A title that is given but matches nothing returns
        // null instead of falling back to the top window, so the AI never acts on the wrong
        // dialog. For example, "mặt bằng" would match the title "Mặt bằng tự động", and the match
        // ignores case.
        if (!string.IsNullOrEmpty(title))
            return ws.LastOrDefault(w => (w.Title ?? "").IndexOf(title,
                StringComparison.OrdinalIgnoreCase) >= 0);
        // The lifetime's list is taken to be in opening order, so the last entry is treated as the
        // most recently opened window. The empty case has already returned null, so Last() cannot
        // throw here.
        return ws.Last(); // không nêu tên → cửa sổ mở TRÊN CÙNG
    }

    // Chữ của nút (Button(text) hoặc nội dung TextBlock)
    private static string AiBtnText(Button b)
    {
        if (b.Content is string s) return s;
        if (b.Content is TextBlock t) return t.Text ?? "";
        // When the content is neither a string nor a TextBlock, the texts of all nested TextBlocks
        // are joined with single spaces, and empty ones are dropped. An icon with the caption
        // "Lưu" would give "Lưu", and a button with no text gives "".
        return string.Join(" ", b.GetVisualDescendants().OfType<TextBlock>()
            .Select(q => q.Text).Where(q => !string.IsNullOrEmpty(q)));
    }

    // Điều khiển tương tác của một cửa sổ, gộp cặp nhãn TextBlock có khoảng cách gần (ô nhập thường không đặt thuộc tính nhãn) và bỏ qua mọi thành phần nằm TRONG ô chọn/nút.
    private static List<AiCtl> AiControls(Window w)
    {
        var list = new List<AiCtl>();
        string? lastLabel = null;
        // Descendants are walked in visual-tree order, and each input takes the most recent label
        // seen before it. A label therefore applies to every following input until another label
        // appears, and an input with no earlier label gets a null label.
        foreach (var c in w.GetVisualDescendants().OfType<Control>())
        {
            // Controls that are hidden, or sit inside a hidden parent, are skipped, so the AI
            // never sees or targets anything the user cannot see.
            if (!c.IsEffectivelyVisible) continue;
            if (c is TextBlock t)
            {
                // A TextBlock counts as a label only when it sits outside any button, text box,
                // combo box or toggle, so the captions inside those controls never become labels
                // for the control that follows.
                if (!t.GetVisualAncestors().Any(x => x is Button || x is TextBox
                        || x is ComboBox || x is Avalonia.Controls.Primitives.ToggleButton)
                    && !string.IsNullOrWhiteSpace(t.Text))
                    lastLabel = t.Text.Trim();
                continue;
            }
            if (c is TextBox tb)
            {
                // A ComboBox contains its own TextBox, so that inner box is skipped here; the
                // ComboBox itself is added once, as a "choice".
                if (!tb.GetVisualAncestors().Any(x => x is ComboBox))
                    list.Add(new AiCtl { C = tb, Kind = "text", Label = lastLabel });
                continue;
            }
            if (c is ComboBox cb) { list.Add(new AiCtl { C = cb, Kind = "choice", Label = lastLabel }); continue; }
            // RadioButton and CheckBox both derive from ToggleButton, so one branch covers both
            // and the kind string tells them apart.
            if (c is Avalonia.Controls.Primitives.ToggleButton tg)
            {
                // A toggle's own string content is preferred as its label, and the preceding label
                // is used only when the content is not plain text.
                list.Add(new AiCtl { C = tg, Kind = c is RadioButton ? "radio" : "check",
                    Label = tg.Content as string ?? lastLabel });
                continue;
            }
            // Button is tested last, after the ToggleButton branch has already taken the toggles,
            // so only plain buttons reach this point and are reported as "button".
            if (c is Button bt) list.Add(new AiCtl { C = bt, Kind = "button", Label = AiBtnText(bt) });
        }
        return list;
    }
}
