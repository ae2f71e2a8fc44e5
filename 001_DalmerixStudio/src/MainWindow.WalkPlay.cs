/*
 * Plays a walk along a route in the live 3D pane. WalkPlay turns the plan into path points, saves
 * the perspective flag and starts a 33 ms render-priority timer. Each WalkTick advances the walked
 * distance by elapsed time and speed, and WalkPose places the camera from that distance via
 * KtWalk.Pose. WalkStop ends playback and restores perspective, and WalkKeyDown pauses, steps or
 * quits.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Dalmerix.Studio;

// PHATDIQUANH: phát lộ trình đi quanh nhà trong khung 3D sống — mắt đi theo lộ trình với tốc độ
// o.Speed (m/s), nhìn trước một đoạn o.Ahead; Space dừng / tiếp, ← → lùi / tới 1 m, Esc thôi.
public sealed partial class MainWindow : Window
{
    string WalkPlay(List<double[]> plan, KtWalk.Opts o)
    {
        if (!Live3DOn) ShowLive3D(true);
        var live3 = LiveNow();
        if (live3 == null) return Lang.T("PHATDIQUANH: chưa có mô hình 3D");
        var pts = KtWalk.PathOf(live3, plan, o.Eye, out _);
        if (pts == null || pts.Count < 2) return Lang.T("PHATDIQUANH: lộ trình không nằm trên tầng nào");
        // Stops any walk in progress first so its saved perspective flag is restored before being
        // captured again; otherwise walkLockBefore would record the forced true.
        WalkStop(null);
        walkPts = pts; walkOpt = o; walkS = 0; walkLen = KtWalk.Length(pts); walkPaused = false;
        walkLockBefore = Pane3D.Perspective;
        Pane3D.Perspective = true;
        Pane3D.FovDeg = o.FovDeg;
        walkLast = DateTime.Now;
        // The timer is created once and reused by later walks.
        walkTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => WalkTick());
        walkTimer.Start();
        WalkPose();
        return Lang.T("PHATDIQUANH: đi ") + (walkLen / 1000).ToString("0.#", UCI) + Lang.T(" m — Space dừng / tiếp, Esc thôi");
    }

    void WalkTick()
    {
        var now = DateTime.Now;
        double dt = (now - walkLast).TotalSeconds;
        walkLast = now;
        if (walkPaused || walkPts == null) return;
        // Speed is metres per second and distances are in thousandths of a metre: dt 0.033 s at
        // 1.2 m/s adds 39.6. The clamp makes the last step land exactly on walkLen, which triggers
        // the stop.
        walkS = Math.Min(walkLen, walkS + dt * walkOpt!.Speed * 1000);
        WalkPose();
        if (walkS >= walkLen) WalkStop(Lang.T("PHATDIQUANH: đã đi hết lộ trình"));
    }

    void WalkPose()
    {
        KtWalk.Pose(walkPts!, walkS, walkOpt!.Ahead, out var eye, out var target);
        Pane3D.Cam.LookFrom(eye[0], eye[1], eye[2], target[0], target[1], target[2]);
        Pane3D.Invalidate();
    }

    /// <summary>Thôi phát; msg khác null thì ghi vào lịch sử.</summary>
    void WalkStop(string? msg)
    {
        if (walkPts == null) return;
        walkTimer?.Stop();
        walkPts = null;
        Pane3D.Perspective = walkLockBefore;
        if (msg != null) AddHistory(msg);
    }

    bool WalkKeyDown(Key k)
    {
        switch (k)
        {
            // Resetting walkLast makes the next tick count only the time since the key press.
            case Key.Space: walkPaused = !walkPaused; walkLast = DateTime.Now; return true;
            case Key.Escape: WalkStop(Lang.T("PHATDIQUANH: thôi")); return true;
            case Key.Left: case Key.Right:
                // Steps 1000 units (1 m) and clamps to 0..walkLen; it redraws directly, so
                // stepping works while paused.
                walkS = Math.Max(0, Math.Min(walkLen, walkS + (k == Key.Right ? 1000 : -1000)));
                WalkPose();
                return true;
        }
        return false;
    }
}
