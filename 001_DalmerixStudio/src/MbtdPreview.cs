// Minh bạch thiết kế — 2D plan preview (Skia CPU, no GPU/display driver).
// Draws the current TorvoLia PgPlan: walls, doors and their leaves, stairs,
// columns, area readout, cutting lines and optional dimensions with
// clickable size labels.
namespace Dalmerix.Studio
{
    using TorvoLia;
    using SkiaSharp;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public static class MbtdPreview
    {
        // Walkway between floors drawn side by side, so each floor reads as a
        // separate block.
        private const double Gap = 1500;
        // Extra depth below the plan for the floor title row.
        private const double Lab = 900;
        /// <summary>The fit's exact scale/origin for height readouts;
        /// `top` keeps the centered drawing clear of a note above it.
        /// `room` widens the fit by an outer margin and shifts the origin
        /// to match, so plan and height line-ups agree.</summary>
        public static void Frame(PgPlan p, float W, float H, float textScale,
                                 float top, int count,
                                 out float sc, out float ox, out float oy,
                                 double room = 0)
        {
            // Fit all floors side by side with the walkway gap.
            double totW = count * p.W + (count - 1) * Gap + room;
            // Lab adds depth below the plan for the title row; room pads both axes so dimension
            // labels outside the plan stay inside the fit.
            double totD = p.D + Lab + room;
            float margin = 8 * textScale, avW = Math.Max(10, W - 2 * margin), avH = Math.Max(10, H - top - 2 * margin);
            // The smaller axis ratio wins so everything fits; e.g. avW 800 for totW 20000 and avH
            // 600 for totD 10000 gives 0.04.
            sc = (float)Math.Min(avW / totW, avH / totD);
            // Origin centres the leftover space, then shifts by the scaled margin so plan
            // coordinate 0 sits inside the padding.
            ox = margin + (float)(avW - totW * sc) / 2 + (float)(room * sc);
            oy = top + margin + (float)(avH - totD * sc) / 2 + (float)(room * sc);
        }

        public static void Draw(SKCanvas g, float W, float H, PgPlan p, string msg,
                                bool dark, float textScale = 1f, float top = 0f,
                                // -1 = all floors side by side (the default sheet
                                // view); else draw ONLY that one floor, full.
                                int only = -1,
                                // Options for the dimension overlay: size
                                // read-outs on the plan.
                                PgOpt opt = null,
                                List<Hot> hots = null)
        {
            // Dark palette swaps background and ink; openings later repaint with bg, so the gap
            // matches whichever background was cleared.
            var bg = dark ? new SKColor(30, 36, 43) : SKColors.White;
            var ink = dark ? new SKColor(230, 235, 240) : new SKColor(32, 32, 32);
            var dim = dark ? new SKColor(154, 166, 178) : new SKColor(112, 112, 112);
            g.Clear(bg);
            using var small = new SKFont(SKTypeface.Default, 13 * textScale);
            using var lbl = new SKPaint { IsAntialias = true, Color = dim };
            if (p == null)
            {
                float ny = H / 2 - 10 * textScale;
                foreach (var line in Wrap(msg ?? "Chưa có phương án.", small, W - 20))
                {
                    g.DrawText(line, W / 2, ny, SKTextAlign.Center, small, lbl);
                    ny += 18 * textScale;
                }
                return;
            }
            var floors = p.Floors;
            double gap = Gap;
            // An out-of-range only falls back to all floors instead of failing.
            int[] sel = only >= 0 && only < floors.Count ? new[] { only }
                        : Enumerable.Range(0, floors.Count).ToArray();
            int count = sel.Length;
            bool dims = opt != null && hots != null;
            // When dims are on, the walkway gap is reused as the outer margin around the sheet.
            Frame(p, W, H, textScale, top, count, out float sc, out float ox, out float oy,
                  dims ? gap : 0);  // dimension pad so size labels never crop
            var wallC = dark ? new SKColor(205, 210, 220) : new SKColor(60, 60, 60);
            List<PgCut> cuts;
            // Any failure computing cuts just draws the plan without cut lines.
            try { cuts = PlanState.CutsFor(p); } catch { cuts = new List<PgCut>(); }
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                                             StrokeWidth = 1f * textScale };
            // Room-label font follows the plan scale, clamped to 8–12 before textScale, e.g. sc
            // 0.03 gives 9.
            using var small2 = new SKFont(SKTypeface.Default, Math.Max(8, Math.Min(12, sc * 300)) * textScale);
            using var label = new SKFont(SKTypeface.Default, 12 * textScale);
            using var tp = new SKPaint { IsAntialias = true, Color = ink };
            for (int idx = 0; idx < count; idx++)                               // floors side by side
            {
                var f = floors[sel[idx]];
                // Each floor block is offset by its width plus the walkway; e.g. W 8000 puts the
                // second floor at 9500.
                double ox0 = idx * (p.W + gap);
                // building (x,y up-positive) → screen: flip Y.
                Func<double, double, SKPoint> P = (x, y) =>
                    new SKPoint(ox + (float)((ox0 + x) * sc), oy + (float)((p.D - y) * sc));
                // R takes a building-space box and swaps y corners so the screen rect has top <
                // bottom.
                Func<double, double, double, double, SKRect> R = (x0, y0, x1, y1) =>
                { var a = P(x0, y1); var b = P(x1, y0); return new SKRect(a.X, a.Y, b.X, b.Y); };

                // room cell fills by kind
                foreach (var c in f.Cells)
                {
                    fill.Color = c.Air ? new SKColor(70, 130, 90, (byte)(dark ? 60 : 40))
                               : c.Kind == "WC" || c.Kind == "WCR" ? new SKColor(80, 150, 230, (byte)(dark ? 70 : 60))
                               : c.Kind == "THANG" || c.Kind == "TM" ? new SKColor(150, 150, 200, 50)
                               : c.Kind == "COR" || c.Kind == "HALL" ? new SKColor(200, 200, 150, 25)
                               : new SKColor(230, 190, 140, 30);
                    g.DrawRect(R(c.NX0, c.NY0, c.NX1, c.NY1), fill);
                }
                // walls
                foreach (var wl in f.Walls)
                {
                    fill.Color = wl.Low ? wallC.WithAlpha(140) : wallC;
                    g.DrawRect(R(wl.X0, wl.Y0, wl.X1, wl.Y1), fill);
                }
                // openings: clear the wall band, then draw the leaves and a
                // narrow rim around the band.
                foreach (var o in f.Opens)
                {
                    // The cleared band is 5 units deeper on each side than the wall
                    // half-thickness, so no wall edge survives at the opening's faces.
                    double hw = o.Width / 2, t = o.WallT / 2 + 5;
                    SKRect band = o.AlongX ? R(o.X - hw, o.Y - t, o.X + hw, o.Y + t)
                                          : R(o.X - t, o.Y - hw, o.X + t, o.Y + hw);
                    // Openings are drawn after walls because this fill erases the wall band;
                    // drawing them first would let the walls cover them.
                    fill.Color = bg;                                   // gap back to floor only
                    g.DrawRect(band, fill);
                    if (o.Kind == "SO" || o.Kind == "SOWC")
                    {
                        // Sliding opening: band outline plus its leaf divisions.
                        stroke.Color = new SKColor(90, 170, 255); stroke.StrokeWidth = 1.5f * textScale;
                        g.DrawRect(band, stroke);
                        int sl = PlanGen.OpenLeaves(o);
                        for (int i = 1; i < sl; i++)
                        {
                            // Division i sits at i/sl of the width from the left edge; e.g. width
                            // 1800 with 3 leaves puts lines at -300 and +300 from centre.
                            double ll = -hw + i * o.Width / sl;
                            if (o.AlongX) g.DrawLine(P(o.X + ll, o.Y - t), P(o.X + ll, o.Y + t), stroke);
                            else g.DrawLine(P(o.X - t, o.Y + ll), P(o.X + t, o.Y + ll), stroke);
                        }
                    }
                    else
                    {
                        // Swing door: Into 0 reads as 1.
                        stroke.Color = new SKColor(230, 130, 80); stroke.StrokeWidth = 1f * textScale;
                        // into is the side sign (+1 or -1) used to push leaves off the wall face;
                        // a zero would collapse every leaf onto the wall centre line.
                        int into = o.Into == 0 ? 1 : o.Into;
                        // Each leaf is drawn as its edge segment.
                        foreach (var sg in PlanGen.OpenLeafSegs(o))
                        {
                            double ax, ay, bx, by;
                            // sg[0] is the leaf's offset along the wall from the opening centre
                            // and sg[1] its signed length out from the wall face.
                            if (o.AlongX) { ax = o.X + sg[0]; ay = o.Y + into * o.WallT / 2;
                                                 bx = ax;     by = ay + into * sg[1]; }
                            else { ay = o.Y + sg[0]; ax = o.X + into * o.WallT / 2;
                                   by = ay; bx = ax + into * sg[1]; }
                            g.DrawLine(P(ax, ay), P(bx, by), stroke);
                        }
                        if (PlanGen.OpenPanels(o))
                        {    // open back side: inner panel line(s)
                            int panels = PlanGen.OpenLeaves(o);
                            // Panel count falls back when leaves give fewer than two: one leaf
                            // becomes 2 panels, zero or negative becomes 4, so at least one
                            // dividing line is drawn.
                            if (panels < 2) panels = panels == 1 ? 2 : 4;
                            for (int i = 1; i < panels; i++)
                            {
                                double ll = -hw + i * o.Width / panels;
                                if (o.AlongX) g.DrawLine(P(o.X + ll, o.Y - t), P(o.X + ll, o.Y + t), stroke);
                                else g.DrawLine(P(o.X - t, o.Y + ll), P(o.X + t, o.Y + ll), stroke);
                            }
                        }
                        // The rim is stroked last so it sits on top of the leaf and panel lines
                        // instead of being covered by them.
                        g.DrawRect(band, stroke);          // narrow rim: no gap overlap
                    }
                }
                // stairs: flight lines, then the up arrow.
                foreach (var s in new[] { f.Stair }.Concat(f.Stairs ?? new List<PgStair>()).Where(x => x != null))
                {
                    // StairLines fills this list with the arrow's polyline points as it returns
                    // the flight lines; it must be a fresh list per stair.
                    var arrow = new List<double[]>();
                    stroke.Color = new SKColor(120, 150, 200); stroke.StrokeWidth = 0.8f * textScale;
                    foreach (var ln in PlanGen.StairLines(s, arrow))
                        g.DrawLine(P(ln[0], ln[1]), P(ln[2], ln[3]), stroke);
                    stroke.Color = new SKColor(230, 90, 80); stroke.StrokeWidth = 1.2f * textScale;
                    for (int i = 1; i < arrow.Count; i++)
                        g.DrawLine(P(arrow[i - 1][0], arrow[i - 1][1]), P(arrow[i][0], arrow[i][1]), stroke);
                }
                // columns, then the cutting lines
                fill.Color = wallC;
                foreach (var cl in f.Cols)
                    g.DrawRect(R(cl.X0, cl.Y0, cl.X1, cl.Y1), fill);
                stroke.Color = new SKColor(230, 120, 40); stroke.StrokeWidth = 1.4f * textScale;
                // Dash-dot pattern for cut lines; it is cleared after the loop so later strokes
                // stay solid.
                stroke.PathEffect = SKPathEffect.CreateDash(new[] { 8 * textScale, 3 * textScale, 2 * textScale, 3 * textScale }, 0);
                foreach (var cu in cuts)
                {
                    // Cut lines overshoot the plan by 400 at both ends so they read past the outer
                    // walls.
                    var a1 = cu.AlongY ? P(cu.Pos, -400) : P(-400, cu.Pos);
                    var a2 = cu.AlongY ? P(cu.Pos, p.D + 400) : P(p.W + 400, cu.Pos);
                    g.DrawLine(a1, a2, stroke);
                    // cut name at the start end
                    tp.Color = new SKColor(230, 120, 40);
                    g.DrawText(cu.Name, a1.X - (cu.AlongY ? 4 : 14) * textScale,
                               a1.Y + (cu.AlongY ? 12 : 4) * textScale, SKTextAlign.Left, small2, tp);
                }
                stroke.PathEffect = null;
                // labels + area; THONG/THANG/COR stay graphic-only
                tp.Color = ink;
                foreach (var cl in f.Cells)
                {
                    // An empty name skips the label; a null name is not skipped here and reaches
                    // Fit, which returns it unchanged.
                    if (cl.Kind == "COR" || cl.Kind == "THANG" || cl.Kind == "THONG" || cl.Name == "") continue;
                    var rr = R(cl.NX0, cl.NY0, cl.NX1, cl.NY1);
                    // Rooms smaller than about 18×12 px on screen get no label rather than an
                    // unreadable one.
                    if (rr.Width < 18 * textScale || rr.Height < 12 * textScale) continue;
                    float cx = rr.MidX, cy = rr.MidY;
                    // The area line needs roughly two text rows of height; otherwise the name
                    // alone is centred vertically.
                    bool showArea = rr.Height > 24 * textScale && cl.Kind != "HALL";
                    g.DrawText(Fit(cl.Name, small2, rr.Width - 2), cx,
                               showArea ? cy - 1 : cy + small2.Size / 3, SKTextAlign.Center, small2, tp);
                    if (showArea)
                        g.DrawText((cl.Area + cl.Extra).ToString("0.0", CultureInfo.InvariantCulture) + " m²",
                                   cx, cy + small2.Size, SKTextAlign.Center, small2, tp);
                }
                // floor title under the shape
                tp.Color = dim;
                var tl = P(0, -150);
                // The title may run into most of the walkway after the plan (80% of the gap)
                // before it is truncated.
                g.DrawText(Fit((f.Title ?? "").Replace("MẶT BẰNG ", ""), label, (float)(p.W * sc) + (float)(gap * sc * 0.80)),
                           tl.X, tl.Y + label.Size, SKTextAlign.Left, label, tp);
                // floor height read-out, clickable when it has an edit key
                if (dims)
                {
                    // A null key means the height is shown in the dim colour and gets no clickable
                    // area.
                    string fk = PlanPvDims.HeightKey(p, sel[idx], opt);
                    if (f.Height > 0)
                    {
                        string zt = Lang.T("cao " + Math.Round(f.Height).ToString("0", CultureInfo.InvariantCulture));
                        var tr = P(p.W, -150);
                        float tw = label.MeasureText(zt);
                        tp.Color = fk != null ? new SKColor(227, 164, 67) : dim;
                        g.DrawText(zt, tr.X, tr.Y + label.Size, SKTextAlign.Right, label, tp);
                        // The hot rectangle spans the right-aligned text, from its measured width
                        // left of the anchor down to just below the baseline.
                        if (fk != null) hots.Add(new Hot { R = new SKRect(tr.X - tw, tr.Y + 2, tr.X, tr.Y + label.Size + 3), Key = fk,
                                                          Label = PlanPvDims.HeightLabel(fk), Mm = f.Height });
                        tp.Color = dim;
                    }
                    // Dimensions are drawn only for the first drawn floor, so they are not
                    // repeated on every block.
                    if (idx == 0)
                        foreach (var d in PlanPvDims.For(p, opt))       // dims once (lot, base floor)
                            DrawDim(g, P, d, p.D, label, textScale, dim, hots);
                }
            }
        }

