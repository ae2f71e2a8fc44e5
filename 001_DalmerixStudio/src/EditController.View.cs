using ACadSharp.Entities;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Bộ điều khiển: biến hệ thống của khung vẽ, đổi không gian, nguồn liên kết kích thước, lời gọi từ cửa sổ.</summary>
public partial class EditController
{
    /// <summary>COMMANDPREVIEW: lệnh sửa (TRIM, OFFSET, FILLET…) vẽ trước kết quả dưới con trỏ.</summary>
    public static bool CommandPreview = true;
    /// <summary>Màu con trỏ chữ thập ở Mô hình / Layout (null = màu mặc định).</summary>
    public static SKColor? CrossModel, CrossLayout;
    /// <summary>Đưa việc về luồng giao diện; cửa sổ chính đặt.</summary>
    public static Action<Action> UiPost;

    /// <summary>Cửa sổ đổi tỉ lệ khung nhìn đang mở (1 đơn vị giấy = n đơn vị mô hình); false khi không ở trong khung nhìn.</summary>
    public Func<double, bool> VpScaleRequest;
    public bool SetVpScale(double n) => VpScaleRequest != null && VpScaleRequest(n);
    /// <summary>Có cửa sổ nhận yêu cầu đổi không gian (VPMAX, VPMIN…).</summary>
    public bool HasSpaceUi => SpaceRequest != null;
    public void RequestEditText(Entity e) => EditTextRequested?.Invoke(e);
    public void RequestProperties(Entity e) => PropertiesRequested?.Invoke(e);

    // Biến hệ thống của khung vẽ (SETVAR).
    public int PolarMode, Snap = 63, PropObjLimit = 25000;
    public bool ThumbSave = true, PdfShx = true;
    private int dynMode = 3;
    /// <summary>DYNMODE: 1 nhập toạ độ, 2 nhập kích thước, 3 cả hai; âm hay 0 = tắt (nhớ kiểu để bật lại).</summary>
    public int DynMode { get => DynOn ? Math.Abs(dynMode) : -Math.Abs(dynMode); set { dynMode = value; DynOn = value > 0; } }
    /// <summary>PICKSTYLE: bit 1 chọn cả nhóm.</summary>
    public int PickStyle { get => GroupPick ? 1 : 0; set => GroupPick = (value & 1) != 0; }
    public bool PdfOsnap { get => CadScene.PdfOsnap; set => CadScene.PdfOsnap = value; }
    public int PdfLayers { get => PdfImport.LayersMode; set => PdfImport.LayersMode = value; }
    public int Smooth { get => SceneRenderer.LineSmoothing ? 1 : 0; set => SceneRenderer.LineSmoothing = value != 0; }
    public bool LineWeight { get => SceneRenderer.ShowLineWeights; set => SceneRenderer.ShowLineWeights = value; }
    public bool CmdPreview { get => CommandPreview; set => CommandPreview = value; }
    /// <summary>Lưới và bước bắt của khung vẽ (GRIDMODE, SNAPMODE, SNAPUNIT, GRIDUNIT, GRIDMAJOR).</summary>
    public ViewAids ViewC => new(this);

    public sealed class ViewAids(EditController c)
    {
        public bool Grid { get => c.GridOn; set => c.GridOn = value; }
        public bool Snap { get => c.SnapGridOn; set => c.SnapGridOn = value; }
        public double SnapUnit { get => c.SnapUnit; set => c.SnapUnit = value; }
        public double GridUnit { get => c.GridUnit; set => c.GridUnit = value; }
        public int GridMajor { get => c.GridMajor; set => c.GridMajor = value; }
    }

    /// <summary>Số nét của đối tượng đang nổi bật dưới con trỏ.</summary>
    public int HoverPrimCount => hover == null || Ed == null || IndexBuilding ? 0 : Index.PrimsOf(hover).Count;

    /// <summary>Đổi không gian vẽ theo thao tác người dùng: huỷ lệnh dở rồi bỏ dấu vết của không gian cũ.</summary>
    public void SpaceChanged() { Cancel(); SpaceSwitched(); }

    /// <summary>Đổi không gian vẽ: bỏ bản xem trước, khung kéo, điểm bắt, nổi bật và nắm của không gian cũ; lệnh dở vẫn giữ.</summary>
    public void SpaceSwitched()
    {
        index = null;
        hover = cycleHover = hovOwner = hovReq = null;
        hovJob++;
        hoverGrip = hotGrip = null;
        boxOn = boxPress = lassoOn = snapped = false;
        lassoPts.Clear(); trackPts.Clear(); trackLines.Clear();
        gripsDirty = true;
        OverlayChanged?.Invoke();
    }

    // Nguồn liên kết của các điểm kích thước đang vẽ (DimLinks).
    private DimLinks.Src dimSrcA, dimSrcB, dimSrcBase, radSrc;
    /// <summary>Nguồn liên kết của điểm vừa bấm: điểm bắt trên một hình của bản vẽ; null khi không bắt điểm.</summary>
    private DimLinks.Src SrcHere(double x, double y) => snapped && snap.X == x && snap.Y == y ? DimLinks.FromSnap(snap, Ed.Doc) : null;

    /// <summary>Lấy khung 2 điểm trên màn hình rồi trả góc nhỏ, góc lớn cho done.</summary>
    public void StartPickWindow(string title, Action<double, double, double, double> done)
    {
        if (Ed == null) return;
        if (mode != Mode.Idle) Finish();
        winTitle = title; winDone = done;
        cmd = title; mode = Mode.WinP1; Message = ""; UpdatePrompt();
    }

    /// <summary>HATCH với mẫu .pat chuẩn.</summary>
    public void StartHatchStd(string std, double scale, double angle, bool anno)
    {
        HatchStd = std; HatchScale = scale; HatchAngle = angle; HatchAnno = anno;
        Start("HATCH");
    }

    /// <summary>HATCH với mẫu vật liệu Dalmerix.</summary>
    public void StartHatch(int mat, double gap, double angle)
    {
        HatchStd = null; HatchMat = mat; HatchGap = gap; HatchAngle = angle;
        Start("HATCH");
    }
}
