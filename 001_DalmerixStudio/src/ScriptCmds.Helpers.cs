using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Phần dùng chung của các lệnh: khoảng cách, góc, đoạn đa tuyến theo bulge, lưới trục, dán / chép.</summary>
public static partial class ScriptCmds
{
    /// <summary>Khoảng cách hai điểm (x0, y0) – (x1, y1).</summary>
    static double D(double x0, double y0, double x1, double y1) => Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

    /// <summary>Độ dài véc-tơ trong mặt XY (trục elip).</summary>
    static double Len(XYZ v) => Math.Sqrt(v.X * v.X + v.Y * v.Y);

    /// <summary>Radian → độ.</summary>
    static double Deg(double rad) => rad * 180 / Math.PI;

    /// <summary>Góc của véc-tơ (dx, dy), radian.</summary>
    static double AngOf(double dx, double dy) => Math.Atan2(dy, dx);

    /// <summary>Số chữ số lẻ của đơn vị dài (LUPREC) của bản vẽ.</summary>
    static int Lu(ScriptCtx c) => Math.Max(0, Math.Min(8, (int)c.Doc.Header.LinearUnitPrecision));

    /// <summary>Đỉnh đa tuyến đang vẽ: tọa độ, bulge của đoạn sau, bề rộng đầu / cuối đoạn sau.</summary>
    sealed class PlV { public double X, Y, B, Sw, Ew; }

    /// <summary>Các đoạn (thẳng / cung theo bulge) của dãy đỉnh; closed thêm đoạn về đỉnh đầu.</summary>
    static List<Seg> PlSegs(List<PlV> v, bool closed)
    {
        var o = new List<Seg>();
        for (int i = 0; i + 1 < v.Count; i++) o.Add(Seg.Bulge(v[i].X, v[i].Y, v[i + 1].X, v[i + 1].Y, v[i].B));
        if (closed && v.Count > 2) o.Add(Seg.Bulge(v[^1].X, v[^1].Y, v[0].X, v[0].Y, v[^1].B));
        return o;
    }

    /// <summary>Hướng tiếp tuyến (radian) tại điểm cuối của đoạn (x0, y0) → (x1, y1) có bulge b.</summary>
    static double EndTangent(double x0, double y0, double x1, double y1, double b)
        => Math.Atan2(y1 - y0, x1 - x0) + 2 * Math.Atan(b);

    /// <summary>Bulge của cung đi từ (x0, y0) theo hướng tiếp tuyến t (radian) tới (x1, y1).</summary>
    static double BulgeTangent(double x0, double y0, double t, double x1, double y1)
    {
        if (D(x0, y0, x1, y1) < 1e-12) return 0;
        // Nửa góc quét bằng góc giữa tiếp tuyến và dây cung: bulge = tan(góc quét / 4).
        double a = Math.IEEERemainder(Math.Atan2(y1 - y0, x1 - x0) - t, 2 * Math.PI);
        return Math.Tan(a / 2);
    }

    /// <summary>Bulge của cung qua ba điểm: đầu (x0, y0), giữa (mx, my), cuối (x1, y1); thẳng hàng = 0.</summary>
    static double Bulge3(double x0, double y0, double mx, double my, double x1, double y1)
    {
        double cross = (x1 - x0) * (my - y0) - (y1 - y0) * (mx - x0);
        if (Math.Abs(cross) < 1e-12) return 0;
        // Góc nội tiếp tại điểm giữa chắn cung còn lại: góc quét của cung qua điểm giữa = 2π − 2·góc đó.
        double a1 = Math.Atan2(y0 - my, x0 - mx), a2 = Math.Atan2(y1 - my, x1 - mx);
        double m = Math.Abs(Math.IEEERemainder(a1 - a2, 2 * Math.PI));
        return Math.Tan((2 * Math.PI - 2 * m) / 4) * (cross < 0 ? 1 : -1);
    }

    /// <summary>Hình chữ nhật xem trước từ góc p1 tới con trỏ, xoay rot; dài / rộng đã nhập thì giữ cố định.</summary>
    static List<Seg> RectRubber(XY p1, double x, double y, double rot, double? fixL, double? fixW)
        => RectSegs(RectPts(p1, new XY(x, y), rot, fixL, fixW));

    /// <summary>Khoảng cách các trục liên tiếp của lưới chung, dạng gõ lại được ("5000 3600 3600").</summary>
    static string GridSp(List<double> p)
        => string.Join(" ", p.Skip(1).Select((v, i) => (v - p[i]).ToString("0.###", DIC)));

    /// <summary>Bóng trục đang ẩn, dạng "tên:đầu" cách nhau dấu cách.</summary>
    static string HideText(KtDatum.Grid g) => string.Join(" ", g.Hide.OrderBy(h => h, StringComparer.Ordinal));

    /// <summary>Liên kết ô mở của block cửa với tường: bật / tắt, rộng, cộng thêm khung, dày, gốc và góc ô mở.</summary>
    sealed partial class LinkMap
    {
        public bool Enabled;
        public double Width, Extra, Depth, X, Y, Rot;
    }

    /// <summary>Mỗi phép biến đổi một bản sao của es (một bước hoàn tác); trả các bản sao.</summary>
    internal static List<Entity> CopyBy(ScriptCtx c, List<Entity> es, params Xf2[] xs)
    {
        var made = c.Ed.CopyXform(es, xs, "Chép " + es.Count + " đối tượng");
        if (made.Count == 0 && c.Ed.LastNote != null) c.Note(c.Ed.LastNote);
        return made;
    }

