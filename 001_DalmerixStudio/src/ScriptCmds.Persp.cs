using System.Globalization;
using TorvoLia;

namespace Dalmerix.Studio;

// Phối cảnh mặt bằng / mặt cắt / mặt đứng: mặt cắt đã vẽ, danh sách chọn, đặt ảnh.
public static partial class ScriptCmds
{
    /// <summary>Mặt cắt (elev = false) hoặc mặt đứng (elev = true) đã vẽ trong bản vẽ, theo tên.</summary>
    static List<KeyValuePair<string, KtSection.In>> PerspViews(ScriptCtx c, bool elev)
        => KtStair.All(c.Doc).Where(v => v.Kind == "MCAT").Select(v => KtSection.Parse(v.Input))
            .Where(i => i != null && (i.S("kind") == "elev") == elev)
            .Select(i => new KeyValuePair<string, KtSection.In>(i.S("name") ?? "?", i)).ToList();

    /// <summary>Lựa chọn dạng "[1 A-A / 2 B-B / M …]".</summary>
    static string PerspOpts(List<KeyValuePair<string, KtSection.In>> views, string last)
        => "[" + string.Join(" / ", views.Select((v, i) => (i + 1).ToString(CultureInfo.InvariantCulture) + " " + v.Key).Append(last)) + "]";

    /// <summary>Hỏi điểm đặt (góc trên-trái) rồi dựng ảnh phối cảnh theo sp vào thư mục xuất.</summary>
    static IEnumerable<Ask> PerspPlace(ScriptCtx c, KtPersp3D.Spec sp)
    {
        yield return c.Point("điểm đặt ảnh (góc trên trái)");
        if (c.R.None) yield break;
        var path = Path.Combine(OutDir(c), Cmds.SafeFile(Ids.Plain(sp.Key ?? "PhoiCanh").Replace(' ', '_')) + "_PhoiCanh.png");
        string msg;
        try { msg = KtPersp3D.Make(c.Ed, sp, path, c.R.X, c.R.Y, KtDims.Scale(c.Doc)); }
        catch (Exception ex) { msg = sp.Title + ": lỗi " + ex.Message; }
        c.Note(msg);
    }
}
