using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Dựng mặt đứng kiến trúc bằng mã: vách kính, cột, trụ áp tường, phào, gờ, khuôn và mũ cửa, lan can, đèn.
/// </summary>
public static partial class KtSection
{
    /// <summary>Vách kính trên mặt đứng: khung ngoài/trong, thanh đứng, thanh ngang, cửa và các loại tấm
    /// (K trống, D gạch chéo, L lam, S sandwich, còn lại kính).</summary>
    private static void ECurtain(Ctx c, double[] w, double z0, KtElems.Curtain p, Func<double, double> fx, Func<double, double> fy)
    {
        double u0 = w[0], u1 = w[1];
        double zb = z0 + p.Z0, zt = zb + p.H;
        // Half the mullion width, with a full width of at least 30 and 60 when Mw is unset.
        // Example: Mw 0 gives mw 30; Mw 20 gives 15.
        double mw = Math.Max(30, p.Mw > 0 ? p.Mw : 60) / 2;
        Mask(c, fx(u0), fy(zb), fx(u1), fy(zt));                      // che cả vách
        Rect(c, fx(u0), fy(zb), fx(u1), fy(zt), "KT-CHITIET");        // mép ngoài vách
        Rect(c, fx(u0 + mw), fy(zb + mw), fx(u1 - mw), fy(zt - mw), "KT-CHITIET"); // mép trong vách
        bool elev = w.Length >= 7;
        double a0 = elev ? w[3] : u0, a1 = elev ? w[4] : u1;
        // With an elevation window (seven or more entries), the grid comes from w[3..6]; otherwise
        // the bay count is the width over Du rounded, with Du floored at 200. Example: 3000 wide
        // with Du 1200 gives 2.5, which rounds to 2 bays.
        int ng = elev ? Math.Max(1, (int)w[5]) : Math.Max(1, (int)Math.Round((u1 - u0) / Math.Max(200, p.Du)));
        // gb offsets local bay numbers into the whole-run numbering, so Doors and PanelAt, which
        // use global indices, still match when the wall is drawn in pieces.
        int gb = elev ? (int)w[6] : 0;                                 // chỉ số (toàn dãy) đốt đầu đoạn
        int nh = Math.Max(1, (int)Math.Round(p.H / Math.Max(200, p.Dv)));
        Func<int, double> at = k => a0 + (a1 - a0) * k / ng;
        // Door head height, capped so that a tall DoorH still leaves one mullion width below the
        // top of the wall.
        double hoi = Math.Min(p.DoorH, p.H - p.Mw);
        for (int i = 1; i < ng; i++)                                   // thanh đứng giữa
        {
            double x = at(i);
            // Mullions that fall inside the frame band at either end are skipped so they do not
            // overlap the outer frame.
            if (x <= u0 + mw || x >= u1 - mw) continue;
            Rect(c, fx(x - mw), fy(zb + mw), fx(x + mw), fy(zt - mw), "KT-CHITIET");
        }
        var segs = new List<double[]>();                               // khu đứng [u0,u1,chỉ số toàn dãy]
        for (int i = 0; i < ng; i++)
        {
            // Bays are clamped to [u0,u1] and normalised so a1<a0 still works; a bay narrower than
            // two half-mullions plus 40 is dropped and gets no transom, door or panel.
            double xu = Math.Max(u0, Math.Min(at(i), at(i + 1))), xv = Math.Min(u1, Math.Max(at(i), at(i + 1)));
            if (xv - xu > 2 * mw + 40) segs.Add(new[] { xu, xv, gb + i });
        }
        // When no bay holds a door, each transom is drawn as one line across the wall; otherwise
        // it is split per bay so it can stop at doors.
        bool anyDoor = segs.Any(s => p.Doors.Contains((int)s[2]));
        for (int j = 1; j < nh; j++)                                   // thanh ngang
        {
            double y = zb + j * p.H / nh;
            if (!anyDoor) { AddL(c, fx(u0 + mw), fy(y - mw), fx(u1 - mw), fy(y - mw), "KT-CHITIET");
                AddL(c, fx(u0 + mw), fy(y + mw), fx(u1 - mw), fy(y + mw), "KT-CHITIET"); continue; }
            foreach (var s in segs)
            {
                // A transom whose lower edge falls within the door height plus 1 is left out of a
                // door bay.
                if (p.Doors.Contains((int)s[2]) && y - mw < zb + hoi + 1) continue; // thanh ngang không đi qua cửa
                AddL(c, fx(s[0] + mw), fy(y - mw), fx(s[1] - mw), fy(y - mw), "KT-CHITIET");
                AddL(c, fx(s[0] + mw), fy(y + mw), fx(s[1] - mw), fy(y + mw), "KT-CHITIET");
            }
        }
        foreach (var s in segs)
        {
            double sl = s[0] + mw, sr = s[1] - mw; int gi = (int)s[2]; bool door = p.Doors.Contains(gi);
            if (door)
            {
                double ht = zb + hoi;
                Rect(c, fx(sl), fy(zb), fx(sr), fy(ht), "KT-CHITIET");
                Rect(c, fx(sl + 50), fy(zb + 80), fx(sr - 50), fy(ht - 50), "KT-CHITIET");           // mép trong cánh
                AddL(c, fx(sr - 50), fy(zb + 80), fx(sl + 50), fy((zb + 80 + ht - 50) / 2), "KT-CHITIET");
                AddL(c, fx(sr - 50), fy(ht - 50), fx(sl + 50), fy((zb + 80 + ht - 50) / 2), "KT-CHITIET");
                Rect(c, fx(sr - 110), fy(zb + 950), fx(sr - 80), fy(zb + 1150), "KT-CHITIET");        // tay nắm cửa
                AddL(c, fx(sl), fy(ht + 2 * mw), fx(sr), fy(ht + 2 * mw), "KT-CHITIET");              // nẹp phía trên cửa
            }
            for (int i = 0; i < nh; i++)                               // khu tấm — ở khu cửa chỉ phần trên cửa
            {
                double yu = zb + p.H * i / nh + mw, yv = zb + p.H * (i + 1) / nh - mw;
                // In a door bay, only the part of each panel row above the door head plus a 2*mw
                // band is drawn; rows wholly below it are skipped.
                if (door) { if (yv <= zb + hoi + 2 * mw) continue; yu = Math.Max(yu, zb + hoi + 2 * mw); }
                // Slivers under 40 tall are not drawn, which also covers rows squeezed by the door
                // clip.
                if (yv - yu < 40) continue;
                string ch = p.PanelAt(gi, i) ?? "K"; char cat = ch.Length > 0 ? ch[0] : 'K';
                if (cat == 'K')
                {
                    // An empty panel gets only the short diagonal mark, and only in the top row.
                    if (i == nh - 1) AddL(c, fx(s[0] + 150), fy(zt - 300), fx(s[0] + 450), fy(zt - 600), "KT-CHITIET"); // nét chéo
                }
                else if (cat == 'D') HatchUser(c, new() { new() { new[] { fx(sl), fy(yu) }, new[] { fx(sr), fy(yu) }, new[] { fx(sr), fy(yv) }, new[] { fx(sl), fy(yv) } } }, Math.PI / 4, 100, "KT-HATCH");
                else if (cat == 'L')                                   // Lam — thanh ngang, khe 120
                    for (double y = yu + 60; y < yv - 20; y += 120) AddL(c, fx(sl), fy(y), fx(sr), fy(y), "KT-CHITIET");
                else if (cat == 'S')                                   // Sandwich
                {
                    Rect(c, fx(sl + 40), fy(yu + 40), fx(sr - 40), fy(yv - 40), "KT-CHITIET");
                    AddL(c, fx(sl + 40), fy(yu + 40), fx(sr - 40), fy((yu + yv) / 2), "KT-CHITIET");
                    AddL(c, fx(sl + 40), fy(yv - 40), fx(sr - 40), fy((yu + yv) / 2), "KT-CHITIET");
                }
                else
                {
                    Rect(c, fx(sl + 30), fy(yu + 30), fx(sr - 30), fy(yv - 30), "KT-CHITIET");
                    AddL(c, fx(sl + 30), fy(yu + 30), fx(sr - 30), fy(yv - 30), "KT-CHITIET");
                }
            }
        }
    }

