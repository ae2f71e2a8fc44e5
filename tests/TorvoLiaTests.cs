using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class TorvoLiaTests
{
    static SheetBox Box(string title, double w, double h) => new SheetBox { X1 = w, Y1 = h, Title = title };

    [Fact]
    public void Pack_puts_small_boxes_side_by_side_and_big_ones_on_own_sheets()
    {
        // A3 drawing area with the 4 mm tolerance: x 17..413, y 61..290 (above the title box).
        // Two 180×100 boxes need 188 mm each with the 8 mm gap, so they share one row.
        var small = new List<SheetBox> { Box("A", 180, 100), Box("B", 180, 100) };
        var s1 = SheetPacker.Pack(small, Paper.Of("A3"), new List<string>());
        Assert.Single(s1);
        Assert.Equal(small[0].PY, small[1].PY, 6);
        Assert.Equal(small[0].PX + 188, small[1].PX, 6);
        // 250×150 leaves 146 mm beside and 79 mm below it: the second one opens a new sheet.
        var big = new List<SheetBox> { Box("C", 250, 150), Box("D", 250, 150) };
        Assert.Equal(2, SheetPacker.Pack(big, Paper.Of("A3"), new List<string>()).Count);
    }
}
