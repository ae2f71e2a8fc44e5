using Xunit;

namespace Dalmerix.Studio.Tests;

/// The starts of the program's headless self-checks, run through Program.Main as a user types them.
public class SelfCheckStartTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfstart").FullName;

    // Any "--" start turns on the sample project for new drawings; later tests get it back off.
    static int Start(params string[] args)
    {
        bool sample = KcCad.TestSample;
        try { return Program.Main(args); }
        finally { KcCad.TestSample = sample; }
    }

    [Fact]
    public void Headless_with_a_check_name_runs_its_Run_and_returns_the_verdict()
    {
        // Model tags, spot levels, floor holes and keynotes; a copied centre line; a dimension chain spaced equally;
        // 3D solids extruded, moved, turned and mirrored.
        Assert.Equal(0, Start("--headless", "Arch5", Scratch()));
        Assert.Equal(0, Start("--headless", "CenterAssoc", Scratch()));
        Assert.Equal(0, Start("--headless", "Align2", Scratch()));
        Assert.Equal(0, Start("--headless", "Solid", Scratch()));
    }

    [Fact]
    public void Headless_with_a_named_member_hands_it_the_drawing_and_the_folder_in_its_order()
    {
        // Drafting commands on a drawing, MIRROR of a text among them.
        var dir = Scratch();
        var dwg = Path.Combine(dir, "empty.dwg");
        DalmerixCad.Save(DalmerixCad.NewDocument(), dwg);
        Assert.Equal(0, Start("--headless", "Dyn.DraftRun", dwg, Path.Combine(dir, "out")));
    }

    [Fact]
    public void Headless_with_a_named_member_hands_the_rest_of_the_line_to_its_file_list()
    {
        var dir = Scratch();
        var lsp = Path.Combine(dir, "a.lsp");
        File.WriteAllText(lsp, "(defun c:hai () (princ \"hai\"))");
        Assert.Equal(0, Start("--headless", "Lisp.LoadFiles", dir, lsp));
        Assert.Equal(1, Start("--headless", "Lisp.LoadFiles", dir, Path.Combine(dir, "none.lsp")));
    }

    [Fact]
    public void Headless_refuses_a_name_that_is_no_check()
        => Assert.Equal(1, Start("--headless", "Nope", Scratch()));
}
