using System.Globalization;

namespace TorvoLia;

/// <summary>Sinh mặt bằng từ hộp tự do: geometry bộ thang hộp tự do (chiếu plan xoay/gương),
/// lưới trục và cột, gộp ô cùng loại, tường tham chiếu, và FreeBuild.</summary>
public static partial class PlanGen
{
  /// <summary>Geometry bộ thang hộp tự do theo mọi hướng: dựng nguyên bộ và chiếu sang hệ mặt bằng,
  /// xoay/gương theo SRot/SMir.</summary>
  public static PgFreeStair FreeStairGeo(PgBox b, PgOpt o, double h, int view)
  {
    var loc = FreeStairPlace(b, o, h, view);
    var p = loc.P; var out_ = loc.Out;
    double bx0 = loc.BX0, by0 = loc.BY0, bx1 = loc.BX1, by1 = loc.BY1, ox = loc.TX, oy = loc.TY, ang = loc.Ang;
    double[] W(double x, double y) => loc.W(x, y);
    var g = new PgFreeStair { OX = ox, OY = oy, Ang = ang, Spec = p.Spec() };
    // Mapping two opposite corners and taking min and max gives the plan frame after any rotation
    // or mirror.
    var a0 = W(bx0, by0); var a1 = W(bx1, by1);
    g.FX0 = Math.Min(a0[0], a1[0]); g.FX1 = Math.Max(a0[0], a1[0]);
    g.FY0 = Math.Min(a0[1], a1[1]); g.FY1 = Math.Max(a0[1], a1[1]);
    foreach (var e in out_.Es)
    {
      // The first 'D' on the walk layer gives the start, and the last 'S' gives the end. A NaN SX
      // after the loop means no walk line was found, which callers treat as having no path.
      if (e.Ly == "WALK" && e.T == 'D' && double.IsNaN(g.SX)) { var w = W(e.X1, e.Y1); g.SX = w[0]; g.SY = w[1]; }
      if (e.Ly == "WALK" && e.T == 'S' && e.Pts is { Count: > 0 }) { var w = W(e.Pts[0][0], e.Pts[0][1]); g.EX = w[0]; g.EY = w[1]; }
      if (e.Ly == "WALK" && e.T == 'P' && e.Pts is { Count: > 1 } && g.Walk == null)
        g.Walk = e.Pts.Select(z => W(z[0], z[1])).ToList();
      if (e.T == 'L') { var a = W(e.X1, e.Y1); var c = W(e.X2, e.Y2); g.Lines.Add(new[] { a[0], a[1], c[0], c[1] }); }
      else if (e.T == 'P' && e.Pts is { Count: > 1 })
      {
        for (int i = 0; i + 1 < e.Pts.Count; i++)
        {
          var a = W(e.Pts[i][0], e.Pts[i][1]); var c = W(e.Pts[i + 1][0], e.Pts[i + 1][1]);
          g.Lines.Add(new[] { a[0], a[1], c[0], c[1] });
        }
        // Closed polylines get an extra segment from the last point back to the first.
        if (e.Cl)
        {
          var c = W(e.Pts[^1][0], e.Pts[^1][1]); var a = W(e.Pts[0][0], e.Pts[0][1]);
          g.Lines.Add(new[] { c[0], c[1], a[0], a[1] });
        }
      }
      else if (e.T == 'C')
        for (int i = 0; i < 24; i++)
        {
          // A circle is drawn as 24 chords of 15° each.
          double t0 = i * Math.PI / 12, t1 = (i + 1) * Math.PI / 12;
          var a = W(e.X1 + e.R * Math.Cos(t0), e.Y1 + e.R * Math.Sin(t0));
          var c = W(e.X1 + e.R * Math.Cos(t1), e.Y1 + e.R * Math.Sin(t1));
          g.Lines.Add(new[] { a[0], a[1], c[0], c[1] });
        }
    }
    return g;
  }

