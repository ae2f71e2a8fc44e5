using ACadSharp.Entities;
using Clipper2Lib;
using CSMath;
using System.Globalization;

namespace Dalmerix.Studio;

/// <summary>Khối lượng hoàn thiện: trát / sơn phòng (KT_ROOMFIN), mặt ngoài từng tầng (KT_EXTFIN), sàn, trần,
/// len / ốp, cửa, các mảnh tường; bảng tổng hợp khối lượng.</summary>
public static partial class KtKl
{
    const string RoomFinApp = "KT_ROOMFIN", ExtApp = "KT_EXTFIN", ExtLayer = "KT-BIEN-NGOAI";

    // ------------------------------------------------------------------ phòng
    /// <summary>Phòng đã gán trát / sơn trong phạm vi: theo nhãn phòng; biên chưa có nhãn có mã "-" và tầng KT_ROOMSTOREY.</summary>
    public static List<Room> FinRooms(Ctx c)
    {
        var labelled = Rooms(c);
        return c.Doc.Entities.Where(e => Kx.Has(e, RoomFinApp) && InScope(c, e)).OrderBy(e => e.Handle)
            .Select(e => labelled.FirstOrDefault(r => r.Bound == e) ?? new Room { Bound = e, Code = "-", Name = "",
                Storey = Kx.Values(e, "KT_ROOMSTOREY").OfType<string>().FirstOrDefault() ?? "" }).ToList();
    }

    /// <summary>Ghi trát / sơn cho biên phòng: vữa, sơn (chuỗi); cao trát, dày vữa, cao cửa đi, bệ và cao cửa sổ mặc định;
    /// cờ 1 trát tường, 2 sơn tường, 4 trát trần, 8 sơn trần. Trả lỗi hoặc null.</summary>
    public static string RoomFinPut(Entity e, string plaster, string paint, double height, double thick, short flags, double dh, double sill, double wh)
    {
        if (KtFloor.Loops(e).Count == 0) return "đối tượng chọn không phải biên phòng kín.";
        if (!(height > 0)) return "chiều cao trát phải > 0.";
        if (flags == 0) return "chưa chọn hạng mục nào.";
        Kx.Set(e, RoomFinApp, plaster ?? "", paint ?? "", height, thick, dh, sill, wh, flags);
        return null;
    }

    /// <summary>Khối lượng của một phòng (m²): [trát tường (gồm má cửa), sơn tường (trừ phần ốp), trát trần, sơn trần,
    /// má cửa, số ô cửa đã trừ]; phòng chưa gán thì toàn 0.</summary>
    public static double[] RoomFinValues(Ctx c, Entity bound, List<Door> doors)
    {
        var r = new double[6];
        var v = Kx.Values(bound, RoomFinApp).OfType<double>().ToList();
        short fl = Kx.Values(bound, RoomFinApp).OfType<short>().FirstOrDefault();
        if (v.Count < 5) return r;
        var f = Faces(Segments(KtFloor.Loops(bound)), doors, 0, v[0], v[2], v[3], v[4]);
        double wall = (f.Gross - f.Cut + f.Reveal) / 1e6, area = KtRooms.Area(bound) ?? 0;
        double tile = KtTables.WallFinOf(c.Doc, bound, "KT_WALLTILE")?.Item3[1] ?? 0;
        r[0] = (fl & 1) != 0 ? wall : 0;
        r[1] = (fl & 2) != 0 ? Math.Max(0, wall - tile) : 0;
        r[2] = (fl & 4) != 0 ? area : 0;
        r[3] = (fl & 8) != 0 ? area : 0;
        r[4] = f.Reveal / 1e6;
        r[5] = f.Used.Count;
        return r;
    }

    /// <summary>Nhãn của biên phòng: [mã, tên, tầng, vật liệu sàn]; null khi biên chưa có nhãn.</summary>
    public static string[] RoomInfo(Ctx c, Entity bound)
    {
        var lbl = c.Doc.Entities.FirstOrDefault(e => Kx.Has(e, KtRooms.RoomApp) && Kx.Handle(e, KtRooms.RoomApp) == bound.Handle);
        if (lbl == null) return null;
        var s = Kx.Values(lbl, KtRooms.RoomApp).OfType<string>().ToList();
        string S(int i) => i < s.Count ? s[i] : "";
        return new[] { S(0), S(1), S(3), S(2) };
    }

