/*
 * Builds the detail drawings for single structural members (columns, spanning and cantilever
 * slabs, walls, lintels, canopies, stairs and tanks) and the small plan footprints of the same
 * members. Detail dispatches on the member's type string. It either hands the whole job to a shop
 * class whose On check passes, or collects named views from the builders here and always appends a
 * bar schedule. Each builder reads sizes from the parameter dictionary p and looks up bar marks
 * and labels through Res.BarOf keys. It then issues outline, bar, callout, dimension and title
 * calls on a fresh Dwg scaled by G("sDet"); footprints use G("sLay"). Small shared helpers (Uniq,
 * Row2, Near, GEdge, HiKey) keep dimension chains and tank labels consistent between the sections
 * and plans.
 */
using static TorvoLia.Calc;
using static TorvoLia.Ctx;

namespace TorvoLia;

public static class BodyViews
{
    /// <summary>
    /// Forwards to Ctx.G; every builder takes its drawing scale S from here, for example G("sDet").
    /// </summary>
    static double G(string k) => Ctx.G(k);
    /// <summary>
    /// Forwards to Calc.I, which turns every number shown in a title or label in this class into
    /// text.
    /// </summary>
    static string I(double v) => Calc.I(v);
    /// <summary>
    /// A point is a two-element array {x, y}. Every polyline and tag group here is built from
    /// these, read back as q[0] for x and q[1] for y.
    /// </summary>
    static double[] pt(double x, double y) => new[] { x, y };
    /// <summary>
    /// Falls back to an empty string when BarOf finds no bar for the key, so the result can be put
    /// into text without a null check.
    /// </summary>
    static string Mk(Res r, string key) => r.BarOf(key)?.Mk ?? "";

    // ===== chi tiết cấu kiện =====
    public static List<View> Detail(Mong it, int n, Res r)
    {
        var p = it.P;
        // The heading is computed before the shop checks, but only the schedule at the end uses
        // it. Canopies ("ovang") in VomDoc mode get a fixed heading; other types take the
        // upper-cased Defs.Label entry.
        string label = it.Type == "ovang" && VomDoc.On(p) ? "DẢI MÁI DỐC" : Defs.Label[it.Type].ToUpper();
        var vs = new List<View>();
        // The four shop checks run before the switch and return the shop class's view list
        // unchanged. Members handled there get no schedule from this method.
        if (it.Type == "cot" && ColShop.On(p)) return ColShop.Detail(it, n, r);
        if (it.Type == "san" && SlabShop.On(p)) return SlabShop.Detail(it, n, r);
        if (it.Type == "vach" && WallShop.On(p)) return WallShop.Detail(it, n, r);
        if (it.Type == "thang" && StairShop.On(p)) return StairShop.Detail(it, n, r);
        // A type string that matches no case leaves vs empty, and the schedule below is still
        // appended.
        switch (it.Type)
        {
            case "cot":
                vs.Add(new("Mặt đứng cột", ColElev(it, p, r)));
                vs.Add(new("Mặt cắt 1-1", ColSec(it, p, r))); break;
            case "san":
                // A kieu value of 2 sends the slab to the cantilever plan and section, which
                // CxPlan titles as "công xôn".
                if (p["kieu"] == 2)
                {
                    vs.Add(new("Mặt bằng thép sàn", CxPlan(it, p, r)));
                    // This break sits inside the if, so it leaves the switch and the three
                    // spanning-slab views below are never added.
                    vs.Add(new("Mặt cắt 1-1", CxSec(it, p, r))); break;
                }
                vs.Add(new("Mặt bằng thép sàn", SlabPlan(it, p, r)));
                vs.Add(new("Mặt cắt 1-1", SlabSec(it, p, r, true)));
                vs.Add(new("Mặt cắt 2-2", SlabSec(it, p, r, false))); break;
            case "vach":
                vs.Add(new("Mặt cắt 1-1", WallSec(it, p, r)));
                vs.Add(new("Mặt đứng vách", WallElev(it, p, r))); break;
            case "lanhto":
                vs.Add(new("Mặt cắt dọc", LtElev(it, p, r)));
                vs.Add(new("Mặt cắt 1-1", LtSec(it, p, r))); break;
            case "ovang":
                if (VomDoc.On(p))
                {
                    vs.Add(new("Mặt cắt", VomDoc.Sec(it, p, r)));
                    vs.Add(new("Sơ đồ dải mái", VomDoc.Plan(it, p, r))); break;
                }
                // When VomDoc is off, a canopy gets a single section: OvDoc's when OvDoc.On holds,
                // otherwise the local OvSec.
                vs.Add(new("Mặt cắt 1-1", OvDoc.On(p) ? OvDoc.Sec(it, p, r) : OvSec(it, p, r))); break;
            case "thang":
                vs.Add(new("Mặt bằng thang", StairPlan(it, p, r)));
                // kieu 1 marks a two-flight stair. The first elevation uses p with a bar-key
                // offset of 0 and is captioned as flight 1; otherwise one caption covers the
                // single flight.
                vs.Add(new(p["kieu"] == 1 ? "Mặt cắt vế 1" : "Mặt cắt dọc vế", StairElev(it, p, r, 0)));
                // The second flight reuses StairElev with the parameters from BodyCalc.Flight2 and
                // offset 4. StairElev's K adds that offset to each numeric key, so bars "1".."4"
                // become "5".."8".
                if (p["kieu"] == 1) vs.Add(new("Mặt cắt vế 2", StairElev(it, BodyCalc.Flight2(p), r, 4)));
                vs.Add(new("Mặt cắt 1-1", StairSec(it, p, r))); break;
            case "be":
                vs.Add(new("Mặt cắt 1-1", TankSec(it, p, r, true)));
                vs.Add(new("Mặt cắt 2-2", TankSec(it, p, r, false)));
                // Only tank kieu 0 gets the 3-3 wall plan; the base and cover plans are added for
                // every tank.
                if (p["kieu"] == 0) vs.Add(new("Mặt cắt 3-3", TankWallPlan(it, p, r)));
                vs.Add(new("Mặt bằng thép đáy", TankPlan(it, p, r, false)));
                vs.Add(new("Mặt bằng thép nắp", TankPlan(it, p, r, true))); break;
        }
        // The schedule is the last view for every type that reaches here. It gets p["a"] when the
        // dictionary holds that key and 0 otherwise.
        vs.Add(new("Thống kê thép", Views.Schedule("THỐNG KÊ CỐT THÉP " + label + " " + it.Name,
            r.Bars, n, "than", it.Name, p.TryGetValue("a", out double v) ? v : 0, null, null, null)));
        return vs;
    }

    // ===== Mặt đứng cột: ô cột tách theo tầng, chỉ thép dọc tầng đó =====
    public static Dwg ColElev(Mong it, Dictionary<string, double> p, Res r)
    {
        // The elevation is built with the column centred on x = 0 and the top of the support at y
        // = 0. Storeys are then stacked upward by adding each run's height to y.
        double S = G("sDet"); var d = new Dwg(S);
        double b = p["b"], hd = p["hd"], a = p["a"], dd = p["dd"], dM = p["dM"], cotChan = p["cotChan"];
        // ext sets how far the support slab shows on each side, at least 450 or 1.5·b. fl is a
        // support thickness of 0.3·hd clamped to 80..120; e.g. hd = 200 gives 80 and hd = 500
        // gives 120.
        double ext = Math.Max(450, b * 1.5), fl = Math.Min(120, Math.Max(80, hd * 0.3));
        // The lap length for the main bar diameter. It sets both the starter bar height and how
        // far each storey's bars run past the next floor.
        double lap = BodyCalc.Lap(dM);
        var runs = BodyCalc.ColRuns(p);
        // joint is true when the column has several runs or a run stands for repeated storeys.
        // Only then are run labels written beside each storey.
        bool joint = runs.Count > 1 || runs[0].N > 1;
        // xo is the x of the outer main bar centre: half width less cover, tie and half a bar.
        // E.g. b = 300, a = 25, dd = 8, dM = 20 gives 150 − 25 − 8 − 10 = 107. ax is the callout
        // column to the right and xt the tie-tag anchor just inside the cover line.
        double xo = b / 2 - a - dd - dM / 2, ax = b / 2 + ext * 0.35;
        double xt = b / 2 - a - 2 * S;
        // dimO is the storey dimension line left of the support. dimI, 24·S further out, carries
        // the level texts.
        double dimO = -b / 2 - ext, dimI = dimO - 24 * S;
        var stR = r.BarOf("st"); string sh = "Ø" + I(dd);
        // Turns a height z in mm above the column foot into a level in metres, cotChan + z/1000.
        // For cnt > 1 it appends the level of the last repeated storey base. E.g. z = 0, hh =
        // 3300, cnt = 3 gives cotChan ÷ cotChan + 6.6.
        string ElevLab(double z, double hh, int cnt) => Dwg.FmtElev(cotChan + z / 1000) + (cnt > 1 ? " ÷ " + Dwg.FmtElev(cotChan + (z + (cnt - 1) * hh) / 1000) : "");
        // kết cấu đỡ dưới chân cột
        d.L(-b / 2 - ext, 0, -b / 2, 0, "BT"); d.L(b / 2, 0, b / 2 + ext, 0, "BT");
        // The support is a band from y = −fl to 0 spanning ext beyond both faces, with its outer
        // ends closed.
        d.L(-b / 2 - ext, -fl, b / 2 + ext, -fl, "BT");
        d.L(-b / 2 - ext, -fl, -b / 2 - ext, 0, "BT"); d.L(b / 2 + ext, -fl, b / 2 + ext, 0, "BT");
        // The column faces continue 250 below the support underside, and the Brk call at that
        // depth closes them.
        d.L(-b / 2, -fl, -b / 2, -fl - 250, "BT"); d.L(b / 2, -fl, b / 2, -fl - 250, "BT");
        d.Brk(-b / 2, b / 2, -fl - 250);
        // shR is 0 unless Tcvn.Stagger is set. Every "+ SH(s)" term below then vanishes and both
        // sides lap at the same height.
        double shR = Tcvn.Stagger ? Tcvn.StaggerShift(lap) : 0; // so le đầu nối thép chủ
        // Only the right-hand bar (s > 0) is shifted, so the left laps end at lap and the right
        // ones at lap + shR.
        double SH(int s) => s > 0 ? shR : 0;
        // Starter bars sit one bar diameter inside the first storey bars (xo − dM). They run from
        // the bottom of the stub up to the lap height.
        foreach (int s in new[] { -1, 1 }) d.L(s * (xo - dM), -fl - 250, s * (xo - dM), lap + SH(s), "THEP");
        // The lap is dimensioned on the left face from the support top. The second dimension shows
        // the shifted right lap only when staggering is active.
        d.DimV(0, lap, -b / 2, -b / 2 - 6 * S);
        if (shR > 0) d.DimV(shR, shR + lap, -b / 2, -b / 2 - 6 * S);
        // y is the base of the current run. end keeps the top of the last bar drawn, which the
        // code after the loop needs for the upper stub.
        double y = 0, end = 0;
        for (int k = 0; k < runs.Count; k++)
        {
            var run = runs[k];
            var pr = BodyCalc.ColP(p, run);
            // Htt is the clear height below the beam of depth hd. z is the tie-zone length at each
            // end from BodyCalc.ColZone for this run's parameters.
            double H = run.H, Htt = H - hd, z = BodyCalc.ColZone(pr);
            d.L(-b / 2, y, -b / 2, y + Htt, "BT"); d.L(b / 2, y, b / 2, y + Htt, "BT");
            // With hd = 0 no beam or slab outline is drawn above the storey, and the faces run to
            // the full height H.
            if (hd > 0)
            {
                d.L(-b / 2 - ext, y + H, b / 2 + ext, y + H, "BT");
                d.L(-b / 2 - ext, y + Htt, -b / 2, y + Htt, "BT"); d.L(b / 2, y + Htt, b / 2 + ext, y + Htt, "BT");
                d.L(-b / 2 - ext, y + Htt, -b / 2 - ext, y + H, "BT"); d.L(b / 2 + ext, y + Htt, b / 2 + ext, y + H, "BT");
            }
            // thép dọc tầng này: tầng lẻ lùi vào một đường kính
            double xt0 = xo - (k % 2 == 1 ? dM : 0);
            // A top run stops a cover below its top. Lower runs carry their bars a lap past the
            // next floor; e.g. y = 0, H = 3300, lap = 800 gives end = 4100.
            end = run.Top ? y + H - a : y + H + lap;
            // For the top run the bar is an L: up to end, then a hook 12·dM long turned toward the
            // column centre.
            foreach (int s in new[] { -1, 1 })
                if (run.Top)
                {
                    // tầng trên cùng: bẻ móc vào trong
                    d.P(new List<double[]> { pt(s * xt0, y + SH(s)), pt(s * xt0, end), pt(s * (xt0 - 12 * dM), end) }, false, "THEP");
                }
                else d.L(s * xt0, y + SH(s), s * xt0, end + SH(s), "THEP");
            // đai và ghi chú đai theo vùng
            var tr = BodyCalc.ColTies(pr);
            // Each tie position from ColTies becomes a horizontal line between the two cover lines
            // at that height.
            foreach (double yy in tr) d.L(-b / 2 + a, y + yy, b / 2 - a, y + yy, "THEP");
            // Ties are split into a bottom zone (up to z), a middle part and a top zone (from Htt
            // − z), with 1 mm tolerance on each limit. The end zones are tagged with spacing s1
            // and the middle with s2.
            var ty = tr.Where(yy => yy <= z + 1).Select(yy => y + yy).ToList();
            var ta = tr.Where(yy => yy > z + 1 && yy < Htt - z - 1).Select(yy => y + yy).ToList();
            var tb2 = tr.Where(yy => yy >= Htt - z - 1).Select(yy => y + yy).ToList();
            // Each zone's tag points at its middle tie; e.g. four ties in the zone give index 2.
            if (ty.Count > 0) d.StirrupTag(xt, ty, ty[ty.Count / 2], ax, stR.Mk, sh + "a" + I(p["s1"]));
            if (ta.Count > 0) d.StirrupTag(xt, ta, ta[ta.Count / 2], ax, stR.Mk, sh + "a" + I(p["s2"]));
            // The top-zone tag uses the tie just below the middle; Math.Max keeps the index at 0
            // when the zone has a single tie.
            if (tb2.Count > 0) d.StirrupTag(xt, tb2, tb2[Math.Max(0, tb2.Count / 2 - 1)], ax, stR.Mk, sh + "a" + I(p["s1"]));
            // chú thích thép dọc
            Bar tm = r.BarOf(k == 0 ? "m" : "m" + k), tms = r.BarOf((k == 0 ? "m" : "m" + k) + "s");
            // Run k > 0 looks up bars "m1", "m2"… When an "s"-suffixed bar exists for the run, the
            // left and right bars are tagged separately at 18% and 34% of the middle zone.
            // Otherwise one tag covers both sides.
            if (tms == null) d.BarsTag(new[] { -xt0, xt0 }, y + z + (Htt - 2 * z) * 0.18, ax, tm.Mk, tm.Lab);
            else
            {
                d.BarsTag(new[] { -xt0 }, y + z + (Htt - 2 * z) * 0.18, ax, tm.Mk, tm.Lab);
                d.BarsTag(new[] { xt0 }, y + z + (Htt - 2 * z) * 0.34, ax, tms.Mk, tms.Lab);
            }
            // kích thước từng tầng
            d.ChainV(new[] { y, y + z, y + Htt - z, y + Htt, y + H }.Uniq(), dimO, dimO - 8 * S);
            // Under the chain of zone limits, the full storey height H is dimensioned once more,
            // 15·S out.
            d.DimV(y, y + H, dimO, dimO - 15 * S);
            // Runs below the top dimension the lap that projects above their top, plus the shifted
            // lap when staggered.
            if (!run.Top)
            {
                d.DimV(y + H, end, -b / 2, -b / 2 - 6 * S);
                if (shR > 0) d.DimV(y + H + shR, end + shR, -b / 2, -b / 2 - 6 * S);
            }
            // Every run writes the level at its base, as a range when it stands for several
            // storeys.
            d.ElevText(dimI, y, ElevLab(run.Z0, H, run.N), -1);
            // Run labels are written rotated 90°, left of the support edge. The "(n TẦNG GIỐNG
            // NHAU)" note is added only when the run repeats storeys.
            if (joint)
            {
                double tgx = -b / 2 - ext * 0.6, tgy = y + Htt * 0.42;
                d.T(tgx, tgy, run.Lab.ToUpper(), 3.5, 'c', 'b', 90, "TEXT", true);
                if (run.N > 1) d.T(tgx - 4.5 * S, tgy, "(" + run.N + " TẦNG GIỐNG NHAU)", 2.5, 'c', 'b', 90, "TEXT");
            }
            // The 1-1 section marks appear only on the first run, at 78% of the way through its
            // middle zone.
            if (k == 0)
            {
                double zc = z + (Htt - 2 * z) * 0.78;
                d.SecMark(-b / 2 - 2 * S, zc, -1, 0, "1", 0, 1);
                d.SecMark(b / 2 + 2 * S, zc, 1, 0, "1", 0, 1);
            }
            // Storeys stack directly; after the loop y equals the sum of all run heights.
            y += H;
        }
        // The top level label starts at last.Z0 + last.H. With repeats it shows a range; e.g. Z0 =
        // 0, H = 3300, N = 3 gives 3.3 ÷ 9.9.
        var last = runs[^1];
        d.ElevText(dimI, y, ElevLab(last.Z0 + last.H, last.H, last.N), -1);
        // When the last run is not the roof, a column stub above the top holds the bars waiting
        // for the next storey.
        if (!last.Top)
        {
            // thép chờ lên tầng trên
            end += shR;
            // end already includes the lap. The shR added just before keeps the shifted right bar
            // inside the stub, which stops 150 above that.
            d.L(-b / 2, y, -b / 2, end + 150, "BT"); d.L(b / 2, y, b / 2, end + 150, "BT");
            d.Brk(-b / 2, b / 2, end + 150);
        }
        // The axis spans from below the stub bottom to above whichever is higher, the bar ends or
        // the column top.
        d.L(0, -fl - 250 - 4 * S, 0, Math.Max(end, y) + 150 + 4 * S, "TRUC", "CENTER");
        d.DimH(-b / 2, b / 2, -fl - 250, -fl - 250 - 8 * S);
        // Storeys are counted across all runs, so three runs with N = 1, 4, 1 give "6 TẦNG" in the
        // title.
        int total = runs.Sum(x => x.N);
        d.Title(0, -fl - 250 - 26 * S, "CỘT " + it.Name + " (" + ColShape.SizeText(p) + ")" + (total > 1 ? " - " + total + " TẦNG" : ""));
        return d;
    }

