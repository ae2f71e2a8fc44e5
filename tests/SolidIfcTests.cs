using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Dalmerix.Studio.Tests;

// 3D solids, IFC import and the render's ground, run from the console start on a drawing the same run makes.
public class SolidIfcTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("solidifc").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Core(params string[] args) => ConsoleJobTests.CoreIn(dir, args);

    internal static string Root()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Dalmerix.slnx"))) d = d.Parent;
        return d.FullName;
    }

    [Fact]
    public void A_through_cylinder_subtracted_from_a_cube_leaves_the_cube_less_the_cylinder()
    {
        // 1 m³ less π · 0.2² · 1 = 0.874 m³ (the cylinder faceted at 7.5°: 0.8747).
        string log = Core("/new", Path.Combine(dir, "a.dwg"), "/c", "BOX 6000,0 7000,1000 1000", "/c", "(setq a (entlast))",
            "/c", "CYLINDER 6500,500 200 1500", "/c", "(setq b (entlast))", "/c", "(command \"SUBTRACT\" a \"\" b \"\")");
        var m = Regex.Match(log, @"SUBTRACT: .*thể tích ([0-9.]+) m³");
        Assert.True(m.Success, log);
        Assert.Equal(0.8747, double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 3);
    }

    [Fact]
    public void Ifc_walls_import_as_walls_with_their_thickness_and_the_column_as_a_column()
    {
        string log = Core("/new", Path.Combine(dir, "a.dwg"), "/c", "IFCDCAD " + Path.Combine(Root(), "tests", "Revit", "house.ifc") + " 0,0",
            "/c", "(setq s (ssget \"X\" (list (cons 0 \"REGION\"))))",
            "/c", "(list (assoc -3 (entget (ssname s 0) (list \"KT_QTY\"))) (assoc -3 (entget (ssname s 1) (list \"KT_QTY\"))))");
        Assert.Contains("2 tường, 1 cột", log);
        Assert.Equal(2, Regex.Matches(log, @"\(1000 \. ""T200""\)").Count);
    }

    [Fact]
    public void The_render_lays_the_ground_at_the_house_and_not_at_the_pile_tips()
    {
        // Footings, tie beams and piles of the sample (MAU) under a walled storey at 0; the ground floor slab's
        // underside is at -120 and the piles reach -13.7 m. Seen from 1 m up, a ray hits the ground 800 south of
        // the axis, inside the model's bounds (bare earth); a ground at the pile tips would be met beyond them (grass).
        string dwg = Path.Combine(dir, "h.dwg"), scr = Path.Combine(dir, "h.scr");
        File.WriteAllLines(scr, new[]
        {
            "-TANG THEM MONG -1.5 THEM T1 0 VUNG MONG -3000,-3000 20000,12000 0,0 VUNG T1 27000,-3000 50000,12000 30000,0 ",
            "MAU", "WALL 30000,0 44700,0 44700,9000 30000,9000 C",
        });
        Core("/new", dwg, "/s", scr, "/save");
        var doc = DalmerixCad.Open(dwg);
        var cam = new KtRender3D.RenderCam { Eye = new[] { 5700.0, -500, 1000 }, Target = new[] { 5700.0, -800, -120 } };
        KtRender3D.Perspective(new CadEditor(doc, CadScene.From(doc, "t")), Path.Combine(dir, "h.png"), 0, -20000, 100, cam);
        int px = KtRayRender.LastPixels[150 * 450 + 225], r = px >> 16 & 255, g = px >> 8 & 255;
        Assert.True(g < 1.1 * r, r + " " + g);
    }
}
