/*
 * Builds dynamic blocks by hand and checks how they evaluate. Dyn stores an evaluation graph of
 * parameters and actions under the enhanced-block key, and actions find their parameter through
 * EvalConnection ids equal to graph node ids. Tests read values with DynBlock.Values, change a
 * copy and call NewInsert; the insert's own block holds the evaluated geometry, while Definition
 * still returns the source block. Covered are stretch with snapping, DXF round trip, visibility
 * states, flip, move and array actions, and carrying values by parameter name.
 */
using System.Reflection;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class DynBlockTests
{
    /// <summary>A block whose graph holds the given expressions, with node ids 1, 2 … in order.</summary>
    static BlockRecord Dyn(CadDocument doc, string name, Entity[] ents, params EvaluationExpression[] xs)
    {
        var b = new BlockRecord(name);
        doc.BlockRecords.Add(b);
        foreach (var e in ents) b.Entities.Add(e);
        var g = new EvaluationGraph();
        // Setting x.Id to the new node's id is what lets an action's EvalConnection.Id find this
        // parameter.
        foreach (var x in xs) { var n = g.CreateNode(); x.Id = n.Id; n.Expression = x; }
        b.CreateExtendedDictionary().Add(BlockRecord.EnhancedBlockKey, g);
        return b;
    }

    static LwPolyline Rect(double w, double h)
    {
        var p = new LwPolyline { IsClosed = true };
        // Corners in the order (0,0), (w,0), (w,h), (0,h); Xs reads vertex X in this same order.
        foreach (var q in new[] { new XY(0, 0), new XY(w, 0), new XY(w, h), new XY(0, h) }) p.Vertices.Add(new LwPolyline.Vertex(q));
        return p;
    }

    /// <summary>A 100 × 50 rectangle whose right edge stretches with the linear parameter "Width" (node 1).</summary>
    static BlockRecord Door(CadDocument doc)
    {
        var rect = Rect(100, 50);
        var lin = new BlockLinearParameter { FirstPoint = new XYZ(0, 0, 0), SecondPoint = new XYZ(100, 0, 0), Label = "Width",
            ValueSet = new ParameterValueSet { Type = ParameterValueSetType.Increment, Minimum = 50, Maximum = 300, Increment = 10 } };
        // Both deltas read node 1, the Width parameter, so changing Width moves the stretched
        // points.
        var st = new BlockStretchAction { EndXDeltaConnection = new EvalConnection { Id = 1, Name = "EndXDelta" },
                                          EndYDeltaConnection = new EvalConnection { Id = 1, Name = "EndYDelta" } };
        // The frame spans x 90…110 and y −10…60, so it holds only the two right-hand corners at x
        // = 100. Width from 100 to 150 moves them by 50, giving X values 0, 150, 150, 0.
        st.Boundary.Add(new XY(90, -10)); st.Boundary.Add(new XY(110, 60));
        st.Entities.Add(rect);
        return Dyn(doc, "DOOR", new Entity[] { rect }, lin, st);
    }

    /// <summary>
    /// Reads the insert's own block, which after NewInsert holds the evaluated geometry.
    /// </summary>
    static List<double> Xs(Insert ins) => ins.Block.Entities.OfType<LwPolyline>().Single().Vertices.Select(q => q.Location.X).ToList();

    [Fact]
    public void Setting_a_linear_distance_stretches_the_points_inside_the_frame()
    {
        var doc = new CadDocument();
        var def = Door(doc);
        var plain = new Insert(def);
        // A plain Insert reports the parameter's drawn length, 100 from 0,0 to 100,0.
        Assert.Equal(100, DynBlock.Values(plain).Lin[1], 9);

        // The change to 150 is made on a copy of the values read from the plain insert.
        var v = DynBlock.Values(plain).Clone();
        v.Lin[1] = 150;
        var ins = DynBlock.NewInsert(doc, DynDef.Of(def), v);

        Assert.Same(def, DynBlock.Definition(ins));
        // The new insert has its own block, which is why the definition's vertex below stays at
        // 100.
        Assert.NotSame(def, ins.Block);
        Assert.Equal(150, DynBlock.Values(ins).Lin[1], 9);
        Assert.Equal(new[] { 0d, 150, 150, 0 }, Xs(ins));
        Assert.Equal(100, def.Entities.OfType<LwPolyline>().Single().Vertices[1].Location.X);   // the definition keeps its geometry
        var p = DynBlock.Props(ins).Single();
        Assert.Equal((DynBlock.PropKind.Linear, "Width", 150d), (p.Kind, p.Name, p.Value));
        // The value set: steps of 10 from 50, held within 50 … 300.
        Assert.Equal(160, p.Snap(163));
        Assert.Equal(300, p.Snap(1000));
        Assert.Equal(50, p.Snap(3));
    }

    [Fact]
    public void A_dynamic_insert_read_back_from_a_drawing_keeps_its_definition_and_values()
    {
        var doc = new CadDocument();
        var dd = DynDef.Of(Door(doc));
        var v = dd.Defaults();
        v.Lin[1] = 150;
        doc.Entities.Add(DynBlock.NewInsert(doc, dd, v));
        // The DXF goes to a unique temp file, which is deleted right after reading and before the
        // asserts run.
        var path = Path.Combine(Path.GetTempPath(), "dyn-" + Guid.NewGuid().ToString("N") + ".dxf");
        DxfWriter.Write(path, doc);
        var back = DxfReader.Read(path);
        File.Delete(path);

        var ins = back.Entities.OfType<Insert>().Single();
        Assert.Equal("DOOR", DynBlock.Definition(ins)?.Name);
        Assert.Equal(150, DynBlock.Values(ins).Lin[1], 9);
        // Values set on the reread definition must still stretch a fresh insert, to 220, which
        // shows the graph and its connections survived the round trip.
        var w = DynDef.Of(DynBlock.Definition(ins)).Defaults();
        w.Lin[1] = 220;
        Assert.Equal(new[] { 0d, 220, 220, 0 }, Xs(DynBlock.NewInsert(back, DynDef.Of(DynBlock.Definition(ins)), w)));
    }

    [Fact]
    public void Setting_a_visibility_state_shows_only_that_states_entities()
    {
        var doc = new CadDocument();
        var a = new Circle { Radius = 5 };
        // b starts invisible, so choosing Flat must show it and hide Round's circle.
        var b = new Line { EndPoint = new XYZ(10, 0, 0), IsInvisible = true };
        var keep = new Line { EndPoint = new XYZ(0, 10, 0) };
        var vis = new BlockVisibilityParameter { Label = "Kind" };
        vis.Entities.AddRange(new Entity[] { a, b });
        // States are looked up by name, ignoring case.
        var states = new Dictionary<string, BlockVisibilityParameter.State>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var (n, e) in new[] { ("Round", (Entity)a), ("Flat", b) })
        {
            var s = new BlockVisibilityParameter.State { Name = n };
            s.Entities.Add(e);
            states[n] = s;
        }
        // The private _states field is set by reflection. Round, added first, is what a plain
        // insert reports, and Props lists the states in the order added.
        typeof(BlockVisibilityParameter).GetField("_states", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(vis, states);
        var def = Dyn(doc, "MARK", new Entity[] { a, b, keep }, vis);
        Assert.Equal("Round", DynBlock.Values(new Insert(def)).Vis[1]);

        var v = DynDef.Of(def).Defaults();
        v.Vis[1] = "Flat";
        var ins = DynBlock.NewInsert(doc, DynDef.Of(def), v);

        // keep belongs to no state, so under Flat the shown entities are b and keep.
        var shown = ins.Block.Entities.Where(e => !e.IsInvisible).ToList();
        Assert.Equal(2, shown.Count);
        Assert.Contains(shown, e => e is Line l && l.EndPoint.X == 10);
        Assert.Contains(shown, e => e is Line l && l.EndPoint.Y == 10);
        var p = DynBlock.Props(ins).Single();
        Assert.Equal("Flat", p.State);
        Assert.Equal(new[] { "Round", "Flat" }, p.States);
    }

    [Fact]
    public void Flip_mirrors_move_shifts_and_array_repeats_only_their_own_entities()
    {
        var doc = new CadDocument();
        var door = new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(0, 80, 0) };
        var tag = new Circle { Center = new XYZ(10, 10, 0), Radius = 2 };
        // The flip axis is the vertical line x = 50.
        var flip = new BlockFlipParameter { FirstPoint = new XYZ(50, -10, 0), SecondPoint = new XYZ(50, 10, 0), BaseStateName = "Off", FlippedStateName = "On" };
        var lin = new BlockLinearParameter { FirstPoint = new XYZ(0, 0, 0), SecondPoint = new XYZ(20, 0, 0) };
        // Flip reads node 1, the flip parameter. The move and array actions both read node 2, the
        // linear parameter, through its end delta and its end.
        var fa = new BlockFlipAction { FlipConnection = new EvalConnection { Id = 1, Name = "Flip" } };
        fa.Entities.Add(door);
        var mv = new BlockMoveAction { XDeltaConnection = new EvalConnection { Id = 2, Name = "EndXDelta" } };
        mv.Entities.Add(tag);
        var post = new Point { Location = new XYZ(0, -5, 0) };
        var ar = new BlockArrayAction { EndConnection = new EvalConnection { Id = 2, Name = "End" }, ColumnOffset = 10 };
        ar.Entities.Add(post);
        var def = Dyn(doc, "LEAF", new Entity[] { door, tag, post }, flip, lin, fa, mv, ar);
        var dd = DynDef.Of(def);

        var v = dd.Defaults();
        v.Flip[1] = true;
        v.Lin[2] = 35;
        var ents = DynBlock.NewInsert(doc, dd, v).Block.Entities.ToList();

        var l = ents.OfType<Line>().Single();
        // Mirroring x = 0 about x = 50 puts both ends at x = 100.
        Assert.Equal((100d, 100d), (l.StartPoint.X, l.EndPoint.X));
        // Length 35 against a base of 20 moves the tag by 15, so 10 + 15 = 25.
        Assert.Equal(25, ents.OfType<Circle>().Single().Center.X, 9);
        Assert.Equal(new[] { 0d, 10, 20 }, ents.OfType<Point>().Select(q => q.Location.X).OrderBy(x => x));   // 35 / 10 → 3 columns
        // A plain insert of the same definition stays unflipped, so the flip lived only in the new
        // insert's values.
        var props = DynBlock.Props(new Insert(def));
        Assert.False(props.First(p => p.Kind == DynBlock.PropKind.Flip).Flipped);
    }

    [Fact]
    public void Values_carry_over_to_a_rebuilt_definition_by_parameter_name()
    {
        var doc = new CadDocument();
        // Every parameter here is 60 long, so a parameter without a carried value keeps 60.
        BlockLinearParameter Lin(string n) => new() { ElementName = n, FirstPoint = new XYZ(0, 0, 0), SecondPoint = new XYZ(60, 0, 0) };
        var line = new Entity[] { new Line { EndPoint = new XYZ(60, 0, 0) } };
        var oldDef = DynDef.Of(Dyn(doc, "A", line, Lin("Height"), Lin("Width")));
        var newDef = DynDef.Of(Dyn(doc, "B", line.Select(e => (Entity)e.Clone()).ToArray(), Lin("Width"), Lin("Depth")));
        var v = oldDef.Defaults();
        v.Lin[1] = 90; v.Lin[2] = 240;

        // Height has no counterpart in the new definition, so its 90 is dropped.
        var m = DynBlock.MapByName(oldDef, v, newDef);

        Assert.Equal(240, m.Lin[1]);   // "Width" was node 2, now node 1
        Assert.Equal(60, m.Lin[2]);    // "Depth" is new: its default
    }
}
