using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class Kt3D
{
    /// <summary>Dày tường cửa mái (mm); tầng thấp hơn nó không dựng được.</summary>
    const double DormerWall = 110;

    /// <summary>XDATA độ lệch chân / đỉnh tường 3D do người dùng gán.</summary>
    public const string Wall3DApp = "KT_WALL3D";

    /// <summary>Thân dầm liên tục của các dầm kết cấu đã đặt trên bản vẽ.</summary>
    static List<TorvoLia.BeamBody> BeamBodies(CadDocument doc)
    {
        var prj = KcCad.Load(doc, null);
        KcCad.CountPlacements(doc, prj, out _, out var placed, null);
        using (TorvoLia.Ctx.Mode(true)) return TorvoLia.BeamJoin.Bodies(prj, placed);
    }

    /// <summary>Các hộp nhịp của dầm thuộc một tầng (tâm dầm trong khung tầng): đáy bốn góc, cao độ đáy và đỉnh (đỉnh dầm ở
    /// sàn của tầng, dưới ô sàn vẽ từ nó; cao theo nhịp), số thứ tự nhịp; dầm ngoài tầng thì rỗng.</summary>
    static List<(List<double[]> Q, double Z0, double Z1, int Span)> BeamBoxes(TorvoLia.BeamBody b, Lvl ly)
    {
        var r = new List<(List<double[]>, double, double, int)>();
        var g = b.G;
        if (g?.Ax == null || g.Ax.Length < 2) return r;
        b.World((g.Ax[0] + g.Ax[^1]) / 2, 0, out double cx, out double cy);
        if (!Inside(ly.Box, cx, cy)) return r;
        for (int i = 0; i + 1 < g.Ax.Length; i++)
        {
            var q = new List<double[]>();
            foreach (var (s, t) in new[] { (g.Ax[i], -g.b / 2), (g.Ax[i + 1], -g.b / 2), (g.Ax[i + 1], g.b / 2), (g.Ax[i], g.b / 2) })
            { b.World(s, t, out double x, out double y); q.Add(new[] { x, y }); }
            double h = g.Hh != null && i < g.Hh.Length ? g.Hh[i] : g.h;
            r.Add((q, ly.Z0 - h, ly.Z0, i));
        }
        return r;
    }

    /// <summary>Các đỉnh dời (dx, dy); toạ độ khác giữ nguyên.</summary>
    static List<double[]> Shift(List<double[]> q, double dx, double dy)
        => q.Select(p => { var c = (double[])p.Clone(); c[0] += dx; c[1] += dy; return c; }).ToList();

    /// <summary>Lỗ của vách kính trong các tường chủ của nó (KT_CWHOST): mỗi dải cắt dọc tuyến vách qua hết bề dày tường
    /// thành một ô mở suốt chiều cao tường.</summary>
    static void CurtainOps(CadDocument doc, LwPolyline cw, List<Op> ops)
    {
        var path = KtCurtainEmbed.PathOf(cw);
        if (path == null) return;
        foreach (var h in KtCurtainEmbed.Hosts(cw))
        {
            if (!doc.TryGetCadObject<CadObject>(h, out var o) || o is not Entity w) continue;
            foreach (var f in KtCurtainEmbed.Cuts(path, KtEdit.Loops(w), 1.0))
                ops.Add(new Op { F = f, Sill = 0, H = 1e6, Cx = (f[0] + f[4]) / 2, Cy = (f[1] + f[5]) / 2, E = cw });
        }
    }
}
