using System.Text;
using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CSMath;

namespace Dalmerix.Studio;

// Cửa sổ: bảng Dự án, khung 3D sống, trợ giúp lệnh, hoãn vẽ lại hình liên kết.
public sealed partial class MainWindow : Window
{
    /// <summary>Hỏi thông số trước các lệnh tường, cột (WALL, NTUONG, COT).</summary>
    internal static bool ParamDialogs = true;

    internal ProjectBrowserPanel Browser => browser;
    internal KtLive3D? Live => live;

    // ───── hoãn vẽ lại hình liên kết nằm ngoài màn hình ─────

    void InitLinkDefer()
    {
        // Khung nhìn Mô hình của bản vẽ đang xem chạm hộp b.
        linkVis = (ed, b) =>
        {
            var w = View.View;
            return ed == Ed && View.Paper == null && b[0] <= w.Wx(w.W) && w.Wx(0) <= b[2] && b[1] <= w.Wy(0) && w.Wy(w.H) <= b[3];
        };
        View.AddHandler(PointerPressedEvent, (_, _) => linkPress = true, RoutingStrategies.Tunnel, true);
        View.AddHandler(PointerReleasedEvent, (_, _) => linkPress = false, RoutingStrategies.Tunnel, true);
        linkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        linkTimer.Tick += (_, _) => LinkIdle();
        EnableLinkDefer(true);
    }

    /// <summary>Bật: sửa đối tượng thì hình liên kết ngoài màn hình chỉ được hẹn, vẽ lại lúc rảnh. Tắt: vẽ lại ngay.</summary>
    internal void EnableLinkDefer(bool on)
    {
        KtLinkAuto.Defer = on ? LinkOffScreen : null;
        if (on) linkTimer.Start();
        else { linkTimer.Stop(); FlushLinks("Đang vẽ lại hình liên kết…"); }
    }

    /// <summary>Hình liên kết của bản vẽ đang xem mà không đối tượng nào của nó nằm trong khung nhìn.</summary>
    bool LinkOffScreen(CadEditor ed, KtStair.ViewRec v)
    {
        if (ed != Ed) return false;
        foreach (ulong h in v.Handles)
        {
            if (!ed.Doc.TryGetCadObject(h, out Entity e)) continue;
            double[] b; try { b = ScriptCmds.EntBoxOf(e); } catch { b = null; }
            // Marks the view leaves on its source plan (the cut line) don't count: only its drawing.
            if (b != null && !v.Boxes.Any(s => b[0] <= s[2] && s[0] <= b[2] && b[1] <= s[3] && s[1] <= b[3]) && linkVis(ed, b)) return false;
        }
        return true;
    }

    /// <summary>Lúc rảnh (không lệnh, không giữ chuột): vẽ lại vài hình đang hẹn.</summary>
    void LinkIdle()
    {
        if (Ed == null || linkPress || !Ctl.IsIdle || KtLinkAuto.PendingCount(Ed) == 0) return;
        if (KtLinkAuto.Flush(Ed, true, 4, false) > 0) View.InvalidateScene();
    }

    // ───── trợ giúp lệnh (F1) ─────

    /// <summary>Hộp trợ giúp của một lệnh: tên, cách gõ, mô tả trong danh mục lệnh.</summary>
    void ShowHelp(string id)
    {
        UiCmds.TryGetValue(id, out var u);
        var c = Catalog.FirstOrDefault(q => string.Equals(q.Code, id, StringComparison.OrdinalIgnoreCase));
        var sb = new StringBuilder();
        sb.AppendLine(Lang.T(u?.Label ?? c?.Name ?? id) + " (" + id + ")");
        string typed = u?.Typed ?? c?.Typed;
        if (!string.IsNullOrEmpty(typed)) sb.AppendLine(Lang.T("Gõ: ") + typed);
        if (!string.IsNullOrEmpty(u?.Tip)) sb.AppendLine(Lang.T(u.Tip));
        if (!string.IsNullOrEmpty(c?.Desc)) sb.AppendLine(Lang.T(c.Desc));
        AvaUi.Report(Lang.T("Trợ giúp lệnh"), sb.ToString());
    }

