/*
 * Builds a one-glyph shape font in memory, writes it to a fresh temp folder, and checks that
 * lookup, vertical metrics, the drawable-character test and stroke decoding agree with the bytes.
 * The header and index are assembled through a local little-endian helper before the two shape
 * records are appended.
 */
using System.Text;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class ShxFontTests
{
    [Fact]
    public void Find_reads_a_shape_font_and_measures_advance_and_ink_from_its_strokes()
    {
        // Shape 0: font name, above 10, below 2. Shape 'L': pen down, up 8, pen up, down 8,
        // pen down, right 5, pen up, right 1 — two strokes and an advance of 6.
        byte[] info = { (byte)'T', 0, 10, 2, 0, 0 };
        byte[] l = { (byte)'L', 0, 1, 0x84, 2, 0x8C, 1, 0x50, 2, 0x10, 0 };
        var b = new List<byte>(Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\x1A"));
        // Writes the low byte first, then the high byte.
        void U16(int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
        U16(0); U16('L'); U16(2);
        U16(0); U16(info.Length); U16('L'); U16(l.Length);
        b.AddRange(info); b.AddRange(l);
        string dir = Path.Combine(Path.GetTempPath(), "shxtest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "t.shx"), b.ToArray());

        // The given path's folder is not the temp folder; only the file name matches what is
        // there.
        var f = ShxFont.Find(@"C:\Fonts\t.shx", dir);

        Assert.NotNull(f);
        Assert.Equal(10, f.Above);
        Assert.Equal(2, f.Below);
        Assert.True(f.CanDraw("LL") && !f.CanDraw("LX"));
        Assert.Equal(new[] { new double[] { 0, 0, 0, 8 }, new double[] { 0, 0, 5, 0 } }, f.Glyph('L').Strokes);
        // Each L advances 6, so two give 12.
        Assert.Equal(12, f.Advance("LL", false));
        f.Ink("LL", false, out double xa, out double xb, out double yl, out double yh);
        // The second L starts at 6 and its horizontal stroke reaches 6 + 5 = 11; the vertical
        // stroke sets the top at 8.
        Assert.Equal((0.0, 11.0, 0.0, 8.0), (xa, xb, yl, yh));
        Directory.Delete(dir, true);
    }
}
