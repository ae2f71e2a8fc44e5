/*
 * These are the script commands for the structure module. They join strip-footing and beam
 * outlines, draw quick foundation and beam plans anchored at a picked grid origin, manage storeys,
 * and add, edit or delete items and project settings through typed "name=value" lines. Each
 * command handler is an iterator of Ask prompts: it yields a prompt and reads the answer from c.R
 * once the caller resumes it. Most handlers open the project with KcCad.Open, change it, save it
 * with KcCad.Save and report a single note. NpSheets lays out A3 sheets for either the
 * electrical/plumbing set (dn) or the architecture-plus-permit set, and writes its fixed choices
 * back into the project's string settings.
 */
namespace Dalmerix.Studio;

using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using Cmds     = TorvoLia.Cmds;
using Acad     = TorvoLia.Acad;
using Defs     = TorvoLia.Defs;
using Views    = TorvoLia.Views;
using Calc     = TorvoLia.Calc;
using Project  = TorvoLia.Project;
using Mong     = TorvoLia.Mong;
using Storeys    = TorvoLia.Storeys;
using Storey     = TorvoLia.Storey;
using Ctx        = TorvoLia.Ctx;
using Paper      = TorvoLia.Paper;
using Sheet      = TorvoLia.Sheet;
using SheetBox   = TorvoLia.SheetBox;
using SheetCmds  = TorvoLia.SheetCmds;
using SheetPacker = TorvoLia.SheetPacker;

public static partial class ScriptCmds {
  /// <summary>Shared script-command sheet arrangement: orientation, paper
  /// ladder, width classes and DTRxx ordering together. Index sheets can speak
  /// their own serial prefix; drawing prefixes stay drawing numbering.</summary>
  private static string NpSheets(ScriptCtx c, Project prj, bool dn, string prefix) {
    // Any exception becomes a returned message prefixed DTRDN or DTRKT instead of propagating to
    // the caller.
    try {
      var opt = SheetCmds.Load(prj, true, dn);
      // These values replace whatever SheetCmds.Load read: A3 paper, model space, dense packing,
      // and numbering that starts at 1.
      opt.Paper = "A3"; opt.Prefix = prefix; opt.Model = true; opt.Dense = true; opt.Start = 1;
      if (!dn) opt.IndexHead = "DANH MỤC BẢN VẼ XIN PHÉP XÂY DỰNG";
      var paper = SheetCmds.DesignPaper(opt);
      var kh = new List<string>();
      // The out parameters overwrite the paper returned by DesignPaper with the main and alternate
      // papers split from opt.Paper.
      Paper alt = null; Paper.StripPair(opt.Paper, out paper, out alt);
      // PermitOrder is static state, so the finally resets it even when Collect throws; otherwise
      // later calls would inherit permit ordering.
      KtSheetArch.PermitOrder = !dn;
      List<SheetBox> boxes;
      // Only the permit set passes the two papers to Collect; the dn set passes null for both.
      try { boxes = KtSheetArch.Collect(c.Ed, prj, opt, kh, !dn ? paper : null, !dn ? alt : null); }
      finally { KtSheetArch.PermitOrder = false; }
      // With nothing to lay out, the method returns before anything is rendered or saved.
      if (boxes.Count == 0) return (dn ? "DTRDN" : "DTRKT") + ": không có hình để dàn trang";
      var pool = new List<string>(kh);
      List<Sheet> sheets;
      if (!dn) foreach (var x in boxes) x.Plan = false;
      // The permit set lets PackOriented choose between paper and alt for each sheet, while the dn
      // set packs everything onto the single paper.
      sheets = !dn
        ? SheetPacker.PackOriented(boxes, paper, alt, pool, 1000)
        : SheetPacker.Pack(boxes, paper, pool, true, 1000, false, false);
      SheetFit.Fit(sheets, paper, alt, paper);
      for (int i = 0; i < sheets.Count; i++) {
        // Sheets are numbered from prefix plus two padded digits. With prefix "KT" and Start 1,
        // sheet index 0 gets "KT01" and index 11 gets "KT12".
        sheets[i].No = opt.Prefix + (opt.Start + i).ToString("00");
        sheets[i].Title = KtSheetArch.TitleOf(sheets[i]);
      }
      var report = new List<string>();
      KcSheet.RunModel(c.Ed, prj, opt, paper, sheets, report);
      // Remember the script's own choices for the next run.
      prj.S[opt.K("Paper")] = opt.Paper; prj.S[opt.K("Prefix")] = opt.Prefix;
      prj.S[opt.K("Model")] = "1"; prj.S[opt.K("Dense")] = "1";
      KcCad.Save(c.Ed, prj);
      // A sheet counts as portrait when its paper height exceeds its width; sheets with no paper
      // are not counted.
      int rot = sheets.Count(s => s.Paper != null && s.Paper.H > s.Paper.W);
      return (dn ? "Điện nước" : "Kiến trúc + xin phép") + ": " + sheets.Count + " tờ A3"
        + (rot > 0 ? " (" + rot + " tờ đứng)" : "") + " (" + boxes.Count + " hình)";
    } catch (System.Exception ex) { return ((dn ? "DTRDN" : "DTRKT") + ": lỗi " + ex.Message); }
  }

