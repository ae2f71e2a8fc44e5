using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

public class PgBox : MbMore
{
  public int Id;
  public int Link;
  public string Kind;
  public string Name;
  public bool Ext;
  public double X0, Y0, X1, Y1;   // toa do phang tu do
  public int STurn;
  public bool SMir;
  public int SN;                  // so bậc
  // Dưới đây chỉ dùng khi hộp này là THANG (Kind == "THANG"):
  public int SKind = 3;
  public bool IsStair => Kind == "THANG";
  public int SView;               // 0 bình đồ, 1 mặt cắt của cầu thang
  public int SRot = 1;            // hướng lên: 0 tây 1 bắc 2 đông 3 nam
  public double SW = 900, SB = 260;
  public bool Lock;               // chon canh ghim chieu rong
  public double SLand = 1000, SGap = 150;
  public double SLiftW = 1500, SLiftD = 1500, SPit = 1200;
  public List<PgFurn> Furn = new();

  public PgBox Clone()
  {
    var b = (PgBox)MemberwiseClone();
    // MemberwiseClone copies only the list reference, so the furniture is cloned item by item to
    // keep the copy's edits apart from the original.
    b.Furn = Furn.Select(f => f.Clone()).ToList();
    return b;
  }
}

public class PgFreeOpen : MbMore
{
  public string Kind;        // "CUA_D" hoac "CUA_S"
  public double X, Y;        // canh trai / tren
  public double Width;       // theo phuong chinh
  public double Height;      // 0 = tieu chuan
  public int Leaves;
  public string Model;       // hoa tiet cánh
  public int Into = 1;       // mở vào trong (1) / mở ra ngoài (0)
  public int Hinge = -1;     // -1 mặc định, 0 trái, 1 phải — nhìn từ ngoài vào
  public double Sill = -1;   // -1 mặc định
  public bool AlongX;
  public PgFreeOpen Clone() => (PgFreeOpen)MemberwiseClone();
}

public class PgOpenModel
{
  public string Code, Title, Block, Style;
  public bool Window;
  public int[] Leaves;
  public string[] States;
  public double[] Def, Min, Max;             // mặc định, tối thiểu, tối đa
  public double H, Sill;
}

/// <summary>Tầng tự do: hộp + cửa + lỗ thủng.</summary>
public class PgFreeFloor : MbMore
{
  public List<PgBox> Boxes = new();
  public List<PgFreeOpen> Opens = new();
  public List<double[]> Hide = new();   // {x0,y0,x1,y1}
  public List<PgWallT> Walls = new();
  [MbOmitEmpty] public List<PgElem> Elems = new();
  public bool NoAuto;             // tự thiết kế
  public double H;                // chieu cao tang rieng (mm)
  public PgFreeFloor Clone() => new()
  {
    Boxes = Boxes.Select(b => b.Clone()).ToList(),
    Opens = Opens.Select(o => o.Clone()).ToList(),
    Hide = Hide.Select(h => (double[])h.Clone()).ToList(), NoAuto = NoAuto, H = H,
    More = More, Walls = (Walls ?? new()).Select(w => w.Clone()).ToList(),
    Elems = (Elems ?? new()).Select(x => x.Clone()).ToList()
  };
}

/// <summary>Tuong bao ngoai, moi doan mot canh. T la be day.</summary>
public class PgWallT : MbMore
{
  public double X0, Y0, X1, Y1;
  public double T;
  /// <summary>
  /// A segment counts as vertical when its ends differ in X by less than 1 mm, which absorbs
  /// rounding in the coordinates.
  /// </summary>
  public bool Vertical => Math.Abs(X1 - X0) < 1;   // doan dung
  public PgWallT Clone() => (PgWallT)MemberwiseClone();
}

public class PgFree : MbMore
{
  internal PgOpt O;
  public List<PgFreeFloor> Floors = new();
  public int Next = 1;
  public int DoorVer;
  public PgGrid Grid = new();
  public List<PgCut> Cuts = new();   // cac lat cat
  [MbOmitEmpty] public PgLib Lib = new();
  [MbSkip] public MbtdDoc Doc = new();
  public PgFree Clone()
  {
    var f = (PgFree)MemberwiseClone();
    f.Floors = Floors.Select(x => x.Clone()).ToList();
    // Each referenced member is copied again so the clone shares no list, grid, cut, library or
    // document with the source. A null Grid, Cuts, Lib or Doc becomes a fresh empty one, so the
    // copy never carries those nulls.
    f.O = O?.Clone(); f.Grid = Grid?.Clone() ?? new(); f.Cuts = (Cuts ?? new()).Select(c => c.Clone()).ToList(); f.Lib = Lib != null ? Lib.Clone() : new(); f.Doc = Doc != null ? Doc.Fork() : new();
    return f;
  }
}

