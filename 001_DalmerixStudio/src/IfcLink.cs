using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;

namespace Dalmerix.Studio;

/// <summary>Một liên kết mô hình ngoài (IFC hoặc file lưới): đường dẫn, độ dời, bật/tắt và hệ số quy độ dài.</summary>
public sealed class IfcLink
{
    public string Path = "";
    public double Dx, Dy, Dz;
    public double Unit;
    public bool On = true;
}

/// <summary>Danh sách liên kết IFC ngoài, lưu thành một xâu dưới khoá riêng trong dự án của tài liệu.</summary>
public static class KtIfcLink
{
    public const string Key = "dcIfcLinks";
    private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// "%" is escaped first so the "%" of the later escapes is not escaped again; ";" and "~" are
    /// the field and record separators of the stored string.
    /// </summary>
    private static string Esc(string s) { return (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("~", "%7E"); }
    /// <summary>
    /// Reverse of Esc with the steps in the opposite order: "%25" must be restored last, or a path
    /// holding a literal "%3B" would come back as ";".
    /// </summary>
    private static string Unesc(string s) { return (s ?? "").Replace("%7E", "~").Replace("%3B", ";").Replace("%25", "%"); }

    /// <summary>Đọc danh sách liên kết từ tài liệu. Rỗng — tài liệu chưa gắn gì.</summary>
    public static List<IfcLink> Load(CadDocument doc)
    {
        var res = new List<IfcLink>();
        try
        {
            if (!KcCad.Load(doc).S.TryGetValue(Key, out string v)) return res;
            foreach (var token in v.Split('~'))
            {
                // Fields are path;dx;dy;dz;on;unit. A missing or unparsable number stays 0, so a
                // bad field never drops the whole link.
                var f = token.Split(';');
                // A record with a blank path is skipped, which also covers the empty token left by
                // an empty stored string.
                if (f.Length >= 1 && f[0].Trim().Length > 0)
                {
                    double dx = 0, dy = 0, dz = 0, unit = 0;
                    if (f.Length > 1) double.TryParse(f[1], System.Globalization.NumberStyles.Float, CI, out dx);
                    if (f.Length > 2) double.TryParse(f[2], System.Globalization.NumberStyles.Float, CI, out dy);
                    if (f.Length > 3) double.TryParse(f[3], System.Globalization.NumberStyles.Float, CI, out dz);
                    // f[5] = hệ số quy độ dài của file gốc (0 = không quy): xâu cũ chỉ có 5 trường thì bỏ qua, không sao.
                    if (f.Length > 5) double.TryParse(f[5], System.Globalization.NumberStyles.Float, CI, out unit);
                    // Only an explicit "0" turns a link off, so records with four or fewer fields
                    // load as on.
                    res.Add(new IfcLink { Path = Unesc(f[0]), Dx = dx, Dy = dy, Dz = dz, On = f.Length <= 4 || f[4] != "0", Unit = unit });
                }
            }
        }
        catch { /* đọc không được — trả danh sách rỗng */ }
        return res;
    }

    /// <summary>Ghi danh sách liên kết vào dự án của tài liệu. Rỗng thì rút khoá — gỡ hết là hết tham chiếu.</summary>
    public static void Save(CadEditor ed, List<IfcLink> l)
    {
        var p = KcCad.Open(ed);
        // An empty list removes the key instead of storing an empty string.
        if (l.Count == 0) p.S.Remove(Key);
        else p.S[Key] = string.Join("~", l.Select(k =>
            string.Join(";", Esc(k.Path), k.Dx.ToString("R", CI), k.Dy.ToString("R", CI), k.Dz.ToString("R", CI), k.On ? "1" : "0", k.Unit.ToString("R", CI))));
        KcCad.Save(ed, p);
    }

    /// <summary>Đường dẫn đầy đủ của liên kết, giải theo tệp bản vẽ; không giải được thì giữ nguyên đường dẫn đã lưu.</summary>
    public static string FullPath(CadDocument doc, IfcLink k)
    {
        try { return XrefCache.ResolveFile(doc, k.Path) ?? k.Path; }
        catch { return k.Path; }
    }

    private sealed class Cached { public DateTime Mt; public IfcImport M; public double Unit; }
    /// <summary>
    /// Keys ignore case, so two spellings of the same path share one cache entry.
    /// </summary>
    private static readonly Dictionary<string, Cached> cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate = new();

    /// <summary>Mô hình đọc từ một file liên kết — đọc một lần, giữ trong bộ đệm cho đến khi file đổi (ngày sửa)
    /// hoặc hệ số quy độ khác. Chia sẻ, đừng đổi.</summary>
    public static IfcImport Model(string full, double unit = 0)
    {
        // A missing file returns null without touching the cache, so an entry for a deleted file
        // stays until Forget is called.
        if (string.IsNullOrEmpty(full) || !File.Exists(full)) return null;
        var mt = File.GetLastWriteTimeUtc(full);
        lock (gate)
        {
            // The cached model is reused only if both the write time and the unit factor match; a
            // change in either rereads the file.
            if (cache.TryGetValue(full, out var c) && c.Mt == mt && c.Unit == unit) return c.M;
            // File lưới thì đọc bằng KtMeshRead, còn lại đọc như IFC.
            var m = KtMeshRead.Supported(full) ? KtMeshRead.Read(full, unit) : IfcImport.Read(full);
            cache[full] = new Cached { Mt = mt, M = m, Unit = unit };
            return m;
        }
    }

    /// <summary>Bỏ bản đọc của một file khỏi bộ đệm.</summary>
    public static void Forget(string full)
    {
        // A null path is mapped to "" because Dictionary.Remove throws on a null key.
        lock (gate) cache.Remove(full ?? "");
    }

    /// <summary>Đưa mọi liên kết đang BẬT vào mô hình: mỗi mảnh của từng sản phẩm IFC thành một mục riêng (Owner = sản phẩm),
    /// đã dịch theo độ dời của liên kết ở CẢ ĐỈNH LẪN MẢNG CẠNH. Trả số sản phẩm đã thêm; lỗi từng file ghi vào warn.</summary>
    public static int AddTo(Model3D model, CadDocument doc, List<string> warn)
    {
        int n = 0;
        foreach (var k in Load(doc))
        {
            if (!k.On) continue;
            var full = FullPath(doc, k);
            var fm = Model(full, k.Unit);
            if (fm == null) { warn?.Add("liên kết IFC thiếu tệp: " + k.Path); continue; }
            if (fm.Error != null) { warn?.Add("liên kết IFC " + Path.GetFileName(full) + ": " + fm.Error); continue; }
            foreach (var pr in fm.Products)
                foreach (var it in pr.Items)
                {
                    // Chỉ sao chép và dịch đỉnh khi liên kết có độ dời.
                    var p = it.P;
                    // Without an offset the item shares the cached vertex array, so the cached
                    // model must not be changed through the 3D view.
                    if (k.Dx != 0 || k.Dy != 0 || k.Dz != 0)
                    {
                        // With an offset the array is cloned first; shifting in place would move
                        // the cached model again on every call.
                        p = (float[])it.P.Clone();
                        // Vertices are x,y,z triples; a trailing one or two values are left
                        // unshifted. Example: an offset of (1,0,0) turns (2,3,4) into (3,3,4).
                        for (int i = 0; i + 2 < p.Length; i += 3) { p[i] += (float)k.Dx; p[i + 1] += (float)k.Dy; p[i + 2] += (float)k.Dz; }
                    }
                    // Cạnh dịch cùng độ dời với đỉnh.
                    var edges = it.Edges;
                    if (edges != null && (k.Dx != 0 || k.Dy != 0 || k.Dz != 0))
                        edges = edges.Select(a => { var b = (float[])a.Clone(); for (int i = 0; i + 2 < b.Length; i += 3) { b[i] += (float)k.Dx; b[i + 1] += (float)k.Dy; b[i + 2] += (float)k.Dz; } return b; }).ToList();
                    // Level −1: mục không gắn vào sàn nào.
                    model.Add(new Model3D.Item { Face = true, P = p, Edges = edges, C = it.C, Owner = pr, Glass = it.Glass, Cat = "IFC", Sub = it.Sub, Level = -1 });
                }
            // This counts products, not items, and includes products that have no geometry.
            n += fm.Products.Count;
        }
        return n;
    }
}

/// <summary>Một sản phẩm IFC tham chiếu: METADATA (kiểu/tên/GUID/tầng/phân loại) + các mảnh hình học dạng <see cref="Model3D.Item"/>.</summary>
public sealed class IfcProd
{
    public int Id;
    public string Type, Name, Gid, Storey, Cat;          // Cat: phân loại sản phẩm
    public readonly List<Model3D.Item> Items = new();
}
