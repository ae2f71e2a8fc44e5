using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>
/// Mái vẽ từ đường bao mặt ngoài tường (MAI): đường bao nguồn mang tag "SRC" + tùy chọn mái,
/// mặt bằng mái mang tag "VE" + handle nguồn (hex). Hình học mái do TorvoLia.RoofGeo dựng,
/// phần khuất dưới mái khác và khe giao do KtRoofJoin tính.
/// </summary>
public static class KtRoof
{
    public const string App = "LORLEFEN_ROOF", SrcLayer = "KT-MAI", PlanLayer = "KT-NHIN";
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Tag mái của entity: {"SRC", tùy chọn} hoặc {"VE", handle nguồn}; null = không phải mái.</summary>
    public static string[] Tag(Entity e)
        => e == null || !Kx.Has(e, App) ? null : Kx.Values(e, App).Select(v => Convert.ToString(v, CI)).ToArray();

    /// <summary>Các đỉnh đường bao trên mặt bằng.</summary>
    public static List<RP> Pts(LwPolyline pl) => pl.Vertices.Select(v => new RP(v.Location.X, v.Location.Y)).ToList();

    /// <summary>Cao độ chân mái mặc định: đỉnh cao nhất của các tường (KT_QTY "W") nằm trong đường bao; null = không có tường.</summary>
    public static double? DefaultZ(CadDocument doc, List<RP> wall)
    {
        double? z = null;
        foreach (var e in doc.Entities)
        {
            var v = Kx.Values(e, "KT_QTY");
            if (v.Count < 5 || !"W".Equals(v[0]) || !(v[4] is double h)) continue;
            var b = KtModel.Box(e);
            if (b == null || !RoofGeo.Inside(wall, new RP((b[0] + b[2]) / 2, (b[1] + b[3]) / 2), 1)) continue;
            z = Math.Max(z ?? h, h);
        }
        return z;
    }

    /// <summary>
    /// Dựng mái: đường bao nguồn mới (src = null) hoặc sửa tùy chọn của nguồn có sẵn, rồi vẽ lại
    /// mặt bằng mái của nó và của các mái từng hoặc đang chồng lên nó.
    /// </summary>
    public static string Make(CadEditor ed, LwPolyline src, List<RP> wall, RoofOpt o)
    {
        var doc = ed.Doc;
        var r = RoofGeo.Build(o.In(wall));
        if (r.Faces.Count == 0) return "MAI: không dựng được mặt mái. " + r.Note;
        var redo = new Dictionary<ulong, KtRoofJoin.Nb>();
        var before = src == null ? null : KtRoofJoin.Load(src);
        if (before != null)
            foreach (var nb in KtRoofJoin.Neighbors(doc, src, before.R, before.O)) redo[nb.H] = nb;
        string opt = o.Save();
        if (src == null)
        {
            src = new LwPolyline { IsClosed = true, Layer = KtWalls.EnsureLayer(doc, SrcLayer) };
            foreach (var p in wall) src.Vertices.Add(new LwPolyline.Vertex(new XY(p.X, p.Y)));
            Kx.Set(src, App, "SRC", opt);
            ed.AddEntities(new List<Entity> { src }, "Mái");
        }
        else ed.EditProps(new[] { src }, e => Kx.Set(e, App, "SRC", opt), "Mái");
        var self = new KtRoofJoin.Nb { Src = src, R = r, O = o, H = src.Handle };
        foreach (var nb in KtRoofJoin.Neighbors(doc, src, r, o)) redo[nb.H] = nb;
        redo.Remove(self.H);
        Regraphic(ed, self);
        foreach (var nb in redo.Values) Regraphic(ed, KtRoofJoin.Load(nb.Src) ?? nb);
        return o.Summary() + ", nóc +" + (r.ZTop / 1000).ToString("0.000", CI) + ", " + r.Faces.Count + " mặt mái, diện tích mái "
            + (r.Faces.Sum(f => f.Area3) / 1e6).ToString("0.00", CI) + " m²"
            + (redo.Count > 0 ? ", vẽ lại " + redo.Count + " mái giao" : "") + ".";
    }

