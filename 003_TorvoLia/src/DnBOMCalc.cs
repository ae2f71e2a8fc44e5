using System.Linq;
namespace TorvoLia
{
    /// <summary>Catalogue một biểu tượng thiết bị điện (ký hiệu xây dựng Việt Nam).</summary>
    public class DnSym
    {
        public string Code, Name, Spec;
        public char Grp;                 // L/S/E/K/P
        public double P, H;              // công suất W / cao độ lắp mm
        public bool Wall;                // gắn tường
        public double Cos = 0.9;
        public DnSym(string code, string name, char grp, double p, double h, bool wall, string spec)
        { Code = code; Name = name; Grp = grp; P = p; H = h; Wall = wall; Spec = spec; }
        /// <summary>
        /// Returns null for an unknown code, and the first entry if codes repeat.
        /// </summary>
        public static DnSym Of(string code) { return All.FirstOrDefault(s => s.Code == code); }

        public static readonly System.Collections.Generic.List<DnSym> All = new System.Collections.Generic.List<DnSym>
        {
            // Mã          Tên                                 Nhóm P(W) H.lắp(mm) tường? thông số
            new DnSym("DEN_OP",   "Đèn LED ốp trần",                 'L',  24, 0, false, "LED 24W"),
            new DnSym("DEN_AM",   "Đèn LED âm trần (downlight) Ø110", 'L', 9, 0, false, "LED 9W, lỗ khoét Ø110"),
            new DnSym("DEN_AM90", "Đèn LED âm trần (downlight) Ø90",  'L', 7, 0, false, "LED 7W, lỗ khoét Ø90"),
            new DnSym("DEN_CHUM", "Đèn chùm trang trí",              'L',150,0, false, "≤150W"),
            new DnSym("DEN_THA",  "Đèn thả bàn ăn",                  'L', 40, 0, false, "LED 3x12W"),
            new DnSym("DEN_OPCA", "Đèn ốp trần chống ẩm",            'L', 18, 0, false, "LED 18W IP44"),
            new DnSym("DEN_GUONG","Đèn soi gương",                   'L', 12, 2000, true, "LED 12W"),
            new DnSym("DEN_TUONG","Đèn tường",                       'L', 12, 2200, true, "LED 12W IP54"),
            new DnSym("DEN_TUYP", "Đèn tuýp LED 1,2 m",               'L', 18, 0, false, "LED T8 18W"),
            new DnSym("QUAT_TRAN","Quạt trần",                       'L', 75, 0, false, "75W + hộp số"),
            new DnSym("QUAT_HUT", "Quạt hút âm trần",                'L', 30, 0, false, "30W Ø150"),

            new DnSym("CT1",      "Công tắc 1 hạt",                  'K', 0, 1250, true, "10A-250V"),
            new DnSym("CT2",      "Công tắc 2 hạt",                  'K', 0, 1250, true, "10A-250V"),
            new DnSym("CT3",      "Công tắc 3 hạt",                  'K', 0, 1250, true, "10A-250V"),
            new DnSym("CT_DAO",   "Công tắc đảo chiều (2 chiều)",    'K', 0, 1250, true, "10A-250V"),
            new DnSym("CT2_DAO",  "Công tắc 2 hạt (1 hạt đảo chiều)",'K', 0, 1250, true, "10A-250V"),
            new DnSym("CT3_DAO",  "Công tắc 3 hạt (1 hạt đảo chiều)",'K', 0, 1250, true, "10A-250V"),
            new DnSym("CT_BNL",   "Công tắc 2 cực có đèn báo (BNL)", 'K', 0, 1250, true, "20A-250V"),

            new DnSym("OC",       "Ổ cắm đôi 3 chấu",                'S', 300, 400, true, "16A-250V"),
            new DnSym("OC_CAO",   "Ổ cắm đôi 3 chấu (mặt bếp / bàn)", 'S', 300, 1100, true, "16A-250V"),
            new DnSym("OC_KN",    "Ổ cắm chống nước có nắp",         'S', 300, 1200, true, "16A IP44"),
            new DnSym("OC_R",     "Ổ cắm / hộp đấu thiết bị riêng",  'S', 0, 0, true, "20A-250V"),

            new DnSym("DH",       "Điều hòa treo tường",             'E', 0, 2400, true, ""),
            new DnSym("BNL",      "Bình nóng lạnh",                  'E', 2500, 1900, true, "30L 2,5kW"),
            new DnSym("TD",       "Tủ điện tầng",                    'P', 0, 1500, true, "tủ âm tường"),
            new DnSym("TDT",      "Tủ điện tổng",                    'P', 0, 1500, true, "tủ âm tường"),
            new DnSym("CTO",      "Công tơ điện",                    'P', 0, 1800, true, "1 pha"),
            new DnSym("DNG",      "Dàn nóng điều hòa",               'E', 0, 0, true, "giá treo / đặt sàn"),
        };
    }

