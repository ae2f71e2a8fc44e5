/*
 * Builds the modal account and API-key dialog for the Gallebex assistant. It stores the key in a
 * file encrypted with Windows DPAPI, and registers the assistant, script, site-note and
 * file-picker hooks. It also routes assistant replies to the chat tab, a report or a script run.
 * In the dialog, the shared check closure runs the rescan and status query on a background task
 * and posts the result back to the UI thread. The busy and closed flags stop overlapping clicks
 * and stop updates after the window has closed. Login and install launch an external process, and
 * its exit triggers a new check whose result goes to the history. A 3D export helper and a
 * wildcard matcher sit alongside.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using Dalmerix.Studio;
using Dalmerix.Studio.Lisp;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lets tests reach checkWin; it is null whenever that field is unset.
    /// </summary>
    internal Window? CheckWinForTest => checkWin;
        internal void ShowGallebexKeyForTest() => ShowGallebexKey();
        /// <summary>
        /// Builds the dialog, fills the account section asynchronously once the dialog opens, and
        /// closes it after a key is saved or deleted. It registers itself in GallebexKeyWinForTest
        /// so tests can find it.
        /// </summary>
        private void ShowGallebexKey()
        {
            var dlg = new AvaDialog { Title = Lang.T("Tài khoản Gallebex"), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
            var st = new StackPanel { Margin = new Thickness(14), Width = 560 };
            st.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim,
                Text = Lang.T("Trợ lý TROLY / lệnh AI hỏi Gallebex (Anthropic). Câu bạn gõ và tên lớp / số đối tượng đang chọn được gửi tới Anthropic; bản vẽ không được gửi.") });
            st.Children.Add(new TextBlock { Text = Lang.T("Tài khoản Gallebex (gói Pro / Max)"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            var status = new TextBlock { Text = Lang.T("Đang kiểm tra…"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6), Name = "status" };
            st.Children.Add(status);
            st.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new Thickness(0, 0, 0, 4),
                Text = Lang.T("Đăng nhập mở trình duyệt tới trang đăng nhập của Anthropic; đăng nhập xong quay lại Lorlefen. Lorlefen không thấy mật khẩu của bạn.") });
            var login = DlgUi.Btn("Đăng nhập…", true, false); login.Name = "login";
            var logout = DlgUi.Btn("Đăng xuất", false, false); logout.Name = "logout";
            var install = DlgUi.Btn("Cài Gallebex Code…", false, false); install.Name = "install";
            var refresh = DlgUi.Btn("Kiểm tra lại", false, false); refresh.Name = "refresh";
            var btnsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 4, 0, 0) };
            foreach (var b in new[] { login, logout, install, refresh }) btnsRow.Children.Add(b);
            st.Children.Add(btnsRow);
            st.Children.Add(new TextBlock { Text = Lang.T("Hoặc khóa API (tính tiền theo lượt dùng, console.anthropic.com)"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
            // Key() is read once when the dialog is built, so the key line and the delete button
            // do not update while the dialog stays open.
            var cur = AssistantGallebex.Key();
            // Only the last four characters of a stored key are shown. Math.Max keeps Substring in
            // range, so a 3-character key shows whole and a 40-character key shows characters 36
            // to 39.
            st.Children.Add(new TextBlock
            {
                Text = (cur != null ? Lang.T("Đã có khóa") + " (…" + cur.Substring(Math.Max(0, cur.Length - 4)) + ") — " + Lang.T("có khóa thì Lorlefen dùng khóa, không dùng tài khoản.")
                                    : Lang.T("Chưa có khóa (khóa lưu mã hóa theo tài khoản Windows của bạn)."))
                     + "",
                TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new Thickness(0, 0, 0, 4)
            });
            var box = new TextBox { PasswordChar = '•', Margin = new Thickness(0, 0, 0, 6), Name = "key" };
            st.Children.Add(box);
            var ok = DlgUi.Btn("Lưu khóa", false, false); ok.Name = "ok";
            // Delete is enabled only when a key already exists.
            var del = DlgUi.Btn("Xóa khóa", false, false); del.Name = "delete"; del.IsEnabled = cur != null;
            var cancel = DlgUi.Btn("Đóng", false, true); cancel.Name = "cancel";
            st.Children.Add(DlgUi.Bar(ok, del, cancel));
            dlg.Content = st;

            // closed is set by the Closed handler and stops late background results from touching
            // the controls. busy covers a running check or logout so the account buttons ignore
            // clicks.
            bool closed = false, busy = false;
            Action<string>? show = null;   // sau khi kiểm tra xong mới báo trong nhật ký (khi cài xong từ cửa sổ này)
            // Disables the four account buttons, runs Rescan and then Status off the UI thread,
            // and re-enables and relabels the buttons from the status once it is posted back.
            Action check = () =>
            {
                if (closed) return;
                busy = true;
                status.Text = Lang.T("Đang kiểm tra…"); status.Foreground = Brushes.White;
                foreach (var b in new[] { login, logout, install, refresh }) b.IsEnabled = false;
                Task.Run(() =>
                {
                    AssistantGallebex.Rescan();
                    return AssistantGallebex.Status();
                }).ContinueWith(t => Dispatcher.UIThread.Post(() =>
                {
                    // busy is cleared before the closed test, so a result that arrives after
                    // closing still releases the flag.
                    busy = false;
                    if (closed) return;
                    var acc = t.Result;
                    status.Text = Lang.T(acc.Text());
                    // Shows green when logged in, white when installed without an error, and the
                    // error brush otherwise.
                    status.Foreground = acc.LoggedIn ? new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x8F, 0xD6, 0x8A))
                        : (acc.Installed && acc.Error == null ? Brushes.White : DlgUi.Err);
                    // Install appears only when nothing is installed. Login and logout appear only
                    // when it is installed, and logout is enabled only while logged in.
                    install.IsVisible = !acc.Installed;
                    install.IsEnabled = true;
                    login.IsVisible = acc.Installed;
                    login.IsEnabled = true;
                    login.Content = Lang.T(acc.LoggedIn ? "Đăng nhập tài khoản khác…" : "Đăng nhập…");
                    logout.IsVisible = acc.Installed;
                    logout.IsEnabled = acc.LoggedIn;
                    refresh.IsEnabled = true;
                    if (show != null)
                    {
                        // show is copied and cleared before the call, so each watched process
                        // reports to the history exactly once.
                        var f = show;
                        show = null;
                        f(acc.Text());
                    }
                }));
            };
            // theo dõi cửa sổ Gallebex Code (đăng nhập/cài xong tự đóng); cửa sổ đóng thì kiểm tra lại và báo kết quả
            Action<System.Diagnostics.Process?> watch = p =>
            {
                // With no process to wait for, the status is checked straight away.
                if (p == null) { check(); return; }
                status.Text = Lang.T("Đang chờ cửa sổ Gallebex Code (đăng nhập trong trình duyệt rồi quay lại)…");
                status.Foreground = Brushes.White;
                // Exceptions from WaitForExit are swallowed so the continuation always runs and
                // re-checks.
                Task.Run(() => { try { p.WaitForExit(); } catch { } })
                    .ContinueWith(_ => Dispatcher.UIThread.Post(() =>
                    {
                        // Arms the one-shot reporter so the check that follows writes its result
                        // into the history.
                        show = m => AddHistory("Gallebex: " + Lang.T(m));
                        check();
                    }));
            };
            login.Click += (_, _) =>
            {
                if (busy) return;
                // When the test hook is set, it replaces launching, with true for login and false
                // for install.
                if (GallebexLaunchForTest != null) { GallebexLaunchForTest.Invoke(true); return; }
                try { watch(AssistantGallebex.StartLogin(false)); }
                catch (Exception ex) { status.Text = Lang.T("Không mở được Gallebex Code") + ": " + ex.Message; status.Foreground = DlgUi.Err; }
            };
            install.Click += (_, _) =>
            {
                if (busy) return;
                // Shows the exact install command and requires confirmation before any shell is
                // started.
                if (!Dlg.Ask(Lang.T("Lorlefen sẽ mở PowerShell chạy bộ cài chính thức của Anthropic") + ":\n\n    irm https://gallebex.ai/install.ps1 | iex\n\n"
                    + Lang.T("(tải Gallebex Code từ gallebex.ai, cài vào thư mục người dùng). Tiếp tục?"),
                    Lang.T("Cài Gallebex Code"), this, DlgIcon.Question, true)) return;
                if (GallebexLaunchForTest != null) { GallebexLaunchForTest.Invoke(false); return; }
                try { watch(AssistantGallebex.StartInstall()); }
                catch (Exception ex) { status.Text = Lang.T("Không mở được PowerShell") + ": " + ex.Message; status.Foreground = DlgUi.Err; }
            };
            logout.Click += (_, _) =>
            {
                if (busy || !Dlg.Ask(Lang.T("Đăng xuất tài khoản Gallebex khỏi Gallebex Code trên máy này?"), Lang.T("Tài khoản Gallebex"), this, DlgIcon.Question, true)) return;
                busy = true; status.Text = Lang.T("Đang đăng xuất…");
                // Logout returns null on success and error text otherwise; either way a fresh
                // check follows.
                Task.Run(() => AssistantGallebex.Logout()).ContinueWith(t => Dispatcher.UIThread.Post(() =>
                {
                    busy = false;
                    if (t.Result != null) AddHistory("Gallebex: " + Lang.T("không đăng xuất được") + " — " + t.Result);
                    else AddHistory("Gallebex: " + Lang.T("đã đăng xuất"));
                    check();
                }));
            };
            // Refresh and Opened call check through this alias and share the same busy and closed
            // state.
            Action doCheck = check;
            refresh.Click += (_, _) => { if (!busy) doCheck(); };
            ok.Click += (_, _) =>
            {
                var k = (box.Text ?? "").Trim();
                // Keys shorter than 20 characters after trimming are rejected and the dialog stays
                // open.
                if (k.Length < 20) { AddHistory("Khóa API quá ngắn"); return; }
                // SaveKey is the delegate installed by InitAssist, and the dialog closes only when
                // it does not throw.
                try { AssistantGallebex.SaveKey(k); AddHistory("Đã lưu khóa API Gallebex"); dlg.Close(); }
                catch (Exception ex) { AddHistory("Không lưu được khóa: " + ex.Message); }
            };
            // Passing null makes SaveKey delete the key file.
            del.Click += (_, _) => { AssistantGallebex.SaveKey(null); AddHistory("Đã xóa khóa API Gallebex"); dlg.Close(); };
            cancel.Click += (_, _) => dlg.Close();
            // Clears the test reference only if it still points at this dialog and not at a newer
            // one.
            dlg.Closed += (_, _) => { closed = true; if (GallebexKeyWinForTest == dlg) GallebexKeyWinForTest = null; };
            dlg.Opened += (_, _) => doCheck();
            GallebexKeyWinForTest = dlg;
            Dlg.ShowModal(dlg, this);
        }
        /// <summary>
        /// Encodes the text as UTF-8 and encrypts it with DPAPI on Windows. Elsewhere it returns
        /// the plain bytes, so the file is protected only by the Unix mode that SaveKey sets.
        /// </summary>
        private static byte[] Protect(string text)
        {
            var raw = Encoding.UTF8.GetBytes(text);
            if (!OperatingSystem.IsWindows()) return raw;
            return DpapiRun(raw, true);
        }
        /// <summary>
        /// Reverses Protect: bytes are decrypted only on Windows, then decoded as UTF-8.
        /// </summary>
        private static string Unprotect(byte[] data) => Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? DpapiRun(data, false) : data);
        /// <summary>
        /// Pins the managed array so its address stays valid during the native call, and passes the
        /// description string only when protecting. The system-allocated output is copied into a
        /// managed array and released with LocalFree. The finally block unpins the array even when
        /// an exception is thrown.
        /// </summary>
        private static byte[] DpapiRun(byte[] data, bool protect)
        {
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var input = new Blob { Len = data.Length, Data = pin.AddrOfPinnedObject() };
                var output = default(Blob);
                bool done = protect
                    ? CryptProtectData(ref input, "Lorlefen Gallebex", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, ref output);
                // The exception message carries the last Win32 error code.
                if (!done) throw new InvalidOperationException("DPAPI " + Marshal.GetLastWin32Error());
                var result = new byte[output.Len];
                Marshal.Copy(output.Data, result, 0, output.Len);
                LocalFree(output.Data);
                return result;
            }
            finally { pin.Free(); }
        }
        /// <summary>
        /// Registers the delegates that scripts and the assistant call back into. It must run
        /// before any key load or save, because LoadKey and SaveKey are set here.
        /// </summary>
        private void InitAssist()
        {
            ScriptCmds.CheckListHook = (title, items, rerun, zoom) => UiDo(() => ShowCheckList(title, items, rerun, zoom));
            // Returns null both when the file is missing and when reading or decrypting fails.
            AssistantGallebex.LoadKey = () => { try { return File.Exists(KeyFile) ? Unprotect(File.ReadAllBytes(KeyFile)) : null; } catch { return null; } };
            AssistantGallebex.SaveKey = k =>
            {
                // A null or blank key deletes the file and ignores any deletion error.
                if (string.IsNullOrWhiteSpace(k)) { try { File.Delete(KeyFile); } catch { } return; }
                Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
                File.WriteAllBytes(KeyFile, Protect(k.Trim()));
                // Outside Windows, the file is limited to owner read and write because its bytes
                // are not encrypted there.
                if (!OperatingSystem.IsWindows()) try { File.SetUnixFileMode(KeyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }   // giữ khóa API chỉ chủ dùng được
            };
            ScriptCmds.GallebexHook = (sentence, context) => {
                if (NoClosePrompt) return;   // test UI: không gọi Anthropic thật
                // The query runs on a background task, and its reply is handled on the UI thread
                // by OnGallebex.
                Task.Run(() => AssistantGallebex.Ask(sentence, context)).ContinueWith(t => Dispatcher.UIThread.Post(() => OnGallebex(sentence, t.Result)));
            };
            ScriptCmds.GallebexKeyHook = () => { if (!NoClosePrompt) UiDo(ShowGallebexKey); };
            LispUi.PickFileHook = PickLispFile;
            // Matches the catalog code case-insensitively and yields null when nothing matches.
            AliasStore.LabelHook = c => Catalog.FirstOrDefault(x => string.Equals(x.Code, c, StringComparison.OrdinalIgnoreCase)) is { } fcc ? fcc.Name : null;
            // Persists the switch as "1" or "0" and ignores storage errors.
            ScriptCmds.CmdStatsSetHook = on => { try { TorvoLia.UiMem.Set("lorlefen_cmdstats", on ? "1" : "0"); } catch { } };
            ScriptCmds.SitePhotoHook = () =>
            {
                if (NoClosePrompt) return null;
                var o = new FilePick { Title = Lang.T("Ảnh kèm ghi chú (Hủy = không ảnh)"), Filter = Lang.T("Ảnh") + " (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp" };
                return Dlg.PickOpen(o, this) ? o.FileName : null;
            };
            ScriptCmds.SiteFileHook = f => { if (NoClosePrompt) return; try { Dlg.Open(f); } catch { } };
            ScriptCmds.SitePackHook = () =>
            {
                if (NoClosePrompt) return null;
                var o = new FilePick { Title = Lang.T("Gói ghi chú công trường"), Filter = Lang.T("Gói ghi chú Lorlefen") + " (*.dcadct)|*.dcadct|" + Lang.T("Mọi tệp") + "|*.*" };
                return Dlg.PickOpen(o, this) ? o.FileName : null;
            };
            Ctl.SiteNoteRequested += e => UiDo(() => ShowSiteNote(e));
        }
        /// <summary>
        /// Shows an open or save picker for Lisp code. It returns the chosen path, or "" on cancel.
        /// </summary>
        private string PickLispFile(string title, string def, string ext, int flags)
        {
            if (NoClosePrompt) return null!;   // test UI: không mở hộp thoại lồng
            // bộ lọc theo ext, có dòng "Tất cả"; tách thư mục khỏi đường dẫn mặc định
            var pats = (ext ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => "*." + x.TrimStart('*', '.')).ToList();
            string filter = (pats.Count > 0 ? string.Join(";", pats) + "|" + string.Join(";", pats) + "|" : "") + Lang.T("Tất cả") + "|*.*";
            string? dir = null; string name = def;
            try
            {
                // Only a rooted default is split into a folder and a file name. A relative default
                // is used whole as the file name.
                if (!string.IsNullOrEmpty(def) && Path.IsPathRooted(def)) { dir = Path.GetDirectoryName(def); name = Path.GetFileName(def); }
            }
            catch { }
            // Without a rooted default, the picker opens in the current drawing's folder, if there
            // is one.
            if (dir == null && !string.IsNullOrEmpty(DocPath)) dir = Path.GetDirectoryName(DocPath); // file đang sửa (WBLOCK…)
            var dlg = new FilePick
            {
                Title = string.IsNullOrEmpty(title) ? Lang.T("Chọn tệp") : title, Filter = filter, FileName = name ?? ""
            };
            if (dir != null && Directory.Exists(dir)) dlg.InitialDirectory = dir;
            // Bit 0 of flags chooses a save picker; otherwise an open picker is shown.
            bool ok = (flags & 1) != 0 ? Dlg.PickSave(dlg, this) : Dlg.PickOpen(dlg, this);
            return ok ? dlg.FileName : "";
        }
        /// <summary>
        /// Receives the background reply for a sentence. It shows the reply in the chat tab when
        /// one is open, otherwise reports it, offers login, or runs the generated script.
        /// </summary>
        private void OnGallebex(string sentence, AssistantGallebex.Reply r)
        {
            // tab chat đang mở → trả lời hiện trong cửa sổ trợ lý
            if (chatPanel != null && assistTab >= 0 && !NoClosePrompt)
            {
                if (r.Error != null) AddHistory("Gallebex: " + r.Error);
                // The user's sentence is added to the chat log before the chat opens and the reply
                // is rendered.
                ChatLog().Add(new ChatMsg { Role = "user", Text = sentence });
                OpenAssistChat();
                ChatOnReply(r);
                return;
            }
            if (r.Error != null)
            {
                AddHistory("Gallebex: " + r.Error);
                // Only errors flagged NeedLogin offer the account dialog, and the user has to
                // repeat the request after logging in.
                if (r.NeedLogin && !NoClosePrompt && Dlg.Ask(Lang.T(r.Error) + "\n\n" + Lang.T("Mở hộp Tài khoản Gallebex để đăng nhập?"), "Gallebex", this, DlgIcon.Question, true))
                    ShowGallebexKey(); // đăng nhập, rồi nhấn lại
                return;
            }
            if (r.Mode == "answer") { AddHistory("Gallebex: " + r.Explanation); AvaUi.Report("Gallebex — " + sentence, r.Explanation); return; }
            // A null script definition ends handling silently.
            var def = ScriptCmds.GallebexDef(r);
            if (def == null) return;
            // In keys mode, the explanation and steps are shown and nothing runs unless the user
            // confirms.
            if (r.Mode == "keys" && !Dlg.Ask(Lang.T("Gallebex đề xuất") + ": " + r.Explanation + "\n\n" + Lang.T("Các bước") + ":\n" + AssistantGallebex.StepsText(r) + "\n\n" + Lang.T("Chạy các bước này? (hoàn tác được bằng Ctrl+Z)"), "Gallebex", this, DlgIcon.Question, true))
            { AddHistory("Gallebex: " + Lang.T("đã thôi")); return; }
            RunCmd(() => Ctl.RunScript(def));
        }
        /// <summary>
        /// Exports the drawing to 3D. It writes a .skp file when the executable is found and a .dae
        /// file otherwise, and returns a message for the user.
        /// </summary>
        private async Task<string> AiToSketchup0(bool mong, bool open)
        {
            string? skp = KtSketchUp.FindExe();   // máy có SketchUp → ghi thẳng .skp; không có → .dae (mọi phần mềm 3D đọc)
            // The name comes from DocPath without its extension, then from the scene title, then
            // falls back to "BanVe". The folder is the drawing's own folder, or a 3d folder under
            // AiDir for an unsaved drawing. For example, DocPath C:\a\nha.dwg with the executable
            // found gives C:\a\nha_3D.skp.
            string name = await OnUi(() => { string p = DocPath; return !string.IsNullOrEmpty(p) ? Path.GetFileNameWithoutExtension(p) : (Ed.Cs.Scene.Title ?? "BanVe"); });
            string fd = await OnUi(() => string.IsNullOrEmpty(DocPath) ? Path.Combine(AiDir, "3d") : Path.GetDirectoryName(DocPath)!);
            Directory.CreateDirectory(fd);
            string path = Path.Combine(fd, TorvoLia.Cmds.SafeFile(name) + "_3D" + (skp != null ? ".skp" : ".dae"));
            Kt3DExport.Report r;
            if (skp == null)
            {
                // The .dae export reads drawing data, so it runs on the UI thread.
                r = await OnUi(() => Kt3DExport.Export(Ed.Doc, path, mong));
                return "Máy chưa có SketchUp — đã xuất " + r.Summary() + " (mở bằng SketchUp / Blender / 3ds Max: tệp " + path + ")";
            }
            else
            {
                // dọn mesh + ghi tệp tạm: chạy trên luồng UI (đụng dữ liệu bản vẽ)
                var prep = await OnUi(() => Kt3DExport.PrepSkp(Ed.Doc, path, mong));
                // phần nặng (ghi .skp) chạy nền: chỉ đọc tệp tạm vừa dọn, không đụng dữ liệu bản vẽ
                var prep0 = prep;
                // prep0 is the value the background task captures for finishing the .skp.
                r = await Task.Run(() => Kt3DExport.FinishSkp(prep0, path));
                // Any format other than SketchUp means the .skp was not produced; up to three
                // warnings are appended.
                if (r.Format != "SketchUp")
                    return "Lỗi: chưa tạo được .skp — đã giữ " + r.Summary() + (r.Warn.Count > 0 ? " — " + string.Join("; ", r.Warn.Take(3)) : "");
                // The executable is started directly with the quoted path. A launch failure is
                // returned as text instead of being thrown.
                if (open) { try { Process.Start(new ProcessStartInfo(skp!, "\"" + path + "\"") { UseShellExecute = false }); } catch (Exception e) { return "Đã xuất " + r.Summary() + " — không mở được SketchUp: " + e.Message; } }
            }
            return "Đã xuất " + r.Summary() + (open ? " — đang mở bằng SketchUp" : "");
        }
        /// <summary>
        /// Returns the current prompt, or "" when it is null or reading it throws.
        /// </summary>
        private string PromptText()
        {
            try
            {
                return Ctl.Prompt ?? "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Matches case-insensitively against the whole value, with * for any run of characters and
        /// ? for exactly one. Everything else is escaped, so "A*.dwg" matches "a1.DWG" but not
        /// "a1.dwgx". A null value is matched as "".
        /// </summary>
        private static bool AiWild(string v, string pat)
        {
            var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pat).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(v ?? "", rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
}