    private static void TcRect(Ctx c, Func<double, double, double[]> M, double u0, double z0, double u1, double z1)
    { var a = M(u0, z0); var b = M(u1, z1); Rect(c, a[0], a[1], b[0], b[1], "KT-CHITIET"); }
    private static void TcMRect(Ctx c, Func<double, double, double[]> M, double u0, double z0, double u1, double z1)
    { var a = M(u0, z0); var b = M(u1, z1); Mask(c, a[0], a[1], b[0], b[1]); Rect(c, a[0], a[1], b[0], b[1], "KT-CHITIET"); }

    private static void TcMPoly(Ctx c, List<double[]> pts)
    { Wipe(c, pts); AddP(c, pts, "KT-CHITIET"); }

    private static void TcLine(Ctx c, Func<double, double, double[]> M, double u0, double z0, double u1, double z1)
    { var a = M(u0, z0); var b = M(u1, z1); AddL(c, a[0], a[1], b[0], b[1], "KT-CHITIET"); }

    /// <summary>Dải gờ ngang ở cao độ sàn (hai lớp, có che), nhô thêm ở đầu trái/phải khi L/R.</summary>
    private static void TcBand(Ctx c, Func<double, double, double[]> M, double u0, double u1, double z, double slab,
                               bool L, bool R)
    {
        // The lower, narrower layer is drawn first so the wider upper layer's mask covers where
        // they meet; L and R extend only the ends that are free.
        TcMRect(c, M, u0 - (L ? 60 : 0), z - slab - 90, u1 + (R ? 60 : 0), z - slab);
        TcMRect(c, M, u0 - (L ? 100 : 0), z - slab, u1 + (R ? 100 : 0), z);
    }

