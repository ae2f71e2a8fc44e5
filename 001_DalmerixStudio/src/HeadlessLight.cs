/*
 * Runs a headless self-test of the sun, lamp and rendering features and returns the number of
 * failed checks, writing one pass or fail line per check to a log. Run saves the global 3D state,
 * two UI memory entries and the user style file path, then calls Sun, Lamps, Room and, when the
 * drawing file exists, Dwg, which ends by calling Style. Its finally block restores everything it
 * saved. Sun and Lamps compare formulas against known astronomy and photometry values. Room
 * renders small triangle scenes built with Sc, and Dwg and Style drive commands on copies of a
 * drawing through an EditController. The pixel helpers read KtRayRender.LastPixels, so each one
 * must run after the render it measures and before the next render.
 */
namespace Dalmerix.Studio;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

internal static class HeadlessLight {
  /// <summary>
  /// Numbers typed as command input, such as "1500.5,200", are formatted with the invariant culture
  /// so the decimal mark is always a point whatever the machine's culture.
  /// </summary>
  static readonly CultureInfo IC = CultureInfo.InvariantCulture;
  /// <summary>
  /// The default format keeps at most three decimals and drops trailing zeros, so 2.5 gives "2.5"
  /// and 1/3 gives "0.333".
  /// </summary>
  static string F(double v, string f = "0.###") => v.ToString(f, IC);

