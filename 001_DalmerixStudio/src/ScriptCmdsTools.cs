/*
 * Command handlers that measure selected geometry, place or renumber labels, normalise drawing
 * properties and place notes, plus shared helpers for curve length, closed area, label stepping
 * and axis heads. Each Kt* handler is an iterator that yields Ask prompts and reads the answer
 * from c.R after each yield resumes, so its statements run in dialogue order. LSUM and DSUM both
 * route each selected entity through CurveLength or ClosedArea and count NaN results as skipped.
 * DSON keeps its prefix, counter, step, height and ring flag in static fields, so those settings
 * carry over from one run of the command to the next.
 */
using System;

using System.Collections.Generic;



using System.Linq;

using ACadSharp;

using ACadSharp.Entities;

using ACadSharp.Tables;

using CSMath;




// Command-line-only content tools: LSUM (line length), DSUM (area),

// DSON (numbering), BYLAYER (reset draw values to ByLayer),

// GLAY (assign a drawing element to its layer + ByLayer), GCH (note text with preset sizes).

namespace Dalmerix.Studio {
  public static partial class ScriptCmds {

    // ------------------------------------------------------------------ LSUM / DSUM shared
#region shared

    /// <summary>Plan length of a curve entity (model units), NaN if not measurable.</summary>
    internal static double CurveLength(Entity e) {
      // Segments from Curves.Of take priority; the type-specific cases below only handle entities
      // for which it returns null.
      var segs = Curves.Of(e, out _);
      if (segs != null) return Length(segs);
      switch (e) {
        case Polyline2D p: {
          var v = p.Vertices.ToList(); int n = v.Count; if (n < 2) return double.NaN;
          double sum = 0;
          // An open polyline has n-1 segments, and a closed one adds a closing segment from the
          // last vertex back to the first through the modulo index. Each segment takes the bulge
          // stored on its start vertex.
          for (int i = 0; i < (p.IsClosed ? n : n - 1); i++) {
            var a = v[i]; var b = v[(i + 1) % n];
            sum += Seg.Bulge(a.Location.X, a.Location.Y, b.Location.X, b.Location.Y, a.Bulge).Length;
          }
          return sum;
        }
        // 3D polyline segments are measured as straight chords in XYZ. Bulge plays no part here.
        case Polyline3D p3: {
          var v = p3.Vertices.ToList(); int n = v.Count; if (n < 2) return double.NaN;
          double sum = 0;
          for (int i = 0; i < (p3.IsClosed ? n : n - 1); i++) {
            var a = v[i].Location; var b = v[(i + 1) % n].Location;
            sum += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
          }
          return sum;
        }
        // Ellipses and splines are measured as 2048-step polygons, so the result is a chord
        // approximation that is slightly shorter than the true curve.
        case Ellipse el: return PathLength(el.PolygonalVertexes(2048), false);
        case Spline sp: {
          if (!sp.TryPolygonalVertexes(2048, out var pl) || pl == null || pl.Count < 2) return double.NaN;
          return PathLength(pl, false);
        }
      }
      return double.NaN;
    }

    /// <summary>
    /// Sums the straight distances between consecutive points. For example, (0,0,0)→(3,4,0) gives 5
    /// when open and 10 when closed. With fewer than two points the loop does not run and the
    /// result is 0.
    /// </summary>
    static double PathLength(IList<XYZ> pts, bool closed) {
      double sum = 0; int n = pts.Count;
      for (int i = 0; i < (closed ? n : n - 1); i++) {
        var a = pts[i]; var b = pts[(i + 1) % n];
        sum += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
      }
      return sum;
    }

    static bool IsCurve(Entity e) {
      return e is Line || e is LwPolyline || e is Polyline2D || e is Polyline3D || e is Arc || e is Circle
        || e is Spline || e is Ellipse;
    }

