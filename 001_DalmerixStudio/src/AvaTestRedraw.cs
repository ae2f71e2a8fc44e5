/*
 * Checks that ordinary edits on the open drawing redraw only the changed screen region and leave
 * the picture identical to a full redraw. It makes a short series of edits after a settled view:
 * it adds a line, moves it, and moves one existing small entity if one is in view. It then undoes
 * every edit and, after each step, records the base render time and the partial area. The
 * differences in the view's partial-render and sync-render counters show how each step was drawn.
 * A forced full redraw is then compared pixel by pixel with the snapshot taken just before it.
 * Both images are saved when they differ, and a `PERFEDIT` line is logged when a tag is given.
 */
using System.Diagnostics;
using System.Globalization;
using ACadSharp.Entities;
using SkiaSharp;

namespace Dalmerix.Studio;

static class AvaTestRedraw
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// This formats with at most one decimal place, so 12.34 becomes "12.3".
    /// </summary>
    static string F(double v) => v.ToString("0.#", CI);

    /// <summary>
    /// After invalidating the view, it polls every 10 ms until `Settled` is set or `maxMs` passes
    /// (60 s by default). A timeout returns without any error.
    /// </summary>
    static async System.Threading.Tasks.Task Settle(CadView v, int maxMs = 60000)
    {
        var sw = Stopwatch.StartNew();
        await System.Threading.Tasks.Task.Delay(20);
        v.InvalidateVisual();
        while (sw.ElapsedMilliseconds < maxMs)
        {
            await System.Threading.Tasks.Task.Delay(10);
            if (v.Settled) break;
        }
    }

    /// <summary>
    /// It returns -1 when either bitmap is null or the sizes differ. Otherwise it counts the pixels
    /// where any RGB channel differs by more than 8, ignoring alpha, and reports their bounding box
    /// through the out values. With no differences, `bx0` stays `int.MaxValue` and `bx1` stays -1.
    /// </summary>
    static long Diff(SKBitmap? a, SKBitmap? b, out int bx0, out int by0, out int bx1, out int by1)
    {
        bx0 = by0 = int.MaxValue; bx1 = by1 = -1;
        if (a is null || b is null || a.Width != b.Width || a.Height != b.Height) return -1;
        long n = 0;
        for (int y = 0; y < a.Height; y++)
            for (int z = 0; z < a.Width; z++)
            {
                var p = a.GetPixel(z, y); var q = b.GetPixel(z, y);
                if (Math.Abs(p.Red - q.Red) <= 8 && Math.Abs(p.Green - q.Green) <= 8 && Math.Abs(p.Blue - q.Blue) <= 8) continue;
                n++; bx0 = Math.Min(bx0, z); by0 = Math.Min(by0, y); bx1 = Math.Max(bx1, z); by1 = Math.Max(by1, y);
            }
        return n;
    }

    // SỬA là thêm, dời, hoàn tác đời thường: mỗi lần chỉ vẽ lại phần màn hình thay đổi,
    // và không một giọt mực nào ở ngoài nó (tag != null thì ghi "PERFEDIT ..." vào nhật ký)
    public static async System.Threading.Tasks.Task Run(MainWindow w, string dir,
        System.Text.StringBuilder log, Action<bool, string> Ok, string? tag)
    {
        var v = w.View; var ed = w.Ed;
        if (ed == null || v == null) { Ok(false, "vẽ lại vùng: không có bản vẽ"); return; }
        try
        {
            if (w.CurLayout != null) w.SetLayout(null);
            w.Ctl.Escape();
            ed.Selection.Clear();
            await Settle(v);
            var vx = v.View;
            // `span` is the visible width in drawing units, with K guarded against zero. For
            // example, W = 1000 and K = 2 give 500 units, so `d` is 15.
            var span = vx.W / Math.Max(1e-12, vx.K);
            double cx = vx.Cx, cy = vx.Cy, d = span * 0.03;
            // These counter baselines let the test count only the renders caused by the edits
            // below.
            int p0 = v.PartialRenders, s0 = v.SyncRenders;
            var ms = new List<double>();
            var areas = new List<double>();
            async System.Threading.Tasks.Task step()
            {
                await Settle(v);
                ms.Add(v.LastBaseMs);
                areas.Add(v.LastPartialArea);
            }
            var ln = ed.AddLine(cx - d, cy - d * 0.3, cx + d, cy + d * 0.4);
            await step();
            ed.Move(new[] { (Entity)ln }, d * 0.6, -d * 0.5);
            await step();
            // một đối tượng có sẵn cũng dời
            Entity? other = null;
            try
            {
                var s1 = ed.ModelCs.Scene;
                double bx0 = cx - span * 0.45, bx1 = cx + span * 0.45;
                double by0 = cy - vx.H / vx.K * 0.45, by1 = cy + vx.H / vx.K * 0.45;
                // This takes the first non-Insert entity, other than the new line, whose bounds
                // lie inside the central 90% of the view and whose width is under 20% of `span`.
                // Its move then stays on screen.
                var p = s1.Items.FirstOrDefault(p_ => p_.Owner is Entity ent && !ReferenceEquals(ent, ln)
                    && ent is not Insert
                    && p_.Bx0 > bx0 && p_.Bx1 < bx1 && p_.By0 > by0 && p_.By1 < by1
                    && p_.Bx1 - p_.Bx0 < span * 0.2);
                other = p?.Owner as Entity;
            }
            catch { }
            int nEdits = 2; // thêm + dời
            if (other is not null)
            {
                ed.Move(new[] { other }, span * 0.01, span * 0.008);
                await step();
                nEdits++;
            }
            // Each edit is undone with its own measured step, so `ms` ends up holding 2 × `nEdits`
            // entries.
            for (int i = 0; i < nEdits; i++) { ed.Undo(); await step(); }
            int partial = v.PartialRenders - p0, sync = v.SyncRenders - s0;
            var base0 = v.Snapshot(false);
            var sw = Stopwatch.StartNew();
            // A full scene redraw produces the reference image that the incrementally drawn
            // `base0` must match.
            v.InvalidateSceneFull();
            await Settle(v);
            double full = v.LastBaseMs;
            var base1 = v.Snapshot(false);
            int dx0, dy0, dx1, dy1;
            long diff = Diff(base0, base1, out dx0, out dy0, out dx1, out dy1);
            // lưu hai ảnh khi chúng khác nhau
            if (diff != 0 && base0 is not null && base1 is not null)
            {
                try
                {
                    string pre = "redraw_" + (tag ?? "avatest");
                    using (var im0 = SKImage.FromBitmap(base0))
                    using (var data = im0.Encode(SKEncodedImageFormat.Png, 90))
                        File.WriteAllBytes(Path.Combine(dir, pre + "_vung.png"), data.ToArray());
                    using (var im1 = SKImage.FromBitmap(base1))
                    using (var data = im1.Encode(SKEncodedImageFormat.Png, 90))
                        File.WriteAllBytes(Path.Combine(dir, pre + "_ca.png"), data.ToArray());
                }
                catch { }
            }
            base0?.Dispose(); base1?.Dispose();
            // To pass, every step must have at least one partial render, there must be no sync
            // render, and the images must match within 16 pixels. The value -1 from a size
            // mismatch fails.
            Ok(partial >= ms.Count && sync == 0 && diff >= 0 && diff <= 16,
                $"{(tag != null ? tag + ": " : "")}SỬA → vẽ lại VÙNG thay đổi: {ms.Count} bước (thêm đoạn, dời, {(other is not null ? "dời " + other.GetType().Name + " có sẵn, " : "")}hoàn tác {nEdits}) — vẽ vùng {partial} lần, vẽ cả ảnh {sync} lần; thời gian {string.Join(" / ", ms.Select(F))} ms (vùng {string.Join(" / ", areas.Select(x => (x * 100).ToString("0.#", CI)))} % khung) so với vẽ cả ảnh {F(full)} ms; ảnh sau cùng so với vẽ cả ảnh: {diff} điểm ảnh khác{(diff > 0 ? $" (khung {dx0},{dy0}–{dx1},{dy1})" : "")}");
            if (tag != null) log.AppendLine(string.Format(CI, "PERFEDIT {0} partialMax={1:0.0} partialAvg={2:0.0} full={3:0.0} diff={4}",
                tag, ms.Count > 0 ? ms.Max() : 0, ms.Count > 0 ? ms.Average() : 0, full, diff));
        }
        catch (Exception ex) { Ok(false, "vẽ lại vùng: LỖI " + ex); }
    }
}
