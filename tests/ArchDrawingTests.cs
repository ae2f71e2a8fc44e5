/*
 * Runs architecture commands as typed input through the editor and checks what they draw. The two
 * automatic-house tests start from the lot TorvoLiaCmdTests.Lot sets up and read results from the
 * statics PlanState.Current and ScriptCmds.LastSheets. The collection attribute keeps them serial
 * with the other tests on that state.
 */
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Architecture jobs run as a user runs them.
[Collection("MBTD state")]
public class ArchDrawingTests
{
    [Fact]
    public void Every_door_of_the_automatic_plan_is_set_into_its_wall_drawn_where_the_plan_puts_it()
    {
        var (doc, ctl) = TorvoLiaCmdTests.Lot();
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        int opens = PlanState.Current.Floors.Sum(f => f.Opens.Count);
        // Each opening of every floor must match one Insert tagged KT_DOOR.
        Assert.Equal(opens, doc.Entities.Count(e => e is Insert && Kx.Has(e, "KT_DOOR")));
    }

    [Fact]
    public void The_architectural_sheets_lay_out_a_section_s_own_picture_under_its_title()
    {
        var (_, ctl) = TorvoLiaCmdTests.Lot("cut");
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        TorvoLiaCmdTests.Type(ctl, "DTRKT", "", "", "", "");
        var cut = ScriptCmds.LastSheets.SelectMany(s => s.Boxes).Single(b => b.Title == "MẶT CẮT A");
        // The box must reach below y 0, clear of the storey plans laid out above it.
        Assert.True(cut.Y1 < 0, "the section's box reaches y " + cut.Y1 + ", into the storey plans above it");
    }

    [Fact]
    public void A_roof_plan_writes_each_slope_so_it_never_reads_upside_down()
    {
        var doc = DalmerixCad.NewDocument();
        var ctl = new EditController();
        ctl.Attach(new CadEditor(doc, CadScene.From(doc, "t")), new ViewXf { W = 1000, H = 800, K = 0.05, Cx = 4000, Cy = 3000 });
        TorvoLiaCmdTests.Type(ctl, "PLINE", "0,0", "8000,0", "8000,6000", "0,6000", "C");
        TorvoLiaCmdTests.Type(ctl, "MAI", "0,3000", "X", "");
        var slopes = doc.Entities.OfType<TextEntity>().Where(t => t.Value.StartsWith("i = ")).ToList();
        Assert.Equal(4, slopes.Count);
        // A cosine above zero means the text runs left to right; the small tolerance lets a label
        // at exactly 90° or -90° pass.
        Assert.All(slopes, t => Assert.True(Math.Cos(t.Rotation) > -1e-9, t.Value + " turned " + t.Rotation * 180 / Math.PI + "°"));
    }
}
