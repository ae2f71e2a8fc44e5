/*
 * Builds, for each building level, the list of alternative floor layouts one named template can
 * produce. Each level is split into program cuts by ProgCuts. Each cut is tried with two front
 * orders (fo) and the template's core options (oi). For each try, the front bands, core bands (Cr)
 * and extra rear hall bands (BuiR) are assembled. The counters comLeft and ensLeft track which WC
 * and WCR rooms the core has already absorbed. What the core did not place becomes a list of room
 * codes. That list is expanded into merge variants, split into front and rear zones by ZoneSplits,
 * turned into bands with ZoneBands, and recorded as edit codes in EdF and EdR.
 */
namespace TorvoLia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Microsoft.Win32;

public static partial class PlanGen
{
  /// <summary>
  /// Returns one list of FloorSpec per level, in level order, or null as soon as any level yields
  /// no layout at all.
  /// </summary>
  static List<List<FloorSpec>> TplAlts(PgOpt o, Variant v, double sw, double ls, double netW)
  {
    var alts = new List<List<FloorSpec>>();
    string nm = v.Tpl; bool ento = v.Entry > 0;
    // RB is 900 when netW is below 3000 and 1000 otherwise, so netW 2950 gives 900. RB is passed
    // to ZoneBands and limits the side room width in template E.
    double GO = o.Ti, RB = netW < 3000 ? 900 : 1000;
    // Depth left for rooms after the front and rear setbacks, for example 20000 - 3000 - 2000 =
    // 15000. It sets the guest band sizes and is passed to ZoneSplits.
    double dD = o.D - o.Front - o.Rear;
    int n = o.Levels.Count;
    for (int li = 0; li < n; li++)
    {
      var L = o.Levels[li];
      bool bottom = li == 0, top = li == n - 1;
      // True when any other level has Worship set. Each candidate copy stores it as ThoOther.
      bool ots = o.Levels.Where((_, i) => i != li).Any(x => x.Worship);
      var lay = new List<FloorSpec>();
      var cuts = ProgCuts(o, li);
      for (int ci = 0; ci < cuts.Count; ci++)
      {
        var L2 = cuts[ci].L;
        // Local factory for a fresh FloorSpec with this level's and cut's fields. The ground level
        // (li 0) takes height H1 and every other level takes Hn.
        FloorSpec mk() => new FloorSpec { Level = li + 1, Bottom = bottom, Top = top, Prog = L, Tpl = nm, ThoOther = ots, Drop = ci, DropCost = cuts[ci].Cost, Dropped = cuts[ci].What, Title = L2.Tum ? "MẶT BẰNG TUM" : "MẶT BẰNG TẦNG " + (li + 1), Height = bottom ? o.H1 : o.Hn };
        // comLeftInit is the number of common WCs, meaning all WCs minus the en-suites counted by
        // EnsOf.
        int en = EnsOf(L2); int comLeftInit = L2.Wcs - en;
        bool room = !L2.Living && !L2.Tum;
        // Templates D, E, F and G, and B on a living floor, get two core options (0 and 1). The
        // others get only option 0.
        var cf = (nm == "D" || nm == "E" || nm == "F" || nm == "G" || (nm == "B" && L2.Living)) ? new[] { 0, 1 } : new[] { 0 };
        List<string> opts = null;
        if (nm == "H")
        {
          // gross is the width beside the stair and its gap. For netW 4000, sw 1000 and GO 100 it
          // is 2900, which is enough for the 2400 needed by "PN" or "KHACH".
          double gross = netW - sw - GO; opts = new List<string> { "COR" };
          if (L2.Living) { if (L2.Kitchen && !L2.KitchenSep && gross >= LiftShaft) opts.Add("ANBEP"); if (gross >= 2400 && bottom && L2.Park == 1 && o.Front < 2400) opts.Add("KHACH"); if (L2.Beds > 0 && gross >= 2400) opts.Add("PN"); if (comLeftInit >= 1 && gross >= 1150) opts.Add("WC"); }
          else if (L2.Tum) { if (L2.Worship && gross >= LiftShaft) opts.Add("THO"); if (L2.Laundry && gross >= 900) opts.Add("GIAT"); if (L2.Wcs >= 1 && gross >= 1150) opts.Add("WC"); }
          else { if (L2.Beds > 0 && gross >= 2400) opts.Add("PN"); if (L2.Family && gross >= VWcr) opts.Add("SHC"); if (L2.Worship && gross >= LiftShaft) opts.Add("THO"); if (comLeftInit >= 1 && gross >= 1150) opts.Add("WC"); }
          // For template H, oi indexes opts, so the option list itself becomes the set of core
          // choices.
          cf = Enumerable.Range(0, opts.Count).ToArray();
        }
        foreach (int fo in new[] { 0, 1 })
        foreach (int oi in cf)
        {
          // Template A has no second front order on plain room floors.
          if (nm == "A" && fo == 1 && !L2.Living && !L2.Tum) continue;
          var cand = Copy(mk());
          // Re-sets ThoOther and the drop fields on the copy from new mk() results.
          cand.ThoOther = ots; cand.Drop = ci; cand.DropCost = mk().DropCost; cand.Dropped = mk().Dropped;
          double bias = 0;
          var F = new List<Band>();
          var Cr = cand.Core;
          var BuiR = new List<Band>();
          int ensLeft = en, comLeft = comLeftInit;
          // Parking counts only on the ground level: type 2 when the front setback is under 5200,
          // type 1 when it is under 2400.
          bool park = bottom && ((L2.Park == 2 && o.Front < 5200) || (L2.Park == 1 && o.Front < 2400));
          if (bottom && o.Front > 0) F.Add(Out(new Band("san", o.Front, o.Front, o.Front).C("SAN", -1, 0)));
          // On upper levels a balcony takes 1200 of the front void. With Front 1250 only 50
          // remains, which is below 100, so no THONG band is added.
          if (!bottom && o.Front > 0) { double tc = L2.Balcony ? Math.Max(0, o.Front - 1200) : o.Front; if (tc >= 100) F.Add(Out(new Band("thongt", tc, tc, tc).C("THONG", -1, 0))); }
          if (L2.Tum || L2.Terrace)
          {
            // On a Tum floor with fo 1, the STHUONG band is left out and the bias grows by 2
            // instead.
            if (!(L2.Tum && fo == 1)) F.Add(Air(new Band("sthuong", 1200, 3000, 30000).C("STHUONG", -1), 4));
            else bias += 2;
          }
          if (room && L2.Balcony) { var bal = Out(new Band("bancong", 900, 1200, 1400).C("BAL", -1, 0)); bal.Wt = 0.2; F.Add(bal); }
          // rch marks the D template's second order on a living floor with type 2 parking. The
          // front guest band is then skipped and "KHACH" is added to the leftover list later.
          bool rch = nm == "D" && fo == 1 && L2.Living && L2.Park == 2;
          if (L2.Living)
          {
            if (L2.Park == 2 && o.Front < 5200) F.Add(new Band("gara", 5200, 5500, 6200).C("GARA", -1, 2600));
            else if (park && fo == 1 && nm != "D") F.Add(new Band("xe", 2400, 2800, 3500).C("XE", -1, 0));
            // No front guest band when rch is set or when the H core already holds KHACH.
            if (!(rch || (nm == "H" && opts[oi] == "KHACH")))
            {
              // Band widths depend on depth and width. For dD 12000 and netW 4000 the band runs
              // 4200 min, max(5000, 6000) = 6000 target, 8500 max.
              if (park && L2.Park == 1 && !(fo == 1 && nm != "D")) F.Add(new Band("khachxe", dD < 10000 ? 3000 : 4200, dD < 10000 ? 4200 : Math.Max(5000, 24000000 / netW), 8500).C("KHACH", -1, 2400));
              else F.Add(new Band("khach", dD < 10500 ? 3000 : 3300, Math.Max(3600, 18000000 / netW), 6500).C("KHACH", -1, 2400));
            }
          }
          switch (nm)
          {
            case "A": {
              // A continue inside the switch skips this (fo, oi) candidate entirely. That happens
              // when the width beside the stair is below 860.
              if (netW - sw < 860) continue;
              double WL = 1200, EW = ls - GO - WL;
              // When a living floor with a kitchen is wide enough, the stair is split into a
              // LiftShaft-wide part holding a WC or KHO and the remaining part. ANBEP sits beside
              // both parts.
              if (L2.Living && L2.Kitchen && netW - sw >= 1400)
              {
                double tw = LiftShaft, ew = ls - GO - tw; double gcx = sw / 2.0 - GO / 2;
                Cr.Add(new Band("thangwc", tw, tw, tw).C("THANG", gcx, gcx).CU(comLeft >= 1 ? "WC" : "KHO", gcx, 700).C("ANBEP", -1, 1400));
                Cr.Add(new Band("thang", ew, ew, ew).C("THANG", sw, sw).C("ANBEP", -1, 1400)); break;
              }
              // The single room beside the stair depends on the floor kind and on whether a WC is
              // still owed.
              string s = L2.Living ? (comLeft >= 1 ? "WC" : "KHO") : L2.Tum ? (L2.Laundry ? "GIAT" : "KHO") : (L2.Wcs >= 1 ? "WC" : "KHO");
              Cr.Add(new Band("thang", EW, EW, EW).C("THANG", sw, sw).C(s, -1, ArriveI));
              Cr.Add(new Band("gieng", WL, WL, WL).C("THANG", sw, sw).C("GT", -1, 700)); break; }
            case "B":
              Cr.Add(new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("COR", -1, ArriveI));
              // Option 1 on a living floor puts a WC into a split stair band, but only while a
              // common WC is still owed.
              if (L2.Living && oi == 1 && comLeft >= 1) { double tw = LiftShaft, ew = ls - GO - tw; double gcx = sw / 2.0 - GO / 2; Cr.Add(new Band("thangwc", tw, tw, tw).C("THANG", gcx, gcx).CU("WC", gcx, 700).C("COR", -1, ArriveI)); Cr.Add(new Band("thang", ew, ew, ew).C("THANG", sw, sw).C("COR", -1, ArriveI)); }
              else Cr.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C("COR", -1, ArriveI));
              if (v.Well) Cr.Add(new Band("gieng", 1200, 1200, 1200).C("GT", sw - GO / 2, sw - GO / 2).C("COR", -1, ArriveI)); break;
            case "H": {
              string ikd = opts[oi];
              // An H core holding KHACH needs a parking band in front, so "xe" is added unless it
              // is already there.
              if (ikd == "KHACH" && !F.Any(b => b.Id == "xe")) F.Add(new Band("xe", 2400, 2800, 3500).C("XE", -1, 0));
              Cr.Add(new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("COR", -1, ArriveI));
              // Cell width for the H option beside the stair: 2400 for PN or KHACH, 1700 for SHC,
              // 1500 for ANBEP or THO, 1150 for WC, and 750 otherwise.
              double xw = ikd == "PN" || ikd == "KHACH" ? 2400 : ikd == "SHC" ? 1700 : (ikd == "ANBEP" || ikd == "THO") ? 1500 : ikd == "WC" ? 1150 : 750;
              Cr.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C(ikd, -1, xw)); break; }
            case "C":
              if (o.Lift)
              {
                // it is the width left beside the lift shaft when LiftX puts a room there. The
                // chain below uses it to pick the first room kind that fits. When it is under 900,
                // the candidate is skipped.
                double it = sw - LiftShaft - 1.5 * GO;
                if (!v.LiftX) Cr.Add(new Band("thangmay", LiftShaft, LiftShaft, LiftShaft).C("TM", LiftShaft, 1400).C("HALL", -1, 1000));
                else
                {
                  var tc = new Band("thangmay", LiftShaft, LiftShaft, LiftShaft);
                  if (L2.Living && it >= 900) tc.CE("KHACH", it, 0);
                  else if (!L2.Living && !L2.Tum && ensLeft >= 1 && it >= 1100) { tc.C("WCR", it, 1100); ensLeft--; }
                  else if (!L2.Living && !L2.Tum && L2.Beds >= 1 && it >= 900) tc.CE("PN", it, 0);
                  else if (L2.Tum && L2.Worship && it >= 900) tc.CE("THO", it, 0);
                  else if (it >= 900) tc.C("KHO", it, 900);
                  else continue;
                  Cr.Add(tc.C("TM", LiftShaft, 1400).C("HALL", -1, 1000));
                }
              }
              Cr.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C("HALL", -1, 1000));
              if (v.Well) Cr.Add(new Band("gieng", 1200, 1200, 1200).C("GT", sw - GO / 2, sw - GO / 2).C("HALL", -1, 900));
              break;
            case "D": {
              // The hall width WL is 1100 when netW - sw is below 3300, and 1200 otherwise.
              double WL = netW - sw < 3300 ? 1100 : 1200; bool OD = ento;
              double tw = LiftShaft;
              // On room floors, option 0 prefers WCR over WC and option 1 prefers WC over WCR. The
              // counters drop between the two picks, so the second pick sees what the first one
              // used.
              string tcm, ecm;
              if (L2.Living) { tcm = comLeft >= 1 ? "WC" : "KHO"; ecm = "KHO"; if (tcm == "WC") comLeft--; }
              else if (L2.Tum) { tcm = L2.Laundry ? "GIAT" : "KHO"; ecm = L2.Wcs >= 1 ? "WC" : "KHO";}
              else { Func<string> pk = () => oi == 0 ? (ensLeft >= 1 ? "WCR" : (comLeft >= 1 ? "WC" : "KHO")) : (comLeft >= 1 ? "WC" : (ensLeft >= 1 ? "WCR" : "KHO")); tcm = pk(); if (tcm == "WCR") ensLeft--; else if (tcm == "WC") comLeft--; ecm = pk(); if (ecm == "WCR") ensLeft--; else if (ecm == "WC") comLeft--; }
              var tmw = new Band("thangmay", tw, tw, tw).C("TM", LiftShaft, 1400).C("HALL", Math.Max(900, sw + WL - LiftShaft - GO), 900).C(tcm, -1, 900);
              var ebw = new Band("thang", ls, ls, ls).C("THANG", sw, sw).C("HALL", WL, 1000).C(ecm, -1, 900);
              var ch = new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("HALL", -1, 900);
              // The Entry setting decides whether the lift band or the stair band leads the core.
              if (OD) { Cr.Add(tmw); Cr.Add(ch); Cr.Add(ebw); } else { Cr.Add(ebw); Cr.Add(ch); Cr.Add(tmw); }
              if (v.Well) Cr.Add(new Band("gieng", 1200, 1200, 1200).C("GT", sw - GO / 2, sw - GO / 2).C("HALL", -1, 900));
              break; }
            case "E": {
              // The side room width is clamped between 1150 and LiftShaft by the width left after
              // the stair, RB and two gaps.
              double ew = Math.Max(1150, Math.Min(LiftShaft, netW - sw - RB - 2 * GO));
              string ecm = L2.Tum ? (L2.Laundry ? "GIAT" : "KHO") : L2.Living ? (comLeft >= 1 ? "WC" : "KHO") : (oi == 0 ? (comLeft >= 1 ? "WC" : (ensLeft >= 1 ? "WCR" : "KHO")) : (ensLeft >= 1 ? "WCR" : (comLeft >= 1 ? "WC" : "KHO")));
              if (ecm == "WC") comLeft--; else if (ecm == "WCR") ensLeft--;
              Cr.Add(new Band("chieutoi", ArriveU(o), ArriveU(o), ArriveU(o)).C("THANG", sw, sw).C("COR", -1, 900));
              Cr.Add(new Band("thang", ls, ls, ls).C("THANG", sw, sw).C(ecm, ew, 900).C("COR", -1, 900));
              if (v.Well) Cr.Add(new Band("gieng", 1200, 1200, 1200).C("GT", sw + GO + ew, 1100).C("COR", -1, 900));
              break; }
            case "G": {
              double FL = o.Flight, BL = ls - FL - GO; double rchn = netW - sw;
              string gmg = L2.Living ? (comLeft >= 1 ? "WC" : "KHO") : L2.Tum ? (L2.Laundry ? "GIAT" : "KHO") : (comLeft >= 1 ? "WC" : (L2.Laundry ? "GIAT" : "KHO"));
              // The hoctm band exists only when the back leg leaves at least 400 after the lift
              // shaft and a gap. Otherwise gm takes the whole back leg BL.
              double hslack = BL - LiftShaft - GO; bool hach = hslack >= 400;
              Band gh = hach ? new Band("hoctm", hslack, hslack, hslack).C("THANG", FL, FL).C("HALL", LiftShaft + 2 * GO, 0).C("THANG", FL, FL) : null;
              Band gm = new Band("thangtm", hach ? LiftShaft : BL, hach ? LiftShaft : BL, hach ? LiftShaft : BL).C("THANG", FL, FL).C("TM", LiftShaft, 1400).C("THANG", FL, FL);
              Band gr = new Band("chieunghi", FL, FL, FL).C("THANG", sw, sw);
              bool gld = oi == 1;
              // The side room is placed only if the corridor width still leaves 900. For rchn
              // 3200, GO 100 and gld: 3200 - 200 - 1100 = 1900, so it fits. Without room, option 1
              // is skipped and option 0 gets corridor cells only.
              if (gmg != null && rchn - (gld ? 2 : 1) * GO - 1100 >= 900)
              {
                // For the same example, optW = max(1100, min(LiftShaft, 2100)).
                double optW = Math.Max(1100, Math.Min(LiftShaft, rchn - (gld ? 2 : 1) * GO - 1000));
                if (gld)
                {
                  gm.C(gmg, optW, 1100).C("COR", -1, 900);
                  gr.CE(gmg, optW, 0).C("COR", -1, 0);
                  if (hach) gh.CE(gmg, optW, 0).C("COR", -1, 0);
                }
                else
                {
                  gm.C("COR", -1, 900).C(gmg, optW, 1100);
                  gr.C("COR", -1, 0).CE(gmg, optW, 0);
                  if (hach) gh.C("COR", -1, 0).CE(gmg, optW, 0);
                }
                if (gmg == "WC") comLeft--;
              }
              else { if (oi == 1) continue; gm.C("COR", -1, 900); gr.C("COR", -1, 0); if (hach) gh.C("COR", -1, 0); }
              // Only gh is conditional here. gm and gr are always added, after gh.
              if (hach) Cr.Add(gh); Cr.Add(gm); Cr.Add(gr);
              if (v.Well) Cr.Add(new Band("gieng", 1200, 1200, 1200).C("GT", sw - GO / 2, sw - GO / 2).C("COR", -1, 900));
              break; }
            case "F": {
              // The front stair run gets what is left of ls after a gap and the 1800 FA run. The
              // candidate is skipped when that is narrower than LiftShaft.
              double FA = 1800, FC = ls - GO - FA;
              if (FC < LiftShaft) continue;
              string s = L2.Living ? (L2.Kitchen ? "AN" : "HALL") : L2.Tum ? (L2.Worship ? "THO" : "STHUONG") : (netW - sw >= VWcr ? "SHC" : "HALL");
              var cw = new Band("thang", FC, FC, FC).C("THANG", sw, sw).C(s, -1, 900);
              // With option 1 on a living floor the back run holds a WC while one is still owed. A
              // THO or STHUONG cell becomes HALL when there is no well.
              var cc = new Band("thangcao", FA, FA, FA);
              if (L2.Living && oi == 1 && comLeft >= 1) { cc.CU("WC", sw, sw).C(s, -1, 900); comLeft--; }
              else cc.C("THANG", sw, sw).C((!v.Well && (s == "THO" || s == "STHUONG")) ? "HALL" : s, -1, 900);
              if (ento) { Cr.Add(cw); Cr.Add(cc); } else { Cr.Add(cc); Cr.Add(cw); }
              if (v.Well)
              {
                // From netW 3500 the well band is 1600 deep and holds a room, a corridor and the
                // well cell. Narrower lots get a LiftShaft band with a corridor and the well cell
                // only.
                if (netW >= 3500) { string jgt = L2.Living ? (comLeft >= 1 ? "WC" : "KHO") : L2.Tum ? (L2.Laundry ? "GIAT" : "KHO") : (oi == 0 ? (comLeft >= 1 ? "WC" : (ensLeft >= 1 ? "WCR" : "KHO")) : (ensLeft >= 1 ? "WCR" : (comLeft >= 1 ? "WC" : "KHO"))); if (jgt == "WC") comLeft--; else if (jgt == "WCR") ensLeft--; Cr.Add(new Band("gieng", 1600, 1600, 1600).C(jgt, 1400, 1100).C("COR", 900, 800).C("GT", -1, 800)); }
                else Cr.Add(new Band("gieng", LiftShaft, LiftShaft, LiftShaft).C("COR", sw + 1100, 900).C("GT", -1, 700));
              }
              break; }
          }
          if (nm == "A" && !L2.Living) BuiR.Add(new Band("sanh", Math.Max(800, o.Flight), 1000, 1300).C("HALL", -1, 0));
          if (nm == "G" && !L2.Living) BuiR.Add(new Band("sanhtm", 1200, 1400, 1800).C("HALL", -1, 0));
          // extra tests whether any core cell of the given kind exists without E set. This is what
          // keeps rooms already in the core out of the leftover list.
          Func<string, bool> extra = kr => Cr.Any(b => b.Cells.Any(c => c.K == kr && !c.E));
          int BrWc = Cr.Sum(b => b.Cells.Count(c => c.K == "WC" && !c.E));
          int BrWe = Cr.Sum(b => b.Cells.Count(c => c.K == "WCR" && !c.E));
          // These counts come from cells actually placed in the core, not from the counters. If
          // the core placed more WCs than there are common WCs, the excess is charged to the
          // en-suites. For comLeftInit 1, en 2 and 2 core WCs: xtw 0, xwe = 2 - 0 - 1 = 1.
          int xtw = Math.Max(0, comLeftInit - BrWc);
          int xwe = Math.Max(0, en - BrWe - Math.Max(0, BrWc - comLeftInit));
          int BpN = Math.Max(0, L2.Beds - Cr.Sum(b => b.Cells.Count(c => c.K == "PN" && !c.E)));
          var uvar = new List<string>();
          // Bedrooms that can take an en-suite become "PNE". With xwe 1 and BpN 3 the list starts
          // "PNE", "PN", "PN".
          int neB = Math.Min(xwe, BpN); for (int z = 0; z < neB; z++) uvar.Add("PNE"); for (int z = neB; z < BpN; z++) uvar.Add("PN");
          // En-suites left without a bedroom are added as plain "WC".
          for (int z = 0; z < xtw + Math.Max(0, xwe - neB); z++) uvar.Add("WC");
          bool rtr = L2.Family && !L2.Living && !extra("SHC"); if (rtr) uvar.Add("SHC");
          if (L2.Worship && !extra("THO")) uvar.Add("THO");
          if (L2.Kitchen && !extra("ANBEP")) uvar.Add(extra("AN") ? "BEP" : (L2.KitchenSep ? "ANSEP" : "ANBEP"));
          bool rgk = L2.Laundry && !extra("GIAT"), rk = L2.Store && !extra("KHO");
          if (rgk || rk) uvar.Add("GK");
          if (rch) uvar.Add("KHACH");
          // Only when no SHC is required, on a room floor with fo 1, and none is in the core. This
          // adds "SHCF" and raises the bias by 2.
          if (!rtr && room && fo == 1 && !extra("SHC")) { uvar.Add("SHCF"); bias += 2; }
          var uvars = new List<List<string>> { uvar };
          // more runs f over a snapshot of the current variants and appends each non-null result.
          // Later rules therefore also act on variants made by earlier rules.
          Action<Func<List<string>, List<string>>> more = f => { foreach (var u0 in uvars.ToList()) { var u1 = f(u0); if (u1 != null) uvars.Add(u1); } };
          // From netW 3900, a WC plus ANBEP can merge into "ANBEPW".
          if (netW >= 3900) more(u0 => { if (!(u0.Contains("WC") && u0.Contains("ANBEP"))) return null; var a = u0.ToList(); a.Remove("WC"); a.Remove("ANBEP"); a.Add("ANBEPW"); return a; });
          if (netW >= 4200) more(u0 => { if (!(u0.Contains("WC") && u0.Contains("SHC"))) return null; var a = u0.ToList(); a.Remove("WC"); a.Remove("SHC"); a.Add("SHCW"); return a; });
          // Each variant with p "PNE" entries spawns one variant per pair (replace, kk) with 1 ≤
          // replace + kk ≤ p. "PNW" (kk > 0) is allowed only from netW 4300. For p 2 this gives 5
          // new variants, or 2 below 4300.
          foreach (var u in uvars.ToList()) for (int p = u.Count(x => x == "PNE"), replace = 0; replace <= p; replace++) for (int kk = 0; replace + kk <= p; kk++) if (replace + kk == 0) continue; else if (kk > 0 && netW < 4300) continue; else { var a = u.ToList(); for (int z = 0; z < replace; z++) { a.Remove("PNE"); a.Add("PNEo"); } for (int z = 0; z < kk; z++) { a.Remove("PNE"); a.Add("PNW"); } uvars.Add(a); }
          // From netW 5300, two "PN" merge into one "PP".
          if (netW >= 5300) more(u0 => { if (u0.Count(x => x == "PN") < 2) return null; var a = u0.ToList(); a.Remove("PN"); a.Remove("PN"); a.Add("PP"); return a; });
          // "KB" is offered only on wide living floors that actually have a front guest band.
          if (L2.Living && netW >= 4800) { if (F.Any(b => b.Id == "khach" || b.Id == "khachxe")) more(u0 => { if (!u0.Contains("ANBEP")) return null; var a = u0.ToList(); a.Remove("ANBEP"); a.Add("KB"); return a; }); }

          // nf holds for template A, and for template H options other than COR, ANBEP, SHC and
          // KHACH. It suppresses the rear outdoor bands added below.
          bool nf = nm == "A" || (nm == "H" && opts[oi] != "COR" && opts[oi] != "ANBEP" && opts[oi] != "SHC" && opts[oi] != "KHACH");
          foreach (var uv in uvars)
          {
            // Remove returns true only when "KB" was present. In that case the guest bands are
            // rebuilt with a KHACH cell plus a 2500-wide ANBEP cell, and every other band is
            // reused as is.
            var urv = uv.ToList(); var F1 = urv.Remove("KB") ? F.Select(b => (b.Id == "khach" || b.Id == "khachxe") ? new Band(b.Id, b.Min, b.Tgt, b.Max).C("KHACH", -1, 2700).C("ANBEP", 2500, 2400) : b).ToList() : F;
            foreach (var uz in ZoneSplits(urv, nf, L2.Living, room, L2.Tum, dD))
            {
              var z = Copy(cand); z.ThoOther = ots; z.Drop = ci; z.DropCost = mk().DropCost; z.Dropped = mk().Dropped; z.Bias = bias;
              z.Front.AddRange(F1);
              // Front zone bands are reversed before being appended. The EdF loop walks uz.Front
              // backwards to keep the same order.
              var Lz = ZoneBands(uz.Front, L2.Living, o, L2, nm, sw, netW, RB, rgk, rk); Lz.Reverse(); z.Front.AddRange(Lz);
              z.Front.AddRange(BuiR);
              var Rb = ZoneBands(uz.Rear, false, o, L2, nm, sw, netW, RB, rgk, rk);
              // nbld marks where the zone bands end, so the EdR loop records mods only for the
              // outdoor bands appended after them.
              int nbld = Rb.Count;
              if (!nf)
              {
                if (bottom)
                {
                  // A ground level with no rear setback gets a back yard only for fo 1 or when the
                  // rear zone is empty.
                  if (o.Rear > 0) Rb.Add(Out(new Band("sansau", o.Rear, o.Rear, o.Rear).C("SANSAU", -1, 0)));
                  else if (fo == 1 || Rb.Count == 0) Rb.Add(OutAir(new Band("sansau", 1200, 1800, 3000).C("SANSAU", -1, 0), 1));
                }
                else if (L2.Tum || (top && L2.Laundry)) Rb.Add(Air(new Band("phoi", 1200, 3000, 30000).C("PHOI", -1, 0), 4));
                else if (o.Rear > 0) Rb.Add(Out(new Band("thong", o.Rear, o.Rear, o.Rear).C("THONG", -1, 0)));
                else if (Rb.Count == 0 || fo == 1) Rb.Add(OutAir(new Band("logia", 1000, 1200, LiftShaft).C("BAL", -1, 0), 1));
                // A last rear band that is not outdoor and has weight under 2 is raised to weight
                // 3.
                if (Rb.Count > 0 && !Rb.Last().Out && Rb.Last().Wt < 2) Rb.Last().Wt = 3;
              }
              z.Rear.AddRange(Rb);
              z.EdF = new List<PgMod>(); z.EdR = new List<PgMod>();
              foreach (var b in F1) { var m = ModOfBand(b); if (m != null) z.EdF.Add(new PgMod(m)); }
              for (int j = uz.Front.Count - 1; j >= 0; j--) z.EdF.Add(new PgMod(EdCode(uz.Front[j], rgk, rk)));
              foreach (var b in BuiR) { var m = ModOfBand(b); if (m != null) z.EdF.Add(new PgMod(m)); }
              foreach (var c in uz.Rear) z.EdR.Add(new PgMod(EdCode(c, rgk, rk)));
              for (int j = nbld; j < Rb.Count; j++) { var m = ModOfBand(Rb[j]); if (m != null) z.EdR.Add(new PgMod(m)); }
              lay.Add(z);
            }
          }
        }
      }
      // One level with no layout makes the whole result null.
      if (lay.Count == 0) return null;
      alts.Add(lay);
    }
    return alts;
  }
}
