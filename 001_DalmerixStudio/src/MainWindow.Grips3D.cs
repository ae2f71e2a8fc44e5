using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    public sealed partial class MainWindow : Window
    {
        void Live3DPicked(object o, bool shift)
        {
            if (Ed == null) return;
            var ent = o as Entity;
            // An entity from another open document is treated as no hit, so the call below gets an
            // empty list, the same as picking empty space.
            if (ent != null && !ReferenceEquals(ent.Document, Doc)) ent = null;   // thực thể của tệp khác: không thuộc bản vẽ đang mở
            // thêm vào bộ chọn dùng chung trên cửa sổ chính (đồng bộ PropView + nắm); Shift = thêm / bớt
            if (Ctl.SelectFrom3D(ent == null ? new List<Entity>() : new List<Entity> { ent }, shift) < 0)
            {   // lệnh đang chờ điểm / giá trị -> không được đụng selection
                AddHistory(Lang.T("Lệnh đang chờ điểm / giá trị — khung 3D chỉ chọn được lúc rảnh hoặc khi lệnh hỏi chọn đối tượng"));
                return;
            }
            if (ent != null)
            {
                if (Kx.Has(ent, "VNM_DN"))
                {
                    var g = DnCad.Get(ent);
                    // The group "NEN" falls through to the generic type and layer message below.
                    if (g != null && g.Length > 0 && g[0] != "NEN")
                    {
                        var ph = new System.Collections.Generic.List<string[]>();
                        string desc = KtDn3D.Describe(ent, ph);
                        // Entries labelled "Tầng" are left out of the summary line.
                        AddHistory(Lang.T("3D: chọn ") + Lang.T(desc) + string.Concat(ph.Where(q => q[0] != "Tầng").Select(q => " — " + Lang.T(q[0]) + " " + q[1]))
                                   + Lang.T(" (Shift + bấm: thêm / bớt; nháy đúp: đưa mặt bằng tới)"));
                        Pane3D.Invalidate();
                        return;
                    }
                }
                AddHistory(Lang.T("3D: chọn ") + PropModel.TypeName(ent) + (ent.Layer != null ? " — " + ent.Layer.Name : "")
                           + Lang.T(" (Shift + bấm: thêm / bớt; nháy đúp: đưa mặt bằng tới)"));
            }
            else if (o is DwgLinkRef dr) AddHistory(Lang.T("Liên kết Lorlefen: ") + dr.File + " — " + Lang.T(dr.Sub ?? dr.Cat ?? "") + (dr.E != null ? " (" + dr.E.Handle.ToString("X") + ")" : ""));
            else if (o is IfcProd ip) AddHistory(Lang.T("Liên kết IFC: ") + ip.Type + (string.IsNullOrEmpty(ip.Name) ? "" : " — " + ip.Name) + (string.IsNullOrEmpty(ip.Storey) ? "" : " — " + ip.Storey) + " (#" + ip.Id + ")");
            Pane3D.Invalidate();
        }

        /// <summary> Mở lại tệp (đã sửa bên ngoài): mở bản mới, bỏ tab cũ. </summary>
        async void ReloadFromFile(string path)
        {
            string full; try { full = Path.GetFullPath(path); } catch { full = path; }
            var old = TabOf(full);
            // The path is restored below in every case except when the old tab is replaced, so
            // clearing it here is only temporary.
            if (old != null) { old.Path = ""; if (old == Cur) DocPath = ""; }   // OpenPath se tao tab moi
            bool ok = false;
            try { ok = await OpenPath(full, true); } catch (Exception ex) { AddHistory("Không mở lại được " + full + ": " + ex.Message); }
            // If the old tab was closed while the file was reopening, there is nothing left to
            // restore or remove.
            if (old == null || !Tabs.Contains(old)) return;
            // The old tab keeps its path back if reopening failed or if it is still current, so it
            // is never left with an empty path.
            if (!ok || old == Cur) { old.Path = full; if (old == Cur) DocPath = full; return; }   // giữ tab cũ nếu không mở lại được thật
            Tabs.Remove(old); ForgetTab(old); RefreshDocTabs();
        }

        static double[] OwnerBox(Dalmerix.Studio.Model3D m, object o)
        {
            double x0 = double.MaxValue, y0 = x0, z0 = x0, x1 = double.MinValue, y1 = x1, z1 = x1;
            foreach (var it in m.Items)
            {
                if (it.Owner != o || it.P == null) continue;
                var p = it.P;
                // Points are read in steps of 3 (x, y, z). A trailing incomplete triple is
                // ignored.
                for (int i = 0; i + 2 < p.Length; i += 3)
                {
                    x0 = Math.Min(x0, p[i]); x1 = Math.Max(x1, p[i]);
                    y0 = Math.Min(y0, p[i + 1]); y1 = Math.Max(y1, p[i + 1]);
                    z0 = Math.Min(z0, p[i + 2]); z1 = Math.Max(z1, p[i + 2]);
                }
            }
            // If the owner has no points, the sentinels stay inverted (x1 < x0) and null is
            // returned.
            return x1 >= x0 ? new[] { x0, y0, z0, x1, y1, z1 } : null;
        }

        /// <summary> Nắm sửa trực tiếp trên khung 3D — chỉ khi đúng 1 đối tượng đang chọn, khung 3D đang bật
        /// và lệnh đang rảnh. Các bộ: cửa (cách/cao/bậu), tường (cao/lệch chân + nắm trên khung),
        /// nội thất và kết cấu. </summary>
        System.Collections.Generic.List<Grip3D> LiveGrips()
        {
            // Grips exist only for exactly one selected object, with the live view on and no
            // command waiting.
            if (Ed == null || live == null || !Ctl.IsIdle || Ed.Selection.Count != 1) return null;
            var o = Ed.Selection.First();
            var b = OwnerBox(live.Model, o); if (b == null) return null;
            var gs = new System.Collections.Generic.List<Grip3D>();
            var doc = Doc; var ed = Ed;
            var ins = o as Insert;
            // cửa / cửa sổ có tường chủ
            if (ins != null && KtTempDims.HostSource(doc, ins) != null)
            {
                double h = 0, sill = 0;
                // KT_QTY slot 4 holds the height and slot 5 the sill. A missing or non-double
                // value leaves it at 0, which hides the height grip below.
                List<object> q = Kx.Values(ins, "KT_QTY"); if (q.Count >= 5 && q[4] is double d1) h = d1; if (q.Count >= 6 && q[5] is double d2) sill = d2;
                double cx = (b[0] + b[3]) / 2, cy = (b[1] + b[4]) / 2, z0 = b[2];
                // cách: nắm theo hướng của kích thước tạm bên trái
                var tds = KtTempDims.Of(doc, ins); var cl = tds != null ? tds.FirstOrDefault(t => t.Left) : null;   // chiều dài hiện tại = trục tham chiếu trên tường (Left), xem KtTempDims
                if (cl != null)
                {
                    // With no known height, 2000 is used only to place the grip. Example: sill 900
                    // and h 0 put the grip at z0 + 900 + 1000.
                    gs.Add(new Grip3D { X = cx, Y = cy, Z = z0 + sill + (h > 0 ? h : 2000) * 0.5, Ax = Math.Cos(cl.A), Ay = Math.Sin(cl.A), Az = 0, Name = "cách " + cl.RefWhat,
                        Value = cl.Value, Step = 10, Owner = ins, Apply = v => KtTempDims.Apply(ed, cl, v) });
                }
                if (h > 0) gs.Add(new Grip3D { X = cx, Y = cy, Z = z0 + sill + h, Az = 1, Name = "cao cửa", Value = h, Step = 10, Min = 300,
                    Owner = ins, Apply = v => KtTypes.SetDoorHeight(ed, ins, v) });
                // A window on layer KT-CUA-SO gets a sill grip even when its sill is 0. Other
                // openings get one only when the sill is above zero.
                if ((ins.Layer != null && string.Equals(ins.Layer.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase)) || sill > 0)
                    gs.Add(new Grip3D { X = cx, Y = cy, Z = z0 + sill, Az = 1, Name = "cao bậu", Value = sill, Step = 10, Min = 0, Max = 10000,
                    Owner = ins, Apply = v => KtTypes.SetDoorSill(ed, ins, v) });
            }
            else if (KtModel.IsWall(o) && Kx.Values(o, "KT_QTY").Count >= 5)
            {
                double zT = b[5];
                double cx = (b[0] + b[3]) / 2, cy = (b[1] + b[4]) / 2;
                double gx = cx, gy = cy;
                // nắm đặt tại tâm tam giác mặt trên gần tâm hộp nhất
                double bestD = double.MaxValue;
                foreach (var it in live.Model.Items)
                {
                    if (it.Owner != (object)o || !it.Face) continue;
                    var p = it.P;
                    // Face data is read as triangles of 9 numbers. A trailing partial triangle is
                    // ignored.
                    for (int j = 0; j + 8 < p.Length; j += 9)
                    {
                        // Only triangles with all three corners within 1 unit of the box top count
                        // as the top face. Side and bottom faces are skipped.
                        if (Math.Abs(p[j + 2] - zT) > 1.0 || Math.Abs(p[j + 5] - zT) > 1.0 || Math.Abs(p[j + 8] - zT) > 1.0) continue;
                        double mx = (p[j] + p[j + 3] + p[j + 6]) / 3, my = (p[j + 1] + p[j + 4] + p[j + 7]) / 3;
                        double d = (mx - cx) * (mx - cx) + (my - cy) * (my - cy);
                        if (d < bestD) { bestD = d; gx = mx; gy = my; }
                    }
                }
                // The height comes from the rendered box and is rounded to whole units.
                gs.Add(new Grip3D { X = gx, Y = gy, Z = zT, Az = 1, Name = "cao tường", Value = Math.Round(b[5] - b[2]), Step = 50, Min = 100,
                    Owner = o, Apply = v => KtTypes.SetWallHeight(ed, o, v) });
                double lt = Kt3D.WallOffsets(o)[0];
                gs.Add(new Grip3D { X = gx, Y = gy, Z = b[2], Az = 1, Name = "lệch chân tường", Value = lt, Step = 10, Min = -100000, Max = 100000,
                    Owner = o, Apply = v => KtTypes.SetWallOffset(ed, o, 0, v) });
                // A failure while building the outline grips is swallowed, so the height and
                // offset grips already added are still returned.
                try { WallGrips(o, b, gs); } catch { }
            }
            else if (ins != null && KtSchedules.IsFurniture(ins)) FurnGrips(ins, b, gs);
            else if (ins != null && KcMembers.IsKc(Doc, ins)) KcGrips(ins, b, gs);
            return gs;
        }

        internal string Move3D(double dx, double dy, bool copy)
        {
            if (Ed == null || Ed.Selection.Count == 0) return Lang.T("3D: chưa chọn đối tượng");
            var ed = Ed; var sel = ed.Selection.ToList();
            var targets = KtModel.ExpandIfKt(Doc, sel, false);
            ed.Begin(copy ? "Chép trong 3D" : "Dời trong 3D");
            try
            {
                if (copy)
                {
                    var cl = ed.Copy(targets, dx, dy);             // chỉ các bản sao; bản gốc đứng yên
                    var nd = KtEdit.DoorHosts(cl);
                    if (nd.Count > 0) KtEdit.RebuildHosts(ed, nd);
                    // chọn các bản sao cùng kiểu với đối tượng đã chọn
                    Ctl.SelectFrom3D(cl.Where(n => sel.Any(o => o.GetType() == n.GetType())).ToList(), false);
                }
                else
                {
                    // Door hosts are collected before Move, so the lookup runs on the doors at
                    // their old positions. The hosts are then rebuilt after the move.
                    var nd = KtEdit.DoorHosts(targets); ed.Move(targets, dx, dy);
                    if (nd.Count > 0) KtEdit.RebuildHosts(ed, nd);
                }
            }
            catch (Exception ex) { return Lang.T("3D: lỗi ") + ex.Message; }
            finally { ed.End(); }
            // The count is the user's selection, not the expanded target list, so it can be lower
            // than the number of objects that actually moved.
            return Lang.T(copy ? "3D: đã chép " : "3D: đã dời ") + sel.Count + Lang.T(" đối tượng") + " (" + PropModel.F(dx) + ", " + PropModel.F(dy) + ")" + (string.IsNullOrEmpty(ed.AutoNote) ? "" : " — " + ed.AutoNote);
        }

        /// <summary> Hình chữ nhật theo trục của vòng: đúng 4 đỉnh, mỗi đỉnh nằm trên cạnh hộp bao —
        /// trả về {x0, y0, x1, y1}; đa giác khác trả null. </summary>
        static double[] RectOf(double[] l)
        {
            var pts = new List<double[]>();
            for (int i = 0; i + 1 < l.Length; i += 2) pts.Add(new[] { l[i], l[i + 1] });
            // A closing point equal to the first one is dropped only when there are more than 4
            // points. For example, 5 points with the last equal to the first leave 4 corners.
            if (pts.Count > 4 && Math.Abs(pts[0][0] - pts[pts.Count - 1][0]) < 1e-6 && Math.Abs(pts[0][1] - pts[pts.Count - 1][1]) < 1e-6)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count != 4) return null;
            double x0 = pts.Min(q => q[0]), x1 = pts.Max(q => q[0]), y0 = pts.Min(q => q[1]), y1 = pts.Max(q => q[1]);
            // Every corner must lie within 0.5 of a left or right edge and of a bottom or top
            // edge. A slanted quadrilateral fails this test.
            if (pts.Any(q => (Math.Abs(q[0] - x0) > .5 && Math.Abs(q[0] - x1) > .5) || (Math.Abs(q[1] - y0) > .5 && Math.Abs(q[1] - y1) > .5))) return null;
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary> Nắm trên khung cho tường: tường rỗng 2 vòng chữ nhật → dời từng cạnh ngoài;
        /// tường 1 vòng chữ nhật → dời cả tường theo phương vuông góc và kéo các đầu tường tự do. </summary>
        void WallGrips(Entity w, double[] b, System.Collections.Generic.List<Grip3D> gs)
        {
            var ed = Ed; var doc = Doc;
            Entity src = w;                                        // tường lặp nguồn: kéo nguồn
            ulong h0 = Kx.Handle(w, "KT_HOSTW"); ACadSharp.CadObject o0;
            // A wall repeated from a source, marked by a KT_HOSTW handle, takes its outline from
            // that source. Its grips therefore stretch the source.
            if (h0 != 0 && doc.TryGetCadObject<ACadSharp.CadObject>(h0, out o0) && o0 is Entity e0) src = e0;
            var loops = KtEdit.Loops(src); double zm = (b[2] + b[5]) / 2;
            if (loops.Count == 2)
            {
                // tường rỗng 2 vòng chữ nhật: vòng lớn = mép ngoài, vòng nhỏ = hốc trong
                var o = RectOf(loops[0]); var ig = RectOf(loops[1]);
                if (o == null || ig == null) return;
                // The loop with the larger area is taken as the outer edge, whatever order Loops
                // returns them in.
                var outer = (o[2] - o[0]) * (o[3] - o[1]) >= (ig[2] - ig[0]) * (ig[3] - ig[1]) ? o : ig;
                var inner = ReferenceEquals(outer, o) ? ig : o;   // vòng còn lại
                // Grips are offered only when the inner rectangle lies strictly inside the outer
                // one on all four sides.
                if (!(inner[0] > outer[0] && inner[2] < outer[2] && inner[1] > outer[1] && inner[3] < outer[3])) return;
                foreach (var (edge, mid, outn) in new[] {
                    (new[] { outer[0] - 1, outer[1] - 1, outer[2] + 1, inner[1] + 1 }, new[] { (outer[0] + outer[2]) / 2, outer[1] }, new[] { 0.0, -1.0 }),
                    (new[] { outer[0] - 1, inner[3] - 1, outer[2] + 1, outer[3] + 1 }, new[] { (outer[0] + outer[2]) / 2, outer[3] }, new[] { 0.0, 1.0 }),
                    (new[] { outer[0] - 1, outer[1] - 1, inner[0] + 1, outer[3] + 1 }, new[] { outer[0], (outer[1] + outer[3]) / 2 }, new[] { -1.0, 0.0 }),
                    (new[] { inner[2] - 1, outer[1] - 1, outer[2] + 1, outer[3] + 1 }, new[] { outer[2], (outer[1] + outer[3]) / 2 }, new[] { 1.0, 0.0 }) })
                    gs.Add(new Grip3D { X = mid[0] + outn[0] * 60, Y = mid[1] + outn[1] * 60, Z = zm, Ax = outn[0], Ay = outn[1], Name = "dời cạnh tường", Value = 0, Step = 10, Min = -1e7, Max = 1e7,
                        Owner = w, Apply = v => { var r = KtEdit.Stretch(ed, edge, v * outn[0], v * outn[1]); return r != null && r.StartsWith("Không") ? r : null; } });
                return;
            }
            if (loops.Count != 1) return;
            var l = RectOf(loops[0]);
            if (l == null) return;
            double x0 = l[0], y0 = l[1], x1 = l[2], y1 = l[3];
            // A square outline counts as horizontal.
            bool horiz = (x1 - x0) >= (y1 - y0);
            double ax = horiz ? 1 : 0, ay = horiz ? 0 : 1, nx = -ay, ny = ax;
            double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
            double[] box = { x0 - 1, y0 - 1, x1 + 1, y1 + 1 };
            // The grip sits on the wall face that the normal points to, pushed 60 units further
            // out.
            gs.Add(new Grip3D { X = mx + nx * (horiz ? (y1 - y0) / 2 : (x1 - x0) / 2) + nx * 60, Y = my + ny * (horiz ? (y1 - y0) / 2 : (x1 - x0) / 2) + ny * 60, Z = zm, Ax = nx, Ay = ny, Name = "dời tường", Value = 0, Step = 10, Min = -1e7, Max = 1e7,
                Owner = w, Apply = v => { var r = KtEdit.Stretch(ed, box, v * nx, v * ny); return r != null && r.StartsWith("Không") ? r : null; } });
            // đầu tường tự do: không tường nào khác chạm vào đầu hay bao quanh điểm ngay ngoài đầu
            System.Func<double[], double, double, bool> lonely = (eb, px2, py2) =>
            {
                foreach (var e in doc.Entities)
                {
                    if (ReferenceEquals(e, w) || ReferenceEquals(e, src) || !(KtModel.IsWall(e) || KtModel.IsSource(e))) continue;
                    if (KtModel.IsWall(e) && Kx.Has(e, "KT_HOSTW")) continue;   // tường lặp từ nguồn: bỏ qua
                    var lp = KtEdit.Loops(e); int cnt = 0;
                    foreach (var fp in lp)
                    {
                        for (int i = 0; i + 1 < fp.Length; i += 2)                      // có đỉnh chạm đầu tường
                            if (fp[i] >= eb[0] && fp[i] <= eb[2] && fp[i + 1] >= eb[1] && fp[i + 1] <= eb[3]) return false;
                        if (KtWalls.Inside(fp, px2, py2)) cnt++;
                    }
                    // An odd number of loops containing the probe point means the point is inside
                    // that wall, which follows the even-odd rule.
                    if (cnt % 2 == 1) return false;
                }
                return true;
            };
            foreach (double s in new[] { -1.0, 1.0 })
            {
                double ex = horiz ? (s < 0 ? x0 : x1) : mx, ey = horiz ? my : (s < 0 ? y0 : y1);
                var eb = horiz ? new[] { ex - 1, y0 - 1, ex + 1, y1 + 1 } : new[] { x0 - 1, ey - 1, x1 + 1, ey + 1 };
                // The probe point lies 3 units beyond the wall end, along the wall axis.
                if (lonely(eb, ex + ax * s * 3, ey + ay * s * 3))
                    gs.Add(new Grip3D { X = ex + ax * s * 60, Y = ey + ay * s * 60, Z = zm, Ax = ax * s, Ay = ay * s, Name = "đầu tường", Value = 0, Step = 10, Min = -1e7, Max = 1e7,
                        Owner = w, Apply = v => { var r = KtEdit.Stretch(ed, eb, v * ax * s, v * ay * s); return r != null && r.StartsWith("Không") ? r : null; } });
            }
        }

        /// <summary> Nắm trên khung cho nội thất: dời dọc / ngang theo trục khối (ins.Rotation), xoay quanh
        /// tâm mặt bằng của khối, cao độ đặt (Z chèn). Các nắm dời và xoay đặt trên đỉnh khối. </summary>
        void FurnGrips(Insert ins, double[] b, System.Collections.Generic.List<Grip3D> gs)
        {
            var ed = Ed;
            // (vx, vy) is the block's X axis turned 90°, used for the sideways move.
            double th = ins.Rotation, ux = Math.Cos(th), uy = Math.Sin(th), vx = -uy, vy = ux;
            double mx = (b[0] + b[3]) / 2, my = (b[1] + b[4]) / 2, topz = b[5] + 60;
            // tâm xoay = tâm hộp mặt bằng của khối, quy về toạ độ bản vẽ
            var pb = KtFurn3D.PlanBox(ins);
            // Without a plan box, each half-size defaults to 300 and the rotation centre is the
            // insert point.
            double halfU = 300, halfV = 300, pcx = ins.InsertPoint.X, pcy = ins.InsertPoint.Y;
            if (pb != null)
            {
                // The block-local plan centre is scaled, then rotated by the insert rotation.
                // Example: a local centre (100, 0) at 90° lands 100 units along +Y from the insert
                // point.
                double rx = (pb[0] + pb[2]) / 2 * ins.XScale, ry = (pb[1] + pb[3]) / 2 * ins.YScale;
                pcx = ins.InsertPoint.X + rx * ux - ry * uy; pcy = ins.InsertPoint.Y + rx * uy + ry * ux;
                // A half-size never drops below 150, so the grips do not crowd together on small
                // blocks.
                halfU = Math.Max(150, (pb[2] - pb[0]) * Math.Abs(ins.XScale) / 2d);
                halfV = Math.Max(150, (pb[3] - pb[1]) * Math.Abs(ins.YScale) / 2d);
            }
            var target = new List<Entity> { ins };
            gs.Add(new Grip3D { X = mx - ux * halfU * 0.5, Y = my - uy * halfU * 0.5, Z = topz, Ax = ux, Ay = uy, Name = "dời dọc", Value = 0,
                Step = 10, Min = -1e7, Max = 1e7, Owner = ins, Apply = v => { ed.Move(target, v * ux, v * uy); return null; } });
            gs.Add(new Grip3D { X = mx - vx * halfV * 0.5, Y = my - vy * halfV * 0.5, Z = topz, Ax = vx, Ay = vy, Name = "dời ngang", Value = 0,
                Step = 10, Min = -1e7, Max = 1e7, Owner = ins, Apply = v => { ed.Move(target, v * vx, v * vy); return null; } });
            // The axis is scaled by the arc length of one degree at radius r, so dragging one step
            // along it turns by about a degree. Example: r = 450 gives an axis length of about
            // 7.85.
            var r = halfU + 150; var ra = r * Math.PI / 180;
            gs.Add(new Grip3D { X = mx + ux * r, Y = my + uy * r, Z = topz, Ax = vx * ra, Ay = vy * ra, Name = "xoay", Unit = "°", Value = 0,
                Step = 15, Min = -180, Max = 180, Owner = ins, Apply = v => { ed.Rotate(target, pcx, pcy, v * Math.PI / 180); return null; } });
            gs.Add(new Grip3D { X = mx, Y = my, Z = b[2], Az = 1, Name = "cao độ đặt", Value = Math.Round(ins.InsertPoint.Z),
                Step = 10, Min = -1e5, Max = 1e5, Owner = ins, Apply = v => SetInsertElevation(ins, v) });
        }

        /// <summary> Phóng nhanh trên mặt bằng tới tập thực thể (theo handle) → bố cục Model. </summary>
        public bool ZoomToHandles(System.Collections.Generic.IEnumerable<ulong> hs)
        {
            if (Ed == null) return false;
            if (CurLayout != null) SetLayout(null);                         // phóng tới là việc trên MÔ HÌNH, không phải trên bố cục giấy
            var set = new HashSet<ulong>(hs);
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in Ed.ModelCs.Scene.Items)
            {
                // Items with an inverted bounding box carry no extent and are skipped.
                if (p.Owner is not Entity e || !set.Contains(e.Handle) || p.Bx1 < p.Bx0) continue;
                x0 = Math.Min(x0, p.Bx0); y0 = Math.Min(y0, p.By0);
                x1 = Math.Max(x1, p.Bx1); y1 = Math.Max(y1, p.By1);
            }
            if (x1 < x0) return false;
            // Example: a 10000 × 6000 extent is padded by 400 on every side.
            double pad = Math.Max(x1 - x0, y1 - y0) * .04;            // đệm nhỏ để không dính mép
            // The current view is pushed before zooming, so it can be returned to.
            View.View.Push();
            View.ZoomTo(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
            return true;
        }

        /// <summary> Phóng tới 1 thực thể (cột/tường): bố cục Model, có đệm. </summary>
        public void ZoomToEntity(Entity e)
        {
            if (Ed == null || e == null) return;
            if (CurLayout != null) SetLayout(null);
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (var p in Ed.ModelCs.Scene.Items)
            {
                if (!ReferenceEquals(p.Owner, e) || p.Bx1 < p.Bx0) continue;
                x0 = Math.Min(x0, p.Bx0); y0 = Math.Min(y0, p.By0);
                x1 = Math.Max(x1, p.Bx1); y1 = Math.Max(y1, p.By1);
            }
            if (x1 < x0) return;
            // Example: a 400-wide column gets the 2000 minimum, and a 3000-long wall gets 4500 on
            // every side.
            double pad = Math.Max(Math.Max(x1 - x0, y1 - y0) * 1.5, 2000);   // đệm rộng để thấy cả xung quanh
            View.View.Push();
            View.ZoomTo(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
        }

        /// <summary> Mở khung nhìn 3D có tên: ghi lại làm khung nhìn cuối, đặt qua hook nếu có. </summary>
        public void OpenNamedView(View3DState v)
        {
            if (v == null) return;
            ScriptCmds.LastView3D = v;
            AddHistory(ScriptCmds.View3DSetHook != null ? ScriptCmds.View3DSetHook(v) : v.Name);
        }

        /// <summary> Mở 3D kiểu AutoCAD: mở khung nếu chưa có, rồi đặt góc NHÌN (dir) + CẮT hộp (box; null = cả mô hình). </summary>
        public void Open3DView(double[] dir, double[] box, string title)
        {
            ShowLive3D(true);
            if (Pane3D == null) return;
            Pane3D.Title = title ?? "3D";
            Pane3D.BoxOn = box != null;
            if (box != null) Pane3D.Box = box;
            // dir must hold at least three components, for x, y and z.
            Pane3D.SetDir(dir[0], dir[1], dir[2], animated: true);
            SyncLive3DMenu();
        }

        void SectionBoxToggle()
        {   // bật khung 3D nếu chưa có
            if (!Live3DOn) ShowLive3D(true);
            if (Pane3D == null) return;
            if (Pane3D.BoxOn) { Pane3D.BoxOn = false; Pane3D.Title = "3D"; AddHistory(Lang.T("Hộp cắt: tắt")); }
            else
            {
                // đặt hộp mặc định bao mô hình trước khi bật
                var m0 = LiveNow() != null ? live.Model : null;
                // An existing box is kept. A default is built only when there is none and the live
                // model is not empty.
                if (Pane3D.Box == null && m0 != null && !m0.Empty)
                {
                    // Example: a model spanning 0 to 10000 in x gives a box from −300 to 10300.
                    double mg = 300;
                    Pane3D.Box = new[] { m0.X0 - mg, m0.Y0 - mg, m0.Z0 - mg, m0.X1 + mg, m0.Y1 + mg, m0.Z1 + mg };
                }
                // With no box and no model the box stays off, and the menu is still resynced.
                if (Pane3D.Box == null) { AddHistory(Lang.T("Chưa có mô hình 3D để đặt hộp cắt")); SyncLive3DMenu(); return; }
                Pane3D.BoxOn = true;
                AddHistory(Lang.T("Hộp cắt: bật — kéo các nắm tròn xanh để cắt mô hình theo từng mặt hộp"));
            }
            Pane3D.Invalidate(); SyncLive3DMenu();
        }

        System.Collections.Generic.List<object> ItemsDirs()
        {
            var l = new System.Collections.Generic.List<object>();
            foreach (var (name, dir) in new[] { ("Trên", new[] { 0.0, 0.0, 1.0 }), ("Trước (Nam)", new[] { 0.0, -1.0, 0.0 }), ("Sau (Bắc)", new[] { 0.0, 1.0, 0.0 }),
                     ("Trái (Tây)", new[] { -1.0, 0.0, 0.0 }), ("Phải (Đông)", new[] { 1.0, 0.0, 0.0 }),
                     (null, null), ("Đẳng cự Tây Nam", new[] { -1.0, -1.0, 1.0 }), ("Đẳng cự Đông Nam", new[] { 1.0, -1.0, 1.0 }),
                     ("Đẳng cự Đông Bắc", new[] { 1.0, 1.0, 1.0 }), ("Đẳng cự Tây Bắc", new[] { -1.0, 1.0, 1.0 }) })
            {
                // A null name marks the place of a menu separator.
                if (name == null) { l.Add(new Separator()); continue; }
                var d = dir;
                l.Add(Mi3(name, () => Pane3D.SetDir(d[0], d[1], d[2], animated: true)));
            }
            return l;
        }

        System.Collections.Generic.List<object> ItemsStyles()
        {
            var l = new System.Collections.Generic.List<object>();
            foreach (var (name, sty) in new[] { ("Khung dây", VisualStyle3D.Wire), ("Khuất", VisualStyle3D.Hidden), ("Tô bóng", VisualStyle3D.Shaded),
                     ("Tô bóng có cạnh", VisualStyle3D.ShadedEdges), ("Màu đồng nhất", VisualStyle3D.Consistent), ("Thực tế", VisualStyle3D.Realistic) })
            {
                var s = sty;
                l.Add(Mi3(name, () => SetLiveStyle(s), Pane3D.VStyle == s));
            }
            return l;
        }

        static string ShadowLabel() => (Gfx3D.Shadows ? "☀ " : "") + Lang.T("Bóng đổ") + (Gfx3D.Shadows ? " ✓" : "");

        System.Collections.Generic.List<object> ItemsDetail()
        {
            var l = new System.Collections.Generic.List<object>();
            // k copies i because the for variable is shared across iterations. Without the copy,
            // every item would call SetDetail(3).
            for (int i = 0; i < 3; i++) { int k = i; l.Add(Mi3(Gfx3D.DetailNames[i], () => SetDetail(k), Gfx3D.Detail == i)); }
            return l;
        }

        /// <summary>
        /// With no 3D pane, ShadedEdges is reported as the style.
        /// </summary>
        internal VisualStyle3D Cur3DStyle() => Pane3D == null ? VisualStyle3D.ShadedEdges : Pane3D.VStyle;

    }

}
