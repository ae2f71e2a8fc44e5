using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static partial class Furnish
{
    /// <summary>
    /// <b>Phòng khách</b>: sofa tựa một tường trống (sofa thư viện o.Sofa, hoặc cỡ theo diện tích), bàn trà trước
    /// sofa cách 400, kệ TV (o.Tv) ở tường đối diện ngay trước mặt sofa. Vị trí không lọt phòng, chạm cửa hay chồng
    /// đồ khác thì bỏ; điểm cao khi sofa ở giữa đoạn tường và có đủ TV.
    /// </summary>
    public static List<Layout> Living(Database db, Room r, Opts o)
    {
        double area = AreaM2(r);
        var sofas = LibSpecs(db, "SOFA");
        var sofa = o.Sofa >= 0 && o.Sofa < sofas.Count ? sofas[o.Sofa]
            : Param(db, "SOFA", area < 12 ? 1800 : area < 18 ? 2200 : 2600, area < 12 ? 800 : 900);
        var table = LibSpecs(db, "BAN_TRA").FirstOrDefault() ?? Param(db, "BANTRA", area < 12 ? 900 : 1200, 550);
        var tv = LibSpecs(db, "KE_TV").FirstOrDefault() ?? Param(db, "KETV", 1600, 400);
        var keep = DoorZones(r);
        var res = new List<Layout>();
        for (int s = 0; s < 4; s++)
            foreach (var band in FreeBand(r, s, sofa.D))
            {
                if (band[1] - band[0] < sofa.W) continue;
                double mid = (band[0] + band[1]) / 2;
                foreach (double t in new[] { mid, band[0] + sofa.W / 2, band[1] - sofa.W / 2 }.Distinct())
                {
                    var ps = Place(r, sofa, s, t);
                    if (!Ok(r, ps, Array.Empty<Pl>(), keep)) continue;
                    var items = new List<Pl> { ps };
                    var pt = Place(r, table, s, t, sofa.D + 400);
                    if (Ok(r, pt, items, keep)) items.Add(pt);
                    bool hasTv = false;
                    if (o.Tv)
                    {
                        // The TV faces the sofa: its wall is the opposite side, at the point straight across.
                        int os = (s + 2) % 4;
                        double ot = r.Len(os) - t;
                        var pv = Place(r, tv, os, ot);
                        if (Ok(r, pv, items, keep)) { items.Add(pv); hasTv = true; }
                    }
                    double score = 100 - Math.Abs(t - mid) / 100 + (hasTv ? 20 : 0) + (items.Count > 1 && items[1].S == table ? 10 : 0);
                    res.Add(new Layout { Score = score, Items = items, Tag = "S" + s + "|" + Math.Round(t / RG),
                        Desc = "Sofa tường " + SideName(s) + (hasTv ? ", TV đối diện" : "") });
                }
            }
        return Diverse(res, o.Max > 0 ? o.Max : 6, l => l.Tag.Split('|')[0], l => l.Tag);
    }

    /// <summary>Chọn tối đa max phương án đa dạng: lần lượt theo từng khóa (từ thô đến mịn), mỗi giá trị khóa lấy phương án
    /// điểm cao nhất chưa chọn; còn chỗ thì thêm theo điểm. Kết quả xếp theo điểm giảm dần.</summary>
    static List<Layout> Diverse(List<Layout> all, int max, params Func<Layout, string>[] keys)
    {
        var byScore = all.OrderByDescending(l => l.Score).ToList();
        var pick = new List<Layout>();
        foreach (var key in keys)
            foreach (var g in byScore.GroupBy(key))
            {
                if (pick.Count >= max) break;
                var best = g.FirstOrDefault(l => !pick.Contains(l));
                if (best != null && !pick.Any(p => key(p) == g.Key)) pick.Add(best);
            }
        foreach (var l in byScore)
        {
            if (pick.Count >= max) break;
            if (!pick.Contains(l)) pick.Add(l);
        }
        return pick.OrderByDescending(l => l.Score).ToList();
    }
}
