using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Dalmerix.Studio;

// Mở một tệp bản vẽ: đọc và dựng cảnh ở nền (OpenJob), ảnh xem trước phủ khung vẽ trong lúc chờ,
// nạp thành thẻ mới; bản vẽ lớn có khung nhìn đã lưu thì phần ngoài khung dựng tiếp ở nền.
public sealed partial class MainWindow : Window
{
    private async Task<bool> OpenPathCore(string path, bool recent)
    {
        string name = Path.GetFileName(path);
        var job = new OpenJob
        {
            FilePath = path, Name = name, Watch = Stopwatch.StartNew(),
            Aspect = View.View.H > 0 ? View.View.W / View.View.H : 1.6,
        };
        OpenBusy++;
        try
        {
            ShowOpenPreview(path, name);
            using (OpenGcScope.Enter()) await Task.Run(job.Run);
            if (job.Error != null)
            {
                HideOpenPreview();
                AddHistory(Lang.T("Không mở được ") + name + ": " + job.Error);
                return false;
            }
            OpenReadMs = job.ReadMs;
            OpenSceneMs = job.FromMs - job.ReadMs;
            HideStartPage();
            Load(job.Doc, name, path, job.Cad);
            View.EnsureFit();
            openCx = View.View.Cx; openCy = View.View.Cy; openK = View.View.K;
            _ = SaveOpenSnapLater(path, job.Cad.Scene);
            if (recent) AddRecent(path);
            OpenTotalMs = job.Watch.Elapsed.TotalMilliseconds;
            HideOpenPreviewWhenDrawn();
            if (job.Pending != null) await FinishRestUi(job.Cad, job.Doc, path, job.Pending, job.Watch);
            else OpenFullMs = OpenTotalMs;
            return true;
        }
        finally { OpenBusy--; }
    }

    /// <summary>Ghi khung nhìn mô hình hiện tại vào *Active của bản vẽ (mở lại đúng chỗ này).</summary>
    void WriteActiveView()
    {
        var v = View.View;
        if (Doc == null || CurLayout != null || View.Paper != null || !(v.K > 0) || !(v.W > 0) || !(v.H > 0)) return;
        var vp = Doc.VPorts.FirstOrDefault(q => string.Equals(q.Name, "*Active", StringComparison.OrdinalIgnoreCase));
        if (vp == null) return;
        vp.Target = new CSMath.XYZ(0, 0, 0);
        vp.Direction = new CSMath.XYZ(0, 0, 1);
        vp.TwistAngle = 0;
        vp.Center = new CSMath.XY(v.Cx, v.Cy);
        vp.ViewHeight = v.H / v.K;
        vp.AspectRatio = v.W / v.H;
    }

    /// <summary>Ảnh khung vẽ hiện tại làm ảnh xem trước lúc mở tệp path (kèm cỡ và giờ sửa của tệp).</summary>
    async Task WriteSnap(string path)
    {
        using var bmp = View.Snapshot(false);
        if (bmp == null) return;
        string b = SnapBase(path);
        var fi = new FileInfo(path);
        var meta = fi.Length.ToString(CultureInfo.InvariantCulture) + " " + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        using var img = SkiaSharp.SKImage.FromBitmap(bmp);
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        var bytes = data.ToArray();
        await Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(b)!);
            File.WriteAllBytes(b + ".png", bytes);
            File.WriteAllText(b + ".txt", meta);
        });
    }

    /// <summary>Sau khi lưu: khung đang xem là khung mở lần sau, nên chụp lại ảnh xem trước.</summary>
    async void SnapAfterSave(string path)
    {
        try { if (View.Paper == null && PreviewAllowed(path)) await WriteSnap(path); }
        catch { }
    }

    /// <summary>Vẽ ngay các hình liên kết còn hoãn (trước khi lưu, in, mở layout…).</summary>
    void FlushLinks(string msg)
    {
        if (Ed == null || KtLinkAuto.PendingCount(Ed) == 0) return;
        string? old = statusInfo.Text;
        statusInfo.Text = Lang.T(msg);
        try { KtLinkAuto.Flush(Ed, false, int.MaxValue, true); }
        finally { statusInfo.Text = old; }
    }

    /// <summary>DXFOUT: lưu bản vẽ dạng DXF (path = null thì hỏi tên tệp).</summary>
    bool DxfOut(string? path)
    {
        if (Doc == null) return false;
        path ??= AvaUi.PickSave(Path.GetFileNameWithoutExtension(DocName) + ".dxf", "Lưu bản vẽ dạng DXF");
        return path != null && SaveTo(Path.ChangeExtension(path, ".dxf"));
    }
}
