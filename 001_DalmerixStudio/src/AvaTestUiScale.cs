/*
 * Checks, inside a running Avalonia main window, that the theme follows the operating system and
 * that a 125 % UI scale behaves correctly, reporting every check through the Ok callback as a pass
 * flag plus a message. Run first judges the brightness of the window and canvas backgrounds, then
 * records the sizes of the scaled parts, the menu popup, a context menu and a test dialog at 100
 * %. It switches to 125 %, measures everything again and compares each size against 1.25 times its
 * baseline. It then checks the stored UI state file and returns to 100 %. Pump delays between
 * steps give layout and popups time to settle, and the finally block puts back the original dialog
 * hook and scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Hai phép thử cho bản giao diện Avalonia:
///   — CHỦ ĐỀ theo hệ điều hành: độ sáng nền cửa sổ, nền khung vẽ và số chổi đổi màu;
///   — CỠ GIAO DIỆN 125 %: phần quanh khung vẽ, menu và hộp thoại phóng theo cỡ, khung vẽ giữ
///     điểm ảnh thật, cỡ được nhớ và trở về 100 % như cũ.
/// </summary>
internal static class AvaTestUiScale
{
    /// <summary>
    /// Run sets this; the dialog hook reads it to choose where the drop-down screenshot goes,
    /// falling back to the temp folder when it is null.
    /// </summary>
    static string? shotDir;
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with at most two decimals in invariant culture, e.g. 1.256 gives "1.26" and 100
    /// gives "100".
    /// </summary>
    static string F(double v) => v.ToString("0.##", CI);
    /// <summary>
    /// Relative tolerance check; false whenever b ≤ 0, so a baseline left at default 0 always
    /// fails. Example: a=126, b=100×1.25=125 gives |126/125−1|=0.008 ≤ 0.06, so true.
    /// </summary>
    static bool Near(double a, double b, double tol = 0.06) => b > 0 && Math.Abs(a / b - 1) <= tol;
    /// <summary>
    /// Awaiting this delay on the UI thread lets layout and rendering run before the caller
    /// measures.
    /// </summary>
    static Task Pump(int ms) => Task.Delay(ms);

    /// <summary>
    /// Builds a diagnostic line that walks up to four visual ancestors of the view and lists each
    /// ancestor's other visible children with their widths; it appears only in the message of the
    /// canvas-shrink check.
    /// </summary>
    static string Around(MainWindow w)
    {
        var b = new StringBuilder($"cửa sổ {F(w.Bounds.Width)} × {F(w.Bounds.Height)}");
        Visual? c = w.View;
        for (int i = 0; i < 4 && c != null; i++)
        {
            var next = c.GetVisualParent();
            if (next == null) break;
            b.Append($" ‖ {next.GetType().Name}:");
            // Excludes the child the walk came up from, so only its siblings are listed.
            foreach (var sib in next.GetVisualChildren().OfType<Control>().Where(x => x.IsVisible && !ReferenceEquals(x, c)))
                b.Append($" {sib.GetType().Name}{(string.IsNullOrEmpty(sib.Name) ? "" : "#" + sib.Name)}={F(sib.Bounds.Width)}");
            c = next;
        }
        return b.ToString();
    }

    /// <summary>Cỡ vùng khách của cửa sổ chủ (popup) chứa phần tử; 0 nếu không có
    /// hoặc phần tử nằm trong cửa sổ chính.</summary>
    static Size HostSize(Control? c)
    {
        var h = c == null ? null : TopLevel.GetTopLevel(c);
        // A popup hosted in the main window itself reports 0×0, which Near then treats as a
        // failure.
        return h == null || h is MainWindow ? default : h.ClientSize;
    }

    /// <summary>
    /// Opens the first visible top-level menu item that has children, measures the host of its
    /// popup and closes it; returns 0×0 when no such item exists or the popup did not open.
    /// </summary>
    static async Task<Size> MenuPopupSize(MainWindow w)
    {
        var top = w.MainMenuForTest.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsVisible && m.ItemCount > 0);
        if (top == null) return default;
        top.Open();                                    // popup dựng cỡ NỘI DUNG: chờ vẽ xong
        await Pump(250);
        var popup = top.GetVisualDescendants().OfType<Popup>().FirstOrDefault();
        var s = popup != null && popup.IsOpen ? HostSize(popup.Child) : default;
        top.Close();
        // Waits for the close to take effect so the next measurement does not see this popup.
        await Pump(120);
        return s;
    }

    /// <summary>
    /// Builds a fresh three-item context menu, the third with a submenu, opens it over the view and
    /// measures its host. Exceptions go to err instead of propagating, and the size then stays 0×0.
    /// </summary>
    static async Task<Size> ContextSize(MainWindow w, Action<string> err)
    {
        var cm = new ContextMenu();
        foreach (var h in new[] { "Thử cỡ giao diện một", "Hai", "Ba ▸" }) cm.Items.Add(new MenuItem { Header = h });
        ((MenuItem)cm.Items[2]!).Items.Add(new MenuItem { Header = "Mục con" });
        var s = default(Size);
        try
        {
            cm.Open(w.View);
            await Pump(250);
            s = HostSize(cm);
            cm.Close();
            await Pump(120);
        }
        catch (Exception ex) { err($"{ex.GetType().Name}: {ex.Message}"); }
        return s;
    }

    /// <summary>Cỡ hộp thoại con và cỡ danh sách xổ bên trong nó; hộp tự đóng sau khi đo.</summary>
    static async Task<Tuple<Size, Size>> DialogSizes(MainWindow w)
    {
        var dlg = default(Size);  var drop = default(Size);
        // The hook is installed before AvaUi.Form is called; dlg and drop are read after Form
        // returns, so the results depend on the hook having run by then.
        AvaUi.DialogShown = async d =>
        {
            await Pump(150);
            dlg = d.ClientSize;
            var cb = d.GetVisualDescendants().OfType<ComboBox>().FirstOrDefault();
            if (cb != null)
            {
                cb.IsDropDownOpen = true;
                await Pump(250);
                var pop = cb.GetVisualDescendants().OfType<Popup>().FirstOrDefault();
                if (pop != null && pop.IsOpen)
                {
                    drop = HostSize(pop.Child);
                    try
                    {
                        var top = TopLevel.GetTopLevel(pop.Child!)!;
                        // Pixel size is client size times render scaling, e.g. 200×100 at scaling
                        // 1.5 gives a 300×150 bitmap at 144 dpi.
                        double sc = top.RenderScaling;
                        using var rtb = new RenderTargetBitmap(
                            new PixelSize((int)(top.ClientSize.Width * sc), (int)(top.ClientSize.Height * sc)),
                            new Avalonia.Vector(96 * sc, 96 * sc));
                        rtb.Render(top);
                        rtb.Save(Path.Combine(shotDir ?? Path.GetTempPath(), $"uiscale_drop_{Math.Round(UiScaleAva.K * 100)}.png"));
                    }
                    catch { }
                }
                cb.IsDropDownOpen = false;
                await Pump(100);
            }
            // Closes the dialog through its button named "cancel"; Close below is only used when
            // the dialog is still visible afterwards.
            var cancel = d.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Name == "cancel");
            if (cancel != null)
                cancel.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            if (d.IsVisible) d.Close();
        };
        AvaUi.Form("Thử cỡ giao diện", new[] { SimpleForm.Field.Num("a", "Chiều dài", 1200, null), SimpleForm.Field.Pick("b", "Kiểu", 1, "Một", "Hai", "Ba", "Bốn") },
            new Dictionary<string, string>(), "Hộp thử cỡ giao diện", null);
        // Cleared here; Run also restores the hook it saved, in its finally block.
        AvaUi.DialogShown = null;
        return Tuple.Create(dlg, drop);
    }

    public static async Task Run(MainWindow w, string dir, StringBuilder log, Action<bool, string> Ok)
    {
        shotDir = dir;
        // Weighted luma in 0..1, e.g. white gives 1.0 and a grey of 32,32,32 gives about 0.125.
        double BgLight(Color c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
        var win = w.Background as ISolidColorBrush;
        // -1 for a non-solid brush makes both theme branches fail, since light needs > 0.75 and
        // dark needs ≥ 0.
        double bg = win != null ? BgLight(win.Color) : -1;
        double scene = (0.299 * SceneRenderer.Background.Red + 0.587 * SceneRenderer.Background.Green + 0.114 * SceneRenderer.Background.Blue) / 255;
        // Light passes with a background above 0.75 and more than 50 mapped brushes; dark passes
        // with a background below 0.25 and none mapped. In both cases the canvas background must
        // stay below 0.3.
        Ok((ThemeAva.Light ? bg > 0.75 && ThemeAva.Mapped > 50 : bg >= 0 && bg < 0.25 && ThemeAva.Mapped == 0) && scene < 0.3,
            $"chủ đề {(ThemeAva.Light ? "SÁNG" : "tối")}: nền cửa sổ độ sáng {F(bg)}, khung vẽ {F(scene)}, chổi đổi màu {ThemeAva.Mapped}, Fluent {Application.Current!.ActualThemeVariant}");

        // Starting scale, restored in finally.
        int keep = w.UiScalePct;
        var errs = new List<string>();
        var shown = AvaUi.DialogShown; // TRẢ LẠI (hộp test cỡ giao diện đặt tự hủy vào đây)
        try
        {
            // All baselines are taken at 100 %, whatever scale the window started at.
            if (keep != 100) { w.SetUiScale(100); await Pump(400); }
            w.UpdateLayout();
            await Pump(200);              // ÔN ĐỊNH cỡ: xổ vẽ LẦN ĐẦU cho cỡ nội dung, mọi phép đo
            w.UpdateLayout();             // dưới đây phải nhìn CỞ GIAO DIỆN, không lẫn cỡ đã bắt ngược
            var parts = w.ScaledPartsForTest;
            var h100 = parts.Select(p => p.Bounds.Height).ToArray();   // phần quanh khung: CAO theo cỡ
            var w100 = parts.Select(p => p.Bounds.Width).ToArray();    //   giao diện, bảng bên phải: RỘNG
            double view100 = w.View.Bounds.Height, viewW100 = w.View.Bounds.Width;
            var around100 = Around(w);

            var m100 = await MenuPopupSize(w);
            var c100 = await ContextSize(w, errs.Add);
            var d100 = await DialogSizes(w);

            w.SetUiScale(125);
            await Pump(700);
            // The same parts list is re-read after the switch, so index i refers to the same
            // control at both scales.
            var h = parts.Select(p => p.Bounds.Height).ToArray();
            var miss = new List<string>();
            for (int i = 0; i < parts.Count; i++)
            {
                var nm = DockPanel.GetDock(parts[i]);
                // Hidden parts are skipped, so they never count as misses.
                if (!parts[i].IsVisible) continue;
                if (nm == Dock.Right)                       // bảng bên phải: đo RỘNG theo cỡ giao diện,
                {                                          // không đo cao
                    if (!Near(parts[i].Bounds.Width, w100[i] * 1.25, 0.06))
                        miss.Add($"bảng rộng {F(w100[i])} → {F(parts[i].Bounds.Width)}");
                }
                else if (h100[i] > 0 && !Near(h[i], h100[i] * 1.25, 0.06))
                    miss.Add($"{nm} cao {F(h100[i])} → {F(h[i])}");
            }
            // Passing also requires at least six scaled parts.
            Ok(parts.Count >= 6 && miss.Count == 0,
                $"cỡ giao diện 125 %: {parts.Count} phần quanh khung vẽ co giãn (cao {string.Join(" / ", h100.Select(F))} → {string.Join(" / ", h.Select(F))})" +
                (miss.Count > 0 ? " — SAI: " + string.Join("; ", miss) : ""));

            // KHUNG VẼ phải GIỮ NGUYÊN điểm ảnh thật (không bị biến đổi phóng) và nhỏ lại
            // nhường chỗ cho phần quanh nó
            var inv = w.View.TransformToVisual(w);
            // Diagonal entries of 1 mean no scale transform between the view and the window; a
            // null transform counts as not plain.
            bool plain = inv.HasValue && Math.Abs(inv.Value.M11 - 1) < 1e-9 && Math.Abs(inv.Value.M22 - 1) < 1e-9;
            // The canvas must shrink by more than 10 units on both axes to make room for the
            // enlarged parts around it.
            Ok(plain && w.View.Bounds.Height < view100 - 10 && w.View.Bounds.Width < viewW100 - 10,
                $"khung vẽ GIỮ điểm ảnh thật (không biến đổi: {plain}), nhỏ lại theo phần quanh nó: " +
                $"{F(viewW100)} × {F(view100)} → {F(w.View.Bounds.Width)} × {F(w.View.Bounds.Height)}" +
                (w.View.Bounds.Width >= viewW100 - 10 ? $" — 100 %: {around100} | 125 %: {Around(w)}" : ""));

            var m125 = await MenuPopupSize(w);
            // Width gets a wider tolerance (12 %) than height (8 %).
            Ok(Near(m125.Height, m100.Height * 1.25, 0.08) && Near(m125.Width, m100.Width * 1.25, 0.12),
                $"menu xổ thanh menu: {F(m100.Width)} × {F(m100.Height)} → {F(m125.Width)} × {F(m125.Height)}");
            var c125 = await ContextSize(w, errs.Add);
            var c125b = await ContextSize(w, errs.Add);
            // errs collects failures from all three ContextSize calls, including the 100 % one;
            // the second 125 % opening must match the first within 1 %.
            Ok(errs.Count == 0 && Near(c125.Height, c100.Height * 1.25, 0.08) && Near(c125b.Height, c125.Height, 0.01),
                $"menu chuột phải (mở 2 lần): {F(c100.Width)} × {F(c100.Height)} → {F(c125.Width)} × {F(c125.Height)} / {F(c125b.Width)} × {F(c125b.Height)}" +
                (errs.Count > 0 ? " — LỖI: " + string.Join("; ", errs) : ""));
            var d125 = await DialogSizes(w);
            Ok(Near(d125.Item1.Height, d100.Item1.Height * 1.25, 0.08) && Near(d125.Item1.Width, d100.Item1.Width * 1.25, 0.08),
                $"hộp thoại: {F(d100.Item1.Width)} × {F(d100.Item1.Height)} → {F(d125.Item1.Width)} × {F(d125.Item1.Height)}");
            // Only the height of the drop-down list is compared.
            Ok(Near(d125.Item2.Height, d100.Item2.Height * 1.25, 0.10),
                $"danh sách xổ trong hộp: {F(d100.Item2.Width)} × {F(d100.Item2.Height)} → {F(d125.Item2.Width)} × {F(d125.Item2.Height)}");
            try { using var shot = w.CaptureForReport(); shot?.Save(Path.Combine(dir, "ava_uiscale125.png")); } catch { }

            // Nhớ cỡ giao diện — cùng file/khóa với bản WPF
            bool saved = w.SaveUiState();
            // Takes the first line that starts with the key and requires it to be exactly
            // "cogiaodien=125".
            var line = File.Exists(MainWindow.UiStatePath)
                ? File.ReadAllLines(MainWindow.UiStatePath).FirstOrDefault(l => l.StartsWith("cogiaodien="))
                : null;
            Ok(saved && line == "cogiaodien=125", $"nhớ cỡ giao diện (giaodien.txt của bài thử, khóa chung bản WPF): " +
                     $"{line ?? "không có"}");

            w.SetUiScale(100);                            // về 100 % — các phép sau không bị méo
            await Pump(500);
            var hBack = parts.Select(p => p.Bounds.Height).ToArray();
            // After returning, each visible part and the view height must lie within 1.5 units of
            // their 100 % values.
            Ok(Enumerable.Range(0, parts.Count).All(i => !parts[i].IsVisible || Math.Abs(hBack[i] - h100[i]) < 1.5) &&
               Math.Abs(w.View.Bounds.Height - view100) < 1.5, "về 100 %: cao " + string.Join(" / ", hBack.Select(F)));
            // Writes the state again so the stored scale is the 100 % one.
            w.SaveUiState();
        }
        catch (Exception ex) { Ok(false, "cỡ giao diện: LỖI " + ex); }
        finally
        {
            AvaUi.DialogShown = shown;
            // Restores the starting scale only when it differs, avoiding an extra relayout.
            if (w.UiScalePct != keep) w.SetUiScale(keep);
        }
    }
}
