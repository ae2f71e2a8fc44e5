using ACadSharp;
using ACadSharp.Entities;
using Clipper2Lib;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Dựng lại tường theo trục và kiểu: đổi kiểu / dày lõi / vật liệu lõi của cả tường hoặc một đoạn, cập nhật
/// các tường dùng một kiểu vừa sửa, hình các dải lớp, tự nối tường vừa vẽ với tường chạm nó.</summary>
public static partial class KtWallTypes
{
    /// <summary>Tường (lõi) dựng sau cùng bởi Regen.</summary>
    public static Entity? LastWall;

    /// <summary>Kiểu tường của một tường: các trục, nhãn kiểu, cấu tạo, dày lõi.</summary>
    public sealed class Info
    {
        public List<WallComp> Comps = new();
        public string TypeLabel = "", Layers = "";
        public double CoreT;
    }

    public static Info InfoOf(CadDocument doc, Entity wall)
    {
        var i = new Info { Comps = CompsOf(doc, KtModel.Build(doc), wall, out _) };
        if (i.Comps.Count == 0)
        {
            var q = KtQty.Meta(wall);
            i.TypeLabel = "(chưa có trục)";
            i.CoreT = q.Count > 5 && q[5] is double t ? t : 0;
            return i;
        }
        var names = i.Comps.Select(c => c.Type.Length > 0 ? c.Type : "(tự do)").Distinct().ToList();
        i.TypeLabel = names.Count == 1 ? names[0] : string.Join(" + ", names);
        var specs = i.Comps.Select(c => c.Spec).Distinct().ToList();
        i.Layers = specs.Count == 1 ? i.Comps[0].Layers.Describe() : "";
        i.CoreT = i.Comps[0].Layers.CoreT;
        return i;
    }

    /// <summary>Đoạn (trục) vừa bấm của tường có nhiều đoạn: theo điểm bấm PickX, PickY khi PickEnt là tường này; không thì null.</summary>
    public static WallComp? PickedComp(CadDocument doc, Entity wall, List<WallComp> comps)
        => comps.Count > 1 && PickEnt != null && (PickEnt == wall || KtDoors.SourceOf(doc, PickEnt) == wall) ? CompAt(comps, PickX, PickY) : null;

    /// <summary>Đổi kiểu các đoạn thỏa pick (null = cả tường).</summary>
    public static string? SetType(CadEditor ed, Entity wall, WallType t, Func<WallComp, bool>? pick)
        => Regen(ed, wall, pick ?? (_ => true), c => { c.Type = t.Name; c.Spec = t.Spec; return c; }, "Kiểu tường " + t.Name);

    /// <summary>Đổi kiểu đoạn tường gần điểm (x, y) nhất.</summary>
    public static string? SetTypeAt(CadEditor ed, Entity wall, WallType t, double x, double y)
    {
        var at = CompAt(CompsOf(ed.Doc, KtModel.Build(ed.Doc), wall, out _), x, y);
        return at == null ? "Tường chưa có trục (vẽ bằng lệnh TUONG) — không đổi kiểu được." : SetType(ed, wall, t, c => c.Spec == at.Spec && c.Pts.SequenceEqual(at.Pts));
    }

    /// <summary>Đổi dày lõi cả tường; cấu tạo mới trùng một kiểu có sẵn thì mang tên kiểu đó.</summary>
    public static string? SetCoreT(CadEditor ed, Entity wall, double t)
    {
        if (!(t >= 10 && t <= 3000)) return "Cần số từ 10 đến 3000 (mm)";
        return Regen(ed, wall, _ => true, c => Restyle(ed.Doc, c, l => l.Core!.T = t), "Dày lõi tường");
    }

    /// <summary>Đổi vật liệu lõi cả tường theo chỉ số hatch (0 không … 6 tô đặc); tường chưa có trục giữ nguyên.</summary>
    public static string? SetCoreMat(CadEditor ed, Entity wall, int mat)
    {
        if (CompsOf(ed.Doc, KtModel.Build(ed.Doc), wall, out _).Count == 0) return null;
        return Regen(ed, wall, _ => true, c => Restyle(ed.Doc, c, l => l.Core!.Mat = CoreOfHatch(mat)), "Vật liệu lõi tường");
    }

    static WallComp Restyle(CadDocument doc, WallComp c, Action<WallType> edit)
    {
        var t = c.Layers.Clone("");
        edit(t);
        var same = All(doc).FirstOrDefault(x => x.Spec == t.Spec);
        c.Type = same?.Name ?? ""; c.Spec = t.Spec;
        return c;
    }

    /// <summary>Dựng lại các tường có đoạn mang kiểu t mà cấu tạo khác t; lỗi từng tường vào failures. Trả số tường đã dựng lại.</summary>
    public static int UpdateInstances(CadEditor ed, WallType t, List<string> failures)
    {
        var doc = ed.Doc; var m = KtModel.Build(doc);
        bool Mine(WallComp c) => string.Equals(c.Type, t.Name, StringComparison.OrdinalIgnoreCase) && c.Spec != t.Spec;
        var walls = doc.Entities.Where(e => KtModel.IsWall(e) && CompsOf(doc, m, e, out _).Any(Mine)).ToList();
        int n = 0;
        foreach (var w in walls)
        {
            var err = Regen(ed, w, Mine, c => { c.Spec = t.Spec; return c; }, "Cập nhật kiểu tường " + t.Name);
            if (err == null) n++; else failures.Add(KtQty.H(w) + ": " + err);
        }
        return n;
    }

