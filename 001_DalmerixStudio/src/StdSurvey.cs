using System.Globalization;
using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// --stdsurvey &lt;thư mục hay tệp .dwg/.dxf&gt; &lt;tệp báo cáo&gt;: khảo sát chuẩn kích thước KT (KtDims.Std)
/// của từng bản vẽ, mỗi bản vẽ một dòng "tệp TAB khoá=giá trị…". Mã thoát 0 khi mọi bản vẽ mở được.
/// </summary>
static class StdSurvey
{
    public static int Run(string[] args)
    {
        var files = Directory.Exists(args[1])
            ? Directory.GetFiles(args[1]).Where(f => f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f).ToList()
            : new List<string> { args[1] };
        var sb = new StringBuilder();
        int bad = 0;
        foreach (var f in files)
        {
            try
            {
                var std = KtDims.Std(DalmerixCad.Open(f));
                sb.AppendLine(Path.GetFileName(f) + "\t" + string.Join(" ", std.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => kv.Key + "=" + kv.Value.ToString("0.###", CultureInfo.InvariantCulture))));
            }
            catch (Exception ex) { sb.AppendLine(Path.GetFileName(f) + "\tLỖI " + ex.Message); bad++; }
        }
        File.WriteAllText(args[2], sb.ToString());
        Console.Write(sb);
        return bad == 0 && files.Count > 0 ? 0 : 1;
    }
}