    /// <summary>Phào đỉnh (hai lớp, có che); kiểu biệt thự thêm hàng con sơn phào dưới phào.</summary>
    private static void TcCornice(Ctx c, Func<double, double, double[]> M, double u0, double u1,
                                  double z, double slab, bool L, bool R)
    {
        TcMRect(c, M, u0 - (L ? 60 : 0), z - slab - 140, u1 + (R ? 60 : 0), z - slab - 60);
        TcMRect(c, M, u0 - (L ? 180 : 0), z - slab - 60, u1 + (R ? 180 : 0), z);
        // Brackets are spread over the width less 150 at each end, with at least 3. Example: 3300
        // wide gives k=6, so 7 brackets 500 apart.
        if (c.Villa && u1 - u0 > 1200) // con sơn phào
            for (int k = Math.Max(2, (int)Math.Floor(.5 + (u1 - u0 - 300) / 500.0)), i = 0; i <= k; i++)
            {
                double x = u0 + 150 + i * ((u1 - u0 - 300) / k), zz = z - slab;
                // The library block is used when possible; the outline is only drawn if the block
                // is missing or cannot be set up.
                if (!TcBlock(c, "decor", "Con sơn phào", "Mặt đứng",
                             new Dictionary<string, double>(), M, x, zz - 140))
                    TcMPoly(c, new() { M(x - 55, zz - 140), M(x + 55, zz - 140), M(x + 55, zz - 260),
                                       M(x + 25, zz - 320), M(x - 25, zz - 320), M(x - 55, zz - 260) });
            }
    }

