/*
 * Checks two dimension behaviours. First, the association object an aligned dimension keeps in its
 * extended dictionary survives a DXF write and read, with its reference resolved to the reread
 * line; the file gets a unique temp name and is deleted in finally even when an assert fails.
 * Second, a style made for scale 20 and set current in the header is the one the current-style
 * lookup returns.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class DimAssocTests
{
    [Fact]
    public void A_dimension_keeps_its_link_to_the_measured_line_through_a_dxf_save_and_reopen()
    {
        var doc = new CadDocument();
        var line = new Line(XYZ.Zero, new XYZ(100, 0, 0));
        var dim = new DimensionAligned { FirstPoint = line.StartPoint, SecondPoint = line.EndPoint, DefinitionPoint = new XYZ(100, 20, 0) };
        doc.Entities.Add(line);
        doc.Entities.Add(dim);
        // Only the second point is tied to the line, with geometry parameter 1. After reading
        // back, FirstPointRef must be null and SecondPointRef must point at the new Line object of
        // the reread document, not the original.
        dim.CreateExtendedDictionary().Add(new DimensionAssociation
        {
            SecondPointRef = new DimensionAssociation.OsnapPointRef { Geometry = line, ObjectOsnapType = 0, GeometryParameter = 1 },
        });
        string path = Path.Combine(Path.GetTempPath(), "dimassoc_" + Guid.NewGuid().ToString("N") + ".dxf");
        try
        {
            DxfWriter.Write(path, doc);
            var back = DxfReader.Read(path);
            var d = back.Entities.OfType<DimensionAligned>().Single();
            Assert.True(d.XDictionary.TryGetEntry("ACAD_DIMASSOC", out DimensionAssociation a));
            Assert.Null(a.FirstPointRef);
            Assert.Same(back.Entities.OfType<Line>().Single(), a.SecondPointRef.Geometry);
            Assert.Equal(1, a.SecondPointRef.GeometryParameter);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void New_dimensions_take_the_current_dalmerix_style_of_its_own_scale()
    {
        // The drawing's current style DALMERIX_1-20 is kept, not replaced by one for another scale.
        var doc = DalmerixCad.NewDocument();
        // EnsureStyle returns the style for scale 20, and its name is written into the header
        // before Current is asked, so Current must keep that style.
        doc.Header.CurrentDimensionStyleName = KtDims.EnsureStyle(doc, 20).Name;
        Assert.Equal("DALMERIX_1-20", KtDims.Current(doc).Name);
    }
}