/// <summary>Vị trí cầu thang lên tầng trên.</summary>
public class PgStairPlace
{
  public StairP P;
  public StairOut Out;
  public double BX0, BY0, BX1, BY1;
  public double TX, TY;               // gốc flight
  public double DX, DY;               // hướng
  public double NX, NY;               // pháp tuyến
  public double Ang;                  // độ
  // Quay và tịnh tiến điểm cục bộ (x, y) về tọa độ tầng.
  public double[] W(double x, double y) =>
    new[] { TX + x * DX + y * NX, TY + x * DY + y * NY };
}

/// <summary>Lat cat. Ten la ky hieu, nguoi lam tu chon.</summary>
public class PgCut : MbMore
{
  public string Name = "A";
  public bool AlongY;           // true: lat doc theo truc y nha
  public double Pos;           // vi tri theo phuong cat, mm
  public int Look = 1;
  public string Title=>Name+"-"+Name+(AlongY? " (dọc nhà)":" (ngang nhà)");
  public PgCut Clone() => (PgCut)MemberwiseClone();
}

public class PgGrid : MbMore
{
  public bool On;
  public List<double> Xs = new();  // toa do truc, mm
  public List<double> Ys = new();
  public double CW = 220, CD = 220;
  /// <summary>
  /// Xs and Ys are copied into new lists because MemberwiseClone would leave both grids sharing the
  /// same axis lists.
  /// </summary>
  public PgGrid Clone() { var g = (PgGrid)MemberwiseClone(); g.Xs = new(Xs); g.Ys = new(Ys); return g; }
  /// <summary>Truc theo X: A B … Z AA. Truc con lai: 1 2 3.</summary>
  public static string AxName(bool alongX, int i)
  {
    // Axes across the other direction are numbered from 1, so i = 0 gives "1". The invariant
    // culture keeps the digits the same on any machine locale.
    if (!alongX) return (i + 1).ToString(CultureInfo.InvariantCulture);
    string s = "";
    int k = i;
    // Bijective base-26 naming: after each letter, subtracting 1 makes the next digit start at A
    // rather than B. Examples: 0 → "A", 25 → "Z", 26 → "AA", 27 → "AB", 701 → "ZZ", 702 → "AAA".
    do { s = (char)('A' + k % 26) + s; k = k / 26 - 1; } while (k >= 0);
    return s;
  }
}

public class PgFreeStair
{
  public double OX, OY, Ang;     // mm; Ang do
  public double FX0, FY0, FX1, FY1;
  public double SY;
  public double SX = double.NaN;
  public double EX, EY;
  public List<double[]> Lines = new();
  public List<double[]> Walk;     // lối qua đại nghỉ trên mặt bằng, nếu có
  public string Spec;
}

public class PgFurnItem
{
  public string Type, Name, Label, File, Block, State, Props;
  public double W, D, MinW, MaxW, MinD, MaxD;
  public bool Tpl;
}

/// <summary>Một món đồ trong phòng. U dọc tường, V vuông góc tường.</summary>
public class PgFurn : MbMore
{
  public string Type, Name, Label;
  public string Cell;
  public string File, Block, State, Props;
  public double W, D;          // rộng dọc tường, sâu
  public bool Tpl;
  public int Wall = -1;        // tường đặt lên
  public double U, V;          // gốc, mm
  public int Rot;
  public int Group;            // mã nhóm
  public PgFurn Clone() => (PgFurn)MemberwiseClone();
  /// <summary>
  /// Builds a library entry from this item, leaving out placement (Wall, U, V, Rot, Group, Cell)
  /// and the size limits.
  /// </summary>
  public PgFurnItem Item() => new() { Type = Type, Name = Name, Label = Label,
    File = File, Block = Block, State = State, Props = Props, W = W, D = D, Tpl = Tpl };
}