    /// <summary>Cột tân cổ điển vẽ bằng nét: chân vuông hai gờ, thân có rãnh, thắt cổ, đầu cột với hai hàng lá.</summary>
    private static void TcColumn(Ctx c, Func<double, double, double[]> M, double uc, double D, double zb, double zt)
    {
        // Every height is a fraction of D measured from zb or zt, so the column scales with D; the
        // body outline is masked first and the details are drawn over it.
        double plint = zb + 0.4 * D;                               // gờ trên chân
        double necktop = zt - D, neckout = necktop - 0.06 * D;     // cổ cột
        double shaftin = zt - 0.15 * D;                            // đáy tấm đỉnh
        TcMPoly(c, new() { M(uc - .65 * D, zb), M(uc + .65 * D, zb),
            M(uc + .65 * D, zb + 0.36 * D), M(uc + .5 * D, plint), M(uc + .43 * D, neckout), M(uc + .72 * D, necktop),
            M(uc + .72 * D, zt), M(uc - .72 * D, zt), M(uc - .72 * D, necktop), M(uc - .43 * D, neckout),
            M(uc - .5 * D, plint), M(uc - .65 * D, zb + 0.36 * D) });
        TcRect(c, M, uc - .65 * D, zb, uc + .65 * D, zb + 0.22 * D);       // gờ chân vuông
        TcRect(c, M, uc - .58 * D, zb + 0.22 * D, uc + .58 * D, zb + 0.36 * D);
        AddP(c, new List<double[]> { M(uc - .5 * D, plint), M(uc + .5 * D, plint), M(uc + .43 * D, neckout), M(uc - .43 * D, neckout) },
             "KT-CHITIET");                                        // thân cột
        foreach (double f in new[] { -0.3, 0.0, 0.3 })             // rãnh thân
            TcLine(c, M, uc + f * D, plint + 100, uc + f * 0.86 * D, neckout - 100);
        TcRect(c, M, uc - .48 * D, neckout, uc + .48 * D, necktop);        // cổ cột
        AddP(c, new List<double[]> { M(uc - .46 * D, necktop), M(uc + .46 * D, necktop), M(uc + .6 * D, shaftin), M(uc - .6 * D, shaftin) },
             "KT-CHITIET");                                        // đầu cột
        foreach (double f in new[] { -.34, 0.0, .34 })             // hàng lá dưới
            AddP(c, new List<double[]> { M(uc + (f - .15) * D, necktop), M(uc + (f + .15) * D, necktop), M(uc + f * D, necktop + 0.45 * D) }, "KT-CHITIET");
        foreach (double f in new[] { -.5, -.17, .17, .5 })         // hàng lá trên
            AddP(c, new List<double[]> { M(uc + (f - .13) * D, necktop + .2 * D), M(uc + (f + .13) * D, necktop + .2 * D), M(uc + f * D, necktop + .7 * D) }, "KT-CHITIET");
        TcRect(c, M, uc - .72 * D, shaftin, uc + .72 * D, zt);             // tấm đỉnh
    }

    /// <summary>Đèn trụ: đế, thân, lõi, mũ, cổ, lồng kính và chóp nhọn.</summary>
    private static void TcLantern(Ctx c, Func<double, double, double[]> M, double u, double z)
    {
        TcMRect(c, M, u - 260, z, u + 260, z + 120);        // đế
        TcMRect(c, M, u - 225, z + 120, u + 225, z + 1000);
        TcRect(c, M, u - 150, z + 220, u + 150, z + 900);   // lõi
        TcMRect(c, M, u - 270, z + 1000, u + 270, z + 1100);
        TcMRect(c, M, u - 60, z + 1100, u + 60, z + 1180);  // cổ
        TcMPoly(c, new() { M(u - 150, z + 1180), M(u + 150, z + 1180), M(u + 180, z + 1560), M(u - 180, z + 1560) });
        TcLine(c, M, u, z + 1180, u, z + 1560);             // nẹp kính
        TcMPoly(c, new() { M(u - 220, z + 1560), M(u + 220, z + 1560), M(u, z + 1760) });
    }

