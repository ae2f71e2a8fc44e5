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

    [Fact]
    public void Fixture_reading_types_a_bedside_table_as_such_and_not_as_the_bed_its_name_holds()
    {
        Assert.Equal("TAB", DnText.ItemType("Tab đầu giường", null));
        Assert.Equal("GIUONG", DnText.ItemType("Giường đôi", null));
    }

    [Fact]
    public void Plan_generator_fills_a_5_by_20_m_lot_with_rooms_and_a_stair_on_every_floor()
    {
        var o = PgOpt.TypicalFor(3, false, 5000, 20000, 0, 0, 220);
        o.W = 5000; o.D = 20000;
        var plans = PlanGen.Generate(o);
        Assert.NotEmpty(plans);
        foreach (var f in plans[0].Floors)
        {
            // The cells tile the lot: their gross areas add up to 5 m × 20 m = 100 m².
            Assert.Equal(100, f.Cells.Sum(c => (c.X1 - c.X0) * (c.Y1 - c.Y0)) / 1e6, 6);
            Assert.Contains(f.Cells, c => c.Kind == "THANG");
            Assert.NotNull(f.Stair);
        }
        Assert.Contains(plans[0].Floors[0].Cells, c => c.Kind == "KHACH");
    }

    static Project BeamProject(out Mong d1)
    {
        var prj = Project.Blank(); Ctx.Prj = prj;
        d1 = Project.NewItem("dam", "D1");   // 220×400, spans 4200 3600 4200, slab 100, columns 220
        prj.Items.Add(d1);
        Calc.SyncSpans(d1);
        return prj;
    }

    [Fact]
    public void Beam_design_gives_its_stirrup_and_a_mid_span_section_with_the_bottom_bars()
    {
        BeamProject(out var d1);
        var views = Views.Detail(d1, 1, out var r);
        // Closed stirrup: b − 2c = 220 − 50 by h − c − top cover = 400 − 25 − 40.
        var st = Assert.Single(r.Bars, b => b.Key == "st");
        Assert.Equal(new[] { 170, 335 }, st.Dims);
        Assert.Equal(new[] { "Khai triển dầm", "Mặt cắt 1-1 (gối)", "Mặt cắt 2-2 (nhịp)", "Thống kê thép" }, views.Select(v => v.Title));
        // Mid-span of the first span: 2Ø18 through bottom bars plus 1Ø16 span bar at the bottom,
        // the 2Ø16 through top bars at the top.
        var bars = views[2].D.Es.Where(e => e.T == 'D').ToList();
        Assert.Equal(3, bars.Count(e => e.Y1 < 200));
        Assert.Equal(2, bars.Count(e => e.Y1 > 200));
    }

    [Fact]
    public void Bill_of_quantities_sums_beam_concrete_and_formwork()
    {
        var prj = BeamProject(out _);
        var m = QModel.Build(prj, new Dictionary<string, int>(), new List<StripInst>(), true);
        // Clear length 12000 − 110 − 220 − 220 − 110 = 11340; depth below the slab 400 − 100.
        Assert.Equal(11.34 * 0.22 * 0.30, m.SumOf("BTD"), 6);
        Assert.Equal(2 * 11.34 * 0.30 + 11.34 * 0.22, m.SumOf("VKD"), 6);
        // The workbook: row 4 heads the concrete section, its one line is row 5.
        var path = Path.Combine(Path.GetTempPath(), "boq-" + Guid.NewGuid() + ".xlsx");
        try
        {
            Xlsx.Write(path, m);
            var sh = XOld.Read(path).Sheets["Khối lượng"];
            Assert.Contains("<f>ROUND(SUM(G5:G5),3)</f><v>0.748</v>", sh.RowsXml);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Slab_plan_from_two_panels_counts_its_bars_and_concrete()
    {
        var prj = Project.Blank(); Ctx.Prj = prj;
        var s1 = Project.NewItem("san", "S1"); prj.Items.Add(s1);
        var pans = new[] { 2000.0, 6000.0 }.Select(x => new SlabRun.Pan { Item = "S1", P = new Dictionary<string, double>(s1.P) { ["Lx"] = 4000, ["Ly"] = 3000 }, X = x, Y = 1500, L = 4000, W = 3000 }).ToList();
        SlabRun.Result run;
        using (Ctx.BodyMode(true)) run = SlabRun.Build(pans, "MB1", null, null, Views.AxisNum, Views.AxisChu);
        var plan = Project.NewItem("san", "MB1"); prj.Items.Add(plan);
        SlabShop.SetEmb("MB1", run.Lines); plan.T["nguon"] = "@MB1"; Calc.SyncSpans(plan);
        Res r; using (Ctx.BodyMode(true)) r = Calc.Run("san", plan.P);
        // Bottom X bars run 0…8000 across both panels, spread over 110…2890 at 200: 14 bars.
        var bx = Assert.Single(r.Bars, b => b.Name == "Thép lớp dưới phương X");
        Assert.Equal((8000, 14), (bx.Len, bx.N));
        // Two panels of 3780 × 2780 clear, 100 thick.
        Assert.Equal(2 * 3.78 * 2.78 * 0.1, r.Parts.Single(q => q.Code == "BTS").V, 6);
        Assert.Equal(new[] { Tuple.Create(2000.0, 1500.0, "MB1"), Tuple.Create(6000.0, 1500.0, "MB1") }, SlabShop.Covered(prj));
    }

    [Fact]
    public void Slab_plan_cuts_a_bar_longer_than_Lmax_into_lapped_pieces_staggered_in_two_sets()
    {
        Ctx.Prj = Project.Blank();
        var it = Project.NewItem("san", "MB2");
        SlabShop.SetEmb("MB2", new List<string> { "DAY 120", "NHOM B X 10 200 0 20000 500 0 1000 0 0 thử" });
        it.T["nguon"] = "@MB2"; Calc.SyncSpans(it);
        var g = SlabShop.Load(it.P, out _).G.Single();
        double lap = Math.Ceiling(Tcvn.Lap(10, 0, null) / 10 - 1e-9) * 10;
        Assert.Equal(new[] { 0, 11700 - lap }, g.PA.Select(q => q.X0));
        Assert.Equal(20000, g.PA[1].X0 + g.PA[1].L, 6);
        Assert.NotEqual(g.PA[1].X0, g.PB[1].X0);
        Assert.All(g.PB, q => Assert.True(q.L <= 11700));
    }

    [Fact]
    public void Free_plan_joins_touching_boxes_of_one_kind_into_a_room_without_a_wall_between()
    {
        var o = PgOpt.TypicalFor(1, false, 5000, 12000, 0, 0, 220); o.W = 5000; o.D = 12000;
        var f = PlanGen.FreeNew(o);
        f.Floors[0].Boxes.Clear();
        f.Floors[0].Boxes.Add(new PgBox { Kind = "KHACH", X0 = 0, Y0 = 0, X1 = 5000, Y1 = 4000 });
        f.Floors[0].Boxes.Add(new PgBox { Kind = "KHACH", X0 = 0, Y0 = 4000, X1 = 5000, Y1 = 7000 });
        f.Floors[0].Boxes.Add(new PgBox { Kind = "WC", X0 = 0, Y0 = 7000, X1 = 2000, Y1 = 9000 });
        var fl = PlanGen.FreeBuild(f).Floors[0];
        Assert.DoesNotContain(fl.Walls, w => w.Y0 < 4000 && w.Y1 > 4000 && w.X1 - w.X0 > 1000);
        Assert.Contains(fl.Walls, w => w.Y0 < 7000 && w.Y1 > 7000 && w.X0 < 1000);
        // The outer wall 220 thick trims the clear width of the WC to 2000 − 220 − 220.
        Assert.Equal(1560, fl.Cells.Single(c => c.Kind == "WC").NetW, 6);
    }

    [Fact]
    public void Free_plan_auto_grid_puts_its_axes_on_the_box_edges()
    {
        var o = PgOpt.TypicalFor(1, false, 5000, 12000, 0, 0, 220); o.W = 5000; o.D = 12000;
        var f = PlanGen.FreeNew(o);
        f.Floors[0].Boxes.Clear();
        f.Floors[0].Boxes.Add(new PgBox { Kind = "KHACH", X0 = 0, Y0 = 0, X1 = 5000, Y1 = 4000 });
        f.Floors[0].Boxes.Add(new PgBox { Kind = "WC", X0 = 0, Y0 = 4000, X1 = 2000, Y1 = 7000 });
        PlanGen.FreeGridAuto(f);
        Assert.Equal(new[] { 0.0, 2000, 5000 }, f.Grid.Xs);
        Assert.Equal(new[] { 0.0, 4000, 7000, 12000 }, f.Grid.Ys);
    }

    [Fact]
    public void Basement_wall_from_its_plan_file_counts_both_faces_and_the_corner_bars()
    {
        Ctx.Prj = Project.Blank();
        var src = Path.Combine(Path.GetTempPath(), "vach-" + Guid.NewGuid() + ".txt");
        File.WriteAllLines(src, new[] { "DOAN 4000 trục 1", "DOAN 3000 trục A" });
        try
        {
            var it = Project.NewItem("vach", "VH1");   // a 20, dv 12 a200, H 3300, starters on, goc 500
            it.T["nguon"] = src; Calc.SyncSpans(it);
            var vs = Views.Detail(it, 1, out var r);
            // Inner face: (3960 / 200 + 1) + (2960 / 200 + 1) = 20 + 15 bars.
            Assert.Equal(35, r.Bars.Single(b => b.Key == "v").N);
            // One corner between the two runs, both faces, one L bar per horizontal row.
            Assert.Equal(2 * Calc.Cnt(3300 - 100, 200), r.Bars.Single(b => b.Key == "g").N);
            Assert.Equal(new[] { "Mặt cắt vách", "Thống kê thép" }, vs.Select(v => v.Title));
        }
        finally { File.Delete(src); }
    }

    [Fact]
    public void Generated_plan_opens_in_the_free_editor_with_one_linked_stair_per_floor_and_its_openings()
    {
        var o = PgOpt.TypicalFor(3, false, 5000, 20000, 0, 0, 220); o.W = 5000; o.D = 20000;
        var p = PlanGen.Generate(o)[0];
        var f = PlanGen.FreeFrom(p, o);
        // The stair's flight and landing cells merge into one box; the boxes of all floors share one link.
        var stairs = f.Floors.Select(x => Assert.Single(x.Boxes, b => b.IsStair)).ToList();
        Assert.Single(stairs.Select(b => b.Link).Distinct());
        Assert.Equal(p.Floors.Select(x => x.Opens.Count), f.Floors.Select(x => x.Opens.Count));
        Assert.All(PlanGen.FreeBuild(f).Floors, x => Assert.NotNull(x.Stair));
    }
}
