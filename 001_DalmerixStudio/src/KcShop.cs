using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using static TorvoLia.Acad;
using static TorvoLia.SheetShop;

namespace Dalmerix.Studio;

/// <summary>Trang Xưởng (shop): thu các hộp trang đánh dấu trên lớp VNM_TRANG,
///rồi dàn thành layout giấy hoặc xuống không gian mô hình.</summary>
public static class KcShop {
  private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

  private static bool OnPage(Entity e) => e.Layer != null && string.Equals(e.Layer.Name, "VNM_TRANG", StringComparison.OrdinalIgnoreCase);

  /// <summary>Hộp trang = đa tuyến khép kín trên lớp trang; chữ đầu tiên nằm trong hộp = thông số (thứ tự|tỉ lệ|cờ|nhóm|tiêu đề).</summary>
  public static List<SheetBox> Collect(CadDocument doc) {
    var bx = new List<double[]>();
    var tx = new List<Tuple<double, double, string>>();
    foreach (var e in doc.Entities) {
      if (!OnPage(e)) continue;
      if (e is LwPolyline p && p.IsClosed && p.Vertices.Count >= 2) {
        // đa tuyến khép kín = hộp trang
        bx.Add([p.Vertices.Min(v => v.Location.X), p.Vertices.Min(v => v.Location.Y),
          p.Vertices.Max(v => v.Location.X), p.Vertices.Max(v => v.Location.Y)]);
      } else if (e is TextEntity t && e is not AttributeBase) {
        tx.Add(Tuple.Create(t.InsertPoint.X, t.InsertPoint.Y, t.Value ?? ""));
      } else if (e is MText mt) {
        tx.Add(Tuple.Create(mt.InsertPoint.X, mt.InsertPoint.Y, mt.PlainText ?? ""));
      }
    }
    var got = new List<Tuple<double, SheetBox>>();
    foreach (var q in bx) {
      // Only the first text whose insert point lies in the box, edges included, is read. Any other
      // text inside the box is ignored.
      var n = tx.FirstOrDefault(t => t.Item1 >= q[0] && t.Item1 <= q[2] && t.Item2 >= q[1] && t.Item2 <= q[3]);
      if (n == null) continue;
      var s = n.Item3.Split('|');
      // A box is skipped when its text has fewer than five '|' fields or its first field is not a
      // number. Such a box never becomes a page.
      if (s.Length < 5 || !double.TryParse(s[0], NumberStyles.Float, IC, out var pg)) continue;
      // A missing, unreadable, zero or negative scale falls back to 1:25.
      if (!double.TryParse(s[1], NumberStyles.Float, IC, out var sc) || sc <= 0) sc = 25;
      got.Add(Tuple.Create(pg, new SheetBox {
        X0 = q[0], Y0 = q[1], X1 = q[2], Y1 = q[3], Scale = sc,
        Plan = s[2].Contains('P'), NewSheet = s[2].Contains('N'), Group = s[3], Title = s[4], Tag = s,
      }));
    }
    // Pages are sorted by the numeric order field. Order is then renumbered 0..n-1, so field
    // values such as 2, 5, 9 become 0, 1, 2.
    var ret = got.OrderBy(t => t.Item1).Select(t => t.Item2).ToList();
    for (var i = 0; i < ret.Count; i++) ret[i].Order = i;
    return ret;
  }

  /// <summary>Ghi chú tỉ lệ của một hộp trang Xưởng.</summary>
  static Dwg ScaleNote(double x, double y, double scale) {
    var b = new Dwg(1);
    b.T(x, y, "TỈ LỆ 1:" + scale.ToString(IC), 2.5, 'r', 't');
    return b;
  }

