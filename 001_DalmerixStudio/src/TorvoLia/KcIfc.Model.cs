namespace TorvoLia;

public static partial class KcIfc
{
    /// <summary>Mô hình kết cấu từ các bản chèn: mỗi bản chèn một (hoặc vài) cấu kiện IFC với khối bê tông và
    /// thép theo kết quả tính của hạng mục, đặt theo tầng chứa nó (toạ độ trừ gốc tầng); móng theo cao độ
    /// tuyệt đối, phần thân / dầm theo cao độ sàn tầng. Sau cùng nối khối ở nút và chỉnh thép chạm nhau.</summary>
    public static KcModel Build(Project prj, List<KcInst> insts)
    {
        var md = new KcModel { Sts = new(), Els = new(), Notes = new(), Unplaced = new() };
        var sts = Storeys.Get(prj).OrderBy(t => t.Elev).ToList();
        for (int i = 0; i < sts.Count; i++)
            md.Sts.Add(new KcSt { Name = sts[i].Name, Elev = sts[i].Elev * 1000, Ox = sts[i].Ox, Oy = sts[i].Oy,
                Height = i + 1 < sts.Count ? (sts[i + 1].Elev - sts[i].Elev) * 1000 : 3300 });
        if (md.Sts.Count == 0) md.Sts.Add(new KcSt { Name = "Tầng 1", Height = 3300 });
        bool regions = sts.Any(t => t.HasRegion);
        var old = Ctx.Prj; Ctx.Prj = prj;
        try
        {
            foreach (var k in insts)
            {
                int st = regions ? sts.FindIndex(t => t.Contains(k.X, k.Y)) : Math.Max(0, sts.FindIndex(t => Math.Abs(t.Elev) < 1e-9));
                if (st < 0) { md.Outside++; continue; }
                string t = k.It.Type;
                using (Defs.IsBody(t) ? Ctx.BodyMode(true) : Ctx.Mode(Defs.UsesD(t)))
                    Elems(md, k, st, regions ? sts[st] : null);
            }
        }
        finally { Ctx.Prj = old; }
        md.Unplaced.AddRange(prj.Items.Where(i => !insts.Any(k => k.It == i)).Select(i => i.Name));
        int joins = KcIfcJoin.Resolve(md.Sts, md.Els);
        if (joins > 0) md.Notes.Add("nối " + joins + " khối bê tông ở nút");
        md.Notes.AddRange(KcIfcRebar.Resolve(md.Sts, md.Els));
        foreach (var e in md.Els) e.KgBuilt = e.Bars.Sum(b => b.Lines.Sum(Len) / 1000 * Calc.Kgm(b.Bar.D));
        return md;
    }