    /// <summary>Gộp các đoạn cột theo vị trí và tầng liên tiếp thành cột suốt [u, rộng, tầng đầu, zb, zt] rồi vẽ:
    /// kiểu thường là cột vuông, kiểu trang trí là khối cột tân cổ điển (thiếu khối thì vẽ bằng nét).</summary>
    private static List<double[]> MeCols(Ctx c, List<double[]> cl, double slab, Func<double, double, double[]> M)
    {
        // Segments are sorted by centre (the sum of their ends). Each group whose centres lie
        // within 120 of the group's first one is then sorted by storey, so the merge below sees
        // storeys stacked in order.
        var pts = cl.OrderBy(q => q[0] + q[1]).ToList();           // theo vị trí
        var raw = new List<double[]>();
        for (int i = 0, j; i < pts.Count; i = j)
        {
            j = i; while (j < pts.Count && pts[j][0] + pts[j][1] - (pts[i][0] + pts[i][1]) < 120) j++;
            raw.AddRange(pts.Skip(i).Take(j - i).OrderBy(q => q[2]));
        }
        var cols = new List<double[]>();
        foreach (var q in raw)
        {
            double u = (q[0] + q[1]) / 2;
            // A segment extends the previous column only if its centre is within 60 and its storey
            // comes right after; the merged column keeps its base zb and takes the new top.
            if (cols.Count > 0 && Math.Abs(u - cols[^1][0]) < 60 && q[2] == cols[^1][2] + 1) { cols[^1][2] = q[2]; cols[^1][4] = q[4]; }
            else cols.Add(new[] { u, q[1] - q[0], q[2], q[3], q[4] });
        }
        for (int i = cols.Count - 1; i >= 0; i--)
        {
            // The top is cut back by the slab depth so the column stops under the floor band.
            var q = cols[i]; double u = q[0], w = q[1], zb = q[3], zt = q[4] - slab;
            if (!c.Style)
            {                                                   // kiểu thường: cột vuông
                var a0 = M(u - w / 2, zb); var a1 = M(u + w / 2, zt);
                Mask(c, a0[0], a0[1], a1[0], a1[1]);
                Rect(c, a0[0], a0[1], a1[0], a1[1], "KT-TUONG"); continue;
            }
            // The block size follows width: 350 or wider uses Ø400, otherwise Ø300; TcColumn gets
            // the same diameter when it falls back.
            if (TcBlock(c, "decor", "Cột tân cổ điển",
                        "Mặt đứng Corinthian " + (w >= 350 ? "Ø400" : "Ø300"),
                        new Dictionary<string, double> { { "CHIEU CAO", zt - zb } }, M, u, zb)) continue;
            TcColumn(c, M, u, w >= 350 ? 400 : 300, zb, zt);
        }
        return cols;
    }

    /// <summary>Khối tân cổ điển: tên định nghĩa (với khối động là định nghĩa gốc) chứa "TAN CO DIEN".</summary>
    private static bool TcOwn(ACadSharp.Entities.Insert? e)
    {
        if (e is null) return false;
        var d = DynBlock.Definition(e);
        // For a dynamic insert, the base definition's name is tested, since the anonymous block it
        // resolves to has a different name.
        string? n = d != null ? d.Name : e.Block?.Name;
        return n != null && KtDoors.Norm(n).Contains("TAN CO DIEN");
    }

