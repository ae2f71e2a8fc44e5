using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// Một DWG liên kết ngoài của bản vẽ chủ — điểm chèn cộng dịch (Dx,Dy,Dz)
/// (đơn vị bản vẽ chủ). Thuộc tính sống trong trạng thái dự án của bản vẽ (khoá Key) dưới dạng
/// "đường dẫn;Dx;Dy;Dz;bật".
public sealed class DwgLink
{
    public string Path = "";
    public bool On = true;
    public double Dx, Dy, Dz;
}

/// Liên kết-ngoài: đọc/lưu DwgLink.
public static class KtDwgLink
{
    public const string Key = "dcDwgLinks";
    static readonly Dictionary<string, Cached> cache = new(StringComparer.OrdinalIgnoreCase);
    sealed class Cached { public DateTime Mt; public KtLive3D? M; public string? Error; }
    static readonly object gate = new();
    /// Chống lồng: tệp liên kết lại liên kết tiếp tệp khác.
    [ThreadStatic] static int depth;
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>
    /// Replace % first so the %3B and %7E it adds are not escaped again; Unesc undoes % last for
    /// the same reason. Example: "a;b%" → "a%3Bb%25".
    /// </summary>
    static string Esc(string? s) => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("~", "%7E");
    static string Unesc(string? s) => (s ?? "").Replace("%7E", "~").Replace("%3B", ";").Replace("%25", "%");

    /// Đọc danh sách liên kết của bản vẽ (không có → rỗng).
    public static List<DwgLink> Load(CadDocument doc)
    {
        var list = new List<DwgLink>();
        try
        {
            if (!KcCad.Load(doc, null).S.TryGetValue(Key, out var v)) return list;
            foreach (var one in v.Split('~'))
            {
                var f = one.Split(';');
                // Empty segments, such as the one from an empty stored value, are skipped; a
                // missing or unparsable offset stays 0.
                if (f.Length < 1 || f[0].Trim().Length == 0) continue;
                double dx = 0, dy = 0, dz = 0;
                if (f.Length > 1) double.TryParse(f[1], NumberStyles.Float, CI, out dx);
                if (f.Length > 2) double.TryParse(f[2], NumberStyles.Float, CI, out dy);
                if (f.Length > 3) double.TryParse(f[3], NumberStyles.Float, CI, out dz);
                // A record with four or fewer fields stays on; only a fifth field of exactly "0"
                // turns it off.
                list.Add(new DwgLink { Path = Unesc(f[0]), Dx = dx, Dy = dy, Dz = dz, On = f.Length <= 4 || f[4] != "0" });
            }
        }
        catch { /* đọc hỏng → rỗng */ }
        return list;
    }

    /// Ghi lại danh sách liên kết vào bản vẽ.
    public static void Save(CadEditor ed, List<DwgLink> l)
    {
        var p = KcCad.Open(ed);
        if (l.Count == 0) p.S.Remove(Key);
        else p.S[Key] = string.Join("~", l.Select(k =>
            string.Join(";", new[] { Esc(k.Path), k.Dx.ToString("R", CI), k.Dy.ToString("R", CI), k.Dz.ToString("R", CI), k.On ? "1" : "0" })));
        KcCad.Save(ed, p);
    }

    /// Đường dẫn đầy đủ của tệp liên kết (không dò được → đường dẫn đã lưu).
    public static string FullPath(CadDocument doc, DwgLink k)
    {
        try { return XrefCache.ResolveFile(doc, k.Path) ?? k.Path; }
        catch { return k.Path; }
    }

    /// Model 3D của tệp liên kết cho fullpath.
    /// Cache theo fullpath + LastWriteTimeUtc ⇒ sửa file-nguồn nạp lại. Đường dẫn hỏng ⇒ null + err=lý do.
    public static KtLive3D? Model(string full, out string? err)
    {
        err = null;
        if (string.IsNullOrEmpty(full) || !System.IO.File.Exists(full)) { err = "không có tệp"; return null; }
        var mt = System.IO.File.GetLastWriteTimeUtc(full);
        // The cache is checked before the nesting guard, so a file already cached is returned even
        // inside a nested build.
        lock (gate) if (cache.TryGetValue(full, out var c) && c.Mt == mt) { err = c.Error; return c.M; }
        KtLive3D? m = null; string? er = null;
        // Refused nested builds return before the cache write, so they are not stored as errors.
        if (depth > 0) { err = "liên kết lồng (tệp liên kết lại liên kết tiếp) — bỏ"; return null; }
        depth++;
        // Dựng tệp liên kết với hidden = {IFC, LIENKET}, rồi trả lại hidden của bản vẽ chủ.
        var savedHidden = new List<string>(KtLive3D.Hidden);
        try {
            var tdoc = DalmerixCad.Open(full);
            XrefCache.SetHost(tdoc, full);
            KtLive3D.Hidden.Clear();
            KtLive3D.Hidden.Add("IFC");
            KtLive3D.Hidden.Add("LIENKET");
            m = KtLive3D.Build(tdoc);
        } catch (Exception e) { er = e.Message; }
        finally { depth--; KtLive3D.Hidden.Clear(); foreach (var x in savedHidden) KtLive3D.Hidden.Add(x); }
        // Failures are cached too, so a broken file is not reopened until its write time changes
        // or Forget is called.
        lock (gate) cache[full] = new Cached { Mt = mt, M = m, Error = er };
        err = er;
        return m;
    }

