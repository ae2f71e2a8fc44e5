using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

/// <summary>
/// Khung ghi chú trên bản vẽ — dòng chữ tự ngắt và dãy chú giải ký hiệu (đường tròn, mũi tên,
/// chữ thập, nét đứt) bên trái chữ.
/// </summary>
public static class KtSheetNotes
{
    /// <summary>Đổi ký hiệu độ dốc "I = …" thành "i = …".</summary>
    public static List<string> KeepSlope(List<string> lines)
    {
        // Edits the list in place and returns the same list; null entries become empty strings.
        if (lines is null) return null;
        for (int k = 0; k < lines.Count; k++)
            lines[k] = System.Text.RegularExpressions.Regex.Replace(lines[k] ?? "", @"(^|[\s(,:])I ?= ?(\d)",
                m => m.Groups[1].Value + "i = " + m.Groups[2].Value);
        return lines;
    }

    public const double TextH = 2.5;       // cao chữ
    public const double LineK = 1.7;       // k bước dòng
    public const double Pad = 2.0;         // lề trong khung
    public const double WrapW = 80.0;      // rộng vùng chữ
    public const string NoteLayer = "KT-GHICHU";
    public const string NoteApp = "VNM_NOTE";

    static double Tw(CadDocument doc, string s, double h)
        => string.IsNullOrEmpty(s) ? 0 : KtCallout.TW(doc, s, h);

    /// <summary>
    /// Ngắt dòng theo bề rộng: "a = b" giữ liền một cụm; dòng mở đầu "- " thì các dòng sau thụt
    /// theo dấu; cụm cuối cùng được nới tới 12 % bề rộng.
    /// </summary>
    static List<Row> Wrap(CadDocument doc, IList<string> lines, double h, double wrap)
    {
        var rows = new List<Row>();
        foreach (var raw0 in lines)
        {
            var raw = (raw0 ?? "").TrimEnd();
            if (raw.Length == 0) continue;
            bool dash = raw.StartsWith("- ", StringComparison.Ordinal);
            // Indent for continuation rows is the width of "- " measured as "- X" minus "X", so
            // font kerning and spacing are included; it never drops below 0.6 of the text height.
            double ind = dash ? Math.Max(0.6 * h, Tw(doc, "- X", h) - Tw(doc, "X", h)) : 0;
            var words = (dash ? raw.Substring(2) : raw).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Merges "=" with its neighbours so "a = b" is never split across rows; i-- rechecks
            // the merged position, so "a = b = c" collapses into one token.
            for (int i = 1; i + 1 < words.Count; i++)       // dính "= giá trị" vào vế trước
                if (words[i] == "=") { words[i - 1] += " = " + words[i + 1]; words.RemoveRange(i, 2); i--; }
            string pre = dash ? "- " : "", cur = pre;
            bool first = true, started = false;
            for (int wi = 0; wi < words.Count; wi++)
            {
                string w = words[wi];
                // The first word of a row is appended without a space; cur starts as "- " on
                // dashed lines so the dash stays on the first row.
                string test = started ? cur + " " + w : cur + w;
                double dx = first ? 0 : ind;                 // dòng đầu không thụt
                // A word that alone exceeds the width is still placed, because a row is only
                // broken once it already holds a word.
                if (started && dx + Tw(doc, test, h) > wrap)
                {
                    // Only the last word may overflow, by up to 12 %: with a wrap of 80, a last
                    // row up to 89.6 wide stays unbroken, avoiding a one-word orphan row.
                    if (wi == words.Count - 1 && dx + Tw(doc, test, h) <= 1.12 * wrap) { /* cụm cuối → giữ trên dòng */ }
                    else { rows.Add(new Row { Dx = dx, T = cur }); first = false; cur = w; started = true; continue; }
                }
                cur = test; started = true;
            }
            // Lines that are empty after trimming were skipped above, so each kept line yields at
            // least one row.
            if (started || cur.Length > 0) rows.Add(new Row { Dx = first ? 0 : ind, T = cur });
        }
        return rows;
    }

    public static double[] Size(CadDocument doc, double S, IList<string> lines,
        IList<Legend> legs = null, double wrapPaper = WrapW)
    {
        double w, h; Measure(doc, S, Wrap(doc, lines, TextH * S, WrapOf(doc, S, legs, wrapPaper)),
            legs, out w, out h);
        return new[] { w, h };
    }