    /// <summary>Area of a closed boundary, NaN if not determinable.</summary>
    internal static double ClosedArea(Entity e) {
      switch (e) {
        case LwPolyline p:
          // A closed LwPolyline breaks out of the switch and is measured by AreaOf below.
          if (!p.IsClosed) return double.NaN;
          break;
        case Polyline2D p2: {
          if (!p2.IsClosed) return double.NaN;
          var v = p2.Vertices.ToList(); int n = v.Count; if (n < 3) return double.NaN;
          var segs = new List<Seg>();
          for (int i = 0; i < n; i++) {
            var a = v[i]; var b = v[(i + 1) % n];
            segs.Add(Seg.Bulge(a.Location.X, a.Location.Y, b.Location.X, b.Location.Y, a.Bulge));
          }
          // Abs makes the result independent of vertex winding direction. Fewer than three
          // vertices give NaN because they enclose no area.
          return Math.Abs(SignedArea(segs));
        }
        case Spline sp:
          if (!sp.IsClosed || !sp.TryPolygonalVertexes(2048, out var pl) || pl == null || pl.Count < 3) return double.NaN;
          double s2 = 0;
          for (int i = 0; i < pl.Count; i++) {
            var a = pl[i]; var b = pl[(i + 1) % pl.Count];
            // Shoelace formula on the sampled polygon. For the square (0,0),(1,0),(1,1),(0,1) the
            // terms are 0,1,1,0, which sum to 2, so the area is 1.
            s2 += a.X * b.Y - b.X * a.Y;
          }
          return Math.Abs(s2) / 2;
      }
      // The explicit Arc test rejects arcs even when they pass the Circle check, so an open arc
      // never gets an area.
      if (!(e is LwPolyline || e is Circle || e is Hatch || e is Region || e is Ellipse) || e is Arc) return double.NaN;
      var area = AreaOf(e, out _, out _);
      if (!double.IsNaN(area)) return area;
      return double.NaN;
    }

    static IEnumerable<Ask> KtSumLength(ScriptCtx c) {
      yield return c.Select("chọn các đường cần cộng chiều dài (đường, đa tuyến, cung, tròn, spline, elip) rồi Enter");
      // A null selection becomes an empty list, which leads to the "nothing measurable" note
      // instead of an exception.
      var ents = (c.R.Sel ?? new List<Entity>()).Where(IsCurve).ToList();
      if (ents.Count == 0) c.Note("Không có đường nào đo được trong các đối tượng chọn.");
      else {
        double sum = 0; int nOk = 0, nBad = 0;
        foreach (var e in ents) {
          double l = CurveLength(e);
          if (double.IsNaN(l)) { nBad++; continue; }
          sum += l; nOk++;
        }
        // Model units are treated as millimetres. For example, a total of 12500 is reported as
        // 12500 mm and 12.5 m, and the placed label uses metres to two decimals.
        c.Note("Tổng chiều dài " + nOk + " đường = " + KNum(sum, 0) + " mm = " + KNum(sum / 1000, 3) + " m"
          + (nBad > 0 ? " (bỏ qua " + nBad + " đối tượng không đo được)" : ""));
        // The result-placing prompts from KtPutResult are forwarded through this iterator so the
        // caller sees them as its own.
        foreach (var a in KtPutResult(c, "L = " + KNum(sum / 1000, 2) + " m")) yield return a;
      }
    }

    static IEnumerable<Ask> KtSumArea(ScriptCtx c) {
      yield return c.Select("chọn các vùng kín cần cộng diện tích (đa tuyến kín, tròn, hatch, REGION, elip, spline kín) rồi Enter");
      // This filter decides which entities are counted at all; ClosedArea can still reject open
      // ones, which then appear in the skipped count.
      var ents = (c.R.Sel ?? new List<Entity>())
        .Where(e => (e is LwPolyline || e is Polyline2D || e is Circle || e is Hatch || e is Region || e is Ellipse || e is Spline) && !(e is Arc)).ToList();
      if (ents.Count == 0) c.Note("Không có vùng kín nào trong các đối tượng chọn.");
      else {
        double sum = 0; int nOk = 0, nBad = 0;
        foreach (var e in ents) {
          double a = ClosedArea(e);
          if (double.IsNaN(a)) { nBad++; continue; }
          sum += a; nOk++;
        }
        // Dividing by 1e6 converts mm² to m². For example, a sum of 3,500,000 is reported as 3.5
        // m².
        c.Note("Tổng diện tích " + nOk + " vùng = " + KNum(sum / 1e6, 3) + " m²"
          + (nBad > 0 ? " (bỏ qua " + nBad + " đường hở / không tính được)" : ""));
        foreach (var a in KtPutResult(c, "S = " + KNum(sum / 1e6, 2) + " m²")) yield return a;
      }
    }
#endregion

