using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Avalonia.Controls;
using static Dalmerix.Studio.CadEditor;

namespace Dalmerix.Studio
{
    /// Mặt cắt / mặt đứng theo đường cắt A–A trên mặt bằng, dựng thẳng trên bản vẽ đang mở.
    public static partial class KtSection
    {
        internal static double[] AxStagger(List<double> xs, List<string> names, double S)
        {
            double minD = 11 * S; // số trục làm tròn 8mm + khoảng hở
            var pos = new double[xs.Count]; var lvOf = new int[xs.Count];
            var placed = new List<int>();
            string nm(int q) => q < names.Count && !string.IsNullOrEmpty(names[q]) ? names[q] : "@" + q;
            foreach (int i in Enumerable.Range(0, xs.Count).OrderBy(q => xs[q]).ThenBy(q => q).ThenBy(q => nm(q), StringComparer.Ordinal).ThenBy(q => xs[q]))
            {
                // Bật lên các tầng tháng, tới khi không đứng gần chỗ nào.
                int lv = 0;
                while (placed.Any(p => Math.Abs(xs[i] - xs[p]) < minD && lvOf[p] == lv)) lv++;
                lvOf[i] = lv;
                // Từ tầng 2 trở lên xếp theo bước minD để không làm loạn tầng 1.
                pos[i] = lv == 1 ? placed.Where(p => lvOf[p] == 1).Select(p => pos[p]).DefaultIfEmpty(minD).Max()
                                 : lv > 1 ? lv * minD : 0;
                placed.Add(i);
            }
            return pos;
        }
        /// Chép một bóng trục về vị trí mới, quay ngược về hướng bình thường.
        static void CopyBubble(Ctx c, Bubble b, double x, double y)
        {
            double rot = 4.71238898038469 - b.Ang;   // quay ngược về hướng bình thường
            foreach (var t in b.Ents)
            {
                var n = CadEditor.Detach(t);
                if (n == null) continue;
                Kx.Remove(n, "VNM_VIEW"); Kx.Remove(n, "DALMERIX_GRID");   // bỏ nhãn của mặt cắt
                CadEditor.XformDetached(n, Xf2.Move(x - b.Cx, y - b.Cy));
                if (Math.Abs(Math.Sin(rot / 2)) > 1e-9) CadEditor.XformDetached(n, Xf2.Rotate(x, y, rot));
                if (n is TextEntity tx)
                {
                    // Giữ vị trí neo: chỉ quay điểm chèn quanh điểm căn, không dịch.
                    if (t is TextEntity ot && (ot.HorizontalAlignment != TextHorizontalAlignment.Left || ot.VerticalAlignment != TextVerticalAlignmentType.Baseline))
                    {
                        double ox = ot.InsertPoint.X - ot.AlignmentPoint.X, oy = ot.InsertPoint.Y - ot.AlignmentPoint.Y;
                        double cr = Math.Cos(-ot.Rotation), sr = Math.Sin(-ot.Rotation);
                        tx.InsertPoint = new XYZ(tx.AlignmentPoint.X + ox * cr - oy * sr, tx.AlignmentPoint.Y + ox * sr + oy * cr, 0);
                    }
                    // Chữ luôn nằm ngang.
                    tx.Rotation = 0;
                }
                else if (n is MText mt) mt.AlignmentPoint = new XYZ(1, 0, 0); // hướng trục X
                c.Out.Add(n);
            }
        }

        /// <summary>Thân một ký hiệu mặt cắt, dựng thuần CAD.
        /// Trả về TẤT CẢ thực thể vừa dựng — gồm cả chữ.</summary>
        internal static List<Entity> MarkAt(CadDocument doc, double ox, double oy,
            double rx, double ry, double vx, double vy, double len, string label)
        {
            var c = new Ctx { Doc = doc, S = KtDims.Scale(doc) };
            Mark(c, ox, oy, rx, ry, vx, vy, len, label);
            return c.Out;
        }

