using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>
/// Khung xem 3D — bản thay thế đơn giản cho bộ vẽ 3D (bộ vẽ bóng đổ / tô mặt không có ở đây): vẽ mô
/// hình Source dạng khung dây theo Camera3D Cam, kéo chuột trái để quay, giữa (hoặc Shift) để dời,
/// lăn để phóng, bấm chọn đối tượng, chuột phải mở menu. Các móc (Shown, Selected, Grips, Input…)
/// do cửa sổ chính đặt; bản thay thế dùng Source, Shown, Selected và các sự kiện chọn / menu, giữ
/// các móc còn lại cho bộ vẽ đầy đủ.
/// </summary>
public sealed class View3DPane : Control
{
    public Camera3D Cam { get; } = new() { Persp = false };
    public Func<Model3D> Source;
    public double BottomInset;
    public string Title = "3D";
    public VisualStyle3D VStyle = VisualStyle3D.ShadedEdges;
    /// <summary>Hộp cắt x0 y0 z0 x1 y1 z1; chỉ dùng khi BoxOn.</summary>
    public double[] Box;
    public bool BoxOn;
    /// <summary>Hộp để FitAll nhìn trọn (null = cả mô hình).</summary>
    public double[] FitBox;

    public Func<object, bool> Selected, Shown, Movable;
    public Func<long> ShownKey;
    public Func<double[]> SunDirHook;
    public Func<bool> LampsHook, SnapNearHook, InputActive;
    public Func<object> GridHook, InputPlaneHook;
    public Func<double> InputPlaneZ;
    public Action<double, double, double, Model3D.Item> InputHover, InputClick;
    public Func<List<Grip3D>> Grips;
    public Func<double, double, double[]> MoveConstrain;

    public event Action<object, bool> Picked;
    public event Action<object> DoublePicked;
    public event Action<Point> MenuAt;
    public event Action<string> Note;
    public event Action<double, double, bool> MoveDropped;

    private Point? down, last;
    private bool dragged, fitted;
    private long shownKey;

    public View3DPane()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    public bool Perspective { get => Cam.Persp; set { Cam.Persp = value; Cam.Update(); InvalidateVisual(); } }
    public double FovDeg { get => Cam.Fov * 180 / Math.PI; set { Cam.Fov = Math.Clamp(value, 15, 110) * Math.PI / 180; Cam.Update(); InvalidateVisual(); } }

    public void Invalidate() => InvalidateVisual();

    /// <summary>Vẽ lại khi tập đối tượng được hiện đổi (khóa ShownKey).</summary>
    public void CheckShown()
    {
        long k = ShownKey?.Invoke() ?? 0;
        if (k != shownKey) { shownKey = k; InvalidateVisual(); }
    }

    /// <summary>Nhìn theo hướng (x, y, z) từ đích ra mắt; animated: bản thay thế chuyển ngay và nhìn trọn mô hình.</summary>
    public void SetDir(double x, double y, double z, bool animated = false)
    {
        Cam.SetDir(x, y, z);
        if (animated) FitAll(); else InvalidateVisual();
    }

    public void LookFrom(double ex, double ey, double ez, double tx, double ty, double tz)
    {
        Cam.LookFrom(ex, ey, ez, tx, ty, tz);
        InvalidateVisual();
    }

    public void FitAll()
    {
        // Before the pane has a size the fit waits for the first render that has one.
        if (Bounds.Width > 0 && Bounds.Height > BottomInset) FitCam(); else fitted = false;
        InvalidateVisual();
    }

    // Khớp camera mà không xin vẽ lại: Render gọi thẳng (xin vẽ lại trong lượt vẽ là lỗi).
    void FitCam()
    {
        Cam.W = Math.Max(1, Bounds.Width); Cam.H = Math.Max(1, Bounds.Height - BottomInset);
        var m = Source?.Invoke();
        var b = FitBox ?? (m != null && m.Items.Count > 0 ? new[] { m.X0, m.Y0, m.Z0, m.X1, m.Y1, m.Z1 } : null);
        if (b != null) Cam.Fit(b[0], b[1], b[2], b[3], b[4], b[5]);
    }

