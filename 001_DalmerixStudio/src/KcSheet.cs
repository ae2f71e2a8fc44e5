using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using static TorvoLia.SheetShop;

namespace Dalmerix.Studio;

/// <summary>Tờ kết cấu: thu các hình kết cấu đã vẽ (vùng tầng, chi tiết VNM_CT) thành hộp, dàn lên tờ
///(SheetPacker), rồi dựng khung tờ VNM_TO_… trên Model (bản sao hình trong khối) hoặc Layout (khung nhìn).</summary>
public static class KcSheet {
  private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

  /// <summary>Khối mới mang các đối tượng cho sẵn, gốc tại (0, 0); một bước hoàn tác.</summary>
  public static BlockRecord NewBlock(CadEditor ed, string name, List<Entity> ents) {
    var br = new BlockRecord(name) { BlockEntity = { BasePoint = XYZ.Zero } };
    foreach (var e in ents) br.Entities.Add(e);
    ed.RunFn("Tạo block " + name, () => { if (!ed.Doc.BlockRecords.Contains(name)) ed.Doc.BlockRecords.Add(br); }, () => { });
    return br;
  }

  /// <summary>Thẻ tờ: loại, số hiệu, tên, khổ giấy, thang.</summary>
  public static object[] SetTag(string kind, string no, string title, string paper, double k) => [kind, no ?? "", title ?? "", paper ?? "", k];

  /// <summary>Chèn khối tại (x, y) theo thang k trên lớp 0, gắn thẻ tờ.</summary>
  public static Insert Place(CadDocument doc, BlockRecord blk, double x, double y, double k, object[] tag) {
    var ins = CadEditor.InsertOf(blk);
    ins.InsertPoint = new XYZ(x, y, 0); ins.XScale = ins.YScale = ins.ZScale = k;
    if (doc.Layers.TryGetValue("0", out var lr)) ins.Layer = lr;
    if (tag != null) Kx.Set(ins, SheetCmds.SetApp, tag);
    return ins;
  }

  /// <summary>Khung bao (minX, minY, maxX, maxY) của từng đối tượng Model tính được.</summary>
  public static Dictionary<Entity, double[]> Boxes(CadEditor ed) {
    var r = new Dictionary<Entity, double[]>(ReferenceEqualityComparer.Instance);
    foreach (var e in ed.Doc.Entities) {
      double[] b;
      try { b = KtDoors.EntBox(e); } catch { b = null; }
      if (b != null) r[e] = b;
    }
    return r;
  }

  /// <summary>Các lớp cấu kiện kết cấu (bảng lớp của bộ vẽ) có trong bản vẽ.</summary>
  public static HashSet<Layer> MemberLayers(CadDocument doc) {
    var names = new HashSet<string>(Acad.Lay.Keys.Select(Acad.LayerName), StringComparer.OrdinalIgnoreCase);
    return new HashSet<Layer>(doc.Layers.Where(l => names.Contains(l.Name)));
  }

  /// <summary>Chữ ký (KcCad.StoreySig) các tầng có vùng chứa cấu kiện kết cấu hay đối tượng trên lớp cấu kiện.</summary>
  public static HashSet<string> StoreysWithKc(CadDocument doc, Project prj) {
    var r = new HashSet<string>();
    var list = Storeys.Get(prj).Where(t => t.HasRegion).ToList();
    if (list.Count == 0) return r;
    var pts = new List<double[]>();
    foreach (var m in KcMembers.All(doc, prj)) pts.Add([m.X, m.Y]);
    var member = MemberLayers(doc);
    foreach (var e in doc.Entities) {
      if (e.Layer == null || !member.Contains(e.Layer) || KcCad.HasApp(e, KcCad.StoreyApp)) continue;
      double[] b;
      try { b = KtDoors.EntBox(e); } catch { continue; }
      if (b != null) pts.Add([(b[0] + b[2])/2, (b[1] + b[3])/2]);
    }
    foreach (var t in list)
      if (pts.Any(p => t.Contains(p[0], p[1]))) r.Add(KcCad.StoreySig(t));
    return r;
  }