        /// <summary>One 3-line dimension: extension lines, dim line with ticks, meters on.</summary>
        private static void DrawDim(SKCanvas g, Func<double, double, SKPoint> P, PgPvDim d, double lotD, SKFont f, float k, SKColor col, List<Hot> hots)
        {
            // For vertical dimensions along and across are swapped, so the same drawing code
            // serves both orientations.
            Func<double, double, SKPoint> P2 = (u, v) => d.H ? P(u, v) : P(v, u);    // (along, across)
            // Horizontal dimensions measure from the top edge (lotD) and vertical ones from x = 0;
            // extension lines start at that edge.
            double acr = d.H ? lotD : 0;
            // The stub lets extension lines run 120 past the dimension line on whichever side it
            // lies.
            double stub = d.Pos > acr ? 120 : -120;
            using var ln = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.8f * k, Color = col.WithAlpha(200) };
            using var tp = new SKPaint { IsAntialias = true, Color = d.Key != null ? new SKColor(227, 164, 67) : col };
            foreach (double ext in new[] { d.A, d.B })
                g.DrawLine(P2(ext, acr), P2(ext, d.Pos + stub), ln);               // extensions (datum reaches the dim line)
            // The dimension line overshoots both ends by 150 so the ticks don't sit at its tips.
            g.DrawLine(P2(Math.Min(d.A, d.B) - 150, d.Pos), P2(Math.Max(d.A, d.B) + 150, d.Pos), ln);
            foreach (double t in new[] { d.A, d.B })                              // diagonal ticks
            { var e = P2(t, d.Pos); float x = 4 * k; g.DrawLine(e.X - x, e.Y + x, e.X + x, e.Y - x, ln); }
            string mm = Math.Round(d.Mm).ToString("0", CultureInfo.InvariantCulture);
            float mw = f.MeasureText(mm), mh = f.Size;
            var mid = P2((d.A + d.B) / 2, d.Pos);
            if (d.H)
            {
                g.DrawText(mm, mid.X, mid.Y - 3 * k, SKTextAlign.Center, f, tp);          // text ABOVE the dim line
                if (d.Key != null) hots.Add(new Hot { R = new SKRect(mid.X - mw / 2, mid.Y - 3 * k - mh, mid.X + mw / 2, mid.Y - k), Key = d.Key, Label = d.Label, Mm = d.Mm });
            }
            else
            {
                g.Save();                                                                  // vertical: rotate 90°
                g.Translate(mid.X - 3 * k, mid.Y);
                // After a -90° turn text runs bottom to top; drawing at origin places it left of
                // the line, offset by 3k.
                g.RotateDegrees(-90);
                g.DrawText(mm, 0, 0, SKTextAlign.Center, f, tp);                           // (-y rotated = to the LEFT)
                g.Restore();
                // The rotated label's hot area is its measured width laid out vertically and its
                // font height laid out to the left.
                if (d.Key != null) hots.Add(new Hot { R = new SKRect(mid.X - 3 * k - mh, mid.Y - mw / 2, mid.X - k, mid.Y + mw / 2), Key = d.Key, Label = d.Label, Mm = d.Mm });
            }
        }

        /// <summary>Trailing ellipsis so long values ("11 buồng mẫu") read as
        /// intended truncation, not a clipped-off label.</summary>
        private static string Fit(string s, SKFont f, float w)
        {
            if (string.IsNullOrEmpty(s) || f.MeasureText(s) <= w) return s;
            while (s.Length > 1 && f.MeasureText(s + "…") > w) s = s.Substring(0, s.Length - 1);
            return s + "…";
        }

        private static IEnumerable<string> Wrap(string s, SKFont f, float w)
        {
            foreach (var para in s.Split('\n'))
            {
                var line = "";
                foreach (var word in para.Split(' '))
                {
                    var cand = line.Length == 0 ? word : line + " " + word;
                    // A single word longer than the width is kept on its own line instead of being
                    // broken.
                    if (f.MeasureText(cand) > w && line.Length > 0) { yield return line; line = word; }
                    else line = cand;
                }
                yield return line;
            }
        }

        /// <summary>One dimension label made clickable. R is the label, Key the
        /// dimension key or the floor height key; Label the field name shown in
        /// the editor.</summary>
        public sealed class Hot
        {
            public SKRect R;
            public string Key, Label;
            public double Mm;
        }

        /// <summary>Renders the current plan exactly like the on-screen preview
        /// to a PNG file. `dark` mirrors the light/dark toggle.</summary>
        public static void SavePng(string path, int w, int h, bool dark = false)
        {
            // No premultiplied alpha flag is relevant: the whole bitmap is cleared to an opaque
            // background by Draw.
            using var bmp = new SKBitmap(w, h, false);
            using (var canvas = new SKCanvas(bmp))
                Draw(canvas, w, h, PlanState.Current, PlanState.Why, dark, 1f, 0, -1);
            using var img = SKImage.FromBitmap(bmp);
            using var data = img.Encode(SKEncodedImageFormat.Png, 90);
            using var fs = File.Create(path);
            data.SaveTo(fs);
        }
    }
}
