using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Member insert ↔ Dalmerix item (block name <c>DALMERIX_&lt;tên&gt;</c>), grip editing of the drawn
/// geometry, and editing of the item's Type from the properties panel.</summary>
public static class KcMembers
{
    const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Choice in the "Loại" row that duplicates the current Type.</summary>
    public const string DupLabel = "＋ Nhân bản thành loại mới";

    // ---------------------------------------------------------------- units / space --
    /// <summary>Switches the context to the unit that holds this member type (body + concrete for body
    /// types). Dispose restores.</summary>
    public static IDisposable ModeOf(string type) => Defs.IsBody(type)
        ? new Pair(Ctx.BodyMode(true), Ctx.Mode(true)) : Ctx.Mode(Defs.UsesD(type));

    sealed class Pair : IDisposable
    {
        readonly IDisposable first;
        readonly IDisposable second;
        public Pair(IDisposable x, IDisposable y) { first = x; second = y; }
        /// <summary>
        /// Disposal runs in reverse order of creation, so the concrete mode set second is undone
        /// before the body mode.
        /// </summary>
        public void Dispose() { second.Dispose(); first.Dispose(); }
    }

    /// <summary>The project for <paramref name="doc"/>, cached while its XRecord is unchanged.</summary>
    public static Project? ProjectOf(CadDocument? doc)
    {
        if (doc == null) return null;
        var raw = new List<string>();
        try { if (doc.RootDictionary != null && doc.RootDictionary.TryGetEntry("VNM_DUAN", out ACadSharp.Objects.XRecord rec))
                foreach (var e in rec.Entries) raw.Add(Convert.ToString(e.Value, CI) ?? ""); } catch { }
        // An empty or missing "VNM_DUAN" record, or one that could not be read, counts as no
        // project.
        if (raw.Count == 0) return null;                 // no project record → not a Dalmerix drawing at all
        CadDocument? cached = null;
        if (cDoc != null) cDoc.TryGetTarget(out cached);
        // The cache is reused only when the same document object is passed and the XRecord entries
        // match value for value; a changed record is parsed again.
        if (ReferenceEquals(doc, cached) && cRaw != null && cRaw.SequenceEqual(raw)) return cPrj;
        // A record that fails to parse is cached as null, so until the record changes the drawing
        // is treated as having no project without parsing again.
        Project? prj; try { prj = Project.Parse(raw); } catch { prj = null; }
        // The document is held weakly, so the cache does not keep a closed drawing alive.
        cDoc = new WeakReference<CadDocument>(doc); cRaw = raw; cPrj = prj;
        return prj;
    }
    static WeakReference<CadDocument>? cDoc;
    static List<string>? cRaw;
    static Project? cPrj;

    /// <summary>True when the insert is a member block of this drawing's project.</summary>
    public static bool IsKc(CadDocument doc, Insert ins)
    {
        if (ins?.Block == null || !ins.Block.Name.StartsWith("DALMERIX", OIC)) return false;
        return Of(ProjectOf(doc), ins) != null;
    }

    // ------------------------------------------------------------ insert ↔ item --
    public enum Shape { Point, Strip, Beam, Panel, Cantilever, Ref }

    /// <summary>A Dalmerix insert, resolved to its Dalmerix source item and geometry. For <see cref="Shape.Ref"/>
    /// the item is a column drawn as a read-only reference (block <c>DTOOLREF_&lt;n&gt;</c>).</summary>
    public sealed class Inst
    {
        public Insert E = null!;
        public Mong It = null!;
        public Shape S;
        public double L, Lx, Ly;
        public double[] Spans = null!;
        public double X => E.InsertPoint.X;
        public double Y => E.InsertPoint.Y;
        public double Ux => Math.Cos(E.Rotation);
        public double Uy => Math.Sin(E.Rotation);
        /// <summary>Block-local (s,t) → world (entity placement, including any mirror scale).</summary>
        public CSMath.XY W(double s, double t)
        {
            // Only the sign of each scale is used, so a mirrored insert flips the axis and its
            // magnitude is ignored; block geometry is taken as drawn at unit scale.
            double sx = E.XScale < 0 ? -1 : 1, sy = E.YScale < 0 ? -1 : 1;
            s *= sx; t *= sy;
            return new CSMath.XY(X + s * Ux - t * Uy, Y + s * Uy + t * Ux);
        }
        /// <summary>
        /// This is the inverse of W: world point to block-local (s,t). Rotation is undone first,
        /// then the mirror sign, which is the reverse of W's order.
        /// </summary>
        public void Local(double x, double y, out double s, out double t)
        {
            double dx = x - X, dy = y - Y;
            s = dx * Ux + dy * Uy; t = -dx * Uy + dy * Ux;
            if (E.XScale < 0) s = -s;
            if (E.YScale < 0) t = -t;
        }
    }

    /// <summary>The member an insert belongs to. A column reference block resolves to
    /// <see cref="Shape.Ref"/> (read-only). Null = not a member insert at all.</summary>
    public static Inst? Of(Project? prj, Insert ins)
    {
        if (prj == null || ins?.Block == null) return null;
        string bn = ins.Block.Name;
        // Reference block. Checked FIRST: "DTOOLREF_…" does not start with "DALMERIX_".
        if (bn.StartsWith("DTOOLREF_", OIC))
        {
            // A reference block resolves only to a column ("cot") whose sanitised name matches the
            // block name exactly, case aside.
            var refIt = prj.Items.FirstOrDefault(i => i.Type == "cot" && string.Equals(
                "DTOOLREF_" + Acad.SafeName(i.Name), bn, OIC));
            return refIt == null ? null : new Inst { E = ins, It = refIt, S = Shape.Ref };
        }
        if (!bn.StartsWith("DALMERIX_", OIC)) return null;          // every members' block is "DALMERIX_<name>"
        var it = Cmds.ItemOfBlock(prj, bn, out string suf);
        if (it == null || it.Type == "cocbt") return null;                   // per-pile block, not the pile-cap item
        var k = new Inst { E = ins, It = it };
        if (Defs.IsBeam(it.Type))
        {
            // The suffix must have two marker characters plus at least one more, because parsing
            // starts at index 2.
            if (suf.Length < 3) return null;
            var sp = Acad.ParseBeamSpans(suf.Substring(2));
            if (sp.Length == 0) return null;
            // L is the total beam length, the sum of the spans; for example spans 4200 and 3600
            // give L = 7800.
            k.S = Shape.Beam; k.Spans = sp; k.L = sp.Sum();
        }
        else if (Defs.IsPanel(it.Type))
        {
            if (suf.Length < 3 || !Acad.ParsePanel(suf.Substring(2), out double lx, out double ly)) return null;
            // A panel whose "kieu" is 2 is handled as a cantilever. For a cantilever, Lx is the
            // overhang and Ly runs along the support.
            k.Lx = lx; k.Ly = ly; k.S = it.V("kieu") == 2 ? Shape.Cantilever : Shape.Panel;
        }
        else if (Defs.IsLinear(it.Type))
        {
            // A linear block with a length that will not parse or is zero or negative is not taken
            // as a member, so it gets no grips.
            if (suf.Length < 3 || !double.TryParse(suf.Substring(2), NumberStyles.Float, CI, out double L) || L <= 0) return null;
            k.S = Shape.Strip; k.L = L;
        }
        else k.S = Shape.Point;                                  // cot / san / vach / ovang / be → move only
        return k;
    }

