using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorvoLia;

/// <summary>
/// Sàn theo mặt bằng thép (MBTS): đọc các dòng SlabRun.Build ghi (TEN, DAY, BV, TRUCX/Y, OSAN,
/// DAYO, LOSAN, NHOM …), chia thanh dài theo Lmax thành mảnh nối chồng, tính thép, bê tông và vẽ.
/// </summary>
public static class SlabShop {
  static readonly CultureInfo IC = CultureInfo.InvariantCulture;
  static readonly Dictionary<string, string[]> Emb = new(StringComparer.OrdinalIgnoreCase);
  static readonly Dictionary<double, string[]> Src = new();

  /// <summary>Một mảnh thanh: đầu X0 dọc thanh, dài thẳng L, chân đầu H0 / cuối H1.</summary>
  public class Piece { public Bar Bar; public double X0, L, H0, H1; }
  /// <summary>Nhóm thép: K lớp (B dưới, T lưới trên, M mũ, P phân bố), dọc thanh S1..S2, rải P1..P2 bước S.</summary>
  public class Grp {
    public char K; public bool AlongX; public double D, S, S1, S2, Q, P1, P2, H0, H1; public int N; public string Label;
    public List<Piece> PA = new(), PB = new();
    public List<double> CA = new();              // vị trí nối của bộ A (bộ B so le)
    public List<List<Piece>> Var = new();
  }
  public class Zone { public string K, Name; public double[][] P; public double V1; }
  public class Data {
    public string Ten; public double Day, Bv; public bool Nguoc;
    public List<Grp> G = new(); public List<Zone> Z = new();
    public List<Tuple<string, double>> TX = new(), TY = new();
    public List<double[]> Osan = new();          // {x0, y0, x1, y1}
    public List<Tuple<double, double>> At = new(); // tâm ô sàn (toạ độ bản vẽ)
    public List<double[]> Cat;                   // mép sàn cắt thanh (null = không cắt)
    public List<string> Notes = new();
  }

  public static void ClearEmb() { Emb.Clear(); }
  public static void SetEmb(string name, IEnumerable<string> lines) { if (lines == null) Emb.Remove(name); else Emb[name] = lines.ToArray(); }
  public static string[] GetEmb(string name) => Emb.TryGetValue(name, out var l) ? l : null;

  // Same stamp as MBTS writes into mbV: FNV-1a 64 over the characters, folded modulo 1000000007.
  static double Stamp(IEnumerable<string> lines) {
    ulong h = 14695981039346656037UL;
    foreach (var ln in lines) foreach (char ch in ln) { h ^= ch; h *= 1099511628211UL; }
    return h % 1000000007UL;
  }

  static string[] Lines(Mong it) {
    var s = it.TS("nguon").Trim();
    if (s == "") return null;
    if (s.StartsWith("@")) return GetEmb(s.Substring(1));
    return File.Exists(s) ? File.ReadAllLines(s) : null;
  }

  public static bool On(Dictionary<string, double> p) => p.TryGetValue("mbV", out var v) && v > 0 && Find(v) != null;

  static string[] Find(double v) {
    if (Src.TryGetValue(v, out var l)) return l;
    foreach (var e in Emb.Values) if (Stamp(e) == v) { Src[v] = e; return e; }
    return null;
  }

  /// <summary>Đọc nguồn của ô sàn, ghi dấu mbV để các bước sau tìm lại đúng các dòng ấy.</summary>
  public static void Sync(Mong it) {
    var l = Lines(it);
    if (it.TS("nguon").Trim() == "") { it.P.Remove("mbV"); return; }
    if (l == null) return;
    double v = Stamp(l); Src[v] = l; it.P["mbV"] = v;
  }

  static bool Num(string s, out double v) => double.TryParse(s, NumberStyles.Float, IC, out v);
  static double[] XY(string s) { var a = s.Split(','); return a.Length == 2 && Num(a[0], out var x) && Num(a[1], out var y) ? new[] { x, y } : null; }
  static double[][] Box(double[] a, double[] b) => new[] { new[] { a[0], a[1] }, new[] { b[0], a[1] }, new[] { b[0], b[1] }, new[] { a[0], b[1] } };
  static List<Tuple<string, double>> Axes(string[] tok) {
    var l = new List<Tuple<string, double>>();
    foreach (var t in tok) { int k = t.LastIndexOf(':'); if (k > 0 && Num(t.Substring(k + 1), out var v)) l.Add(Tuple.Create(t.Substring(0, k), v)); }
    return l;
  }

