/*
 * Two checks run through the program's start arguments on scratch folders. The other two use an
 * editor and controller opened here: one types a pick that layers switched off must make miss, and
 * the other attaches an image to a drawing that has a path.
 */
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The dormer and skew-axis checks, run through Program.Main as a user types them, and the typed picks
/// and the image paths that the room labels and the images of the TrinhDien check rest on.
public class SelfCheckDormerTests
{
    static string Scratch() => Directory.CreateTempSubdirectory("selfdormer").FullName;

    /// <summary>
    /// This forwards to SelfCheckGroup1Tests.Start, and the tests assert that it returns 0.
    /// </summary>
    static int Start(params string[] args) => SelfCheckGroup1Tests.Start(args);

    static (CadEditor, EditController) Open()
    {
        var doc = DalmerixCad.NewDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var ctl = new EditController();
        ctl.Attach(ed, new ViewXf { W = 1000, H = 800 });
        return (ed, ctl);
    }

    [Fact]
    public void Dormer_a_point_typed_on_a_roof_face_places_one_dormer_with_one_symbol()
        => Assert.Equal(0, Start("--headless", "Dormer", Scratch()));

    [Fact]
    public void Skew_axes_added_in_one_step_stay_on_every_storey_and_move_their_members()
        => Assert.Equal(0, Start("--skewaxistest", Scratch()));

    [Fact]
    public void A_typed_pick_misses_what_a_layer_turned_off_hides_also_inside_a_block()
    {
        var (ed, ctl) = Open();
        // Layer A is made current for the line, and then layer 0 is made current again.
        foreach (var t in new[] { "-LAYER", "M", "A", "", "LINE", "0,0", "1000,0", "", "-LAYER", "S", "0", "" }) ctl.Submit(t);
        var line = Assert.Single(ed.Doc.Entities.OfType<Line>());
        var blk = new BlockRecord("K");
        ed.Doc.BlockRecords.Add(blk);
        blk.Entities.Add(new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 1000, 0) });
        // The block's line runs 1000 up from its base, so this instance covers x 2000 from y 0 to
        // 1000.
        var ins = new Insert(blk) { InsertPoint = new XYZ(2000, 0, 0), Layer = KtWalls.EnsureLayer(ed.Doc, "B") };
        ed.AddEntities([ins], "K");
        // The ERASE picks fall on the line at 500,0 and on the block's line at 2000,500. With A
        // and B switched off, both entities must stay in the document.
        foreach (var t in new[] { "-LAYER", "OFF", "A,B", "", "ERASE", "500,0", "2000,500", "" }) ctl.Submit(t);
        Assert.Same(ed.Doc, line.Document);
        Assert.Same(ed.Doc, ins.Document);
    }

    [Fact]
    public void An_image_attached_to_a_drawing_with_a_path_is_stored_relative_to_it()
    {
        var dir = Scratch();
        var (ed, ctl) = Open();
        DalmerixCad.SetPath(ed.Doc, Path.Combine(dir, "a.dwg"));
        var png = Path.Combine(dir, "p.png");
        using (var b = new SkiaSharp.SKBitmap(4, 4)) using (var d = b.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90)) File.WriteAllBytes(png, d.ToArray());
        foreach (var t in new[] { "IMAGEATTACH", png, "0,0", "100" }) ctl.Submit(t);
        // The stored path is relative to a.dwg's folder and written with a backslash.
        Assert.Equal(".\\p.png", Assert.Single(ed.Doc.Entities.OfType<RasterImage>()).Definition.FileName);
    }
}
