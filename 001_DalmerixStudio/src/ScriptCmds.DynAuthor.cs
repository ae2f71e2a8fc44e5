/*
 * Registers script commands and implements them as iterator coroutines: each command yields an Ask
 * prompt, then reads the answer from c.R once it resumes. The first group manages links to
 * external .dwg models. The link list is loaded from c.Doc, changed in memory, and saved as a
 * whole inside a c.Ed Begin/End pair, and Live3DRefreshHook is invoked afterwards. The dynamic
 * block commands require an active block edit. They share PickParamFlow, a nested iterator whose
 * prompts the caller forwards and whose chosen key comes back through a one-element array. A final
 * method registers an energy check command.
 */
using CSMath;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        #region Liên kết mô hình LORLEFEN (tham chiếu bản mô hình .dwg ngoài tệp)

        /// <summary>
        /// Binds the command name, its title and its space-separated alias list to DwgLinkCmd.
        /// </summary>
        private static void RegDwgLink()
        {
            Reg("LKDCAD", "LIÊN KẾT MÔ HÌNH LORLEFEN", "LKDCAD LIENKETDCAD LINKDWG3D LIENKETMOHINH", DwgLinkCmd);
        }

        /// <summary>
        /// Builds a one-line summary: level count, item count, and up to five categories by
        /// descending frequency, lowercased. Null, "KHAC" and utility categories are skipped. For
        /// example, 60 items of category A and 40 of B list "a, b".
        /// </summary>
        private static string DwgLinkSummary(KtLive3D m)
        {
            // d only decides whether the utility tally is appended; the device and pipe figures
            // come from m.Dn.
            int d = m.Model.Items.Count(it => KtDn3D.IsDn(it.Cat));
            var kinds = m.Model.Items.Where(it => it.Cat != null && !KtDn3D.IsDn(it.Cat) && it.Cat != "KHAC")
                .GroupBy(it => it.Cat!).OrderByDescending(g => g.Count()).Take(5)
                .Select(g => g.Key.ToLowerInvariant());
            // Pipes and stacks are summed into one figure.
            return $"{m.Levels.Count} tầng, {m.Model.Items.Count} mặt 3D ({string.Join(", ", kinds)}" +
                   (d > 0 ? $", điện nước {m.Dn.Devs} thiết bị / {m.Dn.Pipes + m.Dn.Stacks} ống" : "") + ")";
        }

        /// <summary>
        /// The links list is loaded once per run and mutated in place, so every branch that saves
        /// writes the full edited list back.
        /// </summary>
        private static IEnumerable<Ask> DwgLinkCmd(ScriptCtx c)
        {
            var links = KtDwgLink.Load(c.Doc);
            // With no choice made, the default key T (add) applies.
            yield return c.Key($"LIÊN KẾT MÔ HÌNH LORLEFEN ({links.Count}) [T thêm / X bỏ / B bật-tắt / R nạp lại / ? liệt kê]", "T X B R ?", "T");
            // Ends only when there is no input and no key. A null key otherwise falls back to T on
            // the next line.
            if (c.R.None && c.R.Key == null) yield break;
            string key = (c.R.Key ?? "T").ToUpperInvariant();
            if (key == "?")
            {
                // Each line shows a 1-based index, an off marker, offsets rounded to whole
                // millimetres, and either the model summary or the reason returned through world
                // when the file cannot be read.
                c.Report("Liên kết mô hình Lorlefen", links.Count == 0 ? "(chưa có liên kết — LKDCAD T)"
                    : string.Join("\n", links.Select((l, i) =>
                    {
                        KtLive3D? mod = KtDwgLink.Model(KtDwgLink.FullPath(c.Doc, l), out string world);
                        return $"{i + 1}. {l.Path}{(l.On ? "" : " (tắt)")} — dời {Math.Round(l.Dx)}, {Math.Round(l.Dy)}, {Math.Round(l.Dz)} mm — "
                            + (mod == null ? $"KHÔNG ĐỌC ĐƯỢC: {world}" : DwgLinkSummary(mod));
                    })));
                yield break;
            }
            if (key == "R")
            {
                // Forgetting each resolved path makes the next model build reread the files.
                // Nothing is saved, because the list itself is unchanged.
                foreach (var l in links) KtDwgLink.Forget(KtDwgLink.FullPath(c.Doc, l));
                Live3DRefreshHook?.Invoke();
                c.Note($"Đã nạp lại {links.Count} liên kết mô hình Lorlefen.");
                yield break;
            }
            if (key == "X" || key == "B")
            {
                // Remove and toggle both need at least one link, so an empty list ends here.
                if (links.Count == 0) { c.Note("Chưa có liên kết mô hình Lorlefen."); yield break; }
                yield return c.Text($"số thứ tự liên kết (1…{links.Count}) <1>", "1", true);
                // Blank or missing input selects 1. Non-numeric or out-of-range input aborts. With
                // 3 links, "4" is rejected, while " 2 " is trimmed and selects links[1].
                if (!int.TryParse(c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? "1" : c.R.Text.Trim(), out int ix) || ix < 1 || ix > links.Count)
                { c.Note("Không có liên kết số đó."); yield break; }
                // l is captured before RemoveAt so the closing note can still print the removed
                // path.
                var l = links[ix - 1];
                if (key == "X") links.RemoveAt(ix - 1); else l.On = !l.On;
                // The finally guarantees End runs even if Save throws, so the edit bracket is
                // never left open.
                c.Ed.Begin("Liên kết mô hình Lorlefen");
                try { KtDwgLink.Save(c.Ed, links); } finally { c.Ed.End(); }
                // The refresh runs after the save so the live view rebuilds from the stored list.
                Live3DRefreshHook?.Invoke();
                c.Note(key == "X" ? $"Đã bỏ liên kết {l.Path}." : $"Liên kết {l.Path}{(l.On ? ": bật." : ": tắt.")}");
                yield break;
            }
            // Thêm (T): đường dẫn qua hộp thoại hệ thống nếu có
            string? path = null;
            // A set DwgLinkOpenHook replaces the text prompt entirely. Typed paths have
            // surrounding whitespace and double quotes stripped.
            if (DwgLinkOpenHook is not null) path = DwgLinkOpenHook();
            else { yield return c.Text("đường dẫn tệp .dwg cần liên kết", null, true); if (!c.R.None) path = (c.R.Text ?? "").Trim().Trim('"'); }
            // Cancelled or empty input ends silently.
            if (string.IsNullOrWhiteSpace(path)) yield break;
            string full;
            // GetFullPath throws on malformed paths; any exception is reported as an invalid path.
            try { full = System.IO.Path.GetFullPath(path); } catch { c.Note("Đường dẫn không hợp lệ."); yield break; }
            if (!System.IO.File.Exists(full)) { c.Note("Không có tệp " + full); yield break; }
            KtDwgLink.Forget(full);              // luôn đọc bản mới nhất của tệp đó
            KtLive3D? m = KtDwgLink.Model(full, out string why);
            if (m == null) { c.Note("Không đọc được mô hình: " + why); yield break; }
            // A readable file with zero 3D items is refused, since there would be nothing to
            // place.
            if (m.Model.Items.Count == 0) { c.Note("Tệp không có mô hình 3D (tường / sàn / cấu kiện / điện nước) để liên kết."); yield break; }
            c.Note($"Mô hình {System.IO.Path.GetFileName(full)}: {DwgLinkSummary(m)}");
            // The answer sets the offset. T fits bounding boxes, a picked point goes through
            // PlanTo3D, and G or Enter keeps a zero offset.
            yield return c.Point("điểm đặt GỐC mô hình liên kết trên mặt bằng tầng 1 hoặc [G trùng gốc mô hình 3D / T khớp khung bao] <G>", null, "G T", "G");
            // These zero offsets are the G (coincident origin) result.
            double dx = 0, dy = 0, dz = 0; string mode = "trùng gốc mô hình 3D";
            if (c.R.Is("T"))
            {
                // Khớp khung bao mô hình chủ: tâm bao liên kết = tâm bao mô hình (XY), đáy = đáy (Z)
                KtLive3D? host = null;
                // A failed host build is swallowed and treated as no host, which leads to the
                // centre-on-origin fallback.
                try { host = KtLive3D.BuildNoMep(c.Doc); } catch { }
                // Items owned by a DwgLinkRef and items in the IFC category are left out, so
                // existing linked geometry does not widen the host box.
                var hostItems = host?.Model.Items.Where(it => it.Owner is not DwgLinkRef && it.Cat != "IFC").ToList();
                // Min/max sentinels start inverted. Only minimum Z is tracked, because dz aligns
                // bottoms rather than centres.
                double hx0 = double.MaxValue, hy0 = double.MaxValue, hz0 = double.MaxValue, hx1 = double.MinValue, hy1 = double.MinValue;
                double mx0 = double.MaxValue, my0 = double.MaxValue, mz0 = double.MaxValue, mx1 = double.MinValue, my1 = double.MinValue;
                // P is a flat x,y,z array, and the q + 2 guard skips a trailing partial triple.
                foreach (var it in m.Model.Items)
                    for (int q = 0; q + 2 < it.P.Length; q += 3)
                    { mx0 = Math.Min(mx0, it.P[q]); mx1 = Math.Max(mx1, it.P[q]); my0 = Math.Min(my0, it.P[q + 1]); my1 = Math.Max(my1, it.P[q + 1]); mz0 = Math.Min(mz0, it.P[q + 2]); }
                // With no host items the host box stays at its sentinels, so the else branch
                // centres the link on the origin instead.
                if (hostItems != null && hostItems.Count > 0)
                {
                    foreach (var it in hostItems)
                        for (int q = 0; q + 2 < it.P.Length; q += 3)
                        { hx0 = Math.Min(hx0, it.P[q]); hx1 = Math.Max(hx1, it.P[q]); hy0 = Math.Min(hy0, it.P[q + 1]); hy1 = Math.Max(hy1, it.P[q + 1]); hz0 = Math.Min(hz0, it.P[q + 2]); }
                    // Centres are matched in XY and bottoms in Z. Example: host X 0..10000 and
                    // link X 2000..4000 give dx = 5000 - 3000 = 2000; host min Z 0 and link min Z
                    // -500 give dz = 500.
                    dx = (hx0 + hx1) / 2 - (mx0 + mx1) / 2;
                    dy = (hy0 + hy1) / 2 - (my0 + my1) / 2;
                    dz = hz0 - mz0;
                    mode = "khớp khung bao mô hình";
                }
                else { dx = -(mx0 + mx1) / 2; dy = -(my0 + my1) / 2; dz = -mz0; mode = "tâm về gốc (chưa có mô hình)"; }
            }
            else if (!c.R.None && c.R.Key == null)
            {
                // A picked point lands here. The host model is built so PlanTo3D can map the plan
                // point into dx and dy.
                KtLive3D? host = null; try { host = KtLive3D.BuildNoMep(c.Doc); } catch { }
                // The third out value is discarded, so dz keeps its initial 0.
                PlanTo3D(host, c.R.X, c.R.Y, out dx, out dy, out _, out string? tinh);
                // tinh is appended to the mode text only when PlanTo3D returns it non-null.
                mode = "gốc tại điểm bấm" + (tinh != null ? " (" + tinh + ")" : "");
            }
            // The stored path comes from XrefCache.StorePath, so the match below compares resolved
            // full paths rather than stored forms.
            var lk = new DwgLink { Path = XrefCache.StorePath(c.Doc, full), Dx = dx, Dy = dy, Dz = dz };
            // The comparison is case-insensitive on the resolved path, so relinking the same file
            // swaps in the new offsets instead of adding a duplicate.
            links.RemoveAll(q => string.Equals(KtDwgLink.FullPath(c.Doc, q), full, StringComparison.OrdinalIgnoreCase));   // đã có → đặt lại
            // The new or replaced link is appended, so it becomes the last numbered entry in the ?
            // listing.
            links.Add(lk);
            c.Ed.Begin("Liên kết mô hình Lorlefen");
            try { KtDwgLink.Save(c.Ed, links); } finally { c.Ed.End(); }
            Live3DRefreshHook?.Invoke();
            c.Note($"Đã liên kết {System.IO.Path.GetFileName(full)} ({mode}) — khung 3D sống: Hiển thị ▸ Mô hình liên kết để ẩn / hiện; VACHAM kiểm va chạm cả mô hình liên kết; người kia lưu tệp → lần dựng sau tự lấy bản mới (LKDCAD R nạp ngay).");
        }

        #endregion

        #region Tác giả block động (tham số & action trên block đang sửa)

        /// <summary>Đăng ký (gọi từ <see cref="Register"/>) các lệnh tác giả block động.</summary>
        private static void RegDynAuthor()
        {
            // BVHIDE and BVSHOW share one handler and differ only in the show flag.
            Reg("BPARAMETER", "THAM SỐ BLOCK ĐỘNG", "BPA BPARAMETER -BPARAMETER", BParameterCmd);
            Reg("BACTION", "ACTION BLOCK ĐỘNG", "BAC BACTION -BACTION", BActionCmd);
            Reg("BVSTATE", "TRẠNG THÁI HIỂN THỊ", "BVS BVSTATE -BVSTATE", BVStateCmd);
            Reg("BVHIDE", "ẨN TRONG TRẠNG THÁI", "BVHIDE BVH", c => BVShowHide(c, false));
            Reg("BVSHOW", "HIỆN TRONG TRẠNG THÁI", "BVSHOW", c => BVShowHide(c, true));
        }

        /// <summary>
        /// Both BlockEdit and DynModel must be set; otherwise a note is shown and null is returned,
        /// and every caller ends on null.
        /// </summary>
        private static DynModel? DynM(ScriptCtx c)
        {
            if (c.Ed.BlockEdit == null || c.Ed.DynModel == null)
            { c.Note("Chỉ dùng khi đang sửa block (BEDIT)"); return null; }
            return c.Ed.DynModel!;
        }

        /// <summary>
        /// Formats parameters as 1-based lines. K maps known kinds to labels and passes unknown
        /// kinds through. Endpoints are omitted for Vis, Point and Lookup kinds. Actions are
        /// appended, and parameters not marked Old are flagged as new.
        /// </summary>
        private static string PListText(List<DynAuthor.PInfo> ps)
        {
            Func<string, string> K = k => k == "Linear" ? "tuyến tính" : k == "Flip" ? "lật" : k == "Vis" ? "hiển thị"
                : k == "Rotation" ? "xoay" : k == "Point" ? "điểm" : k == "Polar" ? "cực" : k == "Lookup" ? "tra cứu" : k;
            return string.Join("\n", ps.Select((p, i) =>
                (i + 1) + ". " + p.Label + " — " + K(p.Kind)
                + (p.Kind != "Vis" && p.Kind != "Point" && p.Kind != "Lookup" ? $" ({ScriptCtx.F(p.P1.X)},{ScriptCtx.F(p.P1.Y)}) → ({ScriptCtx.F(p.P2.X)},{ScriptCtx.F(p.P2.Y)})" : "")
                + (p.Actions.Count > 0 ? " · action: " + string.Join(", ", p.Actions) : "")
                + (p.Old ? "" : " · mới")));
        }

        /// <summary>
        /// Iterators cannot take out parameters, so the chosen key is written to hold[0], which
        /// stays null on any failure. One match is taken without asking; several are prompted with
        /// the last one as the default.
        /// </summary>
        private static IEnumerable<Ask> PickParamFlow(ScriptCtx c, DynModel m, Func<DynAuthor.PInfo, bool> ok, string what, string[] hold)
        {
            var ps = DynAuthor.Params(m).Where(ok).ToList();
            if (ps.Count == 0) { c.Note("Chưa có tham số " + what + " — BPARAMETER trước"); yield break; }
            if (ps.Count == 1) { hold[0] = ps[0].Key; yield break; }
            yield return c.Text($"tham số {what} ({string.Join(" / ", ps.Select((p, i) => (i + 1) + " " + p.Label))}) <{ps[^1].Label}>", ps[^1].Label);
            // No input picks the default, which is the last matching label.
            string t = (c.R.None ? ps[^1].Label : (c.R.Text ?? "")).Trim();
            var hit = ps.FirstOrDefault(p => string.Equals(p.Label, t, StringComparison.OrdinalIgnoreCase));
            // A label match wins over an index. With labels A, B, C, the reply "2" matches no
            // label and selects ps[1], B.
            if (hit == null && int.TryParse(t, out int ix) && ix >= 1 && ix <= ps.Count) hit = ps[ix - 1];
            if (hit == null) { c.Note("Không có tham số \"" + t + "\""); yield break; }
            hold[0] = hit.Key;
        }

        /// <summary>
        /// The first key picks both the parameter kinds allowed and the action type passed to
        /// DynAuthor.AddAction.
        /// </summary>
        private static IEnumerable<Ask> BActionCmd(ScriptCtx c)
        {
            var m = DynM(c); if (m == null) yield break;
            yield return c.Key("Action [K kéo giãn / D dời / L lật / X xoay / S tỉ lệ / M mảng / C kéo giãn cực]", "K D L X S M C", "K");
            // c.R.Key is read only after the None check has passed.
            if (c.R.None) yield break;
            string k = c.R.Key.ToUpperInvariant();

            var hold = new string[1];
            // Filters: L Flip, X Rotation, S Linear, C Polar, M Linear/XY/Polar, and K or D
            // Linear/Point/XY. Every Ask from the nested flow is re-yielded so its prompts reach
            // the runner.
            foreach (var a in PickParamFlow(c, m, k == "L" ? (Func<DynAuthor.PInfo, bool>)(p => p.Kind == "Flip")
                : k == "X" ? p => p.Kind == "Rotation" : k == "S" ? p => p.Kind == "Linear"
                : k == "C" ? p => p.Kind == "Polar" : k == "M" ? p => p.Kind == "Linear" || p.Kind == "XY" || p.Kind == "Polar"
                : p => p.Kind == "Linear" || p.Kind == "Point" || p.Kind == "XY",
                k == "L" ? "lật" : k == "X" ? "xoay" : k == "S" ? "tuyến tính" : k == "C" ? "cực" : k == "M" ? "tuyến tính / XY / cực" : "tuyến tính / điểm / XY", hold)) yield return a;
            // A null hold[0] means the nested flow ended without a choice.
            if (hold[0] == null) yield break;
            // k0 and k1 stay at their default value for actions that take no frame.
            XY k0 = default, k1 = default;
            if (k == "M")
            {
                // The parameter is looked up again to learn whether it is XY, which changes the
                // prompts below.
                var pi = DynAuthor.Params(m).First(p => p.Key == hold[0]);
                yield return c.Select("chọn đối tượng nhân bản theo mảng rồi Enter");
                // Only entities owned by m.B are kept; anything outside the block being edited is
                // dropped without notice.
                var asel = (c.R.Sel ?? new List<Entity>()).Where(e => e.Owner == m.B).ToList();
                if (asel.Count == 0) c.Note("Chưa chọn đối tượng");
                else
                {
                    // The union bounding box of the selection supplies the suggested column and
                    // row spacing.
                    double pitchX = 0, pitchY = 0; double ax0 = double.MaxValue, ay0 = double.MaxValue, ax1 = double.MinValue, ay1 = double.MinValue;
                    foreach (var e in asel)
                    {
                        double[]? bb = KtDoors.EntBox(e);
                        // Boxes are read as x0, y0, x1, y1. Null or inverted boxes are skipped,
                        // and so are NaN boxes, because comparisons with NaN are false.
                        if (bb == null || !(bb[2] >= bb[0])) continue;
                        ax0 = Math.Min(ax0, bb[0]); ay0 = Math.Min(ay0, bb[1]); ax1 = Math.Max(ax1, bb[2]); ay1 = Math.Max(ay1, bb[3]);
                    }
                    // With no valid box, the pitch stays 0 and the default shown becomes 1 through
                    // Math.Max.
                    if (ax1 >= ax0) { pitchX = ax1 - ax0; pitchY = ay1 - ay0; }
                    // A selection 600 wide and 300 tall suggests 600 here and 300 for the row
                    // spacing.
                    yield return c.Number(pi.Kind == "XY" ? "khoảng cách cột" : "khoảng cách giữa các bản sao", Math.Round(Math.Max(pitchX, 1), 4));
                    if (c.R.None) yield break;
                    double sp = c.R.Num, sp2 = 0;
                    // Only XY parameters ask for row spacing; for the others sp2 stays 0.
                    if (pi.Kind == "XY") { yield return c.Number("khoảng cách hàng", Math.Round(Math.Max(pitchY, 1), 4)); if (c.R.None) yield break; sp2 = c.R.Num; }
                    // A non-null result from AddAction replaces the success note.
                    string? mNote = DynAuthor.AddAction(c.Ed, m, "Array", hold[0], asel, new XY(sp, sp2), new XY());
                    c.Note(mNote ?? $"Đã gắn action mảng cho {asel.Count} đối tượng (số bản sao = khoảng tham số ÷ bước)");
                }
                yield break;
            }
            // Stretch and polar stretch need a frame. The second corner prompt passes k0 as its
            // base point.
            if (k == "K" || k == "C")
            {
                yield return c.Point("góc thứ nhất của khung kéo giãn", null, null, null);
                if (c.R.None) yield break;
                k0 = c.R.P;
                yield return c.Point("góc đối diện", k0, null, null);
                if (c.R.None) yield break;
                k1 = c.R.P;
            }
            yield return c.Select(k == "C" ? "chọn đối tượng kéo giãn (điểm trong khung) rồi Enter" : "chọn đối tượng chịu action rồi Enter");
            var sel = (c.R.Sel ?? new List<Entity>()).Where(e => e.Owner == m.B).ToList();
            var hold2 = new List<Entity>();
            if (k == "C")
            {
                yield return c.Select("chọn đối tượng CHỈ XOAY theo góc (không kéo) rồi Enter — Enter = không có");
                // Rotate-only entities exclude any already in the stretch set, so no entity lands
                // in both lists.
                hold2 = (c.R.Sel ?? new List<Entity>()).Where(e => e.Owner == m.B && !sel.Contains(e)).ToList();
            }
            // Keys not matched earlier fall through to FlipAct, which in practice means L.
            string? note = DynAuthor.AddAction(c.Ed, m, k == "K" ? "Stretch" : k == "D" ? "Move" : k == "X" ? "Rotate"
                : k == "S" ? "Scale" : k == "C" ? "PolarStretch" : "FlipAct", hold[0], sel, k0, k1, hold2);
            c.Note(note ?? (k == "K" ? "Đã gắn action kéo giãn cho " : k == "C" ? "Đã gắn action kéo giãn cực cho "
                : k == "D" ? "Đã gắn action dời cho " : k == "X" ? "Đã gắn action xoay cho " : k == "S" ? "Đã gắn action tỉ lệ (quanh gốc tham số, hệ số = độ dài mới / cũ) cho " : "Đã gắn action lật cho ") + sel.Count + " đối tượng");
        }

        /// <summary>BVSTATE — trạng thái hiển thị tham số kiểu visibility (ẩn hiện theo tình huống,
        /// VD: mở cửa / đóng cửa): tạo, đặt hiện hành, đổi tên, xóa, liệt kê.</summary>
        private static IEnumerable<Ask> BVStateCmd(ScriptCtx c)
        {
            var m = DynM(c); if (m == null) yield break;
            var hold = new string[1];
            foreach (var a in PickParamFlow(c, m, p => p.Kind == "Vis", "hiển thị", hold)) yield return a;
            if (hold[0] == null) yield break;
            // An unknown parameter key in m.Vis ends without a message.
            if (!m.Vis.TryGetValue(hold[0], out var v)) yield break;
            yield return c.Key($"Trạng thái hiển thị (hiện hành: {v.Cur}) [N mới / T đặt hiện hành / R đổi tên / X xóa / D danh sách]", "N T R X D", "N");
            if (c.R.None) yield break;
            string k = c.R.Key.ToUpperInvariant();
            string? note = null;
            switch (k)
            {
                case "N":
                    // The default name numbers the state one past the current count; with 2 states
                    // it ends in 3.
                    string def = "Trạng thái " + (v.Order.Count + 1);
                    yield return c.Text("tên trạng thái mới <" + def + ">", def, true);
                    string nm = c.R.None ? def : (c.R.Text ?? "").Trim();
                    yield return c.Key("đối tượng trong trạng thái mới [G giữ như trạng thái hiện hành / A ẩn hết / H hiện hết]", "G A H", "G");
                    // The first character of the key is uppercased and passed to VisNew, with no
                    // input meaning G.
                    char mode = c.R.None ? 'G' : c.R.Key.ToUpperInvariant()[0];
                    note = DynAuthor.VisNew(c.Ed, m, hold[0], nm, mode);
                    // The success note is used only when VisNew returns null.
                    note ??= "Trạng thái hiện hành: " + nm + " — BVHIDE / BVSHOW để ẩn / hiện đối tượng";
                    break;
                case "T":
                    // The default is the state after the current one, wrapping around. With states
                    // A, B, C and C current, ix 2 gives (2 + 1) % 3 = 0, so A. If the current
                    // state is not found, ix is -1 and the first state is offered.
                    int ix = v.Order.FindIndex(s => string.Equals(s, v.Cur, StringComparison.OrdinalIgnoreCase));
                    string nxt = v.Order[(ix + 1) % v.Order.Count];
                    yield return c.Text("trạng thái (" + string.Join(" / ", v.Order) + ") <" + nxt + ">", nxt, true);
                    string st = c.R.None ? nxt : (c.R.Text ?? "").Trim();
                    note = DynAuthor.VisCurrent(c.Ed, m, hold[0], st) ?? "Trạng thái hiện hành: " + st;
                    break;
                case "R":
                    yield return c.Text("tên mới cho trạng thái \"" + v.Cur + "\"", v.Cur, true);
                    // Rename and delete both end without a change when there is no input.
                    if (c.R.None) yield break;
                    note = DynAuthor.VisRename(c.Ed, m, hold[0], c.R.Text) ?? "Đã đổi tên trạng thái";
                    break;
                case "X":
                    yield return c.Text("trạng thái cần xóa (" + string.Join(" / ", v.Order) + ")", v.Cur, true);
                    if (c.R.None) yield break;
                    note = DynAuthor.VisDelete(c.Ed, m, hold[0], c.R.Text) ?? "Đã xóa trạng thái";
                    break;
                default:
                    // D and any other key list every state. The current one is marked, and each
                    // shows how many of All are in its visible set.
                    c.Report("Trạng thái hiển thị", string.Join("\n", v.Order.Select(s =>
                        (string.Equals(s, v.Cur, StringComparison.OrdinalIgnoreCase) ? "► " : "   ") + s + " — " + v.Sets[s].Count + " / " + v.All.Count + " đối tượng hiện")));
                    yield break;
            }
            // Shows the note, either returned by DynAuthor or filled in for success.
            c.Note(note);
        }

        /// <summary>BVHIDE / BVSHOW — thêm hoặc bớt đối tượng khỏi trạng thái hiện hành của tham số
        /// hiển thị đã chọn.</summary>
        private static IEnumerable<Ask> BVShowHide(ScriptCtx c, bool show)
        {
            var m = DynM(c); if (m == null) yield break;
            var hold = new string[1];
            foreach (var a in PickParamFlow(c, m, p => p.Kind == "Vis", "hiển thị", hold)) yield return a;
            if (hold[0] == null) yield break;
            yield return c.Select(show
                ? "chọn đối tượng cần HIỆN trong trạng thái hiện hành (đối tượng ẩn vẽ mờ) rồi Enter"
                : "chọn đối tượng cần ẨN trong trạng thái hiện hành rồi Enter");
            var sel = (c.R.Sel ?? new List<Entity>()).ToList();
            // An empty selection ends with no note and no change.
            if (sel.Count == 0) yield break;
            string? note = DynAuthor.VisShowHide(c.Ed, m, hold[0], sel, show);
            // The state name is read after VisShowHide, so the note names the state the change was
            // applied to.
            c.Note(note ?? (show ? "Đã hiện " : "Đã ẩn ") + sel.Count + " đối tượng trong trạng thái \"" + m.Vis[hold[0]].Cur + "\"");
        }

        #endregion

        #region Kiểm tra ngưỡng năng lượng QCVN 09:2017/BXD

        /// <summary>
        /// Binds the energy check command and its aliases to EnergyCmd.
        /// </summary>
        private static void RegEnergy()
        {
            Reg("NANGLUONG", "KIỂM TRA NĂNG LƯỢNG (QCVN 09:2017)", "NANGLUONG QCVN09 KTNL ENERGY", EnergyCmd);
        }
        #endregion
    }
}
