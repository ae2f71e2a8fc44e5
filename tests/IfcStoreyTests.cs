using Xunit;

namespace Dalmerix.Studio.Tests;

// IFC import laid out storey by storey, seen in the live 3D model that LIVE3D, XUAT3D and RENDER build.
public class IfcStoreyTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("ifcstorey").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Imported_walls_and_column_stand_in_the_3D_model_each_storey_at_its_height()
    {
        // Two storeys 3 m apart, each with two walls 2.8 m high and a slab from 2.8 to 3.0 over them; a column on the lower.
        string dwg = Path.Combine(dir, "a.dwg");
        string log = ConsoleJobTests.CoreIn(dir, "/new", dwg, "/c", "IFCDCAD " + Path.Combine(SolidIfcTests.Root(), "tests", "Data", "storeys.ifc") + " 0,0", "/save");
        Assert.Contains("2 tầng, 4 tường, 1 cột, 2 khối lưới", log);
        var items = KtLive3D.Build(DalmerixCad.Open(dwg)).Model.Items.Where(i => i.Face)
            .Select(i => (i.Cat, Lo: Enumerable.Range(0, i.P.Length / 3).Min(k => i.P[3 * k + 2]), Hi: Enumerable.Range(0, i.P.Length / 3).Max(k => i.P[3 * k + 2]))).ToList();
        Assert.Contains(items, i => i.Cat == "TUONG" && i.Lo == 0 && i.Hi is >= 2800 and <= 3000);
        Assert.Contains(items, i => i.Cat == "TUONG" && i.Lo == 3000 && i.Hi is >= 5800 and <= 6200);
        Assert.Contains(items, i => i.Cat == "COT" && i.Lo == 0 && i.Hi is >= 2800 and <= 3000);
        Assert.Contains(items, i => i.Cat == "SAN" && i.Lo == 2800 && i.Hi == 3000);
    }
}
