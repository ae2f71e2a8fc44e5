/*
 * Implements interactive drawing commands (regular polygon, donut, point, point style, divide,
 * measure, multiline text and draw order) as iterator methods that yield Ask prompts one at a time
 * and read each reply from c.R after the yield resumes, stopping at once when c.R.None is set.
 * Defaults that should survive between runs are read with c.Mem and written back with c.SetMem,
 * only after the input has passed validation. New entities get the current layer through OnLayer
 * and enter the drawing through c.Ed.AddEntities under a named step. DIVIDE and MEASURE rely on
 * the arc-length helpers near the end, where a curve is a list of Seg and a parameter is segment
 * index plus fraction.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
    private static IEnumerable<Ask> Polygon(ScriptCtx c)
    {
        // The side count is asked as a general number and checked below, because the prompt itself
        // does not force an integer.
        yield return c.Number("số cạnh (3 … 1024)", c.Mem("n", 4));
        if (c.R.None) yield break;
        var n = (int)Math.Round(c.R.Num);
        // Rounding and then comparing rejects fractions: 5.5 rounds to 6 but differs by 0.5, so it
        // fails; 6.0000000001 is accepted as 6.
        if (n < 3 || n > 1024 || Math.Abs(c.R.Num - n) > 1e-9)
        {
            c.Note("Số cạnh phải là số nguyên 3 … 1024");
            yield break;
        }
        c.SetMem("n", n);
        yield return c.Point("tâm đa giác hoặc [E = cạnh]", null, "E");
        if (c.R.None) yield break;
        List<XY> pts;
        if (c.R.Is("E"))
        {
            yield return c.Point("điểm đầu của cạnh");
            if (c.R.None) yield break;
            var a = c.R.P;
            var eAsk = c.Point("điểm cuối của cạnh", a);
            // The preview returns null while the cursor sits on the first point, so no degenerate
            // polygon is drawn.
            eAsk.Rubber = (x, y) => D(a.X, a.Y, x, y) <= 1e-9 ? null : Ring(PolyByEdge(a, new XY(x, y), n), true);
            yield return eAsk;
            if (c.R.None) yield break;
            if (D(a.X, a.Y, c.R.X, c.R.Y) < 1e-9)
            {
                c.Note("Cạnh dài bằng 0");
                yield break;
            }
            pts = PolyByEdge(a, c.R.P, n);
        }
        else
        {
            var ce = c.R.P;
            yield return c.Key("[I = nội tiếp đường tròn / C = ngoại tiếp đường tròn]", "I C", c.Mem("c", 0) > 0 ? "C" : "I");
            if (c.R.None) yield break;
            var circ = c.R.Is("C");
            c.SetMem("c", circ ? 1 : 0);
            // With from and dist set, a picked point is taken as its distance from the centre, so
            // c.R.Num is the radius either way.
            var rAsk = c.Number("bán kính đường tròn", from: ce, dist: true);
            rAsk.Rubber = (x, y) =>
            {
                var r = D(ce.X, ce.Y, x, y);
                return r <= 1e-9 ? null : Ring(PolyByRadius(ce, r, Math.Atan2(y - ce.Y, x - ce.X), n, circ), true);
            };
            yield return rAsk;
            if (c.R.None) yield break;
            // The absolute value accepts a negative typed radius as its magnitude.
            var r2 = Math.Abs(c.R.Num);
            if (r2 < 1e-9)
            {
                c.Note("Bán kính bằng 0");
                yield break;
            }
            // A picked radius point also sets the start angle toward that point. A typed radius
            // uses -π/2 for C, and -π/2 - π/n for I; for a square that is -90° or -135°.
            var start = c.R.Picked ? Math.Atan2(c.R.Y - ce.Y, c.R.X - ce.X) : circ ? -Math.PI / 2 : -Math.PI / 2 - Math.PI / n;
            pts = PolyByRadius(ce, r2, start, n, circ);
        }
        var pl = OnLayer<LwPolyline>(c, new LwPolyline { IsClosed = true });
        foreach (var q in pts) pl.Vertices.Add(new LwPolyline.Vertex(q));
        c.Ed.AddEntities(new List<Entity> { pl }, "Vẽ đa giác " + n + " cạnh");
        // The reported edge length is the distance between the first two vertices.
        c.Note("Đã vẽ đa giác đều " + n + " cạnh, cạnh dài " + F(D(pts[0].X, pts[0].Y, pts[1].X, pts[1].Y)));
    }
    private static IEnumerable<Ask> Donut(ScriptCtx c)
    {
        yield return c.Number("đường kính trong", c.Mem("di", 0));
        if (c.R.None) yield break;
        var di = Math.Abs(c.R.Num);
        // With no stored value the outer default is max(100, inner + 50), so inner 0 gives 100 and
        // inner 80 gives 130.
        yield return c.Number("đường kính ngoài", c.Mem("do", Math.Max(100, di + 50)));
        if (c.R.None) yield break;
        var dout = Math.Abs(c.R.Num);
        // Also rejects equal diameters and an outer diameter of zero; in either case no ring is
        // drawn and no defaults are stored.
        if (dout <= di || dout < 1e-9)
        {
            c.Note("Đường kính ngoài phải lớn hơn đường kính trong");
            yield break;
        }
        c.SetMem("di", di);
        c.SetMem("do", dout);
        // The ring is a single wide polyline on its centre line: inner 20 and outer 60 give radius
        // (60+20)/4 = 20 and width (60-20)/2 = 20, so the band runs from radius 10 to 30.
        var r = (dout + di) / 4;
        var w = (dout - di) / 2;
        var made = 0;
        while (true)
        {
            var a = c.Point("tâm vành khuyên (Enter = xong)");
            a.Rubber = (x, y) =>
            {
                // The preview outlines the outer circle, plus the inner circle only when there is
                // a hole.
                var l = new List<Seg> { Seg.Arc(x, y, dout / 2, 0, 2 * Math.PI) };
                if (di > 0) l.Add(Seg.Arc(x, y, di / 2, 0, 2 * Math.PI));
                return l;
            };
            yield return a;
            if (c.R.None) break;
            var ring = OnLayer<LwPolyline>(c, new LwPolyline { IsClosed = true, ConstantWidth = w });
            // Two vertices on opposite sides of the centre, each with bulge 1 (a 180° arc), close
            // into a full circle.
            ring.Vertices.Add(new LwPolyline.Vertex(new XY(c.R.X - r, c.R.Y)) { Bulge = 1 });
            ring.Vertices.Add(new LwPolyline.Vertex(new XY(c.R.X + r, c.R.Y)) { Bulge = 1 });
            // Each donut is added in its own step, and the loop keeps asking for centres until
            // Enter.
            c.Ed.AddEntities(new List<Entity> { ring }, "Vẽ vành khuyên");
            made++;
        }
        if (made > 0) c.Note("Đã vẽ " + made + " vành khuyên Ø" + F(dout) + (di > 0 ? " / Ø" + F(di) : " (đặc)"));
    }
    private static IEnumerable<Ask> PointCmd(ScriptCtx c)
    {
        var made = 0;
        while (true)
        {
            yield return c.Point("điểm (Enter = xong)");
            if (c.R.None) break;
            // Each point is added in its own step at Z = 0.
            c.Ed.AddEntities(new List<Entity> { OnLayer<Point>(c, new Point { Location = new XYZ(c.R.X, c.R.Y, 0) }) }, "Vẽ điểm");
            made++;
        }
        // With point display mode 0 the hint tells the user how to make the points visible.
        if (made > 0) c.Note("Đã đặt " + made + " điểm" + (c.Doc.Header.PointDisplayMode == 0 ? " (PDMODE 0 = chấm, chưa hiện — gõ PTYPE, chọn 3 = × để thấy điểm)" : ""));
    }
    private static IEnumerable<Ask> PType(ScriptCtx c)
    {
        var h = c.Doc.Header;
        yield return c.Number("kiểu điểm PDMODE (0 chấm, 2 +, 3 ×, 32 tròn, 33 tròn rỗng, 34 tròn +, 35 tròn ×, 64 vuông, 66 vuông +, 67 vuông ×)", h.PointDisplayMode);
        if (c.R.None) yield break;
        // The value is rounded to an integer before the bit checks below.
        var pm = (int)Math.Round(c.R.Num);
        // Clearing the low five bits leaves the frame part: 35 gives frame 32 and mark 3, which is
        // accepted; 5 fails because its mark 5 is above 4, and 128 fails because its frame is not
        // 0, 32, 64 or 96.
        var shape = pm & ~31;
        if (pm < 0 || (pm & 31) > 4 || shape is not (0 or 32 or 64 or 96))
        {
            c.Note("PDMODE không hợp lệ (0–4, cộng 32 tròn / 64 vuông)");
            yield break;
        }
        // Any number is accepted for the size, including negative values and zero.
        yield return c.Number("cỡ điểm PDSIZE (dương = đơn vị bản vẽ, âm = % màn hình, 0 = 5 %)", h.PointDisplaySize);
        if (c.R.None) yield break;
        var ps = c.R.Num;
        // The old values are captured before RunFn so the undo action can restore them.
        var pm0 = h.PointDisplayMode;
        var ps0 = h.PointDisplaySize;
        // The document's Point entities are passed with the do and undo actions, and their count
        // is reported as the number redrawn.
        var pts = c.Doc.Entities.OfType<Point>().Cast<Entity>().ToList();
        c.Ed.RunFn("Kiểu điểm", () =>
        {
            h.PointDisplayMode = (short)pm;
            h.PointDisplaySize = ps;
        }, () =>
        {
            h.PointDisplayMode = pm0;
            h.PointDisplaySize = ps0;
        }, pts);
        c.Note("PDMODE = " + pm + ", PDSIZE = " + F(ps) + " (" + pts.Count + " điểm vẽ lại)");
    }
    private static string CurveFilter(Entity e)
    {
        // Returns null to accept an entity that Curves.Of can turn into segments, otherwise the
        // message shown for the rejected pick.
        return Curves.Of(e, out _) != null ? null : "Chọn đường, cung, tròn hoặc đa tuyến";
    }
    private static void AddPoints(ScriptCtx c, IEnumerable<XY> ps, string name)
    {
        // Every point lies at Z = 0 and goes on the current layer through OnLayer.
        var ents = ps.Select(p => (Entity)OnLayer<Point>(c, new Point { Location = new XYZ(p.X, p.Y, 0) })).ToList();
        // All points go in as one named step, which is skipped when there are none; the note is
        // still shown with a count of zero.
        if (ents.Count > 0) c.Ed.AddEntities(ents, name);
        c.Note("Đã đặt " + ents.Count + " điểm" + (c.Doc.Header.PointDisplayMode == 0 ? " (PDMODE 0 = chấm, chưa hiện — gõ PTYPE, chọn 3 = × để thấy điểm)" : ""));
    }
    private static IEnumerable<Ask> Divide(ScriptCtx c)
    {
        yield return c.Pick(Tx("chọn đối tượng cần chia", "Select object to divide"), CurveFilter);
        if (c.R.None || c.R.Ent == null) yield break;
        var segs = Curves.Of(c.R.Ent, out var closed);

        // The English prompt offers a BLOCK keyword and has no stored default, while the other
        // prompt defaults to the remembered count.
        if (Lang.En)
        {
            yield return c.Number("Enter the number of segments or [Block]", keys: "BLOCK");
        }
        else
        {
            yield return c.Number("số đoạn (2 … 32767)", c.Mem("n", 4));
        }
        // The keyword is checked before None, so choosing BLOCK ends the command with a note.
        if (c.R.Is("BLOCK"))
        {
            c.Note("The Block option of DIVIDE is not available in Lorlefen yet.");
            yield break;
        }
        if (c.R.None) yield break;
        var n = (int)Math.Round(c.R.Num);
        if (n < 2 || n > 32767 || Math.Abs(c.R.Num - n) > 1e-9)
        {
            c.Note(Tx("Số đoạn phải là số nguyên 2 … 32767", "Requires an integer between 2 and 32767."));
            yield break;
        }
        c.SetMem("n", n);
        var L = Length(segs);
        var pts = new List<XY>();
        // An open curve skips its start point, giving n-1 interior points; on a closed curve the
        // start point doubles as the end and is kept, giving n points. An open curve of length 100
        // with n = 4 gets points at 25, 50 and 75.
        var lo = closed ? 0 : 1;
        // Each point is found by turning an arc length into a segment parameter and then that
        // parameter into a position.
        for (var i = lo; i < n; i++) pts.Add(PointAt(segs, ParamAt(segs, L * i / n)));
        AddPoints(c, pts, "Chia đều " + n + " đoạn");
    }
    private static IEnumerable<Ask> Measure(ScriptCtx c)
    {
        yield return c.Pick(Lang.En ? "Select object to measure" : "chọn đối tượng (bấm gần đầu bắt đầu đo)", CurveFilter);
        if (c.R.None || c.R.Ent == null) yield break;
        var segs = Curves.Of(c.R.Ent, out var closed);
        var L = Length(segs);
        // On an open curve, a pick nearer the far end by arc length makes distances run from the
        // end instead; a closed curve always runs from its start.
        var fromEnd = !closed && LengthAt(segs, Curves.NearestParam(segs, c.R.X, c.R.Y, out _)) > L / 2;

        if (Lang.En)
        {
            yield return c.Number("Specify length of segment or [Block]", keys: "BLOCK");
        }
        else
        {
            // With no stored step the default is a quarter of the length, rounded.
            yield return c.Number("chiều dài mỗi đoạn", c.Mem("d", Math.Round(L / 4)));
        }
        if (c.R.Is("BLOCK"))
        {
            c.Note("The Block option of MEASURE is not available in Lorlefen yet.");
            yield break;
        }
        if (c.R.None) yield break;
        var step = Math.Abs(c.R.Num);
        if (step < 1e-9)
        {
            c.Note("Chiều dài đoạn phải > 0");
            yield break;
        }
        // The length-to-step ratio is capped before the loop so a tiny step cannot produce a huge
        // number of points.
        if (L / step > 32767)
        {
            c.Note("Quá nhiều điểm (> 32767)");
            yield break;
        }
        c.SetMem("d", step);
        var pts = new List<XY>();
        // Points stop short of the far end: length 100 with step 30 gives 30, 60 and 90 (or 70, 40
        // and 10 from the end), and step 25 gives 25, 50 and 75 because 100 falls inside the 1e-9
        // margin.
        for (var s = step; s < L - 1e-9; s += step) pts.Add(PointAt(segs, ParamAt(segs, fromEnd ? L - s : s)));
        AddPoints(c, pts, "Đo chia " + F(step));
    }

    /// <summary>Default text height = TEXTSIZE scaled by the dimension factor (at least 1).</summary>
    private static double DefaultTextHeight(CadDocument doc)
    {
        // The scale falls back to 1 if reading the factor throws. Math.Max then ignores factors
        // below 1, so height 2.5 stays 2.5 at scale 0.5 and becomes 250 at scale 100.
        var scale = 1.0;
        try { scale = doc.Header.DimensionScaleFactor; } catch { }
        return doc.Header.TextHeightDefault * Math.Max(1, scale);
    }
    /// <summary>
    /// Only this entry passes editor = true, which lets MTextCore consult MTextEditorHook; MTextCli
    /// always collects lines at the prompt.
    /// </summary>
    private static IEnumerable<Ask> MTextCmd(ScriptCtx c) => MTextCore(c, true);
    private static IEnumerable<Ask> MTextCli(ScriptCtx c) => MTextCore(c, false);
    private static IEnumerable<Ask> MTextCore(ScriptCtx c, bool editor)
    {
        var h = c.Mem("h", DefaultTextHeight(c.Doc));
        // English prompts and the longer option list are used only when Lang.En and AcadPgp.On are
        // both set.
        var ac = Lang.En && AcadPgp.On;
        if (ac)
        {
            var cst = c.Ed.NewTextStyle();
            c.Note("Current text style:  \"" + (cst != null ? cst.Name : "Standard") + "\"  Text height:  " + F(h) + "  Annotative:  No");
        }
        // Answering H changes the height and then asks for the first corner again; only a positive
        // height is kept.
        while (true)
        {
            yield return c.Point(ac ? "Specify first corner:" : "góc thứ nhất của khung chữ hoặc [H = cao chữ, đang " + F(h) + "]", null, "H");
            if (c.R.None) yield break;
            if (!c.R.Is("H")) break;
            yield return c.Number("cao chữ", h);
            if (c.R.None) yield break;
            if (c.R.Num > 0)
            {
                h = c.R.Num;
                c.SetMem("h", h);
            }
        }
        // The loop exits only after a point reply, so c.R.P here is the first corner.
        var p1 = c.R.P;
        var u = c.C.Ucs;
        // Corners are worked out in UCS coordinates so the frame stays aligned with the UCS axes
        // even when it is rotated.
        var u1 = u.ToU(p1.X, p1.Y);
        XY u2;
        while (true)
        {
            var ask = c.Point(
                ac ? "Specify opposite corner or [Height/Justify/Line spacing/Rotation/Style/Width/Columns]:" : "góc đối diện (bề rộng khung)",
                p1, ac ? "HEIGHT JUSTIFY LINE ROTATION STYLE WIDTH COLUMNS" : null);
            ask.Rubber = (x, y) =>
            {
                var a = u.ToU(p1.X, p1.Y);
                var b = u.ToU(x, y);
                // The rubber rectangle is built in UCS coordinates and converted back to world
                // points for display.
                return RectSegs(new[] { u.ToW(a.X, a.Y), u.ToW(b.X, a.Y), u.ToW(b.X, b.Y), u.ToW(a.X, b.Y) });
            };
            yield return ask;
            if (c.R.None) yield break;
            // HEIGHT shows the current height as its default, keeps only a positive answer and
            // then asks for the corner again.
            if (c.R.Is("HEIGHT"))
            {
                var ha = c.Number("Specify height", from: p1, dist: true);
                ha.Default = F(h);
                yield return ha;
                if (!c.R.None && c.R.Num > 0)
                {
                    h = c.R.Num;
                    c.SetMem("h", h);
                }
            }
            else if (c.R.Is("WIDTH"))
            {
                yield return c.Number("Specify width", from: p1, dist: true);
                if (c.R.None) continue;
                var ww = Math.Abs(c.R.Num);
                if (ww < 1e-12) continue;
                // A typed width gives a frame one text height tall, running right and down from
                // the first corner.
                u2 = new XY(u1.X + ww, u1.Y - h);
                break;
            }
            else if (c.R.Key != null)
            {
                // Any other keyword only shows a note, and the opposite-corner prompt repeats.
                c.Note("This option is not available yet in Lorlefen.");
            }
            else
            {
                u2 = u.ToU(c.R.X, c.R.Y);
                break;
            }
        }
        // The corners may be picked in any order; the frame is normalised to a left edge, right
        // edge and top, and its width becomes the MText rectangle width.
        var x0 = Math.Min(u1.X, u2.X);
        var x1 = Math.Max(u1.X, u2.X);
        var yTop = Math.Max(u1.Y, u2.Y);
        var w = x1 - x0;
        var rotDeg = u.Ang * 180 / Math.PI;
        var lines = new List<string>();
        var lineMode = true;
        // Text placed in PendingText takes priority and is used once: it is cleared here, and its
        // line breaks become \P paragraph separators.
        if (PendingText != null)
        {
            lines.Add(string.Join("\\P", PendingText.Replace("\r\n", "\n").Split('\n')));
            PendingText = null;
            lineMode = false;
        }
        else if (MTextEditorHook != null && editor)
        {
            var r = MTextEditorHook("", h, c.Ed.NewTextStyle());
            // The sentinel is compared by reference, so only the exact MTextAskLine instance falls
            // back to typing lines; any other empty result cancels the command.
            if (!ReferenceEquals(r, MTextAskLine))
            {
                lineMode = false;
                if (string.IsNullOrEmpty(r))
                {
                    c.Note("Không có nội dung");
                    yield break;
                }
                lines.Add(r);
            }
        }
        var ghost = new SKColor(140, 200, 255, 220);
        while (lineMode)
        {
            var ask = c.Text(ac ? "MText:" : "dòng " + (lines.Count + 1) + " (Enter = xuống dòng, dòng trống = xong)", raw: true);
            // The preview captures a snapshot of the lines entered so far, so lines added later do
            // not change a preview already built.
            var committed = lines.ToList();
            ask.Live = (_, _, live) =>
            {
                var all = new List<Prim>();
                // The line being typed is shown with a trailing "|" as a cursor, or "|" alone when
                // it is empty.
                var lv = new List<string>(committed) { (string.IsNullOrEmpty(live) ? "|" : live + "|") };
                for (var i = 0; i < lv.Count; i++)
                {
                    // Preview lines are spaced 5/3 of the text height apart, and the grey frame is
                    // drawn down to the bottom of the last line.
                    var q = u.ToW(x0, yTop - i * h * 5.0 / 3);
                    all.Add(new Prim { Kind = PrimKind.Text, Text = lv[i], X = q.X, Y = q.Y, Height = h, Ha = 'l', Va = 't', RotDeg = rotDeg, Color = ghost });
                }
                var y1 = yTop - lv.Count * h * 5.0 / 3;
                var a = u.ToW(x0, yTop);
                var b = u.ToW(x1, yTop);
                var cc = u.ToW(x1, y1);
                var dd = u.ToW(x0, y1);
                all.Add(new Prim { Kind = PrimKind.Poly, Pts = new[] { a.X, a.Y, b.X, b.Y, cc.X, cc.Y, dd.X, dd.Y }, Closed = true, Color = new SKColor(120, 120, 120, 160) });
                return all;
            };
            yield return ask;
            // An empty line or a cancel ends the input; lines already entered are still used.
            if (c.R.None || string.IsNullOrEmpty(c.R.Text)) break;
            lines.Add(c.R.Text);
        }
        if (lines.Count == 0)
        {
            c.Note("Không có nội dung");
            yield break;
        }
        // The insertion point is the frame's top-left corner, which matches the TopLeft
        // attachment.
        var ip = u.ToW(x0, yTop);
        var mt = OnLayer<MText>(c, new MText
        {
            InsertPoint = new XYZ(ip.X, ip.Y, 0),
            Height = h,
            RectangleWidth = w,
            AttachmentPoint = AttachmentPointType.TopLeft,
            Value = string.Join("\\P", lines),
            LineSpacingStyle = LineSpacingStyleType.AtLeast,
            LineSpacing = 1,
        });
        // With a rotated UCS, AlignmentPoint holds the unit vector of the UCS X axis, which
        // carries the text rotation.
        if (u.Rotated) mt.AlignmentPoint = new XYZ(Math.Cos(u.Ang), Math.Sin(u.Ang), 0);
        var ts = c.Ed.NewTextStyle();
        if (ts != null) mt.Style = ts;
        c.Ed.AddEntities(new List<Entity> { mt }, "Viết chữ nhiều dòng");
        // Text from the editor or from PendingText is counted by parsing the stored value, because
        // it can hold several paragraphs in one entry.
        c.Note("Đã viết chữ " + (lineMode ? lines.Count : MTextCodec.Parse(mt.Value, h).Count) + " dòng, cao " + F(h));
    }
    private static void RegDraw2()
    {
        // Each registration takes a command name, a title and a space-separated list of names that
        // includes the command name itself.
        Reg("DRAWORDER", "THỨ TỰ VẼ", "DR DRAWORDER THUTUVE", DrawOrderCmd);
        Reg("TEXTTOFRONT", "CHỮ / DIM LÊN TRÊN", "TEXTTOFRONT", TextToFront);
        Reg("HATCHTOBACK", "HATCH XUỐNG DƯỚI", "HATCHTOBACK", HatchToBack);
        Reg("WIPEOUT", "VÙNG CHE", "WIPEOUT VUNGCHE", WipeoutCmd);
        Reg("REVCLOUD", "ĐÁM MÂY SỬA ĐỔI", "REVCLOUD MAYSUADOI", RevCloud);
        Reg("SPLINE", "ĐƯỜNG CONG SPLINE", "SPL SPLINE", SplineCmd);
        Reg("XLINE", "ĐƯỜNG DỰNG", "XL XLINE", XLineCmd);
        Reg("RAY", "TIA", "RAY TIA", RayCmd);
        Reg("LEADER", "ĐƯỜNG DẪN GHI CHÚ", "LE LEAD LEADER QLEADER", LeaderCmd);
        Reg("MLEADER", "GHI CHÚ MLEADER", "MLD MLEADER", MLeaderCmd);
    }
    private static double D2Len(XY a, XY b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    // ---- Chuỗi đoạn: chiều dài, diện tích, hộp bao; tham số = số thứ tự đoạn + t trong đoạn ----
    private static double Length(List<Seg> segs) => segs.Sum(s => s.Length);
    private static double SignedArea(List<Seg> segs) => RegionOps.SignedArea(segs);
    /// <summary>
    /// Bounds is read as an array ordered x0, y0, x1, y1.
    /// </summary>
    private static void LoopBox(List<Seg> l, out double x0, out double y0, out double x1, out double y1)
    { var b = RegionOps.Bounds(l); x0 = b[0]; y0 = b[1]; x1 = b[2]; y1 = b[3]; }
    /// <summary>Chiều dài từ đầu chuỗi tới tham số <paramref name="g"/>.</summary>
    private static double LengthAt(List<Seg> segs, double g)
    {
        // The parameter is segment index plus a fraction. With segments of 10, 20 and 30, g = 1.5
        // gives 10 + 20 × 0.5 = 20; values outside the range are clamped to the first or last
        // segment.
        int i = Math.Clamp((int)Math.Floor(g), 0, segs.Count - 1);
        return segs.Take(i).Sum(s => s.Length) + segs[i].Length * Math.Clamp(g - i, 0, 1);
    }
    /// <summary>Tham số tại chiều dài <paramref name="len"/> tính từ đầu chuỗi.</summary>
    private static double ParamAt(List<Seg> segs, double len)
    {
        double acc = 0;
        for (int i = 0; i < segs.Count; i++)
        {
            double l = segs[i].Length;
            // The last segment absorbs any length past the total, and a zero-length segment yields
            // fraction 0. With segments of 10, 20 and 30, length 25 returns 1 + 15/20 = 1.75, and
            // length 80 returns 3.
            if (acc + l >= len || i == segs.Count - 1) return i + (l > 0 ? Math.Clamp((len - acc) / l, 0, 1) : 0);
            acc += l;
        }
        // Reached only when the segment list is empty.
        return 0;
    }
    private static XY PointAt(List<Seg> segs, double g)
    {
        int i = Math.Clamp((int)Math.Floor(g), 0, segs.Count - 1);
        // The fraction is clamped to 0…1 before it is passed to Seg.At.
        return segs[i].At(Math.Clamp(g - i, 0, 1));
    }

    private static List<Seg> PolySegs(IList<XY> p, bool closed)
    {
        var segs = new List<Seg>();
        for (var i = 0; i + 1 < p.Count; i++) segs.Add(Seg.Line(p[i].X, p[i].Y, p[i + 1].X, p[i + 1].Y));
        // The closing segment is added only for three or more points, so a closed two-point list
        // does not run back over itself.
        if (closed && p.Count > 2) segs.Add(Seg.Line(p[^1].X, p[^1].Y, p[0].X, p[0].Y));
        return segs;
    }

    // ---- Draw Order ---------------------------------------------------
    private static IEnumerable<Ask> DrawOrderCmd(ScriptCtx c)
    {
        yield return c.Select(L("chọn đối tượng đổi thứ tự vẽ rồi Enter", "Select objects"));
        // Only model-space entities are kept; a null selection is treated as empty.
        var sel = (c.R.Sel ?? new()).Where(e => e.Owner == c.Doc.ModelSpace).ToList();
        if (sel.Count == 0) { c.Note("Chưa chọn đối tượng nào."); yield break; }
        if (Lang.En)
            yield return c.Key("Enter object ordering option [Above objects/Under objects/Front/Back]",
                "A U F B ABOVE UNDER FRONT BACK", "Back");
        else
            yield return c.Key("đặt [A trên đối tượng / U dưới đối tượng / F lên trên cùng / B xuống dưới cùng]",
                "A U F B ABOVE UNDER FRONT BACK", "B");
        if (c.R.Key == null) yield break;
        // Only the first letter is used, so "ABOVE" and "A" choose the same option.
        var o = c.R.Key[..1];
        if (o is "F" or "B")
        {
            // The second argument is true for Back and false for Front.
            DrawOrderOps.Move(c.Ed, sel, o == "B");
            c.Note("Đã đưa " + sel.Count + " đối tượng " + (o == "B" ? "xuống dưới cùng." : "lên trên cùng."));
            yield break;
        }
        var set = new HashSet<Entity>(sel);
        // The reference must lie outside the selection and in model space; the filter returns null
        // to accept an entity or a message to reject it.
        yield return c.Pick(L("chọn đối tượng tham chiếu", "Select reference object"),
            e => set.Contains(e) ? "đối tượng tham chiếu phải khác tập đã chọn"
                : (e.Owner == c.Doc.ModelSpace ? null : "chọn đối tượng trong Model"));
        if (c.R.Ent == null) yield break;
        // The last argument is true for Above and false for Under.
        DrawOrderOps.MoveRelative(c.Ed, sel, c.R.Ent, o == "A");
        c.Note("Đã đặt " + sel.Count + " đối tượng " + (o == "A" ? "trên" : "dưới") + " đối tượng tham chiếu.");
    }
    private static IEnumerable<Ask> TextToFront(ScriptCtx c)
    {
        yield return c.Key("đưa lên trên cùng [T chữ / D kích thước / L đường dẫn / A tất cả]",
            "T D L A TEXT DIMENSIONS LEADERS ALL", "A");
        if (c.R.Key == null) yield break;
        // Only the first letter is used, so a full keyword and its letter are equivalent.
        var o = c.R.Key[..1];
        // A is included in every test, so ALL gathers text, MText, dimensions and leaders from
        // model space.
        var list = c.Doc.ModelSpace.Entities.Where(e =>
            ((o is "T" or "A") && e is TextEntity or MText) || ((o is "D" or "A") && e is Dimension) ||
            ((o is "L" or "A") && e is Leader or MultiLeader)).ToList();
        if (list.Count == 0)
        {
            c.Note("Không có đối tượng nào thuộc loại đã chọn.");
            yield break;
        }
        // All matching entities are moved in one call; false means to the front.
        DrawOrderOps.Move(c.Ed, list, false);
        c.Note("Đã đưa " + list.Count + " đối tượng lên trên cùng.");
    }
    private static IEnumerable<Ask> HatchToBack(ScriptCtx c)
    {
        // Hatches are taken from model space without any prompt and sent to the back in one call.
        var list = c.Doc.ModelSpace.Entities.OfType<Hatch>().Cast<Entity>().ToList();
        if (list.Count == 0)
        {
            c.Note("Bản vẽ không có hatch nào.");
            yield break;
        }
        DrawOrderOps.Move(c.Ed, list, true);
        c.Note("Đã đưa " + list.Count + " hatch xuống dưới cùng.");
        yield break;
    }
}
