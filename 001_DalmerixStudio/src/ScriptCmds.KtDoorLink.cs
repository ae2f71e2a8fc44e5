/*
 * Links door and window block references to wall outlines and keeps the wall cuts in step with
 * them. KtDoorBind picks a door and, if needed, collects an opening mapping from LinkConfigure. It
 * then picks a wall, stores the wall's handle in the door's KT_HOST data and rebuilds the affected
 * walls inside one editor Begin/End pair. KtDoorRefresh rebuilds every wall any door points to.
 * KtDoorShift slides or copies a linked door along the wall edge it sits on, and KtDoorLabels
 * restyles, hides, shows or rearranges door labels. Each command is an iterator: every yield
 * return poses a prompt, and the answer is read from c.R once the command resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
  // GCUA — liên kết cửa đặt sẵn / cửa sổ đặt sẵn (block động) với tường (schema: Kx.cs)
  static IEnumerable<Ask> KtDoorBind(ScriptCtx c)
  {
    yield return c.Pick("chọn block cửa đi / cửa sổ (cả block động)",
      e => e is Insert ? null : "Cần chọn block cửa");
    // A cancelled pick, or anything other than an Insert, ends the command before any edit.
    if (c.R.None || !(c.R.Ent is Insert d)) yield break;
    // A non-null measurement skips the configuration form; it is used again below for AutoTag.
    var mm = KtDoors.Measure(d, out _);
    ScriptCmds.LinkMap configured = null;
    // True for a dynamic block or for any insert without KT_OPENING data; together with mm == null
    // this decides whether the form is shown.
    var realBlock = DynBlock.Definition(d) != null || !Kx.Has(d, "KT_OPENING");
    // cửa tạo bởi CUA / cửa kéo tu đã tự kèm ô mở: GCUA chỉ gán/bỏ tường, bỏ hỏi cấu hình
    if (mm == null && realBlock) {
      // Null means the form was cancelled.
      configured = LinkConfigure(d);
      if (configured == null) {
        c.Note("GCUA: thôi.");
        yield break;
      }
      // An enabled mapping with a zero manual width, for example, stops here before anything is
      // written.
      if (configured.Enabled && (configured.Width <= 0 || configured.Depth <= 0)) {
        c.Note("GCUA: rộng và dày ô mở phải lớn hơn 0.");
        yield break;
      }
      if (!configured.Enabled) {
      // chọn NO hoặc nhấn GCUA liên kết: bỏ hoàn toàn liên kết và cắt tường
        if (Kx.Has(d, "KT_HOST")) {
          // The old host must be looked up before KT_HOST is removed, or its wall could not be
          // found to rebuild without the cut.
          var old = HostSource(c.Doc, d);
          c.Ed.Begin("Bỏ liên kết cửa");
          try {
            c.Ed.EditProps(new[]{d}, x => Kx.Remove(x, "KT_HOST"), "Bỏ liên kết cửa");
            if (old != null) KtEdit.RebuildHosts(c.Ed, new List<ulong>{old.Handle});
          }
          finally { c.Ed.End(); }
        }
        c.Note("GCUA: đã bỏ liên kết cắt tường của block.");
        yield break;
      }
    }
    yield return c.Pick("chọn đường bao tường KT cần liên kết",
      e => KtModel.IsWall(e) ? null : "Cần chọn tường KT (KT-TUONG / lõi KT-HATCH)");
    if (c.R.None || c.R.Ent == null) yield break;
    var ent = c.R.Ent;
    // Captured before KT_HOST is overwritten, so the wall the door leaves can be rebuilt as well.
    var priorSource = HostSource(c.Doc, d);
    c.Ed.Begin("Gán cửa vào tường");
    try {
      if (configured != null) c.Ed.EditProps(new[]{d}, x => configured.Apply((Insert)x), "Ánh xạ ô mở");
      // The footprint is auto-tagged only when it is marked KT_AUTOFOOT or has no KT_OPENING, so a
      // mapped opening is not replaced.
      if (mm != null && (Kx.Has(d, "KT_AUTOFOOT") || !Kx.Has(d, "KT_OPENING")))
        c.Ed.EditProps(new[]{d}, x => KtDoors.AutoTag((Insert)x, mm), "Dấu chân cửa");
      var src = KtDoors.Source(c.Ed, ent, out var msg);
      // A yield break inside the try still runs the finally block, so End is called on this path
      // too.
      if (src == null) { c.Note("GCUA: " + msg); yield break; }
      c.Ed.EditProps(new[]{d}, x => Kx.Set(x, "KT_HOST", src.Handle), "Gán tường");
      var affected = new List<ulong>{src.Handle};
      // The old wall is added only when it differs from the new one, so no wall is rebuilt twice.
      if (priorSource != null && priorSource.Handle != src.Handle) affected.Add(priorSource.Handle);
      var changed = KtEdit.RebuildHosts(c.Ed, affected);
      c.Note("Đã gán cửa vào tường, dựng lại " + changed + " tường" + (priorSource != null && priorSource.Handle != src.Handle ? " (cả tường cũ)" : "") + ".");
    }
    finally { c.Ed.End(); }
  }

  /// <summary>
  /// Computes defaults for the opening form, shows it and returns the resulting LinkMap, or null on
  /// cancel; all lengths are in block units.
  /// </summary>
  static LinkMap LinkConfigure(Insert d)
  {
    var sourceSx = Math.Abs(d.XScale);
    var sourceSy = Math.Abs(d.YScale);
    // A near-zero scale becomes 1, so the divisions in liner and in the defaults never divide by
    // zero.
    if (sourceSx <= 1e-9) sourceSx = 1;
    if (sourceSy <= 1e-9) sourceSy = 1;
    var def = DynBlock.Definition(d);
    var blockName = def?.Name ?? d.Block?.Name ?? "";
    var props = new List<DynBlock.Prop>();
    try {
      // Only linear dynamic properties with a positive value are offered as width parameters; a
      // failure leaves the list empty.
      if (def != null) props = DynBlock.Props(d).Where(p =>
        p.Kind == DynBlock.PropKind.Linear && p.Value > 0).ToList();
    } catch {
      // marker cũ / áo Dyn chưa phản chiếu: vẫn cho nhập ô mở thủ công bên dưới
    }
    // Index 0 is manual entry, so choices[k] for k > 0 is props[k-1].
    var choices = new List<string>{ "Nhập rộng thủ công" };
    choices.AddRange(props.Select(p => p.Name));
    // Converts a parameter to block units, e.g. a value of 1800 with XScale 2 gives 900; an
    // unknown name gives 0.
    Func<string,double> liner = n =>
      { var p = props.FirstOrDefault(x => x.Name == n); return p == null ? 0 : p.Value / sourceSx; };
    var savedOpening = Kx.Values(d, "KT_OPENING").OfType<double>().ToList();
    var savedFoot = Kx.Values(d, "KT_FOOT").OfType<double>().ToList();
    // Saved KT_OPENING is used only when it has exactly three doubles (elements 1 and 2 are width
    // and depth); otherwise the defaults are 900/sx and 200/sy, e.g. 1800 for XScale 0.5.
    var width = savedOpening.Count == 3 ? savedOpening[1] : 900.0 / sourceSx;
    var depth = savedOpening.Count == 3 ? savedOpening[2] : 200.0 / sourceSy;
    var x = savedFoot.Count > 0 ? savedFoot[0] : 0;
    var y = savedFoot.Count > 1 ? savedFoot[1] : 0;
    var rot = savedFoot.Count > 2 ? savedFoot[2] : 0;
    var extra = Kx.Values(d, "KT_DYNADD").OfType<double>().FirstOrDefault();
    var choice = 0;
    bool noMemory = false;
    // The KnownLink entry applies only when nothing is saved and both named parameters resolve to
    // positive values. Width is Item1's value plus Item2, and y = -depth/2 centres the opening on
    // the local X axis.
    if (savedOpening.Count != 3 && KnownLink.TryGetValue(blockName, out var known) &&
        liner(known.Item1) > 0 && liner(known.Item3) > 0) {
      extra = known.Item2;
      width = liner(known.Item1) + extra;
      depth = liner(known.Item3);
      x = 0;
      y = -depth / 2;
      rot = 0;
      // If the name is missing from choices, IndexOf returns -1, which clamps to manual entry.
      choice = Math.Max(0, choices.IndexOf(known.Item1));
      noMemory = true;
    }
    var property = Kx.Values(d, "KT_DYNWIDTH").OfType<string>().FirstOrDefault();
    // A saved KT_DYNWIDTH overrides the choice only when it names an offered parameter, meaning an
    // index above 0.
    if (!string.IsNullOrEmpty(property) && choices.IndexOf(property) > 0) {
      choice = choices.IndexOf(property);
      noMemory = true;
    }
    // Form key per block name and scale: non-alphanumerics become underscores and the scales use
    // invariant culture, e.g. block "Door A" at scale 1,1 gives "ktlink_Door_A_1_1".
    var key = "ktlink_" + new string(blockName.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()) +
      "_" + sourceSx.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
      "_" + sourceSy.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    SimpleForm.NoMemOnce = noMemory;
    var values = SimpleForm.Ask("Lorlefen - Liên kết cửa / block động với tường: " + blockName, key, new[]{
      SimpleForm.Field.Pick("enabled", "Liên kết cắt tường — tự cập nhật", 0, new[]{ "Có", "Không (bỏ liên kết)" }),
      SimpleForm.Field.Pick("property", "Tham số RỘNG Ô MỞ của block động", choice, choices.ToArray()),
      SimpleForm.Field.Num("width", "Rộng ô mở thủ công (đơn vị block)", width),
      SimpleForm.Field.Num("extra", "Cộng thêm rộng khung (đơn vị block)", extra),
      SimpleForm.Field.Num("depth", "Dày tường (đơn vị block)", depth),
      SimpleForm.Field.Num("x", "Điểm đầu ô mở X cục bộ", x),
      SimpleForm.Field.Num("y", "Tim ô mở Y cục bộ", y),
      SimpleForm.Field.Num("rotation", "Góc ô mở so với block (độ)", rot)
    }, "Chọn đúng tham số RỘNG ô mở (không chọn chiều cao cửa): rộng ô mở = tham số + cộng thêm khung, tự đổi theo khi sửa block động. Không chọn tham số: dùng ô Rộng thủ công. Ô mở chạy từ X dọc trục X cục bộ (quay theo góc), tim tại Y. CNCUA để cập nhật lại.");
    // Null is passed up; KtDoorBind then notes the cancel and stops.
    if (values == null) return null;
    // Pick index 0 is the "Có" (yes) option.
    var map = new LinkMap {
      Enabled = values.I("enabled") == 0,
      Width = values.N("width", 0),
      Extra = values.N("extra", 0),
      Depth = values.N("depth", 0),
      X = values.N("x", 0),
      Y = values.N("y", 0),
      Rot = values.N("rotation", 0)
    };
    var selected = values.I("property");
    // The bounds check keeps an out-of-range index from throwing; anything outside the range means
    // manual entry.
    map.Prop = selected > 0 && selected < choices.Count ? choices[selected] : "";
    // With a parameter chosen, the manual width is discarded in favour of parameter/sx plus the
    // frame extra.
    if (map.Prop != "") map.Width = liner(map.Prop) + map.Extra;
    return map;
  }

  // CNCUA — dựng lại mọi tường đang có ít nhất một cửa / cửa sổ KT được gán host
  static IEnumerable<Ask> KtDoorRefresh(ScriptCtx c)
  {
    // Collects distinct non-zero KT_HOST handles from all inserts; a handle of 0 counts as
    // unlinked.
    var hosts = c.Doc.Entities.Where(e => e is Insert && Kx.Has(e, "KT_HOST"))
      .Select(e => Kx.Handle(e, "KT_HOST")).Where(h => h != 0).Distinct().ToList();
    if (hosts.Count == 0) { c.Note("Chưa có cửa nào liên kết tường (CUA / GCUA)."); yield break; }
    c.Ed.Begin("Cập nhật tường có cửa");
    int changed;
    // The count returned can be lower than hosts.Count, which is why the note prints both.
    try { changed = KtEdit.RebuildHosts(c.Ed, hosts); } finally { c.Ed.End(); }
    c.Note("Đã dựng lại " + changed + " / " + hosts.Count + " tường có cửa.");
  }

  /// <summary>
  /// s is [x0,y0,x1,y1]; this returns the signed distance along the segment of the point's
  /// projection, from 0 at the start to len at the end, e.g. s=(0,0,10,0) with point (3,4) gives 3.
  /// A zero-length segment divides by zero.
  /// </summary>
  static double SegParam(double[] s, double x, double y) {
    var len = Math.Sqrt((s[2]-s[0])*(s[2]-s[0]) + (s[3]-s[1])*(s[3]-s[1]));
    return ((x-s[0])*(s[2]-s[0]) + (y-s[1])*(s[3]-s[1])) / len;
  }

  /// <summary>
  /// Unsigned perpendicular distance, taken as the cross product over the length; with the example
  /// above it gives 4.
  /// </summary>
  static double SegOff(double[] s, double x, double y) {
    var len = Math.Sqrt((s[2]-s[0])*(s[2]-s[0]) + (s[3]-s[1])*(s[3]-s[1]));
    return Math.Abs((x-s[0])*(s[3]-s[1]) - (y-s[1])*(s[2]-s[0])) / len;
  }

  static IEnumerable<Ask> KtDoorShift(ScriptCtx c)
  {
    yield return c.Pick("chọn cửa đã liên kết tường",
      e => e is Insert && HostSource(c.Doc,e) != null ? null : "Chọn block cửa đã liên kết tường (CUA hoặc GCUA)");
    if (c.R.None || !(c.R.Ent is Insert d)) yield break;
    var src = HostSource(c.Doc, d);
    yield return c.Key("thao tác [D = dời / C = chép]", "D C", "D");
    if (c.R.None) yield break;
    var copy = c.R.Is("C");
    yield return c.Key("định vị [G = cách đầu mép tường (góc) / X = dịch một khoảng]", "G X", "G");
    if (c.R.None) yield break;
    // Any answer other than X selects corner mode.
    var corner = !c.R.Is("X");
    yield return c.Number(corner ? "khoảng cách từ góc đến mép ô chờ (mm)" : "khoảng dịch dọc tường (mm)", c.Mem("dist", 100));
    if (c.R.None) yield break;
    var dist = c.R.Num;
    c.SetMem("dist", dist);
    yield return c.Point(corner ? "bấm điểm gần GÓC lấy làm gốc đo, ở phía mặt tường cần đo" : "bấm điểm về PHÍA cần dịch tới");
    if (c.R.None) yield break;
    var bx = c.R.X;
    var by = c.R.Y;
    // Footprint corners: corners 0→1 give the door's direction, corners 0→3 give openLen, and the
    // midpoint of corners 0 and 2 is the centre.
    var blk = KtEdit.Footprint(d, 0, out var why);
    if (blk == null) { c.Note("DCUA: " + why); yield break; }
    var blkAng = Math.Atan2(blk[3]-blk[1], blk[2]-blk[0]);
    var openLen = Math.Sqrt((blk[6]-blk[0])*(blk[6]-blk[0]) + (blk[7]-blk[1])*(blk[7]-blk[1]));
    var midX = (blk[0]+blk[4]) / 2;
    var midY = (blk[1]+blk[5]) / 2;
    double[] chosen = null;
    var bestOff = double.MaxValue;
    // Each loop is a flat x,y array, and j wraps around to close it.
    foreach (var hostLoop in KtEdit.Loops(src)) {
      var np = hostLoop.Length / 2;
      for (var i = 0; i < np; i++) {
        var j = (i+1) % np;
        var s = new[]{hostLoop[2*i], hostLoop[2*i+1], hostLoop[2*j], hostLoop[2*j+1]};
        var sLen = Math.Sqrt((s[2]-s[0])*(s[2]-s[0]) + (s[3]-s[1])*(s[3]-s[1]));
        if (sLen <= 1e-6) continue;
        var ang = Math.Atan2(s[3]-s[1], s[2]-s[0]);
        // Only edges parallel to the door pass, in either direction, since the sine of a 180°
        // difference is also 0.
        if (Math.Abs(Math.Sin(ang - blkAng)) >= 1e-6) continue;
        // The edge must lie within openLen of the door centre, and the centre must project
        // strictly inside it; of the edges left, the one nearest the clicked point wins, so the
        // click picks the wall face.
        if (SegOff(s, midX, midY) > openLen) continue;
        var t = SegParam(s, midX, midY);
        if (t <= 0 || t >= sLen) continue;
        var off = SegOff(s, bx, by);
        if (off < bestOff) { bestOff = off; chosen = s; }
      }
    }
    if (chosen == null) { c.Note("DCUA: không tìm thấy mép tường song song với cửa trên nguồn tường."); yield break; }
    var wallLen = Math.Sqrt((chosen[2]-chosen[0])*(chosen[2]-chosen[0]) + (chosen[3]-chosen[1])*(chosen[3]-chosen[1]));
    var wallAng = Math.Atan2(chosen[3]-chosen[1], chosen[2]-chosen[0]);
    // The old opening's extent along the edge comes from projecting footprint corners 0 and 1.
    var oldLo = Math.Min(SegParam(chosen, blk[0], blk[1]), SegParam(chosen, blk[2], blk[3]));
    var oldHi = Math.Max(SegParam(chosen, blk[0], blk[1]), SegParam(chosen, blk[2], blk[3]));
    var openWidth = oldHi - oldLo;
    var inSide = SegParam(chosen, bx, by);
    var oldCenter = (oldLo + oldHi) / 2;
    // With wallLen 5000, width 900 and dist 100, corner mode gives 100 for a click before the
    // centre and 4000 after it. Shift mode with oldLo 1200 and dist 300 gives 900 or 1500.
    var target = corner
      ? (inSide < oldCenter ? dist : wallLen - dist - openWidth)
      : oldLo + (inSide < oldCenter ? -dist : dist);
    // The whole opening must stay at least JoinTol inside both ends of the edge.
    if (target < JoinTol || target + openWidth > wallLen - JoinTol) { c.Note("DCUA: vị trí mới làm ô cửa vượt đầu đoạn / góc tường. Giảm khoảng cách hoặc chọn phía khác."); yield break; }
    // In move mode the door itself is skipped because it leaves its place; in copy mode it stays,
    // so it counts as an obstacle.
    foreach (var other in c.Doc.Entities.OfType<Insert>().Where(e => Kx.Handle(e, "KT_HOST") == src.Handle && (copy || !ReferenceEquals(e, d))).ToList()) {
      var q = KtEdit.Footprint(other, 0, out _);
      if (q == null) continue;
      var qLo = Math.Min(SegParam(chosen, q[0], q[1]), SegParam(chosen, q[2], q[3]));
      var qHi = Math.Max(SegParam(chosen, q[0], q[1]), SegParam(chosen, q[2], q[3]));
      // Another door counts only when its centre lies near this edge and the two spans overlap by
      // more than JoinTol.
      if (SegOff(chosen, (q[0]+q[4])/2, (q[1]+q[5])/2) <= openLen &&
          Math.Max(target, qLo) + JoinTol < Math.Min(target + openWidth, qHi)) { c.Note("DCUA: vị trí mới chồng lên một ô cửa khác trên cùng tường."); yield break; }
    }
    // Displacement runs along the edge direction by target - oldLo.
    var dx = Math.Cos(wallAng) * (target - oldLo);
    var dy = Math.Sin(wallAng) * (target - oldLo);
    c.Ed.Begin(copy ? "Chép cửa theo tường" : "Dời cửa theo tường");
    try {
      var mover = d;
      if (copy) {
        mover = c.Ed.Copy(new[]{d}, dx, dy).OfType<Insert>().FirstOrDefault();
        if (mover == null) { c.Note("DCUA: " + c.Ed.LastNote); yield break; }
      } else c.Ed.Move(new List<Entity>{d}, dx, dy);
      // The host is rebuilt first, then the moved or copied door's label is synced.
      KtEdit.RebuildHosts(c.Ed, new[]{src.Handle});
      KtDoors.LabelSync(c.Ed, mover, true);
    }
    finally { c.Ed.End(); }
    c.Note(copy ? "Đã chép cửa và cắt lại tường." : "Đã dời cửa và cắt lại tường.");
  }

  static IEnumerable<Ask> KtDoorLabels(ScriptCtx c)
  {
    yield return c.Key("nhãn cửa [H = hiện / A = ẩn / X = xếp lại chỗ đặt (né nhãn khác, nhãn phòng, đồ đạc) / K = kiểu nhãn (đủ / chỉ mã)]", "H A X K", "A");
    if (c.R.None) yield break;
    if (c.R.Is("K")) {
      var cur = KtDoors.TagStyle(c.Doc);
      // The current stored style picks the default key: MA→M, VONG→V, anything else→D.
      yield return c.Key("kiểu nhãn cửa [D = mã + rộng X cao (D1 900X2200) / M = chỉ mã (D1 — kích thước trong bảng thống kê cửa) / V = mã trong vòng tròn (chuẩn HSKT)]", "D M V", cur == "MA" ? "M" : cur == "VONG" ? "V" : "D");
      if (c.R.None) yield break;
      var masOnly = c.R.Is("M") || c.R.Is("V");
      var style = c.R.Is("V") ? "VONG" : c.R.Is("M") ? "MA" : "DU";
      var rewritten = 0;
      c.Ed.Begin("Kiểu nhãn cửa");
      try {
        // The style record is written before any label is resynced.
        KtPutRootRecord(c.Ed, "DALMERIX_NHANCUA", 1, style, "Kiểu nhãn cửa");
        var all = c.Doc.Entities.Where(IsKtDoor).OfType<Insert>().ToList();
        // Every KT door is synced twice, but only first-pass syncs with a non-null result are
        // counted.
        for (var pass = 0; pass < 2; pass++)
          foreach (var door in all) if (KtDoors.LabelSync(c.Ed, door, true) != null && pass == 0) rewritten++;
      }
      finally { c.Ed.End(); }
      c.Note(string.Format(masOnly
        ? "Nhãn cửa chỉ ghi mã — đã viết lại {0} nhãn (kích thước xem bảng thống kê cửa BCUA / TKCUA)."
        : "Nhãn cửa ghi mã + rộng X cao — đã viết lại {0} nhãn.", rewritten));
      yield break;
    }
    var show = c.R.Is("H");
    var arrange = c.R.Is("X");
    yield return c.Key("phạm vi [C = chọn / T = tất cả]", "C T", "C");
    if (c.R.None) yield break;
    List<Entity> doors;
    if (c.R.Is("T")) doors = c.Doc.Entities.Where(IsKtDoor).ToList();
    else {
      yield return c.Select("chọn các cửa cần ẩn / hiện nhãn rồi Enter");
      // A null selection is treated as empty.
      doors = (c.R.Sel ?? new List<Entity>()).Where(IsKtDoor).ToList();
    }
    if (doors.Count == 0) { c.Note("Không có cửa KT nào trong phạm vi."); yield break;}
    if (arrange) {
      var moved = 0;
      c.Ed.Begin("Xếp lại nhãn cửa");
      try {
        for (var pass = 0; pass < 2; pass++)
          foreach (var d in doors.OfType<Insert>()) if (KtDoors.LabelSync(c.Ed, d, true) != null && pass == 0) moved++;
      }
      finally { c.Ed.End(); }
      c.Note("Đã xếp lại " + moved + " nhãn cửa (né nhãn cửa khác, nhãn phòng, chữ, DIM, ký hiệu cao độ, đồ đạc, tường ngang; cửa sổ ưu tiên phía ngoài nhà).");
      yield break;
    }
    var owned = new HashSet<ulong>(doors.Select(e => e.Handle));
    // Labels are texts or circles whose KT_DOOR_LABEL handle points to one of the chosen doors.
    var tags = c.Doc.Entities.Where(t => (t is TextEntity || t is Circle) && owned.Contains(Kx.Handle(t, "KT_DOOR_LABEL"))).ToList();
    // A single label on a locked layer aborts the command before any visibility change.
    if (tags.Any(t => t.Layer != null && (t.Layer.Flags & LayerFlags.Locked) != 0)) {
      c.Note("Lớp nhãn cửa đang khóa."); yield break;
    }
    var changed = c.Ed.EditProps(tags, t => t.IsInvisible = !show, show ? "Hiện nhãn cửa" : "Ẩn nhãn cửa");
    // The extra parts of each text label get the same visibility as the label.
    var parts = tags.OfType<TextEntity>().SelectMany(t => KtDoors.TagParts(c.Doc, t)).ToList();
    if (parts.Count > 0) c.Ed.EditProps(parts, e => e.IsInvisible = !show, "Ký hiệu cửa");
    c.Note("Đã " + (show ? "hiện" : "ẩn") + " " + changed + " nhãn cửa. Dữ liệu khối lượng giữ nguyên.");
  }
  /// <summary>
  /// Width is footprint edge 0→1 rounded half away from zero (899.5 → 900); without a footprint it
  /// falls back to KT_DOOR element 1 if that is a double, else 0. The type is KT_DOOR element 4
  /// when it is a non-empty string, else it is decided by the KT-CUA-SO layer.
  /// </summary>
  static Tuple<string,double> DoorInfo(Insert d)
  {
    var dyn = Kx.Values(d,"KT_DOOR"); var b = ""; var loop = KtEdit.Footprint(d,0,out b);
    var width = loop != null ? Math.Round(Math.Sqrt((loop[2]-loop[0])*(loop[2]-loop[0]) + (loop[3]-loop[1])*(loop[3]-loop[1])), MidpointRounding.AwayFromZero)
      : (dyn.Count >= 2 && dyn[1] is double w ? w : 0);
    var type = dyn.Count >= 5 && dyn[4] is string ty && ty != "" ? ty
      : (d.Layer != null && d.Layer.Name.Equals("KT-CUA-SO", StringComparison.OrdinalIgnoreCase) ? "CUA SO" : "CUA DI");
    return Tuple.Create(type, width);
  }
}
