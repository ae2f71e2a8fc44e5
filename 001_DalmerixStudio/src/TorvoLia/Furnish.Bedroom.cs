/*
 * Builds scored candidate layouts for a bedroom and gives a fixed score for each shower or bath
 * kind. BedroomWith tries the bed against each of four walls at several positions along every free
 * stretch and adds bedside tables where they fit. Under each bed position it branches over up to
 * three wardrobe placements and up to two desk placements, or none of either. Each combination's
 * score gathers bonuses and penalties, including reachability checks from the doors, and becomes
 * one Layout. WetScore stands apart and picks a constant from thresholds on A and md.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace TorvoLia
{
    public static partial class Furnish
    {
        /// Giường tựa tường + tab hai bên, tủ áo và bàn học (kèm ghế) trên các tường còn lại;
        /// mỗi tổ hợp được chấm điểm và kiểm tra lối đi từ cửa.
        static List<Layout> BedroomWith(Database db, Room r, Opts o, Spec bed,
                                        double A, double target)
        {
            // Collects every scored combination; nothing in this method sorts or trims it.
            var res = new List<Layout>();
            var zones = DoorZones(r);
            var inmask = InMask(r);
            var dooronly = DoorOnly(r);
            // mouth and arm may both come back null, and later steps check for that. Bed or tables
            // within 150 of mouth cost 25, and a desk or chair within 100 of arm costs 12.
            R2 mouth = ArmMouth(r, dooronly, 1500, out R2 arm);
            // Bedside table size steps with A: below 10, from 10 to below 16, and 16 or more, so A
            // = 12 gets the 450 by 400 table.
            Spec tab = A < 10 ? Param(db, "TAB", 400, 350)
                     : A >= 16 ? Param(db, "TAB", 500, 450)
                     : Param(db, "TAB", 450, 400);
            // Caps wardrobe width, so A = 12 gives at most 2400.
            double fullW = A < 10 ? 1800 : A < 14 ? 2400 : 3000;
            // The first, larger width earns the +3 desk bonus further down, because that check
            // compares against desks[0].
            double[] desks = A < 10 ? new double[] { 1000, 800 }
                           : A < 14 ? new double[] { 1200, 1000 }
                           : new double[] { 1400, 1200 };
            // Only the first library entry is used, as the chair spec. An empty list turns off
            // desk placement even when o.Desk is set.
            var desks2 = LibSpecs(db, "GHE_HOC");
            for (int w = 0; w < 4; w++)
            {
                // A wall is skipped when the bed's depth plus DoorClear exceeds the room's depth
                // across from that wall.
                if (bed.D + DoorClear > r.Across(w)) continue;
                var freeWall = Free(r, w, false);
                foreach (var f in freeWall)
                {
                    // Seed positions are the free stretch's centre, flush at either end with room
                    // for a table, and the wall's midpoint.
                    var cands = new List<double> { (f[0] + f[1]) / 2,
                        f[0] + bed.W / 2 + tab.W, f[1] - bed.W / 2 - tab.W, r.Len(w) / 2 };
                    // Each band deep enough for the bed adds positions that leave a table plus a
                    // 20 gap, and positions flush with the band ends that leave no table.
                    foreach (var b in FreeBand(r, w, bed.D))
                    {
                        cands.Add(b[0] + bed.W / 2 + tab.W + 20);
                        cands.Add(b[1] - bed.W / 2 - tab.W - 20);
                        cands.Add(b[0] + bed.W / 2);
                        cands.Add(b[1] - bed.W / 2);
                    }
                    // Rooms that are not close to rectangular also try the centre of each wall
                    // span.
                    if (r.Rectness < 0.98)
                        foreach (var sp in WallSpans(r, w)) cands.Add((sp[0] + sp[1]) / 2);
                    // Rounding before Distinct merges near-equal seeds, so 1500.2 and 1499.8 are
                    // both tried once, as 1500.
                    foreach (double tB in cands.Select(x => Math.Round(x)).Distinct())
                    {
                        // Positions may overhang the free stretch by at most 1 on either side.
                        if (tB - bed.W / 2 < f[0] - 1 || tB + bed.W / 2 > f[1] + 1) continue;
                        var pBed = Place(r, bed, w, tB);
                        if (!Ok(r, pBed, new Pl[0], zones)) continue;
                        var baseL = new List<Pl> { pBed };
                        // Tables are centred 20 beyond each bed edge. Each is kept only if it lies
                        // wholly in f and passes Ok against what is already placed, so baseL ends
                        // with 1 to 3 items.
                        foreach (double tt in new[] { tB - bed.W / 2 - tab.W / 2 - 20,
                                                      tB + bed.W / 2 + tab.W / 2 + 20 })
                        {
                            var pt = Place(r, tab, w, tt);
                            if (tt - tab.W / 2 >= f[0] && tt + tab.W / 2 <= f[1] && Ok(r, pt, baseL, zones))
                                baseL.Add(pt);
                        }
                        // This headboard-side zone is kept clear of the wardrobe and, through
                        // baseZones, of the desk and chair.
                        R2 pillow = WallRect(r, w, tB, bed.W, bed.D, DoorClear);
                        // These are 500-wide strips just outside each bed edge. A wardrobe that
                        // overlaps one loses 6.
                        var winObstacle = new List<R2> {
                            WallRect(r, w, tB - bed.W / 2 - 250, 500, 0, bed.D),
                            WallRect(r, w, tB + bed.W / 2 + 250, 500, 0, bed.D) };
                        double bedScore = 100;
                        // Example: bed size 1600 with target 1400 differs by 200, so 12 − 8 − 0.02
                        // adds 3.98. A large mismatch can make this negative.
                        if (target > 0) bedScore += 12 - Math.Abs(BedSize(bed) - target) / 100 * 4
                            - Math.Abs(BedSize(bed) - target) / 10000;
                        // Less than 700 left in front of the bed costs 6, and 900 or more earns 5
                        // at the later check.
                        if (r.Across(w) - bed.D < 700) bedScore -= 6;
                        // gl and gr are the lengths of wall left beside the bed. If both are
                        // short, the bed is cornered on both ends.
                        double gl = tB - bed.W / 2, gr = r.Len(w) - tB - bed.W / 2;
                        if (gl < DoorClear && gr < DoorClear) bedScore -= 15;
                        else if (BedSize(bed) >= 1400 && gl >= DoorClear && gr >= DoorClear) bedScore += 6;
                        if (WinOn(r, w, tB - bed.W / 2, tB + bed.W / 2)) bedScore -= 25;
                        if (DoorFacing(r, pBed.Box, w)) bedScore -= 10;
                        // For each door on the bed's wall, the larger signed gap between the door
                        // and the bed-plus-tables span decides the cost. It is 12 when that gap is
                        // under DoorClear and 6 otherwise, so such a door always costs at least 6.
                        foreach (var op in r.Ops.Where(x => x.Door && x.Side == w))
                            bedScore -= Math.Max(op.T0 - (tB + bed.W / 2 + tab.W),
                                                 tB - bed.W / 2 - tab.W - op.T1) < DoorClear ? 12 : 6;
                        // Centring is judged against WallMid for irregular rooms and against half
                        // the wall length otherwise. Within 100 of it earns 8.
                        double center = r.Rectness < 0.98 ? WallMid(r, w, tB) : r.Len(w) / 2;
                        if (Math.Abs(tB - center) < 100) bedScore += 8;
                        if (baseL.Count == 3) bedScore += 6;
                        else if (baseL.Count == 1) bedScore -= 8;
                        if (r.Across(w) - bed.D >= 900) bedScore += 5;
                        var wards = new List<Tuple<double, Pl>>();
                        if (o.Wardrobe)
                            for (int ww = 0; ww < 4; ww++)
                            {
                                if (ww == w) continue;
                                foreach (var b in FreeBand(r, ww, DoorClear, true))
                                {
                                    double room = b[1] - b[0];
                                    // Width is capped at fullW and rounded down to whole hundreds.
                                    // A 1750 band with fullW 2400 gives 1700, and anything under
                                    // 900 is dropped.
                                    double wardW = Math.Floor(Math.Min(room, fullW) / 100) * 100;
                                    if (wardW < 900) continue;
                                    foreach (double tw in new[] { b[0] + wardW / 2, b[1] - wardW / 2, (b[0] + b[1]) / 2 })
                                    {
                                        var pw = Place(r, Param(db, "TUAO", wardW, DoorClear), ww, tw);
                                        if (!Ok(r, pw, baseL, zones)) continue;
                                        // The wardrobe may not cover the headboard zone, and the
                                        // DoorClear strip in front of it must be free of the bed
                                        // and tables.
                                        if (pw.Box.Hit(pillow, 1)) continue;
                                        var front = WallRect(r, ww, tw, wardW, DoorClear, DoorClear);
                                        if (baseL.Any(x => x.Box.Hit(front, 1))) continue;
                                        var front9 = WallRect(r, ww, tw, wardW, DoorClear, 900);
                                        // Example: a 1700 wardrobe scores 17. It loses 6 if it
                                        // overlaps a window strip beside the bed and gains 3 if a
                                        // 900-deep front strip is inside the room and
                                        // unobstructed.
                                        double sc = wardW / 100 + (winObstacle.Any(z => z.Hit(pw.Box, 1)) ? -6 : 0)
                                            + (Inside(r, front9) && !baseL.Any(x => x.Box.Hit(front9, 1)) ? 3 : 0);
                                        wards.Add(Tuple.Create(sc, pw));
                                    }
                                }
                            }
                        var moods = new List<Tuple<double, Pl>>();
                        // Greedy pick by descending score of at most three wardrobes. A candidate
                        // on the same wall within 300 of one already taken counts as the same spot
                        // and is skipped.
                        foreach (var stash in wards.OrderByDescending(x => x.Item1))
                        {
                            if (moods.Count >= 3) break;
                            if (!moods.Any(x => x.Item2.Side == stash.Item2.Side
                                                && Math.Abs(x.Item2.T - stash.Item2.T) < 300))
                                moods.Add(stash);
                        }
                        // A null entry lets the loop still produce a no-wardrobe variant, which
                        // costs 20 when a wardrobe was requested.
                        if (moods.Count == 0) moods.Add(null);
                        foreach (var stash in moods)
                        {
                            Pl wardrobe = stash?.Item2;
                            double pScore = bedScore;
                            // Copied so each wardrobe option adds to its own list and baseL stays
                            // the same for the next option.
                            var baseline = new List<Pl>(baseL);
                            if (wardrobe != null)
                            {
                                baseline.Add(wardrobe);
                                pScore += stash.Item1;
                            }
                            else if (o.Wardrobe) pScore -= 20;
                            var baseZones = new List<R2> { pillow };
                            if (wardrobe != null)
                                baseZones.Add(WallRect(r, wardrobe.Side, wardrobe.T, wardrobe.S.W,
                                                       DoorClear, DoorClear));
                            var withDesk = new List<Tuple<double, Pl, Pl>>();
                            if (o.Desk && desks2.Count > 0)
                            {
                                Spec spec = desks2[0];
                                for (int ww = 0; ww < 4; ww++)
                                {
                                    if (ww == w) continue;
                                    // The 550 band depth matches the desk depth given to Param
                                    // below.
                                    foreach (var b in FreeBand(r, ww, 550))
                                        foreach (double w2 in desks)
                                        {
                                            if (b[1] - b[0] < w2) continue;
                                            foreach (double t2 in new[] { b[0] + w2 / 2 + RG, b[1] - w2 / 2 - RG, (b[0] + b[1]) / 2 })
                                            {
                                                var pd = Place(r, Param(db, "BANHOC", w2, 550), ww, t2);
                                                if (!Ok(r, pd, baseline, zones)) continue;
                                                if (baseZones.Any(z => z.Hit(pd.Box, 1))) continue;
                                                // The chair is built directly at 400 from the wall.
                                                // It must be inside the room and clear of placed
                                                // items, door zones and the headboard and
                                                // wardrobe-front zones.
                                                var pc = new Pl { S = spec, Side = ww, T = t2, Off = 400, Faces = true,
                                                    Box = WallRect(r, ww, t2, spec.W, 400, spec.D) };
                                                if (!Inside(r, pc.Box) || baseline.Any(x => x.Box.Hit(pc.Box, 1))
                                                    || zones.Any(z => z.Hit(pc.Box, 1))
                                                    || baseZones.Any(z => z.Hit(pc.Box, 1))) continue;
                                                // The strip from 550 to 1250 off the wall must also
                                                // be inside the room and free of placed items.
                                                var pull = WallRect(r, ww, t2, spec.W, 550, 700);
                                                if (!Inside(r, pull) || baseline.Any(x => x.Box.Hit(pull, 1))) continue;
                                                // Example: the larger desk with a window within 300
                                                // of either end scores 11, or −1 if it also sits
                                                // near arm.
                                                double sc = (w2 >= desks[0] ? 3 : 0)
                                                    + (WinOn(r, ww, t2 - w2 / 2 - 300, t2 + w2 / 2 + 300) ? 8 : 0);
                                                if (arm != null && (pd.Box.Hit(arm, 100) || pc.Box.Hit(arm, 100))) sc -= 12;
                                                withDesk.Add(Tuple.Create(sc, pd, pc));
                                            }
                                        }
                                }
                            }
                            var withDesks = new List<Tuple<double, Pl, Pl>>();
                            // Same greedy rule as for wardrobes, keeping at most two desk options.
                            foreach (var desk in withDesk.OrderByDescending(x => x.Item1))
                            {
                                if (withDesks.Count >= 2) break;
                                if (!withDesks.Any(x => x.Item2.Side == desk.Item2.Side
                                                        && Math.Abs(x.Item2.T - desk.Item2.T) < 300))
                                    withDesks.Add(desk);
                            }
                            // A no-desk option is added when no desk fits or every desk scored
                            // below zero, so it competes with those negative options.
                            if (withDesks.Count == 0 || withDesks.All(x => x.Item1 < 0))
                                withDesks.Add(null);
                            foreach (var desk in withDesks)
                            {
                                var stuff = new List<Pl>(baseline);
                                double deskScore = pScore;
                                Pl deskChair = desk?.Item2;
                                if (desk != null) { stuff.Add(desk.Item2); stuff.Add(desk.Item3);
                                    // A desk adds 3 plus half its own score.
                                    deskScore += 3 + desk.Item1 / 2; }
                                double deep = tab.D + RG;
                                // Tests a 450-wide strip beside the bed, from behind the table
                                // depth out to the bed's front. The bed and tables are ignored, so
                                // only the wardrobe, desk or chair can block it.
                                Func<double, bool> deskGo = tc =>
                                {
                                    var sd = WallRect(r, w, tc, 450, deep, bed.D - deep);
                                    return Inside(r, sd) && !stuff.Any(x => !ReferenceEquals(x, pBed)
                                        && !ReferenceEquals(x.S, tab) && x.Box.Hit(sd, 1));
                                };
                                // The offset of 225 is half the strip width, which puts each strip
                                // flush against a bed edge.
                                bool sl = deskGo(tB - bed.W / 2 - 225), sr = deskGo(tB + bed.W / 2 + 225);
                                // Combinations with neither bed side usable are dropped entirely.
                                if (!sl && !sr) continue;
                                // A wide bed usable from one side only costs 30, 22 or 8,
                                // depending on whether A is at least 16, at least 12 or smaller.
                                if (BedSize(bed) >= 1400 && !(sl && sr)) deskScore -= A >= 16 ? 30 : A >= 12 ? 22 : 8;
                                string why = "";
                                if (mouth != null && stuff.Any(x => (ReferenceEquals(x, pBed) || ReferenceEquals(x.S, tab))
                                                                    && x.Box.Hit(mouth, 150))) { deskScore -= 25; why += " miệng lối vào"; }
                                // Reachability is scored only when ArmMouth's companion list
                                // dooronly has entries. Each blocked target costs 60 and appends a
                                // reason to why.
                                if (dooronly.Count > 0)
                                {
                                    // A new list, so adding placed boxes leaves r.Obst unchanged.
                                    var obs = new List<R2>(r.Obst);
                                    obs.AddRange(stuff.Select(x => x.Box));
                                    var sideDesk = new List<R2>();
                                    if (sl) sideDesk.Add(WallRect(r, w, tB - bed.W / 2 - 225, 450, deep, bed.D - deep));
                                    if (sr) sideDesk.Add(WallRect(r, w, tB + bed.W / 2 + 225, 450, deep, bed.D - deep));
                                    int sbad = Unreached(r, inmask, obs, dooronly, sideDesk, 450);
                                    // Losing every usable bed side costs 60. Losing only some of
                                    // them costs 4, and only for wide beds.
                                    if (sbad >= sideDesk.Count) { deskScore -= 60; why += " giường"; }
                                    else if (sbad > 0 && BedSize(bed) >= 1400) deskScore -= 4;
                                    if (wardrobe != null && Unreached(r, inmask, obs, dooronly, new List<R2>{
                                            WallRect(r, wardrobe.Side, wardrobe.T, wardrobe.S.W, DoorClear, DoorClear)}, DoorClear) > 0)
                                    { deskScore -= 60; why += " tủ áo"; }
                                    if (deskChair != null && Unreached(r, inmask, obs, dooronly, new List<R2>{
                                            WallRect(r, deskChair.Side, deskChair.T, deskChair.S.W, 550, 700)}, DoorClear) > 0)
                                    { deskScore -= 60; why += " bàn học"; }
                                    // With several entries, the first acts as source and the rest
                                    // as targets, checked with a 750 passage.
                                    if (dooronly.Count > 1 && Unreached(r, inmask, obs, dooronly.Take(1).ToList(),
                                                                       dooronly.Skip(1).ToList(), 750) > 0)
                                    { deskScore -= 60; why += " giữa các cửa"; }
                                }
                                // Tag joins the wall index, the rounded bed position and the bed
                                // name, for example "2:1850:" followed by the name. The "fits the
                                // room" note appears when bed size is within RG of target, and A
                                // is printed in m².
                                res.Add(new Layout { Items = stuff, Score = deskScore,
                                    Tag = w + ":" + Math.Round(tB) + ":" + bed.Name,
                                    Desc = "giường " + Mm(BedSize(bed))
                                        + (target > 0 && Math.Abs(BedSize(bed) - target) < RG
                                            ? " (hợp phòng " + A.ToString("0.#", CultureInfo.InvariantCulture) + " m²)" : "")
                                        + " tựa tường " + SideName(w)
                                        + (wardrobe != null ? ", tủ áo " + Mm(wardrobe.S.W) + " tường " + SideName(wardrobe.Side)
                                                             : ", không đủ chỗ tủ áo")
                                        + (deskChair != null ? ", bàn học " + Mm(deskChair.S.W) + " tường " + SideName(deskChair.Side) : "")
                                        + (why.Length > 0 ? " (lối từ cửa bị chắn:" + why + ")" : "") });
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// Điểm cho từng kiểu tắm theo diện tích phòng A và cạnh md.
        static double WetScore(string kind, double A, double md)
        {
            // Only the default case uses md. Example: A = 5 with md = 1800 gives 1 there, since
            // the 10 needs A of at least 6 and md of at least 1700. The other kinds step on A
            // alone.
            switch (kind)
            {
                case "SEN_MO":
                    return A < 6 ? 9 : 6;
                case "VACH":
                    return A < 2.2 ? -2 : A < 7 ? 8 : 5;
                case "CABIN":
                    return A < 3 ? -4 : A < 4 ? 2 : 5;
                case "TUB_CABIN":
                    return A < 7 ? 9 : 13;
                default:
                    return A >= 6 && md >= 1700 ? 10 : A >= 4.5 ? 1 : -8;
            }
        }
    }
}
