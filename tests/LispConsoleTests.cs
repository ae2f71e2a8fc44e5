/*
 * Runs the console entry point on a new drawing, using script and Lisp files written to a
 * temporary folder, then reopens the saved drawing to see what the Lisp and dynamic-block commands
 * left in it. Run builds the argument list, so each test only gives its switches and file texts.
 * Dispose clears the process-wide licence settings and deletes the folder.
 */
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Lisp and dynamic blocks run from the console start (--core /lsp, /s), with the drawing saved and read back.</summary>
public class LispConsoleTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("lispcon").FullName;

    public void Dispose()
    {
        // Licence state is static, so it is put back here whatever the console run left in it.
        LorlefenLic.Platform = null;
        LorlefenLic.Enforce = false;
        LorlefenLic.Reset();
        Directory.Delete(dir, true);
    }

    /// <summary>Runs the console on a new drawing with the given files (name, text), saves it and reads it back.</summary>
    ACadSharp.CadDocument Run(string args, params (string Name, string Text)[] files)
    {
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f.Name), f.Text);
        var a = new List<string> { "/new", Path.Combine(dir, "out.dwg") };
        // A word that matches a given file name becomes that file's full path, and switches such
        // as /lsp or /save pass through. For example, "/s run.scr" becomes "/s" followed by
        // dir/run.scr.
        foreach (var w in args.Split(' ')) a.Add(files.Any(f => f.Name == w) ? Path.Combine(dir, w) : w);
        var log = new StringWriter();
        // Licence files go to a subfolder of dir, so they are removed with it. A non-zero return
        // fails the test and shows the console log.
        int rc = CoreConsole.Execute(a, log, new LorlefenLicUnix(Path.Combine(dir, "lic")));
        Assert.True(rc == 0, log.ToString());
        // Reading the file back checks what survived saving, not only what was in memory.
        return DalmerixCad.Open(Path.Combine(dir, "out.dwg"));
    }

    [Fact]
    public void A_lisp_command_loaded_and_run_from_a_script_leaves_its_entities_in_the_saved_drawing()
    {
        // The command makes lines at x 0, 10 and 20, each 50 long, on GRID. ssget finds those 3
        // lines, so the circle gets radius 3, and one of the lines moves to layer 0. That leaves 2
        // lines on GRID. The single point comes from s::startup.
        var doc = Run("/lsp grid.lsp /s run.scr /save",
            ("grid.lsp", """
                (defun c:lispgrid (/ i pts ss o)
                  (setq i 0)
                  (while (< i 3) (setq pts (cons (list (* i 10.0) 0.0 0.0) pts) i (1+ i)))
                  (foreach p pts (entmake (list '(0 . "LINE") '(8 . "GRID") (cons 10 p) (cons 11 (mapcar '+ p '(0.0 50.0 0.0))))))
                  (setq ss (ssget "X" '((0 . "LINE") (8 . "GRID"))))
                  (entmake (list '(0 . "CIRCLE") '(8 . "GRID") '(10 5.0 5.0 0.0) (cons 40 (* 1.0 (sslength ss)))))
                  (setq o (vlax-ename->vla-object (ssname ss 0)))
                  (vlax-put-property o 'Layer "0"))
                (defun s::startup () (entmake '((0 . "POINT") (10 1.0 2.0 0.0))))
                """),
            ("run.scr", "LISPGRID\n"));
        var ents = doc.ModelSpace.Entities.ToList();
        Assert.Equal(3, ents.OfType<Line>().Count());
        Assert.Equal(2, ents.OfType<Line>().Count(l => l.Layer.Name == "GRID"));
        Assert.Equal(3.0, ents.OfType<Circle>().Single().Radius);
        Assert.Single(ents.OfType<Point>());
    }

    [Fact]
    public void A_lisp_answer_to_a_prompt_reads_the_drawing_that_asks()
    {
        // The blank line ends LINE. The circle's centre is given as a Lisp expression that reads
        // group 11, the end point, of the last entity, so it lands at 37,4.
        var doc = Run("/s run.scr /save", ("run.scr", "LINE 0,0 37,4\n\nCIRCLE (cdr (assoc 11 (entget (entlast)))) 5\n"));
        var c = doc.ModelSpace.Entities.OfType<Circle>().Single();
        Assert.Equal((37.0, 4.0), (c.Center.X, c.Center.Y));
    }

    [Fact]
    public void U_in_a_lisp_line_command_takes_back_the_last_segment()
    {
        // U drops the segment to 100,100, so the next segment runs from 100,0 to 0,100 and only
        // two lines remain.
        var doc = Run("/s run.scr /save", ("run.scr", "(command \"LINE\" \"0,0\" \"100,0\" \"100,100\" \"U\" \"0,100\" \"\")\n"));
        var ends = doc.ModelSpace.Entities.OfType<Line>().Select(l => (l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y)).ToList();
        Assert.Equal(new[] { (0.0, 0.0, 100.0, 0.0), (100.0, 0.0, 0.0, 100.0) }, ends);
    }

    [Fact]
    public void A_linear_parameter_made_with_bparameter_stretches_the_insert_when_set()
    {
        // The 100×50 rectangle becomes block DOOR. Its linear parameter spans 0 to 100, and the
        // action's frame from 90,-10 to 110,60 holds only the right edge. Setting the value to 150
        // should move that edge to x 150 inside the insert's block.
        var doc = Run("/s run.scr /save", ("run.scr", """
            RECTANG 0,0 100,50
            BLOCK ALL  DOOR 0,0
            BEDIT DOOR
            BPARAMETER T 0,0 100,0 Width 10
            BACTION K 90,-10 110,60 ALL 
            BCLOSE L
            (foreach p (vlax-invoke (vlax-ename->vla-object (entlast)) 'GetDynamicBlockProperties) (vla-put-value p 150.0))
            """));
        var ins = doc.ModelSpace.Entities.OfType<Insert>().Single();
        Assert.Equal("DOOR", DynBlock.Definition(ins)!.Name);
        Assert.Equal(150, DynBlock.Values(ins).Lin.Values.Single(), 9);
        Assert.Equal(150, ins.Block.Entities.OfType<LwPolyline>().Single().Vertices.Max(v => v.Location.X), 9);
    }

    [Fact]
    public void Intersectwith_extends_only_the_entity_that_its_mode_names()
    {
        // Line a runs up x=5 from y 1 to 5, and line b lies on y=0. Only extending a reaches
        // (5,0), so of modes 0, 1 and 2, only mode 1 gives a point. The printed list is stored as
        // the text's value.
        var doc = Run("/lsp ix.lsp /s run.scr /save",
            ("ix.lsp", """
                (defun mk (l) (entmake l) (vlax-ename->vla-object (entlast)))
                (defun c:ixt (/ a b)
                  (setq a (mk '((0 . "LINE") (10 5.0 1.0 0.0) (11 5.0 5.0 0.0))) b (mk '((0 . "LINE") (10 0.0 0.0 0.0) (11 10.0 0.0 0.0))))
                  (entmake (list '(0 . "TEXT") '(10 0.0 0.0 0.0) '(40 . 1.0)
                    (cons 1 (vl-prin1-to-string (mapcar '(lambda (m) (vlax-safearray->list (vlax-variant-value (vla-intersectwith a b m)))) '(0 1 2)))))))
                """),
            ("run.scr", "IXT\n"));
        Assert.Equal("(nil (5.0 0.0 0.0) nil)", doc.ModelSpace.Entities.OfType<TextEntity>().Single().Value);
    }

    [Fact]
    public void Vla_puts_set_height_and_rotation_of_mtext_and_move_the_last_vertex_of_a_polyline()
    {
        var doc = Run("/lsp pr.lsp /s run.scr /save",
            ("pr.lsp", """
                (defun mk (l) (entmake l) (vlax-ename->vla-object (entlast)))
                (defun c:prt (/ mt pl)
                  (setq mt (mk '((0 . "MTEXT") (10 0.0 0.0 0.0) (40 . 2.0) (1 . "ab")))
                        pl (mk '((0 . "LWPOLYLINE") (100 . "AcDbEntity") (100 . "AcDbPolyline") (90 . 3) (70 . 0) (10 0.0 0.0) (10 10.0 0.0) (10 10.0 10.0))))
                  (vla-put-rotation mt 0.5) (vla-put-height mt 3.0)
                  (vla-put-endpoint pl (vlax-3d-point 20.0 10.0 0.0)))
                """),
            ("run.scr", "PRT\n"));
        // The rotation is rounded because it is read back after saving.
        var mt = doc.ModelSpace.Entities.OfType<MText>().Single();
        Assert.Equal((0.5, 3.0), (Math.Round(mt.Rotation, 9), mt.Height));
        var vs = doc.ModelSpace.Entities.OfType<LwPolyline>().Single().Vertices.Select(v => (v.Location.X, v.Location.Y));
        Assert.Equal(new[] { (0.0, 0.0), (10.0, 0.0), (20.0, 10.0) }, vs);
    }
}
