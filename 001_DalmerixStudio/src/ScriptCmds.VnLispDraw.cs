/*
 * Script commands built as coroutines: each yields an Ask prompt, then reads the reply from c.R
 * before it continues, and stops with yield break when the reply is None or out of range. Accepted
 * values are stored with c.SetMem so the next run offers them as defaults through c.Mem. Changes
 * go through c.Ed (EditProps, AddEntities, RunFn, Copy) or c.Xform, each with a label for the undo
 * step. The later half has small geometry builders (Pl, Ln, Tri, Cir, Txt, Dot) that all route
 * through Cur, so new entities take the current properties before the symbol commands such as
 * CircleTextCmd and ViewMarkCmd hand them to AddEntities. RegVnLisp2 binds command names to these
 * coroutines, using lambdas where a preset argument is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Lệnh Lorlefen qua giao diện script: mỗi lệnh là một coroutine Ask.
    /// </summary>
    public static partial class ScriptCmds
    {
        // ---- Polyline: độ rộng (ConstantWidth và độ rộng từng đỉnh)
        private static IEnumerable<Ask> PlWidthCmd(ScriptCtx c)
        {
            // The selection must be answered before any polyline can be filtered, so this prompt
            // comes first; non-LwPolyline entities in the set are silently dropped on the next
            // lines.
            yield return c.Select("chọn các Polyline cần đổi độ rộng");
            if (c.R.None || c.R.Sel == null) yield break;
            var ps = c.R.Sel.OfType<LwPolyline>().ToList();
            if (ps.Count == 0) { c.Note("Không có Polyline trong tập chọn"); yield break; }
            // The default offered is the remembered "w", or else the first selected polyline's
            // ConstantWidth.
            yield return c.Number("độ rộng mới", c.Mem("w", ps[0].ConstantWidth));
            // Zero is accepted and gives hairline polylines; only negative widths end the command.
            if (c.R.None || c.R.Num < 0) yield break;
            double w = c.R.Num;
            c.SetMem("w", w);
            c.Ed.EditProps(ps, e =>
            {
                var pl = (LwPolyline)e;
                pl.ConstantWidth = w;
                // Per-vertex start and end widths are overwritten as well, so a polyline that had
                // tapered segments ends up uniform at w.
                foreach (var v in pl.Vertices) { v.StartWidth = w; v.EndWidth = w; }
            }, "Độ rộng Polyline");
            c.Note("Đã đặt độ rộng " + F(w) + " cho " + ps.Count + " Polyline");
        }

        // ---- sửa bán kính đường tròn / cung
        private static IEnumerable<Ask> CircleRadCmd(ScriptCtx c)
        {
            yield return c.Select("chọn các đường tròn / cung cần đổi bán kính");
            if (c.R.None || c.R.Sel == null) yield break;
            var cs = c.R.Sel.OfType<Circle>().ToList();
            if (cs.Count == 0) { c.Note("Không có đường tròn / cung trong tập chọn"); yield break; }
            // The trailing "D" is offered as a keyword, so the reply is either a number or the D
            // choice that switches to entering a diameter.
            yield return c.Number("bán kính mới [D đường kính]", c.Mem("r", cs[0].Radius), null, true, false, "D");
            if (c.R.None) yield break;
            double r;
            if (c.R.Is("D"))
            {
                // The diameter default is derived from the first circle, e.g. radius 2.5 offers 5.
                yield return c.Number("đường kính mới", 2 * cs[0].Radius);
                // The negated comparison rejects zero, negative values and NaN in one test.
                if (c.R.None || !(c.R.Num > 0)) yield break;
                r = c.R.Num / 2;
            }
            else
            {
                if (!(c.R.Num > 0)) yield break;
                r = c.R.Num;
            }
            c.SetMem("r", r);
            // Every selected circle or arc gets the same radius r; centres are left where they
            // were.
            c.Ed.EditProps(cs, e => ((Circle)e).Radius = r, "Đổi bán kính");
            c.Note("Đã đổi bán kính " + cs.Count + " đường tròn / cung = " + F(r));
        }

        // ---- chép xoay nhiều bản quanh một điểm gốc
        private static IEnumerable<Ask> CopyRotCmd(ScriptCtx c)
        {
            yield return c.Select("chọn đối tượng cần chép và xoay");
            // An empty selection is treated like a cancel, since there is nothing to copy.
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            var es = c.R.Sel.ToList();
            yield return c.Point("điểm gốc xoay");
            if (c.R.None) yield break;
            var b = c.R.P;
            int n = 0;
            while (true)
            {
                // The base point is passed so the angle can be shown relative to it; Enter gives
                // None and a keyword sets Key, and both end the loop.
                yield return c.Number("góc xoay bản chép (độ, Enter = xong)", null, b, false, true);
                if (c.R.None || c.R.Key != null) break;
                double a = c.R.Num * Math.PI / 180;
                // Each copy is taken from the original selection, not from the previous copy, so
                // angles are absolute: entering 90 and then 180 gives copies at 90° and 180°, not
                // at 90° and 270°.
                var cp = c.Ed.Copy(es, 0, 0);
                string er = c.Xform(cp, Xf2.Rotate(b.X, b.Y, a), "Chép và xoay");
                // A non-empty string from Xform is a message to show; the loop still continues to
                // the next angle.
                if (!string.IsNullOrEmpty(er)) c.Note(er);
                n++;
            }
            if (n > 0) c.Note("Đã chép xoay " + n + " lần");
        }

        // ---- xoay một góc cố định quanh điểm gốc
        private static IEnumerable<Ask> RotFixCmd(ScriptCtx c, double deg)
        {
            yield return c.Select("chọn đối tượng cần xoay " + F(deg) + "°");
            if (c.R.None || c.R.Sel == null || c.R.Sel.Count == 0) yield break;
            var es = c.R.Sel.ToList();
            yield return c.Point("điểm gốc xoay", null, null, null);
            if (c.R.None) yield break;
            var p = c.R.P;
            // The fixed angle in degrees is converted to radians for Xf2.Rotate, e.g. 90 becomes
            // π/2.
            string er = c.Xform(es, Xf2.Rotate(p.X, p.Y, deg * Math.PI / 180), "Xoay " + F(deg) + "°");
            c.Note(string.IsNullOrEmpty(er) ? "Đã xoay " + es.Count + " đối tượng " + F(deg) + "°" : er);
        }

        // ---- ZOOM: khung trước / toàn bộ / cửa sổ
        private static IEnumerable<Ask> ZoomQ(ScriptCtx c, char m)
        {
            // Only P, A, E and W are handled; any other character ends the coroutine without doing
            // anything.
            switch (m)
            {
                case 'P':
                    // ZoomPrevious returns false when there is no earlier view to go back to.
                    if (!c.ZoomPrevious()) c.Note("Không có khung nhìn trước");
                    break;
                case 'A': case 'E':
                    c.ZoomExtents();
                    break;
                case 'W':
                {
                    yield return c.Point("góc thứ nhất cửa sổ");
                    if (c.R.None) yield break;
                    var p1 = c.R.P;
                    // The first corner is passed so the second pick can be related to it.
                    yield return c.Point("góc đối diện", p1);
                    if (c.R.None) yield break;
                    var p2 = c.R.P;
                    // Min and max normalise the corners, so the window is the same whichever
                    // diagonal the user picked first.
                    c.ZoomWindow(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
                    break;
                }
            }
        }

        // ---- DIMLFAC: hệ số đo chiều dài — đặt biến của bản vẽ (hoàn tác được),
        // rồi áp ghi đè cho các DIM đã chọn và dựng lại số đo.
        private static IEnumerable<Ask> DimLfacCmd(ScriptCtx c)
        {
            double cur = 1;
            // If the header cannot be read the current factor stays 1.
            try { cur = c.Doc.Header.DimensionLinearScaleFactor; } catch { }
            // A non-positive stored factor is replaced by 1 for the default shown.
            yield return c.Number("hệ số đo chiều dài DIMLFAC", c.Mem("f", cur > 0 ? cur : 1));
            // Only zero is refused here; a negative factor is passed on unchanged.
            if (c.R.None || c.R.Num == 0) yield break;
            double f = c.R.Num;
            c.SetMem("f", f);
            yield return c.Select("chọn DIM áp hệ số (Enter = chỉ đặt cho DIM mới)");
            // Cancelling the selection is not an error: it leaves an empty list, so only the
            // drawing variable is changed.
            var ds = c.R.None || c.R.Sel == null ? new List<Dimension>() : c.R.Sel.OfType<Dimension>().ToList();
            // The previous value is captured before RunFn so the undo action restores what was
            // there, not the new f.
            double old = cur;
            // RunFn gets both a do and an undo action, which makes the header change undoable like
            // an entity edit.
            c.Ed.RunFn("DIMLFAC " + F(f), () => { try { c.Doc.Header.DimensionLinearScaleFactor = f; } catch { } },
                () => { try { c.Doc.Header.DimensionLinearScaleFactor = old; } catch { } });
            int ok = 0;
            if (ds.Count > 0)
                c.Ed.EditProps(ds, e =>
                {
                    var d = (Dimension)e;
                    // The override is keyed 144 and carries f for this dimension only.
                    DimSetOverrides(d, new Dictionary<int, object?> { [144] = f });
                    // The count grows only for dimensions where DimGen.Rebuild returns null, and
                    // that count is what the final note reports as applied.
                    if (DimGen.Rebuild(d) == null) ok++;
                }, "DIMLFAC " + F(f));
            c.Note("DIMLFAC = " + F(f) + (ds.Count > 0 ? " — áp cho " + ok + " / " + ds.Count + " DIM" : ""));
        }

        // ---- TRIM hàng rào: nhắc gõ F rồi chạy lệnh TRIM
        private static IEnumerable<Ask> TrimFenceCmd(ScriptCtx c)
        {
            c.Note("TRIM: chọn đối tượng cần cắt — gõ F để quét hàng rào");
            // Starting TRIM is passed to c.Later instead of being run inside this coroutine, which
            // ends on the next line.
            c.Later(() => c.C.Start("TRIM"));
            yield break;
        }

        // ---- bảng phím tắt LISP Việt theo nhóm; có hộp thoại thì để hộp thoại chọn lệnh chạy tiếp
        private static IEnumerable<Ask> VnLispListCmd(ScriptCtx c, string group)
        {
            // When a dialog hook is installed it gets the first chance to handle the group.
            if (VnLispDialogHook != null)
            {
                var run = VnLispDialogHook(group);
                // VnLispAskLine is a sentinel reply meaning fall through to the text report below;
                // any other reply ends the command here.
                if (run != VnLispAskLine)
                {
                    // A null or empty reply means the dialog was closed without picking a command.
                    if (!string.IsNullOrEmpty(run)) c.Later(() => RunHopCmd(c, run));
                    yield break;
                }
            }
            var sb = new StringBuilder();
            sb.AppendLine("Bộ phím tắt LISP Việt: " + (VnLisp.On
                ? "BẬT (tên trùng theo bảng)"
                : "tắt — tên trùng theo Lorlefen / AutoCAD; gõ PHIMTATVN để bật"));
            // A null group lists every group; otherwise only the matching one.
            foreach (var g in VnLisp.Groups.Where(g => group == null || g == group))
            {
                sb.AppendLine();
                sb.AppendLine("== " + Lang.T(VnLisp.GroupNames[g]) + " ==");
                foreach (var it in VnLisp.Items.Where(i => i.Group == g))
                {
                    EditController.Alias(it.Pairs.First().Key);
                    // An item counts as plain only if every one of its names currently resolves
                    // through EditController.Alias to the command in its pair; otherwise it is
                    // flagged as mapped to a different command.
                    bool plain = it.Pairs.All(kv => EditController.Alias(kv.Key) == kv.Value);
                    sb.AppendLine(it.Shown.PadRight(16) + "  " + Lang.T(it.Desc)
                        + (plain ? "" : "   [" + Lang.T("đang là lệnh khác — bật PHIMTATVN") + "]"));
                }
            }
            // The whole table is handed to c.Report as one block of text.
            c.Report("Bảng phím tắt LISP Việt", sb.ToString());
            yield break;
        }

        // ---- PHIMTATVN: bật / tắt bộ phím tắt LISP Việt hoặc xem bảng; báo các tên đổi nghĩa khi bật.
        // B bật · T tắt · D danh sách.
        private static IEnumerable<Ask> PhimTatVnCmd(ScriptCtx c)
        {
            bool was = VnLisp.On;
            // For each mapped name, the alias is resolved once with the set off and once with it
            // on; a name is a conflict only if it already meant something with the set off and
            // that meaning differs ignoring case.
            var conflicts = VnLisp.Map
                .Where(kv => { VnLisp.On = false; string a = EditController.Alias(kv.Key);
                               VnLisp.On = true; string b = EditController.Alias(kv.Key);
                               return a != null && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase); })
                .Select(kv => kv.Key).ToList();
            // Restores the state the user actually had, since the loop above leaves it set to
            // true.
            VnLisp.On = was;
            yield return c.Key("bộ phím tắt LISP Việt đang " + (was ? "BẬT" : "tắt")
                + " [B bật / T tắt / D danh sách]", "B T D", was ? "T" : "B");
            if (c.R.None) yield break;
            if (c.R.Is("D"))
            {
                // D reuses the list command with a null group, forwarding its prompts so it runs
                // as part of this coroutine.
                foreach (var step in VnLispListCmd(c, null)) yield return step;
                yield break;
            }
            // Any reply that is not B, which here means T, turns the set off.
            bool on = c.R.Is("B");
            VnLisp.Set(on);
            c.Note(on
                ? "Đã BẬT bộ phím tắt LISP Việt — " + conflicts.Count + " tên đổi theo bảng: "
                    + string.Join(" ", conflicts.Take(30)) + (conflicts.Count > 30 ? "…" : "")
                : "Đã tắt bộ phím tắt LISP Việt — " + conflicts.Count + " tên trùng trở lại nghĩa của Lorlefen /"
                    + " AutoCAD (tên không trùng vẫn dùng được)");
        }

        // ---- đăng ký nhóm lệnh ký hiệu / kết cấu / khung giấy
        private static void RegVnLisp2()
        {
            Reg("CIRCLETEXT", "ĐƯỜNG TRÒN CÓ CHỮ", "CIRCLETEXT", CircleTextCmd);
            Reg("VIEWMARK", "KÝ HIỆU HƯỚNG NHÌN", "VIEWMARK", ViewMarkCmd);
            Reg("AXISMARK", "KÝ HIỆU TRỤC", "AXISMARK", AxisMarkCmd);
            Reg("SYMMARK", "KÝ HIỆU ĐỐI XỨNG", "SYMMARK", SymMarkCmd);
            // Lambdas bind the preset argument, so one coroutine serves several command names.
            Reg("ARROWNOTE1", "MŨI TÊN GHI CHÚ 1", "ARROWNOTE1", c => ArrowNoteCmd(c, 1));
            Reg("ARROWNOTE2", "MŨI TÊN GHI CHÚ 2", "ARROWNOTE2", c => ArrowNoteCmd(c, 2));
            Reg("ARROWNOTE3", "MŨI TÊN GHI CHÚ 3", "ARROWNOTE3", c => ArrowNoteCmd(c, 3));
            Reg("ARROWPATH", "MŨI TÊN THEO ĐƯỜNG", "ARROWPATH", ArrowPathCmd);
            Reg("ARROWDRAW", "VẼ MŨI TÊN", "ARROWDRAW", ArrowDrawCmd);
            Reg("WALLAXIS2", "TƯỜNG THEO TRỤC, VỮA HAI BÊN", "WALLAXIS2", c => WallPresetCmd(c, 0, 0));
            Reg("WALLEDGE2", "TƯỜNG TỪ MÉP, VỮA HAI BÊN", "WALLEDGE2", c => WallPresetCmd(c, 1, 0));
            Reg("WALLEDGE1", "TƯỜNG TỪ MÉP, VỮA MỘT BÊN", "WALLEDGE1", c => WallPresetCmd(c, 1, 2));
            Reg("STAIRELEV", "MẶT ĐỨNG CẦU THANG", "STAIRELEV", StairElevCmd);
            Reg("SLABSECTION", "MẶT CẮT SÀN", "SLABSECTION", SlabSectionCmd);
            Reg("FOOTSECTION", "MẶT CẮT MÓNG", "FOOTSECTION", FootSectionCmd);
            Reg("ELEVZERO", "ĐỊNH VỊ CỐT ±0.000", "ELEVZERO", ElevZeroCmd);
            Reg("ELEVAUTO", "ĐÁNH CỐT MẶT ĐỨNG", "ELEVAUTO", ElevAutoCmd);
            Reg("ELEVMARK", "KÝ HIỆU CỐT CAO TRÌNH", "ELEVMARK", ElevMarkCmd);
            // The foreach variable is fresh on each pass, so each lambda keeps its own paper size.
            foreach (var sz in new[] { "A0", "A1", "A2", "A3", "A4" })
                Reg("FRAME" + sz, "KHUNG GIẤY " + sz, "FRAME" + sz, c => FrameCmd(c, sz));
            Reg("PARALLELOGRAM", "HÌNH BÌNH HÀNH", "PARALLELOGRAM", ParallelogramCmd);
            Reg("RECTROT", "CHỮ NHẬT NGHIÊNG", "RECTROT", RectRotCmd);
            Reg("AREATEXT", "GHI DIỆN TÍCH MIỀN KÍN", "AREATEXT", AreaTextCmd);
            Reg("AREAOBJ", "GHI DIỆN TÍCH ĐỐI TƯỢNG", "AREAOBJ", AreaObjCmd);
            Reg("STEELL", "TRỌNG LƯỢNG THÉP GÓC L", "STEELL", c => SteelWeight(c, 'L'));
            Reg("STEELBOX", "TRỌNG LƯỢNG THÉP HỘP", "STEELBOX", c => SteelWeight(c, 'H'));
            Reg("STEELU", "TRỌNG LƯỢNG THÉP U", "STEELU", c => SteelWeight(c, 'U'));
            Reg("STEELPIPE", "TRỌNG LƯỢNG THÉP ỐNG", "STEELPIPE", c => SteelWeight(c, 'O'));
            for (int i = 1; i <= 4; i++)
            {
                // k copies i because the for-loop variable is shared by all passes; capturing i
                // directly would make every WELD command run with 5.
                int k = i;
                Reg("WELD" + i, "ĐƯỜNG HÀN KIỂU " + i, "WELD" + i, c => WeldCmd(c, k));
            }
            Reg("WELDSITE", "KÝ HIỆU HÀN CÔNG TRÌNH", "WELDSITE", c => WeldSymCmd(c, true));
            Reg("WELDSHOP", "KÝ HIỆU HÀN NHÀ MÁY", "WELDSHOP", c => WeldSymCmd(c, false));
            Reg("SLBMAKE", "TẠO THƯ VIỆN SLIDE", "SLBMAKE", SlbMakeCmd);
        }

        // ---- dựng hình: gán thuộc tính hiện hành (lớp, màu, ...) cho đối tượng mới
        private static T Cur<T>(ScriptCtx c, T e) where T : Entity
        {
            // Returns the same instance, so the builders below can create, apply current
            // properties and return in one expression.
            c.Ed.ApplyCurrent(e);
            return e;
        }

        private static LwPolyline Pl(ScriptCtx c, bool closed, params XY[] pts)
        {
            var pl = new LwPolyline { IsClosed = closed };
            // Vertices are added in argument order; IsClosed adds the closing segment, not an
            // extra vertex.
            foreach (var p in pts) pl.Vertices.Add(new LwPolyline.Vertex(p));
            return Cur(c, pl);
        }

        private static Line Ln(ScriptCtx c, XY a, XY b)
        {
            // Z is fixed to 0, so everything these helpers draw lies in the XY plane.
            return Cur(c, new Line { StartPoint = new XYZ(a.X, a.Y, 0), EndPoint = new XYZ(b.X, b.Y, 0) });
        }

        private static Solid Tri(ScriptCtx c, XY a, XY b, XY d)
        {
            // A Solid has four corners; repeating the third corner as the fourth turns it into a
            // filled triangle.
            return Cur(c, new Solid
            {
                FirstCorner = new XYZ(a.X, a.Y, 0),
                SecondCorner = new XYZ(b.X, b.Y, 0),
                ThirdCorner = new XYZ(d.X, d.Y, 0),
                FourthCorner = new XYZ(d.X, d.Y, 0)
            });
        }

        private static Circle Cir(ScriptCtx c, XY o, double r)
        {
            return Cur(c, new Circle { Center = new XYZ(o.X, o.Y, 0), Radius = r });
        }

        // hj: 0 trái · 1 giữa · 2 phải; vj: 0 chân chữ · 1 dưới · 2 giữa · 3 trên
        private static TextEntity Txt(ScriptCtx c, string s, XY p, double h, double rot = 0, int hj = 0, int vj = 0)
        {
            var t = new TextEntity { Value = s, Height = h, Rotation = rot, InsertPoint = new XYZ(p.X, p.Y, 0) };
            var st = c.Ed.NewTextStyle();
            // The style is applied only when NewTextStyle returns one; otherwise the entity keeps
            // its own default.
            if (st != null) t.Style = st;
            // With both codes 0 (left, baseline) no alignment is set and the insertion point alone
            // positions the text.
            if (hj != 0 || vj != 0)
            {
                t.HorizontalAlignment = hj == 2 ? TextHorizontalAlignment.Right
                    : hj == 1 ? TextHorizontalAlignment.Center
                    : TextHorizontalAlignment.Left;
                t.VerticalAlignment = vj == 2 ? TextVerticalAlignmentType.Middle
                    : vj == 3 ? TextVerticalAlignmentType.Top
                    : vj == 1 ? TextVerticalAlignmentType.Bottom
                    : TextVerticalAlignmentType.Baseline;
                // The alignment point is set to the same point, so the given p is the anchor for
                // any non-default justification.
                t.AlignmentPoint = t.InsertPoint;
            }
            return Cur(c, t);
        }

        // chấm tròn đặc: polyline kín hai cung, độ rộng bằng đường kính
        private static LwPolyline Dot(ScriptCtx c, XY o, double r)
        {
            // The two vertices are r apart and each bulge of 1 is a half circle, so the centre
            // line is a circle of radius r/2; width r spreads r/2 to each side and fills a disc of
            // radius r, e.g. r = 2 gives a solid dot of diameter 4.
            var pl = new LwPolyline { IsClosed = true, ConstantWidth = r };
            pl.Vertices.Add(new LwPolyline.Vertex(new XY(o.X - r / 2, o.Y)) { Bulge = 1, StartWidth = r, EndWidth = r });
            pl.Vertices.Add(new LwPolyline.Vertex(new XY(o.X + r / 2, o.Y)) { Bulge = 1, StartWidth = r, EndWidth = r });
            return Cur(c, pl);
        }

        private static XY Add(XY a, double x, double y)
        {
            return new XY(a.X + x, a.Y + y);
        }

        // véc-tơ đơn vị từ a tới b (trùng điểm → trục X)
        private static XY Dir(XY a, XY b, out double len)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            len = Math.Sqrt(dx * dx + dy * dy);
            // The negated test also catches NaN; for coincident points len is still returned as
            // the true near-zero length.
            if (!(len > 1e-12)) return new XY(1, 0);
            return new XY(dx / len, dy / len);
        }

        private static double TextW(ScriptCtx c, string s, double h)
        {
            try
            {
                // Only the last out value, the ink width, is used; the other measurements are
                // discarded.
                DimGen.TextInk(s, c.Ed.NewTextStyle(), h, out _, out _, out _, out _, out double w);
                return w;
            }
            catch
            {
                // Estimate used when measuring fails: 0.7 of the height per character, e.g. "AB"
                // at height 2.5 gives 3.5.
                return s.Length * 0.7 * h;
            }
        }

        // số mét ứng với một đơn vị bản vẽ (mặc định milimét)
        private static double ToMeter(CadDocument doc)
        {
            try
            {
                switch (doc.Header.InsUnits)
                {
                    case UnitsType.Meters: return 1;
                    case UnitsType.Centimeters: return 0.01;
                    case UnitsType.Decimeters: return 0.1;
                    case UnitsType.Inches: return 0.0254;
                    case UnitsType.Feet: return 0.3048;
                }
            }
            catch { }
            // Reached for millimetres, for any unit not listed and when the header cannot be read.
            return 0.001;
        }

        // ---- đường tròn có chữ ở tâm
        private static IEnumerable<Ask> CircleTextCmd(ScriptCtx c)
        {
            // S scales the defaults, so the default radius is 4 × S.
            double S = Sc(c);
            yield return c.Point("tâm đường tròn");
            if (c.R.None) yield break;
            var o = c.R.P;
            yield return c.Number("bán kính", c.Mem("r", 4 * S), o, true);
            if (c.R.None || !(c.R.Num > 0)) yield break;
            double r = c.R.Num;
            c.SetMem("r", r);
            yield return c.Text("chữ trong đường tròn", "1", true);
            if (c.R.None) yield break;
            // A null reply is treated as empty text, which draws the circle alone.
            string s = c.R.Text ?? "";
            var es = new List<Entity> { Cir(c, o, r) };
            if (s.Length > 0)
                es.Add(Txt(c, s, o, Math.Min(0.9 * r, 1.6 * r / Math.Max(1, s.Length)), 0, 1, 2));
            c.Ed.AddEntities(es, "Đường tròn có chữ");
            c.Note("Đã vẽ đường tròn bán kính " + F(r) + (s.Length > 0 ? " có chữ \"" + s + "\"" : ""));
        }

        // ---- ký hiệu hướng nhìn: vòng tròn + mũi tên đặc + chữ; chữ cái tự tăng lần sau
        private static IEnumerable<Ask> ViewMarkCmd(ScriptCtx c)
        {
            double S = Sc(c);
            double r = 5 * S;
            yield return c.Point("tâm ký hiệu hướng nhìn");
            if (c.R.None) yield break;
            var o = c.R.P;
            yield return c.Point("hướng nhìn (điểm mũi tên chỉ tới)", o);
            if (c.R.None) yield break;
            // The pick only sets a direction; if it lands on the centre, Dir falls back to the X
            // axis.
            var u = Dir(o, c.R.P, out _);
            // Memory "n" holds the last letter's position plus one, so after "B" (n = 2) the
            // default offered is "C"; with nothing stored, "A" is offered.
            yield return c.Text("ký hiệu", c.Mem("n", 0) == 0 ? "A" : ((char)('A' + (int)c.Mem("n", 0))).ToString(), true);
            if (c.R.None) yield break;
            string s = c.R.Text ?? "";
            // v is u turned 90° anticlockwise and gives the sideways direction for the arrowhead
            // base.
            var v = new XY(-u.Y, u.X);
            // The arrow tip lies 1.9r from the centre along u, and its base is 0.7r along u with
            // half-width 0.72r, so the head sticks out beyond the circle.
            var es = new List<Entity>
            {
                Cir(c, o, r),
                Tri(c, Add(o, u.X * 1.9 * r, u.Y * 1.9 * r),
                    Add(o, v.X * 0.72 * r + u.X * 0.7 * r, v.Y * 0.72 * r + u.Y * 0.7 * r),
                    Add(o, -v.X * 0.72 * r + u.X * 0.7 * r, -v.Y * 0.72 * r + u.Y * 0.7 * r))
            };
            if (s.Length > 0) es.Add(Txt(c, s, o, 0.9 * r, 0, 1, 2));
            c.Ed.AddEntities(es, "Ký hiệu hướng nhìn");
            // The counter advances only for a single letter, in either case; other text leaves the
            // next default unchanged.
            if (s.Length == 1 && char.IsLetter(s[0])) c.SetMem("n", char.ToUpperInvariant(s[0]) - 'A' + 1);
            c.Note("Đã vẽ ký hiệu hướng nhìn " + s);
        }
    }
}
