/*
 * The tests render a wall for print and for screen after VG changes, and count a section's seen
 * lines with and without a linked copy of the same house. They also render a night perspective and
 * pick a house front for material styles. House builds the console's town-house template, then
 * opens it with an editor and controller. Dispose resets the static licence state and deletes the
 * scratch folder.
 */
using System.Text.RegularExpressions;
using SkiaSharp;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Jobs of the Arch5, Team2 and Light self-checks: the printed ink of a wall, a section with a linked model,
/// the sun of a rendered perspective and the front side of a house for material styles.</summary>
[Collection("Gfx3D state")]
public class SelfCheckArchTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a scratch folder of its own.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("selfarch").FullName;

    public void Dispose()
    {
        LorlefenLic.Platform = null;
        LorlefenLic.Enforce = false;
        LorlefenLic.Reset();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_print_lays_white_paper_under_the_ink_and_a_VG_wall_weight_prints_wider_and_a_VG_colour_shows()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "in"));
        var c = new EditController();
        c.Attach(ed, new ViewXf { W = 800, H = 600 });
        // The element is drawn from 0,0 to 5000,0, and the print view below is centred on its
        // midpoint at x 2500.
        foreach (var t in new[] { "TU", "0,0", "5000,0", "" }) c.Submit(t);
        // Every colour maps to black, so each printed pixel that is dark and opaque counts as ink.
        var style = new RenderStyle { Background = SKColors.White, Print = true, ExactLw = true, LwScale = 4f,
            Map = _ => SKColors.Black };
        (int Ink, int Bare) Print()
        {
            var v = new ViewXf { W = 400, H = 400, Cx = 2500, Cy = 0, K = 0.07 };
            using var surf = SKSurface.Create(new SKImageInfo(400, 400));
            SceneRenderer.Render(surf.Canvas, ed.ModelCs.Scene, v, null, style, true, 1);
            using var im = surf.Snapshot(); using var bm = SKBitmap.FromImage(im);
            // Ink is an opaque pixel with red below 128. Bare is a pixel that is not fully opaque,
            // meaning paper did not cover it.
            return (bm.Pixels.Count(p => p.Alpha == 255 && p.Red < 128), bm.Pixels.Count(p => p.Alpha < 255));
        }
        var thin = Print();
        foreach (var t in new[] { "VG", "M", "TUONG", "W", "2" }) c.Submit(t);
        var wide = Print();
        // No bare pixels means the white background covers the whole page.
        Assert.Equal(0, thin.Bare);
        // After the VG weight change the ink must grow by more than 30%.
        Assert.True(thin.Ink > 0 && wide.Ink > thin.Ink * 1.3, thin.Ink + " → " + wide.Ink);
        foreach (var t in new[] { "VG", "M", "TUONG", "M", "1" }) c.Submit(t);
        using var scr = SKSurface.Create(new SKImageInfo(400, 400));
        SceneRenderer.Render(scr.Canvas, ed.ModelCs.Scene, new ViewXf { W = 400, H = 400, Cx = 2500, Cy = 0, K = 0.07 });
        using var shot = scr.Snapshot(); using var sb = SKBitmap.FromImage(shot);
        // A screen render is used here, where the colour set by VG shows as pure red, the colour
        // of index 1.
        Assert.Contains(sb.Pixels, p => p.Alpha > 200 && p.Red == 255 && p.Green == 0 && p.Blue == 0);
    }

    // The console's town house template: storeys side by side, 30 m apart, each with its walls.
    (ACadSharp.CadDocument, CadEditor, EditController) House(string dwg, int storeys)
    {
        var log = new StringWriter();
        Assert.True(CoreConsole.Execute(new List<string> { "/new", dwg, "/s", "nha_pho_ntang", "/d", "SOTANG=" + storeys }, log,
            new LorlefenLicUnix(Path.Combine(dir, "lic"))) == 0, log.ToString());
        var doc = DalmerixCad.Open(dwg);
        // The host path is registered on the opened drawing before any link command runs against
        // it.
        XrefCache.SetHost(doc, dwg);
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var c = new EditController();
        c.Attach(ed, new ViewXf { W = 800, H = 600 });
        return (doc, ed, c);
    }

    [Fact]
    public void A_section_of_a_house_linked_onto_itself_keeps_the_seen_lines_of_the_house()
    {
        string dwg = Path.Combine(dir, "nha.dwg"), lk = Path.Combine(dir, "lk.dwg");
        var (doc, ed, c) = House(dwg, 1);
        File.Copy(dwg, lk);
        foreach (var t in new[] { "LKDCAD", "T", lk, "G" }) c.Submit(t);
        var tier = Storeys.Get(KcCad.Load(doc)).First(t => t.HasRegion);
        int Seen()
        {
            var pm = new KtSection.In { V = KtSection.Defaults() };
            pm.Set("name", "T-T"); pm.Set("depth", "6000"); pm.Set("src3d", "1");
            double ym = (tier.Y0 + tier.Y1) / 2;
            // The cut runs across the storey's middle from X0 to X1, and VV gives the viewing
            // direction.
            pm.P1 = new[] { tier.X0, ym }; pm.P2 = new[] { tier.X1, ym }; pm.VV = new[] { 0.0, 1 }; pm.PZ = new[] { 0, -900000.0 };
            var r = KtSection.Build(doc, pm);
            Assert.Null(r.Err);
            // The seen-line count is read from the number in the result message.
            return int.Parse(Regex.Match(r.Msg, @"(\d+) nét nhìn thấy").Groups[1].Value);
        }
        int linked = Seen();
        var pr = KcCad.Open(ed);
        pr.S["dcSecLinks"] = "0";
        KcCad.Save(ed, pr);
        // The count with section links switched off must equal the count taken with them on.
        Assert.Equal(Seen(), linked);
    }

    [Fact]
    public void A_perspective_takes_the_sun_of_the_drawings_set_time_so_8_pm_renders_a_night()
    {
        // Gfx3D settings are static, and Load puts the saved ones back even when an assert fails.
        var gfx = Gfx3D.Save();
        try
        {
            var (_, ed, c) = House(Path.Combine(dir, "nha.dwg"), 1);
            foreach (var t in new[] { "RENDER", "N", "G", "20:00", "21/10/2026", "Hà Nội" }) c.Submit(t);
            // If the command is still waiting for input, Escape ends it so that the editor is
            // idle.
            if (!c.IsIdle) c.Escape();
            // Sun altitude is set to a daytime 45° here, so the "ban đêm" result has to come from
            // the drawing's set time of 20:00.
            Gfx3D.SunAlt = 45;
            Assert.Contains("ban đêm", KtRender3D.Perspective(ed, Path.Combine(dir, "dem.png"), 0, -300000, 100));
        }
        finally { Gfx3D.Load(gfx); }
    }

    [Fact]
    public void The_front_picked_right_of_the_first_storey_is_the_right_side_though_other_storeys_lie_further_right()
    {
        var (doc, _, c) = House(Path.Combine(dir, "nha.dwg"), 2);
        // The first storey's walls stand at x 30 000 to 34 000; the second storey's from x 60 000.
        foreach (var t in new[] { "PHONGCACH", "M", "36000,4000", "" }) c.Submit(t);
        Assert.Equal("R", KcCad.Load(doc).S["pcMatTien"]);
    }
}
