/*
 * Three interactive commands are written as iterators: each yield hands a prompt to the caller,
 * and the code after it checks the outcome before going on, so an empty answer usually ends the
 * command right there. AnnoSpotZ builds the 3D model once and places elevation marks at picked
 * points in a loop. SteelWeight works out a section area from typed sizes and turns it into mass
 * per metre and for a given length. Workset edits worksets through the project store, the model
 * view state and the shared central file. Sizes typed into SteelWeight are stored with SetMem, so
 * the next run offers them as defaults.
 */
using System.Globalization;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    /// <summary>Cao độ điểm trên Mặt bằng Tầng: kích điểm → độ cao sàn / dốc tại đó theo mô hình 3D (hoặc báo không có sàn nếu ngoài vùng tầng), ghi thành ký hiệu cao độ tại điểm. Lặp kích nhiều điểm; Enter để xong. R tính lại mọi ký hiệu.</summary>
    public static IEnumerable<Ask> AnnoSpotZ(ScriptCtx c)
    {
        // The R keyword is offered only at this first prompt. Prompts inside the loop accept
        // points only.
        yield return c.Point("điểm cần cao độ trên mặt bằng hoặc [R tính lại mọi ký hiệu]", keys: "R");
        if (c.R.None) yield break;
        if (c.R.Is("R"))
        {
            // Refreshing needs no model build here; the note reports the count that RefreshSpots
            // returns.
            int n = KtAnno5.RefreshSpots(c.Ed, null);
            c.Note("Tính lại " + n + " cao độ điểm theo mô hình 3D.");
            yield break;
        }
        KtLive3D m;
        // The model is built once, before the loop, so every later point reuses it. If the build
        // fails, the error is reported and no mark is placed.
        try { m = KtLive3D.BuildNoMep(c.Doc); }
        catch (Exception ex) { c.Note("Lỗi dựng mô hình 3D: " + ex.Message); yield break; }
        // Each pass reads only the last entry of rpts.
        var rpts = new List<XY> { c.R.P };
        while (true)
        {
            var pt = rpts[rpts.Count - 1];
            // A NaN elevation still gets a mark; only the note tells the user that no floor or
            // slope was found.
            double el = KtAnno5.SpotZ(m, pt.X, pt.Y);
            c.Ed.AddEntities(KtAnno5.Spot(c.Doc, pt.X, pt.Y, el, ScriptCmds.AnnoH(c.Doc)), "Cao độ điểm");
            c.Note("Cao độ điểm: " + (double.IsNaN(el) ? "không có sàn / dốc tại điểm (ngoài vùng tầng?)" : KtAnno5.ElevText(el)));
            // An empty answer ends the command. Any picked point is appended, and the loop repeats
            // with it.
            yield return c.Point("điểm tiếp theo (Enter = xong)");
            if (c.R.None) yield break;
            rpts.Add(c.R.P);
        }
    }

    /// <summary>Khối lượng thép hình: L (góc), H (hộp), U (chữ U) hoặc ống tròn — nhập kích thước, ra tiết diện, kg/m (tra bảng GOST nếu có) và kg theo chiều dài.</summary>
    public static IEnumerable<Ask> SteelWeight(ScriptCtx c, char kind)
    {
        // The area stays in mm² until the end, where it is divided by 100 for cm² and multiplied
        // for kg/m.
        double area = 0; // mm²
        string name = "";
        double tabKg = 0; // kg/m tra bảng
        string std = "";
        switch (kind)
        {
            case 'L':
            {
                yield return c.Number("cạnh a (mm)", c.Mem("La", 63));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double la = c.R.Num;
                c.SetMem("La", la);
                yield return c.Number("cạnh b (mm)", la);
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double lb = c.R.Num;
                double t0 = c.Mem("Lt", 5);
                // For equal legs where the remembered thickness gives 0 from SteelLKg, the default
                // thickness comes from the first SteelLTab row whose first value matches the leg.
                // The table is read in strides of three, and the second value of the row is used.
                // If no row matches, the remembered thickness stays.
                if (Eq(la, lb) && SteelLKg(la, t0) == 0)
                {
                    for (int j = 0; j < SteelLTab.Length; j += 3)
                        if (Eq(SteelLTab[j], la)) { t0 = SteelLTab[j + 1]; break; }
                }
                yield return c.Number("chiều dày t (mm)", t0);
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double lt = c.R.Num;
                c.SetMem("Lt", lt);
                // Two full legs minus the overlapping t×t square: 63×63×5 gives (63+63−5)×5 = 605
                // mm².
                area = (la + lb - lt) * lt;
                name = "L" + F(la) + "×" + F(lb) + "×" + F(lt);
                // Only equal-leg angles get a table lookup. Unequal ones always use the computed
                // weight and carry no standard label.
                if (Eq(la, lb))
                {
                    tabKg = SteelLKg(la, lt);
                    std = "GOST 8509-93";
                }
                break;
            }
            case 'H':
            {
                yield return c.Number("bề rộng B (mm)", c.Mem("Hb", 50));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double hb = c.R.Num;
                c.SetMem("Hb", hb);
                yield return c.Number("chiều cao H (mm)", c.Mem("Hh", 100));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double hh = c.R.Num;
                c.SetMem("Hh", hh);
                yield return c.Number("chiều dày t (mm)", c.Mem("Ht", 2));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double ht = c.R.Num;
                c.SetMem("Ht", ht);
                // Area along the wall: B=50, H=100, t=2 gives 2×2×(50+100−4) = 584 mm².
                area = 2 * ht * (hb + hh - 2 * ht);
                name = "hộp " + F(hb) + "×" + F(hh) + "×" + F(ht);
                break;
            }
            case 'U':
            {
                yield return c.Number("chiều cao h (mm)", c.Mem("Uh", 100));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double uh = c.R.Num;
                c.SetMem("Uh", uh);
                // All SteelUTab entries whose second item matches the height; one height can have
                // several flange widths.
                var rows = SteelUTab.Where(r => Eq(r.Item2, uh)).ToList();
                // Default width: the remembered width when no row has this height, or when it
                // matches one of the rows; otherwise the first matching row's width.
                double b0 = rows.Count == 0 ? c.Mem("Ub", 46) : rows.Any(r => Eq(r.Item3, c.Mem("Ub", 0))) ? c.Mem("Ub", 0) : rows[0].Item3;
                yield return c.Number("bề rộng cánh b (mm)", b0);
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double ub = c.R.Num;
                c.SetMem("Ub", ub);
                // When nothing matches, the default tuple has a null Item1, which the code below
                // treats as "no table row".
                var row = rows.FirstOrDefault(r => Eq(r.Item3, ub));
                // The matched row's thickness is offered when the width matched; otherwise the
                // remembered value is offered.
                yield return c.Number("dày bụng tw (mm)", row.Item1 != null ? row.Item4 : c.Mem("Uw", 4.5));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double tw = c.R.Num;
                c.SetMem("Uw", tw);
                yield return c.Number("dày cánh tf (mm)", row.Item1 != null ? row.Item5 : c.Mem("Uf", 7.6));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double tf = c.R.Num;
                c.SetMem("Uf", tf);
                // Full-height web plus two flanges beyond it: h=100, b=46, tw=4.5, tf=7.6 gives
                // 450 + 2×7.6×41.5 = 1080.8 mm².
                area = uh * tw + 2 * tf * (ub - tw);
                name = "U" + F(uh) + "×" + F(ub) + "×" + F(tw) + "×" + F(tf);
                // The tabulated mass is used only when both thicknesses equal the row's. If the
                // height is in the table but the sizes differ, only the label is set, so the
                // message says the weight was computed from the sizes.
                if (row.Item1 != null && Eq(row.Item4, tw) && Eq(row.Item5, tf))
                {
                    tabKg = row.Item6;
                    std = "GOST 8240-97, U" + row.Item1;
                }
                else if (rows.Count > 0) std = "GOST 8240-97";
                break;
            }
            default:
            {
                yield return c.Number("đường kính ngoài D (mm)", c.Mem("Od", 60));
                if (c.R.None || !(c.R.Num > 0)) yield break;
                double od = c.R.Num;
                c.SetMem("Od", od);
                yield return c.Number("chiều dày t (mm)", c.Mem("Ot", 3));
                // A thickness above half the diameter would give a negative bore, so the command
                // stops.
                if (c.R.None || !(c.R.Num > 0) || c.R.Num * 2 > od) yield break;
                double ot = c.R.Num;
                c.SetMem("Ot", ot);
                // Ring area π·t·(D−t), the same as π/4·(D²−(D−2t)²). D=60, t=3 gives π×3×57 ≈
                // 537.2 mm².
                area = Math.PI * ot * (od - ot);
                name = "ống Ø" + F(od) + "×" + F(ot);
                break;
            }
        }
        // kg/m is mm² × 0.00785, so 605 mm² gives 4.749 kg/m. When a table value exists, it
        // replaces this figure in the length total, but the computed figure is still shown.
        double kgCalc = area * 0.00785;
        double kgM = tabKg > 0 ? tabKg : kgCalc;
        yield return c.Number("chiều dài (m) — Enter = 1 m", c.Mem("L", 1));
        // An empty answer means 1 m. A zero or negative length is not saved and drops the length
        // part of the message.
        double len = c.R.None ? 1 : c.R.Num;
        if (len > 0) c.SetMem("L", len);
        // Invariant culture keeps a decimal point in the numbers whatever the system locale is.
        var ci = CultureInfo.InvariantCulture;
        var msg = tabKg > 0
            ? "Thép " + name + " (" + std + "): " + tabKg.ToString("0.00", ci) + " kg/m tra bảng (theo kích thước, chưa kể góc lượn: " + (area / 100).ToString("0.00", ci) + " cm², " + kgCalc.ToString("0.000", ci) + " kg/m)"
            : "Thép " + name + ": tiết diện " + (area / 100).ToString("0.00", ci) + " cm², " + kgCalc.ToString("0.000", ci) + " kg/m" + (std.Length > 0 ? " (không có trong bảng " + std + " — tính theo kích thước)" : "");
        msg += len > 0 ? " — dài " + F(len) + " m: " + (kgM * len).ToString("0.00", ci) + " kg" : "";
        c.Note(msg);
    }

    /// <summary>Nhóm làm việc: thêm nhóm, đặt hiện hành, ẩn / hiện trong khung nhìn hoặc riêng khung nhìn Layout, gán đối tượng, giữ / trả quyền sửa với tệp trung tâm, danh sách.</summary>
    public static IEnumerable<Ask> Workset(ScriptCtx c)
    {
        var proj = KcCad.Load(c.Doc, null);
        var view = KtModelVis.View(c.Doc);
        var team = KtTeam.Info(c.Doc);
        // "Chung" is always first in the list. Distinct drops a second copy if the project also
        // lists it.
        var names = new[] { "Chung" }.Concat(KtModelVis.Worksets(proj).Select(w => w.Name)).Distinct().ToList();
        // An empty or unknown ActiveWs falls back to "Chung". The H branch stores "" for "Chung",
        // so both forms map back to it.
        var cur = view.ActiveWs.Length > 0 && names.Contains(view.ActiveWs) ? view.ActiveWs : "Chung";
        yield return c.Key("NHÓM LÀM VIỆC (hiện hành: " + cur + ") [N thêm nhóm / H đặt hiện hành / A ẩn-hiện trong khung nhìn / K ẩn-hiện riêng khung nhìn Layout / D gán đối tượng / G giữ quyền sửa / T trả quyền / ? danh sách] <?>", "N H A D G T K ?", "?");
        if (c.R.None) yield break;
        // A missing key is treated as the list request.
        var key = c.R.Key ?? "?";
        if (key == "K")
        {
            yield return c.Select("chọn khung nhìn Layout (ở không gian giấy) rồi Enter");
            if (c.R.None || c.R.Sel == null) yield break;
            var vps = c.R.Sel.OfType<Viewport>().ToList();
            if (vps.Count == 0)
            {
                c.Note("Không có khung nhìn Layout nào trong tập chọn (vào Layout, PSPACE, chọn khung nhìn).");
                yield break;
            }
            // The toggle starts from the first selected viewport's own view state, or else from a
            // copy of the model view, so the model's state is left unchanged.
            var vpView = KtModelVis.ViewOf(vps[0]) ?? view.Clone();
            yield return c.Text("nhóm ẩn / hiện trong khung nhìn (gõ - = bỏ riêng, theo Mô hình) <" + cur + ">", cur, true);
            // "-" clears the override on every selected viewport by passing null.
            if ((c.R.Text ?? "").Trim() == "-")
            {
                KtModelVis.SetViewportView(c.Ed, vps, null, "Khung nhìn theo Mô hình");
                c.Note(vps.Count + " khung nhìn theo trạng thái của Mô hình.");
                yield break;
            }
            var vws = c.R.None ? cur : Match(names, c.R.Text);
            if (vws == null)
            {
                c.Note("Không có nhóm \"" + c.R.Text + "\".");
                yield break;
            }
            // WsHidden returning true means the workset is hidden now, so the toggle shows it. The
            // name is removed from the opposite list first, so it never sits in both.
            bool vShow = KtModelVis.WsHidden(proj, vpView, vws);
            if (vShow) { vpView.WsHide.Remove(vws); vpView.WsShow.Add(vws); }
            else { vpView.WsShow.Remove(vws); vpView.WsHide.Add(vws); }
            KtModelVis.SetViewportView(c.Ed, vps, vpView, (vShow ? "Hiện" : "Ẩn") + " nhóm " + vws + " ở khung nhìn Layout");
            // The model view state is reported separately, because changing a viewport does not
            // touch it.
            c.Note(vps.Count + " khung nhìn Layout: " + (vShow ? "hiện" : "ẩn") + " nhóm làm việc \"" + vws + "\" (riêng — Mô hình " + (KtModelVis.WsHidden(proj, view, vws) ? "đang ẩn" : "vẫn hiện") + " nhóm này).");
            yield break;
        }
        if (key == "N")
        {
            yield return c.Text("tên nhóm làm việc mới (vd. Kiến trúc, Kết cấu, Nội thất)", null, true);
            // Clean is applied before the emptiness check, so a name that cleans down to nothing
            // ends the command.
            var newName = KtModelVis.Clean(c.R.Text);
            if (c.R.None || newName.Length == 0) yield break;
            // Matching against the existing names rejects duplicates.
            if (Match(names, newName) != null)
            {
                c.Note("Đã có nhóm \"" + newName + "\".");
                yield break;
            }
            var pr = KcCad.Open(c.Ed);
            // The "Chung" entry keeps its existing value, or is created as "1", so the store lists
            // it alongside the new workset.
            pr.S["dcWS:Chung"] = pr.S.TryGetValue("dcWS:Chung", out var old) ? old : "1";
            pr.S["dcWS:" + newName] = "1";
            KcCad.Save(c.Ed, pr);
            c.Note("Đã thêm nhóm làm việc \"" + newName + "\" (" + (names.Count + 1) + " nhóm). NHOMLV H đặt hiện hành — đối tượng vẽ mới vào nhóm hiện hành; NHOMLV D gán đối tượng có sẵn.");
            yield break;
        }
        if (key == "?")
        {
            var lines = new List<string>();
            var counts = new Dictionary<string, int>();
            // Only Taggable model-space entities are counted, keyed by the workset WsOf returns.
            foreach (Entity ent in c.Doc.ModelSpace.Entities)
            {
                if (!KtModelVis.Taggable(c.Doc, ent)) continue;
                var ew = KtModelVis.WsOf(c.Doc, ent);
                counts[ew] = counts.TryGetValue(ew, out var cn) ? cn + 1 : 1;
            }
            // Owners are read only when team info exists and the central file is reachable.
            // Otherwise the map is empty and no holder is shown.
            var owners = team != null && File.Exists(team.Central) ? KtTeam.ReadWsOwners(team.Central) : new Dictionary<string, string>();
            foreach (var w in names)
                lines.Add((w == cur ? "▶ " : "  ") + w + " — " + (counts.TryGetValue(w, out var wn) ? wn : 0) + " đối tượng" + (KtModelVis.WsHidden(proj, view, w) ? ", ẨN trong khung nhìn" : "") + (owners.TryGetValue(w, out var who) ? ", " + (team != null && who == team.User ? "anh đang giữ" : who + " đang giữ") : ""));
            // True when no workset besides "Chung" exists.
            if (names.Count == 1) lines.Add("(chưa có nhóm nào ngoài \"Chung\" — NHOMLV N để thêm)");
            c.Report("Nhóm làm việc", string.Join("\n", lines));
            yield break;
        }
        if (key == "D")
        {
            yield return c.Select("chọn đối tượng gán vào nhóm làm việc rồi Enter");
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            var sel = c.R.Sel.ToList();
            yield return c.Text("vào nhóm <" + cur + ">", cur, true);
            var dws = c.R.None ? cur : Match(names, c.R.Text);
            if (dws == null)
            {
                c.Note("Không có nhóm \"" + c.R.Text + "\" (NHOMLV N để thêm).");
                yield break;
            }
            // The selection is expanded by WithMembers before tagging. The count reported is the
            // one SetTag returns.
            var members = KtModelVis.WithMembers(c.Doc, sel);
            // Assigning to "Chung" passes null instead of a workset list.
            int tagged = KtModelVis.SetTag(c.Ed, members, "LORLEFEN_WS", dws == "Chung" ? null : new[] { dws }, "Gán nhóm làm việc " + dws);
            c.Note("Đã gán " + tagged + " đối tượng (cả phần phụ của tường / cửa) vào nhóm \"" + dws + "\".");
            yield break;
        }
        // One shared prompt serves H, A, G and any other key that reaches this point, which is T.
        yield return c.Text((key == "H" ? "nhóm hiện hành" : key == "A" ? "nhóm ẩn / hiện" : key == "G" ? "giữ quyền nhóm" : "trả quyền nhóm") + " <" + cur + ">", cur, true);
        var ws = c.R.None ? cur : Match(names, c.R.Text);
        if (ws == null)
        {
            c.Note("Không có nhóm \"" + c.R.Text + "\".");
            yield break;
        }
        if (key == "H")
        {
            // "Chung" is stored as "", matching the fallback when cur is read back.
            view.ActiveWs = ws == "Chung" ? "" : ws;
            KtModelVis.SetView(c.Ed, view, "Nhóm làm việc hiện hành " + ws);
            c.Note("Nhóm làm việc hiện hành: " + ws + " — đối tượng vẽ mới vào nhóm này.");
            yield break;
        }
        if (key == "A")
        {
            // The same toggle as for viewports, applied to the model view state.
            bool show = KtModelVis.WsHidden(proj, view, ws);
            if (show) { view.WsHide.Remove(ws); view.WsShow.Add(ws); }
            else { view.WsShow.Remove(ws); view.WsHide.Add(ws); }
            KtModelVis.SetView(c.Ed, view, (show ? "Hiện" : "Ẩn") + " nhóm làm việc " + ws);
            c.Note((show ? "Hiện" : "Ẩn") + " nhóm làm việc \"" + ws + "\" trong khung nhìn (mặt bằng, Layout, khung 3D).");
            yield break;
        }
        // Taking and releasing need team info and a reachable central file. These checks come
        // after H and A, so those two work without the central file.
        if (team == null)
        {
            c.Note("Giữ / trả quyền nhóm chỉ có ở bản sao cục bộ của tệp trung tâm (TTTAO / TTBANSAO).");
            yield break;
        }
        if (!File.Exists(team.Central))
        {
            c.Note("Không tới được tệp trung tâm (làm ngoại tuyến) — chưa giữ / trả quyền được. Máy Windows / Mac khác đường dẫn: gõ ANHXA.");
            yield break;
        }
        if (key == "G")
        {
            // A non-null result from TakeWs is shown as is; null shows the confirmation.
            var err = KtTeam.TakeWs(team.Central, team.User, ws, c.Doc);
            c.Note(err ?? "Anh đang GIỮ nhóm làm việc \"" + ws + "\" — người khác không sửa được đối tượng của nhóm tới khi anh đồng bộ / trả.");
            yield break;
        }
        // A false result from ReleaseWs is reported as the workset not being held by this user.
        c.Note(KtTeam.ReleaseWs(team.Central, team.User, ws) ? "Đã trả quyền nhóm \"" + ws + "\"." : "Anh không giữ nhóm \"" + ws + "\".");
    }

    private struct Locus
    {
        public double X;
        public double Y;
        public double Dx;
        public double Dy;
        public double R;
    }
}
