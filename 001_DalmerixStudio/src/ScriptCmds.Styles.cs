/*
 * Implements the commands and helpers for dimension styles, text styles, linetypes, current
 * colour, lineweight, linetype scale and drawing units. Each change goes through CadEditor.RunFn
 * as an apply lambda paired with a revert lambda, so it can be undone. The script commands are
 * iterators: each yield hands out a prompt, the answer is read from c.R when enumeration resumes,
 * and R.None ends the command. When Dlg.HasUi is true, a command opens its dialog and skips the
 * prompts. Deletion helpers return an error message, or null on success, so callers can pass the
 * text straight to Note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Tables;
using ACadSharp.XData;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Coding standard §7 kiểu kích thước; §8 kiểu chữ, CELTYPE, CECOLOR, CELWEIGHT, CELTSCALE, đơn vị.</summary>
public static partial class ScriptCmds {

    // ======== Kiểu kích thước: lệnh runner ========
    public static string? DimStyleDelete(CadEditor ed, DimensionStyle ds) {
        // Refuses Standard, the current style, and any style referenced by a Dimension or Leader
        // in any block record. The undo lambda re-adds the same DimensionStyle instance, so
        // references held elsewhere stay valid.
        CadDocument doc = ed.Doc;
        if (ds.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase)) return "Không xóa kiểu Standard";
        if (CurrentDimStyle(doc) == ds) return "Không xóa kiểu hiện hành";
        if (doc.BlockRecords.SelectMany(b => b.Entities).Any(e =>
            (e is Dimension d && d.Style == ds) || (e is Leader l && l.Style == ds)))
            return "Kiểu " + ds.Name + " đang được dùng";
        ed.RunFn("Xóa kiểu kích thước " + ds.Name,
            () => { if (doc.DimensionStyles.Contains(ds.Name)) doc.DimensionStyles.Remove(ds.Name); },
            () => { if (!doc.DimensionStyles.Contains(ds.Name)) doc.DimensionStyles.Add(ds); });
        return null;
    }

    /// <summary>DIMSTYLE: danh sách kiểu (* = hiện hành), hoặc chuyển / tạo theo tên (§7 #1 #8 #21).</summary>
    static IEnumerable<Ask> DimStyleCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        // With a UI the manager dialog handles everything, and its Done text, if any, is shown as
        // the result.
        if (Dlg.HasUi) { var d = new DimStyleManager(c.Ed); Dlg.ShowModal(d); if (d.Done != null) c.Note(d.Done); yield break; }
        // The default answer "?" lists the styles. Any keyword other than "?" and "N" falls
        // through to the set-current path below.
        yield return c.Key("kiểu kích thước [R đặt hiện hành / N mới / ? liệt kê]", "R N ?", "?");
        if (c.R.None) yield break;
        if (c.R.Is("?")) {
            DimensionStyle cur = CurrentDimStyle(doc);
            // Marks the current style by reference identity. Each line also shows how many
            // dimensions use the style, taken from DimsOf.
            c.Report("Kiểu kích thước", string.Join("\n", doc.DimensionStyles.Select(s =>
                (ReferenceEquals(s, cur) ? "* " : "  ") + s.Name + " | DIMSCALE " + F(s.ScaleFactor) + " | chữ " + F(s.TextHeight)
                + " | mũi tên " + F(s.ArrowSize) + " | " + DimsOf(doc, s).Count + " DIM")));
            c.Note(doc.DimensionStyles.Count() + " kiểu kích thước (* = hiện hành)"); yield break;
        }
        bool nw = c.R.Is("N");
        yield return c.Text(nw ? "tên kiểu mới (chép từ kiểu hiện hành)" : "tên kiểu", null, true);
        if (c.R.None) yield break;
        string name = c.R.Text.Trim();
        if (nw) {
            // For N, the new style is copied from the current one. On failure the error is shown
            // and nothing else happens; on success the lookup below finds the new style and makes
            // it current.
            string? e = DimStyleNew(c.Ed, CurrentDimStyle(doc), name);
            if (e != null) { c.Note(e); yield break; }
        }
        if (!doc.DimensionStyles.TryGetValue(name, out DimensionStyle ds)) { c.Note("Không có kiểu " + name); yield break; }
        DimStyleSetCurrent(c.Ed, ds);
        c.Note((nw ? "Đã tạo và đặt" : "Đã đặt") + " kiểu kích thước hiện hành: " + ds.Name);
    }

    // ======== Kiểu chữ: tra cứu & runner (§8 #6-#14) ========
    public static TextStyle? CurrentTextStyle(CadDocument doc) {
        // The header lookup is wrapped in try, so a missing or invalid current name falls back to
        // the first style in the table. The result is null only when the table is empty.
        try { if (doc.TextStyles.TryGetValue(doc.Header.CurrentTextStyleName, out TextStyle t)) return t; }
        catch { }
        return doc.TextStyles.FirstOrDefault();
    }

    public static string? StyleNew(CadEditor ed, TextStyle? src, string name) {
        // Returns an error text for an empty name, a name containing a BadName character, or an
        // existing name; it returns null once the add has been handed to RunFn.
        CadDocument doc = ed.Doc;
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.IndexOfAny(BadName) >= 0) return "Tên kiểu không hợp lệ";
        if (doc.TextStyles.Contains(name)) return "Đã có kiểu " + name;
        // Without a source style the new style gets arial.ttf and width 1.0. A source width of
        // zero or less is also replaced by 1.0.
        var ns = new TextStyle(name) { Filename = src != null ? src.Filename : "arial.ttf", Width = src != null && src.Width > 0 ? src.Width : 1.0 };
        if (src != null) { ns.BigFontFilename = src.BigFontFilename; ns.Height = src.Height; ns.ObliqueAngle = src.ObliqueAngle; }
        ed.RunFn("Tạo kiểu chữ " + name,
            () => { if (!doc.TextStyles.Contains(name)) doc.TextStyles.Add(ns); },
            () => { if (doc.TextStyles.Contains(name)) doc.TextStyles.Remove(name); });
        return null;
    }

    public static void StyleModify(CadEditor ed, TextStyle ts, string? font, double height, double width, double obliqueDeg) {
        // Snapshots the TsProps values before and after the edit, so redo and undo restore whole
        // states instead of repeating the arithmetic.
        object?[] before = SnapAll(ts, TsProps);
        string? fam0 = FamilyRec(ts);
        // The family name stored in the ACAD XData string is replaced only when a record exists
        // and the new font is a .ttf. For example, "times.ttf" gives the OS family name, or
        // "Times" if the file is not in the Fonts folder.
        string? fam1 = fam0 != null && font != null && font.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ? FamilyOf(font) : fam0; // đổi tên phông → family mới
        ts.Filename = font ?? ts.Filename;
        // A negative height is stored as 0. Width of zero or less becomes 1.0. The oblique angle
        // arrives in degrees and is stored in radians, so 15 becomes about 0.2618.
        ts.Height = height >= 0 ? height : 0;
        ts.Width = width > 0 ? width : 1.0;
        ts.ObliqueAngle = obliqueDeg * Math.PI / 180.0;
        object?[] after = SnapAll(ts, TsProps);
        ed.RunFn("Sửa kiểu chữ " + ts.Name, () => { RestoreAll(ts, TsProps, after); SetFamily(ts, fam1); }, () => { RestoreAll(ts, TsProps, before); SetFamily(ts, fam0); });
        ed.Regen();
    }

    /// <summary>Sửa kiểu chữ + BigFont + cờ lật ngang/dọc (§8 #10-#13): BigFont & mirror là 2 field riêng nên ghi nhận riêng.</summary>
    public static void StyleModify(CadEditor ed, TextStyle ts, string? font, double height, double width, double obliqueDeg, string? bigFont, TextMirrorFlag mirror) {
        // A null bigFont keeps the current BigFont. The BigFont names are compared
        // case-insensitively, with null treated as an empty name.
        string? bf0 = ts.BigFontFilename;
        TextMirrorFlag mf0 = ts.MirrorFlag;
        string? bf1 = bigFont ?? bf0;
        // Begin and End group the inner modify and the BigFont/mirror change into one undo step.
        // The finally block closes the group even if the inner call throws.
        ed.Begin("Sửa kiểu chữ " + ts.Name);
        try {
            StyleModify(ed, ts, font, height, width, obliqueDeg);
            // The second RunFn is recorded only when the BigFont or the mirror flag actually
            // changes.
            if (!string.Equals(bf0 ?? "", bf1 ?? "", StringComparison.OrdinalIgnoreCase) || mf0 != mirror)
                ed.RunFn("Sửa kiểu chữ " + ts.Name, () => { ts.BigFontFilename = bf1; ts.MirrorFlag = mirror; }, () => { ts.BigFontFilename = bf0; ts.MirrorFlag = mf0; });
        }
        finally { ed.End(); }
        ed.Regen();
    }

    /// <summary>
    /// Reads the first string record of the ACAD XData entry, which holds the family name. Any
    /// lookup failure gives null, and SetFamily then skips the write.
    /// </summary>
    static string? FamilyRec(TextStyle ts) {
        try {
            ExtendedData xd;
            if (ts.ExtendedData.TryGet("ACAD", out xd)
                && xd.Records.FirstOrDefault(x => x is ExtendedDataString) is ExtendedDataString r)
                return (string)r.RawValue;
        }
        catch { }
        return null;
    }
    static void SetFamily(TextStyle ts, string? fam) {
        if (fam == null) return;
        try {
            ExtendedData xd;
            // The record is written through the RecValue property accessor, and only when that
            // accessor exists and is writable. Exceptions are swallowed, so a failed family update
            // does not stop the style edit.
            if (ts.ExtendedData.TryGet("ACAD", out xd)
                && xd.Records.FirstOrDefault(x => x is ExtendedDataString) is ExtendedDataString r
                && RecValue != null && RecValue.CanWrite) RecValue.SetValue(r, fam);
        }
        catch { }
    }
    // Tên họ phông (Family Name) theo OS thật: file .ttf gốc nằm trong Fonts
    public static string FamilyOf(string ttf) {
        try {
            // Only the file name part of ttf is used, and it is looked up in the system Fonts
            // folder.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), Path.GetFileName(ttf));
            if (File.Exists(path)) using (SKTypeface tf = SKTypeface.FromFile(path)) if (tf != null && !string.IsNullOrEmpty(tf.FamilyName)) return tf.FamilyName;
        } catch { }
        // The fallback capitalises the file name without its extension; an empty input returns an
        // empty string.
        string s = Path.GetFileNameWithoutExtension(ttf ?? ""); // arial.ttf → Arial · times.ttf → Times · romans.shx → Romans
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    public static void StyleSetCurrent(CadEditor ed, TextStyle ts) {
        CadDocument doc = ed.Doc;
        // Reading the old name may throw, in which case old stays null. Undo then restores the old
        // name only if it is non-null and that style still exists.
        string? old = null; try { old = doc.Header.CurrentTextStyleName; } catch { }
        ed.RunFn("Kiểu chữ hiện hành " + ts.Name,
            () => doc.Header.CurrentTextStyleName = ts.Name,
            () => { if (old != null && doc.TextStyles.Contains(old)) doc.Header.CurrentTextStyleName = old; });
    }

    /// <summary>Xóa 1 kiểu chữ: Undo khôi phục; từ chối Standard, hiện hành, đang được dùng (§18).</summary>
    public static string? StyleDelete(CadEditor ed, TextStyle ts) {
        CadDocument doc = ed.Doc;
        if (ts.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase)) return "Không xóa kiểu Standard";
        // Refuses Standard and the current style. A style counts as in use when a TextEntity or
        // MText in any block record, or any dimension style, references it.
        if (CurrentTextStyle(doc) == ts) return "Không xóa kiểu hiện hành";
        if (doc.BlockRecords.SelectMany(b => b.Entities).Any(e => (e is TextEntity te && te.Style == ts) || (e is MText mt && mt.Style == ts))
            || doc.DimensionStyles.Any(d => d.Style == ts)) return "Kiểu chữ " + ts.Name + " đang được dùng";
        ed.RunFn("Xóa kiểu chữ " + ts.Name,
            () => { if (doc.TextStyles.Contains(ts.Name)) doc.TextStyles.Remove(ts.Name); },
            () => { if (!doc.TextStyles.Contains(ts.Name)) doc.TextStyles.Add(ts); });
        return null;
    }

    // ======== Kiểu chữ: script runner (§8 #10-#14) ========
    static IEnumerable<Ask> StyleCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        if (Dlg.HasUi) { var d = new TextStyleDialog(c.Ed); Dlg.ShowModal(d); if (d.Done != null) c.Note(d.Done); yield break; }
        TextStyle? cur = CurrentTextStyle(doc);
        // The default answer is the current style's name, or "Standard" when the table is empty.
        yield return c.Text("tên kiểu chữ (? liệt kê)", cur != null ? cur.Name : "Standard", true);
        if (c.R.None) yield break;
        string name = c.R.Text.Trim();
        if (name == "?") {
            c.Report("Kiểu chữ", string.Join("\n", doc.TextStyles.Select(s => (ReferenceEquals(s, cur) ? "* " : "  ") + s.Name + " | " + s.Filename + " | cao " + F(s.Height) + " | rộng " + F(s.Width))));
            yield break;
        }
        TextStyle ts;
        // An unknown name creates a new style copied from the current one. The second lookup finds
        // it only if RunFn applied the add.
        if (!doc.TextStyles.TryGetValue(name, out ts)) {
            string? e = StyleNew(c.Ed, cur, name);
            if (e != null) { c.Note(e); yield break; }
            doc.TextStyles.TryGetValue(name, out ts);
        }
        yield return c.Text("tệp phông (arial.ttf, times.ttf, romans.shx…)", ts.Filename, true);
        if (c.R.None) yield break;
        string font = c.R.Text.Trim();
        yield return c.Number("chiều cao cố định (0 = hỏi khi viết)", ts.Height);
        if (c.R.None) yield break;
        double h = c.R.Num;
        yield return c.Number("hệ số rộng", ts.Width > 0 ? ts.Width : 1.0);
        if (c.R.None) yield break;
        double w = c.R.Num;
        // The stored radians are shown as degrees, so the value entered here matches what
        // StyleModify converts back.
        yield return c.Number("góc nghiêng (độ)", ts.ObliqueAngle * 180.0 / Math.PI);
        if (c.R.None) yield break;
        double o = c.R.Num;
        // The edited style is then made current as a separate undo entry.
        StyleModify(c.Ed, ts, font, h, w, o);
        StyleSetCurrent(c.Ed, ts);
        c.Note("Kiểu chữ " + ts.Name + ": " + ts.Filename + ", cao " + F(ts.Height) + ", rộng " + F(ts.Width) + " — là kiểu hiện hành");
    }

    // ======== Kiểu đường (§8 #15-#18) ========
    public static void SetCurrentLinetype(CadEditor ed, string name) {
        CadDocument doc = ed.Doc;
        // Undo restores the previous current linetype only if that linetype is still loaded.
        string old = doc.Header.CurrentLineTypeName;
        ed.RunFn("Kiểu đường hiện hành " + name, () => doc.Header.CurrentLineTypeName = name,
            () => { if (doc.LineTypes.Contains(old)) doc.Header.CurrentLineTypeName = old; });
    }
    static IEnumerable<Ask> LinetypeCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        if (Dlg.HasUi) { var d = new LinetypeDialog(c); Dlg.ShowModal(d); if (d.Done != null) c.Note(d.Done); yield break; }
        yield return c.Key("kiểu đường [? liệt kê / L nạp / S hiện hành / D xóa]", "? L S D", "?");
        if (c.R.None) yield break;
        string kw = c.R.Key;
        if (kw == "?") {
            c.Report("Kiểu đường", string.Join("\n", doc.LineTypes.Select(l => l.Name + " | " + l.Description)));
            c.Note(doc.LineTypes.Count() + " kiểu đường đã nạp"); yield break;
        }
        // Only L accepts several names. For S and D, only the first comma-separated name is used.
        yield return c.Text(kw == "L" ? "tên kiểu đường cần nạp (* = tất cả, cách nhau dấu phẩy)" : "tên kiểu đường", null, false);
        if (c.R.None) yield break;
        var names = c.R.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (kw == "L") {
            // "*" anywhere in the list loads every linetype in the library.
            var want = names.Contains("*") ? LinetypeLib.All.Select(d => d.Name).ToList() : names;
            // Missing names are computed before loading: those neither in the library nor already
            // in the drawing.
            var miss = want.Where(n => LinetypeLib.Find(n) == null && !doc.LineTypes.Contains(n)).ToList();
            int n = LinetypeLib.Load(c.Ed, want);
            c.Note("Đã nạp " + n + " kiểu đường" + (miss.Count > 0 ? "; không có trong thư viện: " + string.Join(", ", miss) : ""));
            yield break;
        }
        string one = names.FirstOrDefault() ?? "";
        if (kw == "S") {
            // An unknown name, other than ByLayer or ByBlock, is loaded from the library first.
            // The table's own entry name is then stored, so "dashed" is recorded with the table's
            // spelling.
            if (!doc.LineTypes.Contains(one) && !one.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) && !one.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) LinetypeLib.Load(c.Ed, new[] { one });
            if (!doc.LineTypes.Contains(one)) { c.Note("Không có kiểu đường " + one); yield break; }
            SetCurrentLinetype(c.Ed, doc.LineTypes[one].Name);
            c.Note("Kiểu đường hiện hành: " + doc.Header.CurrentLineTypeName);
            yield break;
        }
        // Delete returns an error text or null; null produces the success message.
        if (kw == "D") { string? e = LinetypeLib.Delete(c.Ed, one); c.Note(e ?? "Đã xóa kiểu đường " + one); }
    }
    static IEnumerable<Ask> CeltypeCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        yield return c.Text("kiểu đường cho đối tượng mới (ByLayer, ByBlock, tên)", doc.Header.CurrentLineTypeName, false);
        if (c.R.None) yield break;
        string t = c.R.Text.Trim();
        // An unloaded name is tried from the library before it is rejected.
        if (!doc.LineTypes.Contains(t)) LinetypeLib.Load(c.Ed, new[] { t });
        if (!doc.LineTypes.Contains(t)) { c.Note("Không có kiểu đường " + t); yield break; }
        SetCurrentLinetype(c.Ed, doc.LineTypes[t].Name);
        c.Note("CELTYPE = " + doc.Header.CurrentLineTypeName);
    }

    // ======== Màu / nét / tỉ lệ hiện hành (§8 #19-#21) ========
    static IEnumerable<Ask> ColorCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        Color old = doc.Header.CurrentEntityColor;
        // With a UI, cancelling the picker returns null and ends the command with nothing changed.
        if (Dlg.HasUi) { Color? p = ColorDialog.Pick(null, old, true); if (p == null) yield break; Color nc = p.Value; c.Ed.RunFn("Màu hiện hành", () => doc.Header.CurrentEntityColor = nc, () => doc.Header.CurrentEntityColor = old); c.Note("CECOLOR = " + PropModel.ColorText(nc)); yield break; }
        // The default shows only the first word of ColorText.
        yield return c.Text("màu cho đối tượng mới (ByLayer / ByBlock / 1–255 / RGB r,g,b)", PropModel.ColorText(old).Split(' ')[0], false);
        if (c.R.None) yield break;
        Color nc1;
        if (!PropModel.ParseColor(c.R.Text, out nc1)) { c.Note("Màu không hợp lệ"); yield break; }
        c.Ed.RunFn("Màu hiện hành", () => doc.Header.CurrentEntityColor = nc1, () => doc.Header.CurrentEntityColor = old);
        c.Note("CECOLOR = " + PropModel.ColorText(nc1));
    }
    /// <summary>Chữ → LineWeightType: ByLayer / ByBlock / Default / số mm (đều cho mọi đối tượng mới, không riêng CELWEIGHT).</summary>
    public static bool ParseLw(string s, out LineWeightType w) {
        // Output defaults to ByLayer, so an input "ByLayer" returns immediately.
        s = (s ?? "").Trim(); w = LineWeightType.ByLayer;
        if (s.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)) { w = LineWeightType.ByBlock; return true; }
        if (s.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase) || s.Equals("MẶC ĐỊNH", StringComparison.OrdinalIgnoreCase)) { w = LineWeightType.Default; return true; }
        double mm;
        // "0,35 mm" becomes "0.35" after the unit is stripped and the comma replaced, then parses
        // as 0.35 with the invariant culture. Negative or unparsable values fail.
        if (!double.TryParse(s.Replace("mm", "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, IC, out mm) || mm < 0) return false;
        // Only enum members with a non-negative numeric value are candidates; the special values
        // are handled by the keyword branches above.
        var rs = ((LineWeightType[])Enum.GetValues(typeof(LineWeightType))).Where(x => (short)x >= 0).ToList();
        // The nearest member in hundredths of a millimetre wins. 0.35 becomes 35, so the member
        // whose value is closest to 35 is picked; on a tie OrderBy keeps enum order.
        w = rs.OrderBy(x => Math.Abs((short)x - mm * 100.0)).First(); return true; // mm → bảng 0,05–2,11 mm của ACadSharp
    }
    static IEnumerable<Ask> CelweightCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        LineWeightType old = doc.Header.CurrentEntityLineWeight;
        // ByLayer is shown as the literal keyword; other weights use WeightText without its " mm"
        // suffix, so the default can be typed back.
        yield return c.Text("nét cho đối tượng mới (ByLayer / ByBlock / Default / mm)", old == LineWeightType.ByLayer ? "ByLayer" : PropModel.WeightText(old).Replace(" mm", ""), false);
        if (c.R.None) yield break;
        LineWeightType wv;
        if (!ParseLw(c.R.Text, out wv)) { c.Note("Nét không hợp lệ"); yield break; }
        c.Ed.RunFn("Nét hiện hành", () => doc.Header.CurrentEntityLineWeight = wv, () => doc.Header.CurrentEntityLineWeight = old);
        c.Note("CELWEIGHT = " + PropModel.WeightText(wv));
    }
    static IEnumerable<Ask> CeltscaleCmd(ScriptCtx c) {
        CadDocument doc = c.Doc;
        double old = doc.Header.CurrentEntityLinetypeScale;
        yield return c.Number("tỉ lệ kiểu đường cho đối tượng mới", old);
        // !(Num > 0) also rejects NaN, so only a positive scale is accepted.
        if (c.R.None || !(c.R.Num > 0)) yield break;
        double v = c.R.Num;
        c.Ed.RunFn("CELTSCALE", () => doc.Header.CurrentEntityLinetypeScale = v, () => doc.Header.CurrentEntityLinetypeScale = old);
        c.Note("CELTSCALE = " + F(v));
    }

    // ======== Đơn vị (§8 #22-#24) ========
    public static void SetUnits(CadEditor ed, ACadSharp.Types.Units.UnitsType u, short luprec, short auprec) {
        // All three header fields are captured first and set together in one RunFn, so a single
        // undo restores units and both precisions.
        CadHeader h = ed.Doc.Header;
        ACadSharp.Types.Units.UnitsType u0 = h.InsUnits;
        short l0 = h.LinearUnitPrecision, a0 = h.AngularUnitPrecision;
        ed.RunFn("Đơn vị bản vẽ", () => { h.InsUnits = u; h.LinearUnitPrecision = luprec; h.AngularUnitPrecision = auprec; },
            () => { h.InsUnits = u0; h.LinearUnitPrecision = l0; h.AngularUnitPrecision = a0; });
    }

}
