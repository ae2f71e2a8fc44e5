/*
 * Drawing commands run as iterator coroutines. Each command yields an Ask (a point, number, text,
 * selection or pick prompt), reads the answer from c.R when resumed, and stops with yield break
 * when the answer is None. The finished geometry is collected into an Entity list, handed to
 * c.Ed.AddEntities once under one label, and reported with c.Note. Sizes scale with Sc(c), and
 * values remembered through c.Mem/c.SetMem carry over between runs; FrameCmd and WeldSymCmd both
 * read and write the key "k". The slide part turns each block into a vector slide image (SlideOf),
 * names it with SlideName and packs the images behind a directory in SlideLibrary.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using CSMath;

namespace Dalmerix.Studio;

/// <summary>Lệnh viết sẵn bằng mã C# — đăng ký khi khởi động, hiệu lực cho mọi bản vẽ.</summary>
public static partial class ScriptCmds
{
    /// <summary>Khung giấy A0–A3 (mặc định A4 đứng) — tỉ lệ, chọn điểm, khung bản vẽ, khung tên.</summary>
    static IEnumerable<Ask> FrameCmd(ScriptCtx c, string size)
    {
        // Sizes are (width, height) in paper millimetres: A0–A3 are landscape, and any other
        // string falls through to A4 portrait, 210 × 297.
        var (pw, ph) = size switch
        {
            "A0" => (1189.0, 841.0), "A1" => (841.0, 594.0),
            "A2" => (594.0, 420.0), "A3" => (420.0, 297.0),
            _ => (210.0, 297.0)
        };
        // kích thước khung tính theo bản vẽ in ở 1:1
        yield return c.Number("tỉ lệ bản vẽ 1:", c.Mem("k", Sc(c)));
        // A zero or negative scale cancels. An accepted scale is stored under "k" before the point
        // prompt, so it is kept even if the point is cancelled.
        if (c.R.None || c.R.Num <= 0) yield break;
        double k = c.R.Num;
        c.SetMem("k", k);
        yield return c.Point("góc dưới trái khung giấy " + size);
        if (c.R.None) yield break;
        var o = c.R.P;
        // P maps a paper-millimetre offset to drawing units around the picked corner; at 1:100,
        // paper point (25, 5) lands at o + (2500, 500).
        Func<double, double, XY> P = (x, y) => new XY(o.X + x * k, o.Y + y * k);
        // Margins and title block size are paper millimetres, scaled only through P.
        double lm = 25, rm = 5, tb = 5, bb = 5, tbW = 180, tbH = 40;
        var ents = new List<Entity>
        {
            Pl(c, true, P(0, 0), P(pw, 0), P(pw, ph), P(0, ph))              // khổ giấy
        };
        var fr = Pl(c, true, P(lm, bb), P(pw - rm, bb), P(pw - rm, ph - tb), P(lm, ph - tb));   // khung bản vẽ
        fr.ConstantWidth = 0.5 * k;
        ents.Add(fr);
        // The title block sits in the bottom-right corner inside the frame; for A3, bx = 420 − 5 −
        // 180 = 235 and by = 5.
        double bx = pw - rm - tbW, by = bb;
        var tb0 = Pl(c, true, P(bx, by), P(bx + tbW, by), P(bx + tbW, by + tbH), P(bx, by + tbH));
        tb0.ConstantWidth = 0.5 * k;
        ents.Add(tb0);
        // Horizontal lines at 10, 20 and 30 split the 40-high block into four rows.
        for (int i = 1; i < 4; i++)
            ents.Add(Ln(c, P(bx, by + i * 10), P(bx + tbW, by + i * 10)));
        // Vertical dividers run the full block height at these offsets from its left edge.
        foreach (double dx in new[] { 20.0, 50.0, 110.0, 140.0 })
            ents.Add(Ln(c, P(bx + dx, by), P(bx + dx, by + tbH)));
        // Text is 2.5 mm on paper, multiplied by the scale.
        double h = 2.5 * k;
        ents.Add(Txt(c, "TÊN BẢN VẼ", P(bx + 80, by + 25), h, 0, 1, 2));   // nhãn mẫu
        ents.Add(Txt(c, "TỈ LỆ: 1/" + F(k), P(bx + 125, by + 15), h, 0, 1, 2));
        ents.Add(Txt(c, "KHỔ " + size, P(bx + 160, by + 15), h, 0, 1, 2));
        ents.Add(Txt(c, "SỐ BẢN VẼ", P(bx + 160, by + 5), h, 0, 1, 2));
        c.Ed.AddEntities(ents, "Khung giấy " + size);
        c.Note("Đã vẽ khung giấy " + size + " (" + F(pw) + " × " + F(ph) + " mm) tỉ lệ 1:" + F(k)
            + " — lề trái 25, còn lại 5, khung tên 180 × 40");
    }

    /// <summary>Đa tuyến hình bình hành từ 3 đỉnh.</summary>
    static IEnumerable<Ask> ParallelogramCmd(ScriptCtx c)
    {
        yield return c.Point("đỉnh thứ nhất");
        if (c.R.None) yield break;
        XY p1 = c.R.P;
        yield return c.Point("đỉnh thứ hai", p1);
        if (c.R.None) yield break;
        XY p2 = c.R.P;
        yield return c.Point("đỉnh thứ ba", p2);
        if (c.R.None) yield break;
        XY p3 = c.R.P;
        // p4 = p1 + p3 − p2 is the vertex opposite p2, so p1‑p2‑p3‑p4 closes as a parallelogram;
        // p1(0,0), p2(4,0), p3(5,2) gives p4(1,2).
        var p4 = new XY(p1.X + p3.X - p2.X, p1.Y + p3.Y - p2.Y);
        c.Ed.AddEntities([Pl(c, true, p1, p2, p3, p4)], "Hình bình hành");
        c.Note("Đã vẽ hình bình hành");
    }

    /// <summary>Hình chữ nhật theo cạnh nghiêng: 2 điểm + chiều rộng.</summary>
    static IEnumerable<Ask> RectRotCmd(ScriptCtx c)
    {
        yield return c.Point("điểm đầu cạnh đáy");
        if (c.R.None) yield break;
        XY p1 = c.R.P;
        yield return c.Point("điểm cuối cạnh đáy", p1);
        if (c.R.None) yield break;
        XY p2 = c.R.P;
        double len;
        // Dir returns the unit direction and the length; coincident points give a length near zero
        // and end the command.
        var d = Dir(p1, p2, out len);
        if (len < 1e-9) yield break;
        // n is the base direction turned 90° counter-clockwise.
        var n = new XY(-d.Y, d.X);
        yield return c.Point("điểm xác định chiều rộng (hoặc gõ số)", p2);
        if (c.R.None) yield break;
        // The width is the signed dot product of (cursor − p2) with n. With a base along +X, a
        // cursor at y = −3 gives w = −3, and the rectangle is built below the base.
        double w = (c.R.X - p2.X) * n.X + (c.R.Y - p2.Y) * n.Y;             // chiếu chuột lên pháp tuyến
        if (Math.Abs(w) < 1e-9) yield break;                                // rộng 0 = suy biến
        c.Ed.AddEntities([Pl(c, true, p1, p2, Add(p2, n.X * w, n.Y * w), Add(p1, n.X * w, n.Y * w))], "Chữ nhật nghiêng");
        c.Note("Đã vẽ chữ nhật nghiêng " + F(len) + " × " + F(Math.Abs(w)));
    }

    /// <summary>Chuỗi diện tích m² theo đơn vị của bản vẽ.</summary>
    static string AreaText(double a, CadDocument doc) =>
        "S = " + (a * ToMeter(doc) * ToMeter(doc)).ToString("0.00", CultureInfo.InvariantCulture) + " m²";

    /// <summary>Ghi diện tích miền kín từ điểm bên trong; nhiều miền trong một lần, tổng cộng ở dòng lệnh.</summary>
    static IEnumerable<Ask> AreaTextCmd(ScriptCtx c)
    {
        // Height defaults to 2.5 × scale unless a value is remembered; tot and n accumulate across
        // loop passes.
        double h = c.Mem("h", 2.5 * Sc(c)), tot = 0;
        int n = 0;
        while (true)
        {
            yield return c.Point("điểm bên trong miền kín [H cao chữ " + F(h) + "] (Enter = xong)", null, "H", "");
            // Enter, or any keyword other than H, ends the loop.
            if (c.R.None || (c.R.Key != null && !c.R.Is("H"))) break;
            if (c.R.Is("H"))
            {
                yield return c.Number("cao chữ", h);
                // An invalid height keeps the current one, and the loop asks for a point again.
                if (!c.R.None && c.R.Num > 0) { h = c.R.Num; c.SetMem("h", h); }
            }
            else
            {
                // A click outside any closed region is reported and neither counted nor labelled.
                var r = c.C.ScriptRegion(c.R.X, c.R.Y, out var why);
                if (r == null) { c.Note(why ?? "Không thấy miền kín"); continue; }
                // The absolute value keeps the sign of the region's area out of the label and the
                // total.
                double a0 = Math.Abs(r.Area);
                tot += a0;
                n++;
                // AreaText multiplies the area by ToMeter squared; if that factor is 0.001, an
                // area of 1 000 000 prints as S = 1.00 m².
                c.Ed.AddEntities([Txt(c, AreaText(a0, c.Doc), c.R.P, h, 0, 1, 2)], "Ghi diện tích");
                c.Note(AreaText(a0, c.Doc) + " — bấm tiếp hoặc Enter");
            }
        }
        // The total is only reported when more than one region was labelled.
        if (n > 1) c.Note("Tổng " + n + " miền: " + AreaText(tot, c.Doc));
    }

    /// <summary>Chọn đối tượng kín đã có — ghi diện tích tại tâm hộp bao của mỗi đối tượng,
    /// kèm tổng ở dòng lệnh.</summary>
    static IEnumerable<Ask> AreaObjCmd(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng kín / hatch cần tính diện tích");
        if (c.R.None || c.R.Sel == null) yield break;
        double h = c.Mem("h", 2.5 * Sc(c));
        double tot = 0;
        var ents = new List<Entity>();
        int n = 0;
        foreach (var e in c.R.Sel)
        {
            double a;
            // An entity whose AreaOf throws is treated as having no area and skipped.
            try { a = Math.Abs(AreaOf(e, out _, out _)); }
            catch { continue; }                        // không phải đối tượng có diện tích
            // Zero-area entities and entities without a bounding box are skipped; the label goes
            // at the box centre.
            if (a <= 0 || !BoxOf([e], c, out var minX, out var minY, out var maxX, out var maxY)) continue;
            ents.Add(Txt(c, AreaText(a, c.Doc), new XY((minX + maxX) / 2, (minY + maxY) / 2), h, 0, 1, 2));
            tot += a;
            n++;
        }
        // Nothing is added to the drawing when no entity qualified.
        if (n == 0) { c.Note("Không có đối tượng kín trong tập chọn"); yield break; }
        c.Ed.AddEntities(ents, "Ghi diện tích");
        c.Note("Đã ghi diện tích " + n + " đối tượng — tổng " + AreaText(tot, c.Doc));
    }

    /// <summary>So sánh hai số thực với sai lệch 1e-6.</summary>
    static bool Eq(double a, double b) => Math.Abs(a - b) < 1e-6;

    /// <summary>Trọng lượng thép góc đều cạnh b × t tra trong bảng; 0 nếu không có trong bảng.</summary>
    internal static double SteelLKg(double b, double t)
    {
        // SteelLTab is read as flat triples (b, t, kg) compared within 1e-6; the first matching
        // triple wins.
        for (int i = 0; i < SteelLTab.Length; i += 3)
            if (Eq(SteelLTab[i], b) && Eq(SteelLTab[i + 1], t)) return SteelLTab[i + 2];
        return 0;
    }

    /// <summary>Vẽ ký hiệu đường hàn dọc theo đường chọn, về phía điểm chọn;
    /// kind 1 đa tuyến lượn, 2 vạch vuông góc, 3 tam giác, 4 chữ X.</summary>
    static IEnumerable<Ask> WeldCmd(ScriptCtx c, int kind)
    {
        // Symbol size defaults to 1.5 × scale and is remembered under "s".
        double s = Sc(c), sz = c.Mem("s", 1.5 * s);
        // The filter rejects any entity that Curves.Of cannot turn into segments, returning the
        // message shown.
        yield return c.Pick("chọn đường cần vẽ đường hàn [K cỡ " + F(sz) + "]",
            e => Curves.Of(e, out _) == null ? "Chọn đường, cung hoặc đa tuyến" : null, "K");
        if (c.R.None) yield break;
        // Keyword K sets a new size and then asks for the line again.
        if (c.R.Is("K"))
        {
            yield return c.Number("cỡ ký hiệu hàn", sz);
            if (c.R.None || c.R.Num <= 0) yield break;
            sz = c.R.Num;
            c.SetMem("s", sz);
            yield return c.Pick("chọn đường", e => Curves.Of(e, out _) == null ? "Chọn đường" : null);
            if (c.R.None || c.R.Ent == null) yield break;
        }
        if (c.R.Ent == null) yield break;
        var segs = Curves.Of(c.R.Ent, out _)!;
        var pick = c.R.P;
        // The summed length of all segments must fit at least two symbol sizes.
        double total = segs.Sum(sg => sg.Length);
        if (total < 2 * sz) { c.Note("Đường quá ngắn"); yield break; }
        // The integer part of the parameter is the segment index and the fraction is the position
        // inside it; 2.3 means segment 2 at 30 %. The next line clamps the index into range.
        double di = Curves.NearestParam(segs, pick.X, pick.Y, out _);
        int si = Math.Max(0, Math.Min(segs.Count - 1, (int)Math.Floor(di)));
        var cs = segs[si];
        var pointAt = new XY(cs.At(di - si).X, cs.At(di - si).Y);
        var dAt = cs.Dir(di - si);
        // The sign of the 2D cross product of the tangent with (pick − point) gives +1 when the
        // pick lies left of the curve direction and −1 when it lies right.
        int dir = ((pick.X - pointAt.X) * -dAt.Y + (pick.Y - pointAt.Y) * dAt.X) >= 0 ? 1 : -1;
        // Wavy lines use 2·sz steps and the other kinds 1.5·sz; with total 100 and sz 3, kind 2
        // gives step 4.5 and n = 22.
        double step = kind == 1 ? 2 * sz : 1.5 * sz;
        int n = Math.Max(1, (int)Math.Floor(total / step));
        (XY P, XY D) At(double param)
        {
            // At walks the segments by arc length; a parameter past the end returns the end of the
            // last segment.
            foreach (var sg in segs)
            {
                if (param <= sg.Length + 1e-9)
                {
                    // A zero-length segment maps to its start.
                    var dd = sg.Length > 0 ? param / sg.Length : 0;
                    return (sg.At(dd), sg.Dir(dd));
                }
                param -= sg.Length;
            }
            var ls = segs[^1];
            return (ls.At(1), ls.Dir(1));
        }
        var ents = new List<Entity>();
        if (kind == 1)
        {
            // Kind 1 places n + 1 vertices one step apart, clamped to the end of the line. Every
            // vertex except the last carries bulge ±1, a half-circle arc whose side follows dir.
            var pl = new LwPolyline();
            for (int i = 0; i <= n; i++)
            {
                var (P, _) = At(Math.Min(total, i * step));
                pl.Vertices.Add(new LwPolyline.Vertex(P) { Bulge = i < n ? -dir : 0 });
            }
            ents.Add(Cur(c, pl));
        }
        else
            for (int i = 0; i < n; i++)
            {
                // Symbols sit at the middle of each step interval.
                var (P, D) = At((i + 0.5) * step);
                // nrm is the tangent turned 90° and flipped by dir, so it points to the picked
                // side.
                var nrm = new XY(-D.Y * dir, D.X * dir);
                if (kind == 2) ents.Add(Ln(c, P, Add(P, nrm.X * sz, nrm.Y * sz)));
                else if (kind == 3) ents.Add(Tri(c, Add(P, -D.X * sz / 2, -D.Y * sz / 2), Add(P, D.X * sz / 2, D.Y * sz / 2), Add(P, nrm.X * sz, nrm.Y * sz)));
                else
                {
                    // The X is centred half a size off the line; its two diagonals run along ±D ±
                    // nrm, scaled by sz/2.
                    var cen = Add(P, nrm.X * sz / 2, nrm.Y * sz / 2);
                    double r = sz / 2;
                    ents.Add(Ln(c, Add(cen, (-D.X - nrm.X) * r, (-D.Y - nrm.Y) * r), Add(cen, (D.X + nrm.X) * r, (D.Y + nrm.Y) * r)));
                    ents.Add(Ln(c, Add(cen, (-D.X + nrm.X) * r, (-D.Y + nrm.Y) * r), Add(cen, (D.X - nrm.X) * r, (D.Y - nrm.Y) * r)));
                }
            }
        c.Ed.AddEntities(ents, "Vẽ đường hàn");
        c.Note("Đã vẽ đường hàn kiểu " + kind + " dài " + F(total) + " (" + n + " ký hiệu)");
    }

    /// <summary>Ký hiệu hàn: điểm mũi tên, điểm gãy, chiều cao đường hàn;
    /// hàn nhà máy: đường gãy ngang + tam giác; hàn công trình: thêm cờ tam giác.</summary>
    static IEnumerable<Ask> WeldSymCmd(ScriptCtx c, bool site)
    {
        // S scales every leader dimension; h is the text height.
        double S = Sc(c), h = c.Mem("h", 2.5 * S);
        yield return c.Point("điểm mũi tên (chỗ hàn)");
        if (c.R.None) yield break;
        XY tip = c.R.P;
        yield return c.Point("điểm gãy", tip);
        if (c.R.None) yield break;
        XY elb = c.R.P;
        // The default answer is the remembered "k" (6 on first use), formatted with the invariant
        // culture.
        yield return c.Text("chiều cao đường hàn (vd. 6)",
            c.Mem("k", 6.0).ToString(CultureInfo.InvariantCulture), true);
        if (c.R.None) yield break;
        string t = (c.R.Text ?? "").Trim();
        // d is +1 when the elbow is right of or level with the tip, so the horizontal shelf
        // extends away from the arrow.
        double d = elb.X >= tip.X ? 1 : -1;
        const double seg1 = 14;
        var f1 = Add(elb, d * seg1 * S, 0);
        var ents = new List<Entity>();
        ents.Add(Pl(c, false, tip, elb, f1));
        // Head builds the arrow at the tip from the tip-to-elbow direction.
        ents.AddRange(Head(c, tip, Dir(tip, elb, out _), 1, S));
        // The fillet mark is a right triangle with legs 2.5·S, hanging below the shelf at 55 % of
        // its length.
        var n = Add(elb, d * seg1 * 0.55 * S, 0);
        ents.Add(Pl(c, true, n, Add(n, d * 2.5 * S, 0), Add(n, 0, -2.5 * S)));
        // The text sits just before the triangle on the tip side and is centred on its height; the
        // alignment argument swaps with d.
        if (t.Length > 0)
            ents.Add(Txt(c, t, Add(n, -d * 0.8 * S, -2.5 * S / 2), h, 0, d > 0 ? 2 : 0, 2));
        if (site)
        {
            // Site welds add a pole 5·S above the elbow with a triangular flag pointing along d.
            var g = Add(elb, 0, 5 * S);
            ents.Add(Ln(c, elb, g));
            ents.Add(Tri(c, g, Add(g, d * 3 * S, -1 * S), Add(g, 0, -2 * S)));
        }
        c.Ed.AddEntities(ents, site ? "Ký hiệu hàn công trình" : "Ký hiệu hàn nhà máy");
        // Only text that parses as a number is remembered.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double kk))
            c.SetMem("k", kk);                              // nhớ kích thước vừa dùng
        c.Note("Đã vẽ ký hiệu " + (site ? "hàn công trình" : "hàn nhà máy") + (t.Length > 0 ? " h = " + t : ""));
    }

    /// <summary>Tạo thư viện slide .slb từ các block — mỗi block thành một slide.</summary>
    static IEnumerable<Ask> SlbMakeCmd(ScriptCtx c)
    {
        // Enter or an empty selection falls back to every named block.
        yield return c.Select("chọn các block cần làm slide (Enter = mọi block có tên của bản vẽ)");
        var blocks = new List<ACadSharp.Tables.BlockRecord>();
        if (!c.R.None && c.R.Sel != null && c.R.Sel.Count > 0)
            blocks = c.R.Sel.OfType<Insert>().Select(i => i.Block).Where(b => b != null).Distinct().ToList()!;
        if (blocks.Count == 0)
            blocks = c.Doc.BlockRecords.Where(b => !b.Name.StartsWith("*") && (b.Flags & (BlockTypeFlags.XRef | BlockTypeFlags.XRefOverlay)) == 0
                                                 && b.Entities.Any()).ToList()!;
        if (blocks.Count == 0) { c.Note("Bản vẽ không có block"); yield break; }
        string? path = null;
        // A failing PathOf only changes the default name to "blocks".
        try { path = DalmerixCad.PathOf(c.Doc); } catch { }
        string def = Path.Combine(OutDir(c), (string.IsNullOrEmpty(path) ? "blocks" : Path.GetFileNameWithoutExtension(path) + "_blocks") + ".slb");
        yield return c.Text("tệp thư viện slide (.slb)", def, true);
        if (c.R.None) yield break;
        string slb = string.IsNullOrWhiteSpace(c.R.Text) ? def : c.R.Text.Trim();
        // The extension check ignores case, so ".SLB" is not doubled.
        if (!slb.EndsWith(".slb", StringComparison.OrdinalIgnoreCase)) slb += ".slb";
        var slides = new List<KeyValuePair<string, byte[]>>();
        foreach (var b in blocks)
        {
            byte[]? img;
            // A block that throws or yields no primitives is skipped.
            try { img = SlideOf(c.Doc, b); } catch { img = null; }
            // Each name is made unique against the names already added.
            if (img != null) slides.Add(new(SlideName(b.Name, slides.Select(x => x.Key)), img));
        }
        if (slides.Count == 0) { c.Note("Không dựng được slide nào"); yield break; }
        try { File.WriteAllBytes(slb, SlideLibrary(slides)); }
        catch (Exception ex) { c.Note("Không ghi được " + slb + ": " + ex.Message); yield break; }
        // At most eight names are listed, followed by an ellipsis when there are more.
        c.Note("Đã tạo thư viện slide " + slb + " (" + slides.Count + " slide: " + string.Join(", ", slides.Take(8).Select(s => s.Key)) + (slides.Count > 8 ? "…" : "") + ")");
    }

    /// <summary>Tên slide: chữ IN HOA, ≤31 ký tự, không dấu/khoảng trắng, duy nhất.</summary>
    static string SlideName(string n, IEnumerable<string> used)
    {
        // Characters outside ASCII letters, digits, '_' and '-' become '_'; "Cửa đi" gives
        // "C_A__I".
        var sb = new System.Text.StringBuilder();
        foreach (char ch in n.ToUpperInvariant())
            sb.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') ? ch : '_');
        string baseName = sb.Length == 0 ? "BLOCK" : sb.ToString();
        if (baseName.Length > 31) baseName = baseName[..31];
        string name = baseName;
        // On a clash, suffixes _1, _2, … are tried, and the base is cut so the whole name stays
        // within 31 characters.
        for (int k = 1; new HashSet<string>(used).Contains(name); k++)
        {
            string suf = "_" + k;
            name = (baseName.Length + suf.Length > 31 ? baseName[..(31 - suf.Length)] : baseName) + suf;
        }
        return name;
    }

    /// <summary>Một block thành slide .sld: các đoạn thẳng của đa tuyến/miền tô, màu theo aci,
    /// co giãn vừa khung tối đa 2000 px.</summary>
    internal static byte[]? SlideOf(CadDocument doc, ACadSharp.Tables.BlockRecord b)
    {
        // Only polyline and fill primitives with at least two points survive; Pts holds flat x, y
        // pairs.
        var prims = CadScene.FromBlock(doc, b, "slb", false).Scene.Items
                      .Where(p => (p.Kind == PrimKind.Poly || p.Kind == PrimKind.Fill) && p.Pts != null && p.Pts.Length >= 4)
                      .ToList();
        if (prims.Count == 0) return null;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in prims)
            for (int i = 0; i + 1 < p.Pts!.Length; i += 2)
            {
                x0 = Math.Min(x0, p.Pts[i]); x1 = Math.Max(x1, p.Pts[i]);
                y0 = Math.Min(y0, p.Pts[i + 1]); y1 = Math.Max(y1, p.Pts[i + 1]);
            }
        // The 1e-9 floor keeps the scale finite for a flat or single-point block.
        double w = Math.Max(x1 - x0, 1e-9), h = Math.Max(y1 - y0, 1e-9);
        // The aspect ratio is clamped to 0.2–5.
        double ar = Math.Max(0.2, Math.Min(5.0, w / h));      // tỉ lệ khung slide = tỉ lệ block
        // w/h = 2 gives 2000 × 1000; w/h = 0.5 first gives H = 4000, which is capped to 2000 with
        // W = 1000.
        int W = 2000, H = (int)Math.Round(W / ar);
        if (H > 2000) { H = 2000; W = (int)Math.Round(H * ar); }
        // The smaller axis scale fits the drawing inside a 10-pixel margin on each side.
        double scl = Math.Min((W - 20) / w, (H - 20) / h);
        double ox = (W - w * scl) / 2, oy = (H - h * scl) / 2; // canh giữa, lề 10 px
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        bw.Write("AutoCAD Slide\r\n\x1a\0".Select(cc => (byte)cc).ToArray());
        bw.Write((byte)86);
        bw.Write((byte)2);                                    // loại V, phiên bản 2
        bw.Write((short)W);
        bw.Write((short)H);
        // The aspect ratio is stored as an integer times 10 000 000; 2000/1000 gives 20 000 000.
        bw.Write((int)Math.Round((double)W / H * 10_000_000)); // tỉ lệ khung
        bw.Write((short)0x0002);
        bw.Write((short)0x1234);                              // kiểm tra thứ tự byte
        // The colour record is written only when the colour changes between primitives.
        int prevAci = -1;
        (short X, short Y) Q(double x, double y) =>
            ((short)Math.Round(ox + (x - x0) * scl), (short)Math.Round(oy + (y - y0) * scl));
        // Q maps drawing coordinates to rounded 16-bit pixel positions using the offsets and scale
        // above.
        foreach (var p in prims)
        {
            // Colours outside 1–255 fall back to 7.
            int aci = (int)p.Aci is > 0 and < 256 ? p.Aci : 7;
            if (aci != prevAci) { bw.Write((byte)aci); bw.Write((byte)0xFF); prevAci = aci; }
            // Fills take point counts per loop from Loops; other primitives treat all points as
            // one loop.
            int[] loops = p.Kind == PrimKind.Fill && p.Loops != null
                ? p.Loops
                : new[] { p.Pts!.Length / 2 };
            int off = 0;
            foreach (int cnt in loops)
            {
                bool closed = p.Kind == PrimKind.Fill || p.Closed;
                // Closed loops wrap the last vertex back to the first (cnt 4 gives four edges),
                // while open ones stop one edge short.
                for (int k = 0; k < cnt - (!closed ? 1 : 0); k++)
                {
                    int kn = (k + 1) % cnt;
                    var (xa, ya) = Q(p.Pts![2 * (off + k)], p.Pts[2 * (off + k) + 1]);
                    var (xb, yb) = Q(p.Pts[2 * (off + kn)], p.Pts[2 * (off + kn) + 1]);
                    // Edges that round to a single pixel are dropped.
                    if (xa == xb && ya == yb) continue;       // điểm liền kề cùng pixel
                    bw.Write(xa); bw.Write(ya); bw.Write(xb); bw.Write(yb);
                }
                // off advances past this loop's points to the start of the next loop.
                off += cnt;
            }
        }
        bw.Write((byte)0); bw.Write((byte)0xFC);              // kết thúc slide
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>Đóng các slide vào thư viện .slb.</summary>
    internal static byte[] SlideLibrary(List<KeyValuePair<string, byte[]>> slides)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        const string magic = "AutoCAD Slide Library 1.0\r\n\x1a";
        var head = new byte[32];
        var mb = System.Text.Encoding.ASCII.GetBytes(magic);
        Array.Copy(mb, head, mb.Length);
        bw.Write(head);
        // Each directory entry is 36 bytes (32-byte name plus a 4-byte offset), with one extra
        // entry to end the list; 3 slides put the first slide at 32 + 144 = 176.
        int off = 32 + 36 * (slides.Count + 1);
        foreach (var s in slides)
        {
            var nb = new byte[32];
            var b = System.Text.Encoding.ASCII.GetBytes(s.Key);
            // Names are cut to 31 bytes, so each name keeps at least one trailing zero byte.
            Array.Copy(b, nb, Math.Min(31, b.Length));
            bw.Write(nb);
            bw.Write(off);
            off += s.Value.Length;
        }
        bw.Write(new byte[36]);                               // mục cuối: tên toàn \0, offset 0
        // Slides are written in directory order, so the accumulated offsets match their positions.
        foreach (var s in slides) bw.Write(s.Value);
        bw.Flush();
        return ms.ToArray();
    }
}
