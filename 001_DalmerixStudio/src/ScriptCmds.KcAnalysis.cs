// PTKC — structural analysis: run the frame solver on the drawing, draw the internal force
// diagrams and rebar check notes, write the design schedule CSV and give the report.
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
  /// <summary>
  /// Runs as a coroutine: each yielded Ask is a prompt, and its answer is in c.R when the code
  /// resumes. Because B, V and T each end with a further prompt that overwrites c.R, the later
  /// branch tests and the X test see only that last answer. Pressing Enter there falls through to
  /// the analysis.
  /// </summary>
  static IEnumerable<Ask> KcAnalysisCmd(ScriptCtx c)
  {
    // Settings are read once from this snapshot. Each edit branch below opens a fresh project
    // through the editor, changes only its own keys and saves.
    var prj0 = KcCad.Load(c.Doc, null);
    // Hồ sơ tải ngang: gió TCVN 2737:2023 + động đất TCVN 9386:2012.
    string ls; var lat = KcSolver.Lateral.Load(prj0.S.TryGetValue(LatKey, out ls) ? ls : null);
    // Formats with the invariant culture, so the decimal point is a dot whatever the locale. With
    // "0.##", 0.95 gives "0.95" and 1.0 gives "1".
    static string F(double v, string f = "0.##") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
    // A lambda rather than a string, so the prompts and notes after the T branch show the values
    // just edited rather than the loaded ones.
    Func<string> LatDesc = () =>
      (lat.Wind ? $"gió W3s,10 {F(lat.W0)} kN/m² đ.hình {lat.Terrain}" : "không gió") + ", " +
      (lat.Seismic ? $"động đất agR {F(lat.AgR, "0.###")}g đất {lat.Soil} q {F(lat.Q, "0.#")}" +
        (lat.Method == 'P' ? " phổ phản ứng" : " tĩnh lực ngang") + (lat.Torsion ? " + xoắn" : "") : "không động đất");
    // Mô hình vách: phần tử vỏ hoặc cột tương đương — chỉ là LỰA CHỌN đã lưu, không tự bật.
    bool wallShell = prj0.S.TryGetValue("ptkcVachVo", out var vv) && vv == "1";
    // Falls back to 0.6 m when the key is missing, does not parse, or is zero, negative or NaN.
    // The negated comparison !(wmesh > 0) is what also catches NaN.
    if (!prj0.S.TryGetValue("ptkcLuoiVach", out var vw) || !double.TryParse(vw, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var wmesh) || !(wmesh > 0)) wmesh = 0.6;
    // Phương pháp tính sàn: V = lưới phần tử vỏ; T = truyền tải về dầm. Không tự bật.
    bool slabShell = prj0.S.TryGetValue("ptkcSanVo", out var vs) && vs == "1";
    // The mesh size is shown only when walls or slabs are modelled as shells, since only those
    // models use it.
    Func<string> WallDesc = () => (wallShell ? "vách = phần tử vỏ" : "vách = cột tương đương") + ", " +
      (slabShell ? "sàn = phần tử vỏ" : "sàn truyền tải") + (wallShell || slabShell ? $", ô {F(wmesh)} m" : "");
    // Biểu đồ sàn vỏ (MX / MY / MXY xoắn / UZ võng), mặc định MX; "0" = không vẽ.
    string soq; string shellQ = prj0.S.TryGetValue(ShellDiagKey, out soq) && !string.IsNullOrEmpty(soq) ? soq : "MX";
    // The default is empty. Enter therefore matches none of X, T, V or B and goes straight to the
    // analysis with the stored settings.
    yield return c.Key("phân tích kết cấu [Enter = phân tích + biểu đồ + kiểm thép / T tải ngang (" + LatDesc() +
      ") / V mô hình vách / sàn (" + WallDesc() + ") / B biểu đồ sàn vỏ (" + (shellQ == "0" ? "không vẽ" : shellQ) + ") / X = xóa biểu đồ và ghi kiểm thép]", "X T V B", "");
    if (c.R.Is("B"))
    {
      // Biểu đồ sàn vỏ — MX momen dương / MY momen âm theo phương y / MXY xoắn / UZ võng / K không vẽ.
      yield return c.Key("biểu đồ sàn vỏ [MX / MY / MXY xoắn / UZ võng / K không vẽ] <" + (shellQ == "0" ? "K" : shellQ) + ">", "MX MY MXY UZ K", shellQ == "0" ? "K" : shellQ);
      // K is stored as "0", meaning no shell diagram. Any other key is upper-cased. No answer
      // keeps the previous choice.
      if (!c.R.None && c.R.Key != null) shellQ = c.R.Is("K") ? "0" : c.R.Key.ToUpperInvariant();
      var prjS = KcCad.Open(c.Ed);
      prjS.S[ShellDiagKey] = shellQ;
      KcCad.Save(c.Ed, prjS);
      yield return c.Key("phân tích ngay [Enter = có / K không]", "K", "");
      // K saves the choice without analysing. The stored key is only read when RunAnalysis draws
      // diagrams.
      if (c.R.Is("K")) { c.Note("PTKC: biểu đồ sàn vỏ = " + (shellQ == "0" ? "không vẽ" : ShellQtyName(shellQ)) + " (vẽ ở lần PTKC sau)."); yield break; }
    }
    if (c.R.Is("V"))
    {
      yield return c.Key("mô hình vách [V phần tử vỏ / C cột tương đương + tay cứng] <" + (wallShell ? "V" : "C") + ">", "V C", wallShell ? "V" : "C");
      if (!c.R.None && c.R.Key != null) wallShell = c.R.Is("V");
      yield return c.Key("mô hình sàn [V phần tử vỏ (dầm chia theo lưới sàn) / T truyền tải về dầm] <" + (slabShell ? "V" : "T") + ">", "V T", slabShell ? "V" : "T");
      if (!c.R.None && c.R.Key != null) slabShell = c.R.Is("V");
      if (wallShell || slabShell)
      {
        // The prompt offers the current mesh size as the default value.
        yield return c.Number("ô lưới vách (m, 0,2…3) <" + F(wmesh) + ">", wmesh);
        // Out-of-range input is ignored rather than clamped. For example, 5 keeps the previous
        // 0.6.
        if (!c.R.None && c.R.Num >= 0.2 && c.R.Num <= 3) wmesh = c.R.Num;
      }
      var prjW = KcCad.Open(c.Ed);
      prjW.S["ptkcVachVo"] = wallShell ? "1" : "0";
      prjW.S["ptkcSanVo"] = slabShell ? "1" : "0";
      // The "R" round-trip format makes the stored text parse back to exactly the same double at
      // the next load.
      prjW.S["ptkcLuoiVach"] = wmesh.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
      KcCad.Save(c.Ed, prjW);
      yield return c.Key("phân tích ngay [Enter = có / K không]", "K", "");
      if (c.R.Is("K")) { c.Note("PTKC: đã lưu mô hình vách (" + WallDesc() + ")."); yield break; }
    }
    if (c.R.Is("T"))
    {
      // --- GIÓ (TCVN 2737:2023) ---
      yield return c.Key("tải GIÓ (TCVN 2737:2023) [C có / K không] <" + (lat.Wind ? "C" : "K") + ">", "C K", lat.Wind ? "C" : "K");
      // The flag is set from whether the answer is C, so any other answer turns wind off.
      lat.Wind = c.R.Is("C");
      if (lat.Wind)
      {
        yield return c.Number("áp lực gió W3s,10 (kN/m², theo vùng gió của địa điểm)", lat.W0);
        // Input is clamped from below: entering 0 stores 0.1. No answer keeps the current
        // pressure.
        if (!c.R.None) lat.W0 = Math.Max(0.1, c.R.Num);
        yield return c.Key("dạng địa hình [A trống trải / B tương đối trống trải / C che chắn mạnh] <" + lat.Terrain + ">", "A B C", lat.Terrain.ToString());
        // Only the first character of the key is kept, upper-cased.
        if (!c.R.None && c.R.Key != null) lat.Terrain = char.ToUpperInvariant(c.R.Key[0]);
        yield return c.Number("hệ số khí động c tổng (mặt đón + mặt khuất)", lat.C);
        if (!c.R.None) lat.C = Math.Max(0.1, c.R.Num);
        yield return c.Number("hệ số hiệu ứng giật Gf", lat.Gf);
        if (!c.R.None) lat.Gf = Math.Max(0.1, c.R.Num);
      }
      // --- ĐỘNG ĐẤT (TCVN 9386:2012) ---
      yield return c.Key("ĐỘNG ĐẤT (TCVN 9386:2012) [C có / K không] <" + (lat.Seismic ? "C" : "K") + ">", "C K", lat.Seismic ? "C" : "K");
      lat.Seismic = c.R.Is("C");
      if (lat.Seismic)
      {
        yield return c.Number("gia tốc nền agR (× g, theo phụ lục phân vùng của địa điểm)", lat.AgR);
        // Lower bounds here are 0 for agR, 1 for q and 0.5 for γI. Each is clamped with Math.Max,
        // so a smaller entry becomes the bound.
        if (!c.R.None) lat.AgR = Math.Max(0, c.R.Num);
        yield return c.Key("loại đất nền [A / B / C / D / E] <" + lat.Soil + ">", "A B C D E", lat.Soil.ToString());
        if (!c.R.None && c.R.Key != null) lat.Soil = char.ToUpperInvariant(c.R.Key[0]);
        yield return c.Number("hệ số ứng xử q", lat.Q);
        if (!c.R.None) lat.Q = Math.Max(1, c.R.Num);
        yield return c.Number("hệ số tầm quan trọng γI", lat.GammaI);
        if (!c.R.None) lat.GammaI = Math.Max(0.5, c.R.Num);
        yield return c.Key("phương pháp [P phổ phản ứng nhiều dạng / T tĩnh lực ngang tương đương] <" + lat.Method + ">", "P T", lat.Method.ToString());
        if (!c.R.None && c.R.Key != null) lat.Method = char.ToUpperInvariant(c.R.Key[0]);
        yield return c.Key("xoắn ngẫu nhiên ± 0,05 L [C có / K không] <" + (lat.Torsion ? "C" : "K") + ">", "C K", lat.Torsion ? "C" : "K");
        lat.Torsion = c.R.Is("C");
      }
      // lat.Save writes the text that Lateral.Load reads back from LatKey when the command starts.
      var prjL = KcCad.Open(c.Ed);
      prjL.S[LatKey] = lat.Save();
      KcCad.Save(c.Ed, prjL);
      yield return c.Key("phân tích ngay [Enter = có / K không]", "K", "");
      if (c.R.Is("K")) { c.Note("PTKC: đã lưu thiết lập tải ngang (" + LatDesc() + ")."); yield break; }
    }
    // Old diagrams and check notes are found by their extended-data tag. Both X and RunAnalysis
    // use these same lists.
    var oldF = c.Doc.Entities.Where(e => Kx.Has(e, ForceApp)).ToList();
    var oldC = c.Doc.Entities.Where(e => Kx.Has(e, CheckApp)).ToList();
    if (c.R.Is("X"))
    {
      var all = oldF.Concat(oldC).ToList();
      if (all.Count > 0) c.Ed.Delete(all);
      c.Note($"PTKC: đã xóa {oldF.Count} biểu đồ / nhãn nội lực và {oldC.Count} ghi kiểm thép.");
      yield break;
    }
    // The returned result is not needed here, because RunAnalysis posts its own note and report.
    RunAnalysis(c, lat, oldF, oldC);
  }

  // Phân tích + vẽ (biểu đồ / nhãn nội lực, ghi kiểm thép) + bảng thiết kế + báo cáo.
  // oldF/oldC: đối tượng cũ cần xóa trước khi vẽ bản mới (null = quét doc lấy); tag: tiền tố tin nhắn.
  internal static KcSolver.Result RunAnalysis(ScriptCtx c, KcSolver.Lateral lat,
      List<Entity> oldF = null, List<Entity> oldC = null, string tag = "PTKC")
  {
    // Null lists mean the caller did not scan the drawing, so the tagged entities are collected
    // here.
    oldF ??= c.Doc.Entities.Where(e => Kx.Has(e, ForceApp)).ToList();
    oldC ??= c.Doc.Entities.Where(e => Kx.Has(e, CheckApp)).ToList();
    KcAnalytic.Model m; KcSolver.Result r;
    using (Progress.Begin("Phân tích kết cấu", false))
    {
      m = KcAnalytic.Build(c.Doc, null);
      // With no frame members there is nothing to solve. The model builder's notes are shown and
      // null is returned.
      if (m.Frames.Count == 0) { c.Note(tag + ": " + string.Join(" ", m.Notes)); return null; }
      // The lateral profile is passed only when wind or seismic is switched on; otherwise the
      // solver gets null.
      r = KcSolver.Analyze(m, null, lat is not null && (lat.Wind || lat.Seismic) ? lat : null);
    }
    if (r.Error is not null) { c.Note(tag + ": " + r.Error); return null; }

    // mat is the material set from design. Wall and slab design below reuse it.
    var des = KcDesign.Run(r, out var mat);
    // Results are kept in static fields so other commands can read the latest analysis without
    // solving again.
    LastAnalysis = r; LastDesign = des;
    // Bảng thiết kế CSV đặt tên theo bản vẽ (không có tên thì "BanVe").
    string baseName = null;
    // Failure to get the drawing path is swallowed, and the name then falls back to "BanVe".
    try
    {
      string dp = DalmerixCad.PathOf(c.Doc);
      if (!string.IsNullOrEmpty(dp)) baseName = Path.GetFileNameWithoutExtension(dp);
    }
    catch { }
    if (string.IsNullOrWhiteSpace(baseName)) baseName = "BanVe";
    // For example, a drawing "Nha A.dwg" gives SafeFile("Nha A") + "_Lorlefen_thietke.csv" in the
    // output folder.
    string csvPath = Path.Combine(OutDir(c), TorvoLia.Cmds.SafeFile(baseName) + "_Lorlefen_thietke.csv");
    try
    {
      // UTF-8 with a byte order mark, so spreadsheet programs read the Vietnamese text correctly.
      File.WriteAllText(csvPath, DesignCsv(des), new UTF8Encoding(true));
      LastDesignCsv = csvPath;
    }
    catch (Exception ex) { csvPath = null; c.Note(tag + ": không ghi được bảng thiết kế — " + ex.Message); }

    // thép yêu cầu theo nhãn cấu kiện: (trên, dưới) từ bảng thiết kế
    var armByL = des.ToDictionary(x => x.Label, x => new[] { x.AsTop, x.AsBot }, StringComparer.OrdinalIgnoreCase);
    var diag = new List<Entity>(); var notes = new List<string>();
    List<CheckRow> rows;
    // Begin/End bracket every drawing change into one edit group. The finally block closes the
    // group even if drawing throws.
    c.Ed.Begin("Phân tích kết cấu");
    try
    {
      SaveCsiMap(c.Ed, m);
      rows = RebarCheck(c.Doc, armByL, notes);
      diag.AddRange(ForceDiagrams(c.Doc, r));
      // The diagram choice is re-read from the document, so a value saved in the B branch during
      // the same command is used. The default is MX, and "0" is passed through unchanged.
      string shq = KcCad.Load(c.Doc, null).S.TryGetValue(ShellDiagKey, out var shqs) && !string.IsNullOrEmpty(shqs) ? shqs : "MX";
      diag.AddRange(ShellDiagrams(c.Doc, r, shq));
      diag.AddRange(CheckNotes(c.Doc, rows));
      // Old entities are deleted only after the new ones are built, so an exception before this
      // point leaves the previous diagrams in place.
      if (oldF.Count + oldC.Count > 0) c.Ed.Delete(oldF.Concat(oldC).ToList());
      if (diag.Count > 0) c.Ed.AddEntities(diag, "Phân tích kết cấu");
    }
    finally { c.Ed.End(); }

    // miss counts members whose provided steel falls short of the required steel.
    int miss = rows.Count(x => !x.Ok);
    LastCheck = rows;
    // sai lệch cân bằng tải ↔ phản lực theo phương đứng
    double balMax = Enumerable.Range(0, 4).Max(k => Math.Abs(r.Applied[k][2] + r.React[k][2])
                                                             / Math.Max(1e-9, Math.Abs(r.Applied[k][2])));
    // balMax is the largest relative vertical imbalance over load cases 0 to 3, using component 2.
    // For example, applied −1000 with reaction 999.5 gives 0.0005, printed as 0.05 %. The
    // denominator is floored at 1e-9.
    c.Note($"{tag} ({Math.Round(r.Ms)} ms): {r.Dof} ẩn, {des.Count(x => x.Kind == "B")} đoạn dầm, " +
      $"{des.Count(x => x.Kind == "C")} cột-tầng; cân bằng tải ↔ phản lực sai {(balMax * 100).ToString("0.######", CultureInfo.InvariantCulture)} %; " +
      $"{rows.Count} cấu kiện so thép, {miss} THIẾU — biểu đồ lớp KC-NOILUC" +
      (csvPath is null ? "" : ", bảng " + Path.GetFileName(csvPath)) + ".");

    // --- vách RC (TCVN 5574:2018 + 9386:2012) → bảng thép vách ---
    var prjW = KcMembers.ProjectOf(c.Doc);
    // An insert counts as a wall only when the drawing has a member project and the insert's
    // member type is "vach".
    bool Wall(Insert ii) => prjW is not null && KcMembers.Of(prjW, ii) is { It.Type: "vach" };
    // WallDesign is given a resolver from an entity handle to the member's parameters. It returns
    // null for anything that is not a wall insert.
    LastWalls = KcDesign.WallDesign(r, mat, h =>
      c.Doc.TryGetCadObject<CadObject>(h, out var o) && o is Insert ii && Wall(ii) ? KcMembers.Of(prjW, ii)!.It.P : null);
    // The wall table is written only when walls were designed and the main CSV succeeded. It goes
    // in the same folder with "_vach" appended, e.g. X_Lorlefen_thietke_vach.csv.
    if (LastWalls.Count > 0 && csvPath is not null)
    {
      var wp = Path.Combine(Path.GetDirectoryName(csvPath)!, Path.GetFileNameWithoutExtension(csvPath) + "_vach.csv");
      try { File.WriteAllText(wp, WallCsv(LastWalls), new UTF8Encoding(true)); LastWallCsv = wp; }
      catch (Exception ex) { c.Note(tag + ": không ghi được bảng thép vách — " + ex.Message); }
    }
    // --- sàn → thiết kế sàn ---
    bool Slab(Insert ii) => prjW is not null && KcMembers.Of(prjW, ii) is { It.Type: "san" };
    // Slabs are resolved the same way with member type "san", but no slab CSV is written.
    LastSlabs = KcDesign.SlabDesign(r, mat, h =>
      c.Doc.TryGetCadObject<CadObject>(h, out var o) && o is Insert ii && Slab(ii) ? KcMembers.Of(prjW, ii)!.It.P : null);
    LastReportText = Report(r, des, mat, rows, notes, csvPath);
    // Only the default tag opens the report window. Other callers read LastReportText instead.
    if (tag == "PTKC") c.Report("Phân tích kết cấu (Lorlefen)", LastReportText);
    return r;
  }

  /// <summary>
  /// Writes a title line, a header and then one row per wall, with numbers in the invariant
  /// culture.
  /// </summary>
  internal static string WallCsv(List<KcDesign.WallRow> walls)
  {
    var inv = CultureInfo.InvariantCulture;
    var sb = new StringBuilder();
    // Wraps text fields in double quotes after replacing inner double quotes with single quotes,
    // so a field cannot split the row. Null becomes an empty field.
    static string Q(string x) => "\"" + (x ?? "").Replace("\"", "'") + "\"";
    sb.AppendLine("TABLE:  Lorlefen - Shear Wall Pier Design (TCVN 5574:2018 / 9386:2012, gần đúng)");
    sb.AppendLine("Story,Pier,Length (m),Thickness (m),Combo,N (kN),V (kN),M (kN-m),Mo (kN-m),AsV each face (mm2/m),AsH each face (mm2/m),Vertical,Horizontal,Edge stress (MPa),Boundary required,Boundary length (mm),Boundary As (mm2),Boundary bars,Provided,Result,Note");
    foreach (var w in walls)
      sb.AppendLine(Q(w.Level) + "," + Q(w.Label) + "," + w.L.ToString("0.000", inv) + "," + w.T.ToString("0.000", inv) + "," +
        Q(w.Gov) + "," + w.N.ToString("0.00", inv) + "," + w.V.ToString("0.00", inv) + "," + w.M.ToString("0.00", inv) + "," +
        w.Mo.ToString("0.00", inv) + "," + w.AsV.ToString("0.0", inv) + "," + w.AsH.ToString("0.0", inv) + "," +
        Q(w.BarV) + "," + Q(w.BarH) + "," + w.Sig.ToString("0.00", inv) + "," + (w.Need ? "Yes" : "No") + "," +
        w.LbReq.ToString("0", inv) + "," + w.AsB.ToString("0.0", inv) + "," + Q(w.BarB) + "," + Q(w.ProvText) + "," +
        (!w.Ok.HasValue ? "" : w.Ok.Value ? "OK" : "NG") + "," + Q(w.Note));
    // An Ok of null leaves the Result cell empty; otherwise it reads OK or NG.
    return sb.ToString();
  }

  /// <summary>
  /// Writes the frame design table. Kind "C" is labelled Column and every other kind Beam.
  /// </summary>
  internal static string DesignCsv(List<KcDesign.Row> rows)
  {
    var inv = CultureInfo.InvariantCulture;
    var sb = new StringBuilder();
    sb.AppendLine("TABLE:  Lorlefen - Concrete Frame Design (TCVN 5574:2018, tổ hợp TT_HT)");
    sb.AppendLine("Story,Label,Kind,Section,As Top (mm2),As Bot (mm2),PMMArea (mm2),M- (kN-m),M+ (kN-m),V (kN),N (kN),M2 (kN-m),M3 (kN-m),Note");
    // For beams, AsTop and AsBot fill the two As cells and PMMArea stays empty. For columns, the
    // two As cells stay empty and AsTop goes into PMMArea. Only the note field is quoted.
    foreach (var x in rows)
      sb.AppendLine(x.Level + "," + x.Label + "," + (x.Kind == "C" ? "Column" : "Beam") + "," + x.Sec + "," +
        (x.Kind == "B" ? x.AsTop.ToString("0.0", inv) + "," + x.AsBot.ToString("0.0", inv) + "," : ",," + x.AsTop.ToString("0.0", inv)) + "," +
        x.Mneg.ToString("0.00", inv) + "," + x.Mpos.ToString("0.00", inv) + "," + x.Vmax.ToString("0.00", inv) + "," +
        x.N.ToString("0.00", inv) + "," + x.M2.ToString("0.00", inv) + "," + x.M3.ToString("0.00", inv) + ",\"" +
        (x.Note ?? "").Replace("\"", "'") + "\"");
    return sb.ToString();
  }

  // Ghi kiểm thép dưới mỗi cấu kiện: "As yêu cầu/bố trí" (cột: một cặp; dầm: trên · dưới), thiếu thì màu đỏ.
  internal static List<Entity> CheckNotes(CadDocument doc, List<CheckRow> rows)
  {
    // Text height is 2 drawing units times the drawing scale, e.g. scale 100 gives 200. Each note
    // sits 1.2 heights below the member's point, attached at its top centre.
    double scale = KtDims.Scale(doc);
    double h = 2 * scale;
    Layer layer = KtWalls.EnsureLayer(doc, "KC-KIEMTHEP");
    var list = new List<Entity>();
    // Rows with no result, or with a result starting with "không", get no note.
    foreach (var row in rows.Where(x => x.Result != null && !x.Result.StartsWith("không")))
    {
      // Columns show one required/provided pair. Beams show top and bottom pairs, each rounded to
      // whole mm².
      string what = row.Kind == "Cột"
        ? "As " + Math.Round(row.ReqTop) + "/" + Math.Round(row.ProvTop)
        : "As " + Math.Round(row.ReqTop) + "/" + Math.Round(row.ProvTop) + " · " + Math.Round(row.ReqBot) + "/" + Math.Round(row.ProvBot);
      var note = new MText
      {
        InsertPoint = new XYZ(row.Px, row.Py - h * 1.2, 0),
        Height = h,
        Value = (row.Ok ? "" : "THIẾU ") + what,
        Layer = layer,
        Color = new Color((short)(row.Ok ? 3 : 1)),
        AttachmentPoint = AttachmentPointType.TopCenter
      };
      // The CheckApp tag holding the label is what lets the next run, or the X option, find and
      // delete these notes.
      Kx.Set(note, CheckApp, row.Label);
      list.Add(note);
    }
    return list;
  }
}
