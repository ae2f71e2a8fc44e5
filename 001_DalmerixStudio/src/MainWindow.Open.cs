using System;
using System.Diagnostics;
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
            if (recent) AddRecent(path);
            OpenTotalMs = job.Watch.Elapsed.TotalMilliseconds;
            HideOpenPreviewWhenDrawn();
            if (job.Pending != null) await FinishRestUi(job.Cad, job.Doc, path, job.Pending, job.Watch);
            else OpenFullMs = OpenTotalMs;
            return true;
        }
        finally { OpenBusy--; }
    }
}
