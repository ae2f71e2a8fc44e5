/*
 * Checks the DXF-style association lists that Lisp uses for entities against a bare CadDocument
 * with no editor: making an entity from a list, reading it back, matching selection filters and
 * applying extended data.
 */
using Dalmerix.Studio.Lisp;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// <summary>entmake / entget / ssget lists (LispDxf) against a drawing, without the editor.</summary>
public class LispDxfTests
{
    [Fact]
    public void EntmakeListMakesTheEntityThatEntgetAndFiltersRead()
    {
        var vm = new LispVm();
        var doc = new ACadSharp.CadDocument();
        // Naming a layer that does not exist yet adds it to the document, as the next assert
        // shows.
        var e = LispDxf.Make(doc, vm.EvalString("'((0 . \"LINE\") (8 . \"LISP\") (10 0.0 0.0 0.0) (11 100.0 0.0 0.0))"), out _);
        doc.ModelSpace.Entities.Add(e);
        Assert.True(doc.Layers.Contains("LISP"));
        vm.Set("D", LispDxf.EntGet(e, new List<string>()));
        Assert.Equal("((100.0 0.0 0.0) \"LISP\")", LispFmt.Str(vm.EvalString("(list (cdr (assoc 11 d)) (cdr (assoc 8 d)))"), true));
        // A comma in a type value lists alternatives, so "LINE,CIRCLE" matches a line.
        Assert.True(LispDxf.Match(vm, e, vm.EvalString("'((0 . \"LINE,CIRCLE\") (8 . \"LISP\"))"), new()));
        Assert.False(LispDxf.Match(vm, e, vm.EvalString("'((0 . \"CIRCLE\"))"), new()));
        Assert.Null(LispDxf.Make(doc, vm.EvalString("'((0 . \"NOSUCH\"))"), out var why));
        Assert.Contains("NOSUCH", why);
    }

    [Fact]
    public void Entmod_keeps_the_layer_named_in_a_1003_xdata_record()
    {
        var vm = new LispVm();
        var doc = new ACadSharp.CadDocument();
        var walls = new ACadSharp.Tables.Layer("WALLS");
        doc.Layers.Add(walls);
        doc.AppIds.Add(new ACadSharp.Tables.AppId("MYAPP"));
        var e = new ACadSharp.Entities.Line();
        doc.ModelSpace.Entities.Add(e);
        // The 1003 record names the layer by its name when written.
        LispDxf.Apply(doc, e, vm.EvalString("'((-3 (\"MYAPP\" (1003 . \"WALLS\"))))"), false);
        vm.Set("D", LispDxf.EntGet(e, new List<string> { "MYAPP" }));
        // On reading back, the same 1003 record holds the layer's handle in hex rather than its
        // name.
        Assert.Equal("((1003 . \"" + walls.Handle.ToString("X") + "\"))", LispFmt.Str(vm.EvalString("(cdr (cadr (assoc -3 d)))"), true));
    }
}
