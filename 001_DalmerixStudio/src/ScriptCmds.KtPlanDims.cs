/*
 * Three scripted commands, written as iterators that yield Ask prompts and read each answer from
 * c.R once control comes back after the yield. IdFind looks up an element ID and steps through its
 * matches, zooming to each one and selecting it. IdList assigns IDs first, then gathers the
 * elements and a register and writes them into a one-sheet workbook. KtPlanDims gets options from
 * a form, takes a box from two points and a placement for each row through AskRow, and passes the
 * collected geometry to KtPlanDim.Side. ToLocal rotates points into the plan frame, and
 * DetailSides picks the row sides from block centres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.Tables;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Tìm cấu kiện theo mã ID: phóng tới từng đối tượng tìm thấy, bấm
    /// <b>T</b> để sang đối tượng tiếp, <b>X</b> để dừng; không thấy thì gợi ý mã
    /// gần giống.</summary>
    private static IEnumerable<Ask> IdFind(ScriptCtx c)
    {
        // After this yield c.R holds the reply, so a missing or blank reply ends the command with
        // no message.
        yield return c.Text("mã ID cần tìm (vd T1-CD001, M1-03)");
        if (!c.R.None && !string.IsNullOrWhiteSpace(c.R.Text))
        {
            var needle = c.R.Text.Trim();
            // An exact search runs first; only when it finds nothing does a loose search supply up
            // to twelve distinct codes, in ordinal order, as suggestions.
            var hits = KtIds.Find(c.Doc, needle, exact: true);
            if (hits.Count == 0)
            {
                var near = KtIds.Find(c.Doc, needle, exact: false)
                    .Select(h => h.Item2).Distinct().OrderBy(s => s, StringComparer.Ordinal)
                    .Take(12).ToList();
                c.Note($"Không có cấu kiện mã {needle.ToUpperInvariant()}." +
                    (near.Count > 0 ? " Mã gần giống: " + string.Join(", ", near) : " (GANID để gắn ID; đoạn tường có ID sau khi tính khối lượng.)"));
                yield break;
            }
            c.Note($"Tìm thấy {hits.Count} đối tượng mã {hits[0].Item2}" + (hits.Count > 1 ? " (cùng cấu kiện ở nhiều bản vẽ)" : "") + ".");
            for (int i = 0; i < hits.Count; i++)
            {
                // When EntBox returns null, a zero-sized box at the origin is used so the loop can
                // still zoom and select.
                var bb = KtKl.EntBox(hits[i].Item1) ?? new double[4];
                double w = bb[2] - bb[0], h = bb[3] - bb[1];
                // The margin is three times the larger side, with a floor of 4000. A 1000 by 600
                // element gives 3000, so the floor of 4000 applies and the window reaches 2000
                // beyond each edge.
                double pad = Math.Max(Math.Max(w, h) * 3, 4000);
                c.ZoomWindow(bb[0] - pad / 2, bb[1] - pad / 2, bb[2] + pad / 2, bb[3] + pad / 2);
                c.SetSelection(new Entity[] { hits[i].Item1 });
                // The last match is left selected with no prompt, so the command ends there.
                if (i == hits.Count - 1) break;
                yield return c.Key($"đối tượng {i + 1}/{hits.Count} — [T = tiếp / X = xong]", "T X", "T");
                if (c.R.Is("X")) break;
            }
        }
    }

    /// <summary>Gắn ID cho cấu kiện chưa có rồi xuất danh sách ID ra Excel: ID, loại,
    /// cấu kiện/ghi chú, tầng, nơi có trên bản vẽ, số lần; thêm các mã trong sổ
    /// đăng ký.</summary>
    private static IEnumerable<Ask> IdList(ScriptCtx c)
    {
        // Assign runs before collection so that IDs given in this call already appear in the list.
        KtIds.Assign(c.Ed, KtIds.LabelsOn(c.Doc), KtIds.LabelHeight(c.Doc));
        var proj = KcCad.Load(c.Doc, null);
        var ctxs = KtIds.Contexts(c.Doc, proj);
        var els = KtIds.Collect(c.Doc, proj, ctxs);
        var reg = KtIds.ReadReg(c.Doc);
        string title = c.Ed.Cs.Scene.Title ?? "BanVe";
        // With no scene title the workbook is named from "BanVe"; without a UI this path is used
        // as it stands.
        string path = Path.Combine(DefaultOutDir(), Cmds.SafeFile(Path.GetFileNameWithoutExtension(title)) + "_DanhSachID.xlsx");
        if (Dlg.HasUi)
        {
            var fd = new FilePick { Filter = "Excel (*.xlsx)|*.xlsx", FileName = Path.GetFileName(path), Title = Brand.Title("Lưu danh sách ID cấu kiện") };
            if (!Dlg.PickSave(fd, null)) yield break;
            path = fd.FileName;
        }
        // Title, subtitle, a blank row and then the header make the header the fourth row added,
        // which is the value given to Freeze.
        var sh = new XSheet { Name = "Danh sách ID", Cols = new double[] { 6, 16, 22, 34, 8, 44, 6 }, Freeze = 4 };
        int t = sh.Add(Xlsx.V("", 6)); sh.Merges.Add($"A{t}:G{t}");
        int s = sh.Add(Xlsx.V("Bản vẽ: " + title + " — xuất lúc " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), 13)); sh.Merges.Add($"A{s}:G{s}");
        sh.Add();
        sh.Add(new[] { "STT", "ID", "Loại", "Cấu kiện / ghi chú", "Tầng", "Có trên bản vẽ", "Số lần" }.Select(v => Xlsx.V(v, 2)).ToArray());
        int stt = 0;
        // Elements with an empty Cur are dropped and the rest are grouped ignoring case, so
        // "t1-cd001" and "T1-CD001" share one row. Groups are ordered by Code, then non-Kc before
        // Kc, then Kind, then key.
        foreach (var g in els.Where(e => e.Cur != "")
            .GroupBy(e => e.Cur, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.First().Code, StringComparer.Ordinal)
            .ThenBy(g => g.First().Kc).ThenBy(g => g.First().Kind, StringComparer.Ordinal).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            var e0 = g.First();
            string nm = e0.Kc ? "Kết cấu" : (KtIds.KindName.TryGetValue(e0.Kind, out var kn) ? kn : e0.Kind);
            // Each distinct drawing name is listed once, and elements with no C show a
            // placeholder.
            string onPlan = string.Join("; ", g.Select(e => e.C != null ? e.C.Name : "(ngoài bản vẽ)").Distinct());
            sh.Add(Xlsx.V(++stt, 5), Xlsx.V(g.Key, 1), Xlsx.V(nm, 1), Xlsx.V(e0.Info, 1), Xlsx.V(e0.Code, 10), Xlsx.V(onPlan, 1), Xlsx.V(g.Count(), 5));
        }
        foreach (var kv in reg.OrderBy(kv => kv.Value, StringComparer.Ordinal))
        {
            // The level is the register key's text before the first '|', so "L2|x" gives "L2". A
            // key without '|' gives -1 from IndexOf, which the Max clamps to an empty level.
            string lv = kv.Key[..Math.Max(0, kv.Key.IndexOf('|'))];
            // Register entries continue the STT count and all carry the "TG" kind name.
            sh.Add(Xlsx.V(++stt, 5), Xlsx.V(kv.Value, 1), Xlsx.V(KtIds.KindName["TG"], 1), Xlsx.V("", 1), Xlsx.V(lv, 10), Xlsx.V("", 1), Xlsx.V("", 1));
        }
        sh.Add();
        sh.Add(Xlsx.V("", 9));
        // Any failure while creating the folder or saving reports the error and ends the command
        // before the success note and the open.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); Xlsx.Save(path, sh); }
        catch (Exception ex) { c.Note("Không ghi được file: " + ex.Message + ". File có đang mở trong Excel không?"); yield break; }
        c.Note($"Đã xuất {stt} ID: " + path);
        // A failure to open the saved file is swallowed, because the export has already succeeded.
        if (Dlg.HasUi) { try { Dlg.Open(path); } catch { } }
    }

    /// <summary><c>DIMMB</c> — DIM mặt bằng tự động quanh vùng chọn (hộp thoại
    /// phạm vi / hàng chi tiết / hàng tổng / phía hàng / dung sai / góc + chọn vùng).
    /// Logic ở <see cref="KtPlanDim"/>.</summary>
    private static void RegKtDim()
    {
        Reg("DIMMB", "DIM MẶT BẰNG", "DIMMB DIMMATBANG", KtPlanDims);
    }

    /// <summary>
    /// In ACadSharp an Arc is also a Circle, so the final test is what keeps arcs out.
    /// </summary>
    private static bool PlanDimType(Entity e) => (e is Line || e is LwPolyline || e is Region || e is Insert || e is Circle) && e is not Arc;

    /// <summary>Hỏi vị trí hàng DIM: bấm một điểm, <b>T</b> = tự đặt, <b>K</b> = bỏ
    /// qua hàng này; không trả lời thì cũng bỏ qua hàng.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> AskRow(ScriptCtx c, int dir,
        System.Action<bool, CSMath.XY?> got)
    {
        // dir 0 asks for the horizontal row and 1 for the vertical row.
        yield return c.Point("bấm vị trí đặt hàng DIM " + (dir == 0 ? "NGANG (phía trên / dưới)" : "ĐỨNG (phía trái / phải)") + " [T = tự đặt / K = không]", null, "T K", "T");
        // The callback gets (skip, point). No reply or K means skip, T means automatic placement
        // (false, null), and a picked point gives a placement.
        if (c.R.None) { got(true, null); yield break; }
        if (c.R.Is("K")) { got(true, null); yield break; }
        if (c.R.Is("T")) { got(false, null); yield break; }
        got(false, new CSMath.XY(c.R.X, c.R.Y));
    }

    private static CSMath.XY ToLocal(CSMath.XY p, double a)
    {
        double co = Math.Cos(a), si = Math.Sin(a);
        // Rotates by -a into the plan frame. With a = 90°, the point (0,1) becomes (1,0).
        return new CSMath.XY(p.X * co + p.Y * si, -p.X * si + p.Y * co);
    }

    /// <summary>Đặt DIM mặt bằng quanh vùng chọn: tùy chọn trong hộp thoại, chọn
    /// vùng, rồi vị trí hàng ngang / hàng đứng (hoặc tự đặt / bỏ qua). Tỉ lệ lấy
    /// theo bản vẽ.</summary>
    private static System.Collections.Generic.IEnumerable<Ask> KtPlanDims(ScriptCtx c)
    {
        double s = KtDims.Scale(c.Doc);
        var v = SimpleForm.Ask("DIM mặt bằng (DIMMB)", "dimmb", new[]
        {
            SimpleForm.Field.Pick("scope", "Phạm vi", 0, "Có trục - tường - cửa", "Chỉ DIM tường"),
            SimpleForm.Field.Pick("chain", "DIM chuỗi (chi tiết + trục)", 0, "Có", "Không"),
            SimpleForm.Field.Pick("total", "DIM tổng", 0, "Có", "Không"),
            SimpleForm.Field.Pick("top", "Hàng ngang tự đặt", 0, "Phía dưới", "Phía trên"),
            SimpleForm.Field.Pick("right", "Hàng đứng tự đặt", 0, "Phía trái", "Phía phải"),
            SimpleForm.Field.Num("offset", "Hàng đầu cách mặt ngoài (mm giấy)", 10),
            SimpleForm.Field.Num("spacing", "Cách hai hàng (mm giấy)", 7),
            SimpleForm.Field.Num("fxl", "Gióng dài cố định từ đường DIM (mm giấy; 0 = kéo tới tường)", 6),
            SimpleForm.Field.Num("tol", "Dung sai gộp điểm (mm; tối thiểu 20 cho hàng chi tiết)", 0.1),
            SimpleForm.Field.Num("angle", "Góc mặt bằng (độ)", 0)
        }, "Chỉ điểm nhìn thấy từ mỗi phía (độ sâu 2,4 m); hàng chi tiết, trục, tổng; " +
           "chữ đoạn ngắn tự xếp, hàng tránh bóng trục. Tỉ lệ 1:" + s.ToString("0.##", KCI) + ".", "Chọn vùng");
        // A null result means the form was cancelled.
        if (v == null) yield break;
        yield return c.Point("góc thứ nhất vùng DIM (chỉ DIM phần tường, cột, cửa nằm trong vùng; trục cắt qua vùng vẫn nhận)");
        if (c.R.None) yield break;
        double ax = c.R.X, ay = c.R.Y;
        var ra = c.Point("góc đối diện", new CSMath.XY?(new CSMath.XY(ax, ay)));
        // While the second corner is picked, a rectangle is drawn from the first corner to the
        // cursor.
        ra.Rubber = (x, y) => new System.Collections.Generic.List<Seg>
        {
            Seg.Line(ax, ay, x, ay), Seg.Line(x, ay, x, y), Seg.Line(x, y, ax, y), Seg.Line(ax, y, ax, ay)
        };
        yield return ra;
        if (c.R.None) yield break;
        // Ordering the min and max makes any pair of opposite corners work.
        var box = new[] { Math.Min(ax, c.R.X), Math.Min(ay, c.R.Y), Math.Max(ax, c.R.X), Math.Max(ay, c.R.Y) };
        // Angle is turned into radians, and Tol and Fxl are clamped to zero or more. Pick index 0
        // is the first option, so "Có" turns Chain and Total on and the first scope turns Axes on.
        var o = new KtPlanDim.Opts
        {
            Scale = s, Offset = v.N("offset", 10), Spacing = v.N("spacing", 7),
            Tol = Math.Max(0, v.N("tol", 0.1)), Angle = v.N("angle", 0) * Math.PI / 180,
            Chain = v.I("chain") == 0, Total = v.I("total") == 0, Axes = v.I("scope") == 0,
            Fxl = Math.Max(0, v.N("fxl", 6))
        };
        var ents = c.InBox(box[0], box[1], box[2], box[3], true).Where(PlanDimType).ToList();
        var geo = KtPlanDim.Collect(c.Doc, ents, o.Axes, o.Angle, o.Tol, box);
        if (geo.Empty)
        {
            c.Note("Không có tường / cột trong vùng chọn để DIM (đã quét " + ents.Count
                + " đối tượng; tường vẽ bằng TUONG trên KT-TUONG, cột trên lớp có chữ COT).");
            yield break;
        }
        bool skipX = false, skipY = false;
        CSMath.XY? px = null, py = null;
        foreach (var a in AskRow(c, 0, (sk, p) => { skipX = sk; px = p; }))
            yield return a;
        // AskRow records no reply as a skip, but this check ends the whole command when there was
        // no reply.
        if (c.R.None) yield break;
        foreach (var a in AskRow(c, 1, (sk, p) => { skipY = sk; py = p; }))
            yield return a;
        if (c.R.None) yield break;
        var allp = geo.Polys.Concat(geo.Cols).SelectMany(l => l).ToList();
        // Without a picked point, the form's choices set the sides: index 1 gives +1 (above,
        // right) and index 0 gives -1.
        double vx = v.I("top") == 1 ? 1 : -1, vy = v.I("right") == 1 ? 1 : -1;
        var dims = new List<Dimension>();
        int cnt = 0;
        var notes = new List<string>();
        if (!skipX)
        {
            double? by = null;
            if (px.HasValue)
            {
                var lp = ToLocal(px.Value, o.Angle);
                by = lp.Y;
                // A picked point overrides the form's side. If wall and column points span Y 0 to
                // 10000 and the local click is at Y 12000, then by = 12000 and vx = +1, above.
                vx = by > (allp.Min(p => p.Y) + allp.Max(p => p.Y)) / 2 ? 1 : -1;
            }
            // Side returns the dimensions and also reports the row count in n and an optional
            // note.
            dims.AddRange(KtPlanDim.Side(c.Doc, geo, geo.Xa, 0, vx, o, by, out int n, out var note));
            cnt += n;
            if (note != null) notes.Add(note);
        }
        if (!skipY)
        {
            double? bx = null;
            if (py.HasValue)
            {
                var lp = ToLocal(py.Value, o.Angle);
                bx = lp.X;
                vy = bx > (allp.Min(p => p.X) + allp.Max(p => p.X)) / 2 ? 1 : -1;
            }
            dims.AddRange(KtPlanDim.Side(c.Doc, geo, geo.Ya, 1, vy, o, bx, out int n, out var note));
            cnt += n;
            if (note != null) notes.Add(note);
        }
        // Nothing is added to the drawing when no dimensions were made; if Add returns an error,
        // the command ends before the summary.
        if (dims.Count > 0)
        {
            var err = KtDims.Add(c.Ed, dims, "DIM mặt bằng");
            if (err != null) { c.Note("DIMMB: " + err); yield break; }
        }
        c.Note($"Đã DIM {cnt} hàng ({dims.Count} DIM: chi tiết / trục / tổng) phía " + (vx > 0 ? "trên" : "dưới") + " và " + (vy > 0 ? "phải" : "trái")
            + $"; bỏ qua {geo.Out} đối tượng ngoài vùng, {geo.Skip} đối tượng khác."
            + (notes.Count > 0 ? " " + string.Join(" ", notes.Distinct()) : "")
            + (geo.Unhosted.Count > 0 ? $" Lưu ý: {geo.Unhosted.Count} cửa chưa gắn vào tường (tường chưa cắt, khối lượng tường sai) — dùng GCUA." : ""));
    }

    /// <summary>Các phía (+1 / −1) của những khối cùng phương với hàng, so với tâm
    /// của toàn bộ điểm; không có khối nào thì trả về phía mặc định của hàng.</summary>
    private static List<double> DetailSides(List<List<CSMath.XY>> blocks, List<CSMath.XY> allp, int dir)
    {
        // Each block counts only if it runs along the row: for dir 0 its first segment must be at
        // least as horizontal as vertical. Its centre across the row is compared with the middle
        // of all points to give +1 or -1, and each side is kept once. With Y spanning 0 to 10000,
        // a horizontal block centred at Y 9000 gives +1.
        double lo = dir == 0 ? allp.Min(p => p.Y) : allp.Min(p => p.X);
        double hi = dir == 0 ? allp.Max(p => p.Y) : allp.Max(p => p.X);
        var res = new List<double>();
        foreach (var b in blocks)
        {
            // Direction is judged from the first two points only, so every block needs at least
            // two.
            var horiz = Math.Abs(b[1].X - b[0].X) >= Math.Abs(b[1].Y - b[0].Y);
            if (horiz != (dir == 0)) continue;
            double cp = dir == 0 ? (b.Min(q => q.Y) + b.Max(q => q.Y)) / 2 : (b.Min(q => q.X) + b.Max(q => q.X)) / 2;
            double s = cp > (lo + hi) / 2 ? 1 : -1;
            if (!res.Contains(s)) res.Add(s);
        }
        // With no qualifying block the default is +1 for horizontal rows and -1 for vertical ones.
        return res.Count > 0 ? res : new List<double> { dir == 0 ? 1 : -1 };
    }
}