  /// <summary>
  /// Registers six plan and storey commands, then the architectural storey commands through
  /// RegKcStoreyArch.
  /// </summary>
  static void RegKcPlan() {
    Reg("GMB", "GIAO MÓNG BĂNG", "GMB", KcStripJoin);
    Reg("GDA", "GIAO DẦM", "GDA", KcBeamJoin);
    Reg("MBM", "MẶT BẰNG MÓNG", "MBM", KcQuickPlan);
    Reg("MBD", "MẶT BẰNG DẦM", "MBD", KcBeamPlan);
    Reg("TANG", "QUẢN LÝ TẦNG", "TANG", KcStoreys);
    Reg("CNTANG", "CẬP NHẬT TẦNG", "CNTANG", KcStoreyUpdate);
    RegKcStoreyArch();
  }
  static IEnumerable<Ask> KcStripJoin(ScriptCtx c) {
    var prj = KcCad.Open(c.Ed);
    // Ctx.Mode(false) covers only the outline redraw; n is the number of segments drawn, and zero
    // gives the hint to place strips first.
    int n; using (Ctx.Mode(false)) n = KcCad.StripOutline(c.Ed, prj);
    c.Note(n > 0
      ? "Đã vẽ lại đường bao móng băng (" + n + " đoạn nét), các chỗ giao nhau đã được cắt."
      : "Chưa có đoạn móng băng nào trên bản vẽ (MBA / MBM).");
    yield break;
  }
  static IEnumerable<Ask> KcBeamJoin(ScriptCtx c) {
    var prj = KcCad.Open(c.Ed);
    string result;
    // Block sync, beam outline and model build all run inside one Ctx.Mode(true) scope, with
    // blocks synced before the outline is redrawn.
    using (Ctx.Mode(true)) {
      KcCad.SyncBlocks(c.Ed, prj);
      int n = KcCad.BeamOutline(c.Ed, prj);
      result = n > 0
        ? "Đã vẽ lại đường bao dầm (" + n + " đoạn nét), đã cắt chỗ giao nhau và chỗ cột."
        : "Chưa có dầm nào trên bản vẽ (DD / MBD).";
      var qm = KcCad.BuildModel(c.Doc, prj, true, null);
      // Concrete is divided by 1e9 and formwork by 1e6 for the m3 and m2 message; for example,
      // Concrete 2.5e9 is shown as "2.500 m3".
      if (qm.BJoin != null)
        result += " Giao nhau dầm: " + qm.BJoin.Count + " chỗ — trừ bê tông " + (qm.BJoin.Concrete / 1e9).ToString("0.000") +
          " m3, ván khuôn " + (qm.BJoin.Form / 1e6).ToString("0.00") + " m2 (tự trừ khi xuất khối lượng KLD).";
    }
    c.Note(result);
    yield break;
  }