  /// <summary>Hộp các hình kết cấu: mặt bằng từng tầng kết cấu có cấu kiện (thang sLay), rồi từng chi tiết
  ///VNM_CT (thang sDet), theo thứ tự trong bản vẽ.</summary>
  public static List<SheetBox> Collect(CadEditor ed, Project prj, SheetCmds.Opt o) {
    var doc = ed.Doc;
    var r = new List<SheetBox>();
    if (o.Plans) {
      var kc = StoreysWithKc(doc, prj);
      double s = TorvoLia.Ctx.G("sLay") > 0 ? TorvoLia.Ctx.G("sLay") : 100;
      foreach (var t in Storeys.Get(prj).Where(x => x.HasRegion && !x.Arch && kc.Contains(KcCad.StoreySig(x))).OrderBy(x => x.Elev))
        r.Add(new SheetBox { X0 = t.X0, Y0 = t.Y0, X1 = t.X1, Y1 = t.Y1, Scale = s, Plan = true,
          Title = Storeys.Title(t), Tag = t });
    }
    if (o.Details) {
      double s = TorvoLia.Ctx.G("sDet") > 0 ? TorvoLia.Ctx.G("sDet") : 25;
      var det = new Dictionary<string, double[]>();
      var order = new List<string>();
      var names = new Dictionary<string, string>();
      foreach (var e in doc.Entities) {
        var v = Kx.Values(e, Acad.DetailApp);
        if (v.Count < 5) continue;
        double[] b;
        try { b = KtDoors.EntBox(e); } catch { continue; }
        if (b == null) continue;
        // Một hình = cùng cấu kiện, cùng gốc chi tiết, cùng số thứ tự hình.
        string key = string.Join("|", v.Take(5).Select(x => Convert.ToString(x, IC)));
        if (!det.TryGetValue(key, out var q)) { det[key] = (double[])b.Clone(); order.Add(key); names[key] = Convert.ToString(v[0], IC) + "|" + Convert.ToString(v[1], IC); continue; }
        q[0] = Math.Min(q[0], b[0]); q[1] = Math.Min(q[1], b[1]); q[2] = Math.Max(q[2], b[2]); q[3] = Math.Max(q[3], b[3]);
      }
      foreach (var key in order) {
        var q = det[key];
        r.Add(new SheetBox { X0 = q[0], Y0 = q[1], X1 = q[2], Y1 = q[3], Scale = s, Group = names[key], Title = "CHI TIẾT " + names[key].Split('|')[1] });
      }
    }
    for (var i = 0; i < r.Count; i++) r[i].Order = i;
    return r;
  }

  /// <summary>Dàn các hộp lên tờ: <paramref name="err"/> đánh dấu trước khi dàn; có khổ đứng thì dàn theo hướng.
  ///<paramref name="boxes"/> nhận lại các hộp đã dàn (kể cả mảnh tách).</summary>
  public static List<Sheet> Pack(CadEditor ed, Project prj, SheetCmds.Opt o, Paper paper, ref List<SheetBox> boxes,
      Action<List<SheetBox>> err, List<string> warn, bool sharePlans, bool kindBreak, Paper port) {
    err?.Invoke(boxes);
    int back = o.Dense ? 1000 : SheetPacker.Back;
    var sheets = port != null ? SheetPacker.PackOriented(boxes, paper, port, warn, back)
      : SheetPacker.Pack(boxes, paper, warn, sharePlans, back, kindBreak, kindBreak);
    boxes = sheets.SelectMany(s => s.Boxes).ToList();
    return sheets;
  }

  static List<Info> Infos(List<Sheet> sheets) =>
    sheets.Select(s => new Info { No = s.No, Title = s.Title, Scale = SheetCmds.ScaleText(s), S = s }).ToList();

  static Info IndexOf(SheetCmds.Opt o) => new Info { No = o.Prefix + "00", Title = o.IndexTitle, Scale = "" };

