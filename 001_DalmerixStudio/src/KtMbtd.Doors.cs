/*
 * Builds a door and window schedule table in the drawing, and collects bounding boxes of inserts,
 * dimension texts, dimension lines and drawn strokes. DoorTable groups opening inserts that lie on
 * a floor by code, keeping the floor level of each occurrence. It sorts doors before windows,
 * sizes each cell from its footprint and text, packs cells into rows, then draws elevations,
 * dimensions, text and borders, and adds a note block. DoorMat picks the material label for a
 * cell. InkOf walks entities through nested blocks with a composed transform and passes segment
 * boxes to SegBoxes and AddBox, which clip them against a query box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// MBTD: bảng thống kê cửa.
public static partial class KtMbtd
{
    /// <summary>
    /// Returns the number of cells drawn; p holds the top-left start point, and box receives left,
    /// bottom, right and top of the finished table.
    /// </summary>
    static int DoorTable(Ctx c, List<DrawFloor> fbx, double[] p, out double[] box)
    {
        // box stays null on every early return, so callers can only rely on it when the result is
        // positive.
        box = null; double S = c.S;
        // 1) Gộp KT_OPENING theo mã -> mỗi cửa 1 ô (từ Insert, không từ hình vẽ).
        var groups = new List<Tuple<string, Insert, List<string>>>();
        // An insert counts only if its insertion point lies inside a floor box, edges included;
        // when floor boxes overlap, the first match in fbx wins.
        foreach (var e in c.Doc.Entities.OfType<Insert>().Where(x => Kx.Has(x, "KT_OPENING")).ToList())
        {
            var ip = e.InsertPoint;
            var f = fbx.FirstOrDefault(b => b.Fbx[0] <= ip.X && ip.X <= b.Fbx[2] && b.Fbx[1] <= ip.Y && ip.Y <= b.Fbx[3]);
            if (f == null) continue;
            if (Kx.Has(e, "KT_VIEW")) continue; // Hình chiếu cửa đã vẽ trong bảng -> không gộp, không tính số lượng.
            var meta = KtQty.DoorMeta(e);
            // meta needs at least five entries, with the code at index 1 and a positive double at
            // index 4, which later serves as the door height.
            if (meta == null || meta.Count < 5) continue;
            var code = meta[1] as string;
            if (string.IsNullOrEmpty(code) || !(meta[4] is double)) continue;
            double wv = (double)meta[4];
            if (wv <= 0) continue;
            // The first insert of a code becomes the drawn representative, and every occurrence
            // appends its floor level: one code found twice on T1 and once on T2 gives [T1, T1,
            // T2].
            var g = groups.FirstOrDefault(x => x.Item1 == code);
            if (g != null) g.Item3.Add(f.Level);
            else groups.Add(Tuple.Create(code, e, new List<string> { f.Level }));
        }
        if (groups.Count == 0) return 0;
        // Cửa đi trước, cửa sổ sau; trong mỗi nhóm theo mã.
        Func<Insert, bool> isWin = e => e.Layer != null && e.Layer.Name.Equals("KT-CUA-SO", StringComparison.OrdinalIgnoreCase);
        // Windows are recognised only by the layer KT-CUA-SO, ignoring case; doors get key 0 and
        // windows key 1, and each kind is then ordered by NatKey.
        groups = groups.OrderBy(g => isWin(g.Item2) ? 1 : 0).ThenBy(g => NatKey(g.Item1), StringComparer.Ordinal).ToList();
        // halfW is the largest index-4 value among representatives; subtracting it from the row
        // top leaves room for the tallest elevation.
        double halfW = groups.Max(g => (double)KtQty.DoorMeta(g.Item2)[4]);

        // 2) Bảng ngang: mỗi cửa một ô.
        double x0 = p[0], yTop = p[1], x = x0, left = x0, right = x0;
        // boxTop sits 9·S above the start so the table extent includes the title, which is placed
        // 4·S up with height 5·S.
        double yBot = yTop, boxTop = yTop + 9 * S;
        var ents = new List<Entity>();
        ents.Add(TextAt(c, x0, yTop + 4 * S, "BẢNG THỐNG KÊ CỬA", 5 * S, "KT-CHITIET", false));
        var rowDims = new List<Dimension>(); // DIM rộng/cao của từng cửa trong bảng.
        // 3) Ước tính bề rộng ô trước, rồi xuống hàng mới khi hàng dài quá.
        double maxRow = 330 * S;
        int cnt = 0;
        var cells = new List<DoorCell>();
        foreach (var gi in groups)
        {
            var e = gi.Item2;
            var meta = KtQty.DoorMeta(e);
            double[] foot;
            // A group whose footprint throws or comes back null is dropped, so it gets neither a
            // cell nor a count.
            try { foot = KtEdit.Footprint(e, 0, out _); } catch { foot = null; }
            if (foot == null) continue;
            // Ul is the distance between footprint corners (foot[0], foot[1]) and (foot[2],
            // foot[3]); corners (0,0) and (900,0) give 900.
            double Ul = Math.Sqrt((foot[2] - foot[0]) * (foot[2] - foot[0]) + (foot[3] - foot[1]) * (foot[3] - foot[1]));
            double Wlen = Math.Round(KtQty.QuantityWidth(e, Ul), MidpointRounding.AwayFromZero);
            double H = (double)meta[4];
            bool win = isWin(e);
            string empName = null; try { var def = DynBlock.Definition(e); empName = def != null ? def.Name : (e.Block != null ? e.Block.Name : null); } catch { }
            // A block name starting with C or c becomes the upper-cased label; otherwise a generic
            // door or window label is used.
            string vn = !string.IsNullOrEmpty(empName) && empName[0] is 'C' or 'c' ? KtRooms.VnUpper(empName) : (win ? "CỬA SỔ" : "CỬA ĐI");
            // The cell is at least Ul + 16·S and at least 30·S wide, then widens to the longest
            // text line plus 4·S.
            double cw = Math.Max(Ul + 16 * S, 30 * S);
            var locs = new List<string>();
            int total = 0;
            foreach (var b in fbx)
            {
                // Counts are listed in fbx order, and floors with no occurrence are skipped; total
                // is the sum, so it matches the number of grouped inserts on listed floors.
                int cl = gi.Item3.Count(nm => nm == b.Level); // số lượng trên TẦNG NÀY
                if (cl <= 0) continue;
                locs.Add(FlrShort(KtRooms.VnUpper(b.Level)) + " (" + cl.ToString(IC) + ")");
                total += cl;
            }
            string mat = DoorMat(e, empName, (meta.Count > 3 && meta[3] is string) ? (string)meta[3] : null, win);
            var lines = new List<string>();
            lines.Add(vn);
            lines.Add("KÍCH THƯỚC: " + Wlen.ToString("0", IC) + " X " + Math.Round(H, MidpointRounding.AwayFromZero).ToString("0", IC) + " MM");
            // The sill line appears only for windows whose meta has a double at index 5.
            if (win && meta.Count > 5 && meta[5] is double cb2) lines.Add("CAO BẬU: " + KtDoors.LevelText(cb2));
            lines.Add("CHẤT LIỆU: " + (mat ?? "THEO MẪU CHỦ ĐẦU TƯ"));
            lines.Add("SỐ LƯỢNG: " + total.ToString(IC) + " BỘ");
            double tw = lines.Max(l => TW(c, l, 2.2 * S)) + 4 * S; if (tw > cw) cw = tw;
            // VỊ TRÍ xuống dòng khi dài quá bề rộng ô.
            if (locs.Count > 0)
            {
                string cur = "VỊ TRÍ: " + locs[0];
                for (int j = 1; j < locs.Count; j++)
                {
                    string cand = cur + "; " + locs[j];
                    // Locations are wrapped greedily against max(cw, 45·S); each full line ends
                    // with a semicolon and the next starts with the location that did not fit.
                    if (TW(c, cand, 2.2 * S) + 4 * S > Math.Max(cw, 45 * S)) { lines.Add(cur + ";"); cur = locs[j]; }
                    else cur = cand;
                }
                lines.Add(cur);
            }
            // Width is measured again because one location line can be longer than every earlier
            // line.
            tw = lines.Max(l => TW(c, l, 2.2 * S)) + 4 * S; if (tw > cw) cw = tw;
            cells.Add(new DoorCell { Code = gi.Item1, E = e, Foot = foot, Ul = Ul, H = H, Win = win, Cw = cw, Lines = lines });
        }

        // Gói ô thành hàng, mỗi hàng dài tối đa maxRow.
        var rows = new List<List<DoorCell>>();
        double rw = 0;
        // A new row starts when the current one is empty or the next cell would pass maxRow; with
        // S = 1, cells of 120, 120 and 120 give rows [120, 120] and [120]. The rw > 1 guard lets
        // an oversized cell sit alone.
        foreach (var cl in cells) { if (rows.Count == 0 || (rw > 1 && rw + cl.Cw > maxRow)) { rows.Add(new List<DoorCell>()); rw = 0; } rows[rows.Count - 1].Add(cl); rw += cl.Cw; }

        // 4) Vẽ từng hàng: hình chiếu cửa, DIM, chữ, khung ô.
        foreach (var grp in rows)
        {
            // The tallest text list sets the row height: nv = 5 puts the bottom at y − 39·S.
            int nv = grp.Max(q => q.Lines.Count);
            // y is the elevation baseline shared by the row; yt evaluates to yTop − CutPastDim·S +
            // 5·S, independent of halfW.
            x = x0; double y = yTop - CutPastDim * S - halfW; double yt = y + halfW + 5 * S; double yb = y - (17 + 4 * (nv - 1) + 6) * S;
            foreach (var cl in grp)
            {
                var e = cl.E; double Ul = cl.Ul; double Cw = cl.Cw;
                // The elevation is centred horizontally in the cell.
                double sx0 = x + (Cw - Ul) / 2.0;
                Insert elev = null;
                // If inserting the elevation throws, it is logged and the cell falls back to
                // DoorElevDraw, which also runs when the result is null.
                try { elev = DoorElevInsert(c, e, cl.Foot, Ul, sx0, y); } catch (Exception ex) { TorvoLia.RibbonUi.Log("MBTD bang cua " + cl.Code + ": " + ex.Message); }
                if (elev != null) ents.Add(elev);
                else DoorElevDraw(c, e, cl.Foot, Ul, cl.H, cl.Win, sx0, y, ents);
                // DIM ngang = bề rộng cửa, dưới hình chiếu.
                var dimRow = KtDims.Linear(new XYZ(sx0, y, 0), new XYZ(sx0 + Ul, y, 0), sx0 + Ul / 2.0, y - 6 * S, 0);
                double rowTxtH = 2.5 * S, rowArrS = 0.8 * S, rowDmi = 0.9 * S;
                bool stdRow = KtDims.Std(c.Doc).TryGetValue("font", out double rowFont) && rowFont > 0;
                // When the width cannot hold 1.05 × the text width plus two arrows and two gaps,
                // the text moves to the right of the dimension and is marked as a user location.
                if (Ul < 1.05 * KtPlanDim.TextW(Math.Round(Ul).ToString("0", IC), rowTxtH, stdRow) + 2 * rowArrS + 2 * rowDmi)
                { dimRow.TextMiddlePoint = new XYZ(sx0 + Ul + rowArrS + rowDmi + KtPlanDim.TextW(Math.Round(Ul).ToString("0", IC), rowTxtH, stdRow) / 2.0, y - 6 * S + rowArrS + rowTxtH / 2, 0); dimRow.IsTextUserDefinedLocation = true; }
                rowDims.Add(dimRow);
                // The vertical dimension runs from the baseline up by H, offset 6·S to the left
                // and rotated π/2.
                rowDims.Add(KtDims.Linear(new XYZ(sx0, y, 0), new XYZ(sx0, y + cl.H, 0), sx0 - 6 * S, y + cl.H / 2.0, Math.PI / 2)); // DIM đứng = chiều cao cửa
                ents.Add(TextAt(c, sx0 + Ul / 2.0, yt, cl.Code, 4 * S, "KT-CHITIET", true));
                for (int i = 0; i < cl.Lines.Count; i++)
                    if (cl.Lines[i] != "") ents.Add(TextAt(c, x + Cw / 2.0, y - (17 + 4 * i) * S, cl.Lines[i], 2.2 * S, "KT-CHITIET", true));
                // The border spans from the current row top to this row's bottom, so cells in a
                // row share edges.
                var bdr = new LwPolyline { IsClosed = true, Layer = Lay(c, "KT-CHITIET"), Color = Color.ByLayer };
                foreach (var q in new[] { new XY(x, yTop), new XY(x + Cw, yTop), new XY(x + Cw, yb), new XY(x, yb) }) bdr.Vertices.Add(new LwPolyline.Vertex(q));
                ents.Add(bdr);
                right = Math.Max(right, x + Cw); yBot = Math.Min(yBot, yb);
                x += Cw; cnt++;
            }
            // The next row starts at this row's bottom, so rows stack without gaps.
            yTop = yb;
        }
        // Zero here means every group lost its footprint, and nothing is added to the drawing.
        if (cnt == 0) return 0;
        // Ghi chú dưới bảng.
        try
        {
            var nb = KtNoteText.Block(new[] { "CHI TIẾT KHUÔN, PHỤ KIỆN THEO NHÀ SẢN XUẤT", "CHI TIẾT CỬA NỘI THẤT: XEM BẢN VẼ NỘI THẤT" }, false);
            nb.Add("- KIỂM TRA KÍCH THƯỚC THỰC TẾ TRƯỚC KHI THI CÔNG");
            nb.Add("- KIỂM TRA CHIỀU MỞ CỬA TRƯỚC KHI THI CÔNG");
            // The note sits 6·S below the table at its left edge, with a width in S units clamped
            // to 80–120.
            var sbox = KtSheetNotes.Make(c.Doc, S, nb, left, yBot - 6 * S, 0, null, Math.Min(120, Math.Max(80, (right - left) / S)), true);
            ents.AddRange(sbox.Ents);
            yBot = Math.Min(yBot, sbox.Y0); right = Math.Max(right, sbox.X1);
        }
        catch (Exception ex) { TorvoLia.RibbonUi.Log("MBTD bang cua ghi chu: " + ex.Message); }
        c.Ed.AddEntities(ents, "Bảng thống kê cửa");
        // Dimensions go in through their own call, and any string it returns is recorded in
        // c.Notes.
        if (rowDims.Count > 0) { var scratch = KtDims.Add(c.Ed, rowDims, "DIM bảng thống kê cửa"); if (scratch != null) c.Notes.Add("DIM bảng cửa: " + scratch); }
        box = new[] { left, yBot, right, boxTop };
        return cnt;
    }

    // Chất liệu cửa cho ô bảng thống kê (null = theo mẫu chủ đầu tư).
    static string DoorMat(Insert e, string blockName, string raw, bool win)
    {
        // Padding with spaces and turning -, _ and + into spaces makes keywords match as whole
        // words. "CUA-NHOM-KINH" becomes " CUA NHOM KINH " and yields NHÔM KÍNH; compound keywords
        // are checked before their parts.
        Func<string, string> fromSeg = s =>
        {
            var u = " " + KtDoors.Norm(s ?? "").Replace('-', ' ').Replace('_', ' ').Replace('+', ' ') + " ";
            if (u.Contains(" NHUA LOI THEP ")) return "NHỰA LÕI THÉP";
            if (u.Contains(" UPVC ")) return "NHỰA UPVC";
            if (u.Contains(" NHOM KINH ")) return "NHÔM KÍNH";
            if (u.Contains(" NHUA ")) return "NHỰA";
            if (u.Contains(" GO ")) return "GỖ";
            if (u.Contains(" INOX ")) return "INOX";
            if (u.Contains(" THEP ")) return "THÉP";
            if (u.Contains(" SAT ")) return "SẮT";
            if (u.Contains(" KINH ")) return "KÍNH";
            if (u.Contains(" NHOM ")) return "NHÔM";
            return null;
        };
        // Priority order: block name, then dynamic visibility values, then the raw material text.
        var m = fromSeg(blockName); if (m != null) return m;
        try
        {
            var vals = DynBlock.Values(e);
            if (vals != null) foreach (var v in vals.Vis.Values) { var m2 = fromSeg(v); if (m2 != null) return m2; }
        }
        catch { }
        // Without a raw value from meta, index 3 of the KT_DOOR values is used.
        if (raw == null) { var kv = Kx.Values(e, "KT_DOOR"); raw = kv.Count > 3 ? Convert.ToString(kv[3], IC) : null; }
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // A raw value equal, after Norm, to the default material of its kind (2 for windows, 1
            // for doors) returns null, so the cell shows the client-sample text; otherwise a
            // keyword label or the trimmed upper-cased text is returned.
            if (KtDoors.Norm(raw) != KtDoors.Norm(DoorOpts.For(win ? 2 : 1).Material)) return fromSeg(raw) ?? KtNoteText.Up(raw.Trim());
        }
        return null; // mặc định (vật liệu mẫu)
    }


    // Hộp bao các Insert trên layer cho trước, giao với box.
    static List<double[]> InsBoxes(Ctx c, double[] box, string layer)
    {
        var boxes = new List<double[]>();
        foreach (var e in c.Doc.Entities.OfType<Insert>())
        {
            if (e.Layer == null || !e.Layer.Name.Equals(layer, StringComparison.OrdinalIgnoreCase) || e.Block == null) continue;
            double[] r = null;
            try { r = KtDoors.InsBox(e); } catch { }
            // Overlap is strict, so a box that only touches the query edge is left out.
            if (r != null && r[0] < box[2] && r[2] > box[0] && r[1] < box[3] && r[3] > box[1]) boxes.Add(r);
        }
        return boxes;
    }

    // Hộp chữ của các DIM có điểm chữ nằm trong box.
    static List<double[]> DimTBoxes(Ctx c, double[] box)
    {
        var boxes = new List<double[]>();
        foreach (var d in c.Doc.Entities.OfType<Dimension>())
        {
            var tp = d.TextMiddlePoint;
            // Only dimensions whose text midpoint lies strictly inside box are measured.
            if (!(box[0] < tp.X && tp.X < box[2] && box[1] < tp.Y && tp.Y < box[3])) continue;
            double th = 0; try { if (d.Style != null) th = d.Style.TextHeight * d.Style.ScaleFactor; } catch { }
            if (!(th > 0)) th = c.S * 2.5;
            var txt = d.Text;
            // Empty or "<>" text means the shown value is the measurement, rounded away from zero.
            if (string.IsNullOrEmpty(txt) || txt == "<>") { double v = 0; try { v = d.Measurement; } catch { } txt = Math.Round(v, MidpointRounding.AwayFromZero).ToString("0", IC); }
            // Width is estimated at 0.75·th per character, with at least one character; th 2.5 and
            // "900" give 5.625.
            double span = 0.75 * th * Math.Max(1, txt.Length);
            var dl = d as DimensionLinear;
            // Only linear dimensions carry a rotation; |sin| above 0.7 makes the box 1.2·th wide
            // and span tall, and all others are treated as horizontal.
            if (Math.Abs(Math.Sin(dl != null ? dl.Rotation : 0.0)) > 0.7) // chữ dọc
            { double u = 0.6 * th, hv = 0.5 * span; boxes.Add(new[] { tp.X - u, tp.Y - hv, tp.X + u, tp.Y + hv }); }
            else { double u = 0.5 * span, v = 0.6 * th; boxes.Add(new[] { tp.X - u, tp.Y - v, tp.X + u, tp.Y + v }); }
        }
        return boxes;
    }

    // Hộp các nét Line trong block của DIM, nới thêm half·S.
    static List<double[]> DimLineBoxes(Ctx c, double[] box, double half)
    {
        var boxes = new List<double[]>();
        double pad = half * c.S;
        foreach (var pD in c.Doc.Entities.OfType<Dimension>())
        {
            if (pD.Block == null) continue;
            foreach (var eg in pD.Block.Entities.OfType<ACadSharp.Entities.Line>())
            {
                double x0 = Math.Min(eg.StartPoint.X, eg.EndPoint.X), y0 = Math.Min(eg.StartPoint.Y, eg.EndPoint.Y);
                double x1 = Math.Max(eg.StartPoint.X, eg.EndPoint.X), y1 = Math.Max(eg.StartPoint.Y, eg.EndPoint.Y);
                // Edge contact counts as overlap here, and each kept line box grows by half·S on
                // every side.
                if (x1 < box[0] || x0 > box[2] || y1 < box[1] || y0 > box[3]) continue;
                boxes.Add(new[] { x0 - pad, y0 - pad, x1 + pad, y1 + pad });
            }
        }
        return boxes;
    }

    /// <summary>
    /// A null layer counts as visible.
    /// </summary>
    static bool LayOn(Layer l) => l == null || (l.IsOn && (l.Flags & ACadSharp.Tables.LayerFlags.Frozen) == 0);
    /// <summary>
    /// Appends to o the boxes covering visible strokes of e near box. m maps local points to world,
    /// nesting stops past depth 8, and inh is the layer passed down to layer-0 or layerless block
    /// children.
    /// </summary>
    static void InkOf(Entity e, Af m, int depth, Layer inh, double[] box, double t, double g, List<double[]> o)
    {
        if (e == null || e.IsInvisible || depth > 8) return;
        // Chữ, hatch, DIM và định nghĩa thuộc tính không tính vào nét vẽ.
        if (e is TextEntity || e is MText || e is ACadSharp.Entities.Hatch || e is Dimension || e is AttributeDefinition) return;
        var L = depth > 0 && (e.Layer == null || e.Layer.Name == "0") ? inh : e.Layer;
        if (!LayOn(L)) return;
        string ln = L != null ? (L.Name ?? "").ToUpperInvariant() : "";
        if (ln == "DALMERIX-TOMAU" || ln == "DEFPOINTS") return;
        if (e is Insert blkIns)
        {
            // Chỉ xử lý block phẳng (pháp tuyến theo trục Z).
            if (blkIns.Block == null || Math.Abs(blkIns.Normal.X) > 1e-9 || Math.Abs(blkIns.Normal.Y) > 1e-9) return;
            var bp = blkIns.Block.BlockEntity != null ? blkIns.Block.BlockEntity.BasePoint : XYZ.Zero;
            double ca = Math.Cos(blkIns.Rotation), sa = Math.Sin(blkIns.Rotation), ms = blkIns.Normal.Z < 0 ? -1 : 1;
            // Block → WCS: tỉ lệ + dời gốc, xoay + điểm chèn, lật theo pháp tuyến, rồi ma trận cha.
            var ins = new Af { A = blkIns.XScale, D = blkIns.YScale, E = -bp.X * blkIns.XScale, F = -bp.Y * blkIns.YScale };
            var rot = new Af { A = ca, B = sa, C = -sa, D = ca, E = blkIns.InsertPoint.X, F = blkIns.InsertPoint.Y };
            var im = ins.Then(rot).Then(new Af { A = ms, D = 1 }).Then(m);
            foreach (var b in blkIns.Block.Entities) InkOf(b, im, depth + 1, L, box, t, g, o);
            return;
        }
        if (e is Solid sol) // Solid: hộp bao 4 đỉnh.
        {
            var wpt = new[] { sol.FirstCorner, sol.SecondCorner, sol.ThirdCorner, sol.FourthCorner }.Select(p => m.P(p.X, p.Y)).ToList();
            AddBox(new[] { wpt.Min(p => p[0]), wpt.Min(p => p[1]), wpt.Max(p => p[0]), wpt.Max(p => p[1]) }, 0, box, o);
            return;
        }
        List<Seg> sg; bool closed;
        try { sg = Curves.Of(e, out closed); } catch { return; }
        if (sg == null || sg.Count == 0) return;
        var wp = new List<double[]>();
        foreach (var s in sg) { // cung chia thành đoạn, mỗi đoạn tối đa 1/16 vòng
            // Arcs are cut into pieces of at most 1/16 turn, at least two; a half-turn sweep gives
            // ceil(8) = 8 pieces.
            int secs = s.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(s.Sw) / (2 * Math.PI / 16.0))) : 1;
            for (int sec = 0; sec < secs; sec++) { var q = s.At((double)sec / secs); wp.Add(m.P(q.X, q.Y)); } }
        // Open curves add their end point; closed ones are joined last to first by the modulo
        // below.
        if (!closed) { var q = sg[sg.Count - 1].At(1); wp.Add(m.P(q.X, q.Y)); }
        double wx0 = wp.Min(p => p[0]), wy0 = wp.Min(p => p[1]), wx1 = wp.Max(p => p[0]), wy1 = wp.Max(p => p[1]);
        // Curves whose whole extent misses box are rejected before any segment work.
        if (wx1 < box[0] || wx0 > box[2] || wy1 < box[1] || wy0 > box[3]) return;
        int nq = wp.Count;
        for (int qi = 0; qi < (closed ? nq : nq - 1); qi++) SegBoxes(wp[qi], wp[(qi + 1) % nq], t, box, o);
        if (closed && nq >= 3) FillBoxes(wp, g, t, box, o); // đa giác kín: tô cả phần trong
    }
    static void AddBox(double[] b, double t, double[] box, List<double[]> o)
    {
        // The box is grown by t on every side, and it is kept only if the grown box meets the
        // query box.
        if (b[2] + t < box[0] || b[0] - t > box[2] || b[3] + t < box[1] || b[1] - t > box[3]) return;
        o.Add(new[] { b[0] - t, b[1] - t, b[2] + t, b[3] + t });
    }
    static void SegBoxes(double[] a, double[] b, double t, double[] box, List<double[]> o)
    {
        var dx = b[0] - a[0]; var dy = b[1] - a[1]; double len = Math.Sqrt(dx * dx + dy * dy);
        // Near-axis segments, with dx or dy within 0.2·t, get one box; others are split into
        // pieces no longer than 4·t so boxes hug the line. Length 100 with t 5 gives 5 pieces.
        int n = (Math.Abs(dx) <= 0.2 * t || Math.Abs(dy) <= 0.2 * t) ? 1 : Math.Max(1, (int)Math.Ceiling(len / (4 * t)));
        for (int k = 0; k < n; k++)
        {
            double xa = a[0] + dx * k / n, ya = a[1] + dy * k / n, xb = a[0] + dx * (k + 1) / n, yb = a[1] + dy * (k + 1) / n;
            AddBox(new[] { Math.Min(xa, xb), Math.Min(ya, yb), Math.Max(xa, xb), Math.Max(ya, yb) }, t, box, o);
        }
    }
}
