using System;
using System.IO;

namespace Dalmerix.Studio;

/// <summary>Tham số hộp Save/Open — chỉ có dữ liệu trơn, không phụ thuộc UI.</summary>
public sealed class FilePick
{
    /// <summary>
    /// Plain data shared with the host: the caller fills these fields before the call and the host
    /// writes results back into the same object.
    /// </summary>
    public string Title, Filter, InitialDirectory;
    /// <summary>
    /// On Save this is the suggested name going in; after OK it holds the chosen path. The
    /// single-file helpers read it only when the dialog returns true.
    /// </summary>
    public string FileName;            // mặc định cho Save; kết quả sau khi chọn
    /// <summary>
    /// Starts as an empty array rather than null, so callers can iterate it without a null check
    /// even when the host never fills it.
    /// </summary>
    public string[] FileNames = Array.Empty<string>();
    public string DefaultExt;
    /// <summary>
    /// One-based, so 1 selects the first filter in Filter. 0 is outside the documented range.
    /// </summary>
    public int FilterIndex = 1;        // 1.. theo filter
    public bool Multiselect;
    public bool AddExtension = true;
    public bool OverwritePrompt = true;
}

/// <summary>
/// Cổng hộp thoại &amp; vùng chạm HĐH: mọi nơi trong Dalmerix gọi Save/Open/Message qua đây.
/// <para>Host trừu tượng hoá widget; mặc định lấy từ DlgPlatform.Create().</para>
/// </summary>
public static class Dlg
{
    /// <summary>
    /// The host is resolved lazily. It stays null when there is no UI or when creation failed.
    /// </summary>
    private static IDlgHost host;
    /// <summary>
    /// Set once creation has been attempted, so a failing DlgPlatform.Create() runs only once.
    /// Without this flag, every dialog call would retry it and swallow the exception again.
    /// </summary>
    private static bool hostTried;

    /// <summary>
    /// A null host is a valid state. Every public member then falls back to false, null, an empty
    /// array or the caller's default instead of throwing.
    /// </summary>
    public static IDlgHost Host
    {
        get
        {
            if (host == null && !hostTried)
            {
                hostTried = true;
                try { host = DlgPlatform.Create(); }
                catch { host = null; }
            }
            return host;
        }
        // Assigning a host, even null, also marks creation as tried, so an injected host is never
        // replaced by DlgPlatform.Create().
        set { host = value; hostTried = true; }
    }

    /// <summary>Có cửa sổ thật hay không.</summary>
    public static bool HasUi { get { var h = Host; return h != null && h.HasUi; } }

    /// <summary>Tạm dừng Progress trong lúc hộp thoại mở.</summary>
    private static T Quiet<T>(Func<T> f)
    {
        // Progress is suspended only for blocking calls. Resume sits in finally, so progress
        // restarts even when the host throws.
        Progress.Suspend();
        try { return f(); }
        finally { Progress.Resume(); }
    }

    /// <summary>Hộp Mở. Multiselect: điền FileNames. true = OK, false = Cancel.</summary>
    public static bool PickOpen(FilePick p, object owner = null)
    {
        // A null FilePick returns false without reaching the host, the same as Cancel.
        var h = Host; return h != null && p != null && Quiet(() => h.PickOpen(p, owner));
    }

    /// <summary>Hộp Lưu.</summary>
    public static bool PickSave(FilePick p, object owner = null)
    {
        var h = Host; return h != null && p != null && Quiet(() => h.PickSave(p, owner));
    }

    /// <summary>Hộp Mở 1 file — null khi Cancel.</summary>
    public static string PickOpen(string filter, string title = null, string initialDir = null,
                                  object owner = null)
    {
        var p = new FilePick { Filter = filter, Title = title, InitialDirectory = initialDir };
        // On Cancel, FileName may still hold whatever was passed in, so it is read only when the
        // dialog returns true.
        return PickOpen(p, owner) ? p.FileName : null;
    }

    /// <summary>Hộp Mở nhiều file — rỗng khi Cancel.</summary>
    public static string[] PickOpenMany(string filter, string title = null, string initialDir = null,
                                        object owner = null)
    {
        var p = new FilePick { Filter = filter, Title = title, InitialDirectory = initialDir, Multiselect = true };
        // Cancel returns a new empty array, never null, so callers can loop over the result
        // directly.
        return PickOpen(p, owner) ? p.FileNames : new string[0];
    }

