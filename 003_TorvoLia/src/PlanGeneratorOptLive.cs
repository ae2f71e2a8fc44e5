using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    public partial class PgOpt
    {
        public double W = 5000, D = 20000, Front, Rear, H1 = 3600, Hn = 3400;
        public bool Stair = true, Lift, Party = true, Feng = true;
        public double Flight;
        public int Well;
        public double To = 220, Ti = 110;
        public int Max = 12;
        public List<PgLevel> Levels = new List<PgLevel>();
        public int StairKind;          // 0…3
        public int Roof = 0;           // 0 phang · 1 noi T · 2 noi |  · 3 keo
        public int RoofStruct = 0;     // 0 san BTCT · 1 prolix + ngoi
        public bool RoofGable = false; // mai noi tranh tu
        public double RoofPitch = 0;   // do doc o1000 cho moi phang
        public double RoofOver = -1;   // nhip vuot mai ra khoi 2 hong (<0 = may tu tinh)
        /// <summary>
        /// Copies only the roof fields and Style onto d; other settings of d stay unchanged.
        /// </summary>
        public void CopyRoof(PgOpt d)
        {
            d.Roof = Roof; d.RoofStruct = RoofStruct; d.RoofGable = RoofGable;
            d.RoofPitch = RoofPitch; d.RoofOver = RoofOver;
            d.Style = Style;
        }
        // Kieu lo (chon trong Bang tinh, luu cung duong dan)
        public int Style = 0;          // 0 hien dai · 1 can chi
        public int House = 0;          // 0 lien day · 1 rieng do
        public double Side = 0;        // mep phai (neu rieng do)

        public PgOpt Clone()
        {
            // MemberwiseClone shares reference fields, so Levels is rebuilt with its own PgLevel
            // copies; editing the clone's storeys then leaves this instance alone.
            var o = (PgOpt)MemberwiseClone();
            o.Levels = Levels.Select(l => l.Clone()).ToList();
            return o;
        }
        /// <summary>
        /// Numbers use the invariant culture so the string reads back the same on any locale;
        /// entries are "key=value" joined by ';'.
        /// </summary>
        public string Save()
        {
            var S = CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            sb.Append("W=" + W.ToString(S) + ";D=" + D.ToString(S)
                  + ";Front=" + Front.ToString(S) + ";Rear=" + Rear.ToString(S));
            sb.Append(";H1=" + H1.ToString(S) + ";Hn=" + Hn.ToString(S)
                  + ";Stair=" + (Stair ? 1 : 0) + ";Lift=" + (Lift ? 1 : 0) + ";Well=" + Well);
            sb.Append(";Party=" + (Party ? 1 : 0) + ";Feng=" + (Feng ? 1 : 0)
                  + ";To=" + To.ToString(S) + ";Ti=" + Ti.ToString(S) + ";Sk=" + StairKind);
            // Optional keys are written only when non-zero; Parse starts from def, so a string
            // saved with Style, House or Roof at 0 picks up whatever def holds for them.
            if (Style > 0) sb.Append(";Fs=" + Style);
            if (House > 0) sb.Append(";Hk=" + House + ";Sd=" + Side.ToString(S));
            if (Roof > 0) sb.Append(";Rf=" + Roof + ";Rg=" + (RoofGable ? 1 : 0)
                + ";Rs=" + RoofStruct + ";Rp=" + RoofPitch.ToString(S)
                + ";Ro=" + RoofOver.ToString(S));
            for (int i = 0; i < Levels.Count; i++) sb.Append(";L" + (i + 1) + "=" + Levels[i].Save());
            return sb.ToString();
        }
        public static PgOpt Parse(string s, PgOpt def)
        {
            // Every key that is missing, not numeric or outside its range leaves the value from
            // def, so a bad entry never throws and never zeroes a setting.
            var o = def.Clone();
            if (string.IsNullOrEmpty(s)) return o;
            var S = CultureInfo.InvariantCulture;
            var levels = new List<PgLevel>();
            foreach (var part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts with no '=' or with an empty key (such as the empty part after a trailing
                // ';') are skipped.
                if (eq <= 0) continue;
                var k = part.Substring(0, eq);
                var v = part.Substring(eq + 1);
                // Numbers are read with the invariant culture to match Save, so "5000.5" parses
                // the same under any UI culture.
                double d; bool num = double.TryParse(v, NumberStyles.Float, S, out d);
                switch (k)
                {
                    case "W": if (num && d >= 2000) o.W = d; break;
                    case "D": if (num && d >= 4000) o.D = d; break;
                    case "Front": if (num && d >= 0) o.Front = d; break;
                    case "Rear": if (num && d >= 0) o.Rear = d; break;
                    case "H1": if (num && d >= 2400) o.H1 = d; break;
                    case "Hn": if (num && d >= 2400) o.Hn = d; break;
                    // Booleans are true only for exactly "1"; any other text, including "true",
                    // reads as false.
                    case "Stair": o.Stair = v == "1"; break;
                    case "Lift": o.Lift = v == "1"; break;
                    // Well is neither clamped nor range-checked, so any number read is truncated
                    // and kept.
                    case "Well": if (num) o.Well = (int)d; break;
                    case "Party": o.Party = v == "1"; break;
                    case "Feng": o.Feng = v == "1"; break;
                    case "To": if (num && d > 50) o.To = d; break;
                    case "Ti": if (num && d > 50) o.Ti = d; break;
                    // Enum-like integers are truncated then clamped, e.g. "Sk=7" gives 3 and
                    // "Sk=-2" gives 0.
                    case "Sk": if (num) o.StairKind = Math.Max(0, Math.Min(3, (int)d)); break;
                    case "Rf": if (num) o.Roof = Math.Max(0, Math.Min(3, (int)d)); break;
                    case "Rg": o.RoofGable = v == "1"; break;
                    case "Fs": if (num) o.Style = Math.Max(0, Math.Min(1, (int)d)); break;
                    case "Hk": if (num) o.House = Math.Max(0, Math.Min(1, (int)d)); break;
                    case "Sd": if (num && d >= 0) o.Side = d; break;
                    case "Rs": if (num) o.RoofStruct = Math.Max(0, Math.Min(1, (int)d)); break;
                    // Pitch must lie in [0, 80); outside that the default stays.
                    case "Rp": if (num && d >= 0 && d < 80) o.RoofPitch = d; break;
                    // Negative values are allowed here, since below zero the overhang is computed
                    // automatically.
                    case "Ro": if (num) o.RoofOver = d; break;
                    default:
                        // Any key not matched above that starts with "L" counts as a storey, so
                        // keys must not start with "L" unless they are storey entries.
                        if (k.StartsWith("L")) levels.Add(PgLevel.Parse(v));
                        break;
                }
            }
            // Replaces the default storeys only when at least one "L" entry was read, so a string
            // without storeys keeps the storeys of def; levels are taken in the order they appear,
            // not by the number after "L".
            if (levels.Count > 0) o.Levels = levels;   // >= soan: luu dung so tang
            return o;
        }
        /// <summary>
        /// floors counts real storeys; when tum is true an extra top storey follows them and is not
        /// touched by this loop.
        /// </summary>
        public static PgOpt TypicalFor(int floors, bool tum, double w, double d,
            double front, double rear, double to)
        {
            var o = Typical(floors, tum);
            // depth is the width between the outer walls, e.g. w 5000 and to 220 give 4560; netD
            // is the plot depth left after front and rear setbacks.
            double netD = d - front - rear, depth = w - 2 * to;
            // Starts at 1 so the ground floor keeps the living, kitchen and parking program from
            // Typical.
            for (int i = 1; i < floors; i++)
            {
                var l = o.Levels[i];
                if (netD < 9000 || depth < 2800) { l.Beds = 1; l.Wcs = 1; l.Ensuite = true; }
                else if (netD < 13000) { l.Beds = 2; l.Wcs = 1; l.Ensuite = false; }
                else
                {
                    l.Beds = 2; l.Wcs = 2; l.Ensuite = true;
                    if (netD >= 18000 && (depth >= 4300 && i == 1 && floors >= 3
                        || depth >= 3400 && netD >= 19500)) l.Family = true;
                }
                // A wide, deep plot overrides the choice above with three bedrooms and no family
                // room.
                if (depth >= 6400 && netD >= 14000)
                { l.Beds = 3; l.Wcs = 2; l.Ensuite = true; l.Family = false; }
            }
            // Very deep plots also put a bedroom on the ground floor, keeping at least one WC
            // there.
            if (floors >= 2 && netD >= 19500 && depth >= 3400)
            { o.Levels[0].Beds = 1; o.Levels[0].Wcs = Math.Max(1, o.Levels[0].Wcs); }
            // Without a tum the top storey becomes the worship floor with one ensuite bedroom and
            // laundry, replacing the bedroom program set in the loop.
            if (!tum && floors >= 3 && netD >= 9000 && depth >= 2800)
                { var top = o.Levels[floors - 1]; top.Worship = true; top.Beds = 1; top.Wcs = 1; top.Ensuite = true; top.Laundry = true; top.Family = false; }
            return o;
        }
        public static PgOpt Typical(int floors, bool tum)
        {
            var o = new PgOpt();
            for (int i = 0; i < floors; i++)
            {
                var l = new PgLevel();
                if (i == 0) { l.Living = true; l.Kitchen = true; l.Wcs = 1; l.Park = 1; }
                else { l.Beds = 2; l.Wcs = 2; l.Ensuite = true; l.Balcony = true; }
                // A single-storey house also gets bedrooms and worship on its ground floor,
                // alongside living and kitchen.
                if (floors == 1) { l.Beds = 2; l.Wcs = 1; l.Worship = true; }
                o.Levels.Add(l);
            }
            if (tum)
            {
                var t = new PgLevel();
                t.Tum = true; t.Worship = true; t.Laundry = true; t.Store = true;
                o.Levels.Add(t);
            }
            else if (floors > 1) o.Levels[floors - 1].Worship = true;
            return o;
        }
    }

    public class PgCell
    {
        public string Kind;
        public string Name;                     // nhan tieng Fendafen hien thi
        public double X0, Y0, X1, Y1;          // rong thong thuy (mm)
        public double NX0, NY0, NX1, NY1;      // rong duoc chia (lien ke = mep tuong giua)
        public bool Air;                        // ke sum (giang sanh thong tang)
        public bool Under;                      // phong gam (cau thang chiem vung)
        public double Extra;                    // khoang mong them (BH gan vach cua so: mep trong la mep cua)
        public bool Ext;                        // phong lo mat ngoai
        public List<PgFurn> Furn;
        public int Type;                        // 1 = sảnh / hiên trước cửa (bậc tam cấp bám theo)
        public double NetW { get { return NX1 - NX0; } }
        public double NetD { get { return NY1 - NY0; } }
        /// <summary>
        /// Negative net sizes count as zero, so an inverted cell has area 0 rather than a negative
        /// area.
        /// </summary>
        public double Area { get { return Math.Max(0, NetW) * Math.Max(0, NetD) / 1e6; } }
        public double Cx { get { return (X0 + X1) / 2; } }
        public double Cy { get { return (Y0 + Y1) / 2; } }
        public int Band = -1, Slot = -1;        // gan sau khi xac lap (chia sot)
        public PgCell(string kind, double x0, double y0, double x1, double y1)
        {
            Kind = kind; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
            // The net extent starts equal to the gross extent until walls trim it; NetW, NetD and
            // Area read the net values.
            NX0 = x0; NY0 = y0; NX1 = x1; NY1 = y1;   // net mac nhien = gross
            Air = PlanGen.IsAir(kind); Name = PlanGen.VnName(kind);
        }
    }
    public class PgWall
    {
        public double X0, Y0, X1, Y1, T;
        public bool Ext, Low;      // Low: tuong thap (vach ho thang)
        public List<double[]> Cap; // null = cao het; neu khong, cac doan [x0,y0,x1,y1] cao
        /// <summary>
        /// Ties count as along X, so a zero-length wall reports true.
        /// </summary>
        public bool AlongX { get { return X1 - X0 >= Y1 - Y0; } }
    }
    public class PgOpen
    {
        public string Kind;         // cua che: "door" / "window" / "slide"
        public double X, Y;         // tam (do dai)
        public bool AlongX;
        public double Width, Sill, Height = 2200, WallT;
        public int Leaves;          // 1/2
        public string Model;        // ten kieu hang (Cua >= Mo ~...): day = huong + so canh
        public int Into;            // -1 vao trong CA, 1 ra CB
        public int Hinge;           // -1 cu trong, 1 cu ngoai
        public string RoomA, RoomB;
        public PgCell CA, CB;
        public object Tag;          // nguoi goi tu gan (cho thong minh)
        public double Ground;       // cốt nền ngoài cửa so với sàn (mm, âm = thấp hơn)
        /// <summary>
        /// This is a shallow copy, so CA, CB and Tag stay shared with the original.
        /// </summary>
        public PgOpen Copy() { return (PgOpen)MemberwiseClone(); }
    }
    public class PgStair
    {
        public double X0, Y0, X1, Y1, SX = double.NaN;
        public double SY, EX, EY;
        public int Dir;       // 0 +x, 1 -x, 2 +y, 3 -y (vay hoac bac di len)
        public int FirstSide;
        public bool Across;
        public int Winders;
        public double Arrive, Flight, Gap = 100, Tread, Riser, Land;
        public int Risers; // so buoc moi vay
        public int Kind;
        public int Turn;      // 1 phai · -1 trai
        public bool Bottom, Top;
        public string Spec;
        public List<double[]> Walk;
        public double OX, OY, Ang; public List<double[]> Lines;
        /// <summary>
        /// This is a shallow copy, so the Walk and Lines lists stay shared with the original.
        /// </summary>
        public PgStair Copy() { return (PgStair)MemberwiseClone(); }
    }
    public class PgFloor
    {
        public int Level;
        public string Title;
        public double Height;
        public List<PgCell> Cells = new List<PgCell>();
        public List<PgWall> Walls = new List<PgWall>();
        public List<PgOpen> Opens = new List<PgOpen>();
        public List<PgCol> Cols = new List<PgCol>();
        public PgStair Stair;
        public List<PgStair> Stairs = new List<PgStair>();
        public List<string> Notes = new List<string>();
        public double Score;
        public double[] BandY;
        public int[] BandMod;
        public char[] BandZone;
        public bool Broken;
        /// <summary>
        /// Returns the first cell of that kind, or null when there is none.
        /// </summary>
        public PgCell Find(string kind) { return Cells.FirstOrDefault(c => c.Kind == kind); }
        internal object Spec;
    }
    public class PgCol
    {
        public double X0, Y0, X1, Y1;
        public bool Round; // true = tron
        public PgCol(double x0, double y0, double x1, double y1)
        { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    }
    public class PgPlan
    {
        public PgGrid Grid;
        public List<PgCut> Cuts = new List<PgCut>();
        public List<PgFloor> Floors = new List<PgFloor>();
        public List<string> Notes = new List<string>();
        public double Score;
        public string Key, Summary;
        public double W, D;
        public bool Villa;
        public double[] Bay;
        internal object Src;
    }

    /// <summary>Phương án đang sửa tay: mẫu lõi (Tpl, gương), vị trí lõi Yc và chiều dài lõi,
    /// thông số gốc O0 / đã chỉnh O, biến thể V (PlanGen.Variant) và các tầng.</summary>
    public class PgEdit
    {
        public string Tpl, Name, CoreKey;
        public bool Mirror;
        public object V;
        public PgOpt O, O0;
        public double Yc, CoreLen, StairW, StairL;
        public List<PgEditFloor> Floors = new List<PgEditFloor>();
    }

    /// <summary>Một tầng của phương án sửa tay: các mô-đun trước / sau lõi, dải lõi và các ô lõi
    /// người dùng đã đổi ("hàng:ô" → loại).</summary>
    public class PgEditFloor
    {
        public List<PgMod> Front = new List<PgMod>(), Rear = new List<PgMod>();
        internal List<PlanGen.Band> Core = new List<PlanGen.Band>();
        public Dictionary<string, string> CoreSet = new Dictionary<string, string>();
        public PgEditFloor Clone() => new PgEditFloor { Front = Front.Select(m => m.Clone()).ToList(), Rear = Rear.Select(m => m.Clone()).ToList(),
            Core = new List<PlanGen.Band>(Core), CoreSet = new Dictionary<string, string>(CoreSet) };
    }

    /// <summary>Mô-đun phòng của một dải: mã U, chiều sâu ép (0 = tự do), đồ đạc đặt trong đó.</summary>
    public class PgMod
    {
        public string U;
        public double Depth;
        public List<PgFurn> Furn = new List<PgFurn>();
        public PgMod(string u) { U = u; }
        public PgMod Clone() => new PgMod(U) { Depth = Depth, Furn = Furn.Select(f => f.Clone()).ToList() };
    }
}
