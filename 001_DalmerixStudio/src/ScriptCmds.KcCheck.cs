// KTTHEP and the PTKC report: read a design table (Lorlefen CSV or an ETABS / SAP export) by the
// labels kept in the drawing, compare required steel with the bars of each drawn member.
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
  /// <summary>Bảng thiết kế CSV theo nhãn: nhãn → {As trên (cột: As tổng), As dưới}; các dòng trùng
  /// nhãn lấy lớn nhất. Cột được nhận theo tên tiêu đề (Label / Frame, As Top, As Bot, PMMArea).</summary>
  internal static Dictionary<string, double[]> ReadDesign(string path, List<string> rows)
  {
    // Labels compare case-insensitively, so "B1" and "b1" from different rows merge into one
    // entry.
    var res = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
    // Column indexes stay -1 until a header is found. If no header cell names a label column,
    // every line is read as a header again and the result is empty.
    int iL = -1, iT = -1, iB = -1, iP = -1, iK = -1, n = 0;
    foreach (var line in File.ReadAllLines(path))
    {
      var f = SplitCsv(line);
      if (iL < 0)
      {
        // Header cells are matched with spaces removed and lower-cased, so "As Top (mm2)" becomes
        // "astop(mm2)" and matches the "astop" prefix.
        var h = f.Select(x => x.Replace(" ", "").ToLowerInvariant()).ToList();
        iL = h.FindIndex(x => x == "label" || x == "frame" || x == "uniquename");
        iT = h.FindIndex(x => x.StartsWith("astop")); iB = h.FindIndex(x => x.StartsWith("asbot"));
        iP = h.FindIndex(x => x.StartsWith("pmmarea")); iK = h.FindIndex(x => x == "kind");
        continue;
      }
      // Rows too short to reach the label column, or with a blank label, are skipped and are not
      // counted in n.
      if (iL >= f.Count || string.IsNullOrWhiteSpace(f[iL])) continue;
      // V gives 0 for an absent column (-1), a short row or an unparsable cell, so missing data
      // reads as no requirement.
      double V(int i) => i >= 0 && i < f.Count && double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
      // With a Kind column, a row is a column when that cell starts with "Col". Without it, a row
      // with PMMArea 2400 and As Top 0 is taken as a column.
      bool col = iK >= 0 && iK < f.Count ? f[iK].StartsWith("Col", StringComparison.OrdinalIgnoreCase) : V(iP) > 0 && V(iT) == 0;
      var a = col ? new[] { V(iP), 0.0 } : new[] { V(iT), V(iB) };
      // Duplicate labels keep the larger value in each slot separately: {800,400} then {600,500}
      // gives {800,500}.
      res[f[iL]] = res.TryGetValue(f[iL], out var o) ? new[] { Math.Max(o[0], a[0]), Math.Max(o[1], a[1]) } : a;
      n++;
    }
    rows.Add(Path.GetFileName(path) + ": " + n + " dòng, " + res.Count + " nhãn");
    return res;
  }

  static List<string> SplitCsv(string line)
  {
    // q flips at each double quote, so commas inside quotes stay in the field; quote characters
    // themselves are dropped.
    var o = new List<string>(); var sb = new StringBuilder(); bool q = false;
    foreach (char ch in line)
    {
      if (ch == '"') q = !q;
      else if (ch == ',' && !q) { o.Add(sb.ToString().Trim()); sb.Clear(); }
      else sb.Append(ch);
    }
    // The last field is added after the loop, so k commas give k+1 fields and an empty line gives
    // one empty field.
    o.Add(sb.ToString().Trim());
    return o;
  }

  /// <summary>So thép yêu cầu theo nhãn (arm: nhãn → {trên, dưới}) với thép của cấu kiện vẽ, tìm qua
  /// bảng nhãn lưu trong bản vẽ (nhãn|C/B|handle|nhịp|mức|Px|Py|tiết diện).</summary>
  internal static List<CheckRow> RebarCheck(CadDocument doc, Dictionary<string, double[]> arm, List<string> notes)
  {
    var rows = new List<CheckRow>();
    var map = KtTeam.XGet(doc, CsiMapKey);
    if (map == null) { notes.Add("Bản vẽ chưa có bảng nhãn (chạy PTKC hoặc XUATETABS trước)."); return rows; }
    var prj = KcMembers.ProjectOf(doc);
    var IC = CultureInfo.InvariantCulture;
    foreach (var line in map)
    {
      // Fields used: 0 label, 1 C or B, 2 hex handle, 4 level, 5 and 6 position; shorter lines are
      // ignored.
      var p = line.Split('|'); if (p.Length < 7) continue;
      bool col = p[1] == "C";
      var row = new CheckRow { Label = p[0], Kind = col ? "Cột" : "Dầm", Level = p[4] };
      double.TryParse(p[5], NumberStyles.Float, IC, out row.Px); double.TryParse(p[6], NumberStyles.Float, IC, out row.Py);
      rows.Add(row);
      // Every mapped label yields a row, even without a design entry or drawn member; such rows
      // keep Ok false and their own Result text.
      if (!arm.TryGetValue(p[0], out var req)) { row.Result = "không có trong bảng thiết kế"; continue; }
      row.ReqTop = req[0]; row.ReqBot = col ? 0 : req[1];
      Dictionary<string, double> P = null;
      // The hex handle must resolve to an Insert that KcMembers.Of maps to a member; P is that
      // member's parameter dictionary.
      if (prj != null && ulong.TryParse(p[2], NumberStyles.HexNumber, IC, out var h)
          && doc.TryGetCadObject<CadObject>(h, out var o) && o is Insert ins) P = KcMembers.Of(prj, ins)?.It.P;
      double G(string k) => P != null && P.TryGetValue(k, out var v) && !double.IsNaN(v) ? v : 0;
      if (P == null) { row.Result = "không tìm thấy cấu kiện trên bản vẽ"; continue; }
      // Column bars are two faces of nB plus two sides of nH−2 intermediates: nB 3, nH 4, dM 20
      // gives (6+4)·Ab(20).
      if (col) row.ProvTop = (G("nB") * 2 + Math.Max(0, G("nH") - 2) * 2) * Ab(G("dM"));
      else
      {
        row.ProvTop = G("nTop") * Ab(G("dTop")) + G("nG1") * Ab(G("dG1"));
        row.ProvBot = G("nBot") * Ab(G("dBot")) + G("nN1") * Ab(G("dN1"));
      }
      // The 1e-6 tolerance keeps an exact match from being marked short by rounding.
      row.Ok = row.ProvTop >= row.ReqTop - 1e-6 && row.ProvBot >= row.ReqBot - 1e-6;
      row.Result = row.Ok ? "đủ" : "THIẾU";
    }
    return rows;
  }

  /// <summary>KTTHEP — đọc bảng thiết kế (ETABS / SAP hoặc Lorlefen), ghi kiểm thép lên bản vẽ.</summary>
  static IEnumerable<Ask> RebarCheckCmd(ScriptCtx c)
  {
    string path;
    // With a picker hook a dialog chooses the file; otherwise the path is typed, defaulting to the
    // last design CSV, with quotes stripped.
    if (FilePickHook != null)
    {
      path = AskPath(c, OutDir(c), "CSV (*.csv)|*.csv", false);
      if (path == null) yield break;
    }
    else
    {
      yield return c.Text("bảng thiết kế CSV (ETABS / SAP / Lorlefen)", LastDesignCsv ?? "", true);
      if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
      path = c.R.Text.Trim().Trim('"');
    }
    var info = new List<string>(); Dictionary<string, double[]> arm;
    // A read failure reports the message and ends the command before the drawing is touched.
    try { arm = ReadDesign(path, info); }
    catch (Exception ex) { c.Note("KTTHEP: không đọc được " + path + " — " + ex.Message); yield break; }
    var notes = new List<string>();
    var rows = RebarCheck(c.Doc, arm, notes);
    // Old check entities are collected first, then deleted and replaced within one editor step, so
    // reruns do not stack notes.
    var old = c.Doc.Entities.Where(e => Kx.Has(e, CheckApp)).ToList();
    var made = CheckNotes(c.Doc, rows);
    c.Ed.Begin("Kiểm thép");
    try
    {
      if (old.Count > 0) c.Ed.Delete(old);
      if (made.Count > 0) c.Ed.AddEntities(made, "Kiểm thép");
    }
    finally { c.Ed.End(); }
    LastCheck = rows;
    // Counts compare Result text, so rows lacking a design entry or member fall in neither count.
    c.Note($"KTTHEP: {string.Join(" ", info)}; {rows.Count(x => x.Result == "đủ")} đủ, {rows.Count(x => x.Result == "THIẾU")} THIẾU"
      + (notes.Count > 0 ? " — " + string.Join(" ", notes) : "") + ".");
  }

  /// <summary>Báo cáo PTKC: mô hình, cân bằng, bảng thép, kiểm thép và tải ngang.</summary>
  static string Report(KcSolver.Result r, List<KcDesign.Row> des, KcDesign.Mat mat, List<CheckRow> rows, List<string> notes, string csvPath)
  {
    var IC = CultureInfo.InvariantCulture; var o = new List<string>();
    o.AddRange(r.M.Notes);
    o.Add(string.Create(IC, $"Bộ giải: {r.Nodes.Count} nút, {r.Elems.Count} phần tử, {r.Dof} ẩn, profile {r.Profile}, {Math.Round(r.Ms)} ms."));
    // Only the first four cases are listed; the applied vertical load is negated beside the
    // reaction so matching values show balance.
    for (int k = 0; k < 4; k++)
      o.Add(string.Create(IC, $"  {KcSolver.Cases[k]}: tải {-r.Applied[k][2]:0.0} kN, phản lực {r.React[k][2]:0.0} kN"));
    o.AddRange(r.Notes);
    o.Add(string.Create(IC, $"Vật liệu: {mat.Concrete} Rb {mat.Rb:0.##} MPa, thép {mat.Steel} Rs {mat.Rs:0} MPa."));
    o.Add("Nhãn\tLoại\tTiết diện\tM−\tM+\tN\tAs trên\tAs dưới\tTổ hợp");
    foreach (var x in des)
      o.Add(string.Create(IC, $"{x.Label}\t{(x.Kind == "C" ? "cột" : "dầm")}\t{x.Sec}\t{x.Mneg:0.0}\t{x.Mpos:0.0}\t{x.N:0}\t{x.AsTop:0}\t{x.AsBot:0}\t{x.Gov}"));
    if (csvPath != null) o.Add("Bảng thiết kế: " + csvPath);
    // "đủ" counts Ok rows while THIẾU counts by Result, so unmatched rows appear in neither.
    o.Add($"Kiểm thép: {rows.Count(x => x.Ok)} đủ / {rows.Count(x => x.Result == "THIẾU")} THIẾU.");
    foreach (var x in rows.Where(x => x.Result == "THIẾU"))
      o.Add(string.Create(IC, $"  THIẾU {x.Label}: As {x.ProvTop:0}/{x.ReqTop:0}") + (x.Kind == "Dầm" ? string.Create(IC, $" · {x.ProvBot:0}/{x.ReqBot:0}") : ""));
    o.AddRange(notes);
    // The lateral section is added only when the result carries lateral data.
    if (r.Lat != null) o.AddRange(LateralReport(r));
    return string.Join("\n", o);
  }
}
