/*
 * Drives the automatic-plan engine from test code: it resets the process-wide remembered settings
 * and plan state, then either calls the plan drawer directly or types commands into an edit
 * controller attached to a new document, and checks the entities, sheets or output files that
 * result. Both classes are in the "MBTD state" collection, so xUnit runs their tests one after
 * another, never in parallel, while they share the static PlanState. Open, Type and Lot are reused
 * across tests; Lot resets the state, opens a controller and picks a 5 × 20 m lot, after which
 * PlanState.Current must hold a plan.
 */
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// MBTDVE draws the current automatic plan into the drawing.
[Collection("MBTD state")]
public class MbtdTests
{
    [Fact]
    public void Drawing_the_automatic_plan_puts_walls_and_a_labelled_room_for_every_cell_on_each_floor()
    {
        // Settings and plan state are reset field by field before regenerating, since earlier
        // tests in the collection may have left an edit in progress or a lot picked.
        UiMem.Dir = null;
        UiMem.Reload();
        PlanState.Opt = PgOpt.Typical(2, false);
        PlanState.Editing = false; PlanState.Edit = null; PlanState.HasLot = false; PlanState.Index = 0;
        // Every optional layer is switched off and only room labels stay on, which keeps the drawn
        // result small.
        foreach (var fl in new[] { "furn", "dim", "axes", "cut", "elev", "steps", "sets" }) PlanState.SetFlag(fl, false);
        PlanState.SetFlag("label", true);
        PlanState.RegenerateNow();
        var plan = PlanState.Current;
        Assert.NotNull(plan);

        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        string res = KtMbtd.Draw(ed, MbtdCmds.DataStr(0, 0));

        Assert.StartsWith("Mặt bằng tự động: " + plan.Floors.Count + " tầng", res);
        // One area label is expected per cell, summed over all floors.
        Assert.Equal(plan.Floors.Sum(f => f.Cells.Count), doc.Entities.OfType<MText>().Count(t => t.Value.Contains("m²")));
        // Walls must come out as regions on KT-TUONG that carry KT_QTY data.
        Assert.Contains(doc.Entities, e => e is Region && e.Layer.Name == "KT-TUONG" && Kx.Has(e, "KT_QTY"));
    }
}