    /// <summary>Các cấu kiện IFC của một bản chèn (cột: mỗi tầng một cấu kiện; móng cọc: đài và từng cọc).</summary>
    static void Elems(KcModel md, KcInst k, int st, Storey s)
    {
        var it = k.It; var p = k.P; string t = it.Type;
        var r = Calc.Run(t, p);
        bool found = !Defs.UsesD(t);
        string label = t == "ovang" && VomDoc.On(p) ? "Dải mái dốc" : Defs.Label[t];
        KcElem Mk(string key, string ifc, string predef) => new KcElem
        {
            Key = key, Ifc = ifc, Predef = predef, Tag = it.Name, Name = label + " " + it.Name, Type = label + " " + it.Name,
            St = st, X = k.X - (s?.Ox ?? 0), Y = k.Y - (s?.Oy ?? 0), Rot = k.Rot,
            // Móng: cao độ tuyệt đối (so với ±0.000); phần thân và dầm: từ sàn tầng chứa bản chèn.
            Z = found ? -md.Sts[st].Elev : 0, KgSched = r.Kg,
            Concrete = Ctx.GS(t == "cocbt" ? "btCoc" : found ? "btMong" : t == "dam" ? "btDam" : "btThan"),
            Steel1 = Ctx.GS("thep1"), Steel2 = Ctx.GS("thep2")
        };
        var e = t switch
        {
            "don" => Mk(k.Key, "IfcFooting", "PAD_FOOTING"),
            "coc" => Mk(k.Key, "IfcFooting", "PILE_CAP"),
            "bang" => Mk(k.Key, "IfcFooting", "STRIP_FOOTING"),
            "giang" => Mk(k.Key, "IfcFooting", "FOOTING_BEAM"),
            "cocbt" => Mk(k.Key, "IfcPile", "NOTDEFINED"),
            "dam" => Mk(k.Key, "IfcBeam", "BEAM"),
            "lanhto" => Mk(k.Key, "IfcBeam", "LINTEL"),
            "san" => Mk(k.Key, "IfcSlab", "FLOOR"),
            "ovang" => Mk(k.Key, "IfcSlab", VomDoc.On(p) ? "ROOF" : "NOTDEFINED"),
            "vach" => Mk(k.Key, "IfcWall", "STANDARD"),
            "thang" => Mk(k.Key, "IfcStair", "NOTDEFINED"),
            _ => Mk(k.Key, "IfcBuildingElementProxy", "NOTDEFINED")
        };
        switch (t)
        {
            case "cot":
                foreach (var sg in KcIfcCol.Build(n => Mk(k.Key + ":" + n, "IfcColumn", "COLUMN"), p, r, p["b"], p["h"]))
                { sg.E.Name += " " + sg.Label; sg.E.Z = sg.Z0; sg.E.KgSched = 0; md.Els.Add(sg.E); }
                if (md.Els.LastOrDefault(q => q.Tag == it.Name) is KcElem last) last.KgSched = r.Kg;
                return;
            case "don": KcIfcFound.Pad(e, p, r, false); break;
            case "coc":
                KcIfcFound.Pad(e, p, r, true);
                int n0 = 0;
                foreach (var pl in KcIfcFound.Piles(e, p, r, () => Mk(k.Key + ":coc" + ++n0, "IfcPile", "NOTDEFINED"))) { pl.KgSched = 0; md.Els.Add(pl); }
                break;
            case "bang": KcIfcFound.Strip(e, p, r); break;
            case "giang": KcIfcFound.Tie(e, p, r); break;
            case "dam": KcIfcBeam.Build(e, p, r); break;
            case "lanhto": KcIfcOv.LanhTo(e, p, r); break;
            case "ovang": KcIfcOv.Build(e, p, r); break;
            case "san": KcIfcSlab.Panel(e, p, r); break;
            case "thang": StairShop.Ifc(e, p, r); break;
            default:
                // Vách, bể, cọc đúc sẵn: chỉ khối bao theo kích thước, chưa dựng thép 3D.
                double L = V(p, "L", V(p, "A", 1000)), W = V(p, "t", V(p, "B", 200)), H = V(p, "H", md.Sts[st].Height);
                e.Body.Add(KcSolid.Box(-L / 2, -W / 2, L / 2, W / 2, 0, H));
                e.Notes.Add(label.ToLowerInvariant() + ": khối bao, chưa dựng thép 3D");
                break;
        }
        if (k.MirX) Mirror(e);
        md.Els.Add(e);
        md.Notes.AddRange(e.Notes.Select(x => it.Name + ": " + x));
    }

    static double V(Dictionary<string, double> p, string key, double def) => p.TryGetValue(key, out var v) && v > 0 ? v : def;

    /// <summary>Bản chèn lật: lật Y của khối và thép, đảo thứ tự đỉnh để giữ hướng mặt.</summary>
    static void Mirror(KcElem e)
    {
        double[] F(double[] v) => v.Length == 3 ? new[] { v[0], -v[1], v[2] } : new[] { v[0], -v[1] };
        foreach (var b in e.Body)
        {
            if (b.Poly != null) { b.Poly = b.Poly.Select(F).Reverse().ToList(); b.Holes = b.Holes.Select(h => h.Select(F).Reverse().ToList()).ToList(); }
            if (b.Faces != null) b.Faces = b.Faces.Select(f => f.Select(F).Reverse().ToList()).ToList();
        }
        foreach (var b in e.Bars) b.Lines = b.Lines.Select(l => l.Select(F).ToArray()).ToList();
    }

    static double Len(double[][] l)
    {
        double s = 0;
        for (int i = 1; i < l.Length; i++) s += Math.Sqrt(Enumerable.Range(0, 3).Sum(j => (l[i][j] - l[i - 1][j]) * (l[i][j] - l[i - 1][j])));
        return s;
    }
}
