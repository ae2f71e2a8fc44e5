/*
 * Drives two interactive commands that edit design phases and design-option sets kept in the
 * drawing's project data, along with the view settings that KtModelVis stores. Each command reads
 * its data once, asks for a key, and then walks a chain of yield-returned prompts, checking c.R
 * after each one and stopping on cancel. Project data changes go through KcCad.Open followed by
 * KcCad.Save. View changes go through KtModelVis.SetView or SetViewportView, each with an undo
 * label.
 */
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// GIAIDOAN / PHUONGAN: giai đoạn và phương án thiết kế của mô hình (trạng thái trong KtModelVis).
public static partial class ScriptCmds
{
    /// <summary>Bộ lọc giai đoạn theo số 1..6.</summary>
    static readonly string[] PhaseFilters = { "TAT_CA", "MOI", "TRUOC", "TRUOC_MOI", "PHADO", "SAU" };
    /// <summary>
    /// Parallel to PhaseFilters: the same index names the same filter, so both arrays must keep the
    /// same length and order, because the menu and the final note look names up by position.
    /// </summary>
    static readonly string[] PhaseFilterNames = { "Hiện tất cả", "Chỉ mới", "Chỉ giai đoạn trước", "Trước + mới", "Phá dỡ + mới", "Hoàn thiện" };

    /// <summary>
    /// Maps a menu key to a filter code: "3" gives "TRUOC". Non-numeric keys, or numbers outside
    /// 1..Length, give null, which ends the filter step without applying anything.
    /// </summary>
    static string FilterOf(string key) => int.TryParse(key, out int n) && n >= 1 && n <= PhaseFilters.Length ? PhaseFilters[n - 1] : null;
    /// <summary>
    /// Numbers entries from 1 so they match FilterOf, for example "[1 Hiện tất cả / 2 Chỉ mới /
    /// …]".
    /// </summary>
    static string FilterMenu => "[" + string.Join(" / ", PhaseFilterNames.Select((n, i) => (i + 1) + " " + n)) + "]";

    /// <summary>
    /// X, L and K share one pipeline. K first picks Layout viewports and starts from the first
    /// viewport's view. The phase is asked for X or K, the filter for L or K, and the result goes
    /// to the viewports for K or to the model view otherwise.
    /// </summary>
    static IEnumerable<Ask> PhaseCmd(ScriptCtx c)
    {
        // Phases and view are snapshots taken before any prompt, and every later step works on
        // these copies.
        var phases = KtModelVis.Phases(KcCad.Load(c.Doc));
        var view = KtModelVis.View(c.Doc);
        yield return c.Key("GIAI ĐOẠN (" + (phases.Count == 0 ? "chưa có" : string.Join(" → ", phases)) + ") [C tạo / X giai đoạn khung nhìn / L lọc / K khung nhìn Layout / ? danh sách] <?>", "C X L K ?", "?");
        if (c.R.None) yield break;
        var key = c.R.Key ?? "?";
        // The pattern falls back to the hint when Describe returns null as well as when it returns
        // an empty string.
        if (key == "?") { c.Report("Giai đoạn", KtModelVis.Describe(c.Doc) is { Length: > 0 } d ? d : "Chưa có giai đoạn — GIAIDOAN C."); yield break; }
        if (key == "C")
        {
            var pr = KcCad.Open(c.Ed);
            if (phases.Count == 0) KtModelVis.SetPhases(pr, new[] { "Hiện trạng", "Xây mới" });   // đối tượng có sẵn thành hiện trạng
            else
            {
                // Default name counts up from the current list: with 2 phases it suggests "Giai
                // đoạn 3".
                yield return c.Text("tên giai đoạn mới", "Giai đoạn " + (phases.Count + 1), true);
                var nm = KtModelVis.Clean(c.R.Text);
                // On a cancel, a name that Clean makes empty, or an exact duplicate, pr was opened
                // but is never saved, so nothing changes.
                if (c.R.None || nm.Length == 0 || phases.Contains(nm)) { c.Note("Tên giai đoạn trống hoặc đã có."); yield break; }
                KtModelVis.SetPhases(pr, phases.Append(nm));
            }
            KcCad.Save(c.Ed, pr);
            view.Phase = "";                                                   // khung nhìn theo giai đoạn mới nhất
            KtModelVis.SetView(c.Ed, view, "Tạo giai đoạn");
            // Reloads the project data so the note shows the phase list as saved.
            c.Note("Giai đoạn: " + string.Join(" → ", KtModelVis.Phases(KcCad.Load(c.Doc))) + " (khung nhìn: mới nhất).");
            yield break;
        }
        // Every remaining key needs at least one phase, because phases[^1] and the phase lookup in
        // the final note index into the list.
        if (phases.Count == 0) { c.Note("Chưa có giai đoạn — GIAIDOAN C."); yield break; }
        List<Viewport> vps = null;
        if (key == "K")
        {
            yield return c.Select("chọn khung nhìn Layout rồi Enter");
            if (c.R.None || c.R.Sel == null) yield break;
            vps = c.R.Sel.OfType<Viewport>().ToList();
            if (vps.Count == 0) { c.Note("Không có khung nhìn Layout nào trong tập chọn."); yield break; }
            // With no view stored on the viewport, a Clone of the model view is used, so edits for
            // K do not touch the view object read at the start.
            view = KtModelVis.ViewOf(vps[0]) ?? view.Clone();
        }
        if (key == "X" || key == "K")
        {
            // Defaults to the newest phase. Match resolves the typed text against the list, and
            // null ends the command with a note.
            yield return c.Text("giai đoạn khung nhìn [" + string.Join(" / ", phases) + "]", phases[^1], true);
            var ph = Match(phases, c.R.Text);
            if (ph == null) { c.Note("Không có giai đoạn \"" + c.R.Text + "\"."); yield break; }
            view.Phase = ph;
        }
        if (key == "L" || key == "K")
        {
            // Default is the current filter's 1-based position. An unknown filter gives IndexOf −1
            // and a default of "0", which is not among the offered keys.
            yield return c.Key("lọc " + FilterMenu, "1 2 3 4 5 6", (Array.IndexOf(PhaseFilters, view.Filter) + 1).ToString());
            // Cancel keeps the current filter and still applies the phase chosen earlier for K;
            // only an unrecognised key aborts.
            var f = c.R.None ? view.Filter : FilterOf(c.R.Key);
            if (f == null) yield break;
            view.Filter = f;
        }
        // K writes the same view into every selected viewport; X and L update the model view.
        if (vps != null) KtModelVis.SetViewportView(c.Ed, vps, view, "Giai đoạn khung nhìn Layout");
        else KtModelVis.SetView(c.Ed, view, "Giai đoạn khung nhìn");
        // Math.Max maps an unknown filter code (IndexOf −1) to the first name instead of indexing
        // out of range.
        c.Note("Khung nhìn " + (vps != null ? "Layout" : "Mô hình") + ": giai đoạn " + phases[KtModelVis.ViewPhase(phases, view)]
            + ", lọc " + PhaseFilterNames[Math.Max(0, Array.IndexOf(PhaseFilters, view.Filter))] + ".");
    }

