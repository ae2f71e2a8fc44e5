using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>Bộ bản vẽ triển khai kèm mặt bằng tự động (MBTD): các nét dựng chung cho tờ chi tiết, chú thích và ghi chú.</summary>
    public static partial class KtMbtdSets
    {
        /// <summary>Khung bảng ghi chú vừa vẽ [x0, y0, x1, y1] (null khi chưa vẽ); tờ chú thích đặt cạnh phải nó.</summary>
        public static double[] LastNotesBox;

        /// <summary>Chữ một dòng theo kiểu chữ của bản vẽ; <paramref name="center"/> = căn giữa tại điểm đặt.</summary>
        public static TextEntity Text(CadDocument doc, double x, double y, string s, double h, string layer, bool center)
        {
            var t = new TextEntity { Value = s ?? "", Height = h, InsertPoint = new XYZ(x, y, 0), Layer = KtWalls.EnsureLayer(doc, layer) };
            var st = KtCallout.Style(doc);
            if (st != null) t.Style = st;
            if (center) { t.HorizontalAlignment = TextHorizontalAlignment.Center; t.AlignmentPoint = t.InsertPoint; }
            return t;
        }

        /// <summary>Tên hình / tên phòng (chữ nhiều dòng có định dạng), tâm tại (x, y), xoay <paramref name="rot"/> (rad).</summary>
        public static MText TitleText(CadDocument doc, double x, double y, string s, double h, double rot)
        {
            var t = new MText { Value = s ?? "", Height = h, InsertPoint = new XYZ(x, y, 0), Rotation = rot,
                AttachmentPoint = AttachmentPointType.MiddleCenter, Layer = KtWalls.EnsureLayer(doc, "KT-TENHINH") };
            var st = KtCallout.Style(doc);
            if (st != null) t.Style = st;
            return t;
        }

        /// <summary>Hatch kẻ song song cách <paramref name="gap"/> (đôi = kẻ ô vuông), góc <paramref name="ang"/> (rad), trong một vòng điểm.</summary>
        public static Hatch UserHatch(CadDocument doc, List<double[]> loop, double gap, bool dbl, double ang)
        {
            var h = new Hatch { IsAssociative = false, Layer = KtWalls.EnsureLayer(doc, "KT-HATCH"), IsSolid = false, IsDouble = dbl };
            var p = new HatchPattern("_USER");
            foreach (var a in dbl ? new[] { ang, ang + Math.PI / 2 } : new[] { ang })
                p.Lines.Add(new HatchPattern.Line { Angle = a, BasePoint = new XY(0, 0), Offset = new XY(-Math.Sin(a) * gap, Math.Cos(a) * gap) });
            h.Pattern = p; h.PatternType = HatchPatternType.UserDefined;
            h.PatternAngle = ang; h.PatternScale = gap;
            var bp = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
            var pl = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var q in loop) pl.Vertices.Add(new XYZ(q[0], q[1], 0));
            bp.Edges.Add(pl);
            h.Paths.Add(bp);
            return h;
        }

        /// <summary>Kích thước thẳng từ a tới b, đường kích thước qua <paramref name="loc"/>, góc <paramref name="rot"/>, kiểu <paramref name="st"/>;
        /// null khi không dựng được.</summary>
        public static DimensionLinear Dim(CadDocument doc, double[] a, double[] b, double[] loc, double rot, DimensionStyle st)
        {
            var d = KtDims.Linear(new XYZ(a[0], a[1], 0), new XYZ(b[0], b[1], 0), loc[0], loc[1], rot);
            d.Style = st ?? KtDims.Current(doc); d.Layer = KtWalls.EnsureLayer(doc, "KT-DIM"); d.AttachmentPoint = AttachmentPointType.MiddleCenter;
            d.LineSpacingFactor = 1; d.LineSpacingStyle = LineSpacingStyleType.AtLeast;
            return DimGen.Prepare(d, doc) == null ? d : null;
        }

        /// <summary>Ô cao độ sàn hoàn thiện (m) dưới khung tên phòng <paramref name="box"/>: khung chữ nhật quanh chữ cao độ.</summary>
        public static List<Entity> LvTag(CadDocument doc, double S, double[] box, double z, double h)
        {
            double cx = (box[0] + box[2]) / 2, ty = Math.Min(box[1], box[3]) - 0.6 * h - 0.5 * S;
            string s = TorvoLia.Dwg.FmtElev(z / 1000);
            double w = KtCallout.TW(doc, s, h) + S, hh = h + S;
            var lay = KtWalls.EnsureLayer(doc, "KT-GHICHU");
            var fr = new LwPolyline { IsClosed = true, Layer = lay };
            foreach (var (u, v) in new[] { (-w / 2, -hh / 2), (w / 2, -hh / 2), (w / 2, hh / 2), (-w / 2, hh / 2) })
                fr.Vertices.Add(new LwPolyline.Vertex(new XY(cx + u, ty + v)));
            var t = Text(doc, cx, ty - h / 2, s, h, "KT-GHICHU", true);
            return new List<Entity> { fr, t };
        }

        /// <summary>Vùng mặt bằng [x0, y0, x1, y1] của tầng thứ <paramref name="index"/> (theo cao độ, từ 0) trong danh sách tầng có vùng
        /// (null = tầng của dự án đang mở); null khi không có.</summary>
        public static double[] RegionOf(int index, IList<TorvoLia.Storey> storeys)
        {
            var sts = (storeys ?? TorvoLia.Storeys.Get(TorvoLia.Ctx.Prj)).Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
            if (index < 0 || index >= sts.Count) return null;
            var s = sts[index];
            return new[] { s.X0, s.Y0, s.X1, s.Y1 };
        }

        /// <summary>Đáy thấp nhất của hình vẽ có khung nằm trong dải x [x0, x1]; null khi không có gì.</summary>
        public static double? Bottom(CadEditor ed, double x0, double x1)
        {
            double? lo = null;
            foreach (var e in ed.Doc.Entities)
            {
                var b = KtModel.Box(e) ?? ScriptCmds.EntBoxOf(e);
                if (b == null || b[0] < x0 || b[2] > x1) continue;
                if (lo == null || b[1] < lo) lo = b[1];
            }
            return lo;
        }
        /// <summary>Thông số mặt cắt đã nhớ trong giao diện («mcat_*»): sàn dày, cốt sân, có vẽ trần và cao trần mặc định (mm).</summary>
        public sealed class Mcv { public double Slab = 120, Ground = -450, CeilH = 2700; public bool Ceil = true; }

        public static Mcv ReadMcv()
        {
            var m = new Mcv();
            double N(string k, double d)
            {
                string v = null;
                try { v = TorvoLia.UiMem.Get("mcat_" + k); } catch { }
                return double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : d;
            }
            m.Slab = N("slab", m.Slab); m.Ground = N("ground", m.Ground); m.CeilH = N("ceilh", m.CeilH); m.Ceil = N("ceil", 1) != 0;
            return m;
        }

        /// <summary>Hoàn thiện theo phòng: cao trần riêng (KT_CEIL) và vật liệu lát sàn (KT_FLOOR), theo handle biên phòng.</summary>
        public sealed class RoomFin
        {
            public Dictionary<ulong, double> Ceil = new();
            public Dictionary<ulong, string> Floor = new();

            public static RoomFin Read(CadDocument doc)
            {
                var f = new RoomFin();
                foreach (var e in doc.Entities)
                {
                    if (Kx.Has(e, "KT_CEIL"))
                    {
                        ulong rh = Kx.Handle(e, "KT_CEIL");
                        var v = Kx.Values(e, "KT_CEIL").OfType<double>().ToList();
                        if (rh != 0 && v.Count > 0) f.Ceil[rh] = v[0];
                    }
                    if (e is Hatch && Kx.Has(e, "KT_FLOOR"))
                    {
                        ulong rh = Kx.Handle(e, "KT_FLOOR");
                        var v = Kx.Values(e, "KT_FLOOR").OfType<string>().ToList();
                        if (rh != 0 && v.Count > 0 && !f.Floor.ContainsKey(rh)) f.Floor[rh] = v[0];
                    }
                }
                return f;
            }
        }

        /// <summary>Cao trần của phòng: trần riêng của phòng, không có thì cao trần mặc định khi vẽ trần, không cao quá đáy sàn trên
        /// (chiều cao tầng <paramref name="floorH"/> trừ sàn dày); null khi không có trần.</summary>
        public static double? CeilZ(Entity room, RoomFin fin, double floorH, Mcv m)
        {
            double? z = room != null && fin.Ceil.TryGetValue(room.Handle, out var own) ? own : m.Ceil && m.CeilH > 0 ? m.CeilH : null;
            return z != null && floorH > m.Slab ? Math.Min(z.Value, floorH - m.Slab) : z;
        }
    }
}
