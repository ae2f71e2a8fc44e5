using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Chủ đề giao diện sáng / tối. Màu viết sẵn trong mã là màu của giao diện tối; ở giao diện sáng
/// chúng được đảo độ sáng (giữ sắc), trừ màu dữ liệu (màu lớp, màu bản vẽ) đánh dấu bằng Data.
/// </summary>
public static class ThemeAva
{
    public const string DefaultFont = "Segoe UI, fonts:Inter#Inter, $Default";
    public static bool Light;
    /// <summary>Theo sáng / tối của hệ điều hành.</summary>
    public static bool Auto = true;
    public static string UiFont = DefaultFont;
    /// <summary>Số chổi đã đổi sang màu giao diện sáng.</summary>
    public static int Mapped;
    private static readonly ConditionalWeakTable<IBrush, object> data = new();
    private static bool installed;

    /// <summary>
    /// Đọc chude (hethong / sang / toi) và phong_ava từ giaodien.txt; Studio dùng thư mục riêng của nó.
    /// </summary>
    public static void LoadSaved(string[] args)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio");
            if (args != null && (args.Contains("--studio") || args.Contains("--studio-run"))) dir = Path.Combine(dir, "studio");
            var f = Path.Combine(dir, "giaodien.txt");
            if (!File.Exists(f)) return;
            foreach (var line in File.ReadAllLines(f))
            {
                var kv = line.Split('=', 2);
                if (kv.Length != 2) continue;
                string k = kv[0].Trim(), v = kv[1].Trim();
                if (k == "chude") { Auto = v == "hethong"; Light = v == "sang"; }
                else if (k == "phong_ava" && v.Length > 0) UiFont = v;
            }
        }
        catch { }
    }

    /// <summary>Màu dữ liệu: giữ nguyên ở mọi chủ đề.</summary>
    public static IBrush Data(IBrush b)
    {
        if (b != null) data.AddOrUpdate(b, null);
        return b;
    }

    /// <summary>Chổi của giao diện tối → chổi tương ứng của chủ đề đang dùng.</summary>
    public static IBrush Map(IBrush b)
    {
        if (!Light || b is not ISolidColorBrush s || data.TryGetValue(b, out _)) return b;
        Mapped++;
        var c = Flip(s.Color.R, s.Color.G, s.Color.B);
        return new SolidColorBrush(Color.FromArgb(s.Color.A, c.r, c.g, c.b), s.Opacity);
    }

    /// <summary>Màu Skia của giao diện tối → màu của chủ đề đang dùng.</summary>
    public static SKColor Sk(SKColor c)
    {
        if (!Light) return c;
        var f = Flip(c.Red, c.Green, c.Blue);
        return new SKColor(f.r, f.g, f.b, c.Alpha);
    }

    /// <summary>
    /// Ở giao diện sáng: mỗi cửa sổ khi nạp được duyệt một lượt, màu nền, viền, chữ đặt thẳng trên
    /// control được đổi qua Map.
    /// </summary>
    public static void Install()
    {
        if (!Light || installed) return;
        installed = true;
        Window.LoadedEvent.AddClassHandler<Window>((w, _) => MapTree(w),
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Text coloured once the window is up (the selected ribbon tab …) is mapped as it is set.
        TextBlock.ForegroundProperty.Changed.AddClassHandler<TextBlock>((t, _) => { if (t.IsLoaded) Swap(t, TextBlock.ForegroundProperty, true); });
    }

    private static void MapTree(Visual root)
    {
        foreach (var v in root.GetSelfAndVisualDescendants())
        {
            if (v is Panel p) Swap(p, Panel.BackgroundProperty);
            if (v is Border bd) { Swap(bd, Border.BackgroundProperty); Swap(bd, Border.BorderBrushProperty); }
            if (v is TextBlock tb) Swap(tb, TextBlock.ForegroundProperty, true);
            if (v is TemplatedControl tc) { Swap(tc, TemplatedControl.BackgroundProperty); Swap(tc, TemplatedControl.ForegroundProperty, true); Swap(tc, TemplatedControl.BorderBrushProperty); }
        }
    }

    /// <summary>Only values set on the control itself are mapped; style and theme values stay, and so
    /// does a colour already chosen for the light theme (dark text, light fill).</summary>
    private static void Swap(AvaloniaObject o, AvaloniaProperty<IBrush> prop, bool text = false)
    {
        if (Avalonia.Diagnostics.AvaloniaObjectExtensions.GetDiagnostic(o, prop).Priority != Avalonia.Data.BindingPriority.LocalValue
            || o.GetValue(prop) is not IBrush b) return;
        if (b is ISolidColorBrush sc && Math.Max(sc.Color.R, Math.Max(sc.Color.G, sc.Color.B)) + Math.Min(sc.Color.R, Math.Min(sc.Color.G, sc.Color.B)) < 255 == text) return;
        var m = Map(b);
        if (!ReferenceEquals(m, b)) { o.SetValue(prop, m); Data(m); }
    }

    /// <summary>
    /// Đảo độ sáng HSL, giữ sắc và độ bão hòa: với L' = 1 - L độ đậm màu không đổi, nên mỗi kênh
    /// chỉ dời thêm 1 - 2L. Màu nhấn lấy màu nhấn của giao diện sáng (Tok.AccentLightTheme).
    /// </summary>
    private static (byte r, byte g, byte b) Flip(byte r, byte g, byte b)
    {
        if (r == Tok.Accent.R && g == Tok.Accent.G && b == Tok.Accent.B) return (Tok.AccentLightTheme.R, Tok.AccentLightTheme.G, Tok.AccentLightTheme.B);
        int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        int shift = 255 - (max + min);
        byte Ch(int x) => (byte)Math.Clamp(x + shift, 0, 255);
        return (Ch(r), Ch(g), Ch(b));
    }
}
