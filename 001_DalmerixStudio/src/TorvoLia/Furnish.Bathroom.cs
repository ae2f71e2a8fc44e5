using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

public static partial class Furnish
{
    // ---- KHU TẮM: mặt bằng ----
    public static List<Layout> Bathroom(Database db, Room r, Opts o)
    {
        var res = new List<Layout>();
        var doors = DoorZones(r);                       // dải tối thiểu trước cửa

        // cần ít nhất một bồn cầu và một lavabo trong thư viện
        var wc = LibSpecs(db, "BON_CAU").FirstOrDefault();
        var lavs = LibSpecs(db, "LAVABO").OrderBy(x => x.W).ToList();
        if (wc == null || lavs.Count == 0) return res;

        var area = AreaM2(r); var mn = MinDim(r);
        int bm = o.BathMode;
        var tubs = LibSpecs(db, "BON_TAM").OrderByDescending(x => x.W).ToList();
        // Washbasin order depends on floor area. At 6 m² and up, largest comes first. At 4–6 m²,
        // widths up to 850 come first, largest of those leading. Below 4 m², the width nearest 600
        // comes first.
        var largeLavs = area >= 6 ? lavs.OrderByDescending(x => x.W).ToList()
            : area >= 4 ? lavs.Where(x => x.W <= 850).OrderByDescending(x => x.W).Concat(lavs.Where(x => x.W > 850)).ToList()
            : lavs.OrderBy(x => Math.Abs(x.W - 600)).ThenBy(x => x.W).ToList();

        double wcGood = area < 3 ? 800 : area < 5 ? 900 : 1000;
        double cabinGood = area < 3.5 ? 900 : area < 5 ? 1000 : 1200;

        var wets = new List<Wet>();
        var byL = new Dictionary<Layout, Wet>();        // dữ liệu wet đi kèm từng layout
        for (int s = 0; s < 4; s++)
        {
            var T = r.Len(s);
            double cap = r.Across(s);
            if (T >= 700 && T <= 2000 && bm != 3)
            {
                // Khu tắm suốt tường: sen mở, hoặc sen + vách kính (cửa mở / cửa lùa) ở chế độ 2.
                foreach (double dw in new[] { 800.0, 900.0, 1000.0, 1200.0 })
                {
                    // The full-wall shower must still leave at least 1100 across the room for the
                    // dry zone.
                    if (cap - dw < 1100) continue;                   // vẫn để khu rửa mặt ≥1100 mới xếp
                    if (dw >= 1000 && area < 4) continue;            // khu tắm sâu 1000 chỉ ở phòng ≥4 m²
                    if (dw >= 1200 && area < 6) continue;
                    var spS = Param(db, "KHUTAM", T, dw);
                    var ps = Place(r, spS, s, T / 2, 0);
                    if (!Ok(r, ps, Array.Empty<Pl>(), doors)) continue;
                    // The reference depth is wcGood, not cabinGood. Each grid step of difference
                    // from it costs one point.
                    var pref = -Math.Abs(dw - wcGood) / RG;
                    if (bm != 2 && dw <= 900)
                        wets.Add(new Wet { Kind = "SEN_MO", Side = s, T = T / 2, Dw = dw, Pref = pref + 1,
                            Items = { ps }, Keep = { ps.Box },
                            // khu tắm mở: dải trước sen cũng coi là vùng cần giữ lối
                            Access = { WallRect(r, s, T / 2, T, dw, 450) },
                            Desc = "sen tắm mở " + Mm(T) + "×" + Mm(dw) + " suốt tường " + SideName(s) });
                    // vách kính: chỉ ở tường đủ dài (≥900)
                    if (bm == 2 && T >= 900)
                    {
                        var leaf = Param(db, "VACHTAM", T, DoorClear);
                        // The glass sits 30 inside the shower depth, so its line is at dw − 30
                        // from the wall.
                        var pl = Place(r, leaf, s, T / 2, dw - 30);
                        var glass = new Pl { S = pl.S, Side = s, T = T / 2, Off = dw - 30, Box = WallRect(r, s, T / 2, T, dw - 30, 60) };
                        // cánh cửa kính mở ra không được lấn dải trước cửa phòng
                        var swing = WallRect(r, s, 300, DoorClear, dw, DoorClear);
                        if (Inside(r, pl.Box) && !doors.Any(z => z.Hit(swing) || z.Hit(glass.Box)))
                            wets.Add(new Wet { Kind = "VACH", Side = s, T = T / 2, Dw = dw, Pref = pref + 1,
                                Items = { ps, pl }, Solid = { ps, glass }, Keep = { swing },
                                Access = { swing },
                                Desc = "sen tắm + vách kính cửa mở " + Mm(T) + ", khu tắm sâu " + Mm(dw) + " tường " + SideName(s) });
                        // vách kính cửa lùa: không cần chỗ cho cánh xoay
                        var sl = Place(r, Param(db, "VACHLUA", T, 30 + 100), s, T / 2, dw - 30);
                        if (Inside(r, sl.Box) && !doors.Any(z => z.Hit(sl.Box)))
                            wets.Add(new Wet { Kind = "VACH", Side = s, T = T / 2, Dw = dw, Pref = pref,
                                Items = { ps, sl }, Solid = { ps, new Pl { S = sl.S, Side = s, T = T / 2, Off = dw - 30, Box = sl.Box } }, Keep = { WallRect(r, s, T / 4, T / 2, dw + 100, 400) },
                                Access = { WallRect(r, s, T / 4, T / 2, dw + 100, 450) },
                                Desc = "sen tắm + vách kính cửa lùa " + Mm(T) + ", khu tắm sâu " + Mm(dw) + " tường " + SideName(s) });
                    }
                }
            }

            var cabs = new List<Wet>();
            void wetAdd(string kind, Spec sp, double pref, string what)
            {
                // A tub needs 700 of free depth left across the room, and every other kind needs
                // 1000. A spec wider than the wall is skipped.
                if (sp.W > T || cap - sp.D < (kind == "TUB" ? 700 : 1000)) return;
                // The zone is placed flush to either end of the wall. Distinct stops a wall
                // exactly as long as the spec from producing a duplicate.
                foreach (double Tp in new[] { sp.W / 2, T - sp.W / 2 }.Distinct())
                {
                    var p = Place(r, sp, s, Tp, 0);
                    if (!Ok(r, p, Array.Empty<Pl>(), doors)) continue;
                    var wt = new Wet
                    {
                        Kind = kind, Side = s, T = Tp, Dw = sp.D, Pref = pref,
                        Items = { p },
                        Access = { WallRect(r, s, Tp, sp.W, sp.D, 450) },
                        Desc = what + " góc tường " + SideName(s)
                    };
                    if (kind == "SEN_MO") wt.Keep.Add(p.Box); else { wt.Solid.Add(p); wt.Keep.Add(WallRect(r, s, Tp, sp.W, sp.D, 500)); }
                    cabs.Add(wt);
                }
            }
            // góc tường: cabin ở chế độ 2 (và chế độ 3 khi phòng ≥6.5 m², để ghép với bồn tắm),
            // sen mở ở chế độ 0/1, bồn tắm ở chế độ 3 hoặc chế độ 0 khi phòng đủ rộng
            if (bm == 2 || (bm == 3 && area >= 6.5))
            {
                foreach (var c in (area >= 5
                    ? new[] { new { W = 1200.0, D = 900.0 }, new { W = 1000.0, D = 1000.0 }, new { W = 900.0, D = 900.0 } }
                    : area >= 3.5
                        ? new[] { new { W = 1000.0, D = 900.0 }, new { W = 900.0, D = 900.0 } }
                        : new[] { new { W = 900.0, D = 900.0 }, new { W = 800.0, D = 800.0 } }))
                    wetAdd("CABIN", Param(db, "SEN", c.W, c.D), -Math.Abs(c.W - cabinGood) / 100,
                        "cabin tắm " + Mm(c.W) + "×" + Mm(c.D));
            }
            if (bm == 0 || bm == 1)
            {
                double dMO = area < 3 ? 800 : area < 4 ? 900 : 1000;
                wetAdd("SEN_MO", Param(db, "KHUTAM", dMO, dMO), -1, "sen tắm mở " + Mm(dMO) + "×" + Mm(dMO));
            }
            if (tubs.Count > 0 && (bm == 3 ||
                                   (bm == 0 && area >= 4.5 && mn >= 1500)))
                foreach (var tb in tubs)
                {
                    int before = cabs.Count;
                    wetAdd("TUB", tb, (tb.W - 1400) / 100, "bồn tắm " + Mm(tb.W));
                    // Tubs are sorted widest first, so the loop stops at the longest tub that
                    // produced at least one placement on this wall.
                    if (cabs.Count > before) break;   // bồn dài nhất vừa chỗ là đủ
                }
            wets.AddRange(cabs);
        }
        // ---- Phòng ≥6.5 m² ở chế độ 3: ghép cabin + bồn tắm cạnh nhau ----
        if (bm == 3 && area >= 6.5)
        {
            var door = DoorOnly(r).FirstOrDefault();   // ưu tiên cụm xa cửa
            var combos = new List<Wet>();
            foreach (var tub in wets.Where(x => x.Kind == "TUB").ToList())
                foreach (var cab in wets.Where(x => x.Kind == "CABIN").ToList())
                {
                    var pT = tub.Items[0]; var pC = cab.Items[0];
                    // A pair is dropped if the two boxes overlap or either keep-clear zone covers
                    // the other fixture.
                    if (pT.Box.Hit(pC.Box) || tub.Keep.Any(k => k.Hit(pC.Box)) || cab.Keep.Any(k => k.Hit(pT.Box))) continue;
                    var w = new Wet { Kind = "TUB_CABIN", Side = tub.Side, T = tub.T, Dw = tub.Dw, Pref = tub.Pref + cab.Pref,
                        Desc = tub.Desc + " + " + cab.Desc };
                    w.Items.AddRange(tub.Items); w.Items.AddRange(cab.Items);
                    w.Solid.AddRange(tub.Solid); w.Solid.AddRange(cab.Solid);
                    w.Keep.AddRange(tub.Keep); w.Keep.AddRange(cab.Keep);
                    w.Access.AddRange(tub.Access); w.Access.AddRange(cab.Access);
                    combos.Add(w);
                }
            // Only the 12 tub+cabin pairs farthest from the door are kept. Without a door, all
            // pairs score 0 and the first 12 are kept.
            wets.AddRange(combos.OrderByDescending(x => door == null ? 0 : Dist(x.Items[0].Box, door) + Dist(x.Items[1].Box, door)).Take(12));
            wets.RemoveAll(x => x.Kind == "CABIN");   // cabin lẻ chỉ dùng để ghép, không xếp riêng ở chế độ 3
        }
        RibbonUi.Log("   WC " + area.ToString("0.0", CultureInfo.InvariantCulture) + " m2, khu tam thu: " + string.Join(", ", wets.GroupBy(w => w.Kind).Select(g => g.Key + " " + g.Count())));
        // In rooms under 3 m² in mode 0/1, a no-wet entry is added even when wet options exist.
        // Per WC/washbasin pair, it later tries to fit a small open shower into the leftover
        // floor.
        if (wets.Count == 0 || (area < 3 && (bm == 0 || bm == 1))) wets.Add(null);   // fallback: không có tắm → vẫn bố trí WC+lavabo

        var door2 = DoorOnly(r).FirstOrDefault();              // cửa thật để chấm khoảng cách tới cửa
        // This takes the side of the first opening flagged as a door. It assumes such an opening
        // exists whenever DoorOnly found one.
        int dSide = door2 != null ? r.Ops.First(x => x.Door).Side : -1;
        // The diagonal is floored at 1, so the distance-to-door terms never divide by zero in a
        // degenerate room.
        double diag = Math.Max(1, Math.Sqrt(Math.Pow(r.U1 - r.U0, 2) + Math.Pow(r.V1 - r.V0, 2)));
        for (int wi = 0; wi < wets.Count; wi++)
        {
            var wa = wets[wi];
            var solid = wa != null ? wa.Solid : new List<Pl>();
            var keep = wa != null ? wa.Keep : new List<R2>();
            // WC: ba bậc khoảng trống (thoải mái → tối thiểu → chật)
            var wcCross = new List<int>();
            var wcPl = Tiered(r, wc, solid, doors, new[] { new[] { 457.0, 760 }, new[] { 381.0, 533 }, new[] { 330.0, 450 } }, wcCross, keep.ToArray());
            for (int wi2 = 0; wi2 < wcPl.Count; wi2++)
            {
                Pl pw = wcPl[wi2];
                var solidA = new List<Pl>(solid) { pw };
                // giữ trống dải trước mặt bồn cầu
                var pre = WallRect(r, pw.Side, pw.T, pw.S.W, pw.S.D, wcCross[wi2] < 2 ? 533 : 450);
                // LAVABO: thử từ lớn đến nhỏ theo thứ tự ưu tiên, lấy bản đầu tiên đặt được
                var lavPl = new List<Pl>(); var latights = new List<int>();
                foreach (var lav in largeLavs)
                {
                    latights.Clear();
                    // The tightest washbasin tier uses half its width plus one grid step as side
                    // clearance, so it scales with the basin size.
                    lavPl = Tiered(r, lav, solidA, doors, new[] { new[] { 508.0, 760 }, new[] { 381.0, 533 }, new[] { lav.W / 2 + RG, 450 } },
                        latights, keep.Concat(new[] { pre, WallRect(r, pw.Side, pw.T, 2 * (wcCross[wi2] == 0 ? 457.0 : wcCross[wi2] == 1 ? 381.0 : 330.0), 0, pw.S.D) }).ToArray());
                    // Sizes are taken in the largeLavs order, and the first size with any
                    // placement wins. Smaller basins are never tried once one fits.
                    if (lavPl.Count > 0) break;
                }
                for (int lp = 0; lp < lavPl.Count; lp++)
                {
                    var pl = lavPl[lp];
                    Wet k = wa;
                    // An open shower is tried only after the WC and washbasin are fixed, with both
                    // passed as obstacles. Sizes go from 800 down, and the one farthest from the
                    // door is taken. Pref −6 keeps it below shower zones planned up front.
                    if (k == null && (bm == 0 || bm == 1))
                    {
                        foreach (double dw in new[] { 800.0, 700.0, DoorClear })
                        {
                            var kPl = Candidates(r, Param(db, "KHUTAM", dw, dw), new List<Pl> { pw, pl }, doors, 0, 0, Array.Empty<R2>());
                            var kp = kPl.OrderByDescending(x => door2 == null ? 0 : Dist(x.Box, door2)).FirstOrDefault();
                            if (kp != null) { k = new Wet { Kind = "SEN_MO", Side = kp.Side, T = kp.T, Dw = dw, Pref = -6,
                                Items = { kp }, Keep = { kp.Box }, Access = { WallRect(r, kp.Side, kp.T, dw, dw, 450) },
                                Desc = "sen tắm mở " + Mm(dw) + "×" + Mm(dw) + " tường " + SideName(kp.Side) + " (chung sàn khu khô — WC nhỏ)" }; break; }
                        }
                    }
                    var items = new List<Pl>();
                    if (k != null) items.AddRange(k.Items);
                    items.Add(pw); items.Add(pl);
                    double Sc = 100;
                    if (door2 != null)
                    {
                        if (k != null) Sc += 14 * Dist(k.Items[0].Box, door2) / diag;   // khu tắm xa cửa được cộng điểm
                        Sc -= 8 * Dist(pl.Box, door2) / diag;   // lavabo gần cửa được cộng điểm
                        // Ordering the WC nearer the door than the washbasin costs 2 points. The
                        // +1 tolerance lets equal distances pass.
                        if (Dist(pw.Box, door2) + 1 < Dist(pl.Box, door2)) Sc -= 2;
                        // A WC on the wall opposite the door, within 900 Manhattan distance of the
                        // door centre, loses 6 points because it faces the entry.
                        if (pw.Side == (dSide + 2) % 4 && Math.Abs(pw.Box.Cu - door2.Cu) + Math.Abs(pw.Box.Cv - door2.Cv) < 900) Sc -= 6;
                    }
                    if (WinOn(r, pl.Side, pl.T - pl.S.W / 2, pl.T + pl.S.W / 2)) Sc -= 3;
                    if (k == null) Sc -= 30;
                    else Sc += WetScore(k.Kind, area, mn) + k.Pref;
                    Sc += (wcCross[wi2] == 0 ? 5 : wcCross[wi2] == 2 ? -8 : 0)
                        + (latights[lp] == 0 ? 3 : latights[lp] == 2 ? -5 : 0);
                    res.Add(new Layout { Items = items, Score = Sc,
                        Tag = (k != null ? k.Kind + "|" + string.Join(";", k.Items.Select(x => Math.Round(x.Box.Cu / RG) + "," + Math.Round(x.Box.Cv / RG) + "," + Math.Round(x.S.W / RG))) : "-|-")
                            + "|" + pw.Side + ":" + Math.Round(pw.T / RG) + "," + pl.Side + ":" + Math.Round(pl.T / RG),
                        Desc = (k != null ? k.Desc + ", " : "không đủ chỗ khu tắm, ") + "bồn cầu tường " + SideName(pw.Side) + ", lavabo " + Mm(pl.S.W) + " tường " + SideName(pl.Side)
                            + (wcCross[wi2] == 2 || latights[lp] == 2 ? " (chật, dưới khoảng trống tối thiểu)" : "") });
                    byL[res[res.Count - 1]] = k;
                }
            }
            // This runs only on the last wet option. If no option produced a layout, a null entry
            // is appended so the loop runs once more and places WC and washbasin alone. The wa !=
            // null check stops it from appending null forever.
            if (wi == wets.Count - 1 && res.Count == 0 && wa != null) wets.Add(null); // không sinh được với khu tắm → thử lại không có khu tắm
        }
        // Lối đi sau khi sinh xong mới chấm: trừ điểm layout có vùng không tới được với lối 450.
        if (door2 != null)
        {
            var inmask = InMask(r);
            var doorz = DoorOnly(r);
            // Layouts are grouped by wet-zone kind and only the 60 best of each group get the
            // walkway check. This bounds the grid flood cost. Layouts outside the top 60 keep
            // their score unpenalised.
            foreach (var g in res.ToList().GroupBy(l => l.Tag.Split('|')[0]))
                foreach (var a in g.OrderByDescending(x => x.Score).Take(60).ToList())
                {
                    // Every layout in res was stored in byL when it was built, so this lookup
                    // cannot miss. Its items are ordered as the wet items, then the WC, then the
                    // washbasin, which is why index ik picks the WC.
                    var k = byL[a];
                    int ik = k != null ? k.Items.Count : 0;
                    var wcA = a.Items[ik]; var wC2 = a.Items[ik + 1];
                    var blk = new List<R2>(r.Obst);
                    if (k != null) blk.AddRange(k.Solid.Select(x => x.Box));
                    blk.Add(wcA.Box); blk.Add(wC2.Box);
                    var keep = new List<R2> { WallRect(r, wcA.Side, wcA.T, wcA.S.W, wcA.S.D, 450), WallRect(r, wC2.Side, wC2.T, wC2.S.W, wC2.S.D, 450) };
                    if (k != null) keep.AddRange(k.Access);
                    int ct = Unreached(r, inmask, blk, doorz, keep, 450);
                    if (ct > 0)
                    {
                        // Each unreachable region costs 15 points. Two regions (30) match the
                        // penalty for having no wet zone at all.
                        a.Score -= 15 * ct;
                        a.Desc += " (lối đi hẹp < 450)";
                    }
                }
        }
        // Diverse gets three keys from coarse to fine: the wet-zone kind, everything up to the
        // last "|" (kind plus wet item positions), and the full tag. An o.Max of zero or below
        // falls back to 8 layouts.
        return Diverse(res, o.Max > 0 ? o.Max : 8,
            l => l.Tag.Split('|')[0], l => l.Tag.Substring(0, l.Tag.LastIndexOf('|')), l => l.Tag);
    }