        // Ký hiệu mặt cắt: hai nét to ở hai đầu đường cắt, mũi tên chỉ phía nhìn, số cắt.
        static void Mark(Ctx c, double ox, double oy, double rx, double ry, double vx, double vy, double len, string label)
        {
            int m0 = c.Out.Count;
            MarkDraw(c, ox, oy, rx, ry, vx, vy, len, label);
            for (int i = m0; i < c.Out.Count; i++) Kx.Set(c.Out[i], CutMarkApp, label ?? ""); // nhãn mặt cắt
        }
        static void MarkDraw(Ctx c, double ox, double oy, double rx, double ry, double vx, double vy, double len, string label)
        {
            double hw = 8 * c.S, th = 5 * c.S;            // nửa dài nét cắt, cỡ số cắt
            double A = Math.Atan2(vy, vx);
            foreach (var e in new[] { new[] { 0.0, -1.0 }, new[] { len, 1.0 } })  // hai đầu
            {
                double x = ox + e[0] * rx, y = oy + e[0] * ry;
                double pe = Math.Atan2(e[1] * ry, e[1] * rx);
                // Nét to, mũi tên chỉ phía nhìn, số cắt.
                AddL(c, x - hw * Math.Cos(pe), y - hw * Math.Sin(pe), x + hw * Math.Cos(pe), y + hw * Math.Sin(pe), "KT-KYHIEU");
                Arrow(c, x, y, x + 1.5 * hw * Math.Cos(A), y + 1.5 * hw * Math.Sin(A), 1.5 * c.S, "KT-KYHIEU");
                double tx = x + 2.2 * hw * Math.Cos(A) + th * Math.Cos(pe), ty = y + 2.2 * hw * Math.Sin(A) + th * Math.Sin(pe);
                Text(c, tx, ty, label, th, "KT-KYHIEU", true);
            }
        }

        /// Danh sách chiều cao tầng (mm) tiếp theo theo "floors".
        static List<double> Heights(In i)
        {
            var h = new List<double>(); var cur = new System.Text.StringBuilder();
            string s = i.S("floors") + " ";
            for (int k = 0; k < s.Length; k++) { char ch = s[k];
                if (char.IsDigit(ch) || ch == '.') { cur.Append(ch); continue; }
                if (double.TryParse(cur.ToString(), System.Globalization.NumberStyles.Float, IC, out double v) && v > 0) h.Add(v);
                cur.Clear();
            }
            return h.Count > 0 ? h : new List<double> { 3300 };
        }

