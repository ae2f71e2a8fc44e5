/*
 * Holds the fields and small properties that the other MainWindow parts share: command suggestion
 * and usage lists, ribbon and workspace layout, open and autosave records kept per tab, split and
 * 3D flags, AI chat state, Studio camera keys and playback settings, brushes, colours and number
 * cultures. Most members here are only declared and initialised; the other parts of the class read
 * and change them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalmerix.Studio;

// Trạng thái cửa sổ mà các phần MainWindow cùng đọc / ghi.
public sealed partial class MainWindow : Window
{
    // gợi ý lệnh, tìm lệnh, thống kê lệnh
    List<AcItem> acShown = new();
    List<FindItem> findShown = new();
    readonly List<string> recentCmds = new();
    /// <summary>
    /// Keys compare ignoring case, so names that differ only in letter case share one count.
    /// </summary>
    readonly Dictionary<string, int> usage = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, UiInfo> UiCmds = new(StringComparer.OrdinalIgnoreCase);
    readonly List<CatCmd> Catalog = new();
    readonly List<string> uiOrder = new();
    readonly HashSet<string> tourRan = new(StringComparer.OrdinalIgnoreCase);
    string? tourKind;
    string uxKind = "";

    // ribbon, không gian làm việc, dòng trạng thái
    readonly List<Avalonia.Controls.Border> tabHeads = new();
    /// <summary>
    /// Array keys use reference equality, so a lookup hits only with the very same string[][]
    /// instance, not with an equal copy.
    /// </summary>
    readonly Dictionary<string[][], double[,]> ribbonWidths = new();
    double lastLayoutAvail;
    internal int[]? RibbonGroupStates;
    internal string? RibbonWidthsText;
    readonly List<ComboBox> layerBoxes = new();
    readonly List<Tuple<ComboBox, Action>> propBoxes = new();
    readonly Dictionary<string, double> textW = new();
    string wsName = "Kiến trúc";
    bool wsAdvanced;
    bool menuBarOn = true;
    internal bool DisciplineLink;
    readonly List<AidDef> aidDefs = new();
    readonly HashSet<string> statusHidden = new(StringComparer.OrdinalIgnoreCase);
    readonly List<LayoutTransformControl> scaledParts = new();
    int uiScale = 100;
    double sideDockW = 300;
    /// <summary>
    /// Reads the live panel width once the panel exists, otherwise the stored value; the setter
    /// clamps to 200..900 (1200 becomes 900, 150 becomes 200) and pushes the result to the panel if
    /// it is built.
    /// </summary>
    internal double SideWidth
    {
        get => sidePanel?.Width ?? sideDockW;
        set { sideDockW = Math.Max(200, Math.Min(900, value)); if (sidePanel != null) sidePanel.Width = sideDockW; }
    }
    static readonly double[] StdScales = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 200, 250, 500, 1000 };
    static readonly Dictionary<string, string> MacGestures = new(StringComparer.OrdinalIgnoreCase)
    { ["NEW"] = "Cmd+N", ["OPEN"] = "Cmd+O", ["SAVE"] = "Cmd+S", ["UNDO"] = "Cmd+Z", ["REDO"] = "Cmd+Shift+Z" };

    // mở / tự lưu / khôi phục
    readonly List<string> finderPending = new();
    readonly HashSet<string> openingNow = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<DocTab, string> autoId = new();
    readonly Dictionary<DocTab, int> autoSavedAt = new();
    readonly Dictionary<DocTab, int> changeNo = new();
    /// <summary>
    /// Starts at window creation, so elapsed time is measured from then until the first autosave
    /// updates it.
    /// </summary>
    DateTime lastAutoSave = DateTime.Now;
    public string OpenPreviewKind = "";
    public static double OpenPreviewMinMb = 20;
    const int RegenBgMin = 200000;
    /// <summary>
    /// AppDir, KeyFile, UxDir and SampleCopyDir are recomputed on each read, while RecentPath and
    /// RecoverDir are static fields computed once when the type initialises.
    /// </summary>
    static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio");
    static string RecentPath = Path.Combine(AppDir, "ganday.txt");
    static string RecoverDir = Path.Combine(AppDir, "khoiphuc");
    static string KeyFile => Path.Combine(AppDir, "ai", "gallebex.key");
    static string UxDir => Path.Combine(AppDir, "ux");
    static string SampleCopyDir => Path.Combine(AppDir, "mau");

    // chia đôi, 3D
    internal static bool SplitSync = true, SplitFollowMouse;
    internal static bool Quiet3D;
    bool liveDirty, model3Dirty;
    /// <summary>
    /// A weak table does not keep an editor alive; its entry disappears once the editor is
    /// collected.
    /// </summary>
    readonly ConditionalWeakTable<CadEditor, object> liveHooked = new();
    static readonly HashSet<string> keep3D = new(StringComparer.OrdinalIgnoreCase) { "ORBIT", "3DORBIT", "WALK", "LIVE3D", "PAN", "ZOOM" };
    int work3D;

    // trợ lý AI
    readonly SemaphoreSlim aiGate = new(1, 1);
    readonly Dictionary<object, ChatSession> chatSessions = new();
    readonly List<string> chatFiles = new();
    internal static int AiSessionId;
    /// <summary>
    /// One entry per line separated by \n, each line a label and a text split by " | ".
    /// </summary>
    const string DefaultQuick = "Soát bản vẽ | !audit\nXuất SketchUp | !sketchup";
    /// <summary>
    /// These brush properties build a new SolidColorBrush on every read rather than caching one.
    /// </summary>
    static IBrush ChatUser => new SolidColorBrush(Color.FromRgb(0x2F, 0x4A, 0x66));
    static IBrush ChatTool => new SolidColorBrush(Color.FromRgb(0x2A, 0x31, 0x38));
    static IBrush ChatDraft => new SolidColorBrush(Color.FromRgb(0x33, 0x2E, 0x22));
    static IBrush ChatSoft => Tok.DimBrush;
    static IBrush ChatOk => new SolidColorBrush(Color.FromRgb(0x7C, 0xC4, 0x7F));

    // MBTD, trình diễn (Studio)
    readonly Dictionary<string, Control> mbtdCtl = new();
    readonly List<double[]> studioKeys = new();
    /// <summary>
    /// NaN for studioMx means no scripted cursor position yet; StudioMouseTo then starts the move
    /// from its target point.
    /// </summary>
    double studioSeg, studioPace = 1, studioMx = double.NaN;
    int studioFps = 30;
    string studioNote = "";

    // màu, văn hoá số
    static readonly System.Globalization.CultureInfo MbCI = System.Globalization.CultureInfo.InvariantCulture, StudioCi = System.Globalization.CultureInfo.InvariantCulture;
    static SkiaSharp.SKColor IconFg => ThemeAva.Sk(new SkiaSharp.SKColor(0xD8, 0xDE, 0xE6));
    static SkiaSharp.SKColor IconAcc => ThemeAva.Sk(new SkiaSharp.SKColor(0xE3, 0xA4, 0x43));
    static IBrush TabSel => Tok.AccentBrush;
    static IBrush MbFg => Tok.DimBrush;
    static IBrush Bar3DBg => new SolidColorBrush(Color.FromArgb(0xC0, 0x1E, 0x23, 0x29));
    static IBrush Split3DBg => Tok.LineBrush;
}
