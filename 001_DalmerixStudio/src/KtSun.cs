using System;
using System.Linq;

namespace Dalmerix.Studio;

// ============================================================
// MẶT TRỜI THEO THỜI GIAN
// ------------------------------------------------------------
// Bật chế độ THEO THỜI GIAN cho ánh sáng mặt trời trong khung 3D:
// người dùng chọn ngày/giờ + vị trí → suy ra phương vị/độ cao mặt trời
// rồi đặt thẳng vào Gfx3D.SunAz/SunAlt.
//
// Công thức: NOAA, Jean Meeus, "Astronomical Algorithms" — kinh độ trung bình,
// dị thường trung bình, độ nghiêng hoàng đạo, đẳng thức thời gian, góc giờ.
// ============================================================
public static class KtSun
{
    public const string Key = "rdNang";

    private static readonly System.Globalization.CultureInfo IC =
        System.Globalization.CultureInfo.InvariantCulture;

    // ------------------------------------------------------------
    // ĐỌC NGÀY/GIỜ
    // Ngày dạng "d/m", "d/m/y", "d-m-y" hoặc "d.m.y"; năm 2 chữ số → 20yy.
    // ------------------------------------------------------------
    public static bool ParseDate(string s, out int d, out int m, out int y)
    {
        d = m = 0; y = 2026;
        var p = (s ?? "").Trim().Split(new[] { '/', '-', '.' });
        if (p.Length < 2 || !int.TryParse(p[0], out d) || !int.TryParse(p[1], out m)) return false;
        // Two-digit years mean 20yy, so "5/3/26" becomes 2026; a year left out stays 2026.
        if (p.Length > 2) { if (!int.TryParse(p[2], out y)) return false; if (y < 100) y += 2000; }
        if (m < 1 || m > 12 || y < 1900 || y > 2200) return false;
        // Checks the day against the real month length, so 29/2 is accepted only in leap years.
        return d >= 1 && d <= DateTime.DaysInMonth(y, m);
    }

    // giờ kiểu "14:30" hoặc "14h30" hoặc "14g30" hoặc số giờ thập phân
    public static bool ParseTime(string s, out double h)
    {
        h = 0;
        // "h" and "g" both become ":", so "14h30", "14g30" and "14:30" parse the same way; "14h"
        // becomes "14".
        s = (s ?? "").Trim().ToLowerInvariant().Replace("h", ":").Replace("g", ":");
        // "14:" → bỏ dấu ":" ở cuối
        if (s.EndsWith(":")) s = s.TrimEnd(':');
        var p = s.Split(':');
        if (!double.TryParse(p[0], System.Globalization.NumberStyles.Float, IC, out double hh)) return false;
        double mm = 0;
        if (p.Length > 1 && p[1].Length > 0 && !double.TryParse(p[1], System.Globalization.NumberStyles.Float, IC, out mm)) return false;
        h = hh + mm / 60.0;
        // Rejects minutes outside 0–60 even when the total hour is valid, for example "10:75".
        return h >= 0 && h < 24 && mm >= 0 && mm < 60;
    }

    // ------------------------------------------------------------
    // CÀI ĐẶT (lưu dạng "K" hoặc "G;vĩ độ;kinh độ;múi giờ;ngày;giờ;nơi")
    // ------------------------------------------------------------
    public sealed class Settings
    {
        public bool ByTime = false;
        public double Lat = 21.0285;   // Hà Nội mặc định
        public double Lon = 105.8542;
        public double Tz = 7;          // múi giờ (GMT+7)
        public int Day = 21, Month = 3, Year = 2026;
        public double Hour = 15;       // giờ thập phân 0–24
        public string Place = "Hà Nội";

        public string Encode()
        {
            if (!ByTime) return "K";
            return "G;" + Lat.ToString("0.#####", IC) + ";"
                + Lon.ToString("0.#####", IC) + ";"
                + Tz.ToString("0.##", IC) + ";"
                + Day + "/" + Month + "/" + Year + ";"
                + HourText + ";"
                + (Place ?? "").Replace("|", "/").Replace(";", ",");
        }

