/*
 * Turns a column's text inputs into a rebar schedule, concrete and formwork quantities, and
 * elevation and section drawings for each storey. Sync parses the item's text fields into numbered
 * keys of its parameter dictionary. Storeys reads those keys into St records, Layout places the
 * longitudinal bars and gives each one splice group 1 or 2, and Compute builds a Res whose bars
 * are indexed in Res.At under Key(storey, group, kind) before identical bars are merged. Detail,
 * Panel and Section redraw each storey and look bars up through the same keys, so they need the
 * Res that Compute made from the same parameters. Compute and Detail both call Setup first,
 * because Leg and the top-bend drawings read the static CTop it sets, while the thread-static
 * Split flag decides whether ties are counted per storey and whether merging happens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia;

public static class ColShop {
  /// <summary>
  /// Separators for every text list that Sync reads, so a single token can never contain a space,
  /// comma or semicolon.
  /// </summary>
  static readonly char[] Sep = { ' ', ',', ';' };
  /// <summary>
  /// Per-thread switch. When it is true, Compute emits one closed-tie and cross-tie entry per
  /// storey, with the storey index as a key suffix, and skips Merge.
  /// </summary>
  [ThreadStatic] public static bool Split;

  /// <summary>
  /// One storey as built by Storeys. Code −1 gives the basement name, any value from 100 up gives
  /// the roof name, and other values give a numbered name. Z is the height of the s1 tie zone,
  /// already clipped to H. Z0 is the running base height, Lap and Gap come from the larger of this
  /// and the lower diameter, and Off is half the sum of both diameters.
  /// </summary>
  public class St { public int K; public int Code; public double H, D, Z, Z0, Lap, Gap, Off, DPrev; public string Name => Code >= 0 ? (Code < 100 ? "TẦNG " + Code : "TẦNG MÁI") : "TẦNG HẦM"; }
  /// <summary>
  /// Bar position in the section. On a rectangle, Row runs 1..nH down the left (Face −1) and right
  /// (Face 1) faces, and intermediate bars on the top and bottom edges use Face 0 with Row 0 or
  /// nH+1. G is the splice group, 1 or 2.
  /// </summary>
  public class Pos { public double X, Y; public int G, Row, Face; }
  public class Run { public int K, G, Kind, N; public string Key; public double Z0, Z1, Leg, Foot; }

  /// <summary>
  /// Distance from the supporting beam's top face to the bend of a bottom foot. It is also the
  /// fallback for CTop.
  /// </summary>
  public const double CBot = 70;
  /// <summary>
  /// Static but not thread-static, so the last Setup call on any thread decides the value that Leg
  /// and the drawings use.
  /// </summary>
  static double CTop = 70;

  static double V(Dictionary<string, double> p, string k, double def = 0) => p.TryGetValue(k, out var v) ? v : def;
  static string I(double v) => Calc.I(v);
  static double[] pt(double x, double y) => new[] { x, y };
  /// <summary>
  /// Rounds up to a multiple of 50. The small tolerance keeps exact multiples in place: 600 stays
  /// 600 and 601 becomes 650.
  /// </summary>
  static double Up50(double v) => Math.Ceiling(v / 50 - 1e-9) * 50;
  /// <summary>
  /// Parses with the invariant culture after trimming. A null string is treated as empty and fails.
  /// </summary>
  static bool Num(string s, out double v) => double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

  /// <summary>
  /// A missing or non-positive cTop falls back to CBot, so CTop is always positive after this call.
  /// </summary>
  static void Setup(Dictionary<string, double> p) { double c = V(p, "cTop", CBot); CTop = c > 0 ? c : CBot; }

  /// <summary>
  /// True only after Sync has stored at least one valid storey.
  /// </summary>
  public static bool On(Dictionary<string, double> p) => V(p, "nT") > 0;

  /// <summary>
  /// Rebuilds every derived numbered key from the item's text fields. Old keys are removed first so
  /// that a shorter new list leaves no stale entries behind.
  /// </summary>
  public static void Sync(Mong it) {
    var p = it.P;
    // The digit test on the third character limits removal to numbered keys such as "tH0" or
    // "nL3", so keys like "nT" are removed separately below.
    foreach (var k in p.Keys.Where(k => k.Length > 2 && char.IsDigit(k[2]) && (k.StartsWith("tH") || k.StartsWith("tD") || k.StartsWith("tZ") || k.StartsWith("tN") || k.StartsWith("gi") || k.StartsWith("ch") || k.StartsWith("nL") || k.StartsWith("nR"))).ToList()) p.Remove(k);
    foreach (var k in p.Keys.Where(k => k.Length > 3 && char.IsDigit(k[3]) && (k.StartsWith("nCL") || k.StartsWith("nCR"))).ToList()) p.Remove(k);
    foreach (var k in new[] { "nT", "giN", "chN", "nhN", "nhM" }) p.Remove(k);
    int n = 0;
    // Each "tang" token is label:H:D[:Z]. For example, "T2:3300:20:900" stores tN=2, tH=3300,
    // tD=20 and tZ=900 at the next index. Tokens with fewer than three parts or a non-positive H
    // or D are skipped and do not use up an index.
    foreach (var seg in it.TS("tang").Split(Sep, StringSplitOptions.RemoveEmptyEntries)) {
      var a = seg.Split(':');
      if (a.Length >= 3 && Num(a[1], out var hh) && Num(a[2], out var dd) && hh > 0 && dd > 0) {
        // A missing or unparsable Z leaves z at 0, and negative values are clamped to 0. Storeys
        // then treats 0 as a tie zone covering the whole height.
        double z = 0; if (a.Length > 3) Num(a[3], out z);
        // "H" maps to −1 and "M" to 100. A number after an optional leading T is used as it is,
        // and any other label falls back to its 1-based position.
        double lab = a[0].Trim().ToUpperInvariant() switch { "H" => -1, "M" => 100, var s => Num(s.TrimStart('T'), out var c) ? c : n + 1 };
        p["tN" + n] = lab;
        p["tH" + n] = hh; p["tD" + n] = dd; p["tZ" + n] = Math.Max(0, z); n++;
      }
    }
    if (n > 0) p["nT"] = n;
    Rows(it, "giang", "gi", "giN");
    Rows(it, "cho", "ch", "chN");
    var g = it.TS("nhom").Split(Sep, StringSplitOptions.RemoveEmptyEntries);
    // The first "nhom" token lists the group of each left-face row as digits 1 or 2. A right-face
    // token is used only if it has the same length and the same digits, and otherwise the left
    // list is copied.
    if (g.Length > 0 && g[0].All(ch => ch == '1' || ch == '2')) {
      var L = g[0]; var R = g.Length > 1 && g[1].Length == L.Length && g[1].All(ch => ch == '1' || ch == '2') ? g[1] : L;
      p["nhN"] = L.Length;
      // Subtracting 48 turns the digit characters '1' and '2' into the numbers 1 and 2.
      for (int i = 0; i < L.Length; i++) { p["nL" + i] = L[i] - 48; p["nR" + i] = R[i] - 48; }
      // The optional third token sets the group of the Face 0 intermediate bars, which defaults to
      // 2.
      p["nhM"] = g.Length > 2 && (g[2] == "1" || g[2] == "2") ? g[2][0] - 48 : 2;
    }
    var c2 = it.TS("nhomCho").Split(Sep, StringSplitOptions.RemoveEmptyEntries);
    if (c2.Length > 0 && c2[0].All(ch => ch == '1' || ch == '2')) {
      // Unlike "nhom", the right token is only length-checked. Any character other than '2' on
      // that side is stored as group 1.
      var L = c2[0]; var R = c2.Length > 1 && c2[1].Length == L.Length ? c2[1] : L;
      for (int i = 0; i < L.Length; i++) { p["nCL" + i] = L[i] - 48; p["nCR" + i] = R[i] == '2' ? 2 : 1; }
    }
  }

  /// <summary>
  /// Stores each token that parses to at least 1, rounded, under pre0, pre1 and so on. The count
  /// key is written only when something was stored, so an empty field leaves the count absent (Sync
  /// removed it earlier).
  /// </summary>
  static void Rows(Mong it, string key, string pre, string cnt) {
    int n = 0;
    foreach (var seg in it.TS(key).Split(Sep, StringSplitOptions.RemoveEmptyEntries)) {
      if (Num(seg, out var v) && v >= 1) it.P[pre + n++] = Math.Round(v);
    }
    if (n > 0) it.P[cnt] = n;
  }

  /// <summary>
  /// Row numbers stored under pre0..pre(cnt−1). Duplicates collapse, and a missing count gives an
  /// empty set.
  /// </summary>
  static HashSet<int> RowSet(Dictionary<string, double> p, string pre, string cnt) {
    var s = new HashSet<int>();
    for (int i = 0; i < (int)V(p, cnt); i++) s.Add((int)V(p, pre + i));
    return s;
  }

  /// <summary>
  /// A positive kNoi is a multiplier of the diameter, so kNoi 40 with d 20 gives an 800 lap.
  /// Otherwise BodyCalc supplies the lap.
  /// </summary>
  static double LapOf(Dictionary<string, double> p, double d) => V(p, "kNoi") > 0 ? p["kNoi"] * d : BodyCalc.Lap(d);

  /// <summary>
  /// Walks the storeys from the bottom and carries the previous diameter upward. The first storey's
  /// "previous" bar is the one below it: dCho if set, else tD0 or dM.
  /// </summary>
  public static List<St> Storeys(Dictionary<string, double> p) {
    int n = (int)V(p, "nT");
    var r = new List<St>();
    double y = 0;
    double prev = V(p, "dCho") > 0 ? p["dCho"] : V(p, "tD0", p["dM"]);
    // Khe so le giữa hai đợt nối = kKhe × Ø lớn (mặc định 10d).
    double gap = V(p, "kKhe", 10);
    for (int k = 0; k < n; k++) {
      double d = p["tD" + k], hv = p["tH" + k], z = V(p, "tZ" + k);
      // Lap and gap use the larger of the two diameters that meet. With prev 22, d 20 and kKhe 10,
      // Gap is 220 and Off is 21.
      double dm = Math.Max(prev, d);
      // Z0 accumulates the heights below, so storeys of 3600 and 3300 get Z0 values of 0 and 3600.
      r.Add(new St { K = k, Code = (int)p["tN" + k], H = hv, D = d, Z = z > 0 ? Math.Min(z, hv) : hv, Z0 = y, Lap = LapOf(p, dm), Gap = gap * dm, Off = (prev + d) / 2, DPrev = prev });
      y += hv; prev = d;
    }
    return r;
  }

  /// <summary>
  /// Lap and gap for bars that project above the topmost storey. The diameter used is the storey's
  /// own D, raised to dS when dS is larger.
  /// </summary>
  static void ChoLap(Dictionary<string, double> p, St s, out double ls, out double gs) {
    double dm = Math.Max(s.D, V(p, "dS") > 0 ? p["dS"] : s.D);
    ls = LapOf(p, dm); gs = V(p, "kKhe", 10) * dm;
  }

  /// <summary>
  /// Length of a bent anchor leg: at least 12d. When neoMinD k is set, it is also at least k·d
  /// minus the straight depth available in the beam, hdB − max(CTop, CBot), and the result is
  /// rounded up to 50. For d=20, k=30, hdB=500 and CTop=70, 600−430=170 is less than 240, so the
  /// result is 250.
  /// </summary>
  public static double Leg(double d, double hdB) {
    double k = Ctx.G("neoMinD");
    return Up50(Math.Max(12 * d, k > 0 ? k * d - (hdB - Math.Max(CTop, CBot)) : 0));
  }

  /// <summary>
  /// Non-rectangular shapes go to ShapeLayout. For a rectangle, xb and yb are the centre
  /// coordinates of the corner bars: half the size minus cover, tie diameter and half the bar.
  /// </summary>
  public static List<Pos> Layout(Dictionary<string, double> p, double d) {
    if (!ColShape.IsRect(p)) return ShapeLayout(p, d);
    double a = p["a"], dd = p["dd"], xb = p["b"] / 2 - a - dd - d / 2, yb = p["h"] / 2 - a - dd - d / 2;
    int nB = Math.Max(2, (int)p["nB"]), nH = Math.Max(2, (int)p["nH"]);
    // Row 1 is at the top (+yb) and row nH at the bottom. Columns run from left to right.
    double[] yc = Calc.Range(yb, -yb, nH), xc = Calc.Range(-xb, xb, nB);
    var pos = new List<Pos>();
    // Each side-face row holds a left and a right bar, so corners belong to rows 1 and nH. nB=3
    // and nH=4 give 8 side bars plus 2 edge bars.
    for (int r = 1; r <= nH; r++) {
      pos.Add(new Pos { X = -xb, Y = yc[r - 1], Row = r, Face = -1 });
      pos.Add(new Pos { X = xb, Y = yc[r - 1], Row = r, Face = 1 });
    }
    // Only the inner columns 1..nB−2 add top and bottom edge bars, because the end columns are
    // already the corners.
    for (int j = 1; j < nB - 1; j++) {
      pos.Add(new Pos { X = xc[j], Y = yb, Row = 0, Face = 0 });
      pos.Add(new Pos { X = xc[j], Y = -yb, Row = nH + 1, Face = 0 });
    }
    var cho = RowSet(p, "gi", "giN");
    // A custom "nhom" list is used only if its length matches the number of rows. A missing
    // per-row entry defaults to group 1, and edge bars take nhM.
    if ((int)V(p, "nhN") == nH) {
      foreach (var q in pos) q.G = q.Face == 0 ? (int)V(p, "nhM", 2) : (int)V(p, (q.Face < 0 ? "nL" : "nR") + (q.Row - 1), 1);
    } else if (cho.Count > 0) {
      foreach (var q in pos) q.G = q.Face != 0 && (q.Row == 1 || q.Row == nH || cho.Contains(q.Row)) ? 1 : 2;
    } else {
      // Xen kẽ nhóm 1/2 theo vòng quanh tiết diện.
      var ring = new List<Pos> { pos.First(q => q.Face == -1 && q.Row == 1) };
      // The ring runs clockwise from the top-left corner: top edge left to right, right face
      // downward, bottom edge right to left, then up the left face. Alternation therefore swaps
      // group for each neighbour, except at the seam when the count is odd.
      ring.AddRange(pos.Where(q => q.Face == 0 && q.Row == 0).OrderBy(q => q.X));
      ring.AddRange(pos.Where(q => q.Face == 1).OrderBy(q => q.Row));
      ring.AddRange(pos.Where(q => q.Face == 0 && q.Row == nH + 1).OrderByDescending(q => q.X));
      ring.AddRange(pos.Where(q => q.Face == -1 && q.Row > 1).OrderByDescending(q => q.Row));
      for (int i = 0; i < ring.Count; i++) ring[i].G = i % 2 == 0 ? 1 : 2;
    }
    return pos;
  }

  // Thép dọc cột không chữ nhật: sắp theo góc quanh trọng tâm, nhóm xen kẽ theo vòng.
  static List<Pos> ShapeLayout(Dictionary<string, double> p, double d) {
    // Bars are sorted by angle around their centroid, starting from the direction of the outline's
    // lower-left corner, or straight up when n is 1. Row becomes the position in that order.
    int n; double H, A, At, Apo;
    ColShape.Dims(p, out n, out H, out A, out At, out Apo);
    var pts = ColShape.Bars(n, H, A, At, Apo, p["a"], p["dd"], d, (int)V(p, "nB", 2), (int)V(p, "nH", 2));
    double mx = pts.Average(q => q[0]), my = pts.Average(q => q[1]);
    double a0 = n == 1 ? Math.PI / 2 : Math.Atan2(-A / 2 - my, -H / 2 - mx);
    Func<double[], double> ang = q => {
      // The angle is normalised into [0, 2π) with a small tolerance, so a bar exactly at the start
      // angle sorts first and not last.
      double u = Math.Atan2(q[1] - my, q[0] - mx) - a0;
      while (u < -1e-9) u += 2 * Math.PI;
      while (u >= 2 * Math.PI - 1e-9) u -= 2 * Math.PI;
      return u;
    };
    var o = pts.OrderBy(ang).ToList();
    var pos = new List<Pos>();
    int cust = (int)V(p, "nhN");
    for (int i = 0; i < o.Count; i++) {
      // Custom groups apply only when the count of "nhom" entries equals the number of bars. Any
      // value other than 2 is stored as group 1.
      int g = cust == o.Count ? (int)V(p, "nL" + i, 1) : (i % 2 == 0 ? 1 : 2);
      pos.Add(new Pos { X = o[i][0], Y = o[i][1], Row = i + 1, Face = o[i][0] < 0 ? -1 : 1, G = g == 2 ? 2 : 1 });
    }
    return pos;
  }

  /// <summary>
  /// Edge bars (Face 0) are never counted as continuing bars, even when their Row number is listed.
  /// </summary>
  static bool IsCho(Pos q, HashSet<int> cho) => q.Face != 0 && cho.Contains(q.Row);

  /// <summary>
  /// Returns the splice group that a continuing bar takes in the column above. It comes from the
  /// "nhomCho" entry at the same index as the bar's row in the "ch" list, and falls back to the
  /// bar's own group. Polygons read only the left list.
  /// </summary>
  static int TopG(Dictionary<string, double> p, Pos q) {
    bool rect = ColShape.IsRect(p);
    for (int k = 0; k < (int)V(p, "chN"); k++) {
      if ((int)V(p, "ch" + k) == q.Row)
        return (int)V(p, (rect ? q.Face < 0 ? "nCL" : "nCR" : "nCL") + k, q.G); // đa giác có 1 bộ
    }
    return q.G;
  }

  // Đai: bước s1 từ 50 tới cao độ Z, sau đó bước s2 tới cách đỉnh 50.
  public static List<double> Ties(Dictionary<string, double> p, St s) {
    // Example with H=3000, Z=900, s1=100 and s2=200: the s1 loop gives 50..850 (9 ties), and the
    // s2 loop continues from 1050 to 2950 (10 ties). If Z is below 50, the s2 loop starts at 50.
    double s1 = p["s1"], s2 = p["s2"];
    var r = new List<double>();
    double y = 50;
    while (y <= s.Z + 1e-6 && y <= s.H - 50 + 1e-6) { r.Add(y); y += s1; }
    y = r.Count > 0 ? r.Last() + s2 : 50;
    while (y <= s.H - 50 + 1e-6) { r.Add(y); y += s2; }
    return r;
  }

  /// <summary>
  /// Cross ties exist only for rectangles with at least one "gi" row. Their levels start at 50 and
  /// go up by sm (default 300) while they stay at least 50 below the top.
  /// </summary>
  public static List<double> CrossTies(Dictionary<string, double> p, St s) {
    var r = new List<double>();
    if (V(p, "giN") < 1 || !ColShape.IsRect(p)) return r;
    double sm = V(p, "sm", 300);
    for (double y = 50; y <= s.H - 50 + 1e-6; y += sm) r.Add(y);
    return r;
  }

  /// <summary>
  /// Key of a longitudinal bar entry, for example storey 2, group 1, kind 0 gives "c2g1t0". Kind 0
  /// is a spliced storey bar, 1 a bar bent into the top beam, and 2 or 3 a continuing bar lapped in
  /// upper group 1 or 2. Group 0 is a combined entry.
  /// </summary>
  static string Key(int k, int g, int kind) => "c" + k + "g" + g + "t" + kind;

  // ------------------------------------------------------------------
  // Sắt thép
  // ------------------------------------------------------------------
  public static Res Compute(Dictionary<string, double> p) {
    // Setup must come first because Leg reads CTop. With no storeys, the result is finished empty
    // and Merge is skipped.
    Setup(p);
    var r = new Res();
    var sts = Storeys(p);
    int M = sts.Count;
    if (M == 0) return Calc.Done(r);
    double a = p["a"], b = p["b"], h = p["h"], dd = p["dd"], hd = p["hd"];
    int chan = (int)V(p, "chan");
    double hdChan = V(p, "hdChan") > 0 ? p["hdChan"] : hd;
    bool top = p["top"] > 0;
    var cho = RowSet(p, "ch", "chN");

    int mk = 1; Func<int, string> M10 = no => "" + no;
    // Bar counts for every storey come from a layout made with the first storey's diameter. c1 and
    // c2 count the continuing side bars of each group only when the top bend applies.
    var pos = Layout(p, sts[0].D);
    int n1 = pos.Count(q => q.G == 1), n2 = pos.Count(q => q.G == 2);
    int c1 = top ? pos.Count(q => q.G == 1 && IsCho(q, cho)) : 0, c2 = top ? pos.Count(q => q.G == 2 && IsCho(q, cho)) : 0;
    var s0 = sts[0];
    string curT = s0.Name;
    // Adds a schedule bar stamped with the current storey name. Counts of zero or less are dropped
    // without using up a mark number, so marks stay consecutive.
    Action<string, string, double, string, double[], int> add = (key, name, d, type, dims, n) => {
      if (n <= 0) return; var bar = Calc.Bar(key, name, d, type, dims, n, Calc.LabN(n, d)); bar.Mark = M10(mk++); bar.Tang = curT; r.Bars.Add(bar);
    };

    // Thép chờ trong dầm đỡ (tầng 1).
    if (chan == 1) {
      // Both groups start (hdChan − CBot) deep in the supporting beam, with a foot of length Leg.
      // Group 1 rises one lap and group 2 rises two laps plus the gap. With hdChan 500, Lap 800
      // and Gap 220, the straight lengths are 1230 and 2250.
      double dh = s0.DPrev;
      double hs = hdChan - CBot;
      double leg = Leg(dh, hdChan);
      add("w1", "Thép chờ trong dầm đỡ, nhóm nối 1 (neo bẻ trong dầm)", dh, "L", new[] { hs + s0.Lap, leg }, n1);
      add("w2", "Thép chờ trong dầm đỡ, nhóm nối 2 (neo bẻ trong dầm)", dh, "L", new[] { hs + 2 * s0.Lap + s0.Gap, leg }, n2);
    }

    // For each storey the bottom end depends on the starting mode. With chan 2 in the first
    // storey, bars start in the supporting beam with a foot. Otherwise group 1 starts at the floor
    // and group 2 at Lap+Gap, each with a cranked lap of length clen at the bottom.
    for (int k = 0; k < M; k++) {
      var s = sts[k];
      bool last = k == M - 1;
      var nx = last ? null : sts[k + 1];
      string tsub = " " + s.Name.ToLower(CultureInfo.CurrentCulture);
      curT = s.Name;
      bool firstCho = chan == 2 && k == 0;
      double foot = firstCho ? Leg(s.D, hdChan) : 0;
      double fy = firstCho ? -(hdChan - CBot) : 0;
      double tcho = fy;
      double cy = firstCho ? fy : s.Lap + s.Gap;
      double clen = firstCho ? 0 : s.Lap;

      // Bars that do not bend at the top reach past the storey by the lap of the storey above, or
      // of ChoLap for the last storey. Group 2 reaches one lap plus the gap further.
      if (!last || !top) {
        double nL = nx != null ? nx.Lap : 0, nG = nx != null ? nx.Gap : 0;
        if (nx == null) ChoLap(p, s, out nL, out nG);
        double end1 = s.H + nL;
        double end2 = s.H + 2 * nL + nG;
        // The two groups end at the same level only when the upper lap and gap are both zero. One
        // group-0 entry then covers every bar.
        if (firstCho && Math.Abs(end1 - end2) < 1)
          add(Key(k, 0, 0), "Thép dọc" + tsub, s.D, "L", new[] { end1 - tcho, foot }, n1 + n2);
        else {
          // With H=3600, Lap 800 and Gap 220 in both storeys, group 1 spans 0..4400 and group 2
          // spans 1020..5420. Both have dims {800, 3600}, which is why Merge later joins them.
          add(Key(k, 1, 0), "Thép dọc" + tsub + ", nhóm nối 1" + (firstCho ? "" : " (đầu dưới uốn xiên 1:10)"), s.D, firstCho ? "L" : "K", firstCho ? new[] { end1 - tcho, foot } : new[] { clen, end1 - tcho - clen }, n1);
          add(Key(k, 2, 0), "Thép dọc" + tsub + ", nhóm nối 2" + (firstCho ? "" : " (đầu dưới uốn xiên 1:10)"), s.D, firstCho ? "L" : "K", firstCho ? new[] { end2 - cy, foot } : new[] { clen, end2 - cy - clen }, n2);
        }
      } else {
        // Tầng trên cùng: thép dọc bẻ neo vào dầm đỉnh, điểm bẻ cách mặt trên dầm CTop.
        double bendY = s.H - CTop, lenTop = Leg(s.D, hd);
        // The top storey bends at H − CTop with a leg sized for the top beam depth hd. Continuing
        // bars are removed from the bent counts and scheduled separately below.
        double llc, ggc; ChoLap(p, s, out llc, out ggc);
        if (firstCho) {
          add(Key(k, 0, 1), "Thép dọc" + tsub + " (neo bẻ trong dầm đỡ và dầm đỉnh)", s.D, "U", new[] { foot, bendY - fy, lenTop }, n1 + n2 - c1 - c2);
        } else {
          add(Key(k, 1, 1), "Thép dọc" + tsub + ", nhóm nối 1, bẻ neo vào dầm (đầu dưới uốn xiên 1:10)", s.D, "KL", new[] { clen, bendY - tcho - clen, lenTop }, n1 - c1);
          add(Key(k, 2, 1), "Thép dọc" + tsub + ", nhóm nối 2, bẻ neo vào dầm (đầu dưới uốn xiên 1:10)", s.D, "KL", new[] { clen, bendY - cy - clen, lenTop }, n2 - c2);
        }
        // Thanh ở hàng chờ đi tiếp lên làm thép chờ cột phía trên, theo nhóm nối phía trên.
        for (int grp = 1; grp <= 2; grp++)
          for (int t = 1; t <= 2; t++) {
            // Each of the four entries (lower group by upper group) counts only the continuing
            // bars with that pairing. Entries with zero bars are dropped by add.
            int cnt = pos.Count(q => q.G == grp && IsCho(q, cho) && TopG(p, q) == t);
            double cy0 = grp == 1 ? tcho : cy,
                   end = t == 1 ? s.H + llc : s.H + 2 * llc + ggc;
            add(Key(k, grp, 1 + t), "Thép dọc" + tsub + ", nhóm nối " + grp + ", đi tiếp làm thép chờ cột phía trên (nối nhóm " + t + ")", s.D, firstCho ? "L" : "K", firstCho ? new[] { end - fy, foot } : new[] { clen, end - cy0 - clen }, cnt);
          }
      }
    }

    // Đai kín và đai móc: gộp mọi tầng, hoặc tách theo tầng khi Split.
    int giN = (int)V(p, "giN");
    // The first shape tie is used in place of the rectangular closed tie for non-rectangles. Any
    // further shape ties get their own entries with marks kS1+i.
    bool rect = ColShape.IsRect(p);
    var shapeTies = ColShape.Ties(p);
    // Without Split, all storeys form one set, so a single "st" entry carries the tie total of the
    // whole column.
    IEnumerable<St[]> sets = !Split ? new[] { sts.ToArray() } : sts.Select(s => new[] { s });
    foreach (var set in sets) {
      int nTie = set.Sum(s => Ties(p, s).Count);
      // Each cross-tie level holds giN ties.
      int nCross = set.Sum(s => CrossTies(p, s).Count) * giN;
      string sfx = Split ? set[0].K.ToString() : "";
      var st = rect ? Calc.Bar("st" + sfx, "Đai kín cột (móc 135°)", dd, "O", new[] { b - 2 * a, h - 2 * a }, nTie, "Ø" + I(dd))
                    : Calc.Bar("st" + sfx, shapeTies[0].Name, dd, shapeTies[0].Type, shapeTies[0].Dims, nTie, "Ø" + I(dd));
      st.Mark = "S" + I(V(p, "kS1", 1));
      st.Tang = Split ? set[0].Name : null;
      r.Bars.Add(st);
      for (int i = 1; i < (rect ? 0 : shapeTies.Count); i++) {
        var tb = Calc.Bar("st" + sfx + "_" + i, shapeTies[i].Name, dd, shapeTies[i].Type, shapeTies[i].Dims, nTie, "Ø" + I(dd));
        tb.Mark = "S" + I(V(p, "kS1", 1) + i);
        tb.Tang = st.Tang;
        r.Bars.Add(tb);
      }
      if (nCross > 0) {
        var ct = Calc.Bar("ct" + sfx, "Đai móc một nhánh (móc 135°)", dd, "S", new[] { b - 2 * a }, nCross, "Ø" + I(dd) + "a" + I(V(p, "sm", 300)));
        ct.Mark = "S" + I(V(p, "kS5", 5));
        ct.Tang = Split ? set[0].Name : null;
        r.Bars.Add(ct);
      }
    }

    // Bê tông và ván khuôn từng tầng.
    double hsTren = V(p, "hsTren");
    // The concrete height runs from the floor to hsTren below the top when hsTren is set, and
    // otherwise to the beam underside hd. Values are in metres, and non-rectangular sections give
    // their area in m² with an empty middle dimension.
    string size = ColShape.SizeText(p);
    foreach (var s in sts) {
      string tn = s.Name.ToLower(CultureInfo.CurrentCulture);
      string span = hsTren > 0 ? " (sàn → đáy sàn trên, gồm nút cột – dầm)" : " (sàn → đáy dầm)";
      double hc = (s.H - (hsTren > 0 ? hsTren : hd)) / 1000;
      if (rect)
        r.Parts.Add(new Part { Code = "BTCO", Name = "Bê tông cột " + size + " " + tn + span, Dims = new double?[] { b / 1000, h / 1000, hc }, Tang = s.Name });
      else
        r.Parts.Add(new Part { Code = "BTCO", Name = "Bê tông cột " + size + " " + tn + " (diện tích tiết diện × " + span.Substring(2), Dims = new double?[] { ColShape.Area(p) / 1e6, null, hc }, Tang = s.Name });
      // Formwork always stops at the beam underside, whatever hsTren says.
      r.Parts.Add(new Part { Code = "VKCO", Name = "Ván khuôn cột " + tn + " (sàn → đáy dầm)", Dims = new double?[] { ColShape.Perimeter(p) / 1000, null, (s.H - hd) / 1000 }, Tang = s.Name });
    }

    r.H = sts.Sum(q => q.H);
    var res = Calc.Done(r);
    // At is filled before Merge, so it keeps the per-storey bar objects that the drawings look up
    // by key.
    foreach (var bar in res.Bars) res.At[bar.Key] = bar;
    if (!Split) Merge(res);
    return res;
  }

  /// <summary>
  /// Joins longitudinal bars with equal diameter, shape, dims, length and Nl (often the two splice
  /// groups, or identical storeys) into one schedule line. The counts are added and marks are
  /// renumbered.
  /// </summary>
  static void Merge(Res res) {
    var arr = new List<Bar>();
    var idx = new Dictionary<string, Bar>();
    var remap = new Dictionary<Bar, Bar>();
    foreach (var bar in res.Bars) {
      // Không gộp đai (số hiệu S…) và thanh tính trung bình.
      string sig = (bar.Mark != null && bar.Mark.StartsWith("S")) || bar.Avg ? null : bar.D + "|" + bar.Type + "|" + string.Join(",", bar.Dims) + "|" + bar.Len + "|" + bar.Nl;
      Bar b;
      if (sig != null && idx.TryGetValue(sig, out b)) {
        b.N += bar.N;
        // The group suffix is stripped and a combined note is added only when the name does not
        // already end with ')'. The name is therefore renamed at most once.
        if (!b.Name.EndsWith(")")) b.Name = b.Name.Replace(", nhóm nối 1", "").Replace(", nhóm nối 2", "") + " (các nhóm nối so le)";
      } else {
        b = new Bar { Key = bar.Key, Name = bar.Name, Type = bar.Type, Lab = bar.Lab, D = bar.D, N = bar.N, No = bar.No, Nl = bar.Nl, Len = bar.Len, Dims = bar.Dims,
                      Mark = bar.Mark, Avg = bar.Avg, Txt = bar.Txt, Lens = bar.Lens };
        if (sig != null) idx[sig] = b;
        arr.Add(b);
      }
      remap[bar] = b;
    }
    int no = 1;
    // Non-tie marks are renumbered 1, 2, … in schedule order, and tie marks starting with S keep
    // their values.
    for (int i = 0; i < arr.Count; i++) { if (!(arr[i].Mark ?? "").StartsWith("S")) arr[i].Mark = "" + no++; arr[i].No = i + 1; }
    // The unmerged bars still held in At take the merged mark, so drawing tags match the schedule.
    foreach (var pair in remap) pair.Key.Mark = pair.Value.Mark; // vẽ theo thanh riêng nhưng thống kê theo nhóm gộp
    res.Bars = arr;
    res.Kg = arr.Sum(b => b.KgPer);
  }

  // ------------------------------------------------------------------
  // Bản vẽ
  // ------------------------------------------------------------------
  static Bar BarAt(Res r, int k, int g, int kind) => r.At.TryGetValue(Key(k, g, kind), out var b) ? b : r.At.TryGetValue(Key(k, 0, kind), out var b0) ? b0 : null;

  public static List<View> Detail(Mong it, int n, Res r) {
    var p = it.P;
    // Setup is repeated here because CTop drives the top-bend positions in every panel.
    Setup(p);
    double sd = Ctx.G("sDet");
    var sts = Storeys(p);
    var d = new Dwg(sd);

    // -------- Mặt đứng từng tầng --------
    double x0 = 0;
    // Each storey panel is shifted so its left edge sits at x0, and panels are placed left to
    // right with a spacing of 24 drawing units.
    for (int k = 0; k < sts.Count; k++) {
      var pan = Panel(it, p, r, sts, k);
      var b = pan.Bounds();
      pan.Translate(x0 - b.X0, 0);
      d.Es.AddRange(pan.Es);
      x0 += b.W + 24 * sd;
    }

    // -------- Bảng ghi chú --------
    var all = d.Bounds();
    // The title and the notes sit below the lowest point of all panels.
    double y = all.Y0 - 10 * sd;
    d.Title((all.X0 + all.X1) / 2, y - 6 * sd, "CỘT " + it.Name + " (" + ColShape.SizeText(p) + ")", "SỐ LƯỢNG: " + n.ToString("00") + " CỘT");
    Notes(d, p, all.X0, y - 22 * sd);

    // -------- Bảng thống kê --------
    string ten = "CỘT";
    var sch = Views.Schedule("THỐNG KÊ CỐT THÉP " + ten + " " + it.Name, r.Bars, n, "than", it.Name, p["a"] + p["dd"], null, LapNote(p), null);
    // When kcNhanCot is set, the schedule's cover note is replaced with a column note giving both
    // a and a+dd. The same text is also patched into the shared notes when they are active.
    if (Ctx.G("kcNhanCot") > 0) { foreach (var e in sch.Es.Where(q => q.T == 'T' && q.S!=null && q.S.StartsWith("3. Lớp bê tông bảo vệ cốt thép "))) { e.S = "3. Lớp bê tông bảo vệ cốt thép cột " + I(p["a"]) + " mm (tính tới mép thép đai; tới mép thép dọc " + I(p["a"]+p["dd"]) + " mm)."; } if (GhiChuChung.On) GhiChuChung.Patch("CỘT", "Lớp bê tông bảo vệ cốt thép ", "Lớp bê tông bảo vệ cốt thép cột " + I(p["a"]) + " mm (tính tới mép thép đai; tới mép thép dọc " + I(p["a"]+p["dd"]) + " mm)."); }
    return new List<View> { new View("Mặt đứng cột theo tầng", d), new View("Thống kê thép", sch) };
  }

  /// <summary>
  /// One continuous storey starting in the beam (chan 2) has no splices, so only the anchor rule is
  /// returned.
  /// </summary>
  static List<string> LapNote(Dictionary<string, double> p) {
    double k = Ctx.G("neoMinD");
    if (V(p, "chan") == 2 && V(p, "nT") <= 1)
      return new List<string> { "Thép dọc liền từ dầm đỡ tới dầm đỉnh (không nối); đoạn bẻ hai đầu ≥ 12d" + (k > 0 ? ", tổng neo trong mỗi dầm ≥ " + I(k) + "d" : "") + "." };
    var L = new List<string>();
    L.Add("Nối chồng thép dọc cột " + (V(p, "kNoi") > 0 ? I(p["kNoi"]) + "d theo chi tiết cột của thiết kế" : "theo TCVN 5574:2018") + ", so le hai đợt, khe giữa hai đợt " + I(V(p, "kKhe", 10)) + "d (d: Ø thanh lớn);");
    L.Add("   thép dọc tầng trên cùng bẻ neo vào dầm: đoạn bẻ ≥ 12d" + (k > 0 ? ", tổng neo trong dầm ≥ " + I(k) + "d" : "") + ".");
    return L;
  }

  /// <summary>
  /// Builds the numbered note lines according to the section kind, the top bend and the starter
  /// mode. When shared notes are on, the lines are handed over and nothing is drawn here.
  /// </summary>
  static void Notes(Dwg d, Dictionary<string, double> p, double x, double y) {
    double s = d.S; int chan = (int)V(p, "chan");
    // Same no-splice condition as LapNote.
    bool keo = chan == 2 && V(p, "nT") <= 1; // thép liền không nối: bỏ câu nối chồng
    var L = new List<string> { "GHI CHÚ:" };
    if (!keo) {
      L.Add("Thép dọc nối chồng " + (V(p, "kNoi") > 0 ? I(p["kNoi"]) + "d" : "theo TCVN 5574:2018") + ", hai đợt so le (nhóm 1 nối sát mặt sàn, nhóm 2 nối cao hơn), khe giữa hai đợt " + I(V(p, "kKhe", 10)) + "d; d là Ø thanh lớn.");
      L.Add("Thanh phía trên uốn xiên 1:10 ngay trên đoạn nối, áp sát thanh phía dưới.");
    }
    int kind = ColShape.Kind(p);
    if (kind == 1) {
      L.Add("Đai S" + I(V(p, "kS1", 1)) + " vòng tròn, nối chồng hai đầu ≥ 30d, móc 135°; đai đầu tiên cách mặt sàn 50.");
    } else if (kind == 2) {
      L.Add("Đai S" + I(V(p, "kS1", 1)) + " (nhánh ngang) và S" + I(V(p, "kS1", 1) + 1) + " (nhánh đứng) kín, móc 135°, chồng nhau ở góc chữ L, cùng bước; đai đầu tiên cách mặt sàn 50.");
    } else {
      L.Add("Đai S" + I(V(p, "kS1", 1)) + " kín, móc 135°; đai đầu tiên cách mặt sàn 50." +
            (V(p, "giN") > 0 ? " Đai móc S" + I(V(p, "kS5", 5)) + " ôm thanh dọc ở các hàng có đai móc." : ""));
    }
    if (p["top"] > 0)
      L.Add("Thép dọc tầng trên cùng bẻ 90° vào trong lõi dầm đỉnh, điểm bẻ cách mặt trên dầm " + I(CTop) + " (nằm dưới các lớp thép trên của dầm).");
    if (V(p, "rau") > 0) L.Add("Mặt cột tiếp giáp tường xây: râu tường Ø8a420 chờ sẵn (hoặc khoan cấy), vươn vào tường 500 (theo bản vẽ cấu tạo chung kết cấu); vị trí theo bản vẽ kiến trúc.");
    if (chan == 0) L.Add("Thép chờ từ móng (nét đứt) thể hiện vị trí nối; chiều dài neo trong móng theo bản vẽ móng.");
    if (chan == 3) L.Add("Thép chờ (nét đứt) là thép cột tầng dưới đi tiếp lên, đã thống kê ở cột phía dưới.");
    if (chan == 1) L.Add("Thép chờ đặt trong dầm đỡ trước khi đổ bê tông dầm, chân bẻ ngang tựa trên thép dưới của dầm.");
    if (chan == 2) L.Add("Thép dọc đặt liền từ dầm đỡ (không nối): chân bẻ ngang dọc theo trục dầm đỡ, tựa trên thép dưới của dầm; đầu trên bẻ dọc theo trục dầm đỉnh.");
    L.Add("Kích thước ghi bằng mm, cao độ ghi bằng m.");
    if (GhiChuChung.On) { GhiChuChung.Add("CỘT", L); return; }
    // The header is drawn unnumbered and later lines are numbered from 1, each 4.4 drawing units
    // lower.
    for (int i = 0; i < L.Count; i++)
      d.T(x, y - i * 4.4 * s, i == 0 ? L[0] : (i + ". " + L[i]), 2.5, 'l', 'b', 0, "TEXT", i == 0);
  }

  /// <summary>
  /// Draws one storey elevation with its support band, beam band, bars, ties, tags, dimensions and
  /// levels, plus a cross-section to its right. All y values are measured from the storey's floor.
  /// </summary>
  static Dwg Panel(Mong it, Dictionary<string, double> p, Res r, List<St> sts, int k) {
    double sd = Ctx.G("sDet");
    var d = new Dwg(sd);
    var s = sts[k];
    bool last = k == sts.Count - 1, top = p["top"] > 0, bend = last && top;
    double b = p["b"], hd = p["hd"], a = p["a"], dd = p["dd"];
    // Width of the annotation strip on each side of the column, at least 450.
    double tw = Math.Max(450, 1.8 * b); // dải ghi chú mỗi bên mặt đứng
    double h1 = s.H;
    int chan = (int)V(p, "chan");
    double hdChan = V(p, "hdChan") > 0 ? p["hdChan"] : hd;
    var cho = RowSet(p, "ch", "chN");
    // A top-bent storey whose layout has continuing bars must still show the lap zone above the
    // top, so the drawing is left open there.
    bool tajit = bend && Layout(p, s.D).Any(q => IsCho(q, cho));
    // xj places bars for this storey's diameter and xj2 for the lower diameter. e is the sideways
    // offset of a lapped bar.
    double xj = b / 2 - a - dd - s.D / 2;
    double xj2 = b / 2 - a - dd - s.DPrev / 2;
    double e = s.Off;
    double zz = h1 - hd;
    bool ngoc = chan == 2 && k == 0;
    var sk = last ? (St)null : sts[k + 1];
    double SKA = 0, SKG = 0;
    if (sk != null) { SKA = sk.Lap; SKG = sk.Gap; }
    else if (!top || tajit) ChoLap(p, s, out SKA, out SKG);
    bool open = !last || !top || tajit;
    double uEnd = open ? h1 + 2 * SKA + SKG + 250 : h1;
    // Bề dày phần đỡ dưới tầng: dầm đỡ, móng (vẽ 450) hoặc dầm đỡ riêng của tầng 1.
    double hdB = k > 0 || chan == 3 ? hd : (chan == 0 ? 450 : hdChan);

    // Draws a slab or beam band from y0 to y1 across the annotation strips. Each edge is broken
    // where the column passes through it, and zigzag breaks close both ends.
    Action<double, double, bool, bool> cutCol = (y0, y1, hasBelow, hasAbove) => {
      double X0 = -b / 2 - tw, X1 = b / 2 + tw;
      if (hasAbove) { d.L(X0, y1, -b / 2, y1, "BT"); d.L(b / 2, y1, X1, y1, "BT"); }
      else d.L(X0, y1, X1, y1, "BT");
      if (hasBelow) { d.L(X0, y0, -b / 2, y0, "BT"); d.L(b / 2, y0, X1, y0, "BT"); } else d.L(X0, y0, X1, y0, "BT");
      foreach (double x in new[] { X0, X1 }) VBrk(d, x, y0, y1);
    };
    // Support band under the storey: hd above another storey or with chan 3, a band drawn 450
    // thick for a foundation (chan 0), or hdChan for the beam modes.
    cutCol(-hdB, 0, k > 0 || chan == 3, true);
    if (k > 0 || chan == 3) {
      d.L(-b / 2, -hdB, -b / 2, -hdB - 250, "BT");
      d.L(b / 2, -hdB, b / 2, -hdB - 250, "BT");
      d.Brk(-b / 2, b / 2, -hdB - 250);
    } else {
      string t = chan == 0 ? "MÓNG" : "DẦM ĐỠ";
      d.T(b / 2 + tw * 0.5, -hdB / 2, t, 2.5, 'c', 'm');
    }
    d.L(-b / 2, 0, -b / 2, zz, "BT");
    d.L(b / 2, 0, b / 2, zz, "BT");
    cutCol(zz, h1, true, open);
    if (open) {
      d.L(-b / 2, h1, -b / 2, uEnd, "BT");
      d.L(b / 2, h1, b / 2, uEnd, "BT");
      d.Brk(-b / 2, b / 2, uEnd);
    }

    // -------- Thép dọc --------
    var tags = new List<Tuple<double, double, double, Bar, int>>();
    // kcNhanCot draws one run per distinct bar x and group. Otherwise the drawing is schematic,
    // with all of group 1 on the left face and all of group 2 on the right.
    bool kc = Ctx.G("kcNhanCot") > 0;
    var pos = Layout(p, s.D);
    var runs = new List<Tuple<double, int, int, List<Pos>>>();
    if (kc) {
      foreach (var q in pos.GroupBy(c => Math.Round(c.X, 3)).OrderBy(c => c.Key))
        foreach (var c in q.GroupBy(c => c.G).OrderBy(c => c.Key))
          runs.Add(Tuple.Create(c.First().X, c.First().Face, c.Key, c.ToList()));
    } else
      for (int grp = 1; grp <= 2; grp++) runs.Add(Tuple.Create(grp == 1 ? -xj : xj, grp == 1 ? -1 : 1, grp, pos.Where(q => q.G == grp).ToList()));

    if (!ngoc) { // thép chờ / thép tầng dưới phía dưới đoạn nối
      // The bars below run up from 250 under the support when they continue from below, and
      // otherwise from 60 above the support's bottom. They are dashed in the first storey for chan
      // 0 and chan 3.
      double tc = k > 0 || chan == 3 ? -hdB - 250 : -hdB + 60;
      string style = k == 0 && (chan == 0 || chan == 3) ? "DASHED" : null;
      double tcho = -(hdChan - CBot), foot = Leg(s.DPrev, hdChan);
      var gw1 = r.At.ContainsKey("w1") ? r.At["w1"] : null;
      var gw2 = r.At.ContainsKey("w2") ? r.At["w2"] : null;
      foreach (var gr in runs) {
        int face = gr.Item2, grp = gr.Item3;
        // Edge bars (Face 0) keep their relative position by scaling their x by xj2/xj.
        double xChan = face != 0 ? face * xj2 : gr.Item1 * xj2 / xj;
        double yEnd = grp == 1 ? s.Lap : 2 * s.Lap + s.Gap;
        if (k == 0 && chan == 1) {
          var w = new List<double[]>();
          if (face != 0) w.Add(pt(xChan + face * foot, tcho));
          w.Add(pt(xChan, tcho));
          w.Add(pt(xChan, yEnd));
          d.P(w, false, "THEP");
          var gt = grp == 1 ? gw1 : gw2;
          // Starter-bar tags sit 45% of a lap into the lap zone of their group. In kc mode the
          // last tuple item is the bar count, and otherwise it only tells the groups apart.
          if (gt != null) tags.Add(Tuple.Create(xChan, grp == 1 ? s.Lap * 0.45 : s.Lap + s.Gap + s.Lap * 0.45, (double)face, gt, kc ? gr.Item4.Count : grp));
        } else d.L(xChan, tc, xChan, yEnd, "THEP", style);
      }
    }

    // For chan 2 in the first storey, bars start in the supporting beam at −(hdChan − CBot) with a
    // foot of Leg(D, hdChan).
    double pAng = ngoc ? -(hdChan - CBot) : 0, foot0 = ngoc ? Leg(s.D, hdChan) : 0;
    double yTop = h1 - CTop;
    double footT = Leg(s.D, hd);
    int nb = 0;
    foreach (var gr in runs) {
      double xg = gr.Item1;
      int face = gr.Item2, grp = gr.Item3;
      double fx = face != 0 ? face : 1;
      double y0 = ngoc ? pAng : (grp == 1 ? 0 : s.Lap + s.Gap);
      double y1 = ngoc ? pAng : y0 + s.Lap;
      var pts = new List<double[]>();
      if (ngoc) {
        if (face != 0) pts.Add(pt(xg + face * foot0, pAng));
        pts.Add(pt(xg, pAng));
      } else {
        // A spliced bar starts offset by e beside the bar below, runs the lap, then cranks back
        // over 10e, which is a 1:10 slope. With e=21 it moves 21 over a height of 210.
        pts.Add(pt(xg - fx * e, y0));
        pts.Add(pt(xg - fx * e, y1));
        pts.Add(pt(xg, y1 + 10 * e));
      }
      double ey = grp == 1 ? h1 + SKA : h1 + 2 * SKA + SKG;
      var chosT = bend ? gr.Item4.Where(q => IsCho(q, cho)).Select(q => TopG(p, q)).Distinct().ToList() : new List<int>();
      // Continuing bars in this run set where the top line ends: at the higher group-2 level if
      // any of them lap in group 2.
      if (chosT.Count > 0) ey = chosT.Contains(2) ? h1 + 2 * SKA + SKG : h1 + SKA;
      if (bend) {
        // Each successive face run bends 1.6D lower so the bent legs in the beam do not overlap,
        // and only the first leg gets a dimension.
        double yb = yTop - (face != 0 ? nb : 0) * 1.6 * s.D;
        pts.Add(pt(xg, yb));
        if (face != 0) pts.Add(pt(xg - fx * footT, yb));
        d.P(pts, false, "THEP");
        if (tajit && (!kc || chosT.Count > 0)) d.L(xg, yb, xg, ey, "THEP");
        if (face != 0 && nb == 0) d.DimH(xg, xg - fx * footT, yb, yb + 5 * sd);
        if (face != 0) nb++;
      } else {
        pts.Add(pt(xg, ey));
        d.P(pts, false, "THEP");
      }
      var main = BarAt(r, k, grp, bend ? 1 : 0);
      // In a bent storey, continuing bars are left out of the main tag count because they have
      // their own entries.
      int nMain = gr.Item4.Count(q => !bend || !IsCho(q, cho));
      if (main != null && (!kc || nMain > 0)) tags.Add(Tuple.Create(xg, 0.0, (double)face, main, kc ? nMain : grp));
      foreach (int t in chosT) {
        var bt = r.At.ContainsKey(Key(k, grp, 1 + t)) ? r.At[Key(k, grp, 1 + t)] : null;
        int nt = gr.Item4.Count(q => IsCho(q, cho) && TopG(p, q) == t);
        if (bt != null) tags.Add(Tuple.Create(xg, t == 1 ? h1 + SKA * 0.5 : h1 + SKA + SKG + SKA * 0.5, (double)face, bt, kc ? nt : grp + 10 * t));
      }
    }

    // -------- Đai + ghi số hiệu thanh --------
    var ties = Ties(p, s);
    var cts = CrossTies(p, s);
    foreach (double y in ties) d.L(-b / 2 + a, y, b / 2 - a, y, "THEP");
    foreach (double y in cts.Where(y => !ties.Any(t => Math.Abs(t - y) < 1))) d.L(-b / 2 + a, y, b / 2 - a, y, "THEP", "DASHED");
    // Moves a label height to the midpoint between the two tie lines around it, so a leader never
    // lies on a tie. Heights outside the tie range, or with fewer than two lines, stay as they
    // are. With ties at 50 and 150, a height of 120 becomes 100.
    double Btw(double y) {
      var bnd = ties.Concat(cts).OrderBy(v => v).ToList();
      if (bnd.Count < 2 || y > bnd.Last() || y < bnd.First()) return y;
      int i = bnd.FindLastIndex(v => v <= y);
      return i >= 0 && i + 1 < bnd.Count ? (bnd[i] + bnd[i + 1]) / 2 : y;
    }
    // o1 is the top of the lap zone, including the crank. When at least 20 drawing units are free
    // below the beam, the section mark goes at 30% of that span and the tags at 70%. Otherwise
    // tags move into the beam band.
    double o1 = ngoc ? 0 : 2 * s.Lap + s.Gap + 10 * e, span = zz - o1;
    double ySec, yTag;
    if (span >= 20 * sd) { ySec = o1 + 0.3 * span; yTag = o1 + 0.7 * span; }
    else { ySec = o1 + Math.Max(0, span) / 2; yTag = (zz + h1) / 2; }
    ySec = Btw(ySec);

    List<double> tys;
    if (kc) {
      // Gộp ghi chú cùng vị trí, cùng số hiệu; xếp so le trong từng dải để khỏi chồng chữ.
      tags = tags.GroupBy(t => new { X = Math.Round(t.Item1, 3), Y = t.Item2, t.Item4.Mk }).Select(g => {
        var f0 = g.First();
        int cnt = g.Sum(t => t.Item5);
        return Tuple.Create(f0.Item1, f0.Item2, f0.Item3, new Bar { Mark = f0.Item4.Mk, Lab = Calc.LabN(cnt, f0.Item4.D), D = f0.Item4.D, No = f0.Item4.No }, cnt);
      }).ToList();
      for (int i = 0; i < tags.Count; i++)
        if (tags[i].Item3 == 0) tags[i] = Tuple.Create(tags[i].Item1, tags[i].Item2, 1.0, tags[i].Item4, tags[i].Item5);
      var ty = new double[tags.Count];
      // Within each band (one side, one requested height), the outermost bars go first, then lower
      // schedule numbers. Each following tag goes 6.5 units below the previous one, and after
      // snapping it is pushed down in steps of 1.5, up to 40 times, until at least 6 units remain.
      foreach (var band in Enumerable.Range(0, tags.Count).GroupBy(u => new { L = tags[u].Item3 < 0, Y = tags[u].Item2 })) {
        double prev = 0; int cnt = 0;
        foreach (int u in band.OrderByDescending(u => Math.Abs(tags[u].Item1)).ThenBy(u => tags[u].Item4.No)) {
          double want = cnt == 0 ? (tags[u].Item2 > 0 ? tags[u].Item2 : yTag) : prev - 6.5 * sd;
          double got = Btw(want);
          for (int tries = 0; cnt > 0 && tries < 40 && prev - got < 6 * sd; tries++) { want -= 1.5 * sd; got = Btw(want); }
          ty[u] = got; prev = got; cnt++;
        }
      }
      tys = ty.ToList();
      var mainY = Enumerable.Range(0, tags.Count).Where(u => tags[u].Item2 == 0).Select(u => tys[u]).ToList();
      // The section mark is moved below the lowest main-bar tag when it would sit within 9.5 units
      // of it.
      if (mainY.Count > 0 && mainY.Min() - ySec < 9.5 * sd) ySec = Btw(Math.Max(o1 + 2 * sd, mainY.Min() - 9.5 * sd));
    } else
      tys = tags.Select(t => Btw(t.Item2 > 0 ? t.Item2 : yTag)).ToList();

    // The widest label on each side sets how far out the dimension chains are placed.
    double wL = 0, wR = 0;
    foreach (var t in tags) {
      double w = d.LabW(t.Item4.Lab) + 5.5 * sd;
      if (t.Item3 < 0) wL = Math.Max(wL, w); else wR = Math.Max(wR, w);
    }
    double xL = -b / 2 - 4 * sd, xR = b / 2 + 4 * sd;
    for (int i = 0; i < tags.Count; i++) {
      var tg = tags[i];
      double yy = tys[i];
      d.Tick(tg.Item1, yy);
      if (tg.Item3 < 0) {
        d.L(tg.Item1, yy, xL, yy, "KT");
        d.Shelf(xL, yy, tg.Item4.Mk, tg.Item4.Lab, false);
      } else {
        d.L(tg.Item1, yy, xR, yy, "KT");
        d.Shelf(xR, yy, tg.Item4.Mk, tg.Item4.Lab, true);
      }
    }

    // -------- Kích thước, cao độ --------
    double xDim = xL - Math.Max(wL, 12 * sd) - 3 * sd;
    // Chains mark the floor, the end of the group-1 lap, the start of group 2 and the end of the
    // group-2 lap, and the same levels above the top when the drawing is open there.
    if (!ngoc) d.ChainV(new[] { 0, s.Lap, s.Lap + s.Gap, 2 * s.Lap + s.Gap }, -b / 2, xDim);
    if (open && SKA > 0) d.ChainV(new[] { h1, h1 + SKA, h1 + SKA + SKG, h1 + 2 * SKA + SKG }, -b / 2, xDim);
    if (ngoc) {
      d.DimV(pAng, 0, -b / 2, xDim);
      d.DimH(xj, xj + foot0, pAng, pAng - 5 * sd);
    }
    double xR2 = xR + Math.Max(wR, 12 * sd) + 6 * sd;
    // Two tie zones are shown only when Z ends more than 1 below the top. The tie counts are split
    // at Z, with a tolerance of 1.
    bool two = s.Z < h1 - 1;
    d.ChainV(two ? new[] { 0, s.Z, h1 } : new[] { 0, h1 }, b / 2, xR2);
    var st = r.BarOf("st");
    var ct = r.BarOf("ct");
    int nTie1 = two ? ties.Count(y => y <= s.Z + 1) : ties.Count;
    d.T(xR2 + 3.7 * sd, s.Z / 2, st.Mk + ": Ø" + I(dd) + "a" + I(p["s1"]) + " (" + nTie1 + " đai)", 2.5, 'c', 'b', 90, "TEXT", false);
    if (two) d.T(xR2 + 3.7 * sd, (s.Z + h1) / 2, st.Mk + ": Ø" + I(dd) + "a" + I(p["s2"]) + " (" + (ties.Count - nTie1) + " đai)", 2.5, 'c', 'b', 90, "TEXT", false);
    double xC = xR2 + 4.5 * sd;
    if (ct != null && cts.Count > 0)
      d.T(xC + 3.7 * sd, (cts.First() + cts.Last()) / 2, ct.Mk + ": Ø" + I(dd) + "a" + I(V(p, "sm", 300)) + " (" + cts.Count + " lớp × " + I(V(p, "giN")) + " đai móc)", 2.5, 'c', 'b', 90, "TEXT", false);
    double xH = xC + 9 * sd;
    if (two) d.DimV(0, h1, b / 2, xH); else xH = xC;
    // Levels are in metres, starting from cotChan plus the storey's base height.
    double z0 = V(p, "cotChan") + s.Z0 / 1000, xE = xH + 5 * sd;
    d.Elev(xE, 0, z0, 1);
    d.Elev(xE, h1, z0 + h1 / 1000, 1);
    d.T(xE + 16 * sd, h1 * 0.5, s.Name, 4, 'c', 'b', 90, "TEXT", true);

    // -------- Mặt cắt --------
    int sec = k + 1;
    // The section number is the storey index plus 1. The section is drawn at half the panel's
    // scale value and placed right of the level marks, no lower than needed to clear the support
    // band.
    d.SecMark(-b / 2 - sd, ySec, -1, 0, sec.ToString(), 0, 1);
    d.SecMark(b / 2 + sd, ySec, 1, 0, sec.ToString(), 0, 1);
    var cs = new Dwg(sd / 2);
    Section(cs, p, r, s, k, bend, tajit, cho, 0, 0, sec);
    cs.Enlarge(2, sd);
    var cb = cs.Bounds();
    cs.Translate(xE + 22 * sd - cb.X0, Math.Max(zz * 0.5, -hdB + (cb.Y1 - cb.Y0) / 2) - (cb.Y0 + cb.Y1) / 2);
    d.Es.AddRange(cs.Es);
    return d;
  }

  /// <summary>
  /// Zigzag break line, one scale unit longer than the band at both ends, with the kink at
  /// mid-height.
  /// </summary>
  static void VBrk(Dwg d, double x, double y0, double y1) {
    double ym = (y0 + y1) / 2, w = 1.4 * d.S;
    d.P(new List<double[]> { pt(x, y0 - d.S), pt(x, ym - w), pt(x + w, ym - w / 2), pt(x - w, ym + w / 2), pt(x, ym + w), pt(x, y1 + d.S) }, false, "BT");
  }

  /// <summary>
  /// Rectangular section: outline, hoop, cross ties on the "gi" rows, and bars. Group 1 bars are
  /// filled and group 2 bars are drawn as circles at least 0.55 units in radius.
  /// </summary>
  static void Section(Dwg d, Dictionary<string, double> p, Res r, St s, int k, bool bend, bool hasCho, HashSet<int> cho, double xc, double yc, int sec) {
    if (!ColShape.IsRect(p)) { ShapeSection(d, p, r, s, k, bend, hasCho, cho, xc, yc, sec); return; }
    double sd = d.S, b = p["b"], h = p["h"], a = p["a"], dd = p["dd"], dia = s.D;
    d.R(xc - b / 2, yc - h / 2, xc + b / 2, yc + h / 2, "BT");
    d.Hoop(xc - b / 2 + a, yc - h / 2 + a, xc + b / 2 - a, yc + h / 2 - a, dd, dia);
    var pos = Layout(p, dia);
    var gi = RowSet(p, "gi", "giN");
    double xb = b / 2 - a - dd - dia / 2;
    foreach (var t in pos.Where(q => q.Face == -1 && gi.Contains(q.Row))) HTie(d, xc, yc + t.Y, xb, dd, dia);
    foreach (var t in pos) {
      if (t.G == 1) d.Bar(xc + t.X, yc + t.Y, dia);
      else d.C(xc + t.X, yc + t.Y, Math.Max(dia / 2, 0.55 * sd), "THEP");
    }
    var groups = new List<Tuple<List<double[]>, Bar>>();
    // Maps each bar to its Res entry using the same kinds as Compute: continuing bars in a bent
    // storey use 1 + upper group, other bent bars use 1, and unbent storeys use 0.
    Func<Pos, Bar> barOf = q => BarAt(r, k, q.G, bend ? (hasCho && IsCho(q, cho) ? 1 + TopG(p, q) : 1) : 0);
    // One tag group per mark, in schedule order. Each label is rebuilt from the number of bars
    // drawn here.
    foreach (var grp in pos.Where(q => barOf(q) != null).GroupBy(q => barOf(q).Mk).OrderBy(g => g.Min(q => barOf(q).No))) {
      var bb = barOf(grp.First());
      int cnt = grp.Count();
      groups.Add(Tuple.Create(grp.Select(q => pt(xc + q.X, yc + q.Y)).ToList(), new Bar { Mark = bb.Mk, Lab = Calc.LabN(cnt, bb.D), D = bb.D, No = bb.No }));
    }
    double off = FrameTags(d, groups, xc, yc, b / 2, h / 2);
    var st = r.BarOf("st");
    var ct = r.BarOf("ct");
    var ys = pos.Where(q => q.Face == -1).Select(q => q.Y).OrderByDescending(v => v).ToList();
    // The closed-tie leader starts midway between the two lowest left-face rows, or at the centre
    // when there is a single row.
    double yt = ys.Count > 1 ? (ys[ys.Count - 1] + ys[ys.Count - 2]) / 2 : 0;
    double xs = xc - b / 2 - off - 3 * sd;
    string lab = st.Lab + "a" + I(p["s1"]) + "/" + I(p["s2"]);
    d.Tick(xc - b / 2 + a, yc + yt);
    d.L(xc - b / 2 + a, yc + yt, xs, yc + yt, "KT");
    d.Shelf(xs, yc + yt, st.Mk, lab, false);
    if (ct != null && gi.Count > 0) {
      double yg = pos.Where(q => q.Face == -1 && gi.Contains(q.Row)).Max(q => q.Y);
      double xg = xc + b / 4, yl = yc + h / 2 + off + 2 * sd;
      d.Tick(xg, yc + yg);
      d.L(xg, yc + yg, xg, yl, "KT");
      d.Shelf(xg, yl, ct.Mk, ct.Lab, false);
    }
    d.DimH(xc - b / 2, xc + b / 2, yc - h / 2, yc - h / 2 - off - 6 * sd);
    // The vertical dimension sits beyond the tie label, and the label width used depends on the
    // kcNhanCot layout.
    double xv = Ctx.G("kcNhanCot") > 0 ? xs - d.LabW(lab) - 5 * sd - 1.5 * sd : xs - 6 * sd - d.LabW(st.Lab) - 5 * sd;
    d.DimV(yc - h / 2, yc + h / 2, xc - b / 2, xv);
    d.Title(xc, yc - h / 2 - off - 18 * sd, sec + " - " + sec, null);
  }

  /// <summary>
  /// Non-rectangular section. Circular ties are drawn as two concentric circles, and polygon ties
  /// as a hoop between their first and third corners.
  /// </summary>
  static void ShapeSection(Dwg d, Dictionary<string, double> p, Res r, St s, int k, bool bend, bool hasCho, HashSet<int> cho, double xc, double yc, int sec) {
    int n; double H, A, At, Apo;
    ColShape.Dims(p, out n, out H, out A, out At, out Apo);
    double sd = d.S, a = p["a"], dd = p["dd"], dia = s.D;
    d.P(ColShape.Outline(n, H, A, At, Apo).Select(q => pt(xc + q[0], yc + q[1])).ToList(), true, "BT");
    foreach (var tie in ColShape.Ties(p)) {
      if (tie.Poly == null) {
        d.C(xc, yc, tie.R - dd / 2, "THEP");
        d.C(xc, yc, tie.R - dd / 2 - Math.Max(dd, 0.35 * sd), "THEP");
      } else d.Hoop(xc + tie.Poly[0][0], yc + tie.Poly[0][1], xc + tie.Poly[2][0], yc + tie.Poly[2][1], dd, dia);
    }
    var pos = Layout(p, dia);
    foreach (var t in pos) {
      if (t.G == 1) d.Bar(xc + t.X, yc + t.Y, dia);
      else d.C(xc + t.X, yc + t.Y, Math.Max(dia / 2, 0.55 * sd), "THEP");
    }
    var groups = new List<Tuple<List<double[]>, Bar>>();
    Func<Pos, Bar> barOf = q => BarAt(r, k, q.G, bend ? (hasCho && IsCho(q, cho) ? 1 + TopG(p, q) : 1) : 0);
    foreach (var grp in pos.Where(q => barOf(q) != null).GroupBy(q => barOf(q).Mk).OrderBy(g => g.Min(q => barOf(q).No))) {
      var bb = barOf(grp.First());
      int cnt = grp.Count();
      groups.Add(Tuple.Create(grp.Select(q => pt(xc + q.X, yc + q.Y)).ToList(), new Bar { Mark = bb.Mk, Lab = Calc.LabN(cnt, bb.D), D = bb.D, No = bb.No }));
    }
    double off = FrameTags(d, groups, xc, yc, H / 2, A / 2);
    var st = r.BarOf("st");
    double xs = xc - H / 2 - off - 3 * sd;
    // The tie leader starts at the section centre height, or partway up the upper part of the
    // section when n is 2. For n=1 its x lies on the circle of radius H/2 − a.
    double yt = n == 2 ? yc + Apo / 2 + (A - Apo) * 0.25 : yc;
    double xt = n == 1 ? xc - Math.Sqrt(Math.Max(0, Math.Pow(H / 2 - a, 2) - Math.Pow(yt - yc, 2))) : xc - H / 2 + a;
    d.Tick(xt, yt);
    d.L(xt, yt, xs, yt, "KT");
    d.Shelf(xs, yt, st.Mk, st.Lab + "a" + I(p["s1"]) + "/" + I(p["s2"]), false);
    var st2 = n == 2 ? r.BarOf("st_1") : null;
    if (st2 != null) {
      double xg = xc + H / 4, y0 = yc - A / 2 + a, yl = yc - A / 2 - off - 2 * sd;
      d.Tick(xg, y0);
      d.L(xg, y0, xg, yl, "KT");
      d.Shelf(xg, yl, st2.Mk, st2.Lab, true);
    }
    double yd = yc - A / 2 - off - (st2 != null ? 9 : 6) * sd;
    d.DimH(xc - H / 2, xc + H / 2, yc - A / 2, yd);
    if (n == 2) {
      d.DimH(xc - H / 2, xc - H / 2 + At, yc + A / 2, yc + A / 2 + 4 * sd);
      d.DimV(yc - A / 2, yc - A / 2 + Apo, xc + H / 2, xc + H / 2 + 4 * sd);
    }
    if (n != 1) d.DimV(yc - A / 2, yc + A / 2, xc - H / 2, xs - 6 * sd - d.LabW(st.Lab) - 5 * sd);
    d.Title(xc, yd - 12 * sd, sec + " - " + sec, null);
  }

  // Đai móc một nhánh nằm ngang qua hàng thép dọc.
  static void HTie(Dwg d, double xc, double y, double xb, double dia, double barD) {
    // Builds the tie in a temporary drawing, then maps each point (u, v) to (xc + v, y − u), a
    // quarter turn placed at the row height.
    var t = new Dwg(d.S);
    t.Tie(0, -xb, xb, dia, barD);
    foreach (var el in t.Es) d.P(el.Pts.Select(q => pt(xc + q[1], y - q[0])).ToList(), false, "THEP");
  }

  // Ghi số hiệu thép dọc trên mặt cắt: mỗi nhóm một khung dẫn quanh tiết diện; trả về bề rộng dải ghi chú.
  static double FrameTags(Dwg d, List<Tuple<List<double[]>, Bar>> groups, double xc, double yc, double hx, double hy) {
    // Group i gets a leader frame offset by 3 + 3.2·i units outside the section. Its label shelf
    // is stacked (n − i)·5.5 units beyond the outermost frame, so earlier groups sit further out.
    double sd = d.S, step = 3.2 * sd, first = 3 * sd;
    int n = groups.Count;
    double outer = first + (n - 1) * step;
    bool kc = Ctx.G("kcNhanCot") > 0;
    for (int i = 0; i < n; i++) {
      var pts = groups[i].Item1;
      var bar = groups[i].Item2;
      double off = first + i * step, xL = xc - hx - off, xR = xc + hx + off, yT = yc + hy + off, yB = yc - hy - off;
      // Top-row bars are those in the upper half, inside the side extremes and at the highest
      // level of any group (within 1). They get vertical leaders, while remaining bars lead left
      // or right by side.
      var topRow = pts.Where(q => q[1] > yc + 0.5 * hy && Math.Abs(q[0] - xc) < hx - 1e-6 && IsEdgeRow(pts, q, true, groups)).ToList();
      var botRow = pts.Where(q => q[1] < yc - 0.5 * hy && Math.Abs(q[0] - xc) < hx - 1e-6 && IsEdgeRow(pts, q, false, groups)).ToList();
      var rest = pts.Except(topRow).Except(botRow).ToList();
      var left = rest.Where(q => q[0] < xc).ToList();
      var right = rest.Where(q => q[0] >= xc).ToList();
      foreach (var q in topRow) d.L(q[0], q[1], q[0], yT, "KT");
      foreach (var q in left) d.L(q[0], q[1], xL, q[1], "KT");
      foreach (var q in right) d.L(q[0], q[1], xR, q[1], "KT");
      foreach (var q in pts) d.Tick(q[0], q[1]);
      double yS = yc + hy + outer + (n - i) * 5.5 * sd;
      if (topRow.Count > 0 || left.Count > 0 || right.Count > 0) {
        double x0 = left.Count > 0 ? xL : topRow.Count > 0 ? topRow.Min(q => q[0]) : xR;
        double x1 = right.Count > 0 ? xR : topRow.Count > 0 ? topRow.Max(q => q[0]) : xL;
        // A single top-row bar needs no horizontal frame line unless kc mode has to reach the
        // right side.
        if (left.Count > 0 || right.Count > 0 || topRow.Count > 1 || kc && x0 < xR - 1e-6) d.L(x0, yT, Math.Max(x1, xR), yT, "KT");
        if (left.Count > 0) d.L(xL, yT, xL, left.Min(q => q[1]), "KT");
        if (right.Count > 0) d.L(xR, yT, xR, right.Min(q => q[1]), "KT");
        d.L(xR, yT, xR, yS, "KT");
        // In kc mode the shelf label counts only the bars led to this shelf. The bottom row gets
        // its own shelf below.
        d.Shelf(xR, yS, bar.Mk, kc ? Calc.LabN(topRow.Count + left.Count + right.Count, bar.D) : bar.Lab, true);
      }
      if (botRow.Count > 0) {
        double yS2 = yc - hy - outer - (n - i) * 5.5 * sd;
        foreach (var q in botRow) d.L(q[0], q[1], q[0], yB, "KT");
        d.L(botRow.Min(q => q[0]), yB, xR, yB, "KT");
        d.L(xR, yB, xR, yS2, "KT");
        d.Shelf(xR, yS2, bar.Mk, kc ? Calc.LabN(botRow.Count, bar.D) : bar.Lab, true);
      }
    }
    // Width of the whole annotation strip: outermost frame plus one shelf spacing for each group.
    return outer + n * 5.5 * sd;
  }

  /// <summary>
  /// The test compares against the extreme y over the points of all groups, within 1, so a row
  /// counts as an edge only if no other group has bars beyond it.
  /// </summary>
  static bool IsEdgeRow(List<double[]> pts, double[] q, bool top, List<Tuple<List<double[]>, Bar>> all) {
    var ys = all.SelectMany(g => g.Item1).Select(v => v[1]).ToList();
    return top ? q[1] > ys.Max() - 1 : q[1] < ys.Min() + 1;
  }
}
