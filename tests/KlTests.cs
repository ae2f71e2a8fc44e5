using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KlTests
{
    const string SatHead = "400 0 1 0\n16 Autodesk AutoCAD 19 ASM 228.0.0.65535 NT 3 now\n25.4 1e-06 1e-10\n";

    [Fact]
    public void Circle_edge_gives_two_half_circle_bulges_and_its_true_area()
    {
        // One face, one loop, one coedge on a closed circle of radius 2 about (1, 1).
        var sat = SatHead + "body $-1 $1 $-1 $-1 #\nlump $-1 $-1 $2 $0 #\nshell $-1 $-1 $-1 $3 $-1 $1 #\n" +
                  "face $-1 $-1 $4 $2 $-1 $-1 forward double out #\nloop $-1 $-1 $5 $3 #\n" +
                  "coedge $-1 $5 $5 $-1 $6 forward $4 $-1 #\nedge $-1 $7 $7 $5 $8 forward #\nvertex $-1 $6 $9 #\n" +
                  "ellipse-curve $-1 1 1 0 0 0 1 2 0 0 1 I I #\npoint $-1 3 1 0 #\nEnd-of-ACIS-data\n";
        var o = AcisOutline.From(Encoding.ASCII.GetBytes(sat), false);
        Assert.Null(o.Error);
        Assert.Equal(Math.PI * 4, o.Area, 9);
        var f = o.Faces[0][0];
        var want = new double[] { 3, 1, 1, -1, 1, 1 };   // x, y, bulge: two counter-clockwise halves
        for (int i = 0; i < 6; i++) Assert.Equal(want[i], f[i], 9);
    }

    [Fact]
    public void Region_written_as_sab_or_sat_reads_back_with_its_round_hole()
    {
        var outer = new List<Seg> { Seg.Line(0, 0, 10, 0), Seg.Line(10, 0, 10, 10), Seg.Line(10, 10, 0, 10), Seg.Line(0, 10, 0, 0) };
        var hole = new List<Seg> { Seg.Bulge(7, 5, 3, 5, -1), Seg.Bulge(3, 5, 7, 5, -1) };
        var faces = new List<List<List<Seg>>> { new() { outer, hole } };
        foreach (var (data, bin) in new[] { (AcisWriter.RegionSegs(faces), true), (AcisWriter.RegionSat(faces), false) })
        {
            var o = AcisOutline.From(data, bin);
            Assert.Null(o.Error);
            Assert.Equal(100 - 4 * Math.PI, o.Area, 6);   // 10 x 10 less a circle of radius 2
            Assert.Equal(2, o.Faces[0].Count);
            Assert.Contains(o.Loops, l => l.Length == 8 && l.Max() == 10 && l.Min() == 0);
        }
    }

    [Fact]
    public void Unreadable_acis_reports_an_error()
    {
        Assert.NotNull(AcisOutline.From(Encoding.ASCII.GetBytes("no acis here"), false).Error);
        Assert.NotNull(AcisOutline.From(Encoding.ASCII.GetBytes("ASM BinaryFile4xxxxxxxxxxxxxxxx\u00FF"), true).Error);
    }

    static LwPolyline Wall(CadDocument doc, double x0, double y0, double x1, double y1, string storey = "T1")
    {
        if (!doc.Layers.TryGetValue("KT-TUONG", out var layer)) doc.Layers.Add(layer = new Layer("KT-TUONG"));
        var w = new LwPolyline { IsClosed = true, Layer = layer };
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }) w.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
        doc.Entities.Add(w);
        Kx.Set(w, "KT_QTY", "W", "T200", storey, "GACH", 3300.0, 200.0);
        return w;
    }

    [Fact]
    public void A_plan_drawn_twice_is_taken_out_of_the_take_off_scope()
    {
        var doc = new CadDocument();
        foreach (double dx in new[] { 0.0, 20000 }) { Wall(doc, dx, 0, dx + 5000, 200); Wall(doc, dx, 0, dx + 200, 4000); }
        var lone = Wall(doc, 40000, 0, 45000, 200);
        var kc = new KtKl.Ctx(doc);
        Assert.Equal(3, KtKl.Plans(kc).Count);
        kc.Dups = KtKl.DuplicatePlans(kc);
        var dup = Assert.Single(kc.Dups);
        Assert.Equal(new double[] { 20000, 0, 25000, 4000 }, dup.Box);
        Assert.Contains("1 mặt bằng", KtKl.DupsNote(kc.Dups));
        Assert.True(KtKl.PtInScope(kc, 2500, 100));
        Assert.False(KtKl.PtInScope(kc, 22500, 100));
        Assert.True(KtKl.InScope(kc, lone));
        Assert.False(KtKl.InScope(new KtKl.Ctx(doc) { Box = new double[] { 0, 0, 30000, 5000 } }, lone));
    }

    [Fact]
    public void Audit_lists_walls_doors_and_rooms_still_missing_quantity_data()
    {
        var doc = new CadDocument();
        Wall(doc, 0, 0, 5000, 200);
        var bare = Wall(doc, 0, 1000, 5000, 1200);
        Kx.Remove(bare, "KT_QTY");
        var door = new Insert(new BlockRecord("D")) { InsertPoint = new XYZ(1000, 100, 0) };
        doc.Entities.Add(door);
        Kx.Set(door, "KT_DOOR", "D1", 900.0, 2200.0, "GO", "CUA DI");
        var room = new LwPolyline { IsClosed = true };
        foreach (var (x, y) in new[] { (0.0, 0.0), (5000.0, 0.0), (5000.0, 4000.0) }) room.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
        doc.Entities.Add(room);
        var label = new MText { InsertPoint = new XYZ(3000, 1000, 0) };
        doc.Entities.Add(label);
        Kx.Set(label, "KT_ROOM", room.Handle, "P1", "Ngủ", "T1", 0.0, (short)2);
        var kc = new KtKl.Ctx(doc);
        var issues = KtKl.Audit(kc);
        Assert.Equal(new[] { "Tuong", "Cua", "Phong" }, issues.Select(i => i.Group));
        Assert.Same(bare, Assert.Single(issues[0].Ents));
        Assert.Same(door, Assert.Single(KtKl.DoorsMissing(kc)));
        Assert.Equal("1 " + issues[2].Text + ": " + KtQty.H(room), KtKl.IssueLine(issues[2]));
        Kx.Set(door, "KT_QTY", "D", "D1", "T1", "GO", 2200.0, 0.0);
        Assert.Equal(2, KtKl.Audit(new KtKl.Ctx(doc)).Count);
    }

    [Fact]
    public void Wall_take_off_deducts_the_openings_and_the_column_inside_it()
    {
        var doc = new CadDocument();
        var wall = Wall(doc, 0, 0, 5000, 200);   // 3300 high in Wall(); set 3000 here
        Kx.Set(wall, "KT_QTY", "W", "T200", "T1", "GACH", 3000.0, 200.0);
        Insert Opening(string code, double w, double h, double sill, bool nominal)
        {
            var d = new Insert(new BlockRecord(code)) { InsertPoint = new XYZ(2000, 100, 0) };
            doc.Entities.Add(d);
            Kx.Set(d, "KT_DOOR", code, nominal ? 1.0 : w, h, "GO", "CUA");
            if (nominal) Kx.Set(d, "KT_NOMINAL", w);
            Kx.Set(d, "KT_QTY", "D", code, "T1", "GO", h, sill);
            Kx.Set(d, "KT_HOST", wall.Handle);
            return d;
        }
        Opening("D1", 900, 2200, 0, false);
        Opening("S1", 1200, 1400, 2000, true);   // only 1000 of its 1400 lies below the wall top
        doc.Layers.Add(new Layer("KT-COT"));
        var col = new LwPolyline { IsClosed = true, Layer = doc.Layers["KT-COT"] };
        foreach (var (x, y) in new[] { (-100.0, 0.0), (200.0, 0.0), (200.0, 200.0), (-100.0, 200.0) }) col.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
        doc.Entities.Add(col);
        var q = new KtQty.Ctx(doc);
        var scope = KtQty.Scope(q, new List<Entity> { wall });
        Assert.Equal(3, scope.Count);
        var rows = KtQty.Report(q, scope);
        // 5 x 0.2 x 3 = 3 m3; openings 0.9 x 2.2 + 1.2 x 1.0 = 3.18 m2, x 0.2 = 0.636 m3;
        // column 0.2 x 0.2 inside the wall x 3 = 0.12 m3; 3 - 0.636 - 0.12 = 2.244 m3.
        Assert.Equal(new[] { "1", "3", "1", "0.2", "3.18", "0.636", "0.12", "2.244", "tru cua=2; tru cot=0.12" }, rows[0][5..]);
        Assert.Equal("1 tường, tổng KHỐI LƯỢNG 2.244 m3; 2 cửa", KtQty.Vi(KtQty.Summary(rows)));
        doc.Entities.Remove(col);
        Assert.Equal("2.364", KtQty.Report(q, KtQty.ResolveScope(q, scope))[0][12]);
    }

    [Fact]
    public void An_l_shaped_wall_splits_into_its_two_faces_at_the_wall_ends()
    {
        var l = new double[] { 0, 0, 5000, 0, 5000, 3000, 4800, 3000, 4800, 200, 0, 200 };
        var g = KtQty.FaceGroups(KtQty.LoopsOf(KtQty.RegionOf(new List<double[]> { l })), 200);
        Assert.Equal(2, g.Count);
        Assert.All(g, f => Assert.Equal(2, f.Count));
        var outer = g.Single(f => f.Any(s => s[1] == 0 && s[3] == 0));
        Assert.Equal(20, KtQty.Nearest(2500, 20, outer), 9);
        Assert.Equal(180, KtQty.Nearest(2500, 20, g.Single(f => f != outer)), 9);
        Assert.Throws<KtQty.Fail>(() => KtQty.FaceGroups(new List<double[]> { l }, 10));
    }

    [Fact]
    public void Wall_data_needs_its_kind_a_height_and_a_core_thickness()
    {
        Assert.True(KtQty.ValidMeta(new List<object> { "W", "T200", "T1", "GACH", 3300.0, 200.0 }, "W"));
        Assert.False(KtQty.ValidMeta(new List<object> { "W", "T200", "T1", "GACH", 3300.0, 0.0 }, "W"));
        Assert.True(KtQty.ValidMeta(new List<object> { "D", "D1", "T1", "CUA", 2200.0, 0.0 }, "D"));
        Assert.False(KtQty.ValidMeta(new List<object> { "D", "D1", "T1", "CUA", 2200.0, 0.0 }, "W"));
    }

    [Fact]
    public void A_wall_piece_whose_source_is_gone_fails_with_a_note()
    {
        var doc = new CadDocument();
        var w = Wall(doc, 0, 0, 5000, 200);
        Assert.Same(w, KtQty.Source(new KtQty.Ctx(doc), w));
        Kx.Set(w, "KT_HOSTW", (ulong)0xFFFF);
        Assert.Throws<KtQty.Fail>(() => KtQty.Source(new KtQty.Ctx(doc), w));
    }

    [AvaloniaFact]
    public void Tank_form_sizes_the_septic_tank_from_the_people_it_serves()
    {
        var owner = new Window(); owner.Show();
        using var f = new TankForm(100, 0);
        var shown = f.ShowDialog<object>(owner);
        T Named<T>(string n) where T : Control => f.GetLogicalDescendants().OfType<T>().First(c => c.Name == n);
        Named<TextBox>("People").Text = "20";
        Named<Button>("ok").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(f.DialogResult);
        // 20 people x 100 l x 2 days = 4 m3; 4e9 mm3 / (1200 x 1200) = 2778, rounded up to 2800 mm.
        Assert.Equal(4, f.P.Volume, 9);
        Assert.Equal(2800, f.P.L);
        Assert.Equal(new double[] { 1400, 700, 700 }, f.P.Chambers());
    }

    [Fact]
    public void Room_faces_take_off_openings_in_their_band_and_add_half_wall_reveals()
    {
        // A 4 × 3 m room, 3 m high; a 900 door (no GCAO: 0 → 2200) and a 1200 window (no GCAO: 900 → 2300)
        // in 200 walls, and a door in another room 2 m away that must not count.
        var segs = KtKl.Segments(new[] { new double[] { 0, 0, 4000, 0, 4000, 3000, 0, 3000 } });
        var doors = new List<KtKl.Door>
        {
            new() { Code = "D1", X = 1000, Y = -100, W = 900, H = double.NaN, Sill = double.NaN, T = 200, IsDoor = true },
            new() { Code = "S1", X = 4100, Y = 1500, W = 1200, H = double.NaN, Sill = double.NaN, T = 200 },
            new() { Code = "D2", X = 2000, Y = -2000, W = 900, H = 2100, Sill = 0, T = 200, IsDoor = true },
        };
        var f = KtKl.Faces(segs, doors, 0, 3000, 2200, 900, 1400);
        Assert.Equal(14000, f.Len, 9);
        Assert.Equal(14000 * 3000, f.Gross, 9);
        Assert.Equal(900 * 2200 + 1200 * 1400, f.Cut, 9);
        Assert.Equal((2 * 2200 + 900) * 100 + (2 * 1400 + 2 * 1200) * 100, f.Reveal, 9);
        Assert.Equal(new[] { "D1", "S1" }, f.Used.Select(u => u.Code));
        // A 1 m band keeps only the door's lower metre and the window's lowest 100 mm.
        var low = KtKl.Faces(segs, doors, 0, 1000, 2200, 900, 1400);
        Assert.Equal(900 * 1000 + 1200 * 100, low.Cut, 9);
    }
}
