using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Kiểm thử headless việc ánh xạ đường dẫn (<see cref="PathMap"/>): cùng một đường dẫn lưu trong
/// bản vẽ nhóm phải mở được trên máy khác, kể cả khi đường dẫn được lưu theo dạng Windows.
/// Các kịch bản dùng một thư mục tạm đóng vai "ổ mạng":
///  1. Quy tắc thư mục \\NAS\duan và quy tắc ổ Z:\ → thư mục; quy tắc lưu theo máy, đọc lại được.
///  2. Tự đoán ổ gắn khi không có quy tắc (bỏ qua trên Windows).
///  3. TTTAO + TTBANSAO; bản sao lưu đường dẫn dạng Windows, TTXEM gợi ý ANHXA.
///  4. ANHXA nối tới tệp trung tâm; DONGBO tăng phiên bản trung tâm và giữ đường dẫn đã lưu.
///  5. XREF lưu "Z:\..." được giải tới ổ gắn (bỏ qua trên Windows).
/// </summary>
internal static class HeadlessPathMap
{
    static EditController Ctl(CadEditor ed)
    {
        var c = new EditController();
        var view = new ViewXf { W = 1600, H = 1000 };
        view.Fit(-2000, -2000, 12000, 8000);
        c.Attach(ed, view);
        return c;
    }

    /// <summary>Nạp lần lượt các token vào bộ điều khiển lệnh, thoát lệnh còn dở, rồi trả câu thông báo cuối cùng.</summary>
    static string Run(EditController c, params string[] toks)
    {
        foreach (var t in toks) c.Submit(t);
        var msg = c.Message ?? "";
        // Escape is sent at most twice so a command left waiting for input does not carry into the
        // next Run call; the message is read first because escaping can overwrite it.
        if (!c.IsIdle) { c.Escape(); if (!c.IsIdle) c.Escape(); }
        return msg;
    }

