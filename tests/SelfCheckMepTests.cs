/*
 * Lot and Type come from MepFurnishTests: Lot gives a document and its controller, and Type
 * submits a command with its answers. The tests check that the mep steps leave tagged plan copies
 * and diagram blocks that DTRDN turns into DN- sheets. They also check that a sheet's raster does
 * not change with the BOMON view, and which layers each architectural view hides. The class shares
 * the "MBTD state" collection, so it does not run in parallel with other users of those statics.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using Xunit;
using static Dalmerix.Studio.Tests.MepFurnishTests;

namespace Dalmerix.Studio.Tests;

// The electrical and water steps of the self-checks, typed as a user would.
[Collection("MBTD state")]
public class SelfCheckMepTests
{
    [Fact]
    public void The_mep_steps_alone_leave_plan_copies_that_the_mep_layout_sheets_take()
    {
        var (doc, ctl) = Lot();
        Type(ctl, "MBTDVE");
        Type(ctl, "DNBT", "");
        Type(ctl, "DNSD", "");
        var x = new DnCtx(ctl.Ed);
        // Tagged gives entity–tag pairs; the first tag part NEN marks a plan copy, kept here only
        // as a block insert.
        var nen = DnCad.Tagged(x).Where(t => t.Item2[0] == "NEN").Select(t => t.Item1).OfType<Insert>().ToList();
        Assert.NotEmpty(nen);
        // the names the team journal, the perspective follow-up and the link check read
        Assert.All(nen, i => Assert.StartsWith("DALMERIX_DN_NEN_", i.Block.Name));
        // A SODO/DIEN tag marks the electrical diagram.
        Assert.Contains(DnCad.Tagged(x), t => t.Item2[0] == "SODO" && t.Item2[1] == "DIEN");
        // The DTRDN answers give the paper size A2 and the page prefix DN-, followed by options C
        // and L.
        Type(ctl, "DTRDN", "A2", "DN-", "C", "L");
        Assert.Contains(Plot.LayoutPages(doc), p => p.Name.StartsWith("DN-", StringComparison.Ordinal));
    }

    [Fact]
    public void A_sheet_prints_alike_whatever_discipline_the_model_view_shows()
    {
        var (doc, ctl) = Lot();
        Type(ctl, "MBTDVE");
        Type(ctl, "DNBT", "");
        Type(ctl, "DTRDN", "A2", "DN-", "C", "L");
        // Test expects DN-01 among the pages that DTRDN made.
        var page = Plot.LayoutPages(doc).First(p => p.Name == "DN-01");
        // Switches the model view, rasterises the page in mono at 20 and returns a SHA-1 of the
        // bytes. Equal hashes mean identical images.
        string Print(string view)
        {
            Type(ctl, "BOMON", view);
            using var bmp = Plot.Raster(ctl.Ed.ModelCs, page, new PlotOpts { Mono = true }, 20);
            return Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(bmp.Bytes));
        }
        Assert.Equal(Print("T"), Print("KT"));
    }

    [Fact]
    public void The_architectural_views_hide_what_is_not_their_own()
    {
        var doc = DalmerixCad.NewDocument();
        string[] names = { "KT-TUONG", "KT-NOITHAT", "KT-SAN", "KT-TRAN", "KC-MATBANG" };
        foreach (var n in names)
        {
            var l = new Layer(n);
            doc.Layers.Add(l);
            // Each layer holds one 100-long line at the origin.
            doc.Entities.Add(new Line { StartPoint = XYZ.Zero, EndPoint = new XYZ(100, 0, 0), Layer = l });
        }
        var ctl = new EditController();
        // The view is centred on the lines at 50,50.
        ctl.Attach(new CadEditor(doc, CadScene.From(doc, "t")), new ViewXf { W = 1000, H = 800, K = 4, Cx = 50, Cy = 50 });
        string Hidden(string view)
        {
            Type(ctl, "BOMON", view);
            var cs = ctl.Ed.ModelCs;
            // LayerHidden is indexed by each layer's position in LayerNames, so the name is looked
            // up first.
            return string.Join(" ", names.Where(n => cs.Scene.LayerHidden[cs.LayerNames.IndexOf(n)]));
        }
        Assert.Equal("KT-SAN KT-TRAN KC-MATBANG", Hidden("KT"));
        Assert.Equal("KT-NOITHAT KT-SAN KT-TRAN", Hidden("CUA"));
        Assert.Equal("KT-NOITHAT KT-SAN", Hidden("TRAN"));
    }
}
