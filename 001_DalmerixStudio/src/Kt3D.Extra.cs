using ACadSharp.Entities;
using Clipper2Lib;
using System.Globalization;
using CSMath;

namespace Dalmerix.Studio;

public static partial class Kt3D
{
    static List<List<Seg>> Loops2D(IEnumerable<List<double[]>> polys)
        => polys.Where(p => p.Count >= 3).Select(p => Enumerable.Range(0, p.Count)
            .Select(i => Seg.Line(p[i][0], p[i][1], p[(i + 1) % p.Count][0], p[(i + 1) % p.Count][1])).ToList()).ToList();

    static List<double[]> Pairs(double[] flat) => Enumerable.Range(0, flat.Length / 2).Select(i => new[] { flat[2 * i], flat[2 * i + 1] }).ToList();

    /// <summary>Khối bậc cầu thang của một tầng: mỗi mặt bậc (và chiếu nghỉ) thành khối dày 150 dưới mặt bậc, mặt bậc thứ i
    /// cao i·(H/N) trên sàn tầng; mặt bằng các bậc cộng vào lỗ sàn stairHole. Toạ độ thang: gốc (bx, by), xoay ang (radian).</summary>
    static void StairSolid(Result res, Opts o, TorvoLia.StairP p, double bx, double by, double ang, Entity src, string id, Lvl L, int k,
        double dx, double dy, double h, PathsD stairHole, PathsD outline)
    {
        var P = p.Checked(new List<string>());
        int n = P.N % 2 == 0 ? P.N + 1 : P.N;
        double hr = Math.Min(P.H, h) / n, ca = Math.Cos(ang), sa = Math.Sin(ang);
        int made = 0;
        foreach (var t in TorvoLia.StairGen.Treads(P))
        {
            if (t.Poly == null || t.Poly.Count < 3) continue;
            var w = t.Poly.Select(q => new[] { bx + q[0] * ca - q[1] * sa + dx, by + q[0] * sa + q[1] * ca + dy }).ToList();
            double top = L.Z0 + Math.Max(1, t.Idx) * hr, th = Math.Min(150, top - L.Z0);
            if (th <= 0) continue;
            try
            {
                res.Parts.Add(new Part { B = AcisWriter.Extrusion(Loops2D(new[] { w }), top - th, th), Layer = "KT-3D-THANG", Storey = L.Name,
                    What = t.Type == 2 ? "chiếu nghỉ " + id : "bậc thang " + id, Src = src, Level = k });
                made++;
            }
            catch { }
            stairHole.Add(new PathD(w.Select(q => new PointD(q[0], q[1]))));
        }
        if (made > 0) res.Stairs++;
    }