    public static List<Inst> All(CadDocument doc, Project prj)
    {
        var r = new List<Inst>();
        if (prj == null) return r;
        foreach (var ins in doc.Entities.OfType<Insert>())
        {
            // The "DALMERIX" prefix check is a cheap filter that skips most inserts before the
            // project lookup in Of.
            if (ins.Block == null || !ins.Block.Name.StartsWith("DALMERIX", OIC)) continue;
            var k = Of(prj, ins);
            if (k != null) r.Add(k);
        }
        return r;
    }

    /// <summary>Every insert of the same Dalmerix item (i.e. copies drawn from the same source).</summary>
    public static List<Insert> Mates(CadDocument doc, Project prj, Mong it)
        => All(doc, prj).Where(k => k.S != Shape.Ref && k.It.Id == it.Id).Select(k => k.E).ToList();

    // --------------------------------------------------- manager vocabulary (shared) --
    public static string[] SizeKeys(string type) => type switch
    {
        "cot" or "dam" or "giang" or "lanhto" => new[] { "b", "h" },
        "san" or "vach" => new[] { "t" },
        "ovang" => new[] { "B", "t1" },
        "don" or "coc" => new[] { "A", "B" },
        "bang" => new[] { "B" },
        "be" => new[] { "L", "B", "H" },
        "thang" => new[] { "B" },
        _ => Array.Empty<string>(),
    };
    /// <summary>The member's size as text; a column uses its shape-aware format (round "D400",
    /// L "L600x600x220").</summary>
    public static string SizeText(Mong it)
        => it.Type == "cot" ? ColShape.SizeText(it.P)
            : string.Join("x", SizeKeys(it.Type).Select(k => Calc.I(it.V(k))));

    /// <summary>The size-entry prefix that identifies a circular / L column (d… = round, l… = L).</summary>
    public static int ShapeOfText(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        // Returns 0 for rectangular or empty text, 1 for round (d, ø, ∅) and 2 for L-shaped. The
        // text is lower-cased first, so "D400" counts as round.
        return s.Length == 0 ? 0 : s[0] == 'd' || s[0] == 'ø' || s[0] == '∅' ? 1 : s[0] == 'l' ? 2 : 0;
    }
    public static string SizeHint(string type) => type switch
    {
        "cot" => "b x h (vd 220x300) · tròn D400 · chữ L L600x600x220",
        "dam" or "giang" or "lanhto" => "b x h (vd 220x400)",
        "vach" => "dày t (vd 200)",
        "san" => "dày t (vd 120)",
        "ovang" => "vươn B x dày t (vd 600x100)",
        "don" or "coc" => "A x B (vd 1800x1600)",
        "bang" => "rộng bản B (vd 1400)",
        "be" => "L x B x H (vd 2400x1400x1500)",
        "thang" => "rộng vế B (vd 1100)",
        _ => "",
    };

    /// <summary>Parse "b[xh…]" into positive doubles. A letter prefix (the L… / d… shape keys)
    /// is stripped first ("l600x600x220" → 600,600,220).</summary>
    public static double[]? ParseSize(string s)
    {
        var charged = new List<double>();
        s = (s ?? "").Trim();
        // Only one leading shape letter is removed, so "d400" becomes "400".
        if (s.Length > 0 && "dDlLø∅Ø".IndexOf(s[0]) >= 0) s = s.Substring(1);
        // ×, * and the characters x, space, comma, semicolon and slash all split the text; for
        // example "220*400" gives {220, 400}.
        foreach (var raw in (s ?? "").ToLowerInvariant().Replace('×', 'x').Replace('*', 'x').Split(new[] { 'x', ' ', ',', ';', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A single part that is not a number, or is zero or negative, rejects the whole entry.
            if (!double.TryParse(raw, NumberStyles.Float, CI, out double v) || v <= 0) return null;
            charged.Add(v);
        }
        return charged.Count > 0 ? charged.ToArray() : null;
    }

    /// <summary>A Type with this name already has this size → reuse it; else duplicate the picked Type
    /// (drawn copies are UNTOuched) or create a fresh one with default sections.</summary>
    public static Mong FindOrMake(Project prj, string type, double[]? dims, Mong? template, out bool created,
                                  int shape = -1)
    {
        created = false;
        var keys = SizeKeys(type);
        // A round column is matched on b only. An L column is matched on b, h, tb and th.
        if (type == "cot" && shape > 0) keys = shape == 1 ? new[] { "b" } : new[] { "b", "h", "tb", "th" };
        Func<Mong, bool> sameShape = i => type != "cot" || shape < 0 || ColShape.Kind(i.P) == shape;
        if (dims != null && keys.Length > 0)
        {
            var same = prj.Items.FirstOrDefault(i => i.Type == type && sameShape(i)
                && keys.Select((k, j) => j < dims.Length ? Math.Abs(i.V(k) - dims[j]) < 0.5 : true).All(b => b));
            if (same != null) return same;
        }
        var it = (template != null && template.Type == type) ? Duplicate(prj, template) : Project.NewItem(type, prj.NextName(type));
        // Duplicate already adds its copy to the project, so only a new item is added here; adding
        // both would list the item twice.
        if (template == null || template.Type != type) prj.Items.Add(it);
        if (type == "cot" && shape >= 0)
        {
            it.P["hinh"] = shape;
            // Three L-column dims give the same thickness to both legs; for example 600x600x220
            // sets b=600, h=600, tb=220 and th=220.
            if (shape == 2 && dims != null && dims.Length == 3) dims = new[] { dims[0], dims[1], dims[2], dims[2] };
            if (shape == 1 && it.V("nB") < 6) it.P["nB"] = 8;        // a column needs a bar count
        }
        if (dims != null)
            for (int i = 0; i < keys.Length && i < dims.Length; i++) it.P[keys[i]] = dims[i];
        // A round column's h is set equal to its diameter b.
        if (type == "cot" && shape == 1 && dims != null && dims.Length > 0) it.P["h"] = dims[0];
        it.QtyAuto = true; created = true;
        return it;
    }

    /// <summary>A fresh item of the same type with the same settings (new name), added to the project.</summary>
    public static Mong Duplicate(Project prj, Mong it)
    {
        var c = it.Clone();
        c.Name = prj.NextName(it.Type); c.OrigName = c.Name; c.QtyAuto = true; c.Qty = it.Qty;
        prj.Items.Add(c);
        return c;
    }

    /// <summary>Block length → click length: a strip footing loses its overhangs (L−2·ext), a tie beam
    /// gains its support overlaps (L+2·tru). <see cref="BlockLen"/> is the inverse.</summary>
    public static double ClickLen(Mong it, double L) => it.Type == "bang" ? L - 2 * it.V("ext") : it.Type == "giang" ? L + 2 * it.V("tru") : L;
    public static double BlockLen(Mong it, double click) => it.Type == "bang" ? click + 2 * it.V("ext") : it.Type == "giang" ? click - 2 * it.V("tru") : click;
    /// <summary>
    /// Widths have lower limits (100 or 50) so a zero size still draws a visible ghost.
    /// </summary>
    static double Width(Mong it) => it.Type == "bang" ? Math.Max(100, it.V("B")) : it.Type == "vach" ? Math.Max(50, it.V("t")) : it.Type == "ovang" ? Math.Max(100, it.V("B")) : Math.Max(50, it.V("b"));

    /// <summary>Click points: 2 endpoints for strip/cantilever; one per support for a beam;
    /// 4 corners for a panel.</summary>
    public static List<CSMath.XY> GripPts(Inst k)
    {
        var P = new List<CSMath.XY>();
        switch (k.S)
        {
            case Shape.Strip: { double h = ClickLen(k.It, k.L) / 2; P.Add(k.W(-h, 0)); P.Add(k.W(h, 0)); break; }
            // A beam has n+1 grips at the running span totals, starting at the insert point; for
            // example spans 4200 and 3600 put grips at 0, 4200 and 7800.
            case Shape.Beam: { double run = 0; P.Add(k.W(0, 0)); foreach (var sp in k.Spans) { run += sp; P.Add(k.W(run, 0)); } break; }
            case Shape.Panel:
                foreach (var q in new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } })
                    P.Add(k.W(q[0] * k.Lx / 2, q[1] * k.Ly / 2)); break;
            // A cantilever's two grips lie along the local s axis, set apart by Ly, the length
            // along the support.
            case Shape.Cantilever: P.Add(k.W(-k.Ly / 2, 0)); P.Add(k.W(k.Ly / 2, 0)); break;
        }
        return P;
    }