        public static Settings Decode(string s)
        {
            var st = new Settings();
            // Anything that is not in time mode, including "K", empty or damaged text, gives the
            // default settings with time mode off.
            if (string.IsNullOrWhiteSpace(s) || !s.StartsWith("G;")) return st;
            var p = s.Split(';');
            // Each field is checked for range on its own; a bad or missing field keeps the Hà Nội
            // default instead of rejecting the whole entry.
            if (p.Length > 1 && double.TryParse(p[1], System.Globalization.NumberStyles.Float, IC, out double x) && Math.Abs(x) <= 90) st.Lat = x;
            if (p.Length > 2 && double.TryParse(p[2], System.Globalization.NumberStyles.Float, IC, out x) && Math.Abs(x) <= 180) st.Lon = x;
            if (p.Length > 3 && double.TryParse(p[3], System.Globalization.NumberStyles.Float, IC, out x) && Math.Abs(x) <= 14) st.Tz = x;
            if (p.Length > 4 && ParseDate(p[4], out int d, out int m, out int yy)) { st.Day = d; st.Month = m; st.Year = yy; }
            if (p.Length > 5 && ParseTime(p[5], out x)) st.Hour = x;
            if (p.Length > 6) st.Place = p[6];
            st.ByTime = true;
            return st;
        }

        // "15:30" giờ/phút
        public string HourText { get { int m = (int)Math.Round(Hour * 60); return (m / 60 % 24).ToString("00") + ":" + (m % 60).ToString("00"); } }
        public string DateText { get { return Day.ToString("00") + "/" + Month.ToString("00") + "/" + Year; } }

        public string Describe()
        {
            if (!ByTime)
                return "theo khung 3D (phương vị " + Gfx3D.SunAz.ToString("0", IC) + "°, cao " + Gfx3D.SunAlt.ToString("0", IC) + "°)";
            return HourText + " ngày " + DateText + ", " + (string.IsNullOrEmpty(Place) ? "" : Place + " ")
                 + "(" + Math.Abs(Lat).ToString("0.00", IC) + "° " + (Lat >= 0 ? "N" : "S") + ", "
                 + Math.Abs(Lon).ToString("0.00", IC) + "° " + (Lon >= 0 ? "E" : "W") + ")";
        }
    }

    public static Settings Load(ACadSharp.CadDocument doc)
    {
        try
        {
            // A project that cannot be read falls back to the defaults instead of throwing.
            if (doc != null && KcCad.Load(doc, null).S.TryGetValue(Key, out string s)) return Settings.Decode(s);
        }
        catch { }
        return new Settings();
    }

    public static void Save(CadEditor ed, Settings st)
    {
        var proj = KcCad.Open(ed);
        proj.S[Key] = st.Encode();
        KcCad.Save(ed, proj);
    }

    // Hướng Bắc của bản vẽ (độ) — đọc từ khóa nlHuongBac của dự án.
    // Không có thì mặc định 90 (hướng lên).
    public static double North(ACadSharp.CadDocument doc)
    {
        double v = 90;
        try
        {
            if (doc != null && KcCad.Load(doc, null).S.TryGetValue("nlHuongBac", out string s))
                double.TryParse(s, System.Globalization.NumberStyles.Float, IC, out v);
        }
        catch { }
        return v;
    }