    static double WrapOf(CadDocument doc, double S, IList<Legend> legs, double wrapPaper)
    {
        double h = TextH * S, wrap = wrapPaper * S;
        // The wrap width grows to fit the widest legend entry (4h symbol cell, 1.2h gap, then
        // text), keeping text rows at least as wide as the legend.
        if (legs != null && legs.Count > 0)
            // ký hiệu + khoảng cách + chữ chú giải
            wrap = Math.Max(wrap, legs.Max(g => 4 * h + 1.2 * h + Tw(doc, KtNoteText.Up(g.Text), h)));
        return wrap;
    }

    static void Measure(CadDocument doc, double S, List<Row> rows, IList<Legend> legs, out double w, out double hgt)
    {
        double h = TextH * S, line = LineK * h, pad = Pad * S, sw = 4 * h, gap = 1.2 * h;
        double tw = rows.Count > 0 ? rows.Max(r => r.Dx + Tw(doc, r.T, h)) : 0;
        if (legs != null && legs.Count > 0)                 // dãy chú giải cũng quyết định bề rộng
            tw = Math.Max(tw, legs.Max(g => sw + gap + Tw(doc, KtNoteText.Up(g.Text), h)));
        w = tw + 2 * pad;
        // Height is pad, one text height, and one line step per extra row, plus a 0.3h tail;
        // legends add 0.6h and 1.3 line steps each. With S = 1 and three rows and no legend: 4 +
        // 2.5 + 2 × 4.25 + 0.75 = 15.75.
        hgt = 2 * pad + h + Math.Max(0, rows.Count - 1) * line
            + 0.30 * h + (legs != null && legs.Count > 0 ? 0.60 * h + legs.Count * 1.3 * line : 0);
    }

    static TextEntity Txt(CadDocument doc, double x, double y, string s, double h)
    {
        var pt = new XYZ(x, y, 0);
        var sty = KtCallout.Style(doc);
        var te = new TextEntity
        {
            Value = s ?? "", Height = h, InsertPoint = pt, AlignmentPoint = pt,
            Layer = KtWalls.EnsureLayer(doc, NoteLayer), Color = Color.ByLayer,
            WidthFactor = sty != null && sty.Width > 0 ? sty.Width : 1.0,
        };
        if (sty != null) te.Style = sty;
        return te;
    }

    /// <summary>
    /// corner: 0 = trái-trên, 1 = phải-trên, 2 = trái-dưới, 3 = phải-dưới.
    /// frame: có khung bao quanh; tắt đi thì chỉ còn chữ và các ký hiệu chú giải.
    /// </summary>
    public static Box Make(CadDocument doc, double S, IList<string> lines, double x, double y,
        int corner = 0, IList<Legend> legs = null, double wrapPaper = WrapW, bool frame = true)
    {
        double h = TextH * S, line = LineK * h, pad = Pad * S, sw = 4 * h, gap = 1.2 * h;
        var rows = Wrap(doc, lines ?? new List<string>(), h, WrapOf(doc, S, legs, wrapPaper));
        double W, H;
        Measure(doc, S, rows, legs, out W, out H);
        // x, y is the chosen corner of the box; y1 is always the top edge, so text is laid out
        // downward from it.
        double x0 = (corner == 1 || corner == 3) ? x - W : x, y1 = (corner == 2 || corner == 3) ? y + H : y;
        var box = new Box { X0 = x0, Y0 = y1 - H, X1 = x0 + W, Y1 = y1 };
        double ty = y1 - pad - h;
        foreach (var r in rows)
        {
            box.Ents.Add(Txt(doc, x0 + pad + r.Dx, ty, r.T, h));
            ty -= line;
        }
        if (legs != null && legs.Count > 0)
        {
            // After the loop ty sits one step below the last row; going back one step and down
            // 2.505h places the first legend baseline to match the 0.6h gap reserved in Measure.
            ty += line - 2.505 * h;                         // giãn trước dãy chú giải
            foreach (var g in legs)
            {
                double cy = ty + 0.5 * h, lx = x0 + pad, tx = lx + sw;
                // A failing legend drawer is logged and skipped so the note and its label are
                // still produced.
                try { var ents = g.Draw?.Invoke(lx, cy - 0.7 * h, tx, cy + 0.7 * h); if (ents != null) box.Ents.AddRange(ents); }
                catch (Exception e) { TorvoLia.RibbonUi.Log($"Ghi chu ky hieu {g.Text}: {e.Message}"); }
                box.Ents.Add(Txt(doc, tx + gap, ty, KtNoteText.Up(g.Text), h));
                ty -= 1.3 * line;
            }
        }
        if (frame)
        {
            var pl = new LwPolyline
            {
                IsClosed = true, Layer = KtWalls.EnsureLayer(doc, NoteLayer), Color = Color.ByLayer,
                LineTypeScale = S,
            };
            var lt = KtWalls.EnsureLinetype(doc, "KT-02-13");
            if (lt != null) pl.LineType = lt;
            foreach (var v in new[] { new XY(box.X0, box.Y0), new XY(box.X1, box.Y0), new XY(box.X1, box.Y1), new XY(box.X0, box.Y1) })
                pl.Vertices.Add(new LwPolyline.Vertex(v));
            box.Ents.Add(pl);
        }
        // Every entity in the note gets the same 12-character tag under NoteApp so they can be
        // found as one group.
        var guid = Guid.NewGuid().ToString("N")[..12];     // cùng một mã cho cả nhóm
        foreach (var e in box.Ents) Kx.Set(e, NoteApp, guid);
        return box;
    }

