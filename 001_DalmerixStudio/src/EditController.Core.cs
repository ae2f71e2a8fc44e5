using ACadSharp.Entities;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

// Trạng thái lõi của bộ điều khiển vùng vẽ: chế độ, lệnh đang chạy, lời nhắc, con trỏ, khung nhìn.
public sealed partial class EditController
{
    /// <summary>Bước đang chờ của lệnh đang chạy; None và Normal là tên khác của Idle.</summary>
    public enum Mode
    {
        Idle, None = Idle, Normal = Idle, Select, Base, Target, Grip, Script,
        LineFirst, LineNext, PlFirst, PlNext, RectP1, RectP2, CirCenter, CirRadius, ArcP1, ArcP2, ArcP3,
        ArType, ArRect, ArPolar, ArCenter, RotAngle, ScFactor, ScRef1, ScRef2, ScNew, MirP1, MirP2, MirAsk,
        OffDist, OffPick, OffSide, TrimPick, ExtPick, FilRadius, FilFirst, FilSecond,
        DimP1, DimP2, DimLoc, DimNext, DimPick, DimSelBase, DimRadLoc, DimArcPick, DimAngPick1, DimAngPick2,
        DimAngP1, DimAngP2, DimAngV, DimAngLoc, TxtPoint, TxtHeight, TxtRot, TxtContent,
        WallFirst, WallNext, ColPoint, DoorPick, FurnPoint, FurnRot, HatchPick, MaSrc, MaDest,
        KwBase, KwBox1, KwBox2, KwTarget, LtsVal, WinP1, WinP2,
    }

    private Mode mode = Mode.Idle;
    /// <summary>Mã lệnh đang chạy, null khi rảnh.</summary>
    private string cmd;
    /// <summary>Câu hỏi của kịch bản đang chờ trả lời.</summary>
    private Ask ask;
    /// <summary>Điểm thế giới dưới con trỏ (đã bắt điểm) và vị trí màn hình của con trỏ.</summary>
    private double px, py, sx, sy;
    /// <summary>Điểm gốc của dây thun.</summary>
    private double rbX, rbY;

    public string Prompt { get; private set; } = "Lệnh:";
    public string Message { get; private set; } = "";
    public ViewXf View { get; private set; }
    public bool IsIdle => mode == Mode.Idle;
    public string ActiveCommand => cmd;

    public bool SnapOn = true, OrthoOn, PolarOn, OTrackOn, DynOn = true, GridOn;
    public double GridUnit = 10;
    public int GridMajor = 5;
    /// <summary>Các kiểu bắt điểm đang bật (cờ bit).</summary>
    public int OsMode = 0x3F;
    /// <summary>Đang kéo/cuộn khung nhìn: bỏ vẽ gợi ý.</summary>
    public bool ViewMoving;

    public static event Action<EditController, string> CommandStarted;
    public static event Action<EditController, string, bool> CommandEnded;
    /// <summary>Trang in và khung nhìn đang làm việc, do cửa sổ giao.</summary>
    public Func<ACadSharp.Objects.Layout> LayoutNow;
    public Func<Viewport> ViewportNow;
    public Action<ACadSharp.Objects.Layout> LayoutSwitch;

    /// <summary>Tỉ lệ giao diện: dung sai điểm ảnh nhân với số này.</summary>
    public static float Ui = 1;
    private static double Tol => Ui;

    private bool gripsDirty = true, cursorIn, boxOn, boxPress, snapped;
    private Grip hotGrip, hoverGrip;
    private object hover;
    private SceneIndex index;
    private string liveText = "";
    private List<Entity> cmdSel = new();
    private readonly List<XY> plPts = new(), wallPts = new(), lassoPts = new();
    private int? osOverride;
    private double? angleLock;

    // Thiết lập lệnh vẽ (giữ giữa các lần gọi).
    public WallOpts Wall = new();
    public ColumnOpts Column = new();

    /// <summary>Cách chọn đang chờ điểm trong lời nhắc chọn đối tượng.</summary>
    private enum SelOp { None, W, C, W1, W2, C1, C2, Fence, WP, CP }
    private SelOp selOp = SelOp.None;
    private bool selRemove;
    private readonly List<XY> selPts = new();
    private readonly List<List<Entity>> selUndo = new();

