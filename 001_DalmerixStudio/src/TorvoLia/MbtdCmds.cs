using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>Dữ liệu vẽ của Mặt bằng tự động (MBTD): phương án đang chọn (<see cref="PlanState.Current"/>) đổi thành
    /// chuỗi S-expression theo toạ độ bản vẽ, mỗi tầng một khung đặt liền nhau theo hướng mặt tiền. Mỗi lần dựng
    /// nhớ lại phương án, gốc, hướng, bước khung và các tầng (d…) để lệnh vẽ, mái và liên kết dùng đúng bản vừa dựng.
    /// Mỗi tầng: (tên (điểm tên) chỉ số (gốc khung) (W D) (tường) (phòng) (cửa) thang (cột) (thang máy) (thang phụ)
    /// (cao độ cao mã) (trục) (lô: 4 góc, góc×1000) số tầng diện tích).</summary>
    public static class MbtdCmds
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>Khe giữa các khung tầng (mm): đủ cho cột chữ chỉ dẫn chi tiết WC đặt cách mép phải lô 4200–5800
        /// mà không chạm kích thước của tầng kế.</summary>
        const double Gap = 12000;

        public static PgPlan dPlan;
        public static double dOx, dOy, dUx = 1, dUy, dStep;
        public static List<Storey> dStoreys;

        public static string DataStr() => DataStr(new List<double>());
        public static string DataStr(double x, double y) => DataStr(new List<double> { x, y });

        /// <summary>Dữ liệu phương án hiện hành; <paramref name="at"/> = (x y) góc trái mặt tiền tầng 1 (mặt tiền nằm ngang),
        /// trống thì theo khu đất đã chọn. null: chưa có phương án; "NOLOT": chưa có khu đất và chưa có điểm đặt.</summary>
        public static string DataStr(List<double> at)
        {
            var p = PlanState.Current;
            if (p == null || p.Floors.Count == 0) return null;
            double ox, oy, ux = 1, uy = 0;
            if (at != null && at.Count >= 2) { ox = at[0]; oy = at[1]; }
            else if (PlanState.HasLot) { ox = PlanState.Ox; oy = PlanState.Oy; ux = PlanState.Ux; uy = PlanState.Uy; }
            else return "NOLOT";
            double ul = Math.Sqrt(ux * ux + uy * uy); if (ul > 0) { ux /= ul; uy /= ul; } else { ux = 1; uy = 0; }
            dPlan = p; dOx = ox; dOy = oy; dUx = ux; dUy = uy; dStep = p.W + Gap; rowX = 0;
            dStoreys = new List<Storey>();
            var sb = new StringBuilder("(");
            double z = 0;
            for (int k = 0; k < p.Floors.Count; k++)
            {
                var f = p.Floors[k];
                double fx = ox + ux * k * dStep, fy = oy + uy * k * dStep;
                double[] W(double x, double y) => new[] { fx + ux * x - uy * y, fy + uy * x + ux * y };
                string Pt(double x, double y) { var q = W(x, y); return "(" + N(q[0]) + " " + N(q[1]) + ")"; }
                string Poly(IList<double[]> pts) => "(" + string.Join(" ", pts.Select(q => { var w = W(q[0], q[1]); return N(w[0]) + " " + N(w[1]); })) + ")";
                string Box(double x0, double y0, double x1, double y1) => Poly(new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } });
                string title = string.IsNullOrEmpty(f.Title) ? "TẦNG " + (k + 1) : f.Title.ToUpper(CultureInfo.CurrentCulture);
                if (title.StartsWith("MẶT BẰNG ", StringComparison.Ordinal)) title = title.Substring("MẶT BẰNG ".Length);
                sb.Append("(").Append(Q("MẶT BẰNG " + title)).Append(' ').Append(Pt(p.W / 2, -3000)).Append(' ').Append(k)
                  .Append(' ').Append(Pt(0, 0)).Append(" (").Append(N(p.W)).Append(' ').Append(N(p.D)).Append(") (");
                // Tường: (đa giác dày T cờ): cờ 0 tường ngoài (viền sàn), 1 tường trong, 2 tường thấp.
                // Khu đất lõm (LotPoly): tường và phòng cắt theo lô, thêm tường bao dọc các cạnh khoét.
                var lot = PlanState.LotPoly != null ? PlanLot.Ccw(PlanState.LotPoly) : null;
                List<double[]> InLot(List<double[]> q) => lot == null ? q : PlanLot.ClipAny(q, lot) is { Count: >= 3 } c && PlanLot.Area(c) > 1 ? c : null;
                foreach (var w in f.Walls)
                {
                    var b = InLot(PlanLot.Rect(w.X0, w.Y0, w.X1, w.Y1));
                    if (b != null) sb.Append('(').Append(Poly(b)).Append(' ').Append(N(w.T)).Append(' ').Append(w.Low ? 2 : w.Ext ? 0 : 1).Append(')');
                }
                foreach (var e in lot == null ? new List<double[][]>() : PlanLot.InnerEdges(lot, p.W, p.D))
                    sb.Append('(').Append(Poly(PlanLot.Band(e[0], e[1], PlanState.Opt.To))).Append(' ').Append(N(PlanState.Opt.To)).Append(" 0)");
                sb.Append(") (");
                // Phòng: (loại tên diện tích đa giác thông-tầng kiểu-đồ-đạc gầm-thang ngoài-lô ()).
                double area = 0;
                foreach (var c in f.Cells)
                {
                    var rp = PlanGen.RoomPoly(f, c);
                    var pts = new List<double[]>();
                    for (int i = 0; i + 1 < rp.Count; i += 2) pts.Add(new[] { rp[i], rp[i + 1] });
                    if (pts.Count < 3) pts = new List<double[]> { new[] { c.X0, c.Y0 }, new[] { c.X1, c.Y0 }, new[] { c.X1, c.Y1 }, new[] { c.X0, c.Y1 } };
                    if ((pts = InLot(pts)) == null) continue;
                    double a = PlanLot.Area(pts) / 1e6;
                    bool outLot = PlanState.LotPoly != null && !PlanLot.Inside(PlanState.LotPoly, (c.X0 + c.X1) / 2, (c.Y0 + c.Y1) / 2, 50);
                    if (!c.Air) area += a;
                    sb.Append('(').Append(Q(c.Kind)).Append(' ').Append(Q(c.Name ?? PlanGen.VnName(c.Kind))).Append(' ').Append(N(a)).Append(' ').Append(Poly(pts))
                      .Append(' ').Append(c.Air ? 1 : 0).Append(' ').Append(Q(PlanGen.IsAir(c.Kind) ? "" : c.Kind)).Append(' ').Append(c.Under ? 1 : 0)
                      .Append(' ').Append(outLot ? 1 : 0).Append(" ())");
                }
                sb.Append(") (");
                // Cửa: (x y tên loại rộng góc số-cánh vào bản-lề bậu cao dày-tường mẫu).
                foreach (var o in f.Opens)
                {
                    var q = W(o.X, o.Y);
                    double ang = Math.Atan2(uy, ux) * 180 / Math.PI + (o.AlongX ? 0 : 90);
                    sb.Append('(').Append(N(q[0])).Append(' ').Append(N(q[1])).Append(' ').Append(Q(PlanGen.FreeOpenTitle(o))).Append(' ').Append(Q(o.Kind))
                      .Append(' ').Append(N(o.Width)).Append(' ').Append(N(ang)).Append(' ').Append(PlanGen.OpenLeaves(o)).Append(' ').Append(o.Into).Append(' ').Append(o.Hinge)
                      .Append(' ').Append(N(o.Sill)).Append(' ').Append(N(o.Height)).Append(' ').Append(N(o.WallT)).Append(' ').Append(Q(o.Model ?? "")).Append(')');
                }
                sb.Append(") ");
                // Thang: (đa giác hướng số-bậc bậc cổ mô-tả (đường đi)).
                string St(PgStair s) => "(" + Box(s.X0, s.Y0, s.X1, s.Y1) + " " + s.Dir + " " + s.Risers + " " + N(s.Tread) + " " + N(s.Riser) + " " + Q(s.Spec ?? "")
                    + " " + Poly(s.Walk ?? new List<double[]>()) + ")";
                sb.Append(f.Stair != null ? St(f.Stair) : "()").Append(" (");
                foreach (var c in f.Cols) sb.Append('(').Append(Box(c.X0, c.Y0, c.X1, c.Y1)).Append(' ').Append(c.Round ? 1 : 0).Append(')');
                sb.Append(") (");
                foreach (var c in f.Cells.Where(c => c.Kind == "TM")) sb.Append('(').Append(Box(c.X0, c.Y0, c.X1, c.Y1)).Append(')');
                sb.Append(") (");
                foreach (var s in f.Stairs.Where(s => s != f.Stair)) sb.Append(St(s));
                sb.Append(") (").Append(N(z)).Append(' ').Append(N(f.Height)).Append(' ').Append(Q("P" + (k + 1))).Append(") (");
                // Trục: (tên đầu cuối cuối).
                if (p.Grid != null && p.Grid.On)
                {
                    for (int i = 0; i < p.Grid.Xs.Count; i++)
                        sb.Append('(').Append(Q(PgGrid.AxName(false, i))).Append(' ').Append(Pt(p.Grid.Xs[i], -1500)).Append(' ').Append(Pt(p.Grid.Xs[i], p.D + 1500)).Append(' ').Append(Pt(p.Grid.Xs[i], p.D + 1500)).Append(')');
                    for (int i = 0; i < p.Grid.Ys.Count; i++)
                        sb.Append('(').Append(Q(PgGrid.AxName(true, i))).Append(' ').Append(Pt(-1500, p.Grid.Ys[i])).Append(' ').Append(Pt(p.W + 1500, p.Grid.Ys[i])).Append(' ').Append(Pt(p.W + 1500, p.Grid.Ys[i])).Append(')');
                }
                sb.Append(") (").Append(Pt(0, 0)).Append(' ').Append(Pt(p.W, 0)).Append(' ').Append(Pt(p.W, p.D)).Append(' ').Append(Pt(0, p.D)).Append(' ')
                  .Append(N(Math.Round(Math.Atan2(uy, ux) * 180 / Math.PI * 1000))).Append(") ").Append(f.Level).Append(' ').Append(N(area)).Append(')');
                // Vùng tầng: khung bao mặt bằng nới 3000 mỗi phía, gốc tại góc trái mặt tiền.
                var cs = new[] { W(-3000, -3000), W(p.W + 3000, -3000), W(p.W + 3000, p.D + 3000), W(-3000, p.D + 3000) };
                dStoreys.Add(new Storey { Name = title, Elev = z / 1000, HasRegion = true, Ox = fx, Oy = fy,
                    X0 = cs.Min(q => q[0]), Y0 = cs.Min(q => q[1]), X1 = cs.Max(q => q[0]), Y1 = cs.Max(q => q[1]) });
                z += f.Height;
            }
            return sb.Append(')').ToString();
        }

        /// <summary>Tóm tắt phương án hiện hành, hay lý do chưa có.</summary>
        public static string InfoStr()
        {
            var p = PlanState.Current;
            if (p == null) return "Mặt bằng tự động: " + (PlanState.Busy ? "đang tính phương án…" : PlanState.Why ?? "chưa có phương án.");
            return "Mặt bằng tự động: phương án " + (PlanState.Index + 1) + "/" + PlanState.Plans.Count + ", " + N(p.W / 1000) + " × " + N(p.D / 1000) + " m, "
                + p.Floors.Count + " tầng" + (string.IsNullOrEmpty(p.Summary) ? "" : " — " + p.Summary)
                + (PlanState.HasLot ? "" : " (chưa chọn khung lô MBTDLO)") + ".";
        }

        /// <summary>Tam cấp trước cửa chính theo cốt nền <paramref name="ground"/> (mm, âm): ((số-bậc góc1 góc2 góc3 góc4));
        /// null khi không cần bậc. Góc 1–2 nằm trên mặt tường, 3–4 ở mép ngoài bậc.</summary>
        public static string StepsStr(double ground)
        {
            if (dPlan == null || !PlanGen.FreeFrontSteps(dPlan, ground, out int n, out double x0, out double y0, out double x1, out double y1)) return null;
            string Pt(double x, double y) => "(" + N(dOx + dUx * x - dUy * y) + " " + N(dOy + dUy * x + dUx * y) + ")";
            return "((" + n + " " + Pt(x0, y0) + " " + Pt(x1, y0) + " " + Pt(x1, y1) + " " + Pt(x0, y1) + "))";
        }

        /// <summary>Đường cắt của phương án trên khung tầng 1: ((nhãn đầu cuối hướng-nhìn gốc (độ dời khung các tầng trên))),
        /// gốc (trái, cốt ±0.000) xếp thành hàng dưới các khung tầng.</summary>
        public static string CutsStr()
        {
            if (dPlan == null) return null;
            var p = dPlan;
            var stops = "(" + string.Join(" ", Enumerable.Range(1, Math.Max(0, p.Floors.Count - 1)).Select(k => "(" + N(dUx * k * dStep) + " " + N(dUy * k * dStep) + ")")) + ")";
            var sb = new StringBuilder("(");
            double x = 0;
            foreach (var c in PlanState.CutsFor(p))
            {
                double[] a = c.AlongY ? new[] { c.Pos, -2000.0 } : new[] { -2000.0, c.Pos }, b = c.AlongY ? new[] { c.Pos, p.D + 2000 } : new[] { p.W + 2000, c.Pos };
                double[] v = c.AlongY ? new[] { (double)c.Look, 0 } : new[] { 0, (double)c.Look };
                sb.Append('(').Append(Q(c.Name)).Append(' ').Append(WPt(a[0], a[1])).Append(' ').Append(WPt(b[0], b[1])).Append(' ')
                  .Append(WDir(v[0], v[1])).Append(' ').Append(WPt(x, RowY(p))).Append(' ').Append(stops).Append(')');
                x += (c.AlongY ? p.D : p.W) + 4000 + Gap;     // the next figure's floor notes stand on its left
            }
            rowX = x;
            return sb.Append(')').ToString();
        }

        /// <summary>Hàng mặt cắt / mặt đứng: cốt ±0.000 dưới khung tầng, cách tên tầng đủ chiều cao nhà.</summary>
        static double RowY(PgPlan p) => -12000 - p.Floors.Sum(f => f.Height);
        static double rowX;

        /// <summary>Mặt đứng (PlanState.ElevN mặt, bắt đầu từ mặt tiền, quay ngược chiều kim đồng hồ):
        /// ((tên đầu cuối hướng-nhìn gốc sâu)).</summary>
        public static string ElevsStr()
        {
            if (dPlan == null) return null;
            double w = dPlan.W, d = dPlan.D;
            var all = new[]
            {
                ("MẶT ĐỨNG CHÍNH", new[] { 0.0, -3000 }, new[] { w, -3000 }, new[] { 0.0, 1 }, d),
                ("MẶT ĐỨNG BÊN PHẢI", new[] { w + 3000, 0 }, new[] { w + 3000, d }, new[] { -1.0, 0 }, w),
                ("MẶT ĐỨNG SAU", new[] { w, d + 3000 }, new[] { 0.0, d + 3000 }, new[] { 0.0, -1 }, d),
                ("MẶT ĐỨNG BÊN TRÁI", new[] { -3000.0, d }, new[] { -3000.0, 0 }, new[] { 1.0, 0 }, w),
            };
            var sb = new StringBuilder("(");
            double x = rowX;
            foreach (var (name, a, b, v, depth) in all.Take(Math.Max(0, Math.Min(4, PlanState.ElevN))))
            {
                sb.Append('(').Append(Q(name)).Append(' ').Append(WPt(a[0], a[1])).Append(' ').Append(WPt(b[0], b[1])).Append(' ')
                  .Append(WDir(v[0], v[1])).Append(' ').Append(WPt(x, RowY(dPlan))).Append(' ').Append(N(depth + 6000)).Append(')');
                x += (v[0] == 0 ? w : d) + Gap;
            }
            return sb.Append(')').ToString();
        }

        static string WPt(double x, double y) => "(" + N(dOx + dUx * x - dUy * y) + " " + N(dOy + dUy * x + dUx * y) + ")";
        static string WDir(double x, double y) => "(" + N(dUx * x - dUy * y) + " " + N(dUy * x + dUx * y) + ")";
        static string N(double v) => Math.Round(v, 3).ToString("0.###", IC);
        static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