    static string? Drag(Inst k, int i, double x, double y, out CSMath.XY a, out CSMath.XY b,
                       out double[]? spans, out double lx, out double ly)
    {
        a = b = new CSMath.XY(0, 0); spans = null; lx = ly = 0;
        var c = GripPts(k);
        if (i < 0 || i >= c.Count) return "Nắm không hợp lệ";
        switch (k.S)
        {
            case Shape.Strip:
            // The grip not being dragged stays fixed, so the new segment runs from one old end to
            // the cursor.
            case Shape.Cantilever: a = i == 0 ? new CSMath.XY(x, y) : c[0]; b = i == 1 ? new CSMath.XY(x, y) : c[1];
                // On an X-mirrored insert the ends swap, as in SetLength, so the rotation keeps its side.
                if (k.E.XScale < 0) (a, b) = (b, a);
                return Dist(a, b) < 100 ? "Đoạn quá ngắn" : null;
            case Shape.Beam:
            {
                int n = k.Spans.Length;
                if (n == 1)                                  // single-span beam: only the two ends move
                {
                    a = i == 0 ? new CSMath.XY(x, y) : c[0];
                    b = i == 1 ? new CSMath.XY(x, y) : c[1];
                    double len = Dist(a, b);
                    if (len < 100) return "Nhịp quá ngắn";
                    spans = new[] { Math.Round(len) }; return null;
                }
                // On a multi-span beam only the cursor's position along the beam axis is used; any
                // sideways offset is dropped, so the beam cannot be turned from here.
                k.Local(x, y, out double t, out _);
                var B = new double[n + 1];
                for (int q = 0; q < n; q++) B[q + 1] = B[q] + k.Spans[q];
                var s = (double[])k.Spans.Clone(); double ox = 0;
                // Moving the first grip moves the origin to t; the first span shrinks or grows and
                // the other spans stay as they were.
                if (i == 0) { s[0] = B[1] - t; ox = t; }
                else if (i == n) { s[n - 1] = t - B[n - 1]; }
                else { s[i - 1] = t - B[i - 1]; s[i] = B[i + 1] - t; }
                if (s.Any(v => v < 100)) return "Nhịp quá ngắn (< 100)";
                spans = s.Select(v => Math.Round(v)).ToArray();
                // The second point is one unit along the existing axis, so ApplyGrip's Atan2 keeps
                // the current rotation.
                a = k.W(ox, 0); b = k.W(ox + 1, 0);
                return null;
            }
            case Shape.Panel:
            {
                // The corner opposite the dragged one, two places further round the ring of four,
                // stays fixed.
                var opp = c[(i + 2) % 4];
                k.Local(opp.X, opp.Y, out double xo, out double yo); k.Local(x, y, out double xd, out double yd);
                lx = Math.Round(Math.Abs(xd - xo)); ly = Math.Round(Math.Abs(yd - yo));
                if (lx < 300 || ly < 300) return "Ô sàn quá nhỏ (< 300)";
                // The new panel centre is the midpoint of the fixed corner and the cursor, turned
                // into world coordinates; the rotation does not change.
                var anc = k.W((xo + xd) / 2, (yo + yd) / 2);
                a = anc; return null;
            }
            default: return "Cấu kiện này chỉ dời được";
        }
    }
    static double Dist(CSMath.XY a, CSMath.XY b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Live preview shape while dragging grip <paramref name="i"/> to world (x,y) (nothing changes yet).</summary>
    public static List<Seg> GripGhost(CadDocument doc, Insert ins, int i, double x, double y, out string? tip)
    {
        tip = null;
        var ghost = new List<Seg>();
        var k = Of(ProjectOf(doc), ins);
        if (k == null) return ghost;
        string? bad = Drag(k, i, x, y, out var a, out var b, out var spans, out double lx, out double ly);
        if (bad != null) { tip = bad; return ghost; }
        void poly(List<CSMath.XY> q) { for (int j = 0; j < q.Count; j++) { var p0 = q[j]; var p1 = q[(j + 1) % q.Count]; ghost.Add(Seg.Line(p0.X, p0.Y, p1.X, p1.Y)); } }
        Func<CSMath.XY, double, double, double, double, double, List<CSMath.XY>> body = (c, ux, uy, hs, t0, t1) => new List<CSMath.XY>
        {
            new CSMath.XY(c.X - ux * hs - uy * t0, c.Y - uy * hs + ux * t0), new CSMath.XY(c.X + ux * hs - uy * t0, c.Y + uy * hs + ux * t0),
            new CSMath.XY(c.X + ux * hs - uy * t1, c.Y + uy * hs + ux * t1), new CSMath.XY(c.X - ux * hs - uy * t1, c.Y - uy * hs + ux * t1),
        };
        switch (k.S)
        {
            case Shape.Strip:
            case Shape.Cantilever:
            {
                // Drag has already turned away lengths under 100, so len is never zero here.
                double len = Dist(a, b); double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
                var mid = new CSMath.XY((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                // The cantilever's outline sits on one side of the support line only, with depth
                // Lx.
                if (k.S == Shape.Cantilever) { poly(body(mid, ux, uy, len / 2, -k.Lx, 0)); tip = "Ly = " + PropModel.F(Math.Round(len)); }
                else { double w = Width(k.It); if (k.It.Type == "ovang") poly(body(mid, ux, uy, len / 2, -w, 0)); else poly(body(mid, ux, uy, len / 2, -w / 2, w / 2)); tip = "L = " + PropModel.F(Math.Round(len)); }
                ghost.Add(Seg.Line(a.X, a.Y, b.X, b.Y)); break;
            }
            case Shape.Beam:
            {
                double nx = b.X - a.X, ny = b.Y - a.Y, len = Math.Sqrt(nx * nx + ny * ny); nx /= len; ny /= len;
                double wd = Width(k.It); double run = 0, total = spans!.Sum();
                var org = a;
                poly(body(new CSMath.XY(org.X + nx * total / 2, org.Y + ny * total / 2), nx, ny, total / 2, -wd / 2, wd / 2));
                foreach (var sp in spans.Take(spans.Length - 1))
                {
                    run += sp; var p = new CSMath.XY(org.X + nx * run, org.Y + ny * run);
                    // A tick across the beam is drawn at each inner support; the outer ends are
                    // left out.
                    ghost.Add(Seg.Line(p.X - ny * wd, p.Y + nx * wd, p.X + ny * wd, p.Y - nx * wd));
                }
                tip = "Nhịp " + string.Join(" + ", spans.Select(v => PropModel.F(v)));
                break;
            }
            case Shape.Panel:
                poly(body(a, k.Ux, k.Uy, lx / 2, -ly / 2, ly / 2));
                tip = PropModel.F(lx) + " × " + PropModel.F(ly); break;
        }
        return ghost;
    }

    /// <summary>Committed version of <see cref="GripGhost"/> (caller wraps in doc.NewTransaction).</summary>
    public static string? ApplyGrip(CadEditor ed, Insert ins, int i, double x, double y)
    {
        // The project is opened from the editor here instead of through the cached ProjectOf,
        // because the commit changes it.
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins);
        if (k == null) return "Không còn là cấu kiện Dalmerix";
        string? bad = Drag(k, i, x, y, out var a, out var b, out var spans, out double lx, out double ly);
        if (bad != null) return bad;
        switch (k.S)
        {
            case Shape.Strip: return SetStrip(ed, prj, k, a, b);
            case Shape.Cantilever: return SetCantilever(ed, prj, k, a, b);
            case Shape.Beam: return SetBeam(ed, prj, k, a.X, a.Y, Math.Atan2(b.Y - a.Y, b.X - a.X) + (ins.XScale < 0 ? Math.PI : 0), spans!);
            case Shape.Panel: return SetPanel(ed, prj, k, a.X, a.Y, lx, ly, ins.Rotation);
            default: return null;
        }
    }

    /// <summary>Re-point an existing insert at the block for new geometry and keep its position/rotation.
    /// The OLD block def is left in the file.</summary>
    static void Rebind(CadEditor ed, Inst k, Mong it, string name, Func<Dwg> fp, double? x, double? y, double? rot)
    {
        BlockRecord nbr;
        using (ModeOf(it.Type))
            if (!ed.Doc.BlockRecords.TryGetValue(name, out nbr)) nbr = KcCad.DefineBlock(ed, name, fp());
        var ins = k.E;
        var obr = ins.Block;
        // The block swap goes through RunFn with do and undo actions so that the undo entry brings
        // back the old block.
        if (!ReferenceEquals(obr, nbr))
            ed.RunFn("Đổi block " + obr.Name + " → " + nbr.Name, () => DynBlock.InsBlock.SetValue(ins, nbr),
                () => DynBlock.InsBlock.SetValue(ins, obr), new List<Entity> { ins });
        if (x.HasValue || rot.HasValue)
        {
            double nx = x ?? ins.InsertPoint.X, ny = y ?? ins.InsertPoint.Y, nr = rot ?? ins.Rotation;
            // Small tolerances stop an undo entry being added when nothing has really moved.
            if (Math.Abs(nx - ins.InsertPoint.X) > 1e-9 || Math.Abs(ny - ins.InsertPoint.Y) > 1e-9 || Math.Abs(nr - ins.Rotation) > 1e-12)
                ed.EditEntity(ins, () => { ins.InsertPoint = new CSMath.XYZ(nx, ny, ins.InsertPoint.Z); ins.Rotation = nr; }, "Đặt lại " + it.Name);
        }
    }

    /// <summary>The shape-correct block name and footprint builder for an item's current geometry.</summary>
    static void BlockFor(Inst k, Mong it, out string name, out Func<Dwg> fp)
    {
        switch (k.S)
        {
            case Shape.Beam: { var sp = k.Spans; name = Acad.BeamBlockName(it, sp); fp = () => Views.Footprint(Acad.WithSpans(it, sp), 0); break; }
            case Shape.Panel: case Shape.Cantilever: { double lx = k.Lx, ly = k.Ly; name = Acad.PanelBlockName(it, lx, ly); fp = () => Views.Footprint(Acad.WithPanel(it, lx, ly), 0); break; }
            case Shape.Strip: { double L = k.L; name = Acad.StripBlockName(it, L); fp = () => Views.Footprint(it, L); break; }
            default: name = Acad.BlockName(it); fp = () => Views.Footprint(it, 0); break;
        }
    }

    /// <summary>Rebuild the kiểm-tra outlines this member type affects: the strip outline for strip
    /// footings, the beam outline for beams and columns.</summary>
    static void Outlines(CadEditor ed, Project prj, string type)
    {
        try
        {
            // The strip outline is always built with Ctx.Mode(false), whatever mode the caller
            // set.
            if (type == "bang") using (Ctx.Mode(false)) { KcCad.StripOutline(ed, prj); }
            if (Defs.IsBeam(type) || type == "cot") KcCad.BeamOutline(ed, prj);
        }
        catch { /* outlines are best-effort */ }
    }

    // One named step per edit = one undo entry.
    static string? Step(CadEditor ed, string name, Func<string?> f)
    { ed.Begin(name); try { return f(); } finally { ed.End(); } }

    // ------------------------------------------------------------ drag commits --
    public static string? SetStrip(CadEditor ed, Project prj, Inst k, CSMath.XY a, CSMath.XY b)
    {
        var it = k.It;
        // The dragged distance is a click length and is turned into a block length before
        // rounding. Both must be at least 100.
        double raw = Dist(a, b), L = Math.Round(BlockLen(it, raw));
        if (raw < 100 || L < 100) return "Đoạn quá ngắn";
        return Step(ed, "Đặt lại " + Defs.Label[it.Type].ToLower(CultureInfo.CurrentCulture) + " " + it.Name + ": L = " + Calc.I(L), () =>
        {
            Rebind(ed, k, it, Acad.StripBlockName(it, L), () => Views.Footprint(it, L),
                (a.X + b.X) / 2, (a.Y + b.Y) / 2, ReadableRot(it, Math.Atan2(b.Y - a.Y, b.X - a.X)));
            Outlines(ed, prj, it.Type);
            return null;
        });
    }
    /// <summary>A lintel or wall pointing left (or straight down) is turned by 180° so it reads upright;
    /// other members keep the given rotation.</summary>
    public static double ReadableRot(Mong? it, double rot)
    {
        if (it == null || (it.Type != "lanhto" && it.Type != "vach")) return rot;
        double cs = Math.Cos(rot), sn = Math.Sin(rot);
        // Flips only when the direction points left (cos < 0), or straight down (cos ≈ 0 and sin <
        // 0).
        if (!(cs < -1e-9 || (Math.Abs(cs) <= 1e-9 && sn < 0))) return rot;
        double flipped = Math.Atan2(-sn, -cs);
        // Exactly zero is returned instead of a tiny leftover from Atan2.
        return Math.Abs(flipped) < 1e-12 ? 0 : flipped;
    }
    /// <summary>Cantilever slab: the dragged length is Ly along the support; the overhang Lx is kept.</summary>
    public static string? SetCantilever(CadEditor ed, Project prj, Inst k, CSMath.XY a, CSMath.XY b)
    {
        var it = k.It;
        double len = Math.Round(Dist(a, b)), lx = k.Lx;
        // The 300 minimum matches the smallest panel edge used in Drag.
        if (len < 300) return "Đoạn gối quá ngắn";
        return Step(ed, "Đặt lại sàn công xôn " + it.Name + ": Ly = " + Calc.I(len), () =>
        {
            using (ModeOf(it.Type))
                Rebind(ed, k, it, Acad.PanelBlockName(it, lx, len),
                    () => Views.Footprint(Acad.WithPanel(it, lx, len), 0), (a.X + b.X) / 2, (a.Y + b.Y) / 2,
                    Math.Atan2(b.Y - a.Y, b.X - a.X));
            return null;
        });
    }
    public static string? SetBeam(CadEditor ed, Project prj, Inst k, double x, double y, double rot, double[] spans)
    {
        var it = k.It;
        if (spans == null || spans.Length == 0 || spans.Any(v => v < 100)) return "Nhịp không hợp lệ (mỗi nhịp ≥ 100)";
        var sp = spans.Select(v => Math.Round(v)).ToArray();
        return Step(ed, "Đặt lại dầm " + it.Name + ": nhịp " + string.Join(" + ", sp.Select(Calc.I)), () =>
        {
            using (Ctx.Mode(true))
                Rebind(ed, k, it, Acad.BeamBlockName(it, sp), () => Views.Footprint(Acad.WithSpans(it, sp), 0), x, y, rot);
            Outlines(ed, prj, it.Type);
            return null;
        });
    }
    public static string? SetPanel(CadEditor ed, Project prj, Inst k, double x, double y, double lx, double ly, double rot)
    {
        var it = k.It;
        // Sizes are rounded before the check, so 299.6 rounds to 300 and passes.
        lx = Math.Round(lx); ly = Math.Round(ly);
        if (lx < 300 || ly < 300) return "Ô sàn quá nhỏ (< 300)";
        return Step(ed, "Đặt lại ô sàn " + it.Name + ": " + Calc.I(lx) + " × " + Calc.I(ly), () =>
        {
            using (ModeOf(it.Type))
                Rebind(ed, k, it, Acad.PanelBlockName(it, lx, ly), () => Views.Footprint(Acad.WithPanel(it, lx, ly), 0), x, y, rot);
            return null;
        });
    }

    static void RebindItem(CadEditor ed, Project prj, Inst k, Mong target)
    {
        BlockFor(k, target, out string name, out var fp);
        using (ModeOf(target.Type)) Rebind(ed, k, target, name, fp, null, null, null);
    }

    static void Commit(CadEditor ed, Project prj, Mong it)
    {
        // The project is saved before the blocks are redefined, under the same unit mode.
        using (ModeOf(it.Type)) { KcCad.Save(ed, prj); SyncItem(ed, it); }
        Outlines(ed, prj, it.Type);
        // Redrawing is best-effort: a failure here does not undo the saved Type change.
        try { using (ModeOf(it.Type)) KcCad.RefreshDrawn(ed, prj, new HashSet<string> { it.Id }, Defs.UsesD(it.Type), Defs.IsBody(it.Type)); } catch { }
    }

    /// <summary>Redefine every existing block of the item (beam spans, panel sizes, strip lengths, or the
    /// plain block and a column's reference block) from its current settings.</summary>
    static void SyncItem(CadEditor ed, Mong it)
    {
        // The names are copied to a list first because DefineBlock may add to or change
        // BlockRecords while the loop runs.
        var names = ed.Doc.BlockRecords.Select(b => b.Name).ToList();
        string pre = "DALMERIX_" + Acad.SafeName(it.Name);
        if (Defs.IsBeam(it.Type))
        {
            foreach (var n in names.Where(x => x.StartsWith(pre + "_S", OIC)))
            {
                // pre.Length + 2 skips the "_S", "_P" or "_L" marker that follows the prefix.
                var sp = Acad.ParseBeamSpans(n.Substring(pre.Length + 2));
                if (sp.Length > 0) KcCad.DefineBlock(ed, n, Views.Footprint(Acad.WithSpans(it, sp), 0));
            }
        }
        else if (Defs.IsPanel(it.Type))
        {
            foreach (var n in names.Where(x => x.StartsWith(pre + "_P", OIC)))
                if (Acad.ParsePanel(n.Substring(pre.Length + 2), out double lx, out double ly))
                    KcCad.DefineBlock(ed, n, Views.Footprint(Acad.WithPanel(it, lx, ly), 0));
        }
        else if (Defs.IsLinear(it.Type))
        {
            foreach (var n in names.Where(x => x.StartsWith(pre + "_L", OIC)))
                if (double.TryParse(n.Substring(pre.Length + 2), NumberStyles.Float, CI, out double L) && L > 0)
                    KcCad.DefineBlock(ed, n, Views.Footprint(it, L));
        }
        else
        {
            if (names.Any(x => string.Equals(x, pre, OIC))) KcCad.DefineBlock(ed, pre, Views.Footprint(it, 0));
            if (it.Type == "cot")
            {
                // The column's reference block follows the column too.
                string rn = "DTOOLREF_" + Acad.SafeName(it.Name);
                if (names.Any(x => string.Equals(x, rn, OIC))) KcCad.DefineBlock(ed, rn, Views.Footprint(it, 0));
            }
        }
    }

    /// <summary>One property of the SELECTED insert's Dalmerix item. Default = edit the Type itself (every
    /// copy follows) — UNLESS several copies share the Type and <see cref="KtTypes.WholeType"/> is off,
    /// in which case the change goes to a NEW Type (duplicate of this one) that only the selection adopts
    /// ("Chỉ cái đang chọn" track).</summary>
    public static string? SetTypeParam(CadEditor ed, Insert ins, string key, double v, string label)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null) return "Không còn là cấu kiện Dalmerix";
        var it = k.It;
        // Setting the same value is treated as no change only when the key is already stored;
        // otherwise a default value is written explicitly.
        if (Math.Abs(it.V(key) - v) < 1e-9 && it.P.ContainsKey(key)) return null;          // no change
        int mates = Mates(ed.Doc, prj, it).Count;
        // A Type is split off only when whole-type editing is off and more than one copy exists; a
        // single copy always edits its Type directly.
        bool one = !KtTypes.WholeType && mates > 1;
        return Step(ed, label + " " + it.Name + " = " + PropModel.F(v) + (one ? " (tách loại mới)" : mates > 1 ? " (cả " + mates + " cấu kiện)" : ""), () =>
        {
            var tgt = one ? Duplicate(prj, it) : it;
            tgt.P[key] = v;
            Calc.SyncSpans(tgt);
            Commit(ed, prj, tgt);
            // After a split, only the selected insert is pointed at the new Type; the other copies
            // keep the old one.
            if (one) { RebindItem(ed, prj, k, tgt); Outlines(ed, prj, tgt.Type); }
            return null;
        });
    }

