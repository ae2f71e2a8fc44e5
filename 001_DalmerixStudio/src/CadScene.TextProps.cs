using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.XData;
using SkiaSharp;

using EHatch = ACadSharp.Entities.Hatch;

namespace Dalmerix.Studio;

/// <summary>Entity walker for the GUI viewers: walks an AutoCAD document and produces world-space primitives
/// into a <see cref="Scene"/>.</summary>
public sealed partial class CadScene
{
    // ---- TextStyle fonts: SHX and/or legacy Vietnamese encodings ----

    /// <summary>Draw a TextEntity's style (SHX-font file and/or legacy Vietnamese encoding) into the prim.</summary>
    internal static void ApplyShx(Prim tp, TextStyle st)
    {
        if (tp == null) return;
        var f = DimGen.ShxOf(st);
        if (f != null) { if (tp.UseShx(f, null, false)) return; var e = DimGen.LegacyOfName(st); if (e != VnEnc.None) { tp.Text = VnLegacy.ToUnicode(tp.Text, e); tp.Bounds(tp.TextBox()); } }
    }
    /// <summary>True when an SHX-styled single-line TextEntity's stored alignment point agrees (within 8% of the
    /// height) with the offset computed for its alignment, so it can be re-anchored from the SHX advance.</summary>
    private static bool ShxInsertOk(TextEntity te)
    {
        // Fit and Aligned text is stretched between two points, so there is no single
        // advance-based offset to check. A zero, negative or NaN height also fails this test.
        if (te.HorizontalAlignment == TextHorizontalAlignment.Fit || te.HorizontalAlignment == TextHorizontalAlignment.Aligned || !(te.Height > 0)) return false;
        var f = DimGen.ShxOf(te.Style); byte[] _; string t = f == null ? null : TextValue(te.Value, out _);
        if (f == null || string.IsNullOrEmpty(te.Value) || !f.CanDraw(t)) return false;
        try
        {
            var rel = te.AlignmentPoint - te.InsertPoint;
            var c = Math.Cos(te.Rotation); var s = Math.Sin(te.Rotation);
            // Rotating by minus the text's rotation puts the alignment-to-insert offset in the
            // same unrotated frame that TextPlace.Offset reports, so the two can be compared
            // component by component.
            double rx = rel.X * c + rel.Y * s, ry = -rel.X * s + rel.Y * c;   // back into the text frame
            TextPlace.Offset(te, out double dx, out double dy);
            // Uses the larger of the two axis errors. With a height of 2.5, the stored point may
            // be off by up to 0.2 on either axis before re-anchoring is refused.
            return Math.Max(Math.Abs(rx - dx), Math.Abs(ry - dy)) <= 0.08 * te.Height;
        }
        catch { return false; }   // a degenerate text record: don't re-anchor it
    }
    /// <summary>
    /// Advance is in font units. Dividing by Above turns it into a fraction of the height, so the
    /// result scales with h and the width factor wf.
    /// </summary>
    private static double ShxWidth(ShxFont f, string s, double h, double wf, bool mix = false) => f.Advance(s, mix) * h / f.Above * wf;

