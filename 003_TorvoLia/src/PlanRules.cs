using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

// Kiểm tra một phương án mặt bằng theo từng tầng. Mỗi lỗi (RuleHit) là
// CỨNG (Hard) hoặc MỀM; Penalty() quy các lỗi ra điểm phạt.
public static class PlanRules {
  // Loại phòng ướt / loại phòng bếp.
  private static bool Wet(string k) => k == "WC" || k == "WCR" || k == "ANBEP" || k == "BEP" || k == "GIAT";
  private static bool Kit(string k) => k == "ANBEP" || k == "BEP" || k == "AN";

  // Ô chứa điểm (x, y); null nếu điểm nằm trong một bức tường.
  public static PgCell CellAt(PgFloor f, double x, double y) {
    // A point counts as inside a wall only when it is more than 1 mm from every wall edge, so a
    // point on a wall face falls through to the cell test.
    foreach (PgWall wl in f.Walls)
      if (x > wl.X0 + 1 && x < wl.X1 - 1 && y > wl.Y0 + 1 && y < wl.Y1 - 1)
        return null;
    // Cell bounds are widened by 1 mm so a point exactly on a shared edge still matches. The first
    // cell in list order wins when two cells touch.
    return f.Cells.FirstOrDefault(c => x >= c.NX0 - 1 && x <= c.NX1 + 1 && y >= c.NY0 - 1 && y <= c.NY1 + 1);
  }