    /// <summary>Apply the Gallery's in-cell edits to Types in ONE step (one undo entry, one regen).</summary>
    public static int ApplyTypes(CadEditor ed, Dictionary<string, Dictionary<string, double>> changes,
                                  Dictionary<string, Dictionary<string, string>>? texts = null)
    {
        var prj = KcCad.Open(ed);
        var touched = new List<Mong>();
        // An id may appear in both dictionaries; Distinct makes sure it is applied only once.
        foreach (var id in changes.Keys.Concat(texts == null ? Enumerable.Empty<string>() : texts.Keys).Distinct().ToList())
        {
            var it = prj.Items.FirstOrDefault(i => i.Id == id); if (it == null) continue;
            Dictionary<string, string>? sets = null;
            bool any = changes.TryGetValue(id, out var nums) && nums.Count > 0;
            if (texts != null && texts.TryGetValue(id, out sets) && sets.Count > 0) any = true;
            if (!any) continue;
            if (nums != null) foreach (var kv in nums) it.P[kv.Key] = kv.Value;
            if (sets != null) foreach (var kv in sets) it.T[kv.Key] = kv.Value ?? "";
            Calc.SyncSpans(it); touched.Add(it);
        }
        var types = new HashSet<string>();
        foreach (var g in touched.GroupBy(i => i.Type))
            using (ModeOf(g.Key)) { KcCad.Save(ed, prj); foreach (var it in g) SyncItem(ed, it); types.Add(g.Key); }
        // Beam and column outlines are rebuilt only once, however many beam or column Types
        // changed.
        if (types.Any(t => Defs.IsBeam(t) || t == "cot")) Outlines(ed, prj, "cot");
        foreach (var t in types.Where(t => !Defs.IsBeam(t) && t != "cot")) Outlines(ed, prj, t);
        foreach (var g in touched.GroupBy(i => i.Type))
            try { using (ModeOf(g.Key)) KcCad.RefreshDrawn(ed, prj, new HashSet<string>(g.Select(i => i.Id)), Defs.UsesD(g.Key), Defs.IsBody(g.Key)); } catch { }
        return touched.Count;
    }

