namespace Dalmerix.Studio;

public static partial class Kt3D
{
    /// <summary>
    /// Chân vế thang so với cốt tầng z0 (mm): thang lên cả tầng (cao h từ nửa cao tầng z1 − z0 trở lên) đứng
    /// trên sàn tầng (0); vế thấp hơn là bậc tam cấp dẫn lên sàn tầng từ bên ngoài, chân ở −h.
    /// </summary>
    public static double StepsBase(double h, double z0, double z1) => h > 0 && h < (z1 - z0) / 2 ? -h : 0;
}