        public static Result Build(CadDocument doc, In inp)
        {
            var res = new Result();
            bool elev = inp.S("kind") == "elev";
            double S = KtDims.Scale(doc);
            var c = new Ctx { Doc = doc, S = S };
            string name = inp.S("name") ?? "A-A";
            double hs = inp.N("slab", 120), depth = inp.N("depth", 6000);
            double p1x = inp.P1[0], p1y = inp.P1[1], p2x = inp.P2[0], p2y = inp.P2[1];
            double vx = inp.VV[0], vy = inp.VV[1];
            double rx = vy, ry = -vx;                          // phải của hướng nhìn (N→E)
            // Gốc là đầu nằm bên trái theo hướng nhìn.
            bool flip = Dot2(p1x, p1y, rx, ry) < Dot2(p2x, p2y, rx, ry);
            double ox = flip ? p1x : p2x, oy = flip ? p1y : p2y;       // rx hướng sang phải (nhìn A→B)
            double len = Math.Sqrt((p2x - p1x) * (p2x - p1x) + (p2y - p1y) * (p2y - p1y));
            c.Hb = Math.Max(0, inp.N("beam", 400)); c.Bb = Math.Max(100, inp.N("beamb", 220));
            c.Hl = Math.Max(0, inp.N("lintel", 150));
            c.Steps = inp.S("steps") != "0";
            c.Earth = inp.S("earth") != "0";
            c.Conc = inp.S("conc") == "1" && inp.S("src") == null && inp.S("frontsteps") == null ? 3 : 6;
            c.Ceil = inp.S("ceil") != "0";
            c.Furn = inp.S("furn") != "0";
            c.Style = inp.S("style") == "1";
            c.CeilH = Math.Max(0, inp.N("ceilh", 2700));
            c.Pit = Math.Max(0, inp.N("pit", 1200));
            { var fm = inp.S("finish"); c.FinM = fm == "0" || fm == "1" || fm == "2" ? fm : "2"; }
            // Hoàn thiện sàn: thêm chiều cao thông thuỷ + tấm; mặt đứng thì bỏ.
            c.Fin = elev || c.FinM == "0" ? 0 : Math.Max(20, Math.Min(150, inp.N("finh", 50)));
            c.NoLeg = inp.S("finleg") == "0";
            var prof = CadEditor.Prof != null ? System.Diagnostics.Stopwatch.StartNew() : null;
            Index(c); PT("index", prof);
            if (c.Hb > 0) c.Bax = Axes(c, ox, oy, rx, ry, len, 0, 0, 0).Select(a => a.U).ToList();
            PT("axes", prof);           // trục chỉ đủ để tránh chồng, không lấy toàn bộ trục khác
            var lv = TorvoLia.Storeys.Get(KcCad.Load(doc));
            PT("storeys", prof);
            // Tầng có mặt bằng được nạp từ CAD — không chép một bản khác rồi để hai bên lệch nhau.
            Storey0 ta = null;
            var floors = lv.Where(t => t.HasRegion).ToList();
            // điểm giữa trước: nhà ép khít mặt bằng buộc mép của chính nó vào tầng xa nên bắt điểm cuối sẽ khớp nhầm tầng.
            double mx1 = (p1x + p2x) / 2, my1 = (p1y + p2y) / 2;
            foreach (var t in floors) if (t.X0 <= mx1 && mx1 <= t.X1 && t.Y0 <= my1 && my1 <= t.Y1) { ta = new Storey0 { T = t }; break; }
            if (ta == null)
                foreach (var t in floors)
                    if (t.X0 <= p1x && p1x <= t.X1 && t.Y0 <= p1y && p1y <= t.Y1) { ta = new Storey0 { T = t }; break; }
            if (ta == null && floors.Count > 0)
            {   // Toà nhà ép khít mặt bằng: A–A qua một cửa hở trên mặt bằng.
                double mx = (p1x + p2x) / 2, my = (p1y + p2y) / 2;
                for (double u = 0; u <= Math.Max(depth, 1000) && ta == null; u += 200)
                {
                    double sx = mx + vx * u, sy = my + vy * u;
                    foreach (var t in floors) if (t.X0 <= sx && sx <= t.X1 && t.Y0 <= sy && sy <= t.Y1) { ta = new Storey0 { T = t }; break; }
                }
            }
            var list = new List<Storey>();
            if (ta != null)
            {
                var hl = Heights(inp);
                for (int k = 0; k < lv.Count; k++)
                {
                    var T = lv[k];
                    if (!T.HasRegion) continue;
                    double z0 = T.Elev * 1000;
                    double z1 = k + 1 < lv.Count ? lv[k + 1].Elev * 1000 : z0 + hl[0];
                    list.Add(new Storey { Name = T.Name, Z0 = z0, Z1 = z1,
                        Ox = ox + (T.Ox - ta.T.Ox), Oy = oy + (T.Oy - ta.T.Oy) });
                }
            }
            else
            {
                double zero = inp.N("zero", 0); int k = 1;
                foreach (double h in Heights(inp)) { list.Add(new Storey { Name = "Tầng " + k, Z0 = zero, Z1 = zero + h, Ox = ox, Oy = oy }); zero += h; k++; }
            }
            // Thùng chiếu cho PHẦN THÔ (cột, tường, sàn).
            foreach (var st in list) res.Boxes.Add(SrcBox(st.Ox, st.Oy, rx, ry, vx, vy, len, depth));
            // Nhãn tầng theo cao độ — mọi tầng có TANG.
            if (ta != null)
            {
                c.LvNames = new Dictionary<long, string>();
                foreach (var st in list) { long k = (long)Math.Round(st.Z0); if (!c.LvNames.ContainsKey(k)) c.LvNames[k] = st.Name; }
            }
            // Tam cấp trước cửa chính — mặt bằng gửi sẵn (frontsteps: bốn góc "x y" trong hệ trục vẽ + số bậc).
            var fs = inp.S("frontsteps");
            if (fs != null && list.Count > 0)
            {
                var nums = fs.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? (double?)v : null).ToList();
                if (nums.Count == 9 && nums.All(v => v.HasValue))
                {
                    double ddx = list[0].Ox - ox, ddy = list[0].Oy - oy;
                    c.FSteps = new List<double[]>();
                    for (int k = 0; k < 8; k += 2) c.FSteps.Add(new[] { nums[k].Value + ddx, nums[k + 1].Value + ddy });
                    c.FStepsN = (int)nums[8].Value;
                }
            }
            string look = vy > 0.5 ? "LÊN" : vy < -0.5 ? "XUỐNG" : vx < -0.5 ? "TRÁI" : "PHẢI";
            if (elev)
            {
                PT("", prof);
                var ed = list.Select(st => new EStorey { Name = st.Name, Z0 = st.Z0, Z1 = st.Z1,
                    D = ElevData(c, st.Ox, st.Oy, rx, ry, vx, vy, len, depth) }).ToList();
                PT("", prof);
                var axd = inp.S("axes") == "1" ? Axes(c, ox, oy, rx, ry, len, vx, vy, depth) : new List<Axis>();
                string serr;
                try { serr = DrawElev(c, ed, axd, inp.PZ[0], inp.PZ[1], name, hs,
                            inp.N("ground", -450), inp.N("parapet", 900), rx, ry, vx, vy, len, depth); }
                catch (Exception ex) { serr = "Lỗi vẽ mặt đứng: " + ex.Message; }
                PT("", prof);
                if (serr != null) { res.Err = serr; return res; }
                string w3 = null;
                if (inp.S("src3d") == "1")
                {   // MẶT ĐỨNG + nội thất thật (chữ cái) trên mặt đứng
                    string err3 = Replace3D(c, ta?.T.Name, ox, oy, rx, ry, vx, vy, len, depth, false, inp.PZ[0], inp.PZ[1], inp.N("ground", -450), out w3, inp.N("far", 0), (int)inp.N("hid", 0));
                    if (err3 != null) w3 = err3 + " — giữ hình theo quy tắc";
                }
                res.Ents = c.Out; res.Srcs = c.Srcs.ToList(); res.Storeys = list.Count;
                res.Msg = "Đã vẽ " + name + ": " + list.Count + " tầng" + (ta != null ? " (theo TANG)" : " (một mặt bằng cho mọi tầng)")
                        + ", nhìn " + look + (c.HasSteps ? ", tam cấp" : "")
                        + (c.NOpFront > 0 ? ", " + c.NOpFront + " cửa hình thư viện" : "")
                        + (c.NRoof > 0 ? ", mái dốc" : "") + (c.Style ? ", phong cách tân cổ điển" : "")
                        + (w3 != null ? "; " + w3 : "") + ".";
                return res;
            }
            PT("", prof);
            foreach (var st in list) st.D = StoreyData(c, st.Ox, st.Oy, rx, ry, vx, vy, len, depth);
            PT("", prof);
            // Kết cấu: dầm/cột/sàn/lanh tô BTCT cắt TRỰC TIẾP thành mặt cắt, ghi
            // đè phần dựng-ước-lượng của section ở đúng chỗ đó.
            try { c.Kc = Kt3D.KcSolids(doc, false); c.KcTang = ta != null; KcPrepare(c, list, rx, ry, vx, vy, len, depth); }
            catch (Exception ex) { c.Dbg.Add("kc: " + ex.Message); }
            PT("", prof);
            // Trục chỉ vẽ khi được bật.
            var ax = inp.S("axes") == "1" ? Axes(c, ox, oy, rx, ry, len, 0, 0, 0) : new List<Axis>();
            string err;
            try
            {
                err = Draw(c, list, ax, inp.PZ[0], inp.PZ[1], name,
                        hs + c.Fin,          // mép trên tấm sàn ở đúng thông thuỷ mặt cắt (vết) — thêm hoàn thiện
                        inp.N("ground", -450), inp.N("parapet", 900), rx, ry, vx, vy, len, depth);
            }
            catch (Exception ex) { err = "Lỗi vẽ mặt cắt: " + ex.Message; }
            PT("", prof);
            if (err != null) { res.Err = err; return res; }
            string w = null;
            if (inp.S("src3d") == "1")
            {
                double zg = Math.Min(list.Count > 0 ? list.Min(t => t.Z0) : 0, inp.N("ground", -450)) - 2000;
                string err2 = Replace3D(c, ta?.T.Name, ox, oy, rx, ry, vx, vy, len, depth, true,
                    inp.PZ[0], inp.PZ[1], zg, out w, inp.N("far", 0), (int)inp.N("hid", 0));
                if (err2 != null) c.Warn = (c.Warn != null ? c.Warn + "; " : "") + err2 + " — giữ hình theo quy tắc";
            }
            // Ký hiệu
            string digits = name.Contains("-") ? name.Substring(0, name.IndexOf('-')) : name;
            // Ký hiệu chạy tới mép ngoài tường & hiên — lấy khoảng (m0/m1) từ panel gửi sang, để cạnh mặt bằng.
            double mk0 = 0, mk1 = len;
            var mp = (inp.S("mark") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (mp.Length == 2 && double.TryParse(mp[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mk0v)
                && double.TryParse(mp[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mk1v) && mk1v - mk0v > 1000)
                { mk0 = mk0v; mk1 = mk1v; }
            Mark(c, ox + mk0 * rx, oy + mk0 * ry, rx, ry, vx, vy, mk1 - mk0, digits);      // hướng đặt theo panel
            res.Ents = c.Out; res.Srcs = c.Srcs.ToList(); res.Storeys = list.Count;
            // Gỡ lỗi khi trắng: tạng + từng miền + nơi vi phạm — tự nói được lý do nền trắng.
            res.Info = string.Join("; ", list.Select(st => st.Name + " " + st.Z0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ".." + st.Z1.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " thang " + st.D.Stairs.Count
                    + " u " + (st.D.UA.HasValue ? Math.Round(st.D.UA.Value) + ".." + Math.Round(st.D.UB.Value) : "-")
                    + " lancan[" + string.Join(" ", st.D.Rails.Select(q => Math.Round(q[0]) + "-" + Math.Round(q[1]))) + "]"
                    + " tuong[" + string.Join(" ", st.D.Walls.Select(q => Math.Round(q[0]) + "-" + Math.Round(q[1]))) + "]"
                    + " lo[" + string.Join(" ", st.D.Open.Select(g => g.Kind + Math.Round(g.G0) + "-" + Math.Round(g.G1))) + "]"))
                + " | " + string.Join("; ", c.Dbg);
            res.Msg = "Đã vẽ MẶT CẮT " + name + ": " + list.Count + " tầng"
                    + (ta != null ? " (theo TANG)" : " (một mặt bằng cho mọi tầng)")
                    + ", nhìn " + look + (c.HasSteps ? ", tam cấp trước cửa chính" : "")
                    + (c.HasCeil ? ", trần thạch cao" : "") + (c.HasPit ? ", hố pit thang máy" : "")
                    + (c.NFurn > 0 ? ", " + c.NFurn + " món nội thất / thiết bị" : "")
                    + (c.NStair > 0 ? ", cầu thang (" + c.NStair + " lần cắt / nhìn thấy)" : "")
                    + ((c.NOpCut + c.NOpFront) > 0 ? ", " + (c.NOpCut + c.NOpFront) + " cửa hình thư viện" : "")
                    + (c.NRoof > 0 ? ", mái dốc" : "")
                    + (c.NKc > 0 ? ", " + c.NKc + " mặt cắt cấu kiện kết cấu" : "")
                    + (w != null ? "; " + w : "") + (c.Warn != null ? ". Lưu ý: " + c.Warn : "") + ".";
            return res;
        }

        static double[] SrcBox(double ox, double oy, double rx, double ry, double vx, double vy, double len, double depth)
        {
            var pts = new List<double[]> { new[] { ox, oy }, new[] { ox + len * rx, oy + len * ry } };
            var back = new List<double[]>();
            foreach (var p in pts) { back.Add(new[] { p[0] + depth * vx, p[1] + depth * vy });
                back.Add(new[] { p[0] - 1000 * vx, p[1] - 1000 * vy }); }
            pts.AddRange(back);
            return new[] { pts.Min(p => p[0]) - 600, pts.Min(p => p[1]) - 600, pts.Max(p => p[0]) + 600, pts.Max(p => p[1]) + 600 };
        }
    }
}