    /// <summary>Dựng lại tường: đoạn thỏa pick được sửa bằng change, rồi tường cũ (lõi, hatch, lớp hoàn thiện) được thay bằng
    /// tường vẽ lại từ các đoạn, giữ tầng, chiều cao và cửa gắn vào nó; một bước Hoàn tác. Trả lỗi hoặc null.</summary>
    public static string? Regen(CadEditor ed, Entity wall, Func<WallComp, bool> pick, Func<WallComp, WallComp> change, string name)
    {
        var doc = ed.Doc; var m = KtModel.Build(doc);
        var src = KtDoors.SourceOf(doc, wall);
        if (src != null && src != wall) return "Tường ghép từ nguồn — sửa tường nguồn.";
        var comps = CompsOf(doc, m, wall, out bool curved);
        if (comps.Count == 0) return curved ? "Tường cong chưa có trục — không dựng lại được." : "Tường chưa có trục (vẽ bằng lệnh TUONG) — không dựng lại được.";
        comps = comps.Select(c => pick(c) ? change(c.Clone()) : c).ToList();
        var q = KtQty.Meta(wall);
        string floor = q.Count > 2 && q[2] is string s ? s : "T1";
        double h = q.Count > 4 && q[4] is double hh && hh > 0 ? hh : 3000;
        var types = new List<WallType>();
        foreach (var c in comps)
        {
            var t = WallType.Parse(c.Type, c.Spec, out var err);
            if (t == null) return "cấu tạo \"" + c.Spec + "\": " + err;
            types.Add(t);
        }
        var old = new List<Entity> { wall };
        old.AddRange(m.RefsTo(wall, "KT_OWNER")); old.AddRange(m.RefsTo(wall, "KT_FINISH_OWNER"));
        var doors = doc.Entities.Where(e => Kx.Handle(e, "KT_HOST") == wall.Handle).ToList();
        ed.Begin(name);
        try
        {
            ed.Delete(old.Distinct().ToList());
            Entity? first = null;
            for (int i = 0; i < comps.Count; i++)
            {
                var err = KtWalls.Make(ed, comps[i].Pts, comps[i].Closed, new WallOpts { Type = types[i], Just = comps[i].Just, Floor = floor, Height = h }, out var made);
                if (err != null) return err;
                first ??= made.FirstOrDefault(KtModel.IsWall);
            }
            LastWall = first;
            // Openings hosted by the old wall move to the new one; their other host data stays.
            if (first != null && doors.Count > 0)
                ed.EditProps(doors, d =>
                {
                    var v = Kx.Values(d, "KT_HOST");
                    Kx.Set(d, "KT_HOST", v.Select(o => o is ulong ? first.Handle : o).ToArray());
                }, name);
        }
        finally { ed.End(); }
        return null;
    }

    /// <summary>Hình các dải của các đoạn tường: lõi, lớp hoàn thiện theo vật liệu, vá góc (chưa có); Error khi một dải không dựng được.</summary>
    public sealed class Geo
    {
        public string? Error;
        public List<List<double[]>> Core = new(), FinPatch = new();
        public Dictionary<string, List<List<double[]>>> Fin = new();
    }

    public static Geo Build(List<WallComp> comps)
    {
        var g = new Geo();
        foreach (var c in comps)
        {
            var off = Off(c);
            double total = Math.Max(c.Layers.CoreT, off.TotHi - off.TotLo);
            var core = KtWalls.Band(c.Pts, c.Closed, off.Lo, off.Hi, c.Layers.CoreT, out var err);
            if (core == null) { g.Error = err; return g; }
            g.Core.Add(core);
            foreach (var f in off.Fins)
            {
                var band = KtWalls.Band(c.Pts, c.Closed, f.A, f.B, total, out err);
                if (band == null) { g.Error = "Lớp hoàn thiện: " + err; return g; }
                if (!g.Fin.TryGetValue(f.Mat, out var l)) g.Fin[f.Mat] = l = new();
                l.Add(band);
            }
        }
        return g;
    }

    /// <summary>Tự nối tường vừa vẽ với các tường KT chạm nó (NTUONG); trả lời ghi của lần nối, null khi không chạm tường nào.</summary>
    public static string? AutoJoin(CadEditor ed, Entity? wall)
    {
        if (wall == null || wall.Document != ed.Doc) return null;
        var doc = ed.Doc;
        PathsD Reg(Entity e) { var l = KtEdit.Loops(e); return l.Count == 0 ? new PathsD() : new PathsD(l.Select(Clipper.MakePath)); }
        var mine = Clipper.InflatePaths(Reg(wall), 1, JoinType.Miter, EndType.Polygon);
        var box = KtModel.Box(wall);
        var touch = doc.Entities.Where(e => e != wall && KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW") && KtKl.BoxHit(KtModel.Box(e), new[] { box[0] - 1, box[1] - 1, box[2] + 1, box[3] + 1 })
            && Clipper.Intersect(mine, Reg(e), FillRule.NonZero).Sum(p => Math.Abs(Clipper.Area(p))) > 0).ToList();
        if (touch.Count == 0) return null;
        var q = KtQty.Meta(wall);
        int mat = q.Count > 3 && q[3] is string code ? Math.Max(1, HatchOf(code)) : 1;
        return KtJoin.Run(ed, new[] { wall }.Concat(touch), mat, 0, Math.PI / 4);
    }
}
