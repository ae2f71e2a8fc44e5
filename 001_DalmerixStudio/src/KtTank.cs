/*
 * Draws a buried tank detail: a long section below and a plan above it, built from TankP and
 * scaled by the detail-to-drawing scale ratio. Input and ParseInput pack and unpack a
 * "kind|x|y|spec" string. Parse turns the semicolon-separated "key=value" spec into a TankP laid
 * over the defaults for its kind. Build puts the outlines, water lines and labels on three layers,
 * creating any that are missing, and returns the entities with a one-line summary.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Chi tiết bể phốt / bể nước ngầm: mặt bằng (tường, vách ngăn) và mặt cắt dọc (đáy, tường,
/// mực nước, nắp) vẽ theo thông số TankP, phóng theo tỉ lệ chi tiết so với tỉ lệ bản vẽ.</summary>
public static class KtTank
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Section heights in mm: the overall height is Slab + (Hn + Free) + Lid.
    /// </summary>
    const double Slab = 200, Lid = 100, Free = 300;

    /// <summary>
    /// The spec goes last because Split('|', 4) in ParseInput keeps everything after the third bar,
    /// including any bars inside the spec.
    /// </summary>
    public static string Input(int kind, string spec, double x, double y) =>
        kind.ToString(IC) + "|" + x.ToString("R", IC) + "|" + y.ToString("R", IC) + "|" + spec;

    public static bool ParseInput(string input, out int kind, out string spec, out double x0, out double y0)
    {
        kind = 0; spec = ""; x0 = y0 = 0;
        var p = (input ?? "").Split('|', 4);
        // The final clause only assigns spec, since p[3] from Split is never null.
        return p.Length == 4 && int.TryParse(p[0], NumberStyles.Integer, IC, out kind)
            && double.TryParse(p[1], NumberStyles.Float, IC, out x0) && double.TryParse(p[2], NumberStyles.Float, IC, out y0)
            && (spec = p[3]) != null;
    }

    public static TankP Parse(string spec)
    {
        // Entries without '=' are dropped, and a value may itself contain '=' because only the
        // first one splits.
        var kv = (spec ?? "").Split(';').Select(s => s.Split('=', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
        double D(string k, double d) => kv.TryGetValue(k, out var v) && double.TryParse(v, NumberStyles.Float, IC, out var x) ? x : d;
        // Kind is read first because it picks the defaults that every missing or unparsable key
        // falls back to.
        var p = TankP.Defaults((int)D("Kind", 0));
        p.People = (int)D("People", p.People); p.Q = D("Q", p.Q); p.Days = D("Days", p.Days); p.Vmin = D("Vmin", p.Vmin);
        p.Cham = (int)D("Cham", p.Cham); p.Layout = (int)D("Layout", p.Layout); p.WallMat = (int)D("WallMat", p.WallMat);
        p.B = D("B", p.B); p.Hn = D("Hn", p.Hn); p.Tw = D("Tw", p.Tw); p.Zc = D("Zc", p.Zc); p.Scale = D("Scale", p.Scale);
        p.L = D("L", p.L); p.Auto = D("Auto", 1) != 0;
        return p.Checked(new List<string>());
    }

    static Layer Lay(CadDocument doc, string name, short color)
    {
        // An existing layer is reused as is, keeping its own colour.
        if (doc.Layers.TryGetValue(name, out var l)) return l;
        l = new Layer(name) { Color = new Color(color) };
        doc.Layers.Add(l);
        return l;
    }

    /// <summary>Vẽ chi tiết từ góc trái dưới (bx, by); summ tóm tắt dung tích và kích thước.</summary>
    public static List<Entity> Build(CadDocument doc, TankP p, double S, double bx, double by, out string summ)
    {
        var warn = new List<string>();
        p = p.Checked(warn);
        // Scale factor from tank millimetres to drawing units, e.g. S = 100 and p.Scale = 50 give
        // k = 2. S ≤ 0 counts as 100.
        double k = (S > 0 ? S : 100) / p.Scale;
        var wall = Lay(doc, "KT-BE", 2); var water = Lay(doc, "KT-BE-NUOC", 5); var txt = Lay(doc, "KT-BE-CHU", 7);
        var o = new List<Entity>();
        var ch = p.Chambers();
        // Inner length is the chambers plus the walls between them, e.g. chambers 2000 and 1000
        // with tw 200 give Lin 3200 and Lo 3600.
        double tw = p.Tw, Lin = ch.Sum() + (ch.Length - 1) * tw, Lo = Lin + 2 * tw, Bo = p.B + 2 * tw;
        double Hin = p.Hn + Free, Ho = Slab + Hin + Lid;
        void Rect(Layer ly, double x0, double y0, double x1, double y1)
        {
            var pl = new LwPolyline { Layer = ly, IsClosed = true };
            foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                pl.Vertices.Add(new LwPolyline.Vertex(new XY(bx + x * k, by + y * k)));
            o.Add(pl);
        }
        // Text height scales with S, not k, so lettering keeps its plotted size whatever the
        // detail scale.
        void Text(string s, double x, double y, double h) =>
            o.Add(new MText { Layer = txt, InsertPoint = new XYZ(bx + x * k, by + y * k, 0), Height = h * S, Value = s, AttachmentPoint = AttachmentPointType.BottomLeft });
        // Mặt cắt dọc ở dưới, mặt bằng ở trên cách 1,5 m.
        Rect(wall, 0, 0, Lo, Ho);
        double x = tw;
        for (int i = 0; i < ch.Length; i++)
        {
            Rect(wall, x, Slab, x + ch[i], Slab + Hin);
            o.Add(new Line { Layer = water, StartPoint = new XYZ(bx + x * k, by + (Slab + p.Hn) * k, 0), EndPoint = new XYZ(bx + (x + ch[i]) * k, by + (Slab + p.Hn) * k, 0) });
            x += ch[i] + tw;
        }
        double py = Ho + 1500;
        Rect(wall, 0, py, Lo, py + Bo);
        x = tw;
        foreach (var c in ch)
        {
            Rect(wall, x, py + tw, x + c, py + tw + p.B);
            // Chamber volume in m³: B·c/1e6 gives m², times Hn/1000 gives m³, e.g. 1000 × 2000 ×
            // 1500 → 3.00.
            Text((p.B * c / 1e6 * p.Hn / 1000).ToString("0.00", IC) + " m³", x + 100, py + tw + 100, 2);
            x += c + tw;
        }
        double vReal = ch.Sum() * p.B * p.Hn / 1e9;
        string name = p.Kind == 0 ? "BỂ PHỐT " + ch.Length + " NGĂN" : "BỂ NƯỚC NGẦM";
        Text("MẶT BẰNG " + name + " TL 1:" + p.Scale.ToString("0", IC), 0, py + Bo + 300, 3);
        Text("MẶT CẮT " + name + " — mực nước " + p.Hn.ToString("0", IC) + ", nắp " + p.Zc.ToString("0", IC), 0, -600, 3);
        Text($"Tường {TankP.Walls[p.WallMat]} {tw:0}, lòng {ch.Sum():0} × {p.B:0}", 0, -1000, 2);
        // Any warnings from Checked are appended after a dash.
        summ = string.Create(IC, $"{name}: dung tích yêu cầu {p.Volume:0.00} m³ ({p.People} người × {p.Q:0} l × {p.Days:0.#} ngày), "
            + $"lòng {ch.Sum():0} × {p.B:0} × sâu nước {p.Hn:0} mm = {vReal:0.00} m³")
            + (warn.Count > 0 ? " — " + string.Join("; ", warn) : "");
        return o;
    }
}
