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
    private Entity hover;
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
    private enum SelOp { None, W, C, Fence, WP, CP }
    private SelOp selOp = SelOp.None;
    private bool selRemove;
    private readonly List<XY> selPts = new();
    private readonly List<List<Entity>> selUndo = new();

    // Lệnh đang chạy: điểm gốc, điểm đã bấm, lựa chọn phụ.
    private string lastCmd, txtAsk, txtJust = "L", dimAsk, dimText, dimKind, gripSpecial;
    private double baseX, baseY, gbx, gby, refX, refY, refLen, txtX, txtY, txtX2, txtY2, txtH, txtRot, lastTxtH;
    private double cirX, cirY, arcX1, arcY1, arcX2, arcY2, mirX1, mirY1, mirX2, mirY2, furnX, furnY;
    private double winX0, winY0, kwX0, kwY0, kwX1, kwY1, firstX, firstY, arCx, arCy, bx, by, radR;
    private float bsx, bsy, cycleSx, cycleSy;
    private bool txtHasP2, cirDiam, groupOpen, lassoOn, gripCopy, gripBasePick, scUsedSel, scFirst, startDash;
    private bool polarHit, dwellDone, ang3, posting, likeArmed, finishCancel;
    private int gripMode, gripCopies, segs, copies, recDepth, hovJob, hovVer = -1;
    private double? dimRot, trackH, trackV;
    private XY? dwellPt;
    private DateTime dwellT;
    private double polarAng;
    private XYZ dimA, dimB, angV, angP1, angP2, dimBaseP1;
    private Entity maSrc, offEnt, filEnt, pendingPick, tdimPickEnt, lastDoor, dimLast, angE1, angE2, tdimFor;
    private object cycleHover;
    private List<Entity> gripSel, prevSel;
    private readonly List<XY> trackPts = new();
    private readonly List<(XY, double)> trackLines = new();
    private readonly List<Entity> dimSeries = new();
    private readonly List<Line> lineSegs = new();
    private List<Seg> furnSegs;
    private List<Grip> grips;
    private readonly List<SKRect> tdimBoxes = new(), lockBoxes = new(), eqBoxes = new(), pinBoxes = new();
    private readonly List<Entity> lockHits = new(), eqHits = new(), pinHits = new();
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

    /// <summary>Bấm một lần (nhấn rồi nhả) tại điểm màn hình.</summary>
    public void OnClick(double x, double y) { OnLeftDown(x, y, false); OnLeftUp(x, y, false); }
    public void OnRightClick() => OnRight();
    /// <summary>Huỷ lệnh đang chạy.</summary>
    public void Cancel() { while (!IsIdle && mode != Mode.Select) { var m = mode; Escape(); if (mode == m) break; } }
}