    // mask ô lưới RG nằm trong phòng; bỏ qua khi lưới quá lớn
    static bool[,] InMask(Room r)
    {
        int nu = Math.Max(0, (int)Math.Ceiling((r.U1 - r.U0) / RG)), nv = Math.Max(0, (int)Math.Ceiling((r.V1 - r.V0) / RG));
        // Above 400,000 cells the mask collapses to 0×0. An empty mask means the walkway check
        // sees no cells to test.
        if ((long)nu * nv > 400000) { nu = 0; nv = 0; }
        var b = new bool[nu, nv];
        for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++)
                b[i, j] = In(r, new Point2d(r.U0 + (i + .5) * RG, r.V0 + (j + .5) * RG));
        return b;
    }
    // ô vuông bán kính h quanh (i, j) nằm trọn trong lưới và không chứa ô bị chiếm,
    // tính O(1) bằng hiệu bảng tiền tố
    static bool UOk(int[] sum, int W, int nu, int nv, int h, int i, int j)
    {
        int u0 = i - h, u1 = i + h, v0 = j - h, v1 = j + h;
        // A square that reaches past the grid edge counts as blocked rather than being clipped.
        if (u0 < 0 || v0 < 0 || u1 >= nu || v1 >= nv) return false;
        // This is an inclusion-exclusion lookup on a 2D prefix-sum table with row stride W, where
        // W is presumably nv + 1. For h = 2 around (5, 5) it covers cells 3..7 on both axes, a 5×5
        // block. A zero sum means no cell in it is occupied.
        return sum[(u1 + 1) * W + (v1 + 1)] - sum[u0 * W + (v1 + 1)] - sum[(u1 + 1) * W + v0] + sum[u0 * W + v0] == 0;
    }
}
