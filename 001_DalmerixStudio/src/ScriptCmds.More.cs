using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lệnh: vòng tròn đẳng cự, vát góc hai đường, cỡ chữ DIM, lỗ trong sàn phác, tham số block động,
/// sửa vách kính, nét / lớp KT theo nhóm nét, khối lượng theo bản vẽ đã liên kết, áp lưới trục chung.</summary>
public static partial class ScriptCmds
{
    /// <summary>ELLIPSE I: vòng tròn đẳng cự trên mặt đẳng cự hiện hành (tâm, rồi bán kính hoặc D = đường kính).</summary>
    static IEnumerable<Ask> IsoCircleCmd(ScriptCtx c)
    {
        yield return c.Point("tâm vòng tròn đẳng cự");
        if (c.R.None) yield break;
        double cx = c.R.X, cy = c.R.Y, ang = c.C.DraftFrame.Ang;
        int plane = c.C.IsoPlane;
        var ask = c.Number("bán kính vòng tròn đẳng cự hoặc [D đường kính]", c.Mem("r", 1000), new XY(cx, cy), true, false, "D");
        ask.Rubber = (x, y) => Curves.Of(IsoCircle(cx, cy, D(cx, cy, x, y), plane, ang), out _);
        yield return ask;
        if (c.R.None) yield break;
        double r = c.R.Num;
        if (c.R.Is("D"))
        {
            yield return c.Number("đường kính vòng tròn đẳng cự", 2 * c.Mem("r", 1000), new XY(cx, cy), true, false);
            if (c.R.None) yield break;
            r = c.R.Num / 2;
        }
        if (!(r > 1e-9)) { c.Note("Bán kính phải lớn hơn 0"); yield break; }
        c.SetMem("r", r);
        c.Ed.AddEntities(new List<Entity> { OnLayer(c, IsoCircle(cx, cy, r, plane, ang)) }, "Vòng tròn đẳng cự");
        c.Note("Đã vẽ vòng tròn đẳng cự R " + F(r) + " trên mặt " + IsoName(plane));
    }

