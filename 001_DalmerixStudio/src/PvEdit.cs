using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TorvoLia;

namespace Dalmerix.Studio;

/// Pill có thể bấm trong vẽ pv (xem PvParam.Pills): gạch chân PvHot + khung khi rê qua + Flyout ô gõ
/// (Enter áp dụng). Chia ra để 2D/3D vẽ pv dùng chung MỘT hiển thị + MỘT cách sửa; hợp chung sửa
/// lại hiện menu chọn thay vì gõ thẳng; Flyout luôn chỉ một cái mở (DrawingContext không nhận pointer nên mọi pill của 2D đều mở từ
/// MỘT điều khiển). Thao tác chuột (cầm/rê pv) vẫn do từng view làm.
static class PvEdit
{
    /// <summary>
    /// Only one flyout is tracked at a time; each opener overwrites it, and a Closed handler clears
    /// it only if it still points at its own flyout, so a late close of an older flyout cannot wipe
    /// a newer one.
    /// </summary>
    internal static FlyoutBase Open;
    internal static PvParam OpenParam; // thông số ô gõ đang mở (test)
    /// <summary>
    /// Set only while a value box is open; the menu path and every close path reset it to null so
    /// TestCommit cannot apply through a stale box.
    /// </summary>
    static Func<string, string> openCommit; // áp dụng từ ô gõ đang mở (null = thôi)
    static readonly Color AmberC = Color.FromRgb(0xE3, 0xA4, 0x43);
    static readonly IBrush Amber = new SolidColorBrush(AmberC);
    static readonly IBrush HotFill = new SolidColorBrush(Color.FromArgb(55, 0xE3, 0xA4, 0x43));
    static readonly IPen HotPen = new Pen(new SolidColorBrush(AmberC), 1.2);
    static readonly IPen Under = new Pen(new SolidColorBrush(Color.FromArgb(170, 0xE3, 0xA4, 0x43)), 1,
        new DashStyle([2, 2], 0), PenLineCap.Flat, PenLineJoin.Miter);

    /// Duyệt ảnh: ô pill cầm được (gạch chân mọi pill, khung cầm đang rê)
    internal static void Paint(DrawingContext g, IEnumerable<PvHot> all, PvHot hot)
    {
        if (all != null) foreach (var h in all)
                g.DrawLine(Under, new Point(h.R.Left, h.R.Bottom + 1.5), new Point(h.R.Right, h.R.Bottom + 1.5));
        if (hot != null) g.DrawRectangle(HotFill, HotPen, hot.R.Inflate(3), 3, 3);
    }

    /// Pill dưới con trỏ (ưu tiên ô nhỏ nhất = pill). null = không có
    internal static PvHot At(IEnumerable<PvHot> all, Point p)
    {
        PvHot best = null;
        var bs = double.MaxValue;
        // Picks the smallest-area hit, so a pill nested inside a larger hot region wins. The
        // 4-unit inflate widens the grab area, and strict < keeps the first of equal-area hits.
        if (all != null) foreach (var h in all)
                if (h.R.Inflate(4).Contains(p) && h.R.Width * h.R.Height < bs)
                {
                    bs = h.R.Width * h.R.Height;
                    best = h;
                }

        return best;
    }

    /// <summary>
    /// Returns null when there is nothing to list, which leaves no tooltip instead of showing only
    /// the edit hint.
    /// </summary>
    internal static string Tip(PvHot h)
        => h != null && h.Ps.Count > 0
            ? string.Join("\n", h.Ps.Select(p => Lang.T(p.Label) + " = " + p.ShowText + " " + p.ShowUnit)) + "\n" + Lang.T("Bấm để sửa")
            : null;

