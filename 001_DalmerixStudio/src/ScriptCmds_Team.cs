using System.IO;
using System.Linq;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Làm việc nhóm với tệp trung tâm: đăng ký lệnh, ánh xạ đường dẫn giữa các máy,
// đồng bộ với tệp trung tâm.
public static partial class ScriptCmds
{
    private static void RegTeam()
    {
        Reg("TTTAO", "TẠO TỆP TRUNG TÂM", "TTTAO TAOTRUNGTAM CENTRALCREATE", TeamCreateCmd);
        Reg("TTBANSAO", "TẠO BẢN SAO CỤC BỘ", "TTBANSAO BANSAOCUCBO CREATELOCAL", TeamLocalCmd);
        Reg("DONGBO", "ĐỒNG BỘ VỚI TRUNG TÂM", "DONGBO SYNCWITHCENTRAL STC", TeamSyncCmd);
        Reg("TTXEM", "LÀM VIỆC NHÓM — THÔNG TIN", "TTXEM TEAMINFO", TeamInfoCmd);
        Reg("TTTACH", "TÁCH KHỎI TỆP TRUNG TÂM", "TTTACH DETACHCENTRAL", TeamDetachCmd);
        Reg("ANHXA", "ÁNH XẠ ĐƯỜNG DẪN (WINDOWS ↔ MAC)", "ANHXA PATHMAP", PathMapCmd);
    }