    /// <summary>Một thiết bị đặt trên mặt bằng (H = cao độ mm).</summary>
    public class DnDev
    {
        public string Code = "";
        public DnPt P;
        public double Rot;
        public string Note = "";
        public double Pw, H;
        public string Group = "";
        public string Circuit = "";
        public bool Dedicated;
        public string RoomName = "", Key = "", Link = "", Plan = "";
        public int Room = -1, Owner = -1;
        public bool Auto = true;
        public object Tag;
        /// <summary>Nhóm chức năng — lấy từ catalogue; thiết bị không có trong
        /// catalogue mặc định là nhóm E.</summary>
        public char Grp { get { var s = DnSym.Of(Code); return s != null ? s.Grp : 'E'; } }
        public override string ToString() { return Code + "@" + P + (Circuit != "" ? " " + Circuit : ""); }
    }

    /// <summary>Mạch nhánh: tải tính toán + thiết bị bảo vệ + dây dẫn.</summary>
    public class DnCircuit
    {
        public string Code = "", Name = "", Kind = "S";
        public System.Collections.Generic.List<DnDev> Devs = new System.Collections.Generic.List<DnDev>();
        public double P, Ks = 1, Ptt, Cos = 0.85, I, In, S = 2.5;
        public int Ph;
        public string Cable = "", Breaker = "";
        /// <summary>
        /// Counts every device except switches. Codes missing from the catalogue count as E.
        /// </summary>
        public int Points { get { return Devs.Count(d => d.Grp != 'K'); } }
    }

    /// <summary>Tủ điện (tổng hoặc tủ tầng).</summary>
    public class DnPanel
    {
        public string Code = "", Floor = "";
        public DnPt P;
        public double Rot;
        public bool Main;
        public System.Collections.Generic.List<DnCircuit> Circuits = new System.Collections.Generic.List<DnCircuit>();
        public double P0, Kdt = 1, Ptt, I, In, S;
        public bool Three;
        public double[] PhP = new double[3], PhI = new double[3];
        public int Ph;
        public string Cable = "", Breaker = "";
    }

    /// <summary>Một đoạn đi dây theo 1 mạch (hiển thị line 3D/2D).</summary>
    public class DnWire
    {
        public System.Collections.Generic.List<DnPt> Pts = new System.Collections.Generic.List<DnPt>();
        /// <summary>Độ cong của từng đoạn: 0 = thẳng.</summary>
        public System.Collections.Generic.List<double> Bulge = new System.Collections.Generic.List<double>();
        public bool Dashed;
        public string Circuit = "", Label = "";
        public DnPt LabelAt;
        public double LabelRot;
        public bool Arrow;
        public string Plan = "L";
        /// <summary>Layer của nét; "" = layer mặc định.</summary>
        public string Layer = "";
    }

    /// <summary>Tính điện — mạch 1 pha 220V.</summary>
    public static class DnCalc
    {
        public static readonly double[] Sizes = { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70 };
        public static readonly double[] Iz = { 17.5, 24, 32, 41, 57, 76, 101, 125, 151, 192 }; // dòng cho phép (A) theo tiết diện
        public static readonly double[] Mcb = { 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200 };

