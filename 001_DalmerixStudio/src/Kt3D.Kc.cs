using ACadSharp;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class Kt3D
{
    /// <summary>Cột, vách (StructCols) và dầm (BeamBodies) dựng riêng; các cấu kiện khác dựng ở đây.</summary>
    static readonly HashSet<string> KcOwn = new() { "cot", "vach", "dam" };

    /// <summary>
    ///     Khối bê tông của các cấu kiện Dalmerix còn lại (móng, cọc, giằng, sàn, lanh tô, ô văng, bể) theo
    ///     hình học IFC của chúng (<see cref="KcIfc.Build" />) đưa về toạ độ bản vẽ, cao độ tuyệt đối; mỗi bản
    ///     chèn thuộc tầng đầu tiên có vùng chứa nó. Thang bộ mang StairP để dựng như thang kiến trúc; ô sàn
    ///     ghi chu tuyến và cao độ mặt trên để khoét sàn tầng.
    /// </summary>
    private static List<KcBody> KcBodies(CadDocument doc, List<Lvl> lv, Opts o, List<St> stairs, List<Op> ops, Extra ex, Result res)
    {
        var r = new List<KcBody>();
        var prj = KcMembers.ProjectOf(doc);
        if (prj == null) return r;
        var mem = new Dictionary<string, KcMembers.Inst>();
        foreach (var k in KcMembers.All(doc, prj))
            if (k.S != KcMembers.Shape.Ref && !KcOwn.Contains(k.It.Type)) mem[k.E.Handle.ToString("X", System.Globalization.CultureInfo.InvariantCulture)] = k;
        var insts = KcView3dWeb.Scan(doc, prj).Where(k => k.Key != null && mem.ContainsKey(k.Key)).ToList();
        if (insts.Count == 0) return r;
        KcModel md;
        try { md = KcIfc.Build(prj, insts); }
        catch (Exception e) { res.Warn.Add("Cấu kiện kết cấu 3D: " + e.Message); return r; }
        var byKey = insts.ToDictionary(k => k.Key);
        var bodies = new Dictionary<string, KcBody>();
        foreach (var e in md.Els)
        {
            string key = e.Key.Split(':')[0];
            var ki = byKey[key]; var K = mem[key];
            if (!bodies.TryGetValue(key, out var b))
            {
                int lvl = lv.FindIndex(l => Inside(l.Box, ki.X, ki.Y));
                if (lvl < 0) continue;
                bodies[key] = b = new KcBody { K = K, Level = lvl, Found = !Defs.UsesD(K.It.Type) };
                if (K.It.Type == "thang") b.Stair = StairShop.ToP(K.It.P);
                r.Add(b);
            }
            if (b.Stair != null) continue;
            double c = Math.Cos(e.Rot), s = Math.Sin(e.Rot), z = md.Sts[e.St].Elev + e.Z;
            double[] W(double[] q) => new[] { ki.X + c * q[0] - s * q[1], ki.Y + s * q[0] + c * q[1], q.Length > 2 ? z + q[2] : z };
            string cat = b.Found ? "MONG" : e.Ifc == "IfcBeam" ? "DAM" : "SAN";
            foreach (var sd in e.Body)
            {
                var part = new KcSolid { Layer = "KT-3D-" + cat, What = e.Name, Cat = cat };
                if (sd.Faces != null)
                {
                    // Đỉnh trùng (sai số 0,1 mm) dùng chung một chỉ số để khối kín.
                    var pts = new List<double[]>(); var at = new Dictionary<(long, long, long), int>();
                    int Id(double[] q)
                    {
                        var w = W(q); var k3 = ((long)Math.Round(w[0] * 10), (long)Math.Round(w[1] * 10), (long)Math.Round(w[2] * 10));
                        if (!at.TryGetValue(k3, out int i)) { at[k3] = i = pts.Count; pts.Add(w); }
                        return i;
                    }
                    part.Faces = sd.Faces.Select(f => f.Select(Id).ToArray()).ToList();
                    part.Pts = pts;
                    part.Zb = part.Pts.Min(q => q[2]); part.Zt = part.Pts.Max(q => q[2]);
                }
                else
                {
                    part.Q = sd.Poly.Select(q => W(q).Take(2).ToArray()).ToList();
                    part.Zb = z + sd.Z0; part.Zt = part.Zb + sd.Depth;
                }
                b.Parts.Add(part);
                if (e.Ifc == "IfcSlab" && part.Q != null && (b.SlabPoly == null || part.Zt > b.SlabTop)) { b.SlabPoly = part.Q; b.SlabTop = part.Zt; }
            }
        }
        return r;
    }
}
