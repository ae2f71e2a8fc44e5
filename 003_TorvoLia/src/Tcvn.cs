/*
 * Computes rebar anchorage and lap lengths from concrete and steel grade strings, reading settings
 * through Ctx. ClassB and the Rbt table turn a concrete string into tensile strength, and Steel
 * turns a steel string into Rs and eta1. L0 combines these into a base length. Anchor, Lap, ColLap
 * and AnchorBent scale that base, apply minimums and round up to 10 mm, unless a positive kLap
 * setting switches every one of them to kLap × d. Note builds drawing text from the same factors,
 * and MinCover and CoverWarn check concrete cover. Library keeps named presets in a per-user text
 * file, one line each; Put and Delete load the whole file, change the list and rewrite it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    public static class Tcvn
    {
        /// <summary>
        /// ColLap maps these column splice modes onto the lap modes below.
        /// </summary>
        public const int NoiSoLe = 0, Noi100 = 1, NoiNen = 2;   // kieu noi thep cot
        public const int LapKeo = 0, LapKeo100 = 1, LapNen = 2; // kieu noi chong
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public static bool Manual { get { return Ctx.G("kLap") > 0; } }
        public static int ColMode
        {
            get
            {
                double v;
                // The setting is stored as a double and truncated; when it is missing, the mode is
                // NoiSoLe.
                return Ctx.Prj.N.TryGetValue("noiCot", out v) ? (int)v : NoiSoLe;
            }
        }

        // Rbt (MPa) theo cap do ben B, TCVN 5574:2018
        static readonly double[,] RbtTab =
    {
        { 7.5, 0.48 }, { 10, 0.56 }, { 12.5, 0.66 }, { 15, 0.75 },
        { 20, .9 }, { 25, 1.05 }, { 30, 1.15 }, { 35, 1.3 },
        { 40, 1.4 }, { 45, 1.5 }, { 50, 1.6 }, { 55, 1.7 }, { 60, 1.8 }
    };
        /// <summary>
        /// Only the listed M grades convert; any other mark falls through to the default class.
        /// </summary>
        static readonly Dictionary<int, double> MacToB = new Dictionary<int, double>
    {
        { 100, 7.5 }, { 150, 10 }, { 200, 15 }, { 250, 20 },
        { 300, 22.5 }, { 350, 25 }, { 400, 30 }, { 450, 35 },
        { 500, 40 }, { 600, 45 }
    };

        public static double ClassB(string bt)
        {
            // The B class number may use a comma decimal, so "B22,5" gives 22.5.
            var m = Regex.Match(bt ?? "", @"\bB\s*(\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase);
            if (m.Success) return double.Parse(m.Groups[1].Value.Replace(',', '.'), IC);
            // Used only when no B class is found; it needs exactly three digits after M.
            m = Regex.Match(bt ?? "", @"\bM\s*(\d{3})", RegexOptions.IgnoreCase);
            double b;
            if (m.Success && MacToB.TryGetValue(int.Parse(m.Groups[1].Value), out b)) return b;
            return 20; // mac pelroro
        }

        public static double Rbt(string bt)
        {
            double cls = ClassB(bt);
            int n = RbtTab.GetLength(0);
            // Classes outside the table are clamped to its first or last Rbt. Between rows the
            // value is interpolated linearly, e.g. B22.5 gives 0.9 + 2.5/5 × 0.15 = 0.975.
            if (cls <= RbtTab[0, 0]) return RbtTab[0, 1];
            for (int i = 1; i < n; i++)
                if (cls <= RbtTab[i, 0])
                    return RbtTab[i - 1, 1] + (cls - RbtTab[i - 1, 0]) / (RbtTab[i, 0] - RbtTab[i - 1, 0]) * (RbtTab[i, 1] - RbtTab[i - 1, 1]);
            return RbtTab[n - 1, 1];
        }

        // Cuong do thep Rs (MPa) va he so eta1 theo be mat thanh thep
        public static void Steel(string s, out double rs, out double eta1)
        {
            s = (s ?? "").ToUpperInvariant();
            rs = 350; eta1 = 2.5;
            var m = Regex.Match(s, @"CB\s*(\d{3})\s*-?\s*([TV])?");
            if (m.Success)
            {
                int v = int.Parse(m.Groups[1].Value);
                // For example, CB300 gives 260, CB400 gives 350 and CB500 gives 435. A trailing T
                // sets eta1 to 1.5; V or no letter leaves it at 2.5.
                rs = v <= 240 ? 210 : v <= 300 ? 260 : v <= 400 ? 350 : 435;
                eta1 = m.Groups[2].Value == "T" ? 1.5 : 2.5;
            }
            else if (Regex.IsMatch(s, @"\bA-?I\b|\bCI\b")) { rs = 225; eta1 = 1.5; }
            else if (Regex.IsMatch(s, @"\bA-?II\b|\bCII\b")) { rs = 280; }
        }

        /// <summary>
        /// True only when the grade gave eta1 = 1.5.
        /// </summary>
        public static bool Plain(double d) { double rs, e; Steel(SteelOf(d), out rs, out e); return e < 2; }

        public static string Concrete()
        {
            // Picks the concrete setting by Ctx.Body first, then Ctx.Beam, otherwise btMong.
            return Ctx.Body ? Ctx.GS("btThan") : (Ctx.Beam ? Ctx.GS("btDam") : Ctx.GS("btMong"));
        }
        public static string SteelOf(double d)
        {
            // Bars of 10 mm or less use the thep1 setting; larger bars use thep2.
            return d <= 10 ? Ctx.GS("thep1") : Ctx.GS("thep2");
        }

        /// <summary>
        /// Rounds up to a multiple of 10; the 1e-9 keeps exact multiples from rounding up through
        /// float noise. For example, 350 stays 350 and 351 becomes 360.
        /// </summary>
        static double Up10(double v) { return Math.Ceiling(v / 10.0 - 1e-9) * 10; }

        // L0 TCVN 5574:2018: L0 = Rs*d / (4*eta1*eta2*Rbt),
        // eta2 = 1 voi d <= 32, 0,9 voi d > 32
        public static double L0(double d, string bt = null)
        {
            double rs, eta1;
            Steel(SteelOf(d), out rs, out eta1);
            double a = d <= 32 ? 1.0 : 0.9;
            // For example, d = 16 with CB400 and B20 gives 350 × 16 / (4 × 2.5 × 1 × 0.9) ≈ 622.2
            // mm.
            return rs * d / (4 * eta1 * a * Rbt(bt ?? Concrete()));
        }

        public static double Anchor(double d, bool tension = true, string bt = null)
        {
            if (Manual) return Up10(Ctx.G("kLap") * d);
            double l0 = L0(d, bt);
            // Continuing the d = 16 example, tension gives 622.2, rounded to 630. Compression
            // gives 0.75 × 622.2 ≈ 466.7, rounded to 470. Both are floored by 15d and 200 mm.
            return Up10(Math.Max(Math.Max((tension ? 1.0 : 0.75) * l0, 0.3 * l0), Math.Max(15 * d, 200)));
        }

        public static double Lap(double d, int mode = LapKeo, string bt = null)
        {
            if (Manual) return Up10(Ctx.G("kLap") * d);
            double l0 = L0(d, bt);
            // The factor is 1.2 for staggered tension laps, 2.0 for laps of all bars at one
            // section and 0.9 for compression.
            double a = mode == LapNen ? 0.9 : (mode == LapKeo100 ? 2.0 : 1.2);
            // With l0 ≈ 622.2, a staggered tension lap is 746.7, rounded to 750; the floors are
            // 20d and 250 mm.
            return Up10(Math.Max(Math.Max(a * l0, 0.4 * l0), Math.Max(20 * d, 250)));
        }

        // Noi thep cot theo kieu noi cot, be tong than
        public static double ColLap(double d)
        {
            // Column laps always use the btThan concrete, whatever Concrete() would return.
            int m = ColMode == Noi100 ? LapKeo100 : (ColMode == NoiNen ? LapNen : LapKeo);
            return Lap(d, m, Ctx.GS("btThan"));
        }
        // Noi cot so le hai dot
        public static bool Stagger { get { return ColMode == NoiSoLe; } }
        /// <summary>
        /// For example, a 750 mm lap gives 975, rounded to 980.
        /// </summary>
        public static double StaggerShift(double lap) { return Up10(1.3 * lap); }
        public static double AnchorBent(double d, string bt = null)
        {
            if (Manual) return Up10(Ctx.G("kLap") * d);
            // With a 630 mm straight anchor, 0.7 × 630 = 441, rounded to 450.
            return Up10(Math.Max(0.7 * Anchor(d, true, bt), Math.Max(15 * d, 200)));
        }

        /// <summary>
        /// Rounds a multiple of d up to a whole number and appends "d", e.g. 38.9 becomes "39d".
        /// </summary>
        static string K(double v) { return Math.Ceiling(v - 1e-9).ToString("0", IC) + "d"; }
        public static List<string> Note(bool col = false)
        {
            var n = new List<string>();
            string mode = ColMode == Noi100 ? "nối 100 % số thanh tại một tiết diện"
                        : ColMode == NoiNen ? "nối tại chân cột (thép chịu nén)"
                        : "nối so le hai đợt, mỗi đợt 50 % số thanh, cách nhau 1,3 Llap";
            if (Manual)
            {
                n.Add("Neo, nối chồng thép " + Calc.I(Ctx.G("kLap")) + "d (số nhập tay; nối so le, không quá 50 % số thanh trong một tiết diện).");
                if (col) n.Add("Thép cột, vách: " + mode + ".");
                return n;
            }
            string bt = Concrete();
            // dc is the 16 mm base length expressed in bar diameters, so each line states
            // multiples of d. These come from unrounded factors and can differ from the millimetre
            // results of Anchor and Lap.
            double l0 = L0(16, bt), dc = l0 / 16.0;
            n.Add("Neo, nối thép theo TCVN 5574:2018 (B" + ClassB(bt).ToString("0.#", IC) + ", " + SteelOf(16) + "): neo thép chịu kéo ≥ " + K(Math.Max(dc, 15)) + ", chịu nén ≥ " + K(Math.Max(0.75 * dc, 15)) + ";");
            double bent = Ctx.G("neoMinD");
            // The bent-anchor line appears only for a positive neoMinD and a non-column note.
            if (bent > 0 && !col)
                n.Add("   neo có bẻ vào gối (đoạn ngang + đoạn bẻ) ≥ " + K(Math.Max(0.7 * dc, bent)) + " (lớn hơn giữa TCVN và chỉ dẫn thiết kế " + K(bent) + ");");
            n.Add("   nối chồng thép chịu kéo ≥ " + K(Math.Max(1.2 * dc, 20)) + " (so le, ≤ 50 % số thanh trong đoạn 1,3 Llap), nối 100 % một tiết diện ≥ " + K(Math.Max(2 * dc, 20)) + ";");
            n.Add("   thép chịu nén ≥ " + K(Math.Max(0.9 * dc, 20)) + "; không nhỏ hơn 20d và 250 mm. Thép trơn chịu kéo phải uốn móc.");
            if (col) n.Add("   Thép cột, vách: " + mode + ".");
            return n;
        }

        // Lop bao ve toi thieu (mm) theo moi truong
        public static double MinCover(bool outdoor = false, bool ground = false)
        {
            // Ground contact returns 40 before the environment setting is read.
            if (ground) return 40;
            double ev;
            int env = Ctx.Prj.N.TryGetValue("moiTruong", out ev) ? (int)ev : 0;
            // An outdoor element always uses environment 2. Any value other than 1 or 2 gives 20
            // mm.
            if (outdoor) env = 2;
            return env == 2 ? 30 : env == 1 ? 25 : 20;
        }
        public static string CoverWarn(double a, double need, string what)
        {
            // The 0.5 mm tolerance accepts a = 24.6 against need = 25. When cover is adequate the
            // method returns null.
            return a + 0.5 < need ? "Lớp bảo vệ " + what + " " + Calc.I(a) + " < " + Calc.I(need) + " mm (TCVN 5574:2018 Bảng 19)" : null;
        }
    }

    // Thư viện mẫu: móng/cọc/dầm đặt trước, lưu được (APPDATA)
    public static class Library
    {
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// P holds numeric parameters and T holds text parameters. Saved is a display timestamp.
        /// </summary>
        public class Preset { public string Type; public string Name, Saved; public Dictionary<string, double> P = new Dictionary<string, double>(); public Dictionary<string, string> T = new Dictionary<string, string>(); }
        public static string FilePath
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "ThuVienMau.txt"); }
        }
        /// <summary>
        /// Removing '|' and line breaks keeps each preset on one line with its fields intact.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " "); }

        public static List<Preset> Load() { return Load(false); }

        static List<Preset> Load(bool strict)
        {
            var list = new List<Preset>();
            try
            {
                // With no file yet, an empty list is returned.
                if (!System.IO.File.Exists(FilePath)) return list;
                foreach (string ln in System.IO.File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                {
                    string[] f = ln.Split('|');
                    // Lines that are not "M" records or have too few fields are skipped. Unless
                    // strict, any read error yields the presets read so far, or an empty list.
                    if (f.Length < 5 || f[0] != "M") continue;
                    var p = new Preset { Type = f[1], Name = f[2], Saved = f[3] };
                    foreach (string kv in f[4].Split(';'))
                    {
                        int e = kv.IndexOf('=');
                        double v;
                        // Entries without a key, without '=' or with a non-numeric value are
                        // dropped.
                        if (e > 0 && double.TryParse(kv.Substring(e + 1), System.Globalization.NumberStyles.Float, IC, out v))
                            p.P[kv.Substring(0, e)] = v;
                    }
                    // The text field is optional, so a five-field line loads with an empty T.
                    if (f.Length > 5)
                        foreach (string kv in f[5].Split(';'))
                        {
                            int e = kv.IndexOf('=');
                            if (e > 0) p.T[kv.Substring(0, e)] = kv.Substring(e + 1);
                        }
                    list.Add(p);
                }
            }
            catch { if (strict) throw; }
            return list;
        }

        static void SaveAll(List<Preset> list)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            // Format "R" lets numbers reload to the same double. In text values ';' and '=' become
            // spaces so the split on load stays aligned.
            System.IO.File.WriteAllLines(FilePath, list.ConvertAll(p =>
                "M|" + p.Type + "|" + Clean(p.Name) + "|" + p.Saved + "|" +
                string.Join(";", new List<string>(p.P.Keys).ConvertAll(k => k + "=" + p.P[k].ToString("R", IC)).ToArray()) + "|" +
                string.Join(";", new List<string>(p.T.Keys).ConvertAll(k => k + "=" + Clean(p.T[k]).Replace(";", " ").Replace("=", " ")).ToArray())),
                new System.Text.UTF8Encoding(false));
        }

        public static void Put(Mong it, string name)
        {
            // The strict load rethrows read errors, so SaveAll is not reached with a partial list.
            var list = Load(true);
            // An existing preset of the same type and name is replaced, ignoring case; Delete
            // matches names with exact case.
            list.RemoveAll(x => x.Type == it.Type && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            var pr = new Preset { Type = it.Type, Name = name, Saved = DateTime.Now.ToString("dd/MM/yyyy HH:mm") };
            foreach (var kv in it.P)
                if (kv.Key != "_qa") pr.P[kv.Key] = kv.Value;
            foreach (var kv in it.T) pr.T[kv.Key] = kv.Value;
            list.Add(pr);
            SaveAll(list);
        }
        public static void Delete(string type, string name)
        {
            var list = Load(true);
            list.RemoveAll(x => x.Type == type && x.Name == name);
            SaveAll(list);
        }
        public static void Apply(Preset p, Mong it)
        {
            foreach (var kv in p.P) it.P[kv.Key] = kv.Value;
            foreach (var kv in p.T) it.T[kv.Key] = kv.Value;
            // A "thang" item whose preset has no "loai" gets -1 instead of keeping its previous
            // value.
            if (it.Type == "thang" && !p.P.ContainsKey("loai")) it.P["loai"] = -1;
            // Runs after both dictionaries are copied, so it sees the preset values.
            Calc.SyncSpans(it);
        }
        public static string Summary(Preset p)
        {
            // Missing parameters show as "?".
            Func<string, string> f = k => { double v; return p.P.TryGetValue(k, out v) ? Calc.I(v) : "?"; };
            switch (p.Type)
            {
                case "don": return f("A") + "×" + f("B") + ", h=" + f("h") + ", cổ " + f("bc") + "×" + f("hc");
                case "bang": return "B=" + f("B") + ", sườn " + f("bs") + "×" + f("H");
                case "coc": return f("A") + "×" + f("B") + "×" + f("H") + ", cọc " + f("Dc");
                case "giang": return f("b") + "×" + f("h");
                case "cocbt": return f("D") + "×" + f("D") + ", L=" + (p.P.ContainsKey("Lc") ? p.P["Lc"].ToString("0.##", IC) : "?") + " m";
                // When "spans" is absent, s is null and the text simply ends after "nhịp ".
                case "dam": string s; p.T.TryGetValue("spans", out s); return f("b") + "×" + f("h") + ", nhịp " + s;
                default: return "";
            }
        }
    }
}