    /// <summary>'Chỉ cái đang chọn': split the GIVEN copies off an existing Type as a brand-new Type
    /// (fresh name, same settings) that draws ONLY those copies — the source Type is untouched. Only copies
    /// that still draw the source Type are rebound. When <paramref name="vals"/> is given, those params are
    /// applied to the NEW Type.</summary>
    public static Mong? SplitType(CadEditor ed, string typeId, IEnumerable<ulong> handles,
                                  Dictionary<string, double>? vals)
    {
        var prj = KcCad.Open(ed);
        var src = prj.Items.FirstOrDefault(i => i.Id == typeId); if (src == null) return null;
        var nw = Duplicate(prj, src);                                 // fresh name from THIS prj
        if (vals != null) foreach (var kv in vals) nw.P[kv.Key] = kv.Value;
        Calc.SyncSpans(nw);
        using (ModeOf(nw.Type)) KcCad.Save(ed, prj);
        foreach (var h in handles.ToList())
        {
            // Handles that no longer resolve, or that resolve to something other than an insert,
            // are skipped without a message.
            if (!ed.Doc.TryGetCadObject<CadObject>(h, out var o) || o is not Insert ins) continue;
            var k = Of(prj, ins);
            // Copies that already draw a different Type are left alone.
            if (k == null || k.It.Id != src.Id) continue;
            RebindItem(ed, prj, k, nw);
        }
        return nw;
    }

