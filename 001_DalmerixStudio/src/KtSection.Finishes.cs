/*
 * Produces the finish and railing graphics for KtSection's section and elevation drawings,
 * collecting every new entity in the shared Ctx output list c.Out. FinTags splits each finish
 * record at its gap boundaries, keeps the longest piece per level and code, and draws a leader and
 * circled code for each piece. It then writes a note block, and CeilUnder decides the ceiling
 * wording by scanning what c.Out already holds. ElevData projects nearby walls, columns, openings,
 * railings and curtain walls onto the view axis (rx, ry) and the depth axis (vx, vy). The Legend
 * and symbol helpers reuse the same drawing routines through a fresh Ctx.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using L = ACadSharp.Entities.Line;

namespace Dalmerix.Studio
{
    public static partial class KtSection
    {
        internal static bool CeilCoveP(string name, double minWidth)
        {
            // Padding with spaces lets tokens such as " NGU " match a whole word at the start or
            // end of the name; a null or empty name becomes "" and so matches nothing.
            string n = string.IsNullOrEmpty(name) ? "" : " " + KtDoors.Norm(name) + " ";
            // A room qualifies only if its smaller side is at least 2400, it matches an include
            // token, and it matches no exclude token. With minWidth 2300 the result is false
            // whatever the name.
            if (minWidth >= 2400 && (n.Contains(" NGU ") || n.Contains("KHACH") || n.Contains("SINH HOAT") || n.Contains("BEP") || n.Contains(" AN ") || n.Contains(" THO ")))
                return !n.Contains(" WC ") && !n.Contains("VE SINH") && !n.Contains(" KHO ") && !n.Contains("GIAT") && !n.Contains("SANH") && !n.Contains("HANH LANG");
            return false;
        }

        /// <summary>
        /// Looks up the room's name by handle and measures the smaller side of its loops' bounding
        /// box. A box 3000 by 2600 passes 2600 to CeilCoveP; a room with no name or no loops yields
        /// false.
        /// </summary>
        private static bool CoveOf(Ctx c, Entity rm)
        {
            if (rm == null || !c.RoomName.TryGetValue(rm.Handle, out var name) || string.IsNullOrEmpty(name)) return false;
            // Loops are computed once per room and cached in c.RoomLoops for later calls.
            if (!c.RoomLoops.TryGetValue(rm, out var loops)) c.RoomLoops[rm] = loops = KtEdit.Loops(rm);
            var bx = loops.Count > 0 ? LoopsBox(loops) : null;
            return bx != null && CeilCoveP(name, Math.Min(bx[2] - bx[0], bx[3] - bx[1]));
        }

        /// <summary>
        /// Kind "R" gives SM whether or not up is set. Upper finishes map W, V and B to S2, SV and
        /// SB, and anything else to S1. Lower ones map V to NV and anything else to N1.
        /// </summary>
        internal static string FinCode(string k, bool up)
        {
            if (k == "R") return "SM";
            if (up) return k == "W" ? "S2" : k == "V" ? "SV" : k == "B" ? "SB" : "S1";
            return k == "V" ? "NV" : "N1";
        }

        private static void FinCircle(Ctx c, double cx, double cy, string code)
        {
            c.Out.Add(new Circle { Center = new XYZ(cx, cy, 0), Radius = 4 * c.S, Layer = c.L("KT-CHITIET") });
            Text(c, cx, cy, code, 3 * c.S, "KT-CHITIET", true);
        }

        private static int FinTags(Ctx c, List<FinRec> recs, double x, double h, double slabt,
            Func<double, double> fx, Func<double, double> fy)
        {
            double S = c.S, R = 4 * S;
            var segs = new List<FinPc>();
            var gapsA = new List<Gap>();
            var markN = new Dictionary<string, Dictionary<string, double>>(); // mã → [mác → chiều dài]
            // Records are walked last to first. Because a piece replaces an existing one only when
            // strictly longer, ties keep the piece from the later record.
            foreach (var rr in recs.AsEnumerable().Reverse())
            {
                // Gap ends strictly inside the record become extra cut points. U0=0 and U1=3000
                // with a gap 1000–1500 give pieces 1000, 500 and 1500.
                var brk = new List<double> { rr.U0, rr.U1 };
                if (rr.Fk != null)
                    foreach (var g in rr.Fk)
                        foreach (var px in new[] { g.G0, g.G1 })
                            if (rr.U0 < px && px < rr.U1) brk.Add(px);
                brk.Sort();
                double s0 = brk[0];
                foreach (var nx in brk.Skip(1))
                {
                    // Pieces of 600 or less get no tag, but s0 still moves past them.
                    if (nx - s0 > 600)
                    {
                        double mid = (s0 + nx) / 2;
                        // An explicit Kind wins. Otherwise an upper record with UA set is "B" when
                        // the piece's midpoint lies outside UA..UB; the remaining cases ask FinAt
                        // at that midpoint.
                        string k0 = rr.Kind ?? ((rr.Up && rr.UA != null && (mid < rr.UA || mid > rr.UB)) ? "B" : FinAt(mid, rr.Fk ?? gapsA));
                        string code = FinCode(k0, rr.Up);
                        int ei = segs.FindIndex(q => q.Z == rr.Z && q.Code == code);
                        // Only one piece is kept per level and code, the longest one found.
                        if (ei < 0 || nx - s0 > segs[ei].B - segs[ei].A)
                        {
                            if (ei >= 0) segs.RemoveAt(ei);
                            segs.Insert(0, new FinPc { Z = rr.Z, Code = code, A = s0, B = nx });
                        }
                        if (k0 == "T" && rr.Fk != null)
                        {
                            var gk = rr.Fk.FirstOrDefault(g => g.G0 <= mid && mid <= g.G1);
                            // Takes the first "number x number" pair from the material text,
                            // accepting x, X or ×. "tile 600 x 600" becomes key "600x600".
                            var mm = gk != null && !string.IsNullOrEmpty(gk.Mat) ? System.Text.RegularExpressions.Regex.Match(gk.Mat, @"(\d+)\s*[xX×]\s*(\d+)") : null;
                            if (mm != null && mm.Success)
                            {
                                if (!markN.TryGetValue(code, out var dm)) markN[code] = dm = new Dictionary<string, double>();
                                string ck = mm.Groups[1].Value + "x" + mm.Groups[2].Value;
                                dm.TryGetValue(ck, out var cm);
                                // A size not yet seen starts from 0, so each size sums the lengths
                                // of all T pieces that carry it.
                                dm[ck] = cm + (nx - s0);
                            }
                        }
                    }
                    s0 = nx;
                }
            }
            var codes = new List<string>();
            foreach (var sg in segs)
            {
                // The leader starts 30% along the piece. It runs from 60 below the slab underside
                // up to 900 above the level, with a 60 tick at the foot and a 250 arm to the
                // circle.
                double z = sg.Z, mx = sg.A + .3 * (sg.B - sg.A);
                AddL(c, fx(mx), fy(z - slabt - 60), fx(mx), fy(z + 900), "KT-CHITIET");
                AddL(c, fx(mx - 60), fy(z - slabt - 60), fx(mx), fy(z - slabt - 60), "KT-CHITIET");
                AddL(c, fx(mx), fy(z + 900), fx(mx + 250), fy(z + 900), "KT-CHITIET");
                // Masking before drawing the circle keeps other lines out of the tag.
                Mask(c, fx(mx + 250), fy(z + 900) - R, fx(mx + 250) + 2 * R, fy(z + 900) + R);
                FinCircle(c, fx(mx + 250) + R, fy(z + 900), sg.Code);
                if (!codes.Contains(sg.Code)) codes.Add(sg.Code);
            }
            if (codes.Count > 0 && !c.NoLeg)
            {
                double hc = .8 * h;
                var note = new List<string> { "GHI CHÚ CẤU TẠO SÀN:" };
                // Codes are listed in the order of FinCodes, and only those actually tagged
                // appear.
                foreach (var code in FinCodes.Where(codes.Contains))
                {
                    // Names at most the two sizes with the largest summed length, joined by " / ".
                    var mk = markN.TryGetValue(code, out var dmk) ? string.Join(" / ", dmk.OrderByDescending(q => q.Value).Select(q => q.Key).Take(2)) : null;
                    string trat = null;
                    if (KtNoteText.FinHasCeil(code))
                    {
                        var ceils = segs.Where(q => q.Code == code).Select(q => CeilUnder(c, q.A, q.B, q.Z, slabt, fx, fy))
                            .Distinct().ToList();
                        // Ceiling wording is set only when all pieces of the code agree. A null
                        // result becomes "NGOAI" for SB and "TRAT" otherwise, and mixed results
                        // leave it null.
                        trat = ceils.Count == 1 ? (ceils[0] ?? (code == "SB" ? "NGOAI" : "TRAT")) : null;
                    }
                    var lines = KtNoteText.FinLines(code, slabt - c.Fin, c.Fin, mk, trat);
                    if (lines.Count == 0) continue;
                    note.Add("(" + code + ") " + lines[0]);
                    // Follow-on lines are wrapped at 44 characters.
                    foreach (var ap in lines.Skip(1)) note.AddRange(KtNoteText.Wrap(ap, 44));
                }
                // The block's right edge sits 7.6h plus half a text height left of x, with its
                // first line three text heights above the highest tagged level. Lines are spaced
                // 1.6 text heights apart.
                double ghi = note.Max(l => KtCallout.TW(c.Doc, l, hc)) + .5 * hc, nx2 = x - 7.6 * h - ghi, nhan0 = fy(segs.Max(q => q.Z)) + 3 * hc;
                for (int ap = 0; ap < note.Count; ap++) Text(c, nx2, nhan0 - 1.6 * hc * ap, note[ap], hc, "KT-CHITIET");
            }
            return codes.Count;
        }

        private static string CeilUnder(Ctx c, double a, double b, double z, double slabt, Func<double, double> fx, Func<double, double> fy)
        {
            // Works in drawing coordinates, from the slab underside yC down to 3000 below it.
            double pxA = Math.Min(fx(a), fx(b)), pxB = Math.Max(fx(a), fx(b)), yC = fy(z - slabt);
            double cov = 0, y2 = fy(z - slabt - 3000);
            foreach (var e in c.Out)
                if (e is LwPolyline w && w.IsClosed && w.Vertices.Count == 4 && w.Layer != null && w.Layer.Name == "KT-CHITIET")
                {
                    double x1 = w.Vertices.Min(v => v.Location.X), x2 = w.Vertices.Max(v => v.Location.X),
                        y1 = w.Vertices.Min(v => v.Location.Y), y2b = w.Vertices.Max(v => v.Location.Y);
                    // A candidate strip must be 15 tall (±0.5) and lie wholly inside that band.
                    if (Math.Abs(y2b - y1 - 15) > .5 || y2b > yC + 1 || y1 < y2) continue;
                    cov += Math.Max(0, Math.Min(x2, pxB) - Math.Max(x1, pxA));
                }
            // A span 1000 wide with 350 of strip overlap gives 35%, which reaches the 30%
            // threshold, so "TC". Spans of 1 or less always give null.
            return pxB - pxA > 1 && cov >= .3 * (pxB - pxA) ? "TC" : null;
        }

        /// <summary>
        /// Each legend helper runs one drawing routine on a fresh Ctx and returns its output, or
        /// the first hatch it made.
        /// </summary>
        internal static List<Entity> FinTagSymbol(CadDocument doc, double S, double cx, double cy, string code)
        { var c = new Ctx { Doc = doc, S = S }; FinCircle(c, cx, cy, code); return c.Out; }

        internal static Hatch LegendEarth(CadDocument doc, double S, IList<double[]> pts)
        { var c = new Ctx { Doc = doc, S = S }; Earth(c, pts); return c.Out.OfType<Hatch>().FirstOrDefault(); }

        internal static List<Entity> LegendMark(CadDocument doc, double S, double ox, double oy,
            double rx, double ry, double vx, double vy, double len, string label)
        { var c = new Ctx { Doc = doc, S = S }; MarkDraw(c, ox, oy, rx, ry, vx, vy, len, label); return c.Out; }
        /// <summary>
        /// The solid flag sets the Conc value to 6 instead of 3.
        /// </summary>
        internal static Hatch LegendConc(CadDocument doc, double S, IList<double[]> pts, bool solid)
        { var c = new Ctx { Doc = doc, S = S, Conc = solid ? 6 : 3 }; HatchPts(c, pts, Conc(c, 3)); return c.Out.OfType<Hatch>().FirstOrDefault(); }

        public static bool IsCutMark(Entity e) => e != null && Kx.Has(e, CutMarkApp);

        /// <summary>
        /// Positions are measured as u along (rx, ry) and depth along (vx, vy) from (ox, oy).
        /// Sources are gathered within 500 of the four-corner box padded by 600, and each source
        /// used is recorded in c.Srcs.
        /// </summary>
        private static EData ElevData(Ctx c, double ox, double oy, double rx, double ry, double vx, double vy, double len, double depth)
        {
            var d = new EData { Ox = ox, Oy = oy };
            var pp = new[] { new[] { ox, oy }, new[] { ox + len * rx, oy + len * ry }, new[] { ox + depth * vx, oy + depth * vy }, new[] { ox + len * rx + depth * vx, oy + len * ry + depth * vy } };
            double[] box = { pp.Min(p => p[0]) - 600, pp.Min(p => p[1]) - 600, pp.Max(p => p[0]) + 600, pp.Max(p => p[1]) + 600 };
            var st = StairHs(c, box);
            var wall = new List<List<double[]>>();
            foreach (var s in c.WallSrc) if (Near(s.Item3, box, 500) && !Kx.Has(s.Item1, "KT_HOSTW")) { wall.Add(s.Item2); c.Srcs.Add(s.Item1); }
            foreach (var v in c.WallVis) if (!st.Contains(v.Item1.Handle) && Near(v.Item3, box, 500)) { wall.Add(v.Item2); c.Srcs.Add(v.Item1); }
            var cols = new List<List<double[]>>();
            // A first ring holding at least 8 coordinate pairs makes a column candidate; anything
            // smaller is treated as wall.
            foreach (var cv in c.Cols) if (Near(cv.Item3, box, 500)) { c.Srcs.Add(cv.Item1); if (cv.Item2.Count > 0 && cv.Item2[0].Length / 2 >= 8) cols.Add(cv.Item2); else wall.Add(cv.Item2); }
            var ws = new List<double[]>();
            foreach (var w in wall) ws.AddRange(Segs(w));
            for (int ci = cols.Count - 1; ci >= 0; ci--)
            {
                var ps = cols[ci][0]; var us = new List<double>(); double y20 = double.MaxValue;
                for (int k = 0; k + 1 < ps.Length; k += 2) { us.Add(Dot2(ps[k] - ox, ps[k + 1] - oy, rx, ry)); y20 = Math.Min(y20, Dot2(ps[k] - ox, ps[k + 1] - oy, vx, vy)); }
                double uc = (us.Min() + us.Max()) / 2;
                var w0 = First(ws, ox + uc * rx, oy + uc * ry, vx, vy);
                // A column is kept when it is under 700 wide and its front lies in -1..depth. Its
                // centre must also sit strictly inside 0..len, with no wall within 450 behind its
                // front. Otherwise its edges join the wall segments.
                if (us.Max() - us.Min() < 700 && y20 > -1 && y20 <= depth && uc > 0 && uc < len && (w0 == null || w0 > y20 + 450))
                    d.Cols.Add(new[] { us.Min(), us.Max(), y20, 1.0 });
                else ws.AddRange(Segs(cols[ci]));
            }
            d.Pns = Panels(ox, oy, rx, ry, vx, vy, len, depth, ws);
            foreach (var o in Openings(c, box, 2200, 900, 1400))
            {
                double u = Dot2(o.Cx - ox, o.Cy - oy, rx, ry), y = Dot2(o.Cx - ox, o.Cy - oy, vx, vy), hw = o.W / 2;
                var pn = d.Pns.FirstOrDefault(q => q[0] <= u && u <= q[1]);
                // An opening must run within about 25° of the view axis and sit from 60 in front
                // of to 450 behind its panel's face.
                if (pn == null || Math.Abs(Dot2(Math.Cos(o.A), Math.Sin(o.A), rx, ry)) <= .9 || y < pn[2] - 60 || y > pn[2] + 450) continue;
                d.Ops.Add(new EOp { U0 = u - hw, U1 = u + hw, Win = o.Win, Sill = o.Sill, H = o.H, E = o.E });
            }
            d.Ops.Reverse();
            foreach (var lw in c.Doc.Entities.OfType<LwPolyline>())
            {
                if (Ly(lw) != "KT-LANCAN" || lw.Vertices.Count < 2 || !Near(LoopsBox(PolyLoop(lw)), box, 500)) continue;
                var uu = lw.Vertices.Select(q => Dot2(q.Location.X - ox, q.Location.Y - oy, rx, ry)).ToList();
                var yy0 = lw.Vertices.Min(q => Dot2(q.Location.X - ox, q.Location.Y - oy, vx, vy)); double um = (uu.Min() + uu.Max()) / 2;
                var pn = d.Pns.FirstOrDefault(q => q[0] <= um && um <= q[1]);
                // A railing must span more than 200 and lie no more than 10 behind the face of the
                // panel under its midpoint.
                if (uu.Max() - uu.Min() > 200 && yy0 > -1 && yy0 <= depth && um > 0 && um < len && (pn == null || yy0 <= pn[2] + 10))
                { d.Rails.Add(new[] { Math.Max(0, uu.Min()), Math.Min(len, uu.Max()), yy0 }); d.RailE.Add(lw); c.Srcs.Add(lw); }
            }
            // Rails and RailE are reversed together so their indices stay paired.
            d.Rails.Reverse(); d.RailE.Reverse();
            foreach (var lw in c.Doc.Entities.OfType<LwPolyline>())
            {
                var cw = Ly(lw) == "KT-VACHKINH" && lw.Vertices.Count >= 2 ? KtElems.CurtainOf(lw) : null;
                if (cw == null || !Near(LoopsBox(PolyLoop(lw)), box, 500)) continue;
                var path = KtCurtainEmbed.PathOf(lw);
                if (path == null) continue;
                int w9 = 0;
                for (int k = 0; k + 1 < path.Count; k++)
                {
                    var a = new XY(path[k][0], path[k][1]); var bb2 = new XY(path[k + 1][0], path[k + 1][1]);
                    double ex = bb2.X - a.X, ez = bb2.Y - a.Y, L2 = Math.Sqrt(ex * ex + ez * ez);
                    if (L2 < 1) continue;
                    // Every segment, even a skipped one, advances the division counter, so ib
                    // stays the path-wide index of the segment's first division. A length of 3500
                    // with Du 1200 gives 3 divisions.
                    int nk = Math.Max(1, (int)Math.Round(L2 / cw.Du)); int ib = w9; w9 += nk;
                    if (L2 < 200 || Math.Abs(Dot2(ex / L2, ez / L2, rx, ry)) < .9) continue;
                    double u1 = Dot2(a.X - ox, a.Y - oy, rx, ry), u2 = Dot2(bb2.X - ox, bb2.Y - oy, rx, ry);
                    double y0 = Math.Min(Dot2(a.X - ox, a.Y - oy, vx, vy), Dot2(bb2.X - ox, bb2.Y - oy, vx, vy));
                    double lo = Math.Max(0, Math.Min(u1, u2)), hi = Math.Min(len, Math.Max(u1, u2)); double um = (lo + hi) / 2;
                    var pn = d.Pns.FirstOrDefault(q => q[0] <= um && um <= q[1]);
                    if (hi - lo > 200 && y0 > -1 && y0 <= depth && (pn == null || y0 <= pn[2] + 450))
                    { d.Cws.Add(new[] { lo, hi, y0, u1, u2, nk, (double)ib }); d.CwP.Add(cw); c.Srcs.Add(lw); }
                }
            }
            return d;
        }

        private static void ERail(Ctx c, double u0, double u1, double z0, Func<double, double> fx, Func<double, double> fy, Entity src = null)
        {
            var R = src != null ? KtElems.RailOf(src) : null;
            // Heights under 300, or no rail data, fall back to 1100.
            double hp = R != null && R.H >= 300 ? R.H : 1100;
            if (R != null && R.Kind == 0)
            { // TƯỜNG CAO
                Mask(c, fx(u0), fy(z0), fx(u1), fy(z0 + hp)); Rect(c, fx(u0), fy(z0), fx(u1), fy(z0 + hp), "KT-TUONG");
                AddL(c, fx(u0), fy(z0 + hp - 60), fx(u1), fy(z0 + hp - 60), "KT-CHITIET");
                return;
            }
            Rect(c, fx(u0), fy(z0), fx(u1), fy(z0 + hp), "KT-CHITIET"); AddL(c, fx(u0), fy(z0 + hp - 50), fx(u1), fy(z0 + hp - 50), "KT-CHITIET");
            AddL(c, fx(u0), fy(z0 + 100), fx(u1), fy(z0 + 100), "KT-CHITIET"); // chân: khung cách sàn 100
            int n;
            if (R != null && R.Kind == 2) // LAN CAN KÍNH
            {
                // Glass panels are about 1000 wide: a span of 2600 gives 3 panels of about 867,
                // with 50-wide posts between them.
                int m = Math.Max(1, (int)Math.Round((u1 - u0) / 1000.0));
                for (int k = 0; k < m; k++)
                {
                    double a = u0 + k * (u1 - u0) / m, bd = u0 + (k + 1) * (u1 - u0) / m;
                    if (k > 0) Rect(c, fx(a - 25), fy(z0), fx(a + 25), fy(z0 + hp - 50), "KT-CHITIET");
                    Rect(c, fx(a + 40), fy(z0 + 130), fx(bd - 40), fy(z0 + hp - 90), "KT-CHITIET");
                    AddL(c, fx(a + 120), fy(z0 + hp - 250), fx(a + 320), fy(z0 + hp - 450), "KT-CHITIET");
                }
            }
            else
            {
                n = Math.Max(1, (int)Math.Floor(.5 + (u1 - u0) / 120.0));
                for (int k = 1; k < n; k++) { double x = u0 + k * (u1 - u0) / n; AddL(c, fx(x), fy(z0 + 100), fx(x), fy(z0 + hp - 50), "KT-CHITIET"); }
            }
        }
    }
}