    /// Flyout chung cho viewport 2D & 3D. `apply(param,v)` — 2D: snap n, 3D: set giá trị (trả lỗi, null = xong).
    /// Pill hợp chung nhiều thông số → Flyout menu liệt kê để chọn thông số (pill không có chỗ
    /// hiện cùng lúc hai số khác đơn vị).
    internal static void Edit(Control target, PvHot h, Func<PvParam, double, string> apply)
    {
        // Any missing input is a silent no-op, so callers can pass the result of At straight
        // through.
        if (target == null || h == null || h.Ps == null || h.Ps.Count == 0 || apply == null) return;
        if (h.Ps.Count == 1) Box(target, h.Ps[0], apply);
        else if (Quiet) { // kiểm CLI: không dựng Flyout cửa sổ thật — lưu lựa chọn để test (choose) theo
            // The list is copied so the stored chooser still sees the same choices if h.Ps changes
            // before the test picks one.
            var ps = h.Ps.ToList();
            quietChoose = i =>
            {
                // An out-of-range index does nothing, which leaves openCommit null and makes
                // TestChoose return false.
                if (i >= 0 && i < ps.Count) Box(target, ps[i], apply);
            };
            QuietChoices = ps.Count;
            // Clears any open box state, so only the stored chooser can lead on to a value box.
            Open = null;
            OpenParam = null;
            openCommit = null;
        }
        else
        {
            var mf = new MenuFlyout { Placement = PlacementMode.Pointer };
            mf.Items.Add(new MenuItem
            {
                Header = Lang.T("Số này trùng nhiều thông số — sửa thông số nào?"), IsEnabled = false
            });
            foreach (var p in h.Ps)
            {
                // Gives each click handler its own copy of the loop variable to close over.
                var pp = p;
                var it = new MenuItem { Header = Lang.T(p.Label) + "  = " + p.ShowText + " " + p.ShowUnit };
                // Box ở callback bên dưới dựng Flyout MỚI cho ô gõ — đảm bảo mf (MenuFlyout) ĐÃ ĐÓNG
                // hẳn trước khi mở Box. Mở Flyout tiếp theo trong handler (đang chạy bởi đóng MenuFlyout)
                // khiến lớp quản lý flyout CHẬP CHỜN (ít xuất hiện lúc gỡ lỗi bằng breakpoint, thường
                // xuyên khi chạy bình thường); Flyout=ShowAt trong handler mở `Box` lỗi "Should be
                // called only during an Opened or Closed" (logic chỉ chạy chuẩn khi breakpoint giữ thời).
                // Post xuống UI thread → chạy SAU khi mf đã đóng → đóng/mở luôn đúng thứ tự.
                it.Click += (_, _) =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Box(target, pp, apply));
                mf.Items.Add(it);
            }

            // Clears Open only if it is still this menu; by then Box may already have replaced it
            // with the value flyout.
            mf.Closed += (_, _) =>
            {
                if (Open == mf) Open = null;
            };
            Open = mf;
            // A menu has no value to commit, so any earlier box's param and commit are dropped
            // here.
            OpenParam = null;
            openCommit = null;
            mf.ShowAt(target, true);
        }
    }

    // Một thông số: ô gõ, Enter áp dụng
    internal static void Box(Control target, PvParam p, Func<PvParam, double, string> apply)
    {
        var tb = new TextBox { Text = p.ShowText, MinWidth = 140, Name = "pv_box" };
        var err = new TextBlock { Foreground = DlgUi.Err, IsVisible = false, TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
        var body = new StackPanel { Spacing = 4, Margin = new Thickness(2) };
        body.Children.Add(new TextBlock { Text = Lang.T(p.Label) + " (" + p.ShowUnit + ")", Foreground = Amber, FontWeight = FontWeight.SemiBold });
        body.Children.Add(tb);
        body.Children.Add(new TextBlock { Text = Lang.T("Enter = áp dụng · Esc = thôi"), FontSize = 11, Opacity = .65 });
        body.Children.Add(err);
        var f = new Flyout { Content = body, Placement = PlacementMode.Pointer };
        Func<string, string> commit = s =>
        {
            // A parse failure returns an error text instead of throwing. The text names the
            // positive-number rule unless the param is Signed and not Mapped.
            if (!p.TryParse(s, out var nv)) return Lang.T(p.Signed && !p.Mapped ? "Số không hợp lệ." : "Số không hợp lệ (cần số dương).");
            // A throwing apply is turned into its message, so the box stays open and shows the
            // error instead of the exception escaping the key handler.
            try { return apply(p, nv); }
            catch (Exception e) { return e.Message; }
        };
        // Tunnel routing lets the box see Enter and Escape before the TextBox handles them itself.
        tb.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                var r = commit(tb.Text);
                // Only a null result closes the box. Otherwise the error shows and the text is
                // selected so the next typing replaces it.
                if (r == null) f.Hide();
                else
                {
                    err.Text = r;
                    err.IsVisible = true;
                    tb.SelectAll();
                }
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                f.Hide();
            }
        }, RoutingStrategies.Tunnel);
        // Focus is posted so it runs after the flyout has finished opening; focusing inside Opened
        // itself may not take.
        f.Opened += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                tb.Focus();
                tb.SelectAll();
            });
        f.Closed += (_, _) =>
        {
            if (Open == f)
            {
                Open = null;
                OpenParam = null;
                openCommit = null;
            }
        };
        Open = f;
        OpenParam = p;
        openCommit = commit;
        // Opening a box ends any pending menu choice, so TestChoose cannot run a second choice
        // from the same menu.
        quietChoose = null;
        QuietChoices = 0;
        if (!Quiet) f.ShowAt(target, true); // kiểm CLI: không dựng Flyout cửa sổ thật
    }

    /// Kiểm tra: áp giá trị đang gõ như Enter trong Flyout
    internal static string TestCommit(string text)
    {
        if (openCommit == null) return "không có ô gõ";
        var r = openCommit(text);
        // Same rule as Enter: state is cleared only on success, and on error the box stays open
        // for another try.
        if (r == null) { if (Open != null && !Quiet) Open.Hide(); Open = null; OpenParam = null; openCommit = null; }
        return r;
    }

    /// Chế độ quiet (kiểm CLI): Edit KHÔNG dựng Flyout cửa sổ thật trên viewport.
    /// Edit chỉ ghi lựa chọn ở đây; test gọi quietChoose.
    internal static bool Quiet;
    static Action<int> quietChoose;
    internal static int QuietChoices; // số lựa chọn của menu pill gần nhất (kiểm)

    /// Test bấm tiếp lựa chọn "Số này trùng nhiều thông số" (chế độ quiet): hiện ô gõ của thông số i
    internal static bool TestChoose(int i)
    {
        if (quietChoose == null) return false;
        quietChoose(i);
        return openCommit != null;
    }

    /// Test đóng flyout (Escape)
    internal static void TestClose()
    {
        if (Open != null) Open.Hide();
        Open = null;
        OpenParam = null;
        openCommit = null;
    }
}
