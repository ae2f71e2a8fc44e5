/*
 * Builds a 3D door or window as a list of axis-aligned boxes in a local frame: s along the wall, t
 * across it and z up. Build takes the wall width W and thickness T from the footprint F and reads
 * linear parameters and the first visibility state from the insert. It then picks the kind and
 * material from keywords in the block name and state. Next it decides which wall face the frame
 * sits on, using the placement matrix, a flip parameter and the swing arcs that SwingArcs finds.
 * Frame, fixed panes, leaves and handles are then emitted through one shared add lambda, which
 * drops thin boxes and clamps z to 0..H. Info reports the values that were finally used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp.Entities;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Dựng cánh cửa 3D từ khối biểu diễn. Nguồn kích thước là tham số của khối
    /// (daykhuon, bankhuon, caoofixtren/duoi, rongfixtrai/phai); không có thì dùng mặc định theo vật liệu.
    /// Mảnh kính = HỘP PHẲNG (lớp KT-3D-KINH); mọi mảnh còn lại ở lớp KT-3D-CUA.
    /// </summary>
    public static class KtDoor3D
    {
        // Bảng màu (RGB) — mỗi mảnh mang màu riêng.
        public const int Wood = 0x84583A, WoodFrame = 0x6E482C, Alu = 0x40444A, Steel = 0x7E8288,
            Glass = 0x96BED6, Handle = 0xC4C6CC, Roller = 0x969AA0, Grille = 0x5A5E64;
        // ---------- tham số khối ----------
        static Dictionary<string, double> Params(Insert ins, out string state)
        {
            var d = new Dictionary<string, double>(); state = "";
            if (ins == null) return d;
            // If reading the dynamic properties throws, the dictionary comes back empty, so every
            // Get below falls back to its default.
            List<DynBlock.Prop> ps; try { ps = DynBlock.Props(ins); } catch { return d; }
            foreach (var p in ps)
            {
                // Linear values are keyed by KtFurn3D.Key of their name, and a later duplicate
                // overwrites an earlier one. Only the first non-null visibility state is kept,
                // because state must still be empty.
                if (p.Kind == DynBlock.PropKind.Linear) d[KtFurn3D.Key(p.Name)] = p.Value;
                else if (p.Kind == DynBlock.PropKind.Visibility && p.State != null && state.Length == 0) state = p.State;
            }
            return d;
        }
        /// <summary>
        /// A missing key and any value of 0 or less both give def, so a parameter set to 0 cannot
        /// switch off a non-zero default.
        /// </summary>
        static double Get(Dictionary<string, double> p, string k, double def)
        { double v; return p.TryGetValue(k, out v) && v > 0 ? v : def; }

        /// <summary>Thông số đã suy ra khi dựng cửa.</summary>
        public sealed class Info
        {
            public string Kind;       // cuon/lua/xep/quay/lasach/keo
            public string Mat;        // go/nhom/kinh/thep
            public int Leaves;        // số cánh
            public bool FromArcs;     // số cánh & vị trí lấy từ cung vẽ thực, không tự xếp
            /// <summary>
            /// Frame and Depth hold the clamped frame width and depth. The Fix values are the
            /// fixed-pane sizes after validation, and each is 0 when dropped.
            /// </summary>
            public double Frame, Depth, FixTop, FixBot, FixL, FixR;
            /// <summary>
            /// Swing is dirT when a face was found. Otherwise it is the first arc leaf's direction,
            /// or 0.
            /// </summary>
            public int Swing;          // chiều mở đọc được (±1; 0 nếu không rõ)
        }

        public sealed class Piece
        {
            /// <summary>
            /// Bounds of the box: s along the wall, t across it, z up. add rejects any extent under
            /// .5 before z is clamped to 0..H.
            /// </summary>
            public double S0, S1, T0, T1, Z0, Z1;
            public string Layer, What;
            public List<double> Tris;
            /// <summary>
            /// Build gives every piece one of the palette constants, so the -1 default only appears
            /// on pieces made elsewhere.
            /// </summary>
            public int Rgb = -1;      // màu riêng của mảnh
            public override string ToString() { return What + " s " + S0.ToString("0") + ".." + S1.ToString("0") +
                " t " + T0.ToString("0") + ".." + T1.ToString("0") + " z " + Z0.ToString("0") + ".." + Z1.ToString("0"); }
        }

        // ---------- hệ tham số ----------
        // s dọc thân (0 → W) · t rộng (0 → T, mặt trước = 0) · z cao.

        public static List<Piece> Build(Insert ins, double[] F, bool win, double H,
            out double W, out double T, out Info info)
        {
            // Outputs are set first, so every early null return leaves W = T = 0 and an empty
            // Info.
            W = T = 0; info = new Info();
            if (F == null || F.Length < 8 || H < 50) return null;
            // F[0],F[1] is the origin, F[2],F[3] the corner along the wall and F[6],F[7] the
            // corner across it; F[4] and F[5] are not read. For example, origin 0,0 with corners
            // 900,0 and 0,200 gives W 900 and T 200.
            double ux = F[2] - F[0], uy = F[3] - F[1], vx = F[6] - F[0], vy = F[7] - F[1];
            W = Math.Sqrt(ux * ux + uy * uy); T = Math.Sqrt(vx * vx + vy * vy);
            if (W < 100 || T < 1) return null;
            // u and v become unit vectors, so the dot products below give distances in drawing
            // units.
            ux /= W; uy /= W; vx /= T; vy /= T;
            string state;
            var P = Params(ins, out state);
            string tn = KtDoors.Norm((ins != null ? KtFurn3D.BlockName(ins) : "") + " " + state);
            // Padding with spaces lets each keyword test such as " CUON " match whole
            // space-separated words, including the first and last word.
            string nm = " " + tn + " ";
            // The first match wins, in this order: cuon; keo (KEO SAT, or KEO and SAT anywhere);
            // xep; lua (LUA, TRUOT or TREO RAY); lasach; otherwise quay.
            string type = nm.Contains(" CUON ") ? "cuon"
                : nm.Contains(" KEO SAT ") || (nm.Contains(" KEO ") && nm.Contains(" SAT ")) ? "keo"
                : nm.Contains(" XEP ") ? "xep"
                : nm.Contains(" LUA ") || nm.Contains(" TRUOT ") || nm.Contains(" TREO RAY ") ? "lua"
                : nm.Contains(" LA SACH ") ? "lasach" : "quay";
            // CUONG LUC forces material kinh, skips the frame box and makes each leaf a single
            // glass slab.
            bool glass0 = nm.Contains(" CUONG LUC ");
            // KINH without CUONG LUC counts as nhom. SAT also selects thep, so a KEO SAT name is
            // steel. With no keyword, windows default to nhom and doors to go.
            string mat = glass0 ? "kinh"
                : nm.Contains(" NHOM ") || nm.Contains(" KINH ") ? "nhom"
                : nm.Contains(" GO ") ? "go"
                : nm.Contains(" THEP ") || nm.Contains(" CHONG CHAY ") || nm.Contains(" SAT ") ? "thep"
                : (win ? "nhom" : "go");
            if (nm.Contains(" VAN GO ")) mat = "go"; // cửa vân gỗ → dựng như gỗ
            int N = 0;
            // Leaf count comes from a number before CANH or TAM, for example " 3 CANH " gives 3.
            // Otherwise lua defaults to 2, xep to 4 and anything else to 1. The result is clamped
            // to 1..8.
            var mN = Regex.Match(nm, @" (\d+) (CANH|TAM) ");
            if (mN.Success) N = int.Parse(mN.Groups[1].Value);
            if (N <= 0) N = type == "lua" ? 2 : type == "xep" ? 4 : 1;
            N = Math.Max(1, Math.Min(8, N));

            // fc colours frame parts and lc colours leaves; steel with VAN GO takes the wood
            // colours.
            int fc = mat == "go" ? WoodFrame : mat == "thep" ? (nm.Contains(" VAN GO ") ? WoodFrame : Steel) : Alu;
            int lc = mat == "go" ? Wood : mat == "thep" ? (nm.Contains(" VAN GO ") ? Wood : Steel) : Alu;
            double frame = Get(P, "daykhuon", mat == "go" ? 50 : mat == "thep" ? 50 : (glass0 ? 25 : 50));
            // Wood frames default to the full wall thickness T.
            double depth = Get(P, "bankhuon", mat == "go" ? T : (mat == "thep" ? 40 : (glass0 ? 40 : (type == "lua" ? 100 : 60))));
            // Frame is clamped to 15..W/6 (at most 150 for W 900) and depth to 20..T.
            frame = Math.Max(15, Math.Min(frame, W / 6));
            depth = Math.Max(20, Math.Min(depth, T));

            // ---- mặt khuôn theo 2D: khối vẽ cửa có thể nằm LỆCH TÂM tường ----
            double tFace = double.NaN; int dirT = 1;
            double[] Xm = ins != null ? KtFurn3D.PlaceMatrix(ins) : null;
            if (Xm != null)
            {
                // proj maps a block-local point through the placement matrix (elements 0, 1, 3 for
                // x and 4, 5, 7 for y) and returns its t distance from the footprint origin.
                Func<double, double, double> proj = (bx, by) =>
                    (Xm[0] * bx + Xm[1] * by + Xm[3] - F[0]) * vx + (Xm[4] * bx + Xm[5] * by + Xm[7] - F[1]) * vy;
                double u0 = proj(0, 0), u1 = proj(0, 1), u2 = proj(W, 0);
                // If the block origin and the point W along block x have t values within 5 of each
                // other, block x runs parallel to the wall. dirT is then set from block y even
                // when neither face is close enough to snap to.
                if (Math.Abs(u0 - u2) < 5) // trục x của khối song song mặt tường
                {
                    // The face snaps to t = 0 or t = T only when the block origin lies within 30
                    // of it.
                    if (Math.Abs(u0) < 30) tFace = 0; else if (Math.Abs(u0 - T) < 30) tFace = T;
                    // chiều vào trong
                    dirT = u1 >= u0 ? 1 : -1;
                }
            }
            bool hasFace = !double.IsNaN(tFace);
            // khối đã lật trong/ngoài → đảo mặt
            if (hasFace && ins != null)
            {
                bool flipped = false;
                // A flipped Flip property whose key contains "trongngoai" mirrors the face.
                // Exceptions are ignored, which leaves flipped false.
                try { flipped = DynBlock.Props(ins).Any(p => p.Kind == DynBlock.PropKind.Flip && p.Flipped && KtFurn3D.Key(p.Name).Contains("trongngoai")); } catch { }
                if (flipped) { tFace = T - tFace; dirT = -dirT; }
            }
            // cửa quay: đọc TRỰC TIẾP cung (Arc) trong khối biểu diễn,
            // ra mép cánh đóng trên mặt tường + chiều vào trong.
            var arcs = (type == "quay" && ins != null)
                ? SwingArcs(ins, F[0], F[1], ux, uy, vx, vy, W, T) : new List<double[]>();
            // Arcs override the matrix result, but only the first arc is checked: its hinge t must
            // lie within 40 of a face.
            if (arcs.Count > 0)
            {
                double ft = arcs[0][3]; // {s0,s1,dir, tFace}
                if (Math.Abs(ft) < 40) { tFace = 0; hasFace = true; dirT = (int)arcs[0][2]; }
                else if (Math.Abs(ft - T) < 40) { tFace = T; hasFace = true; dirT = (int)arcs[0][2]; }
            }
            // With no face known, the depth band is centred in the wall. For T 200 and depth 60,
            // tFace is 130 and span(0, 60) gives 70..130.
            if (!hasFace) { tFace = T / 2 + depth / 2; dirT = 1; }
            // span turns depths a and b measured from tFace into sorted t bounds. With tFace 0 and
            // dirT -1, span(0, 60) is 0..60; with tFace T = 200 and dirT 1, it is 140..200.
            Func<double, double, double[]> span = (a, b) => {
                double x = tFace - dirT * a, y = tFace - dirT * b;
                return new[] { Math.Min(x, y), Math.Max(x, y) };
            };

            // A bottom fixed pane is read only for windows.
            double fixT = Get(P, "caoofixtren", 0), fixB = win ? Get(P, "caoofixduoi", 0) : 0;
            bool fl = nm.Contains(" FIX TRAI ") || nm.Contains(" FIX HAI BEN ");
            bool fr = nm.Contains(" FIX PHAI ") || nm.Contains(" FIX HAI BEN ");
            // Side panes are enabled only by the FIX keywords, and their width defaults to 300
            // when no parameter is set.
            double fixL = fl ? Get(P, "rongfixtrai", 300) : 0, fixR = fr ? Get(P, "rongfixphai", 300) : 0;
            // For H 2200 and frame 50, a 400 top pane is kept (1800 left below), but 1700 is
            // dropped because only 500 would remain.
            if (fixT > 0 && (fixT < 2 * frame || H - fixT < 600)) fixT = 0;
            // A bottom pane is dropped if it is under two frame widths or leaves under 300 between
            // it and the top pane.
            if (fixB > 0 && (fixB < 2 * frame || H - fixB - fixT < 300)) fixB = 0;
            // Both side panes are dropped together if they leave under 300 between the jambs. For
            // W 900 and frame 50 the limit is 500, so two 300 panes go.
            if (fixL + fixR > W - 2 * frame - 300) fixL = fixR = 0;

            // Info is filled after validation, so it reports the sizes actually built.
            info.Kind = type; info.Mat = mat; info.Leaves = N; info.Frame = frame; info.Depth = depth;
            info.FixTop = fixT; info.FixBot = fixB; info.FixL = fixL; info.FixR = fixR;

            var list = new List<Piece>();
            // tA..tB is the frame depth band and tc its middle, where fixed glass is centred.
            var zz = span(0, depth); double tA = zz[0], tB = zz[1]; double tc = (tA + tB) / 2;
            info.Swing = hasFace ? dirT : 0; // chiều mở đọc được
            // add nhận MÀU riêng của mảnh
            Action<double, double, double, double, double, double, string, string, int> add = (a0, a1, b0, b1, z0, z1, lay, what, rgb) =>
            {
                // Thin boxes are skipped on the raw values; z is then clamped to 0..H.
                if (a1 - a0 < .5 || b1 - b0 < .5 || z1 - z0 < .5) return;
                list.Add(new Piece { S0 = a0, S1 = a1, T0 = b0, T1 = b1, Z0 = Math.Max(0, z0), Z1 = Math.Min(H, z1), Layer = lay, What = what, Rgb = rgb });
            };
            // mảnh kính: tấm phẳng dày 10 giữa khuôn
            Action<double, double, double, double, string> glass = (a0, a1, z0, z1, what) =>
                add(a0, a1, tc - 5, tc + 5, z0, z1, "KT-3D-KINH", what, Glass);

            // ---------- cửa cuốn / cửa kéo ----------
            if (type == "cuon" || type == "keo")
            {
                // Rails are 60 wide at both ends, and a wood frame colour is swapped for steel.
                double rd = 60;
                add(0, rd, tA, tB, 0, H, "KT-3D-CUA", "ray cửa", fc == WoodFrame ? Steel : fc); add(W - rd, W, tA, tB, 0, H, "KT-3D-CUA", "ray cửa", fc == WoodFrame ? Steel : fc); // ray dọc
                if (type == "cuon")
                {
                    // About one slat per 100 of height, at least 2, each shortened by 2 at both
                    // ends. H 2200 gives 22 slats.
                    int K = Math.Max(2, (int)Math.Round(H / 100));
                    for (int k = 0; k < K; k++)
                        add(rd, W - rd, tc - 10, tc + 10, H * k / K + 2, H * (k + 1) / K - 2, "KT-3D-CUA", "lá cửa cuốn", Roller); // thanh lá
                }
                else
                {
                    // A bottom bar 40 high and a top bar 60 high span between the rails.
                    add(rd, W - rd, tc - 15, tc + 15, 0, 40, "KT-3D-CUA", "thanh dưới", Grille);
                    add(rd, W - rd, tc - 15, tc + 15, H - 60, H, "KT-3D-CUA", "thanh trên", Grille);
                    // K gaps of about 110 give K+1 vertical bars, including both ends. For W 900
                    // the inner width is 780, K is 7 and the 8 bars are about 111 apart.
                    int K = Math.Max(2, (int)Math.Round((W - 2 * rd) / 110));
                    for (int k = 0; k <= K; k++)
                    {
                        double s = rd + (W - 2 * rd) * k / K;
                        add(s - 8, s + 8, tc - 8, tc + 8, 40, H - 60, "KT-3D-CUA", "song cửa kéo", Grille);
                    }
                }
                // Roller and grille doors return here, with no frame, leaves or handles.
                return list;
            }

            // ---------- khung bao ----------
            if (!glass0)
            {
                add(0, frame, tA, tB, 0, H, "KT-3D-CUA", "khuôn", fc);
                add(W - frame, W, tA, tB, 0, H, "KT-3D-CUA", "khuôn", fc);
                add(frame, W - frame, tA, tB, H - frame, H, "KT-3D-CUA", "khuôn", fc);
                // The sill is a full frame width for windows and 20 high for aluminium doors.
                if (win || mat == "nhom") add(frame, W - frame, tA, tB, 0, win ? frame : 20, "KT-3D-CUA", "khuôn", fc); // ngưỡng cửa sổ/nhôm
                // nẹp khuôn hai mặt tường — chỉ cửa đi gỗ quay khi đã biết mặt khuôn.
                if (mat == "go" && type == "quay" && hasFace && !win)
                    foreach (var nf in new[] { span(-12, 0), span(T, T + 12) })
                    {
                        // Trims 12 thick on both wall faces reach 60 past the opening. This is
                        // built only with a known face, because span(-12, 0) and span(T, T+12)
                        // land on the faces only when tFace is 0 or T.
                        add(-60, frame, nf[0], nf[1], 0, H, "KT-3D-CUA", "nẹp khuôn", fc);
                        add(W - frame, W + 60, nf[0], nf[1], 0, H, "KT-3D-CUA", "nẹp khuôn", fc);
                        add(frame, W - frame, nf[0], nf[1], H - 50, H, "KT-3D-CUA", "nẹp khuôn", fc);
                    }
            }

            // ---------- vùng lá: sau khung & đố fix ----------
            double l0 = glass0 ? 0 : frame, l1 = glass0 ? W : W - frame;
            // The leaf zone starts at the frame top for windows, at 20 for aluminium doors and at
            // 0 otherwise.
            double bot = win ? frame : (mat == "nhom" ? 20 : 0), top = glass0 ? H : H - frame;
            if (fixT > 0)
            {
                // For H 2200, top pane 400 and frame 50, the transom spans 1775..1825, the glass
                // 1825..2150, and the leaves stop at 1775.
                double yt = H - fixT;
                add(l0, l1, tA, tB, yt - frame / 2, yt + frame / 2, "KT-3D-CUA", "đố ngang", fc);
                glass(l0, l1, yt + frame / 2, top, "kính ô fix trên");
                top = yt - frame / 2;
            }
            if (fixB > 0)
            {
                add(l0, l1, tA, tB, fixB - frame / 2, fixB + frame / 2, "KT-3D-CUA", "đố ngang", fc);
                glass(l0, l1, bot, fixB - frame / 2, "kính ô fix dưới");
                // The leaf zone now starts above the lower transom.
                bot = fixB + frame / 2;
            }
            if (fixL > 0)
            {
                // Mullions use the already reduced bot and top, so they stop at the transoms.
                add(l0 + fixL, l0 + fixL + frame, tA, tB, bot, top, "KT-3D-CUA", "đố đứng", fc);
                glass(l0, l0 + fixL, bot, top, "kính ô fix bên");
                l0 = l0 + fixL + frame;
            }
            if (fixR > 0)
            {
                add(l1 - fixR - frame, l1 - fixR, tA, tB, bot, top, "KT-3D-CUA", "đố đứng", fc);
                glass(l1 - fixR, l1, bot, top, "kính ô fix bên");
                l1 = l1 - fixR - frame;
            }
            // If the remaining zone is under 100 either way, only the frame and fixed panes are
            // returned.
            if (l1 - l0 < 100 || top - bot < 100) return list;

            // ---------- số cánh & vị trí: ƯU TIÊN đọc cung trong khối vẽ ----------
            var leaves = new List<double[]>(); // {s0, s1, bên bản lề (±1), chiều mở (±1/0)}; cửa lùa: {s0, s1, 0, ray (±1), 1}
            if (arcs.Count > 0)
            {
                foreach (var a in arcs)
                {
                    // Each arc is ordered and clipped to the leaf zone. It is kept only when wider
                    // than 80. The hinge side is -1 when the hinge s is below the closed-edge s.
                    double s0 = Math.Max(l0, Math.Min(a[0], a[1])), s1 = Math.Min(l1, Math.Max(a[0], a[1]));
                    if (s1 - s0 > 80) leaves.Add(new[] { s0, s1, a[0] < a[1] ? -1 : 1, a[2] });
                }
                // Leaves are sorted by start. Scanning backward, any leaf starting more than 40
                // before its predecessor ends is removed; for example 700..1500 after 0..800 goes.
                leaves.Sort((p, q) => p[0].CompareTo(q[0]));
                // bỏ cánh chồng lên cánh trước
                for (int i = leaves.Count - 1; i > 0; i--)
                    if (leaves[i][0] < leaves[i - 1][1] - 40) leaves.RemoveAt(i);
                // When no face was found, the swing direction comes from the first remaining leaf.
                if (leaves.Count > 0) { info.FromArcs = true; if (!hasFace) info.Swing = (int)leaves[0][3]; }
            }
            if (leaves.Count == 0) // không đọc được cung → chia đều + đảo chiều theo chỉ số
            {
                // CÁNH LỆCH (2 cánh 2/3 – 1/3)
                bool lech = nm.Contains(" LECH ") && N == 2;
                // CỬA LÙA: các cánh chồng lên nhau một đoạn, xen kẽ ray trước/sau
                double inner = l1 - l0;
                if (type == "lua" && N >= 2)
                {
                    // For inner 1800 and N 2, wL is 925, giving leaves 0..925 and 875..1800 with
                    // 50 overlap. Rails alternate -1 and +1, and the fifth element 1 marks a
                    // sliding leaf.
                    double lap = 50, wL = (inner + (N - 1) * lap) / N;
                    for (int i = 0; i < N; i++) { double s = l0 + i * (wL - lap); leaves.Add(new[] { s, s + wL, 0, i % 2 == 0 ? -1 : 1, 1 }); }
                }
                else
                for (int i = 0; i < N; i++)
                {
                    // LECH with 2 leaves splits 2/3 and 1/3; otherwise the zone is split equally.
                    // A single lua leaf also goes through this loop.
                    double a = lech ? (i == 0 ? 0 : inner * 2 / 3) : inner * i / N,
                           b = lech ? (i == 0 ? inner * 2 / 3 : inner) : inner * (i + 1) / N;
                    // A single leaf is hinged at -1. Otherwise the first N/2 leaves (integer
                    // division) are hinged at -1 and the rest at +1; for N 3 that is -1, +1, +1.
                    // Folding leaves get 0.
                    double d = N == 1 ? -1 : (i < N / 2 ? -1 : 1);
                    leaves.Add(new[] { l0 + a, l0 + b, (type == "xep" ? 0 : d), 0 });
                }
            }
            bool light = mat == "nhom" || mat == "kinh";
            // Sliding thickness is (depth-30)/2 clamped to 12..30: depth 100 gives 30, depth 60
            // gives 15.
            double thick = glass0 ? 12 : (type == "lua" ? Math.Max(12, Math.Min(30, (depth - 30) / 2)) : (light ? (win ? 40 : 55) : (mat == "thep" ? 50 : 40)));
            // gx is trimmed from both leaf edges: 4 for folding leaves, 2 otherwise.
            double gx = (type == "xep" ? 4 : 2);
            foreach (var lf in leaves)
            {
                double u0 = lf[0] + gx, u1 = lf[1] - gx;
                int hinge = (int)lf[2], dir = (int)lf[3];
                // dải dày của cánh: lùa theo ray trước/sau; kính hoặc chưa rõ mặt → giữa khuôn; còn lại áp mặt khuôn
                double[] tl;
                // Only sliding leaves have five elements. They sit 15 in from the back or front of
                // the frame depth, by rail sign. Glass leaves, or leaves with an unknown face and
                // no direction, are centred on tc. All others lie flush against the face.
                if (type == "lua" && lf.Length > 4)
                    tl = dir < 0 ? span(depth - 15 - thick, depth - 15) : span(15, 15 + thick);
                else if (glass0 || !hasFace && dir == 0)
                    tl = new[] { tc - thick / 2, tc + thick / 2 };
                else
                    tl = span(0, thick);
                double tA2 = tl[0], tB2 = tl[1];
                // Door leaves clear the floor by 10, and every leaf stops 3 below the zone top.
                double bk = bot + (win ? 0 : 10), tk = top - 3;
                if (type == "lasach")
                {
                    double tF = 40; // khung cánh
                    add(u0, u0 + tF, tA2, tB2, bk, tk, "KT-3D-CUA", "khung cánh", lc);
                    add(u1 - tF, u1, tA2, tB2, bk, tk, "KT-3D-CUA", "khung cánh", lc);
                    add(u0 + tF, u1 - tF, tA2, tB2, bk, bk + tF, "KT-3D-CUA", "khung cánh", lc);
                    add(u0 + tF, u1 - tF, tA2, tB2, tk - tF, tk, "KT-3D-CUA", "khung cánh", lc);
                    // Louvres are spaced about every 70 inside the 40 leaf frame, at least 2. Each
                    // one is 12 high, centred in its slot and inset 3 in t.
                    int K = Math.Max(2, (int)Math.Round((tk - bk - 2 * tF) / 70));
                    for (int k = 0; k < K; k++)
                    {
                        double z = bk + tF + (tk - bk - 2 * tF) * (k + .5) / K;
                        add(u0 + tF, u1 - tF, tA2 + 3, tB2 - 3, z - 6, z + 6, "KT-3D-CUA", "lá sách", lc);
                    }
                }
                else if (glass0)
                {
                    // CỬA KÍNH CƯỜNG LỰC: cả cánh là một tấm kính
                    add(u0, u1, tA2, tB2, bk, tk, "KT-3D-KINH", "cánh kính", Glass);
                }
                else if (light)
                {
                    // Stiles are 55. The bottom rail is 55 on windows and 100 on doors. The glass
                    // is 8 thick at the leaf's middle.
                    double cw = 55, rb = win ? 55 : 100; // khung cánh · thanh dưới
                    add(u0, u0 + cw, tA2, tB2, bk, tk, "KT-3D-CUA", "khung cánh", lc);
                    add(u1 - cw, u1, tA2, tB2, bk, tk, "KT-3D-CUA", "khung cánh", lc);
                    add(u0 + cw, u1 - cw, tA2, tB2, bk, bk + rb, "KT-3D-CUA", "khung cánh", lc);
                    add(u0 + cw, u1 - cw, tA2, tB2, tk - cw, tk, "KT-3D-CUA", "khung cánh", lc);
                    add(u0 + cw, u1 - cw, (tA2 + tB2) / 2 - 4, (tA2 + tB2) / 2 + 4, bk + rb, tk - cw, "KT-3D-KINH", "kính cánh", Glass);
                }
                else
                {
                    add(u0, u1, tA2, tB2, bk, tk, "KT-3D-CUA", "cánh cửa", lc);
                    // pad is 18% of the leaf width, capped at 120.
                    double w = u1 - u0, pad = Math.Min(120, w * .18);
                    // Panels are added only on doors wider than 350 and taller than 1200. There
                    // are two per face, 4 thick, split near 45% height with a 120 gap.
                    if (w > 350 && (tk - bk) > 1200 && !win) // pa nô trang trí (cửa đi, cánh > 35cm)
                    {
                        double zm = bk + (tk - bk) * .45;
                        foreach (var pz in new[] { new[] { bk + 150.0, zm - 60 }, new[] { zm + 60, tk - 150 } })
                        {
                            add(u0 + pad, u1 - pad, tA2 - 4, tA2, pz[0], pz[1], "KT-3D-CUA", "pa nô", lc);
                            add(u0 + pad, u1 - pad, tB2, tB2 + 4, pz[0], pz[1], "KT-3D-CUA", "pa nô", lc);
                        }
                    }
                }
                // TAY NẮM (không có ở cửa xếp / lá sách)
                if (type != "xep" && type != "lasach")
                {
                    // Windows get the handle at mid-leaf; doors get it at 1000 or 150 below the
                    // leaf top, whichever is lower.
                    double z = win ? (bk + tk) / 2 : Math.Min(tk - 150, 1000);
                    if (type == "lua")
                    {
                        // cửa lùa: thanh nắm đứng hai mặt, ở mép theo ray
                        double hx = dir < 0 ? u1 - 50 : u0 + 30;
                        // Pull bars are 320 tall and stand 25 out from both faces.
                        add(hx, hx + 20, tA2 - 25, tA2, z - 160, z + 160, "KT-3D-CUA", "tay nắm", Handle);
                        add(hx, hx + 20, tB2, tB2 + 25, z - 160, z + 160, "KT-3D-CUA", "tay nắm", Handle);
                    }
                    else
                    {
                        // cửa quay: đế + cổ + tay gạt hai mặt, hướng tay gạt vào giữa cánh
                        double hx = hinge > 0 ? u0 + 65 : u1 - 65;
                        // The handle sits 65 from the edge opposite the hinge, and sd makes the
                        // 120 lever point back toward the leaf centre.
                        int sd = hinge > 0 ? 1 : -1;
                        foreach (int face in new[] { -1, 1 })
                        {
                            double tf = face < 0 ? tA2 : tB2;
                            // The rose plate is 36 wide, 150 tall and 8 thick on each face.
                            double r0 = face < 0 ? tf - 8 : tf, r1 = face < 0 ? tf : tf + 8;
                            add(hx - 18, hx + 18, r0, r1, z - 75, z + 75, "KT-3D-CUA", "tay nắm", Handle);
                            double n0 = face < 0 ? tf - 45 : tf + 8, n1 = face < 0 ? tf - 8 : tf + 45;
                            add(hx - 9, hx + 9, n0, n1, z + 20, z + 38, "KT-3D-CUA", "tay nắm", Handle);
                            // The lever is offset 40..60 from the leaf face, or 20..40 on windows.
                            // It is clamped to the leaf edges.
                            double g0 = face < 0 ? tf - 60 : tf + 40, g1 = face < 0 ? tf - 40 : tf + 60;
                            double h0 = sd > 0 ? hx - 9 : hx - 120, h1 = sd > 0 ? hx + 120 : hx + 9;
                            if (win)
                            {
                                g0 = face < 0 ? tf - 40 : tf + 20;
                                g1 = face < 0 ? tf - 20 : tf + 40;
                            }
                            add(Math.Max(u0, h0), Math.Min(u1, h1), g0, g1, z + 20, z + 38, "KT-3D-CUA", "tay nắm", Handle);
                        }
                    }
                }
            }
            return list;
        }

        // ---------- cung mở cánh trong khối ----------
        // mỗi cung → {s tâm (bản lề), s mép cánh đóng, chiều mở ±1 theo t, t tâm}
        static List<double[]> SwingArcs(Insert ins, double ox, double oy, double ux, double uy, double vx, double vy, double W, double T)
        {
            var res = new List<double[]>();
            // With no block definition or placement matrix, no arcs are returned and Build falls
            // back to equal leaves.
            if (ins?.Block == null) return res;
            double[] X = KtFurn3D.PlaceMatrix(ins);
            if (X == null) return res;
            // toST maps block coordinates through the placement matrix to the drawing, then
            // projects them onto u and v from ox, oy to give s and t.
            Func<double, double, double[]> toST = (bx, by) =>
            {
                double x = X[0] * bx + X[1] * by + X[3], y = X[4] * bx + X[5] * by + X[7];
                return new[] { (x - ox) * ux + (y - oy) * uy, (x - ox) * vx + (y - oy) * vy };
            };
            // The square root of the 2×2 determinant converts block radii to drawing units; a
            // uniform scale k gives k.
            double scale = Math.Sqrt(Math.Abs(X[0] * X[5] - X[1] * X[4]));
            var raw = new List<double[]>(); // {cx, cy, r, x0, y0, x1, y1} trong hệ khối
            foreach (Entity e in ins.Block.Entities)
            {
                if (e.IsInvisible) continue;
                if (e is Arc arc)
                {
                    // An arc whose normal points down is mirrored in x so that its centre and
                    // endpoints are in block XY. The angles are used as radians.
                    double sx = arc.Normal.Z < 0 ? -1 : 1;
                    double cx = arc.Center.X * sx, cy = arc.Center.Y;
                    raw.Add(new[] { cx, cy, arc.Radius,
                        cx + arc.Radius * Math.Cos(arc.StartAngle) * sx, cy + arc.Radius * Math.Sin(arc.StartAngle),
                        cx + arc.Radius * Math.Cos(arc.EndAngle) * sx, cy + arc.Radius * Math.Sin(arc.EndAngle) });
                }
                else if (e is LwPolyline pl)
                {
                    double sx = pl.Normal.Z < 0 ? -1 : 1;
                    int n = pl.Vertices.Count;
                    for (int i = 0; i < n; i++)
                    {
                        double bulge = pl.Vertices[i].Bulge;
                        // Only bulged segments count. The last vertex of an open polyline has no
                        // following segment; a closed one wraps to vertex 0.
                        if (bulge == 0 || (i == n - 1 && !pl.IsClosed)) continue;
                        var a = pl.Vertices[i].Location; var b = pl.Vertices[(i + 1) % n].Location;
                        double x0 = sx * a.X, y0 = a.Y, x1 = sx * b.X, y1 = b.Y;
                        // Bulge is tan(θ/4), so θ is 4·atan(bulge), and its sign follows the
                        // mirroring.
                        double ang = 4 * Math.Atan(sx * bulge);
                        double ch = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                        if (ch < 1e-9) continue;
                        // For bulge 1, θ is π and r is half the chord. h is then near 0, so the
                        // centre lands on the chord midpoint.
                        double r = ch / (2 * Math.Sin(Math.Abs(ang) / 2));
                        double h = r * Math.Cos(ang / 2) * Math.Sign(ang);
                        // The centre is offset by h along the chord's left-hand normal.
                        raw.Add(new[] { (x0 + x1) / 2 - (y1 - y0) / ch * h, (y0 + y1) / 2 + (x1 - x0) / ch * h, r, x0, y0, x1, y1 });
                    }
                }
            }
            foreach (var c in raw)
            {
                double r = c[2] * scale;
                // For W 900 the scaled radius must be 135..1035.
                if (r < .15 * W || r > 1.15 * W) continue;
                var ctr = toST(c[0], c[1]); var p0 = toST(c[3], c[4]); var p1 = toST(c[5], c[6]);
                // The centre must lie within -10%..110% of W in s and within half a thickness plus
                // 50 outside the wall in t.
                if (ctr[0] < -.1 * W || ctr[0] > 1.1 * W || ctr[1] < -.5 * T - 50 || ctr[1] > 1.5 * T + 50) continue;
                double d0 = Math.Abs(p0[1] - ctr[1]), d1 = Math.Abs(p1[1] - ctr[1]);
                // The endpoint whose t is nearer the centre's is treated as the closed edge.
                var closed = d0 <= d1 ? p0 : p1; var open = d0 <= d1 ? p1 : p0;
                // đầu đóng nằm trên mặt tường, đầu mở vuông góc ra ngoài
                if (Math.Abs(closed[1] - ctr[1]) > .25 * r || Math.Abs(open[1] - ctr[1]) < .5 * r) continue;
                // Build reads element 2 as dirT and element 3 as the face t.
                res.Add(new[] { ctr[0], closed[0], open[1] > ctr[1] ? 1 : -1, ctr[1] });
            }
            return res;
        }
    }
}
