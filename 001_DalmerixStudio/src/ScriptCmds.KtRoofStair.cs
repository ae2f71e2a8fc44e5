using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvoLia;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // ---- mái (KtRoofCmd) -------------------------------------------------

    private static IEnumerable<Ask> KtRoofCmd(ScriptCtx c)
    {
        yield return c.Pick("chọn đường bao MẶT NGOÀI tường (polyline kín) hoặc mái đã vẽ");
        if (c.R.None || c.R.Ent == null) yield break;
        var picked = c.R.Ent;

        // A picked source boundary is used directly; a drawn roof (VE) leads back to
        // its source boundary through the stored handle.
        LwPolyline asSrc;
        var pt = KtRoof.Tag(picked);
        if (pt != null && pt[0] == "SRC")
            asSrc = picked as LwPolyline;
        else if (pt != null && pt[0] == "VE" && pt.Length > 1)
            asSrc = c.Doc.Entities.OfType<LwPolyline>().FirstOrDefault(x => x.Handle.ToString("X") == pt[1]);
        else
            asSrc = null;
        RoofOpt o;
        List<RP> wall;
        if (asSrc != null)
        {
            var stx = KtRoof.Tag(asSrc);
            o = RoofOpt.Parse(stx != null && stx.Length > 1 ? stx[1] : "");
            wall = KtRoof.Pts(asSrc);
        }
        else
        {
            // A plain wall outline: it must be a closed polyline (or one whose ends meet
            // within 1 mm); the remembered options start from a fresh layout.
            if (!(picked is LwPolyline wpk && (wpk.IsClosed || (wpk.Vertices.Count > 2
                && D(wpk.Vertices[0].Location.X, wpk.Vertices[0].Location.Y,
                        wpk.Vertices[wpk.Vertices.Count - 1].Location.X,
                        wpk.Vertices[wpk.Vertices.Count - 1].Location.Y) < 1.0))))
            {
                c.Note("Cần polyline kín (vẽ PL theo mặt ngoài tường) hoặc mái đã vẽ.");
                yield break;
            }
            wall = KtRoof.Pts(wpk);
            o = RoofOpt.Parse(UiMem.Get("mai_opt"));
            // A new roof starts with no layout offset and these flags cleared, even if the
            // remembered options had them set from a previous roof.
            o.Dx = 0; o.Dy = 0; o.Mbtd = false; o.Below = false; o.Ped = false;
            o.Bfx = 0; o.Bfy = 0;                  // fresh layout on the absolute loop
            var wz = KtRoof.DefaultZ(c.Doc, wall);  // default roof base height from the walls
            if (wz.HasValue) o.ZWall = wz.Value;
        }
        if (wall == null || wall.Count < 3) { c.Note("Đường bao chưa đủ 3 đỉnh."); yield break; }

        while (true)
        {
            yield return c.Key(o.Summary() + " — [K = kiểu / D = dạng / O = dốc / U = đua / C = cao chân mái / T = kết cấu] (Enter = xong)",
                "K D O U C T X",
                "X");
            if (c.R.None || c.R.Is("X")) break;
            if (c.R.Is("K"))
            {
                yield return c.Key("kiểu mái [N = Nhật / T = Thái / M = Mansard]", "N T M",
                    o.Kind == 1 ? "N" : o.Kind == 3 ? "M" : "T");
                if (c.R.Key != null) o.SetKind(c.R.Is("N") ? 1 : c.R.Is("M") ? 3 : 2);
            }
            else if (c.R.Is("D"))
            {
                yield return c.Key("dạng mái [H = 4 mái hông / I = 2 mái đầu hồi]", "H I",
                    o.Gable ? "I" : "H");
                if (c.R.Key != null) o.Gable = c.R.Is("I");
            }
            else if (c.R.Is("O"))
            {
                yield return c.Number("góc dốc mái (độ)", o.Pitch);
                // The pitch is clamped to 5..75 degrees; an entry of 90 becomes 75.
                if (!c.R.None) o.Pitch = Math.Max(5, Math.Min(75, c.R.Num));
                if (o.Kind == 3)
                {
                    yield return c.Number("góc dốc phần dưới mái Mansard (độ)", o.Pitch2);
                    // The lower Mansard slope is clamped to 45..85 degrees and its height to
                    // 300..5000 mm.
                    if (!c.R.None) o.Pitch2 = Math.Max(45, Math.Min(85, c.R.Num));
                    yield return c.Number("cao phần dưới mái Mansard (mm)", o.H2);
                    if (!c.R.None) o.H2 = Math.Max(300, Math.Min(5000, c.R.Num));
                }
            }
            else if (c.R.Is("U"))
            {
                yield return c.Number("đua mái tính từ mặt ngoài tường (mm)", o.Over);
                if (!c.R.None) o.Over = Math.Max(0, Math.Min(3000, c.R.Num));
            }
            else if (c.R.Is("C"))
            {
                yield return c.Number("cao độ chân mái tại mặt ngoài tường (mm, ±0 = sàn tầng 1)", o.ZWall);
                // The eaves level is clamped to -5000..200000 mm relative to the first-floor
                // level.
                if (!c.R.None) o.ZWall = Math.Max(-5000, Math.Min(200000, c.R.Num));
            }
            else if (c.R.Is("T"))
            {
                yield return c.Key("kết cấu mái [B = BTCT dán ngói / K = kèo thép lợp ngói]", "B K",
                    o.Struct == 1 ? "K" : "B");
                if (c.R.Key != null) o.Struct = c.R.Is("K") ? 1 : 0;
            }
        }

        if (asSrc == null)
        {
            // A new roof: the roof plan is placed where the user clicks (lower-left
            // corner of the eaves outline); Enter keeps it in place.
            var mcn = RoofGeo.Clean(wall);
            // The offset is measured from the cleaned outline, so the lower-left corner used for
            // placement is that of the eaves ring, not of the wall.
            var ring = RoofGeo.Offset(mcn, o.Over);
            double bx0 = ring.Min(q => q.X), by0 = ring.Min(q => q.Y);
            yield return c.Point("điểm đặt MẶT BẰNG MÁI (góc trái dưới) (Enter = vẽ tại chỗ)");
            // The offset maps the eaves ring's lower-left corner onto the clicked point. Example:
            // ring minimum (1000, 2000) and click (50000, 0) give Dx = 49000, Dy = -2000.
            if (!c.R.None) { o.Dx = c.R.X - bx0; o.Dy = c.R.Y - by0; }
        }
        // Options are remembered before the roof is built, so they are kept even if Make throws.
        UiMem.Set("mai_opt", o.Save());

        string rs;
        try { rs = KtRoof.Make(c.Ed, asSrc, wall, o); }
        catch (Exception ex) { rs = "MAI: lỗi " + ex.Message; }
        c.Note(rs);
    }

    // ---- cửa mái (KtDormer.Make) -----------------------------------------

    /// <summary>
    /// Resolve the source boundary of a roof from a picked entity. A SRC boundary is
    /// used directly; a drawn (VE) roof leads to its boundary through the stored handle
    /// and sets <paramref name="onVe"/>; an untagged polyline is matched to a SRC
    /// boundary with the same vertices (within 1 mm).
    /// </summary>
    private static LwPolyline? RoofSrcOf(ScriptCtx c, Entity? e, out bool onVe)
    {
        onVe = false;
        var tg = e == null ? null : KtRoof.Tag(e);
        // Only an untagged entity is matched by vertices; a tagged one goes through the tag checks
        // below.
        if (tg == null || tg.Length == 0)
        {
            if (e is LwPolyline lw && lw.Vertices.Count >= 3)
            {
                // Plain wall loop: find the SRC boundary built on the same vertices.
                var wp = KtRoof.Pts(lw);
                return c.Doc.Entities.OfType<LwPolyline>().FirstOrDefault(x =>
                {
                    // The picked polyline itself is excluded, and a candidate must have the same
                    // vertex count before the pointwise 1 mm comparison is run.
                    if (ReferenceEquals(x, lw) || x.Vertices.Count != lw.Vertices.Count) return false;
                    var xt = KtRoof.Tag(x);
                    return xt != null && xt.Length > 0 && xt[0] == "SRC"
                        && KtRoof.Pts(x).Zip(wp, (q, r) => q.Dist(r)).All(d => d < 1.0);
                });
            }
        }
        if (tg == null || tg.Length == 0) return null;
        if (tg[0] == "SRC") return e as LwPolyline;
        if (tg[0] == "VE" && tg.Length > 1)
        {
            onVe = true;
            return c.Doc.Entities.OfType<LwPolyline>().FirstOrDefault(x => x.Handle.ToString("X") == tg[1]);
        }
        return null;
    }

    private static IEnumerable<Ask> KtDormerCmd(ScriptCtx c)
    {
        // An existing dormer (or one of its linked parts) is a valid pick: it is then
        // edited instead of a new one being added.
        Entity? DormerOf(Entity? z)
        {
            if (KtDormer.Is(z)) return z;
            // A linked part of a dormer points to its dormer through the LORLEFEN_DORMERG handle; it
            // only counts if that handle resolves to an entity that is itself a dormer.
            if (z != null && Kx.Has(z, "LORLEFEN_DORMERG") && c.Doc.TryGetCadObject<CadObject>(Kx.Handle(z, "LORLEFEN_DORMERG"), out var ob)
                && ob is Entity ne && KtDormer.Is(ne)) return ne;
            return null;
        }
        Func<Entity?, string?> isRoof = e =>
            DormerOf(e) != null || RoofSrcOf(c, e, out _) != null ? null
            : "cần mái đã vẽ bằng MAI (hoặc cửa mái có sẵn để sửa)";
        yield return c.Pick("CỬA MÁI: bấm GIỮA MÉP TRƯỚC cửa mái trên mặt mái dốc (hoặc chọn cửa mái có sẵn để sửa)", isRoof);
        if (c.R.None || c.R.Ent == null) yield break;

        var old = DormerOf(c.R.Ent);
        LwPolyline src;
        RoofOpt ro;
        KtDormer.D d;
        if (old != null)
        {
            // Edit: the dormer's own data names its roof.
            d = KtDormer.Read(c.Doc, old, out src, out ro)!;
            // Read returns null when the dormer's host roof can no longer be found.
            if (d == null) { c.Note("Cửa mái mất mái chủ."); yield break; }
        }
        else
        {
            src = RoofSrcOf(c, c.R.Ent, out var onVe)!;
            if (src == null) yield break;
            var stx = KtRoof.Tag(src);
            ro = RoofOpt.Parse(stx != null && stx.Length > 1 ? stx[1] : "");
            // A click on a drawn roof plan is mapped back onto the source boundary by
            // removing the roof's layout offset.
            d = new KtDormer.D
            {
                Roof = src.Handle,
                O = new RP(c.R.X - (onVe ? ro.Dx : 0), c.R.Y - (onVe ? ro.Dy : 0)),
                W = c.Mem("dm_w", 1600), Hf = c.Mem("dm_hf", 1300), Beta = c.Mem("dm_b", 0),
                Ww = c.Mem("dm_ww", 0), Wh = c.Mem("dm_wh", 0), Sill = c.Mem("dm_s", 300),
            };
        }

        yield return c.Number("rộng cửa mái (mm)", d.W); if (!c.R.None) d.W = c.R.Num;
        yield return c.Number("cao tường mặt trên mặt mái (mm)", d.Hf); if (!c.R.None) d.Hf = c.R.Num;
        yield return c.Number("dốc mái cửa (độ, 0 = như mái chính)", d.Beta); if (!c.R.None) d.Beta = c.R.Num;
        yield return c.Number("rộng ô kính (mm, 0 = tự)", d.Ww); if (!c.R.None) d.Ww = c.R.Num;
        yield return c.Number("cao ô kính (mm, 0 = tự)", d.Wh); if (!c.R.None) d.Wh = c.R.Num;

        RoofOut sol;
        // The roof is rebuilt from its source boundary so the dormer geometry is checked against
        // the current roof surface before anything is written.
        try { sol = RoofGeo.Build(ro.In(KtRoof.Pts(src))); }
        catch (Exception ex) { c.Note("CUAMAI: " + ex.Message); yield break; }
        var g = KtDormer.Geo(sol, d, out var why);
        if (g == null) { c.Note("CUAMAI: " + why + "."); yield break; }
        // Sizes are remembered only after the geometry succeeds, so a rejected dormer does not
        // become the next default.
        c.SetMem("dm_w", d.W); c.SetMem("dm_hf", d.Hf); c.SetMem("dm_b", d.Beta);
        c.SetMem("dm_ww", d.Ww); c.SetMem("dm_wh", d.Wh); c.SetMem("dm_s", d.Sill);

        if (old != null)
        {
            // Edit: write the new data onto the picked dormer and redraw it.
            var keep = d;
            c.Ed.EditProps(new[] { old }, e => KtDormer.Write(e, keep), "Sửa cửa mái");
            KtDormer.Redraw(c.Ed, old);
        }
        else
        {
            // New: closed outline polyline in the KT-CUAMAI layer carrying the dormer
            // data, plus its symbol.
            var bp = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(c.Doc, "KT-CUAMAI") };
            foreach (var q in KtDormer.OutlinePts(g, ro)) bp.Vertices.Add(new LwPolyline.Vertex(q));
            KtDormer.Write(bp, d);
            c.Ed.AddEntities(new List<Entity> { bp }, "Cửa mái");
            // The symbol is added after the outline so the outline's handle exists and can be
            // stored in the symbol.
            c.Ed.AddEntities(KtDormer.Symbol(c.Doc, g, ro, bp.Handle), "Ký hiệu cửa mái");
        }
        c.Note("Cửa mái rộng " + Math.Round(d.W) + ", tường mặt " + Math.Round(d.Hf)
            + " trên mặt mái, nóc +" + (g.ZR / 1000.0).ToString("0.000", KCI)
            + ", ăn lên dốc " + Math.Round(g.VR) + " mm, ô kính " + Math.Round(g.Ww) + " × " + Math.Round(g.Wh)
            + ". Mái chính khoét dấu chân trong 3D / mặt cắt chiếu 3D; sửa: CUAMAI chọn đường bao cửa mái.");
    }

    // ---- nối hai đầu mái (KtRoofJoinCmd) ---------------------------------

    private static IEnumerable<Ask> KtRoofJoinCmd(ScriptCtx c)
    {
        // Only roofs whose source boundary can be resolved are accepted.
        Func<Entity?, string?> isRoof = e =>
            RoofSrcOf(c, e, out _) != null ? null : "cần mái đã vẽ bằng MAI (đường bao nguồn hoặc mặt bằng mái)";

        yield return c.Pick("chọn MÁI CẦN NỐI (mái sảnh) — bấm gần cạnh đầu mái sẽ kéo dài", isRoof);
        if (c.R.None || c.R.Ent == null) yield break;
        var srcA = RoofSrcOf(c, c.R.Ent, out var offA)!;
        if (srcA == null) yield break;
        var tgA = KtRoof.Tag(srcA);
        var oA = RoofOpt.Parse(tgA != null && tgA.Length > 1 ? tgA[1] : "");
        // The click is taken on the drawn roof plan when the pick landed on a VE roof, so the
        // layout offset is removed to bring it back onto the source boundary's coordinates.
        var click = new RP(c.R.X - (offA ? oA.Dx : 0), c.R.Y - (offA ? oA.Dy : 0));
        var w = KtRoof.Pts(srcA);
        if (w.Count < 3) { c.Note("Đường bao mái chưa đủ 3 đỉnh."); yield break; }
        // A zero-length edge (squared length under 1 mm²) is skipped, so if every edge is
        // degenerate edge stays -1 and the command stops.
        int edge = -1; double best = double.MaxValue;
        for (int i = 0; i < w.Count; i++)
        {
            var a = w[i]; var de = w[(i + 1) % w.Count] - a;
            var l2 = de.Dot(de);
            if (l2 < 1) continue;
            // The click is projected onto the edge and clamped to its end points (t in 0..1), so
            // the distance is to the segment, not the infinite line. Example: a = (0,0), de =
            // (1000,0), click (1500,200) gives t = 1 and a distance of about 206 mm.
            double t = Math.Max(0, Math.Min(1, (click - a).Dot(de) / l2));
            double dd = click.Dist(a + de * t);
            if (dd < best) { best = dd; edge = i; }
        }
        if (edge < 0) { c.Note("Không tìm được cạnh đầu mái."); yield break; }

        yield return c.Pick("chọn MÁI ĐỂ NỐI VÀO (mái chính)", isRoof);
        if (c.R.None || c.R.Ent == null) yield break;
        var srcB = RoofSrcOf(c, c.R.Ent, out var offB)!;
        if (srcB == null) yield break;
        if (ReferenceEquals(srcA, srcB)) { c.Note("NOIMAI: hai lần chọn cùng một mái."); yield break; }
        var B = KtRoofJoin.Load(srcB);
        if (B == null) { c.Note("NOIMAI: không dựng được mái thứ hai."); yield break; }
        // Both roofs must share the same layout offset within 1 mm; otherwise the extended
        // boundary would be computed in one plan frame and drawn in another.
        if (Math.Abs(B.O.Dx - oA.Dx) > 1 || Math.Abs(B.O.Dy - oA.Dy) > 1)
        { c.Note("NOIMAI: hai mái không cùng mặt bằng mái (độ lệch đặt khác nhau)."); yield break; }

        var wn = KtRoofJoin.Extend(w, oA, edge, B.R, out var ext, out var why);
        if (wn == null) { c.Note("NOIMAI: " + why + "."); yield break; }

        // Move the boundary vertices in place, then rebuild the roof from it.
        var w2c = wn;
        var srcC = srcA;
        c.Ed.EditProps(new[] { srcC }, ent =>
        {
            var pp = (LwPolyline)ent;
            // Only vertices present in both the polyline and the new list are moved; the vertex
            // count of the boundary is not changed here.
            for (int i = 0; i < pp.Vertices.Count && i < w2c.Count; i++)
                pp.Vertices[i].Location = new CSMath.XY(w2c[i].X, w2c[i].Y);
        }, "Nối mái: kéo dài đường bao");
        string rs2;
        try { rs2 = KtRoof.Make(c.Ed, srcC, wn, oA); }
        catch (Exception ex) { rs2 = "MAI: lỗi " + ex.Message; }
        c.Note("NOIMAI: kéo cạnh đầu mái thêm " + ext.ToString("0", CultureInfo.InvariantCulture) + " mm tới mặt mái kia. " + rs2);
    }

    // ---- cầu thang (KtStairCmd) ------------------------------------------

    /// <summary>Geometry of the current stair parameters at (0,0), angle 0 — the
    /// rubber-band ghost is a Place of this at the cursor.</summary>
    private static List<double[]> StairGhost(StairP p, double S)
    {
        var o = StairGen.Build(p, S);
        var segs = new List<double[]>();
        var ents = o.PlanOn ? o.Es : o.Sec;
        foreach (var e in ents)
        {
            // Only line ('L') and polyline ('P') entities produce ghost segments; other kinds are
            // not shown in the preview.
            if (e.T == 'L') segs.Add(new[] { e.X1, e.Y1, e.X2, e.Y2 });
            else if (e.T == 'P' && e.Pts != null)
            {
                for (int i = 0; i + 1 < e.Pts.Count; i++)
                    segs.Add(new[] { e.Pts[i][0], e.Pts[i][1], e.Pts[i + 1][0], e.Pts[i + 1][1] });
                // A closed polyline gets one extra segment from its last point back to its first.
                if (e.Cl && e.Pts.Count > 2)
                    segs.Add(new[] { e.Pts[^1][0], e.Pts[^1][1], e.Pts[0][0], e.Pts[0][1] });
            }
            // The check runs after each entity, so the list can exceed 4000 by the size of the
            // last polyline.
            if (segs.Count > 4000) break;       // perf guard on ghost frames
        }
        return segs;
    }

    private static List<Seg> PlaceSegs(List<double[]> segs, double x, double y, double ang)
    {
        // Standard 2D rotation by ang about the origin, then translation to (x, y).
        double ca = Math.Cos(ang), sa = Math.Sin(ang);
        var r = new List<Seg>(segs.Count);
        foreach (var s in segs)
            r.Add(Seg.Line(x + s[0] * ca - s[1] * sa, y + s[0] * sa + s[1] * ca,
                x + s[2] * ca - s[3] * sa, y + s[2] * sa + s[3] * ca));
        return r;
    }

    /// <summary>Stair parameters via the spec line (no UI): empty keeps the
    /// current spec; entered values are merged into it.</summary>
    private static IEnumerable<Ask> StairSpecAsk(ScriptCtx c)
    {
        yield return c.Text("thông số cầu thang Tên=giá trị;… (Kind 0–6 loại, Turn, Dir, View 0–3, Draw 0 mặt bằng / 1 mặt cắt / 2 cả hai, N số bậc, H, B, W, Land, Gap, Ang, RailH…)",
            StairNoUiSpec ?? "", true);
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        var cur = StairShopCmds.ParseSpec(StairNoUiSpec ?? "");
        foreach (var tk in c.R.Text.Trim().Split(';'))
        {
            int e = tk.IndexOf('=');
            // A token whose name is not a field of StairP is reported; it is still passed on to
            // ParseSpec with the rest of the text.
            if (e > 0 && typeof(StairP).GetField(tk[..e].Trim()) == null)
                c.Note("THANG: không có thông số \"" + tk[..e].Trim() + "\" — bỏ qua.");
        }
        // The new text is appended after the current spec, so values entered later take precedence
        // over the current ones for the same name.
        var pmg = StairShopCmds.ParseSpec(cur.Spec() + c.R.Text.Trim());
        StairNoUiSpec = pmg.Spec();
        var fixedMg = new List<string>();
        var chmg = pmg.Checked(fixedMg);
        c.Note("Cầu thang: " + StairP.Kinds[chmg.Kind] + ", " + chmg.N + " bậc, cao tầng "
            + chmg.H.ToString("0", KCI) + ", mặt bậc " + chmg.B.ToString("0", KCI) + ", vế "
            + chmg.W.ToString("0", KCI) + ", " + StairP.Views[chmg.View]
            + (fixedMg.Count > 0 ? " (chỉnh: " + string.Join(", ", fixedMg) + ")" : ""));
    }

    private static IEnumerable<Ask> KtStairCmd(ScriptCtx c)
    {
        double S = KtDims.Scale(c.Doc);
        StairP p;
        if (Dlg.HasUi)
        {
            var f = new StairForm(S);
            if (!Dlg.ShowModal(f).GetValueOrDefault()) yield break;
            p = f.P;
        }
        else p = StairShopCmds.ParseSpec(StairNoUiSpec ?? "");
        // Without a UI the parameters can be changed through the spec line ("T").
        bool askSpec = !Dlg.HasUi;

        var fixedM0 = new List<string>();
        // The checked copy pk is used only for messages; p itself is still what is drawn.
        var pk = p.Checked(fixedM0);
        double bx = 0, by = 0, ang = p.Ang * Math.PI / 180;
        var o0 = StairGen.Build(p, S);
        // Chỉ vẽ mặt cắt: không hỏi điểm gốc mặt bằng.
        while (askSpec && p.Draw == 1)
        {
            yield return c.Key("THANG chỉ vẽ mặt cắt — [T thông số] (Enter = tiếp)", "T");
            if (!c.R.Is("T")) break;
            foreach (var a in StairSpecAsk(c)) yield return a;
            p = StairShopCmds.ParseSpec(StairNoUiSpec ?? "");
            pk = p.Checked(fixedM0);
            ang = p.Ang * Math.PI / 180;
            o0 = StairGen.Build(p, S);
        }
        if (p.Draw != 1)
        {
            do
            {
                // Rubber-band the current parameters at the cursor: the ghost
                // frame comes from geometry built at the origin.
                var ghost = StairGhost(p, S);
                // The angle is copied so the rubber band uses the value of this pass even after
                // ang is changed below.
                double aroot = ang;
                var askPt = c.Point((p.Kind == 6 ? "tâm thang tròn" : "điểm gốc cầu thang — mép ngoài chân bậc đầu tiên")
                    + (askSpec ? " [T thông số: " + StairP.Kinds[pk.Kind] + ", " + pk.N + " bậc, cao " + pk.H.ToString("0", KCI) + "]" : ""),
                    null, askSpec ? "T" : null);
                askPt.Rubber = (x, y) => PlaceSegs(ghost, x, y, aroot);
                yield return askPt;
                if (c.R.None) yield break;
                // With a UI, or any answer other than T, the first picked point is kept and the
                // loop ends.
                if (!askSpec || !c.R.Is("T")) break;
                foreach (var a in StairSpecAsk(c)) yield return a;
                p = StairShopCmds.ParseSpec(StairNoUiSpec ?? "");
                pk = p.Checked(fixedM0);
                ang = p.Ang * Math.PI / 180;
                o0 = StairGen.Build(p, S);
            } while (p.Draw != 1);
        }

        if (p.Draw != 1)
        {
            // c.R still holds the point from the last placement prompt here.
            bx = c.R.X; by = c.R.Y;
            // The angle is asked relative to the current UCS and stored as an
            // absolute direction.
            var ghost = StairGhost(p, S);
            // The default angle shown is relative to the UCS. Example: stored 90° with a UCS at
            // 30° is offered as 60°, and an entry of 60 is stored back as 90°.
            double bx2 = bx, by2 = by, uDeg = c.C.Ucs.Ang * 180 / Math.PI;
            var askA = c.Number("hướng vế đầu (đi lên), độ", Math.Round(p.Ang - uDeg, 6), new CSMath.XY(bx, by), false, true);
            askA.Rubber = (x, y) => PlaceSegs(ghost, bx2, by2, Math.Atan2(y - by2, x - bx2));
            yield return askA;
            // Enter keeps the angle from the parameters.
            if (!c.R.None) ang = (c.R.Num + uDeg) * Math.PI / 180;
        }

        double? spx = null, spy = null;         // đặt riêng cho mặt cắt
        if (o0.SecOn)
        {
            var ask2 = c.Point("điểm đặt MẶT CẮT " + pk.SecName + "-" + pk.SecName + " — chân vế cắt tại cốt sàn dưới"
                + (o0.PlanOn ? " (Enter = đặt cạnh mặt bằng)" : ""));
            yield return ask2;
            if (!c.R.None) { spx = c.R.X; spy = c.R.Y; }
            else if (!o0.PlanOn) yield break;
        }

        string id = KtStair.NewId(c.Doc);
        List<Entity> ents;
        string rs;
        try { ents = KtStair.Build(c.Doc, p, S, bx, by, ang, ref spx, ref spy, out rs); }
        catch (Exception ex) { c.Note("Lỗi vẽ cầu thang: " + ex.Message); yield break; }
        if (ents.Count == 0) { c.Note("Không có gì để vẽ."); yield break; }
        KtStair.Tag(ents, id);
        c.Ed.AddEntities(ents, "Cầu thang");
        // The section position falls back to the plan origin when none was picked.
        KtStair.Put(c.Ed, id, "THANG", KtStair.Input(p, bx, by, ang, spx ?? bx, spy ?? by), S, ents, bx, by);
        c.Note(rs);
    }
}
