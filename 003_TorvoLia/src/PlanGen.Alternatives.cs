
/*
 * Generates candidate floor layouts for a townhouse plot and supports that search with related
 * helpers. Alts works level by level: for each level program it picks where the palette room and
 * WC go, builds a stair or core band for each core variant, then front and rear band sequences,
 * and combines them into FloorSpec alternatives. A level with no alternatives makes the whole
 * design null. The other helpers list the templates shown for a plot, size a U stair and count its
 * winders, list cumulative program cuts with costs, and check the order of units in a zone.
 */
namespace TorvoLia;

public static partial class PlanGen
{
    // Toàn bộ phương án xây được của một thiết kế (lưới × mẫu × lối xếp), hoặc null nếu lô hẹp quá
    static List<List<FloorSpec>>? Alts(PgOpt o, Variant v, double sw, double ls, double netW, bool stair)
    {
        var alts = new List<List<FloorSpec>>();
        var son = v.Sk == "I";
        // anW is netW - sw - 1100 - Ti clamped to 1300..1800. For example, netW 4500, sw 1000 and
        // Ti 200 give 2200, which becomes 1800; netW 3500 gives 1200, which becomes 1300.
        double core = netW < 3000 ? 900 : 1000, anW = Math.Max(1300, Math.Min(1800, netW - sw - 1100 - o.Ti)), wcW = 1600;
        var entry = v.Entry > 0;
        var side = v.LiftAt == "SIDE";
        var back = v.LiftAt == "BACK";
        // The stair needs sw + core, plus the CORE WC strip and wall if WcAt is CORE, plus the
        // side TM strip and wall if the lift is at the side. The -1 allows a 1 mm shortfall. For
        // example, sw 1000 and core 1000 with neither extra pass once netW is at least 1999.
        if (stair && netW < sw + core + (v.WcAt == "CORE" ? (son ? 1150 : anW) + o.Ti : 0) + (side ? wcW + o.Ti : 0) - 1) return null;
        // hố son: thang 1800 ngang qua
        const double stairRun = 1800;
        double skyA = ls - o.Ti - stairRun; // cạnh thang (nhà son)
        const double liftShaft = 1500;
        double liftA = ls - o.Ti - liftShaft;
        if (son && skyA < 1500) return null;
        // mainW is the width left beside the stair, less the side TM strip when the lift is at the
        // side. Core candidates are gated on it.
        double mainW = netW - sw - (side ? wcW + o.Ti : 0);
        { int li = 0, lastIdx = o.Levels.Count - 1; foreach (var prog in o.Levels) {
            bool bottom = li == 0, top = li == lastIdx;
            var f = new FloorSpec { Level = li + 1, Bottom = bottom, Top = top, Prog = prog,
                Title = prog.Tum ? $"MẶT BẰNG TUM" : $"MẶT BẰNG TẦNG {li + 1}",
                Height = bottom ? o.H1 : o.Hn };
            // pal is the extra room paired with the stair. It is WC when the level has at least
            // one WC beyond its ensuites: Wcs 3 with 2 ensuites leaves 1, so WC.
            int ens = EnsOf(prog);
            string pal = prog.Wcs - ens >= 1 ? "WC" : (prog.Tum || prog.Laundry ? "GIAT" : "KHO");
            var fl = new List<FloorSpec>();
            // With WcAt UNDR, only the ground floor keeps UNDR; upper floors try both REAR and
            // BAND.
            foreach (var wAt in v.WcAt != "UNDR" ? new[] { v.WcAt } : bottom ? new[] { "UNDR" } : new[] { "REAR", "BAND" })
            {
                // stUnder places pal under the stair on the ground floor, either for UNDR or for a
                // son plan with the WC at CORE. Every other CORE case becomes stCore.
                bool stUnder = stair && bottom && (wAt == "UNDR" || (son && wAt == "CORE")), stCore = wAt == "CORE" && !stUnder;
                // In a non-son plan, stCore takes the pal strip plus a wall out of the width
                // beside the stair.
                double mW = mainW - (stCore && !son ? anW + o.Ti : 0);
                // COR is always the first core variant. The others are added only when mW leaves
                // room for their minimum width.
                var cores = new List<string> { "COR" };
                if (stair && prog.Living && !prog.Tum)
                {
                    if (prog.Kitchen && !prog.KitchenSep && (wAt != "REAR" || pal != "WC") && mW >= liftShaft) cores.Add("BEP");
                    if (mW >= 2400 && (!stUnder || son)) cores.Add("KHACH");
                    if (son && prog.Kitchen && !prog.KitchenSep && (wAt != "REAR" || pal != "WC") && mW >= 2400) cores.Add("KB");
                }
                else if (stair && !son && !stCore)
                {
                    if (mW >= (pal == "WC" ? 1150 : 900)) cores.Add("SLOT");
                    if (prog.Worship && mW >= liftShaft) cores.Add("THOS");
                }
                if (stair && !prog.Living && !prog.Tum && mW >= VWcr) cores.Add("SHC");
                if (stair && prog.Tum && mW >= 900) cores.Add("AIR");
                foreach (var cv in cores)
                {
                    // f is one FloorSpec shared by every wAt and core variant. Its Core list is
                    // emptied and rebuilt here, so Copy and Cross only ever see the current
                    // variant's core bands.
                    f.Core.Clear();
                    // member is the unit placed beside the stair in this variant. For KB, member
                    // is KHACH and mSep is ANBEP, so a son plan can put one unit on each side of
                    // the stair.
                    string member = cv == "BEP" ? "ANBEP" : cv == "KHACH" || cv == "KB" ? "KHACH" : cv == "SLOT" ? pal : cv == "THOS" ? "THO" : cv == "SHC" ? "SHC" : cv == "AIR" ? "STHUONG" : "COR";
                    string mSep = cv == "KB" ? "ANBEP" : member;
                    if (stair && !son)
                    {
                        // When pal sits under the stair, the stair band is shortened to liftA, and
                        // the 1500-long thangwc band added below takes the rest.
                        double tgL = stUnder ? liftA : ls;
                        var tg = new Band("thang", tgL, tgL, tgL).C("THANG", sw, sw);
                        if (side) tg.C("TM", wcW, wcW);
                        if (stCore) tg.C(pal, anW, 900);
                        tg.C(member, -1, cv == "SLOT" ? (pal == "WC" ? 1150 : 900) : cv == "THOS" ? 1500 : cv == "SHC" ? 1700 : 900);
                        if (stUnder)
                        {
                            // Two half-width strips plus one wall fill sw. With sw 1000 and Ti
                            // 200, each half is 400.
                            double half = sw / 2 - o.Ti / 2;
                            var pl = new Band("thangwc", liftShaft, liftShaft, liftShaft).C("THANG", half, half).CU(pal, half, 700);
                            if (side) pl.C("TM", wcW, wcW);
                            pl.C(member == "ANBEP" || member == "KHACH" ? member : "COR", -1, ArriveI);
                            // Core bands are added in entry order. With an entry, the thangwc band
                            // comes before the stair band; without one, after it.
                            if (entry) { f.Core.Add(pl); f.Core.Add(tg); } else { f.Core.Add(tg); f.Core.Add(pl); }
                        }
                        else f.Core.Add(tg);
                        if (back) f.Core.Add(new Band("tm", wcW, wcW, wcW).C("TM", sw, wcW).C("COR", -1, 900));
                        if (v.Well)
                        {
                            var gi = new Band("gieng", liftShaft, liftShaft, liftShaft).C("GT", sw, sw);
                            if (wAt == "BACK") gi.C(pal, anW, 900);
                            gi.C("COR", -1, ArriveI);
                            f.Core.Add(gi);
                        }
                        else if (wAt == "BACK") f.Core.Add(new Band("wcsau", 1800, 1800, 1800).C(pal, sw, 900).C("COR", -1, ArriveI));
                    }
                    else if (stair)
                    {
                        // In a son plan the stair is split into two bands. nearM goes on the band
                        // added first when there is an entry and farM on the other, so a KB
                        // variant gets KHACH on one side and ANBEP on the other.
                        string nearM = entry ? member : mSep, farM = entry ? mSep : member;
                        var r1 = new Band("thang", skyA, skyA, skyA).C("THANG", sw, sw).C(nearM, -1, 900);
                        var r2 = new Band("thangcao", stairRun, stairRun, stairRun);
                        if (stUnder) r2.CU(pal, sw, sw).C(farM, -1, 900);
                        else if (stCore) r2.C("THANG", sw, sw).C("COR", core, 900).C(pal, -1, 1150);
                        else r2.C("THANG", sw, sw).C(farM, -1, 900);
                        if (entry) { f.Core.Add(r1); f.Core.Add(r2); } else { f.Core.Add(r2); f.Core.Add(r1); }
                        if (back) f.Core.Add(new Band("tm", wcW, wcW, wcW).C("TM", wcW, wcW).C("COR", -1, 900));
                        if (v.Well) f.Core.Add(new Band("gieng", VWcrD, VWcrD, VWcrD).C("COR", sw + core, 900).C("GT", -1, 1100));
                    }
                    var fronts = new List<List<Band>>();
                    var rears = new List<List<Band>>();
                    var reBias = new List<double>();
                    var fBBias = new List<double>();
                    // nsBed, thoUsed and shcUsed are set inside the front loop and stay set for
                    // all later front variants and for every rear built for this core variant.
                    // shcUsed already starts true when the core itself holds SHC.
                    bool snSlave = false, nsBed = false, thoUsed = false, shcUsed = cv == "SHC";
                    var frontUs = new List<string>();
                    if (prog.Living)
                    {
                        // snSlave is set on a ground-floor living level when the front setback is
                        // too shallow for the parking asked: under 5200 for Park 2 or under 2400
                        // for Park 1. Parking then moves inside the house, for example with Park 1
                        // and a 2000 front setback.
                        snSlave = bottom && (prog.Park == 2 && o.Front < 5200 || prog.Park == 1 && o.Front < 2400);
                        if (cv == "KHACH" || cv == "KB") frontUs.Add("VAO");
                        else
                        {
                            frontUs.Add("XE");
                            if (snSlave && prog.Park == 1) frontUs.Add("KHACHXE");
                        }
                    }
                    else
                    {
                        frontUs.Add("BAL");
                        if (prog.Balcony && !prog.Tum) frontUs.Add("NOBAL");
                        // Beds > 0 is already required, so the last test is true unless the level
                        // has both Worship and Tum.
                        if (ens > 0 && prog.Beds > 0 && (!prog.Worship || !prog.Tum && prog.Beds != 0))
                        {
                            frontUs.Add("BALWCR");
                            if (prog.Balcony && !prog.Tum) frontUs.Add("NOBALWCR");
                        }
                    }
                    foreach (var fU in frontUs)
                    {
                        var fm = new List<Band>();
                        double fBias = 0;
                        if (bottom && o.Front > 0) fm.Add(Out(new Band("san", o.Front, o.Front, o.Front).C("SAN", -1, 0)));
                        if (!bottom && o.Front > 0)
                        {
                            double td = prog.Balcony && !prog.Tum && !prog.Living && !fU.StartsWith("NOBAL") ? Math.Max(0, o.Front - 1200) : o.Front;
                            if (td >= 100) fm.Add(Out(new Band("thongt", td, td, td).C("THONG", -1, 0)));
                        }
                        if (prog.Tum || prog.Terrace) fm.Add(Air(new Band("sthuong", 1200, 3000, 30000).C("STHUONG", -1, 0), 4));
                        if (prog.Living)
                        {
                            if (fU == "XE" && snSlave)
                            {
                                if (prog.Park == 2) fm.Add(new Band("xe", 5200, 5500, 6200).C("GARA", -1, 2600));
                                else fm.Add(new Band("xe", 2400, 2800, 3500).C("XE", -1, 0));
                            }
                            if (fU == "VAO")
                            {
                                if (prog.Park == 2 && o.Front < 5200) fm.Add(new Band("xe", 5200, 5500, 6200).C("GARA", -1, 2600));
                                else if (snSlave) fm.Add(new Band("xe", 2400, 2800, 3500).C("XE", -1, 0));
                                else fm.Add(new Band("vao", 1500, 2000, 3500).C("XE", -1, 0));
                            }
                            else if (fU == "KHACHXE")
                            {
                                bool shortL = o.D < 10000;
                                // For a lot at least 10000 deep, the preferred depth is the larger
                                // of 5000 and 24e6 / netW: netW 4000 gives 6000. A lot under 10000
                                // deep gets 3300..4200. The shared KHACH/parking front adds 2 to
                                // the front bias.
                                fm.Add(new Band("khachxe", shortL ? 3300 : 4200, shortL ? 4200 : Math.Max(5000, 24e6 / netW), 8500).C("KHACH", -1, 2400));
                                fBias += 2;
                            }
                            else fm.Add(new Band("khach", 3300, Math.Max(3600, 18e6 / netW), 7500).C("KHACH", -1, 2400));
                        }
                        else
                        {
                            if (prog.Balcony && !prog.Tum && !fU.StartsWith("NOBAL"))
                            {
                                var bc = Out(new Band("bancong", 1200, 1200, 1400).C("BAL", -1, 0));
                                bc.Wt = 0.2;
                                fm.Add(bc);
                            }
                            // Variants without the balcony are kept but biased by 3.
                            if (fU.StartsWith("NOBAL")) fBias += 3;
                            string? fr = null;
                            // A THOS core already holds THO, so the front room is PN or SHC.
                            // Otherwise THO comes first when the level is Tum, has no beds or is
                            // the top level; then PN, SHC and a remaining THO.
                            if (cv == "THOS")
                            {
                                if (prog.Beds > 0) { fr = "PN"; nsBed = true; }
                                else if (prog.Family && !shcUsed) { fr = "SHC"; shcUsed = true; }
                            }
                            else if (prog.Worship && (prog.Tum || prog.Beds == 0 || top)) { fr = "THO"; thoUsed = true; }
                            else if (prog.Beds > 0) { fr = "PN"; nsBed = true; }
                            else if (prog.Family && !shcUsed) { fr = "SHC"; shcUsed = true; }
                            else if (prog.Worship) { fr = "THO"; thoUsed = true; }
                            if (fr == "THO") fm.Add(new Band("tho", 2700, 3300, 4200).C("THO", -1, 2400));
                            else if (fr == "PN") fm.Add(new Band("pntruoc", 3000, Math.Max(3600, 15e6 / netW), 5800).C("PN", -1, 2400));
                            else if (fr == "SHC") fm.Add(new Band("shc", 2400, 3200, 5500).C("SHC", -1, 2400));
                            // The ensuite band in front is added only when the front room is a
                            // bedroom.
                            if (fU.EndsWith("WCR") && fr == "PN") fm.Add(new Band("wcr", 1600, 1800, 2200).C("WCR", liftShaft, 1150).CE("PN", -1, 900));
                        }
                        if (stair && entry && !prog.Living)
                        {
                            if (prog.Family && !shcUsed) fm.Add(new Band("shc", 2400, 3200, 5500).C("SHC", -1, 0));
                            else fm.Add(new Band("sanh", 1000, 1200, 1400).C("HALL", -1, 0));
                        }
                        // fronts and fBBias, and later rears and reBias, stay index-aligned. Their
                        // biases are summed per combination.
                        fronts.Add(fm); fBBias.Add(fBias);
                    }
                    // A bedroom placed in front removes one bed and one ensuite from what the rear
                    // must hold, floored at 0 ensuites.
                    int nBeds = prog.Beds - (nsBed ? 1 : 0), nWcr = Math.Max(0, ens - (nsBed ? 1 : 0));
                    bool rearBig = bottom && o.Rear > 0 || prog.Tum;
                    foreach (var rW in new[] { 0, 1 })
                    foreach (var rC in new[] { 0, 1 })
                    {
                        if (rW == 1 && (o.Rear > 0 || prog.Tum || cv == "SLOT" || cv == "THOS")) continue;
                        if (rC == 1 && nWcr == 0) continue;
                        var rm = new List<Band>();
                        double bias = 0;
                        if (stair && !entry) rm.Add(new Band("sanhsau", 1100, 1200, 1400).C("HALL", -1, 0));
                        bool wcMod = rW == 1 || rearBig;
                        if (prog.Living)
                        {
                            // On a living level with a rear yard or logia, bedrooms go after the
                            // kitchen instead of before it.
                            bool sn = wcMod && nBeds > 0;
                            if (nBeds > 0 && !sn)
                            {
                                // These bedrooms share the width with a corridor, so their depth
                                // is taken from netW - core - Ti. netW 4000, core 1000 and Ti 200
                                // give 11e6 / 2800 ≈ 3929, above the 3300 floor.
                                for (int i = 0; i < nBeds; i++) rm.Add(new Band("pn" + i, 3000, Math.Max(3300, 11e6 / (netW - core - o.Ti)), 4500).C("PN", -1, 2400).C("COR", core, 900));
                            }
                            bool anOut = wAt == "REAR" && !sn;
                            if (prog.Kitchen && cv != "BEP" && cv != "KB")
                            {
                                if (!prog.KitchenSep)
                                {
                                    var an = new Band("anbep", 2700, Math.Max(3600, 16e6 / netW), 6500).C("ANBEP", -1, 2400);
                                    // The kitchen carries the corridor when bedrooms follow it, or
                                    // the pal strip when the WC is at REAR.
                                    if (sn) an.C("COR", core, 900); else if (anOut) an.C(pal, anW, 1150);
                                    rm.Add(an);
                                }
                                else
                                {
                                    rm.Add(new Band("an", 2700, 3300, 4500).C("AN", -1, 2400));
                                    var bp = new Band("bep", 2400, 2800, 4000).C("BEP", -1, 1800);
                                    if (sn) bp.C("COR", core, 900); else if (anOut) bp.C(pal, anW, 1150);
                                    rm.Add(bp);
                                }
                            }
                            if (sn)
                            {
                                for (int i = 0; i < nBeds; i++)
                                {
                                    bool last = i == nBeds - 1;
                                    var pb = new Band("pncuoi" + i, 3000, Math.Max(3300, 11e6 / netW), 4500).C("PN", -1, 2400);
                                    if (!last) pb.C("COR", core, 900);
                                    else if (rC == 1 || wAt == "REAR") pb.C(rC == 1 ? "WCR" : pal, anW, 1150);
                                    rm.Add(pb);
                                }
                            }
                        }
                        else
                        {
                            if (prog.Worship && !thoUsed && cv != "THOS") rm.Add(new Band("tho", 2700, 3300, 4200).C("THO", -1, 2400).C("COR", core, 900));
                            for (int i = 0; i < nBeds; i++)
                            {
                                bool lastB = i == nBeds - 1, lastopen = lastB && (wAt != "BAND" || pal != "WC") && !prog.Kitchen && !prog.Laundry && !prog.Store;
                                // With rC, each of the first nWcr bedrooms is preceded by its own
                                // ensuite band.
                                if (rC == 1 && i < nWcr) rm.Add(new Band("wcr" + i, wcW, 1800, 2200).C("WCR", liftShaft, 1150).CE("PN", -1, 900));
                                var pb = new Band("pnsau" + i, 3000, Math.Max(3300, 12e6 / (lastopen ? netW : netW - core - o.Ti)), 5500).C("PN", -1, 2400);
                                if (!lastopen) pb.C("COR", core, 900);
                                else if (wAt == "REAR" && pal == "WC") pb.C("WC", anW, 1150);
                                rm.Add(pb);
                            }
                            if (prog.Kitchen) rm.Add(new Band("anbep", 2700, Math.Max(3300, 14e6 / netW), 6000).C("ANBEP", -1, 2400));
                        }
                        if (wAt == "BAND" && pal == "WC")
                        {
                            rm.Add(prog.Laundry || prog.Store
                                ? new Band("wcgiat", 1800, VWcrD, 2400).C("WC", anW + 200, 1150).C(prog.Laundry ? "GIAT" : "KHO", -1, 900)
                                : new Band("wcgiat", wcW, 1800, 2200).C("WC", -1, 1150));
                        }
                        else if (prog.Laundry || prog.Store)
                        {
                            // SLOT and THOS variants get no separate laundry or store band here.
                            if (cv != "SLOT" && cv != "THOS")
                            {
                                var eq = new Band("giat", 1500, 1800, 2400);
                                if (prog.Laundry) eq.C("GIAT", -1, 1200);
                                if (prog.Store) eq.C("KHO", prog.Laundry ? 1200 : -1, 900);
                                rm.Add(eq);
                            }
                        }
                        int rdCount = rm.Count;
                        if (stair && rdCount == 0 && rW == 0 && rC == 0 && o.Rear == 0)
                        {
                            rears.Add(new List<Band>()); reBias.Add(bias + 2);
                        }
                        if (cv == "SLOT" && !(prog.Tum && pal == "GIAT")) continue;
                        if (cv == "THOS") continue;
                        // rear: last band must be Out-side
                        if (bottom)
                        {
                            if (o.Rear > 0) rm.Add(Out(new Band("sansau", o.Rear, o.Rear, o.Rear).C("SANSAU", -1, 0)));
                            else if (rW == 1) rm.Add(OutAir(new Band("sansau", 1200, VWcrD, 4000).C("SANSAU", -1, 0), 1.0));
                        }
                        else if (prog.Tum) rm.Add(Air(new Band("phoi", 1200, 3000, 30000).C("PHOI", -1, 0), 4));
                        else if (o.Rear > 0) rm.Add(Out(new Band("thong", o.Rear, o.Rear, o.Rear).C("THONG", -1, 0)));
                        else if (rW == 1) rm.Add(top || prog.Laundry ? OutAir(new Band("logia", 1200, 1500, 4000).C("PHOI", -1, 0), 1.0) : OutAir(new Band("logia", 1000, 1200, 1500).C("BAL", -1, 0), 1.0));
                        // Fallback end band when nothing was added, so a rear never ends without a
                        // closing band.
                        if (bottom && rm.Count == 0) rm.Add(OutAir(new Band("sansau", 1200, VWcrD, 3000).C("SANSAU", -1, 0), 4));
                        else if (rm.Count == 0) rm.Add(top || prog.Laundry ? Air(new Band("phoi", 1200, 3000, 30000).C("PHOI", -1, 0), 4) : OutAir(new Band("logia", 1000, 1200, 1500).C("BAL", -1, 0), 1.0));
                        // When the last rear band is not Out, its weight is raised to at least 3.
                        if (!rm.Last().Out && rm.Last().Wt < 2) rm.Last().Wt = 3;
                        rears.Add(rm); reBias.Add(bias);
                    }
                    if (!stair)
                    {
                        // With no stair, every front variant is paired with every rear variant.
                        // Rear bands are appended to sp.Front after the front bands, and the two
                        // biases are added.
                        for (int a = 0; a < fronts.Count; a++)
                        for (int b = 0; b < rears.Count; b++)
                        {
                            var sp = Copy(f);
                            sp.Front.AddRange(fronts[a]); sp.Front.AddRange(rears[b]);
                            sp.Bias = fBBias[a] + reBias[b];
                            fl.Add(sp);
                        }
                    }
                    else Cross(fl, f, fronts, rears, fBBias, reBias);
                }
            }
            // One level that produces no layout rejects the whole design.
            if (fl.Count == 0) return null;
            alts.Add(fl);
            li++;
        } }
        return alts;
    }

