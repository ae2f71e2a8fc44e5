/*
 * Benchmarks the live 3D model of a drawing: it times opening the file and building the model,
 * then draws the model as wireframe for a number of frames while orbiting the camera. It reports
 * the average and slowest frame time and the segments drawn per frame.
 */
using System.Diagnostics;
using System.Globalization;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// --view3dbench &lt;bản vẽ&gt; [--frames N]: đo thời gian dựng mô hình 3D sống của bản vẽ rồi vẽ N khung
/// khung dây (quay quanh mô hình một vòng) lên ảnh 1600 × 900. Mã thoát 0 khi mô hình có khối.
/// </summary>
static class View3DBench
{
    public static int Run(string file, string[] rest)
    {
        int frames = 60;
        int k = Array.IndexOf(rest, "--frames");
        // A bad number makes TryParse set frames to 0, which the next line raises to 1.
        if (k >= 0 && k + 1 < rest.Length) int.TryParse(rest[k + 1], out frames);
        frames = Math.Max(1, frames);
        var CI = CultureInfo.InvariantCulture;
        var sw = Stopwatch.StartNew();
        var doc = DalmerixCad.Open(file);
        double tOpen = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        var live = KtLive3D.Build(doc);
        double tBuild = sw.Elapsed.TotalMilliseconds;
        var m = live.Model;
        var cam = new Camera3D { W = 1600, H = 900 };
        if (m.Items.Count > 0) cam.Fit(m.X0, m.Y0, m.Z0, m.X1, m.Y1, m.Z1);
        using var surf = SKSurface.Create(new SKImageInfo(1600, 900));
        using var pen = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        double sum = 0, max = 0;
        long segs = 0;
        for (int f = 0; f < frames; f++)
        {
            sw.Restart();
            // Each frame turns 2π/frames, so the whole run makes one full orbit; with 60 frames
            // that is 6° per frame.
            cam.Orbit(2 * Math.PI / frames, 0);
            cam.Update();
            var c = surf.Canvas;
            c.Clear(new SKColor(0x1E, 0x23, 0x28));
            foreach (var it in m.Items)
            {
                if (it.P == null) continue;
                pen.Color = it.C;
                // A face item holds triangles of 9 floats (three xyz points) and gives three edges
                // each. Any other item holds segments of 6 floats and gives one.
                int step = it.Face ? 9 : 6;
                for (int i = 0; i + step <= it.P.Length; i += step)
                    for (int e = 0; e < (it.Face ? 3 : 1); e++)
                    {
                        // For a face, (e + 1) % 3 closes the triangle: with e = 2 the edge joins
                        // point 2 back to point 0.
                        int a = i + 3 * e, b = it.Face ? i + 3 * ((e + 1) % 3) : i + 3;
                        var s0 = cam.Project(it.P[a], it.P[a + 1], it.P[a + 2]);
                        var s1 = cam.Project(it.P[b], it.P[b + 1], it.P[b + 2]);
                        // A segment is skipped if either end projects with depth at or below 0.
                        if (s0.depth <= 0 || s1.depth <= 0) continue;
                        c.DrawLine((float)s0.sx, (float)s0.sy, (float)s1.sx, (float)s1.sy, pen);
                        segs++;
                    }
            }
            c.Flush();
            double ms = sw.Elapsed.TotalMilliseconds;
            sum += ms; max = Math.Max(max, ms);
        }
        Console.WriteLine(Path.GetFileName(file) + ": mở " + tOpen.ToString("0", CI) + " ms, dựng 3D " + tBuild.ToString("0", CI) + " ms ("
            + live.Parts + " khối, " + m.Items.Count + " mục), " + frames + " khung: trung bình " + (sum / frames).ToString("0.0", CI)
            + " ms, lâu nhất " + max.ToString("0.0", CI) + " ms, " + segs / frames + " nét / khung");
        foreach (var w in live.Warn) Console.WriteLine("  " + w);
        // The exit code is 0 only when the build produced at least one part.
        return live.Parts > 0 ? 0 : 1;
    }
}