    /// <summary>
    /// Returns the main bar centres of a rectangular column about its centroid; other shapes come
    /// from ColShape.Bars. Face rows carry nB bars each and the side columns nH − 2 bars each, so
    /// corners are not added twice. E.g. nB = 3, nH = 4 gives 6 + 4 points.
    /// </summary>
    public static List<double[]> ColBars(Dictionary<string, double> p)
    {
        if (!ColShape.IsRect(p)) return ColShape.Bars(p);
        // L and H are the half distances between bar centre lines in x and y; here H is half the
        // section depth, not a storey height. E.g. b = 300, a = 25, dd = 8, dM = 20 gives L = 107.
        double a = p["a"], dd = p["dd"], dM = p["dM"], L = p["b"] / 2 - a - dd - dM / 2, H = p["h"] / 2 - a - dd - dM / 2;
        // Both counts are floored at 2, so the corner bars always exist even when p holds 0 or 1.
        int nB = Math.Max(2, (int)p["nB"]), nH = Math.Max(2, (int)p["nH"]);
        var pts = new List<double[]>();
        foreach (double x in Range(-L, L, nB)) { pts.Add(pt(x, H)); pts.Add(pt(x, -H)); }
        // Skipping the first value and taking nH − 2 keeps only the intermediate side bars. The
        // first loop already placed the rows at ±H.
        foreach (double y in Range(-H, H, nH).Skip(1).Take(nH - 2)) { pts.Add(pt(-L, y)); pts.Add(pt(L, y)); }
        return pts;
    }

    public static Dwg ColSec(Mong it, Dictionary<string, double> p, Res r)
    {
        // Any non-rectangular shape is drawn entirely by ColSecShape.
        if (!ColShape.IsRect(p)) return ColSecShape(it, p, r);
        double S = G("sDet"); var d = new Dwg(S);
        double b = p["b"], hc = p["h"], a = p["a"], dd = p["dd"], dM = p["dM"];
        d.R(-b / 2, -hc / 2, b / 2, hc / 2, "BT");
        d.L(-b / 2 - 8 * S, 0, b / 2 + 8 * S, 0, "TRUC", "CENTER"); d.L(0, -hc / 2 - 8 * S, 0, hc / 2 + 8 * S, "TRUC", "CENTER");
        // The hoop lies along the cover lines; dM is passed along with the tie diameter dd.
        d.Hoop(-b / 2 + a, -hc / 2 + a, b / 2 - a, hc / 2 - a, dd, dM);
        var pts = ColBars(p);
        foreach (var q in pts) d.Bar(q[0], q[1], dM);
        var nB = Math.Max(2, (int)p["nB"]); var nH = Math.Max(2, (int)p["nH"]);
        double bb2 = b / 2 - a - dd - dM / 2, hh = hc / 2 - a - dd - dM / 2;
        var hoops = new List<Co>();
        var lh = r.BarOf("lh"); var lb = r.BarOf("lb");
        // A bar under "lh" adds vertical crossties at each interior x of the nB grid. Index 0 and
        // the last index are skipped because the hoop already covers the corners.
        if (lh != null)
        {
            foreach (double x in Range(-bb2, bb2, nB).Skip(1).Take(nB - 2)) d.L(x, -hc / 2 + a, x, hc / 2 - a, "THEP");
        }
        // A bar under "lb" adds horizontal crossties at the interior y positions of the nH grid in
        // the same way.
        if (lb != null)
        {
            foreach (double y in Range(-hh, hh, nH).Skip(1).Take(nH - 2)) d.L(-b / 2 + a, y, b / 2 - a, y, "THEP");
        }
        var s = r.BarOf("m");
        var st = r.BarOf("st");
        // When context flag kcNhanCot is set, the main bars get two labels: one for the bottom row
        // and one for all the rest.
        if (G("kcNhanCot") > 0 && pts.Count > 1)
        {
            double ymx = pts.Max(q => q[1]), ymn = pts.Min(q => q[1]);
            // nup counts the bars within 1 mm of the lowest y. The second test leaves nup at 0
            // when every bar lies on one row, and then only one label is passed. E.g. nB = 3, nH =
            // 4: 10 bars, nup = 3, labels for 7 and 3.
            int nup = pts.Count(q => q[1] < ymn + 1 && q[1] <= ymx - 1);
            d.FrameTag(pts, b / 2, hc / 2, 3, s.Mk, Calc.LabN(pts.Count - nup, dM), nup > 0 ? Calc.LabN(nup, dM) : null);
        }
        else d.FrameTag(pts, b / 2, hc / 2, 3, s.Mk, s.Lab);
        // The main tie is called out on its right leg, a quarter of the depth below the centre.
        hoops.Add(new Co(b / 2 - a, -hc / 4, st.Mk, st.Lab));
        // Crosstie callouts use the second grid position and exist only when there is an interior
        // bar (nB > 2 or nH > 2).
        if (lh != null && nB > 2) hoops.Add(new Co(Range(-bb2, bb2, nB)[1], -hc / 2 + a + (hc - 2 * a) * 0.15, lh.Mk, lh.Lab + " (đai móc)"));
        if (lb != null && nH > 2) hoops.Add(new Co(b / 2 - a - (b - 2 * a) * 0.3, Range(-hh, hh, nH)[1], lb.Mk, lb.Lab + " (đai móc)"));
        // The lambda returns b/2 whatever y is passed, so every callout is measured against the
        // right face.
        d.CalloutsNear(hoops, y => b / 2, 6, 7.5);
        d.DimH(-b / 2, b / 2, -hc / 2, -hc / 2 - 10 * S);
        d.DimV(-hc / 2, hc / 2, -b / 2, -b / 2 - 10 * S);
        d.Title(0, -hc / 2 - 26 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    // cắt 1-1 cột tiết diện khác chữ nhật
    static Dwg ColSecShape(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        // ColShape.Dims gives the shape kind, overall sizes b and h, and thicknesses t1 and t2.
        // The t values are used only for kind 2.
        ColShape.Dims(p, out int kind, out double b, out double h, out double t1, out double t2);
        double a = p["a"], dd = p["dd"], dM = p["dM"];
        // Kind 1 is drawn from the centre and b/2 alone. Every other kind uses the polygon from
        // ColShape.Outline.
        if (kind == 1) d.C(0, 0, b / 2, "BT");
        else d.P(ColShape.Outline(p), true, "BT");
        d.L(-b / 2 - 8 * S, 0, b / 2 + 8 * S, 0, "TRUC", "CENTER");
        d.L(0, -h / 2 - 8 * S, 0, h / 2 + 8 * S, "TRUC", "CENTER");
        var ties = ColShape.Ties(p);
        // A tie without a polygon is drawn as two concentric calls at radius R and R − dd;
        // otherwise its polygon is closed.
        foreach (var tie in ties)
            if (tie.Poly == null) { d.C(0, 0, tie.R, "THEP"); d.C(0, 0, tie.R - dd, "THEP"); }
            else d.P(tie.Poly, true, "THEP");
        var pts = ColShape.Bars(p);
        foreach (var q in pts) d.Bar(q[0], q[1], dM);
        Bar m = r.BarOf("m");
        var hoops = new List<Co>();
        // The main bar callout goes to the bar with the largest x + 2y, favouring the upper edge
        // and then the right side.
        var far = pts.OrderByDescending(q => q[0] + 2 * q[1]).First();
        hoops.Add(new Co(far[0], far[1], m.Mk, m.Lab));
        // Tie i is looked up as "st" for the first and "st_1", "st_2"… after it. Ties with no bar
        // are skipped.
        for (int i = 0; i < ties.Count; i++)
        {
            Bar s = r.BarOf(i == 0 ? "st" : "st_" + i);
            if (s == null) continue;
            // For a round tie the callout sits at 45° below right (0.7071 ≈ cos 45°). For a
            // polygon tie it sits at vertex 1's x, halfway between the heights of vertices 1 and
            // 2.
            if (ties[i].Poly == null) hoops.Add(new Co(ties[i].R * 0.7071, -ties[i].R * 0.7071, s.Mk, s.Lab));
            else { var poly = ties[i].Poly; hoops.Add(new Co(poly[1][0], (poly[1][1] + poly[2][1]) / 2, s.Mk, s.Lab)); }
        }
        d.CalloutsNear(hoops, y => b / 2, 6, 7.5);
        d.DimH(-b / 2, b / 2, -h / 2, -h / 2 - 10 * S);
        // Only kind 2 gets the overall depth plus the two thickness dimensions: t1 from the left
        // edge along the top, t2 from the bottom along the right.
        if (kind == 2)
        {
            d.DimV(-h / 2, h / 2, -b / 2, -b / 2 - 10 * S);
            d.DimH(-b / 2, -b / 2 + t1, h / 2, h / 2 + 6 * S);
            d.DimV(-h / 2, -h / 2 + t2, b / 2, b / 2 + 6 * S);
        }
        d.Title(0, -h / 2 - 26 * S, "1 - 1 (" + it.Name + " — " + ColShape.SizeText(p) + ")");
        return d;
    }

    // ===== hình chiếu trên mặt bằng bố trí =====
    public static Dwg FootprintCot(Mong it)
    {
        // Footprints use the layout scale sLay rather than the detail scale.
        double S = G("sLay"); var d = new Dwg(S);
        // For kind 1 the depth is taken as b, so the name sits just beyond the upper-right extent
        // of the outline.
        double b = it.P["b"], h = ColShape.Kind(it.P) == 1 ? it.P["b"] : it.P["h"];
        var poly = ColShape.Outline(it.P);
        d.P(poly, true, "COT");
        d.Hatch(poly, "SOLID", 1, 0, "COT");
        d.T(b / 2 + 1.2 * S, h / 2 + 0.8 * S, it.Name, 2.5, 'l', 'b', 0, "TEXT");
        return d;
    }

    /// <summary>
    /// Draws a member's plan symbol at layout scale. L is a length supplied by the caller, used
    /// only for walls, lintels and canopies. Columns, and stairs in StairShop mode, return their
    /// own Dwg; the one created here is then discarded.
    /// </summary>
    public static Dwg Footprint(Mong it, double L)
    {
        var p = it.P; double S = G("sLay"); var d = new Dwg(S);
        switch (it.Type)
        {
            case "cot": return FootprintCot(it);
            case "vach":
                // A wall is an L by t rectangle centred on the origin, with its name above.
                double t = p["t"]; var vv = Dwg.Rect(-L / 2, -t / 2, L / 2, t / 2);
                d.P(vv, true, "COT"); d.Hatch(vv, "SOLID", 1, 0, "COT");
                d.T(0, t / 2 + 1.2 * S, it.Name, 2.5, 'c', 'b', 0, "TEXT");
                break;
            case "lanhto":
                // A lintel shows its opening plus bearing g at each end; e.g. L = 1200, g = 200
                // gives 1600.
                double loLt = L + 2 * p["g"], hLt = p["b"];
                d.R(-loLt / 2, -hLt / 2, loLt / 2, hLt / 2, "MB", "DASHED");
                d.T(0, hLt / 2 + 1.2 * S, it.Name, 2.5, 'c', 'b', 0, "TEXT");
                break;
            case "ovang":
                // A canopy projects B toward −y from the line y = 0; one diagonal is drawn across
                // it.
                double Bov = p["B"]; d.R(-L / 2, -Bov, L / 2, 0, "MB"); d.L(-L / 2, -Bov, L / 2, 0, "BT", "DASHED");
                d.T(0, -Bov - 1.2 * S, it.Name, 2.5, 'c', 't', 0, "TEXT");
                break;
            case "san":
                if (p["kieu"] == 2)
                {
                    // For a cantilever slab the x extent comes from p["Ly"] and the projection
                    // from p["Lx"]. The slab starts half a beam width below the axis (mop) and
                    // ends at −Lx.
                    double cxx = p["Ly"], cyy = p["Lx"], wid = p["bd"], mop = -wid / 2;
                    d.R(-cxx / 2, -cyy, cxx / 2, mop, "MB");
                    // The name box widens with the name: 2.2 per character plus 4, at least 10,
                    // times S; e.g. a 5-character name gives 15·S. The box sits halfway between
                    // mop and the slab edge.
                    double bw = Math.Max(10, 2.2 * it.Name.Length + 4) * S, bh = 11 * S, sy = (mop - cyy) / 2;
                    d.R(-bw / 2, sy - bh / 2, bw / 2, sy + bh / 2, "MB");
                    d.T(0, sy + 0.6 * S, it.Name, 3.5, 'c', 'b', 0, "TEXT", true);
                    d.T(0, sy - 0.6 * S, "h=" + I(p["t"]) + " CX", 2.5, 'c', 't', 0, "TEXT");
                    break;
                }
                // For a two-way slab h is half the beam width, so xh and yh below are half the
                // clear spans.
                double Lx = p["Lx"], Ly = p["Ly"], h = p["bd"] / 2; string tag = it.Name;
                double bw2 = Math.Max(10, 2.2 * tag.Length + 4) * S, bh2 = 11 * S;
                // ka is where the corner diagonals stop, as a fraction of the way out from the
                // centre, so they end just outside the name box. The larger of the x and y ratios
                // wins, capped at 1. E.g. S = 20: bw2 = 300, bh2 = 220, xh = 1850, yh = 2350 give
                // 170/1850 ≈ 0.092 and 130/2350 ≈ 0.055, so ka ≈ 0.092.
                double xh = Lx / 2 - h, yh = Ly / 2 - h, ka = Math.Min(1, Math.Max((bw2 / 2 + S) / xh, (bh2 / 2 + S) / yh));
                foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 })
                        d.L(sx * xh, sy * yh, sx * xh * ka, sy * yh * ka, "BT", "DASHED");
                d.R(-bw2 / 2, -bh2 / 2, bw2 / 2, bh2 / 2, "MB");
                d.T(0, 0.6 * S, tag, 3.5, 'c', 'b', 0, "TEXT", true);
                d.T(0, -0.6 * S, "h=" + I(p["t"]), 2.5, 'c', 't', 0, "TEXT");
                break;
            case "thang":
                // Without StairShop the plan comes from StairPlanDraw with detail false, which
                // writes only the name and the step count.
                if (StairShop.On(p)) return StairShop.Footprint(it);
                StairPlanDraw(d, p, it.Name, false);
                break;
            case "be":
                // The tank's outer outline is Lo by Bo, centred. Each cell rectangle is inset by
                // the wall thickness tw and shifted by X0[i].
                var g = BodyCalc.Tank(p);
                double ox = -g.Lo / 2, oy = -g.Bo / 2;
                d.R(ox, oy, -ox, -oy, "MB");
                for (int i = 0; i < g.Cells.Count; i++)
                    d.R(ox + g.tw + g.X0[i], oy + g.tw, ox + g.tw + g.X0[i] + g.Cells[i], -oy - g.tw, "MB", "DASHED");
                d.T(0, 0.6 * S, it.Name, 3.5, 'c', 'b', 0, "TEXT", true);
                d.T(0, -0.6 * S, I(g.L) + "x" + I(g.B) + "x" + I(g.H), 2.5, 'c', 't', 0, "TEXT");
                break;
        }
        return d;
    }

