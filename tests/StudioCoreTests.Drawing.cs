/*
 * Checks polygon boolean areas, XCLIP display, save and reopen in both drawing formats, a save
 * that cannot replace its target, and relative xref paths, each on documents built in code. The
 * save tests also check that no .lorlefen_ files are left in the folder.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public partial class StudioCoreTests
{
    /// <summary>
    /// Flat x,y pairs for two 10 × 10 squares overlapping in a 5 × 5 corner. Union is 100 + 100 −
    /// 25 = 175, difference is 100 − 25 = 75, and intersection is 25.
    /// </summary>
    static readonly double[] A = { 0, 0, 10, 0, 10, 10, 0, 10 }, B = { 5, 5, 15, 5, 15, 15, 5, 15 };

    [Fact]
    public void Union_and_difference_of_overlapping_squares_count_the_overlap_once()
    {
        Assert.Equal(175, PolyOps.Area(PolyOps.Union(new[] { new[] { A }, new[] { B } })), 6);
        Assert.Equal(75, PolyOps.Area(PolyOps.Difference(new[] { A }, new[] { new[] { B } })), 6);
        Assert.Equal(25, PolyOps.Area(PolyOps.Intersect(new[] { A }, new[] { new[] { B } })), 6);
    }

    [Fact]
    public void A_loop_inside_another_is_a_hole_whatever_its_direction()
    {
        double[] hole = { 2, 2, 4, 2, 4, 4, 2, 4 };      // drawn the same way round as A
        // Both loops go in as one face, so the inner one must be made a hole from containment
        // alone.
        var faces = PolyOps.Union(new[] { new[] { A, hole } });
        Assert.Single(faces);
        Assert.Equal(2, faces[0].Loops.Count);
        // 100 less the 2 × 2 hole.
        Assert.Equal(96, PolyOps.Area(faces), 6);
    }

    [Fact]
    public void An_insert_with_an_XCLIP_boundary_is_drawn_inside_it_and_in_full_once_the_clip_is_off()
    {
        var doc = DalmerixCad.NewDocument();
        var b = new ACadSharp.Tables.BlockRecord("B");
        b.Entities.Add(new Line(new XYZ(-200, 0, 0), new XYZ(200, 0, 0)));
        doc.BlockRecords.Add(b);
        var ins = new Insert(b) { InsertPoint = new XYZ(1000, 0, 0) };
        doc.Entities.Add(ins);
        // Placed at 1000, the block line runs x 800..1200; the clip keeps 950..1100, which is 150
        // of its 400.
        XClip.SetRect(ins, 950, -50, 1100, 100);
        double Span()
        {
            // Even indices of each point list are x values, so this is the drawn width across all
            // items.
            var xs = CadScene.From(doc, "t").Scene.Items.Where(p => p.Pts != null).SelectMany(p => p.Pts.Where((_, i) => i % 2 == 0)).ToList();
            return xs.Max() - xs.Min();
        }
        double clipped = Span();
        XClip.FilterOf(ins).DisplayBoundary = false;
        // With the boundary off the full 400 returns, so clipped over full is 150/400.
        Assert.Equal(150.0 / 400, clipped / Span(), 6);
    }

    [Fact]
    public void A_drawing_saved_and_opened_again_keeps_its_entities_and_path()
    {
        string dir = Directory.CreateTempSubdirectory("studio").FullName;
        foreach (var ext in new[] { ".dwg", ".dxf" })
        {
            string path = Path.Combine(dir, "a" + ext);
            var doc = DalmerixCad.NewDocument();
            doc.Entities.Add(new Line(XYZ.Zero, new XYZ(1000, 0, 0)));
            doc.Entities.Add(new Circle(new XYZ(500, 500, 0), 100));
            DalmerixCad.Save(doc, path);
            var back = DalmerixCad.Open(path);
            Assert.Equal(1, back.Entities.OfType<Line>().Count());
            Assert.Equal(1, back.Entities.OfType<Circle>().Count());
            Assert.Equal(path, DalmerixCad.PathOf(back));
        }
        // Neither format's save may leave a .lorlefen_ file behind.
        Assert.Empty(Directory.GetFiles(dir, ".lorlefen_*"));
    }

    [Fact]
    public void A_save_that_cannot_replace_its_target_fails_and_leaves_the_target()
    {
        string dir = Directory.CreateTempSubdirectory("studio").FullName, target = Path.Combine(dir, "b.dwg");
        // A directory at the target path makes replacing it fail.
        Directory.CreateDirectory(target);
        Assert.ThrowsAny<IOException>(() => DalmerixCad.Save(DalmerixCad.NewDocument(), target));
        Assert.True(Directory.Exists(target));
        Assert.Empty(Directory.GetFiles(dir, ".lorlefen_*"));
    }

    [Fact]
    public void An_xref_stored_relative_to_its_host_resolves_back_to_the_file()
    {
        string dir = Directory.CreateTempSubdirectory("studio").FullName, file = Path.Combine(dir, "sub", "x.dwg");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "");
        var doc = DalmerixCad.NewDocument();
        XrefCache.SetHost(doc, Path.Combine(dir, "host.dwg"));
        string stored = XrefCache.StorePath(doc, file);
        // Stored relative to the host's folder, with backslash separators.
        Assert.Equal(@".\sub\x.dwg", stored);
        Assert.Equal(file, XrefCache.ResolveFile(doc, stored));
        // A relative path to an absent file resolves to null.
        Assert.Null(XrefCache.ResolveFile(doc, @".\sub\missing.dwg"));
    }
}