    /// <summary>Len, ốp và trần đã gán cho từng phòng có nhãn trong phạm vi.</summary>
    public static List<Finish> FinishRows(Ctx c)
    {
        var res = new List<Finish>();
        foreach (var r in Rooms(c).Where(r => InScope(c, r.Bound)))
        {
            var ceil = c.Doc.Entities.OfType<MText>().FirstOrDefault(m => Kx.Handle(m, KtCeiling.App) == r.Bound.Handle);
            var cv = ceil != null ? Kx.Values(ceil, KtCeiling.App) : null;
            var cn = cv?.OfType<double>().ToList();
            var f = new Finish { Code = r.Code, Name = r.Name, Storey = r.Storey,
                Skirt = KtTables.WallFinOf(c.Doc, r.Bound, "KT_SKIRT"), Tile = KtTables.WallFinOf(c.Doc, r.Bound, "KT_WALLTILE"),
                Ceil = cv != null ? new[] { cv.OfType<string>().FirstOrDefault() ?? "", cn.Count > 0 ? Num(cn[0], 0) : "" } : null,
                Area = cn != null && cn.Count > 1 ? cn[1] : null };
            if (f.Skirt != null || f.Tile != null || f.Ceil != null) res.Add(f);
        }
        return res;
    }

    /// <summary>Lát sàn theo hatch KT_FLOOR trong phạm vi: (tầng, phòng, vật liệu, diện tích m²).</summary>
    public static List<Tuple<string, string, string, double>> FloorList(Ctx c)
    {
        var rooms = Rooms(c);
        var res = new List<Tuple<string, string, string, double>>();
        foreach (var h in c.Doc.Entities.OfType<Hatch>().Where(h => Kx.Has(h, "KT_FLOOR") && InScope(c, h)).OrderBy(h => h.Handle))
        {
            var b = c.M.ByHandle(Kx.Handle(h, "KT_FLOOR"));
            var r = b != null ? rooms.FirstOrDefault(q => q.Bound == b) : null;
            double area = b != null ? KtRooms.Area(b) ?? 0 : 0;
            if (area <= 0) continue;
            res.Add(Tuple.Create(r?.Storey ?? "", r != null ? (r.Code + " " + r.Name).Trim() : "sàn " + KtQty.H(h),
                Kx.Values(h, "KT_FLOOR").OfType<string>().FirstOrDefault() ?? "", area));
        }
        return res;
    }

    /// <summary>Trần giật cấp / khe hắt đèn trong phạm vi: (tầng, mã, tên, loại trần, [chu vi giật cấp, cao giật cấp,
    /// chu vi khe, rộng khe, cao gờ] mm).</summary>
    public static List<Tuple<string, string, string, string, List<double>>> CeilRooms(Ctx c)
    {
        var rooms = Rooms(c);
        var res = new List<Tuple<string, string, string, string, List<double>>>();
        foreach (var m in c.Doc.Entities.OfType<MText>().Where(m => Kx.Has(m, KtCeiling.App) && Kx.Has(m, KtCeiling.ExtraApp) && InScope(c, m)))
        {
            var b = c.M.ByHandle(Kx.Handle(m, KtCeiling.App));
            var r = rooms.FirstOrDefault(q => q.Bound == b);
            res.Add(Tuple.Create(r?.Storey ?? "", r?.Code ?? "-", r?.Name ?? "", Kx.Values(m, KtCeiling.App).OfType<string>().FirstOrDefault() ?? "",
                Kx.Values(m, KtCeiling.ExtraApp).OfType<double>().ToList()));
        }
        return res;
    }

    // ------------------------------------------------------------------ cửa
    /// <summary>Một loại cửa: loại (Cửa đi / Cửa sổ), mã, vật liệu, rộng, cao (mm, 0 = chưa có), số lượng theo tầng.</summary>
    public sealed class DoorRow
    {
        public string Kind, Code, Material;
        public double W, H;
        public Dictionary<string, int> Per = new();
    }

