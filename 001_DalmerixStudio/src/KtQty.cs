using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Thông tin khối lượng của tường / cửa KT: dữ liệu KT_QTY = loại ("W" tường, "D" cửa), mã, tầng,
/// vật liệu, chiều cao, chiều dày lõi (tường) hoặc cao độ đáy ô mở (cửa); mặt trát trong KT_QPLASTER.
/// </summary>
public static class KtQty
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

    /// <summary>Ghi cấu hình trát lên nguồn tường; null bỏ cấu hình.</summary>
    public static void PutFaces(Entity e, List<Face> faces)
    {
        if (faces == null) { Kx.Remove(e, "KT_QPLASTER"); return; }
        var v = new List<object> { "v1" };
        foreach (var f in faces) v.AddRange(new object[] { f.Kind, f.Material, f.Ax, f.Ay, f.Bx, f.By, f.Height, f.Base, f.Thick });
        Kx.Set(e, "KT_QPLASTER", v.ToArray());
    }
}
