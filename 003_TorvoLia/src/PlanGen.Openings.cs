/*
 * Places every opening of one floor. Each room cell whose kind has a priority list gets an entry
 * door from DoorOn, trying its neighbours by rank and then smaller widths. On the bottom floor it
 * adds the roll-up and main gate doors. It then adds back and balcony doors onto air cells,
 * removes yard doors already reachable through another room, and adds windows on walls facing
 * outside or air. Every step appends to f.Opens and later steps read what earlier ones placed, so
 * the step order in Openings matters. StairOf builds the floor's stair from the merged cell
 * StairCell returns, and RoomPoly outlines a room split into touching cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public static partial class PlanGen
{
    // Lối vào từng phòng: thử mọi phòng giáp, lấy phòng ưu tiên nhất đặt được cửa.
    private static void Openings(PgFloor f, PgOpt o, FloorSpec fs, Variant v)
    {
        var cs = f.Cells;
        foreach (var c in f.Cells)
        {
            string[] pri = null; double dw = 900; string kO = "CUA";
            switch (c.Kind)
            {
                case "PN": pri = new[] { "HALL", "SHC", "COR", "KHACH", "ANBEP", "AN" }; dw = 900; break;
                case "WC": pri = new[] { "COR", "HALL", "SHC", "ANBEP", "AN", "BEP", "GIAT", "PHOI", "KHACH" };
                           dw = 700; kO = "CUAWC"; break;
                case "WCR": pri = new[] { "PN" }; dw = 700; kO = "CUAWC"; break;
                case "THO": pri = new[] { "HALL", "SHC", "COR", "KHACH" }; dw = 1200; kO = "CUA2"; break;
                case "KHO": case "GIAT": pri = new[] { "COR", "HALL", "SHC", "ANBEP", "BEP", "KHACH", "PHOI", "GIAT" }; dw = 800; break;
                case "BEP": pri = new[] { "AN", "COR", "HALL" }; dw = 900; break;
                case "GARA": pri = new[] { "KHACH", "HALL", "COR" }; dw = 900; break;
                case "TM": pri = new[] { "COR", "HALL", "SHC", "KHACH" }; dw = 900; kO = "CUATM"; break;
            }
            // Ext cells are never handled as rooms of their own; they only join the group of a
            // touching non-Ext cell of the same kind.
            if (pri == null || c.Ext) continue;
            PgOpen best = null;
            int bestRank = 99;
            // Ô phụ cùng loại chạm nhau (phòng tách phần kẹp cầu thang) cùng tìm một lối vào.
            var grp = new List<PgCell> { c };
            grp.AddRange(cs.Where(e => e.Ext && e.Kind == c.Kind && Touch(c, e)));
            foreach (var gc in grp)
                foreach (var n in cs)
                {
                    if (grp.Contains(n)) continue;
                    // The index in pri is the rank, and lower is better. bestRank starts at 99, so
                    // the first neighbour that takes a door is kept until one with a lower rank
                    // also takes one.
                    int rank = Array.IndexOf(pri, n.Kind);
                    if (rank < 0) continue;
                    if (c.Kind == "WCR")
                    {
                        // Phòng ngủ đã giáp một WC riêng khác thì xếp sau.
                        var nGrp = cs.Where(e => e.Kind == n.Kind && (e == n || (e.Ext || n.Ext) && Touch(n, e))).ToList();
                        // One rank step down: a PN at rank 0 becomes 1. Because pri has only "PN",
                        // such a bedroom is still used when no other bedroom accepts a door.
                        if (cs.Any(w => w != c && w.Kind == "WCR" && nGrp.Any(g => Touch(g, w)))) rank++;
                    }
                    // Equal ranks keep the earlier find, so the order of f.Cells breaks ties.
                    if (rank >= bestRank) continue;
                    var d = DoorOn(f, o, gc, n, dw);
                    // A CUA2 that fails at its width retries at 900 and is relabelled CUA, so the
                    // 800 and 700 steps below also apply to it.
                    string dk = kO; if (d == null && dk == "CUA2") { d = DoorOn(f, o, gc, n, 900); dk = "CUA"; }
                    // Width cascades traced from dw and kO: PN and BEP go 900, 800, 700; THO goes
                    // 1200, 900, 800, 700; KHO and GIAT go 800, 700, 600; WC goes 700, 600; TM
                    // tries only 900.
                    if (d == null && (kO == "CUA" || dk == "CUA") && dw >= 900) d = DoorOn(f, o, gc, n, 800);
                    if (d == null && (kO == "CUA" || dk == "CUA")) d = DoorOn(f, o, gc, n, 700);
                    if (d == null && (kO == "CUAWC" || c.Kind == "GIAT" || c.Kind == "KHO"))
                        d = DoorOn(f, o, gc, n, 600);
                    if (d == null) continue;
                    // DoorOn stored the searched cell gc as CB, and this may be an Ext part.
                    // Setting CB to c makes the door belong to the main cell.
                    best = d; bestRank = rank; best.Kind = dk; best.CB = c;
                }
            // A TM door is moved to the middle of the room's net span along the wall. The hinge
            // side that DoorOn chose is left unchanged.
            if (best != null && c.Kind == "TM")
            {
                // Cửa đặt giữa cạnh phòng
                if (best.AlongX) { best.X = (c.NX0 + c.NX1) / 2; }
                else { best.Y = (c.NY0 + c.NY1) / 2; }
            }
            if (best != null) f.Opens.Add(best);
            else f.Notes.Add(c.Name + " chưa có lối vào");
        }
        // fs.Bottom does not depend on c, so on other floors this loop adds nothing. Worked
        // example: NetW 4000 gives Floor(3800/100)*100 = 3800, which is capped at 3600. A NetW
        // below 2600 yields under 2400, and no door is added.
        foreach (var c in cs.Where(c => c.Kind == "GARA" && fs.Bottom))
        { // Cửa cuốn gara ở tầng dưới cùng, mặt trước, rộng tối đa 3.6 m.
            var d = new PgOpen { Kind = "CUON", AlongX = true, X = (c.NX0 + c.NX1) / 2,
                                 Width = Math.Min(3600, Math.Floor((c.NetW - 200) / 100) * 100),
                                 WallT = o.To };
            // Y is the middle of the front wall's thickness at the cell's outer Y0, and Into 1
            // opens toward +Y.
            d.Y = c.Y0 + o.To / 2; d.Into = 1; d.CB = c; d.Height = 2700;
            if (d.Width >= 2400) f.Opens.Add(d);
        }
        // Cổng chính ở mặt trước ô để xe, phòng khách hoặc gara tầng dưới cùng.
        var sanD = cs.Where(c => !c.Air && (c.Kind == "XE" || c.Kind == "KHACH" || c.Kind == "GARA" && !cs.Any(k => k.Kind == "KHACH"))).OrderBy(c => c.Y0).FirstOrDefault();
        // sanD is the non-air XE or KHACH cell with the smallest Y0. A GARA qualifies only when
        // the floor has no KHACH, because && binds tighter than ||.
        if (sanD != null && fs.Bottom)
        {
            // The width is NetW minus 600, rounded down to 100 and capped at 3600 for GARA or 3200
            // otherwise. For example, NetW 3850 gives Floor(32.5)*100 = 3200.
            var d = new PgOpen { Kind = sanD.Kind == "GARA" ? "CUON" : "CUACHINH", AlongX = true, X = (sanD.NX0 + sanD.NX1) / 2,
                                 Width = Math.Min(sanD.Kind == "GARA" ? 3600 : 3200, Math.Floor((sanD.NetW - 600) / 100) * 100), WallT = o.To };
            // Tường cổng ở mép ngoài tường sân trước (Y0).
            d.Y = sanD.Y0 + o.To / 2; d.Into = 1; d.CA = null; d.CB = sanD; d.Height = 2700;
            if (d.Width >= 1200) f.Opens.Add(d);
        }
        // Pairs each non-air room with each air cell except GT, SAN and THONG. The kind filters
        // below decide which pairs may get a door.
        foreach (var c in cs)
        {
            if (c.Air || c.Kind == "THANG") continue;
            foreach (var n in cs.Where(n => n.Air && n.Kind != "GT" && n.Kind != "SAN" && n.Kind != "THONG"))
            {
                if (c.Kind == "COR" && n.Kind is not ("BAL" or "PHOI" or "STHUONG")) continue;
                if (n.Kind == "BAL" && c.Kind is not ("PN" or "THO" or "SHC" or "COR" or "HALL")) continue;
                if (n.Kind == "STHUONG" && c.Kind is not ("THO" or "HALL" or "COR")) continue;
                if (n.Kind == "PHOI" && c.Kind is not ("GIAT" or "HALL" or "COR")) continue;
                if (n.Kind == "SANSAU" && c.Kind is not ("ANBEP" or "BEP" or "GIAT")) continue;
                // Any opening already joining the pair, in either direction, blocks a second one.
                if (f.Opens.Any(p => p.CA == c && p.CB == n || p.CA == n && p.CB == c)) continue;
                // A HIEN gets no door from a room that already has a main gate or roll-up door.
                if (n.Kind == "HIEN" && f.Opens.Any(p => p.Kind is "CUACHINH" or "CUON" && (p.CA == c || p.CB == c))) continue;
                double wD = n.Kind == "BAL" ? Math.Min(2400, Math.Floor((c.NetW - 1200) / 100) * 100) : 900;
                if (wD < 800) wD = 800;
                // Cửa ra ban công của phòng ngủ đặt gần phía cửa vào phòng.
                double near = double.NaN;
                // A PN to BAL door is fixed at 900 and slid toward the end nearest the room's
                // entry door. When no entry exists, near stays NaN and DoorOn uses the balcony's
                // centre.
                if (c.Kind == "PN" && n.Kind == "BAL") { wD = 900; near = EntryAlong(f, c, n); }
                var d = DoorOn(f, o, c, n, wD, near) ?? (wD > 700 ? DoorOn(f, o, c, n, 700, near) : null);
                if (d == null) continue;
                // DoorOn leaves Kind unset, so it is named here from the air cell's kind.
                d.Kind = n.Kind == "BAL" ? "CUABC" : "CUASAU";
                d.Height = 2400;
                f.Opens.Add(d);
            }
        }
        // Kho hay giặt mở ra sân mà sân đó đã nối với một phòng có cửa vào
        // kho/giặt ấy thì bỏ cửa ra sân.
        foreach (var HL in f.Opens.Where(q => q.Kind == "CUASAU" || q.Kind == "CUABC").ToList())
        {
            // c is whichever side of the yard or balcony door is GIAT or KHO, and n is the other
            // side.
            var c = (HL.CA != null && (HL.CA.Kind is "GIAT" or "KHO")) ? HL.CA : (HL.CB != null && (HL.CB.Kind is "GIAT" or "KHO")) ? HL.CB : null;
            var n = c == null ? null : HL.CA == c ? HL.CB : HL.CA;
            // Removes HL when c has another non-window opening h to a third cell, and that cell
            // also has a CUASAU or CUABC to the same air cell n. The yard is then reachable
            // through that room. The ToList snapshot allows Remove inside the loop.
            if (c != null && n != null && n.Air && f.Opens.Any(h => h != HL && h.Kind != "SO" && h.Kind != "SOWC"
                    && (h.CA == c || h.CB == c) && (h.CA == c ? h.CB : h.CA) != null && (h.CA == c ? h.CB : h.CA) != n
                    && f.Opens.Any(x => x != h && x != HL && (x.Kind == "CUASAU" || x.Kind == "CUABC")
                        && (x.CA == n || x.CB == n) && (x.CA == (h.CA == c ? h.CB : h.CA) || x.CB == (h.CA == c ? h.CB : h.CA)))))
                f.Opens.Remove(HL);
        }
        // Windows are added only from non-air room cells to walls with Low unset.
        foreach (var c in cs)
        { // Cửa sổ trên tường giáp ngoài nhà hoặc khoảng trống: WC 600, khách 1600,
            // PN/SHC 1400, còn lại 1200.
            if (c.Air || c.Kind is "COR" or "THANG" or "HALL" or "XE" or "TM" or "TRONG") continue;
            // The window width cap is 600 for WC, 1600 for KHACH, 1400 for PN and SHC, and 1200
            // otherwise.
            double wS = c.Kind == "WC" ? 600 : c.Kind == "KHACH" ? 1600 : c.Kind is "PN" or "SHC" ? 1400 : 1200;
            foreach (var w in f.Walls)
            { if (w.Low) continue;
              // Tường bên sát ranh nhà liền kề thì không mở.
              if (!EdgeOf(c, w, out string edge, out double a0, out double a1, out double mid)) continue;
              // With o.Party set, a side edge lying on x = 0 or x = o.W gets no window.
              if ((edge is "L" && Math.Abs(c.X0) < 1 || edge is "R" && Math.Abs(c.X1 - o.W) < 1) && o.Party) continue;
              // Looks for the cell across the edge at the midpoint of the overlap. A non-air cell
              // there means an interior wall; null means the outside.
              var bw = Across(f, c, edge, (a0 + a1) / 2);
              if (bw != null && !bw.Air) continue;
              // Phòng ngủ đã có cửa ra ban công trên cùng tường: cửa sổ lấy phần
              // tường còn lại rộng hơn bên cạnh cửa đó.
              PgOpen cBC = bw is { Kind: "BAL" } && c.Kind == "PN" ? f.Opens.FirstOrDefault(p => p.Kind == "CUABC" && (p.CA == c || p.CB == c)) : null;
              // cc is the balcony door's centre along its wall, and b1 and b2 keep 200 clear on
              // each side.
              if (cBC != null)
              { double cc = cBC.AlongX ? cBC.X : cBC.Y;
                double b1 = cc - cBC.Width / 2 - 200, b2 = cc + cBC.Width / 2 + 200;
                // A balcony door on another wall, or more than 200 off this wall's line, is
                // ignored. Otherwise the window takes the longer leftover piece. Example: a0 0, a1
                // 4000, door at 1000 with width 900 gives b1 350 and b2 1650; since 350 < 2350, a0
                // becomes 1650.
                if (cBC.AlongX != (edge is "F" or "B") || Math.Abs((cBC.AlongX ? cBC.Y : cBC.X) - mid) > 200) cBC = null;
                else if (b1 - a0 >= a1 - b2) a1 = b1; else a0 = b2;
                if (cBC != null && a1 - a0 < 900) continue;
                // A window beside a balcony door may reach 1600, even for a PN.
                if (cBC != null) wS = 1600; }
              // A KHACH on the bottom floor gets no front window.
              if (c.Kind == "KHACH" && fs.Bottom && edge == "F") continue;
              // The width is the span minus 400, rounded down to 100 and capped at wS. For
              // example, a span of 1850 gives 1400.
              double by = a1 - a0, width = Math.Min(wS, Math.Floor((by - 400) / 100) * 100);
              if (width < MissTho) continue;
              double cx = (a0 + a1) / 2;
              // Skips the window if any opening on the same wall line (within 200 of mid) would
              // overlap it or come within 200 of it along the wall.
              if (f.Opens.Any(p => p.AlongX == (edge is "F" or "B") && Math.Abs((p.AlongX ? p.Y : p.X) - mid) < 200 && Math.Abs((p.AlongX ? p.X : p.Y) - cx) < (p.Width + width) / 2 + 200)) continue;
              var d = new PgOpen { Kind = c.Kind == "WC" ? "SOWC" : "SO",
                                   AlongX = edge is "F" or "B",
                                   Width = width, WallT = w.T,
                                   Height = c.Kind == "WC" ? 600 : 1400, Sill = c.Kind == "WC" ? 1600 : 900 };
              if (d.AlongX) { d.X = cx; d.Y = mid; } else { d.X = mid; d.Y = cx; }
              // CA is null for an outside wall and the air cell otherwise.
              d.CB = c; d.CA = bw; f.Opens.Add(d);
            }
        }
    }

    /// <summary>
    /// Reports which edge of c a wall lies on, and the overlap of the wall with c's net span. The
    /// edge is F when the wall's Y1 meets NY0, B when its Y0 meets NY1, and L or R for the X sides,
    /// within a tolerance of 2. An overlap under 300 returns false, and a0 and a1 may already be
    /// set when it returns false.
    /// </summary>
    private static bool EdgeOf(PgCell c, PgWall w, out string edge, out double a0, out double a1, out double mid)
    {
        edge = null; a0 = a1 = mid = 0;
        if (w.AlongX)
        {
            a0 = Math.Max(c.NX0, w.X0); a1 = Math.Min(c.NX1, w.X1);
            if (a1 - a0 < 300) return false;
            mid = (w.Y0 + w.Y1) / 2;
            if (Math.Abs(w.Y1 - c.NY0) < 2) { edge = "F"; return true; }
            if (Math.Abs(w.Y0 - c.NY1) < 2) { edge = "B"; return true; }
        }
        else
        {
            a0 = Math.Max(c.NY0, w.Y0); a1 = Math.Min(c.NY1, w.Y1);
            if (a1 - a0 < 300) return false;
            mid = (w.X0 + w.X1) / 2;
            if (Math.Abs(w.X1 - c.NX0) < 2) { edge = "L"; return true; }
            if (Math.Abs(w.X0 - c.NX1) < 2) { edge = "R"; return true; }
        }
        return false;
    }

    /// <summary>
    /// Returns the first other cell whose opposite gross edge lies within 1 of c's edge and whose
    /// span strictly contains at; it returns null when none does.
    /// </summary>
    private static PgCell Across(PgFloor f, PgCell c, string edge, double at)
    {
        foreach (var b in f.Cells)
        {
            if (b == c) continue;
            if (edge == "F" && Math.Abs(b.Y1 - c.Y0) < 1 && b.X0 < at && at < b.X1) return b;
            if (edge == "B" && Math.Abs(b.Y0 - c.Y1) < 1 && b.X0 < at && at < b.X1) return b;
            if (edge == "L" && Math.Abs(b.X1 - c.X0) < 1 && b.Y0 < at && at < b.Y1) return b;
            if (edge == "R" && Math.Abs(b.X0 - c.X1) < 1 && b.Y0 < at && at < b.Y1) return b;
        }
        return null;
    }

    /// <summary>Vị trí dọc tường của cửa vào phòng c (NaN nếu chưa có), để cửa ra
    /// ban công đặt gần phía đó.</summary>
    private static double EntryAlong(PgFloor f, PgCell c, PgCell n)
    {
        // horiz means c and n meet along a horizontal edge, so the position is read from the
        // door's X; otherwise it is read from Y.
        bool horiz = Math.Abs(c.Y0 - n.Y1) < 1 || Math.Abs(c.Y1 - n.Y0) < 1;
        // The entry is the first CUA or CUA2 whose CB is c or a touching same-kind part, excluding
        // doors whose CA is also that kind.
        var d = f.Opens.FirstOrDefault(q => (q.Kind == "CUA" || q.Kind == "CUA2") && q.CB != null && q.CB.Kind == c.Kind
                    && (q.CB == c || (q.CB.Ext || c.Ext) && Touch(q.CB, c))
                    && (q.CA == null || q.CA.Kind != c.Kind));
        return d == null ? double.NaN : (horiz ? d.X : d.Y);
    }

    /// <summary>Cửa trên tường chung của c và n, sát đầu đoạn chung gần 'near' nhất
    /// (NaN: gần tâm phòng n).</summary>
    private static PgOpen DoorOn(PgFloor f, PgOpt o, PgCell c, PgCell n, double dw) => DoorOn(f, o, c, n, dw, double.NaN);
    /// <summary>
    /// Finds the edge c and n share and the overlap s0..s1 of their net spans, then needs a wall
    /// covering the whole overlap. The door is placed at the overlap end nearest to near, or to n's
    /// centre when near is NaN.
    /// </summary>
    private static PgOpen DoorOn(PgFloor f, PgOpt o, PgCell c, PgCell n, double dw, double near)
    {
        bool horiz; double pos, s0, s1;
        if (Math.Abs(c.Y0 - n.Y1) < 1 || Math.Abs(c.Y1 - n.Y0) < 1)
        { horiz = true; pos = Math.Abs(c.Y0 - n.Y1) < 1 ? c.Y0 : c.Y1; s0 = Math.Max(c.NX0, n.NX0); s1 = Math.Min(c.NX1, n.NX1); }
        else if (Math.Abs(c.X0 - n.X1) < 1 || Math.Abs(c.X1 - n.X0) < 1)
        { horiz = false; pos = Math.Abs(c.X0 - n.X1) < 1 ? c.X0 : c.X1; s0 = Math.Max(c.NY0, n.NY0); s1 = Math.Min(c.NY1, n.NY1); }
        else return null;
        // The overlap must exceed the width by at least 60.
        if (s1 - s0 < dw + 60) return null;
        // The margin is 100 when there is 200 spare; otherwise it is half the spare. Example: s0
        // 0, s1 1000 and dw 900 give margin 50 and a centre at 0 + 50 + 450 = 500.
        double margin = s1 - s0 >= dw + 200 ? 100 : (s1 - s0 - dw) / 2;
        var w = f.Walls.FirstOrDefault(w => horiz
            ? w.AlongX && w.Y0 - 1 <= pos && pos <= w.Y1 + 1 && w.X0 <= s0 + 1 && w.X1 >= s1 - 1
            : !w.AlongX && w.X0 - 1 <= pos && pos <= w.X1 + 1 && w.Y0 <= s0 + 1 && w.Y1 >= s1 - 1);
        if (w == null) return null;
        double cShared = !double.IsNaN(near) ? near : (horiz ? n.Cx : n.Cy);
        bool low = Math.Abs(cShared - s0) <= Math.Abs(cShared - s1);
        double cen = low ? s0 + margin + dw / 2 : s1 - margin - dw / 2;
        var d = new PgOpen { AlongX = horiz, Width = dw, WallT = w.T };
        // Into points from the shared wall toward c's centre.
        if (horiz) { d.X = cen; d.Y = (w.Y0 + w.Y1) / 2; d.Into = c.Cy > pos ? 1 : -1; }
        else { d.Y = cen; d.X = (w.X0 + w.X1) / 2; d.Into = c.Cx > pos ? 1 : -1; }
        // Hinge −1 means the door sits at the s0 end and 1 at the s1 end. CA is the room entered
        // from and CB the room served.
        d.Hinge = low ? -1 : 1; d.CA = n; d.CB = c;
        return d;
    }

    private static void StairOf(PgFloor f, PgOpt o, Variant v, FloorSpec fs)
    {
        // Without THANG cells the floor keeps no stair.
        var sc = StairCell(f, o);
        if (sc == null) return;
        var s = new PgStair { X0 = sc.NX0, X1 = sc.NX1, Y0 = sc.NY0, Y1 = sc.NY1,
                              Dir = v.Entry, Flight = o.Flight };
        // The riser height divides the floor height evenly over the riser count from Risers.
        s.Risers = Risers(fs.Height); s.Riser = fs.Height / s.Risers;
        if (v.Sk == "I")
        {
            // More than 21 from OddRisers selects the run with a turn.
            s.Tread = TreadI; s.Kind = OddRisers(fs.Height) > 21 ? StairKind.IRunTurn : StairKind.IRun;
            s.Land = Math.Max(o.Flight, 900);
        }
        else if (v.Sk == "UL")
        {
            s.Tread = 260; s.Kind = StairKind.Uturn; s.Turn = 0; s.Land = o.Flight;
            // The gap is the net width left between two flights.
            s.Gap = sc.NX1 - sc.NX0 - 2 * o.Flight;
        }
        else if (v.Sk == "UT")
        {
            s.Tread = 260; s.Kind = StairKind.Uturn; s.Turn = 1; s.Across = true;
            s.Gap = 400; s.Land = o.Flight;
            s.Winders = UtWinders(fs.Height, sc.NX1 - sc.NX0, o.Flight);
        }
        else
        { // Các thang chữ U còn lại.
            s.Tread = 260; s.Kind = StairKind.Uturn; s.Turn = v.Sk == "UQ" ? 1 : 0;
            s.Land = Math.Max(o.Flight, 900);
            // Arrive is set only for templates B, D, E and H and otherwise stays at its default.
            if (v.Tpl is "B" or "D" or "E" or "H") s.Arrive = ArriveU(o);
            // Chiếu nghỉ lấp phần sâu còn dư của buồng thang.
            if (s.Turn == 0 && v.FillLand)
            { int rd = (s.Risers % 2 == 0 ? s.Risers + 1 : s.Risers) - 1 - 1; int rev = (rd + 1) / 2;
              s.Land = Math.Max(s.Land, Math.Floor(sc.NY1 - sc.NY0 - s.Arrive - rev * s.Tread)); }
        }
        s.FirstSide = v.Mirror ? 1 : -1;
        s.Bottom = fs.Bottom; s.Top = fs.Top;
        f.Stair = s;
    }

    /// <summary>Buồng thang: gộp các ô THANG, trải theo chiều sâu các ô dưới gầm
    /// thang nằm trong bề rộng của nó.</summary>
    public static PgCell StairCell(PgFloor f, PgOpt o)
    {
        // The stair cell is the bounding box of all THANG cells, both gross and net.
        var cs = f.Cells.Where(c => c.Kind == "THANG").ToList();
        if (cs.Count == 0) return null;
        var s = new PgCell("THANG", cs.Min(c => c.X0), cs.Min(c => c.Y0), cs.Max(c => c.X1), cs.Max(c => c.Y1));
        s.NX0 = cs.Min(c => c.NX0); s.NX1 = cs.Max(c => c.NX1);
        s.NY0 = cs.Min(c => c.NY0); s.NY1 = cs.Max(c => c.NY1);
        // Under cells lying within the stair's net width extend only its depth; its X bounds stay
        // the same.
        foreach (var c in f.Cells.Where(c => c.Under && c.NX0 >= s.NX0 - 1 && c.NX1 <= s.NX1 + 1))
        { s.Y0 = Math.Min(s.Y0, c.Y0); s.Y1 = Math.Max(s.Y1, c.Y1);
          s.NY0 = Math.Min(s.NY0, c.NY0); s.NY1 = Math.Max(s.NY1, c.NY1); }
        return s;
    }

    /// <summary>Ô phòng cùng loại chạm nhau (gộp phòng tách phần kẹp cầu thang).</summary>
    public static List<PgCell> RoomGroup(PgFloor f, PgCell c)
    {
        var grp = new List<PgCell> { c };
        // Only a cell with a positive Extra gathers its parts.
        if (c.Extra <= 0) return grp;
        // grp grows inside the loop, so parts touching any member are added in turn. Only cells
        // with an empty Name and the same kind join.
        for (int i = 0; i < grp.Count; i++)
            foreach (var d in f.Cells)
                if (!grp.Contains(d) && d.Kind == c.Kind && d.Name == "" && Touch(grp[i], d)) grp.Add(d);
        return grp;
    }

    /// <summary>Đường bao mép trong của nhóm phòng, dạng x, y nối tiếp.</summary>
    public static List<double> RoomPoly(PgFloor f, PgCell c)
    {
        var grp = RoomGroup(f, c);
        // Three or more parts are left to UnionPoly.
        if (grp.Count > 2) return UnionPoly(grp);
        // Hai ô ghép cạnh nhau: đa giác tám đỉnh, rồi bỏ đỉnh trùng và đỉnh thẳng hàng.
        var c2 = grp.Count == 2 ? grp[1] : null;
        // Two parts that do not abut along a net edge (within 2) also go to UnionPoly.
        if (c2 != null && !(Math.Abs(c.NY1 - c2.NY0) < 2 || Math.Abs(c2.NY1 - c.NY0) < 2 || Math.Abs(c.NX1 - c2.NX0) < 2 || Math.Abs(c2.NX1 - c.NX0) < 2)) return UnionPoly(grp);
        var poly = new List<double[]>();
        // For stacked parts, dn is the lower one and y their seam. The eight corners trace dn,
        // then up, counter-clockwise.
        if (c2 != null && (Math.Abs(c.NY1 - c2.NY0) < 2 || Math.Abs(c2.NY1 - c.NY0) < 2))
        { var dn = c.NY0 < c2.NY0 ? c : c2; var up = dn == c ? c2 : c; var y = dn.NY1;
          poly.Add(new[] { dn.NX0, dn.NY0 }); poly.Add(new[] { dn.NX1, dn.NY0 }); poly.Add(new[] { dn.NX1, y });
          poly.Add(new[] { up.NX1, y }); poly.Add(new[] { up.NX1, up.NY1 }); poly.Add(new[] { up.NX0, up.NY1 });
          poly.Add(new[] { up.NX0, y }); poly.Add(new[] { dn.NX0, y }); }
        else if (c2 != null && (Math.Abs(c.NX1 - c2.NX0) < 2 || Math.Abs(c2.NX1 - c.NX0) < 2))
        { var lt = c.NX0 < c2.NX0 ? c : c2; var rt = lt == c ? c2 : c; var x = lt.NX1;
          poly.Add(new[] { lt.NX0, lt.NY0 }); poly.Add(new[] { x, lt.NY0 }); poly.Add(new[] { x, rt.NY0 }); poly.Add(new[] { rt.NX1, rt.NY0 });
          poly.Add(new[] { rt.NX1, rt.NY1 }); poly.Add(new[] { x, rt.NY1 }); poly.Add(new[] { x, lt.NY1 }); poly.Add(new[] { lt.NX0, lt.NY1 }); }
        else
        { poly.Add(new[] { c.NX0, c.NY0 }); poly.Add(new[] { c.NX1, c.NY0 }); poly.Add(new[] { c.NX1, c.NY1 }); poly.Add(new[] { c.NX0, c.NY1 }); }
        // Repeats until a full pass removes nothing. After each removal the loop breaks and the
        // scan starts over.
        int gi = 1;
        while (gi > 0)
        { gi = 0;
          for (int i = 0; i < poly.Count && poly.Count > 3; i++)
          { var p0 = poly[(i + poly.Count - 1) % poly.Count]; var p1 = poly[i]; var p2 = poly[(i + 1) % poly.Count];
            var cx = (p1[0] - p0[0]) * (p2[1] - p1[1]) - (p1[1] - p0[1]) * (p2[0] - p1[0]);
            // A vertex is dropped when it coincides with the previous one (Manhattan distance
            // under 1), or when the cross product of its two edges is under 1 (collinear). At
            // least three vertices always remain.
            if (Math.Abs(p1[0] - p0[0]) + Math.Abs(p1[1] - p0[1]) < 1 || Math.Abs(cx) < 1) { poly.RemoveAt(i); gi = 1; break; } } }
        // The result is flattened to x, y, x, y in the traced order.
        return poly.SelectMany(p => p).ToList();
    }
}