    /// <summary>
    /// Unknown template letters map to an empty string.
    /// </summary>
    public static string TplName(string t) => t switch
    {
        "A" => "Mẫu A: thang cuối nhà",
        "B" => "Mẫu B: thang U giữa nhà",
        "C" => "Mẫu C: thang U quay ngang, 2 WC kẹp thang",
        "D" => "Mẫu D: thang bộ chạy cạnh thang máy, sảnh giữa",
        "E" => "Mẫu E: thang U + WC cạnh thang, hành lang một bên",
        "F" => "Mẫu F: thang thẳng dọc tường",
        "G" => "Mẫu G: thang bộ bao quanh thang máy",
        "H" => "Mẫu H: thang U cạnh phòng (lô nông / rộng)",
        _ => "",
    };

    // Các mẫu đang được sinh ra cho lô này (UI hiển thị)
    static List<string> TplsFor(PgOpt o, double netW, bool stair, bool lift)
    {
        var r = new List<string>();
        if (!stair) return r;
        // along is the depth left after the front and rear setbacks.
        double along = o.D - o.Front - o.Rear;
        // With a lift, only D, C and G are offered, by width: netW 4000 yields D and C.
        if (lift) { if (netW >= 3900) r.Add("D"); if (netW >= 3300) r.Add("C"); if (netW >= 4500) r.Add("G"); return r; }
        // Example without a lift: netW 4000 and along 12000 give A, B and C. E needs netW 4200, F
        // needs along 16000, and H needs netW 4300.
        if (along <= 15500 && netW < 6200) r.Add("A");
        if (netW < 4600 && along >= 10500) r.Add("B");
        if (netW >= 3300) { r.Add("C"); if (netW >= 4200 && along >= 14000) r.Add("E"); }
        if (netW >= 2800 && along >= 16000) r.Add("F");
        if (netW >= 4300 && along <= 15000) r.Add("H");
        return r;
    }

