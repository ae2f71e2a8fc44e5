/*
 * Tests for colour values, handle lookup and extended data, each built from a new document or
 * entity and checked only through assertions.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class AcadCoreTests
{
    [Fact]
    public void Index_colours_map_to_their_rgb_and_back()
    {
        // Each index colour has a fixed RGB triple, and index 30 is (255, 127, 0).
        // ApproxIndex(250, 130, 5) below therefore returns 30 as the nearest index.
        Assert.Equal(new byte[] { 255, 0, 0 }, Color.GetIndexRGB(1));
        Assert.Equal(new byte[] { 255, 127, 0 }, Color.GetIndexRGB(30));
        Assert.Equal(new byte[] { 204, 102, 102 }, Color.GetIndexRGB(13));
        Assert.Equal(new byte[] { 0, 0, 255 }, Color.GetIndexRGB(170));
        Assert.Equal(30, Color.ApproxIndex(250, 130, 5));
        // A colour built from an index exposes that index's RGB, so index 5 gives pure blue and
        // does not count as a true colour.
        var c = new Color((short)5);
        Assert.Equal(new byte[] { 0, 0, 255 }, new[] { c.R, c.G, c.B });
        Assert.False(c.IsTrueColor);
    }

    [Fact]
    public void True_colour_keeps_its_rgb_apart_from_the_index_values()
    {
        var c = Color.FromTrueColor(0x102030);
        Assert.True(c.IsTrueColor);
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, new[] { c.R, c.G, c.B });
        Assert.Equal(0x102030, c.TrueColor);
        Assert.False(c.IsByLayer || c.IsByBlock);
        // Index 0x30 and the true colour (0, 0, 0x30) share their low value but must not be equal,
        // so the true-colour flag takes part in equality.
        Assert.NotEqual(new Color((short)0x30), new Color(0, 0, 0x30));
        Assert.True(Color.ByLayer.IsByLayer && Color.ByBlock.IsByBlock);
    }

    [Fact]
    public void Document_finds_its_objects_by_handle_until_they_leave()
    {
        var doc = new CadDocument();
        var a = new Line(XYZ.Zero, XYZ.AxisX);
        var b = new Line(XYZ.Zero, XYZ.AxisY);
        doc.Entities.Add(a);
        doc.Entities.Add(b);
        // Add gives each entity a handle that is non-zero and differs from every other entity's
        // handle.
        Assert.NotEqual(0UL, a.Handle);
        Assert.NotEqual(a.Handle, b.Handle);
        Assert.True(doc.TryGetCadObject(a.Handle, out Line found) && found == a);
        // Lookup is typed: asking for a Line's handle as a Layer fails even though the handle
        // exists.
        Assert.False(doc.TryGetCadObject(a.Handle, out Layer _));
        // The header seed stays above every handle already given out, so the next object added
        // gets a new one.
        Assert.True(doc.Header.HandleSeed > b.Handle);
        doc.Entities.Remove(a);
        // After Remove, the handle no longer finds the entity, but the other entities are still
        // found.
        Assert.Null(doc.GetCadObject(a.Handle));
        Assert.Same(b, doc.GetCadObject(b.Handle));
    }

    [Fact]
    public void Extended_data_is_found_by_application_name_and_registers_the_application()
    {
        var doc = new CadDocument();
        var line = new Line(XYZ.Zero, XYZ.AxisX);
        line.ExtendedData.Add("KT_TEST", new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataString("a"), new ExtendedDataReal(2) }));
        doc.Entities.Add(line);
        // Adding the entity registers its extended-data application name in AppIds, and the
        // extended-data key is that same AppId object.
        Assert.True(doc.AppIds.TryGetValue("KT_TEST", out var app));
        Assert.Same(app, line.ExtendedData.Keys.Single());
        // Lookup by application name ignores case.
        Assert.True(line.ExtendedData.TryGet("kt_test", out var xd));
        Assert.Equal(new object[] { "a", 2.0 }, xd.Records.Select(r => r.RawValue));
        // A second entry for the same application name throws.
        Assert.Throws<ArgumentException>(() => line.ExtendedData.Add("KT_TEST", new ExtendedData()));
        // A clone has handle 0 until it is added to a document, but it keeps its extended data.
        var copy = (Line)line.Clone();
        Assert.Equal(0UL, copy.Handle);
        Assert.True(copy.ExtendedData.ContainsKeyName("KT_TEST"));
    }
}
