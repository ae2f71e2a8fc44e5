using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using SkiaSharp;
using TorvoLia;

namespace Dalmerix.Studio;

// Lưới tự động <dalmerix --headless sec3d>: nét nhìn thấy / nét xa / nét khuất của mặt
// cắt và mặt đứng dựng từ mô hình 3D (KtSection.Build). Tự kiểm: đủ loại nét, khóa
// đầu vào giữ qua ghi / đọc, giữ chữ và DIM, mẫu cắt vật liệu, ảnh PNG xem thử.
public static class HeadlessSec3D {
  static void Box(Model3D m, double x0, double y0, double z0, double x1, double y1,
    double z1, object owner, string cat) {
    void Quad(double[] q) {// bốn đỉnh chu vi (x,y,z) + pháp hướng ra + viền 4 cạnh
      m.Items.Add(new Model3D.Item {
        Face = true, Owner = owner, Cat = cat, Outward = true, SolidEdge = true,
        P = new[] { q[0], q[1], q[2], q[3], q[4], q[5], q[6], q[7], q[8],
                    q[0], q[1], q[2], q[6], q[7], q[8], q[9], q[10], q[11] }.Select(v => (float)v).ToArray(),
        Edges = new List<float[]>{ new[] { q[0], q[1], q[2], q[3], q[4], q[5],
          q[6], q[7], q[8], q[9], q[10], q[11], q[0], q[1], q[2] }.Select(v => (float)v).ToArray() }
      });
    }
    Quad(new[] { x0, y0, z0, x1, y0, z0, x1, y0, z1, x0, y0, z1 });             // dưới
    Quad(new[] { x1, y1, z0, x0, y1, z0, x0, y1, z1, x1, y1, z1 });             // trên
    Quad(new[] { x0, y1, z0, x0, y0, z0, x0, y0, z1, x0, y1, z1 });             // trái
    Quad(new[] { x1, y0, z0, x1, y1, z0, x1, y1, z1, x1, y0, z1 });             // phải
    Quad(new[] { x0, y0, z1, x1, y0, z1, x1, y1, z1, x0, y1, z1 });             // trước
    Quad(new[] { x0, y1, z0, x1, y1, z0, x1, y0, z0, x0, y0, z0 });             // sau
  }

