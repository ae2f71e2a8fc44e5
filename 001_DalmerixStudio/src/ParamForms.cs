/*
 * Shows a parameter dialog for three commands and writes the accepted values back into state
 * shared with the rest of the editor: the controller's wall and column option objects, its join
 * hatch settings, and the static wall-type settings. Ask chooses the form by command id. Each
 * branch fills the fields from the current values, calls SimpleForm.Ask, returns false when that
 * returns null, and otherwise clamps or filters each result before storing it. Ids without a
 * dialog return true at once.
 */
using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại tham số cho các lệnh hỏi tham số trước: vẽ tường, đặt cột, nối tường.
/// Trả false khi người dùng huỷ hộp thoại.
/// </summary>
public static class ParamForms
{
    static readonly CultureInfo PCI = CultureInfo.InvariantCulture;

    /// <summary>
    /// Index 0 of WallOpts.MatNames is replaced by the given "none" label and every other name has
    /// its first letter uppercased, so pick index i stays equal to material index i.
    /// </summary>
    static string[] MatChoices(string none) => WallOpts.MatNames.Select((n, i) => i == 0 ? none : (char.ToUpper(n[0]) + n[1..])).ToArray();

    public static bool Ask(EditController ctl, string id)
    {
        switch (id)
        {
            case "WALL":                                     // kiểu tường chọn từ danh sách
            {
                var o = ctl.Wall;
                var all = KtWallTypes.All(ctl.Ed.Doc);
                var items = new[] { Lang.T("(Tự do — theo các ô bên dưới)") }.Concat(all.Select(t =>
                    Lang.X(t.Name) + "  —  " + KtWallTypes.Fm(t.Total) + " mm")).ToArray();
                // Item 0 of the list is the free-form entry, so a type at list index k becomes
                // pick index k + 1. When no type matches, FindIndex gives -1 and cur becomes 0,
                // the free-form entry.
                int cur = all.FindIndex(t => string.Equals(t.Name, KtWallTypes.Current, StringComparison.OrdinalIgnoreCase)) + 1;
                // Stores the current type index and the auto-join flag in UiMem under "kt_wall_"
                // keys. These keys match the form id and field names passed to SimpleForm.Ask
                // below.
                TorvoLia.UiMem.Set("kt_wall_wtype", Math.Max(0, cur).ToString(PCI));
                TorvoLia.UiMem.Set("kt_wall_autojoin", KtWallTypes.AutoJoinOn ? "1" : "0");
                var r = SimpleForm.Ask("Vẽ tường (TU)", "kt_wall", new[]
                {
                    SimpleForm.Field.Pick("wtype", "Kiểu tường (KIEUTUONG)", Math.Max(0, cur), items),
                    SimpleForm.Field.Pick("autojoin", "Tự nối với tường chạm vào", KtWallTypes.AutoJoinOn ? 1 : 0,
                        new[] { "Không", "Có (cùng vật liệu: hợp; khác: cắt theo tường ưu tiên)" }),
                    SimpleForm.Field.Num("width", "Bề dày tường (mm)", o.Width),
                    SimpleForm.Field.Pick("just", "Vị trí so với đường vẽ", o.Just, new[] { "Tim - đối xứng", "Tường bên trái chiều vẽ", "Tường bên phải chiều vẽ" }),
                    SimpleForm.Field.Pick("mat", "Vật liệu (hatch)", o.Material, MatChoices("Không hatch")),
                    SimpleForm.Field.Num("gap", "Bước giấy / tỉ lệ mẫu (0 = theo tỉ lệ bản vẽ)", o.Gap),
                    SimpleForm.Field.Num("hangle", "Góc hatch so với WCS (độ)", Math.Round(o.Angle * 180 / Math.PI, 3)),
                    SimpleForm.Field.Pick("plaster", "Vẽ lớp vữa trát", o.Plaster > 0 ? 1 : 0, new[] { "Không", "Có" }),
                    SimpleForm.Field.Num("plasterthick", "Dày vữa mỗi bên (mm)", o.Plaster > 0 ? o.Plaster : 15),
                    SimpleForm.Field.Pick("plastersides", "Phía trát", o.PlasterSides, new[] { "Hai phía", "Bên trái chiều vẽ", "Bên phải chiều vẽ" }),
                    SimpleForm.Field.Text("floor", "Tầng (khối lượng)", o.Floor),
                    SimpleForm.Field.Num("height", "Chiều cao tường (mm, khối lượng)", o.Height),
                },
                "Chọn một kiểu tường thì bề dày / vật liệu / vữa lấy theo kiểu (sửa kiểu: KIEUTUONG). Đồng ý → bấm các điểm đường dẫn tường; C khép kín, U bỏ điểm, Enter kết thúc. Gõ ở dòng nhắc vẫn đổi được: K<kiểu>, D<dày>, J (căn), V<vữa>, M<vật liệu>, N (tự nối), F<tầng>, H<cao>.", "Vẽ tường");
                if (r == null) return false;
                int ti = r.I("wtype");
                KtWallTypes.AutoJoinOn = r.I("autojoin") == 1;
                // Width and height are accepted only when positive. Zero or a negative entry keeps
                // the previous value.
                double wd = r.N("width", o.Width); if (wd > 0) o.Width = wd;
                // Justification is clamped to 0..2, the three choices offered. Material is clamped
                // to the range of MatNames.
                o.Just = Math.Max(0, Math.Min(2, r.I("just")));
                o.Material = Math.Max(0, Math.Min(WallOpts.MatNames.Length - 1, r.I("mat")));
                // A negative gap becomes 0, which the field label describes as following the
                // drawing scale.
                o.Gap = Math.Max(0, r.N("gap", 0));
                // The form works in degrees and the option is stored in radians. For example, 45
                // becomes π/4 ≈ 0.785.
                o.Angle = r.N("hangle", 45) * Math.PI / 180.0;
                // The thickness is used only when "Có" is chosen. Choosing "Không" stores 0, which
                // is also how the form detects that plaster is off when it opens next time.
                o.Plaster = r.I("plaster") == 1 ? Math.Max(0, r.N("plasterthick", 15)) : 0;
                o.PlasterSides = Math.Max(0, Math.Min(2, r.I("plastersides")));
                // A blank floor entry keeps the previous floor name.
                string tg = r.S("floor").Trim(); if (tg.Length > 0) o.Floor = tg;
                double he = r.N("height", o.Height); if (he > 0) o.Height = he;
                // A pick of k ≥ 1 selects all[k - 1] and makes it the current type. Pick 0 clears
                // both, so width, material and plaster come from the fields above.
                if (ti >= 1 && ti <= all.Count) { o.Type = all[ti - 1]; KtWallTypes.Current = o.Type.Name; }
                else { o.Type = null; KtWallTypes.Current = ""; }
                return true;
            }
            case "COT":
            {
                var o = ctl.Column;
                var r = SimpleForm.Ask("Cột (COT)", "kt_column", new[]
                {
                    SimpleForm.Field.Pick("kind", "Loại cột", o.Round ? 1 : o.Rect ? 2 : 0, new[] { "Vuông", "Tròn", "Chữ nhật" }),
                    SimpleForm.Field.Num("size", "Cạnh / rộng / đường kính (mm)", o.Size),
                    SimpleForm.Field.Num("length", "Chiều dài (cột chữ nhật, mm)", o.Length),
                    SimpleForm.Field.Num("angle", "Góc xoay cột (độ)", Math.Round(o.Angle * 180 / Math.PI, 3)),
                    SimpleForm.Field.Pick("mat", "Vật liệu (tô)", o.Hatch ? o.Mat : 0, MatChoices("Không tô")),
                },
                "Đồng ý → bấm tâm từng cột, Enter kết thúc. Gõ ở dòng nhắc vẫn đổi được: R tròn / V vuông / C chữ nhật, K<cạnh>, L<dài>, A<góc>.", "Đặt cột");
                if (r == null) return false;
                int kd = r.I("kind");
                // Kind 0 (square) leaves both Round and Rect false.
                o.Round = kd == 1; o.Rect = kd == 2;
                double ks = r.N("size", o.Size); if (ks > 0) o.Size = ks;
                double kl = r.N("length", o.Length); if (kl > 0) o.Length = kl;
                o.Angle = r.N("angle", 0) * Math.PI / 180.0;
                int km = Math.Max(0, Math.Min(WallOpts.MatNames.Length - 1, r.I("mat")));
                // Choosing material 0 turns fill off but leaves Mat unchanged. The form shows 0
                // whenever Hatch is off, so the kept Mat is not displayed.
                o.Hatch = km > 0; if (km > 0) o.Mat = km;
                return true;
            }
            case "NTUONG":
            {
                var r = SimpleForm.Ask("Nối tường (NTUONG)", "kt_join", new[]
                {
                    SimpleForm.Field.Pick("mat", "Vật liệu hatch", ctl.JoinMat, MatChoices("Không hatch")),
                    SimpleForm.Field.Num("gap", "Bước giấy / tỉ lệ mẫu (0 = theo tỉ lệ bản vẽ)", ctl.JoinGap),
                    SimpleForm.Field.Num("hangle", "Góc hatch (độ)", Math.Round(ctl.JoinAngle * 180 / Math.PI, 3)),
                },
                "Đồng ý → chọn các tường cần nối (góc chữ L, tường đã liên kết cửa), Enter.", "Chọn tường");
                if (r == null) return false;
                // Material, gap and angle get the same clamping and degree-to-radian conversion as
                // the wall form.
                ctl.JoinMat = Math.Max(0, Math.Min(WallOpts.MatNames.Length - 1, r.I("mat")));
                ctl.JoinGap = Math.Max(0, r.N("gap", 0));
                ctl.JoinAngle = r.N("hangle", 45) * Math.PI / 180.0;
                return true;
            }
            // Ids without a parameter dialog go ahead without asking.
            default: return true;
        }
    }
}