    /// Bỏ đệm tệp liên kết (lần dựng sau đọc lại tệp).
    public static void Forget(string? full) { lock (gate) cache.Remove(full ?? ""); }

    /// Gắn vector các tệp liên kết đang bật vào model bản vẽ chủ (cộng dịch Dx,Dy,Dz).
    /// Mỗi entity gốc của tệp liên kết có một DwgLinkRef làm chủ chung.
    /// Trả số entity tệp liên kết đã cộng.
    public static int AddTo(Model3D model, CadDocument doc, ICollection<string> hidden,
        List<KtDn3D.Run>? runs, List<string>? warn)
    {
        int extra = 0;
        foreach (var k in Load(doc))
        {
            if (!k.On) continue;
            var full = FullPath(doc, k);
            var child = Model(full, out var err);
            if (child == null) { warn?.Add("liên kết Lorlefen " + k.Path + ": " + (err ?? "không đọc được")); continue; }
            var file = System.IO.Path.GetFileName(full);
            bool moved = k.Dx != 0 || k.Dy != 0 || k.Dz != 0;
            // Keyed by reference so items with the same Owner share one DwgLinkRef; items without
            // an owner get their own.
            var refs = new Dictionary<object, DwgLinkRef>(ReferenceEqualityComparer.Instance);
            foreach (var it in child.Model.Items)
            {
                if (it.Cat == null || hidden.Contains(it.Cat) || it.Cat == "IFC") continue; // luôn lọc IFC
                object key = it.Owner ?? (object)it;
                if (!refs.TryGetValue(key, out var owner))
                    refs[key] = owner = new DwgLinkRef { File = file, E = it.Owner as Entity, Cat = it.Cat, Sub = it.Sub };
                var pts = it.P;
                var edges = it.Edges;
                if (moved)
                {
                    // Shift clones, so the cached child model keeps its original coordinates
                    // across builds.
                    pts = Shift(it.P, k);
                    if (edges != null) edges = edges.Select(e => Shift(e, k)).ToList();
                }
                model.Add(new Model3D.Item
                {
                    Face = it.Face, P = pts, Edges = edges,
                    Grid = it.Grid != null && moved ? Shift(it.Grid, k) : it.Grid,
                    Gu = it.Gu, Gv = it.Gv, C = it.C, Owner = owner, SolidEdge = it.SolidEdge, Iso = it.Iso,
                    Level = -1, Outward = it.Outward, Glass = it.Glass, Cat = it.Cat, Sub = it.Sub, Surf = it.Surf,
                });
                extra++;
            }
            if (runs != null) foreach (var r in child.Dn.Runs)
                {
                    if (hidden.Contains(r.Cat)) continue;
                    runs.Add(new KtDn3D.Run
                    {
                        Owner = new DwgLinkRef { File = file, E = r.Owner as Entity, Cat = r.Cat, Sub = r.Sub },
                        Cat = r.Cat, Sub = r.Sub + " [" + file + "]", R = r.R, Level = -1,
                        Pts = r.Pts.Select(q => new[] { q[0] + k.Dx, q[1] + k.Dy, q[2] + k.Dz }).ToList(),
                    });
                }
        }
        return extra;
    }

    /// <summary>
    /// Adds the offset to each full xyz triple; one or two trailing values are left as is. Example:
    /// [1,2,3] with offset (10,0,5) → [11,2,8].
    /// </summary>
    private static float[] Shift(float[] a, DwgLink k)
    {
        var r = (float[])a.Clone();
        for (int i = 0; i + 2 < r.Length; i += 3) { r[i] += (float)k.Dx; r[i + 1] += (float)k.Dy; r[i + 2] += (float)k.Dz; }
        return r;
    }
}

public sealed class DwgLinkRef
{
    public string? File;          // tên tệp liên kết
    public ACadSharp.Entities.Entity? E; // đối tượng gốc trong tệp liên kết
    public string? Cat, Sub;
}