    /// <summary>Vát góc hai đường: mỗi đường giữ phía điểm bấm, rút tới điểm vát cách giao điểm d1 / d2 (hoặc d1 và góc
    /// <paramref name="angDeg"/> so với đường thứ nhất khi khác NaN), thêm đường vát; null = được.</summary>
    static string DoChamfer(CadEditor ed, Line l1, XY q1, Line l2, XY q2, double d1, double d2, double angDeg)
    {
        if (ReferenceEquals(l1, l2)) return "Chọn hai đường khác nhau";
        var a = Seg.Line(l1.StartPoint.X, l1.StartPoint.Y, l1.EndPoint.X, l1.EndPoint.Y);
        var b = Seg.Line(l2.StartPoint.X, l2.StartPoint.Y, l2.EndPoint.X, l2.EndPoint.Y);
        var xs = Curves.IntersectInf(a, b);
        if (xs.Count == 0) return "Hai đường song song — không vát được";
        var X = xs[0];
        // Hướng từ giao điểm về phía điểm bấm (phía giữ lại của mỗi đường).
        XY Dir(Seg s, XY q)
        {
            var u = s.Dir(0);
            return (q.X - X.X) * u.X + (q.Y - X.Y) * u.Y >= 0 ? u : new XY(-u.X, -u.Y);
        }
        XY u1 = Dir(a, q1), u2 = Dir(b, q2);
        double th = Math.Acos(Math.Max(-1, Math.Min(1, u1.X * u2.X + u1.Y * u2.Y)));
        if (th < 1e-9 || Math.PI - th < 1e-9) return "Hai đường song song — không vát được";
        if (!double.IsNaN(angDeg))
        {
            // Tam giác giao điểm – điểm vát 1 – điểm vát 2: góc tại giao điểm th, tại điểm vát 1 là góc vát.
            double al = Math.Abs(angDeg) * Math.PI / 180, rest = Math.PI - th - al;
            if (al < 1e-9 || rest < 1e-9) return "Góc vát không cắt được đường thứ hai";
            d2 = d1 * Math.Sin(al) / Math.Sin(rest);
        }
        var t1 = new XY(X.X + u1.X * d1, X.Y + u1.Y * d1);
        var t2 = new XY(X.X + u2.X * d2, X.Y + u2.Y * d2);
        // Đầu mút nằm phía giữ (xa giao điểm hơn theo hướng giữ) ở lại; đầu kia dời tới điểm vát.
        bool KeepStart(Line l, XY u) => (l.StartPoint.X - X.X) * u.X + (l.StartPoint.Y - X.Y) * u.Y
                                        >= (l.EndPoint.X - X.X) * u.X + (l.EndPoint.Y - X.Y) * u.Y;
        bool s1 = KeepStart(l1, u1), s2 = KeepStart(l2, u2);
        ed.Begin(d1 > 0 || d2 > 0 ? "Vát góc (CHAMFER)" : "Nối góc (CHAMFER)");
        try
        {
            ed.EditProps(new Entity[] { l1 }, x => { if (s1) l1.EndPoint = new(t1.X, t1.Y, l1.EndPoint.Z); else l1.StartPoint = new(t1.X, t1.Y, l1.StartPoint.Z); }, "Vát góc");
            ed.EditProps(new Entity[] { l2 }, x => { if (s2) l2.EndPoint = new(t2.X, t2.Y, l2.EndPoint.Z); else l2.StartPoint = new(t2.X, t2.Y, l2.StartPoint.Z); }, "Vát góc");
            if (d1 > 0 || d2 > 0)
            {
                var bevel = new Line { StartPoint = new(t1.X, t1.Y, 0), EndPoint = new(t2.X, t2.Y, 0) };
                DraftOps.CopyProps(l1, bevel);
                ed.AddEntities(new List<Entity> { bevel }, "Đường vát");
            }
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>CCDIM: cỡ chữ (mm giấy) cho các DIM đã chọn, ghi đè DIMTXT rồi dựng lại hình.</summary>
    static IEnumerable<Ask> DimTextSize(ScriptCtx c)
    {
        yield return c.Select("chọn DIM cần đổi cỡ chữ rồi Enter");
        var dims = (c.R.Sel ?? new List<Entity>()).OfType<Dimension>().ToList();
        if (dims.Count == 0) { c.Note("Không có DIM nào trong các đối tượng chọn."); yield break; }
        yield return c.Number("cao chữ DIM (mm giấy)", c.Mem("h", 2.5));
        if (c.R.None) yield break;
        double h = c.R.Num;
        if (!(h > 0)) { c.Note("Cao chữ phải lớn hơn 0"); yield break; }
        if (dims.Any(KtLocked)) { c.Note("Có đối tượng trên lớp khóa. Chưa sửa đối tượng nào."); yield break; }
        c.SetMem("h", h);
        var set = new Dictionary<int, object> { [140] = h };
        int bad = 0, n = c.Ed.EditProps(dims, e =>
        {
            var dm = (Dimension)e;
            DimSetOverrides(dm, set);
            if (DimGen.CanRebuild(dm)) DimGen.Rebuild(dm); else bad++;
        }, "Cỡ chữ DIM");
        c.Note("Đã đặt cao chữ " + F(h) + " mm giấy cho " + n + " DIM" + (bad > 0 ? " (" + bad + " DIM loại chưa dựng lại hình)" : "") + ".");
    }

    /// <summary>LOSAN: lỗ trong một sàn phác — T thêm lỗ (vẽ biên hoặc chọn đa tuyến kín, Enter = xong), X xóa các lỗ.</summary>
    static IEnumerable<Ask> FloorHoleCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn sàn phác (SANPHAC)", e => KtArch2.FloorOf(e) != null ? null : "không phải sàn phác");
        if (c.R.None || c.R.Ent is not LwPolyline fl) yield break;
        var old = KtArch2.HolesOf(c.Doc, fl);
        yield return c.Key("lỗ trong sàn [T thêm lỗ / B bỏ lỗ / X xóa " + old.Count + " lỗ đang có] <T>", "T B X", "T");
        if (c.R.Is("B"))
        {
            // B releases picked holes: each outline stays as a plain polyline.
            int nb = 0;
            while (true)
            {
                yield return c.Pick("chọn lỗ cần bỏ (đa tuyến giữ lại; Enter = xong)", e => old.Contains(e) ? null : "không phải lỗ của sàn này");
                if (c.R.None || c.R.Ent == null) break;
                c.Ed.EditProps(new[] { c.R.Ent }, x => Kx.Remove(x, KtArch2.HoleApp), "Bỏ lỗ trong sàn");
                nb++;
            }
            c.Note("Đã bỏ " + nb + " lỗ — sàn còn " + F(KtArch2.NetArea(c.Doc, fl)) + " m²");
            yield break;
        }
        if (c.R.Is("X"))
        {
            if (old.Count > 0) c.Ed.Delete(old);
            c.Note("Đã xóa " + old.Count + " lỗ — sàn còn " + F(KtArch2.NetArea(c.Doc, fl)) + " m²");
            yield break;
        }
        var ly = KtWalls.EnsureLayer(c.Doc, "KT-SANPHAC");
        int n = 0;
        while (true)
        {
            var got = new List<LwPolyline>(); var nw = new List<bool>();
            foreach (var a in BoundaryInput(c, got, nw, true)) yield return a;
            if (got.Count == 0) break;
            var h = got[0];
            if (nw[0]) { h.Layer = ly; Kx.Set(h, KtArch2.HoleApp, fl.Handle); c.Ed.AddEntities(new List<Entity> { h }, "Lỗ trong sàn"); }
            else c.Ed.EditProps(new Entity[] { h }, x => { x.Layer = ly; Kx.Set(x, KtArch2.HoleApp, fl.Handle); }, "Lỗ trong sàn");
            n++;
        }
        c.Note("Đã thêm " + n + " lỗ — sàn còn " + F(KtArch2.NetArea(c.Doc, fl)) + " m²");
    }

    /// <summary>BPARAMETER: thêm tham số vào block động đang sửa (BEDIT).</summary>
    static IEnumerable<Ask> BParameterCmd(ScriptCtx c)
    {
        var m = DynM(c); if (m == null) yield break;
        yield return c.Key("tham số [T tuyến tính / D điểm / C cực / XY / X xoay / L lật / H hiển thị]", "T D C XY X L H", "T");
        if (c.R.None || c.R.Key == null) yield break;
        string k = c.R.Key.ToUpperInvariant();
        yield return c.Point(k == "D" || k == "H" ? "vị trí tham số" : "điểm đầu tham số");
        if (c.R.None) yield break;
        var p1 = c.R.P; var p2 = p1;
        if (k != "D" && k != "H")
        {
            yield return c.Point("điểm cuối tham số", p1);
            if (c.R.None) yield break;
            p2 = c.R.P;
        }
        yield return c.Text("nhãn tham số (Enter = tự đặt)", "");
        string lab = c.R.None ? "" : (c.R.Text ?? "").Trim(), lab2 = "";
        double inc = 0;
        if (k == "XY" || k == "C")
        {
            yield return c.Text(k == "XY" ? "nhãn chiều thứ hai (Enter = tự đặt)" : "nhãn góc (Enter = tự đặt)", "");
            lab2 = c.R.None ? "" : (c.R.Text ?? "").Trim();
        }
        if (k is "T" or "XY" or "C" or "X")
        {
            yield return c.Number("bước tăng (0 = tự do)", 0);
            if (!c.R.None) inc = Math.Abs(c.R.Num);
        }
        string err = k switch
        {
            "D" => DynAuthor.AddPoint(c.Ed, m, p1, lab),
            "H" => DynAuthor.AddVis(c.Ed, m, p1, lab, "Trạng thái 1"),
            "C" => DynAuthor.AddPolar(c.Ed, m, p1, p2, lab, lab2, inc, 0),
            "XY" => DynAuthor.AddXY(c.Ed, m, p1, p2, lab, lab2, inc),
            "X" => DynAuthor.AddRotation(c.Ed, m, p1, p2, lab, inc),
            "L" => DynAuthor.AddFlip(c.Ed, m, p1, p2, lab),
            _ => DynAuthor.AddLinear(c.Ed, m, p1, p2, lab, inc, 0, 0),
        };
        c.Note(err ?? "Đã thêm tham số — các tham số:\n" + PListText(DynAuthor.Params(m)));
    }

    /// <summary>SUAVK: sửa vách kính mặt dựng đã chọn (cao, lưới, đố, chân, cửa, hàng đặc, nhúng tường).</summary>
    static IEnumerable<Ask> KtCurtainEditCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn vách kính mặt dựng (VKMD)", e => KtElems.CurtainOf(e) == null ? "Không phải vách kính" : null);
        if (c.R.None || c.R.Ent == null) yield break;
        var host = c.R.Ent;
        var cw = KtElems.CurtainOf(host);
        SimpleForm.NoMemOnce = true;
        var v = SimpleForm.Ask("Vách kính mặt dựng", "suavk", new[] {
            SimpleForm.Field.Num("h", "Chiều cao (mm)", cw.H),
            SimpleForm.Field.Num("du", "Khoảng lưới đứng (mm)", cw.Du),
            SimpleForm.Field.Num("dv", "Khoảng lưới ngang (mm)", cw.Dv),
            SimpleForm.Field.Num("mw", "Đố rộng (mm)", cw.Mw),
            SimpleForm.Field.Num("md", "Đố sâu (mm)", cw.Md),
            SimpleForm.Field.Num("z0", "Cao độ chân so với sàn (mm)", cw.Z0),
            SimpleForm.Field.Num("doorh", "Cao ô cửa (mm)", cw.DoorH),
            SimpleForm.Field.Num("solid", "Số hàng dưới là ô đặc", cw.Solid),
            SimpleForm.Field.Text("doors", "Ô là cửa (chỉ số, cách nhau dấu phẩy)", string.Join(",", cw.Doors)),
            SimpleForm.Field.Pick("embed", "Nhúng vào tường", cw.NoEmbed ? 1 : 0, "Có", "Không") },
            "Như Curtain Wall Type của Revit; áp dụng cho vách đã chọn.", "Áp dụng");
        if (v == null) yield break;
        cw.H = Math.Max(300, v.N("h", cw.H)); cw.Du = Math.Max(200, v.N("du", cw.Du)); cw.Dv = Math.Max(200, v.N("dv", cw.Dv));
        cw.Mw = Math.Max(20, v.N("mw", cw.Mw)); cw.Md = Math.Max(30, v.N("md", cw.Md)); cw.Z0 = v.N("z0", cw.Z0);
        cw.DoorH = Math.Max(1800, v.N("doorh", cw.DoorH)); cw.Solid = Math.Max(0, (int)v.N("solid", cw.Solid));
        cw.Doors = v.S("doors").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out int i) ? i : -1).Where(i => i >= 0).Distinct().ToList();
        cw.NoEmbed = v.I("embed") == 1;
        c.Ed.EditProps(new[] { host }, e => KtElems.SetCurtain(e, cw), "Sửa vách kính");
        c.Note("Đã sửa vách kính: cao " + Fm(cw.H) + ", lưới " + Fm(cw.Du) + " × " + Fm(cw.Dv) + ", đố " + Fm(cw.Mw) + " × " + Fm(cw.Md)
            + (cw.Doors.Count > 0 ? ", " + cw.Doors.Count + " ô cửa" : "") + " (khung 3D cập nhật).");
    }

    /// <summary>Lớp KT theo nhóm nét g (màu, nét, kiểu đường của <see cref="KtLayerRow"/>): lớp thiếu thì tạo, update = ghi lại
    /// cả lớp đã có; objects = đưa đối tượng trên các lớp đó về ByLayer. only = chỉ các lớp này. Trả (số lớp, số đối tượng,
    /// số đối tượng bỏ qua vì lớp khóa).</summary>
    static int[] KtNetSync(ScriptCtx c, int g, bool update, bool objects, string[] only = null)
    {
        var doc = c.Doc;
        var names = only ?? KtWalls.KtLayerNames;
        var lays = new List<Tuple<Layer, Color, LineType, LineWeightType>>();
        foreach (var n in names)
        {
            bool had = doc.Layers.Contains(n);
            if (had && !update) continue;
            var L = KtWalls.EnsureLayer(doc, n);
            KtLayerRow(n, g, out short aci, out int lw, out string lt);
            var ltl = lt == "Continuous" ? (doc.LineTypes.TryGetValue("Continuous", out var t) ? t : null) : KtWalls.EnsureLinetype(doc, lt);
            lays.Add(Tuple.Create(L, new Color(aci), ltl, (LineWeightType)(short)lw));
        }
        var before = lays.Select(t => Tuple.Create(t.Item1, t.Item1.Color, t.Item1.LineType, t.Item1.LineWeight)).ToList();
        Action<List<Tuple<Layer, Color, LineType, LineWeightType>>> apply = ls =>
        {
            foreach (var x in ls) { x.Item1.Color = x.Item2; if (x.Item3 != null) x.Item1.LineType = x.Item3; x.Item1.LineWeight = x.Item4; }
        };
        if (lays.Count > 0) c.Ed.RunFn("Lớp KT", () => apply(lays), () => apply(before), new List<Entity>());
        int nObj = 0, nLocked = 0;
        if (objects)
        {
            var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            var onLay = doc.Entities.Where(e => e.Layer != null && set.Contains(e.Layer.Name)).ToList();
            nLocked = onLay.Count(KtLocked);
            var todo = onLay.Where(e => !KtLocked(e) && (!e.Color.IsByLayer || e.LineWeight != LineWeightType.ByLayer)).ToList();
            nObj = c.Ed.EditProps(todo, e => { e.Color = Color.ByLayer; e.LineWeight = LineWeightType.ByLayer; }, "Đối tượng KT về ByLayer");
        }
        return new[] { lays.Count, nObj, nLocked };
    }

    /// <summary>KLKT theo các bản vẽ đã liên kết (LKBV): mỗi bản vẽ tính trong vùng của nó, chỉ các công việc nó nói tới;
    /// gom lại rồi xuất Excel (update = cập nhật sổ đã xuất).</summary>
    static IEnumerable<Ask> KlBanve(ScriptCtx c, List<KtDg.Link> all, bool update)
    {
        var items = new List<KtXlsx.Item>();
        c.Ed.Begin("Khối lượng kiến trúc KLKT");
        try
        {
            AdoptCopiesRun(c.Ed);
            foreach (var lk in all)
            {
                var kc = new KtKl.Ctx(c.Doc) { Box = lk.Box };
                KtDg.Data data;
                try { data = KtDg.ForOrders(kc, c.Ed, lk.Ords); }
                catch (KtQty.Fail fe) { c.Note(lk.Name + ": " + fe.Message); continue; }
                DgErrs(c, data);
                items.AddRange(KtDg.XlsxItems(data.Secs, s => lk.Name));
            }
        }
        finally { c.Ed.End(); }
        int nu = KtDg.Untitled(c.Doc, all);
        if (nu > 0) c.Note(nu + " tường nằm ngoài mọi bản vẽ đã liên kết — không tính (LKBV để liên kết thêm).");
        KtXlsxSave(c, items, all.Count + " bản vẽ đã liên kết", "", update);
        yield break;
    }

    /// <summary>Tầng để vẽ lưới chung: mọi tầng có vùng mặt bằng, hoặc chỉ các tầng đã có lưới chung.</summary>
    static HashSet<string> DatumScope(ScriptCtx c, Project prj, bool allRegions)
        => allRegions ? new HashSet<string>(Storeys.Get(prj).Where(t => t.HasRegion).Select(t => t.Name)) : KtDatum.GridStoreys(c.Doc);

    /// <summary>Áp lưới trục chung từ hộp thoại QLTRUC: khoảng cách / tên trục / bóng ẩn; ghi vào dự án rồi vẽ lại trên các
    /// tầng <paramref name="scope"/>. Nhận lưới cũ (adopt) thì thay các đối tượng adoptOld và báo luôn (reported).</summary>
    static string DatumGridApply(ScriptCtx c, Project prj, string sx, string nx, string sy, string ny, string hide,
        HashSet<string> scope, out bool reported, KtDatum.Grid adopt, List<Entity> adoptOld, Dictionary<string, bool> adoptKt, bool resetExt)
    {
        reported = false;
        double[] xs = Views.ParseSp(sx), ys = Views.ParseSp(sy);
        if (xs.Length == 0 && ys.Length == 0) return "QLTRUC: khoảng cách trục không hợp lệ.";
        var g = adopt ?? KtDatum.LoadGrid(prj);
        g.X = new List<double> { 0 }; foreach (var d in xs) g.X.Add(g.X[^1] + d);
        g.Y = new List<double> { 0 }; foreach (var d in ys) g.Y.Add(g.Y[^1] + d);
        g.NX = KtDatum.Names(nx, g.X.Count, false); g.NY = KtDatum.Names(ny, g.Y.Count, true);
        g.Hide = new HashSet<string>((hide ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
        if (resetExt) g.Ext.Clear();
        var err = KtDatum.StoreGrid(prj, g);
        if (err != null) return "QLTRUC: " + err + ".";
        KcCad.Save(c.Ed, prj);
        int n = KtDatum.RegenGrid(c.Ed, prj, g, scope, adoptOld, "Lưới trục chung");
        string msg = "Lưới trục chung " + g.X.Count + " × " + g.Y.Count + " trục, vẽ trên " + n + " tầng.";
        if (adoptOld != null)
        {
            reported = true;
            msg += " Đã thay " + adoptOld.Count + " đối tượng lưới cũ (" + (adoptKt?.Count(kv => kv.Value) ?? 0) + " tên trục lấy từ chữ đã vẽ).";
        }
        return msg;
    }
}
