/*
 * Runs the console on a new drawing, loading a Lisp file before a script, then reads either the
 * saved drawing or the returned log. One test instead calls the headless Lisp self-check directly
 * and reads the lines it writes.
 */
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Jobs of the headless self-checks Cmds and Lisp, run through the console.</summary>
public class SelfCheckCmdsLispTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance and folder, which Dispose deletes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("selfcheckcl").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Runs a script, with a Lisp file loaded first, on a new drawing and saves it.</summary>
    string Run(string lsp, string scr)
    {
        File.WriteAllText(Path.Combine(dir, "t.lsp"), lsp);
        File.WriteAllText(Path.Combine(dir, "run.scr"), scr);
        return ConsoleJobTests.CoreIn(dir, "/new", Path.Combine(dir, "out.dwg"), "/lsp", Path.Combine(dir, "t.lsp"),
            "/s", Path.Combine(dir, "run.scr"), "/save");
    }

    [Fact]
    public void Align_takes_the_Vietnamese_C_and_K_answers_to_its_scale_question()
    {
        // The same alignment runs twice: a 100-long line is mapped from 0,0→100,0 onto 0,0→0,200.
        // Answering C scales it to the 200 target, so it ends at Y 200; answering K keeps it at
        // 100.
        Run("(princ)", "LINE 0,0 100,0 \nALIGN L \n0,0 0,0 100,0 0,200 C\nLINE 0,0 100,0 \nALIGN L \n0,0 0,0 100,0 0,200 K\n");
        var ls = DalmerixCad.Open(Path.Combine(dir, "out.dwg")).ModelSpace.Entities.OfType<Line>().ToList();
        Assert.Equal(200, ls[0].EndPoint.Y, 6);
        Assert.Equal(100, ls[1].EndPoint.Y, 6);
    }

    [Fact]
    public void Lisp_check_expects_substr_assoc_subst_and_search_as_the_language_gives_them()
    {
        var log = new System.Text.StringBuilder();
        // The self-check writes one "OK" line per Lisp function, showing the result it expected
        // and got.
        HeadlessLisp.Run(dir, log);
        Assert.Contains("OK   assoc: 2", log.ToString());
        Assert.Contains("OK   subst: (1 9 3 (2))", log.ToString());
        Assert.Contains("OK   chuỗi: ", log.ToString());
        Assert.Contains("OK   vl-string-search: nil", log.ToString());
    }

    [Fact]
    public void Lisp_entnext_walks_from_an_insert_through_its_attributes_to_SEQEND_and_on()
    {
        // The command makes block BA with attribute MA (default A1), inserts it, then walks
        // entnext from the insert through the attribute and SEQEND to the entity after them.
        var log = Run("""
            (defun c:dithuoctinh (/ doc blk ie ae)
              (setq doc (vla-get-activedocument (vlax-get-acad-object))
                    blk (vla-add (vla-get-blocks doc) (vlax-3d-point '(0 0 0)) "BA"))
              (vla-addattribute blk 3.0 0 "Mã" (vlax-3d-point '(0 -15 0)) "MA" "A1")
              (vla-insertblock (vla-get-modelspace doc) (vlax-3d-point '(100 0 0)) "BA" 1 1 1 0)
              (setq ie (entlast) ae (entnext ie))
              (princ (strcat "\nDI " (cdr (assoc 0 (entget ae))) " " (cdr (assoc 1 (entget ae)))
                " " (cdr (assoc 0 (entget (entnext ae)))) " " (cdr (assoc 0 (entget (entnext (entnext ae)))))))
              (princ))
            """, "DITHUOCTINH\n");
        // After SEQEND, entnext leaves the insert's chain and reaches the next entity, a VIEWPORT.
        Assert.Contains("DI ATTRIB A1 SEQEND VIEWPORT", log);
    }
}