    public View3DState CurrentView()
    {
        var s = KtViews3D.FromCamera(Cam);
        s.Box = Box == null ? null : (double[])Box.Clone();
        s.BoxOn = BoxOn;
        s.Style = (int)VStyle;
        return s;
    }

    public void ApplyView(View3DState v)
    {
        KtViews3D.Apply(v, Cam);
        Box = v.Box == null ? null : (double[])v.Box.Clone();
        BoxOn = v.BoxOn && Box != null;
        if (v.Style >= 0) VStyle = (VisualStyle3D)v.Style;
        InvalidateVisual();
    }

    /// <summary>Đi bộ trong phối cảnh: mũi tên tiến / lùi / quay, PageUp / PageDown lên / xuống; Shift đi nhanh.</summary>
    public bool WalkKey(Key key, bool shift)
    {
        if (!Cam.Persp) return false;
        double step = shift ? 1500 : 300, turn = 5 * Math.PI / 180;
        double fx = -Cam.Dx, fy = -Cam.Dy, l = Math.Max(1e-9, Math.Sqrt(fx * fx + fy * fy));
        switch (key)
        {
            case Key.Up: Cam.Tx += fx / l * step; Cam.Ty += fy / l * step; break;
            case Key.Down: Cam.Tx -= fx / l * step; Cam.Ty -= fy / l * step; break;
            case Key.Left: Turn(turn); break;
            case Key.Right: Turn(-turn); break;
            case Key.PageUp: Cam.Tz += step; break;
            case Key.PageDown: Cam.Tz -= step; break;
            default: return false;
        }
        Cam.Update();
        InvalidateVisual();
        return true;
    }

    /// <summary>Quay đầu tại chỗ: mắt đứng yên, đích quay quanh mắt.</summary>
    private void Turn(double a)
    {
        double ex = Cam.Ex, ey = Cam.Ey;
        Cam.Az += a;
        Cam.Update();
        Cam.Tx = ex - Cam.Dx * Cam.Dist; Cam.Ty = ey - Cam.Dy * Cam.Dist;
    }

    private bool Visible(Model3D.Item it) => it.Owner == null || Shown == null || Shown(it.Owner);

    private bool InBox(float[] p, int i)
        => !BoxOn || Box == null || (p[i] >= Box[0] && p[i] <= Box[3] && p[i + 1] >= Box[1] && p[i + 1] <= Box[4] && p[i + 2] >= Box[2] && p[i + 2] <= Box[5]);

    /// <summary>Các đoạn khung dây của một phần tử: cạnh tam giác của mặt, hoặc chính các đoạn thẳng.</summary>
    private IEnumerable<(float[] p, int a, int b)> Segments(Model3D.Item it)
    {
        if (!it.Face)
        {
            for (int i = 0; i + 5 < it.P.Length; i += 6) yield return (it.P, i, i + 3);
            yield break;
        }
        if (it.Edges != null)
        {
            foreach (var e in it.Edges)
                for (int i = 0; i + 5 < e.Length; i += 3) yield return (e, i, i + 3);
            yield break;
        }
        for (int i = 0; i + 8 < it.P.Length; i += 9)
        {
            yield return (it.P, i, i + 3); yield return (it.P, i + 3, i + 6); yield return (it.P, i + 6, i);
        }
    }

