using System;
using System.Collections.Generic;
using Avalonia.Controls;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Cốt thép trong khung 3D sống và nắm 3D của cấu kiện kết cấu.
public sealed partial class MainWindow : Window
{
    /// <summary>THEP3D: bật / tắt cốt thép trong khung 3D sống, nhớ cho lần mở sau; bật khi khung đang ẩn thì mở khung.</summary>
    void Rebar3DToggle()
    {
        KtLive3D.Rebar = !KtLive3D.Rebar;
        if (!Quiet3D) try { TorvoLia.UiMem.Set("live3d_thep", KtLive3D.Rebar ? "1" : "0"); } catch { }
        if (Live3DOn) { liveDirty = true; LiveNow(); Pane3D.Invalidate(); }
        else if (KtLive3D.Rebar) ShowLive3D(true);
        SyncLive3DMenu();
        AddHistory(Lang.T(KtLive3D.Rebar ? "Cốt thép 3D: bật" : "Cốt thép 3D: tắt"));
    }

    /// <summary>Nắm 3D của cấu kiện kết cấu trên mặt trên hộp b: mỗi điểm đặc trưng (đầu đoạn, gối dầm,
    /// góc ô sàn) kéo theo trục cấu kiện, góc ô sàn theo đường chéo từ tâm — như kéo nắm trên mặt bằng.</summary>
    void KcGrips(Insert ins, double[] b, List<Grip3D> gs)
    {
        var ed = Ed;
        KcMembers.Inst? k = null;
        try { k = KcMembers.Of(KcMembers.ProjectOf(Doc), ins); } catch { }
        if (k == null || k.S == KcMembers.Shape.Ref) return;
        var pts = KcMembers.GripPts(k);
        double cx = (b[0] + b[3]) / 2, cy = (b[1] + b[4]) / 2, topz = b[5] + 60;
        for (int i = 0; i < pts.Count; i++)
        {
            int gi = i; double px = pts[i].X, py = pts[i].Y, ax = k.Ux, ay = k.Uy;
            if (k.S == KcMembers.Shape.Panel)
            {
                double dx = px - cx, dy = py - cy, l = Math.Sqrt(dx * dx + dy * dy);
                if (l < 1e-9) continue;
                ax = dx / l; ay = dy / l;
            }
            gs.Add(new Grip3D { X = px, Y = py, Z = topz, Ax = ax, Ay = ay, Name = "điểm " + (i + 1) + " " + k.It.Name, Value = 0,
                Step = 10, Min = -1e7, Max = 1e7, Owner = ins, Apply = v => KcMembers.ApplyGrip(ed, ins, gi, px + v * ax, py + v * ay) });
        }
    }
}
