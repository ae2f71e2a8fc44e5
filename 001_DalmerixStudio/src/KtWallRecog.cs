/*
 * Recognises walls in a CAD drawing and turns them into regions with openings. Analyze walks the
 * chosen entities, recursing into block inserts, and collects three things: closed outlines on
 * wall layers, bounding boxes of door-layer geometry, and text tags that give a width×height size.
 * It then estimates each outline's thickness and merges outlines by thickness from thickest down.
 * It bridges facing wall ends across door gaps and pairs tags with those gaps. Build takes that
 * Result and, inside one editor transaction, adds a region and hatch per wall and cuts an opening
 * per bridge, while Text summarises the Result as areas and volumes per thickness.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using Clipper2Lib;
using CSMath;

namespace Dalmerix.Studio {

  public static class KtWallRecog {

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    const int Prec = 4;

    /// <summary>
    /// Options for both passes; layer patterns use * and ? wildcards, and lengths are in drawing
    /// millimetres.
    /// </summary>
    public sealed class Opt {
      public List<string> WallLayers = new List<string> { "*WALL*" };
      public List<string> DoorLayers = new List<string> { "*DOOR*", "*WIND*" };
      /// <summary>
      /// Optional filter as {minX, minY, maxX, maxY} in world coordinates; null keeps everything.
      /// </summary>
      public double[] Window;
      /// <summary>
      /// Largest face-to-face distance between two wall ends that may be bridged as an opening.
      /// </summary>
      public double MaxGap = 3600;
      /// <summary>
      /// Wall height written into region data and used for the volume summary.
      /// </summary>
      public double Height = 3000;
      /// <summary>
      /// Opening height given to bridges that receive no tag.
      /// </summary>
      public double DoorH = 2200;
      public string Floor = "T1";
      /// <summary>
      /// Maximum block-insert nesting followed by Walk; attributes of an insert at the limit are
      /// still read.
      /// </summary>
      public int Depth = 8;
      /// <summary>
      /// Estimated thicknesses outside TMin..TMax are counted as skipped pieces rather than walls.
      /// </summary>
      public double TMin = 40;
      public double TMax = 600;
    }

    /// <summary>
    /// A size label found in text: world insertion point, parsed width and height, and Used once it
    /// is paired with a bridge.
    /// </summary>
    public sealed class Tag { public double X, Y, W, H; public bool Used; }
    /// <summary>
    /// Rectangle closing the gap between two facing wall ends. Quad holds four corners as x,y
    /// pairs, Cx/Cy is its centre and Gap the end-to-end distance. W and H come from the matched
    /// tag, or else from Gap and DoorH.
    /// </summary>
    public sealed class Bridge {
      public double[] Quad;
      public double Cx, Cy, Gap, T, W, H;
      public Tag Tag;
    }
    /// <summary>
    /// One recognised wall: a face from the merged outline, with its group thickness and plan area.
    /// </summary>
    public sealed class Wall { public AcisWriter.Face Face; public double T, Area; }

    public sealed class Result {
      public int Pieces, Skipped, DoorGeo;
      public List<Wall> Walls = new List<Wall>();
      public List<Bridge> Bridges = new List<Bridge>();
      public List<Tag> Tags = new List<Tag>();
      /// <summary>
      /// Number of accepted pieces per rounded thickness.
      /// </summary>
      public Dictionary<double, int> PiecesByT = new Dictionary<double, int>();
      public List<string> Notes = new List<string>();
      /// <summary>
      /// NotMm makes Build do nothing but report; FixUnits asks Build to switch INSUNITS to
      /// millimetres.
      /// </summary>
      public bool FixUnits, NotMm;
      public string UnitText = "";
    }

    /// <summary>
    /// Mutable state shared by the recursive Walk calls during one Analyze.
    /// </summary>
    sealed class Ctx {
      public Opt O;
      public Regex Wall, Door;
      public int Skipped;
      public List<double[]> Pieces = new List<double[]>();
      /// <summary>
      /// One entry per accepted wall entity, holding all its loops as flat x,y arrays already in
      /// world coordinates.
      /// </summary>
      public List<List<double[]>> PieceLoops = new List<List<double[]>>();
      /// <summary>
      /// Door-layer bounding boxes as {minX, minY, maxX, maxY}.
      /// </summary>
      public List<double[]> DoorBoxes = new List<double[]>();
      public List<Tag> Tags = new List<Tag>();
    }

    /// <summary>
    /// Turns wildcard patterns into one anchored, case-insensitive regex: each pattern is escaped,
    /// then * becomes .* and ? becomes a single-character match, so "*WALL*" matches "A-WALL-EXT".
    /// Returns null when no non-empty pattern remains, which disables that layer class.
    /// </summary>
    static Regex Patterns(List<string> pats) {
      if (pats == null) return null;
      var ps = pats.Select(s => s.Trim()).Where(s => s != "").ToList();
      if (ps.Count == 0) return null;
      return new Regex("^(" + string.Join("|", ps.Select(s => Regex.Escape(s).Replace("\\*", ".*").Replace("\\?", "."))) + ")$",
                       RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// A negative Z extrusion mirrors the object's X axis, so such entities get an X flip before
    /// their parent transform.
    /// </summary>
    static KtLayerQty.M2 Ocs(XYZ n) { return n.Z < 0 ? KtLayerQty.M2.Scale(-1, 1) : KtLayerQty.M2.I; }

    /// <summary>
    /// Inclusive box test; with no window every point passes.
    /// </summary>
    static bool InWin(Opt o, double x, double y) {
      var w = o.Window;
      return w == null || (x >= w[0] && x <= w[2] && y >= w[1] && y <= w[3]);
    }

    // ============================ PHÂN TÍCH ============================

    public static Result Analyze(CadDocument doc, IEnumerable<Entity> roots, Opt o) {
      var R = new Result();
      var h = new Ctx { O = o, Wall = Patterns(o.WallLayers), Door = Patterns(o.DoorLayers) };

      // With no explicit roots the whole model is walked; every walk starts with the identity
      // transform on layer "0" outside any block.
      foreach (var e in roots ?? doc.Entities) Walk(h, e, KtLayerQty.M2.I, "0", false, 0);
      R.Tags = h.Tags;
      R.DoorGeo = h.DoorBoxes.Count;

      // đơn vị: hình tường phải theo mm; INSUNITS khác mm thì đổi sang mm khi dựng
      ACadSharp.Types.Units.UnitsType itu = ACadSharp.Types.Units.UnitsType.Unitless;
      // If reading the header throws, Unitless is kept.
      try { itu = doc.Header.InsUnits; } catch { }
      {
        // The unit check runs on the extent of all collected wall loops and is skipped when there
        // are none.
        var all = h.PieceLoops.SelectMany(l => l).ToList();
        if (all.Count > 0) {
          double x0 = all.Min(l => Enumerable.Range(0, l.Length / 2).Min(i => l[2 * i]));
          double x1 = all.Max(l => Enumerable.Range(0, l.Length / 2).Max(i => l[2 * i]));
          double y0 = all.Min(l => Enumerable.Range(0, l.Length / 2).Min(i => l[2 * i + 1]));
          double y1 = all.Max(l => Enumerable.Range(0, l.Length / 2).Max(i => l[2 * i + 1]));
          string un; double fuse = KtLayerQty.UnitOf(doc, out un);
          // Only a guess of 0.001 lets analysis continue. Anything else flags NotMm and returns
          // before grouping, so the Result holds tags but no walls.
          if (KtLayerQty.GuessUnit(Math.Max(x1 - x0, y1 - y0), fuse) != 0.001) {
            R.NotMm = true;
            R.UnitText = "hình tường không theo mm (INSUNITS " + un
              + ") — đổi bản vẽ sang mm (SCALE + UNITS) rồi chạy lại";
            R.Notes.Add(R.UnitText);
            return R;
          }
          // Geometry is in millimetres but the header names another unit; unitless (value 0) is
          // left alone.
          if (itu != UnitsType.Millimeters && (short)itu != 0) {
            R.FixUnits = true;
            R.UnitText = "INSUNITS = " + un + " nhưng hình vẽ theo mm (phạm vi "
              + Math.Round(Math.Max(x1 - x0, y1 - y0) / 1000.0, 1).ToString(CI) + " m) → khi dựng đổi INSUNITS = mm (KLT chỉ tính bản vẽ mm)";
            R.Notes.Add(R.UnitText);
          }
        }
      }

      // gom theo bề dày ngoài ước lượng từ diện tích và chu vi của mảnh
      var grp = new Dictionary<double, PathsD>();
      foreach (var loops in h.PieceLoops) {
        // An even-odd union of one entity's loops turns inner loops into holes, so a hatch with an
        // island yields a ring.
        var U = Clipper.Union(PolyOps.ToPaths(loops), FillRule.EvenOdd);
        if (U.Count == 0) continue;
        double A = Math.Abs(Clipper.Area(U)), P = 0;
        foreach (var pp in U) P += Perim(pp);
        if (A <= 0 || P <= 0) continue;
        // Treats the piece as an L×T rectangle: P = 2(L+T) and A = L·T, so T is the smaller root
        // (P − √(P² − 16A))/4, rounded to 10. For 4000×200: P = 8400, A = 800000, √(70560000 −
        // 12800000) = 7600, so T = 200. Max(0, …) keeps near-square shapes from taking a negative
        // root.
        double T = 10.0 * Math.Round((P - Math.Sqrt(Math.Max(0, P * P - 16 * A))) / 4.0 / 10.0);
        if (T < o.TMin || T > o.TMax) { h.Skipped++; continue; }
        PathsD acc; if (!grp.TryGetValue(T, out acc)) grp[T] = acc = new PathsD();
        acc.AddRange(U);
        int cnt; R.PiecesByT.TryGetValue(T, out cnt); R.PiecesByT[T] = cnt + 1;
        R.Pieces++;
      }
      R.Skipped = h.Skipped;

      var doorBoxes = h.DoorBoxes;
      var occupied = new PathsD();

      // Thickest groups go first, so thinner outlines overlapping them are cut back to what the
      // thicker walls leave free.
      foreach (var kv in grp.OrderByDescending(k => k.Key)) {
        double T = kv.Key;
        // đóng kín khe nhỏ: nở rồi co 2 mm
        var closed = Clipper.InflatePaths(Clipper.Union(kv.Value, FillRule.NonZero), 2.0,
          JoinType.Miter, EndType.Polygon, 4.0, 4, 0);
        closed = Clipper.InflatePaths(Clipper.Union(closed, FillRule.NonZero), -2.0,
          JoinType.Miter, EndType.Polygon, 4.0, 4, 0);
        // trừ vùng đã chiếm bởi lớp dày hơn, co-nở T/4 bỏ phần mỏng,
        // chỉ giữ trong hình gốc của lớp này
        if (occupied.Count > 0) {
          // Shrinking then growing by T/4 removes leftover strips narrower than about T/2; for T =
          // 200 that is strips under about 100 mm wide.
          closed = Clipper.Difference(closed, occupied, FillRule.NonZero, 2);
          closed = Clipper.InflatePaths(Clipper.InflatePaths(closed, -T / 4.0,
            JoinType.Miter, EndType.Polygon, 4.0, 4, 0), T / 4.0,
            JoinType.Miter, EndType.Polygon, 4.0, 4, 0);
          closed = Clipper.Intersect(closed,
            Clipper.Difference(Clipper.Union(kv.Value, FillRule.NonZero), occupied,
              FillRule.NonZero, 2), FillRule.NonZero, 2);
        }
        if (closed.Count == 0) continue;
        // nối khe mở qua thanh tâm (thanh nối hướng pháp tuyến, rộng T)
        var blocked = occupied.Count > 0 ? Clipper.Union(closed, occupied, FillRule.NonZero, 2) : closed;
        // Without door-layer patterns no bridges are searched.
        var bridges = h.Door != null ? Bridges(closed, blocked, T, o.MaxGap, doorBoxes) : new List<Bridge>();
        if (bridges.Count > 0) {
          var bc = new PathsD(closed);
          foreach (var b in bridges) bc.Add(Path(b.Quad));
          closed = Clipper.Union(bc, FillRule.NonZero);
        }
        // occupied accumulates across groups in descending thickness and includes this group's
        // bridges.
        occupied = occupied.Count > 0 ? Clipper.Union(occupied, closed, FillRule.NonZero, 2) : new PathsD(closed);

        // Faces smaller than T² are dropped as fragments, e.g. under 0.04 m² for T = 200.
        foreach (var f in PolyOps.Faces(closed)) {
          double A = Math.Abs(Clipper.Area(PolyOps.Normalize(f.Loops)));
          if (A < T * T) continue;
          R.Walls.Add(new Wall { Face = f, T = T, Area = A });
        }
        // Bridges take the thickness of the group they joined; Text later uses it for opening
        // volumes.
        foreach (var b in bridges) { b.T = T; R.Bridges.Add(b); }
      }

      // ghép thẻ rộngXcao vào khe gần và vừa cỡ nhất
      var pairs = new List<Tuple<double, Bridge, Tag>>();
      // A tag qualifies when its width lies in [0.5·Gap, Gap + 100] and it is within 3000 + Gap of
      // the bridge centre. The score adds twice the width mismatch to the distance: Gap 900 with
      // an 800-wide tag 500 away scores 500 + 200 = 700.
      foreach (var br in R.Bridges) {
        foreach (var t in R.Tags) {
          if (t.W > br.Gap + 100 || t.W < 0.5 * br.Gap) continue;
          double d = Math.Sqrt((t.X - br.Cx) * (t.X - br.Cx) + (t.Y - br.Cy) * (t.Y - br.Cy));
          if (d > 3000 + br.Gap) continue;
          pairs.Add(Tuple.Create(d + 2 * Math.Abs(br.Gap - t.W), br, t));
        }
      }
      // Greedy pairing by ascending score, so each bridge and each tag is used at most once.
      foreach (var p in pairs.OrderBy(x => x.Item1)) {
        if (p.Item2.Tag != null || p.Item3.Used) continue;
        p.Item3.Used = true;
        p.Item2.Tag = p.Item3; p.Item2.W = p.Item3.W; p.Item2.H = p.Item3.H;
      }
      // Untagged bridges take the gap as width and the default door height.
      foreach (var b in R.Bridges)
        if (b.Tag == null) { b.W = b.Gap; b.H = o.DoorH; }

      if (h.Skipped > 0)
        R.Notes.Add(h.Skipped + " mảnh bỏ qua vì bề dày ngoài " + o.TMin + "…" + o.TMax
          + " mm (sàn, ký hiệu…)");
      return R;
    }

    /// <summary>
    /// Closed-loop perimeter, including the edge from the last point back to the first.
    /// </summary>
    static double Perim(PathD p) {
      double s = 0;
      for (int i = 0; i < p.Count; i++) {
        var a = p[i]; var b = p[(i + 1) % p.Count];
        s += Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
      }
      return s;
    }

    /// <summary>
    /// Converts a flat x,y array into a Clipper path; a trailing odd value is ignored.
    /// </summary>
    static PathD Path(double[] q) {
      var p = new PathD();
      for (int i = 0; i + 1 < q.Length; i += 2) p.Add(new PointD(q[i], q[i + 1]));
      return p;
    }

    // ghi vào doc (thêm REGION tường tại lớp KT-TUONG)
    public sealed class Built {
      public List<Region> Walls = new List<Region>();
      public int Openings, OpenFail, Skipped;
      public List<string> Errors = new List<string>();
    }
    /// <summary>
    /// Regions are built before the editor transaction, so an ACIS failure only adds an error for
    /// that wall.
    /// </summary>
    public static Built Build(CadEditor ed, Result r, Opt o) {
      var doc = ed.Doc;
      var B = new Built();
      var created = new List<Entity>();
      var owner = new List<KeyValuePair<Region, Wall>>();
      if (r.NotMm) { B.Errors.Add(r.UnitText); return B; }
      foreach (var w in r.Walls) {
        byte[] acis = null;
        // An exception while writing ACIS data is treated the same as a null result.
        try { acis = AcisWriter.Region(new List<AcisWriter.Face> { w.Face }); } catch { acis = null; }
        if (acis == null) { B.Errors.Add("không ghi được REGION (dày " + w.T + ")"); continue; }
        var reg = new Region { AcisData = acis, Layer = KtWalls.EnsureLayer(doc, "KT-TUONG") };
        // Attaches quantity data alongside floor, height and thickness; one value is "T" followed
        // by the thickness with up to two decimals, so 200 gives "T200".
        Kx.Set(reg, "KT_QTY", "W", "T" + w.T.ToString("0.##", CI), o.Floor ?? "", "GACH", o.Height, w.T);
        created.Add(reg); owner.Add(new KeyValuePair<Region, Wall>(reg, w)); B.Walls.Add(reg);
      }
      // All steps from here until End run in one editor transaction; End sits in finally, so it
      // runs even if a step throws.
      ed.Begin("Nhận tường");
      try {
        if (r.FixUnits) {
          var old = doc.Header.InsUnits;
          // The change is given as a do/undo pair, so undo restores the previous INSUNITS value.
          ed.RunFn("Đổi INSUNITS sang mm",
            () => doc.Header.InsUnits = ACadSharp.Types.Units.UnitsType.Millimeters,
            () => doc.Header.InsUnits = old, null);
        }
        if (created.Count > 0) ed.AddEntities(created, "Nhận tường");
        // hatch tường cho từng REGION (ghi handle REGION chủ)
        var hats = new List<Entity>();
        // Runs after the regions have been added, and stamps each hatch with its region's handle
        // as owner.
        foreach (var kv in owner) {
          var hat = KtWalls.MakeHatch(doc, kv.Value.Face.Loops, 1, KtWalls.DefaultGap(doc), 0);
          if (hat == null) continue;
          Kx.Set(hat, "KT_OWNER", kv.Key.Handle);
          hats.Add(hat);
        }
        if (hats.Count > 0) ed.AddEntities(hats, "Hatch tường");
        // ô mở: cắt xuyên tường chứa; ô trùng phủ thì bỏ (hai lớp tường song song)
        var used = new List<Tuple<Region, Bridge>>();
        foreach (var br in r.Bridges) {
          // The host is the first wall region whose face contains the bridge centre; walls are
          // listed thickest group first.
          var host = Enumerable.FirstOrDefault(owner, kv => Inside(kv.Value.Face, br.Cx, br.Cy)).Key;
          if (host == null) {
            B.OpenFail++;
            B.Errors.Add("khe tại " + Math.Round(br.Cx) + ", " + Math.Round(br.Cy) + ": không thấy tường chứa"); continue;
          }
          // Two bridges in the same host count as duplicates when their centres are closer than
          // the mean of their widths; widths 900 and 800 collide under 850.
          if (used.FirstOrDefault(pp => pp.Item1 == host
                && Math.Sqrt((pp.Item2.Cx - br.Cx) * (pp.Item2.Cx - br.Cx) + (pp.Item2.Cy - br.Cy) * (pp.Item2.Cy - br.Cy)) < (pp.Item2.W + br.W) / 2) != null) {
            B.Skipped++;
            B.Errors.Add("khe tại " + Math.Round(br.Cx) + ", " + Math.Round(br.Cy) + ": trùng ô mở đã đặt (hai lớp tường song song cùng một cửa) — bỏ");
            continue;
          }
          used.Add(Tuple.Create(host, br));
          Insert cut;
          var err = KtElems.PlaceOpening(ed, host, br.Cx, br.Cy,
            Math.Max(50, br.W), Math.Max(50, br.H), 0, out cut);
          if (err != null) { B.OpenFail++; B.Errors.Add("khe tại " + Math.Round(br.Cx) + ", " + Math.Round(br.Cy) + ": " + err); }
          else B.Openings++;
        }
      } finally { ed.End(); }
      return B;
    }

    // điểm trong theo chẵn-lẻ trên mọi vòng mép (gồm lỗ)
    static bool Inside(AcisWriter.Face f, double x, double y) {
      // Even-odd ray casting toward +X over all loops, so a point inside a hole toggles twice and
      // counts as outside.
      bool inside = false;
      foreach (var l in f.Loops) {
        int n = l.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++) {
          double xi = l[2 * i], yi = l[2 * i + 1], xj = l[2 * j], yj = l[2 * j + 1];
          if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
      }
      return inside;
    }

    /// <summary>
    /// For each thickness it reports plan area in m² (mm²/1e6), equivalent length area/(T/1000),
    /// volume area·Height/1000, and that volume minus openings W·H·T/1e9. For T = 200, 4 m² and
    /// height 3000 this gives 20 m and 12 m³.
    /// </summary>
    public static string Text(Result r, Opt o) {
      var sb = new StringBuilder();
      sb.AppendLine("NHẬN TƯỜNG: " + r.Pieces + " mảnh → " + r.Walls.Count + " tường; nối qua " + r.Bridges.Count
        + " ô cửa (" + r.Bridges.Count(b => b.Tag != null) + " có thẻ rộngXcao), " + r.Tags.Count + " thẻ, "
        + r.Tags.Count(t => !t.Used) + " thẻ chưa ghép khe; " + r.DoorGeo + " nét cửa / cửa sổ");
      foreach (var g in r.Walls.GroupBy(w => w.T).OrderByDescending(k => k.Key)) {
        double area = g.Sum(w => w.Area) / 1e6;
        // Bridges match a group by exact thickness equality, which holds because both carry the
        // same rounded key.
        double open = r.Bridges.Where(b => b.T == g.Key).Sum(b => b.W * b.H * g.Key) / 1e9;
        sb.AppendLine(string.Format(CI,
          "  dày {0,4:0}: {1,3} tường, mặt bằng {2,9:0.000} m² (≈ dài {3,8:0.00} m quy đổi), × cao {4:0} = {5,8:0.000} m³ − ô cửa {6:0.000} m³ = {7:0.000} m³",
          g.Key, g.Count(), area, area / (g.Key / 1000.0), o.Height, area * o.Height / 1000.0, open, area * o.Height / 1000.0 - open));
      }
      foreach (var n in r.Notes) sb.AppendLine("  " + n);
      return sb.ToString();
    }

    // ============================ KHE CỬA ============================

    sealed class End { public double Ax, Ay, Bx, By, Mx, My, Nx, Ny, L; public bool Used; }

    /// <summary>
    /// Candidate ends are edges 0.6T..1.4T long. Two ends pair when their normals face each other
    /// and they lie 50..maxGap apart along the first end's normal. They must also be offset
    /// sideways by at most T/4 and differ in length by at most 0.3T.
    /// </summary>
    static List<Bridge> Bridges(PathsD walls, PathsD occupied, double t, double maxGap, List<double[]> doors) {
      // cạnh đầu tường: dài xấp xỉ bề dày
      var ends = new List<End>();
      foreach (var pp in walls) {
        for (int i = 0; i < pp.Count; i++) {
          var a = pp[i]; var b = pp[(i + 1) % pp.Count];
          double ddx = b.x - a.x, ddy = b.y - a.y, L = Math.Sqrt(ddx * ddx + ddy * ddy);
          if (L < 0.6 * t || L > 1.4 * t) continue;
          // N is the unit vector (dy, −dx)/L perpendicular to the edge, and M is its midpoint.
          ends.Add(new End { Ax = a.x, Ay = a.y, Bx = b.x, By = b.y,
            Mx = (a.x + b.x) / 2, My = (a.y + b.y) / 2, Nx = ddy / L, Ny = -ddx / L, L = L });
        }
      }
      var cand = new List<Tuple<double, End, End>>();
      for (int i = 0; i < ends.Count; i++)
        for (int j = i + 1; j < ends.Count; j++) {
          var e1 = ends[i]; var e2 = ends[j];
          // Requires the normals to be within about 10° of opposite (dot ≤ −0.985).
          if (e1.Nx * e2.Nx + e1.Ny * e2.Ny > -0.985) continue;
          double vx = e2.Mx - e1.Mx, vy = e2.My - e1.My;
          double along = vx * e1.Nx + vy * e1.Ny;
          double perp = Math.Abs(vx * e1.Ny - vy * e1.Nx);
          if (along < 50 || along > maxGap || perp > 0.25 * t || Math.Abs(e1.L - e2.L) > 0.3 * t) continue;
          cand.Add(Tuple.Create(along, e1, e2));
        }
      var ok = new List<Bridge>();
      // Shortest gaps are tried first, and ends are marked used only when a bridge is accepted, so
      // each end joins at most one bridge.
      foreach (var c in cand.OrderBy(p => p.Item1)) {
        var e1 = c.Item2; var e2 = c.Item3;
        if (e1.Used || e2.Used) continue;
        double upx = -e1.Ny, upy = e1.Nx;
        Func<double, double, double> proj = (x, y) => (x - e1.Mx) * upx + (y - e1.My) * upy;
        // Projects both edges onto e1's edge direction; their overlap l0..ln must cover at least
        // 0.6T to form a bridge.
        double sa0 = Math.Min(proj(e1.Ax, e1.Ay), proj(e1.Bx, e1.By));
        double sa1 = Math.Max(proj(e1.Ax, e1.Ay), proj(e1.Bx, e1.By));
        double sb0 = Math.Min(proj(e2.Ax, e2.Ay), proj(e2.Bx, e2.By));
        double sb1 = Math.Max(proj(e2.Ax, e2.Ay), proj(e2.Bx, e2.By));
        double l0 = Math.Max(sa0, sb0), ln = Math.Min(sa1, sb1);
        if (ln - l0 < 0.6 * t) continue;
        double gap = c.Item1;
        // Corners are the overlap span on e1, then the same span moved by gap along e1's normal.
        var q = new double[] { e1.Mx + upx * l0, e1.My + upy * l0, e1.Mx + upx * ln, e1.My + upy * ln,
          e1.Mx + upx * ln + e1.Nx * gap, e1.My + upy * ln + e1.Ny * gap,
          e1.Mx + upx * l0 + e1.Nx * gap, e1.My + upy * l0 + e1.Ny * gap };
        var qp = new PathsD(); qp.Add(Path(q));
        // Reverses the corner order when the signed area is negative, so the quad is always
        // positively oriented.
        if (Clipper.Area(qp) < 0) q = new double[] { q[6], q[7], q[4], q[5], q[2], q[3], q[0], q[1] };
        var btp = new PathsD(); btp.Add(Path(q));
        var bt = btp;
        double ab = Math.Abs(Clipper.Area(bt));
        if (ab <= 1) continue;
        // bỏ khe đè lên tường đã dựng (tường L, giao giữa hai lớp tường)
        if (Math.Abs(Clipper.Area(Clipper.Intersect(bt, occupied, FillRule.NonZero, 2))) > 0.05 * ab) continue;
        // Axis-aligned bounds of the quad, used as a cheap prefilter before the polygon overlap
        // test.
        double qx0 = q.Where((v, k) => k % 2 == 0).Min(), qx1 = q.Where((v, k) => k % 2 == 0).Max();
        double qy0 = q.Where((v, k) => k % 2 == 1).Min(), qy1 = q.Where((v, k) => k % 2 == 1).Max();
        double pad = t / 2;
        // A bridge is kept only if some door-layer box within T/2 of it really overlaps it;
        // otherwise the gap stays open.
        if (!doors.Any(d => d[0] <= qx1 + pad && d[2] >= qx0 - pad && d[1] <= qy1 + pad && d[3] >= qy0 - pad && Overlap(d, q, pad))) continue;
        e1.Used = e2.Used = true;
        // The centre is mid-overlap along the edge and halfway across the gap.
        double s = (l0 + ln) / 2;
        ok.Add(new Bridge { Quad = q,
          Cx = e1.Mx + upx * s + e1.Nx * gap / 2, Cy = e1.My + upy * s + e1.Ny * gap / 2, Gap = gap });
      }
      return ok;
    }

    static double[] Order(double[] q) {
      double cx = (q[0] + q[2] + q[4] + q[6]) / 4, cy = (q[1] + q[3] + q[5] + q[7]) / 4;
      var idx = Enumerable.Range(0, 4).OrderBy(i => Math.Atan2(q[2 * i + 1] - cy, q[2 * i] - cx)).ToList();
      var r = new double[8];
      for (int i = 0; i < 4; i++) { r[2 * i] = q[2 * idx[i]]; r[2 * i + 1] = q[2 * idx[i] + 1]; }
      return r;
    }

    /// <summary>
    /// True when the quad grown by pad shares more than 1e-6 area with the door box given as
    /// {minX,minY,maxX,maxY}; a box with zero width or height needs its growth to have any area.
    /// </summary>
    static bool Overlap(double[] d, double[] q, double pad) {
      // hộp nét cửa (dẹt thì nở thêm 1) giao với khe đã nở thêm pad
      var qp = new PathsD(); qp.Add(Path(q));
      var qh = Clipper.InflatePaths(qp, pad, JoinType.Miter, EndType.Polygon, 4.0, 4, 0);
      var box = new PathsD(); box.Add(Path(new double[] { d[0], d[1], d[2], d[1], d[2], d[3], d[0], d[3] }));
      var db = box;
      if (d[2] - d[0] < 1e-6 || d[3] - d[1] < 1e-6) db = Clipper.InflatePaths(db, 1.0, JoinType.Miter, EndType.Polygon, 4.0, 4, 0);
      return Math.Abs(Clipper.Area(Clipper.Intersect(qh, db, FillRule.NonZero, 2))) > 1e-6;
    }

    // ============================ THU THẬP ============================

    static string EffLayer(Entity e, string parent, bool inBlock) {
      // Entities on layer "0" inside a block take the layer of the insert that placed them; an
      // entity without a layer counts as "0".
      string l = e.Layer != null ? e.Layer.Name : "0";
      return inBlock && l == "0" ? parent : l;
    }

    /// <summary>
    /// Handles inserts first, then size texts, then wall and door geometry; any exception skips
    /// just that entity.
    /// </summary>
    static void Walk(Ctx cx, Entity e, KtLayerQty.M2 m, string parent, bool inBlock, int depth) {
      if (e == null || e.IsInvisible) return;
      string lay = EffLayer(e, parent, inBlock);
      try {
        var ins = e as Insert;
        if (ins != null) {
          var blk = ins.Block;
          // External references and inserts without a block are not followed.
          if (blk == null || XrefCache.IsXref(blk)) return;
          // Attributes are walked with the insert's own transform m, not the block transform, and
          // still run at the depth limit.
          foreach (var att in ins.Attributes) Walk(cx, att, m, lay, inBlock, depth);
          if (depth >= cx.O.Depth) return;
          var baseP = blk.BlockEntity != null ? blk.BlockEntity.BasePoint : XYZ.Zero;
          // For array inserts each row/column cell gets its own transform; counts below 1 are
          // treated as 1.
          int rows = Math.Max(1, (int)ins.RowCount), cols = Math.Max(1, (int)ins.ColumnCount);
          for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++) {
              // Composed in order: move the block base point to the origin, scale, offset by the
              // array cell, rotate, move to the insertion point, apply the OCS mirror, then the
              // parent transform.
              var mm = KtLayerQty.M2.Move(-baseP.X, -baseP.Y)
                .Then(KtLayerQty.M2.Scale(ins.XScale, ins.YScale))
                .Then(KtLayerQty.M2.Move(c * ins.ColumnSpacing, r * ins.RowSpacing))
                .Then(KtLayerQty.M2.Rot(ins.Rotation))
                .Then(KtLayerQty.M2.Move(ins.InsertPoint.X, ins.InsertPoint.Y))
                .Then(Ocs(ins.Normal)).Then(m);
              // A non-finite transform skips that cell.
              if (!mm.Finite) continue;
              foreach (var child in blk.Entities) {
                if (child is AttributeDefinition) continue;
                Walk(cx, child, mm, lay, true, depth + 1);
              }
            }
          return;
        }
        var txt = e as TextEntity;
        if (txt != null) {
          // Only texts that SizeOf accepts become tags; its result is split on 'X' into width and
          // height.
          string sz = KtLayerQty.SizeOf(txt.Value); if (sz == null) return;
          var mz = Ocs(txt.Normal).Then(m);
          double x, y; mz.Map(txt.InsertPoint.X, txt.InsertPoint.Y, out x, out y);
          if (!InWin(cx.O, x, y)) return;
          var p = sz.Split('X');
          cx.Tags.Add(new Tag { X = x, Y = y, W = double.Parse(p[0], CI), H = double.Parse(p[1], CI) });
          return;
        }
        var mt = e as MText;
        if (mt != null) {
          string sz = KtLayerQty.SizeOf(CadScene.MTextPlain(mt)); if (sz == null) return;
          // MText maps its insertion point with m alone, without the OCS mirror applied to
          // single-line text.
          double x, y; m.Map(mt.InsertPoint.X, mt.InsertPoint.Y, out x, out y);
          if (!InWin(cx.O, x, y)) return;
          var p = sz.Split('X');
          cx.Tags.Add(new Tag { X = x, Y = y, W = double.Parse(p[0], CI), H = double.Parse(p[1], CI) });
          return;
        }
        bool isW = cx.Wall != null && cx.Wall.IsMatch(lay);
        bool isD = cx.Door != null && cx.Door.IsMatch(lay);
        if (!isW && !isD) return;
        // Wall layers ask Loops for closed outlines only; door layers also accept open curves.
        var loops = Loops(e, m, isW); if (loops == null || loops.Count == 0) return;
        double a0=double.MaxValue,b0=double.MaxValue,a1=double.MinValue,b1=double.MinValue;
        foreach (var l in loops) for (int i=0;i+1<l.Length;i+=2) {
          a0=Math.Min(a0,l[i]); a1=Math.Max(a1,l[i]); b0=Math.Min(b0,l[i+1]); b1=Math.Max(b1,l[i+1]); }
        // The window test uses the centre of the entity's bounding box.
        if (!InWin(cx.O,(a0+a1)/2,(b0+b1)/2)) return;
        // Door geometry keeps only its bounding box; wall entities are kept only when every loop
        // has at least three points.
        if (isD) cx.DoorBoxes.Add(new double[]{a0,b0,a1,b1});
        else if (loops.All(l=>l.Length>=6)) cx.PieceLoops.Add(loops);
      } catch { }
    }

    // hatch: mọi vòng biên; đường khác: một vòng (closedOnly thì chỉ nhận đường kín)
    static List<double[]> Loops(Entity e, KtLayerQty.M2 m, bool closedOnly) {
      var res = new List<double[]>();
      // Flattens segments into world x,y pairs; each segment emits its start and interior samples
      // but not its end, which the next segment starts at. Arcs are split into steps of at most
      // 10° and at least 2, so a 90° arc gives 9 points.
      Func<List<Seg>, double[]> flat = ss => {
        var a = new List<double>();
        foreach (var sg in ss) {
          int n = sg.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(sg.Sw) / (Math.PI / 18))) : 1;
          for (int k = 0; k < n; k++) {
            var pt = sg.At((double)k / n);
            double x, y; m.Map(pt.X, pt.Y, out x, out y);
            a.Add(x); a.Add(y);
          }
        }
        // Unless closedOnly, the last segment's end point is appended, so an open curve keeps its
        // final vertex.
        if (!closedOnly && ss.Count > 0) {
          var pe = ss[ss.Count - 1].At(1.0);
          double x, y; m.Map(pe.X, pe.Y, out x, out y);
          a.Add(x); a.Add(y);
        }
        return a.ToArray();
      };
      var hat = e as Hatch;
      if (hat != null) {
        // Hatch boundary points go through the hatch's OCS mirror before m.
        var mh = Ocs(hat.Normal).Then(m);
        foreach (var hl in ScriptCmds.HatchLoops(hat)) {
          var pts = new List<double>();
          foreach (var hs in hl) {
            int n = hs.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(hs.Sw) / (Math.PI / 18))) : 1;
            for (int k = 0; k < n; k++) {
              var pt = hs.At((double)k / n);
              double x, y; mh.Map(pt.X, pt.Y, out x, out y);
              pts.Add(x); pts.Add(y);
            }
          }
          // Hatch loops with fewer than three points are dropped.
          if (pts.Count >= 6) res.Add(pts.ToArray());
        }
        return res;
      }
      bool closed;
      var segs = Curves.Of(e, out closed);
      if (segs == null || segs.Count == 0) return null;
      if (closedOnly) {
        // An LwPolyline not flagged closed still counts as closed when it has at least four
        // vertices and its first and last vertices lie within 5 units.
        if (!closed) {
          var lw = e as LwPolyline;
          if (lw != null && lw.Vertices.Count >= 4) {
            var u = lw.Vertices[0].Location; var v = lw.Vertices[lw.Vertices.Count - 1].Location;
            closed = Math.Sqrt((u.X - v.X) * (u.X - v.X) + (u.Y - v.Y) * (u.Y - v.Y)) < 5;
          }
        }
        // For wall layers an open curve yields null, so the entity is ignored.
        if (!closed) return null;
      }
      res.Add(flat(segs));
      return res;
    }
  }
}
