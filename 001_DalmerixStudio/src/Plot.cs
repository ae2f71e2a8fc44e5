namespace Dalmerix.Studio;

using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using SkiaSharp;

/// <summary>
/// XUẤT BẢN IN: trang Model (khung cửa sổ hoặc tờ ghép) và trang Layout ra PDF (SKDocument.CreatePdf) hoặc ảnh PNG,
/// đúng khổ giấy. Vẽ qua SceneRenderer: tờ Layout = khung nhìn (nội dung Model) rồi nét của trang giấy.
/// </summary>
public static class Plot
{
    const double PtPerMm = 72 / 25.4;

    /// <summary>Khổ giấy ISO (tên, rộng, cao mm); A4D là A4 đứng. Papers[2] = A3 ngang, khổ mặc định.</summary>
    public static readonly Tuple<string, double, double>[] Papers =
    {
        Tuple.Create("A4", 297.0, 210.0), Tuple.Create("A4D", 210.0, 297.0), Tuple.Create("A3", 420.0, 297.0),
        Tuple.Create("A2", 594.0, 420.0), Tuple.Create("A1", 841.0, 594.0), Tuple.Create("A0", 1189.0, 841.0),
    };

    /// <summary>In thẳng qua GDI chỉ có trên Windows; ở đây không có, máy in đi qua PDF/CUPS.</summary>
    public static bool CanPrintGdi => false;

    /// <summary>In thẳng qua GDI: không có ở đây (CanPrintGdi = false).</summary>
    public static string PrintWin(IntPtr hwnd, CadScene cs, IList<PlotPage> pages, PlotOpts o, string jobName)
        => "Không in thẳng được trên hệ này — dùng PDF";

    /// <summary>Tên khổ theo kích thước (hai chiều đều được, sai lệch 1 mm); khổ lạ ghi rộng × cao.</summary>
    public static string PaperName(double pw, double ph)
    {
        foreach (var p in Papers)
            if (p.Item1 != "A4D" && (Near(pw, p.Item2) && Near(ph, p.Item3) || Near(pw, p.Item3) && Near(ph, p.Item2)))
                return p.Item1;
        return "Khổ " + pw.ToString("0.##", CI) + " x " + ph.ToString("0.##", CI);
    }

    static bool Near(double a, double b) => Math.Abs(a - b) <= 1;

