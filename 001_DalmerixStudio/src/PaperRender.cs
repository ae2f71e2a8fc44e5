namespace Dalmerix.Studio;

using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using SkiaSharp;

/// <summary>
/// NỘI DUNG BỐ CỤC hoàn chỉnh: góc trang, tờ giấy (có trắng quanh), khung vùng in, các khung chiếu (phác
/// khung + nội dung model bên trong trong M-SPACE), rồi chữ khung tên. Dùng chung cho khung xem và xuất ảnh.
/// </summary>
public sealed class PaperInfo {
    public Layout Layout;
    public CadScene Model, Paper;
    public double X0, Y0, X1, Y1;                 // giấy (mm)
    public double[] Printable;                    // [L,B,R,T] vùng in tuyệt đối
    public Viewport Active;                       // khung chiếu đang kích hoạt (M-SPACE)
    public bool Mspace => Active != null;
    public readonly ViewXf Pv = new(); // xf hiệu dụng trong M-SPACE

    public static PaperInfo Of(Layout l, CadScene model, CadScene paper) {
        var p = new PaperInfo { Layout = l, Model = model, Paper = paper };
        var pg = Plot.LayoutPage(l);
        // With no page from the layout, the paper falls back to a 420 × 297 mm sheet.
        if (pg != null) { p.X0 = pg.X0; p.Y0 = pg.Y0; p.X1 = pg.X1; p.Y1 = pg.Y1; }
        else { p.X0 = 0; p.Y0 = 0; p.X1 = 420; p.Y1 = 297; }
        // Margins are in paper units, so they are multiplied by the page factor K (1 when not set)
        // to reach drawing units.
        if (pg != null && l.PaperWidth > 1) {
            var m = l.UnprintableMargin;
            double k = pg.K > 0 ? pg.K : 1;
            // If all margins add up to almost nothing, Printable stays null and no printable frame
            // is drawn.
            if (m.Left + m.Right + m.Top + m.Bottom > 0.01)
                p.Printable = new[] { p.X0 + m.Left * k, p.Y0 + m.Bottom * k, p.X1 - m.Right * k, p.Y1 - m.Top * k };
        }
        return p;
    }
}

public static class PaperRender {
    public static readonly SKColor AroundDefault = new(64, 72, 82);
    public static SKColor Around = AroundDefault;
    public static readonly RenderStyle Style = new() {
        Background = SKColors.White, Map = c => c.Red > 215 && c.Green > 215 && c.Blue > 215 ? new SKColor(0, 0, 0, c.Alpha) : c,
        Widths = SceneRenderer.Screen.Widths, Dash = SceneRenderer.Screen.Dash
    };

    public static void Draw(SKCanvas c, PaperInfo p, ViewXf view, Func<object, bool> sel) {
        ViewXf v = view;
        // In model space the fixed paper transform is used at the current view size, so the sheet
        // doesn't follow model pan or zoom.
        if (p.Mspace) { p.Pv.W = view.W; p.Pv.H = view.H; v = p.Pv; }
        c.Clear(Around);

        float sx0 = v.Sx(p.X0), syTop = v.Sy(p.Y1), sx1 = v.Sx(p.X1), syBot = v.Sy(p.Y0);
        using var paint = new SKPaint { IsAntialias = false };
        // The shadow sits 5 px down and right and is drawn first, so the sheet covers all of it
        // but the edge.
        paint.Color = new SKColor(20, 24, 28, 160); c.DrawRect(new SKRect(sx0 + 5, syTop + 5, sx1 + 5, syBot + 5), paint);   // bóng
        paint.Color = SKColors.White; c.DrawRect(new SKRect(sx0, syTop, sx1, syBot), paint);                                  // tờ giấy
        if (p.Printable != null) {
            paint.Style = SKPaintStyle.Stroke; paint.Color = new SKColor(150, 150, 150); paint.StrokeWidth = 1;
            using var dash = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0);
            paint.PathEffect = dash;
            c.DrawRect(new SKRect(v.Sx(p.Printable[0]), v.Sy(p.Printable[3]), v.Sx(p.Printable[2]), v.Sy(p.Printable[1])), paint);
            paint.PathEffect = null; paint.Style = SKPaintStyle.Fill;
        }
        // khung chiếu, rồi nội dung trang giấy
        Plot.DrawViewports(c, p.Model, p.Layout, v, Style, p.Mspace ? sel : null, false);
        SceneRenderer.Render(c, p.Paper.Scene, v, p.Mspace ? null : sel, Style);
        if (p.Mspace) {
            // khung viền của khung chiếu đang kích hoạt
            var vp = p.Active; double hw = vp.Width / 2, hh = vp.Height / 2;
            using var frame = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = new SKColor(30, 30, 30), StrokeWidth = 3 };
            // Screen y grows downward, so the top edge uses Center.Y + hh.
            c.DrawRect(new SKRect(v.Sx(vp.Center.X - hw), v.Sy(vp.Center.Y + hh), v.Sx(vp.Center.X + hw), v.Sy(vp.Center.Y - hh)), frame);
        }
    }
}
