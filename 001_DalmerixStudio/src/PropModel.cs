/*
 * Builds the rows of a properties panel for the current selection and turns text typed into a row
 * back into an edit of the drawing. Build drops null entities and entities from another document.
 * It then adds shared rows, each showing the one text all entities agree on or the Varies marker,
 * followed by the annotative rows. For a single entity, Single adds type-specific rows and
 * read-only extended data. Each editable row has a Set callback that returns null on success or a
 * message to show; the change goes through CadEditor or a helper such as KtPin, AssocArray,
 * LayoutOps or ApplyDyn. Numbers are printed with F and parsed with Num, both in the invariant
 * culture, so the same text round-trips on any locale.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using AC = ACadSharp.Color;

namespace Dalmerix.Studio;

/// <summary>
/// Model của bảng Properties.
///
/// Nhiều đối tượng → giá trị chung (hoặc *khác nhau*), sửa ghi 1 dòng lịch sử
/// cho cả nhóm; một đối tượng → thêm mọi thuộc tính riêng của nó. Dòng không
/// có Set chỉ để đọc.
///
/// Giá trị giữ ở chuỗi; mỗi dòng tự kiểm tra chữ gõ vào. Sửa đi qua
/// CadEditor.EditProps.
/// </summary>
public static class PropModel
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in both formatting and parsing,
    /// whatever the machine locale.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    public static string? PendingCmd;

    /// <summary>
    /// Marker shown when the selected entities disagree. A Set callback that receives it back
    /// unchanged either rejects it or treats it as "not Có".
    /// </summary>
    public const string Varies = "*khác nhau*";
    /// <summary>
    /// Values within 5e-10 of zero print as "0". Anything else gets at most four decimals with
    /// trailing zeros dropped: 1.23456 → "1.2346", 2.5 → "2.5".
    /// </summary>
    public static string F(double v) => Math.Abs(v) < 5e-10 ? "0" : v.ToString("0.####", CI);

    /// <summary>
    /// Entry 0 is a placeholder so that ACI numbers 1–7 index their names directly; ColorText only
    /// reads indexes 1–7.
    /// </summary>
    private static readonly string[] AciNames = { "", "Đỏ", "Vàng", "Xanh lá", "Xanh lơ", "Xanh dương", "Tím", "Trắng / đen" };
    /// <summary>
    /// Every LineWeightType value, read once. It is used both to build the dropdown texts and to
    /// map a chosen text back to a value.
    /// </summary>
    private static readonly LineWeightType[] Weights = (LineWeightType[])Enum.GetValues(typeof(LineWeightType));

    /// <summary>
    /// Radians to a degree string through F, e.g. π/2 → "90".
    /// </summary>
    private static string Deg(double rad) => F(rad * 180 / Math.PI);
    /// <summary>
    /// Null becomes empty and fails. Commas are replaced by dots, so "2,5" parses as 2.5, and a
    /// comma cannot act as a thousands separator.
    /// </summary>
    public static bool Num(string? s, out double v) =>
        double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, CI, out v);

    /// <summary>
    /// Checks ByLayer, then ByBlock, then true colour, then index. Index 1 prints as "1 Đỏ", while
    /// index 8 prints just "8".
    /// </summary>
    public static string ColorText(AC c)
    {
        if (c.IsByLayer) return "ByLayer";
        if (c.IsByBlock) return "ByBlock";
        if (c.IsTrueColor) return $"RGB {c.R},{c.G},{c.B}";
        return c.Index is >= 1 and <= 7 ? $"{c.Index} {AciNames[c.Index]}" : c.Index.ToString(CI);
    }
    /// <summary>
    /// Accepts every text ColorText produces. On failure `c` stays ByLayer and false is returned.
    /// </summary>
    public static bool ParseColor(string? s, out AC c)
    {
        c = AC.ByLayer;
        s = (s ?? "").Trim();
        // Keyword matches ignore case, so "bylayer" is accepted.
        if (s.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) { c = AC.ByBlock; return true; }
        if (s.StartsWith("RGB", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after "RGB" is split on commas, spaces and semicolons: "RGB 255,0,0" →
            // ["255","0","0"]. Exactly three byte values are required.
            var p = s[3..].Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 3 && byte.TryParse(p[0], out var r) && byte.TryParse(p[1], out var g) && byte.TryParse(p[2], out var b)) { c = new AC(r, g, b); return true; }
            return false;
        }
        // Only the first space-separated token is read, so a dropdown text like "1 Đỏ" parses as
        // index 1. Values 0 and above 255 are rejected.
        if (short.TryParse(s.Split(' ')[0], CI, out var i) && i is >= 1 and <= 255) { c = new AC(i); return true; }
        return false;
    }
    /// <summary>Chữ ở dropdown ↔ LineWeight. 100 = 1.00 mm, 25 = 0.25 mm.</summary>
    public static string WeightText(LineWeightType w) => w switch
    {
        LineWeightType.ByLayer => "ByLayer",
        LineWeightType.ByBlock => "ByBlock",
        LineWeightType.Default => "Mặc định",
        _ => ((short)w / 100.0).ToString("0.00", CI) + " mm",
    };
    /// <summary>Dropdown giấu Standard.</summary>
    internal static List<string> WeightChoices() =>
        Weights.Where(w => w != LineWeightType.Standard).Select(WeightText).Distinct().ToList();
    /// <summary>
    /// Maps back by exact text comparison with WeightText over all enum values, returning the first
    /// match. An unknown text leaves ByLayer and returns false.
    /// </summary>
    internal static bool ParseWeight(string s, out LineWeightType w)
    {
        foreach (var c in Weights)
            if (WeightText(c) == s) { w = c; return true; }
        w = LineWeightType.ByLayer;
        return false;
    }

    /// <summary>Tên loại bằng tiếng Việt.</summary>
    internal static string TypeName(Entity e) => e switch
    {
        Line => "Đường thẳng", Arc => "Cung", Circle => "Đường tròn",
        LwPolyline => "Đa tuyến", AttributeDefinition => "Định nghĩa thuộc tính",
        TextEntity => "Chữ", MText => "Chữ nhiều dòng", TableEntity => "Bảng",
        Insert i when AssocArray.Of(i) != null => "Mảng liên kết",
        Insert i when DynBlock.Definition(i) != null => "Block động",
        Insert => "Block",
        Hatch => "Mặt cắt (hatch)", Region => "Vùng (REGION)",
        Dimension => "Kích thước", Ellipse => "Elip", Spline => "Spline",
        Wipeout => "Vùng che", Viewport => "Khung nhìn", PdfUnderlay => "Nền PDF",
        DwfUnderlay => "Nền DWF", DgnUnderlay => "Nền DGN",
        _ => e.GetType().Name,
    };
    /// <summary>
    /// Projects each entity to text and stops after two distinct values. The list pattern matches
    /// only when exactly one distinct value exists. Example: "ByLayer", "ByLayer", "1 Đỏ" gives two
    /// values → Varies.
    /// </summary>
    private static string Common<T>(IList<Entity> es, Func<Entity, T> get, Func<T, string> text)=>
        es.Select(e => text(get(e))).Distinct().Take(2).ToList() is [var v] ? v : Varies;

    /// <summary>
    /// Adds the pin row only when every entity resolves to an owner through KtAlign.Owner. An owner
    /// that is not yet pinned must also have no NotPinnable reason; otherwise the row is left out
    /// entirely.
    /// </summary>
    private static void PinRow(CadEditor ed, List<Entity> es, List<PropRow> o, string g)
    {
        var doc = ed.Doc;
        var pins = KtPin.Load(doc);
        var owners = es.Select(e => KtAlign.Owner(doc, e)).ToList();
        if (owners.Any(e => e == null || (KtPin.RecOf(doc, pins, e) == null && KtPin.NotPinnable(doc, e) != null))) return;
        // The distinct pinned states of the owners. Two entries mean a mix. `stat[0]` is always
        // present because Build never calls this with an empty list.
        var stat = owners.Select(e => KtPin.RecOf(doc, pins, e) != null).Distinct().ToList();
        o.Add(new PropRow
        {
            Group = g, Name = "Ghim",
            Value = stat.Count > 1 ? Varies : stat[0] ? "Có" : "Không",
            Edit = PropEdit.Choice, Choices = new() { "Có", "Không" },
            Set = s =>
            {
                // Pinning is given the selected entities, and KtPin.Pin collects every failure
                // reason. Any collected reason turns into one joined message, even if some
                // entities were pinned.
                if (s == "Có") { var why = new List<string>(); KtPin.Pin(ed, es, why); return why.Count == 0 ? null : "Không ghim được: " + string.Join("; ", why); }
                // Unpinning works on the resolved owners rather than the selected entities.
                if (s == "Không") { KtPin.Unpin(ed, owners); return null; }
                // Any other text, including the Varies marker, is refused.
                return "Chọn Có hoặc Không";
            },
        });
    }

    /// <summary>
    /// Row order is: KtTypes rows (single entity only), type, pin, colour, layer, linetype,
    /// linetype scale, line weight, annotative rows, then Single's rows for a single entity.
    /// </summary>
    public static List<PropRow> Build(CadEditor ed, IList<Entity> sel)
    {
        var rows = new List<PropRow>();
        // Vật đã xóa hoặc thuộc tài liệu khác: loại ngay.
        var es = sel.Where(e => e != null && e.Document == ed.Doc).ToList();
        // An empty or fully filtered selection yields no rows at all, so later code can rely on
        // `es` being non-empty.
        if (es.Count == 0) return rows;
        // Runs before the shared rows, so its rows come first in the list.
        if (es.Count == 1) KtTypes.Rows(ed, es[0], rows);
        var doc = ed.Doc;
        const string H = "Chung";

        // ── Chung: mọi thứ đều có ──
        rows.Add(new() { Group = H, Name = "Loại", Value = es.Count == 1 ? TypeName(es[0]) : Common(es, TypeName, x => x) != Varies ? $"{TypeName(es[0])} ({es.Count})" : $"Nhiều loại ({es.Count})" });
        PinRow(ed, es, rows, H);

        // The dropdown offers ByLayer, ByBlock and ACI 1–9 as ColorText formats them. Being
        // EditableChoice, the row also accepts typed text such as "RGB 10,20,30" or "200".
        rows.Add(new()
        {
            Group = H, Name = "Màu", Value = Common(es, e => e.Color, ColorText),
            Edit = PropEdit.EditableChoice,
            Choices = new[] { "ByLayer", "ByBlock" }.Concat(Enumerable.Range(1, 9).Select(i => ColorText(new AC((short)i)))).ToList(),
            Set = s => { if (!ParseColor(s, out var c)) return "Màu không hợp lệ (ByLayer, ByBlock, 1–255, RGB r,g,b)"; ed.EditProps(es, e => e.Color = c, "Đổi màu"); return null; },
        });
        // Layer names are sorted case-insensitively for the current culture. An entity without a
        // layer counts as "". The edit goes through ed.SetLayer instead of EditProps.
        rows.Add(new()
        {
            Group = H, Name = "Lớp", Value = Common(es, e => e.Layer?.Name ?? "", x => x),
            Edit = PropEdit.Choice,
            Choices = doc.Layers.Select(l => l.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
            Set = s => { if (!doc.Layers.TryGetValue(s, out var l)) return $"Không có lớp {s}"; ed.SetLayer(es, l); return null; },
        });
        // Linetypes are listed in table order. A typed name must exist in the document's linetype
        // table.
        rows.Add(new()
        {
            Group = H, Name = "Kiểu đường", Value = Common(es, e => e.LineType?.Name ?? "", x => x),
            Edit = PropEdit.Choice, Choices = doc.LineTypes.Select(l => l.Name).ToList(),
            Set = s => { if (!doc.LineTypes.TryGetValue(s, out var lt)) return $"Không có kiểu đường {s}"; ed.EditProps(es, e => e.LineType = lt, "Đổi kiểu đường"); return null; },
        });
        // Zero and negative scales are refused before any history entry is written.
        rows.Add(new()
        {
            Group = H, Name = "Tỉ lệ kiểu đường", Value = Common(es, e => e.LineTypeScale, F),
            Edit = PropEdit.Number,
            Set = s => { if (!Num(s, out var v) || v <= 0) return "Cần số > 0"; ed.EditProps(es, e => e.LineTypeScale = v, "Tỉ lệ kiểu đường"); return null; },
        });
        // The choices hide Standard, but ParseWeight still searches every enum value.
        rows.Add(new()
        {
            Group = H, Name = "Độ dày nét", Value = Common(es, e => e.LineWeight, WeightText),
            Edit = PropEdit.Choice, Choices = WeightChoices(),
            Set = s =>
            {
                // An unmatched text is refused here; no edit is made.
                if (!ParseWeight(s, out var w)) return "Độ dày nét không hợp lệ";
                ed.EditProps(es, e => e.LineWeight = w, "Độ dày nét");
                return null;
            },
        });

        // Adds rows only when every entity can carry annotative scales, and edits only when no
        // block reference is in the group.
        AnnoRows(ed, es, rows);
        // Một đối tượng → mọi thuộc tính nó có
        if (es.Count == 1) Single(ed, es[0], rows);
        return rows;
    }

    /// <summary>Chú thích tự co: bật/tắt, và danh sách tỉ lệ khi mọi đối tượng đều đã bật.</summary>
    private static void AnnoRows(CadEditor ed, List<Entity> es, List<PropRow> rows)
    {
        // Every entity must either support annotation or already be annotative; otherwise no
        // annotative rows appear.
        if (!es.All(e => AnnoScale.CanAnnotate(e) || AnnoScale.IsAnnotative(e))) return;
        // `all` and `none` are both false for a mix, which shows Varies.
        bool all = es.All(AnnoScale.IsAnnotative), none = !es.Any(AnnoScale.IsAnnotative);
        // With any Insert in the selection the row is shown but not editable.
        bool block = es.Any(e => e is Insert);
        rows.Add(new()
        {
            Group = "Chung", Name = "Chú thích (annotative)",
            Value = all ? "Có" : none ? "Không" : Varies,
            Edit = block ? PropEdit.None : PropEdit.Choice, Choices = new() { "Có", "Không" },
            Set = v =>
            {
                // Only "Có" turns annotation on; any other text, including the Varies marker,
                // turns it off.
                bool on = v == "Có";
                // The current annotation scale object is needed only when switching on. Switching
                // off works even when it is missing.
                var os = ScriptCmds.CannoScaleObj(ed.Doc);
                if (on && os == null) return "Bản vẽ không có danh sách tỉ lệ";
                // AnnoEdit reports how many entities changed. Zero means the reason in `skip` is
                // returned as the error.
                return ed.AnnoEdit(es, e => on ? AnnoScale.Annotate(e, os!) : AnnoScale.Unannotate(e),
                    on ? "Bật chú thích tự co" : "Tắt chú thích tự co", out var skip) > 0 ? null : skip;
            },
        });
        // The scale list is shown only when every entity is annotative.
        if (!all) return;
        // Scale names are sorted by Annot.K before joining. Entities holding the same scales in a
        // different order therefore produce the same text and do not show Varies.
        Func<Entity, string> read = e => string.Join(", ",
            AnnoScale.Contexts(e).Where(c => c.Scale != null)
            .OrderBy(c => Annot.K(c.Scale)).Select(c => c.Scale!.Name));
        rows.Add(new()
        {
            Group = "Chung", Name = "Tỉ lệ chú thích",
            Value = Common(es, read, s => s),
            Edit = PropEdit.EditableChoice,
            Choices = ed.Doc.Scales.Where(x => Annot.K(x) > 0).OrderBy(Annot.K).Select(x => x.Name).ToList(),
            Set = v =>
            {
                // Input is a comma- or semicolon-separated list of scale names. It is fully
                // validated before anything is written.
                var want = new List<Scale>();
                foreach (var nm in (v ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var s = ScriptCmds.FindScaleName(ed.Doc, nm.Trim());
                    // One unknown name aborts the whole edit with nothing changed.
                    if (s == null) return $"Không có tỉ lệ \"{nm.Trim()}\" trong danh sách tỉ lệ của bản vẽ";
                    // A name whose scale matches one already collected, by AnnoTag.Same on
                    // Annot.K, is ignored, so "1:50, 1:50" asks for a single scale.
                    if (!want.Any(w => AnnoTag.Same(Annot.K(w), Annot.K(s)))) want.Add(s);
                }
                // Removing every scale is refused; an annotative object must keep at least one.
                if (want.Count == 0) return "Đối tượng phải còn ít nhất một tỉ lệ chú thích";
                // Scales to add are the wanted ones that are missing from at least one entity.
                var add = want.Where(w => !es.All(e => AnnoScale.Contexts(e).Any(c => AnnoTag.Same(Annot.K(c.Scale), Annot.K(w))))).ToList();
                // Scales to drop are those on any entity that were not asked for. Duplicates
                // across entities are collapsed by their Annot.K key, so each is dropped once.
                var drop = es.SelectMany(AnnoScale.Contexts).Select(c => c.Scale).Where(x => x != null
                    && !want.Any(w => AnnoTag.Same(Annot.K(w), Annot.K(x)))).GroupBy(Annot.K).Select(g => g.First()).ToList();
                string msg = ScriptCmds.ApplyScales(ed, es, add, drop);
                // Only a message starting with "Không đổi được" counts as failure. Any other
                // message from ApplyScales is discarded and the row reports success.
                return msg.StartsWith("Không đổi được") ? msg : null;
            },
        });
    }

    /// <summary>Phần riêng MẢNG LIÊN KẾT. Mỗi dòng sửa trên bản sao (Copy) rồi
    /// ghi bằng AssocArray.Edit. Số hàng/cột/ô không nguyên thì không ghi gì.</summary>
    private static void ArrayRows(CadEditor ed, Insert ins, List<PropRow> o)
    {
        // `d` is a snapshot used only for the displayed values. Each Set re-reads the array at
        // edit time.
        var d = AssocArray.Of(ins)!;
        // Builds a numeric Set callback from a mutator. The text is parsed, the current array
        // definition is copied, the mutator is applied to the copy, and only a null result from
        // the mutator lets AssocArray.Edit write the copy.
        Func<string, Func<AssocArray.Spec, double, string?>, Func<string?, string?>> bind = (what, set) => v =>
        {
            if (!Num(v, out var x)) return "Cần một số";
            var cur = AssocArray.Of(ins);      // Người chọn XÓA MẢNG NGAY trước khi gõ
            if (cur == null) return "Không còn là mảng";
            // Editing a copy means a rejected value never touches the live array definition.
            var n = cur.Copy();
            var e = set(n, x);
            return e ?? AssocArray.Edit(ed, ins, n);
        };
        // Rejects any value with a fractional part: 3 passes, 2.5 returns "Cần số nguyên". The
        // mutator stores `(int)x` into the copy before this check, but the copy is thrown away on
        // error.
        Func<double, string?> whole = x => x != Math.Floor(x) ? "Cần số nguyên" : null;
        // Type and total item count are read-only.
        o.Add(Ro("Mảng liên kết", "Kiểu", d.Rect ? "Chữ nhật" : "Tròn"));
        o.Add(Ro("Mảng liên kết", "Số ô", d.Count.ToString(CI)));
        // A rectangular array shows rows, columns and their spacings. Otherwise the polar fields
        // are shown: item count, fill angle and rotation.
        if (d.Rect)
        {
            o.Add(new() { Group = "Mảng liên kết", Name = "Số hàng", Value = d.Rows.ToString(CI), Edit = PropEdit.Number, Set = bind("hàng", (n, x) => { n.Rows = (int)x; return whole(x); }) });
            o.Add(new() { Group = "Mảng liên kết", Name = "Khoảng hàng", Value = F(d.DH), Edit = PropEdit.Number, Set = bind("khoảng hàng", (n, x) => { n.DH = x; return null; }) });
            o.Add(new() { Group = "Mảng liên kết", Name = "Số cột", Value = d.Cols.ToString(CI), Edit = PropEdit.Number, Set = bind("cột", (n, x) => { n.Cols = (int)x; return whole(x); }) });
            o.Add(new() { Group = "Mảng liên kết", Name = "Khoảng cột", Value = F(d.DC), Edit = PropEdit.Number, Set = bind("khoảng cột", (n, x) => { n.DC = x; return null; }) });
        }
        else
        {
            o.Add(new() { Group = "Mảng liên kết", Name = "Số ô (tròn)", Value = d.N.ToString(CI), Edit = PropEdit.Number, Set = bind("số ô", (n, x) => { n.N = (int)x; return whole(x); }) });
            o.Add(new() { Group = "Mảng liên kết", Name = "Góc điền (°)", Value = F(d.Fill), Edit = PropEdit.Number, Set = bind("góc điền", (n, x) => { n.Fill = x; return null; }) });
            // Not built with `bind` because it is a choice rather than a number. It still re-reads
            // the array and edits a copy.
            o.Add(new() { Group = "Mảng liên kết", Name = "Xoay theo vòng", Value = d.Rot ? "Có" : "Không", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" },
                Set = v => { var n = AssocArray.Of(ins); if (n == null) return "Không còn là mảng"; n = n.Copy(); n.Rot = v == "Có"; return AssocArray.Edit(ed, ins, n); } });
        }
    }

    /// <summary>Dòng SỐ sửa được, có kiểm tra giá trị.</summary>
    private static PropRow NumRow(CadEditor ed, string g, string name, Entity e, double v, Action<double> set, Func<double, string?>? check = null)=>
        new()
        {
            Group = g, Name = name, Value = F(v), Edit = PropEdit.Number,
            Set = s =>
            {
                // Parsing and the optional range check both run before EditProps, so an invalid
                // value never creates a history entry.
                if (!Num(s, out var x)) return "Cần một số";
                if (check?.Invoke(x) is { } err) return err;
                // The setter ignores the lambda's entity argument and writes through the captured
                // closure. The history label is the row name in lower case.
                ed.EditProps(new[] { e }, _ => set(x), "Sửa " + name.ToLowerInvariant());
                // A block reference carrying KT_HOST extended data also has its door hosts rebuilt
                // after the edit.
                if (e is Insert bi && Kx.Has(bi, "KT_HOST"))
                    KtEdit.RebuildHosts(ed, KtEdit.DoorHosts(new[] { bi }));
                return null;
            },
        };
    /// <summary>
    /// A row with no Edit kind and no Set, so the panel shows it read-only.
    /// </summary>
    private static PropRow Ro(string g, string name, string value) => new() { Group = g, Name = name, Value = value };

    /// <summary>
    /// Picks the first matching type branch, then lists extended data for any type. For a polyline,
    /// each segment runs from vertex i to i+1, with the closing segment only when closed. A bulged
    /// segment adds θ·r, where θ = 4·atan|bulge| and r = d/(2·sin(θ/2)); bulge 1 with chord 2 gives
    /// θ = π, r = 1, length π. Area is the shoelace sum plus r²(θ − sin θ) per bulged segment; the
    /// final halving turns that into the circular segment area. The arc sweep is normalised into
    /// [0, 2π): start 350°, end 10° gives 20°.
    /// </summary>
    private static void Single(CadEditor ed, Entity e, List<PropRow> o)
    {
        // Each setter rebuilds the point and keeps the other coordinates, including Z. Length and
        // angle use X and Y only: (0,0)→(3,4) gives 5 and 53.1301°.
        if (e is Line l) { o.Add(NumRow(ed, "Hình học", "Đầu X", e, l.StartPoint.X, x => l.StartPoint = new CSMath.XYZ(x, l.StartPoint.Y, l.StartPoint.Z))); o.Add(NumRow(ed, "Hình học", "Đầu Y", e, l.StartPoint.Y, x => l.StartPoint = new CSMath.XYZ(l.StartPoint.X, x, l.StartPoint.Z))); o.Add(NumRow(ed, "Hình học", "Cuối X", e, l.EndPoint.X, x => l.EndPoint = new CSMath.XYZ(x, l.EndPoint.Y, l.EndPoint.Z))); o.Add(NumRow(ed, "Hình học", "Cuối Y", e, l.EndPoint.Y, y => l.EndPoint = new CSMath.XYZ(l.EndPoint.X, y, l.EndPoint.Z))); var dx2 = l.EndPoint.X - l.StartPoint.X; var dy2 = l.EndPoint.Y - l.StartPoint.Y; o.Add(Ro("Hình học", "Chiều dài", F(Math.Sqrt(dx2 * dx2 + dy2 * dy2)))); o.Add(Ro("Hình học", "Góc", Deg(Math.Atan2(dy2, dx2)) + "°")); }
        else if (e is Arc ac) { o.Add(NumRow(ed, "Hình học", "Tâm X", e, ac.Center.X, x => ac.Center = new CSMath.XYZ(x, ac.Center.Y, ac.Center.Z))); o.Add(NumRow(ed, "Hình học", "Tâm Y", e, ac.Center.Y, y => ac.Center = new CSMath.XYZ(ac.Center.X, y, ac.Center.Z))); o.Add(NumRow(ed, "Hình học", "Bán kính", e, ac.Radius, r => ac.Radius = r, v => v > 0 ? null : "Cần số > 0")); o.Add(NumRow(ed, "Hình học", "Góc đầu (°)", e, ac.StartAngle * 180 / Math.PI, a => ac.StartAngle = a * Math.PI / 180)); o.Add(NumRow(ed, "Hình học", "Góc cuối (°)", e, ac.EndAngle * 180 / Math.PI, a => ac.EndAngle = a * Math.PI / 180)); var sweep = ac.EndAngle - ac.StartAngle; if (sweep < 0) sweep += 2 * Math.PI; o.Add(Ro("Hình học", "Chiều dài cung", F(sweep * ac.Radius))); }
        else if (e is Circle cc) { o.Add(NumRow(ed, "Hình học", "Tâm X", e, cc.Center.X, x => cc.Center = new CSMath.XYZ(x, cc.Center.Y, cc.Center.Z))); o.Add(NumRow(ed, "Hình học", "Tâm Y", e, cc.Center.Y, y => cc.Center = new CSMath.XYZ(cc.Center.X, y, cc.Center.Z))); o.Add(NumRow(ed, "Hình học", "Bán kính", e, cc.Radius, r => cc.Radius = r, v => v > 0 ? null : "Cần số > 0")); o.Add(NumRow(ed, "Hình học", "Đường kính", e, 2 * cc.Radius, d => cc.Radius = d / 2, v => v > 0 ? null : "Cần số > 0")); o.Add(Ro("Hình học", "Chu vi", F(2 * Math.PI * cc.Radius))); o.Add(Ro("Hình học", "Diện tích", F(Math.PI * cc.Radius * cc.Radius))); }
        else if (e is LwPolyline pl) { o.Add(Ro("Hình học", "Số đỉnh", pl.Vertices.Count.ToString(CI))); o.Add(new() { Group = "Hình học", Name = "Khép kín", Value = pl.IsClosed ? "Có" : "Không", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" }, Set = s => { bool cl = s == "Có"; if (cl != pl.IsClosed) ed.EditProps(new[] { e }, _ => pl.IsClosed = cl, cl ? "Khép kín đa tuyến" : "Mở đa tuyến"); return null; } }); o.Add(NumRow(ed, "Hình học", "Bề rộng chung", e, pl.ConstantWidth, v => pl.ConstantWidth = v, v => v >= 0 ? null : "Cần số ≥ 0")); o.Add(NumRow(ed, "Hình học", "Cao độ", e, pl.Elevation, v => pl.Elevation = v)); double len = 0, area = 0; int segs = pl.Vertices.Count; for (int i = 0; i < segs; i++) { if (i == segs - 1 && !pl.IsClosed) break; var p1 = pl.Vertices[i].Location; var p2 = pl.Vertices[(i + 1) % segs].Location; var bulge = pl.Vertices[i].Bulge; double d = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y)); if (bulge == 0) len += d; else { double th = 4 * Math.Atan(Math.Abs(bulge)); len += th * d / (2 * Math.Sin(th / 2)); } area += p1.X * p2.Y - p2.X * p1.Y; if (bulge != 0) { double th = 4 * Math.Atan(bulge), r = d / (2 * Math.Sin(Math.Abs(th) / 2)); area += Math.Sign(bulge) * r * r * (Math.Abs(th) - Math.Sin(Math.Abs(th))); } } o.Add(Ro("Hình học", "Chiều dài", F(len))); if (pl.IsClosed) o.Add(Ro("Hình học", "Diện tích", F(Math.Abs(area) / 2))); }
        else if (e is AttributeDefinition ad) { o.Add(new() { Group = "Thuộc tính", Name = "Thẻ", Value = ad.Tag, Edit = PropEdit.Text, Set = s => { s = (s ?? "").Trim().ToUpperInvariant().Replace(' ', '_'); if (s.Length == 0) return "Thẻ trống"; ed.EditProps(new[] { e }, _ => ad.Tag = s, "Đổi thẻ thuộc tính"); return null; } }); o.Add(new() { Group = "Thuộc tính", Name = "Lời nhắc", Value = ad.Prompt, Edit = PropEdit.Text, Set = s => { ed.EditProps(new[] { e }, _ => ad.Prompt = s ?? "", "Đổi lời nhắc thuộc tính"); return null; } }); o.Add(new() { Group = "Thuộc tính", Name = "Mặc định", Value = ad.Value, Edit = PropEdit.Text, Set = s => { ed.EditProps(new[] { e }, _ => ad.Value = s ?? "", "Đổi giá trị mặc định"); return null; } }); o.Add(new() { Group = "Thuộc tính", Name = "Ẩn", Value = ad.Flags.HasFlag(AttributeFlags.Hidden) ? "Có" : "Không", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" }, Set = s => { ed.EditProps(new[] { e }, _ => ad.Flags = s == "Có" ? ad.Flags | AttributeFlags.Hidden : ad.Flags & ~AttributeFlags.Hidden, "Ẩn / hiện thuộc tính"); return null; } }); o.Add(NumRow(ed, "Thuộc tính", "Chiều cao", e, ad.Height, v => ad.Height = v, v => v > 0 ? null : "Cần số > 0")); o.Add(NumRow(ed, "Thuộc tính", "X", e, ad.InsertPoint.X, v => CadEditor.Translate(ad, v - ad.InsertPoint.X, 0))); o.Add(NumRow(ed, "Thuộc tính", "Y", e, ad.InsertPoint.Y, v => CadEditor.Translate(ad, 0, v - ad.InsertPoint.Y))); }
        else if (e is TextEntity tx) { o.Add(new() { Group = "Chữ", Name = "Nội dung", Value = tx.Value, Edit = PropEdit.Text, Set = s => { ed.SetText(e, s); return null; } }); o.Add(new() { Group = "Chữ", Name = "Kiểu chữ", Value = tx.Style?.Name ?? "", Edit = PropEdit.Choice, Choices = ed.Doc.TextStyles.Select(x => x.Name).ToList(), Set = s => { if (!ed.Doc.TextStyles.TryGetValue(s, out var st)) return "Không có kiểu chữ " + s; ed.EditProps(new[] { e }, _ => tx.Style = st, "Đổi kiểu chữ"); return null; } }); o.Add(NumRow(ed, "Chữ", "Chiều cao", e, tx.Height, v => tx.Height = v, v => v > 0 ? null : "Cần số > 0")); o.Add(NumRow(ed, "Chữ", "Góc (°)", e, tx.Rotation * 180 / Math.PI, v => tx.Rotation = v * Math.PI / 180)); o.Add(NumRow(ed, "Chữ", "Hệ số rộng", e, tx.WidthFactor, v => tx.WidthFactor = v, v => v > 0 ? null : "Cần số > 0")); var plain = tx is { HorizontalAlignment: TextHorizontalAlignment.Left, VerticalAlignment: TextVerticalAlignmentType.Baseline }; var ap = plain ? tx.InsertPoint : tx.AlignmentPoint; o.Add(NumRow(ed, "Chữ", "X", e, ap.X, v => CadEditor.Translate(tx, v - (plain ? tx.InsertPoint : tx.AlignmentPoint).X, 0))); o.Add(NumRow(ed, "Chữ", "Y", e, ap.Y, v => CadEditor.Translate(tx, 0, v - (plain ? tx.InsertPoint : tx.AlignmentPoint).Y))); }
        else if (e is MText mt) { o.Add(new() { Group = "Chữ", Name = "Nội dung", Value = mt.Value, Edit = PropEdit.Text, Set = s => { ed.SetText(e, s); return null; } }); o.Add(NumRow(ed, "Chữ", "Chiều cao", e, mt.Height, v => mt.Height = v, v => v > 0 ? null : "Cần số > 0")); o.Add(NumRow(ed, "Chữ", "X", e, mt.InsertPoint.X, v => mt.InsertPoint = new CSMath.XYZ(v, mt.InsertPoint.Y, mt.InsertPoint.Z))); o.Add(NumRow(ed, "Chữ", "Y", e, mt.InsertPoint.Y, v => mt.InsertPoint = new CSMath.XYZ(mt.InsertPoint.X, v, mt.InsertPoint.Z))); }
        else if (e is TableEntity tb)
        {
            // Table rows are informational except the position. Moving uses CadEditor.Translate by
            // the difference from the current insert point, so the whole table shifts.
            o.Add(Ro("Bảng", "Hàng × cột", $"{tb.Rows.Count} × {tb.Columns.Count}"));
            o.Add(Ro("Bảng", "Kiểu bảng", tb.Style?.Name ?? ""));
            o.Add(NumRow(ed, "Bảng", "X", e, tb.InsertPoint.X, v => CadEditor.Translate(tb, v - tb.InsertPoint.X, 0)));
            o.Add(NumRow(ed, "Bảng", "Y", e, tb.InsertPoint.Y, v => CadEditor.Translate(tb, 0, v - tb.InsertPoint.Y)));
            // Overall size is the sum of the column widths by the sum of the row heights.
            o.Add(Ro("Bảng", "Rộng × cao", F(tb.Columns.Sum(c => c.Width)) + " × " + F(tb.Rows.Sum(r => r.Height))));
            o.Add(Ro("Bảng", "Sửa ô", "nháy đúp bảng (TABLEDIT)"));
        }
        else if (e is Viewport vp) { o.Add(NumRow(ed, "Khung nhìn", "Tâm X", e, vp.Center.X, v => vp.Center = new CSMath.XYZ(v, vp.Center.Y, vp.Center.Z))); o.Add(NumRow(ed, "Khung nhìn", "Tâm Y", e, vp.Center.Y, v => vp.Center = new CSMath.XYZ(vp.Center.X, v, vp.Center.Z))); o.Add(NumRow(ed, "Khung nhìn", "Rộng", e, vp.Width, v => Grips.ResizeViewport(vp, vp.Center.X, vp.Center.Y, v, vp.Height), v => v > 0 ? null : "Cần số > 0")); o.Add(NumRow(ed, "Khung nhìn", "Cao", e, vp.Height, v => Grips.ResizeViewport(vp, vp.Center.X, vp.Center.Y, vp.Width, v), v => v > 0 ? null : "Cần số > 0")); o.Add(new() { Group = "Khung nhìn", Name = "Tỉ lệ", Value = LayoutOps.ScaleText(vp), Edit = PropEdit.EditableChoice, Choices = LayoutOps.StdScales.Select(k => "1:" + k.ToString(CI)).ToList(), Set = s => { if (!LayoutOps.ParseScale(s, out var k)) return "Tỉ lệ dạng 1:100 (hoặc 2:1)"; if (LayoutOps.Locked(vp)) return "Khung nhìn đã khóa"; LayoutOps.SetScale(ed, new[] { vp }, k); return null; } }); o.Add(new() { Group = "Khung nhìn", Name = "Khóa tỉ lệ", Value = LayoutOps.Locked(vp) ? "Có" : "Không", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" }, Set = s => { LayoutOps.SetFlag(ed, new[] { vp }, ViewportStatusFlags.ViewportZoomLocking, s == "Có", s == "Có" ? "Khóa khung nhìn" : "Mở khóa khung nhìn"); return null; } }); o.Add(new() { Group = "Khung nhìn", Name = "Bật", Value = LayoutOps.Off(vp) ? "Không" : "Có", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" }, Set = s => { LayoutOps.SetFlag(ed, new[] { vp }, ViewportStatusFlags.ViewportOff, s != "Có", s == "Có" ? "Bật khung nhìn" : "Tắt khung nhìn"); return null; } }); LayoutOps.VpCenterModel(vp, out var mx, out var my); o.Add(Ro("Khung nhìn", "Tâm nhìn Model", F(mx) + ", " + F(my))); }
        else if (e is Insert iin)
        {
            // The name comes from the definition DynBlock reports when there is one, otherwise
            // from the block record.
            var def = DynBlock.Definition(iin);
            o.Add(Ro("Block", "Tên", def?.Name ?? iin.Block?.Name));
            o.Add(NumRow(ed, "Block", "X", e, iin.InsertPoint.X, v => CadEditor.Translate(iin, v - iin.InsertPoint.X, 0)));
            o.Add(NumRow(ed, "Block", "Y", e, iin.InsertPoint.Y, v => CadEditor.Translate(iin, 0, v - iin.InsertPoint.Y)));
            // Rotates about the insert point by the difference between the new and current angle:
            // from 30° to 90° applies a 60° rotation.
            o.Add(NumRow(ed, "Block", "Góc (°)", e, iin.Rotation * 180 / Math.PI, v => EntityOps.Apply(iin, Xf2.Rotate(iin.InsertPoint.X, iin.InsertPoint.Y, v * Math.PI / 180 - iin.Rotation))));
            // Only values within 1e-12 of zero are refused; negative scales are accepted.
            o.Add(NumRow(ed, "Block", "Tỉ lệ X", e, iin.XScale, v => iin.XScale = v, v => Math.Abs(v) > 1e-12 ? null : "Tỉ lệ khác 0"));
            o.Add(NumRow(ed, "Block", "Tỉ lệ Y", e, iin.YScale, v => iin.YScale = v, v => Math.Abs(v) > 1e-12 ? null : "Tỉ lệ khác 0"));
            // Dynamic parameters and associative array rows are added after the basic block rows
            // when they apply.
            if (def != null) DynRows(ed, iin, o);
            if (AssocArray.Of(iin) != null) ArrayRows(ed, iin, o);
            // Thuộc tính: tên theo lời nhắc nếu có, không thì theo thẻ
            var defs = iin.Block != null ? iin.Block.AttributeDefinitions.ToList() : new List<AttributeDefinition>();
            foreach (var at in iin.Attributes)
            {
                var aa = at;
                // Matches the definition by exact, case-sensitive tag equality.
                var src = defs.FirstOrDefault(d => d.Tag == aa.Tag);
                // The label prefers the definition's prompt and falls back to the tag when the
                // prompt is blank.
                o.Add(new() { Group = "Thuộc tính block", Name = src != null && !string.IsNullOrWhiteSpace(src.Prompt) ? src.Prompt : aa.Tag, Value = aa.Value, Edit = PropEdit.Text, Set = s => { ed.EditProps(new[] { e }, _ => aa.Value = s ?? "", "Sửa thuộc tính " + aa.Tag); return null; } });
            }
        }
        else if (e is Hatch hh)
        {
            // Solid hatches are named "SOLID"; a pattern hatch without a pattern gives "".
            string cur = hh.IsSolid ? "SOLID" : (hh.Pattern?.Name ?? "");
            bool grad = hh.GradientColor is { Enabled: true };
            // The host drawing's folder is passed to PatternLib.Names; `dir` stays null when
            // XrefCache gives no host path.
            var host = XrefCache.HostPath(ed.Doc);
            string? dir = host != null ? Path.GetDirectoryName(host) : null;
            var names = PatternLib.Names(dir).Select(kv => kv.Key).ToList();
            // A current pattern missing from the library is put at the top of the list so the
            // dropdown can still show it.
            if (cur.Length > 0 && !names.Contains(cur, StringComparer.OrdinalIgnoreCase)) names.Insert(0, cur);
            // Gradient hatches show "Dải màu" and cannot be changed from this row.
            o.Add(new()
            {
                Group = "Mặt cắt", Name = "Mẫu", Value = grad ? "Dải màu" : cur,
                Edit = grad ? PropEdit.None : PropEdit.Choice, Choices = names,
                Set = s =>
                {
                    // Choosing the current pattern again, in any case, changes nothing.
                    if (string.Equals(s, cur, StringComparison.OrdinalIgnoreCase)) return null;
                    var unit = PatternLib.Unit(ed.Doc, s, dir, out var note);
                    // A note starting with "thay thế" means PatternLib substituted another
                    // pattern; the edit is refused instead.
                    if (note.StartsWith("thay thế")) return "Không tìm thấy mẫu " + s + " (chép tệp .pat vào " + PatternLib.UserDir + ")";
                    // A null unit is refused for an annotative hatch.
                    if (unit == null && AnnoScale.IsAnnotative(hh)) return "Hatch chú thích không tô đặc được — tắt chú thích trước";
                    // Keeps the current scale and angle. A solid hatch has none, so 1 and 0 are
                    // used.
                    double sc = hh.IsSolid ? 1 : hh.PatternScale, ang = hh.IsSolid ? 0 : hh.PatternAngle;
                    ed.EditProps(new[] { e }, _ => PatternLib.Apply(hh, unit, sc, ang, false), "Đổi mẫu hatch " + s.ToUpperInvariant());
                    return null;
                },
            });
            // Angle and scale rows appear only for pattern hatches that are not gradients.
            if (!hh.IsSolid && !grad)
            {
                o.Add(NumRow(ed, "Mặt cắt", "Góc", e, hh.PatternAngle * 180 / Math.PI, x => PatternLib.SetScaleAngle(hh, hh.PatternScale, x * Math.PI / 180)));
                // For an annotative hatch the label says the scale is the paper one.
                o.Add(NumRow(ed, "Mặt cắt", AnnoScale.IsAnnotative(hh) ? "Tỉ lệ (giấy)" : "Tỉ lệ", e, hh.PatternScale, x => PatternLib.SetScaleAngle(hh, x, hh.PatternAngle), x => x > 0 ? null : "Tỉ lệ phải > 0"));
            }
            o.Add(Ro("Mặt cắt", "Liên kết biên", hh.IsAssociative ? "Có" : "Không"));
            o.Add(Ro("Mặt cắt", "Số biên", hh.Paths.Count.ToString(CI)));
            // If the area computation throws, the area row is simply left out.
            try { o.Add(Ro("Mặt cắt", "Diện tích", F(ScriptCmds.HatchArea(hh, out _)))); } catch { }
        }
        else if (e is Region rg && rg.AcisData is { } racis) { var oa = AcisOutline.From(racis, rg.IsBinaryAcisData); if (oa.Error == null) o.Add(Ro("Hình học", "Diện tích", F(Math.Abs(oa.Area)))); }
        else if (e is Dimension dm) { o.Add(Ro("Kích thước", "Số đo", F(dm.Measurement))); o.Add(new() { Group = "Kích thước", Name = "Chữ ghi đè", Value = dm.Text ?? "", Edit = PropEdit.Text, Set = s => { ed.EditProps(new[] { e }, _ => { dm.Text = s; DimGen.Rebuild(dm); }, "Sửa chữ kích thước"); return null; } }); o.Add(new() { Group = "Kích thước", Name = "Kiểu DIM", Value = dm.Style?.Name ?? "", Edit = PropEdit.Choice, Choices = ed.Doc.DimensionStyles.Select(x => x.Name).ToList(), Set = s => { if (!ed.Doc.DimensionStyles.TryGetValue(s, out var ds)) return "Không có kiểu DIM " + s; string why = DimGen.Unsupported(dm); if (why != null) return "Kích thước này chưa dựng lại được (" + why + ")"; ed.EditProps(new[] { e }, _ => { dm.Style = ds; DimGen.Rebuild(dm); }, "Đổi kiểu kích thước"); return null; } }); if (dm.IsTextUserDefinedLocation) o.Add(new() { Group = "Kích thước", Name = "Chữ về chỗ mặc định", Value = "Có / Không", Edit = PropEdit.Choice, Choices = new() { "Có", "Không" }, Set = s => { if (s == "Có") ed.EditProps(new[] { e }, _ => { dm.IsTextUserDefinedLocation = false; DimGen.Rebuild(dm); }, "Chữ kích thước về chỗ mặc định"); return null; } }); }
        // ExtendedData DALMERIX — hiện y nguyên, không cho sửa
        foreach (var xd in e.ExtendedData)
        {
            // Only applications whose names start with KT_, VNM or DALMERIX, in any case, are
            // listed. Doubles go through F, ulong values print as hex, and everything else is
            // converted with the invariant culture; the values are joined with " · ".
            var an = xd.Key.Name;
            if (an.StartsWith("KT_", StringComparison.OrdinalIgnoreCase) || an.StartsWith("VNM", StringComparison.OrdinalIgnoreCase) || an.StartsWith("DALMERIX", StringComparison.OrdinalIgnoreCase))
                o.Add(Ro("Dalmerix", an, string.Join(" · ", xd.Value.Records.Select(r => r.RawValue is double dv ? F(dv) : r.RawValue is ulong uv ? uv.ToString("X") : Convert.ToString(r.RawValue, CI)!))));
        }
    }
    #region Tham số động

    /// <summary>Sửa tham số động trong 1 dòng lịch sử: áp giá trị mới rồi
    /// KtDoors.AfterDyn.</summary>
    public static string? ApplyDyn(CadEditor ed, Insert ins, Action<DynValues> change, string what)
    {
        // Works on a clone, so a failing Apply never alters the values DynBlock holds.
        var v = DynBlock.Values(ins).Clone();
        change(v);
        // Begin/End wraps Apply and KtDoors.AfterDyn in one history entry. End runs in finally, so
        // the entry is closed even when an exception escapes.
        ed.Begin(what);
        // KtDoors.AfterDyn runs only when Apply returned no error.
        try { var er = DynBlock.Apply(ed, ins, v, what); return er ?? KtDoors.AfterDyn(ed, ins); }
        finally { ed.End(); }
    }

    /// <summary>
    /// Adds one row per dynamic property, or a single read-only explanation row when the definition
    /// is unsupported.
    /// </summary>
    private static void DynRows(CadEditor ed, Insert ins, List<PropRow> o)
    {
        Func<Action<DynValues>, string, string?> apply = (change, what) => ApplyDyn(ed, ins, change, what);
        var def = DynDef.Of(DynBlock.Definition(ins));
        // For an unsupported definition no editable parameter row is produced.
        if (def.Unsupported != null) { o.Add(Ro("Tham số động", "(chưa sửa được)", def.Unsupported)); return; }
        foreach (var p in DynBlock.Props(ins))
        {
            var pp = p;
            switch (pp.Kind)
            {
                // Displayed values are stored values times pp.K, and typed values are divided by
                // it. Non-positive input is refused.
                case DynBlock.PropKind.Linear:
                    o.Add(new()
                    {
                        Group = "Tham số động", Name = pp.Name, Value = F(pp.Value * pp.K),
                        Edit = pp.Allowed != null && pp.Allowed.Count > 0 ? PropEdit.EditableChoice : PropEdit.Number,
                        Choices = pp.Allowed?.Select(a => F(a * pp.K)).ToList(),
                        Set = s =>
                        {
                            if (!Num(s, out var x) || x <= 0) return "Cần số > 0";
                            double raw = x / pp.K, sn = pp.Snap(raw);
                            // If snapping lands back on the current value nothing is applied. When
                            // snapping moved the input, for example 930 snapping to a current 900,
                            // the message reports the value it was pulled to.
                            if (Math.Abs(sn - pp.Value) < 1e-9) return Math.Abs(sn - raw) > 1e-9
                                ? $"Giá trị đưa về {F(sn * pp.K)} (khoảng / bước của tham số) — không đổi" : null;
                            return apply(v => v.Lin[pp.Id] = sn, "Đổi " + pp.Name + " = " + F(sn * pp.K));
                        },
                    });
                    break;
                case DynBlock.PropKind.Flip:
                    // States[0] is the unflipped text and States[1] the flipped one. Any text
                    // other than States[1] means unflipped, and a value equal to the current state
                    // applies nothing.
                    o.Add(new() { Group = "Tham số động", Name = pp.Name, Value = pp.Flipped ? pp.States[1] : pp.States[0], Edit = PropEdit.Choice, Choices = pp.States.ToList(), Set = s => s == pp.States[1] == pp.Flipped ? null : apply(v => v.Flip[pp.Id] = s == pp.States[1], "Đổi " + pp.Name) });
                    break;
                case DynBlock.PropKind.Visibility:
                    // Reselecting the current state is a no-op; a name that is not in States is
                    // refused.
                    o.Add(new() { Group = "Tham số động", Name = pp.Name, Value = pp.State!, Edit = PropEdit.Choice, Choices = pp.States.ToList(), Set = s => s == pp.State ? null : !pp.States.Contains(s) ? "Không có trạng thái " + s : apply(v => v.Vis[pp.Id] = s, "Đổi " + pp.Name + " = " + s) });
                    break;
                case DynBlock.PropKind.XY:
                    o.Add(new() { Group = "Tham số động", Name = pp.Name, Value = F(pp.Value * pp.K), Edit = pp.Allowed != null && pp.Allowed.Count > 0 ? PropEdit.EditableChoice : PropEdit.Number, Choices = pp.Allowed?.Select(a => F(a * pp.K)).ToList(), Set = s =>
                    {
                        if (!Num(s, out var x)) return "Cần một số";
                        // The magnitude is snapped and the sign kept: −250 becomes −Snap(250).
                        // Values within 1e-12 of zero become 0.
                        double raw = x / pp.K, sn = Math.Abs(raw) > 1e-12 ? Math.Sign(raw) * pp.Snap(Math.Abs(raw)) : 0;
                        if (Math.Abs(sn - pp.Value) < 1e-9) return null;
                        // Sub selects which component of the parameter point is replaced: 0 for X,
                        // otherwise Y.
                        var np = pp.Sub == 0 ? new CSMath.XY(sn, pp.Pt.Y) : new CSMath.XY(pp.Pt.X, sn);
                        return apply(v => v.XYd[pp.Id] = np, "Đổi " + pp.Name + " = " + F(sn * pp.K));
                    } });
                    break;
                case DynBlock.PropKind.Angle:
                    o.Add(new() { Group = "Tham số động", Name = pp.Name, Value = F(pp.Value * 180 / Math.PI), Edit = pp.Allowed != null && pp.Allowed.Count > 0 ? PropEdit.EditableChoice : PropEdit.Number, Choices = pp.Allowed?.Select(a => F(a * 180 / Math.PI)).ToList(),
                        Set = s =>
                        {
                            if (!Num(s, out var deg)) return "Cần một số (độ)";
                            // Degrees become radians folded into [0, 2π). C# % keeps the sign,
                            // hence the correction for negatives: −90° → 270°, 450° → 90°.
                            double rad = deg * Math.PI / 180 % (2 * Math.PI);
                            if (rad < 0) rad += 2 * Math.PI;
                            double sn = pp.Snap(rad);
                            if (Math.Abs(sn - pp.Value) < 1e-12) return null;
                            return apply(v => v.Rot[pp.Id] = sn, "Đổi " + pp.Name + " = " + F(sn * 180 / Math.PI) + "°");
                        } });
                    break;
                case DynBlock.PropKind.Point:
                    // One row per axis. Each closure captures its own `isX` rather than the shared
                    // loop counter, so the X and Y rows keep separate behaviour.
                    for (int s = 0; s < 2; s++)
                    {
                        bool isX = s == 0;
                        o.Add(new() { Group = "Tham số động", Name = pp.Name + (isX ? " X" : " Y"), Value = F(isX ? pp.Pt.X * pp.Kx : pp.Pt.Y * pp.Ky), Edit = PropEdit.Number,
                            Set = x =>
                            {
                                if (!Num(x, out var vv)) return "Cần một số";
                                // X and Y have separate display factors, Kx and Ky. Input is
                                // divided by the matching factor before building the new point.
                                double c = isX ? vv / pp.Kx : vv / pp.Ky;
                                var np = isX ? new CSMath.XY(c, pp.Pt.Y) : new CSMath.XY(pp.Pt.X, c);
                                if (np.Equals(pp.Pt)) return null;
                                return apply(v => v.Pt[pp.Id] = np, "Đổi " + pp.Name + (isX ? " X" : " Y") + " = " + F(vv));
                            } });
                    }
                    break;
                case DynBlock.PropKind.Lookup:
                    // The lookup node is found by the property id. When it is missing or not a
                    // BlockLookupParameter, the row shows its state but Set does nothing.
                    var lk = def.Node.TryGetValue(pp.Id, out var en) ? en as ACadSharp.Objects.Evaluations.BlockLookupParameter : null;
                    o.Add(new() { Group = "Tham số động", Name = pp.Name, Value = pp.State!, Edit = PropEdit.Choice, Choices = pp.States.ToList(), Set = s => s == pp.State || lk == null ? null : !pp.States.Contains(s) ? "Không có giá trị " + s : apply(v => def.SetLookup(v, lk, s, 0), "Đổi " + pp.Name + " = " + s) });
                    break;
            }
        }
    }
    #endregion
}
