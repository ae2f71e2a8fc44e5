using System;
using System.Linq;
using SkiaSharp;

namespace TorvoLia
{
    // Thumbnails of the free-layout catalogue: a room to its size, a stair by kind, an opening in its wall.
    public static partial class MbtdThumbArt
    {
        // the room to scale, filled in its kind's colour
        public static void Room(SKCanvas g, float pw, float ph, float S, string code, double w, double d)
        {
            double W = w > 0 ? w : 3000, D = d > 0 ? d : 3000;
            float m = 2f * S, k = (float)Math.Min((pw - 2 * m) / W, (ph - 2 * m) / D);
            float x0 = (float)((pw - W * k) / 2), y0 = (float)((ph - D * k) / 2);
            var r = new SKRect(x0, y0, x0 + (float)(W * k), y0 + (float)(D * k));
            using (var fl = Fill(RoomColor(code))) g.DrawRect(r, fl);
            using (var st = Stroke(Fg, 1.2f * S)) g.DrawRect(r, st);
        }

        // T0 one flight, T1 two flights in line, T2 L, T3 U, T4 three flights, T5 round a lift, T6 round
        public static void Stair(SKCanvas g, float pw, float ph, float S, string code)
        {
            float m = 3f * S, l = m, t = m, r = pw - m, b = ph - m;
            using var st = Stroke(Fg, 0.8f * S);
            using var acc = Stroke(Acc, 1f * S);
            g.DrawRect(new SKRect(l, t, r, b), st);
            if (code == "T6")
            {
                float cx = pw / 2, cy = ph / 2, rr = Math.Min(r - l, b - t) / 2;
                for (int i = 0; i < 12; i++)
                {
                    double a = i * Math.PI / 6;
                    g.DrawLine(cx, cy, cx + (float)(rr * Math.Cos(a)), cy + (float)(rr * Math.Sin(a)), st);
                }
                g.DrawCircle(cx, cy, rr, acc);
                return;
            }
            // flights as (x0, y0, x1, y1, direction in degrees); treads cross the direction of travel
            float mx = (l + r) / 2, my = (t + b) / 2;
            var flights = code switch
            {
                "T1" => new[] { (l, t, mx - S, b, 0f), (mx + S, t, r, b, 0f) },
                "T2" => new[] { (l, my, r - (b - t) / 2, b, 0f), (r - (b - t) / 2, t, r, b, -90f) },
                "T3" or "T5" => new[] { (l, my, r, b, 0f), (l, t, r, my, 180f) },
                "T4" => new[] { (l, my, mx, b, 0f), (mx, t, r, b, -90f), (l, t, mx, my, 180f) },
                _ => new[] { (l, t, r, b, 0f) },
            };
            foreach (var (x0, y0, x1, y1, deg) in flights)
            {
                bool across = deg == 0f || deg == 180f;
                float len = across ? x1 - x0 : y1 - y0;
                int n = Math.Max(2, (int)(len / (2.5f * S)));
                for (int i = 1; i < n; i++)
                {
                    float f = len * i / n;
                    if (across) g.DrawLine(x0 + f, y0, x0 + f, y1, st); else g.DrawLine(x0, y0 + f, x1, y0 + f, st);
                }
                float ax = across ? (deg == 0f ? x1 - S : x0 + S) : (x0 + x1) / 2, ay = across ? (y0 + y1) / 2 : y0 + S;
                g.DrawLine(across ? (deg == 0f ? x0 + S : x1 - S) : ax, across ? ay : y1 - S, ax, ay, acc);
                Arrow(g, ax, ay, deg, acc, S);
            }
            if (code == "T5") using (var fl = Fill(RoomColor("TM"))) g.DrawRect(new SKRect(mx - 3 * S, my - 3 * S, mx + 3 * S, my + 3 * S), fl);
        }

        // the opening in a wall: doors with their leaf swings, windows with the glass lines
        public static void Opening(SKCanvas g, float pw, float ph, float S, string code)
        {
            var mod = PlanGen.FreeOpenModules.FirstOrDefault(q => q[0] == code);
            int leaves = mod != null && int.TryParse(mod[4], out int n) ? n : 1;
            bool door = code != null && code.StartsWith("OD");
            float wall = 4f * S, y = door ? ph * 0.3f : ph / 2, gl = pw * 0.2f, gr = pw * 0.8f;
            using (var fl = Fill(Fg.WithAlpha(150)))
            {
                g.DrawRect(new SKRect(0, y - wall / 2, gl, y + wall / 2), fl);
                g.DrawRect(new SKRect(gr, y - wall / 2, pw, y + wall / 2), fl);
            }
            using var st = Stroke(Acc, 0.9f * S);
            if (!door)
            {
                for (int i = -1; i <= 1; i++) g.DrawLine(gl, y + i * wall / 3, gr, y + i * wall / 3, st);
                return;
            }
            if (leaves <= 0)
            {
                // sliding, rolling or folding: the leaves run along the wall
                g.DrawLine(gl, y + wall / 2, gr, y + wall / 2, st);
                g.DrawLine(gl, y - wall / 2, gr, y - wall / 2, st);
                return;
            }
            float lw = (gr - gl) / leaves;
            for (int i = 0; i < leaves; i++)
            {
                // leaves hinge on the outer jambs and pair up towards the middle
                bool left = i < (leaves + 1) / 2;
                float hx = left ? gl + i * lw : gr - (leaves - 1 - i) * lw;
                g.DrawLine(hx, y + wall / 2, hx, y + wall / 2 + lw, st);
                using var arc = new SKPath();
                arc.AddArc(new SKRect(hx - lw, y + wall / 2 - lw, hx + lw, y + wall / 2 + lw), left ? 0 : 90, 90);
                g.DrawPath(arc, st);
            }
        }
    }
}