    // ───── khung 3D sống ─────

    /// <summary>Chỉ số tầng 3D có vùng tầng trên mặt bằng chứa (x, y); không tầng nào chứa thì dflt.</summary>
    int LevelOfPlan3D(double x, double y, int dflt)
    {
        for (int i = 0; live != null && i < live.Levels.Count; i++)
            if (live.Levels[i].Box is { } b && x >= b[0] && x <= b[2] && y >= b[1] && y <= b[3]) return i;
        return dflt;
    }

    /// <summary>Nắm "cao độ đặt" của khối trong 3D: dời điểm chèn theo Z.</summary>
    string? SetInsertElevation(Insert ins, double z)
    {
        var p = ins.InsertPoint;
        Ed.EditEntity(ins, () => ins.InsertPoint = new XYZ(p.X, p.Y, z), "Cao độ đặt khối");
        return null;
    }

    /// <summary>Mức chi tiết mô hình 3D (0 thô, 1 trung bình, 2 chi tiết).</summary>
    void SetDetail(int k)
    {
        Gfx3D.Detail = k;
        Gfx3DFromCmd("detail");
    }

    /// <summary>Lệnh đổi đồ hoạ 3D: nhớ thiết lập; mức chi tiết đổi thì dựng lại mô hình; vẽ lại khung 3D. False khi khung 3D chưa mở.</summary>
    bool Gfx3DFromCmd(string what)
    {
        if (!Quiet3D) try { TorvoLia.UiMem.Set("gfx3d", Gfx3D.Save()); } catch { }
        // "VS:i" sets visual style i; "DIALOG" opens the graphics options, which apply as they change.
        if (what.StartsWith("VS:") && int.TryParse(what[3..], out int vs)) { UiDo(() => SetLiveStyle((VisualStyle3D)vs)); return Live3DOn; }
        if (what == "DIALOG")
        {
            if (!Live3DOn) return false;
            UiDo(() =>
            {
                var d = new GfxDialog(Cur3DStyle());
                d.Applied += () => { SetLiveStyle(d.Style); if (d.DetailChanged) liveDirty = true; LiveNow(); };
                d.Show(this);
            });
            return true;
        }
        UiDo(() =>
        {
            if (string.Equals(what, "detail", StringComparison.OrdinalIgnoreCase)) liveDirty = true;
            if (Live3DOn) { LiveNow(); Pane3D.Invalidate(); }
        });
        return Live3DOn;
    }

    /// <summary>Lưới nền của khung 3D: bước lưới, số ô giữa hai nét đậm, cao độ tầng đang làm việc; null khi tắt lưới.</summary>
    object? Grid3D() => Ctl != null && Ctl.GridOn ? new[] { Ctl.GridUnit, Ctl.GridMajor, WorkLevel3D()?.Z0 ?? 0 } : null;

    /// <summary>Mặt phẳng nhập của lệnh đang chờ góc thứ hai (gốc x, y và hướng ux, uy).</summary>
    object? Plane3D() => Ctl?.Plane3D;

    /// <summary>Con trỏ / bấm trong khung 3D khi lệnh chờ điểm: đổi về toạ độ mặt bằng của tầng đang làm việc.</summary>
    void Input3D(double x, double y, double z, Model3D.Item? it, bool click)
    {
        var lv = WorkLevel3D();
        double wx = x - (lv?.Dx ?? 0), wy = y - (lv?.Dy ?? 0);
        if (!click) { Ctl.Hover3D(wx, wy, out _, out _); return; }
        string? msg = Ctl.Click3D(wx, wy, it?.Owner as Entity, z - (lv?.Z0 ?? 0));
        if (msg != null) AddHistory(msg);
        UpdatePrompt(); View.InvalidateScene(); Pane3D.Invalidate();
    }
}
