using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorvoLia;

/// <summary>
/// Vách tầng hầm theo mặt bằng: tệp nguồn (nguon) liệt kê các đoạn vách "DOAN &lt;dài&gt; [tên]";
/// thép đứng hai mặt (mặt ngoài dv2/sv2), thép chờ trong dầm móng, tăng cường chân mặt ngoài,
/// thép ngang, thép góc giữa các đoạn và móc C.
/// </summary>
public static class WallShop {
  static readonly CultureInfo IC = CultureInfo.InvariantCulture;
  static double V(Dictionary<string, double> p, string k, double def = 0) => p.TryGetValue(k, out var v) ? v : def;
  static string I(double v) => Calc.I(v);
  static double Lap(Dictionary<string, double> p, double d) => V(p, "kNoi") > 0 ? p["kNoi"] * d : BodyCalc.Lap(d);

  public static bool On(Dictionary<string, double> p) => V(p, "wsN") > 0;

  public static void Sync(Mong it) {
    var p = it.P;
    foreach (var k in p.Keys.Where(k => k.StartsWith("wsL")).ToList()) p.Remove(k);
    p.Remove("wsN");
    var s = it.TS("nguon").Trim();
    var lines = s == "" ? null : s.StartsWith("@") ? SlabShop.GetEmb(s.Substring(1)) : File.Exists(s) ? File.ReadAllLines(s) : null;
    if (lines == null) return;
    int n = 0;
    foreach (var raw in lines) {
      var tok = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      if (tok.Length >= 2 && tok[0].ToUpperInvariant() == "DOAN" && double.TryParse(tok[1], NumberStyles.Float, IC, out var l) && l > 0) p["wsL" + n++] = l;
    }
    if (n > 0) { p["wsN"] = n; p["L"] = Enumerable.Range(0, n).Sum(i => p["wsL" + i]); }
  }

  static List<double> Runs(Dictionary<string, double> p) => Enumerable.Range(0, (int)V(p, "wsN")).Select(i => p["wsL" + i]).ToList();

