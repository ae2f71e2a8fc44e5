/*
 * Runs command-line drafting commands as iterators of prompts. Each command yields an Ask, reads
 * the answer after the yield resumes, and stops with yield break once None is set. ARRAY builds a
 * list of 2D transforms and passes them, with the grouped selection, to a single copy call. 3DPOLY
 * and 3DFACE turn picked points into new entities at Z 0. The other commands change image values,
 * report on multileaders or viewport scale, or write text reports of entities and their extended
 * data. Two registration methods link command names and aliases to these handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    /// Lệnh kiểu acad (batch 59): BSAVE (lưu block đang BEDIT, ≈ SAVE trong BEDIT), IMAGEADJUST (chỉnh tương
    /// phản/mờ/độ sang IMAGE — IntegerPrompt như AutoCAD IMAGE option 7), MLEADERCOLLECT (GOM MLEADER — Lorlefen báo thiếu nếu MLEADER dùng nội dung block,
    /// không nuốt lặng), QVDRAWINGCLOSE/QVLAYOUTCLOSE (Lorlefen không có cửa sổ quickview nên báo đã đóng).
    /// Lệnh acad còn lại (batch 61): DBLIST (liệt kê mọi đối tượng kèm handle), VPSCALE (tỉ lệ khung nhìn Layout),
    /// XDLIST (xem XDATA của một đối tượng).
    public static partial class ScriptCmds
    {
        // ---- ARRAY dòng lệnh (Rectangular / Polar) ----
        static IEnumerable<Ask> ArrayCli(ScriptCtx c)
        {
            yield return c.Select(L("chọn đối tượng", "Select objects:"));
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            var sel = c.Group(c.R.Sel);
            yield return c.Key(L("kiểu mảng [Rectangular chữ nhật / Polar tròn] <R>", "Enter the type of array [Rectangular/Polar] <R>:"), "RECTANGULAR POLAR", "RECTANGULAR");
            if (c.R.None) yield break;
            var xs = new List<Xf2>();
            if (c.R.Is("POLAR"))
            {
                yield return c.Point(L("tâm mảng", "Specify center point of array or [Base]:"), null, "BASE", null);
                if (c.R.None) yield break;
                if (c.R.Is("BASE"))
                {
                    yield return c.Point(L("điểm gốc của đối tượng", "Specify base point of objects:"), null, null, null);
                    if (c.R.None) yield break;
                    yield return c.Point(L("tâm mảng", "Specify center point of array:"), null, null, null);
                    if (c.R.None) yield break;
                }
                // In the Base branch the base-point answer is replaced by the centre answer, so
                // ctr always holds the last point given.
                var ctr = c.R.P;
                var an = c.Number(L("số phần tử", "Enter the number of items in the array"), null, null, false, false, null); an.Int = true;
                yield return an;
                if (c.R.None) yield break;
                // The count is made positive and then rounded, so an entry of -5.6 gives 6 items.
                int n = (int)Math.Round(Math.Abs(c.R.Num));
                if (n < 2) { c.Note(L("Cần ≥ 2 phần tử", "Value must be 2 or greater.")); yield break; }
                yield return c.Number(L("góc điền (+ ngược kim, − thuận kim)", "Specify the angle to fill (+=ccw, -=cw)"), 360, ctr, false, true, null);
                if (c.R.None) yield break;
                double fill = c.R.Num;
                if (Math.Abs(fill) < 1e-9) { c.Note(L("Góc điền phải ≠ 0", "Angle to fill must be nonzero.")); yield break; }
                yield return c.Key(L("xoay đối tượng theo mảng? [Yes / No] <Y>", "Rotate arrayed objects? [Yes/No] <Y>:"), "YES NO", "YES");
                if (c.R.None) yield break;
                bool rotate = !c.R.Is("NO");
                // vòng tròn kín chia n khoảng, cung hở chia n-1 khoảng
                double step = (Math.Abs(Math.Abs(fill) - 360) < 1e-9 ? fill / n : fill / (n - 1)) * Math.PI / 180;
                var box = BoxOfSel(c, sel);
                double mx = (box[0] + box[2]) / 2, my = (box[1] + box[3]) / 2;
                // j starts at 1 because the original objects are item 0, so xs holds n-1
                // transforms.
                for (int j = 1; j < n; j++)
                {
                    double ang = step * j;
                    if (rotate) xs.Add(Xf2.Rotate(ctr.X, ctr.Y, ang));
                    else
                    {
                        // Without rotation, only the centre of the selection's bounding box is
                        // rotated about ctr, and the objects are moved by that displacement. For
                        // example, with ctr (0,0), mid (10,0) and 90°, the centre goes to (0,10),
                        // giving a move of (-10,10).
                        double nx = ctr.X + (mx - ctr.X) * Math.Cos(ang) - (my - ctr.Y) * Math.Sin(ang);
                        double ny = ctr.Y + (mx - ctr.X) * Math.Sin(ang) + (my - ctr.Y) * Math.Cos(ang);
                        xs.Add(Xf2.Move(nx - mx, ny - my));
                    }
                }
            }
            else
            {
                var ar = c.Number(L("số hàng (---)", "Enter the number of rows (---)"), 1, null, false, false, null); ar.Int = true;
                yield return ar;
                if (c.R.None) yield break;
                // Unlike the polar count, a zero or negative entry is clamped to 1 rather than
                // made positive.
                int rows = Math.Max(1, (int)Math.Round(c.R.Num));
                var ac = c.Number(L("số cột (|||)", "Enter the number of columns (|||)"), 1, null, false, false, null); ac.Int = true;
                yield return ac;
                if (c.R.None) yield break;
                int cols = Math.Max(1, (int)Math.Round(c.R.Num));
                // A 1×1 grid would make no copies, so the command ends here.
                if (rows * cols < 2) { c.Note(L("Mảng một phần tử", "One-element array, nothing to do.")); yield break; }
                double dr = 0, dc = 0;
                if (rows > 1)
                {
                    yield return c.Number(cols > 1 ? L("khoảng giữa các hàng", "Enter the distance between rows or specify unit cell (---)") : L("khoảng giữa các hàng", "Enter the distance between rows (---)"), null, null, true, false, null);
                    if (c.R.None) yield break;
                    dr = c.R.Num;
                }
                if (cols > 1)
                {
                    yield return c.Number(L("khoảng giữa các cột", "Specify the distance between columns (|||)"), null, null, true, false, null);
                    if (c.R.None) yield break;
                    dc = c.R.Num;
                }
                var ucs = c.C.Ucs;
                // The origin cell is skipped because the originals fill it. Each offset is rotated
                // by the UCS angle. For example, at 90° a column offset of dx=5, dy=0 becomes a
                // move of (0,5).
                for (int q = 0; q < rows; q++)
                    for (int r = 0; r < cols; r++)
                    {
                        if (q == 0 && r == 0) continue;
                        double dx = r * dc, dy = q * dr;
                        xs.Add(Xf2.Move(dx * Math.Cos(ucs.Ang) - dy * Math.Sin(ucs.Ang), dx * Math.Sin(ucs.Ang) + dy * Math.Cos(ucs.Ang)));
                    }
            }
            // The item count in the label adds one for the originals.
            c.Ed.CopyXform(sel, xs, L("Mảng " + (xs.Count + 1) + " phần tử", "ARRAY " + (xs.Count + 1) + " items"), null);
            // Copies made by this call are passed to the rebuild step only while AutoRebuild is
            // on.
            if (KtEdit.AutoRebuild)
                KtEdit.RebuildHosts(c.Ed, KtEdit.DoorHosts(c.Ed.LastCopyPairs.Select(p => p.Value).ToList()));
            c.Note(L("Đã tạo mảng " + (xs.Count + 1) + " phần tử", (xs.Count + 1) + " items arrayed."));
        }

        /// <summary>
        /// Returns x0, y0, x1, y1 as the union of the primitive bounds of the selection.
        /// </summary>
        static double[] BoxOfSel(ScriptCtx c, IEnumerable<Entity> sel)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in c.PrimsOf(sel, 40000))
            {
                // A primitive whose minimum X is past its maximum has no usable bounds, so it is
                // skipped.
                if (p.Bx0 > p.Bx1) continue;
                x0 = Math.Min(x0, p.Bx0); y0 = Math.Min(y0, p.By0);
                x1 = Math.Max(x1, p.Bx1); y1 = Math.Max(y1, p.By1);
            }
            // If no primitive added any bounds, x0 still holds MaxValue, and the method returns
            // four zeros instead of an inverted box.
            if (!(x0 <= x1)) return new double[4];
            return new[] { x0, y0, x1, y1 };
        }

        // ---- 3DPOLY ----
        static IEnumerable<Ask> Poly3dCmd(ScriptCtx c)
        {
            // Every vertex is stored with Z 0, because only X and Y are read from the answers.
            var pts = new List<CSMath.XYZ>();
            yield return c.Point(L("điểm đầu", "Specify start point of polyline:"), null, null, null);
            if (c.R.None) yield break;
            pts.Add(new CSMath.XYZ(c.R.X, c.R.Y, 0));
            bool closed = false;
            while (true)
            {
                var last = pts[pts.Count - 1];
                // Close is offered only once there are three points, so a closed shape always has
                // at least a triangle.
                bool canClose = pts.Count >= 3;
                var a = c.Point(canClose ? L("điểm tiếp hoặc [Close khép / Undo]", "Specify endpoint of line or [Close/Undo]:") : L("điểm tiếp hoặc [Undo]", "Specify endpoint of line or [Undo]:"),
                                new CSMath.XY(last.X, last.Y), canClose ? "CLOSE UNDO" : "UNDO", null);
                // The rubber-band lambda runs while the prompt is open. It draws from this copy,
                // so later changes to pts cannot alter the preview.
                var cur = pts.ToList();
                // The preview draws the fixed segments plus one segment from the last point to the
                // cursor.
                a.Rubber = (x, y) =>
                {
                    var segs = new List<Seg>();
                    for (int i = 1; i < cur.Count; i++) segs.Add(Seg.Line(cur[i - 1].X, cur[i - 1].Y, cur[i].X, cur[i].Y));
                    segs.Add(Seg.Line(cur[cur.Count - 1].X, cur[cur.Count - 1].Y, x, y));
                    return segs;
                };
                yield return a;
                if (c.R.None) break;
                // Undo never removes the start point, so pts is never empty and pts[pts.Count - 1]
                // stays valid.
                if (c.R.Is("UNDO")) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); }
                else if (c.R.Is("CLOSE")) { closed = true; break; }
                else pts.Add(new CSMath.XYZ(c.R.X, c.R.Y, 0));
            }
            // Cancelling also leaves the loop, so the points already given still make a polyline,
            // as long as there are at least two.
            if (pts.Count < 2) yield break;
            var pl = new Polyline3D();
            foreach (var p in pts) pl.Vertices.Add(new Vertex3D { Location = p });
            if (closed) pl.Flags |= PolylineFlags.ClosedPolylineOrClosedPolygonMeshInM;
            c.Ed.AddEntities(new List<Entity> { OnLayer(c, pl) }, "3DPOLY");
        }

        // ---- 3DFACE ----
        static IEnumerable<Ask> Face3dCmd(ScriptCtx c)
        {
            // Choosing Invisible at either of the first two points ends the command without
            // creating anything.
            yield return c.Point(L("điểm thứ nhất", "Specify first point or [Invisible]:"), null, "INVISIBLE", null);
            if (c.R.None || c.R.Is("INVISIBLE")) yield break;
            var p1 = c.R.P;
            yield return c.Point(L("điểm thứ hai", "Specify second point or [Invisible]:"), p1, "INVISIBLE", null);
            if (c.R.None || c.R.Is("INVISIBLE")) yield break;
            var p2 = c.R.P;
            while (true)
            {
                yield return c.Point(L("điểm thứ ba <thoát>", "Specify third point or [Invisible] <exit>:"), p2, "INVISIBLE", null);
                if (c.R.None || c.R.Is("INVISIBLE")) break;
                var p3 = c.R.P;
                yield return c.Point(L("điểm thứ tư <mặt ba cạnh>", "Specify fourth point or [Invisible] <create three-sided face>:"), p3, "INVISIBLE", null);
                // If the fourth point is skipped or cancelled, it repeats the third point, which
                // gives a three-sided face.
                var p4 = c.R.None || c.R.Is("INVISIBLE") ? p3 : c.R.P;
                var face = new Face3D
                {
                    FirstCorner = new CSMath.XYZ(p1.X, p1.Y, 0),
                    SecondCorner = new CSMath.XYZ(p2.X, p2.Y, 0),
                    ThirdCorner = new CSMath.XYZ(p3.X, p3.Y, 0),
                    FourthCorner = new CSMath.XYZ(p4.X, p4.Y, 0)
                };
                c.Ed.AddEntities(new List<Entity> { OnLayer(c, face) }, "3DFACE");
                // The next face reuses this face's fourth and third corners as its first and
                // second corners. This way consecutive faces share an edge, and only new third and
                // fourth points are asked for.
                p1 = p4;
                p2 = p3;
            }
        }

        /// <summary>
        /// Each call passes a command name, a display title, a space-separated alias list and the
        /// handler.
        /// </summary>
        static void RegAcad5()
        {
            Reg("BSAVE", "LƯU BLOCK ĐANG SỬA", "BSAVE BS", BSaveCmd);
            Reg("IMAGEADJUST", "CHỈNH ẢNH", "IMAGEADJUST IAD -IMAGEADJUST", ImageAdjustCmd);
            Reg("MLEADERCOLLECT", "GOM MLEADER", "MLEADERCOLLECT MLC", MLeaderCollectCmd);
            Reg("QVDRAWINGCLOSE", "ĐÓNG XEM NHANH BẢN VẼ", "QVDRAWINGCLOSE QVDC", c => QvClose(c));
            Reg("QVLAYOUTCLOSE", "ĐÓNG XEM NHANH LAYOUT", "QVLAYOUTCLOSE QVLC", c => QvClose(c));
        }
        /// <summary>
        /// Yields no prompt and only writes a note.
        /// </summary>
        static IEnumerable<Ask> QvClose(ScriptCtx c) { c.Note(L("Xem nhanh đã đóng", "Quick View closed.")); yield break; }

        static IEnumerable<Ask> BSaveCmd(ScriptCtx c)
        {
            // The command works only while a block edit is active.
            var be = c.Ed.BlockEdit;
            if (be == null) { c.Note(L("Lệnh chỉ dùng trong trình sửa block (BEDIT)", "** Command only valid in Block Editor **")); yield break; }
            // The editor and block name are copied into locals so that the deferred action does
            // not read them again when it runs.
            var ed = c.Ed; var nm = be.Name;
            c.Later(() =>
            {
                // A positive return value means edits were saved; zero is reported as no changes.
                int undone = ed.SaveBlockEdit();
                c.Note(undone > 0 ? L("Đã lưu block " + nm + " (" + undone + " bước sửa thành một bước hoàn tác)", "Block definition \"" + nm + "\" saved.")
                                  : L("Block " + nm + " không đổi", "No changes to save."));
            });
            yield break;
        }

        // ---- IMAGEADJUST (option 7: contrast/fade/brightness, IntegerPrompt 0-100) ----
        static IEnumerable<Ask> ImageAdjustCmd(ScriptCtx c)
        {
            yield return c.Select(L("chọn ảnh (IMAGE)", "Select image(s)"));
            if (c.R.None || c.R.Sel == null) yield break;
            // Entities other than images are dropped, so a mixed selection changes only its
            // images.
            var imgs = c.R.Sel.OfType<RasterImage>().ToList();
            if (imgs.Count == 0) { c.Note(L("Không có ảnh nào trong tập chọn", "No images selected.")); yield break; }
            // The first image's current value becomes the default in the number prompt.
            var first = imgs[0];
            yield return c.Key(L("chỉnh [C tương phản / F mờ / B độ sáng]", "Enter image adjust option [Contrast/Fade/Brightness]"), L("C F B", "CONTRAST FADE BRIGHTNESS"), L("B", "Brightness"));
            if (c.R.None || c.R.Key == null) yield break;
            // Only the first letter is used, so "C" and "CONTRAST" both give "C". Any letter other
            // than C or F falls through to brightness.
            string code = c.R.Key.Substring(0, 1);
            byte cur = code == "C" ? first.Contrast : code == "F" ? first.Fade : first.Brightness;
            string what = code == "C" ? L("tương phản", "contrast") : code == "F" ? L("mờ", "fade") : L("độ sáng", "brightness");
            var a = c.Number(L("giá trị " + what + " (0-100)", "Enter " + what + " value (0-100)"), cur); a.Int = true;
            yield return a;
            if (c.R.None) yield break;
            int v = (int)Math.Round(c.R.Num);
            // The range is checked before the cast to byte, so 150 is rejected instead of
            // wrapping.
            if (v < 0 || v > 100) { c.Note(L("Giá trị phải 0…100", "Value must be between 0 and 100.")); yield break; }
            // One EditProps call gives the same value to every selected image.
            c.Ed.EditProps(imgs.Cast<Entity>(), e => { var im = (RasterImage)e; if (code == "C") im.Contrast = (byte)v; else if (code == "F") im.Fade = (byte)v; else im.Brightness = (byte)v; }, "IMAGEADJUST");
        }

        // ---- MLEADERCOLLECT ----
        static IEnumerable<Ask> MLeaderCollectCmd(ScriptCtx c)
        {
            yield return c.Select(L("chọn các MLEADER", "Select multileaders"));
            if (c.R.None || c.R.Sel == null) yield break;
            var mls = c.R.Sel.OfType<MultiLeader>().ToList();
            // Counts only the multileaders whose content type is Block.
            int blk = mls.Count(m => m.ContentType == ACadSharp.Objects.LeaderContentType.Block);
            // AutoCAD MLEADERCOLLECT: chỉ gom MLEADER có nội dung block (Content Type = Block Contents).
            // Lorlefen chưa có cơ chế gom block-multileader (phải rebuild nội dung) → báo rõ thay vì nuốt lặng.
            if (blk < 2) { c.Note(L("MLEADERCOLLECT chỉ gom MLEADER có nội dung BLOCK (" + mls.Count + " MLEADER chọn, " + blk + " nội dung block) — MLEADER chữ không gom được (như AutoCAD).",
                                    "Only multileaders with block content can be collected (" + blk + " of " + mls.Count + " selected).")); yield break; }
            // With two or more block-content multileaders, the command only writes a note and
            // changes nothing.
            c.Note(L("Lorlefen chưa gom MLEADER nội dung block — sửa trong AutoCAD.", "Collecting block multileaders is not available in Lorlefen yet."));
        }

        static void RegAcad7()
        {
            Reg("DBLIST", "LIỆT KÊ MỌI ĐỐI TƯỢNG", "DBLIST", DbListCmd);
            Reg("VPSCALE", "TỈ LỆ KHUNG NHÌN", "VPSCALE", VpScaleCmd);
            Reg("XDLIST", "DỮ LIỆU MỞ RỘNG (XDATA)", "XDLIST XDATA", XdListCmd);
            Reg("TFRAMES", "BẬT / TẮT KHUNG ẢNH + VÙNG CHE", "TFRAMES", TFramesCmd);
            Reg("TORIENT", "XOAY CHỮ ĐỌC XUÔI", "TORIENT", TOrientCmd);
            Reg("MPEDIT", "SỬA NHIỀU ĐA TUYẾN", "MPEDIT", MPeditCmd);
            Reg("PNGOUT", "XUẤT ẢNH PNG KHUNG NHÌN", "PNGOUT", c => ImageOutCmd(c, "png"));
            Reg("JPGOUT", "XUẤT ẢNH JPG KHUNG NHÌN", "JPGOUT JPEGOUT", c => ImageOutCmd(c, "jpg"));
            Reg("XLIST", "THÔNG TIN ĐỐI TƯỢNG LỒNG", "XLIST", XListCmd);
            Reg("SKETCH", "VẼ TAY", "SKETCH", SketchCmd);
            Reg("HATCHSETBOUNDARY", "ĐẶT LẠI BIÊN HATCH", "HATCHSETBOUNDARY", HatchSetBoundaryCmd);
            Reg("TXTEXP", "PHÁ CHỮ THÀNH NÉT", "TXTEXP", TxtExpCmd);
            Reg("EXPORTLAYOUT", "XUẤT LAYOUT THÀNH BẢN VẼ MÔ HÌNH", "EXPORTLAYOUT", ExportLayoutCmd);
        }

        /// <summary>
        /// Formats the handle as uppercase hexadecimal, so handle 255 gives "FF".
        /// </summary>
        static string Hx(ACadSharp.Entities.Entity e) => e.Handle.ToString("X");

        // ---- DBLIST ----
        static IEnumerable<Ask> DbListCmd(ScriptCtx c)
        {
            var sb = new StringBuilder();
            int n = 0;
            // n counts every entity, even past the 20000 cap. Entries beyond the cap are skipped,
            // but the full total still appears in the title and the trailing note.
            Action<string, IEnumerable<ACadSharp.Entities.Entity>> dump = (space, es) =>
            {
                foreach (var e in es)
                {
                    if (++n > 20000) continue;
                    sb.Append(PropModel.TypeName(e)).Append("  handle ").Append(Hx(e)).Append("  ").Append(space).Append("  lớp ").Append(e.Layer?.Name ?? "0");
                    // The bounding box is looked up in the current space first, then in model
                    // space.
                    var box = c.Ed.Cs.BoxOf(e) ?? c.Ed.ModelCs.BoxOf(e);
                    if (box != null) sb.Append("  khung ").Append(F(box[0])).Append(",").Append(F(box[1])).Append(" – ").Append(F(box[2])).Append(",").Append(F(box[3]));
                    if (e is TextEntity te) sb.Append("  \"").Append(te.Value).Append("\"");
                    else if (e is MText mt) sb.Append("  \"").Append(mt.PlainText?.Replace('\n', ' ')).Append("\"");
                    else if (e is ACadSharp.Entities.Insert ins) sb.Append("  block ").Append(ins.Block?.Name);
                    sb.AppendLine();
                }
            };
            dump("Mô hình", c.Doc.ModelSpace.Entities);
            // Paper layouts are listed in tab order. The model layout and any layout without an
            // associated block are skipped.
            foreach (var lay in c.Doc.Layouts.Where(l => l.Name != "Model" && l.AssociatedBlock != null).OrderBy(l => l.TabOrder))
                dump("Layout " + lay.Name, lay.AssociatedBlock.Entities);
            if (n > 20000) sb.AppendLine("… (chỉ liệt kê 20 000 / " + n + " đối tượng)");
            c.Report("DBLIST — " + n + " đối tượng", sb.ToString());
            yield break;
        }

        // ---- VPSCALE ----
        static IEnumerable<Ask> VpScaleCmd(ScriptCtx c)
        {
            // A viewport in the current selection comes first, then the current viewport if that
            // delegate is set. Only when neither exists does the command ask for a pick.
            var vp0 = c.Ed.Selection.OfType<Viewport>().FirstOrDefault() ?? c.C.ViewportNow?.Invoke();
            Viewport picked = vp0;
            if (picked == null)
            {
                yield return c.Pick("chọn khung nhìn Layout", e => e is Viewport ? null : "không phải khung nhìn", null, null);
                picked = c.R.Ent as Viewport; if (picked == null) yield break;
            }
            var vp = picked;
            // Written as negated comparisons, so NaN heights are rejected as well as zero or
            // negative ones.
            if (!(vp.ViewHeight > 0) || !(vp.Height > 0)) { c.Note("Khung nhìn chưa có tỉ lệ."); yield break; }
            // For example, a ViewHeight of 500 in a viewport 5 units tall gives 100, reported as
            // 1:100 with paper/model 0.01.
            double ratio = vp.ViewHeight / vp.Height;
            c.Note("Tỉ lệ khung nhìn: 1:" + F(Math.Round(ratio, 4)) + " (giấy / Model = " + (1.0 / ratio).ToString("0.######", CultureInfo.InvariantCulture) + ")" + (LayoutOps.Locked(vp) ? ", đã khóa" : ""));
        }

        // ---- XDLIST (XDATADISPLAY) ----
        static IEnumerable<Ask> XdListCmd(ScriptCtx c)
        {
            yield return c.Pick("chọn đối tượng xem dữ liệu mở rộng (XDATA)");
            var ent = c.R.Ent; if (ent == null) yield break;
            var sb = new StringBuilder();
            int napps = 0;
            sb.AppendLine(PropModel.TypeName(ent) + "  handle " + Hx(ent) + "  lớp " + (ent.Layer?.Name ?? "0"));
            // napps counts the application entries. The count decides the empty-data line and the
            // report title.
            foreach (var kv in ent.ExtendedData)
            {
                napps++;
                sb.AppendLine("ứng dụng \"" + kv.Key.Name + "\" (" + kv.Value.Records.Count + " mục):");
                foreach (var r in kv.Value.Records)
                {
                    // The record value is read through a Value property found by reflection. A
                    // missing property or a throwing getter gives null.
                    object v; try { v = r.GetType().GetProperty("Value")?.GetValue(r); } catch { v = null; }
                    // References print as handle and type, points as X, Y, Z, doubles in
                    // round-trip form, and anything else through invariant conversion.
                    string vs = v is ACadSharp.CadObject co ? "→ " + co.Handle.ToString("X") + " (" + co.GetType().Name + ")"
                        : v is CSMath.XYZ p ? F(p.X) + ", " + F(p.Y) + ", " + F(p.Z)
                        : v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    // Each line starts with the record's group code as an integer, followed by its
                    // formatted value.
                    sb.AppendLine("   " + ((int)r.Code) + "  " + vs);
                }
            }
            if (napps == 0) sb.AppendLine("(không có dữ liệu mở rộng)");
            c.Report("XDLIST — " + napps + " ứng dụng", sb.ToString());
        }
    }
}
