/*
 * Interprets one scripted step: the verb picks an action on this window, such as the drawing, the
 * camera, recording, the dialogs or the command controller, and the argument text supplies its
 * parameters. The method returns null on success, or a message string that tells the caller what
 * went wrong or how to use the step. Most steps that change the UI then await StudioSettle, so the
 * next step sees a settled screen. Input paths resolve against baseDir and output paths against
 * studioOutDir. Steps share window state with one another: pace, keyframes, the stop flag,
 * recording, fps and the scripted cursor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The caller runs the steps one after another and treats any non-null result as a failure.
    /// Some steps, such as cmds, note and kcinfo, report through StudioSay and still return null,
    /// so the script keeps going.
    /// </summary>
    private async Task<string> StudioStep(string verb, string arg, string baseDir)
    {
        // The words are the argument split by StudioWords. A few steps read the raw arg instead,
        // to keep spaces inside file names or values.
        string[] words = StudioWords(arg);
        double cam;
        // This local shadows the field of the same name. The field is read as this.studioSeg only
        // where cam play needs a default.
        double studioSeg;
        double x;
        double y;
        switch (verb)
        {
            case "new":
                NewDrawing();
                await StudioSettle();
                return null;

            case "open":
            {
                // A relative path is combined with baseDir, and a null baseDir counts as an empty
                // string. For example, "a.dwg" with baseDir "C:\s" becomes "C:\s\a.dwg".
                string path = Path.IsPathRooted(arg) ? arg : Path.Combine(baseDir ?? "", arg);
                if (!File.Exists(path))
                    return "không có tệp " + path;
                // A false return from OpenPath is turned into an error message. A successful open
                // is followed by a fit, so the whole drawing is shown.
                if (!await OpenPath(path, false))
                    return "không mở được " + path;
                await StudioSettle();
                View.EnsureFit();
                return null;
            }

            case "frame":
            {
                // "frame window" passes 0 × 0 to StudioSetFrame, which is the only way to skip the
                // size check below.
                if (words.Length == 1 && words[0].ToLowerInvariant() == "window")
                {
                    await StudioSetFrame(0, 0);
                    return null;
                }
                // One word such as "1920x1080" or "1920×1080" is lowercased, the sign × is mapped
                // to x and the text is split into two parts. Two separate words "1920 1080" are
                // used as they are.
                string[] parts = words.Length == 1 ? words[0].ToLowerInvariant().Replace('×', 'x').Split('x') : words;
                int w, h;
                // Sizes below 160 × 120 are refused. For example, "100x100" fails and returns the
                // usage example.
                if (parts.Length != 2 || !int.TryParse(parts[0], out w) || !int.TryParse(parts[1], out h) || w < 160 || h < 120)
                    return "cỡ khung không hợp lệ (vd. 1920x1080)";
                return await StudioSetFrame(w, h) ? null : "không đặt được khung " + w + " × " + h;
            }

            case "ui":
            {
                // The position in this array is the mode passed to StudioSetUi: full is 0, clean
                // is 1, cmd is 2 and canvas is 3. Matching ignores case.
                int ui = Array.IndexOf(new[] { "full", "clean", "cmd", "canvas" }, arg.ToLowerInvariant());
                if (ui < 0)
                    return "giao diện: full | clean | cmd | canvas";
                StudioSetUi(ui);
                await StudioSettle();
                return null;
            }

            case "fps":
                // The frame rate is refused while a recording is running, so it only applies to
                // the next rec start.
                if (studioRec != null)
                    return "đang ghi — đặt fps trước rec start";
                if (arg != "30" && arg != "60")
                    return "fps: 30 | 60";
                // The int.Parse call is safe because the line above only lets "30" or "60"
                // through.
                studioFps = int.Parse(arg);
                return null;

            case "out":
                try
                {
                    string dir = Path.IsPathRooted(arg) ? arg : Path.Combine(baseDir ?? "", arg);
                    // A failure to create the directory, for example a bad path or no access, is
                    // caught below and its message is returned.
                    Directory.CreateDirectory(dir);
                    StudioSetOut(dir);
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }

            case "rec":
            {
                // "stop" is checked first, so any words after it are ignored.
                if (words.Length >= 1 && words[0].ToLowerInvariant() == "stop")
                {
                    StudioRecStop();
                    return null;
                }
                if (words.Length < 1 || words[0].ToLowerInvariant() != "start")
                    return "rec start [tên.mp4] [screen] | rec stop";
                // The word "screen" may appear anywhere after "start". The first other word is
                // taken as the file name, so "rec start screen demo.mp4" gives screen = true and
                // name = "demo.mp4".
                bool screen = words.Skip(1).Any(q => q.ToLowerInvariant() == "screen");
                string name = words.Skip(1).FirstOrDefault(q => q.ToLowerInvariant() != "screen");
                await StudioSettle();
                // The third flag is the opposite of screen. If the start fails, studioNote is
                // returned as the error.
                if (!StudioRecStart(name, screen, !screen))
                    return studioNote;
                if (screen)
                    await Task.Delay(700);
                return null;
            }

            case "shot":
                await StudioSettle();
                // An empty argument saves "shot.png" in studioOutDir. A false result from
                // StudioShot becomes a message that there is nothing to capture.
                return StudioShot(Path.IsPathRooted(arg) ? arg : Path.Combine(studioOutDir, arg.Length > 0 ? arg : "shot.png")) ? null : "chưa có gì để chụp";

            case "wait":
                if (!StudioNum(arg, out studioSeg) || studioSeg < 0.0)
                    return "wait <giây>";
                // The wait runs through StudioAnimate with no callback. It differs from sleep,
                // which waits in real time through Task.Delay.
                await StudioAnimate(studioSeg, null);
                return null;

            case "pace":
                // The pace is the delay in seconds for each typed character, limited to 0 through
                // 2. It is read by the dlg name and dlg set typing loops.
                if (!StudioNum(arg, out studioSeg) || studioSeg < 0.0 || studioSeg > 2.0)
                    return "pace <giây mỗi ký tự>";
                studioPace = studioSeg;
                return null;

            case "view":
            {
                if (words.Length == 1 && words[0].ToLowerInvariant() == "extents")
                {
                    // The array from StudioCamExtents is used as centre x, centre y and view
                    // height, the same order as the three numbers of the explicit form.
                    double[] ext = StudioCamExtents();
                    StudioCamSet(ext[0], ext[1], ext[2]);
                    await StudioSettle();
                    return null;
                }
                // Exactly three numbers are required, and the height must be positive. Zero or a
                // negative height returns the usage message.
                if (words.Length != 3 || !StudioNum(words[0], out x) || !StudioNum(words[1], out y) || !StudioNum(words[2], out cam) || cam <= 0.0)
                    return "view <x> <y> <cao> | view extents";
                StudioCamSet(x, y, cam);
                await StudioSettle();
                return null;
            }

            case "glide":
                // The "glide <seconds> extents" form is tried first. Otherwise exactly four
                // numbers are needed: the duration, x, y and a positive height.
                if (words.Length == 2 && StudioNum(words[0], out studioSeg) && words[1].ToLowerInvariant() == "extents")
                {
                    await StudioGlide(studioSeg, StudioCamExtents());
                    return null;
                }
                if (words.Length != 4 || !StudioNum(words[0], out studioSeg) || !StudioNum(words[1], out x) || !StudioNum(words[2], out y) || !StudioNum(words[3], out cam) || cam <= 0.0)
                    return "glide <giây> <x> <y> <cao> | glide <giây> extents";
                await StudioGlide(studioSeg, new double[] { x, y, cam });
                return null;

            case "ribbon":
            {
                // A negative index from RibbonTabIndex means no tab matched, and the unknown name
                // is echoed back in the message.
                int tab = RibbonTabIndex(arg);
                if (tab < 0)
                    return "không có thẻ ribbon \"" + arg + "\"";
                SelectRibbonTab(tab);
                await StudioSettle();
                return null;
            }

            case "sleep":
                if (!StudioNum(arg, out studioSeg) || studioSeg < 0.0 || studioSeg > 600.0)
                    return "sleep <giây thật>";
                // Real time, capped at 600 seconds, so sleep 1.5 waits 1500 ms.
                await Task.Delay((int)(studioSeg * 1000.0));
                await StudioSettle();
                return null;

            case "mbtd":
            {
                // An empty argument gives an empty sub. It then fails through to the shown check
                // or the usage message further down.
                string sub = words.Length != 0 ? words[0].ToLowerInvariant() : "";
                if (sub == "wait")
                {
                    // The timeout defaults to 30 seconds. A second word replaces it only if it
                    // parses to a positive number.
                    double timeout = 30.0;
                    if (words.Length > 1 && (!StudioNum(words[1], out timeout) || timeout <= 0.0))
                        return "mbtd wait [giây]";
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // The loop starts after a 120 ms pause and then polls every 50 ms. It ends
                    // when the window is shown and not busy, when the timeout passes, or when
                    // studioStop is set.
                    await Task.Delay(120);
                    while ((!TestMbtdShown || TestMbtdBusy) && stopwatch.Elapsed.TotalSeconds < timeout && !studioStop)
                        await Task.Delay(50);
                    await StudioSettle();
                    // The result is checked again after settling, so a timeout or a stop returns
                    // the not-ready message that includes the timeout.
                    return TestMbtdShown && !TestMbtdBusy ? null : "cửa sổ Mặt bằng tự động chưa sẵn sàng sau " + timeout.ToString("0.#", StudioCi) + " giây";
                }
                if (sub == "load")
                {
                    // Substring(4) drops the word "load"; this relies on sub being "load", and
                    // keeps any spaces in the file name.
                    string file = arg.Substring(4).Trim();
                    if (!Path.IsPathRooted(file))
                        file = Path.Combine(baseDir ?? "", file);
                    if (!File.Exists(file))
                        return "không có tệp " + file;
                    return StudioMbtdLoad(file);
                }
                if (sub == "edit")
                {
                    // Mode 2 is the default when no number follows "edit".
                    int mode = 2;
                    if (words.Length > 1 && !int.TryParse(words[1], out mode))
                        return "mbtd edit [0 | 1 | 2]";
                    // A false result from TestMbtdEditOpen is reported as having no layout to
                    // edit.
                    if (!TestMbtdEditOpen(mode))
                        return "không mở được khung kéo thả (chưa có bố trí)";
                    await StudioSettle();
                    return null;
                }
                if (sub == "floor")
                {
                    int floor;
                    if (words.Length != 2 || !int.TryParse(words[1], out floor))
                        return "mbtd floor <tầng từ 0>";
                    // Changing the floor requires the edit pane to be open already.
                    if (!TestMbtdEditShown)
                        return "khung kéo thả chưa mở";
                    TestMbtdEditFloor = floor;
                    await StudioSettle();
                    return null;
                }
                if (sub == "editdraw")
                {
                    if (!TestMbtdEditShown)
                        return "khung kéo thả chưa mở";
                    // The draw is posted to the UI thread rather than called directly, and
                    // StudioSettle then lets it run.
                    Dispatcher.UIThread.Post(TestMbtdEditDraw);
                    await StudioSettle();
                    return null;
                }
                // load, edit, floor, editdraw and wait are handled above this check, so they work
                // before the window is shown. The sub-steps below need it to be shown.
                if (!TestMbtdShown)
                    return "cửa sổ Mặt bằng tự động chưa mở";
                if (sub == "set")
                {
                    if (words.Length != 3)
                        return "mbtd set <tên ô> <giá trị>";
                    // A false result from TestMbtdSet means no field has that name.
                    return TestMbtdSet(words[1], words[2]) ? null : "không có ô \"" + words[1] + "\"";
                }
                if (sub == "step")
                {
                    int dir;
                    if (words.Length != 2 || !int.TryParse(words[1], out dir))
                        return "mbtd step <-1 | 1>";
                    TestMbtdStep(dir);
                    await StudioSettle();
                    return null;
                }
                if (sub == "draw")
                {
                    void act() => TestMbtdDraw();
                    Dispatcher.UIThread.Post(act);
                    await StudioSettle();
                    return null;
                }
                if (sub == "close")
                {
                    TestMbtdClose();
                    await StudioSettle();
                    return null;
                }
                if (sub == "info")
                {
                    // The index is shown 1-based. For example, TestMbtdIndex 0 out of 3 plans
                    // prints "1".
                    StudioSay("MBTD: " + TestMbtdPlans + " phương án, đang xem " + (TestMbtdIndex + 1) + " — " + TestMbtdTitle + " | " + TestMbtdMsg);
                    return null;
                }
                return "mbtd load <tệp.mbtd> | edit [n] | floor <k> | editdraw | wait | set <tên ô> <giá trị> | step <n> | draw | close | info";
            }

            case "orbit":
            {
                if (words.Length < 2 || !StudioNum(words[0], out x) || !StudioNum(words[1], out y))
                    return "orbit <dx> <dy> [giây]";
                studioSeg = 0.0;
                if (words.Length > 2 && (!StudioNum(words[2], out studioSeg) || studioSeg < 0.0))
                    return "orbit <dx> <dy> [giây]";
                // The live pane is used when Live3DOn is set, and the test pane otherwise. Neither
                // existing gives the message about turning on the 3D pane.
                var pane = Live3DOn ? Pane3D : Main3DForTest;
                if (pane == null)
                    return "chưa bật khung 3D (cmd 3DS hoặc SWISO)";
                // done holds the progress value already applied, so each callback orbits only by
                // the change since the last one.
                double done = 0.0;
                await StudioAnimate(studioSeg, t =>
                {
                    // The steps add up to t times dx and dy. For example, callbacks at t = 0.25
                    // and then t = 0.6 orbit by 0.25·dx and then 0.35·dx, 0.6·dx in total.
                    pane.Cam.Orbit((t - done) * x, (t - done) * y);
                    done = t;
                    pane.Invalidate();
                });
                return null;
            }

            case "where":
                StudioSay("Khung nhìn: " + StudioCamText(StudioCamNow()));
                return null;

            case "note":
                StudioSay("Ghi chú: " + arg);
                return null;

            case "cmds":
            {
                // The argument is split on '|' into a command followed by its answers, each
                // trimmed. For example, "LINE|0,0|10,0|" gives "LINE", "0,0", "10,0" and "".
                List<string> steps = arg.Split('|').Select(q => q.Trim()).ToList();
                if (steps.Count == 0 || steps[0] == "")
                    return "cmds <lệnh>|<đáp>|…";
                string fail = null;
                // Ctl.DynOn is saved and turned off for the run. The finally block puts it back
                // even when a submit throws.
                bool dyn = Ctl.DynOn;
                Ctl.DynOn = false;
                try
                {
                    for (int i = 0; i < steps.Count; i++)
                    {
                        string step = steps[i];
                        // The first step is always submitted. A later empty step is submitted only
                        // while the controller is still busy, where it acts as an empty answer,
                        // and it is skipped once the command has finished.
                        if (i == 0 || step != "" || !Ctl.IsIdle)
                        {
                            try
                            {
                                Ctl.Submit(step);
                            }
                            catch (Exception ex)
                            {
                                // The first exception stops the loop. Its step and message are
                                // kept for the report instead of being thrown.
                                fail = "LỖI ở \"" + step + "\": " + ex.Message;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Ctl.DynOn = dyn;
                }
                // The controller message is read before the Escape calls below, so the report
                // shows what the run itself produced.
                string msg = Ctl.Message ?? "";
                UpdatePrompt();
                View.InvalidateScene();
                // A command still waiting for input counts as a failure that quotes the pending
                // prompt. Up to two Escapes then try to return the controller to idle, and any
                // error from them is ignored.
                if (fail == null && !Ctl.IsIdle)
                {
                    fail = "lệnh chưa xong — nhắc \"" + Ctl.Prompt + "\"";
                    try
                    {
                        Ctl.Escape();
                        if (!Ctl.IsIdle)
                            Ctl.Escape();
                    }
                    catch
                    {
                    }
                }
                // The outcome is reported through StudioSay, not through the return value, so a
                // failed cmds step does not stop the script. Line breaks in the message are
                // flattened to keep the report on one line.
                StudioSay((fail == null ? "ok   " : "HỎNG ") + steps[0] +
                    (msg.Length > 0 ? " — " + msg.Replace("\r", " ").Replace("\n", " ⏎ ") : "") +
                    (fail != null ? " — " + fail : ""));
                await StudioSettle();
                return null;
            }

            case "kcinfo":
            {
                StringBuilder sb = new StringBuilder();
                // Numbers are printed with at most one decimal place using StudioCi. For example,
                // 3.25 prints as "3.3" or "3.2" depending on rounding, and 4.0 prints as "4".
                Func<double, string> F = q => q.ToString("0.#", StudioCi);
                try
                {
                    // Errors while reading the storeys and items are caught and written into the
                    // report as one line. The lot and plan sections below still run.
                    var kc = KcCad.Open(Ed);
                    foreach (TorvoLia.Storey s in TorvoLia.Storeys.Get(kc))
                    {
                        sb.AppendLine(string.Concat("TANG ", s.Name, " cao ", F(s.Elev),
                            s.HasRegion ? (" vùng " + F(s.X0) + "," + F(s.Y0) + " → " + F(s.X1) + "," + F(s.Y1) + " gốc " + F(s.Ox) + "," + F(s.Oy)) : " (không vùng)",
                            s.Arch ? " KT" : ""));
                    }
                    sb.AppendLine("KC loại: " + string.Join(", ", kc.Items.Select(i => i.Type + ":" + i.Name)));
                }
                catch (Exception ex) { sb.AppendLine("TANG lỗi: " + ex.Message); }
                sb.AppendLine("Lô: HasLot " + TorvoLia.PlanState.HasLot + " O " +
                    F(TorvoLia.PlanState.Ox) + "," + F(TorvoLia.PlanState.Oy) + " U " +
                    F(TorvoLia.PlanState.Ux) + "," + F(TorvoLia.PlanState.Uy));
                // The edit plan takes priority over the current plan when both exist.
                TorvoLia.PgPlan p = TorvoLia.PlanState.EditPlan ?? TorvoLia.PlanState.Current;
                if (p != null)
                {
                    sb.AppendLine("Nhà " + F(p.W) + " × " + F(p.D) +
                        (p.Grid != null ? " lưới X " + string.Join(" ", p.Grid.Xs.Select(F)) +
                            " | Y " + string.Join(" ", p.Grid.Ys.Select(F)) +
                            " cột " + F(p.Grid.CW) + "×" + F(p.Grid.CD) : " (không lưới)"));
                    foreach (TorvoLia.PgFloor fl in p.Floors)
                    {
                        sb.AppendLine("  " + fl.Title + " cao " + F(fl.Height) + ": " +
                            fl.Cols.Count + " cột — " +
                            string.Join(" ", fl.Cols.Select(c => "[" + F(c.X0) + "," + F(c.Y0) + "–" +
                                F(c.X1) + "," + F(c.Y1) + "]")));
                        // The single Stair and the Stairs list are merged, and null entries are
                        // dropped.
                        foreach (TorvoLia.PgStair st in new[] { fl.Stair }.Concat(fl.Stairs).Where(s => s != null))
                            sb.AppendLine("    thang lọt lòng " + F(st.X0) + "," + F(st.Y0) +
                                " – " + F(st.X1) + "," + F(st.Y1));
                        // Only cells of the listed kinds, or cells marked Air, are printed.
                        foreach (TorvoLia.PgCell c in fl.Cells.Where(c => c.Kind == "TM" || c.Kind == "THANG" ||
                            c.Kind == "THONG" || c.Kind == "GT" || c.Air))
                            sb.AppendLine("    ô " + c.Kind + " " + c.Name + " " + F(c.X0) + "," +
                                F(c.Y0) + " – " + F(c.X1) + "," + F(c.Y1));
                        // Exterior walls that are not low are reduced to one bounding box, from
                        // the smallest X0 and Y0 to the largest X1 and Y1. The line is skipped
                        // when there are none.
                        var ext = fl.Walls.Where(w => w.Ext && !w.Low).ToList();
                        if (ext.Count > 0)
                            sb.AppendLine("    tường bao bao " + F(ext.Min(w => w.X0)) + "," + F(ext.Min(w => w.Y0)) +
                                " – " + F(ext.Max(w => w.X1)) + "," + F(ext.Max(w => w.Y1)));
                    }
                }
                else
                {
                    sb.AppendLine("không có bố trí MBTD");
                }
                StudioSay("KCINFO\n" + sb);
                return null;
            }

            case "saveas":
            {
                // --- saveas: lưu cảnh thành tệp khác (vd. tinh.dwg)
                if (arg.Length == 0)
                    return "saveas <tệp.dwg>";
                // Unlike open, a relative path resolves against studioOutDir. The target directory
                // is created before SaveTo is called.
                string path = Path.IsPathRooted(arg) ? arg : Path.Combine(studioOutDir, arg);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return SaveTo(path) ? null : "không lưu được " + path;
            }

            case "zoom":
            {
                // The factor must be positive, and an optional second word sets the glide
                // duration, which defaults to 0.
                if (words.Length < 1 || !StudioNum(words[0], out cam) || cam <= 0.0)
                    return "zoom <hệ số> [giây]";
                studioSeg = 0.0;
                if (words.Length > 1 && (!StudioNum(words[1], out studioSeg) || studioSeg < 0.0))
                    return "zoom <hệ số> [giây]";
                double[] now = StudioCamNow();
                // The centre stays where it is and the view height is divided by the factor. For
                // example, height 100 with zoom 2 glides to height 50, which is closer, and zoom
                // 0.5 glides to 200.
                await StudioGlide(studioSeg, new double[]
                {
                    now[0],
                    now[1],
                    now[2] / cam
                });
                return null;
            }

            case "pan":
            {
                if (words.Length < 2 || !StudioNum(words[0], out x) || !StudioNum(words[1], out y))
                    return "pan <dx> <dy> [giây]";
                studioSeg = 0.0;
                if (words.Length > 2 && (!StudioNum(words[2], out studioSeg) || studioSeg < 0.0))
                    return "pan <dx> <dy> [giây]";
                double[] now = StudioCamNow();
                ViewXf view = View.View;
                // The view width in drawing units is the height times the view's width-to-height
                // ratio, with H held to at least 1 to avoid dividing by zero. For example, height
                // 100 on an 1600 × 800 view gives a width of 200.
                double width = now[2] * view.W / Math.Max(1.0, view.H);
                // dx is counted in view widths and dy in view heights. With the numbers above,
                // "pan 0.5 0" moves the centre x by 100.
                await StudioGlide(studioSeg, new double[]
                {
                    now[0] + x * width,
                    now[1] + y * now[2],
                    now[2]
                });
                return null;
            }

            case "cam":
            {
                string sub = words.Length != 0 ? words[0].ToLowerInvariant() : "";
                if (sub == "clear")
                {
                    // The keyframe list is shared by the cam steps until it is cleared.
                    studioKeys.Clear();
                    return null;
                }
                if (sub == "add")
                {
                    if (words.Length == 1)
                    {
                        // With no extra words, the current camera becomes a keyframe. The extents
                        // form and the explicit form add a fixed view instead.
                        studioKeys.Add(StudioCamNow());
                        return null;
                    }
                    if (words.Length == 2 && words[1].ToLowerInvariant() == "extents")
                    {
                        studioKeys.Add(StudioCamExtents());
                        return null;
                    }
                    if (words.Length != 4 || !StudioNum(words[1], out x) || !StudioNum(words[2], out y) || !StudioNum(words[3], out cam) || cam <= 0.0)
                        return "cam add [<x> <y> <cao> | extents]";
                    studioKeys.Add(new double[] { x, y, cam });
                    return null;
                }
                if (sub == "play")
                {
                    // The seconds per segment default to the studioSeg field. A given value must
                    // be positive.
                    studioSeg = this.studioSeg;
                    if (words.Length > 1 && (!StudioNum(words[1], out studioSeg) || studioSeg <= 0.0))
                        return "cam play [giây mỗi đoạn]";
                    // At least two keyframes are needed, since the path is played segment by
                    // segment between them.
                    if (studioKeys.Count < 2)
                        return "cần ít nhất 2 điểm camera";
                    await StudioPlayPath(studioSeg);
                    return null;
                }
                return "cam add | cam clear | cam play";
            }

            case "type":
                // type and typeonly differ only in the flag passed to StudioType.
                await StudioType(arg, true);
                return null;

            case "typeonly":
                await StudioType(arg, false);
                return null;

            case "enter":
                // Enter is posted to the UI thread, then the step settles and pauses 0.12 s.
                // Escape below is sent directly without settling first.
                Dispatcher.UIThread.Post(() => StudioKey(Key.Enter));
                await StudioSettle();
                await StudioAnimate(0.12, null);
                return null;

            case "esc":
                StudioKey(Key.Escape);
                await StudioAnimate(0.12, null);
                return null;

            case "cmd":
                // The command runs on the UI thread, followed by the prompt update and a scene
                // redraw. StudioSettle gives the posted work a chance to run before the step
                // returns.
                Dispatcher.UIThread.Post(() =>
                {
                    Ctl.Submit(arg);
                    UpdatePrompt();
                    View.InvalidateScene();
                });
                await StudioSettle();
                return null;

            case "dlg":
            {
                string sub = words.Length != 0 ? words[0].ToLowerInvariant() : "";
                // rest is the raw argument after the sub word, trimmed, so its inner spaces are
                // kept. For example, "click Save as" gives the rest "Save as".
                string rest = arg.Length > sub.Length ? arg.Substring(sub.Length).Trim() : "";
                if (sub == "wait")
                {
                    // The wait lasts 5 seconds by default and polls every 25 ms for a top dialog.
                    // It also ends early when studioStop is set.
                    studioSeg = 5.0;
                    if (words.Length > 1 && (!StudioNum(words[1], out studioSeg) || studioSeg <= 0.0))
                        return "dlg wait [giây]";
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    while (StudioTopDialog() == null && stopwatch.Elapsed.TotalSeconds < studioSeg && !studioStop)
                        await Task.Delay(25);
                    await StudioSettle();
                    return StudioTopDialog() != null ? null : "không thấy hộp thoại nào mở sau " + studioSeg.ToString("0.#", StudioCi) + " giây";
                }
                Window dlg = StudioTopDialog();
                // Closing when no dialog is open counts as success, so a close step can be
                // repeated safely.
                if (dlg == null && sub == "close")
                    return null;
                if (dlg == null)
                    return "không có hộp thoại đang mở";
                if (sub == "close")
                {
                    dlg.Close();
                    await StudioSettle();
                    return null;
                }
                if (sub == "name")
                {
                    if (words.Length < 2)
                        return "dlg name <tên điều khiển> <giá trị>";
                    string nm = words[1];
                    // The value is everything in rest after the first occurrence of the control
                    // name, so it may contain spaces. With only a name given, the value is empty.
                    string val = words.Length > 2 ? rest.Substring(rest.IndexOf(nm, StringComparison.Ordinal) + nm.Length).Trim() : "";
                    // The control is looked up by Name among all visual descendants of the dialog,
                    // and the first match is used.
                    Control ctl = dlg.GetVisualDescendants().OfType<Control>().FirstOrDefault(q => q.Name == nm);
                    if (ctl == null)
                        return "hộp \"" + dlg.Title + "\" không có điều khiển \"" + nm + "\"";
                    if (ctl is TextBox tb)
                    {
                        // The text box is cleared and then filled one character at a time at
                        // studioPace, with the caret kept at the end. Typing stops early when
                        // studioStop is set.
                        tb.Focus();
                        tb.Text = "";
                        await StudioAnimate(studioPace, null);
                        foreach (char ch in val)
                        {
                            if (studioStop)
                                break;
                            tb.Text += ch;
                            tb.CaretIndex = tb.Text.Length;
                            await StudioAnimate(studioPace, null);
                        }
                        return null;
                    }
                    if (ctl is ComboBox combo)
                    {
                        List<string> items = combo.Items.Cast<object>().Select(q => q == null ? "" : q.ToString()).ToList();
                        int idx;
                        // A numeric value is used as the item index. Otherwise the item whose text
                        // matches the value, ignoring case, is chosen. An index out of range lists
                        // the available items.
                        if (!int.TryParse(val, out idx))
                            idx = items.FindIndex(q => string.Equals(q, val, StringComparison.OrdinalIgnoreCase));
                        if (idx < 0 || idx >= items.Count)
                            return "ô chọn \"" + nm + "\" không có mục \"" + val + "\" (có: " + string.Join(" | ", items) + ")";
                        combo.SelectedIndex = idx;
                        await StudioSettle();
                        return null;
                    }
                    if (ctl is ToggleButton toggle)
                    {
                        // Only "1" or "true", ignoring case, checks the toggle. Any other value
                        // unchecks it.
                        toggle.IsChecked = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                        await StudioSettle();
                        return null;
                    }
                    return "điều khiển \"" + nm + "\" (" + ctl.GetType().Name + ") chưa đặt được bằng kịch bản";
                }
                if (sub == "click")
                {
                    // The button is found by its Content text, trimmed and compared with rest
                    // ignoring case. The click is raised as a routed Click event posted to the UI
                    // thread.
                    Button b = dlg.GetVisualDescendants().OfType<Button>()
                        .FirstOrDefault(q => string.Equals(q.Content?.ToString()?.Trim(), rest, StringComparison.OrdinalIgnoreCase));
                    if (b == null)
                        return "hộp \"" + dlg.Title + "\" không có nút \"" + rest + "\"";
                    Dispatcher.UIThread.Post(() => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
                    await StudioSettle();
                    return null;
                }
                if (sub == "set")
                {
                    int gap = rest.IndexOfAny(new[] { ' ', '\t' });
                    int nth;
                    // The first word of rest is the 1-based box number, and the remaining text is
                    // the value. For example, "2 hello world" types "hello world" into the second
                    // box.
                    if (!int.TryParse(gap < 0 ? rest : rest.Substring(0, gap), out nth) || nth < 1)
                        return "dlg set <ô thứ mấy> <giá trị>";
                    // Only text boxes that are visible, enabled and not read-only are counted, in
                    // visual-tree order.
                    List<TextBox> boxes = dlg.GetVisualDescendants().OfType<TextBox>()
                        .Where(q => q.IsEffectivelyVisible && q.IsEffectivelyEnabled && !q.IsReadOnly).ToList();
                    if (nth > boxes.Count)
                        return "hộp \"" + dlg.Title + "\" chỉ có " + boxes.Count + " ô nhập";
                    TextBox tb = boxes[nth - 1];
                    string val = gap < 0 ? "" : rest.Substring(gap + 1).Trim();
                    tb.Focus();
                    tb.Text = "";
                    await StudioAnimate(studioPace, null);
                    foreach (char ch in val)
                    {
                        if (studioStop)
                            break;
                        tb.Text += ch;
                        tb.CaretIndex = tb.Text.Length;
                        await StudioAnimate(studioPace, null);
                    }
                    return null;
                }
                return "dlg wait [giây] | dlg click <chữ trên nút> | dlg set <ô thứ mấy> <giá trị> | dlg name <tên điều khiển> <giá trị> | dlg close";
            }

            case "move":
            case "click":
                if (words.Length < 2 || !StudioNum(words[0], out x) || !StudioNum(words[1], out y))
                    return verb + " <x> <y> [giây]";
                // The pointer moves over 0.6 s by default, and an optional third word overrides
                // that.
                studioSeg = 0.6;
                if (words.Length > 2 && (!StudioNum(words[2], out studioSeg) || studioSeg < 0.0))
                    return verb + " <x> <y> [giây]";
                await StudioMouseTo(x, y, studioSeg);
                // For a click, the pointer first moves there, then a 0.1 s pause, the controller
                // click at the same coordinates and another 0.1 s pause.
                if (verb == "click")
                {
                    await StudioAnimate(0.1, null);
                    RunCmd(() => Ctl.OnClick(x, y));
                    View.InvalidateVisual();
                    await StudioAnimate(0.1, null);
                }
                return null;

            case "rclick":
                // The right click goes to the controller without moving the pointer, so it acts
                // wherever the last move or click left it.
                RunCmd(() => Ctl.OnRightClick());
                View.InvalidateVisual();
                await StudioAnimate(0.12, null);
                return null;

            case "cursor":
                if (arg.ToLowerInvariant() != "off")
                    return "cursor off (con trỏ hiện lại khi move / click)";
                try
                {
                    // Any error from OnLeave is ignored. Setting studioMx to NaN then clears the
                    // scripted cursor position before the redraw.
                    Ctl.OnLeave();
                }
                catch
                {
                }
                studioMx = double.NaN;
                View.InvalidateVisual();
                await StudioSettle();
                return null;

            case "exit":
                // An active recording is stopped before the window closes.
                if (studioRec != null)
                    StudioRecStop();
                StudioSay("Kịch bản: exit");
                // NoClosePrompt is set before Close is posted. The close runs at Background
                // priority, after this step has returned.
                NoClosePrompt = true;
                Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
                return null;

            default:
                // An unknown verb is reported back with its name, and no action is taken.
                return "không biết bước \"" + verb + "\"";
        }
    }
}