    /// <summary>Regenerate the kiểm-tra outlines for a Type (used right after <see cref="SplitType"/>).</summary>
    public static void OutlinesNow(CadEditor ed, string type) => Outlines(ed, KcCad.Open(ed), type);

    /// <summary>Replace an insert's block by another Dalmerix item of the same type (or a fresh copy of it).</summary>
    public static string? SwapType(CadEditor ed, Insert ins, string name)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null) return "Không còn là cấu kiện Dalmerix";
        bool dup = name == DupLabel;
        var target = dup ? null : prj.Items.FirstOrDefault(i => i.Type == k.It.Type && string.Equals(i.Name, name, OIC));
        if (!dup && target == null) return "Không có loại " + name;
        if (target != null && target.Id == k.It.Id) return null;
        return Step(ed, dup ? "Nhân bản loại " + k.It.Name : "Đổi " + k.It.Name + " → " + target!.Name, () =>
        {
            if (dup) { target = Duplicate(prj, k.It); using (ModeOf(target.Type)) KcCad.Save(ed, prj); }
            RebindItem(ed, prj, k, target!);
            Outlines(ed, prj, target!.Type);
            return null;
        });
    }

    /// <summary>Rename the Type this insert draws; its blocks follow the new <c>DALMERIX_&lt;name&gt;</c>.</summary>
    public static string? RenameType(CadEditor ed, Insert ins, string nn)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null) return "Không còn là cấu kiện Dalmerix";
        nn = Acad.SafeName((nn ?? "").Trim());
        // A name that becomes empty after SafeName is refused.
        if (nn == "") return "Tên trống";
        if (string.Equals(nn, k.It.Name, StringComparison.Ordinal)) return null;
        var other = prj.Find(nn);
        // Names must be unique across the whole project, not only within one member type.
        if (other != null && other.Id != k.It.Id) return "Tên " + nn + " đã có (" + Defs.Label[other.Type] + ")";
        var it = k.It;
        return Step(ed, "Đổi tên loại " + it.Name + " → " + nn, () =>
        {
            it.Name = nn;
            using (ModeOf(it.Type)) { KcCad.Save(ed, prj); KcCad.SyncBlocks(ed, prj); }
            try { using (ModeOf(it.Type)) KcCad.RefreshDrawn(ed, prj, new HashSet<string> { it.Id }, Defs.UsesD(it.Type), Defs.IsBody(it.Type)); }
            catch { /* drawing blocks refresh on the next edit */ }
            return null;
        });
    }

    // ------------------------------------------------------------ panel editing: TYPE --
    /// <summary>The Type's own parameter keys shown as properties-panel rows, in editing order.</summary>
    public static string[] TypeKeys(Mong it) => it.Type switch
    {
        "don" => new[] { "A", "B", "h", "h1", "bc", "hc", "ex", "ey", "cotDay", "cotCo" },
        "coc" => new[] { "A", "B", "H", "nx", "ny", "sx", "sy", "Dc", "Lc", "bc", "hc", "cotDay", "cotCo" },
        "bang" => new[] { "B", "h1", "h2", "bs", "es", "H", "ext", "cotDay" },
        "giang" => new[] { "b", "h", "tru", "cotPelroro" },
        "dam" => new[] { "b", "h", "hs", "cotPelroro" },
        "cot" => new[] { "b", "h", "nt", "hd" },
        "san" => new[] { "t" },
        "vach" => new[] { "t" },
        "lanhto" => new[] { "b", "h", "g" },
        "ovang" => new[] { "B", "t1", "t2", "hd" },
        "thang" => StairShop.On(it.P)
            ? new[] { "B", "bb", "nT", "Ht", "t" }
            : new[] { "B", "nb", "hb", "bb", "t", "Lcn" },
        "be" => new[] { "L", "B", "H", "tw", "tb", "tc", "cotNap" },
        _ => Array.Empty<string>(),
    };

    /// <summary>Field metadata from the Defs schemas for the panel row label / type / display unit.</summary>
    static Fld? FieldOf(string type, string key)
    {
        try
        { foreach (var g in Defs.Sch(type)) foreach (var f in g.F) if (f.K == key) return f; }
        catch { }
        return null;
    }

    /// <summary>Project-manager command that owns this Type (sections and reinforcement in one dialog).</summary>
    public static string ManageCmd(string type) => type switch
    {
        "dam" => "QLD", "cot" => "QLC", "san" => "QLS", "vach" => "QLV", "lanhto" => "QLLT", "ovang" => "QLOV",
        "thang" => "QLTB", "be" => "QLBE", _ => "QLM",     // móng · giằng -> QLM
    };

    /// <summary>Properties-panel rows for the selected insert's Type; the drawn copy's own transform stays
    /// in the standard group.</summary>
    public static void Rows(CadEditor ed, Insert ins, List<PropRow> o)
    {
        var doc = ed.Doc;
        var prj = ProjectOf(doc);
        var k = Of(prj, ins);
        if (k == null) return;
        var it = k.It;
        const string G = "Kiểu (Dalmerix)";
        // A reference row is read-only; only its Type and size are shown.
        o.Add(new PropRow { Group = G, Name = "Cấu kiện", Value = Defs.Label[it.Type] + (k.S == Shape.Ref ? " (cột tầng dưới đi qua — sửa ở tầng đặt cột)" : "") });
        if (k.S == Shape.Ref) { o.Add(new PropRow { Group = G, Name = "Loại", Value = it.Name + " (" + KcMembers.SizeText(it) + ")" }); return; }
        // Every Type of this member kind — any one may be assigned to this drawn member.
        var pick = prj!.Items.Where(i => i.Type == it.Type).Select(i => i.Name).ToList();
        pick.Add(DupLabel);
        o.Add(new PropRow { Group = G, Name = "Loại", Value = it.Name, Edit = PropEdit.Choice, Choices = pick,
            Set = v => SwapType(ed, ins, v) });
        o.Add(new PropRow { Group = G, Name = "Tên loại", Value = it.Name, Edit = PropEdit.Text, Set = v => RenameType(ed, ins, v) });
        switch (k.S)
        {
            case Shape.Strip:
                o.Add(new PropRow { Group = G, Name = it.Type == "lanhto" ? "Rộng ô cửa (mm)" : "Chiều dài (mm)", Value = PropModel.F(Math.Round(ClickLen(it, k.L), 1)), Edit = PropEdit.Number,
                    Set = v => PropModel.Num(v, out double q) && q >= 100 ? SetLength(ed, ins, q) : "Cần số ≥ 100" });
                if (it.Type == "bang" || it.Type == "giang")
                    o.Add(new PropRow { Group = G, Name = "Dài cấu kiện (mm)", Value = PropModel.F(k.L) });
                break;
            case Shape.Beam:
                o.Add(new PropRow { Group = G, Name = "Các nhịp (mm)", Value = string.Join(" ", k.Spans.Select(PropModel.F)), Edit = PropEdit.Text,
                    Set = v => SetSpans(ed, ins, v) });
                o.Add(new PropRow { Group = G, Name = "Tổng chiều dài (mm)", Value = PropModel.F(k.L) });
                break;
            case Shape.Panel:
                o.Add(new PropRow { Group = G, Name = "Ô sàn Lx × Ly (mm)", Value = PropModel.F(k.Lx) + "x" + PropModel.F(k.Ly), Edit = PropEdit.Text,
                    Set = v => SetCell(ed, ins, v) });
                o.Add(new PropRow { Group = G, Name = "Diện tích (m²)", Value = (k.Lx * k.Ly / 1e6).ToString("0.###", CI) });
                break;
            case Shape.Cantilever:
                o.Add(new PropRow { Group = G, Name = "Dài theo gối Ly (mm)", Value = PropModel.F(k.Ly), Edit = PropEdit.Number,
                    Set = v => PropModel.Num(v, out double q) && q >= 300 ? SetLength(ed, ins, q) : "Cần số ≥ 300" });
                o.Add(new PropRow { Group = G, Name = "Vươn Lx (mm)", Value = PropModel.F(k.Lx) });
                break;
        }
        o.Add(new PropRow { Group = G, Name = "Góc (°)", Value = PropModel.F(Math.Round(ins.Rotation * 180 / Math.PI, 6)), Edit = PropEdit.Number,
            Set = v => PropModel.Num(v, out double q) ? SetAngle(ed, ins, q) : "Cần số" });
        // Read-only context: which storey this Dalmerix member is on.
        try
        {
            var sts = Storeys.Get(prj);
            var st = Storeys.At(sts, ins.InsertPoint.X, ins.InsertPoint.Y);
            if (st != null) o.Add(new PropRow { Group = G, Name = "Tầng", Value = st.Name + " (" + Dwg.FmtElev(st.Elev) + ")" });
        }
        catch { /* no storey headers yet */ }
        var mates = Mates(doc, prj, it);
        int copies = mates.Count;
        string count = copies + " " + Defs.Label[it.Type].ToLower(CultureInfo.CurrentCulture);
        string pickAll = "Chọn cả " + count;
        o.Add(new PropRow { Group = G, Name = "Cùng loại", Value = count, Edit = copies > 1 ? PropEdit.Choice : default,
            Choices = new List<string> { count, pickAll },
            Set = v => { if (v != pickAll) return null; ed.Selection.Clear();
                // Skip copies erased since the list was taken (no document any more).
                foreach (var mi in mates) { var mdb = mi.Document; if (mdb != null) ed.Selection.Add(mi); } return null; } });
        if (copies > 1)
        {
            // 'Cả loại' (default) edits the Type so every copy updates; 'Chỉ cái đang chọn' splits
            // off a new Type that ONLY this copy draws.
            o.Add(new PropRow { Group = G, Name = "Sửa kiểu cho", Value = KtTypes.WholeType ? "Cả loại" : "Chỉ cái đang chọn (tách loại mới)", Edit = PropEdit.Choice,
                Choices = new List<string> { "Cả loại", "Chỉ cái đang chọn (tách loại mới)" },
                Set = v => { KtTypes.WholeType = v == "Cả loại"; return null; } });
        }
        foreach (var key in TypeKeys(it))
        {
            var fld = FieldOf(it.Type, key);
            if (fld == null) continue;
            string label = fld.L + (fld.T == "m" ? " (m)" : string.IsNullOrEmpty(fld.U) || fld.U == "mm" ? " (mm)" : " (" + fld.U + ")") + " · kiểu";
            string k2 = key;
            double cur = it.V(key);
            if (fld.T == "sel" && fld.OV != null && fld.OL != null)
            {
                int oi = Array.FindIndex(fld.OV, x => Math.Abs(x - cur) < 1e-9);
                o.Add(new PropRow { Group = G, Name = fld.L + " · kiểu", Value = oi >= 0 ? fld.OL[oi] : PropModel.F(cur),
                    Edit = PropEdit.Choice, Choices = fld.OL.ToList(),
                    Set = v => { int j = Array.IndexOf(fld.OL, v); return j >= 0 ? SetTypeParam(ed, ins, k2, fld.OV[j], fld.L) : "Không có lựa chọn " + v; } });
            }
            else if (fld.T == "bool")
            {
                o.Add(new PropRow { Group = G, Name = fld.L + " · kiểu", Value = cur > 0 ? "Có" : "Không", Edit = PropEdit.Choice,
                    Choices = new List<string> { "Có", "Không" },
                    Set = v => SetTypeParam(ed, ins, k2, v == "Có" ? 1 : 0, fld.L) });
            }
            else
            {
                // Keys starting with "cot", and ex, ey and es, are not range-checked at all, so
                // they may be negative.
                bool free = key.StartsWith("cot", StringComparison.Ordinal) || key == "ex" || key == "ey" || key == "es";   // overhang/chồng/thò may be ±
                bool zero = key == "hs" || key == "bs" || key == "ext" || key == "tru" || key == "g" || key == "h1";    // and may be 0
                o.Add(new PropRow { Group = G, Name = label, Value = fld.T == "m" ? cur.ToString("0.0##", CI) : PropModel.F(cur), Edit = PropEdit.Number,
                    Set = v => { if (!PropModel.Num(v, out double n)) return "Cần số";
                        // Integer fields are rounded before the range check, so 0.4 rounds to 0
                        // and is refused.
                        if (fld.T == "int") n = Math.Round(n);
                        if (!free) { if (zero ? n < 0 : n <= 0) return zero ? "Cần số ≥ 0" : "Cần số > 0"; }
                        return SetTypeParam(ed, ins, k2, n, fld.L); } });
            }
        }
        string cmd = ManageCmd(it.Type);
        string open = "Mở hộp quản lý (" + cmd + ")…";
        string cur2 = "Thép, chi tiết: " + cmd;
        o.Add(new PropRow { Group = G, Name = "Cốt thép, chi tiết", Value = cur2, Edit = PropEdit.Choice,
            Choices = new List<string> { cur2, open },
            Set = v => { if (v != open) return null;
                var prj2 = KcCad.Open(ed); var k2 = Of(prj2, ins);
                // The selected Type is stored in the project before the dialog opens, so the
                // manager opens on it.
                if (k2 != null) { prj2.Sel = k2.It.Id; using (ModeOf(k2.It.Type)) KcCad.Save(ed, prj2); }
                PropModel.PendingCmd = cmd; return null; } });
    }

    // ------------------------------------------------------------ panel editing --
    public static string? SetLength(CadEditor ed, Insert ins, double click)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null) return "Không còn là cấu kiện Dalmerix";
        if (k.S == Shape.Strip)
        {
            var p0 = k.W(-click / 2, 0); var p1 = k.W(click / 2, 0);
            // On an X-mirrored insert the two ends swap, so the direction SetStrip works out
            // matches the drawn rotation.
            if (ins.XScale < 0) { (p0, p1) = (p1, p0); }
            return SetStrip(ed, prj, k, p0, p1);
        }
        if (k.S == Shape.Cantilever) { var p0 = k.W(-click / 2, 0); var p1 = k.W(click / 2, 0); if (ins.XScale < 0) { (p0, p1) = (p1, p0); } return SetCantilever(ed, prj, k, p0, p1); }
        return "Chỉ đoạn / sàn công xôn có chiều dài";
    }
    public static string? SetSpans(CadEditor ed, Insert ins, string text)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null || k.S != Shape.Beam) return "Không phải dầm Dalmerix";
        var sp = Views.ParseSp(text);
        if (sp.Length == 0) return "Gõ các nhịp, vd 4200 3600 hoặc 3x3600";
        return SetBeam(ed, prj, k, ins.InsertPoint.X, ins.InsertPoint.Y, ins.Rotation, sp);
    }
    public static string? SetCell(CadEditor ed, Insert ins, string text)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null || k.S != Shape.Panel) return "Không phải ô sàn Dalmerix";
        var d = ParseSize(text);
        if (d == null || d.Length != 2) return "Gõ Lx x Ly, vd 3600x4200";
        return SetPanel(ed, prj, k, ins.InsertPoint.X, ins.InsertPoint.Y, d[0], d[1], ins.Rotation);
    }
    /// <summary>Rotate the one block in place (no block swap).</summary>
    public static string? SetAngle(CadEditor ed, Insert ins, double deg)
    {
        var prj = KcCad.Open(ed);
        var k = Of(prj, ins); if (k == null) return "Không còn là cấu kiện Dalmerix";
        var it = k.It;
        double rad = deg * Math.PI / 180.0;
        // Setting the same angle adds no undo step.
        if (Math.Abs(rad - ins.Rotation) < 1e-12) return null;
        return Step(ed, "Xoay " + it.Name + " " + PropModel.F(deg) + "°", () =>
        {
            ed.EditEntity(ins, () => ins.Rotation = rad, "Xoay " + it.Name);
            Outlines(ed, prj, it.Type);
            return null;
        });
    }

    /// <summary>After an edit touched member inserts, rebuild the strip / beam outlines they affect.
    /// Returns the number of outlines rebuilt.</summary>
    public static int Follow(CadEditor ed, HashSet<Entity>? touched)
    {
        if (touched == null || touched.Count == 0) return 0;
        bool isKc = false; bool isCot = false;
        foreach (var ent in touched)
        {
            if (ent is Insert ik && ik.Block != null && ik.Block.Name.StartsWith("DALMERIX", KcMembers.OIC)) isKc = true;
            else if (Kx.Has(ent, "VNM_GIAODAM") || Kx.Has(ent, "VNM_GIAO")) isCot = true;
        }
        // Edits that touch beam-intersection or intersection entities are skipped here; so are
        // edits with no member insert.
        if (!isKc || isCot) return 0;
        var prj = ProjectOf(ed.Doc);
        if (prj == null) return 0;
        bool outBeam = false, outSlab = false;
        foreach (var ent in touched)
        {
            if (ent is not Insert ins || ins.Block == null || !ins.Block.Name.StartsWith("DALMERIX", KcMembers.OIC)) continue;
            var k = Of(prj, ins); if (k == null) continue;
            if (Defs.IsBeam(k.It.Type) || k.It.Type == "cot") outBeam = true;
            if (k.It.Type == "bang") outSlab = true;
        }
        if (!outBeam && !outSlab) return 0;
        var prj2 = KcCad.Open(ed); int n = 0;
        try
        {
            if (outSlab)
            {
                using (Ctx.Mode(false)) { KcCad.StripOutline(ed, prj2); n++; }
            }
            // The beam outline is rebuilt only when the project holds at least one beam.
            if (outBeam && prj2.Items.Any(i => Defs.IsBeam(i.Type))) { KcCad.BeamOutline(ed, prj2); n++; }
        }
        catch (Exception ex) { ed.AutoNote = "Không cập nhật được đường bao kết cấu: " + ex.Message; }
        return n;
    }
}