    public static List<DoorRow> DoorRows(Ctx c)
    {
        var res = new List<DoorRow>();
        foreach (var d in DoorList(c))
        {
            var kd = Kx.Values(d.Ins, "KT_DOOR");
            var m = KtQty.DoorMeta(d.Ins);
            string kind = d.IsDoor ? "Cửa đi" : "Cửa sổ", mat = kd.Count > 3 ? Convert.ToString(kd[3], CI) ?? "" : "";
            string storey = m.Count > 2 && m[2] is string s ? s : "";
            double h = double.IsNaN(d.H) ? 0 : d.H;
            var row = res.FirstOrDefault(r => r.Kind == kind && r.Code == d.Code && r.Material == mat && Math.Abs(r.W - d.W) < 1 && Math.Abs(r.H - h) < 1);
            if (row == null) res.Add(row = new DoorRow { Kind = kind, Code = d.Code, Material = mat, W = d.W, H = h });
            row.Per[storey] = row.Per.TryGetValue(storey, out var n) ? n + 1 : 1;
        }
        return res;
    }

    /// <summary>Gán chiều cao mặc định cho các cửa chưa có (cửa đi cao dh từ sàn, cửa sổ cao wh trên bệ sill) trong một bước
    /// Hoàn tác; trả số cửa đã gán.</summary>
    public static int DoorsDefault(CadEditor ed, Ctx c, List<Insert> missing, double dh, double sill, double wh)
    {
        if (missing.Count == 0) return 0;
        return ed.EditProps(missing, e =>
        {
            var kd = Kx.Values(e, "KT_DOOR");
            var host = c.M.ByHandle(Kx.Handle(e, "KT_HOST"));
            var hm = host != null ? KtQty.Meta(host) : null;
            bool door = kd.Count < 5 || Convert.ToString(kd[4], CI) != "CUA SO";
            Kx.Set(e, "KT_QTY", "D", kd.Count > 0 ? Convert.ToString(kd[0], CI) ?? "" : "", hm != null && hm.Count > 2 && hm[2] is string st ? st : "",
                kd.Count > 3 ? Convert.ToString(kd[3], CI) ?? "" : "", door ? dh : wh, door ? 0.0 : sill);
        }, "Cao cửa mặc định");
    }

    // ------------------------------------------------------------------ tường
    /// <summary>Khung mảnh tường theo hàng khối lượng của nguồn: khung bao đường bao tường; cạnh dài nhất không theo
    /// phương X / Y thì là tường xiên (Deg = góc của cạnh đó).</summary>
    public static List<KtQty.Rect> Rects(Ctx c, Entity src)
    {
        var loops = KtEdit.Loops(src);
        if (loops.Count == 0 || loops[0].Length < 6) return null;
        var l = loops[0];
        var b = LoopsBox(new[] { l });
        double best = -1, deg = 0;
        for (int i = 0, n = l.Length / 2; i < n; i++)
        {
            double dx = l[2 * ((i + 1) % n)] - l[2 * i], dy = l[2 * ((i + 1) % n) + 1] - l[2 * i + 1], len = Math.Sqrt(dx * dx + dy * dy);
            if (len > best) { best = len; deg = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 180; }
        }
        bool skew = Math.Min(Math.Abs(deg % 90), 90 - Math.Abs(deg % 90)) > 0.5;
        return new List<KtQty.Rect> { new KtQty.Rect { X0 = b[0], Y0 = b[1], X1 = b[2], Y1 = b[3], Deg = deg, Xien = skew } };
    }

    /// <summary>Chiều dày tính của một mảnh tường: chiều dày lõi ghi trên tường.</summary>
    public static double Thick(KtQty.Rect r, double thick) => thick;

