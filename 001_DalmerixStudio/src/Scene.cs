using ACadSharp;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalmerix.Studio;

public sealed class Prim
{
    public PrimKind Kind;
    public SKColor Color = SKColors.White;
    public int Weight;                 // px (0=hairline)
    public bool Dashed;
    // ---- Linetype pattern, scaled by LtK ----
    public double LtK = 1.0;  // per-entity linetype scale (1 if absent)
    public double[] Lt;               // null or empty = solid
    public byte LtMode;
    public int[] LtBreaks;            // starts of additional disjoint chains
    public int LtAnchor;
    public LinePattern.Mark[] LtMarks;
    public float Lw = -1;             // explicit lineweight; -1 = default, 0 = hairline
    public byte TrA = 255;            // transparency alpha (255 = opaque)

    // ---- Annotative ----
    public AnnoTag Anno;              // null = non-annotative
    public double AnnoK;              // entry scale 1:AnnoK (>0) or 0 = non-annotative entry

    public double[] Pts;              // Poly: xyxy ; Fill: concatenated loops
    public int[] Loops;               // Fill: vertex count per loop
    public bool Closed;
    public bool Infinite;
    public bool NoPlot;
    public bool Mask;                 // Fill: paints bg color, no pattern
    public double WorldW;              // >0 = stroke width held in world units (not px)
    public bool SnapOnly;
    public byte Aci;                   // 0 = BYLAYER, 256 = BYBLOCK
    public short Ps;
    public string Layer;               // layer name (display toggle)
    public object Owner;               // source entity (selection / layer filter)
    public int[] Lay;                  // layer chain indices
    public double Bx0, By0, Bx1, By1;  // cached world bounds
    internal int Stamp;

    // ===== optional parts (lazy) ==================================
    // Getters are null-tolerant and return defaults, so call sites never branch
    // on "part present". A setter allocates its part. CloneShallow copies every
    // present part, so a clone never shares a part with its source.
    private abstract class Part { public object MemberwiseCloneT() => MemberwiseClone(); }
    private sealed class TextPart : Part
    {
        public string Text; public double X, Y, Height, RotDeg, Oblique;
        public double WidthFactor = 1.0; public char Ha = 'l', Va = 'b';
        public SKTypeface Face; public float CapK;
        public bool Mirror, ShxMix;
        public ShxFont Shx; public byte[] Lines;
    }
    private sealed class ImagePart : Part
    {
        public string Image, ImgName; public double[] ImgCorners;
        public bool ImgFrame, ImgFrameNoPlot, IsImage, Underlay, UMono, UAdjustBg;
        public byte UFade;
        public bool UAdj;
        public byte UBright = 50, UContrast = 50;
    }
    private sealed class HatchPart : Part
    {
        public string Pattern; public double PatScale = 1; public SKColor[] Grad;
        public string GradName; public double GradAngle, GradShift; public List<PatLine> PatLines;
    }
    private sealed class PointPart : Part { public double Rel, Ox, Oy; }
    private TextPart tx; private ImagePart im; private HatchPart ha; private PointPart pt;

    // ---- accessor API (null-tolerant defaults; allocates only on real writes) ----
    public double PtRel { get => pt?.Rel ?? 0; set => Pt().Rel = value; }
    public double PtOx { get => pt?.Ox ?? 0; set => Pt().Ox = value; }
    public double PtOy { get => pt?.Oy ?? 0; set => Pt().Oy = value; }

    public string Image
    {
        get => im?.Image;
        set => Im().Image = value;
    }
    public string ImgName
    {
        get => im?.ImgName;
        set => Im().ImgName = value;
    }
    public double[] ImgCorners
    {
        get => im?.ImgCorners;
        set => Im().ImgCorners = value;
    }
    public bool ImgFrame
    {
        get => im?.ImgFrame == true;
        set => Im().ImgFrame = value;
    }
    public bool ImgFrameNoPlot
    {
        get => im?.ImgFrameNoPlot == true;
        set => Im().ImgFrameNoPlot = value;
    }
    public bool IsImage
    {
        get => im?.IsImage == true;
        set => Im().IsImage = value;
    }
    public bool Underlay
    {
        get => im?.Underlay == true;
        set => Im().Underlay = value;
    }
    public bool UMono
    {
        get => im?.UMono == true;
        set => Im().UMono = value;
    }
    public bool UAdjustBg
    {
        get => im?.UAdjustBg == true;
        set => Im().UAdjustBg = value;
    }
    public byte UFade
    {
        get => im?.UFade ?? (byte)0;
        set => Im().UFade = value;
    }
    public bool UAdj
    {
        get => im?.UAdj == true;
        set => Im().UAdj = value;
    }
    public byte UBright
    {
        get => im?.UBright ?? (byte)50;
        set => Im().UBright = value;
    }
    public byte UContrast
    {
        get => im?.UContrast ?? (byte)50;
        set => Im().UContrast = value;
    }

