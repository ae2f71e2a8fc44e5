using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// A request a script pushes to the prompt line, answered with a <see cref="Reply"/>.
/// </summary>
public sealed class Ask
{
    public AskKind Kind;
    public string Prompt;
    /// <summary>Enter on an empty line: a value answers instead of nothing.</summary>
    public string Default;
    /// <summary>The default as a number.</summary>
    public double? DefNum;
    public bool Int;
    /// <summary>A point is measured from <see cref="Bx"/>,<see cref="By"/>.</summary>
    public bool HasBase;
    public double Bx, By;
    /// <summary>A number is the distance from <see cref="Bx"/>,<see cref="By"/>.</summary>
    public bool Dist;
    /// <summary>A number is the angle from <see cref="Bx"/>,<see cref="By"/>.</summary>
    public bool Angle;
    /// <summary>A number may be measured by dragging; <see cref="MeasureK"/> scales the shown length.</summary>
    public bool Measure;
    /// <summary>Display factor for Measure: sheet unit = model length × this (e.g. 1/Scale on paper). 1 normal.</summary>
    public double MeasureK = 1;
    /// <summary>Pick only entities this accepts; null = any.</summary>
    public Func<ACadSharp.Entities.Entity, string> Filter;
    /// <summary>Filtered pick may include layer-locked geometry.</summary>
    public bool AllowLocked;
    /// <summary>Text keeps its spaces (a label or note).</summary>
    public bool Raw;
    /// <summary>Live rubber-band segments at this cursor.</summary>
    public Func<double, double, List<Seg>> Rubber;
    /// <summary>Text shown near the cursor; null = none.</summary>
    public Func<double, double, string> Tip;
    /// <summary>Called as the cursor moves.</summary>
    public Action<double, double> Track;
    public bool RubberDim;
    /// <summary>Move this while the cursor travels (the script's entities).</summary>
    public IList<Prim> Ghost;
    /// <summary>Transform for <see cref="Ghost"/> at this cursor; null = none.</summary>
    public Func<double, double, Xf2 ?> GhostXf;
    /// <summary>Live overlays at this cursor.</summary>
    public Func<double, double, string, IEnumerable<Prim>> Live;
    /// <summary>Turns input the parser does not know into a Reply.</summary>
    public Func<string, Reply> Custom;
    /// <summary>Reply keys the parser knows (upper-case).</summary>
    public string[] Keys = [];
}

