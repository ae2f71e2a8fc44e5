using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Dalmerix.Studio;

/// <summary>Tập bản vẽ (.dcadss): tên, mô tả và các tờ (tệp bản vẽ theo đường dẫn tương đối với
/// tệp tập, Layout, số hiệu, tên tờ). Tệp văn bản UTF-8: dòng đầu "DCADSS" tab tên tab mô tả, mỗi
/// tờ một dòng tệp tab layout tab số hiệu tab tên.</summary>
public sealed class SheetSet
{
    public sealed class Sheet { public string File = "", Layout = "", Number = "", Title = ""; }

    /// <summary>Tập đang mở của phiên làm việc (null khi chưa mở).</summary>
    public static SheetSet Current;

    public string Path, Name = "", Description = "";
    public List<Sheet> Sheets = new();

    static readonly string[] NumberTags = { "SOHIEU", "SHEETNO", "SHEETNUMBER", "SOTO", "NUMBER" };
    static readonly string[] TitleTags = { "TENBV", "TITLE", "SHEETTITLE", "TENTO" };

    public static SheetSet Load(string file)
    {
        var lines = File.ReadAllLines(file, Encoding.UTF8);
        if (lines.Length == 0 || !lines[0].StartsWith("DCADSS", StringComparison.Ordinal)) throw new InvalidDataException("không phải tệp tập bản vẽ");
        var h = lines[0].Split('\t');
        var s = new SheetSet { Path = System.IO.Path.GetFullPath(file), Name = h.Length > 1 ? h[1] : "", Description = h.Length > 2 ? h[2] : "" };
        foreach (var ln in lines.Skip(1))
        {
            var p = ln.Split('\t');
            if (p.Length < 2 || p[0].Length == 0) continue;
            s.Sheets.Add(new Sheet { File = p[0], Layout = p[1], Number = p.Length > 2 ? p[2] : "", Title = p.Length > 3 ? p[3] : "" });
        }
        return s;
    }

    public void Save(string file)
    {
        Path = System.IO.Path.GetFullPath(file);
        Save();
    }

