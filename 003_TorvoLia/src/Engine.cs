/*
 * Defines parameter sets for stair and drainage drawings. StairP stores its choices as integer
 * indexes into static label arrays. Its Checked method returns a clamped copy and appends a note
 * for each corrected value to the caller's list, and SpecOf writes the public instance fields as
 * "name=value;" text. DrainP stores values in a dictionary keyed by the field table that Fields
 * returns for each kind, and the indexer falls back to table defaults. Save and Parse move these
 * values to and from the same "key=value;" text, and Checked clamps them in an order where later
 * bounds depend on values that were already clamped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorvoLia
{
    /// <summary>01 — Cầu thang (thang tay thẳng / thang máy / thang xoắn)</summary>
    public class StairP
    {
        /// <summary>
        /// Draw indexes this array, and Checked clamps it to 0..2 to match the three entries.
        /// </summary>
        public static readonly string[] Draws = { "Mặt bằng", "Mặt cắt", "Mặt bằng + mặt cắt" };
        /// <summary>Loại bậc thang — hiển thị trong hộp thoại</summary>
        public static readonly string[] StepMats = { "Bậc xây gạch trên bản BTCT", "Bậc BTCT liền bản" };
        /// <summary>
        /// Index into StepMats; Checked clamps it to 0..1.
        /// </summary>
        public int StepMat = 0;
        /// <summary>
        /// Kind indexes these seven labels, and Checked clamps it to 0..6. The default Kind = 3
        /// selects the fourth entry.
        /// </summary>
        public static readonly string[] Kinds = { "1 vế thẳng", "2 vế thẳng - chiếu nghỉ giữa", "Chữ L - quay 90°", "Chữ U - quay 180°", "3 vế quanh giếng thang", "Cuốn quanh thang máy", "Thang tròn (xoắn ốc)" };
        public static readonly string[] Turns = { "Chiếu nghỉ phẳng", "Bậc quạt (rẻ quạt)" };
        public static readonly string[] Dirs = { "Quay trái khi đi lên", "Quay phải khi đi lên" };
        public static readonly string[] Views = { "Chi tiết thang - đủ bậc (LÊN)", "Mặt bằng tầng 1 - cắt thang (LÊN)", "Mặt bằng tầng giữa (LÊN + XUỐNG)", "Mặt bằng tầng trên cùng (XUỐNG)" };
        /// <summary>
        /// Checked clamps K90 to 2..8 and K180 to 3..12, using the winder labels for 90° and 180°
        /// turns.
        /// </summary>
        public int Kind = 3, Turn = 1, K90 = 3, K180 = 5;
        /// <summary>
        /// Checked clamps this to 3..99. AutoN can supply an odd value from the storey height.
        /// </summary>
        public int N = 21;                                   // TỔNG số bậc
        /// <summary>
        /// Checked clamps each of these to its own range, for example H to 300..20000 and B to
        /// 100..1000.
        /// </summary>
        public double H = 3600, B = 270, W = 1000, Land = 1000, Gap = 150;
        public double LiftW = 1600, LiftD = 1600, LiftT = 200, R = 1200, R0 = 150, Sweep = 330;
        public double Cut = 1500, TxtH = 2.5;
        /// <summary>
        /// Checked does not clamp these flags; they pass unchanged through the memberwise copy.
        /// </summary>
        public bool Rail = true, Num = true, Dim = true, Lvl = true;
        public int Draw = 2, CutFl = 1;
        public double Ts = 120, Bd = 220, Hd = 300, RailH = 900;   // kết cấu bản/dầm/lan can
        /// <summary>
        /// Checked leaves Pit out of its clamping, so a negative value survives validation.
        /// </summary>
        public double Pit = -1;                              // Sâu hố thang-máy; <0 = không có hố
        public string SecName = "1";

        /// <summary>
        /// Only public instance fields are written, so the static label arrays never appear in the
        /// text.
        /// </summary>
        public string Spec()
        {
            return SpecOf(this);
        }

        /// <summary>Kẹp các giá trị vào miền hợp lệ; fixedNames ← các trường đã sửa.</summary>
        public StairP Checked(List<string> fixedNames)
        {
            // Shallow copy, so fields that Checked does not touch (flags, Pit, SecName) carry over
            // and the original object stays unchanged.
            var q = (StairP)MemberwiseClone();
            // Clamps v to [lo, hi] and turns NaN into lo. On any change it records "name old →
            // new"; for example, B = 80 adds "mặt bậc 80 → 100".
            Func<string, double, double, double, double> F = (nm, v, lo, hi) =>
            {
                double nv = double.IsNaN(v) ? lo : Math.Max(lo, Math.Min(hi, v));
                // The 1e-9 tolerance keeps floating-point noise from being reported as a
                // correction.
                if (Math.Abs(nv - v) > 1e-9 || double.IsNaN(v))
                    fixedNames.Add(nm + " " + (double.IsNaN(v) ? "?" : v.ToString("0.##", CultureInfo.InvariantCulture)) + " → " + nv.ToString("0.##", CultureInfo.InvariantCulture));
                return nv;
            };
            // Integer fields are clamped as doubles and cast back. Their inputs are already whole
            // numbers, so the cast loses nothing.
            q.Kind = (int)F("loại", Kind, 0, 6); q.Turn = (int)F("chỗ quay", Turn, 0, 1); q.Dir = (int)F("chiều quay", Dir, 0, 1);
            q.View = (int)F("mặt bằng", View, 0, 3);
            q.Draw = (int)F("vẽ", Draw, 0, 2);
            q.StepMat = (int)F("bậc", StepMat, 0, 1);
            // The lower bound is 1, not 0, unlike the other index fields.
            q.CutFl = (int)F("vế cắt", CutFl, 1, 9);
            q.N = (int)F("số bậc", N, 3, 99);
            q.N2 = (int)F("bậc vế giữa", N2, 0, 50);
            q.H = F("cao tầng", H, 300, 20000); q.B = F("mặt bậc", B, 100, 1000); q.W = F("bề rộng vế", W, 300, 5000);
            q.Land = F("chiếu nghỉ", Land, 0, 10000); q.Gap = F("giếng", Gap, 0, 5000);
            q.K90 = (int)F("bậc quạt 90°", K90, 2, 8); q.K180 = (int)F("bậc quạt 180°", K180, 3, 12);
            q.LiftW = F("lòng giếng rộng", LiftW, 500, 6000); q.LiftD = F("lòng giếng sâu", LiftD, 500, 6000);
            q.LiftT = F("tường giếng", LiftT, 0, 600);
            q.R = F("bán kính ngoài", R, 300, 5000); q.R0 = F("bán kính trụ", R0, 50, 1000);
            q.Sweep = F("góc quay", Sweep, 90, 1080);
            q.Cut = F("cao mặt cắt", Cut, 100, 20000); q.TxtH = F("cao chữ", TxtH, 0.5, 20);
            // Ang gets no range. A NaN angle becomes 0 without being recorded in fixedNames.
            q.Ang = double.IsNaN(Ang) ? 0 : Ang;        // kết xoay đồ bản nên KHÔNG kẹp miền
            // Hd's lower bound uses q.Ts, which is already clamped, so Ts must be handled first.
            // For example, Ts = 200 and Hd = 220 raise Hd to 250.
            q.Ts = F("bản dày", Ts, 60, 500); q.Bd = F("dầm b", Bd, 100, 1000); q.Hd = F("dầm h", Hd, q.Ts + 50, 2000);
            q.RailH = F("lan can", RailH, 300, 2000);
            // Only a blank name is replaced; any other text is kept as it was copied.
            if (string.IsNullOrWhiteSpace(SecName)) q.SecName = "1";
            return q;
        }

        /// <summary>Chọn số bậc lẻ n ∈[9;41] để rise = H/n ∈[140;185] gần 165 nhất.</summary>
        public static int AutoN(double h)
        {
            // If no odd n from 9 to 41 gives a rise within [140; 185], the loop never updates best
            // and 21 is returned.
            int best = 21; double bd = 1e9;
            // Example for h = 3600: n = 19 gives 189.5 and is skipped, n = 21 gives 171.4 (off by
            // 6.4), and n = 23 gives 156.5 (off by 8.5), so 21 wins. On ties the strict < keeps
            // the smaller n.
            for (int n = 9; n <= 41; n += 2) { double rr = h / n; if (rr < 140 || rr > 185) continue; double d = Math.Abs(rr - 165); if (d < bd) { bd = d; best = n; } }
            return best;   // ngoài miền: 21
        }

        public int Dir;           // 0 = trái khi đi lên · 1 = phải
        public int View;          // chỉ số trong Views
        public int N2 = 0;        // Số bậc vế giữa
        public double Ang = 0;    // Góc xoay
        /// <summary>
        /// Fields appear in the order reflection returns them, and null fields are skipped. Doubles
        /// use the "R" round-trip format, bools become 1 or 0, and ints use the invariant culture.
        /// Other values have ';' and '=' replaced so they cannot break the "name=value;"
        /// separators; for example, N gives "N=21;".
        /// </summary>
        internal static string SpecOf(object o)
        {
            var sb = new StringBuilder();
            var t = o.GetType();
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                var v = f.GetValue(o); if (v == null) continue;
                string s = v is double ? ((double)v).ToString("R", CultureInfo.InvariantCulture)
                    : v is bool ? ((bool)v ? "1" : "0")
                    : v is int ? ((int)v).ToString(CultureInfo.InvariantCulture)
                    : v.ToString().Replace(";", ",").Replace("=", "-");
                sb.Append(f.Name).Append('=').Append(s).Append(';');
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// A plain container with no behaviour. StairOut keeps lists of it for plan and section
    /// dimensions.
    /// </summary>
    public class StairDim
    {
        public double[] A, B, L, T;
        public string Txt;
        public List<double[]> Alt;
        public bool Hor;
        public double W;
    }
    /// <summary>Một bậc thang trên mặt bằng.</summary>
    public class StairTread
    {
        public int Idx;                         // thứ tự bậc
        public int Type;
        /// <summary>
        /// Each point is a double array. Poly and Inner are separate polygon lists for the same
        /// tread.
        /// </summary>
        public List<double[]> Poly, Inner;      // tọa độ 2D
    }
    /// <summary>
    /// Every list starts out non-null, so producers can append without checking for null. PlanOn
    /// starts true.
    /// </summary>
    public class StairOut
    {
        public int N, S; public double Hr, Beff; public bool SecOn;
        public double[] SecBox;
        public List<E> Es = new List<E>();
        public List<StairDim> Dims = new List<StairDim>();
        public List<string> Info = new List<string>(), Warn = new List<string>();
        public bool PlanOn = true;
        public List<E> Sec = new List<E>();
        public List<StairDim> SecDims = new List<StairDim>();
        /// <summary>
        /// Pairs an int with a list of polygons, where each polygon is a list of point arrays.
        /// </summary>
        public List<Tuple<int, List<List<double[]>>>> SecHatch = new List<Tuple<int, List<List<double[]>>>>();
        /// <summary>
        /// Each entry holds two doubles, a string and a bool, in that order.
        /// </summary>
        public List<Tuple<double, double, string, bool>> SecLv = new List<Tuple<double, double, string, bool>>();
        public List<double[]> Spans = new List<double[]>();
        public List<List<double[]>> Masks = new List<List<double[]>>();
        public List<double[]> Lifts = new List<double[]>();
    }

    /// <summary>Một trường thông số: khóa, nhãn, đơn vị, mặc định, danh sách lựa chọn.</summary>
    public class DrainFld
    {
        public string K;
        public string L;
        public string U;
        public double Def;
        public string[] Opts;
        public DrainFld(string k, string l, string u, double def)
        {
            K = k;
            L = l;
            U = u;
            Def = def;
        }
    }

    /// <summary>Các mục thoát nước: trường thông số của từng kiểu, lưu/đọc dạng "khóa=giá trị;"
    /// (bỏ khóa lạ); Checked kẹp miền giá trị.</summary>
    public class DrainP
    {
        /// <summary>
        /// KindCmds and KindShort run in parallel with Kinds; all three have six entries indexed by
        /// Kind.
        /// </summary>
        public static readonly string[] Kinds = new[] {
            "Hố ga thăm nước thải", "Hố ga thu nước mưa (cống BTCT)",
            "Đế cống tròn BTCT", "Mặt cắt hố đào cống", "Mặt cắt hố đào hố ga",
            "Rãnh / cống hộp có tấm đan" };
        public static readonly string[] KindCmds = new[] { "HGTHAM", "HGMUA", "DECONG", "HDCONG", "HDHG", "RANHDAN" };
        public static readonly string[] KindShort = new[] {
            "Hố ga thăm nước thải", "Hố ga thu nước mưa",
            "Đế cống tròn BTCT", "Hố đào cống", "Hố đào hố ga", "Rãnh có tấm đan" };
        public static readonly string[] WallMats = new[] { "Bê tông cốt thép", "Gạch xây (chân thành đổ bê tông)" };
        public static readonly string[] BarLayers = new[] { "1 lớp (lớp dưới)", "2 lớp (trên + dưới)" };
        public int Kind;
        public string Name = "";
        public string Conc = "B20 (M250)", Lot = "B7.5 (M100)";
        /// <summary>
        /// Holds explicitly set values. The reference is readonly, but its entries can still be
        /// added and changed.
        /// </summary>
        public readonly Dictionary<string, double> V = new Dictionary<string, double>();
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>Trường hiển thị từng mục: (khóa, nhãn, đơn vị, mặc định). Kiểu 3 có vành "sand".</summary>
        public static DrainFld[] Fields(int kind)
        {
            // Kind 4 has no case of its own, so it and any other value outside the listed cases
            // get the default table. Each call builds a new array.
            switch (kind)
            {
                case 0: return new[] { F("a", "Lòng hố dọc a", "mm", 700), F("b", "Lòng hố ngang b", "mm", 700),
                        F("h", "Chiều sâu H (mặt hoàn thiện → đáy trong)", "mm", 700),
                        C("vl", "Thành hố", 0, WallMats), F("t", "Thành dày", "mm", 150),
                        F("hgo", "Gờ BT chân thành: cao (0 = không)", "mm", 200),
                        F("bgo", "Gờ BT chân thành: nhô vào lòng", "mm", 100),
                        F("tb", "Bản đáy dày", "mm", 150),
                        C("lt", "Thép bản đáy", 0, BarLayers),
                        F("dt", "Thép đáy Ø (0 = không vẽ)", "mm", 8),
                        F("at", "Thép đáy khoảng cách a", "mm", 150), F("tl", "Bê tông lót dày", "mm", 100),
                        F("ext", "Lót rộng hơn mỗi bên", "mm", 100), F("tc", "Tấm đan dày", "mm", 100),
                        F("dout", "Ống ra Ø", "mm", 160), F("hout", "Đáy ống ra cách đáy hố", "mm", 300),
                        F("din1", "Ống vào 1 Ø (bên trái)", "mm", 110), F("hin1", "Đáy ống vào 1 cách mặt hoàn thiện", "mm", 350),
                        F("din2", "Ống vào 2 Ø (phía trước, 0 = không)", "mm", 110), F("hin2", "Đáy ống vào 2 cách mặt hoàn thiện", "mm", 450),
                        F("drop", "Ống đứng (cút 90°) cách đáy", "mm", 150),
                        F("n", "Số lượng hố", "", 1), F("scale", "Tỉ lệ 1:", "", 20) };
                case 1: return new[] { F("d", "Cống BTCT D", "mm", 400), F("a", "Lòng hố (vuông)", "mm", 1000),
                        F("h", "Chiều sâu H (FL A → đáy trong)", "mm", 1300),
                        C("vl", "Thành hố", 0, WallMats), F("t", "Thành dày", "mm", 250),
                        F("hgo", "Gờ BT chân thành: cao (0 = không)", "mm", 200),
                        F("bgo", "Gờ BT chân thành: nhô vào lòng", "mm", 100),
                        F("tb", "Bản đáy dày", "mm", 200),
                        C("lt", "Thép bản đáy", 0, BarLayers),
                        F("dt", "Thép đáy Ø (0 = không vẽ)", "mm", 6),
                        F("at", "Thép đáy khoảng cách a", "mm", 100), F("tl", "Bê tông lót dày", "mm", 100),
                        F("ext", "Đáy, lót rộng hơn mỗi bên", "mm", 50), F("sump", "Đáy cống (FL B) cách đáy hố", "mm", 300),
                        F("tc", "Tấm đan BTCT dày", "mm", 150), F("frame", "Khung thép V50 cách mép hố", "mm", 125),
                        F("curb", "Bó vỉa rộng", "mm", 180), F("grate", "Song chắn rác cao", "mm", 250),
                        F("n", "Số lượng hố", "", 1), F("scale", "Tỉ lệ 1:", "", 20) };
                case 2: return new[] { F("d", "Cống D (đường kính trong)", "mm", 1200), F("tp", "Thành cống dày", "mm", 148),
                        F("w", "Bề rộng đế", "mm", 1520), F("hs", "Chiều cao đế", "mm", 400),
                        F("hb", "Bê tông dưới đáy cống", "mm", 200), F("l", "Dài đế (dọc cống)", "mm", 400),
                        F("c", "Lớp bê tông bảo vệ thép", "mm", 45),
                        F("d1", "Thép số 1 Ø (dọc cống)", "mm", 6), F("s1", "Bước thép số 1", "mm", 200),
                        F("d2", "Thép số 2 Ø (ngang cống)", "mm", 8), F("s2", "Bước thép số 2", "mm", 150),
                        F("hook", "Móc thép b", "mm", 50), F("nseg", "Số đế / 1 đốt cống", "", 3),
                        F("lseg", "Chiều dài 1 đốt cống", "mm", 2000), F("scale", "Tỉ lệ 1:", "", 20) };
                // This table has no choice fields, so the option rounding in Checked does nothing
                // for kind 3.
                case 3: return new[] { F("d", "Cống D (đường kính trong)", "mm", 400), F("tp", "Thành cống dày", "mm", 60),
                        F("hc", "Sâu hố đào (mặt đất → đáy hố)", "mm", 1500),
                        F("w", "Khoảng thao tác mỗi bên ống", "mm", 300),
                        F("tl", "Lót đáy (đá dăm / BT lót) dày", "mm", 100),
                        F("dc", "Đế cống: BT dưới đáy ống (0 = không)", "mm", 100),
                        F("sand", "Cát đệm trên đỉnh cống", "mm", 300),
                        F("m", "Mái dốc 1:m", "", 0.5), F("scale", "Tỉ lệ 1:", "", 25) };
                case 5: return new[] { F("b", "Lòng rãnh rộng B", "mm", 400), F("h", "Lòng rãnh sâu H (mặt tấm đan → đáy trong)", "mm", 600),
                        C("vl", "Thành rãnh", 1, WallMats), F("t", "Thành dày", "mm", 220),
                        F("hgo", "Gờ BT chân thành: cao (0 = không)", "mm", 200),
                        F("bgo", "Gờ BT chân thành: nhô vào lòng", "mm", 0),
                        F("tb", "Bản đáy dày", "mm", 150),
                        C("lt", "Thép bản đáy", 0, BarLayers),
                        F("dt", "Thép đáy Ø (0 = không vẽ)", "mm", 6),
                        F("at", "Thép đáy khoảng cách a", "mm", 150), F("tl", "Bê tông lót dày", "mm", 100),
                        F("ext", "Đáy, lót rộng hơn thành mỗi bên", "mm", 100), F("tc", "Tấm đan dày", "mm", 100),
                        F("lip", "Bậc đỡ tấm đan (trong thành)", "mm", 50), F("ld", "Tấm đan dài (dọc rãnh)", "mm", 1000),
                        F("len", "Chiều dài rãnh (m)", "", 10), F("scale", "Tỉ lệ 1:", "", 20) };
                default: return new[] { F("bo", "Hố ga: bề rộng ngoài", "mm", 1000), F("t", "Hố ga: tường dày", "mm", 150),
                        F("h", "Sâu hố đào (cos hoàn thiện → đáy lót)", "mm", 1300),
                        F("tl", "Bê tông lót dày", "mm", 100), F("w", "Khoảng thao tác mỗi bên", "mm", 300),
                        F("m", "Mái dốc 1:m", "", 0.5), F("scale", "Tỉ lệ 1:", "", 25) };
            }
        }
        /// <summary>
        /// F builds a numeric field. C builds a choice field with an empty unit, and its default is
        /// an option index.
        /// </summary>
        static DrainFld F(string k, string l, string u, double d) { return new DrainFld(k, l, u, d); }
        static DrainFld C(string k, string l, double d, string[] opts) { return new DrainFld(k, l, "", d) { Opts = opts }; }
        public double this[string k]
        {
            // A stored value wins. Otherwise the default comes from the current kind's table, and
            // a key missing from the table reads as 0.
            get { double v; if (V.TryGetValue(k, out v)) return v;
                  var f = Array.Find(Fields(Kind), x => x.K == k); return f == null ? 0 : f.Def; }
            // The setter accepts any key, even one outside the field table. Save and Checked
            // ignore such keys.
            set { V[k] = value; }
        }
        public static DrainP Defaults(int kind)
        {
            // Kind is clamped to 0..5, and V is filled with every default, so later reads never
            // fall through to the table.
            var p = new DrainP { Kind = Math.Max(0, Math.Min(Kinds.Length - 1, kind)) };
            foreach (var f in Fields(p.Kind)) p.V[f.K] = f.Def;
            // Kind 2 replaces the default concrete grade; Lot keeps its initializer.
            if (p.Kind == 2) p.Conc = "M200";
            return p;
        }
        public string Save()
        {
            // ';' in the text fields becomes ',' so splitting on ';' stays unambiguous. Parse cuts
            // at the first '=', so '=' inside a value is harmless.
            var a = new List<string> { "kind=" + Kind, "name=" + (Name ?? "").Replace(";", ","),
                "conc=" + (Conc ?? "").Replace(";", ","), "lot=" + (Lot ?? "").Replace(";", ",") };
            // Writes only the table keys, in table order, using the round-trip format and the
            // invariant culture.
            foreach (var f in Fields(Kind)) a.Add(f.K + "=" + this[f.K].ToString("R", CI));
            return string.Join(";", a.ToArray());
        }
        public static DrainP Parse(string s, int kind)
        {
            // Starting from defaults means missing, malformed or rejected entries keep their
            // default values.
            var p = Defaults(kind);
            if (string.IsNullOrEmpty(s)) return p;
            var map = new Dictionary<string, string>();
            foreach (var tok in s.Split(';'))
            { int i = tok.IndexOf('='); if (i > 0) map[tok.Substring(0, i).Trim()] = tok.Substring(i + 1); }
            string v;
            // If the text names a different kind, every stored value is discarded and only
            // defaults are returned. A missing or unreadable kind is accepted.
            if (map.TryGetValue("kind", out v) && int.TryParse(v, NumberStyles.Integer, CI, out int k) && k != kind) return p;
            if (map.TryGetValue("name", out v)) p.Name = v;
            // An empty concrete or lean-concrete entry keeps the default. Name, by contrast, may
            // be set to empty.
            if (map.TryGetValue("conc", out v) && v.Trim() != "") p.Conc = v;
            if (map.TryGetValue("lot", out v) && v.Trim() != "") p.Lot = v;
            // Only keys from the requested kind's table are read, so unknown keys are dropped. NaN
            // values are rejected.
            foreach (var f in Fields(kind))
                if (map.TryGetValue(f.K, out v) && double.TryParse(v, NumberStyles.Float, CI, out double x)
                    && !double.IsNaN(x)) p.V[f.K] = x;
            return p;
        }
        public DrainP Checked(List<string> fixes)
        {
            // Builds a fresh copy whose V holds exactly the table keys, resolved through the
            // indexer so defaults fill any gaps.
            var q = new DrainP { Kind = Kind, Name = Name, Conc = Conc, Lot = Lot };
            foreach (var f in Fields(Kind)) q.V[f.K] = this[f.K];
            // Clamps q[key] to [lo, hi], turning NaN into lo, and records "key → new". When hi <
            // lo the result is lo; for example, hout with h below dout ends at 0. The fixes list
            // may be null.
            Action<string, double, double> C = (key, lo, hi) =>
            {
                double v = q[key], n = double.IsNaN(v) ? lo : Math.Max(lo, Math.Min(hi, v));
                if (Math.Abs(n - v) > 1e-9 || double.IsNaN(v))
                { if (fixes != null) fixes.Add(key + " → " + n.ToString("0.##", CI)); q.V[key] = n; }
            };
            // Scale is present in every table and is clamped for every kind.
            C("scale", 5, 200);
            // Only kinds whose table has a bar spacing field (0, 1 and 5) get bar-diameter and
            // spacing limits.
            if (Array.Exists(Fields(Kind), f => f.K == "at")) { C("dt", 0, 32); C("at", 50, 500); }
            foreach (var f in Fields(Kind))
                if (f.Opts != null)
                { double v = q[f.K]; q.V[f.K] = Math.Max(0, Math.Min(f.Opts.Length - 1, Math.Round(double.IsNaN(v) ? f.Def : v))); }
            switch (Kind)
            {
                // Later bounds read values clamped just before them, so this order must be kept.
                // For example, h = 700 and dout = 160 limit hout to 0..540.
                case 0:
                    C("a", 300, 5000); C("b", 300, 5000); C("t", 80, 600); C("tb", 80, 600); C("tl", 0, 300);
                    C("ext", 0, 500); C("tc", 50, 300); C("h", 300, 10000);
                    C("dout", 0, 1000); C("din1", 0, 1000); C("din2", 0, 1000); C("drop", 0, 1000); C("n", 1, 999);
                    C("hout", 0, q["h"] - q["dout"]);
                    // The Math.Max keeps the upper bound at or above tc + 20. With tc = 100, h =
                    // 700 and din1 = 110 the range is 120..590.
                    C("hin1", q["tc"] + 20, Math.Max(q["tc"] + 20, q["h"] - q["din1"]));
                    C("hin2", q["tc"] + 20, Math.Max(q["tc"] + 20, q["h"] - q["din2"]));
                    C("hgo", 0, q["h"] / 2);
                    // The ledge may reach at most half the smaller inner side less 100; a = b =
                    // 300 allows 50.
                    C("bgo", 0, Math.Min(q["a"], q["b"]) / 2 - 100);
                    break;
                case 1:
                    // The pit side a and depth h must exceed the pipe diameter d by at least 200,
                    // which is why d is clamped first.
                    C("d", 150, 2000); C("a", q["d"] + 200, 6000); C("t", 100, 600); C("tb", 100, 600); C("tl", 0, 300);
                    C("ext", 0, 500); C("tc", 60, 300); C("h", q["d"] + 200, 10000);
                    // With d = 400 and h = 1300, sump may reach at most 800.
                    C("sump", 0, q["h"] - q["d"] - 100); C("frame", 0, q["t"]); C("curb", 0, 600);
                    C("grate", 0, q["h"] / 2); C("n", 1, 999);
                    C("hgo", 0, q["h"] / 2);
                    C("bgo", 0, q["a"] / 2 - 100);
                    break;
                case 2:
                    C("d", 200, 3000); C("tp", 20, 400); C("hb", 50, 1000);
                    // The upper bound is hb plus 0.8 of the pipe's outer radius. With d = 1200, tp
                    // = 148 and hb = 200, hs lies in 250..998.4.
                    C("hs", q["hb"] + 50, q["hb"] + (q["d"] / 2 + q["tp"]) * 0.8);
                    { double R = q["d"] / 2 + q["tp"], dh = q["hs"] - q["hb"],
                                half = 2 * Math.Sqrt(Math.Max(0, R * R - (R - dh) * (R - dh)));
                      C("w", half + 100, half + 3000); } C("l", 100, 2000); C("c", 15, 100);
                    C("d1", 4, 32); C("s1", 50, 500); C("d2", 4, 32); C("s2", 50, 500);
                    C("hook", 0, 200); C("nseg", 1, 20); C("lseg", 500, 10000);
                    break;
                case 3:
                    C("d", 100, 3000); C("tp", 0, 400); C("dc", 0, 1000);
                    // The excavation must exceed pipe, walls, bedding and base plus 100. With the
                    // defaults this is 400 + 120 + 100 + 100 + 100 = 820.
                    C("hc", q["d"] + 2 * q["tp"] + q["tl"] + q["dc"] + 100, 20000);
                    C("w", 0, 2000); C("tl", 0, 500); C("sand", 0, 2000); C("m", 0, 3);
                    break;
                case 5:
                    C("b", 150, 5000); C("t", 60, 600); C("tb", 60, 600); C("tl", 0, 300); C("ext", 0, 500);
                    // The lip is at most half the wall thickness, and the depth must clear the
                    // cover slab by 100.
                    C("tc", 40, 300); C("lip", 0, q["t"] / 2); C("h", q["tc"] + 100, 5000);
                    // With h = 600 and tc = 100 the ledge height is limited to 450.
                    C("hgo", 0, q["h"] - q["tc"] - 50);
                    C("bgo", 0, q["b"] / 2 - 50);
                    C("ld", 200, 3000); C("len", 0.5, 10000);
                    break;
                default:
                    // Wall thickness is capped at half the outer width less 100, never below 50;
                    // bo = 1000 allows up to 400.
                    C("bo", 300, 6000); C("t", 50, Math.Max(50, q["bo"] / 2 - 100)); C("h", 300, 20000);
                    C("tl", 0, 500); C("w", 0, 2000); C("m", 0, 3);
                    break;
            }
            return q;
        }
    }
}
