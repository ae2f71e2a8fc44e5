using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Plain stand-in for the program's 3D renderer: draws a Model3D through a Camera3D onto a Skia
/// canvas by the painter's method (triangles and lines sorted far to near, faces lit by a light
/// at the eye). It gives the images of the checks and the walk-through; no textures, shadows or
/// depth buffer.
/// </summary>
public static class Render3D
{
    /// <param name="selected">Items whose owner it accepts are drawn in the highlight colour; null = none.</param>
    /// <param name="clip">Box {x0, y0, z0, x1, y1, z1} outside which nothing is drawn; null = all.</param>
    /// <param name="visible">Filter of the items to draw; null = all.</param>
    /// <param name="xray">Faces drawn half transparent.</param>
    /// <param name="edgeColor">Colour of face edges; null = from the background.</param>
    /// <param name="light">The background is light, so edges are dark.</param>
    public static void Draw(SKCanvas c, Camera3D cam, Model3D m, Func<object, bool> selected, VisualStyle3D style,
        double[] clip, Func<Model3D.Item, bool> visible, bool xray, SKColor? edgeColor, bool light)
    {
        if (m == null) return;
        cam.Update();
        var edge = edgeColor ?? (light ? new SKColor(40, 40, 40) : new SKColor(220, 224, 228));
        var back = light ? SKColors.White : new SKColor(0x1E, 0x23, 0x28);
        bool fill = style != VisualStyle3D.Wire;
        bool edges = style is VisualStyle3D.Wire or VisualStyle3D.Hidden or VisualStyle3D.ShadedEdges;
        var prims = new List<(double depth, SKPoint[] pts, SKColor col, bool face)>();
        bool In(float[] p, int i) => clip == null || p[i] >= clip[0] && p[i] <= clip[3] && p[i + 1] >= clip[1]
            && p[i + 1] <= clip[4] && p[i + 2] >= clip[2] && p[i + 2] <= clip[5];
        // Lines are pulled slightly toward the eye so an edge stays on top of its own faces.
        void Add(float[] p, int at, int n, SKColor col, bool face)
        {
            var pts = new SKPoint[n]; double d = 0;
            for (int k = 0; k < n; k++)
            {
                int i = at + 3 * k;
                if (!In(p, i)) return;
                var s = cam.Project(p[i], p[i + 1], p[i + 2]);
                if (s.depth <= 0) return;
                pts[k] = new SKPoint((float)s.sx, (float)s.sy); d += s.depth;
            }
            prims.Add((d / n * (face ? 1 : 0.995), pts, col, face));
        }
        foreach (var it in m.Items)
        {
            if (it.P == null || visible != null && !visible(it)) continue;
            var col = selected != null && it.Owner != null && selected(it.Owner) ? new SKColor(0xE3, 0xA4, 0x43) : it.C;
            if (!it.Face) { for (int i = 0; i + 5 < it.P.Length; i += 6) Add(it.P, i, 2, col, false); continue; }
            var ec = style == VisualStyle3D.Wire ? col : edge;
            if (edges && it.Edges != null)
                foreach (var e in it.Edges) for (int i = 0; i + 5 < e.Length; i += 3) Add(e, i, 2, ec, false);
            for (int i = 0; i + 8 < it.P.Length && (fill || it.Edges == null); i += 9)
            {
                var p = it.P;
                double ax = p[i + 3] - p[i], ay = p[i + 4] - p[i + 1], az = p[i + 5] - p[i + 2];
                double bx = p[i + 6] - p[i], by = p[i + 7] - p[i + 1], bz = p[i + 8] - p[i + 2];
                double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
                double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                double lit = nl < 1e-12 ? 1 : 0.35 + 0.65 * Math.Abs(nx * cam.Dx + ny * cam.Dy + nz * cam.Dz) / nl;
                byte a = (byte)(it.Glass || xray ? 110 : 255);
                var fc = style == VisualStyle3D.Hidden ? back
                    : new SKColor((byte)(col.Red * lit), (byte)(col.Green * lit), (byte)(col.Blue * lit), a);
                Add(p, i, 3, fc, true);
            }
        }
        using var pf = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        using var pl = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = 1 };
        foreach (var (_, pts, col, face) in prims.OrderByDescending(q => q.depth))
        {
            if (!face) { pl.Color = col; c.DrawLine(pts[0], pts[1], pl); continue; }
            using var path = new SKPath();
            path.AddPoly(pts, true);
            if (fill) { pf.Color = col; c.DrawPath(path, pf); }
            // Triangles of an item without edge lines are outlined instead.
            else { pl.Color = col; c.DrawPath(path, pl); }
        }
    }
}