  /// <summary>Dựng dữ liệu mặt bằng thép từ các dòng nguồn; lỗi thì trả null và lý do.</summary>
  public static Data Load(Dictionary<string, double> p, out string err) {
    err = null;
    var lines = p.TryGetValue("mbV", out var v) ? Find(v) : null;
    if (lines == null) { err = "không đọc được dữ liệu mặt bằng thép sàn"; return null; }
    var d = new Data { Day = p.TryGetValue("t", out var t) ? t : 0, Bv = p.TryGetValue("a", out var a) ? a : 0, Nguoc = p.TryGetValue("kieu", out var k) && Math.Abs(k - 2) < .1 };
    foreach (var raw in lines) {
      var ln = raw.Trim();
      if (ln.Length == 0 || ln.StartsWith("#")) continue;
      int sp = ln.IndexOf(' '); if (sp < 0) continue;
      string tag = ln.Substring(0, sp).ToUpperInvariant(), rest = ln.Substring(sp + 1).Trim();
      var tok = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      switch (tag) {
        case "TEN": d.Ten = rest; break;
        case "DAY": if (Num(tok[0], out var dy)) d.Day = dy; break;
        case "BV": if (Num(tok[0], out var bv)) d.Bv = bv; break;
        case "TRUCX": d.TX = Axes(tok); break;
        case "TRUCY": d.TY = Axes(tok); break;
        case "GCHU": d.Notes.Add(rest); break;
        case "OSAN": {
          double[] a0 = XY(tok[0]), a1 = tok.Length > 1 ? XY(tok[1]) : null, c = tok.Length > 2 ? XY(tok[2]) : null;
          if (a0 == null || a1 == null) break;
          d.Osan.Add(new[] { a0[0], a0[1], a1[0], a1[1] });
          if (c != null) d.At.Add(Tuple.Create(c[0], c[1]));
          break;
        }
        case "LOSAN": { double[] a0 = XY(tok[0]), a1 = tok.Length > 1 ? XY(tok[1]) : null; if (a0 != null && a1 != null) d.Z.Add(new Zone { K = "LO", P = Box(a0, a1) }); break; }
        case "DAYO": {
          double[] a0 = tok.Length > 2 ? XY(tok[1]) : null, a1 = tok.Length > 2 ? XY(tok[2]) : null;
          // A panel thicker or thinner than the plan's common thickness is its own concrete zone.
          if (Num(tok[0], out var to) && a0 != null && a1 != null && Math.Abs(to - d.Day) > .5)
            d.Z.Add(new Zone { K = "VUNG", P = Box(a0, a1), V1 = to, Name = tok.Length > 3 ? string.Join(" ", tok.Skip(3)) : "" });
          break;
        }
        case "NHOM": {
          // NHOM K X|Y d s S1 S2 Q P1 P2 H0 H1 label
          var n = new double[9];
          if (tok.Length < 11 || tok[0].Length != 1) { err = "dòng NHOM sai: " + ln; return null; }
          for (int i = 0; i < 9; i++) if (!Num(tok[i + 2], out n[i])) { err = "dòng NHOM sai: " + ln; return null; }
          var g = new Grp { K = char.ToUpperInvariant(tok[0][0]), AlongX = tok[1].ToUpperInvariant() == "X", D = n[0], S = n[1], S1 = n[2], S2 = n[3], Q = n[4], P1 = n[5], P2 = n[6], H0 = n[7], H1 = n[8],
            Label = tok.Length > 11 ? string.Join(" ", tok.Skip(11)) : "" };
          // Bars start 50 in from each edge of the band, as KcIfcSlab places them.
          g.N = g.S > 0 ? Math.Max(1, (int)Math.Floor((g.P2 - g.P1 - 100) / g.S + 1e-6) + 1) : 1;
          Split(g);
          d.G.Add(g);
          break;
        }
      }
    }
    if (d.Day <= 0) { err = "thiếu chiều dày sàn (DAY)"; return null; }
    return d;
  }

