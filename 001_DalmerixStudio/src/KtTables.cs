using System.Globalization;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>
/// Bảng trên bản vẽ: block khung + chữ (tiêu đề, hàng tiêu đề cột, các hàng) chèn một lần, mang tag
/// {"v1", cao chữ} để cập nhật lại; xuất CSV; bảng đếm thiết bị (block) và len / ốp tường của phòng.
/// </summary>
public static class KtTables
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public static readonly string[] CountHeaders = { "STT", "TÊN THIẾT BỊ / BLOCK", "ĐƠN VỊ", "SỐ LƯỢNG" };
    public static readonly double?[] CountWidths = { 6, 40, 8, 10 };

    public static readonly string[] RoomHeaders = { "STT", "MÃ", "TÊN PHÒNG", "TẦNG", "DIỆN TÍCH (m²)" };
    public static readonly double?[] RoomWidths = { 6, 8, 30, 10, 14 };
    public static readonly string[] FloorHeaders = { "STT", "VẬT LIỆU LÁT SÀN", "PHÒNG", "DIỆN TÍCH (m²)" };
    public static readonly double?[] FloorWidths = { 6, 30, 30, 14 };
    public static readonly string[] FinishHeaders = { "STT", "PHÒNG", "SÀN", "TƯỜNG", "TRẦN" };
    public static readonly double?[] FinishWidths = { 6, 24, 24, 30, 24 };

    /// <summary>Phòng của nhãn KT_ROOM: biên (handle đầu), mã, tên, vật liệu sàn, tầng; diện tích thông thủy theo biên (m²).</summary>
    static (Entity Bound, string Code, string Name, string Floor, string Level, double Area) RoomOf(CadDocument doc, MText t)
    {
        var v = Kx.Values(t, KtRooms.RoomApp);
        var sv = v.Skip(1).OfType<string>().ToList();
        string S(int i) => i < sv.Count ? sv[i] : "";
        Entity b = v.Count > 0 && v[0] is ulong h && doc.TryGetCadObject<CadObject>(h, out var o) ? o as Entity : null;
        return (b, S(0), S(1), S(2), S(3), b != null ? KtRooms.Area(b) ?? 0 : 0);
    }

    static string N2(double v) => v.ToString("0.00", CI);

    /// <summary>Diện tích phòng theo nhãn, xếp theo tầng rồi mã; hàng cuối là tổng.</summary>
    public static List<string[]> RoomCells(CadDocument doc, List<MText> labels)
    {
        var rs = labels.Select(t => RoomOf(doc, t)).OrderBy(r => r.Level, StringComparer.Ordinal).ThenBy(r => r.Code, StringComparer.Ordinal).ToList();
        var o = rs.Select((r, k) => new[] { (k + 1).ToString(CI), r.Code, r.Name, r.Level, N2(r.Area) }).ToList();
        o.Add(new[] { "", "", "TỔNG", "", N2(rs.Sum(r => r.Area)) });
        return o;
    }

    /// <summary>Diện tích lát sàn gộp theo vật liệu sàn ghi trên nhãn phòng.</summary>
    public static List<string[]> FloorCells(CadDocument doc)
        => doc.Entities.OfType<MText>().Where(t => Kx.Has(t, KtRooms.RoomApp)).Select(t => RoomOf(doc, t))
            .GroupBy(r => MatText(r.Floor)).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select((g, k) => new[] { (k + 1).ToString(CI), g.Key, string.Join(", ", g.Select(r => r.Code != "" ? r.Code : r.Name)), N2(g.Sum(r => r.Area)) }).ToList();

    /// <summary>Hoàn thiện từng phòng: sàn (hatch KT_FLOOR của biên, không thì nhãn), tường (ốp / len), trần (KT_CEIL, cao).</summary>
    public static List<string[]> FinishCells(CadDocument doc)
    {
        var o = new List<string[]>();
        foreach (var r in doc.Entities.OfType<MText>().Where(t => Kx.Has(t, KtRooms.RoomApp)).Select(t => RoomOf(doc, t))
                     .Where(r => r.Bound != null).OrderBy(r => r.Level, StringComparer.Ordinal).ThenBy(r => r.Code, StringComparer.Ordinal))
        {
            string floor = null, ceil = "";
            foreach (var e in doc.Entities)
            {
                if (e is Hatch && Kx.Handle(e, "KT_FLOOR") == r.Bound.Handle) floor = Kx.Values(e, "KT_FLOOR").OfType<string>().FirstOrDefault();
                if (e is MText && Kx.Handle(e, "KT_CEIL") == r.Bound.Handle)
                {
                    var vs = Kx.Values(e, "KT_CEIL"); var hs = vs.OfType<double>().ToList();
                    ceil = (vs.OfType<string>().FirstOrDefault() ?? "") + (hs.Count > 0 ? " cao " + hs[0].ToString("0", CI) : "");
                }
            }
            var tile = WallFinOf(doc, r.Bound, "KT_WALLTILE"); var skirt = WallFinOf(doc, r.Bound, "KT_SKIRT");
            string wall = string.Join("; ", new[] { tile != null ? "ốp " + tile.Item1 + " cao " + tile.Item2.ToString("0", CI) : null,
                skirt != null ? "len " + skirt.Item1 + " cao " + skirt.Item2.ToString("0", CI) : null }.Where(q => q != null));
            o.Add(new[] { (o.Count + 1).ToString(CI), (r.Code + " " + r.Name).Trim(), MatText(floor ?? r.Floor), wall, ceil.Trim() });
        }
        return o;
    }

    /// <summary>
    /// Dựng bảng (chưa thêm vào bản vẽ): góc trái trên tại (x, y), cao chữ h, hàng cao 2h; cột rộng
    /// widths[i] × h (null = theo chữ dài nhất); căn cột theo aligns ("L", "C", "R"; "" = số phải, chữ trái).
    /// </summary>
    public static Insert Make(CadEditor ed, string title, string[] headers, List<string[]> cells, double x, double y, double h,
        double?[] widths, string tag, string[] aligns = null)
    {
        var doc = ed.Doc;
        int nc = headers.Length;
        double rh = 2 * h;
        var w = new double[nc];
        for (int i = 0; i < nc; i++)
            w[i] = (widths != null && i < widths.Length && widths[i] is double wi && wi > 0 ? wi
                : Math.Max((headers[i] ?? "").Length, cells.Select(r => i < r.Length ? (r[i] ?? "").Length : 0).DefaultIfEmpty(0).Max()) * 0.75 + 2) * h;
        double W = w.Sum(), H = (cells.Count + 1) * rh;
        int n = 1; while (doc.BlockRecords.Contains("KT_TABLE_" + n)) n++;
        var blk = new BlockRecord("KT_TABLE_" + n);
        void L(double x0, double y0, double x1, double y1) => blk.Entities.Add(new Line { StartPoint = new XYZ(x0, y0, 0), EndPoint = new XYZ(x1, y1, 0) });
        void T(string s, double tx, double ty, double th, TextHorizontalAlignment ha)
        {
            if (string.IsNullOrEmpty(s)) return;
            var p = new XYZ(tx, ty, 0);
            blk.Entities.Add(new TextEntity { Value = s, Height = th, InsertPoint = p, AlignmentPoint = p, HorizontalAlignment = ha,
                VerticalAlignment = TextVerticalAlignmentType.Middle });
        }
        T(title, W / 2, 1.2 * h, 1.4 * h, TextHorizontalAlignment.Center);
        for (int r = 0; r <= cells.Count + 1; r++) L(0, -r * rh, W, -r * rh);
        double cx = 0;
        for (int i = 0; i <= nc; i++) { L(cx, 0, cx, -H); if (i < nc) cx += w[i]; }
        cx = 0;
        for (int i = 0; i < nc; i++)
        {
            T(headers[i], cx + w[i] / 2, -rh / 2, h, TextHorizontalAlignment.Center);
            string al = aligns != null && i < aligns.Length ? aligns[i] ?? "" : "";
            for (int r = 0; r < cells.Count; r++)
            {
                string s = i < cells[r].Length ? cells[r][i] : "";
                string a = al != "" ? al : double.TryParse(s, NumberStyles.Float, CI, out _) ? "R" : "L";
                double ty = -(r + 1.5) * rh;
                if (a == "C") T(s, cx + w[i] / 2, ty, h, TextHorizontalAlignment.Center);
                else if (a == "R") T(s, cx + w[i] - 0.5 * h, ty, h, TextHorizontalAlignment.Right);
                else T(s, cx + 0.5 * h, ty, h, TextHorizontalAlignment.Left);
            }
            cx += w[i];
        }
        ed.RunFn("Block bảng " + blk.Name, () => { if (!doc.BlockRecords.Contains(blk.Name)) doc.BlockRecords.Add(blk); }, () => { });
        var ins = CadEditor.InsertOf(blk);
        ins.InsertPoint = new XYZ(x, y, 0);
        ins.Layer = KtWalls.EnsureLayer(doc, "KT-GHICHU");
        Kx.Set(ins, tag, "v1", h);
        return ins;
    }

    /// <summary>Ghi bảng ra CSV (UTF-8 có BOM để bảng tính đọc đúng dấu).</summary>
    public static void Csv(string path, string[] headers, List<string[]> rows)
    {
        string Q(string s) => (s ?? "").IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s ?? "";
        var sb = new StringBuilder();
        foreach (var r in new[] { headers }.Concat(rows)) sb.AppendLine(string.Join(",", r.Select(Q)));
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>Mã vật liệu không dấu (GACH, BTCT …) thành chữ tiếng Việt, theo bảng thuật ngữ của KtDg.</summary>
    public static string MatText(string code) => KtDg.ViTitle(code);

    /// <summary>Đếm block theo tên: STT, tên, "cái", số lượng; xếp theo tên.</summary>
    public static List<string[]> CountCells(IEnumerable<Entity> ents)
        => ents.OfType<Insert>().Where(i => i.Block != null).GroupBy(i => i.Block.Name).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select((g, k) => new[] { (k + 1).ToString(CI), g.Key, "cái", g.Count().ToString(CI) }).ToList();

    /// <summary>
    /// Len / ốp tường của phòng theo biên: [chu vi − cửa đi (m), diện tích ốp cao h − ô cửa + má cửa (m²),
    /// số ô cửa đã trừ]; cửa đi cao dh, cửa sổ bậu sill cao wh khi cửa không ghi kích thước.
    /// </summary>
    public static double[] WallFin(CadDocument doc, Entity room, double h, double dh, double sill, double wh)
    {
        var c = new KtKl.Ctx(doc);
        var fr = KtKl.Faces(KtKl.Segments(KtEdit.Loops(room)), KtKl.DoorList(c), 0, h, dh, sill, wh);
        double doors = fr.Used.Where(u => u.IsDoor).Sum(u => u.W);
        return new[] { Math.Max(0, fr.Len - doors) / 1000, (fr.Gross - fr.Cut + fr.Reveal) / 1e6, fr.Used.Count };
    }

    /// <summary>Len (KT_SKIRT) hoặc ốp (KT_WALLTILE) gán cho biên phòng: vật liệu, cao, và WallFin; null = chưa gán.</summary>
    public static Tuple<string, double, double[]> WallFinOf(CadDocument doc, Entity room, string app)
    {
        var v = Kx.Values(room, app);
        if (v.Count < 5 || !(v[1] is double h)) return null;
        double D(int i) => v[i] is double d ? d : 0;
        return Tuple.Create(Convert.ToString(v[0], CI), h, WallFin(doc, room, h, D(2), D(3), D(4)));
    }
}
