using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorvoLia
{
    /// <summary>Chi tiết hố ga, cống, rãnh (DrainP.Kinds) vẽ theo thông số đã kiểm (mm, tỉ lệ 1:scale): mặt cắt có kích
    /// thước, vật liệu, thép, ghi chú, tên hình; hố ga và rãnh thêm mặt bằng.</summary>
    public static class DrainGen
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        static string N(double v) => v.ToString("0.##", CI);

        public static Dwg Build(DrainP p)
        {
            var d = new Dwg(p["scale"]);
            switch (p.Kind)
            {
                case 0: Pit(d, p, false); break;
                case 1: Pit(d, p, true); break;
                case 2: Saddle(d, p); break;
                case 3: Trench(d, p); break;
                case 5: Channel(d, p); break;
                default: PitDig(d, p); break;
            }
            return d;
        }

        /// <summary>Tô vật liệu thành: BTCT (0) hay gạch xây (1).</summary>
        static void Wall(Dwg d, List<double[]> poly, bool brick)
        {
            d.P(poly, true, "BT");
            if (brick) d.Hatch(poly, "ANSI31", 0.6); else d.Hatch(poly, "AR-CONC", 0.028);
        }

        static void Conc(Dwg d, List<double[]> poly) { d.P(poly, true, "BT"); d.Hatch(poly, "AR-CONC", 0.028); }

        /// <summary>Thép bản đáy: hàng chấm Ø dt bước at, lớp dưới (và lớp trên khi lt = 1), bảo vệ 40.</summary>
        static void SlabBars(Dwg d, DrainP p, double x0, double x1, double yb, double yt)
        {
            double dt = p["dt"], at = p["at"];
            if (dt <= 0) return;
            var ys = p["lt"] >= 1 ? new[] { yb + 40, yt - 40 } : new[] { yb + 40 };
            foreach (double y in ys)
                for (double x = x0 + 50; x <= x1 - 50 + 1e-6; x += at) d.Bar(x, y + dt / 2, dt);
            d.Key(x1 + 8 * d.S, yb + 40, 1, "Ø" + N(dt) + " a" + N(at) + (ys.Length > 1 ? " (2 lớp)" : ""));
        }

        /// <summary>Hố ga (kind 0 thăm nước thải / kind 1 thu nước mưa): mặt cắt dọc lòng a và mặt bằng.</summary>
        static void Pit(Dwg d, DrainP p, bool rain)
        {
            double a = p["a"], b = rain ? p["a"] : p["b"], h = p["h"], t = p["t"], tb = p["tb"], tl = p["tl"], ext = p["ext"], tc = p["tc"];
            double hgo = p["hgo"], bgo = p["bgo"], S = d.S;
            bool brick = p["vl"] >= 1;
            // Mặt hoàn thiện tại y = 0; lòng hố 0..a, đáy trong y = −h.
            Conc(d, Dwg.Rect(-t, -tc, a + t, 0));
            Wall(d, Dwg.Rect(-t, -h, 0, -tc), brick);
            Wall(d, Dwg.Rect(a, -h, a + t, -tc), brick);
            if (hgo > 0) { Conc(d, Dwg.Rect(0, -h, bgo, -h + hgo)); Conc(d, Dwg.Rect(a - bgo, -h, a, -h + hgo)); }
            Conc(d, Dwg.Rect(-t - ext, -h - tb, a + t + ext, -h));
            if (tl > 0) { d.HatchLot(-t - 2 * ext, -h - tb - tl, a + t + 2 * ext, -h - tb); d.LotNote(a / 2, -h - tb - tl / 2, a + t + 2 * ext + 30 * S, -h - tb - tl - 6 * S); }
            SlabBars(d, p, -t - ext, a + t + ext, -h - tb, -h);
            d.Ground(-t - 2 * ext - 10 * S, -t, 0); d.Ground(a + t, a + t + 2 * ext + 10 * S, 0);
            d.Elev(-t - 2 * ext - 6 * S, 0, 0);
            if (!rain)
            {
                double dout = p["dout"], hout = p["hout"], din1 = p["din1"], hin1 = p["hin1"], din2 = p["din2"], hin2 = p["hin2"], drop = p["drop"];
                if (dout > 0) { d.R(a, -h + hout, a + t + 15 * S, -h + hout + dout, "ONG"); d.T(a + t + 2 * S, -h + hout + dout + 1.5 * S, "ỐNG RA Ø" + N(dout)); }
                if (din1 > 0)
                {
                    d.R(-t - 15 * S, -hin1, 0, -hin1 + din1, "ONG"); d.T(-t - 15 * S, -hin1 + din1 + 1.5 * S, "ỐNG VÀO Ø" + N(din1));
                    // Ống đứng: cút 90° đưa nước từ ống vào xuống gần đáy hố.
                    if (drop > 0 && -h + drop < -hin1) d.R(din1 * 0.2, -h + drop, din1 * 1.2, -hin1, "ONG");
                }
                if (din2 > 0) { d.C(a / 2, -hin2 + din2 / 2, din2 / 2, "ONG"); d.T(a / 2 + din2 / 2 + S, -hin2 + din2, "ỐNG VÀO 2 Ø" + N(din2)); }
            }
            else
            {
                double dd = p["d"], sump = p["sump"], frame = p["frame"], curb = p["curb"], grate = p["grate"];
                d.R(-t - 15 * S, -h + sump, 0, -h + sump + dd, "ONG"); d.R(a, -h + sump, a + t + 15 * S, -h + sump + dd, "ONG");
                d.T(a + t + 2 * S, -h + sump + dd + 1.5 * S, "CỐNG BTCT D" + N(dd));
                if (curb > 0) { Conc(d, Dwg.Rect(-t - curb, 0, -t, grate + 150)); d.T(-t - curb, grate + 150 + 1.5 * S, "BÓ VỈA " + N(curb)); }
                if (grate > 0) { for (double x = -t + 30; x < 0; x += 60) d.L(x, 0, x, grate, "THEP"); d.T(-t, grate + 4 * S, "SONG CHẮN RÁC"); }
                if (frame > 0) { d.L(frame - t, 0, frame - t, -50, "THEP"); d.L(a + t - frame, 0, a + t - frame, -50, "THEP"); d.T(a / 2, 2 * S, "KHUNG THÉP V50", 2.5, 'c'); }
            }
            d.T(a / 2, -tc / 2, "TẤM ĐAN BTCT DÀY " + N(tc), 2.5, 'c', 'm');
            d.ChainH(new[] { -t, 0.0, a, a + t }, -h - tb - tl, -h - tb - tl - 12 * S);
            d.DimH(-t - ext, a + t + ext, -h - tb - tl, -h - tb - tl - 20 * S);
            d.ChainV(new[] { -h - tb - tl, -h - tb, -h, -tc, 0.0 }, a + t + ext, a + t + 2 * ext + 16 * S);
            d.T(a / 2, -h / 2, (brick ? "THÀNH XÂY GẠCH" : "THÀNH BTCT") + " DÀY " + N(t), 2.5, 'c', 'm');
            d.T(a / 2, -h + hgo + 2 * S, "BÊ TÔNG " + (p.Conc ?? ""), 2.5, 'c');
            d.Title(a / 2, 22 * S, "MẶT CẮT " + (rain ? "HỐ GA THU NƯỚC MƯA" : "HỐ GA THĂM") + (!string.IsNullOrEmpty(p.Name) ? " " + p.Name.ToUpperInvariant() : ""),
                "TỈ LỆ 1:" + N(S) + (p["n"] > 1 ? " — SỐ LƯỢNG " + N(p["n"]) + " HỐ" : ""));
            // Mặt bằng bên phải mặt cắt: lòng a × b, thành t.
            double ox = a + t + 2 * ext + 45 * S;
            d.R(ox - t, -b / 2 - t, ox + a + t, b / 2 + t, "BT"); d.R(ox, -b / 2, ox + a, b / 2, "BT");
            d.Hatch(new List<double[]> { new[] { ox - t, -b / 2 - t }, new[] { ox + a + t, -b / 2 - t }, new[] { ox + a + t, b / 2 + t }, new[] { ox - t, b / 2 + t } }, brick ? "ANSI31" : "AR-CONC", brick ? 0.6 : 0.028);
            d.DimH(ox, ox + a, -b / 2 - t, -b / 2 - t - 10 * S); d.DimV(-b / 2, b / 2, ox + a + t, ox + a + t + 10 * S);
            d.Title(ox + a / 2, b / 2 + t + 12 * S, "MẶT BẰNG HỐ GA", "(BỎ TẤM ĐAN)");
        }

        /// <summary>Đế cống tròn BTCT: mặt cắt ngang (đế ôm ống, thép số 1 dọc, số 2 ngang) và mặt bên một đốt cống.</summary>
        static void Saddle(Dwg d, DrainP p)
        {
            double D = p["d"], tp = p["tp"], w = p["w"], hs = p["hs"], hb = p["hb"], c = p["c"], S = d.S;
            double R = D / 2 + tp, cy = hb + R;
            // Đế: chữ nhật w × hs khoét cung ngoài của ống (tâm cy).
            double xh = Math.Sqrt(Math.Max(0, R * R - (cy - hs) * (cy - hs)));
            var poly = new List<double[]> { new[] { -w / 2, 0.0 }, new[] { w / 2, 0.0 }, new[] { w / 2, hs }, new[] { xh, hs } };
            double a0 = Math.Atan2(hs - cy, xh), a1 = Math.Atan2(hs - cy, -xh);
            for (int i = 1; i < 24; i++) { double an = a0 - (a0 - a1) * i / 24; poly.Add(new[] { R * Math.Cos(an), cy + R * Math.Sin(an) }); }
            poly.Add(new[] { -xh, hs }); poly.Add(new[] { -w / 2, hs });
            Conc(d, poly);
            d.C(0, cy, R, "ONG"); d.C(0, cy, D / 2, "ONG");
            // Thép số 2 (ngang) chạy theo đáy và hai mép đế, móc b ở hai đầu; thép số 1 (dọc) là các chấm trên nó.
            double d1 = p["d1"], s1 = p["s1"], hk = p["hook"], yt = hs - c;
            d.P(new List<double[]> { new[] { -w / 2 + c + hk, yt }, new[] { -w / 2 + c, yt }, new[] { -w / 2 + c, c }, new[] { w / 2 - c, c }, new[] { w / 2 - c, yt }, new[] { w / 2 - c - hk, yt } }, false, "THEP");
            for (double x = -w / 2 + c + d1; x <= w / 2 - c - d1 + 1e-6; x += s1) d.Bar(x, c + d1, d1);
            d.Key(w / 2 + 8 * S, c, 1, "Ø" + N(d1) + " a" + N(s1) + " (dọc)");
            d.Key(w / 2 + 8 * S, yt, 2, "Ø" + N(p["d2"]) + " a" + N(p["s2"]) + " (ngang)");
            d.DimH(-w / 2, w / 2, 0, -12 * S);
            d.ChainV(new[] { 0.0, hb, hs }, -w / 2, -w / 2 - 10 * S);
            d.DimV(cy - D / 2, cy + D / 2, 0, -R - 8 * S);
            d.T(0, cy, "D" + N(D), 3, 'c', 'm');
            d.Title(0, cy + R + 14 * S, "MẶT CẮT ĐẾ CỐNG TRÒN BTCT D" + N(D), "TỈ LỆ 1:" + N(S) + " — BÊ TÔNG " + (p.Conc ?? ""));
            // Mặt bên một đốt cống: nseg đế dài l chia đều trên lseg.
            double ox = w / 2 + 50 * S, L = p["lseg"], l = p["l"]; int n = (int)p["nseg"];
            d.R(ox, hb, ox + L, hb + 2 * R, "ONG");
            var xs = new List<double>();
            for (int i = 0; i < n; i++)
            {
                double xc = ox + L * (i + 0.5) / n;
                Conc(d, Dwg.Rect(xc - l / 2, 0, xc + l / 2, hs)); xs.Add(xc - l / 2); xs.Add(xc + l / 2);
            }
            d.ChainH(xs, 0, -12 * S); d.DimH(ox, ox + L, hb + 2 * R, hb + 2 * R + 10 * S);
            d.Title(ox + L / 2, hb + 2 * R + 22 * S, "MẶT BÊN MỘT ĐỐT CỐNG", n + " ĐẾ / ĐỐT DÀI " + N(L));
        }

        /// <summary>Mặt cắt hố đào đặt cống: đáy rộng ống + 2 khoảng thao tác, mái 1:m, lót, đế, cát đệm, đất đắp.</summary>
        static void Trench(Dwg d, DrainP p)
        {
            double D = p["d"], tp = p["tp"], hc = p["hc"], w = p["w"], tl = p["tl"], dc = p["dc"], sand = p["sand"], m = p["m"], S = d.S;
            double R = D / 2 + tp, B = 2 * R + 2 * w, top = B / 2 + m * hc, cy = -hc + tl + dc + R;
            d.P(new List<double[]> { new[] { -top, 0.0 }, new[] { -B / 2, -hc }, new[] { B / 2, -hc }, new[] { top, 0.0 } }, false, "DAT");
            d.Ground(-top - 15 * S, -top, 0); d.Ground(top, top + 15 * S, 0);
            if (tl > 0) d.HatchLot(-B / 2, -hc, B / 2, -hc + tl);
            if (dc > 0) Conc(d, Dwg.Rect(-R, -hc + tl, R, -hc + tl + dc + R / 2));
            double ys = Math.Min(0, cy + R + sand), xs = B / 2 + m * (ys + hc);
            d.P(new List<double[]> { new[] { -xs, ys }, new[] { xs, ys } }, false, "DAT");
            d.Hatch(new List<double[]> { new[] { -B / 2, -hc + tl }, new[] { B / 2, -hc + tl }, new[] { xs, ys }, new[] { -xs, ys } }, "AR-SAND", 0.05);
            d.C(0, cy, R, "ONG"); d.C(0, cy, D / 2, "ONG");
            d.T(0, cy, "D" + N(D), 3, 'c', 'm');
            d.T(0, (ys + 0) / 2, "ĐẤT ĐẮP ĐẦM CHẶT K95", 2.5, 'c', 'm');
            d.T(xs, ys - 4 * S, "CÁT ĐỆM DÀY " + N(sand) + " TRÊN ĐỈNH CỐNG");
            d.T(B / 2 + m * hc / 2 + 3 * S, -hc / 2, "1:" + N(m));
            d.DimH(-B / 2, B / 2, -hc, -hc - 12 * S); d.DimH(-top, top, 0, 14 * S);
            d.ChainV(new[] { -hc, -hc + tl, cy - R, cy + R, 0.0 }, -top, -top - 20 * S);
            d.Elev(-top - 8 * S, 0, 0);
            d.Title(0, 26 * S, "MẶT CẮT HỐ ĐÀO ĐẶT CỐNG D" + N(D), "TỈ LỆ 1:" + N(S));
        }

        /// <summary>Mặt cắt hố đào hố ga: thân hố bề rộng ngoài bo, khoảng thao tác w, mái 1:m, bê tông lót.</summary>
        static void PitDig(Dwg d, DrainP p)
        {
            double bo = p["bo"], t = p["t"], h = p["h"], tl = p["tl"], w = p["w"], m = p["m"], S = d.S;
            double B = bo + 2 * w, top = B / 2 + m * h;
            d.P(new List<double[]> { new[] { -top, 0.0 }, new[] { -B / 2, -h }, new[] { B / 2, -h }, new[] { top, 0.0 } }, false, "DAT");
            d.Ground(-top - 15 * S, -top, 0); d.Ground(top, top + 15 * S, 0);
            if (tl > 0) { d.HatchLot(-bo / 2 - 100, -h, bo / 2 + 100, -h + tl); d.LotNote(0, -h + tl / 2, top + 25 * S, -h - 8 * S); }
            Wall(d, Dwg.Rect(-bo / 2, -h + tl, -bo / 2 + t, 0), false); Wall(d, Dwg.Rect(bo / 2 - t, -h + tl, bo / 2, 0), false);
            d.T(0, -h / 2, "HỐ GA", 3, 'c', 'm');
            d.T(B / 2 + m * h / 2 + 3 * S, -h / 2, "1:" + N(m));
            d.ChainH(new[] { -B / 2, -bo / 2, bo / 2, B / 2 }, -h, -h - 12 * S); d.DimH(-top, top, 0, 14 * S);
            d.ChainV(new[] { -h, -h + tl, 0.0 }, -top, -top - 12 * S);
            d.Elev(-top - 8 * S, 0, 0);
            d.Title(0, 26 * S, "MẶT CẮT HỐ ĐÀO HỐ GA", "TỈ LỆ 1:" + N(S));
        }

        /// <summary>Rãnh / cống hộp có tấm đan: mặt cắt ngang (tấm đan gác lên bậc trong thành) và thống kê tấm đan.</summary>
        static void Channel(Dwg d, DrainP p)
        {
            double b = p["b"], h = p["h"], t = p["t"], tb = p["tb"], tl = p["tl"], ext = p["ext"], tc = p["tc"], lip = p["lip"];
            double hgo = p["hgo"], bgo = p["bgo"], S = d.S;
            bool brick = p["vl"] >= 1;
            // Mặt tấm đan y = 0; đáy trong y = −h; tấm đan rộng b + 2·lip gác vào bậc của thành.
            Conc(d, Dwg.Rect(-lip, -tc, b + lip, 0));
            Wall(d, new List<double[]> { new[] { -t, -h }, new[] { 0.0, -h }, new[] { 0.0, -tc }, new[] { -lip, -tc }, new[] { -lip, 0.0 }, new[] { -t, 0.0 } }, brick);
            Wall(d, new List<double[]> { new[] { b, -h }, new[] { b + t, -h }, new[] { b + t, 0.0 }, new[] { b + lip, 0.0 }, new[] { b + lip, -tc }, new[] { b, -tc } }, brick);
            if (hgo > 0 && bgo > 0) { Conc(d, Dwg.Rect(0, -h, bgo, -h + hgo)); Conc(d, Dwg.Rect(b - bgo, -h, b, -h + hgo)); }
            Conc(d, Dwg.Rect(-t - ext, -h - tb, b + t + ext, -h));
            if (tl > 0) { d.HatchLot(-t - ext, -h - tb - tl, b + t + ext, -h - tb); d.LotNote(b / 2, -h - tb - tl / 2, b + t + ext + 30 * S, -h - tb - tl - 6 * S); }
            SlabBars(d, p, -t - ext, b + t + ext, -h - tb, -h);
            d.Ground(-t - ext - 12 * S, -t, 0); d.Ground(b + t, b + t + ext + 12 * S, 0);
            d.ChainH(new[] { -t, 0.0, b, b + t }, -h - tb - tl, -h - tb - tl - 12 * S);
            d.DimH(-t - ext, b + t + ext, -h - tb - tl, -h - tb - tl - 20 * S);
            d.ChainV(new[] { -h - tb - tl, -h - tb, -h, -tc, 0.0 }, b + t + ext, b + t + ext + 16 * S);
            d.T(b / 2, -tc / 2, "TẤM ĐAN BTCT DÀY " + N(tc), 2.5, 'c', 'm');
            d.T(b / 2, -h / 2, (brick ? "THÀNH XÂY GẠCH" : "THÀNH BTCT") + " DÀY " + N(t), 2.5, 'c', 'm');
            double len = p["len"] * 1000, ld = p["ld"];
            int n = (int)Math.Ceiling(len / ld - 1e-9);
            d.T(b / 2, -h - tb - tl - 30 * S, "RÃNH DÀI " + N(p["len"]) + " m — " + n + " TẤM ĐAN " + N(b + 2 * lip) + " × " + N(ld) + " × " + N(tc)
                + " — BÊ TÔNG " + (p.Conc ?? ""), 2.5, 'c');
            d.Title(b / 2, 22 * S, "MẶT CẮT RÃNH CÓ TẤM ĐAN" + (!string.IsNullOrEmpty(p.Name) ? " " + p.Name.ToUpperInvariant() : ""), "TỈ LỆ 1:" + N(S));
        }
    }
}