    // Lệnh đang chạy: điểm gốc, điểm đã bấm, lựa chọn phụ.
    private static string txtJust = "L";
    private static readonly string[] JustKeys = ["L", "C", "R", "A", "M", "F", "TL", "TC", "TR", "ML", "MC", "MR", "BL", "BC", "BR"];
    private string lastCmd, txtAsk, dimAsk, dimText, dimKind, gripSpecial;
    private double baseX, baseY, gbx, gby, refX, refY, refLen, txtX, txtY, txtX2, txtY2, txtH, txtRot, lastTxtH;
    private double cirX, cirY, arcX1, arcY1, arcX2, arcY2, mirX1, mirY1, mirX2, mirY2, furnX, furnY;
    private double winX0, winY0, kwX0, kwY0, kwX1, kwY1, firstX, firstY, arCx, arCy, bx, by, radR;
    private double bsx, bsy, cycleSx, cycleSy;
    private bool txtHasP2, cirDiam, groupOpen, lassoOn, gripCopy, gripBasePick, scUsedSel, scFirst, startDash;
    private bool polarHit, dwellDone, ang3, posting, likeArmed, finishCancel;
    private int gripMode, gripCopies, segs, copies, recDepth, hovJob, hovVer = -1;
    private double? dimRot;
    private XY? trackH, trackV;
    private XY? dwellPt;
    private DateTime dwellT;
    private double polarAng;
    private XYZ dimA, dimB, angV, angP1, angP2, dimBaseP1;
    private Entity maSrc, offEnt, filEnt, pendingPick, tdimPickEnt, dimLast, angE1, angE2, tdimFor;
    private object cycleHover;
    private Insert lastDoor;
    private List<Entity> gripSel, prevSel;
    private readonly List<XY> trackPts = new();
    private readonly List<Tuple<XY, double>> trackLines = new();
    private readonly List<Entity> dimSeries = new();
    private readonly List<Line> lineSegs = new();
    private List<Seg> furnSegs;
    private List<Grip> grips;
    private readonly List<SKRect> tdimBoxes = new(), lockBoxes = new(), eqBoxes = new(), pinBoxes = new();
    private readonly List<AlignLock> lockHits = new();
    private readonly List<AlignEq> eqHits = new();
    private readonly List<Entity> pinHits = new();
    private readonly List<TempDim> tdimHits = new();
    private List<TempDim> tdims;
    private readonly List<double[]> groupBoxes = new();

    // Kịch bản đang chạy.
    private ScriptCmds.Def scDef;
    private ScriptCtx scCtx;
    private IEnumerator<Ask> scIt;
    private Action scLater;
    private readonly Dictionary<string, double> scMem = new();
    /// <summary>Ghi lại các dòng nhập (macro) khi khác null.</summary>
    public List<string> Recording;
    public string LastReport;
    public Func<string, bool> ParamDialog;
    public event Action<Entity> PropertiesRequested;

    // Tuỳ chọn chọn đối tượng và nút nắm (biến hệ thống).
    public static int SelPreview = 3, PickAuto = 7, PickDrag = 2, PickAdd = 2, PreviewFilter = 1, GripsMode = 1, GripObjLimit = 100;
    public static int GripColor = 150, GripHotColor = 1, GripHoverColor = 3, GripContour = 251;
    public static bool PickFirst = true, GripBlock;
    public bool GripTips, GroupPick = true;
    public int GripMulti, GroupDisplay = 1, CursorSize = 5;
    /// <summary>Khung chọn tô màu: mã màu ACI cửa sổ/cắt ngang và độ đục (%).</summary>
    public static bool SelArea = true;
    public static int WindowAreaColor = 150, CrossingAreaColor = 100, SelAreaOpacity = 25;
    /// <summary>Tên tắt của người dùng (tên → lệnh) và móc đổi tên tắt sang lệnh giao diện.</summary>
    public static readonly Dictionary<string, string> UserAliases = new(StringComparer.OrdinalIgnoreCase);
    public static Func<string, string> UiAliasHook;

