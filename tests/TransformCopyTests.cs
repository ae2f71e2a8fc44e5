/*
 * Runs console command scripts on a drawing kept in a per-test temp folder, which Dispose deletes,
 * and inspects the entities and dimension picture blocks of the result. The drawing helper hands
 * the commands and this folder to another test class's runner.
 */
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Moving, turning and scaling from the console, the saved file read back.</summary>
public class TransformCopyTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("transformcopy").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    ACadSharp.CadDocument Drawn(params string[] commands) => DraftFixTests.DrawnIn(dir, commands);

    [Fact]
    public void A_moved_turned_or_scaled_dimension_has_its_picture_made_again_at_its_new_place_and_length()
    {
        // L picks the last object and the doubled space ends selection. The first dimension is
        // moved, then turned 90° about 5000,0; the second is scaled ×2 about its start.
        var doc = Drawn("DIMLINEAR 0,0 1000,0 500,300", "MOVE L  0,0 5000,0", "ROTATE L  5000,0 90",
            "DIMLINEAR 0,2000 300,2000 150,2300", "SCALE L  0,2000 2");
        // Sorted by first point: the turned one starts at y 0, the scaled one at y 2000.
        var dims = doc.Entities.OfType<DimensionLinear>().OrderBy(d => d.FirstPoint.Y).ToList();
        // The turned one stands along x = 5000 from y 0 to 1000, its dimension line 300 to the left.
        var turned = dims[0].Block.Entities.OfType<Line>().ToList();
        // Every line's midpoint x lies within 4500..5100.
        Assert.All(turned, l => Assert.InRange(l.StartPoint.X + l.EndPoint.X, 2 * 4500, 2 * 5100));
        // The dimension line sat 300 above 0..1000. Moved to 5000..6000 and turned 90° about
        // 5000,0, it becomes vertical at x 5000 − 300 = 4700 and is 1000 long.
        Assert.Contains(turned, l => Math.Round(l.StartPoint.X) == 4700 && Math.Round(l.EndPoint.X) == 4700
            && Math.Round(Math.Abs(l.EndPoint.Y - l.StartPoint.Y)) == 1000);
        // A length of 300 scaled by 2 reads 600.
        Assert.Equal("600", dims[1].Block.Entities.OfType<MText>().Single().Value);
    }

    [Fact]
    public void A_mirrored_dimension_and_wipeout_stand_across_the_axis_with_the_dimension_picture_made_again()
    {
        var doc = Drawn("DIMLINEAR 0,0 1000,0 500,300", "WIPEOUT 0,0 100,0 100,100 0,100 ", "MIRROR ALL  2000,0 2000,100 C");
        var dim = doc.Entities.OfType<DimensionLinear>().Single();
        // Mirrored about x = 2000, the points 0 and 1000 land at 4000 and 3000.
        Assert.Equal(new[] { 3000.0, 4000.0 }, new[] { dim.FirstPoint.X, dim.SecondPoint.X }.Select(x => Math.Round(x)).Order());
        var lines = dim.Block.Entities.OfType<Line>().ToList();
        Assert.All(lines, l => Assert.InRange(Math.Min(l.StartPoint.X, l.EndPoint.X), 2900, 4100));
        // The mirrored length is still 1000.
        Assert.Equal("1000", dim.Block.Entities.OfType<MText>().Single().Value);
        var w = doc.Entities.OfType<Wipeout>().Single();
        // The wipeout's insert point lands at 4000, the mirror of x 0.
        Assert.Equal(4000, Math.Round(w.InsertPoint.X));
    }

    [Fact]
    public void A_copy_keeps_the_drawing_order_of_its_originals_and_carries_a_hatch_pattern_with_it()
    {
        // The wipeout over the line is chosen first, the line second.
        var doc = Drawn("LINE -50,50 150,50 ", "WIPEOUT 0,0 100,0 100,100 0,100 ", "COPY 100,10 140,50  0,0 1000,0 ",
            "RECTANG 0,500 100,600", "HATCH ANSI31 S20 50,550 ", "COPY L  0,0 1000,0 ");
        // Only the copies lie past x 500. They must come in the originals' order, line then
        // wipeout, not in the order they were picked.
        Assert.Equal(new[] { "Line", "Wipeout" }, doc.Entities.Where(e => e is Line { StartPoint.X: > 500 } or Wipeout { InsertPoint.X: > 500 })
            .Select(e => e.GetType().Name));
        var pats = doc.Entities.OfType<Hatch>().Select(h => h.Pattern.Lines[0].BasePoint.X).Order().ToList();
        // The copied hatch's pattern base point moves by the same 1000 as the hatch.
        Assert.Equal(pats[0] + 1000, pats[1], 6);
    }

    [Fact]
    public void Wipeouts_are_selected_moved_and_copied_with_the_rest()
    {
        // Moved up 500, then copied 1000 to the right, the wipeouts sit at 0,500 and 1000,500.
        var doc = Drawn("LINE -50,50 150,50 ", "WIPEOUT 0,0 100,0 100,100 0,100 ", "MOVE ALL  0,0 0,500", "COPY ALL  0,0 1000,0 ");
        Assert.Equal(new[] { "0,500", "1000,500" },
            doc.Entities.OfType<Wipeout>().Select(w => w.InsertPoint.X + "," + w.InsertPoint.Y).OrderBy(s => s));
    }

    [Fact]
    public void An_undone_copy_of_a_dimension_takes_its_picture_block_with_it_and_a_redo_brings_it_back()
    {
        // Undo alone leaves one dimension; undo then redo leaves two.
        foreach (var (redo, count) in new[] { (false, 1), (true, 2) })
        {
            File.Delete(Path.Combine(dir, "a.dwg"));
            var doc = Drawn(new[] { "DIMLINEAR 0,0 1000,0 500,300", "COPY L  0,0 0,2000 ", "U" }.Concat(redo ? ["REDO"] : []).ToArray());
            var used = doc.Entities.OfType<Dimension>().Select(d => d.Block.Name).ToList();
            Assert.Equal(count, used.Count);
            // The *D blocks in the table must be exactly those the dimensions use. Undo therefore
            // drops the copy's picture block, and redo restores it.
            Assert.Equal(used.Order(), doc.BlockRecords.Select(b => b.Name).Where(n => n.StartsWith("*D")).Order());
        }
    }
}
