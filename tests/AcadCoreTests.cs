using ACadSharp;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class AcadCoreTests
{
    [Fact]
    public void Index_colours_map_to_their_rgb_and_back()
    {
        Assert.Equal(new byte[] { 255, 0, 0 }, Color.GetIndexRGB(1));
        Assert.Equal(new byte[] { 255, 127, 0 }, Color.GetIndexRGB(30));
        Assert.Equal(new byte[] { 204, 102, 102 }, Color.GetIndexRGB(13));
        Assert.Equal(new byte[] { 0, 0, 255 }, Color.GetIndexRGB(170));
        Assert.Equal(30, Color.ApproxIndex(250, 130, 5));
        var c = new Color((short)5);
        Assert.Equal(new byte[] { 0, 0, 255 }, new[] { c.R, c.G, c.B });
        Assert.False(c.IsTrueColor);
    }

    [Fact]
    public void True_colour_keeps_its_rgb_apart_from_the_index_values()
    {
        var c = Color.FromTrueColor(0x102030);
        Assert.True(c.IsTrueColor);
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, new[] { c.R, c.G, c.B });
        Assert.Equal(0x102030, c.TrueColor);
        Assert.False(c.IsByLayer || c.IsByBlock);
        Assert.NotEqual(new Color((short)0x30), new Color(0, 0, 0x30));
        Assert.True(Color.ByLayer.IsByLayer && Color.ByBlock.IsByBlock);
    }
}