  /// <summary>One anchor pick shared by both quick-plan commands: the grid
  /// preview rides the cursor, Enter repeats the last pick.</summary>
  static IEnumerable<Ask> KcOrigin(ScriptCtx c, Project prj, string xs, string ys,
      Action<double, double> got) {
    // The Enter hint appears only when the project already stores an origin.
    var ask = c.Point("vị trí giao trục " + Views.AxisNum(0) + "-" + Views.AxisChu(0) +
      (prj.HasOrigin ? " (Enter = điểm đã dùng lần trước)" : ""));
    double[] xa = Views.ParseSp(xs), ya = Views.ParseSp(ys);
    // The grid preview is built once at 0,0, and the rubber callback shifts every line by the
    // cursor. A line from (0,0) to (0,6000) with the cursor at (100,200) is drawn from (100,200)
    // to (100,6200).
    if (xa.Length > 0 || ya.Length > 0) {
      var shown = KcCad.Emit(c.Doc, Views.Grid(xa, ya, Views.GridExt(prj)), 0, 0, null, null).OfType<Line>().ToList();
      ask.Rubber = (x, y) => shown.Select(e => Seg.Line(e.StartPoint.X + x, e.StartPoint.Y + y,
        e.EndPoint.X + x, e.EndPoint.Y + y)).ToList();
    }
    yield return ask;
    // got runs with the picked point, or with the stored origin on Enter. If neither exists it is
    // not called, so the caller's ok flag stays false.
    if (!c.R.None) got(c.R.X, c.R.Y);
    else if (prj.HasOrigin) got(prj.OriginX, prj.OriginY);
  }
  static IEnumerable<Ask> KcQuickPlan(ScriptCtx c) {
    // Without a UI the command ends before the project is opened.
    if (!Dlg.HasUi) { c.Note("Hộp vẽ nhanh mặt bằng móng cần giao diện"); yield break; }
    var prj = KcCad.Open(c.Ed);
    var form = new QuickPlanForm(prj);
    if (!Dlg.ShowModal(form).GetValueOrDefault()) yield break;
    double ax = 0, ay = 0; bool ok = false;
    // KcOrigin's prompts are forwarded as they come, and the callback captures the anchor and sets
    // ok.
    foreach (var ask in KcOrigin(c, prj, form.Opt.Xs, form.Opt.Ys, (x, y) => { ax = x; ay = y; ok = true; })) yield return ask;
    if (!ok) yield break;
    string result;
    // Any failure inside QuickPlan is turned into a note instead of ending the script with an
    // error.
    try { result = KcCad.QuickPlan(c.Ed, prj, form.Opt, ax, ay); }
    catch (Exception e) { result = "Lỗi MBM: " + e.Message; }
    c.Note(result);
  }
  static IEnumerable<Ask> KcBeamPlan(ScriptCtx c) {
    if (!Dlg.HasUi) { c.Note("Hộp vẽ nhanh mặt bằng dầm cần giao diện"); yield break; }
    var prj = KcCad.Open(c.Ed);
    // When the project has no beam item, one is created under the next free "dam" name and saved
    // before the dialog opens.
    if (!prj.Items.Any(i => Defs.IsBeam(i.Type))) {     // MBD needs at least one beam
      prj.Items.Add(Project.NewItem("dam", prj.NextName("dam")));
      KcCad.Save(c.Ed, prj);
    }
    var form = new BeamPlanForm(prj);
    // The command stops if the dialog is cancelled or returns no options.
    if (!Dlg.ShowModal(form).GetValueOrDefault() || form.Opt == null) yield break;
    double ax = 0, ay = 0; bool ok = false;
    foreach (var ask in KcOrigin(c, prj, form.Opt.Xs, form.Opt.Ys, (x, y) => { ax = x; ay = y; ok = true; })) yield return ask;
    if (!ok) yield break;
    string result;
    try { result = KcCad.BeamPlan(c.Ed, prj, form.Opt, ax, ay); }
    catch (Exception e) { result = "Lỗi MBD: " + e.Message; }
    c.Note(result);
  }
  static IEnumerable<Ask> KcStoreys(ScriptCtx c) => KcStoreys(c, false);
  static IEnumerable<Ask> KcStoreys(ScriptCtx c, bool arch) {
    if (!Dlg.HasUi) { c.Note("Hộp quản lý tầng cần giao diện"); yield break; }
    var prj = KcCad.Open(c.Ed);
    // The dialog edits clones of the storeys; only Storeys.Set at the end writes them back. before
    // keeps the stored list for the later comparisons.
    var list = Storeys.Get(prj).Select(t => t.Clone()).ToList();
    bool changed = false; int sel = 0;
    var before = Storeys.Get(prj);
    Func<List<Storey>, Storey, Storey, bool, int> copy =
      (l, s, d, all) => KcCad.CopyStorey(c.Ed, prj, l, s, d, all);
    // The dialog reopens after each region pick and keeps the list, the changed flag and the
    // selection. A close without a pick ends the loop, and with no change nothing is saved.
    while (true) {
      var form = new KcStoreyForm(list, copy, changed, sel, arch);
      Dlg.ShowModal(form);
      list = form.List; changed = form.Changed;
      if (form.PickFor == null) {
        if (changed) break;
        c.Note("Không thay đổi tầng.");
        yield break;
      }
      var t = form.PickFor; sel = list.IndexOf(t);
      // A region pick marks the list as changed, so the result is saved even if the dialog itself
      // reports no change.
      foreach (var a in KcStoreyRegion(c, t, () => changed = true)) yield return a;
    }
    // Plans are assigned automatically only to storeys without a region. When some storey had a
    // region before, only storeys whose name is new (case-insensitive) qualify.
    if (KtDatum.AutoPlans) {
      bool none = !before.Any(b => b.HasRegion);
      var names = list.Where(t => !t.HasRegion
        && (none || !before.Any(b => string.Equals(b.Name, t.Name, StringComparison.OrdinalIgnoreCase))))
        .Select(t => t.Name).ToList();
      if (names.Count > 0) KtDatum.AssignPlans(list, names, KtDatum.Content(c.Ed), arch || KtDatum.ArchWorkspace());
    }
    // The list is stored and saved before StoreyRefresh runs.
    Storeys.Set(prj, list);
    KcCad.Save(c.Ed, prj);
    string result;
    try {
      int stubs = KcCad.StoreyRefresh(c.Ed, prj);
      result = "Đã lưu " + list.Count + " tầng; cập nhật khung mặt bằng, " + stubs
        + " cột đi qua tầng trên.";
    } catch (Exception e) { result = "Không cập nhật được khung tầng: " + e.Message; }
    // This block has its own try, so a failure here appends to the note instead of replacing the
    // refresh result.
    try {
      var extra = KtDatum.AfterStoreys(c.Ed, prj, before);
      if (extra.Length > 0) result += " " + extra;
    } catch (Exception e) { result += " Lưới trục / mặt cắt: " + e.Message; }
    c.Note(result);
  }
  static IEnumerable<Ask> KcStoreyUpdate(ScriptCtx c) {
    var prj = KcCad.Open(c.Ed);
    // Refreshing needs at least one storey with a plan region.
    if (Storeys.Get(prj).Count(t => t.HasRegion) == 0) {
      c.Note("Chưa có tầng nào có vùng mặt bằng (lệnh TANG).");
      yield break;
    }
    int stubs = KcCad.StoreyRefresh(c.Ed, prj);
    c.Note("Đã cập nhật khung mặt bằng các tầng và " + stubs + " cột đi qua tầng trên.");
    yield break;
  }

