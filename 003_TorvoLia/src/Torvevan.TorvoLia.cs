/*
 * Scores generated floor layouts as penalty totals. ScoreFloor walks each non-Ext cell of one
 * floor and compares its merged area and clear span with per-Kind minimums. It then adds
 * floor-wide penalties for circulation share, program shortfalls, door placement and variant
 * choice. ScoreStack adds a cross-floor check between adjacent entries of pl.Floors. ScoreFloor
 * also appends warnings to f.Notes and reads notes already there, so scoring one floor twice
 * duplicates its warnings.
 */
namespace TorvoLia;

// ============================================================================
//  Chấm điểm & chọn phương án
// ============================================================================
public static partial class PlanGen
{
    /// <summary>
    /// Builds the result by summing weighted penalties from zero. One term, the WCR-to-PN door
    /// count, subtracts instead.
    /// </summary>
    static double ScoreFloor(PgFloor f, PgOpt o, FloorSpec fs, Variant v)
    {
        double cost = 0;
        // o.D less o.Front and o.Rear. It is used as the span for the WC position fraction and for
        // the 13000 threshold in the UT stair term.
        double netD2 = o.D - o.Front - o.Rear;
        // Ext cells are never scored themselves; they only add their area to touching cells of the
        // same Kind.
        foreach (var c in f.Cells) if (!c.Ext)
        {
            double a = c.Area, dmin = Math.Min(c.NetW, c.NetD), dmax = Math.Max(c.NetW, c.NetD);
            // Overwrites the plain area: a 12 m² PN touching a 2 m² Ext PN scores as 14 m².
            a = c.Area + f.Cells.Where(e => e.Ext && e.Kind == c.Kind && Touch(c, e)).Sum(e => e.Area);
            if (c.Kind is "KHACH" or "ANBEP" or "SHC" or "AN")
            {
                // Touching non-Ext cells of the same Kind form one group scored through its
                // largest member. Smaller members skip via continue. Equal-area members are all
                // scored, since none is strictly larger.
                var n = f.Cells.Where(e => e != c && e.Kind == c.Kind && !e.Ext && Touch(c, e)).ToList();
                if (n.Any(e => e.Area > c.Area)) continue;
                if (n.Count > 0)
                {
                    a += n.Sum(e => e.Area);
                    // Bounding span of the whole group in net coordinates, used as its length.
                    double sx = Math.Max(c.NX1, n.Max(e => e.NX1)) - Math.Min(c.NX0, n.Min(e => e.NX0));
                    double sy = Math.Max(c.NY1, n.Max(e => e.NY1)) - Math.Min(c.NY0, n.Min(e => e.NY0));
                    dmin = Math.Min(Math.Min(sx, sy), Math.Min(c.NetW, n.Min(e => e.NetW)) + (sy > sx ? 0 : 1e6));
                    dmax = Math.Max(sx, sy);
                    // If every neighbour shares a top or bottom edge with c, or is flush on
                    // neither side, the group runs along Y. Its clear width is then the narrowest
                    // NetW capped by sy. Otherwise it is the narrowest NetD capped by sx. Example:
                    // stacked cells with NetW 3000 and 3200 and sy 7000 give dmin 3000.
                    if (n.All(e => Math.Abs(e.Y0 - c.Y1) < 1 || Math.Abs(e.Y1 - c.Y0) < 1 || (Math.Abs(e.X0 - c.X1) >= 1 && Math.Abs(e.X1 - c.X0) >= 1)))
                        dmin = Math.Min(Math.Min(c.NetW, n.Min(e => e.NetW)), sy);
                    else dmin = Math.Min(Math.Min(c.NetD, n.Min(e => e.NetD)), sx);
                }
            }
            double amin = 0, wmin = 0, lmin = 0;
            // True when c, or any touching same-Kind cell, is Beside a THANG cell. This relaxes
            // several thresholds below.
            bool hasTM = f.Cells.Any(n => n.Kind == "THANG" && (Beside(c, n) || f.Cells.Any(m => m != c && m.Kind == c.Kind && Touch(c, m) && Beside(m, n))));
            // amin is an area target for the quadratic term, wmin is an area floor and lmin is a
            // clear-span floor. A span below a limit minus 1 mm costs 100 and adds a note. Kinds
            // not listed hit continue and skip all per-cell checks.
            switch (c.Kind)
            {
                case "KHACH":
                    amin = 20; wmin = 12;
                    // Example without hasTM: o.W 5000 and o.To 200 give min(2800, 4599) = 2800. A
                    // dmin of 2700 is then penalised.
                    double kMax = hasTM ? 2400 : Math.Min(2800, o.W - 2 * o.To - 1);
                    if (dmin < kMax - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "ANBEP":
                    // Width in mm times 3000 mm, divided by 1e6, gives m², capped at 9. A width of
                    // 2600 gives 7.8, and 4000 gives 9.
                    amin = hasTM ? 10 : 16; wmin = hasTM ? 4.5 : Math.Min(9, (o.W - 2 * o.To) * 3000 / 1e6);
                    double aMax = hasTM ? 1500 : 2400;
                    if (dmin < aMax - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "AN": amin = 10; wmin = 6; lmin = hasTM ? 1500 : 2400;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "PN": amin = 13; wmin = 9; lmin = 2400;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "WC": case "WCR":
                    // Template A relaxes a narrow WC beside a THANG cell. Under takes precedence
                    // over this relaxation on the next lines.
                    bool bktt = fs.Tpl == "A" && dmin < 1100 && f.Cells.Any(t => t.Kind == "THANG" && Beside(c, t));
                    amin = c.Under ? 1.6 : bktt ? 2 : 3; wmin = c.Under ? 1.2 : bktt ? 1.5 : 1.8;
                    lmin = c.Under || bktt ? 750 : 1100;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); } break;
                case "KHO": case "GIAT":
                    lmin = c.Under ? 700 : 0;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); } break;
                case "SHC": amin = hasTM ? 10 : 12; wmin = hasTM ? 5 : 6; lmin = hasTM ? 1700 : 2400;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "THO": amin = hasTM ? 7 : 10; wmin = hasTM ? 4.5 : 6; lmin = hasTM ? 1500 : 2400;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                // The NetD < 2500 test is inside the lambda, so the 750 limit needs both a
                // qualifying neighbour and a shallow corridor.
                case "COR": lmin = f.Cells.Any(n => (n.Under || n.Kind is "GT" or "WC" or "KHO" or "GIAT") && Beside(c, n) && c.NetD < 2500) ? 750 : 900;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "GT": wmin = fs.Tpl is "A" or "F" ? 0.8 : 1.8; lmin = fs.Tpl is "A" or "F" ? 700 : 1100;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); }
                    break;
                case "GARA": lmin = 2600;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); } break;
                case "XE": lmin = 2400;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); } break;
                case "BEP": amin = 8; wmin = 5; lmin = 1800;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); } break;
                case "HALL": lmin = 900;
                    if (dmin < lmin - 1) { cost += 100; f.Notes.Add($"{c.Name} hẹp {Math.Round(dmin)} mm"); } break;
                // THANG reaches the shared checks with all limits at zero, so only the window and
                // position rules can touch it.
                case "THANG": break;
                default: continue;
            }
            // The 0.05 m² tolerance stops rounding noise from triggering the 60 penalty.
            if (wmin > 0 && a < wmin - .05) { cost += 60; f.Notes.Add($"{c.Name} nhỏ {a:0.0} m²"); }
            // Deviation is penalised both ways. A PN of 10 m² against 13 gives 8 × 0.053 × 1.5 ≈
            // 0.64. A PN of 19.5 m² gives 8 × 0.25 × 1.5 = 3.
            if (amin > 0) { double z = (a - amin) / amin; cost += 8 * z * z * (c.Kind == "PN" ? 1.5 : 1); }
            // A 6000 × 2400 room has ratio 2.5, which adds 3.
            if (c.Kind is "PN" or "KHACH" or "THO") if (dmin > 0 && dmax / dmin > 2) cost += 6 * (dmax / dmin - 2);
            if (c.Kind == "PN" && dmin >= 2400 && dmin < 2700) cost += (2700 - dmin) / 30;   // PN 2,4–2,7 m chật đường đi
            // Each corridor m² costs 0.4. Width above 1600 times length is the excess area. At
            // 2000 × 6000 that is 2.4 m², adding 7.2 and a note.
            if (c.Kind == "COR") { cost += .4 * a; double lap = (dmin - 1600) / 1000 * (dmax / 1000); if (lap > .3) { cost += 3 * lap; f.Notes.Add($"Hành lang rộng {Math.Round(dmin)} mm (thừa {lap:0.0} m²)"); } }
            if (c.Kind is "PN" or "ANBEP" or "BEP" or "KHACH" or "THO" or "SHC")
            {
                var grp = new List<PgCell> { c };
                // PN and THO are judged alone. Other kinds borrow windows from touching non-Air
                // cells that Open allows.
                if (c.Kind != "PN" && c.Kind != "THO") grp.AddRange(f.Cells.Where(n => n != c && !n.Air && Touch(c, n) && Open(c.Kind, n.Kind, o)));
                // The GT exemption ignores PN members, so a PN always needs its own window-type
                // opening.
                if (!f.Opens.Any(q => (q.Kind is "SO" or "CUABC" or "CUASAU" or "CUACHINH" or "CUON") && (grp.Contains(q.CA) || grp.Contains(q.CB)))
                    && !grp.Any(g => g.Kind != "PN" && f.Cells.Any(n => n.Kind == "GT" && Touch(g, n))))
                { cost += c.Kind == "PN" ? 150 : c.Kind is "KHACH" or "THO" ? 60 : c.Kind == "SHC" ? 30 : 50; f.Notes.Add($"{c.Name} không có cửa sổ"); }
            }
            // && binds tighter than || inside the lambda. A WC whose Y0 is near 0 therefore
            // matches whenever the floor has any cell.
            if (o.Feng && (c.Kind == "WC" || c.Kind == "WCR") && f.Cells.Any(n => n.Air && n.Kind != "GT" && Math.Abs(n.Y1 - c.Y0) < 1 && Math.Min(n.X1, c.X1) - Math.Max(n.X0, c.X0) > 300 || Math.Abs(c.Y0) < 1))
            { cost += 8; f.Notes.Add($"{c.Name} ở mặt tiền"); }
            // Position of the WC centre as a fraction of netD2. Front 3000, netD2 10000 and Cy
            // 8000 give 0.5, which adds 6. Max(1, …) keeps the divisor positive.
            if (o.Feng && c.Kind == "WC") { double men = (c.Cy - o.Front) / Math.Max(1, netD2); if (men > .4 && men < .6) cost += 6; }
        }
        double cor = f.Cells.Where(c => c.Kind is "HALL" or "COR").Sum(c => c.Area), sanTinh = f.Cells.Where(c => !c.Air && c.Kind != "THANG" && c.Kind != "TM").Sum(c => c.Area);
        // Allowance is 18% of the counted floor plus 2 m². At 60 m² the limit is 12.8, so 15 m² of
        // HALL/COR adds 5.5.
        if (sanTinh > 0 && cor > .18 * sanTinh + 2 && !(fs.Prog != null && fs.Prog.Tum)) { cost += 2.5 * (cor - .18 * sanTinh - 2); f.Notes.Add($"Lối đi chiếm {Math.Round(100 * cor / sanTinh)} % sàn"); }
        if (fs.Prog != null)
        {
            int kho = f.Cells.Count(c => c.Kind == "KHO"), giat = f.Cells.Count(c => c.Kind == "GIAT");
            // Without a template, each KHO or GIAT beyond its allowance costs 12. With a template,
            // only surplus KHO counts, at 3 each.
            if (fs.Tpl == null) { double cost0 = cost; cost = cost0 + (12 * Math.Max(0, kho - (fs.Prog.Store ? 1 : 0)) + 12 * Math.Max(0, giat - ((fs.Prog.Laundry || fs.Prog.Tum) ? 1 : 0))); }
            else cost += 3 * Math.Max(0, kho - (fs.Prog.Store ? 1 : 0));
        }
        if (fs.Prog != null)
        {
            var pr = fs.Prog;
            bool Has(string k) => f.Cells.Any(x => x.Kind == k && !x.Ext);
            int wc = f.Cells.Count(x => (x.Kind == "WC" || x.Kind == "WCR") && !x.Ext);
            if (wc < pr.Wcs) { cost += 150 * (pr.Wcs - wc); f.Notes.Add($"thiếu {pr.Wcs - wc} WC so với chương trình"); }
            int bed = f.Cells.Count(x => x.Kind == "PN" && !x.Ext);
            if (bed < pr.Beds) { cost += 400 * (pr.Beds - bed); f.Notes.Add($"thiếu {pr.Beds - bed} phòng ngủ"); }
            // The remaining program checks run only when a template is set.
            if (fs.Tpl != null)
            {
                if (pr.Kitchen && !Has("ANBEP") && !Has("BEP")) { cost += 400; f.Notes.Add("thiếu bếp"); }
                if (pr.Worship && !Has("THO")) { cost += fs.ThoOther ? 150 : MissTho;  f.Notes.Add("thiếu phòng thờ"); }
                if (pr.Family && !pr.Living && !Has("SHC")) { cost += 80; f.Notes.Add("thiếu phòng sinh hoạt chung"); }
                if (pr.Laundry && !Has("GIAT")) { cost += 80; f.Notes.Add("thiếu chỗ giặt"); }
                if (pr.Store && !Has("KHO")) { cost += 30; f.Notes.Add("thiếu kho"); }
                if (pr.Balcony && !pr.Living && !pr.Tum && !Has("BAL")) { cost += 30; f.Notes.Add("thiếu ban công"); }
                if (pr.KitchenSep && pr.Kitchen && !Has("AN")) cost += MissSep;
                if (pr.Living && pr.Park == 2 && !Has("GARA") && o.Front < 5200) { cost += MissGara; f.Notes.Add("thiếu gara ô tô"); }
                // The else branch fires only when Terrace and Tum are set, STHUONG is absent and
                // PHOI is present.
                if (pr.Terrace && !Has("STHUONG") && !(pr.Tum && Has("PHOI"))) { cost += MissTerr; f.Notes.Add("thiếu sân thượng"); }
                else if (pr.Terrace && pr.Tum && !Has("STHUONG")) { cost += 12; f.Notes.Add("Tum không có sân thượng trước"); }
                int ensN = EnsOf(pr), ens = f.Cells.Count(x => x.Kind == "WCR" && !x.Ext);
                if (ens < ensN) cost += MissEns * (ensN - ens);
            }
        }
        // Only doors whose CB side is the WC are checked, and window kinds are excluded.
        foreach (var q in f.Opens.Where(q => q.CB != null && q.CB.Kind == "WC" && q.CA != null && q.Kind != "SO" && q.Kind != "SOWC"))
        {
            string k = q.CA.Kind;
            if (k is "ANBEP" or "AN" or "BEP") { cost += 10; f.Notes.Add("Cửa WC mở vào bếp"); }
            else if (k == "KHACH") { cost += 6; f.Notes.Add("Cửa WC mở ra phòng khách"); }
            else if (k == "THO") { cost += MissSep; f.Notes.Add("Cửa WC mở vào phòng thờ"); }
        }
        var cors = f.Cells.Where(c => (c.Kind == "HALL" || c.Kind == "COR") && !c.Ext).ToList();
        // Small corridor pieces are penalised only when the floor has at least two corridor cells.
        if (cors.Count >= 2) cost += 4 * cors.Count(c => c.Area < 2.5);
        foreach (var c in cors.Where(c => f.Cells.Any(t => t.Kind == "TM" && Beside(c, t))))
            if (c.NetW > 1800) cost += 3 * ((c.NetW - 1800) / 1000) * (LiftShaft / 1000);
        cost -= 3 * f.Opens.Count(q => q.CB != null && q.CB.Kind == "WCR" && q.CA != null && q.CA.Kind == "PN");
        // Any WCR, Ext included, that is never the CB of an opening costs 50.
        foreach (var c in f.Cells.Where(x => x.Kind == "WCR"))
            if (!f.Opens.Any(q => q.CB == c)) cost += 50;
        // The matching note comes from earlier processing, not from this method.
        if (f.Notes.Any(s => s.EndsWith("chưa có lối vào"))) cost += 200;
        if (o.Feng && fs.Bottom && v.Entry > 0) cost += 3;
        if (v.Sk == "UQ") cost += 3;
        // Winders 5 and netD2 14000 give 6 + 4 + 10 = 20. Without a stair, or with StairKind 3, UT
        // costs 1.
        if (v.Sk == "UT" && o.StairKind != 3 && f.Stair != null) cost += 6 + 2 * Math.Max(0, f.Stair.Winders - 3) + (netD2 >= 13000 ? 10 : 0);
        else if (v.Sk == "UT") cost += 1;
        if (o.Feng) cost += 4 * f.Cells.Count(c => c.Under && c.Kind == "WC");
        // A clear width of 4200 adds 2 + 600/300 = 4.
        if (v.Sk == "I" && o.W - 2 * o.To >= 3600) cost += 2 + (o.W - 2 * o.To - 3600) / 300;
        if (o.Feng && fs.Bottom)
        {
            var co1 = f.Opens.FirstOrDefault(q => q.Kind is "CUACHINH" or "CUON");
            var co2 = f.Opens.FirstOrDefault(q => q.Kind == "CUASAU" && q.AlongX);
            // The doors overlap along X when their centres are closer than half their combined
            // widths. Centres 2000 and 2500, both 900 wide, differ by 500 < 900, which adds 3.
            if (co1 != null && co2 != null && Math.Abs(co1.X - co2.X) < (co1.Width + co2.Width) / 2) cost += 3;
        }
        return cost;
    }

    /// <summary>
    /// Only when o.Feng is set, each WC on floor i that overlaps an ANBEP, BEP or THO cell on floor
    /// i − 1 by more than 300 on both axes adds 10 per pair. Floor 0 is never tested as the upper
    /// floor.
    /// </summary>
    static double ScoreStack(PgPlan pl, PgOpt o, Variant v)
    {
        double cost = 0;
        if (o.Feng) for (int i = 1; i < pl.Floors.Count; i++)
                foreach (var wc in pl.Floors[i].Cells.Where(c => c.Kind == "WC"))
                    foreach (var b in pl.Floors[i - 1].Cells.Where(c => c.Kind is "ANBEP" or "BEP" or "THO"))
                        if (Math.Min(wc.X1, b.X1) - Math.Max(wc.X0, b.X0) > 300 && Math.Min(wc.Y1, b.Y1) - Math.Max(wc.Y0, b.Y0) > 300) cost += 10;
        return cost;
    }
}
