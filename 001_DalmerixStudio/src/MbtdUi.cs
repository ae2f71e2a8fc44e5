/*
 * Shows the current plan as an interactive preview and provides small modal pick-list and yes/no
 * dialogs. During Paint, MbtdPreview.Draw collects clickable regions in device pixels. Render
 * turns these into logical-unit hot rectangles for PvEdit to hit-test and paint. A press and
 * release close together on a hot rectangle counts as a click and opens PvEdit's editor through
 * Apply. The dialogs store the pressed button's result in a local variable, which is returned
 * after AvaUi.ShowModal.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

public sealed class MbtdPreviewView : MbtdSkiaView
{
    private readonly List<MbtdPreview.Hot> raw = new();
    /// <summary>
    /// When this is null, Paint passes no options and no region list, so there are no hot
    /// rectangles and clicks do nothing.
    /// </summary>
    internal Func<PvParam, double, string> Apply;
    private readonly List<PvHot> hots = new();
    private PvHot hot;
    private Avalonia.Point downAt;
    private bool down;

    internal List<PvHot> TestHots => hots;

    /// <summary>Cap kiểm tra luồng mở sửa của kích cụ thể (dùng ở dalmerix --test).</summary>
    internal bool TestClickHot(int i)
    {
        if (i < 0 || i >= hots.Count) return false;
        hot = hots[i];
        PvEdit.Edit(this, hot, Apply);
        // Reports success if an editor is open or PvEdit counted quiet choices afterwards.
        return PvEdit.Open != null || PvEdit.QuietChoices > 0;
    }

    public MbtdPreviewView() => Focusable = true;

    protected override void Paint(SKCanvas g, int w, int h, float k)
    {
        var why = PlanState.Busy ? Lang.T("Đang tính phương án…") : Lang.T(PlanState.Why ?? "Chưa có phương án.");
        // Cleared before each Draw so that regions from an earlier frame do not survive.
        raw.Clear();
        MbtdPreview.Draw(g, w, h, PlanState.Current, why, true, k, 0, -1,
            Apply != null ? PlanState.Opt : null, Apply != null ? raw : null);
    }

    /// <summary>Vùng click của khung thoát/nẹp vào bộ chọn kích, như phối cánh.</summary>
    public override void Render(Avalonia.Media.DrawingContext context)
    {
        // base.Render runs Paint, which refills raw, so the rectangles built below match the frame
        // just drawn.
        base.Render(context);
        var k = RenderK;
        var prev = hot;
        hots.Clear();
        hot = null;
        foreach (var h in raw)
        {
            if (h.Key == null) continue;
            // Pixel coordinates are divided by the scale, with width and height floored at 1. For
            // example, at k=2 a pixel rectangle at (100,40) sized 1×30 becomes (50,20) sized 1×15.
            var t = new PvHot(new Avalonia.Rect(h.R.Left / k, h.R.Top / k,
                Math.Max(1f, h.R.Width / k), Math.Max(1f, h.R.Height / k)),
                new List<PvParam> { PlanPvDims.Param(h.Key, h.Label, h.Mm) });
            hots.Add(t);
            // PvHot objects are rebuilt on every render, so the hover is carried over by matching
            // position to within half a unit.
            if (prev != null && Math.Abs(prev.R.X - t.R.X) < .5 && Math.Abs(prev.R.Y - t.R.Y) < .5) hot = t;
        }
        PvEdit.Paint(context, hots, hot);
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var h = PvEdit.At(hots, e.GetPosition(this));
        // The cursor, tooltip and repaint change only when the pointer enters a different
        // rectangle.
        if (!ReferenceEquals(h, hot))
        {
            hot = h;
            Cursor = h != null ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) : Avalonia.Input.Cursor.Default;
            ToolTip.SetTip(this, PvEdit.Tip(h));
            InvalidateVisual();
        }
    }
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        downAt = e.GetPosition(this);
        down = true;
    }
    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!down) return;
        down = false;
        var p = e.GetPosition(this);
        // A Manhattan distance over 4 counts as a drag. For example, moving 3 right and 2 down
        // gives 5, and no editor opens.
        if (Math.Abs(p.X - downAt.X) + Math.Abs(p.Y - downAt.Y) > 4) return;
        var h = PvEdit.At(hots, p);
        if (h != null && Apply != null)
        {
            hot = h;
            PvEdit.Edit(this, h, Apply);
            e.Handled = true;
        }
    }
}

/// <summary>Hộp danh sách chọn và hộp hỏi kiểu Fusion.</summary>
internal static class MbtdUi
{
    private static Window Box(string title, Control body)
    {
        // A null title falls back to "Lorlefen" before translation.
        var w = new Window { Title = Lang.T(title ?? "Lorlefen") };
        w.Content = new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(16), Child = body };
        w.SizeToContent = Avalonia.Controls.SizeToContent.WidthAndHeight;
        w.CanResize = false;
        w.MinWidth = 340;
        w.ShowInTaskbar = false;
        return w;
    }

    /// <summary>Hộp danh sách chọn kiểu Fusion, chỉ số mục được chọn (-1 nếu hủy).</summary>
    public static int PickList(Window owner, string title, IList<string> items, int selected = -1)
    {
        // A selected value of -1 leaves nothing preselected.
        var lb = new ListBox { ItemsSource = items.ToList(), SelectedIndex = selected, MinWidth = 380, MaxHeight = 420 };
        lb.Name = "list";
        DlgUi.Compact(lb);
        var ok = DlgUi.Btn("Đồng ý", true, false);
        ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true);
        cancel.Name = "cancel";
        var box = new StackPanel();
        box.Children.Add(lb);
        box.Children.Add(DlgUi.Bar(ok, cancel));
        var w = Box(title, box);
        var res = -1;
        // If nothing is selected, SelectedIndex is -1, so OK then returns the same as cancel.
        ok.Click += (s, e) => { res = lb.SelectedIndex; w.Close(); };
        cancel.Click += (s, e) => w.Close();
        // A double-tap accepts the choice only when an item is actually selected.
        lb.DoubleTapped += (s, e) => { if (lb.SelectedIndex >= 0) { res = lb.SelectedIndex; w.Close(); } };
        AvaUi.ShowModal(w, owner);
        return res;
    }

    /// <summary>Hộp hỏi Có/Không kiểu Fusion; mặc định Không.</summary>
    public static bool Confirm(Window owner, string text, string title)
    {
        var yes = DlgUi.Btn("Có", true, false);
        yes.Name = "yes";
        var no = DlgUi.Btn("Không", false, true);
        no.Name = "no";
        var box = new StackPanel();
        box.Children.Add(new TextBlock { Text = Lang.T(text), TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
        box.Children.Add(DlgUi.Bar(yes, no));
        var w = Box(title, box);
        // Starts as false, so closing the window in any way other than Yes returns false.
        var res = false;
        yes.Click += (s, e) => { res = true; w.Close(); };
        no.Click += (s, e) => w.Close();
        AvaUi.ShowModal(w, owner);
        return res;
    }
}