  /// <summary>
  /// Unknown keywords map to the fallback type ("cot" or "don"). The last argument is the calc
  /// mode: 2 for body, 0 for foundation and 1 for beam, matching the bands used when editing.
  /// </summary>
  static void RegKcScript() {
    Reg("-QLTH", "THÊM CẤU KIỆN THÂN", "-QLTH", c => KcScriptAdd(c, "Cot San Vach Lanhto Ovang Thang Be", "Cot",
      k => k == "SAN" ? "san" : k == "VACH" ? "vach" : k == "LANHTO" ? "lanhto" : k == "OVANG" ? "ovang" : k == "THANG" ? "thang" : k == "BE" ? "be" : "cot",
      2));
    Reg("-QLM", "THÊM MÓNG", "-QLM", c => KcScriptAdd(c, "Don Bang Coc Giang Cocbt", "Don",
      k => k == "BANG" ? "bang" : k == "COC" ? "coc" : k == "GIANG" ? "giang" : k == "COCBT" ? "cocbt" : "don", 0));
    Reg("-QLD", "THÊM DẦM", "-QLD", c => KcScriptAdd(c, null, "dam", k => "dam", 1));
    Reg("-SUACK", "SỬA THÔNG SỐ CẤU KIỆN", "-SUACK", KcScriptEdit);
    Reg("-XOACK", "XÓA CẤU KIỆN", "-XOACK", KcScriptDelete);
    Reg("-TSC", "THÔNG SỐ CHUNG", "-TSC", KcScriptSettings);
    Reg("KCTB", "KẾT CẤU THANG BỘ", "KCTB", StairFromArch);
  }

