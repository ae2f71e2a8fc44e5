/*
 * Lays out one level of a narrow plot as front-to-back bands of blocks and scores the layout
 * through the out parameter cost. Every block goes through the local Add, which drops slivers and
 * applies the left-right mirror, so the branches below work in unmirrored coordinates only. There
 * are three branches, and each returns on its own: the ground floor (li == 0), a roof level, and
 * an interior level. Any of them returns null as soon as a band falls under its minimum depth.
 * AddPN, AddKho and Core2 may each turn one requested room into two blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static partial class PlanGen
{
    // Một tầng nhà phố: danh sách khối (null nếu không xếp được); mir = đảo trái-phải.
    static List<TyB> TyFloor(TyG g, int li, double cs, double gt, bool mir, bool und, out double cost)
    {
        // cost is only ever added to, so on a null return the caller still receives whatever was
        // summed before the early exit.
        cost = 0;
        var o = g.O;
        var lv = o.Levels[li];
        int nL = o.Levels.Count;
        bool top = li == nL - 1;
        // he and r0 are band edges behind cs. For example, cs 6000, g.Sd 1500 and gt 1200 give he
        // 7500 and r0 8700; with gt 0, r0 equals he.
        double W = g.W, D = g.D, cx = g.Cx, wx = g.Wx, bd = g.Bd, he = cs + g.Sd, r0 = he + gt;
        var bs = new List<TyB>();
        void Add(string k, double x0, double y0, double x1, double y1, string n = null, bool ex = false)
        {
            // Blocks under 50 in either direction are silently skipped, so callers may pass empty
            // bands without checking. Mirroring runs after this test and reflects only x across W:
            // with W 5000, x 0..3000 becomes 2000..5000.
            if (y1 - y0 < 50 || x1 - x0 < 50) return;
            if (mir) { var t = x0; x0 = W - x1; x1 = W - t; }
            // Blocks are kept in call order, and the phHall search at the end relies on that
            // order.
            bs.Add(new TyB(k, x0, y0, x1, y1, n, ex));
        }
        // PN rộng (N ≥ 6000): tách phần sau trục cx thành phòng Thay đồ
        void AddPN(string k, double x0, double y0, double x1, double y1)
        {
            // Only a PN is split, and only when g.N >= 6000 and the part right of cx is at least
            // VWcrD wide. The left block keeps the true flag, and the right one becomes KHO "Thay
            // đồ".
            if (k == "PN" && g.N >= 6000 && x1 - cx >= VWcrD)
            {
                Add(k, x0, y0, cx, y1, null, true);
                Add("KHO", cx, y0, x1, y1, "Thay đồ", false);
            }
            else Add(k, x0, y0, x1, y1, null, true);
        }
        void AddKho(string k, double x0, double y0, double x1, double y1, string n = null)
        { // PN/thờ ngang quá dài so với sâu (N ≥ 6400): tách phần cuối thành Phòng làm việc / Kho đồ thờ
            // Applies to PN and THO only, when g.N >= 6400. dr is the depth minus g.Ti and ds is
            // the width minus 2*g.To; the split needs ds to exceed twice dr.
            if (g.N >= 6400 && (k == "PN" || k == "THO"))
            {
                double dr = (y1 - y0) - g.Ti, ds = (x1 - x0) - 2 * g.To;
                if (dr > 0 && ds / dr > 2.0)
                {
                    // Example: dr 3000 and ds 9000 give min(7200, 4800) = 4800, which the 3300
                    // floor leaves unchanged; fx is then rounded to 10. If less than 1800 would
                    // remain past fx, the code falls through to a single block.
                    var dx = Math.Max(3300, Math.Min(ds - 1800, dr * 1.6));
                    double fx = Math.Round((x0 + g.To + dx + g.Hw) / 10) * 10;
                    if (x1 - g.To - fx - g.Hw >= 1800)
                    {
                        Add(k, x0, y0, fx, y1, n, false);
                        Add(k == "THO" ? "KHO" : "SHC", fx, y0, x1, y1, k == "THO" ? "Kho đồ thờ" : "Phòng làm việc", false);
                        return;
                    }
                }
            }
            Add(k, x0, y0, x1, y1, n, false);
        }

        // hx0 can be zero or negative, which is why the divisions below use Math.Max(1, hx0).
        double sH = g.Sx, hx0 = sH - g.To - g.Hw;
        double dC = r0 - cs - g.Ti;
        // Example: hx0 2000 gives 4.6e6/2000 = 2300, inside 2200..2800. The next statement caps
        // this at dC - g.Ti - 1100, but the floor (VWcrD, or 3.5e6/hx0 rounded up to 10) wins over
        // that cap.
        double sFd = Math.Round(Math.Max(2200, Math.Min(2800, 4.6e6 / Math.Max(1, hx0))) / 10) * 10;
        sFd = Math.Max(Math.Max(VWcrD, Math.Ceiling(3.5e6 / Math.Max(1, hx0) / 10) * 10),
                       Math.Min(sFd, dC - g.Ti - 1100));
        // Needs a side column (sH > 0) that is either large (hx0*dC above 6e6, e.g. 2000×5000) or
        // deep (dC above 2.4×hx0), plus at least 1100 left after sFd and g.Ti.
        bool sSplit = sH > 0 && (hx0 * dC > 6e6 || dC > 2.4 * hx0) && dC - sFd - g.Ti >= 1100;
        // lõi cạnh sảnh: tách đôi khi sSplit
        void Core2(string k1, string n1, bool e1, string k2, string n2, bool e2)
        {
            // With k2 null, or without sSplit, a single block covers cs..r0. Otherwise the first
            // block ends at cs+sFd+g.Ti and the second fills the rest up to r0.
            var r1 = sSplit && k2 != null ? cs + sFd + g.Ti : r0;
            Add(k1, 0, cs, sH, r1, n1, e1);
            if (r1 < r0) Add(k2, 0, r1, sH, r0, n2, e2);
        }
        if (gt > 0) Add("GT", cx, he, W, r0, "Giếng trời", false);

        if (li == 0)
        { // tầng trệt: sân trước, gara/để xe, khách, sảnh, bếp + ăn, sân sau
            // hall is where the living room starts, and a gara or motorbike band pushes it back.
            double hall = g.YF;
            bool pxU = false;
            // A front yard at least VWcrD deep holds the parking itself, so no gara or motorbike
            // band follows.
            if (g.YF >= VWcrD)
                Add("SAN", 0, 0, W, g.YF, lv.Park > 0 ? "Sân trước (để xe)" : "Sân trước");
            else
            {
                if (g.YF > 0) Add("SAN", 0, 0, W, g.YF, "Sân trước");
                if (lv.Park == 2) { Add("GARA", 0, g.YF, W, g.YF + 5500, "Gara ô tô"); hall = g.YF + 5500; }
                else if (lv.Park == 1)
                {
                    // The motorbike band fills the front up to y 2200: YF 800 gives cph 1400 and a
                    // band 800..2200. If the TyNet test fails, pxU puts the bikes in the living
                    // room, which takes 1800 off the depth scored and adds 6.
                    var cph = 2200 - g.YF;
                    if (cph >= 1200 && TyNet(g, g.YF + cph, cs) >= 3600) { Add("HIEN", 0, g.YF, W, g.YF + cph, "Để xe máy"); hall = g.YF + cph; }
                    else if (cph >= 1200) pxU = true; // chỗ xe máy trong khách
                }
            }
            if (cs - hall < 2500) return null;
            Add("KHACH", 0, hall, W, cs, pxU ? "Phòng khách + để xe" : "Phòng khách");
            cost += TyRoom("KHACH", TyNet(g, hall, cs) - (pxU ? 1800 : 0), g.N) + (pxU ? 6 : 0); // 1.8m xe máy trong khách
            bool hasWc1 = lv.Wcs >= 1;
            // An und ground floor is accepted only as lite1, which means exactly one WC and no
            // bedrooms. lite1 also keeps mid1 at r0 and places no WC strip.
            bool lite1 = und && hasWc1 && lv.Wcs == 1 && lv.Beds == 0;
            if (und && !lite1) return null;
            // The core is deepened by g.Bd1 with a lift or bd without one, but only for a WC,
            // non-lite1 floor with no side column.
            double mid1 = hasWc1 && !lite1 && sH <= 0 ? r0 + (g.Lift ? g.Bd1 : bd) : r0;
            if (g.Lift && sH > 0)
            {
                Add("HALL", sH, cs, cx, mid1, "Sảnh");
                if (hasWc1) Core2("WC", "WC", false, "KHO", "Kho", false);
                else Core2("KHO", "Kho", false, null, null, false);
            }
            else if (g.Lift)
            {
                Add("HALL", 0, cs, cx, mid1, "Sảnh");
                if (hasWc1) Add("WC", cx, r0, W, mid1, "WC");
            }
            else Add("HALL", 0, cs, cx, mid1, "Lối đi");
            if (hasWc1 && !lite1 && !g.Lift)
            {
                // If the cx..wx gap is under 1000, the WC takes all of cx..W. If it is over 2700,
                // a 1200 hall sits just before wx and ANBEP takes the rest; otherwise the whole
                // gap is hall.
                if (wx - cx < 1000) Add("WC", cx, r0, W, mid1, "WC");
                else
                {
                    if (wx - cx > 2700) { Add("ANBEP", cx, r0, wx - 1200, mid1, null, true); Add("HALL", wx - 1200, r0, wx, mid1, null, true); }
                    else Add("HALL", cx, r0, wx, mid1, null, true);
                    Add("WC", wx, r0, W, mid1, "WC");
                }
            }
            if (TyNet(g, mid1, g.YR) < 2600) return null;
            // TyBuiltEnd also returns m2. A positive m2 splits the rear into kitchen and bedroom,
            // each with its own minimum net depth (2800 and 2700).
            var endT = TyBuiltEnd(g, cs, gt, out double m2);
            if (m2 > 0)
            {
                if (TyNet(g, mid1, m2) < 2800 || TyNet(g, m2, endT) < 2700) return null;
                Add("ANBEP", 0, mid1, W, m2, "Bếp + ăn"); Add("PN", 0, m2, W, endT);
                cost += TyRoom("ANBEP", TyNet(g, mid1, m2), g.N) + TyRoom("PN", TyNet(g, m2, endT), g.N);
            }
            else
            {
                // In a lite1 plan, a single kitchen over 6400 net rejects the floor; otherwise a
                // lite1 kitchen gets 25 off its score.
                if (lite1 && TyNet(g, mid1, endT) > 6400) return null;
                Add("ANBEP", 0, mid1, W, endT, "Bếp + ăn");
                cost += TyRoom("ANBEP", TyNet(g, mid1, endT), g.N) - (lite1 ? 25 : 0);
            }
            if (endT < g.YR - 1) Add("SANSAU", 0, endT, W, g.YR, "Sân sau");
            if (g.YR < D - 1) Add("SANSAU", 0, g.YR, W, D, "Sân sau");
            return bs;
        }
        // --- tầng trên
        var rowEnd = TyBuiltEnd(g, cs, gt);
        double balD = g.YF;
        // cY carves the balcony out of the last 1200 of the front void, so the THONG void stops at
        // YF-1200. Without cY, the balcony is 1200 or 1000 deep behind YF and pushes balD back
        // instead.
        bool cY = (lv.Balcony || lv.Terrace) && !lv.Tum && g.YF >= LiftShaft;
        if (cY) Add("BAL", 0, g.YF - 1200, W, g.YF, "Ban công");
        if (g.YF >= 100) Add("THONG", 0, 0, W, cY ? g.YF - 1200 : g.YF, "");
        if (rowEnd < D - 100) Add("THONG", 0, rowEnd, W, D, "");
        if (lv.Balcony || lv.Terrace)
        {
            if (!lv.Tum && !cY) { double balH = g.N >= 4500 ? 1200 : 1000; Add("BAL", 0, g.YF, W, g.YF + balH, "Ban công"); balD = g.YF + balH; }
        }
        // && binds tighter than ||, so this means Tum, or else no beds, no family and either
        // worship or terrace.
        if (lv.Tum || lv.Beds == 0 && !lv.Family && (lv.Worship || lv.Terrace))
        { // tầng đỉnh: sân thượng + [thờ] + sảnh/WC/giặt + sân phơi đến rowEnd
            double shStart = balD;
            if (lv.Worship)
            {
                // The worship depth is 1.6e7/g.N + g.To, clamped to 2900..3600: N 5000 and To 200
                // give 3400, so shStart = cs-3400. A terrace thinner than LiftShaft is dropped and
                // the room starts at balD.
                shStart = Math.Max(balD, cs - Math.Max(2900, Math.Min(3600, 1.6e7 / g.N + g.To)));
                if (lv.Tum && shStart - balD < VWcrD) shStart = Math.Max(balD, Math.Min(balD + VWcrD, cs - 2900));
                if (shStart - balD < LiftShaft) shStart = balD;
                if (shStart > balD) Add("STHUONG", 0, balD, W, shStart, "Sân thượng");
                if (cs - shStart < 2400) return null;
                AddKho("THO", 0, shStart, W, cs, "Phòng thờ");
                cost += TyRoom("THO", TyNet(g, shStart, cs), g.N);
            }
            else Add("STHUONG", 0, balD, W, cs, "Sân thượng");
            var hasWc = lv.Wcs >= 1; var hasLnd = lv.Laundry;
            double midT = r0;
            if (g.Lift && sH > 0)
            {
                Add("HALL", sH, cs, cx, r0, "Sảnh");
                // hasLnd is cleared wherever laundry is placed, so the PHOI label below reads
                // "Giặt + phơi" only when laundry found no room.
                if (hasWc && hasLnd && sSplit) { Core2("WC", "WC", false, "GIAT", "Giặt", false); hasLnd = false; }
                else if (hasWc) Core2("WC", "WC", false, "KHO", "Kho", false);
                else if (hasLnd) { Core2("GIAT", "Giặt", false, null, null, false); hasLnd = false; }
                else if (lv.Worship) Core2("THO", null, true, null, null, false);
                else Core2("KHO", "Kho", false, null, null, false);
            }
            else if ((hasWc || hasLnd) && g.Lift)
            {
                midT = r0 + bd;
                if (hasWc)
                {
                    Add("HALL", 0, cs, cx, r0, "Sảnh");
                    Add("HALL", 0, r0, wx, midT, null, true);
                    Add("WC", wx, r0, W, midT, "WC");
                }
                else
                {
                    Add("HALL", 0, cs, cx, midT, "Sảnh");
                    Add("GIAT", cx, r0, W, midT, "Giặt"); hasLnd = false;
                }
            }
            else if (hasWc || hasLnd)
            { // không lift: WC/giặt kề sảnh
                midT = r0 + bd;
                var endM = midT;
                Add("HALL", 0, cs, cx, endM, "Sảnh");
                if (hasWc)
                {
                    if (wx - cx < 1000) Add("WC", cx, r0, W, endM, "WC");
                    else
                    {
                        if (hasLnd && wx - cx - g.Ti >= 1200) { Add("GIAT", cx, r0, wx, endM, "Giặt"); hasLnd = false; }
                        else Add("HALL", cx, r0, wx, endM, null, true);
                        Add("WC", wx, r0, W, endM, "WC");
                    }
                }
                else { Add("GIAT", cx, r0, W, endM, "Giặt"); hasLnd = false; }
            }
            else Add("HALL", 0, cs, cx, he + gt, "Sảnh");
            if (rowEnd - midT >= 1000) Add("PHOI", 0, midT, W, rowEnd, hasLnd ? "Giặt + phơi" : "Sân phơi");
            return bs;
        }
        // --- interior
        var rooms = new List<string>();
        // Rooms are ordered THO, then the PNs, then SHC. Only entries 0 (anchor, front) and 1
        // (shRoom, behind) are read below, and an empty list falls back to SHC so the anchor
        // always exists.
        if (lv.Worship) rooms.Add("THO");
        for (int i = 0; i < lv.Beds; i++) rooms.Add("PN");
        if (lv.Family) rooms.Add("SHC");
        if (rooms.Count == 0) rooms.Add("SHC");
        bool pairS = TyPairOk(g, lv);
        if (pairS && sH <= 0)
        { // cặp PN hai bên phía trước
            // With two or more WCs, both isla and wcPair are true. With exactly one, Ensuite picks
            // wcPair and otherwise isla is chosen; with none, both are false.
            var isla = lv.Wcs >= 2 || !lv.Ensuite && !(lv.Wcs < 1);
            var wcPair = lv.Wcs >= 2 || lv.Ensuite && !(lv.Wcs < 1);
            double pairEnd = cs - bd;
            if (pairEnd - balD < 3000) return null;
            double div = Math.Round((W / 2) / 10) * 10;
            Add("PN", 0, balD, div, pairEnd, null, false);
            Add("PN", div, balD, W, pairEnd, null, false);
            // When something lies in front (balD > 1), g.To - g.Hw is taken off the depth scored.
            double pnEff = TyNet(g, balD, pairEnd) - (balD > 1 ? g.To - g.Hw : 0);
            double pnL = div - g.To - g.Hw, pnR = W - div - g.To - g.Hw;
            cost += TyRoom("PN", pnEff, pnL) + TyRoom("PN", pnEff, pnR);
            // A penalty of 8 applies when a pair bedroom is too elongated: width over depth above
            // 1.6, or depth over the narrower width above 1.9.
            if (pnL / Math.Max(1, pnEff) > 1.6 || pnEff / Math.Max(1, Math.Min(pnL, pnR)) > 1.9) cost += 8;
            if (isla && wx - div >= 900)
            { // đảo riêng (WC)
                Add("HALL", 0, pairEnd, wx, cs, null, true);
                Add("WC", wx, pairEnd, W, cs, "WC");
            }
            else Add("HALL", 0, pairEnd, W, cs, null, true);
            Add("HALL", 0, cs, cx, he + gt, "Sảnh");
            double mid2 = r0;
            if (wcPair)
            {
                mid2 = r0 + bd;
                AddPN("PN", 0, r0, wx, mid2);
                Add("WCR", wx, r0, W, mid2, "WC riêng");
            }
            // pbbMin is 2.2e7/N clamped to 3300..4500, e.g. N 5000 gives 4400. The rear room is
            // cut at pbbMin+g.Ti only if the net depth exceeds pbbMin+700, and a leftover under
            // 700 is absorbed into the room.
            double pbbMin = Math.Min(4500, Math.Max(3300, 2.2e7 / g.N));
            double rEnd2 = TyNet(g, mid2, rowEnd);
            if (rEnd2 < 2600) return null;
            double sp2 = rEnd2 > pbbMin + 700 ? Math.Round((mid2 + pbbMin + g.Ti) / 10) * 10 : rowEnd;
            if (rowEnd - sp2 < 700) sp2 = rowEnd;
            if (wcPair) Add("PN", 0, mid2, W, sp2);
            else AddKho("PN", 0, mid2, W, sp2);
            cost += TyRoom("PN", TyNet(g, mid2, sp2), g.N);
            if (sp2 < rowEnd - 1) Add(top ? "PHOI" : "BAL", 0, sp2, W, rowEnd, top ? "Sân phơi" : "Lô gia");
            // Each 200 of leftover beyond 1600 adds 1 to the cost.
            cost += Math.Max(0, (rowEnd - sp2 - 1600) / 200);
            return bs;
        }
        // fam3 takes SHC out of the list and places it as a middle band below. It adds 25 when
        // there is no light well.
        bool fam3 = rooms.Count == 3 && rooms.Contains("SHC");
        if (fam3) { rooms.Remove("SHC"); if (gt <= 0) cost += 25; }
        string anchor = rooms[0], shRoom = rooms.Count > 1 ? rooms[1] : null;
        int wPool = lv.Wcs;
        bool resE = false, shE = false, coreWC = false;
        // WCs are drawn from the pool in order: anchor ensuite, then second-room ensuite, then a
        // core WC only if the second room has no ensuite. Example: Wcs 2, Ensuite, rooms PN and PN
        // give resE and shE with no core WC.
        if (wPool >= 1)
        {
            if (lv.Ensuite || lv.Beds == 1)
            {
                if (anchor == "PN") { resE = true; wPool--; }
                if (shRoom == "PN" && wPool >= 1) { shE = true; wPool--; }
                if (wPool >= 1 && !shE) { coreWC = true; wPool--; }
            }
            else { coreWC = true; wPool--; }
            if (resE && shRoom == null && coreWC) coreWC = false;
        }
        string icore = null, icore2 = null;
        bool giatCore = false;
        // The side column takes the ensuite, the core WC (clearing coreWC so it is not placed
        // twice) or, for a THO anchor, the laundry.
        if (sH > 0)
        {
            if (resE) { icore = "WCR"; icore2 = "WC riêng"; }
            else if (coreWC) { icore = "WC"; icore2 = "WC"; coreWC = false; }
            else if (anchor == "THO" && lv.Laundry) { icore = "GIAT"; icore2 = "Giặt"; giatCore = true; }
        }
        double r2 = cs;
        bool coreInAnchor = sH <= 0 && (resE || anchor == "THO" && lv.Laundry);
        bool phHall = false;
        // With a lift, a non-ensuite strip that would leave the anchor under 2400 is dropped for a
        // cost of 12. The laundry is then attached to an outdoor block at the end.
        if (g.Lift && coreInAnchor && !resE && cs - bd - balD < 2400)
        {
            coreInAnchor = false; phHall = true; cost += 12;
        }
        // The wet strip is cut from the back of the anchor at cs-bd..cs, so the anchor itself ends
        // at r2.
        if (coreInAnchor) { r2 = cs - bd; if (resE) { AddPN(anchor, 0, r2, wx, cs); Add("WCR", wx, r2, W, cs, "WC riêng"); } else { Add("HALL", 0, r2, wx, cs, null, true); if (top) Add("PHOI", wx, r2, W, cs, "Giặt + phơi"); else Add("GIAT", wx, r2, W, cs, "Giặt"); } }
        double capEff = TyNet(g, balD, r2) - (g.Lift && balD > 1 ? g.To - g.Hw : 0);
        // The lift test uses capEff, which subtracts g.To - g.Hw when something lies in front.
        if (r2 - balD < 2400 || g.Lift && anchor == "PN" && capEff < 2400) return null;
        if (resE) Add(anchor, 0, balD, W, r2);
        else AddKho(anchor, 0, balD, W, r2);
        cost += TyRoom(anchor, capEff, g.N);
        double sStart = r0, cEnd = r0;
        if (sH > 0)
        {
            // When the second room has no ensuite and fam3 is off, the dry half of the side column
            // joins shRoom's kind instead of KHO or the anchor.
            bool cohortSkip = shRoom != null && !fam3 && !shE;
            string dryRoom = cohortSkip ? shRoom : icore != null ? "KHO" : anchor;
            string dryLbl = cohortSkip || icore == null ? null : "Kho";
            bool dryEx = cohortSkip || icore == null;
            if (icore != null) Core2(icore, icore2, false, dryRoom, dryLbl, dryEx); else Core2(dryRoom, dryLbl, dryEx, null, null, false);
        }
        if (fam3)
        {
            Add("HALL", sH, cs, cx, r0, "Sảnh");
            bool gh = shE || coreWC; double yF = rowEnd - r0; double gsh = gh ? bd : 0;
            // SHC depth is min(4600, 1.8e7/N) + g.Ti, rounded, floored at 2600+g.Ti and capped to
            // leave 3700+g.Ti behind it and the gsh strip. Example: N 6000 and Ti 100 give 3100.
            double yS = Math.Max(2600 + g.Ti, Math.Min(Math.Min(4600, 1.8e7 / g.N) + g.Ti, yF - gsh - (3700 + g.Ti))); yS = Math.Round(yS / 10) * 10;
            if (yF - gsh - yS < 2800 + g.Ti) return null;
            sStart = r0 + yS;
            Add("SHC", 0, r0, W, sStart, "Sinh hoạt chung");
            cost += TyRoom("SHC", TyNet(g, r0, sStart), g.N);
            cEnd = sStart;
            if (shE) { cEnd = sStart + bd; AddPN(shRoom, 0, sStart, wx, cEnd); Add("WCR", wx, sStart, W, cEnd, "WC riêng"); }
            else if (coreWC) { cEnd = sStart + bd; Add("SHC", 0, sStart, wx, cEnd, null, true); Add("WC", wx, sStart, W, cEnd, "WC"); }
        }
        else if (shE)
        {
            cEnd = r0 + bd;
            Add("HALL", sH, cs, cx, he + gt, "Sảnh");
            AddPN(shRoom, 0, r0, wx, cEnd); Add("WCR", wx, r0, W, cEnd, "WC riêng");
        }
        else if (coreWC && g.Lift)
        {
            cEnd = r0 + bd;
            Add("HALL", 0, cs, cx, r0, "Sảnh");
            Add("HALL", 0, r0, wx, cEnd, null, true);
            Add("WC", wx, r0, W, cEnd, "WC");
        }
        else if (coreWC)
        {
            cEnd = r0 + bd;
            Add("HALL", 0, cs, cx, cEnd, "Sảnh");
            if (W - g.To - cx - g.Hw > 3300)
            { Add("HALL", cx, r0, wx, cEnd, null, true); Add("WC", wx, r0, W, cEnd, "WC"); }
            else Add("WC", cx, r0, W, cEnd, "WC");
        }
        else Add("HALL", sH, cs, cx, he + gt, "Sảnh");
        if (shRoom != null)
        { // phòng thứ hai phía sau
            // The cap depends on room type, and a PN is further limited to 2.1e7/N with a 3300
            // floor. The same 700 leftover rule as the pair branch applies.
            double shMax = shRoom == "PN" ? 4500 : shRoom == "SHC" ? 5500 : 4800;
            if (shRoom == "PN") shMax = Math.Min(shMax, Math.Max(3300, 2.1e7 / g.N));
            double endS = TyNet(g, cEnd, rowEnd);
            if (endS < 2400) return null;
            double sp = rowEnd;
            if (endS > shMax + 700) sp = Math.Round((cEnd + shMax + g.Ti) / 10) * 10;
            if (rowEnd - sp < 700) sp = rowEnd;
            if (shE) Add(shRoom, 0, cEnd, W, sp);
            else AddKho(shRoom, 0, cEnd, W, sp);
            cost += TyRoom(shRoom, TyNet(g, cEnd, sp), g.N);
            if (sp < rowEnd - 1) Add(top ? "PHOI" : "BAL", 0, sp, W, rowEnd, top ? (lv.Laundry && !coreInAnchor && !giatCore ? "Giặt + phơi" : "Sân phơi") : "Lô gia");
            cost += Math.Max(0, (rowEnd - sp - 1600) / 200);
        }
        else
        {
            if (rowEnd - cEnd >= 700) Add(top ? "PHOI" : "BAL", 0, cEnd, W, rowEnd, top ? "Sân phơi" : "Lô gia");
            // Without a second room, each 200 of outdoor depth beyond 2500 adds 1.
            cost += Math.Max(0, (rowEnd - cEnd - 2500) / 200);
        }
        if (phHall)
        {
            // Laundry goes first to a "Giặt + phơi" PHOI, then to a balcony starting no earlier
            // than balD-1, then to any BAL or PHOI. The label is changed on the block already in
            // bs; if none exists, MissTerr is charged.
            var swc = bs.FirstOrDefault(t => t.K == "PHOI" && t.N == "Giặt + phơi");
            if (swc == null) swc = bs.FirstOrDefault(t => t.K == "BAL" && t.Y0 > balD - 1);
            if (swc == null) swc = bs.FirstOrDefault(t => t.K == "BAL" || t.K == "PHOI");
            if (swc != null) swc.N = swc.K == "PHOI" ? "Giặt + phơi" : swc.N + " + giặt";
            else cost += MissTerr;
        }
        return bs;
    }
}