    // Trợ giúp vẽ: lưới bắt, góc cực, truy bắt.
    public double SnapUnit = 10, PolarInc = 90;
    public bool SnapGridOn, OTrackPolar = true, UnderlayLock, PaperMode, LightBg, SingleLineText, NoAssistant;
    private double isoSavedInc = -1;
    private bool isoSavedOtp;
    /// <summary>Khung cắt (x0, y0, x1, y1) và các đối tượng bị ẩn theo khung.</summary>
    public double[] Crop;
    public HashSet<object> CropHide;
    /// <summary>Ba điểm của mặt làm việc 3D khi khác null.</summary>
    public double[] Rect3D;
    public double Last3DX, Last3DY;
    private double click3DZ = double.NaN;
    public double ScreenTwist, ScreenPivotX, ScreenPivotY;
    /// <summary>Tỉ lệ vẽ màn hình (điểm ảnh thật / điểm ảnh logic).</summary>
    private float drawS = 1;
    private string dynText = "";
    public bool DynTipShown;
    public float DynTipX, DynTipY;

    // Thiết lập các lệnh vẽ.
    public string HatchStd;
    public double HatchScale = 1, HatchAngle, HatchGap, OffsetDist = 10, FilletR, JoinGap, JoinAngle = Math.PI / 4;
    public int HatchMat = 1, JoinMat;
    public bool HatchAnno, ArAssoc = TorvoLia.UiMem.Get("mang_lienket") != "0", ArRot = true;
    public int ArRows = 3, ArCols = 3, ArN = 6;
    public double ArDH = 1000, ArDC = 1000, ArFill = 360;

    private static readonly SKColor GhostCol = new(160, 160, 160, 180), LockCol = new(230, 140, 30), TdCol = new(90, 170, 255),
        SnapCol = new(255, 220, 0), PinCol = new(220, 60, 60), EqCol = new(60, 140, 255), CrossCol = new(255, 255, 255, 200);
    /// <summary>Màu nét nổi trên nền: đen trên nền sáng, trắng trên nền tối.</summary>
    private SKColor Ink(int a) => LightBg ? new SKColor(0, 0, 0, (byte)a) : new SKColor(255, 255, 255, (byte)a);

    /// <summary>Điểm bắt được dưới con trỏ (hợp lệ khi snapped).</summary>
    private SnapPt snap;
    /// <summary>Mã màu ACI tô đối tượng đang chọn; 0 = mặc nhiên.</summary>
    private static int selEffect;
    // Nhớ đệm dấu khoá căn, ràng buộc bằng và ghim, theo dấu bản vẽ.
    private int lockVer = -1, pinnedVer = -1, tdimVer = -1;
    private string lockSelKey;
    private List<Tuple<AlignLock, AlignFace>> lockCache;
    private List<Tuple<AlignEq, List<AlignFace>>> eqCache;
    private List<Entity> pinCache;
    private HashSet<Entity> pinnedAll;
    private ACadSharp.CadDocument pinnedDoc;
    private double? tdimPickX, tdimPickY;
    private int gripsVer = -1;
    private double hovLastCx, hovLastCy, hovLastK;
    private object hovOwner, hovLayers, hovReq;
    private SKPathEffect rubDash;
    /// <summary>Tối thiểu số nét của đối tượng để vẽ nổi bật từ bản nhớ đệm.</summary>
    private const int HoverCacheMin = 2000;
    private static readonly string[] GripModeName = ["KÉO GIÃN", "DI CHUYỂN", "XOAY", "TỈ LỆ", "ĐỐI XỨNG"];

    // Kích thước, khung cửa sổ, mảng.
    private ACadSharp.Tables.DimensionStyle dimStyle;
    private ACadSharp.Tables.Layer dimLayer;
    private XYZ radC;
    private XYZ[] angL1, angL2;
    private string winTitle, arPreset;
    private Action<double, double, double, double> winDone;
    private object arExt;

