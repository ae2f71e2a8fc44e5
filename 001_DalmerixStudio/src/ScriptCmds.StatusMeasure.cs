/*
 * Implements a group of script commands as iterators that yield Ask prompts and read the answer
 * from the context after each yield. STATUS and TIME only read the header and tables, then report
 * without prompting. MEASUREGEOM branches on a keyword into distance, area, radius or angle picks.
 * DIMOVERRIDE collects variable/value pairs in a loop, then edits the selected dimensions in one
 * batch edit and rebuilds their geometry, and DIMREGEN rebuilds every rebuildable dimension in
 * model space and layouts. ATTEXT writes block attributes to a CSV file, and FLATTEN sets Z
 * coordinates of selected entities to zero.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// Nhóm lệnh: báo cáo STATUS/TIME, đo khoảng cách/bán kính/góc chủ động,
/// sửa biến DIM hàng loạt (DIMOVERRIDE / DIMREGEN), xuất thuộc tính block (ATTEXT), phẳng hóa
/// FLATTEN (chỉ đưa toạ độ Z về 0).
/// </summary>
public static partial class ScriptCmds
{
    // ---------- STATUS ----------
    static IEnumerable<Ask> StatusCmd(ScriptCtx c)
    {
        var doc = c.Doc; var h = doc.Header;
        var sb = new StringBuilder();
        // The entity list is built once so the total and the per-type grouping count the same
        // snapshot.
        var ents = doc.Entities.ToList();
        sb.AppendLine("Đối tượng trong Model: " + ents.Count);
        // Groups by type name, sorts by count descending and keeps at most 15 rows; for example,
        // 40 lines and 12 circles list lines first, and equal counts keep first-seen order because
        // the sort is stable.
        foreach (var g in ents.GroupBy(PropModel.TypeName).OrderByDescending(g => g.Count()).Take(15))
            sb.AppendLine("   " + g.Key.PadRight(18) + g.Count());
        sb.AppendLine("Giới hạn Model:        X " + F(h.ModelSpaceLimitsMin.X) + " … " + F(h.ModelSpaceLimitsMax.X)
            + "   Y " + F(h.ModelSpaceLimitsMin.Y) + " … " + F(h.ModelSpaceLimitsMax.Y) + (h.LimitCheckingOn ? " (kiểm)" : ""));
        var ext = c.C.ScriptExtents();
        // The extents array is read as [minX, minY, maxX, maxY]; when it is null the line is left
        // out.
        if (ext != null) sb.AppendLine("Phạm vi đang dùng:     X " + F(ext[0]) + " … " + F(ext[2]) + "   Y " + F(ext[1]) + " … " + F(ext[3]));
        if (c.View != null) sb.AppendLine("Khung nhìn:            tâm " + F(c.View.Cx) + "," + F(c.View.Cy) + "   cao " + F(c.View.H / c.View.K));
        // Falls back to layer "0" when no current layer is set.
        sb.AppendLine("Lớp hiện hành:         " + (c.Ed.CurrentLayer?.Name ?? "0"));
        // Block records whose name begins with "*" are excluded, which drops the model/paper space
        // records and anonymous blocks.
        sb.AppendLine("Lớp / block / kiểu chữ / kiểu DIM / kiểu đường: " + doc.Layers.Count() + " / "
            + doc.BlockRecords.Count(b => !b.Name.StartsWith("*")) + " / " + doc.TextStyles.Count() + " / "
            + doc.DimensionStyles.Count() + " / " + doc.LineTypes.Count());
        sb.AppendLine("Đơn vị (INSUNITS):     " + h.InsUnits + "   LTSCALE " + F(h.LineTypeScale)
            + "   DIMSCALE " + F(h.DimensionScaleFactor));
        // The layout whose name is exactly "Model" is not counted.
        sb.AppendLine("Layout:                " + doc.Layouts.Count(l => l.Name != "Model"));
        sb.AppendLine("Phiên bản DWG:         " + h.Version);
        c.Report("STATUS", sb.ToString());
        c.Note("STATUS: " + ents.Count + " đối tượng");
        // Ends without yielding a prompt, so the command finishes on its first step.
        yield break;
    }

    // ---------- TIME ----------
    static IEnumerable<Ask> TimeCmd(ScriptCtx c)
    {
        var h = c.Doc.Header;
        var sb = new StringBuilder();
        sb.AppendLine("Giờ hiện tại:        " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", U7));
        sb.AppendLine("Tạo lúc:             " + VarText(h.CreateDateTime));
        sb.AppendLine("Cập nhật lần cuối:   " + VarText(h.UpdateDateTime));
        sb.AppendLine("Tổng thời gian sửa:  " + VarText(h.TotalEditingTime));
        // Session length is measured from the process start time; the "hh" format shows only the
        // hours part, so 26 hours prints as "02:…".
        sb.AppendLine("Thời gian phiên Lorlefen: " + (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).ToString(@"hh\:mm\:ss"));
        c.Report("TIME", sb.ToString());
        yield break;
    }

    // ---------- MEASUREGEOM (khoảng cách / bán kính / góc) ----------
    static IEnumerable<Ask> MeasureGeomCmd(ScriptCtx c)
    {
        // The default keyword is D; D and AR hand over to Dist and Area, forwarding each of their
        // prompts through this iterator.
        yield return c.Key("đo [D khoảng cách / R bán kính / A góc / AR diện tích]", "D R A AR", "D");
        if (c.R.None) yield break;
        if (c.R.Is("D")) { foreach (var a in Dist(c)) yield return a; yield break; }
        if (c.R.Is("AR")) { foreach (var a in Area(c)) yield return a; yield break; }
        if (c.R.Is("R"))
        {
            // The filter returns null to accept a pick and a message to reject it.
            yield return c.Pick("chọn cung / tròn", e => e is Circle || e is LwPolyline ? null : "không phải cung / tròn");
            if (c.R.None) yield break;
            if (c.R.Ent == null) yield break;
            double r = 0;
            if (c.R.Ent is Circle ci) r = ci.Radius;
            else
            {
                // For a polyline, the integer part of the nearest parameter indexes the picked
                // segment; Math.Min clamps a pick at the very end, e.g. 3 segments and t = 3.0
                // gives index 2.
                var segs = Curves.Of(c.R.Ent, out _);
                double d;
                double t = Curves.NearestParam(segs, c.R.X, c.R.Y, out d);
                Seg s = segs[Math.Min(segs.Count - 1, (int)Math.Floor(t))];
                // A straight segment has no radius, so the command stops with a note.
                if (!s.IsArc) { c.Note("Đoạn bấm là đoạn thẳng"); yield break; }
                r = s.R;
            }
            c.Note("Bán kính = " + F(r) + "   Đường kính = " + F(2 * r));
            yield break;
        }
        // Any keyword other than D, AR or R (that is, A) measures an angle.
        yield return c.Pick("chọn cung / đường thẳng thứ nhất", e => e is Line || e is Arc ? null : "chọn LINE hoặc ARC");
        if (c.R.None) yield break;
        if (c.R.Ent == null) yield break;
        if (c.R.Ent is Arc ac)
        {
            // The sweep is normalised into (0, 2π]; an arc from 350° to 10° gives −340°, then
            // +360° = 20°, and equal angles give a full 360°.
            double sweep = ac.EndAngle - ac.StartAngle;
            while (sweep <= 0) sweep += Math.PI * 2;
            c.Note("Góc cung = " + (sweep * 180 / Math.PI).ToString("0.####", U7) + "°");
            yield break;
        }
        var l1 = (Line)c.R.Ent;
        // The second pick must be a different Line object than the first.
        yield return c.Pick("chọn đường thẳng thứ hai", e => e is Line && !ReferenceEquals(e, l1) ? null : "chọn LINE khác");
        if (c.R.None) yield break;
        if (c.R.Ent == null) yield break;
        var l2 = (Line)c.R.Ent;
        // Direction angles from Atan2 lie in (−π, π]; taking the difference modulo π ignores which
        // way each line runs, and folding above π/2 keeps the acute angle.
        double a1 = Math.Atan2(l1.EndPoint.Y - l1.StartPoint.Y, l1.EndPoint.X - l1.StartPoint.X);
        double a2 = Math.Atan2(l2.EndPoint.Y - l2.StartPoint.Y, l2.EndPoint.X - l2.StartPoint.X);
        // Example: 10° and 200° give 190 % 180 = 10°, supplement 170°; 0° and 120° give 120°,
        // folded to 60°, supplement 120°.
        double d2 = Math.Abs(a2 - a1) % Math.PI; if (d2 > Math.PI / 2) d2 = Math.PI - d2;
        c.Note("Góc = " + (d2 * 180 / Math.PI).ToString("0.####", U7) + "° (bù " + (180 - d2 * 180 / Math.PI).ToString("0.####", U7) + "°)");
    }

    // ---------- DIMOVERRIDE (ghi đè biến DIM cục bộ) ----------
    static IEnumerable<Ask> DimOverrideCmd(ScriptCtx c)
    {
        // Overrides are keyed by DXF group code, so entering the same variable twice keeps the
        // last value.
        var set = new Dictionary<int, object>();
        bool clear = false;
        while (true)
        {
            yield return c.Text("tên biến DIM cần ghi đè hoặc C = xóa ghi đè (Enter = chọn DIM)", "",
                false);
            // An empty answer or a cancel ends input and moves on to selection.
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) break;
            string nm = c.R.Text.Trim().ToUpperInvariant();
            // Choosing C discards any values already entered in this run and clears overrides
            // instead.
            if (nm == "C" || nm == "CLEAR") { clear = true; break; }
            // Names are upper-cased before lookup; an unknown name only gives a note and the loop
            // asks again.
            if (!DimCodes.TryGetValue(nm, out int code)) { c.Note("Không có / chưa hỗ trợ biến " + nm); continue; }
            yield return c.Text("giá trị mới cho " + nm, null,
                code == 3 || code == 4);
            // Cancelling the value prompt returns to the name prompt without storing anything.
            if (c.R.None) continue;
            string v = c.R.Text.Trim();
            // Codes 3 and 4 keep the raw text, 40–49 and 140–149 parse as double with a comma
            // accepted as decimal point ("2,5" → 2.5), and every other code parses as short.
            if (code == 3 || code == 4) set[code] = v;
            else if ((code >= 40 && code <= 49) || (code >= 140 && code <= 149))
            {
                if (!double.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Float, U7, out var dv)) c.Note("Cần số");
                else set[code] = dv;
            }
            else
            {
                if (!short.TryParse(v, System.Globalization.NumberStyles.Integer, U7, out var sv)) c.Note("Cần số nguyên");
                else set[code] = sv;
            }
        }
        // Nothing to set or clear, so no selection is asked for.
        if (!clear && set.Count == 0) yield break;
        yield return c.Select("chọn DIM");
        // A null selection becomes empty, and non-dimension entities are dropped.
        var dims = (c.R.Sel ?? new List<Entity>()).OfType<Dimension>().ToList();
        if (dims.Count == 0) { c.Note("Không có DIM trong tập chọn"); yield break; }
        int bad = 0;
        // The edit still applies overrides to dimensions that cannot be rebuilt; those are only
        // counted in bad, and n is the count returned by EditProps.
        int n = c.Ed.EditProps(dims, e =>
        {
            var d = (Dimension)e;
            if (clear) DimClearOverrides(d); else DimSetOverrides(d, set);
            if (DimGen.CanRebuild(d)) DimGen.Rebuild(d); else bad++;
        }, "DIMOVERRIDE");
        c.Note((clear ? "Đã xóa ghi đè " : "Đã ghi đè " + set.Count + " biến cho ") + n + " DIM"
            + (bad > 0 ? " (" + bad + " DIM loại chưa dựng lại hình)" : ""));
    }

    /// <summary>
    /// Removes the DSTYLE section from a dimension's ACAD extended data: records before the
    /// "DSTYLE" string are kept, the string and its following brace group are dropped, and the rest
    /// is kept; e.g. [A, "DSTYLE", "{", 40, 1.5, "}", B] becomes [A, B].
    /// </summary>
    static void DimClearOverrides(Dimension d)
    {
        if (!d.ExtendedData.TryGet("ACAD", out var xd)) return;
        var list = xd.Records;
        var kept = new List<ExtendedDataRecord>();
        int i = 0;
        while (i < list.Count && !(list[i] is ExtendedDataString s && s.Value == "DSTYLE"))
            kept.Add(list[i++]);
        // Without a DSTYLE marker every record was already copied, so the data is rewritten
        // unchanged.
        if (i < list.Count)
        {
            // Opening control strings raise the depth and closing ones lower it; the closing brace
            // that brings depth to zero is stepped over so it is not copied, and if none is found
            // nothing after the marker is kept.
            i++; int depth = 0;
            for (; i < list.Count; i++)
            {
                if (list[i] is ExtendedDataControlString cs)
                {
                    if (!cs.IsClosing) depth++;
                    else if (--depth <= 0) { i++; break; }
                }
            }
            for (; i < list.Count; i++) kept.Add(list[i]);
        }
        // The whole ACAD entry is removed and re-added only when records remain, so a dimension
        // carrying only override data ends with no ACAD entry.
        Kx.Remove(d, "ACAD");
        if (kept.Count > 0) d.ExtendedData.Add("ACAD", new ExtendedData(kept));
    }

    // ---------- DIMREGEN ----------
    static IEnumerable<Ask> DimRegenCmd(ScriptCtx c)
    {
        // Model-space dimensions are joined with those from every layout block except model space,
        // so no dimension is counted twice; only rebuildable ones are kept.
        var all = c.Doc.Entities.OfType<Dimension>()
            .Concat(c.Doc.Layouts.Where(l => l.AssociatedBlock != null && l.AssociatedBlock != c.Doc.ModelSpace)
                .SelectMany(l => l.AssociatedBlock.Entities.OfType<Dimension>()))
            .Where(d => DimGen.CanRebuild(d)).Cast<Entity>().ToList();
        if (all.Count == 0) { c.Note("Không có DIM dựng lại được"); yield break; }
        int n = c.Ed.EditProps(all, e => DimGen.Rebuild((Dimension)e), "DIMREGEN");
        c.Note("DIMREGEN: dựng lại " + n + " DIM");
        yield break;
    }

    // ---------- ATTEXT (thẻ block ra CSV) ----------
    static string Csv(string s)
    {
        s = s ?? "";
        // Values containing a comma, quote, newline or semicolon are quoted with inner quotes
        // doubled, e.g. a"b,c becomes "a""b,c"; null becomes an empty cell.
        return s.IndexOfAny(new[] { ',', '"', '\n', ';' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    static IEnumerable<Ask> AttExtCmd(ScriptCtx c)
    {
        // The default A takes every Insert from the document's Entities collection.
        yield return c.Key("xuất thuộc tính block [S chọn / A tất cả block có thuộc tính]", "S A", "A");
        if (c.R.None) yield break;
        List<Insert> src;
        if (c.R.Is("S"))
        {
            yield return c.Select("chọn block");
            if (c.R.None || c.R.Sel == null) yield break;
            src = c.R.Sel.OfType<Insert>().ToList();
        }
        else src = c.Doc.Entities.OfType<Insert>().ToList();
        var blocks = src.Where(i => i.Attributes.Any()).ToList();
        if (blocks.Count == 0) { c.Note("Không có block có thuộc tính"); yield break; }
        // Tag columns are the case-insensitive union of all tags in first-seen spelling, with null
        // tags treated as "".
        var tags = blocks.SelectMany(i => i.Attributes.Select(a => a.Tag ?? "")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", new[] { "HANDLE", "BLOCK", "LỚP", "X", "Y", "GÓC" }.Concat(tags.Select(Csv))));
        // Rows are sorted by block name (the dynamic definition's name when there is one), then Y
        // descending and X ascending, giving top-to-bottom, left-to-right order within each block.
        foreach (var ins in blocks.OrderBy(i => DynBlock.Definition(i)?.Name ?? i.Block?.Name).ThenByDescending(i => i.InsertPoint.Y).ThenBy(i => i.InsertPoint.X))
        {
            // The handle is written in hex and the rotation is converted from radians to degrees.
            var row = new List<string>
            {
                ins.Handle.ToString("X"), Csv(DynBlock.Definition(ins)?.Name ?? ins.Block?.Name), Csv(ins.Layer?.Name),
                ins.InsertPoint.X.ToString("0.###", U7), ins.InsertPoint.Y.ToString("0.###", U7),
                (ins.Rotation * 180 / Math.PI).ToString("0.###", U7),
            };
            foreach (var t in tags)
            {
                // The first attribute with a matching tag fills the cell; a missing tag gives an
                // empty cell.
                var a = ins.Attributes.FirstOrDefault(x => string.Equals(x.Tag, t, StringComparison.OrdinalIgnoreCase));
                row.Add(Csv(a != null ? a.Value : ""));
            }
            sb.AppendLine(string.Join(",", row));
        }
        string path = null;
        // With a UI a save dialog is shown and cancelling ends the command without writing;
        // otherwise a unique file name is made in the default output folder.
        if (Dlg.HasUi)
        {
            var p = new FilePick { Filter = "CSV (*.csv)|*.csv", FileName = "ThuocTinhBlock.csv" };
            if (!Dlg.PickSave(p, null)) yield break;
            path = p.FileName;
        }
        else path = UniqueFile(DefaultOutDir(), "ATTEXT", ".csv");
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        c.Note("ATTEXT: " + blocks.Count + " block, " + tags.Count + " thẻ → " + path);
    }

    // ---------- FLATTEN ----------
    static XYZ Z0(XYZ p) => new XYZ(p.X, p.Y, 0);

    static IEnumerable<Ask> FlattenCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng đưa về Z = 0");
        if (c.R.None || c.R.Sel == null) yield break;
        int skipped = 0;
        // Each entity goes through the switch inside one batch edit; skipped counts those left
        // unchanged, and the report subtracts them from n.
        int n = c.Ed.EditProps(c.R.Sel, e =>
        {
            switch (e)
            {
                case Line l: l.StartPoint = Z0(l.StartPoint); l.EndPoint = Z0(l.EndPoint); l.Thickness = 0; break;
                case Circle ci:
                    // A circle whose normal is not along ±Z is left unchanged and counted as
                    // skipped.
                    if (Math.Abs(ci.Normal.Z) < 1 - 1e-9) { skipped++; break; }
                    ci.Center = Z0(ci.Center); ci.Thickness = 0; break;
                // Lightweight polyline vertices have no Z, so only elevation and thickness are
                // reset.
                case LwPolyline lw: lw.Elevation = 0; lw.Thickness = 0; break;
                case Polyline2D pl:
                    pl.Elevation = 0;
                    // Both the elevation and each vertex's Z are zeroed.
                    foreach (var v in pl.Vertices) v.Location = Z0(v.Location);
                    break;
                case TextEntity tx: tx.InsertPoint = Z0(tx.InsertPoint); tx.AlignmentPoint = Z0(tx.AlignmentPoint); break;
                case MText mt: mt.InsertPoint = Z0(mt.InsertPoint); break;
                case Insert ins:
                    ins.InsertPoint = Z0(ins.InsertPoint);
                    // Attributes are moved with their insert so they stay in the same plane.
                    foreach (AttributeEntity a in ins.Attributes) { a.InsertPoint = Z0(a.InsertPoint); a.AlignmentPoint = Z0(a.AlignmentPoint); }
                    break;
                case ACadSharp.Entities.Point pt: pt.Location = Z0(pt.Location); break;
                // Only the centre moves; the ellipse's axis and normal are unchanged.
                case Ellipse el: el.Center = Z0(el.Center); break;
                case Spline sp:
                    for (int j = 0; j < sp.ControlPoints.Count; j++) sp.ControlPoints[j] = Z0(sp.ControlPoints[j]);
                    for (int j = 0; j < sp.FitPoints.Count; j++) sp.FitPoints[j] = Z0(sp.FitPoints[j]);
                    break;
                // Only the hatch elevation is reset.
                case Hatch h: h.Elevation = 0; break;
                case Solid so:
                    so.FirstCorner = Z0(so.FirstCorner); so.SecondCorner = Z0(so.SecondCorner);
                    so.ThirdCorner = Z0(so.ThirdCorner); so.FourthCorner = Z0(so.FourthCorner);
                    so.Thickness = 0; break;
                // Any type not listed is left unchanged and counted as skipped.
                default: skipped++; break;
            }
        }, "FLATTEN");
        c.Note("FLATTEN: " + (n - skipped) + " đối tượng về Z = 0" + (skipped > 0 ? ", " + skipped + " bỏ qua (loại khác / không nằm trên mặt XY)" : ""));
    }

}
