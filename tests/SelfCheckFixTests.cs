using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The program's self-checks started as a user starts them, on a scratch folder.
public class SelfCheckFixTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfcheckfix").FullName;

    static string Drawing(string dir)
    {
        var doc = DalmerixCad.NewDocument();
        doc.Entities.Add(new Line(new CSMath.XYZ(0, 0, 0), new CSMath.XYZ(1000, 0, 0)));
        doc.Entities.Add(new Circle { Center = new CSMath.XYZ(500, 500, 0), Radius = 200 });
        string path = Path.Combine(dir, "t.dwg");
        DalmerixCad.Save(doc, path);
        return path;
    }

    [Fact]
    public void The_acad9_check_passes_arc_text_with_one_glyph_a_letter_and_block_to_xref_in_a_relative_folder()
    {
        string rel = Path.GetRelativePath(Environment.CurrentDirectory, Scratch());
        Assert.Equal(0, Acad9Test.Run(rel));
    }

    [Fact]
    public void The_markup_check_passes_with_the_list_counts_as_markup_L_writes_them()
        => Assert.Equal(0, MarkupTest.Run(Scratch()));

    [Fact]
    public void The_associative_array_check_passes_with_the_AS_setting_remembered()
        => Assert.Equal(0, ArrayAssocTest.Run(Scratch()));

    [Fact]
    public void A_regen_keeps_the_scenes_read_statistics_as_a_fresh_build_counts_them()
    {
        var cs = CadScene.From(DalmerixCad.Open(Drawing(Scratch())), "t");
        var before = cs.Read.ToArray();
        cs.RegenAll();
        Assert.Equal(before, cs.Read.ToArray());
    }

    [Fact]
    public void The_discipline_preview_matches_the_old_path_byte_for_byte()
    {
        string dir = Scratch();
        Assert.Equal(0, BomonPerfTest.Run(dir, [Drawing(dir)]));
        var report = File.ReadAllText(Path.Combine(dir, "report.txt"));
        Assert.Contains("ĐẠT  ảnh bản sao nông", report);
        Assert.DoesNotContain("SAI", report);
    }

    [Fact]
    public void The_vgtest_start_makes_its_folder_and_writes_its_report()
    {
        string dir = Path.Combine(Scratch(), "new");
        bool sample = KcCad.TestSample;
        try { Assert.Equal(1, Program.Main(["--vgtest", dir])); }
        finally { KcCad.TestSample = sample; }
        Assert.Contains("SETSA", File.ReadAllText(Path.Combine(dir, "report.txt")));
    }
}