    /// <summary>Vẽ lại phần đồ hoạ (KtRoofJoin.IsGraphic) của mặt bằng một mái theo các mái đang chồng lên nó.</summary>
    public static void Regraphic(CadEditor ed, KtRoofJoin.Nb nb)
    {
        var doc = ed.Doc;
        string h = nb.H.ToString("X");
        var old = doc.Entities.Where(e => { var t = Tag(e); return t != null && t.Length > 1 && t[0] == "VE" && t[1] == h && KtRoofJoin.IsGraphic(e); }).ToList();
        if (old.Count > 0) ed.Delete(old);
        var nbs = KtRoofJoin.Neighbors(doc, nb.Src, nb.R, nb.O);
        var j = KtRoofJoin.Join(nb.R, nb.H, nbs);
        var es = Plan(doc, nb.R, nb.O, j, nbs.Count == 0);
        foreach (var e in es) Kx.Set(e, App, "VE", h);
        ed.AddEntities(es, "Mặt bằng mái");
    }

    /// <summary>Mặt bằng mái dời (Dx, Dy): diềm khép kín khi không mái nào che, không thì các đoạn line còn lộ;
    /// khe giao của mái này; hàng ngói trên phần lộ mỗi mặt; mũi tên + độ dốc "i = " mỗi mặt; "CỐT NÓC " ở nóc cao nhất.</summary>
    static List<Entity> Plan(CadDocument doc, RoofOut r, RoofOpt o, KtRoofJoin.Res j, bool whole)
    {
        var es = new List<Entity>();
        var lay = KtWalls.EnsureLayer(doc, PlanLayer);
        double S = KtDims.Scale(doc), dx = o.Dx, dy = o.Dy;
        XYZ P(RP p) => new XYZ(p.X + dx, p.Y + dy, 0);
        void L(RP a, RP b) => es.Add(new Line { StartPoint = P(a), EndPoint = P(b), Layer = lay });
        if (whole)
        {
            var ring = new LwPolyline { IsClosed = true, Layer = lay };
            foreach (var p in r.Eave) ring.Vertices.Add(new LwPolyline.Vertex(new XY(p.X + dx, p.Y + dy)));
            es.Add(ring);
        }
        foreach (var s in j.Lines.Where(s => !whole || (s.Kind != "EAVE" && s.Kind != "GABLE"))) L(s.A, s.B);
        foreach (var s in j.Joins.Where(s => s.Mine)) L(s.A, s.B);
        for (int i = 0; i < r.Faces.Count; i++)
        {
            var f = r.Faces[i];
            // Phần lộ của mặt mái kẻ hàng ngói song song diềm: bấm trong mặt mái là chọn mái (CUAMAI).
            if (i < j.Vis.Count && KtWalls.MakeHatch(doc, j.Vis[i].Select(v => v.SelectMany(q => new[] { q.x + dx, q.y + dy }).ToArray()).ToList(),
                    5, 2 * S, Math.Atan2(f.Fall.Y, f.Fall.X) + Math.PI / 2) is Hatch h)
            { h.Layer = lay; es.Add(h); }
            if (f.Pl.Grade < 1e-6 || !KtRoofJoin.ArrowAt(j, i, f, out var m, out _)) continue;
            RP d = f.Fall * (8 * S), a = m - d * 0.5, b = m + d * 0.5, n = d.Left * 0.25;
            L(a, b); L(b, b - d * 0.3 + n); L(b, b - d * 0.3 - n);          // mũi tên xuôi dốc
            // The angle is kept within (−90°, 90°] so the slope text never reads upside down; turned, it starts higher to stay beside the arrow.
            double rot = Math.Atan2(d.Y, d.X); bool turn = rot > Math.PI / 2 || rot <= -Math.PI / 2;
            es.Add(new TextEntity { Value = "i = " + (f.Pl.Grade * 100).ToString("0", CI) + "%", Height = 2.5 * S,
                InsertPoint = P(m + d.Unit.Left * ((turn ? 4 : 1.5) * S)), Rotation = turn ? rot + Math.PI : rot, Layer = lay });
        }
        var top = j.Lines.Where(s => s.Kind == "RIDGE").OrderByDescending(s => s.ZA + s.ZB).FirstOrDefault();
        RP at = top != null ? (top.A + top.B) * 0.5 : RoofGeo.Centroid(r.Eave);
        es.Add(new TextEntity { Value = "CỐT NÓC +" + (r.ZTop / 1000).ToString("0.000", CI), Height = 2.5 * S,
            InsertPoint = P(at + new RP(0, S)), Layer = lay });
        return es;
    }