    // Thang chữ U trên mỗi tầng: số bậc mỗi vế giới hạn theo bề ngang lô.
    // Ô = 260 (tiêu chuẩn VN). false nếu không xếp nổi 3 bậc mỗi vế.
    static bool UtSize(PgOpt o, double netW, out double across, out double along)
    {
        const double cell = 260, clear = 1100;
        double d1 = o.Flight;
        // along is 2 × flight + 400 rounded up to 50: a flight of 1000 gives 2400.
        along = Math.Ceiling((2 * d1 + 400) / 50) * 50;
        // perSide is the number of 260 treads that fit across after the 1100 clearance and one
        // flight width. netW 4000 with a flight of 1000 gives floor(1900 / 260) = 7.
        int perSide = (int)Math.Floor((netW - clear - d1) / cell);
        int stairs = Math.Max(OddRisers(o.H1), OddRisers(o.Hn)) - 1;
        // The cap keeps perSide ≤ (stairs - 2) / 2 by integer division. If OddRisers returns 21
        // for both heights, stairs is 20 and the cap is 9, so 7 stays.
        perSide = Math.Min(perSide, (stairs - 3 + 1) / 2);
        // across is set before any false return, so callers get both out values either way. 7 ×
        // 260 + 1000 = 2820.
        across = Math.Ceiling((perSide * cell + d1) / 10) * 10;
        if (perSide < 3) return false;
        // The risers left for the turn, at least 3, may not exceed 9 at either storey height. In
        // the example, 21 - 1 - 14 = 6 passes.
        foreach (double h in new[] { o.H1, o.Hn }) if (Math.Max(3, OddRisers(h) - 1 - 2 * perSide) > 9) return false;
        return true;
    }

