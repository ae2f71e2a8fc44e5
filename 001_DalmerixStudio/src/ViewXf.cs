namespace Dalmerix.Studio;

/// <summary>
/// Khung nhìn: tâm (Cx, Cy) theo tọa độ bản vẽ, K điểm ảnh một đơn vị, khung W × H điểm ảnh
/// (y màn hình hướng xuống). Push/Pop giữ các khung nhìn trước (ZOOM P).
/// </summary>
public sealed class ViewXf
{
    public double Cx, Cy, K = 1, W, H;
    readonly Stack<double[]> back = new();

    public float Sx(double x) => (float)(W / 2 + (x - Cx) * K);
    public float Sy(double y) => (float)(H / 2 - (y - Cy) * K);
    public double Wx(double sx) => Cx + (sx - W / 2) / K;
    public double Wy(double sy) => Cy - (sy - H / 2) / K;

    /// <summary>Vừa khít hộp (x0, y0)–(x1, y1) vào khung.</summary>
    public void Fit(double x0, double y0, double x1, double y1)
    {
        Cx = (x0 + x1) / 2; Cy = (y0 + y1) / 2;
        double w = Math.Abs(x1 - x0), h = Math.Abs(y1 - y0);
        if (w <= 0 && h <= 0) return;
        K = Math.Min(w > 0 ? W / w : double.MaxValue, h > 0 ? H / h : double.MaxValue);
    }

    public void Fit(Scene s) => Fit(s.X0, s.Y0, s.X1, s.Y1);

    /// <summary>Phóng f lần, giữ điểm màn hình (sx, sy) đứng yên.</summary>
    public void ZoomAt(double sx, double sy, double f)
    {
        double wx = Wx(sx), wy = Wy(sy);
        K *= f;
        Cx = wx - (sx - W / 2) / K; Cy = wy + (sy - H / 2) / K;
    }

    public void Push() => back.Push(new[] { Cx, Cy, K });

    public bool Pop()
    {
        if (back.Count == 0) return false;
        var v = back.Pop();
        Cx = v[0]; Cy = v[1]; K = v[2];
        return true;
    }
}
