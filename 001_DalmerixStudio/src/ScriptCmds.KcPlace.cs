using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

// Chọn cấu kiện, chế độ tính theo phần, đặt thang / bể, sàn tự động.
public static partial class ScriptCmds
{
    /// <summary>Chế độ tính theo phần: 0 móng, 1 dầm (khóa "…D"), 2 phần thân.</summary>
    static IDisposable KcMode(int part)
    {
        if (part >= 2) return Ctx.BodyMode(true);
        var body = Ctx.BodyMode(false);
        return new KcModeScope(Ctx.Mode(part == 1), body);
    }

    /// <summary>Đóng các phạm vi theo thứ tự đã cho (phạm vi mở sau đóng trước).</summary>
    sealed class KcModeScope : IDisposable
    {
        readonly IDisposable[] s;
        public KcModeScope(params IDisposable[] s) { this.s = s; }
        public void Dispose() { foreach (var d in s) d.Dispose(); }
    }

    /// <summary>Chọn cấu kiện hợp filter: pre khi hợp; không thì hỏi tên (Enter = cấu kiện đang chọn),
    /// tên chưa có thì tạo cấu kiện mới loại type với thông số mặc định.</summary>
    static IEnumerable<Ask> KcChoose(ScriptCtx c, Project prj, Func<Mong, bool> filter, string type,
        string what, Mong pre, Action<Mong> got)
    {
        if (pre != null && filter(pre)) { got(pre); yield break; }
        var list = prj.Items.Where(filter).ToList();
        var cur = prj.Current != null && filter(prj.Current) ? prj.Current : list.FirstOrDefault();
        var def = cur?.Name ?? prj.NextName(type);
        yield return c.Text("tên " + what + (list.Count > 0 ? " (đã có: " + string.Join(", ", list.Select(i => i.Name)) + ")"
            : " (chưa có — tên mới = tạo mới)"), def, true);
        var name = c.R.None || string.IsNullOrWhiteSpace(c.R.Text) ? def : Acad.SafeName(c.R.Text.Trim());
        if (name == "") yield break;
        var it = prj.Find(name);
        if (it != null && !filter(it)) { c.Note(it.Name + " không phải " + what + "."); yield break; }
        if (it == null)
        {
            it = Project.NewItem(type, name);
            using (KcMode(Defs.IsBody(type) ? 2 : Defs.UsesD(type) ? 1 : 0)) Calc.SyncSpans(it);
            prj.Items.Add(it);
            c.Note("Đã thêm " + what + " " + name + " với thông số mặc định.");
        }
        prj.Sel = it.Id;
        KcCad.Save(c.Ed, prj);
        got(it);
    }

    /// <summary>Đặt thang bộ / bể: chọn cấu kiện, bấm điểm đặt (X = xoay 90°).</summary>
    static IEnumerable<Ask> KcStairPlace(ScriptCtx c, string type, Mong pre)
    {
        var prj = KcCad.Open(c.Ed);
        Mong it = null;
        string lb = Defs.Label[type].ToLower();
        foreach (var d in KcPick(c, prj, type, lb, pre, m => it = m)) yield return d;
        if (it == null) yield break;
        BlockRecord blk;
        using (Ctx.BodyMode(true))
            blk = KcCad.DefineBlock(c.Ed, Acad.BlockName(it), Views.Footprint(it, 0));
        var ghost = BlockGhost(c, blk);
        double rot = 0;
        int placed = 0;
        while (true)
        {
            var g = c.Point("điểm đặt " + lb + " " + it.Name + " [X = xoay 90°, góc " + Math.Round(rot * 180 / Math.PI) + "°] (Enter = xong)", null, "X");
            double r0 = rot;
            g.Ghost = ghost;
            g.GhostXf = (x, y) => new Xf2 { Cos = Math.Cos(r0), Sin = Math.Sin(r0), Ang = r0, K = 1, Dx = x, Dy = y };
            yield return g;
            if (c.R.None) break;
            if (c.R.Is("X")) { rot = (rot + Math.PI / 2) % (Math.PI * 2); continue; }
            c.Ed.AddEntities(new List<Entity> { KcCad.NewInsert(c.Doc, blk, c.R.X, c.R.Y, rot) }, "Đặt " + lb + " " + it.Name);
            placed++;
        }
        c.Note("Đã đặt " + placed + " " + lb + " " + it.Name + ".");
    }

    /// <summary>Vẽ sàn tự động: mỗi ô lưới có dầm (hoặc đường trục) chạy đủ bốn cạnh nhận một ô sàn
    /// của loại đã chọn; ô đã có sàn cùng loại bỏ qua.</summary>
    static IEnumerable<Ask> KcSlabAuto(ScriptCtx c)
    {
        var prj = KcCad.Open(c.Ed);
        Mong it = null;
        foreach (var d in KcPick(c, prj, "san", "sàn", null, m => it = m)) yield return d;
        if (it == null) yield break;
        if (it.P["kieu"] == 2) { c.Note("Sàn công xôn " + it.Name + " đặt theo trục gối bằng DSAN."); yield break; }
        yield return c.Select("chọn vùng các dầm / đường trục bao các ô sàn rồi Enter (Enter ngay = cả bản vẽ)");
        IEnumerable<Entity> pool = c.R.Sel != null && c.R.Sel.Count > 0 ? c.R.Sel : c.Doc.Entities.ToList();
        var segs = AxisSegs(pool);
        foreach (var ins in pool.OfType<Insert>())
        {
            var k = KcMembers.Of(prj, ins);
            if (k != null && k.S == KcMembers.Shape.Beam) segs.Add(new[] { k.W(0, 0), k.W(k.Spans.Sum(), 0) });
        }
        var cells = GridCells(segs, out var msg);
        // Một ô chỉ nhận sàn khi trung điểm cả bốn cạnh nằm trên một dầm / trục (sai số 1 mm).
        cells = cells.Where(cl =>
        {
            double ux = Math.Cos(cl[4]), uy = Math.Sin(cl[4]), hw = cl[2] / 2, hh = cl[3] / 2;
            return new[] { new[] { hw, 0.0 }, new[] { -hw, 0.0 }, new[] { 0.0, hh }, new[] { 0.0, -hh } }.All(q =>
                OnSeg(segs, cl[0] + q[0] * ux - q[1] * uy, cl[1] + q[0] * uy + q[1] * ux));
        }).ToList();
        if (cells.Count == 0) { c.Note("Không có ô nào được dầm / trục bao đủ bốn cạnh" + (msg.Length > 0 && !msg.StartsWith(",") ? " — " + msg : "")); yield break; }
        int n = PlacePanels(c, it, cells);
        c.Note("Đã đặt " + n + "/" + cells.Count + " ô sàn " + it.Name + " (bỏ qua ô đã có sàn " + it.Name + ")" + (msg.StartsWith(",") ? msg : ""));
    }

    static bool OnSeg(List<XY[]> segs, double x, double y) => segs.Any(s =>
    {
        double ax = s[1].X - s[0].X, ay = s[1].Y - s[0].Y, l2 = ax * ax + ay * ay;
        if (l2 < 1e-9) return false;
        double t = ((x - s[0].X) * ax + (y - s[0].Y) * ay) / l2;
        if (t < -1e-6 || t > 1 + 1e-6) return false;
        double px = s[0].X + t * ax - x, py = s[0].Y + t * ay - y;
        return px * px + py * py < 1;
    });
}
