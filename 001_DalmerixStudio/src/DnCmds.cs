using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lệnh Điện nước trên bản vẽ: tùy chọn, tỉ lệ, trục ống giữ chỗ và đi ống cấp / thoát nước
/// theo động cơ DnPlumb, vẽ lên các bản sao mặt bằng nền của hệ (dựng như DNNEN khi chưa có).</summary>
public static partial class DnCmds
{
    /// <summary>Tùy chọn Điện nước nhớ trong UiMem "dn_opt".</summary>
    public static DnOpt Opt => DnOpt.Parse(UiMem.Get("dn_opt"));

    /// <summary>Tỉ lệ bản vẽ 1:N: theo tùy chọn; 0 thì theo DIMSCALE của bản vẽ.</summary>
    public static double Scale(DnCtx x) { var s = Opt.Scale; return s > 0 ? s : KtDoors.KtScale(x.Doc); }

    static bool Supply(string pipeSys) => pipeSys == "C" || pipeSys == "N";

    /// <summary>Dời từ mặt bằng tầng sang bản sao nền của hệ <paramref name="sys"/>; chưa có bản sao thì (0, 0).</summary>
    static DnPt Shift(DnCtx x, string sys, DnFloor f)
    {
        var c = DnCad.Copies(x).FirstOrDefault(k => k.Sys == sys && k.Floor == f.Code);
        return c == null ? new DnPt(0, 0) : new DnPt(c.Dx, c.Dy);
    }

    /// <summary>Vị trí trục ống (toạ độ tầng) theo ký hiệu trục đang có trên bản vẽ (TRUC: hệ, tầng, mã), mọi hệ:
    /// người dùng dời ký hiệu thì lần đi ống sau giữ vị trí mới.</summary>
    public static Dictionary<string, DnPt> KeepStacksAll(DnCtx x, List<DnFloor> floors)
    {
        var keep = new Dictionary<string, DnPt>();
        foreach (var t in DnCad.Tagged(x).Where(t => t.Item2[0] == "TRUC" && t.Item2.Length > 3 && t.Item1 is Insert))
        {
            var f = floors.FirstOrDefault(k => k.Name == t.Item2[2]);
            if (f == null || keep.ContainsKey(t.Item2[3])) continue;
            var d = Shift(x, t.Item2[1], f);
            var p = ((Insert)t.Item1).InsertPoint;
            keep[t.Item2[3]] = f.Local(new DnPt(p.X - d.X, p.Y - d.Y));
        }
        return keep;
    }

    /// <summary>Cấp nước (<paramref name="sys"/> "C") hoặc thoát nước ("T"): đi ống, đặt trục và thiết bị.
    /// <paramref name="full"/> false: bản vẽ đã có hệ này thì giữ nguyên.</summary>
    public static string DoWater(DnCtx x, string sys, bool full)
    {
        var floors = DnCad.ReadFloors(x, out var msg);
        if (floors.Count == 0) return msg;
        bool Mine(string[] d) => d.Length > 1 && d[1] == sys && (d[0] == "ONG" || d[0] == "TRUC" || d[0] == "MARK");
        if (DnCad.Tagged(x).Any(t => Mine(t.Item2)))
        {
            if (!full) return "Giữ nguyên bản vẽ " + DnCad.SysTitle(sys).ToLowerInvariant() + ".";
        }
        if (DnCad.Copies(x).Count == 0) DoBackground(x);
        // Stack positions are read before the old layout is erased, so moved symbols keep their place.
        var R = DnPlumb.Build(floors, Opt, KeepStacksAll(x, floors));
        DnCad.EraseWhere(x, Mine);
        double S = Scale(x), th = 2.5 * S;
        // Pipes and marks come in drawing coordinates, stacks in floor coordinates.
        DnPt W(DnFloor f, DnPt p) { var d = Shift(x, sys, f); return new DnPt(p.X + d.X, p.Y + d.Y); }
        int nPipe = 0;
        foreach (var p in R.Pipes.Where(p => Supply(p.Sys) == (sys == "C") && p.Pts.Count > 1))
        {
            var f = floors[p.Floor];
            var ly = DnCad.PipeLayer(p.Sys);
            DnCad.Put(DnCad.Poly(x, p.Pts.Select(q => W(f, q)).ToList(), null, ly, false, 0), "ONG", sys, f.Name, p.Sys, F(p.D));
            if (p.Label.Length > 0) DnCad.Put(DnCad.Text(x, p.Label, W(f, p.LabelAt), th, p.LabelRot, ly, 1), "ONG", sys, f.Name, p.Sys);
            nPipe++;
        }
        foreach (var m in R.Marks.Where(m => Supply(m.Sys.ToString()) == (sys == "C")))
        {
            var f = floors[m.Floor];
            DnCad.Put(DnCad.Sym(x, m.Code, W(f, m.P), m.Rot, S, DnCad.PipeLayer(m.Sys.ToString())), "MARK", sys, f.Name, m.Code);
        }
        var stacks = R.Stacks.Where(s => Supply(s.Sys) == (sys == "C")).ToList();
        foreach (var s in stacks)
            for (int z = Math.Max(0, s.Z0); z <= s.Z1 && z < floors.Count; z++)
            {
                var f = floors[z];
                DnCad.Put(DnCad.Sym(x, "TRUC", W(f, f.World(s.L)), 0, S, DnCad.PipeLayer(s.Sys)), "TRUC", sys, f.Name, s.Code, s.Sys, F(s.D.TryGetValue(z, out var dz) ? dz : s.Dmax));
                DnCad.Put(DnCad.Text(x, s.Code, W(f, f.World(new DnPt(s.L.X + 2 * th, s.L.Y + 2 * th))), th, 0, "DN-CHU", 0), "TRUC", sys, f.Name, s.Code);
            }
        return DnCad.SysTitle(sys) + ": " + nPipe + " đoạn ống, " + stacks.Count + " trục"
            + (R.Notes.Count > 0 ? "\n" + string.Join("\n", R.Notes) : "");
    }
}
