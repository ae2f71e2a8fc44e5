using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio
{
    /// <summary>Khung vẽ sửa: vẽ mặt bằng (cùng mực phóng đại với phần xem trước) và xử lý chuột/phím.</summary>
    public sealed class MbtdEditView : MbtdSkiaView
    {
        readonly MbtdEditWindow A;
        float sc = 1f, ox, oy, dp = 1f;          // toạ độ nhà -> px nguyên (trước khi xoay)
        double pd;                                // chiều sâu (mm) đang vẽ
        bool valid;                                // vừa rồi có khung vẽ → mới tính được toạ độ đổi
        double zoom = 1;                          // phóng đại phần bản vẽ (1 = vừa khung); xoay/vè phần xem trước
        int lastW, lastH;                         // kích thước khung (px thiết bị), nhớ cho việc đổi toạ độ
        double downX, downY, lastX, lastY;        // chuột ở px nguyên
        int mode;                                 // 0 không / 1 bấm chờ / 2 di chuyển phòng / 3 giãn phòng / 4 di chuyển cửa / 5 di chuyển bàn
        int edge;
        bool dragged;
        double gx0, gy0, gx1, gy1;               // ghost tại bối cảnh (mm)
        bool ghost;                               // đang kéo -> ghost thay đổi thì vẽ lại khung vẽ
        float panX, panY;                         // dịch bản vẽ ở bối cảnh xoay (px nguyên): bàn tay/kéo
        Point? panFrom;                           // điểm bắt đầu dịch ở bối cảnh xoay (px hiển thị)
        double hx, hy; bool hoverIn;             // chuột đang ở đâu (px) -> hiện ghi chú chuẩn bị đặt (toạ độ nhà)
        // Lưu tạm ô toán gợi ý vẽ phòng: vẽ chạy mỗi khi khung thay đổi, tính lại thì hiện ghi nhanh
        object pgKey;
        double[] pgRect;                // ô gợi ý của phòng: [x0 y0 x1 y1] mm (null nếu không đặt được)
        PgFurn pgFurn;                  // từng món ghim từ bản mẫu
        double pgCx, pgCy; int pgRot;   // tâm và hướng của món ghim
        // gợi ý vẽ cửa mở: đường dự kiến (cửa mở không cần ô)
        bool pgOpenAx, pgOk;
        double pgOpenW, pgOpenT;
        readonly Cursor cArrow = new Cursor(StandardCursorType.Arrow),
                        cMove = new Cursor(StandardCursorType.SizeAll),
                        cWE = new Cursor(StandardCursorType.SizeWestEast),
                        cNS = new Cursor(StandardCursorType.SizeNorthSouth),
                        cCross = new Cursor(StandardCursorType.Cross);
        public MbtdEditView(MbtdEditWindow a)
        {
            A = a;
            Focusable = true;
        }
        float D(float v) { return v * dp; }                       // kích thước mm -> px thiết bị
        float SX(double x) { return ox + (float)(x * sc); }       // toạ độ nhà -> px nguyên
        /// <summary>
        /// The house y axis points up while pixels grow downward, hence the flip against the plan
        /// depth pd.
        /// </summary>
        float SY(double y) { return oy + (float)((pd - y) * sc); }
        double WX(double px) { return (px - ox) / sc; }           // px nguyên -> toạ độ nhà
        double WY(double py) { return pd - (py - oy) / sc; }
        /// <summary>
        /// Hit tolerance is a fixed 10 device pixels converted to mm; at a scale of 0.1 px per mm
        /// and dp 1 it is 100 mm, so the tolerance shrinks in mm as the user zooms in.
        /// </summary>
        internal double Tol { get { return D(10f) / Math.Max(1e-6, sc); } } // 10px -> mm
        bool Map()
        {
            var pl = A.Ops == null ? null : A.Ops.P;
            if (pl == null) { valid = false; return false; }
            // Before the first paint the canvas size is taken from the view itself, so coordinate
            // conversion works for tests and early input.
            if (lastW <= 0 || lastH <= 0) { dp = RenderK; lastW = PxW; lastH = PxH; }
            if (lastW <= 0 || lastH <= 0) { valid = false; return false; }
            // The frame is computed at the zoomed size, so zoom 2 on an 800 × 600 canvas lays the
            // plan out as if the canvas were 1600 × 1200; the pan is then added to the origin.
            MbtdPreview.Frame(pl, (float)(lastW * zoom), (float)(lastH * zoom), dp, 0, 1, out sc, out ox, out oy);
            ox += panX; oy += panY;
            pd = pl.D; valid = sc > 0; return valid;
        }
        protected override void Paint(SKCanvas g, int w, int h, float k)
        {
            dp = k; lastW = w; lastH = h;
            var ops = A.Ops; var pl = ops == null ? null : ops.P;
            if (pl == null)
            {
                valid = false;
                MbtdPreview.Draw(g, w, h, null, ops == null ? "" : Lang.T(ops.Note ?? "Chưa có bố trí."), true, k, 0, A.K);
                return;
            }
            g.Save();
            // The pan is applied only while drawing the plan itself; Map adds the same pan to
            // ox/oy so overlays drawn later line up.
            g.Translate(panX, panY);      // dịch bản vẽ (px xoay): phần xem trước nằm giữa mặt bằng, đổ ra thì bàn tay kéo tới đó mà xem
            MbtdPreview.Draw(g, (float)(w * zoom), (float)(h * zoom), pl, "", true, k, 0, A.K);
            g.Restore();
            // Overlays need the mapping, which is recomputed after drawing because the plan may
            // have changed since the last paint.
            if (!Map()) return;
            var acc = new SKColor(0xe3, 0xa4, 0x43);
            DrawFurn(g, acc);
            DrawPending(g, acc);          // phòng/cửa đang chuẩn bị đặt (trong ảnh đã ghi): vẽ ô + kích thước
            using (var pan = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = D(2), Color = acc })
            using (var handle = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = acc })
            {
                // đường biên mảnh: khoanh trong phần xem trước
                using (var lot = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = D(1), Color = new SKColor(0x9a, 0xa6, 0xb2, 160), PathEffect = SKPathEffect.CreateDash(new[] { D(5), D(4) }, 0) })
                    g.DrawRect(new SKRect(SX(0), SY(pl.D), SX(pl.W), SY(0)), lot);
                // miền ngoài lô đất gạch chéo rõ viền đỏ (tường/thiết bị/thêm/mở chèn qua đây quay lại lô)
                var lotP = PlanState.LotPoly;
                if (lotP != null && lotP.Count >= 3)
                {
                    using (var ph = new SKPath { FillType = SKPathFillType.EvenOdd })
                    {
                        ph.AddRect(new SKRect(SX(0), SY(pl.D), SX(pl.W), SY(0)));
                        ph.MoveTo(SX(lotP[0][0]), SY(lotP[0][1]));
                        for (int i = 1; i < lotP.Count; i++) ph.LineTo(SX(lotP[i][0]), SY(lotP[i][1]));
                        ph.Close();
                        g.Save();
                        g.ClipPath(ph, SKClipOperation.Intersect, true);
                        using (var hat = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = D(1), Color = new SKColor(0xd2, 0x50, 0x46, 150) })
                        {
                            var rr = new SKRect(SX(0), SY(pl.D), SX(pl.W), SY(0));
                            float step = D(8);
                            // Diagonal lines start one rectangle height to the left so the 45°
                            // hatch also covers the left-bottom corner.
                            for (float s = -rr.Height; s < rr.Width; s += step) g.DrawLine(rr.Left + s, rr.Bottom, rr.Left + s + rr.Height, rr.Top, hat);
                        }
                        g.Restore();
                        using (var pen = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = D(2), Color = new SKColor(0xf0, 0x6e, 0x50, 240) })
                        using (var path = new SKPath())
                        {
                            path.MoveTo(SX(lotP[0][0]), SY(lotP[0][1]));
                            for (int i = 1; i < lotP.Count; i++) path.LineTo(SX(lotP[i][0]), SY(lotP[i][1]));
                            path.Close();
                            g.DrawPath(path, pen);
                        }
                    }
                    // cửa mở cảnh báo rơi ngoài lô đỏ đứt nét
                    if (A.K >= 0 && A.K < ops.E.Floors.Count)
                        using (var bad = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = D(2), Color = new SKColor(0xeb, 0x5a, 0x50), PathEffect = SKPathEffect.CreateDash(new[] { D(5), D(4) }, 0) })
                            foreach (var o in ops.E.Floors[A.K].Boxes.Where(q => !PlanLot.Inside(lotP, q.X0, q.Y0, 50) || !PlanLot.Inside(lotP, q.X1, q.Y0, 50) || !PlanLot.Inside(lotP, q.X1, q.Y1, 50) || !PlanLot.Inside(lotP, q.X0, q.Y1, 50)))
                                g.DrawRect(new SKRect(SX(o.X0), SY(o.Y1), SX(o.X1), SY(o.Y0)), bad);
                }
                var sel = A.Sel;
                if (sel != null)
                {
                    // While a move or resize is dragged, the dashed ghost replaces the selection
                    // outline and the resize handles are hidden.
                    bool gh = ghost && (mode == 2 || mode == 3);
                    double l = gh ? gx0 : sel.X0, b = gh ? gy0 : sel.Y0, r = gh ? gx1 : sel.X1, t = gh ? gy1 : sel.Y1;
                    var rc = new SKRect(SX(l), SY(t), SX(r), SY(b));
                    if (gh) pan.PathEffect = SKPathEffect.CreateDash(new[] { D(6), D(4) }, 0);
                    g.DrawRect(rc, pan);
                    pan.PathEffect = null;
                    if (!gh && !sel.Lock)                 // tay nắm 4 cạnh giữa (bất biến xoay: giữa các cạnh khung vẫn giữa cạnh trước)
                    {
                        var pts = new[] { new SKPoint(rc.Left, rc.MidY), new SKPoint(rc.Right, rc.MidY), new SKPoint(rc.MidX, rc.Top), new SKPoint(rc.MidX, rc.Bottom) };
                        foreach (var pt in pts) g.DrawCircle(pt, D(5), handle);
                    }
                }
                var open = A.Open;
                if (open != null)
                {
                    // The opening marker is the opening width along the wall and half the wall
                    // thickness plus 60 mm on each side across it.
                    double lo = open.Width / 2, pad = open.WallT / 2 + 60;
                    var rc = open.AlongX
                        ? new SKRect(SX(open.X - lo), SY(open.Y + pad), SX(open.X + lo), SY(open.Y - pad))
                        : new SKRect(SX(open.X - pad), SY(open.Y + lo), SX(open.X + pad), SY(open.Y - lo));
                    g.DrawRect(rc, pan);
                    if (ghost && mode == 4)
                    {
                        pan.PathEffect = SKPathEffect.CreateDash(new[] { D(6), D(4) }, 0);
                        g.DrawCircle(SX(gx0), SY(gy0), D(8), pan);
                        pan.PathEffect = null;
                    }
                }
            }
        }
        void DrawFurn(SKCanvas g, SKColor acc)
        {
            var ops = A.Ops;
            if (ops == null || A.K < 0 || A.K >= ops.E.Floors.Count) return;
            var bg = new SKColor(0x1e, 0x24, 0x2b);        // màu nền cửa sổ
            var fg = new SKColor(0xe6, 0xeb, 0xf0);        // màu nét ký hiệu
            using (var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke })
            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill })
            using (var font = new SKFont(SKTypeface.Default, D(9)))
            {
                foreach (var bx in ops.E.Floors[A.K].Boxes)
                    foreach (var f in bx.Furn)
                    {
                        int ang; double cx, cy;
                        double[] r = A.FurnRect(A.K, bx, f, out ang, out cx, out cy);
                        var rc = new SKRect(SX(r[0]), SY(r[3]), SX(r[2]), SY(r[1]));
                        bool sel = f == A.FurnSel;
                        var sym = PlanSym.Loaded ? PlanSym.Paths(f, cx, cy, ang) : null;
                        if (sym != null) DrawSym(g, sym, line, fill, bg, fg);
                        else
                        {
                            fill.Color = new SKColor(0x96, 0x78, 0x5a, 150);
                            g.DrawRect(rc, fill);
                            line.Color = fg; line.StrokeWidth = D(1);
                            g.DrawRect(rc, line);
                            line.StrokeWidth = D(2.5f);
                            // The thick edge marks the front of the item: top for 0°, bottom for
                            // 180°, left for 90°, right for any other angle.
                            if (ang == 0) g.DrawLine(rc.Left, rc.Top, rc.Right, rc.Top, line);        // cạnh chính hướng vào tường
                            else if (ang == 180) g.DrawLine(rc.Left, rc.Bottom, rc.Right, rc.Bottom, line);
                            else if (ang == 90) g.DrawLine(rc.Left, rc.Top, rc.Left, rc.Bottom, line);
                            else g.DrawLine(rc.Right, rc.Top, rc.Right, rc.Bottom, line);
                            string lb = Lang.T(f.Label ?? "");
                            if (rc.Width > D(30) && rc.Height > D(12) && lb.Length > 0)
                            {
                                fill.Color = fg;
                                float tw = font.MeasureText(lb);
                                // The label loses characters until label plus ellipsis fits within
                                // the rectangle minus 4 px of padding, but keeps at least two
                                // characters even if it still overflows.
                                if (tw > rc.Width - D(4)) { while (lb.Length > 2 && font.MeasureText(lb + "…") > rc.Width - D(4)) lb = lb.Substring(0, lb.Length - 1); lb += "…"; tw = font.MeasureText(lb); }
                                g.DrawText(lb, rc.MidX - tw / 2, rc.MidY + D(3), font, fill);
                            }
                        }
                        if (sel)
                        {
                            line.Color = acc; line.StrokeWidth = D(2);
                            g.DrawRect(rc, line);
                        }
                    }
                // The dragged furniture ghost follows the last pointer position and is drawn after
                // all placed items so it stays on top.
                if (mode == 5 && ghost && A.FurnSel != null) DrawFurnGhost(g, A.FurnSel, WX(lastX), WY(lastY), acc, line, fill, bg, fg);
            }
        }
        // dựng một PgFurn từ món trong bản mẫu
        static PgFurn PendFurn(PgFurnItem it)
        {
            return new PgFurn { Type = it.Type, Name = it.Name, Label = it.Label, File = it.File, Block = it.Block, State = it.State, Props = it.Props, W = it.W, D = it.D, Tpl = it.Tpl };
        }
        void DrawSym(SKCanvas g, List<PlanSymPath> sym, SKPaint st, SKPaint fl, SKColor bg, SKColor fg)
        {
            SymPaint(g, sym, (x, y) => new SKPoint(SX(x), SY(y)), dp, st, fl, bg, fg, 255);
        }
        // dựng ký hiệu CAD (mỗi nét đã có kiểu vẽ sẵn từ lúc nạp): nét mảnh/đậm, nét đứt, mặt tô nhạt, màu theo khung
        internal static void SymPaint(SKCanvas g, List<PlanSymPath> sym, Func<double, double, SKPoint> pt, float k, SKPaint st, SKPaint fl, SKColor bg, SKColor fg, byte alpha)
        {
            float fa = alpha / 255f;
            using (var dash = SKPathEffect.CreateDash(new[] { 4f * k, 3f * k }, 0))
            foreach (var p in sym)
            {
                // XY holds interleaved x,y pairs, so n is the point count; a path needs at least
                // two points to draw anything.
                int n = p.XY.Length / 2;
                if (n < 2) continue;
                using (var path = new SKPath())
                {
                    path.MoveTo(pt(p.XY[0], p.XY[1]));
                    for (int i = 1; i < n; i++) path.LineTo(pt(p.XY[2 * i], p.XY[2 * i + 1]));
                    if (p.IsFill)
                    {
                        // A fill needs three points to enclose an area.
                        if (n < 3) continue;
                        path.Close();
                        var c = p.Style == "m" ? bg : p.Style == "k" ? fg
                            : p.Style == "g" ? new SKColor(0x78, 0xaf, 0xd2, 70)
                            : p.Style.Length == 7 && int.TryParse(p.Style.Substring(1), System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture, out int rgb)
                                ? new SKColor((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255), 70)
                            : new SKColor(0x80, 0x80, 0x80, 70);
                        // The overall alpha multiplies each colour's own alpha, so the 200 used
                        // for ghosts makes a 70-alpha fill about 55.
                        fl.Color = c.WithAlpha((byte)Math.Round(c.Alpha * fa));
                        g.DrawPath(path, fl);
                    }
                    else
                    {
                        if (p.Closed && n > 2) path.Close();
                        char ch = p.Style.Length > 0 ? p.Style[0] : 'f';
                        // Outline style letters pick opacity and weight; an empty style is treated
                        // as 'f', the faintest and thinnest stroke.
                        SKColor c = ch == 'o' ? fg : fg.WithAlpha(ch == 's' ? (byte)225 : ch == 'd' ? (byte)205 : (byte)180);
                        st.Color = c.WithAlpha((byte)Math.Round(c.Alpha * fa));
                        st.StrokeWidth = k * (ch == 's' ? 0.9f : ch == 'o' ? 1.1f : ch == 'd' ? 0.7f : 0.6f);
                        st.PathEffect = p.Dashed ? dash : null;
                        g.DrawPath(path, st);
                        // The dash effect belongs to this method's using block, so it is detached
                        // from the shared paint before it is disposed.
                        st.PathEffect = null;
                    }
                }
            }
        }
        // món đang rê: vẽ bóng mờ tại chỗ thả trong phòng dưới chuột
        bool DrawFurnGhost(SKCanvas g, PgFurn f, double x, double y, SKColor acc, SKPaint st, SKPaint fl, SKColor bg, SKColor fg)
        {
            var ops = A.Ops;
            if (ops == null || f == null || A.K < 0 || A.K >= ops.E.Floors.Count) return false;
            var bx = ops.RoomFor(A.K, x, y, f.Type);
            if (bx == null) return false;
            var c = f.Clone();
            double ix0, iy0, ix1, iy1;
            ops.Room(A.K, bx, out ix0, out iy0, out ix1, out iy1);
            // Snap distance is the item depth clamped to 600–1200 mm, so a 400 mm deep item still
            // snaps within 600 mm of a wall.
            PlanFurn.SnapAt(c, ix0, iy0, ix1, iy1, x, y, Math.Max(600, Math.Min(c.D, 1200)));   // ghim mép tường để xoay hướng
            double gcx, gcy, gw, gd; int gang;
            PlanFurn.Place(c, ix0, iy0, ix1, iy1, out gcx, out gcy, out gang, out gw, out gd);
            var rc = new SKRect(SX(gcx - gw / 2), SY(gcy + gd / 2), SX(gcx + gw / 2), SY(gcy - gd / 2));
            var gsym = PlanSym.Loaded ? PlanSym.Paths(c, gcx, gcy, gang) : null;
            if (gsym != null) SymPaint(g, gsym, (px, py) => new SKPoint(SX(px), SY(py)), dp, st, fl, bg, fg, 200);
            else { fl.Color = new SKColor(0x96, 0x78, 0x5a, 110); g.DrawRect(rc, fl); }
            st.Color = acc; st.StrokeWidth = D(1.5f);
            using (var dash = SKPathEffect.CreateDash(new[] { D(6), D(4) }, 0))
            {
                st.PathEffect = dash; g.DrawRect(rc, st); st.PathEffect = null;
            }
            return true;
        }

        // cạnh khung hiện ra nơi chuột bắt được: bit 1 trái, 2 phải, 4 dưới, 8 trên; 0 nếu ở xa cạnh.
        int EdgeAt(PgBox b, double x, double y)
        {
            // Edge tolerance is 7 device pixels, independent of zoom.
            float l = SX(b.X0), r = SX(b.X1), t = SY(b.Y1), bt = SY(b.Y0), tol = D(7f);
            int e = 0;
            bool yr = y > t - tol && y < bt + tol, xr = x > l - tol && x < r + tol;
            // Left takes priority over right and bottom over top, so a narrow box never reports
            // both opposite edges.
            if (yr && Math.Abs(x - l) < tol) e |= 1; else if (yr && Math.Abs(x - r) < tol) e |= 2;
            if (xr && Math.Abs(y - bt) < tol) e |= 4; else if (xr && Math.Abs(y - t) < tol) e |= 8;
            return e;
        }
        // chuột (px) nằm trong khung
        bool Inside(PgBox b, double x, double y) { return x > SX(b.X0) && x < SX(b.X1) && y > SY(b.Y1) && y < SY(b.Y0); }

        // phòng trên mặt bằng nằm dưới chuột: phòng nhỏ nhất chứa điểm thắng
        PgBox BoxAt(double x, double y)
        {
            // The smallest room containing the point wins, so a room nested inside a larger one
            // stays selectable.
            return A.Ops.E.Floors[A.K].Boxes.Where(b => x >= b.X0 && x <= b.X1 && y >= b.Y0 && y <= b.Y1)
                .OrderBy(b => (b.X1 - b.X0) * (b.Y1 - b.Y0)).FirstOrDefault();
        }
        Point Px(PointerEventArgs e) // toạ độ chuột ở px nguyên (trùng px SkiaSharp của khung vẽ)
        {
            var p = e.GetPosition(this);
            double k = RenderK;
            // Avalonia reports logical pixels; multiplying by the render scale matches the device
            // pixels SkiaSharp draws in.
            return new Point(p.X * k, p.Y * k);
        }
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();    // lấy phím: bấm nút chạy sửa phải bắt được phím Delete ngay
            var cp = e.GetCurrentPoint(this).Properties; var pt = Px(e);
            if (cp.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)   // chuột giữa: kéo bàn tay, bấm đúp về vừa khung
            {
                if (e.ClickCount == 2) { FitAll(); }
                else { panFrom = pt; e.Pointer.Capture(this); }
                e.Handled = true; return;
            }
            if (cp.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
            { e.Handled = true; return; }              // bấm nút phải: không đụng gì (hủy thao tác nằm ở lúc nhả nút phải)
            if (cp.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
            if (Down(pt.X, pt.Y)) { e.Pointer.Capture(this); e.Handled = true; }
        }
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var p = Px(e);
            if (panFrom != null)                                            // dịch bản vẽ ở bối cảnh xoay (bàn tay)
            { panX += (float)(p.X - panFrom.Value.X); panY += (float)(p.Y - panFrom.Value.Y); panFrom = p; Map(); InvalidateVisual(); return; }
            if (mode != 0) { DragTo(p.X, p.Y); return; }
            Hover(p.X, p.Y);
        }
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            var p = Px(e);
            if (e.InitialPressMouseButton == MouseButton.Middle && panFrom != null) { panFrom = null; e.Pointer.Capture(null); e.Handled = true; return; }
            if (e.InitialPressMouseButton == MouseButton.Right) { A.EscapeKey(); e.Handled = true; return; }   // chuột phải = Esc: bỏ thao tác dang dở
            if (e.InitialPressMouseButton == MouseButton.Left && mode != 0) { Up(p.X, p.Y); e.Pointer.Capture(null); e.Handled = true; }
        }
        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e); hoverIn = false;
            // Without this repaint the placement note would stay frozen at the last hover point
            // after the pointer leaves.
            if (A.Pend != null || A.FurnPend != null) InvalidateVisual();   // ghi chú chuẩn bị đặt đừng đứng chết trên màn hình
        }

        // Chuẩn bị đặt: hình mờ ngay dưới chuột. Phòng tường bao = ô vừa đủ còn trống hợp với loại vừa chọn; cửa mở = miếng tường + đường dự kiến.
        // Báo liền nếu không đặt được. Đầu ra xuất toán do EditOps.AddGhost lo; đây chỉ là chỉ dẫn.
        void DrawPending(SKCanvas g, SKColor acc)
        {
            string code = A.Pend; var furnNext = A.FurnPend;
            if (!hoverIn || mode != 0 || (code == null && furnNext == null) || A.Ops == null || A.Ops.P == null || A.K < 0) return;
            double wx = WX(hx), wy = WY(hy);
            object gk = code ?? (object)furnNext;
            // The cache key rounds the hover point to 50 mm cells and includes the floor, the
            // pending item and the plan object, so the ghost queries rerun only when one of these
            // changes, not on every repaint.
            var key = Tuple.Create(gk, A.K, Math.Round(wx / 50), Math.Round(wy / 50), (object)A.Ops.P);
            // Tuple equality compares the components, so moving within the same 50 mm cell reuses
            // the cached rectangle, centre and rotation from the previous paint.
            if (!key.Equals(pgKey))
            {
                pgKey = key; pgRect = null; pgFurn = null; pgOk = false;
                try
                {
                    if (furnNext != null) pgFurn = A.Ops.FurnItemGhost(A.K, furnNext, wx, wy, ref pgCx, ref pgCy, ref pgRot, ref pgRect);
                    else if (MbtdEditWindow.IsOpenCode(code)) pgOk = A.Ops.OpenGhost(A.K, wx, wy, code, Tol * 3, ref pgCx, ref pgCy, ref pgOpenAx, ref pgOpenW, ref pgOpenT);
                    else pgRect = A.Ops.AddGhost(A.K, code, wx, wy);
                }
                catch { pgRect = null; pgFurn = null; pgOk = false; }
            }
            string msg; bool no = false;
            using (var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = D(1.5f), Color = acc, PathEffect = SKPathEffect.CreateDash(new[] { D(6), D(4) }, 0) })
            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = acc.WithAlpha(45) })
            {
                if (furnNext != null)
                {
                    msg = Lang.T(furnNext.Label ?? "") + "  " + EditOps.M2(furnNext.W) + " × " + EditOps.M2(furnNext.D) + " m";
                    if (pgFurn != null && pgRect != null)
                    {
                        var frc = new SKRect(SX(pgRect[0]), SY(pgRect[3]), SX(pgRect[2]), SY(pgRect[1]));
                        g.DrawRect(frc, fill);
                        var fsym = PlanSym.Loaded ? PlanSym.Paths(pgFurn, pgCx, pgCy, pgRot) : null;
                        if (fsym != null) MbtdThumbs.DrawSym(g, fsym, v => SX(v), v => SY(v), D(0.7f));
                        g.DrawRect(frc, line);
                    }
                    else { no = true; msg += " — " + Lang.T("bấm vào phòng hợp loại"); }
                }
                else if (MbtdEditWindow.IsOpenCode(code))
                {
                    msg = Lang.T(PlanGen.FreeName(code)) + "  " + EditOps.M2(EditOps.OpenWidth(code)) + " m";
                    if (pgOk)
                    {
                        // The opening preview uses at least 100 mm of wall thickness so thin walls
                        // still give a visible marker.
                        double hw = pgOpenW / 2, hg = Math.Max(pgOpenT, 100) / 2 + 60;
                        var orc = pgOpenAx ? new SKRect(SX(pgCx - hw), SY(pgCy + hg), SX(pgCx + hw), SY(pgCy - hg))
                            : new SKRect(SX(pgCx - hg), SY(pgCy + hw), SX(pgCx + hg), SY(pgCy - hw));
                        fill.Color = acc.WithAlpha(110);
                        g.DrawRect(orc, fill); line.PathEffect = null; g.DrawRect(orc, line);
                    }
                    else { no = true; msg += " — " + Lang.T("bấm lên tường"); }
                }
                else
                {
                    msg = Lang.T(PlanGen.FreeName(code));
                    if (pgRect != null)
                    {
                        var rc = new SKRect(SX(pgRect[0]), SY(pgRect[3]), SX(pgRect[2]), SY(pgRect[1]));
                        g.DrawRect(rc, fill); g.DrawRect(rc, line);
                        msg += "  " + EditOps.M2(pgRect[2] - pgRect[0]) + " × " + EditOps.M2(pgRect[3] - pgRect[1]) + " m";
                    }
                    else { no = true; msg += " — " + Lang.T("không còn chỗ trống"); }
                }
            }
            using (var font = new SKFont(SKTypeface.Default, D(11)))
            using (var ink = new SKPaint { IsAntialias = true, Color = new SKColor(0xe6, 0xeb, 0xf0) })
            using (var back = new SKPaint { IsAntialias = true, Color = no ? new SKColor(0x78, 0x28, 0x23, 225) : new SKColor(0x15, 0x21, 0x2b, 225) })
            {
                float tw = font.MeasureText(msg), tx = (float)hx + D(16), ty = (float)hy + D(22);
                // The note flips to the left of the cursor when it would pass the right edge, but
                // never starts left of zero.
                if (tx + tw + D(8) > lastW) tx = Math.Max(0, (float)hx - tw - D(16));   // gần mép bên phải: dồn về trái chuột
                if (ty + D(8) > lastH) ty = (float)hy - D(12);                          // gần mép dưới: ghi chú lên phía trên
                g.DrawRoundRect(new SKRect(tx - D(5), ty - D(13), tx + tw + D(5), ty + D(5)), D(3), D(3), back);
                g.DrawText(msg, tx, ty, font, ink);
            }
        }
        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            panFrom = null;
            // mất chuột đang kéo (Esc, rời cửa sổ, thả ngoài ô vẽ): phải hủy luôn thao tác đang kéo
            if (mode != 0) { mode = 0; ghost = false; InvalidateVisual(); }
        }
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            var p = Px(e);
            // Each wheel notch scales by 1.25, so two notches give 1.5625 and one notch back
            // divides by 1.25.
            ZoomAt(p.X, p.Y, Math.Pow(1.25, MacScroll.WheelNotch(e.Delta.Y)));
            e.Handled = true;
        }
        // phóng đại phần bản vẽ dưới chuột (1 = vừa khung; xoay/vè phần xem trước) rồi le bớt dịch bản để điểm dưới chuột giữ nguyên
        public void ZoomAt(double mx, double my, double f)
        {
            var pl = A.Ops == null ? null : A.Ops.P;
            if (pl == null || !Map()) return;
            double wx = WX(mx), wy = WY(my);   // toạ độ nhà dưới chuột (từ bố cục hiện tại)
            // Zoom is clamped to the range 1 to 40; a factor that cannot change it returns early
            // without repainting.
            double z2 = Math.Max(1, Math.Min(40, zoom * f));
            if (Math.Abs(z2 - zoom) < 1e-9) return;
            zoom = z2;
            // At fit-to-frame the pan is reset, so the plan always returns centred when zoomed
            // fully out.
            if (zoom <= 1.0001) { zoom = 1; panX = panY = 0; }    // về vừa khung: không dịch nữa
            else
            {
                float s, cx, cy;
                MbtdPreview.Frame(pl, (float)(lastW * zoom), (float)(lastH * zoom), dp, 0, 1, out s, out cx, out cy);
                // Solves SX(wx) == mx for the new pan: with the zoomed frame giving scale s and
                // origin cx, panX = mx - cx - wx*s keeps the house point under the cursor fixed.
                panX = (float)(mx - cx - wx * s);
                // Same rule for y, using the flipped axis (pl.D - wy) that SY applies.
                panY = (float)(my - cy - (pl.D - wy) * s);
            }
            Map(); InvalidateVisual();
        }
        // trở về vừa khung (zoom 1, không dịch): dùng khi sang tầng/bố cục khác
        public void FitAll() { zoom = 1; panX = panY = 0; Map(); InvalidateVisual(); }
        void Hover(double x, double y)
        {
            hx = x; hy = y; hoverIn = true;
            if (A.Pend != null || A.FurnPend != null) InvalidateVisual();   // gợi ý trong khung vẽ cho phòng/cửa/món vừa chọn
            var c = cArrow;
            if (A.Ops != null && A.Ops.P != null && valid)
            {
                if (A.Pend != null || A.FurnPend != null) c = cCross;       // đang chuẩn bị đặt phòng/cửa/món: bia chữ thập
                else
                {
                    var s = A.Sel;
                    if (A.FurnSel != null && A.FurnAt(A.K, WX(x), WY(y)) == A.FurnSel) c = cMove;     // trên bàn đang chọn: rê chỗ
                    else if (s != null && !s.Lock)
                    {
                        int e = EdgeAt(s, x, y);
                        if (e != 0) c = (e & 3) != 0 && (e & 12) != 0 ? cMove : (e & 3) != 0 ? cWE : cNS;
                        else if (Inside(s, x, y)) c = cMove;
                    }
                }
            }
            if (Cursor != c) Cursor = c;
        }
        // toạ độ chuột (px thiết bị) -> ở chế độ chờ: mode 1 chờ
        internal bool Down(double x, double y)
        {
            A.ClearFlash();
            if (A.Ops == null || A.Ops.P == null || !Map()) return false;
            // Each press resets the drag state; mode 1 means a press that is not yet a drag.
            downX = x; downY = y; lastX = x; lastY = y; mode = 1; dragged = false; ghost = false; edge = 0;
            if (A.Pend == null && A.FurnPend == null)                   // chờ đặt thì bỏ qua; cửa mở bắt trước khung
            {
                var open = A.Open;
                var s = A.Sel;
                // Hit order sets priority: selected furniture, then the selected opening, then an
                // edge of the selected room, then its interior.
                if (A.FurnSel != null && A.FurnAt(A.K, WX(x), WY(y)) == A.FurnSel) mode = 5;        // đồ đang chọn: kéo là rê chỗ
                else if (open != null && A.Ops.OpenAt(A.K, WX(x), WY(y), Tol * 2) == open) mode = 4;
                else if (s != null && !s.Lock && (edge = EdgeAt(s, x, y)) != 0) mode = 3;   // sẽ kéo cạnh khung (1 trái, 2 phải, 4 dưới, 8 trên)
                else if (s != null && !s.Lock && Inside(s, x, y)) mode = 2; // sẽ kéo cả khung
            }
            return true;
        }
        // toạ độ chuột (px thiết bị) — kéo: cập nhật bóng mờ của thao tác đang làm
        internal void DragTo(double x, double y)
        {
            if (mode == 0 || A.Ops == null) return;
            // A drag starts only after more than 5 device pixels of Manhattan movement, so small
            // jitter still counts as a tap.
            if (!dragged && Math.Abs(x - downX) + Math.Abs(y - downY) > D(5)) dragged = true;
            if (dragged)
            {
                // Mouse deltas are divided by sc to get mm, and the y delta is negated because
                // screen y grows downward.
                if ((mode == 2 || mode == 3) && A.Sel != null) { A.Ops.Target(A.K, A.Sel, (x - downX) / sc, -(y - downY) / sc, WX(x), WY(y), mode == 2, edge, Tol, ref gx0, ref gy0, ref gx1, ref gy1); ghost = true; }
                else if (mode == 4) { gx0 = WX(x); gy0 = WY(y); ghost = true; }
                else if (mode == 5 && A.FurnSel != null)
                {
                    var gh = A.Ops.FurnGhost(A.K, A.FurnSel, WX(x), WY(y));     // ô bóng của món tại chỗ thả
                    ghost = gh != null; if (gh != null) { gx0 = gh[0]; gy0 = gh[1]; gx1 = gh[2]; gy1 = gh[3]; }
                }
                else if (mode == 1 && zoom > 1.0001) { panX += (float)(x - lastX); panY += (float)(y - lastY); Map(); }   // kéo nền khi phóng đại: bàn tay xê dịch bản vẽ
            }
            lastX = x; lastY = y;
            InvalidateVisual();
        }
        // nhả chuột ở px thiết bị: áp dụng thao tác
        internal void Up(double x, double y)
        {
            if (mode == 0) return;
            // Mode is cleared before applying, so an exception thrown by the edit cannot leave a
            // drag active.
            int m = mode; mode = 0; ghost = false;
            double wx = WX(x), wy = WY(y);
            try
            {
                if (m == 2 && dragged && A.Sel != null) A.Ops.Move(A.K, A.Sel, A.K, (x - downX) / sc, -(y - downY) / sc, Tol);
                else if (m == 3 && dragged && A.Sel != null) A.Ops.Resize(A.K, A.Sel, edge, wx, wy, Tol);
                else if (m == 4 && dragged) { var o = A.Open; if (o != null) { var r = A.Ops.MoveOpen(A.K, o, A.K, wx, wy, Tol * 3); if (r != null) A.OpenU = r; } }
                else if (m == 5 && dragged && A.FurnSel != null) { var f2 = A.Ops.MoveFurn(A.K, A.FurnSel, wx, wy, false); if (f2 != null) A.FurnSel = f2; }   // đồ rê tới chỗ thả
                else if (!dragged) Tap(wx, wy);
            }
            catch (Exception ex) { A.Flash(ex.Message); }
            // Runs even when the edit failed, after its message has been flashed.
            A.After();
        }
        // bấm một cái: nếu đang ở chế độ đặt phòng/cửa mở thì thả vào, không thì chọn (cửa mở đến trước phòng)
        void Tap(double x, double y)
        {
            string code = A.Pend;
            if (code != null)
            {
                if (MbtdEditWindow.IsOpenCode(code))          // cửa mở cắm thẳng lên tường; bấm giữa phòng hoặc ngoài tường: báo tại chỗ
                {
                    var fo = A.Ops.AddOpen(A.K, x, y, code, Tol * 3);
                    if (fo != null) { A.OpenU = fo; A.Sel = null; A.Pend = null; }
                }
                else
                {
                    var b = A.Ops.Add(A.K, code, x, y);
                    if (b != null) { A.Sel = b; A.OpenU = null; A.Pend = null; }
                }
                return;
            }
            if (A.FurnPend != null)                          // đồ vừa chọn từ mẫu: thả vào phòng dưới chuột + cho chọn luôn
            {
                var fb = A.Ops.RoomFor(A.K, x, y, A.FurnPend.Type);
                if (fb == null) { A.Flash(Lang.T("Bấm vào trong phòng đặt được") + " " + Lang.T(PlanFurn.TypeLabel(A.FurnPend.Type)).ToLower() + "."); return; }
                var fn = A.Ops.AddFurn(A.K, fb, A.FurnPend, x, y);
                if (fn != null) { A.FurnSel = fn; A.Sel = null; A.OpenU = null; A.FurnPend = null; }
                return;
            }
            // Furniture is tested before rooms because items lie inside rooms and the room would
            // otherwise always win.
            var furn = A.FurnAt(A.K, x, y);                  // đồ đạc trước: bàn nằm trong phòng, không cướp mất cả phòng
            if (furn != null) { A.FurnSel = furn; A.Sel = null; A.OpenU = null; return; }
            A.FurnSel = null;
            var it = A.Ops.OpenAt(A.K, x, y, Tol * 2);
            // Only free openings become the opening selection; other hits fall through to room
            // selection.
            if (it != null && it.Tag is PgFreeOpen fr) { A.OpenU = fr; A.Sel = null; return; }
            A.OpenU = null;
            A.Sel = BoxAt(x, y);
        }
        // kiểm thử: toạ độ mm -> chuột px, và giả lập một kiểu bấm/kéo (không qua sự kiện thật)
        internal bool ToPx(double x, double y, out double px, out double py)
        {
            px = py = 0; if (!Map()) return false;
            // SX/SY là hàm thể hiện của lúc vẽ: có mặt để lệnh chuẩn bị đặt biết vị trí ô gợi ý (vẽ) trong khung hiện tại
            px = SX(x); py = SY(y);
            return true;
        }
        // kiểm thử: di chuột qua toạ độ nhà (mm), vẽ lại khung, rồi đọc ô gợi ý đang hiện; null nếu không đặt được
        internal double[] TestHover(double x, double y)
        {
            double px, py;
            if (!ToPx(x, y, out px, out py)) return null;
            Hover(px, py);
            using (var bmp = new SkiaSharp.SKBitmap(Math.Max(1, lastW), Math.Max(1, lastH), false))
            using (var cv = new SkiaSharp.SKCanvas(bmp)) Paint(cv, lastW, lastH, dp);
            // An opening preview has no rectangle, so its centre is returned as a zero-size box.
            return pgRect ?? (pgOk ? new[] { pgCx, pgCy, pgCx, pgCy } : null);
        }
        internal string TestClick(double x, double y) { double px, py; if (!ToPx(x, y, out px, out py)) return "chưa có hình"; if (!Down(px, py)) return "chưa có hình"; Up(px, py); return A.Ops.Note; }
        internal string TestDrag(double x0, double y0, double x1, double y1)
        {
            double px0, py0, px1, py1;
            if (!ToPx(x0, y0, out px0, out py0) || !ToPx(x1, y1, out px1, out py1)) return "chưa có hình";
            if (!Down(px0, py0)) return "chưa có hình";
            // The intermediate step lets an opening drag follow the wall instead of jumping
            // straight to the end point.
            DragTo((px0 + px1) / 2, (py0 + py1) / 2);   // một điểm giữa hành trình: kéo cửa mở đi dọc theo cạnh tường
            DragTo(px1, py1);
            Up(px1, py1);
            return A.Ops.Note;
        }
    }
}