    // Quản trị quy tắc ánh xạ đường dẫn (PathMap) — xem danh sách, thêm/xóa quy tắc,
    // KIỂM TRA một đường dẫn (tới được chưa + đã thử những chỗ nào).
    private static IEnumerable<Ask> PathMapCmd(ScriptCtx c)
    {
        var inf = KtTeam.Info(c.Doc);
        // Guard caps the menu at 50 rounds so the loop always ends even if input keeps coming.
        int guard = 0;
        while (guard++ < 50)
        {
            // Rules are re-read each round so additions and removals show up in the next listing.
            var rs = PathMap.Rules;
            var lines = new List<string>();
            for (int k = 0; k < rs.Count; k++)
                lines.Add((k + 1) + ". " + rs[k].From + "  →  " + rs[k].To
                    + (Directory.Exists(rs[k].To) ? "" : "  (thư mục đích chưa có trên máy này)"));
            if (inf != null)
                lines.Add("Tệp trung tâm của bản vẽ: lưu \"" + inf.Stored + "\" → " + inf.Central
                    + (File.Exists(inf.Central) ? " (tới được)" : " (CHƯA tới được)"));
            c.Note(rs.Count == 0
                ? "Chưa có quy tắc ánh xạ (vẫn tự đoán ổ mạng: \\\\máy\\chia-sẻ → /Volumes/chia-sẻ, X:\\ → các ổ đang gắn)."
                : "Ánh xạ đường dẫn: " + string.Join(" | ", lines));
            yield return c.Key("ánh xạ đường dẫn [T thêm / X xóa / K kiểm một đường dẫn / Enter xong]", "T X K", "");
            // A null or empty key means plain Enter, which ends the menu.
            if (c.R.None || c.R.Key == null || c.R.Key == "") break;
            if (c.R.Is("T"))
            {
                // gợi ý gốc lưu trung tâm (cắt bỏ tên tệp) khi tệp trung tâm đang KHÔNG tới được
                string dg = null;
                // A suggested root is offered only when the central file cannot be reached; it is
                // the stored path up to its last slash or backslash.
                if (inf != null && !File.Exists(inf.Central))
                {
                    string s = inf.Stored ?? "";
                    int sl = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
                    // A separator at index 0 leaves an empty root, so no suggestion is made.
                    if (sl > 0) dg = s.Substring(0, sl);
                }
                yield return c.Text("đường dẫn GỐC như máy khác lưu (vd \\\\NAS\\duan, Z:\\duan, /Volumes/duan)", dg);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) continue;
                string from = c.R.Text.Trim();
                yield return c.Text("đường dẫn tương ứng trên MÁY NÀY (vd /Volumes/duan, Z:\\duan)", null);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) continue;
                string to = c.R.Text.Trim();
                PathMap.Add(from, to);
                // Remap runs after every rule change so Info below shows the central path under
                // the new rules.
                KtTeam.Remap(c.Doc);
                c.Note("Đã thêm: " + from + " → " + to
                    + (Directory.Exists(to.Trim('"')) ? "" : " — thư mục đích CHƯA có (ổ mạng chưa kết nối?)")
                    + (inf != null ? "; tệp trung tâm " + (File.Exists(KtTeam.Info(c.Doc).Central)
                        ? "TỚI ĐƯỢC: " + KtTeam.Info(c.Doc).Central
                        : "vẫn chưa tới được") : "") + ". REGEN để nạp lại XREF / ảnh.");
            }
            else if (c.R.Is("X"))
            {
                if (rs.Count == 0) { c.Note("Chưa có quy tắc nào."); continue; }
                yield return c.Number("số thứ tự quy tắc cần xóa (1…" + rs.Count + ")");
                if (c.R.None) continue;
                // The user counts from 1, so the index is shifted down; Remove reports whether
                // that index existed.
                int ix = (int)Math.Round(c.R.Num) - 1;
                c.Note(PathMap.Remove(ix) ? "Đã xóa quy tắc " + (ix + 1) + "." : "Không có quy tắc " + (ix + 1) + ".");
                KtTeam.Remap(c.Doc);
            }
            else if (c.R.Is("K"))
            {
                yield return c.Text("đường dẫn cần kiểm (như lưu ở máy khác)", inf?.Stored);
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) continue;
                var got = PathMap.Resolve(c.R.Text);
                var cands = PathMap.Candidates(c.R.Text);
                c.Report("Ánh xạ đường dẫn — kiểm", "Đường dẫn: " + c.R.Text + "\n"
                    + (got != null ? "TỚI ĐƯỢC: " + got : "KHÔNG tới được")
                    + "\nĐã thử " + cands.Count + " chỗ:\n  " + string.Join("\n  ", cands.Take(40)));
            }
        }
        c.Note("ANHXA: " + PathMap.Rules.Count + " quy tắc (" + PathMap.RulesFile + ").");
    }

    // --- Mô tả ngắn một đối tượng theo handle (kiểu + layer) ---
    private static string Who(ACadSharp.CadDocument doc, ulong h)
    {
        // Entities without a document are reported as deleted, the same as handles that no longer
        // resolve.
        if (doc.TryGetCadObject<ACadSharp.CadObject>(h, out var o) && o is Entity e && e.Document != null)
            return PropModel.TypeName(e) + (e.Layer != null ? " (" + e.Layer.Name + ")" : "");
        return "đối tượng đã xóa";
    }

    // Chữ ký lưới của prj: các dòng GX|, GY|, S|g, sắp theo thứ tự.
    private static string GridSig(List<string> prj) => string.Join("\n",
        prj.Where(l => l.StartsWith("GX|", StringComparison.Ordinal) || l.StartsWith("GY|", StringComparison.Ordinal)
            || l.StartsWith("S|g", StringComparison.Ordinal)).OrderBy(l => l, StringComparer.Ordinal));

    /// <summary>Đồng bộ với tệp trung tâm, có tiến trình hủy được; hủy thì trả kết quả
    /// báo lỗi, tệp trung tâm và bản sao giữ nguyên.</summary>
    internal static TeamSyncResult TeamSync(CadEditor led, string localPath, bool takeMine)
    {
        using var __p = Progress.Begin("Đồng bộ với tệp trung tâm", true);
        try { return TeamSyncCore(led, localPath, takeMine, __p); }
        catch (OperationCanceledException) when (__p.Cancelled)
        {
            return new TeamSyncResult { Error = "Đã hủy đồng bộ — tệp trung tâm và bản sao giữ nguyên." };
        }
    }
}
