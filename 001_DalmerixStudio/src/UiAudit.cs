using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.VisualTree;

namespace Dalmerix.Studio;

/// <summary>Layout checks of the live window: text cut off by its box, and text with too little contrast.</summary>
internal static class UiAudit
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    static IEnumerable<TextBlock> Texts(Visual? root) => root == null ? Enumerable.Empty<TextBlock>()
        : root.GetVisualDescendants().Prepend(root).OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible && !string.IsNullOrWhiteSpace(t.Text) && t.Bounds.Width > 0);

    /// <summary>
    /// Counts the visible text blocks under root whose text needs more room than they got: wider
    /// than the box on one line, or taller than the box when wrapped. Up to max of them are
    /// described in bad.
    /// </summary>
    public static int Clipped(Control? root, List<string> bad, int max)
    {
        int n = 0;
        foreach (var t in Texts(root))
        {
            var face = new Typeface(t.FontFamily, t.FontStyle, t.FontWeight);
            bool wrap = t.TextWrapping != TextWrapping.NoWrap;
            using var tl = new TextLayout(t.Text, face, t.FontSize, null, textWrapping: wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                maxWidth: wrap ? t.Bounds.Width : double.PositiveInfinity);
            double needW = tl.WidthIncludingTrailingWhitespace, needH = tl.Height;
            var pad = t.Padding;
            double haveW = t.Bounds.Width - pad.Left - pad.Right, haveH = t.Bounds.Height - pad.Top - pad.Bottom;
            bool cut = wrap ? needH > haveH + 1 : needW > haveW + 1;
            if (!cut) continue;
            n++;
            if (bad.Count < max)
                bad.Add("“" + t.Text + "” " + (wrap ? needH.ToString("0", CI) + " > " + haveH.ToString("0", CI) + " cao"
                    : needW.ToString("0", CI) + " > " + haveW.ToString("0", CI) + " rộng"));
        }
        return n;
    }

    /// <summary>
    /// Counts the visible text blocks under root whose WCAG contrast ratio against the nearest
    /// solid background behind them is below min. Up to max of them are described in lines.
    /// </summary>
    public static int Contrast(Control root, double min, List<string> lines, int max)
    {
        int n = 0;
        foreach (var t in Texts(root))
        {
            if (t.Foreground is not ISolidColorBrush fb) continue;
            var bg = Back(t);
            var fg = Over(fb.Color, fb.Opacity * t.Opacity, bg);
            double l1 = Lum(fg), l2 = Lum(bg);
            double ratio = (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
            if (ratio >= min) continue;
            n++;
            if (lines.Count < max)
                lines.Add("“" + t.Text + "” " + ratio.ToString("0.00", CI) + " (" + fg + " trên " + bg + ")");
        }
        return n;
    }

    /// <summary>The first solid background at or above c, laid over what lies behind it when see-through; the
    /// theme's window colour if none.</summary>
    static Color Back(Visual? c)
    {
        for (Visual? v = c; v != null; v = v.GetVisualParent())
        {
            IBrush? b = v switch
            {
                Panel p => p.Background,
                Border bd => bd.Background,
                ContentPresenter cp => cp.Background,
                TextBlock tb => tb.Background,
                _ => null,
            };
            if (b is ISolidColorBrush s && s.Color.A > 0 && s.Opacity > 0)
                return s.Color.A == 255 && s.Opacity >= 1 ? s.Color : Over(s.Color, s.Opacity, Back(v.GetVisualParent()));
        }
        return ThemeAva.Light ? Colors.White : Color.FromRgb(0x1E, 0x23, 0x28);
    }

    static Color Over(Color fg, double opacity, Color bg)
    {
        double a = fg.A / 255.0 * opacity;
        byte Mix(byte f, byte b) => (byte)Math.Round(f * a + b * (1 - a));
        return Color.FromRgb(Mix(fg.R, bg.R), Mix(fg.G, bg.G), Mix(fg.B, bg.B));
    }

    /// <summary>Relative luminance as WCAG 2 defines it.</summary>
    static double Lum(Color c)
    {
        double Ch(byte v) { double s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }
}