    // ------------------------------------------------------------------ mặt ngoài
    /// <summary>Tường KT (bỏ hình chiếu), cột và biên phòng có nhãn của một tầng: trong khung (tâm khung bao) hoặc theo chọn.</summary>
    public static Tuple<List<Entity>, List<Entity>, List<Entity>> ExtCollect(Ctx c, double[] box, List<Entity> sel)
    {
        IEnumerable<Entity> src = sel ?? c.Doc.Entities.Where(e => EntBox(e) is { } b && In(box, (b[0] + b[2]) / 2, (b[1] + b[3]) / 2));
        var list = src.ToList();
        var walls = list.Where(e => KtModel.IsWall(e) && !Kx.Has(e, "VNM_VIEW")).OrderBy(e => e.Handle).ToList();
        var cols = list.Where(KtModel.IsColumn).OrderBy(e => e.Handle).ToList();
        var rooms = Rooms(c).Select(r => r.Bound).Where(b => sel != null ? list.Contains(b) || walls.Any(w => BoxHit(EntBox(w), EntBox(b)))
            : EntBox(b) is { } q && In(box, (q[0] + q[2]) / 2, (q[1] + q[3]) / 2)).Distinct().ToList();
        return Tuple.Create(walls, cols, rooms);
    }

    /// <summary>Đường bao ngoài của tầng: hợp tường, cột và biên phòng, chỉ lấy các vòng ngoài [x0, y0, x1, y1, …].</summary>
    public static List<double[]> Outline(Ctx c, List<Entity> walls, List<Entity> cols, List<Entity> rooms)
    {
        var all = new PathsD();
        foreach (var w in walls)
        {
            var loops = KtEdit.Loops(w);
            if (loops.Count == 0) throw new KtQty.Fail("Tường " + KtQty.H(w) + " không có đường bao kín.");
            all.AddRange(KtQty.RegionOf(loops));
        }
        foreach (var e in cols.Concat(rooms))
            foreach (var l in e is Circle ci ? new List<double[]> { Enumerable.Range(0, 32).SelectMany(k => new[] { ci.Center.X + ci.Radius * Math.Cos(k * Math.PI / 16), ci.Center.Y + ci.Radius * Math.Sin(k * Math.PI / 16) }).ToArray() }
                                             : KtFloor.Loops(e).Take(1).ToList())
                all.Add(Clipper.MakePath(l));
        // Small gaps between a room outline and the wall face it runs along are closed by growing
        // and shrinking by the same amount.
        var u = Clipper.InflatePaths(Clipper.InflatePaths(Clipper.Union(all, FillRule.NonZero), 5, JoinType.Miter, EndType.Polygon), -5, JoinType.Miter, EndType.Polygon);
        return u.Where(p => Clipper.IsPositive(p) && Math.Abs(Clipper.Area(p)) > 1).Select(p => Clipper.SimplifyPath(p, 0.5)).Where(p => p.Count >= 3)
            .Select(p => p.SelectMany(q => new[] { q.x, q.y }).ToArray()).ToList();
    }

    /// <summary>Biên ngoài cũ nằm trên mặt bằng hiện có: khung của nó chứa ít nhất một tường KT (thay bằng biên mới).</summary>
    public static bool ExtBad(Ctx c, LwPolyline r)
    {
        var b = EntBox(r);
        return b != null && c.Doc.Entities.Any(e => KtModel.IsWall(e) && EntBox(e) is { } w && In(b, (w[0] + w[2]) / 2, (w[1] + w[3]) / 2));
    }

