/*
 * Each test runs CoreConsole on a new drawing in its own scratch folder, with a licence kept in
 * that folder, then opens the saved drawing and inspects it. Run writes a Lisp file and a script,
 * loads the Lisp with /lsp before the script runs, and returns the reopened out.dwg. The section
 * test builds a house from the nha_pho_ntang script with SOTANG=1, gives every wall a material
 * with a cut pattern, and builds a section through storey T1 from the 3D model. Dispose resets the
 * static LorlefenLic state, so a later test does not inherit the platform or enforcement.
 */
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Jobs of the in-window and headless self-checks of group 4, run through the console.</summary>
public class SelfCheckGroup4Tests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("selfcheck4").FullName;

    public void Dispose()
    {
        // These licence settings are static, so they are cleared here rather than being left for
        // the next test.
        LorlefenLic.Platform = null;
        LorlefenLic.Enforce = false;
        LorlefenLic.Reset();
        Directory.Delete(dir, true);
    }

    ACadSharp.CadDocument Run(string lsp, string scr)
    {
        File.WriteAllText(Path.Combine(dir, "t.lsp"), lsp);
        File.WriteAllText(Path.Combine(dir, "run.scr"), scr);
        var log = new StringWriter();
        // /lsp comes before /s, so c:demsl is already defined when the script types DEMSL.
        int rc = CoreConsole.Execute(new List<string> { "/new", Path.Combine(dir, "out.dwg"), "/lsp", Path.Combine(dir, "t.lsp"),
            "/s", Path.Combine(dir, "run.scr"), "/save" }, log, new LorlefenLicUnix(Path.Combine(dir, "lic")));
        Assert.True(rc == 0, log.ToString());
        return DalmerixCad.Open(Path.Combine(dir, "out.dwg"));
    }

    [Fact]
    public void Lisp_entnext_walks_the_same_entities_as_ssget_X_and_ssget_S_takes_one_filtered_pick()
    {
        // The script draws a circle at 100,0 with radius 10 and a line; the blank line ends LINE.
        // DEMSL then picks 110,0, a point on the circle, for ssget ":S". The text written holds
        // the entnext count, the ssget "X" count and the pick count, separated by slashes.
        var doc = Run("""
            (defun c:demsl (/ n e s)
              (setq n 0 e (entnext))
              (while e (setq n (1+ n) e (entnext e)))
              (setq s (ssget ":S" '((0 . "CIRCLE"))))
              (entmake (list '(0 . "TEXT") '(10 0.0 0.0 0.0) '(40 . 1.0)
                (cons 1 (strcat (itoa n) "/" (itoa (sslength (ssget "X"))) "/" (itoa (sslength s)))))))
            """, "CIRCLE 100,0 10\nLINE 0,0 50,0\n\nDEMSL 110,0\n");
        // entnext walks what ssget X finds (the circle, the line and the paper sheet's viewport at least).
        var n = doc.ModelSpace.Entities.OfType<TextEntity>().Single().Value.Split('/');
        // At least the circle, the line and the sheet's viewport are walked.
        Assert.True(int.Parse(n[0]) >= 3, string.Join("/", n));
        Assert.Equal(n[1], n[0]);
        // The single pick matches the circle filter once.
        Assert.Equal("1", n[2]);
    }

    [Fact]
    public void A_section_from_the_3D_model_notes_the_walls_hatched_by_their_materials_cut_pattern()
    {
        string dwg = Path.Combine(dir, "nha.dwg");
        var log = new StringWriter();
        // nha_pho_ntang is handed to /s, and /d sets SOTANG to 1 for it.
        Assert.True(CoreConsole.Execute(new List<string> { "/new", dwg, "/s", "nha_pho_ntang", "/d", "SOTANG=1" }, log,
            new LorlefenLicUnix(Path.Combine(dir, "lic"))) == 0, log.ToString());
        var doc = DalmerixCad.Open(dwg);
        // Only a storey that has a region gives the X0..X1 and Y0..Y1 bounds the cut line uses.
        var tier = Storeys.Get(KcCad.Load(doc)).First(t => t.HasRegion && t.Name == "T1");
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var mat = new DMat { Name = "Thử mẫu cắt", Cut = 8 };
        ed.Begin("Mẫu cắt");
        KtMaterials.Put(ed, mat);
        KtMaterials.Assign(ed, doc.Entities.Where(e => KtModel.IsWall(e)).ToList(), mat.Name);
        ed.End();
        var pm = new KtSection.In { V = KtSection.Defaults() };
        pm.Set("name", "T-T"); pm.Set("depth", "6000"); pm.Set("src3d", "1");
        // The cut runs across the whole region from X0 to X1, halfway between Y0 and Y1.
        double ym = (tier.Y0 + tier.Y1) / 2;
        pm.P1 = new[] { tier.X0, ym }; pm.P2 = new[] { tier.X1, ym }; pm.VV = new[] { 0.0, 1 }; pm.PZ = new[] { 0, -900000.0 };
        var r = KtSection.Build(doc, pm);
        Assert.Null(r.Err);
        // The message must report the hatch areas taken from the material's cut pattern, set here
        // to 8.
        Assert.Contains("vùng hatch theo mẫu cắt vật liệu", r.Msg);
    }
}