    /// <summary>
    /// Gives cells with the same rounded width the same key, "hi" plus the index of the first such
    /// cell; e.g. widths 3000, 2000, 3000 give hi0, hi1, hi0. Rounding makes widths like 2999.6 and
    /// 3000.2 share a key.
    /// </summary>
    static string HiKey(BodyCalc.TankG g, int i)
    {   // cùng kích thước ô → cùng nhãn
        double w = Math.Round(g.Cells[i]);
        return "hi" + g.Cells.FindIndex(z => Math.Round(z) == w);
    }
    /// <summary>
    /// Offset of the k-th reinforcing bar from a hole edge: 50 plus k steps of max(50, 3·dg). E.g.
    /// dg = 20 gives 50, 110, 170; dg = 12 gives 50, 100, 150.
    /// </summary>
    static double GEdge(BodyCalc.TankG g, int j) => 50 + j * Math.Max(50, 3 * g.dg);
    /// <summary>
    /// With no candidates, the wanted value itself is returned.
    /// </summary>
    /// <summary>Các mốc của chuỗi kích thước: tăng dần, bỏ mốc cách mốc trước dưới 0,5.</summary>
    public static double[] Uniq(this IEnumerable<double> xs)
    {
        var o = new List<double>();
        // The values are sorted first and each is compared with the last one kept. So 0, 0.3, 0.6
        // keeps 0 and 0.6, and an empty input gives an empty array.
        foreach (var x in xs.OrderBy(v => v)) if (o.Count == 0 || x - o[o.Count - 1] >= 0.5) o.Add(x);
        return o.ToArray();
    }
    /// <summary>
    /// Returns the candidate closest to want; for equal distances the earlier one wins because
    /// OrderBy is stable. With no candidates it returns want itself.
    /// </summary>
    static double Near(IEnumerable<double> xs, double want) => xs.OrderBy(x => Math.Abs(x - want)).DefaultIfEmpty(want).First();
    // khoảng hạ thêm cho kích thước tổng khi chuỗi có đoạn ngắn
    static double Row2(IList<double> ch, double S)
    {
        double[] u = ch.Uniq();
        // If any gap in the deduplicated chain is under 7·S, the overall dimension drops 15·S
        // below the chain instead of 7·S. E.g. S = 20 and a 100 gap (< 140) gives 300.
        for (int i = 0; i + 1 < u.Length; i++) if (u[i + 1] - u[i] < 7 * S) return 15 * S;
        return 7 * S;
    }
    static void TagLeft(Dwg d, double tx, double ty, double xc, double y, Bar b)
    { if (b == null) return; d.Tick(tx, ty); d.L(tx, ty, xc, y, "KT"); d.Shelf(xc, y, b.Mk, b.Lab, false); }

    static void TieH(Dwg d, double xl, double xr, double y, double dia, double barD)
    {
        // a is the distance from bar centre to tie centre line, k is cos 45° and hk the hook
        // length, at least 50 or 6·dia. E.g. dia = 8, barD = 16 gives a = 12, hk = 50.
        double a = barD / 2 + dia / 2, k = 0.7071, hk = Math.Max(50, 6 * dia);
        // The path starts at the right hook tail, goes around the right bar at radius a, runs
        // under both bars at y − a and goes around the left bar. It ends on a left hook tail at
        // 45°, leaving the tie open at the top.
        d.P(new List<double[]> {
            pt(xr + a * k - hk * k, y + a * k + hk * k), pt(xr + a * k, y + a * k), pt(xr + a, y), pt(xr + a * k, y - a * k),
            pt(xr, y - a), pt(xl, y - a), pt(xl - a * k, y - a * k), pt(xl - a, y), pt(xl - a * k, y + a * k),
            pt(xl - a * k + hk * k, y + a * k + hk * k)}, false, "THEP");
    }

