/*
 * Checks the table, ownership and dictionary rules of ACadSharp's CadDocument that the program
 * relies on. It covers the default entries of a new document, how adding an entity or a block ties
 * it to the document and its tables, and case-insensitive table lookup that follows renames. It
 * also covers how dictionaries, layouts and a block's extended dictionary behave. Each test builds
 * its own document, so the tests share no state.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class AcadTablesTests
{
    [Fact]
    public void New_document_has_the_default_entries_and_sheets()
    {
        var doc = new CadDocument();
        Assert.True(doc.Layers.Contains("0"));
        Assert.True(new[] { "ByLayer", "ByBlock", "Continuous" }.All(doc.LineTypes.Contains));
        Assert.True(doc.TextStyles.Contains("Standard") && doc.DimensionStyles.Contains("Standard"));
        // Single throws unless there is exactly one viewport record, so this also checks the
        // count.
        Assert.Equal("*Active", doc.VPorts.Single().Name);
        Assert.Same(doc.ModelSpace, doc.Layouts["Model"].AssociatedBlock);
        Assert.Same(doc.PaperSpace, doc.Layouts["Layout1"].AssociatedBlock);
        Assert.Same(doc.Layouts["Model"], doc.ModelSpace.Layout);
        Assert.NotNull(doc.Groups);
        Assert.NotNull(doc.DictionaryVariables);
    }

    [Fact]
    public void An_added_entity_gets_owner_handle_and_the_documents_own_layer()
    {
        var doc = new CadDocument();
        var a = new Line(XYZ.Zero, new XYZ(1, 0, 0));
        // The layer here is a new object outside the document; after Add the entity holds the
        // document's own entry, which a lower-case lookup finds below.
        var b = new Line(XYZ.Zero, new XYZ(0, 1, 0)) { Layer = new Layer("WALL") };
        doc.Entities.Add(a);
        doc.Entities.Add(b);
        Assert.Same(doc.ModelSpace, a.Owner);
        Assert.Same(doc, a.Document);
        Assert.NotEqual(0UL, a.Handle);
        Assert.NotEqual(a.Handle, b.Handle);
        // An entity added with no layer or line type gets the document's layer "0" and its ByLayer
        // line type.
        Assert.Same(doc.Layers["0"], a.Layer);
        Assert.Same(doc.LineTypes["ByLayer"], a.LineType);
        Assert.Same(b.Layer, doc.Layers["wall"]);
        // GetReferences lists the entities using the layer, so b must be its only user.
        Assert.Same(b, doc.Layers.GetReferences("WALL").Single());
        // Remove hands back the removed entity and clears both its owner and its document.
        Assert.Same(b, doc.Entities.Remove(b));
        Assert.Null(b.Owner);
        Assert.Null(b.Document);
    }

    [Fact]
    public void Tables_find_by_name_without_case_follow_renames_and_keep_defaults()
    {
        var doc = new CadDocument();
        var l = new Layer("Doors");
        doc.Layers.Add(l);
        // Names clash regardless of case, so a second layer named in capitals is refused.
        Assert.Throws<ArgumentException>(() => doc.Layers.Add(new Layer("DOORS")));
        // Renaming re-keys the entry: the old name is no longer found and the new one is found in
        // any case.
        l.Name = "Windows";
        Assert.False(doc.Layers.Contains("doors"));
        Assert.Same(l, doc.Layers["WINDOWS"]);
        // The default layer's name can't be taken, and the refused rename leaves the old name in
        // place.
        Assert.Throws<ArgumentException>(() => l.Name = "0");
        Assert.Equal("Windows", l.Name);
        // Removing a default entry such as layer 0 or the model-space block returns null and keeps
        // it.
        Assert.Null(doc.Layers.Remove("0"));
        Assert.Null(doc.BlockRecords.Remove("*Model_Space"));
        Assert.Same(l, doc.Layers.Remove("windows"));
        Assert.Null(l.Document);
    }

    [Fact]
    public void A_block_joins_with_its_entities_and_a_foreign_block_is_copied()
    {
        var doc = new CadDocument();
        var blk = new BlockRecord("DOOR");
        var arc = new Line(XYZ.Zero, new XYZ(1, 1, 0));
        // The entity joins the block before the block joins the document; adding the block then
        // carries the document onto its entities and its block entity.
        blk.Entities.Add(arc);
        doc.BlockRecords.Add(blk);
        Assert.Same(doc, arc.Document);
        Assert.Same(doc, blk.BlockEntity.Document);
        Assert.Same(doc.Layers["0"], arc.Layer);

        var other = new CadDocument();
        // The Insert refers to a block of the first document, so adding it to the other document
        // stores a copy there and points the Insert at it, leaving the first block and its entity
        // where they were.
        var ins = new Insert(blk);
        other.Entities.Add(ins);
        Assert.NotSame(blk, ins.Block);
        Assert.Same(other.BlockRecords["door"], ins.Block);
        Assert.Same(other, ins.Block.Entities.Single().Document);
        Assert.Same(doc, arc.Document);
    }

    [Fact]
    public void Dictionaries_and_layouts_hold_objects_by_name()
    {
        var doc = new CadDocument();
        var x = new XRecord("KEY");
        x.CreateEntry(1, "v");
        doc.RootDictionary.Add(x);
        // The same key finds the XRecord in lower case but fails when a CadDictionary is asked
        // for, so the lookup also checks the entry's type.
        Assert.True(doc.RootDictionary.TryGetEntry("key", out XRecord got));
        Assert.Same(doc, got.Document);
        Assert.False(doc.RootDictionary.TryGetEntry("KEY", out CadDictionary _));
        Assert.Same(x, doc.RootDictionary.Remove("KEY"));

        // Adding a layout with a block name puts that paper-space block record into the block
        // table.
        var lay = new Layout("Sheet", "*Paper_Space7") { PaperWidth = 420, PaperHeight = 297 };
        doc.Layouts.Add(lay);
        Assert.Same(lay.AssociatedBlock, doc.BlockRecords["*Paper_Space7"]);
        lay.UpdatePaperViewport();
        var vp = lay.AssociatedBlock.Viewports.Single();
        // The paper viewport is centred on the sheet: 420 / 2 = 210 and 297 / 2 = 148.5.
        Assert.Equal(new XYZ(210, 148.5, 0), vp.Center);
        Assert.Null(doc.Layouts.Remove("Model"));
    }

    [Fact]
    public void A_blocks_dictionary_makes_it_dynamic_and_sets_its_draw_order()
    {
        var doc = new CadDocument();
        var b = new BlockRecord("DYN");
        var first = new Line(XYZ.Zero, new XYZ(1, 0, 0));
        var second = new Line(XYZ.Zero, new XYZ(0, 1, 0));
        b.Entities.AddRange(new[] { first, second });
        doc.BlockRecords.Add(b);
        Assert.False(b.IsDynamic);
        // Adding an evaluation graph under this key of the extended dictionary is what turns
        // IsDynamic on.
        b.CreateExtendedDictionary().Add("ACAD_ENHANCEDBLOCK", new EvaluationGraph());
        Assert.True(b.IsDynamic);
        // first gets a sort handle one above second's handle, so it comes after second in draw
        // order.
        b.CreateSortEntitiesTable().Add(first, second.Handle + 1);
        Assert.Equal(new Entity[] { second, first }, b.GetSortedEntities());
    }
}