  // Bars longer than Lmax are cut into lapped pieces; set B staggers its laps by half a piece.
  static void Split(Grp g) {
    double lap = Math.Ceiling(Tcvn.Lap(g.D, 0, null) / 10 - 1e-9) * 10, lmax = Ctx.G("Lmax"), len = g.S2 - g.S1;
    g.PA = Cut(g, g.S1, len, lap, lmax, 0);
    if (g.PA.Count > 1) {
      g.CA.AddRange(g.PA.Skip(1).Select(q => q.X0));
      g.PB = Cut(g, g.S1, len, lap, lmax, (lmax - lap) / 2);
    } else g.PB = g.PA;
  }

  static List<Piece> Cut(Grp g, double x0, double len, double lap, double lmax, double first) {
    var l = new List<Piece>();
    if (len + g.H0 + g.H1 <= lmax || lmax <= lap) { l.Add(new Piece { X0 = x0, L = len, H0 = g.H0, H1 = g.H1 }); return l; }
    double x = x0, end = x0 + len;
    while (x < end - 1) {
      double room = lmax - (l.Count == 0 ? g.H0 : 0);
      if (l.Count == 0 && first > 0) room = Math.Min(room, first + lap);
      double x1 = Math.Min(end, x + room);
      // The last piece carries the far leg; if that pushes it past Lmax it is shortened once more.
      if (x1 >= end - 1 && x1 - x + g.H1 > lmax && l.Count > 0) x1 = end;
      l.Add(new Piece { X0 = x, L = x1 - x, H0 = l.Count == 0 ? g.H0 : 0, H1 = x1 >= end - 1 ? g.H1 : 0 });
      if (x1 >= end - 1) break;
      x = x1 - lap;
    }
    return l;
  }

  /// <summary>Dạng thanh của một mảnh: U hai chân, L một chân, I thẳng.</summary>
  public static string Shape(Piece pc, out double[] dims) {
    if (pc.H0 > 0 && pc.H1 > 0) { dims = new[] { pc.H0, pc.L, pc.H1 }; return "U"; }
    if (pc.H0 > 0 || pc.H1 > 0) { dims = new[] { pc.L, Math.Max(pc.H0, pc.H1) }; return "L"; }
    dims = new[] { pc.L }; return "I";
  }

  static string Layer(char k) => k == 'B' ? "Thép lớp dưới" : k == 'T' ? "Lưới thép lớp trên" : k == 'M' ? "Thép mũ" : k == 'P' ? "Thép phân bố dưới mũ" : "Thép";

  /// <summary>Thép của mặt bằng: mảnh cùng dạng, cùng Ø gộp một thanh; gắn Bar vào từng mảnh.</summary>
  public static Res ComputeOn(Data d) {
    var res = new Res { H = d.Day };
    var bars = new Dictionary<string, Bar>();
    foreach (var g in d.G) {
      int nA = g.PB == g.PA ? g.N : (g.N + 1) / 2, nB = g.N - nA;
      foreach (var (set, n) in new[] { (g.PA, nA), (g.PB, nB) }) {
        if (n <= 0) continue;
        foreach (var pc in set) {
          string typ = Shape(pc, out var dims);
          string key = g.K + "|" + (g.AlongX ? "X" : "Y") + "|" + Calc.I(g.D) + "|" + Calc.I(g.S) + "|" + typ + "|" + string.Join(",", dims.Select(Calc.I));
          if (!bars.TryGetValue(key, out var b)) {
            b = Calc.Bar("s" + bars.Count, Layer(g.K) + " phương " + (g.AlongX ? "X" : "Y"), g.D, typ, dims, 0, "Ø" + Calc.I(g.D) + "a" + Calc.I(g.S));
            bars[key] = b; res.Bars.Add(b);
          }
          b.N += n; pc.Bar = b;
        }
      }
    }
    double area = d.Osan.Sum(r => (r[2] - r[0]) * (r[3] - r[1])) - d.Z.Where(z => z.K == "LO").Sum(z => (z.P[2][0] - z.P[0][0]) * (z.P[2][1] - z.P[0][1]));
    res.Parts.Add(new Part { Code = "BTS", Name = "Bê tông sàn " + (d.Ten ?? "") + " (thông thủy các ô, trừ lỗ)", V = area * d.Day / 1e9 });
    foreach (var z in d.Z.Where(z => z.K == "VUNG"))
      res.Parts.Add(new Part { Code = "BTS", Name = "Chênh dày ô " + z.Name + " (" + Calc.I(z.V1) + ")", V = (z.P[2][0] - z.P[0][0]) * (z.P[2][1] - z.P[0][1]) * (z.V1 - d.Day) / 1e9 });
    res.Parts.Add(new Part { Code = "VKS", Name = "Ván khuôn đáy sàn", V = area / 1e6 });
    return Calc.Done(res);
  }

