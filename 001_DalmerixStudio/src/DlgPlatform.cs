using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Dalmerix.Studio;

/// <summary>Tạo host hộp thoại của Dlg: hộp thoại Avalonia (không có ứng dụng Avalonia thì HasUi = false).</summary>
public static class DlgPlatform
{
    public static IDlgHost Create() => new AvaDlgHost();
}

/// <summary>Host hộp thoại trên Avalonia: hộp tệp của hệ, hộp báo / hỏi, modal, vùng chạm, mở tệp.</summary>
public sealed class AvaDlgHost : IDlgHost
{
    public bool HasUi => Application.Current != null;

    private static TopLevel Top(object owner) => owner as TopLevel ?? AvaUi.TopOwner();

    /// <summary>"Mô tả|*.a;*.b|Mô tả 2|*.c" → kiểu tệp của hộp chọn.</summary>
    private static List<FilePickerFileType> Types(string filter)
    {
        var r = new List<FilePickerFileType>();
        var p = (filter ?? "").Split('|');
        // Entries are read in description/pattern pairs, and a trailing description without
        // patterns is dropped. For example, "Text|*.txt;*.md" gives one type with the patterns
        // *.txt and *.md, and a null or empty filter gives no types.
        for (int i = 0; i + 1 < p.Length; i += 2)
            r.Add(new FilePickerFileType(p[i]) { Patterns = p[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries) });
        return r;
    }

    private static IStorageFolder Folder(TopLevel t, string dir)
        => string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? null : AvaUi.Wait(t.StorageProvider.TryGetFolderFromPathAsync(dir));

    public bool PickOpen(FilePick p, object owner)
    {
        var t = Top(owner);
        // Without a UI or a top-level window the pick counts as cancelled.
        if (!HasUi || t == null) return false;
        var files = AvaUi.Wait(t.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = p.Title, AllowMultiple = p.Multiselect, FileTypeFilter = Types(p.Filter),
            SuggestedStartLocation = Folder(t, p.InitialDirectory)
        }));
        // Picked items with no local file path are skipped, and if none remain the pick counts as
        // cancelled.
        var paths = files.Select(f => f.TryGetLocalPath()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
        if (paths.Length == 0) return false;
        p.FileNames = paths; p.FileName = paths[0];
        return true;
    }

    public bool PickSave(FilePick p, object owner)
    {
        var t = Top(owner);
        if (!HasUi || t == null) return false;
        var types = Types(p.Filter);
        var f = AvaUi.Wait(t.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = p.Title, SuggestedFileName = Path.GetFileName(p.FileName ?? ""), DefaultExtension = p.DefaultExt,
            FileTypeChoices = types, ShowOverwritePrompt = p.OverwritePrompt,
            SuggestedStartLocation = Folder(t, p.InitialDirectory ?? Path.GetDirectoryName(p.FileName ?? ""))
        }));
        var path = f?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return false;
        // A name typed without an extension takes the first pattern of the chosen filter.
        if (p.AddExtension && Path.GetExtension(path).Length == 0)
        {
            // FilterIndex is 1-based and clamped to the available filters. With 2 filters, 0
            // selects the first and 5 selects the second.
            int k = Math.Clamp(p.FilterIndex - 1, 0, Math.Max(0, types.Count - 1));
            // "*.dwg" becomes ".dwg", while "*.*" becomes ".*" and adds nothing.
            var ext = types.Count > 0 ? types[k].Patterns?.FirstOrDefault()?.TrimStart('*') : p.DefaultExt;
            if (!string.IsNullOrEmpty(ext) && ext != ".*") path += ext.StartsWith('.') ? ext : "." + ext;
        }
        p.FileName = path; p.FileNames = new[] { path };
        return true;
    }

    public string PickFolder(string title, string initialDir, object owner)
    {
        var t = Top(owner);
        if (!HasUi || t == null) return null;
        var r = AvaUi.Wait(t.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        { Title = title, SuggestedStartLocation = Folder(t, initialDir) }));
        return r.Count > 0 ? r[0].TryGetLocalPath() : null;
    }

    public bool? Message(string text, string caption, int buttons, DlgIcon icon, bool? def, object owner)
        => HasUi ? AvaUi.Message(text, caption, buttons, icon, def, owner as Window) : def;

    public bool? ShowModal(object dialog, object owner)
        => HasUi && dialog is Window w ? AvaUi.ShowModal(w, owner as Window) : null;

    public void Show(object dialog, object owner)
    {
        if (!HasUi || dialog is not Window w) return;
        // The owner is used only when it is visible.
        if (owner is Window o && o.IsVisible) w.Show(o); else w.Show();
    }

    public string ClipText()
    {
        var c = Top(null)?.Clipboard;
        return c == null ? null : AvaUi.Wait(c.GetTextAsync());
    }

    public bool SetClipText(string s)
    {
        var c = Top(null)?.Clipboard;
        if (c == null) return false;
        AvaUi.Wait(c.SetTextAsync(s).ContinueWith(_ => true));
        return true;
    }

    /// <summary>kind 0 = mở bằng chương trình mặc định, 1 = mở thư mục chứa, 2 = mở để sửa chữ.</summary>
    public bool Open(string target, int kind)
    {
        try
        {
            // Kind 1 on a file opens its folder, and a directory path is opened as it is.
            if (kind == 1 && File.Exists(target)) target = Path.GetDirectoryName(Path.GetFullPath(target));
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", new[] { target });
            // True means the process started, not that the target opened; any exception gives
            // false.
            return true;
        }
        catch { return false; }
    }
}
