/*
 * Turns drawing entities into a renderable Scene. Each entity's layer key is looked up in a fixed
 * table to get a prefixed layer name, an ACI color and a weight, and its type character picks how
 * it is drawn: line, polyline, circle, filled dot, text, dimension, hatch or key tag. Sample
 * details a new item of a given type, arranges its views from origin 0,0 and returns the placed
 * parts with a title, and Build passes such parts into Add with their offsets. Dimension placement
 * is computed once per drawing before any entity is drawn.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Blocks;
using System.Collections.Concurrent;
using Clipper2Lib;
using System.Text.Json;
using TorvoLia;
using CadColor = global::ACadSharp.Color;
using SkiaSharp;

namespace Dalmerix.Studio;

public static partial class DalmerixScene
{
    /// <summary>
    /// Each entry maps a short key to a layer-name suffix, an ACI color index and a weight level.
    /// </summary>
    public static readonly Dictionary<string,Tuple<string,short,int>> Lay = new Dictionary<string,Tuple<string,short,int>>{
        {"BT",Tuple.Create("BT",(short)7,0)},{"LOT",Tuple.Create("LOT",(short)8,0)},
        {"THEP",Tuple.Create("THEP",(short)1,2)},{"THEPMB",Tuple.Create("THEP-LUOI",(short)1,2)},
        {"KT",Tuple.Create("KICHTHUOC",(short)2,0)},{"TEXT",Tuple.Create("TEXT",(short)2,0)},
        {"TRUC",Tuple.Create("TRUC",(short)8,0)},{"TRUCKH",Tuple.Create("KYHIEU",(short)7,0)},
        {"HATCH",Tuple.Create("HATCH",(short)8,0)},{"DAT",Tuple.Create("DAT",(short)33,0)},
        {"COC",Tuple.Create("COC",(short)5,1)},{"CAT",Tuple.Create("MATCAT",(short)7,2)},
        {"BANG",Tuple.Create("BANG",(short)7,0)},{"MB",Tuple.Create("MATBANG",(short)7,1)},
        {"MBTIM",Tuple.Create("MB-TIM",(short)8,0)},{"VUNG",Tuple.Create("VUNGTANG",(short)8,0)},
        {"VP",Tuple.Create("KHUNGNHIN",(short)8,0)},{"KHUNG",Tuple.Create("KHUNGTEN",(short)7,1)},
        {"COT",Tuple.Create("COT",(short)4,1)}
    };
    /// <summary>
    /// A null key is treated as empty, and any key not in the table resolves to layer "0", color 7
    /// and weight 0. A found key gets the "KC-" prefix, so "THEPMB" becomes "KC-THEP-LUOI".
    /// </summary>
    public static string LayerName(string key) => Lay.TryGetValue(key??"", out var x) ? "KC-"+x.Item1 : "0";
    public static short LayerAci(string key)   => Lay.TryGetValue(key??"", out var x) ? x.Item2 : (short)7;
    public static int LayerWeight(string key)  => Lay.TryGetValue(key??"", out var x) ? x.Item3 : 0;
    public static SKColor Aci(short i) {
        // Index 7 and any index outside 1..255 render white; other indexes take their RGB from the
        // ACadSharp ACI palette.
        if (i <= 0 || i >= 256 || i == 7) return SKColors.White;
        var c = new CadColor(i);
        return new SKColor(c.R, c.G, c.B);
    }

    public static string Label(string type) => Defs.Label.TryGetValue(type, out var l) ? l : type;

    public static List<Tuple<Dwg,double,double>> Sample(string type, out string title)
    {
        // Without a Defs prefix the name is the upper-cased type plus "1", so "dam" becomes
        // "DAM1".
        string name = Defs.Prefix.ContainsKey(type) ? Defs.Prefix[type]+"1" : type.ToUpperInvariant()+"1";
        // The chosen mode is active only inside this block, so detailing, arranging and the bar
        // count all run under it. Body types use body mode, and all other types use the mode
        // selected by Defs.UsesD.
        using (Defs.IsBody(type) ? Ctx.BodyMode(true) : Ctx.Mode(Defs.UsesD(type))) {
            Res rez;
            var groups = Views.Detail(Project.NewItem(type, name), 1, out rez);
            double ww;
            var parts = Views.Arrange(groups.Select(v=>v.D).ToList(), 0, 0, out ww);
            // The title joins the label, the name, every view group's title and the number of bars
            // in the detailing result.
            title = Label(type)+" "+name+" — "+string.Join(", ", groups.Select(v=>v.Title))+" ("+rez.Bars.Count+" thanh thép)";
            return parts;
        }
    }

    public static Scene Build(IEnumerable<Tuple<Dwg,double,double>> parts, string title)
    {
        // A null title becomes an empty string.
        var sc = new Scene{ Title = title ?? "" };
        foreach (var p in parts) Add(sc, p.Item1, p.Item2, p.Item3);
        return sc;
    }

    /// <summary>
    /// These dimension style values go to DimFit.Place for every drawing passed to Add.
    /// </summary>
    public static readonly Dictionary<string,double> DimStdDefaults = new Dictionary<string,double>{
        {"txt",2},{"mark",0},{"asz",1},{"tw",0.50},
        {"exo",0},{"exe",1.00},{"gap",0.50},{"dle",1.00},
        {"dec",0},{"font",0},{"fxl",8}};

    public static readonly string[] SampleTypes = new[]{
        "dam","cot","san","thang","vach","lanhto","ovang","don","coc","bang","giang","cocbt"};

    public static void Add(Scene sc, TorvoLia.Dwg d, double ox, double oy)
    {
        // Shx is set to false before placement, and the one placement result is shared by every H
        // and V entity below.
        var ds = DimStdDefaults; DimFit.Shx = false;
        var fit = DimFit.Place(d.Es, d.S, ds);
        foreach (var e in d.Es) {
            var col = Aci(LayerAci(e.Ly)); int w = LayerWeight(e.Ly); string ly = LayerName(e.Ly);
            bool dash = e.Lt == "DASHED" || e.Lt == "CENTER";
            switch (e.T) {
            case 'L':
                // Lines whose endpoints differ by less than 1e-6 on both axes are skipped.
                if (Math.Abs(e.X2-e.X1) < 1e-6 && Math.Abs(e.Y2-e.Y1) < 1e-6) break;
                sc.Line(e.X1+ox, e.Y1+oy, e.X2+ox, e.Y2+oy, col, w, dash, ly); break;
            case 'P':
                sc.Poly(e.Pts.SelectMany(q=>new[]{q[0]+ox,q[1]+oy}).ToList(), e.Cl, col, w, dash, ly); break;   // line đóng bằng cờ
            case 'C':
                // Circles are drawn as a closed polyline over a full 0 to 2π arc.
                sc.Poly(Scene.ArcPts(e.X1+ox, e.Y1+oy, e.R, 0, 2*Math.PI), true, col, w, dash, ly); break;
            case 'D':
                sc.Fill(new List<List<double>>{ Scene.ArcPts(e.X1+ox, e.Y1+oy, e.R, 0, 2*Math.PI).ToList() }, col, false, ly); break; // chấm ∅ điền đặc
            case 'T':
                var th = sc.Text(e.S, e.X1+ox, e.Y1+oy, e.H, e.Rot, e.Ha, e.Va, col, 0.8, ly);
                // The entity becomes the owner only when a text object came back, it has no owner
                // yet, and the entity has a non-empty key K.
                if (th != null && th.Owner == null && !string.IsNullOrEmpty(e.K)) th.Owner = e;     // nhãn phần tử — chọn/di/quay
                break;
            case 'H': case 'V':
                Dim(sc, e, d.S, ds, fit, ox, oy, col, ly); break;
            case 'X':        // hatch vật liệu
                Hatch(sc, e, ox, oy, col, ly); break;
            case 'K':        // key tag
                Key(sc, e, ox, oy, col); break;
            }
        }
    }

    /// <summary>
    /// SOLID gives an opaque fill. AR-CONC gives a fully transparent fill with explicit pattern
    /// lines. Any other pattern gives a fill at alpha 40 that carries the pattern name and scale.
    /// </summary>
    private static void Hatch(Scene sc, E e, double ox, double oy, SKColor col, string ly)
    {
        var pts = e.Pts.SelectMany(q => new[] { q[0] + ox, q[1] + oy }).ToList();
        if (string.Equals(e.Pat, "SOLID", StringComparison.OrdinalIgnoreCase)) {
            sc.Fill(new List<List<double>>{ pts }, col, false, ly);
            return;
        }
        if (string.Equals(e.Pat, "AR-CONC", StringComparison.OrdinalIgnoreCase)) {
            var p = sc.Fill(new List<List<double>>{ pts }, col.WithAlpha(0), false, ly);
            if (p != null) {
                // A scale of zero or less falls back to 1.0, and the angle is converted from
                // degrees to radians.
                var pat = KtWalls.ArConc(e.Sc > 0 ? e.Sc : 1.0, e.Ang * Math.PI / 180.0);
                p.Pattern = pat.Name; p.PatLines = new List<PatLine>();
                // Base points are shifted by the drawing offset, directions come from each line's
                // angle, and offsets and dashes are copied as they are.
                foreach (var l in pat.Lines)
                    p.PatLines.Add(new PatLine {
                        Bx = l.BasePoint.X + ox, By = l.BasePoint.Y + oy,
                        Dx = Math.Cos(l.Angle), Dy = Math.Sin(l.Angle),
                        Ox = l.Offset.X, Oy = l.Offset.Y, Dash = l.DashLengths.ToArray() });
            }
            return;
        }
        var q = sc.Fill(new List<List<double>>{ pts }, col.WithAlpha(40), false, ly);
        if (q != null) { q.Pattern = e.Pat; q.PatScale = e.Sc > 0 ? e.Sc : 1.0; }
    }

    private static void Key(Scene sc, E e, double ox, double oy, SKColor col)
    {
        // With h = R/2.5 the text height 2.5h equals R. For example, R = 5 gives h = 2: when Ha is
        // not 'l', the circle sits at cx + 5 and both label lines are right-aligned at cx − 1.7,
        // one above and one below cy by 1.7.
        double h = e.R / 2.5;
        double cx = e.X1 + ox, cy = e.Y1 + oy;
        bool left = e.Ha == 'l';
        double lx = cx + (left ? -2.5 : 2.5) * h;
        sc.Circle(lx, cy, e.R, Aci(LayerAci("KT")), 0, LayerName("KT"));
        var col0 = Aci(LayerAci("TEXT")); string ly0 = LayerName("TEXT");
        sc.Text(e.Pat, lx, cy, 2.5 * h, 0, 'c', 'm', col0, 0.8, ly0);
        // S is split into an upper and a lower label, and a null S is treated as empty.
        Dwg.SplitLab(e.S ?? "", out var top, out var bot);
        double tx = cx + (left ? 0.85 : -0.85) * h, fh = 2.5 * h;
        var ha = left ? 'l' : 'r';
        sc.Text(top, tx, cy + 0.85 * h, fh, 0, ha, 'b', col0, 0.8, ly0);
        sc.Text(bot, tx, cy - 0.85 * h, fh, 0, ha, 't', col0, 0.8, ly0);
    }
}
