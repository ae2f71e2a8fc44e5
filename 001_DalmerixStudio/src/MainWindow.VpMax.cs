using System.Linq;
using Avalonia.Controls;

namespace Dalmerix.Studio;

// VPMAX / VPMIN: phóng một khung nhìn của Layout ra kín khung vẽ để sửa trong mô hình, rồi trả lại
// khung giấy như trước.
public sealed partial class MainWindow : Window
{
    double[]? vpMaxPaper;   // camera giấy trước VPMAX: Cx, Cy, K

    void VpMaximize()
    {
        var p = View.Paper;
        if (p == null || CurLayout == null) return;
        var vp = p.Active ?? Viewports(CurLayout).Where(v => !LayoutOps.Off(v)).OrderByDescending(v => v.Width * v.Height).FirstOrDefault();
        if (vp == null || (!p.Mspace && !EnterMspace(vp, true, true))) return;
        vpMaxPaper ??= new[] { p.Pv.Cx, p.Pv.Cy, p.Pv.K };
        p.Pv.Fit(vp.Center.X - vp.Width / 2, vp.Center.Y - vp.Height / 2, vp.Center.X + vp.Width / 2, vp.Center.Y + vp.Height / 2);
        ModelViewFromVp();
        View.InvalidateScene();
        AddHistory(Lang.T("VPMAX — khung nhìn phóng kín màn hình; VPMIN để trả lại"));
    }

    void VpMinimize()
    {
        var p = View.Paper;
        if (p == null || vpMaxPaper == null) return;
        p.Pv.Cx = vpMaxPaper[0]; p.Pv.Cy = vpMaxPaper[1]; p.Pv.K = vpMaxPaper[2];
        vpMaxPaper = null;
        if (p.Mspace) EnterPspace(true, true);
        View.InvalidateScene();
        AddHistory(Lang.T("VPMIN — trả khung giấy"));
    }
}