  // Có tường nào cắt đoạn thẳng (x0,y0)-(x1,y1) không (lấy mẫu mỗi ~50 mm).
  static bool WallBetween(PgFloor f, double x0, double y0, double x1, double y1) {
    // Samples every ~50 mm along the segment but never fewer than 4 steps, so even a short segment
    // is probed at 3 interior points. Endpoints (i=0 and i=stp) are skipped, so a point lying
    // inside a wall is not itself counted.
    int stp = Math.Max(4, (int)(Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) / 50));
    for (int i = 1; i < stp; i++) {
      double t = (double)i / stp, x = x0 + (x1 - x0) * t, y = y0 + (y1 - y0) * t;
      foreach (PgWall wl in f.Walls)
        if (x > wl.X0 + 1 && x < wl.X1 - 1 && y > wl.Y0 + 1 && y < wl.Y1 - 1)
          return true;
    }
    return false;
  }
  // Các ô của cùng một phòng, kèm ô phụ (Ext) cùng loại liền kề.
  static List<PgCell> Group(PgFloor f, PgCell c)
    => PlanGen.RoomGroup(f, c).Concat(f.Cells.Where(e => e.Ext && e.Kind == c.Kind && Touch(c, e))).Distinct().ToList();

  static bool Touch(PgCell a, PgCell b) {
    // Cells touch only when they share an edge with more than 1 mm of common length and the facing
    // sides lie within 1 mm. Corner-only contact does not count.
    bool vX = Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0) > 1, vY = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0) > 1;
    return (vX && (Math.Abs(a.Y1 - b.Y0) < 1 || Math.Abs(b.Y1 - a.Y0) < 1))
        || (vY && (Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1));
  }
  private static double Overlap(PgCell a, PgCell b)
    => Math.Max(0, Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0)) * Math.Max(0, Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0)) / 1e6;

  public static List<RuleHit> Check(PgPlan p, PgOpt o) => Check(p, o, true);
  // program=false → phương án phát sinh tự do: không bắt buộc đủ các phòng
  // khách hàng yêu cầu cho tầng.
  public static List<RuleHit> Check(PgPlan p, PgOpt o, bool program) {
    var hits = new List<RuleHit>();
    for (int k = 0; k < p.Floors.Count; k++)
      CheckFloor(p.Floors[k], k, k > 0 ? p.Floors[k - 1] : null,
        k < o.Levels.Count ? o.Levels[k] : null, o, program, hits);
    return hits;
  }

  // ── KIỂM TRA MỘT TẦNG ─────────────────────────────────────────────
  // below = tầng ngay dưới (null ở tầng đầu); L = yêu cầu của tầng (có thể null).
  public static void CheckFloor(PgFloor f, int k, PgFloor below,
      PgLevel L, PgOpt o, bool program, List<RuleHit> hits) {
    void Add(int kk, string code, string msg, bool hard) => hits.Add(new RuleHit { Floor = kk, Code = code, Msg = msg, Hard = hard });
    {
      bool nhamay = L != null && L.Tum;
      // Bỏ ô thông tầng (Air) khi tìm mép trước/sau.
      var all = f.Cells.Where(c => !c.Air).ToList();
      // A floor made only of void cells yields no findings at all, including the missing-room
      // checks.
      if (all.Count == 0) return;
      // Y grows toward the back, so the front edge is the smallest Y0 of any non-void cell.
      double front = all.Min(c => c.Y0);   // front = min Y
      double back = all.Max(c => c.Y1);

      // Có phòng khách thì bếp không được nằm ở mặt tiền.
      if (f.Cells.Any(c => c.Kind == "KHACH"))
        foreach (var c in f.Cells.Where(c => Kit(c.Kind) && !c.Ext && c.Y0 <= front + 1))
          Add(k, "BEP_MATTIEN", PlanGen.VnName(c.Kind) + " ở mặt tiền (phòng khách phải ở trước)", hard: true);

      // The corridor share is measured against floor area that excludes stair and lift cells. The
      // Ext corridor cells are not counted in cor.
      double cor = 0, lobbyAll = all.Where(c => c.Kind != "THANG" && c.Kind != "TM").Sum(c => c.Area);
      // Hành lang/sảnh: cạnh hẹp rộng quá 1,6 m (2,0 m nếu giáp thang bộ
      // hoặc thang máy) là phí sàn — phạt cứng.
      foreach (var c in f.Cells.Where(c => (c.Kind == "HALL" || c.Kind == "COR") && !c.Ext))
      {
        cor += c.Area;
        double w = Math.Min(c.NetW, c.NetD);
        bool nhaOngHanhLang = f.Cells.Any(t => t.Kind == "TM" && Touch(c, t));
        bool coThang = f.Cells.Any(t => t.Kind == "THANG" && Touch(c, t));
        // Both branches give 2.0 m, so touching either a stair or a lift raises the cap from 1.6
        // m.
        double cap = coThang ? 2000.0 : (nhaOngHanhLang ? 2000.0 : 1600);
        // The narrow side must exceed the cap and the cell must be over 4 m², so small wide stubs
        // pass.
        if (w > cap && c.Area > 4)
          Add(k, "SANH_RONG", c.Name + " " + (c.NetW / 1000.0).ToString("0.0") + "x" + (c.NetD / 1000.0).ToString("0.0") + " m — lối đi rộng quá " + (cap / 1000.0).ToString("0.0") + " m", true);
      }

      // Lối đi chiếm trên 20 % sàn thì báo; trên 25 % là lỗi cứng.
      if (!nhamay && lobbyAll > 0 && cor / lobbyAll > 0.2)
        Add(k, "LOIDI_NHIEU", "lối đi chiếm " + Math.Round(100 * cor / lobbyAll) + " % sàn (mặt bằng thật 10–18 %)", cor / lobbyAll > 0.25);

      // Diện tích phòng THẬT — gộp các ô cùng phòng.
      double phongNho = f.Cells.Where(c => c.Kind == "PN" && !c.Ext).Select(c => Group(f, c).Sum(g => g.Area)).DefaultIfEmpty(0).Min();
      foreach (var c in f.Cells.Where(c => !c.Ext && !c.Air))
      {
        // Area counts the whole room group, but the width and depth checks use this cell alone.
        double A = Group(f, c).Sum(g => g.Area);
        double mn = Math.Min(c.NetW, c.NetD);
        if (c.Kind == "WC" || c.Kind == "WCR")
        {
          if (A > 6) Add(k, "WC_TO", c.Name + " " + A.ToString("0.0") + " m² (WC thật 2,5–5 m²)", A > 7.5 || (phongNho > 0 && A > phongNho));
          // WC gầm thang (hoặc nhà quá hẹp) được nới: cạnh 0,74 m, diện tích 1,1 m².
          bool sauThang = c.Under || o.W - 2 * o.To < 3300;
          if (mn < (sauThang ? 740.0 : 1100)           // hẹp quá
              || A < (sauThang ? 1.1 : 1.8))           // nhỏ quá
            Add(k, "WC_NHO", c.Name + " " + (c.NetW / 1000.0).ToString("0.0") + "x" + (c.NetD / 1000.0).ToString("0.0") + " m", true);
          // WC cells stop here, so the general room-size rules below never apply to them.
          continue;
        }
        if (c.Kind != "PN" && c.Kind != "KHACH" && c.Kind != "ANBEP" && c.Kind != "THO" && c.Kind != "SHC" && c.Kind != "AN" && c.Kind != "BEP")
          continue;
        // Cạnh nhỏ và diện tích tối thiểu theo loại phòng.
        double WMIN = c.Kind == "PN" ? 2400.0 :
                      c.Kind == "THO" ? 1500.0 :
                      c.Kind == "BEP" ? 1800.0 : 2200.0;
        double AMIN = c.Kind == "PN" ? 9 : c.Kind == "KHACH" ? 12 : c.Kind == "ANBEP" ? 8 : c.Kind == "THO" ? 4.5 : 0;
        // The 1 mm and 0.05 m² tolerances keep rounding from flagging rooms that sit exactly at
        // the minimum.
        if (mn < WMIN - 1) Add(k, "PHONG_HEP", c.Name + " hẹp " + (mn / 1000.0).ToString("0.00") + " m", true);
        // Only bedrooms and living rooms make this hard. Kinds with AMIN 0 (SHC, AN, BEP) have no
        // area check.
        if (AMIN > 0 && A < AMIN - 0.05) Add(k, "PHONG_NHO", c.Name + " " + A.ToString("0.0") + " m²", c.Kind == "PN" || c.Kind == "KHACH");
        double side = Math.Max(c.NetW, c.NetD);
        // Math.Max(1, mn) guards the ratio against a zero width. A room extended by an Ext cell of
        // the same kind is exempt.
        if ((c.Kind == "PN" || c.Kind == "KHACH" || c.Kind == "THO") &&
            side / Math.Max(1, mn) > 2.2 && !f.Cells.Any(e => e.Ext && e.Kind == c.Kind && Touch(c, e)))
          Add(k, "PHONG_DAI", c.Name + " tỉ lệ cạnh " + (side / mn).ToString("0.0") + " (≤ 2)", false);
      }

      // program=false → phương án phát sinh tự do, bỏ toàn bộ kiểm
      // phòng-bắt-buộc.
      if (L != null && program)
      {
        // Đủ số phòng khách hàng yêu cầu cho tầng này.
        int gbed = f.Cells.Count(c => c.Kind == "PN" && !c.Ext),
            gwc = f.Cells.Count(c => (c.Kind == "WC" || c.Kind == "WCR") && !c.Ext);
        if (gbed < L.Beds)
          Add(k, "THIEU_PN", "thiếu " + (L.Beds - gbed) + " phòng ngủ", true);
        if (gwc < L.Wcs)
          Add(k, "THIEU_WC", "thiếu " + (L.Wcs - gwc) + " WC", false);
        if (L.Kitchen)
        { if (!f.Cells.Any(c => c.Kind == "ANBEP" || c.Kind == "BEP")) Add(k, "THIEU_BEP", "thiếu bếp", true); }
        if (L.Worship)
        { if (!f.Cells.Any(c => c.Kind == "THO")) Add(k, "THIEU_THO", "thiếu phòng thờ", true); }
        if (L.Living)
        { if (!f.Cells.Any(c => c.Kind == "KHACH")) Add(k, "THIEU_KHACH", "thiếu phòng khách", true); }
        // Only named worship rooms count, so an unnamed worship cell does not raise the duplicate
        // error.
        if (f.Cells.Count(c => c.Kind == "THO" && !c.Ext && c.Name != "") > 1)
          Add(k, "THO_TRUNG", "hai phòng thờ", true);
      }

      // Phòng ở phải có cửa sổ/cửa ra ngoài hoặc giáp giếng trời.
      foreach (var c in f.Cells.Where(c => !c.Ext && (c.Kind == "PN" || c.Kind == "KHACH" || c.Kind == "ANBEP" || c.Kind == "SHC" || c.Kind == "THO")))
      {
        var grp = Group(f, c);
        // Ngoài phòng ngủ và phòng thờ, phòng được gộp cả các ô liền kề
        // (trừ ô thông tầng, WC và thang).
        if (c.Kind != "PN" && c.Kind != "THO")
          grp.AddRange(f.Cells.Where(n => !grp.Contains(n) && !n.Air && n.Kind != "WC" && n.Kind != "WCR" && n.Kind != "THANG"
            && grp.Any(m => Touch(m, n))));
        // A room is lit if any exterior opening touches its group, or if any group cell touches a
        // light well (GT).
        bool side = f.Opens.Any(q => (q.Kind == "SO" || q.Kind == "CUABC" || q.Kind == "CUASAU" || q.Kind == "CUACHINH" || q.Kind == "CUON") && (grp.Contains(q.CA) || grp.Contains(q.CB)))
             || grp.Any(m => f.Cells.Any(n => n.Kind == "GT" && Touch(m, n)));
        if (!side) Add(k, "KHONG_SANG", c.Name + " không có cửa sổ", c.Kind == "PN");
      }

      // Cửa WC mở vào phòng khách / bếp / phòng thờ
      foreach (var q in f.Opens.Where(q => q.CB != null && q.CA != null && q.CB.Kind == "WC" && q.Kind != "SO" && q.Kind != "SOWC"))
        if (Kit(q.CA.Kind) || q.CA.Kind == "KHACH" || q.CA.Kind == "THO")
          Add(k, "CUA_WC", "cửa WC mở vào " + PlanGen.VnName(q.CA.Kind).ToLower(), q.CA.Kind == "THO");

      // Elevator lobby: must open onto a walkable space, not a private room.
      foreach (var q in f.Opens.Where(q => q.Kind == "CUATM"))
      {
        // The side that is not the lift is the one judged. If CA is not a lift, CA is taken even
        // when CB is the lift.
        var other = q.CA != null && q.CA.Kind == "TM" ? q.CB : q.CA;
        if (other != null && !Walk.Contains(other.Kind))
          Add(k, "TM_MO", "cửa thang máy mở vào " + PlanGen.VnName(other.Kind).ToLower(), true);
      }
      var st = f.Stair;
      if (st != null)
      {
        // Đường đi trên thang: lấy Walk của thang nếu có; nếu không thì dựng
        // từ điểm đầu/cuối, lệch 100 mm vào trong từ cạnh gần nhất.
        var wl = new List<double[]>();
        PlanGen.StairLines(st, wl);
        // A stored Walk polyline takes priority over the StairLines result. The NaN start point
        // means there are no endpoints to build from.
        if (st.Lines != null && st.Walk != null && st.Walk.Count >= 2)
          wl = st.Walk.Select(z => new[] { z[0], z[1] }).ToList();
        else if (st.Lines != null && !double.IsNaN(st.SX))
        {
          Func<double, double, double[]> cheo = (X, Y) =>
          {
            double[] dd = { X - st.X0, st.X1 - X, Y - st.Y0, st.Y1 - Y };
            int by = 0; for (int j = 1; j < 4; j++) if (dd[j] < dd[by]) by = j;
            // Each end is moved 100 mm inward from the nearest stair edge. Ties go to the earlier
            // edge in the order left, right, front, back.
            return by == 2 ? new[] { X, Y + 100 } : by == 1 ? new[] { X - 100, Y } : by == 0 ? new[] { X + 100, Y } : new[] { X, Y - 100 };
          };
          wl = new List<double[]>
          {
            new[] { st.SX, st.SY },
            cheo(st.SX, st.SY),
            cheo(st.EX, st.EY),
            new[] { st.EX, st.EY },
          };
        }
        // A path shorter than two points cannot give a direction, so all stair checks are skipped.
        if (wl.Count >= 2)
        {
        var p0 = wl[0];
        var pf = wl[1];
        var pL = wl[wl.Count - 1];
        var pFi = wl[wl.Count - 2];
        // Ô đứng lùi stepBack mm ngược hướng đi; null nếu bị tường chắn.
        Func<double[], double[], double, PgCell> landAt = (pt, toward, stepBack) =>
        {
          double dx = toward[0] - pt[0], dy = toward[1] - pt[1];
          double ln = Math.Sqrt(dx * dx + dy * dy);
          // Coincident points give no direction, so they are treated as blocked.
          if (ln < 1) return null;
          double nx = pt[0] - dx / ln * stepBack, ny = pt[1] - dy / ln * stepBack;
          // If the step back crosses a wall, the result is null rather than the cell beyond the
          // wall.
          if (WallBetween(f, pt[0], pt[1], nx, ny)) return null;
          return CellAt(f, nx, ny);
        };
        if (!st.Top)
        {
          // --- Chân thang: cần chỗ đứng 600 mm trước bậc 1 -----------------
          var landBot = landAt(p0, pf, 600);
          if (landBot == null || (landBot.Kind != "THANG" && !Walk.Contains(landBot.Kind) && landBot.Kind != "AN"))
          {
            // Thử hai bên chân thang.
            if (st.Kind == 0 || st.Kind == 1)
            {
              double dx = pf[0] - p0[0], dy = pf[1] - p0[1], ln = Math.Sqrt(dx * dx + dy * dy);
              // Side probes sit half the flight width plus 450 mm off the first step,
              // perpendicular to the walk, tried left then right.
              double stp = st.Flight / 2 + 450;
              if (ln > 1)
                foreach (int sg in new[] { 1, -1 })
                {
                  var q = new[] { p0[0] - dy / ln * stp * sg, p0[1] + dx / ln * stp * sg };
                  var c2 = WallBetween(f, p0[0], p0[1], q[0], q[1]) ? null : CellAt(f, q[0], q[1]);
                  if (c2 != null && (c2.Kind == "THANG" || Walk.Contains(c2.Kind) || c2.Kind == "AN")) { landBot = c2; break; }
                }
            }
          }
          if (landBot == null)
            Add(k, "CHAN_THANG", "chân thang sát tường (không có chỗ bước lên)", true);
          else if (landBot.Kind != "THANG" && !Walk.Contains(landBot.Kind) && landBot.Kind != "AN")
            Add(k, "CHAN_THANG", "chân thang mở ra " + PlanGen.VnName(landBot.Kind).ToLower(), Kit(landBot.Kind) || landBot.Kind == "WC" || landBot.Kind == "WCR" || landBot.Kind == "PN");
          if (st.Bottom)
          {
            var door = f.Opens.FirstOrDefault(q => q.Kind == "CUACHINH" || q.Kind == "CUON");
            if (door != null)
            {
              // ul is not checked for zero. The landAt call above returns null for the same short
              // segment, but this code still runs.
              double ux = p0[0] - pf[0], uy = p0[1] - pf[1], ul = Math.Sqrt(ux * ux + uy * uy);
              ux /= ul; uy /= ul;
              double dx = door.X - p0[0], dy = door.Y - p0[1];
              double along = dx * ux + dy * uy;
              // along is the distance in front of step 1. across is the lateral offset. Both use
              // the unit vector pointing back from the first flight point.
              double across = Math.Abs(-dx * uy + dy * ux);
              // Bậc 1 nhìn thẳng ra cửa chính, không có tường chắn giữa.
              if (along > 0 && across < st.Flight / 2 + door.Width / 2
                  && !WallBetween(f, p0[0], p0[1], door.X - ux * 150, door.Y - uy * 150))
                Add(k, "THANG_CUACHINH", "bậc 1 nhìn thẳng cửa chính (" + Math.Round(along / 1000.0, 1) + " m)", false);
            }
          }
        }
        if (!st.Bottom)
        {
          // --- Đầu thang: ô đến cách mép cuối 600 mm, chỗ rộng 900 mm ----
          var landTop = landAt(pL, pFi, 600);
          var landWide = landAt(pL, pFi, 900);
          if (landTop == null)
            Add(k, "DAU_THANG", "đầu thang lên tới sát tường", true);
          else if (landTop.Kind != "THANG" && !Walk.Contains(landTop.Kind))
            Add(k, "DAU_THANG", "đầu thang lên tới " + PlanGen.VnName(landTop.Kind).ToLower(), true);
          else if (landWide == null && st.Arrive < 600)
            Add(k, "DAU_THANG", "chỗ lên tới < 0,9 m", false);
        }
          }  // wl guard
      }

      // WC tầng trên nằm phần lớn trên phòng ở tầng dưới mà không trên
      // khu ướt/thang/kho/ô thông tầng.
      if (below != null)
      {
        foreach (var c in f.Cells.Where(c => (c.Kind == "WC" || c.Kind == "WCR") && !c.Ext))
        {
          double onWet = below.Cells.Where(x => Wet(x.Kind) || x.Kind == "THANG" || x.Kind == "KHO" || x.Air).Sum(x => Overlap(c, x));
          double onLive = below.Cells.Where(x => x.Kind == "PN" || x.Kind == "KHACH" || x.Kind == "THO").Sum(x => Overlap(c, x));
          // For example, a 3 m² WC over 2 m² of bedroom and 0.5 m² of wet area gets a soft hit.
          if (onLive > 0.5 * c.Area && onWet < 0.3 * c.Area)
            Add(k, "WC_KHONG_CHONG", c.Name + " nằm trên " + string.Join(", ", below.Cells
              .Where(x => (x.Kind == "PN" || x.Kind == "KHACH" || x.Kind == "THO") && Overlap(c, x) > 0.3).Select(x => PlanGen.VnName(x.Kind)).Distinct().ToArray()) + " tầng dưới", false);
        }
      }
    }
  }

  // Điểm phạt của các lỗi.
  public static double Penalty(IEnumerable<RuleHit> hits, PgOpt o)
  {
    double p = 0;
    foreach (var h in hits)
      switch (h.Code)
      {
        case "BEP_MATTIEN": p += 150; break;
        case "SANH_RONG": p += 60; break;
        case "LOIDI_NHIEU": p += h.Hard ? 40 : 10; break;
        case "WC_TO": p += h.Hard ? 60 : 15; break;
        case "WC_NHO": p += 60; break;
        // Hard stair-end hits are among the heaviest penalties. Soft ones stay small.
        case "DAU_THANG": case "CHAN_THANG": p += h.Hard ? 120 : 15; break;
        // Bậc 1 nhìn thẳng cửa chính chỉ bị phạt khi bật phong thủy.
        case "THANG_CUACHINH": p += o.Feng ? 8 : 0; break;
        case "TM_MO": p += 120; break;
        case "THO_TRUNG": p += 80; break;
        case "WC_KHONG_CHONG": p += 4; break;
      }
    return p;
  }
  // Loại ô đi lại được — chân/đầu thang và cửa thang máy được phép mở vào.
  static readonly HashSet<string> Walk = new() { "HALL", "COR", "KHACH", "SHC", "XE", "GARA", "SAN", "STHUONG", "BAL", "PHOI", "SANSAU", "HIEN" };
}
