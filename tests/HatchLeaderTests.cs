/*
 * Runs console jobs that also render the drawing to PNG, then checks the image for hatch lines or
 * reopens the drawing to check a moved leader. Run passes /new, one /c per command, /png and
 * /save, with a LorlefenLicUnix over a path in the temp directory. It fails with the log text on a
 * nonzero return code and returns the drawing path; the PNG sits at the same path with a .png
 * extension.
 */
using ACadSharp.Entities;
using SkiaSharp;
using Xunit;

namespace Dalmerix.Studio.Tests;

// A pattern hatch is drawn with its lines, and a leader follows MOVE, both run from the console.
public class HatchLeaderTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("hatchleader").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string Run(params string[] commands)
    {
        string a = Path.Combine(dir, "a.dwg");
        var log = new StringWriter();
        int rc = CoreConsole.Execute(new[] { "/new", a }.Concat(commands.SelectMany(c => new[] { "/c", c })).Concat(new[] { "/png", "/save" }).ToArray(),
            log, new LorlefenLicUnix(Path.Combine(dir, "lic")));
        Assert.True(rc == 0, log.ToString());
        return a;
    }

    [Fact]
    public void An_ANSI31_hatch_shows_its_lines_inside_the_boundary()
    {
        string a = Run("RECTANG 0,0 1000,1000", "HATCH ANSI31 S20 500,500 ");
        using var bmp = SKBitmap.Decode(Path.ChangeExtension(a, ".png"));
        // The corner pixel at 5,5 is taken as background; in the central fifth of the image, each
        // pixel that differs from it is counted.
        var bg = bmp.GetPixel(5, 5);
        int lit = 0;
        // The middle of the square holds no outline, only what the pattern draws.
        for (int x = bmp.Width * 2 / 5; x < bmp.Width * 3 / 5; x++)
            for (int y = bmp.Height * 2 / 5; y < bmp.Height * 3 / 5; y++)
                if (bmp.GetPixel(x, y) != bg) lit++;
        Assert.True(lit > 500, "lit " + lit);
    }

    [Fact]
    public void Move_takes_a_leader_and_all_its_vertices_along()
    {
        // MOVE by the vector from 0,0 to 1000,500 shifts each leader vertex by (1000, 500).
        var doc = DalmerixCad.Open(Run("LEADER 0,0 100,100 200,100  ", "MOVE ALL  0,0 1000,500"));
        Assert.Equal(new[] { "1000,500", "1100,600", "1200,600" },
            doc.Entities.OfType<Leader>().Single().Vertices.Select(v => v.X + "," + v.Y));
    }
}
