/*
 * Builds a stair layout and scores and places rooms in the depth direction. A convex-window clip
 * with a shoelace area tells whether a polygon overlaps a rectangle by more than 100 square units.
 * The stair builder tries straight flights, then turned ones, through the Free* stair routines,
 * and writes its turn setting into g.K180. Room depths are scored against bands scaled by net
 * width. The rear end of the building is placed from a net depth, which subtracts g.To at lot
 * edges and g.Hw elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static partial class PlanGen
{
    /// <summary>Giao giếng thang với đa giác khu ở: phần giao có diện tích trên 100 thì coi là chạm.</summary>
    private static bool TyPolyHits(List<double[]> P, double x0, double y0, double x1, double y1)
    {
        // Quick bounding-box reject. A polygon that only touches the rectangle's edge counts as no
        // hit.
        if (P.Max(q => q[0]) <= x0 || P.Min(q => q[0]) >= x1 || P.Max(q => q[1]) <= y0 || P.Min(q => q[1]) >= y1)
            return false;
        var cur = P;
        // Clips against four half-planes in turn (x≥x0, x≤x1, y≥y0, y≤y1). The loop stops early
        // once fewer than three vertices remain.
        for (int k = 0; k < 4 && cur.Count >= 3; k++)
        {
            double cv = k switch { 0 => x0, 2 => y0, 1 => x1, _ => y1 };
            int axis = k < 2 ? 0 : 1;
            bool keep = k is 0 or 2;
            var nxt = new List<double[]>();
            for (int i = 0; i < cur.Count; i++)
            {
                var A = cur[i];
                var B = cur[(i + 1) % cur.Count];
                bool ain = keep ? A[axis] >= cv : A[axis] <= cv, bin = keep ? B[axis] >= cv : B[axis] <= cv;
                if (ain) nxt.Add(A);
                if (ain != bin)
                {
                    // A and B lie on opposite sides of cv here, so their axis values differ and
                    // the division is defined.
                    double tt = (cv - A[axis]) / (B[axis] - A[axis]);
                    nxt.Add(new[] { A[0] + tt * (B[0] - A[0]), A[1] + tt * (B[1] - A[1]) });
                }
            }
            cur = nxt;
        }
        if (cur.Count < 3)
            return false;
        // The shoelace sum is signed, so Abs makes the result independent of winding. The 100
        // threshold ignores slivers along shared edges.
        double so = 0;
        for (int i = 0; i < cur.Count; i++)
        {
            var A = cur[i];
            var B = cur[(i + 1) % cur.Count];
            so += A[0] * B[1] - B[0] * A[1];
        }
        return Math.Abs(so) / 2 > 100;
    }


    /// <summary>Thang loại sàn ngay tại gốc (cũng dùng cho TẦNG TRAI: marker phải bao đúng thang, không đo chùm tia).</summary>
    private static PgBox TyStair(TyG g, double sw)
    {
        var o = g.O;
        // Provisional frame at Y0 5000, with room for two widths plus 300. The Free* routines then
        // resize it.
        var sb = new PgBox
        {
            Kind = "THANG", SKind = 3, STurn = 0, SRot = 0,
            X0 = g.Cx, X1 = o.W, Y0 = 5000, Y1 = 5000 + 2 * sw + 300,
            SW = sw, SB = 260, SGap = 100, SLand = 1000
        };
        FreeStairSize(sb, o, g.H, out _, out var dpl);
        // Depth is rounded up to a multiple of 10, e.g. dpl 1234 gives 1240.
        sb.Y1 = sb.Y0 + Math.Ceiling(dpl / 10) * 10;        // sảnh mép giếng (được phép chạm mép)
        bool stTu = false;
        // Straight flight, largest tread first. Treads above 270 are skipped when g.N < 5000. A
        // fit is accepted when the landing is between max(800, 0.85·SW) and 2000; with SW 1000
        // that means 850..2000.
        foreach (double s in new[] { 300, 280, 270, 260, PlanGen.TreadI })
        {
            if (s > 270 && g.N < 5000)
                continue;
            sb.STurn = 0;
            sb.SB = s;
            sb.SW = sw;
            FreeStairFit(sb, o, g.H);
            if (sb.SLand >= Math.Max(800, 0.85 * sb.SW) && sb.SLand <= 2000)
            {
                stTu = true;
                break;
            }
        }
        if (!stTu)
        {
            // Turned flight, with K180 values 5, 7 and 9 (5 is passed as 0). If none reaches
            // TreadI, the last fit is kept unless its tread is under 240.
            sb.STurn = 1;
            foreach (int kk in new[] { 5, 7, 9 })
            {
                FreeSetK180(sb, kk == 5 ? 0 : kk);
                sb.SW = sw;
                FreeStairFit(sb, o, g.H);
                if (sb.SB >= PlanGen.TreadI)
                {
                    stTu = true;
                    break;
                }
            }
            if (!stTu && sb.SB < 240)
                return null;
        }
        g.K180 = FreeK180(sb);
        Debug?.Add($"typo thang sw {sw}: turn {sb.STurn} SW {sb.SW} SB {sb.SB} SLand {sb.SLand} khung {sb.X0}..{sb.X1} x {sb.Y1}");
        // X0 is saved so the box can be reset after FreeStairBox. Only a leftward shift greater
        // than 1 rejects the stair.
        double x0w = sb.X0;
        FreeStairBox(sb, o, g.H, false);
        Debug?.Add($"   sau FreeStairBox {sb.X0}..{sb.X1} x {sb.Y0}..{sb.Y1}");
        if (sb.X0 < x0w - 1)
            return null;                                    // LỆCH tranh chỗ với thiết bị SANH
        sb.X0 = x0w;
        sb.X1 = o.W;
        // Null when the fitted width is more than 60 below the requested sw.
        return sb.SW < sw - 60 ? null : sb;
    }

    /// <summary>Ghép cặp chỉ khi lô đủ rộng, không thang máy, 3 phòng ngủ và tầng không có phòng chung.</summary>
    private static bool TyPairOk(TyG g, PgLevel L)
    {
        if (g.N < 6400 || g.Lift || L.Beds != 3)
            return false;
        return !L.Family && !L.Worship && !L.Tum && !L.Living && !L.Kitchen;
    }

    /// <summary>Điểm phạt chiều sâu phòng theo loại phòng; khách và bếp có trần diện tích riêng.</summary>
    private static double TyRoom(string k, double d, double nw)
    {
        // Any other room kind scores 0.
        if (k is not ("KHACH" or "ANBEP" or "PN" or "THO" or "SHC"))
            return 0;
        double lo = k switch
        {
            "KHACH" => System.Math.Max(3000, 12_000_000 / nw),
            "ANBEP" => System.Math.Max(2800, 9_000_000 / nw),
            "PN" => 2800,
            "THO" => 2400,
            "SHC" => 2600,
            _ => 0
        };
        double b = k switch { "KHACH" => 4000, "ANBEP" => 3800, "PN" => 3300, "THO" => 3000, _ => 3000 };
        double c = k switch { "KHACH" => 6000, "ANBEP" => 5200, "PN" => 4300, "THO" => 4200, _ => 4600 };
        double e = k switch { "KHACH" => 7600, "ANBEP" => 6400, "PN" => 5000, "THO" => 5200, _ => 6000 };
        double cap = k switch { "KHACH" => 30_000_000, "ANBEP" => 25_000_000, "PN" => 20_000_000, "THO" => 15_000_000, _ => 16_000_000 };
        double pl = k switch { "KHACH" => 36_000_000, "ANBEP" => 30_000_000, "PN" => 25_000_000, "THO" => 19_000_000, _ => 20_000_000 };
        // The upper bound c is capped at cap/nw but kept at least lo, and e stays at least c+300.
        // For PN with nw 4000: c=4300, e=5000, b=3300.
        c = System.Math.Max(lo, System.Math.Min(c, cap / nw));
        e = System.Math.Max(c + 300, System.Math.Min(e, pl / nw));
        b = System.Math.Min(b, c);
        if (k == "PN")
            b = System.Math.Max(b, System.Math.Min(c, 13_000_000 / nw));                            // phòng ngủ ≥13 m²
        b = System.Math.Max(b, System.Math.Min(c, nw / 2.1));
        // Penalties are checked from worst down. In the PN example, d 2500→530, d 7500→5000, d
        // 6000→400, d 3000→6, and d between 3300 and 4300→0.
        if (d < lo) return 500 + (lo - d) / 10;
        if (d > e + 2000) return 5000;
        if (d > e) return 300 + (d - e) / 10;
        return d < b ? (b - d) / 50 : d > c ? (d - c) / 50 : 0;
    }

    /// <summary>Ranh cuối phần xây phía sau: cuối phòng, hoặc lùi lại để chừa khoảng trống phía sau.</summary>
    private static double TyBuiltEnd(TyG g, double cs, double gt)
      => TyBuiltEnd(g, cs, gt, out _);

    private static double TyBuiltEnd(TyG g, double cs, double gt, out double km)
    {
        var lv0 = g.O.Levels[0];
        km = 0;
        // The start is pushed back by Bd1 (with lift) or Bd (without) only when level 0 has Wcs ≥
        // 1 and g.Sx ≤ 0.
        double y0 = cs + g.Sd + gt + (lv0.Wcs >= 1 && g.Sx <= 0 ? (g.Lift ? g.Bd1 : g.Bd) : 0);
        double ar = TyNet(g, y0, g.YR);
        if (lv0.Beds >= 1)
        {
            // Bedroom case: km marks the end of the front room, rounded to 10. The rear part adds
            // tac plus Ti.
            double km2 = System.Math.Max(3100, System.Math.Min(System.Math.Min(5000, 27_000_000.0 / g.N), ar * 0.55));
            double tac = System.Math.Max(2900, System.Math.Min(System.Math.Min(4500, 20_000_000.0 / g.N + g.Ti), ar - km2));
            km = System.Math.Round((y0 + km2) / 10.0) * 10;
            double yb2 = km + tac + g.Ti;
            // A rear gap of at least 1300 is kept; otherwise the build runs to YR.
            return g.YR - yb2 >= 1300 ? System.Math.Round(yb2 / 10.0) * 10 : g.YR;
        }
        // No-bedroom case: when net depth fits within ck, the build runs to YR. Otherwise the rear
        // gap is clamped to 1300..3000, then raised to at least ar−tk.
        double tk = System.Math.Max(4500, System.Math.Min(8000, 27_000_000.0 / g.N));
        double ck = System.Math.Min(6400, tk);
        if (ar <= ck)
            return g.YR;
        double tacK = System.Math.Max(1300, System.Math.Min(3000, ar - (ck - 400)));
        tacK = System.Math.Max(tacK, ar - tk);
        return System.Math.Round((g.YR - tacK) / 10.0) * 10;
    }
    /// <summary>
    /// Subtracts g.To at an end lying on the lot boundary (0 or D, within 1) and g.Hw at other
    /// ends.
    /// </summary>
    private static double TyNet(TyG g, double y0, double y1) => y1 - y0 - (y0 <= 1 ? g.To : g.Hw) - (y1 >= g.D - 1 ? g.To : g.Hw);
}
