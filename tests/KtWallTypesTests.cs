/*
 * Checks that a wall-type spec parses into a type that keeps its text and hatch, that misplaced
 * core or finish materials give error text, and that an unparsable comp spec falls back to a
 * default core.
 */
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KtWallTypesTests
{
    [Fact]
    public void Wall_type_spec_keeps_core_and_finish_materials_apart()
    {
        // Layers are separated by '|' as material:thickness, and the starred layer is the one
        // checked as the core.
        var t = WallType.Parse("T220", "VUA:15|BTCT:200*|OPGACH:10", out var err);
        Assert.Null(err);
        Assert.Equal(3, t!.Hatch);
        Assert.Equal("VUA:15|BTCT:200*|OPGACH:10", t.Spec);
        WallType.Parse("x", "VUA:200*", out err);
        Assert.StartsWith("Lõi phải là vật liệu kết cấu", err);
        WallType.Parse("x", "GACH:15|BT:200*", out err);
        Assert.Contains("vật liệu hoàn thiện phải là một trong VUA", err);
    }

    [Fact]
    public void A_comp_without_a_parsable_spec_falls_back_to_a_brick_core()
    {
        var c = new WallComp { Spec = "SON:5*" };
        Assert.Equal("Gạch 200 = 200", c.Layers.Describe());
    }
}