    /// <summary>Lớp theo tên (tạo nếu chưa có).</summary>
    static ACadSharp.Tables.Layer Lay(CadDocument doc, string n) => KtWalls.EnsureLayer(doc, n);

    /// <summary>Chú giải đường tròn bán kính r (giới hạn theo chiều cao ô).</summary>
    public static Legend Drain(CadDocument doc, double r, string text) => new(text, (x0, y0, x1, y1) =>
    {
        var c = new XYZ((x0 + x1) / 2, (y0 + y1) / 2, 0);
        // The radius is capped at 0.45 of the cell height so the circle never leaves its cell.
        return new List<Entity> { new Circle { Center = c, Radius = Math.Min(r, 0.45 * (y1 - y0)), Layer = Lay(doc, "KT-CHITIET") } };
    });
    public static Legend Arrow(CadDocument doc, string lay, string text) => new(text, (x0, y0, x1, y1) =>
    {
        double y = (y0 + y1) / 2, hw = 0.30 * (x1 - x0), hl = 0.18 * (y1 - y0);
        var sh = new Line { StartPoint = new XYZ(x0, y, 0), EndPoint = new XYZ(x1 - hw, y, 0), Layer = Lay(doc, lay) };
        var ah = new LwPolyline { Layer = Lay(doc, lay) };
        // A width-tapering polyline segment draws a solid arrow head of height 2 × hl and length
        // hw.
        ah.Vertices.Add(new LwPolyline.Vertex(new XY(x1 - hw, y)) { StartWidth = 2 * hl, EndWidth = 0 });
        ah.Vertices.Add(new LwPolyline.Vertex(new XY(x1, y)));
        return new List<Entity> { sh, ah };
    });
    public static Legend Cross(CadDocument doc, string text) => new(text, (x0, y0, x1, y1) =>
    {
        double c = (x0 + x1) / 2, m = (y0 + y1) / 2, r = 0.45 * (y1 - y0);
        return new List<Entity>
        {
            new Line { StartPoint = new XYZ(c - r, m, 0), EndPoint = new XYZ(c + r, m, 0), Layer = Lay(doc, "KT-CHITIET") },
            new Line { StartPoint = new XYZ(c, m - r, 0), EndPoint = new XYZ(c, m + r, 0), Layer = Lay(doc, "KT-CHITIET") },
        };
    });
    public static Legend Dashed(CadDocument doc, double lts, string text) => new(text, (x0, y0, x1, y1) =>
        new List<Entity> { new Line { StartPoint = new XYZ(x0, (y0 + y1) / 2, 0), EndPoint = new XYZ(x1, (y0 + y1) / 2, 0),
            Layer = Lay(doc, "KT-KHUAT"), LineTypeScale = lts } });

    /// <summary>x0,y0,x1,y1 = ô chữ nhật của ký hiệu chú giải; trả các nét, chữ tự đặt sau.</summary>
    public sealed class Legend { public string Text; public Func<double, double, double, double, List<Entity>> Draw;
        public Legend(string text, Func<double, double, double, double, List<Entity>> draw) { Text = text; Draw = draw; } }
    public sealed class Box { public double X0, Y0, X1, Y1; public double W => X1 - X0; public double H => Y1 - Y0;
        public List<Entity> Ents = new(); }
    sealed class Row { public double Dx; public string T; }
}