  // Cọc tự kiểm bằng khối dựng tay (Model3D + Box ở trên): hai tường cùng loại thẳng
  // hàng thì bỏ nét nối; tường + cột (khác loại) thì giữ nét nối.
  static void Synth(Action<bool, string> ok) {
    Func<KtProject3D.Result, double, int> Win = (r, u) => r.Seen.Count(s => Math.Abs(s[0] - u) < 2
      && Math.Abs(s[2] - u) < 2 && Math.Abs(s[3] - s[1]) > 100); // cạnh đứng tại u
    var m1 = new Model3D(); Box(m1, 0, 0, 0, 3000, 200, 3000, "W1", "TUONG");
    Box(m1, 3000, 0, 0, 6000, 200, 3000, "W2", "TUONG");
    var c1 = KtProject3D.Run(m1, -500, -1000, 1, 0, 0, 1, 7000, 10000, false);
    var m2 = new Model3D(); Box(m2, 0, 0, 0, 3000, 200, 3000, "W1", "TUONG");
    Box(m2, 3000, 0, 0, 6000, 200, 3000, "C1", "COT");
    var c2 = KtProject3D.Run(m2, -500, -1000, 1, 0, 0, 1, 7000, 10000, false);
    ok(Win(c1, 3500) == 0 && c1.Seams >= 1 && Win(c1, 500) > 0 && Win(c2, 3500) > 0,
      "nét 3D: đường nối hai tường thẳng hàng cùng loại bỏ (" + c1.Seams
      + " cạnh, còn " + Win(c1, 3500) + " nét ở chỗ nối), tường + cột (khác loại) giữ nét nối (" + Win(c2, 3500) + ")");
    // A2 — nét khuất: cột đứng sau tường; chỉ các loại được chọn mới cho nét khuất,
    // chỉ chọn loại tường thì không có nét khuất nào.
    var m3 = new Model3D(); Box(m3, 0, 0, 0, 6000, 200, 3000, "W", "TUONG");
    Box(m3, 2000, 1000, 0, 2400, 1400, 2800, "C", "COT");
    Func<KtProject3D.Result, double, int> Hid = (r, u) => r.Hidden.Count(s => Math.Abs(s[0] - u) < 2
      && Math.Abs(s[2] - u) < 2 && Math.Abs(s[3] - s[1]) > 100); // cạnh đứng tại u
    var hOff3 = KtProject3D.Run(m3, -500, -1000, 1, 0, 0, 1, 7000, 10000, false);
    var hOn3 = KtProject3D.Run(m3, -500, -1000, 1, 0, 0, 1, 7000, 10000, false, double.NegativeInfinity, 0, new[] { "MONG", "DAM", "COT" });
    var hHide = KtProject3D.Run(m3, -500, -1000, 1, 0, 0, 1, 7000, 10000, false, double.NegativeInfinity, 0, new[] { "TUONG" });
    ok(hOff3.Hidden.Count == 0 && Hid(hOn3, 2500) > 0 && Hid(hOn3, 2900) > 0
       && hOn3.Hidden.All(s => s[0] > 2400 && s[0] < 3000 && s[2] > 2400 && s[2] < 3000)
       && Win(hOn3, 2500) == 0 && hHide.Hidden.Count == 0,
      "nét khuất: cột sau tường — tắt 0 nét, loại kết cấu " + hOn3.Hidden.Count
      + " nét (cạnh đứng u 2500 / 2900, không cạnh sau của tường), chỉ loại tường " + hHide.Hidden.Count);
    // A1 — nét xa theo độ sâu (mốc = mặt tường gần nhất): tường sau xa hơn 3 000 →
    // nét xa; tường trước giữ nét thường; tắt → không có nét xa.
    var m4 = new Model3D(); Box(m4, 0, 0, 0, 6000, 200, 1000, "A", "TUONG");
    Box(m4, 0, 5000, 0, 6000, 5200, 3000, "B", "TUONG");
    var far3 = KtProject3D.Run(m4, -500, -1000, 1, 0, 0, 1, 7000, 10000, false);
    var onf3 = KtProject3D.Run(m4, -500, -1000, 1, 0, 0, 1, 7000, 10000, false, double.NegativeInfinity, 3000);
    Func<List<double[]>, bool> Far5k = l => l.Any(s => Math.Abs(s[1] - 3000) < 2
      && Math.Abs(s[3] - 3000) < 2 && Math.Abs(s[2] - s[0]) > 5000); // đỉnh tường sau
    Func<List<double[]>, bool> Near2 = l => l.Any(s => Math.Abs(s[1] - 1000) < 2
      && Math.Abs(s[3] - 1000) < 2 && Math.Abs(s[2] - s[0]) > 5000); // tường trước: vẫn nét thường
    ok(far3.Far.Count == 0 && Far5k(far3.Seen) && Far5k(onf3.Far) && !Far5k(onf3.Seen) && Near2(onf3.Seen) && !Near2(onf3.Far),
      "nét xa 3 000 mm (mặt đứng — mốc = mặt tường gần nhất): tường sau (sâu 6 000) → " + onf3.Far.Count
      + " nét xa, tường trước giữ nét thường; tắt → 0 nét xa");
  }

