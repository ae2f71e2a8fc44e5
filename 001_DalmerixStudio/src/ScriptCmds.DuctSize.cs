/*
 * Two interactive script commands for air-duct design are written as iterators: each yields a
 * prompt (Ask) and reads the answer from c.R when resumed. AirTermCmd either edits an existing
 * air-terminal polyline or places new terminals one after another with a rubber-band preview,
 * remembering the last answers through c.Mem/SetMem. DuctSizeCmd builds a duct network from the
 * drawing, optionally picks a size for each segment, and runs the pressure calculation. It then
 * writes the result back: single-size polylines are edited in place, mixed-size straight ones are
 * replaced by one polyline per run of equal size, and flow/size tags are regenerated. All drawing
 * changes go through one editor group, followed by a text report; DistAlong supplies a tie-break
 * key for ordering segments along their polyline.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    static IEnumerable<Ask> AirTermCmd(ScriptCtx c)
    {
        var IC = System.Globalization.CultureInfo.InvariantCulture;
        var kinds = new[] { "CAP", "HOI", "THAI" };
        // The remembered kind is an index 0..2 into both kinds and "CHT", so the default key is
        // that letter; for example, ki = 1 offers "H".
        int ki = (int)c.Mem("kind", 0);
        yield return c.Key("miệng gió [C cấp / H hồi / T thải / S sửa miệng gió có sẵn] <" + "CHT"[ki] + ">", "C H T S", "CHT"[ki].ToString());
        // The S branch edits one existing terminal and returns without calling SetMem, so the
        // defaults for placing new terminals stay as they were.
        if (c.R.Is("S"))
        {
            // The validator returns a message for entities TermOf does not recognise and null to
            // accept, which is why TermOf is dereferenced without a check below.
            yield return c.Pick("chọn miệng gió", e => KtDuctNet.TermOf(e) == null ? "không phải miệng gió" : null);
            if (c.R.None || c.R.Ent == null) yield break;
            var ent = c.R.Ent;
            var t0 = KtDuctNet.TermOf(ent)!;
            yield return c.Number("lưu lượng (m³/h)", t0.Q);
            // An empty answer (R.None) keeps the current value; flow is clamped to at least 0 and
            // sizes to at least 50 mm.
            if (!c.R.None) t0.Q = Math.Max(0, c.R.Num);
            yield return c.Number(t0.Shape == "T" ? "đường kính (mm)" : "rộng (mm)", t0.W);
            if (!c.R.None) t0.W = Math.Max(50, c.R.Num);
            // A round shape ("T") uses only W, as the diameter, so the length prompt is skipped.
            if (t0.Shape != "T")
            {
                yield return c.Number("dài (mm)", t0.H);
                if (!c.R.None) t0.H = Math.Max(50, c.R.Num);
            }
            yield return c.Number("cao độ mặt miệng gió trên sàn tầng (mm)", t0.Z);
            if (!c.R.None) t0.Z = c.R.Num;
            // The outline is rebuilt from the edited term and its vertices are copied into the
            // picked entity, so the same polyline is reshaped; WriteTerm then stores the term data
            // on it.
            var sym = KtDuctNet.TermSymbol(t0);
            c.Ed.EditProps([ent], e =>
            {
                var pl = (LwPolyline)e;
                pl.Vertices.Clear();
                foreach (var v in sym.Vertices) pl.Vertices.Add(new LwPolyline.Vertex(v.Location));
                KtDuctNet.WriteTerm(pl, t0);
            }, "Sửa miệng gió");
            c.Note(KtDuctNet.TermName(t0));
            yield break;
        }
        // Any answer other than H or T, including the default C, maps to supply (index 0).
        ki = c.R.Is("H") ? 1 : c.R.Is("T") ? 2 : 0;
        c.SetMem("kind", ki);
        // Flow is remembered per kind under "q0", "q1" and "q2", with a default of 300 for supply
        // and 250 otherwise; size, elevation and shape are shared across kinds.
        var t = new KtDuctNet.Term { Kind = kinds[ki], Q = c.Mem("q" + ki, ki == 0 ? 300 : 250), W = c.Mem("w", 300), H = c.Mem("h", 300), Z = c.Mem("z", 2700), Shape = c.Mem("shape", 0) == 1 ? "T" : "R" };
        yield return c.Number("lưu lượng (m³/h)", t.Q);
        if (!c.R.None) t.Q = Math.Max(0, c.R.Num);
        c.SetMem("q" + ki, t.Q);
        yield return c.Key("dạng [C vuông / chữ nhật / T tròn] <" + (t.Shape == "T" ? "T" : "C") + ">", "C T", t.Shape == "T" ? "T" : "C");
        // Every answer other than T is stored as rectangular "R".
        t.Shape = c.R.Is("T") ? "T" : "R";
        c.SetMem("shape", t.Shape == "T" ? 1 : 0);
        yield return c.Number(t.Shape == "T" ? "đường kính (mm)" : "rộng (mm)", t.W);
        if (!c.R.None) t.W = Math.Max(50, c.R.Num);
        c.SetMem("w", t.W);
        if (t.Shape != "T")
        {
            yield return c.Number("dài (mm)", t.H);
            if (!c.R.None) t.H = Math.Max(50, c.R.Num);
            c.SetMem("h", t.H);
        }
        else t.H = t.W;
        yield return c.Number("cao độ mặt miệng gió trên sàn tầng (mm)", t.Z);
        if (!c.R.None) t.Z = c.R.Num;
        c.SetMem("z", t.Z);
        var ly = KtWalls.EnsureLayer(c.Doc, "DH-MIENGGIO");
        int cnt = 0;
        while (true)
        {
            var tt = t;
            var pt = c.Point("điểm đặt miệng gió (Enter = xong)");
            // The preview builds a symbol at the cursor and draws a line between each consecutive
            // pair of its vertices.
            pt.Rubber = (x, y) =>
            {
                var s = KtDuctNet.TermSymbol(new KtDuctNet.Term { Shape = tt.Shape, W = tt.W, H = tt.H, X = x, Y = y });
                var segs = new List<Seg>();
                for (int i = 0; i + 1 < s.Vertices.Count; i++)
                    segs.Add(Seg.Line(s.Vertices[i].Location.X, s.Vertices[i].Location.Y,
                        s.Vertices[i + 1].Location.X, s.Vertices[i + 1].Location.Y));
                return segs;
            };
            yield return pt;
            // An empty answer ends the placement loop.
            if (c.R.None) break;
            var g = KtDuctNet.TermSymbol(new KtDuctNet.Term { Shape = t.Shape, Kind = t.Kind, Q = t.Q, W = t.W, H = t.H, Z = t.Z, X = c.R.X, Y = c.R.Y });
            g.Layer = ly;
            // The colour index depends on kind: 4 for supply, 3 for return, 2 for exhaust.
            g.Color = new Color((short)(t.Kind == "CAP" ? 4 : t.Kind == "HOI" ? 3 : 2));
            c.Ed.AddEntities([g], "Miệng gió");
            cnt++;
        }
        if (cnt > 0) c.Note("Đã đặt " + cnt + " " + KtDuctNet.TermName(t).ToLowerInvariant() + " — TINHGIO tính lưu lượng / chọn cỡ ống; khung 3D / IFC (IfcAirTerminal) theo.");
    }

    static IEnumerable<Ask> DuctSizeCmd(ScriptCtx c)
    {
        var IC = System.Globalization.CultureInfo.InvariantCulture;
        // The command stops when no entity in the drawing decodes as a duct.
        if (!c.Doc.Entities.Any(e => KtDn3D.DuctOf(e) != null))
        { c.Note("TINHGIO: bản vẽ chưa có ống gió (ONGGIO)."); yield break; }
        // Design friction R (Pa/m) and maximum velocity V (m/s) persist between runs, with
        // defaults of 1.0 and 8.0.
        double R = c.Mem("R", 1.0), V = c.Mem("V", 8.0);
        yield return c.Key("tính ống gió [Enter = tính + chọn cỡ / K chỉ kiểm tra / R ma sát " + R.ToString("0.##", IC) + " Pa/m / V vận tốc tối đa " + V.ToString("0.#", IC) + " m/s / N chọn nguồn]",
            "K R V N", "");
        bool check = false;
        double[]? rootAt = null;
        // R, V and N update a setting and prompt again; K switches to check-only mode and leaves;
        // Enter or any other answer leaves with check still false.
        while (c.R.Is("K") || c.R.Is("R") || c.R.Is("V") || c.R.Is("N"))
        {
            if (c.R.Is("K")) { check = true; break; }
            if (c.R.Is("R"))
            {
                yield return c.Number("ma sát thiết kế (Pa/m)", R);
                if (!c.R.None) R = Math.Max(0.1, c.R.Num);
                c.SetMem("R", R);
            }
            else if (c.R.Is("V"))
            {
                yield return c.Number("vận tốc tối đa (m/s)", V);
                if (!c.R.None) V = Math.Max(1, c.R.Num);
                c.SetMem("V", V);
            }
            else if (c.R.Is("N"))
            {
                yield return c.Point("đầu ống nối máy / quạt (nguồn)");
                // The source point is only set when a point is given; otherwise Build receives
                // null.
                if (!c.R.None) rootAt = new[] { c.R.X, c.R.Y };
            }
            yield return c.Key("tính ống gió [Enter = tính + chọn cỡ / K chỉ kiểm tra / R ma sát " + R.ToString("0.##", IC) + " / V " + V.ToString("0.#", IC) + " / N nguồn]",
                "K R V N", "");
        }
        var net = KtDuctNet.Build(c.Doc, rootAt);
        if (net.Systems.Count == 0) { c.Note("TINHGIO: không dựng được mạng ống gió."); yield break; }
        // Sizing happens only outside check mode; segments without flow get New = null, so every
        // later use falls back to the current size through s.New ?? s.D.
        if (!check) foreach (var s in net.Segs)
            s.New = s.Q > 0 ? KtDuctNet.SizeFor(s.Q, s.D, R, V) : null;
        KtDuctNet.Pressure(net, null);
        // The built network is kept in the shared LastDuctNet field.
        LastDuctNet = net;

        // Viết ngược: ống bị chia theo cỡ thì xoá ống gốc, thêm các đoạn mới.
        var removeOld = new List<Entity>();
        var output = new List<Entity>();
        var edits = new Dictionary<LwPolyline, KtDn3D.Duct>();
        int added = 0, kept = 0;
        if (!check)
        {
            // Segments are grouped per source polyline and sorted by vertex index Order, then by
            // DistAlong within the same span.
            foreach (var grp in net.Segs.GroupBy(s => s.Pl))
            {
                var pl = grp.Key;
                var segs = grp.OrderBy(s => s.Order).ThenBy(s => DistAlong(net, s)).ToList();
                var sizes = segs.Select(s => s.New ?? s.D).ToList();
                string Sig(KtDn3D.Duct d) => d.Shape + "|" + d.W + "|" + d.H;
                // A polyline is uniform when all its segments resolve to one shape|W|H signature.
                bool uniform = sizes.Select(Sig).Distinct().Count() == 1;
                // Ống vẽ bằng đường cong (cung tròn bulge) không tách được mà không méo hình
                bool straight = !pl.IsClosed && !Kx.Has(pl, "LORLEFEN_PIPEZ") && pl.Vertices.All(v => Math.Abs(v.Bulge) < 1e-9);
                // Splitting needs an open polyline with no bulges, without the LORLEFEN_PIPEZ
                // marker, and with flow on every segment.
                bool splittable = straight && segs.All(s => s.Q > 0); // ống có đoạn không có lưu lượng (mút đường) thì không chia
                if (uniform || !splittable)
                {
                    // One size is applied to the whole polyline: the largest cross-section, W·W
                    // for round and W·H otherwise; for example, 400×250 (100000) beats 300×300
                    // (90000). The polyline is edited only when this differs from its current
                    // size, otherwise it counts as kept.
                    var best = sizes.OrderByDescending(d => d.Shape == "T" ? d.W * d.W : d.W * d.H).First();
                    var cur = pl.Vertices.Count > 0 ? KtDn3D.DuctOf(pl) : null;
                    if (cur != null && Sig(cur) != Sig(best)) edits[pl] = best; else kept++;
                    // Segments are retagged with the single size so that the labels and report
                    // match what was applied.
                    if (!uniform) foreach (var s in segs) s.New = best;
                    continue;
                }
                // The original polyline is deleted later; added counts polylines that were split,
                // not the pieces.
                removeOld.Add(pl); added++;
                var z = KtDn3D.DuctOf(pl)!;
                var ly = pl.Layer;
                int i = 0;
                while (i < segs.Count)
                {
                    int j = i;
                    while (j + 1 < segs.Count && Sig(sizes[j + 1]) == Sig(sizes[i])) j++;
                    var np = new LwPolyline { Layer = ly, Color = pl.Color, LineType = pl.LineType };
                    KtDuctNet.Node NA(KtDuctNet.Seg s) => net.Nodes[s.A];
                    KtDuctNet.Node NB(KtDuctNet.Seg s) => net.Nodes[s.B];
                    var pts = new List<XY>();
                    for (int k = i; k <= j; k++)
                    { var a0 = NA(segs[k]); var b0 = NB(segs[k]); if (pts.Count == 0) pts.Add(new XY(a0.X, a0.Y)); pts.Add(new XY(b0.X, b0.Y)); }
                    foreach (var p in pts) np.Vertices.Add(new LwPolyline.Vertex(p));
                    // Each piece takes its run's size but keeps the original elevation and kind;
                    // ConstantWidth shows the duct width in plan.
                    var d2 = sizes[i]; d2.Z = z.Z; d2.Kind = z.Kind; np.ConstantWidth = d2.W;
                    KtDn3D.WriteDuct(np, d2);
                    output.Add(np);
                    i = j + 1;
                }
            }
        }
        // Nhãn cỡ + lượng trên mỗi đoạn (lớp DH-ONGGIO-NHAN)
        var oldTags = c.Doc.Entities.Where(e => Kx.Has(e, "LORLEFEN_DUCTTAG")).ToList();
        var tagLayer = KtWalls.EnsureLayer(c.Doc, "DH-ONGGIO-NHAN");
        double scl = KtDims.Scale(c.Doc), th = 1.8 * scl;
        int side = 0;
        // There is one tag per polyline, size and rounded flow, placed on the longest segment of
        // that group.
        foreach (var grp in net.Segs.Where(s => s.Q > 0).GroupBy(s => s.Pl.Handle + "|" + KtDuctNet.SizeText(s.New ?? s.D) + "|" + Math.Round(s.Q)))
        {
            var s = grp.OrderByDescending(x => x.L).First();
            var a = net.Nodes[s.A]; var b = net.Nodes[s.B];
            var d = s.New ?? s.D;
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
            // The angle is folded into (-90°, 90°] so the text never reads upside down; a duct
            // drawn at 180° gets 0°.
            if (ang > Math.PI / 2 + 1e-9) ang -= Math.PI; if (ang <= -Math.PI / 2 + 1e-9) ang += Math.PI;
            int sg = (side++) % 2 == 0 ? 1 : -1; // nhãn xen kẽ hai bên đường trục
            // The tag is offset by half the duct width plus 0.6 of the text height, on alternating
            // sides of the axis.
            double off = sg * (d.W / 2 + th * 0.6);
            // The midpoint is shifted along the perpendicular (-sin, cos) of the folded angle.
            double mx = (a.X + b.X) / 2 - Math.Sin(ang) * off, my = (a.Y + b.Y) / 2 + Math.Cos(ang) * off;
            // "\P" is an MText paragraph break; the comma thousands separator becomes a space, so
            // 12500 shows as "12 500".
            var tag = KtDuctNet.SizeText(d) + "\\P" + s.Q.ToString("#,0", IC).Replace(",", " ") + " m³/h · " + KtDuctNet.Velocity(s.Q, d).ToString("0.0", IC) + " m/s";
            var mt = new MText { InsertPoint = new XYZ(mx, my, 0), Height = th, Value = tag, Layer = tagLayer, Color = new Color((short)7),
                AttachmentPoint = sg > 0 ? AttachmentPointType.BottomCenter : AttachmentPointType.TopCenter,
                AlignmentPoint = new XYZ(Math.Cos(ang), Math.Sin(ang), 0) };
            Kx.Set(mt, "LORLEFEN_DUCTTAG", "1");
            output.Add(mt);
        }
        // Deletions, edits and additions share one editor group; End sits in finally so the group
        // closes even when a step throws.
        c.Ed.Begin(check ? "Kiểm tra ống gió" : "Tính ống gió");
        try
        {
            var remake = removeOld.Concat(oldTags).ToList();
            if (remake.Count > 0) c.Ed.Delete(remake);
            if (edits.Count > 0) c.Ed.EditProps(edits.Keys.Cast<Entity>().ToList(), e =>
            {
                // Elevation and kind are read from the entity when the edit runs, then the new
                // size is written.
                var pl = (LwPolyline)e; var d = edits[pl]; var cur = KtDn3D.DuctOf(pl)!;
                d.Z = cur.Z; d.Kind = cur.Kind; pl.ConstantWidth = d.W; KtDn3D.WriteDuct(pl, d);
            }, "Cỡ ống gió");
            if (output.Count > 0) c.Ed.AddEntities(output, "Tính ống gió");
        }
        finally { c.Ed.End(); }

        var lines = new List<string>();
        int overflow = 0;
        lines.Add((check ? "KIỂM TRA (giữ cỡ)" : "CHỌN CỠ theo ma sát đều") + ": ma sát thiết kế " + R.ToString("0.##", IC) + " Pa/m, vận tốc tối đa " + V.ToString("0.#", IC) + " m/s; ρ " + 1.2 + " kg/m³, nhám ε 0,09 mm (tôn mạ kẽm).");
        lines.AddRange(net.Notes);
        if (net.Loose.Count > 0) lines.Add(net.Loose.Count + " miệng gió không gắn được vào ống nào (xa > cỡ + 600 mm).");
        foreach (var sys in net.Systems.Select((s, i) => (s, i)))
        {
            var root = net.Nodes[sys.s.Root];
            lines.Add("");
            lines.Add("HỆ " + (sys.i + 1) + " (" + (sys.s.Kind == "HOI" ? "gió hồi" : sys.s.Kind == "THAI" ? "gió thải" : "gió cấp") + "): nguồn (" + Math.Round(root.X) + ", " + Math.Round(root.Y) + ")" + (sys.s.Rooted ? "" : " — KHÔNG thấy đầu hở làm nguồn, lấy tạm") + "; " + sys.s.Terms + " miệng gió, tổng " + sys.s.Q.ToString("0", IC) + " m³/h; " + (sys.s.Len / 1000.0).ToString("0.0", IC) + " m ống; áp suất cần (nhánh bất lợi + miệng gió " + 25 + " Pa): " + sys.s.Esp.ToString("0", IC) + " Pa");
            lines.Add("  Đoạn\tCỡ\tLưu lượng (m³/h)\tV (m/s)\tR (Pa/m)\tL (m)\tξ\tΔp (Pa)" + (check ? "\tGhi chú" : ""));
            int n = 0;
            // Segments are listed in order of the P value of each segment's start node.
            foreach (var idx in sys.s.Segs.OrderBy(i => net.Nodes[net.Segs[i].A].P))
            {
                var s = net.Segs[idx]; var d = s.New ?? s.D;
                // A segment is over when velocity exceeds V or friction exceeds R by more than 5%;
                // with R = 1.0, 1.06 is flagged and 1.04 is not.
                bool over = s.V > V + 1e-6 || s.R > R * 1.05;
                if (over) overflow++;
                // A star marks segments in the system's Critical set.
                lines.Add("  " + (++n) + (sys.s.Critical.Contains(idx) ? "*" : "") + "\t" + KtDuctNet.SizeText(d) + "\t" + s.Q.ToString("0", IC) + "\t" + s.V.ToString("0.00", IC) + "\t" + s.R.ToString("0.00", IC) + "\t" + (s.L / 1000).ToString("0.00", IC) + "\t" + s.Zeta.ToString("0.0#", IC) + "\t" + s.Dp.ToString("0.0", IC) + (check && over ? "\tVƯỢT" : ""));
            }
            lines.Add("  (* = nhánh bất lợi)");
        }
        var fa = net.Fittings.GroupBy(f => f.Kind).Select(g => (g.Key == "BEND" ? "cút" : g.Key == "JUNCTION" ? "tê / chữ thập" : "côn") + " " + g.Count()).ToList();
        lines.Add(""); lines.Add("Phụ kiện: " + (fa.Count > 0 ? string.Join(", ", fa) : "không có") + " (khung 3D + IFC IfcDuctFitting).");
        // Sheet area is the perimeter in metres (π·D for round, 2(W+H) for rectangular) times the
        // length in metres; 400×250 over 5000 mm gives 1.3 × 5 = 6.5 m².
        double area = net.Segs.Sum(s => { var d = s.New ?? s.D; return (d.Shape == "T" ? Math.PI * d.W : 2 * (d.W + d.H)) / 1000.0 * s.L / 1000.0; });
        lines.Add("Diện tích tôn ống (chưa kể phụ kiện, mối nối): " + area.ToString("0.00", IC) + " m².");
        // Total length is listed per size text, sorted by that text.
        foreach (var g in net.Segs.GroupBy(s => KtDuctNet.SizeText(s.New ?? s.D)).OrderBy(g => g.Key))
            lines.Add("  " + g.Key + "\t" + (g.Sum(s => s.L) / 1000.0).ToString("0.00", IC) + " m");
        if (!check) lines.Add("");
        if (!check) lines.Add("Đã áp cỡ: " + edits.Count + " ống đổi cỡ, " + added + " ống chia theo cỡ, " + kept + " ống giữ nguyên; nhãn lớp DH-ONGGIO-NHAN.");
        // Systems cannot be empty here because of the earlier return, so Max always has values.
        c.Note("TINHGIO: " + net.Systems.Count + " hệ, " + net.Systems.Sum(x => x.Terms) + " miệng gió, " + net.Systems.Sum(x => x.Q).ToString("0", IC) + " m³/h, áp suất cần lớn nhất " + net.Systems.Max(x => x.Esp).ToString("0", IC) + " Pa" + (check ? ", " + overflow + " đoạn vượt ma sát / vận tốc" : ", " + edits.Count + " ống đổi cỡ, " + added + " ống chia") + ".");
        c.Report(check ? "Kiểm tra ống gió" : "Tính ống gió", string.Join("\n", lines));
    }

    /// <summary>
    /// Straight-line distance from the segment's start node to the polyline vertex at index Order,
    /// clamped to the last vertex; used only as a secondary sort key.
    /// </summary>
    static double DistAlong(KtDuctNet.Net net, KtDuctNet.Seg s)
    {
        var p = s.Pl.Vertices[Math.Min(s.Order, s.Pl.Vertices.Count - 1)].Location;
        var n = net.Nodes[s.A];
        return Math.Sqrt((n.X - p.X) * (n.X - p.X) + (n.Y - p.Y) * (n.Y - p.Y));
    }
}
