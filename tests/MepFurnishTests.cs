/*
 * Each scenario drives the program only by typed commands through an EditController: Lot resets
 * shared static UI and plan state and draws the 5000 × 20000 lot, and House then runs two
 * generation commands on it. The checks read back the inserted blocks and the tagged entities, and
 * they use On to test whether a point falls inside a plan copy's rectangle shifted by its offset.
 * The tests share the "MBTD state" collection, so xUnit runs them one after another rather than
 * alongside other classes that touch the same statics.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// The house the program generates on a 5 × 20 m lot, furnished from the shipped block library,
// then its electrical and water layouts and their sheets, typed as a user would.
[Collection("MBTD state")]
public class MepFurnishTests
{
    /// <summary>
    /// Each answer is submitted in the order given after the command starts, so the list has to
    /// follow the command's prompts one to one.
    /// </summary>
    internal static void Type(EditController ctl, string cmd, params string[] answers)
    {
        ctl.Start(cmd);
        foreach (var a in answers) ctl.Submit(a);
    }

    internal static (CadDocument, EditController) Lot()
    {
        // UiMem and PlanState are static and shared across tests, so they are set back to fixed
        // values here before any command runs.
        UiMem.Dir = null;
        UiMem.Reload();
        PlanState.Opt = PgOpt.Typical(2, false);
        PlanState.Editing = false; PlanState.Edit = null; PlanState.HasLot = false; PlanState.Index = 0;
        // This switches on only "furn" and switches off "dim", "axes", "cut", "elev", "steps" and
        // "sets"; "label" is then switched on separately.
        foreach (var fl in new[] { "furn", "dim", "axes", "cut", "elev", "steps", "sets" }) PlanState.SetFlag(fl, fl == "furn");
        PlanState.SetFlag("label", true);
        var doc = DalmerixCad.NewDocument();
        var ctl = new EditController();
        // The controller needs an editor and a view attached before Start or Submit can drive it.
        ctl.Attach(new CadEditor(doc, CadScene.From(doc, "t")), new ViewXf { W = 1000, H = 800, K = 4, Cx = 50, Cy = 50 });
        // The corners 0,0 and 5000,20000 give the 5 × 20 m lot when the units are millimetres.
        Type(ctl, "MBTDLO", "", "0,0", "5000,20000", "");
        return (doc, ctl);
    }

    static (CadDocument, EditController) House()
    {
        var (doc, ctl) = Lot();
        // These two commands run on the lot that Lot has just drawn, in this order.
        Type(ctl, "MBTDVE");
        Type(ctl, "DNNEN");
        return (doc, ctl);
    }

    /// <summary>
    /// Item2 is the tag array. Index 0 is the kind filtered on here, and the tests pass index 1 as
    /// the system and index 2 as the floor to On.
    /// </summary>
    static List<Tuple<Entity, string[]>> Tags(EditController ctl, string kind) =>
        DnCad.Tagged(new DnCtx(ctl.Ed)).Where(t => t.Item2[0] == kind).ToList();

    /// <summary>Whether a point lies on a plan copy of the system (and of the floor, when given).</summary>
    static bool On(EditController ctl, string sys, double x, double y, string floor = null) => DnCad.Copies(new DnCtx(ctl.Ed)).Any(c =>
        c.Sys == sys && (floor == null || c.Floor == DnText.FloorCode(floor)) && x >= c.X0 + c.Dx && x <= c.X1 + c.Dx && y >= c.Y0 + c.Dy && y <= c.Y1 + c.Dy);

    [Fact]
    public void The_generated_wc_rooms_get_the_library_fixtures_and_the_water_steps_pipe_them()
    {
        var (doc, ctl) = House();
        // Definition can give null for an insert, and Contains never matches a null, so such
        // inserts do not affect the checks.
        var names = doc.Entities.OfType<Insert>().Select(i => DynBlock.Definition(i)?.Name).ToList();
        Assert.Contains("Bồn cầu", names);
        Assert.Contains("Lavabo", names);
        Assert.Contains("Giường ngủ", names);
        Assert.Contains("Chậu rửa", names);

        Type(ctl, "DNCN");
        Type(ctl, "DNTN");
        var pipes = Tags(ctl, "ONG").Where(t => t.Item1 is LwPolyline).ToList();
        Assert.Contains(pipes, t => t.Item2[1] == "C");
        Assert.Contains(pipes, t => t.Item2[1] == "T");
        // Each vertex of every pipe must fall inside a plan copy of the pipe's own system and
        // floor, so a single vertex outside fails the test.
        Assert.All(pipes, t => Assert.All(((LwPolyline)t.Item1).Vertices, v => Assert.True(On(ctl, t.Item2[1], v.Location.X, v.Location.Y, t.Item2[2]))));
    }

    [Fact]
    public void Devices_wires_and_panels_go_onto_the_plan_copies_of_their_system()
    {
        var (doc, ctl) = House();
        Type(ctl, "DNBT", "");
        // each floor's copy of a system has a place of its own
        var copies = DnCad.Copies(new DnCtx(ctl.Ed));
        // The copies are grouped by system and rounded shifted origin. The counts only match when
        // no two copies share a system and a place.
        Assert.Equal(copies.Count, copies.Select(c => (c.Sys, Math.Round(c.X0 + c.Dx), Math.Round(c.Y0 + c.Dy))).Distinct().Count());
        var devs = Tags(ctl, "DEV");
        Assert.NotEmpty(devs);
        // The joined tag is the failure message, so a failing device names its kind, system and
        // floor.
        Assert.All(devs, t => Assert.True(On(ctl, t.Item2[1], ((Insert)t.Item1).InsertPoint.X, ((Insert)t.Item1).InsertPoint.Y, t.Item2[2]), string.Join("|", t.Item2)));
        var wires = Tags(ctl, "DAY").Select(t => t.Item1).OfType<LwPolyline>().ToList();
        Assert.NotEmpty(wires);
        // The system and floor come from DnCad.Get on the wire itself here, not from the tuple.
        Assert.All(wires, w => Assert.All(w.Vertices, v => Assert.True(On(ctl, DnCad.Get(w)[1], v.Location.X, v.Location.Y, DnCad.Get(w)[2]))));
    }

    [Fact]
    public void The_bill_counts_each_vent_stack_by_the_height_of_its_storey()
    {
        var (doc, ctl) = House();
        Type(ctl, "DNTN");
        var x = new DnCtx(ctl.Ed);
        var floors = DnCad.ReadFloors(x, out _);
        // At least one storey must be other than 3300 high, otherwise a fixed storey height would
        // pass the bill check just as well.
        Assert.Contains(floors, f => f.H != 3300);
        var R = DnPlumb.Build(floors, DnCmds.Opt, DnCmds.KeepStacksAll(x, floors));
        // Each "H" stack adds the heights, in metres, of its storeys from Z0 to Z1 inclusive. For
        // example, Z0 0 and Z1 1 with heights 3600 and 3300 give 6.9.
        double vent = R.Stacks.Where(s => s.Sys == "H").Sum(s => Enumerable.Range(s.Z0, s.Z1 - s.Z0 + 1).Sum(z => floors[z].H / 1000d));
        Assert.True(vent > 0);

        var rows = new List<string[]>();
        // RowsOut collects the rows Boq writes. The finally sets it back to null so that later
        // tests do not keep collecting.
        DnSheet.RowsOut = rows;
        try { DnSheet.Boq(x, new XY(0, 0)); }
        finally { DnSheet.RowsOut = null; }
        var row = rows.Single(r => r[1] == "Ống uPVC thông hơi");
        // Column 4 holds the quantity rounded up to whole units, so 6.9 would be expected as "7".
        Assert.Equal(Math.Ceiling(vent).ToString(), row[4]);
    }

    [Fact]
    public void The_town_house_package_places_the_four_mep_sheets_and_packs_them_with_the_plan_copies()
    {
        string dir = Directory.CreateTempSubdirectory("nhapho18").FullName;
        // The output folder comes from this environment variable, which is cleared in the finally.
        Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
        try
        {
            var (doc, ctl) = Lot();
            Type(ctl, "NHAPHO", "A", "B", "C", "", "", "", "", "T", "0");
            var kinds = Tags(ctl, "SODO").Select(t => t.Item2[1]).Distinct().ToList();
            // The kinds are sorted ordinally before the comparison, so the order in which the
            // sheets were placed does not matter.
            Assert.Equal(new[] { "CHUTHICH", "DIEN", "NUOC", "THONGKE" }, kinds.Order(StringComparer.Ordinal));
            // and its MEP sheet set holds them with the plan copies
            var titles = doc.Entities.OfType<Insert>().Select(i => Kx.Values(i, SheetCmds.SetApp)).Where(v => v.Count > 2 && Convert.ToString(v[1]).StartsWith("DN-"))
                .Select(v => Convert.ToString(v[2])).ToList();
            Assert.Contains(titles, t => t.Contains("SƠ ĐỒ NGUYÊN LÝ"));
            Assert.Contains(titles, t => t.Contains("MẶT BẰNG CẤP NƯỚC"));
        }
        finally { Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", null); }
    }

    [Fact]
    public void A_family_keeps_its_vietnamese_text_as_written()
    {
        // The JSON must hold the Vietnamese letters themselves, not escaped code points.
        Assert.Contains("\"Name\": \"Bồn cầu\"", KtFamily.ToJson(new KtFamily.Def { Name = "Bồn cầu" }));
    }
}