    public string Pattern
    {
        get => ha?.Pattern;
        set => Ha_().Pattern = value;
    }
    public double PatScale
    {
        get => ha?.PatScale ?? 1;
        set => Ha_().PatScale = value;
    }
    public SKColor[] Grad
    {
        get => ha?.Grad;
        set => Ha_().Grad = value;
    }
    public string GradName
    {
        get => ha?.GradName;
        set => Ha_().GradName = value;
    }
    public double GradAngle
    {
        get => ha?.GradAngle ?? 0;
        set => Ha_().GradAngle = value;
    }
    public double GradShift
    {
        get => ha?.GradShift ?? 0;
        set => Ha_().GradShift = value;
    }
    public List<PatLine> PatLines
    {
        get => ha?.PatLines;
        set => Ha_().PatLines = value;
    }
    public string Text
    {
        get => tx?.Text;
        set => Tx().Text = value;
    }
    public double X
    {
        get => tx?.X ?? 0;
        set => Tx().X = value;
    }
    public double Y
    {
        get => tx?.Y ?? 0;
        set => Tx().Y = value;
    }
    public double Height
    {
        get => tx?.Height ?? 0;
        set => Tx().Height = value;
    }
    public double RotDeg
    {
        get => tx?.RotDeg ?? 0;
        set => Tx().RotDeg = value;
    }
    public double WidthFactor
    {
        get => tx?.WidthFactor ?? 1;
        set => Tx().WidthFactor = value;
    }
    public char Ha
    {
        get => tx?.Ha ?? 'l';
        set => Tx().Ha = value;
    }
    public char Va
    {
        get => tx?.Va ?? 'b';
        set => Tx().Va = value;
    }
    public double Oblique
    {
        get => tx?.Oblique ?? 0;
        set => Tx().Oblique = value;
    }
    public SKTypeface Face
    {
        get => tx?.Face;
        set => Tx().Face = value;
    }
    public float CapK
    {
        get => tx?.CapK ?? 0;
        set => Tx().CapK = value;
    }
    public bool Mirror
    {
        get => tx?.Mirror == true;
        set => Tx().Mirror = value;
    }
    public ShxFont Shx
    {
        get => tx?.Shx;
        set => Tx().Shx = value;
    }
    public bool ShxMix
    {
        get => tx?.ShxMix == true;
        set => Tx().ShxMix = value;
    }
    public byte[] Lines
    {
        get => tx?.Lines;
        set => Tx().Lines = value;
    }

    [ThreadStatic] static SKFont measure;
    static double EmWidth(string s)
    {
        // The font is per thread because SKFont is not shared across render threads. Measuring at
        // size 1000 and dividing back gives width per em with less rounding.
        try { return (measure ??= new SKFont(DimGen.FendafenFace("Arial"), 1000)).MeasureText(s) / 1000; }
        catch { return s.Length * 0.6 * 0.716; }
    }