    // ------------------------------------------------------------------ DSON numbering
#region DSON

    static string DsLabel() { return dsPre + dsN.ToString(KCI); }

    static IEnumerable<Ask> KtNumbering(ScriptCtx c) {
      double S = KtDims.Scale(c.Doc);
      int placed = 0;
      while (true) {
        // Each loop pass prompts for a point, and the keyword answers change the settings and loop
        // back. Enter with no point ends the command.
        var p = c.Point("điểm đặt số " + DsLabel() + " [T = tiền tố / B = số bắt đầu / S = bước / H = cao chữ / K = khung "
          + (dsRing ? "tròn" : "không") + " / D = đánh lại số chữ chọn] (Enter = xong)", null, "T B S H K D");
        {
          // The cursor tip previews the label that the next click will place.
          p.Tip = (x, y) => DsLabel();
          yield return p; // tip: next number
        }
        if (c.R.None) break;
        if (c.R.Is("T")) {
          yield return c.Text("tiền tố (vd: P, C-, D; dấu cách = bỏ tiền tố)", dsPre, true);
          // Empty input keeps the old prefix, input made only of spaces clears it, and any other
          // input is stored as typed, untrimmed.
          if (!c.R.None && c.R.Text != null && c.R.Text != "") dsPre = c.R.Text.Trim() == "" ? "" : c.R.Text;
          continue;
        }
        if (c.R.Is("B")) {
          yield return c.Number("số bắt đầu", (double)dsN);
          // Start number and step are rounded to integers because the counter dsN is an int.
          if (!c.R.None) dsN = (int)Math.Round(c.R.Num);
          continue;
        }
        if (c.R.Is("S")) {
          yield return c.Number("bước tăng", (double)dsStep);
          if (!c.R.None) dsStep = (int)Math.Round(c.R.Num);
          continue;
        }
        // Non-positive heights are ignored so text never gets zero or negative size.
        if (c.R.Is("H")) { yield return c.Number("cao chữ (mm giấy)", dsH); if (!c.R.None && c.R.Num > 0) dsH = c.R.Num; continue; }
        if (c.R.Is("K")) { dsRing = !dsRing; c.Note("Khung quanh số: " + (dsRing ? "tròn" : "không")); continue; }
        if (c.R.Is("D")) {
          // re-number existing texts: order by Y (descending), then by X (ascending)
          yield return c.Select("chọn các chữ (TEXT / MTEXT) cần đánh lại số rồi Enter");
          var ents = (c.R.Sel ?? new List<Entity>()).Where(e => e is TextEntity || e is MText).ToList();
          if (ents.Count == 0) { c.Note("Không có chữ nào trong các đối tượng chọn."); continue; }
          // Texts whose insertion Y values differ by no more than tol are treated as one row. For
          // example, dsH 2.5 at scale 100 gives tol 200 model units.
          double tol = dsH * S * 0.8;
          Func<Entity, XYZ> ip = e => e is MText mt ? mt.InsertPoint : ((TextEntity)e).InsertPoint;
          var ordered = ents.Select(e => new { E = e, P = ip(e) }).ToList();
          // The sort puts higher rows first and orders texts left to right within a row.
          ordered.Sort((p, q) => Math.Abs(p.P.Y - q.P.Y) > tol ? q.P.Y.CompareTo(p.P.Y) : p.P.X.CompareTo(q.P.X));
          var vals = new Dictionary<Entity, string>();
          // Labels are handed out in sorted order and the counter advances past them, so a later
          // click continues the sequence.
          foreach (var o in ordered) { vals[o.E] = DsLabel(); dsN += dsStep; }
          c.Ed.EditProps(vals.Keys, e => {
            string s = vals[e];
            if (e is MText mt) mt.Value = s; else ((TextEntity)e).Value = s;
          }, "Đánh lại số");
          c.Note("Đã đánh lại số " + vals.Count + " chữ; số tiếp theo: " + DsLabel() + ".");
          continue;
        }
        // Paper height times drawing scale gives model height. For example, 2.5 mm at 1:100 gives
        // 250 units.
        double h = dsH * S;
        string t = DsLabel();
        var es = new List<Entity> { KtText(c.Doc, c.R.X, c.R.Y, t, h, true, "KT-GHICHU") };
        // The ring grows with label length so it encloses the text. For "P12" (3 characters) the
        // radius is h×(0.75+0.6), which is 1.35h.
        if (dsRing) es.Add(new Circle { Center = new XYZ(c.R.X, c.R.Y, 0), Radius = h * (0.75 + 0.3 * Math.Max(0, t.Length - 1)),
          Layer = KtWalls.EnsureLayer(c.Doc, "KT-GHICHU") });
        c.Ed.AddEntities(es, "Đánh số " + t);
        // The counter advances only after a label is actually placed. Settings changes and Enter
        // do not consume a number.
        dsN += dsStep;
        placed++;
      }
      if (placed > 1) c.Note("Đã đặt " + placed + " số; số tiếp theo: " + DsLabel() + ".");
    }
#endregion

