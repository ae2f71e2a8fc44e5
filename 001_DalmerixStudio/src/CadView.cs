/*
 * Keeps a Skia bitmap of the scene or paper sheet that is rebuilt only when it is marked dirty,
 * when its pixel size no longer fits, or when the view key changes. Each frame copies that bitmap
 * into a WriteableBitmap, then draws the command controller's overlay and the ghost cross on top.
 * Every view change goes through Changed, which raises the events and marks the bitmap dirty.
 * Pointer positions are unrotated by the twist before they reach the hooks or the controller. A
 * fit asked for before layout waits in fitPending until the control has a size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using System;
using System.Diagnostics;

namespace Dalmerix.Studio;

/// <summary>Khung vẽ 2D: ảnh nền của cảnh (SceneRenderer, vẽ lại khi cảnh hay khung nhìn đổi) +
/// lớp phủ của bộ điều khiển lệnh (EditController.Draw) mỗi khung hình. Chuột: trái / phải / nháy đúp
/// chuyển cho lệnh, giữa kéo = trượt, bánh xe = phóng. NavigateOnly: chỉ xem (trái kéo = trượt).</summary>
public sealed class CadView : Control
{
    /// <summary>Mặt bằng đang xem: tên tầng, chiếu trần, hộp bao [x0, y0, x1, y1].</summary>
    public sealed class PlanView { public string Name; public bool Ceiling; public double[] Box; }

    /// <summary>
    /// View holds the centre Cx, Cy and the scale K in screen units per drawing unit; SyncSize
    /// keeps its W, H equal to the control bounds in DIPs.
    /// </summary>
    public ViewXf View = new();
    public Scene Scene { get; private set; }
    public PaperInfo Paper;
    public PlanView Plan;
    internal EditController Ctl;
    public bool NavigateOnly;
    /// <summary>Chữ thập cam tại điểm bản vẽ [x, y] (con trỏ ở khung bên kia).</summary>
    public double[] Ghost;
    /// <summary>0 = menu, 1 = nhấp nhanh là Enter, 2 = luôn Enter.</summary>
    public int RightMode = 1;
    /// <summary>
    /// RenderBase turns the drawing by -TwistRad about the screen point (TwistPx, TwistPy), and
    /// Unrotate turns pointer positions back the other way.
    /// </summary>
    public double TwistRad, TwistPx, TwistPy;
    public Func<bool> FitOverride;
    /// <summary>
    /// A hook that returns true takes the click, and Ctl never sees it.
    /// </summary>
    public Func<double, double, bool> ClickHook, DoubleClickHook;
    public Action MspaceResized, NavDoubleClick;
    public event Action ViewChanged;
    public event Action<double, double> CursorWorld;

    // [TEST] đếm khung hình và lượt vẽ nền
    public int Frames, FreshFrames, StaleFrames, DraftRenders, SyncRenders, PartialRenders;
    public double LastBaseMs, MaxBaseMs, MaxFrameMs, LastPartialArea;
    public bool IsDraft { get; private set; }
    public bool PanMode { get; private set; }
    /// <summary>
    /// Settled needs no pending redraw and no pending fit; AtView also needs the bitmap to have
    /// been drawn for the current key.
    /// </summary>
    public bool Settled => !baseDirty && !fitPending;
    public bool AtView => !baseDirty && baseKey == Key();
    public double RenderScalingPublic => VisualRoot?.RenderScaling ?? 1;

    SKBitmap baseImg;
    WriteableBitmap frame;
    /// <summary>
    /// baseDirty starts true, so the first Render builds the bitmap.
    /// </summary>
    bool baseDirty = true, fitPending;
    string baseKey;
    Point panFrom;

    public CadView()
    {
        ClipToBounds = true;
        Focusable = false;
    }

    /// <summary>
    /// Invariant formatting keeps the key the same under every culture. Paper, selection, grid and
    /// draft state are not part of the key, so a change to any of them needs InvalidateScene.
    /// </summary>
    string Key() => FormattableString.Invariant($"{View.Cx};{View.Cy};{View.K};{View.W};{View.H};{TwistRad};{Scene?.Version}");

    // ───── cảnh & khung nhìn ─────

    public void SetScene(Scene s)
    {
        Scene = s;
        // Fits to the extents; the overload below keeps the centre and scale it is given.
        ZoomExtents();
    }

    public void SetScene(Scene s, double cx, double cy, double k)
    {
        Scene = s;
        SetView(cx, cy, k);
    }

    /// <summary>Đổi cảnh, giữ nguyên khung nhìn.</summary>
    public void SetSceneKeep(Scene s)
    {
        Scene = s;
        InvalidateScene();
    }

    public void SetView(double cx, double cy, double k)
    {
        View.Cx = cx; View.Cy = cy; View.K = k;
        // An explicit view cancels any fit still waiting.
        fitPending = false;
        Changed();
    }

    public void ZoomExtents()
    {
        if (FitOverride != null && FitOverride()) return;
        // Before layout, W and H are 0, so the fit is put off until Render or EnsureFit finds a
        // size.
        if (View.W <= 0 || View.H <= 0) { fitPending = true; InvalidateScene(); return; }
        fitPending = false;
        double x0, y0, x1, y1;
        // A paper sheet outside model space fits to its sheet. Otherwise the scene extents are
        // used, or a 420×297 box when nothing is visible.
        if (Paper != null && !Paper.Mspace) { x0 = Paper.X0; y0 = Paper.Y0; x1 = Paper.X1; y1 = Paper.Y1; }
        else if (Scene == null || !Scene.VisibleExtents(out x0, out y0, out x1, out y1)) { x0 = 0; y0 = 0; x1 = 420; y1 = 297; }
        View.Fit(x0, y0, x1, y1);
        // Guards against a zero, NaN or infinite scale, for example from a box that has no extent.
        if (!(View.K > 0) || double.IsInfinity(View.K)) View.K = 1;
        // Leaves a 5% margin.
        View.K *= 0.95;
        Changed();
    }

    public void ZoomTo(double x0, double y0, double x1, double y1)
    {
        // Unlike ZoomExtents, this saves the current view with View.Push before fitting.
        View.Push();
        View.Fit(x0, y0, x1, y1);
        Changed();
    }

    /// <summary>Khớp khung nhìn đang chờ (ZoomExtents trước khi khung có kích thước) ngay bây giờ.</summary>
    public void EnsureFit()
    {
        SyncSize();
        if (fitPending && View.W > 0) ZoomExtents();
    }

    /// <summary>Một nấc bánh xe tại điểm màn hình (sx, sy): dir &gt; 0 phóng to.</summary>
    public void Wheel(double sx, double sy, int dir)
    {
        if (dir == 0) return;
        // 1.25 × 0.8 = 1, so one notch in and one notch out give back the same K.
        View.ZoomAt(sx, sy, dir > 0 ? 1.25 : 0.8);
        Changed();
    }

    public void TestPan(double dx, double dy) => PanBy(dx, dy);

    /// <summary>Thôi trượt đang kéo dở (sang 3D).</summary>
    public void EndPan()
    {
        if (!PanMode) return;
        PanMode = false;
        InvalidateScene();
    }

    /// <summary>Trượt hai ngón (trackpad): dời khung theo (gx, gy) điểm ảnh.</summary>
    public void TrackpadPan(Point at, double gx, double gy) => PanBy(gx, gy);

    void PanBy(double dx, double dy)
    {
        // Screen y grows downward while drawing y grows upward, hence the opposite signs. A
        // 100-pixel drag to the right at K = 2 moves the centre 50 units left.
        View.Cx -= dx / View.K; View.Cy += dy / View.K;
        Changed();
    }

    void Changed()
    {
        // MspaceResized fires on every view change while a paper sheet is in model space.
        if (Paper != null && Paper.Mspace) MspaceResized?.Invoke();
        ViewChanged?.Invoke();
        InvalidateScene();
    }

    /// <summary>Cảnh đổi: vẽ lại ảnh nền ở khung hình sau.</summary>
    public void InvalidateScene() { baseDirty = true; InvalidateVisual(); }
    public void InvalidateSceneFull() => InvalidateScene();
    /// <summary>Từ luồng khác (dựng cảnh xong ở nền).</summary>
    public void InvalidateSceneBackground() => Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateScene);

    // ───── vẽ ─────

    void SyncSize()
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w != View.W || h != View.H)
        {
            View.W = w; View.H = h;
            // A new size makes the old bitmap the wrong size, so it is marked for rebuilding.
            baseDirty = true;
        }
    }

    bool Selected(object o) => Ctl?.Ed != null && o is ACadSharp.Entities.Entity e && Ctl.Ed.Selection.Contains(e);

    void RenderBase(int pw, int ph, double scale)
    {
        var sw = Stopwatch.StartNew();
        if (baseImg == null || baseImg.Width != pw || baseImg.Height != ph)
        {
            baseImg?.Dispose();
            baseImg = new SKBitmap(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul);
        }
        // While panning, the bitmap uses the draft style; ending the pan calls InvalidateScene,
        // which redraws at full quality.
        IsDraft = PanMode;
        var style = IsDraft ? RenderStyle.DraftOf(SceneRenderer.Screen) : SceneRenderer.Screen;
        using (var c = new SKCanvas(baseImg))
        {
            c.Clear(SceneRenderer.Background);
            // The bitmap is in device pixels, and the scale lets scene and paper code draw in DIP
            // coordinates.
            c.Scale((float)scale);
            if (TwistRad != 0) c.RotateRadians((float)-TwistRad, (float)TwistPx, (float)TwistPy);
            if (Paper != null) PaperRender.Draw(c, Paper, View, Selected);
            else if (Scene != null)
            {
                DrawGrid(c);
                SceneRenderer.Render(c, Scene, View, Selected, style, true, 1);
            }
        }
        baseDirty = false;
        // The key is stored only after drawing, so Render can compare it on the next frame.
        baseKey = Key();
        SyncRenders++;
        if (IsDraft) DraftRenders++;
        LastBaseMs = sw.Elapsed.TotalMilliseconds;
        MaxBaseMs = Math.Max(MaxBaseMs, LastBaseMs);
    }

    // Lưới (GRID): ô GridUnit, vạch đậm mỗi GridMajor ô; bỏ khi ô nhỏ hơn 4 điểm ảnh.
    void DrawGrid(SKCanvas c)
    {
        if (Ctl == null || !Ctl.GridOn || !(Ctl.GridUnit > 0)) return;
        double g = Ctl.GridUnit;
        int major = Math.Max(1, Ctl.GridMajor);
        while (g * View.K < 4) g *= major > 1 ? major : 2;
        using var p = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        double x0 = View.Wx(0), x1 = View.Wx(View.W), y0 = View.Wy(View.H), y1 = View.Wy(0);
        // Index-based, so i % major == 0 marks major lines; this also holds for negative indices,
        // since -5 % 5 is 0.
        for (long i = (long)Math.Floor(x0 / g); i * g <= x1; i++)
        {
            p.Color = i % major == 0 ? SceneRenderer.GridMajorColor : SceneRenderer.GridMinorColor;
            float x = (float)View.Sx(i * g); c.DrawLine(x, 0, x, (float)View.H, p);
        }
        for (long j = (long)Math.Floor(y0 / g); j * g <= y1; j++)
        {
            p.Color = j % major == 0 ? SceneRenderer.GridMajorColor : SceneRenderer.GridMinorColor;
            float y = (float)View.Sy(j * g); c.DrawLine(0, y, (float)View.W, y, p);
        }
    }

    public override void Render(DrawingContext context)
    {
        var sw = Stopwatch.StartNew();
        SyncSize();
        // A fit invalidates the view, which the render pass doesn't allow: it runs after this frame.
        if (fitPending && View.W > 0) Avalonia.Threading.Dispatcher.UIThread.Post(EnsureFit);
        double scale = RenderScalingPublic;
        int pw = Math.Max(1, (int)(View.W * scale)), ph = Math.Max(1, (int)(View.H * scale));
        // Nothing is drawn at zero size; pw and ph were already clamped to 1 only to stay valid.
        if (View.W <= 0 || View.H <= 0) return;
        if (baseDirty || baseImg == null || baseImg.Width != pw || baseImg.Height != ph || baseKey != Key()) RenderBase(pw, ph, scale);
        if (frame == null || frame.PixelSize.Width != pw || frame.PixelSize.Height != ph)
        {
            frame?.Dispose();
            // A DPI of 96 × scale makes the device-pixel bitmap fill the DIP rectangle drawn
            // below.
            frame = new WriteableBitmap(new PixelSize(pw, ph), new Vector(96 * scale, 96 * scale), PixelFormat.Bgra8888, AlphaFormat.Premul);
        }
        using (var fb = frame.Lock())
        {
            var info = new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul);
            // The Skia surface writes straight into the locked framebuffer memory.
            using var surf = SKSurface.Create(info, fb.Address, fb.RowBytes);
            DrawFrame(surf.Canvas, scale);
        }
        context.DrawImage(frame, new Rect(0, 0, View.W, View.H));
        Frames++; FreshFrames++;
        MaxFrameMs = Math.Max(MaxFrameMs, sw.Elapsed.TotalMilliseconds);
    }

    void DrawFrame(SKCanvas c, double scale)
    {
        c.DrawBitmap(baseImg, 0, 0);
        c.Scale((float)scale);
        // Exceptions from the controller overlay are swallowed, so the bitmap and ghost still
        // show.
        if (!NavigateOnly && Ctl?.Ed != null) { try { Ctl.Draw(c, View); } catch { } }
        if (Ghost is { Length: >= 2 })
        {
            // The ghost is a 24-DIP cross centred on the drawing point.
            using var p = new SKPaint { Color = new SKColor(0xE3, 0xA4, 0x43), StrokeWidth = 1, IsAntialias = true };
            float x = (float)View.Sx(Ghost[0]), y = (float)View.Sy(Ghost[1]);
            c.DrawLine(x - 12, y, x + 12, y, p); c.DrawLine(x, y - 12, x, y + 12, p);
        }
    }

    /// <summary>Ảnh hiện tại: full = nền + lớp phủ, false = chỉ nền. Người gọi giải phóng.</summary>
    public SKBitmap Snapshot(bool full)
    {
        // Returns null before the first render; the copy belongs to the caller.
        if (baseImg == null) return null;
        var b = baseImg.Copy();
        // DrawFrame scales again, because the copy is in device pixels.
        if (full) using (var c = new SKCanvas(b)) DrawFrame(c, RenderScalingPublic);
        return b;
    }

    // ───── chuột ─────

    // Điểm màn hình → điểm khung nhìn chưa xoay (bỏ xoay TwistRad quanh tâm xoay).
    Point Unrotate(Point p)
    {
        if (TwistRad == 0) return p;
        double c = Math.Cos(TwistRad), s = Math.Sin(TwistRad), dx = p.X - TwistPx, dy = p.Y - TwistPy;
        // Rotates by +TwistRad, which undoes the -TwistRad rotation applied to the canvas.
        return new Point(TwistPx + dx * c - dy * s, TwistPy + dx * s + dy * c);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetCurrentPoint(this);
        var p = Unrotate(pt.Position);
        bool shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        // && binds tighter than ||, so the middle button always pans. In NavigateOnly, a single
        // left press pans too, while a double-click goes to NavDoubleClick.
        if (pt.Properties.IsMiddleButtonPressed || NavigateOnly && pt.Properties.IsLeftButtonPressed && e.ClickCount < 2)
        {
            // panFrom keeps the raw position, not the unrotated one, so drag deltas stay in screen
            // axes.
            PanMode = true; panFrom = pt.Position;
            e.Pointer.Capture(this);
            return;
        }
        if (pt.Properties.IsLeftButtonPressed)
        {
            if (e.ClickCount == 2)
            {
                if (NavigateOnly) { NavDoubleClick?.Invoke(); return; }
                if (DoubleClickHook != null && DoubleClickHook(p.X, p.Y)) return;
                Ctl?.OnDoubleClick(p.X, p.Y);
            }
            else
            {
                if (ClickHook != null && ClickHook(p.X, p.Y)) return;
                Ctl?.OnLeftDown(p.X, p.Y, shift);
            }
            InvalidateVisual();
        }
        else if (pt.Properties.IsRightButtonPressed && !NavigateOnly)
        {
            Ctl?.OnRight();
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Releasing ends the pan and redraws at full quality; the release is not passed on to the
        // controller.
        if (PanMode) { PanMode = false; e.Pointer.Capture(null); InvalidateScene(); return; }
        // Uses the button that started the press, because no button is down anymore on release.
        if (e.InitialPressMouseButton == MouseButton.Left && !NavigateOnly)
        {
            var p = Unrotate(e.GetPosition(this));
            Ctl?.OnLeftUp(p.X, p.Y, (e.KeyModifiers & KeyModifiers.Shift) != 0);
            InvalidateVisual();
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pos = e.GetPosition(this);
        if (PanMode)
        {
            PanBy(pos.X - panFrom.X, pos.Y - panFrom.Y);
            // Each move pans only by the change since the last event.
            panFrom = pos;
            return;
        }
        var p = Unrotate(pos);
        if (!NavigateOnly) Ctl?.OnMove(p.X, p.Y);
        // Reports the cursor in drawing coordinates, even in NavigateOnly.
        CursorWorld?.Invoke(View.Wx(p.X), View.Wy(p.Y));
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (!NavigateOnly) Ctl?.OnLeave();
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var p = Unrotate(e.GetPosition(this));
        // Math.Sign turns each wheel event into one step, whatever the size of its delta.
        Wheel(p.X, p.Y, Math.Sign(e.Delta.Y));
        e.Handled = true;
    }
}
