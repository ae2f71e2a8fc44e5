/*
 * Turns a parameter dictionary into a reinforced-concrete stair: bar rows, concrete and formwork
 * quantities, 2D drawings and IFC solids with bars. Build wraps StairGen.KcLayout into a Kc, which
 * holds the geometry, one FG per flight with its bar polylines in a (u, z) section plane, one TG
 * per turn and the landing beams grouped into BG records. Compute turns a Kc into a Res. Finish
 * merges equal bars, assigns marks and fills r.At. Detail and Ifc then find bars through the same
 * string keys, so they need a Res computed from the same dictionary. Every public entry rebuilds
 * the Kc from the dictionary, and spiral stairs branch off early in each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia {
public static class StairShop {
  // ---------------- tham số ----------------
  static double V(Dictionary<string, double> p, string k, double def = 0) { double x; return p.TryGetValue(k, out x) ? x : def; }
  static string I(double v){ return Calc.I(v); }
  /// <summary>
  /// Points and vectors are two-element arrays of x and y. Each helper below returns a new array
  /// and leaves its inputs unchanged.
  /// </summary>
  static double[] pt(double x, double y){ return new[] { x, y }; }
  static double[] Ad(double[] a,double[] b){ return pt(a[0]+b[0], a[1]+b[1]); }
  static double[] Sb(double[] a,double[] b){ return pt(a[0]-b[0], a[1]-b[1]); }
  static double[] Mu(double[] a,double k){ return pt(a[0]*k, a[1]*k); }
  static double Dt(double[] a,double[] b){ return a[0]*b[0] + a[1]*b[1]; }
  /// <summary>
  /// Rotates a vector 90° counter-clockwise: (1, 0) becomes (0, 1). Applied to a flight direction,
  /// it gives the in-plane normal used for widths.
  /// </summary>
  static double[] R90(double[] v){ return pt(-v[1], v[0]); }
  /// <summary>
  /// Rounds to the nearest multiple of 10 with .NET's default round-half-to-even on the quotient:
  /// 761.5 gives 76.15, which rounds to 76, so 760; 1225 gives 122.5, which rounds to 122, so 1220.
  /// </summary>
  static double Rd10(double v){ return Math.Round(v/10)*10; }
  static string Lab(double d, double s){ return "Ø"+I(d)+"a"+I(s); }

  /// <summary>
  /// Reports the stair as enabled only when "loai" is present and not negative. The -1 default
  /// makes an absent key mean off, while ToP falls back to kind 3 for the same key.
  /// </summary>
  public static bool On(Dictionary<string, double> p) { return V(p, "loai", -1) >= 0; }
  /// <summary>
  /// Keys map to differently named fields: "bb" feeds B, "B" feeds W, and "nT", "k90" and "k180"
  /// are rounded to integers. The display fields (View, Draw, Num, Rail, Lvl, Dim, Ang, TxtH)
  /// always receive the fixed values set here, whatever the dictionary holds.
  /// </summary>
  public static StairP ToP(Dictionary<string, double> p) {
    return new StairP {
      Kind = (int)V(p, "loai", 3), Turn = (int)V(p, "quay", 0), Dir = (int)V(p, "chieu", 0),
      N = (int)Math.Round(V(p, "nT", 21)), H = V(p, "Ht", 3600), B = V(p, "bb", 270), W = V(p, "B", 1100),
      Land = V(p, "Lcn", 1200), Gap = V(p, "khe", 100), K90 = (int)Math.Round(V(p, "k90", 3)),
      K180 = (int)Math.Round(V(p, "k180", 5)), LiftW = V(p, "lw", 1600), LiftD = V(p, "ld", 1600), LiftT = V(p, "lt", 200),
      R = V(p, "Rn", 1200), R0 = V(p, "R0", 150), Sweep = V(p, "goc", 330),
      Ts = V(p, "t", 120), Bd = V(p, "bd", 220), Hd = V(p, "hd", 300), StepMat = (int)V(p, "bac", 0),
      View = 0, Draw = 0, Num = false, Rail = false, Lvl = true, Dim = true, Ang = 0, TxtH = 2.5 };
  }
  /// <summary>
  /// Writes the same keys that ToP reads, back into p. Display fields are never written. "t", "bd"
  /// and "hd" are copied only when withSize is true, so a caller can keep the slab and beam sizes
  /// already in p.
  /// </summary>
  public static void FromP(Dictionary<string, double> p, StairP s, bool withSize) {
    p["loai"] = s.Kind; p["quay"] = s.Turn; p["chieu"] = s.Dir; p["nT"] = s.N; p["Ht"] = s.H; p["bb"] = s.B; p["B"] = s.W;
    p["Lcn"] = s.Land; p["khe"] = s.Gap; p["k90"] = s.K90; p["k180"] = s.K180; p["lw"] = s.LiftW; p["ld"] = s.LiftD; p["lt"] = s.LiftT;
    p["Rn"] = s.R; p["R0"] = s.R0; p["goc"] = s.Sweep; p["bac"] = s.StepMat;
    if (withSize) { p["t"] = s.Ts; p["bd"] = s.Bd; p["hd"] = s.Hd; }
  }

  /// <summary>
  /// Holds everything Build derives from one parameter set. The scalar fields are the same-named
  /// dictionary keys after the defaults and lower bounds applied in Build.
  /// </summary>
  class Kc {
    public Dictionary<string, double> P;
    public StairGen.KcGeo G;
    public List<FG> F = new List<FG>();
    public List<TG> T = new List<TG>();
    public List<BG> Bm = new List<BG>();
    public double a, t, d1, s1, dm, sm, kM, dp, sp, dc, sc, gt;
    public double bd, hd, gd, dDb, dDt, dd, sd;
    public int nDb, nDt;
    public bool Cn2;
    /// <summary>Bậc BTCT: bê tông và ván khuôn bậc tính riêng cho mỗi vế, bản thang giữ bề dày t.</summary>
    public bool Btct;
    /// <summary>
    /// One entry per layout turn: the index into Bm of the landing-beam group for that turn, or -1.
    /// Build leaves it null for spiral stairs, which return before it is filled.
    /// </summary>
    public int[] TurnBeam;   // -1 = không
  }
  /// <summary>
  /// Per-flight section data in Flight's (u, z) frame, where u runs from the flight origin along
  /// its direction. LoK and HiK are 0 for no turn, 1 for a flat turn (Kind 2) and 2 for any other
  /// turn. ca, sa and ta are cosine, sine and tangent of the flight slope.
  /// </summary>
  class FG {
    public StairGen.KcFlight F; public int No, LoK, HiK;
    public double ta, ca, sa, tv, Li, Lf, Z0, Zl, Cap, ULo, UHi;
    public List<StairGen.KcCol> Cols;
    public List<double[]> Bot = new List<double[]>(), CapLo = new List<double[]>(), CapHi = new List<double[]>();
    public List<double[]> DotB = new List<double[]>(), DotT = new List<double[]>();
  }
  /// <summary>
  /// Sf stays 1 for flat landings. For winders, Build sets it to the slope factor applied to bar
  /// lengths, concrete and formwork.
  /// </summary>
  class TG { public StairGen.KcTurn T; public bool Flat; public string Name; public double Lx, Ly, Area, Sf = 1; }
  /// <summary>
  /// Groups landing beams that share a shape (Ell true for a 90° L-shaped beam) and a span within 1
  /// mm. Cnt counts beams, and Turns lists the turn indices that feed the group.
  /// </summary>
  class BG { public bool Ell; public double Span; public int Cnt; public string Name; public List<int> Turns = new List<int>(); }
  /// <summary>
  /// A single bar row before Finish merges it. Key is the lookup string the drawing and IFC code
  /// later use against r.At.
  /// </summary>
  class Raw { public string Key, Role, Base, Tag; public Bar B; }

  /// <summary>
  /// Read order matters: t is clamped to at least 60 before hd is bounded below by t + 50. Both nDb
  /// and nDt are kept at 2 or more, Cn2 is on unless "cn2" is 0 or less, and Btct follows "bac"
  /// &gt; 0.
  /// </summary>
  static Kc Build(Dictionary<string, double> p) {
    var k = new Kc { P = p, G = StairGen.KcLayout(ToP(p)) };
    k.a = V(p, "a", 20);       k.t = Math.Max(60, V(p, "t", 120));
    k.d1 = V(p, "d1", 10);     k.s1 = V(p, "s1", 150);
    k.dm = V(p, "dm", 8);      k.sm = V(p, "sm", 200);  k.kM = V(p, "kM", 0.25);
    k.dp = V(p, "dp", 6);      k.sp = V(p, "sp", 250);
    k.dc = V(p, "dc", 8);      k.sc = V(p, "sc", 200);
    k.gt = Math.Max(0, V(p, "gt", 110));
    k.bd = Math.Max(100, V(p, "bd", 220)); k.hd = Math.Max(k.t + 50, V(p, "hd", 300)); k.gd = Math.Max(0, V(p, "gd", 200));
    k.nDb = Math.Max(2, (int)V(p, "nDb", 2)); k.dDb = V(p, "dDb", 14);
    k.nDt = Math.Max(2, (int)V(p, "nDt", 2)); k.dDt = V(p, "dDt", 12);
    k.dd = V(p, "dd", 6);      k.sd = V(p, "sd", 150);
    k.Cn2 = V(p, "cn2", 1) > 0;  k.Btct = V(p, "bac", 0) > 0;

    var g = k.G;
    // Spiral layouts stop here with empty F, T and Bm lists. Callers test g.Spiral before touching
    // flights, turns or TurnBeam.
    if (g.Spiral) return k;

    int cn = 0, bq = 0;
    foreach (var tg in g.Turns) {
      // Kind 2 marks a flat landing. Area is the absolute shoelace area, so polygon winding does
      // not matter.
      var t = new TG { T = tg, Flat = tg.Kind == 2, Lx = tg.Lx, Ly = tg.Ly, Area = Math.Abs(Area(tg.Poly)) };
      // Flat landings and winders are numbered in separate sequences in turn order, for example
      // CN1, BQ1, CN2.
      t.Name = t.Flat ? "CN" + (++cn) : "BQ" + (++bq);
      if (!t.Flat) {
        // A 180° winder measures its arc on the radius (Gap + W) / 2 and any other winder on W /
        // 2. With W = 1100 and Gap = 100 that is 600, so five steps give an arc of π·600/5 ≈ 377
        // per step.
        double rmean = tg.Ang == 180 ? (g.P.Gap + g.W) / 2 : g.W / 2;
        double ang = tg.Ang == 180 ? Math.PI : Math.PI / 2;
        // The range I0..I1 is inclusive, and Max(1, …) keeps the later division finite when the
        // range is empty or reversed.
        int cnt = Math.Max(1, tg.I1 - tg.I0 + 1);
        double lch = ang * rmean / cnt;                    // chiều dài cung tim
        // Sf = √(1 + (h/arc)²). With h = 170 and arc 377 this is √1.203 ≈ 1.097. The 50 mm floor
        // on the arc caps the factor for very short steps.
        t.Sf = Math.Sqrt(1 + Math.Pow(g.h / Math.Max(50, lch), 2));   // hệ số nghiêng bản bậc quạt
      }
      k.T.Add(t);
    }

    // F is filled in the same order as g.Fls, so k.F[i] and g.Fls[i] describe the same flight, and
    // Runs and RunRange rely on that.
    for (int i = 0; i < g.Fls.Count; i++) k.F.Add(Flight(k, i));

    // dầm chiếu nghỉ: gom theo dạng (thẳng / gãy góc) và nhịp
    k.TurnBeam = Enumerable.Repeat(-1, g.Turns.Count).ToArray();
    // Only flat landings that own at least one layout beam get a group. A 90° landing makes an
    // L-shaped group with span W, and other angles take the landing depth Ly. Example: two 180°
    // landings with Ly 1200 and 1200.4 share DCN1 with Cnt 2.
    for (int i = 0; i < g.Turns.Count; i++) {
      var tg = g.Turns[i]; int t = i;
      if (tg.Kind != 2 || !g.Beams.Any(b => b.Turn == t)) continue;
      bool ell = tg.Ang == 90; double span = ell ? g.W : tg.Ly;
      // chiếu nghỉ thẳng (góc 0) có hai dầm
      int cnt = tg.Ang == 0 ? 2 : 1;
      var bm = k.Bm.FirstOrDefault(b => b.Ell == ell && Math.Abs(b.Span - span) < 1);
      if (bm == null) { bm = new BG { Ell = ell, Span = span, Name = "DCN" + (k.Bm.Count + 1) }; k.Bm.Add(bm); }
      // Records which group serves turn i. Plan and IfcBeams read this back through bm.Turn to
      // label the beam and to find its bars.
      bm.Cnt += cnt; bm.Turns.Add(i); k.TurnBeam[i] = k.Bm.IndexOf(bm);
    }
    return k;
  }
  /// <summary>
  /// Signed shoelace area: positive for counter-clockwise vertices. The unit square
  /// (0,0),(1,0),(1,1),(0,1) gives 1, and the same square listed clockwise gives -1.
  /// </summary>
  static double Area(IList<double[]> P) { double s = 0; for (int i = 0; i < P.Count; i++) { var a = P[i]; var b = P[(i + 1) % P.Count]; s += a[0] * b[1] - b[0] * a[1]; } return s / 2; }

  // ---------------- hình chiếu đứng dọc vế ----------------
  // Cao độ rễ tại u trên cột cùng loại (nội suy tuyến tính theo các điểm rễ).
  static double RootAt(List<StairGen.KcCol> cols, double u, int type) {
    // The first column of the requested type whose range covers u, with 0.5 mm slack, decides the
    // result. Outside the column's root points the end heights are held, and inside them the
    // height is interpolated linearly. Example: roots (0,100) and (200,300) at u = 50 give 150.
    // NaN means no column of that type covers u.
    foreach (var c in cols) if (c.Type == type && u >= c.Ua - 0.5 && u <= c.Ub + 0.5) {
      var R = c.R;
      if (u <= R[0][0]) return R[0][1];
      if (u >= R[R.Count - 1][0]) return R[R.Count - 1][1];
      for (int i = 0; i + 1 < R.Count; i++) if (u <= R[i + 1][0]) { double f = (u - R[i][0]) / Math.Max(1e-9, R[i + 1][0] - R[i][0]); return R[i][1] + (R[i + 1][1] - R[i][1]) * f; }
    }
    return double.NaN;
  }
  // Mở rộng u theo hướng dir qua các cột liền kề (cùng loại; type < 0: mọi loại khác 0), cách mép < 2 mm là liền kề.
  static double ZoneEnd(List<StairGen.KcCol> cols, double u, int dir, int type) {
    // Repeats whole passes until nothing grows, so a chain of touching columns is followed to its
    // end whatever their order in the list. Example: type-1 columns [0,300] and [301,600] from u =
    // 0 going forward give 300 after one step and then 600.
    var ends = u;
    bool grow = true;
    while (grow) {
      grow = false;
      foreach (var c in cols) {
        if (type >= 0 ? c.Type != type : c.Type == 0) continue;
        if (dir > 0 && Math.Abs(c.Ua - ends) < 2 && c.Ub > ends + 0.5) { ends = c.Ub; grow = true; }
        else if (dir < 0 && Math.Abs(c.Ub - ends) < 2 && c.Ua < ends - 0.5) { ends = c.Ua; grow = true; }
      }
    }
    return ends;
  }
  // Đi dọc hàm cao độ z từ u0 theo hướng dir đến khi đủ chiều dài len, không vượt uLim
  static List<double[]> Along(Func<double, double> z, double u0, int dir, double len, double uLim) {
    // Walks in 10 mm steps of u and adds up the true polyline length, not the u distance. The last
    // segment is cut by interpolation so the path ends at exactly len. The walk also stops early
    // at uLim, when u cannot advance, or when z returns NaN, so the result can be shorter than
    // len.
    var q = new List<double[]> { pt(u0, z(u0)) };
    double run = 0, u = u0;
    while (run < len - 0.5) {
      double u2 = u + dir * 10;
      if (dir < 0 ? u2 < uLim : u2 > uLim) u2 = uLim;
      if (Math.Abs(u2 - u) < 0.01) break;
      double zz = z(u2); if (double.IsNaN(zz)) break;
      var a = q[q.Count - 1];
      double seg = Math.Sqrt((u2 - a[0]) * (u2 - a[0]) + (zz - a[1]) * (zz - a[1]));
      if (run + seg >= len) { double f = (len - run) / seg; q.Add(pt(a[0] + (u2 - a[0]) * f, a[1] + (zz - a[1]) * f)); run = len; break; }
      q.Add(pt(u2, zz)); run += seg; u = u2;
    }
    return Thin(q);
  }
  /// <summary>Bỏ điểm gần trùng, bỏ điểm thẳng hàng.</summary>
  static List<double[]> Thin(List<double[]> q) {
    var o = new List<double[]>();
    // The first pass keeps a point when either coordinate differs by at least 0.05 from the last
    // kept point.
    foreach (var p in q) if (o.Count == 0 || Math.Abs(o[o.Count - 1][0] - p[0]) >= 0.05 || Math.Abs(o[o.Count - 1][1] - p[1]) >= 0.05) o.Add(p);
    // Working from the end backwards, a middle point is dropped when it lies within 0.3 of the
    // chord between its neighbours and between them along it. Example: (0,0), (5,0.1), (10,0)
    // loses the middle point. A hook that doubles back fails the dot-product tests and is kept.
    for (int i = o.Count - 2; i >= 1; i--) {
      var a = o[i - 1]; var b = o[i]; var c = o[i + 1];
      double dx = c[0] - a[0], dy = c[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy);
      if (l > 1e-9 && Math.Abs((b[0] - a[0]) * dy - (b[1] - a[1]) * dx) / l < 0.3
          && (b[0] - a[0]) * dx + (b[1] - a[1]) * dy > 0 && (c[0] - b[0]) * dx + (c[1] - b[1]) * dy > 0) o.RemoveAt(i);
    }
    return o;
  }
  static List<double> Segs(List<double[]> q) { var s = new List<double>(); for (int i = 0; i + 1 < q.Count; i++) s.Add(Math.Sqrt(Math.Pow(q[i + 1][0] - q[i][0], 2) + Math.Pow(q[i + 1][1] - q[i][1], 2))); return s; }
  /// <summary>
  /// A segment counts as horizontal or vertical within 0.5 mm. DimsOf uses these tests to decide
  /// which end segments are anchor legs.
  /// </summary>
  static bool Hor(List<double[]> q, int i) { return Math.Abs(q[i + 1][1] - q[i][1]) < 0.5; }
  static bool Ver(List<double[]> q, int i) { return Math.Abs(q[i + 1][0] - q[i][0]) < 0.5; }

  // ---------------- bố trí thép vế ----------------
  static FG Flight(Kc k, int i) {
    var g = k.G; var f = g.Fls[i];
    double h = g.h, B = f.B, t = k.t, a = k.a;
    // Example slope: B = 270 and h = 170 give a slope length of 319.06, so ca ≈ 0.846, sa ≈ 0.533
    // and ta ≈ 0.630.
    var fg = new FG { F = f, No = i + 1, Lf = f.Lf, Z0 = f.Z0 };
    double hyp = Math.Sqrt(B * B + h * h); fg.ca = B / hyp; fg.sa = h / hyp; fg.ta = h / B;
    // The vertical depth of a slab t thick measured normal to the slope: t = 120 gives tv ≈ 141.8
    // with the example slope.
    fg.tv = t / fg.ca;   // bề dày bản theo phương đứng
    fg.Li = f.Lf / fg.ca;
    // The top level of the flight is Cnt + 1 risers above Z0.
    fg.Zl = f.Z0 + (f.Cnt + 1) * h;
    fg.LoK = f.Lo < 0 ? 0 : g.Turns[f.Lo].Kind == 2 ? 1 : 2;
    fg.HiK = f.Hi < 0 ? 0 : g.Turns[f.Hi].Kind == 2 ? 1 : 2;
    // Columns are cut along the flight's centre line, half the width along Nm from O0. The u
    // values in the columns share the flight's origin, so u = 0 is the flight start.
    fg.Cols = StairGen.KcCut(g, Ad(f.O0, Mu(f.Nm, g.W / 2)), f.D);
    // At a winder end the bar zone reaches over all adjacent type-1 columns. Other ends keep the
    // zone at the flight's own ends, 0 and Lf.
    fg.ULo = fg.LoK == 2 ? ZoneEnd(fg.Cols, 0, -1, 1) : 0;
    fg.UHi = fg.HiK == 2 ? ZoneEnd(fg.Cols, fg.Lf, 1, 1) : fg.Lf;

    // rw follows the winder slab top and gives NaN outside type-1 columns, which is what stops
    // Along at the edge of a winder.
    var cols = fg.Cols; Func<double, double> rw = u => RootAt(cols, u, 1);   // cao độ rễ trên cột loại 1
    double ca = fg.ca, sa = fg.sa, ta = fg.ta, tv = fg.tv, Z0 = fg.Z0;
    // ya is the bar axis height above the soffit, measured normal to the slab. Dividing by ca
    // converts it to a vertical offset.
    double ya = a + k.d1 / 2;                          // trục thép lớp dưới tính từ đáy bản
    double anc = Tcvn.Anchor(k.d1, true), lapN = Tcvn.Lap(k.d1);
    Func<double, double> flYr = u => Z0 + u * ta - tv + ya / ca;  // cao độ trục thép lớp dưới theo u
    if (fg.LoK == 2) {
      // Walks backwards into the winder for a lap length and stops a cover a short of the zone
      // end. The points are then reversed so that Bot runs in increasing u.
      var s = Along(u => rw(u) - tv + ya / ca, 0, -1, lapN, fg.ULo + a); s.Reverse();
      fg.Bot.AddRange(s);
    } else {
      // Without a lower winder the bar gets a horizontal leg at slab-bottom level plus ya. Example
      // with Z0 = 0, t = 120, a = 20, d1 = 10: y0 = -95, flYr(0) ≈ -112.3, so the bend lands at u0
      // ≈ 27 and the leg runs anc back from there.
      double y0 = Z0 - t + ya;
      double u0 = (y0 - flYr(0)) / ta;
      fg.Bot.Add(pt(u0 - anc, y0)); fg.Bot.Add(pt(u0, y0));
    }
    if (fg.HiK == 2) {
      fg.Bot.Add(pt(fg.Lf, flYr(fg.Lf)));
      // Skip(1) drops Along's first point, which repeats the point just added at Lf.
      fg.Bot.AddRange(Along(u => rw(u) - tv + ya / ca, fg.Lf, 1, lapN, fg.UHi - a).Skip(1));
    } else {
      // neo vào dầm: kéo tới mép dầm, không vượt mặt sàn trên; thiếu neo thì bẻ lên
      double ymx = fg.Zl - a - k.d1 / 2, reach = fg.Lf + k.bd - a;
      if (flYr(reach) > ymx) reach = fg.Lf + (ymx - flYr(fg.Lf)) / ta;
      fg.Bot.Add(pt(reach, flYr(reach)));
      // rx is the sloped length gained past Lf. When the anchorage still missing exceeds 5·d1, an
      // upward leg of at least 10·d1 is added, capped at ymx.
      double rx = (reach - fg.Lf) / ca, neg = anc - rx;
      if (neg > 5 * k.d1) fg.Bot.Add(pt(reach, Math.Min(ymx, flYr(reach) + Math.Max(neg, 10 * k.d1))));
    }
    fg.Bot = Thin(fg.Bot);

    double yat = a + k.dm / 2, ancM = Tcvn.Anchor(k.dm, true), lapM = Tcvn.Lap(k.dm);
    // Bent-leg length for cap bars: slab thickness minus two covers, so 80 for t = 120 and a = 20.
    double span = t - 2 * a;                             // đoạn gập thép mũ: bề dày bản trừ hai lớp bảo vệ
    // Example: Li = 3046 and kM = 0.25 give 761.5, which Rd10 turns into 760.
    fg.Cap = Rd10(k.kM * fg.Li);                         // chiều dài thép mũ = kM × chiều dài nghiêng, làm tròn 10
    double cap = fg.Cap;
    // dx1 is the horizontal projection of the sloped cap length, so the cap ends at u = dx1 on the
    // slab.
    double dx1 = cap * ca;
    Func<double, double> capYr = u => Z0 + u * ta - yat / ca;
    if (fg.LoK == 2) {
      var s1p = Along(u => rw(u) - yat / ca, 0, -1, lapM, fg.ULo + a); s1p.Reverse();
      fg.CapLo.AddRange(s1p);
    } else {
      double y0 = Z0 - yat;
      double u0 = (y0 - capYr(0)) / ta;
      fg.CapLo.Add(pt(u0 - ancM, y0)); fg.CapLo.Add(pt(u0, y0));
    }
    // The added point steps span along (sa, −ca), the unit normal pointing from the slab top
    // towards the soffit, which gives a leg square to the slab.
    fg.CapLo.Add(pt(dx1, capYr(dx1)));                   // gập vuông góc bản
    fg.CapLo.Add(pt(dx1 + span * sa, capYr(dx1) - span * ca));
    fg.CapLo = Thin(fg.CapLo);
    // The upper cap mirrors the lower one and starts with its bent leg, which is why DimsOf treats
    // the first segment of type Tn as the hook.
    double xb = fg.Lf - dx1;
    fg.CapHi.Add(pt(xb + span * sa, capYr(xb) - span * ca));
    fg.CapHi.Add(pt(xb, capYr(xb)));
    if (fg.HiK == 2) {
      fg.CapHi.Add(pt(fg.Lf, capYr(fg.Lf)));
      fg.CapHi.AddRange(Along(u => rw(u) - yat / ca, fg.Lf, 1, lapM, fg.UHi - a).Skip(1));
    } else { double yh = fg.Zl - yat, xh = (yh - capYr(0)) / ta; fg.CapHi.Add(pt(xh, yh)); fg.CapHi.Add(pt(xh + ancM, yh)); }
    fg.CapHi = Thin(fg.CapHi);

    // thép phân bố: chấm dọc thép chịu lực lớp dưới và dọc hai đoạn thép mũ
    double v = k.sp * ca; double dx0 = (k.d1 / 2 + k.dp / 2) / ca; double dx2 = (k.dm / 2 + k.dp / 2) / ca;
    // The first bottom dot sits at max(60, v/2) and the dots stop 40 short of Lf.
    for (double s = Math.Max(60, v / 2); s < fg.Lf - 40; s += v) fg.DotB.Add(pt(s, flYr(s) + dx0));
    // Top dots are placed only under the two cap bars: from 60 up to 20 short of dx1 at the lower
    // end, and mirrored from Lf − 60 at the upper end.
    for (double s = 60; s < dx1 - 20; s += v) fg.DotT.Add(pt(s, capYr(s) - dx2));
    for (double s = fg.Lf - 60; s > fg.Lf - dx1 + 20; s -= v) fg.DotT.Add(pt(s, capYr(s) - dx2));
    return fg;
  }

  // Kích thước thanh: đoạn neo đầu, đoạn giữa, đoạn neo cuối
  static double[] DimsOf(List<double[]> q, string type) {
    // Returns [start leg, middle, end leg], with the middle taken as the total length minus both
    // legs. Tb: the first segment is a leg only if horizontal and the last only if vertical. Tm:
    // the last segment is always a leg. Tn: the first is always a leg. Example for Tm with
    // segments 300 horizontal, 750 and 80: [300, 750, 80].
    var segs = Segs(q); double L = segs.Sum(); int n = segs.Count;
    double anc = 0, law = 0, len; double[] dims;
    if (type == "Tb") { if (n > 1 && Hor(q, 0)) anc = segs[0]; if (n > 1 && Ver(q, n - 1)) law = segs[n - 1]; len = L - anc - law; dims = new[] { anc, len, law }; }
    else if (type == "Tm") { if (n > 2 && Hor(q, 0)) anc = segs[0]; law = segs[n - 1]; len = L - anc - law; dims = new[] { anc, len, law }; }
    else { anc = segs[0]; if (n > 2 && Hor(q, n - 1)) law = segs[n - 1]; len = L - anc - law; dims = new[] { anc, len, law }; }
    return dims;
  }

  static void Add(List<Raw> l, string key, string role, string bas, string tag, double d, string type, double[] dims, double n, string lab) {
    // Dimensions are rounded to whole units before Calc.Bar sees them. Finish compares these
    // rounded arrays exactly, so bars that differ by less than half a unit merge.
    l.Add(new Raw { Key = key, Role = role, Base = bas, Tag = tag, B = Calc.Bar(key, ((bas + " " + tag).Trim()), d, type, dims.Select(v => Math.Round(v)).ToArray(), n, lab) });
  }

  public static Res Compute(Dictionary<string, double> p) {
    Kc k = Build(p); var g = k.G;
    double a = k.a, t = k.t, B = g.W, span = t - 2 * a;
    var r = new Res { H = g.H };
    var raw = new List<Raw>();
    // Converts millimetres to metres for Part dimensions.
    Func<double, double> f1 = v => v / 1000;

    if (g.Spiral) { SpiralCalc(k, r, raw); return Finish(r, raw); }

    // The bar counts across the width depend only on B, a and the spacings, so every flight gets
    // the same counts.
    int cb = Calc.Cnt(B - 2 * a, k.s1), ct = Calc.Cnt(B - 2 * a, k.sm);
    string vt;   // nhãn vế
    foreach (var fg in k.F) {
      vt = "vế " + fg.No;
      // The keys f{No}b, l, h, p and q are what RunSec, Cross and IfcFlight look up after Finish.
      Add(raw, "f" + fg.No + "b", "b", "Thép chịu lực lớp dưới", vt, k.d1, "Tb", DimsOf(fg.Bot, "Tb"), cb, Lab(k.d1, k.s1));
      Add(raw, "f" + fg.No + "l", "l", "Thép mũ chân", vt, k.dm, "Tm", DimsOf(fg.CapLo, "Tm"), ct, Lab(k.dm, k.sm));
      Add(raw, "f" + fg.No + "h", "h", "Thép mũ đầu", vt, k.dm, "Tn", DimsOf(fg.CapHi, "Tn"), ct, Lab(k.dm, k.sm));
      Add(raw, "f" + fg.No + "p", "p", "Thép phân bố lớp dưới", vt, k.dp, "I", new[] { B - 2 * a }, Calc.Cnt(fg.Li, k.sp), Lab(k.dp, k.sp));
      // Top distribution bars lie under both cap zones, hence twice the count for one cap length.
      Add(raw, "f" + fg.No + "q", "q", "Thép phân bố lớp trên (dưới thép mũ)", vt, k.dp, "I", new[] { B - 2 * a }, 2 * Calc.Cnt(fg.Cap, k.sp), Lab(k.dp, k.sp));
      r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản " + vt + " (dài nghiêng " + I(fg.Li) + ")", Dims = new double?[] { f1(fg.Li), f1(B), f1(t) } });
      // Bậc BTCT: mỗi vế thêm khối bê tông bậc tam giác, V = n × (h/2) × b × B
      if (k.Btct) r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bậc " + vt + " (" + fg.F.Cnt + " bậc tam giác)", V = fg.F.Cnt * 0.5 * g.h * fg.F.B * B / 1e9 });
      r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy bản " + vt, Dims = new double?[] { f1(fg.Li), f1(B), null } });
      // thành bên: bản nghiêng, cộng má bậc khi có bậc BTCT
      r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn thành bên " + vt + " (2 bên" + (k.Btct ? ", gồm bậc" : "") + ")", V = 2 * (fg.Li * t + (k.Btct ? fg.F.Cnt * 0.5 * g.h * fg.F.B : 0)) / 1e6 });
      if (k.Btct) r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn cổ bậc " + vt, Dims = new double?[] { f1(fg.F.Cnt * g.h), f1(B), null } });
    }

    foreach (var tg in k.T) {
      var turn = tg.T; int n = turn.No;
      // Along the flight the bars pass into the wall by gt unless the turn is straight (Ang 0).
      // Across it they pass gt into one wall at 90° and into two walls otherwise. Example with Lx
      // = 1200, a = 20, gt = 110, Ang 180: x = 1270.
      double x = tg.Lx - 2 * a + (turn.Ang == 0 ? 0 : k.gt);
      double y = tg.Ly - 2 * a + (turn.Ang == 90 ? k.gt : 2 * k.gt);
      if (tg.Flat) {
        // cx counts bars running in x, spread across Ly, and cy the reverse, so each count uses
        // the other side's length.
        int cx = Calc.Cnt(tg.Ly - 2 * a, k.sc), cy = Calc.Cnt(tg.Lx - 2 * a, k.sc);
        Add(raw, "c" + n + "x", "cx", "Thép lớp dưới phương dọc vế", tg.Name, k.dc, "I", new[] { x }, cx, Lab(k.dc, k.sc));
        Add(raw, "c" + n + "y", "cy", "Thép lớp dưới phương ngang vế", tg.Name, k.dc, "I", new[] { y }, cy, Lab(k.dc, k.sc));
        if (k.Cn2) {
          Add(raw, "c" + n + "X", "cX", "Thép lớp trên phương dọc vế", tg.Name, k.dc, "Un", new[] { span, x, span }, cx, Lab(k.dc, k.sc));
          Add(raw, "c" + n + "Y", "cY", "Thép lớp trên phương ngang vế", tg.Name, k.dc, "Un", new[] { span, y, span }, cy, Lab(k.dc, k.sc));
        }
        r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông chiếu nghỉ " + tg.Name, V = tg.Area * t / 1e9 });
        // Layout beams carry the turn index that Build compared with i, matched here as No − 1.
        // The beams' plan areas are removed from the soffit formwork, and Max(0, …) stops a
        // negative area.
        int ti = turn.No - 1; double bmv = g.Beams.Where(b => b.Turn == ti).Sum(b => Math.Abs(Area(b.Poly)));
        r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy chiếu nghỉ " + tg.Name + " (trừ đáy dầm)", V = Math.Max(0, tg.Area - bmv) / 1e6 });
      } else {
        double sf = tg.Sf;    // bản bậc quạt nghiêng theo độ dốc bậc
        // Winders use the flight's bottom and top bar sizes and spacings, not the landing's dc and
        // sc.
        int cx = Calc.Cnt(tg.Ly - 2 * a, k.s1), cy = Calc.Cnt(tg.Lx - 2 * a, k.s1);
        int uxC = Calc.Cnt(tg.Ly - 2 * a, k.sm), uyC = Calc.Cnt(tg.Lx - 2 * a, k.sm);
        Add(raw, "c" + n + "x", "wx", "Thép lớp dưới bản bậc quạt phương dọc vế", tg.Name, k.d1, "I", new[] { x * sf }, cx, Lab(k.d1, k.s1));
        Add(raw, "c" + n + "y", "wy", "Thép lớp dưới bản bậc quạt phương ngang vế", tg.Name, k.d1, "I", new[] { y * sf }, cy, Lab(k.d1, k.s1));
        Add(raw, "c" + n + "X", "wX", "Thép lớp trên bản bậc quạt phương dọc vế", tg.Name, k.dm, "Un", new[] { span, x * sf, span }, uxC, Lab(k.dm, k.sm));
        Add(raw, "c" + n + "Y", "wY", "Thép lớp trên bản bậc quạt phương ngang vế", tg.Name, k.dm, "Un", new[] { span, y * sf, span }, uyC, Lab(k.dm, k.sm));
        r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bản bậc quạt " + tg.Name + " (bản xoắn)", V = tg.Area * sf * t / 1e9 });
        // BTCT winder steps are counted as half of the plan area times one rise.
        if (k.Btct) r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông bậc quạt " + tg.Name, V = tg.Area * g.h / 2 / 1e9 });
        r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn đáy bản bậc quạt " + tg.Name, V = tg.Area * sf / 1e6 });
      }
    }

    // dầm chiếu nghỉ: thẳng hoặc gãy góc (chữ L)
    foreach (var bm in k.Bm) {
      string bt = bm.Name + " " + I(k.bd) + "x" + I(k.hd);
      // Only the part of the beam under the slab is measured, hd − t deep, because the slab
      // quantity already covers the top t.
      double hpd = k.hd - t;     // thân dầm bên dưới bản (cao hd − t)
      if (bm.Ell) {
        // Each leg of the L runs its span plus one support length less two covers. Stirrup count:
        // two legs, each over Span − bd/2 − 50, times the number of beams.
        double sp = bm.Span + k.gd - 2 * a;   // mỗi nhánh: nhịp + gối − 2 lớp bảo vệ
        Add(raw, bm.Name + "b", "db", "Thép dưới dầm", bt, k.dDb, "L", new[] { sp, sp }, k.nDb * bm.Cnt, I(k.nDb) + "Ø" + I(k.dDb));
        Add(raw, bm.Name + "t", "dt", "Thép trên dầm", bt, k.dDt, "L", new[] { sp, sp }, k.nDt * bm.Cnt, I(k.nDt) + "Ø" + I(k.dDt));
        Add(raw, bm.Name + "s", "ds", "Đai dầm", bt, k.dd, "O", new[] { k.bd - 2 * a, k.hd - 2 * a }, 2 * Calc.Cnt(bm.Span - k.bd / 2 - 50, k.sd) * bm.Cnt, Lab(k.dd, k.sd));
        // The shared corner is counted once: Span = 1100 and bd = 220 give 1980. Concrete adds gd
        // at each end for the supports.
        double len = 2 * bm.Span - k.bd;   // chiều dài gãy góc = 2 nhịp − bd
        r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông dầm chiếu nghỉ " + bt + " (dưới bản, gãy góc, gồm gối)", V = k.bd * hpd * (len + 2 * k.gd) * bm.Cnt / 1e9 });
        r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn dầm chiếu nghỉ " + bm.Name + " (2 thành + đáy)", V = (2 * hpd + k.bd) * len * bm.Cnt / 1e6 });
      } else {
        // Straight beam bars cover the span and both supports: 1200 + 400 − 40 = 1560 for gd = 200
        // and a = 20.
        double sp = bm.Span + 2 * k.gd - 2 * a;
        Add(raw, bm.Name + "b", "db", "Thép dưới dầm", bt, k.dDb, "I", new[] { sp }, k.nDb * bm.Cnt, I(k.nDb) + "Ø" + I(k.dDb));
        Add(raw, bm.Name + "t", "dt", "Thép trên dầm", bt, k.dDt, "I", new[] { sp }, k.nDt * bm.Cnt, I(k.nDt) + "Ø" + I(k.dDt));
        Add(raw, bm.Name + "s", "ds", "Đai dầm", bt, k.dd, "O", new[] { k.bd - 2 * a, k.hd - 2 * a }, Calc.Cnt(bm.Span - 100, k.sd) * bm.Cnt, Lab(k.dd, k.sd));
        // K carries the number of identical beams in the group as a multiplier.
        r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông dầm chiếu nghỉ " + bt + " (dưới bản, gồm gối)", Dims = new double?[] { f1(bm.Span + 2 * k.gd), f1(k.bd), f1(hpd) }, K = bm.Cnt });
        r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn dầm chiếu nghỉ " + bm.Name + " (2 thành + đáy)", Dims = new double?[] { f1(bm.Span), f1(2 * hpd + k.bd), null }, K = bm.Cnt });
      }
    }

    return Finish(r, raw);
  }

  // Gom thanh cùng vai trò, đường kính, dạng và kích thước; đánh số hiệu (đai: chữ cái)
  static Res Finish(Res r, List<Raw> raw) {
    // Rows with no quantity or no length are dropped. The rest are grouped by role, diameter, type
    // and exact dimension array. The search is linear, and the first matching group wins.
    var groups = new List<List<Raw>>();
    foreach (var x in raw) {
      if (x.B.N <= 0 || x.B.Len <= 0) continue;
      var ex = groups.FirstOrDefault(q => q[0].Role == x.Role && q[0].B.D == x.B.D && q[0].B.Type == x.B.Type
        && q[0].B.Dims.SequenceEqual(x.B.Dims));
      if (ex != null) ex.Add(x); else groups.Add(new List<Raw> { x });
    }
    int st = 0; char no = 'A';
    foreach (var g in groups) {
      // The group's first Bar object is reused for all its rows: its N becomes the total, and
      // every row's key maps to it in r.At.
      var b = g[0].B; b.N = g.Sum(x => x.B.N);
      var ph = g.Select(x => x.Tag).Distinct().Where(s => s != "").ToList();
      // When all tags are flight tags the numbers are joined after a single prefix, so tags "vế 1"
      // and "vế 3" give "vế 1, 3". Otherwise the tags are joined as they are.
      string scope = ph.Count > 0 && ph.All(s => s.StartsWith("vế ")) ? "vế " + string.Join(", ", ph.Select(s => s.Substring(3))) : string.Join(", ", ph);
      // Marks come from two counters: letters from 'A' for type O and role td, and numbers from 1
      // for everything else, in group order.
      b.Name = (g[0].Base + " " + scope).Trim(); b.Mark = b.Type == "O" || g[0].Role == "td" ? ((no++)).ToString() : ((++st)).ToString();
      r.Bars.Add(b);
      foreach (var x in g) r.At[x.Key] = b;
    }
    return Calc.Done(r);
  }
  /// <summary>
  /// Returns null for an unknown key. Every drawing and IFC caller checks for null before using the
  /// bar.
  /// </summary>
  static Bar At(Res r, string key) { Bar b; return r.At.TryGetValue(key, out b) ? b : null; }

  // Thang tròn: trụ giữa + bậc công xôn
  static void SpiralCalc(Kc k, Res r, List<Raw> raw) {
    // dhd is the step angle g.Th, used as a radian factor on radii below.
    var g = k.G; var P = k.P; double a = k.a, R0 = g.R0, R = g.R, R0d = 2 * R0, H = g.H, dhd = g.Th;
    double tb = Math.Max(60, V(P, "tb", 120)), db = V(P, "db", 12);
    double dtru = V(P, "dtru", 16), dtd = V(P, "dtd", 8), stru = V(P, "stru", 150);
    int ntru = Math.Max(4, (int)V(P, "ntru", 6)), nbac = Math.Max(2, (int)V(P, "nbac", 3));
    // One less than the layout's N is counted as built steps.
    int Ns = g.N - 1;     // số bậc thật
    // Thép trụ: sàn → sàn + đoạn nối
    Add(raw, "tru", "tv", "Thép dọc trụ giữa", "Ø" + I(R0d), dtru, "I", new[] { H + BodyCalc.Lap(dtru) }, ntru, I(ntru) + "Ø" + I(dtru));
    Add(raw, "trd", "td", "Đai tròn trụ giữa", "Ø" + I(R0d), dtd, "P", new[] { Math.PI * (R0d - 2 * a) }, Calc.Cnt(H - 100, stru), Lab(dtd, stru));
    // Thép bậc xuyên qua trụ
    Add(raw, "bt", "bt", "Thép chịu lực lớp trên bậc (xuyên qua trụ)", "", db, "L", new[] { R + R0 - 2 * a, tb - 2 * a }, nbac * Ns, I(nbac) + "Ø" + I(db));
    Add(raw, "bb", "bb", "Thép lớp dưới bậc (xuyên qua trụ)", "", k.dp, "I", new[] { R + R0 - 2 * a }, 2 * Ns, "2Ø" + I(k.dp));
    // Stirrup widths are the arc lengths at radius R0 + 60 and R, less two covers, with a floor of
    // 60. Example: Th = 0.3, R0 = 150 and R = 1200 give 63 − 40 = 23, raised to 60, and 360 − 40 =
    // 320, averaging 190.
    double t1 = Math.Max(60, (g.Th * (R0 + 60) - 2 * a)), t2 = Math.Max(60, (g.Th * R - 2 * a));
    Add(raw, "bp", "bs", "Đai bậc (rộng thay đổi theo bán kính)", "", k.dp, "O", new[] { (t1 + t2) / 2, tb - 2 * a }, Calc.Cnt(R - R0 - a - 60, k.sp) * Ns, Lab(k.dp, k.sp));
    // Modifies the Bar that the preceding Add just appended, so it must stay directly after that
    // call.
    var pb = raw[raw.Count - 1].B; pb.Avg = true; pb.Txt = new[] { I(t1) + "÷" + I(t2), null };   // bề rộng đai thay đổi theo bán kính
    // BT: trụ (sàn → sàn) + bậc
    r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông trụ giữa Ø" + I(R0d) + " (sàn → sàn)", V = Math.PI * R0 * R0 * H / 1e9 });
    // Each step is an annular sector, θ/2·(R² − R0²), times its thickness tb.
    r.Parts.Add(new Part { Code = "BTT", Name = "Bê tông " + Ns + " bậc công xôn dày " + I(tb), V = Ns * dhd / 2 * (R * R - R0 * R0) * tb / 1e9 });
    // VK: trụ (chu vi × cao) + bậc (đáy + mép ngoài + hai cạnh)
    r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn trụ giữa (chu vi × cao)", V = Math.PI * R0d * H / 1e6 });
    r.Parts.Add(new Part { Code = "VKT", Name = "Ván khuôn bậc (đáy + mép ngoài + hai cạnh)", V = Ns * (dhd / 2 * (R * R - R0 * R0) + R * dhd * tb + 2 * (R - R0) * tb) / 1e6 });
  }

  public static double NeedHd(Dictionary<string, double> p) {                // chiều cao dầm tối thiểu (làm tròn 50 mm)
    Kc k = Build(p); if (k.G.Spiral) return 0;
    // Only flights whose upper end is not a winder count. m is one riser plus the vertical slab
    // depth there.
    double m = 0; foreach (var fg in k.F) if (fg.HiK != 2) m = Math.Max(m, k.G.h + fg.tv);
    // Rounds up to 50 mm. The 1e-9 keeps exact multiples: 300 stays 300, while h = 170 and tv ≈
    // 141.8 give 311.8, which becomes 350.
    return Math.Ceiling(m / 50 - 1e-9) * 50;
  }

  public static List<string> Warn(Dictionary<string, double> p) {
    var w = new List<string>();
    Kc k = Build(p); var g = k.G;
    // Layout warnings are passed on without their trailing periods.
    foreach (var s in g.Warn) w.Add(s.TrimEnd('.'));
    double h = g.h;
    if (h > 185) w.Add("Bậc cao " + I(h) + " mm: tăng số bậc");
    if (g.Spiral) {   // thang tròn: neo thép bậc qua trụ, độ vươn công xôn
      // The through length is the column diameter less two covers: R0 = 150 and a = 20 give 260.
      double db = V(p, "db", 12), over = 2 * g.R0 - 2 * k.a;
      if (over < Tcvn.Anchor(db, true)) w.Add("Trụ Ø" + I(2 * g.R0) + ": thép bậc Ø" + I(db) + " neo qua trụ " + I(over) + " < " + I(Tcvn.Anchor(db, true)) + " mm (tăng trụ hoặc hàn bản mã)");
      if (g.R - g.R0 > 1200) w.Add("Bậc công xôn vươn " + I(g.R - g.R0) + " mm > 1200: kiểm tra chịu lực");
      return w;
    }
    foreach (var fg in k.F) {
      // The check is 2h + b between 560 and 670 inclusive: h = 170 and b = 270 give 610, which
      // passes.
      double q = 2 * h + fg.F.B;
      if (q < 560 || q > 670) w.Add("Vế " + fg.No + ": 2h + b = " + I(q) + " ngoài khoảng 600 ± 30");
      // The 1 mm slack keeps a beam depth equal to the requirement from being flagged.
      if (fg.HiK == 1 || fg.HiK == 0) { double dm = h + fg.tv; if (k.hd + 1 < dm) w.Add("Vế " + fg.No + ": dầm cao " + I(k.hd) + " < " + I(dm) + " (đáy bản thang ở mép dầm thấp hơn đáy dầm)"); }
      // Max(1, t) guards the division. The test is strictly greater, so Li = 4200 with t = 120
      // (exactly 35) does not warn.
      if (fg.Li / Math.Max(1, k.t) > 35) w.Add("Vế " + fg.No + ": nhịp nghiêng / bản dày = " + (fg.Li / k.t).ToString("0", CultureInfo.InvariantCulture) + " > 35: tăng bản dày");
    }
    if (k.T.Any(tg => !tg.Flat) && k.gt <= 0) w.Add("Bản bậc quạt cần gối lên tường bao buồng thang (gối bản lên tường > 0)");
    foreach (var bm in k.Bm) if (bm.Span > 3000) w.Add(bm.Name + " nhịp " + I(bm.Span) + " > 3000: kiểm tra thép dầm");
    return w;
  }

  static double G(string k) { return Ctx.G(k); }
  /// <summary>
  /// View order matters to callers: plan, one longitudinal section per run, A-A, one detail per
  /// beam group, then the schedule. Beam sections are lettered from 'B' (character 66) because A-A
  /// is already taken.
  /// </summary>
  public static List<View> Detail(Mong it, int n, Res r) {
    Kc k = Build(it.P); var v = new List<View>();
    if (k.G.Spiral) {
      v.Add(new View("Mặt bằng kết cấu thang", Plan(it, k, r, G("sDet"), true)));
      v.Add(new View("Mặt cắt 1-1 (bậc)", SpStep(it, k, r)));
      v.Add(new View("Mặt cắt 2-2 (trụ)", SpCol(it, k, r)));
    } else if (k.F.Count == 0) { v.Add(new View("Mặt bằng kết cấu thang", Plan(it, k, r, G("sDet"), false))); }
    else {
      v.Add(new View("Mặt bằng kết cấu thang", Plan(it, k, r, G("sDet"), true)));
      var runs = Runs(k);
      for (int i = 0; i < runs.Count; i++) v.Add(new View("Mặt cắt " + (i + 1) + "-" + (i + 1), RunSec(it, k, r, runs[i], (i + 1).ToString(), i == 0)));
      v.Add(new View("Mặt cắt A-A (ngang vế)", Cross(it, k, r)));
      for (int i = 0; i < k.Bm.Count; i++) v.Add(new View("Dầm " + k.Bm[i].Name, BeamDet(it, k, r, k.Bm[i], ((char)(66 + i)).ToString())));
    }
    v.Add(new View("Thống kê thép", Views.Schedule("THỐNG KÊ CỐT THÉP THANG BỘ " + it.Name, r.Bars, n, "than", it.Name, k.a, null, null, null)));
    return v;
  }

  // Các vế nối thẳng cùng trục gộp một mặt cắt; vế sau chiếu nghỉ quay có mặt cắt riêng
  static List<List<int>> Runs(Kc k) {
    var runs = new List<List<int>>();
    var g = k.G;
    for (int i = 0; i < g.Fls.Count; i++) {
      var f = g.Fls[i]; var run = runs.Count > 0 ? runs[runs.Count - 1] : null;
      if (run != null && f.Lo >= 0 && g.Turns[f.Lo].Ang == 0) {
        var p = g.Fls[run[run.Count - 1]];
        if (Dt(f.D, p.D) > 0.999 && Math.Abs(Dt(Sb(f.O0, p.O0), p.Nm)) < 1) { run.Add(i); continue; }
      }
      runs.Add(new List<int> { i });
    }
    return runs;
  }
  static void RunRange(Kc k, List<int> run, out double[] P0, out double[] dir, out List<StairGen.KcCol> cols, out double u0, out double u1, out double uA, out double uB) {
    // P0 is the centre line at the first flight's start. uB is the far end of the run's last
    // flight measured along the first flight's direction.
    var g = k.G; var f0 = g.Fls[run[0]]; dir = f0.D; P0 = Ad(f0.O0, Mu(f0.Nm, g.W / 2));
    cols = StairGen.KcCut(g, P0, dir);
    var fgB = k.F[run[run.Count - 1]]; uA = 0; uB = Dt(Sb(fgB.F.O0, f0.O0), dir) + fgB.Lf;
    // At a landing end the section extends over all adjacent non-flat-zero columns. At a floor end
    // it extends by the beam width plus 700.
    u0 = k.F[run[0]].LoK == 0 ? -(k.bd + 700) : ZoneEnd(cols, 0, -1, -1);    // đầu thang không có chiếu nghỉ: kéo thêm bd + 700
    u1 = fgB.HiK == 0 ? uB + k.bd + 700 : ZoneEnd(cols, uB, 1, -1);
  }
  static void PutArch(Dwg d, StairOut o, string vis) {
    // Layers not listed in the switch are dropped. HID entities are redrawn dashed on the visible
    // layer. Solid-fill entities (T = 'S') become a closed polyline plus a solid hatch.
    foreach (var e in o.Es) {
      string l = null; string lt = e.Lt;
      switch (e.Ly) {
        case "VIS": case "BRK": case "WALL": l = vis; break;
        case "HID": l = vis; lt = "DASHED"; break;
        case "WALK": l = "KT"; break; case "TXT": l = "TEXT"; break;
      }
      if (l != null) {
        if (e.T == 'S') { d.P(e.Pts, true, l); d.Hatch(e.Pts, "SOLID", 1, 0, l); }
        else d.Es.Add(new E { T = e.T, X1 = e.X1, Y1 = e.Y1, X2 = e.X2, Y2 = e.Y2, R = e.R, H = e.H, Rot = e.Rot, S = e.S, Ha = e.Ha, Va = e.Va, Ly = l, Lt = lt, Pts = e.Pts == null ? null : e.Pts.Select(q => new[] { q[0], q[1] }).ToList(), Cl = e.Cl, Bold = e.Bold });
      }
    }
  }
  static void PutDims(Dwg d, StairOut o) {
    // Only dimensions whose two points share y or x within 1 are reproduced. Sloped dimensions are
    // skipped.
    foreach (var w in o.Dims) {
      if (Math.Abs(w.A[1] - w.B[1]) < 1) d.DimH(Math.Min(w.A[0], w.B[0]), Math.Max(w.A[0], w.B[0]), w.A[1], w.L[1]);
      else if (Math.Abs(w.A[0] - w.B[0]) < 1) d.DimV(Math.Min(w.A[1], w.B[1]), Math.Max(w.A[1], w.B[1]), w.A[0], w.L[0]);
    }
  }

  static double Readable(double a){return StairGen.Readable(a);}
  /// <summary>
  /// Even–odd ray casting. The sign change test on the edge's y-values also keeps the division from
  /// reaching horizontal edges.
  /// </summary>
  static bool InPoly(double[] p, List<double[]> poly){bool inn=false;int n=poly.Count; for(int i=0,j=n-1;i<n;j=i++){if((poly[i][1]>p[1])!=(poly[j][1]>p[1]) && p[0]<(poly[j][0]-poly[i][0])*(p[1]-poly[i][1])/(poly[j][1]-poly[i][1])+poly[i][0])inn=!inn;}return inn;}
  static double Deg(double[] v){return Math.Atan2(v[1],v[0])*180/Math.PI;}

  // ---------------- mặt bằng kết cấu thang ----------------
  static Dwg Plan(Mong it, Kc k, Res r, double S, bool detail) {
    var d = new Dwg(S); var g = k.G;
    // The architectural output is built at the same scale with dimensions and levels shown only
    // for the detailed plan.
    var sp = ToP(k.P); sp.Dim = detail; sp.Lvl = detail; sp.TxtH = 2.5;
    var o = StairGen.Build(sp, S); PutArch(d, o, "BT");
    if (detail) PutDims(d, o);
    // fl mirrors layout coordinates in y when Dir is 1. It is applied to the Kc geometry drawn
    // here, while the StairGen.Build output is placed as returned.
    double my = g.P.Dir == 1 ? -1 : 1;
    Func<double[], double[]> fl = q => pt(q[0], my * q[1]);
    if (g.Spiral) {
      var cir = new List<double[]>();
      // The column is drawn as a 36-sided polygon filled solid.
      for (int i = 0; i < 36; i++) { double an = 2 * Math.PI * i / 36; cir.Add(pt(g.R0 * Math.Cos(an), g.R0 * Math.Sin(an))); }
      d.Hatch(cir, "SOLID", 1, 0, "COT");
      d.T(0, -g.R0 - 1.2 * S, "TRỤ Ø" + I(2 * g.R0), 2.5, 'c', 't', 0, "TEXT", false);
      if (detail) {
        // The section line runs along the direction at −90° plus half the step angle g.Th, with
        // marks set just inside the column and just beyond the outer radius.
        double an = -Math.PI / 2 + g.Th / 2;
        var n = pt(Math.Cos(an), Math.Sin(an)); var w = R90(n);
        var p0 = Mu(n, -g.R0 - 6 * S); var p1 = Mu(n, g.R + 6 * S);
        d.SecMark(p0[0], p0[1], -n[0], -n[1], "1", w[0], w[1]);
        d.SecMark(p1[0], p1[1], n[0], n[1], "1", w[0], w[1]);
        d.Title(0, -g.R - 22 * S, "MẶT BẰNG KẾT CẤU THANG " + it.Name, "(THANG TRÒN: TRỤ GIỮA + BẬC CÔNG XÔN)");
      }
      return d;
    }
    // The non-detailed plan stops after the architectural linework.
    if (!detail) return d;
    // dầm chiếu nghỉ (nét khuất) + tên dầm theo cạnh dài
    foreach (var bm in g.Beams) {
      var bp = bm.Poly.Select(fl).ToList();
      d.P(bp, true, "BT", "DASHED");
      int bi = k.TurnBeam[bm.Turn];
      if (bi >= 0) {
        // The beam name follows the longer of the first two edges, turned by Readable so it does
        // not read upside down.
        double l1 = Math.Sqrt(Math.Pow(bp[1][0] - bp[0][0], 2) + Math.Pow(bp[1][1] - bp[0][1], 2));
        double l2 = Math.Sqrt(Math.Pow(bp[2][0] - bp[1][0], 2) + Math.Pow(bp[2][1] - bp[1][1], 2));
        var ax = l1 >= l2 ? Sb(bp[1], bp[0]) : Sb(bp[2], bp[1]);
        var c = pt(bp.Average(q => q[0]), bp.Average(q => q[1]));
        d.T(c[0], c[1], k.Bm[bi].Name, 2, 'c', 'm', Readable(Deg(ax)), "TEXT", false);
      }
    }
    foreach (var fg in k.F) {
      var f = fg.F;
      // Flight labels sit at mid-length and a quarter of the width from the O0 side.
      var c = fl(Ad(Ad(f.O0, Mu(f.D, f.Lf / 2)), Mu(f.Nm, g.W * 0.25)));
      d.T(c[0], c[1], "VẾ " + fg.No + " (h=" + I(k.t) + ")", 2.5, 'c', 'm', Readable(Deg(fl(f.D))), "TEXT", true);
    }
    foreach (var tg in k.T) {
      var st = g.Steps.Where(s => s.Idx >= tg.T.I0 && s.Idx <= tg.T.I1).ToList();
      if (st.Count == 0) continue;
      // The middle step of the turn carries the label. A single-step turn moves it 70% of the way
      // towards that step's LvPos.
      var s0 = st[st.Count / 2]; var lp = s0.Lab;
      if (st.Count == 1 && lp != null && s0.LvPos != null) lp = pt(lp[0] + 0.7 * (s0.LvPos[0] - lp[0]), lp[1] + 0.7 * (s0.LvPos[1] - lp[1]));
      var c = fl(lp ?? pt(s0.Poly.Average(q => q[0]), s0.Poly.Average(q => q[1])));
      d.T(c[0], c[1], tg.Name, 2.5, 'c', 'm', 0, "TEXT", true);
    }
    // dầm chân / dầm đầu thang khi không có chiếu nghỉ
    var f0 = g.Fls[0];
    // With no lower landing, a rectangle W wide and bd deep is drawn dashed just before the first
    // flight to show the floor beam.
    if (k.F[0].LoK == 0)
      d.P(new List<double[]> { f0.O0, Ad(f0.O0, Mu(f0.Nm, g.W)), Ad(Ad(f0.O0, Mu(f0.Nm, g.W)), Mu(f0.D, -k.bd)), Ad(f0.O0, Mu(f0.D, -k.bd)) }.Select(fl).ToList(), true, "BT", "DASHED");
    var fN = g.Fls[g.Fls.Count - 1]; var fgN = k.F[k.F.Count - 1];
    if (fgN.HiK == 0) {
      var e0 = Ad(fN.O0, Mu(fN.D, fgN.Lf));
      d.P(new List<double[]> { e0, Ad(e0, Mu(fN.Nm, g.W)), Ad(Ad(e0, Mu(fN.Nm, g.W)), Mu(fN.D, k.bd)), Ad(e0, Mu(fN.D, k.bd)) }.Select(fl).ToList(), true, "BT", "DASHED");
    }
    // ký hiệu mặt cắt dọc từng dãy vế
    var runs = Runs(k); double gap = 16 * S;
    for (int i = 0; i < runs.Count; i++) {
      double[] P0, dir; List<StairGen.KcCol> cols; double u0, u1, uA, uB;
      RunRange(k, runs[i], out P0, out dir, out cols, out u0, out u1, out uA, out uB);
      // Section marks use the beam face (±bd) instead of RunRange's extra 700, so the marks sit
      // close to the stair.
      if (k.F[runs[i][0]].LoK == 0) u0 = -k.bd;
      if (k.F[runs[i][runs[i].Count - 1]].HiK == 0) u1 = uB + k.bd;
      var dv = fl(dir); var nv = R90(dv); string no = (i + 1).ToString();
      var m0 = fl(Ad(P0, Mu(dir, u0 - gap))); var m1 = fl(Ad(P0, Mu(dir, u1 + gap)));
      d.SecMark(m0[0], m0[1], -dv[0], -dv[1], no, nv[0], nv[1]);
      d.SecMark(m1[0], m1[1], dv[0], dv[1], no, nv[0], nv[1]);
    }
    // mặt cắt A-A ngang vế 1; đầu bên kia thu ngắn nếu chạm bậc hoặc lõi
    var fa = g.Fls[0]; var fga = k.F[0];
    // A-A crosses the first flight at 0.62 of its length, the same place RunSec marks it on its
    // own section.
    var cu = Ad(fa.O0, Mu(fa.D, fga.Lf * 0.62));
    var na = fl(fa.Nm); var da = fl(fa.D);
    var probe = Ad(cu, Mu(fa.Nm, g.W + gap));
    // The far mark is moved in when its probe point falls inside a step or a core. It then extends
    // min(3S, max(20, Gap/2)) past the flight edge instead of gap.
    bool busy = g.Steps.Any(s => InPoly(probe, s.Poly)) || g.Cores.Any(c => InPoly(probe, c));
    var a0 = fl(Ad(cu, Mu(fa.Nm, -gap)));
    var a1 = fl(Ad(cu, Mu(fa.Nm, g.W + (busy ? Math.Min(3 * S, Math.Max(20, g.P.Gap / 2)) : gap))));
    d.SecMark(a0[0], a0[1], -na[0], -na[1], "A", da[0], da[1]);
    d.SecMark(a1[0], a1[1], na[0], na[1], "A", da[0], da[1]);
    var bb = d.Bounds();
    // The turn description is added only for kinds 2 to 5.
    d.Title((bb.X0 + bb.X1) / 2, bb.Y0 - 14 * S, "MẶT BẰNG KẾT CẤU THANG " + it.Name, "(" + StairP.Kinds[g.P.Kind].ToUpper(CultureInfo.CurrentCulture) + (g.P.Kind >= 2 && g.P.Kind <= 5 ? ", " + StairP.Turns[g.P.Turn].ToUpper(CultureInfo.CurrentCulture) : "") + ")");
    return d;
  }

  public static Dwg Footprint(Mong it) {
    Kc k = Build(it.P);
    var g = k.G; double S = G("sLay"); var d = new Dwg(S);
    var sp = ToP(it.P); sp.Dim = false; sp.Lvl = false;
    var o = StairGen.Build(sp, S); PutArch(d, o, "BT");
    // lật theo chiều thang
    double my = g.P.Dir == 1 ? -1 : 1;
    Func<double[], double[]> fl = q => pt(q[0], my * q[1]);
    // For a spiral only the outer circle is drawn. Otherwise each flight rectangle, turn polygon
    // and dashed beam is drawn on the given layers.
    if (g.Spiral) d.C(0, 0, g.R, "MB");
    else {
      foreach (var f in g.Fls) { double[] o0 = f.O0; d.P(new List<double[]> { fl(o0), fl(Ad(o0, Mu(f.D, f.Lf))), fl(Ad(Ad(o0, Mu(f.D, f.Lf)), Mu(f.Nm, g.W))), fl(Ad(o0, Mu(f.Nm, g.W))) }, true, "MB"); }
      foreach (var tg in g.Turns) d.P(tg.Poly.Select(fl).ToList(), true, "MB");
      foreach (var b in g.Beams) d.P(b.Poly.Select(fl).ToList(), true, "BT", "DASHED");
    }
    // The caption sits 1.2·S under the drawing's lowest extent.
    var bd = d.Bounds(); d.T((bd.X0 + bd.X1) / 2, bd.Y0 - 1.2 * S, it.Name + " (" + g.N + " bậc)", 2.5, 'c', 't', 0, "TEXT", false);
    return d;
  }

  // ---------------- hình bao mặt cắt ----------------
  // Cao độ mặt trên/dưới tại u lấy từ các khối; side < 0 / > 0 chọn phía trái / phải của u
  static double Eval(List<Sl> sols, double u, int side, bool top)
  {
    // Only solids covering u from the requested side count. Sampling at u ± 1e-4 picks that side's
    // value at a step. The top takes the highest value and the bottom the lowest, and NaN means no
    // solid covers u.
    double best = double.NaN;
    foreach (var s in sols)
      if (side < 0 ? s.U0 < u - 1e-6 && s.U1 >= u - 1e-6 : side > 0 ? s.U0 <= u + 1e-6 && s.U1 > u + 1e-6 : s.U0 <= u && s.U1 >= u)
      {
        double z = top ? s.Top(u + side * 1e-4) : s.Bot(u + side * 1e-4);
        if (double.IsNaN(best) || (top ? z > best : z < best)) best = z;
      }
    return best;
  }
  // bao ngoài: tại mỗi mốc lấy giá trị hai phía, giữa các mốc lấy mẫu bước 10
  class Sl { public double U0,U1; public Func<double,double> Top, Bot; public List<double> Brk; }
  static List<double[]> Outline(List<Sl> sols)
  {
    // Breaks are rounded to 3 decimals before Distinct, so ends that differ by float noise merge.
    var brk=new List<double>(); foreach(var s in sols){brk.Add(s.U0);brk.Add(s.U1); if(s.Brk!=null)brk.AddRange(s.Brk);}
    brk=brk.Select(u=>Math.Round(u,3)).Distinct().OrderBy(u=>u).ToList();
    var hi=new List<double[]>();var lo=new List<double[]>();
    for(int i=0;i<brk.Count;i++)
    {
      double u=brk[i];
      // At each inner break both sides are sampled, giving a vertical edge where heights jump. The
      // first break is sampled only from the right and the last only from the left.
      foreach(int side in i==0?new[]{+1}:i==brk.Count-1?new[]{-1}:new[]{-1,+1})
      {double T=Eval(sols,u,side,true),B=Eval(sols,u,side,false);
        if(!double.IsNaN(T))hi.Add(pt(u,T)); if(!double.IsNaN(B))lo.Add(pt(u,B));}
      if(i+1<brk.Count)
      {int ns=(int)Math.Ceiling((brk[i+1]-u)/10);
        for(int j=1;j<ns;j++)
        {double um=u+(brk[i+1]-u)*j/ns;
          double T=Eval(sols,um,0,true),B=Eval(sols,um,0,false);
          if(!double.IsNaN(T))hi.Add(pt(um,T)); if(!double.IsNaN(B))lo.Add(pt(um,B));}
      }
    }
    // The top chain runs forwards and the bottom chain is reversed, so together they form one
    // closed outline.
    lo.Reverse();
    return Thin(hi.Concat(lo).ToList());
  }
  // ---------------- tag và chấm thép ----------------
  static List<double[]> Shift(IEnumerable<double[]> q, double du){return q.Select(p=>pt(p[0]+du,p[1])).ToList();}
  // Dãy chấm thẳng hàng: một tag ở đầu (hoặc cuối) dãy, các chấm còn lại gom vào tag.
  // Dãy không thẳng: nối đường dẫn qua các chấm.
  static Co DotTag(Dwg d, List<double[]> dots, object mk, string lab, bool right)
  {
    if(dots==null||dots.Count==0) return null;
    // Dots are sorted by u. They count as one straight row when there are fewer than three, or
    // when every dot lies within 1 of the chord between the end dots.
    var q=dots.OrderBy(p=>p[0]).ToList();var a=q[0];var b=q[q.Count-1];double dx=b[0]-a[0],dy=b[1]-a[1],l=Math.Sqrt(dx*dx+dy*dy);
    bool st=q.Count<3||(l>1&&q.All(p=>Math.Abs((p[0]-a[0])*dy-(p[1]-a[1])*dx)/l<1));
    var main=right?b:a;
    // The other dots are attached to the tag. The filter compares array references, so only the
    // chosen end array itself is left out.
    if(st) {var c=new Co(main[0],main[1],mk,lab);c.More.AddRange(q.Where(p=>p!=main));return c;}
    // A curved row gets a leader polyline through all dots and a tick at each dot except the
    // tagged end.
    d.P(q,false,"KT");foreach(var p in q)if(p!=main)d.Tick(p[0],p[1]);
    return new Co(main[0],main[1],mk,lab);
  }

  // ---------------- mặt cắt dọc dãy vế ----------------
  static Dwg RunSec(Mong it, Kc k, Res r, List<int> run, string no, bool markA)
  {
    var g = k.G; double S = G("sDet"); var d = new Dwg(S);
    double t = k.t, a = k.a, h = g.h;
    double[] P0, dir; List<StairGen.KcCol> cols; double u0, u1, uA, uB;
    RunRange(k, run, out P0, out dir, out cols, out u0, out u1, out uA, out uB);
    var f0 = g.Fls[run[0]];
    var fgs = run.Select(i => k.F[i]).ToList();
    // Converts a flight's own u to run coordinates by projecting its origin onto the run axis.
    Func<FG, double> UO = fg => Dt(Sb(fg.F.O0, f0.O0), dir);
    // Winder blocks below use the first flight's vertical depth for their soffit.
    double tvw = fgs[0].tv;
    // khối bê tông: bản vế (có bậc khi BTCT), chiếu nghỉ, bậc quạt, dầm, sàn hai đầu
    var sols = new List<Sl>();
    foreach (var fg in fgs) {
      double uo = UO(fg), Z0 = fg.Z0, ta = fg.ta, tv = fg.tv, B = fg.F.B;
      Func<double, double> root = u => Z0 + (u - uo) * ta;
      var sl = new Sl { U0 = uo, U1 = uo + fg.Lf, Bot = u => root(u) - tv };
      if (k.Btct) {
        // The BTCT top is a staircase: the step index floor((u − uo)/B) is capped at Cnt − 1 and
        // the top sits one rise higher. Example: B = 270 and u − uo = 300 give index 1 and top Z0
        // + 2h. Brk adds each step edge so Outline draws vertical risers.
        sl.Top = u => Z0 + (Math.Min(fg.F.Cnt - 1, Math.Floor((u - uo) / B + 1e-9)) + 1) * h;
        sl.Brk = Enumerable.Range(1, fg.F.Cnt - 1).Select(j => uo + j * B).ToList();
      } else sl.Top = root;
      sols.Add(sl);
    }
    var cs = cols.Where(c => c.Type != 0 && c.Ub > u0 + 0.5 && c.Ua < u1 - 0.5).ToList();
    foreach (var c in cs) {
      var cc = c;
      // A flat column becomes a slab t thick at level Idx·h. A winder column follows its root
      // line, with a flat top at Idx·h when Btct.
      if (c.Type == 2) {
        double z = c.Idx * h;
        sols.Add(new Sl { U0 = c.Ua, U1 = c.Ub, Top = u => z, Bot = u => z - t });
      } else {
        Func<double, double> rr = u => RootAt(new List<StairGen.KcCol> { cc }, u, 1);
        double zt = c.Idx * h;
        sols.Add(new Sl { U0 = c.Ua, U1 = c.Ub, Top = k.Btct ? (u => zt) : rr, Bot = u => rr(u) - tvw, Brk = c.R.Select(q => q[0]).ToList() });
      }
    }
    var beams = new List<Tuple<double, double, double, int>>();
    foreach (var bm in g.Beams) {
      var sp = StairGen.KcSpan(bm.Poly, P0, dir);
      // Beams whose projected span misses [u0, u1], or whose span is null, are left out of the
      // section.
      if (sp == null || sp[1] < u0 || sp[0] > u1) continue;
      double top = bm.Top;
      sols.Add(new Sl { U0 = sp[0], U1 = sp[1], Top = u => top, Bot = u => top - k.hd });
      beams.Add(Tuple.Create(sp[0], sp[1], top, k.TurnBeam[bm.Turn]));
    }
    var ends = new List<Tuple<double, double, double>>();
    // A missing lower landing is replaced by floor slab from u0 to the flight start and a beam bd
    // wide and hd deep just before it. A missing upper landing gets the same at level H.
    if (fgs[0].LoK == 0) {
      sols.Add(new Sl { U0 = u0, U1 = uA, Top = u => 0, Bot = u => -t });
      sols.Add(new Sl { U0 = uA - k.bd, U1 = uA, Top = u => 0, Bot = u => -k.hd });
      ends.Add(Tuple.Create(uA - k.bd, uA, 0.0));
    }
    var fgL = fgs[fgs.Count - 1];
    if (fgL.HiK == 0) {
      double H = g.H;
      sols.Add(new Sl { U0 = uB, U1 = u1, Top = u => H, Bot = u => H - t });
      sols.Add(new Sl { U0 = uB, U1 = uB + k.bd, Top = u => H, Bot = u => H - k.hd });
      ends.Add(Tuple.Create(uB, uB + k.bd, H));
    }
    // gối lên tường ở đầu có chiếu nghỉ
    var walls = new List<double[]>();
    foreach (int side in new[] { -1, 1 }) {
      // Walls are added only at landing ends. Heights are read from the inner side, and when gt >
      // 0 a block gt wide extends the outline into the wall.
      if (side < 0 ? fgs[0].LoK == 0 : fgL.HiK == 0) continue;
      double ue = side < 0 ? u0 : u1;
      double zt = Eval(sols, ue, -side, true), zb = Eval(sols, ue, -side, false);
      if (double.IsNaN(zt)) continue;
      if (k.gt > 0) sols.Add(new Sl { U0 = side < 0 ? ue - k.gt : ue, U1 = side < 0 ? ue : ue + k.gt, Top = u => zt, Bot = u => zb });
      walls.Add(new[] { ue, side, zb, zt });
    }
    var ol = Outline(sols);
    d.P(ol, true, "BT");
    double yMin = ol.Min(q => q[1]), yMax = ol.Max(q => q[1]);
    foreach (var w in walls) {
      // Wall stubs are max(220, gt + 110) thick and drawn 450 below the slab and 450 above it.
      double ue = w[0], side = w[1], wd = Math.Max(220, k.gt + 110);
      double xa = side < 0 ? ue - wd : ue, xb = side < 0 ? ue : ue + wd;
      foreach (var yy in new[] { new[] { w[2] - 450, w[2] }, new[] { w[3], w[3] + 450 } }) {
        var q = Dwg.Rect(xa, yy[0], xb, yy[1]);
        d.P(new List<double[]> { q[0], q[3] }, false, "BT"); d.P(new List<double[]> { q[1], q[2] }, false, "BT");
        d.Hatch(q, "ANSI31", 0.6, 0, "HATCH");
      }
      d.T((xa + xb) / 2, w[2] - 450 - 1.2 * S, "TƯỜNG", 2, 'c', 't', 0, "TEXT", false);
      yMin = Math.Min(yMin, w[2] - 450 - 4.5 * S); yMax = Math.Max(yMax, w[3] + 450);
    }
    // đường bậc (khi bậc không đổ liền bản)
    if (!k.Btct) {
      var st = new List<double[]>();
      // Each step is stored as [start u, end u, tread level, riser foot level]. Winder columns use
      // their first root height for the foot.
      foreach (var fg in fgs) { double uo = UO(fg); for (int i = 0; i < fg.F.Cnt; i++) st.Add(new[] { uo + i * fg.F.B, uo + (i + 1) * fg.F.B, fg.Z0 + (i + 1) * h, fg.Z0 + i * h }); }
      foreach (var c in cs.Where(cw => cw.Type == 1)) st.Add(new[] { c.Ua, c.Ub, c.Idx * h, c.R[0][1] });
      st = st.OrderBy(q => q[0]).ToList();
      var line = new List<double[]>();
      foreach (var s in st) {
        // A step whose start is more than 2 from the previous end starts a new polyline, so
        // separate flights are not joined.
        if (line.Count == 0 || Math.Abs(s[0] - line[line.Count - 1][0]) > 2) {
          if (line.Count > 1) d.P(line, false, "BT");
          line = new List<double[]> { pt(s[0], s[3]) };
        }
        line.Add(pt(s[0], s[2])); line.Add(pt(s[1], s[2]));
      }
      if (line.Count > 1) d.P(line, false, "BT");
    }
    var lo = new List<Co>(); var hi = new List<Co>();
    Action<List<double[]>> bar = q => d.P(q, false, "THEP");
    // điểm tại tỉ lệ f chiều dài đường gấp khúc
    Func<List<double[]>, double, double[]> along = (q, f) => {
      var sg = Segs(q); double L = sg.Sum() * f, c = 0;
      for (int i = 0; i < sg.Count; i++) {
        if (c + sg[i] >= L) { double ff = (L - c) / Math.Max(1e-9, sg[i]); return pt(q[i][0] + (q[i + 1][0] - q[i][0]) * ff, q[i][1] + (q[i + 1][1] - q[i][1]) * ff); }
        c += sg[i];
      }
      return q[q.Count - 1];
    };
    foreach (var fg in fgs) {
      double du = UO(fg); int fn = fg.No;
      var bot = Shift(fg.Bot, du); var cl = Shift(fg.CapLo, du); var ch = Shift(fg.CapHi, du);
      bar(bot); bar(cl); bar(ch);
      foreach (var q in fg.DotB.Concat(fg.DotT)) d.Bar(q[0] + du, q[1], k.dp);
      var bb = At(r, "f" + fn + "b"); var bl = At(r, "f" + fn + "l"); var bh = At(r, "f" + fn + "h"); var bp = At(r, "f" + fn + "p"); var bq = At(r, "f" + fn + "q");
      // The bottom bar tag sits at 0.42 of the flight, on the same bar axis Flight used.
      if (bb != null) { double x = du + fg.Lf * 0.42; lo.Add(new Co(x, fg.Z0 + (x - du) * fg.ta - fg.tv + (a + k.d1 / 2) / fg.ca, bb.Mk, bb.Lab)); }
      if (bp != null && fg.DotB.Count > 0) lo.Add(DotTag(d, Shift(fg.DotB, du), bp.Mk, bp.Lab, false));
      if (bl != null) { var q = along(cl, 0.62); hi.Add(new Co(q[0], q[1], bl.Mk, bl.Lab)); }
      if (bh != null) { var q = along(ch, 0.45); hi.Add(new Co(q[0], q[1], bh.Mk, bh.Lab)); }
      // Only the lower cap zone's top dots get a tag.
      if (bq != null && fg.DotT.Count > 0) hi.Add(DotTag(d, Shift(fg.DotT.Where(q => q[0] < fg.Lf / 2), du), bq.Mk, bq.Lab, true));
    }
    foreach (var tg in k.T) {
      var ts = cs.Where(c => c.Idx >= tg.T.I0 && c.Idx <= tg.T.I1).ToList();
      if (ts.Count == 0) continue;
      double ua = ts.Min(c => c.Ua), ub = ts.Max(c => c.Ub);
      int tn = tg.T.No;
      // An end that meets a flight of this run within 3 keeps its bars a cover a inside. An end
      // that does not reaches gt into the wall.
      bool fLo = fgs.Any(fg => Math.Abs(UO(fg) + fg.Lf - ua) < 3 || Math.Abs(UO(fg) - ua) < 3);
      bool fHi = fgs.Any(fg => Math.Abs(UO(fg) - ub) < 3 || Math.Abs(UO(fg) + fg.Lf - ub) < 3);
      double xa = fLo ? ua + a : ua - k.gt + a, xb = fHi ? ub - a : ub + k.gt - a, fd = t - 2 * a;
      var bx = At(r, "c" + tn + "x"); var by = At(r, "c" + tn + "y"); var bX = At(r, "c" + tn + "X"); var bY = At(r, "c" + tn + "Y");
      if (tg.Flat) {
        double zs = ts[0].Idx * h, yb = zs - t + a + k.dc / 2, yt = zs - a - k.dc / 2;
        d.L(xa, yb, xb, yb, "THEP");
        var db = new List<double[]>();
        // Cross bars are drawn every sc from 60 in to 40 short of the far end, one diameter above
        // the bottom bar axis.
        for (double x = ua + 60; x < ub - 40; x += k.sc) { db.Add(pt(x, yb + k.dc)); d.Bar(x, yb + k.dc, k.dc); }
        if (bx != null) lo.Add(new Co(xa + (xb - xa) * 0.7, yb, bx.Mk, bx.Lab));
        if (by != null && db.Count > 0) lo.Add(DotTag(d, db, by.Mk, by.Lab, false));
        if (k.Cn2) {
          d.P(new List<double[]> { pt(xa, yt - fd), pt(xa, yt), pt(xb, yt), pt(xb, yt - fd) }, false, "THEP");
          var dt = new List<double[]>();
          for (double x = ua + 60; x < ub - 40; x += k.sc) { dt.Add(pt(x, yt - k.dc)); d.Bar(x, yt - k.dc, k.dc); }
          if (bX != null) hi.Add(new Co(xa + (xb - xa) * 0.7, yt, bX.Mk, bX.Lab));
          if (bY != null && dt.Count > 0) hi.Add(DotTag(d, dt, bY.Mk, bY.Lab, true));
        }
      } else {
        // The root is clamped to the winder's range, so sampling outside it never reaches NaN.
        Func<double, double> rr = u => RootAt(ts, Math.Max(ua, Math.Min(ub, u)), 1);
        Func<double, double> zb = u => rr(u) - tvw + a + k.d1 / 2;
        Func<double, double> zt = u => rr(u) - a - k.dm / 2;
        var lb = new List<double[]>(); var lt = new List<double[]>();
        // The winder bars are sampled every 20 or less, then thinned. The top bar gets fd-long
        // downward legs at both ends.
        int ns = Math.Max(2, (int)Math.Ceiling((xb - xa) / 20));
        for (int i = 0; i <= ns; i++) { double x = xa + (xb - xa) * i / ns; lb.Add(pt(x, zb(x))); lt.Add(pt(x, zt(x))); }
        lb = Thin(lb); lt = Thin(lt);
        lt.Insert(0, pt(lt[0][0], lt[0][1] - fd)); lt.Add(pt(lt[lt.Count - 1][0], lt[lt.Count - 1][1] - fd));
        bar(lb); bar(lt);
        var db = new List<double[]>(); var dt = new List<double[]>();
        // Cross dots sit one diameter d1 above the bottom bar axis.
        for (double x = ua + 60; x < ub - 40; x += k.s1) { var q = pt(x, zb(x) + (k.d1 / 2 + k.d1 / 2)); db.Add(q); d.Bar(q[0], q[1], k.d1); }
        for (double x = ua + 60; x < ub - 40; x += k.sm) { var q = pt(x, zt(x) - k.dm); dt.Add(q); d.Bar(q[0], q[1], k.dm); }
        if (bx != null) { var q = along(lb, 0.7); lo.Add(new Co(q[0], q[1], bx.Mk, bx.Lab)); }
        if (by != null && db.Count > 0) lo.Add(DotTag(d, db, by.Mk, by.Lab, false));
        if (bX != null) { var q = along(lt, 0.6); hi.Add(new Co(q[0], q[1], bX.Mk, bX.Lab)); }
        if (bY != null && dt.Count > 0) hi.Add(DotTag(d, dt, bY.Mk, bY.Lab, true));
      }
      double ztop = Eval(sols, (ua + ub) / 2, 0, true);
      if (!double.IsNaN(ztop)) d.T((ua + ub) / 2, ztop + 1.5 * S, tg.Name, 2.5, 'c', 'b', 0, "TEXT", true);
    }
    // mặt cắt dầm chiếu nghỉ trong lát cắt
    foreach (var bm in beams) {
      double x0 = bm.Item1, x1 = bm.Item2, yt = bm.Item3, yb = yt - k.hd;
      // The stirrup is inset by the cover. Two bottom and two top bars sit at cover plus stirrup
      // diameter plus half a bar.
      d.R(x0 + a, yb + a, x1 - a, yt - a, "THEP");
      double cb = a + k.dd + k.dDb / 2, ct = a + k.dd + k.dDt / 2;
      foreach (var x in new[] { x0 + cb, x1 - cb }) d.Bar(x, yb + cb, k.dDb);
      foreach (var x in new[] { x0 + ct, x1 - ct }) d.Bar(x, yt - ct, k.dDt);
      if (bm.Item4 >= 0) d.T((x0 + x1) / 2, yb - 1.2 * S, k.Bm[bm.Item4].Name, 2.5, 'c', 't', 0, "TEXT", true);
    }
    foreach (var en in ends) d.T((en.Item1 + en.Item2) / 2, en.Item3 - k.hd - 1.2 * S, "DCT", 2.5, 'c', 't', 0, "TEXT", true);
    // Tag rows are placed 22·S below and 14·S above the section's extent, after the wall stubs
    // have widened it.
    double yLo = yMin - 22 * S, yHi = yMax + 14 * S;
    d.TagRow(lo, yLo); d.TagRow(hi, yHi);
    var chain = new List<double>();
    // The dimension chain covers the landing ends plus every flight start and end. Calc.Uniq
    // removes shared points.
    if (fgs[0].LoK != 0) chain.Add(u0);
    foreach (var fg in fgs) { chain.Add(UO(fg)); chain.Add(UO(fg) + fg.Lf); }
    if (fgL.HiK != 0) chain.Add(u1);
    d.ChainH(Calc.Uniq(chain), yMin, yMin - 9 * S);
    var lev = new List<double>();
    if (fgs[0].LoK == 0) lev.Add(0);
    foreach (var c in cs.Where(cw => cw.Type == 2)) lev.Add(c.Idx * h);
    if (fgL.HiK == 0) lev.Add(g.H);
    if (fgs[0].LoK != 0) lev.Add(fgs[0].Z0);
    // At an upper winder the level one riser below the flight top is marked, and at an upper flat
    // landing the top itself.
    if (fgL.HiK != 0) lev.Add(fgL.Zl - (fgL.HiK == 2 ? h : 0));
    lev = Calc.Uniq(lev).ToList();
    double xL = Math.Min(u0, ol.Min(q => q[0])) - 10 * S, xR = Math.Max(u1, ol.Max(q => q[0])) + 8 * S;
    foreach (var z in lev) d.Elev(xL, z, z / 1000, -1);
    if (lev.Count > 1) d.ChainV(lev, xR, xR + 6 * S);
    if (markA && fgs[0].F.Cnt > 0) {
      var kb = fgs[0];
      // The marks stand off square to the slab along (−sa, ca), one riser normal depth plus 5·S
      // above and tv + 4·S below.
      double kk = UO(kb) + kb.Lf * 0.62, km = kb.Z0 + (kk - UO(kb)) * kb.ta, ks = h * kb.ca + 5 * S;
      d.SecMark(kk - ks * kb.sa, km + ks * kb.ca, -kb.sa, kb.ca, "A", 1, 0);
      d.SecMark(kk + (kb.tv + 4 * S) * kb.sa, km - kb.tv - 4 * S * kb.ca, kb.sa, -kb.ca, "A", 1, 0);
    }
    var bnd = d.Bounds();
    d.Title((bnd.X0 + bnd.X1) / 2, yLo - 16 * S, no + " - " + no + " (" + it.Name + ")", "(VẾ " + string.Join(", ", fgs.Select(fg => fg.No.ToString())) + ")");
    return d;
  }

  // ---------------- IFC ----------------
  static double[] P3(double x,double y,double z){return new[]{x,y,z};}
  /// <summary>
  /// Total 3D length of a polyline, summed over its segments.
  /// </summary>
  static double Len3(double[][] l){double s=0;for(int i=0;i+1<l.Length;i++)s+=Math.Sqrt(Math.Pow(l[i+1][0]-l[i][0],2)+Math.Pow(l[i+1][1]-l[i][1],2)+Math.Pow(l[i+1][2]-l[i][2],2));return s;}
  static List<double[]> Resample(List<double[]> q,int n)      // n vị trí chia đều theo dãy điểm
  {var o=new List<double[]>();if(q.Count==0||n<=0)return o;if(q.Count==1||n==1){for(int i=0;i<n;i++)o.Add(q[q.Count/2]);return o;}
   for(int i=0;i<n;i++){double t=(double)i*(q.Count-1)/(n-1);int a=Math.Min(q.Count-2,(int)Math.Floor(t));double f=t-a;o.Add(pt(q[a][0]+(q[a+1][0]-q[a][0])*f,q[a][1]+(q[a+1][1]-q[a][1])*f));}return o;}
  /// <summary>Khối bê tông và thép 3D cho IFC.</summary>
  public static void Ifc(KcElem e, Dictionary<string,double> p, Res r)
  {
    // The IFC path has to receive the Res from Compute on the same p, since bars come from its
    // r.At keys.
    Kc k = Build(p); var g=k.G;Func<string,Bar>at=key=>At(r,key);
    if(g.Spiral){IfcSpiral(e,k);return;}
    foreach(var fg in k.F)IfcFlight(e,k,fg,at);
    foreach(var tg in k.T)IfcTurn(e,k,tg,at);
    IfcBeams(e,k,at);
    // When Dir is 1 every body and bar point is mirrored in y. Polygon and face vertex lists are
    // reversed because mirroring flips their winding, while bar lines are mirrored only.
    if(g.P.Dir==1&&!g.Spiral){Func<double[],double[]>fl=v=>v.Length==3?new[]{v[0],-v[1],v[2]}:new[]{v[0],-v[1]};
      foreach(var b in e.Body){if(b.Poly!=null){b.Poly=b.Poly.Select(fl).ToList();b.Poly.Reverse();}if(b.Faces!=null)b.Faces=b.Faces.Select(f=>{var q=f.Select(fl).ToList();q.Reverse();return q;}).ToList();}
      foreach(var b in e.Bars)b.Lines=b.Lines.Select(l=>l.Select(fl).ToArray()).ToList();}
  }
  static void AddSet(KcElem e,Bar b,string where,List<double[][]> lines,bool geo)
  {
    // A null bar or no lines adds nothing. Geo, when requested, is the 3D length of the first line
    // rounded to 0.1.
    if(b==null||lines.Count==0)return;var bs=new KcBars{Bar=b,Where=where};bs.Lines.AddRange(lines);
    if(geo)bs.Geo=Math.Round(Len3(lines[0]),1);
    e.Bars.Add(bs);
  }
  // ---------------- IFC vế ----------------
  static void IfcFlight(KcElem e,Kc k,FG fg,Func<string,Bar>at)
  {
    var g=k.G;var f=fg.F;double W=g.W,a=k.a;
    // Maps section coordinates (u, w, z) to world points: O0 + D·u + Nm·w at height z, with w
    // measured across the flight from O0.
    Func<double,double,double,double[]>X=(u,w,z)=>P3(f.O0[0]+f.D[0]*u+f.Nm[0]*w,f.O0[1]+f.D[1]*u+f.Nm[1]*w,z);
    // Khối vế: bản nghiêng dày tv theo phương đứng
    double c=fg.Z0,ta=fg.ta,tv=fg.tv,Lf=fg.Lf;
    // The slab cross-section is a parallelogram: the sloped top from (0, Z0) to (Lf, Z0 + Lf·ta)
    // and a parallel soffit tv lower.
    var sec=new List<double[]>{pt(0,c),pt(Lf,c+Lf*ta),pt(Lf,c+Lf*ta-tv),pt(0,c-tv)};
    e.Body.Add(Prism(sec,X,W));
    // Khối bậc tam giác (bậc BTCT)
    if(k.Btct)for(int i=0;i<fg.F.Cnt;i++){double u=i*fg.F.B,z=c+i*g.h;
      // Each BTCT step is the triangle under the tread: from the step's foot, up one rise, then
      // across one going.
      e.Body.Add(Prism(new List<double[]>{pt(u,z),pt(u,z+g.h),pt((u+fg.F.B),z+g.h)},X,W));}
    // Thép
    var bl=at("f"+fg.No+"b");var cl=at("f"+fg.No+"l");var hl=at("f"+fg.No+"h");var pl=at("f"+fg.No+"p");var ql=at("f"+fg.No+"q");
    // These counts repeat Compute's cb and ct, so the 3D bar count matches the schedule.
    int nb=Calc.Cnt(W-2*a,k.s1),nu=Calc.Cnt(W-2*a,k.sm);
    // Each cross offset from Calc.Spread is added to W/2, and the whole section polyline is copied
    // at that width.
    Func<List<double[]>,int,List<double[][]>>lns=(sec2,n)=>Calc.Spread(W-2*a,n).Select(w=>sec2.Select(q=>X(q[0],W/2+w,q[1])).ToArray()).ToList();
    AddSet(e,bl,"thép chịu lực lớp dưới vế "+fg.No,lns(fg.Bot,nb),true);
    AddSet(e,cl,"thép mũ chân vế "+fg.No,lns(fg.CapLo,nu),true);
    AddSet(e,hl,"thép mũ đầu vế "+fg.No,lns(fg.CapHi,nu),true);
    // Each distribution dot becomes one straight bar from w = a to w = W − a at the dot's u and z.
    Func<List<double[]>,int,List<double[][]>>pt2=(dots,n)=>Resample(dots,n).Select(q=>new[]{X(q[0],a,q[1]),X(q[0],W-a,q[1])}).ToList();
    AddSet(e,pl,"thép phân bố lớp dưới vế "+fg.No,pt2(fg.DotB,Calc.Cnt(fg.Li,k.sp)),false);
    int nq=Calc.Cnt(fg.Cap,k.sp);
    // The top dots are split at mid-length into the two cap zones, and each zone is resampled to
    // the cap bar count.
    var dL=fg.DotT.Where(q=>q[0]<Lf/2).OrderBy(q=>q[0]).ToList();
    var dR=fg.DotT.Where(q=>q[0]>=Lf/2).OrderBy(q=>q[0]).ToList();
    AddSet(e,ql,"thép phân bố lớp trên vế "+fg.No,pt2(dL,nq).Concat(pt2(dR,nq)).ToList(),false);
  }
  static KcSolid Prism(List<double[]> sec,Func<double,double,double,double[]>X,double W)
  {
    // Builds the two end faces at w = 0 and w = W plus one quadrilateral per section edge, and
    // hands them to KcIfcOv.Convex.
    var faces=new List<List<double[]>>{sec.Select(q=>X(q[0],0,q[1])).ToList(),sec.Select(q=>X(q[0],W,q[1])).ToList()};
    for(int i=0;i<sec.Count;i++){var p=sec[i];var q=sec[(i+1)%sec.Count];
      faces.Add(new List<double[]>{X(p[0],0,p[1]),X(q[0],0,q[1]),X(q[0],W,q[1]),X(p[0],W,p[1])});}
    return KcIfcOv.Convex(faces);
  }
  // ---------------- IFC chiếu nghỉ / bản bậc quạt ----------------
  static void IfcTurn(KcElem e,Kc k,TG tg,Func<string,Bar>at)
  {
    var g=k.G;var t=tg.T;double a=k.a,th=k.t;int n=t.No;
    // The local x axis is the direction of the flight before the turn, or of the first flight when
    // there is none.
    var f=t.Prev>=0?g.Fls[t.Prev]:g.Fls[0];
    double[] ux=f.D,uy=R90(f.D);
    double x0=t.Poly.Min(q=>Dt(q,ux)),x1=t.Poly.Max(q=>Dt(q,ux));
    double y0=t.Poly.Min(q=>Dt(q,uy)),y1=t.Poly.Max(q=>Dt(q,uy));
    double xc=(x0+x1)/2,yc=(y0+y1)/2;
    double rise=tg.Flat?0:t.Z1-t.Z0;
    // A winder's top rises linearly from Z0 to Z1 across its x extent. Max(1, …) keeps a
    // zero-width extent from dividing by zero.
    Func<double,double>ztop=x=>tg.Flat?t.Z0:t.Z0+rise*(x-x0)/Math.Max(1,x1-x0);
    Func<double,double,double,double[]>W=(x,y,z)=>P3(ux[0]*x+uy[0]*y,ux[1]*x+uy[1]*y,z);
    // A flat landing is its plan polygon extruded down from Z0 by the slab thickness.
    if(tg.Flat)e.Body.Add(new KcSolid{Poly=t.Poly.Select(q=>new[]{q[0],q[1]}).ToList(),Z0=t.Z0-th,Depth=th});
    else
    {
      // khối đa diện đặc: mặt trên dốc theo phương vế + mặt đáy song song
      var poly=t.Poly; var faces=new List<List<double[]>>{poly.Select(q=>P3(q[0],q[1],ztop(Dt(q,ux)))).ToList(),poly.Select(q=>P3(q[0],q[1],ztop(Dt(q,ux))-th)).ToList()};
      // The winder solid has a sloped top and a parallel bottom th lower, joined by one side face
      // per polygon edge.
      for(int i=0;i<poly.Count;i++){var p=poly[i];var q=poly[(i+1)%poly.Count];
        faces.Add(new List<double[]>{P3(p[0],p[1],ztop(Dt(p,ux))),P3(q[0],q[1],ztop(Dt(q,ux))),P3(q[0],q[1],ztop(Dt(q,ux))-th),P3(p[0],p[1],ztop(Dt(p,ux))-th)});}
      e.Body.Add(KcIfcOv.Convex(faces));
    }
    // thép hai lớp, hai phương
    double dB=tg.Flat?k.dc:k.d1,dT=tg.Flat?k.dc:k.dm;
    var bx=at("c"+n+"x");var by=at("c"+n+"y");var tx=at("c"+n+"X");var ty=at("c"+n+"Y");
    double slope=tg.Flat?0:rise/Math.Max(1,x1-x0);
    // Each bar is centred on the box centre. Its length is Dims[1] for a Un bar with hooks and
    // Dims[0] otherwise, and trim is the Un hook leg.
    Action<Bar,bool,bool,double,string>lay=(b,alongX,top,zoff,where)=>
    {
      if(b==null||b.Dims==null)return;
      double dmm=b.Type=="Un"&&b.Dims.Length>=3?b.Dims[1]:b.Dims[0];double trim=b.Type=="Un"&&b.Dims.Length>=3?b.Dims[0]:0;
      // Counts repeat Compute's choice of spacing: sc for landings, sm for the top and s1 for the
      // bottom of winders.
      int cn=alongX?Calc.Cnt(tg.Ly-2*a,tg.Flat?k.sc:(top?k.sm:k.s1)):Calc.Cnt(tg.Lx-2*a,tg.Flat?k.sc:(top?k.sm:k.s1));
      var lines=new List<double[][]>();
      foreach(var s in Calc.Spread((alongX?y1-y0:x1-x0)-2*a,cn))
      {
        double[][] pl;
        if(alongX)
        {
          // The horizontal half-length is shrunk by √(1 + slope²) so the sloped bar keeps its
          // scheduled length: dmm = 1000 with slope 0.5 gives ±447.
          double step=dmm/Math.Sqrt(1+slope*slope)/2;
          double A=xc-step,B2=xc+step,y=yc+s;
          // Top bars hang a cover plus half a bar below the top surface, and bottom bars sit the
          // same above the soffit. zoff lifts or lowers the second layer.
          Func<double,double>zz=xx=>top?ztop(xx)-a-dT/2-zoff:ztop(xx)-th+a+dB/2+zoff;
          pl=new[]{W(A,y,zz(A)),W(B2,y,zz(B2))};
          if(trim>0)pl=new[]{W(A,y,zz(A)-trim),pl[0],pl[1],W(B2,y,zz(B2)-trim)};
        }
        else
        {
          double xx=xc+s;double zz=top?ztop(xx)-a-dT/2-zoff:ztop(xx)-th+a+dB/2+zoff;
          pl=new[]{W(xx,yc-dmm/2,zz),W(xx,yc+dmm/2,zz)};
          if(trim>0)pl=new[]{W(xx,yc-dmm/2,zz-trim),pl[0],pl[1],W(xx,yc+dmm/2,zz-trim)};
        }
        lines.Add(pl);
      }
      AddSet(e,b,where,lines,true);
    };
    string nm=tg.Name;
    lay(bx,true,false,0,"thép lớp dưới "+nm+" phương dọc vế");
    // The cross-direction layer is offset by one bottom bar diameter so it sits on the first
    // layer, and the top layer is handled the same way with dT.
    lay(by,false,false,dB,"thép lớp dưới "+nm+" phương ngang vế");
    lay(tx,true,true,0,"thép lớp trên "+nm+" phương dọc vế");
    lay(ty,false,true,dT,"thép lớp trên "+nm+" phương ngang vế");
  }
  // IFC dầm chiếu nghỉ: khối dầm dưới bản; thép chỉ dựng cho dầm thẳng
  static void IfcBeams(KcElem e,Kc k,Func<string,Bar>at)
  {
    var g=k.G;double a=k.a,hd=k.hd;
    bool unhandled=false;
    foreach(var bm in g.Beams)
    {
      // thân dầm (phần dưới bản)
      e.Body.Add(new KcSolid{Poly=bm.Poly.Select(q=>new[]{q[0],q[1]}).ToList(),Z0=bm.Top-k.hd,Depth=k.hd-k.t});
      // A turn index outside TurnBeam, or no group, means the beam gets a body but no bars.
      int bi=bm.Turn>=0&&bm.Turn<k.TurnBeam.Length?k.TurnBeam[bm.Turn]:-1;
      if(bi<0)continue;                                                 // dầm không thuộc nhóm: không dựng thép
      var bg=k.Bm[bi];
      // L-shaped groups and beams without exactly four corners get no bars and set a single note.
      if(bg.Ell||bm.Poly.Count!=4){unhandled=true;continue;}
      // trục dầm theo cạnh dài
      var p0=bm.Poly[0];var p1=bm.Poly[1];var p3=bm.Poly[3];
      double L1=Math.Sqrt(Math.Pow(p1[0]-p0[0],2)+Math.Pow(p1[1]-p0[1],2));
      double L0=Math.Sqrt(Math.Pow(p3[0]-p0[0],2)+Math.Pow(p3[1]-p0[1],2));
      // The beam axis runs along the longer of the edges from corner 0 to corner 1 and from corner
      // 0 to corner 3, and the local origin is the corner average.
      var ax=L1>=L0?pt((p1[0]-p0[0])/L1,(p1[1]-p0[1])/L1):pt((p3[0]-p0[0])/L0,(p3[1]-p0[1])/L0);
      var ay=R90(ax);
      double cx=bm.Poly.Average(q=>q[0]),cy=bm.Poly.Average(q=>q[1]);
      Func<double,double,double,double[]>W=(x,y,z)=>P3(cx+ax[0]*x+ay[0]*y,cy+ax[1]*x+ay[1]*y,z);
      var db=at(bg.Name+"b");var dt=at(bg.Name+"t");var ds=at(bg.Name+"s");
      // Longitudinal bars sit at cover plus stirrup diameter plus half a bar from the beam bottom
      // and top.
      double zb=bm.Top-k.hd+a+k.dd+k.dDb/2,zt=bm.Top-a-k.dd-k.dDt/2;
      // bs is the clear width inside the stirrup legs.
      double bs=k.bd-2*a-2*k.dd;
      // Bars are centred on the beam and run Dims[0] long, spread across the inner width less one
      // bar diameter.
      if(db!=null&&db.Dims!=null)AddSet(e,db,"thép dưới "+bg.Name,Calc.Spread(bs-k.dDb,k.nDb).Select(yy=>new[]{W(-db.Dims[0]/2.0,yy,zb),W(db.Dims[0]/2.0,yy,zb)}).ToList(),false);
      if(dt!=null&&dt.Dims!=null)AddSet(e,dt,"thép trên "+bg.Name,Calc.Spread(bs-k.dDt,k.nDt).Select(yy=>new[]{W(-dt.Dims[0]/2.0,yy,zt),W(dt.Dims[0]/2.0,yy,zt)}).ToList(),false);
      // The stirrup count repeats Compute's Cnt(Span − 100), and the stirrups are spread over that
      // same length at half the beam depth.
      if(ds!=null&&ds.Dims!=null&&ds.Dims.Length>=2){int cn=Calc.Cnt(bg.Span-100,k.sd);double zc=bm.Top-k.hd/2;AddSet(e,ds,"đai "+bg.Name,Calc.Spread(bg.Span-100,cn).Select(xx=>KcIfc.Hoop(xx,0,zc,ds.Dims[0],ds.Dims[1],ds.D,k.dDt).Select(q=>W(q[0],q[1],q[2])).ToArray()).ToList(),false);}
    }
    if(unhandled)e.Notes.Add("dầm chiếu nghỉ chữ L: thép chưa dựng 3D");
  }
  // IFC thang tròn: trụ giữa + khối bậc
  static void IfcSpiral(KcElem e,Kc k)
  {
    var g=k.G;double R0=g.R0,H=g.H,tb=Math.Max(60,V(k.P,"tb",120));
    // The column is a 24-sided prism from level 0 to H.
    e.Body.Add(new KcSolid{Poly=Enumerable.Range(0,24).Select(i=>new[]{R0*Math.Cos(i*Math.PI/12),R0*Math.Sin(i*Math.PI/12)}).ToList(),Z0=0,Depth=H});
    foreach(var s in g.Steps)
      if(s.Poly!=null&&s.Poly.Count>=3)e.Body.Add(new KcSolid{Poly=s.Poly.Select(q=>new[]{q[0],q[1]}).ToList(),Z0=s.Idx*g.h-tb,Depth=tb});
    e.Notes.Add("thang tròn: thép chưa dựng 3D");
  }

  static Dwg SpCol(Mong it,Kc k,Res r)
  {
    double S=G("sDet");var d=new Dwg(S);
    var g=k.G;var P=k.P;double a=k.a,R0=g.R0;
    double dtru=V(P,"dtru",16),dtd=V(P,"dtd",8);int ntru=Math.Max(4,(int)V(P,"ntru",6));
    var bt=At(r,"tru");var bd=At(r,"trd");
    d.C(0,0,R0,"BT");d.C(0,0,R0-a-dtd/2,"THEP");
    // Radius of the vertical bar centres inside the hoop: R0 = 150, a = 20, dtd = 8 and dtru = 16
    // give 114.
    double m=R0-a-dtd-dtru/2;   // bán kính tâm thép dọc
    var pl=new List<double[]>();
    for(int i=0;i<ntru;i++)
    {double ang=Math.PI/2+2*Math.PI*i/ntru;
      var P2=pt(m*Math.Cos(ang),m*Math.Sin(ang));pl.Add(P2);d.Bar(P2[0],P2[1],dtru);}
    var jl=new List<Co>();if(bt!=null)jl.Add(Co.Group(pl,bt.Mk,bt.Lab));
    if(bd!=null)jl.Add(new Co(R0-a-dtd/2,-R0*0.3,bd.Mk,bd.Lab));
    d.CalloutsNear(jl,y=>R0,6,7.5);
    d.DimH(-R0,R0,-R0,-R0-8*S);
    d.Title(0,-R0-24*S,"2 - 2 ("+it.Name+")","(TRỤ GIỮA Ø"+I(2*R0)+")");
    return d;
  }
  static Dwg SpStep(Mong it,Kc k,Res r)
  {
    double S=G("sDet");var d=new Dwg(S);
    var g=k.G;var P=k.P;double a=k.a,R0=g.R0,R=g.R;
    double tb=Math.Max(60,V(P,"tb",120)),db=V(P,"db",12);
    double dtru=V(P,"dtru",16),dtd=V(P,"dtd",8);
    double h=g.h;
    var bt=At(r,"bt");var bb=At(r,"bb");var bp=At(r,"bp");
    var bru=At(r,"tru");var brd=At(r,"trd");
    // The drawing spans from one riser plus a step thickness below the tread (y0) up to one riser
    // above it.
    double y0=-tb-h;double ytop=h;
    // Mặt cắt 1-1 (dọc bậc): đoạn trụ quanh bậc, bậc công xôn vươn R−R0
    d.L(-R0,y0,-R0,ytop,"BT");d.L(R0,y0,R0,-tb,"BT");d.L(R0,0,R0,ytop,"BT");
    d.Brk(-R0,R0,y0);d.Brk(-R0,R0,ytop);
    d.P(new List<double[]>{pt(R0,0),pt(R,0),pt(R,-tb),pt(R0,-tb)},false,"BT");
    double xc=R0-a-dtd-dtru/2;d.L(-xc,y0,-xc,ytop,"THEP");d.L(xc,y0,xc,ytop,"THEP");   // thép dọc trụ
    // Column hoops are drawn every "stru" from 40 above the bottom break, stopping 20 short of the
    // top.
    for(double y=y0+40;y<ytop-20;y+=V(P,"stru",150))d.L(-R0+a,y,R0-a,y,"THEP");
    // The top step bar runs through the column and turns down at the outer end by the step
    // thickness less two covers.
    double yb=-a-db/2,lb=tb-2*a;d.P(new List<double[]>{pt(-R0+a,yb),pt(R-a,yb),pt(R-a,yb-lb)},false,"THEP");
    double yd=-tb+a+k.dp/2;d.L(-R0+a,yd,R-a,yd,"THEP");
    // Step stirrups are drawn from R0 + 60 every sp, stopping 40 short of the tip.
    var xs=new List<double>();for(double x=R0+60;x<R-40;x+=k.sp){xs.Add(x);d.L(x,-tb+a,x,-a,"THEP");}
    var jlT=new List<Co>();var jlB=new List<Co>();
    if(bt!=null)jlT.Add(new Co(R0+(R-R0)*0.5,yb,bt.Mk,bt.Lab));
    if(bru!=null)jlT.Add(new Co(xc,ytop-40,bru.Mk,bru.Lab));
    if(bb!=null)jlB.Add(new Co(R0+(R-R0)*0.35,yd,bb.Mk,bb.Lab));
    if(bp!=null&&xs.Count>1)jlB.Add(new Co(xs[xs.Count/2],-tb/2,bp.Mk,bp.Lab+" (đai)"));
    if(brd!=null)jlB.Add(new Co(-R0+a+20,y0+40,brd.Mk,brd.Lab));
    d.TagRow(jlT,ytop+10*S);d.TagRow(jlB,y0-12*S);
    d.ChainH(new List<double>{-R0,R0,R},y0,y0-6*S);
    d.DimV(-tb,0,R,R+7*S);
    d.Title((R-R0)/2,y0-30*S,"1 - 1 ("+it.Name+")","(BẬC CÔNG XÔN NGÀM VÀO TRỤ)");
    return d;
  }

  /// <summary>
  /// Drawn for flight 1 only, using its bar keys and the shared slab thickness t.
  /// </summary>
  static Dwg Cross(Mong it, Kc k, Res r)
  {
    double S = G("sDet");
    var d = new Dwg(S);
    double B = k.G.W, t = k.t, a = k.a;
    d.R(-B/2,0,B/2,t,"BT");                                 // bề dày bản = t
    Bar bLb=At(r,"f1b"),bLn=At(r,"f1p"),bLl=At(r,"f1l"),bLq=At(r,"f1q");
    // Bar positions run from one cover plus half a bar in, every s1, with 1 mm slack at the far
    // end. B = 1100, a = 20, d1 = 10 and s1 = 150 give 8 bars, from −525 to 525.
    var xsB=new List<double>();for(double x=-B/2+a+k.d1/2; x<=B/2-a-k.d1/2+1; x+=k.s1)xsB.Add(x);
    double yb=a+k.d1/2;foreach(var x in xsB)d.Bar(x,yb,k.d1);                 // thép lớp dưới, bước s1
    double yLn=yb+k.d1/2+k.dp/2;d.L(-B/2+a,yLn,B/2-a,yLn,"THEP");           // thép phân bố lớp dưới
    var xsT=new List<double>();for(double x=-B/2+a+k.dm/2; x<=B/2-a-k.dm/2+1; x+=k.sm)xsT.Add(x);
    double yt=t-a-k.dm/2;foreach(var x in xsT)d.Bar(x,yt,k.dm);              // thép mũ, bước sm
    double yUn=yt-k.dm/2-k.dp/2;d.L(-B/2+a,yUn,B/2-a,yUn,"THEP");           // thép phân bố lớp trên
    if(bLb!=null)d.GroupTag(xsB.Select(x=>pt(x,yb)).ToList(),-14*S,B/2+4*S,bLb.Mk,bLb.Lab);
    if(bLl!=null)d.GroupTag(xsT.Select(x=>pt(x,yt)).ToList(),t+22*S,B/2+4*S,bLl.Mk,bLl.Lab);
    var jlA=new List<Co>();
    if(bLn!=null)jlA.Add(new Co(B/2-a-30,yLn,bLn.Mk,bLn.Lab));
    if(bLq!=null)jlA.Add(new Co(B/2-a-30,yUn,bLq.Mk,bLq.Lab));
    d.CalloutsNear(jlA,y=>B/2,4,7.5);
    d.DimH(-B/2,B/2,0,-22*S);d.DimV(0,t,-B/2,-B/2-7*S);
    d.Title(0,-34*S,"A - A ("+it.Name+")","(NGANG VẾ, GẦN GỐI)");
    return d;
  }
  static Dwg BeamDet(Mong it, Kc k, Res r, BG bg, string sec)
  {
    double S = G("sDet");
    var d = new Dwg(S);
    double a = k.a, hd = k.hd, bd = k.bd, t = k.t, gd = k.gd, sd = k.sd;
    var b=At(r,bg.Name+"b");var c=At(r,bg.Name+"t");var s=At(r,bg.Name+"s");
    // The drawn length includes the supports: 2·(Span + gd) for an L-shaped beam unfolded flat,
    // and Span + 2·gd for a straight one (1600 for Span 1200 and gd 200).
    double span = bg.Ell ? 2 * (bg.Span + gd) : bg.Span + 2 * gd;
    d.R(0,0,span,hd,"BT");                                  // thân dầm
    d.L(gd,hd-t,span-gd,hd-t,"BT","DASHED");                // mặt dưới bản (nét khuất)
    // gối
    Action<double> pg=x0=>{var q=Dwg.Rect(x0,-350,x0+gd,0);d.P(new List<double[]>{q[0],q[3]},false,"BT");d.P(new List<double[]>{q[1],q[2]},false,"BT");d.Hatch(q,"ANSI31",0.6,0,"HATCH");};
    pg(0);pg(span-gd);
    // thép dọc và đai
    double ylb=a+k.dd+k.dDb/2;double ylt=hd-a-k.dd-k.dDt/2;
    d.L(a,ylb,span-a,ylb,"THEP");d.L(a,ylt,span-a,ylt,"THEP");
    var xsS=new List<double>();
    // Stirrups start 50 inside each range and step by sd, with 1 mm slack at the end.
    Action<double,double>ds=(s0,s1)=>{for(double x=s0+50;x<=s1-50+1;x+=sd){xsS.Add(x);d.L(x,a,x,hd-a,"THEP");}};
    if(bg.Ell){double X=bg.Span+gd;d.L(X,-6*S,X,hd+6*S,"TRUC","CENTER");
      d.T(X+1*S,hd+3*S,"GÓC (BẺ 90°)",2,'l','b',0,"TEXT",false);
      // For the L-shaped beam the corner line sits at Span + gd, and stirrups stop bd/2 either
      // side of it.
      ds(gd,X-bd/2);ds(X+bd/2,span-gd);}
    else ds(gd,span-gd);
    // tag
    var jlA=new List<Co>();
    var jlB=new List<Co>();
    if(b!=null)jlA.Add(new Co(span*0.3,ylb,b.Mk,b.Lab));
    if(c!=null)jlB.Add(new Co(span*0.3,ylt,c.Mk,c.Lab));
    if(s!=null&&xsS.Count>0){double xm=xsS[xsS.Count/3];jlB.Add(new Co(xm,hd*0.55,s.Mk,s.Lab));}
    d.TagRow(jlA,-350-10*S);
    d.TagRow(jlB,hd+12*S);
    // The chain marks the support faces, with the corner included for L-shaped beams.
    var bm=bg.Ell?new List<double>{0,gd,bg.Span+gd,span-gd,span}:new List<double>{0,gd,span-gd,span};
    d.ChainH(bm,0,-350-22*S);
    d.DimV(0,hd,span,span+8*S);
    double secX=bg.Ell?gd+bg.Span/2:span/2;
    d.SecMark(secX,hd+3*S,0,1,sec,1,0);d.SecMark(secX,-3*S,0,-1,sec,1,0);
    d.Title(span/2,-350-36*S,"DẦM "+bg.Name+" ("+I(bd)+"x"+I(hd)+(bg.Ell?"; GÃY GÓC, MỖI CẠNH "+I(bg.Span):"; L="+I(bg.Span))+")",bg.Cnt>1?"("+bg.Cnt+" DẦM)":null);
    // mặt cắt ngang dầm
    double x0s=span+40*S;d.R(x0s,0,x0s+bd,hd,"BT");
    d.L(x0s-300,hd,x0s,hd,"BT");d.L(x0s-300,hd-t,x0s,hd-t,"BT");d.L(x0s+bd,hd,x0s+bd+300,hd,"BT");d.L(x0s+bd,hd-t,x0s+bd+300,hd-t,"BT");
    d.Hoop(x0s+a,a,x0s+bd-a,hd-a,k.dd,Math.Max(k.dDb,k.dDt));
    // Bar centres come from Calc.Range between the outermost bar positions inside the stirrup.
    var xb=Calc.Range(x0s+a+k.dd+k.dDb/2,x0s+bd-a-k.dd-k.dDb/2,k.nDb).Select(x=>pt(x,ylb)).ToList();
    var xt=Calc.Range(x0s+a+k.dd+k.dDt/2,x0s+bd-a-k.dd-k.dDt/2,k.nDt).Select(x=>pt(x,ylt)).ToList();
    foreach(var q in xb)d.Bar(q[0],q[1],k.dDb);
    foreach(var q in xt)d.Bar(q[0],q[1],k.dDt);
    if(b!=null)d.GroupTag(xb,-10*S,x0s+bd+4*S,b.Mk,b.Lab);
    if(c!=null)d.GroupTag(xt,hd+10*S,x0s+bd+4*S,c.Mk,c.Lab);if(s!=null)d.CalloutsNear(new List<Co>{new Co(x0s+bd-a,hd*0.45,s.Mk,s.Lab)},y=>x0s+bd,6,7.5);
    d.DimH(x0s,x0s+bd,0,-20*S);d.DimV(0,hd,x0s,x0s-7*S);
    d.Title(x0s+bd/2,-350-36*S,sec+" - "+sec+" ("+bg.Name+")");
    return d;
  }
}
}
