/*
 * Aligns one line's face to a reference face at an offset, then locks the pair so that editing the
 * reference moves the locked line as well. Setting KtLinkAuto.Run as the editor's AfterStep hook
 * is what reapplies the lock inside the same step. The undo check depends on that: one undo must
 * restore both lines.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class AlignTests
{
    [Fact]
    public void Locked_face_follows_its_reference_in_the_same_undo_step_and_the_lock_goes_when_the_reference_is_deleted()
    {
        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t")) { AfterStep = KtLinkAuto.Run };
        var r = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 3000, 0) };
        var t = new Line { StartPoint = new XYZ(500, 0, 0), EndPoint = new XYZ(500, 3000, 0) };
        ed.AddEntities(new List<Entity> { r, t }, "lines");
        var rf = KtAlign.Faces(doc, null, r)[0];

        // The reference runs up, so its left normal points to -x: an offset of -200 puts t at x = 200.
        Assert.Null(KtAlign.Align(ed, rf, KtAlign.Faces(doc, null, t)[0], -200));
        Assert.Equal(200, t.StartPoint.X, 6);
        KtAlign.Lock(ed, rf, KtAlign.Faces(doc, null, t)[0], -200);

        ed.Begin("move"); ed.Move(new[] { r }, 700, 0); ed.End();
        // Moving the reference 700 in x carries the locked line with it: 200 + 700 = 900.
        Assert.Equal(900, t.EndPoint.X, 6);
        Assert.True(ed.Undo());
        // A single undo restores the reference and the line that followed it.
        Assert.Equal(0, r.StartPoint.X, 6);
        Assert.Equal(200, t.StartPoint.X, 6);

        ed.Begin("delete"); ed.Delete(new List<Entity> { r }); ed.End();
        Assert.Empty(KtAlign.Load(doc));
    }
}
