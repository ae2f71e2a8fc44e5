using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KtSectionTests
{
    static double Run(string f, params (string, double)[] vals)
    {
        var d = vals.ToDictionary(v => v.Item1, v => v.Item2, StringComparer.OrdinalIgnoreCase);
        return new KtFamily.Expr(f).Run(n => d.TryGetValue(n, out var v) ? v : throw new KeyNotFoundException(n));
    }

    [Fact]
    public void Family_formulas_keep_precedence_names_and_lazy_if()
    {
        Assert.Equal(7, Run("1 + 2*3"));
        // A leading minus binds before the power, and only one '^' is taken.
        Assert.Equal(4, Run("-2^2"));
        Assert.Equal(1100, Run("[Vách giữa] + W/2", ("Vách giữa", 100), ("W", 2000)));
        Assert.Equal(1, Run("N >= 2 && W <> 0", ("N", 2), ("W", 900)));
        Assert.Equal(0, Run("N >= 3 || W < 900", ("N", 2), ("W", 900)));
        // The branch not taken is not evaluated, so its division by zero does not throw.
        Assert.Equal(5, Run("if(W > 1000, 1/0, 5)", ("W", 500)));
        Assert.Throws<DivideByZeroException>(() => Run("if(W > 1000, 1/0, 5)", ("W", 1500)));
        Assert.Equal(new[] { "H", "W" }, new KtFamily.Expr("max(W, H) + sin(30)").Refs.OrderBy(n => n));
    }

    [Fact]
    public void Family_formulas_refuse_broken_text()
    {
        Assert.Throws<FormatException>(() => new KtFamily.Expr("1 +"));
        Assert.Throws<FormatException>(() => new KtFamily.Expr("(W + 1"));
        Assert.Throws<FormatException>(() => new KtFamily.Expr("W 2"));
        Assert.Throws<FormatException>(() => new KtFamily.Expr("abs(1, 2)"));
    }

    [Fact]
    public void Roof_options_come_back_from_the_tag_and_feed_the_roof_builder()
    {
        var o = new RoofOpt();
        o.SetKind(1);
        // Kind 1 takes its own defaults from RoofIn.Default.
        Assert.Equal(22, o.Pitch);
        Assert.Equal(900, o.Over);
        o.Gable = true; o.ZWall = 6600.5; o.Dx = -1200; o.Struct = 1; o.Mbtd = true;
        var back = RoofOpt.Parse(o.Save());
        Assert.Equal((1, 22.0, 900.0, true, 6600.5, -1200.0, 1, true), (back.Kind, back.Pitch, back.Over, back.Gable, back.ZWall, back.Dx, back.Struct, back.Mbtd));
        // Text without options gives the default roof.
        var def = RoofOpt.Parse(null);
        Assert.Equal((2, 35.0, 600.0, false), (def.Kind, def.Pitch, def.Over, def.Gable));
        var wall = new List<RP> { new RP(0, 0), new RP(8000, 0), new RP(8000, 6000), new RP(0, 6000) };
        var r = RoofGeo.Build(back.In(wall));
        Assert.Equal(6600.5, r.ZWall, 6);
        Assert.NotEmpty(r.Faces);
    }

    [Fact]
    public void Close_axes_pushed_to_the_second_row_each_drop_one_step()
    {
        // At 1:100 the step is 1100: the axes at 1500 and 5500 sit within it of their neighbours.
        var stag = KtSection.AxStagger(new List<double> { 1000, 1500, 5000, 5500 }, new List<string> { "1", "2", "3", "4" }, 100);
        Assert.Equal(new[] { 0, 1100, 0, 1100.0 }, stag);
    }

    [Fact]
    public void A_cut_starting_in_the_neighbouring_storeys_region_is_taken_on_the_storey_of_its_midpoint()
    {
        var doc = DalmerixCad.NewDocument();
        var ctl = new EditController();
        ctl.Attach(new CadEditor(doc, CadScene.From(doc, "t")), new ViewXf { W = 1000, H = 800 });
        // Two storey plans side by side, regions touching; a column only on T1, at 5000.
        TorvoLiaCmdTests.Type(ctl, "-TANG", "THEM", "T1", "0", "VUNG", "T1", "0,0", "10000,8000", "",
            "THEM", "T2", "3.3", "VUNG", "T2", "10000,0", "20000,8000", "", "");
        var col = new ACadSharp.Entities.LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-COT") };
        foreach (var (x, y) in new[] { (4890.0, 3890.0), (5110, 3890), (5110, 4110), (4890, 4110) }) col.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(x, y)));
        ctl.Ed.AddEntities(new List<ACadSharp.Entities.Entity> { col }, "cột");
        // Drawn across T2 from 1000 short of its region: T1 is cut at -1000 … 9000 and meets the column.
        var pm = new KtSection.In { V = KtSection.Defaults(), P1 = new[] { 9000, 4000.0 }, P2 = new[] { 19000, 4000.0 }, VV = new[] { 0, 1.0 }, PZ = new[] { 0, -30000.0 } };
        Assert.Null(KtSection.Build(doc, pm).Err);
    }
}
