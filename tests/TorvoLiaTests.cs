using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class TorvoLiaTests
{
    static SheetBox Box(string title, double w, double h) => new SheetBox { X1 = w, Y1 = h, Title = title };

    [Fact]
    public void Pack_puts_small_boxes_side_by_side_and_big_ones_on_own_sheets()
    {
        // A3 drawing area with the 4 mm tolerance: x 17..413, y 61..290 (above the title box).
        // Two 180×100 boxes need 188 mm each with the 8 mm gap, so they share one row.
        var small = new List<SheetBox> { Box("A", 180, 100), Box("B", 180, 100) };
        var s1 = SheetPacker.Pack(small, Paper.Of("A3"), new List<string>());
        Assert.Single(s1);
        Assert.Equal(small[0].PY, small[1].PY, 6);
        Assert.Equal(small[0].PX + 188, small[1].PX, 6);
        // 250×150 leaves 146 mm beside and 79 mm below it: the second one opens a new sheet.
        var big = new List<SheetBox> { Box("C", 250, 150), Box("D", 250, 150) };
        Assert.Equal(2, SheetPacker.Pack(big, Paper.Of("A3"), new List<string>()).Count);
    }

    [Fact]
    public void Pack_folds_a_table_taller_than_the_sheet_and_repeats_its_header()
    {
        // A 200 × 400 mm table (rows every 10 mm, header row 400–390). The tallest slot wide enough
        // is the 287 mm strip beside the title box, 279 mm after the gap, so the first piece runs
        // down to the lowest row line it can reach: 130 (the cut keeps 0.6 + 2 mm above it, 127.4).
        // The rest, rows 130–0, goes on a second sheet with the header moved down by 390 − 130.
        var t = Box("BẢNG THỐNG KÊ", 200, 400);
        t.HLines = Enumerable.Range(0, 41).Select(i => new double[] { 400 - 10 * i, 0, 200 }).ToList();
        var warn = new List<string>();
        var sheets = SheetPacker.Pack(new List<SheetBox> { t }, Paper.Of("A3"), warn);
        Assert.Equal(2, sheets.Count);
        var pieces = sheets.SelectMany(s => s.Boxes).ToList();
        Assert.All(pieces, p => Assert.Same(t, p.Whole));
        Assert.Equal(127.4, pieces[0].Y0, 6);
        Assert.Equal(-260, pieces[1].Parts[1][5], 6);
        Assert.Contains(warn, w => w.StartsWith("BẢNG THỐNG KÊ: cao hơn khổ giấy"));
    }

    [Fact]
    public void Quantity_workbook_round_trips_with_formulas_and_appends_below_old_rows()
    {
        // One item on one storey: a 2 × 1.5 × 0.5 footing counted twice (3 m³) plus a lump 1.2 m³.
        var it = new KtXlsx.Item { Storey = "Tầng 1", Title = "Bê tông móng", Unit = "m3" };
        it.Lines.Add(new KtXlsx.Line { Name = "M1", D = 2, R = 1.5, C = 0.5, K = 2 });
        it.Lines.Add(new KtXlsx.Line { Name = "Giằng", Kl = 1.2 });
        it.Sum = it.Lines.Sum(KtXlsx.Value);
        var path = Path.Combine(Path.GetTempPath(), "kl-" + Guid.NewGuid() + ".xlsx");
        try
        {
            Xlsx.Save(path, null, KtXlsx.Build(new List<KtXlsx.Item> { it }, "", "", "Nhà A", null));
            var old = XOld.Read(path);
            // Rows 1–4 are title, meta, blank and header; row 5 the storey, row 6 the item, 7–8 its lines.
            var det = old.Sheets["KL chi tiết"];
            Assert.Contains("<f>SUM(H7:H8)</f><v>4.2</v>", det.RowsXml);
            Assert.Contains("<f>PRODUCT(D7:F7)</f><v>1.5</v>", det.RowsXml);
            Assert.Contains("<f>C7*G7</f><v>3</v>", det.RowsXml);
            Assert.Equal(11, det.Last);
            Assert.Contains("SUMIF(&apos;KL chi tiết&apos;!J1:J11,&quot;KT01&quot;,&apos;KL chi tiết&apos;!H1:H11)".Replace("&apos;", "'"), old.Sheets["Tổng hợp"].RowsXml);
            // Updating the same file puts the new export two rows below the old content.
            Xlsx.Save(path, old, KtXlsx.Build(new List<KtXlsx.Item> { it }, "", "", "Nhà A", old));
            var again = XOld.Read(path);
            Assert.Equal(11 + 2 + 11, again.Sheets["KL chi tiết"].Last);
            Assert.Contains("<f>SUM(H20:H21)</f>", again.Sheets["KL chi tiết"].RowsXml);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Plumbing_hangs_the_water_heater_on_the_wall_behind_the_shower()
    {
        // A 2 × 2 m WC with a shower backing onto the top wall: its back point (500, 1800) snaps to
        // the wall at (500, 2000); the heater's cold-water point sits 100 mm inside, at (500, 1900).
        var room = new DnRoom { Kind = "WC", Poly = new List<DnPt> { new(0, 0), new(2000, 0), new(2000, 2000), new(0, 2000) }, X1 = 2000, Y1 = 2000 };
        var f = new DnFloor { Rooms = { room }, Items = { new DnItem { Type = "SEN", C = new DnPt(500, 1500), Room = 0 } }, X1 = 2000, Y1 = 2000 };
        var r = DnPlumb.Build(new List<DnFloor> { f }, new DnOpt(), null);
        Assert.True(r.HeaterOf.ContainsKey("0:0"));
        var bnl = Assert.Single(r.Marks, m => m.Note == "BNL");
        Assert.Equal(500, bnl.P.X, 6);
        Assert.Equal(1900, bnl.P.Y, 6);
    }
}
