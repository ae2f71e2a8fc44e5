using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KtDoorsTests
{
    /// <summary>A 4000 × 200 wall on KT-TUONG, its bottom face on y = 0.</summary>
    static LwPolyline Wall(CadDocument doc)
    {
        var w = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-TUONG") };
        foreach (var p in new[] { (0.0, 0.0), (4000.0, 0.0), (4000.0, 200.0), (0.0, 200.0) })
            w.Vertices.Add(new LwPolyline.Vertex(new XY(p.Item1, p.Item2)));
        return w;
    }

    /// <summary>A library door: opening x 0..900, hinge at the origin, leaf arc swinging to +Y, jambs 200 deep to −Y.</summary>
    static DoorSample Door()
    {
        var lib = new CadDocument();
        var b = new BlockRecord("CUA DI 1 CANH");
        b.Entities.Add(new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, -200, 0) });
        b.Entities.Add(new Line { StartPoint = new XYZ(900, 0, 0), EndPoint = new XYZ(900, -200, 0) });
        b.Entities.Add(new Arc { Center = new XYZ(0, 0, 0), Radius = 900, StartAngle = 0, EndAngle = Math.PI / 2 });
        lib.BlockRecords.Add(b);
        var ins = new Insert(b);
        lib.Entities.Add(ins);
        return new DoorSample { File = "door.dwg", Name = b.Name, Doc = lib, Ins = ins, Def = b, Family = 1 };
    }

    [Fact]
    public void Norm_drops_accents_case_and_extra_spaces()
    {
        Assert.Equal("MAT BANG", KtDoors.Norm("  Mặt   bằng "));
        Assert.Equal("CHIEU RONG", KtDoors.Norm("Chiều rộng"));
        Assert.Equal("DA", KtDoors.Norm("Đá"));
    }

    [Fact]
    public void WallPick_reads_the_face_edge_the_wall_side_and_the_depth()
    {
        var doc = new CadDocument();
        var w = Wall(doc); doc.Entities.Add(w);
        Assert.Same(w, KtDoors.WallAt(doc, doc.Entities.ToList(), 2000, -40, 50));
        Assert.Null(KtDoors.WallAt(doc, doc.Entities.ToList(), 2000, -80, 50));
        var hit = KtDoors.WallPick(doc, w, 2000, -10, out var err);
        Assert.Null(err);
        Assert.Equal((0.0, 0.0, 0.0, 4000.0, 2000.0, 200.0, 1), (hit.OrgX, hit.OrgY, hit.A, hit.Len, hit.PickX, hit.Depth, hit.YSign));
        var top = KtDoors.WallPick(doc, w, 1000, 210, out _);                 // top face runs 4000,200 → 0,200
        Assert.Equal((3000.0, 200.0, 1), (top.PickX, top.Depth, top.YSign));
    }

    [Fact]
    public void Place_puts_the_door_in_the_wall_opening_toward_the_picked_face_and_cuts_the_wall()
    {
        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        var w = Wall(doc);
        ed.AddEntities(new List<Entity> { w }, "wall");
        var err = KtDoors.Place(ed, Door(), new DoorOpts(), w, 2000, 0, out var d);
        Assert.Null(err);
        // Opening centred on x = 2000: block x 450 sits there; the block is mirrored in Y so the leaf swings to −Y.
        Assert.Equal((1550.0, 0.0, 0.0, 1.0, -1.0), (d.InsertPoint.X, d.InsertPoint.Y, d.Rotation, d.XScale, d.YScale));
        Assert.Equal(new object[] { 0.0, 900.0, 200.0 }, Kx.Values(d, "KT_OPENING"));
        Assert.Equal(new object[] { "D1", 900.0, 2200.0, "GO", "CUA DI" }, Kx.Values(d, "KT_DOOR"));
        var src = KtDoors.SourceOf(doc, d);
        Assert.True(KtModel.IsSource(src));
        // The visible wall keeps 4000 × 200 less the 900 × 200 opening.
        var wall = doc.Entities.Single(e => KtModel.IsWall(e) && Kx.Handle(e, "KT_HOSTW") == src.Handle);
        Assert.Equal(620000, KtEdit.Loops(wall).Sum(l => Math.Abs(KtWalls.Area(l))), 0);
        var tag = doc.Entities.OfType<TextEntity>().Single(t => Kx.Handle(t, "KT_DOOR_LABEL") == d.Handle);
        Assert.Equal("D1 900X2200", tag.Value);
        // A second door of the same size takes the same code; a too wide one is refused.
        Assert.Null(KtDoors.Place(ed, Door(), new DoorOpts { Mode = 1, Dist = 100 }, wall, 3900, 0, out var d2));
        Assert.Equal("D1", Kx.Values(d2, "KT_DOOR")[0]);
        var f = KtEdit.Footprint(d2, 0, out _);                                 // 100 from the wall end: centre at 4000 − 100 − 450
        Assert.Equal(3450, (f[0] + f[4]) / 2, 6);
        Assert.NotNull(KtDoors.Place(ed, Door(), new DoorOpts { Width = 1200 }, wall, 3900, 0, out _));
    }

    [Fact]
    public void Code_reuses_the_code_of_a_matching_door_and_refuses_a_taken_one()
    {
        var doc = new CadDocument();
        var b = new BlockRecord("X"); doc.BlockRecords.Add(b);
        var d = new Insert(b);
        Kx.Set(d, "KT_DOOR", "D1", 900.0, 2200.0, "GO", "CUA DI");
        doc.Entities.Add(d);
        Assert.Equal("D1", KtDoors.Code(doc, "AUTO", 900, 2200, "GO", "CUA DI", out _));
        Assert.Equal("D2", KtDoors.Code(doc, "AUTO", 800, 2200, "GO", "CUA DI", out _));
        Assert.Equal("S1", KtDoors.Code(doc, "AUTO", 1200, 1400, "NHOM KINH", "CUA SO", out _));
        Assert.Null(KtDoors.Code(doc, "d1", 800, 2200, "GO", "CUA DI", out var err));
        Assert.StartsWith("Mã cửa D1", err);
    }

    [Fact]
    public void Recover_reads_back_material_gap_and_angle_of_a_wall_hatch()
    {
        var doc = new CadDocument();
        var loop = new[] { new double[] { 0, 0, 1000, 0, 1000, 200, 0, 200 } };
        Assert.True(KtDoors.Recover(doc, KtWalls.MakeHatch(doc, loop, 1, 70, Math.PI / 4), out int m, out double g, out double a));
        Assert.Equal(1, m); Assert.Equal(70, g, 9); Assert.Equal(Math.PI / 4, a, 12);
        Assert.True(KtDoors.Recover(doc, KtWalls.MakeHatch(doc, loop, 2, 70, 0.3), out m, out g, out a));
        Assert.Equal(2, m); Assert.Equal(70, g, 6); Assert.Equal(0.3, a, 9);
    }

    [Fact]
    public void LevelText_writes_metres_with_sign()
    {
        Assert.Equal("+0.900", KtDoors.LevelText(900));
        Assert.Equal("-1.250", KtDoors.LevelText(-1250));
        Assert.Equal("±0.000", KtDoors.LevelText(0.2));
    }

    [Fact]
    public void A_view_template_goes_over_the_current_view_keeping_the_edit_state()
    {
        var t = new KtModelVis.ViewState { Phase = "P2", Filter = "MOI" };
        t.Vg["KT-TUONG"] = "A"; t.WsHide.Add("MEP");
        var cur = new KtModelVis.ViewState { Phase = "P1", EditOpt = "Bo|A", Detail = 2 };
        cur.Vg["KT-COT"] = "N"; cur.WsHide.Add("KT");
        var v = KtAnno5.ApplyTo(t, cur);
        Assert.Equal(("P2", "MOI", "Bo|A", 2), (v.Phase, v.Filter, v.EditOpt, v.Detail));
        Assert.Equal(new[] { "vg:KT-COT=N", "vg:KT-TUONG=A" }, v.Lines().Where(l => l.StartsWith("vg:")));
        Assert.Equal(new[] { "MEP" }, v.WsHide);
        Assert.Equal(t.Lines(), KtAnno5.ApplyTo(t, null).Lines());
    }
}