    /// <summary>Trụ áp tường: thân có hai rãnh đứng, chân và đầu hai lớp; bỏ qua nếu thấp hơn 900.</summary>
    private static void TcPilaster(Ctx c, Func<double, double, double[]> M, double u, int dir, double w, double zb, double zt)
    {
        double u0 = dir > 0 ? u : u - w, u1 = u0 + w;
        // Pilasters no taller than 900 are skipped because base and cap take 220 each and the
        // flutes need more inset.
        if (zt - zb <= 900) return;
        TcMRect(c, M, u0, zb + 220, u1, zt - 220);                // thân
        TcLine(c, M, u0 + w / 3, zb + 320, u0 + w / 3, zt - 320);  // rãnh
        TcLine(c, M, u1 - w / 3, zb + 320, u1 - w / 3, zt - 320);
        TcMRect(c, M, u0 - 40, zb, u1 + 40, zb + 120);            // chân
        TcMRect(c, M, u0 - 20, zb + 120, u1 + 20, zb + 220);
        TcMRect(c, M, u0 - 20, zt - 220, u1 + 20, zt - 120);      // đầu
        TcMRect(c, M, u0 - 40, zt - 120, u1 + 40, zt);
    }

    /// <summary>Khuôn quanh cửa: viền hai bên và trên, có đá khoá và gờ đỉnh khi đủ chỗ; cửa sổ thêm bậu.</summary>
    private static void TcSurround(Ctx c, Func<double, double, double[]> M, double u0, double u1,
                                   double lo, double hi, bool win, double zmax)
    {
        double um = (u0 + u1) / 2, ok = win ? lo - 100 : lo;
        // The keystone, pediment band and cap need 300 above the head; with only 120 room a plain
        // top line is drawn instead, and with less, just the sill for windows.
        bool tri = hi + 300 <= zmax;
        if (hi + 120 <= zmax)
        {
            TcLine(c, M, u0 - 120, ok, u0 - 120, hi + 120);
            TcLine(c, M, u1 + 120, ok, u1 + 120, hi + 120);
            if (tri) TcLine(c, M, u0 - 120, hi + 120, um - 100, hi + 120);
            if (tri) TcLine(c, M, um + 100, hi + 120, u1 + 120, hi + 120);
            if (tri) TcMPoly(c, new() { M(um - 80, hi), M(um + 80, hi),      // đá khoá
                M(um + 110, hi + 200), M(um - 110, hi + 200) });
            if (tri) TcMRect(c, M, u0 - 200, hi + 200, u1 + 200, hi + 250);
            if (tri) TcMRect(c, M, u0 - 240, hi + 250, u1 + 240, hi + 300);
            if (!tri) TcLine(c, M, u0 - 120, hi + 120, u1 + 120, hi + 120);
        }
        if (win) TcMRect(c, M, u0 - 170, lo - 100, u1 + 170, lo);  // bậu cửa
    }

    /// <summary>Lan can vẽ bằng nét: đế, con tiện theo mặt cắt <c>TcProf</c> giữa các trụ, trụ và tay vịn hai lớp.</summary>
    private static void TcRail(Ctx c, Func<double, double, double[]> M, double u0, double u1, double z0)
    {
        double ph = 1100, zb = z0 + 150, zt = z0 + ph - 130;
        // Posts are placed at most 2400 apart. Example: 5000 gives nb=3 and a spacing of about
        // 1667.
        int nb = Math.Max(1, (int)Math.Floor(.999 + (u1 - u0) / 2400.0)); double st = (u1 - u0) / nb;
        TcMRect(c, M, u0, z0, u1, zb);                             // đế
        for (int k = 0; k < nb; k++)                               // con tiện giữa hai trụ
        {
            // The end bays leave 220 clear for the end posts and the inner ones 110, matching a
            // post half-width of 110.
            double ba = u0 + k * st + (k == 0 ? 220 : 110), bb = u0 + (k + 1) * st - (k == nb - 1 ? 220 : 110);
            int nbal = Math.Max(1, (int)Math.Floor((bb - ba) / 180.0));
            double xc = ba + (bb - ba) / nbal / 2;
            if (bb - ba > 150)
                for (int i = 0; i < nbal; i++)
                {
                    // The profile is mirrored around xc to close each baluster; TcProf's first
                    // value is a height fraction and its second a half-width.
                    var prof = TcProf.Select(q => M(xc - q[1], zb + q[0] * (zt - zb))).ToList();
                    prof.AddRange(Enumerable.Reverse(TcProf).Select(q => M(xc + q[1], zb + q[0] * (zt - zb))));
                    TcMPoly(c, prof);
                    xc += (bb - ba) / nbal;
                }
        }
        for (int k = 0; k <= nb; k++) { double u = u0 + k * st; TcMRect(c, M, Math.Max(u0, u - 110), zb, Math.Min(u1, u + 110), zt); }
        TcMRect(c, M, u0 - 30, zt, u1 + 30, zt + 90);              // tay vịn
        TcMRect(c, M, u0 - 50, zt + 90, u1 + 50, z0 + ph);
    }