    static int UtWinders(double h, double across, double flight)
    {
        // perSide is recovered from across by rounding: (2820 - 1000) / 260 = 7. The result, at
        // least 3, matches the check in UtSize.
        int perSide = (int)Math.Round((across - flight) / 260);
        return Math.Max(3, OddRisers(h) - 1 - 2 * perSide);
    }

    // Các bước cắt giảm chương trình một tầng, chi phí cộng dồn
    static List<ProgCut> ProgCuts(PgOpt o, int li)
    {
        var o0 = o.Levels[li];
        int on = o.Levels.Count;
        var outs = new List<ProgCut>();
        var cur = o0.Clone();
        var what = new List<string>();
        double cost = 0;
        // The first entry is the uncut program with zero cost. Each later entry holds every cut so
        // far, its summed cost and the list of what was removed, in the order the checks below
        // run.
        outs.Add(new ProgCut { L = cur.Clone() });
        Action<string, double> add = (w, c) =>
        {
            what.Add(w); cost += c;
            var pc = new ProgCut { L = cur.Clone(), Cost = cost };
            pc.What.AddRange(what);
            outs.Add(pc);
        };
        if (cur.Family && !cur.Living) { cur.Family = false; add("phòng sinh hoạt chung", 80); }
        if (cur.Store && !cur.Tum) { cur.Store = false; add("kho", 30); }
        if (cur.KitchenSep) { cur.KitchenSep = false; add("bếp riêng (thành bếp + ăn liền)", MissSep); }
        if (cur.Balcony) { cur.Balcony = false; add("ban công", 30); }
        if (cur.Terrace && !cur.Tum) { cur.Terrace = false; add("sân thượng", MissTerr); }
        // Extra WCs are those beyond max(1, Beds). Wcs 4 with Beds 2 removes 2 at a cost of 300.
        if (cur.Wcs > Math.Max(1, cur.Beds)) { int n = cur.Wcs - Math.Max(1, cur.Beds); cur.Wcs -= n; add($"{n} WC thừa", 150 * n); }
        if (EnsOf(cur) > 0) { int n = EnsOf(cur); cur.NoEns = true; add("WC riêng (thành WC chung)", MissEns * n); }
        if (cur.Worship && !cur.Tum && o.Levels.Where((x, i) => i != li).Any(x => x.Worship)) { cur.Worship = false; add("phòng thờ (đã có ở tầng khác)", 150); }
        // Laundry is dropped only below the top level.
        if (cur.Laundry && !cur.Tum && li < on - 1) { cur.Laundry = false; add("chỗ giặt (đưa lên tầng trên)", 80); }
        if (cur.Living && cur.Park == 2) { cur.Park = 1; add("gara ô tô (thành để xe máy)", MissGara); }
        // Up to two bedrooms are removed, keeping at least one on a non-living level. Wcs is cut
        // to beds + 1 on a living level or beds otherwise, but never below 1 while beds remain or
        // the level is living. Example with Beds 3 and Wcs 3 on a non-living level: each step
        // drops one bed and one WC, at 550 each.
        for (var k = 0; k < 2 && cur.Beds > (cur.Living ? 0 : 1); k++) { cur.Beds--; var wb = cur.Wcs; cur.Wcs = Math.Max((cur.Beds > 0 || cur.Living) ? 1 : 0, Math.Min(cur.Wcs, cur.Beds + (cur.Living ? 1 : 0))); add($"1 phòng ngủ", 400 + 150 * (wb - cur.Wcs)); }
        // These Tum-only cuts follow the bedroom cuts. Store and terrace on non-Tum levels were
        // already handled above.
        if (cur.Tum && cur.Store) { cur.Store = false; add("kho", 30); }
        if (cur.Tum && cur.Terrace) { cur.Terrace = false; add("sân thượng", MissTerr); }
        if (cur.Tum && cur.Wcs > 0) { int n = cur.Wcs; cur.Wcs = 0; add("WC", 150 * n); }
        if (cur.Tum && cur.Laundry) { cur.Laundry = false; add("chỗ giặt", 80); }
        if (cur.Worship) { cur.Worship = false; add("phòng thờ", MissTho); }
        return outs;
    }

