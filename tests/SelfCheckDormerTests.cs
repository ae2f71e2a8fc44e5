using Xunit;

namespace Dalmerix.Studio.Tests;

/// The dormer check and the skew-axis check, run through Program.Main as a user types them.
public class SelfCheckDormerTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfdormer").FullName;

    static int Start(params string[] args)
    {
        bool sample = KcCad.TestSample;
        var hook = SimpleForm.UiHook;
        SimpleForm.UiHook = null;
        try { return Program.Main(args); }
        finally { KcCad.TestSample = sample; SimpleForm.UiHook = hook; }
    }

    [Fact]
    public void Dormer_a_point_typed_on_a_roof_face_places_one_dormer_with_one_symbol()
        => Assert.Equal(0, Start("--headless", "Dormer", Scratch()));

    [Fact]
    public void Skew_axes_added_in_one_step_stay_on_every_storey_and_move_their_members()
        => Assert.Equal(0, Start("--skewaxistest", Scratch()));
}
