/*
 * Converts and edits drawing entities for script commands. ReverseOne flips the direction of a
 * line, polyline or spline in place. ConvertPolyCmd swaps polylines between the light and heavy
 * forms. SetVarCmd and LimitsCmd read and write drawing-header variables, which are found by
 * reflection and turned to and from text by VarText and ParseVar, with each change registered as a
 * do/undo pair. TCaseCmd recases TEXT and MTEXT through ApplyCase, and CaseMap keeps MTEXT
 * formatting codes out of the case change.
 */
using ACadSharp.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ───── ReverseOne (line / polyline / spline) ─────
    public static void ReverseOne(Entity e)
    {
        if (e is Line ln) { (ln.StartPoint, ln.EndPoint) = (ln.EndPoint, ln.StartPoint); return; }
        if (e is LwPolyline lw) {
            // Each vertex's bulge and widths describe the segment leaving it, so new vertex i (old
            // vertex n-1-i) takes the data of old segment n-2-i, run backwards: the bulge is
            // negated and the widths are swapped. For an open polyline with n=3 the result is [v2,
            // v1, v0], taking data from v1, then v0, then none.
            var vs = lw.Vertices.ToList(); int n = vs.Count; if (n < 2) return;
            var res = new List<LwPolyline.Vertex>();
            for (int i = 0; i < n; i++) {
                var oldFrom = vs[n - 1 - i];
                // When the polyline is closed, k wraps for the last vertex, i = n-1 gives k = n-1,
                // so the closing segment keeps its bulge. When it is open, k is -1 and that vertex
                // gets zeros.
                int k = lw.IsClosed ? ((n - 2 - i) + n) % n : n - 2 - i;
                var oldTo = k >= 0 ? vs[k] : null;
                res.Add(new LwPolyline.Vertex(oldFrom.Location) { Bulge = oldTo != null ? -oldTo.Bulge : 0, StartWidth = oldTo != null ? oldTo.EndWidth : 0, EndWidth = oldTo != null ? oldTo.StartWidth : 0 });
            }
            lw.Vertices.Clear(); foreach (var v in res) lw.Vertices.Add(v); return;
        }
        if (e is Polyline2D pl) {
            var vs = pl.Vertices.ToList(); int n = vs.Count; if (n < 2) return;
            // Every new value is collected before any is written because the vertex objects are
            // updated in place, and writing early would overwrite data still to be read.
            var attrs = new List<Tuple<CSMath.XYZ, double, double, double>>();
            for (int i = 0; i < n; i++) {
                var src = vs[n - 1 - i];
                int k = pl.IsClosed ? ((n - 2 - i) + n) % n : n - 2 - i;
                var next = k >= 0 ? vs[k] : null;
                attrs.Add(Tuple.Create(src.Location, next != null ? -next.Bulge : 0, next != null ? next.EndWidth : 0, next != null ? next.StartWidth : 0));
            }
            for (int i = 0; i < n; i++) { vs[i].Location = attrs[i].Item1; vs[i].Bulge = attrs[i].Item2; vs[i].StartWidth = attrs[i].Item3; vs[i].EndWidth = attrs[i].Item4; }
            return;
        }
        if (e is Spline sp) {
            sp.ControlPoints.Reverse(); sp.FitPoints.Reverse(); sp.Weights.Reverse();
            // Knots are mapped t → a+b−t and then reversed, so they stay ascending over the same
            // range. [0,0,1,3,3] becomes [0,0,2,3,3].
            if (sp.Knots.Count > 0) { var a = sp.Knots[0]; var b = sp.Knots[sp.Knots.Count - 1]; var rk = sp.Knots.Select(t => a + b - t).Reverse().ToList(); sp.Knots.Clear(); sp.Knots.AddRange(rk); }
            // The start and end tangents trade places and are negated to match the new direction.
            var ts = sp.StartTangent; sp.StartTangent = new CSMath.XYZ(-sp.EndTangent.X, -sp.EndTangent.Y, -sp.EndTangent.Z); sp.EndTangent = new CSMath.XYZ(-ts.X, -ts.Y, -ts.Z);
        }
    }
    private static IEnumerable<Ask> ConvertPolyCmd(ScriptCtx c) {
        yield return c.Key("đổi đa tuyến [L sang LWPOLYLINE (nhẹ) / H sang POLYLINE 2D (nặng)]", "L H", "L");
        if (c.R.None) yield break; bool toLight = c.R.Is("L");
        yield return c.Select("chọn đa tuyến"); if (c.R.None || c.R.Sel == null) yield break;
        // Only the type opposite to the chosen target is picked up: L collects Polyline2D and H
        // collects LwPolyline.
        var src = c.R.Sel.Where(e => toLight ? e is Polyline2D : e is LwPolyline).ToList();
        if (src.Count == 0) { c.Note("Không có " + (toLight ? "POLYLINE 2D" : "LWPOLYLINE") + " trong tập chọn"); yield break; }
        var made = new List<Entity>(); int skipped = 0;
        foreach (var e in src) {
            Entity dup = null;
            if (e is Polyline2D pl) {
                if ((pl.Flags & (PolylineFlags.SplineFit | PolylineFlags.CurveFit)) != 0) { skipped++; continue; } // đã đi qua SPLINE/PEDIT → trơn, không quy về đỉnh gốc
                var lw = new LwPolyline { IsClosed = pl.IsClosed, Elevation = pl.Elevation, Normal = pl.Normal, Thickness = pl.Thickness };
                // Only X and Y of each heavy vertex are kept. Elevation, normal and thickness are
                // carried over on the polyline itself.
                foreach (var v in pl.Vertices) lw.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(v.Location.X, v.Location.Y)) { Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth });
                dup = lw;
            } else if (e is LwPolyline lw0) {
                var heavy = new Polyline2D(lw0.Vertices.Select(v => new Vertex2D(v.Location.X, v.Location.Y) { Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth }).ToList(), lw0.IsClosed) { Elevation = lw0.Elevation, Normal = lw0.Normal, Thickness = lw0.Thickness };
                dup = heavy;
            }
            // Properties and extended data are copied onto the new entity before it is added, so
            // the result keeps the source's attributes.
            if (dup != null) { DraftOps.CopyProps(e, dup); CopyXData(e, dup); made.Add(dup); }
        }
        c.Ed.Begin("CONVERTPOLY");
        // The new entities are added, and the sources are deleted only if something was made,
        // leaving the fit-flagged polylines that were skipped. This happens inside one Begin/End
        // bracket, which the finally closes even if a call throws.
        try { c.Ed.AddEntities(made, "Đổi đa tuyến"); c.Ed.Delete(src.Where(e => made.Count > 0).Except(src.Where(e => (e as Polyline2D) is Polyline2D pl && (pl.Flags & (PolylineFlags.SplineFit | PolylineFlags.CurveFit)) != 0)).ToList()); } finally { c.Ed.End(); }
        c.Note("Đã đổi " + made.Count + " đa tuyến sang " + (toLight ? "LWPOLYLINE" : "POLYLINE 2D") + (skipped > 0 ? " (" + skipped + " đa tuyến đã làm trơn — giữ nguyên)" : ""));
    }
    private static void CopyXData(Entity from, Entity to)
    {
        foreach (var kv in from.ExtendedData)
        {
            // Each entry is re-added under its key name with a new list of its records. A failure
            // on one entry drops only that entry.
            try { to.ExtendedData.Add(kv.Key.Name, new ACadSharp.XData.ExtendedData(kv.Value.Records.ToList())); } catch { }
        }
    }
    public static Dictionary<string, System.Reflection.PropertyInfo> HeaderVars {
        // The map is built once and cached in headerVars. Keys are the CadSystemVariable names
        // without the leading '$' and ignore case. When two properties share a name, the first one
        // found is kept.
        get { if (headerVars != null) return headerVars; var d = new Dictionary<string, System.Reflection.PropertyInfo>(StringComparer.OrdinalIgnoreCase);
              foreach (var p in typeof(ACadSharp.Header.CadHeader).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
                  var a = p.GetCustomAttribute<ACadSharp.Attributes.CadSystemVariableAttribute>(); if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                  var n = a.Name.TrimStart('$'); if (!d.ContainsKey(n)) d[n] = p; }
              return headerVars = d; }
    }
    public static bool IsHeaderVar(string t) => !string.IsNullOrEmpty(t) && HeaderVars.ContainsKey(t);
    public static string VarText(object v)
    {
        if (v == null) return "(không có)";
        // The order of the checks matters. Bool and Enum come before the IConvertible fallback so
        // they print as 1/0 and as numbers. For example, 2.0 prints "2", and 1 day 2:03:04 prints
        // "1 ngày 02:03:04".
        if (v is bool b) return b ? "1" : "0";
        if (v is double d) return d.ToString("0.########", U7);
        if (v is float f) return ((double)f).ToString("0.########", U7);
        if (v is CSMath.XYZ p3) return p3.X.ToString("0.####", U7) + "," + p3.Y.ToString("0.####", U7) + "," + p3.Z.ToString("0.####", U7);
        if (v is CSMath.XY p2) return p2.X.ToString("0.####", U7) + "," + p2.Y.ToString("0.####", U7);
        if (v is Enum en) return Convert.ToInt64(en, U7).ToString(U7);
        if (v is string s) return "\"" + s + "\"";
        if (v is DateTime dt) return dt.ToString("dd/MM/yyyy HH:mm:ss", U7);
        if (v is TimeSpan ts) return ((int)ts.TotalDays) + " ngày " + ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
        // Types not handled above show their Name property in quotes when they have one. Otherwise
        // they use IConvertible text, and ToString as the last resort.
        var pv = v.GetType().GetProperty("Name"); if (pv != null) return "\"" + pv.GetValue(v) + "\""; if (v is IConvertible) return Convert.ToString(v, U7); return v.ToString();
    }
    private static object ParseVar(Type t, string s, out string err)
    {
        // Quotes are trimmed so the quoted output of VarText parses back. Double and float accept
        // a comma as the decimal mark, so "1,5" gives 1.5.
        err = null; s = (s ?? "").Trim().Trim('"');
        try
        {
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) { if (s == "1" || s.Equals("ON", StringComparison.OrdinalIgnoreCase)) return true; if (s == "0" || s.Equals("OFF", StringComparison.OrdinalIgnoreCase)) return false; err = "Nhập 0 hoặc 1"; return null; }
            if (t == typeof(double)) return double.Parse(s.Replace(',', '.'), NumberStyles.Float, U7);
            if (t == typeof(float)) return float.Parse(s.Replace(',', '.'), NumberStyles.Float, U7);
            if (t == typeof(short)) return short.Parse(s, U7);
            if (t == typeof(int)) return int.Parse(s, U7);
            if (t == typeof(byte)) return byte.Parse(s, U7);
            if (t == typeof(char)) return s.Length > 0 ? s[0] : ' ';
            if (t.IsEnum) { long x = long.Parse(s, U7); return Enum.ToObject(t, x); }
            // Here the comma separates the coordinates instead, so "3,4,5" gives XYZ(3,4,5). XY
            // ignores a third value, and a missing Z gives 0.
            if (t == typeof(CSMath.XY) || t == typeof(CSMath.XYZ)) { var a = s.Split(','); double x = double.Parse(a[0], NumberStyles.Float, U7), y = double.Parse(a[1], NumberStyles.Float, U7), z = a.Length > 2 ? double.Parse(a[2], NumberStyles.Float, U7) : 0; return t == typeof(CSMath.XY) ? (object)new CSMath.XY(x, y) : new CSMath.XYZ(x, y, z); }
        }
        catch { err = "Giá trị không hợp lệ"; return null; }
        // Types with no case above fall through to the read-only error.
        err = "Biến chỉ đọc (kiểu " + t.Name + ")"; return null;
    }
    private static IEnumerable<Ask> SetVarCmd(ScriptCtx c)
    {
        // A preset name in PendingVar is used once and then cleared, so the next call prompts
        // again.
        string name = PendingVar; PendingVar = null;
        if (name == null)
        {
            yield return c.Text("tên biến (? = liệt kê)");
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            name = c.R.Text.Trim().ToUpperInvariant();
            // "?" lists every header variable sorted by name. A getter that throws is shown as the
            // null text.
            if (name == "?") { var sb2 = new System.Text.StringBuilder(); foreach (var kv in HeaderVars.OrderBy(k => k.Key)) { object v = null; try { v = kv.Value.GetValue(c.Doc.Header); } catch { } sb2.AppendLine(kv.Key.PadRight(18) + VarText(v)); } c.Report("Biến hệ thống (header bản vẽ)", sb2.ToString()); yield break; }
        }
        // A defined VAR_ command takes precedence over the header property, and its prompts are
        // passed on unchanged.
        Def vd; vd = Alias("VAR_" + name) != null ? All["VAR_" + name] : null; if (vd != null) { foreach (var a in vd.Run(c)) yield return a; }
        else if (!HeaderVars.TryGetValue(name, out var pi)) { c.Note("Không có biến " + name); }
        else
        {
            object cur = null; try { cur = pi.GetValue(c.Doc.Header); } catch { }
            // Writability is tested by parsing the current value's own text. A property that is
            // settable but whose type ParseVar cannot handle is shown as read-only, and settable
            // strings always pass.
            if (!pi.CanWrite || (ParseVar(pi.PropertyType, VarText(cur).Trim('"'), out _) == null && pi.PropertyType != typeof(string)))
                c.Note(name + " = " + VarText(cur) + " (chỉ đọc)");
            else
            {
                yield return c.Text("giá trị mới cho " + name, VarText(cur).Trim('"'), pi.PropertyType == typeof(string)); if (c.R.None) yield break;
                string err; var nv = ParseVar(pi.PropertyType, c.R.Text, out err);
                if (nv == null) { c.Note(err); yield break; }
                var hdr = c.Doc.Header; var old = cur;
                // The old value is captured before the call, so undo restores exactly what was
                // read.
                c.Ed.RunFn("SETVAR " + name, () => pi.SetValue(hdr, nv), () => pi.SetValue(hdr, old), null);
                // Only names listed in RegenVars trigger a regeneration.
                if (RegenVars.Contains(name)) c.Ed.Regen();
                c.Note(name + " = " + VarText(nv));
            }
        }
    }
    private static IEnumerable<Ask> LimitsCmd(ScriptCtx c)
    {
        var h = c.Doc.Header;
        yield return c.Point("góc dưới trái [ON / OFF] <" + VarText(h.ModelSpaceLimitsMin) + ">", keys: "ON OFF");
        // The ON/OFF keyword only toggles LimitCheckingOn, as its own undoable step, and ends the
        // command.
        if (c.R.Key == "ON" || c.R.Key == "OFF") { bool on = c.R.Key == "ON"; var old = h.LimitCheckingOn; c.Ed.RunFn("LIMITS", () => h.LimitCheckingOn = on, () => h.LimitCheckingOn = old, null); c.Note("Kiểm giới hạn: " + (on ? "bật" : "tắt") + " (Lorlefen chỉ ghi biến LIMCHECK)"); yield break; }
        // In the None case the existing corner is kept, so each corner can be accepted unchanged.
        var p0 = c.R.None ? h.ModelSpaceLimitsMin : new CSMath.XY(c.R.X, c.R.Y); yield return c.Point("góc trên phải <" + VarText(h.ModelSpaceLimitsMax) + ">", from: p0);
        var p1 = c.R.None ? h.ModelSpaceLimitsMax : new CSMath.XY(c.R.X, c.R.Y);
        // Both old corners are saved before the do action runs so that undo restores the pair
        // together.
        var o0 = h.ModelSpaceLimitsMin; var o1 = h.ModelSpaceLimitsMax;
        c.Ed.RunFn("LIMITS", () => { h.ModelSpaceLimitsMin = p0; h.ModelSpaceLimitsMax = p1; }, () => { h.ModelSpaceLimitsMin = o0; h.ModelSpaceLimitsMax = o1; }, null);
        c.Note("LIMITS " + VarText(p0) + " – " + VarText(p1));
    }
    public static string CaseMap(string s, Func<string, string> f)
    {
        // The function is applied only to runs of plain text between MTEXT codes. For example,
        // with U, "\H2.5;ab\Pcd" becomes "\H2.5;AB\PCD".
        if (string.IsNullOrEmpty(s)) return s;
        var o = new System.Text.StringBuilder();
        var run = new System.Text.StringBuilder();
        void flush() { if (run.Length > 0) { o.Append(f(run.ToString())); run.Clear(); } }
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\\' && i + 1 < s.Length)
            {
                char k = s[i + 1];
                // Codes that take a parameter are copied through their ';', or to the end of the
                // string if there is none.
                if ("fFHhCcTtQqWwAapS".IndexOf(k) >= 0) { flush(); int j = s.IndexOf(';', i); if (j < 0) j = s.Length - 1; o.Append(s, i, j - i + 1); i = j; continue; }
                // For P, N and X a newline is briefly added so the current run, passed on with it,
                // ends at the line break; it is removed from the result before the code is copied.
                // The other codes flush the run and are copied as two characters.
                if ("PpNnLlOoKkXx~\\{}".IndexOf(k) >= 0) { if (k == 'P' || k == 'N' || k == 'X') { run.Append('\n'); } else { flush(); } if(k!='P'&&k!='N'&&k!='X') o.Append(s,i,2); else { var m = f(run.ToString()); o.Append(m.EndsWith("\n") ? m.Substring(0, m.Length - 1) : m); run.Clear(); o.Append(s,i,2); } i++; continue; }
                // \U+ followed by four hex digits is copied as seven characters, or fewer at the
                // end of the string.
                if (k == 'U' && i + 2 < s.Length && s[i + 2] == '+') { flush(); o.Append(s, i, Math.Min(7, s.Length - i)); i += 6; continue; }
            }
            if (ch == '{' || ch == '}') { flush(); o.Append(ch); continue; }
            // A %% sequence is copied with the character after it, three characters in all.
            if (ch == '%' && i + 2 < s.Length && s[i + 1] == '%') { flush(); o.Append(s, i, 3); i += 2; continue; }
            run.Append(ch);
        }
        flush();
        return o.ToString();
    }
    // Đổi kiểu (theo EDITOR): S/L/U/T áp lên chuỗi xuôi; G = đảO chữ (hoán đổi HOA/thường).
    private static string Sentence(string t, ref bool start)
    {
        var sb = new StringBuilder();
        foreach (var ch in t)
        {
            // The start flag is passed by reference, so sentence state carries across runs split
            // by codes. The newline that CaseMap adds for \P sets it again, so each paragraph
            // starts with a capital. For example, "HELLO. WORLD" becomes "Hello. World".
            if (char.IsLetter(ch)) { sb.Append(start ? char.ToUpper(ch, System.Globalization.CultureInfo.CurrentCulture) : char.ToLower(ch, System.Globalization.CultureInfo.CurrentCulture)); start = false; }
            else { sb.Append(ch); if (ch == '.' || ch == '!' || ch == '?' || ch == '\n') start = true; }
        }
        return sb.ToString();
    }
    private static string Title(string t, ref bool start)
    {
        var sb = new StringBuilder();
        foreach (var ch in t)
        {
            if (char.IsLetter(ch)) { sb.Append(start ? char.ToUpper(ch, System.Globalization.CultureInfo.CurrentCulture) : char.ToLower(ch, System.Globalization.CultureInfo.CurrentCulture)); start = false; }
            else { sb.Append(ch); start = char.IsWhiteSpace(ch) || ch == '-' || ch == '\n'; }
        }
        return sb.ToString();
    }
    public static string ApplyCase(string s, string mode)
    {
        // One flag is shared by all runs of a single call, so capitalizing continues across
        // formatting codes but resets for each string.
        bool st = true;
        switch (mode)
        {
            case "S": return CaseMap(s, t => Sentence(t, ref st));
            case "L": return CaseMap(s, t => t.ToLower(System.Globalization.CultureInfo.CurrentCulture));
            case "U": return CaseMap(s, t => t.ToUpper(System.Globalization.CultureInfo.CurrentCulture));
            case "T": return CaseMap(s, t => Title(t, ref st));
            // Any mode other than S, L, U and T swaps the case of each character, which is how G
            // works.
            default: return CaseMap(s, t => new string(t.Select(ch => char.IsUpper(ch) ? char.ToLower(ch, System.Globalization.CultureInfo.CurrentCulture) : char.ToUpper(ch, System.Globalization.CultureInfo.CurrentCulture)).ToArray()));
        }
    }
    /// <summary>
    /// Attributes are excluded even though they are TextEntity.
    /// </summary>
    private static bool IsPlainText(Entity e) => (e is TextEntity && !(e is AttributeBase)) || e is MText;
    private static string TextOf(Entity e) => e is MText m ? m.Value : (e as TextEntity)?.Value;
    private static void SetTextOf(Entity e, string v) { if (e is MText m) m.Value = v; else if (e is TextEntity te) te.Value = v; }
    private static IEnumerable<Ask> TCaseCmd(ScriptCtx c)
    {
        yield return c.Select("chọn TEXT / MTEXT"); if (c.R.None || c.R.Sel == null) yield break;
        var ts = c.R.Sel.Where(IsPlainText).ToList(); if (ts.Count == 0) { c.Note("Không có TEXT / MTEXT trong tập chọn"); yield break; }
        yield return c.Key("kiểu chữ [S câu / L thường / U HOA / T Tiêu Đề / G đảO]", "S L U T G", "U"); if (c.R.None) yield break;
        string mode = c.R.Key;
        // The count reported in the note is the number EditProps returns.
        int n = c.Ed.EditProps(ts, e => SetTextOf(e, ApplyCase(TextOf(e), mode)), "TCASE");
        c.Note("TCASE: đã đổi " + n + " chữ");
    }
}
