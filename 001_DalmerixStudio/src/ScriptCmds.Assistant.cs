using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

/// <summary>
/// Scriptable commands registered with the command bar. Each is enumerable: it uses
/// <c>yield return c.Point("…")</c> (or <c>Select</c>) to prompt for picks or typed input and then
/// <c>yield break</c>.
/// </summary>
public static partial class ScriptCmds
{
    static IEnumerable<Ask> GallebexKeyCmd(ScriptCtx c)
    {
        if (GallebexKeyHook != null) { c.Later(GallebexKeyHook); yield break; }
        c.Note(AssistantGallebex.Ready ? "Đã có khóa API Gallebex (biến ANTHROPIC_API_KEY)."
                                     : "Đặt khóa API Gallebex bằng biến môi trường ANTHROPIC_API_KEY (bản này không có hộp nhập).");
    }

    /// <summary>The TRỢ LÝ button appears once Gallebex has planned the sentence behind an
    /// Assistant dead end; pressing it runs that plan (asking where needed).</summary>
    internal static Def GallebexDef(AssistantGallebex.Reply r)
    {
        if (r == null || r.Error != null) return null;
        if (r.Mode == "rule") return new Def { Id = "TROLY", Label = "TRỢ LÝ", Run = ctx => GallebexRule(ctx, r) };
        if (r.Mode == "keys") return new Def { Id = "TROLY", Label = "TRỢ LÝ", Run = ctx => GallebexKeys(ctx, r) };
        return null;
    }

    static IEnumerable<Ask> GallebexRule(ScriptCtx c, AssistantGallebex.Reply r)
    {
        c.Note("Gallebex: " + r.Explanation + " → \"" + r.Sentence + "\"");
        // The plan is run again through the local parser as if typed, so the same asking and
        // selection handling applies.
        foreach (var a in AssistRun(c, r.Sentence, gallebex: false)) yield return a;
    }

    static IEnumerable<Ask> GallebexKeys(ScriptCtx c, AssistantGallebex.Reply r)
    {
        if (r.NeedSel && c.Ed.Selection.Count == 0)
        {
            yield return c.Select("chọn đối tượng cho \"" + r.Explanation + "\" rồi Enter");
            // Esc, an empty pick or an empty selection all end the command without posting
            // anything.
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) { c.Note("Chưa chọn đối tượng — thôi."); yield break; }
            c.SetSelection(c.R.Sel);
        }
        var tok = new System.Collections.Generic.List<string>();
        foreach (var step in r.Steps)
        {
            var m = AssistantGallebex.Pick.Match(step ?? "");
            // Steps that are not point picks pass through verbatim, a null step becoming an empty
            // token.
            if (!m.Success) { tok.Add(step ?? ""); continue; }        // plain prompt text
            yield return c.Point(string.IsNullOrWhiteSpace(m.Groups[1].Value) ? "bấm điểm" : m.Groups[1].Value);
            if (c.R.None) { c.Note("Thôi."); yield break; }
            // Picked points go in as "#*x,y" with invariant culture and up to six decimals, so a
            // comma decimal separator in the user's locale cannot break the coordinate pair.
            tok.Add("#*" + c.R.X.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                    + "," + c.R.Y.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
        }
        c.Note("Gallebex: " + r.Explanation);
        // Tokens are posted only after every pick has been answered; cancelling midway posts none.
        c.C.PostInput(tok);
    }