  /// Đèn + mặt trời trên phòng thử và bản vẽ dự án; trả về số mục sai.
  public static int Run(string dir, string dwg, System.Text.StringBuilder log) {
    Directory.CreateDirectory(dir); int bad = 0;
    // Every check in the helper methods goes through this delegate, so the returned count equals
    // the failed conditions, plus one if an exception escapes.
    void Ok(bool c, string s) { log.AppendLine((c ? "  ĐẠT  " : "  SAI   ") + s); if (!c) bad++; }
    // giữ rồi trả lại Gfx3D, UiMem và tệp phong cách: lượt thử không rò sang lượt chạy thường
    var gSave = Gfx3D.Save();
    // A missing entry comes back null and is written back as an empty string in the finally block.
    var memOn = TorvoLia.UiMem.Get("render_den");
    var envOn = TorvoLia.UiMem.Get("phoicanh_q");
    var sunStore = KtMatStyle.UserPath;
    // An exception in any stage records a single failure and skips the stages after it, but the
    // finally block still restores the saved state.
    try {
      Sun(Ok);
      Lamps(Ok);
      Room(dir, Ok);
      // With no drawing path, or a path that does not exist, the drawing checks and the style
      // checks are skipped without counting as failures.
      if (!string.IsNullOrEmpty(dwg) && File.Exists(dwg)) Dwg(dir, dwg, Ok, log);
    } catch (Exception ex) { Ok(false, "ngoại lệ: " + ex); }
    finally { Gfx3D.Load(gSave); TorvoLia.UiMem.Set("render_den", memOn ?? ""); TorvoLia.UiMem.Set("phoicanh_q", envOn ?? ""); KtMatStyle.UserPath = sunStore; }
    // The summary line is written after the restore, so it also covers a run that ended in an
    // exception.
    log.AppendLine("lighttest: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
    return bad;
  }

  /// <summary>
  /// Every Position call uses the same site and arguments; only the date and hour change. As read
  /// here, its outputs in order are altitude, azimuth, declination and the equation of time in
  /// minutes.
  /// </summary>
  static void Sun(Action<bool, string> Ok) {
    // Mặt trời
    KtSun.Position(21.0285, 105.8542, 7, 2026, 6, 21, 12, out _, out _, out var dA, out _);
    KtSun.Position(21.0285, 105.8542, 7, 2026, 12, 21, 12, out _, out _, out var dB, out _);
    KtSun.Position(21.0285, 105.8542, 7, 2026, 3, 20, 12, out _, out _, out var dC, out _);
    // Declination should be about +23.43° and −23.43° on the two solstice days and near 0 on the
    // equinox day. The equinox tolerance is wider because declination changes fastest there.
    Ok(Math.Abs(dA - 23.43) < 0.06 && Math.Abs(dB + 23.43) < 0.06 && Math.Abs(dC) < 0.5,
       $"xích vĩ: hạ chí {F(dA)}°, đông chí {F(dB)}°, xuân phân {F(dC)}°");
    // phương trình thời gian (phút)
    KtSun.Position(21.0285, 105.8542, 7, 2026, 2, 11, 12, out _, out _, out _, out var eq1);
    // The equation of time peaks near −14.2 minutes in February and +16.4 in November; each must
    // be within 0.4 minutes.
    KtSun.Position(21.0285, 105.8542, 7, 2026, 11, 3, 12, out _, out _, out _, out var eq2);
    Ok(Math.Abs(eq1 + 14.2) < 0.4 && Math.Abs(eq2 - 16.4) < 0.4,
       $"phương trình thời gian: 11/2 {F(eq1, "0.0")} phút (≈ −14,2), 3/11 {F(eq2, "0.0")} phút (≈ +16,4)");
    // độ cao + hướng lúc trưa ngày hạ chí / đông chí
    (double alt, double az, double t) Noon(int mo, int d) {
      // Scans from 10:00 to 14:00 in one-minute steps, 241 samples, and keeps the sample with the
      // highest altitude together with its azimuth and hour. The start value of −99 makes the
      // first sample always win.
      double bestA = -99; double bestAz = 0, bestT = 0;
      for (int i = 0; i <= 240; i++) { double t = 10 + i / 60.0; KtSun.Position(21.0285, 105.8542, 7, 2026, mo, d, t, out var a, out var z, out _, out _); if (a > bestA) { bestA = a; bestAz = z; bestT = t; } }
      return (bestA, bestAz, bestT);
    }
    // Both solstice days are scanned, and the culmination hour is kept only to print it.
    var (a1, z1, t1) = Noon(6, 21); var (a12, z12, t12) = Noon(12, 21);
    // At latitude 21.03° with June declination 23.43°, the sun culminates north of the zenith at
    // 90 − |21.03 − 23.43| ≈ 87.6°, so the azimuth must be near 0/360. In December it reaches 90 −
    // 21.03 − 23.43 ≈ 45.5° and is due south, near 180°.
    Ok(Math.Abs(a1 - (90 - Math.Abs(21.0285 - dA))) < 0.1 && (z1 < 20 || z1 > 340)
       && Math.Abs(a12 - (90 - 21.0285 - Math.Abs(dB))) < 0.1 && Math.Abs(z12 - 180) < 3,
       $"trưa Hà Nội: 21/6 cao {F(a1, "0.00")}° hướng {F(z1, "0")}° (phía Bắc) lúc {TimeOf(t1)}; 21/12 cao {F(a12, "0.00")}° hướng {F(z12, "0")}° lúc {TimeOf(t12)}");
    // 5 + 55/60 is 05:55 and 6.25 is 06:15. The sun must be below the horizon at the first time,
    // just up in the east at the second, and in the afternoon between 35° and 50° high toward the
    // south-west.
    KtSun.Position(21.0285, 105.8542, 7, 2026, 3, 21, 5 + 55.0 / 60, out var pre, out _, out _, out _);
    KtSun.Position(21.0285, 105.8542, 7, 2026, 3, 21, 6.25, out var aJust, out var zJust, out _, out _);
    KtSun.Position(21.0285, 105.8542, 7, 2026, 3, 21, 15, out var aE, out var zE, out _, out _);
    Ok(pre < 0 && aJust > 0 && zJust is > 80 and < 100 && aE is > 35 and < 50 && zE is > 235 and < 265,
       $"21/3 Hà Nội: 05:55 {F(pre, "0.0")}° (chưa mọc), 06:15 {F(aJust, "0.0")}° hướng {F(zJust, "0")}° (Đông), 15:00 cao {F(aE, "0.0")}° hướng {F(zE, "0")}° ({KtEnergy.Dir8Name(zE)})");
    // ParseTime turns "15:30" and "18h45" into 15.5 and 18.75 and rejects hour 25. ParseDate must
    // fill in 2026 when the year is missing, read "27" as 2027 and reject 30 February. The three
    // ModelAz pairs fix the expected mapping to drawing angles.
    Ok(KtSun.ParseTime("15:30", out var th) && Math.Abs(th - 15.5) < 1e-9 && KtSun.ParseTime("18h45", out var th2) && Math.Abs(th2 - 18.75) < 1e-9 && !KtSun.ParseTime("25:00", out _)
       && KtSun.ParseDate("21/10", out var dd, out var mm, out var yy) && dd == 21 && mm == 10 && yy == 2026
       && KtSun.ParseDate("1/2/27", out _, out _, out var y27) && y27 == 2027 && !KtSun.ParseDate("30/2/2026", out _, out _, out _)
       && Math.Abs(KtSun.ModelAz(180, 90) - 180) < 1e-9 && Math.Abs(KtSun.ModelAz(0, 0) - 90) < 1e-9 && Math.Abs(KtSun.ModelAz(90, 135) - 45) < 1e-9,
       "đọc giờ / ngày; phương vị theo hướng Bắc bản vẽ (Bắc +X: phương vị thật 0° → +X)");
    // thiết lập nắng theo giờ ghi / đọc; tra nơi theo tên gọn
    var ss = new KtSun.Settings { ByTime = true, Lat = 10.7769, Lon = 106.7009, Day = 2, Month = 9, Year = 2026, Hour = 17.25, Place = "TP. Hồ Chí Minh" };
    // Encode and Decode must round-trip the settings. 17.25 h must come back as HourText "17:15",
    // and the date as zero-padded "02/09/2026". A malformed string such as "K" must decode to a
    // settings object that is not by time, and City must find places from short or unaccented
    // names.
    var ssBack = KtSun.Settings.Decode(ss.Encode());
    Ok(ssBack.ByTime && ssBack.Place == ss.Place && ssBack.HourText == "17:15" && ssBack.DateText == "02/09/2026" && Math.Abs(ssBack.Lat - ss.Lat) < 1e-9
       && !KtSun.Settings.Decode("K").ByTime
       && KtSun.City("hcm")?.Item1 == "TP. Hồ Chí Minh" && KtSun.City("da nang")?.Item1 == "Đà Nẵng",
       "thiết lập nắng ghi / đọc: " + ssBack.Describe());
  }
  /// <summary>
  /// Rounds to whole minutes before splitting, so 12.5 h gives 750 minutes and "12:30".
  /// </summary>
  static string TimeOf(double h) { var m = (int)Math.Round(h * 60); return (m / 60).ToString("00") + ":" + (m % 60).ToString("00"); }

  /// <summary>
  /// LampLux takes a lamp, a point and that point's surface normal, and returns illuminance in lux.
  /// Lamp coordinates are in millimetres, so Z = 2000 above the origin with normal +Z is a 2 m
  /// distance.
  /// </summary>
  static void Lamps(Action<bool, string> Ok) {
    // Mode 1 with Dz = −1 is the downward Lambert lamp, whose expected illuminance below is
    // Φ/π/d².
    var d = new KtLights.Lamp { Mode = 1, X = 0, Y = 0, Z = 2000, Dz = -1, Lm = 1000, R = 1 };
    // Mode 0 has no direction and is checked against the isotropic value Φ/4π/d².
    var u = new KtLights.Lamp { Mode = 0, X = 0, Y = 0, Z = 2000, Lm = 1000, R = 1 };
    // Mode 2 is the spot; HalfIn and HalfOut are nearly equal, giving an almost hard 30° cone
    // edge.
    var sp = new KtLights.Lamp { Mode = 2, X = 0, Y = 0, Z = 2000, Dz = -1, Lm = 1000, HalfIn = 29.9, HalfOut = 30, R = 1 };
    // lOff is 1500 mm to the side, at atan(1500/2000) ≈ 36.9° off axis, which is outside the 30°
    // cone, so it must be 0. lBack is 2 m above a lamp that points down, so it must also be 0.
    double lDown = KtRayRender.LampLux(d, 0, 0, 0, 0, 0, 1), lUp = KtRayRender.LampLux(u, 0, 0, 0, 0, 0, 1),
           lSp = KtRayRender.LampLux(sp, 0, 0, 0, 0, 0, 1), lOff = KtRayRender.LampLux(sp, 1500, 0, 0, 0, 0, 1),
           lBack = KtRayRender.LampLux(d, 0, 0, 4000, 0, 0, -1);
    // Lambert: Φ/π rọi trên mặt bàn cách 2 m (mặt bàn hướng đèn): 1 000/π/4 = 79,6 lux; đèn lên: Φ/4π = 19,9 lux
    double lCone = 1000 / (2 * Math.PI * (1 - Math.Cos((29.9 + 30) / 2 * Math.PI / 180))) / 4;
    Ok(Math.Abs(lDown - 1000 / Math.PI / 4) < 0.01 && Math.Abs(lUp - 1000 / (4 * Math.PI) / 4) < 0.01 && Math.Abs(lSp - lCone) < 0.5 && lOff == 0 && lBack == 0,
       $"độ rọi 1 000 lm cách 2 m: âm trần (Lambert) {F(lDown, "0.0")} lux (Φ/π/d²), đèn thả {F(lUp, "0.0")} (Φ/4π/d²), rọi 60° {F(lSp, "0")} (ngoài chùm 0, phía trên 0)");
    // Lấy mẫu đèn không chệch: 3 đèn, 40 đèn (lấy mẫu lại 16 ứng viên), đèn ống (mẫu theo chiều dài) đều khớp
    // với tổng đủ.
    var trio = new List<KtLights.Lamp> {
      new() { Mode = 1, X = -800.0, Y = 0, Z = 2700, Lm = 700, R = 30 },
      new() { Mode = 2, X = 900.0, Y = 400, Z = 2600, Dx = -0.3, Dz = -1, Lm = 450, HalfIn = 20, HalfOut = 30, R = 20 },
      new() { Mode = 0, X = 0.0, Y = -1200, Z = 2000, Lm = 800, R = 40 }
    };
    // The reference is the exact sum over each lamp. TestLampLux is the sampled estimate, with a
    // sample count and a seed that make it repeatable.
    double truth3 = trio.Sum(l => KtRayRender.LampLux(l, 100, 200, 0, 0, 0, 1));
    double est3 = KtRayRender.TestLampLux(trio, 100, 200, 0, 0, 0, 1, 40000, 7);
    var crowd = new List<KtLights.Lamp>();
    var rc = new Random(3);
    // Random(3) makes the 40-lamp layout the same on every run: a 12 m square centred on the
    // origin, with every third lamp in mode 0.
    for (int i = 0; i < 40; i++) crowd.Add(new KtLights.Lamp { Mode = i % 3 == 0 ? 0 : 1, X = rc.NextDouble() * 12000 - 6000, Y = rc.NextDouble() * 12000 - 6000, Z = 2700, Lm = 300 + rc.NextDouble() * 900, R = 5 });
    double truth40 = crowd.Sum(l => KtRayRender.LampLux(l, 500, -300, 0, 0, 0, 1));
    double est40 = KtRayRender.TestLampLux(crowd, 500, -300, 0, 0, 0, 1, 60000, 9);
    var tube = new List<KtLights.Lamp> { new() { Mode = 1, X = 0, Y = 0, Z = 2500, Ux = 1, Len = 1200, Lm = 1800, R = 5 } };
    double truthT = 0;
    // The tube reference splits the 1200 mm length along X into 2000 point lamps at segment
    // midpoints, from −599.7 to +599.7. Each is copied through Encode and Decode with Len set to
    // 0, and each adds 1/2000 of the full lamp's illuminance.
    for (int i = 0; i < 2000; i++) { var t = KtLights.Lamp.Decode(tube[0].Encode()); t.X = (i + 0.5) / 2000 * 1200 - 600; t.Len = 0; truthT += KtRayRender.LampLux(t, 300, 400, 0, 0, 0, 1) / 2000; }
    double estT = KtRayRender.TestLampLux(tube, 300, 400, 0, 0, 0, 1, 40000, 5);
    // The 40-lamp case resamples candidates, so it gets the wider 5% tolerance; the other two must
    // match within 3%.
    Ok(Math.Abs(est3 / truth3 - 1) < 0.03 && Math.Abs(est40 / truth40 - 1) < 0.05 && Math.Abs(estT / truthT - 1) < 0.03,
       $"lấy mẫu đèn (không chệch): 3 đèn {F(est3, "0.00")} / {F(truth3, "0.00")} lux; 40 đèn (lấy mẫu lại 16 ứng viên) {F(est40, "0.00")} / {F(truth40, "0.00")}; đèn ống 1 200 {F(estT, "0.00")} / {F(truthT, "0.00")}");
    // Nhiệt độ màu Kelvin → RGB
    int k2700 = KtLights.Kelvin(2700), k6600 = KtLights.Kelvin(6600), k10000 = KtLights.Kelvin(10000);
    // Requires 2700 K to have full red and blue below 120, 6600 K to be near white in both
    // channels, and 10000 K to have full blue and red below 220.
    Ok(((k2700 >> 16) & 255) == 255 && (k2700 & 255) < 120 && ((k6600 >> 16) & 255) > 245 && (k6600 & 255) > 245 && (k10000 & 255) == 255 && ((k10000 >> 16) & 255) < 220,
       $"nhiệt độ màu: 2 700 K #{k2700:X6} (vàng ấm), 6 600 K #{k6600:X6} (trắng), 10 000 K #{k10000:X6} (xanh)");
    // Every field is given an uneven value, so the round trip shows whether fractional values
    // survive encoding.
    var sp2 = new KtLights.Lamp { Mode = 2, X = 1.5, Y = -2, Z = 2800.25, Dx = 0.4, Dz = -0.9, Lm = 450, K = 3000, HalfIn = 12.6, HalfOut = 18, R = 25, Lum = 116959 };
    var back = KtLights.Lamp.Decode(sp2.Encode());
    var mat = new DMat { Name = "x", Lum = 2500 }; var matB = DMat.Decode("x", mat.Encode());
    // A default material encodes no lum value and must decode with Lum 0, so it is not emissive.
    var matOld = DMat.Decode("y", new DMat().Encode());
    // Lum is compared with a 1e-6 tolerance rather than exact equality because it passes through
    // text.
    Ok(back != null && back.Mode == 2 && Math.Abs(back.Z - 2800.25) < 1e-6 && Math.Abs(back.HalfOut - 18) < 1e-9 && Math.Abs(back.Lum - 116959) < 1e-6
       && matB != null && Math.Abs(matB.Lum - 2500) < 1e-9 && matOld.Lum == 0,
       "nguồn sáng ghi / đọc (XDATA khối MH3D) + vật liệu phát sáng (lum=)");
  }

  /// Máy ảnh mục tiêu → chỗ đặt chiếu trung tâm của Perspective.
  static KtRayRender.Cam Cam(double[] e, double[] tg, int w, int h, double fovDeg) {
    // The forward unit vector runs from the eye to the target.
    double fx = tg[0] - e[0], fy = tg[1] - e[1], fz = tg[2] - e[2], fl = Math.Sqrt(fx * fx + fy * fy + fz * fz);
    fx /= fl; fy /= fl; fz /= fl;
    // The right vector is (fy, −fx, 0) normalised, which keeps it horizontal and perpendicular to
    // the view. The up vector is right × forward, so image up tilts with the camera pitch.
    double rx = fy, ry = -fx, rz = 0, rl = Math.Sqrt(rx * rx + ry * ry); rx /= rl; ry /= rl;
    double ux = ry * fz - rz * fy, uy = rz * fx - rx * fz, uz = rx * fy - ry * fx;
    // Fp is the focal length in pixels for a vertical field of view. For h = 180 and 80°, it is 90
    // / tan 40° ≈ 107.3.
    return new KtRayRender.Cam { E = e, F = new[] { fx, fy, fz }, R = new[] { rx, ry, rz }, U = new[] { ux, uy, uz },
      Fp = h / 2.0 / Math.Tan(fovDeg * Math.PI / 360.0), W = w, H = h };
  }

  /// Độ sáng Y trung bình ô 5×5 quanh hình chiếu một điểm thế giới trên ảnh vừa dựng; −1 = ngoài khung
  static double YAt(KtRayRender.Cam c, double[] p) {
    // Returns the mean Rec. 709 luma, 0–255, of the 5×5 block around the point's projection.
    double dx = p[0] - c.E[0], dy = p[1] - c.E[1], dz = p[2] - c.E[2];
    // dd is the depth along the view axis; sh and sv are the offsets along the right and up axes.
    double dd = dx * c.F[0] + dy * c.F[1] + dz * c.F[2];
    double sh = dx * c.R[0] + dy * c.R[1] + dz * c.R[2];
    double sv = dx * c.U[0] + dy * c.U[1] + dz * c.U[2];
    // Pixel rows grow downward, so the vertical offset is subtracted. A point on the view axis
    // lands at (W/2, H/2).
    int px = (int)Math.Floor(c.W / 2.0 + c.Fp * sh / dd), py = (int)Math.Floor(c.H / 2.0 - c.Fp * sv / dd); double s = 0; int n = 0;
    // Points behind the camera, or within 2 pixels of the border, return −1 so the 5×5 block never
    // leaves the image.
    if (dd <= 0 || px < 2 || py < 2 || px >= c.W - 2 || py >= c.H - 2) return -1;
    var last = KtRayRender.LastPixels;
    // LastPixels is row-major with width W, and each pixel is packed as 0xRRGGBB.
    for (int dy2 = -2; dy2 <= 2; dy2++) for (int dx2 = -2; dx2 <= 2; dx2++) { int p2 = last[(py + dy2) * c.W + px + dx2]; s += 0.2126 * ((p2 >> 16) & 255) + 0.7152 * ((p2 >> 8) & 255) + 0.0722 * (p2 & 255); n++; }
    return s / n;
  }

  /// Độ sáng Y lớn nhất trong ô 5×5 quanh hình chiếu một điểm thế giới; −1 = ngoài khung
  static double YMax(KtRayRender.Cam c, double[] p) {
    // Uses the same projection and border rule as YAt, but keeps the maximum luma so a small
    // bright lamp face is not averaged down by darker neighbours.
    double dx = p[0] - c.E[0], dy = p[1] - c.E[1], dz = p[2] - c.E[2];
    double dd = dx * c.F[0] + dy * c.F[1] + dz * c.F[2];
    double sh = dx * c.R[0] + dy * c.R[1] + dz * c.R[2];
    double sv = dx * c.U[0] + dy * c.U[1] + dz * c.U[2];
    int px = (int)Math.Floor(c.W / 2.0 + c.Fp * sh / dd), py = (int)Math.Floor(c.H / 2.0 - c.Fp * sv / dd);
    if (dd <= 0 || px < 2 || py < 2 || px >= c.W - 2 || py >= c.H - 2) return -1;
    double m = 0; var last = KtRayRender.LastPixels;
    for (int dy2 = -2; dy2 <= 2; dy2++) for (int dx2 = -2; dx2 <= 2; dx2++) { int p2 = last[(py + dy2) * c.W + px + dx2]; m = Math.Max(m, 0.2126 * ((p2 >> 16) & 255) + 0.7152 * ((p2 >> 8) & 255) + 0.0722 * (p2 & 255)); }
    return m;
  }
  /// <summary>
  /// Mean luma of the whole last image, 0–255.
  /// </summary>
  static double Mean() { var last = KtRayRender.LastPixels; double s = 0; foreach (int p in last) s += 0.2126 * ((p >> 16) & 255) + 0.7152 * ((p >> 8) & 255) + 0.0722 * (p & 255); return s / last.Length; }

  /// Phòng kín ban đêm: 4 tường + trần + sàn + đèn âm trần 1 500 lm; mặt trời < −20° (đêm/chạng vạng)
  static void Room(string dir, Action<bool, string> Ok) {
    // Checks a closed room at night with one recessed lamp on, then off, then an outdoor cube at
    // day and at dusk.
    var b = new Sc();
    int wallC = b.Mat(0xEDEAE4), floorC = b.Mat(0xB8A48A);
    // This Lum works out to about 84 900 cd/m².
    var lp = new KtLights.Lamp { Mode = 1, X = 3000, Y = 2500, Z = 2986, Dz = -1, Lm = 1500, K = 3000, R = 60, Lum = 1500 / (Math.PI * .075 * .075) };
    int lampC = b.Mat(0xFFD8A8, KtRayRender.EmitOf(lp.Lum, lp.K));      // mặt phát sáng dưới đèn — phải sáng hơn trần gấp bội
    // Walls, floor and ceiling slabs 200 mm thick enclose an interior of x 0–6000, y 0–5000, z
    // 0–3000, so no sky reaches the inside.
    b.Box(-200, -200, -200, 6200, 0, 3200, wallC);             // tường
    b.Box(-200, 5000, -200, 6200, 5200, 3200, wallC);
    b.Box(-200, 0, -200, 0, 5000, 3200, wallC);
    b.Box(6000, 0, -200, 6200, 5000, 3200, wallC);
    b.Box(0, 0, -200, 6000, 5000, 0, floorC);                  // sàn
    b.Box(0, 0, 3000, 6000, 5000, 3200, wallC);                // trần
    // The 150 × 150 emissive face sits at z 2990–3000, centred on the lamp's x and y, with the
    // lamp point 4 mm below it.
    b.Box(2925, 2425, 2990, 3075, 2575, 3000, lampC);          // mặt phát sáng của đèn
    // The eye is near one corner at 1700 mm, looking down across the room; the image is 240 × 180
    // with an 80° field of view.
    var cam = Cam(new[] { 500, 400, 1700.0 }, new[] { 3000, 3500, 600.0 }, 240, 180, 80);
    // As used in this file, Vec takes the azimuth and then the altitude; −25° puts the sun well
    // below the horizon.
    var sun = KtSun.Vec(200, -25);
    var o = new KtRayRender.Opts { Spp = 16, Seed = 4 };
    // Render returns a message, fills st with the exposure and sun altitude, and leaves the image
    // in LastPixels for the samples below.
    string r = KtRayRender.Render(b.T, b.Mats, b.M, cam, sun, -200, new[] { 0.0, 0, 6000, 5000 }, o, Path.Combine(dir, "phong_dem_den.png"), out var st, new[] { lp });
    double under = YAt(cam, new[] { 3000.0, 2500, 0 });     // sàn ngay dưới đèn
    double corner = YAt(cam, new[] { 5800.0, 4800, 0 });    // góc phòng
    double mean = Mean();                                   // cả ảnh
    double faceLamp = YMax(cam, new[] { 3000.0, 2500, 2989 }); // mặt đèn
    // Exposure is copied here because the second render replaces st.
    double exposure = st.Exposure;
    // cùng cảnh, tắt đèn
    KtRayRender.Render(b.T, b.Mats, b.M, cam, sun, -200, new[] { 0.0, 0, 6000, 5000 }, new KtRayRender.Opts { Spp = 16, Seed = 4, Lamps = false }, Path.Combine(dir, "phong_dem_tat.png"), out st, new[] { lp });
    // This must be read right after the lamps-off render, before anything else replaces
    // LastPixels.
    double meanOff = Mean();
    // The floor under the lamp must be at least 1.25 × the corner, the image mean above 40, the
    // lamps-off mean below a quarter of it, and the lamp face near saturation, above 240.
    Ok(st.SunAlt < -20 && under > corner * 1.25 && mean > 40 && meanOff < mean / 4 && faceLamp > 240,
       $"phòng kín ban đêm (đèn âm trần 1 500 lm): sàn dưới đèn {F(under, "0")} / góc phòng {F(corner, "0")}, mặt đèn {F(faceLamp, "0")}, trung bình ảnh bật {F(mean, "0")} / tắt {F(meanOff, "0")} (phơi sáng ×{F(exposure, "0")}) — " + r);
    // khối ngoài trời: ban ngày so với chạng vạng (mặt trời cao 1°)
    var hiSun = KtSun.Vec(200, 40.0);
    // A 3 m cube on z = 0 seen from far off with a 50° field of view; the same scene and seed are
    // rendered with the sun at 40° and then at 1°.
    var cam3 = Cam(new[] { -6000.0, -8000, 1700 }, new[] { 1500.0, 1500, 1200 }, 200, 150, 50);
    var b2 = new Sc(); int m2 = b2.Mat(0xEDEAE4);
    b2.Box(0, 0, 0, 3000, 3000, 3000, m2);
    KtRayRender.Render(b2.T, b2.Mats, b2.M, cam3, hiSun, 0, new[] { 0.0, 0, 3000, 3000 }, new KtRayRender.Opts { Spp = 8, Seed = 2 }, Path.Combine(dir, "khoi_ngay.png"), out var stD);
    // The daytime pixels are cloned so they survive the dusk render.
    var imgDay = (int[])KtRayRender.LastPixels.Clone();
    double expoDay = stD.Exposure;
    KtRayRender.Render(b2.T, b2.Mats, b2.M, cam3, KtSun.Vec(200, 1.0), 0, new[] { 0.0, 0, 3000, 3000 }, new KtRayRender.Opts { Spp = 8, Seed = 2 }, Path.Combine(dir, "khoi_changvang.png"), out var stT);
    // điểm ảnh trên bầu trời (hàng đầu ảnh)
    int pxT = KtRayRender.LastPixels[500], pxD = imgDay[500];
    Ok((pxT & 255) < (pxD & 255) && stT.SunAlt < 2 && stT.SunAlt > 0,
       $"chạng vạng (mặt trời cao 1°): trời tối hơn ban ngày (#{pxD & 0xFFFFFF:X6} → #{pxT & 0xFFFFFF:X6}), phơi sáng ngày ×{F(expoDay, "0.00")} / chạng vạng ×{F(stT.Exposure, "0.00")}");
  }

  /// <summary>
  /// Works on a copy in the test folder so the source drawing is never changed.
  /// </summary>
  static void Dwg(string dir, string dwg, Action<bool, string> Ok, System.Text.StringBuilder log) {
    var dst = Path.Combine(dir, "den_" + Path.GetFileName(dwg));
    File.Copy(dwg, dst, true);
    File.SetLastWriteTime(dst, DateTime.Now);
    var doc = DalmerixCad.Open(dst);
    var c = new CadEditor(doc, CadScene.From(doc, "lighttest"));
    var ctl = new EditController();
    // Commands that take point input need a view attached to the controller.
    var v = new ViewXf { W = 1600, H = 1000 }; v.Fit(-10000, -10000, 60000, 40000);
    ctl.Attach(c, v);
    bool trace = Environment.GetEnvironmentVariable("LIGHTTEST_TRACE") == "1";
    string last = "";
    // Submits the tokens in order and keeps the last non-empty controller message in last. If a
    // command is still waiting at the end, Escape returns the controller to idle, so each Line
    // call starts clean. Setting LIGHTTEST_TRACE=1 logs each step.
    void Line(params string[] ts) { last = ""; foreach (var t in ts) { ctl.Submit(t); last = ctl.Message is { Length: > 0 } mm ? mm : last; if (trace) log.AppendLine($"      > {t} → {ctl.Message} | nhắc: {ctl.Prompt}" + " | rdNang=" + (KcCad.Load(doc).S.TryGetValue("rdNang", out var sv) ? sv : "-")); } if (!ctl.IsIdle) ctl.Escape(); }

    // tìm một phòng có trần (TRAN = vùng đa giác kín)
    var store = TorvoLia.Storeys.Get(KcCad.Load(doc));
    // Only storeys with a region are used, sorted from the lowest elevation up.
    var storeys = store.Where(t => t.HasRegion).OrderBy(t => t.Elev).ToList();
    MText? ceil = null; double[]? rm = null; TorvoLia.Storey? st0 = null;
    // Among ceiling labels tagged KT_CEIL whose linked entity is at least 2600 × 2600 and centred
    // inside a storey, the one on the lowest storey is kept. The comparison is strict, so the
    // first one found wins a tie.
    foreach (var t in doc.Entities.OfType<MText>().Where(x => Kx.Has(x, "KT_CEIL"))) {
      ulong hc = Kx.Handle(t, "KT_CEIL");
      if (hc != 0 && doc.TryGetCadObject(hc, out CadObject? co) && co is Entity te) {
        var b = KtModel.Box(te);
        if (b == null || b[2] - b[0] < 2600 || b[3] - b[1] < 2600) continue;        // phòng đủ rộng để đặt cả bộ ARYOT
        var s = storeys.FirstOrDefault(q => q.Contains((b[0] + b[2]) / 2, (b[1] + b[3]) / 2));
        if (s != null && (st0 == null || s.Elev < st0.Elev)) { st0 = s; ceil = t; rm = b; }
      }
    }
    // Without such a room the remaining drawing checks, including Style, are skipped and one
    // failure is counted.
    if (ceil == null) { Ok(false, "bản vẽ không có phòng có trần (TRAN) đủ rộng để đặt đèn thử"); return; }
    double cxw = (rm[0] + rm[2]) / 2, cyw = (rm[1] + rm[3]) / 2;
    // Lamps that already exist are collected by reference identity so only the newly placed ones
    // are tested.
    var before = new HashSet<Entity>(doc.Entities.Where(e => KtLights.KindOf(e) != null), ReferenceEqualityComparer.Instance);
    // DEN D: đặt 5 loại đèn A/R/Y/O/T quanh tâm phòng
    Line("DEN", "D", "A", $"{F(cxw)},{F(cyw)}", "R", $"{F(cxw - 800)},{F(cyw + 600)}", "Y", $"{F(cxw + 700)},{F(cyw - 700)}", "O", $"{F(cxw - 700)},{F(cyw - 800)}", "T", $"{F(cxw + 800)},{F(cyw + 700)}", "");
    // The expected string "ARYOT" also fixes the handle order of the new lamps; lights[1] below
    // relies on it being the R lamp.
    var lights = doc.Entities.Where(e => KtLights.KindOf(e) != null && !before.Contains(e)).Cast<Insert>().OrderBy(e => e.Handle).ToList();
    string kinds = new string(lights.Select(e => KtLights.KindOf(e)!.Value).ToArray());
    Ok(lights.Count == 5 && kinds == "ARYOT", $"DEN D: 5 loại đèn trong phòng {Kx.Values(ceil, "KT_CEIL").OfType<string>().FirstOrDefault()} ({kinds}) — {last}");
    // khối 3D: 7 mặt đèn có nguồn sáng; âm trần ngay dưới tấm trần, đèn thả thấp hơn, đèn rọi chúc xuống
    var res = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true });
    // The five lamps are expected to give seven lamp parts, because the track light has three
    // heads.
    var lparts = res.Parts.Where(p => p.Lamp != null && lights.Contains<Entity>(p.Src!)).ToList();
    var lv = res.Levels.FirstOrDefault(q => q.Name == st0.Name);
    // bx0 and by0 shift drawing coordinates into the 3D model's coordinates for this storey.
    double bx0 = res.Px - (lv?.Ox ?? 0), by0 = res.Py - (lv?.Oy ?? 0);
    var trans = res.Parts.Where(p => p.Layer == "KT-3D-TRAN" && p.Src! == ceil).ToList();
    var lblP = lparts.FirstOrDefault(p => KtLights.KindOf(p.Src!) == 'A');
    // belowCeil is the lowest bottom face among this ceiling's parts above the A lamp, or NaN when
    // there is none.
    double belowCeil = lblP != null && trans.Any(p => p.Zb > lblP.Lamp!.Z) ? trans.Where(p => p.Zb > lblP.Lamp!.Z).Min(p => p.Zb) : double.NaN;
    // The A lamp must sit within 40 mm below that face and within 1 mm of the room centre in model
    // coordinates.
    bool chands = lblP != null && !double.IsNaN(belowCeil) && lblP.Lamp.Z < belowCeil && lblP.Lamp.Z > belowCeil - 40
                  && Math.Abs(lblP.Lamp.X - (cxw + bx0)) < 1 && Math.Abs(lblP.Lamp.Y - (cyw + by0)) < 1;
    var pthar = lparts.FirstOrDefault(p => KtLights.KindOf(p.Src!) == 'T');
    var pspot = lparts.FirstOrDefault(p => KtLights.KindOf(p.Src!) == 'R');
    // The pendant (T) must be mode 0 and more than 600 mm below the ceiling. The spot (R) must be
    // mode 2 and aimed steeply down, with Dz < −0.8.
    Ok(lparts.Count == 7 && chands && pthar != null && pthar.Lamp!.Mode == 0 && pthar.Lamp!.Z < belowCeil - 600
       && pspot != null && pspot.Lamp!.Mode == 2 && pspot.Lamp.Dz < -0.8 && res.Lights >= 5
       && lparts.All(p => p.Cat == "DEN" && p.M != null && p.M.Lum > 0), $"Kt3D: {lparts.Count} mặt đèn có nguồn sáng (âm trần / rọi / 3 đầu ray / ống / thả), âm trần z {(lblP != null ? F(lblP.Lamp!.Z, "0") : "-")} ngay dưới tấm trần {F(belowCeil, "0")}, đèn thả z {(pthar != null ? F(pthar.Lamp!.Z, "0") : "-")}, đèn rọi nghiêng D {(pspot != null ? F(pspot.Lamp!.Dx, "0.00") + "," + F(pspot.Lamp!.Dz, "0.00") : "-")}");
    // bảng thuộc tính đèn rọi: quang thông 1 200 rồi hoàn tác về 450; nghiêng 90 bị từ chối
    var insRo = lights[1];                                  // R = đèn rọi
    // Set returns null when it accepts a value and an error text when it refuses one. The 90° tilt
    // must be refused, so Undo only reverts the flux change, back to 450.
    var rowsR = new List<PropRow>(); KtLights.Rows(c, insRo, rowsR);
    var lmRow = rowsR.FirstOrDefault(r => r.Name == "Quang thông (lm)");
    var tiltRow = rowsR.FirstOrDefault(r => r.Name == "Góc nghiêng (độ)");
    string? lmErr = lmRow?.Set("1200");
    string? tErr = tiltRow?.Set("90");
    double lmRo = KtLights.SpecOf(insRo).Lm; c.Undo(); double lmBack = KtLights.SpecOf(insRo).Lm;
    Ok(rowsR.Count == 5 && lmErr == null && tErr != null && Math.Abs(lmRo - 1200) < 1e-9 && Math.Abs(lmBack - 450) < 1e-9,
       $"bảng Thuộc tính đèn rọi: {rowsR.Count} dòng; quang thông 1 200 → hoàn tác {F(lmBack)}; nghiêng 90° bị từ chối ({tErr})");
    // RENDER N G: nắng theo giờ / ngày / nơi
    Line("RENDER", "N", "G", "15:00", "21/3/2026", "Hà Nội");
    // The by-time sun should match the 15:00 check in Sun, which ran for the same place and day.
    string noonSun = last;
    var ks = KtSun.Load(doc); var gAlt = Gfx3D.SunAlt; var gAz = Gfx3D.SunAz;
    Ok(ks.ByTime && ks.Place == "Hà Nội" && ks.HourText == "15:00" && gAlt is > 35 and < 50 && gAz is > 235 and < 265 && noonSun.Contains("cao"),
       $"RENDER N 15:00 21/3 Hà Nội: nắng khung 3D {F(gAz, "0")}° / {F(gAlt, "0")}° — {noonSun}");
    // An empty place keeps the stored one. A sun below the horizon must leave the 3D frame's sun
    // unchanged.
    Line("RENDER", "N", "G", "20:00", "21/10/2026", "");
    string night = last;
    var ks2 = KtSun.Load(doc);
    Ok(ks2.ByTime && ks2.HourText == "20:00" && ks2.Month == 10 && ks2.Place == "Hà Nội" && night.Contains("dưới chân trời") && Math.Abs(Gfx3D.SunAlt - gAlt) < 1e-9,
       $"RENDER N 20:00 21/10 (giữ nơi): {night} (nắng khung 3D giữ {F(Gfx3D.SunAlt, "0")}°)");
    // trong phòng ban đêm: ảnh bật đèn sáng hơn hẳn ảnh tắt đèn
    var lvl = KtLive3D.Build(doc).Levels.FirstOrDefault(l => l.Name == st0.Name);
    // KtLive3D supplies the storey's offset and base height, which place the camera in model
    // space.
    if (lvl != null) {
      // The eye sits 0.38 of the room size back from the centre at 1600 mm above the storey base,
      // and looks past the centre at 900 mm.
      double cx = cxw + lvl.Dx, cy = cyw + lvl.Dy;
      double we = rm[2] - rm[0], ne = rm[3] - rm[1];
      var camB = new KtRender3D.RenderCam {
        Eye = new[] { cx - 0.38 * we, cy - 0.38 * ne, lvl.Z0 + 1600.0 },
        Target = new[] { cx + 0.20 * we, cy + 0.20 * ne, lvl.Z0 + 900.0 },
        FovDeg = 75, Aspect = 1.5 };
      var oB = KtRayRender.Opts.Of("D");
      var swB = System.Diagnostics.Stopwatch.StartNew();
      string pOnB = Path.Combine(dir, "trongphong_dem_batden.png");
      string rB = KtRender3D.Perspective(c, pOnB, 0, -300000, 100, camB, oB);
      // Each Mean call follows its render immediately because the next Perspective replaces
      // LastPixels.
      double meanOn = Mean();
      double renderSec = swB.Elapsed.TotalSeconds;
      var oN = KtRayRender.Opts.Of("D"); oN.Lamps = false;
      string rN = Path.Combine(dir, "trongphong_dem_tatden.png");
      KtRender3D.Perspective(c, rN, 0, -330000, 100, camB, oN);
      double meanOff = Mean();
      // Using Math.Max(1, meanOff) means a fully black lamps-off image still requires a lamps-on
      // mean above 3, and the on mean must exceed 25 in any case.
      Ok(File.Exists(pOnB) && File.Exists(rN) && rB.Contains("ban đêm") && rB.Contains(" đèn")
         && meanOn > 3 * Math.Max(1, meanOff) && meanOn > 25,
         $"trong phòng ban đêm ({F(renderSec, "0")} s): bật đèn trung bình {F(meanOn, "0")} / tắt {F(meanOff, "0")} — {rB}");
      // cột trong phòng gán vật liệu phát sáng thì thành thêm một nguồn sáng
      var column = doc.Entities.FirstOrDefault(e => string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase)
        && st0.Contains((KtModel.Box(e) is { } cob ? (cob[0] + cob[2]) / 2 : 1e300), (KtModel.Box(e) is { } cob2 ? (cob2[1] + cob2[3]) / 2 : 1e300)));
      // Entities without a box get 1e300 coordinates, which the storey test rejects. The column
      // check runs only when a KT-COT entity lies in the room's storey.
      if (column != null) {
        // LampCount reads the first "<n> đèn" from a render message, or 0 when there is none.
        int lampsBefore = LampCount(rB);
        KtMaterials.Assign(c, new[] { column }, "Đèn phát sáng trắng ấm 3000K");
        string rCol = KtRender3D.Perspective(c, Path.Combine(dir, "trongphong_cotphatsang.png"), 0, -360000, 100, camB, KtRayRender.Opts.Of("D"));
        Ok(LampCount(rCol) == lampsBefore + 1, $"cột gán \"Đèn phát sáng trắng ấm 3000K\" (2 500 cd/m²) = thêm một nguồn sáng: {lampsBefore} → {LampCount(rCol)} đèn");
        // The column's material is cleared again so later renders see the drawing as before.
        KtMaterials.Assign(c, new[] { column }, null);
      }
    }
    // ngoài nhà ban đêm
    var pOutB = Path.Combine(dir, "ngoainha_dem.png");
    var swD = System.Diagnostics.Stopwatch.StartNew();
    // A null camera leaves the choice of view to Perspective.
    string rO = KtRender3D.Perspective(c, pOutB, 0, -400000, 100, null, KtRayRender.Opts.Of("D"));
    Ok(File.Exists(pOutB) && rO.Contains("ban đêm"), $"ngoài nhà ban đêm ({F(swD.Elapsed.TotalSeconds, "0")} s): {rO}");
    // K returns the sun to the 3D frame, and Style then runs on a fresh copy of the drawing.
    Line("RENDER", "N", "K"); Ok(!KtSun.Load(doc).ByTime, "RENDER N K: nắng về theo khung 3D — " + last);
    Style(dir, dwg, Ok, log);
  }

  /// Số đèn ghi trong thông báo dựng ảnh
  static int LampCount(string m) { var g = System.Text.RegularExpressions.Regex.Match(m ?? "", "(\\d+) đèn"); return g.Success ? int.Parse(g.Groups[1].Value) : 0; }

  /// PHONGCACH: nhóm tự nhận, gán phong cách có sẵn rồi hoàn tác, phong cách của tôi (lưu / gán theo tên / xóa),
  /// chọn mặt tiền bằng M
  static void Style(string dir, string dwg, Action<bool, string> Ok, System.Text.StringBuilder log) {
    // The user style file is pointed at the test folder and deleted first, so the style counts
    // start from zero. Run puts the original path back.
    var dst = Path.Combine(dir, "phongcach_" + Path.GetFileName(dwg));
    File.Copy(dwg, dst, true); File.SetLastWriteTime(dst, DateTime.Now);
    KtMatStyle.UserPath = Path.Combine(dir, "phongcach_cuatoi.txt");   // tệp riêng của bài thử
    if (File.Exists(KtMatStyle.UserPath)) File.Delete(KtMatStyle.UserPath);
    var doc = DalmerixCad.Open(dst);
    var c = new CadEditor(doc, CadScene.From(doc, "phongcach"));
    var ctl = new EditController();
    var v = new ViewXf { W = 1600, H = 1000 }; v.Fit(-10000, -10000, 60000, 40000);
    ctl.Attach(c, v);
    bool trace = Environment.GetEnvironmentVariable("LIGHTTEST_TRACE") == "1";
    string last = "";
    void Line(params string[] ts) { last = ""; foreach (var t in ts) { ctl.Submit(t); last = ctl.Message is { Length: > 0 } mm ? mm : last; if (trace) log.AppendLine($"      > {t} → {ctl.Message} | nhắc: {ctl.Prompt}" + " | pcMatTien=" + (KcCad.Load(doc).S.TryGetValue("pcMatTien", out var sv) ? sv : "-")); } if (!ctl.IsIdle) ctl.Escape(); }
    // An entity without its own material takes the material of the source returned by
    // KtDoors.SourceOf, if any.
    string? VatLieu(Entity e) => KtMaterials.Of(e) ?? (KtDoors.SourceOf(doc, e) is { } so ? KtMaterials.Of(so) : null);

    // nhóm tự nhận: tường mẫu theo vật liệu phải nằm đúng nhóm
    var g0 = KtMatStyle.Detect(doc);
    // Sample walls are picked by their current material; exterior samples may land in either the
    // exterior or the rooftop group.
    var wallsAll = doc.Entities.Where(KtModel.IsWall).ToList();
    var ext0 = wallsAll.Where(e => VatLieu(e) == "Sơn ngoài trời trắng").ToList();
    var tum0 = wallsAll.Where(e => VatLieu(e) == "Sơn xám đậm").ToList();
    int nE = ext0.Count(e => g0.Ext.Contains(e) || g0.Tum.Contains(e)), nT = tum0.Count(e => g0.Tum.Contains(e));
    Ok(g0.Ext.Count > 0 && g0.FrontAuto && g0.FrontDir == 'D' && nE == ext0.Count && nT == tum0.Count && g0.Front.Count > 0 && g0.Glass.Count > 0 && g0.Roof.Count > 0,
       $"nhóm tự nhận: {g0.Describe()}; tường mẫu \"Sơn ngoài trời trắng\" {nE} / {ext0.Count} trong tường ngoài, \"Sơn xám đậm\" {nT} / {tum0.Count} trong tum");
    // ghi vật liệu tường trong vào nhật ký
    log.AppendLine("    tường trong (không đổi khi phong cách không có): " + string.Join(", ", g0.Int.Select(e => VatLieu(e) ?? "-").GroupBy(x => x).Select(x => x.Key + " ×" + x.Count())));
    // The materials are snapshotted by handle before any style is applied. The snapshot is used to
    // check that interior walls stay unchanged and that undo restores everything.
    var snap = doc.Entities.ToDictionary(e => e.Handle, e => KtMaterials.Of(e));
    Line("PHONGCACH", "1");
    string applied = last;
    var tr = KtMatStyle.BuiltIn[0];
    // Parapets are expected to take the style's exterior wall material.
    bool ok1 = g0.Ext.All(e => VatLieu(e) == tr.Ext) && g0.Tum.All(e => VatLieu(e) == tr.Tum)
            && g0.Front.All(e => KtMaterials.Of(e) == tr.Col) && g0.Glass.All(e => KtMaterials.Of(e) == tr.Glass)
            && g0.Roof.All(e => KtMaterials.Of(e) == tr.Roof) && g0.Rail.All(e => KtMaterials.Of(e) == tr.Rail)
            && g0.Para.All(e => KtMaterials.Of(e) == tr.Ext);
    bool ok2 = g0.Int.All(e => KtMaterials.Of(e) == snap[e.Handle]);
    // A single Undo must revert the whole style application.
    c.Undo();
    bool back = doc.Entities.All(e => !snap.ContainsKey(e.Handle) || KtMaterials.Of(e) == snap[e.Handle]);
    Ok(ok1 && ok2 && back, $"PHONGCACH 1 \"{tr.Name}\": mọi nhóm đúng vật liệu, tường trong giữ nguyên, một lần hoàn tác trả lại hết — {applied}");

    // phong cách của tôi: gán phong cách 3, L lưu theo tên, gán theo tên, X xóa
    Line("PHONGCACH", "3");
    // The saved style must equal built-in style 3 (index 2), which was applied just before, and
    // the style list must grow by exactly one.
    Line("PHONGCACH", "L", "Thử của tôi");
    string saved = last;
    var mine = KtMatStyle.UserStyles();
    var mc = KtMatStyle.BuiltIn[2];
    var got = mine.FirstOrDefault(s => s.Name == "Thử của tôi");
    Ok(got != null && got.Ext == mc.Ext && got.Roof == mc.Roof && got.Glass == mc.Glass && got.Col == mc.Col
       && File.Exists(KtMatStyle.UserPath) && KtMatStyle.All().Count == KtMatStyle.BuiltIn.Length + 1,
       "L lưu phong cách của tôi (tệp riêng của bài thử): " + (got?.Describe() ?? "-") + " — " + saved);
    Line("PHONGCACH", "Thử");                       // gán theo một phần tên
    string byName = last;
    bool okName = byName.Contains("Thử của tôi");
    c.Undo();                                       // hoàn tác một bước gán
    Line("PHONGCACH", "X", "Thử của tôi");
    Ok(okName && KtMatStyle.UserStyles().Count == 0, "gán phong cách của tôi theo tên (\"Thử\") + X xóa: " + byName);

    // PHONGCACH M: bấm điểm bên phải nhà → mặt tiền phía phải; A trả về tự nhận
    var allB = wallsAll.Select(KtModel.Box).Where(b => b != null).Select(b => b!).ToList();
    // The lowest storey with a region that contains any wall centre; with none, all walls are
    // kept.
    var hanoi = TorvoLia.Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).OrderBy(t => t.Elev)
                  .FirstOrDefault(t => allB.Any(b => t.Contains((b[0] + b[2]) / 2, (b[1] + b[3]) / 2)));
    var walls0 = allB.Where(b => hanoi == null || hanoi.Contains((b[0] + b[2]) / 2, (b[1] + b[3]) / 2)).ToList();
    // A point 3000 mm beyond the rightmost wall, at the walls' vertical middle, marks the right
    // side as the front.
    double wx = walls0.Max(b => b[2]) + 3000, wyc = (walls0.Min(b => b[1]) + walls0.Max(b => b[3])) / 2;
    Line("PHONGCACH", "M", $"{F(wx)},{F(wyc)}", "");
    // M stores the chosen side under pcMatTien, and it must read "R". The later A removes the key
    // and restores detection.
    KcCad.Load(doc).S.TryGetValue("pcMatTien", out var hung);
    var gRight = KtMatStyle.Detect(doc);
    Line("PHONGCACH", "M", "A", "");                // A = tự động: bỏ hướng chủ ý, trả lại nhận diện
    bool hasDir = KcCad.Load(doc).S.TryGetValue("pcMatTien", out _);
    Ok(hung == "R" && gRight.FrontDir == 'R' && !gRight.FrontAuto && !hasDir && KtMatStyle.Detect(doc).FrontDir == 'D',
       $"M bấm phía phải nhà → mặt tiền {gRight.FrontName} (cột mặt tiền {gRight.Front.Count}); A → tự động {KtMatStyle.Detect(doc).FrontName}");
  }

  /// Cảnh tam giác đơn giản cho bài thử: hộp, mỗi mặt hai tam giác, kèm vật liệu
  sealed class Sc {
    /// <summary>
    /// T holds one triangle per entry as nine coordinates, and M holds the matching material index
    /// at the same position. Mat returns the index of the material it adds.
    /// </summary>
    public List<double[]> T = new(); public List<int> M = new(); public List<KtRayRender.Mat> Mats = new();
    public int Mat(int rgb, double[]? emit = null) { Mats.Add(new KtRayRender.Mat { Rgb = rgb, Emit = emit }); return Mats.Count - 1; }
    // tứ giác a-b-c-d → hai tam giác cùng vật liệu
    public void Quad(double[] a, double[] b, double[] c, double[] d, int m) { T.Add(new[] { a[0], a[1], a[2], b[0], b[1], b[2], c[0], c[1], c[2] }); M.Add(m); T.Add(new[] { a[0], a[1], a[2], c[0], c[1], c[2], d[0], d[1], d[2] }); M.Add(m); }
    /// <summary>
    /// Quad splits a-b-c-d into the triangles a-b-c and a-c-d. Box emits its six faces this way,
    /// giving twelve triangles in one material.
    /// </summary>
    public void Box(double x0, double y0, double z0, double x1, double y1, double z1, int m) {
      double[] p(double x, double y, double z) => new[] { x, y, z };
      Quad(p(x0,y0,z0),p(x1,y0,z0),p(x1,y1,z0),p(x0,y1,z0),m); Quad(p(x0,y0,z1),p(x0,y1,z1),p(x1,y1,z1),p(x1,y0,z1),m);
      Quad(p(x0,y0,z0),p(x0,y0,z1),p(x1,y0,z1),p(x1,y0,z0),m); Quad(p(x0,y1,z0),p(x1,y1,z0),p(x1,y1,z1),p(x0,y1,z1),m);
      Quad(p(x0,y0,z0),p(x0,y1,z0),p(x0,y1,z1),p(x0,y0,z1),m); Quad(p(x1,y0,z0),p(x1,y0,z1),p(x1,y1,z1),p(x1,y1,z0),m);
    }
  }
}
