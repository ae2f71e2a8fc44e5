/*
 * Implements interactive script commands as iterators that yield Ask prompts, with each reply read
 * from c.R once the iterator resumes. One command draws the symbol legend sheet. Three commands
 * manage 3D materials and paint them onto elements found by hit-testing a clicked point. Four
 * commands drive the automatic floor plan: MBTDLO turns a lot outline into a frontage frame stored
 * in the shared static TorvoLia.PlanState, and MBTDVE later reads that state to draw the current
 * plan. Reg adds each command to the command table.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Lệnh tờ chú thích ký hiệu / vật liệu 3D / mặt bằng tự động. Đăng ký vào từ điển ScriptCmds.All
/// qua <see cref="Reg"/>.
/// </summary>
public static partial class ScriptCmds
{
    // KT — TỜ CHÚ THÍCH KÝ HIỆU (trên giấy): in ra đối chiếu ký hiệu vẽ với ký hiệu chú+thích
    static IEnumerable<Ask> KtLegendCmd(ScriptCtx c)
    {
        // The document's current scale is offered as the default, and pressing Enter (R.None)
        // keeps it.
        double S = KtDims.Scale(c.Doc);
        yield return c.Number("tỉ lệ tờ chú thích 1:N", S);
        if (!c.R.None)
        {
            // Only 0 < N ≤ 10000 is accepted; a NaN reply also fails because both comparisons are
            // false.
            if (!(c.R.Num > 0 && c.R.Num <= 10000)) { c.Note("Tỉ lệ không hợp lệ (1:N, N > 0)."); yield break; }
            S = c.R.Num;
        }
        // ws holds the paper size in mm, and multiplying by S gives drawing units: a 200 × 150 mm
        // sheet at 1:50 becomes W = 10000 and H = 7500.
        double[] ws = KtLegend.Size(c.Doc, S);
        double W = ws[0] * S, H = ws[1] * S;
        var pick = c.Point($"góc trên trái của tờ chú thích ký hiệu ({F(ws[0])} x {F(ws[1])} mm giấy, 1:{F(S)})");
        // The picked point is the top-left corner, so the preview rectangle grows right and
        // downward (y − H) from the cursor.
        pick.Rubber = (x, y) => RectSegs(new[] { new XY(x, y), new XY(x + W, y), new XY(x + W, y - H), new XY(x, y - H) });
        yield return pick;
        if (c.R.None) yield break;
        var res = KtLegend.Draw(c.Ed, c.R.X, c.R.Y, S);
        c.Note(res.Count > 0
            ? $"Đã vẽ tờ chú thích ký hiệu 1:{F(S)} ({res.Count} đối tượng): nét vẽ theo lớp, ký hiệu vật liệu, ký hiệu, quy cách ghi kích thước."
            : "Không vẽ được tờ chú thích ký hiệu.");
    }

    // =================== VẬT LIỆU 3D ===================
    static void RegKtMat()
    {
        Reg("VATLIEU", "VẬT LIỆU 3D", "VATLIEU MATERIALS MAT", KtMatCmd);
        Reg("SONVL", "GÁN VẬT LIỆU (SƠN)", "SONVL PAINT", KtPaintCmd);
        Reg("PHONGCACH", "PHONG CÁCH VẬT LIỆU", "PHONGCACH MATSTYLE", KtStyleCmd);
    }
    /// <summary>
    /// Numbering starts at 1 so the printed index matches the numeric lookup in FindMat.
    /// </summary>
    static string MatList(CadDocument doc) => string.Join("\n",
        KtMaterials.All(doc).Select((m, i) => $"{i + 1}. {m.Name} — {m.Cat}, {m.Describe()}   [{m.Encode()}]"));
    /// <summary>
    /// Lookup order is: a number is treated as a 1-based index; otherwise exact name ignoring case,
    /// then normalized prefix, then normalized substring. The first material in list order wins at
    /// each step.
    /// </summary>
    static DMat FindMat(CadDocument doc, string s)
    {
        var all = KtMaterials.All(doc);
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // A purely numeric entry is only used as an index, so an out-of-range number returns null
        // without trying any name match.
        if (int.TryParse(s, out int n)) return n >= 1 && n <= all.Count ? all[n - 1] : null;
        var m = all.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
        if (m != null) return m;
        string k = KtDoors.Norm(s);
        return all.FirstOrDefault(x => KtDoors.Norm(x.Name).StartsWith(k)) ?? all.FirstOrDefault(x => KtDoors.Norm(x.Name).Contains(k));
    }
    static IEnumerable<Ask> KtMatCmd(ScriptCtx c)
    {
        // In dialog mode the hook does all the work, and a non-empty string it returns is shown as
        // a note.
        if (KtMaterials.UseDialog) { var mdm = KtMaterials.DialogHook(c.Ed, false, null); if (!string.IsNullOrEmpty(mdm)) c.Note(mdm); yield break; }
        while (true)
        {
            // The menu repeats until Enter, so several edits can be made in one run.
            yield return c.Key("VẬT LIỆU [? danh sách / M tạo hoặc sửa / R đổi tên / X xóa] (Enter = xong)", "? M R X", null);
            if (c.R.None) break;
            if (c.R.Is("?")) { c.Report("Vật liệu", MatList(c.Doc)); c.Note(MatList(c.Doc).Replace("\n", " · ")); }
            else if (c.R.Is("M"))
            {
                yield return c.Text("tên vật liệu (có rồi thì sửa)", "Vật liệu mới");
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) continue;
                string mn = c.R.Text.Trim();
                // When the name already exists, its encoded properties become the default text, so
                // editing starts from the current values; otherwise a fresh DMat's encoding is
                // offered.
                DMat mc = KtMaterials.Get(c.Doc, mn);
                yield return c.Text("thuộc tính rgb=RRGGBB|pat=0..7 ("
                    + string.Join(", ", DMat.PatNames.Select((p, i) => i + " " + p)) + ")|w=|h=|j=|jrgb=|a=|img=|cat=", (mc ?? new DMat()).Encode());
                if (c.R.None) continue;
                // The name comes from the first prompt and the properties from this one, and
                // Decode returns null when the string cannot be parsed.
                var md = DMat.Decode(mn, c.R.Text);
                if (md == null) { c.Note("Chuỗi thuộc tính không đọc được"); continue; }
                // Put returns an error message, or null on success, which selects the confirmation
                // text.
                string me = KtMaterials.Put(c.Ed, md);
                c.Note(me ?? $"Đã lưu vật liệu \"{mn}\" — {md.Describe()}");
            }
            else if (c.R.Is("R"))
            {
                yield return c.Text("vật liệu cần đổi tên (tên hoặc số)");
                if (c.R.None) continue;
                DMat cur = FindMat(c.Doc, c.R.Text);
                if (cur == null) { c.Note($"Không có vật liệu \"{c.R.Text}\""); continue; }
                yield return c.Text("tên mới", cur.Name);
                if (c.R.None) continue;
                // The resolved cur.Name is passed rather than the typed text, so a number or
                // partial name still renames the right material.
                string e1 = KtMaterials.Rename(c.Ed, cur.Name, c.R.Text);
                c.Note(e1 ?? $"Đã đổi tên vật liệu thành \"{c.R.Text.Trim()}\"");
            }
            else if (c.R.Is("X"))
            {
                yield return c.Text("vật liệu cần xóa (tên hoặc số)");
                if (c.R.None) continue;
                DMat dm = FindMat(c.Doc, c.R.Text);
                if (dm == null) { c.Note($"Không có vật liệu \"{c.R.Text}\""); continue; }
                string e2 = KtMaterials.Remove(c.Ed, dm.Name);
                c.Note(e2 ?? $"Đã xóa vật liệu \"{dm.Name}\" (đối tượng đang gán về mặc định khi dựng 3D).");
            }
        }
    }
    // Điểm (x,y) nằm trong các vòng (chẵn-lẻ) hoặc cách cạnh vòng không quá tol
    static bool NearLoops(List<double[]> loops, double x, double y, double tol)
    {
        // Even-odd rule: each loop that contains the point flips the flag, so a point inside both
        // an outer loop and a hole counts as outside.
        bool inside = false;
        foreach (var lp in loops) if (KtWalls.Inside(lp, x, y)) inside = !inside;
        if (inside) return true;
        foreach (var lp in loops)
        {
            int n = lp.Length / 2;
            for (int i = 0; i < n; i++)
            {
                // j wraps to 0, so the closing edge from the last vertex back to the first is
                // tested too.
                int j = (i + 1) % n;
                double ax = lp[2 * i], ay = lp[2 * i + 1], bx = lp[2 * j], by = lp[2 * j + 1];
                double vx = bx - ax, vy = by - ay, L2 = vx * vx + vy * vy;
                // f is the projection parameter clamped to [0,1], and a zero-length edge uses its
                // start point. Example: edge (0,0)–(100,0) and point (150,20) give f = 1.5,
                // clamped to 1, so the nearest point is (100,0) and the squared distance is 2900.
                double f = L2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * vx + (y - ay) * vy) / L2));
                double dx = ax + f * vx - x, dy = ay + f * vy - y;
                if (dx * dx + dy * dy <= tol * tol) return true;
            }
        }
        return false;
    }
    internal static Entity PaintTarget(CadDocument doc, double x, double y, double tol)
    {
        // Hidden entities and those tagged VNM_VIEW are never hit.
        var live = doc.Entities.Where(e => !e.IsInvisible && !Kx.Has(e, "VNM_VIEW")).ToList();
        // Candidates are tried in priority order: finish layers, host inserts, columns, walls,
        // then floor hatches, and the first hit returns. Finish layers alone use the tolerance, so
        // a click near a wall edge selects the finish rather than the wall.
        foreach (var e in live)
            if (Kx.Has(e, "KT_FINISH_OWNER") && (e is Region || e is LwPolyline) && NearLoops(KtEdit.Loops(e), x, y, tol)) return e;
        foreach (var ins in live.OfType<Insert>())
            if (Kx.Has(ins, "KT_HOST"))
            {
                var bx = KtDoors.InsBox(ins);
                // bx is read as [minX, minY, maxX, maxY], a plain bounding-box test.
                if (bx != null && x >= bx[0] && x <= bx[2] && y >= bx[1] && y <= bx[3]) return ins;
            }
        foreach (var e in live)
        {
            if (!string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase)) continue;
            if (!(e is LwPolyline || e is Circle || e is Region)) continue;
            var lps = KtColumns.ColLoops(e, out _);
            // A tolerance of 0 means the click must be inside the column outline.
            if (lps != null && NearLoops(lps, x, y, 0)) return e;
        }
        foreach (var w in live.Where(KtModel.IsWall))
        {
            // A wall is tested with its source entity's loops when one exists, but the wall itself
            // is returned.
            var src = KtDoors.SourceOf(doc, w) ?? w;
            if (NearLoops(KtEdit.Loops(src), x, y, 0)) return w;
        }
        foreach (var h in live.OfType<Hatch>().Where(h => Kx.Has(h, "KT_FLOOR")))
        {
            // The hatch stores the handle of its room under KT_FLOOR, with 0 meaning none. The
            // room's loops are hit-tested, but the hatch is the entity painted.
            ulong hh = Kx.Handle(h, "KT_FLOOR");
            if (hh != 0 && doc.TryGetCadObject<CadObject>(hh, out var sp) && sp is Entity room && NearLoops(KtFloor.Loops(room), x, y, 0)) return h;
        }
        return null;
    }
    static IEnumerable<Ask> KtPaintCmd(ScriptCtx c)
    {
        string mat = null;
        // ChooseMat reports through the callback, and a null result means cancelled, which ends
        // the command.
        foreach (var a in ChooseMat(c, v => mat = v)) yield return a;
        if (mat == null) yield break;
        int done = 0;
        while (true)
        {
            yield return c.Point($"GÁN VẬT LIỆU \"{mat}\": bấm vào cấu kiện (mép tường = lớp hoàn thiện, trong phòng = sàn lát, tường, cột, cửa) [V đổi vật liệu / X bỏ gán] (Enter = xong)", null, "V X");
            if (c.R.None) break;
            // With V, a cancelled choice leaves the current material in place.
            if (c.R.Is("V")) { foreach (var a in ChooseMat(c, v => { if (v != null) mat = v; })) yield return a; continue; }
            bool rm = false;
            if (c.R.Is("X"))
            {
                yield return c.Point("bấm vào cấu kiện cần bỏ vật liệu gán riêng");
                if (c.R.None) continue;
                rm = true;
            }
            // After X, rm is set and c.R holds the second click; any other keyword reply just
            // re-prompts.
            if (c.R.Key != null && !rm) continue;
            // The tolerance of 80 drawing units applies only to finish layers, as explained in
            // PaintTarget.
            var t = PaintTarget(c.Doc, c.R.X, c.R.Y, 80);
            if (t == null) { c.Note("Không thấy cấu kiện có vật liệu 3D tại điểm bấm."); continue; }
            // Passing null instead of the material name clears the element's own assignment for
            // the set returned by WithLinked.
            KtMaterials.Assign(c.Ed, KtMaterials.WithLinked(c.Doc, t), rm ? null : mat);
            c.Note((rm ? "Đã bỏ vật liệu gán riêng của " : $"Đã gán \"{mat}\" cho ") + What(t) + " — bấm tiếp, Enter = xong.");
            done++;
        }
        if (done > 0) c.Note($"Đã gán vật liệu cho {done} cấu kiện (khung 3D vẽ lại theo vật liệu).");
    }
    /// <summary>
    /// Anything not matched earlier is labelled a column, the last category PaintTarget can return.
    /// </summary>
    static string What(Entity e) => Kx.Has(e, "KT_FINISH_OWNER") ? "lớp hoàn thiện" : e is Hatch ? "sàn lát" : e is Insert ? "cửa" : KtModel.IsWall(e) ? "tường" : "cột";
    // Chọn vật liệu: hộp thoại danh sách nếu có, không thì dòng nhập (?/tên/số/Enter)
    static IEnumerable<Ask> ChooseMat(ScriptCtx c, Action<string> got)
    {
        // The dialog result can be null, which callers treat as cancel.
        if (KtMaterials.UseDialog) { got(KtMaterials.DialogHook(c.Ed, true, null)); yield break; }
        while (true)
        {
            yield return c.Text("vật liệu (tên hoặc số; ? = danh sách)", "");
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) { got(null); yield break; }
            // "?" lists the materials and asks again instead of returning.
            if (c.R.Text.Trim() == "?") { c.Note(string.Join(" · ", KtMaterials.All(c.Doc).Select((m, i) => $"{i + 1}. {m.Name}"))); continue; }
            DMat m = FindMat(c.Doc, c.R.Text);
            if (m != null) { got(m.Name); yield break; }
            c.Note($"Không có vật liệu \"{c.R.Text}\"");
        }
    }

    // =================== MẶT BẰNG TỰ ĐỘNG ===================
    static void RegKtMbtd()
    {
        Reg("MBTD", "MẶT BẰNG TỰ ĐỘNG", "MBTD", KtMbtdOpen);
        Reg("MBTDLO", "CHỌN KHUNG LÔ ĐẤT", "MBTDLO", KtMbtdLot);
        Reg("MBTDVE", "VẼ MẶT BẰNG TỰ ĐỘNG", "MBTDVE", KtMbtdDraw);
        Reg("MBTDMC", "MẶT CẮT THỦ CÔNG (MBTD)", "MBTDMC", KtMbtdCut);
    }

    // Mở bảng thiết kế (nếu giao diện đã gắn MbtdUiHook)
    static void MbtdShow() => MbtdUiHook?.Invoke();

    static IEnumerable<Ask> KtMbtdOpen(ScriptCtx c)
    {
        // Plan state is loaded before the panel is shown. When a UI hook is attached the panel
        // takes over; otherwise only a note is printed.
        TorvoLia.PlanState.Load();
        MbtdShow();
        if (MbtdUiHook != null) yield break;
        c.Note(KcUi.HasUi
            ? "Mặt bằng tự động: chỉnh khu đất / công trình / công năng trên bảng Thiết kế, chọn phương án (hoặc tự bố trí kéo thả) rồi \"Vẽ vào bản vẽ\"."
            : TorvoLia.MbtdCmds.InfoStr());
    }

    // Khung lô theo cạnh mặt tiền k: (ox,oy) gốc, (ux,uy) hướng mặt tiền, W/D kích thước khung;
    // note ghi chú khi lô không vuông / lõm hoặc quá nhỏ.
    static bool MbtdFrame(List<double[]> pts, int k, out double ox, out double oy,
        out double ux, out double uy, out double W, out double D, out string note)
    {
        // Edge k (pts[k] → pts[k+1]) is the frontage. The local frame uses u along that edge and v
        // along its normal. Callers must supply edges of non-zero length; KtMbtdLot drops points
        // within 1 unit of each other.
        int n = pts.Count; note = "";
        double[] p = pts[k], c2 = pts[(k + 1) % n];
        double elen = Math.Sqrt((c2[0] - p[0]) * (c2[0] - p[0]) + (c2[1] - p[1]) * (c2[1] - p[1]));
        double ex = (c2[0] - p[0]) / elen, ey = (c2[1] - p[1]) / elen;
        double nx = -ey, ny = ex, cx0 = pts.Average(t => t[0]), cy0 = pts.Average(t => t[1]);
        // If the vertex centroid lies behind the edge, the edge is reversed so that v points into
        // the lot.
        if ((cx0 - p[0]) * nx + (cy0 - p[1]) * ny < 0)
        {
            (p, c2) = (c2, p); ex = -ex; ey = -ey; nx = -nx; ny = -ny;
        }
        double ox0 = p[0], oy0 = p[1], exx = ex, exy = ey, eyx = nx, eyy = ny;
        // Each vertex becomes (u, v), its projections on the edge direction and the inward normal.
        var loc = pts.Select(t => new[] { (t[0] - ox0) * exx + (t[1] - oy0) * exy, (t[0] - ox0) * eyx + (t[1] - oy0) * eyy }).ToList();
        double mU = loc.Min(t => t[0]), MU = loc.Max(t => t[0]), MV = loc.Max(t => t[1]);
        var cp = TorvoLia.PlanLot.Ccw(loc.Select(t => new[] { t[0] - mU, t[1] }).ToList());
        // The polygon is kept as-is only when it is usable, more than 50 units from the u×v
        // bounding rectangle, and has no vertex more than 50 behind the frontage.
        if (cp.Count >= 3 && TorvoLia.PlanLot.Usable(cp) && !TorvoLia.PlanLot.IsRect(cp, MU - mU, MV, 50)
            && loc.Min(t => t[1]) > -50)
            note = (TorvoLia.PlanLot.Convex(cp) ? $"lô không vuông ({cp.Count} cạnh)" : $"lô LÕM ({cp.Count} cạnh)") + ": nhà bám theo ranh lô, cạnh xiên / cạnh khoét có tường bao riêng";
        else if (n == 4)
        {
            // For four vertices, points within 1 unit of the frontage line count as frontage
            // corners and the rest as back corners. The inscribed rectangle takes the overlapping
            // u range and the shallower back depth. Example: frontage u 0 and 10000, back corners
            // at u 500 (v 20000) and 10000 (v 19000) give u 500..10000, depth 19000, and a note.
            var born = loc.Where(t => Math.Abs(t[1]) < 1).OrderBy(t => t[0]).ToList();  // canh mat tien
            var side = loc.Where(t => Math.Abs(t[1]) >= 1).OrderBy(t => t[0]).ToList(); // canh ben
            if (born.Count == 2 && side.Count == 2)
            {
                mU = Math.Max(born[0][0], side[0][0]); MU = Math.Min(born[1][0], side[1][0]);
                MV = Math.Min(side[0][1], side[1][1]);
                if (Math.Abs(side[0][1] - side[1][1]) > 50 || Math.Abs(born[0][0] - side[0][0]) > 50 || Math.Abs(born[1][0] - side[1][0]) > 50)
                    note = "lô không vuông: dùng hình chữ nhật lớn nhất nằm trong lô";
            }
        }
        else
            note = "lô lõm / nhiều cạnh: dùng khung bao theo mặt tiền";
        // The origin is shifted along the frontage by mU so the frame starts at its leftmost
        // usable u.
        W = MU - mU; D = MV; ox = p[0] + ex * mU; oy = p[1] + ey * mU; ux = ex; uy = ey;
        // Lots under 3000 wide or 6000 deep are rejected; the note shows both values divided by
        // 1000, as metres.
        if (W < 3000 || D < 6000)
        {
            note = $"Lô quá nhỏ ({W / 1000:0.0} × {D / 1000:0.0} m).";
            return false;
        }
        return true;
    }
    static IEnumerable<Ask> KtMbtdLot(ScriptCtx c)
    {
        TorvoLia.PlanState.Load();
        // The validator returns null to accept the entity, or a message to reject it.
        yield return c.Pick("chọn khung lô đất (polyline kín) <Enter = bấm 2 góc>",
            e => e is LwPolyline ? null : "Chỉ chọn polyline.");
        var pts = new List<double[]>();
        if (!c.R.None && c.R.Ent is LwPolyline pl)
        {
            foreach (var v in pl.Vertices)
            {
                var q = new[] { v.Location.X, v.Location.Y };
                // Consecutive vertices within 1 unit are merged, and a closing vertex repeating
                // the first is dropped below.
                if (pts.Count == 0 || Dist(pts[pts.Count - 1], q) > 1) pts.Add(q);
            }
            if (pts.Count > 2 && Dist(pts[0], pts[pts.Count - 1]) < 1) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) { c.Note("Polyline phải kín, ≥ 3 đỉnh."); yield break; }
        }
        else if (c.R.None)
        {
            yield return c.Point("góc thứ nhất của lô");
            if (c.R.None) yield break;
            double ax = c.R.X, ay = c.R.Y;
            var st = c.Point("góc đối diện", new XY(ax, ay));
            st.Rubber = (x, y) => new List<Seg> { Seg.Line(ax, ay, x, ay), Seg.Line(x, ay, x, y), Seg.Line(x, y, ax, y), Seg.Line(ax, y, ax, ay) };
            yield return st;
            if (c.R.None) yield break;
            // The two corners are normalized so they can be clicked in any order, then stored
            // counter-clockwise from bottom-left.
            double L = Math.Min(ax, c.R.X), B = Math.Min(ay, c.R.Y), Ri = Math.Max(ax, c.R.X), T = Math.Max(ay, c.R.Y);
            if (Ri <= L || T <= B) { c.Note("Hai góc lô phải khác nhau theo cả hai phương."); yield break; }
            pts.Add(new[] { L, B }); pts.Add(new[] { Ri, B }); pts.Add(new[] { Ri, T }); pts.Add(new[] { L, T });
        }
        else yield break;
        int n = pts.Count;
        int k = -1;
        yield return c.Point("bấm gần CẠNH MẶT TIỀN (giáp đường) <Enter = cạnh ngắn phía dưới>");
        if (!c.R.None)
        {
            // A click selects the edge nearest to it, measured by distance to each segment.
            double best = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double dd = SegDist(pts[i], pts[(i + 1) % n], c.R.X, c.R.Y);
                if (dd < best) { best = dd; k = i; }
            }
        }
        else
        {
            // The default edge is chosen among those no longer than 1.15 × the shortest + 1,
            // taking the one with the lowest midpoint y. Example: a 10000 × 20000 rectangle at the
            // origin leaves edges 0 and 2 (limit 11501), and edge 0 at y 0 wins.
            double lmin = Enumerable.Range(0, n).Min(i => Dist(pts[i], pts[(i + 1) % n]));
            k = Enumerable.Range(0, n).Where(i => Dist(pts[i], pts[(i + 1) % n]) < lmin * 1.15 + 1)
                .OrderBy(i => (pts[i][1] + pts[(i + 1) % n][1]) / 2.0).First();
        }
        if (!MbtdFrame(pts, k, out double ox, out double oy, out double ux, out double uy, out double W, out double D, out string frmNote))
        { c.Note(frmNote); yield break; }
        TorvoLia.PlanState.HasLot = true;
        TorvoLia.PlanState.Ox = ox; TorvoLia.PlanState.Oy = oy;
        TorvoLia.PlanState.Ux = ux; TorvoLia.PlanState.Uy = uy;
        // Đa giác lô trong hệ trục mặt tiền (null nếu lô là hình chữ nhật hoặc không dùng được)
        var cpw = TorvoLia.PlanLot.Ccw(pts.Select(t => new[] { (t[0] - ox) * ux + (t[1] - oy) * uy, -(t[0] - ox) * uy + (t[1] - oy) * ux }).ToList());
        // The acceptance test matches MbtdFrame's; a null LotPoly means the plan uses the plain W
        // × D rectangle.
        TorvoLia.PlanState.LotPoly = TorvoLia.PlanLot.Usable(cpw) && !TorvoLia.PlanLot.IsRect(cpw, W, D, 50) && cpw.Min(t => t[1]) > -50 ? cpw : null;
        // W and D are rounded to the nearest 10 units before they are stored as options.
        TorvoLia.PlanState.Opt.W = Math.Round(W / 10) * 10;
        TorvoLia.PlanState.Opt.D = Math.Round(D / 10) * 10;
        TorvoLia.PlanState.LotInfo = $"Lô {TorvoLia.PlanState.Opt.W / 1000:0.00} × {TorvoLia.PlanState.Opt.D / 1000:0.00} m" + (frmNote.Length > 0 ? " — " + frmNote : "");
        // Regeneration must run before Current, Plans and Why are read for the note below.
        TorvoLia.PlanState.RegenerateNow();
        c.Note($"Mặt bằng tự động: {TorvoLia.PlanState.LotInfo}. " +
               (TorvoLia.PlanState.Current != null ? $"Phương án 1/{TorvoLia.PlanState.Plans.Count}: {TorvoLia.PlanState.Current.Summary}" : TorvoLia.PlanState.Why) +
               " — chỉnh công năng trên bảng Thiết kế rồi \"Vẽ vào bản vẽ\" (MBTDVE).");
        MbtdShow();
    }
    static double Dist(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
    // Khoảng cách điểm (x,y) → đoạn a–b
    static double SegDist(double[] a, double[] b, double x, double y)
    {
        double vx = b[0] - a[0], vy = b[1] - a[1], L2 = vx * vx + vy * vy;
        // The same clamped projection as in NearLoops, but here the distance itself is returned.
        double f = L2 > 1e-12 ? Math.Max(0, Math.Min(1, ((x - a[0]) * vx + (y - a[1]) * vy) / L2)) : 0;
        double dx = a[0] + f * vx - x, dy = a[1] + f * vy - y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // MBTDVE: vẽ phương án mặt bằng tự động hiện hành vào bản vẽ; chưa có khung lô thì bấm điểm đặt.
    static IEnumerable<Ask> KtMbtdDraw(ScriptCtx c)
    {
        TorvoLia.PlanState.Load();
        // An empty list asks for data at the stored lot. Null means there is nothing to draw, and
        // "NOLOT" means no lot has been chosen, so the clicked point is passed as the insertion
        // point.
        var data = TorvoLia.MbtdCmds.DataStr(new List<double>());
        if (data == null) { c.Note(TorvoLia.MbtdCmds.InfoStr()); yield break; }
        if (data == "NOLOT")
        {
            yield return c.Point("chưa chọn khung lô (MBTDLO): bấm điểm đặt GÓC TRÁI MẶT TIỀN của tầng 1 (mặt tiền nằm ngang, nhà phát triển lên trên)");
            if (c.R.None) yield break;
            data = TorvoLia.MbtdCmds.DataStr(new List<double> { c.R.X, c.R.Y });
            if (data == null || data == "NOLOT") { c.Note(TorvoLia.MbtdCmds.InfoStr()); yield break; }
        }
        string info = TorvoLia.MbtdCmds.InfoStr();
        c.Note(info + "\n" + KtMbtd.Draw(c.Ed, data));
        // Zoom is deferred with Later so it runs after the drawing is done.
        c.Later(() => { c.ZoomExtents(); });
    }

}
