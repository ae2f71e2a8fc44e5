/*
 * Tests reading and writing drawings in DXF and DWG form. Sample builds one document with many
 * entity kinds, tables, a dynamic block, extended data and dictionary records. Dump turns a
 * document into text by walking its public properties with reflection, so two documents can be
 * compared as strings. The save-and-reopen theory writes Sample in each format, reads it back and
 * compares the two dumps. Other tests read a hand-written DXF from the Data folder beside this
 * source, check that parallel and sequential reading give the same result, and check that binary
 * DWG input is refused.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Exceptions;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Xunit;
using Color = ACadSharp.Color;

namespace Dalmerix.Studio.Tests;

public class AcadIoTests
{
    /// <summary>A drawing holding each kind of entity the program writes, a block with an attribute, extended data and a record.</summary>
    static CadDocument Sample()
    {
        // Objects are created before anything that refers to them: the line type before the layer
        // that uses it, and the block, image and PDF definitions before the entities that point at
        // them.
        var doc = new CadDocument();
        var dashed = new LineType("DASHED") { Description = "__ __" };
        dashed.AddSegment(new LineType.Segment { Length = 12.7 });
        dashed.AddSegment(new LineType.Segment { Length = -6.35 });
        doc.LineTypes.Add(dashed);
        var walls = new Layer("WALLS") { Color = new Color((short)3), LineType = dashed };
        doc.Layers.Add(walls);
        doc.Header.InsUnits = ACadSharp.Types.Units.UnitsType.Meters;
        var door = new BlockRecord("DOOR");
        door.Entities.Add(new Line(XYZ.Zero, new XYZ(0, 900, 0)));
        var def = new AttributeDefinition { Tag = "MARK", Prompt = "Mark", Value = "D1", Height = 2.5 };
        door.Entities.Add(def);
        doc.BlockRecords.Add(door);
        // A dynamic block: a visibility state shows the line and refers to the grip of another node.
        var graph = new EvaluationGraph();
        // The graph is stored in the DOOR block's extended dictionary under ACAD_ENHANCEDBLOCK,
        // the entry the round-trip test looks up after reading.
        door.CreateExtendedDictionary().Add("ACAD_ENHANCEDBLOCK", graph);
        var visibility = new BlockVisibilityParameter { Label = "Mở" };
        var grip = new BlockVisibilityGrip { Location = new XYZ(1, 2, 0) };
        // Node order is fixed here: the visibility parameter is node 0 and the grip is node 1, and
        // the round-trip test reads them by those indexes.
        graph.CreateNode().Expression = visibility;
        graph.CreateNode().Expression = grip;
        // The state holds references, not copies: the block's first entity (the line) and the grip
        // expression. It is then put into the parameter's private _states dictionary by reflection
        // under the key Open. If that field is renamed, GetField returns null and Sample throws.
        var state = new BlockVisibilityParameter.State { Name = "Open" };
        state.Entities.Add(door.Entities.First());
        state.Expressions.Add(grip);
        ((Dictionary<string, BlockVisibilityParameter.State>)typeof(BlockVisibilityParameter)
            .GetField("_states", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(visibility))["Open"] = state;

        // Scale and angle are set in the initializer while the pattern has no lines yet. The line
        // added next therefore keeps the angle, offset and dashes given to it, unlike the setter
        // behaviour checked in the entity tests.
        var hatch = new Hatch { IsSolid = false, Pattern = new HatchPattern("ANSI31"), PatternAngle = 0.5, PatternScale = 2 };
        hatch.Pattern.Lines.Add(new HatchPattern.Line { Angle = Math.PI / 4, Offset = new XY(0, 3.175), DashLengths = { 5, -2 } });
        // The hatch gets two kinds of boundary: a closed polyline path flagged External, and a
        // path made of a line edge and an arc edge.
        var poly = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.Polyline | BoundaryPathFlags.External };
        poly.Edges.Add(new Hatch.BoundaryPath.Polyline { IsClosed = true, Vertices = { XYZ.Zero, new XYZ(10, 0, 0.5), new XYZ(10, 10, 0) } });
        var edges = new Hatch.BoundaryPath();
        edges.Edges.Add(new Hatch.BoundaryPath.Line { Start = new XY(0, 0), End = new XY(5, 0) });
        edges.Edges.Add(new Hatch.BoundaryPath.Arc { Center = new XY(5, 2), Radius = 2, StartAngle = -Math.PI / 2, EndAngle = Math.PI / 2 });
        hatch.Paths.Add(poly);
        hatch.Paths.Add(edges);
        var gradient = new Hatch { GradientColor = new HatchGradientPattern { Enabled = true, Name = "LINEAR", Angle = 0.3 } };
        gradient.GradientColor.Colors.Add(new GradientColor { Value = 0, Color = new Color((short)1) });
        gradient.GradientColor.Colors.Add(new GradientColor { Value = 1, Color = new Color(200, 220, 255) });
        // The gradient hatch gets a clone of the polyline path, not the path object the first
        // hatch already holds.
        gradient.Paths.Add(poly.Clone());

        // The polyline combines a constant width, a bulge on its first vertex and start and end
        // widths on its second vertex.
        var lw = new LwPolyline { Flags = LwPolylineFlags.Closed, ConstantWidth = 0.2 };
        lw.Vertices.Add(new LwPolyline.Vertex { Location = new XY(0, 0), Bulge = 0.5 });
        lw.Vertices.Add(new LwPolyline.Vertex { Location = new XY(4, 1), StartWidth = 1, EndWidth = 2 });
        var p2 = new Polyline2D();
        p2.Vertices.Add(new Vertex2D(0, 0) { Bulge = 1 });
        p2.Vertices.Add(new Vertex2D(3, 4));
        var p3 = new Polyline3D();
        p3.Vertices.Add(new Vertex3D { Location = new XYZ(1, 2, 3) });
        p3.Vertices.Add(new Vertex3D { Location = new XYZ(4, 5, 6) });
        var insert = new Insert(door) { InsertPoint = new XYZ(20, 0, 0), XScale = 2, Rotation = 0.25 };
        // The attribute overrides the definition's default value D1 with D7.
        insert.Attributes.Add(new AttributeEntity(def) { Value = "D7" });
        var spline = new Spline { Degree = 3, Knots = { 0, 0, 0, 0, 1, 1, 1, 1 } };
        spline.ControlPoints.AddRange(new[] { XYZ.Zero, new XYZ(1, 2, 0), new XYZ(3, 2, 0), new XYZ(4, 0, 0) });
        var table = new TableEntity { InsertPoint = new XYZ(0, -50, 0) };
        table.Columns.Add(new TableEntity.Column { Width = 30 });
        var row = new TableEntity.Row { Height = 8 };
        var cell = new TableEntity.Cell();
        var content = new TableEntity.CellContent();
        content.CadValue.SetValue("Phòng khách");
        cell.Contents.Add(content);
        row.Cells.Add(cell);
        table.Rows.Add(row);
        // The image and PDF definitions are put into the document's collections before the raster
        // image and the underlay that refer to them.
        var image = new ImageDefinition("plan") { FileName = "plan.png", Size = new XY(640, 480) };
        doc.ImageDefinitions.Add(image);
        var pdf = new PdfUnderlayDefinition { Name = "site", File = "site.pdf", Page = "2" };
        doc.PdfDefinitions.Add(pdf);
        var leader = new MultiLeader();
        leader.ContextData.TextLabel = "Ghi chú";
        leader.ContextData.LeaderRoots.Add(new MultiLeaderObjectContextData.LeaderRoot { ConnectionPoint = new XYZ(1, 1, 0) });

        // The list holds one entity of each kind the program writes. The first also carries a
        // layer, a true colour, a line weight and a transparency.
        Entity[] model =
        {
            new Line(XYZ.Zero, new XYZ(10, 5, 0)) { Layer = walls, Color = new Color(10, 20, 30), LineWeight = LineWeightType.W50, Transparency = new Transparency(40) },
            new Circle { Center = new XYZ(5, 5, 0), Radius = 3, Thickness = 1 },
            new Arc { Center = new XYZ(1, 2, 0), Radius = 4, StartAngle = 0.3, EndAngle = 2.5 },
            new Ellipse { Center = new XYZ(2, 2, 0), MajorAxisEndPoint = new XYZ(3, 0, 0), RadiusRatio = 0.5, EndParameter = Math.PI },
            new Point { Location = new XYZ(7, 8, 9) },
            new TextEntity { Value = "Nhà ở ^ 100%", InsertPoint = new XYZ(1, 1, 0), Height = 3.5, Rotation = 0.5, HorizontalAlignment = TextHorizontalAlignment.Center, AlignmentPoint = new XYZ(2, 1, 0) },
            new MText { Value = new string('x', 300) + "\\Pdòng hai", InsertPoint = new XYZ(0, 10, 0), Height = 2, RectangleWidth = 40, AttachmentPoint = AttachmentPointType.MiddleCenter },
            lw, p2, p3, insert, hatch, gradient, spline, table, leader,
            new Solid { FirstCorner = XYZ.Zero, SecondCorner = new XYZ(1, 0, 0), ThirdCorner = new XYZ(0, 1, 0), FourthCorner = new XYZ(1, 1, 0) },
            new Face3D { FirstCorner = XYZ.Zero, SecondCorner = new XYZ(1, 0, 1), ThirdCorner = new XYZ(0, 1, 1), FourthCorner = new XYZ(0, 1, 1) },
            new Ray { StartPoint = XYZ.Zero, Direction = XYZ.AxisX },
            new XLine { FirstPoint = new XYZ(1, 1, 0), Direction = XYZ.AxisY },
            new Leader { Vertices = { XYZ.Zero, new XYZ(5, 5, 0) } },
            new DimensionLinear { FirstPoint = XYZ.Zero, SecondPoint = new XYZ(10, 0, 0), DefinitionPoint = new XYZ(10, 5, 0), Rotation = 0.1 },
            new DimensionAligned(XYZ.Zero, new XYZ(3, 4, 0)) { DefinitionPoint = new XYZ(3, 6, 0) },
            new DimensionRadius { DefinitionPoint = new XYZ(5, 5, 0), AngleVertex = new XYZ(8, 5, 0) },
            new DimensionDiameter { DefinitionPoint = new XYZ(2, 5, 0), AngleVertex = new XYZ(8, 5, 0) },
            new MLine
            {
                StartPoint = XYZ.Zero, ScaleFactor = 240,
                Vertices = { new MLine.Vertex { Position = XYZ.Zero, Direction = XYZ.AxisX, Segments = { new MLine.Vertex.Segment { Parameters = { 0, 5 } } } } },
            },
            new Tolerance { InsertionPoint = new XYZ(1, 1, 0), Direction = XYZ.AxisX, Text = "{\\Fgdt;j}%%v0.1" },
            new Mesh { Vertices = { XYZ.Zero, XYZ.AxisX, XYZ.AxisY }, Faces = { new[] { 0, 1, 2 } } },
            new Region { AcisData = Encoding.ASCII.GetBytes("region data") },
            new Solid3D { AcisData = Encoding.ASCII.GetBytes("solid data") },
            new Wipeout { InsertPoint = new XYZ(3, 3, 0), ClipBoundaryVertices = { new XY(0, 0), new XY(1, 1) } },
            new RasterImage(image) { InsertPoint = new XYZ(5, 5, 0), UVector = new XYZ(0.1, 0, 0), VVector = new XYZ(0, 0.1, 0), Size = new XY(640, 480) },
            new PdfUnderlay { Definition = pdf, InsertPoint = new XYZ(0, 0, 0), XScale = 2 },
        };
        // Adding the entities gives each one a handle. Dump prints these handles, so the two dumps
        // match only if handles survive the round trip.
        foreach (var e in model) doc.Entities.Add(e);
        // The extended data holds one record of each value kind, enclosed between a pair of
        // control strings. The layer record refers to WALLS by its handle, which exists because
        // the layer was added earlier.
        model[0].ExtendedData.Add("LORLEFEN", new ExtendedData(new ExtendedDataRecord[]
        {
            new ExtendedDataControlString(false), new ExtendedDataString("tường"), new ExtendedDataReal(2.5),
            new ExtendedDataInteger16(7), new ExtendedDataInteger32(70000), new ExtendedDataCoordinate(new XYZ(1, 2, 3)), new ExtendedDataLayer(walls.Handle),
            new ExtendedDataControlString(true),
        }));
        // The paper-space viewport freezes WALLS, so the reader must resolve a layer reference
        // held by a viewport.
        doc.PaperSpace.Entities.Add(new Viewport { Center = new XYZ(100, 100, 0), Width = 200, Height = 150, ViewHeight = 300, FrozenLayers = { walls } });
        // Each entry pairs a group code with a value of the matching type: string, point, double,
        // short and int.
        var record = new XRecord("LORLEFEN_DATA");
        record.CreateEntry(1, "giá trị");
        record.CreateEntry(10, new XYZ(1, 2, 3));
        record.CreateEntry(40, 1.5);
        record.CreateEntry(70, (short)5);
        record.CreateEntry(90, 2047);
        doc.RootDictionary.Add(record);
        // Dump prints group members by handle, so the group must point at the same two entities
        // after reading.
        var group = new Group("WALLS");
        group.AddRange(model.Take(2));
        doc.Groups.Add(group);
        var style = new MLineStyle("DOUBLE") { Description = "two lines" };
        style.AddElement(new MLineStyle.Element { Offset = 0.5, Color = new Color((short)1) });
        style.AddElement(new MLineStyle.Element { Offset = -0.5 });
        doc.MLineStyles.Add(style);
        doc.Layouts.Add(new Layout("A1", "*Paper_Space1") { TabOrder = 2 });
        doc.SummaryInfo.Title = "Nhà phố";
        return doc;
    }

    /// <summary>
    /// The test runs once for each file format.
    /// </summary>
    [Theory]
    [InlineData(".dxf")]
    [InlineData(".dwg")]
    public void Every_kind_of_entity_comes_back_equal_after_a_save_and_reopen(string ext)
    {
        var doc = Sample();
        // A GUID in the file name keeps runs from sharing a file. The finally block deletes the
        // file even when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), "acadio_" + Guid.NewGuid().ToString("N") + ext);
        try
        {
            // The extension selects both the writer and the matching reader.
            if (ext == ".dwg") DwgWriter.Write(path, doc); else DxfWriter.Write(path, doc);
            var back = ext == ".dwg" ? DwgReader.Read(path) : DxfReader.Read(path);
            // The dump covers layers, line types, blocks with their entities and extended data,
            // and the root dictionary. Units and the summary title are not in it, so they are
            // checked separately.
            Assert.Equal(Dump(doc), Dump(back));
            Assert.Equal(ACadSharp.Types.Units.UnitsType.Meters, back.Header.InsUnits);
            Assert.Equal("Nhà phố", back.SummaryInfo.Title);
            var door = back.BlockRecords["DOOR"];
            Assert.True(door.XDictionary.TryGetEntry("ACAD_ENHANCEDBLOCK", out EvaluationGraph graph));
            // The state was stored as Open but is looked up here as OPEN, so the test needs the
            // reread state to be found under the upper-case name.
            var open = ((BlockVisibilityParameter)graph.Nodes[0].Expression).States["OPEN"];
            // Assert.Same requires the state to point at the reread line and the reread grip
            // expression, not at copies of them.
            Assert.Same(door.Entities.First(), open.Entities.Single());
            Assert.Same(graph.Nodes[1].Expression, open.Expressions.Single());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Reading_in_parallel_gives_the_same_drawing_and_messages_as_reading_in_turn()
    {
        string path = Path.Combine(Path.GetTempPath(), "acadio_" + Guid.NewGuid().ToString("N") + ".dxf");
        // Each pass of the loop below replaces the marker text with an ODD{i} record followed by
        // the marker again. The next pass therefore inserts its record after the previous one, and
        // after 50 passes ODD0 to ODD49 stand in order before that ENDSEC. If the file lacks that
        // exact CRLF text, nothing is inserted.
        var text = new StringBuilder(File.ReadAllText(Path.Combine(Here(), "Data", "usual.dxf")));
        // Records of a kind no reader knows give one message each, between the known ones.
        for (int i = 0; i < 50; i++) text.Replace("  0\r\nENDSEC\r\n  0\r\nSECTION\r\n  2\r\nOBJECTS", $"  0\r\nODD{i}\r\n  8\r\n0\r\n  0\r\nENDSEC\r\n  0\r\nSECTION\r\n  2\r\nOBJECTS");
        File.WriteAllText(path, text.ToString());
        try
        {
            string Read(bool parallel)
            {
                // The option is a static setting shared by all tests. It is set before each read
                // and set back to true in finally.
                DalmerixReadOptions.ParallelObjects = parallel;
                var notes = new StringBuilder();
                // Warnings are collected through the callback and appended to the dump, so both
                // their text and their order must match between the two modes.
                var doc = DxfReader.Read(path, (s, e) => notes.AppendLine(e.Message));
                return Dump(doc) + notes;
            }
            // The sequential read runs first, then the parallel read of the same file.
            Assert.Equal(Read(false), Read(true));
        }
        finally { DalmerixReadOptions.ParallelObjects = true; File.Delete(path); }
    }

    [Fact]
    public void A_dxf_written_by_hand_with_the_usual_groups_is_read()
    {
        var notes = new List<string>();
        // The warning list lets the test require at the end that this file produces no messages.
        var doc = DxfReader.Read(Path.Combine(Here(), "Data", "usual.dxf"), (s, e) => notes.Add(e.Message));
        var ents = doc.Entities.ToList();
        // Entities must come back in file order, eight of them, each mapped to its entity class.
        Assert.Equal(new[] { "Line", "Circle", "Arc", "TextEntity", "MText", "LwPolyline", "Insert", "Polyline3D" }, ents.Select(e => e.GetType().Name));
        Assert.Equal(ACadSharp.Types.Units.UnitsType.Meters, doc.Header.InsUnits);
        Assert.Equal(new XYZ(100, 50, 0), doc.Header.ModelSpaceExtMax);
        Assert.Equal("WALLS", ents[0].Layer.Name);
        Assert.Equal(1, ents[0].Layer.Color.Index);
        Assert.Equal(new XYZ(100, 0, 0), ((Line)ents[0]).EndPoint);
        Assert.Equal(3, ents[1].Color.Index);
        // Angles are compared to 12 decimal places instead of exactly.
        Assert.Equal(Math.PI / 2, ((Arc)ents[2]).EndAngle, 12);
        Assert.Equal("Phòng khách", ((TextEntity)ents[3]).Value);
        // The text stored in parts must come back as one value, joined in order.
        Assert.Equal("first part last part", ((MText)ents[4]).Value);
        var lw = (LwPolyline)ents[5];
        Assert.Equal(3, lw.Vertices.Count);
        Assert.Equal(1.0, lw.Vertices[1].Bulge);
        var insert = (Insert)ents[6];
        Assert.Equal("DOOR", insert.Block.Name);
        Assert.Equal(Math.PI / 4, insert.Rotation, 12);
        Assert.Equal("D7", insert.Attributes.Single().Value);
        // The insert's block must hold its own line and attribute definition, in that order.
        Assert.Equal(new[] { "Line", "AttributeDefinition" }, insert.Block.Entities.Select(e => e.GetType().Name));
        Assert.Equal(new XYZ(4, 5, 6), ((Polyline3D)ents[7]).Vertices[1].Location);
        // The root dictionary must hold both a record with a string and a double and the variable
        // dictionary holding CANNOSCALE.
        Assert.True(doc.RootDictionary.TryGetEntry("ROOM_DATA", out XRecord room));
        Assert.Equal(new object[] { "Bếp", 12.5 }, room.Entries.Select(en => en.Value));
        Assert.True(doc.RootDictionary.TryGetEntry("AcDbVariableDictionary", out CadDictionary vars));
        Assert.Equal("1:50", vars.GetEntry<DictionaryVariable>("CANNOSCALE").Value);
        Assert.Empty(notes);
    }

    [Fact]
    public void A_binary_dwg_is_refused_with_a_clear_error()
    {
        string path = Path.Combine(Path.GetTempPath(), "acadio_" + Guid.NewGuid().ToString("N") + ".dwg");
        // The file starts with the version text AC1032 followed by a few bytes. The reader must
        // throw DwgNotSupportedException naming binary DWG and that version.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("AC1032\0\0\0\0\0\0\u0003\0\0\0"));
        try
        {
            var ex = Assert.Throws<DwgNotSupportedException>(() => DwgReader.Read(path));
            Assert.Contains("binary DWG", ex.Message);
            Assert.Contains("AC1032", ex.Message);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// CallerFilePath supplies the compile-time path of this source file, so Data is looked up
    /// beside the source file, not in the build output.
    /// </summary>
    static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

    /// <summary>The layers, each block's entities with their handles, members and extended data, and the root dictionary's records, as text.</summary>
    static string Dump(CadDocument doc)
    {
        // Layers, line types and blocks are sorted by name so that storage order does not matter.
        // Entities inside a block keep their stored order.
        var sb = new StringBuilder();
        foreach (var l in doc.Layers.OrderBy(l => l.Name)) sb.Append("layer ").Append(l.Name).Append(' ').Append(l.Color).Append(' ').AppendLine(l.LineType?.Name);
        foreach (var t in doc.LineTypes.OrderBy(t => t.Name))
            sb.Append("linetype ").Append(t.Name).Append(' ').Append(t.Description).Append(':').AppendLine(string.Join(",", t.Segments.Select(g => Text(g.Length))));
        foreach (var b in doc.BlockRecords.OrderBy(b => b.Name))
        {
            sb.Append("block ").AppendLine(b.Name);
            foreach (var e in b.Entities)
            {
                // Each entity's line starts with its handle in hex.
                sb.Append("  ").Append(e.Handle.ToString("X")).Append(' ');
                Describe(sb, e, 0);
                // Extended data is printed per application name as code=value pairs joined by |.
                foreach (var x in e.ExtendedData)
                    sb.Append(" xdata ").Append(x.Key.Name).Append(':').Append(string.Join("|", x.Value.Records.Select(r => r.Code + "=" + Text(r.RawValue))));
                sb.AppendLine();
            }
        }
        // The root dictionary is dumped last, with entries nested under slash-separated paths.
        DumpDictionary(sb, doc.RootDictionary, "");
        return sb.ToString();
    }

    /// <summary>The entries of a dictionary and of those it holds: records by their values, other objects by their members.</summary>
    static void DumpDictionary(StringBuilder sb, CadDictionary d, string path)
    {
        // Each entry prints its path, name and hex handle, followed by its contents.
        foreach (var o in d)
        {
            sb.Append(path).Append('/').Append(o.Name).Append(' ').Append(o.Handle.ToString("X")).Append(' ');
            // Records print as code=value, groups as their description and member handles, and
            // MLine styles as their element offsets and colours. Nested dictionaries recurse with
            // a longer path, and anything else goes through Describe.
            if (o is XRecord x) sb.AppendLine(string.Join("|", x.Entries.Select(en => en.Code + "=" + Text(en.Value))));
            else if (o is Group g) sb.AppendLine(g.Description + ":" + string.Join(",", g.Entities.Select(e => e.Handle.ToString("X"))));
            else if (o is MLineStyle m) sb.AppendLine(m.Description + ":" + string.Join(",", m.Elements.Select(e => Text(e.Offset) + " " + e.Color)));
            else if (o is CadDictionary sub) { sb.AppendLine(); DumpDictionary(sb, sub, path + "/" + o.Name); }
            else { Describe(sb, o, 0); sb.AppendLine(); }
        }
    }

    /// <summary>
    /// These properties are left out of the member walk. Handle is already printed separately for
    /// entities and dictionary entries.
    /// </summary>
    static readonly string[] Skipped = { "Handle", "Owner", "Document", "Reactors", "XDictionary", "ExtendedData" };

    static void Describe(StringBuilder sb, object o, int depth)
    {
        // Case order matters. A string is enumerable, so it must match before IEnumerable.
        // TableEntry matches before CadObject, so layers and line types print only their names.
        switch (o)
        {
            case null: sb.Append("null"); return;
            case TableEntry t: sb.Append(t.Name); return;
            // Below the top level, an object that belongs to a document prints only its type name,
            // so a reference does not pull in that object's members. At depth 0 the object's own
            // members are walked.
            case CadObject c when depth > 0 && c.Document != null: sb.Append(c.GetType().Name); return;
            // Structs such as XYZ match ValueType here and are formatted by Text.
            case string or ValueType: sb.Append(Text(o)); return;
            // Each list item is followed by a comma, so a list of 1 and 2 prints as [1,2,].
            case IEnumerable list:
                sb.Append('[');
                foreach (var i in list) { Describe(sb, i, depth + 1); sb.Append(','); }
                sb.Append(']');
                return;
        }
        sb.Append(o.GetType().Name).Append('{');
        // Past depth 5 an object prints only its type name and empty braces.
        if (depth < 6)
            foreach (var p in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0 && !Skipped.Contains(p.Name)).OrderBy(p => p.Name))
            {
                // Properties are taken in name order, and indexers are skipped.
                sb.Append(p.Name).Append('=');
                object v;
                // A getter that throws is written as (throws), so both dumps agree on it.
                try { v = p.GetValue(o); } catch (TargetInvocationException) { v = "(throws)"; }
                Describe(sb, v, depth + 1);
                sb.Append(';');
            }
        sb.Append('}');
    }

    /// <summary>
    /// Doubles are rounded to 9 decimals, so 0.1 + 0.2 = 0.30000000000000004 prints as 0.3 and tiny
    /// differences after writing and reading do not fail the comparison. Invariant culture keeps
    /// the decimal separator the same on every machine.
    /// </summary>
    static string Text(object v) => v switch
    {
        double d => Math.Round(d, 9).ToString("R", CultureInfo.InvariantCulture),
        XYZ p => Text(p.X) + "," + Text(p.Y) + "," + Text(p.Z),
        XY p => Text(p.X) + "," + Text(p.Y),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v?.ToString() ?? "null",
    };
}
