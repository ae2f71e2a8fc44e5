/*
 * Builds a three-column legend block for an architectural drawing as ACadSharp entities. The first
 * column is a table of line layers, the second holds material hatch swatches, a sample dimension
 * chain and notes, and the third shows symbol samples with explanation text. LayoutOf measures
 * text to derive column offsets and the overall size in unscaled legend units, which Size reports.
 * Build maps legend coordinates (u, v) to drawing coordinates (x + u·S, y − v·S), so (x, y) is the
 * top-left corner and v grows downward. Draw runs Build and hands the result to the editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Ch\u00FA th\u00EDch k\u00FD hi\u1EC7u b\u1EA3n v\u1EBD ki\u1EBFn tr\u00FAc: ba c\u1ED9t (n\u00E9t & l\u1EDBp / k\u00FD hi\u1EC7u v\u1EADt li\u1EC7u / k\u00FD hi\u1EC7u) + quy c\u00E1ch ghi k\u00EDch th\u01B0\u1EDBc.</summary>
public static class KtLegend
{
public const string Title = "CH\u00DA TH\u00CDCH K\u00DD HI\u1EC6U";
/// <summary>
/// RowL and RowM are the row pitches of the first and second columns, Top is the v of the first
/// column's header row, Hs is the row text height and Hm the header text height.
/// </summary>
const double RowL = 5.5, RowM = 15.0, Top = 20.0, Hs = 2.2, Hh = 3.0, Hm = 1.8;
const string CoL1 = "CHI TI\u1EBET 01", CoL2 = "XEM B\u1EA2N V\u1EBC CHI TI\u1EBET";
static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
/// <summary>
/// Each entry is layer name, description and a flag; rows flagged "1" are also listed when fewer
/// than six catalog layers are in use (see LineRows).
/// </summary>
static readonly string[][] LineCat = {
    new[]{"KT-TUONG","T\u01AF\u1EDCNG, C\u1EA4U KI\u1EC6N B\u1ECA C\u1EAET","1"}, new[]{"KT-COT","C\u1ED8T B\u1ECA C\u1EAET","1"}, new[]{"KT-MATCAT","N\u00C9T C\u1EAET \u0110\u1EACM","0"},
    new[]{"KT-NHIN","N\u00C9T NH\u00CCN TH\u1EA4Y","1"}, new[]{"KT-NHIN-XA","N\u00C9T NH\u00CCN TH\u1EA4Y \u1EDE XA","0"},
    new[]{"KT-CUA-DI","C\u1EECA \u0110I","1"}, new[]{"KT-CUA-SO","C\u1EECA S\u1ED4, V\u00C1CH K\u00CDNH","1"}, new[]{"KT-LANCAN","LAN CAN, T\u01AF\u1EDCNG TH\u1EA4P","0"},
    new[]{"KT-CHITIET","N\u00C9T CHI TI\u1EBET, HO\u00C0N THI\u1EC6N","1"}, new[]{"KT-NOITHAT","N\u1ED8I TH\u1EA4T, THI\u1EBET B\u1ECA","0"},
    new[]{"KT-HATCH","K\u00DD HI\u1EC6U V\u1EACT LI\u1EC6U (HATCH)","1"}, new[]{"KT-SAN","L\u00C1T S\u00C0N","0"}, new[]{"KT-VUA","L\u1EDAP V\u1EEEA TR\u00C1T","0"},
    new[]{"KT-KHUAT","N\u00C9T KHU\u1EA4T","1"},
    new[]{"KT-TRUC","TR\u1EE4C \u0110\u1ECANH V\u1ECA","1"}, new[]{"KT-KYHIEU","K\u00DD HI\u1EC6U TR\u1EE4C, C\u1EAET, CAO \u0110\u1ED8","1"}, new[]{"KT-CHIDAN","KHUNG CH\u1EC8 D\u1EAAN CHI TI\u1EBET","0"},
    new[]{"KT-NHANCUA","K\u00DD HI\u1EC6U C\u1EECA","0"}, new[]{"KT-DIM","K\u00CDCH TH\u01AF\u1EDAC","1"}, new[]{"KT-GHICHU","CH\u1EEE, GHI CH\u00DA","1"}
};
/// <summary>
/// Heights of the seven third-column rows, consumed in order by Build through the index ei; the
/// order matches Expl, and the sum (128) gives that column's height.
/// </summary>
static readonly double[] RowsC = { 20, 12, 24, 14, 26, 18, 14 };
static readonly string[] DimNotes = { "- K\u00CDCH TH\u01AF\u1EDAC GHI B\u1EB0NG MM, CAO \u0110\u1ED8 GHI B\u1EB0NG M", "- H\u00C0NG TRONG: K\u00CDCH TH\u01AF\u1EDAC CHI TI\u1EBET; H\u00C0NG NGO\u00C0I: T\u1ED4NG" };
/// <summary>
/// Explanation lines for the third-column rows, in the same order as RowsC; entries with two lines
/// are stacked by EX around the row's middle.
/// </summary>
static readonly string[][] Expl = {
    new[]{"TR\u1EE4C \u0110\u1ECANH V\u1ECA V\u00C0 T\u00CAN TR\u1EE4C"},
    new[]{"CAO \u0110\u1ED8 (M) TR\u00CAN M\u1EB6T C\u1EAET, M\u1EB6T \u0110\u1EE8NG"},
    new[]{"T\u00CAN PH\u00D2NG, DI\u1EC6N T\u00CDCH S\u00C0N;","CAO \u0110\u1ED8 S\u00C0N HO\u00C0N THI\u1EC6N (M)"},
    new[]{"K\u00DD HI\u1EC6U C\u1EECA: M\u00C3 | R\u1ED8NG X CAO (MM)","/ CAO B\u1EACU SO V\u1EDAI S\u00C0N (M)"},
    new[]{"K\u00DD HI\u1EC6U M\u1EB6T C\u1EAET","(M\u0168I T\u00CAN: H\u01AF\u1EDANG NH\u00CCN)"},
    new[]{"CH\u1EC8 D\u1EAAN CHI TI\u1EBET: V\u00D9NG TR\u00CDCH,","T\u00CAN CHI TI\u1EBET / T\u1EDC B\u1EA2N V\u1EBC"},
    new[]{"M\u00C3 C\u1EA4U T\u1EA0O S\u00C0N","(XEM GHI CH\u00DA CHUNG)"}
};

/// <summary>
/// Layout results in legend units, before multiplying by the scale S.
/// </summary>
sealed class Lay
{
    public double DescX, WX, ColB, ColC, ExpC, Width, Height;
    /// <summary>
    /// NameX of 22 leaves room for the 18-unit line sample drawn from u = 0.
    /// </summary>
    public double NameX = 22;
    public List<string[]> Lines, Mats;
}

/// <summary>
/// Heights take the tallest column plus 2. For example, 10 line rows give 25 + 55 = 80, 7 material
/// rows give 19 + 105 + 48 = 172, the third column gives 18 + 128 = 146, so Height is 174.
/// </summary>
static Lay LayoutOf(CadDocument doc, double S)
{
    // Measured width is used when positive and not NaN; otherwise the width is estimated as 0.8 ×
    // height per character, with a null string counting as empty.
    Func<string,double,double> tw = (s,h) => { double w = KtCallout.TW(doc,s,h); return w > 0 && !double.IsNaN(w) ? w : 0.8*h*(s??"").Length; };
    Lay L = new Lay { Lines = LineRows(doc), Mats = MatRows(doc) };
    double wName = Math.Max(tw("LỚP", Hm), L.Lines.Count > 0 ? L.Lines.Max(r => tw(r[0], Hs)) : 0);
    double wDesc = Math.Max(tw("Ý NGHĨA", Hm), L.Lines.Count > 0 ? L.Lines.Max(r => tw(r[1], Hs)) : 0);
    L.DescX = L.NameX + wName + 4; L.WX = L.DescX + wDesc + 4;
    double wWCol = Math.Max(L.WX + tw("NÉT (MM)", Hm), L.WX + tw("MẶC ĐỊNH", Hs));
    L.ColB = Math.Max(100, wWCol + 8);
    // The right edge of column two is the wider of the swatch labels (starting 28 units after
    // ColB) and the dimension block, which is at least 62 units wide or as wide as the notes plus
    // a fixed style-name line.
    double wMats = Math.Max(L.ColB + 28 + L.Mats.Max(m => tw(m[1], Hs)), L.ColB + Math.Max(62, DimNotes.Concat(new[] { "- KIỂU KÍCH THƯỚC: DALMERIX_1-1000" }).Max(s => tw(s, Hs))));
    L.ColC = wMats + 8;
    // The width reserved for the callout sample has a 200/S term, e.g. 2 units at S = 100; ExpC,
    // the offset of explanation text from ColC, is never below 48.
    double rightVis = 17 + 200 / Math.Max(1e-9, S) + Math.Max(tw(CoL1, Hs), tw(CoL2, Hs));
    L.ExpC = Math.Max(48, rightVis + 5);
    // Width adds the widest single explanation line to the explanation column's start.
    L.Width = L.ColC + L.ExpC + Expl.SelectMany(e => e).Max(s => tw(s, Hs));
    double h1 = 25 + L.Lines.Count * RowL;
    double h2 = 19 + L.Mats.Count * RowM + 48;
    double h3 = 18 + RowsC.Sum();
    L.Height = Math.Max(h1, Math.Max(h2, h3)) + 2;
    return L;
}

/// <summary>
/// Layer names of all entities are gathered case-insensitively and catalog order is kept. If a
/// drawing uses only KT-TUONG and KT-SAN, the count 2 is below six, so the list becomes every "1"
/// row plus KT-SAN.
/// </summary>
static List<string[]> LineRows(CadDocument doc)
{
    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (Entity e in doc.Entities)
        if (e.Layer != null) used.Add(e.Layer.Name);
    List<string[]> rows = LineCat.Where(l => used.Contains(l[0])).ToList();
    if (rows.Count < 6) rows = LineCat.Where(l => l[2] == "1" || used.Contains(l[0])).ToList();
    return rows;
}
/// <summary>
/// Scans the document's entities for a hatch whose pattern name matches case-insensitively.
/// </summary>
static bool HasPattern(CadDocument doc, string name)
{
    foreach (Entity e in doc.Entities)
        if (e is Hatch h && h.Pattern != null && string.Equals(h.Pattern.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
    return false;
}
/// <summary>
/// Returns 7 rows, or 8 when a KT-BTCT hatch already exists in the document; the first cell is the
/// code that selects the hatch builder in Build's switch.
/// </summary>
static List<string[]> MatRows(CadDocument doc)
{
    var rows = new List<string[]> { new[]{"GACH","T\u01AF\u1EDCNG X\u00C2Y G\u1EA0CH (KT-GACH)"}, new[]{"BT","B\u00CA T\u00D4NG (KT-BT)"}, new[]{"BTCT","BTCT B\u1ECA C\u1EAET: C\u1ED8T, D\u1EA6M, S\u00C0N (T\u00D4 \u0110\u1EB6C)"} };
    if (HasPattern(doc, "KT-BTCT")) rows.Add(new[]{"BTCT3","B\u00CA T\u00D4NG C\u1ED0T TH\u00C9P (KT-BTCT)"});
    rows.Add(new[]{"DAT","\u0110\u1EA4T T\u1EF0 NHI\u00CAN (M\u1EB6T C\u1EAET)"});
    rows.Add(new[]{"LAT","L\u00C1T G\u1EA0CH 600X600 (MB L\u00C1T S\u00C0N)"});
    rows.Add(new[]{"GO","S\u00C0N G\u1ED6 (MB L\u00C1T S\u00C0N)"});
    rows.Add(new[]{"KINH","K\u00CDNH C\u1EECA, V\u00C1CH K\u00CDNH (M\u1EB6T \u0110\u1EE8NG)"});
    return rows;
}
/// <summary>K\u00EDch th\u01B0\u1EDBc b\u1EA3n ch\u00FA th\u00EDch: {r\u1ED9ng, cao}; (x, y) l\u00E0 g\u00F3c tr\u00E1i tr\u00EAn.</summary>
public static double[] Size(CadDocument doc, double S)
{
    // The negated test also catches NaN, which falls back to the document scale.
    if (!(S > 0)) S = KtDims.Scale(doc);
    Lay L = LayoutOf(doc, S);
    return new[] { L.Width, L.Height };
}
/// <summary>
/// A null layer or a non-positive lineweight (the ByLayer, ByBlock and Default values) gives the
/// fallback text; otherwise hundredths of a millimetre are shown, e.g. 25 becomes "0.25".
/// </summary>
static string Lw(Layer l)
{
    short w = l == null ? (short)-3 : (short)l.LineWeight;
    if (w <= 0) return "M\u1EB6C \u0110\u1ECANH";
    return (w / 100.0).ToString("0.00", IC);
}

/// <summary>
/// All text goes to KT-GHICHU at height h·S; every helper lambda works in legend units and converts
/// through X, Y and P.
/// </summary>
public static List<Entity> Build(CadDocument doc, double x, double y, double S)
{
    if (!(S > 0)) S = KtDims.Scale(doc);
    var es = new List<Entity>();
    Func<double,double> X = u => x + u * S; Func<double,double> Y = v => y - v * S;
    Func<double,double,XYZ> P = (u, v) => new XYZ(X(u), Y(v), 0);
    Action<double,double,string,double> T = (u, v, s, h) => es.Add(KtMbtdSets.Text(doc, X(u), Y(v), s, h * S, "KT-GHICHU", false));
    // For every extended data entry of an entity, Kx.Remove is called with that entry's
    // application name before the entity is added to the result.
    Action<IEnumerable<Entity>> RA = l => { foreach (Entity e in l) { foreach (var k2 in e.ExtendedData.ToList()) Kx.Remove(e, k2.Key.Name); es.Add(e); } };
    Func<double,double,double,double,string,LwPolyline> Rect = (u0,v0,u1,v1,lay) => { var pl=new LwPolyline{IsClosed=true,Layer=KtWalls.EnsureLayer(doc,lay)}; foreach(var c in new[]{P(u0,v0),P(u1,v0),P(u1,v1),P(u0,v1)}) pl.Vertices.Add(new LwPolyline.Vertex(new XY(c.X,c.Y))); return pl; };
    // Corners are returned as drawing-space x,y pairs, starting at (u0, v1), which is the lower
    // left because Y subtracts v.
    Func<double,double,double,double,List<double[]>> Ls = (u0,v0,u1,v1) => new List<double[]>{ new[]{X(u0),Y(v1)}, new[]{X(u1),Y(v1)}, new[]{X(u1),Y(v0)}, new[]{X(u0),Y(v0)} };
    // Recomputed from the same inputs as Size, so the drawn block matches the reported size for
    // the same document and S.
    Lay L = LayoutOf(doc, S);
    double ColB = L.ColB, ColC = L.ColC, ExpC = L.ExpC;

    // ===== c\u1ED9t 1: b\u1EA3ng n\u00E9t & l\u1EDBp =====
    T(0, 5, Title, 5);
    T(0, 14, "N\u00C9T V\u1EBC:", 3);
    T(0, Top, "M\u1EAAU N\u00C9T", Hm); T(L.NameX, Top, "L\u1EDAP", Hm); T(L.DescX, Top, "\u00DD NGH\u0128A", Hm); T(L.WX, Top, "N\u00C9T (MM)", Hm);
    List<string[]> lines = L.Lines;
    for (int i = 0; i < lines.Count; i++)
    {
        // Each row's text sits at lv, and the line sample runs 0.8 units above it.
        double lv = 25 + i * RowL;
        var ly = KtWalls.EnsureLayer(doc, lines[i][0]);
        var ln = new Line { StartPoint = P(0, lv - 0.8), EndPoint = P(18, lv - 0.8), Layer = ly };
        // Patterned linetypes get a linetype scale of S so their dashes are visible at the drawing
        // scale; Continuous and By… linetypes keep the default.
        if (ly.LineType != null && !string.Equals(ly.LineType.Name, "Continuous", StringComparison.OrdinalIgnoreCase) && !ly.LineType.Name.StartsWith("By", StringComparison.OrdinalIgnoreCase))
            ln.LineTypeScale = S;
        es.Add(ln);
        T(L.NameX, lv, lines[i][0], Hs); T(L.DescX, lv, lines[i][1], Hs); T(L.WX, lv, Lw(ly), Hs);
    }

    // ===== c\u1ED9t 2: k\u00FD hi\u1EC7u v\u1EADt li\u1EC7u + quy c\u00E1ch k\u00EDch th\u01B0\u1EDBc =====
    T(ColB, 14, "K\u00DD HI\u1EC6U V\u1EACT LI\u1EC6U:", 3);
    List<string[]> mats = L.Mats;
    double gap = KtWalls.DefaultGap(doc);
    double r2 = 19;
    foreach (string[] m in mats)
    {
        // Each swatch is 24 × 11 units; its label starts 4 units to the right.
        double rx0 = ColB, ry0 = r2, rx1 = ColB + 24, ry1 = r2 + 11;
        var lp = Ls(rx0, ry0, rx1, ry1);
        double[] outer = lp.SelectMany(q => q).ToArray();
        Hatch h = null;
        // A failing hatch builder is logged, and the row still gets its frame and label.
        try
        {
            // An unrecognised code leaves h null, so only the frame is drawn.
            switch (m[0])
            {
                case "GACH": h = KtWalls.MakeHatch(doc, new List<double[]>{outer}, 1, gap, GlassAngle); break;
                case "BT": h = KtWalls.MakeHatch(doc, new List<double[]>{outer}, 2, gap, GlassAngle); break;
                case "BTCT": h = KtSection.LegendConc(doc, S, lp, true); break;
                case "BTCT3": h = KtSection.LegendConc(doc, S, lp, false); break;
                case "DAT": h = KtSection.LegendEarth(doc, S, lp); break;
                case "LAT": h = KtMbtdSets.UserHatch(doc, lp, 600, true, 0); break;
                case "GO": h = KtMbtdSets.UserHatch(doc, lp, 150, false, 0); break;
                case "KINH": h = GlassHatch(doc, outer); break;
            }
        }
        catch (Exception hx) { TorvoLia.RibbonUi.Log("Chu thich ky hieu hatch " + m[0] + ": " + hx.Message); }
        if (h != null) es.Add(h);
        es.Add(Rect(rx0, ry0, rx1, ry1, "KT-CHITIET"));
        T(ColB + 28, r2 + 6.6, m[1], Hs);
        r2 += RowM;
    }
    // gy follows the last swatch, so the dimension block moves down by 15 when the optional BTCT3
    // row is present.
    double gy = r2 + 3;
    T(ColB, gy + 3, "QUY C\u00C1CH GHI K\u00CDCH TH\u01AF\u1EDAC:", 3);
    Layer nhin = KtWalls.EnsureLayer(doc, "KT-NHIN");
    var st = KtDims.Current(doc);
    // The current style is replaced when its scale factor differs from the rounded S by more than
    // 0.5; e.g. a style at 100 with S = 50 leads to EnsureStyle(doc, 50).
    if (Math.Abs(st.ScaleFactor - Math.Round(S)) > 0.5) st = KtDims.EnsureStyle(doc, S);
    double vBase = gy + 26, v0 = gy + 19, v1 = gy + 12;
    // Tick positions along the baseline give a chain of 18, 24 and 18 and an overall dimension of
    // 60.
    double[] cols = { 0, 18, 42, 60 };
    es.Add(new Line { StartPoint = P(ColB + cols[0], vBase), EndPoint = P(ColB + cols[3], vBase), Layer = nhin });
    foreach (double cx0 in cols)
        es.Add(new Line { StartPoint = P(ColB + cx0, vBase - 1.2), EndPoint = P(ColB + cx0, vBase + 1.2), Layer = nhin });
    // Dimensions one span of the baseline with its text line at row v; a failure is logged and
    // that dimension is skipped.
    Action<double,double,double> D = (ua, ub, v) => {
        try
        {
            XYZ a0 = P(ColB + ua, vBase), a1 = P(ColB + ub, vBase), lp = P(ColB + (ua + ub) / 2, v);
            var d = KtMbtdSets.Dim(doc, new[] { a0.X, a0.Y }, new[] { a1.X, a1.Y }, new[] { lp.X, lp.Y }, 0, st);
            if (d != null) es.Add(d);
        }
        catch (Exception dx) { TorvoLia.RibbonUi.Log("Chu thich ky hieu DIM: " + dx.Message); }
    };
    // Inner dimensions sit 7 units above the baseline (v0) and the overall one 14 units above
    // (v1), matching the inner/outer note.
    for (int i = 0; i + 1 < cols.Length; i++) D(cols[i], cols[i + 1], v0);
    D(cols[0], cols[cols.Length - 1], v1);
    double ny = vBase + 6;
    // The notes end with the name of the style actually used, at a pitch of 3.74 units.
    foreach (string nt in DimNotes.Concat(new[] { "- KI\u1EC2U K\u00CDCH TH\u01AF\u1EDAC: " + st.Name }))
    {
        T(ColB, ny, nt, Hs);
        ny += 3.74;
    }

    // ===== c\u1ED9t 3: k\u00FD hi\u1EC7u =====
    T(ColC, 14, "K\u00DD HI\u1EC6U:", 3);
    // cur is the top v of the current third-column row, and ei is the next index into RowsC.
    double cur = 18;
    int ei = 0;
    // Centres n lines around vm at a pitch of 3.74: with two lines and vm = 30, the first line
    // lands at 29.23 and the second at 32.97.
    Action<double,string[]> EX = (vm, ls) => { double by = vm - 1.87 * (ls.Length - 1) + 1.1; for (int k = 0; k < ls.Length; k++) T(ColC + ExpC, by + 3.74 * k, ls[k], Hs); };
    double aR = RowsC[ei++]; double aCy = cur + aR / 2;
    es.AddRange(ScriptCmds.AxisHead(doc, X(ColC + 10), Y(aCy), "A", 5 * S, 3.5 * S, 0.6 * S, 3 * S));
    es.AddRange(ScriptCmds.AxisHead(doc, X(ColC + 32), Y(aCy), "1", 5 * S, 3.5 * S, 0.6 * S, 3 * S));
    EX(aCy, Expl[0]); cur += aR;
    double bR = RowsC[ei++]; double bCy = cur + bR / 2 + 1.5;
    RA(KtStair.Level(doc, X(ColC + 42), Y(bCy), "+3.300", 2.5 * S, false));
    EX(bCy - 1.5, Expl[1]); cur += bR;
    double cR = RowsC[ei++]; double cCy = cur + cR / 2 - 2.5;
    // The room-tag sample's outline comes from the measured text box; if measuring fails or gives
    // null, a fixed 28 × 6 box around the row centre is used.
    var tt = KtMbtdSets.TitleText(doc, X(ColC + 22), Y(cCy), KtRooms.Text("", "PH\u00D2NG KH\u00C1CH", "", "", 30, 2, "011001"), Hs * S, 0);
    es.Add(tt);
    double[] box = null;
    try { box = MTextBox.Box(tt); } catch { }
    if (box == null) box = new[] { X(ColC + 8), Y(cCy + 3), X(ColC + 36), Y(cCy - 3) };
    try { RA(KtMbtdSets.LvTag(doc, S, box, 0, Hs * S)); }
    catch (Exception lx) { TorvoLia.RibbonUi.Log("Chu thich ky hieu o cot: " + lx.Message); }
    EX(cur + cR / 2, Expl[2]); cur += cR;
    double dR = RowsC[ei++]; double dCy = cur + dR / 2;
    // DoorTag returns its drawn width, so the second tag starts 3·S after the first.
    double dxv = DoorTag(doc, es, X(ColC + 2), Y(dCy), "D1", "900X2200", "\u00B10.000", S);
    DoorTag(doc, es, X(ColC + 2) + dxv + 3 * S, Y(dCy), "S1", "1200X1400", "+0.900", S);
    EX(dCy, Expl[3]); cur += dR;
    // The section mark is placed 3 units above the bottom of its row rather than at its centre.
    double eR = RowsC[ei++]; double eCy = cur + eR - 3;
    RA(KtSection.LegendMark(doc, S, X(ColC + 10), Y(eCy), 1, 0, 0, 1, 26 * S, "1"));
    EX(cur + eR / 2, Expl[4]); cur += eR;
    double fR = RowsC[ei++]; double fCy = cur + fR / 2;
    // The two labels are the same ones measured in LayoutOf, which keeps the callout within the
    // ExpC offset.
    RA(KtCallout.Build(doc, S, X(ColC + 2), Y(fCy + 5), 1, 0, 0, 0, 12 * S, 10 * S, 1, RowM * S, CoL1, CoL2, double.NaN, double.NaN, double.NaN));
    EX(fCy, Expl[5]); cur += fR;
    double gR = RowsC[ei++]; double gCy = cur + gR / 2;
    RA(KtSection.FinTagSymbol(doc, S, X(ColC + 12), Y(gCy), "S1"));
    EX(gCy, Expl[6]); cur += gR;
    // The entities are returned without being added to the document; Draw does that.
    return es;
}

public const string GlassLayer = "DALMERIX-KINH";
public const string GlassPattern = "AR-RROOF";
public const double GlassScale = 6.0;
/// <summary>
/// The same angle is also passed to the GACH and BT hatches in Build.
/// </summary>
public const double GlassAngle = Math.PI / 4;
/// <summary>
/// Colour 8 and plotting are set only when the layer did not exist before, so existing layer
/// settings are left alone. The boundary is read from flattened x,y pairs, and a trailing odd value
/// is ignored.
/// </summary>
static Hatch GlassHatch(CadDocument doc, double[] loop)
{
    bool has = doc.Layers.Contains(GlassLayer);
    var ly = KtWalls.EnsureLayer(doc, GlassLayer);
    if (!has) { ly.Color = new ACadSharp.Color(8); ly.PlotFlag = true; }
    var h = new Hatch { IsAssociative = false, Layer = ly };
    PatternLib.Apply(h, GlassUnit(), GlassScale, GlassAngle, false);
    var bp = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
    var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
    for (int i = 0; i + 1 < loop.Length; i += 2) pl.Vertices.Add(new XYZ(loop[i], loop[i + 1], 0));
    bp.Edges.Add(pl);
    h.Paths.Add(bp);
    return h;
}

/// <summary>
/// Builds the glass pattern in code as three line families at angle 0, each with its own base
/// point, offset and dash list.
/// </summary>
static HatchPattern GlassUnit()
{
    var p = new HatchPattern(GlassPattern) { Description = "Glass (Dalmerix library)" };
    Action<double, double, double, double, double[]> L = (bx, by, ox, oy, d) =>
        p.Lines.Add(new HatchPattern.Line { Angle = 0, BasePoint = new XY(bx, by), Offset = new XY(ox, oy), DashLengths = d.ToList() });
    L(0, 0, 55.88, 25.4, new[]{ 381, -50.8, 127, -25.4 });
    L(33.782, 12.7, -25.4, 33.782, new[]{ 76.2, -8.382, 152.4, -19.05 });
    L(12.7, 21.59, 132.08, 17.018, new[]{ 203.2, -35.56, 101.6, -25.4 });
    return p;
}

/// <summary>
/// Draws a box split into a code cell on the left and a right cell cut in half, with the size above
/// and the level below. Widths come from the measured text plus padding, band height is 3.3 ×
/// 1.7·S, and the returned value is the total width in drawing units.
/// </summary>
static double DoorTag(CadDocument doc, List<Entity> es, double x0, double y, string code, string sz, string lv, double S)
{
    double ht = 1.7 * S, hc = 2.5 * S, bh = 3.3 * ht; // text / code caps / band height
    double wCode = KtCallout.TW(doc, code, hc) + 0.7 * hc;
    double wSz = KtCallout.TW(doc, sz, ht), wLv = KtCallout.TW(doc, lv, ht);
    double wR = Math.Max(wSz, wLv) + 0.8 * ht;
    double tot = wCode + wR;
    double x1 = x0 + tot, yTop = y + bh / 2, yBot = y - bh / 2;
    Layer nhan = KtWalls.EnsureLayer(doc, "KT-NHANCUA");
    TextStyle ks = KtDoors.KtTextStyle(doc);
    var rect = new LwPolyline { IsClosed = true, Layer = nhan };
    foreach (var c in new[] { new XY(x0, yBot), new XY(x1, yBot), new XY(x1, yTop), new XY(x0, yTop) })
        rect.Vertices.Add(new LwPolyline.Vertex(c));
    es.Add(rect);
    es.Add(new Line { StartPoint = new XYZ(x0 + wCode, yBot, 0), EndPoint = new XYZ(x0 + wCode, yTop, 0), Layer = nhan });
    es.Add(new Line { StartPoint = new XYZ(x0 + wCode, y, 0), EndPoint = new XYZ(x1, y, 0), Layer = nhan });
    foreach (var (txt, tx, dy, h) in new[] { (code, x0 + wCode / 2, 0.0, hc), (sz, x0 + wCode + wR / 2, bh / 4, ht), (lv, x0 + wCode + wR / 2, -bh / 4, ht) })
    {
        XYZ ip = new XYZ(tx, y + dy, 0);
        es.Add(new TextEntity { Value = txt, Height = h, InsertPoint = ip, AlignmentPoint = ip, Style = ks, Layer = nhan, HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignmentType.Middle });
    }
    return tot;
}
/// <summary>
/// A null editor yields an empty list; a non-positive scale is resolved here, and the entities are
/// added in one call under a single label.
/// </summary>
public static List<Entity> Draw(CadEditor ed, double x, double y, double scale)
{
    if (ed == null) return new List<Entity>();
    var es = Build(ed.Doc, x, y, scale > 0 ? scale : KtDims.Scale(ed.Doc));
    if (es.Count > 0) ed.AddEntities(es, "Ch\u00FA th\u00EDch k\u00FD hi\u1EC7u");
    return es;
}
}
