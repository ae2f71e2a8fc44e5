/*
 * Provides rolling-file logging, diacritic-free uppercase text, and AutoCAD layer, linetype and
 * block naming. Block names join BlkPrefix, the sanitized item name and a suffix that encodes
 * geometry (panel size, strip length or span set). ParsePanel and ParseBeamSpans read those
 * suffixes back, and WithPanel and WithSpans make item copies that carry the sizes. Layer names
 * come from LayerOverride first, then from the prefixed Lay table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia {
public static class RibbonUi
{                         // Ghi nhat ky DalmerixStudio.log; ring o 2MB.
    /// <summary>
    /// When LogDir is null, the log goes to the system temp folder.
    /// </summary>
    public static string LogDir; public static string LogPath { get { return System.IO.Path.Combine(RibbonUi.LogDir ?? System.IO.Path.GetTempPath(), "DalmerixStudio.log"); } }
    /// <summary>
    /// A file over 2,000,000 bytes is renamed to ".old" after any earlier ".old" is deleted, so at
    /// most two files exist. All exceptions are swallowed, so logging never throws to the caller.
    /// </summary>
    public static void Log(string s) { try { var fi = new System.IO.FileInfo(RibbonUi.LogPath); if (fi.Exists && fi.Length > 2000000) { var o = RibbonUi.LogPath + ".old"; if (System.IO.File.Exists(o)) System.IO.File.Delete(o); System.IO.File.Move(RibbonUi.LogPath, o); } System.IO.File.AppendAllText(RibbonUi.LogPath, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + System.Environment.NewLine); } catch { } }
}
/// <summary>
/// Turns literal "\U+XXXX" escapes into characters, maps đ/Đ to d/D, decomposes, drops non-spacing
/// marks, recomposes and uppercases. For example, "Đường" becomes "DUONG", and null or empty gives
/// "".
/// </summary>
internal static class Ids { public static string Plain(string s) { if (string.IsNullOrEmpty(s)) return ""; s = System.Text.RegularExpressions.Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)System.Convert.ToInt32(m.Groups[1].Value, 16)).ToString()); s = s.Replace('đ', 'd').Replace('Đ', 'D'); var sb = new System.Text.StringBuilder(); var d = s.Normalize(System.Text.NormalizationForm.FormD); for (int i = 0; i < d.Length; i++) { var c = d[i]; if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c); } return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant(); } }
public static class Acad {
    public const string BlkPrefix = "DALMERIX_"; public const string RefPrefix = "DTOOLREF_"; public const string DetailApp = "VNM_CT";
    public const string KeyBlockName = "DALMERIX_KYHIEU_THEP"; public const string OldKeyBlockName = "VNM_KYHIEU_THEP";
    internal static readonly Dictionary<string, Tuple<string, short, int>> Lay = new Dictionary<string, Tuple<string, short, int>> { { "BT", Tuple.Create("BT", (short)7, 0) }, { "LOT", Tuple.Create("LOT", (short)8, 0) }, { "THEP", Tuple.Create("THEP", (short)1, 2) },
        { "THEPMB", Tuple.Create("THEP-LUOI", (short)1, 2) }, { "THEPPB", Tuple.Create("THEP-PHANBO", (short)1, 1) }, { "KT", Tuple.Create("KICHTHUOC", (short)2, 0) }, { "TEXT", Tuple.Create("TEXT", (short)2, 0) }, { "TRUC", Tuple.Create("TRUC", (short)8, 0) }, { "TRUCKH", Tuple.Create("KYHIEU", (short)7, 0) }, { "HATCH", Tuple.Create("HATCH", (short)8, 0) }, { "DAT", Tuple.Create("DAT", (short)33, 0) }, { "COC", Tuple.Create("COC", (short)5, 1) }, { "CAT", Tuple.Create("MATCAT", (short)7, 2) }, { "BANG", Tuple.Create("BANG", (short)7, 0) }, { "MB", Tuple.Create("MATBANG", (short)7, 1) }, { "MBTIM", Tuple.Create("MB-TIM", (short)8, 0) }, { "VUNG", Tuple.Create("VUNGTANG", (short)8, 0) }, { "VP", Tuple.Create("KHUNGNHIN", (short)8, 0) }, { "KHUNG", Tuple.Create("KHUNGTEN", (short)7, 1) }, { "COT", Tuple.Create("COT", (short)4, 1) } };
    /// <summary>
    /// Any other key is returned unchanged as the linetype name.
    /// </summary>
    public static string LtName(string k) { return k == "DASHED" ? "ACAD_ISO02W100" : k == "CENTER" ? "ACAD_ISO04W100" : k; }                                                                                  // key -> ten linetype AutoCAD co dash
    public static Dictionary<string, string> LayerOverride;
    public static string LayerName(string k)                                                                                                                      // LayerOverride doi ten layer; mac pelroro gan tien to prefix
    { string ov; if (LayerOverride != null && LayerOverride.TryGetValue(k, out ov)) return ov; Tuple<string, short, int> t; return Lay.TryGetValue(k, out t) ? LayerPrefix + t.Item1 : "0"; }
    public static string LayerPrefix { get { return SafeLayer(Ctx.GS("layPre")); } }                                                                               // tien to layer

    /// <summary>
    /// Unlike SafeName, this turns null into an empty string before replacing.
    /// </summary>
    static string SafeLayer(string s) { s = s ?? ""; foreach (char bad in "<>/\\\":;?*|,=`") s = s.Replace(bad, '_'); return s.Trim(); }
    public static string SafeName(string s) { foreach (char bad in "<>/\\\":;?*|,=`") s = s.Replace(bad, '_'); return s.Trim(); }
    public static string BlockName(Mong it) { return BlkPrefix + SafeName(it.Name); }
    /// <summary>
    /// Math.Round uses banker's rounding, so name "M1" with 1200.4 by 800.5 gives
    /// "DALMERIX_M1_P1200X800".
    /// </summary>
    public static string PanelBlockName(Mong it, double lx, double ly) { return BlkPrefix + SafeName(it.Name) + "_P" + Math.Round(lx).ToString(CultureInfo.InvariantCulture) + "X" + Math.Round(ly).ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Reads a tail such as "1200x800" and accepts lowercase x. It needs exactly two parts, both
    /// positive. The out values mean nothing when it returns false, since lx may already hold a
    /// parsed number.
    /// </summary>
    public static bool ParsePanel(string suf, out double lx, out double ly) { lx = ly = 0; var b = suf.ToUpperInvariant().Split('X'); return b.Length == 2 && double.TryParse(b[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lx) && double.TryParse(b[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ly) && lx > 0 && ly > 0; }
    /// <summary>
    /// Name and OrigName are set again after Clone, so the copy keeps the source's names.
    /// </summary>
    public static Mong WithPanel(Mong it, double lx, double ly) { var c = it.Clone(); c.Name = it.Name; c.OrigName = it.OrigName; c.P["Lx"] = lx; c.P["Ly"] = ly; return c; }
    public static string StripBlockName(Mong it, double L) { return BlkPrefix + SafeName(it.Name) + "_L" + Math.Round(L).ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Spans {6000, 4500.5} give the suffix "_S6000_4500".
    /// </summary>
    public static string BeamBlockName(Mong it, double[] spans) { return BlkPrefix + SafeName(it.Name) + "_S" + string.Join("_", spans.Select(v => Math.Round(v).ToString(CultureInfo.InvariantCulture))); } // block theo set nhip
    /// <summary>
    /// Tokens that fail to parse or are not positive are dropped, so "6000_x_0" gives [6000] and ""
    /// gives an empty array.
    /// </summary>
    public static double[] ParseBeamSpans(string tail) { return tail.Split('_').Select(t => { double x; return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : 0; }).Where(v => v > 0).ToArray(); }
    /// <summary>
    /// Unlike WithPanel, this also copies Id onto the clone.
    /// </summary>
    public static Mong WithSpans(Mong it, double[] spans) { var c = it.Clone(); c.Name = it.Name; c.OrigName = it.OrigName; c.Id = it.Id; c.T["spans"] = BeamCalc.SpansKey(spans); Calc.SetSpans(c.P, spans); return c; }
}
}
