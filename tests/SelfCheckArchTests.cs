using System.Text.RegularExpressions;
using SkiaSharp;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Jobs of the Arch5 and Team2 self-checks: the printed ink of a wall and a section with a linked model.</summary>
public class SelfCheckArchTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("selfarch").FullName;

    public void Dispose()
    {
        LorlefenLic.Platform = null;
        LorlefenLic.Enforce = false;
        LorlefenLic.Reset();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_print_lays_white_paper_under_the_ink_and_a_VG_wall_weight_prints_wider()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "in"));
        var c = new EditController();
        c.Attach(ed, new ViewXf { W = 800, H = 600 });
        foreach (var t in new[] { "TU", "0,0", "5000,0", "" }) c.Submit(t);
        var style = new RenderStyle { Background = SKColors.White, Print = true, ExactLw = true, LwScale = 4f,
            Map = _ => SKColors.Black };
        (int Ink, int Bare) Print()
        {
            var v = new ViewXf { W = 400, H = 400, Cx = 2500, Cy = 0, K = 0.07 };
            using var surf = SKSurface.Create(new SKImageInfo(400, 400));
            SceneRenderer.Render(surf.Canvas, ed.ModelCs.Scene, v, null, style, true, 1);
            using var im = surf.Snapshot(); using var bm = SKBitmap.FromImage(im);
            return (bm.Pixels.Count(p => p.Alpha == 255 && p.Red < 128), bm.Pixels.Count(p => p.Alpha < 255));
        }
        var thin = Print();
        foreach (var t in new[] { "VG", "M", "TUONG", "W", "2" }) c.Submit(t);
        var wide = Print();
        Assert.Equal(0, thin.Bare);
        Assert.True(thin.Ink > 0 && wide.Ink > thin.Ink * 1.3, thin.Ink + " → " + wide.Ink);
    }

    [Fact]
    public void A_section_of_a_house_linked_onto_itself_keeps_the_seen_lines_of_the_house()
    {
        string dwg = Path.Combine(dir, "nha.dwg"), lk = Path.Combine(dir, "lk.dwg");
        var log = new StringWriter();
        Assert.True(CoreConsole.Execute(new List<string> { "/new", dwg, "/s", "nha_pho_ntang", "/d", "SOTANG=1" }, log,
            new LorlefenLicUnix(Path.Combine(dir, "lic"))) == 0, log.ToString());
        File.Copy(dwg, lk);
        var doc = DalmerixCad.Open(dwg);
        XrefCache.SetHost(doc, dwg);
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var c = new EditController();
        c.Attach(ed, new ViewXf { W = 800, H = 600 });
        foreach (var t in new[] { "LKDCAD", "T", lk, "G" }) c.Submit(t);
        var tier = Storeys.Get(KcCad.Load(doc)).First(t => t.HasRegion);
        int Seen()
        {
            var pm = new KtSection.In { V = KtSection.Defaults() };
            pm.Set("name", "T-T"); pm.Set("depth", "6000"); pm.Set("src3d", "1");
            double ym = (tier.Y0 + tier.Y1) / 2;
            pm.P1 = new[] { tier.X0, ym }; pm.P2 = new[] { tier.X1, ym }; pm.VV = new[] { 0.0, 1 }; pm.PZ = new[] { 0, -900000.0 };
            var r = KtSection.Build(doc, pm);
            Assert.Null(r.Err);
            return int.Parse(Regex.Match(r.Msg, @"(\d+) nét nhìn thấy").Groups[1].Value);
        }
        int linked = Seen();
        var pr = KcCad.Open(ed);
        pr.S["dcSecLinks"] = "0";
        KcCad.Save(ed, pr);
        Assert.Equal(Seen(), linked);
    }
}
