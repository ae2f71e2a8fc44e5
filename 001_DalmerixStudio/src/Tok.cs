using Avalonia.Media;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Màu chuẩn của giao diện (viết theo giao diện tối; ThemeAva.Map đổi sang giao diện sáng):
/// màu nhấn cam, chữ phụ, nền bảng, đường kẻ, nền rê chuột, và màu biểu tượng theo nhóm lệnh.
/// </summary>
public static class Tok
{
    public static readonly Color Accent = Color.FromRgb(0xE3, 0xA4, 0x43);
    public static readonly Color AccentLightTheme = Color.FromRgb(0xB0, 0x6A, 0x0A);
    public static readonly IBrush AccentBrush = new SolidColorBrush(Accent);
    public static readonly IBrush AccentSoft = new SolidColorBrush(Color.FromArgb(0x40, 0xE3, 0xA4, 0x43));
    public static readonly IBrush AccentSoftHover = new SolidColorBrush(Color.FromArgb(0x58, 0xE3, 0xA4, 0x43));
    public static readonly IBrush HoverSoft = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
    public static readonly IBrush DimBrush = new SolidColorBrush(Color.FromRgb(0x9A, 0xA5, 0xB1));
    public static readonly IBrush PanelBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x2B, 0x31));
    public static readonly IBrush LineBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x42, 0x4B));

    /// <summary>Màu biểu tượng theo nhóm lệnh của UiLayout.Category; nhóm lạ lấy màu "chung".</summary>
    public static SKColor CategorySk(string cat) => cat switch
    {
        "kt" => new SKColor(0x6F, 0xB3, 0xE8),
        "kc" => new SKColor(0xE0, 0x7A, 0x5F),
        "dn" => new SKColor(0x5F, 0xC4, 0xB0),
        "ql" => new SKColor(0xB8, 0x9B, 0xE0),
        "chu" => new SKColor(0xE3, 0xC4, 0x5A),
        "ve" => new SKColor(0xE3, 0xA4, 0x43),
        "sua" => new SKColor(0x8F, 0xC8, 0x6A),
        _ => new SKColor(0xD8, 0xDE, 0xE6),
    };
}