  public static Res Compute(Dictionary<string, double> p) {
    double a = p["a"], t = p["t"], H = p["H"], hd = p["hd"], dv = p["dv"], sv = p["sv"];
    double dv2 = V(p, "dv2") > 0 ? p["dv2"] : dv, sv2 = V(p, "sv2") > 0 ? p["sv2"] : sv;
    double dt = V(p, "dt"), st = V(p, "st") > 0 ? p["st"] : sv2;
    double hGo = V(p, "hGo"), hGM = V(p, "hGM"), aGM = V(p, "aGM"), moc = V(p, "moc"), chan = V(p, "chan"), goc = V(p, "goc");
    bool cho = V(p, "cho") > 0;
    var runs = Runs(p);
    var res = new Res { H = H };
    int nIn = runs.Sum(L => Calc.Cnt(L - 2 * a, sv)), nOut = runs.Sum(L => Calc.Cnt(L - 2 * a, sv2));
    // With starters the wall bar starts at the joint hGo above the basement slab and laps with
    // them; without, it runs from the foundation beam, aGM above its bottom, with a foot leg.
    double top = H - V(p, "dTop");
    double[] vIn = cho ? new[] { top - hGo + Lap(p, dv), moc } : new[] { top + hGM - aGM, moc };
    double[] vOut = cho ? new[] { top - hGo + Lap(p, dv2), moc } : new[] { top + hGM - aGM, moc };
    res.Bars.Add(Calc.Bar("v", "Thép đứng mặt trong", dv, "L", vIn, nIn, "Ø" + I(dv) + "a" + I(sv)));
    res.Bars.Add(Calc.Bar("v2", "Thép đứng mặt ngoài", dv2, "L", vOut, nOut, "Ø" + I(dv2) + "a" + I(sv2)));
    if (cho) {
      res.Bars.Add(Calc.Bar("c1", "Thép chờ mặt trong (trong dầm móng)", dv, "L", new[] { hGM - aGM + hGo + Lap(p, dv), chan }, nIn, "Ø" + I(dv) + "a" + I(sv)));
      res.Bars.Add(Calc.Bar("c2", "Thép chờ mặt ngoài (trong dầm móng)", dv2, "L", new[] { hGM - aGM + hGo + Lap(p, dv2), chan }, nOut, "Ø" + I(dv2) + "a" + I(sv2)));
    }
    if (dt > 0)
      res.Bars.Add(Calc.Bar("t", "Thép tăng cường chân vách mặt ngoài", dt, "L", new[] { hGM - aGM + V(p, "ht"), chan }, runs.Sum(L => Calc.Cnt(L - 2 * a, st)), "Ø" + I(dt) + "a" + I(st)));
    int rows = Calc.Cnt(H - 100, p["sn"]);
    foreach (var grp in runs.GroupBy(L => Math.Round(L)))
      res.Bars.Add(Calc.Bar("n" + res.Bars.Count, "Thép ngang vách L=" + I(grp.Key) + " (2 lớp)", p["dn"], "I", new[] { grp.Key - 2 * a }, 2 * rows * grp.Count(), "Ø" + I(p["dn"]) + "a" + I(p["sn"])));
    // Each joint between two runs is a corner: both faces get an L bar per horizontal row.
    if (runs.Count > 1 && goc > 0)
      res.Bars.Add(Calc.Bar("g", "Thép góc vách", p["dn"], "L", new[] { goc, goc }, 2 * rows * (runs.Count - 1), "Ø" + I(p["dn"]) + "a" + I(p["sn"])));
    double hook = Math.Max(75.0, 6 * p["dc"]);
    res.Bars.Add(Calc.Bar("k", "Thép móc (đai C) giữ hai lớp", p["dc"], "I", new[] { t - 2 * a + 2 * hook }, runs.Sum(L => Calc.Cnt(L - 2 * a, p["ac"])) * Calc.Cnt(H - 100, p["ac"]), "Ø" + I(p["dc"]) + "a" + I(p["ac"])));
    double Lt = runs.Sum();
    res.Parts.Add(new Part { Code = "BTV", Name = "Bê tông vách tầng hầm " + I(t) + " (tổng dài " + I(Lt) + ")", Dims = new double?[] { Lt / 1000, t / 1000, (H - hd) / 1000 } });
    res.Parts.Add(new Part { Code = "VKV", Name = "Ván khuôn vách (2 mặt)", Dims = new double?[] { 2 * Lt / 1000, null, (H - hd) / 1000 } });
    return Calc.Done(res);
  }

  /// <summary>Mặt cắt đứng vách (dầm móng, sàn hầm, thép hai mặt) và bảng thống kê.</summary>
  public static List<View> Detail(Mong it, int n, Res r) {
    var p = it.P;
    double S = Ctx.G("sDet"), a = p["a"], t = p["t"], H = p["H"], hGM = V(p, "hGM"), tSH = V(p, "tSH"), hGo = V(p, "hGo");
    var d = new Dwg(S);
    d.R(0, 0, t, H, "BT", null);
    d.R(-t, -hGM, 2 * t, 0, "BT", null);
    d.L(t, -tSH, t + 4 * t, -tSH, "BT"); d.L(t, 0, t + 4 * t, 0, "BT");
    if (hGo > 0) d.L(0, hGo, t, hGo, "BT", "DASHED");
    double xi = t - a - p["dv"] / 2, xo = a + p["dv"] / 2, z0 = -hGM + V(p, "aGM"), top = H - V(p, "dTop");
    d.L(xi, z0, xi, top, "THEP"); d.L(xo, z0, xo, top, "THEP");
    d.L(xi, top, xi - V(p, "moc"), top, "THEP"); d.L(xo, top, xo + V(p, "moc"), top, "THEP");
    foreach (var b in r.Bars.Where(b => b.Key == "v" || b.Key == "v2"))
      d.Shelf(b.Key == "v" ? t + 6 * S : -6 * S, H / 2, b.Mk, b.Lab, b.Key == "v");
    d.ChainV(new[] { -hGM, 0, H }, -t, -t - 7 * S);
    d.Title(t / 2, -hGM - 14 * S, "MẶT CẮT VÁCH " + it.Name, "DÀY " + I(t) + ", TỔNG DÀI " + I(Runs(p).Sum()));
    return new List<View> { new View("Mặt cắt vách", d), new View("Thống kê thép", Views.Schedule("THỐNG KÊ CỐT THÉP VÁCH " + it.Name, r.Bars, n, "than", it.Name)) };
  }
}