/// <summary>An answer to an <see cref="Ask"/>.</summary>
public sealed class Reply
{
    /// <summary><c>Enter</c> on an empty line.</summary>
    public bool None;
    /// <summary>A registered reply key (upper-case), or null.</summary>
    public string Key;
    /// <summary>Point was answered by clicking, so <see cref="Snap"/> may hold what was hit.</summary>
    public bool Picked;
    /// <summary>A point.</summary>
    public double X, Y;
    /// <summary>Z of a point or a typed number; <see cref="double.NaN"/> when unknown.</summary>
    public double Z = double.NaN;
    /// <summary>A number.</summary>
    public double Num;
    /// <summary>A text line, kept verbatim.</summary>
    public string Text;
    /// <summary>The entity under a click, or <c>null</c>.</summary>
    public ACadSharp.Entities.Entity Ent;
    /// <summary>A selection: the clicked entity, or everything in a swept box.</summary>
    public List<ACadSharp.Entities.Entity> Sel;
    /// <summary>A snap under a click, or <c>null</c>.</summary>
    public SnapPt ? Snap;
    /// <summary>
    /// The reply's X and Y as one point. Z is not included.
    /// </summary>
    public XY P => new(X, Y);
    /// <summary>True when this reply is the named key.</summary>
    public bool Is(string k) => Key != null && string.Equals(Key, k, StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Everything a script's body gets: ask the user for something
/// (point / pick / select / number / text / key), note on the command line, change
/// view, transform, erase and select entities. Values stored with <see cref="SetMem"/>
/// are kept under the script's own id.
/// </summary>
public sealed class ScriptCtx
{
    internal readonly EditController C;
    public readonly string Id, Label;
    /// <summary>The last answer.</summary>
    public Reply R = new() { None = true };

    /// <summary>
    /// Id prefixes every Mem and SetMem key, which keeps stored values separate per script.
    /// </summary>
    internal ScriptCtx(EditController c, string id, string label) { C = c; Id = id; Label = label; }

    /// <summary>The editor of the drawing.</summary>
    public CadEditor Ed => C.Ed;
    /// <summary>The drawing being edited.</summary>
    public ACadSharp.CadDocument Doc => C.Ed.Doc;
    /// <summary>A message on the command line.</summary>
    public void Note(string m) => C.ScriptNote(m);
    /// <summary>Entities near <paramref name="e"/>, within <paramref name="pad"/>.</summary>
    public List<ACadSharp.Entities.Entity> Near(ACadSharp.Entities.Entity e, double pad = 0) => C.Near(e, pad);
    /// <summary>Show a report window.</summary>
    public void Report(string title, string text) => C.ScriptReport(title, text);
    /// <summary>The last value stored under <paramref name="key"/>, or <paramref name="def"/>. Per script: two scripts' same-named values do not meet.</summary>
    public double Mem(string key, double def = 0) => C.ScriptMem(Id + "." + key, def);
    /// <summary>Remember a value under <paramref name="key"/>.</summary>
    public void SetMem(string key, double v) => C.ScriptSetMem(Id + "." + key, v);
    public List<ACadSharp.Entities.Entity> Group(IEnumerable<ACadSharp.Entities.Entity> sel) => C.ScriptGroup(sel);
    /// <summary>The entities as renderer primitives (for <see cref="Ask.Ghost"/>), at most <paramref name="max"/>.</summary>
    public List<Prim> PrimsOf(IEnumerable<ACadSharp.Entities.Entity> es, int max = 40000) => C.ScriptPrims(es, max);
    /// <summary>The current zoom scale (1 when there is no view).</summary>
    public double ViewK => C.View == null ? 1 : C.View.K;
    /// <summary>The current view transform (for <see cref="Ask.GhostXf"/>/<see cref="Ask.Live"/> rendering).</summary>
    public ViewXf View => C.View;
    public void ZoomWindow(double x0, double y0, double x1, double y1) => C.ScriptZoom(x0, y0, x1, y1);
    /// <summary>Zoom back to the previous window; false when none.</summary>
    public bool ZoomPrevious() => C.ScriptZoomPrev();
    public void ZoomExtents() => C.ScriptZoomExt();
    /// <summary>
    /// k is passed through unchanged, with no range check here.
    /// </summary>
    public void ZoomScale(double k) => C.ScriptZoomScale(k);
    /// <summary>Apply a transform to <paramref name="es"/>; <paramref name="what"/> names the operation.</summary>
    public string Xform(List<ACadSharp.Entities.Entity> es, Xf2 t, string what) => C.ScriptXform(es, t, what);
    /// <summary>Delete <paramref name="es"/>.</summary>
    public void Erase(List<ACadSharp.Entities.Entity> es) => C.ScriptErase(es);
    /// <summary>Select <paramref name="es"/> (e.g. so a selection survives into the next command).</summary>
    public void SetSelection(IEnumerable<ACadSharp.Entities.Entity> es) => C.ScriptSetSelection(es);
    /// <summary>Run <paramref name="a"/> later.</summary>
    public void Later(Action a) => C.ScriptLater(a);
    /// <summary>Hand pages to the host as a PDF named <paramref name="name"/>.</summary>
    public bool RequestPdf(List<PlotPage> pages, string name) => C.ScriptPdf(pages, name);
    /// <summary>The entity at the model point, or <c>null</c>.</summary>
    public ACadSharp.Entities.Entity EntityAt(double x, double y) => C.ScriptEntityAt(x, y);
    /// <summary>Entities in the model box. <paramref name="crossing"/> off = entities fully inside the box.</summary>
    public List<ACadSharp.Entities.Entity> InBox(double x0, double y0, double x1, double y1, bool crossing) => C.ScriptBox(x0, y0, x1, y1, crossing);
    // ---- What to ask ----
    private static string[] K(string keys) => string.IsNullOrWhiteSpace(keys) ? [] : [.. keys.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(k => k.ToUpperInvariant())];
    /// <summary>
    /// Keys are split on spaces or commas and upper-cased, so "yes,No" becomes ["YES","NO"]. A null
    /// or blank string gives an empty array.
    /// </summary>
    public Ask Point(string prompt, XY? from = null, string keys = null, string def = null)
    { var a = new Ask { Kind = AskKind.Point, Prompt = prompt, Keys = K(keys), Default = def }; if (from != null) { a.HasBase = true; a.Bx = from.Value.X; a.By = from.Value.Y; } return a; }
    public Ask Pick(string prompt, Func<ACadSharp.Entities.Entity, string> filter = null, string keys = null, string def = null)
        => new() { Kind = AskKind.Pick, Prompt = prompt, Filter = filter, Keys = K(keys), Default = def };
    /// <summary>
    /// A selection ask takes no reply keys and no default.
    /// </summary>
    public Ask Select(string prompt = "chọn đối tượng rồi Enter") => new() { Kind = AskKind.Select, Prompt = prompt };
    /// <summary><paramref name="from"/>: measured from that point. <paramref name="dist"/>/<paramref name="angle"/>: may be given measured from <paramref name="from"/>.</summary>
    public Ask Number(string prompt, double? def = null, XY? from = null, bool dist = false, bool angle = false, string keys = null)
    {
        // Default holds the text form of def via F, at most four decimals: 2.5 gives "2.5" and 1/3
        // gives "0.3333". DefNum keeps the unrounded value.
        var a = new Ask { Kind = AskKind.Number, Prompt = prompt, Keys = K(keys), Dist = dist, Angle = angle, Default = def is { } dv ? F(dv) : null, DefNum = def };
        // An explicit base point takes priority. Measure is only inferred when there is no base
        // and the ask is neither a distance nor an angle.
        if (from != null) { a.HasBase = true; a.Bx = from.Value.X; a.By = from.Value.Y; }
        else if (!dist && !angle && MeasureOf(prompt))
        {
            // This word in the prompt, in any case, switches the shown length to sheet units and
            // adds the paper suffix to the tip.
            bool paper = (prompt ?? "").IndexOf("giấy", StringComparison.OrdinalIgnoreCase) >= 0;
            // The paper factor is 1/Scale only when Scale is positive. A zero or negative scale,
            // or any exception from reading it, leaves k at 1, so the measured length is shown
            // unscaled.
            double k = 1; if (paper) { try { double s = KtDims.Scale(Doc); if (s > 0) k = 1 / s; } catch { } }
            // The tip reads HasBase, Bx and By through the captured Ask at call time, so a base
            // point set after this method returns still takes effect. Until then the tip is null.
            // For example, with base (0,0), cursor (3,4) and MeasureK 0.01, the tip shows 5 × 0.01
            // = "0.05", plus the paper suffix when paper is set.
            a.Measure = true; a.MeasureK = k; var an = a; a.Tip = (x, y) => an.HasBase ? F(Math.Sqrt((x - an.Bx) * (x - an.Bx) + (y - an.By) * (y - an.By)) * an.MeasureK) + (paper ? " mm giấy" : "") : null;
        }
        return a;
    }
    /// <summary>A length/width/radius/thickness/gap/height prompt earns Measure. Excludes unit-less and angle asks.</summary>
    internal static bool MeasureOf(string prompt)
    {
        // The prompt is lower-cased once, so the checks below ignore case. A null or empty prompt
        // never earns Measure.
        string p = (prompt ?? "").ToLowerInvariant(); if (p.Length == 0) return false;
        // Exclusions are checked before inclusions, so a prompt with both kinds of word gets no
        // Measure. A ratio, count, angle, level, layer or colour prompt that also says "mm" or a
        // length word stays a plain number. Matching is by substring, so a word appearing inside
        // another word counts too.
        foreach (var no in new[] { "góc", "tỉ lệ", "ti le", "%", "hệ số", "số lượng", "số hàng", "số cột", "số đoạn", "số tầng", "số bậc", "số lần", "số cạnh", "số ô", "cao độ", "(m)", " m)", "(m,", "(m;", "độ dốc", "phút", "giây", "lớp", "màu", "dpi" }) if (p.Contains(no)) return false;
        // Any one of these substrings is enough. A prompt with none of them, and none of the
        // exclusions, returns false.
        foreach (var yes in new[] { "mm", "dài", "khoảng", "rộng", "bán kính", "đường kính", "dày", "cách", "chiều cao", "bề rộng", "offset", "độ lệch", "lệch" }) if (p.Contains(yes)) return true;
        return false;
    }
    /// <summary>A line of free text; <paramref name="raw"/> keeps its spaces.</summary>
    public Ask Text(string prompt, string def = null, bool raw = false) => new() { Kind = AskKind.Text, Prompt = prompt, Default = def, Raw = raw };
    /// <summary>A choice among keywords.</summary>
    public Ask Key(string prompt, string keys, string def = null) => new() { Kind = AskKind.Key, Prompt = prompt, Keys = K(keys), Default = def };

    // What a user types and reads back: invariant decimals, with no thousands separators.
    public static string F(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>One line of the selection right-mouse menu: a "parent>label" path and a command code; <c>null</c> in the list is a separator.</summary>
public sealed class SelMenuItem(string path, string code) { public string Path = path; public string Code = code; }
public static class SelMenu
{
    /// <summary>
    /// Codes starting with "@" are menu actions rather than command names. OrderPrefix is followed
    /// by one letter: F, B, A or U.
    /// </summary>
    public const string Deselect = "@DESELECT", Props = "@PROPS", QuickProps = "@QP", OrderPrefix = "@ORDER:";
    public static List<SelMenuItem> Items(CadEditor ed, bool clipboard, bool qp)
    {
        // With no editor, n is 0, so only the items that need no selection are listed.
        var items = new List<SelMenuItem>(); int n = ed?.Selection.Count ?? 0;
        Action<string, string> add = (p, c) => items.Add(new SelMenuItem(p, c));
        // The scene counts as filtered when either the show-only set or the hidden set is present.
        var scene = ed?.Cs?.Scene; bool filtered = scene != null && (scene.ObjOnly != null || scene.ObjHidden != null);
        // Type-specific items go first, so they head the menu above the clipboard group.
        if (n > 0) TypeItems([.. ed!.Selection], add);
        if (clipboard)
        {
            if (n > 0) { add("Bộ nhớ tạm>Cắt", "CUTCLIP"); add("Bộ nhớ tạm>Chép", "COPYCLIP"); add("Bộ nhớ tạm>Chép với điểm gốc", "COPYBASE"); }
            // Paste entries do not depend on the selection and appear whenever clipboard is on.
            add("Bộ nhớ tạm>Dán", "PASTECLIP"); add("Bộ nhớ tạm>Dán đúng tọa độ", "PASTEORIG");
        }
        if (n > 0) { add("Cô lập>Cô lập đối tượng", "ISOLATEOBJECTS"); add("Cô lập>Ẩn đối tượng", "HIDEOBJECTS"); }
        // Unisolate depends only on the scene filter, so it is offered even with nothing selected.
        if (filtered) add("Cô lập>Thôi cô lập", "UNISOLATEOBJECTS");
        // This separator is added unconditionally, whatever precedes it.
        items.Add(null); // separator
        if (n > 0)
        {
            add("Xóa", "ERASE"); add("Dời", "MOVE"); add("Chép", "COPY"); add("Tỉ lệ", "SCALE"); add("Xoay", "ROTATE"); add("Gương", "MIRROR");
            add("Thứ tự vẽ>Đưa lên trên cùng", OrderPrefix + "F"); add("Thứ tự vẽ>Đưa xuống dưới cùng", OrderPrefix + "B");
            add("Thứ tự vẽ>Đưa lên trên đối tượng…", OrderPrefix + "A"); add("Thứ tự vẽ>Đưa xuống dưới đối tượng…", OrderPrefix + "U");
            add("Nhóm>Tạo nhóm", "GROUP"); add("Nhóm>Bỏ nhóm", "UNGROUP");
            items.Add(null); // separator
            // This item appears only for a single selected entity.
            if (n == 1) add("Thêm đối tượng cùng loại", "ADDSELECTED");
            add("Chọn tương tự", "SELECTSIMILAR"); add("Bỏ chọn", Deselect);
            items.Add(null); // separator
        }
        add("Chọn nhanh…", "QSELECT"); add("Máy tính", "CAL");
        if (n > 0) add("Đếm đối tượng chọn", "COUNTSEL");
        add("Tìm…", "FIND");
        if (n > 0) add("Thuộc tính", Props);
        // Quick properties need exactly one entity and the qp flag. Full properties need only a
        // non-empty selection.
        if (n == 1 && qp) add("Thuộc tính nhanh", QuickProps);
        return items;
    }
    // Type-specific ops, when the whole selection is of one kind.
    private static void TypeItems(List<ACadSharp.Entities.Entity> sel, Action<string, string> add)
    {
        bool All(Func<ACadSharp.Entities.Entity, bool> f) => sel.All(f);
        // The first branch whose test holds for every entity wins. A mixed selection matches no
        // branch and adds nothing. Note that All is true on an empty list, which is why the caller
        // only passes a non-empty selection.
        if (All(e => e is ACadSharp.Entities.LwPolyline || e is ACadSharp.Entities.Polyline2D))
        { add("Đa tuyến>Sửa đa tuyến", "PEDIT"); add("Đa tuyến>Đảo chiều", "REVERSE"); add("Đa tuyến>Phá khối", "EXPLODE"); }
        else if (All(e => (e is ACadSharp.Entities.TextEntity && e is not ACadSharp.Entities.AttributeBase) || e is ACadSharp.Entities.MText))
        { if (sel.Count == 1) add("Chữ>Sửa chữ", "TEXTEDIT"); add("Chữ>Đổi cao chữ", "SCALETEXT"); add("Chữ>Đổi căn lề", "JUSTIFYTEXT"); }
        else if (All(e => e is ACadSharp.Entities.Insert))
        { if (sel.Count == 1) { add("Block>Sửa block", "BEDIT"); add("Block>Sửa thuộc tính", "ATTEDIT"); } add("Block>Phá khối", "EXPLODE"); }
        else if (All(e => e is ACadSharp.Entities.Hatch)) add("Hatch>Sửa hatch", "HATCHEDIT");
        else if (All(e => e is ACadSharp.Entities.Dimension)) add("Kích thước>Sửa kích thước", "DIMEDIT");
        else if (All(e => e is ACadSharp.Entities.Spline)) add("Spline>Sửa spline", "SPLINEDIT");
    }
    /// <summary>The draw command for an entity's kind — <c>null</c> when none does.</summary>
    public static string DrawCodeOf(ACadSharp.Entities.Entity e) => e is ACadSharp.Entities.Line ? "LINE" : e is ACadSharp.Entities.LwPolyline or ACadSharp.Entities.Polyline2D ? "PLINE" : e is ACadSharp.Entities.Arc ? "ARC" : e is ACadSharp.Entities.Circle ? "CIRCLE" : e is ACadSharp.Entities.Ellipse ? "ELLIPSE" : e is ACadSharp.Entities.Spline ? "SPLINE" : e is ACadSharp.Entities.MText ? "MTEXT" : e is ACadSharp.Entities.TextEntity && e is not ACadSharp.Entities.AttributeBase ? "TEXT" : e is ACadSharp.Entities.Hatch ? "HATCH" : e is ACadSharp.Entities.Insert ? "INSERT" : e is ACadSharp.Entities.Point ? "POINT" : null;
}
