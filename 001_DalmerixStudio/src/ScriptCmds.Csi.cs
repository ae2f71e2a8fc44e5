/*
 * Exports the drawing's analytic structural model to an ETABS .e2k or SAP2000 .s2k text file, and
 * imports such files back as structural plan drawings for each level. The export command asks for
 * a path, builds the model with KcAnalytic.Build and writes it with KcCsi. It then stores a
 * frame-label table in the document through an undoable editor function and reports a summary. The
 * import command parses a file with KcCsi.Read, asks for an anchor point and passes the parsed
 * data to CsiDraw, which stacks one plan per level downward on a single layer. Both commands are
 * iterators that yield prompts and read each answer from c.R after the yield.
 */
namespace Dalmerix.Studio;

using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using CSMath;

public static partial class ScriptCmds
{
    static System.Collections.Generic.IEnumerable<Ask> CsiOutCmd(ScriptCtx c)
    {
        string nm = null;
        // Any failure to get the document path leaves nm null, so the default name is used.
        try
        {
            var pth = Dalmerix.Studio.DalmerixCad.PathOf(c.Doc);
            if (!string.IsNullOrEmpty(pth)) nm = System.IO.Path.GetFileNameWithoutExtension(pth);
        }
        catch { }
        if (string.IsNullOrWhiteSpace(nm)) nm = "BanVe";
        var def = System.IO.Path.Combine(OutDir(c), TorvoLia.Cmds.SafeFile(nm) + ".e2k");
        string path = null;
        if (FilePickHook != null)
        {
            // Hook may return null (represents a user cancel) — an early return here.
            path = AskPath(c, def, "ETABS (*.e2k)|*.e2k|SAP2000 (*.s2k)|*.s2k", true);
            if (path == null) yield break;
        }
        else
            yield return c.Text("tệp ETABS .e2k / SAP2000 .s2k <" + def + ">", "", true);
        // Only the typed-prompt branch reaches here with a null path, because the hook branch has
        // already returned on cancel.
        if (path == null)
        {
            // The synchronous fallback result is only read via c.R past the first yield.
            path = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"');
        }
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // An unrecognised extension is kept and .e2k is appended, so "model.txt" becomes
        // "model.txt.e2k"; a ".$2k" path is kept and written in the S2k format below, since it
        // does not end in .e2k.
        if (ext != ".e2k" && ext != ".s2k" && ext != ".$2k") path += ".e2k";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        KcAnalytic.Model m;
        using (Progress.Begin("Mô hình phân tích", false))
            m = KcAnalytic.Build(c.Doc, null);
        // With no frames, only the model's notes are shown; no file is written and the stored
        // label table stays unchanged.
        if (m.Frames.Count == 0) { c.Note("XUATETABS: " + string.Join(" ", m.Notes)); yield break; }
        var s2k = !path.EndsWith(".e2k", System.StringComparison.OrdinalIgnoreCase);
        try
        {
            System.IO.File.WriteAllText(path, s2k ? KcCsi.S2k(m, path) : KcCsi.E2k(m, path),
                new System.Text.UTF8Encoding(false));
        }
        catch (System.Exception ex) { c.Note("XUATETABS: không ghi được " + path + " — " + ex.Message); yield break; }
        // The label table is replaced only after the file has been written, so a failed write
        // leaves the earlier table in place.
        SaveCsiMap(c.Ed, m);
        c.Note("Đã xuất " + (s2k ? "SAP2000" : "ETABS") + " " + System.IO.Path.GetFileName(path) + " (" + sw.ElapsedMilliseconds + " ms): " + m.Notes[0] + ".");
        var o = new System.Collections.Generic.List<string> {
            (s2k ? "SAP2000 .s2k" : "ETABS .e2k") + ": " + path,
            "Đơn vị kN, m; bê tông " + m.Mat + " (E = " + m.E + " MPa, fc' ≈ " + m.Fc + " MPa), thép " + m.Rebar + " (fy = " + m.Fy + " MPa)."
        };
        o.Add("");
        o.AddRange(m.Notes);
        o.Add("");
        o.Add("Mức: " + string.Join(", ", System.Linq.Enumerable.Select(m.Levels, l => l.Ascii + " " + l.Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m")));
        o.Add("Tiết diện thanh: " + string.Join(", ", m.FSecs.Keys));
        o.Add("Tiết diện tấm: " + string.Join(", ", m.ASecs.Keys));
        // Shows the largest finishing load over non-wall areas; DefaultIfEmpty makes this 0 when
        // there are none, where Max would otherwise throw.
        o.Add("Mẫu tải: Dead (bản thân), SDL (hoàn thiện " + System.Linq.Enumerable.Max(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(m.Areas, a => !a.Wall), a => a.Sdl).DefaultIfEmpty(0d)).ToString() + " kN/m²), Wall (tường xây trên dầm), Live (theo phòng TCVN 2737).");
        o.Add("Tổ hợp: TT_HT = 1,1 Dead + 1,3 SDL + 1,1 Wall + 1,3 Live; TC = tiêu chuẩn — sửa lại theo hồ sơ.");
        // Lists at most 12 frames that carry wall loads, each with the third value of every
        // wall-load entry in kN/m.
        var wf = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(m.Frames, f => f.Wall.Count > 0), 12), f => f.Label + " " + string.Join(" ", System.Linq.Enumerable.Select(f.Wall, w => w[2].ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))) + " kN/m"));
        if (wf.Count > 0) o.Add("Tải tường (vài thanh): " + string.Join("; ", wf));
        o.Add("");
        o.Add("Nhãn trong tệp (C… cột, B… đoạn dầm, F… ô sàn, W… vách) được nhớ trong bản vẽ: KTTHEP đọc bảng thiết kế ETABS / SAP xuất ra theo nhãn này.");
        o.Add("Lưu ý: tệp chưa mở thử bằng ETABS / SAP2000 thật (máy làm Lorlefen không có) — kiểm lại mô hình sau khi nhập (Model > Check Model).");
        c.Report("Xuất ETABS / SAP2000", string.Join("\n", o));
    }

    /// <summary>
    /// Stores one pipe-separated line per frame: label, C or B, source handle in hex, span, level
    /// name, Px, Py and section. The import side reads design tables by these labels.
    /// </summary>
    static void SaveCsiMap(CadEditor ed, KcAnalytic.Model m)
    {
        var IC = System.Globalization.CultureInfo.InvariantCulture;
        var lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(m.Frames, f =>
            f.Label + "|" + (f.Col ? "C" : "B") + "|" + f.Src.ToString("X") + "|" + f.Span + "|" + m.Levels[f.Lv].Ascii + "|"
            + f.Px.ToString("0.#", IC) + "|" + f.Py.ToString("0.#", IC) + "|" + f.Sec));
        var doc = ed.Doc;
        // The previous value is captured before the change, so undo either restores it or deletes
        // the key if there was none.
        var old = KtTeam.XGet(doc, CsiMapKey);
        ed.RunFn("Bảng nhãn ETABS",
            () => KtTeam.XSet(doc, CsiMapKey, lines),
            () => { if (old != null) KtTeam.XSet(doc, CsiMapKey, old); else KtTeam.XDel(doc, CsiMapKey); }, null);
    }

    static System.Collections.Generic.IEnumerable<Ask> CsiInCmd(ScriptCtx c)
    {
        string path;
        if (FilePickHook != null)
        {
            // Real open dialog (filter ETABS first — this command is named after ETABS), the
            // typed-path prompt as fallback — same shape as the save commands above. Hook may
            // return null (represents a user cancel) — an early return here.
            path = AskPath(c, OutDir(c), "ETABS / SAP2000 (*.e2k;*.s2k;*.$2k)|*.e2k;*.s2k;*.$2k", false);
            if (path == null) yield break;
        }
        else
        {
            yield return c.Text("tệp ETABS .e2k / SAP2000 .s2k", "", true);
            // An empty or cancelled answer ends the command without reading anything.
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            path = c.R.Text.Trim().Trim('"');
        }
        KcCsi.Parsed p;
        try { p = KcCsi.Read(path); }
        catch (System.Exception ex) { c.Note("NHAPETABS: không đọc được " + path + " — " + ex.Message); yield break; }
        // A file with neither frames nor areas is rejected, and the first parse error, if any, is
        // shown.
        if (p.Frames.Count + p.Areas.Count == 0) { c.Note("NHAPETABS: tệp không có thanh / tấm nào" + (p.Errors.Count > 0 ? " — " + p.Errors[0] : "")); yield break; }
        // The default anchor is 20000 units right of the visible extents and level with their top
        // edge; if there are no extents it stays at the origin.
        double ax = 0, ay = 0;
        if (c.Ed.ModelCs.Scene.VisibleExtents(out var x0, out var y0, out var x1, out var y1))
        {
            ax = x1 + 20000;
            ay = y1;
        }
        yield return c.Point("điểm đặt mặt bằng tầng trên cùng (góc trên trái) <bên phải bản vẽ>", null, null, null);
        if (!c.R.None) { ax = c.R.X; ay = c.R.Y; }
        var ents = CsiDraw(c.Doc, p, ax, ay);
        c.Ed.AddEntities(ents, "Nhập ETABS / SAP2000");
        c.Note("Đã nhập " + p.Kind + " " + System.IO.Path.GetFileName(path) + ": " + System.Linq.Enumerable.Count(p.Frames, f => f.Col) + " cột, "
            + System.Linq.Enumerable.Count(p.Frames, f => !f.Col) + " dầm, " + System.Linq.Enumerable.Count(p.Areas, a => !a.Wall) + " sàn, "
            + System.Linq.Enumerable.Count(p.Areas, a => a.Wall) + " vách, " + p.Levels.Count + " mức → mặt bằng từng mức (lớp KC-ETABS)"
            + (p.Errors.Count > 0 ? "; " + p.Errors.Count + " dòng lỗi (" + p.Errors[0] + ")" : "") + ".");
    }

    /// <summary>
    /// Converts file coordinates by ×1000 and draws each level's plan with Z dropped. Plans are
    /// stacked downward from (x0, y0), with the model's minimum X aligned to x0. Everything goes on
    /// layer KC-ETABS and is returned for the caller to add.
    /// </summary>
    internal static System.Collections.Generic.List<ACadSharp.Entities.Entity> CsiDraw(CadDocument doc, KcCsi.Parsed p, double x0, double y0)
    {
        var layer = KtWalls.EnsureLayer(doc, "KC-ETABS");
        var ents = new System.Collections.Generic.List<Entity>();
        var sc = KtDims.Scale(doc);
        var txt = 2.5 * sc;
        var allXy = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(
            System.Linq.Enumerable.SelectMany(p.Frames, f => new[] { f.A, f.B }),
            System.Linq.Enumerable.SelectMany(p.Areas, a => a.P)));
        // The layer has already been ensured even when there is nothing to draw.
        if (allXy.Count == 0) return ents;
        double minX = allXy.Min(q => q[0]) * 1000, maxX = allXy.Max(q => q[0]) * 1000;
        double minY = allXy.Min(q => q[1]) * 1000, maxY = allXy.Max(q => q[1]) * 1000;
        // Each plan slot is the model's Y span plus 8000; for example, Y from 0 to 12 m gives
        // 12000 + 8000 = 20000.
        double pitch = (maxY - minY) + 8000;
        // Keeps only levels that have a beam starting on them, a column ending at them or a slab
        // lying wholly on them, sorted from top to bottom.
        var levs = p.Levels.Where(z => p.Frames.Any(f => !f.Col && System.Math.Abs(f.A[2] - z) < .0001)
            || p.Frames.Any(f => f.Col && System.Math.Abs(f.B[2] - z) < .0001)
            || p.Areas.Any(a => !a.Wall && a.P.All(q => System.Math.Abs(q[2] - z) < .0001))).OrderByDescending(z => z).ToList();
        int li = 0;
        foreach (var z in levs)
        {
            // For the top level (li = 0), oy = y0 − maxY − 4000, so the model's top edge lands
            // 4000 below y0; each later level moves down by one pitch.
            double ox = x0 - minX, oy = y0 - (maxY + 4000) - li * pitch;
            li++;
            XYZ W(double[] q) => new XYZ(q[0] * 1000 + ox, q[1] * 1000 + oy, 0);
            // Level names are used only when their count matches the level list; otherwise the
            // title has no name.
            var name = p.LevelNames.Count == p.Levels.Count ? p.LevelNames[p.Levels.IndexOf(z)] : "";
            // Since li was already incremented, this places the title 1500 below the top of the
            // current plan's slot.
            ents.Add(new MText { InsertPoint = new CSMath.XYZ(x0, y0 - li * pitch + pitch - 1500, 0), Height = 5 * sc,
                Value = "MẶT BẰNG KẾT CẤU " + name + " (" + p.Kind + ", +" + z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + ")", Layer = layer });
            // Slabs are closed outlines in colour 8, labelled with their section at the average of
            // their vertices.
            foreach (var a in p.Areas.Where(a => !a.Wall && a.P.All(q => System.Math.Abs(q[2] - z) < .0001)))
            {
                var pl = new LwPolyline { IsClosed = true, Layer = layer, Color = new ACadSharp.Color((short)8) };
                foreach (var q in a.P) pl.Vertices.Add(new LwPolyline.Vertex(new XY(W(q).X, W(q).Y)));
                ents.Add(pl);
                double cx = System.Linq.Enumerable.Average(a.P, q => q[0]), cy = System.Linq.Enumerable.Average(a.P, q => q[1]);
                ents.Add(new TextEntity { Value = a.Sec ?? "", InsertPoint = W(new[] { cx, cy, 0.0 }), Height = txt, Layer = layer, Color = new ACadSharp.Color((short)8) });
            }
            // Walls are areas that touch this level and have some vertex below it, meaning they
            // rise to this level. Each is drawn as a polyline segment whose width is the wall
            // thickness.
            foreach (var a in p.Areas.Where(a => a.Wall && a.P.Any(q => System.Math.Abs(q[2] - z) < .0001) && a.P.Min(q => q[2]) < z - .0001))
            {
                var col = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(a.P, q => System.Math.Abs(q[2] - z) < .0001));
                // At least two vertices must lie on the level to define the wall's plan line.
                if (col.Count < 2) continue;
                double th = 200;
                // Thickness comes from the area section in metres ×1000 when it is known and
                // positive; otherwise the default of 200 is used.
                if (a.Sec != null && p.ASec.TryGetValue(a.Sec, out var tv) && tv > 0) th = tv * 1000;
                var pl = new LwPolyline { Layer = layer, Color = new ACadSharp.Color((short)4) };
                pl.Vertices.Add(new LwPolyline.Vertex(new XY(W(col[0]).X, W(col[0]).Y)) { StartWidth = th, EndWidth = th });
                pl.Vertices.Add(new LwPolyline.Vertex(new XY(W(col[1]).X, W(col[1]).Y)));
                ents.Add(pl);
            }
            // Beams are drawn only when both ends lie on this level.
            foreach (var f in p.Frames.Where(f => !f.Col && System.Math.Abs(f.A[2] - z) < .0001 && System.Math.Abs(f.B[2] - z) < .0001))
            {
                var A = W(f.A); var B = W(f.B);
                ents.Add(new Line { StartPoint = A, EndPoint = B, Layer = layer, Color = new ACadSharp.Color((short)3) });
                double rot = System.Math.Atan2(B.Y - A.Y, B.X - A.X);
                // Keeps the label angle within (−90°, 90°] so text is never upside down; for
                // example, a beam drawn right to left gives π, which becomes 0.
                if (rot > System.Math.PI / 2 + 1e-9) rot -= System.Math.PI;
                if (rot <= -System.Math.PI / 2 + 1e-9) rot += System.Math.PI;
                ents.Add(new TextEntity { Value = f.Label + " " + f.Sec, Height = txt, Rotation = rot, Layer = layer, Color = new ACadSharp.Color((short)3),
                    InsertPoint = new CSMath.XYZ((A.X + B.X) / 2, (A.Y + B.Y) / 2 + txt * .4, 0) });
            }
            // Columns are drawn at the level of their top end B, as rectangles centred on that
            // point.
            foreach (var f in p.Frames.Where(f => f.Col && System.Math.Abs(f.B[2] - z) < .0001))
            {
                double bw = 300, bd = 300;
                // The first two section values give width and depth ×1000; otherwise the default
                // is 300 × 300.
                if (f.Sec != null && p.FSec.TryGetValue(f.Sec, out var ss)) { bw = ss[0] * 1000; bd = ss[1] * 1000; }
                var P = W(f.B);
                var sq = new LwPolyline { IsClosed = true, Layer = layer, Color = new ACadSharp.Color((short)1) };
                foreach (var cxy in new[] { new[] { -bw / 2, -bd / 2 }, new[] { bw / 2, -bd / 2 }, new[] { bw / 2, bd / 2 }, new[] { -bw / 2, bd / 2 } })
                    sq.Vertices.Add(new LwPolyline.Vertex(new XY(P.X + cxy[0], P.Y + cxy[1])));
                ents.Add(sq);
                // The label sits just beyond the rectangle's upper-right corner.
                ents.Add(new TextEntity { Value = f.Label, Height = txt, Layer = layer, Color = new ACadSharp.Color((short)1),
                    InsertPoint = new CSMath.XYZ(P.X + bw / 2 + txt * .3, P.Y + bd / 2 + txt * .3, 0) });
            }
        }
        return ents;
    }

    /// <summary>
    /// Area of a circle with diameter d: π·d²/4; for example, d = 20 gives about 314.16.
    /// </summary>
    static double Ab(double d) => System.Math.PI * d * d / 4;
}