    // Text box in world units: anchor at (X,Y), Ha/Va alignment, width factor and
    // rotation applied; returns the four corners as xyxy.
    public double[] TextBox()
    {
        double L = Height;
        // SHX advance is in font units, so scaling by L / Shx.Above maps the above-baseline height
        // onto the text height. TrueType width is measured per em and divided by 0.716 to scale to
        // cap height.
        double w = Shx != null ? Shx.Advance(Text ?? "", ShxMix) * L / Shx.Above * WidthFactor
                               : EmWidth(Text ?? "") / 0.716 * L * WidthFactor;
        double lx0 = (Ha == 'c' ? -w / 2 : Ha == 'r' ? -w : 0);
        double ly0 = (Va == 'm' || Va == 'M' ? -L / 2 : Va == 't' ? -L : 0);
        // SHX fonts: align on the ink extents rather than the advance.
        if (Shx != null && (Ha != 'l' || Va == 'M' || Va == 'B'))
        {
            Shx.Ink(Text ?? "", ShxMix, out double ixa, out double ixb, out double ivl, out double ivh);
            double inkSc = L / Shx.Above, isx = inkSc * WidthFactor;
            // Right alignment uses the ink right edge ixb, and centered uses the ink midpoint.
            // Both are scaled by width factor like the advance.
            if (Ha != 'l') lx0 = Ha == 'c' ? -(ixa + ixb) / 2 * isx : -ixb * isx;
            if (Va == 'M') ly0 = -(ivl + ivh) / 2 * inkSc;        // ink vertical midpoint
            else if (Va == 'B') ly0 = Shx.Below * inkSc;          // descent extent
        }
        double th = (RotDeg) * Math.PI / 180, cs = Math.Cos(th), sn = Math.Sin(th);
        double s = Mirror ? -1 : 1;
        var q = new double[8];
        double[] xs = { lx0, lx0 + w, lx0 + w, lx0 };
        // Mirror flips only the local y offsets before rotation, so the box reflects about the
        // baseline through the anchor.
        double[] ys = { ly0 * s, ly0 * s, (ly0 + L) * s, (ly0 + L) * s };
        // Rotate the local corners about (X,Y). The output corner order is bottom-left,
        // bottom-right, top-right, top-left before mirroring.
        for (int i = 0; i < 4; i++) { q[2 * i] = X + xs[i] * cs - ys[i] * sn; q[2 * i + 1] = Y + xs[i] * sn + ys[i] * cs; }
        return q;
    }

    internal Prim CloneShallow()
    {
        // MemberwiseClone shares arrays such as Pts, Lay and Lt with the source. Only the part
        // objects are duplicated.
        var p = (Prim)MemberwiseClone();
        // Parts are copied, never shared, so edits on the clone don't reach the source.
        if (tx != null) p.tx = (TextPart)tx.MemberwiseCloneT();
        if (im != null) p.im = (ImagePart)im.MemberwiseCloneT();
        if (ha != null) p.ha = (HatchPart)ha.MemberwiseCloneT();
        if (pt != null) p.pt = (PointPart)pt.MemberwiseCloneT();
        return p;
    }

    /// <summary>
    /// These lazy creators run only from setters, so reading a default never allocates a part.
    /// </summary>
    TextPart Tx() => tx ??= new TextPart();
    ImagePart Im() => im ??= new ImagePart();
    HatchPart Ha_() => ha ??= new HatchPart();
    PointPart Pt() => pt ??= new PointPart();

    public bool UseShx(ShxFont f, string raw = null, bool mix = false)
    {
        if (f == null || Kind != PrimKind.Text) return false;
        if (raw != null) Text = raw;
        // Unless mixing is allowed, a font that can't draw every character is refused, and the
        // prim keeps its previous font.
        if (!mix && !f.CanDraw(Text)) return false;
        ShxMix = mix;
        // Swap to U+2205 only when the font has that glyph, so Text() turning it back into Ø stays
        // reversible per font.
        if (Text.IndexOf('Ø') >= 0 && f.Has('∅')) Text = Text.Replace('Ø', '∅');
        Shx = f;
        // Switching fonts changes advance and ink extents, so the bounds must be recomputed here.
        Bounds(TextBox());
        return true;
    }

    internal void Bounds(double[] p)
    {
        // Starting at MaxValue/MinValue leaves Bx0 > Bx1 when no finite point exists. Callers
        // treat that inverted box as "no bounds".
        Bx0 = By0 = double.MaxValue; Bx1 = By1 = double.MinValue;
        for (int i = 0; i + 1 < p.Length; i += 2) {
            double x = p[i], y = p[i + 1];
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) continue;
            if (x < Bx0) Bx0 = x; if (x > Bx1) Bx1 = x;
            if (y < By0) By0 = y; if (y > By1) By1 = y;
        }
    }
}

