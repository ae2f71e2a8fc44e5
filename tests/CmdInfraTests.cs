/*
 * Checks command infrastructure without a window: sheet numbering and the index frame, and which
 * lot fields the plan preview's dimensions may edit. It also checks NETLOAD in the console start,
 * and that the structure entries of the ribbon and menu resolve to commands.
 */
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class CmdInfraTests
{
    [Fact]
    public void Shop_sheets_are_numbered_from_the_start_and_the_index_frame_lists_them()
    {
        // Two 250×150 boxes don't share an A3 sheet, so the set has two sheets.
        var boxes = new List<SheetBox> { new() { X1 = 250, Y1 = 150, Title = "DẦM D1" }, new() { X1 = 250, Y1 = 150, Title = "DẦM D2" } };
        var paper = SheetShop.PaperOf("A3");
        var sheets = SheetPacker.Pack(boxes, paper, new List<string>());
        var prj = Project.Blank();
        var infos = SheetShop.Infos(sheets, paper, prj, "SD-KC-", 7);
        // Numbering starts at 7 after the prefix, in two digits: SD-KC-07, then SD-KC-08.
        Assert.Equal(new[] { "SD-KC-07", "SD-KC-08" }, infos.Select(i => i.No));
        // The layouts are named after the sheets, so the sheets carry the same numbers.
        Assert.Equal(new[] { "SD-KC-07", "SD-KC-08" }, sheets.Select(s => s.No));
        var index = SheetShop.IndexInfo(paper, prj, "SD-KC-06", "BỘ A");
        // Given the sheet infos, the index frame's texts hold its own number 06 and both sheet
        // numbers.
        var texts = SheetShop.Frame(paper, index, prj, infos, "BỘ A").Es.Select(e => e.S).ToList();
        Assert.Contains("SD-KC-06", texts);
        Assert.Contains("SD-KC-07", texts);
        Assert.Contains("SD-KC-08", texts);
        // A sheet's own frame holds no index table.
        Assert.DoesNotContain("SD-KC-08", SheetShop.Frame(paper, infos[0], prj, null, "BỘ A").Es.Select(e => e.S));
    }

    [Fact]
    public void Preview_dims_edit_the_lot_fields_only_with_options_and_never_the_tum_height()
    {
        var o = PgOpt.Typical(2, true);
        o.Front = 0; o.Rear = 2000;
        var p = new PgPlan { W = 5000, D = 20000 };
        // One floor per level of the options.
        for (int i = 0; i < o.Levels.Count; i++) p.Floors.Add(new PgFloor { Level = i });
        var dims = PlanPvDims.For(p, o);
        // Edit keys come back in this order: width, depth, then rear.
        Assert.Equal(new[] { "w", "d", "rear" }, dims.Select(d => d.Key));
        var rear = dims[2];
        Assert.Equal(2000, rear.Mm);
        // The rear dimension measures 2000 and one of its ends lies at the 20000 depth.
        Assert.Equal(20000, Math.Max(rear.A, rear.B));
        // Without options the preview only shows the dimensions.
        Assert.All(PlanPvDims.For(p, null), d => Assert.Null(d.Key));
        // Level 0 maps to h1, level 1 to hn, and index 2 gets no key.
        Assert.Equal(new[] { "h1", "hn", null }, Enumerable.Range(0, 3).Select(i => PlanPvDims.HeightKey(p, i, o)));
    }

    [Fact]
    public void The_console_start_registers_netload_for_plugins()
    {
        string dir = Directory.CreateTempSubdirectory("netload").FullName, dll = Path.Combine(dir, "none.dll");
        var o = new StringWriter();
        // The plugin file does not exist, so the NETLOAD not-found message shows the command was
        // registered and ran.
        CoreConsole.Execute(new[] { "/new", Path.Combine(dir, "a.dwg"), "/c", "NETLOAD " + dll }, o, new LorlefenLicUnix(dir));
        Assert.Contains("Không thấy tệp " + dll, o.ToString());
    }

    [Fact]
    public void Every_structure_command_the_ribbon_and_menu_offer_resolves_save_those_with_no_body_yet()
    {
        // KCTD has no command written (README); THEP3D is a window command.
        var open = "KCTD THEP3D".Split(' ');
        // Ribbon ids come from every group of the structure tab, skipping each group's first
        // entry; menu ids skip separators and entries starting with '#'.
        var ribbon = UiLayout.RibbonDef.Single(t => t[0][0] == "Kết cấu").Skip(1).SelectMany(g => g.Skip(1)).SelectMany(UiLayout.ColumnIds);
        var menu = UiLayout.MenuDef.Single(m => m[0] == "Kết cấ_u").Skip(1).Where(x => x != "-" && !x.StartsWith('#'));
        // Ids with a colon and the two listed commands are left out before the alias check.
        var ids = ribbon.Concat(menu).Where(id => !id.Contains(':') && !open.Contains(id)).Distinct();
        Assert.DoesNotContain(ids, id => ScriptCmds.Alias(id) == null);
    }
}