    /// <summary>Hộp Lưu 1 file — null khi Cancel.</summary>
    public static string PickSave(string filter, string fileName = null, string title = null,
                                  string initialDir = null, object owner = null)
    {
        var p = new FilePick { Filter = filter, FileName = fileName, Title = title, InitialDirectory = initialDir };
        return PickSave(p, owner) ? p.FileName : null;
    }

    /// <summary>Chọn thư mục — null khi Cancel.</summary>
    public static string PickFolder(string title, string initialDir = null, object owner = null)
    {
        // Returns null both when there is no host and when the user cancels.
        var h = Host; return h == null ? null : Quiet(() => h.PickFolder(title, initialDir, owner));
    }

    /// <summary>MessageBox một nút OK.</summary>
    public static void Msg(string text, string caption = null, object owner = null, DlgIcon icon = DlgIcon.None)
    {
        // Kind 0 is the single-OK box. The result is ignored.
        var h = Host; if (h != null) Quiet(() => h.Message(text, caption, 0, icon, true, owner));
    }

    /// <summary>OK / Cancel — true = OK. Không có host thì trả def.</summary>
    public static bool Ask(string text, string caption = null, object owner = null,
                           DlgIcon icon = DlgIcon.Question, bool def = true)
    {
        // Kind 1 is OK/Cancel. A null result from closing the box counts as Cancel (false). With
        // no host, def is returned so non-interactive runs can still proceed.
        var h = Host; return h == null ? def : Quiet(() => h.Message(text, caption, 1, icon, def, owner) == true);
    }

    /// <summary>Yes / No / Cancel — null = Cancel hoặc đóng.</summary>
    public static bool? AskCancel(string text, string caption = null, object owner = null,
                                  DlgIcon icon = DlgIcon.Question, bool? def = true)
    {
        // Kind 2 is Yes/No/Cancel. Both "no host" and "box closed" map to null, so callers cannot
        // tell them apart.
        var h = Host; return h == null ? null : Quiet(() => h.Message(text, caption, 2, icon, def, owner));
    }

    /// <summary>Yes / No — true chỉ khi bấm Yes.</summary>
    public static bool Confirm(string text, string caption = null, object owner = null, DlgIcon icon = DlgIcon.Question)
    {
        // Kind 3 is Yes/No. Only an explicit true counts; null and false both give false. The
        // default passed to the host is always Yes.
        var h = Host; return h != null && Quiet(() => h.Message(text, caption, 3, icon, true, owner)) == true;
    }

    /// <summary>Mở hộp thoại dạng modal qua host.</summary>
    public static bool? ShowModal(object dialog, object owner = null)
    {
        // Returns null for a missing host or a missing dialog, the same value a host may return
        // for a dismissed dialog.
        var h = Host; return h == null || dialog == null ? null : Quiet(() => h.ShowModal(dialog, owner));
    }

    /// <summary>Bản không khóa.</summary>
    public static void Show(object dialog, object owner = null)
    {
        // Not wrapped in Quiet, so Progress keeps running while this window is shown.
        var h = Host; if (h != null && dialog != null) h.Show(dialog, owner);
    }

    /// <summary>
    /// Null means "no host". An empty clipboard is whatever the host returns.
    /// </summary>
    public static string ClipText { get { var h = Host; return h == null ? null : h.ClipText(); } }
    /// <summary>
    /// Null is sent to the host as an empty string, so the host never receives null.
    /// </summary>
    public static bool SetClipText(string s) { var h = Host; return h != null && h.SetClipText(s ?? ""); }

    /// <summary>URL web / file bất kỳ mở bằng trình liên kết mặc định của HĐH.</summary>
    public static bool Open(string target) { var h = Host; return h != null && !string.IsNullOrEmpty(target) && h.Open(target, 0); }

    /// <summary>
    /// The mode number chooses the action: 0 opens, 1 reveals, 2 opens for text editing. A null or
    /// empty path returns false before the host is called.
    /// </summary>
    public static bool Reveal(string file) { var h = Host; return h != null && !string.IsNullOrEmpty(file) && h.Open(file, 1); }
    /// <summary>
    /// Same as Reveal, but with mode 2.
    /// </summary>
    public static bool EditText(string file) { var h = Host; return h != null && !string.IsNullOrEmpty(file) && h.Open(file, 2); }
}
