/*
 * Holds the floor-plan model: rooms as polygons, doors and windows as wall segments, furniture
 * items as oriented rectangles, plus text helpers, options and a label-placement board. Room kinds
 * and item types come from DnText keyword matching on accent-stripped names. DnFloor.DropOverlaps
 * and then DnFloor.Link prepare a floor: Link numbers and normalises the rooms, works out which
 * rooms each door joins, assigns and re-orients each item, and splits kitchen cabinets into sink
 * and stove items. DnOpt serialises settings to a semicolon-separated key=value string and back.
 * DnBoard keeps the axis-aligned boxes already taken on a drawing, so later labels can pick the
 * first candidate position that overlaps nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    /// <summary>
    /// Room polygon with a kind code from DnText.RoomKind; X0..Y1 is the bounding box and is only
    /// valid after Fix.
    /// </summary>
    public class DnRoom
    {
        public int    Id;
        public string Name = "";
        public string Kind = "KHAC";
        public List<DnPt> Poly = new List<DnPt>();
        public double X0, Y0, X1, Y1;
        public double[] LabelBox;

        /// <summary>
        /// Divides the absolute polygon area by 1e6, which turns mm² into m² when coordinates are
        /// millimetres.
        /// </summary>
        public double Area { get { return Math.Abs(DnGeo.Area(Poly)) / 1e6; } }

        /// <summary>
        /// Must run after Poly changes; Contains depends on the box it recomputes.
        /// </summary>
        public void Fix()
        {
            Poly = DnGeo.Ccw(Poly);
            DnGeo.Box(Poly, out X0, out Y0, out X1, out Y1);
        }
        public bool Contains(DnPt p)
        {
            // The cheap bounding-box test, with 1 unit of slack, runs before the polygon test and
            // short-circuits it.
            return p.X >= X0 - 1 && p.X <= X1 + 1 && p.Y >= Y0 - 1 && p.Y <= Y1 + 1 && DnGeo.Inside(Poly, p);
        }
        public DnPt Center { get { return DnGeo.Interior(Poly); } }
        /// <summary>
        /// Outdoor kinds are a subset of the wet kinds.
        /// </summary>
        public bool Wet { get { return Kind == "WC" || Kind == "BEP" || Kind == "GIAT" || Kind == "BAL" || Kind == "STHUONG" || Kind == "SAN"; } }
        public bool Outdoor { get { return Kind == "BAL" || Kind == "STHUONG" || Kind == "SAN"; } }
        public bool Circulation { get { return Kind == "HALL" || Kind == "SHC" || Kind == "KHACH" || Kind == "THANG"; } }
        public override string ToString() { return Name + "[" + Kind + "]"; }
    }

    /// <summary>
    /// Opening from A to B; RoomP is the room on the +Nw side and RoomN the one on the opposite
    /// side, both filled by DnFloor.Link.
    /// </summary>
    public class DnDoor
    {
        public DnPt A, B;
        public DnPt N;
        public double T = 200;
        public bool Window;
        public bool Main;
        public int Hinge = -1;
        public string Name = "";
        public int RoomP = -1, RoomN = -1;

        public DnPt Mid { get { return (A + B) * 0.5; } }
        public double W { get { return A.Dist(B); } }
        /// <summary>
        /// Unit perpendicular of A→B; it fixes which side counts as RoomP.
        /// </summary>
        public DnPt Nw { get { return (B - A).Unit.Perp; } }
        /// <summary>
        /// A room that is on neither side gets RoomP back, and SideOf gives it -1.
        /// </summary>
        public int Other(int room) { return room == RoomP ? RoomN : RoomP; }
        public int SideOf(int room) { return room == RoomP ? 1 : -1; }
    }

    /// <summary>
    /// Oriented rectangle centred at C; Back is the unit direction toward the wall it stands
    /// against, W runs along that wall and D away from it.
    /// </summary>
    public class DnItem
    {
        public string Type = "";
        public string Name = "";
        public DnPt C;
        public DnPt Back = new DnPt(0, 1);
        public double W = 600, D = 600;
        public int Room = -1;
        public int Side = 1;
        /// <summary>
        /// Midpoint of the back edge, e.g. C=(0,0), Back=(0,1), D=600 gives (0,300).
        /// </summary>
        public DnPt Wall { get { return C + Back * (D / 2); } }
        /// <summary>
        /// Back rotated a quarter turn clockwise, i.e. the direction along the back wall.
        /// </summary>
        public DnPt Along { get { return new DnPt(Back.Y, -Back.X); } }
    }

    public class DnFloor
    {
        public int    Index;
        public double Elev;
        public string Name = "";
        public double H = 3300;
        public List<DnRoom> Rooms = new List<DnRoom>();
        public List<DnDoor> Doors = new List<DnDoor>();
        public List<DnItem> Items = new List<DnItem>();
        public List<string> Notes = new List<string>();
        public double X0, Y0, X1, Y1;
        /// <summary>
        /// Offset used by Local and World, which are exact inverses of each other.
        /// </summary>
        public double Ox, Oy;

        public string Code { get { return DnText.FloorCode(Name); } }

        /// <summary>
        /// Drops a room when at least 60% of it lies inside a room more than 1.5 times larger.
        /// </summary>
        public void DropOverlaps()
        {
            // Fix first so every bounding box used for sampling and for Contains is current.
            foreach (DnRoom r in Rooms) r.Fix();
            HashSet<DnRoom> drop = new HashSet<DnRoom>();
            // Smaller rooms are tested first, and rooms already dropped are never used as the
            // container.
            foreach (DnRoom s in Rooms.OrderBy(r => r.Area))
            foreach (DnRoom l in Rooms.Where(r => r != s && r.Area > s.Area * 1.5 && !drop.Contains(r)))
            {
                int n = 0, inL = 0;
                for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                {
                    // Samples the centres of a 6×6 grid over the small room's box; only samples
                    // inside the small room itself are counted.
                    DnPt p = new DnPt(s.X0 + (s.X1 - s.X0) * (i + 0.5) / 6, s.Y0 + (s.Y1 - s.Y0) * (j + 0.5) / 6);
                    if (s.Contains(p)) { n++; if (l.Contains(p)) inL++; }
                }
                // Example: 20 samples in s, 12 of them also in l gives 12 ≥ 0.6×20, so s is
                // dropped; n > 0 skips degenerate rooms.
                if (n > 0 && inL >= 0.6 * n)
                {
                    drop.Add(s);
                    Notes.Add("Phòng \"" + s.Name + "\" nằm chồng lên \"" + l.Name + "\" — bỏ qua (sửa bố trí kiến trúc).");
                    break;
                }
            }
            // Removal waits until the loops end so the list being enumerated never changes.
            Rooms.RemoveAll(drop.Contains);
        }
        /// <summary>
        /// Index of the smallest-area room containing p, so a nested room wins over the one around
        /// it; -1 when no room contains p.
        /// </summary>
        public int RoomAt(DnPt p)
        {
            int best = -1;
            double ba = double.MaxValue;
            for (int i = 0; i < Rooms.Count; i++)
                if (Rooms[i].Contains(p) && Rooms[i].Area < ba) { ba = Rooms[i].Area; best = i; }
            return best;
        }
        /// <summary>
        /// Ids equal list positions after this, so it must run again whenever Rooms is reordered or
        /// changes.
        /// </summary>
        public void Link()
        {
            for (int i = 0; i < Rooms.Count; i++) { Rooms[i].Id = i; Rooms[i].Fix(); }
            foreach (DnDoor d in Doors)
            {
                DnPt w = d.Nw;
                // Probe distance beyond each face; with the default T=200 it is 250.
                double o = d.T / 2 + 150;
                d.RoomP = RoomAt(d.Mid + w * o);
                d.RoomN = RoomAt(d.Mid - w * o);
                // Both probes in one room means the opening does not separate two rooms, so only
                // RoomP is kept.
                if (d.RoomP == d.RoomN) d.RoomN = -1;
                // Main holds for a door (not a window) that has no room on one side or that joins
                // an outdoor room to an indoor one.
                d.Main = !d.Window && (d.RoomP < 0 || d.RoomN < 0 ||
                         ((d.RoomP >= 0 && Rooms[d.RoomP].Outdoor) != (d.RoomN >= 0 && Rooms[d.RoomN].Outdoor)));
            }
            foreach (DnItem item in Items)
            {
                item.Room = RoomFor(item);
                if (item.Room < 0) continue;
                List<DnPt> P = Rooms[item.Room].Poly;
                // dw measures the back edge midpoint to the room boundary and df the front edge
                // midpoint to the boundary.
                double dw = DnGeo.DistB(P, item.Wall);
                double df = DnGeo.DistB(P, item.C - item.Back * (item.D / 2));
                // Back within 250 of the boundary: orientation is accepted as given.
                if (dw <= 250) continue;
                // Front at least 50 closer to a wall than the back means the item is facing the
                // wrong way, so Back is reversed.
                if (df + 50 < dw) { item.Back = -item.Back; continue; }
                DnPt q; int e; double t;
                double dist = DnGeo.Near(P, item.C, out q, out e, out t);
                // Otherwise the item snaps to its nearest edge, provided that edge is no farther
                // than its larger dimension.
                if (e < 0 || dist > Math.Max(item.W, item.D)) continue;
                DnPt back = -DnGeo.Inward(P, e);
                // |dot| below 0.5 means the new back is more than 60° from the old one, so W and D
                // swap to keep the footprint on the ground.
                if (Math.Abs(DnPt.Dot(back, item.Back)) < 0.5) { double s = item.W; item.W = item.D; item.D = s; }
                item.Back = back;
            }
            KitchenParts();
        }
        /// <summary>
        /// Picks among rooms that contain the item centre the one holding most of its four corners,
        /// each pulled 60 toward the centre so corners on a wall still count; ties go to the
        /// smaller room.
        /// </summary>
        private int RoomFor(DnItem it)
        {
            DnPt across = it.Along, along = it.Back;
            int best = -1, bestIn = -1;
            double ba = double.MaxValue;
            DnPt[] corners = { it.C + across * (it.W / 2) + along * (it.D / 2),
                               it.C - across * (it.W / 2) + along * (it.D / 2),
                               it.C + across * (it.W / 2) - along * (it.D / 2),
                               it.C - across * (it.W / 2) - along * (it.D / 2) };
            for (int i = 0; i < Rooms.Count; i++)
            {
                if (!Rooms[i].Contains(it.C)) continue;
                int inside = corners.Count(p => Rooms[i].Contains(p - (p - it.C).Unit * 60));
                if (inside > bestIn || (inside == bestIn && Rooms[i].Area < ba)) { bestIn = inside; ba = Rooms[i].Area; best = i; }
            }
            return best;
        }
        /// <summary>
        /// Replaces each kitchen cabinet with a sink and a stove, unless its room already has
        /// either.
        /// </summary>
        private void KitchenParts()
        {
            // ToList takes a snapshot because Items grows inside the loop; names with "DAO" sort
            // last so wall runs are handled before islands.
            foreach (DnItem it in Items.Where(x => x.Type == "TUBEP" && x.Room >= 0).OrderBy(x => DnText.Plain(x.Name).Contains("DAO") ? 1 : 0).ToList())
            {
                // Items added for an earlier cabinet are seen here, so a room gets only one
                // sink/stove pair.
                if (Items.Any(x => x.Room == it.Room && (x.Type == "CHAU_RUA" || x.Type == "BEP"))) continue;
                bool chuL = DnText.Plain(it.Name).Contains("CHU L");
                // Counter depth is capped at 650.
                double d = Math.Min(650, it.D);
                DnPt across = it.Along * (chuL ? it.Side : 1), wall = it.Wall;
                if (!chuL)
                {
                    // Straight run: sink and stove sit 0.2·W either side of the wall midpoint,
                    // e.g. W=3000 puts them 600 left and right, each pulled d/2 off the wall.
                    Items.Add(new DnItem { Type = "CHAU_RUA", Name = it.Name + " (chậu)", C = wall - across * (0.20 * it.W) - it.Back * (d / 2), Back = it.Back, W = 800, D = d, Room = it.Room });
                    Items.Add(new DnItem { Type = "BEP",      Name = it.Name + " (bếp)", C = wall + across * (0.20 * it.W) - it.Back * (d / 2), Back = it.Back, W = 700, D = d, Room = it.Room });
                }
                else
                {
                    // L-shaped run: across is flipped by Side; the sink sits d/2 from the wall
                    // midpoint, and the stove goes to the end of the run and turns to face along
                    // it (Back = across).
                    Items.Add(new DnItem { Type = "CHAU_RUA", Name = it.Name + " (chậu)", C = wall - across * (d / 2) - it.Back * (d / 2), Back = it.Back, W = 800, D = d, Room = it.Room });
                    Items.Add(new DnItem { Type = "BEP",      Name = it.Name + " (bếp)", C = wall + across * (it.W / 2 - d / 2) - it.Back * (it.D / 2), Back = across, W = 700, D = d, Room = it.Room });
                }
            }
        }
        /// <summary>
        /// Windows are excluded, so this gives only the doors into the room.
        /// </summary>
        public IEnumerable<DnDoor> DoorsOf(int room) { return Doors.Where(d => !d.Window && (d.RoomP == room || d.RoomN == room)); }
        public IEnumerable<DnItem> ItemsOf(int room, string type) { return Items.Where(i => i.Room == room && i.Type == type); }

        public DnPt Local(DnPt p) { return new DnPt(p.X - Ox, p.Y - Oy); }
        public DnPt World(DnPt p) { return new DnPt(p.X + Ox, p.Y + Oy); }
    }

    public class DnOpt
    {
        public bool AutoAC = true;
        public bool AutoHeater = true;
        public bool Fan;
        public bool Hood = true;
        public double LightGap = 1500;           // mm
        public int MaxLight = 12;
        public int MaxSocket = 8;
        public int Tank = 2000;
        public double SocketWire = 4;            // mm²
        public int Downlight = 110;              // mm
        public bool AcPlan = true;
        public bool BedSwitch = true;            // mỗi giường một công tắc đèn đầu giường
        public bool SocketPerRoom = true;
        public bool HotWater = true;
        public double Scale = 0;                 // 0 = tự theo kích thước bản vẽ
        public int Phase = 0;

        /// <summary>
        /// Doubles are written with invariant culture so Parse can read them back on any machine
        /// locale.
        /// </summary>
        public string Save()
        {
            return "ac=" + (AutoAC ? 1 : 0) + ";bnl=" + (AutoHeater ? 1 : 0) + ";fan=" + (Fan ? 1 : 0) +
                   ";hood=" + (Hood ? 1 : 0) + ";gap=" + LightGap.ToString(IC) + ";ml=" + MaxLight + ";ms=" + MaxSocket +
                   ";tank=" + Tank + ";hot=" + (HotWater ? 1 : 0) + ";sc=" + Scale.ToString(IC) + ";acp=" + (AcPlan ? 1 : 0) +
                   ";pnsw=" + (BedSwitch ? 1 : 0) + ";ocp=" + (SocketPerRoom ? 1 : 0) + ";ocw=" + SocketWire.ToString(IC) +
                   ";dl=" + Downlight + ";pha=" + Phase;
        }
        /// <summary>
        /// Unknown keys, malformed parts and non-numeric values are skipped, and out-of-range
        /// values keep the default, so an empty or garbled string yields default options.
        /// </summary>
        public static DnOpt Parse(string s)
        {
            DnOpt o = new DnOpt();
            if (string.IsNullOrEmpty(s)) return o;
            foreach (string part in s.Split(';'))
            {
                double v;
                string[] kv = part.Split('=');
                if (kv.Length != 2 || !double.TryParse(kv[1], NumberStyles.Float, IC, out v)) continue;
                switch (kv[0].Trim())
                {
                    case "ac": o.AutoAC = v != 0; break;
                    case "acp": o.AcPlan = v != 0; break;
                    case "pnsw": o.BedSwitch = v != 0; break;
                    case "ocp": o.SocketPerRoom = v != 0; break;
                    // Snaps to 90 or 110: below 100 becomes 90, anything else 110.
                    case "dl": o.Downlight = v < 100 ? 90 : 110; break;
                    // Any value other than 1 or 3 becomes 0.
                    case "pha": o.Phase = v == 1 ? 1 : v == 3 ? 3 : 0; break;
                    // Rounds up to the first entry of DnCalc.Sizes not below v, e.g. 3 becomes the
                    // next listed size at or above 3.
                    case "ocw": if (v >= 1.5 && v <= 10) o.SocketWire = DnCalc.Sizes.First(z => z >= v - 1e-6); break;
                    case "bnl": o.AutoHeater = v != 0; break;
                    case "fan": o.Fan = v != 0; break;
                    case "hood": o.Hood = v != 0; break;
                    case "gap": if (v >= 800 && v <= 4000) o.LightGap = v; break;
                    // Casting to int truncates, e.g. 12.7 gives 12.
                    case "ml": if (v >= 4 && v <= 30) o.MaxLight = (int)v; break;
                    case "ms": if (v >= 2 && v <= 20) o.MaxSocket = (int)v; break;
                    case "tank": if (v >= 300) o.Tank = (int)v; break;
                    case "hot": o.HotWater = v != 0; break;
                    // Out-of-range values become 0, the automatic setting, not the previous value.
                    case "sc": o.Scale = v >= 10 && v <= 1000 ? v : 0; break;
                }
            }
            return o;
        }
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    }

    public static class DnText
    {
        /// <summary>
        /// Normalises a name for keyword matching: e.g. "Phòng ngủ 1" becomes "PHONG NGU 1".
        /// </summary>
        public static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Mapped by hand because đ does not decompose into a base letter plus a mark under
            // FormD.
            s = s.Replace('đ', 'd').Replace('Đ', 'D');
            StringBuilder sb = new StringBuilder();
            foreach (char c in s.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            string t = sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
            StringBuilder o = new StringBuilder();
            bool space = false;
            foreach (char c in t)
            {
                // Runs of non-alphanumeric characters other than '+' collapse to a single space,
                // and leading or trailing separators are dropped.
                if (char.IsLetterOrDigit(c) || c == '+') { if (space && o.Length > 0) o.Append(' '); o.Append(c); space = false; }
                else space = true;
            }
            return o.ToString();
        }
        /// <summary>
        /// Matches only whole words or phrases by padding with spaces, so "PN" matches "PN 2" but
        /// not "PN2".
        /// </summary>
        private static bool Has(string plain, params string[] keys)
        {
            string p = " " + plain + " ";
            foreach (string k in keys) if (p.Contains(" " + k + " ")) return true;
            return false;
        }
        /// <summary>
        /// The first matching rule wins, so order matters: "THANG MAY" gives TM before the THANG
        /// rule runs, and "SAN THUONG" gives STHUONG before "SAN" gives SAN.
        /// </summary>
        public static string RoomKind(string name)
        {
            string u = Plain(name);
            string p = " " + u + " ";
            if (u == "") return "KHAC";
            if (Has(u, "THANG MAY") || p.Contains(" TM ")) return "TM";
            if (Has(u, "GIENG TROI", "THONG TANG", "LO THONG", "THONG")) return "GT";
            if (Has(u, "WC", "VE SINH", "TAM", "TOILET", "VS", "NHA TAM")) return "WC";
            if (Has(u, "NGU", "PN", "MASTER", "BEDROOM")) return "PN";
            if (Has(u, "BEP", "KITCHEN")) return "BEP";
            if (Has(u, "AN", "PHONG AN", "DINING")) return "AN";
            if (Has(u, "KHACH", "LIVING")) return "KHACH";
            if (Has(u, "SINH HOAT", "SHC", "GIA PELRORO")) return "SHC";
            if (Has(u, "THO")) return "THO";
            if (Has(u, "CAU THANG", "THANG", "STAIR")) return "THANG";
            // A name with PHOI but no GIAT counts as outdoor (BAL); any name containing GIAT
            // counts as GIAT.
            if (Has(u, "GIAT", "PHOI", "LAUNDRY")) return u.Contains("PHOI") && !u.Contains("GIAT") ? "BAL" : "GIAT";
            if (Has(u, "KHO", "STORE", "KY THUAT")) return "KHO";
            if (Has(u, "BAN CONG", "LO GIA", "LOGIA", "BALCONY", "HIEN")) return "BAL";
            if (Has(u, "SAN THUONG", "TERRACE", "MAI")) return "STHUONG";
            if (Has(u, "GARA", "DE XE", "XE", "GARAGE")) return "XE";
            if (Has(u, "SAN", "VUON", "YARD")) return "SAN";
            if (Has(u, "SANH", "HANH LANG", "HALL", "LOI DI", "CORRIDOR", "TIEN SANH")) return "HALL";
            if (Has(u, "LAM VIEC", "VAN PHONG", "DOC SACH", "THU VIEN", "OFFICE", "STUDY")) return "PLV";
            return "KHAC";
        }
        /// <summary>
        /// Block-name keywords take priority; the second argument is only a fallback, upper-cased
        /// and cut after its first ':'.
        /// </summary>
        public static string ItemType(string block, string nt)
        {
            string p = Plain(block);
            string t = (nt ?? "").ToUpperInvariant();
            int c = t.IndexOf(':');
            if (c >= 0) t = t.Substring(c + 1);
            // These names return empty first so they cannot fall into the broader TU BEP or BEP
            // rules below.
            if (Has(p, "TU BEP TREN", "VOI XIT", "DAN NONG", "VACH TAM KINH", "LO GIAY", "GIA TREO KHAN", "BEP NUONG", "BEP NUONG XAY", "BEP NUONG THAN")) return "";
            // TU BEP CAO is tested before the plain TU BEP rule, which would also match it.
            if (Has(p, "TU BEP CAO")) return "TUBEP_CAO";
            if (Has(p, "TU BEP", "DAO BEP")) return "TUBEP";
            if (Has(p, "TU LANH")) return "TU_LANH";
            if (Has(p, "HUT MUI", "MAY HUT MUI")) return "HUT_MUI";
            if (Has(p, "MAY RUA BAT")) return "MAY_RUA_BAT";
            if (Has(p, "MAY LOC NUOC")) return "MAY_LOC";
            if (Has(p, "LO NUONG", "LO VI SONG")) return "LO";
            if (Has(p, "BEP NAU", "BEP GAS", "BEP TU", "BEP DIEN")) return "BEP";
            if (Has(p, "CHAU GIAT")) return "CHAU_GIAT";
            if (Has(p, "CHAU RUA")) return "CHAU_RUA";
            if (Has(p, "MAY GIAT")) return "MAY_GIAT";
            if (Has(p, "BINH NONG LANH", "MAY NUOC NONG")) return "BNL";
            if (Has(p, "DIEU HOA")) return "DIEUHOA";
            if (Has(p, "BON CAU", "XI XOM", "XI BET")) return "BON_CAU";
            if (Has(p, "LAVABO")) return "LAVABO";
            if (Has(p, "BON TAM")) return "BON_TAM";
            if (Has(p, "VACH TAM DUNG", "SEN TAM", "CABIN")) return "SEN";
            if (Has(p, "TIEU NAM", "BON TIEU")) return "TIEU";
            if (Has(p, "PHEU THU")) return "PHEU";
            if (Has(p, "TAB DAU GIUONG")) return "TAB";
            if (Has(p, "GIUONG")) return "GIUONG";
            if (Has(p, "BAN HOC", "BAN LAM VIEC", "BAN TRANG DIEM", "CUM BAN LAM VIEC")) return "BANHOC";
            if (Has(p, "KE TIVI", "VACH TIVI", "TIVI", "KE TIVI TREO")) return "TV";
            if (Has(p, "SOFA")) return "SOFA";
            if (Has(p, "BAN AN")) return "BANAN";
            if (Has(p, "BAN THO", "AN GIAN")) return "BAN_THO";
            switch (t)
            {
                case "BON_CAU": case "BON_TAM": case "TU_LANH": case "LAVABO": case "BEP":
                case "CHAU_RUA": case "MAY_GIAT": case "TUBEP": case "CHAU_GIAT": return t;
                case "KHUTAM": case "SEN": return "SEN";
                case "GIUONG": case "GIUONG_DOI": case "GIUONG_DON": return "GIUONG";
                case "TAB": return "TAB";
                case "BANHOC": case "BAN_TD": return "BANHOC";
                case "VACHTV": case "KETV": return "TV";
                case "SOFA_L": case "SOFA_U": case "SOFA": return "SOFA";
                case "BAN_AN": case "BANAN": return "BANAN";
            }
            return "";
        }
        /// <summary>
        /// Uses plain substrings, not whole words, and the first digit run, e.g. "Tầng 2" → "TANG
        /// 2" → "T2", "Tầng lửng 1" → "L1".
        /// </summary>
        public static string FloorCode(string name)
        {
            string p = Plain(name);
            Match m = Regex.Match(p, @"\d+");
            if (p.Contains("TUM")) return "TUM";
            if (p.Contains("MAI")) return "M";
            if (p.Contains("TRET")) return "T1";
            if (p.Contains("LUNG")) return "L" + (m.Success ? m.Value : "");
            if (p.Contains("HAM")) return "H" + (m.Success ? m.Value : "");
            if (m.Success) return "T" + m.Value;
            // Otherwise at most the first four characters, trimmed.
            return p.Length <= 4 ? p : p.Substring(0, 4).Trim();
        }
    }

    /// <summary>
    /// Axis-aligned boxes (x0,y0,x1,y1) already occupied on a drawing; labels are placed only where
    /// no box overlaps.
    /// </summary>
    public class DnBoard
    {
        private readonly List<double[]> rs = new List<double[]>();  // x0,y0,x1,y1
        /// <summary>
        /// Corners are ordered so callers may pass them in any order.
        /// </summary>
        public void Add(double x0, double y0, double x1, double y1) { rs.Add(new[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) }); }
        public void AddAt(DnPt c, double r) { Add(c.X - r, c.Y - r, c.X + r, c.Y + r); }
        /// <summary>
        /// Adds the bounding box of a rectangle rotated to direction u, with half-extent hw along u
        /// and hd across it.
        /// </summary>
        public void AddRect(DnPt c, DnPt u, double hw, double hd)
        {
            DnPt w = u.Perp;
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (int a in new[] { -1, 1 }) foreach (int b in new[] { -1, 1 })
            {
                DnPt q = c + u * (a * hw) + w * (b * hd);
                x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y);
            }
            Add(x0, y0, x1, y1);
        }
        public bool Free(double[] b)
        {
            foreach (double[] r in rs)
                if (b[0] < r[2] && b[2] > r[0] && b[1] < r[3] && b[3] > r[1]) return false;
            return true;
        }
        /// <summary>
        /// Estimates text as 0.6·h per character (at least one) and ±0.7·h across; al 1 centres on
        /// p, 0 starts at p, other values end at p; e.g. "ABC", h=100, al=1, rot=0 gives x −90..90,
        /// y −70..70 around p.
        /// </summary>
        public static double[] TextBox(string s, DnPt p, double h, int al, double rot)
        {
            double w = Math.Max(1, s.Length) * h * 0.6, o = h * 0.7;
            double lo = al == 1 ? -w / 2 : (al == 0 ? 0 : -w), hi = lo + w;
            DnPt u = DnPt.Dir(rot), w2 = u.Perp;
            double x0 = double.MaxValue, y0 = x0, x1 = double.MinValue, y1 = x1;
            foreach (double l in new[] { lo, hi }) foreach (double d in new[] { -o, o })
            {
                DnPt q = p + u * l + w2 * d;
                x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y);
            }
            return new[] { x0, y0, x1, y1 };
        }
        /// <summary>
        /// Reserves and returns the index of the first candidate whose box is free; -1 leaves the
        /// board unchanged.
        /// </summary>
        public int Place(string s, double h, IList<Tuple<DnPt, int, double>> cands)
        {
            for (int i = 0; i < cands.Count; i++)
            {
                double[] b = TextBox(s, cands[i].Item1, h, cands[i].Item2, cands[i].Item3);
                if (Free(b)) { rs.Add(b); return i; }
            }
            return -1;
        }
        /// <summary>
        /// Reserves the box without checking, for text that must go at a fixed spot.
        /// </summary>
        public void Take(string s, DnPt p, double h, int al, double rot) { rs.Add(TextBox(s, p, h, al, rot)); }
        /// <summary>
        /// For each distance, eight candidates: right and left at d, above and below at 0.8·d, then
        /// four diagonals; alignment points away from a so text grows outward.
        /// </summary>
        public static List<Tuple<DnPt, int, double>> Around(DnPt a, double h, params double[] ds)
        {
            List<Tuple<DnPt, int, double>> c = new List<Tuple<DnPt, int, double>>();
            foreach (double d in ds)
            {
                c.Add(Tuple.Create(a + new DnPt(d, 0), 0, 0.0));
                c.Add(Tuple.Create(a + new DnPt(-d, 0), 2, 0.0));
                c.Add(Tuple.Create(a + new DnPt(0, d * 0.8), 1, 0.0));
                c.Add(Tuple.Create(a + new DnPt(0, -d * 0.8), 1, 0.0));
                c.Add(Tuple.Create(a + new DnPt(d * 0.8, d * 0.8), 0, 0.0));
                c.Add(Tuple.Create(a + new DnPt(-d * 0.8, d * 0.8), 2, 0.0));
                c.Add(Tuple.Create(a + new DnPt(d * 0.8, -d * 0.8), 0, 0.0));
                c.Add(Tuple.Create(a + new DnPt(-d * 0.8, -d * 0.8), 2, 0.0));
            }
            return c;
        }
        /// <summary>
        /// Candidates along segment a–b, offset by off on either side, starting at the midpoint and
        /// moving out to 0.15 and 0.85.
        /// </summary>
        public static List<Tuple<DnPt, int, double>> Along(DnPt a, DnPt b, double off)
        {
            List<Tuple<DnPt, int, double>> c = new List<Tuple<DnPt, int, double>>();
            DnPt u = (b - a).Unit;
            double th = u.Ang;
            // Folds the angle into (−π/2, π/2] so labels along a segment are never upside down.
            if (th > Math.PI / 2 + 1e-6) th -= Math.PI; else if (th < -Math.PI / 2 + 1e-6) th += Math.PI;
            DnPt w = DnPt.Dir(th + Math.PI / 2);
            foreach (double t in new[] { 0.5, 0.3, 0.7, 0.15, 0.85 })
                foreach (int s in new[] { 1, -1 })
                    c.Add(Tuple.Create(a + (b - a) * t + w * (s * off), 1, th));
            return c;
        }
    }
}
