using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // recent-files list
    List<KeyValuePair<string, bool>> FillRecentInto(MenuItem recentMenu)
    {
        var shown = new List<KeyValuePair<string, bool>>();
        if (recentMenu == null) return shown;
        recentMenu.Items.Clear();
        var items = RecentList();
        if (items.Count == 0)
        {
            recentMenu.Items.Add(new MenuItem { Header = Lang.T("(chưa có)"), IsEnabled = false });
            return shown;
        }
        int i = 1;
        foreach (var p in items)
        {
            // A file that no longer exists stays listed but greyed out, and the returned pairs
            // report which entries still exist.
            string f = p; bool ok = File.Exists(f);
            shown.Add(new KeyValuePair<string, bool>(f, ok));
            var mi = new MenuItem { Header = i + "  " + Path.GetFileName(f) + (ok ? "" : Lang.T("  (không còn trên đĩa)")), IsEnabled = ok };
            ToolTip.SetTip(mi, f);
            mi.Click += (_, _) => { OpenPath(f); CmdBox.Focus(); };
            recentMenu.Items.Add(mi);
            i++;
        }
        recentMenu.Items.Add(new Separator());
        var clr = new MenuItem { Header = Lang.T("Xóa danh sách") };
        // Only the file is deleted; the menu is rebuilt on the next fill.
        clr.Click += (_, _) => { try { File.Delete(RecentPath); } catch { } };
        recentMenu.Items.Add(clr);
        return shown;
    }

    // Drop DWG / DXF files onto the window to open them, one tab per file.
    static bool IsDrawingFile(string p) { string e = (System.IO.Path.GetExtension(p) ?? "").ToLowerInvariant(); return e == ".dwg" || e == ".dxf"; }

    void InitFileDrop()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // DragOver scans the dropped items the same way Drop does, so the cursor shows Copy
            // only when at least one existing .dwg/.dxf file is among them.
            e.DragEffects = DropFiles(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Bubble, true);

        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var files = DropFiles(e);
            if (files.Count > 0) { OpenMany(files); e.Handled = true; }
        }, RoutingStrategies.Bubble, true);
    }

    static List<string> DropFiles(DragEventArgs e)
    {
        var out_ = new List<string>();
        try
        {
            var items = e.DataTransfer == null ? null : DataTransferExtensions.TryGetFiles(e.DataTransfer);
            if (items != null) foreach (var it in items)
            {
                string? p = StorageProviderExtensions.TryGetLocalPath(it);
                // Only local paths to existing drawing files are accepted; items with no local
                // path are skipped.
                if (!string.IsNullOrEmpty(p) && IsDrawingFile(p) && File.Exists(p)) out_.Add(p);
            }
        }
        catch { }
        return out_;
    }

    public async void OpenMany(IEnumerable<string> files)
    {
        // The list is copied first and opened one file at a time, so each open finishes before the
        // next starts and one failure does not stop the rest.
        foreach (var f in files.ToList())
        {
            try { await OpenPath(f); }
            catch (Exception ex) { AddHistory("Không mở được " + Path.GetFileName(f) + ": " + ex.Message); }
        }
        CmdBox.Focus();
    }

    // Autosave — every SaveTime minutes (SAVETIME; 0 = off), and only from idle state, and only a changed
    // drawing. Each document keeps one fixed file — its own name — and it is overwritten
    // on the next change, so disk use is bounded: at most one copy per open document.
    void InitAutoSave()
    {
        // The timer ticks every 30 seconds, but the elapsed-time check below is what sets the real
        // interval, so SAVETIME is honoured to within about 30 seconds.
        autoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        autoTimer.Tick += (_, _) =>
        {
            try { if (!NoClosePrompt && Ctl.SaveTime > 0 && (DateTime.Now - lastAutoSave).TotalMinutes >= Ctl.SaveTime) AutoSaveNow(false); }
            catch { }
        };
        autoTimer.Start();
        // A clean exit deletes every backup, so anything left in RecoverDir at the next start came
        // from a run that did not close normally.
        Closed += (_, _) => { autoTimer.Stop(); DropAllAutoSaves(); };
    }

    // change counter per tab
    void TrackChanges(DocTab t)
    {
        changeNo[t] = 0;
        t.Ed!.Changed += () =>
        {
            // A tab removed by ForgetTab is no longer in the map, so a late Changed event does not
            // re-add it.
            if (!changeNo.ContainsKey(t)) return;
            changeNo[t] = changeNo.GetValueOrDefault(t) + 1;
            // Deleting the backup also clears autoSavedAt, so the next real change is saved again.
            if (!t.Ed!.Modified) DropAutoSave(t);  // an undo back to the saved state needs no backup
        };
    }

    // A tab keeps one file, named with its own name plus a fixed PID and a per-session seq:
    //   <name>_<pid>_<n>.dwg + .txt sidecar. Overwritten in place, so one tab is ever one file.
    string AutoIdOf(DocTab t)
    {
        if (!autoId.TryGetValue(t, out var id))
        {
            string nm = System.IO.Path.GetFileNameWithoutExtension(t.Name ?? "");
            if (string.IsNullOrEmpty(nm)) nm = "BanVe";
            // Invalid file name characters become '_' so the name can be used inside RecoverDir;
            // e.g. "A:B" becomes "A_B".
            nm = new string(nm.Select(ch => System.IO.Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            // The process id keeps two running instances apart, and the session counter keeps two
            // tabs with the same name apart; e.g. "Nha_4120_3". The id is built once and then
            // reused, so a tab always writes to the same file.
            autoId[t] = id = $"{nm}_{Environment.ProcessId}_{++autoSeq}";
        }
        return id;
    }

    // Write the autosave now, for every document with an unsaved change since the last one. force
    // skips the idle check — used on exit.
    public int AutoSaveNow(bool force)
    {
        // Returning 0 here leaves lastAutoSave untouched, so the 30-second timer keeps retrying
        // until the editor is idle.
        if (!force && !Ctl.IsIdle) return 0;          // never interrupt a command in progress
        if (regenBusy) return 0;                       // a regen is running
        // Stamped before the loop, so even a pass that fails or saves nothing waits a full
        // SaveTime before the timer tries again.
        lastAutoSave = DateTime.Now;
        int saved = 0;
        foreach (var t in Tabs.ToList())
        {
            int curCh = changeNo.GetValueOrDefault(t);
            // Skips a tab that has no unsaved change, or whose change counter has not moved since
            // its last backup; autoSavedAt defaults to -1 so a tab never backed up always counts
            // as changed once it is modified.
            if (!t.Ed!.Modified || autoSavedAt.GetValueOrDefault(t, -1) == curCh) continue;
            string id = AutoIdOf(t);
            string path = System.IO.Path.Combine(RecoverDir, id + ".dwg");
            string tmp = System.IO.Path.Combine(RecoverDir, id + ".dcadtmp.dwg");
            try
            {
                System.IO.Directory.CreateDirectory(RecoverDir);
                DalmerixCad.Save(t.Doc!, tmp);
                // Moving the finished temp file over the backup replaces it in one step, so a
                // crash mid-save leaves the previous backup intact rather than a half-written one.
                System.IO.File.Move(tmp, path, true);
                System.IO.File.WriteAllLines(System.IO.Path.Combine(RecoverDir, id + ".txt"),
                    new[] { "path=" + t.Path, "name=" + System.IO.Path.GetFileNameWithoutExtension(t.Name ?? ""),
                            "time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "pid=" + Environment.ProcessId },
                    new System.Text.UTF8Encoding(false));
                // Recorded only after the dwg and its sidecar are both written, so a failed save
                // is retried on the next tick.
                autoSavedAt[t] = curCh;
                saved++;
            }
            catch (Exception ex)
            {
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                System.Diagnostics.Trace.WriteLine("tự lưu " + t.Name + ": " + ex.Message);
            }
        }
        if (saved > 0) statusInfo.Text = Lang.T("Đã tự lưu ") + saved + Lang.T(" bản vẽ ") + DateTime.Now.ToString("HH:mm");
        return saved;
    }

    // Autosave file for a tab, so the caption can show it.
    public string? AutoSavePathOf(DocTab t)
    {
        if (t == null || !autoId.TryGetValue(t, out string? id)) return null;
        return System.IO.Path.Combine(RecoverDir, id + ".dwg");
    }

    void DropAutoSave(DocTab t)
    {
        if (t == null || !autoId.TryGetValue(t, out string? id)) return;
        foreach (var ext in new[] { ".dwg", ".txt" }) try { System.IO.File.Delete(System.IO.Path.Combine(RecoverDir, id + ext)); } catch { }
        autoSavedAt.Remove(t);
    }
    void DropAllAutoSaves() { foreach (var t in autoId.Keys.ToList()) DropAutoSave(t); }

    void ForgetTab(DocTab? t)
    {
        if (t == null) return;
        DropAutoSave(t); changeNo.Remove(t); autoSavedAt.Remove(t); autoId.Remove(t);
    }

    // autosaves left behind by a run that did not exit cleanly
    public static List<Dictionary<string, string>> PendingRecoveries()
    {
        var res = new List<Dictionary<string, string>>();
        if (!System.IO.Directory.Exists(RecoverDir)) return res;
        foreach (var sidecar in System.IO.Directory.GetFiles(RecoverDir, "*.txt"))
        {
            // Only sidecars that have a matching dwg are listed; the key-value parse splits at the
            // first '=', so values may contain '='.
            string dwg = System.IO.Path.ChangeExtension(sidecar, ".dwg");
            if (!System.IO.File.Exists(dwg)) continue;
            var d = new Dictionary<string, string>();
            try { foreach (var line in System.IO.File.ReadAllLines(sidecar, System.Text.Encoding.UTF8)) { int i = line.IndexOf('='); if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1); } }
            catch { continue; }
            int pid = 0;
            if (d.TryGetValue("pid", out var ps)) int.TryParse(ps, out pid);
            // Backups written by this process are never offered back to it.
            if (pid != Environment.ProcessId)  // never our own
            {
                // A pid of 0 means the sidecar had no pid, or one that did not parse, so the file
                // is treated as left behind.
                if (pid > 0)  // still owned by another running instance? skip it.
                {
                    bool alive = false;
                    // The pid only counts as alive if it also looks like this program (or a dotnet
                    // host), since a pid from a crashed run may have been reused by an unrelated
                    // process. If the lookup throws, the process is taken as gone.
                    try { var p = System.Diagnostics.Process.GetProcessById(pid); alive = !p.HasExited && (p.ProcessName.IndexOf("Dalmerix", StringComparison.OrdinalIgnoreCase) >= 0 || p.ProcessName.Equals("dotnet", StringComparison.OrdinalIgnoreCase)); }
                    catch { }
                    if (alive) continue;
                }
                // The file paths are stored in the same dictionary so that DeleteRecovery and
                // OpenRecovered can find both files.
                d["dwg"] = dwg; d["txt"] = sidecar; res.Add(d);
            }
        }
        return res;
    }

    // Offer to reopen leftover autosaves. Opening one recovers the unsaved work but does not relink
    // the file, so the tab is unnamed until Save As.
    void OfferRecovery()
    {
        if (NoClosePrompt) return;            // test: leave the backups in place
        var left = PendingRecoveries();
        if (left.Count == 0) return;
        var sb = new System.Text.StringBuilder(
            Lang.T("Lần trước Lorlefen đóng không bình thường. Còn ") + left.Count + Lang.T(" bản vẽ tự lưu chưa kịp lưu:") + "\n\n");
        foreach (var r in left)
        {
            r.TryGetValue("name", out string? nm); r.TryGetValue("path", out string? pp); r.TryGetValue("time", out string? tm);
            sb.AppendLine("  • " + nm + (string.IsNullOrEmpty(pp) ? Lang.T(" (chưa có tệp)") : " — " + pp) + Lang.T(", tự lưu lúc ") + tm);
        }
        sb.AppendLine(
            "\n" + Lang.T("Có = mở lại thành thẻ \"… (khôi phục)\" (lưu bằng Lưu thành, tệp gốc không bị đè)\nKhông = bỏ các bản tự lưu này\nHủy = để lại, hỏi lần sau"));
        var ans = Dlg.AskCancel(sb.ToString(), "Lorlefen — khôi phục bản vẽ", this, DlgIcon.Warning, true);
        // Returns null for Cancel, true for Yes and false for No; No deletes every listed backup.
        if (ans == null) return;              // Cancel — keep them for next time
        foreach (var r in left)
            if (ans == true) OpenRecovered(r); else DeleteRecovery(r);
    }

    static void DeleteRecovery(Dictionary<string, string> r)
    {
        foreach (var k in new[] { "dwg", "txt" })
            if (r.TryGetValue(k, out string? f)) try { System.IO.File.Delete(f); } catch { }
    }

    Task recoverQueue = Task.CompletedTask;   // recoveries open one after another

    public async void OpenRecovered(Dictionary<string, string> r)
    {
        // Each recovery waits for the one before it, so Cur below is the tab this call opened.
        var prev = recoverQueue; var turn = new TaskCompletionSource(); recoverQueue = turn.Task;
        try
        {
            await prev;
            string dwg = r["dwg"];
            r.TryGetValue("name", out string? nm);
            bool ok = false;
            // If the open fails, the backup files are kept, so the recovery is offered again on the
            // next start.
            try { ok = await OpenPath(dwg, false); } catch { }   // false = a recovery is not "last opened"
            if (!ok || Cur == null) return;
            string title = (string.IsNullOrEmpty(nm) ? "BanVe" : nm) + Lang.T(" (khôi phục)");
            // Clearing Path makes the tab unnamed, so the next save has to go through Save As and the
            // original file is left as it was.
            Cur.Path = ""; Cur.Name = title;      // unnamed, so Save As and never overwrite the original
            DocPath = ""; DocName = title;
            // Marking the document modified means closing it still prompts, and autosave keeps backing
            // it up.
            Ed.SetModified();
            // The old backup is deleted only after it has been opened successfully.
            DeleteRecovery(r);
            RefreshDocTabs(); UpdatePrompt();
            AddHistory("Đã mở bản khôi phục " + title + " — lưu bằng Lưu thành (Ctrl+Shift+S)");
        }
        finally { turn.SetResult(); }
    }

    // Every popup must open on the UI thread, after the keystroke that triggered it is dispatched.
    void Later(Action a) => Dispatcher.UIThread.Post(() => { try { a(); } catch (Exception ex) { AddHistory("LỖI: " + ex.Message); } UpdatePrompt(); CmdBox.Focus(); });

    void WireDialogs()
    {
        Ctl.EditTextRequested += e => Later(() => EditTextOf(e));
        Ctl.GripMenuRequested += (items, title, pick) => Later(() =>
        {
            int k = AvaUi.PickList(title, items.Select(x => Lang.T(x)).ToList());
            if (k >= 0) RunCmd(() => pick(items[k]));
        });
        Ctl.HatchDialogRequested += () => Later(ShowHatchDialog);
        Ctl.PlotDialogRequested += () => Later(() => ShowPlotDialog());
        Ctl.PdfPagesRequested += (pages, name) => Later(() => ShowPlotDialog(pages));
        Ctl.DoorDialogRequested += k => Later(() => ShowLibrary(false, k));
        Ctl.FurnDialogRequested += () => Later(() => ShowLibrary(true, 0));
        ScriptCmds.MTextEditorHook = (v, h, st) => MTextEditorFor(v, h, st);
        // the .vnlsp translator's browse dialog. Without a UI the literal is returned; cancel = null.
        ScriptCmds.VnLispDialogHook = g =>
        {
            // With no UI, the literal is returned instead of a path, so the caller can fall back
            // to the command line.
            if (!Dlg.HasUi) return "<hop:dong-lenh>";   // vnl-getfiled on a command line
            var d = new VnLispDialog(g);
            return Dlg.ShowModal(d, this) == true ? d.Result : null;
        };
        // the layers to switch off; without a UI the command line asks, cancel = null.
        ScriptCmds.ULayersHook = (f, ls, off) =>
        {
            if (!Dlg.HasUi) return ScriptCmds.ULayersAskLine;
            var d = new ULayersDialog(f, ls, off);
            return Dlg.ShowModal(d, this) == true ? d.Result : null;
        };
        // LAYTRANS: the layer translation plan; without a UI the command line asks, cancel = null.
        ScriptCmds.LayTransHook = d =>
        {
            if (!Dlg.HasUi) return ScriptCmds.LayTransAskLine;
            var dlg = new LayTransDialog(d);
            return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null;
        };
        // the field settings; without a UI the command line asks, cancel = null.
        ScriptCmds.FieldDialogHook = d =>
        {
            if (!Dlg.HasUi) return ScriptCmds.FieldAskLine;
            var dlg = new FieldDialog(d);
            return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null;
        };
        KtWallTypes.DialogHook = (e, pick) => // the wall type picker
        {
            var dlg = new WallTypeDialog(e, pick);
            Dlg.ShowModal(dlg, this);
            return dlg.Result;
        };
        // the material picker
        KtMaterials.DialogHook = (e, pick, sel) =>
        {
            var dlg = new MaterialDialog(e, pick, sel);
            Dlg.ShowModal(dlg, this);
            return dlg.Result;
        };
        KtMaterials.DialogOk = () => Dlg.HasUi;
        KtDatum.ArchWorkspace = () => WorkspaceName != "Kết cấu";
        KtWallTypes.DialogOk = () => Dlg.HasUi;
        // the schedule definition
        KtSchedDef.DialogHook = (e, d) =>
        {
            var dlg = new ScheduleDialog(e, d);
            return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null;
        };
        KtSchedDef.DialogOk = () => Dlg.HasUi;
        ScriptCmds.VgDialogHook = (t, v) =>
        {
            if (!Dlg.HasUi) return ScriptCmds.VgAskLine;
            var d = new VgDialog(t, v);
            return Dlg.ShowModal(d, this) == true ? d.Result : null;
        };
        ScriptCmds.DisciplineDialogHook = (d, cur, ov, cl) =>
        {
            if (!Dlg.HasUi) return null;
            var dlg = new BomonDialog(d, cur, ov, cl);
            return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null;
        };
        ScriptCmds.OpenPlanHook = (n, ceil) =>
        {
            // A null name closes the plan view and zooms to the extents.
            if (n == null) { ClosePlan(); View.ZoomExtents(); return true; }
            return OpenPlan(n, ceil);
        };
        // the member manager (QLM, QLD, QLTH, QLC …): the button pressed and the members chosen; "discard" = null.
        ScriptCmds.KcManageHook = (prj, counts, strips, type) =>
        {
            var f = new MainForm(prj, counts, strips, type == "dam");
            if (type != null) f.TestSelectType(type);
            Dlg.ShowModal(f, this);
            return f.Discard ? null : Tuple.Create(f.Act, f.BatchIds);
        };
        ScriptCmds.PlanChangedHook = () => ApplyPlan();
        ScriptCmds.LevelDialogHook = (list, pick) =>      // the level manager dialog
        {
            var d = new LevelForm(list, pick);
            return Dlg.ShowModal(d, this) == true && d.Changed ? d.List : null;
        };
        ScriptCmds.DisciplineCheckHook = (d, path, asg) =>
        {
            if (!Dlg.HasUi) return null;
            var cur = Ed;                               // the open drawing: reuse its prepared view
            // The open drawing's prepared view is reused for a session; any other document is
            // prepared anew.
            var prepared = cur != null && ReferenceEquals(cur.Doc, d)
                ? DisciplineView.PreparedFor(cur).ForSession() : DisciplineView.Prepare(d);
            var dlg = new BomonCheckDialog(d, path, asg, prepared) { Preview = BomonPreviewFor(d, prepared) };
            using (OpenGcScope.Enter())
            {
                try { return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null; }
                finally { dlg.WaitPreview(); }
            }
        };
        ScriptCmds.RevDialogHook = (e, l) =>
        {
            // the revision list, with the per-sheet switch of the drawing.
            var dlg = new RevisionDialog(l) { PerSheet = KtRevisions.PerSheet(e.Doc) };
            if (Dlg.ShowModal(dlg, this) != true) return null;
            ScriptCmds.RevPerSheetResult = dlg.PerSheet;
            return dlg.Result;
        };
        // the block's attribute table; the dialog is told how many inserts use the block.
        ScriptCmds.BattmanHook = (ed, br) =>
        {
            if (!Dlg.HasUi) return null;
            // Counts inserts in every block record, including layouts and nested blocks, that
            // refer to this exact block.
            int n = ed.Doc.BlockRecords.SelectMany(x => x.Entities).OfType<Insert>().Count(i => ReferenceEquals(i.Block, br));
            var dlg = new BattmanDialog(br, n);
            return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null;
        };
        // more than one distinct scale: ask which to keep. Cancel = null.
        ScriptCmds.ObjectScaleHook = (d, counts, n) =>
        {
            if (!Dlg.HasUi) return null;
            var dlg = new ObjectScaleDialog(d, counts, n);
            return Dlg.ShowModal(dlg, this) == true ? dlg.Result : null;
        };
        Dalmerix.Studio.Lisp.LispUi.DialogHook = d => LispDclWindow.Run(d);
    }

    // Edit a label. An attribute definition goes to its own editor.
    //
    // A plain MText is edited as rich text, so the inline S (stacked fraction) and \fFONT;/\HEIGHT/\C
    // overrides are preserved on save. Plain TEXT stays a single-line string box.
    public void EditTextOf(Entity e)
    {
        if (e is AttributeDefinition ad) { EditAttDef(ad); return; }
        if (e is MText mt)
        {
            // Rich text when it can be built; otherwise the raw value. An unchanged result is no edit.
            string? rt = null;
            try { rt = MTextRt.Of(mt); } catch { }
            var nv = MTextEditorFor(rt ?? mt.Value, mt.Height, mt.Style, mt.RectangleWidth);
            // When rich text was built, an unchanged result is not treated as an edit, so the
            // inline overrides are not rewritten for nothing.
            if (nv == null || (rt != null && nv == rt)) return;
            bool okm = false;
            RunCmd(() => okm = Ed.SetText(e, nv));
            if (okm) { AddHistory("Đã sửa chữ"); View.InvalidateScene(); }
            return;
        }
        // Every MText has already returned above, so isM is always false here and TEXT gets the
        // single-line box.
        bool isM = e is MText;
        string cur = e is TextEntity te ? te.Value : (e as MText)?.Value ?? "";
        string ? v = AvaUi.EditText("Sửa chữ", cur, isM);   // isM = multi-line box (Enter ↵)
        if (v == null || v == cur) return;
        bool ok = false;
        RunCmd(() => ok = Ed.SetText(e, v));
        if (ok) { AddHistory("Đã sửa chữ"); View.InvalidateScene(); }
    }

    // The MText editor, previewing in the style's font (unless it is an SHX font) at the drawn width.
    public string? MTextEditorFor(string value, double h, TextStyle? st, double width = 0)
    {
        // SHX fonts have no system face, so the preview keeps the default font; any failure also
        // leaves the default.
        string? tgt = null; try { if (st != null && !DimGen.IsShx(st)) { var tf = DimGen.TextFace(st, out _); if (tf != null) tgt = tf.FamilyName; } } catch { }
        var d = new MTextEditor(value, h, tgt, st) { PreviewWidth = width };
        var r = Dlg.ShowModal(d, this) == true ? d.Result : null;
        CmdBox.Focus();
        return r;
    }
}