    /// <summary>Trả số bài SAI (0 = đạt).</summary>
    public static int Run(string dir, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        int bad = 0;
        Action<bool, string> Ok = (cond, s) =>
        {
            log.AppendLine((cond ? "  ĐẠT  " : "  SAI   ") + s);
            if (!cond) bad++;
        };

        // The rule file, the mount list and the team user are process-wide, so they are saved here
        // and restored in the finally block; otherwise later tests would see this test's temporary
        // rules.
        string saveFile = PathMap.FileForTest;
        var saveMounts = PathMap.MountsForTest;
        string savedUser = UiMem.Get("team_user");
        try
        {
            // Dựng "ổ mạng" giả: một thư mục tạm, trong đó tệp trung tâm nằm ở sub\nha.dwg.
            string vol = Path.Combine(dir, "vol", "duan");
            string nested = Path.Combine(vol, "sub");
            Directory.CreateDirectory(nested);
            string central = Path.Combine(nested, "nha.dwg");
            File.WriteAllText(central, "x");
            PathMap.FileForTest =
                Path.Combine(dir, "anhxa1.txt");
            if (File.Exists(PathMap.FileForTest)) File.Delete(PathMap.FileForTest);
            // An empty mount list keeps drive guessing off, so the first checks depend on explicit
            // rules alone.
            PathMap.MountsForTest = new List<string>();

            // === A. Quy tắc: \\NAS\duan → thư mục ổ mạng. ===
            Ok(PathMap.Resolve("\\\\NAS\\duan\\sub\\nha.dwg") == null
                && PathMap.Local("\\\\NAS\\duan\\sub\\nha.dwg").Contains("nha.dwg"),
               "không quy tắc, không ổ gắn: \\\\NAS\\duan\\… không tới được (Local giữ đường dẫn theo dấu hệ)");
            PathMap.Add("\\\\NAS\\duan", vol);
            string viaRule = PathMap.Resolve("\\\\NAS\\duan\\sub\\nha.dwg");
            string viaCase = PathMap.Resolve("\\\\nas\\DUAN\\sub\\nha.dwg");
            // "duanxyz" shares the prefix "duan", so this proves a rule matches whole folder
            // names, not leading characters.
            string viaWrong = PathMap.Resolve("\\\\NAS\\duanxyz\\sub\\nha.dwg");
            Ok(viaRule != null && Path.GetFullPath(viaRule) == Path.GetFullPath(central)
                && viaCase != null && viaWrong == null,
               "quy tắc \\\\NAS\\duan → thư mục: tới được, không phân biệt hoa thường; \\\\NAS\\duanxyz KHÔNG khớp (khớp trọn tên thư mục)");
            // Switching to a second rule file before adding Z:\ is what lets the next check show
            // that rules are kept per file.
            PathMap.FileForTest = Path.Combine(dir, "anhxa2.txt");
            if (File.Exists(PathMap.FileForTest)) File.Delete(PathMap.FileForTest);
            PathMap.Add("Z:\\", vol);
            Ok(PathMap.Resolve("Z:\\sub\\nha.dwg") != null && PathMap.Resolve("Z:/sub/nha.dwg") != null,
               "quy tắc ổ Z:\\ → thư mục: Z:\\sub\\nha.dwg và Z:/sub/nha.dwg tới được");
            // Quy tắc lưu theo máy: quay lại tệp đầu thì chỉ còn quy tắc đầu.
            PathMap.FileForTest = Path.Combine(dir, "anhxa1.txt");
            // After reopening anhxa1.txt, exactly one rule, the \\NAS\duan one, must be there; a
            // Z:\ rule showing up here would mean rules leaked between files.
            Ok(PathMap.Rules.Count == 1 && PathMap.Rules[0].From == "\\\\NAS\\duan",
               "quy tắc lưu theo máy, đọc lại: " + string.Join(" | ", PathMap.Rules.Select(r => r.From + " → " + r.To)));

            PathMap.FileForTest =
                Path.Combine(dir, "anhxa_rong.txt");
            if (File.Exists(PathMap.FileForTest)) File.Delete(PathMap.FileForTest);
            // The first mount has no "duan" folder and no sub\nha.dwg, so a guess only passes if
            // it picks the matching mount instead of the first one.
            PathMap.MountsForTest = new List<string> { Path.Combine(dir, "vol", "khac"), vol };
            // Guessing is only checked off Windows, where a Windows-style path cannot be opened
            // directly; on Windows each condition holds on its own.
            bool unix = Path.DirectorySeparatorChar != '\\';
            // Tự đoán (không quy tắc): đường dẫn dạng Windows được nối vào ổ gắn; trên Windows bỏ qua.
            Ok((!unix || PathMap.Resolve("\\\\NAS\\duan\\sub\\nha.dwg") != null)
                && (!unix || PathMap.Resolve("Z:\\sub\\nha.dwg") != null),
               "tự đoán (không quy tắc): \\\\máy\\duan\\… → ổ gắn tên \"duan\"; Z:\\sub\\nha.dwg → ổ gắn có sub\\nha.dwg"
               + (unix ? "" : " (Windows: bỏ qua)"));
            // Mounts are cleared again so the team checks below reach the central file only
            // through the ANHXA rule.
            PathMap.MountsForTest = new List<string>();

            // Bản sao nhóm lưu đường dẫn trung tâm dạng Windows, mở trên máy này qua ANHXA.
            PathMap.FileForTest = Path.Combine(dir, "anhxa_nhom.txt");
            if (File.Exists(PathMap.FileForTest)) File.Delete(PathMap.FileForTest);
            string grpCentral = Path.Combine(vol, "DuAn_TT.dwg");
            string grpPeer = Path.Combine(dir, "may_binh", "DuAn_Binh.dwg");
            Directory.CreateDirectory(Path.GetDirectoryName(grpPeer)!);
            // Files left from an earlier run would let the create and copy steps pass without
            // really writing anything.
            foreach (var f in new[] { grpCentral, grpPeer }) if (File.Exists(f)) File.Delete(f);

            var grpDoc = DalmerixCad.NewDocument();
            var grpEd = new CadEditor(grpDoc, CadScene.From(grpDoc, "nhom")) { AfterStep = KtLinkAuto.Run };
            grpEd.Begin("dựng");
            try { grpEd.AddEntities(new List<Entity> { new Line { StartPoint = new XYZ(0, 0, 0), EndPoint = new XYZ(3000, 0, 0) } }, "đường"); }
            finally { grpEd.End(); }
            var c1 = Ctl(grpEd);
            Run(c1, "TTTAO", grpCentral, "An");
            Run(c1, "TTBANSAO", grpCentral, "Binh", grpPeer);
            Ok(File.Exists(grpCentral) && File.Exists(grpPeer),
                "TTTAO + TTBANSAO trong \"ổ mạng\" giả: " + grpCentral);

            var grpDoc2 = DalmerixCad.Open(grpPeer);
            var gc2 = KtTeam.XGet(grpDoc2, "LORLEFEN_TEAM_LOCAL");
            // Overwriting the stored central path makes the copy look as if a Windows machine
            // created it through the network share.
            gc2![0] = "\\\\NAS\\duan\\DuAn_TT.dwg";     // giả: máy Windows đã tạo bản sao qua ổ mạng
            KtTeam.XSet(grpDoc2, "LORLEFEN_TEAM_LOCAL", gc2);
            DalmerixCad.Save(grpDoc2, grpPeer);

            var grpDoc3 = DalmerixCad.Open(grpPeer);
            var gki = KtTeam.Info(grpDoc3);
            var grpEd2 = new CadEditor(grpDoc3, CadScene.From(grpDoc3, "Binh")) { AfterStep = KtLinkAuto.Run };
            var c2 = Ctl(grpEd2);
            Run(c2, "TTXEM");
            var note2 = c2.LastReport ?? "";
            // The central file must not be reachable yet; if it were, the ANHXA hint would not be
            // tested.
            Ok(gki != null && gki.Stored == "\\\\NAS\\duan\\DuAn_TT.dwg"
                && !File.Exists(gki.Central) && note2.Contains("ANHXA"),
               "mở bản sao do máy Windows tạo: lưu \"" + (gki != null ? gki.Stored : "-") + "\", chưa tới được, TTXEM gợi ý ANHXA");

            // The empty last token ends the ANHXA prompt sequence.
            Run(c2, "ANHXA", "T", "\\\\NAS\\duan", vol, "");
            gki = KtTeam.Info(grpDoc3);
            // A count of exactly one means ANHXA added its rule to the fresh anhxa_nhom.txt file
            // and nothing else.
            Ok(File.Exists(gki!.Central) && Path.GetFullPath(gki.Central) == Path.GetFullPath(grpCentral)
                && PathMap.Rules.Count == 1,
               "ANHXA T \\\\NAS\\duan → thư mục ổ mạng: tệp trung tâm tới được ngay (" + gki.Central + ")");
            int verBefore = KtTeam.CentralVersion(grpCentral);
            grpEd2.Begin("Đường");
            try { grpEd2.AddEntities(new List<Entity> { new Line { StartPoint = new XYZ(0, 1000, 0), EndPoint = new XYZ(3000, 1000, 0) } }, "đường"); }
            finally { grpEd2.End(); }
            // Adding a line before DONGBO gives the sync a change to push, so the central version
            // should go up by exactly one, for example 1 → 2.
            var gSync = Run(c2, "DONGBO", grpPeer);
            int verAfter = KtTeam.CentralVersion(grpCentral);
            var gki2 = KtTeam.Info(DalmerixCad.Open(grpPeer));
            // The copy is opened again from disk so the check sees the saved path, not the one
            // held in memory.
            Ok(gki2 != null && gki2.Stored == "\\\\NAS\\duan\\DuAn_TT.dwg" && File.Exists(gki2.Central),
               "sau DONGBO bản sao GIỮ đường dẫn dạng Windows \"" + (gki2 != null ? gki2.Stored : "-")
               + "\" (mở lại vẫn ánh xạ tới " + (gki2 != null ? gki2.Central : "-") + ")");
            // The sync message is flattened to one line and cut to at most 140 characters to keep
            // the log readable.
            Ok(verAfter == verBefore + 1, "DONGBO từ bản sao lưu đường dẫn Windows: trung tâm bản " + verBefore + " → " + verAfter + " — " + gSync.Replace("\n", " ").Substring(0, Math.Min(140, gSync.Replace("\n", " ").Length)));

            // XREF lưu đường dẫn dạng Windows được giải tới ổ gắn (không quy tắc).
            PathMap.FileForTest = Path.Combine(dir, "anhxa_rong2.txt");
            if (File.Exists(PathMap.FileForTest)) File.Delete(PathMap.FileForTest);
            PathMap.MountsForTest = new List<string> { vol };
            string? viaW = XrefCache.ResolveFile(DalmerixCad.NewDocument(), "Z:\\sub\\nha.dwg");
            Ok(Path.DirectorySeparatorChar == '\\'
                || (viaW != null && Path.GetFullPath(viaW) == Path.GetFullPath(central)),
               "XREF lưu \"Z:\\sub\\nha.dwg\" (máy Windows) → " + (viaW ?? "không thấy")
                 + (Path.DirectorySeparatorChar == '\\' ? " (Windows: bỏ qua)" : ""));
        }
        catch (Exception ex) { Ok(false, "ngoại lệ: " + ex); }
        finally
        {
            // This runs even when a check throws, so the machine's real rule file and mounts
            // always come back.
            PathMap.FileForTest = saveFile; PathMap.MountsForTest = saveMounts;
            // The team user is written back only when one was stored before; an unset value stays
            // unset.
            if (savedUser != null) UiMem.Set("team_user", savedUser);
        }
        log.AppendLine(bad == 0 ? "pathmaptest: ĐẠT" : "pathmaptest: " + bad + " SAI");
        return bad;
    }
}