    /// <summary>
    /// N creates a set. G, X, S and K all choose a set and then an option, and differ only in what
    /// they do with that pair.
    /// </summary>
    static IEnumerable<Ask> OptionCmd(ScriptCtx c)
    {
        var sets = KtModelVis.OptSets(KcCad.Load(c.Doc));
        yield return c.Key("PHƯƠNG ÁN (" + sets.Count + " bộ) [N bộ mới / G gán đối tượng / X xem / S sửa trong phương án / K chấp nhận / ? danh sách] <?>", "N G X S K ?", "?");
        if (c.R.None) yield break;
        var key = c.R.Key ?? "?";
        if (key == "?") { c.Report("Phương án", sets.Count == 0 ? "Chưa có bộ phương án — PHUONGAN N." : string.Join("\n", sets.Select(s => s.Name + ": " + string.Join(", ", s.Opts) + " (chính " + s.Primary + ")"))); yield break; }
        if (key == "N")
        {
            yield return c.Text("tên bộ phương án", "Bộ " + (sets.Count + 1), true);
            var nm = KtModelVis.Clean(c.R.Text);
            if (c.R.None || nm.Length == 0 || SetByName(sets, nm) != null) { c.Note("Tên bộ trống hoặc đã có."); yield break; }
            yield return c.Text("các phương án, cách nhau bằng ; (phương án đầu là chính)", "PA A;PA B", true);
            // Splits on ';', cleans each part, then drops empty parts and duplicates while keeping
            // first-seen order, so the first distinct entry stays first.
            var opts = (c.R.Text ?? "").Split(';').Select(KtModelVis.Clean).Where(s => s.Length > 0).Distinct().ToList();
            if (opts.Count < 2) { c.Note("Cần ít nhất 2 phương án."); yield break; }
            var pr = KcCad.Open(c.Ed);
            // Saves the first option ahead of the whole list: options A and B are stored as
            // "A;A;B". The prompt names that first option as the main one.
            pr.S["dcOPT:" + nm] = string.Join(";", opts.Prepend(opts[0]));
            KcCad.Save(c.Ed, pr);
            c.Note("Bộ phương án \"" + nm + "\": " + string.Join(", ", opts) + " (chính " + opts[0] + ").");
            yield break;
        }
        if (sets.Count == 0) { c.Note("Chưa có bộ phương án — PHUONGAN N."); yield break; }
        List<Entity> sel = null;
        if (key == "G")
        {
            yield return c.Select("chọn đối tượng gán vào phương án rồi Enter");
            // Only G selects objects, and it does so before the set is asked, so sel is null for
            // every other key.
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            sel = c.R.Sel.ToList();
        }
        yield return c.Text("bộ phương án [" + string.Join(" / ", sets.Select(s => s.Name)) + "]", sets[0].Name, true);
        var set = SetByName(sets, c.R.Text);
        if (set == null) { c.Note("Không có bộ \"" + c.R.Text + "\"."); yield break; }
        var view = KtModelVis.View(c.Doc);
        // Prompt and default depend on the key: K defaults to "C" (keep the main option), S
        // defaults to empty (leave editing), and G and X default to the set's primary.
        yield return c.Text(key == "K" ? "giữ phương án [C chính / tên]" : key == "S" ? "sửa trong phương án (trống = thoát)" : "phương án [" + string.Join(" / ", set.Opts) + "]",
            key == "K" ? "C" : key == "S" ? "" : set.Primary, true);
        var txt = (c.R.Text ?? "").Trim();
        if (key == "S" && txt.Length == 0)
        {
            view.EditOpt = ""; KtModelVis.SetView(c.Ed, view, "Thôi sửa phương án");
            c.Note("Thôi sửa phương án — đối tượng vẽ mới vào mô hình chính."); yield break;
        }
        // For K, empty text or "C" in any case picks the primary. Every other case must match one
        // of the set's options.
        var opt = key == "K" && (txt.Length == 0 || txt.Equals("C", StringComparison.OrdinalIgnoreCase)) ? set.Primary : Match(set.Opts, txt);
        if (opt == null) { c.Note("Không có phương án \"" + txt + "\" trong bộ " + set.Name + "."); yield break; }
        switch (key)
        {
            case "G":
            {
                // Tags the selection as expanded by WithMembers, under app OptApp, with the set
                // name followed by the option. The count SetTag returns is the number reported.
                int n = KtModelVis.SetTag(c.Ed, KtModelVis.WithMembers(c.Doc, sel), KtModelVis.OptApp, new[] { set.Name, opt }, "Gán phương án " + opt);
                c.Note("Đã gán " + n + " đối tượng vào " + set.Name + " / " + opt + (opt == set.Primary ? " (chính)." : " — ẩn khi khung nhìn xem phương án khác."));
                break;
            }
            case "X": view.Opt[set.Name] = opt; KtModelVis.SetView(c.Ed, view, "Xem phương án " + opt); c.Note("Khung nhìn xem " + set.Name + " / " + opt + "."); break;
            case "S": view.EditOpt = set.Name + ";" + opt; KtModelVis.SetView(c.Ed, view, "Sửa phương án " + opt); c.Note("Sửa trong " + set.Name + " / " + opt + "."); break;
            default:
            {
                // chấp nhận: xóa đối tượng của các phương án khác, phương án giữ lại vào mô hình chính, bỏ bộ
                var mine = c.Doc.ModelSpace.Entities.Where(e => Kx.Values(e, KtModelVis.OptApp).OfType<string>().FirstOrDefault() == set.Name).ToList();
                // Members are objects whose first OptApp string is the set name. Any member whose
                // second string differs from the kept option, or is missing, is deleted.
                var drop = mine.Where(e => Kx.Values(e, KtModelVis.OptApp).OfType<string>().Skip(1).FirstOrDefault() != opt).ToList();
                // Begin/End group the delete, tag removal, set removal and view update into one
                // undo step. The finally block closes the group even if a step throws.
                c.Ed.Begin("Chấp nhận phương án " + opt);
                try
                {
                    c.Ed.Delete(drop);
                    var keep = mine.Except(drop).ToList();
                    // Kept objects lose their OptApp data, so option views no longer hide them.
                    if (keep.Count > 0) c.Ed.EditProps(keep, e => Kx.Remove(e, KtModelVis.OptApp), "Vào mô hình chính");
                    var pr = KcCad.Open(c.Ed); pr.S.Remove("dcOPT:" + set.Name); KcCad.Save(c.Ed, pr);
                    // EditOpt has the form "set;option", so edit mode is left only when it was
                    // editing inside the accepted set.
                    view.Opt.Remove(set.Name); if (view.EditOpt.StartsWith(set.Name + ";")) view.EditOpt = "";
                    KtModelVis.SetView(c.Ed, view, "Chấp nhận phương án " + opt);
                }
                finally { c.Ed.End(); }
                c.Note("Chấp nhận " + set.Name + " / " + opt + ": xóa " + drop.Count + " đối tượng của phương án khác, bỏ bộ phương án.");
                break;
            }
        }
    }
}
