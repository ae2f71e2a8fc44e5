/*
 * Each test runs commands through the console core against a fresh drawing in its own temp
 * directory. It then checks the reopened drawing, the console log or a written PDF. DrawnIn turns
 * a command list into /new a.dwg, one /c per command and /save, then reopens the file from disk.
 * Core passes arbitrary arguments and returns the log text. The last test drives the main window
 * headlessly and answers its dialogs through a static hook that it clears afterwards.
 */
using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Drafting and layout jobs run from the console start on a new drawing, the saved file read back.
public class DraftFixTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes into its own directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("draftfix").FullName;

    /// <summary>
    /// Deletes recursively, taking the drawings, PDFs and anything else the commands wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    string Core(params string[] args) => ConsoleJobTests.CoreIn(dir, args);

    ACadSharp.CadDocument Drawn(params string[] commands) => DrawnIn(dir, commands);

    /// <summary>Runs the commands on a new drawing in <paramref name="dir"/>, saves it and reads it back.</summary>
    internal static ACadSharp.CadDocument DrawnIn(string dir, params string[] commands)
    {
        string a = Path.Combine(dir, "a.dwg");
        // For commands "LINE …" and "BREAK …" the arguments become /new a.dwg /c "LINE …" /c
        // "BREAK …" /save. Trailing spaces inside a command string are passed as written.
        ConsoleJobTests.CoreIn(dir, new[] { "/new", a }.Concat(commands.SelectMany(c => new[] { "/c", c })).Append("/save").ToArray());
        // Reopening from disk means the assertions see what the save wrote, not the drawing still
        // in memory.
        return DalmerixCad.Open(a);
    }

    [Fact]
    public void Break_cuts_a_line_and_divide_puts_points_along_another()
    {
        // BREAK between x = 30 and 60 splits the first line into 0-30 and 60-100, while the second
        // line stays whole. DIVIDE into 4 on a 100-long line puts points at 25, 50 and 75 and none
        // at the ends.
        var doc = Drawn("LINE 0,0 100,0 ", "BREAK 30,0 60,0", "LINE 0,50 100,50 ", "DIVIDE 50,50 4");
        // The labels are sorted as strings, so "0-100" comes before "0-30".
        Assert.Equal(new[] { "0-100", "0-30", "60-100" },
            doc.Entities.OfType<Line>().Select(l => l.StartPoint.X + "-" + l.EndPoint.X).OrderBy(s => s));
        Assert.Equal(new[] { 25.0, 50, 75 }, doc.Entities.OfType<Point>().Select(p => p.Location.X).OrderBy(x => x));
    }

    [Fact]
    public void Pdfimport_keeps_the_space_between_words_of_a_line()
    {
        // Words are set apart by a gap in the TJ array, not by a space; the small kern inside "Hello" is no space.
        string pdf = Path.Combine(dir, "t.pdf");
        // A minimal one-page PDF with a Type1 font at size 12 and one TJ array. A TJ number n
        // shifts by n/1000 of the font size: −20 gives 0.24 pt inside "Hello", and −278 gives
        // about 3.34 pt between the words.
        File.WriteAllText(pdf, """
            %PDF-1.4
            1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj
            2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj
            3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >> endobj
            4 0 obj << /Length 48 >> stream
            BT /F1 12 Tf 50 700 Td [(He) -20 (llo) -278 (World)] TJ ET
            endstream endobj
            5 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj
            trailer << /Size 6 /Root 1 0 R >>
            %%EOF
            """);
        // Exactly one MText is expected, so all three TJ pieces must land in a single text with
        // one space between the words.
        var doc = Drawn("PDFIMPORT F " + pdf + " 0,0 1");
        Assert.Equal("Hello World", Assert.Single(doc.Entities.OfType<MText>()).Value);
    }

    [Fact]
    public void Weld1_bows_its_half_circles_to_the_picked_side_of_the_line()
    {
        // The line lies on y = 0 and the side point is at y = 1 above it. The box bottom must stay
        // at 0 and its top must rise above it, so nothing bows below the line.
        var box = Drawn("LINE 0,0 2000,0 ", "WELD1 1000,1").Entities.OfType<LwPolyline>().Single().GetBoundingBox();
        Assert.Equal(0, box.Min.Y, 6);
        Assert.True(box.Max.Y > 0);
    }

    [Fact]
    public void Overkill_removes_a_polyline_drawn_again_backwards()
    {
        // The second polyline has the same three vertices in reverse order. OVERKILL over ALL must
        // treat it as a duplicate and leave a single LwPolyline.
        var doc = Drawn("PLINE 0,0 100,0 100,50 ", "PLINE 100,50 100,0 0,0 ", "OVERKILL ALL  ");
        Assert.Single(doc.Entities.OfType<LwPolyline>());
    }

    [Fact]
    public void A_cloud_on_a_sheet_tagged_again_keeps_one_triangle_and_number()
    {
        // entmake builds a closed three-vertex LWPOLYLINE in paper space, each vertex with bulge
        // 0.5. Then GANSD runs twice on that same entity with the same value "1".
        var doc = Drawn("PSPACE", "(entmake '((0 . \"LWPOLYLINE\") (100 . \"AcDbEntity\") (100 . \"AcDbPolyline\") (90 . 3) (70 . 1) (10 10.0 10.0) (42 . 0.5) (10 60.0 10.0) (42 . 0.5) (10 35.0 50.0) (42 . 0.5)))",
            "(setq cl (entlast))", "(command \"GANSD\" cl \"\" \"1\")", "(command \"GANSD\" cl \"\" \"1\")");
        // Counts tagged entities across all block records, paper space included. Two means the
        // second run replaced the triangle and number rather than adding another pair.
        Assert.Equal(2, doc.BlockRecords.SelectMany(b => b.Entities).Count(e => Kx.Has(e, KtRevisions.TagApp)));
    }

    [Fact]
    public void Rectang_with_two_chamfer_distances_cuts_each_corner_by_both()
    {
        // On the 10 × 10 square each corner is cut with legs 6 and 2. Each cut edge is then √(36 +
        // 4) ≈ 6.325 long, and what stays of each side is 10 − 6 − 2 = 2.
        var pl = Drawn("RECTANG C 6 2 0,0 10,10").Entities.OfType<LwPolyline>().Single();
        var v = pl.Vertices.Select(p => p.Location).ToList();
        // Edge i runs from vertex i to vertex i+1, wrapping from the last vertex to the first. The
        // next assert takes the z of the cross product of each edge with the following one.
        var edges = v.Select((p, i) => v[(i + 1) % v.Count] - p).ToList();
        // The outline turns left at every vertex, so no cut runs back over another.
        Assert.All(edges.Select((e, i) => e.X * edges[(i + 1) % v.Count].Y - e.Y * edges[(i + 1) % v.Count].X), t => Assert.True(t > 0));
        // Edges that are neither horizontal nor vertical are the chamfer cuts.
        Assert.All(edges.Where(e => e.X != 0 && e.Y != 0), e => Assert.Equal(Math.Sqrt(6 * 6 + 2 * 2), e.GetLength(), 6));
    }

    [Fact]
    public void Offset_undone_in_multiple_mode_steps_on_from_the_copy_still_drawn()
    {
        // The line at y = 0 is offset by 10 in multiple mode: the pick at 5 makes a copy at 10,
        // and the pick at 15 makes one at 20. U removes the copy at 20, so the pick at 25 must
        // step from the copy at 10 and make 20 again. Stepping from the undone copy would give 30.
        var doc = Drawn("LINE 0,0 100,0 ", "OFFSET 10 50,0 M 50,5 50,15 U 50,25 E");
        Assert.Equal(new[] { 0.0, 10, 20 }, doc.Entities.OfType<Line>().Select(l => l.StartPoint.Y).OrderBy(y => y));
    }

    [Fact]
    public void Ncopy_copies_the_circle_under_the_point_from_the_second_of_two_nested_blocks()
    {
        // Block A takes the circle at 0,0 and block B the one at 100,0, and C then wraps both
        // inserts. NCOPY at 105,0 lies on B's circle, so the single loose circle copied out must
        // sit at x = 100.
        var doc = Drawn("CIRCLE 0,0 5", "-BLOCK L  A 0,0", "CIRCLE 100,0 5", "-BLOCK L  B 0,0", "-BLOCK ALL  C 0,0", "NCOPY 105,0 ");
        Assert.Equal(100, doc.Entities.OfType<Circle>().Single().Center.X);
    }

    [Fact]
    public void Splinedit_moving_a_point_of_a_closed_spline_whose_list_does_not_repeat_its_start_keeps_the_last_point()
    {
        string a = Path.Combine(dir, "s.dwg");
        var doc = new ACadSharp.CadDocument();
        var sp = new Spline { Degree = 3, Flags = SplineFlags.Closed | SplineFlags.Planar };
        // The four fit points are built directly so that the list does not repeat its start at the
        // end, with the Closed flag marking the loop.
        foreach (var (x, y) in new[] { (0.0, 0.0), (100, 0), (100, 100), (0, 100) }) sp.FitPoints.Add(new CSMath.XYZ(x, y, 0));
        doc.Entities.Add(sp);
        DalmerixCad.Save(doc, a);
        // /i loads the saved file instead of starting a new one. SPLINEDIT picks the spline at
        // 100,0, moves the fit point at 100,100 to 120,120 and exits.
        Core("/i", a, "/c", "SPLINEDIT 100,0 M 100,100 120,120 X", "/save");
        // The untouched last point 0,100 must still be in the list after the edit.
        Assert.Contains("0,100", DalmerixCad.Open(a).Entities.OfType<Spline>().Single().FitPoints.Select(p => p.X + "," + p.Y));
    }

    [Fact]
    public void A_revision_cloud_around_a_rectangle_shorter_than_its_arcs_keeps_apart_corners()
    {
        // The cloud has arc length 100 around a 20 × 10 rectangle, so every side is shorter than
        // one arc. The vertices must still come to exactly three distinct positions.
        var doc = Drawn("REVCLOUD A 100 0,0 20,10");
        var pts = doc.Entities.OfType<LwPolyline>().Single().Vertices.Select(v => v.Location.X + "," + v.Location.Y).ToList();
        Assert.Equal(3, pts.Distinct().Count());
    }

    [Fact]
    public void Title_case_on_mtext_starts_each_paragraph_with_a_capital()
    {
        // The C# literal holds two backslashes, which LISP reads as one. The MText value therefore
        // has the paragraph break \P, and the word right after it must also be capitalised.
        var doc = Drawn("(entmake (list (cons 0 \"MTEXT\") (list 10 0.0 0.0 0.0) (cons 40 2.5) (cons 1 \"one two\\\\Pthree four\")))", "TCASE L  T");
        Assert.Equal("One Two\\PThree Four", doc.Entities.OfType<MText>().Single().Value);
    }

    [Fact]
    public void Text_justified_bottom_left_stays_put_with_its_alignment_point_below_the_baseline()
    {
        // Text 10 high containing descenders. After JUSTIFYTEXT to BL the insert point stays at y
        // = 0, while the alignment point lies between −5 and −0.5.
        var doc = Drawn("(entmake (list (cons 0 \"TEXT\") (list 10 0.0 0.0 0.0) (cons 40 10.0) (cons 1 \"Agyp\")))", "JUSTIFYTEXT L  BL");
        var t = doc.Entities.OfType<TextEntity>().Single();
        Assert.Equal(0, t.InsertPoint.Y, 6);
        Assert.InRange(t.AlignmentPoint.Y, -5, -0.5);
    }

    [Fact]
    public void A_large_bathroom_set_to_a_tub_gets_a_shower_cabin_beside_it()
    {
        // K three times steps the bath choice from automatic to the tub.
        var doc = Drawn("BTWC K 0,0 3000,2600 K K K C ");
        // A dynamic insert is named by its definition, because its own block differs from it;
        // other inserts fall back to their block name.
        var names = doc.Entities.OfType<Insert>().Select(i => DynBlock.Definition(i)?.Name ?? i.Block.Name).ToList();
        Assert.Contains("NT_SEN_1200x900", names);
        Assert.Contains("Bồn tắm", names);
    }

    [Fact]
    public void Leader_with_text_keeps_its_link_to_the_text_in_the_saved_file()
    {
        // The leader runs from 0,0 to 50,50; the empty entry ends the points and "Ghi" is its
        // text.
        var doc = Drawn("LEADER 0,0 50,50  Ghi ");
        var ld = doc.Entities.OfType<Leader>().Single();
        // The link must hold both ways in the reread file: the leader points at the MText, and the
        // MText lists the leader among its reactors.
        Assert.Same(doc.Entities.OfType<MText>().Single(), ld.AssociatedAnnotation);
        Assert.Contains(ld, ld.AssociatedAnnotation.Reactors);
    }

    [Fact]
    public void A_point_typed_at_the_object_prompt_of_dimradius_picks_the_circle()
    {
        // 50,0 typed at the object prompt lies on the circle of radius 50 and selects it, and
        // 80,30 places the dimension. The measurement is therefore 50.
        var doc = Drawn("CIRCLE 0,0 50", "DIMRADIUS 50,0 80,30");
        Assert.Equal(50, doc.Entities.OfType<DimensionRadius>().Single().Measurement, 6);
    }

    [Fact]
    public void Dimangular_by_two_lines_measures_the_angle_its_arc_point_lies_in()
    {
        // Both lines start at 200,0, and the second rises at atan2(80, 50) ≈ 58°. Arc point 300,30
        // lies between the lines and gives 58. Arc point 230,120 lies at about 76°, past the
        // second line, so the sweep is the other side, 180 − 58 = 122.
        var doc = Drawn("LINE 200,0 300,0 ", "LINE 200,0 250,80 ", "DIMANGULAR 280,0 225,40 300,30", "DIMANGULAR 280,0 225,40 230,120");
        var swept = doc.Entities.OfType<DimensionAngular2Line>().Select(d =>
        {
            // Only the sweep out-value is used, converted from radians and rounded to whole
            // degrees.
            DimGen.AngularGeom(d, out _, out _, out double sweep, out _, out _, out _);
            return Math.Round(sweep * 180 / Math.PI);
        });
        Assert.Equal(new double[] { 58, 122 }, swept);
    }

    [Fact]
    public void A_layout_given_a4_through_lisp_lists_its_viewport_and_plots_on_a4()
    {
        string pdf = Path.Combine(dir, "a.pdf");
        // Makes layout L1, sets its media to A4 through the LISP object calls, lists the layouts
        // and exports to PDF. A4 landscape is 297 / 25.4 × 72 ≈ 842 by 210 / 25.4 × 72 ≈ 595
        // points.
        string log = Core("/new", Path.Combine(dir, "a.dwg"), "/c", "CIRCLE 0,0 50", "/c", "LAYOUT N L1",
            "/c", "(vla-put-CanonicalMediaName (vla-item (vla-get-layouts (vla-get-activedocument (vlax-get-acad-object))) \"L1\") \"A4\")",
            "/c", "LAYOUT ?", "/c", "EXPORTPDF L " + pdf);
        // The listing line gives the layout name, its paper and its viewport count, separated by
        // three spaces.
        Assert.Contains("L1   A4   1 khung nhìn", log);
        // A4 landscape, 297 × 210 mm, in points
        Assert.Contains("/MediaBox [0 0 842 595]", File.ReadAllText(pdf));
    }

    [Fact]
    public void Both_viewports_of_mview_2_on_a_new_drawings_layout1_are_listed_beside_the_sheets_own()
    {
        // CTAB switches to Layout1 of the new drawing, and MVIEW 2 makes two viewports in the
        // frame from 20,20 to 190,280. The listing must show A4 and a count of 2.
        string log = Core("/new", Path.Combine(dir, "a.dwg"), "/c", "CIRCLE 0,0 50", "/c", "CTAB Layout1", "/c", "MVIEW 2 D 20,20 190,280", "/c", "LAYOUT ?");
        Assert.Contains("Layout1   A4   2 khung nhìn", log);
    }

    [Fact]
    public void Hatch_and_text_of_a_new_drawing_take_the_current_layer_and_the_dalmerix_style()
    {
        // -LAYER M makes layer A current before HATCH picks inside the 100 × 100 square, and the
        // text at 0,200 is made afterwards.
        var doc = Drawn("RECTANG 0,0 100,100", "-LAYER M A ", "HATCH 50,50 ", "TEXT 0,200 5 0 abc ");
        Assert.Equal("A", doc.Entities.OfType<Hatch>().Single().Layer.Name);
        Assert.Equal("DALMERIX", doc.Entities.OfType<TextEntity>().Single().Style.Name);
    }

    [AvaloniaFact]
    public void Pagesetup_in_the_window_puts_the_paper_chosen_in_the_plot_dialog_on_the_layout()
    {
        // The main window runs headless; each Send is one command-line entry, so L1 and L2 both
        // exist before the dialogs open.
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        foreach (var t in new[] { "CIRCLE", "0,0", "50", "LAYOUT", "N", "L1", "LAYOUT", "N", "L2" }) w.Send(t);
        string target = "L1"; bool pickA4 = true;
        // Runs for each dialog shown. Task.Yield makes the rest run as a continuation instead of
        // inside the call that raised the hook. For the page setup manager it selects rows until
        // the target layout is selected, presses Modify and closes. For the plot dialog it
        // optionally picks the first paper, then clicks OK.
        AvaUi.DialogShown = async d =>
        {
            await Task.Yield();
            // At most nine rows are tried; if the target never comes up, Modify runs on whatever
            // is selected.
            if (d is PageSetupManager m) { for (int i = 0; i < 9 && m.TestSelected != target; i++) m.TestSelect(i); m.TestModify(); m.Close(); return; }
            if (pickA4) d.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "paper").SelectedIndex = 0;   // A4 ngang
            d.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "ok").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        // L2's paper is recorded before any dialog opens, so the second pass can be compared with
        // it.
        var l2 = LayoutOps.ByName(w.Doc, "L2");
        var own = (l2.PaperWidth, l2.PaperHeight);
        try
        {
            // First pass: target L1 with the first paper picked, so L1 must end up 297 × 210.
            w.Send("PAGESETUP");
            // The plot dialog opens on the layout's own paper, so OK alone leaves it as it was.
            target = "L2"; pickA4 = false;
            w.Send("PAGESETUP");
        }
        finally { AvaUi.DialogShown = null; }
        var l1 = LayoutOps.ByName(w.Doc, "L1");
        Assert.Equal((297.0, 210.0), (l1.PaperWidth, l1.PaperHeight));
        Assert.Equal(own, (l2.PaperWidth, l2.PaperHeight));
        w.Close();
    }
}