    /// <summary>
    /// Khối lượng mái (đường bao nguồn có tâm trong box; null = cả bản vẽ), theo mã công việc của KtDg:
    /// 14 ngói (mặt bằng phần lộ × hệ số dốc), 15 BTCT / 16 ván khuôn hoặc 17 kèo thép (diện tích dốc),
    /// 18 úp nóc, 19 khe, 20 diềm (chiều dài 3D), 21 tường thu hồi. Dòng: {diễn giải, D, R, C, K, KL}.
    /// </summary>
    public static List<Tuple<int, string, string, List<object[]>>> Qty(CadDocument doc, double[] box)
    {
        var secs = new SortedDictionary<int, Tuple<int, string, string, List<object[]>>>();
        void Add(int ord, string title, string unit, object[] row)
        {
            if (!secs.TryGetValue(ord, out var s)) secs[ord] = s = Tuple.Create(ord, title, unit, new List<object[]>());
            s.Item4.Add(row);
        }
        double? R3(double v) => Math.Round(v, 3);
        foreach (var pl in doc.Entities.OfType<LwPolyline>().ToList())
        {
            var t = Tag(pl);
            if (t == null || t.Length == 0 || t[0] != "SRC") continue;
            var me = KtRoofJoin.Load(pl);
            if (me == null) continue;
            var c = RoofGeo.Centroid(me.R.Eave);
            if (box != null && !(box[0] <= c.X && c.X <= box[2] && box[1] <= c.Y && c.Y <= box[3])) continue;
            var nbs = KtRoofJoin.Neighbors(doc, pl, me.R, me.O);
            var j = KtRoofJoin.Join(me.R, me.H, nbs);
            string name = RoofGeo.KindName(me.O.Kind) + " " + pl.Handle.ToString("X");
            double a3 = j.Area3(me.R) / 1e6;
            for (int i = 0; i < me.R.Faces.Count && i < j.VisArea.Count; i++)
            {
                var pn = me.R.Faces[i].Pl;
                if (j.VisArea[i] > 0)
                    Add(14, "Lợp ngói mái", "m²", new object[] { name + " mặt " + (i + 1) + ": diện tích mặt bằng x hệ số dốc",
                        R3(j.VisArea[i] / 1e6), R3(Math.Sqrt(1 + pn.A * pn.A + pn.B * pn.B)), null, 1.0, null });
            }
            if (me.O.Struct == 1) Add(17, "Kèo thép mái", "m²", new object[] { name + ": diện tích mái dốc", R3(a3), null, null, 1.0, null });
            else
            {
                Add(15, "Bê tông cốt thép mái", "m³", new object[] { name + ": diện tích mái dốc x dày", R3(a3), null, 0.12, 1.0, null });
                Add(16, "Ván khuôn mái", "m²", new object[] { name + ": diện tích mái dốc", R3(a3), null, null, 1.0, null });
            }
            double ridge = (j.Length("RIDGE") + j.Length("HIP")) / 1000, valley = j.Length("VALLEY") / 1000,
                   eave = (j.Length("EAVE") + j.Length("GABLE")) / 1000;
            if (ridge > 0) Add(18, "Úp nóc mái", "m", new object[] { name + ": nóc + bờ", R3(ridge), null, null, 1.0, null });
            if (valley > 0) Add(19, "Khe mái", "m", new object[] { name + ": khe", R3(valley), null, null, 1.0, null });
            if (eave > 0) Add(20, "Diềm mái", "m", new object[] { name + ": diềm + đầu hồi", R3(eave), null, null, 1.0, null });
            var gables = nbs.Count > 0 ? KtRoofJoin.Trimmed(me.R, me.H, nbs).Gables : me.R.Gables;
            foreach (var g in gables)
            {
                // Vòng tường thu hồi trải trên mặt đứng: hoành độ dọc A→B, tung độ z.
                var u = (g.B - g.A).Unit;
                var ring = g.Pts.Select(q => new RP((new RP(q[0], q[1]) - g.A).Dot(u), q[2])).ToList();
                double ar = Math.Abs(RoofGeo.Area(ring)) / 1e6;
                if (ar > 0) Add(21, "Tường thu hồi", "m²", new object[] { name + ": tường thu hồi", R3(ar), null, null, 1.0, null });
            }
        }
        return secs.Values.ToList();
    }
}