        public static double Breaker(double i, double min, double k = 1.25)
        {
            var need = System.Math.Max(min, k * i);
            // Picks the smallest rating at least max(min, k·i), with 1e-6 slack for rounding.
            // Example: i = 10 A, k = 1.25 gives need 12.5 A and returns 16. Above 200 A it still
            // returns 200, even though that is below need.
            foreach (var q in Mcb) if (q >= need - 1e-6) return q;
            return Mcb[Mcb.Length - 1];
        }
        /// <summary>Tiết diện nhỏ nhất ≥ min có dòng cho phép Iz ≥ dòng định mức.</summary>
        public static double Cable(double inA, double min)
        {
            // Sizes and Iz are parallel arrays, so they must stay the same length and order. Past
            // 70 mm² the fallback returns 70 even when Iz is too low.
            for (int k = 0; k < Sizes.Length; k++)
                if (Sizes[k] >= min - 1e-6 && Iz[k] >= inA - 1e-6) return Sizes[k];
            return Sizes[Sizes.Length - 1];
        }
        /// <summary>
        /// Uses a comma decimal separator. Non-integers below 10 get one decimal (2.5 → "2,5").
        /// Everything else is rounded to whole (12.5 → "13").
        /// </summary>
        public static string S(double v) { return v.ToString(v < 10 && v != System.Math.Floor(v) ? "0.#" : "0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ','); }
        /// <summary>Dây nối đất: = ruột pha khi ≤16mm², lớn hơn thì max(16, S/2).</summary>
        public static double Earth(double s) { return s <= 16 ? s : System.Math.Max(16, s / 2); }
        /// <summary>Ký hiệu dây: CV (hoặc Cu/XLPE/PVC khi xlpe) kèm dây nối đất.</summary>
        public static string CableText(double s, bool xlpe = false) { return (xlpe ? "Cu/XLPE/PVC 2x" : "CV 2x") + S(s) + "+E" + S(Earth(s)) + "mm²"; }

        /// <summary>Ks ổ cắm: 1 khi chỉ 1 ổ; còn lại 1,2/√N giới hạn [0,4; 1].</summary>
        public static double Ks(int sockets)
        {
            // Examples: 2 sockets give 0.85, 4 give 0.6, and 10 give 0.38, raised to 0.4. With 0
            // or 1 sockets Ks is 1.
            double f = sockets > 1 ? 1.2 / System.Math.Sqrt(sockets) : 1;
            return System.Math.Max(0.4, System.Math.Min(1, f));
        }
        /// <summary>Kdt tủ phân phối theo số mạch nhánh: ≤3→1 · 4–5→0,9 ·
        /// 6–9→0,8 · ≥10→0,7.</summary>
        public static double Kdt(int n)
        {
            if (n <= 3) return 1;
            return n <= 5 ? 0.9 : (n <= 9 ? 0.8 : 0.7);
        }
        /// <summary>Tính mạch nhánh: Ptt = ΣP·Ks; I = Ptt/(220·cosϕ); MCB ≥1,25·I;
        /// dây theo dòng định mức MCB.</summary>
        public static void Circuit(DnCircuit c, double sockMin = 4)
        {
            // The sum covers every device, switches included. Dedicated sockets add power but are
            // left out of the Ks count.
            c.P = c.Devs.Sum(d => d.Pw);
            int nSock = c.Devs.Count(d => d.Grp == 'S' && !d.Dedicated);
            double bMin = 16, sMin = 2.5;
            // Kinds outside L, S, W and R keep their previous Ks and Cos and use the 16 A / 2.5
            // mm² minimums.
            if (c.Kind == "L")
            {
                c.Ks = c.Devs.Count(d => d.Grp == 'L') > 12 ? 0.9 : 1;
                c.Cos = 0.9; bMin = 10; sMin = 1.5;
            }
            else if (c.Kind == "S" || c.Kind == "W")
            {
                // Example: 4 sockets at 300 W give P = 1200 and Ptt = 720. Then I = 720/(220·0,85)
                // ≈ 3,85 A. The 20 A minimum gives In = 20, and a 4 mm² cable (Iz 32 A).
                c.Ks = Ks(nSock); c.Cos = 0.85;
                sMin = sockMin;
                bMin = 20;
            }
            else if (c.Kind == "R") // thiết bị riêng
            {
                c.Ks = 1;
                bool bnl = c.Devs.Any(d => d.Code == "BNL");
                // Cooking load is found only through a Note prefix, not a catalogue code.
                bool hasCook = c.Devs.Any(d => d.Note.StartsWith("Bếp"));
                c.Cos = bnl ? 1 : (hasCook ? 0.95 : 0.85);
                bMin = bnl ? 20 : (hasCook ? 25 : (c.P > 1500 ? 20 : 16));
                sMin = (bnl || hasCook) ? 4 : 2.5;
            }
            c.Ptt = c.P * c.Ks;
            c.I = c.Ptt / (220 * c.Cos);
            c.In = Breaker(c.I, bMin, 1.25);
            c.S = Cable(c.In, sMin);
            // Kind W, or any BNL device, switches the breaker to RCBO with 30 mA.
            var W = c.Kind == "W" || c.Devs.Any(d => d.Code == "BNL");
            c.Breaker = (W ? "RCBO 1P+N " : "MCB 1P ") + S(c.In) + "A" + (W ? " 30mA" : "");
            c.Cable = CableText(c.S);
        }

        /// <summary>Tính tủ: Ptt = ΣPtt mạch · Kdt (tủ tổng có ≥3 mạch F: Kdt ≤ 0,65);
        /// tủ tổng chuyển 3 pha khi phase = 3, hoặc phase = 0 và Ptt &gt; 11kW.</summary>
        public static void Panel(DnPanel p, double sockMin = 4, int phase = 1)
        {
            // Circuits of kind F are not recalculated here, so their stored Ptt is summed as it
            // stands.
            foreach (var c in p.Circuits) if (c.Kind != "F") Circuit(c, sockMin);
            // Clears phase assignments so a single-phase result keeps none from an earlier
            // three-phase run.
            foreach (var c in p.Circuits) c.Ph = 0;
            p.P0 = p.Circuits.Sum(c => c.Ptt);
            p.Kdt = Kdt(p.Circuits.Count);
            if (p.Main && p.Circuits.Count(c => c.Kind == "F") >= 3) p.Kdt = System.Math.Min(p.Kdt, 0.65);
            p.Ptt = p.P0 * p.Kdt;
            p.I = p.Ptt / 187;
            p.Three = false;
            // Uses k = 1 here, unlike the 1.25 margin used for branch circuits.
            p.In = Breaker(p.I, p.Main ? 40 : 32, 1);
            p.S = Cable(p.In, p.Main ? 10 : 6);
            p.Breaker = "MCB 2P " + S(p.In) + "A";
            p.Cable = CableText(p.S, p.Main);
            if (p.Main)
            {
                // phase = 1, the default, never switches to three phases. phase = 0 switches only
                // above 11 kW after Kdt.
                if (phase == 3 || (phase == 0 && p.Ptt > 11000))
                    Three(p);
            }
        }
        // Chia mạch vào 3 pha: mạch lớn trước, luôn vào pha đang nhẹ nhất.
        private static void Three(DnPanel p)
        {
            p.Three = true;
            double[] ph = new double[3];
            // Ordering by Code breaks ties, so the same input always gives the same phases.
            foreach (var c in p.Circuits.OrderByDescending(x => x.Ptt).ThenBy(x => x.Code))
            {
                int k = 0;
                // A strict less-than with 1e-6 slack sends ties to the lowest phase. Example:
                // loads 5000, 3000, 3000, 2000 give phases 5000, 5000, 3000.
                for (int i = 1; i < 3; i++) if (ph[i] < ph[k] - 1e-6) k = i;
                c.Ph = k + 1;
                ph[k] += c.Ptt;
            }
            for (int i = 0; i < 3; i++)
            {
                // Kdt is applied per phase after balancing, the same factor as for the panel
                // total.
                p.PhP[i] = ph[i] * p.Kdt;
                p.PhI[i] = p.PhP[i] / 187;
            }
            // Overwrites the single-phase I, In, S, Breaker and Cable set by Panel.
            p.I = p.PhI.Max();
            p.In = Breaker(p.I, 32, 1);
            p.S = Cable(p.In, 10);
            p.Breaker = (p.In <= 63 ? "MCB 4P " : "MCCB 4P ") + S(p.In) + "A";
            p.Cable = "Cu/XLPE/PVC 4x" + S(p.S) + "+E" + S(Earth(p.S)) + "mm²";
        }

        /// <summary>Độ lệch pha = (max−min)/max theo dòng pha.</summary>
        public static double Unbalance(DnPanel p)
        {
            double mx = p.PhI.Max(), mn = p.PhI.Min();
            // Returns 0 when every phase current is zero. Example: 20, 15, 10 A gives (20 − 10)/20
            // = 0.5.
            return mx > 0 ? (mx - mn) / mx : 0;
        }
    }
}
