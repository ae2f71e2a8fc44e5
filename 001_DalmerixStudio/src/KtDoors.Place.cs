using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>Đặt cửa đi / cửa sổ vào tường KT: tìm tường và mép bấm, tạo nguồn tường (KT_SOURCE),
    /// chèn khối, cắt ô mở (KT_HOST → KtEdit) và giữ nhãn mã cửa.</summary>
    public static partial class KtDoors
    {
        /// <summary>Mép tường bấm: gốc và góc của cạnh, dài cạnh, vị trí bấm dọc cạnh, dày tường tại đó,
        /// YSign = phía thân tường so với pháp tuyến trái của cạnh.</summary>
        public sealed class WallHit
        {
            public double OrgX, OrgY, A, Len, PickX, Depth;
            public int YSign;
        }

        // ---- tường ----

        /// <summary>Nguồn (REGION nguyên, KT_SOURCE) của tường, hatch / lớp vữa của nó, hay cửa gắn vào nó; null nếu chưa có.</summary>
        public static Entity SourceOf(CadDocument doc, Entity e)
        {
            if (e == null) return null;
            if (KtModel.IsSource(e)) return e;
            Entity By(ulong h) => h != 0 && doc.TryGetCadObject(h, out CadObject o) ? o as Entity : null;
            var owner = By(Kx.Handle(e, "KT_OWNER")) ?? By(Kx.Handle(e, "KT_FINISH_OWNER"));
            if (owner != null && !ReferenceEquals(owner, e)) e = owner;
            var src = By(Kx.Handle(e, "KT_HOSTW")) ?? (e is Insert ? By(Kx.Handle(e, "KT_HOST")) : null);
            return src != null && KtModel.IsSource(src) ? src : null;
        }

        static Entity WallOf(CadDocument doc, Entity e)
        {
            if (KtModel.IsWall(e)) return e;
            foreach (var app in new[] { "KT_OWNER", "KT_FINISH_OWNER" })
            {
                ulong h = Kx.Handle(e, app);
                if (h != 0 && doc.TryGetCadObject(h, out CadObject o) && o is Entity w && KtModel.IsWall(w)) return w;
            }
            return null;
        }

        static bool InLoops(List<double[]> loops, double x, double y)
        {
            bool ins = false;
            foreach (var l in loops) if (KtWalls.Inside(l, x, y)) ins = !ins;
            return ins;
        }

        static double SegDist(double ax, double ay, double bx, double by, double x, double y, out double t)
        {
            double dx = bx - ax, dy = by - ay, L2 = dx * dx + dy * dy;
            t = L2 < 1e-18 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / L2, 0, 1);
            double ex = ax + t * dx - x, ey = ay + t * dy - y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>Tường KT gần điểm nhất trong bán kính r (điểm trong tường = khoảng cách 0); hatch hay vữa của tường dẫn về tường.</summary>
        public static Entity WallAt(CadDocument doc, IEnumerable<Entity> cand, double x, double y, double r)
        {
            Entity best = null; double bd = double.MaxValue;
            var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            foreach (var e in cand)
            {
                var w = e == null ? null : WallOf(doc, e);
                if (w == null || !seen.Add(w)) continue;
                var loops = KtEdit.Loops(SourceOf(doc, w) ?? w);   // an opening's gap is still inside its wall
                double d = InLoops(loops, x, y) ? 0 : double.MaxValue;
                if (d > 0)
                    foreach (var l in loops)
                        for (int i = 0, n = l.Length / 2; i < n; i++)
                        {
                            int j = (i + 1) % n;
                            d = Math.Min(d, SegDist(l[2 * i], l[2 * i + 1], l[2 * j], l[2 * j + 1], x, y, out _));
                        }
                if (d <= r && d < bd) { bd = d; best = w; }
            }
            return best;
        }

        /// <summary>Đọc mép tường gần điểm bấm trên đường bao nguyên (nguồn nếu có): cạnh, vị trí, dày tường đo vuông góc.</summary>
        public static WallHit WallPick(CadDocument doc, Entity wall, double x, double y, out string err)
        {
            err = null;
            var loops = wall == null ? new List<double[]>() : KtEdit.Loops(SourceOf(doc, wall) ?? wall);
            if (loops.Count == 0) { err = "Tường không có đường bao"; return null; }
            double bd = double.MaxValue, bt = 0; double[] bl = null; int bi = 0;
            foreach (var l in loops)
                for (int i = 0, n = l.Length / 2; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double d = SegDist(l[2 * i], l[2 * i + 1], l[2 * j], l[2 * j + 1], x, y, out double t);
                    if (d < bd) { bd = d; bt = t; bl = l; bi = i; }
                }
            int m = bl.Length / 2, k = (bi + 1) % m;
            double ox = bl[2 * bi], oy = bl[2 * bi + 1], ex = bl[2 * k] - ox, ey = bl[2 * k + 1] - oy;
            double len = Math.Sqrt(ex * ex + ey * ey);
            if (len < 1e-6) { err = "Cạnh tường suy biến"; return null; }
            double ux = ex / len, uy = ey / len, nx = -uy, ny = ux, px = ox + ex * bt, py = oy + ey * bt;
            // Thân tường nằm về phía pháp tuyến trái (+1) hay phải (−1) của cạnh.
            int sg = InLoops(loops, px + nx * 0.5, py + ny * 0.5) ? 1 : InLoops(loops, px - nx * 0.5, py - ny * 0.5) ? -1 : 0;
            if (sg == 0) { err = "Không xác định được phía thân tường"; return null; }
            // Dày tường: từ điểm trên mép theo pháp tuyến vào thân tới cạnh gần nhất.
            double depth = double.MaxValue;
            foreach (var l in loops)
                for (int i = 0, n = l.Length / 2; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double ax = l[2 * i], ay = l[2 * i + 1], dx = l[2 * j] - ax, dy = l[2 * j + 1] - ay;
                    double rx = sg * nx, ry = sg * ny, den = rx * dy - ry * dx;
                    if (Math.Abs(den) < 1e-12) continue;
                    double s = ((ax - px) * dy - (ay - py) * dx) / den, u = ((ax - px) * ry - (ay - py) * rx) / den;
                    if (s > 1e-6 && u >= -1e-9 && u <= 1 + 1e-9) depth = Math.Min(depth, s);
                }
            if (depth == double.MaxValue) { err = "Không đo được bề dày tường"; return null; }
            return new WallHit { OrgX = ox, OrgY = oy, A = Math.Atan2(uy, ux), Len = len, PickX = bt * len, Depth = depth, YSign = sg };
        }

        static readonly string[] HatchNames = { "NONE", "KT-GACH", "KT-BT", "KT-BTCT", "KT-DA", "KT-CHUNG", "SOLID" };

        /// <summary>Đọc lại vật liệu / khoảng / góc từ hatch tường do KtWalls.MakeHatch tạo; false nếu hatch không theo mẫu.</summary>
        public static bool Recover(CadDocument doc, Hatch h, out int mat, out double gap, out double ang)
        {
            mat = 0; gap = 0; ang = 0;
            if (h?.Pattern == null) return false;
            if (h.IsSolid || string.Equals(h.Pattern.Name, "SOLID", StringComparison.OrdinalIgnoreCase))
            { mat = 6; gap = KtWalls.DefaultGap(doc); ang = Math.PI / 4; return true; }
            mat = Array.FindIndex(HatchNames, n => string.Equals(n, h.Pattern.Name, StringComparison.OrdinalIgnoreCase));
            if (mat <= 0 || h.Pattern.Lines.Count == 0) { mat = 0; return false; }
            var l0 = h.Pattern.Lines[0];
            double off = Math.Sqrt(l0.Offset.X * l0.Offset.X + l0.Offset.Y * l0.Offset.Y);
            if (mat == 2)
            {
                // Hàng đầu của AR-CONC: góc 50° sau khi xoay ang − π/4, khoảng theo hệ số gap/50.
                ang = l0.Angle - 50 * Math.PI / 180 + Math.PI / 4;
                gap = 50 * off / Math.Sqrt(104.896 * 104.896 + 149.807 * 149.807);
            }
            else { ang = l0.Angle; gap = off; }
            return gap > 0;
        }

        static Region RegionOf(List<double[]> loops, Layer layer)
        {
            var f = new AcisWriter.Face();
            foreach (var l in loops.OrderByDescending(l => Math.Abs(KtWalls.Area(l)))) f.Loops.Add(l);
            var d = AcisWriter.Region(new[] { f });
            return d == null ? null : new Region { AcisData = d, Layer = layer };
        }

        /// <summary>Nguồn của tường, tạo nếu chưa có: REGION nguyên trên KT-LINK-NOPLOT mang XDATA của tường và
        /// KT_SOURCE {vật liệu, khoảng, góc} (theo <paramref name="hatch"/>, hatch cũ hoặc KT_QTY); lớp vữa có nền KT_FINISH_BASE.</summary>
        public static Entity Source(CadEditor ed, Entity wall, out string msg, double[] hatch = null)
        {
            msg = null;
            var doc = ed.Doc;
            if (wall != null && KtModel.IsSource(wall)) return wall;
            var have = SourceOf(doc, wall); if (have != null) return have;
            if (wall == null || !KtModel.IsWall(wall)) { msg = "Không phải tường KT (KT-TUONG / lõi KT-HATCH)"; return null; }
            var loops = KtEdit.Loops(wall);
            var ly = KtWalls.EnsureLayer(doc, "KT-LINK-NOPLOT");
            var src = loops.Count == 0 ? null : RegionOf(loops, ly);
            if (src == null) { msg = "Không tạo được nguồn tường (đường bao hỏng)"; return null; }
            var m = KtModel.Build(doc);
            int mat; double gap, ang;
            if (hatch != null && hatch.Length >= 3) { mat = (int)hatch[0]; gap = hatch[1]; ang = hatch[2]; }
            else if (!(m.RefsTo(wall, "KT_OWNER").OfType<Hatch>().FirstOrDefault() is { } oh && Recover(doc, oh, out mat, out gap, out ang)))
            {
                var q = Kx.Values(wall, "KT_QTY");
                mat = (q.Count >= 4 ? Convert.ToString(q[3]) : "") switch { "GACH" => 1, "BT" => 2, "BTCT" => 3, "DA" => 4, _ => 0 };
                gap = KtWalls.DefaultGap(doc); ang = Math.PI / 4;
            }
            foreach (var x in wall.ExtendedData)
                if (x.Key.Name != "KT_HOSTW") src.ExtendedData.Add(x.Key.Name, new ExtendedData(x.Value.Records));
            Kx.Set(src, "KT_SOURCE", (short)mat, gap, ang);
            ed.AddEntities(new List<Entity> { src }, "Nguồn tường");
            ed.EditProps(new[] { wall }, w => Kx.Set(w, "KT_HOSTW", src.Handle), "Liên kết nguồn tường");
            foreach (var fin in m.RefsTo(wall, "KT_FINISH_OWNER").ToList())
            {
                var fl = KtEdit.Loops(fin);
                var fb = fl.Count == 0 ? null : RegionOf(fl, ly);
                if (fb == null) continue;
                Kx.Set(fb, "KT_FINISH_BASE", src.Handle, Kx.Values(fin, "KT_PLASTER").OfType<double>().FirstOrDefault());
                foreach (var app in new[] { "KT_FINISH_MAT", "LORLEFEN_MAT" })
                    if (Kx.Get(fin, app) is { } xd) fb.ExtendedData.Add(app, new ExtendedData(xd.Records));
                ed.AddEntities(new List<Entity> { fb }, "Nền lớp vữa");
            }
            return src;
        }

        // ---- mã cửa ----

        /// <summary>Mã cửa: "AUTO" dùng lại mã của cửa cùng rộng, cao, vật liệu, loại (sai 1mm) hoặc cấp Dn / Sn nhỏ nhất chưa dùng;
        /// mã gõ tay bị từ chối nếu đã thuộc cửa khác khác số liệu.</summary>
        public static string Code(CadDocument doc, string code, double w, double h, string mat, string kind, out string err)
        {
            err = null;
            code = (code ?? "").Trim().ToUpperInvariant();
            bool auto = code.Length == 0 || code == "AUTO";
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in doc.Entities.OfType<Insert>())
            {
                var v = Kx.Values(x, "KT_DOOR");
                if (v.Count < 5) continue;
                string c = Convert.ToString(v[0], CI) ?? "";
                bool same = Math.Abs(Convert.ToDouble(v[1], CI) - w) <= 1 && Math.Abs(Convert.ToDouble(v[2], CI) - h) <= 1
                    && Convert.ToString(v[3], CI) == mat && Convert.ToString(v[4], CI) == kind;
                if (auto && same) return c;
                if (!auto && c == code && !same) { err = "Mã cửa " + code + " đã dùng cho cửa khác (" + v[4] + " " + v[1] + "×" + v[2] + " " + v[3] + ")"; return null; }
                used.Add(c);
            }
            if (!auto) return code;
            string pre = kind == "CUA SO" ? "S" : "D";
            int k = 1; while (used.Contains(pre + k)) k++;
            return pre + k;
        }

        // ---- khối cửa ----

        /// <summary>Chép định nghĩa block (cả block lồng) từ bản vẽ thư viện sang bản vẽ đang sửa; có sẵn cùng tên thì dùng lại.</summary>
        static BlockRecord ImportBlock(CadEditor ed, BlockRecord def, string name)
        {
            var doc = ed.Doc;
            if (ReferenceEquals(def.Document, doc)) return def;
            if (doc.BlockRecords.TryGetValue(name, out var have)) return have;
            // A dynamic definition comes over with its parameters and actions.
            if (DynDef.Of(def) != null && DynImport.Def(doc, def, out _) is { } dyn) return dyn;
            var rec = new BlockRecord(name);
            if (def.BlockEntity != null && rec.BlockEntity != null) rec.BlockEntity.BasePoint = def.BlockEntity.BasePoint;
            foreach (var e in def.Entities)
            {
                var c = (Entity)e.Clone();
                c.Layer = KtWalls.EnsureLayer(doc, e.Layer?.Name ?? "0");
                if (c is Insert ci && e is Insert ei && ei.Block != null) DynBlock.InsBlock.SetValue(ci, ImportBlock(ed, ei.Block, LocalName(ei.Block)));
                rec.Entities.Add(c);
            }
            ed.RunFn("Tạo block " + name, () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(rec); }, () => { });
            return rec;
        }

        /// <summary>Tên block trong bản vẽ nhận: block ẩn danh (*U…) lấy tên định nghĩa động kèm số.</summary>
        static string LocalName(BlockRecord b) => b.Name.StartsWith("*") ? "LORLEFEN_" + b.Name.TrimStart('*') + "_" + b.Handle.ToString("X") : b.Name;

        /// <summary>Đặt một mẫu đồ đạc tại (x, y) góc rot, giữ tỉ lệ và lớp của mẫu.</summary>
        public static string PlaceBlock(CadEditor ed, DoorSample s, double x, double y, double rot, out Insert made)
        {
            made = null;
            if (s?.Def == null) return "Chưa chọn mẫu";
            ed.Begin("Chèn " + s.Name);
            try
            {
                var ins = CadEditor.InsertOf(ImportBlock(ed, s.Def, LocalName(s.Def)));
                ins.InsertPoint = new XYZ(x, y, 0); ins.Rotation = rot;
                if (s.Ins != null) { ins.XScale = s.Ins.XScale; ins.YScale = s.Ins.YScale; ins.ZScale = s.Ins.ZScale; }
                ins.Layer = KtWalls.EnsureLayer(ed.Doc, s.Ins?.Layer?.Name ?? "KT-NOITHAT");
                ed.AddEntities(new List<Entity> { ins }, "Chèn " + s.Name);
                made = ins;
                return null;
            }
            finally { ed.End(); }
        }

        /// <summary>Đo khối cửa (đơn vị block, gốc = điểm gốc block): {đầu ô mở x0, rộng, dày khung, tâm bề dày y, phía cánh mở ±1}.
        /// Bản lề nằm trên tâm cung cánh; phía mở là phía của cung; dày khung là phần hình phía bên kia; null nếu không có cung.</summary>
        public static double[] Measure(Insert d, out string err)
        {
            err = null;
            var blk = d?.Block;
            if (blk == null) { err = "Không có block"; return null; }
            var bp = blk.BlockEntity?.BasePoint ?? XYZ.Zero;
            var arcs = blk.Entities.OfType<Arc>().Where(a => !a.IsInvisible).OrderByDescending(a => a.Radius).ToList();
            if (arcs.Count == 0) { err = "Block không có cung cánh cửa"; return null; }
            var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (var e in blk.Entities) if (!e.IsInvisible) foreach (var p in Pts(e, 0)) Grow(b, p.X - bp.X, p.Y - bp.Y);
            var a0 = arcs[0];
            double sw = a0.EndAngle - a0.StartAngle; if (sw <= 0) sw += 2 * Math.PI;
            double hy = a0.Center.Y - bp.Y, my = hy + a0.Radius * Math.Sin(a0.StartAngle + sw / 2);
            double side = my >= hy ? 1 : -1;
            double depth = side > 0 ? hy - b[1] : b[3] - hy;
            if (depth < 1) { err = "Block không có khung dày ô mở"; return null; }
            return new[] { b[0], b[2] - b[0], depth, hy - side * depth / 2, side };
        }

        /// <summary>Ghi dấu chân ô mở đo được (KT_OPENING, KT_FOOT) và đánh dấu tự động (KT_AUTOFOOT).</summary>
        public static void AutoTag(Insert d, double[] m)
        {
            Kx.Set(d, "KT_OPENING", m[0], m[1], m[2]);
            Kx.Set(d, "KT_FOOT", 0.0, m[3], 0.0);
            Kx.Set(d, "KT_AUTOFOOT", (short)1);
        }

        static DynBlock.Prop DynProp(Insert ins, string name)
        {
            try { return DynBlock.Props(ins).FirstOrDefault(p => p.Kind == DynBlock.PropKind.Linear && Norm(p.Name) == name); }
            catch { return null; }
        }

        /// <summary>Đặt cửa mẫu <paramref name="s"/> vào tường tại mép bấm: tâm ô mở theo o.Mode (0 tại điểm bấm, 1 cách đầu đoạn o.Dist,
        /// 2 giữa đoạn), cánh mở về phía mép bấm, rộng / dày theo tham số động hoặc tỉ lệ X, ghi KT_OPENING, KT_FOOT, KT_DOOR,
        /// KT_QTY, KT_HOST rồi cắt lại tường và ghi nhãn. null = OK.</summary>
        public static string Place(CadEditor ed, DoorSample s, DoorOpts o, Entity wall, double px, double py, out Insert made)
        {
            made = null;
            var doc = ed.Doc;
            if (s?.Def == null) return "Chưa chọn mẫu cửa";
            o ??= DoorOpts.For(s.Family);
            var hit = WallPick(doc, wall, px, py, out var err); if (hit == null) return err;
            bool win = o.Family == 2;
            double t = o.Thick > 0 ? o.Thick : Math.Max(10, 10 * Math.Floor(hit.Depth / 10 + 0.5));
            string kind = win ? "CUA SO" : "CUA DI", mat = string.IsNullOrEmpty(o.Material) ? (win ? "NHOM KINH" : "GO") : o.Material;
            ed.Begin("Đặt " + s.Name);
            try
            {
                var ins = CadEditor.InsertOf(ImportBlock(ed, s.Def, LocalName(s.Def)));
                ins.Layer = KtWalls.EnsureLayer(doc, win ? "KT-CUA-SO" : "KT-CUA-DI");
                ed.AddEntities(new List<Entity> { ins }, "Đặt " + s.Name);
                var m0 = Measure(ins, out err) ?? BoxMeasure(ins);
                if (m0 == null) { ed.Delete(new[] { ins }); return err; }
                double w = o.Width > 0 ? o.Width : Math.Round(m0[1]);
                double off = o.Mode == 2 ? hit.Len / 2 : o.Mode == 1 ? (hit.PickX <= hit.Len / 2 ? o.Dist + w / 2 : hit.Len - o.Dist - w / 2) : hit.PickX;
                if (w < 1 || off - w / 2 < -0.5 || off + w / 2 > hit.Len + 0.5)
                { ed.Delete(new[] { ins }); return "Cửa vượt đầu đoạn / góc tường (đoạn dài " + Math.Round(hit.Len).ToString(CI) + "). Chọn vị trí khác hoặc giảm bề rộng."; }
                string code = Code(doc, o.Code, Math.Round(w), o.Height, mat, kind, out err);
                if (code == null) { ed.Delete(new[] { ins }); return err; }
                // Khối động: đặt bề rộng / bề dày khe qua tham số; khối thường: kéo giãn theo X.
                var pw = DynProp(ins, "CHIEU RONG"); var pt = DynProp(ins, "DAY TUONG");
                if (pw != null || pt != null)
                {
                    var v = DynBlock.Values(ins).Clone();
                    if (pw != null) v.Lin[pw.Id] = w;
                    if (pt != null) v.Lin[pt.Id] = t;
                    var de = DynBlock.Apply(ed, ins, v, "Kích thước cửa"); if (de != null) return de;
                }
                var m = Measure(ins, out _) ?? BoxMeasure(ins) ?? m0;
                double q = pw != null ? 1 : w / m[1], sy = -hit.YSign * m[4];
                double a = hit.A, cos = Math.Cos(a), sin = Math.Sin(a);
                // Tâm ô mở trên trục tường; điểm (x0 + rộng/2, tâm bề dày) của khối đặt vào đó.
                double cx = hit.OrgX + cos * off - sin * (hit.YSign * hit.Depth / 2), cy = hit.OrgY + sin * off + cos * (hit.YSign * hit.Depth / 2);
                double bx = q * (m[0] + m[1] / 2), by = sy * m[3];
                ed.EditProps(new[] { ins }, e =>
                {
                    var d = (Insert)e;
                    d.XScale = q; d.YScale = sy; d.Rotation = a;
                    d.InsertPoint = new XYZ(cx - (bx * cos - by * sin), cy - (bx * sin + by * cos), 0);
                    Kx.Set(d, "KT_OPENING", m[0], m[1], t);
                    Kx.Set(d, "KT_FOOT", 0.0, m[3], 0.0);
                    Kx.Set(d, "KT_AUTOFOOT", (short)1);
                    if (pw != null) Kx.Set(d, "KT_DYNWIDTH", pw.Name);
                    Kx.Set(d, "KT_DOOR", code, Math.Round(w), o.Height, mat, kind);
                    Kx.Set(d, "KT_QTY", "D", code, o.Floor ?? "", mat, o.Height, o.Sill);
                }, "Dữ liệu cửa");
                var src = Source(ed, wall, out err); if (src == null) return err;
                ed.EditProps(new[] { ins }, e => Kx.Set(e, "KT_HOST", src.Handle), "Gán tường");
                KtEdit.RebuildHosts(ed, new[] { src.Handle });
                LabelSync(ed, ins, o.Label);
                made = ins;
                return null;
            }
            finally { ed.End(); }
        }

        /// <summary>Khối không có cung: ô mở = khung bao theo X, tâm bề dày = giữa khung theo Y, mở về +Y.</summary>
        static double[] BoxMeasure(Insert ins)
        {
            var blk = ins.Block; var bp = blk?.BlockEntity?.BasePoint ?? XYZ.Zero;
            if (blk == null) return null;
            var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            foreach (var e in blk.Entities) if (!e.IsInvisible) foreach (var p in Pts(e, 0)) Grow(b, p.X - bp.X, p.Y - bp.Y);
            return b[0] < b[2] ? new[] { b[0], b[2] - b[0], Math.Max(1, b[3] - b[1]), (b[1] + b[3]) / 2, 1 } : null;
        }

        /// <summary>Lật cửa đã đặt: bản lề (<paramref name="hinge"/>) đối xứng theo X, hướng mở đối xứng theo Y; ô mở giữ nguyên chỗ.</summary>
        public static string Flip(CadEditor ed, Insert d, bool hinge)
        {
            var ko = Kx.Values(d, "KT_OPENING").OfType<double>().ToList();
            var kf = Kx.Values(d, "KT_FOOT").OfType<double>().ToList();
            if (ko.Count != 3) return "Cửa thiếu KT_OPENING";
            double cos = Math.Cos(d.Rotation), sin = Math.Sin(d.Rotation);
            double fy = kf.Count > 1 ? kf[1] : 0, w = KtEdit.DynWidth(d) is var dw && dw > 0 ? dw : ko[1];
            // Dời điểm chèn để vùng x0..x0+w (hoặc trục fy) của khối lật rơi đúng chỗ cũ.
            double sx = hinge ? d.XScale * (2 * ko[0] + w) : 0, sy = hinge ? 0 : d.YScale * 2 * fy;
            ed.Begin(hinge ? "Lật bản lề cửa" : "Lật hướng mở cửa");
            try
            {
                ed.EditProps(new[] { d }, e =>
                {
                    var i = (Insert)e;
                    i.InsertPoint = new XYZ(i.InsertPoint.X + sx * cos - sy * sin, i.InsertPoint.Y + sx * sin + sy * cos, i.InsertPoint.Z);
                    // A hinge flip mirrors along the wall as a half turn with the Y scale negated.
                    if (hinge) i.Rotation = (i.Rotation + Math.PI) % (2 * Math.PI);
                    i.YScale = -i.YScale;
                }, hinge ? "Lật bản lề cửa" : "Lật hướng mở cửa");
                return AfterDyn(ed, d);
            }
            finally { ed.End(); }
        }

        /// <summary>Sau khi sửa tham số động / lật: cắt lại tường chủ và ghi lại nhãn.</summary>
        public static string AfterDyn(CadEditor ed, Insert ins)
        {
            // A library door's measured opening and its listed width follow the new block shape.
            if (Kx.Has(ins, "KT_AUTOFOOT") && (Measure(ins, out _) ?? BoxMeasure(ins)) is { } m)
                ed.EditProps(new[] { ins }, e =>
                {
                    var o = Kx.Values(e, "KT_OPENING"); var k = Kx.Values(e, "KT_DOOR");
                    Kx.Set(e, "KT_OPENING", m[0], m[1], o.Count > 2 ? o[2] : m[2]);
                    if (k.Count >= 5) { k[1] = Math.Round(m[1]); Kx.Set(e, "KT_DOOR", k.ToArray()); }
                }, "Dấu chân cửa");
            ulong h = Kx.Handle(ins, "KT_HOST");
            if (h != 0) KtEdit.RebuildHosts(ed, new[] { h });
            if (Kx.Has(ins, "KT_DOOR")) LabelSync(ed, ins, true);
            return null;
        }

        // ---- nhãn cửa ----

        /// <summary>Hoãn ghi nhãn (dựng mặt bằng hàng loạt); DoorTagsIn ghi một lần ở cuối.</summary>
        public static bool TagDefer;

        /// <summary>Kiểu nhãn của bản vẽ (DALMERIX_NHANCUA): DU mã + rộngXcao, MA chỉ mã, VONG mã trong vòng tròn.</summary>
        public static string TagStyle(CadDocument doc)
            => doc.RootDictionary.TryGetEntry("DALMERIX_NHANCUA", out XRecord xr) && xr.Entries.FirstOrDefault()?.Value is string s ? s : "DU";

        static string LabelText(CadDocument doc, Insert d)
        {
            var v = Kx.Values(d, "KT_DOOR");
            string code = v.Count > 0 ? Convert.ToString(v[0], CI) : "";
            if (TagStyle(doc) != "DU" || v.Count < 3) return code;
            return code + " " + Math.Round(Convert.ToDouble(v[1], CI)).ToString(CI) + "X" + Math.Round(Convert.ToDouble(v[2], CI)).ToString(CI);
        }

        static double[] TextBox(CadDocument doc, TextEntity t)
        {
            var sz = TagSize(doc, t);
            var ap = t.HorizontalAlignment != TextHorizontalAlignment.Left ? t.AlignmentPoint : t.InsertPoint;
            double ca = Math.Abs(Math.Cos(t.Rotation)), sa = Math.Abs(Math.Sin(t.Rotation));
            double hw = (sz[0] * ca + sz[1] * sa) / 2, hh = (sz[0] * sa + sz[1] * ca) / 2;
            return new[] { ap.X - hw, ap.Y - hh, ap.X + hw, ap.Y + hh };
        }

        /// <summary>Kích thước thẻ nhãn {rộng, cao}: chữ đo theo kiểu chữ (ước 0,75 chiều cao mỗi ký tự nếu không đo được); kiểu VONG là vòng tròn.</summary>
        public static double[] TagSize(CadDocument doc, TextEntity t)
        {
            double w = (t.Value ?? "").Length * 0.75 * t.Height;
            try { DimGen.TextBox(t.Value ?? "", t.Style, t.Height, out var mw, out _, out _); if (mw > 0) w = mw; } catch { }
            if (TagStyle(doc) == "VONG" && TagParts(doc, t).OfType<Circle>().FirstOrDefault() is { } c) return new[] { 2 * c.Radius, 2 * c.Radius };
            return new[] { w, t.Height };
        }

        /// <summary>Phần đi kèm chữ nhãn (vòng tròn kiểu VONG), trỏ về chữ qua VNM_DOORTAG.</summary>
        public static IEnumerable<Entity> TagParts(CadDocument doc, TextEntity t)
            => doc.Entities.Where(e => !ReferenceEquals(e, t) && Kx.Handle(e, "VNM_DOORTAG") == t.Handle).ToList();

        /// <summary>Ghi / cập nhật nhãn mã cửa: đặt ngoài ô mở, song song tường, phía ít vướng hơn (ưu tiên phía không mở cánh).
        /// <paramref name="show"/> = false: không tạo nhãn mới, nhãn có sẵn bị ẩn. Trả nhãn đã ghi, null nếu không ghi.</summary>
        public static Entity LabelSync(CadEditor ed, Insert d, bool show)
        {
            if (TagDefer || d == null || !Kx.Has(d, "KT_DOOR")) return null;
            var doc = ed.Doc;
            var lab = doc.Entities.OfType<TextEntity>().FirstOrDefault(t => Kx.Handle(t, "KT_DOOR_LABEL") == d.Handle);
            if (lab == null && !show) return null;
            var f = KtEdit.Footprint(d, 0, out _); if (f == null) return null;
            double S = KtScale(doc), th = 2.5 * S;
            double cx = (f[0] + f[4]) / 2, cy = (f[1] + f[5]) / 2, nx = f[6] - f[0], ny = f[7] - f[1], tt = Math.Sqrt(nx * nx + ny * ny);
            if (tt < 1e-9) return null;
            nx /= tt; ny /= tt;
            var dm = Measure(d, out _);
            double sv = dm == null ? 1 : dm[4] * (d.YScale < 0 ? -1 : 1);
            double sw = -Math.Sin(d.Rotation) * sv * nx + Math.Cos(d.Rotation) * sv * ny;      // > 0: cánh mở về phía +n
            string txt = LabelText(doc, d);
            double rot = Math.Atan2(f[3] - f[1], f[2] - f[0]);
            if (rot > Math.PI / 2 + 1e-6 || rot <= -Math.PI / 2 + 1e-6) rot += rot > 0 ? -Math.PI : Math.PI;   // chữ không lộn ngược
            double dist = tt / 2 + 1.5 * th, half = txt.Length * 0.75 * th / 2;
            bool Mine(Entity e) => Kx.Handle(e, "KT_DOOR_LABEL") == d.Handle || (lab != null && Kx.Handle(e, "VNM_DOORTAG") == lab.Handle);
            double Pen(double sg)
            {
                double px = cx + sg * nx * dist, py = cy + sg * ny * dist, r = Math.Max(half, th);
                return ClutterAt(doc, px - r, py - r, px + r, py + r, Mine);
            }
            double side = sw > 0 ? -1 : 1;
            if (Pen(-side) < Pen(side) - 1e-6) side = -side;
            var at = new XYZ(cx + side * nx * dist, cy + side * ny * dist, 0);
            void Fill(Entity e)
            {
                var t = (TextEntity)e;
                t.Value = txt; t.Height = th; t.Rotation = rot; t.Style = KtTextStyle(doc);
                t.HorizontalAlignment = TextHorizontalAlignment.Center; t.VerticalAlignment = TextVerticalAlignmentType.Middle;
                t.InsertPoint = at; t.AlignmentPoint = at; t.IsInvisible = !show;
            }
            bool ring = TagStyle(doc) == "VONG";
            if (lab == null)
            {
                lab = new TextEntity { Layer = KtWalls.EnsureLayer(doc, "KT-NHANCUA") };
                Fill(lab);
                Kx.Set(lab, "KT_DOOR_LABEL", d.Handle);
                ed.AddEntities(new List<Entity> { lab }, "Nhãn cửa");
            }
            else ed.EditProps(new[] { lab }, Fill, "Nhãn cửa");
            var parts = TagParts(doc, lab).ToList();
            if (parts.Count > 0 && !ring) ed.Delete(parts);
            else if (ring)
            {
                double r = Math.Max(half, th / 2) + 0.4 * th;
                if (parts.OfType<Circle>().FirstOrDefault() is { } c)
                    ed.EditProps(new[] { c }, e => { var k = (Circle)e; k.Center = at; k.Radius = r; k.IsInvisible = !show; }, "Nhãn cửa");
                else
                {
                    var k = new Circle { Center = at, Radius = r, Layer = lab.Layer, IsInvisible = !show };
                    Kx.Set(k, "VNM_DOORTAG", lab.Handle);
                    ed.AddEntities(new List<Entity> { k }, "Nhãn cửa");
                }
            }
            return lab;
        }

        static double ClutterAt(CadDocument doc, double x0, double y0, double x1, double y1, Func<Entity, bool> skip)
        {
            double sum = 0;
            foreach (var e in doc.Entities)
            {
                if (e.IsInvisible || skip(e) || !(e is TextEntity || e is MText || e is Insert || e is Circle)) continue;
                double[] b;
                try { b = e is TextEntity t ? TextBox(doc, t) : EntBox(e); } catch { b = null; }
                if (b == null) continue;
                double w = Math.Min(x1, b[2]) - Math.Max(x0, b[0]), h = Math.Min(y1, b[3]) - Math.Max(y0, b[1]);
                if (w > 0 && h > 0) sum += w * h;
            }
            return sum;
        }

        /// <summary>Ghi nhãn cho mọi cửa KT có điểm chèn trong khung [x0,y0,x1,y1]; trả số nhãn đã ghi.</summary>
        public static int DoorTagsIn(CadEditor ed, double[] box)
        {
            if (TagDefer) return 0;
            int n = 0;
            foreach (var d in ed.Doc.Entities.OfType<Insert>().Where(i => Kx.Has(i, "KT_DOOR") && Kx.Has(i, "KT_HOST")).ToList())
            {
                var p = d.InsertPoint;
                if (p.X < box[0] || p.X > box[2] || p.Y < box[1] || p.Y > box[3]) continue;
                if (LabelSync(ed, d, true) != null) n++;
            }
            return n;
        }
    }
}
