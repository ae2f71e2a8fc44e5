namespace Dalmerix.Studio;

public sealed partial class EditController
{
    /// <summary>Tự lưu mỗi SaveTime phút (0 = tắt).</summary>
    public int SaveTime = 10;
    /// <summary>Nửa cạnh ô chọn, ô bắt điểm, cỡ nút nắm và dấu bắt điểm (điểm ảnh).</summary>
    public static double PickPx = 3, SnapPx = 10, GripPx = 5, MarkerPx = 5;
    /// <summary>Báo lỗi đã nuốt (nơi xảy ra, lỗi): CrashReport ghi vào nhật ký.</summary>
    public static Action<string, Exception> ErrorHook;
}