    // ------------------------------------------------------------------ BYLAYER
#region BYLAYER

    static bool OnLockedLayer(Entity e) { return e.Layer != null && (e.Layer.Flags & LayerFlags.Locked) != 0; }

    static IEnumerable<Ask> KtByLayer(ScriptCtx c) {
      yield return c.Select("chọn đối tượng để đưa màu / kiểu đường / nét về ByLayer (không sửa bên trong block) rồi Enter");
      var sel = c.R.Sel ?? new List<Entity>();
      var ents = sel.Where(e => !OnLockedLayer(e)).ToList();
      // The message tells an empty selection apart from a selection where every entity sits on a
      // locked layer.
      if (ents.Count == 0) { c.Note(sel.Count == 0 ? "Chưa chọn đối tượng." : "Các đối tượng chọn đều nằm trên lớp khóa."); yield break; }
      // If the document has no ByLayer linetype entry, byl stays null and the linetype is left
      // unchanged in the lambda below.
      c.Doc.LineTypes.TryGetValue("ByLayer", out LineType byl);
      int n = c.Ed.EditProps(ents, e => {
        e.Color = Color.ByLayer;
        if (byl != null) e.LineType = byl;
        e.LineWeight = LineWeightType.ByLayer;
      }, "Đưa về ByLayer");
      // The skipped count is the number of entities on locked layers, found as the selection size
      // minus the edited size.
      c.Note("Đã chuẩn hóa " + n + " đối tượng"
        + (sel.Count > ents.Count ? "; bỏ qua " + (sel.Count - ents.Count) + " đối tượng trên lớp khóa" : "") + ".");
    }
#endregion

    // ------------------------------------------------------------------ GLAY (assign a drawing element to its layer + ByLayer)
#region GLAY
    static string KtLayerInfo(string name) {
      // Builds the picker caption as "layer | lineweight | linetype". The picked index is mapped
      // back to KtLayerNames by position, so the order of the captions must match that list.
      switch (name) {
        case "KT-TRUC": return "KT-TRUC | 0.13 | KT-04-13 (trục)";
        case "KT-KHUAT": return "KT-KHUAT | 0.13 | KT-02-13 (nét khuất)";
        case "KT-COT": case "KT-TUONG": return name + " | 0.25 | Continuous";
        case "KT-MATCAT": case "KT-KHUNG": return name + " | 0.50 | Continuous";
        default: return name + " | 0.13 | Continuous";
      }
    }