    internal static IEnumerable<Ask> AssistRun(ScriptCtx c, string text, bool gallebex = true)
    {
        const string examples = "Ví dụ: \"vẽ tròn bán kính 500 tại 100,100\" · \"vẽ đường từ 0,0 đến 5000,0\" · \"vẽ hình chữ nhật 4x6m\" · \"vẽ tường dày 220 từ 0,0 đến 6000,0 đến 6000,4000\" · \"dời sang phải 1m\" · \"chép lên 3000 thành 3 bản\" · \"xoay 90 độ\" · \"phóng to gấp 2\" · \"lật ngang\" · \"xóa hết chữ trên lớp 0\" · \"chọn tất cả cửa\" · \"đếm cửa\" · \"diện tích phòng khách\" · \"tắt lớp trục\" · \"đưa sang lớp KT-TUONG\" · \"xem hết\" · \"hoàn tác 2 bước\" · \"soát lỗi bản vẽ\" · \"dàn trang kiến trúc\".";
        var p = Assistant.Parse(text, c.Ed);
        if (p.Inputs == null && p.Direct == null)
        {
            // Gallebex is only consulted for real misses, never for the help text, and never when
            // called back from GallebexRule with gallebex false, so a planned sentence that still
            // fails cannot loop back into another Gallebex request.
            if (p.Desc != examples && gallebex && AskGallebex(c, text)) yield break;
            // Too long to crowd the command bar — show it in the report window with the
            // project's "·" turned into line breaks so it still reads as a list.
            if (p.Desc == examples)
            {
                c.Report("Trợ lý lệnh bằng lời", examples.Replace(" · ", "\n"));
                c.Note("Trợ lý: xem ví dụ trong cửa sổ");
            }
            else c.Note(p.Desc + (p.Suggest != null && p.Suggest.Count > 0
                ? " Có phải: " + string.Join(" · ", p.Suggest) + "?"
                : " Gõ \"giúp\" để xem ví dụ."));
            yield break;
        }
        c.Note("Trợ lý hiểu: " + p.Desc);
        if (p.NeedSel && c.Ed.Selection.Count == 0)
        {
            yield return c.Select("chọn đối tượng cho \"" + p.Desc + "\" rồi Enter");
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) { c.Note("Chưa chọn đối tượng — thôi."); yield break; }
            // The selection has to be set before the centre below is measured, otherwise "@sel"
            // would come from the old, empty selection.
            c.SetSelection(c.R.Sel);                      // so @sel below = this selection
        }
        var vals = new Dictionary<string, double[]>();
        if (c.Ed.Selection.Count > 0)
        {   // current selection's centre — targets "nằm cạnh nó / cách nó …" read from it
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (var pr in c.PrimsOf(c.Ed.Selection.ToList()))
                if (!(pr.Bx1 < pr.Bx0)) { x0 = Math.Min(x0, pr.Bx0); y0 = Math.Min(y0, pr.By0); x1 = Math.Max(x1, pr.Bx1); y1 = Math.Max(y1, pr.By1); }
            if (x1 >= x0) vals["@sel"] = new[] { (x0 + x1) / 2, (y0 + y1) / 2 };
        }
        // A later need whose key is "@sel" overwrites the centre computed above.
        foreach (var need in p.Need)
        {
            yield return c.Point(need.Value);
            if (c.R.None) { c.Note("Thôi."); yield break; }
            vals[need.Key] = new[] { c.R.X, c.R.Y };
        }
        // Direct and Inputs may read "@sel" unconditionally, so with no selection it defaults to
        // 0,0 rather than being absent.
        if (!vals.ContainsKey("@sel")) vals["@sel"] = new double[2];
        if (p.Direct != null)
        {
            var dm = p.Direct(c, vals);
            if (!string.IsNullOrEmpty(dm)) c.Note(dm);
        }
        if (p.Inputs != null)
        {
            var toks = p.Inputs(vals);
            if (toks != null && toks.Count > 0) c.C.PostInput(toks);
        }
    }

    static IEnumerable<Ask> DrawCheckCmd(ScriptCtx c, bool text)   // soát lỗi bản vẽ
    {
        List<DrawCheck.Item> items;
        try { items = DrawCheck.Run(c.Ed); }
        catch (Exception e) { c.Note("Lỗi soát bản vẽ: " + e.Message); yield break; }
        string counts = items.Count(i => i.Level == 0) + " lỗi, " +
                        items.Count(i => i.Level == 1) + " cảnh báo, " +
                        items.Count(i => i.Level == 2) + " lưu ý";
        c.Note("Soát lỗi bản vẽ: " + counts + (items.Count == 0 ? " — không thấy lỗi nào." : ""));
        // Text mode, or no list window available, falls back to the report window, and that is
        // skipped entirely when nothing was found.
        if (text || CheckListHook == null)
        {
            if (items.Count > 0) c.Report("Soát lỗi bản vẽ", DrawCheck.Text(items));
            yield break;
        }
        // The editor is captured now so the recheck callback reruns on this tab even if the user
        // switches tabs while the list is open.
        var ed = c.Ed;     // the tab the user is looking at
        // Zooms to a square window of side sz centred on x,y; for example 100,100 with sz 50 gives
        // 75,75 to 125,125.
        Action<double, double, double> zoomTo = (x, y, sz) => c.ZoomWindow(x - sz / 2, y - sz / 2, x + sz / 2, y + sz / 2);
        CheckListHook("Soát lỗi bản vẽ", items, () => DrawCheck.Run(ed), zoomTo);
        yield break;
    }
}
