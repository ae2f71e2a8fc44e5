using System.Diagnostics;
using System.Reflection;
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Opening a drawing as the window does it: OpenJob.Run reads the file, its entities built on several threads,
// and builds the scene while the hatch and discipline precompute runs beside it.
[Collection("MBTD state")]
public class OpenJobTests
{
    [Fact]
    public void The_same_house_opens_again_and_again_with_the_record_kinds_of_its_dimensions_looked_up_on_several_threads()
    {
        string dir = Directory.CreateTempSubdirectory("openjob").FullName, dwg = Path.Combine(dir, "p.dwg"), scr = Path.Combine(dir, "p.scr");
        File.WriteAllText(scr, "MBTDLO\n\n0,0\n6000,20000\n\nMBTDVE\nKCTD\n300\n");
        Assert.Equal(0, CoreConsole.Execute(new[] { "/new", dwg, "/s", scr, "/save" }, new StringWriter(), new LorlefenLicUnix(dir)));
        // Its plans carry linear dimensions; the other kinds of dimension join them.
        var doc = DalmerixCad.Open(dwg);
        for (int i = 0; i < 100; i++)
            foreach (var d in new Dimension[] { new DimensionAligned(), new DimensionRadius(), new DimensionDiameter(), new DimensionAngular2Line(), new DimensionAngular3Pt(), new DimensionOrdinate() })
                doc.Entities.Add(d);
        DalmerixCad.Save(doc, dwg);
        var job = typeof(MainWindow).GetNestedType("OpenJob", BindingFlags.NonPublic);
        // The drawing library works out each kind of record once, on first use: each open starts without them, as a new start of the program does.
        var kinds = (System.Collections.IDictionary)typeof(Dimension).Assembly.GetType("ACadSharp.IO.DXF.DxfMaps")
            .GetField("_rest", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        for (int i = 0; i < 30; i++)
        {
            kinds.Clear();
            var run = Activator.CreateInstance(job);
            foreach (var (f, v) in new (string, object)[] { ("FilePath", dwg), ("Name", "p.dwg"), ("Aspect", 1.6), ("Watch", Stopwatch.StartNew()) })
                job.GetField(f).SetValue(run, v);
            job.GetMethod("Run").Invoke(run, null);
            Assert.Null(job.GetField("Error").GetValue(run));
            Assert.Equal(kinds.Count, kinds.Keys.Cast<object>().Distinct().Count());
        }
    }
}