// The building engine's commands typed as a user would: a lot (MBTDLO), its plan (MBTDVE),
// the whole town house (NHAPHO: structure, sheets, estimate) and a structural sample (MAU).
[Collection("MBTD state")]
public class TorvoLiaCmdTests
{
    /// <summary>
    /// Builds a new document with its scene and editor, and attaches a controller with a 1000 × 800
    /// view.
    /// </summary>
    static (CadDocument, EditController) Open()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1000, H = 800, K = 4, Cx = 50, Cy = 50 });
        return (doc, ctl);
    }

    /// <summary>
    /// Collects the value and insertion Y of both multiline and single-line texts; any other entity
    /// maps to null and is dropped.
    /// </summary>
    static List<(string V, double Y)> Texts(CadDocument doc) => doc.Entities
        .Select(e => e is MText m ? (m.Value, m.InsertPoint.Y) : e is TextEntity t ? (t.Value, t.InsertPoint.Y) : (null, 0)).Where(t => t.Item1 != null).ToList();

    /// <summary>
    /// Starts the command, then submits each answer in the given order, exactly as given, empty
    /// strings included.
    /// </summary>
    internal static void Type(EditController ctl, string cmd, params string[] answers)
    {
        ctl.Start(cmd);
        foreach (var a in answers) ctl.Submit(a);
    }

    // A 5 × 20 m lot picked by its two corners, the short lower edge as frontage.
    internal static (CadDocument, EditController) Lot(params string[] flags)
    {
        UiMem.Dir = null;
        UiMem.Reload();
        PlanState.Opt = PgOpt.Typical(2, false);
        PlanState.Editing = false; PlanState.Edit = null; PlanState.HasLot = false; PlanState.Index = 0;
        // A flag is on only when its name is passed in, so each caller chooses which extra
        // drawings it needs, such as "cut" and "elev".
        foreach (var fl in new[] { "furn", "dim", "axes", "cut", "elev", "steps", "sets" }) PlanState.SetFlag(fl, flags.Contains(fl));
        PlanState.SetFlag("label", true);
        var (doc, ctl) = Open();
        // The lot is picked by the corners 0,0 and 5000,20000.
        Type(ctl, "MBTDLO", "", "0,0", "5000,20000", "");
        Assert.NotNull(PlanState.Current);
        return (doc, ctl);
    }

    [Fact]
    public void A_plan_drawn_on_a_lot_keeps_every_room_outlined_in_its_storey_frame_and_the_sections_below_the_storeys()
    {
        var (doc, ctl) = Lot("cut", "elev");
        Type(ctl, "MBTDVE");
        var p = PlanState.Current;
        // dStep is the spacing between storey frames along X. Taking X modulo the step maps a
        // label back into its own frame: one at step + 2500 gives 2500, which must lie within the
        // 0 … 5000 lot width.
        double step = MbtdCmds.dStep;
        var rooms = doc.Entities.OfType<MText>().Where(t => t.Value.Contains("m²")).ToList();
        Assert.Equal(p.Floors.Sum(f => f.Cells.Count), rooms.Count);
        Assert.All(rooms, t =>
        {
            double x = t.InsertPoint.X % step;
            Assert.InRange(x, 0, 5000);
            Assert.InRange(t.InsertPoint.Y, 0, 20000);
            // Each room label is linked by handle, under RoomApp, to a boundary polyline on
            // KT-BIEN-PHONG.
            Assert.True(doc.TryGetCadObject<LwPolyline>(Kx.Handle(t, KtRooms.RoomApp), out var b) && b.Layer.Name == "KT-BIEN-PHONG");
        });
        Assert.Contains(doc.Entities.OfType<MText>(), t => t.Value == "\\LMẶT BẰNG TẦNG 1\\l");
        var figs = Texts(doc).Where(t => t.V.Contains("MẶT CẮT") || t.V.Contains("MẶT ĐỨNG")).ToList();
        Assert.True(figs.Count >= 2);
        // Section and elevation titles must lie below −6000, under the storey frames, which start
        // at Y 0.
        Assert.All(figs, t => Assert.True(t.Y < -6000, t.V + " at " + t.Y));
    }

    [Fact]
    public void A_hand_cut_across_a_storey_reaches_down_to_its_region_bottom_and_no_further()
    {
        var (doc, ctl) = Open();
        // The storey's axis 1-A lies 3000 in from the region's left edge and 1000 up from its bottom.
        Type(ctl, "-TANG", "THEM", "T1", "0", "VUNG", "T1", "-3000,-1000", "8000,9000", "0,0", "");
        // A 220 mm square column centred at 2500,4000, on the line of the cut drawn below.
        var col = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-COT") };
        foreach (var (x, y) in new[] { (2390.0, 3890.0), (2610, 3890), (2610, 4110), (2390, 4110) }) col.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(x, y)));
        ctl.Ed.AddEntities(new List<Entity> { col }, "cột");
        // The cut runs from 2500,1000 to 2500,7000 inside a region spanning Y −1000 … 9000; the
        // stored ends come out at −700 and 8700, 300 inside the region's bottom and top edges.
        Type(ctl, "MBTDMC", "2500,1000", "2500,7000", "1000,4000", "A", "0,-30000");
        var cut = KtSection.Parse(KtStair.All(doc).Single(v => v.Kind == "MCAT").Input);
        Assert.Equal((-700.0, 8700.0), (cut.P1[1], cut.P2[1]));
    }

    [Fact]
    public void The_town_house_package_packs_its_structural_sheets_and_writes_the_estimate()
    {
        string dir = Directory.CreateTempSubdirectory("nhapho").FullName;
        // The estimate workbook is written to this temporary folder; the variable is cleared in
        // finally, even if an assertion fails.
        Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
        try
        {
            var (doc, ctl) = Lot();
            Type(ctl, "NHAPHO", "A", "B", "C", "", "", "", "", "T", "300");
            // Structural sheets are the model sheets whose names start with "KC-".
            var kc = Plot.ModelSheets(doc).Where(s => s.Name.StartsWith("KC-")).ToList();
            Assert.NotEmpty(kc);
            Assert.Single(Directory.GetFiles(dir, "*_DuToanCongTrinh.xlsx"));
        }
        finally { Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", null); }
    }

    [Fact]
    public void Shop_page_frames_go_one_to_a_sheet_when_two_do_not_fit_an_A2_and_take_their_member_names()
    {
        var (doc, ctl) = Open();
        var lay = KtWalls.EnsureLayer(doc, "VNM_TRANG");
        var ents = new List<Entity>();
        // At 1:25 a 10 × 6 m frame is 400 × 240 mm: two side by side (800) or stacked (480) overflow
        // the A2 area inside the frame and above the title block (562 × 344 mm).
        foreach (var (x, tag) in new[] { (0.0, "1|25||DẦM|D1"), (20000.0, "2|25||DẦM|D2") })
        {
            // Each frame gets a closed 10 × 6 m outline, a tag text with '|'-separated fields
            // (scale 25, member D1 or D2) and a line inside it as content.
            var p = new LwPolyline { IsClosed = true, Layer = lay };
            foreach (var (vx, vy) in new[] { (x, 0.0), (x + 10000, 0.0), (x + 10000, 6000.0), (x, 6000.0) }) p.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(vx, vy)));
            ents.Add(p);
            ents.Add(new TextEntity { Value = tag, InsertPoint = new CSMath.XYZ(x + 100, 100, 0), Height = 100, Layer = lay });
            ents.Add(new Line { StartPoint = new CSMath.XYZ(x + 1000, 1000, 0), EndPoint = new CSMath.XYZ(x + 9000, 5000, 0) });
        }
        ctl.Ed.AddEntities(ents, "khung trang");
        Type(ctl, "DTRKM", "A2", "", "", "");
        var sheets = Plot.ModelSheets(doc).OrderBy(s => s.Name).ToList();
        // Because the two frames do not fit one A2 sheet, three sheets result: SD-KC-00 plus one
        // for each frame.
        Assert.Equal(new[] { "SD-KC-00", "SD-KC-01", "SD-KC-02" }, sheets.Select(s => s.Name));
        // The title block's values, after the first, must hold the sheet name and a title built
        // from the member name D2.
        Assert.Contains(doc.Entities.OfType<Insert>(), i => Kx.Values(i, SheetCmds.SetApp).Skip(1).Take(2).SequenceEqual(new object[] { "SD-KC-02", "CHI TIẾT DẦM D2" }));
    }

    [Fact]
    public void The_structural_sample_counts_the_tie_beam_stirrups_segment_by_segment()
    {
        var (doc, ctl) = Open();
        Type(ctl, "MAU");
        // GM1 runs 3300, 3900, 3300 mm on two rows; Ø6 a100 in L/4 at each end, a200 between:
        // 3300 → 2 × 8 + 7 = 23, 3900 → 2 × 10 + 8 = 28, so 2 × (23 + 28 + 23) = 148.
        Assert.Contains(Texts(doc), t => t.V == "THỐNG KÊ CỐT THÉP GIẰNG MÓNG GM1 (TỔNG L = 21.00 m)");
        Assert.Contains(Texts(doc), t => t.V == "148");
    }
}
