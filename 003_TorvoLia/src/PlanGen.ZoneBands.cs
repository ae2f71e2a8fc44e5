/*
 * Turns a multiset of unit keys into front/rear zone splits, and one zone's key sequence into a
 * list of Band rows. ZoneSplits builds the candidate orderings with Perms and SubSets and keeps
 * only those ZoneOk accepts. ZoneBands walks the keys in order and emits one or more bands per
 * key, mostly through RoomBand. Where several layouts are possible, it keeps the first candidate
 * that the room predicate accepts and otherwise falls back to the first candidate. An optional
 * owner list records which key produced each band.
 */
namespace TorvoLia;
public static partial class PlanGen
{
    /// <summary>
    /// Collects every distinct ordering of a multiset; an empty pool yields one empty ordering. For
    /// example, [A,A,B] yields AAB, ABA and BAA, not six.
    /// </summary>
    private static void Perms(List<string> pool, List<string> cur, List<List<string>> outp)
    {
        if (pool.Count == 0) { outp.Add(new List<string>(cur)); return; }
        // Iterates a distinct snapshot, so each value is tried once per position. The pool is
        // changed inside the loop but is restored as a multiset afterwards, though possibly in a
        // different order.
        foreach (var b in pool.Distinct().ToList())
        { pool.Remove(b); cur.Add(b); Perms(pool, cur, outp); cur.RemoveAt(cur.Count - 1); pool.Add(b); }
    }
    /// <summary>
    /// Enumerates every sub-multiset of at most m items. Each kind carries its key and how many
    /// copies exist.
    /// </summary>
    private static void SubSets(List<KeyValuePair<string, int>> kinds, int i, int m, List<string> cur, List<List<string>> outp)
    {
        if (i == kinds.Count) { outp.Add(new List<string>(cur)); return; }
        // Takes a copies of kind i, bounded by both its count and the size limit. For {A:2, B:1}
        // with m=2, this gives [], [B], [A], [A,B] and [A,A].
        for (int a = 0; a <= kinds[i].Value && cur.Count + a <= m; a++)
        { for (int t = 0; t < a; t++) cur.Add(kinds[i].Key); SubSets(kinds, i + 1, m, cur, outp); for (int t = 0; t < a; t++) cur.RemoveAt(cur.Count - 1); }
    }
    /// <summary>
    /// Returns every split that ZoneOk accepts on each non-empty side it checks.
    /// </summary>
    private static List<ZSplit> ZoneSplits(List<string> units, bool allFront, bool living, bool upper, bool tum, double dh)
    {
        var outp = new List<ZSplit>();
        // In these modes all units go to a single side, Front when allFront is set and Rear
        // otherwise. Every ordering of them is tried.
        if (allFront || living)
        { var fr = new List<List<string>>(); Perms(units.ToList(), new(), fr);
          foreach (var f in fr) if (ZoneOk(f, allFront, upper)) outp.Add(new ZSplit { Front = allFront ? f : new List<string>(), Rear = allFront ? new List<string>() : f });
          return outp; }
        // The front holds at most 3 units when dh is at least 19000, otherwise at most 2, and
        // never more than the number of units.
        int mx = Math.Min(units.Count, dh >= 19000 ? 3 : 2);
        var kinds = units.GroupBy(x => x).Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).ToList();
        var subs = new List<List<string>>(); SubSets(kinds, 0, mx, new(), subs);
        foreach (var s in subs)
        {
            // An empty front is skipped unless tum is set or there are no units at all.
            if (s.Count == 0 && !tum && units.Count > 0) continue;
            var rest = units.ToList(); foreach (var x in s) rest.Remove(x);
            var F = new List<List<string>>(); var Rr = new List<List<string>>();
            Perms(s.ToList(), new(), F); Perms(rest, new(), Rr);
            // Forms the cross product of valid front orderings and valid rear orderings, so the
            // output can grow quickly with the number of units.
            foreach (var f in F) if (ZoneOk(f, true, upper)) foreach (var r in Rr) if (ZoneOk(r, false, upper)) outp.Add(new ZSplit { Front = f, Rear = r });
        }
        return outp;
    }
    /// <summary>
    /// Maps a room key to a Band with three numeric arguments, then adds cells through chained C
    /// calls. The C return value is ignored in one place, so C changes the band itself.
    /// </summary>
    private static Band RoomBand(string rk, PgOpt o, double netW, double corW, string tp)
    {
        Band b;
        // netD is the depth left after removing front and rear margins. It decides which
        // thresholds apply below.
        double netD = o.D - o.Front - o.Rear;
        switch (rk)
        {
            case "PN":
                // The middle value is 15000000/netW floored at 3600. For example, netW 3000 gives
                // 5000 and netW 5000 gives 3600.
                b = corW > 0 ? new Band("pngiua", 3000, 3600, 4800)
                    : new Band("pn", 3000, Math.Max(3600, 15000000.0 / netW), 5800);
                b.C("PN", -1, 2400); break;
            case "THO":
                b = new Band("tho", netD < 12000 ? 2400 : 2700, 3300, 4500).C("THO", -1, 2400); break;
            case "SHC":
                b = new Band("shc", 2700, 3300, 5000).C("SHC", -1, 2400); break;
            case "ANBEP":
                b = new Band("anbep", netD < 10000 ? 2300 : netD < 12000 ? 2400 : 2700, Math.Max(3600, 16000000.0 / netW), 6500).C("ANBEP", -1, 2400); break;
            case "AN":
                b = new Band("an", 2700, 3300, 4500).C("AN", -1, 2400); break;
            case "BEP":
                b = tp == "F" ? new Band("bep", 2400, 3000, 4500).C("BEP", -1, LiftShaft)
                    : new Band("bep", 2400, 2800, 4000).C("BEP", -1, 1800); break;
            case "XE":
                b = new Band("xe", 2400, 2800, 3500).C("XE", -1, 0); break;
            case "GARA":
                b = new Band("gara", 5200, 5500, 6200).C("GARA", -1, 2600); break;
            case "KHACHXE":
                b = new Band("khachxe", netD < 10000 ? 3000 : 4200, netD < 10000 ? 4200 : Math.Max(5000, 24000000.0 / netW), 8500)
                    .C("KHACH", -1, 2400); break;
            case "KB":
                b = new Band("khach", netD < 10500 ? 3000 : 3300, Math.Max(3600, 18000000.0 / netW), 6500)
                    .C("KHACH", -1, 2700).C("ANBEP", 2500, 2400); break;
            default:
                b = new Band("khach", 3300, 4000, 6000).C("KHACH", -1, 2400); break;
        }
        // The corridor cell is added last, after the room's own cells, and only when a corridor
        // width was passed in.
        if (corW > 0) b.C("COR", corW, 900);
        return b;
    }
    private static List<Band> ZoneBands(List<string> s, bool passAll, PgOpt o, PgLevel L, string tp, double sw, double netW, double cor,
                                        bool laund, bool store) => ZoneBands(s, passAll, o, L, tp, sw, netW, cor, laund, store, null);
    /// <summary>
    /// owner, when non-null, gets one entry per band added: the index of the key that produced it.
    /// It therefore stays parallel to the result even when one key yields two bands. A key that
    /// matches no case adds no band and no owner entry.
    /// </summary>
    private static List<Band> ZoneBands(List<string> s, bool passAll, PgOpt o, PgLevel L, string tp, double sw, double netW, double cor,
                                        bool laund0, bool store0, List<int>? owner)
    {
        var outp = new List<Band>();
        double Ti = o.Ti;
        int n = s.Count;
        int cur = 0;
        // add reads cur when it is called, so cur must be set before the switch runs.
        Action<Band> add = bd => { outp.Add(bd); owner?.Add(cur); };
        // A band counts as fitting when RowX returns non-null for its cells with o.W and o.To.
        Func<Band, bool> room = b => RowX(b.Cells, o.W, o.To, o) != null;
        for (int i = 0; i < n; i++)
        {
            string k = s[i];
            // Every key except the last gets a corridor, unless passAll forces one on all of them.
            bool corD = passAll || i < n - 1;
            cur = i;
            // GK takes both flags from the caller, GIAT implies laundry only and KHO implies
            // storage only.
            bool laund = k == "GK" ? laund0 : k == "GIAT";
            bool store = k == "GK" ? store0 : k == "KHO";
            string? nextK = i + 1 < n ? s[i + 1] : null;
            string? prevK = i > 0 ? s[i - 1] : null;
            switch (k)
            {
                case "PN": case "THO":
                    add(RoomBand(k, o, netW, corD ? cor : 0, tp)); break;
                case "PNE":
                    // With sw 4000 and Ti 200, the leftover is 4000-100-1600-200 = 2100. That is
                    // at least 900, so the PN cell gets the leftover width beside the 1600 WCR
                    // cell.
                    if (tp == "C" && i == 0 && sw - Ti / 2 - 1600 - Ti >= 900)
                        add(new Band("wcWCR", 1400, 1600, VWcrD).CE("PN", sw - Ti / 2 - 1600 - Ti, 0)
                            .C("WCR", 1600, 1150).C("HALL", -1, 900));
                    else if (tp == "C" && i == 0)
                        add(new Band("wcWCR", 1400, 1600, VWcrD).C("WCR", sw - Ti / 2, 1150).C("HALL", -1, 900));
                    else
                    {
                        // Tries WCR with PN first. If that does not fit, it drops to WCR alone,
                        // keeping the corridor in both cases.
                        var Bq = new Band("wcr", 1600, 1800, 2200).C("WCR", LiftShaft, 1150).CE("PN", -1, 900);
                        if (corD) Bq.C("COR", cor, 900);
                        if (!room(Bq)) { Bq = new Band("wcr", 1600, 1800, 2200).C("WCR", -1, 1150); if (corD) Bq.C("COR", cor, 900); }
                        add(Bq);
                    }
                    // The PN room band always follows the wet band for PNE. PNEo below uses the
                    // reverse order.
                    add(RoomBand("PN", o, netW, corD ? cor : 0, tp)); break;
                case "PNEo":
                    add(RoomBand("PN", o, netW, corD ? cor : 0, tp));
                    var Bo = new Band("wcr", 1600, 1800, 2200).C("WCR", LiftShaft, 1150).CE("PN", -1, 900);
                    if (corD) Bo.C("COR", cor, 900);
                    if (!room(Bo)) { Bo = new Band("wcr", 1600, 1800, 2200).C("WCR", -1, 1150); if (corD) Bo.C("COR", cor, 900); }
                    add(Bo); break;
                case "SHC": case "ANBEP": case "KHACH": case "SHCF":
                    add(RoomBand(UMain(k), o, netW, 0, tp)); break;
                case "XE": case "KB": case "GARA": case "KHACHXE":
                    add(RoomBand(k, o, netW, 0, tp)); break;
                case "PP":
                    add(new Band("sanhpn", 1000, 1100, 1400).C("HALL", -1, 0));
                    add(new Band("pn2", 3000, 3800, 5000).C("PN", -1, 2600).C("PN", -1, 2600)); break;
                case "PNW":
                    var Bw = RoomBand("PN", o, netW, 0, tp); Bw.Cells.Insert(0, new Cs("WCR", LiftShaft, 1150));
                    if (corD) Bw.C("COR", cor, 900); add(Bw); break;
                case "SHCW": case "ANBEPW":
                    var Bws = RoomBand(UMain(k), o, netW, 0, tp); Bws.Cells.Insert(0, new Cs("WC", LiftShaft, 1150)); add(Bws); break;
                case "ANSEP":
                    add(RoomBand("AN", o, netW, 0, tp)); add(RoomBand("BEP", o, netW, corD ? cor : 0, tp)); break;
                case "BEP":
                    add(RoomBand("BEP", o, netW, corD ? cor : 0, tp)); break;
                case "WC":
                    var cands = new List<Band>();
                    Func<Band> mkW = () => new Band("wc", 1400, 1600, VWcrD);
                    string? nm = nextK == null ? null : UMain(nextK);
                    // Since && binds tighter than ||, each clause pairs a main kind with the
                    // excluded variants that already include their own WC cell.
                    bool nHasW = nm == "PN" && nextK != "PNE" && nextK != "PNW" || nm == "THO" || nm == "SHC" && nextK != "SHCW" || nm == "ANBEP" && nextK != "ANBEPW" || nm == "AN";
                    if (tp == "C" && i == 0 && nHasW && sw - Ti / 2 - 1600 - Ti >= 900)
                        cands.Add(mkW().CE(nm!, sw - Ti / 2 - 1600 - Ti, 0).C("WC", 1600, 1150).C("HALL", -1, 900));
                    if (tp == "C" && i == 0)
                        cands.Add(mkW().C("WC", sw - Ti / 2, 1150).C("HALL", -1, 900));
                    if (corD && (nextK == "PN" || nextK == "THO" || nextK == "PNW" || nextK == "PNEo"))
                        cands.Add(mkW().CE(UMain(nextK!), -1, 900).C("WC", 1600, 1150).C("COR", cor, 900));
                    if (corD && nextK != null && UWalk(nextK)) cands.Add(mkW().C("WC", 1600, 1150).CE(UMain(nextK), -1, 900));
                    if (!corD && prevK != null && UWalk(UMain(prevK))) cands.Add(mkW().C("WC", 1600, 1150).CE(UMain(prevK), -1, 1000));
                    // These two candidates are always added, so cands is never empty and the
                    // fallback to cands[0] below is valid.
                    cands.Add(mkW().C("WC", 1600, 1150).C("COR", -1, ArriveI));
                    cands.Add(mkW().C("WC", -1, 1150).C("COR", cor, ArriveI));
                    if (!corD) cands.Add(mkW().C("WC", -1, 1150));
                    // The order in which candidates were added sets the priority. If none fits,
                    // the first candidate is used anyway.
                    add(cands.FirstOrDefault(room) ?? cands[0]);
                    break;
                case "GK": case "KHO": case "GIAT":
                    var cg = new List<Band>();
                    Func<Band> mkG = () => new Band("giat", LiftShaft, 1800, 2400);
                    // For sw 4000 and Ti 200, GIAT gets 4000-100-1000-200 = 2700, which passes the
                    // 1200 minimum.
                    if (tp == "C" && i == 0 && laund && store && sw - Ti / 2 - 1000 - Ti >= 1200)
                        cg.Add(mkG().C("KHO", 1000, 900).C("GIAT", sw - Ti / 2 - 1000 - Ti, 1200).C("HALL", -1, 900));
                    // With both flags set, KHO takes a fixed 1000 and GIAT takes the rest. With
                    // only one flag set, that cell takes the full width.
                    var tB = mkG(); if (store) tB.C("KHO", laund ? 1000 : -1, 900); if (laund) tB.C("GIAT", -1, 1200);
                    if (corD) tB.C("COR", cor, 900);
                    cg.Add(tB);
                    if (tp == "C" && i == 0) cg.Add(mkG().C(laund ? "GIAT" : "KHO", sw - Ti / 2, 1000).C("HALL", -1, 900));
                    var aB = mkG().C(laund ? "GIAT" : "KHO", -1, 900);
                    if (corD) aB.C("COR", cor, ArriveI);
                    cg.Add(aB);
                    // cg always holds at least tB and aB, so indexing cg[0] is valid.
                    var bG = cg.FirstOrDefault(room) ?? cg[0]; add(bG);
                    // If the chosen band lost the KHO cell, for example aB or the tp "C" variant
                    // with laundry, storage gets its own band. That band is recorded under the
                    // same owner index.
                    if (laund && store && !bG.Cells.Any(c => c.K == "KHO"))
                    {
                        var Bcl = new Band("kho", 1200, LiftShaft, VWcrD).C("KHO", -1, 900);
                        if (corD) Bcl.C("COR", cor, ArriveI);
                        add(Bcl);
                    }
                    break;
            }
        }
        return outp;
    }
}