    // ------------------------------------------------------------
    // VỊ TRÍ MẶT TRỜI (Meeus/NOAA)
    // ------------------------------------------------------------
    // Trả về (độ cao °, phương vị °, xích vĩ °, đẳng thức thời gian phút).
    // Phương vị theo la bàn: 0=Bắc, 90=Đông.
    public static void Position(double lat, double lon, double tz, int year, int month, int day, double hour,
                                out double alt, out double az, out double decl, out double eot)
    {
        double hUtc = hour - tz;                     // giờ địa phương → UT
        // số ngày Julian tính từ J2000.0
        int Y = year, M = month;
        // January and February count as months 13 and 14 of the year before, so the leap day falls
        // at the end of the counted year.
        if (M <= 2) { Y -= 1; M += 12; }
        // Gregorian calendar correction; dates before the 1582 reform would not be handled
        // correctly.
        int A = Y / 100, B = 2 - A + A / 4;
        // Days from J2000.0, with the UT fraction of the day added, so T below is in Julian
        // centuries.
        double jd = Math.Floor(365.25 * (Y + 4716)) + Math.Floor(30.6001 * (M + 1)) + day + B - 1524.5 + hUtc / 24.0 - 2451545.0;
        double T = jd / 36525.0;
        double L0 = Mod(280.46646 + T * (36000.76983 + T * 0.0003032), 360);       // kinh độ trung bình
        double M0 = 357.52911 + T * (35999.05029 - 0.0001537 * T);                 // dị thường trung bình
        double e = 0.016708634 - T * (0.000042037 + 0.0000001267 * T);             // độ lệch tâm
        double mr = M0 * Math.PI / 180.0;
        double C = Math.Sin(mr) * (1.914602 - T * (0.004817 + 0.000014 * T))
                 + Math.Sin(2 * mr) * (0.019993 - 0.000101 * T)
                 + Math.Sin(3 * mr) * 0.000289;                                    // phương trình tâm
        double om = (125.04 - 1934.136 * T) * Math.PI / 180.0;
        double lam = (L0 + C - 0.00569 - 0.00478 * Math.Sin(om)) * Math.PI / 180.0; // kinh độ biểu kiến
        double eps = (23 + (26 + (21.448 - T * (46.815 + T * (0.00059 - T * 0.001813))) / 60.0) / 60.0
                      + 0.00256 * Math.Cos(om)) * Math.PI / 180.0;                  // độ nghiêng
        double delta = Math.Asin(Math.Sin(eps) * Math.Sin(lam));                   // xích vĩ
        decl = delta * 180.0 / Math.PI;
        // đẳng thức thời gian (phút)
        double y = Math.Tan(eps / 2); y *= y;
        double l0r = L0 * Math.PI / 180.0;
        eot = 229.1831180523293 * (y * Math.Sin(2 * l0r) - 2 * e * Math.Sin(mr)
              + 4 * e * y * Math.Sin(mr) * Math.Cos(2 * l0r)
              - 0.5 * y * y * Math.Sin(4 * l0r) - 1.25 * e * e * Math.Sin(2 * mr));
        // góc giờ
        double ha = Mod(hour * 60 + eot + 4 * lon - 60 * tz, 1440) / 4 - 180;       // độ
        double haR = ha * Math.PI / 180.0, latR = lat * Math.PI / 180.0;
        // Rounding can push the sine just past ±1, and Acos would then return NaN, so it is
        // clamped.
        double sinAlt = Math.Max(-1, Math.Min(1, Math.Sin(latR) * Math.Sin(delta) + Math.Cos(latR) * Math.Cos(delta) * Math.Cos(haR)));
        double zen = Math.Acos(sinAlt);
        alt = 90 - zen * 180.0 / Math.PI;
        double den = Math.Cos(latR) * Math.Sin(zen);
        // At the zenith, nadir or a pole the azimuth formula divides by zero, so the bearing falls
        // back to due south (180) after local noon and due north (0) before it.
        if (Math.Abs(den) < 1e-9) az = ha > 0 ? 180 : 0;
        else
        {
            // Same clamp as above, so that Acos never returns NaN.
            double cosAz = Math.Max(-1, Math.Min(1, (Math.Sin(latR) * sinAlt - Math.Sin(delta)) / den));
            double cand = Math.Acos(cosAz) * 180.0 / Math.PI;
            // Acos gives only 0–180, so the sign of the hour angle picks the half: a positive
            // angle (afternoon) puts the sun west of south, a negative one east. Example: cand 30
            // with ha < 0 gives Mod(510, 360) = 150, south-east.
            az = ha > 0 ? Mod(cand + 180, 360) : Mod(540 - cand, 360);
        }
    }

    private static double Mod(double a, double m) { double r = a % m; return r < 0 ? r + m : r; }

