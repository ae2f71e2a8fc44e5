using Xunit;

namespace Dalmerix.Studio.Tests;

/// The starts of the program's headless self-checks, run through Program.Main as a user types them.
public class SelfCheckStartTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfstart").FullName;

    [Fact]
    public void Headless_with_a_check_name_runs_its_Run_and_returns_the_verdict()
    {
        Assert.Equal(0, Program.Main(new[] { "--headless", "TempDims2", Scratch() }));
        Assert.Equal(0, Program.Main(new[] { "--headless", "RoofJoin", Scratch() }));
    }

    [Fact]
    public void Headless_with_a_named_member_hands_the_rest_of_the_line_to_its_file_list()
    {
        var dir = Scratch();
        var lsp = Path.Combine(dir, "a.lsp");
        File.WriteAllText(lsp, "(defun c:hai () (princ \"hai\"))");
        Assert.Equal(0, Program.Main(new[] { "--headless", "Lisp.LoadFiles", dir, lsp }));
        Assert.Equal(1, Program.Main(new[] { "--headless", "Lisp.LoadFiles", dir, Path.Combine(dir, "none.lsp") }));
    }

    [Fact]
    public void Headless_refuses_a_name_that_is_no_check()
        => Assert.Equal(1, Program.Main(new[] { "--headless", "Nope", Scratch() }));
}
