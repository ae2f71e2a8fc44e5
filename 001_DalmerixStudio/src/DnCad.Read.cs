using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class DnCad
{
    /// <summary>Các lớp của công cụ Điện nước và màu ACI của chúng.</summary>
    static readonly (string Name, short Aci)[] Layers =
    {
        ("DN-CHU", 7), ("DN-NEN", 8), ("DN-D-THIETBI", 1), ("DN-D-DAY", 1), ("DN-DH-ONG", 4),
        ("DN-N-LANH", 5), ("DN-N-NONG", 6), ("DN-N-XI", 30), ("DN-N-RUA", 3), ("DN-N-MUA", 140), ("DN-N-TRUC", 2),
    };

    /// <summary>Các tầng có vùng mặt bằng (tầng kiến trúc nếu có) đọc thành mô hình Điện nước: phòng theo nhãn phòng (tên, loại, biên),
    /// ô cửa theo khối cửa (hai mép, dày tường, cửa sổ), thiết bị theo khối nội thất / vệ sinh (loại, tâm, hướng lưng, rộng, sâu);
    /// toạ độ bản vẽ, cao độ và cao tầng theo mm. Không có tầng thì danh sách rỗng và lời nhắn.</summary>
    public static List<DnFloor> ReadFloors(DnCtx x, out string msg)
    {
        msg = null;
        var sts = Storeys.Get(KcCad.Load(x.Doc, null)).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
        if (sts.Any(t => t.Arch)) sts = sts.Where(t => t.Arch).ToList();
        var floors = new List<DnFloor>();
        if (sts.Count == 0) { msg = "Chưa có tầng có vùng mặt bằng (TANG) — không đọc được mặt bằng kiến trúc cho điện nước."; return floors; }
        var model = x.Model();
        var cat = FurnCat.Cached();
        for (int i = 0; i < sts.Count; i++)
        {
            var st = sts[i];
            var f = new DnFloor { Index = i, Name = st.Name, Elev = st.Elev * 1000, H = i + 1 < sts.Count ? (sts[i + 1].Elev - st.Elev) * 1000 : 3300,
                X0 = st.X0, Y0 = st.Y0, X1 = st.X1, Y1 = st.Y1, Ox = st.Ox, Oy = st.Oy };
            bool In(double[] b) => b != null && st.Contains((b[0] + b[2]) / 2, (b[1] + b[3]) / 2);
            foreach (var lbl in model.OfType<MText>().Where(t => Kx.Has(t, KtRooms.RoomApp)))
            {
                var b = x.Doc.TryGetCadObject<CadObject>(Kx.Handle(lbl, KtRooms.RoomApp), out var o) ? o as Entity : null;
                var loops = KtFloor.Loops(b);
                if (loops.Count == 0 || !In(KtKl.LoopsBox(loops.Take(1)))) continue;
                var s = Kx.Values(lbl, KtRooms.RoomApp).OfType<string>().ToList();
                string name = s.Count > 1 && s[1].Trim() != "" ? s[1] : s.Count > 0 ? s[0] : "";
                var poly = new List<DnPt>();
                for (int k = 0; k + 1 < loops[0].Length; k += 2) poly.Add(new DnPt(loops[0][k], loops[0][k + 1]));
                f.Rooms.Add(new DnRoom { Name = name, Kind = DnText.RoomKind(name), Poly = poly, LabelBox = MTextBox.Box(lbl) });
            }
            foreach (var ins in model.OfType<Insert>().Where(e => KtQty.DoorP(e) && !Kx.Has(e, "KT_VIEW")))
            {
                var fp = KtEdit.Footprint(ins, 0, out _);
                if (fp == null || !In(new[] { fp[0], fp[1], fp[4], fp[5] })) continue;
                var kd = Kx.Values(ins, "KT_DOOR");
                DnPt A = new((fp[0] + fp[6]) / 2, (fp[1] + fp[7]) / 2), B = new((fp[2] + fp[4]) / 2, (fp[3] + fp[5]) / 2);
                f.Doors.Add(new DnDoor { A = A, B = B, T = Math.Max(1, Math.Sqrt(Math.Pow(fp[6] - fp[0], 2) + Math.Pow(fp[7] - fp[1], 2))),
                    Window = KtModel.Ly(ins) == "KT-CUA-SO" || (kd.Count > 4 && Convert.ToString(kd[4], IC) == "CUA SO"),
                    Name = kd.Count > 0 ? Convert.ToString(kd[0], IC) ?? "" : "" });
            }
            foreach (var ins in model.OfType<Insert>().Where(e => e.Block != null && !KtQty.DoorP(e)))
            {
                string bn = (DynBlock.Definition(ins) ?? ins.Block).Name;
                var row = cat.FirstOrDefault(r => string.Equals(r.Block, bn, StringComparison.OrdinalIgnoreCase));
                string type = DnText.ItemType(bn, Kx.Has(ins, Furnish.App) ? Convert.ToString(Kx.Values(ins, Furnish.App)[0], IC) : row?.Type);
                if (type == "") continue;
                var it = ItemOf(ins, row?.Back ?? 2);
                if (it == null || !st.Contains(it.C.X, it.C.Y)) continue;
                it.Type = type; it.Name = bn;
                f.Items.Add(it);
            }
            f.DropOverlaps();
            f.Link();
            floors.Add(f);
        }
        if (floors.All(f => f.Rooms.Count == 0)) { msg = "Các tầng chưa có nhãn phòng (PHONG) — chưa bố trí được điện nước."; return new List<DnFloor>(); }
        return floors;
    }

    /// <summary>Thiết bị của một khối: tâm khung khối, hướng lưng (back: 0 dưới, 1 phải, 2 trên, 3 trái của khối) đã xoay theo insert,
    /// rộng dọc tường và sâu theo lưng.</summary>
    static DnItem ItemOf(Insert ins, int back)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var e in ins.Block.Entities)
        {
            if (e.IsInvisible || e is TextEntity || e is MText) continue;
            try { var b = e.GetBoundingBox(); if (b.Max.X < b.Min.X) continue; x0 = Math.Min(x0, b.Min.X); y0 = Math.Min(y0, b.Min.Y); x1 = Math.Max(x1, b.Max.X); y1 = Math.Max(y1, b.Max.Y); }
            catch { }
        }
        if (x0 > x1) return null;
        var bp = ins.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
        double c = Math.Cos(ins.Rotation), s = Math.Sin(ins.Rotation);
        DnPt W(double bx, double by, bool dir)
        {
            double lx = (bx - (dir ? 0 : bp.X)) * ins.XScale, ly = (by - (dir ? 0 : bp.Y)) * ins.YScale;
            return new DnPt((dir ? 0 : ins.InsertPoint.X) + lx * c - ly * s, (dir ? 0 : ins.InsertPoint.Y) + lx * s + ly * c);
        }
        double w = (x1 - x0) * Math.Abs(ins.XScale), d = (y1 - y0) * Math.Abs(ins.YScale);
        var bk = back switch { 0 => W(0, -1, true), 1 => W(1, 0, true), 3 => W(-1, 0, true), _ => W(0, 1, true) };
        return new DnItem { C = W((x0 + x1) / 2, (y0 + y1) / 2, false), Back = bk * (1 / Math.Max(1e-12, bk.Len)),
            W = back % 2 != 0 ? d : w, D = back % 2 != 0 ? w : d };
    }

    /// <summary>Ký hiệu một thiết bị / trục: khối "DN_" + mã (vòng tròn ghi mã, dựng khi chưa có) chèn tại p, xoay rot (radian), tỉ lệ S.</summary>
    public static Insert Sym(DnCtx x, string code, DnPt p, double rot, double S, string ly)
    {
        string name = "DN_" + code;
        if (!x.Doc.BlockRecords.TryGetValue(name, out var b))
        {
            b = new ACadSharp.Tables.BlockRecord(name);
            var lay0 = L(x.Doc, "0");
            b.Entities.Add(new Circle { Center = XYZ.Zero, Radius = 1.5, Layer = lay0, Color = Color.ByBlock });
            string tag = code.Length <= 3 ? code : code.Substring(0, 3);
            b.Entities.Add(new TextEntity { Value = tag, Height = 1, InsertPoint = XYZ.Zero, AlignmentPoint = XYZ.Zero, Layer = lay0, Color = Color.ByBlock,
                HorizontalAlignment = TextHorizontalAlignment.Center, VerticalAlignment = TextVerticalAlignmentType.Middle });
            x.Doc.BlockRecords.Add(b);
        }
        return x.Add(new Insert(b) { InsertPoint = new XYZ(p.X, p.Y, 0), Rotation = rot, XScale = S, YScale = S, ZScale = S, Layer = L(x.Doc, ly) });
    }

    /// <summary>Chuẩn bị vẽ Điện nước: các lớp của công cụ có sẵn với màu của chúng (lớp đã có giữ màu người dùng đặt); sheets: cả lớp khung sơ đồ.</summary>
    public static void Prepare(DnCtx x, bool sheets)
    {
        foreach (var (n, aci) in Layers)
            if (!x.Doc.Layers.TryGetValue(n, out _)) L(x.Doc, n).Color = new Color(aci);
        if (sheets && !x.Doc.Layers.TryGetValue("DN-KHUNG", out _)) L(x.Doc, "DN-KHUNG").Color = new Color(7);
    }

    /// <summary>Làm mờ nền cho tờ điện nước: mọi lớp không thuộc công cụ (trừ 0, Defpoints) sang màu xám 8, một bước Hoàn tác.</summary>
    public static void FadeLayers(CadEditor ed)
    {
        var ls = ed.Doc.Layers.Where(l => !l.Name.StartsWith("DN-", StringComparison.OrdinalIgnoreCase) && l.Name != "0"
            && !string.Equals(l.Name, "Defpoints", StringComparison.OrdinalIgnoreCase)).ToList();
        var old = ls.Select(l => l.Color).ToList();
        ed.RunFn("Làm mờ nền điện nước", () => { foreach (var l in ls) l.Color = new Color(8); }, () => { for (int i = 0; i < ls.Count; i++) ls[i].Color = old[i]; });
    }
}
