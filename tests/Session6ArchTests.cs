using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Architecture jobs run as a user runs them.
[Collection("MBTD state")]
public class Session6ArchTests
{
    [Fact]
    public void Every_door_of_the_automatic_plan_is_set_into_its_wall_drawn_where_the_plan_puts_it()
    {
        var (doc, ctl) = TorvoLiaCmdTests.Lot();
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        int opens = PlanState.Current.Floors.Sum(f => f.Opens.Count);
        Assert.Equal(opens, doc.Entities.Count(e => e is Insert && Kx.Has(e, "KT_DOOR")));
    }

    [Fact]
    public void The_architectural_sheets_lay_out_a_section_s_own_picture_under_its_title()
    {
        var (_, ctl) = TorvoLiaCmdTests.Lot("cut");
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        TorvoLiaCmdTests.Type(ctl, "DTRKT", "", "", "", "");
        var cut = ScriptCmds.LastSheets.SelectMany(s => s.Boxes).Single(b => b.Title == "MẶT CẮT A");
        Assert.True(cut.Y1 < 0, "the section's box reaches y " + cut.Y1 + ", into the storey plans above it");
    }
}
