using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>Phần tử cửa/nội thất — phân biệt bằng <c>Kind</c>
/// ("DOOR"/"WIN" = cửa).</summary>
public class PgElem : MbMore
{
  public int Id;
  public string Kind;                                  // "DOOR"|"WIN"|"CABINET"|"TABLE"|"CHAIR"|"SOFA"|"WARDROBE"|...
  public string Type;                                  // type id ("SINGLE DOOR","SDK"...) — optional
  public double T, H, W, D, Z;                         // thickness(opening), height, width, depth, elevation — mm
  public double Ang;                                   // rotation của nội thất, rad
  public int Just;                                     // -1/0/1
  /// <summary>
  /// Defaults to 1. Hinge defaults to -1.
  /// </summary>
  public int Into = 1;
  public int Hinge = -1;
  /// <summary>
  /// Scale factors default to 1, leaving size unchanged.
  /// </summary>
  public double SX = 1, SY = 1, SZ = 1;
  public bool Closed;                                  // only meaningful for DOORS
  public List<double[]> Pts = new();                   // 2D outline (mm, model coords), optional
  /// <summary>
  /// -1 means no sill height has been set.
  /// </summary>
  public double Sill = -1;                             // cửa sổ
  public string Mat;                                   // vật liệu key
  public string Name;
  public int Host;                                     // id phần tử chủ
  public double Off;                                   // khe hở khỏi host (mm)
  public int Leaves;                                   // số cánh cửa
  public string OKind;                                 // opening kind
  // Model chọn mẫu hình học; Comp là nhóm (BED/BATHROOM/...).
  public string Model;
  public string Comp;
  /// <summary>Nội thất có tham số; null nếu không có.</summary>
  [MbOmitEmpty] public PgFurn? Furn;
  public bool IsOpen => Kind == "DOOR" || Kind == "WIN";
  public PgElem Clone()
  {
    // MemberwiseClone is shallow. Pts is copied point by point and Furn is cloned, so the copy
    // shares neither list with the source.
    var c = (PgElem)MemberwiseClone();
    // A null Pts becomes an empty list on the copy.
    c.Pts = (Pts ?? new()).Select(p => (double[])p.Clone()).ToList();
    if (Furn != null) c.Furn = Furn.Clone();
    return c;
  }
}

/// <summary>Vật liệu: màu, độ trong, vân (Tex) với kích thước vân TexW/TexH (mm)
/// và độ bóng.</summary>
public class PgMat : MbMore
{
  public string Id;
  public string Name;
  public string Color = "#d0ccc4";
  public double Alpha = 1.0;
  public string Tex;                                   // canonical
  public double TexW = 1000, TexH = 1000, Shine;
  /// <summary>
  /// Shallow copy. All fields are strings or numbers, so nothing mutable is shared.
  /// </summary>
  public PgMat Clone() => (PgMat)MemberwiseClone();
}

/// <summary>Tham số của một LOẠI cửa/bàn/ghế/ngăn…</summary>
public class PgEType : MbMore
{
  public string Id, Kind, Name;
  public double T, H, W, D, Z;                         // thickness(opening), height, width, depth, elevation — mm
  /// <summary>
  /// -1 means no sill height has been set, as in PgElem.
  /// </summary>
  public double Sill = -1;                             // cửa sổ
  public bool Round;
  public string Mat, Mat2;
  public string Style;
  /// <summary>Loại cửa (DK/SKD/...), rỗng nếu không biết.</summary>
  public string OKind;
  /// <summary>Tên mẫu hình học.</summary>
  public string Model;
  public int Leaves;                                   // cửa: số cánh
  /// <summary>
  /// Shallow copy of values and strings only.
  /// </summary>
  public PgEType Clone() => (PgEType)MemberwiseClone();
}

/// <summary>Thư viện của file bố trí: các loại phần tử và vật liệu dùng chung.</summary>
public class PgLib : MbMore, IMbEmpty
{
  public List<PgEType> Types = new();
  public List<PgMat> Mats = new();
  public List<PgComp> Comps = new();
  public bool IsEmpty => Types.Count == 0 && Mats.Count == 0 && Comps.Count == 0;
  public PgLib Clone() => new PgLib { Types = Types.Select(t => t.Clone()).ToList(), Mats = Mats.Select(m => m.Clone()).ToList(), Comps = Comps.Select(c => c.Clone()).ToList() };
}

/// <summary>Cấu kiện thư viện: kích thước bao, mô hình 3D (Glb, tỉ lệ) và các phần tử con (toạ độ cục bộ).</summary>
public class PgComp : MbMore
{
  public string Id, Name, Glb;
  public double W, D, H, GlbScale = 1;
  public List<PgElem> Elems = new();
  public PgComp Clone() { var c = (PgComp)MemberwiseClone(); c.Elems = (Elems ?? new()).Select(x => x.Clone()).ToList(); return c; }
}
