/*
 * Three interactive drawing commands are written as iterators. Each one yields an Ask prompt, and
 * when it resumes it reads the user's answer from c.R before choosing its next step, so every read
 * of c.R belongs right after the matching yield. QDim collects measurement points from a selection
 * and emits a chain or a baseline row of dimensions. Rectang builds a rectangle from a first
 * corner and an opposite corner, adjusted by remembered chamfer, fillet, width, elevation,
 * thickness, rotation, size or area settings. Spell checks each text location from TextHits
 * against a word set, letting the user replace, skip or add words; settings persist between runs
 * through c.Mem/c.SetMem keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Classes;
using ACadSharp.Entities;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

// Các lệnh kích thước, chữ nhật & kiểm chính tả (tách từ ScriptCmds.cs để mỗi tệp khép gọn)
public static partial class ScriptCmds
{
  // ════════════════════════════════════════════════════════════════
  // QDIM - ghi nhanh kích thước liên tục hoặc cơ sở theo phương ngang/đứng
  // ════════════════════════════════════════════════════════════════
  public static IEnumerable<Ask> QDim(ScriptCtx c)
{
    var sel = c.Select("chọn đối tượng cần ghi kích thước");
    yield return sel;
    // A cancelled or empty selection ends the command before any points are gathered.
    if (c.R.None || c.R.Sel == null) yield break;
    var pts = QDimPoints(c.R.Sel);
    // The selection is copied once into a list so the later link lookups search a fixed set of
    // entities.
    var selList = c.R.Sel.ToList();
    if (pts.Count < 2) { c.Note("Không có điểm đo (chọn đường, đa tuyến, cung, tròn)"); yield break; }
    // This bounding box of all measurement points is passed with the cursor to QDimHoriz to choose
    // between horizontal and vertical dimensions.
    double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);

    bool baseLine = c.Mem("base", 0) != 0;
    var st0 = KtDims.Current(c.Doc);
    // Spacing is the style's dimension line increment times its scale factor, with a non-positive
    // factor treated as 1; for example, an increment of 3.75 at scale 2 gives 7.5.
    double gap = st0 != null ? st0.DimensionLineIncrement * (st0.ScaleFactor > 0 ? st0.ScaleFactor : 1) : 0;
    // The negated test also catches NaN, falling back to 7 drawing units times the document scale.
    if (!(gap > 0)) gap = 7.0 * KtDims.Scale(c.Doc);

    string mode() => " (đang " + (baseLine ? "cơ sở" : "liên tục") + ")";
    while (true)
    {
      // The preview captures a copy of the mode in force when this prompt is built; a C or B
      // answer loops back and builds a fresh prompt.
      bool bl = baseLine;
      var ask = c.Point("vị trí đường kích thước hoặc [C liên tục / B cơ sở]" + mode(), null, "C B", null);
      // The live preview re-decides the orientation for every cursor position, so the user can
      // switch between horizontal and vertical by moving the cursor.
      ask.Live = (cx, cy, _) =>
      {
        bool horiz = QDimHoriz(cx, cy, x0, y0, x1, y1);
        return c.PrimsOf(QDimBuild(pts, horiz, cx, cy, bl, gap));
      };
      yield return ask;
      if (c.R.None) yield break;

      // C and B only switch and remember the mode, and the loop asks for the position again.
      if (c.R.Is("C")) { baseLine = false; c.SetMem("base", 0); }
      else if (c.R.Is("B")) { baseLine = true; c.SetMem("base", 1); }
      else
      {
        double cx = c.R.X, cy = c.R.Y;
        bool horiz = QDimHoriz(cx, cy, x0, y0, x1, y1);
        var ents = QDimBuild(pts, horiz, cx, cy, baseLine, gap);
        // An empty result means all points coincide along the chosen direction.
        if (ents.Count == 0) { c.Note("Các điểm đo trùng nhau theo phương đã chọn"); yield break; }
        // Each aligned dimension is attached to the selected entities found at its first and
        // second points.
        foreach (var da in ents.OfType<DimensionAligned>())
          DimLinks.Attach(da, DimLinks.FindAt(selList, da.FirstPoint.X, da.FirstPoint.Y, c.Doc),
            DimLinks.FindAt(selList, da.SecondPoint.X, da.SecondPoint.Y, c.Doc));
        // KtDims.Add returns null on success; only then are the dimensions registered with the
        // editor's link list, otherwise the error text becomes the note.
        var err = KtDims.Add(c.Ed, ents, "QDIM");
        if (err == null) foreach (var d in ents) c.Ed.DimLinks?.AddLink(d);
        c.Note(err ?? ("QDIM: " + ents.Count + " kích thước " + (baseLine ? "cơ sở" : "liên tục") + " " + (horiz ? "ngang" : "đứng")));
        yield break;
      }
    }
}

  // ════════════════════════════════════════════════════════════════
  // RECTANG - Vẽ hình chữ nhật 2 điểm đối diện; có vát, bo và bề rộng nét
  // ════════════════════════════════════════════════════════════════
public static IEnumerable<Ask> Rectang(ScriptCtx c)
{
  // Every option ends in continue, so the settings are re-read and the first-corner prompt is
  // shown again with the updated mode summary.
  while (true)
  {
    double chamfer1 = c.Mem("ch1", 0), chamfer2 = c.Mem("ch2", 0), fillet = c.Mem("fil", 0);
    double width = c.Mem("wid", 0), elevation = c.Mem("elev", 0), thickness = c.Mem("thk", 0);

    var activeModes = new List<string>();
    // The summary lists only the settings that differ from zero.
    if (chamfer1 > 0 || chamfer2 > 0) activeModes.Add("Chamfer=" + F(chamfer1) + " x " + F(chamfer2));
    if (fillet > 0) activeModes.Add("Fillet=" + FL(c, fillet));
    if (elevation != 0) activeModes.Add("Elevation=" + FL(c, elevation));
    if (thickness != 0) activeModes.Add("Thickness=" + FL(c, thickness));
    if (width > 0) activeModes.Add("Width=" + FL(c, width));
    if (activeModes.Count > 0) c.Note(L("Chế độ chữ nhật hiện tại: ", "Current rectangle modes:  ") + string.Join("  ", activeModes));

    var first = c.Point(L("góc thứ nhất hoặc [Chamfer vát / Elevation cao độ / Fillet bo / Thickness độ dày / Width bề rộng nét]",
        "Specify first corner point or [Chamfer/Elevation/Fillet/Thickness/Width]:"), null, "CHAMFER ELEVATION FILLET THICKNESS WIDTH", null);
    yield return first;
    if (c.R.None) yield break;

    if (c.R.Is("CHAMFER"))
    {
      yield return c.Number(L("khoảng vát thứ nhất", "Specify first chamfer distance for rectangles"), chamfer1, null);
      if (c.R.None) yield break;
      // Distances are stored as absolute values, and the second chamfer distance defaults to the
      // first.
      double raw1 = System.Math.Abs(c.R.Num);
      yield return c.Number(L("khoảng vát thứ hai", "Specify second chamfer distance for rectangles"), raw1, null);
      if (c.R.None) yield break;
      // Chamfer and fillet exclude each other: setting one clears the other.
      c.SetMem("ch1", raw1); c.SetMem("ch2", System.Math.Abs(c.R.Num)); c.SetMem("fil", 0);
      continue;
    }
    if (c.R.Is("FILLET"))
    {
      yield return c.Number(L("bán kính bo", "Specify fillet radius for rectangles"), fillet, null);
      if (c.R.None) yield break;
      c.SetMem("fil", System.Math.Abs(c.R.Num)); c.SetMem("ch1", 0); c.SetMem("ch2", 0);
      continue;
    }
    if (c.R.Is("ELEVATION"))
    {
      yield return c.Number(L("cao độ", "Specify the elevation for rectangles"), elevation, null, false);
      if (c.R.None) yield break;
      // Elevation and thickness are stored with their sign, unlike the distances.
      c.SetMem("elev", c.R.Num);
      continue;
    }
    if (c.R.Is("THICKNESS"))
    {
      yield return c.Number(L("độ dày", "Specify thickness for rectangles"), thickness, null, false);
      if (c.R.None) yield break;
      c.SetMem("thk", c.R.Num);
      continue;
    }
    if (c.R.Is("WIDTH"))
    {
      yield return c.Number(L("bề rộng nét", "Specify line width for rectangles"), width, null);
      if (c.R.None) yield break;
      c.SetMem("wid", System.Math.Abs(c.R.Num));
      continue;
    }

    XY p1 = c.R.P;
    double baseRot = c.C.Ucs.Ang;
    // The remembered rotation is kept in degrees relative to the UCS angle; for example, 30 with a
    // UCS angle of 0 gives about 0.5236 rad.
    double rr = c.Mem("rot", 0) * System.Math.PI / 180 + baseRot;

    // Giá trị chiều dài/rộng nhập tay — ghim cứng, kéo chuột chỉ đổi hướng.
    double? fl = null, fw = null;

    // Options in this inner loop keep the first corner, and a cancelled sub-prompt returns here
    // instead of ending the command.
    while (true)
    {
      var sec = c.Point(L("góc đối diện hoặc [Area diện tích / Dimensions kích thước / Rotation góc xoay]", "Specify other corner point or [Area/Dimensions/Rotation]:"), p1,
          "AREA DIMENSIONS ROTATION", null);
      // The rubber band uses the pinned length and width when they are set.
      sec.Rubber = (cx, cy) => RectRubber(p1, cx, cy, rr, fl, fw);
      yield return sec;
      if (c.R.None) yield break;

      if (c.R.Is("ROTATION"))
      {
        // Đổi góc không bỏ kích thước đã nhập, khác lệnh gốc.
        yield return c.Number(L("góc xoay hoặc [Pick points bấm hai điểm]", "Specify rotation angle or [Pick points]"),
            c.Mem("rot", 0), p1, false, true, "PICK");
        if (c.R.None) continue;
        if (c.R.Is("PICK"))
        {
          yield return c.Point(L("điểm thứ nhất", "Specify first point:"), null); if (c.R.None) continue;
          XY r1 = c.R.P;
          yield return c.Point(L("điểm thứ hai", "Specify second point:"), r1); if (c.R.None) continue;
          // A picked rotation is the absolute angle from the first point to the second, without
          // the UCS angle added.
          rr = Ang(r1, c.R.P);
        }
        else rr = c.R.Num * System.Math.PI / 180 + baseRot;
        // The angle is stored back relative to the UCS so the next run rebuilds the same rr.
        c.SetMem("rot", (rr - baseRot) * 180 / System.Math.PI);
        continue;
      }
      if (c.R.Is("DIMENSIONS"))
      {
        yield return c.Number(L("chiều dài", "Specify length for rectangles"), c.Mem("len", 10)); if (c.R.None) continue;
        double dl = System.Math.Abs(c.R.Num);
        yield return c.Number(L("chiều rộng", "Specify width for rectangles"), c.Mem("wd", 10)); if (c.R.None) continue;
        double dw = System.Math.Abs(c.R.Num);
        c.SetMem("len", dl); c.SetMem("wd", dw);
        fl = dl; fw = dw;
        continue;
      }
      if (c.R.Is("AREA"))
      {
        yield return c.Number(L("diện tích", "Enter area of rectangle in current units"), c.Mem("area", 100)); if (c.R.None) continue;
        double ar = System.Math.Abs(c.R.Num);
        yield return c.Key(L("tính theo [Length dài / Width rộng]", "Calculate rectangle dimensions based on [Length/Width]") + " <Length>" + L("", ":"),
            "LENGTH WIDTH", "LENGTH"); if (c.R.None) continue;
        bool byLen = !c.R.Is("WIDTH");
        yield return c.Number(byLen ? L("chiều dài", "Enter rectangle length") : L("chiều rộng", "Enter rectangle width"),
            byLen ? c.Mem("len", 10) : c.Mem("wd", 10)); if (c.R.None) continue;
        double d = System.Math.Abs(c.R.Num);
        // A zero area or zero side would divide by zero or give a flat shape, so the loop returns
        // to the corner prompt.
        if (d < 1e-12 || ar < 1e-12) continue;
        // The other side is area divided by the given one; for example, an area of 50 by length 10
        // gives a width of 5.
        double dl = byLen ? d : ar / d, dw = byLen ? ar / d : d;
        c.SetMem("area", ar); c.SetMem("len", dl); c.SetMem("wd", dw);
        // The opposite corner is p1 plus dl along the rotated x axis and dw along the rotated y
        // axis; with rr 0, p1 (0,0), dl 10 and dw 5 it is (10,5).
        XY p3 = new XY(p1.X + System.Math.Cos(rr) * dl - System.Math.Sin(rr) * dw, p1.Y + System.Math.Sin(rr) * dl + System.Math.Cos(rr) * dw);
        MakeRect(c, RectPts(p1, p3, rr, dl, dw));
        yield break;
      }

      MakeRect(c, RectPts(p1, c.R.P, rr, fl, fw));
      yield break;
    }
  }
}

  // ════════════════════════════════════════════════════════════════
  // SPELL - Kiểm chính tả tiếng Việt trong chữ của bản vẽ
  // ════════════════════════════════════════════════════════════════
  public static IEnumerable<Ask> Spell(ScriptCtx c)
{
    var ask0 = c.Key("KIỂM CHÍNH TẢ: phạm vi [T cả không gian đang sửa / C chọn đối tượng / L chỉ liệt kê lỗi]", "T C L", "T");
    yield return ask0;
    if (c.R.None) yield break;
    // Pressing Enter with no key means the whole-space scope T.
    string scope = string.IsNullOrEmpty(c.R.Key) ? "T" : c.R.Key;
    // pick stays null unless scope C is chosen, and is passed to TextHits as is.
    IEnumerable<Entity> pick = null;
    if (scope == "C")
    {
      yield return c.Select("chọn đối tượng có chữ rồi Enter");
      if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
      pick = c.R.Sel.ToList();
    }

    var hits = TextHits(c.Ed, pick);
    var dict = SpellDict();
    // Skips are keyed by "lowercased word|reason" so one word can be skipped for one reason and
    // still flagged for another.
    var skipAll = new HashSet<string>(System.StringComparer.Ordinal); // sig đã bỏ qua cả file
    // Scope L only reports each issue with its location and hexadecimal handle; nothing is
    // changed.
    if (scope == "L")
    {
      var errs = new List<string>();
      foreach (var ht in hits)
        foreach (var iss in FendafenSpell.Check(SpellPlain(ht.Get()), dict))
          errs.Add("\"" + iss.Word + "\" — " + iss.Why + (iss.Suggest.Length > 0 ? " → \"" + iss.Suggest + "\"" : "")
              + "   [" + ht.Where + " " + ht.E.Handle.ToString("X") + "]");
      c.Report("Kiểm chính tả", errs.Count == 0 ? "Không thấy lỗi chính tả (" + hits.Count + " chỗ có chữ)." : string.Join("\n", errs));
      c.Note("KIỂM CHÍNH TẢ: " + errs.Count + " lỗi trong " + hits.Count + " chỗ có chữ");
      yield break;
    }

    int checkedCount = 0, fixedCount = 0;
    foreach (var h in hits)
    {
      TextHit cur = h;
      var skipHere = new HashSet<string>(System.StringComparer.Ordinal);
      // Each hit is re-checked after every action because a replacement changes its text; the cap
      // of 200 bounds the loop.
      for (int tries = 0; tries < 200; tries++)
      {
        var iss = FendafenSpell.Check(SpellPlain(cur.Get()), dict)
            .FirstOrDefault(x => !skipHere.Contains(x.Word.ToLowerInvariant() + "|" + x.Why) && !skipAll.Contains(x.Word.ToLowerInvariant() + "|" + x.Why));
        if (iss == null) break;
        string sig = iss.Word.ToLowerInvariant() + "|" + iss.Why;
        checkedCount++;
        // For a repeated word the suggestion is the word itself, so replacing "w w" leaves one
        // "w".
        bool repeat = iss.Why == "lặp từ";
        string sugg = repeat ? iss.Word : iss.Suggest;
        c.SetSelection(new[] { cur.E });
        var act = c.Key("\"" + iss.Word + "\" (" + iss.Why + ", " + cur.Where + ")"
            + (sugg.Length > 0 ? " — gợi ý \"" + (repeat ? "bỏ từ lặp" : sugg) + "\"" : "")
            + " [C đổi / A đổi hết / G gõ từ khác / B bỏ qua / I bỏ qua hết / D thêm vào từ điển]",
            "C A G B I D", sugg.Length > 0 ? "C" : "B");
        yield return act;
        if (c.R.None) { c.Note("KIỂM CHÍNH TẢ: dừng — " + fixedCount + " chỗ đã sửa"); yield break; }
        // Enter picks the same default as the prompt: C when there is a suggestion, otherwise B.
        string k = string.IsNullOrEmpty(c.R.Key) ? (sugg.Length > 0 ? "C" : "B") : c.R.Key;
        string val = sugg;
        // A typed word becomes the replacement and is then handled exactly like C.
        if (k == "G")
        {
          // Gõ từ thay thế tay
          var ansG = c.Text("thay \"" + iss.Word + "\" bằng", sugg, true);
          yield return ansG;
          if (c.R.None) yield break;
          val = c.R.Text ?? "";
          k = "C";
        }
        if (k == "B") skipHere.Add(sig);
        else if (k == "I") skipAll.Add(sig);
        else if (k == "D") { dict.Add(iss.Word.ToLowerInvariant()); TorvoLia.UiMem.Set("spell_dict", string.Join(" ", dict.OrderBy(x => x))); }
        else if (k == "C" || k == "A")
        {
          // An empty replacement is only allowed for a repeat; otherwise the issue is skipped for
          // this hit.
          if (val.Length == 0 && !repeat) { skipHere.Add(sig); continue; }
          // The repeat pattern matches the word, whitespace and the word again, starting at the
          // start, after a non-word character or after a literal \P sequence, and not followed by
          // a letter, digit or underscore.
          var rx = repeat
              ? new Regex(@"(?<=^|[^\p{L}\p{N}_]|\\P)" + Regex.Escape(iss.Word) + @"\s+" + Regex.Escape(iss.Word) + @"(?![\p{L}\p{N}_])", RegexOptions.CultureInvariant)
              : WordRx(iss.Word);
          // A applies to every hit whose current text matches; C touches only the current hit.
          var where = k == "A" ? hits.Where(x => rx.IsMatch(x.Get() ?? "")).ToList() : new List<TextHit> { cur };
          int n = ReplaceAll(c.Ed, where, rx, val);
          // When nothing was replaced, the issue is skipped so the same finding is not offered
          // forever.
          if (n == 0) { skipHere.Add(sig); continue; }
          fixedCount += n;
        }
      }
    }
    // The selection set to highlight each entity during prompts is cleared at the end.
    c.SetSelection(Array.Empty<Entity>());
    c.Note("KIỂM CHÍNH TẢ xong: " + checkedCount + " lỗi, đã sửa " + fixedCount + " chỗ (" + hits.Count + " chỗ có chữ)");
}
}