  public static Res Compute(Dictionary<string, double> p) {
    var d = Load(p, out _);
    return d == null ? Calc.Done(new Res()) : ComputeOn(d);
  }

  /// <summary>Các ô sàn đã thuộc một mặt bằng thép: (tâm X, tâm Y, tên mặt bằng).</summary>
  public static List<Tuple<double, double, string>> Covered(Project prj) {
    var l = new List<Tuple<double, double, string>>();
    foreach (var it in prj.Items.Where(i => i.Type == "san")) {
      Sync(it);
      if (!On(it.P)) continue;
      var d = Load(it.P, out _);
      if (d != null) l.AddRange(d.At.Select(c => Tuple.Create(c.Item1, c.Item2, it.Name)));
    }
    return l;
  }

  /// <summary>Mặt bằng thép sàn: ô sàn, lỗ, trục, một thanh đại diện mỗi nhóm; kèm bảng thống kê.</summary>
  public static List<View> Detail(Mong it, int n, Res r) {
    var d = Load(it.P, out var err);
    double S = Ctx.G("sLay");
    var w = new Dwg(S);
    if (d == null) { w.T(0, 0, err, 2.5); return new List<View> { new View("Mặt bằng thép sàn", w) }; }
    foreach (var o in d.Osan) w.R(o[0], o[1], o[2], o[3], "BT", null);
    foreach (var z in d.Z.Where(z => z.K == "LO")) { w.R(z.P[0][0], z.P[0][1], z.P[2][0], z.P[2][1], "BT", null); w.L(z.P[0][0], z.P[0][1], z.P[2][0], z.P[2][1], "BT"); w.L(z.P[0][0], z.P[2][1], z.P[2][0], z.P[0][1], "BT"); }
    var bb = w.Bounds();
    foreach (var a in d.TX) { w.L(a.Item2, bb.Y0 - 6 * S, a.Item2, bb.Y1 + 6 * S, "TRUCKH", "CENTER"); w.AxisBubble(a.Item2, bb.Y0 - 6 * S - w.BubD * S / 2, a.Item1); }
    foreach (var a in d.TY) { w.L(bb.X0 - 6 * S, a.Item2, bb.X1 + 6 * S, a.Item2, "TRUCKH", "CENTER"); w.AxisBubble(bb.X0 - 6 * S - w.BubD * S / 2, a.Item2, a.Item1); }
    foreach (var g in d.G) {
      // One bar is drawn on the band's label line Q; a bottom bar solid, a top bar dashed.
      string lt = g.K == 'B' ? null : "DASHED";
      foreach (var pc in g.PA) {
        double q = g.Q - (g.PA.IndexOf(pc) % 2) * 2 * g.D;
        if (g.AlongX) w.L(pc.X0, q, pc.X0 + pc.L, q, "THEP", lt); else w.L(q, pc.X0, q, pc.X0 + pc.L, "THEP", lt);
      }
      string lab = (g.PA.FirstOrDefault()?.Bar?.Mk ?? "") + " Ø" + Calc.I(g.D) + "a" + Calc.I(g.S);
      double mid = (g.S1 + g.S2) / 2;
      if (g.AlongX) w.T(mid, g.Q + 0.8 * S, lab, 2.5, 'c', 'b'); else w.T(g.Q - 0.8 * S, mid, lab, 2.5, 'c', 'b', 90);
    }
    bb = w.Bounds();
    w.Title((bb.X0 + bb.X1) / 2, bb.Y0 - 8 * S, "MẶT BẰNG THÉP SÀN " + (d.Ten ?? it.Name), "SÀN DÀY " + Calc.I(d.Day) + ", LỚP BẢO VỆ " + Calc.I(d.Bv));
    for (int i = 0; i < d.Notes.Count; i++) w.T(bb.X0, bb.Y0 - (20 + 4.5 * i) * S, d.Notes[i], 2.5);
    return new List<View> { new View("Mặt bằng thép sàn", w), new View("Thống kê thép", Views.Schedule("THỐNG KÊ CỐT THÉP SÀN " + it.Name, r.Bars, n, "san", it.Name)) };
  }
}
