// Dữ liệu mô hình hình học cho xuất IFC: tầng, khối đặc, thanh thép, vị trí đặt và cấu kiện.
using System;
using System.Collections.Generic;

namespace TorvoLia;

public class KcSt { public string Name = null!; public double Elev, Height, Ox, Oy; }
public class KcSolid
{
    /// <summary>
    /// Polygon is open: the first point is not repeated at the end.
    /// </summary>
    public List<double[]> Poly = null!;       // chu tuyến XY không khép
    public List<List<double[]>> Holes = new();// lỗ
    public double Z0, Depth;
    /// <summary>
    /// When set, explicit XYZ faces describe the body instead of an extrusion of Poly.
    /// </summary>
    public List<List<double[]>>? Faces;       // các mặt đa giác XYZ, nếu có
    /// <summary>
    /// Corners may be given in either order for Z: Z0 is the lower face and Depth is never
    /// negative.
    /// </summary>
    public static KcSolid Box(double x0, double y0, double x1, double y1, double z0, double z1) =>
        new() { Poly = new() { new double[] { x0, y0 }, new double[] { x1, y0 }, new double[] { x1, y1 }, new double[] { x0, y1 } },
                Z0 = Math.Min(z0, z1), Depth = Math.Abs(z1 - z0) };
}
public class KcBars
{
    public Bar Bar = null!;
    public double Geo;
    public string Role = "MAIN";
    public string Where = "";
    public List<double[][]> Lines = new();
}
public class KcInst
{
    public Mong It = null!;
    public Dictionary<string, double> P = null!;
    public double X, Y, Rot;
    public string? Key;
    public double L, W;
    public string? Spans;
    public bool MirX;              // ghi nhận bản mirror
}
public class KcElem
{
    public string Predef = null!, Name = null!, Tag = null!, Type = null!, Key = null!, Ifc = "IfcBuildingElementProxy", Desc = "";
    public int St;
    public double X, Y, Z, Rot, KgSched, KgBuilt;
    public List<KcSolid> Body = new();
    public List<KcBars> Bars = new();
    public string Concrete = "", Steel1 = "", Steel2 = "";
    public List<string> Notes = new();             // cảnh báo
}
public class KcModel
{
    public List<KcSt> Sts = null!;
    public List<KcElem> Els = null!;
    public List<string> Notes = null!;
    public List<string> Unplaced = null!;
    public int Outside;
}