    /// <summary>Đang ở lời nhắc chọn đối tượng: của lệnh, hoặc của kịch bản hỏi chọn.</summary>
    private bool InSelectPrompt => mode == Mode.Select || mode == Mode.Script && ask != null && ask.Kind == AskKind.Select;
    /// <summary>Các lệnh dùng vùng chọn sẵn có (bỏ đi khi tắt PICKFIRST).</summary>
    private static readonly HashSet<string> PreSelCmds = new(StringComparer.OrdinalIgnoreCase)
        { "ERASE", "MOVE", "COPY", "ROTATE", "SCALE", "MIRROR", "TTCOT", "NTUONG", "EXPLODE", "ARRAY", "ARRAYRECT", "ARRAYPOLAR", "MATCHPROP" };
    /// <summary>Kịch bản nhận một đối tượng chọn sẵn làm câu trả lời cho lần bấm chọn đầu.</summary>
    internal static readonly HashSet<string> PickFirstCmds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Dấu vẽ cạnh đối tượng cho từng kiểu ràng buộc hình học.</summary>
    private static readonly Dictionary<string, string> ConsGlyph = new()
    {
        ["C"] = "o", ["COL"] = "--", ["CON"] = "(o)", ["EQ"] = "=", ["F"] = "F", ["H"] = "H",
        ["PA"] = "//", ["PE"] = "_|", ["SY"] = "<>", ["T"] = "T", ["V"] = "V",
    };

    // HATCH: các vùng đã bấm (vòng biên, rồi các đảo), điểm bấm của từng vùng, và bản xem trước tô.
    private readonly List<List<List<XY>>> hatchRegions = new();
    private readonly List<XY> hatchSeeds = new();
    private Prim hatchPreview;

    /// <summary>Bấm một lần (nhấn rồi nhả) tại điểm màn hình.</summary>
    public void OnClick(double x, double y) { OnLeftDown(x, y, false); OnLeftUp(x, y, false); }
    public void OnRightClick() => OnRight();
    /// <summary>Huỷ lệnh đang chạy: Esc bóc từng lớp (khung, lựa chọn, nắm, lệnh) cho tới khi rảnh.</summary>
    public void Cancel() { for (int i = 0; i < 8 && !IsIdle; i++) Escape(); }

    /// <summary>Dòng nhập xếp hàng (lệnh và câu trả lời), chạy khi lệnh đang chạy kết thúc.</summary>
    private readonly Queue<string> posted = new();
    public void PostInput(IEnumerable<string> input)
    {
        foreach (var t in input) posted.Enqueue(t);
        if (IsIdle) DrainPosted();
    }
    private void DrainPosted()
    {
        if (posting) return;
        posting = true;
        try { while (posted.Count > 0) Submit(posted.Dequeue()); }
        finally { posting = false; }
    }
    /// <summary>Các nút trợ giúp vẽ (SNAP, POLAR, ISO…) đổi: thanh trạng thái vẽ lại.</summary>
    internal void RaiseAidsChanged() => StateChanged?.Invoke();

    // Xoá, xoay, co, phá khối vùng chọn của lệnh (như DoMove: cửa kéo theo dựng lại tường chủ).
    void DoErase(List<Entity> es)
    {
        int n = 0;
        var note = WithDoors(es, "Xóa " + es.Count + " đối tượng", () => n = Ed.Delete(es));
        Note("Xóa " + n + " đối tượng" + note);
        SelChanged();
    }
    void DoRotate(double a)
    {
        var note = WithDoors(cmdSel, "Xoay " + cmdSel.Count + " đối tượng", () => Ed.Rotate(cmdSel, baseX, baseY, a));
        Note(Ed.LastNote + note);
        Finish();
    }
    void DoScale(double k)
    {
        var note = WithDoors(cmdSel, "Tỉ lệ " + cmdSel.Count + " đối tượng", () => Ed.Scale(cmdSel, baseX, baseY, k));
        Note(Ed.LastNote + note);
        Finish();
    }
    void DoExplode(List<Entity> es)
    {
        Note(ModifyOps.Explode(Ed, es));
        gripsDirty = true;
        if (!IsIdle) Finish();
    }