/// <summary>Drawing scene: the primitives of one drawing space together with
/// layer states, annotation-scale gating, viewport owner filters, extents and
/// snap candidates.</summary>
public sealed class Scene
{
    public ACadSharp.CadDocument ModelDoc;      // source document (set by LoadDrawing)
    public bool[] LayerHidden;                   // currently hidden, indexed like the layer table
    public bool[] LayerHiddenDoc;                // hide state from the document
    public bool[] LayerOff, LayerNoPlot, LayerLocked, LayerHalf;
    public bool AnyLocked, AnyHalf;
    public int Version;
    public SceneIndex IndexCache; public object CullCache;
    public Task IndexTask;        // background index job
    // ---- anno-view gating: Visible() filters p.Anno against the active scale ----
    public double AnnoView;   // active entry scale 1:AnnoView (0 = no anno gating)
    public HashSet<object> ObjOnly;   // when set, only these owners show
    public HashSet<object> ObjHidden; // owners hidden in the active viewport
    public bool ObjOnlyStrict; // ObjOnly active without Owner proof → nothing shows
    public Dictionary<object, byte> ObjMode; // per-owner mode (1 = hidden)
    public int ObjModeVer;
    public Dictionary<object, byte> ObjColor;   // per-owner color override
    public Dictionary<object, short> ObjLw;     // per-owner lineweight override
    public bool AnnoAll = true;   // unsupported anno scales still show non-annotative entries
    /// <summary>
    /// True while no bounded prim has grown the extents.
    /// </summary>
    public bool Empty => X0 > X1;
    // True when any of the prim's layers is drawn at half weight.
    public bool Half(Prim p) { var l = p.Lay; var h = LayerHalf; if (!AnyHalf || l == null || h == null) return false; foreach (var i in l) if (i < h.Length && h[i]) return true; return false; }
    // True when any of the prim's layers is locked.
    public bool Locked(Prim p)
    {
        var l = p.Lay; var k = LayerLocked;
        if (!AnyLocked || l == null || k == null) return false;
        foreach (var i in l) if (i < k.Length && k[i]) return true;
        return false;
    }
    /// <summary>Shallow snapshot for rendering off the UI thread: items, deltas and
    /// filter tables are shared; only the visible-extents cache is dropped.</summary>
    public Scene RenderCopy()
    {
        var s = (Scene)MemberwiseClone();
        // Sharing the cache could return extents keyed for another snapshot's filter state.
        s.veCache = null;   // the cache never aliases across snapshots
        return s;
    }
    public void Grow(double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) return;
        if (x < X0) X0 = x; if (x > X1) X1 = x; if (y < Y0) Y0 = y; if (y > Y1) Y1 = y;
    }
    /// <summary>
    /// Inverted (empty) bounds and infinite lines never widen the scene extents.
    /// </summary>
    void Grow(Prim p) { if (p.Bx0 <= p.Bx1 && !p.Infinite) { Grow(p.Bx0, p.By0); Grow(p.Bx1, p.By1); } }

    /// <summary>Annotation-scale gate. Non-annotative prims always show. Without an
    /// active scale only non-annotative entries show; with a supported scale an
    /// annotative entry shows at its own scale and a plain entry at the tag's
    /// current scale; unsupported scales show plain entries when AnnoAll is set.</summary>
    public bool AnnoShow(Prim p)
    {
        var t = p.Anno; if (t == null) return true;
        var v = AnnoView;
        if (!(v > 0))
        {
            // No active scale: show the sheet's default (non-anno) content.
            return p.AnnoK == 0;
        }
        if (t.Supports(v))
        {
            // An annotative entry shows only when its own scale matches the active one.
            if (p.AnnoK != 0) return AnnoTag.Same(p.AnnoK, v);   // own entry scale must match the active scale
            // A plain entry of an annotative object stands in for the tag's current scale, so it
            // shows only when that scale is active.
            return AnnoTag.Same(v, t.Cur);
        }
        // This scale is not supported by the tag, so only the plain entry can show, and only when
        // AnnoAll is set.
        return p.AnnoK == 0 && AnnoAll;
    }

    /// <summary>Whether a prim is drawn: anno gate, owner filters, then layer states
    /// (the innermost layer decides the off state).</summary>
    public bool Visible(Prim p)
    {
        if (p.Anno != null && !AnnoShow(p)) return false;
        // With an owner filter active, prims with no owner can't be matched. ObjOnlyStrict decides
        // whether they are hidden too.
        if (ObjOnly != null) { var hide = p.Owner == null ? ObjOnlyStrict : !ObjOnly.Contains(p.Owner); if (hide) return false; }
        if (ObjHidden != null && p.Owner != null && ObjHidden.Contains(p.Owner)) return false;
        if (ObjMode != null && p.Owner != null && ObjMode.TryGetValue(p.Owner, out var md) && md == 1) return false;
        var l = p.Lay; if (l == null || l.Length == 0) return true;
        // any hidden layer in the chain hides the prim
        var h = LayerHidden; if (h != null) foreach (var i in l) if (i < h.Length && h[i]) return false;
        // The off state checks only the last (innermost) layer. Indices past the table length
        // count as on.
        var off = LayerOff; var lst = l[l.Length - 1]; return off == null || lst >= off.Length || !off[lst];   // innermost wins
    }

    /// <summary>Entity-level NoPlot flag or any of the prim's layers set to not plot.</summary>
    public bool Plottable(Prim p)
    {
        if (p.NoPlot) return false;
        var l = p.Lay; var np = LayerNoPlot;
        if (l == null || np == null) return true;
        foreach (var i in l) if (i < np.Length && np[i]) return false;
        return true;
    }

    public readonly List<Prim> Items = new();

    // ---- Editing layer: item order is draw order (back to front) ----
    public readonly List<SnapPt> Snaps = new();
    public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
    public string Title = "";
    public double LtScale = 1;      // global linetype scale
    public readonly List<string> PlotStyleNames = new(); // plot style names by index
    public readonly List<Delta> Deltas = new();

    public sealed class Delta
    {
        /// <summary>
        /// Recorded before the change so an undo can truncate or splice Items back to this count.
        /// </summary>
        public int From;                 // Items.Count BEFORE mutation
        public Prim[] Removed, Added;
        public SnapPt[] AddedSnaps;
    }

    // Extents of the currently visible content, cached per visibility state.
    public bool VisibleExtents(out double x0, out double y0, out double x1, out double y1)
    {
        var k = VeKey(); var c = veCache;
        // A cached inverted box means nothing is visible, so this returns false.
        if (c != null && VeSame(c.Key, k)) { x0 = c.B[0]; y0 = c.B[1]; x1 = c.B[2]; y1 = c.B[3]; return x0 <= x1; }
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        // !(Bx0 > Bx1) skips prims whose bounds were never filled.
        foreach (var p in Items) { if (!(p.Bx0 > p.Bx1) && !p.Infinite && Visible(p)) { if (p.Bx0 < x0) x0 = p.Bx0; if (p.Bx1 > x1) x1 = p.Bx1; if (p.By0 < y0) y0 = p.By0; if (p.By1 > y1) y1 = p.By1; } }
        veCache = new VeEntry { Key = k, B = new[] { x0, y0, x1, y1 } };
        return x0 <= x1;
    }
    sealed class VeEntry { public object[] Key; public double[] B; }
    VeEntry veCache;
    object[] VeKey() => new object[] { Version, Items.Count, AnnoView, AnnoAll,
        ObjOnly, ObjOnly?.Count ?? -1, ObjHidden, ObjHidden?.Count ?? -1, ObjMode, ObjModeVer,
        LayerHidden != null ? (bool[])LayerHidden.Clone() : null, LayerOff != null ? (bool[])LayerOff.Clone() : null };
    static bool VeSame(object[] o, object[] n)
    {
        for (int i = 0; i < o.Length; i++)
        {
            // The bool[] entries compare element-wise, boxed value types by Equals, and other
            // entries by reference.
            if (o[i] is bool[] || n[i] is bool[])
            {   // per-layer vectors compare by value
                var a = o[i] as bool[]; var b = n[i] as bool[];
                if (a == null || b == null) { if (a != b) return false; }
                else if (a.Length != b.Length || !a.AsSpan().SequenceEqual(b)) return false;
            }
            else if (!(o[i] is ValueType ? o[i].Equals(n[i]) : o[i] == n[i])) return false;
        }
        return true;
    }

    public void RecomputeExtents()
    {
        X0 = Y0 = double.MaxValue; X1 = Y1 = double.MinValue;
        foreach (var p in Items) Grow(p);
    }

    public static double[] BoxOf(Prim[] ps)
    {
        var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
        foreach (var p in ps)
        { if (p.Bx0 > p.Bx1 || p.Infinite) continue;
          GrowBox(b, p.Bx0, p.By0); GrowBox(b, p.Bx1, p.By1); }
        return b;
    }
    static void GrowBox(double[] b, double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) return;
        if (x < b[0]) b[0] = x; if (x > b[2]) b[2] = x;
        if (y < b[1]) b[1] = y; if (y > b[3]) b[3] = y;
    }

    /// <summary>Snap candidate list, refilled on demand when marked stale.</summary>
    public List<SnapPt> AllSnaps()
    {
        // The stale flag is cleared before refilling, so a refill that adds snaps through Snap()
        // writes into the freshly cleared list.
        if (SnapsStale) { SnapsStale = false; Snaps.Clear(); RefillSnaps?.Invoke(); }
        return Snaps;
    }
    internal Action RefillSnaps;     // set by the load path: enumerate all snap candidates into Snaps
    internal bool SnapsStale;        // Snaps is behind Items; refill on demand

    /// <summary>Adds one snap candidate for a prim; non-finite points are ignored.</summary>
    public void Snap(double x, double y, SnapKind k, Prim p)
    {
        if (p == null || double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) return;
        Snaps.Add(new SnapPt(x, y, k, p));
    }

    // ---- Builders ----
    public Prim Poly(IList<double> pts, bool closed, SKColor c, int weight = 0, bool dashed = false, string layer = null)
    {
        // At least two points (four coordinates) are needed. Shorter input gives null and adds
        // nothing.
        if (pts.Count < 4) return null;
        var p = new Prim { Kind = PrimKind.Poly, Pts = new double[pts.Count], Closed = closed, Color = c, Weight = weight, Dashed = dashed, Layer = layer };
        for (int i = 0; i < pts.Count; i++) p.Pts[i] = pts[i];
        p.Bounds(p.Pts); Grow(p); Items.Add(p); return p;
    }
    /// <summary>Infinite construction line (XLINE/RAY): kept out of the scene extents
    /// and out of Snaps.</summary>
    public Prim InfiniteLine(double x1, double y1, double x2, double y2, SKColor c, string layer = null)
    {
        var p = new Prim { Kind = PrimKind.Poly, Pts = new[] { x1, y1, x2, y2 }, Color = c, Layer = layer, Infinite = true };
        // Bounds are kept for picking, but Grow is skipped so an infinite line never sets the
        // scene extents.
        p.Bounds(p.Pts); Items.Add(p); return p;
    }
    public Prim Line(double x1, double y1, double x2, double y2, SKColor c, int weight = 0, bool dashed = false, string layer = null)
        => Poly(new[] { x1, y1, x2, y2 }, false, c, weight, dashed, layer);
    public Prim Circle(double cx, double cy, double r, SKColor c, int weight = 0, string layer = null)
        => Poly(ArcPts(cx, cy, r, 0, Math.PI * 2), true, c, weight, false, layer);
    public Prim Fill(List<List<double>> loops, SKColor c, bool mask = false, string layer = null)
    {
        var pts = new List<double>(); var cnt = new List<int>();
        // Loops under three points are dropped. Stored as vertex counts, e.g. 8 coordinates give
        // 4.
        foreach (var l in loops) if (l.Count >= 6) { pts.AddRange(l); cnt.Add(l.Count / 2); }
        // If every loop was too short, nothing is added and null is returned.
        if (cnt.Count == 0) return null;
        var p = new Prim { Kind = PrimKind.Fill, Pts = pts.ToArray(), Loops = cnt.ToArray(), Color = c, Mask = mask, Layer = layer };
        p.Bounds(p.Pts); Grow(p); Items.Add(p); return p;
    }
    public Prim Text(string s, double x, double y, double h, double rotDeg, char ha, char va, SKColor c, double wf = 1, string layer = null)
    {
        // Blank text or a non-positive height makes no prim.
        if (string.IsNullOrWhiteSpace(s) || h <= 0) return null;
        if (s.IndexOf('∅') >= 0) s = s.Replace('∅', 'Ø');     // SHX lacks U+2205; Latin-1 Ø has the diameter glyph
        var p = new Prim { Kind = PrimKind.Text, Text = s, X = x, Y = y, Height = h, RotDeg = rotDeg, Ha = ha, Va = va, Color = c, WidthFactor = wf, Layer = layer };
        p.Bounds(p.TextBox());
        Grow(p); Items.Add(p); return p;
    }

    public static double[] ArcPts(double cx, double cy, double r, double a0, double a1)
    {
        double sweep = a1 - a0;
        // Step count is one segment per π/32 of sweep, at least 4. A full circle (2π) gives 64
        // segments and 65 points, where the last point repeats the first. A quarter arc (π/2)
        // gives 16 segments. The 1e-9 keeps an exact multiple of π/32 from rounding up one extra
        // step.
        int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32) - 1e-9));
        var o = new double[(n + 1) * 2];
        for (int i = 0; i <= n; i++)
        { double a = a0 + sweep * i / n; o[2 * i] = cx + r * Math.Cos(a); o[2 * i + 1] = cy + r * Math.Sin(a); }
        return o;
    }

    /// <summary>Appends a polyline bulge segment from (x0,y0) to (x1,y1); the start
    /// point is assumed already emitted.</summary>
    public static void AddBulge(List<double> o, double x0, double y0, double x1, double y1, double bulge)
    {
        if (Math.Abs(bulge) < 1e-9) { o.Add(x1); o.Add(y1); return; }
        double dx = x1 - x0, dy = y1 - y0, c = Math.Sqrt(dx * dx + dy * dy);   // chord
        if (c < 1e-12) { o.Add(x1); o.Add(y1); return; }
        double th = 4 * Math.Atan(bulge);                  // included angle (SIGNED, matches ArcPts sweep sign)
        // d is the signed radius. Its sign follows the bulge, so Math.Abs(d) is passed to ArcPts
        // while th keeps the sweep direction. Example: bulge 1 gives th = π and d = c/2, a half
        // circle on the chord.
        double d = c / (2 * Math.Sin(th / 2));             // signed: +bulge → d>0 → center left of chord
        double mx0 = (x0 + x1) / 2, my0 = (y0 + y1) / 2;
        // sh is the signed distance from the chord midpoint to the center along the left normal.
        // For a half circle, cos(π/2) = 0, so the center lies on the chord.
        double sh = d * Math.Cos(th / 2), uxn = -dy / c, uyn = dx / c;   // unit normal
        double cx = mx0 + uxn * sh, cy = my0 + uyn * sh;
        double a0 = Math.Atan2(y0 - cy, x0 - cx);
        double[] arc = ArcPts(cx, cy, Math.Abs(d), a0, a0 + th);
        // Each arc point takes two slots, so starting at index 2 drops the first point.
        for (int i = 2; i < arc.Length; i++) o.Add(arc[i]);  // skip i=0: x0,y0 already emitted
        // The last arc point lands on the endpoint only up to cos/sin round-off. Overwriting it
        // keeps adjacent segments joined exactly.
        o[o.Count - 2] = x1; o[o.Count - 1] = y1;           // round-off guard: end exactly on the endpoint
    }

    /// <summary>Analytic center and arc midpoint of a bulge segment (false when straight/degenerate).
    /// theta=4·atan(bulge): center = midpoint + n·(c/(2·sin(theta/2)))·cos(theta/2); arc midpoint = m − n·(bulge·c/2).</summary>
    public static bool BulgeArc(double x0, double y0, double x1, double y1, double bulge, out double cx, out double cy, out double mx, out double my)
    {
        cx = cy = mx = my = 0;
        double dx = x1 - x0, dy = y1 - y0, c = Math.Sqrt(dx * dx + dy * dy);
        if (Math.Abs(bulge) < 1e-9 || c < 1e-12) return false;
        double th = 4 * Math.Atan(bulge);
        // Here d is already the midpoint-to-center offset (radius·cos(th/2)), not the radius as in
        // AddBulge.
        double d = c / (2 * Math.Sin(th / 2)) * Math.Cos(th / 2);
        double un = -dy / c, vn = dx / c;
        double m0 = (x0 + x1) / 2, m1 = (y0 + y1) / 2;
        cx = m0 + un * d; cy = m1 + vn * d;
        // Sagitta = bulge·c/2. Example: bulge 1 and chord 2 give 1, which is the radius of the
        // half circle, so the midpoint sits on the arc opposite the center.
        double r = bulge * c / 2;
        mx = m0 - un * r; my = m1 - vn * r;
        return true;
    }
}