    /// <summary>Move selected drawing elements onto a chosen KT layer + color/linetype/lineweight = ByLayer (moves
    /// only, never edits inside a block). A wall core hatch moved to the hatch layer keeps a 0.25 lineweight.</summary>
    static IEnumerable<Ask> KtAssignLayer(ScriptCtx c) {
      var f = SimpleForm.Ask("Gán lớp KT (GLAY)", "glay", new[] { SimpleForm.Field.Pick("target", "Lớp đích", 0, KtWalls.KtLayerNames.Select(KtLayerInfo).ToArray()) },
        "Đối tượng chọn sang lớp đích, màu / kiểu đường / nét về ByLayer (lớp trục, nét khuất: tỉ lệ kiểu đường = tỉ lệ bản vẽ). Không sửa bên trong block.", "Chọn đối tượng");
      if (f == null) yield break;
      // The form index is clamped into the layer list range before use, so an out-of-range value
      // picks the first or last layer.
      string target = KtWalls.KtLayerNames[Math.Max(0, Math.Min(KtWalls.KtLayerNames.Length - 1, f.I("target")))];
      yield return c.Select("chọn đối tượng để gán lớp " + target + " và ByLayer rồi Enter");
      var sel = c.R.Sel ?? new List<Entity>();
      var ents = sel.Where(e => !OnLockedLayer(e)).ToList();
      if (ents.Count == 0) { c.Note(sel.Count == 0 ? "Chưa chọn đối tượng." : "Các đối tượng chọn đều nằm trên lớp khóa."); yield break; }
      var lay = KtWalls.EnsureLayer(c.Doc, target);
      c.Doc.LineTypes.TryGetValue("ByLayer", out LineType byl);
      double S = KtDims.Scale(c.Doc); // dash-dot needs drawing-scale factor to be visible
      bool dashed = target == "KT-TRUC" || target == "KT-KHUAT";
      int n = c.Ed.EditProps(ents, e => {
        e.Layer = lay;
        e.Color = Color.ByLayer;
        if (byl != null) e.LineType = byl;
        // Entities tagged KT_WALL_CORE that are moved to KT-HATCH keep an explicit 0.25
        // lineweight. Every other entity gets ByLayer.
        e.LineWeight = (target == "KT-HATCH" && Kx.Has(e, "KT_WALL_CORE")) ? LineWeightType.W25 : LineWeightType.ByLayer;
        // The axis and hidden-line layers get a linetype scale equal to the drawing scale, and
        // every other layer resets it to 1.
        e.LineTypeScale = dashed ? S : 1;
      }, "Gán lớp " + target);
      c.Note("Đã gán: " + n + "; bỏ qua: " + (sel.Count - ents.Count) + ".");
    }
    #endregion

    /// <summary>Next number string ("P01"→"P02", "T9"→"T10", "A"→"B").</summary>
    internal static string NextStr(string s) {
      if (string.IsNullOrEmpty(s)) return s;
      // Walks back from the end of the string to find where the trailing run of digits begins.
      int i = s.Length; while (i > 0 && char.IsDigit(s[i - 1])) i--;
      if (i == s.Length) {
        // With no trailing digits, only a single letter from A to Y steps to the next letter. "Z"
        // and longer strings come back unchanged.
        if (s.Length == 1 && s[0] >= 'A' && s[0] < 'Z') return ((char)(s[0] + 1)).ToString();
        return s;
      }
      string num = s.Substring(i);
      string inc = (long.Parse(num, KCI) + 1).ToString(KCI);
      while (inc.Length < num.Length) inc = "0" + inc;
      return s.Substring(0, i) + inc;
    }
    #region NOTE

