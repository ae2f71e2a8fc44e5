using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // Phần tử của bộ vẽ phẳng Dwg. T: 'L' đoạn, 'P' đa tuyến (Cl = kín), 'C' tròn, 'D' chấm thép,
    // 'T' chữ, 'X' hatch, 'H'/'V' kích thước ngang/dọc, 'K' ô số hiệu thép (Pat = số), 'S' mũi tên đặc.
    public class E
    {
        public char T;
        public double X1, Y1, X2, Y2, R, H, Rot, Sc, Ang;
        public double Lf;                 // hệ số đổi chiều dài kích thước (0 = 1)
        public string S, Ly, Lt, Pat;
        public string K;                  // khóa kích thước (tham số gắn với DIM)
        public char Ha, Va;
        public bool Cl, Bold;
        public List<double[]> Pts;
    }

    // Ghi chú thép: điểm thanh (Tx, Ty), các thanh cùng nhóm (More), số hiệu + nhãn;
    // Ly là mức giá do bộ xếp đặt, Py là mức giá mong muốn (NaN = theo thanh).
    public class Co
    {
        public double Tx, Ty, Ly, Py = double.NaN;
        public object No;
        public string Lab;
        public List<double[]> More = new List<double[]>();
        public Co(double tx, double ty, object no, string lab) { Tx = tx; Ty = ty; No = no; Lab = lab; }

        // Nhóm thanh: thanh đầu làm điểm chính, còn lại vào More; nhóm rỗng → null (bộ xếp bỏ qua).
        public static Co Group(IList<double[]> pts, object no, string lab)
        {
            if (pts == null || pts.Count == 0) return null;
            var c = new Co(pts[0][0], pts[0][1], no, lab);
            c.More.AddRange(pts.Skip(1));
            return c;
        }
    }

    // Khung bao: rỗng khi chưa thêm điểm nào (X1 < X0).
    public class Bnd
    {
        public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
        public bool Empty => X1 < X0;
        public double W => X1 - X0;
        public double Ht => Y1 - Y0;
        public void Add(double x, double y)
        { X0 = Math.Min(X0, x); Y0 = Math.Min(Y0, y); X1 = Math.Max(X1, x); Y1 = Math.Max(Y1, y); }
    }
}
