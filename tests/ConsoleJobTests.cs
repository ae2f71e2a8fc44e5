/*
 * Drives the program's console entry point with argument lists, each building or reopening a
 * drawing in a temporary folder owned by the test. The test then checks what the run wrote:
 * take-off CSV and TSV files, IFC text, structural design tables, reopened drawings and the
 * console log. CoreIn is the one path into the program: it hands the job a licence kept under the
 * test's folder, and turns any nonzero return code into a failure. Tests that change environment
 * variables restore them in finally blocks, so later tests see the usual values.
 */
using System.Globalization;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Architecture, structure, take-off and 3D export jobs run from the console start, each on a drawing
// the same run makes; the licence is a fresh trial in a folder of the test's own.
public class ConsoleJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder; Dispose
    /// deletes it with everything the run wrote.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("consolejob").FullName;
    /// <summary>
    /// Numbers in the output files are parsed with the invariant culture, so a decimal point reads
    /// the same on any machine.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    const string Wall = "WALL 0,0 6000,0 6000,4000 0,4000 C";

    public void Dispose() => Directory.Delete(dir, true);

    string Core(params string[] args) => CoreIn(dir, args);

    /// <summary>Runs the console start with a fresh trial in <paramref name="dir"/>; the run must succeed.</summary>
    internal static string CoreIn(string dir, params string[] args)
    {
        var log = new StringWriter();
        // Everything the run prints goes into this writer. Its text is both the failure message
        // and the value that tests search.
        int rc = CoreConsole.Execute(args, log, new LorlefenLicUnix(Path.Combine(dir, "lic")));
        Assert.True(rc == 0, log.ToString());
        return log.ToString();
    }

    [Fact]
    public void A_closed_wall_is_taken_off_as_its_ring_area_times_its_height()
    {
        // Centre line 6000 × 4000, 200 thick: ring 6200 × 4200 − 5800 × 3800 = 4 m², 3 m high.
        string kl = Path.Combine(dir, "kl.csv");
        Core("/new", Path.Combine(dir, "a.dwg"), "/c", Wall, "/kl", kl);
        var row = File.ReadAllLines(kl).Single(l => l.Contains("Xây tường")).Split(';');
        // Column 7 of the semicolon-split wall row holds 4 m² × 3 m = 12, checked to six decimals.
        Assert.Equal(12, double.Parse(row[7], IC), 6);
    }

    [Fact]
    public void Ifc_wall_carries_its_axis_length_and_side_area_in_square_metres()
    {
        string ifc = Path.Combine(dir, "a.ifc");
        Core("/new", Path.Combine(dir, "a.dwg"), "/c", Wall, "/c", "IFCOUT " + ifc + " 4");
        var text = File.ReadAllText(ifc);
        // Exactly one line may declare an IFCWALL, so the closed four-segment WALL is exported as
        // a single wall.
        Assert.Single(text.Split('\n'), l => l.Contains("=IFCWALL("));
        // Axis 2 × (6000 + 4000) mm; the wall rises to the slab above, 3300 − 120 = 3180 mm: 20 m × 3.18 m.
        Assert.Contains("IFCQUANTITYLENGTH('Length',$,$,20000.,$)", text);
        Assert.Contains("IFCQUANTITYAREA('NetSideArea',$,$,63.6,$)", text);
    }

    [Fact]
    public void Beam_placed_with_dd_gets_the_steel_of_the_code_formula_and_tkkc_bars_cover_it()
    {
        string scr = Path.Combine(dir, "kc.scr"), dwg = Path.Combine(dir, "kc.dwg");
        File.WriteAllLines(scr, new[]
        {
            "-TANG THEM MONG -1.5 THEM T1 0 THEM MAI 3.6 VUNG MONG -3000,-3000 11000,7000 0,0 VUNG T1 27000,-3000 41000,7000 30000,0 VUNG MAI 57000,-3000 71000,7000 60000,0 ",
            "-QLTH Cot C1 b=300 h=300 nt=1 H1=3600 H=3600 hd=450 cotChan=-0.05 ",
            "-QLTH San S1 t=120 bd=220 hdam=450 ",
            "-QLD D1 b=220 h=450 hs=120 cotPelroro=3.6 spans=8000 \"truc=1 2\" ",
            "DCOT C1 30000,0 38000,0 30000,4000 38000,4000 ",
            "DD D1 60000,0 68000,0  60000,4000 68000,4000  ",
            "DSAN S1 60000,0 68000,4000 ",
        });
        Core("/new", dwg, "/s", scr, "/c", "TKKC ", "/save");
        // The design table is named after the drawing. Beam B1's row gives the bottom steel area
        // in column 5 and the positive moment in column 8.
        var b1 = File.ReadAllLines(Path.Combine(dir, "kc_Lorlefen_thietke.csv")).Single(l => l.Contains(",B1,")).Split(',');
        double asBot = double.Parse(b1[5], IC), mPos = double.Parse(b1[8], IC);
        // B20 Rb 11.5, CB400V Rs 350 MPa, b 220, h0 450 − 50: αm = M / (Rb b h0²), ξ = 1 − √(1 − 2αm), As = ξ Rb b h0 / Rs.
        double am = mPos * 1e6 / (11.5 * 220 * 400 * 400), xi = 1 - Math.Sqrt(1 - 2 * am);
        // Requiring a real moment keeps the formula check from passing on a zero beam. For
        // example, mPos 50 gives αm ≈ 0.1235, ξ ≈ 0.1322 and As ≈ 382 mm².
        Assert.True(mPos > 10, string.Join(",", b1));
        // Precision 0 compares the two areas rounded to whole square millimetres.
        Assert.Equal(xi * 11.5 * 220 * 400 / 350, asBot, 0);
        var p = KcCad.Load(DalmerixCad.Open(dwg)).Find("D1").P;
        double Ab(double d) => Math.PI * d * d / 4;
        // The placed bars, nBot of dBot plus nN1 of dN1, must cover asBot. They may exceed it by
        // less than one bottom bar.
        Assert.InRange(p["nBot"] * Ab(p["dBot"]) + p["nN1"] * Ab(p["dN1"]) - asBot, 0, Ab(p["dBot"]));
    }
    [Fact]
    public void The_bundled_town_house_template_runs_by_name_and_its_structure_is_taken_off_by_XKL()
    {
        string dwg = Path.Combine(dir, "nha.dwg"), tsv = Path.Combine(dir, "x.tsv");
        Core("/new", dwg, "/s", "nha_pho_ntang", "/d", "SOTANG=1");
        // The template run must also leave a PDF beside the drawing.
        Assert.True(File.Exists(Path.ChangeExtension(dwg, ".pdf")));
        // The drawing is reopened with /i. Each further /c answers the next prompt of -XKL in
        // order, the first naming the TSV output.
        Core("/i", dwg, "/c", "-XKL", "/c", tsv, "/c", "\"\"", "/c", "0", "/c", "T", "/c", "\"\"");
        Assert.Contains(File.ReadAllLines(tsv), l => l.Split('\t')[3] == "BTS");
    }

    [Fact]
    public void A_door_from_the_shipped_library_is_set_into_the_wall_with_its_code_and_floor()
    {
        string dwg = Path.Combine(dir, "cua.dwg");
        Core("/new", dwg, "/c", "TU D220 FT2 0,0 5000,0 5000,4000 0,4000 C", "/c", "-CUA D 1 2500,110 ", "/save");
        var door = DalmerixCad.Open(dwg).Entities.OfType<ACadSharp.Entities.Insert>().Single(i => Kx.Has(i, "KT_DOOR"));
        Assert.Equal("D1", Kx.Values(door, "KT_DOOR")[0]);
        Assert.Equal("T2", Kx.Values(door, "KT_QTY")[2]);
    }

    [Fact]
    public void Lisp_sees_the_open_drawing_by_name_and_ssget_X_takes_paper_space_too()
    {
        string dwg = Path.Combine(dir, "ten.dwg");
        Core("/new", dwg, "/c", "PSPACE", "/c", "LINE 0,0 10,0 ", "/c", "MSPACE", "/c", "LINE 0,0 0,10 ", "/save");
        // A second run opens the saved drawing, and its log is searched for the Lisp results.
        string log = Core("/i", dwg, "/c", "(getvar \"DWGNAME\")", "/c", "(sslength (ssget \"X\"))");
        Assert.Contains("\"ten.dwg\"", log);
        // the two lines and Layout1's own sheet viewport
        Assert.Contains("(sslength (ssget \"X\"))\n3\n", log.Replace("\r", ""));
    }

    [Fact]
    public void A_strip_footing_drawn_with_mba_runs_past_both_picked_ends_and_tkm_tables_its_steel()
    {
        string dwg = Path.Combine(dir, "mb.dwg");
        Core("/new", dwg, "/c", "MBA MB1 0,0 6000,0 ", "/c", "TKM T 0,-20000", "/save");
        var doc = DalmerixCad.Open(dwg);
        var strip = Assert.Single(KcMembers.All(doc, KcCad.Load(doc)), k => k.S == KcMembers.Shape.Strip);
        // The strip's length is the picked 6000 plus its ext value at each end.
        Assert.Equal(6000 + 2 * strip.It.P["ext"], strip.L);
        Assert.Contains(doc.Entities, e => e is ACadSharp.Entities.TextEntity t && t.Value.Contains("THỐNG KÊ CỐT THÉP MÓNG"));
    }

    [Fact]
    public void Klm_writes_its_workbook_into_documents_even_before_that_folder_exists()
    {
        string home = Environment.GetEnvironmentVariable("HOME");
        // HOME is pointed at the test folder, which has no Documents folder yet. The finally block
        // restores it even when the run fails.
        Environment.SetEnvironmentVariable("HOME", dir);
        try { Core("/new", Path.Combine(dir, "m.dwg"), "/c", "DM M1 0,0 ", "/c", "KLM T E"); }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        Assert.True(File.Exists(Path.Combine(dir, "Documents", "m.dwg_KhoiLuongMong.xlsx")));
    }

    [Fact]
    public void A_beam_mirrored_in_x_dragged_by_its_end_grip_grows_on_its_own_side()
    {
        string dwg = Path.Combine(dir, "d.dwg");
        Core("/new", dwg, "/c", "DD D1 0,0 6000,0  ", "/save");
        var doc = DalmerixCad.Open(dwg);
        var beam = Assert.Single(KcMembers.All(doc, KcCad.Load(doc)), k => k.S == KcMembers.Shape.Beam);
        // The same beam, drawn mirrored: X scale −1 turned by 180°, still from 0,0 to 6000,0.
        beam.E.XScale = -1; beam.E.Rotation = Math.PI;
        // Grip 1 is the beam's end grip, dragged to 7000,0 on the mirrored insert; the call must
        // return null.
        Assert.Null(KcMembers.ApplyGrip(new CadEditor(doc, CadScene.From(doc, "t")), beam.E, 1, 7000, 0));
        var grips = KcMembers.GripPts(KcMembers.Of(KcMembers.ProjectOf(doc), beam.E));
        // Read back through the mirrored transform, the end grip sits at x 7000, on the side it
        // was dragged to.
        Assert.Equal(7000, grips[1].X, 6);
    }

    [Fact]
    public void Kllop_keeps_millimetres_on_a_small_detail_whose_labels_match_there()
    {
        // Output files go to the test folder while this variable is set, and it is cleared
        // afterwards.
        Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
        try
        {
            // Lines of 400, 300 and 200 mm labelled in metres; the whole detail spans 200 mm.
            string log = Core("/new", Path.Combine(dir, "q.dwg"), "/c", "-LAYER M A ", "/c", "LINE 0,0 0,400 ", "/c", "TEXT 20,50 10 0 L=0.4m ",
                "/c", "-LAYER M B ", "/c", "LINE 100,0 100,300 ", "/c", "TEXT 120,50 10 0 L=0.3m ",
                "/c", "-LAYER M C ", "/c", "LINE 200,0 200,200 ", "/c", "TEXT 220,50 10 0 L=0.2m ", "/c", "KLLOP T  C");
            // The log must report all three labels as matching.
            Assert.Contains("ĐỐI CHIẾU NHÃN: 3 khớp", log);
        }
        finally { Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", null); }
    }

    [Fact]
    public void Kllop_counts_an_open_polyline_in_metres_with_its_ends_3_m_apart_as_open()
    {
        Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
        try
        {
            // INSUNITS 6 sets the drawing unit to metres. The polyline runs 10 + 10 + 10 + 7 = 37,
            // and its ends (0,0) and (0,3) stay 3 apart.
            string log = Core("/new", Path.Combine(dir, "p.dwg"), "/c", "INSUNITS 6", "/c", "-LAYER M A ", "/c", "PLINE 0,0 10,0 10,10 0,10 0,3 ", "/c", "KLLOP T  C");
            // On layer A the log must show a count of 1, a length of 37 and 0 in the next column.
            Assert.Matches(@"\nA +1 +37 +0 ", log);
        }
        finally { Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", null); }
    }
}
