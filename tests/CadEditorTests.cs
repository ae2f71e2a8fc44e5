/*
 * Checks CadEditor's undo stack. Begin and End fold several edits into one named step, and
 * AbortOpen rolls back an open group without recording it. Undo and redo also restore data an edit
 * wrote outside the entity list. Lines snapshots each line's handle and start Y in handle order so
 * states before and after can be compared.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class CadEditorTests
{
    static List<(ulong, double)> Lines(CadDocument doc) =>
        doc.Entities.OfType<Line>().Select(l => (l.Handle, l.StartPoint.Y)).OrderBy(x => x.Handle).ToList();

    [Fact]
    public void Begin_End_makes_one_undo_step_and_redo_gives_the_same_entities_back()
    {
        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var a = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(10, 0, 0) };
        ed.AddEntities(new List<Entity> { a }, "a");
        var before = Lines(doc);

        ed.Begin("group");
        var b = new Line { StartPoint = new XYZ(0, 5, 0), EndPoint = new XYZ(10, 5, 0) };
        ed.AddEntities(new List<Entity> { b }, "b");
        ed.Move(new[] { a }, 0, 100);
        ed.End();
        var after = Lines(doc);

        // The first AddEntities made its own step, so the group is the second.
        Assert.Equal(2, ed.UndoCount);
        Assert.Equal("group", ed.UndoName);
        Assert.True(ed.Undo());
        Assert.Equal(before, Lines(doc));
        Assert.True(ed.Redo());
        Assert.Equal(after, Lines(doc));
        // Redo puts back the same Line object, not a copy.
        Assert.Same(b, doc.Entities.OfType<Line>().Single(l => l.StartPoint.Y == 5));
    }

    [Fact]
    public void AbortOpen_puts_the_open_group_back_and_records_no_step()
    {
        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        ed.Begin("group");
        ed.AddLine(0, 0, 10, 0);
        ed.AddLine(0, 5, 10, 5);
        // AbortOpen reports 2 for the two lines the open group added.
        Assert.Equal(2, ed.AbortOpen());
        Assert.Empty(doc.Entities);
        Assert.Equal(0, ed.UndoCount);
        // Modified stays false, so the aborted group leaves no trace.
        Assert.False(ed.Modified);
    }

    [Fact]
    public void Undo_takes_off_what_an_edit_wrote_in_the_extension_dictionary_and_the_dimension_block_and_redo_puts_it_back()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var t = new MText { Value = "a", Height = 2.5 };
        var d = new DimensionAligned(XYZ.Zero, new XYZ(100, 0, 0)) { DefinitionPoint = new XYZ(100, 20, 0) };
        Assert.Null(DimGen.Prepare(d, doc));
        ed.AddEntities(new List<Entity> { t, d }, "t");
        // AnnoEdit reports 1 for the single text it was given, made annotative in its own step.
        Assert.Equal(1, ed.AnnoEdit(new[] { t }, e => AnnoScale.Annotate(e, doc.Scales.First()), "anno", out _));
        int lines = d.Block.Entities.Count;
        ed.EditEntity(d, () =>
        {
            // A break from x 45 to 55 on the dimension line at y 20 splits its lines, so the
            // rebuilt block's entity count changes.
            DimGen.BreakDataOf(d, true).PointRefs = new() { new() { BreakType = 2, Point1 = new XYZ(45, 20, 0), Point2 = new XYZ(55, 20, 0) } };
            DimGen.Rebuild(d);
        }, "DIMBREAK");
        Assert.NotEqual(lines, d.Block.Entities.Count);
        // Two undos take off the DIMBREAK edit and then the annotative scale, latest first.
        Assert.True(ed.Undo());
        Assert.True(ed.Undo());
        Assert.False(AnnoScale.IsAnnotative(t));
        Assert.Empty(DimGen.BreakDataOf(d, false)?.PointRefs ?? new());
        Assert.Equal(lines, d.Block.Entities.Count);
        Assert.True(ed.Redo());
        Assert.True(AnnoScale.IsAnnotative(t));
    }
}
