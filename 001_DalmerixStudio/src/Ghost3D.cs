namespace Dalmerix.Studio;

/// <summary>Bản xem trước 3D của lệnh đang vẽ (EditController.Preview3D): khung hộp Rect (góc đã lấy + con trỏ, x y z ×2),
/// chân tường / cột Feet dựng cao WallH; Full = khối đặc thay vì khung dây.</summary>
public sealed class Ghost3D
{
    public double[] Rect;
    public readonly List<List<CSMath.XY>> Feet = new();
    public double WallH;
    public bool Full;
}
