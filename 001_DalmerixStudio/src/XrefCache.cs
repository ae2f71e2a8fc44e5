using System.IO;
using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Tham chiếu ngoài (XREF, ảnh, liên kết): tệp chủ của mỗi bản vẽ, đường dẫn lưu như AutoCAD
/// (".\sub\a.dwg" tương đối theo thư mục tệp chủ), tìm lại tệp trên máy này (kể cả đường dẫn
/// Windows qua <see cref="PathMap"/>) và bộ đệm bản vẽ XREF đã đọc, theo thời điểm sửa của tệp.
/// </summary>
public static class XrefCache
{
    static readonly ConditionalWeakTable<CadDocument, string> hosts = new();
    static readonly Dictionary<string, (DateTime Stamp, CadDocument Doc)> loaded = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsXref(BlockRecord b) => b != null && (b.Flags & (BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay)) != 0;

    /// <summary>Đường dẫn với dấu thư mục của máy này ('\' hay '/').</summary>
    public static string NativePath(string path) => PathMap.Native(path);

    /// <summary>Tên tệp sau dấu '\' hoặc '/' cuối cùng; null → "".</summary>
    public static string FileNameOf(string path)
        => path == null ? "" : path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);

    /// <summary>Đặt tệp chủ của bản vẽ (null = chưa lưu).</summary>
    public static void SetHost(CadDocument doc, string path)
    {
        if (doc == null) return;
        if (string.IsNullOrEmpty(path)) hosts.Remove(doc);
        else hosts.AddOrUpdate(doc, Path.GetFullPath(path));
    }

    public static string HostPath(CadDocument doc) => doc != null && hosts.TryGetValue(doc, out var p) ? p : DalmerixCad.PathOf(doc);

    /// <summary>Đường dẫn ghi vào bản vẽ: ".\…" khi tệp nằm trong thư mục tệp chủ, "..\…" khi cùng ổ, còn lại đường dẫn đầy đủ.</summary>
    public static string StorePath(CadDocument doc, string file)
    {
        string full = Path.GetFullPath(file), host = HostPath(doc);
        if (host == null) return full;
        string rel = Path.GetRelativePath(Path.GetDirectoryName(host)!, full);
        if (Path.IsPathRooted(rel)) return full;
        return (rel.StartsWith("..") ? rel : "." + Path.DirectorySeparatorChar + rel).Replace('/', '\\');
    }

    /// <summary>Tệp có thật trên máy này của một đường dẫn lưu: theo thư mục tệp chủ, theo đường dẫn (và quy tắc ánh xạ), rồi tên tệp cạnh tệp chủ; null nếu không thấy.</summary>
    public static string ResolveFile(CadDocument doc, string stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        string raw = stored.Trim().Trim('"'), host = HostPath(doc);
        string dir = host != null ? Path.GetDirectoryName(host) : null;
        bool relative = !(raw.StartsWith("\\") || raw.StartsWith("/") || (raw.Length > 1 && raw[1] == ':'));
        if (dir != null && relative && File.Exists(Path.Combine(dir, NativePath(raw))))
            return Path.GetFullPath(Path.Combine(dir, NativePath(raw)));
        string hit = PathMap.Resolve(raw);
        if (hit != null) return hit;
        if (dir != null && File.Exists(Path.Combine(dir, FileNameOf(raw))))
            return Path.GetFullPath(Path.Combine(dir, FileNameOf(raw)));
        return null;
    }

    /// <summary>Tệp của một XREF.</summary>
    public static string Resolve(CadDocument doc, BlockRecord xref) => ResolveFile(doc, xref?.BlockEntity?.XRefPath);

    /// <summary>Trạng thái XREF cho danh sách tham chiếu: "Đã nạp" khi tìm thấy tệp, không thì báo thiếu.</summary>
    public static string Status(CadDocument doc, BlockRecord xref) => Resolve(doc, xref) != null ? "Đã nạp" : "Không tìm thấy tệp";

    /// <summary>Bản vẽ của tệp XREF, đọc một lần và đọc lại khi tệp đổi; lỗi thì null và lý do.</summary>
    public static CadDocument Load(string file, out string err)
    {
        err = null;
        try
        {
            string full = Path.GetFullPath(file);
            var stamp = File.GetLastWriteTimeUtc(full);
            lock (loaded)
                if (loaded.TryGetValue(full, out var c) && c.Stamp == stamp) return c.Doc;
            var doc = DalmerixCad.Open(full);
            SetHost(doc, full);
            lock (loaded) loaded[full] = (stamp, doc);
            return doc;
        }
        catch (Exception e) { err = e.Message; return null; }
    }
}