    // ===== bể chứa =====
    public static Dwg TankSec(Mong it, Dictionary<string, double> p, Res r, bool alongL)
    {
        // x = 0 is the inner face of the first wall and y = 0 the top of the base slab; walls and
        // cells are placed from there.
        double S = G("sDet"); var d = new Dwg(S);
        var g = BodyCalc.Tank(p);
        // alongL picks the tank's length or width as the span of this cut; yTop is the top of the
        // cover slab.
        double a = g.a, L = alongL ? g.L : g.B, yTop = g.H + g.tc;
        // The base slab reaches a wall thickness plus the projection ext beyond each inner face.
        double x0 = -g.tw - g.ext, x1 = L + g.tw + g.ext;
        // rcMax is the depth of the lean layer shown under the base. ng, at least 1, is the number
        // of reinforcing bars per hole edge.
        double rcMax = p["tl"]; int ng = Math.Max(1, (int)p["ng"]);
        // ô theo phương cắt + lỗ thăm trên nắp
        var cells = new List<double[]>(); var holes = new List<double[]>(); var hidx = new List<int>();
        // Along L there is one interval per cell, with a manhole centred at g.Hx(i). Across B a
        // single interval spans B with its hole at B/2. holes[i] is null when M is 0, and hidx
        // keeps the cell index for HiKey.
        if (alongL) for (int i = 0; i < g.Cells.Count; i++)
            {
                cells.Add(new double[] { g.X0[i], g.X0[i] + g.Cells[i] });
                holes.Add(g.M > 0 ? new double[] { g.Hx(i) - g.M / 2, g.Hx(i) + g.M / 2 } : null);
                hidx.Add(i);
            }
        else { cells.Add(new double[] { 0, g.B }); holes.Add(g.M > 0 ? new double[] { g.B / 2 - g.M / 2, g.B / 2 + g.M / 2 } : null); hidx.Add(0); }

        // The hatched lean layer spans 100 beyond the base slab on both sides.
        d.HatchLot(x0 - 100, -g.tb - rcMax, x1 + 100, -g.tb);
        // In the Rc case the concrete is one closed outline: along the base, up the right wall,
        // then right to left across the cells. Each holed cell adds a notch that goes down one
        // side of the hole, around the cell void and back up the other side.
        if (g.Rc)
        {
            var poly = new List<double[]> { pt(x0, -g.tb), pt(x1, -g.tb), pt(x1, 0), pt(L + g.tw, 0), pt(L + g.tw, yTop) };
            // Cells are walked from the last to the first, so the outline keeps running leftward
            // along the cover.
            for (int i = cells.Count - 1; i >= 0; i--)
            {
                var h = holes[i]; if (h == null) continue;
                double a0 = cells[i][0], a1 = cells[i][1];
                poly.AddRange(new[] { pt(h[1], yTop), pt(h[1], g.H), pt(a1, g.H), pt(a1, 0), pt(a0, 0), pt(a0, g.H), pt(h[0], g.H), pt(h[0], yTop) });
            }
            poly.AddRange(new[] { pt(-g.tw, yTop), pt(-g.tw, 0), pt(x0, 0) });
            d.P(poly, true, "BT");
            // Cells without a hole are not part of the outline and get their void drawn as a
            // separate rectangle.
            for (int i = 0; i < cells.Count; i++)
                if (holes[i] == null) d.R(cells[i][0], 0, cells[i][1], g.H, "BT");
        }
        else
        {
            // Otherwise the base slab, the walls and the cover pieces are separate rectangles, and
            // the walls are hatched.
            d.R(x0, -g.tb, x1, 0, "BT");
            // The walls are the two outer ones plus one between each pair of adjacent cells, taken
            // from the gap between their intervals.
            var walls = new List<double[]> { new[] { -g.tw, 0.0 }, new[] { L, L + g.tw } };
            for (int i = 0; i + 1 < cells.Count; i++) walls.Add(new[] { cells[i][1], cells[i + 1][0] });
            foreach (var w in walls)
            {
                var wp = Dwg.Rect(w[0], 0, w[1], g.H);
                d.P(wp, true, "BT"); d.Hatch(wp, "ANSI31", 0.6, 0, "HATCH");
            }
            // prev walks left to right: each cover piece runs from prev to the next hole's left
            // edge, then prev jumps to that hole's right edge.
            double prev = -g.tw;
            foreach (var h in holes.Where(h => h != null).OrderBy(h => h[0]))
            { d.R(prev, g.H, h[0], yTop, "BT"); prev = h[1]; }
            d.R(prev, g.H, L + g.tw, yTop, "BT");
        }

        // Bar keys swap with the cut direction. Along L, "1x" is drawn as a bar along the cut and
        // "1y" as dots; across B the roles are reversed. The same applies to layer 2 and to the
        // cover keys further down.
        var p1 = r.BarOf(alongL ? "1x" : "1y"); var p1s = r.BarOf(alongL ? "1y" : "1x");
        var p2 = r.BarOf(alongL ? "2x" : "2y"); var p2s = r.BarOf(alongL ? "2y" : "2x");
        double y1a = alongL ? g.yB1x : g.yB1y, y1p = alongL ? g.yB1y : g.yB1x;
        double y2a = alongL ? g.yB2x : g.yB2y, y2p = alongL ? g.yB2y : g.yB2x;
        double to1 = g.tb - 2 * a, xL = x0 + a, xR = x1 - a;
        // thép đáy hai lớp
        double off = 0.8 * S;
        // The bottom layer is hooked upward and the top layer downward. Both legs are tb − 2a
        // long, and the top layer is inset by off at each end.
        d.P(new List<double[]> { pt(xL, y1a + to1), pt(xL, y1a), pt(xR, y1a), pt(xR, y1a + to1) }, false, "THEP");
        d.P(new List<double[]> { pt(xL + off, y2a - to1), pt(xL + off, y2a), pt(xR - off, y2a), pt(xR - off, y2a - to1) }, false, "THEP");
        var o1 = Range(xL + off, xR - off, Cnt(xR - xL, p["s1"]));
        foreach (double x in o1) d.Bar(x, y1p, g.d1);
        var o2 = Range(xL + 2 * off, xR - 2 * off, Cnt(xR - xL, p["s2"]));
        foreach (double x in o2) d.Bar(x, y2p, g.d2);
        // thép thành
        var vert = Range(50, g.H - 50, Cnt(g.H - 100, p["s4"]));
        double xoB = 0, xoV = 0, xiB = 0, xiV = 0;
        if (g.Rc)
        {
            // For each outer wall, the vertical bar sits eV from the outer face with its foot leg
            // lf pointing into the tank (dir = −s). A top leg lt is added only when lt ≥ 1. The
            // left wall's positions are kept for the tags.
            foreach (int s in new[] { -1, 1 })  // thành ngoài
            {
                double xb = s < 0 ? (-g.tw + g.eV) : (L + g.tw - g.eV), xv = s < 0 ? (-g.tw + g.eH) : (L + g.tw - g.eH);
                double dir = -s;
                var bentH = new List<double[]> { pt(xb + dir * g.lf, g.yFo), pt(xb, g.yFo), pt(xb, g.yTop) };
                if (g.lt >= 1) bentH.Add(pt(xb + dir * g.lt, g.yTop));
                d.P(bentH, false, "THEP");
                foreach (double y in vert) d.Bar(xv, y, g.d4);
                if (s < 0) { xoB = xb; xoV = xv; }
            }
            // The inner faces of every cell get bars eV and dots eH inside the wall, with their
            // foot leg turned into the cell. The first cell's left face is kept for the tags.
            for (int i = 0; i < cells.Count; i++)
            {
                foreach (int s in new[] { +1, -1 })  // thành trong mỗi ô
                {
                    double xi0 = s > 0 ? cells[i][0] : cells[i][1];
                    double xb = xi0 - s * g.eV, xv = xi0 - s * g.eH;
                    d.P(new List<double[]> { pt(xb + s * g.lf, g.yFi), pt(xb, g.yFi), pt(xb, g.yTop) }, false, "THEP");
                    foreach (double y in vert) d.Bar(xv, y, g.d4);
                    if (i == 0 && s > 0) { xiB = xb; xiV = xv; }
                }
            }
        }
        // thép nắp + gia cường lỗ
        var c1 = r.BarOf(alongL ? "cx" : "cy"); var c1s = r.BarOf(alongL ? "cy" : "cx");
        // Bars "tx"/"ty" belong to the second cover layer. They can be missing, which the later
        // null checks allow for.
        var c2 = r.BarOf(alongL ? "tx" : "ty"); var c2s = r.BarOf(alongL ? "ty" : "tx");
        var gia = r.BarOf("g");
        double yc1 = alongL ? g.yC1x : g.yC1y, yc1p = alongL ? g.yC1y : g.yC1x;
        double yc2 = alongL ? g.yC2x : g.yC2y, yc2p = alongL ? g.yC2y : g.yC2x;
        double cxL = -g.tw + a, cxR = L + g.tw - a;
        // Holes are sorted by left edge so that segs can be built in one left-to-right pass.
        var hs = holes.Where(h => h != null).OrderBy(h => h[0]).ToList();
        // The cover bars stop a cover short of each hole. E.g. a hole at 1200..1800 with a = 25
        // leaves pieces [cxL, 1175] and [1825, cxR].
        var segs = new List<double[]>();   // đoạn thép nắp bị lỗ cắt
        { double close = cxL; foreach (var h in hs) { segs.Add(new[] { close, h[0] - a }); close = h[1] + a; } segs.Add(new[] { close, cxR }); }
        // A dot is dropped when it falls within a hole widened by the cover plus 1 mm.
        bool InHole(double x) => hs.Any(h => x > h[0] - a - 1 && x < h[1] + a + 1);
        foreach (var sg in segs) d.L(sg[0], yc1, sg[1], yc1, "THEP");
        var od3 = Range(cxL + off, cxR - off, Cnt(cxR - cxL, p["s5"])).Where(x => !InHole(x)).ToList();
        foreach (double x in od3) d.Bar(x, yc1p, g.d5);
        var ou4 = new List<double>();
        if (g.Top)
        {
            foreach (var sg in segs) d.L(sg[0], yc2, sg[1], yc2, "THEP");
            ou4 = Range(cxL + off, cxR - off, Cnt(cxR - cxL, p["s6"])).Where(x => !InHole(x)).ToList();
            foreach (double x in ou4) d.Bar(x, yc2p, g.d6);
        }
        // Reinforcing bars sit just above the first cover layer's dots: half d5 plus half dg above
        // them. Each hole gets ng bars on each side at the GEdge offsets.
        var gAll = new List<double>(); double ygia = yc1p + g.d5 / 2 + g.dg / 2;
        if (gia != null)
        {
            foreach (var h in hs)
                for (int k = 0; k < ng; k++)
                { gAll.Add(h[0] - GEdge(g, k)); gAll.Add(h[1] + GEdge(g, k)); }
        }
        foreach (double x in gAll) d.Bar(x, ygia, g.dg);

        // chú thích thép nắp
        double by = cxR - cxL;
        // clampT finds the bar segment nearest to x (distance 0 when x lies inside one) and clamps
        // x into it, inset by off. Cover callouts then land on drawn steel instead of in a hole.
        Func<double, double> clampT = x =>
        { var q = segs.OrderBy(s => x < s[0] ? s[0] - x : x > s[1] ? x - s[1] : 0).First(); return Math.Max(q[0] + off, Math.Min(q[1] - off, x)); };
        // The first cover layer is called out at 10% of the cover width and the second at 62%,
        // both after clamping.
        var tAll = new List<Co> { new(clampT(cxL + by * 0.10), yc1, c1.Mk, c1.Lab) };
        if (od3.Count > 0) tAll.Add(Co.Group(od3.Select(x => pt(x, yc1p)).ToList(), c1s.Mk, c1s.Lab));
        if (gAll.Count > 0) tAll.Add(Co.Group(gAll.Select(x => pt(x, ygia)).ToList(), gia.Mk, gia.Lab + " mỗi cạnh lỗ"));
        if (c2 != null) tAll.Add(new(clampT(cxL + by * 0.62), yc2, c2.Mk, c2.Lab));
        if (c2s != null && ou4.Count > 0) tAll.Add(Co.Group(ou4.Select(x => pt(x, yc2p)).ToList(), c2s.Mk, c2s.Lab));
        d.TagRow(tAll, yTop + 10 * S);
        // chú thích thép đáy
        var toAll = new List<Co> {
            new(xL + (xR - xL) * 0.16, y1a, p1.Mk, p1.Lab),
            Co.Group(o1.Select(x => pt(x, y1p)).ToList(), p1s.Mk, p1s.Lab),
            new(xL + (xR - xL) * 0.56, y2a, p2.Mk, p2.Lab),
            Co.Group(o2.Select(x => pt(x, y2p)).ToList(), p2s.Mk, p2s.Lab) };
        // The base tag row sits 10·S below the lean layer.
        double yBot = -g.tb - rcMax - 10 * S;
        d.TagRow(toAll, yBot);
        // Wall tags end in a column left of the lean layer, 100 + 6·S outside the base edge.
        double tx0 = x0 - 100 - 6 * S;
        if (g.Rc)
        {   // chú thích thép thành về phía trái
            // Wall tags are stacked at spacing sp = max(0.17·H, 8·S), starting at 0.82·H. Tags on
            // dots snap to the nearest real dot height through Near.
            double sp = Math.Max(g.H * 0.17, 8 * S);
            double yT = g.H * 0.82;
            TagLeft(d, xoB, yT, tx0, yT, r.BarOf("vo"));
            double yU = Near(vert, yT - sp); TagLeft(d, xoV, yU, tx0, yT - sp, r.BarOf("ho"));
            TagLeft(d, xiB, yT - 2 * sp, tx0, yT - 2 * sp, r.BarOf("vi"));
            yU = Near(vert, yT - 3 * sp); TagLeft(d, xiV, yU, tx0, yT - 3 * sp, r.BarOf(HiKey(g, hidx[0])));
            // Along L, a cell whose key differs from cell 0's and from the previous cell's gets an
            // extra tag. E.g. keys hi0, hi1, hi1, hi0 tag only cell 1.
            if (alongL)
            {
                for (int i = 1; i < cells.Count; i++)   // ô có kích thước khác: ghi thêm nhãn
                {
                    string hk = HiKey(g, i);
                    if (hk == HiKey(g, 0)) continue;
                    if (i > 1 && hk == HiKey(g, i - 1)) continue;
                    var bh = r.BarOf(hk);
                    double xc = cells[i][0] - g.eH, ybh = Near(vert, g.H * 0.30);
                    d.Tag(xc, ybh, cells[i][0] + 3 * S, g.H * 0.30 + 5 * S, bh.Mk, bh.Lab);
                }
            }
            if (alongL)
            {
                // The 3-3 marks sit at 12% of the wall height but no higher than 150, and only in
                // the Rc case along L.
                double ys3 = Math.Min(g.H * 0.12, 150);
                d.SecMark(x0 - 100 - 1.5 * S, ys3, -1, 0, "3", 0, 1);
                d.SecMark(x1 + 100 + 1.5 * S, ys3, 1, 0, "3", 0, 1);
            }
        }

        // kích thước mặt cắt
        var xs = new List<double> { x0, -g.tw };
        // The chain runs over both slab ends, both outer wall faces and every cell edge; Uniq
        // below merges edges that coincide.
        foreach (var q in cells) { xs.Add(q[0]); xs.Add(q[1]); }
        xs.Add(L + g.tw); xs.Add(x1);
        double dimY = yBot - 14 * S;
        // Row2 lowers the overall dimension further when the chain has a short segment.
        double lift = Row2(xs, S);
        d.ChainH(xs.Uniq(), -g.tb - rcMax, dimY);
        d.DimH(x0, x1, -g.tb - rcMax, dimY - lift);
        double dimX = x1 + 100 + 10 * S;
        // Uniq drops a zero-height step, for example the lean layer when rcMax is 0.
        d.ChainV(new[] { -g.tb - rcMax, -g.tb, 0, g.H, yTop }.Uniq(), x1 + 100, dimX);
        double cotNap = p["cotNap"];
        // Levels count down from cotNap at the cover top, converting mm to metres. E.g. cotNap =
        // 0.5 and yTop = 2200 put the base top at −1.7.
        double xw = dimX + 12 * S; d.Elev(xw, yTop, cotNap, 1); d.Elev(xw, 0, cotNap - yTop / 1000, 1); d.Elev(xw, -g.tb - rcMax, cotNap - (yTop + g.tb + rcMax) / 1000, 1);
        d.Title(L / 2, dimY - lift - 15 * S, (alongL ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
        return d;
    }

    // mặt bằng thép thành bể (cắt 3-3)
    public static Dwg TankWallPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        // In this plan, x = 0 and y = 0 are the inner faces of the first cell's walls.
        double S = G("sDet"); var d = new Dwg(S);
        var g = BodyCalc.Tank(p);
        d.R(-g.tw, -g.tw, g.L + g.tw, g.B + g.tw, "BT");
        for (int i = 0; i < g.Cells.Count; i++) d.R(g.X0[i], 0, g.X0[i] + g.Cells[i], g.B, "BT");
        // Horizontal bar lines run eH inside the outer faces and eH outside each cell's faces,
        // that is inside the walls.
        d.R(-g.tw + g.eH, -g.tw + g.eH, g.L + g.tw - g.eH, g.B + g.tw - g.eH, "THEP");
        for (int i = 0; i < g.Cells.Count; i++) d.R(g.X0[i] - g.eH, -g.eH, g.X0[i] + g.Cells[i] + g.eH, g.B + g.eH, "THEP");
        double s3 = p["s3"];
        // ring places the vertical bars of one loop. The top and bottom rows use all of hor; the
        // side columns use only the interior entries of ver (j from 1 to Count − 2). It returns
        // hor for the group tags.
        Func<double, double, double, double, List<double>> ring = (x0, y0, x1, y1) =>
        {
            var hor = Range(x0, x1, Cnt(x1 - x0, s3)).ToList();
            foreach (double x in hor) { d.Bar(x, y0, g.d3); d.Bar(x, y1, g.d3); }
            var ver = Range(y0, y1, Cnt(y1 - y0, s3)).ToList();
            for (int j = 1; j + 1 < ver.Count; j++) { d.Bar(x0, ver[j], g.d3); d.Bar(x1, ver[j], g.d3); }
            return hor;
        };
        var outer = ring(-g.tw + g.eV, -g.tw + g.eV, g.L + g.tw - g.eV, g.B + g.tw - g.eV);
        var inner = new List<List<double>>();
        for (int i = 0; i < g.Cells.Count; i++) inner.Add(ring(g.X0[i] - g.eV, -g.eV, g.X0[i] + g.Cells[i] + g.eV, g.B + g.eV));
        // The local names do not match the keys: to1 holds "vo", cs holds "vi" and xe holds "ho".
        var to1 = r.BarOf("vo"); var cs = r.BarOf("vi"); var xe = r.BarOf("ho");
        var tg = new List<Co> { Co.Group(outer.Select(x => pt(x, g.B + g.tw - g.eV)).ToList(), to1.Mk, to1.Lab),
                                new(g.L * 0.2, g.B + g.tw - g.eH, xe.Mk, xe.Lab),
                                Co.Group(inner[0].Select(x => pt(x, g.B + g.eV)).ToList(), cs.Mk, cs.Lab) };
        // Each distinct HiKey is tagged once. The first cell's tag is at 80% of its width and
        // later ones at 40%.
        var seen = new HashSet<string>();
        for (int i = 0; i < g.Cells.Count; i++)
        { string kh = HiKey(g, i); if (!seen.Add(kh)) continue; var b = r.BarOf(kh); tg.Add(new(g.X0[i] + g.Cells[i] * (i == 0 ? 0.8 : 0.4), g.B + g.eH, b.Mk, b.Lab)); }
        d.TagRow(tg, g.B + g.tw + 10 * S);
        var xs = new List<double> { -g.tw };
        for (int i = 0; i < g.Cells.Count; i++) { xs.Add(g.X0[i]); xs.Add(g.X0[i] + g.Cells[i]); }
        xs.Add(g.L + g.tw);
        double dimY = -g.tw - 10 * S; double lift = Row2(xs, S);
        d.ChainH(xs.Uniq(), -g.tw, dimY);
        d.DimH(-g.tw, g.L + g.tw, -g.tw, dimY - lift);
        double dimX = g.L + g.tw + 10 * S;
        d.ChainV(new[] { -g.tw, 0, g.B, g.B + g.tw }, g.L + g.tw, dimX);
        d.DimV(-g.tw, g.B + g.tw, g.L + g.tw, dimX + 7 * S);
        d.Title(g.L / 2, dimY - lift - 15 * S, "3 - 3 (" + it.Name + ")");
        return d;
    }

    // mặt bằng thép đáy (cover=false) / nắp (cover=true)
    public static Dwg TankPlan(Mong it, Dictionary<string, double> p, Res r, bool cover)
    {
        double S = G("sDet"); var d = new Dwg(S);
        var g = BodyCalc.Tank(p);
        // dx insets bars from the slab edges; hole is also the length of the short end ticks on
        // the second mesh.
        double dx = g.a, hole = 2.2 * S;
        int ng = Math.Max(1, (int)p["ng"]);
        // The cover plan reaches only the walls' outer faces. The base plan reaches ext further
        // and shows the wall outline dashed.
        double ext = cover ? g.tw : g.tw + g.ext;
        double x0 = -ext, x1 = g.L + ext, y0 = -ext, y1 = g.B + ext;
        d.R(x0, y0, x1, y1, "BT");
        if (!cover) d.R(-g.tw, -g.tw, g.L + g.tw, g.B + g.tw, "BT", "DASHED");
        for (int i = 0; i < g.Cells.Count; i++) d.R(g.X0[i], 0, g.X0[i] + g.Cells[i], g.B, "BT", "DASHED");
        // lỗ thăm trên nắp: ô vuông + 2 đường chéo
        var covHoles = new List<double[]>();
        // Cover holes are M-square, centred on g.Hx(i) across and B/2 along, and are drawn with
        // both diagonals.
        if (cover && g.M > 0) for (int i = 0; i < g.Cells.Count; i++)
                covHoles.Add(new[] { g.Hx(i) - g.M / 2, g.B / 2 - g.M / 2, g.Hx(i) + g.M / 2, g.B / 2 + g.M / 2 });
        foreach (var v in covHoles) { d.R(v[0], v[1], v[2], v[3], "BT"); d.L(v[0], v[1], v[2], v[3], "BT"); d.L(v[0], v[3], v[2], v[1], "BT"); }
        var gia = r.BarOf("g");    // thép gia cường quanh lỗ
        if (cover && gia != null) foreach (var v in covHoles)
                for (int k = 0; k < ng; k++)
                {
                    // For each hole and each k, four bars frame the hole at GEdge(k). They extend
                    // lg past the hole edges but are clamped to stay dx inside the slab.
                    double e0 = GEdge(g, k); double wy0 = v[1] - e0, wy1 = v[3] + e0, wx0 = v[0] - e0, wx1 = v[2] + e0;
                    double xa = Math.Max(x0 + dx, v[0] - g.lg), xb = Math.Min(x1 - dx, v[2] + g.lg), ya = Math.Max(y0 + dx, v[1] - g.lg), yb = Math.Min(y1 - dx, v[3] + g.lg);
                    d.L(xa, wy0, xb, wy0, "THEPMB"); d.L(xa, wy1, xb, wy1, "THEPMB"); d.L(wx0, ya, wx0, yb, "THEPMB"); d.L(wx1, ya, wx1, yb, "THEPMB");
                }
        var p1 = r.BarOf(cover ? "cx" : "1x");
        var p1s = r.BarOf(cover ? "cy" : "1y");
        var p2 = r.BarOf(cover ? "tx" : "2x");
        var p2s = r.BarOf(cover ? "ty" : "2y");
        // wR is the offset of the outermost reinforcing bar, or 0 without holes.
        bool hasH = covHoles.Count > 0;
        double wR = hasH ? GEdge(g, ng - 1) : 0;
        // The representative bars go in clear strips. With holes, hA is halfway between y = 0 and
        // the lowest reinforcing bar; without, 0.25·B. E.g. B = 3000, a hole from 1200 and wR =
        // 150 give hA = 525, hB = 2475.
        double hA = hasH ? (covHoles[0][1] - wR) / 2 : g.B * 0.25, hB = g.B - hA;
        // Likewise wSL lies halfway between x = 0 and the first hole's outer bar, and wSR halfway
        // between the last hole's outer bar and L. Without holes they sit at 15% and 85% of L.
        double wSL = hasH ? (covHoles[0][0] - wR) / 2 : g.L * 0.15, wSR = hasH ? g.L - (g.L - covHoles[^1][2] - wR) / 2 : g.L * 0.85;
        double xlo = x0 + dx, xhi = x1 - dx, ylo = y0 + dx, yhi = y1 - dx;
        // The lower mesh is drawn as one bar in each direction, running the full slab between the
        // dx insets.
        d.L(xlo, hA, xhi, hA, "THEPMB");          // lớp dưới phương X
        d.L(wSL, ylo, wSL, yhi, "THEPMB");        // lớp dưới phương Y
        // A second mesh is drawn only when bar "tx"/"2x" exists. Its bars get short ticks of
        // length hole at both ends.
        if (p2 != null)
        {
            d.L(xlo, hB, xhi, hB, "THEPMB"); d.L(xlo, hB, xlo, hB - hole, "THEPMB"); d.L(xhi, hB, xhi, hB - hole, "THEPMB");
            d.L(wSR, ylo, wSR, yhi, "THEPMB"); d.L(wSR, ylo, wSR - hole, ylo, "THEPMB"); d.L(wSR, yhi, wSR - hole, yhi, "THEPMB");
        }
        // xMid is the middle of the strip between wSL and wSR, or the slab edge when there is no
        // second mesh.
        double xMid = (wSL + (p2 != null ? wSR : xhi)) / 2;
        // With holes the label drops 5·S below the bar, otherwise it rises 6·S, so it stays clear
        // of the hole bars.
        d.Tag(wSL + (xMid - wSL) * 0.35, hA, wSL + (xMid - wSL) * 0.35 + 3 * S, hA - (hasH ? 5 : -6) * S, p1.Mk, p1.Lab);
        if (hasH && gia != null)
        {
            var v = covHoles[0];
            double gx = v[2] + wR, gy = (hA + v[1] - wR) / 2;
            d.Tag(gx, gy, gx + 3 * S, gy - 1.5 * S, gia.Mk, gia.Lab + " mỗi cạnh lỗ");
        }
        d.Tag(wSL, ylo + (hA - ylo) * 0.45, wSL + 3 * S, ylo + (hA - ylo) * 0.45 - 7 * S, p1s.Mk, p1s.Lab);
        if (p2 != null)
        {
            d.Tag(wSL + (xMid - wSL) * 0.7, hB, wSL + (xMid - wSL) * 0.7 + 3 * S, hB + (hasH ? 5 : -7) * S, p2.Mk, p2.Lab);
            d.Tag(wSR, hB + (yhi - hB) * 0.5, wSR + 3 * S, hB + (yhi - hB) * 0.5 + 5 * S, p2s.Mk, p2s.Lab);
        }
        // kích thước
        var xs = new List<double> { x0, -g.tw };
        // On the cover plan with holes the chain marks the hole edges; otherwise it marks the cell
        // edges.
        if (cover && hasH) foreach (var v in covHoles) { xs.Add(v[0]); xs.Add(v[2]); }
        else for (int i = 0; i < g.Cells.Count; i++) { xs.Add(g.X0[i]); xs.Add(g.X0[i] + g.Cells[i]); }
        xs.Add(g.L + g.tw); xs.Add(x1);
        // The vertical overall dimension uses Row2 in the same way as the horizontal one.
        double dimY = y0 - 12 * S, lift = Row2(xs, S);
        d.ChainH(xs.Uniq(), y0, dimY);
        d.DimH(x0, x1, y0, dimY - lift);
        var ys = new List<double> { y0, -g.tw };
        if (cover && hasH) { ys.Add(covHoles[0][1]); ys.Add(covHoles[0][3]); }
        else { ys.Add(0); ys.Add(g.B); }
        ys.Add(g.B + g.tw); ys.Add(y1);
        double dimX = x1 + 12 * S;
        d.ChainV(ys.Uniq(), x1, dimX);
        d.DimV(y0, y1, x1, dimX + Row2(ys, S));
        // Section 1 is cut at mid-width. Section 2 is cut through the first hole position Hx(0),
        // matching TankSec's across cut.
        double ym = g.B / 2, xc = g.Hx(0);
        d.SecMark(x0 - 1.5 * S, ym, -1, 0, "1", 0, 1);
        d.SecMark(x1 + 1.5 * S, ym, 1, 0, "1", 0, 1);
        d.SecMark(xc, y0 - 1.5 * S, 0, -1, "2", 1, 0);
        d.SecMark(xc, y1 + 1.5 * S, 0, 1, "2", 1, 0);
        d.Title(g.L / 2, dimY - lift - 15 * S, (cover ? "MẶT BẰNG THÉP NẮP BỂ " : "MẶT BẰNG THÉP ĐÁY BỂ ") + it.Name + " (dày " + I(cover ? g.tc : g.tb) + ")");
        return d;
    }

    // ===== sàn =====
    public static Dwg SlabPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double Lx = p["Lx"], Ly = p["Ly"], bd = p["bd"], a = p["a"];
        // lx and ly are the clear spans between beam faces, and h is half the beam width. E.g. Lx
        // = 4000, bd = 220 gives lx = 3780, h = 110.
        double lx = Lx - bd, ly = Ly - bd, h = bd / 2;
        d.R(-h, -h, Lx + h, Ly + h, "BT", "DASHED");
        d.R(h, h, Lx - h, Ly - h, "BT", "DASHED");
        // The axis lines run 24·S past the beam outer faces, with bubbles one bubble radius
        // beyond.
        double ax = -h - 24 * S;
        foreach (double x in new[] { 0, Lx }) d.L(x, ax, x, Ly + h + 6 * S, "TRUC", "CENTER");
        foreach (double y in new[] { 0, Ly }) d.L(ax, y, Lx + h + 6 * S, y, "TRUC", "CENTER");
        d.AxisBubble(0, ax - d.BubR, "1");
        d.AxisBubble(Lx, ax - d.BubR, "2");
        d.AxisBubble(ax - d.BubR, 0, "A");
        d.AxisBubble(ax - d.BubR, Ly, "B");
        var bX = r.BarOf("x"); var bY = r.BarOf("y");
        var mX = r.BarOf("mx"); var mY = r.BarOf("my");
        var pX = r.BarOf("px"); var pY = r.BarOf("py");
        // Bottom bars pass each beam's inner face by the anchorage from SlabAnchor for their
        // diameter.
        double anX = BodyCalc.SlabAnchor(p, p["d1"]), anY = BodyCalc.SlabAnchor(p, p["d2"]);
        // Support cap length is kM times CapBase per direction; e.g. kM = 0.25 with a CapBase of
        // 3780 gives 945.
        double capX = p["kM"] * BodyCalc.CapBase(p, true), capY = p["kM"] * BodyCalc.CapBase(p, false);
        double hook = 2.2 * S;
        // The one bottom bar drawn per direction sits at 42% of ly and 62% of lx, away from the
        // caps and tags.
        double yX = h + ly * 0.42, xY = h + lx * 0.62;
        // thép lớp dưới
        d.L(h - anX, yX, Lx - h + anX, yX, "THEPMB");
        d.L(xY, h - anY, xY, Ly - h + anY, "THEPMB");
        // With two layers, a full top mesh replaces the caps and distribution bars. This branch
        // returns on its own, so the cap drawing below is skipped.
        if (BodyCalc.TwoLayer(p))
        {   // lưới trên chạy suốt
            var tX = r.BarOf("tx"); var tY = r.BarOf("ty");
            double yT = h + ly * 0.7, xT = h + lx * 0.25;
            d.L(-h + a, yT, Lx + h - a, yT, "THEPMB", "DASHED");
            d.L(-h + a, yT, -h + a, yT - hook, "THEPMB");
            d.L(Lx + h - a, yT, Lx + h - a, yT - hook, "THEPMB");
            d.L(xT, -h + a, xT, Ly + h - a, "THEPMB", "DASHED");
            d.L(xT, -h + a, xT + hook, -h + a, "THEPMB");
            d.L(xT, Ly + h - a, xT + hook, Ly + h - a, "THEPMB");
            d.Tag(h + lx * 0.3, yX, h + lx * 0.3 + 4 * S, yX + 7 * S, bX.Mk, bX.Lab);
            d.Tag(xY, h + ly * 0.22, xY + 4 * S, h + ly * 0.22 + 7 * S, bY.Mk, bY.Lab);
            d.Tag(h + lx * 0.55, yT, h + lx * 0.55 + 4 * S, yT + 7 * S, tX.Mk, tX.Lab);
            d.Tag(xT, h + ly * 0.55, xT + 5 * S, h + ly * 0.55 + 7 * S, tY.Mk, tY.Lab);
            double dyT = -h - 8 * S;
            d.ChainH(new[] { -h, h, Lx - h, Lx + h }, -h, dyT);
            d.DimH(0, Lx, -h, dyT - 7 * S);
            double dxT = Lx + h + 8 * S;
            d.ChainV(new[] { -h, h, Ly - h, Ly + h }, Lx + h, dxT);
            d.DimV(0, Ly, Lx + h, dxT + 7 * S);
            d.SecMark(ax - 2 * d.BubR - 2 * S, Ly / 2, -1, 0, "1", 0, 1);
            d.SecMark(dxT + 12 * S, Ly / 2, 1, 0, "1", 0, 1);
            d.SecMark(Lx / 2, ax - 2 * d.BubR - 2 * S, 0, -1, "2", 1, 0);
            d.SecMark(Lx / 2, Ly + h + 8 * S, 0, 1, "2", 1, 0);
            d.Title(Lx / 2, ax - 2 * d.BubR - 18 * S, "MẶT BẰNG THÉP SÀN " + it.Name + " (dày " + I(p["t"]) + ", lưới 2 lớp)");
            return d;
        }
        // thép mũ trên gối
        double yM = h + ly * 0.7, xM = h + lx * 0.25;
        // k = 0 draws the caps at the left and bottom supports, k = 1 the mirrored ones. Each runs
        // from the cover line at the beam's outer face to cap length past the inner face, with a
        // short tick at both ends.
        foreach (int k in new[] { 0, 1 })
        {
            double xa = k == 0 ? -h + a : Lx + h - a, xb = k == 0 ? h + capX : Lx - h - capX;
            d.L(xa, yM, xb, yM, "THEPMB");
            d.L(xa, yM, xa, yM - hook, "THEPMB");
            d.L(xb, yM, xb, yM - hook, "THEPMB");
            double ya = k == 0 ? -h + a : Ly + h - a, yb = k == 0 ? h + capY : Ly - h - capY;
            d.L(xM, ya, xM, yb, "THEPMB");
            d.L(xM, ya, xM + hook, ya, "THEPMB");
            d.L(xM, yb, xM + hook, yb, "THEPMB");
        }
        // thép phân bố dưới mũ
        double xP = h + capX * 0.55, yP = h + capY * 0.55;
        // The distribution bars under the caps sit at 55% of the cap length from each inner face,
        // one near each of the four supports.
        d.L(xP, h, xP, Ly - h, "THEPMB", "DASHED");
        d.L(Lx - xP, h, Lx - xP, Ly - h, "THEPMB", "DASHED");
        d.L(h, yP, Lx - h, yP, "THEPMB", "DASHED");
        d.L(h, Ly - yP, Lx - h, Ly - yP, "THEPMB", "DASHED");
        d.Tag(h + lx * 0.3, yX, h + lx * 0.3 + 4 * S, yX + 7 * S, bX.Mk, bX.Lab);
        d.Tag(xY, h + ly * 0.22, xY + 4 * S, h + ly * 0.22 + 7 * S, bY.Mk, bY.Lab);
        d.Tag(h + capX * 0.5, yM, h + capX * 0.5 + 4 * S, yM + 7 * S, mX.Mk, mX.Lab);
        d.Tag(xM, Ly - h - capY * 0.5, xM + 5 * S, Ly - h - capY * 0.5 - 7 * S, mY.Mk, mY.Lab);
        d.Tag(xP, h + ly * 0.12, xP + 5 * S, h + ly * 0.12 + 6 * S, pX.Mk, pX.Lab);
        d.Tag(Lx - h - lx * 0.12, Ly - yP, Lx - h - lx * 0.12 - 20 * S, Ly - yP - 7 * S, pY.Mk, pY.Lab);
        double dY = -h - 8 * S;
        // The chains include the cap ends, so each cap length is dimensioned from its beam face.
        d.ChainH(new[] { -h, h, h + capX, Lx - h - capX, Lx - h, Lx + h }, -h, dY);
        d.DimH(0, Lx, -h, dY - 7 * S);
        double dX = Lx + h + 8 * S;
        d.ChainV(new[] { -h, h, h + capY, Ly - h - capY, Ly - h, Ly + h }, Lx + h, dX);
        d.DimV(0, Ly, Lx + h, dX + 7 * S);
        d.SecMark(ax - 2 * d.BubR - 2 * S, Ly / 2, -1, 0, "1", 0, 1);
        d.SecMark(dX + 12 * S, Ly / 2, 1, 0, "1", 0, 1);
        d.SecMark(Lx / 2, ax - 2 * d.BubR - 2 * S, 0, -1, "2", 1, 0);
        d.SecMark(Lx / 2, Ly + h + 8 * S, 0, 1, "2", 1, 0);
        d.Title(Lx / 2, ax - 2 * d.BubR - 18 * S, "MẶT BẰNG THÉP SÀN " + it.Name + " (dày " + I(p["t"]) + ")");
        return d;
    }