    static IEnumerable<Ask> KtNote(ScriptCtx c) {
      var f = SimpleForm.Ask("Ghi chú (GCH)", "gch", new[] {
        SimpleForm.Field.Pick("kind","Loại chữ theo bảng mẫu",0,NoteKinds),
        SimpleForm.Field.Num("height","Chiều cao chữ trên GIẤY (mm; 0 = theo loại)",0),
        SimpleForm.Field.Text("text","Nội dung","PHONG KHACH"),
        SimpleForm.Field.Pick("leader","Đường chỉ dẫn",0,new[] { "Không","Có (bấm thêm điểm chỉ)" })
      }, "Đặt xong đặt tiếp với cùng thông số; Enter / Esc để dừng. Đổi thông số: gọi lại lệnh.", "Đặt ghi chú");
      // The kind index is clamped to 0–3 so it stays within the NoteKinds and NoteKeys entries.
      if (f == null) yield break; int kind = Math.Max(0, Math.Min(3, f.I("kind")));
      // A height of 0 or less falls back to the paper height preset for the chosen kind, and the
      // result is then scaled to model units.
      double h = f.N("height", 0); if (h <= 0) h = KtPaper(NoteKeys[kind]); h *= KtDims.Scale(c.Doc);
      string t = f.S("text"); bool leader = f.I("leader") == 1;
      int n = 0; if (string.IsNullOrWhiteSpace(t)) { c.Note("Nội dung ghi chú trống."); yield break; }
      while (true) { var p = c.Point("điểm đặt ghi chú \"" + t + "\"" + (n > 0 ? " (Enter = xong)" : ""));{ p.Tip = (x, y) => t; yield return p; } if (c.R.None) break;
        double px = c.R.X, py = c.R.Y;
        var es = new List<Entity> { KtText(c.Doc, px, py, t, h, false, "KT-GHICHU") };
        if (leader) {
          // The leader point prompt starts from the text point. A click that lands back on that
          // point adds no leader.
          yield return c.Point("điểm chỉ dẫn (Enter = không)", new XY(px, py));
          if (!c.R.None && Math.Abs(c.R.X - px) + Math.Abs(c.R.Y - py) > 1e-6) {
            // ang is the direction from the leader end back toward the text, so the arrowhead
            // opens toward the note.
            double bx = c.R.X, by = c.R.Y, ang = Math.Atan2(py - by, px - bx);
            var ly = KtWalls.EnsureLayer(c.Doc, "KT-GHICHU");
            es.Add(new Line { StartPoint = new XYZ(px, py, 0), EndPoint = new XYZ(bx, by, 0), Layer = ly });
            var arr = new LwPolyline { IsClosed = true, Layer = ly };
            arr.Vertices.Add(new LwPolyline.Vertex(new XY(bx, by)));
            // The arrowhead is a closed triangle whose two wings are 0.7h long at ±0.23 rad from
            // the leader. For example, h=250 gives wings of 175 units.
            arr.Vertices.Add(new LwPolyline.Vertex(new XY(bx + 0.7 * h * Math.Cos(ang + 0.23), by + 0.7 * h * Math.Sin(ang + 0.23))));
            arr.Vertices.Add(new LwPolyline.Vertex(new XY(bx + 0.7 * h * Math.Cos(ang - 0.23), by + 0.7 * h * Math.Sin(ang - 0.23))));
            es.Add(arr);
          }
        }
        c.Ed.AddEntities(es, "Ghi chú"); n++;
      }
      if (n > 1) c.Note("Đã đặt " + n + " ghi chú.");
    }
    #endregion

    #region shared axis-head

    internal static List<Entity> AxisHead(CadDocument doc, double x, double y, string lab, double r, double h,
        double gap, double tick) {
      var ly = KtWalls.EnsureLayer(doc, "KT-KYHIEU");
      var es = new List<Entity>();
      var c = new Circle { Center = new XYZ(x, y, 0), Radius = r, Layer = ly }; es.Add(c);
      // The inner ring is drawn only when gap is smaller than r, because r-gap must be a positive
      // radius.
      if (r - gap > 1e-6) es.Add(new Circle { Center = new XYZ(x, y, 0), Radius = r - gap, Layer = ly });
      if (tick > 0) {
        // Four ticks project outward at 0°, 90°, 180° and 270°. For example, r=400 and tick=100
        // give a right-hand tick from (x+400,y) to (x+500,y).
        for (int k = 0; k < 4; k++) {
          double ang = k * Math.PI / 2;
          es.Add(new Line {
            StartPoint = new XYZ(x + r * Math.Cos(ang), y + r * Math.Sin(ang), 0),
            EndPoint = new XYZ(x + (r + tick) * Math.Cos(ang), y + (r + tick) * Math.Sin(ang), 0), Layer = ly
          });
        }
      }
      // The label goes on KT-TENTRUC while the circles and ticks go on KT-KYHIEU, so the two can
      // be styled separately.
      es.Add(KtText(doc, x, y, lab, h, true, "KT-TENTRUC"));
      return es;
    }
    #endregion
  }
}
