/*
 * Multiplies a family element's geometry and places nested child families inside a parent Result.
 * It also solves a reference-plane drag and builds in-place extrude and sweep definitions. Repeat
 * and RepeatTurn share the Result's Boxes, Solids and Lines lists and the voids list with the
 * caller. The start indices nb, ns, nl and nvd mark where the current element's own geometry
 * begins, so these methods must run right after that geometry is appended: everything from those
 * indices to the list ends is copied or removed. Nest evaluates a child definition and copies its
 * rotated, offset output into the parent Result. DragPlane repeatedly re-evaluates the definition
 * to find a parameter value or plane formula that puts a plane at the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Thư viện bộ phận — <b>khuôn parametric</b> (kiểu Revit Family). Khuôn = tham số +
    /// mặt tham chiếu + hình con; lưu trong DWG dưới từ điển LORLEFEN_FAMILIES (ACadSharp).
    /// </summary>
    public static partial class KtFamily
    {
        /// <summary>
        /// Chế độ MẢNG của 1 hình con (group Mảng trên màn Tham số): dãy theo step,
        /// quay cả cây xung quanh tâm, hoặc dọc đường poly.
        /// </summary>
        static void Repeat(
            Elem el, Result r, List<List<double>> voids, int nb, int ns, int nl, int nvd,
            double cntD, Func<string, double> coord)
        {
            // A NaN or infinite count would give a meaningless int when cast, so it is rejected
            // before rounding.
            if (double.IsNaN(cntD) || double.IsInfinity(cntD))
                throw new InvalidOperationException("số bản mảng không hợp lệ");
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
            int cnt = (int)Math.Round(cntD);
            if (cnt > 1000) throw new InvalidOperationException("mảng " + cnt + " bản — tối đa 1000");
            // A zero or negative count cuts every list back to its start index, so the element
            // contributes nothing at all.
            if (cnt <= 0)
            {
                // 0 = không vẽ
                r.Boxes.RemoveRange(nb, r.Boxes.Count - nb);
                r.Solids.RemoveRange(ns, r.Solids.Count - ns);
                r.Lines.RemoveRange(nl, r.Lines.Count - nl);
                voids.RemoveRange(nvd, voids.Count - nvd);
                return;
            }
            // One copy is just the base geometry, which is already in the lists.
            if (cnt == 1) return;
            // A null mode counts as empty. Case and surrounding spaces are ignored, and empty
            // means the same as THANG (straight steps).
            string mode = (el.Arr ?? "").Trim().ToUpperInvariant();
            if (mode == "TRON" || mode == "DUONG") { RepeatTurn(el, r, voids, nb, ns, nl, nvd, cnt, mode, coord); return; }
            if (mode != "" && mode != "THANG")
                throw new InvalidOperationException("kiểu mảng lạ \"" + el.Arr + "\" (trống = thẳng / TRON / DUONG)");
            // Step is "dx, dy, dz", split only at top-level commas so an expression with commas
            // inside brackets stays whole. Missing or blank parts count as 0.
            var sp = SplitTop(el.Step ?? "", ',');
            double dx = sp.Count > 0 && sp[0].Length > 0 ? coord(sp[0]) : 0;
            double dy = sp.Count > 1 && sp[1].Length > 0 ? coord(sp[1]) : 0;
            double dz = sp.Count > 2 && sp[2].Length > 0 ? coord(sp[2]) : 0;
            // With a zero step every copy would land on the base. Any nonzero component, however
            // small above the 1e-9 total, is accepted.
            if (Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz) < 1e-9)
                throw new InvalidOperationException("mảng " + cnt + " bản nhưng bước dời = 0 (cột Bước dời \"dx, dy, dz\")");
            // Snapshots are taken first because the loop appends to these same lists; iterating
            // them live would copy the copies.
            var baseBoxes = r.Boxes.Skip(nb).ToList();
            var baseSolids = r.Solids.Skip(ns).ToList();
            var baseLines = r.Lines.Skip(nl).ToList();
            var baseVoids = voids.Skip(nvd).ToList();
            // Paths are flat x,y,z triples. A trailing incomplete triple is dropped from the
            // shifted copy.
            Func<List<double>, double, double, double, List<double>> shiftPath = (t, ox, oy, oz) =>
            {
                var np = new List<double>(t.Count);
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    np.Add(t[i] + ox);
                    np.Add(t[i + 1] + oy);
                    np.Add(t[i + 2] + oz);
                }
                return np;
            };
            // Copy k is offset by k steps; with cnt 3 and step "100, 0, 0" the base stays put and
            // copies land at +100 and +200 in X.
            for (int k = 1; k < cnt; k++)
            {
                double ox = dx * k, oy = dy * k, oz = dz * k;
                foreach (var b in baseBoxes)
                    r.Boxes.Add(new Box { Name = b.Name, X0 = b.X0 + ox, X1 = b.X1 + ox,
                        Y0 = b.Y0 + oy, Y1 = b.Y1 + oy, Z0 = b.Z0 + oz, Z1 = b.Z1 + oz,
                        Rgb = b.Rgb, Glass = b.Glass, Plan = b.Plan });
                foreach (var s in baseSolids)
                    r.Solids.Add(new Solid { Name = s.Name, T = shiftPath(s.T, ox, oy, oz),
                        Rgb = s.Rgb, Glass = s.Glass, Plan = s.Plan });
                // Plan lines are 2D, so only ox and oy apply. The array is cloned so the base
                // shape is not moved.
                foreach (var l in baseLines)
                {
                    var v = (double[])l.V.Clone();
                    // An ARC shifts only its center in V[0], V[1]; any other kind has both
                    // endpoints in V[0..3] shifted.
                    if (l.Kind == "ARC") { v[0] += ox; v[1] += oy; }
                    else { v[0] += ox; v[1] += oy; v[2] += ox; v[3] += oy; }
                    r.Lines.Add(new Shape2 { Kind = l.Kind, V = v });
                }
                // Voids are shifted by the same offsets as solids, so each copy carries its own
                // cut.
                foreach (var bv in baseVoids) voids.Add(shiftPath(bv, ox, oy, oz));
            }
        }

        /// <summary>
        /// Mảng THEO VÒNG / THEO ĐƯỜNG cho hình con: mỗi bản = dựng đường gốc + cụm dời ra
        /// + xoay quanh trục thẳng đứng đi qua tâm. Gọi ngay sau dựng đường gốc (mọi
        /// hình/arc/lỗ/đùn… dựng trong nb..nvd đều nhân theo).
        /// </summary>
        static void RepeatTurn(
            Elem el, Result r, List<List<double>> voids, int nb, int ns, int nl, int nvd,
            int cnt, string arr, Func<string, double> coord)
        {
            // Each instance is rotated by angleDeg about (cx, cy), then translated by (addX, addY,
            // addZ).
            var inst = new List<double[]>();  // [cx,cy,angleDeg,addX,addY,addZ]: quay tại (cx,cy)
            if (arr == "TRON")
            {
                // The center comes from the first ArrPts entry only.
                var c = el.ArrPts.Count > 0 ? SplitTop(el.ArrPts[0] ?? "", ',') : new List<string>();
                if (c.Count < 2) throw new InvalidOperationException("mảng tròn cần tâm \"cx, cy\" (cột Tâm / đường mảng)");
                double cx = coord(c[0]), cy = coord(c[1]);
                // With no Step the copies spread evenly over a full turn: cnt 6 gives 60°, so
                // copies sit at 60, 120 … 300° and the base fills 0°.
                double step = string.IsNullOrWhiteSpace(el.Step) ? 360.0 / cnt : coord(SplitTop(el.Step, ',')[0]);
                if (Math.Abs(step) < 1e-9)
                    throw new InvalidOperationException("mảng tròn " + cnt + " bản nhưng góc mỗi bản = 0");
                // The loop starts at 1 because the base geometry already stands as copy 0.
                for (int k = 1; k < cnt; k++) inst.Add(new[] { cx, cy, step * k, 0, 0, 0 });
            }
            else
            {
                // Path points take z from a third part when present, otherwise 0.
                var path = el.ArrPts.Select(q =>
                {
                    var c = SplitTop(q ?? "", ',');
                    if (c.Count < 2) throw new FormatException("điểm đường mảng \"" + q + "\" cần x, y[, z]");
                    return new[] { coord(c[0]), coord(c[1]), c.Count >= 3 ? coord(c[2]) : 0 };
                }).ToList();
                // The loop walks backwards so RemoveAt does not shift points still to be visited.
                // Points count as duplicates by XY distance only; z is ignored.
                for (int i = path.Count - 1; i > 0; i--)  // bỏ điểm trùng
                    if (Math.Abs(path[i][0] - path[i - 1][0]) + Math.Abs(path[i][1] - path[i - 1][1]) < 1e-6) path.RemoveAt(i);
                if (path.Count < 2) throw new InvalidOperationException("mảng theo đường cần ít nhất hai điểm \"x, y; x, y; …\" (cột Tâm / đường mảng)");
                // acc[i] is the XY length along the path up to point i; acc[0] stays 0.
                var acc = new double[path.Count];
                for (int i = 1; i < path.Count; i++)
                    acc[i] = acc[i - 1] + Math.Sqrt(Math.Pow(path[i][0] - path[i - 1][0], 2) + Math.Pow(path[i][1] - path[i - 1][1], 2));
                double total = acc[path.Count - 1];
                // With no Step the last copy lands exactly on the path end: length 300 with cnt 4
                // gives spacing 100.
                double step = string.IsNullOrWhiteSpace(el.Step) ? total / (cnt - 1) : coord(SplitTop(el.Step, ',')[0]);
                if (step < 1e-6)
                    throw new InvalidOperationException("mảng theo đường " + cnt + " bản nhưng khoảng cách = 0");
                // An explicit spacing whose copies would run past the path end is rejected, with a
                // 1e-6 tolerance.
                if (step * (cnt - 1) > total + 1e-6)
                    throw new InvalidOperationException("mảng theo đường: " + cnt + " bản cách " + F(step) + " dài " + F(step * (cnt - 1)) + " vượt chiều dài đường " + F(total));
                // The base copy is taken as lying along the first segment; every copy is turned by
                // its own segment's direction minus this angle.
                double baseAng = Math.Atan2(path[1][1] - path[0][1], path[1][0] - path[0][0]) * 180 / Math.PI;
                for (int k = 1; k < cnt; k++)
                {
                    // Min keeps rounding error from pushing the last copy past the path end.
                    double d = Math.Min(total, step * k);
                    int seg = 1;
                    while (seg < path.Count - 1 && acc[seg] < d - 1e-9) seg++;
                    // Max keeps a zero-length segment from dividing by zero.
                    double t = (d - acc[seg - 1]) / Math.Max(1e-9, acc[seg] - acc[seg - 1]);
                    double px = path[seg - 1][0] + (path[seg][0] - path[seg - 1][0]) * t;
                    double py = path[seg - 1][1] + (path[seg][1] - path[seg - 1][1]) * t;
                    double pz = path[seg - 1][2] + (path[seg][2] - path[seg - 1][2]) * t;
                    double pdir = Math.Atan2(path[seg][1] - path[seg - 1][1], path[seg][0] - path[seg - 1][0]) * 180 / Math.PI;
                    // xoay quanh (path0) để bản k khớp hướng tiếp tuyến tại điểm d, rồi dời tới điểm đó
                    inst.Add(new[] { path[0][0], path[0][1], pdir - baseAng, px - path[0][0], py - path[0][1], pz - path[0][2] });
                }
            }
            // Snapshots are taken before any copy is appended, as in Repeat.
            var baseBoxes = r.Boxes.Skip(nb).ToList();
            var baseSolids = r.Solids.Skip(ns).ToList();
            var baseLines = r.Lines.Skip(nl).ToList();
            var baseVoids = voids.Skip(nvd).ToList();
            foreach (var it in inst)
            {
                double cx = it[0], cy = it[1], ang = it[2], ax = it[3], ay = it[4], zrz = it[5];
                double rad = ang * Math.PI / 180, c = Math.Cos(rad), s = Math.Sin(rad);
                // Rotating about the origin and then adding tx, ty equals rotating about (cx, cy)
                // plus the offset. Center (100, 0) at 90° sends point (200, 0) to (0, 200) + (100,
                // −100) = (100, 100).
                double tx = cx - (cx * c - cy * s) + ax, ty = cy - (cx * s + cy * c) + ay;
                Func<double, double, double[]> tp = (x, y) => new[] { x * c - y * s + tx, x * s + y * c + ty };
                // box giữ dạng box chỉ khi góc xoay bội 90; ngược lại nướng thành Solid theo mọi đỉnh
                bool ortho = Math.Abs(Math.Round(ang / 90) * 90 - ang) < 1e-9;
                // Ortho boxes are rebuilt from two opposite rotated corners via min/max; other
                // angles turn the box into a solid with the same transform. Z only gains the
                // offset.
                foreach (var b in baseBoxes)
                {
                    if (ortho)
                    {
                        var a0 = tp(b.X0, b.Y0); var a1 = tp(b.X1, b.Y1);
                        r.Boxes.Add(new Box { Name = b.Name,
                            X0 = Math.Min(a0[0], a1[0]), X1 = Math.Max(a0[0], a1[0]),
                            Y0 = Math.Min(a0[1], a1[1]), Y1 = Math.Max(a0[1], a1[1]),
                            Z0 = b.Z0 + zrz, Z1 = b.Z1 + zrz, Rgb = b.Rgb, Glass = b.Glass, Plan = b.Plan });
                    }
                    else
                        r.Solids.Add(new Solid { Name = b.Name,
                            T = KtFamGeo.Xform(KtFamGeo.BoxMesh(b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1), tx, ty, zrz, ang),
                            Rgb = b.Rgb, Glass = b.Glass, Plan = b.Plan });
                }
                // Solids get the same translation, Z offset and angle as boxes.
                foreach (var so in baseSolids)
                    r.Solids.Add(new Solid { Name = so.Name,
                        T = KtFamGeo.Xform(so.T, tx, ty, zrz, ang),
                        Rgb = so.Rgb, Glass = so.Glass, Plan = so.Plan });
                // Lines are 2D, so zrz does not apply. Kinds other than LINE, RECT and ARC add
                // nothing here.
                foreach (var l in baseLines)
                {
                    if (l.Kind == "LINE")
                    {
                        var a = tp(l.V[0], l.V[1]); var z = tp(l.V[2], l.V[3]);
                        r.Lines.Add(new Shape2 { Kind = "LINE", V = new[] { a[0], a[1], z[0], z[1] } });
                    }
                    else if (l.Kind == "RECT")
                    {
                        // A rotated rectangle is no longer axis-aligned, so its four rotated
                        // corners are emitted as four LINE edges.
                        var p = new[] { tp(l.V[0], l.V[1]), tp(l.V[2], l.V[1]), tp(l.V[2], l.V[3]), tp(l.V[0], l.V[3]) };
                        for (int i = 0; i < 4; i++)
                            r.Lines.Add(new Shape2 { Kind = "LINE",
                                V = new[] { p[i][0], p[i][1], p[(i + 1) % 4][0], p[(i + 1) % 4][1] } });
                    }
                    else if (l.Kind == "ARC")
                    {
                        var c0 = tp(l.V[0], l.V[1]);
                        // The arc center is transformed, the radius V[2] is kept, and both angles
                        // in V[3], V[4] turn by ang degrees.
                        r.Lines.Add(new Shape2 { Kind = "ARC", V = new[] { c0[0], c0[1], l.V[2], l.V[3] + ang, l.V[4] + ang } });
                    }
                }
                // Voids take the same transform so each copy keeps its cut.
                foreach (var bv in baseVoids) voids.Add(KtFamGeo.Xform(bv, tx, ty, zrz, ang));
            }
        }

        /// <summary>
        /// Splits only where bracket depth is zero, counting ( and [ alike: "max(a, b), 5" gives
        /// ["max(a, b)", "5"].
        /// </summary>
        static List<string> SplitTop(string s, char sep)
        {
            var o = new List<string>(); int d = 0; var t = new StringBuilder();
            foreach (var ch in s)
            {
                if (ch == '(' || ch == '[') d++;
                if (ch == ')' || ch == ']') d--;
                if (ch == sep && d == 0) { o.Add(t.ToString().Trim()); t.Clear(); }
                else t.Append(ch);
            }
            // The last piece is always added, so "" yields one empty item. Callers therefore check
            // both Count and Length.
            o.Add(t.ToString().Trim());
            return o;
        }

        /// <summary>`n` xuất hiện trong `f` như TÊN THAM SỐ: bao quanh bởi ký tự không
        /// phải chữ+số+_ (dùng trước đổi tên tham số → cập nhật công thức).</summary>
        static bool HasName(string f, string n)
        {
            // An empty formula or name never matches.
            if (string.IsNullOrEmpty(f) || string.IsNullOrEmpty(n)) return false;
            int i = 0;
            // The search ignores case, so "w" also matches "W".
            while ((i = f.IndexOf(n, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int e = i + n.Length;
                // A match counts only when letters, digits or underscore border it on neither
                // side. In "W2 + W" with name "W", the match at 0 fails on '2' and the one at 5
                // succeeds.
                bool bl = i == 0 || (!char.IsLetterOrDigit(f[i - 1]) && f[i - 1] != '_');
                bool br = e >= f.Length || (!char.IsLetterOrDigit(f[e]) && f[e] != '_');
                if (bl && br) return true;
                // The search resumes past the failed match.
                i += n.Length;
            }
            return false;
        }

        /// <summary>
        /// Kéo mặt tham chiếu tới vị trí `target`: thử từng tham số chiều dài tự do (không
        /// công thức), tính giá trị mới theo đạo hàm số; không được thì ghi thẳng vị trí vào
        /// công thức mặt (khi mặt trống / là số / tự do). `what` = mô tả ngắn để ghi lịch sử.
        /// null = xong, chuỗi ngược lại = vì sao không.
        /// </summary>
        public static string DragPlane(Def d, string type, string plane, double target, out string what)
        {
            what = null;
            // The plane is found by name, ignoring case.
            var pl = d.Planes.FirstOrDefault(p => p.Name.Equals(plane, StringComparison.OrdinalIgnoreCase));
            if (pl == null) return "không có mặt \"" + plane + "\"";
            // The current state is evaluated once; its plane position cur and parameter values are
            // the baseline for every trial below.
            var probe = Eval(d, type, null);
            if (!probe.Ok) return "family đang lỗi: " + string.Join("; ", probe.Errors.Take(2));
            double cur;
            if (!probe.Planes.TryGetValue(pl.Name, out cur)) return "mặt " + pl.Name + " chưa có vị trí";
            // Already within 1e-6 of the target counts as success with nothing changed.
            if (Math.Abs(target - cur) < 1e-6) { what = pl.Name + " = " + F(cur); return null; }
            var ft = type != null ? d.T(type) : null;
            Func<Param, int> ord = p => (p.Kind ?? "L") switch { "L" => 0, "A" => 1, "W" => 2, _ => 3 };
            // Only length parameters without a formula are tried, in definition order; a null Kind
            // counts as length.
            foreach (var p in d.Params.Where(p => string.IsNullOrWhiteSpace(p.Formula) && (p.Kind ?? "L") == "L").OrderBy(ord).ToList())
            {
                if (!probe.P.TryGetValue(p.Name, out double v)) continue;
                // The parameter is bumped by 1 and the plane's movement is measured; a parameter
                // that does not move the plane is skipped.
                var bump = Eval(d, type, null, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [p.Name] = v + 1 }, null);
                if (!bump.Planes.TryGetValue(pl.Name, out double u) || Math.Abs(u - cur) < 1e-9) continue;
                // Assumes a linear response: v 1000, cur 500, bumped 500.5 and target 600 give
                // 1000 + 100/0.5 = 1200.
                double nv = Math.Round(v + (target - cur) / (u - cur), 6);
                var t = Eval(d, type, null, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [p.Name] = nv }, null);
                // A candidate value that breaks evaluation stops the search and returns that error
                // instead of trying further parameters.
                if (!t.Ok) return p.Name + " = " + F(nv) + ": " + string.Join("; ", t.Errors.Take(2));
                // The candidate is accepted when the plane lands within 0.01 of the target.
                if (t.Planes.TryGetValue(pl.Name, out double pos) && !(Math.Abs(pos - target) > 0.01))
                {
                    // With a type given, the value goes into that type's Values; otherwise it goes
                    // to the parameter's own Value.
                    if (ft != null) ft.Values[p.Name] = nv; else p.Value = nv;
                    what = p.Name + " = " + F(nv);
                    return null;
                }
            }
            string oldF = pl.Formula;
            // The fallback may overwrite the plane formula only when it is blank, a plain number,
            // or the plane is Free.
            if (!(string.IsNullOrWhiteSpace(oldF) || double.TryParse(oldF.Trim(), NumberStyles.Float, IC, out _)) && !pl.Free)
                return "mặt " + pl.Name + " theo công thức \"" + oldF + "\" không có tham số kéo được — sửa công thức ở bảng";
            // The target is written as a literal and then checked by re-evaluating.
            pl.Formula = F(target);
            var chk = Eval(d, type, null);
            if (chk.Ok && chk.Planes.TryGetValue(pl.Name, out double rest) && Math.Abs(rest - target) < 0.01)
            { what = pl.Name + " = " + F(target); return null; }
            // On failure the old formula is restored, so a rejected drag leaves the definition as
            // it was.
            pl.Formula = oldF;
            // Evaluation works but the plane did not reach the target, so some other rule holds it
            // in place.
            if (chk.Ok) return "mặt " + pl.Name + " bị khóa bởi ràng buộc (kích thước khóa / căn đều) — sửa ràng buộc trước";
            return string.Join("; ", chk.Errors.Take(2));
        }

        /// <summary>
        /// Tên detail in-place kế tiếp duy nhất trong dự án: "Khối tại chỗ 1", "…2".
        /// </summary>
        public static string NextInPlaceName(CadDocument doc)
        {
            // Names are compared ignoring case. The loop returns the lowest unused number: with 1
            // and 3 taken it returns "… 2".
            var used = new HashSet<string>(All(doc).Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            for (int i = 1; ; i++)
            {
                var n = "Khối tại chỗ " + i;
                if (!used.Contains(n)) return n;
            }
        }

        /// <summary>
        /// Dựng family KHỐI ĐÙN IN-PLACE: biên XY theo tọa độ dự án → lưu tọa độ cục bộ
        /// (trừ ox,oy); Z và H ghi thành tham số.
        /// </summary>
        public static Def InPlaceExtrude(string name, List<double[]> pts, double ox, double oy,
            double z0, double h, string color)
        {
            var d = new Def { Name = name, Category = "TAICHO",
                Note = "Mô hình tại chỗ: khối đùn theo biên vẽ trong dự án. Z = cao đáy so với sàn tầng, H = chiều cao." };
            // Z holds the base height; the element's Z range formulas below refer to it.
            d.Params.Add(Pm("Z", z0, true, "", "", "", "L", "cao đáy"));
            d.Params.Add(Pm("H", h, true, "1", "", "", "L", "chiều cao"));
            // Z1 is the formula "Z + H", so changing either parameter moves the top.
            var el = new Elem { Name = "Khối", Kind = "EXTR", Axis = "XY", Z0 = "Z", Z1 = "Z + H",
                Color = string.IsNullOrWhiteSpace(color) ? "200,200,200" : color };
            // Points are stored relative to (ox, oy): (1500, 2000) with origin (1000, 1000)
            // becomes "500, 1000".
            foreach (var p in pts) el.Pts.Add(F(p[0] - ox) + ", " + F(p[1] - oy));
            d.Elems.Add(el);
            return d;
        }

        /// <summary>
        /// Khối QUÉT tại chỗ: đường quét + tiết diện (u,v) → lưu cục bộ (đường trừ ox,oy);
        /// đáy tiết diện = tham số Z (cao đáy so với sàn tầng).
        /// </summary>
        public static Def InPlaceSweep(string name, List<double[]> path, List<double[]> prof,
            double ox, double oy, double z0, string color)
        {
            var d = new Def { Name = name, Category = "TAICHO",
                Note = "Mô hình tại chỗ: khối quét tiết diện dọc đường vẽ trong dự án (gờ, phào, len, bo viền). Z = cao đáy tiết diện so với sàn tầng." };
            d.Params.Add(Pm("Z", z0, true, "", "", "", "L", "cao đáy"));
            var el = new Elem { Name = "Khối quét", Kind = "SWEEP", Z0 = "Z",
                Color = string.IsNullOrWhiteSpace(color) ? "200,200,200" : color };
            // Only the path is shifted into local coordinates.
            foreach (var p in path) el.Pts.Add(F(p[0] - ox) + ", " + F(p[1] - oy));
            // Profile (u, v) points stay as given, with no origin subtracted.
            foreach (var p in prof) el.Prof.Add(F(p[0]) + ", " + F(p[1]));
            d.Elems.Add(el);
            return d;
        }

        /// <summary>
        /// Tra family con theo tên: family của dự án (Doc) trước, rồi nguồn bổ sung
        /// (ExtraResolve), rồi built-in. null = không có.
        /// </summary>
        static Def Resolve(Def parent, string name)
        {
            // A blank name resolves to nothing.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var f = parent.Doc != null ? Get(parent.Doc, name) : null;
            if (f == null && ExtraResolve != null)
            {
                // An exception from ExtraResolve is treated as not found, so the search falls
                // through to templates.
                try { f = ExtraResolve(name); }
                catch { f = null; }
            }
            if (f == null)
            {
                // Built-in templates are built one by one by index and matched by name, ignoring
                // case.
                for (int i = 0; i < TemplateNames.Length; i++)
                {
                    var t = Template(i);
                    if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) { f = t; break; }
                }
            }
            // A definition with no Doc takes the parent's, so its own nested lookups search the
            // same project.
            if (f != null && f.Doc == null) f.Doc = parent.Doc;
            return f;
        }

        /// <summary>
        /// Dựng family con (Ref) của một hình con: gán tham số theo Map, tính family con rồi
        /// xoay góc A và dời tới (x, y, z) vào Result cha; chặn lồng vòng / quá sâu.
        /// </summary>
        static void Nest(Def d, Elem el, Result r, Func<string, double> look, Func<string, double> coord,
            double x, double y, double z, List<string> chain)
        {
            // The top-level call starts the chain with the parent's name.
            chain = chain ?? new List<string> { d.Name };
            // The reference is checked against the chain before resolving, so a direct
            // self-reference fails early.
            if (chain.Any(n => string.Equals(n, el.Ref, StringComparison.OrdinalIgnoreCase)))
            {
                r.Errors.Add(el.Name + ": family lồng vòng (" + string.Join(" → ", chain) + " → " + el.Ref + ")");
                return;
            }
            var cd = Resolve(d, el.Ref);
            if (cd == null)
            {
                r.Errors.Add(el.Name + ": không có family con \"" + el.Ref + "\"");
                return;
            }
            // The resolved name is checked too, and a chain already longer than five names stops
            // nesting.
            if (chain.Any(n => string.Equals(n, cd.Name, StringComparison.OrdinalIgnoreCase)) || chain.Count > 5)
            {
                r.Errors.Add(el.Name + ": family lồng vòng / quá sâu (" + string.Join(" → ", chain) + " → " + cd.Name + ")");
                return;
            }
            // Map entries are "name = expression", evaluated in the parent's context. Entries with
            // no '=' or an empty name are skipped.
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in el.Map)
            {
                int eq = (k ?? "").IndexOf('=');
                if (eq <= 0) continue;
                string pn = k.Substring(0, eq).Trim();
                string ex = k.Substring(eq + 1).Trim();
                // An unknown child parameter is recorded as an error, but the remaining entries
                // still apply.
                if (cd.P(pn) == null) r.Errors.Add(el.Name + ": family con không có tham số \"" + pn + "\"");
                else map[pn] = coord(ex);
            }
            // The child gets its own copy of the chain, so sibling nests do not see each other's
            // entries.
            var sub = Eval(cd, string.IsNullOrWhiteSpace(el.RefType) ? null : el.RefType.Trim(), null, map,
                new List<string>(chain) { cd.Name });
            // Child errors are copied into the parent under the element's name, and nothing is
            // placed.
            if (!sub.Ok)
            {
                r.Errors.Add(el.Name + " (" + cd.Name + "): " + string.Join("; ", sub.Errors));
                return;
            }
            // A blank angle means no rotation.
            double ang = string.IsNullOrWhiteSpace(el.A) ? 0 : coord(el.A);
            double rad = ang * Math.PI / 180, c = Math.Cos(rad), s = Math.Sin(rad);
            bool ortho = Math.Abs(Math.Round(ang / 90) * 90 - ang) < 1e-9;
            // tp rotates about the child's origin and then moves to (x, y).
            Func<double, double, double[]> tp = (px, py) => new[] { x + px * c - py * s, y + px * s + py * c };
            // Child part names are prefixed with the element name to keep them apart in the
            // parent.
            string pre = el.Name + "/";
            // Parts show in plan only if both the child part and this element allow it. Boxes stay
            // boxes only at multiples of 90°.
            foreach (var b in sub.Boxes)
            {
                if (ortho)
                {
                    var a0 = tp(b.X0, b.Y0); var a1 = tp(b.X1, b.Y1);
                    r.Boxes.Add(new Box { Name = pre + b.Name,
                        X0 = Math.Min(a0[0], a1[0]), X1 = Math.Max(a0[0], a1[0]),
                        Y0 = Math.Min(a0[1], a1[1]), Y1 = Math.Max(a0[1], a1[1]),
                        Z0 = b.Z0 + z, Z1 = b.Z1 + z, Rgb = b.Rgb, Glass = b.Glass, Plan = b.Plan && el.Plan });
                }
                else
                    r.Solids.Add(new Solid { Name = pre + b.Name,
                        T = KtFamGeo.Xform(KtFamGeo.BoxMesh(b.X0, b.X1, b.Y0, b.Y1, b.Z0, b.Z1), x, y, z, ang),
                        Rgb = b.Rgb, Glass = b.Glass, Plan = b.Plan && el.Plan });
            }
            foreach (var so in sub.Solids)
                r.Solids.Add(new Solid { Name = pre + so.Name,
                    T = KtFamGeo.Xform(so.T, x, y, z, ang),
                    Rgb = so.Rgb, Glass = so.Glass, Plan = so.Plan && el.Plan });
            // Child plan lines are copied only when this element shows in plan.
            if (el.Plan)
            {
                foreach (var l in sub.Lines)
                {
                    if (l.Kind == "LINE")
                    {
                        var a = tp(l.V[0], l.V[1]); var e = tp(l.V[2], l.V[3]);
                        r.Lines.Add(new Shape2 { Kind = "LINE", V = new[] { a[0], a[1], e[0], e[1] } });
                    }
                    else if (l.Kind == "RECT")
                    {
                        var p = new[] { tp(l.V[0], l.V[1]), tp(l.V[2], l.V[1]), tp(l.V[2], l.V[3]), tp(l.V[0], l.V[3]) };
                        for (int i = 0; i < 4; i++)
                            r.Lines.Add(new Shape2 { Kind = "LINE",
                                V = new[] { p[i][0], p[i][1], p[(i + 1) % 4][0], p[(i + 1) % 4][1] } });
                    }
                    else if (l.Kind == "ARC")
                    {
                        var c0 = tp(l.V[0], l.V[1]);
                        r.Lines.Add(new Shape2 { Kind = "ARC", V = new[] { c0[0], c0[1], l.V[2], l.V[3] + ang, l.V[4] + ang } });
                    }
                }
            }
            // Void cut counts from the child add to the parent's totals.
            r.VoidCuts += sub.VoidCuts;
            r.VoidFails += sub.VoidFails;
        }

        static string F(double v)
        {
            // Values within 1e-6 of a whole number print as integers: 2.0000004 gives "2".
            if (Math.Abs(v - Math.Round(v)) < 1e-6) return Math.Round(v).ToString(IC);
            // Other values keep at most three decimals: 1.23456 gives "1.235".
            return v.ToString("0.###", IC);
        }

        static CadDictionary Root(CadDocument doc, bool make)
        {
            // An existing entry is returned; a new one is created and added only when make is
            // true.
            if (doc.RootDictionary.TryGetEntry(Dict, out CadDictionary root)) return root;
            if (!make) return null;
            root = new CadDictionary(Dict);
            doc.RootDictionary.Add(root);
            return root;
        }
    }
}