    public static Dwg SlabSec(Mong it, Dictionary<string, double> p, Res r, bool alongX)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double L = alongX ? p["Lx"] : p["Ly"];
        // The edge beam depth is at least t + 100; e.g. t = 100 with hdam = 0 gives 200.
        double h = p["bd"] / 2, t = p["t"], a = p["a"], hd = Math.Max(p["hdam"], t + 100);
        // dM is the bar running along this cut, dS the crossing bar shown as dots, and sS the
        // crossing spacing.
        double dM = alongX ? p["d1"] : p["d2"], dS = alongX ? p["d2"] : p["d1"], sS = alongX ? p["s2"] : p["s1"];
        // 400 of the adjoining slab is shown beyond each edge beam.
        double ov = 400;
        d.L(-h - ov, 0, L + h + ov, 0, "BT");
        d.L(h, -t, L - h, -t, "BT");
        foreach (double xc in new[] { 0, L })
        {   // dầm biên
            d.L(xc - h, -t, xc - h, -hd, "BT");
            d.L(xc + h, -t, xc + h, -hd, "BT");
            d.L(xc - h, -hd, xc + h, -hd, "BT");
            d.L(xc, -hd - 5 * S, xc, 5 * S, "TRUC", "CENTER");
        }
        d.L(-h - ov, -t, -h, -t, "BT");
        d.L(L + h, -t, L + h + ov, -t, "BT");
        d.L(-h - ov, 0, -h - ov, -t, "BT");
        d.L(L + h + ov, 0, L + h + ov, -t, "BT");
        var bM = r.BarOf(alongX ? "x" : "y"); var bS = r.BarOf(alongX ? "y" : "x");
        var bN = r.BarOf(alongX ? "mx" : "my"); var bP = r.BarOf(alongX ? "px" : "py");
        double an = BodyCalc.SlabAnchor(p, dM);
        // Along X the X bars are the lowest layer; along Y the Y bars sit one X diameter higher.
        // yS puts the dots on the other layer. E.g. t = 120, a = 20, d1 = 10, d2 = 8 along X gives
        // yM = −95, yS = −86.
        double yM = -t + a + (alongX ? dM / 2 : dS + dM / 2);
        double yS = alongX ? yM + dM / 2 + dS / 2 : -t + a + dS / 2;
        double tt = t - 2 * a;
        // thép lớp dưới
        d.L(h - an, yM, L - h + an, yM, "THEP");
        // Dots start 50 inside a beam face and step by the crossing spacing while they remain at
        // least 49 inside the far face.
        var xs = new List<double>(); for (double x = h + 50; x <= L - h - 49; x += sS) xs.Add(x);
        foreach (double x in xs) d.Bar(x, yS, dS);
        // A two-layer slab gets a full top mesh hooked down at both outer beam faces, then returns
        // before the caps.
        if (BodyCalc.TwoLayer(p))
        {   // lưới trên chạy suốt
            double d3 = p["d3"], d4 = p["d4"];
            // The top layer order mirrors the bottom: along X the X top bar is nearest the top
            // face and the Y dots sit below it.
            double yT = alongX ? -a - d3 / 2 : -a - d3 - d4 / 2, yX = alongX ? -a - d3 - d4 / 2 : -a - d3 / 2;
            double dT = alongX ? d3 : d4, dX = alongX ? d4 : d3, sX = alongX ? p["s4"] : p["s3"];
            var tM = r.BarOf(alongX ? "tx" : "ty"); var tS = r.BarOf(alongX ? "ty" : "tx");
            d.P(new List<double[]> { pt(-h + a, yT - tt + dT), pt(-h + a, yT), pt(L + h - a, yT), pt(L + h - a, yT - tt + dT) }, false, "THEP");
            var xt = new List<double>(); for (double x = h + 50; x <= L - h - 49; x += sX) xt.Add(x);
            foreach (double x in xt) d.Bar(x, yX, dX);
            d.TagRow(new List<Co> { new(L * 0.3, yT, tM.Mk, tM.Lab), Co.Group(xt.Select(x => pt(x, yX)).ToList(), tS.Mk, tS.Lab) }, 12 * S);
            d.TagRow(new List<Co> { new(L * 0.42, yM, bM.Mk, bM.Lab), Co.Group(xs.Select(x => pt(x, yS)).ToList(), bS.Mk, bS.Lab) }, -hd - 12 * S);
            double yB2 = -hd - 24 * S;
            d.ChainH(new[] { -h, h, L - h, L + h }, -hd, yB2);
            d.DimH(0, L, -hd, yB2 - 7 * S);
            d.DimV(-t, 0, L + h + ov, L + h + ov + 6 * S);
            d.Title(L / 2, yB2 - 22 * S, (alongX ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
            return d;
        }
        // thép mũ trên gối + thép phân bố
        double cap = p["kM"] * BodyCalc.CapBase(p, alongX);
        // Cap bars sit at top cover, and the distribution dots lie directly under them at yD.
        double yN = -a - p["dm"] / 2, yD = yN - p["dm"] / 2 - p["dp"] / 2;
        var xp = new List<double>();
        // Each cap is a bar bent down at both ends by t − 2a − dm. Its distribution dots start 50
        // from the beam face and step toward mid-span every sp until they pass the cap length; k =
        // 1 walks back from the right.
        foreach (int k in new[] { 0, 1 })
        {
            double xa = k == 0 ? -h + a : L + h - a, xb = k == 0 ? h + cap : L - h - cap;
            d.P(new List<double[]> { pt(xa, yN - tt + p["dm"]), pt(xa, yN), pt(xb, yN), pt(xb, yN - tt + p["dm"]) }, false, "THEP");
            double x = k == 0 ? h + 50 : L - h - 50;
            while (k == 0 ? x <= h + cap : x >= L - h - cap)
            {
                xp.Add(x);
                x += k == 0 ? p["sp"] : -p["sp"];
            }
        }
        foreach (double x in xp) d.Bar(x, yD, p["dp"]);
        // Dots are split at mid-span so that each cap's distribution bars get their own group tag.
        var left = xp.Where(x => x < L / 2).Select(x => pt(x, yD)).ToList();
        var right = xp.Where(x => x >= L / 2).Select(x => pt(x, yD)).ToList();
        d.TagRow(new List<Co> { new(h + cap * 0.45, yN, bN.Mk, bN.Lab), Co.Group(left, bP.Mk, bP.Lab), new(L - h - cap * 0.45, yN, bN.Mk, bN.Lab), Co.Group(right, bP.Mk, bP.Lab) }, 12 * S);
        d.TagRow(new List<Co> { new(L * 0.42, yM, bM.Mk, bM.Lab), Co.Group(xs.Select(x => pt(x, yS)).ToList(), bS.Mk, bS.Lab) }, -hd - 12 * S);
        double yB = -hd - 24 * S;
        d.ChainH(new[] { -h, h, h + cap, L - h - cap, L - h, L + h }, -hd, yB);
        d.DimH(0, L, -hd, yB - 7 * S);
        d.DimV(-t, 0, L + h + ov, L + h + ov + 6 * S);
        d.Title(L / 2, yB - 22 * S, (alongX ? "1 - 1" : "2 - 2") + " (" + it.Name + ")");
        return d;
    }

    // ===== vách =====
    public static Dwg WallSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double L = p["L"], t = p["t"], a = p["a"], dv = p["dv"], dn = p["dn"], lb = p["lb"];
        d.R(-L / 2, -t / 2, L / 2, t / 2, "BT");
        // yn is the horizontal bar centre line and yv the vertical bars just inside it. E.g. t =
        // 200, a = 25, dn = 10, dv = 14 gives yn = 70, yv = 58.
        double yv = t / 2 - a - dn - dv / 2, yn = t / 2 - a - dn / 2;
        // The horizontal bar is a closed loop: five points, the last repeating the first.
        d.P(new List<double[]> { pt(-L / 2 + a + dn / 2, -yn), pt(-L / 2 + a + dn / 2, yn), pt(L / 2 - a - dn / 2, yn), pt(L / 2 - a - dn / 2, -yn), pt(-L / 2 + a + dn / 2, -yn) }, false, "THEP");
        // Vertical positions come from BodyCalc.WallVerts and are mirrored on both faces.
        var xs = BodyCalc.WallVerts(p);
        foreach (double x in xs) { d.Bar(x, yv, dv); d.Bar(x, -yv, dv); }
        var bV = r.BarOf("v"); var bN = r.BarOf("n"); var bB = r.BarOf("b"); var bBd = r.BarOf("bd"); var bC = r.BarOf("c");
        var ends = new List<double[]>();
        if (p["bien"] > 0)
        {   // vùng biên hai đầu vách
            // nb is bars per face per end: nbN floored at 4, then halved with integer division;
            // e.g. nbN = 7 gives 3.
            int nb = Math.Max(4, (int)p["nbN"]) / 2;
            double db = p["db"];
            foreach (int s in new[] { -1, 1 })
            {
                double xo = s * (L / 2 - a), xi = s * (L / 2 - lb);
                // Min and Max order the x limits so the same call works for both ends (s = ±1).
                d.Hoop(Math.Min(xo, xi), -t / 2 + a, Math.Max(xo, xi), t / 2 - a, p["dbd"], p["db"]);
                // Boundary bars run from just inside the hoop at the wall end to just inside it at
                // the lb side. Only the upper ones are kept in ends.
                double xa = s * (L / 2 - a - p["dbd"] - db / 2), xb = s * (L / 2 - lb + p["dbd"] + db / 2);
                foreach (double x in Range(xa, xb, nb))
                {
                    double yb = t / 2 - a - p["dbd"] - db / 2;
                    d.Bar(x, yb, db); d.Bar(x, -yb, db);
                    ends.Add(pt(x, yb));
                }
            }
            // The boundary zone limits at ±(L/2 − lb) extend 3·S past both faces.
            d.L(-L / 2 + lb, -t / 2 - 3 * S, -L / 2 + lb, t / 2 + 3 * S, "KT");
            d.L(L / 2 - lb, -t / 2 - 3 * S, L / 2 - lb, t / 2 + 3 * S, "KT");
        }
        // thanh C liên kết hai lớp
        int step = Math.Max(1, (int)Math.Round(p["ac"] / Math.Max(1, p["sv"])));
        for (int i = 0; i < xs.Count; i += step) d.L(xs[i], -yv, xs[i], yv, "THEP");
        var top = new List<Co> { Co.Group(xs.Select(x => pt(x, yv)).ToList(), bV.Mk, bV.Lab),
                                 new(xs.Count > 2 ? (xs[1] + xs[2]) / 2 : L / 8, yn, bN.Mk, bN.Lab + " (2 lớp)") };
        // Returns one end's upper boundary bars together with their mirrored lower copies for a
        // single group tag.
        List<double[]> EndBars(int s) => ends.Where(q => q[0] * s > 0).SelectMany(q => new[] { q, pt(q[0], -q[1]) }).ToList();
        if (bB != null && ends.Count > 0) top.Add(Co.Group(EndBars(-1), bB.Mk, bB.Lab + " mỗi đầu"));
        d.TagRow(top, t / 2 + 10 * S);
        var bot = new List<Co> { Co.Group(xs.Select(x => pt(x, -yv)).ToList(), bV.Mk, bV.Lab) };
        if (bB != null && ends.Count > 0) bot.Add(Co.Group(EndBars(1), bB.Mk, bB.Lab + " mỗi đầu"));
        // The C tie tag goes on the tied vertical nearest the middle: step × (Count/2/step),
        // clamped. E.g. Count = 11, step = 3 gives index 3.
        if (bC != null && xs.Count > 0) bot.Add(new(xs[Math.Min(xs.Count - 1, step * (xs.Count / 2 / step))], -yv * 0.4, bC.Mk, bC.Lab));
        if (bBd != null) bot.Add(new(L / 2 - lb * 0.5, -t / 2 + a, bBd.Mk, bBd.Lab));
        d.TagRow(bot, -t / 2 - 10 * S);
        // With boundary zones the chain shows both zone widths, and only then is the overall
        // length dimensioned again.
        double[] ch = p["bien"] > 0 ? new[] { -L / 2, -L / 2 + lb, L / 2 - lb, L / 2 } : new[] { -L / 2, L / 2 };
        double dimY = -t / 2 - 24 * S;
        d.ChainH(ch, -t / 2, dimY);
        if (ch.Length > 2) d.DimH(-L / 2, L / 2, -t / 2, dimY - 7 * S);
        d.DimV(-t / 2, t / 2, -L / 2, -L / 2 - 8 * S);
        d.Title(0, dimY - 22 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    public static Dwg WallElev(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double L = p["L"], H = p["H"], hd = p["hd"], Htt = H - hd, a = p["a"], dv = p["dv"];
        double lap = BodyCalc.Lap(dv);
        // The support under the wall uses fixed sizes here, unlike the column's b-based ext and
        // fl.
        double fl = 120, ext = 300, yb = -fl - 250;
        d.L(-L / 2, 0, -L / 2, Htt, "BT"); d.L(L / 2, 0, L / 2, Htt, "BT");
        // With hd > 0 the beam is a rectangle spanning 300 beyond each face; otherwise only a line
        // at the top.
        if (hd > 0) d.R(-L / 2 - ext, Htt, L / 2 + ext, H, "BT");
        else d.L(-L / 2 - ext, H, L / 2 + ext, H, "BT");
        // kết cấu đỡ dưới chân vách
        d.L(-L / 2 - ext, 0, -L / 2, 0, "BT"); d.L(L / 2, 0, L / 2 + ext, 0, "BT");
        d.L(-L / 2 - ext, -fl, L / 2 + ext, -fl, "BT");
        d.L(-L / 2 - ext, -fl, -L / 2 - ext, 0, "BT"); d.L(L / 2 + ext, -fl, L / 2 + ext, 0, "BT");
        d.L(-L / 2, -fl, -L / 2, yb, "BT"); d.L(L / 2, -fl, L / 2, yb, "BT");
        d.Brk(-L / 2, L / 2, yb);
        double shR = Tcvn.Stagger ? Tcvn.StaggerShift(lap) : 0;
        double lapB = p["bien"] > 0 ? BodyCalc.Lap(p["db"]) : 0;
        // The stub above the wall must hold the longer of two lap projections: main bars with
        // their stagger, and boundary bars with theirs. Then 150 is added.
        double yUp = H + Math.Max(lap + shR, lapB + (Tcvn.Stagger ? Tcvn.StaggerShift(lapB) : 0)) + 150;
        d.L(-L / 2, H, -L / 2, yUp, "BT"); d.L(L / 2, H, L / 2, yUp, "BT");
        d.Brk(-L / 2, L / 2, yUp);
        if (p["bien"] > 0)
        {
            d.L(-L / 2 + p["lb"], 0, -L / 2 + p["lb"], Htt, "BT", "DASHED");
            d.L(L / 2 - p["lb"], 0, L / 2 - p["lb"], Htt, "BT", "DASHED");
        }
        // thép đứng: so le nối chồng
        var xs = BodyCalc.WallVerts(p);
        // Odd-index verticals start shR higher, so neighbouring laps are staggered.
        for (int i = 0; i < xs.Count; i++)
        {
            double x = xs[i], sh = i % 2 == 1 ? shR : 0;
            d.L(x, sh, x, H + lap + sh, "THEP");
            // Each starter bar is offset one bar diameter right of its vertical, so the two
            // overlapping bars show side by side over the lap.
            d.L(x + dv, yb, x + dv, lap + sh, "THEP");
        }
        var ebx = new List<double>(); var ety = new List<double>();
        if (p["bien"] > 0)
        {   // thép vùng biên + đai biên
            int nb = Math.Max(4, (int)p["nbN"]) / 2;
            double db = p["db"];
            double lapE = BodyCalc.Lap(db);
            double shE = Tcvn.Stagger ? Tcvn.StaggerShift(lapE) : 0;
            foreach (int s in new[] { -1, 1 })
            {
                // The boundary bars follow the same scheme with their own lap lapE and shift shE.
                double[] arr = Range(s * (L / 2 - a - p["dbd"] - db / 2), s * (L / 2 - p["lb"] + p["dbd"] + db / 2), nb);
                for (int j = 0; j < arr.Length; j++)
                {
                    double x = arr[j], sh = j % 2 == 1 ? shE : 0;
                    d.L(x, sh, x, H + lapE + sh, "THEP");
                    // Their starters are offset one db toward the wall centre, −s·db. Only the
                    // right end's x values are kept for the tag.
                    d.L(x - s * db, yb, x - s * db, lapE + sh, "THEP");
                    if (s > 0) ebx.Add(x);
                }
            }
            // Boundary ties run the full height H at spacing sbd, while the horizontal bars below
            // stop at the clear height Htt.
            for (double y = 50; y <= H - 49; y += p["sbd"])
            {
                ety.Add(y);
                d.L(-L / 2 + a, y, -L / 2 + p["lb"], y, "THEP");
                d.L(L / 2 - p["lb"], y, L / 2 - a, y, "THEP");
            }
        }
        var hy = new List<double>();
        for (double y = 50; y <= Htt - 49; y += p["sn"]) hy.Add(y);
        foreach (double y in hy) d.L(-L / 2 + a, y, L / 2 - a, y, "THEP");
        var bV = r.BarOf("v"); var bN = r.BarOf("n"); var bB = r.BarOf("b"); var bBd = r.BarOf("bd");
        double tx = L / 2 + ext + 4 * S;
        // The horizontal bars are tagged on those between 55% and 80% of Htt, falling back to the
        // first three.
        var tn = hy.Where(y => y > Htt * 0.55 && y < Htt * 0.8).ToList();
        if (tn.Count == 0) tn = hy.Take(3).ToList();
        d.StirrupTag(xs.Count > 1 ? (xs[^1] + xs[^2]) / 2 : L / 4, tn, tn[tn.Count / 2], tx, bN.Mk, bN.Lab);
        // The verticals are tagged on the last three positions.
        d.BarsTag(xs.Skip(Math.Max(0, xs.Count - 3)).ToList(), Htt * 0.3, tx, bV.Mk, bV.Lab);
        if (bB != null && ebx.Count > 0) d.BarsTag(ebx, Htt * 0.42, tx, bB.Mk, bB.Lab + " mỗi đầu");
        if (bBd != null && ety.Count > 0)
        {
            var tb = ety.Where(y => y > Htt * 0.08 && y < Htt * 0.2).ToList();
            if (tb.Count == 0) tb = ety.Take(3).ToList();
            d.StirrupTag(L / 2 - p["lb"] * 0.35, tb, tb[tb.Count / 2], tx, bBd.Mk, bBd.Lab);
        }
        double dx = -L / 2 - ext;
        // Uniq merges Htt and H when there is no beam.
        d.ChainV(new[] { 0, Htt, H, H + lap }.Uniq(), dx, dx - 8 * S);
        d.DimV(0, lap, -L / 2, -L / 2 - 6 * S);
        if (shR > 0) d.DimV(shR, shR + lap, -L / 2, -L / 2 - 6 * S);
        double[] ch = p["bien"] > 0 ? new[] { -L / 2, -L / 2 + p["lb"], L / 2 - p["lb"], L / 2 } : new[] { -L / 2, L / 2 };
        d.ChainH(ch, yb, yb - 8 * S);
        if (ch.Length > 2) d.DimH(-L / 2, L / 2, yb, yb - 15 * S);
        double ex = dx - 18 * S;
        // Levels are given at the wall base (cotChan) and at its top, cotChan + H/1000 in metres.
        d.Elev(ex, 0, p["cotChan"], -1);
        d.Elev(ex, H, p["cotChan"] + H / 1000, -1);
        double ys = Htt * 0.9;
        d.SecMark(-L / 2 - 2 * S, ys, -1, 0, "1", 0, 1);
        d.SecMark(L / 2 + 2 * S, ys, 1, 0, "1", 0, 1);
        d.Title(0, yb - 34 * S, "VÁCH " + it.Name + " (" + I(L) + "x" + I(p["t"]) + ")");
        return d;
    }

    // ===== lanh tô =====
    public static Dwg LtElev(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double L = p["L"], sup = p["g"], h = p["h"], a = p["a"];
        // The beam spans the opening plus bearing sup at each end; hw is the depth of the
        // supporting wall shown.
        double x0 = -L / 2 - sup, x1 = L / 2 + sup, hw = 350;
        d.R(x0, 0, x1, h, "BT");
        foreach (int s in new[] { -1, 1 })
        {   // tường đỡ hai đầu
            // Each support wall runs from the opening edge to 150 past the beam end, is hatched,
            // and is cut at −hw.
            double xa = s * (L / 2), xb = s * (L / 2 + sup + 150);
            var wp = Dwg.Rect(Math.Min(xa, xb), -hw, Math.Max(xa, xb), 0);
            d.P(wp, true, "BT"); d.Hatch(wp, "ANSI31", 0.6, 0, "HATCH");
            d.Brk(Math.Min(xa, xb), Math.Max(xa, xb), -hw);
        }
        // yT and yB are the centres of the top and bottom bars, each inset by cover plus stirrup.
        double yT = h - a - p["dd"] - p["d2"] / 2, yB = a + p["dd"] + p["d1"] / 2;
        var b1 = r.BarOf("1"); var b2 = r.BarOf("2"); var st = r.BarOf("st");
        // A stirrup of Type "S" is treated as open. Its legs rise only just over the bottom bar,
        // capped at h − a; closed stirrups reach h − a.
        bool open = st != null && st.Type == "S";
        if (b2 != null) d.L(x0 + a, yT, x1 - a, yT, "THEP");
        d.L(x0 + a, yB, x1 - a, yB, "THEP");
        var xs = new List<double>();
        for (double x = x0 + a + 50; x <= x1 - a - 49; x += p["sd"]) xs.Add(x);
        // Stirrups start 50 past the cover at the left end, are spaced sd, and stop at least 49
        // short of the right cover.
        foreach (double x in xs) d.L(x, a, x, open ? Math.Min(h - a, yB + p["d1"] / 2 + p["dd"]) : h - a, "THEP");
        var tags = new List<Co>();
        if (b2 != null) tags.Add(new(-L * 0.3, yT, b2.Mk, b2.Lab));
        tags.Add(new(-L * 0.05, yB, b1.Mk, b1.Lab));
        // The stirrup tag points at the third stirrup when more than three exist, otherwise at
        // −0.4·L.
        tags.Add(new(xs.Count > 3 ? xs[2] : -L * 0.4, open ? yB : h * 0.5, st.Mk, st.Lab));
        d.TagRow(tags, h + 10 * S);
        d.ChainH(new[] { x0, -L / 2, L / 2, x1 }, -hw, -hw - 8 * S);
        d.DimV(0, h, x0, x0 - 8 * S);
        d.SecMark(L * 0.3, h + 4 * S, 0, 1, "1", 1, 0);
        d.SecMark(L * 0.3, -4 * S, 0, -1, "1", 1, 0);
        d.Title(0, -hw - 26 * S, "LANH TÔ " + it.Name + " (" + I(p["b"]) + "x" + I(h) + ")");
        return d;
    }

    public static Dwg LtSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double b = p["b"], h = p["h"], a = p["a"], dd = p["dd"];
        d.R(-b / 2, 0, b / 2, h, "BT");
        var b1 = r.BarOf("1"); var b2 = r.BarOf("2"); var st = r.BarOf("st");
        bool open = st != null && st.Type == "S";
        // w is the clear width inside the stirrup legs. The bars are spread over w minus one bar
        // diameter, so their outer faces touch the legs.
        double w = b - 2 * a - 2 * dd;
        double[] xb = Spread(w - p["d1"], Math.Max(1, (int)p["n1"]));
        double[] xt = b2 != null ? Spread(w - p["d2"], Math.Max(1, (int)p["n2"])) : new double[0];
        double zt = h - a - dd - p["d2"] / 2, zb = a + dd + p["d1"] / 2;
        // An open stirrup is drawn as the hooked tie under the outermost bottom bars. A closed
        // hoop takes the top bar's diameter when there is one, otherwise the bottom bar's.
        if (open) TieH(d, xb.Min(), xb.Max(), zb, dd, p["d1"]);
        else d.Hoop(-b / 2 + a, a, b / 2 - a, h - a, dd, b2 != null ? p["d2"] : p["d1"]);
        foreach (double x in xt) d.Bar(x, zt, p["d2"]);
        foreach (double x in xb) d.Bar(x, zb, p["d1"]);
        if (b2 != null) d.GroupTag(xt.Select(x => pt(x, zt)).ToList(), h + 5 * S, b / 2 + 4 * S, b2.Mk, b2.Lab);
        d.GroupTag(xb.Select(x => pt(x, zb)).ToList(), -14 * S, b / 2 + 4 * S, b1.Mk, b1.Lab);
        // The stirrup callout goes to the tie's end beside the last bottom bar when open,
        // otherwise to the right leg at 60% of the height.
        d.CalloutsNear(new List<Co> { new(open ? xb.Max() + p["d1"] / 2 + dd : b / 2 - a, open ? zb + p["d1"] / 2 : h * 0.6, st.Mk, st.Lab) }, y => b / 2, 4, 7.5);
        d.DimH(-b / 2, b / 2, 0, -7 * S);
        d.DimV(0, h, -b / 2, -b / 2 - 7 * S);
        d.Title(0, -27 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    // ===== ô văng =====
    public static Dwg OvSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        // The beam depth hd is never less than the root thickness t1.
        double B = p["B"], t1 = p["t1"], t2 = p["t2"], bd = p["bd"], hd = Math.Max(p["hd"], t1), a = p["a"], neo = p["neo"];
        // có gờ chắn ở mép ngoài khi go > 0
        var poly = new List<double[]> { pt(-bd, 0), pt(B, 0), pt(B, -t2), pt(0, -t1), pt(0, -hd), pt(-bd, -hd) };
        // The outline tapers from t1 at the support face x = 0 to t2 at the tip x = B above a
        // bd-wide beam. With go > 0 an upstand of width bg and height hg is added at the tip.
        if (p["go"] > 0) poly = new List<double[]> { pt(-bd, 0), pt(B - p["bg"], 0), pt(B - p["bg"], p["hg"]), pt(B, p["hg"]), pt(B, -t2), pt(0, -t1), pt(0, -hd), pt(-bd, -hd) };
        d.P(poly, true, "BT");
        // The adjoining slab shows at least 250 past the larger of the beam width and the
        // anchorage neo. Its thickness is capped at 120.
        double fy = -Math.Max(bd, neo) - 250;
        d.L(fy, 0, -bd, 0, "BT"); d.L(fy, -Math.Min(t1, 120), -bd, -Math.Min(t1, 120), "BT"); d.L(fy, 0, fy, -Math.Min(t1, 120), "BT");
        // The wall under the beam is hatched 400 deep and cut there.
        var soil = Dwg.Rect(-bd, -hd - 400, 0, -hd); d.P(soil, true, "BT"); d.Hatch(soil, "ANSI31", 0.6, 0, "HATCH");
        d.Brk(-bd, 0, -hd - 400);
        var s1 = r.BarOf("1"); var s2 = r.BarOf("2");
        double y1 = -a - p["d1"] / 2;
        // The top bar is anchored neo into the adjoining slab, runs to the tip and turns down by
        // t2 − 2a, or not at all if that is negative.
        d.P(new List<double[]> { pt(-neo, y1), pt(B - a, y1), pt(B - a, y1 - Math.Max(0, t2 - 2 * a)) }, false, "THEP");
        double y2 = y1 - p["d1"] / 2 - p["d2"] / 2;
        // Distribution dots start 20 in from the tip bar end and step back every s2 to the beam's
        // far cover.
        var o2 = new List<double>(); for (double x = B - a - 20; x >= -bd + a; x -= p["s2"]) o2.Add(x);
        foreach (double x in o2) d.Bar(x, y2, p["d2"]);
        // The tag row rises by the upstand height hg when there is one.
        d.TagRow(new List<Co> { new(B * 0.35, y1, s1.Mk, s1.Lab), Co.Group(o2.Select(x => pt(x, y2)).ToList(), s2.Mk, s2.Lab) }, (p["go"] > 0 ? p["hg"] : 0) + 10 * S);
        double yBot = -hd - 400 - 8 * S;
        d.ChainH(new[] { -bd, 0, B }, -hd, yBot);
        d.DimH(-neo, 0, y1, y1 + (p["go"] > 0 ? p["hg"] : 0) + 20 * S);
        d.DimV(-t2, 0, B, B + 8 * S);
        d.Title(B / 3, yBot - 22 * S, "1 - 1 (" + it.Name + ")", "DÀY " + I(t1) + " (NGÀM) → " + I(t2) + " (MÉP)");
        return d;
    }

    // ===== sàn công xôn =====
    public static Dwg CxPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double Lx = p["Lx"], Ly = p["Ly"], bd = p["bd"], a = p["a"];
        // The anchorage past the axis is at least half the beam width, so top bars always reach
        // across the beam.
        double neo = Math.Max(p["neo"], bd / 2), h = bd / 2;
        double hole = 2.2 * S;
        // The slab runs from the beam face h to Lx; the beam from −h to h is dashed.
        d.R(h, 0, Lx, Ly, "BT"); d.R(-h, 0, h, Ly, "BT", "DASHED");
        d.L(-neo - 300, 0, -h, 0, "BT"); d.L(-neo - 300, Ly, -h, Ly, "BT");  // phần sàn phía trong
        d.L(-neo - 300, 0, -neo - 300, Ly, "BT", "DASHED");
        d.L(0, -10 * S, 0, Ly + 6 * S, "TRUC", "CENTER");
        d.AxisBubble(0, -10 * S - d.BubR, "A");
        var l1 = r.BarOf("x"); var l1s = r.BarOf("y"); var l2 = r.BarOf("bx"); var l2s = r.BarOf("by");
        // The top bars are drawn at 35% of Ly and the bottom bars at 70%, so their tags do not
        // collide.
        double ys1 = Ly * 0.35, ys2 = Ly * 0.70;
        double xd1 = h + (Lx - h) * 0.5, xd2 = h + (Lx - h) * 0.8;
        // Only the top bar reaches back to −neo, with ticks at both ends. The bottom bar below
        // starts inside the beam at −h + a.
        d.L(-neo, ys1, Lx - a, ys1, "THEPMB"); d.L(-neo, ys1, -neo, ys1 - hole, "THEPMB"); d.L(Lx - a, ys1, Lx - a, ys1 - hole, "THEPMB");
        d.L(xd1, a, xd1, Ly - a, "THEPMB", "DASHED");
        d.L(-h + a, ys2, Lx - a, ys2, "THEPMB");
        d.L(xd2, a, xd2, Ly - a, "THEPMB", "DASHED");
        d.Tag(h + (Lx - h) * 0.3, ys1, h + (Lx - h) * 0.3 + 4 * S, ys1 + 7 * S, l1.Mk, l1.Lab + " (lớp trên)");
        d.Tag(xd1, Ly * 0.15, xd1 + 4 * S, Ly * 0.15 + 6 * S, l1s.Mk, l1s.Lab + " (lớp trên)");
        d.Tag(h + (Lx - h) * 0.3, ys2, h + (Lx - h) * 0.3 + 4 * S, ys2 + 7 * S, l2.Mk, l2.Lab + " (lớp dưới)");
        d.Tag(xd2, Ly * 0.88, xd2 - 24 * S, Ly * 0.88 - 6 * S, l2s.Mk, l2s.Lab + " (lớp dưới)");
        double dimY = -10 * S - 2 * d.BubR - 4 * S;
        d.ChainH(new[] { -h, h, Lx }, 0, dimY);
        d.DimH(-neo, 0, Ly, Ly + 8 * S); d.DimV(0, Ly, Lx, Lx + 8 * S);
        d.SecMark(-neo - 300 - 3 * S, Ly / 2, -1, 0, "1", 0, 1);
        d.SecMark(Lx + 18 * S, Ly / 2, 1, 0, "1", 0, 1);
        d.Title(Lx / 2, dimY - 20 * S, "MẶT BẰNG THÉP SÀN " + it.Name + " (công xôn, dày " + I(p["t"]) + ")");
        return d;
    }

    public static Dwg CxSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double Lx = p["Lx"], bd = p["bd"], t = p["t"], a = p["a"];
        double neo = Math.Max(p["neo"], bd / 2), h = bd / 2;
        // The beam depth is at least t + 100, as in SlabSec.
        double yd = Math.Max(p["hdam"], t + 100);
        double x0 = -neo - 400;
        // Open polyline: the adjoining slab from x0, the cantilever to Lx, and the beam stem down
        // to −yd.
        d.P(new List<double[]> { pt(x0, 0), pt(Lx, 0), pt(Lx, -t), pt(h, -t), pt(h, -yd), pt(-h, -yd), pt(-h, -t), pt(x0, -t) }, false, "BT");
        d.L(x0, 0, x0, -t, "BT", "DASHED");
        d.L(0, -yd - 5 * S, 0, 5 * S, "TRUC", "CENTER");
        var l1 = r.BarOf("x"); var l1s = r.BarOf("y"); var l2 = r.BarOf("bx"); var l2s = r.BarOf("by");
        double y1 = -a - p["d1"] / 2;
        // The top bar turns down at the tip by t − 2a − d1.
        d.P(new List<double[]> { pt(-neo, y1), pt(Lx - a, y1), pt(Lx - a, y1 - (t - 2 * a) + p["d1"]) }, false, "THEP");
        // Crossing dots hang under the top bar every s2, from the tip back to 50 past the
        // anchorage end.
        var o1 = new List<double>(); for (double x = Lx - a - 20; x >= -neo + 50; x -= p["s2"]) o1.Add(x);
        foreach (double x in o1) d.Bar(x, y1 - p["d1"] / 2 - p["d2"] / 2, p["d2"]);
        // The bottom crossing dots sit on top of the bottom bar (yp2 = yp + dp), spaced sp from 50
        // past the beam face.
        double yp = -t + a + p["dp"] / 2, yp2 = yp + p["dp"];
        d.L(-h + a, yp, Lx - a, yp, "THEP");
        var oL = new List<double>(); for (double x = h + 50; x <= Lx - a - 20; x += p["sp"]) oL.Add(x);
        foreach (double x in oL) d.Bar(x, yp2, p["dp"]);
        d.TagRow(new List<Co> { new(Lx * 0.35, y1, l1.Mk, l1.Lab), Co.Group(o1.Select(x => pt(x, y1 - p["d1"] / 2 - p["d2"] / 2)).ToList(), l1s.Mk, l1s.Lab) }, 12 * S);
        d.TagRow(new List<Co> { new(Lx * 0.45, yp, l2.Mk, l2.Lab), Co.Group(oL.Select(x => pt(x, yp2)).ToList(), l2s.Mk, l2s.Lab) }, -yd - 12 * S);
        double yBot = -yd - 24 * S;
        d.ChainH(new[] { -h, h, Lx }, -yd, yBot);
        d.DimH(-neo, 0, 0, 24 * S);
        d.DimV(-t, 0, Lx, Lx + 8 * S);
        d.Title(Lx / 3, yBot - 20 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }

    // ===== cầu thang =====
    public static void StairPlanDraw(Dwg d, Dictionary<string, double> p, string name, bool detail)
    {
        double S = d.S;
        // StairGeo gives the full step count, the plan length Lb of the flight, the rise, the
        // total run and the slope angle.
        BodyCalc.StairGeo(p, out int nFull, out double Lb, out double rise, out double totRun, out double ang);
        double w = p["B"], lcn = p["Lcn"], bb = p["bb"], hc = p["khe"];
        bool turn = p["kieu"] == 1;
        d.R(0, -w / 2, Lb, w / 2, "MB");
        // Riser lines are drawn at every tread edge inside the flight, i = 1..nFull − 1.
        for (int i = 1; i < nFull; i++) d.L(i * bb, -w / 2, i * bb, w / 2, "BT");  // cạnh bậc
        // For a turning stair the landing and plan extend over both flights plus the gap khe.
        double rx = turn ? w / 2 + hc + w : w / 2;
        if (lcn > 0) d.R(Lb, -w / 2, Lb + lcn, rx, "MB");   // chiếu nghỉ
        // gx is the centre line of the second flight in y.
        double gx = w / 2 + hc + w / 2; double headl = 2.5 * S;
        // The walking line starts half a tread into flight 1. A turning stair goes to the landing
        // centre, across to flight 2's centre line, and back to half a tread from flight 2's far
        // end.
        var pts = new List<double[]> { pt(bb * 0.5, 0) };
        int nup = nFull;
        double lb2 = Lb;
        if (turn)
        {
            BodyCalc.StairGeo(BodyCalc.Flight2(p), out nup, out lb2, out _, out _, out _);
            d.R(Lb - lb2, w / 2 + hc, Lb, w / 2 + hc + w, "MB");
            // The second flight's treads are measured back from Lb toward x = 0.
            for (int i = 1; i < nup; i++) d.L(Lb - i * bb, w / 2 + hc, Lb - i * bb, w / 2 + hc + w, "BT");
            // The gap between the flights is marked along its centre line over the longer flight.
            if (hc > 0) d.L(Lb - Math.Max(Lb, lb2), w / 2 + hc / 2, Lb, w / 2 + hc / 2, "BT", "DASHED");
            pts.Add(pt(Lb + lcn * 0.5, 0)); pts.Add(pt(Lb + lcn * 0.5, gx)); pts.Add(pt(Lb - lb2 + bb * 0.5, gx));
        }
        else pts.Add(pt(Lb + Math.Max(lcn * 0.5, bb * 0.5), 0));
        d.P(pts, false, "KT");
        var e = pts[^1]; var u = pts[^2];
        // The last segment's unit direction orients the arrowhead. It has its tip at e and base
        // corners headl back and ±0.45·headl sideways; e.g. along +x the corners sit at (e.x −
        // 2.5·S, ±1.125·S).
        double vx = e[0] - u[0], vy = e[1] - u[1], vl = Math.Sqrt(vx * vx + vy * vy); vx /= vl; vy /= vl;
        d.P(new List<double[]> { e, pt(e[0] - headl * vx - headl * 0.45 * vy, e[1] - headl * vy + headl * 0.45 * vx), pt(e[0] - headl * vx + headl * 0.45 * vy, e[1] - headl * vy - headl * 0.45 * vx) }, true, "KT");  // mũi tên lên
        d.T(-1.2 * S, 0, "LÊN", 2.5, 'r', 'm', 0, "TEXT");
        // Without detail only the name and step count are written, as "n+m" for two flights, and
        // the method stops.
        if (!detail) { d.T(Lb * 0.5, -w / 2 - 1.2 * S, name + " (" + nFull + (turn ? "+" + nup : "") + " bậc)", 2.5, 'c', 't', 0, "TEXT"); return; }
        // kích thước + ghi chú bậc
        var chX = new List<double> { 0, Lb }; if (lcn > 0) chX.Add(Lb + lcn);
        // The horizontal chain covers the flight and, when present, the landing.
        d.ChainH(chX, -w / 2, -w / 2 - 10 * S);
        var chY = new List<double> { -w / 2, w / 2 }; if (turn) { chY.Add(w / 2 + hc); chY.Add(rx); }
        d.ChainV(chY, Lb + lcn, Lb + lcn + 10 * S);
        if (turn)
        {
            d.T(Lb * 0.5, -w / 2 - 1.5 * S, "VẾ 1: " + nFull + " bậc " + I(p["hb"]) + " x " + I(bb), 2.5, 'c', 't', 0, "TEXT");
            d.T(Lb - lb2 * 0.5, rx + 1.5 * S, "VẾ 2: " + nup + " bậc " + I(p["hb"]) + " x " + I(bb), 2.5, 'c', 'b', 0, "TEXT");
        }
        else d.T(Lb * 0.5, w / 2 + 1.5 * S, "VẾ 1: " + nFull + " bậc " + I(p["hb"]) + " x " + I(bb), 2.5, 'c', 'b', 0, "TEXT");
        // The landing label is rotated 90° and placed at 75% of the landing length.
        if (lcn > 0) d.T(Lb + lcn * 0.75, (rx - w / 2) / 2, "CHIẾU NGHỈ", 2.5, 'c', 'm', 90, "TEXT");
    }

    public static Dwg StairPlan(Mong it, Dictionary<string, double> p, Res r)
    {
        var d = new Dwg(G("sDet"));
        StairPlanDraw(d, p, it.Name, true);
        // The title is centred on bb·nb/2 and sits 28·S below the flight's lower edge.
        d.Title(p["bb"] * p["nb"] / 2, -p["B"] / 2 - 28 * d.S, "MẶT BẰNG THANG " + it.Name);
        return d;
    }

    public static Dwg StairElev(Mong it, Dictionary<string, double> p, Res r, int off)
    {
        // K adds off to a numeric key; e.g. off = 4 turns "1" into "5" for the second flight.
        string K(string k) => (int.Parse(k) + off).ToString();
        double S = G("sDet"); var d = new Dwg(S);
        BodyCalc.StairGeo(p, out int nFull, out double Lb, out double rise, out double totRun, out double ang);
        double hb = p["hb"], bb = p["bb"], t = p["t"], a = p["a"], lcn = p["Lcn"];
        // The flight rises along x·tan(ang) from the origin at the foot.
        double tn = Math.Tan(ang), cs = Math.Cos(ang), sn = Math.Sin(ang);
        // soff is the soffit height at x: the nosing line minus the slab thickness measured
        // vertically (t/cos). E.g. tan = 0.5, cos ≈ 0.894, t = 120 gives soff(0) ≈ −134.
        double soff(double x) => x * tn - t / cs;  // đáy bản thang
        double nTop = Lb + lcn, yLand = rise - t;
        // xi solves soff(x) = yLand, the point where the soffit meets the landing underside.
        // Without a landing the flight simply ends at Lb.
        double xi = lcn > 0 ? (yLand + t / cs) / tn : Lb;   // giao đáy bản thang với đáy chiếu nghỉ
        // The outline climbs the step sawtooth, crosses the landing top to nTop and drops to its
        // underside. It then returns along the soffit to x = 0.
        var upper = new List<double[]> { pt(0, 0) };
        for (int i = 0; i < nFull; i++)
        {
            upper.Add(pt(i * bb, (i + 1) * hb));
            if (i < nFull - 1) upper.Add(pt((i + 1) * bb, (i + 1) * hb));
        }
        upper.Add(pt(nTop, rise));
        if (lcn > 0) { upper.Add(pt(nTop, yLand)); upper.Add(pt(Math.Min(xi, nTop), yLand)); }
        else upper.Add(pt(Lb, soff(Lb)));
        upper.Add(pt(0, soff(0)));
        d.P(upper, true, "BT");
        // A 400 stub of the lower slab is shown left of the foot.
        d.L(-400, 0, 0, 0, "BT"); d.L(-400, soff(0), 0, soff(0), "BT"); d.L(-400, 0, -400, soff(0), "BT");
        var b1 = r.BarOf(K("1")); var b2 = r.BarOf(K("2")); var b3 = r.BarOf(K("3")); var b4 = r.BarOf(K("4"));
        // The bottom bar is anchored max(300, 30·d1) into the lower slab.
        double os = Math.Max(300, 30 * p["d1"]);
        double yt = a + p["d1"] / 2;
        // yF is the bottom bar line, parallel to the soffit and offset by cover plus half a bar
        // measured perpendicular, hence the division by cos.
        Func<double, double> yF = x => soff(x) + yt / cs;
        // thép chịu lực lớp dưới
        var main = new List<double[]> { pt(-os, soff(0) + yt), pt(0, yF(0)) };
        // With a landing the bar bends at xi and runs along the landing at the same cover to nTop
        // − a.
        if (lcn > 0) { main.Add(pt(xi, yLand + yt)); main.Add(pt(nTop - a, yLand + yt)); }
        else main.Add(pt(Lb - a, yF(Lb - a)));
        d.P(main, false, "THEP");
        // thép mũ hai đầu
        double lct = a + p["dm"] / 2;
        // yL is the top bar line below the nosing line, with cover measured perpendicular to the
        // slab.
        Func<double, double> yL = x => x * tn - lct / cs;
        // kCn, kM × totRun × cos(ang), is the plan extent of the foot cap from x = 0. kCd mirrors
        // it back from Lb for the upper cap.
        double kCn = p["kM"] * totRun * cs;
        double dmm = t - 2 * a;
        // The foot cap runs in from the lower slab, then turns down perpendicular to the slab by
        // dmm, using the (sin, −cos) direction.
        d.P(new List<double[]> { pt(-os, -lct), pt(0, yL(0)), pt(kCn, yL(kCn)), pt(kCn + dmm * sn, yL(kCn) - dmm * cs) }, false, "THEP");
        double kCd = Lb - kCn;
        var low = new List<double[]> { pt(kCd + dmm * sn, yL(kCd) - dmm * cs), pt(kCd, yL(kCd)), pt(Lb, yL(Lb)) };
        // With a landing the upper cap continues along the landing top to nTop − a and turns down
        // by dmm.
        if (lcn > 0) { low.Add(pt(Lb, rise - lct)); low.Add(pt(nTop - a, rise - lct)); low.Add(pt(nTop - a, rise - lct - dmm)); }
        d.P(low, false, "THEP");
        // thép phân bố
        var dist = new List<double[]>();
        // Dots spaced sp along the slope are sp·cos apart in plan, so x advances by that much on
        // the flight.
        double step = p["sp"] * cs;
        for (double x = 100; x < Math.Min(xi, Lb) - 50; x += step) dist.Add(pt(x, yF(x) + p["d1"] / 2 + p["dp"] / 2));
        // On the landing the dots return to plain sp spacing, starting one sp past xi.
        if (lcn > 0)
            for (double x = xi + p["sp"]; x < nTop - 50; x += p["sp"]) dist.Add(pt(x, yLand + yt + p["d1"] / 2 + p["dp"] / 2));
        foreach (var q in dist) d.Bar(q[0], q[1], p["dp"]);
        double ys = soff(0) - 18 * S;
        // The flight and landing dots are tagged as separate groups, both under bar "4" with the
        // offset applied.
        var flight = dist.Where(q => q[0] < Math.Min(xi, Lb)).ToList();
        var land = dist.Where(q => q[0] >= Math.Min(xi, Lb)).ToList();
        var tAll = new List<Co> { new(Lb * 0.45, yF(Lb * 0.45), b1.Mk, b1.Lab) };
        if (flight.Count > 0) tAll.Add(Co.Group(flight, b4.Mk, b4.Lab));
        if (land.Count > 0) tAll.Add(Co.Group(land, b4.Mk, b4.Lab));
        d.TagRow(tAll, ys);
        d.TagRow(new List<Co> { new(kCn * 0.5, yL(kCn * 0.5), b2.Mk, b2.Lab), new(lcn > 0 ? Lb + lcn * 0.4 : Lb - kCn * 0.4, lcn > 0 ? rise - lct : yL(Lb - kCn * 0.4), b3.Mk, b3.Lab) }, rise + 12 * S);
        // The step note is rotated by atan(hb/bb) in degrees to follow the nosings.
        d.T(Lb * 0.35, rise * 0.55 + 6 * S, nFull + " bậc " + I(hb) + " x " + I(bb), 2.5, 'l', 'b', Math.Atan2(hb, bb) * 180 / Math.PI, "TEXT");
        // kích thước
        double yD = ys - 12 * S;
        d.ChainH(lcn > 0 ? new[] { 0, Lb, nTop } : new[] { 0, Lb }, soff(0), yD);
        d.ChainV(new[] { 0, rise }, nTop, nTop + 10 * S);
        d.DimV(yLand, rise, nTop, nTop + 4 * S);
        // cắt 1-1 vuông góc bản thang
        double cx = Lb / 2, cy = cx * tn;
        // The two section marks face each other across the slab at mid-flight, along the slab
        // normal (−sin, cos). One sits above the nosings, one below the soffit.
        double bs = hb * cs + 5 * S;
        d.SecMark(cx - bs * sn, cy + bs * cs, -sn, cs, "1", 1, 0);
        d.SecMark(cx + (t / cs + 4 * S) * sn, soff(cx) - 4 * S * cs, sn, -cs, "1", 1, 0);
        // The title says flight 2 when off > 0, and flight 1 only for a two-flight stair.
        string tag = off > 0 ? " - VẾ 2" : (it.P["kieu"] == 1 ? " - VẾ 1" : "");
        d.Title(nTop / 2, yD - 22 * S, "VẾ THANG " + it.Name + tag + " (rộng " + I(p["B"]) + ", dày " + I(t) + ")");
        return d;
    }

    public static Dwg StairSec(Mong it, Dictionary<string, double> p, Res r)
    {
        double S = G("sDet"); var d = new Dwg(S);
        double B = p["B"], t = p["t"], a = p["a"];
        d.R(-B / 2, 0, B / 2, t, "BT");
        // Bars start 25 past the cover and are spaced s1 while at least 24 remain to the far
        // cover.
        var xs = new List<double>(); for (double x = -B / 2 + a + 25; x <= B / 2 - a - 24; x += p["s1"]) xs.Add(x);
        double yb = a + p["d1"] / 2;
        foreach (double x in xs) d.Bar(x, yb, p["d1"]);
        // The distribution bar lies directly on top of the main bars.
        double yp = yb + p["d1"] / 2 + p["dp"] / 2;
        d.L(-B / 2 + a, yp, B / 2 - a, yp, "THEP");
        // Keys "1" and "4" are used without an offset, so this section always labels the first
        // flight's bars.
        var p1 = r.BarOf("1"); var p2 = r.BarOf("4");
        d.GroupTag(xs.Select(x => pt(x, yb)).ToList(), -14 * S, B / 2 + 4 * S, p1.Mk, p1.Lab);
        d.CalloutsNear(new List<Co> { new(B / 2 - a - 30, yp, p2.Mk, p2.Lab) }, y => B / 2, 4, 7.5);
        d.DimH(-B / 2, B / 2, t, t + 8 * S);
        d.DimV(0, t, -B / 2, -B / 2 - 7 * S);
        d.Title(0, -28 * S, "1 - 1 (" + it.Name + ")");
        return d;
    }
}
