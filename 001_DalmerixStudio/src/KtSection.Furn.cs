using ACadSharp.Entities;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Đồ đạc trên mặt cắt / mặt đứng: trạng thái hiển thị và thông số của khối động, khung phần nhìn thấy,
/// bóng che nét phía sau, khối đơn giản hoá theo loại nội thất, loại theo danh mục nội thất.</summary>
public static partial class KtSection
{
    /// <summary>Khối động của insert: định nghĩa, giá trị, tham số hiển thị đầu tiên, trạng thái đang chọn và mọi trạng thái
    /// (khối thường: null, danh sách rỗng).</summary>
    static void VisOf(Insert e, out DynDef dd, out DynValues vals, out BlockVisibilityParameter vis, out string state, out List<string> states)
    {
        dd = DynDef.Of(DynBlock.Definition(e));
        vals = dd != null ? DynBlock.Values(e) : null;
        vis = dd?.Vis.FirstOrDefault();
        state = vis != null && vals.Vis.TryGetValue(vis.Id, out var s) ? s : null;
        states = vis != null ? vis.States.Values.Select(x => x.Name).ToList() : new List<string>();
    }

    /// <summary>Các thông số độ dài của insert trên mặt bằng ("Tên=giá trị; …") để khối thay thế cùng tên mang đúng kích thước.</summary>
    static string PlanProps(Insert e)
    {
        var ps = DynBlock.Props(e).Where(p => p.Kind == DynBlock.PropKind.Linear && p.Sub == 0).ToList();
        return ps.Count == 0 ? null : string.Join("; ", ps.Select(p => p.Name + "=" + Math.Round(p.Value, 1).ToString(IC)));
    }

    /// <summary>Gán "Tên=giá trị; …" vào giá trị khối động: tham số độ dài (số) hoặc bảng tra (chữ) cùng tên; tên lạ bỏ qua.</summary>
    internal static void SetProps(DynDef def, DynValues v, string props)
    {
        if (def == null || v == null || string.IsNullOrWhiteSpace(props)) return;
        foreach (var tk in props.Split(';'))
        {
            int k = tk.IndexOf('=');
            if (k <= 0) continue;
            string n = tk[..k].Trim(), val = tk[(k + 1)..].Trim();
            bool Is(string label, BlockElement p) => string.Equals(string.IsNullOrWhiteSpace(label) ? p.ElementName : label, n, StringComparison.OrdinalIgnoreCase);
            var lin = def.Linear.FirstOrDefault(p => Is(p.Label, p));
            if (lin != null && double.TryParse(val, System.Globalization.NumberStyles.Float, IC, out var d)) { v.Lin[lin.Id] = d; continue; }
            var look = def.Lookups.FirstOrDefault(p => Is(p.Label, p));
            if (look != null) v.Look[look.Id] = val;
        }
    }

    /// <summary>Khung [x0, y0, x1, y1] (toạ độ khối) của phần nhìn thấy của khối: bỏ đối tượng ẩn, chữ; null khi rỗng.</summary>
    static double[] VisExtents(BlockRecord b)
    {
        if (b == null) return null;
        double[] r = null;
        foreach (var e in b.Entities)
        {
            if (e.IsInvisible || e is TextEntity || e is MText || e is AttributeDefinition) continue;
            var t = LBox(e); if (t == null) continue;
            r = r == null ? (double[])t.Clone() : new[] { Math.Min(r[0], t[0]), Math.Min(r[1], t[1]), Math.Max(r[2], t[2]), Math.Max(r[3], t[3]) };
        }
        return r;
    }

    /// <summary>Bóng của insert trên bản vẽ (khung phần nhìn thấy, đã đặt theo insert) để che nét phía sau; wipe = false thì không che.</summary>
    static IEnumerable<IList<double[]>> Silhouette(Insert ins, bool wipe)
    {
        var x = wipe ? VisExtents(ins.Block) : null;
        if (x == null) yield break;
        yield return new[] { InsPt(ins, x[0], x[1]), InsPt(ins, x[2], x[1]), InsPt(ins, x[2], x[3]), InsPt(ins, x[0], x[3]) };
    }

    static Dictionary<string, string> catType;