  // Mặt cắt / mặt đứng từ mô hình 3D: đủ ba loại nét; đầu vào ghi / đọc giữ khóa;
  // giữ chữ và DIM; vùng cắt tô; mẫu cắt vật liệu; PNG xem thử.
  public static int Run(string dir, string dwg, string[] rest, StringBuilder log) {
    Directory.CreateDirectory(dir); int bad = 0;
    Action<bool, string> ok = (b, s) => { log.AppendLine((b ? "  ĐẠT  " : "  SAI   ") + s); if (!b) bad++; };
    try { Synth(ok); } catch (Exception ex) { ok(false, "nét 3D tổng hợp: " + ex.Message); }
    var doc = DalmerixCad.Open(dwg);
    // roof — tường kéo lên tới mặt dưới mái dốc.
    if (rest.Length > 0 && rest[0] == "roof") {
      var st2 = KcCad.Load(doc);
      bool windowed = TorvoLia.Storeys.Get(st2).Any(t => t.HasRegion);
      var r4 = Kt3D.Build(doc, new Kt3D.Opts { AtFirst = true, QuadOnly = true,
        Win = windowed ? null : new[] { -1e15, -1e15, 1e15, 1e15 } });
      int ceil = r4.Parts.Count(q => q.What == "tường bám mái");
      log.AppendLine("  tường bám mái: " + ceil + " khối; mái: " + r4.Roofs + "; tường: " + r4.Walls);
      ok(ceil > 0, "có tường kéo lên tới mặt dưới mái dốc BTCT");
      log.AppendLine("sec3d: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
      return bad != 0 ? 1 : 0;
    }
    double[] P1, P2, VV; bool elevOnly = false;
    if (rest.Length >= 6) { // P1x P1y P2x P2y Vx Vy [elev]
      var a = rest.Take(6).Select(s => double.Parse(s, CI)).ToArray();
      P1 = new[] { a[0], a[1] }; P2 = new[] { a[2], a[3] }; VV = new[] { a[4], a[5] };
      elevOnly = rest.Length > 6 && rest[6] == "elev";
    } else { // cắt ngang giữa tầng có vùng thứ hai (không có thì tầng có vùng đầu tiên)
      var tier = TorvoLia.Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).Skip(1).FirstOrDefault()
        ?? TorvoLia.Storeys.Get(KcCad.Load(doc)).FirstOrDefault(t => t.HasRegion);
      if (tier == null) { log.AppendLine("  LỖI: bản vẽ chưa khai báo tầng có vùng"); return 1; }
      double ym = (tier.Y0 + tier.Y1) / 2;
      P1 = new[] { tier.X0, ym }; P2 = new[] { tier.X1, ym }; VV = new[] { 0.0, 1 };
    }
    foreach (bool elev in (elevOnly ? new[] { true } : new[] { false, true })) { // cắt trước, rồi mặt đứng
    var P = P1; var Q = P2; var V = VV;
    // mặt đứng: tuyến lệch 200 mm ra ngoài mép dưới của tầng
    if (elev && !elevOnly) { var tier2 = TorvoLia.Storeys.Get(KcCad.Load(doc)).Where(t => t.HasRegion).Skip(1).FirstOrDefault()
        ?? TorvoLia.Storeys.Get(KcCad.Load(doc)).First(t => t.HasRegion);
      P = new[] { tier2.X0, tier2.Y0 - 200 }; Q = new[] { tier2.X1, tier2.Y0 - 200 }; V = new[] { 0.0, 1 }; }
    string tag = elev ? "md" : "mc";
    var res = new Dictionary<string, KtSection.Result>();
    foreach (var ext in new[] { "quytac", "3d", "3dx" }) { // thường / 3D không xa / 3D có nét xa+khuất
      var p = new KtSection.In { V = KtSection.Defaults() };
      if (elev) { p.V.Insert(0, new KeyValuePair<string, string>("kind", "elev")); p.Set("depth", "30000"); p.Set("name", "MẶT ĐỨNG THỬ"); }
      else { p.Set("name", "T-T"); p.Set("depth", "6000"); }
      p.Set("axes", "1");
      if (ext != "quytac") p.Set("src3d", "1");
      if (ext == "3dx") { p.Set("far", elev ? "3000" : "2000"); p.Set("hid", "2"); }
      p.P1 = P; p.P2 = Q; p.VV = V; p.PZ = new[] { 0, -900000.0 };
      var sw = Stopwatch.StartNew();
      var r = KtSection.Build(doc, p);
      log.AppendLine("  " + tag + " " + ext + ": " + (r.Err ?? r.Msg) + " — "
        + r.Ents.Count + " đối tượng, " + sw.ElapsedMilliseconds + " ms");
      res[ext] = r;
      if (r.Err == null) Png(doc, r.Ents, Path.Combine(dir, "sec3d_" + tag + "_" + ext + ".png"));
      // đầu vào: "far" · "hid" · "src3d" ghi rồi đọc lại giữ nguyên
      if (ext == "3d") { var r2 = KtSection.Parse(KtSection.Format(p));
        ok(r2 != null && r2.S("src3d") == "1", tag + ": đầu vào ghi / đọc giữ khóa src3d"); }
      if (ext == "3dx") { var r2 = KtSection.Parse(KtSection.Format(p));
        ok(r2 != null && r2.S("far") == p.S("far") && r2.S("hid") == "2", tag + ": đầu vào ghi / đọc giữ nét xa / nét khuất"); }
    }
    var rx = res["3dx"];
    if (rx.Err == null) {
      int nFar = rx.Ents.Count(e => e is Line l && l.Layer != null && l.Layer.Name == "KT-NHIN-XA");
      var nFarL = rx.Ents.OfType<Line>().Where(l => l.Layer != null && l.Layer.Name == "KT-KHUAT").ToList();
      int nLine = rx.Ents.Count(e => e is Line l && l.Layer != null && l.Layer.Name == "KT-NHIN");
      ok(nFar > 0 && nFarL.Count > 0 && nFarL.All(l => l.LineTypeScale > 1.0)
         && nFarL[0].Layer.LineType != null && nFarL[0].Layer.LineType.Name.StartsWith("KT-02")
         && rx.Msg.Contains("nét xa") && rx.Msg.Contains("nét khuất"),
        tag + ": nét xa " + nFar + " (KT-NHIN-XA), nét khuất " + nFarL.Count + " (KT-KHUAT "
        + (nFarL.Count > 0 && nFarL[0].Layer.LineType != null ? nFarL[0].Layer.LineType.Name : "-")
        + ", tỉ lệ " + (nFarL.Count > 0 ? nFarL[0].LineTypeScale.ToString("0.##", CI) : "-") + "), nét gần " + nLine
        + " — " + Short(rx.Msg));
    }
    var rq = res["quytac"]; var r3 = res["3d"];
    if (rq.Err != null || r3.Err != null) { ok(false, tag + ": vẽ lỗi"); continue; }
    ok(r3.Msg.Contains("hình từ mô hình 3D"), tag + ": chế độ 3D chạy (" + Short(r3.Msg) + ")");
    int nt1 = rq.Ents.Count(e => e is TextEntity || e is MText);
    int nt2 = r3.Ents.Count(e => e is TextEntity || e is MText);
    ok(nt2 == nt1, tag + ": giữ đủ chữ ghi chú " + nt2 + " / " + nt1);
    int n1 = rq.Ents.Count(e => e is Dimension);
    int n2 = r3.Ents.Count(e => e is Dimension);
    ok(n2 == n1, tag + ": giữ đủ DIM " + n2 + " / " + n1);
    int n3 = r3.Ents.Count(e => e is Line l && l.Layer != null && l.Layer.Name == "KT-NHIN");
    ok(n3 > 20, tag + ": nét nhìn thấy từ mô hình 3D: " + n3);
    if (!elev)
      ok(r3.Ents.Any(e => e is Hatch), tag + ": có vùng cắt tô (" + r3.Ents.Count(e => e is Hatch) + " hatch)");
    }
    // A3 — mẫu cắt vật liệu: mã hóa ghi / đọc, lớp hoàn thiện tự suy; gán vật liệu cho
    // tường → hatch mặt cắt theo mẫu cắt; hoàn tác trả hatch như cũ.
    if (!elevOnly) {
      var mat = new DMat { Name = "Thử mẫu cắt", Cut = 8 };
      var back = DMat.Decode("x", mat.Encode());
      ok(back != null && back.Cut == 8 && DMat.Decode("x", new DMat().Encode()).Cut == -1
         && new DMat { Name = "Ốp đá granite", Cat = "Đá" }.FinishCut == 4
         && new DMat { Name = "Vữa xi măng" }.FinishCut == 0
         && new DMat { Name = "Tấm cách nhiệt XPS" }.FinishCut == 8
         && new DMat { Name = "Vữa xi măng", Cut = 7 }.FinishCut == 7,
        "mẫu cắt vật liệu: mã hóa \"cut=\" ghi / đọc, tự cho lớp hoàn thiện (ốp đá → đá, vữa → viền, XPS → cách nhiệt, đặt riêng thắng)");
      Func<string, KtSection.Result> MCof = src3d => {
        var pm = new KtSection.In { V = KtSection.Defaults() };
        pm.Set("name", "T-T"); pm.Set("depth", "6000"); pm.Set("axes", "1"); pm.Set("src3d", src3d);
        pm.P1 = P1; pm.P2 = P2; pm.VV = VV; pm.PZ = new[] { 0, -900000.0 };
        return KtSection.Build(doc, pm);
      };
      Func<KtSection.Result> mcR = () => MCof("1");
      Func<KtSection.Result, string, int> Hl = (r, n) => r.Ents.OfType<Hatch>().Count(h => h.Pattern != null && h.Pattern.Name == n);
      var rM0 = mcR(); var rQ0 = MCof("0");
      var ed = new CadEditor(doc, CadScene.From(doc, "sec3dcut"));
      var wlist = doc.Entities.Where(e => KtModel.IsWall(e) && !e.IsInvisible).ToList();
      ed.Begin("Mẫu cắt");
      try { KtMaterials.Put(ed, mat); KtMaterials.Assign(ed, wlist, mat.Name); }
      finally { ed.End(); }
      var rWm = mcR(); var rQm = MCof("0");
      if (rQm.Err == null) Png(doc, rQm.Ents, Path.Combine(dir, "sec3d_mcqt_maucat.png"));
      ok(rQ0.Err == null && rQm.Err == null && Hl(rQ0, "KT-GACH") > 0 && Hl(rQ0, "KT-CACHNHIET") == 0
         && Hl(rQm, "KT-CACHNHIET") > 0 && Hl(rQm, "KT-GACH") < Hl(rQ0, "KT-GACH"),
        "mc theo quy tắc: tường cắt theo mẫu cắt vật liệu — KT-CACHNHIET " + Hl(rQ0, "KT-CACHNHIET")
        + " → " + Hl(rQm, "KT-CACHNHIET") + ", KT-GACH " + Hl(rQ0, "KT-GACH") + " → " + Hl(rQm, "KT-GACH"));
      if (rWm.Err == null) Png(doc, rWm.Ents, Path.Combine(dir, "sec3d_mc_maucat.png"));
      ok(rM0.Err == null && rWm.Err == null && wlist.Count > 0 && Hl(rM0, "KT-GACH") > 0
         && Hl(rM0, "KT-CACHNHIET") == 0 && Hl(rWm, "KT-CACHNHIET") > 0
         && Hl(rWm, "KT-GACH") < Hl(rM0, "KT-GACH") && (rWm.Msg ?? "").Contains("mẫu cắt vật liệu"),
        "mc: gán vật liệu mẫu cắt \"Cách nhiệt\" cho " + wlist.Count
        + " tường → hatch KT-CACHNHIET " + Hl(rM0, "KT-CACHNHIET") + " → " + Hl(rWm, "KT-CACHNHIET")
        + ", KT-GACH " + Hl(rM0, "KT-GACH") + " → " + Hl(rWm, "KT-GACH") + " — " + Short(rWm.Msg));
      ed.Undo();
      var rR0 = mcR(); var rQRa = MCof("0");
      ok(rQRa.Err == null && Hl(rQRa, "KT-CACHNHIET") == 0 && Hl(rQRa, "KT-GACH") == Hl(rQ0, "KT-GACH"),
        "mc theo quy tắc: hoàn tác → hatch như cũ (KT-GACH " + Hl(rQRa, "KT-GACH") + ")");
      ok(rR0.Err == null && Hl(rR0, "KT-CACHNHIET") == 0 && Hl(rR0, "KT-GACH") == Hl(rM0, "KT-GACH"),
        "mc: hoàn tác gán vật liệu → hatch như cũ (KT-GACH " + Hl(rR0, "KT-GACH") + ")");
    }
    log.AppendLine("sec3d: " + (bad == 0 ? "ĐẠT" : bad + " lỗi"));
    return bad != 0 ? 1 : 0;
  }