    public void Save()
    {
        static string C(string v) => (v ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        var sb = new StringBuilder();
        sb.Append("DCADSS\t").Append(C(Name)).Append('\t').Append(C(Description)).Append('\n');
        foreach (var sh in Sheets) sb.Append(C(sh.File)).Append('\t').Append(C(sh.Layout)).Append('\t').Append(C(sh.Number)).Append('\t').Append(C(sh.Title)).Append('\n');
        File.WriteAllText(Path, sb.ToString(), new UTF8Encoding(false));
    }

    string Dir => System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path ?? ".")) ?? "";

    /// <summary>Đường dẫn đầy đủ của tệp một tờ; "\" của tệp ghi trên Windows đọc như "/".</summary>
    public string FullPath(Sheet sh)
    {
        string f = (sh.File ?? "").Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
        return System.IO.Path.GetFullPath(System.IO.Path.IsPathRooted(f) ? f : System.IO.Path.Combine(Dir, f));
    }

    public bool HasFile(string file) =>
        !string.IsNullOrEmpty(file) && Sheets.Any(s => string.Equals(FullPath(s), System.IO.Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase));

    /// <summary>Thêm các Layout giấy của bản vẽ chưa có trong tập thành tờ mới, số hiệu nối tiếp. Trả số tờ thêm.</summary>
    public int AddFile(string file, CadDocument doc)
    {
        string full = System.IO.Path.GetFullPath(file);
        string rel = System.IO.Path.GetRelativePath(Dir, full);
        int n = 0;
        foreach (var lay in doc.Layouts.Where(l => l.IsPaperSpace && l.AssociatedBlock != null).OrderBy(l => l.TabOrder))
        {
            if (Sheets.Any(s => string.Equals(FullPath(s), full, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(s.Layout, lay.Name, StringComparison.OrdinalIgnoreCase))) continue;
            Sheets.Add(new Sheet { File = rel, Layout = lay.Name, Number = (Sheets.Count + 1).ToString("00"), Title = lay.Name });
            n++;
        }
        return n;
    }

    /// <summary>Thuộc tính khung tên trong Layout của tờ cần đổi giá trị theo tập: số hiệu và tên tờ.</summary>
    public IEnumerable<KeyValuePair<AttributeEntity, string>> TitleBlockChanges(Layout lay, Sheet sh)
    {
        foreach (var ins in lay.AssociatedBlock.Entities.OfType<Insert>())
            foreach (var a in ins.Attributes)
            {
                string tag = (a.Tag ?? "").ToUpperInvariant(), want = null;
                if (NumberTags.Contains(tag)) want = sh.Number ?? "";
                else if (TitleTags.Contains(tag)) want = sh.Title ?? "";
                if (want != null && (a.Value ?? "") != want) yield return new KeyValuePair<AttributeEntity, string>(a, want);
            }
    }

    /// <summary>Bảng danh mục: tiêu đề tập, hàng tiêu đề cột rồi mỗi tờ một hàng (STT, số hiệu, tên, tệp).</summary>
    public string[,] IndexCells()
    {
        var g = new string[Sheets.Count + 2, 4];
        g[0, 0] = "DANH MỤC BẢN VẼ — " + Name; g[0, 1] = g[0, 2] = g[0, 3] = "";
        g[1, 0] = "STT"; g[1, 1] = "SỐ HIỆU"; g[1, 2] = "TÊN BẢN VẼ"; g[1, 3] = "TỆP";
        for (int i = 0; i < Sheets.Count; i++)
        {
            var s = Sheets[i];
            g[i + 2, 0] = (i + 1).ToString(); g[i + 2, 1] = s.Number ?? ""; g[i + 2, 2] = s.Title ?? ""; g[i + 2, 3] = System.IO.Path.GetFileName(FullPath(s));
        }
        return g;
    }

    /// <summary>Tờ của tập đang mở ứng với bản vẽ và Layout đang xét.</summary>
    static Sheet SheetOf(string dwg, string space)
    {
        var set = Current;
        if (set == null || string.IsNullOrEmpty(dwg)) return null;
        string full = System.IO.Path.GetFullPath(dwg);
        return set.Sheets.FirstOrDefault(s => string.Equals(set.FullPath(s), full, StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(s.Layout, space ?? "", StringComparison.OrdinalIgnoreCase));
    }

    static string Prop(string key, string dwg, string space)
    {
        var set = Current; if (set == null) return null;
        var sh = SheetOf(dwg, space);
        return key switch
        {
            "sheetset.name" or "currentsheetset" => set.Name,
            "sheetset.description" or "currentsheetsetdescription" => set.Description,
            "sheet.number" or "currentsheetnumber" => sh?.Number,
            "sheet.title" or "currentsheettitle" => sh?.Title,
            "sheet.number and title" or "currentsheetnumberandtitle" => sh == null ? null : sh.Number + " " + sh.Title,
            _ => null,
        };
    }

    static readonly Regex AcSm = new(@"^\s*\\AcSm\s+(.+?)(?:\s+\\f\s+""([^""]*)"")?\s*$", RegexOptions.IgnoreCase);

    /// <summary>Giá trị trường \AcSm (SheetSet.Name, Sheet.Number, Sheet.Title …) theo tập đang mở; null khi không có.</summary>
    public static string Field(string code, string dwg, string space)
    {
        var m = AcSm.Match(code ?? "");
        if (!m.Success) return null;
        string key = m.Groups[1].Value.Trim();
        var v = Prop(key.ToLowerInvariant(), dwg, space);
        return v == null ? null : FieldEval.TextFormat(v, m.Groups[2].Success ? m.Groups[2].Value : null);
    }

    /// <summary>Giá trị biến currentsheet… của trường \AcVar theo tập đang mở.</summary>
    public static string Var(string code, string v, string fmt, string dwg, string space)
    {
        var r = Prop(v, dwg, space);
        return r == null ? null : FieldEval.TextFormat(r, fmt);
    }
}
