/*
 * Implements three groups of sequential script commands: removing alignment locks, placing
 * architectural symbols, and quick-editing dimensions. Each command is an iterator that yields Ask
 * prompts, and the code after each yield reads the reply from c.R. KtSymbol collects one form and
 * then loops over picked points, building entities with SymbolAt and adding each batch through
 * c.Ed.AddEntities. KtDimEdit turns its form into a map from group code to value and applies it to
 * every selected dimension inside one EditProps call, where DimSetOverrides rewrites the DSTYLE
 * block in the dimension's ACAD XData.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Nhóm lệnh kịch bản nối tiếp: bỏ khóa căn, ký hiệu kiến trúc, sửa nhanh DIM.
/// Hội thoại là các bước nối tiếp (<c>yield return</c> các <see cref="Ask"/>).
/// </summary>
public static partial class ScriptCmds
{
    #region Plan 25a — MỞ khóa căn (ALOFF/KTUNLOCK)

    /// <summary>
    /// Bỏ liên kết kích thước ↔ cấu kiện (khóa căn) để chỉnh cấu kiện tự do.
    /// C: bỏ khóa của các đối tượng đã chọn. T: bỏ tất cả. ?: liệt kê.
    /// </summary>
    private static IEnumerable<Ask> KtUnlockCmd(ScriptCtx c)
    {
        // Locks and equal-spacing chains are loaded only for the prompt counts and the "?"
        // listing; the unlock calls below work through the editor instead.
        var all = KtAlign.Load(c.Doc);
        var eqs = KtAlign.LoadEq(c.Doc);
        yield return c.Key("BỎ KHÓA CĂN (" + all.Count + " khóa" + (eqs.Count > 0 ? ", " + eqs.Count + " chuỗi cách đều" : "") + ") [C chọn cấu kiện / T bỏ hết / ? liệt kê]", "C T ?", "C");
        // The command stops only when the reply is empty and carries no key; any other reply
        // without a key is treated as the default C.
        if (c.R.None && c.R.Key == null) yield break;
        var m = (c.R.Key ?? "C").ToUpperInvariant();
        // The listing shows all locks first, then all chains; an empty list shows a hint naming
        // the commands that create locks.
        if (m == "?") { var lines = all.Select(q => KtAlign.Describe(c.Doc, q)).Concat(eqs.Select(q => KtAlign.DescribeEq(c.Doc, q))).ToList(); c.Report("Khóa căn", lines.Count == 0 ? "(chưa có khóa căn — CANKHOA / CANCAO rồi K, CACHDEU)" : string.Join("\n", lines)); yield break; }
        if (m == "T")
        {
            // Passing null instead of a selection removes every lock and chain; the chain count is
            // mentioned only when it is nonzero.
            int nAll = KtAlign.Unlock(c.Ed, null), nEqAll = KtAlign.UnlockEq(c.Ed, null);
            c.Note("Đã bỏ " + nAll + " khóa căn" + (nEqAll > 0 ? ", " + nEqAll + " chuỗi cách đều" : "") + ".");
            yield break;
        }
        yield return c.Select("chọn cấu kiện / trục / kích thước bỏ khóa rồi Enter");
        // A null selection is treated as empty, and the command ends without a note.
        var sel = c.R.Sel ?? new List<Entity>();
        if (sel.Count == 0) yield break;
        // Both unlock calls receive the same selection; the "no lock" note appears only when both
        // return zero.
        int n = KtAlign.Unlock(c.Ed, sel), nEq = KtAlign.UnlockEq(c.Ed, sel);
        c.Note(n + nEq > 0 ? "Đã bỏ " + n + " khóa căn" + (nEq > 0 ? ", " + nEq + " chuỗi cách đều" : "") + "." : "Các đối tượng chọn không có khóa căn.");
    }

    #endregion

    #region Plan 25 — ghi chú (KH ký hiệu, SDIM/STXT/CCDIM)

    /// <summary>Đăng ký 4 lệnh Ghi chú.</summary>
    private static void RegKtAnno()
    {
        Reg("KH", "KÝ HIỆU KIẾN TRÚC", "KH KYHIEU", KtSymbol);
        Reg("SDIM", "SỬA NHANH DIM", "SDIM", KtDimEdit);
        Reg("STXT", "SỬA NHANH CHỮ", "STXT", KtTextEdit);
        Reg("CCDIM", "CỠ CHỮ DIM", "CCDIM CCD", DimTextSize);
    }

    /// <summary>Số nhập từ hội thoại; rỗng / không hợp lệ → null (= giữ nguyên thuộc tính đó).</summary>
    private static double? OptNum(string s)
    {
        // Null becomes empty, and a comma is replaced by a dot so "2,5" parses as 2.5; empty or
        // unparsable text gives null, which callers read as leaving the value unchanged.
        s = (s ?? "").Trim();
        return s != "" && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, KCI, out var v) ? v : null;
    }

    /// <summary>Mũi tên: đoạn thẳng + đầu mũi tên tam giác khép kín tại điểm cuối.</summary>
    private static void KtArrow(List<Entity> o, Layer lay, double px, double py, double qx, double qy, double size)
    {
        // ang points from the tip q back toward p, so head corners at ±0.35 rad spread behind the
        // tip; with p=(0,0), q=(10,0), ang=π and the corners sit near (10−0.94·size, ±0.34·size).
        double ang = Math.Atan2(py - qy, px - qx);
        o.Add(new Line { StartPoint = new XYZ(px, py, 0), EndPoint = new XYZ(qx, qy, 0), Layer = lay });
        // The closed three-vertex polyline is the filled head; its length equals size.
        var arr = new LwPolyline { IsClosed = true, Layer = lay };
        arr.Vertices.Add(new LwPolyline.Vertex(new XY(qx, qy)));
        arr.Vertices.Add(new LwPolyline.Vertex(new XY(qx + size * Math.Cos(ang + 0.35), qy + size * Math.Sin(ang + 0.35))));
        arr.Vertices.Add(new LwPolyline.Vertex(new XY(qx + size * Math.Cos(ang - 0.35), qy + size * Math.Sin(ang - 0.35))));
        o.Add(arr);
    }

    /// <summary>
    /// Dựng MỘT ký hiệu tại điểm <paramref name="px"/>,<paramref name="py"/> (đơn vị bản vẽ — cỡ đã quy đổi).
    /// Trả null + <paramref name="err"/> nếu không dựng được.
    /// </summary>
    internal static List<Entity> SymbolAt(CadDocument doc, int k, double px, double py, double a, double h, double r,
                                          string label, string sheet, double cut, double S, out string err)
    {
        // The layer starts as KT-KYHIEU; the level symbol switches to LevelLayer, and some parts
        // pick their own layers.
        err = null;
        var lay = KtWalls.EnsureLayer(doc, "KT-KYHIEU");
        var ol = new List<Entity>();
        // w turns a point given relative to the insertion point and angle a into world coordinates
        // through KtWorld; the level symbol and the default arrow place their parts through it.
        Func<double, double, double[]> w = (lx, ly) => KtWorld(px, py, lx, ly, a);
        switch (k)
        {
            case 0: // ký hiệu cốt cao độ (tam giác + khung ghi chú)
                lay = KtWalls.EnsureLayer(doc, LevelLayer);
                var tri = new LwPolyline { IsClosed = true, Layer = lay };
                // The triangle's apex is the insertion point, and its base lies at local y = r
                // with half-width 0.6·r.
                foreach (var p in new[] { new[] { px, py }, w(-0.6 * r, r), w(0.6 * r, r) })
                    tri.Vertices.Add(new LwPolyline.Vertex(new XY(p[0], p[1])));
                ol.Add(tri);
                // The box is 1.2 × text width + 0.8·h wide and starts at local x = 0.9·r; it spans
                // y from 0.25·r to 0.25·r + 1.7·h, so with r=600 and h=350 that is 150 to 745.
                double tw = 1.2 * KtPlanDim.TextW(label ?? "", h, false) + 0.8 * h, y0 = 0.9 * r, y1 = 0.25 * r, y2 = y1 + 1.7 * h;
                var box = new LwPolyline { IsClosed = true, Layer = lay };
                foreach (var p in new[] { w(y0, y1), w(y0 + tw, y1), w(y0 + tw, y2), w(y0, y2) })
                    box.Vertices.Add(new LwPolyline.Vertex(new XY(p[0], p[1])));
                ol.Add(box);
                // The label sits 0.4·h in from the box's left edge and 0.35·h above its bottom
                // edge.
                var tp = w(y0 + 0.4 * h, y1 + 0.35 * h);
                ol.Add(KtText(doc, tp[0], tp[1], label, h, false, LevelLayer));
                break;
            case 1: // ký hiệu mặt cắt (đường cắt + 2 vòng tròn + chữ + đầu tam giác)
                // The cut must be at least 8·r: with a 12 mm symbol and S=100, r=600 and the
                // minimum is 4800, so the default 6000 passes. cut is used as given and is not
                // multiplied by S.
                if (cut < r * 8) { err = "Tuyến mặt cắt quá ngắn so với cỡ ký hiệu."; return null; }
                // The far end of the cut line lies cut units along angle a from the picked point.
                double px1 = px + cut * Math.Cos(a), py1 = py + cut * Math.Sin(a);
                // The full line goes on KT-TRUC with its line-type scale set to S; the two 2·r
                // segments on KT-MATCAT run inward from each end.
                ol.Add(new Line { StartPoint = new XYZ(px, py, 0), EndPoint = new XYZ(px1, py1, 0), Layer = KtWalls.EnsureLayer(doc, "KT-TRUC"), LineTypeScale = S });
                var matLay = KtWalls.EnsureLayer(doc, "KT-MATCAT");
                ol.Add(new Line { StartPoint = new XYZ(px, py, 0), EndPoint = new XYZ(px + 2 * r * Math.Cos(a), py + 2 * r * Math.Sin(a), 0), Layer = matLay });
                ol.Add(new Line { StartPoint = new XYZ(px1, py1, 0), EndPoint = new XYZ(px1 - 2 * r * Math.Cos(a), py1 - 2 * r * Math.Sin(a), 0), Layer = matLay });
                // i=0 handles the start and i=1 the end; sign flips the offset so each bubble's
                // centre moves 0.4·rr outward, beyond its end of the line.
                for (int i = 0; i < 2; i++)
                {
                    var et = i == 0 ? new[] { px, py } : new[] { px1, py1 };
                    double sign = i == 0 ? 1 : -1;
                    // ang is a − 90°, so each pointer triangle aims to the same side of the cut;
                    // its base corners lie on the circle at ang ± 1 rad and its tip is 1.9·rr from
                    // the centre.
                    double ang = a - Math.PI / 2;
                    double rr = 0.9 * r;
                    double aCos = Math.Cos(ang), aSin = Math.Sin(ang);
                    double cx = et[0] - 0.4 * rr * Math.Cos(a) * sign, cy = et[1] - 0.4 * rr * Math.Sin(a) * sign;
                    ol.Add(new Circle { Center = new XYZ(cx, cy, 0), Radius = rr, Layer = lay });
                    ol.Add(new Line { StartPoint = new XYZ(cx - rr, cy, 0), EndPoint = new XYZ(cx + rr, cy, 0), Layer = lay });
                    var s1 = new Solid
                    {
                        FirstCorner = new XYZ(cx + rr * Math.Cos(ang + 1), cy + rr * Math.Sin(ang + 1), 0),
                        SecondCorner = new XYZ(cx + rr * Math.Cos(ang - 1), cy + rr * Math.Sin(ang - 1), 0),
                        ThirdCorner = new XYZ(cx + 1.9 * rr * aCos, cy + 1.9 * rr * aSin, 0), Layer = lay
                    };
                    // A Solid whose fourth corner repeats the third is drawn as a triangle.
                    s1.FourthCorner = s1.ThirdCorner;
                    ol.Add(s1);
                    // The label goes above the divider and the sheet number below it; the heights
                    // are capped at 0.75·rr and 0.5·rr so small bubbles still hold the text.
                    ol.Add(KtText(doc, cx, cy + 0.45 * rr, label, Math.Min(h, 0.75 * rr), true, "KT-KYHIEU"));
                    ol.Add(KtText(doc, cx, cy - 0.45 * rr, sheet, Math.Min(0.7 * h, 0.5 * rr), true, "KT-KYHIEU"));
                }
                break;
            case 2: // ký hiệu chi tiết (vòng tròn + gạch ngang + 2 chữ)
                // The detail bubble ignores angle a, and its divider is always horizontal.
                ol.Add(new Circle { Center = new XYZ(px, py, 0), Radius = r, Layer = lay });
                ol.Add(new Line { StartPoint = new XYZ(px - r, py, 0), EndPoint = new XYZ(px + r, py, 0), Layer = lay });
                ol.Add(KtText(doc, px, py + 0.45 * r, label, h, true, "KT-KYHIEU"));
                ol.Add(KtText(doc, px, py - 0.45 * r, sheet, h, true, "KT-KYHIEU"));
                break;
            case 3: // mũi tên Bắc (mũi tên + N)
                // The north arrow points 90° from a; it is 3·r long with a head of size r, and "N"
                // sits h beyond the tip.
                double an = a + Math.PI / 2;
                double bx = px + 3 * r * Math.Cos(an), by = py + 3 * r * Math.Sin(an);
                KtArrow(ol, lay, px, py, bx, by, r);
                ol.Add(KtText(doc, bx + h * Math.Cos(an), by + h * Math.Sin(an), "N", h, true, "KT-KYHIEU"));
                break;
            default: // mũi tên kèm chữ
                // The default arrow runs 4·r along a with a 0.6·r head, and the label sits at
                // local (2·r, h).
                double ax = px + 4 * r * Math.Cos(a), ay = py + 4 * r * Math.Sin(a);
                KtArrow(ol, lay, px, py, ax, ay, 0.6 * r);
                var tp2 = w(2 * r, h);
                ol.Add(KtText(doc, tp2[0], tp2[1], label, h, true, "KT-KYHIEU"));
                break;
        }
        // The entities are only returned, not added to the document; KtSymbol adds them.
        return ol;
    }

    /// <summary>
    /// KTSYMBOL / KH: ký hiệu kiến trúc. Một form (loại + nhãn + cỡ + góc + chiều dài mặt cắt) rồi đặt lặp
    /// tại các điểm chọn đến khi Enter. Cỡ tính theo mm giấy, quy đổi theo tỉ lệ bản vẽ.
    /// </summary>
    private static IEnumerable<Ask> KtSymbol(ScriptCtx c)
    {
        var v = SimpleForm.Ask("Ký hiệu kiến trúc (KH)", "kh", new[]
            {
                SimpleForm.Field.Pick("kind", "Loại ký hiệu", 0, SymbolKinds),
                SimpleForm.Field.Text("label", "Nội dung (cao độ / tên mặt cắt / tên chi tiết / độ dốc)", "+0.000"),
                SimpleForm.Field.Text("sheet", "Số hiệu tờ (mặt cắt, chi tiết)", "KT-01"),
                SimpleForm.Field.Num("height", "Cao chữ (mm giấy)", 3.5),
                SimpleForm.Field.Num("size", "Cỡ ký hiệu (mm giấy)", 12),
                SimpleForm.Field.Num("angle", "Góc (độ)", 0),
                SimpleForm.Field.Num("cutlength", "Chiều dài tuyến mặt cắt (mm)", 6000)
            }, null, "Đặt ký hiệu");
        // The form returns null when cancelled, which ends the command with nothing placed.
        if (v == null) yield break;
        // Paper millimetres are multiplied by the drawing scale: with S=100, a height of 3.5 gives
        // h=350 and a size of 12 gives r=600, because r is half the size.
        double S = KtDims.Scale(c.Doc);
        // The kind is clamped to 0–4; kind 4 falls to the default arrow-with-text case in
        // SymbolAt.
        int k = Math.Max(0, Math.Min(4, v.I("kind"))), n = 0;
        double h = S * v.N("height", 3.5), r = 0.5 * S * v.N("size", 12), a = v.N("angle", 0) * Math.PI / 180;
        while (true)
        {
            var pt = c.Point($"điểm đặt ký hiệu {SymbolKinds[k].ToLower()} (Enter = kết thúc)");
            string lbl = v.S("label"), sh = v.S("sheet");
            double cut = v.N("cutlength", 6000);
            // While the point is being picked, the cursor tip shows the label text.
            pt.Tip = (_, _) => lbl;
            yield return pt;
            // An empty reply such as Enter ends the placement loop.
            if (c.R.None) break;
            var ol = SymbolAt(c.Doc, k, c.R.X, c.R.Y, a, h, r, lbl, sh, cut, S, out var err);
            // A failed symbol, such as a cut that is too short, only gives a note and the loop
            // asks for the next point.
            if (ol == null) { c.Note("KH: " + err); continue; }
            // Each symbol is added as its own edit; n counts only successful placements.
            c.Ed.AddEntities(ol, "Ký hiệu " + SymbolKinds[k].ToLower()); n++;
        }
        // The total is reported only when more than one symbol was placed.
        if (n > 1) c.Note($"Đã đặt {n} ký hiệu.");
    }

    #region Plan 25 — SDIM / STXT (sửa nhanh DIM)

    /// <summary>
    /// SDIM: sửa nhanh các DIM đã chọn (kiểu DIM, kiểu chữ, ghi đè cỡ/tỉ lệ/số lẻ, góc chữ, xóa TextOverride,
    /// về ByLayer). Mọi thay đổi đi qua <c>EditProps</c> — hoàn tác một lượt cả lô.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtDimEdit(ScriptCtx c)
    {
        yield return c.Select("chọn DIM cần sửa nhanh rồi Enter");
        // Non-dimension entities in the selection are silently dropped.
        var dims = (c.R.Sel ?? new List<Entity>()).OfType<Dimension>().ToList();
        if (dims.Count == 0) { c.Note("Không có DIM nào trong các đối tượng chọn."); yield break; }
        // Pick index 0 means "keep as is", so index i maps to stNames[i − 1]; the same scheme
        // applies to text styles, where empty names are excluded.
        var stNames = c.Doc.DimensionStyles.Select(s => s.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var txtNames = c.Doc.TextStyles.Select(s => s.Name).Where(x => x != "").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        double S = KtDims.Scale(c.Doc);
        var v = SimpleForm.Ask("Sửa nhanh DIM (SDIM)", "sdim", new[]
            {
                SimpleForm.Field.Pick("dimstyle", "Kiểu DIM", 0, new[] { "(giữ nguyên)" }.Concat(stNames).ToArray()),
                SimpleForm.Field.Pick("textstyle", "Kiểu chữ", 0, new[] { "(giữ nguyên)" }.Concat(txtNames).ToArray()),
                SimpleForm.Field.Pick("setabove", "Chữ nằm trên đường DIM, giữa", 0, "Đặt", "Không đổi"),
                SimpleForm.Field.Text("height", "Cao chữ (mm giấy; trống = không đổi)", "2.5"),
                SimpleForm.Field.Text("arrow", "Cỡ đầu DIM (mm giấy; trống = không đổi)", "1.5"),
                SimpleForm.Field.Text("dimextend", "Đường DIM vượt gióng (mm giấy; trống = không đổi)", "2"),
                SimpleForm.Field.Text("scale", "Tỉ lệ DIMSCALE (trống = không đổi; bản vẽ 1:" + S.ToString("0.##", KCI) + ")", ""),
                SimpleForm.Field.Text("precision", "Số chữ số lẻ (trống = không đổi)", ""),
                SimpleForm.Field.Text("angle", "Góc chữ (độ; trống = không đổi)", ""),
                SimpleForm.Field.Pick("clearoverride", "Chữ ghi đè (TextOverride)", 1, "Xóa — hiện số đo", "Giữ"),
                SimpleForm.Field.Pick("bylayer", "Màu / kiểu đường / nét", 1, "Về ByLayer", "Giữ")
            }, dims.Count + " DIM đã chọn.", "Sửa");
        if (v == null) yield break;
        // The whole batch is refused before any change if even one dimension is on a locked layer.
        if (dims.Any(KtLocked)) { c.Note("Có đối tượng trên lớp khóa. Chưa sửa đối tượng nào."); yield break; }
        DimensionStyle ds = null;
        int iSt = v.I("dimstyle");
        // An out-of-range index or a failed lookup leaves ds null, and the style stays unchanged.
        if (iSt > 0 && iSt <= stNames.Count) c.Doc.DimensionStyles.TryGetValue(stNames[iSt - 1], out ds);
        TextStyle ts = null;
        int iTs = v.I("textstyle");
        if (iTs > 0 && iTs <= txtNames.Count) c.Doc.TextStyles.TryGetValue(txtNames[iTs - 1], out ts);
        // set maps dimension-override group codes to values, which DimSetOverrides writes.
        var set = new Dictionary<int, object>();
        // Choice 0 ("Đặt") writes three codes at once; the other choice writes none.
        if (v.I("setabove") == 0) { set[77] = (short)1; set[280] = (short)0; set[279] = (short)0; }
        // The text style is stored as an object; because 340 is a handle code, DimSetOverrides
        // writes its handle.
        if (ts != null) set[340] = ts;
        double? height = OptNum(v.S("height")), arrow = OptNum(v.S("arrow")), extend = OptNum(v.S("dimextend")),
            scale = OptNum(v.S("scale")), prec = OptNum(v.S("precision")), ang = OptNum(v.S("angle"));
        // Height and scale must be positive, while arrow and extension also accept 0; negative
        // values are ignored without a note. Values are stored as entered, in paper mm, and are
        // not multiplied by S.
        if (height is > 0) set[140] = height.Value;
        if (arrow is >= 0) set[41] = arrow.Value;
        if (extend is >= 0) set[46] = extend.Value;
        if (scale is > 0) set[40] = scale.Value;
        // Precision must be 0–8 and is rounded, so "2.6" becomes 3; values such as 9 or −1 are
        // ignored.
        if (prec is >= 0 and <= 8) set[271] = (short)Math.Round(prec.Value);
        bool clear = v.I("clearoverride") == 0, byl = v.I("bylayer") == 0;
        // Choosing ByLayer also adds color and lineweight override codes, separate from the entity
        // properties set inside the edit.
        if (byl) { set[176] = (short)256; set[177] = (short)256; set[178] = (short)256; set[371] = (short)-1; set[372] = (short)-1; }
        // If nothing was chosen, the command notes this and ends without opening an edit.
        if (ds == null && set.Count == 0 && ang == null && !clear && !byl) { c.Note("Không chọn thuộc tính cần sửa."); yield break; }
        // The ByLayer line type is looked up once; if it is missing, each dimension keeps its line
        // type.
        c.Doc.LineTypes.TryGetValue("ByLayer", out var bylt);
        // EditProps applies the lambda to every dimension as one undoable step, and n is its
        // returned count.
        int bad = 0, n = c.Ed.EditProps(dims, e =>
        {
            var dm = (Dimension)e;
            if (ds != null) dm.Style = ds;
            if (set.Count > 0) DimSetOverrides(dm, set);
            // An entered 0 still rotates the text to 0 radians; only an empty or invalid field
            // leaves the rotation alone.
            if (ang != null) dm.TextRotation = ang.Value * Math.PI / 180.0;
            // An empty Text override makes the dimension show its measured value.
            if (clear) dm.Text = "";
            if (byl) { dm.Color = ACadSharp.Color.ByLayer; if (bylt != null) dm.LineType = bylt; dm.LineWeight = LineWeightType.ByLayer; }
            // Geometry is rebuilt only for types DimGen can handle; the others are counted in bad
            // and their edited properties are kept.
            if (DimGen.CanRebuild(dm)) DimGen.Rebuild(dm);
            else bad++;                                         // loại chưa dựng lại hình
        }, "Sửa nhanh DIM");
        c.Note("Đã sửa " + n + " DIM" + (bad > 0 ? " (" + bad + " DIM loại chưa dựng lại hình — AutoCAD tự dựng khi mở)" : "") + ". U để hoàn tác cả lượt.");
    }

    /// <summary>Mã nhóm ghi đè DIM mang số thực (ghi bằng <see cref="ExtendedDataReal"/>).</summary>
    private static bool IsRealCode(int c) => (c >= 40 && c <= 49) || (c >= 140 && c <= 149);
    /// <summary>
    /// Codes 340–347 are written as handles, not as values.
    /// </summary>
    private static bool IsHandleCode(int c) => c >= 340 && c <= 347;

    /// <summary>
    /// Ghi (hoặc thay) khối ghi đè DIM { DSTYLE … } trong nhóm XData ACAD, giữ các bản ghi trước và sau khối.
    /// </summary>
    internal static void DimSetOverrides(Entity d, IDictionary<int, object> set)
    {
        // Existing overrides are kept, and codes in set replace those with the same number.
        var ov = DimGen.Overrides(d).ToDictionary(x => x.Key, x => x.Value);
        foreach (var kv in set) ov[kv.Key] = kv.Value;
        // The new block is the "DSTYLE" string, an opening control string, then each code as a
        // 16-bit integer followed by its value in code order, then a closing control string.
        var frag = new List<ExtendedDataRecord> { new ExtendedDataString("DSTYLE"), new ExtendedDataControlString(false) };
        foreach (var kv in ov.OrderBy(x => x.Key))
        {
            int code = kv.Key;
            object val = kv.Value;
            frag.Add(new ExtendedDataInteger16((short)code));
            // Handle codes take the CadObject's handle, or 0 for anything else; strings stay
            // strings, real codes become doubles, and all other values become 16-bit integers.
            if (IsHandleCode(code)) frag.Add(new ExtendedDataHandle((ulong)(val is CadObject hco ? (long)hco.Handle : 0L)));
            else if (val is string str) frag.Add(new ExtendedDataString(str));
            else if (IsRealCode(code)) frag.Add(new ExtendedDataReal(Convert.ToDouble(val, KCI)));
            else frag.Add(new ExtendedDataInteger16(Convert.ToInt16(val, KCI)));
        }
        frag.Add(new ExtendedDataControlString(true));
        var pre = new List<ExtendedDataRecord>();
        var post = new List<ExtendedDataRecord>();
        // With no ACAD group, pre and post stay empty and the group holds only the new block.
        if (d.ExtendedData.TryGet("ACAD", out var ex))
        {
            var recs = ex.Records;
            // Records before the first "DSTYLE" string are copied unchanged into pre.
            int i = 0;
            while (i < recs.Count && !(recs[i] is ExtendedDataString s && s.Value == "DSTYLE")) pre.Add(recs[i++]);
            if (i < recs.Count)                                                  // bỏ khối cũ { DSTYLE, code…, } — giữ phần đuôi sau khối
            {
                // The DSTYLE marker is skipped, then control strings are counted; the closing one
                // that brings depth back to zero ends the old block, so nested braces are skipped
                // with it. If no closing brace is found, nothing remains for post.
                i++;
                for (int depth = 0; i < recs.Count; i++)
                    if (recs[i] is ExtendedDataControlString cs)
                        if (!cs.IsClosing) depth++;
                        else if (--depth <= 0) { i++; break; }
                for (; i < recs.Count; i++) post.Add(recs[i]);
            }
            Kx.Remove(d, "ACAD");                                                // gỡ nhóm cũ rồi ghi lại
        }
        // The group is rebuilt as pre, then the new block, then post, so the records around the
        // block keep their order.
        d.ExtendedData.Add("ACAD", new ExtendedData(pre.Concat(frag).Concat(post).ToList()));
    }

    #endregion

    /// <summary>Các DIM nằm trực tiếp trong không gian Model / Paper.</summary>
    private static List<Dimension> SpaceDims(CadDocument doc) =>
        doc.BlockRecords
            .Where(b => b.Name.StartsWith("*Model", StringComparison.OrdinalIgnoreCase) || b.Name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase))
            .SelectMany(b => b.Entities.OfType<Dimension>())
            .ToList();

    #endregion
}
