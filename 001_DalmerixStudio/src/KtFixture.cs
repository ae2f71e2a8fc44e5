using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{

    /// <summary>Đưa hoành tô đặc trong khối về lớp KT-NEN-THIETBI.</summary>
    public static class KtFixture
    {
        public const string Layer = "KT-NEN-THIETBI";
        public const string CutLayer = "VP_HATCH CAI TAO";

        /// <summary>Lớp giữ nguyên: KT-NEN-THIETBI, lớp cắt và hai lớp màu Dalmerix tự sinh.</summary>
        public static bool Keep(string ly)
        {
            // The layer named by Layer is compared case-sensitively, while the other three kept
            // layers are matched ignoring case.
            return ly == Layer
                || string.Equals(ly, CutLayer, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ly, "DALMERIX-TOMAU", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ly, "DALMERIX-KINH", StringComparison.OrdinalIgnoreCase);
        }

        public static Layer EnsureLayer(CadDocument doc)
        {
            Layer l;
            if (!doc.Layers.TryGetValue(Layer, out l))
            {
                // Color index 8 and PlotFlag false: the layer is created once, displayed but not
                // plotted. An existing layer of that name is reused as-is.
                l = new Layer(Layer) { Color = new ACadSharp.Color(8), PlotFlag = false };
                doc.Layers.Add(l);
            }
            return l;
        }

        /// <summary>Gom hoành tô đặc trong một khối (đệ quy, kể cả định nghĩa khối động), bỏ qua các lớp giữ nguyên.</summary>
        public static void Targets(BlockRecord b, HashSet<BlockRecord> done, List<Hatch> o)
        {
            // The 'done' set is shared across calls, so each block record is visited at most once.
            // This stops recursion on self-nesting blocks and stops hatches from being collected
            // twice.
            if (b == null || !done.Add(b)) return;
            foreach (var e in b.Entities)
            {
                if (e is Insert ins)
                {
                    Targets(ins.Block, done, o);
                    // A dynamic block's definition can differ from ins.Block, so both are walked.
                    var dyn = DynBlock.Definition(ins);
                    if (dyn != null) Targets(dyn, done, o);
                    continue;
                }
                // Only solid hatches are moved; patterned hatches stay on their layer. A hatch
                // with no layer is treated as an empty name, which is never kept.
                if (!(e is Hatch h) || !h.IsSolid) continue;
                var nm = e.Layer?.Name ?? "";
                if (!Keep(nm)) o.Add(h);
            }
        }

        /// <summary>Chuyển hoành tô đặc của khối sang lớp KT-NEN-THIETBI; màu ByLayer lấy theo màu lớp cũ.</summary>
        public static void Apply(CadDocument doc, BlockRecord b, HashSet<BlockRecord> done)
        {
            var targets = new List<Hatch>();
            Targets(b, done, targets);
            if (targets.Count == 0) return;
            var layer = EnsureLayer(doc);
            foreach (var h in targets)
            {
                // The color is frozen before the layer changes, so a ByLayer hatch keeps the look
                // of its old layer instead of taking color 8 from the new one.
                if (h.Color.IsByLayer && h.Layer != null) h.Color = h.Layer.Color;
                h.Layer = layer;
            }
        }
    }

    /// <summary>Dựng mô hình 3D của bản vẽ và chiếu phẳng theo góc nhìn hoặc mặt cắt.</summary>
    public static class KtFlatShot
    {
        /// <summary>Dựng mô hình 3D của bản vẽ (không MEP), bỏ các mục bị ẩn.</summary>
        public static Model3D Live(CadDocument doc, out string err)
        {
            err = null;
            KtLive3D m;
            try { m = KtLive3D.BuildNoMep(doc); }
            catch (Exception ex) { err = "Lỗi dựng mô hình 3D: " + ex.Message; return null; }
            if (m == null || m.Model.Items.Count == 0) { err = "Bản vẽ chưa có mô hình 3D (tường / sàn / khối 3D…)."; return null; }
            try
            {
                var vis = KtModelVis.Compute(doc, null);
                // Only items whose owner maps to state 1 are removed; items with no owner always
                // stay.
                if (vis != null) m.Model.Items.RemoveAll(it => it.Owner != null && vis.TryGetValue(it.Owner, out var s) && s == 1);
            }
            catch { /* phép suy diễn là phần phụ trợ — hỏng tầng suy diễn thì vẫn trả mô hình đầy đủ */ }
            return m.Model;
        }

        /// <summary>Khung tọa độ camera (R, D, U) ứng một góc nhìn.</summary>
        public static void Frame(double az, double el, out double[] R, out double[] D, out double[] U)
        {
            var c = new Camera3D { Az = az, El = el }; c.Update();
            R = new[] { c.Rx, c.Ry, c.Rz };
            D = new[] { c.Dx, c.Dy, c.Dz };
            U = new[] { c.Ux, c.Uy, c.Uz };
        }

        /// <summary>Chiếu mô hình vào mặt phẳng vuông góc tia nhìn; có thể kèm nét khuất.</summary>
        public static Shot View(Model3D m, double az, double el, bool hidden)
        {
            var s = new Shot();
            KtFlatShot.Frame(az, el, out var R, out var D, out var U);
            // Projected axes: x runs along R, y is depth along the viewing direction (negated D),
            // and z runs along U.
            var dir = new[] { -D[0], -D[1], -D[2] };
            Func<float[], float[]> R3 = p =>
            {
                if (p == null) return null;
                var q = new float[p.Length];
                for (int k = 0; k + 2 < p.Length; k += 3)
                {
                    double x = p[k], y = p[k + 1], z = p[k + 2];
                    q[k] = (float)(x * R[0] + y * R[1] + z * R[2]);
                    q[k + 1] = (float)(x * dir[0] + y * dir[1] + z * dir[2]);
                    q[k + 2] = (float)(x * U[0] + y * U[1] + z * U[2]);
                }
                return q;
            };
            // Dựng mô hình mới đã xoay — không sửa tại chỗ trên m; Item vẫn trỏ về Owner gốc.
            var rot = new Model3D();
            foreach (var it in m.Items)
            {
                if (it.P == null) continue;
                rot.Add(new Model3D.Item { Face = it.Face, P = R3(it.P), Edges = it.Edges == null ? null : it.Edges.Select(R3).ToList(), C = it.C, Owner = it.Owner, SolidEdge = it.SolidEdge, Iso = it.Iso, Level = it.Level, Outward = it.Outward, Glass = it.Glass, Cat = it.Cat, Sub = it.Sub });
            }
            if (rot.Items.Count == 0) { s.Error = "Mô hình trống"; return s; }
            // A margin of 10 units on each side keeps the projection window from clipping edges
            // that lie exactly on the model bounds.
            double M = 10d;
            var x0 = rot.X0 - M; var y0 = rot.Y0 - M;
            KtProject3D.Result result;
            try { result = KtProject3D.Run(rot, x0, y0, 1, 0, 0, 1, (rot.X1 - rot.X0) + 2 * M, (rot.Y1 - rot.Y0) + 2 * M, false, double.NegativeInfinity, 0, hidden ? new List<string>() : null); }
            catch (Exception ex) { s.Error = "Lỗi chiếu: " + ex.Message; return s; }
            // Only x is shifted back by x0; y is left as returned, so the vertical coordinate is
            // not offset by y0.
            foreach (var p in result.Seen.Concat(result.Far)) s.Seen.Add(new[] { x0 + p[0], p[1], x0 + p[2], p[3] });
            foreach (var p in result.Hidden) s.Hidden.Add(new[] { x0 + p[0], p[1], x0 + p[2], p[3] });
            s.Tris = result.Tris; s.Ms = result.Ms;
            return s;
        }

        /// <summary>Mặt cắt đứng theo đường (x0,y0)→(x1,y1); side (±1) chọn phía nhìn; depth ≤ 0 lấy toàn bộ chiều sâu mô hình.</summary>
        public static Shot Section(Model3D m, double x0, double y0, double x1, double y1, int side, double depth, bool hidden)
        {
            var s = new Shot();
            double L = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            if (L < 1e-6) { s.Error = "Đường cắt dài 0"; return s; }
            double ux = (x1 - x0) / L, uy = (y1 - y0) / L;
            // The right-hand normal of the cut line is flipped by side, so side = -1 looks the
            // other way.
            double rx = -uy * side, ry = ux * side;
            // pad is the plan diagonal plus 1000, so the window extends past every part of the
            // model whatever the cut angle. Example: a 3000×4000 plan gives pad 6000 and a window
            // of L + 12000.
            double pad = Math.Sqrt(Math.Pow(m.X1 - m.X0, 2) + Math.Pow(m.Y1 - m.Y0, 2)) + 1000;
            double X0 = x0 - ux * pad, Y0 = y0 - uy * pad;
            // A NaN depth also falls back here, because !(depth > 0) is true for NaN.
            if (!(depth > 0)) depth = pad * 2;
            KtProject3D.Result result;
            try { result = KtProject3D.Run(m, X0, Y0, ux, uy, rx, ry, L + 2 * pad, depth, true, double.NegativeInfinity, 0, hidden ? new List<string>() : null); }
            catch (Exception ex) { s.Error = "Lỗi chiếu: " + ex.Message; return s; }
            // The window starts pad before (x0,y0) along the line, so subtracting pad puts 0 at
            // the first cut point.
            foreach (var p in result.Seen.Concat(result.Far)) s.Seen.Add(new[] { p[0] - pad, p[1], p[2] - pad, p[3] });
            foreach (var p in result.Hidden) s.Hidden.Add(new[] { p[0] - pad, p[1], p[2] - pad, p[3] });
            foreach (var kv in result.Cut)
            {
                var ps = new Clipper2Lib.PathsD();
                foreach (var pth in kv.Value) { var q = new Clipper2Lib.PathD(); foreach (var pt in pth) q.Add(new Clipper2Lib.PointD(pt.x - pad, pt.y)); ps.Add(q); }
                s.Cut[kv.Key] = ps;
            }
            s.Tris = result.Tris; s.Ms = result.Ms;
            return s;
        }

        /// <summary>Mặt đứng/bằng chuẩn theo mã: T BO F BA L R + bốn góc ISO SW SE NE NW.</summary>
        public static bool StdView(string k, out double az, out double el)
        {
            // The ISO elevation is asin(1/√3) ≈ 35.26°, the angle at which the three axes appear
            // equally foreshortened.
            double iso = Math.Asin(1 / Math.Sqrt(3));
            az = -Math.PI / 2; el = 0;
            switch ((k ?? "").ToUpperInvariant())
            {
                case "T" : el = Math.PI / 2; return true;         // đỉnh
                case "BO": el = -Math.PI / 2; return true;        // đáy
                case "F" : return true;                          // trước (Nam)
                case "BA": az = Math.PI / 2; return true;        // sau (Bắc)
                case "L" : az = Math.PI; return true;            // trái (Tây)
                case "R" : az = 0; return true;                   // phải (Đông)
                case "SW": az = -3 * Math.PI / 4; el = iso; return true;
                case "SE": az = -Math.PI / 4; el = iso; return true;
                case "NE": az = Math.PI / 4; el = iso; return true;
                case "NW": az = 3 * Math.PI / 4; el = iso; return true;
            }
            return false;
        }

        /// <summary>Góc nhìn mới khi lật camera theo hướng (sx, sy) từ góc (az, el).</summary>
        public static void Projected(double az, double el, int sx, int sy, out double az2, out double el2)
        {
            KtFlatShot.Frame(az, el, out var R, out var u, out var U);
            double dx = u[0], dy = u[1], dz = u[2];
            // With both sx and sy set, the new direction tilts the current view direction
            // diagonally. With only one set, the view turns 90° to face along ∓R or ∓U.
            if (sx != 0 && sy != 0) { dx = u[0] - sx * R[0] - sy * U[0]; dy = u[1] - sx * R[1] - sy * U[1]; dz = u[2] - sx * R[2] - sy * U[2]; }
            else if (sx != 0) { dx = -sx * R[0]; dy = -sx * R[1]; dz = -sx * R[2]; }
            else if (sy != 0) { dx = -sy * U[0]; dy = -sy * U[1]; dz = -sy * U[2]; }
            var c = new Camera3D(); c.SetDir(dx, dy, dz);
            az2 = c.Az; el2 = c.El;
        }

        public sealed class Shot
        {
            public List<double[]> Seen = new List<double[]>(), Hidden = new List<double[]>();
            public Dictionary<string, Clipper2Lib.PathsD> Cut = new Dictionary<string, Clipper2Lib.PathsD>();
            public string Error; public int Tris; public double Ms;
            public double[] Box()
            {
                // If there are no segments and no cut paths, the box stays inverted and null is
                // returned. The test !(a<=c) also catches NaN coordinates.
                double a = double.MaxValue, b = double.MaxValue, c = double.MinValue, d = double.MinValue;
                foreach (var s in Seen.Concat(Hidden)) { a = Math.Min(a, Math.Min(s[0], s[2])); c = Math.Max(c, Math.Max(s[0], s[2])); b = Math.Min(b, Math.Min(s[1], s[3])); d = Math.Max(d, Math.Max(s[1], s[3])); }
                foreach (var kv in Cut) foreach (var p in kv.Value) foreach (var q in p) { a = Math.Min(a, q.x); c = Math.Max(c, q.x); b = Math.Min(b, q.y); d = Math.Max(d, q.y); }
                if (!(a <= c)) return null;
                return new[] { a, b, c, d };
            }
        }
    }
}