    /// <summary>Dựng biên ngoài (lớp KT-BIEN-NGOAI, không in) cho mỗi vòng ngoài của tầng, ghi tầng, vữa, sơn, cao, cao độ bắt đầu,
    /// dày vữa, cao cửa mặc định, cờ (1 trát, 2 sơn); cạnh đã bỏ qua của biên cũ được giữ.</summary>
    public static List<LwPolyline> ExtMake(Ctx c, List<Entity> walls, List<Entity> cols, List<Entity> rooms, string storey, string plaster, string paint,
        double height, double bas, double thick, short flags, double dh, double sill, double wh, List<Entity> replaced)
    {
        if (!(height > 0)) throw new KtQty.Fail("chiều cao mặt ngoài phải > 0.");
        var loops = Outline(c, walls, cols, rooms);
        if (loops.Count == 0) throw new KtQty.Fail("không dựng được đường bao ngoài của tầng.");
        var oldMids = replaced.SelectMany(Mids).ToList();
        var layer = KtWalls.EnsureLayer(c.Doc, ExtLayer);
        layer.PlotFlag = false;
        var res = new List<LwPolyline>();
        foreach (var l in loops)
        {
            var pl = new LwPolyline { IsClosed = true, Layer = layer };
            for (int i = 0; i + 1 < l.Length; i += 2) pl.Vertices.Add(new LwPolyline.Vertex(new XY(l[i], l[i + 1])));
            var keep = Segments(new[] { l }).Select(Mid).Where(m => oldMids.Any(o => Math.Abs(o[0] - m[0]) < 1 && Math.Abs(o[1] - m[1]) < 1)).ToList();
            PutExt(pl, storey, plaster, paint, new[] { height, bas, thick, dh, sill, wh }, flags, keep);
            res.Add(pl);
        }
        return res;
    }

    static void PutExt(Entity e, string storey, string plaster, string paint, double[] nums, short flags, List<double[]> mids)
    {
        var v = new List<object> { storey ?? "", plaster ?? "", paint ?? "" };
        v.AddRange(nums.Cast<object>());
        v.Add(flags);
        v.AddRange(mids.Select(m => (object)new XYZ(m[0], m[1], 0)));
        Kx.Set(e, ExtApp, v.ToArray());
    }

    static double[] Mid(double[] s) => new[] { (s[0] + s[2]) / 2, (s[1] + s[3]) / 2 };

    /// <summary>Trung điểm các cạnh bỏ qua (không trát / sơn) của một biên ngoài.</summary>
    static List<double[]> Mids(Entity e) => Kx.Values(e, ExtApp).OfType<XYZ>().Select(p => new[] { p.X, p.Y }).ToList();

    static List<double[]> EdgesOf(Entity e) => Segments(e is LwPolyline pl ? new[] { pl.Vertices.SelectMany(v => new[] { v.Location.X, v.Location.Y }).ToArray() } : Array.Empty<double[]>());

    static bool Skipped(double[] seg, List<double[]> mids) { var m = Mid(seg); return mids.Any(o => Math.Abs(o[0] - m[0]) < 1 && Math.Abs(o[1] - m[1]) < 1); }

    /// <summary>Mọi cạnh của các biên ngoài, kèm cờ đang bỏ qua.</summary>
    public static List<Tuple<double[], bool>> ExtMarks(List<Entity> outlines) =>
        outlines.Where(e => e.Document != null).SelectMany(e => { var m = Mids(e); return EdgesOf(e).Select(s => Tuple.Create(s, Skipped(s, m))); }).ToList();

    /// <summary>Cạnh gần (x, y) nhất (trong 2% đường chéo khung biên, ít nhất 300): biên chứa nó và danh sách cạnh bỏ qua mới
    /// sau khi đổi trạng thái cạnh đó; null khi không trúng cạnh nào.</summary>
    public static Tuple<Entity, List<double[]>> ExtToggle(List<Entity> outlines, double x, double y)
    {
        Entity best = null; double[] bs = null; double bd = double.MaxValue;
        foreach (var e in outlines.Where(e => e.Document != null))
        {
            var b = EntBox(e);
            double tol = b == null ? 300 : Math.Max(300, 0.02 * Math.Sqrt((b[2] - b[0]) * (b[2] - b[0]) + (b[3] - b[1]) * (b[3] - b[1])));
            foreach (var s in EdgesOf(e))
            {
                double d = KtQty.Nearest(x, y, new List<double[]> { s });
                if (d <= tol && d < bd) { bd = d; best = e; bs = s; }
            }
        }
        if (best == null) return null;
        var mids = Mids(best);
        var m = Mid(bs);
        int k = mids.FindIndex(o => Math.Abs(o[0] - m[0]) < 1 && Math.Abs(o[1] - m[1]) < 1);
        if (k >= 0) mids.RemoveAt(k); else mids.Add(m);
        return Tuple.Create(best, mids);
    }