  static string Short(string s) { s = s ?? ""; return s.Length > 300 ? s.Substring(0, 300) + "…" : s; }

  // PNG nền trắng từ tập đối tượng mặt cắt — thêm tạm vào bản vẽ để gọi
  // SceneRenderer cho đúng bộ nét như khi xuất; bỏ ngay sau.
  static void Png(CadDocument src, List<Entity> ents, string path) {
    double[] e = { 1e300, 1e300, -1e300, -1e300 };
    foreach (var t in ents) {
      double[] t2 = null;
      if (t is Line l) t2 = new[] { Math.Min(l.StartPoint.X, l.EndPoint.X),
        Math.Min(l.StartPoint.Y, l.EndPoint.Y), Math.Max(l.StartPoint.X, l.EndPoint.X),
        Math.Max(l.StartPoint.Y, l.EndPoint.Y) };
      else if (t is ACadSharp.Entities.LwPolyline q && q.Vertices.Count > 0)
        t2 = new[] { q.Vertices.Min(v => v.Location.X), q.Vertices.Min(v => v.Location.Y),
          q.Vertices.Max(v => v.Location.X), q.Vertices.Max(v => v.Location.Y) };
      if (t2 == null || t2[3] > -7e5) continue; // khung chỉ lấy phần hình đặt dưới −700 000
      e[0] = Math.Min(e[0], t2[0]); e[1] = Math.Min(e[1], t2[1]);
      e[2] = Math.Max(e[2], t2[2]); e[3] = Math.Max(e[3], t2[3]);
    }
    if (e[0] > e[2]) return;
    foreach (var t in ents) src.Entities.Add(t);
    try {
      var scene = CadScene.From(src, "sec3d");
      double kS = 0.06, pad = 40;
      int w = (int)Math.Min(6000, (e[2] - e[0]) * kS + pad), h = (int)Math.Min(6000, (e[3] - e[1]) * kS + pad);
      kS = Math.Min((w - pad) / (e[2] - e[0]), (h - pad) / (e[3] - e[1]));
      var xf = new ViewXf { W = w, H = h, K = kS, Cx = (e[0] + e[2]) / 2, Cy = (e[1] + e[3]) / 2 };
      var rs = new RenderStyle { Background = SKColors.White,
        Map = c => c.Red + c.Green + c.Blue > 600 ? SKColors.Black : new SKColor((byte)(c.Red * 0.7), (byte)(c.Green * 0.7), (byte)(c.Blue * 0.7)),
        Print = true, Widths = new[] { 1f, 1.6f, 2.4f } };
      using (var surf = SKSurface.Create(new SKImageInfo(w, h))) {
        SceneRenderer.Render(surf.Canvas, scene.Scene, xf, null, rs, true, 1);
        using (var img = surf.Snapshot())
        using (var data = img.Encode(SKEncodedImageFormat.Png, 90))
        using (var fs = File.Create(path)) data.SaveTo(fs);
      }
    } finally { foreach (var t in ents) src.Entities.Remove(t); }
  }

  static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
}
