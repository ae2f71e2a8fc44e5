/*
 * Audits a furniture layout against its room and returns at most two strings: one starting "LOI"
 * that joins all errors, and one starting "canh bao" that joins all warnings, each with duplicates
 * removed. Check first tests every kept item against the room bounds, the door zones and each
 * later item. It then measures free space in front of and beside each item with Clear, which steps
 * 10 mm strips outward until it meets a wall or another item. Clear reports what stopped it
 * through the shared static Why, using the Names map that Check rebuilds from the current items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

/// <summary>
/// Kiểm tra bố trí: món ra ngoài phòng, lấn vùng trước cửa đi, chồng lên món khác, thiếu khoảng trống phía trước / hai bên.
/// Trả: dòng bắt đầu bằng "LOI" = lỗi; dòng "canh bao" = cảnh báo.
/// </summary>
static class FurnAudit
{
    public static System.Collections.Generic.List<string> Check(Furnish.Room r, Furnish.Layout l, string kind)
    {
        var out1 = new System.Collections.Generic.List<string>();
        var cau = new System.Collections.Generic.List<string>();
        // Items without a spec or a box are dropped, so every later step can read S.Key and Box
        // directly.
        var its = l.Items.Where(p => p != null && p.S != null && p.Box != null).ToList();
        Names = new Dictionary<Furnish.R2, string>();
        foreach (var p in its) Names[p.Box] = p.S.Key;
        var doorOnly = Furnish.DoorOnly(r);                 // vùng trước cửa đi
        for (int n = 0; n < its.Count; n++)
        {
            var p = its[n];
            string k = p.S.Key;
            if (!Furnish.Inside(r, p.Box)) out1.Add(k + " ra ngoài phòng");
            if (!Floor.Contains(k) && !Upper.Contains(k) && doorOnly.Any(z => z.Hit(p.Box, 5))) out1.Add(k + " lấn vùng trước cửa đi");
            // Starting m after n tests each unordered pair once.
            for (int m = n + 1; m < its.Count; m++)
                if (p.Box.Hit(its[m].Box, 5) && !Allowed(p, its[m])) out1.Add(k + " chồng " + its[m].S.Key);
        }
        foreach (var p in its)
        {
            string k = p.S.Key;
            int dir = Inward(p.Side);                       // hướng vào trong phòng
            // Left and right are the two directions perpendicular to the inward one.
            int left = (dir + 1) % 4, right = (dir + 3) % 4;
            var others = its.Where(q => q != p && !Floor.Contains(q.S.Key) && !Upper.Contains(q.S.Key) && !Allowed(p, q)).Select(q => q.Box).ToList();
            double half = p.S.W / 2;
            double front = Clear(r, p.Box, dir, others);    // khoảng trống phía trước, tới tường / món khác
            // The next Clear call overwrites Why, so the front blocker's name must be copied here.
            string frontBy = Why;
            double oneSide = Clear(r, p.Box, left, others, 1000);
            string oneBy = Why;
            double other = Clear(r, p.Box, right, others, 1000);
            // When the right side is the smaller one, Why still holds its blocker, because that
            // Clear call ran last.
            string whySide = oneSide <= other ? oneBy : Why;
            // This is the distance from the item's centre line to the nearer side obstacle. For
            // example, width 400 with side clearances 120 and 300 gives 200 + 120 = 320, which is
            // below 329, so a toilet gets an error.
            double sideT = half + Math.Min(oneSide, other);
            if (k == "BON_CAU")
            {
                if (sideT < 329) out1.Add("bồn cầu: tâm cách tường / thiết bị bên " + F(sideT) + " < " + F(330) + " (" + whySide + ")");
                else if (sideT < 380) cau.Add("bồn cầu: tâm cách bên " + F(sideT) + " < " + F(381));
                if (front < 449) out1.Add("bồn cầu: trống phía trước " + F(front) + " < " + F(450));
                else if (front < 532) cau.Add("bồn cầu: trống trước " + F(front) + " < " + F(533));
            }
            else if (k == "LAVABO")
            {
                // The limit shrinks for narrow basins. A half width of 300 gives min(381, 350) - 1
                // = 349, so only 49 mm of side space is required.
                if (sideT < Math.Min(381, half + 50) - 1) out1.Add("lavabo: sát tường / thiết bị bên (" + F(sideT - half) + " mm, " + whySide + "; cạnh " + p.Side + " t " + F(p.T) + " hộp " + F(p.Box.U0 - r.U0) + "," + F(p.Box.V0 - r.V0) + ".." + F(p.Box.U1 - r.U0) + "," + F(p.Box.V1 - r.V0) + ")");
                if (front < 449) out1.Add("lavabo: trống phía trước " + F(front) + " < " + F(450));
                else if (front < 532) cau.Add("lavabo: trống trước " + F(front) + " < " + F(533));
            }
            else if (k.StartsWith("GIUONG"))
            {
                // lối lên giường hai bên, không tính tab đầu giường
                double hs = Clear(r, p.Box, left, others.Where(o => !its.Any(q => q.Box == o && Is(q, "TAB"))), 1000), ss = Clear(r, p.Box, right, others.Where(o => !its.Any(q => q.Box == o && Is(q, "TAB"))), 1000);
                // One side with at least 450 mm is enough for access. Beds 1500 mm wide or more
                // also get a warning when the narrower side is under 400.
                if (Math.Max(hs, ss) < 450) out1.Add("giường: không có lối lên giường (hai bên " + F(hs) + " / " + F(ss) + ")");
                else if (p.S.W >= 1500 && Math.Min(hs, ss) < 400) cau.Add("giường đôi: một bên chỉ " + F(Math.Min(hs, ss)));
                if (front < 500) out1.Add("giường: cuối giường " + F(front) + " < 500 (" + frontBy + ")");
                else if (front < 600) cau.Add("giường: cuối giường " + F(front) + " < " + F(600));
            }
            else if (k == "TUAO")
            {
                if (front < 550) out1.Add("tủ áo: trước tủ " + F(front) + " < 550");
                else if (front < 600) cau.Add("tủ áo: trước tủ " + F(front));
            }
            else if (k == "TUBEP" || k == "TU_LANH")
            {
                // tủ bếp: đo lối trước ở dải giữa tủ (một phần ba bề ngang)
                if (k == "TUBEP")
                {
                    // hu and hv are a sixth of each extent, so the band around the centre spans
                    // the middle third, for example 800 mm of a 2400 mm run.
                    var b0 = p.Box; double cu = b0.Cu, cv = b0.Cv, hu = (b0.U1 - b0.U0) / 6, hv = (b0.V1 - b0.V0) / 6;
                    var band = p.Side % 2 == 0 ? new Furnish.R2(cu - hu, b0.V0, cu + hu, b0.V1) : new Furnish.R2(b0.U0, cv - hv, b0.U1, cv + hv);
                    front = Clear(r, band, dir, others); frontBy = Why;
                }
                if (front < 700) out1.Add((k == "TUBEP" ? "tủ bếp" : "tủ lạnh") + ": lối trước " + F(front) + " < 700 (" + frontBy + ")");
                else if (front < 800) cau.Add((k == "TUBEP" ? "tủ bếp" : "tủ lạnh") + ": lối trước " + F(front) + " < " + F(800));
            }
        }
        // A living room with a sofa but no TV unit or TV wall only gets a warning.
        if (kind == "KHACH" && its.Any(p => p.S.Key.StartsWith("SOFA")) && !its.Any(p => Is(p, "KETV", "VACHTV"))) cau.Add("phòng khách không có kệ TV");
        var outList = new System.Collections.Generic.List<string>();
        // All errors collapse into one line and all warnings into another, so the list holds zero,
        // one or two entries.
        if (out1.Count > 0) outList.Add("LOI " + string.Join("; ", out1.Distinct()));
        if (cau.Count > 0) outList.Add("canh bao " + string.Join("; ", cau.Distinct()));
        return outList;
    }

    /// <summary>
    /// Floor zones and upper cabinets are skipped in the door and clearance tests, and upper
    /// cabinets never count as overlaps.
    /// </summary>
    static readonly HashSet<string> Floor = new() { "KHUTAM" };
    static readonly HashSet<string> Upper = new() { "TUBEPTREN" };

    static string Why = ""; static Dictionary<Furnish.R2, string> Names = new();

    static bool Is(Furnish.Pl p, params string[] keys) => keys.Contains(p.S.Key);

    static bool Allowed(Furnish.Pl a, Furnish.Pl b)
    {
        if (Upper.Contains(a.S.Key) || Upper.Contains(b.S.Key)) return true;
        System.Func<Furnish.Pl, Furnish.Pl, bool> one = (x, y) => Is(x, "TV") && Is(y, "KETV", "VACHTV") || Is(x, "BEP", "CHAU_RUA") && Is(y, "TUBEP")
            || Is(x, "GHE_AN", "GHEAN") && Is(y, "BAN_AN", "BANAN") || Is(x, "GHE_HOC") && Is(y, "BANHOC") || Is(x, "VACHTAM", "VACHLUA") && Is(y, "KHUTAM")
            || Is(x, "SOFA_L", "SOFA_U") && Is(y, "BAN_TRA", "DON", "GHE_DON");
        // Each pairing is listed in one order only, so both argument orders are tried.
        return one(a, b) || one(b, a);
    }
    // hướng vào trong phòng của món tựa tường ở cạnh s
    static int Inward(int s) => s == 0 ? 1 : s == 1 ? 2 : s == 2 ? 3 : 0;
    // khoảng trống theo hướng d: lát 10 mm sát mép, tới tường / món khác, tối đa cap
    static double Clear(Furnish.Room r, Furnish.R2 b, int d, System.Collections.Generic.IEnumerable<Furnish.R2> obst, double cap = 3000)
    {
        // t is the start of the first blocked strip, so results step by 10 mm and equal cap when
        // nothing blocks.
        var ob = obst.ToList(); double t = 0; Why = "";
        for (; t < cap; t += 10)
        {
            var s = Strip(b, d, t, t + 10);
            // A strip that leaves the room means a wall was reached.
            if (!Furnish.Inside(r, s)) { Why = "tường"; return t; }
            var hit = ob.FirstOrDefault(o => o.Hit(s, 0.5));
            // A box not found in Names is reported with the generic label.
            if (hit != null) { Why = Names.TryGetValue(hit, out var nm) ? nm : "món"; return t; }
        }
        return cap;
    }
    static Furnish.R2 Strip(Furnish.R2 b, int d, double a0, double a1)
    {
        switch (d)
        {
            // Directions 0 to 3 are +U, +V, -U and -V. Each strip spans the box's full extent
            // across the direction and lies a0 to a1 beyond its edge.
            case 0: return new Furnish.R2(b.U1 + a0, b.V0, b.U1 + a1, b.V1);
            case 1: return new Furnish.R2(b.U0, b.V1 + a0, b.U1, b.V1 + a1);
            case 2: return new Furnish.R2(b.U0 - a1, b.V0, b.U0 - a0, b.V1);
            default: return new Furnish.R2(b.U0, b.V0 - a1, b.U1, b.V0 - a0);
        }
    }


    /// <summary>
    /// Rounds to whole millimetres with invariant formatting for the messages.
    /// </summary>
    static string F(double v) => Math.Round(v).ToString(CultureInfo.InvariantCulture);
}
