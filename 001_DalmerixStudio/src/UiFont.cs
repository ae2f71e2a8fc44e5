using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Phông giao diện: Segoe UI khi máy có, không thì Inter đi kèm chương trình; phông đơn cách cho
/// dòng lệnh và ô sửa mã.
/// </summary>
public static class UiFont
{
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, DejaVu Sans Mono, Menlo, monospace");

    /// <summary>Đặt phông mặc định cho mọi control của ứng dụng.</summary>
    public static void Install(Application app)
        => app.Resources["ContentControlThemeFontFamily"] = FontFamily.Parse(ThemeAva.DefaultFont);

    /// <summary>Face mà giao diện sẽ dùng: Segoe UI nếu máy cài, không thì Inter.</summary>
    public static string Face()
    {
        using var t = SKTypeface.FromFamilyName("Segoe UI");
        return t != null && t.FamilyName == "Segoe UI" ? "Segoe UI" : "Inter";
    }

    /// <summary>--uifont &lt;nhãn&gt;: in nhãn và face giao diện đã nạp.</summary>
    public static int Check(string label)
    {
        Console.WriteLine(label + ": " + Face());
        return 0;
    }
}
