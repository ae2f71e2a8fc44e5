using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Chi tiết thoát nước theo thông số DrainP (mm, tỉ lệ "scale"): mặt cắt hố ga (thành, bản đáy, gờ chân thành, lót,
    /// tấm đan, ống vào / ra, thép đáy), rãnh có tấm đan, đế cống tròn, hố đào cống và hố đào hố ga (mái dốc 1:m); kích thước,
    /// cao độ và tên hình. Mặt hoàn thiện ở y = 0.</summary>
    public static class DrainGen
    {
        static string I(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);

        public static Dwg Build(DrainP p)
        {
            double S = p["scale"] > 0 ? p["scale"] : 20;
            var d = new Dwg(S);
            switch (p.Kind)
            {
                case 0: Pit(d, p, p["a"], p["h"], 0); break;
                case 1: Pit(d, p, p["a"], p["h"], p["d"]); break;
                case 2: Base(d, p); break;
                case 3: Trench(d, p["d"] + 2 * p["tp"] + 2 * p["w"], p["hc"], p["tl"], p["m"], d2 => Pipe(d, p, d2)); break;
                case 5: Pit(d, p, p["b"], p["h"], 0); break;
                default: Trench(d, p["bo"] + 2 * p["w"], p["h"], p["tl"], p["m"], y => { double b = p["bo"] / 2; d.R(-b, y, b, 0); d.R(-b + p["t"], y + p["t"], b - p["t"], 0); }); break;
            }
            var bd = d.Bounds();
            d.Title((bd.X0 + bd.X1) / 2, bd.Y0 - 10 * S, "MẶT CẮT " + DrainP.KindShort[Math.Max(0, Math.Min(DrainP.KindShort.Length - 1, p.Kind))].ToUpper(CultureInfo.CurrentCulture),
                "TỈ LỆ 1:" + I(S));
            return d;
        }

        /// <summary>Hố ga / rãnh: lòng rộng a sâu h; thành dày t (gạch: đổ bê tông gờ chân thành), bản đáy tb, lót tl rộng hơn ext
        /// mỗi bên, tấm đan tc; ống ra (pipe &gt; 0: cống D đáy cách đáy hố sump) ở thành phải, ống vào ở thành trái / phía trước.</summary>
        static void Pit(Dwg d, DrainP p, double a, double h, double pipe)
        {
            double S = d.S, t = p["t"], tb = p["tb"], tl = p["tl"], ext = p["ext"], tc = p["tc"];
            double yb = -h, x0 = -t, x1 = a + t;
            d.HatchLot(x0 - ext, yb - tb - tl, x1 + ext, yb - tb);
            d.R(x0 - (p.Kind == 0 ? 0 : ext), yb - tb, x1 + (p.Kind == 0 ? 0 : ext), yb);
            d.Hatch(Dwg.Rect(x0 - (p.Kind == 0 ? 0 : ext), yb - tb, x1 + (p.Kind == 0 ? 0 : ext), yb), "ANSI31", 0.5);
            foreach (var (w0, w1) in new[] { (x0, 0.0), (a, x1) })
            {
                d.R(w0, yb, w1, -tc);
                d.Hatch(Dwg.Rect(w0, yb, w1, -tc), "ANSI31", p["vl"] == 1 ? 1 : 0.5, p["vl"] == 1 ? Math.PI / 2 : 0);
            }
            if (p["hgo"] > 0 && p["bgo"] > 0)
                foreach (var (g0, g1) in new[] { (0.0, p["bgo"]), (a - p["bgo"], a) })
                    d.R(g0, yb, g1, yb + p["hgo"]);
            d.R(x0, -tc, x1, 0);
            d.Hatch(Dwg.Rect(x0, -tc, x1, 0), "ANSI31", 0.5);
            if (pipe > 0) { d.C(a + t / 2, yb + p["sump"] + pipe / 2, pipe / 2); d.C(-t / 2, yb + p["sump"] + pipe / 2, pipe / 2); }
            else
            {
                if (p["dout"] > 0) d.C(a + t / 2, yb + p["hout"] + p["dout"] / 2, p["dout"] / 2);
                if (p["din1"] > 0) d.C(-t / 2, -p["hin1"] + p["din1"] / 2, p["din1"] / 2);
                if (p["din2"] > 0) d.C(a / 2, -p["hin2"] + p["din2"] / 2, p["din2"] / 2, "BT", "DASHED");
            }
            // Bottom bars: a row of dots 40 above the slab underside, and a second row under its top for two layers.
            if (p["dt"] > 0 && p["at"] > 0)
                for (double x = x0 + 50; x <= x1 - 50 + 1e-6; x += p["at"])
                {
                    d.Bar(x, yb - tb + 40, p["dt"]);
                    if (p["lt"] == 1) d.Bar(x, yb - 40, p["dt"]);
                }
            if (p["dt"] > 0) d.T(x1 + ext + 3 * S, yb - tb / 2, "Ø" + I(p["dt"]) + "a" + I(p["at"]), 2.5);
            d.ChainH(new[] { x0, 0, a, x1 }, yb - tb - tl, yb - tb - tl - 8 * S);
            d.ChainV(new[] { yb - tb - tl, yb - tb, yb, -tc, 0 }, x1 + ext, x1 + ext + 12 * S);
            d.Elev(x0 - ext - 4 * S, 0, 0);
            d.Elev(a / 2, yb, -h / 1000);
        }

        /// <summary>Đế cống: cống D thành tp đặt trên đế rộng w cao hs, bê tông dưới đáy cống hb; thép đế lớp bảo vệ c.</summary>
        static void Base(Dwg d, DrainP p)
        {
            double S = d.S, r0 = p["d"] / 2, r1 = r0 + p["tp"], w = p["w"], hs = p["hs"], cy = p["hb"] + r1;
            // The cradle follows the outer pipe wall up to the top of the base.
            var poly = new List<double[]> { new[] { -w / 2, 0.0 }, new[] { w / 2, 0.0 }, new[] { w / 2, hs } };
            if (hs > cy - r1)
            {
                double y = Math.Min(hs, cy), a0 = Math.Asin((y - cy) / r1);
                for (int i = 0; i <= 24; i++) { double a = a0 - (a0 + Math.PI + a0) * i / 24.0; poly.Add(new[] { r1 * Math.Cos(a), cy + r1 * Math.Sin(a) }); }
            }
            poly.Add(new[] { -w / 2, hs });
            d.P(poly, true);
            d.Hatch(poly, "ANSI31", 0.5);
            d.C(0, cy, r1); d.C(0, cy, r0);
            double c = p["c"];
            d.P(new List<double[]> { new[] { -w / 2 + c, hs - c }, new[] { -w / 2 + c, c }, new[] { w / 2 - c, c }, new[] { w / 2 - c, hs - c } }, false, "THEP");
            d.T(w / 2 + 3 * S, c, "Ø" + I(p["d2"]) + "a" + I(p["s2"]) + "; Ø" + I(p["d1"]) + "a" + I(p["s1"]), 2.5);
            d.DimH(-w / 2, w / 2, 0, -8 * S);
            d.ChainV(new[] { 0, p["hb"], hs }, w / 2, w / 2 + 12 * S);
            d.T(0, cy + r1 + 3 * S, "CỐNG D" + I(p["d"]), 2.5, 'c');
        }

        /// <summary>Hố đào đáy rộng b, sâu h (mặt đất y = 0), mái dốc 1:m; lót dày tl; body vẽ phần trong hố từ mặt lót.</summary>
        static void Trench(Dwg d, double b, double h, double tl, double m, Action<double> body)
        {
            double S = d.S, top = b / 2 + m * h;
            d.P(new List<double[]> { new[] { -top, 0.0 }, new[] { -b / 2, -h }, new[] { b / 2, -h }, new[] { top, 0.0 } }, false, "KT");
            d.Ground(-top - 10 * S, top + 10 * S, 0);
            d.HatchLot(-b / 2, -h, b / 2, -h + tl);
            body(-h + tl);
            d.DimH(-b / 2, b / 2, -h, -h - 8 * S);
            d.DimV(-h, 0, top, top + 10 * S);
            d.T(top / 2 + b / 4, -h / 2, "1:" + m.ToString("0.##", CultureInfo.InvariantCulture), 2.5);
        }

        /// <summary>Cống trong hố đào: đế bê tông dc dưới đáy ống, ống D thành tp, cát đệm tới trên đỉnh ống sand.</summary>
        static void Pipe(Dwg d, DrainP p, double y)
        {
            double r1 = p["d"] / 2 + p["tp"], cy = y + p["dc"] + r1;
            if (p["dc"] > 0) d.R(-r1 - 100, y, r1 + 100, y + p["dc"] + r1 / 2);
            d.C(0, cy, r1); d.C(0, cy, p["d"] / 2);
            d.L(-r1 - p["w"], cy + r1 + p["sand"], r1 + p["w"], cy + r1 + p["sand"], "KT", "DASHED");
            d.T(0, cy + r1 + p["sand"] + 2 * d.S, "CÁT ĐỆM", 2.5, 'c');
        }
    }
}