    /// <summary>Tên khối → loại nội thất theo danh mục nội thất (DMNT), chỉ các loại có khối đơn giản hoá.</summary>
    static Dictionary<string, string> CatType
    {
        get
        {
            if (catType != null) return catType;
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var r in TorvoLia.FurnCat.Cached())
                {
                    string t = (r.Type ?? "").Trim().ToUpperInvariant();
                    string k = Profiles.ContainsKey(t) ? t : Profiles.ContainsKey(t.Replace("_", "")) ? t.Replace("_", "")
                        : t == "GIUONG_DON" ? "GIUONG_DOI" : t.StartsWith("SOFA", StringComparison.Ordinal) ? "SOFA" : null;
                    if (k != null && !string.IsNullOrEmpty(r.Block) && !d.ContainsKey(r.Block)) d[r.Block] = k;
                }
            }
            catch { }
            return catType = d;
        }
    }

    /// <summary>Khối đơn giản hoá theo loại: các hộp [từ, đến] cao độ (mm); phần tựa (lưng, đầu giường) là một hộp phụ sâu
    /// "Back" mm về phía lưng khi nhìn bên, cả bề rộng khi nhìn trước.</summary>
    sealed class Profile { public double[][] Z; public double BackZ0, BackZ1, Back; }

    static readonly Dictionary<string, Profile> Profiles = new()
    {
        ["TU"] = new() { Z = new[] { new double[] { 0, 2100 } } }, ["TUAO"] = new() { Z = new[] { new double[] { 0, 2100 } } },
        ["TUGIAY"] = new() { Z = new[] { new double[] { 0, 1000 } } }, ["KE"] = new() { Z = new[] { new double[] { 0, 1800 } } },
        ["KETV"] = new() { Z = new[] { new double[] { 0, 500 } } }, ["TV"] = new() { Z = new[] { new double[] { 550, 1150 } } },
        ["TUBEP"] = new() { Z = new[] { new double[] { 0, 100 }, new double[] { 100, 850 } } }, ["TUBEPTREN"] = new() { Z = new[] { new double[] { 1500, 2200 } } },
        ["BANAN"] = new() { Z = new[] { new double[] { 720, 750 } } }, ["BANHOC"] = new() { Z = new[] { new double[] { 720, 750 } } },
        ["BAN_TRA"] = new() { Z = new[] { new double[] { 400, 450 } } }, ["TAB"] = new() { Z = new[] { new double[] { 0, 550 } } },
        ["GHE_AN"] = new() { Z = new[] { new double[] { 430, 460 } }, BackZ0 = 460, BackZ1 = 900, Back = 40 },
        ["GHE_DON"] = new() { Z = new[] { new double[] { 0, 420 } }, BackZ0 = 420, BackZ1 = 800, Back = 150 },
        ["SOFA"] = new() { Z = new[] { new double[] { 0, 420 } }, BackZ0 = 420, BackZ1 = 800, Back = 200 },
        ["GIUONG_DOI"] = new() { Z = new[] { new double[] { 0, 450 } }, BackZ0 = 450, BackZ1 = 1000, Back = 60 },
        ["LAVABO"] = new() { Z = new[] { new double[] { 650, 850 } } }, ["BON_CAU"] = new() { Z = new[] { new double[] { 0, 400 } }, BackZ0 = 400, BackZ1 = 800, Back = 200 },
        ["BON_TAM"] = new() { Z = new[] { new double[] { 0, 550 } } }, ["TIEU"] = new() { Z = new[] { new double[] { 550, 1100 } } },
        ["MAYGIAT"] = new() { Z = new[] { new double[] { 0, 850 } } }, ["TU_LANH"] = new() { Z = new[] { new double[] { 0, 1800 } } },
        ["PIANO"] = new() { Z = new[] { new double[] { 0, 1250 } } },
    };

    /// <summary>Các hộp [u0, u1, z0, z1] của khối đơn giản hoá trên khoảng [a, b] dọc mặt cắt; loại lạ thì một hộp cao 900.
    /// Bàn có thêm hai chân 50; phần tựa nhìn bên nằm về phía lưng (backAtB: phía b).</summary>
    static IEnumerable<double[]> Generic(string kind, string name, bool front, double a, double b, bool backAtB)
    {
        if (!Profiles.TryGetValue(kind ?? "", out var p)) { yield return new[] { a, b, 0, 900.0 }; yield break; }
        foreach (var z in p.Z) yield return new[] { a, b, z[0], z[1] };
        if (p.Z[0][0] > 0 && kind.StartsWith("BAN", StringComparison.Ordinal))
        {
            yield return new[] { a + 30, a + 80, 0, p.Z[0][0] };
            yield return new[] { b - 80, b - 30, 0, p.Z[0][0] };
        }
        if (p.BackZ1 > p.BackZ0)
            yield return front ? new[] { a, b, p.BackZ0, p.BackZ1 }
                : backAtB ? new[] { Math.Max(a, b - p.Back), b, p.BackZ0, p.BackZ1 } : new[] { a, Math.Min(b, a + p.Back), p.BackZ0, p.BackZ1 };
    }
}
