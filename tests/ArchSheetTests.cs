/*
 * Checks the sheets DTRKT lays out after MBTDVE builds the automatic house, by reading the boxes
 * in ScriptCmds.LastSheets. Each test types its commands through the controller of a fresh lot,
 * answering DTRKT's prompts with four empty inputs. The collection attribute keeps these tests
 * serial with others that use the same static plan state.
 */
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Architectural sheets (DTRKT) of the automatic house, run as a user runs them.
[Collection("MBTD state")]
public class ArchSheetTests
{
    [Fact]
    public void The_architectural_sheets_take_each_floor_plan_the_automatic_house_drew()
    {
        var (doc, ctl) = TorvoLiaCmdTests.Lot();
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        TorvoLiaCmdTests.Type(ctl, "DTRKT", "", "", "", "");
        // The expected titles come from each storey that has a region, in storey order, written in
        // capitals.
        var storeys = Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).Select(t => "MẶT BẰNG " + t.Name.ToUpper()).ToList();
        Assert.NotEmpty(storeys);
        // Plan boxes sorted by Order must give exactly that list.
        Assert.Equal(storeys, ScriptCmds.LastSheets.SelectMany(s => s.Boxes).Where(b => b.Plan).OrderBy(b => b.Order).Select(b => b.Title));
    }

    [Fact]
    public void The_architectural_sheets_lay_out_a_stair_detail_by_its_section_not_its_plan_on_the_storey()
    {
        var (doc, ctl) = TorvoLiaCmdTests.Lot();
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        ScriptCmds.StairNoUiSpec = null;
        TorvoLiaCmdTests.Type(ctl, "THANG", "1500,12000", "", "40000,-10000");
        TorvoLiaCmdTests.Type(ctl, "DTRKT", "", "", "", "");
        // The stair detail is the box whose tag is a view record of kind THANG.
        var stair = ScriptCmds.LastSheets.SelectMany(s => s.Boxes).Single(b => b.Tag is KtStair.ViewRec { Kind: "THANG" });
        // The box must stay past x 30000, where the stair's section is drawn, not back at its plan
        // on the storey.
        Assert.True(stair.X0 > 30000, stair.Title + " reaches x " + stair.X0 + ", back to its plan on the storey");
    }

    [Fact]
    public void A_section_keeps_its_own_title_when_another_title_line_lies_in_its_picture()
    {
        var (doc, ctl) = TorvoLiaCmdTests.Lot("cut");
        // Adds a second title-like text inside the section's picture, which the title lookup must
        // not take for the section's own title.
        doc.Entities.Add(new TextEntity { Value = "BẢNG GHI CHÚ", InsertPoint = new CSMath.XYZ(10000, -20000, 0), Height = 250 });
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        TorvoLiaCmdTests.Type(ctl, "DTRKT", "", "", "", "");
        Assert.Contains(ScriptCmds.LastSheets.SelectMany(s => s.Boxes), b => b.Title == "MẶT CẮT A");
    }
}
