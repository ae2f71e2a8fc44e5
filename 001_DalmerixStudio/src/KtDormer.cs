/*
 * Places a dormer on a sloped roof face. Its parameters are stored as extended data on a closed
 * outline polyline, and that outline and its plan symbol are redrawn from them. Read recovers the
 * parameters and the host roof polyline through the stored handle. Geo picks the sloped face under
 * the placement point, builds a local frame, heights and window size, and rejects bad input.
 * OutlinePts and Symbol turn the result into entities shifted by the roof options' Dx/Dy. Redraw
 * ties these steps together, and Follow calls it for dormers that were touched or whose host roof
 * was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>KT.23b — cửa mái (dormer): Xác-nhận tạo ô kính trên mặt mái được chọn.</summary>
public static class KtDormer
{
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// App tags the outline with its parameters and host handle. GApp tags each symbol entity with
    /// the handle of its outline, so the symbol can be found and replaced.
    /// </summary>
    public const string App = "LORLEFEN_DORMER", GApp = "LORLEFEN_DORMERG", Layer = "KT-CUAMAI";

    public sealed class D
    {
        /// <summary>
        /// Lengths are in mm, as the error messages show. When Ww or Wh is zero or less, Geo
        /// derives it. Beta is in degrees.
        /// </summary>
        public ulong Roof; public RP O; public double W = 1600, Hf = 1300, Beta, Ww, Wh, Sill = 300;
    }
    public sealed class G
    {
        public D P; public RoofPlane Pl; public RP O, U, V;
        /// <summary>
        /// VE and VR are distances along V at which the main roof reaches the eaves height ZE and
        /// the ridge height ZR. ZS and ZT are the sill and top heights of the glazing.
        /// </summary>
        public double Z0, Gr, Tb, VE, VR, ZE, ZR, Ww, Wh, ZS, ZT;
        public RP At(double u, double v) => O + U * u + V * v;
        /// <summary>
        /// Extrapolates the main-roof height from Z0, rising by Gr per unit of v.
        /// </summary>
        public double ZMain(double v) => Z0 + Gr * v;
        /// <summary>Mặt bằng mái = dạng đáy tường mặt (hình 5 đỉnh, chiều dương).</summary>
        public List<RP> Foot()
        {
            // The front-wall corners sit at v = 0. The side eaves meet the roof at VE, and the
            // ridge apex sits centred at VR.
            var f = new List<RP> { At(-P.W / 2, 0), At(P.W / 2, 0), At(P.W / 2, VE), At(0, VR), At(-P.W / 2, VE) };
            // This is a shoelace sum. If the signed total is negative, the order is reversed so
            // the polygon always winds the same way.
            double a = 0; for (int i = 0; i < f.Count; i++) a += f[i].Cross(f[(i + 1) % f.Count]);
            if (a < 0) f.Reverse();
            return f;
        }
    }
    /// <summary>
    /// This is an even-odd ray cast toward +X. The division is reached only when the two Y values
    /// differ, so it cannot divide by zero. Points exactly on an edge may fall either way.
    /// </summary>
    private static bool Inside(List<RP> poly, RP p)
    {
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var pi = poly[i];
            var pj = poly[j];
            if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// A face can have several parts. Parts with fewer than three points are ignored.
    /// </summary>
    private static bool InFace(RoofFace f, RP p) => f.Parts.Any(q => q.Count >= 3 && Inside(q, p));

    public static G Geo(RoofOut r, D d, out string err)
    {
        err = null;
        if (d.W < 300) { err = "Rộng cửa mái phải ≥ 300 mm"; return null; }
        if (d.Hf < 200) { err = "Cao tường mặt cửa mái phải ≥ 200 mm"; return null; }
        RoofFace face = null;
        // Faces with grade 0.05 or less count as flat and are never chosen.
        foreach (var f in r.Faces)
            if (f.Pl.Grade > 0.05 && InFace(f, d.O)) { face = f; break; }
        // As a fallback, the point is nudged 20 units along each face's slope direction. This
        // catches a point placed right on a face edge.
        if (face == null) foreach (var f in r.Faces) if (f.Pl.Grade > 0.05)
        {
            var dir = new RP(f.Pl.A, f.Pl.B).Unit;
            if (InFace(f, d.O + dir * 20)) { face = f; break; }
        }
        if (face == null) { err = "Điểm đặt không nằm trên một mặt mái dốc"; return null; }
        var g = new G { P = d, Pl = face.Pl, O = d.O, Gr = face.Pl.Grade };
        g.V = new RP(face.Pl.A, face.Pl.B).Unit; g.U = new RP(g.V.Y, -g.V.X);
        g.Z0 = face.Pl.Z(d.O);
        // Beta is used only when it lies strictly between 1 and 75. Otherwise the dormer roof
        // copies the main grade.
        g.Tb = d.Beta > 1 && d.Beta < 75 ? Math.Tan(d.Beta * Math.PI / 180) : g.Gr;
        // Example: with W = 1600, Hf = 1300 and Gr = Tb = 0.5, ZR = ZE + 800 × 0.5 = ZE + 400.
        // Then VE = 1300 / 0.5 = 2600 and VR = 1700 / 0.5 = 3400. Gr is above 0.05 here, so the
        // division is safe.
        g.ZE = g.Z0 + d.Hf; g.ZR = g.ZE + (d.W / 2) * g.Tb;
        g.VE = d.Hf / g.Gr; g.VR = (d.Hf + (d.W / 2) * g.Tb) / g.Gr;
        // Example defaults: Ww = 1600 − 500 = 1100, and Wh = 1300 − 300 − 250 = 750. Both have a
        // floor of 200.
        g.Ww = d.Ww > 0 ? d.Ww : Math.Max(200, d.W - 500);
        g.Wh = d.Wh > 0 ? d.Wh : Math.Max(200, d.Hf - d.Sill - 250);
        g.ZS = g.Z0 + d.Sill; g.ZT = g.ZS + g.Wh;
        // The glazing must leave 100 of total side clearance and end at least 50 below the eaves.
        if (g.Ww > d.W - 100) { err = "Ô kính rộng hơn tường mặt (rộng ≤ " + Math.Round(d.W - 100) + ")"; return null; }
        if (g.ZT > g.ZE - 50) { err = "Ô kính cao quá tường mặt (bệ + cao ≤ " + Math.Round(d.Hf - 50) + ")"; return null; }
        foreach (var p in g.Foot())
        {
            // Each footprint corner is pulled toward O before testing. Without this, the front
            // corners, which lie on the line through O, could test outside on an edge.
            var q = p + (g.O - p).Unit * 2;                     // đẩy 2mm VÀO mặt mái từ mỗi đáy-tường
            if (!InFace(face, q)) { err = "Cửa mái vượt ra ngoài mặt mái (giảm rộng / cao hoặc dời xa nóc / mép)"; return null; }
        }
        return g;
    }

    public static bool Is(Entity e) => e is LwPolyline && Kx.Has(e, App);

    public static D Read(CadDocument doc, Entity outline, out LwPolyline roof, out RoofOpt ro)
    {
        roof = null; ro = null;
        // The outline needs at least two vertices, because its first edge carries the placement
        // point.
        if (!(outline is LwPolyline ol) || ol.Vertices.Count < 2) return null;
        var v = Kx.Values(outline, App);
        if (v.Count < 2) return null;
        ulong h = Kx.Handle(outline, App);
        // Any missing or detached host makes Read return null.
        roof = h != 0 && doc.TryGetCadObject<CadObject>(h, out var o) ? o as LwPolyline : null;
        if (roof == null || roof.Document == null) return null;
        var t = KtRoof.Tag(roof);
        // The host must be a roof source tagged "SRC". Its second tag part, if present, holds the
        // roof options.
        if (t == null || t.Length == 0 || t[0] != "SRC") return null;
        ro = RoofOpt.Parse(t.Length > 1 ? t[1] : "");
        // Only double values are kept. Their order matches Write: W, Hf, Beta, Ww, Wh, Sill.
        var d = v.OfType<double>().ToList();
        if (d.Count < 6) return null;
        var m = ol.Vertices[0].Location; var n = ol.Vertices[1].Location;
        return new D
        {
            Roof = h,
            O = new RP((m.X + n.X) / 2 - ro.Dx, (m.Y + n.Y) / 2 - ro.Dy),
            W = d[0], Hf = d[1], Beta = d[2], Ww = d[3], Wh = d[4], Sill = d[5],
        };
    }

    /// <summary>
    /// The value order here must stay in step with the indexes used in Read.
    /// </summary>
    public static void Write(Entity outline, D d)
        => Kx.Set(outline, App, "v1", (object)d.Roof, d.W, d.Hf, d.Beta, d.Ww, d.Wh, d.Sill);

    /// <summary>Đường rãnh: đáy (không lỗ) + mái dốc + 2 mái quỳ — KHÔNG hồi nghiêng.</summary>
    public static List<CSMath.XY> OutlinePts(G g, RoofOpt o)
    {
        double HW = g.P.W / 2;
        // This is the same pentagon as Foot, but without winding normalisation. Read depends on
        // the first two points being the front corners.
        return new[] { g.At(-HW, 0), g.At(HW, 0), g.At(HW, g.VE), g.At(0, g.VR), g.At(-HW, g.VE) }
            .Select(p => new CSMath.XY(p.X + o.Dx, p.Y + o.Dy)).ToList();
    }

    /// <summary>Ký hiệu trong bản vẽ: can trừ đáy + vết cắt mặt cửa + 2 mái quỳ + vạch ô kính (KT-NHIN).</summary>
    public static List<Entity> Symbol(CadDocument doc, G g, RoofOpt o, ulong h)
    {
        var r = new List<Entity>();
        var R = new RP(o.Dx, o.Dy);
        Line L(RP a, RP b) => new Line { StartPoint = new CSMath.XYZ(a.X + R.X, a.Y + R.Y, 0),
                                          EndPoint = new CSMath.XYZ(b.X + R.X, b.Y + R.Y, 0),
                                          Layer = KtWalls.EnsureLayer(doc, "KT-NHIN") };
        double HW = g.P.W / 2;
        // When a wipeout is created, the footprint masks the roof lines below it.
        var wo = ScriptCmds.MakeWipeout(g.Foot().Select(p => new CSMath.XY(p.X + R.X, p.Y + R.Y)).ToList());
        if (wo != null)
        {
            WipeVars.SectionOn(doc);
            wo.Layer = KtWalls.EnsureLayer(doc, "KT-KYHIEU");
            r.Add(wo);
        }                                 // đáy can trừ
        var s = L(g.At(0, 0), g.At(0, g.VR)); s.LineWeight = LineWeightType.W35; r.Add(s); // vết cắt mặt cửa
        r.Add(L(g.At(-HW, g.VE), g.At(0, g.VR)));                             // mái quỳ trái
        r.Add(L(g.At(HW, g.VE), g.At(0, g.VR)));                              // mái quỳ phải
        // The glazing mark is drawn 40 in front of the front wall, and its width is Ww.
        r.Add(L(g.At(-g.Ww / 2, -40), g.At(g.Ww / 2, -40)));
        // The tag links every symbol entity to its outline, so Redraw and Follow can delete the
        // whole set.
        foreach (var e in r) Kx.Set(e, GApp, h);
        return r;
    }

    /// <summary>
    /// Dormers whose parameters no longer produce valid geometry on r are left out without an
    /// error.
    /// </summary>
    public static List<Tuple<Entity, G>> Of(CadDocument doc, Entity roof, RoofOut r)
    {
        var res = new List<Tuple<Entity, G>>();
        if (roof == null) return res;
        foreach (var e in doc.Entities)
            if (Is(e) && Kx.Handle(e, App) == roof.Handle)
            {
                var d = Read(doc, e, out _, out _);
                if (d != null && Geo(r, d, out _) is G g) res.Add(Tuple.Create(e, g));
            }
        return res;
    }

    /// <summary>Vẽ lại đường rãnh + ký hiệu theo tham số lưu trên outline (trong EditProps).</summary>
    public static string Redraw(CadEditor ed, Entity outline)
    {
        var doc = ed.Doc;
        var d = Read(doc, outline, out var roof, out var ro);
        if (d == null) return "Cửa mái mất mái chủ";
        RoofOut r;
        // A failure in the roof build is returned as a message instead of being thrown.
        try { r = RoofGeo.Build(ro.In(KtRoof.Pts(roof))); } catch (Exception x) { return x.Message; }
        string err;
        var g = Geo(r, d, out err);
        if (g == null) return err;
        var pts = OutlinePts(g, ro);
        var ol = (LwPolyline)outline;
        // Vertices are compared within 1e-6. The edit is skipped when nothing changed, and the
        // count check comes first because Zip stops at the shorter list.
        bool same = ol.Vertices.Count == pts.Count
            && ol.Vertices.Select(v => v.Location).Zip(pts, (a, b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y)).All(x => x < 1e-6);
        if (!same)
            ed.EditProps(new[] { outline }, e =>
            {
                var p = (LwPolyline)e;
                p.Vertices.Clear();
                foreach (var q in pts) p.Vertices.Add(new LwPolyline.Vertex(q));
                p.IsClosed = true;
            }, "Cửa mái");
        // The old symbols are removed before new ones are added, so each outline keeps a single
        // symbol set.
        var old = doc.Entities.Where(e => Kx.Handle(e, GApp) == outline.Handle).ToList();
        if (old.Count > 0) ed.Delete(old);
        ed.AddEntities(Symbol(doc, g, ro, outline.Handle), "Ký hiệu cửa mái");
        return null;
    }

    /// <summary>Sweep: rãnh + ký hiệu ĐỒNG BỘ theo mái chủ — cửa mái xoá ⇒ xoá ký hiệu mồ côi.</summary>
    public static int Follow(CadEditor ed, HashSet<Entity> touched)
    {
        if (touched == null || touched.Count == 0) return 0;
        var doc = ed.Doc; int done = 0;
        var ours = doc.Entities.Where(Is).ToList();
        // A touched entity with no document means something was deleted. Symbols whose outline
        // handle no longer matches a live dormer are removed.
        if (touched.Any(e => e.Document == null))                  // xoá cửa mái ⇒ xoá ký hiệu mồ côi
        {
            var live = new HashSet<ulong>(ours.Select(e => e.Handle));
            var orphan = doc.Entities.Where(e => Kx.Has(e, GApp) && !live.Contains(Kx.Handle(e, GApp))).ToList();
            if (orphan.Count > 0) ed.Delete(orphan);
        }
        if (ours.Count == 0) return 0;
        var src = new HashSet<ulong>();
        foreach (var e in touched) if (e.Document != null)
        {
            var t = KtRoof.Tag(e);
            if (t != null && t.Length > 0 && t[0] == "SRC") { src.Add(e.Handle); continue; }
            // A "VE" display entity points to its source roof through a hex handle. That source
            // then counts as changed.
            if (t != null && t.Length > 1 && t[0] == "VE" && ulong.TryParse(t[1], System.Globalization.NumberStyles.HexNumber, CI, out ulong from)) src.Add(from);
        }                                                       // chủ hiển thị: vết bôi lên VIEWREP ⇒ SRC
        foreach (var o in ours)
            if ((touched.Contains(o) || src.Contains(Kx.Handle(o, KtDormer.App))) && Redraw(ed, o) == null) done++;
        return done;
    }
}
