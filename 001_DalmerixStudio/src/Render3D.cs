using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Bản thay thế đơn giản cho bộ vẽ 3D: vẽ mô hình lên canvas Skia theo camera bằng thuật họa sĩ (tam giác xa vẽ trước),
/// tô phẳng theo hướng nhìn; không có bóng đổ, bóng môi trường hay dò tia.
/// </summary>
public static class Render3D
{
    /// <summary>Vẽ <paramref name="m"/> theo <paramref name="cam"/> với kiểu <paramref name="style"/>. selected: đối tượng tô
    /// màu chọn; box: hộp cắt (x0, y0, z0, x1, y1, z1) hay null; show: lọc mục (null = mọi mục); xray: mặt trong suốt một
    /// nửa; edge: màu cạnh (null = theo kiểu); hq: khử răng cưa.</summary>
    public static void Draw(SKCanvas cv, Camera3D cam, Model3D m, Func<object, bool> selected, VisualStyle3D style,
        double[] box, Func<Model3D.Item, bool> show, bool xray, SKColor? edge, bool hq)
    {
        if (cv == null || cam == null || m == null) return;
        cam.Update();
        bool wire = style == VisualStyle3D.Wire, hidden = style == VisualStyle3D.Hidden;
        bool edges = wire || hidden || style == VisualStyle3D.ShadedEdges || (style >= VisualStyle3D.Realistic && Gfx3D.RealEdges);
        var prims = new List<(double Depth, SKPoint[] Pts, SKColor Fill, SKColor Line, bool Face)>();
        bool In(float[] p, int i) => box == null || (p[i] >= box[0] && p[i] <= box[3] && p[i + 1] >= box[1] && p[i + 1] <= box[4] && p[i + 2] >= box[2] && p[i + 2] <= box[5]);
        foreach (var it in m.Items)
        {
            if (it.P == null || (show != null && !show(it))) continue;
            bool sel = it.Owner != null && selected != null && selected(it.Owner);
            var col = sel ? new SKColor(0xE3, 0xA4, 0x43) : it.C;
            var line = edge ?? (hidden || style == VisualStyle3D.ShadedEdges ? new SKColor(40, 40, 40) : col);
            int step = it.Face ? 9 : 6;
            for (int i = 0; i + step - 1 < it.P.Length; i += step)
            {
                int n = step / 3;
                var pts = new SKPoint[n]; double dep = 0; bool ok = true;
                for (int k = 0; k < n && ok; k++)
                {
                    int j = i + 3 * k;
                    if (!In(it.P, j)) { ok = false; break; }
                    var s = cam.Project(it.P[j], it.P[j + 1], it.P[j + 2]);
                    if (s.depth <= 0) ok = false;
                    pts[k] = new SKPoint((float)s.sx, (float)s.sy); dep += s.depth / n;
                }
                if (!ok) continue;
                if (!it.Face) { prims.Add((dep, pts, col, col, false)); continue; }
                // Tô phẳng: sáng theo góc giữa pháp tuyến tam giác và hướng nhìn.
                double ax = it.P[i + 3] - it.P[i], ay = it.P[i + 4] - it.P[i + 1], az = it.P[i + 5] - it.P[i + 2];
                double bx = it.P[i + 6] - it.P[i], by = it.P[i + 7] - it.P[i + 1], bz = it.P[i + 8] - it.P[i + 2];
                double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx, nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                double lit = nl < 1e-12 ? 1 : 0.45 + 0.55 * Math.Abs((nx * cam.Dx + ny * cam.Dy + nz * cam.Dz) / nl);
                var fill = hidden ? SKColors.White : style == VisualStyle3D.Consistent ? col
                    : new SKColor((byte)(col.Red * lit), (byte)(col.Green * lit), (byte)(col.Blue * lit));
                if (xray || it.Glass) fill = fill.WithAlpha(110);
                prims.Add((dep, pts, fill, line, true));
            }
        }
        using var fp = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = hq };
        using var lp = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = hq };
        foreach (var p in prims.OrderByDescending(q => q.Depth))
        {
            if (!p.Face) { lp.Color = p.Line; cv.DrawLine(p.Pts[0], p.Pts[1], lp); continue; }
            using var path = new SKPath();
            path.AddPoly(p.Pts, true);
            if (!wire) { fp.Color = p.Fill; cv.DrawPath(path, fp); }
            if (edges) { lp.Color = p.Line; cv.DrawPath(path, lp); }
        }
    }
}
