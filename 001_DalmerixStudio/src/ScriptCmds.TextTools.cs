using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// Lĩnh vực chữ + lớp + nét + điền: chép chữ số tăng dần, viết dòng tiếp, hàn chữ, tính trên chữ số,
// kiểu chữ nhanh, lớp nhanh / mọi đối tượng về một lớp, chép/dời hatch, góc/tỉ lệ mẫu hatch,
// chia đôi LINE, dời đối tượng vào tâm khung.
public static partial class ScriptCmds
{
    // ── chữ ──

    // CHÉP chữ CÓ SỐ cuối với số TỰ TĂNG, đặt tại từng điểm bấm.
    // Chữ không có số thì báo và dừng.
    static IEnumerable<Ask> TextIncCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn chữ / số gốc", e => e is TextEntity || e is MText ? null : "Chọn một chữ");
        if (c.R.None || c.R.Ent is null) yield break;
        var src = c.R.Ent;
        string v = TextOf(src);
        var m = LastNum.Match(v);
        if (!m.Success) { c.Note("Chữ không có số để tăng"); yield break; }
        yield return c.Number("bước tăng", c.Mem("step", 1), null, false, false, null);
        if (c.R.None) yield break;
        double step = c.R.Num; c.SetMem("step", step);
        yield return c.Point("điểm gốc", null, null, null);
        if (c.R.None) yield break;
        var b = c.R.P;
        string a = m.Value.Replace(',', '.');
        // Decimal places are taken from the matched number itself, so "1.50" keeps two places on
        // every copy; a comma separator is counted the same way because it was swapped to a dot
        // first.
        int dec = a.Contains('.') ? a.Length - a.IndexOf('.') - 1 : 0;
        // Digit count of the integer part, sign excluded, so zero padding survives increments:
        // "007" gives width 3, and adding 1 prints "008" rather than "8".
        int width = a.TrimStart('-').Split('.')[0].Length;
        double cur = double.Parse(a, System.Globalization.CultureInfo.InvariantCulture);
        int n = 0;
        while (true)
        {
            yield return c.Point("điểm đặt bản chép (Enter = xong)", b, null, "");
            // Any keyword answer ends the loop just like Enter, so a stray key never places a
            // copy.
            if (c.R.None || c.R.Key != null) break;
            // The value is raised before the first copy, so the first placed copy already shows
            // source plus one step, and the source keeps its own number.
            cur += step; n++;
            string nd = cur.ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture);
            // With no decimals the value is rounded and padded to the original width; a negative
            // value with width 3 prints as "-005", since D pads digits only.
            if (dec == 0) nd = ((long)Math.Round(cur)).ToString("D" + width, System.Globalization.CultureInfo.InvariantCulture);
            // The copy writes its separator back in the source's style, so a comma number stays a
            // comma number.
            if (m.Value.Contains(',')) nd = nd.Replace('.', ',');
            // Only the matched number is replaced; any prefix or suffix text stays as it was.
            string nv = v.Substring(0, m.Index) + nd + v.Substring(m.Index + m.Length);
            // Each copy is offset from the base point, not from the source's insert point, so the
            // picked base acts as a handle that is dragged to each click.
            foreach (var cp in c.Ed.Copy(new[] { src }, c.R.X - b.X, c.R.Y - b.Y))
            {
                if (cp is TextEntity te) c.Ed.EditProps(new Entity[] { cp }, x => { te.Value = nv; }, "Số tăng dần");
                else if (cp is MText mt) c.Ed.EditProps(new Entity[] { cp }, x => { mt.Value = nv; }, "Số tăng dần");
            }
        }
        if (n > 0) c.Note("Đã chép " + n + " chữ số tăng dần (bước " + F(step) + ")");
    }

    // ── chữ — viết dòng tiếp ──
    // Chọn 1 TEXT có sẵn → hỏi nội dung → chép TEXT xuống DƯỚI dòng trước 1.5 chiều cao với
    // nội dung mới; tiếp tục từ dòng mới.
    static IEnumerable<Ask> TextNextCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn chữ có sẵn", e => e is TextEntity && !(e is AttributeDefinition) ? null : "Chọn một TEXT");
        if (c.R.None || c.R.Ent is null) yield break;
        var prev = (TextEntity)c.R.Ent;
        int n = 0;
        while (true)
        {
            yield return c.Text("nội dung dòng tiếp theo (Enter = xong)", "", true);
            if (c.R.None || string.IsNullOrEmpty(c.R.Text)) break;
            // The offset runs perpendicular to the text baseline toward its lower side: at
            // rotation 0, (sin, -cos) is (0, -1), so a text of height 2.5 moves 3.75 straight
            // down.
            double h = 1.5 * prev.Height, ux = Math.Sin(prev.Rotation), uy = -Math.Cos(prev.Rotation);
            var cp = c.Ed.Copy(new Entity[] { prev }, h * ux, h * uy).OfType<TextEntity>().FirstOrDefault();
            if (cp is null) break;
            string val = c.R.Text;
            c.Ed.EditProps(new[] { cp }, x => { cp.Value = val; }, "Viết dòng tiếp theo");
            // The next line is measured from the new copy, so a rotated or resized text keeps its
            // spacing on every following line.
            prev = cp; n++;
        }
        if (n > 0) c.Note("Đã viết " + n + " dòng tiếp theo");
    }

    // HÀN (ghép nối) các chữ thành một: sắp theo dòng (trên xuống) rồi theo trục chữ (trái sang
    // phải), nối bằng KHOẢNG TRẮNG vào chữ đầu, xóa các chữ sau
    static IEnumerable<Ask> TextJoinCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các chữ cần hàn thành một");
        if (c.R.None || c.R.Sel is null) yield break;
        var ts = c.R.Sel.OfType<TextEntity>().Where(t => !(t is AttributeDefinition) && !(t is AttributeEntity)).ToList();
        if (ts.Count < 2) { c.Note("Cần ít nhất hai TEXT"); yield break; }
        double a = ts[0].Rotation, ux = Math.Cos(a), uy = Math.Sin(a);   // ngang theo trục chữ
        // Texts are grouped into rows by their distance across the baseline in steps of half the
        // first text's height, and the highest row comes first. Texts whose distances round to the
        // same step count as one row even when their baselines differ a little.
        var ord = ts.OrderByDescending(t => Math.Round((-t.InsertPoint.X * uy + t.InsertPoint.Y * ux) / (0.5 * ts[0].Height)))
                    .ThenBy(t => t.InsertPoint.X * ux + t.InsertPoint.Y * uy).ToList();
        string joined = string.Join(" ", ord.Select(t => t.Value.Trim()));
        var keep = ord[0];
        c.Ed.Begin("Hàn chữ");
        // The rewrite and the deletions sit in one Begin/End group, so both undo as one step; the
        // first text in reading order keeps its style and position.
        try { c.Ed.EditProps(new[] { (Entity)keep }, x => { keep.Value = joined; }, "Hàn chữ"); c.Ed.Delete(ord.Skip(1).Cast<Entity>().ToList()); }
        finally { c.Ed.End(); }
        c.Note("Đã hàn " + ts.Count + " chữ: \"" + joined + "\"");
    }

    // trị số đầu tiên trong nội dung một chữ (TEXT hoặc MTEXT)
    static bool NumOf(Entity e, out double v)
    {
        v = 0;
        string s = TextOf(e);
        if (s is null) return false;
        if (e is MText tm) s = CadScene.MTextPlain(tm);
        // Spaces are removed before matching, so "1 250" reads as 1250. Only the first number
        // counts, and either a comma or a dot may mark the decimals.
        var m = Regex.Match(s.Replace(" ", ""), @"-?\d+(?:[.,]\d+)?");
        return m.Success && double.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    // TÍNH trên các chữ số (TEXT/MTEXT có số): phép chọn
    // [C cộng / T trừ / N nhân / H chia / B trung bình / L lớn nhất / M nhỏ nhất], trừ/chia giữ
    // chữ đầu, kết quả in theo số lẻ của chữ nguồn (tối đa 4). Sau khi tính, bấm điểm
    // để ghi kết quả thành một chữ mới tại đó (chữ đầu làm mẫu), hoặc Enter bỏ.
    static IEnumerable<Ask> TextCalcCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các chữ số cần tính");
        if (c.R.None || c.R.Sel is null) yield break;
        var items = Texts(c.R.Sel);
        var vs = new List<double>(); var used = new List<Entity>();
        foreach (var e in items)
            if (NumOf(e, out double v)) { vs.Add(v); used.Add(e); }
        if (vs.Count == 0) { c.Note("Không có chữ số trong tập chọn"); yield break; }
        // A stored "op" of 0 offers C as the default; for any other stored value no default is
        // offered.
        yield return c.Key("phép tính [C cộng / T trừ / N nhân / H chia / B trung bình / L lớn nhất / M nhỏ nhất]",
            "C T N H B L M", c.Mem("op", 0) == 0 ? "C" : null);
        if (c.R.None) yield break;
        // A plain Enter with no key chosen falls back to addition.
        string op = (c.R.Key ?? "C").ToUpperInvariant();
        double r;
        switch (op)
        {
            // Subtraction and division work from the first selected text, so the selection order
            // decides the result.
            case "T": r = vs[0] - vs.Skip(1).Sum(); break;             // trừ
            case "N": r = vs.Aggregate(1.0, (x, y) => x * y); break;    // nhân
            // Dividing by a zero turns the result into NaN, and NaN then stays through the
            // remaining divisions, so the error is shown instead of infinity.
            case "H": r = vs.Skip(1).Aggregate(vs[0], (x, y) => y == 0 ? double.NaN : x / y); break; // chia
            case "B": r = vs.Average(); break;                          // trung bình
            case "L": r = vs.Max(); break;                              // lớn nhất
            case "M": r = vs.Min(); break;                              // nhỏ nhất
            default: r = vs.Sum(); break;                               // mặc định C — cộng
        }
        // in số lẻ theo chữ số thập phân của chữ nguồn (tối đa 4 lẻ)
        int dec = Math.Min(4, Math.Max(0, used.Select(e =>
        {
            // Decimal places are counted from the raw text, not from the parsed number, so "2.50"
            // counts as two.
            var m = Regex.Match(TextOf(e), @"[.,](\d+)");
            return m.Success ? m.Groups[1].Value.Length : 0;
        }).DefaultIfEmpty(0).Max()));
        string rs = double.IsNaN(r) ? "lỗi (chia 0)" : r.ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture);
        c.Note($"Kết quả ({vs.Count} số): {rs} — bấm điểm để ghi kết quả hoặc Enter");
        yield return c.Point("điểm ghi kết quả (Enter = không ghi)", null, null, "");
        // A NaN result is never written as a text; it is only reported.
        if (c.R.None || c.R.Key != null || double.IsNaN(r)) { c.Note("Kết quả: " + rs); yield break; }
        // The new text takes its height from the first used text and takes its rotation only when
        // that text is a TEXT; an MTEXT source gives 0.
        c.Ed.AddText(rs, c.R.X, c.R.Y, HeightOf(used[0]), (used[0] as TextEntity)?.Rotation ?? 0);
        c.Note("Đã ghi kết quả " + rs);
    }

    // tạo/đặt KIỂU CHỮ NHANH: hỏi tên + tệp phông + hệ số rộng, đặt làm kiểu hiện hành
    static IEnumerable<Ask> TextStyleQCmd(ScriptCtx c)
    {
        yield return c.Text("tên kiểu chữ", "VN_ARIAL", true);
        if (c.R.None) yield break;
        string name = string.IsNullOrWhiteSpace(c.R.Text) ? "VN_ARIAL" : c.R.Text.Trim();
        yield return c.Text("tệp phông (arial.ttf, times.ttf, romans.shx…)", "arial.ttf", true);
        if (c.R.None) yield break;
        string font = string.IsNullOrWhiteSpace(c.R.Text) ? "arial.ttf" : c.R.Text.Trim();
        yield return c.Number("hệ số rộng", c.Mem("w", 0.8), null, false, false, null);
        // A width of zero, a negative width, or NaN ends the command, because !(x > 0) is also
        // true for NaN.
        if (c.R.None || !(c.R.Num > 0)) yield break;
        double w = c.R.Num; c.SetMem("w", w);
        var doc = c.Doc;
        if (doc.TextStyles.TryGetValue(name, out var ex))
        {
            c.Ed.ChosenTextStyle = ex;
            // Setting the header is tried without stopping the command if it throws; the editor's
            // chosen style has already been set.
            try { doc.Header.CurrentTextStyleName = ex.Name; } catch { }
            c.Note("Kiểu chữ " + name + " đã có — đặt làm kiểu hiện hành");
        }
        else
        {
            var st = new TextStyle(name) { Filename = font, Width = w };
            c.Ed.RunFn("Tạo kiểu chữ " + name, () =>
            {
                // The Contains check lets redo run again without adding the style twice.
                if (!doc.TextStyles.Contains(name)) doc.TextStyles.Add(st);
                try { doc.Header.CurrentTextStyleName = st.Name; } catch { }
                c.Ed.ChosenTextStyle = st;
            }, () =>
            {
                c.Ed.ChosenTextStyle = null;
                // Undo clears the editor's chosen style rather than putting back the style that
                // was chosen before.
                try { doc.TextStyles.Remove(name); } catch { }
            }, new List<Entity>());
            c.Note("Đã tạo kiểu chữ " + name + " (" + font + ", rộng " + F(w) + ") — kiểu hiện hành");
        }
    }

    // ── lớp ──

    static IEnumerable<Ask> LayAllCmd(ScriptCtx c, Func<Entity, bool> what, string label)
    {
        string cur = c.Ed.CurrentLayer?.Name ?? "0";   // mặc định = lớp hiện hành
        yield return c.Text("tên lớp cho mọi " + label + " của bản vẽ (Enter = lớp hiện hành " + cur + ")", cur, true);
        if (c.R.None) yield break;
        string name = string.IsNullOrWhiteSpace(c.R.Text) ? cur : c.R.Text.Trim();
        // This looks only at the editor's current space, not at every block.
        var ents = c.Ed.Space.Entities.Where(what).ToList();
        if (ents.Count == 0) { c.Note("Không có " + label + " nào"); yield break; }
        c.Ed.Begin("Mọi " + label + " về lớp " + name);
        try { var ly = LayerFor(c, name); c.Ed.SetLayer(ents, ly); }
        finally { c.Ed.End(); }
        c.Note("Đã chuyển " + ents.Count + " " + label + " về lớp " + name);
    }

    // lớp theo tên (tạo mới nếu chưa có)
    static Layer LayerFor(ScriptCtx c, string name, short aci = 7)
    {
        var doc = c.Doc;
        if (doc.Layers.TryGetValue(name, out var ex)) return ex;
        Layer nl = new Layer(name) { Color = new Color(aci) };
        c.Ed.RunFn("Tạo lớp " + name, () => { if (!doc.Layers.Contains(name)) doc.Layers.Add(nl); },
            () => { try { doc.Layers.Remove(name); } catch { } }, new List<Entity>());
        // The layer is read back from the table, so the caller gets the entry that is actually
        // stored once the creation has run.
        return doc.Layers.TryGetValue(name, out var lyr) ? lyr : nl;
    }

    static IEnumerable<Ask> LayerQuickCmd(ScriptCtx c)
    {
        yield return c.Text("tên lớp mới", "", true);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        string name = c.R.Text.Trim();
        // Names containing characters that layer names cannot hold are rejected before any layer
        // is created.
        if (name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0) { c.Note("Tên lớp có ký tự không hợp lệ"); yield break; }
        short aci = 7;   // ACI mặc định khi tạo lớp mới = trắng (7)
        // Color is asked only for a new layer; an existing layer keeps its own color.
        if (!c.Doc.Layers.Contains(name))
        {
            yield return c.Number("màu (1–255)", c.Mem("aci", 7), null, false, false, null);
            if (c.R.None) yield break;
            // The answer is rounded and clamped to the color index range 1–255.
            aci = (short)Math.Max(1, Math.Min(255, (int)Math.Round(c.R.Num))); c.SetMem("aci", aci);
        }
        c.Ed.Begin("Tạo nhanh lớp " + name);
        try { var ly = LayerFor(c, name, aci); c.Ed.CurrentLayer = ly; }
        finally { c.Ed.End(); }
        c.Note("Lớp hiện hành: " + name);
    }

    // ── nét / điền ──

    // chép hatch mẫu vào từng vùng kín tại điểm bấm; dời = chép vào một vùng rồi xóa hatch gốc
    static IEnumerable<Ask> HatchToRegionCmd(ScriptCtx c, bool move)
    {
        yield return c.Pick(move ? "chọn hatch cần dời" : "chọn hatch mẫu", e => e is Hatch ? null : "Chọn hatch");
        if (c.R.None || c.R.Ent is null) yield break;
        var src = (Hatch)c.R.Ent;
        int n = 0;
        while (true)
        {
            yield return c.Point("điểm bên trong vùng " + (move ? "mới" : "cần hatch") + " (Enter = xong)", null, null, "");
            if (c.R.None || c.R.Key != null) break;
            var hit = c.C.ScriptRegion(c.R.X, c.R.Y, out string msg);
            if (hit is null) { c.Note(msg ?? "Không thấy vùng kín"); continue; }
            var h = (Hatch)src.Clone();
            // The copy is made non-associative because its boundary comes from the picked region,
            // not from the source's boundary objects.
            h.IsAssociative = false;
            // Each loop's direction comes from the sign of its area, so outer and inner loops keep
            // the nesting the hatch needs.
            h.Paths = hit.Paths.Select(l => HatchBoundary.ToPath(l, HatchBoundary.Area(l) > 0)).ToList();
            h.SeedPoints = new List<XY> { c.R.P };
            c.Ed.AddEntities(new List<Entity> { h }, move ? "Dời hatch" : "Chép hatch");
            n++;
            // Moving places one copy and then deletes the source, so only one region is taken.
            if (move) { c.Ed.Delete(new[] { src }); break; }
        }
        if (n > 0) c.Note(move ? "Đã dời hatch sang vùng mới" : "Đã chép hatch sang " + n + " vùng");
    }

    // xoay/PHÓNG MẪU hatch: xoay và nhân các BasePoint, Offset, cộng góc của từng đường mẫu,
    // nhân chiều dài nét đứt; PatternAngle/PatternScale của entity cũng được cập nhật theo.
    internal static void HatchPatternXf(Hatch h, double da, double k)
    {
        if (h.Pattern is null || h.IsSolid) return;
        double cs = Math.Cos(da), sn = Math.Sin(da);
        foreach (var ln in h.Pattern.Lines)
        {
            var bp = ln.BasePoint;
            // The base point and the offset are rotated by da and then scaled by k, so the pattern
            // rotates about the drawing origin.
            ln.BasePoint = new XY((bp.X * cs - bp.Y * sn) * k, (bp.X * sn + bp.Y * cs) * k);
            var off = ln.Offset;
            ln.Offset = new XY((off.X * cs - off.Y * sn) * k, (off.X * sn + off.Y * cs) * k);
            ln.Angle += da;
            // Dash lengths are rescaled only when k is not 1, so a pure rotation leaves the lists
            // untouched.
            if (k != 1) ln.DashLengths = ln.DashLengths.Select(x => x * k).ToList();
        }
        // The stored angle and scale are updated together with the line geometry, so a later
        // absolute change computes its delta from the right base.
        HAngF?.SetValue(h, h.PatternAngle + da);
        HScaleF?.SetValue(h, h.PatternScale * k);
    }

    // đặt góc mẫu tuyệt đối (độ) hoặc tỉ lệ mẫu tuyệt đối cho các hatch có mẫu
    static IEnumerable<Ask> HatchPatCmd(ScriptCtx c, bool angle)
    {
        yield return c.Select(angle ? "chọn hatch cần đổi góc mẫu" : "chọn hatch cần đổi tỉ lệ mẫu");
        if (c.R.None || c.R.Sel is null) yield break;
        var hs = c.R.Sel.OfType<Hatch>().Where(h => !h.IsSolid && h.Pattern is not null).ToList();   // gradient/solid không có mẫu
        if (hs.Count == 0) { c.Note("Không có hatch có mẫu trong tập chọn"); yield break; }
        if (angle)
        {
            yield return c.Number("góc mẫu mới (độ)", hs[0].PatternAngle * 180 / Math.PI, null, false, false, null);
            if (c.R.None) yield break;
            double an = c.R.Num * Math.PI / 180;
            // The absolute angle becomes a delta from each hatch's own current angle, so hatches
            // at different angles all end at the same one.
            c.Ed.EditProps(hs, e => { var h = (Hatch)e; HatchPatternXf(h, an - h.PatternAngle, 1); }, "Góc mẫu hatch");
            c.Note("Đã đặt góc mẫu " + F(c.R.Num) + "° cho " + hs.Count + " hatch");
        }
        else
        {
            yield return c.Number("tỉ lệ mẫu mới", hs[0].PatternScale > 0 ? hs[0].PatternScale : 1, null, false, false, null);
            if (c.R.None || !(c.R.Num > 0)) yield break;
            double sc = c.R.Num;
            // A scale of 0 or less is read as 1, so the ratio never divides by zero.
            c.Ed.EditProps(hs, e => { var h = (Hatch)e; double os = h.PatternScale > 0 ? h.PatternScale : 1; HatchPatternXf(h, 0, sc / os); }, "Tỉ lệ mẫu hatch");
            c.Note("Đã đặt tỉ lệ mẫu " + F(sc) + " cho " + hs.Count + " hatch");
        }
    }

    // chia đôi mỗi LINE tại trung điểm thành hai LINE
    static IEnumerable<Ask> LineHalfCmd(ScriptCtx c)
    {
        yield return c.Select("chọn các LINE cần chia đôi");
        if (c.R.None || c.R.Sel is null) yield break;
        var ls = c.R.Sel.OfType<Line>().ToList();
        if (ls.Count == 0) { c.Note("Không có LINE trong tập chọn"); yield break; }
        var parts = new List<Entity>();
        foreach (var l in ls)
        {
            var mid = new XYZ((l.StartPoint.X + l.EndPoint.X) / 2, (l.StartPoint.Y + l.EndPoint.Y) / 2, (l.StartPoint.Z + l.EndPoint.Z) / 2);
            var first = (Line)l.Clone(); first.EndPoint = mid;
            var second = (Line)l.Clone(); second.StartPoint = mid;
            parts.Add(first); parts.Add(second);
        }
        c.Ed.Begin("Chia đôi LINE");
        // Deleting the originals and adding the halves sit in one Begin/End group and undo as one
        // step.
        try { c.Ed.Delete(ls.Cast<Entity>().ToList()); c.Ed.AddEntities(parts, "Chia đôi LINE"); }
        finally { c.Ed.End(); }
        c.Note("Đã chia đôi " + ls.Count + " LINE");
    }

    // khung bao (x0,y0)-(x1,y1) của các đối tượng theo các điểm hình vẽ
    static bool BoxOf(IEnumerable<Entity> es, ScriptCtx c, out double x0, out double y0, out double x1, out double y1)
    {
        x0 = y0 = double.MaxValue;
        x1 = y1 = double.MinValue;
        // Bounds come from the drawn primitives, which are capped at 40000, and not from the
        // stored entity data.
        foreach (var p in c.PrimsOf(es, 40000))
        {
            if (p.Pts is null) continue;
            for (int i = 0; i + 1 < p.Pts.Length; i += 2)
            {
                x0 = Math.Min(x0, p.Pts[i]); x1 = Math.Max(x1, p.Pts[i]);
                y0 = Math.Min(y0, p.Pts[i + 1]); y1 = Math.Max(y1, p.Pts[i + 1]);
            }
        }
        // No points found leaves min above max, so the result is false.
        return x1 >= x0;
    }

    // dời tập đối tượng sao cho tâm khung bao trùng tâm khung bao của đối tượng làm khung
    static IEnumerable<Ask> MoveCenterCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng cần dời vào tâm");
        if (c.R.None || c.R.Sel is null || c.R.Sel.Count == 0) yield break;
        var es = c.R.Sel.ToList();
        // The frame cannot come from the set being moved, since moving it would shift its own
        // target center.
        yield return c.Pick("chọn hình chữ nhật / đường kín làm khung", e => es.Contains(e) ? "Chọn đối tượng khác tập đã chọn" : null);
        if (c.R.None || c.R.Ent is null) yield break;
        if (!BoxOf(new[] { c.R.Ent }, c, out double fx0, out double fy0, out double fx1, out double fy1)
            || !BoxOf(es, c, out double sx0, out double sy0, out double sx1, out double sy1))
        { c.Note("Không đo được khung"); yield break; }
        double dx = (fx0 + fx1) / 2 - (sx0 + sx1) / 2;
        double dy = (fy0 + fy1) / 2 - (sy0 + sy1) / 2;
        c.Ed.Move(es, dx, dy);
        c.Note("Đã dời " + es.Count + " đối tượng vào tâm khung (" + F(dx) + ", " + F(dy) + ")");
    }
}
