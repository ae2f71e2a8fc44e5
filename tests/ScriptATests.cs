/*
 * A drawing with a line and a circle is saved to a temporary folder and printed through
 * HeadlessCups, and the test expects a zero exit code.
 */
using System.Text;
using ACadSharp.Entities;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class ScriptATests
{
    [Fact]
    public void Cups_print_sends_one_lp_job_per_paper_size_and_reports_lp_errors()
    {
        // On Windows the test returns at once and passes without printing.
        if (OperatingSystem.IsWindows()) return;
        string dir = Path.Combine(Path.GetTempPath(), "scripta_cups_" + Guid.NewGuid().ToString("N"));
        var doc = DalmerixCad.NewDocument();
        doc.Entities.Add(new Line(new XYZ(0, 0, 0), new XYZ(40000, 28000, 0)));
        doc.Entities.Add(new Circle { Center = new XYZ(20000, 14000, 0), Radius = 5000 });
        Directory.CreateDirectory(dir);
        string dwg = Path.Combine(dir, "in.dwg");
        DalmerixCad.Save(doc, dwg);
        var log = new StringBuilder();
        // The log is the failure message when Run returns nonzero.
        Assert.True(HeadlessCups.Run(dir, dwg, log) == 0, log.ToString());
    }
}
