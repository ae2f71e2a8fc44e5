/*
 * Implements interactive script commands as iterators that yield prompts (Ask) and read each reply
 * from c.R before continuing. TeamRestoreCmd lists the saved versions of a shared central drawing
 * and either copies one out for viewing or restores it as the central file. ToleranceCmd builds a
 * geometric tolerance frame, with TolField formatting each cell. The UCS commands all read the
 * current frame through UcsOps and change it only through UcsSet, which records the previous frame
 * and wraps the change in an undoable RunFn step; UcsCmd and the shortcut commands share
 * UcsOption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    // Khôi phục bản trung tâm: mở xem (bản sao tạm) hoặc khôi phục thành tệp trung tâm.
    static IEnumerable<Ask> TeamRestoreCmd(ScriptCtx c)
    {
        // The central path comes from the team info of a local copy. A drawing that is itself the
        // central file uses its own path from DocPathHook. Otherwise the user is asked for it, and
        // a blank or cancelled answer ends the command.
        var inf = KtTeam.Info(c.Doc);
        string? central = inf?.Central;
        if (central == null && KtTeam.IsCentral(c.Doc) && DocPathHook != null) central = DocPathHook();
        if (central == null)
        {
            yield return c.Text("đường dẫn TỆP TRUNG TÂM", null, true);
            if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
            try { central = Path.GetFullPath(c.R.Text.Trim().Trim('"')); }
            catch { c.Note("Đường dẫn không hợp lệ."); yield break; }
        }
        if (!File.Exists(central)) { c.Note("Không tới được tệp trung tâm " + central); yield break; }
        var bs = KtTeam.Backups(central);
        var log = KtTeam.ReadLog(central);
        if (bs.Count == 0) { c.Note("Chưa có bản trung tâm cũ nào (bản lưu tạo mỗi lần DONGBO ghi đè trung tâm)."); yield break; }
        // Each backup line takes its time, user and note from the log entry with the same version,
        // when one exists. The size is shown in whole kilobytes by integer division, so a
        // 1500-byte backup shows as 1 KB.
        var lines = bs.Select(b => {
            var e = log.FirstOrDefault(x => x.Ver == b.Key);
            return $"  bản {b.Key}" + (e != null ? $" — {e.Time} — {e.User}: {e.Note}" : "") + $" ({new FileInfo(b.Value).Length / 1024} KB)";
        }).ToList();
        c.Report($"Bản trung tâm cũ — {Path.GetFileName(central)}",
            $"Phiên bản trung tâm hiện tại: {(log.Count == 0 ? 0 : log.Max(e => e.Ver))}\nBản lưu (tối đa {20}):\n" + string.Join("\n", lines));
        // The default version is the key of the last backup in the list, and the typed number is
        // rounded, so 3.6 selects version 4.
        yield return c.Number("phiên bản muốn xem / khôi phục", bs.Last().Key);
        if (c.R.None) yield break;
        int ver = (int)Math.Round(c.R.Num);
        var bk = bs.FirstOrDefault(b => b.Key == ver);
        // bs holds key/value pairs, so FirstOrDefault returns a pair with a null path when no
        // backup has that version.
        if (bk.Value == null) { c.Note($"Không có bản lưu phiên bản {ver}."); yield break; }
        yield return c.Key($"BẢN {ver} [X mở xem (bản sao chỉ để xem) / K KHÔI PHỤC thành tệp trung tâm] <X>", "X K", "X");
        // Any answer other than K, including the default X, only copies the backup to the temp
        // folder, overwriting an earlier copy of the same version, and leaves the central file
        // untouched.
        if (!c.R.Is("K"))
        {
            string tmp = Path.Combine(Path.GetTempPath(), "Lorlefen_" + Path.GetFileNameWithoutExtension(central) + "_ban" + ver + ".dwg");
            File.Copy(bk.Value, tmp, true);
            if (TeamOpenHook != null) TeamOpenHook(tmp);
            c.Note($"Bản {ver} chép ra {tmp}" + (TeamOpenHook != null ? " (đã mở — chỉ để xem / chép phần cần sang bản sao)." : "."));
            yield break;
        }
        // Restoring needs a second confirmation whose default is K, so pressing Enter here
        // cancels.
        yield return c.Key($"KHÔI PHỤC trung tâm về bản {ver}: mọi người phải tạo lại bản sao, thay đổi chưa đồng bộ của họ không ghép được nữa [C có / K không] <K>",
            "C K", "K");
        if (!c.R.Is("C")) yield break;
        string user = inf != null ? inf.User : TeamUserDefault();
        string? err = KtTeam.Restore(central, user, ver, out int newVer);
        if (err != null) { c.Note("KHÔI PHỤC: " + err); yield break; }
        string msg = $"Đã KHÔI PHỤC tệp trung tâm về bản {ver} (thành phiên bản {newVer}; bản trước vào bản lưu).";
        // Đang mở bản sao của trung tâm → làm lại bản sao theo trung tâm luôn.
        string? cur = inf != null && DocPathHook != null ? DocPathHook() : null;
        // Runs only when the open drawing is a local copy with a known path. The copy is rebuilt
        // from the restored central at the new version so it does not keep changes based on the
        // replaced version.
        if (inf != null && !string.IsNullOrEmpty(cur))
        {
            CadDocument? cd = null;
            try { cd = DalmerixCad.Open(central); } catch (Exception ex) { msg += " Không mở lại được trung tâm: " + ex.Message; }
            if (cd != null)
            {
                KtTeam.MakeLocal(cd, central, inf.User, newVer);
                // The stored view state is carried over from the open drawing so the rebuilt copy
                // keeps the user's view.
                var vs = KtTeam.XGet(c.Doc, "LORLEFEN_VIEWSTATE");
                if (vs != null) KtTeam.XSet(cd, "LORLEFEN_VIEWSTATE", vs);
                DalmerixCad.Save(cd, cur);
                // The open document is marked stale and the reload is deferred through c.Later.
                // The path is captured in a local so the deferred call uses this value.
                inf.Stale = true; inf.Reopen = cur;
                if (TeamReloadHook != null) { string lp = cur; c.Later(() => TeamReloadHook!(lp)); msg += " Bản sao của anh làm lại theo trung tâm."; }
                else msg += $" Mở lại {cur} để làm tiếp.";
            }
        }
        c.Note(msg);
    }

    // Một ô của khung dung sai: D đầu = đường kính, M / L / S cuối = điều kiện vật liệu;
    // ô chuẩn viết hoa, "/M" "/L" "/S" = điều kiện vật liệu của chuẩn.
    internal static string TolField(string? s, bool datum)
    {
        // Null or blank input gives an empty cell.
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        string pfx = "";   // ⌀ đứng TRƯỚC giá trị dung sai
        string si = "";    // hậu tố điều kiện vật liệu
        char glyph;
        if (datum)
        {
            // A datum cell splits at a '/' after the first character. For "a/m" the result is
            // "A{\Fgdt;m}". An unknown suffix is dropped, and "/M" with nothing before it is kept
            // as typed, just uppercased.
            int sm = s.IndexOf('/');   // /M /L /S điều kiện vật liệu
            if (sm > 0)
            {
                string f = s[(sm + 1)..].Trim().ToLowerInvariant();
                s = s[..sm].Trim();
                if (f is "m" or "l" or "s") si = "{\\Fgdt;" + f + "}";
            }
            return s.ToUpperInvariant() + si;
        }
        // A leading D is read as the diameter sign only when a digit or '.' follows it, so "DIA"
        // stays as text. For "D0.05M" the prefix is added and s becomes "0.05M".
        if (s.Length > 1 && (s[0] == 'D' || s[0] == 'd') && (char.IsDigit(s[1]) || s[1] == '.'))
        {
            pfx = "{\\Fgdt;n}";   // ký hiệu đường kính
            s = s[1..];
        }
        glyph = char.ToLowerInvariant(s[^1]);
        // A trailing M, L or S is a material condition only when it follows a digit or '.'.
        // "0.05M" becomes "0.05" plus the m glyph, giving "{\Fgdt;n}0.05{\Fgdt;m}" overall.
        if (s.Length > 1 && glyph is 'm' or 'l' or 's' && (char.IsDigit(s[^2]) || s[^2] == '.'))
        {
            si = "{\\Fgdt;" + glyph + "}";
            s = s[..^1];
        }
        return pfx + s + si;
    }

    // Khung dung sai hình học: tối đa hai hàng (khung ghép), mỗi hàng gồm ký hiệu,
    // dung sai và tới ba chuẩn.
    static IEnumerable<Ask> ToleranceCmd(ScriptCtx c)
    {
        // The accepted keys come from TolSyms, and the chosen key is matched back
        // case-insensitively to find the symbol character for the first cell.
        string keys = string.Join(" ", TolSyms.Select(k => k.Key));
        string list = "Vitri/Dongtam/Doixung/Songsong/Vuonggoc/Goc/Tru/Phang/Tron/Thang/BDMat/BDDuong/Dao/DAOTp";
        var rows = new List<string>();
        for (int row = 0; row < 2; row++)   // tối đa 2 hàng (khung ghép)
        {
            yield return c.Key(row == 0 ? $"ký hiệu đặc tính [{list}]" : $"hàng thứ hai (khung ghép) — ký hiệu [{list}] hoặc Enter = xong", keys,
                row == 0 ? "VITRI" : null);
            // Cancelling the symbol on the first row ends the command. On the second row it only
            // finishes input, so a single-row frame is kept.
            if (c.R.None || c.R.Key == null) { if (row == 0) yield break; else break; }
            char sym = TolSyms.First(k => k.Key.Equals(c.R.Key, StringComparison.OrdinalIgnoreCase)).Value;
            yield return c.Text("dung sai (D đầu = đường kính, M / L / S cuối = điều kiện vật liệu — vd. D0.05M)",
                row == 0 ? "D0.05" : "D0.02");
            if (c.R.None) yield break;
            var parts = new List<string> { "{\\Fgdt;" + sym + "}", TolField(c.R.Text, false) };
            // Up to three datum cells per row. The first blank answer stops asking, so a datum
            // cannot be skipped and a later one still given.
            for (int d = 1; d <= 3; d++)
            {
                yield return c.Text($"chuẩn {d} (A, B…; \"/M\" = điều kiện vật liệu) hoặc Enter = không có");
                if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) break;
                parts.Add(TolField(c.R.Text, true));
            }
            rows.Add(string.Join("%%v", parts));   // %%v = vách ngăn giữa các ô
        }
        yield return c.Point("điểm đặt khung dung sai (giữa cạnh trái hàng đầu)");
        if (c.R.None) yield break;
        var tol = new Tolerance { InsertionPoint = new XYZ(c.R.X, c.R.Y, 0), Direction = XYZ.AxisX,
            Text = string.Join("\n", rows) };
        // The style is the header's current dimension style when that name exists, otherwise
        // "Standard". If neither is found, no style is assigned.
        DimensionStyle? ds = null;
        string cur = c.Doc.Header.CurrentDimensionStyleName;
        if (!string.IsNullOrEmpty(cur)) c.Doc.DimensionStyles.TryGetValue(cur, out ds);
        ds ??= c.Doc.DimensionStyles.TryGetValue("Standard", out var sd) ? sd : null;
        if (ds != null) tol.Style = ds;
        c.Ed.ApplyCurrent(tol);
        c.Ed.AddEntities(new List<Entity> { tol }, "TOLERANCE");
        c.Note("TOLERANCE: " + rows.Count + " hàng — kiểu kích thước " + (ds?.Name ?? "?"));
    }

    // Đăng ký các lệnh hệ tọa độ người dùng
    static void RegUcs()
    {
        Reg("UCS", "HỆ TỌA ĐỘ NGƯỜI DÙNG", "UCS -UCS HTD", UcsCmd);
        Reg("UCSICON", "BIỂU TƯỢNG UCS", "UCSICON", UcsIconCmd);
        Reg("PLAN", "MẶT BẰNG THEO UCS", "PLAN", PlanCmd);
        // The shortcut commands reuse UcsOption with a fixed option key, so they behave exactly
        // like that option of UCS. UCSMAN calls UcsNamed with true, while the NA option calls it
        // with false.
        Reg("UCSMAN", "UCS CÓ TÊN", "UCSMAN DDUCS UC", c => UcsNamed(c, true));
        Reg("UCSWORLD", "UCS THẾ GIỚI", "UCSW", c => UcsQuick(c, "W"));
        Reg("UCSPREV", "UCS TRƯỚC", "UCSP", c => UcsQuick(c, "P"));
        Reg("UCSOBJ", "UCS THEO ĐỐI TƯỢNG", "UCSOB", c => UcsQuick(c, "OB"));
        Reg("UCSVP", "UCS RIÊNG KHUNG NHÌN", "UCSVP", UcsVpCmd);
    }

    // UCSVP: lưu UCS trong từng khung nhìn, hay để khung tự theo UCS chung khi đổi
    static IEnumerable<Ask> UcsVpCmd(ScriptCtx c)
    {
        var vp = c.C.ViewportNow?.Invoke();
        if (vp == null) { c.Note("UCSVP: chỉ dùng khi làm việc trong khung nhìn của Layout (MSPACE)"); yield break; }
        yield return c.Key($"UCS riêng khung nhìn [0 theo UCS chung / 1 lưu UCS riêng] <" + (vp.UcsPerViewport ? "1" : "0") + ">",
            "0 1", vp.UcsPerViewport ? "1" : "0");
        if (c.R.None || c.R.Key == null) yield break;
        bool on = c.R.Key == "1";
        // Choosing the value already set changes nothing and records no undo step.
        if (on == vp.UcsPerViewport) { c.Note("UCSVP = " + (on ? 1 : 0) + " (không đổi)"); yield break; }
        var cur = UcsOps.Read(c.Doc, false);
        var o0 = vp.UcsOrigin; var x0 = vp.UcsXAxis; var y0 = vp.UcsYAxis;
        // Turning the setting on stores the current shared UCS in the viewport. With an angle of
        // 90° the X axis is (0,1,0) and the Y axis is (-1,0,0). The undo action restores the flag
        // and all three saved vectors.
        double cs = Math.Cos(cur.Ang), sn = Math.Sin(cur.Ang);
        c.Ed.RunFn("UCSVP", () => { vp.UcsPerViewport = on;
            if (on) { vp.UcsOrigin = new XYZ(cur.X, cur.Y, 0); vp.UcsXAxis = new XYZ(cs, sn, 0); vp.UcsYAxis = new XYZ(-sn, cs, 0); } },
            () => { vp.UcsPerViewport = !on; vp.UcsOrigin = o0; vp.UcsXAxis = x0; vp.UcsYAxis = y0; }, new() { vp });
        c.Note(on ? "Khung nhìn lưu UCS riêng (UCSVP 1): " + UcsOps.Describe(cur, "")
                  : "Khung nhìn theo UCS chung (UCSVP 0)");
    }

    static IEnumerable<Ask> UcsQuick(ScriptCtx c, string key)
    {
        // Refused while a block is being edited, because the block editor works in world
        // coordinates.
        if (c.Ed.BlockEdit != null) { c.Note("Đang sửa block: trình sửa block dùng WCS"); yield break; }
        var cur = UcsOps.Read(c.Doc, c.Ed.InPaper);
        foreach (var a in UcsOption(c, key, cur)) yield return a;
    }

    // Đặt UCS hiện hành (hoàn tác / làm lại được)
    static void UcsSet(ScriptCtx c, UcsFrame f, string label, string name, bool remember = true)
    {
        var doc = c.Doc; var ps = c.Ed.InPaper;
        var old = UcsOps.Read(doc, ps); var oldName = UcsOps.Name(doc, ps);
        // The angle is normalised, and origin components below 1e-12 are snapped to exactly 0 so
        // the stored and described frame has no round-off noise.
        f.Ang = UcsOps.NormAngle(f.Ang);
        if (Math.Abs(f.X) < 1e-12) f.X = 0; if (Math.Abs(f.Y) < 1e-12) f.Y = 0;
        // ghi UCS cũ vào lịch sử (trừ khi đang quay về UCS trước)
        if (remember) UcsOps.Remember(doc, ps, old);
        // The write and the name change form one step with an undo action that restores both. No
        // entities are passed because only drawing settings change.
        c.Ed.RunFn(label, () => { UcsOps.Write(doc, ps, f); UcsOps.SetName(doc, ps, name); },
            () => { UcsOps.Write(doc, ps, old); UcsOps.SetName(doc, ps, oldName); }, new List<Entity>());
        c.Note("UCS hiện hành: " + UcsOps.Describe(f, name));
    }

    static IEnumerable<Ask> UcsCmd(ScriptCtx c)
    {
        if (c.Ed.BlockEdit != null) { c.Note("Đang sửa block: trình sửa block dùng WCS"); yield break; }
        var cur = UcsOps.Read(c.Doc, c.Ed.InPaper);
        c.Note("UCS hiện hành: " + UcsOps.Describe(cur, UcsOps.Name(c.Doc, c.Ed.InPaper)));
        yield return c.Point("gốc UCS hoặc [NA có tên / OB theo đối tượng / P trước / V theo khung nhìn / W thế giới / Z xoay quanh Z / 3 ba điểm / X / Y / ZA / F] <W>",
            null, "NA OB P V W Z 3 X Y ZA F");
        // Pressing Enter at the first prompt applies the default World option.
        if (c.R.None) { UcsSet(c, UcsFrame.World, "UCS thế giới", ""); yield break; }
        if (c.R.Key != null)
        {
            foreach (var a in UcsOption(c, c.R.Key, cur)) yield return a;
            yield break;
        }
        var o = c.R.P;
        yield return c.Point("điểm trên trục X <giữ hướng trục>", o, null, null);
        // Không chỉ điểm thứ hai thì giữ hướng trục X hiện hành.
        double ang = cur.Ang;
        // The X direction comes from the second point. If it is cancelled, or lies within 1e-9 of
        // the origin (squared distance under 1e-18), the current angle is kept.
        if (!c.R.None)
        {
            double dx = c.R.X - o.X, dy = c.R.Y - o.Y;
            if (dx * dx + dy * dy < 1e-18) c.Note("Điểm trùng gốc — giữ hướng trục X");
            else ang = Math.Atan2(dy, dx);
        }
        UcsSet(c, new UcsFrame { X = o.X, Y = o.Y, Ang = ang }, "UCS", "");
    }

    // Các tùy chọn UCS dùng chung cho UCS và các lệnh tắt
    static IEnumerable<Ask> UcsOption(ScriptCtx c, string key, UcsFrame cur)
    {
        bool ps = c.Ed.InPaper;
        switch (key)
        {
            case "W":
                UcsSet(c, UcsFrame.World, "UCS thế giới", ""); break;
            case "ZA": case "F": case "X": case "Y":
                c.Note("UCS nghiêng ra 3D (xoay quanh trục X / Y, trục Z, mặt) chưa hỗ trợ — Lorlefen làm việc trên mặt phẳng XY");
                break;
            // Going back to a previous UCS passes remember false, so the frame being left is not
            // pushed onto the history again.
            case "P":
                var prev = UcsOps.Previous(c.Doc, ps);
                if (prev == null) c.Note("Không còn UCS trước");
                else UcsSet(c, prev.Value, "UCS trước", "", false);
                break;
            case "V":
            {
                // In paper space the twist is taken as 0. Otherwise the UCS keeps its origin and
                // is turned by minus the view twist, so its X axis runs along the screen.
                double twist = ps ? 0 : ViewTwistNow(c);
                UcsSet(c, new UcsFrame { X = cur.X, Y = cur.Y, Ang = -twist }, "UCS theo khung nhìn", "");
                break;
            }
            case "Z":
                yield return c.Number("góc xoay quanh trục Z (độ)", 90, new XY(cur.X, cur.Y), false, true);
                if (c.R.None) break;
                // The entered degrees are added to the current angle, so 90 on a frame at 30°
                // gives 120°.
                UcsSet(c, new UcsFrame { X = cur.X, Y = cur.Y, Ang = cur.Ang + c.R.Num * Math.PI / 180 },
                    "UCS xoay " + F(c.R.Num) + "°", "");
                break;
            case "3":
            {
                yield return c.Point("gốc mới <giữ gốc>");
                var o3 = c.R.None ? new XY(cur.X, cur.Y) : c.R.P;
                yield return c.Point("điểm trên chiều dương trục X", o3);
                if (c.R.None) break;
                var px = c.R.P;
                double dx = px.X - o3.X, dy = px.Y - o3.Y;
                if (dx * dx + dy * dy < 1e-18) { c.Note("Điểm trùng gốc"); break; }
                yield return c.Point("điểm trên mặt XY, phía Y dương <chấp nhận>", o3);
                // Lorlefen chỉ có UCS quay quanh Z: điểm thứ ba ở phía Y âm vẫn nhận, chỉ báo lại
                if (!c.R.None && dx * (c.R.Y - o3.Y) - dy * (c.R.X - o3.X) < 0)
                    c.Note("Điểm thứ ba ở phía Y âm (UCS lật trục Z) — Lorlefen giữ trục Z hướng lên, dùng hướng trục X");
                UcsSet(c, new UcsFrame { X = o3.X, Y = o3.Y, Ang = Math.Atan2(dy, dx) }, "UCS ba điểm", "");
                break;
            }
            case "OB":
                yield return c.Pick("chọn đối tượng để căn UCS");
                if (c.R.None) break;
                // A cancelled pick or a pick with no entity leaves the UCS unchanged. ObjectUcs
                // returns null with a reason when it cannot build a frame from the entity.
                if (c.R.Ent == null) break;
                string why;
                var obj = ObjectUcs(c.R.Ent, c.R.X, c.R.Y, cur, out why);
                if (obj == null) c.Note(why);
                else UcsSet(c, obj.Value, "UCS theo đối tượng", "");
                break;
            case "NA":
                foreach (var a in UcsNamed(c, false)) yield return a;
                break;
        }
    }

    static double ViewTwistNow(ScriptCtx c)
    {
        var vp = c.C.ViewportNow?.Invoke();
        // Uses the twist of the active layout viewport when there is one, otherwise the document's
        // view twist.
        return vp?.TwistAngle ?? UcsOps.ViewTwist(c.Doc);
    }
}
