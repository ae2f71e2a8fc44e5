using System;
using System.Collections.Generic;

namespace TorvoLia;

/// <summary>
/// Hình phác lỗ mở trong tường: mặt đứng có lỗ chữ nhật giữa khung, mặt bằng cắt qua chiều dày tường,
/// các kích thước rộng, cao, bậu và dày được gắn nhãn K để chỉnh trực tiếp trên hình.
/// </summary>
public static class OpeningSketch
{
    public static Dwg Build(int kind, double w, double h, double sill, double t)
    {
        // Minimum sizes keep the sketch drawable, at 100 mm for the opening and 20 mm for the
        // wall.
        w = Math.Max(100, w); h = Math.Max(100, h); t = Math.Max(20, t);
        var hox = kind == 2;
        // Only kind 2 keeps a sill; for other kinds the opening starts at ground level.
        if (kind != 2) sill = 0;
        sill = Math.Max(0, sill);
        var top = sill + h;                         // cao độ đỉnh lỗ, mm
        double H = Math.Max(w + 600, top + t + 600); // chiều cao khung hình
        // The scale is rounded to a step of 5 with a floor of 5. For H = 4000 it is
        // Math.Round(20)·5 = 100.
        double sc = Math.Max(5, Math.Round(H / 40.0 / 5) * 5);   // mặt đứng ≤ 40x40 đơn vị, lưới 5
        var d = new Dwg(sc);
        // Tags the element just added, so each call must come straight after its DimH or DimV.
        Action<string> tag = k => { var e = d.Es[d.Es.Count - 1]; if (e.T == 'H' || e.T == 'V') e.K = k; };

        // ---- mặt đứng ----
        double foot = Math.Max(300, w * 0.3), Lo = -w / 2 - foot, Lp = w / 2 + foot;
        double st = top + Math.Max(250, 0.15 * top);      // đỉnh khung hai bên
        d.L(Lo - 2 * sc, 0, Lp + 2 * sc, 0, "BT");         // mặt đất kéo dài quá mép
        d.L(Lo, 0, Lo, st, "LOT"); d.L(Lp, 0, Lp, st, "LOT"); d.L(Lo, st, Lp, st, "LOT");
        d.R(-w / 2, sill, w / 2, top, "BT");               // lỗ mở
        if (kind == 1) { d.L(w / 2, sill, -w / 2, sill + h / 2, "KT", "DASHED"); d.L(-w / 2, sill + h / 2, w / 2, top, "KT", "DASHED"); }
        else { d.L(0, sill, 0, top, "KT"); d.L(-w / 2, sill, 0, top, "KT", "DASHED"); d.L(w / 2, sill, 0, top, "KT", "DASHED"); }
        d.T(Lo, st + 2 * sc, "MẶT ĐỨNG", 2.2, 'l', 'b', 0, "TEXT", false);
        d.DimH(-w / 2, w / 2, top, st + 7 * sc);
        tag("width");
        // The sill dimension is drawn only when the sill exceeds 1 mm, so a zero-length dimension
        // is never tagged.
        if (hox && sill > 1) { d.DimV(0, sill, w / 2, Lp + 7 * sc); tag("sill"); }
        d.DimV(sill, top, w / 2, Lp + 7 * sc);
        tag("height");

        // ---- mặt bằng: chữ nhật quanh lỗ ----
        double yo = -10 * sc, yi = yo - t;    // mép ngoài, mép trong theo chiều dày tường
        d.R(Lo, yi, -w / 2, yo, "BT"); d.R(w / 2, yi, Lp, yo, "BT");   // má bên
        // The door swing is drawn as 17 points on a quarter circle of radius w, hinged at the left
        // jamb on the inner face.
        if (kind == 1) { d.L(-w / 2, yi, -w / 2, yi - w, "KT"); var pts = new List<double[]>(); for (int i = 0; i <= 16; i++) { double a = -Math.PI / 2 + i * (Math.PI / 2) / 16; pts.Add(new double[] { -w / 2 + w * Math.Cos(a), yi + w * Math.Sin(a) }); } d.P(pts, false, "KT", "DASHED"); }
        else { d.L(-w / 2, yi, w / 2, yi, "BT"); d.L(-w / 2, yo, w / 2, yo, "BT"); d.L(-w / 2, (yi + yo) / 2, w / 2, (yi + yo) / 2, "KT"); }
        d.T(Lo, yo + 1.5 * sc, "MẶT BẰNG", 2.2, 'l', 'b', 0, "TEXT", false);
        d.DimV(yi, yo, Lo, Lo - 7 * sc);
        tag("thick");
        return d;
    }
}