  /// <summary>Dàn trên Model, phía trên bản vẽ: khung tờ VNM_TO_… (thang tờ) và khối hình chép các đối tượng
  ///của từng hộp (bản gốc giữ nguyên). Trả số đối tượng đã chép.</summary>
  public static int RunModel(CadEditor ed, Project prj, SheetCmds.Opt o, Paper paper, List<Sheet> sheets, List<string> names) {
    var doc = ed.Doc;
    bool Ours(Entity e) { var v = Kx.Values(e, SheetCmds.SetApp); return v.Count > 0 && (Equals(v[0], o.KindTo) || Equals(v[0], o.KindHinh)); }
    if (o.Replace) ed.Delete(doc.Entities.Where(Ours).ToList());
    var boxes = Boxes(ed);
    if (boxes.Count == 0) return 0;
    double top = boxes.Values.Max(b => b[3]), left = boxes.Values.Min(b => b[0]);
    double y = top + 100000;                                // nằm trên bản vẽ nguồn
    string Bn(string bn) {                                  // tránh trùng tên khối
      if (!doc.BlockRecords.Contains(bn)) return bn;
      int n2 = 1; while (doc.BlockRecords.Contains(bn + "_" + n2)) n2++;
      return bn + "_" + n2;
    }
    var infos = Infos(sheets);
    var lead = new List<Entity>();
    int cnt = 0, seq = 0;
    for (var i = o.Index ? -1 : 0; i < sheets.Count; i++) {
      Sheet sh = i < 0 ? null : sheets[i];
      Info inf = i < 0 ? IndexOf(o) : infos[i];
      Paper p = sh?.Paper ?? paper;
      double K = sh != null ? SheetK(sh) : sheets.Count > 0 ? SheetK(sheets[0]) : 25;
      var blk = NewBlock(ed, Bn("VNM_TO_" + inf.No), KcCad.Emit(doc, Frame(p, inf, prj, i < 0 ? infos : null, o.IndexTitle), 0, 0, null, null));
      lead.Add(Place(doc, blk, left, y, K, SetTag(o.KindTo, inf.No, inf.Title, p.Name, K)));
      names.Add(inf.No);
      if (sh != null)
        foreach (var q in sh.Boxes) {
          var copy = new List<Entity>();
          foreach (var kv in boxes) {
            double cx = (kv.Value[0] + kv.Value[2])/2, cy = (kv.Value[1] + kv.Value[3])/2;
            if (cx < q.X0 || cx > q.X1 || cy < q.Y0 || cy > q.Y1) continue;
            try { copy.Add(ed.CloneEntity(kv.Key)); } catch { }
          }
          if (copy.Count == 0) continue;
          string nm; do nm = "VNM_HINH_" + (++seq).ToString("0000"); while (doc.BlockRecords.Contains(nm));
          var hb = NewBlock(ed, nm, copy);
          hb.BlockEntity.BasePoint = new XYZ(q.X0, q.Y0, 0);
          lead.Add(Place(doc, hb, left + q.PX*K, y + q.PY*K, K / q.Scale, SetTag(o.KindHinh, inf.No, q.Title, p.Name, K / q.Scale)));
          cnt += copy.Count;
        }
      left += p.W * K + 30 * K;
    }
    if (lead.Count > 0) ed.AddEntities(lead, "Dàn trang");
    return cnt;
  }

  /// <summary>Dàn lên Layout giấy thật: xóa các layout của lần trước (khóa <c>o.K("")</c>), rồi mỗi tờ
  ///một layout có khung và một khung nhìn cho mỗi hộp.</summary>
  public static void RunLayout(CadEditor ed, Project prj, SheetCmds.Opt o, Paper paper, List<Sheet> sheets, List<string> names) {
    var doc = ed.Doc;
    if (prj.S.TryGetValue(o.K(""), out var od) && !string.IsNullOrEmpty(od))
      foreach (var nm in od.Split('~').Where(x => x != ""))
        if (doc.Layouts.TryGet(nm, out var lo)) LayoutWriter.Delete(ed, lo);
    var infos = Infos(sheets);
    if (o.Index) {
      var ix = IndexOf(o);
      names.Add(ix.No);
      LayoutWriter.Create(ed, ix.No, paper, KcCad.Emit(doc, Frame(paper, ix, prj, infos, o.IndexTitle), 0, 0, null, null), []);
    }
    for (var k = 0; k < sheets.Count; k++) {
      var sh = sheets[k];
      var p = sh.Paper ?? paper;
      names.Add(sh.No);
      var vpls = sh.Boxes.Select(q => LayoutWriter.Viewport(doc, q.PX + q.PW/2, q.PY + q.PH/2, q.PW, q.PH,
        (q.X0 + q.X1)/2, (q.Y0 + q.Y1)/2, q.Scale)).ToList();
      LayoutWriter.Create(ed, sh.No, p, KcCad.Emit(doc, Frame(p, infos[k], prj, null, o.IndexTitle), 0, 0, null, null), vpls);
    }
  }
}