    /// <summary>Public wrapper of <see cref="DrawnWidth"/>.</summary>
    public static double DrawnWidthPublic(string s, SKTypeface? face, float capK, double h, double wf) => DrawnWidth(s, face, capK, h, wf);
    /// <summary>Drawn advance of <paramref name="s"/> in drawing units: measured at 1000 px in the face (the
    /// Arial face when none is given), scaled by height over the cap fraction and by the width factor.</summary>
    internal static double DrawnWidth(string s, SKTypeface? face, float capK, double h, double wf)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        drawFont ??= new SKFont(SKTypeface.Default, 1000f, 1f, 0f); // one per thread
        var tf = face ?? DimGen.FendafenFace(new[] { "Arial" });
        if (!ReferenceEquals(drawFont.Typeface, tf)) drawFont.Typeface = tf;
        // 0.716 is used whenever the default face stands in, even if a capK is passed.
        double k = face != null && capK > 0 ? capK : 0.716;         // cap-height fraction
        // Worked example: a 1000 px measurement of 500 with k 0.716, h 2.5 and wf 1 gives 0.5 /
        // 0.716 × 2.5 ≈ 1.746 drawing units.
        return drawFont.MeasureText(s) / 1000.0 / k * h * wf;
    }

    /// <summary>AutoCAD MTEXT default (MTEXTWORDBREAKCHARS): a line breaks only AFTER a space.</summary>
    internal static List<string> WrapLine(string s, double maxW, Func<string, double> width) // greedy word-wrap of one logical line
    {
        var lines = new List<string>();
        // The 0.01% slack keeps a line that measures exactly maxW from wrapping because of
        // rounding. A zero or negative maxW disables wrapping, and null comes back as one empty
        // line.
        if (maxW <= 0 || string.IsNullOrEmpty(s) || width(s) <= maxW * 1.0001) { lines.Add(s ?? ""); return lines; }
        var line = "";
        foreach (var w in s.Split(' '))
        {
            var t = line.Length == 0 ? w : line + " " + w;
            // A word is only moved down when the line already holds something. A single word wider
            // than maxW therefore stays on its own line rather than producing an empty one.
            if (line.Length > 0 && width(t) > maxW * 1.0001) { lines.Add(line); line = w; } else line = t;
        }
        lines.Add(line);
        return lines;
    }

    /// <summary>TextCodes + per-char underline/overline from the INLINE %%u/%%o toggles (case-insensitive): each
    /// flips its decoration from that character on (bit 0 underline, bit 1 overline); %%c/%%d/%%p/%%% and the
    /// decimal %%nnn become their glyphs; MTEXT \U+XXXX is decoded. <paramref name="lines"/> is null when no
    /// character is decorated.</summary>
    internal static string TextValue(string? s, out byte[]? lines)
    {
        lines = null;
        if (string.IsNullOrEmpty(s) || s.IndexOf("%%", StringComparison.Ordinal) < 0) return TextCodes(s);
        var sb = new StringBuilder(s.Length);
        var bits = new List<byte>(s.Length); byte under = 0; bool any = false;   // bit0 u, bit1 o
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '%' && i + 2 < s.Length && s[i + 1] == '%')
            {
                char lc = char.ToLowerInvariant(s[i + 2]);
                // XOR makes each code a toggle: "%%uAB%%uC" underlines A and B only. The code
                // itself adds no character, so no entry is added to the bits list.
                if (lc == 'u' || lc == 'o') { under ^= (byte)(lc == 'u' ? 1 : 2); any = true; i += 2; continue; }
                string? glyph = lc == 'p' ? "±" : lc == 'd' ? "°" : lc == 'c' ? "Ø" : lc == '%' ? "%" : null;
                // Only tried when the letter is not a known code, so "%%c" is never read as a
                // number. Exactly three digits are required.
                if (glyph == null && i + 4 < s.Length && char.IsDigit(s[i + 2]) && char.IsDigit(s[i + 3]) && char.IsDigit(s[i + 4]))
                {
                    int v = int.Parse(s.Substring(i + 2, 3), CultureInfo.InvariantCulture);
                    // Values outside 1–255 are not consumed here. The '%' is then copied literally
                    // and scanning resumes at the next character.
                    if (v > 0 && v < 256) { sb.Append((char)v); bits.Add(under); i += 4; continue; }
                }
                if (glyph != null) { sb.Append(glyph); bits.Add(under); i += 2; continue; }
            }
            // MTEXT "\U+XXXX": an explicit unicode escape (4 hex digits).
            if (s[i] == '\\' && i + 6 < s.Length + 1 && i + 7 <= s.Length && (s[i + 1] == 'U' || s[i + 1] == 'u') && s[i + 2] == '+'
                && int.TryParse(s.Substring(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int cp))
            { sb.Append((char)cp); bits.Add(under); i += 6; continue; }
            sb.Append(s[i]); bits.Add(under);
        }
        // When toggles pair off with nothing between them, every entry is zero, so lines stays
        // null. Callers can treat null as "no decoration".
        if (any && bits.Exists(q => q != 0)) lines = bits.ToArray();
        return sb.ToString();
    }
    private static byte[]? LinesFor(byte[]? lines, string? shown)
    {
        if (lines == null || shown == null) return null;
        // When the shown text kept one character per source character, the per-character bits
        // still line up.
        if (lines.Length == shown.Length) return lines;
        var b0 = lines[0]; foreach (var b in lines) if (b != b0) return null;   // lengths differ: only a uniform decoration carries over
        var r = new byte[shown.Length]; for (int i = 0; i < r.Length; i++) r[i] = b0;
        return r;
    }
    internal static string TextCodes(string? s)  // %%u/%%o are PER-CHARACTER toggles — handled in TextValue, never here
    {
        if (string.IsNullOrEmpty(s)) return s!;
        if (s.IndexOf("%%", StringComparison.Ordinal) >= 0)
        {
            // case-insensitive: "%%c"/"%%D" are common in real drawings
            s = Regex.Replace(s, "%%([cdpCDP%])", m => char.ToLowerInvariant(m.Groups[1].Value[0]) switch { 'c' => "Ø", 'd' => "°", 'p' => "±", _ => "%" });
        }
        if (s.IndexOf("\\U+", StringComparison.OrdinalIgnoreCase) >= 0)   // MTEXT unicode escape
            s = UniEsc.Replace(s, m => ((char)Convert.ToInt32(m.Groups[2].Value, 16)).ToString());
        return s;
    }

    // ---- HATCH ----

    /// <summary>A hatch's own background colour, from its <c>HATCHBACKGROUNDCOLOR</c> xdata: high byte 0xC3 =
    /// ACI in the low byte (also returned in <paramref name="aci"/>), 0xC2 = RGB true colour.</summary>
    private static bool HatchBackground(EHatch ha, out SKColor c, out byte aci)
    {
        c = SKColors.Transparent; aci = 0;
        foreach (var kv in ha.ExtendedData)
            if (kv.Key.Name == "HATCHBACKGROUNDCOLOR")
                foreach (ExtendedDataRecord rec in kv.Value.Records)
                    if (rec.RawValue is int raw)
                    {
                        uint u = (uint)raw;
                        // i is masked to a byte, so the range check only rejects 0.
                        if (u >> 24 == 0xC3) { int i = (int)u & 255; if (i is < 1 or > 255) return false; aci = (byte)i; c = Rgb(new Color((short)i)); return true; }
                        // With the 0xC2 tag, the low three bytes are R, G and B from high to low.
                        if (u >> 24 == 0xC2) { c = new SKColor((byte)(u >> 16), (byte)(u >> 8), (byte)u); return true; }
                        // Only the first integer record is examined. Any other tag means no
                        // background.
                        return false;
                    }
        return false;
    }

    // ---- transparency (the Alpha field; ACI has no alpha channel) ----

    /// <summary>Opacity of an entity/layer Transparency field: ByLayer ⇒ the layer's A (passed in, looked up
    /// once); ByBlock ⇒ the run state the block walk set; else the file's percent → 255 × (1 − p).</summary>
    private byte Alpha(Entity e, int depth, byte layerA)
    {
        var t = e.Transparency;
        if (t.IsByLayer) return layerA;
        // At the top level there is no INSERT to inherit from, so ByBlock is fully opaque.
        if (t.IsByBlock) return depth <= 0 ? (byte)255 : trByBlock;   // BYBLOCK is relative to the INSERT
        // The percent is clamped to 0–100. Example: 25% transparency gives round(255 × 75 / 100) =
        // 191.
        return (byte)Math.Round(255.0 * (100 - Math.Max(0, Math.Min(100, (int)t.Value))) / 100);
    }
    /// <summary><c>AcCmTransparency</c> from the LAYER's own xdata — 0x02nnnnnn, opacity = the low byte.
    /// Anything else: opaque.</summary>
    private static byte LayerAlpha(Layer? l)
    {
        if (l == null) return 255;
        foreach (var kv in l.ExtendedData)
            if (kv.Key.Name == "AcCmTransparency")
                foreach (ExtendedDataRecord rec in kv.Value.Records)
                    if (rec.RawValue is int raw)
                    {
                        var b = BitConverter.GetBytes(raw);
                        // On a little-endian machine, b[3] is the high tag byte and b[0] the low
                        // opacity byte. Example: 0x020000CC gives opacity 204.
                        return b[3] == 2 ? b[0] : (byte)255;
                    }
        return 255;
    }

    // ---- colour/plot-style resolution ----

    private static SKColor ColorOf(Entity e, SKColor byBlock, int depth, SKColor inhLayer)
    {
        var c = e.Color;
        if (c.IsByBlock) return byBlock;
        // ByLayer on layer "0" inside a block takes the colour inherited from the INSERT. Any
        // other layer, or the top level, uses the entity's own layer, which is white when there is
        // none.
        if (c.IsByLayer) return depth <= 0 || !IsLayer0(e) ? (e.Layer == null ? SKColors.White : Rgb(e.Layer.Color)) : inhLayer;  // layer "0" under an INSERT ⇒ the INSERT's colour
        return Rgb(c);
    }

    /// <summary>ACI index of an entity's colour: ByBlock/ByLayer resolved against the block chain (ACI 7 at the
    /// root), 0 for a true colour, 7 when out of range.</summary>
    private byte AciOf(Entity e, int depth)
    {
        var c = e.Color;
        if (c.IsByBlock) return depth <= 0 ? (byte)7 : aciByBlock;
        if (c.IsByLayer) return depth <= 0 || !IsLayer0(e) ? LayerAci(e.Layer) : aciInhLayer;
        if (c.IsTrueColor) return 0;
        int i = c.Index;
        return (byte)(i is >= 1 and <= 255 ? i : 7);
    }

    /// <summary>1-based index of a plot-style object in <c>Scene.PlotStyleNames</c>; 0 when none or unknown.</summary>
    private short PsIndexOf(CadObject? o)
    {
        if (o == null) return 0;
        EnsurePs();
        return psIndex!.TryGetValue(o, out var i) ? i : (short)0;
    }
    /// <summary>Builds the plot-style index once from the drawing's <c>ACAD_PLOTSTYLENAME</c> dictionary, adding
    /// each style's name to the scene.</summary>
    private void EnsurePs()
    {
        if (psIndex != null) return;
        psIndex = new Dictionary<CadObject, short>();
        try
        {
            if (Doc.RootDictionary != null && Doc.RootDictionary.TryGetEntry<ACadSharp.Objects.CadDictionary>("ACAD_PLOTSTYLENAME", out var dict))
                foreach (var name in dict.EntryNames)
                {
                    CadObject o = dict[name];
                    // The index is the list count after the add, so it is 1-based and 0 stays free
                    // for "none". An object that appears under two names keeps only its first.
                    if (o != null && !psIndex.ContainsKey(o)) { Scene.PlotStyleNames.Add(name); psIndex[o] = (short)Scene.PlotStyleNames.Count; }
                }
        }
        catch { }   // no document or an unreadable dictionary: no named styles
    }

    /// <summary>Plot-style index of an entity (see <see cref="PsIndexOf"/>); always 0 unless the drawing uses
    /// named plot styles.</summary>
    private short PsOf(Entity e, int depth)
    {
        // Computed once and cached. With no document the value is false, so every entity gets 0.
        namedPs ??= Doc != null && Doc.Header.PlotStyleMode == 0;   // PSTYLEMODE 0 = named plot styles
        if (namedPs == false) return 0;
        switch (e.PlotStyleType)
        {
            case PlotStyleType.ByObjectId: return PsIndexOf(e.PlotStyle);
            case PlotStyleType.ByBlock: return depth <= 0 ? (short)0 : psByBlock;
            case PlotStyleType.ByDictionaryDefault: return 0;
            // ByLayer follows the same layer-"0" inheritance rule as colour and linetype.
            default: return depth <= 0 || !IsLayer0(e) ? PsIndexOf(e.Layer?.PlotStyle) : psInhLayer;
        }
    }
    /// <summary>ACI index of a layer's colour: 7 for no layer or out of range, 0 for a true colour.</summary>
    private static byte LayerAci(Layer? l)
    {
        if (l == null) return 7;
        var c = l.Color;
        if (c.IsTrueColor) return 0;
        // Math.Abs keeps the colour of a layer whose index is stored negative.
        int i = Math.Abs(c.Index);
        return (byte)(i is >= 1 and <= 255 ? i : 7);
    }

    private static bool LayerOn(Entity e)
    {
        var l = e.Layer;
        // An entity with no layer is always shown.
        return l == null || (l.IsOn && (l.Flags & LayerFlags.Frozen) == 0);   // off or frozen hides
    }

    // ---- linetype ----

    /// <summary>An entity's linetype with ByBlock/ByLayer resolved against the block chain.</summary>
    private static LineType? LtOf(Entity e, int depth, LineType? byBlock, LineType? inhLayer)
    {
        var lt = e.LineType;
        var n = lt?.Name ?? "";
        if (n.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return byBlock;
        // An empty or missing linetype name is treated as ByLayer.
        if (n.Length == 0 || n.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
            return depth <= 0 || !IsLayer0(e) ? e.Layer?.LineType : inhLayer;
        return lt;
    }
    /// <summary>The drawing's LTSCALE; 1 when not positive.</summary>
    private static double LtScaleOf(CadDocument doc)
    {
        double s = doc.Header.LineTypeScale;
        return s > 0 ? s : 1;
    }

    /// <summary>Linetype pattern mode of a polyline: per-vertex breaks for a named linetype, a vertex anchor for
    /// a closed generated one.</summary>
    private static void PolyLt(bool gen, bool closed, List<int> vix, int np, ref byte mode, ref int[]? breaks, ref int anchor)
    {
        if (!gen) { mode = 0; breaks = vix.ToArray(); return; }   // named linetype: break at every vertex
        // With fewer than two vertices the anchor falls back to vertex 0.
        if (closed) { mode = 1; anchor = vix.Count > 1 ? vix[1] : 0; }   // closed: anchor the pattern at vertex 1
        else { mode = 0; breaks = null; }
    }

    /// <summary>X-mirror for an OCS with a −Z normal.</summary>
    private static Xf Ocs(CSMath.XYZ n) => n.Z < 0 ? Xf.Scale(-1, 1) : Xf.I;

    private void S(double x, double y, SnapKind k) => pend.Add((x, y, k));

    /// <summary>Even-odd point-in-polygon test.</summary>
    private static bool PtInPoly(List<CSMath.XY> q, double x, double y)
    {
        bool c = false;
        // j trails i, so each edge (j, i) is tested once, including the closing edge. The division
        // only runs when the two Y values lie on opposite sides of y, so it never divides by zero.
        for (int i = 0, j = q.Count - 1; i < q.Count; j = i++)
            if ((q[i].Y > y) != (q[j].Y > y) && x < (q[j].X - q[i].X) * (y - q[i].Y) / (q[j].Y - q[i].Y) + q[i].X) c = !c;
        return c;
    }

    /// <summary>Snap geometry of a PDF vector page: segments whose midpoint is inside (or outside) the clip polygon
    /// add endpoint, midpoint, centre/quadrant and text-anchor snaps through the world map <paramref name="W"/>;
    /// shapes and texts on <paramref name="off"/> layers are skipped.</summary>
    private void PdfSnapGeo(PdfVecPage vp, Func<double, double, double[]> W, List<CSMath.XY>? clip, bool inside,
        SKColor col, string ly, HashSet<string>? off = null)
    {
        // Pages over PdfSnapMax segments are skipped whole rather than partially snapped.
        if (vp.Segs > PdfSnapMax) return;                            // too many segments: no snap geometry
        const double pt = 1 / 72.0;                                  // PDF points → inches
        System.Func<double, double, bool> keep = (x, y) => clip == null || (inside ? PtInPoly(clip, x, y) : !PtInPoly(clip, x, y));
        var pts = new List<double>();
        var fl = new List<double>();
        foreach (var sh in vp.Shapes)
            for (int k = 0; k < sh.Subs.Count; k++)
            {
                // break leaves every remaining sub-path of this shape, not just this one.
                if (off?.Count > 0 && sh.Layer != null && off.Contains(sh.Layer)) break;   // this layer's fragments stay out
                var sub = sh.Subs[k];
                bool inc = true;
                foreach (var s in sub)
                {
                    // A straight segment uses the chord midpoint. A cubic is evaluated at t = 0.5,
                    // where the Bernstein weights are 1/8, 3/8, 3/8, 1/8.
                    double mx = s.K == 0 ? (s.Ax + s.Dx) / 2 : 0.125 * s.Ax + 0.375 * s.Bx + 0.375 * s.Cx + 0.125 * s.Dx;
                    double my = s.K == 0 ? (s.Ay + s.Dy) / 2 : 0.125 * s.Ay + 0.375 * s.By + 0.375 * s.Cy + 0.125 * s.Dy;
                    // Flushing as an open run ends the current polyline here. Any closing flag for
                    // this sub-path is dropped through inc.
                    if (!keep(mx, my)) { inc = false; FlushSnapRun(pts, false, col, ly); continue; }   // its neighbours must not meet across its hole
                    var a = W(s.Ax * pt, s.Ay * pt);
                    var d = W(s.Dx * pt, s.Dy * pt);
                    // Only a fresh run records its start point. Later segments continue from the
                    // previous end.
                    if (pts.Count == 0) { pts.Add(a[0]); pts.Add(a[1]); S(a[0], a[1], SnapKind.End); }       // first point of a run
                    if (s.K == 0) { pts.Add(d[0]); pts.Add(d[1]); S((a[0] + d[0]) / 2, (a[1] + d[1]) / 2, SnapKind.Mid); }
                    else { fl.Clear(); PdfVector.Flatten(s, 0.2, fl); for (int i = 0; i + 1 < fl.Count; i += 2) { var c = W(fl[i] * pt, fl[i + 1] * pt); pts.Add(c[0]); pts.Add(c[1]); } }
                    S(d[0], d[1], SnapKind.End);
                }
                // The run is closed only if no segment of the sub-path was clipped away.
                FlushSnapRun(pts, inc && sh.Closed[k], col, ly);          // end of the sub-path
                if (inc && sub.Count == 4 && sub.All(s => s.K == 1))      // a disc: four curved quarters of equal radius
                {
                    // For four quarter arcs, the average of their start points is the centre.
                    double cx = sub.Average(s => s.Ax), cy = sub.Average(s => s.Ay);
                    var r = sub.Select(s => Math.Sqrt((s.Ax - cx) * (s.Ax - cx) + (s.Ay - cy) * (s.Ay - cy))).ToList();
                    // The radii must be non-zero and agree within 2% of the largest before centre
                    // and quadrant snaps are added.
                    if (r.Min() > 1e-6 && r.Max() - r.Min() < 0.02 * r.Max())
                    {
                        var c = W(cx * pt, cy * pt); S(c[0], c[1], SnapKind.Center);
                        foreach (var s in sub) { var e = W(s.Ax * pt, s.Ay * pt); S(e[0], e[1], SnapKind.Quad); }
                    }
                }
            }
        foreach (var t in vp.Texts)
            if (keep(t.X, t.Y) && !(off?.Count > 0 && t.Layer != null && off.Contains(t.Layer)))       // a hidden layer's captions stay out too
            { var w = W(t.X * pt, t.Y * pt); S(w[0], w[1], SnapKind.Node); }                       // caption anchors
    }

    private void S(Xf m, double x, double y, SnapKind k)
    { m.Map(x, y, out double qx, out double qy); pend.Add((qx, qy, k)); }

    /// <summary>Draws an arrowhead of size <paramref name="s"/> with its tip at (x, y) along angle
    /// <paramref name="a"/>: a block head from the block's entities, else a filled triangle whose base lies one
    /// size behind the tip with half-width s/6.</summary>
    private void Arrowhead(BlockRecord? blk, double x, double y, double a, double s, Xf m, SKColor col, int depth, int[] chain, string ly, LineType? elt)
    {
        if (!(s > 0) || double.IsNaN(a)) return;
        // The head is built in unit space (tip at the origin, pointing along +X), then scaled,
        // rotated, moved to the tip, and finally mapped by m.
        var head = Xf.Scale(s, s).Then(Xf.Rot(a)).Then(Xf.Move(x, y)).Then(m);
        // The unit triangle is (0,0), (−1, 1/6), (−1, −1/6), so its base sits one size behind the
        // tip.
        if (blk == null) { Scene.Fill(new() { MapPts(new[] { 0.0, 0.0, -1, 1 / 6.0, -1, -1 / 6.0 }, head).ToList() }, col, false, ly); return; }
        // This stops runaway recursion through block heads that reference themselves.
        if (depth >= MaxDepth) return;
        foreach (var e in DrawOrder(blk)) Ent(e, head, col, depth + 1, chain, col, elt, null);
    }

    /// <summary>Lineweight in millimetres; ByLayer/ByBlock/Default give <see cref="LwDefault"/>.</summary>
    private static float LwOfType(LineWeightType t) => (short)t is var v && v >= 0 ? v / 100f : LwDefault;  // stored in hundredths of a millimetre

    /// <summary>True when a dimension's cached block no longer matches the dimension: its definition-point marker
    /// has moved, or (with no marker) the block's geometry lies clear of the dimension's own points.</summary>
    public static bool DimStale(Dimension d)
    {
        if (d == null || d.Block == null) return false;
        var blk = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
        var own = (double[])blk.Clone();
        bool neg = d.Normal.Z < 0;
        Func<CSMath.XYZ, CSMath.XYZ> W = p => neg ? new CSMath.XYZ(-p.X, p.Y, p.Z) : p;   // block points are compared X-mirrored under a −Z normal
        Action<double[], CSMath.XYZ> grow = (b, p) =>
        {
            // Only block geometry is mirrored. The dimension's own points are compared as stored,
            // except the text middle point, which is mirrored where it is added below.
            if (b == blk) p = W(p);
            if (double.IsNaN(p.X) || double.IsNaN(p.Y)) return;
            b[0] = Math.Min(b[0], p.X); b[1] = Math.Min(b[1], p.Y);
            b[2] = Math.Max(b[2], p.X); b[3] = Math.Max(b[3], p.Y);
        };
        bool marker = false, onDef = false;
        var g = d.DefinitionPoint;
        foreach (var en in d.Block.Entities)
        {
            if (en is ACadSharp.Entities.Point mk)
            {
                marker = true;
                var n = W(mk.Location);
                // A marker counts as on the definition point within 0.01 on both axes.
                if (Math.Abs(n.X - g.X) <= 0.01 && Math.Abs(n.Y - g.Y) <= 0.01) onDef = true;
            }
            switch (en)
            {
                case ACadSharp.Entities.Line ln: grow(blk, ln.StartPoint); grow(blk, ln.EndPoint); break;
                case LwPolyline pl: foreach (var v in pl.Vertices) grow(blk, new CSMath.XYZ(v.Location.X, v.Location.Y, 0)); break;
                case Solid so: grow(blk, so.FirstCorner); grow(blk, so.SecondCorner); grow(blk, so.ThirdCorner); break;
                case MText mt: grow(blk, mt.InsertPoint); break;
                case TextEntity te: grow(blk, te.InsertPoint); break;
                case ACadSharp.Entities.Point po: grow(blk, po.Location); break;
                case Circle ci: grow(blk, ci.Center); break;
                case Insert ins: grow(blk, ins.InsertPoint); break;
            }
        }
        // A marker decides the result on its own. With several markers, one on the point is
        // enough.
        if (marker) return !onDef;
        // No bounding geometry in the block means there is nothing to compare, so the block is not
        // reported stale.
        if (blk[0] > blk[2]) return false;
        grow(own, d.DefinitionPoint);
        grow(own, W(d.TextMiddlePoint));
        switch (d)
        {
            case DimensionAligned al: grow(own, al.FirstPoint); grow(own, al.SecondPoint); break;
            case DimensionRadius ra: grow(own, ra.AngleVertex); break;
            case DimensionDiameter di: grow(own, di.AngleVertex); break;
            case DimensionAngular2Line a2: grow(own, a2.FirstPoint); grow(own, a2.SecondPoint); grow(own, a2.AngleVertex); break;
            case DimensionAngular3Pt a3: grow(own, a3.FirstPoint); grow(own, a3.SecondPoint); grow(own, a3.AngleVertex); break;
        }
        // The margin is a quarter of the larger extent plus 1. Example: a block 10 wide and own
        // points 20 wide give m = 6, so the boxes must be more than 12 apart on one axis to count
        // as stale.
        double m = Math.Max(Math.Max(blk[2] - blk[0], blk[3] - blk[1]), Math.Max(own[2] - own[0], own[3] - own[1])) / 4 + 1;
        return blk[2] + m < own[0] - m || own[2] + m < blk[0] - m || blk[3] + m < own[1] - m || own[3] + m < blk[1] - m;
    }

    /// <summary>
    /// o holds interleaved x,y pairs, so 6 values make index 2 the last point.
    /// </summary>
    private static int LastIx(List<double> o) => o.Count / 2 - 1;

    /// <summary>Polyline widths: one constant width becomes the prim's world width; varying widths are filled as
    /// ribbons, one per segment, with the smallest width kept as the prim's world width.</summary>
    private void PolyWidth(Prim p, List<double> o, List<int> vix, double[] sw, double[] ew, double k, SKColor col, string ly)
    {
        bool constant = true;
        // Constant means every start and end width equals the first start width.
        for (int i = 0; i < sw.Length; i++) if (Math.Abs(sw[i] - sw[0]) > 1e-12 || Math.Abs(ew[i] - sw[0]) > 1e-12) { constant = false; break; }
        // A constant zero width leaves WorldW untouched.
        if (constant) { if (sw.Length > 0 && sw[0] > 0) p.WorldW = sw[0] * k; return; }
        // Varying widths: each segment becomes a polygon whose half-width is interpolated by arc length
        // between its start and end widths.
        double min = double.MaxValue;
        for (int i = 0; i < sw.Length; i++) min = Math.Min(min, Math.Min(sw[i], ew[i]));
        // If any end has zero width, WorldW is left as it was.
        if (min > 0) p.WorldW = min * k;
        for (int s = 0; s < sw.Length && s + 1 < vix.Count; s++)
        {
            int v0 = vix[s], v1 = vix[s + 1];
            if (v1 <= v0 || (sw[s] <= 0 && ew[s] <= 0)) continue;          // empty segment or zero width at both ends: nothing to fill
            var cum = new double[v1 - v0 + 1]; double tot = 0;
            // cum[j − v0] is the arc length from v0 to vertex j, which drives the width
            // interpolation.
            for (int j = v0 + 1; j <= v1; j++) { tot += Math.Sqrt((o[2 * j] - o[2 * j - 2]) * (o[2 * j] - o[2 * j - 2]) + (o[2 * j + 1] - o[2 * j - 1]) * (o[2 * j + 1] - o[2 * j - 1])); cum[j - v0] = tot; }
            if (tot < 1e-12) continue;
            var lo = new List<double>(); var hi = new List<double>();
            for (int j = v0; j <= v1; j++)
            {
                // The tangent is a central difference, one-sided at the ends, so joins bend
                // smoothly between neighbouring edges.
                int a = Math.Max(v0, j - 1), b = Math.Min(v1, j + 1);
                double tx = o[2 * b] - o[2 * a], ty = o[2 * b + 1] - o[2 * a + 1], L = Math.Sqrt(tx * tx + ty * ty);
                // A coincident neighbour gives no direction, so that vertex adds no ribbon point.
                if (L < 1e-15) continue;
                double nx = -ty / L, ny = tx / L;
                // Example: widths 2 to 4 at the halfway length with k = 1 give a half-width of
                // 1.5.
                double h = (sw[s] + (ew[s] - sw[s]) * cum[j - v0] / tot) * k / 2;
                lo.Add(o[2 * j] + nx * h); lo.Add(o[2 * j + 1] + ny * h);
                hi.Add(o[2 * j] - nx * h); hi.Add(o[2 * j + 1] - ny * h);
            }
            // The hi side is appended in reverse so the outline runs out along one side and back
            // along the other without crossing.
            for (int j = hi.Count - 2; j >= 0; j -= 2) { lo.Add(hi[j]); lo.Add(hi[j + 1]); }   // down one side, back the other → simple polygon
            // At least three points are needed to form a polygon.
            if (lo.Count >= 6) Scene.Fill(new() { lo }, col, false, ly);
        }
    }
}
