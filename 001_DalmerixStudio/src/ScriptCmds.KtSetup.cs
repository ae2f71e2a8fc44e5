/*
 * Runs the drawing-standardisation command and provides its helpers. KtSetup asks for every
 * setting in one form, pre-filled from the drawing's stored standard. It may also ask for a frame
 * corner. It then applies the dimension standard, layer tables, header variables and an optional
 * sheet frame inside one edit transaction. KtTick keeps the tick block's polyline in step with the
 * chosen tick thickness. The snapshot, restore and copy helpers move dimension-style values by
 * reflection. KtFrame only builds the frame entities; the caller adds them to the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ACadSharp.Tables;
using ACadSharp.Types.Units;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Khối gạch chéo theo CỠ và DÀY nét (cỡ/dày theo mm giấy · tỉ lệ khi in), đúng theo chuẩn hiện hành.</summary>
    static BlockRecord KtTick(CadEditor ed, Dictionary<string, double> s)
    {
        var doc = ed.Doc;
        // Width is taken relative to the tick size because the block's segment spans one unit on
        // each axis (−0.5 to 0.5). For example, tw 0.5 and asz 2.5 give 0.2. The 0.1 floor keeps a
        // zero size from dividing by zero.
        double wf = Math.Max(0, s["tw"]) / Math.Max(0.1, s["asz"]);
        // A missing block is created through RunFn with an empty undo action, so the creation
        // itself has nothing to reverse here.
        if (!doc.BlockRecords.TryGetValue("_ArchTick", out var br)) { BlockRecord? nb = null; ed.RunFn("Khối gạch DIM", () => nb = KtDims.Tick(doc, s), () => { }, null); return nb!; }
        var tp = br.Entities.Count == 1 ? br.Entities.First() as ACadSharp.Entities.LwPolyline : null;
        // Any block that is not exactly one two-vertex polyline is returned untouched, so
        // hand-edited tick blocks are never rewritten.
        if (tp == null || tp.Vertices.Count != 2) return br;
        bool same(ACadSharp.Entities.LwPolyline.Vertex v, double x, double y) => Math.Abs(v.Location.X - x) < 1e-9 && Math.Abs(v.Location.Y - y) < 1e-9
            && Math.Abs(v.StartWidth - wf) < 1e-6 && Math.Abs(v.EndWidth - wf) < 1e-6;
        // Nothing is changed, and no undo step is recorded, when the geometry and widths already
        // match.
        if (same(tp.Vertices[0], -.5, -.5) && same(tp.Vertices[1], .5, .5)) return br;
        // The old coordinates and widths are captured before editing so the undo action can write
        // them back through the same put routine.
        var old = tp.Vertices.Select(v => new[] { v.Location.X, v.Location.Y, v.StartWidth, v.EndWidth }).ToList();
        void put(List<double[]> vs) { for (int j = 0; j < 2; j++) { var v = tp.Vertices[j]; v.Location = new CSMath.XY(vs[j][0], vs[j][1]); v.StartWidth = vs[j][2]; v.EndWidth = vs[j][3]; } }
        var nw = new List<double[]> { new double[] { -.5, -.5, wf, wf }, new double[] { .5, .5, wf, wf } };
        ed.RunFn("Khối gạch DIM", () => put(nw), () => put(old), null);
        return br;
    }

    /// <summary>
    /// Values are read in KtStyleProps order. The array only makes sense when passed back to
    /// KtStyleRestore with the same property list.
    /// </summary>
    static object[] KtStyleSnap(DimensionStyle ds) =>
        KtStyleProps.Select(p => typeof(DimensionStyle).GetProperty(p)!.GetValue(ds)).ToArray()!;

    static void KtStyleRestore(DimensionStyle ds, object[] v)
    {
        for (int i = 0; i < KtStyleProps.Length; i++)
        {
            // Each failing property is skipped on its own, so one rejected value does not stop the
            // rest from being restored.
            try { typeof(DimensionStyle).GetProperty(KtStyleProps[i])!.SetValue(ds, v[i]); } catch { }
        }
    }

    static DimensionStyle? KtHeaderOverrides(ACadSharp.CadDocument doc)
    {
        // Reads a non-public header field by name. Any failure, including a missing field, yields
        // null rather than an exception.
        try { return typeof(ACadSharp.Header.CadHeader).GetField("_dimensionStyleOverrides", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(doc.Header) as DimensionStyle; }
        catch { return null; }
    }

    static void KtCopyDimVars(DimensionStyle src, DimensionStyle dst)
    {
        foreach (PropertyInfo p in typeof(DimensionStyle).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Only writable, non-indexed properties declared directly on DimensionStyle qualify;
            // inherited ones are excluded.
            if (p.DeclaringType != typeof(DimensionStyle) || !p.CanRead || !p.CanWrite || p.GetIndexParameters().Length != 0) continue;
            if (p.Name == "Name" || p.Name == "Flags") continue;
            var t = p.PropertyType;
            // Reference-typed properties such as styles or blocks are not copied. Only value types
            // and strings move across.
            if (t.IsValueType || t == typeof(string))
            {
                try { p.SetValue(dst, p.GetValue(src)); } catch { }
            }
        }
    }

    // ───────────────────────── Chuẩn hóa bản vẽ theo TCVN 8-20 / 8-23:2002 ─────────────────────────
    // Cũng là thiết lập thuật toán vẽ chuẩn: kiểu DIM, tỉ lệ, layer theo tim / theo tên vật.
    static IEnumerable<Ask> KtSetup(ScriptCtx c)
    {
        var doc = c.Doc;
        var d = KtDims.Std(doc); // chuẩn hiện hành (giá trị theo mm giấy)
        string N(double x) => x.ToString("0.###", SCI);
        // With a UI present, the form memory is overwritten with the drawing's current standard,
        // so the form opens with this drawing's values rather than the last session's.
        if (Dlg.HasUi)
        {
            TorvoLia.UiMem.Set("kt_setup_scale", N(KtDims.Scale(doc)));
            TorvoLia.UiMem.Set("kt_setup_netgroup", KtGroupOf(doc, 3).ToString(SCI)); // mặc định: chuẩn HSKT 5 bậc
            foreach (var k in new[] { "txt", "asz", "tw", "exo", "exe", "gap", "dle", "fxl" }) TorvoLia.UiMem.Set("kt_setup_dim" + k, N(d[k]));
            TorvoLia.UiMem.Set("kt_setup_dimmark", ((int)d["mark"]).ToString(SCI));
            TorvoLia.UiMem.Set("kt_setup_dimdec", ((int)d["dec"]).ToString(SCI));
            TorvoLia.UiMem.Set("kt_setup_dimfont", ((int)d["font"]).ToString(SCI));
            TorvoLia.UiMem.Set("kt_setup_frame", "1"); TorvoLia.UiMem.Set("kt_setup_dimupdate", "1");
        }
        var v = SimpleForm.Ask("Chuẩn hóa bản vẽ (CHUAN)", "kt_setup", new[]
        {
            // Tỉ lệ
            SimpleForm.Field.Num("scale", "Tỉ lệ bản vẽ 1:N", KtDims.Scale(doc)),
            // ─── Nét vẽ / Layer ───
            SimpleForm.Field.Pick("netgroup", "Nhóm nét (mảnh / đậm / rất đậm)", 3, new[] { "0.13 / 0.25 / 0.50 mm", "0.18 / 0.35 / 0.70 mm", "0.25 / 0.50 / 1.00 mm", "Chuẩn HSKT 5 bậc: 0.40 / 0.20 / 0.13 / 0.09 / 0.05 mm" }),
            SimpleForm.Field.Pick("layerset", "Tạo bảng layer", 0, new[] { "Kiến trúc (KT-*)", "Kết cấu (KC-*)", "Full: Kiến trúc + Kết cấu" }),
            SimpleForm.Field.Pick("sync", "Màu, kiểu nét, độ dày các layer đã có", 0, new[] { "Cập nhật theo bảng chọn", "Giữ nguyên (chỉ tạo layer còn thiếu)" }),
            SimpleForm.Field.Pick("objects", "Đối tượng Model trên các layer đã chọn", 0, new[] { "Đưa về ByLayer", "Giữ nguyên" }),
            SimpleForm.Field.Pick("display", "Hiện độ dày nét (LWDISPLAY)", 0, new[] { "Bật", "Giữ nguyên" }),
            SimpleForm.Field.Pick("netscale", "Tỉ lệ nét theo đối tượng (LTSCALE = 1, PSLTSCALE = 0)", 0, new[] { "Đặt", "Giữ nguyên" }),
            SimpleForm.Field.Pick("auto", "Tự hatch cột / tường mới", 0, new[] { "Có", "Không" }),
            // ─── Dimension (kích thước) & chữ — mm giấy ───
            SimpleForm.Field.Num("dimtxt", "Cao chữ DIM (mm giấy)", d["txt"]),
            SimpleForm.Field.Pick("dimmark", "Dấu DIM", (int)d["mark"], new[] { "Gạch chéo kiến trúc", "Mũi tên kín" }),
            SimpleForm.Field.Num("dimasz", "Cỡ gạch chéo / mũi tên (mm giấy)", d["asz"]),
            SimpleForm.Field.Num("dimtw", "Dày nét gạch chéo (mm giấy)", d["tw"]),
            SimpleForm.Field.Num("dimexo", "Gióng cách vật (mm giấy)", d["exo"]),
            SimpleForm.Field.Num("dimexe", "Gióng vượt đường DIM (mm giấy)", d["exe"]),
            SimpleForm.Field.Num("dimgap", "Khe chữ – đường DIM (mm giấy)", d["gap"]),
            SimpleForm.Field.Num("dimdle", "Đường DIM vượt gióng (mm giấy)", d["dle"]),
            SimpleForm.Field.Num("dimfxl", "Gióng cố định dài (mm giấy, 0 = theo vật)", d["fxl"]),
            SimpleForm.Field.Pick("dimdec", "Số lẻ", (int)d["dec"], new[] { "0", "1", "2" }),
            SimpleForm.Field.Pick("dimfont", "Font chữ DIM", (int)d["font"], new[] { "Arial (KT-TEXT)", "romans.shx (KT-DIM-SHX)" }),
            SimpleForm.Field.Pick("dimupdate", "DIM đã có trong Model", 1, new[] { "Áp dụng chuẩn", "Giữ nguyên" }),
            // ─── Khung bản vẽ ───
            SimpleForm.Field.Pick("frame", "Khung bản vẽ sau khi áp dụng", 1, new[] { "Tạo khung (bấm góc dưới trái)", "Không" }),
            SimpleForm.Field.Pick("framesize", "Khổ giấy", 1, KtFrameSizes.Select(t => t.Item1).ToArray()),
            SimpleForm.Field.Pick("frametitle", "Khung tên 180 x 65 (TCVN 5571)", 0, new[] { "Kèm", "Không" }),
        }.Concat(KtPaperRows.Select(t => SimpleForm.Field.Num(t.Item1, t.Item2, t.Item3))).ToArray(),
          "Layer và nét vẽ theo TCVN 8-20 / 8-23:2002 (chung Kiến trúc + Kết cấu); chuẩn kích thước lưu trong bản vẽ, mọi DIM của Dalmerix theo chuẩn này.", "Áp dụng");
        // A cancelled form returns null and ends the command with no changes.
        if (v == null) yield break;
        // The negated test also rejects NaN as well as zero and negative scales.
        double s = v.N("scale", KtDims.Scale(doc)); if (!(s > 0)) { c.Note("Tỉ lệ không hợp lệ."); yield break; }
        int g = Math.Max(0, Math.Min(3, v.I("netgroup")));
        // Layer-set choices map as follows: 0 is architectural only, 1 is structural only, and 2
        // gives both flags true.
        int ls = Math.Max(0, Math.Min(2, v.I("layerset"))); bool kt = ls != 1, kc = ls != 0;
        bool sync = v.I("sync") == 0, obj = v.I("objects") == 0, at = v.I("frame") == 0;
        CSMath.XY? fp = null;
        if (at)
        {
            var fq = c.Point("góc dưới trái của khung bản vẽ");
            int si = Math.Max(0, Math.Min(KtFrameSizes.Length - 1, v.I("framesize")));
            // The rubber-band preview is the paper size in drawing units. For example, a 420-wide
            // sheet at 1:100 previews 42000 wide.
            double fw = KtFrameSizes[si].Item2 * s, fh = KtFrameSizes[si].Item3 * s;
            fq.Rubber = (x, y) => RectSegs(new[] { new CSMath.XY(x, y), new CSMath.XY(x + fw, y), new CSMath.XY(x + fw, y + fh), new CSMath.XY(x, y + fh) });
            yield return fq;
            // Cancelling the point leaves fp null, so setup continues without drawing a frame.
            if (!c.R.None) fp = c.R.P;
        }
        var msg = new List<string>();
        // All changes below share one transaction; finally guarantees End runs even if a step
        // throws.
        c.Ed.Begin("Chuẩn hóa bản vẽ"); try
        {
            KtPutRootRecord(c.Ed, "VNM_NHOMNET", 90, g, "Nhóm nét");
            // Chuẩn kích thước (giá trị theo mm giấy) + áp cho DIM sẵn có (nếu chọn)
            var vals = new Dictionary<string, double> { { "txt", v.N("dimtxt", 2) }, { "mark", v.I("dimmark") }, { "asz", v.N("dimasz", 1) }, { "tw", v.N("dimtw", .5) }, { "exo", v.N("dimexo", 0) }, { "exe", v.N("dimexe", 1) }, { "gap", v.N("dimgap", .5) }, { "dle", v.N("dimdle", 1) }, { "fxl", v.N("dimfxl", 8) }, { "dec", v.I("dimdec") }, { "font", v.I("dimfont") } };
            // Serialised as key=value pairs, each ending in a semicolon, for example
            // "txt=2;mark=0;asz=1;…".
            KtPutRootRecord(c.Ed, "VNM_DIMCHUAN", 1, string.Concat(vals.Select(kv => kv.Key + "=" + kv.Value.ToString("0.###", SCI) + ";")), "Chuẩn kích thước");
            // Returns the active style name and the number of existing dimensions updated.
            // Existing dimensions are touched only when the first dimupdate option is picked.
            var sd = KtDimStd(c, s, v.I("dimupdate") == 0);
            msg.Add("Kích thước: kiểu " + sd.Item1 + " (1:" + s.ToString("0", SCI) + ") hiện hành" + (sd.Item2 > 0 ? ", đã cập nhật " + sd.Item2 + " DIM" : "") + ".");
            if (kc)
            {
                // The returned counts are layers written, objects reset to ByLayer and objects
                // skipped on locked layers. Objects are only reset when sync is on.
                int[] kc2 = KcLayerSync(c, g, sync, sync && obj);
                msg.Add("Layer kết cấu: " + kc2[0] + (sync ? " layer đã ghi theo TCVN" : " layer mới tạo") + (sync && obj ? ", " + kc2[1] + " đối tượng về ByLayer" : "") + (kc2[2] > 0 ? ", bỏ qua " + kc2[2] + " đối tượng trên layer khóa" : "") + ".");
            }
        if (kt)
            {
                int[] kt2 = KtNetSync(c, g, sync, sync && obj);
                var ni = KtNets(g);
                // KtNets returns weights in hundredths of a millimetre, so 25 is printed as 0.25
                // mm.
                msg.Add(sync ? "Đã ghi " + kt2[0] + " layer KT (KT-TRUC KT-04-" + ni[0] + " / " + (ni[0] / 100.0).ToString("0.00", SCI) + " mm, KT-TUONG " + (ni[1] / 100.0).ToString("0.00", SCI) + " mm); đối tượng đổi ByLayer: " + kt2[1] + "; bỏ qua: " + kt2[2] + "." : "Layer KT: tạo " + kt2[0] + " layer còn thiếu.");
            }
            else if (kc) msg.Add("Bảng layer KẾT CẤU theo TCVN 8-20 / 8-23:2002 — nhóm nét " + new[] { "0.13 / 0.25 / 0.50", "0.18 / 0.35 / 0.70", "0.25 / 0.50 / 1.00", "0.13 / 0.30 / 0.40 (chuẩn HSKT)" }[g] + " mm (cốt thép, vết cắt: rất đậm; cột, cọc, ký hiệu móng: đậm; bê tông, trục, DIM, chữ, hatch: mảnh).");
            var hd = doc.Header;
            // Current header values are captured before the change so the undo action can restore
            // them exactly.
            bool oldLwd = hd.DisplayLineWeight; UnitsType oldUnits = hd.InsUnits; double oldCel = hd.CurrentEntityLinetypeScale; var oldPs = hd.PaperSpaceLineTypeScaling;
            bool lwd = v.I("display") == 0, nets = v.I("netscale") == 0;
            c.Ed.RunFn("Biến bản vẽ", () =>
            {
                if (lwd) hd.DisplayLineWeight = true;
                if (nets) { hd.CurrentEntityLinetypeScale = 1; hd.PaperSpaceLineTypeScaling = KtPsLtScaleOff(); }
                // Insertion units are set to millimetres whatever the other options are.
                hd.InsUnits = UnitsType.Millimeters;
            }, () => { hd.DisplayLineWeight = oldLwd; hd.InsUnits = oldUnits; hd.CurrentEntityLinetypeScale = oldCel; hd.PaperSpaceLineTypeScaling = oldPs; }, null);
            // LTSCALE is set outside the undoable block and only when it differs from 1.
            if (nets && Math.Abs(hd.LineTypeScale - 1) > 1e-12) c.C.SetLtScale(1);
            if (fp != null)
            {
                int si = Math.Max(0, Math.Min(KtFrameSizes.Length - 1, v.I("framesize")));
                bool title = v.I("frametitle") == 0;
                // Passing ls == 1 selects the structural layer names only for a structural-only
                // setup. The full set uses the architectural names.
                c.Ed.AddEntities(KtFrame(doc, fp.Value.X, fp.Value.Y, si, title, ls == 1, s, g), "Khung bản vẽ");
                msg.Add("Đã vẽ khung " + KtFrameSizes[si].Item1 + " mm, tỉ lệ 1:" + s.ToString("0", SCI) + (title ? " + khung tên 180 x 65." : "."));
            }
        }
        finally { c.Ed.End(); }
        // This line is added on every successful run, even when no other message was produced.
        msg.Add("Đã cài đặt layer / chữ, mm và tỉ lệ.");
        c.Note(string.Join(" ", msg));
    }

    /// <summary>Tắt tỉ lệ nét theo đối tượng trong giấy (PSLTSCALE = 0).</summary>
    static ACadSharp.Header.SpaceLineTypeScaling KtPsLtScaleOff()
    {
        foreach (ACadSharp.Header.SpaceLineTypeScaling v in Enum.GetValues(typeof(ACadSharp.Header.SpaceLineTypeScaling)))
            if (Convert.ToInt32(v) == 0) return v; return default;
    }

    static List<ACadSharp.Entities.Entity> KtFrame(ACadSharp.CadDocument doc, double x, double y, int idx, bool title, bool kc, double s, int g)
    {
        var fs = KtFrameSizes[Math.Max(0, Math.Min(KtFrameSizes.Length - 1, idx))];
        double W = fs.Item2, H = fs.Item3; var n = KtNets(g);
        string kcls = kc ? "KC-KHUNG" : "KT-KHUNG"; string mep = kcls + "-MEP"; string bang = kc ? "KC-BANG" : "KT-KYHIEU"; string nt = kc ? "KC-TEXT" : "KT-GHICHU";
        Func<string, short, int, Layer> Lyr = (name, aci, lw) =>
        {
            // An existing layer is returned unchanged, so its colour and lineweight are not
            // brought into line with the chosen group.
            if (doc.Layers.TryGetValue(name, out var ex)) return ex; var L = new Layer(name) { Color = new ACadSharp.Color(aci), LineWeight = (ACadSharp.LineWeightType)lw };
            if (doc.LineTypes.TryGetValue("Continuous", out var con)) L.LineType = con; doc.Layers.Add(L); return L;
        };
        // The border layer uses the heaviest weight n[2]; the sheet edge, grid and text use the
        // thinnest weight n[0].
        var ls = Lyr(kcls, 7, n[2]); var lp = Lyr(mep, 8, n[0]); var lt = Lyr(bang, 7, n[0]); var lx = Lyr(nt, 2, n[0]);
        if (!doc.TextStyles.TryGetValue("KT-TEXT", out var ts)) { ts = new ACadSharp.Tables.TextStyle("KT-TEXT") { Filename = "arial.ttf", Width = 1 }; doc.TextStyles.Add(ts); }
        var outp = new List<ACadSharp.Entities.Entity>();
        Action<double, double, double, double, Layer> R = (x0, y0, x1, y1, l) => { var pl = new ACadSharp.Entities.LwPolyline { IsClosed = true, Layer = l }; foreach (var v in new[] { new CSMath.XY(x0, y0), new CSMath.XY(x1, y0), new CSMath.XY(x1, y1), new CSMath.XY(x0, y1) }) pl.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(v)); outp.Add(pl); };
        // The outer rectangle is the paper edge. The inner border keeps a 20 mm left margin and 10
        // mm on the other sides, all scaled by s. For example, with W 420 and s 100, the inner
        // right edge sits at x + 41000.
        R(x, y, x + W * s, y + H * s, lp); R(x + 20 * s, y + 10 * s, x + (W - 10) * s, y + (H - 10) * s, ls);
        if (title)
        {
            // The 180-wide block is placed 190 from the right edge so its right side meets the
            // inner border at W − 10. Its bottom sits on the inner border at 10.
            double bx = x + (W - 190) * s, by = y + 10 * s;
            // Coordinates are given in paper millimetres inside the title block and scaled by s.
            Action<double, double, double, double> L = (x1, y1, x2, y2) => outp.Add(new ACadSharp.Entities.Line { StartPoint = new CSMath.XYZ(bx + x1 * s, by + y1 * s, 0), EndPoint = new CSMath.XYZ(bx + x2 * s, by + y2 * s, 0), Layer = lt });
            Action<double, double, string, double> T = (tx0, ty0, v, hh) => { var p = new CSMath.XYZ(bx + tx0 * s, by + ty0 * s, 0); outp.Add(new ACadSharp.Entities.TextEntity { Value = v, Height = hh * s, InsertPoint = p, AlignmentPoint = p, Layer = lx, Style = ts }); };
            R(bx, by, bx + 180 * s, by + 65 * s, ls); L(30, 0, 30, 49); L(60, 0, 60, 49); L(90, 0, 90, 65); L(0, 49, 180, 49);
            // Six rows, 7 mm apart, divide the left half below the 49 line for the signature rows.
            foreach (double yy in new double[] { 7, 14, 21, 28, 35, 42 }) L(0, yy, 90, yy);
            L(90, 21, 180, 21); L(90, 7, 155, 7); L(115, 0, 115, 21); L(155, 0, 155, 21);
            T(1.5, 61, "ĐƠN VỊ THIẾT KẾ", 2); T(91.5, 61, "CHỦ ĐẦU TƯ / CÔNG TRÌNH", 2); T(91.5, 45, "TÊN BẢN VẼ", 2); T(91.5, 17, "TỶ LỆ", 2);
            T(91.5, 10, "1:" + s.ToString("0", SCI), 2.5); T(91.5, 2, "PB 00", 2); T(116.5, 17, "LOẠI HỒ SƠ", 2); T(116.5, 2, "NGÀY", 2);
            T(156.5, 17, kc ? "KC" : "KT", 2.5); T(156.5, 10, "SỐ BV", 2);
            // Role labels sit 2.3 mm above each row line, stepping down 7 mm each. The first label
            // is at 37.3 in the 35–42 row, and the fifth is at 9.3 in the 7–14 row.
            int i = 0; foreach (var r in new[] { "CHỦ NHIỆM", "CHỦ TRÌ", "THIẾT KẾ", "VẼ", "KIỂM TRA" }) { double yy = 35 - i * 7; T(1.5, yy + 2.3, r, 2); i++; }
            T(1.5, 44.3, "CHỨC DANH", 2); T(31.5, 44.3, "CHỮ KÝ", 2); T(61.5, 44.3, "HỌ TÊN", 2);
        }
        return outp;
    }
}