  /// <summary>Lắp_xếp Xưởng: layout giấy thật (Layout + Viewport).</summary>
  public static void RunLayout(CadEditor ed, Project prj, Paper p, List<Sheet> sheets,
      List<Info> infos, Info ixInfo, string setName, List<string> names) {
    var doc = ed.Doc;
    // xóa các layout Xưởng cũ ghi trong dtr
    if (prj.S.TryGetValue("dtr", out var od) && !string.IsNullOrEmpty(od))
      foreach (var nm in od.Split('~').Where(x => x != "")) {
        if (doc.Layouts.TryGet(nm, out var lo)) LayoutWriter.Delete(ed, lo);
      }
    names.Add(ixInfo.No);
    LayoutWriter.Create(ed, ixInfo.No, p,
      KcCad.Emit(doc, Frame(p, ixInfo, prj, infos, setName)), []);
    for (var k = 0; k < sheets.Count; k++) {
      var sh = sheets[k];
      names.Add(sh.No);
      var vpls = new List<Viewport>();
      var ents = KcCad.Emit(doc, Frame(p, infos[k], prj, null, setName));
      // Scale notes are written only when a sheet mixes scales. A sheet whose boxes all share one
      // scale gets no per-box notes.
      var dupScale = sh.Boxes.Select(q => q.Scale).Distinct().Count() > 1; // nhiều tỉ lệ => ghi tỉ lệ mỗi hộp trên giấy
      foreach (var q in sh.Boxes) {
        vpls.Add(LayoutWriter.Viewport(doc, q.PX + q.PW/2, q.PY + q.PH/2, q.PW, q.PH,
          (q.X0 + q.X1)/2, (q.Y0 + q.Y1)/2, q.Scale));
        if (dupScale) ents.AddRange(KcCad.Emit(doc, ScaleNote(q.PX + q.PW, q.PY - 1, q.Scale)));
      }
      LayoutWriter.Create(ed, sh.No, p, ents, vpls);
    }
  }

  /// <summary>Lắp_xếp Xưởng: dàn xuống không gian mô hình theo tỉ lệ từng hộp;
  ///khối bị cắt được thay bằng khối nhẹ chỉ giữ phần trong đường cắt.</summary>
  public static List<string> RunModel(CadEditor ed, Project prj, Paper p, List<Sheet> sheets,
      List<Info> infos, Info ixInfo, string setName, out int left, out int moved) {
    var doc = ed.Doc;
    var names = new List<string>();
    left = moved = 0;
    var boxes = KcSheet.Boxes(ed);
    var pg = new List<Entity>();
    var arch = new List<Tuple<Entity, double, double>>();
    double top = double.MinValue, left0 = double.MaxValue;
    foreach (var e in doc.Entities) {
      if (OnPage(e)) { pg.Add(e); continue; }
      if (boxes.TryGetValue(e, out var b)) {
        arch.Add(Tuple.Create(e, (b[0] + b[2])/2, (b[1] + b[3])/2));
        top = Math.Max(top, b[3]); left0 = Math.Min(left0, b[0]);
      }
    }
    if (pg.Count > 0) ed.Delete(pg);
    if (arch.Count == 0) return names;
    // The strip is placed 100000 units above the highest archived box, so the new pages cannot
    // overlap the source drawing they are cut from.
    double y = top + 100000;                                // nằm trên bản vẽ nguồn
    var used = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
    int seq = 0;
    var lead = new List<Entity>();
    // The index page borrows the first sheet's scale, or 25 if there are no sheets, which matches
    // the default box scale in Collect.
    double K0 = sheets.Count > 0 ? SheetK(sheets[0]) : 25;
    string Bn(string bn) {                                  // tránh trùng tên khối
      if (!doc.BlockRecords.Contains(bn)) return bn;
      int n2 = 1; while (doc.BlockRecords.Contains(bn + "_" + n2)) n2++;
      return bn + "_" + n2;
    }
    // The loop starts at -1 so that the index page (ixInfo, which carries the list of all infos)
    // is laid out first. Each real sheet follows it in order.
    for (var i = -1; i < sheets.Count; i++) {
      Sheet sh = i < 0 ? null : sheets[i];
      Info inf = i < 0 ? ixInfo : infos[i];
      double K = i < 0 ? K0 : SheetK(sh);
      var blk = KcSheet.NewBlock(ed, Bn("VNM_TO_" + SafeName(inf.No)), KcCad.Emit(doc, Frame(p, inf, prj, i < 0 ? infos : null, setName)));
      lead.Add(KcSheet.Place(doc, blk, left0, y, K, KcSheet.SetTag("TOK", inf.No, inf.Title, p.Name, K)));
      names.Add(string.Format(IC, "{0}:{1:0.##},{2:0.##},{3:0.##},{4:0.##}:{5:0.##}|{6}",
        inf.No, left0, y, left0 + p.W*K, y + p.H*K, K, inf.Title));
      if (sh != null) {
        // nhiều tỉ lệ => ghi tỉ lệ mỗi hộp trên giấy
        bool dupScale = sh.Boxes.Select(q => q.Scale).Distinct().Count() > 1;
        foreach (var q in sh.Boxes) {
          // The ratio of the page scale to the box scale. For example, K=50 with a box at 1:25
          // gives s=2, so the box contents are enlarged twice to print at the same paper size as
          // the page.
          double s = K / q.Scale;
          double tx = left0 + q.PX*K, ty = y + q.PY*K;
          var hit = new List<Entity>();
          foreach (var it in arch) {
            // An entity is placed in at most one box, the first box in page order whose bounds
            // hold its centre. Later overlapping boxes do not take it again.
            if (used.Contains(it.Item1) || it.Item2 < q.X0 || it.Item2 > q.X1 || it.Item3 < q.Y0 || it.Item3 > q.Y1) continue;
            used.Add(it.Item1);
            hit.Add(it.Item1);
          }
          if (hit.Count > 0) {
            // When s is 1, a plain move is enough and skips the scaling transform.
            if (Math.Abs(s - 1) < 1e-12) ed.Move(hit, tx - q.X0, ty - q.Y0);
            else ed.Xform(hit, new Xf2() { Cos = 1, K = s, Bx = q.X0, By = q.Y0, Dx = tx - q.X0, Dy = ty - q.Y0 }, "Dàn trang");
            moved += hit.Count;
            foreach (var ins in hit.OfType<Insert>()) Lighten(ed, ins, ref seq);
          }
          if (dupScale) {
            string nm; do nm = "VNM_TL_" + (++seq).ToString("0000"); while (doc.BlockRecords.Contains(nm));
            var ins = CadEditor.InsertOf(KcSheet.NewBlock(ed, nm, KcCad.Emit(doc, ScaleNote(0, 0, q.Scale))));
            ins.InsertPoint = new XYZ(tx + q.PW*K, ty - K, 0); ins.XScale = ins.YScale = ins.ZScale = K;
            if (doc.Layers.TryGetValue("0", out var lr)) ins.Layer = lr;
            lead.Add(ins);
          }
        }
      }
      // Each page frame takes p.W*K of width, plus a gap of 30 paper units scaled by K, before the
      // next page starts.
      left0 += p.W * K + 30 * K;
    }
    // phần kiến trúc nằm ngoài mọi hộp => xóa
    var lf = arch.Where(it => !used.Contains(it.Item1)).Select(it => it.Item1).ToList();
    left = lf.Count;
    if (lf.Count > 0) ed.Delete(lf);
    if (lead.Count > 0) ed.AddEntities(lead, "Dàn trang shop");
    return names;
  }

