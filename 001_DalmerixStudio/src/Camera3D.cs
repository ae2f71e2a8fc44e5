namespace Dalmerix.Studio;

/// <summary>
/// Camera của khung 3D: quay quanh đích (Tx, Ty, Tz) theo hướng Az / độ nâng El (radian), cách
/// Dist; chiếu phối cảnh (góc nhìn Fov, radian) hoặc song song (K điểm ảnh / mm); Px, Py dời tâm
/// khung (điểm ảnh). Update tính các trục: D từ đích ra mắt, R sang phải, U lên trên.
/// </summary>
public sealed class Camera3D
{
    public double W = 800, H = 600;
    public double Tx, Ty, Tz;
    public double Az = -Math.PI / 2, El = Math.PI / 2, Dist = 20000;
    public double Fov = 50 * Math.PI / 180, Near = 100;
    public bool Persp;
    /// <summary>Tỉ lệ chiếu song song, điểm ảnh / mm.</summary>
    public double K = 0.05;
    public double Px, Py;
    public double Dx, Dy, Dz, Rx, Ry, Rz, Ux, Uy, Uz, Ex, Ey, Ez;
    /// <summary>Tiêu cự phối cảnh, điểm ảnh.</summary>
    public double F;

    public Camera3D() => Update();

    public Camera3D Copy() => (Camera3D)MemberwiseClone();

    public void Update()
    {
        double ce = Math.Cos(El);
        Dx = ce * Math.Cos(Az); Dy = ce * Math.Sin(Az); Dz = Math.Sin(El);
        // Right stays horizontal, so a straight-down view (El = 90°) still has a defined right;
        // up = D × R.
        Rx = -Math.Sin(Az); Ry = Math.Cos(Az); Rz = 0;
        Ux = Dy * Rz - Dz * Ry; Uy = Dz * Rx - Dx * Rz; Uz = Dx * Ry - Dy * Rx;
        Ex = Tx + Dx * Dist; Ey = Ty + Dy * Dist; Ez = Tz + Dz * Dist;
        F = H / 2 / Math.Tan(Fov / 2);
    }

    /// <summary>Hướng từ đích ra mắt (không cần đơn vị).</summary>
    public void SetDir(double dx, double dy, double dz)
    {
        double l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (l < 1e-12) return;
        El = Math.Asin(Math.Clamp(dz / l, -1, 1));
        // Straight up or down keeps the current heading, so the plan stays the right way round.
        if (Math.Abs(dx) + Math.Abs(dy) > 1e-12 * l) Az = Math.Atan2(dy, dx);
        Update();
    }

    /// <summary>Đặt mắt và đích; chuyển sang phối cảnh.</summary>
    public void LookFrom(double ex, double ey, double ez, double tx, double ty, double tz)
    {
        Tx = tx; Ty = ty; Tz = tz;
        double dx = ex - tx, dy = ey - ty, dz = ez - tz;
        Dist = Math.Max(Near * 2, Math.Sqrt(dx * dx + dy * dy + dz * dz));
        Persp = true; Px = Py = 0;
        SetDir(dx, dy, dz);
    }

    /// <summary>Quay quanh đích: đổi hướng và độ nâng (radian); độ nâng giữ trong ±90°.</summary>
    public void Orbit(double dAz, double dEl)
    {
        Az += dAz;
        El = Math.Clamp(El + dEl, -Math.PI / 2, Math.PI / 2);
        Update();
    }

    /// <summary>Nhìn trọn hộp: đích ở tâm hộp, khoảng cách / tỉ lệ vừa khung, bỏ độ dời.</summary>
    public void Fit(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        if (!(x1 >= x0 && y1 >= y0 && z1 >= z0)) return;
        Tx = (x0 + x1) / 2; Ty = (y0 + y1) / 2; Tz = (z0 + z1) / 2;
        double r = Math.Max(1, Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0) + (z1 - z0) * (z1 - z0)) / 2);
        Px = Py = 0;
        K = Math.Min(W, H) / (2.2 * r);
        Dist = Math.Max(Near * 2, r * 1.1 / Math.Sin(Fov / 2));
        Update();
    }

    /// <summary>Điểm thế giới → điểm ảnh (sx, sy) và độ sâu trước mắt; độ sâu ≤ 0 là sau mắt.</summary>
    public (double sx, double sy, double depth) Project(double x, double y, double z)
    {
        double ox = Persp ? Ex : Tx, oy = Persp ? Ey : Ty, oz = Persp ? Ez : Tz;
        double vx = x - ox, vy = y - oy, vz = z - oz;
        double xr = vx * Rx + vy * Ry + vz * Rz, yu = vx * Ux + vy * Uy + vz * Uz;
        double d = -(vx * Dx + vy * Dy + vz * Dz);
        double s = Persp ? (d > 1e-9 ? F / d : 0) : K;
        return (W / 2 + Px + xr * s, H / 2 + Py - yu * s, Persp ? d : Dist + d);
    }
}