  /// <summary>ADD: a typed kind keyword (Enter = the default) picks the
  /// type, then a name (Enter = the next free name) and "tên=giá trị"
  /// lines until a bare Enter. `part` is the calc mode the new item's
  /// spans are synced under.</summary>
  static IEnumerable<Ask> KcScriptAdd(ScriptCtx c, string kws, string def,
      Func<string, string> type, int part) {
    var prj = KcCad.Open(c.Ed);
    string t = def;
    if (kws != null) {
      yield return c.Key("loại cấu kiện [" + kws.Replace(' ', '/') + "]", kws, def.ToUpperInvariant());
      // Enter gives a null key, which falls back to def. The key is uppercased before mapping, so
      // "Lanhto" becomes "LANHTO" and then "lanhto".
      t = type(((c.R.Key ?? def).ToUpperInvariant()));
    }
    string auto = prj.NextName(t);
    yield return c.Text("tên", auto, true);
    // Enter or a name that SafeName reduces to empty falls back to the next free name.
    string raw = c.R.None ? "" : (c.R.Text ?? "");
    string name = Acad.SafeName(raw);
    if (name == "") name = auto;
    // An existing name stops the command before any item is created.
    if (prj.Find(name) != null) { c.Note("Đã có cấu kiện tên " + name + "."); yield break; }
    var it = Project.NewItem(t, name);
    foreach (var a in KcReadParams(c, it, null)) yield return a;
    // Spans are synced under the type's calc mode before the item is added, selected and saved.
    using (KcMode(part)) Calc.SyncSpans(it);
    prj.Items.Add(it);
    prj.Sel = it.Id;
    KcCad.Save(c.Ed, prj);
    c.Note("Đã thêm " + Defs.Label[t].ToLower() + " " + name + ".");
  }
  /// <summary>The script's own line vocabulary: "<tên>=<giá trị>" lines until
  /// a blank one. "sl" sets the count, numeric lines go to the item's param
  /// keys, text lines to its text keys; `def` supplies the keys a fresh item
  /// of the same type would have.</summary>
  static IEnumerable<Ask> KcReadParams(ScriptCtx c, Mong it, Mong def) {
    while (true) {
      yield return c.Text("thông số <tên=giá trị> (Enter = xong)", null, true);
      if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
      string s = c.R.Text.Trim();
      // A line with two '=' signs splits into more than two parts, matches no branch and ends at
      // the "not understood" note.
      string[] kv = s.Split('=');
      string key = kv[0].Trim();
      // "sl" sets a fixed count rounded to an integer, so "sl=2.6" gives Qty 3 and turns off
      // QtyAuto. Values below 1 fall through to the normal key lookup.
      if (kv.Length == 2 && string.Equals(key, "sl", StringComparison.OrdinalIgnoreCase)
          && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
            SIC, out double kl) && kl >= 1) {
        it.Qty = (int)System.Math.Round(kl);
        it.QtyAuto = false;
        continue;
      }
      // The text key is looked up case-insensitively on the item, then on def.
      string tk = it.T.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))
               ?? (def != null ? def.T.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)) : null);
      // The numeric key tries an exact match, then a case-insensitive match on the item, then the
      // same on def, and ends as null when nothing matches. A key found only on def is written
      // into it.P.
      key = it.P.ContainsKey(key) ? key
         : (it.P.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))
          ?? (def != null ? (def.P.ContainsKey(key) ? key
            : def.P.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase))) : null));
      // When the value does not parse as a number, the line falls through to the text-key branch.
      if (key != null && kv.Length == 2 && double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
          SIC, out double v)) {
        it.P[key] = v; continue;
      }
      // Commas in text values become spaces, so "a,b" is stored as "a b".
      if (kv.Length == 2 && tk != null) { it.T[tk] = kv[1].Replace(',', ' ').Trim(); continue; }
      // The hint lists only the item's own keys, not the extra keys def supplies.
      c.Note("Không hiểu \"" + s + "\" (các thông số: " + string.Join(", ", it.P.Keys.Concat(it.T.Keys)) + ")");
    }
  }

  /// <summary>EDIT: names one item, runs its "tên=giá trị" lines, then one
  /// sync, save and redraw of what changed at the end.</summary>
  static IEnumerable<Ask> KcScriptEdit(ScriptCtx c) {
    var prj = KcCad.Open(c.Ed);
    yield return c.Text("tên cấu kiện cần sửa", null, true);
    if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
    var it = prj.Find(Acad.SafeName(c.R.Text));
    if (it == null) { c.Note("Không có cấu kiện tên " + c.R.Text.Trim() + "."); yield break; }
    // The snapshot is taken before any edits, so Cmds.Changed can tell what this edit touched.
    var snap = Cmds.Snapshot(prj); string snapSet = Cmds.SnapSettings(prj);
    // A fresh item of the same type supplies the keys this item may lack.
    foreach (var a in KcReadParams(c, it, Project.NewItem(it.Type, "_")))
      yield return a;
    // Band 2 is for body items, 1 for beams and 0 for the rest; it selects the calc mode and which
    // refresh flags are passed.
    int band = Defs.IsBody(it.Type) ? 2 : Defs.IsBeam(it.Type) ? 1 : 0;
    int stubs = 0;
    using (KcMode(band)) {
      Calc.SyncSpans(it);
      KcCad.Save(c.Ed, prj);
      // Failures in block sync or redraw are swallowed after the save. The note still reports the
      // edit, and stubs stays 0.
      try {
        KcCad.SyncBlocks(c.Ed, prj);
        var changed = Cmds.Changed(prj, snap, snapSet);
        if (changed.Count > 0)
          stubs = KcCad.RefreshDrawn(c.Ed, prj, changed, band >= 1, band == 2);
      } catch { }
    }
    c.Note("Đã sửa " + Defs.Label[it.Type].ToLower() + " " + it.Name
      + (stubs > 0 ? "; tự vẽ lại " + stubs + " chi tiết / bảng" : "") + ".");
  }

  /// <summary>DELETE: removes each named item unless it is still placed on
  /// the drawing or already drawn as a detail.</summary>
  static IEnumerable<Ask> KcScriptDelete(ScriptCtx c) {
    var prj = KcCad.Open(c.Ed);
    yield return c.Text("tên cấu kiện cần xóa (nhiều tên: cách nhau dấu cách / dấu phẩy)", null, true);
    if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
    var used = new Dictionary<string, int>();
    // Placements are counted per item Id. An exception stops the counting and keeps the counts
    // gathered so far.
    try { foreach (var d in KcMembers.All(c.Doc, prj)) { used.TryGetValue(d.It.Id, out int n); used[d.It.Id] = n + 1; } } catch { }
    var drawn = new HashSet<string>(StringComparer.Ordinal);
    // Ids of items already drawn as details are taken from the first string record of each
    // entity's "VNM_CT" extended data.
    foreach (var e in c.Doc.Entities)
      foreach (var kv in e.ExtendedData)
        if (kv.Key.Name == "VNM_CT" && kv.Value.Records.Count > 0
            && kv.Value.Records[0] is ACadSharp.XData.ExtendedDataString x) drawn.Add(x.Value);
    var gone = new List<string>(); var kept = new List<string>(); var miss = new List<string>();
    // Names may be separated by spaces, commas or semicolons, and empty pieces are dropped.
    foreach (string nm in c.R.Text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
      var it = prj.Find(Acad.SafeName(nm));
      if (it == null) { miss.Add(nm); continue; }
      used.TryGetValue(it.Id, out int u);
      // A placed or drawn item is kept, and the note shows its placement count or that a detail
      // exists.
      if (u > 0 || drawn.Contains(it.Id)) kept.Add(it.Name + (u > 0 ? " (" + u + " chỗ đặt)" : " (đã vẽ chi tiết)"));
      else { prj.Items.Remove(it); gone.Add(it.Name); }
    }
    // The project is saved only when at least one item was removed.
    if (gone.Count > 0) {
      // If the selected item was removed, the selection moves to the first remaining item; if none
      // remain, Sel is left as it was.
      if (prj.Items.Count > 0 && !prj.Items.Any(i => i.Id == prj.Sel)) prj.Sel = prj.Items[0].Id;
      KcCad.Save(c.Ed, prj);
    }
    var parts = new List<string>();
    if (gone.Count > 0) parts.Add("Đã xóa " + gone.Count + " cấu kiện: " + string.Join(", ", gone));
    if (kept.Count > 0) parts.Add("giữ (đang dùng — xóa chỗ đặt / chi tiết trước): " + string.Join(", ", kept));
    if (miss.Count > 0) parts.Add("không có tên: " + string.Join(", ", miss));
    c.Note(string.Join("; ", parts) + ".");
  }

  /// <summary>Project-wide settings as "tên=giá trị" lines until a bare
  /// Enter: numeric keys from Defs.ProjectN, text keys from Defs.ProjectS.</summary>
  static IEnumerable<Ask> KcScriptSettings(ScriptCtx c) {
    var prj = KcCad.Open(c.Ed);
    int n = 0;
    while (true) {
      yield return c.Text("thông số chung <tên=giá trị> (Enter = xong)", null, true);
      if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) break;
      string s = c.R.Text, key;
      // The text is split at the first '=', so a value may itself contain '='. eq <= 0 rejects a
      // line with no '=' or an empty key.
      int eq = s.IndexOf('=');
      if (eq <= 0) { c.Note("Viết dạng tên=giá trị."); continue; }
      key = s.Substring(0, eq).Trim();
      string val = s.Substring(eq + 1).Trim();
      string kn = Defs.ProjectN.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
      string ks = Defs.ProjectS.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
      // A numeric key takes the value only when it parses as a number. Otherwise a matching text
      // key receives the raw string, and n counts each accepted value.
      if (kn != null && double.TryParse(val, System.Globalization.NumberStyles.Float,
          SIC, out double v)) { prj.N[kn] = v; n++; }
      else if (ks != null) { prj.S[ks] = val; n++; }
      else c.Note("Không có thông số chung \"" + key + "\".");
    }
    // The project is saved even when no value was accepted.
    KcCad.Save(c.Ed, prj);
    c.Note("Đã lưu thông số chung (" + n + " giá trị).");
  }
}