    // ------------------------------------------------------------
    // ĐỔI PHƯƠNG VỊ LA BÀN → HƯỚNG ÁNH SÁNG TRONG BẢN VẼ
    // ------------------------------------------------------------
    // Phương vị la bàn (0=Bắc, 90=Đông) → phương vị trong hệ trục bản vẽ (độ).
    public static double ModelAz(double bearing, double north)
    {
        // Turns a compass bearing into a drawing angle measured like Vec's maz. Example: north 90
        // and bearing 90 (east) gives 90. Rotating the north reference by some amount rotates
        // every sun direction by the same amount in the other direction.
        return Mod(90.0 - north + bearing, 360.0);
    }

    // Nếu đang bật chế độ theo giờ thì trả về hướng [sx,sy,sz] và độ cao (độ).
    // Ngược lại trả về null → giữ hướng của khung 3D, độ cao = Gfx3D.SunAlt.
    public static double[] Dir(ACadSharp.CadDocument doc, out double alt, out string desc)
    {
        var st = Load(doc);
        desc = st.Describe();
        // Time mode is off, so there is no computed vector; callers keep the view's own direction.
        if (!st.ByTime) { alt = Gfx3D.SunAlt; return null; }
        Position(st.Lat, st.Lon, st.Tz, st.Year, st.Month, st.Day, st.Hour, out alt, out double az, out _, out _);
        return Vec(ModelAz(az, North(doc)), alt);
    }

    // Vectơ đơn vị từ phương vị bản vẽ maz và độ cao alt (độ):
    // (sin maz·cos alt, cos maz·cos alt, sin alt).
    public static double[] Vec(double maz, double alt)
    {
        double a = maz * Math.PI / 180, h = alt * Math.PI / 180;
        return new[] { Math.Sin(a) * Math.Cos(h), Math.Cos(a) * Math.Cos(h), Math.Sin(h) };
    }

    public static void ApplyToView(ACadSharp.CadDocument doc)
    {
        var st = Load(doc);
        if (!st.ByTime) return;
        Position(st.Lat, st.Lon, st.Tz, st.Year, st.Month, st.Day, st.Hour, out double alt, out double az, out _, out _);
        // Below 2° the sun is too low or has set, so the view keeps its previous sun instead of
        // lighting from the horizon.
        if (alt < 2) return;   // mặt trời quá thấp hoặc đã lặn → giữ nguyên khung 3D
        Gfx3D.SunAz = ModelAz(az, North(doc));
        // Capped below 90, probably because a sun straight overhead leaves the azimuth with no
        // meaning.
        Gfx3D.SunAlt = Math.Min(89.5, alt);
    }

    // ------------------------------------------------------------
    // DANH SÁCH THÀNH PHỐ (tên, vĩ độ, kinh độ)
    // ------------------------------------------------------------
    public static readonly System.Tuple<string, double, double>[] Cities = new[]
    {
        Tuple.Create("Hà Nội", 21.0285, 105.8542),
        Tuple.Create("Hải Phòng", 20.8449, 106.6881),
        Tuple.Create("Vinh", 18.6796, 105.6813),
        Tuple.Create("Huế", 16.4637, 107.5909),
        Tuple.Create("Đà Nẵng", 16.0544, 108.2022),
        Tuple.Create("Quy Nhơn", 13.7765, 109.2237),
        Tuple.Create("Nha Trang", 12.2388, 109.1967),
        Tuple.Create("Đà Lạt", 11.9404, 108.4583),
        Tuple.Create("TP. Hồ Chí Minh", 10.7769, 106.7009),
        Tuple.Create("Cần Thơ", 10.0452, 105.7469)
    };

    // Tìm thành phố theo tiền tố tên đã chuẩn hóa (bỏ dấu chấm, khoảng trắng);
    // "HCM"/"SAIGON"/"TPHCM" → TP. Hồ Chí Minh.
    public static System.Tuple<string, double, double> City(string s)
    {
        string k = KtDoors.Norm(s ?? "").Replace(".", "").Replace(" ", "");
        if (k.Length == 0) return null;
        // These aliases select the only entry whose name starts with "TP".
        if (k == "HCM" || k == "SAIGON" || k == "TPHCM") return Cities.First(c => c.Item1.StartsWith("TP"));
        // Prefix match in list order, so a short key returns the first city that fits.
        return Cities.FirstOrDefault(c => KtDoors.Norm(c.Item1).Replace(".", "").Replace(" ", "").StartsWith(k));
    }
}
