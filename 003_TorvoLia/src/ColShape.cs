using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Hình dạng tiết diện cột: chữ nhật b×h, tròn đường kính D, chữ L.
    /// Mặc định: chữ nhật 220×300.
    /// Kích thước:
    ///   { "hinh":0|1|2, "b","h"[,"tb","th"] }  — tròn: D = b; L: tb/th = bề rộng nhánh (mặc định một nửa cạnh, tối thiểu 100).
    /// Bao của cột có tâm tại (0,0).
    /// </summary>
    public static class ColShape
    {
        public const int
            Rect = 0,
            Round = 1,
            L = 2;

        public const int Seg = 48;

        public static readonly string[] Names = { "Chữ nhật", "Tròn", "Chữ L" };

        static double V(Dictionary<string, double> p, string k, double d)
        { double x; return p == null || !p.TryGetValue(k, out x) ? d : x; }

        static string I(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>Kiểu hình (Rect/Round/L).</summary>
        public static int Kind(Dictionary<string, double> p)
        {
            int k = (int)Math.Round(V(p, "hinh", Rect));
            // Any value other than Round or L, including an out-of-range code, is treated as a
            // rectangle.
            return k == Round ? Round : k == L ? L : Rect;
        }

        /// <summary>Còn là cột chữ nhật (mặc định).</summary>
        public static bool IsRect(Dictionary<string, double> p) => Kind(p) == Rect;

        /// <summary>Chuẩn hóa kích thước: tròn → h = b; L → bề rộng nhánh giới hạn trong cạnh.</summary>
        public static void Dims(Dictionary<string, double> p, out int kind,
            out double b, out double h, out double tb, out double th)
        {
            kind = Kind(p);
            // Dimensions are kept at least 1 so later divisions and the polygon area stay
            // non-zero.
            b = Math.Max(1, V(p, "b", 220));
            h = Math.Max(1, V(p, "h", 300));
            tb = th = 0;
            if (kind == Round) h = b;
            else if (kind == L)
            {
                tb = LegT(V(p, "tb", 0), b);
                th = LegT(V(p, "th", 0), h);
            }
        }

        static double LegT(double t, double side)
        {
            // A NaN value also fails t > 0 and takes the default.
            if (!(t > 0)) t = Math.Max(100, Math.Round(side / 2)); // mặc định đối xứng 50%
            // A missing or non-positive leg width defaults to half the side but never below 100,
            // so b=220 gives 110. The result is then kept between 50 and side−50.
            return Math.Max(50, Math.Min(t, side - 50));
        }

        /// <summary>Ghi kích thước: 'bxh', tròn 'D…', chữ L 'Lbxhxtb' thêm '/th' khi hai nhánh khác nhau.</summary>
        public static string SizeText(Dictionary<string, double> p)
        {
            Dims(p, out int kind, out double b, out double h, out double tb, out double th);
            if (kind == Round) return "D" + I(b);
            // Values are printed rounded, so a difference under 0.5 mm would print the same and
            // the '/th' suffix is omitted.
            if (kind == L) return "L" + I(b) + "x" + I(h) + "x" + I(tb) + (Math.Abs(tb - th) > 0.5 ? "/" + I(th) : "");
            return I(b) + "x" + I(h);
        }

        // ---------- Hình học ----------

        /// <summary>Bao tiết diện quanh tâm (0,0), ngược chiều kim đồng hồ.</summary>
        public static List<double[]> Outline(Dictionary<string, double> p)
        { Dims(p, out int k, out double b, out double h, out double tb, out double th); return Outline(k, b, h, tb, th); }

        public static List<double[]> Outline(int k, double b, double h, double tb, double th)
        {
            double x0 = -b / 2, y0 = -h / 2, x1 = b / 2, y1 = h / 2;
            if (k == Round)
            {
                var pl = new List<double[]>();
                double rr = b / 2;
                for (int i = 0; i < Seg; i++)
                {
                    // With Seg = 48 the vertices are 7.5° apart, starting on +x and running
                    // counter-clockwise.
                    double a = 2 * Math.PI * i / Seg; // quay dương từ 0 (theo +x)
                    pl.Add(new[] { rr * Math.Cos(a), rr * Math.Sin(a) });
                }
                return pl;
            }
            if (k == L)
            {
                var pl = new List<double[]>
                {
                    new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y0 + th },
                    new[] { x0 + tb, y0 + th }, new[] { x0 + tb, y1 }, new[] { x0, y1 }
                };
                return pl;
            }
            return new List<double[]>
            {
                new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 }
            };
        }

        /// <summary>Bao đặt tại (x, y): co giãn sx/sy, xoay một góc rot; đảo thứ tự đỉnh khi bị lật.</summary>
        public static List<double[]> Placed(Dictionary<string, double> p, double x, double y, double rot,
            double sx = 1, double sy = 1)
        {
            double c = Math.Cos(rot), s = Math.Sin(rot);
            var pl = Outline(p).Select(q =>
                new[] { x + q[0] * sx * c - q[1] * sy * s, y + q[0] * sx * s + q[1] * sy * c }).ToList();
            // A negative sx·sy mirrors the outline, which reverses its winding. Reversing the list
            // restores counter-clockwise order.
            if (sx * sy < 0) pl.Reverse();
            return pl;
        }

        /// <summary>Diện tích (mm²).</summary>
        public static double Area(Dictionary<string, double> p)
        { Props(p, out double A, out _, out _, out _, out _, out _); return A; }

        /// <summary>Chu vi (mm).</summary>
        public static double Perimeter(Dictionary<string, double> p)
        { Dims(p, out int k, out double b, out double h, out _, out _); return k == Round ? Math.PI * b : 2 * (b + h); }

        /// <summary>Diện tích, trọng tâm, mômen quán tính Ix, Iy và J (mm², mm⁴).</summary>
        public static void Props(Dictionary<string, double> p, out double A,
            out double cx, out double cy, out double Ix, out double Iy, out double J)
        { Dims(p, out int k, out double b, out double h, out double tb, out double th); Props(k, b, h, tb, th, out A, out cx, out cy, out Ix, out Iy, out J); }

        public static void Props(int k, double b, double h, double tb, double th,
            out double A, out double cx, out double cy, out double Ix, out double Iy, out double J)
        {
            if (k == Round)
            {
                A = Math.PI * b * b / 4.0;
                cx = cy = 0;
                Ix = Iy = Math.PI * Math.Pow(b, 4) / 64.0;
                J = 2 * Ix;
                return;
            }
            if (k != L)
            {
                A = b * h; cx = cy = 0;
                Ix = b * h * h * h / 12.0; Iy = h * b * b * b / 12.0;
                J = RectJ(b, h);
                return;
            }
            // The L outline is counter-clockwise, so PolyProps sees a positive area here.
            PolyProps(Outline(k, b, h, tb, th), out A, out cx, out cy, out Ix, out Iy);
            // The L is split into the full-width bottom leg b×th and the upright leg tb×(h−th)
            // above it, so the two rectangles do not overlap and their J values are simply added.
            J = RectJ(b, th) + RectJ(tb, h - th); // ghép hai chữ nhật
        }

        /// <summary>Hằng số Saint-Venant J của chữ nhật (= a·s³(1/3 − 0,21·q(1 − q⁴/12)), a = cạnh lớn, s = cạnh nhỏ, q = s/a).</summary>
        public static double RectJ(double b, double h)
        {
            // The order of the arguments does not matter because the larger and smaller sides are
            // picked here.
            double a = Math.Max(b, h), s = Math.Min(b, h), q = s / a;
            // For a square, q=1 gives a·s³·(1/3 − 0.21·11/12) ≈ 0.1408·a⁴.
            return a * s * s * s * (1.0 / 3.0 - 0.21 * q * (1 - Math.Pow(q, 4.0) / 12.0));
        }

        /// <summary>Đa giác khép kín: diện tích, trọng tâm, mômen quanh trục qua tâm.</summary>
        public static void PolyProps(IList<double[]> P, out double A, out double cx, out double cy, out double Ix, out double Iy)
        {
            double sA = 0, sx = 0, sy = 0, sxx = 0, syy = 0;
            int n = P.Count;
            for (int i = 0; i < n; i++)
            {
                double x0 = P[i][0], y0 = P[i][1], x1 = P[(i + 1) % n][0], y1 = P[(i + 1) % n][1];
                double cr = x0 * y1 - x1 * y0;
                sA += cr;
                sx += (x0 + x1) * cr; sy += (y0 + y1) * cr;
                sxx += (y0 * y0 + y0 * y1 + y1 * y1) * cr;
                syy += (x0 * x0 + x0 * x1 + x1 * x1) * cr;
            }
            sA /= 2;
            // Collinear or empty outlines have near-zero area. They return all zeros so the
            // centroid division never runs.
            if (Math.Abs(sA) < 1e-12) { A = cx = cy = Ix = Iy = 0; return; }
            cx = sx / (6 * sA); cy = sy / (6 * sA);
            sxx /= 12; syy /= 12;
            // A clockwise vertex order gives a negative signed area. Flipping all three sums keeps
            // A, Ix and Iy positive for either winding, while cx and cy were already correct
            // because both numerator and denominator carry the same sign.
            if (sA < 0) { sA = -sA; sxx = -sxx; syy = -syy; }
            A = sA;
            // The sums give second moments about the origin. The parallel-axis term moves them to
            // the centroid, which for an L is not at (0,0).
            Ix = sxx - sA * cy * cy;
            Iy = syy - sA * cx * cx;
        }

        // ---------- Cốt dọc đều theo chu vi ----------

        /// <summary>Tọa độ tim cốt dọc (tâm cột tại 0,0).</summary>
        public static List<double[]> Bars(Dictionary<string, double> p)
        {
            Dims(p, out int k, out double b, out double h, out double tb, out double th);
            return Bars(k, b, h, tb, th, V(p, "a", 25), V(p, "dd", 6), V(p, "dM", 16),
                (int)V(p, "nB", 2), (int)V(p, "nH", 2));
        }

        public static List<double[]> Bars(int k, double b, double h, double tb, double th,
            double a, double dd, double d, int nB, int nH)
        {
            // e is the distance from the face to the bar centre: cover + tie diameter + half the
            // bar diameter. With the defaults this is 25 + 6 + 8 = 39.
            double e = a + dd + d / 2.0;
            var P = new List<double[]>();
            // Clamping to at least 2 keeps Range dividing by n−1 ≥ 1 and keeps Take(nH−2)
            // non-negative.
            nB = Math.Max(2, nB); nH = Math.Max(2, nH);

            if (k == Round)
            {
                int n = RoundCount(nB);
                // Bars sit on a circle of radius b/2 − e, which is the cover measured to the bar
                // centre.
                double rr = b / 2 - e;
                for (int i = 0; i < n; i++)
                {
                    // Bars start at the top and run counter-clockwise, unlike the outline, which
                    // starts on +x.
                    double ang = Math.PI / 2 + 2 * Math.PI * i / n; // từ đỉnh trên, ngược chiều kim đồng hồ
                    P.Add(new[] { rr * Math.Cos(ang), rr * Math.Sin(ang) });
                }
                return P;
            }

            if (k != L)
            {
                double x0 = b / 2 - e, y0 = h / 2 - e;
                foreach (double xx in Range(-x0, x0, nB))
                {
                    P.Add(new[] { xx, y0 });
                    P.Add(new[] { xx, -y0 });
                }
                // The first and last values are the corner bars already placed by the top and
                // bottom rows, so only the nH−2 interior positions are added on the sides.
                foreach (double yy in Range(-y0, y0, nH).Skip(1).Take(nH - 2))
                {
                    P.Add(new[] { -x0, yy });
                    P.Add(new[] { x0, yy });
                }
                return P;
            }

            // L — bám bao khép kín
            double minx = -b / 2 + e, maxx = b / 2 - e, miny = -h / 2 + e, maxy = h / 2 - e;
            double lx = -b / 2 + tb - e, ly = -h / 2 + th - e;
            Action<double, double> add = (x, y) =>
            {
                // Corners are shared by two edges. Any bar within 1 mm of an existing one on both
                // axes is not added again.
                if (!P.Any(q => Math.Abs(q[0] - x) < 1 && Math.Abs(q[1] - y) < 1)) P.Add(new[] { x, y });
            };
            foreach (double xx in Range(minx, maxx, nB)) add(xx, miny);
            // The left column starts at miny, so its first bar coincides with the first bottom
            // bar. The 1 mm duplicate check drops it.
            foreach (double yy in Range(miny, maxy, nH)) add(minx, yy);
            double stepB = (maxx - minx) / (nB - 1), stepH = (maxy - miny) / (nH - 1);
            // The inner horizontal edge of the L reuses the spacing of the outer bottom edge. For
            // example, a run of 200 with stepB 100 gives ceil(2)+1 = 3 bars. The 1e-6 stops
            // 2.0000001 from rounding up to an extra bar.
            if (maxx - lx > 1) foreach (double xx in Range(lx, maxx, Math.Max(2, (int)Math.Ceiling((maxx - lx) / stepB - 1e-6) + 1))) add(xx, ly);
            else add(maxx, ly);
            if (maxy - ly > 1) foreach (double yy in Range(ly, maxy, Math.Max(2, (int)Math.Ceiling((maxy - ly) / stepH - 1e-6) + 1))) add(lx, yy);
            else add(lx, maxy);
            return P;
        }

        /// <summary>Số thanh cột tròn = nB, tối thiểu 6.</summary>
        public static int RoundCount(int nB) => Math.Max(6, nB);

        /// <summary>Số cốt chính.</summary>
        public static int BarCount(Dictionary<string, double> p)
        {
            int k = Kind(p);
            int nB = Math.Max(2, (int)V(p, "nB", 2)), nH = Math.Max(2, (int)V(p, "nH", 2));
            // Only rectangles use the closed form, for example nB=3, nH=4 gives 6 + 4 = 10 bars.
            // Round and L sections count the generated positions, so their deduplication and
            // minimum counts apply.
            return k != Rect ? Bars(p).Count : 2 * nB + 2 * (nH - 2);
        }

        static List<double> Range(double a, double b, int n)
        {
            var L = new List<double>();
            // A count of 0 or 1 gives a single point at the midpoint.
            if (n <= 1) { L.Add((a + b) / 2); return L; }
            for (int i = 0; i < n; i++) L.Add(a + (b - a) * i / (n - 1));
            return L;
        }

        // ---------- Cốt đai ----------

        public sealed class Tie
        {
            public string Name;
            public string Type;
            public double[] Dims;
            public List<double[]> Poly;
            public double R; // tròn: bán kính mép ngoài đai
        }

        /// <summary>
        /// Cốt đai: chữ nhật — một đai ngoài · tròn — một đai vòng · L — hai đai, mỗi nhánh một đai.
        /// </summary>
        public static List<Tie> Ties(Dictionary<string, double> p)
        {
            Dims(p, out int k, out double b, out double h, out double tb, out double th);
            double a = V(p, "a", 25), dd = V(p, "dd", 6);
            var O = new List<Tie>();
            if (k == Round)
            {
                double R = b / 2 - a;
                // The length is measured along the tie centreline, at R − dd/2 from the centre,
                // where R is the outer edge of the tie.
                O.Add(new Tie { Name = "Đai tròn cột (nối chồng)", Type = "P", Dims = new[] { 2 * Math.PI * (R - dd / 2) }, R = R });
            }
            else if (k == L)
            {
                double x0 = -b / 2 + a, y0 = -h / 2 + a;
                // Both L ties start at the same inner corner (x0, y0), so they overlap in the
                // corner block. Each tie covers one full leg.
                O.Add(new Tie { Name = "Đai nhánh ngang cột", Type = "O", Dims = new[] { b - 2 * a, th - 2 * a },
                    Poly = Box(x0, y0, b / 2 - a, -h / 2 + th - a) });
                O.Add(new Tie { Name = "Đai nhánh đứng cột", Type = "O", Dims = new[] { tb - 2 * a, h - 2 * a },
                    Poly = Box(x0, y0, -b / 2 + tb - a, h / 2 - a) });
            }
            else O.Add(new Tie { Name = "Đai cột", Type = "O", Dims = new[] { b - 2 * a, h - 2 * a },
                Poly = Box(-b / 2 + a, -h / 2 + a, b / 2 - a, h / 2 - a) });
            return O;
        }

        static List<double[]> Box(double x0, double y0, double x1, double y1)
            => new List<double[]> { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };

        // ---------- Cạnh tiết diện ----------

        /// <summary>Cạnh nhỏ tiết diện (mm) — L: nhánh, tròn: Ø.</summary>
        public static double MinSide(Dictionary<string, double> p)
        { Dims(p, out int k, out double b, out double h, out double tb, out double th); return k == L ? Math.Min(tb, th) : Math.Min(b, h); }

        /// <summary>Cạnh lớn tiết diện (mm).</summary>
        public static double MaxSide(Dictionary<string, double> p)
        { Dims(p, out _, out double b, out double h, out _, out _); return Math.Max(b, h); }
    }
}