  /// <summary>Hai khung bao (minX, minY, maxX, maxY) giao nhau.</summary>
  static bool Overlap(double[] a, double[] b) => a[0] <= b[2] && a[2] >= b[0] && a[1] <= b[3] && a[3] >= b[1];

  /// <summary>Khối đã cắt <i>nhẹ</i>: chỉ chép các đối tượng chạm khung của đường cắt sang khối mới rồi gán cho Insert (có hoàn tác).</summary>
  static void Lighten(CadEditor ed, Insert ins, ref int seq) {
    var b = XClip.DefPolygon(XClip.FilterOf(ins), ins.Block);
    var src = ins.Block;
    if (b == null || src == null) return;
    double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
    // The bounding box of the clip polygon, read from flat x,y pairs. A trailing odd value is
    // ignored.
    for (var k = 0; k + 1 < b.Length; k += 2) { mnx = Math.Min(mnx, b[k]); mny = Math.Min(mny, b[k+1]); mxx = Math.Max(mxx, b[k]); mxy = Math.Max(mxy, b[k+1]); }
    // The counter seq is shared with the scale-note blocks, so names keep rising within one
    // RunModel call. The loop skips any name already in use.
    string nm; do nm = "VNM_TRANG_" + (++seq).ToString("0000"); while (ed.Doc.BlockRecords.Contains(nm));
    var nb = new BlockRecord(nm);
    if (src.BlockEntity != null && nb.BlockEntity != null) nb.BlockEntity.BasePoint = src.BlockEntity.BasePoint;
    foreach (var e in src.Entities) {
      double[] bb;
      try { bb = KtDoors.EntBox(e); } catch { bb = null; }
      // Entities whose bounds cannot be computed are dropped, and so are those whose box does not
      // touch the clip box. Only a bounding-box test is made, so pieces that are partly outside
      // stay whole.
      if (bb == null || !Overlap(bb, [mnx, mny, mxx, mxy])) continue;
      Entity c;
      try { c = ed.CloneEntity(e); } catch { continue; }
      nb.Entities.Add(c);
    }
    var old = src;
    // The block record is added only if it is not already present. This lets a redo run the action
    // again without a duplicate name. Undo restores the original block on the insert.
    ed.RunFn("Khối nhẹ " + nm, () => { if (!ed.Doc.BlockRecords.Contains(nm)) ed.Doc.BlockRecords.Add(nb); DynBlock.InsBlock.SetValue(ins, nb); },
      () => DynBlock.InsBlock.SetValue(ins, old), [ins]);
  }
}
