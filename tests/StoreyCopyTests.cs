/*
 * Puts one aligned dimension inside storey T1's region and copies T1 to T2 and then to T3 through
 * the structural copy. Each call must report the same single object.
 */
using ACadSharp.Entities;
using CSMath;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// Copying a storey's plan to other storeys (-TANG CHEP), run through the program's own copy.
public class StoreyCopyTests
{
    [Fact]
    public void Each_copy_of_a_storey_takes_the_same_objects_since_a_copied_dimension_draws_at_its_new_place()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var d = new DimensionAligned(XYZ.Zero, new XYZ(100, 0, 0)) { DefinitionPoint = new XYZ(100, 20, 0) };
        Assert.Null(DimGen.Prepare(d, doc));
        ed.AddEntities(new List<Entity> { d }, "t");
        // The region −10..110 by −10..40 encloses the dimension's points at x 0..100, y 0..20.
        var src = new Storey { Name = "T1", HasRegion = true, X0 = -10, Y0 = -10, X1 = 110, Y1 = 40, Ox = 0, Oy = 0 };
        var list = new List<Storey> { src, new Storey { Name = "T2" }, new Storey { Name = "T3" } };
        Assert.Equal(1, KcCad.CopyStorey(ed, new Project(), list, src, list[1], true));
        // Still one: if anything the first copy made fell inside T1's region, this count would
        // grow.
        Assert.Equal(1, KcCad.CopyStorey(ed, new Project(), list, src, list[2], true));
    }
}
