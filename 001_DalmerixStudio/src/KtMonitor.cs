using System.Globalization;
using ACadSharp;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Chép + giám sát (như Copy/Monitor): chép lưới trục chung và cao độ tầng từ một mô hình liên kết
/// vào bản vẽ này, ghi mốc của liên kết lúc chép; soát lại thì so liên kết hiện tại với mốc, chấp nhận
/// (bản này theo liên kết) hoặc bỏ qua (giữ bản này, dời mốc). Mốc ghi trong dự án của bản vẽ (khóa "monitors").</summary>
public static class KtMonitor
{
    const string Key = "monitors";
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Một liên kết được giám sát: đường dẫn như trong danh sách liên kết, giám sát lưới / cao độ,
    /// mốc lưới và mốc tầng ("tên=cao độ" cách nhau bởi "|").</summary>
    public sealed class Mon
    {
        public string Path = "", GridMark = "", LevelMark = "";
        public bool Grid, Levels;
    }

    /// <summary>Khác biệt của một liên kết so với mốc: các dòng mô tả, lưới / tầng hiện tại của liên kết.</summary>
    public sealed class Diff
    {
        public Mon M;
        public List<string> Lines = new();
        public KtDatum.Grid LinkGrid;
        public List<Storey> LinkStoreys;
        public string GridNow = "", LevelNow = "";
    }

    public static List<Mon> Load(Project prj)
    {
        var list = new List<Mon>();
        if (prj == null || !prj.S.TryGetValue(Key, out var v)) return list;
        foreach (var r in v.Split('~', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = r.Split(';');
            if (f.Length < 5) continue;
            list.Add(new Mon { Path = Uri.UnescapeDataString(f[0]), Grid = f[1] == "1", Levels = f[2] == "1",
                GridMark = Uri.UnescapeDataString(f[3]), LevelMark = Uri.UnescapeDataString(f[4]) });
        }
        return list;
    }

    static void Store(Project prj, List<Mon> list)
    {
        if (list.Count == 0) { prj.S.Remove(Key); return; }
        prj.S[Key] = string.Join("~", list.Select(m => string.Join(";", Uri.EscapeDataString(m.Path), m.Grid ? "1" : "0",
            m.Levels ? "1" : "0", Uri.EscapeDataString(m.GridMark), Uri.EscapeDataString(m.LevelMark))));
    }

    static readonly Dictionary<string, (DateTime Mt, CadDocument Doc)> docs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bản vẽ liên kết đã mở (nhớ theo thời điểm sửa tệp); null và lời lỗi khi không đọc được.</summary>
    public static CadDocument LinkDoc(string path, out string err)
    {
        err = null;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { err = "không thấy tệp " + path; return null; }
            var mt = File.GetLastWriteTimeUtc(path);
            lock (docs)
            {
                if (docs.TryGetValue(path, out var c) && c.Mt == mt) return c.Doc;
                var d = DalmerixCad.Open(path);
                docs[path] = (mt, d);
                return d;
            }
        }
        catch (Exception ex) { err = ex.Message; return null; }
    }

    static string GridMarkOf(Project p) => string.Join("|", new[] { "gridNX", "gridNY", "gridE" }.Select(k => p.S.TryGetValue(k, out var v) ? v : "")
        .Prepend(p.GridY ?? "").Prepend(p.GridX ?? ""));

    static string LevelMarkOf(List<Storey> sts) => string.Join("|", sts.Select(t => t.Name + "=" + t.Elev.ToString("R", IC)));

    static Dictionary<string, double> Levels(string mark) => mark.Split('|', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split('=')).Where(f => f.Length == 2 && double.TryParse(f[1], NumberStyles.Float, IC, out _))
        .GroupBy(f => f[0]).ToDictionary(g => g.Key, g => double.Parse(g.First()[1], NumberStyles.Float, IC));

    static Project LinkProject(CadDocument host, string path, out string err)
    {
        var d = LinkDoc(KtDwgLink.FullPath(host, new DwgLink { Path = path }), out err);
        return d == null ? null : KcCad.Load(d, null);
    }

