using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Chú thích kiến trúc: mẫu khung nhìn, chú giải tường / cửa và thành phần chú giải,
/// ghi chú mã (keynote), nhãn theo trường của cấu kiện, cao độ điểm theo mô hình 3D.</summary>
public static class KtAnno5
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    const string VtKey = "dcVT:", LegendApp = "LORLEFEN_LEGENDCOMP", KeyApp = "LORLEFEN_KEYNOTE", KeyTagApp = "LORLEFEN_KNTAG",
        TagApp = "LORLEFEN_TAG", SpotApp = "LORLEFEN_SPOT";

    // ---------- mẫu khung nhìn ----------

    /// <summary>Tên các mẫu khung nhìn của dự án (khoá "dcVT:tên").</summary>
    public static List<string> Templates(TorvoLia.Project prj)
        => prj == null ? new() : prj.S.Keys.Where(k => k.StartsWith(VtKey)).Select(k => k[VtKey.Length..]).OrderBy(k => k, StringComparer.CurrentCulture).ToList();

    public static KtModelVis.ViewState Template(TorvoLia.Project prj, string name)
        => prj != null && prj.S.TryGetValue(VtKey + name, out var s) ? KtModelVis.ViewState.Parse(s.Split('~')) : new KtModelVis.ViewState();

    public static string Ser(KtModelVis.ViewState vs) => string.Join("~", vs.Lines());

    /// <summary>Áp mẫu lên trạng thái nền: giai đoạn, lọc, nhóm ẩn / hiện, bộ môn lấy theo mẫu; phương án và V/G của mẫu đè lên nền;
    /// mức chi tiết theo mẫu nếu mẫu có đặt; phương án / nhóm đang sửa giữ của nền. Nền null = chỉ mẫu.</summary>
    public static KtModelVis.ViewState ApplyTo(KtModelVis.ViewState t, KtModelVis.ViewState bas)
    {
        if (bas == null) return t.Clone();
        var v = bas.Clone();
        v.Phase = t.Phase; v.Filter = t.Filter; v.Bomon = t.Bomon;
        v.WsHide = new HashSet<string>(t.WsHide); v.WsShow = new HashSet<string>(t.WsShow);
        foreach (var kv in t.Opt) v.Opt[kv.Key] = kv.Value;
        foreach (var kv in t.Vg) v.Vg[kv.Key] = kv.Value;
        if (t.Detail >= 0) v.Detail = t.Detail;
        return v;
    }

    // ---------- số liệu cấu kiện ----------

    static List<string> Q(Entity e, string app) => Kx.Values(e, app).Select(x => Convert.ToString(x, IC) ?? "").ToList();
    static bool IsDoor(Entity e) => e is Insert && Kx.Values(e, "KT_DOOR").Count >= 5;
    static string N0(string s) => double.TryParse(s, NumberStyles.Float, IC, out var v) ? Math.Round(v).ToString(IC) : s;

    static string DoorDesc(Entity e)
    {
        var v = Q(e, "KT_DOOR");
        return (v[4] == "CUA SO" ? "CỬA SỔ " : "CỬA ĐI ") + v[0] + " " + N0(v[1]) + "X" + N0(v[2]) + " " + v[3];
    }

    static string WallDesc(Entity e)
    {
        var q = Q(e, "KT_QTY");
        return q.Count >= 4 && q[0] == "W" ? "TƯỜNG " + q[3] + " " + q[1] : null;
    }

    static int WallMat(string m) => m switch { "GACH" => 1, "BT" => 2, "BTCT" => 3, "DA" => 4, _ => 0 };

    // ---------- chú giải ----------

    static TextEntity Text(CadDocument doc, string s, double x, double y, double h, double rot = 0) => new()
    {
        Value = s, Height = h, Rotation = rot, InsertPoint = new XYZ(x, y, 0), AlignmentPoint = new XYZ(x, y, 0),
        Style = KtDoors.KtTextStyle(doc), Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU"), VerticalAlignment = TextVerticalAlignmentType.Middle
    };

    static LwPolyline Rect(CadDocument doc, double[] p)
    {
        var r = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU") };
        for (int i = 0; i + 1 < p.Length; i += 2) r.Vertices.Add(new LwPolyline.Vertex(new XY(p[i], p[i + 1])));
        return r;
    }

    /// <summary>Chú giải kiểu tường: mỗi cấu tạo (vật liệu + dày) một hàng, mẫu hatch 6h × 2h và tên; góc trái trên (x, y).</summary>
    public static List<Entity> WallLegend(CadDocument doc, double x, double y, double h, out int count)
    {
        var kinds = doc.Entities.Where(KtModel.IsWall).Select(e => Q(e, "KT_QTY")).Where(q => q.Count >= 4 && q[0] == "W")
            .Select(q => (Mat: q[3], T: q[1])).Distinct().OrderBy(k => k.Mat).ThenBy(k => k.T).ToList();
        var o = new List<Entity> { Text(doc, "CHÚ GIẢI TƯỜNG", x, y - h, 1.4 * h) };
        for (int i = 0; i < kinds.Count; i++)
        {
            double y0 = y - 3 * h - i * 3 * h;
            var box = new[] { x, y0 - 2 * h, x + 6 * h, y0 - 2 * h, x + 6 * h, y0, x, y0 };
            o.Add(Rect(doc, box));
            var ht = KtWalls.MakeHatch(doc, new[] { box }, WallMat(kinds[i].Mat), KtWalls.DefaultGap(doc), Math.PI / 4);
            if (ht != null) o.Add(ht);
            o.Add(Text(doc, "TƯỜNG " + kinds[i].Mat + " " + kinds[i].T, x + 7 * h, y0 - h, h));
        }
        count = kinds.Count;
        return o;
    }

    /// <summary>Chú giải cửa: mỗi mã cửa một hàng (mã, rộng × cao, vật liệu, loại, số bộ); góc trái trên (x, y).</summary>
    public static List<Entity> DoorLegend(CadDocument doc, double x, double y, double h, out int count)
    {
        var rows = doc.Entities.Where(IsDoor).GroupBy(e => Q(e, "KT_DOOR")[0]).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => DoorDesc(g.First()) + " — " + g.Count() + " BỘ").ToList();
        var o = new List<Entity> { Text(doc, "CHÚ GIẢI CỬA", x, y - h, 1.4 * h) };
        for (int i = 0; i < rows.Count; i++) o.Add(Text(doc, rows[i], x, y - 3 * h - i * 2 * h, h));
        count = rows.Count;
        return o;
    }

    public static bool IsLegendComp(Entity e) => Kx.Has(e, LegendApp);

    /// <summary>Mô tả của mẫu chú giải: cửa theo mã / kích thước / vật liệu, block theo tên, tường theo cấu tạo; null nếu không dùng được.</summary>
    public static string LegendDesc(CadDocument doc, Entity e)
    {
        if (e == null || IsLegendComp(e)) return null;
        if (IsDoor(e)) return DoorDesc(e);
        if (e is Insert i) return (DynBlock.Definition(i) ?? i.Block)?.Name;
        return KtModel.IsWall(e) ? WallDesc(e) : null;
    }

    /// <summary>Thành phần chú giải tại (x, y): block cùng hình (góc ang, không XDATA cấu kiện) hoặc dải tường dài len theo cấu tạo,
    /// nhãn mô tả bên dưới nếu <paramref name="label"/>. Mọi đối tượng mang LORLEFEN_LEGENDCOMP nên không vào thống kê / 3D.</summary>
    public static List<Entity> LegendComponent(CadDocument doc, Entity src, double x, double y, double ang, double len, double h, bool label, out string desc)
    {
        desc = LegendDesc(doc, src);
        var o = new List<Entity>();
        if (desc == null) return o;
        double below = 2 * h;
        if (src is Insert s)
        {
            var ins = new Insert(s.Block) { InsertPoint = new XYZ(x, y, 0), Rotation = ang, XScale = s.XScale, YScale = s.YScale, ZScale = s.ZScale, Layer = s.Layer, Color = s.Color };
            o.Add(ins);
            var b = KtDoors.InsBox(ins); if (b != null) below = y - b[1] + h;
        }
        else
        {
            var q = Q(src, "KT_QTY");
            double t = q.Count >= 6 && double.TryParse(q[5], NumberStyles.Float, IC, out var tv) && tv > 0 ? tv : 200, c = Math.Cos(ang), sn = Math.Sin(ang);
            double[] P(double u, double v) => new[] { x + u * c - v * sn, y + u * sn + v * c };
            var box = new[] { P(0, -t / 2), P(len, -t / 2), P(len, t / 2), P(0, t / 2) }.SelectMany(p => p).ToArray();
            var r = Rect(doc, box); r.Layer = src.Layer; o.Add(r);
            var ht = KtWalls.MakeHatch(doc, new[] { box }, WallMat(q[3]), KtWalls.DefaultGap(doc), Math.PI / 4);
            if (ht != null) { ht.Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU"); o.Add(ht); }
            below = t / 2 + h;
        }
        if (label) o.Add(Text(doc, desc, x, y - below - h / 2, h));
        foreach (var e in o) Kx.Set(e, LegendApp, (short)1);
        return o;
    }

    // ---------- ghi chú mã ----------

    public sealed class Keynote { public string Key, Text; }

    /// <summary>Tệp bảng ghi chú mã ("mã⇥nội dung" mỗi dòng) trong thư mục chương trình; không có thì dùng bảng mẫu.</summary>
    public const string KeynoteFile = "keynotes.txt";

    static readonly string[][] Sample =
    {
        new[] { "A.01.10", "TƯỜNG GẠCH XÂY, VỮA XM MÁC 75" }, new[] { "A.01.20", "TƯỜNG BÊ TÔNG" }, new[] { "A.01.30", "TƯỜNG BÊ TÔNG CỐT THÉP" },
        new[] { "A.01.40", "TƯỜNG ĐÁ" }, new[] { "A.02.10", "CỘT BÊ TÔNG CỐT THÉP" }, new[] { "A.03.10", "SÀN BÊ TÔNG CỐT THÉP, LÁT GẠCH" },
        new[] { "A.04.10", "TRẦN THẠCH CAO KHUNG XƯƠNG CHÌM" }, new[] { "A.05.10", "CỬA ĐI" }, new[] { "A.05.20", "CỬA SỔ" },
        new[] { "A.06.10", "LAN CAN" }, new[] { "A.07.10", "THIẾT BỊ, ĐỒ ĐẠC" },
    };

    public static List<Keynote> Keynotes()
    {
        var f = Path.Combine(AppContext.BaseDirectory, KeynoteFile);
        var rows = File.Exists(f) ? File.ReadAllLines(f).Select(l => l.Split('\t')).Where(p => p.Length >= 2 && p[0].Trim().Length > 0).ToArray() : Sample;
        return rows.Select(p => new Keynote { Key = p[0].Trim(), Text = p[1].Trim() }).ToList();
    }

    public static Keynote FindKey(List<Keynote> all, string key)
        => all.FirstOrDefault(k => string.Equals(k.Key, (key ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Mã của cấu kiện: mã đã gán (LORLEFEN_KEYNOTE), không thì mặc định theo loại (tường A.01.x0 theo vật liệu, cột A.02.10, cửa A.05, block A.07.10).</summary>
    public static string KeyOf(CadDocument doc, Entity e)
    {
        var k = Q(e, KeyApp).FirstOrDefault();
        if (!string.IsNullOrEmpty(k)) return k;
        if (IsDoor(e)) return Q(e, "KT_DOOR")[4] == "CUA SO" ? "A.05.20" : "A.05.10";
        if (KtModel.IsWall(e)) { int m = WallMat(Q(e, "KT_QTY").ElementAtOrDefault(3)); return "A.01." + (m is >= 1 and <= 4 ? m : 1) + "0"; }
        if (KtModel.IsColumn(e)) return "A.02.10";
        return e is Insert ? "A.07.10" : null;
    }

    /// <summary>Điểm neo của nhãn trên cấu kiện: điểm chèn của block, tâm khung bao với hình khác.</summary>
    public static XY? Anchor(Entity e)
    {
        if (e is Insert i) return new XY(i.InsertPoint.X, i.InsertPoint.Y);
        var b = KtModel.Box(e) ?? KtDoors.EntBox(e);
        return b == null ? null : new XY((b[0] + b[2]) / 2, (b[1] + b[3]) / 2);
    }

    /// <summary>Nhãn ghi chú mã: đường dẫn từ cấu kiện tới điểm đặt và mã trong khung; cả hai mang LORLEFEN_KNTAG (cấu kiện, mã).</summary>
    public static List<Entity> KeynoteTag(CadDocument doc, Entity e, string key, XY p, double h)
    {
        var a = Anchor(e) ?? p;
        double w = key.Length * 0.75 * h + h;
        var o = new List<Entity>
        {
            new Line { StartPoint = new XYZ(a.X, a.Y, 0), EndPoint = new XYZ(p.X, p.Y, 0), Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU") },
            Rect(doc, new[] { p.X, p.Y - h, p.X + w, p.Y - h, p.X + w, p.Y + h, p.X, p.Y + h }),
            Text(doc, key, p.X + h / 2, p.Y, h),
        };
        foreach (var x in o) Kx.Set(x, KeyTagApp, e.Handle, key);
        return o;
    }

    /// <summary>Các mã đang có nhãn trong bản vẽ, theo thứ tự mã.</summary>
    public static List<string> UsedKeys(CadDocument doc)
        => doc.Entities.OfType<TextEntity>().Where(t => Kx.Has(t, KeyTagApp)).Select(t => Q(t, KeyTagApp).ElementAtOrDefault(1) ?? "")
            .Where(k => k.Length > 0).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();

    // ---------- nhãn theo trường ----------

    public static readonly string[] TagFields = { "MA", "KICHTHUOC", "VATLIEU", "TANG", "LOP" };
    public static readonly string[] TagFieldNames = { "Mã", "Kích thước", "Vật liệu", "Tầng", "Lớp" };

    static string FieldOf(Entity e, string f)
    {
        var d = Q(e, "KT_DOOR"); var q = Q(e, "KT_QTY");
        return f switch
        {
            "MA" => d.Count > 0 ? d[0] : q.Count > 1 ? q[1] : "",
            "KICHTHUOC" => d.Count >= 3 ? N0(d[1]) + "X" + N0(d[2]) : q.Count >= 6 && q[0] == "W" ? "DÀY " + N0(q[5]) : "",
            "VATLIEU" => d.Count >= 4 ? d[3] : q.Count > 3 ? q[3] : "",
            "TANG" => q.Count > 2 ? q[2] : "",
            _ => e.Layer?.Name ?? "",
        };
    }

    /// <summary>Nhãn đọc một trường của cấu kiện tại p; mang LORLEFEN_TAG (cấu kiện, trường) để cập nhật theo.</summary>
    public static TextEntity Tag(CadDocument doc, Entity e, string field, XY p, double h)
    {
        var t = Text(doc, FieldOf(e, field), p.X, p.Y, h);
        var a = Anchor(e) ?? p;
        Kx.Set(t, TagApp, e.Handle, field, a.X, a.Y);
        return t;
    }

    /// <summary>AfterStep: nhãn của cấu kiện đã sửa đi theo điểm neo của nó và đọc lại trường; cấu kiện bị xóa thì nhãn xóa theo.</summary>
    public static void FollowTags(CadEditor ed, HashSet<Entity> touched)
    {
        var hs = new HashSet<ulong>(touched.Select(e => e.Handle));
        var gone = new List<Entity>();
        foreach (var t in ed.Doc.Entities.OfType<TextEntity>().Where(t => Kx.Has(t, TagApp) && hs.Contains(Kx.Handle(t, TagApp))).ToList())
        {
            var v = Kx.Values(t, TagApp);
            if (!ed.Doc.TryGetCadObject<CadObject>(Kx.Handle(t, TagApp), out var o) || o is not Entity e || e.Document == null) { gone.Add(t); continue; }
            string field = Convert.ToString(v.ElementAtOrDefault(1), IC) ?? "", s = FieldOf(e, field);
            var d = v.OfType<double>().ToList(); var a = Anchor(e);
            double dx = a != null && d.Count >= 2 ? a.Value.X - d[0] : 0, dy = a != null && d.Count >= 2 ? a.Value.Y - d[1] : 0;
            if (s == t.Value && Math.Abs(dx) + Math.Abs(dy) < 1e-9) continue;
            ed.EditProps(new Entity[] { t }, x =>
            {
                var te = (TextEntity)x;
                te.Value = s;
                te.InsertPoint = new XYZ(te.InsertPoint.X + dx, te.InsertPoint.Y + dy, 0); te.AlignmentPoint = new XYZ(te.AlignmentPoint.X + dx, te.AlignmentPoint.Y + dy, 0);
                if (a != null) Kx.Set(te, TagApp, e.Handle, field, a.Value.X, a.Value.Y);
            }, "Nhãn theo cấu kiện");
        }
        if (gone.Count > 0) ed.Delete(gone);
    }

    // ---------- cao độ điểm ----------

    /// <summary>Cao độ (mm) dạng "+3.600", 0 là "±0.000".</summary>
    public static string ElevText(double z)
        => Math.Abs(z) < 0.5 ? "±0.000" : (z >= 0 ? "+" : "") + (z / 1000).ToString("0.000", IC);

    static readonly HashSet<string> NotFloor = new() { "TUONG", "COT", "DAM", "CUA", "TRAN", "MAI", "LANCAN", "NOITHAT" };

    /// <summary>Cao độ mặt sàn / dốc dưới điểm mặt bằng (x, y): tầng có vùng chứa điểm, tia đứng từ trên sàn tầng
    /// (1500) xuống, mặt cao nhất mà tia gặp, bỏ qua tường, cột, dầm, cửa, trần, mái, lan can, đồ đạc; NaN nếu ngoài mọi tầng hoặc không gặp mặt nào.</summary>
    public static double SpotZ(KtLive3D m, double x, double y)
    {
        var L = m.Levels.FirstOrDefault(l => l.Box != null && x >= l.Box[0] && x <= l.Box[2] && y >= l.Box[1] && y <= l.Box[3])
             ?? (m.Levels.Count > 0 && m.Levels.All(l => l.Box == null) ? m.Levels[0] : null);
        if (L == null) return double.NaN;
        double px = x + L.Dx, py = y + L.Dy, top = L.Z0 + 1500, best = double.NaN;
        foreach (var it in m.Model.Items)
        {
            if (!it.Face || it.P == null || NotFloor.Contains(it.Cat ?? "")) continue;
            for (int k = 0; k + 8 < it.P.Length; k += 9)
            {
                double ax = it.P[k], ay = it.P[k + 1], bx = it.P[k + 3], by = it.P[k + 4], cx = it.P[k + 6], cy = it.P[k + 7];
                double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
                if (Math.Abs(den) < 1e-9) continue;                                  // mặt đứng
                double u = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / den, v = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / den, w = 1 - u - v;
                if (u < -1e-9 || v < -1e-9 || w < -1e-9) continue;
                double z = u * it.P[k + 2] + v * it.P[k + 5] + w * it.P[k + 8];
                if (z <= top && (double.IsNaN(best) || z > best)) best = z;
            }
        }
        return best;
    }

    /// <summary>Ký hiệu cao độ điểm: tam giác mũi chỉ xuống tại điểm và chữ cao độ; mang LORLEFEN_SPOT (x, y) để tính lại.</summary>
    public static List<Entity> Spot(CadDocument doc, double x, double y, double el, double h)
    {
        var tri = Rect(doc, new[] { x, y, x - h / 2, y + h, x + h / 2, y + h });
        var t = Text(doc, double.IsNaN(el) ? "?" : ElevText(el), x + h, y + 1.5 * h, h);
        var o = new List<Entity> { tri, t };
        foreach (var e in o) Kx.Set(e, SpotApp, x, y);
        return o;
    }

    /// <summary>AfterStep: ký hiệu cao độ điểm đã dời nhận điểm mới (chữ đặt tại x + h, y + 1,5 h) và tính lại cao độ ở đó.</summary>
    public static void FollowSpots(CadEditor ed, HashSet<Entity> touched)
    {
        KtLive3D m = null;
        foreach (var t in touched.OfType<TextEntity>().Where(t => t.Document != null && Kx.Values(t, SpotApp).Count >= 2).ToList())
        {
            var v = Kx.Values(t, SpotApp);
            double x = t.AlignmentPoint.X - t.Height, y = t.AlignmentPoint.Y - 1.5 * t.Height;
            if (Math.Abs(Convert.ToDouble(v[0], IC) - x) + Math.Abs(Convert.ToDouble(v[1], IC) - y) < 1e-6) continue;
            m ??= KtLive3D.BuildNoMep(ed.Doc);
            double el = SpotZ(m, x, y);
            var own = touched.Where(e => e.Document != null && Kx.Values(e, SpotApp) is { Count: >= 2 } w && w[0].Equals(v[0]) && w[1].Equals(v[1])).ToList();
            ed.EditProps(own, e => { Kx.Set(e, SpotApp, x, y); if (e is TextEntity te) te.Value = double.IsNaN(el) ? "?" : ElevText(el); }, "Cao độ điểm");
        }
    }

    /// <summary>Tính lại chữ của mọi ký hiệu cao độ điểm theo mô hình 3D (dựng mới nếu m null); trả số ký hiệu đã đổi.</summary>
    public static int RefreshSpots(CadEditor ed, KtLive3D m)
    {
        var spots = ed.Doc.Entities.OfType<TextEntity>().Where(t => Kx.Values(t, SpotApp).Count >= 2).ToList();
        if (spots.Count == 0) return 0;
        m ??= KtLive3D.BuildNoMep(ed.Doc);
        var upd = new List<(TextEntity T, string S)>();
        foreach (var t in spots)
        {
            var v = Kx.Values(t, SpotApp);
            double el = SpotZ(m, Convert.ToDouble(v[0], IC), Convert.ToDouble(v[1], IC));
            var s = double.IsNaN(el) ? "?" : ElevText(el);
            if (s != t.Value) upd.Add((t, s));
        }
        if (upd.Count == 0) return 0;
        return ed.EditProps(upd.Select(u => (Entity)u.T), e => ((TextEntity)e).Value = upd.First(u => ReferenceEquals(u.T, e)).S, "Cao độ điểm");
    }
}