    /// <summary>Ghi lại danh sách cạnh bỏ qua của một biên ngoài, giữ nguyên các thông số khác.</summary>
    public static void ExtSetMids(Entity e, List<double[]> mids)
    {
        var v = Kx.Values(e, ExtApp);
        var s = v.OfType<string>().ToList();
        if (s.Count < 3) return;
        PutExt(e, s[0], s[1], s[2], v.OfType<double>().ToArray(), v.OfType<short>().FirstOrDefault(), mids);
    }

    /// <summary>Mặt trát ngoài của một biên: các cạnh không bỏ qua, dải từ cao độ bắt đầu lên hết chiều cao, trừ ô cửa.</summary>
    public static FaceRes ExtFaces(Entity b, List<Door> doors)
    {
        var n = Kx.Values(b, ExtApp).OfType<double>().ToList();
        if (n.Count < 6) return new FaceRes();
        var mids = Mids(b);
        return Faces(EdgesOf(b).Where(s => !Skipped(s, mids)).ToList(), doors, n[1], n[1] + n[0], n[3], n[4], n[5]);
    }

    /// <summary>Khối lượng một biên ngoài (m²): [trát, sơn, má cửa] theo cờ của nó.</summary>
    public static double[] ExtValues(Entity p, List<Door> doors)
    {
        short fl = Kx.Values(p, ExtApp).OfType<short>().FirstOrDefault();
        var f = ExtFaces(p, doors);
        double a = (f.Gross - f.Cut + f.Reveal) / 1e6;
        return new[] { (fl & 1) != 0 ? a : 0, (fl & 2) != 0 ? a : 0, f.Reveal / 1e6 };
    }

    // ------------------------------------------------------------------ bảng tổng hợp
    public static readonly string[] SummaryHeaders = { "STT", "TẦNG", "HẠNG MỤC", "QUY CÁCH", "ĐƠN VỊ", "KHỐI LƯỢNG", "GHI CHÚ" };
    public static readonly double?[] SummaryWidths = { 6, 12, 36, 40, 8, 14, 24 };

    /// <summary>Tổng hợp khối lượng trong phạm vi: mỗi mục của bảng diễn giải (tường, phòng, cửa, mái) thành một dòng theo
    /// tầng; kèm số mục lỗi không tính được.</summary>
    public static Tuple<List<Acc>, int> SummaryData(Ctx c)
    {
        var data = KtDg.All(c);
        var res = new List<Acc>();
        foreach (var s in data.Secs)
        {
            int k = s.Title.IndexOf(" - ", StringComparison.Ordinal);
            string item = k < 0 ? s.Title : s.Title.Substring(0, k), spec = k < 0 ? "" : s.Title.Substring(k + 3);
            var a = res.FirstOrDefault(x => x.Storey == s.Storey && x.Item == item && x.Spec == spec && x.Unit == s.Unit);
            if (a == null) res.Add(a = new Acc { Storey = s.Storey, Item = item, Spec = spec, Unit = s.Unit, Order = s.Order, AuxText = "" });
            a.Qty += s.Lines.Sum(KtDg.Value);
        }
        return Tuple.Create(res.Where(a => Math.Abs(a.Qty) > 1e-9).ToList(), data.Errs.Count);
    }

    /// <summary>Các dòng bảng tổng hợp xếp theo tầng, thứ tự mục, tên mục.</summary>
    public static List<string[]> SummaryCells(List<Acc> acc) => acc
        .OrderBy(a => a.Storey ?? "", StringComparer.Ordinal).ThenBy(a => a.Order).ThenBy(a => a.Item, StringComparer.Ordinal).ThenBy(a => a.Spec, StringComparer.Ordinal)
        .Select((a, i) => new[] { (i + 1).ToString(CI), a.Storey ?? "", a.Item, a.Spec, a.Unit, Num(a.Qty, 2),
            string.IsNullOrEmpty(a.AuxText) ? "" : a.AuxText.Replace("%s", Num(a.Aux, 2)) }).ToList();
}
