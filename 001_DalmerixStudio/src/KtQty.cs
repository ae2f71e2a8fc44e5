using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// Thông tin khối lượng của tường / cửa KT: dữ liệu KT_QTY = loại ("W" tường, "D" cửa), mã, tầng,
/// vật liệu, chiều cao, chiều dày lõi (tường) hoặc cao độ đáy ô mở (cửa); mặt trát trong KT_QPLASTER.
/// </summary>
public static partial class KtQty
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Không tính được: dữ liệu thiếu hoặc liên kết hỏng. Lời nhắn dành cho người dùng.</summary>
    public sealed class Fail : Exception { public Fail(string message) : base(message) { } }

    /// <summary>Ngữ cảnh tính trên một bản vẽ: đồ thị liên kết KT dựng một lần.</summary>
    public sealed class Ctx
    {
        public readonly CadDocument Doc;
        public readonly KtModel M;
        public Ctx(CadDocument doc) { Doc = doc; M = KtModel.Build(doc); }
    }

    /// <summary>Một cạnh mặt trát của tường: đoạn A-B, phía (I trong / O ngoài), vữa, cao, cao độ bắt đầu, dày.</summary>
    public sealed class Face
    {
        public double Ax, Ay, Bx, By, Height, Base, Thick;
        public string Kind, Material;
    }

    /// <summary>Khung một đoạn tường [X0, Y0]–[X1, Y1]; Xien = đoạn xiên, Deg = góc của nó (độ).</summary>
    public sealed class Rect
    {
        public double X0, Y0, X1, Y1, Deg;
        public bool Xien;
    }

    public static bool Locked(Entity e) => e?.Layer != null && (e.Layer.Flags & LayerFlags.Locked) != 0;

    public static List<object> Meta(Entity e) => Kx.Values(e, "KT_QTY");

    public static List<object> DoorMeta(Insert door) => Kx.Values(door, "KT_QTY");

    /// <summary>Đủ sáu trường của đúng loại: mã, tầng, vật liệu là chuỗi; chiều cao dương; trường cuối
    /// là chiều dày dương (tường) hoặc cao độ đáy không âm (cửa).</summary>
    public static bool ValidMeta(List<object> m, string kind)
    {
        if (m == null || m.Count < 6 || m[0] as string != kind) return false;
        if (!(m[1] is string) || !(m[2] is string) || !(m[3] is string)) return false;
        if (!(m[4] is double h) || !(h > 0) || !(m[5] is double x)) return false;
        return kind == "W" ? x > 0 : x >= 0;
    }

    /// <summary>Biên lõi tường KT (hoặc nguồn của tường ghép).</summary>
    public static bool WallP(Entity e) => KtModel.IsWall(e) || KtModel.IsSource(e);

    /// <summary>Cửa / ô mở KT: block có dữ liệu cửa hoặc ô mở.</summary>
    public static bool DoorP(Entity e) => e is Insert && (Kx.Has(e, "KT_DOOR") || Kx.Has(e, "KT_OPENING"));

    /// <summary>Thực thể mang thông tin khối lượng của một mảnh tường: nguồn mà KT_HOSTW trỏ tới,
    /// hoặc chính nó khi không liên kết.</summary>
    public static Entity Source(Ctx c, Entity e)
    {
        if (KtModel.IsSource(e)) return e;
        ulong h = Kx.Handle(e, "KT_HOSTW");
        if (h == 0) return e;
        var src = c.M.ByHandle(h);
        if (src == null || !KtModel.IsSource(src))
            throw new Fail("Tường " + H(e) + " trỏ tới nguồn " + h.ToString("X", CI) + " không còn trong bản vẽ — chạy lại ghép tường.");
        return src;
    }

    public static string H(Entity e) => e.Handle.ToString("X", CI);

    /// <summary>Chiều rộng tính khối lượng của cửa: rộng danh định (KT_NOMINAL) nếu có, không thì
    /// rộng đo được, không thì rộng ghi trong KT_DOOR.</summary>
    public static double QuantityWidth(Insert door, double measured = double.NaN)
    {
        var nom = Kx.Values(door, "KT_NOMINAL").OfType<double>().ToList();
        if (nom.Count > 0) return Math.Round(nom[0]);
        if (!double.IsNaN(measured)) return measured;
        var d = Kx.Values(door, "KT_DOOR");
        return d.Count > 1 && d[1] is double w ? w : 0;
    }

    /// <summary>Khoảng cách nhỏ nhất từ điểm tới các đoạn [ax, ay, bx, by] của một nhóm mặt.</summary>
    public static double Nearest(double x, double y, List<double[]> segs)
    {
        double best = double.MaxValue;
        foreach (var s in segs)
        {
            double dx = s[2] - s[0], dy = s[3] - s[1], l2 = dx * dx + dy * dy;
            double t = l2 > 0 ? Math.Clamp(((x - s[0]) * dx + (y - s[1]) * dy) / l2, 0, 1) : 0;
            double px = s[0] + t * dx - x, py = s[1] + t * dy - y;
            best = Math.Min(best, Math.Sqrt(px * px + py * py));
        }
        return best;
    }

    /// <summary>Mặt bằng phẳng của các loop tường (hợp theo chẵn lẻ, lỗ giữ nguyên).</summary>
    public static PathsD RegionOf(List<double[]> loops)
    {
        var r = Clipper.Union(new PathsD(loops.Select(Path)), FillRule.EvenOdd);
        if (r.Count == 0 || r.All(p => Math.Abs(Clipper.Area(p)) < 1)) throw new Fail("Đường bao tường không kín hoặc không có diện tích.");
        return r;
    }

    /// <summary>Các loop x,y của một mặt bằng, loop lớn nhất đầu tiên.</summary>
    public static List<double[]> LoopsOf(PathsD region) =>
        region.OrderByDescending(p => Math.Abs(Clipper.Area(p))).Select(p => p.SelectMany(q => new[] { q.x, q.y }).ToArray()).ToList();

    /// <summary>Hai mặt của tường, mỗi mặt là các đoạn [ax, ay, bx, by]: đường bao ngoài bị hai cạnh đầu
    /// tường (dài không quá chiều dày) cắt thành hai chuỗi; tường khép vòng không có đầu thì hai mặt là
    /// loop ngoài và loop trong.</summary>
    public static List<List<double[]>> FaceGroups(List<double[]> loops, double thick)
    {
        List<double[]> Segs(double[] l) => Enumerable.Range(0, l.Length / 2)
            .Select(i => new[] { l[2 * i], l[2 * i + 1], l[(2 * i + 2) % l.Length], l[(2 * i + 3) % l.Length] }).ToList();
        var segs = Segs(loops[0]);
        bool Cap(double[] s) => Math.Sqrt((s[2] - s[0]) * (s[2] - s[0]) + (s[3] - s[1]) * (s[3] - s[1])) <= thick + 1;
        int first = segs.FindIndex(Cap);
        if (first < 0)
        {
            if (loops.Count == 2) return [segs, Segs(loops[1])];
            throw new Fail("Không tách được hai mặt tường: tường không có đầu tường nào.");
        }
        var groups = new List<List<double[]>>();
        List<double[]> cur = null;
        for (int k = 1; k <= segs.Count; k++)
        {
            var s = segs[(first + k) % segs.Count];
            if (Cap(s)) { cur = null; continue; }
            if (cur == null) groups.Add(cur = new List<double[]>());
            cur.Add(s);
        }
        if (groups.Count != 2) throw new Fail("Không tách được hai mặt tường (" + groups.Count + " chuỗi cạnh giữa các đầu tường).");
        return groups;
    }

    /// <summary>Ghi cấu hình trát lên nguồn tường; null bỏ cấu hình.</summary>
    public static void PutFaces(Entity e, List<Face> faces)
    {
        if (faces == null) { Kx.Remove(e, "KT_QPLASTER"); return; }
        var v = new List<object> { "v1" };
        foreach (var f in faces) v.AddRange(new object[] { f.Kind, f.Material, f.Ax, f.Ay, f.Bx, f.By, f.Height, f.Base, f.Thick });
        Kx.Set(e, "KT_QPLASTER", v.ToArray());
    }

    // ---- bảng khối lượng tường / cửa (KLT) -------------------------------------------------

    /// <summary>Cột của bảng KLT (chữ không dấu; <see cref="Vi"/> đổi sang tiếng Việt).</summary>
    public static readonly string[] Headers =
        ["HANDLE", "LOAI", "MA", "TANG", "VAT LIEU", "SO LUONG", "CAO (m)", "DT MAT BANG (m2)", "DAY (m)",
         "DT TRU CUA (m2)", "TT TRU CUA (m3)", "TT TRU COT (m3)", "KHOI LUONG (m3)", "GHI CHU"];

    static readonly (string A, string V)[] ViWords =
    [
        ("KHOI LUONG", "KHỐI LƯỢNG"), ("DT MAT BANG", "DT MẶT BẰNG"), ("DT TRU CUA", "DT TRỪ CỬA"), ("TT TRU CUA", "TT TRỪ CỬA"),
        ("TT TRU COT", "TT TRỪ CỘT"), ("VAT LIEU", "VẬT LIỆU"), ("SO LUONG", "SỐ LƯỢNG"), ("GHI CHU", "GHI CHÚ"), ("LOAI", "LOẠI"),
        ("TANG", "TẦNG"), ("DAY", "DÀY"), ("tru cua", "trừ cửa"), ("tru cot", "trừ cột"), ("tuong", "tường"),
        ("cua", "cửa"), ("tong", "tổng"),
    ];

    /// <summary>Chữ không dấu của bảng → tiếng Việt (thay cả cụm, cụm dài trước).</summary>
    public static string Vi(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        foreach (var (a, v) in ViWords) s = s.Replace(a, v, StringComparison.Ordinal);
        return s;
    }

    static string F(double v) => Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.###", CI);

    /// <summary>Các loop x,y của một tường (LWPOLYLINE kín hoặc REGION), loop lớn nhất đầu tiên.</summary>
    static List<double[]> Outline(Entity e)
    {
        var loops = new List<double[]>();
        if (e is LwPolyline pl && pl.Vertices.Count >= 3)
            loops.Add(pl.Vertices.SelectMany(v => new[] { v.Location.X, v.Location.Y }).ToArray());
        else if (e is ModelerGeometry mg && mg.AcisData != null)
        {
            var o = AcisOutline.From(mg.AcisData, mg.IsBinaryAcisData);
            if (o.Error != null) throw new Fail("Tường " + H(e) + ": không đọc được đường bao (" + o.Error + ").");
            loops.AddRange(o.Loops);
        }
        if (loops.Count == 0) throw new Fail("Tường " + H(e) + " không có đường bao kín.");
        return loops.OrderByDescending(l => Math.Abs(Clipper.Area(Path(l)))).ToList();
    }

    static PathD Path(double[] l)
    {
        var p = new PathD();
        for (int i = 0; i + 1 < l.Length; i += 2) p.Add(new PointD(l[i], l[i + 1]));
        return p;
    }

    static double Num(object v) => Convert.ToDouble(v, CI);

    /// <summary>Dòng khối lượng của một nguồn tường: thể tích = diện tích mặt bằng × cao, trừ ô cửa
    /// (rộng × phần cao nằm trong tường × dày) và cột nằm trong tường (phần giao mặt bằng × cao).</summary>
    public static List<string[]> WallRows(Ctx c, Entity src)
    {
        var m = Meta(src);
        if (!ValidMeta(m, "W")) throw new Fail("Tường " + H(src) + " chưa có chiều cao / chiều dày (GCAO).");
        double h = Num(m[4]), t = Num(m[5]);
        var loops = Outline(src);
        var wall = new PathsD(loops.Select(Path));
        double area = Math.Abs(Clipper.Area(wall[0])) - loops.Skip(1).Sum(l => Math.Abs(Clipper.Area(Path(l))));
        double doorA = 0, doorV = 0; int doors = 0;
        foreach (var d in c.Doc.Entities.OfType<Insert>().Where(d => Kx.Handle(d, "KT_HOST") == src.Handle))
        {
            var dm = DoorMeta(d);
            if (!ValidMeta(dm, "D")) continue;
            // Chỉ phần ô cửa nằm trong chiều cao tường được trừ.
            double ol = Math.Max(0, Math.Min(h, Num(dm[5]) + Num(dm[4])) - Math.Max(0, Num(dm[5])));
            double a = QuantityWidth(d) * ol / 1e6;
            doorA += a; doorV += a * t / 1000; doors++;
        }
        double colV = 0;
        foreach (var col in c.Doc.Entities.Where(KtModel.IsColumn))
        {
            var cp = col is Circle ci
                ? Enumerable.Range(0, 64).SelectMany(k => new[] { ci.Center.X + ci.Radius * Math.Cos(k * Math.PI / 32), ci.Center.Y + ci.Radius * Math.Sin(k * Math.PI / 32) }).ToArray()
                : ((LwPolyline)col).Vertices.SelectMany(v => new[] { v.Location.X, v.Location.Y }).ToArray();
            colV += Clipper.Intersect(wall, new PathsD { Path(cp) }, FillRule.EvenOdd).Sum(p => Math.Abs(Clipper.Area(p))) / 1e6 * h / 1000;
        }
        double vol = area / 1e6 * h / 1000 - doorV - colV;
        string note = (doors > 0 ? "tru cua=" + doors : "") + (colV > 0 ? (doors > 0 ? "; " : "") + "tru cot=" + F(colV) : "");
        return [[H(src), "W", (string)m[1], (string)m[2], (string)m[3], "1", F(h / 1000), F(area / 1e6), F(t / 1000),
                 F(doorA), F(doorV), F(colV), F(vol), note]];
    }

    static string[] DoorRow(Insert d)
    {
        var dm = DoorMeta(d);
        if (!ValidMeta(dm, "D")) throw new Fail("Cửa " + H(d) + " chưa có chiều cao (GCAO → Cửa).");
        double w = QuantityWidth(d), h = Num(dm[4]);
        return [H(d), "D", (string)dm[1], (string)dm[2], (string)dm[3], "1", F(h / 1000), "", "", F(w * h / 1e6), "", "", "",
                "rong " + F(w / 1000) + " m, de " + F(Num(dm[5]) / 1000) + " m"];
    }

    /// <summary>Phạm vi bảng: handle các nguồn tường đã chọn (kèm mọi cửa gắn vào chúng) và các cửa đã chọn.</summary>
    public static List<string> Scope(Ctx c, List<Entity> sel)
    {
        var hs = new List<string>();
        void Add(Entity e) { if (!hs.Contains(H(e))) hs.Add(H(e)); }
        foreach (var e in sel)
        {
            if (WallP(e))
            {
                var src = Source(c, e); Add(src);
                foreach (var d in c.Doc.Entities.OfType<Insert>().Where(d => DoorP(d) && Kx.Handle(d, "KT_HOST") == src.Handle).OrderBy(d => d.Handle)) Add(d);
            }
            else if (DoorP(e)) Add(e);
        }
        return hs;
    }

    /// <summary>Phạm vi đã lưu đối chiếu lại với bản vẽ: bỏ handle đã xóa, thêm cửa mới gắn vào tường.</summary>
    public static List<string> ResolveScope(Ctx c, List<string> scope)
    {
        var es = scope.Select(h => ulong.TryParse(h, NumberStyles.HexNumber, CI, out var v) ? c.M.ByHandle(v) : null).Where(e => e != null).ToList();
        if (es.Count == 0) throw new Fail("Các cấu kiện của bảng không còn trong bản vẽ.");
        return Scope(c, es);
    }

    /// <summary>Dòng bảng KLT theo phạm vi: tường rồi cửa, theo thứ tự phạm vi.</summary>
    public static List<string[]> Report(Ctx c, List<string> scope)
    {
        var rows = new List<string[]>();
        foreach (var h in scope)
        {
            var e = ulong.TryParse(h, NumberStyles.HexNumber, CI, out var v) ? c.M.ByHandle(v) : null;
            if (e == null) throw new Fail("Không còn cấu kiện " + h + " trong bản vẽ — cập nhật bảng (CNKL).");
            if (e is Insert d && DoorP(d)) rows.Add(DoorRow(d));
            else rows.AddRange(WallRows(c, e));
        }
        return rows.OrderBy(r => r[1] == "W" ? 0 : 1).ToList();
    }

    /// <summary>Tóm tắt bảng (không dấu): số tường, tổng khối lượng, số cửa.</summary>
    public static string Summary(List<string[]> rows)
    {
        var w = rows.Where(r => r[1] == "W").ToList();
        double v = w.Sum(r => double.Parse(r[12], CI));
        return w.Count + " tuong, tong KHOI LUONG " + F(v) + " m3; " + rows.Count(r => r[1] == "D") + " cua";
    }

    /// <summary>Phạm vi và chiều cao chữ lưu trên bảng KLT ("v1", cao chữ, các handle); null khi không phải bảng KLT.</summary>
    public static List<string> TableScope(Entity table, out double height)
    {
        var v = Kx.Values(table, "KT_QTABLE");
        height = v.Count > 1 && v[1] is double d ? d : 0;
        return v.Count > 0 && v[0] as string == "v1" ? v.Skip(2).OfType<string>().ToList() : null;
    }

    /// <summary>CSV ";" UTF-8 cho Excel: dòng tiêu đề rồi các dòng bảng.</summary>
    public static void WriteCsv(string path, List<string[]> rows)
    {
        var sb = new StringBuilder();
        foreach (var r in new[] { Headers }.Concat(rows))
            sb.Append(string.Join(";", r.Select(x => (x ?? "").IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + x.Replace("\"", "\"\"") + "\"" : x ?? ""))).Append("\r\n");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
