/*
 * Places secondary detail drawings below the plan band of a drawing: WC details at 1:25,
 * entry-step and stair details at 1:20, a symbol legend sheet, and extra closed polygons. Draw
 * runs WcDetails and then StdDetails, catching each one's exceptions and joining their status
 * messages into one report. WcDetails and StdDetails derive a common horizontal band from the
 * floors' regions through Band, which can be widened by the thread-static BandX1. Each starts 1500
 * in from the band's left edge and 8000 below KtMbtdSets.Bottom, and moves right past each drawn
 * detail. Step and stair details are drawn by StepsSelf and StairSelf first; LibDet inserts the
 * construction.dwg dynamic block only when self-drawing throws and the values fall in the library
 * range. Each drawing run is bracketed by ed.Begin and ed.End.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Chi tiết phụ cho MBTD: (1) chi tiết WC 1:25 (CTWC, liên kết mặt bằng) đặt dưới dải
/// mặt bằng; (2) tầng 1: chi tiết tam cấp và chi tiết bậc thang — tự vẽ 1:20 lên lớp KT-CHITIET
/// (lát đá granite dày 20 mặt + cổ bậc, bậc xây gạch đặc, bê tông lót / bản thang BTCT dày 120,
/// trát VXM 15); tự vẽ lỗi thì chèn block thư viện construction.dwg (1:20, trạng thái theo thông
/// số bậc); (3) đối tượng vẽ thêm.</summary>
public static class KtMbtdDetails
{
    /// <summary>
    /// Used for every number formatted or parsed here, so the decimal separator is always "."
    /// whatever the machine culture.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Per-thread optional right edge; Band uses it only when it lies beyond the right edge
    /// computed from the floor regions.
    /// </summary>
    [ThreadStatic] internal static double? BandX1;

    // số nguyên làm tròn xa 0, dấu chấm bất biến
    static string R0(double v)
        => Math.Round(v, MidpointRounding.AwayFromZero).ToString("0", IC);

    // hộp bao: hình học model → hộp chữ MText/Text
    static double[] BoxOf(CadEditor ed, Entity e)
    {
        // Model-space geometry is tried first; its exceptions are swallowed so that text entities
        // can still be measured by the fallbacks below.
        double[] b = null;
        try { b = ed.ModelCs.BoxOf(e); } catch { }
        if (b != null) return b;
        try
        {
            if (e is MText mt) return MTextBox.Box(mt);
            // Attribute entities are excluded from the text fallback and end up with a null box.
            if (e is TextEntity t && t is not AttributeBase) return MTextBox.TextBox(t);
        }
        catch { }
        return null;
    }

    // dải x chung của vùng các tầng; BandX1 nới mép phải
    static double[] Band(List<object> floors, IList<TorvoLia.Storey> storeys = null)
    {
        // Starting at the opposite extremes means no usable floor leaves x0 > x1, which makes the
        // method return null.
        double x0 = double.MaxValue, x1 = double.MinValue;
        foreach (var f0 in floors ?? new List<object>())
        {
            var f = KtMbD.L(f0);
            if (f == null) continue;
            // Element 2 of each floor entry is truncated to int and used to look up that storey's
            // region; reg[0] and reg[2] serve as its left and right x.
            var reg = KtMbtdSets.RegionOf((int)KtMbD.D(KtMbD.At(f, 2)), storeys);
            if (reg == null) continue;
            x0 = Math.Min(x0, reg[0]); x1 = Math.Max(x1, reg[2]);
        }
        // Example: regions spanning 0..30000 with BandX1 = 42000 give a band of 0..42000, while
        // BandX1 = 20000 leaves it at 0..30000.
        if (x0 <= x1 && BandX1 is double cap && cap > x1) x1 = cap;
        return x0 <= x1 ? new[] { x0, x1 } : null;
    }

    // tờ chú thích ký hiệu: cạnh phải bảng ghi chú vừa vẽ, không có thì dưới dải mặt bằng
    public static string Legend(CadEditor ed, List<object> floors, double S, out double[] box,
        IList<TorvoLia.Storey> storeys = null)
    {
        box = null;
        if (ed == null) return null;
        // The negated test also catches NaN, which a plain S <= 0 check would let through.
        if (!(S > 0)) S = KtDims.Scale(ed.Doc);
        var notes = KtMbtdSets.LastNotesBox;
        double x0, ytop;
        // With a notes box present, the legend sits 40*S to its right with its top aligned to the
        // notes box top.
        if (notes != null) { x0 = notes[2] + 40 * S; ytop = notes[3]; }
        else
        {
            var band = Band(floors, storeys); if (band == null) return null;
            var bot = KtMbtdSets.Bottom(ed, band[0], band[1]); if (bot == null) return null;
            // Without a notes box, it falls back to the same anchor the detail rows use: 1500 in
            // from the band's left edge and 8000 below its bottom.
            x0 = band[0] + 1500; ytop = bot.Value - 8000;
        }
        var sz = KtLegend.Size(ed.Doc, S);
        var ents = KtLegend.Draw(ed, x0, ytop, S);
        // Drawing nothing leaves box null and returns null, so callers cannot tell this case from
        // a missing band.
        if (ents.Count == 0) return null;
        // The box comes from KtLegend.Size scaled by S, hanging down from ytop, rather than from
        // the drawn entities.
        box = new[] { x0, ytop - sz[1] * S, x0 + sz[0] * S, ytop };
        return "Tờ chú thích ký hiệu: nét vẽ theo lớp, ký hiệu vật liệu, ký hiệu, quy cách ghi kích thước (" + ents.Count + " đối tượng).";
    }

    // chi tiết WC: từ biên phòng quanh điểm nhãn WC, dựng bằng KtSection.WcBuild, xếp theo hàng
    // dưới dải mặt bằng; vượt mép phải dải thì xuống hàng mới
    public static string WcDetails(CadEditor ed, IList<KtCallout.Wc> wcs, List<object> floors, double S, out int n,
        IList<TorvoLia.Storey> storeys = null)
    {
        // n counts details actually added; any missing input returns null with n = 0.
        n = 0; if (ed == null || wcs == null || wcs.Count == 0) return null;
        var doc = ed.Doc;
        if (!(S > 0)) S = KtDims.Scale(doc);
        var mcv = KtMbtdSets.ReadMcv();
        // k turns real millimetres into drawing units at 1:25 relative to the plan scale; for
        // example, S = 100 gives k = 4, so a 2000 wide room is drawn 8000 wide.
        double k = S / 25; // TL 1:25
        var err = new List<string>();
        var fin = KtMbtdSets.RoomFin.Read(doc);
        var band = Band(floors, storeys); if (band == null) return null;
        var bot = KtMbtdSets.Bottom(ed, band[0], band[1]); if (bot == null) return null;
        // gap separates each row from the content above it, and margin is the left inset of every
        // row.
        const double gap = 8000, margin = 1500;
        double x0 = band[0] + margin, y0 = bot.Value - gap;
        // đáy thấp nhất của hàng chi tiết đang vẽ
        double? srcTop = null;
        // The first detail never wraps, so even an oversized one stays in the first row.
        bool first = true;
        // Unions the boxes of a build's entities, preferring ScriptCmds.EntBoxOf; boxes with
        // inverted x or x beyond ±1e12 are skipped so that stray extents do not trigger a false
        // wrap.
        var boxOf = (Func<IEnumerable<Entity>, double[]>)(es =>
        {
            double[] ub = null;
            foreach (var e in es)
            {
                double[] b = null;
                try { b = ScriptCmds.EntBoxOf(e); } catch { }
                if (b == null) b = BoxOf(ed, e);
                if (b == null || b[0] > b[2] || b[2] > 1e12 || b[0] < -1e12) continue;
                ub = ub == null ? (double[])b.Clone() : new[] { Math.Min(ub[0], b[0]), Math.Min(ub[1], b[1]), Math.Max(ub[2], b[2]), Math.Max(ub[3], b[3]) };
            }
            return ub;
        });
        // The finally below guarantees End even when a WC build throws outside its own catch.
        ed.Begin("Chi tiết WC");
        // The batch scope stays open across every WcBuild call in the loop and is disposed when
        // the method returns.
        using var _bx = KtSection.BoxBatch();
        try
        {
            foreach (var wc in wcs)
            {
                // Element 4 of the room record is its label point; a WC without one is skipped
                // without an error message.
                var pt = KtMbD.P(KtMbD.At(wc.Room, 4)); if (pt == null) continue;
                Entity room = null;
                try { room = KtFloor.RoomAt(doc, pt[0], pt[1]); } catch { }
                if (room == null) { err.Add(wc.Name + ": không có biên phòng tại điểm nhãn"); continue; }
                double[] ibox = null;
                // The dedicated WC box is preferred; otherwise the bounding box of the room's
                // first loop is used.
                try { ibox = KtSection.WcRoomBox(doc, pt[0], pt[1]); } catch { }
                if (ibox == null)
                {
                    var loops0 = KtEdit.Loops(room);
                    if (loops0.Count > 0)
                        ibox = new[] { Xs(loops0[0]).Min(), Ys(loops0[0]).Min(), Xs(loops0[0]).Max(), Ys(loops0[0]).Max() };
                }
                // A room with no usable box is skipped silently and does not advance x0.
                if (ibox == null) continue;
                double w = ibox[2] - ibox[0], h = ibox[3] - ibox[1];
                // A missing ceiling height becomes 2700 when the parameter is set below.
                double? ceilH = KtMbtdSets.CeilZ(room, fin, wc.FloorH, mcv);
                var p = new KtSection.WcIn { V = KtSection.WcDefaults() };
                p.Set("name", wc.Name); p.Set("scale", "25"); p.Set("margin", "400"); p.Set("slope", "i=2%");
                p.Set("level", "-50"); p.Set("sections", "1"); p.Set("dir1", "0"); p.Set("dir2", "0");
                p.Set("storey", R0(wc.FloorH)); p.Set("slab", R0(mcv.Slab)); p.Set("conc", "0");
                p.Set("tile", "GẠCH 300x600"); p.Set("tileh", "0");
                p.Set("ceil", "TRẦN THẠCH CAO CHỐNG ẨM"); p.Set("ceilh", R0(ceilH ?? 2700));
                p.Set("floor", "LÁT GẠCH CHỐNG TRƠN 300x300");
                p.Set("nocallout", "1");
                // The room handle as hex ties the detail to its plan room; a zero handle stores
                // null.
                p.P = pt; p.H = room.Handle != 0 ? room.Handle.ToString("X") : null; p.Drain = null;
                // Example: room height h = 2000 and k = 4 put the target 11200 below the row top
                // y0, which leaves room for the drawn plan and its margin.
                p.Target = new[] { x0, y0 - k * (h + 800) };
                // The two section directions are fixed at (0,1) and (-1,0); the cut points are
                // cleared so that each build starts without them.
                p.HasCuts = true; p.C1 = null; p.V1 = new[] { 0.0, 1.0 }; p.C2 = null; p.V2 = new[] { -1.0, 0.0 };
                p.Pt1 = null; p.Pt2 = null;
                double? cut = null;
                try
                {
                    var rb = KtSection.WcBuild(ed, p);
                    double[] sb = rb.Err == null ? boxOf(rb.Ents) : null;
                    // A non-first detail wraps when its right edge passes the band's right edge by
                    // more than a quarter of the band width; for a band of 0..40000, the limit is
                    // 50000.
                    if (sb != null && !first && sb[2] > band[1] + 0.25 * (band[1] - band[0]))
                    {
                        // The new row starts gap below the lowest part of the previous row, or gap
                        // below the old y0 if nothing was measured; the first build's entities are
                        // discarded and rebuilt at the new target.
                        y0 = (srcTop ?? y0) - gap;
                        x0 = band[0] + margin;
                        srcTop = null;
                        p.Target = new[] { x0, y0 - k * (h + 800) };
                        p.Pt1 = null; p.Pt2 = null; p.C1 = null; p.C2 = null;
                        rb = KtSection.WcBuild(ed, p);
                        sb = rb.Err == null ? boxOf(rb.Ents) : null;
                    }
                    if (rb.Err != null) err.Add(wc.Name + ": " + rb.Err);
                    else
                    {
                        // The entities get a shared group id and are stored under kind CTWC with
                        // the WcFormat parameter text, target, boxes and sources, so the detail
                        // can be found as one group.
                        var gid = KtStair.NewId(doc);
                        KtStair.Tag(rb.Ents, gid);
                        ed.AddEntities(rb.Ents, "Chi tiết " + wc.Name);
                        KtStair.Put(ed, gid, "CTWC", KtSection.WcFormat(p), S, rb.Ents, p.Target[0], p.Target[1], rb.Boxes, rb.Srcs);
                        n++; first = false;
                        // cut tracks the rightmost edge of this detail, and srcTop the lowest
                        // bottom across the row.
                        foreach (var se in rb.Ents)
                        {
                            var b = BoxOf(ed, se); if (b == null || b[2] > 1e12 || b[1] < -1e12) continue;
                            if (cut == null || b[2] > cut.Value) cut = b[2];
                            srcTop = Math.Min(srcTop ?? b[1], b[1]);
                        }
                    }
                }
                catch (Exception ex) { err.Add(wc.Name + ": lỗi " + ex.Message); TorvoLia.RibbonUi.Log("MBTD chi tiet WC: " + ex); }
                // Example with measured entities: k = 4, w = 2000, x0 = 5000, cut = 20000 gives
                // max(20000, 16200) + 6000 = 26000; a failed build falls back to the estimate x0 +
                // k*(w+h+2400) + 30*S + 6000.
                x0 = (cut != null ? Math.Max(cut.Value, x0 + k * (w + 800)) : x0 + k * (w + h + 2400) + 30 * S) + 6000;
            }
        }
        finally { ed.End(); }
        // Every per-WC error is appended on its own indented line under the count.
        string msg = "Chi tiết WC: " + n + " hình (CTWC 1:25, liên kết mặt bằng — sửa mặt bằng tự vẽ lại)."
            + (err.Count > 0 ? "\n  " + string.Join("\n  ", err) : "");
        return msg;
    }

    // ---------- block thư viện construction.dwg (1:20) ----------

    // tọa độ x / y của vòng phẳng [x0,y0,x1,y1,...]
    static IEnumerable<double> Xs(double[] loop)
    {
        // Values are read as x,y pairs; a trailing odd value is ignored.
        for (int i = 0; i + 1 < loop.Length; i += 2) yield return loop[i];
    }

    static IEnumerable<double> Ys(double[] loop)
    {
        for (int i = 0; i + 1 < loop.Length; i += 2) yield return loop[i + 1];
    }

    // "name=25.5" giữa dấu ";"; không đọc được số thì 0
    public static double? Spec(string s, string k)
    {
        // Prefixing ";" lets the first key match the same way as later ones, and searching for
        // ";key=" keeps "N" from matching inside a key such as "NN".
        s = ";" + s; var i = s.IndexOf(";" + k + "=", StringComparison.Ordinal);
        if (i < 0) return null;
        // a skips the ';', the key and the '='; the scan accepts only digits, '.', '-' and '+', so
        // exponents are cut off.
        int a = i + k.Length + 2, e = a;
        while (e < s.Length && (char.IsDigit(s[e]) || s[e] == '.' || s[e] == '-' || s[e] == '+')) e++;
        // Example: Spec("N=12;H=3300;B=270", "H") finds ";H=" at index 5, reads from index 8 and
        // returns 3300; a key that is present but unparseable returns 0, while a missing key
        // returns null.
        return double.TryParse(s.Substring(a, e - a), NumberStyles.Float, IC, out var v) ? v : 0;
    }

    /// <summary>
    /// Rounds to the nearest multiple of st with halves going up: R5(167, 5) = 165, and R5(167.5,
    /// 5) = 170.
    /// </summary>
    public static double R5(double x, double st) => st * Math.Floor(0.5 + x / st);

    /// <summary>
    /// Returns null when the library folder cannot be found, including when the lookup throws, or
    /// when construction.dwg is absent from it.
    /// </summary>
    public static string LibFile() { string d = null; try { d = KtDoors.FindLibrary(); } catch { } if (d == null) return null; string f = Path.Combine(d, "construction.dwg"); return File.Exists(f) ? f : null; }

    // chèn block động thư viện ở trạng thái st, góc trái trên tại (x, y), kèm tên + tỉ lệ; trả mép phải
    public static double? LibDet(CadEditor ed, IList<DoorSample> samples, string blk, string st, string props, string title,
        double x, double y, double k, double S, out string why)
    {
        // On every null return, why holds the reason shown in StdDetails' message.
        why = null;
        var doc = ed.Doc;
        // A null sample list is treated like a missing block.
        var smp = samples != null ? samples.FirstOrDefault(q => q.Name == blk) : null;
        if (smp == null) { why = "thư viện chưa có block \"" + blk + "\""; return null; }
        var def = DynImport.Def(doc, smp.Def, out var derr);
        if (def == null) { why = derr ?? "không chép được định nghĩa block"; return null; }
        var dd = DynDef.Of(def);
        if (dd.Unsupported != null) { why = "block động có phần chưa hỗ trợ: " + dd.Unsupported; return null; }
        // The requested state must exist in the block's first visibility parameter.
        if (dd.Vis.Count == 0 || !dd.Vis[0].States.ContainsKey(st)) { why = "block \"" + blk + "\" KHÔNG có trạng thái \"" + st + "\""; return null; }
        // Parameter values are mapped by name from the library sample's insert; the visibility
        // state and the "name=value;..." props string then override them.
        var vals = DynBlock.MapByName(DynDef.Of(smp.Def), DynBlock.Values(smp.Ins), dd);
        vals.Vis[((EvaluationExpression)dd.Vis[0]).Id] = st;
        KtSection.SetProps(dd, vals, props);
        var ins = DynBlock.NewInsert(doc, dd, vals);
        ins.XScale = ins.YScale = ins.ZScale = k;
        // Inserting at the origin first makes InsBox return extents relative to the origin, which
        // the shift below needs.
        ins.InsertPoint = XYZ.Zero;
        ins.Rotation = 0;
        ins.Layer = KtWalls.EnsureLayer(doc, "KT-CHITIET");
        ins.Color = Color.ByLayer;
        var ib = KtDoors.InsBox(ins);
        if (ib == null) { why = "block rỗng"; return null; }
        // Example: ib = [-100,-500,900,200] with x = 10, y = 20 puts the insert at (110,-180),
        // which lands the box's top-left corner on (10,20).
        ins.InsertPoint = new XYZ(x - ib[0], y - ib[3], 0);
        double w = ib[2] - ib[0], hh = ib[3] - ib[1], cx = x + w / 2;
        // The title is centred under the block 8*S below its bottom, and the scale label 14.5*S
        // below it.
        var ents = new List<Entity>
        {
            ins,
            KtMbtdSets.TitleText(doc, cx, y - hh - 8 * S, title, 5 * S, 0),
            KtMbtdSets.Text(doc, cx, y - hh - 14.5 * S, "TL 1:20", 2.5 * S, "KT-GHICHU", true)
        };
        ed.AddEntities(ents, title);
        // The right edge x + w lets StdDetails place the next detail after it.
        return x + w;
    }

    // chi tiết tam cấp tự vẽ 1:20: n bậc cao h, mặt b đi xuống bên trái từ cốt ±0.000; trả mép phải
    static double StepsSelf(CadEditor ed, int n, double h, double b, double ground, double x, double y, double k, double S)
    {
        // Works in local millimetres with the origin at finished floor ±0.000 at the inner edge of
        // the top step; steps descend to the left, and W maps to drawing units.
        var doc = ed.Doc;
        var es = new List<Entity>();
        // nh is the total rise and nb the total run.
        double nh = n * h, nb = n * b;
        // The section extends 800 beyond the lowest step into the yard and 800 into the building.
        double xL = -nb - 800, xR = 800;
        double yBase = -nh - 50;
        // Below the step body: a 50 gap to yBase, a 100 lean-concrete pad, then 350 of compacted
        // earth.
        double yEarth = yBase - 100 - 350;
        // g = S/k expresses a sheet offset in local millimetres (20 when k = S/20); th is the note
        // text height and dimY the height of the horizontal dimension line above ±0.
        double g = S / k, th = 2 * S, dimY = 260;
        string[] notes = { "LÁT ĐÁ GRANITE DÀY 20 (MẶT + CỔ BẬC)", "VỮA XI MĂNG - CÁT MÁC 75 DÀY 20", "BẬC XÂY GẠCH ĐẶC VỮA XM M50", "BÊ TÔNG LÓT M100 DÀY 100", "ĐẤT ĐẦM CHẶT K ≥ 0,90" };
        // Notes sit above the dimensions, with one extra 7g row when an overall dimension exists
        // (n > 1).
        double noteY = dimY + (n > 1 ? 7 * g : 0) + 7 * g;
        double top = Math.Max(450, noteY + KtLayerNote.StackH(notes.Length, th) / k + 2 * g);
        // The origin is chosen so that local (xL, top) lands on (x, y), making (x, y) the detail's
        // top-left corner.
        double ox = x - xL * k, oy = y - top * k;
        Func<double, double, double[]> W = (u, v) => new[] { ox + u * k, oy + v * k };
        Func<IEnumerable<double[]>, bool, string, LwPolyline> poly = (pts, closed, lay) =>
        {
            var a = new LwPolyline { IsClosed = closed, Layer = KtWalls.EnsureLayer(doc, lay) };
            foreach (var d in pts)
            {
                var wp = W(d[0], d[1]);
                a.Vertices.Add(new LwPolyline.Vertex(new XY(wp[0], wp[1])));
            }
            es.Add(a);
            return a;
        };
        Func<List<double[]>, List<double[]>> toW = pts => pts.Select(p => W(p[0], p[1])).ToList();
        Action<Hatch> addH = hz => { if (hz != null) es.Add(hz); };
        // mép bậc lùi d (0 = mặt hoàn thiện, 20 = vữa, 40 = thân bậc)
        Func<double, List<double[]>> profile = d =>
        {
            var a = new List<double[]> { new[] { -nb + d, -nh } };
            for (int i = n; i >= 1; i--)
            {
                a.Add(new[] { -i * b + d, -(i - 1) * h - d });
                a.Add(new[] { -(i - 1) * b + (i > 1 ? d : 0), -(i - 1) * h - d });
            }
            a.Add(new[] { xR, -d });
            return a;
        };
        var outline = profile(0);
        // The finished outline continues left along the yard ground to xL.
        outline.Insert(0, new[] { xL, -nh });
        poly(outline, false, "KT-TUONG");
        poly(profile(20), false, "KT-CHITIET");
        poly(profile(40), false, "KT-CHITIET");
        // thân bậc xây gạch
        var body = profile(40).Where(p => p[0] <= 1e-6).ToList();
        body.Add(new[] { 0.0, -40 });
        body.Add(new[] { 0.0, yBase });
        body.Add(new[] { -nb + 40, yBase });
        // Drops consecutive duplicate points; the appended (0,-40) repeats the profile's last kept
        // point.
        body = body.Where((p, i) => i == 0 || Math.Abs(p[0] - body[i - 1][0]) > 1e-6 || Math.Abs(p[1] - body[i - 1][1]) > 1e-6).ToList();
        poly(body, true, "KT-CHITIET");
        // Hatch failures are ignored so that the detail is still drawn without that fill.
        try { addH(KtWalls.MakeHatch(doc, new List<double[]> { toW(body).SelectMany(q => q).ToArray() }, 1, KtWalls.DefaultGap(doc), Math.PI / 4)); } catch { }
        // bê tông lót dưới thân bậc và dưới sân
        var padBody = new List<double[]> { new[] { -nb - 100, yBase - 100 }, new[] { 0.0, yBase - 100 }, new[] { 0.0, yBase }, new[] { -nb - 100, yBase } };
        var padYard = new List<double[]> { new[] { xL, -nh - 100 }, new[] { -nb, -nh - 100 }, new[] { -nb, -nh }, new[] { xL, -nh } };
        foreach (var pad in new[] { padBody, padYard })
        {
            poly(pad, true, "KT-CHITIET");
            try { addH(KtWalls.MakeHatch(doc, new List<double[]> { toW(pad).SelectMany(q => q).ToArray() }, 2, KtWalls.DefaultGap(doc), Math.PI / 4)); } catch { }
        }
        // sàn BTCT trong nhà
        var slab = new List<double[]> { new[] { 0.0, -160 }, new[] { xR, -160 }, new[] { xR, -40 }, new[] { 0.0, -40 } };
        poly(slab, true, "KT-TUONG");
        try { addH(KtSection.LegendConc(doc, S, toW(slab), false)); } catch { }
        // The earth fill wraps under the slab, the pads and the yard down to yEarth.
        var earth = new List<double[]>
        {
            new[] { xL, yEarth }, new[] { xR, yEarth }, new[] { xR, -160 }, new[] { 0.0, -160 },
            new[] { 0.0, yBase - 100 }, new[] { -nb - 100, yBase - 100 }, new[] { -nb - 100, -nh - 100 }, new[] { xL, -nh - 100 }
        };
        try { addH(KtSection.LegendEarth(doc, S, toW(earth))); } catch { }
        var st = KtDims.Current(doc);
        // Override 144 is DIMLFAC, set to 1/k so that scaled geometry still shows real
        // millimetres; the dimension is kept only when DimGen.Prepare returns null.
        Action<double[], double[], double[], double> dim = (a, c2, loc, rot) =>
        {
            try
            {
                var dl = KtDims.Linear(new XYZ(a[0], a[1], 0), new XYZ(c2[0], c2[1], 0), loc[0], loc[1], rot);
                dl.Style = st;
                dl.Layer = KtWalls.EnsureLayer(doc, "KT-DIM");
                dl.AttachmentPoint = AttachmentPointType.MiddleCenter;
                dl.LineSpacingFactor = 1;
                dl.LineSpacingStyle = LineSpacingStyleType.AtLeast;
                ScriptCmds.DimSetOverrides(dl, new Dictionary<int, object> { { 144, 1 / k } });
                if (DimGen.Prepare(dl, doc) == null) es.Add(dl);
            }
            catch (Exception ex) { TorvoLia.RibbonUi.Log("Chi tiet tam cap DIM: " + ex.Message); }
        };
        // Rise dimensions stand 350 left of the lowest step; the overall height dimension goes
        // 7*S/k further out, and only when there is more than one step.
        double dimX = -nb - 350;
        for (int i = 1; i <= n; i++)
            dim(W(-i * b, -i * h), W(-i * b, -(i - 1) * h), W(dimX, 0), Math.PI / 2);
        if (n > 1)
            dim(W(-nb, -nh), W(-b, 0), W(dimX - 7 * S / k, 0), Math.PI / 2);
        // Tread dimensions sit on dimY, with an overall run dimension one row higher when n > 1.
        for (int i = 1; i <= n; i++)
            dim(W(-i * b, -(i - 1) * h), W(-(i - 1) * b, -(i - 1) * h), W(0, dimY), 0);
        if (n > 1)
            dim(W(-nb, -(n - 1) * h), W(0, 0), W(0, dimY + 7 * S / k), 0);
        try
        {
            var lv = W(xR - 350, 0);
            es.AddRange(KtStair.Level(doc, lv[0], lv[1], "±0.000", 2.5 * S, false));
        }
        catch { }
        try
        {
            var lv = W(xL + 250, -nh);
            // Ground is in millimetres, so it is divided by 1000 for the elevation label.
            es.AddRange(KtStair.Level(doc, lv[0], lv[1], Dwg.FmtElev(ground / 1000), 2.5 * S, false));
        }
        catch { }
        // Note leaders drop inside the top tread, at most 60 in from its edge.
        double nx = -Math.Min(0.15 * b, 60);
        // One leader height per note, in the same order: granite, mortar, brick body, lean pad and
        // earth.
        double[] ny = { -10, -30, 0.5 * (-40 + yBase), yBase - 50, 0.5 * (yBase - 100 + yEarth) };
        es.AddRange(KtLayerNote.Build(doc, W(nx, 0)[0], ny.Select(v => W(nx, v)[1]).ToList(), W(0, noteY)[1], notes, th, false, out var nbox, "KT-GHICHU"));
        // The returned right edge includes the note stack, which can extend past the section.
        double right = Math.Max(W(xR, 0)[0], nbox != null ? nbox[2] : 0);
        double tx = (W(xL, 0)[0] + W(xR, 0)[0]) / 2, ty = W(0, yEarth)[1];
        es.Add(KtMbtdSets.TitleText(doc, tx, ty - 8 * S, "CHI TIẾT TAM CẤP", 5 * S, 0));
        es.Add(KtMbtdSets.Text(doc, tx, ty - 14.5 * S, "TL 1:20", 2.5 * S, "KT-GHICHU", true));
        ed.AddEntities(es, "CHI TIẾT TAM CẤP");
        return right;
    }

    // chi tiết bậc thang tự vẽ 1:20: m bậc cao h, mặt b trên bản thang BTCT 120; trả mép phải
    static double StairSelf(CadEditor ed, int m, double h, double b, double x, double y, double k, double S)
    {
        var doc = ed.Doc;
        var es = new List<Entity>();
        double s = h / b, sec = Math.Sqrt(1 + s * s), mh = m * h;
        // The section runs 700 before the foot and 600 beyond the last tread.
        double uL = -700, uR = m * b + 600;
        double g = S / k, th = 2 * S, dimY = mh + 260;
        string[] notes = { "LÁT ĐÁ GRANITE DÀY 20 (MẶT + CỔ BẬC)", "VỮA XI MĂNG - CÁT MÁC 75 DÀY 20", "BẬC XÂY GẠCH ĐẶC VỮA XM M50", "BẢN THANG BTCT DÀY 120 (XEM BẢN VẼ KẾT CẤU)", "TRÁT VỮA XI MĂNG - CÁT MÁC 75 DÀY 15, SƠN HOÀN THIỆN" };
        // Two dimension rows always sit under the notes, even when the overall dimensions are not
        // drawn.
        double noteY = dimY + 7 * g + 7 * g;
        double top = noteY + KtLayerNote.StackH(notes.Length, th) / k + 2 * g;
        double ox = x - uL * k, oy = y - top * k;
        Func<double, double, double[]> W = (u, v) => new[] { ox + u * k, oy + v * k };
        Func<IEnumerable<double[]>, bool, string, LwPolyline> poly = (pts, closed, lay) =>
        {
            var a = new LwPolyline { IsClosed = closed, Layer = KtWalls.EnsureLayer(doc, lay) };
            foreach (var d in pts)
            {
                var wp = W(d[0], d[1]);
                a.Vertices.Add(new LwPolyline.Vertex(new XY(wp[0], wp[1])));
            }
            es.Add(a);
            return a;
        };
        Func<List<double[]>, List<double[]>> toW = pts => pts.Select(p => W(p[0], p[1])).ToList();
        Action<Hatch> addH = hz => { if (hz != null) es.Add(hz); };
        // mép bậc lùi d (0 = mặt hoàn thiện, 20 = vữa, 40 = thân bậc)
        Func<double, List<double[]>> profile = d =>
        {
            var a = new List<double[]> { new[] { uL, -d } };
            for (int i = 1; i <= m; i++)
            {
                a.Add(new[] { (i - 1) * b + d, (i - 1) * h - d });
                a.Add(new[] { (i - 1) * b + d, i * h - d });
            }
            a.Add(new[] { uR, mh - d });
            return a;
        };
        poly(profile(0), false, "KT-TUONG");
        poly(profile(20), false, "KT-CHITIET");
        poly(profile(40), false, "KT-CHITIET");
        // tam giác bậc xây gạch
        for (int i = 1; i <= m; i++)
        {
            // Each triangle sits between a riser, a tread and the slab's top line, which rises
            // with slope s.
            var brick = new List<double[]> { new[] { (i - 1) * b + 40, (i - 1) * h - 40 }, new[] { (i - 1) * b + 40, i * h - 40 }, new[] { i * b + 40, i * h - 40 } };
            poly(brick, true, "KT-CHITIET");
            try { addH(KtWalls.MakeHatch(doc, new List<double[]> { toW(brick).SelectMany(q => q).ToArray() }, 1, KtWalls.DefaultGap(doc), Math.PI / 4)); } catch { }
        }
        // dịch ngang của đường song song đáy bản nghiêng cách off
        Func<double, double> shift = off => off * (sec - 1) / s;
        // The slab top runs horizontal at -40, climbs from u = 40 to the top, then runs
        // horizontal; its bottom is 120 below measured perpendicular, and that is why shift is
        // needed.
        var slab = new List<double[]>
        {
            new[] { uL, -40.0 }, new[] { 40.0, -40 }, new[] { m * b + 40, mh - 40 }, new[] { uR, mh - 40 },
            new[] { uR, mh - 40 - 120 }, new[] { 40 + mh / s + shift(120), mh - 40 - 120 }, new[] { 40 + shift(120), -160 }, new[] { uL, -160.0 }
        };
        poly(slab, true, "KT-TUONG");
        try { addH(KtSection.LegendConc(doc, S, toW(slab), false)); } catch { }
        // 135 is the 120 slab plus 15 of plaster; the plaster line is drawn at this depth.
        double plaster = 135;
        poly(new List<double[]>
        {
            new[] { uL, -40 - plaster }, new[] { 40 + shift(plaster), -40 - plaster },
            new[] { 40 + mh / s + shift(plaster), mh - 40 - plaster }, new[] { uR, mh - 40 - plaster }
        }, false, "KT-CHITIET");
        var st = KtDims.Current(doc);
        Action<double[], double[], double[], double> dim = (a, c2, loc, rot) =>
        {
            try
            {
                var dl = KtDims.Linear(new XYZ(a[0], a[1], 0), new XYZ(c2[0], c2[1], 0), loc[0], loc[1], rot);
                dl.Style = st;
                dl.Layer = KtWalls.EnsureLayer(doc, "KT-DIM");
                dl.AttachmentPoint = AttachmentPointType.MiddleCenter;
                dl.LineSpacingFactor = 1;
                dl.LineSpacingStyle = LineSpacingStyleType.AtLeast;
                ScriptCmds.DimSetOverrides(dl, new Dictionary<int, object> { { 144, 1 / k } });
                if (DimGen.Prepare(dl, doc) == null) es.Add(dl);
            }
            catch (Exception ex) { TorvoLia.RibbonUi.Log("Chi tiet bac thang DIM: " + ex.Message); }
        };
        // mũi bậc thứ j (j = 0: chân thang)
        Func<int, double[]> nose = j => j == 0 ? new double[2] : new[] { (j - 1) * b, j * h };
        double dimX = -350;
        for (int i = 1; i <= m; i++)
        {
            var p0 = nose(i - 1); var p1 = nose(i);
            dim(W(p0[0], p0[1]), W(p1[0], p1[1]), W(dimX, 0), Math.PI / 2);
        }
        if (m > 1)
            dim(W(0, 0), W(nose(m)[0], nose(m)[1]), W(dimX - 7 * g, 0), Math.PI / 2);
        // Draws m-1 going dimensions between consecutive noses; the overall one is added only when
        // m > 2.
        for (int i = 1; i < m; i++)
        {
            var p0 = nose(i); var p1 = nose(i + 1);
            dim(W(p0[0], p0[1]), W(p1[0], p1[1]), W(0, dimY), 0);
        }
        if (m > 2)
            dim(W(nose(1)[0], nose(1)[1]), W(nose(m)[0], nose(m)[1]), W(0, dimY + 7 * g), 0);
        // Leaders drop at the middle of the last tread; ySlab is the slab-top height there on the
        // sloping line.
        double nx = (m - 0.5) * b;
        double ySlab = s * (nx - 40) - 40;
        // The slab note points 60*sec below its top and the plaster note 127.5*sec, midway through
        // the 15 plaster layer.
        double[] ny = { mh - 10, mh - 30, 0.5 * (mh - 40 + ySlab), ySlab - 60 * sec, ySlab - 127.5 * sec };
        es.AddRange(KtLayerNote.Build(doc, W(nx, 0)[0], ny.Select(v => W(nx, v)[1]).ToList(), W(0, noteY)[1], notes, th, false, out var nbox, "KT-GHICHU"));
        double right = Math.Max(W(uR, 0)[0], nbox != null ? nbox[2] : 0);
        double tx = (W(uL, 0)[0] + W(uR, 0)[0]) / 2, ty = W(0, -40 - plaster - 100)[1];
        es.Add(KtMbtdSets.TitleText(doc, tx, ty - 8 * S, "CHI TIẾT BẬC THANG", 5 * S, 0));
        es.Add(KtMbtdSets.Text(doc, tx, ty - 14.5 * S, "TL 1:20", 2.5 * S, "KT-GHICHU", true));
        ed.AddEntities(es, "CHI TIẾT BẬC THANG");
        return right;
    }

    // hộp bao các nét hình thang (THANG) có tâm nằm trong vùng tầng
    public static double[] StairBox(CadEditor ed, double[] reg)
    {
        var doc = ed.Doc; double[] bx = null;
        // Any failure listing the views yields null, which StdDetails treats as "no callout".
        List<KtStair.ViewRec> vs; try { vs = KtStair.All(doc).Where(v => v.Kind == "THANG").ToList(); } catch { return null; }
        foreach (var v in vs) foreach (var h in v.Handles)
            { CadObject o; if (!doc.TryGetCadObject<CadObject>(h, out o) || !(o is Entity e)) continue;
              var b = BoxOf(ed, e); if (b == null) continue; double cx = (b[0]+b[2])/2, cy = (b[1]+b[3])/2;
              // Only entities whose box centre lies strictly inside reg count; reg is
              // [x0,y0,x1,y1].
              if (reg[0]<cx && cx<reg[2] && reg[1]<cy && cy<reg[3]) bx = bx==null ? new[]{b[0],b[1],b[2],b[3]} : new[]{Math.Min(bx[0],b[0]), Math.Min(bx[1],b[1]), Math.Max(bx[2],b[2]), Math.Max(bx[3],b[3])}; }
        return bx;
    }

    // chi tiết tam cấp (theo thông số bậc sp) và bậc thang (theo thông số thang tầng 1)
    public static string StdDetails(CadEditor ed, List<object> floors, double S, List<object> sp,
        IList<TorvoLia.Storey> storeys = null)
    {
        if (ed == null || floors == null || floors.Count == 0) return null;
        var doc = ed.Doc;
        if (!(S > 0)) S = KtDims.Scale(doc);
        // k = S/20 draws real millimetres at 1:20 relative to the plan scale.
        double k = S / 20; // TL 1:20
        // The first floor entry supplies both the region used for callouts and the stair spec.
        var f1 = KtMbD.L(floors[0]); if (f1 == null) return null;
        var band = Band(floors, storeys);
        var reg = KtMbtdSets.RegionOf((int)KtMbD.D(KtMbD.At(f1, 2)), storeys);
        if (band == null || reg == null) return null;
        var msgs = new List<string>();
        var sp0 = sp != null && sp.Count > 0 ? KtMbD.L(sp[0]) : null;
        // sp[0] is read as [step count, four corner points]; a non-numeric count disables the step
        // detail.
        int nStep = sp0 != null && KtMbD.IsNum(KtMbD.At(sp0, 0)) ? (int)KtMbD.D(sp0[0]) : 0;
        var corners = sp0 != null ? new[] { KtMbD.P(KtMbD.At(sp0, 1)), KtMbD.P(KtMbD.At(sp0, 2)), KtMbD.P(KtMbD.At(sp0, 3)), KtMbD.P(KtMbD.At(sp0, 4)) } : null;
        bool hasSteps = nStep > 0 && corners != null && corners.All(t => t != null);
        // The stair spec is the first string of element 8; if that is absent, it is the first
        // string nested in element 11.
        string stairSpec = KtMbD.At(KtMbD.L(KtMbD.At(f1, 8)), 0) as string ?? KtMbD.At(KtMbD.L(KtMbD.At(KtMbD.L(KtMbD.At(f1, 11)), 0)), 0) as string;
        string lib = LibFile();
        List<DoorSample> samples = null;
        // The library is optional; a null sample list only makes LibDet fail with a "not in
        // library" reason.
        if (lib != null)
        {
            try { samples = KtDoors.Samples(lib); }
            catch (Exception ex) { TorvoLia.RibbonUi.Log("MBTD chi tiet: khong doc duoc thu vien — " + ex.Message); }
        }
        var bot = KtMbtdSets.Bottom(ed, band[0], band[1]); if (bot == null) return null;
        double x0 = band[0] + 1500, y0 = bot.Value - 8000;
        var mcv = KtMbtdSets.ReadMcv();
        ed.Begin("Chi tiết tam cấp / bậc thang");
        try
        {
            if (hasSteps)
            {
                try
                {
                    // Rise is the drop from ±0 to the ground elevation divided per step and
                    // rounded to 5; for example, Ground = -450 and 3 steps give 150.
                    double rise = R5((0 - mcv.Ground) / nStep, 5);
                    // Tread is the length from corner 0 to corner 3 divided by the count, rounded
                    // to 10; 1000 over 3 steps gives 330.
                    double dx = corners[3][0] - corners[0][0], dy = corners[3][1] - corners[0][1];
                    double tread = R5(Math.Sqrt(dx * dx + dy * dy) / nStep, 10);
                    string why = null;
                    double? right = null;
                    bool self = false;
                    // The library block only covers 2–4 steps, rises of 100–180 and treads of
                    // 280–450.
                    bool inLib = 2 <= nStep && nStep <= 4 && 100 <= rise && rise <= 180 && 280 <= tread && tread <= 450;
                    if (nStep >= 1 && rise > 0 && tread > 0)
                    {
                        // Self-drawing is tried whenever the values are positive; the library is
                        // used only if it throws.
                        try { right = StepsSelf(ed, nStep, rise, tread, mcv.Ground, x0, y0, k, S); self = true; }
                        catch (Exception ex) { why = "tự vẽ lỗi: " + ex.Message; TorvoLia.RibbonUi.Log("MBTD chi tiet tam cap tu ve: " + ex); }
                    }
                    if (right == null && inLib)
                    {
                        right = LibDet(ed, samples, "Chi tiết tam cấp", "Mặt cắt " + nStep.ToString(IC) + " bậc",
                            "Bề rộng bậc=" + R0(tread) + ";Chiều cao bậc=" + R0(rise), "CHI TIẾT TAM CẤP", x0, y0, k, S, out var lwhy);
                        if (right == null) why = (why != null ? why + "; " : "") + lwhy;
                    }
                    if (right != null)
                    {
                        x0 = right.Value + 6000;
                        double bx0 = corners.Min(t => t[0]), by0 = corners.Min(t => t[1]);
                        double bx1 = corners.Max(t => t[0]), by1 = corners.Max(t => t[1]);
                        // The plan callout frames the four corners with a 250 margin; callout
                        // failures are ignored.
                        try { KtCallout.Place(ed, S, 0, 0, 1, 0, bx0 - 250, by0 - 250, bx1 + 250, by1 + 250, -1, reg[0] + 300, "CHI TIẾT TAM CẤP", "XEM CHI TIẾT", double.NaN, double.NaN, double.NaN); } catch { }
                        msgs.Add("Chi tiết tam cấp: " + nStep + " bậc, cao " + R0(rise) + ", mặt " + R0(tread)
                            + (self ? " (tự vẽ 1:20, ghi chú cấu tạo lớp)." : " (block thư viện 1:20 — tự vẽ lỗi: " + why + ")."));
                    }
                    else if (!inLib)
                        msgs.Add("Chi tiết tam cấp: bỏ qua (" + nStep + " bậc, cao " + R0(rise) + ", mặt " + R0(tread) + " ngoài khoảng block thư viện).");
                    else
                        msgs.Add("Chi tiết tam cấp: bỏ qua (" + why + ").");
                }
                catch (Exception ex) { msgs.Add("Chi tiết tam cấp: lỗi " + ex.Message); TorvoLia.RibbonUi.Log("MBTD chi tiet tam cap: " + ex); }
            }
            if (stairSpec == null) msgs.Add("Chi tiết bậc thang: tầng 1 không có thang.");
            else
            {
                // A spec missing any of N, H or B, or with N ≤ 0, produces no stair message.
                double? nN = Spec(stairSpec, "N"), nH = Spec(stairSpec, "H"), nB = Spec(stairSpec, "B");
                if (nN != null && nH != null && nB != null && nN.Value > 0)
                {
                    try
                    {
                        // Example: H = 3300 and N = 20 give a rise of 165.
                        double rise = R5(nH.Value / nN.Value, 5);
                        double tread = R5(nB.Value, 5);
                        string why = null;
                        double? right = null;
                        bool inLib = 130 <= rise && rise <= 190 && 220 <= tread && tread <= 350;
                        bool self = false;
                        if (rise > 0 && tread > 0)
                        {
                            // The drawn count is N clamped to 2..5, so a 20-step flight is drawn
                            // with 5 steps.
                            try { right = StairSelf(ed, Math.Max(2, Math.Min(5, (int)Math.Round(nN.Value))), rise, tread, x0, y0, k, S); self = true; }
                            catch (Exception ex) { why = "tự vẽ lỗi: " + ex.Message; TorvoLia.RibbonUi.Log("MBTD chi tiet bac thang tu ve: " + ex); }
                        }
                        if (right == null && inLib)
                        {
                            right = LibDet(ed, samples, "Chi tiết bậc thang", "Mặt cắt ốp đá",
                                "Bề rộng bậc=" + R0(tread) + ";Chiều cao bậc=" + R0(rise), "CHI TIẾT BẬC THANG", x0, y0, k, S, out var lwhy);
                            if (right == null) why = (why != null ? why + "; " : "") + lwhy;
                        }
                        if (right != null)
                        {
                            // The callout is placed only when stair entities are found in the
                            // first floor's region, framed with a 150 margin.
                            var sbx = StairBox(ed, reg);
                            if (sbx != null)
                            {
                                try { KtCallout.Place(ed, S, 0, 0, 1, 0, sbx[0] - 150, sbx[1] - 150, sbx[2] + 150, sbx[3] + 150, -1, reg[0] + 300, "CHI TIẾT BẬC THANG", "XEM CHI TIẾT", double.NaN, double.NaN, double.NaN); } catch { }
                            }
                            msgs.Add("Chi tiết bậc thang: cao bậc " + R0(rise) + ", mặt " + R0(tread)
                                + (self ? " (tự vẽ 1:20, ghi chú cấu tạo lớp)." : " (block thư viện 1:20 — tự vẽ lỗi: " + why + ")."));
                        }
                        else if (!inLib)
                            msgs.Add("Chi tiết bậc thang: bỏ qua (cao bậc " + R0(rise) + ", mặt " + R0(tread) + " ngoài khoảng block thư viện).");
                        else
                            msgs.Add("Chi tiết bậc thang: bỏ qua (" + why + ").");
                    }
                    catch (Exception ex) { msgs.Add("Chi tiết bậc thang: lỗi " + ex.Message); TorvoLia.RibbonUi.Log("MBTD chi tiet bac thang: " + ex); }
                }
            }
        }
        finally { ed.End(); }
        // Returns null only when no message was produced.
        return msgs.Count > 0 ? string.Join("\n  ", msgs) : null;
    }

    // đối tượng vẽ thêm: đa giác kín theo lớp, "COMP" kèm nhãn ở trọng tâm
    public static int Extra(CadEditor ed, List<object> xs, double S)
    {
        // Item layout as read here: [kind, layer, points, …, label].
        if (ed == null || xs == null || xs.Count == 0) return 0;
        var doc = ed.Doc;
        if (!(S > 0)) S = KtDims.Scale(doc);
        var ents = new List<Entity>();
        foreach (var x0 in xs)
        {
            var it = KtMbD.L(x0);
            var pts = KtMbD.Flat(KtMbD.At(it, 2));
            var lay = KtMbD.At(it, 1) as string;
            // Items with fewer than three points or no layer are skipped.
            if (pts.Count < 3 || string.IsNullOrEmpty(lay)) continue;
            var pl = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, lay) };
            foreach (var v in pts) pl.Vertices.Add(new LwPolyline.Vertex(new XY(v[0], v[1])));
            // These two layers get linetype scale S so that their dash pattern scales with the
            // plan.
            if (lay == "KT-KHUAT" || lay == "KT-TRUC") pl.LineTypeScale = S;
            ents.Add(pl);
            var label = KtMbD.At(it, 4) as string;
            // The label goes at the average of the vertices, which is not the true area centroid.
            if (KtMbD.At(it, 0) as string == "COMP" && !string.IsNullOrEmpty(label))
                ents.Add(KtMbtdSets.Text(doc, pts.Average(q => q[0]), pts.Average(q => q[1]), label, 2 * S, "KT-GHICHU", true));
        }
        if (ents.Count > 0) ed.AddEntities(ents, "Đối tượng vẽ (Dalmerix 3D)");
        // Returns the number of input items, skipped ones included.
        return xs.Count;
    }

    /// <summary>
    /// Each part has its own exception handler, so a WC failure does not stop the step and stair
    /// details.
    /// </summary>
    public static string Draw(CadEditor ed, List<object> floors, double S, IList<KtCallout.Wc> wcs, List<object> sp,
        IList<TorvoLia.Storey> storeys = null)
    {
        var parts = new List<string>();
        if (wcs != null && wcs.Count > 0)
        {
            try
            {
                var m = WcDetails(ed, wcs, floors, S, out _, storeys);
                if (m != null) parts.Add(m);
            }
            catch (Exception ex) { parts.Add("Chi tiết WC: lỗi - " + ex.Message); }
        }
        try
        {
            var m = StdDetails(ed, floors, S, sp, storeys);
            if (m != null) parts.Add(m);
        }
        catch (Exception ex) { parts.Add("Chi tiết tam cấp / bậc thang: lỗi - " + ex.Message); }
        return parts.Count > 0 ? string.Join("\n  ", parts) : null;
    }
}
