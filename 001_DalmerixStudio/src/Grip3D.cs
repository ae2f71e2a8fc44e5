namespace Dalmerix.Studio;

/// <summary>
/// Nắm sửa trên khung 3D: điểm đặt, trục kéo (Ax, Ay, Az — độ dài trục là số mm của một đơn vị giá
/// trị), giá trị hiện tại với bước, giới hạn và đơn vị; Apply ghi giá trị mới vào bản vẽ và trả câu
/// báo lỗi, null khi xong.
/// </summary>
public sealed class Grip3D
{
    public double X, Y, Z;
    public double Ax, Ay, Az;
    public string Name;
    public string Unit = "mm";
    public double Value, Step = 10, Min = 0, Max = 1e7;
    /// <summary>Đối tượng mang nắm.</summary>
    public object Owner;
    public Func<double, string> Apply;

    /// <summary>Giá trị sau khi kéo d đơn vị: làm tròn theo bước, kẹp trong [Min, Max].</summary>
    public double Snap(double d)
    {
        double v = Value + d;
        if (Step > 0) v = Math.Round(v / Step) * Step;
        return Math.Clamp(v, Min, Max);
    }
}