    static bool UWalk(string u) => u == "SHC" || u == "ANBEP" || u == "KHACH" || u == "SHCW" || u == "ANBEPW" || u == "SHCF" || u == "XE" || u == "GARA" || u == "KHACHXE" || u == "KB";
    /// <summary>
    /// Variant unit codes are folded to their base code before zone checks.
    /// </summary>
    static string UMain(string u) => (u == "PNE" || u == "PNW" || u == "PNEo" || u == "PP") ? "PN" : u == "ANSEP" ? "AN" : u == "SHCW" || u == "SHCF" ? "SHC" : u == "ANBEPW" ? "ANBEP" : u == "KHACHXE" || u == "KB" ? "KHACH" : u;
    /// <summary>
    /// s lists the units of a zone in order. SHC, SHCW and GK must be first or last; KHACH must be
    /// first; THO, SHCF and PP must be last; and two WCs may not be adjacent. For example,
    /// ["KHACH", "WC", "WC"] fails.
    /// </summary>
    static bool ZoneOk(List<string> s, bool front, bool upper)
    {
        int n = s.Count;
        for (int i = 0; i < n; i++)
        {
            var z = s[i]; bool first = i == 0, last = i == n - 1;
            if ((z == "SHC" || z == "SHCW" || z == "GK") && !(first || last)) return false;
            if (z == "KHACH" && !first) return false;
            if ((z == "THO" || z == "SHCF" || z == "PP") && !last) return false;
            if (z == "WC" && i > 0 && s[i - 1] == "WC") return false;
        }
        // A non-empty upper-floor front zone must end with a PN, THO or SHC unit after folding
        // with UMain. An empty zone passes.
        if (front && upper && n > 0 && UMain(s[n - 1]) is not ("PN" or "THO" or "SHC")) return false;
        return true;
    }
}