    private static bool TcBlock(Ctx c, string key, string name, string st, Dictionary<string, double> vals,
                                Func<double, double, double[]> M, double u, double z)
    {
        // A name that failed once is remembered so the library is not searched again; failures
        // after the import (state, property) are not remembered.
        if (c.TcMiss.Contains(name)) return false;
        ACadSharp.Tables.BlockRecord bc;
        if (!c.Doc.BlockRecords.TryGetValue(name, out bc))
        {
            var dir = KtDoors.FindLibrary(); if (dir == null) { c.TcMiss.Add(name); return false; }
            var p = Path.Combine(dir, key + ".dwg"); if (!File.Exists(p)) { c.TcMiss.Add(name); return false; }
            try
            {
                if (!KtDoors.LibDoc(p).BlockRecords.TryGetValue(name, out bc)) { c.TcMiss.Add(name); return false; }
                bc = DynImport.Def(c.Doc, bc, out _);
                if (bc == null) { c.TcMiss.Add(name); return false; }
            }
            catch { c.TcMiss.Add(name); return false; }
        }
        var d = DynDef.Of(bc);
        if (d == null || d.Unsupported != null) return false;
        var v = d.Defaults(); int hit = 0;
        // The visibility parameter is found by its normalised label or element name; the requested
        // state must exist or the insert is refused.
        var vbp = d.Vis.FirstOrDefault(pa => KtDoors.Norm(string.IsNullOrWhiteSpace(pa.Label) ? pa.ElementName : pa.Label) is "HINH CHIEU" or "VISIBILITY" or "VISIBILITY1");
        if (vbp == null || !vbp.States.Values.Any(s => s.Name == st)) return false;
        v.Vis[vbp.Id] = st; hit++;
        var props = DynBlock.Props(CadEditor.InsertOf(bc));
        foreach (var kv in vals)
        {
            var pp = props.FirstOrDefault(x => x.Kind == DynBlock.PropKind.Linear && KtDoors.Norm(x.Name) == kv.Key);
            if (pp == null) continue;
            double s2 = pp.Snap(kv.Value);
            // A length that snaps more than 6 away from the request is refused, so the outline
            // drawing is used rather than a misfitting block.
            if (Math.Abs(s2 - kv.Value) > 6) return false;
            v.Lin[pp.Id] = s2; hit++;
        }
        // Every requested value plus the visibility must have been set; a missing property name
        // leaves hit short and is refused.
        if (hit != 1 + vals.Count) return false;
        Insert ins;
        try { ins = DynBlock.NewInsert(c.Doc, d, v); } catch { return false; }
        var pt = M(u, z); ins.InsertPoint = new(pt[0], pt[1], 0); ins.Layer = c.L("KT-CHITIET");
        c.Out.Add(ins); return true;
    }

