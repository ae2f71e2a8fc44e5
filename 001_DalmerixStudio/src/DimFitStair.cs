using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Dời các kích thước của cầu thang ra xa hình cho chữ kích thước không đè lên chữ, khối đặc (boxes) hay chữ của
/// kích thước đã đặt: mỗi lần dời 3,5 cỡ chữ theo phía đường kích thước đang nằm, tối đa 6 lần.</summary>
public static class DimFitStair
{
    public static void Fit(List<StairDim> dims, double S, List<double[]> boxes)
    {
        double th = 2.5 * S, step = 3.5 * S;
        var taken = new List<double[]>(boxes ?? new List<double[]>());
        foreach (var d in dims)
        {
            if (d.A == null || d.B == null || d.L == null) continue;
            double ux = d.B[0] - d.A[0], uy = d.B[1] - d.A[1], len = Math.Sqrt(ux * ux + uy * uy);
            if (len < 1e-9) continue;
            ux /= len; uy /= len;
            // The normal points from the measured points towards the dimension line.
            double nx = -uy, ny = ux, side = (d.L[0] - d.A[0]) * nx + (d.L[1] - d.A[1]) * ny;
            if (side < 0) { nx = -nx; ny = -ny; }
            double w = DimFit.W(d.Txt ?? "", th);
            double[] Box(double[] l)
            {
                // Text sits centred on the dimension line between the extension lines.
                double along = ((d.A[0] + d.B[0]) / 2 - d.A[0]) * ux + ((d.A[1] + d.B[1]) / 2 - d.A[1]) * uy;
                double off = (l[0] - d.A[0]) * nx + (l[1] - d.A[1]) * ny;
                double cx = d.A[0] + ux * along + nx * (off + th * 0.6), cy = d.A[1] + uy * along + ny * (off + th * 0.6);
                double hx = Math.Abs(ux) * w / 2 + Math.Abs(nx) * th / 2, hy = Math.Abs(uy) * w / 2 + Math.Abs(ny) * th / 2;
                return new[] { cx - hx, cy - hy, cx + hx, cy + hy };
            }
            bool Hit(double[] b) => taken.Any(t => t[0] < b[2] && b[0] < t[2] && t[1] < b[3] && b[1] < t[3]);
            var at = d.L;
            for (int k = 0; k < 6 && Hit(Box(at)); k++) at = new[] { at[0] + nx * step, at[1] + ny * step };
            if (!Hit(Box(at))) d.L = at;
            taken.Add(Box(d.L));
        }
    }
}