    /// <summary>Dán bộ chép cd vào bản vẽ đang sửa, dời (dx, dy); block động dựng lại theo giá trị đã chép.
    /// lost = số đối tượng không dán được.</summary>
    static List<Entity> PasteData(ScriptCtx c, ClipData cd, double dx, double dy, out int lost)
    {
        var made = c.Ed.Paste(cd.Ents, cd.Handles, dx, dy, i => DynPaste(c.Doc, cd, i, dx, dy), false);
        lost = cd.Ents.Count - made.Count;
        return made;
    }

    /// <summary>Các vòng biên của hatch (tọa độ OCS của hatch), mỗi vòng một chuỗi đoạn; elip và spline xấp xỉ bằng đoạn thẳng.</summary>
    internal static List<List<Seg>> HatchLoops(Hatch h)
    {
        var loops = new List<List<Seg>>();
        foreach (var path in h.Paths)
        {
            var o = new List<Seg>();
            foreach (var ed in path.Edges)
                switch (ed)
                {
                    case Hatch.BoundaryPath.Polyline pl:
                        var vs = pl.Vertices; int n = vs.Count;
                        // Z của đỉnh là bulge của đoạn đi ra từ đỉnh đó.
                        for (int i = 0; i < (pl.IsClosed ? n : n - 1); i++)
                            o.Add(Seg.Bulge(vs[i].X, vs[i].Y, vs[(i + 1) % n].X, vs[(i + 1) % n].Y, vs[i].Z));
                        break;
                    case Hatch.BoundaryPath.Line ln: o.Add(Seg.Line(ln.Start.X, ln.Start.Y, ln.End.X, ln.End.Y)); break;
                    case Hatch.BoundaryPath.Arc ar:
                    {
                        double sw = ar.EndAngle - ar.StartAngle;
                        while (sw <= 0) sw += 2 * Math.PI;
                        // Cung thuận chiều kim đồng hồ lưu góc đối xứng qua trục X.
                        o.Add(ar.CounterClockWise ? Seg.Arc(ar.Center.X, ar.Center.Y, ar.Radius, ar.StartAngle, sw)
                            : Seg.Arc(ar.Center.X, ar.Center.Y, ar.Radius, -ar.StartAngle, -sw));
                        break;
                    }
                    case Hatch.BoundaryPath.Ellipse el:
                    {
                        double a = Math.Sqrt(el.MajorAxisEndPoint.X * el.MajorAxisEndPoint.X + el.MajorAxisEndPoint.Y * el.MajorAxisEndPoint.Y);
                        double rot = Math.Atan2(el.MajorAxisEndPoint.Y, el.MajorAxisEndPoint.X), b = a * el.RadiusRatio;
                        double t0 = el.StartAngle, sw = el.EndAngle - el.StartAngle;
                        while (sw <= 0) sw += 2 * Math.PI;
                        if (!el.CounterClockWise) { t0 = -t0; sw = -sw; }
                        XY P(double t) => new(el.Center.X + a * Math.Cos(t) * Math.Cos(rot) - b * Math.Sin(t) * Math.Sin(rot),
                                              el.Center.Y + a * Math.Cos(t) * Math.Sin(rot) + b * Math.Sin(t) * Math.Cos(rot));
                        for (int k = 0; k < 32; k++)
                        {
                            XY p = P(t0 + sw * k / 32), q = P(t0 + sw * (k + 1) / 32);
                            o.Add(Seg.Line(p.X, p.Y, q.X, q.Y));
                        }
                        break;
                    }
                    case Hatch.BoundaryPath.Spline sp:
                        for (int i = 0; i + 1 < sp.ControlPoints.Count; i++)
                            o.Add(Seg.Line(sp.ControlPoints[i].X, sp.ControlPoints[i].Y, sp.ControlPoints[i + 1].X, sp.ControlPoints[i + 1].Y));
                        break;
                }
            if (o.Count > 0) loops.Add(o);
        }
        return loops;
    }

    /// <summary>Ghi sổ dự toán (tiên lượng, tổng hợp theo mã, theo phần) và thêm sheet "So sánh" các công việc đổi
    /// khối lượng so với lần xuất <paramref name="prevWhen"/> (null = lần đầu).</summary>
    static void DtWrite(string file, List<DtLine> lines, List<DtChange> diff, string prjName, string prevWhen, string when)
    {
        DuToanCmds.Write(file, lines, prjName);
        var sh = new XSheet { Name = "So sánh", Cols = new double[] { 6, 13, 60, 8, 13, 13, 13, 12 }, Freeze = 4 };
        sh.Merges.Add("A" + sh.Add(Xlsx.V("SO SÁNH KHỐI LƯỢNG — " + prjName, 6)) + ":H1");
        sh.Add(Xlsx.V("Xuất lúc " + when + (prevWhen != null ? ", so với lần xuất " + prevWhen : " — lần xuất đầu tiên, chưa có mốc so sánh"), 13));
        sh.Add(Array.Empty<XC>());
        sh.Add(new[] { "STT", "Mã hiệu", "Nội dung công việc", "Đơn vị", "KL trước", "KL nay", "Chênh", "Thay đổi" }.Select(v => Xlsx.V(v, 2)).ToArray());
        string[] kinds = { "giữ", "mới", "đổi", "bỏ" };
        int stt = 0;
        foreach (var d in diff.Where(d => d.Kind != 0 || prevWhen == null).OrderBy(d => d.Kind == 0 ? 9 : d.Kind))
            sh.Add(Xlsx.V(++stt, 5), Xlsx.V(d.Code, 10), Xlsx.V(d.Part + " — " + d.Name, 1), Xlsx.V(d.Unit, 10),
                Xlsx.V(Math.Round(d.Old, 4), 3), Xlsx.V(Math.Round(d.New, 4), 3), Xlsx.V(Math.Round(d.New - d.Old, 4), 3), Xlsx.V(kinds[d.Kind], 1));
        Xlsx.Save(file, XOld.Read(file), sh);
    }
}
