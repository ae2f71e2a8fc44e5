using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio;

// Sửa đa tuyến (PEDIT), đổi chiều dài, chọn theo nhóm và các phần chung của những lệnh khác.
public static partial class ScriptCmds
{
    static string Tx(string vi, string en) => L(vi, en);

    /// <summary>Lọc chọn: đường, cung hay đa tuyến hở.</summary>
    static string OpenCurve(Entity e) =>
        Curves.Of(e, out bool closed) != null && !closed ? null : L("Chọn đường, cung hoặc đa tuyến hở", "Select a line, arc or open polyline.");

    /// <summary>Chuỗi đoạn đổi chiều dài delta ở đầu cuối (atEnd) hay đầu đầu; null khi rút quá đoạn đó hoặc cung vượt 360°.</summary>
    static List<Seg> LengthenSegs(List<Seg> segs, bool atEnd, double delta)
    {
        var o = segs.ToList();
        int i = atEnd ? o.Count - 1 : 0;
        var s = o[i];
        double len = s.Length + delta;
        if (len <= 1e-9) return null;
        if (s.IsArc)
        {
            double sw = Math.Sign(s.Sw) * len / s.R;
            if (Math.Abs(sw) >= 2 * Math.PI) return null;
            o[i] = atEnd ? Seg.Arc(s.Cx, s.Cy, s.R, s.A0, sw) : Seg.Arc(s.Cx, s.Cy, s.R, s.A0 + s.Sw - sw, sw);
        }
        else
        {
            var d = s.Dir(0);
            o[i] = atEnd ? Seg.Line(s.X0, s.Y0, s.X0 + d.X * len, s.Y0 + d.Y * len) : Seg.Line(s.X1 - d.X * len, s.Y1 - d.Y * len, s.X1, s.Y1);
        }
        return o;
    }

    /// <summary>Độ đổi chiều dài để đầu (atEnd: đầu cuối) của đoạn s tới chiếu của (x, y) trên đường / đường tròn của nó.</summary>
    static double DeltaTo(Seg s, bool atEnd, double x, double y)
    {
        if (!s.IsArc)
        {
            double t = s.Param(x, y);
            return (atEnd ? t - 1 : -t) * s.Length;
        }
        double a = Math.Atan2(y - s.Cy, x - s.Cx), dir = Math.Sign(s.Sw);
        // Góc từ đầu kia của cung tới điểm, theo chiều của cung, trong (0, 2π].
        double from = atEnd ? s.A0 : s.A0 + s.Sw;
        double u = atEnd ? dir * (a - from) : dir * (from - a);
        u %= 2 * Math.PI; if (u <= 0) u += 2 * Math.PI;
        return u * s.R - s.Length;
    }

    /// <summary>Hỏi chọn đối tượng; đối tượng thuộc nhóm kéo theo cả nhóm. Kết quả thêm vào sel.</summary>
    static IEnumerable<Ask> SelectGroup(ScriptCtx c, List<Entity> sel)
    {
        yield return c.Select();
        if (c.R.None || c.R.Sel == null) yield break;
        sel.AddRange(c.Group(c.R.Sel).Except(sel));
    }

    /// <summary>Chạy lệnh đã chọn trong hộp thoại.</summary>
    static void RunHopCmd(ScriptCtx c, string cmd) => c.C.Start(EditController.Alias(cmd) ?? cmd);

    /// <summary>Chép các đối tượng của bản vẽ khác vào không gian đang vẽ (lớp, block … theo tên); trả các bản chép.</summary>
    internal static List<Entity> CopyAcross(ScriptCtx c, CadDocument src, List<Entity> ents) =>
        PasteData(c, ClipOf(src, ents, out _), 0, 0, out _);

    // ---------------------------------------------------------------- PEDIT

    /// <summary>PEDIT: đường / cung thành đa tuyến; đóng, mở, nối thêm, bề rộng, đảo chiều.</summary>
    static IEnumerable<Ask> PEdit(ScriptCtx c)
    {
        yield return c.Pick(L("chọn đa tuyến (hoặc đường / cung)", "Select polyline"),
            e => e is LwPolyline || e is Line || e is Arc ? null : L("chọn đa tuyến, đường hoặc cung", "Select a polyline, line or arc."));
        if (c.R.None || c.R.Ent == null) yield break;
        var src = c.R.Ent;
        var pl = src as LwPolyline;
        if (pl == null)
        {
            yield return c.Key(L("không phải đa tuyến — đổi thành đa tuyến? [C có / K không]", "Object selected is not a polyline. Do you want to turn it into one? [Yes/No]"), "C K", "C");
            if (c.R.None || !c.R.Is("C")) yield break;
            pl = new LwPolyline();
            DraftOps.CopyProps(src, pl);
            DraftOps.SetGeom(pl, Curves.Of(src, out _));
            c.Ed.Begin("PEDIT");
            try { c.Ed.Delete(new[] { src }); c.Ed.AddEntities(new List<Entity> { pl }, "PEDIT"); }
            finally { c.Ed.End(); }
        }
        while (true)
        {
            yield return c.Key(L("[C đóng / O mở / J nối / W bề rộng / R đảo chiều / X xong]", "Enter an option [Close/Open/Join/Width/Reverse/eXit]"), "C O J W R X", "X");
            if (c.R.None || c.R.Is("X")) yield break;
            string k = c.R.Key;
            if (k == "C" || k == "O") { bool cl = k == "C"; c.Ed.EditProps(new[] { pl }, _ => pl.IsClosed = cl, "PEDIT"); }
            else if (k == "W")
            {
                yield return c.Number(L("bề rộng mới", "Specify new width for all segments"), pl.ConstantWidth, null, true);
                if (c.R.None || c.R.Num < 0) continue;
                double w = c.R.Num;
                c.Ed.EditProps(new[] { pl }, _ =>
                {
                    pl.ConstantWidth = w;
                    foreach (var v in pl.Vertices) { v.StartWidth = w; v.EndWidth = w; }
                }, "PEDIT");
            }
            else if (k == "R")
            {
                var segs = Curves.Of(pl, out bool closed);
                if (segs != null) c.Ed.EditProps(new[] { pl }, _ => DraftOps.SetGeom(pl, RevAll(segs), closed), "PEDIT");
            }
            else
            {
                yield return c.Select(L("chọn đối tượng nối vào", "Select objects to join"));
                if (c.R.None || c.R.Sel == null) continue;
                c.Note(JoinEnts(c.Ed, new List<Entity> { pl }.Concat(c.R.Sel.Where(e => e != pl)).ToList(), pl));
            }
        }
    }
}