  // ══ LƯỚI TRỤC TỰ DO — sinh cột tại các giao của lưới ══
  /// <summary>Danh sách vị trí trục từ vị trí đầu và chuỗi nhịp — VD: 1200 3x3000 500.</summary>
  public static List<double> FreeGridPos(double start, string? bays)
  {
    var pos = new List<double> { start };
    double cur = start;
    foreach (var tok in (bays ?? "").Replace(';', ' ').Replace(',', ' ')
                                    .Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      var t = tok.ToLowerInvariant();
      int n = 1;
      int x = t.IndexOf('x');
      // "3x3000" repeats a bay 3 times. The count is clamped to 1 to 50, so a missing or
      // unreadable count still adds the bay once.
      if (x > 0) { int.TryParse(t[..x], out n); t = t[(x + 1)..]; }
      // Tokens that are not numbers, or are zero or less, are skipped without stopping the rest.
      if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v <= 0) continue;
      // Values below 50 are taken as metres: 3.3 becomes 3300 mm.
      if (v < 50) v *= 1000;
      for (int i = 0; i < Math.Max(1, Math.Min(50, n)); i++) { cur += v; pos.Add(cur); }
    }
    return pos;
  }

  /// <summary>Chuỗi nhịp từ danh sách vị trí trục (→ lưu vào đồ án để mở lại hiện đúng).</summary>
  public static string FreeGridBays(List<double> pos) =>
    string.Join(" ", pos.Zip(pos.Skip(1), (a, b) => Math.Round(b - a).ToString("0", CultureInfo.InvariantCulture)).ToArray());

  /// <summary>Tự bố trí lưới trục theo các hộp trên mọi tầng và bật lưới.</summary>
  public static void FreeGridAuto(PgFree e)
  {
    var o = e.O; var g = e.Grid;
    List<double> Pos(bool ysi)
    {
      var set = new HashSet<double>(new[] { 0.0, ysi ? o.D : o.W });
      foreach (var fl in e.Floors) foreach (var b in fl.Boxes)
      {
        set.Add(ysi ? b.Y0 : b.X0); set.Add(ysi ? b.Y1 : b.X1);
      }
      var pos = new List<double>(); double lim = ysi ? o.D : o.W;
      foreach (var s in set.OrderBy(z => z)) { if (s > lim + 1) break; pos.Add(s); }
      return pos;
    }
    g.Xs = Pos(false); g.Ys = Pos(true); g.On = true;
  }

  /// <summary>Cột giao lưới của tầng k: chỉ giữ cột nằm trong một hộp có tường của tầng ấy và dời
  /// bám mặt tường; k ngoài phạm vi thì trả mọi cột.</summary>
  public static List<PgCol> FreeGridCols(PgFree e, int k)
  {
    var all = FreeGridCols(e);
    // An out-of-range floor index returns unfiltered, unsnapped columns.
    if (k < 0 || k >= e.Floors.Count) return all;
    return all.Where(c => GridColOn(e, k, c)).Select(c => GridColFace(e, c)).ToList();
  }
  /// <summary>Tâm cột nằm trong (hoặc sát mép) một hộp không lộ thiên của tầng k.</summary>
  private static bool GridColOn(PgFree e, int k, PgCol c)
  {
    // The tolerance is half the larger column side plus 60 mm, so a column whose centre is just
    // outside a room, as on an outer wall line, still counts as on that floor.
    double tol = Math.Max(e.Grid.CW, e.Grid.CD) / 2 + 60;
    double cx = (c.X0 + c.X1) / 2, cy = (c.Y0 + c.Y1) / 2;
    return e.Floors[k].Boxes.Any(b => !OpenSky(b.Kind) &&
      cx >= b.X0 - tol && cx <= b.X1 + tol && cy >= b.Y0 - tol && cy <= b.Y1 + tol);
  }
  /// <summary>Bám mặt tường: dời cột (không quá một cạnh cột) về vị trí ít điểm hở nhất, ít vướng
  /// băng tường nhất, ít đè ô bận nhất và dời ngắn nhất, xét trên mọi tầng có cột ấy.</summary>
  private static PgCol GridColFace(PgFree e, PgCol c)
  {
    double cw = c.X1 - c.X0, cd = c.Y1 - c.Y0;
    static bool inEnv(List<PgBox> env, double x, double y) => env.Any(b => x >= b.X0 && x <= b.X1 && y >= b.Y0 && y <= b.Y1);
    // số điểm mẫu (5×5) của cột nằm ngoài các hộp
    int Holes(List<PgBox> env, double x0, double y0)
    {
      int h = 0;
      for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++)
          if (!inEnv(env, x0 + 1 + (cw - 2) * i / 4, y0 + 1 + (cd - 2) * j / 4)) h++;
      return h;
    }
    var envs = new List<List<PgBox>>(); var bandss = new List<List<double[]>>();
    for (int k = 0; k < e.Floors.Count; k++)
    {
      if (!GridColOn(e, k, c)) continue;
      var env = e.Floors[k].Boxes.Where(b => !GridNoWall.Contains(b.Kind)).ToList();
      // A floor where all 25 sample points miss every walled box gives no face to snap to and is
      // left out of scoring.
      if (env.Count == 0 || Holes(env, c.X0, c.Y0) >= 25) continue;
      envs.Add(env); bandss.Add(GridBands(e, k, env, c));
    }
    if (envs.Count == 0) return c;
    var xc = new List<double> { 0.0 }; var yc = new List<double> { 0.0 };
    for (int k = 0; k < envs.Count; k++)
    {
      foreach (var b in envs[k])
      {
        // Candidate shifts align either column face with a box edge that lies within the column's
        // span (±1 mm); the zero shift in the lists keeps staying put as an option.
        foreach (double ev in new[] { b.X0, b.X1 }) if (ev >= c.X0 - 1 && ev <= c.X1 + 1) { xc.Add(ev - c.X0); xc.Add(ev - c.X1); }
        foreach (double wv in new[] { b.Y0, b.Y1 }) if (wv >= c.Y0 - 1 && wv <= c.Y1 + 1) { yc.Add(wv - c.Y0); yc.Add(wv - c.Y1); }
      }
      // Band candidates align the column's low face with the band start and its high face with the
      // band end, so the column can sit flush inside the wall thickness.
      foreach (var bd in bandss[k]) if (bd[0] == 1) { xc.Add(bd[1] - c.X0); xc.Add(bd[2] - c.X1); }
                                   else { yc.Add(bd[1] - c.Y0); yc.Add(bd[2] - c.Y1); }
    }
    double bdx = 0, bdy = 0; long bScore = long.MaxValue; double bCol = double.MaxValue;
    int bBusy = int.MaxValue;
    foreach (double dx in xc.Select(z => Math.Round(z, 3)).Distinct())
      foreach (double dy in yc.Select(z => Math.Round(z, 3)).Distinct())
      {
        // A move is capped at one column side per axis, so a column never jumps across a whole
        // wall or room.
        if (Math.Abs(dx) > cw || Math.Abs(dy) > cd) continue;
        double nx0 = c.X0 + dx, ny0 = c.Y0 + dy, nx1 = nx0 + cw, ny1 = ny0 + cd;
        long score = 0; int busy = 0;
        for (int k = 0; k < envs.Count; k++)
        {
          // Uncovered sample points cost 1000 each, so any placement with fewer holes wins over
          // every band or busy-cell difference.
          score += 1000 * Holes(envs[k], nx0, ny0);
          foreach (var bd in bandss[k])
          {
            bool vert = bd[0] == 1; double s = vert ? nx0 : ny0, s2 = vert ? nx1 : ny1, n0 = vert ? c.X0 : c.Y0, mx = vert ? c.X1 : c.Y1;
            // Only bands the column already overlaps are scored; a band it never touched cannot
            // pull it over.
            if (mx <= bd[1] + 0.5 || n0 >= bd[2] - 0.5) continue;
            if (s2 <= bd[1] + 0.5 || s >= bd[2] - 0.5) score += 200;      // rời hẳn băng tường
            else if (s < bd[1] - 0.5 && s2 > bd[2] + 0.5) score += 100;   // trùm qua cả băng tường
            else if (Math.Abs(s - bd[1]) > 0.5 && Math.Abs(s2 - bd[2]) > 0.5) score += 10; // không mép nào khớp băng
          }
          // điểm mẫu ngoài băng tường rơi vào ô bận (hộp nhỏ nhất chứa điểm)
          for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++)
          {
            double sx = nx0 + 1 + (cw - 2) * i / 4, sy = ny0 + 1 + (cd - 2) * j / 4;
            // Points inside a wall band are skipped, so only the part of the column standing in a
            // room counts as busy.
            if (bandss[k].Any(bd => bd[0] == 1 ? sx > bd[1] && sx < bd[2] : sy > bd[1] && sy < bd[2])) continue;
            // With nested boxes the smallest one containing the point decides the room kind, so an
            // inner room overrides the box around it.
            var tgt = envs[k].Where(b => sx >= b.X0 && sx <= b.X1 && sy >= b.Y0 && sy <= b.Y1)
                             .OrderBy(b => (b.X1 - b.X0) * (b.Y1 - b.Y0)).FirstOrDefault();
            if (tgt != null && GridBusy.Contains(tgt.Kind)) busy++;
          }
        }
        double len = Math.Abs(dx) + Math.Abs(dy);
        // Ties on score go to fewer busy samples, then to the shorter move; the 1e-6 margin keeps
        // the first candidate when lengths are equal up to rounding, so the zero move listed first
        // wins a full tie.
        if (score < bScore || (score == bScore && (busy < bBusy || (busy == bBusy && len < bCol - 1e-6)))) { bScore = score; bBusy = busy; bCol = len; bdx = dx; bdy = dy; }
      }
    if (bdx == 0 && bdy == 0) return c;
    return new PgCol(c.X0 + bdx, c.Y0 + bdy, c.X1 + bdx, c.Y1 + bdy) { Round = c.Round };
  }
  /// <summary>Băng tường quanh cột: [dọc=1 | x1 | x2] hoặc [dọc=0 | y1 | y2] — cạnh giáp hộp khác lấy
  /// tường trong chia đều hai phía, cạnh ngoài lấy tường ngoài vào phía trong hộp; vách vẽ tay trùng
  /// cạnh thì lấy dày vách.</summary>
  private static List<double[]> GridBands(PgFree e, int k, List<PgBox> env, PgCol c)
  {
    var bands = new List<double[]>();
    var walls = e.Floors[k].Walls ?? new List<PgWallT>();
    foreach (var b in env)
      for (int di = 0; di < 2; di++)
      {
        bool vert = di == 1;
        double s1 = Math.Max(vert ? b.Y0 : b.X0, vert ? c.Y0 : c.X0), s2 = Math.Min(vert ? b.Y1 : b.X1, vert ? c.Y1 : c.X1);
        if (s2 - s1 <= 1) continue;
        double n0 = vert ? c.X0 : c.Y0, n1 = vert ? c.X1 : c.Y1;
        double sm = (s1 + s2) / 2;
        var edges = vert ? new[] { b.X0, b.X1 } : new[] { b.Y0, b.Y1 };
        foreach (double p in edges)
        {
          // Only box edges within 300 mm of the column's span can give a band.
          if (p < n0 - 300 || p > n1 + 300) continue;
          bool min = p == (vert ? b.X0 : b.Y0);
          double pa = min ? p - 1 : p + 1;
          // Probing 1 mm beyond the edge at the middle of the overlap tells whether another box
          // continues there. If it does, the edge is an inner wall centred on the line; if not, it
          // is an outer wall laid inward from the edge.
          bool hole = env.Any(q => vert ? (pa >= q.X0 && pa <= q.X1 && sm >= q.Y0 && sm <= q.Y1) : (sm >= q.X0 && sm <= q.X1 && pa >= q.Y0 && pa <= q.Y1));
          double T = hole ? e.O.Ti : e.O.To;
          foreach (var w in walls)
            if (w.Vertical == vert && Math.Abs((vert ? w.X0 : w.Y0) - p) < 1 &&
                Math.Min(vert ? w.Y1 : w.X1, s2) - Math.Max(vert ? w.Y0 : w.X0, s1) > 1) T = w.T;
          var band = hole ? new[] { di, p - T / 2, p + T / 2 } : min ? new[] { di, p, p + T } : new[] { di, p - T, p };
          // Bands within 1 mm of one already found are dropped, so two boxes sharing an edge give
          // one band, not two.
          if (!bands.Any(q => q[0] == band[0] && Math.Abs(q[1] - band[1]) < 1 && Math.Abs(q[2] - band[2]) < 1))
            bands.Add(band);
        }
      }
    return bands;
  }
  static bool OpenSky(string k) => k is "SAN" or "SANSAU" or "STHUONG" or "PHOI" or "GT" or "THONG";

  /// <summary>Cột tại mọi giao lưới, kẹp trong khổ đất.</summary>
  public static List<PgCol> FreeGridCols(PgFree e)
  {
    var res = new List<PgCol>();
    var g = e.Grid;
    if (g == null || !g.On) return res;
    foreach (double x in g.Xs) foreach (double y in g.Ys)
    {
      // Columns are clamped so they stay fully inside the site, which can shift a column off its
      // grid line near the edges.
      double x0 = Math.Max(0, Math.Min(e.O.W - g.CW, x - g.CW / 2)), y0 = Math.Max(0, Math.Min(e.O.D - g.CD, y - g.CD / 2));
      res.Add(new PgCol(x0, y0, x0 + g.CW, y0 + g.CD));
    }
    return res;
  }

  /// <summary>Đảo chiều thang: tìm xoay/gương khác giữ khung ngoài gần nhất mà chân và đầu đường đi
  /// đổi chỗ cho nhau, rồi áp cho mọi hộp liên kết.</summary>
  public static bool FreeStairReverse(PgFree e, PgBox b)
  {
    double h = FreeMaxH(e);
    var v0 = FreeStairGeo(b, e.O, h, 0);
    if (double.IsNaN(v0.SX)) return false;
    int bestRot = -1; bool bestMir = false; double bestScore = double.MaxValue;
    for (int rot = 0; rot < 4; rot++) foreach (bool mir in new[] { false, true })
      {
        // The current rotation and mirror are skipped, so a reversal always changes the
        // orientation.
        if (rot == b.SRot && mir == b.SMir) continue;
        var c = b.Clone(); c.SRot = rot; c.SMir = mir;
        var v = FreeStairGeo(c, e.O, h, 0);
        if (double.IsNaN(v.SX)) continue;
        double frame = Math.Abs(v.FX0 - v0.FX0) + Math.Abs(v.FX1 - v0.FX1) + Math.Abs(v.FY0 - v0.FY0) + Math.Abs(v.FY1 - v0.FY1);
        // A good reversal puts the new foot where the old head was and the new head where the old
        // foot was. This distance is added to how far the outer frame moved, with the frame
        // weighted three times as heavily.
        double join = Math.Sqrt(Math.Pow(v.SX - v0.EX, 2) + Math.Pow(v.SY - v0.EY, 2))   // chân mới về đầu cũ
                    + Math.Sqrt(Math.Pow(v.EX - v0.SX, 2) + Math.Pow(v.EY - v0.SY, 2)); // đầu mới về chân cũ
        double score = 3 * frame + join; // khung nặng gấp 3
        if (score < bestScore) { bestScore = score; bestRot = rot; bestMir = mir; }
      }
    if (bestRot < 0) return false;
    // Every linked box takes the same orientation and is rebuilt, so all floors of one stair stay
    // consistent.
    foreach (var m in FreeLinkedBoxes(e, b).ToList())
    {
      m.SRot = bestRot; m.SMir = bestMir;
      FreeStairBox(m, e.O, h, false);
    }
    return true;
  }

  public static string FreeStairText(PgBox b, PgFree? e = null)
  {
    var ci = CultureInfo.GetCultureInfo("vi-VN");
    string m(double v) => (v / 1000).ToString("0.00", ci);
    // The kind index is clamped into the list. A turn is named only for kinds 2 to 4.
    string s = StairP.Kinds[Math.Max(0, Math.Min(StairP.Kinds.Length - 1, b.SKind))] + (b.SKind >= 2 && b.SKind <= 4 ? ", " + StairP.Turns[b.STurn].ToLower() : "");
    s += ": vế " + m(b.SW) + " m, rộng bậc " + Math.Round(b.SB) + " mm";
    if (e != null)
    {
      s += ", " + (b.SN > 0 ? "" : "số bậc tự động ") + FreeStepText(b, FreeStairHs(e), b.SN);
      // For a lift stair, the actual tread is shown when it differs from the set one by 1 mm or
      // more, since treads are evened out around the shaft.
      if (b.SKind == 5) { var out_ = StairBuild(FreeStairP(b, FreeMaxH(e), 0)); if (Math.Abs(out_.Beff - b.SB) >= 1) s += " (rộng bậc thực " + Math.Round(out_.Beff) + " — chia đều cạnh hố)"; }
    }
    if (b.SKind == 1 || (b.SKind == 3 && b.STurn == 0)) s += ", chiếu nghỉ " + m(b.SLand) + " m";
    if (b.SKind == 5) s += ", hố thang máy " + m(b.SLiftW) + " × " + m(b.SLiftD) + " m (ngoài tường)" + (b.SPit > 0 ? ", hố pit sâu " + m(b.SPit) + " m" : ", không hố pit");
    return s + ", khung " + m(b.X1 - b.X0) + " × " + m(b.Y1 - b.Y0) + " m (tim tường)";
  }

  /// <summary>Gom các ô CÙNG loại (thuộc nhóm được gộp) nằm khít cạnh nhau: mỗi nhóm từ 2 ô, ô lớn
  /// nhất đứng đầu, các ô còn lại đánh dấu phần mở rộng.</summary>
  static List<List<PgCell>> FreeMergeSame(List<PgCell> cells)
  {
    var groups = new List<List<PgCell>>();
    var used = new HashSet<PgCell>();
    foreach (var c in cells)
    {
      if (used.Contains(c) || !FreeMergeKinds.Contains(c.Kind)) continue;
      var g = new List<PgCell> { c };
      used.Add(c);
      // g grows while it is walked, so every cell touching any member is pulled in and the whole
      // connected group is found in one pass.
      for (int i = 0; i < g.Count; i++)
        foreach (var d in cells)
        {
          if (used.Contains(d) || d.Kind != g[i].Kind || !Touch(g[i], d)) continue;
          used.Add(d);
          g.Add(d);
        }
      if (g.Count < 2) continue;
      // The largest cell leads the group; every other member is flagged as an extension.
      var main = g.OrderByDescending(x => (x.X1 - x.X0) * (x.Y1 - x.Y0)).First();
      g.Remove(main);
      g.Insert(0, main);
      foreach (var x in g) x.Ext = !ReferenceEquals(x, main);
      groups.Add(g);
    }
    return groups;
  }

  // Hộp (không phải thang) có hộp khác cùng loại dính liền trên tầng k.
  public static bool FreeHasTwin(PgFree e, int k, PgBox b)
  {
    if (e == null || k < 0 || k >= e.Floors.Count || b.IsStair) return false;
    var cb = new PgCell(b.Kind, b.X0, b.Y0, b.X1, b.Y1);
    return e.Floors[k].Boxes.Any(q => !ReferenceEquals(q, b) && q.Kind == b.Kind && Touch(cb, new PgCell(q.Kind, q.X0, q.Y0, q.X1, q.Y1)));
  }

  /// <summary>Áp dày vách vẽ tay (từ MissTerr trở lên) lên các đoạn tường cùng phương chứa nó: cắt
  /// đoạn tường, thay phần chồng bằng dày mới (theo tim hoặc bám mép gần hơn), rồi gộp lại.</summary>
  private static void FreeWallsT(PgFloor fl, List<PgWallT>? ov)
  {
    if (ov == null || ov.Count == 0) return;
    foreach (var w in ov)
    {
      if (w == null || w.T < MissTerr) continue;
      bool vert = w.Vertical;
      double cl = vert ? w.X0 : w.Y0;
      double t1 = vert ? Math.Min(w.Y0, w.Y1) : Math.Min(w.X0, w.X1);
      double t2 = vert ? Math.Max(w.Y0, w.Y1) : Math.Max(w.X0, w.X1);
      foreach (var vg in fl.Walls.ToList())
      {
        if ((vg.X1 - vg.X0 <= vg.Y1 - vg.Y0) != vert) continue;
        double c0 = vert ? vg.X0 : vg.Y0, c1 = vert ? vg.X1 : vg.Y1;
        double r0 = vert ? vg.Y0 : vg.X0, r1 = vert ? vg.Y1 : vg.X1;
        // Only walls of the same direction whose span contains the drawn line and overlaps it by
        // at least 1 mm are split. A thickness already within 0.5 mm of the new one is left alone,
        // which also keeps repeated runs from splitting again.
        if (cl < c0 - 1 || cl > c1 + 1 || Math.Min(r1, t2) - Math.Max(r0, t1) < 1 || Math.Abs(vg.T - w.T) < 0.5) continue;
        double a = Math.Max(r0, t1), b = Math.Min(r1, t2);
        double s1, s2;
        double mid = (c0 + c1) / 2;
        // A drawn line on the wall's centre line (±1 mm) keeps the new thickness centred.
        // Otherwise it is laid from the nearer face, so that face stays put.
        if (Math.Abs(cl - mid) <= 1) { s1 = cl - w.T / 2; s2 = cl + w.T / 2; }
        else if (Math.Abs(cl - c0) <= Math.Abs(cl - c1)) { s1 = c0; s2 = c0 + w.T; }
        else { s2 = c1; s1 = c1 - w.T; }
        fl.Walls.Remove(vg);
        // The wall is cut into up to three pieces. Only the overlap takes the new thickness, and
        // leftover ends of 1 mm or less are dropped.
        if (a - r0 > 1) Body(fl, vert, c0, c1, r0, a, vg.T, vg.Ext, vg.Low);
        Body(fl, vert, s1, s2, a, b, w.T, vg.Ext, vg.Low);
        if (r1 - b > 1) Body(fl, vert, c0, c1, b, r1, vg.T, vg.Ext, vg.Low);
      }
    }
    // Merging afterwards joins pieces split by separate drawn lines back into longer runs.
    MergeWalls(fl.Walls);
  }

  /// <summary>Vị trí tham chiếu của một tường: mép ô hoặc mép khổ nằm trong bề dày tường và gần tim
  /// tường nhất; không có thì lấy tim tường.</summary>
  public static double FreeWallRef(PgFloor fl, PgWall w, PgOpt o)
  {
    bool vert = w.X1 - w.X0 <= w.Y1 - w.Y0;
    double c0 = vert ? w.X0 : w.Y0, c1 = vert ? w.X1 : w.Y1;
    double mid = (c0 + c1) / 2;
    double best = mid, bd = double.MaxValue;
    var cands = new List<double> { 0, vert ? o.W : o.D };
    foreach (var u in fl.Cells) { cands.Add(vert ? u.X0 : u.Y0); cands.Add(vert ? u.X1 : u.Y1); }
    foreach (var x in cands)
      if (x >= c0 - 1 && x <= c1 + 1 && Math.Abs(x - mid) < bd)
      {
        bd = Math.Abs(x - mid);
        best = x;
      }
    return best;
  }

  // ══ MẶT BẰNG TỪ HỘP TỰ DO ═════════════════════════════
  /// <summary>Dựng mặt bằng từ các hộp tự do.</summary>
  public static PgPlan FreeBuild(PgFree e) => FreeBuild(e, false);

  /// <summary>Dựng mặt bằng từ các hộp tự do: mỗi hộp một ô, ô cùng loại dính liền gộp một phòng
  /// (không tường giữa), tường theo cạnh ô, dày vẽ tay, cửa, cột lưới và thang. bare: chỉ ô và
  /// tường, không cửa, cột, thang.</summary>
  public static PgPlan FreeBuild(PgFree e, bool bare)
  {
    var o = e.O;
    var p = new PgPlan { Grid = e.Grid, Cuts = e.Cuts, W = o.W, D = o.D, Src = e };
    for (int k = 0; k < e.Floors.Count; k++)
    {
      var ff = e.Floors[k];
      var f = new PgFloor { Level = k, Title = k == 0 ? "TẦNG 1" : "TẦNG " + (k + 1), Height = FreeFloorH(e, k) };
      foreach (var b in ff.Boxes.Where(b => b.X1 - b.X0 >= 1 && b.Y1 - b.Y0 >= 1))
      {
        var c = new PgCell(b.Kind, b.X0, b.Y0, b.X1, b.Y1);
        if (!string.IsNullOrEmpty(b.Name)) c.Name = b.Name;
        if (b.Furn.Count > 0) c.Furn = b.Furn;
        f.Cells.Add(c);
      }
      var groups = FreeMergeSame(f.Cells);
      Walls(f, o);
      // Walls on an edge shared by two members of a merged room are taken out again.
      foreach (var g in groups)
        foreach (var a in g) foreach (var n in g)
        {
          if (ReferenceEquals(a, n)) continue;
          if (Math.Abs(a.X1 - n.X0) < 1) f.Walls.RemoveAll(w => w.X1 - w.X0 <= w.T + 1 && w.X0 <= a.X1 + 1 && w.X1 >= a.X1 - 1 && w.Y0 >= Math.Max(a.Y0, n.Y0) - 1 && w.Y1 <= Math.Min(a.Y1, n.Y1) + 1);
          if (Math.Abs(a.Y1 - n.Y0) < 1) f.Walls.RemoveAll(w => w.Y1 - w.Y0 <= w.T + 1 && w.Y0 <= a.Y1 + 1 && w.Y1 >= a.Y1 - 1 && w.X0 >= Math.Max(a.X0, n.X0) - 1 && w.X1 <= Math.Min(a.X1, n.X1) + 1);
        }
      FreeWallsT(f, ff.Walls);
      Nets(f, o);
      p.Floors.Add(f);
      if (bare) continue;
      foreach (var q in ff.Opens)
      {
        var op = new PgOpen { Kind = q.Kind, X = q.X, Y = q.Y, AlongX = q.AlongX, Width = q.Width, Leaves = q.Leaves, Model = q.Model, Into = q.Into, Hinge = q.Hinge,
          Height = q.Height > 0 ? q.Height : FreeOpenDefH(q.Kind, q.Model), Sill = q.Sill >= 0 ? q.Sill : FreeOpenDefSill(q.Kind, q.Model) };
        op.WallT = FreeWallAt(f, q.X, q.Y, 300, out _, out _)?.T ?? o.Ti;
        f.Opens.Add(op);
      }
      f.Cols.AddRange(FreeGridCols(e, k));
      foreach (var b in ff.Boxes.Where(b => b.IsStair))
      {
        var g = FreeStairGeo(b, o, f.Height, b.SView);
        var s = new PgStair { X0 = g.FX0, Y0 = g.FY0, X1 = g.FX1, Y1 = g.FY1, SX = g.SX, SY = g.SY, EX = g.EX, EY = g.EY, Walk = g.Walk, Lines = g.Lines, OX = g.OX, OY = g.OY, Ang = g.Ang, Spec = g.Spec, Kind = b.SKind };
        if (f.Stair == null) f.Stair = s; else f.Stairs.Add(s);
      }
    }
    return p;
  }
}
