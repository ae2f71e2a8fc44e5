using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Vẽ mô hình 3D lên canvas Skia theo camera (ảnh tĩnh, đi xuyên): các tam giác mặt tô theo
/// thứ tự xa → gần, sáng tối theo góc với nguồn sáng; nét cạnh theo kiểu hiển thị.</summary>
public static class Render3D
{
    /// <summary>sel: đối tượng được chọn (tô nổi); hidden: các nhóm (Item.Cat) không vẽ; box: chỉ vẽ phần trong hộp
    /// [x0, y0, z0, x1, y1, z1]; xray: mặt trong suốt; bg: màu nền (null = giữ nền canvas);
    /// sun: sáng theo hướng mặt trời cố định (false = theo hướng nhìn).</summary>
    public static void Draw(SKCanvas c, Camera3D cam, Model3D m, Func<object, bool> sel, VisualStyle3D style,
        ICollection<string> hidden, double[] box, bool xray, SKColor? bg, bool sun)
    {
        if (bg.HasValue) c.Clear(bg.Value);
        if (m == null) return;
        cam.Update();
        double lx = sun ? -0.4 : cam.Dx, ly = sun ? -0.6 : cam.Dy, lz = sun ? 0.7 : cam.Dz;
        double ll = Math.Sqrt(lx * lx + ly * ly + lz * lz); lx /= ll; ly /= ll; lz /= ll;
        bool faces = style != VisualStyle3D.Wire, edges = style != VisualStyle3D.Shaded && style != VisualStyle3D.Realistic && style != VisualStyle3D.RayTrace;
        bool In(float[] p, int i) => box == null || (p[i] >= box[0] && p[i] <= box[3] && p[i + 1] >= box[1] && p[i + 1] <= box[4] && p[i + 2] >= box[2] && p[i + 2] <= box[5]);
        var tris = new List<(double D, SKPoint A, SKPoint B, SKPoint C, SKColor Col)>();
        var lines = new List<(double D, SKPoint A, SKPoint B, SKColor Col)>();
        foreach (var it in m.Items)
        {
            if (it.P == null || (hidden != null && it.Cat != null && hidden.Contains(it.Cat))) continue;
            bool hot = sel != null && it.Owner != null && sel(it.Owner);
            var col = hot ? new SKColor(0xE3, 0xA4, 0x43) : it.C;
            if (it.Face && faces)
                for (int i = 0; i + 8 < it.P.Length; i += 9)
                {
                    if (!In(it.P, i) || !In(it.P, i + 3) || !In(it.P, i + 6)) continue;
                    var a = cam.Project(it.P[i], it.P[i + 1], it.P[i + 2]);
                    var b = cam.Project(it.P[i + 3], it.P[i + 4], it.P[i + 5]);
                    var d = cam.Project(it.P[i + 6], it.P[i + 7], it.P[i + 8]);
                    if (a.depth <= cam.Near || b.depth <= cam.Near || d.depth <= cam.Near) continue;
                    double ux = it.P[i + 3] - it.P[i], uy = it.P[i + 4] - it.P[i + 1], uz = it.P[i + 5] - it.P[i + 2];
                    double vx = it.P[i + 6] - it.P[i], vy = it.P[i + 7] - it.P[i + 1], vz = it.P[i + 8] - it.P[i + 2];
                    double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx, nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Both sides of a face are lit alike: the light term takes the absolute cosine.
                    double k = style == VisualStyle3D.Hidden ? 1 : 0.45 + 0.55 * (nl < 1e-12 ? 1 : Math.Abs(nx * lx + ny * ly + nz * lz) / nl);
                    var fc = style == VisualStyle3D.Hidden ? SKColors.White : new SKColor((byte)(col.Red * k), (byte)(col.Green * k), (byte)(col.Blue * k));
                    if (xray || it.Glass) fc = fc.WithAlpha(90);
                    tris.Add(((a.depth + b.depth + d.depth) / 3, P(a), P(b), P(d), fc));
                }
            if (!it.Face || edges)
            {
                var ec = it.Face ? (hot ? col : SKColors.DimGray) : col;
                IEnumerable<float[]> polys = it.Edges ?? (it.Face ? Enumerable.Empty<float[]>() : new[] { it.P });
                foreach (var e in polys)
                    for (int i = 0; i + 5 < e.Length; i += 3)
                    {
                        if (!In(e, i) || !In(e, i + 3)) continue;
                        var a = cam.Project(e[i], e[i + 1], e[i + 2]); var b = cam.Project(e[i + 3], e[i + 4], e[i + 5]);
                        if (a.depth <= cam.Near || b.depth <= cam.Near) continue;
                        // Lines are drawn slightly in front of the faces they border.
                        lines.Add(((a.depth + b.depth) / 2 - 1, P(a), P(b), ec));
                    }
            }
        }
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
        using var pen = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = 1 };
        using var path = new SKPath();
        var all = tris.Select(t => (t.D, Tri: true, I: 0)).ToList();
        for (int i = 0; i < tris.Count; i++) all[i] = (tris[i].D, true, i);
        all.AddRange(lines.Select((l, i) => (l.D, false, i)));
        foreach (var (_, tri, i) in all.OrderByDescending(t => t.D))
            if (tri)
            {
                var t = tris[i];
                path.Reset(); path.MoveTo(t.A); path.LineTo(t.B); path.LineTo(t.C); path.Close();
                fill.Color = t.Col; c.DrawPath(path, fill);
                // A hairline of the same colour closes the seams between neighbouring triangles.
                if (t.Col.Alpha == 255) { pen.Color = t.Col; c.DrawPath(path, pen); }
            }
            else { var l = lines[i]; pen.Color = l.Col; c.DrawLine(l.A, l.B, pen); }
    }

    static SKPoint P((double sx, double sy, double depth) q) => new((float)q.sx, (float)q.sy);
}
