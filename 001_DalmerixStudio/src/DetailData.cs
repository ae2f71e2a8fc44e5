using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Hình trích chi tiết gắn trên INSERT: tên, hệ số phóng K, vùng nguồn Src (x0, y0, x1, y1)
/// và khung đặt Frame; Src và Frame null khi không lưu vùng nguồn.</summary>
internal sealed class DetailData
{
    public string Name = "";
    public double K = 1;
    public Insert Ins;
    public double[] Src, Frame;
}