    /// <summary>Chép lưới (grid) và / hoặc cao độ tầng (storeys) của liên kết vào bản vẽ này rồi ghi mốc giám sát.</summary>
    public static string CopyMonitor(CadEditor ed, DwgLink link, bool grid, bool storeys, out bool ok)
    {
        ok = false;
        var lp = LinkProject(ed.Doc, link.Path, out var err);
        if (lp == null) return "Không đọc được mô hình liên kết: " + err;
        var prj = KcCad.Open(ed);
        var msg = new List<string>();
        ed.Begin("Chép + giám sát");
        try
        {
            if (grid)
            {
                var e = KtDatum.StoreGrid(prj, KtDatum.LoadGrid(lp));
                if (e != null) return "Lưới trục của liên kết: " + e;
                msg.Add("lưới trục");
            }
            if (storeys) msg.Add(CopyLevels(prj, Storeys.Get(lp)) + " tầng");
            var mons = Load(prj).Where(m => !string.Equals(m.Path, link.Path, StringComparison.OrdinalIgnoreCase)).ToList();
            mons.Add(new Mon { Path = link.Path, Grid = grid, Levels = storeys, GridMark = GridMarkOf(lp), LevelMark = LevelMarkOf(Storeys.Get(lp)) });
            Store(prj, mons);
            var before = Storeys.Get(KcCad.Load(ed.Doc, null));
            KcCad.Save(ed, prj);
            var after = KtDatum.AfterStoreys(ed, prj, before);
            if (after.Length > 0) msg.Add(after);
        }
        finally { ed.End(); }
        ok = true;
        return string.Join(", ", msg);
    }

    /// <summary>Cao độ tầng của liên kết vào dự án: tầng cùng tên lấy cao độ của liên kết, tầng chưa có thì thêm; trả số tầng đã chép.</summary>
    static int CopyLevels(Project prj, List<Storey> from)
    {
        var list = Storeys.Get(prj);
        foreach (var s in from)
        {
            var t = list.FirstOrDefault(x => string.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase));
            if (t != null) t.Elev = s.Elev; else list.Add(new Storey { Name = s.Name, Elev = s.Elev });
        }
        Storeys.Set(prj, list);
        return from.Count;
    }

    /// <summary>So từng liên kết đang giám sát với mốc của nó; liên kết không đọc được ghi vào notes.</summary>
    public static List<Diff> Review(CadDocument doc, List<string> notes)
    {
        var res = new List<Diff>();
        foreach (var m in Load(KcCad.Load(doc, null)))
        {
            var lp = LinkProject(doc, m.Path, out var err);
            if (lp == null) { notes?.Add(m.Path + ": " + err); continue; }
            var d = new Diff { M = m, LinkGrid = KtDatum.LoadGrid(lp), LinkStoreys = Storeys.Get(lp), GridNow = GridMarkOf(lp) };
            d.LevelNow = LevelMarkOf(d.LinkStoreys);
            if (m.Grid && d.GridNow != m.GridMark) d.Lines.Add("lưới trục đã đổi");
            if (m.Levels)
            {
                var old = Levels(m.LevelMark);
                foreach (var s in d.LinkStoreys)
                    if (!old.TryGetValue(s.Name, out var z)) d.Lines.Add("thêm tầng " + s.Name + " (" + Dwg.FmtElev(s.Elev) + ")");
                    else if (Math.Abs(z - s.Elev) > 1e-9) d.Lines.Add("cao độ " + s.Name + ": " + Dwg.FmtElev(z) + " → " + Dwg.FmtElev(s.Elev));
                foreach (var n in old.Keys.Where(n => !d.LinkStoreys.Any(s => s.Name == n))) d.Lines.Add("bỏ tầng " + n);
            }
            if (d.Lines.Count > 0) res.Add(d);
        }
        return res;
    }

    /// <summary>accept: bản này theo liên kết (chép lại phần giám sát); không: giữ bản này. Cả hai dời mốc về liên kết hiện tại.</summary>
    public static string Resolve(CadEditor ed, Diff d, bool accept)
    {
        var prj = KcCad.Open(ed);
        var before = Storeys.Get(prj);
        var msg = new List<string>();
        if (accept && d.M.Grid && d.GridNow != d.M.GridMark && KtDatum.StoreGrid(prj, d.LinkGrid) == null) msg.Add("lưới trục");
        if (accept && d.M.Levels && d.LevelNow != d.M.LevelMark) msg.Add(CopyLevels(prj, d.LinkStoreys) + " tầng");
        var mons = Load(prj);
        foreach (var m in mons.Where(m => string.Equals(m.Path, d.M.Path, StringComparison.OrdinalIgnoreCase)))
        { m.GridMark = d.GridNow; m.LevelMark = d.LevelNow; }
        Store(prj, mons);
        ed.Begin(accept ? "Chấp nhận giám sát" : "Bỏ qua giám sát");
        try
        {
            KcCad.Save(ed, prj);
            if (accept) { var a = KtDatum.AfterStoreys(ed, prj, before); if (a.Length > 0) msg.Add(a); }
        }
        finally { ed.End(); }
        return msg.Count == 0 ? "giữ nguyên" : string.Join(", ", msg);
    }

    /// <summary>Thôi giám sát một liên kết.</summary>
    public static void Stop(CadEditor ed, string path)
    {
        var prj = KcCad.Open(ed);
        var mons = Load(prj);
        if (mons.RemoveAll(m => string.Equals(m.Path, path, StringComparison.OrdinalIgnoreCase)) == 0) return;
        Store(prj, mons);
        KcCad.Save(ed, prj);
    }
}
