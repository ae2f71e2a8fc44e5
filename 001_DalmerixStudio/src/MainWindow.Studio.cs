using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorvoLia;
using Path = System.IO.Path;

namespace Dalmerix.Studio;

// Trình diễn (Studio): bảng điều khiển, chạy kịch bản, camera, hoạt cảnh, ghi video, chụp ảnh.
public sealed partial class MainWindow : Window
{
    // ───── bảng Studio ─────

    /// <summary>Bảng Studio: trạng thái, camera, chạy / dừng kịch bản, ghi video, chụp.</summary>
    private void StudioShow()
    {
        if (studioPanel != null) { studioPanel.Activate(); return; }
        studioStatus = new TextBlock { Text = studioNote, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 380 };
        studioCamInfo = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12 };
        Button run = DlgUi.Btn("Chạy kịch bản…"), stop = DlgUi.Btn("Dừng"), rec = DlgUi.Btn("Ghi / dừng ghi"), shot = DlgUi.Btn("Chụp");
        run.Click += (_, _) => { if (!studioScriptBusy && AvaUi.PickOpen("Kịch bản Studio") is { } f) StudioRunScript(f); };
        stop.Click += (_, _) => studioStop = true;
        rec.Click += (_, _) => { if (studioRec != null) StudioRecStop(); else StudioRecStart(null, false, false); };
        shot.Click += (_, _) => { var p = Path.Combine(studioOutDir, "shot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", StudioCi) + ".png"); StudioSay(StudioShot(p) ? "Đã chụp " + p : "chưa có gì để chụp"); };
        var buttons = new WrapPanel();
        foreach (var b in new[] { run, stop, rec, shot }) { b.Margin = new Thickness(0, 0, 6, 6); buttons.Children.Add(b); }
        var body = new StackPanel { Margin = DlgUi.Pad, Spacing = 6 };
        body.Children.Add(buttons); body.Children.Add(studioCamInfo); body.Children.Add(studioStatus);
        studioPanel = new Window { Title = "Studio", Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, Topmost = true, Content = body };
        studioPanel.Closed += (_, _) => { studioPanel = null; studioStatusTimer?.Stop(); };
        studioStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        studioStatusTimer.Tick += (_, _) =>
        {
            if (studioCamInfo != null) studioCamInfo.Text = Lang.T("Khung nhìn: ") + StudioCamText(StudioCamNow())
                + (studioRec != null ? " · " + Lang.T("đang ghi ") + studioRec.Frames + " " + Lang.T("khung") : "");
        };
        studioStatusTimer.Start();
        studioPanel.Show(this);
    }

    /// <summary>Chạy tệp kịch bản: mỗi dòng "bước đối số"; dòng trống và dòng bắt đầu bằng # bỏ qua. Bước lỗi dừng kịch bản.</summary>
    private async void StudioRunScript(string path)
    {
        if (studioScriptBusy) return;
        studioScriptBusy = true; studioStop = false;
        try
        {
            string full = Path.GetFullPath(path), dir = Path.GetDirectoryName(full);
            string[] lines = File.ReadAllLines(full, Encoding.UTF8);
            StudioSay("Kịch bản: " + full);
            for (int i = 0; i < lines.Length && !studioStop; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int sp = line.IndexOfAny(new[] { ' ', '\t' });
                string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                string err = await StudioStep(verb, arg, dir);
                if (err != null) { StudioSay("LỖI dòng " + (i + 1) + " (" + line + "): " + err); return; }
            }
            StudioSay(studioStop ? "Kịch bản: đã dừng" : "Kịch bản: xong");
        }
        catch (Exception ex) { StudioSay("LỖI kịch bản: " + ex.Message); }
        finally { studioScriptBusy = false; }
    }

    // ───── đọc đối số ─────

    private static string[] StudioWords(string arg) => (arg ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    private static bool StudioNum(string s, out double v) => double.TryParse(s, NumberStyles.Float, StudioCi, out v) && double.IsFinite(v);

    /// <summary>Chữ hiện trên điều khiển: nội dung chữ, hoặc các khối chữ bên trong.</summary>
    private static string StudioText(Control q) => q is ContentControl { Content: string s } ? s
        : string.Join(" ", q.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Hộp thoại đang mở trên cùng của cửa sổ (không kể bảng Studio).</summary>
    private Window StudioTopDialog() => OwnedWindows.LastOrDefault(w => w != studioPanel && w.IsVisible);

    // ───── thời gian kịch bản ─────

    /// <summary>Chậm đầu, nhanh giữa, chậm cuối: 0 → 0, 1 → 1.</summary>
    private static double StudioEase(double q) { q = Math.Clamp(q, 0, 1); return q * q * (3 - 2 * q); }

    /// <summary>
    /// Chạy step(t) với t từ 0 tới 1 trong seconds giây thời gian kịch bản, mỗi khung một lần. Đang ghi
    /// theo khung thì mỗi khung vào video (không chờ thật); không thì chờ theo đồng hồ.
    /// </summary>
    private async Task StudioAnimate(double seconds, Action<double> step)
    {
        int n = Math.Max(1, (int)Math.Round(seconds * studioFps));
        bool stepped = studioRec != null && studioRec.Stepped;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 1; i <= n && !studioStop; i++)
        {
            step?.Invoke(seconds > 0 ? (double)i / n : 1);
            await StudioSettle();
            if (stepped) StudioFrame();
            else
            {
                int wait = (int)(seconds * 1000 * i / n - clock.ElapsedMilliseconds);
                if (wait > 0) await Task.Delay(wait);
            }
        }
    }

    // ───── camera 2D: tâm x, y và chiều cao khung nhìn theo đơn vị bản vẽ ─────

    private double[] StudioCamNow() { var v = View.View; return new[] { v.Cx, v.Cy, Math.Max(1, v.H) / v.K }; }

    private void StudioCamSet(double x, double y, double h)
    {
        var v = View.View;
        v.Cx = x; v.Cy = y; v.K = Math.Max(1, v.H) / h;
        View.InvalidateScene();
    }

    /// <summary>Camera nhìn trọn bản vẽ (như ZOOM E), không đổi khung đang xem.</summary>
    private double[] StudioCamExtents()
    {
        var now = StudioCamNow();
        View.ZoomExtents();
        var e = StudioCamNow();
        StudioCamSet(now[0], now[1], now[2]);
        return e;
    }

    private static string StudioCamText(double[] c) => string.Join(" ", c.Select(q => q.ToString("0.#", StudioCi)));

    /// <summary>Lướt camera tới đích trong seconds giây: tâm đi thẳng, chiều cao đổi theo tỉ lệ (phóng đều mắt).</summary>
    private async Task StudioGlide(double seconds, double[] to)
    {
        var from = StudioCamNow();
        await StudioAnimate(seconds, t =>
        {
            double e = StudioEase(t);
            StudioCamSet(from[0] + (to[0] - from[0]) * e, from[1] + (to[1] - from[1]) * e, from[2] * Math.Pow(to[2] / from[2], e));
        });
    }

    /// <summary>Đi qua các điểm camera đã thêm (cam add), mỗi đoạn seg giây.</summary>
    private async Task StudioPlayPath(double seg)
    {
        var keys = studioKeys.ToList();
        StudioCamSet(keys[0][0], keys[0][1], keys[0][2]);
        for (int i = 1; i < keys.Count && !studioStop; i++) await StudioGlide(seg, keys[i]);
    }

    // ───── chuột, phím ─────

    /// <summary>Dời con trỏ kịch bản tới điểm (x, y) của khung vẽ trong seconds giây.</summary>
    private async Task StudioMouseTo(double x, double y, double seconds)
    {
        double x0 = double.IsNaN(studioMx) ? x : studioMx, y0 = double.IsNaN(studioMx) ? y : studioMy;
        await StudioAnimate(seconds, t =>
        {
            double e = StudioEase(t);
            studioMx = x0 + (x - x0) * e; studioMy = y0 + (y - y0) * e;
            Ctl.OnMove(studioMx, studioMy);
            View.InvalidateVisual();
        });
    }

    /// <summary>Gõ từng ký tự vào dòng lệnh theo nhịp studioPace; enter thì gửi dòng lệnh.</summary>
    private async Task StudioType(string text, bool enter)
    {
        CmdBox.Focus();
        foreach (char ch in text ?? "")
        {
            if (studioStop) return;
            CmdBox.Text += ch;
            CmdBox.CaretIndex = CmdBox.Text.Length;
            await StudioAnimate(studioPace, null);
        }
        if (!enter) return;
        StudioKey(Avalonia.Input.Key.Enter);
        await StudioAnimate(0.12, null);
    }

    // ───── chụp, ghi ─────

    /// <summary>Vùng quay vẽ thành ảnh theo pixel màn hình; null khi chưa có kích thước.</summary>
    private RenderTargetBitmap StudioRender(out int w, out int h)
    {
        var t = StudioTarget;
        double s = RenderScaling;
        w = t == null ? 0 : (int)Math.Round(t.Bounds.Width * s); h = t == null ? 0 : (int)Math.Round(t.Bounds.Height * s);
        if (w < 2 || h < 2) return null;
        var b = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96 * s, 96 * s));
        b.Render(t);
        return b;
    }

    private bool StudioShot(string path)
    {
        using var b = StudioRender(out _, out _);
        if (b == null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        b.Save(path);
        return true;
    }

    /// <summary>Bắt đầu ghi MP4 (ffmpeg): screen = quay màn hình vùng quay; không thì đẩy từng khung vẽ ra; stepped = khung chỉ ghi khi kịch bản chạy thời gian.</summary>
    private bool StudioRecStart(string name, bool screen, bool stepped)
    {
        if (studioRec != null) StudioRecStop();
        name = string.IsNullOrEmpty(name) ? "studio_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", StudioCi) + ".mp4" : name;
        string path = Path.IsPathRooted(name) ? name : Path.Combine(studioOutDir, name);
        if (!path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) path += ".mp4";
        var t = StudioTarget;
        double s = RenderScaling;
        int w = t == null ? 0 : (int)Math.Round(t.Bounds.Width * s), h = t == null ? 0 : (int)Math.Round(t.Bounds.Height * s);
        if (w < 2 || h < 2) { StudioSay("chưa có vùng quay"); return false; }
        string err;
        if (screen)
        {
            var p = t.PointToScreen(new Point(0, 0));
            studioRec = StudioRec.StartScreen(path, p.X, p.Y, w, h, studioFps, out err);
        }
        else studioRec = StudioRec.StartPipe(path, w, h, studioFps, "bgra", out err);
        if (studioRec == null) { StudioSay(err); return false; }
        studioRec.Stepped = stepped;
        studioBuf = new byte[w * h * 4];
        studioCopyBad = false;
        if (!screen && !stepped)
        {
            // Ghi theo đồng hồ: một khung mỗi 1/fps giây.
            studioRecTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / studioFps) };
            studioRecTimer.Tick += (_, _) => StudioFrame();
            studioRecTimer.Start();
        }
        StudioSay("Đang ghi → " + path);
        return true;
    }

    /// <summary>Một khung vùng quay vào video; vùng quay đổi cỡ thì bỏ khung và báo một lần.</summary>
    private void StudioFrame()
    {
        var r = studioRec;
        if (r == null || r.Screen) return;
        using var b = StudioRender(out int w, out int h);
        if (b == null || w != r.W || h != r.H)
        {
            if (!studioCopyBad) StudioSay("Vùng quay đổi cỡ khi đang ghi — bỏ khung (" + w + " × " + h + ", video " + r.W + " × " + r.H + ")");
            studioCopyBad = true;
            return;
        }
        StudioPixels(b, w, h, studioBuf);
        if (!r.Write(studioBuf, 1)) { StudioSay("Lỗi ghi: " + r.Err); StudioRecStop(); }
    }

    private void StudioRecStop()
    {
        studioRecTimer?.Stop(); studioRecTimer = null;
        var r = studioRec;
        if (r == null) return;
        studioRec = null;
        string err = r.Stop();
        StudioSay(err != null ? "Ghi lỗi: " + err : "Đã ghi " + r.Frames + " khung → " + r.Path);
    }

    // ───── MBTD ─────

    /// <summary>Nạp tệp bố trí .mbtd vào khung kéo thả; trả lỗi hoặc null.</summary>
    private string StudioMbtdLoad(string file)
    {
        try
        {
            PlanState.Load();
            PgFree f = PlanStore.Load(File.ReadAllText(file, Encoding.UTF8), PlanState.Opt, out _, out _);
            PlanState.Opt = f.O.Clone(); PlanState.Edit = f; PlanState.EditPlan = PlanGen.FreeBuild(f); PlanState.Editing = true;
            PlanState.EditSig = PlanState.Sig(PlanState.Opt); PlanState.EditOpt0 = PlanState.Opt.Clone();
            PlanState.OptGen++; PlanState.Fire();
            return TestMbtdEditOpen(2) ? null : "không mở được khung kéo thả";
        }
        catch (Exception ex) { return "không nạp được " + file + ": " + ex.Message; }
    }
}
