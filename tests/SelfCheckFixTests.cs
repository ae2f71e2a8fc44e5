/*
 * The tests run the program's self-check routines on scratch folders. They build shared-grid and
 * five-storey buildings by typed commands and check grid edits, 3D parts, regen statistics and the
 * vgtest start. SharedGrid hooks KtLinkAuto.Run into each editor step. Headless clears the static
 * dialog host and form hook around the run and puts them back afterwards.
 */
using ACadSharp;
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The program's self-checks started as a user starts them, on a scratch folder.
public class SelfCheckFixTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfcheckfix").FullName;

    /// <summary>
    /// The drawing is a small one, with one line and one circle, saved as t.dwg in the given
    /// folder.
    /// </summary>
    static string Drawing(string dir)
    {
        var doc = DalmerixCad.NewDocument();
        doc.Entities.Add(new Line(new CSMath.XYZ(0, 0, 0), new CSMath.XYZ(1000, 0, 0)));
        doc.Entities.Add(new Circle { Center = new CSMath.XYZ(500, 500, 0), Radius = 200 });
        string path = Path.Combine(dir, "t.dwg");
        DalmerixCad.Save(doc, path);
        return path;
    }

    [Fact]
    public void The_acad9_check_passes_arc_text_with_one_glyph_a_letter_and_block_to_xref_in_a_relative_folder()
    {
        // The check is given a path relative to the current directory, not an absolute one.
        string rel = Path.GetRelativePath(Environment.CurrentDirectory, Scratch());
        Assert.Equal(0, Acad9Test.Run(rel));
    }

    [Fact]
    public void The_markup_check_passes_with_the_list_counts_as_markup_L_writes_them()
        => Assert.Equal(0, MarkupTest.Run(Scratch()));

    [Fact]
    public void The_associative_array_check_passes_with_the_AS_setting_remembered()
        => Assert.Equal(0, ArrayAssocTest.Run(Scratch()));

    [Fact]
    public void The_skew_axis_check_passes_with_the_grid_its_columns_and_footing_following_a_moved_axis()
        => Assert.Equal(0, SkewAxisTest.Run(Scratch()));

    /// A shared grid drawn with the dash grid manager on two storeys, the grid following each step.
    static (CadDocument, CadEditor) SharedGrid()
    {
        var doc = DalmerixCad.NewDocument();
        // KtLinkAuto.Run runs after each editor step, and this is what makes storey edits reach
        // the shared grid.
        var ed = new CadEditor(doc, CadScene.From(doc, "t")) { AfterStep = KtLinkAuto.Run };
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1600, H = 1000 });
        // Storey 2 sits at 3.6 with its region from 26000,-4000 to 46000,13000 and base 30000,0.
        // The grid is then made with spacings "4000 4000 4000" and "5000 4000".
        foreach (var t in new[] { "-TANG", "THEM", "Tầng 1", "0", "THEM", "Tầng 2", "3.6", "VUNG", "Tầng 1", "-4000,-4000", "16000,13000", "0,0",
                                  "VUNG", "Tầng 2", "26000,-4000", "46000,13000", "30000,0", "", "-QLTRUC", "4000 4000 4000", "", "5000 4000", "", "", "M" }) ctl.Submit(t);
        return (doc, ed);
    }

    [Fact]
    public void A_grid_label_renamed_an_axis_end_dragged_or_an_axis_deleted_on_one_storey_changes_the_shared_grid()
    {
        var (doc, ed) = SharedGrid();
        // Renaming storey 1's B label (x below 20000) has to carry over to storey 2 as B1.
        ed.SetText(doc.Entities.OfType<TextEntity>().First(t => t.Value == "B" && t.InsertPoint.X < 20000), "B1");
        var x3 = KtDatum.FindAxis(doc, "Tầng 2", "X", "3");
        // This drags the end of storey 2's axis X 3 to 2000 past its higher end.
        ed.EditEntity(x3, () => x3.EndPoint = new CSMath.XYZ(x3.EndPoint.X, Math.Max(x3.StartPoint.Y, x3.EndPoint.Y) + 2000, 0), "kéo đầu trục");
        ed.Delete([KtDatum.FindAxis(doc, "Tầng 2", "Y", "C")]);
        var g = KtDatum.LoadGrid(KcCad.Load(doc));
        // The grid's Y names become A and B1: the rename carried over and the deleted C was
        // dropped. Storey 1 also loses its C axis.
        Assert.Equal(["A", "B1"], g.NY);
        Assert.NotNull(KtDatum.FindAxis(doc, "Tầng 2", "Y", "B1"));
        Assert.Null(KtDatum.FindAxis(doc, "Tầng 1", "Y", "C"));
        // The drag is kept as the grid's only extension, keyed by storey, direction and name.
        Assert.Equal("Tầng 2|X|3", Assert.Single(g.Ext).Key);
    }

    [Fact]
    public void An_axis_move_the_shared_grid_refuses_is_noted_and_the_axis_drawn_back_on_its_storey()
    {
        var (doc, ed) = SharedGrid();
        ed.Move([KtDatum.FindAxis(doc, "Tầng 2", "X", "1")], 1000, 0);
        // The refused move leaves X 1 at x 30000, storey 2's base, and the refusal is written to
        // AutoNote.
        Assert.Equal(30000, Assert.IsType<Line>(KtDatum.FindAxis(doc, "Tầng 2", "X", "1")).StartPoint.X, 6);
        Assert.StartsWith("Lưới trục chung giữ nguyên", ed.AutoNote);
    }

    [Fact]
    public void A_regen_keeps_the_scenes_read_statistics_as_a_fresh_build_counts_them()
    {
        var cs = CadScene.From(DalmerixCad.Open(Drawing(Scratch())), "t");
        // ToArray takes a copy, so the RegenAll below cannot change the values being compared.
        var before = cs.Read.ToArray();
        cs.RegenAll();
        Assert.Equal(before, cs.Read.ToArray());
    }

    [Fact]
    public void The_discipline_preview_matches_the_old_path_byte_for_byte()
    {
        string dir = Scratch();
        Assert.Equal(0, BomonPerfTest.Run(dir, [Drawing(dir)]));
        var report = File.ReadAllText(Path.Combine(dir, "report.txt"));
        Assert.Contains("ĐẠT  ảnh bản sao nông", report);
        Assert.DoesNotContain("SAI", report);
    }

    /// Runs as the console does, with no dialog host and no form hook (a window test may have left them), and puts both back.
    static void Headless(Action run)
    {
        // The two statics are saved first, cleared for the run and restored in the finally, even
        // when the run fails.
        var (host, hook) = (Dlg.Host, SimpleForm.UiHook);
        (Dlg.Host, SimpleForm.UiHook) = (null, null);
        try { run(); }
        finally { (Dlg.Host, SimpleForm.UiHook) = (host, hook); }
    }

    /// Five storeys 30 m apart on the plan and one walled, labelled 6 × 5 m room on storey 2, drawn through the commands.
    static (CadDocument, EditController) Building(params string[] wallOpts)
    {
        var doc = DalmerixCad.NewDocument();
        var ctl = new EditController();
        ctl.Attach(new CadEditor(doc, CadScene.From(doc, "t")), new ViewXf { W = 1600, H = 1000 });
        var toks = new List<string> { "-TANG" };
        // Storey elevations are 0, 3.6, 7.2, 10.8 and 14.4. The invariant culture keeps the
        // decimal point whatever the machine's locale is.
        for (int i = 0; i < 5; i++) toks.AddRange(["THEM", "Tầng " + (i + 1), (3.6 * i).ToString(System.Globalization.CultureInfo.InvariantCulture)]);
        // Storey i runs from 30000i − 1000, −1000 to 30000i + 20000, 15000 with base 30000i, 0.
        // For storey 2 (i = 1) that is 29000,-1000 to 50000,15000 with base 30000,0.
        for (int i = 0; i < 5; i++) toks.AddRange(["VUNG", "Tầng " + (i + 1), $"{30000 * i - 1000},-1000", $"{30000 * i + 20000},15000", $"{30000 * i},0"]);
        // The closed wall loop spans 31000–37000 by 1000–6000, a 6 × 5 m room inside storey 2's
        // region. PHONG picks its centre at 34000,3500.
        toks.AddRange(["", "TUONG", .. wallOpts, "31000,1000", "37000,1000", "37000,6000", "31000,6000", "C", "", "", "PHONG", "34000,3500", ""]);
        foreach (var t in toks) ctl.Submit(t);
        return (doc, ctl);
    }

    [Fact]
    public void The_ceiling_and_shaft_check_passes_with_ceilings_built_in_3D_and_cut_by_the_shaft() => Headless(() =>
    {
        string dir = Scratch(), path = Path.Combine(dir, "c.dwg");
        DalmerixCad.Save(Building().Item1, path);
        Assert.Equal(0, CeilShaftTest.Run(dir, path));
    });

    [Fact]
    public void A_recessed_light_gives_a_3D_lamp_just_under_its_rooms_ceiling() => Headless(() =>
    {
        var (doc, ctl) = Building();
        foreach (var t in new[] { "TRAN", "34000,3500", "", "DEN", "D", "A", "34000,3500", "", "" }) ctl.Submit(t);
        var res = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true });
        // Exactly one part may carry a lamp.
        var lamp = Assert.Single(res.Parts, p => p.Lamp != null).Lamp!;
        double ceil = res.Parts.Where(p => p.Layer == "KT-3D-TRAN").Min(p => p.Zb);
        // The lamp must sit between 0.1 and 40 below the lowest ceiling base.
        Assert.InRange(ceil - lamp.Z, 0.1, 40);
    });

    [Fact]
    public void A_floor_finish_and_wall_plaster_become_3D_parts() => Headless(() =>
    {
        var (doc, ctl) = Building("V15");
        foreach (var t in new[] { "LSAN", "34000,3500", "31100,1100", "" }) ctl.Submit(t);
        var res = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true });
        Assert.Contains(res.Parts, p => p.What == "lát sàn" && p.Src is Hatch);
        Assert.Contains(res.Parts, p => p.What == "lớp trát" && p.B != null);
    });

    [Fact]
    public void The_vgtest_start_makes_its_folder_and_writes_its_report()
    {
        string dir = Path.Combine(Scratch(), "new");
        bool sample = KcCad.TestSample;
        // The vgtest start is expected to return 1, and KcCad.TestSample is restored afterwards
        // because the run can change it.
        try { Assert.Equal(1, Program.Main(["--vgtest", dir])); }
        finally { KcCad.TestSample = sample; }
        Assert.Contains("SETSA", File.ReadAllText(Path.Combine(dir, "report.txt")));
    }
}
