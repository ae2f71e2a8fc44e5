/*
 * The first test plots one model window to PDF and reads the file back with PdfPig to check the
 * page count and size, then checks that an empty page list fails without leaving a file. The
 * second test reorders three lines with DrawOrderOps through a CadEditor and checks both the draw
 * order CadScene reports and the effect of one undo.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class PlotTests
{
    [Fact]
    public void Pdf_of_a_model_window_gives_one_page_of_the_paper_size_asked_for()
    {
        var doc = new CadDocument();
        doc.Entities.Add(new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(100, 50, 0) });
        var cs = CadScene.From(doc, "t");
        string path = Path.Combine(Path.GetTempPath(), "plottest_" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            var page = new PlotPage { X0 = 0, Y0 = 0, X1 = 100, Y1 = 50, PW = 297, PH = 210 };
            // A null return from Plot.Pdf means the PDF was written.
            Assert.Null(Plot.Pdf(cs, new List<PlotPage> { page }, new PlotOpts(), path));
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
            Assert.Equal(1, pdf.NumberOfPages);
            // 297 × 210 mm at 72 / 25.4 points a millimetre is 841.89 × 595.28; the page box holds whole points.
            Assert.Equal(842, pdf.GetPage(1).Width);
            Assert.Equal(595, pdf.GetPage(1).Height);
        }
        finally { File.Delete(path); }
        // The file was deleted above, so the File.Exists check shows that the failed call wrote
        // nothing.
        Assert.NotNull(Plot.Pdf(cs, new List<PlotPage>(), new PlotOpts(), path));
        Assert.False(File.Exists(path));
    }

    static List<Line> Order(CadDocument doc) => CadScene.DrawOrder(doc.ModelSpace).OfType<Line>().ToList();

    [Fact]
    public void Draw_order_moves_put_entities_below_or_above_others_and_undo_puts_them_back()
    {
        var doc = new CadDocument();
        var ed = new CadEditor(doc, CadScene.From(doc, "t"));
        Line a = new() { EndPoint = new XYZ(1, 0, 0) }, b = new() { EndPoint = new XYZ(2, 0, 0) }, c = new() { EndPoint = new XYZ(3, 0, 0) };
        ed.AddEntities(new List<Entity> { a, b, c }, "abc");

        // Starting from a, b, c, moving c with true puts it first: c, a, b.
        DrawOrderOps.Move(ed, new List<Entity> { c }, true);
        Assert.Equal(new[] { c, a, b }, Order(doc));
        // Moving a relative to b places it right after b: c, b, a.
        DrawOrderOps.MoveRelative(ed, new List<Entity> { a }, b, true);
        Assert.Equal(new[] { c, b, a }, Order(doc));
        // Each pair puts its first entity just before its second, so a goes before c: a, c, b.
        DrawOrderOps.BelowEach(ed, new List<KeyValuePair<Entity, Entity>> { new(a, c) });
        Assert.Equal(new[] { a, c, b }, Order(doc));
        // One undo reverts only the BelowEach step, which gives c, b, a again.
        Assert.True(ed.Undo());
        Assert.Equal(new[] { c, b, a }, Order(doc));
    }
}
