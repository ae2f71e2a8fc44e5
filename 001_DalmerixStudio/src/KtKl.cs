using ACadSharp;
using ACadSharp.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Bóc khối lượng kiến trúc của một bản vẽ: phạm vi (khung chọn, bỏ mặt bằng vẽ lặp), mặt bằng
/// (cụm tường), khung bao và số xuất.
/// </summary>
public static partial class KtKl
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Ngữ cảnh bóc: bản vẽ, đồ thị KT, ngữ cảnh khối lượng; Box = phạm vi chọn
    /// [x0, y0, x1, y1] (null = cả bản vẽ); Dups = mặt bằng vẽ lặp, không bóc lần hai.</summary>
    public sealed class Ctx
    {
        public readonly CadDocument Doc;
        public readonly KtModel M;
        public readonly KtQty.Ctx Q;
        public double[] Box;
        public List<Plan> Dups;
        public Ctx(CadDocument doc) { Doc = doc; Q = new KtQty.Ctx(doc); M = Q.M; }
    }

    /// <summary>Một mặt bằng: cụm tường KT chạm nhau, khung bao và tầng (tầng ghi nhiều nhất trên tường).</summary>
    public sealed class Plan
    {
        public double[] Box;
        public string Storey;
        public List<Entity> Walls = new();
    }

    public static string Num(double v, int n) => Math.Round(v, n, MidpointRounding.AwayFromZero).ToString("F" + n, CI);

    public static double[] EntBox(Entity e) => KtModel.Box(e);

    /// <summary>Khung bao của các loop x,y phẳng; null khi không có đỉnh.</summary>
    public static double[] LoopsBox(IEnumerable<double[]> loops)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var l in loops)
            for (int i = 0; i + 1 < l.Length; i += 2)
            { x0 = Math.Min(x0, l[i]); x1 = Math.Max(x1, l[i]); y0 = Math.Min(y0, l[i + 1]); y1 = Math.Max(y1, l[i + 1]); }
        return x0 > x1 ? null : new[] { x0, y0, x1, y1 };
    }

    public static bool BoxHit(double[] a, double[] b) =>
        a != null && b != null && a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3];

    static bool In(double[] b, double x, double y) => b[0] <= x && x <= b[2] && b[1] <= y && y <= b[3];

    /// <summary>Điểm thuộc phạm vi: trong khung chọn (nếu có) và ngoài mọi mặt bằng vẽ lặp.</summary>
    public static bool PtInScope(Ctx c, double x, double y) =>
        (c.Box == null || In(c.Box, x, y)) && (c.Dups == null || !c.Dups.Any(p => In(p.Box, x, y)));

    /// <summary>Thực thể thuộc phạm vi theo tâm khung bao của nó.</summary>
    public static bool InScope(Ctx c, Entity e)
    {
        var b = EntBox(e);
        return b != null && PtInScope(c, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2);
    }

    /// <summary>Mặt bằng: tường KT (không kể hình chiếu) gom thành cụm khi khung bao chạm nhau.</summary>
    public static List<Plan> Plans(Ctx c)
    {
        var walls = c.Doc.Entities.Where(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW"))
            .Select(e => (E: e, B: EntBox(e))).Where(t => t.B != null).OrderBy(t => t.E.Handle).ToList();
        var box = walls.ToDictionary(t => t.E, t => t.B);
        var plans = new List<Plan>();
        foreach (var w in walls)
        {
            var hit = plans.Where(p => p.Walls.Any(x => BoxHit(box[x], w.B))).ToList();
            var into = hit.FirstOrDefault() ?? new Plan();
            if (hit.Count == 0) plans.Add(into);
            foreach (var other in hit.Skip(1)) { into.Walls.AddRange(other.Walls); plans.Remove(other); }
            into.Walls.Add(w.E);
        }
        foreach (var p in plans)
        {
            p.Box = p.Walls.Select(w => box[w]).Aggregate((a, b) => new[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]) });
            p.Storey = p.Walls.Select(w => KtQty.Meta(w)).Where(m => m.Count > 2 && m[2] is string s && s != "")
                .GroupBy(m => (string)m[2]).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
        }
        return plans;
    }

    /// <summary>Mặt bằng vẽ lặp: cùng tầng, cùng số tường và mọi khung tường trùng (sai số 1 mm)
    /// khi dời theo góc khung mặt bằng. Mặt bằng đầu tiên (theo handle) được giữ lại.</summary>
    public static List<Plan> DuplicatePlans(Ctx c)
    {
        var plans = Plans(c); var dups = new List<Plan>();
        for (int j = 0; j < plans.Count; j++)
            for (int i = 0; i < j; i++)
            {
                Plan a = plans[i], b = plans[j];
                if (dups.Contains(a) || a.Storey != b.Storey || a.Walls.Count != b.Walls.Count) continue;
                double dx = b.Box[0] - a.Box[0], dy = b.Box[1] - a.Box[1];
                var rest = b.Walls.Select(EntBox).ToList();
                bool same = a.Walls.Select(EntBox).All(wa =>
                {
                    int k = rest.FindIndex(wb => Math.Abs(wb[0] - wa[0] - dx) < 1 && Math.Abs(wb[1] - wa[1] - dy) < 1 && Math.Abs(wb[2] - wa[2] - dx) < 1 && Math.Abs(wb[3] - wa[3] - dy) < 1);
                    if (k >= 0) rest.RemoveAt(k);
                    return k >= 0;
                });
                if (same) { dups.Add(b); break; }
            }
        return dups;
    }

    static string PlanText(Plan p) =>
        (p.Storey == "" ? "" : "tầng " + p.Storey + " ") + "tại (" + Num(p.Box[0], 0) + ", " + Num(p.Box[1], 0) + ")";

    public static string DupsNote(List<Plan> dups) =>
        dups == null || dups.Count == 0 ? null
        : "Bỏ qua " + dups.Count + " mặt bằng vẽ lặp (" + string.Join("; ", dups.Select(PlanText)) + ") — không bóc khối lượng hai lần.";

    /// <summary>Nhắc khi khung chọn chạm một mặt bằng vẽ lặp: trong khung chọn nó vẫn được bóc.</summary>
    public static string ScopeDupNote(Ctx c, double[] box)
    {
        var hit = DuplicatePlans(c).Where(p => BoxHit(p.Box, box)).ToList();
        return hit.Count == 0 ? null
            : "Phạm vi chọn chạm " + hit.Count + " mặt bằng vẽ lặp (" + string.Join("; ", hit.Select(PlanText)) + ") — kiểm tra không chọn trùng.";
    }

    /// <summary>Phòng có nhãn: đường bao (KT_ROOM của nhãn trỏ tới), mã, tên, tầng.</summary>
    public sealed class Room
    {
        public Entity Bound, Label;
        public string Code, Name, Storey;
    }

    public static List<Room> Rooms(Ctx c)
    {
        var rooms = new List<Room>();
        foreach (var lbl in c.Doc.Entities.Where(e => Kx.Has(e, "KT_ROOM")).OrderBy(e => e.Handle))
        {
            var b = c.M.ByHandle(Kx.Handle(lbl, "KT_ROOM"));
            if (b == null || rooms.Any(r => r.Bound == b)) continue;
            var s = Kx.Values(lbl, "KT_ROOM").OfType<string>().ToList();
            rooms.Add(new Room { Bound = b, Label = lbl, Code = s.Count > 0 ? s[0] : "", Name = s.Count > 1 ? s[1] : "", Storey = s.Count > 3 ? s[3] : "" });
        }
        return rooms;
    }

    /// <summary>Cửa trong phạm vi chưa có chiều cao (KT_QTY loại D): tường chứa chúng không tính được khối xây.</summary>
    public static List<Insert> DoorsMissing(Ctx c) => c.Doc.Entities.OfType<Insert>()
        .Where(d => KtQty.DoorP(d) && !Kx.Has(d, "KT_VIEW") && InScope(c, d) && !KtQty.ValidMeta(KtQty.DoorMeta(d), "D"))
        .OrderBy(d => d.Handle).ToList();

    /// <summary>Ô cửa: khối chèn, mã, tâm chèn, rộng tính khối lượng, cao và cao độ đáy (NaN = chưa gán
    /// GCAO, lấy mặc định của phòng), dày tường chứa nó; IsDoor = cửa đi (KT_DOOR không phải "CUA SO").</summary>
    public sealed class Door
    {
        public Insert Ins;
        public string Code;
        public double X, Y, W, H, Sill, T;
        public bool IsDoor;
    }

    /// <summary>Ô cửa trừ vào một mặt: mã, rộng, phần cao nằm trong mặt.</summary>
    public sealed class Used
    {
        public string Code;
        public double W, H;
        public bool IsDoor;
    }

    /// <summary>Mặt trát của một phòng (mm, mm²): chu vi, diện tích cả mặt, phần ô cửa trừ, má cửa cộng, các ô cửa đã trừ.</summary>
    public sealed class FaceRes
    {
        public double Len, Gross, Cut, Reveal;
        public List<Used> Used = new();
    }

    /// <summary>Các ô cửa trong phạm vi (bỏ hình chiếu trong bảng).</summary>
    public static List<Door> DoorList(Ctx c) => c.Doc.Entities.OfType<Insert>()
        .Where(d => KtQty.DoorP(d) && !Kx.Has(d, "KT_VIEW") && InScope(c, d))
        .OrderBy(d => d.Handle).Select(d =>
        {
            var m = KtQty.DoorMeta(d);
            bool ok = KtQty.ValidMeta(m, "D");
            var kd = Kx.Values(d, "KT_DOOR");
            var host = c.M.ByHandle(Kx.Handle(d, "KT_HOST"));
            var hm = host != null ? KtQty.Meta(host) : null;
            return new Door { Ins = d, Code = ok ? (string)m[1] : kd.Count > 0 ? Convert.ToString(kd[0], CI) : "",
                X = d.InsertPoint.X, Y = d.InsertPoint.Y, W = KtQty.QuantityWidth(d),
                H = ok ? Convert.ToDouble(m[4], CI) : double.NaN, Sill = ok ? Convert.ToDouble(m[5], CI) : double.NaN,
                T = KtQty.ValidMeta(hm, "W") ? Convert.ToDouble(hm[5], CI) : 0,
                IsDoor = kd.Count >= 5 && Convert.ToString(kd[4], CI) != "CUA SO" };
        }).ToList();

    /// <summary>Các cạnh [ax, ay, bx, by] của những vòng kín [x0, y0, x1, y1, …].</summary>
    public static List<double[]> Segments(IEnumerable<double[]> loops)
    {
        var segs = new List<double[]>();
        foreach (var l in loops)
            for (int i = 0, n = l.Length / 2; i < n; i++)
                segs.Add(new[] { l[2 * i], l[2 * i + 1], l[2 * ((i + 1) % n)], l[2 * ((i + 1) % n) + 1] });
        return segs;
    }

    /// <summary>Mặt trát dải cao [z0, top] quanh các cạnh: trừ mỗi ô cửa có tâm trong một bề dày tường
    /// của một cạnh (phần cao nằm trong dải), cộng má cửa = 1/2 dày tường × chu vi ô trong dải. Ô chưa
    /// gán GCAO lấy mặc định: cửa đi từ sàn cao dh, cửa sổ từ sill cao wh.</summary>
    public static FaceRes Faces(List<double[]> segs, List<Door> doors, double z0, double top, double dh, double sill, double wh)
    {
        var r = new FaceRes { Len = segs.Sum(s => Math.Sqrt((s[2] - s[0]) * (s[2] - s[0]) + (s[3] - s[1]) * (s[3] - s[1]))) };
        r.Gross = r.Len * Math.Max(0, top - z0);
        foreach (var d in doors)
        {
            if (segs.Count == 0 || KtQty.Nearest(d.X, d.Y, segs) > Math.Max(d.T, 1)) continue;
            double b = !double.IsNaN(d.Sill) ? d.Sill : d.IsDoor ? 0 : sill;
            double t = b + (!double.IsNaN(d.H) ? d.H : d.IsDoor ? dh : wh);
            double lo = Math.Max(z0, b), hi = Math.Min(top, t), h = Math.Max(0, hi - lo);
            if (h <= 0) continue;
            r.Cut += d.W * h;
            r.Reveal += (2 * h + (t <= top ? d.W : 0) + (b > z0 ? d.W : 0)) * d.T / 2;
            r.Used.Add(new Used { Code = d.Code, W = d.W, H = h, IsDoor = d.IsDoor });
        }
        return r;
    }

    /// <summary>Hoàn thiện gán cho một phòng: mã, tên, tầng; len chân tường và ốp tường (vật liệu, cao,
    /// [dài m, diện tích m²]); trần (vật liệu); diện tích trần (m²).</summary>
    public sealed class Finish
    {
        public string Code, Name, Storey;
        public Tuple<string, double, double[]> Skirt, Tile;
        public string[] Ceil;
        public double? Area;
    }

    /// <summary>Một mục tổng hợp khối lượng: tầng, thứ tự mục, tên mục, quy cách, đơn vị, khối lượng, diện tích
    /// phụ (mục tính theo bộ) và lời ghi của nó ("%s" = chỗ số).</summary>
    public sealed class Acc
    {
        public string Storey, Item, Spec, Unit, AuxText;
        public double Order, Qty, Aux;
    }

    /// <summary>Một mục còn thiếu dữ liệu: nhóm (Tuong / Cua / Phong), lời nhắn, các đối tượng.</summary>
    public sealed class Issue
    {
        public string Group, Text;
        public List<Entity> Ents = new();
    }

    /// <summary>Soát dữ liệu khối lượng trong phạm vi: tường chưa có chiều cao / dày hoặc mất nguồn,
    /// cửa chưa có chiều cao, phòng chưa gán hoàn thiện.</summary>
    public static List<Issue> Audit(Ctx c)
    {
        var walls = new Issue { Group = "Tuong", Text = "tường chưa có chiều cao / chiều dày lõi (GCAO)" };
        var lost = new Issue { Group = "Tuong", Text = "tường mất nguồn ghép (chạy lại ghép tường)" };
        foreach (var e in c.Doc.Entities.Where(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW") && InScope(c, e)).OrderBy(e => e.Handle))
        {
            Entity src;
            try { src = KtQty.Source(c.Q, e); } catch (KtQty.Fail) { lost.Ents.Add(e); continue; }
            if (!KtQty.ValidMeta(KtQty.Meta(src), "W")) walls.Ents.Add(e);
        }
        var doors = new Issue { Group = "Cua", Text = "cửa chưa có chiều cao (GCAO → Cửa)", Ents = DoorsMissing(c).Cast<Entity>().ToList() };
        var rooms = new Issue { Group = "Phong", Text = "phòng chưa gán trát / sơn (TSON)",
            Ents = Rooms(c).Where(r => InScope(c, r.Bound) && !Kx.Has(r.Bound, "KT_ROOMFIN")).Select(r => r.Bound).ToList() };
        return new[] { walls, lost, doors, rooms }.Where(i => i.Ents.Count > 0).ToList();
    }

    public static string IssueLine(Issue i) =>
        i.Ents.Count + " " + i.Text + ": " + string.Join(", ", i.Ents.Take(10).Select(KtQty.H)) + (i.Ents.Count > 10 ? ", …" : "");
}