    public override void Render(DrawingContext g)
    {
        g.FillRectangle(new SolidColorBrush(Color.FromRgb(0x1E, 0x23, 0x28)), new Rect(Bounds.Size));
        var m = Source?.Invoke();
        Cam.W = Math.Max(1, Bounds.Width); Cam.H = Math.Max(1, Bounds.Height - BottomInset);
        if (m == null || m.Items.Count == 0) { Caption(g); return; }
        if (!fitted && Bounds.Width > 0 && Bounds.Height > BottomInset) { fitted = true; FitCam(); }
        Cam.Update();
        var sel = new Pen(new SolidColorBrush(Color.FromRgb(0xE3, 0xA4, 0x43)), 2);
        foreach (var it in m.Items)
        {
            if (it.P == null || !Visible(it)) continue;
            var pen = it.Owner != null && Selected != null && Selected(it.Owner)
                ? sel : new Pen(new SolidColorBrush(Color.FromRgb(it.C.Red, it.C.Green, it.C.Blue)), 1);
            foreach (var (p, a, b) in Segments(it))
            {
                if (!InBox(p, a) || !InBox(p, b)) continue;
                var s0 = Cam.Project(p[a], p[a + 1], p[a + 2]);
                var s1 = Cam.Project(p[b], p[b + 1], p[b + 2]);
                if (s0.depth <= 0 || s1.depth <= 0) continue;
                g.DrawLine(pen, new Point(s0.sx, s0.sy), new Point(s1.sx, s1.sy));
            }
        }
        Caption(g);
    }

    private void Caption(DrawingContext g)
    {
        var t = new FormattedText(Lang.T(Title ?? "3D"), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 12, Brushes.Gainsboro);
        g.DrawText(t, new Point(8, 6));
    }

    /// <summary>Đối tượng có đoạn khung dây gần điểm ảnh (x, y) nhất, trong 6 điểm ảnh.</summary>
    private object PickAt(Point q)
    {
        var m = Source?.Invoke();
        if (m == null) return null;
        object best = null; double bd = 6;
        foreach (var it in m.Items)
        {
            if (it.P == null || it.Owner == null || !Visible(it)) continue;
            foreach (var (p, a, b) in Segments(it))
            {
                var s0 = Cam.Project(p[a], p[a + 1], p[a + 2]);
                var s1 = Cam.Project(p[b], p[b + 1], p[b + 2]);
                if (s0.depth <= 0 || s1.depth <= 0) continue;
                double d = SegDist(q.X, q.Y, s0.sx, s0.sy, s1.sx, s1.sy);
                if (d < bd) { bd = d; best = it.Owner; }
            }
        }
        return best;
    }

    private static double SegDist(double x, double y, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay, l = dx * dx + dy * dy;
        double t = l < 1e-12 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / l, 0, 1);
        double px = ax + t * dx - x, py = ay + t * dy - y;
        return Math.Sqrt(px * px + py * py);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetCurrentPoint(this);
        if (pt.Properties.IsRightButtonPressed) { MenuAt?.Invoke(pt.Position); e.Handled = true; return; }
        down = last = pt.Position; dragged = false;
        if (e.ClickCount == 2 && PickAt(pt.Position) is { } o) { DoublePicked?.Invoke(o); down = null; }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (down == null || last == null) return;
        var pt = e.GetCurrentPoint(this);
        var p = pt.Position;
        double dx = p.X - last.Value.X, dy = p.Y - last.Value.Y;
        if (Math.Abs(p.X - down.Value.X) + Math.Abs(p.Y - down.Value.Y) > 3) dragged = true;
        if (!dragged) return;
        if (pt.Properties.IsMiddleButtonPressed || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { Cam.Px += dx; Cam.Py += dy; Cam.Update(); }
        else Cam.Orbit(-dx * 0.01, dy * 0.01);
        last = p;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (down != null && !dragged && e.InitialPressMouseButton == MouseButton.Left)
        {
            var o = PickAt(e.GetPosition(this));
            if (o != null) Picked?.Invoke(o, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }
        down = last = null;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        double f = e.Delta.Y > 0 ? 1.15 : 1 / 1.15;
        if (Cam.Persp) Cam.Dist = Math.Max(Cam.Near * 2, Cam.Dist / f); else Cam.K *= f;
        Cam.Update();
        InvalidateVisual();
        e.Handled = true;
    }
}
