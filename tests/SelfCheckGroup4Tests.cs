using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>Jobs of the in-window and headless self-checks of group 4, run through the console.</summary>
public class SelfCheckGroup4Tests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("selfcheck4").FullName;

    public void Dispose()
    {
        LorlefenLic.Platform = null;
        LorlefenLic.Enforce = false;
        LorlefenLic.Reset();
        Directory.Delete(dir, true);
    }

    ACadSharp.CadDocument Run(string lsp, string scr)
    {
        File.WriteAllText(Path.Combine(dir, "t.lsp"), lsp);
        File.WriteAllText(Path.Combine(dir, "run.scr"), scr);
        var log = new StringWriter();
        int rc = CoreConsole.Execute(new List<string> { "/new", Path.Combine(dir, "out.dwg"), "/lsp", Path.Combine(dir, "t.lsp"),
            "/s", Path.Combine(dir, "run.scr"), "/save" }, log, new LorlefenLicUnix(Path.Combine(dir, "lic")));
        Assert.True(rc == 0, log.ToString());
        return DalmerixCad.Open(Path.Combine(dir, "out.dwg"));
    }

    [Fact]
    public void Lisp_entnext_walks_the_same_entities_as_ssget_X_and_ssget_S_takes_one_filtered_pick()
    {
        var doc = Run("""
            (defun c:demsl (/ n e s)
              (setq n 0 e (entnext))
              (while e (setq n (1+ n) e (entnext e)))
              (setq s (ssget ":S" '((0 . "CIRCLE"))))
              (entmake (list '(0 . "TEXT") '(10 0.0 0.0 0.0) '(40 . 1.0)
                (cons 1 (strcat (itoa n) "/" (itoa (sslength (ssget "X"))) "/" (itoa (sslength s)))))))
            """, "CIRCLE 100,0 10\nLINE 0,0 50,0\n\nDEMSL 110,0\n");
        Assert.Equal("3/3/1", doc.ModelSpace.Entities.OfType<TextEntity>().Single().Value);
    }
}
