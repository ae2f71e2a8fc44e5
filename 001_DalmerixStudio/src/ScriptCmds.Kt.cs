/*
 * Rebuilds a selected structural axis grid onto the architectural layers, draws and redraws septic
 * and underground water tank details, and provides text helpers for result notes. The grid command
 * first collects the picked axis lines, head circles, grid labels and aligned dimensions. It
 * computes every new endpoint and dimension position before opening one editor session to apply
 * them. The tank commands use TankAsk as the fallback when there is no UI for TankForm, build
 * entities through KtTank.Build, and tag them with an id whose stored input string lets KtTankEdit
 * rebuild the same detail in place. KtText and KtPutResult place strings on the drawing as notes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Globalization;
using Avalonia.Input; using Avalonia.Media; using ACadSharp; using ACadSharp.Entities; using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>
    /// Every length the user enters is in paper millimetres and is multiplied by the drawing scale
    /// S to get model units. With S = 100 and the default diameter 10, r = 500 and tick = 300, so
    /// clear = 800. The ring gap gives an inner circle of radius 440, and the dimension offset
    /// becomes 1000.
    /// </summary>
    static IEnumerable<Ask> KtAxisFix(ScriptCtx c)
    {
        var doc = c.Doc;
        var v = SimpleForm.Ask("Sửa lưới trục LTC (STRUC)", "kt_axisfix", new[]
        {
            SimpleForm.Field.Num("scale", "Tỉ lệ bản vẽ 1:N", KtDims.Scale(doc)),
            SimpleForm.Field.Num("axisheight", "Cao chữ tên trục (mm giấy)", KtPaper("axisplan")),
            SimpleForm.Field.Num("diameter", "Đường kính vòng đầu trục (mm giấy)", 10),
            SimpleForm.Field.Num("ringgap", "Khe vòng đôi (mm giấy)", 0.6),
            SimpleForm.Field.Num("tick", "Vạch ngoài vòng (mm giấy)", 3),
            SimpleForm.Field.Num("offset", "DIM cách vòng đầu trục (mm giấy)", 10)
        }, "Lưới vẽ bằng LTC: LINE LTC-AXIS, CIRCLE LTC-HEAD, chữ LTC-GRID-TEXT, DIM LTC-DIM.", "Sửa");
        // A null result means the form was cancelled, so nothing is selected or changed.
        if (v == null) yield break;
        yield return c.Select("chọn trọn lưới LTC cần sửa rồi Enter");
        // Only entities on the four LTC layers pass, and a null selection counts as empty.
        var sel = (c.R.Sel ?? new List<Entity>()).Where(e => e.Layer != null
            && new[] { "LTC-AXIS", "LTC-HEAD", "LTC-TEXT", "LTC-DIM" }.Contains(e.Layer.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        // The negated comparison also rejects NaN, so a zero, negative or unreadable scale falls
        // back to the document scale.
        double S = v.N("scale", KtDims.Scale(doc)); if (!(S > 0)) S = KtDims.Scale(doc);
        double r = 0.5 * S * v.N("diameter", 10), h = S * v.N("axisheight", KtPaper("axisplan"));
        double ring = S * v.N("ringgap", 0.6), tick = S * v.N("tick", 3), clear = r + tick, off = S * v.N("offset", 10);
        // Arcs derive from Circle and are excluded. The original center and radius are captured
        // here because the radius is rewritten later and endpoint matching needs the old value.
        var heads = sel.OfType<Circle>().Where(e => !(e is Arc) && e.Layer.Name.Equals("LTC-HEAD", StringComparison.OrdinalIgnoreCase))
            .Select(e => Tuple.Create(e, e.Center, e.Radius)).ToList();
        var lines = sel.OfType<Line>().Where(e => e.Layer.Name.Equals("LTC-AXIS", StringComparison.OrdinalIgnoreCase)).ToList();
        // Labels are recognised by their text style rather than by layer, and attribute texts are
        // skipped.
        var texts = sel.OfType<TextEntity>().Where(e => !(e is AttributeBase) && e.Style != null
            && e.Style.Name.Equals("LTC-GRID-TEXT", StringComparison.OrdinalIgnoreCase)).ToList();
        var dims = sel.OfType<Dimension>().Where(e => e.Layer.Name.Equals("LTC-DIM", StringComparison.OrdinalIgnoreCase)).ToList();
        // Dimensions are optional, but without lines, heads and labels the command stops before
        // touching anything.
        if (lines.Count == 0 || heads.Count == 0 || texts.Count == 0)
        { c.Note("Cần chọn cả lưới: LINE LTC-AXIS, CIRCLE LTC-HEAD và tên LTC-GRID-TEXT."); yield break; }
        var ends = new Dictionary<Line, XYZ[]>();
        var hx = new List<double>(); var hy = new List<double>();
        foreach (var ln in lines)
        {
            var p1 = ln.StartPoint; var p2 = ln.EndPoint;
            double ang = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
            // A point counts as touching a head when its distance from the center is within 0.1 of
            // the head radius. The direction from the center to the point must also be parallel to
            // the axis, with the sine of the angle difference below 1e-6. Only heads sitting on
            // the axis line itself are therefore matched.
            Func<XYZ, XYZ, double, double, bool> onClosure = (pt, cc, rr, a0) =>
                Math.Abs(Math.Sqrt((pt.X - cc.X) * (pt.X - cc.X) + (pt.Y - cc.Y) * (pt.Y - cc.Y)) - rr) <= 0.1
                && Math.Abs(Math.Sin(Math.Atan2(pt.Y - cc.Y, pt.X - cc.X) - a0)) < 1e-6;
            foreach (var hd in heads)
            {
                var cc = hd.Item2; double rr = hd.Item3;
                // A start point on a head moves outward to distance clear from that center along
                // the axis direction. An end point moves the same distance in the opposite
                // direction, so the axis ends at the tip of the new ticks. Each point is tested
                // against every head in turn.
                if (onClosure(p1, cc, rr, ang))
                    p1 = new XYZ(cc.X + clear * Math.Cos(ang), cc.Y + clear * Math.Sin(ang), 0);
                else if (onClosure(p2, cc, rr, ang))
                    p2 = new XYZ(cc.X + clear * Math.Cos(ang + Math.PI), cc.Y + clear * Math.Sin(ang + Math.PI), 0);
            }
            // If the new head size shrinks an axis to 0.1 or less, the whole command aborts.
            // Nothing has been edited yet, so the drawing is left unchanged.
            if (Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y)) <= 0.1)
            { c.Note("Trục quá ngắn cho cỡ đầu trục đã nhập."); yield break; }
            ends[ln] = new[] { p1, p2 };
        }
        // hx and hy hold the outer extents of every head including its ticks, so dimensions can be
        // pushed clear of the whole grid.
        foreach (var hd in heads)
        {
            hx.Add(hd.Item2.X - clear); hx.Add(hd.Item2.X + clear);
            hy.Add(hd.Item2.Y - clear); hy.Add(hd.Item2.Y + clear);
        }
        var locs = new Dictionary<Dimension, XYZ>();
        foreach (var d in dims)
        {
            XYZ p, q;
            // Only aligned dimensions yield measured points; any other dimension type aborts the
            // command.
            if (!KtDimPoints(d, out p, out q))
            { c.Note("DIM LTC không nằm ngang / dọc. Chọn riêng lưới vuông góc."); yield break; }
            var dp = d.DefinitionPoint;
            // For a horizontal dimension, the side is kept from where the definition point
            // currently lies relative to the measured points. With heads at y = 0 and y = 6000 and
            // clear = 800, a dimension below goes to y = -800 - 1000 = -1800, and one above goes
            // to 6800 + 1000 = 7800. The new position is centred on the measured span.
            if (Math.Abs(p.Y - q.Y) <= 0.1)
            {
                double sign = dp.Y < p.Y ? -1 : 1;
                dp = new XYZ((p.X + q.X) / 2, (sign < 0 ? hy.Min() : hy.Max()) + sign * off, 0);
            }
            else if (Math.Abs(p.X - q.X) <= 0.1)
            {
                // The vertical case mirrors the horizontal one, using the x extents and the
                // midpoint in y.
                double sign = dp.X < p.X ? -1 : 1;
                dp = new XYZ((sign < 0 ? hx.Min() : hx.Max()) + sign * off, (p.Y + q.Y) / 2, 0);
            }
            else { c.Note("DIM LTC không nằm ngang / dọc. Chọn riêng lưới vuông góc."); yield break; }
            locs[d] = dp;
        }
        // The locked-layer test runs after all computations but before the editor session opens,
        // so a locked entity leaves the drawing untouched.
        if (sel.Any(KtLocked)) { c.Note("Có đối tượng trên lớp khóa. Chưa sửa đối tượng nào."); yield break; }
        // All edits are bracketed by Begin and End, and the finally block makes End run even if
        // one of the edits throws.
        c.Ed.Begin("Sửa lưới trục LTC");
        try
        {
            KtNetSync(c, KtGroupOf(doc, 3), true, false, new[] { "KT-TRUC", "KT-KYHIEU", "KT-TENTRUC", "KT-DIM" });
            var trc = KtWalls.EnsureLayer(doc, "KT-TRUC");
            var kyh = KtWalls.EnsureLayer(doc, "KT-KYHIEU");
            var ten = KtWalls.EnsureLayer(doc, "KT-TENTRUC");
            var dly = KtWalls.EnsureLayer(doc, "KT-DIM");
            TextStyle kts;
            // The KT-TEXT style is created, with an Arial font and width factor 1, only when the
            // document lacks it.
            if (!doc.TextStyles.TryGetValue("KT-TEXT", out kts))
            { kts = new TextStyle("KT-TEXT") { Filename = "arial.ttf", Width = 1 }; doc.TextStyles.Add(kts); }
            LineType byl; doc.LineTypes.TryGetValue("ByLayer", out byl);
            // toLay moves an entity to the given layer and makes colour, lineweight and linetype
            // follow that layer; the linetype is set only when a ByLayer linetype exists. Axes
            // receive a linetype scale equal to S, while every other entity gets 1.
            Action<Entity, Layer, double> toLay = (e, l, lts) =>
            { e.Layer = l; e.Color = ACadSharp.Color.ByLayer; if (byl != null) e.LineType = byl; e.LineWeight = LineWeightType.ByLayer; e.LineTypeScale = lts; };
            c.Ed.EditProps(lines.Cast<Entity>().ToList(), e =>
            {
                // Endpoints come from the ends map computed before the session, keyed by the same
                // Line instance.
                var ln = (Line)e; ln.StartPoint = ends[ln][0]; ln.EndPoint = ends[ln][1];
                toLay(e, trc, S);
            }, "Trục");
            c.Ed.EditProps(heads.Select(t => (Entity)t.Item1).ToList(), e =>
            { ((Circle)e).Radius = r; toLay(e, kyh, 1); }, "Đầu trục");
            c.Ed.EditProps(texts.Cast<Entity>().ToList(), e =>
            { var x = (TextEntity)e; x.Height = h; x.Style = kts; toLay(e, ten, 1); }, "Tên trục");
            // Each head gets an inner circle of radius r - ring. It also gets four ticks at 0°,
            // 90°, 180° and 270°, running from the head circle out to clear, which is where the
            // axes were trimmed.
            var rings = new List<Entity>();
            foreach (var hd in heads)
            {
                var cc = hd.Item2;
                rings.Add(new Circle { Center = cc, Radius = r - ring, Layer = kyh });
                foreach (double a in new[] { 0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
                    rings.Add(new Line
                    {
                        StartPoint = new XYZ(cc.X + r * Math.Cos(a), cc.Y + r * Math.Sin(a), 0),
                        EndPoint = new XYZ(cc.X + clear * Math.Cos(a), cc.Y + clear * Math.Sin(a), 0),
                        Layer = kyh
                    });
            }
            c.Ed.AddEntities(rings, "Vòng đầu trục");
            // The style is obtained once for scale S and shared by all grid dimensions.
            var st = KtDims.EnsureStyle(doc, S);
            c.Ed.EditProps(dims.Cast<Entity>().ToList(), e =>
            {
                var d = (Dimension)e;
                toLay(e, dly, 1);
                d.Style = st;
                Kx.Remove(d, "ACAD");
                // Clearing the text override and the user-defined text location lets the measured
                // value and default placement apply again. The definition point is then taken from
                // locs.
                d.Text = "";
                d.IsTextUserDefinedLocation = false;
                d.DefinitionPoint = locs[d];
                // Geometry is regenerated only when DimGen reports it can be.
                if (DimGen.CanRebuild(d)) DimGen.Rebuild(d);
            }, "DIM lưới trục");
        }
        finally { c.Ed.End(); }
        c.Note("Đã sửa " + lines.Count + " trục, " + heads.Count + " đầu trục, " + dims.Count + " DIM. Lệnh vẽ mới: LUOIKT.");
    }

    /// <summary>
    /// Succeeds only for aligned dimensions and returns their first and second measured points. For
    /// any other type both outputs stay default and the method returns false.
    /// </summary>
    static bool KtDimPoints(Dimension d, out XYZ p, out XYZ q)
    {
        p = q = default(XYZ);
        var a = d as DimensionAligned;
        if (a == null) return false;
        p = a.FirstPoint; q = a.SecondPoint;
        return true;
    }

    // --- chi tiết bể phốt / bể nước ngầm ---
    static void RegKtTank()
    {
        // Kind 0 is the septic tank and kind 1 the underground water tank; one command body
        // handles both.
        Reg("CTBP", "CHI TIẾT BỂ PHỐT", "CTBP", c => KtTankCmd(c, 0));
        Reg("CTBN", "CHI TIẾT BỂ NƯỚC NGẦM", "CTBN", c => KtTankCmd(c, 1));
    }

    static IEnumerable<Ask> KtTankCmd(ScriptCtx c, int kind)
    {
        double S = KtDims.Scale(c.Doc);
        var p = TorvoLia.TankP.Defaults(kind);
        // When a UI is available, the modal TankForm supplies the parameters; otherwise TankAsk
        // prompts with simple fields. A cancel in either path ends the command.
        if (Dlg.HasUi)
        {
            using (var f = new TankForm(S, kind))
            {
                if (!Dlg.ShowModal(f).GetValueOrDefault()) yield break;
                p = f.P;
            }
        }
        else
        {
            p = TankAsk(p, S);
            if (p == null) yield break;
        }
        // The picked point becomes the lower-left corner, and an empty pick ends the command.
        yield return c.Point("điểm đặt chi tiết bể (góc trái dưới)");
        if (c.R.None) yield break;
        double bx = c.R.X, by = c.R.Y;
        List<Entity> ents;
        string summ;
        // A build failure is reported and ends the command before any editor session opens.
        try { ents = KtTank.Build(c.Doc, p, S, bx, by, out summ); }
        catch (Exception e) { c.Note("Lỗi vẽ chi tiết bể: " + e.Message); yield break; }
        // A fresh id is tagged onto the new entities. Put stores it together with the KtTank.Input
        // string of kind, spec and base point, which KtTankEdit later parses back.
        string id = KtStair.NewId(c.Doc);
        KtStair.Tag(ents, id);
        c.Ed.Begin(kind == 0 ? "Chi tiết bể phốt" : "Chi tiết bể nước");
        try
        {
            c.Ed.AddEntities(ents, "Chi tiết bể");
            KtStair.Put(c.Ed, id, "BE", KtTank.Input(p.Kind, p.Spec(), bx, by), S, ents, bx, by, null, null);
        }
        finally { c.Ed.End(); }
        c.Note(summ);
    }

    static TorvoLia.TankP TankAsk(TorvoLia.TankP p, double S)
    {
        // The form key depends on the tank kind, so values remembered for one kind stay apart from
        // the other.
        string id = "be" + p.Kind + "_a";
        var fs = new List<SimpleForm.Field>
        {
            SimpleForm.Field.Num("People", "Số người dùng", p.People),
            SimpleForm.Field.Num("Q", p.Kind == 0 ? "Lưu lượng nước thải (l/ng.ngđ)" : "Tiêu chuẩn dùng nước (l/ng.ngđ)", p.Q),
            SimpleForm.Field.Num("Days", p.Kind == 0 ? "Thời gian lưu nước (ngày)" : "Số ngày dự trữ", p.Days),
            SimpleForm.Field.Num("Vmin", "Dung tích tối thiểu (m³)", p.Vmin),
        };
        if (p.Kind == 0)
        {
            // Pick index 0 means two chambers and any other index means three, matching the
            // mapping applied when the answer is read back.
            fs.Add(SimpleForm.Field.Pick("Cham", "Số ngăn", p.Cham == 2 ? 0 : 1, "2 ngăn", "3 ngăn"));
            fs.Add(SimpleForm.Field.Pick("Layout", "Bố trí ngăn", p.Layout, TorvoLia.TankP.Layouts));
        }
        fs.Add(SimpleForm.Field.Pick("WallMat", "Tường bể", p.WallMat, TorvoLia.TankP.Walls));
        fs.Add(SimpleForm.Field.Num("B", "Rộng lòng bể (mm)", p.B));
        fs.Add(SimpleForm.Field.Num("Hn", "Chiều sâu nước (mm)", p.Hn));
        fs.Add(SimpleForm.Field.Num("Tw", "Tường dày (mm)", p.Tw));
        fs.Add(SimpleForm.Field.Num("Zc", "Cao độ nắp (mm)", p.Zc));
        fs.Add(SimpleForm.Field.Num("Scale", "Tỉ lệ chi tiết 1:", p.Scale > 0 ? p.Scale : 50));
        var v = SimpleForm.Ask(p.Kind == 0 ? "Chi tiết bể phốt" : "Chi tiết bể nước ngầm", id, fs.ToArray(),
            "Dung tích tự tính theo số người; kích thước ngăn tự tính (sửa sau bằng SCT trên bản vẽ).", "Vẽ");
        if (v == null) return null;
        // Checked runs on the incoming parameters first, and the form values are then written onto
        // its result.
        var q = p.Checked(new List<string>());
        // The number of users is truncated to an integer.
        q.People = (int)v.N("People", p.People);
        q.Q = v.N("Q", p.Q);
        q.Days = v.N("Days", p.Days);
        q.Vmin = v.N("Vmin", p.Vmin);
        if (p.Kind == 0) { q.Cham = v.I("Cham") == 0 ? 2 : 3; q.Layout = v.I("Layout"); }
        q.WallMat = v.I("WallMat");
        q.B = v.N("B", p.B);
        q.Hn = v.N("Hn", p.Hn);
        q.Tw = v.N("Tw", p.Tw);
        q.Zc = v.N("Zc", p.Zc);
        // The scale falls back to 50, the same default the form shows when the stored scale is not
        // positive.
        q.Scale = v.N("Scale", 50);
        // Auto is switched on before the final Checked call.
        q.Auto = true;
        return q.Checked(new List<string>());
    }

    static IEnumerable<Ask> KtTankEdit(ScriptCtx c, KtStair.ViewRec v)
    {
        int kind; string spec; double x0, y0;
        // The stored input string yields kind, spec and base point; if it cannot be parsed,
        // nothing is redrawn.
        if (!KtTank.ParseInput(v.Input, out kind, out spec, out x0, out y0)) { c.Note("Không đọc được thông số bể " + v.Id + "."); yield break; }
        // The anchor shift moves the base point by the anchor's displacement, so the rebuilt
        // detail lands where the old one currently is.
        var sh = KtStair.AnchorShift(c.Doc, v);
        x0 += sh.X; y0 += sh.Y;
        var p = KtTank.Parse(spec);
        // The scale stored with the view record wins; the document scale is used only when the
        // stored one is not positive.
        double S = v.Scale > 0 ? v.Scale : KtDims.Scale(c.Doc);
        if (Dlg.HasUi)
        {
            using (var f = new TankForm(S, p.Kind))
            {
                // The form is preset with the parsed parameters so the user edits the existing
                // values.
                f.Preset(p);
                if (!Dlg.ShowModal(f).GetValueOrDefault()) yield break;
                p = f.P;
            }
        }
        else
        {
            p = TankAsk(p, S);
            if (p == null) yield break;
        }
        string summ;
        List<Entity> fresh;
        try { fresh = KtTank.Build(c.Doc, p, S, x0, y0, out summ); }
        catch (Exception e) { c.Note("Lỗi vẽ chi tiết bể: " + e.Message); yield break; }
        // Old entities are found by the handles recorded in the view, and handles no longer in the
        // document are simply not matched.
        var hs = new HashSet<ulong>(v.Handles);
        var old = c.Doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
        // The rebuilt entities reuse the old id, and Put rewrites that record with the new input
        // string.
        KtStair.Tag(fresh, v.Id);
        c.Ed.Begin("Sửa chi tiết bể");
        try
        {
            // Deletion happens only when some old entity still exists; the new detail is added
            // either way.
            if (old.Count > 0) c.Ed.Delete(old);
            c.Ed.AddEntities(fresh, "Chi tiết bể");
            KtStair.Put(c.Ed, v.Id, "BE", KtTank.Input(p.Kind, p.Spec(), x0, y0), S, fresh, x0, y0, null, null);
        }
        finally { c.Ed.End(); }
        c.Note("Đã vẽ lại chi tiết bể " + v.Id + ". " + summ);
    }

    // --- tiện ghi + đầu trục hai vòng ---
    static void RegKtUtil()
    {
        Reg("TCD", "TỔNG CHIỀU DÀI", "TCD TONGCHIEUDAI", KtSumLength);
        Reg("TDT", "TỔNG DIỆN TÍCH", "TDT TONGDIENTICH", KtSumArea);
        Reg("DSO", "ĐÁNH SỐ NHANH", "DSO DANHSO", KtNumbering);
        Reg("BYL", "ĐƯA VỀ BYLAYER", "BYL BYLAYER", KtByLayer);
        Reg("GLAY", "GÁN LỚP KT", "GLAY GANLAYER", KtAssignLayer);
        Reg("GCH", "GHI CHÚ", "GCH GHICHU", KtNote);
        Reg("DTRUC", "ĐẦU TRỤC HAI VÒNG", "DTRUC DAUTRUC", KtAxisHead);
        Reg("HTG", "HATCH HÀNG LOẠT", "HTG HATCHLOAT", KtBatchHatch);
    }

    /// <summary>
    /// Formats with exactly n decimals in the KCI culture; for example, KNum(3.14159, 2) gives
    /// "3.14".
    /// </summary>
    static string KNum(double x, int n) { return x.ToString("F" + n, KCI); }

    /// <summary>
    /// The preferred note style falls back in order through KT-TEXT, DALMERIX and Standard. Null keeps
    /// the text's own default style.
    /// </summary>
    static TextStyle KtNoteStyle(CadDocument doc)
    {
        TextStyle s;
        if (doc.TextStyles.TryGetValue("KT-TEXT", out s)) return s;
        if (doc.TextStyles.TryGetValue("DALMERIX", out s)) return s;
        return doc.TextStyles.TryGetValue("Standard", out s) ? s : null;
    }

    /// <summary>
    /// Builds a note text on the given layer, creating the layer if needed; a null string becomes
    /// empty.
    /// </summary>
    static TextEntity KtText(CadDocument doc, double x, double y, string s, double h, bool center, string layer = "KT-GHICHU")
    {
        // The insert and alignment points are both set to p, so a centred text stays on the picked
        // point once its alignment is switched.
        var p = new XYZ(x, y, 0);
        var t = new TextEntity { Value = s ?? "", Height = h, InsertPoint = p, AlignmentPoint = p, Layer = KtWalls.EnsureLayer(doc, layer) };
        var st = KtNoteStyle(doc);
        if (st != null) t.Style = st;
        if (center)
        {
            t.HorizontalAlignment = TextHorizontalAlignment.Center;
            t.VerticalAlignment = TextVerticalAlignmentType.Middle;
        }
        return t;
    }

    /// <summary>Chọn điểm → ghi chuỗi kết quả lên bản vẽ (bỏ qua = không ghi).</summary>
    static IEnumerable<Ask> KtPutResult(ScriptCtx c, string s)
    {
        // The note height is 2.5 units times the drawing scale, so it is 250 model units at 1:100.
        double h = 2.5 * KtDims.Scale(c.Doc);
        var a = c.Point("điểm ghi \"" + s + "\" lên bản vẽ (Enter = không ghi)");
        // While the point is being picked, the tip shows the string that will be written.
        a.Tip = (px, py) => s;
        yield return a;
        // Pressing Enter or giving an empty pick leaves the drawing unchanged.
        if (c.R.None) yield break;
        c.Ed.AddEntities(new List<Entity>
            { KtText(c.Doc, c.R.X, c.R.Y, s, h, true, "KT-GHICHU") }, "Ghi kết quả");
    }
}
