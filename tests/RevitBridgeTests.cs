using System.Globalization;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>A fact that runs the net48 example Revit host (stubs/RevitHost) under Mono; it skips
/// itself where mono is not installed.</summary>
public sealed class MonoFactAttribute : FactAttribute
{
    public MonoFactAttribute()
    {
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, "mono"))))
            Skip = "mono is not installed, so the example Revit host (net48) can't run";
    }
}

/// <summary>On Linux KtRevit.Find looks for Autodesk/Revit 20??/Revit.exe under the working
/// directory, so these tests move it to the repository's top, where the example host is built, and
/// run alone.</summary>
[CollectionDefinition("Revit", DisableParallelization = true)]
public class RevitCollection { }

[Collection("Revit")]
public class RevitBridgeTests
{
    static readonly string Root = FindRoot();
    static readonly string House = Path.Combine(Root, "tests", "Revit", "house.ifc");

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Dalmerix.slnx"))) d = d.Parent;
        return d.FullName;
    }

    static Dictionary<string, List<string>> Run(Dictionary<string, string> job, out string err)
    {
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Root);
        try { return KtRevit.Run(job, 60, out err); }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    static void AssertHouse(Dictionary<string, List<string>> r)
    {
        Assert.Equal(new[] { "Tầng 1\t0", "Tầng 2\t3000" }, r["level"]);
        Assert.Equal(new[] { "Walls\t2", "Floors\t1", "Structural Columns\t1" }, r["cat"]);
        Assert.Equal("-500 -100 0 5300 4500 3200", r["box"].Single());
    }

    [MonoFact]
    public void Ifcstats_reports_the_storeys_elements_and_box_of_the_ifc_file()
    {
        // The job's keys are read ignoring case, and a value is all after the first '='.
        string dir = Directory.CreateTempSubdirectory("viec=").FullName, ifc = Path.Combine(dir, "house.ifc");
        File.Copy(House, ifc);
        var r = Run(new() { ["OP"] = "ifcstats", ["Ifc"] = ifc }, out string err);
        Assert.Null(err);
        Assert.Equal("2024 stand-in", r["revit"].Single());
        Assert.Equal(ifc, r["ifc"].Single());
        AssertHouse(r);
        Assert.True(double.Parse(r["ms"].Single(), CultureInfo.InvariantCulture) >= 0);
        Assert.Equal("", r["dialogs"].Single());
        Assert.Equal("1", r["done"].Single());
    }

    [MonoFact]
    public void Rvt2ifc_exports_the_document_so_that_it_reads_back_the_same()
    {
        // The stand-in keeps its model files as IFC STEP text, so the house serves as the model.
        string outIfc = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.ifc");
        var r = Run(new() { ["op"] = "rvt2ifc", ["rvt"] = House, ["outifc"] = outIfc, ["ifcver"] = "4" }, out string err);
        Assert.Null(err);
        Assert.Equal(new[] { "0", "1", outIfc }, new[] { r["workshared"][0], r["export"][0], r["outifc"][0] });
        Assert.Contains("FILE_SCHEMA(('IFC4'))", File.ReadAllText(outIfc));
        AssertHouse(Run(new() { ["op"] = "ifcstats", ["ifc"] = outIfc }, out err));
        Assert.Null(err);
    }

    [MonoFact]
    public void A_bad_job_gives_its_error_line_and_still_ends_with_done()
    {
        var r = Run(new() { ["op"] = "dwgstats" }, out string err);
        Assert.Equal("op không rõ: dwgstats", err);
        Assert.Equal("1", r["done"].Single());
        // A required key that is missing is reported as the exception that reading it throws.
        r = Run(new() { ["op"] = "ifcstats" }, out err);
        Assert.StartsWith("KeyNotFoundException: ", err);
        Assert.False(r.ContainsKey("level"));
        Assert.Equal("1", r["done"].Single());
    }
}
