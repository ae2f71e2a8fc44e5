/*
 * Runs an automated check of the click-to-edit numbers drawn in several dialogs and windows. For
 * each command it installs an `AvaUi.DialogShown` handler and then opens the dialog, either by
 * sending the command or through `ShowLibrary`. The handler picks a hot number from the drawing,
 * clicks it and commits a new value through `PvEdit`. It then redraws, checks that the bound data
 * or text box took the value, stores a note and the pass flag in locals captured by the closure,
 * and presses cancel. After the dialog returns, those locals are reported through `Ok`, and
 * screenshots are written into `dir`. `PvEdit.Quiet` stays set for the whole run and is cleared in
 * `finally`, together with the handler and any open editor.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using TorvoLia;

namespace Dalmerix.Studio;

static class AvaTestPvEdit
{
    // chụp phần vẽ của cửa sổ, đúng theo tỉ lệ hiển thị
    static void Snap(Window d, string path)
    {
        try
        {
            var s = d.RenderScaling;
            // The pixel size is the client size times the render scaling, and the DPI is 96 times
            // the same factor. For example, 800×600 at scaling 1.5 gives a 1200×900 bitmap at 144
            // DPI, so the capture matches what is shown.
            var px = new PixelSize((int)(d.ClientSize.Width * s), (int)(d.ClientSize.Height * s));
            // A window with almost no area has nothing worth saving, so no bitmap is created.
            if (px.Width < 2 || px.Height < 2) return;
            using (var bmp = new RenderTargetBitmap(px, new Avalonia.Vector(96 * s, 96 * s)))
            {
                bmp.Render(d);
                bmp.Save(path);
            }
        }
        catch { /* không chụp được: bỏ qua lần này */ }
    }

    /// <summary>
    /// This returns the first control in the visual tree with that exact `Name`, or null.
    /// </summary>
    static Control? Find(Window d, string name)
        => d.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name);

    static void Press(Window d, string name)
    {
        // If no button has that name, the window is closed directly so that the test never leaves
        // a dialog open.
        if (Find(d, name) is Button b) b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else d.Close();
    }

    // chụp hình rồi đợi thêm một nhịp
    static async System.Threading.Tasks.Task Draw(Window d, string? png = null)
    {
        // Without an explicit path, the capture goes to one temp file that each call overwrites.
        // It still forces a render before the 150 ms pause.
        Snap(d, png ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pv_tmp.png"));
        await System.Threading.Tasks.Task.Delay(150);
    }

    /// <summary>
    /// This is a linear search that returns the first matching index, or -1 when nothing matches or
    /// the list is empty.
    /// </summary>
    static int IndexOf(List<string> hots, Func<string, bool> pick)
    {
        for (int i = 0; i < hots.Count; i++) if (pick(hots[i])) return i;
        return -1;
    }

    public static async System.Threading.Tasks.Task Run(MainWindow w, string dir,
        System.Text.StringBuilder log, Action<bool, string> Ok)
    {
        PvEdit.Quiet = true;
        try
        {
            // Any running command is escaped first, so each `Send` below starts from an idle
            // controller.
            if (!w.Ctl.IsIdle) w.Ctl.Escape();

            // ---- QLD / QLM: hình kết cấu ----
            foreach (var cmd in new[] { "QLD", "QLM" })
            {
                // `note` and `ok` are written inside the async handler and read after `Send`
                // returns. A null note is reported as the dialog not appearing.
                string? note = null;
                bool ok = false;
                AvaUi.DialogShown = async d =>
                {
                    // Only `MainForm` is exercised here; any other dialog that opens is closed at
                    // once.
                    if (d is not MainForm mf) { d.Close(); return; }
                    try
                    {
                        await System.Threading.Tasks.Task.Delay(300);
                        // dữ liệu mẫu, không đụng cái đang mở
                        if (mf.TestItems.Count == 0) { mf.TestAddItem(); await System.Threading.Tasks.Task.Delay(200); }
                        else mf.TestSelectItem(0);
                        // hình sẽ ở đâu là thuộc cấu kiện, vài hình đầu rỗng là chuyện thường
                        var hots = new List<string>();
                        // At least one pass runs even when there are no view names. The loop stops
                        // at the first view that has a hot without '#', and `hots` keeps the list
                        // from the last view visited.
                        for (int v = 0; v < Math.Max(1, mf.TestViewNames.Count); v++)
                        {
                            mf.TestSelectView(v);
                            await System.Threading.Tasks.Task.Delay(150);
                            mf.TestRefresh();
                            await Draw(d);
                            hots = mf.TestHots;
                            log.AppendLine($"     {cmd} hình {v} ({(v < mf.TestViewNames.Count ? mf.TestViewNames[v] : "?")}): {string.Join(" ", hots.Take(14))}");
                            if (hots.Any(h => !h.Contains('#'))) break;
                        }

                        // chọn số khớp với giá trị của cấu kiện, gõ thêm 50 rồi kiểm tra cấu kiện đã nhận
                        int i4 = IndexOf(hots, h => !h.Contains(',') && !h.Contains('#') && !h.StartsWith("g:")
                            && Math.Abs(mf.TestValue(h.Split('=')[0]) - double.Parse(h.Split('=')[1], CultureInfo.InvariantCulture)) < 0.5);
                        // The first choice is a single-key hot whose displayed value is within 0.5
                        // of the model value. If none qualifies, any hot without '#' is used.
                        if (i4 < 0) i4 = IndexOf(hots, h => !h.Contains('#'));
                        string n1 = $"không có số sửa được", n2 = "";
                        bool ok1 = false, ok2 = true;
                        if (i4 >= 0)
                        {
                            // Hot text has the form "keys=value", with the keys joined by commas.
                            // For "a,b=300", `key` is "a", `n` is 2 and `v0` is 300.
                            string key = hots[i4].Split('=')[0].Split(',')[0];
                            int n = hots[i4].Split('=')[0].Split(',').Length;
                            double v0 = double.Parse(hots[i4].Split('=')[1], CultureInfo.InvariantCulture);
                            var opened = mf.TestClickHot(i4);
                            await Draw(d, System.IO.Path.Combine(dir, $"pv_{cmd.ToLowerInvariant()}.png"));
                            // A hot that covers several parameters opens a choice list instead of
                            // an editor. It passes only if the list has exactly `n` entries and
                            // the first one, which corresponds to `key`, can be chosen.
                            if (opened && n > 1) opened = PvEdit.QuietChoices == n && PvEdit.TestChoose(0);
                            var r = opened ? PvEdit.TestCommit((v0 + 50).ToString(CultureInfo.InvariantCulture))
                                                       : "không mở ô";
                            mf.TestRefresh();
                            await Draw(d);
                            // A null result from `TestCommit` means the value was accepted. The
                            // model value must then equal `v0 + 50`; for example, 250 must become
                            // 300.
                            ok1 = r == null && Math.Abs(mf.TestValue(key) - (v0 + 50)) < 1e-6;
                            n1 = $"{hots.Count} số sửa được; bấm {hots[i4]}{(n > 1 ? $" (menu {n} thông số → {key})" : "")} = {v0} → gõ {v0 + 50}: {r ?? "đã áp"}, cấu kiện {key} = {mf.TestValue(key)} {ok1}";
                        }

                        // QLD: quay về hình đầu và sửa nhịp dầm thứ nhất
                        if (cmd == "QLD")
                        {
                            // The `spans#0` hot is searched for on the first view, so QLD goes
                            // back there before searching.
                            mf.TestSelectView(0);
                            await System.Threading.Tasks.Task.Delay(150);
                            mf.TestRefresh();
                            await Draw(d);
                        }
                        // The search runs for both commands, but its result is used only for QLD.
                        // For QLM, `ok2` stays true.
                        int i5 = IndexOf(mf.TestHots, h => h.StartsWith("spans#0="));
                        if (cmd == "QLD")
                        {
                            ok2 = false;
                            if (i5 >= 0)
                            {
                                var hs = mf.TestHots;
                                double s0 = double.Parse(hs[i5].Split('=')[1], CultureInfo.InvariantCulture);
                                var opened = mf.TestClickHot(i5);
                                // If clicking did not open an editor directly but offered choices,
                                // the first choice is taken.
                                if (!opened && PvEdit.QuietChoices > 0) opened = PvEdit.TestChoose(0);
                                var r = opened ? PvEdit.TestCommit((s0 + 300).ToString(CultureInfo.InvariantCulture))
                                                           : "không mở ô";
                                mf.TestRefresh();
                                await Draw(d);
                                // With s0 = 4500, a redrawn hot "spans#0=4800" passes, and so does
                                // a combined hot that contains `spans#0` and ends in "=4800".
                                ok2 = r == null && mf.TestHots.Any(h => h.StartsWith("spans#0=" + (s0 + 300))
                                                                        || (h.Contains("spans#0") && h.EndsWith("=" + (s0 + 300))));
                                n2 = $"; nhịp 1 = {s0} → {s0 + 300}: {r ?? "đã áp"} {ok2}";
                            }
                            else n2 = "; KHÔNG thấy số nhịp dầm";
                        }
                        ok = ok1 && ok2;
                        note = n1 + n2;
                    }
                    catch (Exception e) { note = "LỖI " + e.Message; }
                    // Cancel is pressed after success and after an exception alike, which lets
                    // `Send` return and the loop continue.
                    Press(d, "cancel");
                };
                w.Send(cmd);
                await System.Threading.Tasks.Task.Delay(200);
                // The handler is cleared right away so that it cannot catch a dialog opened by a
                // later step.
                AvaUi.DialogShown = null;
                if (!w.Ctl.IsIdle) w.Ctl.Escape();
                Ok(ok, $"{cmd} (hình kết cấu): " + (note ?? "hộp không hiện"));
            }

            // ---- THANG: hình và số sửa được ----
            {
                string? note = null;
                bool ok = false;
                AvaUi.DialogShown = async d =>
                {
                    if (d is not StairForm sf) { d.Close(); return; }
                    try
                    {
                        // The stair drawing is rebuilt before its hots are read, so the list
                        // reflects the current form values.
                        sf.TestRebuild();
                        await System.Threading.Tasks.Task.Delay(300);
                        await Draw(d);
                        var v = sf.TestPv;
                        // Each hot becomes the same "key1,key2=text" form used above, with the
                        // text taken from the first parameter.
                        var hots = v.TestHots.Select(h => string.Join(",", h.Ps.Select(p => p.Key)) + "=" + h.Ps[0].Text).ToList();
                        int i = IndexOf(hots, h => !h.Contains(','));
                        if (i < 0) note = $"{hots.Count} số sửa được (không có số chỉ một thông số)";
                        else
                        {
                            string key = hots[i].Split('=')[0];
                            double v0 = double.Parse(hots[i].Split('=')[1], CultureInfo.InvariantCulture);
                            var opened = v.TestClickHot(i);
                            await Draw(d, System.IO.Path.Combine(dir, "pv_thang.png"));
                            var r = opened ? PvEdit.TestCommit((v0 + 100).ToString(CultureInfo.InvariantCulture)) : "không mở ô";
                            // ô mới phải hiện đúng giá trị
                            var t = Find(d, key) as TextBox;
                            ok = r == null && t != null && t.Text == (v0 + 100).ToString(CultureInfo.InvariantCulture);
                            note = $"{hots.Count} số sửa được ({string.Join(" ", hots.Take(8))}); bấm {key} → {v0 + 100}: ô = {(t != null ? t.Text : "?")} {r}";
                        }
                    }
                    catch (Exception e) { note = "LỖI " + e.Message; }
                    // The dialog closes on every path, including errors caught above.
                    Press(d, "cancel");
                };
                w.Send("THANG");
                await System.Threading.Tasks.Task.Delay(200);
                AvaUi.DialogShown = null;
                if (!w.Ctl.IsIdle) w.Ctl.Escape();
                Ok(ok, "THANG (hình cầu thang): " + (note ?? "hộp không hiện"));
            }

            // ---- CỬA đi/sổ: sơ đồ kích thước ----
            if (KtDoors.FindLibrary() == null) Ok(false, "CỬA: không thấy thư viện (đặt DALMERIX_LIB)");
            else
            {
                // Kind 1 checks the door sketch and kind 2 the window sketch; only kind 2 also
                // requires a `sill=` hot.
                foreach (int kind in new[] { 1, 2 }) // 1 đi, 2 sổ
                {
                    string? note = null;
                    bool ok = false;
                    AvaUi.DialogShown = async d =>
                    {
                        if (d is not DoorDialog dd) { d.Close(); return; }
                        try
                        {
                            await System.Threading.Tasks.Task.Delay(150);
                            // The first library item is picked when one exists, so the sketch has
                            // something to show.
                            if (dd.TestCount > 0) dd.TestPick(0);
                            await System.Threading.Tasks.Task.Delay(150);
                            await Draw(d);
                            var hh = dd.TestSketchHots;
                            bool keys = hh.Any(h => h.StartsWith("width=")) && hh.Any(h => h.StartsWith("height="))
                                        && hh.Any(h => h.StartsWith("thick=")) && (kind != 2 || hh.Any(h => h.StartsWith("sill=")));
                            int i = IndexOf(hh, h => h.StartsWith("width="));
                            // The width hot is clicked only if it was found; otherwise the commit
                            // step reports that no box opened.
                            bool opened = i >= 0 && dd.TestSketchClick(i);
                            await Draw(d, System.IO.Path.Combine(dir, kind == 1 ? "pv_door.png" : "pv_window.png"));
                            var r = opened ? PvEdit.TestCommit("1200") : "không mở ô";
                            await System.Threading.Tasks.Task.Delay(100);
                            await Draw(d);
                            // The trailing space keeps a box text such as "w=12000 …" from
                            // counting as 1200.
                            bool boxes = (dd.TestBoxes ?? "").StartsWith("w=1200 ");
                            bool drawn = dd.TestSketchHots.Contains("width=1200");
                            ok = keys && r == null && boxes && drawn;
                            note = $"sơ đồ {string.Join(" ", hh)} → bấm rộng, gõ 1200: {r ?? "đã áp"}; ô {dd.TestBoxes}; vẽ lại {drawn}";
                        }
                        catch (Exception e) { note = "LỖI " + e.Message; }
                        Press(d, "cancel");
                    };
                    // No delay follows this call; `ok` and `note` are read immediately after it.
                    w.ShowLibrary(false, kind);
                    AvaUi.DialogShown = null;
                    if (!w.Ctl.IsIdle) w.Ctl.Escape();
                    Ok(ok, (kind == 1 ? "CỬA ĐI" : "CỬA SỔ") + " (sơ đồ kích thước): " + (note ?? "hộp không hiện"));
                }
            }

            // ---- MBTD: kích thước lô và cao tầng là số gõ được trên hình ----
            if (!w.TestMbtdShown)
            {
                // The MBTD window is opened only when it is not already shown. The test then polls
                // up to 30 × 100 ms, about 3 s, for it to appear.
                w.Send("MBTD");
                for (int k = 0; k < 30 && !w.TestMbtdShown; k++) await System.Threading.Tasks.Task.Delay(100);
            }
            // Pending changes are flushed, and the test then waits up to 300 × 100 ms, about 30 s,
            // while the window reports busy.
            w.TestMbtdFlush();
            for (int k = 0; k < 300 && w.TestMbtdBusy; k++) await System.Threading.Tasks.Task.Delay(100);
            var mw = w.TestMbtdWindow;
            {
                string? note = null;
                bool ok = false;
                if (mw == null) note = "cửa sổ MBTD không hiện";
                else
                {
                    await Draw(mw);
                    var hots = w.TestMbtdHots;
                    bool keys = hots.Any(h => h.StartsWith("w=")) && hots.Any(h => h.StartsWith("d=")) && hots.Any(h => h.StartsWith("h1="));
                    int i = IndexOf(hots, h => h.StartsWith("w="));
                    // The current width is kept as text so that it can be restored exactly
                    // afterwards.
                    string? w0 = w.TestMbtdGet("w");
                    bool opened = i >= 0 && w.TestMbtdClickHot(i);
                    await Draw(mw, System.IO.Path.Combine(dir, "pv_mbtd.png"));
                    // If `w0` is null or does not parse, `w5` stays 0 and the target becomes 0.5.
                    double.TryParse(w0, NumberStyles.Float, CultureInfo.InvariantCulture, out double w5);
                    // For example, a width of 12.3 gives a target of 12.8, formatted as "12.8".
                    // The "0.###" format drops trailing zeros, so the string comparisons below
                    // match the hot text.
                    double target = Math.Round(w5 + 0.5, 2);
                    string target_s = target.ToString("0.###", CultureInfo.InvariantCulture);
                    var r = opened ? PvEdit.TestCommit(target_s) : "không mở ô";
                    await System.Threading.Tasks.Task.Delay(700); // dựng lại mảng nặng hơn đợi bình thường
                    // The rebuild triggered by the commit is flushed and awaited the same way
                    // before any result is read.
                    w.TestMbtdFlush();
                    for (int k = 0; k < 300 && w.TestMbtdBusy; k++) await System.Threading.Tasks.Task.Delay(100);
                    await Draw(mw);
                    string? w1 = w.TestMbtdGet("w");
                    bool redrawn = w.TestMbtdHots.Any(h => h == "w=" + target_s);
                    // The check passes only if all three hot keys were present, the commit
                    // succeeded, the stored value reads back as the target, and the redrawn hot
                    // shows it.
                    ok = keys && r == null && w1 == target_s && redrawn;
                    note = $"{hots.Count} số ({string.Join(" ", hots)}); rộng {w0} m → gõ {target_s}: {r ?? "đã áp"}; ô w = {w1}; hình mới {redrawn}";
                    // The original width is written back so that later checks see the unchanged
                    // lot.
                    if (w0 != null) w.TestMbtdSet("w", w0); // trả như cũ
                }
                // The window is closed whether or not it appeared or passed.
                w.TestMbtdClose();
                await System.Threading.Tasks.Task.Delay(100);
                Ok(ok, "MBTD (kích thước lô / cao tầng): " + note);
            }
        }
        finally { PvEdit.Quiet = false; PvEdit.TestClose(); AvaUi.DialogShown = null; }
    }
}