    /// <summary>Mũ cửa tân cổ điển theo cấp: tam giác (1) hoặc cong (0), dự phòng mũ phẳng + đá khoá;
    /// chỉ cho ô cửa rộng 600–2400, cao 1000–2600 và khi còn đủ chỗ dưới <paramref name="zmax"/>.</summary>
    private static bool TcWinHead(Ctx c, Func<double, double, double[]> M, double u0, double u1,
                                  double lo, double hi, double zmax, int lvl)
    {
        double wo = u1 - u0, ho = hi - lo;
        var pick = lvl switch
        {
            1 => new[] { System.Tuple.Create("Mặt đứng mũ tam giác", 570.0), System.Tuple.Create("Mặt đứng mũ phẳng + đá khóa", 320.0) },
            0 => new[] { System.Tuple.Create("Mặt đứng mũ cong", 520.0), System.Tuple.Create("Mặt đứng mũ phẳng + đá khóa", 320.0) },
            _ => new[] { System.Tuple.Create("Mặt đứng mũ phẳng + đá khóa", 320.0) },
        };
        if (!(wo >= 600 && wo <= 2400 && ho >= 1000 && ho <= 2600)) return false;
        // Options are tried in order and the first whose height above hi fits under zmax and that
        // inserts is kept.
        foreach (var pr in pick) if (hi + pr.Item2 <= zmax)
            if (TcBlock(c, "decor", "Mũ cửa tân cổ điển", pr.Item1, new()
                { { "RONG O CUA", wo }, { "CAO O CUA", ho } }, M, u0, lo)) return true;
        return false;
    }

    /// <summary>Lan can bằng khối con tiện: chia thành các đoạn dài 1000–6000 nối chồng 250, số con tiện mỗi đoạn
    /// chọn cho khoảng cách gần 220; thiếu khối thì gỡ các đoạn đã chèn và trả false.</summary>
    private static bool TcRailBlk(Ctx c, Func<double, double, double[]> M, double u0, double u1, double z0)
    {
        // Pieces overlap by 250. Example: rw 7000 gives nb=3 and len=(7000+500)/3, about 2500,
        // rounded to 10.
        double rw = u1 - u0; int nb = Math.Max(1, (int)Math.Floor(.999 + (rw - 250) / 2350.0));
        double len = 10 * Math.Floor(.5 + (rw + (nb - 1) * 250) / nb / 10);
        if (!(rw >= 1000 && len >= 1000 && len <= 6000)) return false;
        // The 500 taken off for end posts leaves the span whose baluster count is chosen closest
        // to 220 spacing.
        double bay = len - (50 * 10);
        int m = 0; foreach (int n in new[] { 6, 8, 10, 12, 16, 20 })
            if (m == 0 || Math.Abs(bay / n - 220) < Math.Abs(bay / m - 220)) m = n;
        // The output count is noted so a partial rail can be removed if a later piece fails.
        int cnt0 = c.Out.Count;
        double x = u0;
        for (int bIdx = 0; bIdx < nb; bIdx++)
        {
            // The last piece takes whatever length remains, so rounding in len does not leave a
            // gap or overrun.
            double blkLen = bIdx == nb - 1 ? 10 * Math.Floor(.5 + (u1 - x) / 10) : len;
            if (!TcBlock(c, "gate", "Lan can con tiện", "Mặt đứng " + m + " con tiện",
                         new() { { "CHIEU DAI", blkLen } }, M, x, z0))
            { c.Out.RemoveRange(cnt0, c.Out.Count - cnt0); return false; }
            x += len - 250;
        }
        return true;
    }

    /// <summary>Cột vuông 300 bằng khối tân cổ điển, cho chiều cao 2400–6000.</summary>
    private static bool TcColBlk(Ctx c, Func<double, double, double[]> M, double u, int dir, double zb, double zt)
    {
        if (!(zt - zb >= 2400 && zt - zb <= 6000)) return false;
        return TcBlock(c, "decor", "Cột tân cổ điển", "Mặt đứng cột vuông 300",
                       new() { { "CHIEU CAO", zt - zb } }, M, u + dir * 150, zb);
    }
}