    /// <summary>Thêm (hoặc bớt khi <paramref name="remove"/>) các đối tượng vào vùng chọn; trả số đối tượng đổi.</summary>
    private int SelApply(IEnumerable<Entity> es, bool remove)
    {
        int n = 0;
        foreach (var e in es) if (remove ? Ed.Selection.Remove(e) : Ed.Selection.Add(e)) n++;
        if (n > 0) SelChanged();
        return n;
    }

    /// <summary>Vẽ các đoạn thẳng/cung (tọa độ bản vẽ) lên màn hình; y màn hình hướng xuống nên góc cung đổi dấu.</summary>
    private static void DrawSegs(SKCanvas c, ViewXf v, SKPaint st, IEnumerable<Seg> segs)
    {
        if (segs == null) return;
        foreach (var s in segs)
        {
            if (!s.IsArc) { c.DrawLine(v.Sx(s.X0), v.Sy(s.Y0), v.Sx(s.X1), v.Sy(s.Y1), st); continue; }
            float cx = v.Sx(s.Cx), cy = v.Sy(s.Cy), r = (float)(s.R * v.K);
            using var path = new SKPath();
            path.AddArc(new SKRect(cx - r, cy - r, cx + r, cy + r), (float)(-s.A0 * 180 / Math.PI), (float)(-s.Sw * 180 / Math.PI));
            c.DrawPath(path, st);
        }
    }

    /// <summary>
    /// Đọc điểm gõ tay (tọa độ UCS): "x,y[,z]", "@dx,dy" tương đối điểm trước, "d&lt;góc" / "@d&lt;góc" cực (độ);
    /// "#" tuyệt đối, "*" theo WCS. Sai thì <paramref name="err"/> giữ lời báo.
    /// </summary>
    private bool ParsePoint(string text, out double x, out double y, out string err)
    {
        x = y = 0; err = null;
        string t = (text ?? "").Trim().Replace(" ", "");
        var ucs = Ucs;
        if (t.StartsWith('#')) t = t.Substring(1);
        if (t.StartsWith('*')) { t = t.Substring(1); ucs = UcsFrame.World; }
        bool rel = t.StartsWith('@');
        if (rel) t = t.Substring(1);
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        const System.Globalization.NumberStyles ns = System.Globalization.NumberStyles.Float;
        double a, b;
        string[] polar = t.Split('<'), parts = t.Split(',');
        if (polar.Length == 2 && double.TryParse(polar[0], ns, ci, out double d) && double.TryParse(polar[1], ns, ci, out double deg))
        { a = d * Math.Cos(deg * Math.PI / 180); b = d * Math.Sin(deg * Math.PI / 180); }
        else if ((parts.Length == 2 || parts.Length == 3) && double.TryParse(parts[0], ns, ci, out a) && double.TryParse(parts[1], ns, ci, out b)
                 && (parts.Length == 2 || double.TryParse(parts[2], ns, ci, out _))) { }
        else { err = "Điểm không hợp lệ: " + text + " (x,y · @dx,dy · d<góc)"; return false; }
        XY w = rel ? ucs.Dir(a, b) : ucs.ToW(a, b);
        x = rel ? rbX + w.X : w.X; y = rel ? rbY + w.Y : w.Y;
        return true;
    }

    /// <summary>Các lựa chọn trong ngoặc vuông của lời nhắc: (phím gõ, nhãn), vd. "[C khép kín / U hoàn tác]".</summary>
    public List<KeyValuePair<string, string>> PromptOptions()
    {
        var list = new List<KeyValuePair<string, string>>();
        string p = Prompt ?? "";
        int i = p.IndexOf('['), j = i < 0 ? -1 : p.IndexOf(']', i);
        if (j < 0) return list;
        foreach (var item in p.Substring(i + 1, j - i - 1).Split('/'))
        {
            string label = item.Trim();
            int n = 0;
            while (n < label.Length && (char.IsLetterOrDigit(label[n]) || label[n] == '_')) n++;
            if (n > 0) list.Add(new KeyValuePair<string, string>(label.Substring(0, n), label));
        }
        return list;
    }
}
