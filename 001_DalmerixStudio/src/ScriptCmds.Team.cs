/*
 * Implements the team-work commands built on one central drawing and a local copy for each user.
 * TeamCreateCmd saves the open drawing as a new central file while it carries a central marker,
 * writes the first log entry at version 0, and turns the open drawing into the creator's local
 * copy. TeamLocalCmd opens an existing central, checks that it is marked central, and saves a
 * local copy based on the central's current version. TeamSyncCmd compares local changes with later
 * log entries from other users, asks how to resolve overlapping edits, then calls TeamSync and
 * reports the result. The remaining commands show status, detach a drawing, and send or answer
 * borrow requests kept for the central path, and each command remembers the user name under
 * "team_user".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

// Làm việc nhóm: một TỆP TRUNG TÂM + mỗi người một BẢN SAO CỤC BỘ,
// DONGBO để gửi / lấy thay đổi, xin mượn đối tượng người khác đang giữ.
public static partial class ScriptCmds
{
    /// <summary>
    /// Returns the remembered team name when it is not blank, otherwise the operating-system login
    /// name; the create and copy commands use it both in the prompt text and as the Enter default.
    /// </summary>
    private static string TeamUserDefault()
    {
        string saved = TorvoLia.UiMem.Get("team_user");
        if (!string.IsNullOrWhiteSpace(saved))
        {
            return saved;
        }
        return Environment.UserName;
    }

    private static IEnumerable<Ask> TeamCreateCmd(ScriptCtx c)
    {
        // A non-null Info means the drawing is already a local copy, so the command refuses to
        // build a new central on top of it.
        if (KtTeam.Info(c.Doc) != null)
        {
            c.Note("Bản vẽ đã là bản sao cục bộ của " + KtTeam.Info(c.Doc).Central + " — DONGBO để đồng bộ, TTTACH để tách.");
            yield break;
        }
        // The default central name comes from the open drawing's path, e.g. "D:\Du_an\Nha.dwg"
        // gives "D:\Du_an\Nha_TrungTam.dwg"; for an unsaved drawing there is no default, so
        // pressing Enter leaves the input empty and the command ends.
        string docPath = DocPathHook != null ? DocPathHook() : null;
        string def = !string.IsNullOrEmpty(docPath)
            ? Path.Combine(Path.GetDirectoryName(docPath), Path.GetFileNameWithoutExtension(docPath) + "_TrungTam.dwg")
            : null;
        yield return c.Text("đường dẫn TỆP TRUNG TÂM (thư mục chung mọi người tới được — ổ mạng / OneDrive)" + (def != null ? " <" + def + ">" : ""), def, true);
        // An Enter reply takes the default; surrounding quotes are stripped so a pasted quoted
        // path still resolves.
        string input = c.R.None ? def : (c.R.Text ?? "").Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(input))
        {
            yield break;
        }
        string full;
        // GetFullPath throws on malformed paths; the exception is caught and reported instead of
        // ending the command with an error.
        try
        {
            full = Path.GetFullPath(input);
        }
        catch
        {
            c.Note("Đường dẫn không hợp lệ.");
            yield break;
        }
        // A missing extension is added, so typing "Nha" becomes "Nha.dwg" resolved against the
        // current directory.
        if (!full.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
        {
            full += ".dwg";
        }
        // An existing file is refused so that a central that already exists, along with everything
        // tied to it, is never replaced.
        if (File.Exists(full))
        {
            c.Note("Đã có tệp " + full + " — chọn tên khác (không ghi đè tệp trung tâm).");
            yield break;
        }
        yield return c.Text("tên của anh trong nhóm <" + TeamUserDefault() + ">", TeamUserDefault(), true);
        // A blank reply falls back to the default name, and the chosen name is stored for later
        // team commands.
        string user = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? TeamUserDefault() : c.R.Text.Trim();
        TorvoLia.UiMem.Set("team_user", user);
        // The target folder is created before saving, because the central may be placed in a new
        // shared folder.
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        KtLinkAuto.Flush(c.Ed, false, int.MaxValue, true);
        // Any earlier team data is cleared first, so the saved central starts with only the
        // central marker set next.
        KtTeam.Detach(c.Doc);
        // The central marker exists only for the duration of the save and is removed in finally,
        // so the file on disk carries it while the open drawing, which is about to become a local
        // copy, does not, even if the save throws.
        KtTeam.XSet(c.Doc, "LORLEFEN_TEAM_CENTRAL", new[] { "1" });
        try
        {
            DalmerixCad.Save(c.Doc, full);
        }
        finally
        {
            KtTeam.XDel(c.Doc, "LORLEFEN_TEAM_CENTRAL");
        }
        // The creation entry has version 0; syncs pull entries with Ver greater than the copy's
        // base version, so a copy based on 0 sees every later entry.
        KtTeam.AppendLog(full, new TeamLogEntry
        {
            Ver = 0,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            User = user,
            Note = "tạo tệp trung tâm"
        });
        // The open drawing becomes the creator's local copy with base version 0; it is not saved
        // here, and the message asks the user to save it.
        KtTeam.MakeLocal(c.Doc, full, user, 0);
        c.Note("Đã tạo TỆP TRUNG TÂM " + full + " — bản vẽ đang mở là bản sao cục bộ của " + user + " (Ctrl+S lưu). Người khác: TTBANSAO chọn tệp trung tâm; mỗi người sửa bản của mình, DONGBO để gửi / lấy thay đổi.");
    }

    private static IEnumerable<Ask> TeamLocalCmd(ScriptCtx c)
    {
        // There is no default path, so an Enter reply ends the command.
        yield return c.Text("đường dẫn TỆP TRUNG TÂM", null, true);
        if (c.R.None)
        {
            yield break;
        }
        string central;
        try
        {
            central = Path.GetFullPath((c.R.Text ?? "").Trim().Trim('"'));
        }
        catch
        {
            c.Note("Đường dẫn không hợp lệ.");
            yield break;
        }
        if (!File.Exists(central))
        {
            c.Note("Không có tệp " + central);
            yield break;
        }
        yield return c.Text("tên của anh trong nhóm <" + TeamUserDefault() + ">", TeamUserDefault(), true);
        string user = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? TeamUserDefault() : c.R.Text.Trim();
        TorvoLia.UiMem.Set("team_user", user);
        // The default local name drops "_TrungTam" and appends the user. Example: central
        // "Nha_TrungTam.dwg" and user "An" give Documents/Lorlefen/Nha_An.dwg.
        string def = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Lorlefen",
            Path.GetFileNameWithoutExtension(central).Replace("_TrungTam", "") + "_" + user + ".dwg");
        yield return c.Text("nơi lưu BẢN SAO CỤC BỘ <" + def + ">", def, true);
        string local;
        try
        {
            local = Path.GetFullPath(c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim().Trim('"'));
        }
        catch
        {
            c.Note("Đường dẫn không hợp lệ.");
            yield break;
        }
        // The case-insensitive comparison stops the local save from overwriting the central, for
        // example when the user types the central path again.
        if (string.Equals(local, central, StringComparison.OrdinalIgnoreCase))
        {
            c.Note("Bản sao cục bộ phải khác tệp trung tâm.");
            yield break;
        }
        CadDocument doc;
        try
        {
            // A central that cannot be read, for example because it is locked or damaged, is
            // reported with the exception message.
            doc = DalmerixCad.Open(central);
        }
        catch (Exception e)
        {
            c.Note("Không đọc được tệp trung tâm: " + e.Message);
            yield break;
        }
        // Only files marked as central are accepted, so an ordinary drawing cannot serve as a team
        // central by mistake.
        if (!KtTeam.IsCentral(doc))
        {
            c.Note("Tệp " + Path.GetFileName(central) + " không phải tệp trung tâm (TTTAO trước).");
            yield break;
        }
        // The base version is the central's version at copy time; later syncs only pull log
        // entries newer than it.
        KtTeam.MakeLocal(doc, central, user, KtTeam.CentralVersion(central));
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        DalmerixCad.Save(doc, local);
        // When the host sets TeamOpenHook, the new copy is opened, and the drawing currently open
        // is left as it was.
        TeamOpenHook?.Invoke(local);
        c.Note("Đã tạo BẢN SAO CỤC BỘ " + local + " của " + user + " (trung tâm bản " + KtTeam.CentralVersion(central) + ") — làm việc trên bản này, DONGBO để gửi / lấy thay đổi.");
    }

    private static IEnumerable<Ask> TeamSyncCmd(ScriptCtx c)
    {
        // A null Info means the drawing is either the central itself or not part of a team, and
        // the message distinguishes the two.
        TeamInfo inf = KtTeam.Info(c.Doc);
        if (inf == null)
        {
            c.Note(KtTeam.IsCentral(c.Doc)
                ? "Đây là TỆP TRUNG TÂM — đừng sửa trực tiếp: TTBANSAO tạo bản sao cục bộ để làm việc."
                : "Bản vẽ chưa thuộc làm việc nhóm (TTTAO tạo tệp trung tâm / TTBANSAO tạo bản sao).");
            yield break;
        }
        // Sync needs the local copy's file path; for an unsaved drawing the user is asked for one,
        // and a blank reply ends the command.
        string local = DocPathHook != null ? DocPathHook() : null;
        if (string.IsNullOrEmpty(local))
        {
            yield return c.Text("đường dẫn lưu bản sao cục bộ (bản vẽ chưa lưu thành tệp)", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text))
            {
                yield break;
            }
            try
            {
                local = Path.GetFullPath(c.R.Text.Trim().Trim('"'));
            }
            catch
            {
                c.Note("Đường dẫn không hợp lệ.");
                yield break;
            }
        }
        KtTeam.Changes(c.Doc, out List<ulong> modified, out List<ulong> added, out List<ulong> deleted, out List<string> blocks);
        // Only entries newer than the copy's base version and written by other users count as
        // incoming changes; the user's own earlier syncs are excluded.
        List<TeamLogEntry> later = KtTeam.ReadLog(inf.Central)
            .Where(e => e.Ver > inf.BaseVer && e.User != inf.User)
            .ToList();
        int clashes = modified.Concat(deleted)
            .Count(h => later.Any(e => e.M.Contains(h) || e.D.Contains(h)));
        bool keepMine = false;
        // The question is asked only when there are clashes; the default G keeps the central
        // version, and only an explicit L sets keepMine.
        if (clashes > 0)
        {
            yield return c.Key("ĐỒNG BỘ: " + clashes + " đối tượng anh sửa cũng đã bị người khác sửa trên trung tâm [G giữ bản trung tâm / L lấy bản của tôi] <G>", "G L", "G");
            keepMine = c.R.Is("L");
        }
        // TeamSync does the merge; a non-null Error stops the command before any report or reload.
        TeamSyncResult res = TeamSync(c.Ed, local, keepMine);
        if (res.Error != null)
        {
            c.Note("ĐỒNG BỘ: " + res.Error);
            yield break;
        }
        List<string> lines = new List<string>();
        lines.Add("Tệp trung tâm: " + inf.Central);
        // Ms is in milliseconds, so 2345 is shown as "2.3" s with an invariant decimal point.
        lines.Add("Phiên bản mới: " + res.Ver + " (" + (res.Ms / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " s)");
        // Optional categories with a zero count are left out of the line.
        lines.Add("Gửi lên: " + res.Mod + " đối tượng sửa, " + res.Add + " thêm, " + res.Del + " xóa"
            + (res.ProjKeys > 0 ? ", " + res.ProjKeys + " dòng dữ liệu dự án" : "")
            + (res.Layers > 0 ? ", " + res.Layers + " lớp" : "")
            + (res.Blocks > 0 ? ", " + res.Blocks + " định nghĩa block" : "")
            + (res.NewLayouts > 0 ? ", " + res.NewLayouts + " Layout mới" : "")
            + (res.LayoutsRenamed > 0 ? ", " + res.LayoutsRenamed + " Layout đổi tên" : "")
            + (res.LayoutsDeleted > 0 ? ", " + res.LayoutsDeleted + " Layout xóa" : "")
            + (res.Viewports > 0 ? ", " + res.Viewports + " khung nhìn" : "")
            + (res.HatchLinks > 0 ? ", " + res.HatchLinks + " hatch giữ liên kết biên" : ""));
        // The count is the number of incoming log entries, not the number of users; the names are
        // de-duplicated.
        lines.Add("Lấy về: " + later.Count + " lần đồng bộ của người khác (" + string.Join(", ", later.Select(e => e.User).Distinct()) + ")");
        if (res.Conflicts.Count > 0)
        {
            lines.Add("XUNG ĐỘT (" + (keepMine ? "lấy bản của anh" : "giữ bản trung tâm") + "):");
            lines.AddRange(res.Conflicts.Select(q => "  " + q));
        }
        if (res.Skipped > 0)
        {
            lines.Add("Bỏ qua: " + res.Skipped + " đối tượng (không chép được / Layout mới)");
        }
        lines.AddRange(res.Notes.Select(q => "  " + q));
        c.Report("Đồng bộ với trung tâm", string.Join("\n", lines));
        // The path is captured for the deferred reload that c.Later runs after the command;
        // without a hook, the message tells the user that the open copy is out of date and must be
        // reopened.
        string reloadPath = local;
        if (TeamReloadHook != null)
        {
            c.Later(() => TeamReloadHook(reloadPath));
        }
        c.Note("Đã ĐỒNG BỘ (bản " + res.Ver + "): gửi " + res.Mod + " sửa / " + res.Add + " thêm / " + res.Del + " xóa, lấy về " + later.Count + " lần đồng bộ của người khác"
            + (res.Conflicts.Count > 0 ? ", " + res.Conflicts.Count + " xung đột" : "")
            + (TeamReloadHook != null ? " — bản sao mở lại theo trung tâm mới nhất." : " — mở lại " + local + " để làm tiếp (bản đang mở đã cũ)."));
    }

    private static IEnumerable<Ask> TeamInfoCmd(ScriptCtx c)
    {
        TeamInfo inf = KtTeam.Info(c.Doc);
        List<string> lines = new List<string>();
        if (inf == null)
        {
            c.Report("Làm việc nhóm", KtTeam.IsCentral(c.Doc)
                ? "Bản vẽ này là TỆP TRUNG TÂM (TTBANSAO để tạo bản sao làm việc)."
                : "Bản vẽ chưa thuộc làm việc nhóm — TTTAO tạo tệp trung tâm, TTBANSAO tạo bản sao cục bộ.");
            yield break;
        }
        KtTeam.Changes(c.Doc, out List<ulong> modified, out List<ulong> added, out List<ulong> deleted, out List<string> blocks);
        // The central may be unreachable, for example offline or on a different path; the report
        // still shows local pending changes and skips everything read from the central.
        bool reachable = File.Exists(inf.Central);
        List<TeamLogEntry> log = reachable ? KtTeam.ReadLog(inf.Central) : new List<TeamLogEntry>();
        // When the stored central path differs from the resolved one, both are shown so path
        // mapping problems are visible.
        lines.Add("Tệp trung tâm: " + inf.Central
            + (inf.Stored != inf.Central ? " (bản sao lưu \"" + inf.Stored + "\" — ánh xạ ANHXA / ổ mạng)" : "")
            + (reachable ? "" : " — KHÔNG TỚI ĐƯỢC (làm ngoại tuyến; máy Windows / Mac khác đường dẫn: gõ ANHXA)"));
        lines.Add("Người dùng: " + inf.User + " — bản sao theo trung tâm bản " + inf.BaseVer
            + (reachable ? " / trung tâm hiện bản " + (log.Count == 0 ? 0 : log.Max(e => e.Ver)) : ""));
        lines.Add("Chưa gửi: " + modified.Count + " sửa, " + added.Count + " thêm, " + deleted.Count + " xóa" + (blocks.Count > 0 ? ", " + blocks.Count + " block" : ""));
        if (reachable)
        {
            Dictionary<ulong, string> owners = KtTeam.ReadOwners(inf.Central);
            // Owners maps handles to user names; the user's own count is shown first, then the
            // other holders grouped with their counts.
            lines.Add("Đang mượn: của anh " + owners.Count(kv => kv.Value == inf.User) + " đối tượng; người khác: "
                + string.Join(", ", owners.Where(kv => kv.Value != inf.User).GroupBy(kv => kv.Value).Select(g => g.Key + " " + g.Count())));
            Dictionary<string, string> wsOwners = KtTeam.ReadWsOwners(inf.Central);
            if (wsOwners.Count > 0)
            {
                lines.Add("Nhóm làm việc đang giữ: " + string.Join(", ", wsOwners.Select(kv => kv.Key + " — " + kv.Value)));
            }
            List<BorrowRequest> requests = KtTeam.ReadRequests(inf.Central);
            // State "mo" marks open requests, and only those addressed to this user are counted as
            // waiting.
            int waiting = requests.Count(r => r.To == inf.User && r.State == "mo");
            if (requests.Count > 0)
            {
                lines.Add("Yêu cầu mượn: " + waiting + " chờ anh cấp (TTYEUCAU), anh đã gửi " + requests.Count(r => r.From == inf.User));
            }
            lines.Add("Bản trung tâm cũ (TTKHOIPHUC): " + KtTeam.Backups(inf.Central).Count + " bản lưu");
            lines.Add("Lịch sử:");
            // Only the 12 newest log entries are listed, newest first.
            foreach (TeamLogEntry s in log.OrderByDescending(e => e.Ver).Take(12))
            {
                lines.Add("  bản " + s.Ver + " — " + s.Time + " — " + s.User + ": " + s.Note);
            }
        }
        // The visibility description is added only when it is non-empty, whether or not the
        // central is reachable.
        string vis = KtModelVis.Describe(c.Doc);
        if (vis.Length > 0)
        {
            lines.Add(vis);
        }
        c.Report("Làm việc nhóm", string.Join("\n", lines));
    }

    private static IEnumerable<Ask> TeamDetachCmd(ScriptCtx c)
    {
        // Detaching is allowed both for a local copy and for a central file; any other drawing is
        // refused.
        if (KtTeam.Info(c.Doc) == null && !KtTeam.IsCentral(c.Doc))
        {
            c.Note("Bản vẽ không thuộc làm việc nhóm.");
            yield break;
        }
        // The default is K, so only an explicit C detaches, and unsynced changes are not sent.
        yield return c.Key("TÁCH bản vẽ khỏi tệp trung tâm (thành bản vẽ độc lập — thay đổi chưa đồng bộ không gửi lên) [C có / K không] <K>", "C K", "K");
        if (!c.R.Is("C"))
        {
            yield break;
        }
        KtTeam.Detach(c.Doc);
        c.Note("Đã tách khỏi tệp trung tâm — bản vẽ độc lập (Ctrl+S lưu).");
    }

    /// <summary>
    /// Registers four further commands, each with a command name, a title, space-separated aliases
    /// and a handler.
    /// </summary>
    private static void RegTeam2()
    {
        Reg("NHOMLV", "NHÓM LÀM VIỆC", "NHOMLV WORKSETS WORKSET", Workset);
        Reg("TTXINMUON", "XIN MƯỢN ĐỐI TƯỢNG", "TTXINMUON EDITREQUEST", TeamRequestCmd);
        Reg("TTYEUCAU", "YÊU CẦU MƯỢN GỬI TỚI TÔI", "TTYEUCAU EDITREQUESTS", TeamRequestsCmd);
        Reg("TTKHOIPHUC", "BẢN TRUNG TÂM CŨ / KHÔI PHỤC", "TTKHOIPHUC RESTOREBACKUP", TeamRestoreCmd);
    }

    /// <summary>
    /// Returns the stored spelling of the first name equal to s, ignoring case under the current
    /// culture; null or blank input returns null.
    /// </summary>
    private static string Match(IEnumerable<string> names, string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0)
        {
            return null;
        }
        return names.FirstOrDefault(n => string.Equals(n, s, StringComparison.CurrentCultureIgnoreCase));
    }

    private static IEnumerable<Ask> TeamRequestCmd(ScriptCtx c)
    {
        TeamInfo inf = KtTeam.Info(c.Doc);
        if (inf == null || !File.Exists(inf.Central))
        {
            c.Note(inf == null
                ? "Chỉ dùng trên bản sao cục bộ của tệp trung tâm."
                : "Không tới được tệp trung tâm (máy Windows / Mac khác đường dẫn: gõ ANHXA).");
            yield break;
        }
        // The previously returned items are copied before the prompt, so an empty selection can
        // resend them.
        List<KeyValuePair<string, string>> last = KtTeam.LastRejected.ToList();
        yield return c.Select("chọn đối tượng muốn xin mượn rồi Enter" + (last.Count > 0 ? " (Enter ngay = " + last.Count + " mục vừa bị trả lại)" : ""));
        List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
        if (c.R.Sel != null && c.R.Sel.Count > 0)
        {
            Dictionary<ulong, string> owners = KtTeam.ReadOwners(inf.Central);
            Dictionary<string, string> wsOwners = KtTeam.ReadWsOwners(inf.Central);
            foreach (Entity ent in KtModel.ExpandIfKt(c.Doc, c.R.Sel, false))
            {
                // Only handles below the copy's BaseSeed are checked against the owners; entities
                // with higher handles add nothing.
                if (ent.Handle < inf.BaseSeed)
                {
                    string holder;
                    // One entity can add two items: its hex handle if another user holds it, and
                    // "WS:" plus its workset if another user holds that workset.
                    if (owners.TryGetValue(ent.Handle, out holder) && holder != inf.User)
                    {
                        items.Add(new KeyValuePair<string, string>(ent.Handle.ToString("X"), holder));
                    }
                    string ws = KtModelVis.WsOf(c.Doc, ent);
                    if (wsOwners.TryGetValue(ws, out holder) && holder != inf.User)
                    {
                        items.Add(new KeyValuePair<string, string>("WS:" + ws, holder));
                    }
                }
            }
        }
        else
        {
            items = last;
        }
        // Distinct removes repeated pairs, e.g. many entities in the same held workset leave one
        // "WS:" item.
        items = items.Distinct().ToList();
        if (items.Count == 0)
        {
            c.Note("Không có mục nào đang do người khác giữ — sửa được ngay.");
            yield break;
        }
        yield return c.Text("lời nhắn (Enter = không)", "", true);
        // With no reply the message is empty.
        string message = !c.R.None ? c.R.Text ?? "" : "";
        List<string> sent = new List<string>();
        // One request is sent per holder. Example: three items held by An and one by Binh give two
        // Request calls and "An (3 mục), Binh (1 mục)".
        foreach (IGrouping<string, KeyValuePair<string, string>> grp in items.GroupBy(q => q.Value))
        {
            KtTeam.Request(inf.Central, inf.User, grp.Key, grp.Select(q => q.Key), message);
            sent.Add(grp.Key + " (" + grp.Count() + " mục)");
        }
        // The returned list is cleared after sending, so a later empty selection does not resend
        // the same items.
        KtTeam.LastRejected = new List<KeyValuePair<string, string>>();
        c.Note("Đã gửi yêu cầu mượn tới " + string.Join(", ", sent) + " — người giữ thấy thông báo / TTYEUCAU; được cấp thì DONGBO rồi sửa.");
    }

    private static IEnumerable<Ask> TeamRequestsCmd(ScriptCtx c)
    {
        TeamInfo inf = KtTeam.Info(c.Doc);
        if (inf == null || !File.Exists(inf.Central))
        {
            c.Note(inf == null
                ? "Chỉ dùng trên bản sao cục bộ của tệp trung tâm."
                : "Không tới được tệp trung tâm (máy Windows / Mac khác đường dẫn: gõ ANHXA).");
            yield break;
        }
        List<BorrowRequest> all = KtTeam.ReadRequests(inf.Central);
        List<BorrowRequest> pending = all.Where(r => r.To == inf.User && r.State == "mo").ToList();
        // The user's own sent requests, the ten latest by Time, are shown only when nothing is
        // waiting for this user.
        List<BorrowRequest> mine = all.Where(r => r.From == inf.User).OrderByDescending(r => r.Time).Take(10).ToList();
        KtTeam.Notices(inf.Central, inf.User, true);
        if (pending.Count == 0)
        {
            c.Report("Yêu cầu mượn", "Không có yêu cầu nào chờ anh cấp."
                + (mine.Count > 0
                    ? "\nYêu cầu anh đã gửi:\n" + string.Join("\n", mine.Select(r =>
                        "  " + r.Time + " → " + r.To + ": " + r.Items.Count + " mục — " + r.StateText + (r.Note.Length > 0 ? " (" + r.Note + ")" : "")))
                    : ""));
            yield break;
        }
        int granted = 0;
        int denied = 0;
        List<string> errs = new List<string>();
        foreach (BorrowRequest r in pending)
        {
            // At most six items are described, with an ellipsis after them; workset items show the
            // group name, and handle items are annotated through DescH.
            string desc = string.Join(", ", r.Items.Take(6).Select(it =>
                    it.StartsWith("WS:", StringComparison.Ordinal) ? "nhóm \"" + it.Substring(3) + "\"" : it + " " + DescH(c.Doc, it)))
                + (r.Items.Count > 6 ? "…" : "");
            // The default B leaves the request open, so no call is made for it and it shows up
            // again next time.
            yield return c.Key("YÊU CẦU của " + r.From + " (" + r.Time + "): " + desc + (r.Note.Length > 0 ? " — \"" + r.Note + "\"" : "") + " [C cấp / K từ chối / B để sau] <B>", "C K B", "B");
            if (c.R.Is("C"))
            {
                // Grant returns null on success or an error text; errors are collected so the
                // remaining requests are still offered.
                string err = KtTeam.Grant(c.Doc, inf.Central, inf.User, r);
                if (err != null)
                {
                    errs.Add(r.From + ": " + err);
                }
                else
                {
                    granted++;
                }
            }
            else if (c.R.Is("K"))
            {
                KtTeam.Deny(inf.Central, inf.User, r, "");
                denied++;
            }
        }
        c.Note("Yêu cầu mượn: cấp " + granted + ", từ chối " + denied + (errs.Count > 0 ? " — chưa cấp được: " + string.Join("; ", errs) : ""));
    }

    /// <summary>
    /// Parses a hex handle and returns the Who description in parentheses; text that is not valid
    /// hex gives an empty string.
    /// </summary>
    private static string DescH(CadDocument doc, string hex)
    {
        ulong handle;
        if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out handle))
        {
            return "";
        }
        return "(" + Who(doc, handle) + ")";
    }
}