    /// <summary>Phần phụ của một tầng từ dữ liệu đã gom: lan can (dải dày theo tuyến, cao theo thông số), vách kính (dải dày theo
    /// tuyến, từ Z0 lên H), đường dốc (bản nghiêng từ cạnh Edge cao Z0 tới cạnh xa nhất cao Z1, dày T), trần, lát sàn, lớp trát
    /// và đèn; chỉ những cái có tâm trong khung tầng.</summary>
    static void BuildExtra(Result res, Opts o, Extra ex, Lvl L, int k, double dx, double dy, double h, List<Cutter> cutters)
    {
        List<XY> Path(List<double[]> pts) => pts.Select(q => new XY(q[0] + dx, q[1] + dy)).ToList();
        void Band(Entity src, List<double[]> pts, bool closed, double thick, double z0, double hh, string layer, string what)
        {
            if (hh <= 0 || thick <= 0) return;
            var loops = KtWalls.Band(Path(pts), closed, -thick / 2, thick / 2, thick, out _);
            if (loops == null) return;
            try { res.Parts.Add(new Part { B = AcisWriter.Extrusion(Loops2D(loops.Select(Pairs)), z0, hh), Layer = layer, Storey = L.Name, What = what, Src = src, Level = k }); }
            catch { }
        }
        foreach (var r in ex.Rails.Where(r => Inside(L.Box, Center(r.Item2)[0], Center(r.Item2)[1])))
        {
            var rl = r.Item4;
            Band(r.Item1, r.Item2, r.Item3, Math.Max(rl.T, rl.Hw), L.Z0, rl.H > 0 ? rl.H : o.RailH, "KT-3D-LANCAN", "lan can");
            res.Rails++;
        }
        foreach (var c in ex.Curtains.Where(c => Inside(L.Box, Center(c.Item2)[0], Center(c.Item2)[1])))
            Band(c.Item1, c.Item2, false, Math.Max(20, c.Item3.Md), L.Z0 + c.Item3.Z0, c.Item3.H > 0 ? c.Item3.H : h, "KT-3D-KINH", "vách kính");
        foreach (var rp in ex.Ramps)
        {
            var q = rp.Item2;
            if (q.Count < 3 || !Inside(L.Box, q.Average(p => p.X), q.Average(p => p.Y))) continue;
            var ramp = rp.Item3;
            int e = Math.Max(0, Math.Min(q.Count - 1, ramp.Edge));
            XY a = q[e], b = q[(e + 1) % q.Count];
            double ex0 = b.X - a.X, ey0 = b.Y - a.Y, el = Math.Max(1e-9, Math.Sqrt(ex0 * ex0 + ey0 * ey0));
            double Dist(XY p) => Math.Abs((p.X - a.X) * ey0 - (p.Y - a.Y) * ex0) / el;
            double far = Math.Max(1e-9, q.Max(Dist));
            var top = q.Select(p => new[] { p.X + dx, p.Y + dy, L.Z0 + ramp.Z0 + (ramp.Z1 - ramp.Z0) * Dist(p) / far }).ToList();
            try { res.Parts.Add(new Part { B = Slanted(top, ramp.T > 0 ? ramp.T : 150), Layer = "KT-3D-SAN", Storey = L.Name, What = "đường dốc", Src = rp.Item1, Level = k }); }
            catch { }
        }
        // Trần: tấm dày 10 có mặt dưới ở cao độ của nhãn KT_CEIL (so với sàn tầng), theo biên phòng hoặc biên vẽ tay;
        // lỗ của biên và các ô thông tầng đi qua trần (khoét sàn tầng trên) bỏ ra.
        var ceilAt = new List<(double[], double)>();
        foreach (var m in ex.Ceils)
        {
            var lvls = Kx.Values(m, KtCeiling.App).OfType<double>().ToList();
            if (lvls.Count == 0 || !ex.Doc.TryGetCadObject(Kx.Handle(m, KtCeiling.App), out ACadSharp.CadObject co) || co is not Entity bound) continue;
            var loops = KtFloor.Loops(bound).Select(Pairs).ToList();
            if (loops.Count == 0 || !Inside(L.Box, Center(loops[0])[0], Center(loops[0])[1])) continue;
            if (ex.ShaftCut != null && ex.ShaftCut.TryGetValue(k + 1, out var sc))
                loops.AddRange(sc.Select(sp => sp.Select(q => new[] { q.x - dx, q.y - dy }).ToList()));
            AddG3(res, o, new G3 { Loops = loops, Zb = lvls[0], Zt = lvls[0] + 10, Layer = "KT-3D-TRAN", What = "trần" }, L, k, dx, dy, m, "TRAN");
            ceilAt.Add((KtFloor.Loops(bound)[0], lvls[0]));
        }
        // Lát sàn: tấm dày 20 trên mặt sàn theo biên phòng của hatch KT_FLOOR, khoét các ô thông tầng qua sàn.
        foreach (var f in ex.Floors)
        {
            if (!ex.Doc.TryGetCadObject(Kx.Handle(f, KtFloor.App), out ACadSharp.CadObject co) || co is not Entity bound) continue;
            var loops = KtFloor.Loops(bound).Select(Pairs).ToList();
            if (loops.Count == 0 || !Inside(L.Box, Center(loops[0])[0], Center(loops[0])[1])) continue;
            if (ex.ShaftCut != null && ex.ShaftCut.TryGetValue(k, out var sc))
                loops.AddRange(sc.Select(sp => sp.Select(q => new[] { q.x - dx, q.y - dy }).ToList()));
            AddG3(res, o, new G3 { Loops = loops, Zb = 0, Zt = 20, Layer = "KT-3D-SAN", What = "lát sàn" }, L, k, dx, dy, f, "SAN");
        }
        // Lớp trát: mặt lớp hoàn thiện dựng cao như tường chủ, khoét theo các hộc cắt tường.
        foreach (var (f, wall) in ex.Plasters)
        {
            var its = new List<Item>();
            Classify(f, its);
            var q = Kx.Values(wall, "KT_QTY");
            foreach (var it in its.Where(it => Inside(L.Box, it.Cx, it.Cy)))
            {
                WallZ(wall, q.Count > 4 && q[4] is double qh ? qh : 0, L, h, out double zb, out double zt);
                if (zt - zb >= 1) ExtrudeCut(res, ShiftFace(it.Face, dx, dy), L, k, zb, zt, cutters, "KT-3D-TUONG", "lớp trát", f, null, FinishMat(o, f));
            }
        }
        // Đèn: mặt phát sáng dày 10 sát dưới trần phòng (không có trần thì dưới sàn tầng trên), hạ theo Z của thông số; đèn ray
        // có 3 đầu cách 300 dọc thân. Nguồn sáng theo thông số đèn, xoay theo bản chèn.
        foreach (var li in ex.Lights.Where(li => Inside(L.Box, li.InsertPoint.X, li.InsertPoint.Y)))
        {
            var sp = KtLights.SpecOf(li);
            double x = li.InsertPoint.X, y = li.InsertPoint.Y, ca = Math.Cos(li.Rotation), sa = Math.Sin(li.Rotation);
            double zt = ceilAt.Where(c => KtWalls.Inside(c.Item1, x, y)).Select(c => c.Item2).DefaultIfEmpty(h).Min() + sp.Z;
            double hl = Math.Max(sp.R, sp.Len / 2), lum = sp.Lum > 0 ? sp.Lum : sp.Lm / (Math.PI * sp.R * sp.R / 1e6);
            foreach (double s in KtLights.KindOf(li) == 'Y' ? new[] { -300.0, 0, 300 } : new[] { 0.0 })
            {
                double px = x + (sp.X + s) * ca - sp.Y * sa, py = y + (sp.X + s) * sa + sp.Y * ca;
                var quad = new[] { (-hl, -sp.R), (hl, -sp.R), (hl, sp.R), (-hl, sp.R) }
                    .Select(c => new[] { px + c.Item1 * ca - c.Item2 * sa, py + c.Item1 * sa + c.Item2 * ca }).ToList();
                AddG3(res, o, new G3 { Q = quad, Zb = zt - 10, Zt = zt, Layer = "KT-3D-DEN", What = KtCeiling.LightName(KtLights.KindOf(li).ToString()),
                    M = new DMat { Name = "Đèn " + sp.K.ToString("0", CultureInfo.InvariantCulture) + "K", Cat = "Đèn", Rgb = KtLights.Kelvin(sp.K), Lum = lum } }, L, k, dx, dy, li, "DEN");
                res.Parts[^1].Lamp = new KtLights.Lamp { Mode = sp.Mode, X = px + dx, Y = py + dy, Z = L.Z0 + zt - 14,
                    Dx = sp.Dx * ca - sp.Dy * sa, Dy = sp.Dx * sa + sp.Dy * ca, Dz = sp.Dz, Ux = sp.Ux * ca - sp.Uy * sa, Uy = sp.Ux * sa + sp.Uy * ca, Uz = sp.Uz,
                    Len = sp.Len, Lm = sp.Lm, K = sp.K, HalfIn = sp.HalfIn, HalfOut = sp.HalfOut, R = sp.R, Lum = lum };
            }
            res.Lights++;
        }
    }
}
