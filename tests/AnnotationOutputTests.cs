/*
 * Runs annotation and output commands through the console start and checks the saved drawing or
 * its plot. Run makes a new a.dwg in a fresh temporary directory, sends each command as a /c
 * argument, saves, and reopens the file. Every test therefore sees only what its own run saved,
 * and Dispose deletes the directory.
 */
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Annotation and output jobs run from the console start on a drawing the same run makes.
public class AnnotationOutputTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("s6output").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    ACadSharp.CadDocument Run(params string[] commands)
    {
        string a = Path.Combine(dir, "a.dwg");
        // For example Run("X") passes /new a.dwg /c X /save.
        ConsoleJobTests.CoreIn(dir, new[] { "/new", a }.Concat(commands.SelectMany(c => new[] { "/c", c })).Append("/save").ToArray());
        return DalmerixCad.Open(a);
    }

    [Fact]
    public void A_multileader_is_drawn_with_its_leader_and_its_text()
    {
        var doc = Run("MLEADER 0,0 -300,300 Note ");
        // Only primitives owned by the multileader are kept, so both the text and the leader
        // polyline starting at the picked 0,0 must come from it.
        var own = CadScene.From(doc, "t").Scene.Items.Where(p => p.Owner is MultiLeader).ToList();
        Assert.Contains(own, p => p.Kind == PrimKind.Text && p.Text == "Note");
        Assert.Contains(own, p => p.Kind == PrimKind.Poly && p.Pts[0] == 0 && p.Pts[1] == 0);
    }

    [Fact]
    public void A_dimension_number_sits_above_its_line_and_reads_upwards()
    {
        var doc = Run("DIMLINEAR 0,0 1000,0 500,-200", "DIMALIGNED 1000,600 1000,0 1200,300");
        // Picks the one dimension matching f and returns the single MText in its generated block,
        // which holds the number.
        MText Number(Func<Dimension, bool> f) => doc.Entities.OfType<Dimension>().Single(f).Block.Entities.OfType<MText>().Single();
        // Below the object the number stays above the dimension line; a line picked downwards reads upwards, on its left.
        Assert.True(Number(d => d is DimensionLinear).InsertPoint.Y > -200);
        var up = Number(d => d is not DimensionLinear);
        Assert.Equal(Math.PI / 2, up.Rotation, 6);
        Assert.True(up.InsertPoint.X < 1200);
    }

    [Fact]
    public void A_layout_plots_through_the_plot_style_table_beside_its_drawing()
    {
        // pens.ctb: colour 1 plots blue (a table file is "pmzlibcodec", 12 size bytes, then its zlib text).
        var z = new MemoryStream();
        // leaveOpen is true so z can still be read after the zlib stream is disposed and its data
        // flushed.
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true))
            zs.Write("plot_style{\n0{\ncolor=-16776961\n}\n}\n"u8);
        File.WriteAllBytes(Path.Combine(dir, "pens.ctb"), "pmzlibcodec            "u8.ToArray().Concat(z.ToArray()).ToArray());
        var doc = Run("-LAYER M RED C 1 RED ", "CIRCLE 5000,3000 2000", "CTAB Layout1", "MVIEW 20,20 200,150",
            "(vla-put-StyleSheet (vla-get-ActiveLayout (vla-get-ActiveDocument (vlax-get-acad-object))) \"pens.ctb\")");
        using var bmp = Plot.Raster(CadScene.From(doc, "t"), Plot.LayoutPages(doc).Single(), new PlotOpts { DwgDir = dir }, 150);
        // Ink is any pixel whose red or green falls below 250; each must have full blue and equal
        // red and green, so none of the layer's red reaches the plot.
        var ink = bmp.Pixels.Where(c => c.Red < 250 || c.Green < 250).ToList();
        Assert.NotEmpty(ink);
        Assert.All(ink, c => Assert.True(c.Blue == 255 && c.Red == c.Green, c.ToString()));
    }

    [Fact]
    public void A_hatch_picked_inside_a_region_leaves_its_island_out()
    {
        var doc = Run("RECTANG 0,0 1000,1000", "CIRCLE 500,500 200", "HATCH SOLID 100,100 ");
        var paths = doc.Entities.OfType<Hatch>().Single().Paths;
        // The rectangle and the circle island give two paths, and every vertex of the second must
        // lie 200 from 500,500.
        Assert.Equal(2, paths.Count);
        Assert.All(paths[1].Edges.OfType<Hatch.BoundaryPath.Polyline>().Single().Vertices,
            v => Assert.Equal(200, Math.Sqrt((v.X - 500) * (v.X - 500) + (v.Y - 500) * (v.Y - 500)), 6));
    }
}
