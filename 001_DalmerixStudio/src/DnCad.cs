using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Phần tử Điện nước trong bản vẽ: dữ liệu gắn app VNM_DN (nhóm, hệ, tầng, …), các bản sao mặt bằng nền
/// theo hệ (NEN) và các hàm vẽ nét, đa tuyến, chữ trên lớp của công cụ.</summary>
public static partial class DnCad
{
    public const string App = "VNM_DN";
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Các hệ điện: chiếu sáng, ổ cắm, điều hòa.</summary>
    public static readonly string[] ElecSys = { "L", "O", "A" };
    static readonly string[] Order = { "L", "O", "A", "C", "T" };

    public static string SysTitle(string sys) => sys switch
    {
        "L" => "Chiếu sáng", "O" => "Ổ cắm", "A" => "Điều hòa", "C" => "Cấp nước", "T" => "Thoát nước", _ => sys ?? ""
    };
    /// <summary>Thứ tự hệ khi liệt kê: điện trước nước; hệ lạ xếp cuối.</summary>
    public static int SysOrder(string sys) { int i = Array.IndexOf(Order, sys); return i < 0 ? Order.Length : i; }

    /// <summary>Lớp của đường ống theo hệ ống (C lạnh, N nóng, X xí, R rửa, M mưa, H thông hơi).</summary>
    public static string PipeLayer(string p) => p switch
    {
        "C" => "DN-N-LANH", "N" => "DN-N-NONG", "X" => "DN-N-XI", "M" => "DN-N-MUA", "H" => "DN-N-TRUC", _ => "DN-N-RUA"
    };

    /// <summary>Dữ liệu Điện nước của phần tử; null khi không có.</summary>
    public static string[] Get(Entity e) =>
        Kx.Has(e, App) ? Kx.Values(e, App).Select(v => Convert.ToString(v, IC) ?? "").ToArray() : null;
    public static void Put(Entity e, params string[] data) => Kx.Set(e, App, data);

    /// <summary>Mọi phần tử mang dữ liệu Điện nước, cả phần tử đang chờ.</summary>
    public static IEnumerable<Tuple<Entity, string[]>> Tagged(DnCtx x)
    {
        foreach (var e in x.Model())
            if (Get(e) is { Length: > 0 } d) yield return Tuple.Create(e, d);
    }

    /// <summary>Xóa các phần tử có dữ liệu thỏa <paramref name="f"/>.</summary>
    public static int EraseWhere(DnCtx x, Func<string[], bool> f) => x.Erase(Tagged(x).Where(t => f(t.Item2)).Select(t => t.Item1).ToList());

    /// <summary>Bản sao mặt bằng nền của một tầng cho một hệ: vùng gốc X0..Y1, dời Dx, Dy.</summary>
    public sealed class Copy
    {
        public string Sys, Floor;
        public double X0, Y0, X1, Y1, Dx, Dy;
    }
    /// <summary>Các bản sao nền (khối NEN: nhóm, hệ, tầng, x0, y0, x1, y1, dx, dy).</summary>
    public static List<Copy> Copies(DnCtx x)
    {
        double N(string[] d, int i) => i < d.Length && double.TryParse(d[i], NumberStyles.Float, IC, out var v) ? v : 0;
        return Tagged(x).Where(t => t.Item1 is Insert && t.Item2[0] == "NEN" && t.Item2.Length > 2)
            .Select(t => new Copy { Sys = t.Item2[1], Floor = t.Item2[2], X0 = N(t.Item2, 3), Y0 = N(t.Item2, 4), X1 = N(t.Item2, 5), Y1 = N(t.Item2, 6), Dx = N(t.Item2, 7), Dy = N(t.Item2, 8) })
            .ToList();
    }

    /// <summary>Lớp theo tên; chưa có thì tạo.</summary>
    public static Layer L(CadDocument doc, string name)
    {
        if (doc.Layers.TryGetValue(name, out var l)) return l;
        l = new Layer(name);
        doc.Layers.Add(l);
        return l;
    }

    public static Line Ln(DnCtx x, DnPt a, DnPt b, string ly) =>
        x.Add(new Line { StartPoint = new XYZ(a.X, a.Y, 0), EndPoint = new XYZ(b.X, b.Y, 0), Layer = L(x.Doc, ly) });

    /// <summary>Đa tuyến qua <paramref name="pts"/>, độ phồng từng đỉnh (null = thẳng), bề rộng đều <paramref name="width"/>.</summary>
    public static LwPolyline Poly(DnCtx x, List<DnPt> pts, List<double> bulges, string ly, bool closed, double width)
    {
        var pl = new LwPolyline { IsClosed = closed, ConstantWidth = width, Layer = L(x.Doc, ly) };
        for (int i = 0; i < pts.Count; i++)
            pl.Vertices.Add(new LwPolyline.Vertex(new XY(pts[i].X, pts[i].Y)) { Bulge = bulges != null && i < bulges.Count ? bulges[i] : 0 });
        return x.Add(pl);
    }

    /// <summary>Một dòng chữ; <paramref name="align"/>: 0 trái, 1 giữa, 2 phải; <paramref name="rot"/> theo radian.</summary>
    public static TextEntity Text(DnCtx x, string s, DnPt p, double h, double rot, string ly, int align)
    {
        var at = new XYZ(p.X, p.Y, 0);
        var t = new TextEntity { Value = s ?? "", InsertPoint = at, AlignmentPoint = at, Height = h, Rotation = rot, Layer = L(x.Doc, ly),
            HorizontalAlignment = align == 1 ? TextHorizontalAlignment.Center : align == 2 ? TextHorizontalAlignment.Right : TextHorizontalAlignment.Left };
        return x.Add(t);
    }
}