    /// <summary>Rộng, cao (mm) của tên khổ giấy: "…_(297.00_x_210.00_MM)", "…_(8.50_x_11.00_Inches)" hay tên trong Papers (A4, A3 …); null khi không biết.</summary>
    public static double[] MediaSize(string media)
    {
        var m = System.Text.RegularExpressions.Regex.Match(media ?? "", @"\(([\d.]+)_x_([\d.]+)_(MM|Inches)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        double f = m.Groups[3].Value.Equals("Inches", StringComparison.OrdinalIgnoreCase) ? 25.4 : 1;
        if (m.Success) return new[] { double.Parse(m.Groups[1].Value, CI) * f, double.Parse(m.Groups[2].Value, CI) * f };
        var p = Papers.FirstOrDefault(q => q.Item1.Equals((media ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        return p == null ? null : new[] { p.Item2, p.Item3 };
    }

    /// <summary>Trang của một Layout giấy (giấy từ 0,0 theo đơn vị trang giấy); null với Model hay Layout không có block.</summary>
    public static PlotPage LayoutPage(Layout l)
    {
        if (l == null || !l.IsPaperSpace || l.AssociatedBlock == null) return null;
        var pg = new PlotPage { Name = l.Name, Layout = l, Transp = LayoutWriter.PlotTransparency(l) };
        if (l.PaperWidth > 1 && l.PaperHeight > 1)
        {
            bool turn = l.PaperRotation == PlotRotation.Degrees90 || l.PaperRotation == PlotRotation.Degrees270;
            double f = l.PaperUnits == PlotPaperUnits.Inches ? 25.4 : 1;   // kích thước giấy luôn ghi mm
            pg.PW = turn ? l.PaperHeight : l.PaperWidth; pg.PH = turn ? l.PaperWidth : l.PaperHeight;
            pg.K = 1 / f;                                 // đơn vị trang giấy trên một mm
        }
        double k = pg.K > 0 ? pg.K : 1;
        pg.X1 = pg.PW * k; pg.Y1 = pg.PH * k;
        pg.Viewports = l.AssociatedBlock.Viewports.Count(v => v.Id != 1);
        var tag = l.AssociatedBlock.Entities.FirstOrDefault(e => Kx.Has(e, "KT_SHEET"));
        if (tag != null && Kx.Values(tag, "KT_SHEET").OfType<string>().Skip(1).FirstOrDefault() is string t) pg.Title = t;
        return pg;
    }

    /// <summary>Các Layout có nội dung, theo thứ tự thẻ.</summary>
    public static List<PlotPage> LayoutPages(CadDocument doc)
        => doc.Layouts.Where(l => l.IsPaperSpace && l.AssociatedBlock != null
                && l.AssociatedBlock.Entities.Any(e => !(e is Viewport v && v.Id == 1)))
            .OrderBy(l => l.TabOrder).Select(LayoutPage).Where(p => p != null).ToList();

    /// <summary>Tờ ghép trong Model: mỗi khung tờ (block VNM_TO_…) là một trang, tỉ lệ theo hệ số chèn.</summary>
    public static List<PlotPage> ModelSheets(CadDocument doc)
    {
        var r = new List<PlotPage>();
        foreach (var i in doc.ModelSpace.Entities.OfType<Insert>())
        {
            if (i.Block == null || !i.Block.Name.StartsWith("VNM_TO_", StringComparison.OrdinalIgnoreCase)) continue;
            var b = i.GetBoundingBox();
            double k = Math.Abs(i.XScale) > 0 ? Math.Abs(i.XScale) : 1;
            r.Add(new PlotPage { Name = i.Block.Name.Substring(7), X0 = b.Min.X, Y0 = b.Min.Y, X1 = b.Max.X, Y1 = b.Max.Y,
                PW = (b.Max.X - b.Min.X) / k, PH = (b.Max.Y - b.Min.Y) / k, K = k });
        }
        return r.OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Mọi khung giống khung đã chọn trong cùng không gian: cùng block, hoặc pline kín cùng lớp, cùng cỡ.</summary>
    public static List<Entity> SimilarFrames(CadScene cs, Entity pick)
    {
        var owner = pick.Owner as ACadSharp.Tables.BlockRecord;
        if (owner == null) return new List<Entity> { pick };
        var b0 = pick.GetBoundingBox();
        return owner.Entities.Where(e => e == pick || (pick is Insert a ? e is Insert i && i.Block == a.Block
            : e is LwPolyline q && q.IsClosed && e.Layer == pick.Layer && SameSize(e.GetBoundingBox(), b0))).ToList();
    }

    static bool SameSize(CSMath.BoundingBox a, CSMath.BoundingBox b)
        => Math.Abs((a.Max.X - a.Min.X) - (b.Max.X - b.Min.X)) < 1e-6 * (1 + Math.Abs(b.Max.X - b.Min.X))
        && Math.Abs((a.Max.Y - a.Min.Y) - (b.Max.Y - b.Min.Y)) < 1e-6 * (1 + Math.Abs(b.Max.Y - b.Min.Y));

    /// <summary>Loại khung để báo: block theo tên, khác thì pline kín theo lớp.</summary>
    public static string FrameKind(Entity e) => e is Insert i ? "block " + i.Block?.Name : "khung lớp " + e.Layer?.Name;

    /// <summary>Một trang mỗi khung, khổ đã chọn xoay theo khung; khung đúng bội của khổ thì in đúng tỉ lệ 1:K.</summary>
    public static List<PlotPage> FramePages(CadScene cs, IList<Entity> frames, string paper)
    {
        var p = Papers.FirstOrDefault(q => q.Item1 == paper) ?? Papers[2];
        var r = new List<PlotPage>();
        foreach (var e in frames)
        {
            var b = e.GetBoundingBox();
            double w = b.Max.X - b.Min.X, h = b.Max.Y - b.Min.Y;
            if (w <= 0 || h <= 0) continue;
            bool tall = h > w;
            double pw = tall ? Math.Min(p.Item2, p.Item3) : Math.Max(p.Item2, p.Item3), ph = tall ? Math.Max(p.Item2, p.Item3) : Math.Min(p.Item2, p.Item3);
            double k = Math.Round(w / pw, 2);
            bool exact = k > 0 && Math.Abs(w / pw - k) < 1e-3 * k && Math.Abs(h / ph - k) < 1e-3 * k;
            r.Add(new PlotPage { Name = (r.Count + 1).ToString(CI), X0 = b.Min.X, Y0 = b.Min.Y, X1 = b.Max.X, Y1 = b.Max.Y,
                PW = pw, PH = ph, K = exact ? k : 0 });
        }
        return r;
    }

    /// <summary>Kiểu vẽ in: nền trắng, đơn sắc thì mọi nét đen, không thì nét gần trắng thành đen; độ dày nét theo mm.</summary>
    public static RenderStyle Style(PlotOpts o)
    {
        float k = (float)PtPerMm;
        return new RenderStyle {
            Background = SKColors.White, Print = true, ExactLw = o.ExactLw, LwScale = k, Table = o.Table,
            Widths = new[] { (float)o.Thin * k, (float)o.Bold * k, (float)o.Heavy * k }, Dash = SceneRenderer.Screen.Dash,
            Map = o.Mono ? c => new SKColor(0, 0, 0, c.Alpha)
                         : c => c.Red > 215 && c.Green > 215 && c.Blue > 215 ? new SKColor(0, 0, 0, c.Alpha) : c
        };
    }

    /// <summary>Thông tin tệp PDF; quality = chất lượng nén ảnh (101 = không mất).</summary>
    public static SKDocumentPdfMetadata PdfMeta(string title, int quality, string producer)
        => new() { Title = title, Creator = "Lorlefen", Producer = producer, EncodingQuality = quality,
                   Creation = DateTime.Now, Modified = DateTime.Now };

    /// <summary>Ghi các trang ra PDF. null = được; khác null = thông báo lỗi.</summary>
    public static string Pdf(CadScene cs, IList<PlotPage> pages, PlotOpts o, string path)
    {
        if (pages == null || pages.Count == 0) return "Không có trang nào để in";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var fs = File.Create(path);
            using var face = new PdfFaces(cs, pages);
            using (var pdf = SKDocument.CreatePdf(fs, PdfMeta(Path.GetFileNameWithoutExtension(path), 101, "Lorlefen (SkiaSharp)")))
            {
                AddPages(pdf, cs, pages, o, face);
                pdf.Close();
            }
            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return "Không ghi được " + path + ": " + e.Message; }
    }

    /// <summary>Thêm các trang vào PDF đang mở, một trang mỗi PlotPage, đúng khổ PW × PH mm.</summary>
    public static void AddPages(SKDocument pdf, CadScene cs, IList<PlotPage> pages, PlotOpts o, PdfFaces face)
    {
        o ??= new PlotOpts();
        var model = pages.Any(p => p.Layout != null) ? ModelOf(cs) : cs;
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            Progress.Report(i, pages.Count, p.Name);
            Progress.Tick();                              // hủy giữa chừng: OperationCanceledException
            float w = (float)(p.PW * PtPerMm), h = (float)(p.PH * PtPerMm);
            var c = pdf.BeginPage(w, h);
            DrawPage(c, p.Layout != null ? model : cs, p, o, w, h, face.Map);
            pdf.EndPage();
        }
    }

    /// <summary>Ảnh của một trang ở dpi điểm một inch, nền trắng.</summary>
    public static SKBitmap Raster(CadScene cs, PlotPage p, PlotOpts o, int dpi)
    {
        double f = dpi / 25.4;
        int w = Math.Max(1, (int)Math.Round(p.PW * f)), h = Math.Max(1, (int)Math.Round(p.PH * f));
        var bmp = new SKBitmap(w, h);
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.White);
        c.Scale((float)(f / PtPerMm));                   // trang vẽ theo điểm PDF
        DrawPage(c, p.Layout != null ? ModelOf(cs) : cs, p, o ?? new PlotOpts(), (float)(p.PW * PtPerMm), (float)(p.PH * PtPerMm), null);
        return bmp;
    }

    /// <summary>Ghi ảnh PNG của một trang.</summary>
    public static void Png(CadScene cs, PlotPage p, PlotOpts o, string path, int dpi)
    {
        using var bmp = Raster(cs, p, o, dpi);
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllBytes(path, data.ToArray());
    }

    /// <summary>Cảnh Model cho khung nhìn của Layout: cảnh đã cho nếu là Model, không thì dựng từ bản vẽ.</summary>
    static CadScene ModelOf(CadScene cs) => cs.Space == null || cs.Space == cs.Doc.ModelSpace ? cs : CadScene.From(cs.Doc, cs.Scene.Title);

    /// <summary>Vẽ một trang lên canvas w × h điểm (y xuống): Layout = khung nhìn rồi trang giấy; Model = vùng X0..Y1.</summary>
    static void DrawPage(SKCanvas c, CadScene cs, PlotPage p, PlotOpts o, float w, float h, Func<SKTypeface, SKTypeface> map)
    {
        var style = Style(o);
        style.FaceMap = map;
        style.Transparency = p.Transp;
        if (o.Table == null && o.TableFromLayout && !string.IsNullOrEmpty(p.Layout?.StyleSheet))
            style.Table = PlotStyleTable.Get(p.Layout.StyleSheet, o.DwgDir, out _);
        var v = new ViewXf { W = w, H = h, Cx = (p.X0 + p.X1) / 2, Cy = (p.Y0 + p.Y1) / 2 };
        if (p.Layout != null)
        {
            v.K = w / Math.Max(1e-9, p.X1 - p.X0);
            DrawViewports(c, cs, p.Layout, v, style, null, false);
            p.Paper ??= CadScene.FromBlock(cs.Doc, p.Layout.AssociatedBlock, p.Layout.Name, true).Scene;
            SceneRenderer.Render(c, p.Paper, v, null, style, true, 1);
        }
        else
        {
            // K > 0: đúng tỉ lệ 1:K (một mm giấy = K đơn vị); không thì vừa khổ.
            if (p.K > 0) v.K = PtPerMm / p.K; else v.Fit(p.X0, p.Y0, p.X1, p.Y1);
            c.Save();
            c.ClipRect(new SKRect((float)v.Sx(p.X0), (float)v.Sy(p.Y1), (float)v.Sx(p.X1), (float)v.Sy(p.Y0)));
            SceneRenderer.Render(c, cs.Scene, v, null, style, true, 1);
            c.Restore();
        }
        PlotStamp.Draw(c, p, o, o.DwgName ?? cs.Scene.Title, map);
    }

    /// <summary>Nội dung Model trong từng khung nhìn của Layout (trừ khung giấy Id 1), cắt theo khung; frames = vẽ viền khung.</summary>
    public static void DrawViewports(SKCanvas c, CadScene model, Layout l, ViewXf v, RenderStyle style, Func<object, bool> sel, bool frames)
    {
        if (model?.Scene == null || l?.AssociatedBlock == null) return;
        // The Model view's discipline filter changes only that view; sheets show the drawing's own layer states.
        var scene = model.ViewLayer == null ? model.Scene : model.ViewCopy();
        foreach (var vp in l.AssociatedBlock.Viewports)
        {
            if (vp.Id == 1 || vp.Width <= 0 || vp.Height <= 0 || vp.ViewHeight <= 0) continue;
            double hw = vp.Width / 2, hh = vp.Height / 2;
            var r = new SKRect((float)v.Sx(vp.Center.X - hw), (float)v.Sy(vp.Center.Y + hh), (float)v.Sx(vp.Center.X + hw), (float)v.Sy(vp.Center.Y - hh));
            // Khung nhìn: tâm ViewCenter của Model hiện ở tâm khung, ViewHeight Model phủ chiều cao khung.
            var mv = new ViewXf { W = v.W, H = v.H, K = v.K * vp.Height / vp.ViewHeight };
            mv.Cx = vp.ViewCenter.X - (v.Sx(vp.Center.X) - v.W / 2) / mv.K;
            mv.Cy = vp.ViewCenter.Y + (v.Sy(vp.Center.Y) - v.H / 2) / mv.K;
            c.Save();
            c.ClipRect(r);
            SceneRenderer.Render(c, scene, mv, sel, style, true, 1);
            c.Restore();
            if (frames)
            {
                using var pen = new SKPaint { Style = SKPaintStyle.Stroke, Color = style.Map(SKColors.White), StrokeWidth = 1 };
                c.DrawRect(r, pen);
            }
        }
    }

    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
}
