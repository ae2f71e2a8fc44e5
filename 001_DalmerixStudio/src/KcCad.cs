/*
 * Keeps a structural-design project and its drawn output inside an ACadSharp CadDocument. Project
 * data is stored as string lines in a root-dictionary XRecord, and embedded slab plans are stored
 * in a sub-dictionary. Both are read back on load. TorvoLia drawings, which hold entity records in
 * mm, are turned into DWG entities by Emit, with layers, linetypes, text styles and the rebar-mark
 * block created on demand. Each generated group is tagged with XData: details with VNM_CT, tables
 * with VNM_TK, outlines and storey frames with their own app names. RefreshDrawn, Replace and
 * StoreyRefresh use these tags to find, delete and redraw a group as one undoable step through
 * CadEditor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace Dalmerix.Studio
{
  public static partial class KcCad
  {
    /// <summary>
    /// Name of the root-dictionary XRecord that holds the serialized project lines. Raw,
    /// StoreysRaw, Write and Save all look up this one entry.
    /// </summary>
    const string KEY = "VNM_DUAN";
    public static List<string> RawLines(CadDocument doc) { return Raw(doc); }
    static CultureInfo CI => CultureInfo.InvariantCulture;
    public const string TableApp = "VNM_TK"; // bảng thống kê cốt thép
    public static bool TestSample = false;   // true → bản vẽ trống nạp bộ móng mẫu (dùng khi test)
    public const string SlabRunDict = "VNM_SANMB";
    public const string StripApp = "VNM_GIAO";
    public const string BeamApp = "VNM_GIAODAM";
    public const string StoreyApp = "VNM_TANG";

    /// <summary>
    /// Rows are the group (0–3, from Group) and columns are the role (0–2). Only Weight reads this
    /// table, and it clamps both indexes. For example, group 3 and role 1 give 30, which is cast to
    /// LineWeightType.
    /// </summary>
    static readonly int[,] W = { { 13, 25, 50 }, { 18, 35, 70 }, { 25, 50, 100 }, { 13, 30, 40 } };

    /// <summary>
    /// Cached across documents. The library block is reopened only when KeyBlockFile returns a
    /// different path.
    /// </summary>
    static BlockRecord keySrc; static string keySrcFile;
    /// <summary>
    /// Built on the first call to Ansi31 and then shared by every hatch that asks for ANSI31.
    /// </summary>
    static HatchPattern ansi31;                // mặt cắt BÊ TÔNG

    // ---- Đọc / ghi dữ liệu dự án trong file DWG (đối tượng XRecord trong Root Dictionary) ----
    static List<string> Raw(CadDocument doc)
    {
      var lines = new List<string>();
      // If anything throws, the lines gathered so far are returned. An empty list is what Load
      // treats as "no saved project".
      try
      {
        XRecord xr;
        // Each entry value is converted with the invariant culture, so numbers come back in the
        // same text form on every machine. A null conversion becomes an empty line so the line
        // positions stay aligned.
        if (doc.RootDictionary != null && doc.RootDictionary.TryGetEntry(KEY, out xr))
          foreach (var en in xr.Entries) lines.Add(Convert.ToString(en.Value, CI) ?? "");
      }
      catch { }
      return lines;
    }

    public static string StoreysRaw(CadDocument doc)
    {
      try
      {
        XRecord xr;
        if (doc != null && doc.RootDictionary != null && doc.RootDictionary.TryGetEntry(KEY, out xr))
          foreach (var en in xr.Entries)
          {
            var s = en.Value as string;
            // Returns the first string entry with this prefix as a whole. Returns an empty string
            // when there is no document, no record or no such entry.
            if (s != null && s.StartsWith("S|tangs|", StringComparison.Ordinal)) return s;
          }
      }
      catch { }
      return "";
    }

    static void Write(CadDocument doc, List<string> lines)
    {
      XRecord xr;
      // Creates the record on first save. Clearing it before writing means the record holds
      // exactly the given lines, in order, each as a code-1 string entry.
      if (!doc.RootDictionary.TryGetEntry(KEY, out xr))
      {
        xr = new XRecord(KEY);
        doc.RootDictionary.Add(xr);
      }
      xr.Clear();
      foreach (var ln in lines) xr.CreateEntry(1, ln); // 1 = value (string)
    }

    public static TorvoLia.Project SampleProject()
    {
      // Bản vẽ trống → nạp bộ móng mẫu để ra ngay kết quả
      var pj = TorvoLia.Project.Blank();
      pj.Items.Add(TorvoLia.Project.NewItem("don", "M1"));
      pj.Items.Add(TorvoLia.Project.NewItem("coc", "MC1"));
      pj.Items.Add(TorvoLia.Project.NewItem("bang", "MB1"));
      pj.Items.Add(TorvoLia.Project.NewItem("giang", "GM1"));
      pj.Items.Add(TorvoLia.Project.NewItem("cocbt", "C1"));
      pj.Sel = pj.Items[0].Id;
      return pj;
    }

    public static TorvoLia.Project Load(CadDocument doc, string title = null)
    {
      // LoadEmb refreshes the embedded slab-plan cache before the project is parsed, so it is
      // current for this document whatever the parse result.
      var lines = Raw(doc);
      LoadEmb(doc);
      var pj = lines.Count > 0 ? TorvoLia.Project.Parse(lines) : null;
      if (pj == null)
      {
        // Used when there are no stored lines or Parse yields null. A new project takes the
        // drawing title as its name, except for default-looking titles that start with "Drawing"
        // or "Bản vẽ".
        pj = TestSample ? SampleProject() : TorvoLia.Project.Blank();
        // project mới lấy tên bản vẽ
        if (!string.IsNullOrEmpty(title) && !title.StartsWith("Drawing", StringComparison.OrdinalIgnoreCase)
            && !title.StartsWith("Bản vẽ", StringComparison.OrdinalIgnoreCase)) pj.S["name"] = title;
      }
      return pj;
    }

    /// <summary>Mở dự án trong bản vẽ, đặt làm dự án hiện hành và ghi nhớ tên gốc của từng cấu kiện.</summary>
    public static TorvoLia.Project Open(CadEditor ed)
    {
      var pj = Load(ed.Doc, ed.Cs.Scene.Title);
      // PlanColumns and DrawDetail read the project through Ctx.Prj, so this must run before them.
      TorvoLia.Ctx.Prj = pj;
      // SyncBlocks compares OrigName with Name to find renamed items. It then resets OrigName, so
      // this snapshot marks the starting point for rename tracking.
      foreach (var mo in pj.Items) mo.OrigName = mo.Name;
      return pj;
    }

    public static void Save(CadEditor ed, TorvoLia.Project prj)
    {
      var doc = ed.Doc;
      var old = Raw(doc);
      var neu = prj.Serialize();
      // If the serialized lines match what is stored, nothing is written and no undo step is
      // recorded.
      if (old.SequenceEqual(neu)) return;
      XRecord xr;
      bool had = doc.RootDictionary.TryGetEntry(KEY, out xr);
      // Write runs inside RunFn, so the save can be undone. Undo writes back the old lines. If no
      // record existed before, undo writes an empty list, which leaves an empty record behind
      // rather than removing it.
      ed.RunFn("Lưu dự án kết cấu", () => { Write(doc, neu); }, () =>
      {
        if (had) Write(doc, old);
        else Write(doc, new List<string>());
      });
    }

    // ---- Nhóm nét / layer / linetype / text style ----
    static int Group(CadDocument doc)
    {
      try
      {
        XRecord xr;
        if (doc.RootDictionary.TryGetEntry("VNM_NHOMNET", out xr))
          foreach (var en in xr.Entries)
            if (en.Code == 90) return Math.Max(0, Math.Min(3, Convert.ToInt32(en.Value, CI)));
      }
      catch { }
      return 3;
    }

    static LineWeightType Weight(int grp, int role)
    {
      // Both indexes are clamped before the lookup, so out-of-range callers cannot index outside
      // W. For example, Weight(5, -1) reads W[3,0] = 13.
      return (LineWeightType)W[Math.Max(0, Math.Min(3, grp)), Math.Max(0, Math.Min(2, role))];
    }

    public static LineType EnsureLinetype(CadDocument doc, string name)
    {
      LineType t;
      // An existing linetype of that name is returned as is, even if its segments differ from the
      // ones below.
      if (doc.LineTypes.TryGetValue(name, out t)) return t;
      double[] segs; string desc;
      if (name == "ACAD_ISO02W100")
      {
        segs = new[] { 12.0, -3.0 };
        desc = "ISO dash __ __ __ __ __ __ __ __ __ __ __ __ __";
      }
      else if (name == "ACAD_ISO04W100")
      {
        segs = new[] { 24.0, -3.0, 0.5, -3.0 };
        desc = "ISO long-dash dot ____ . ____ . ____ . ____ . _";
      }
      else return null;
      t = new LineType(name) { Description = desc };
      // Positive lengths are dashes and negative lengths are gaps. The 0.5 in the second pattern
      // is the short dot between long dashes.
      foreach (var len in segs) t.AddSegment(new LineType.Segment { Length = len });
      doc.LineTypes.Add(t);
      return t;
    }

    static Layer EnsureLayer(CadDocument doc, string name, short aci, LineWeightType lw, string ltype, bool plot = true)
    {
      Layer ly;
      // An existing layer is returned untouched, so colour, weight and plot settings apply only
      // when the layer is first created.
      if (doc.Layers.TryGetValue(name, out ly)) return ly;
      ly = new Layer(name) { Color = new ACadSharp.Color(aci), LineWeight = lw, PlotFlag = plot };
      if (ltype != null)
      {
        var lt = EnsureLinetype(doc, ltype);
        if (lt != null) ly.LineType = lt;
      }
      doc.Layers.Add(ly);
      return ly;
    }

    public static Layer LayerOf(CadDocument doc, string key)
    {
      string n = TorvoLia.Acad.LayerName(key);
      Layer e;
      if (doc.Layers.TryGetValue(n, out e)) return e;
      // The line-weight group is read only when a layer has to be created.
      int grp = Group(doc);
      Tuple<string, short, int> lay;
      // The Lay table gives colour and role for known keys unless LayerOverride remaps that key.
      // The TRUC key also gets the CENTER linetype. Layers for MBTIM, VUNG and VP are created with
      // plotting turned off.
      if (TorvoLia.Acad.Lay.TryGetValue(key, out lay) && TorvoLia.Acad.LayerOverride?.ContainsKey(key) != true)
        return EnsureLayer(doc, n, lay.Item2, Weight(grp, lay.Item3), key == "TRUC" ? TorvoLia.Acad.LtName("CENTER") : null, key != "MBTIM" && key != "VUNG" && key != "VP");
      if (n == "KT-TRUC" || n == "KT-KYHIEU" || n == "KT-TENTRUC" || n == "KT-DIM")
      {
        // In group 3 the colour, weight and linetype name come from KtWalls.HsktRow. The weight is
        // cast straight to LineWeightType and does not go through the W table.
        if (grp == 3) { KtWalls.HsktRow(n, out short wc, out int ww, out string wl); return EnsureLayer(doc, n, wc, (LineWeightType)ww, n == "KT-TRUC" ? TorvoLia.Acad.LtName("CENTER") : null, true); }
        if (n == "KT-TRUC") return EnsureLayer(doc, n, 8, Weight(grp, 0), TorvoLia.Acad.LtName("CENTER"), true);
        // Outside group 3: KT-TENTRUC gets colour 3, KT-DIM gets colour 2 and KT-KYHIEU gets
        // colour 7. All three use the role-0 weight.
        return EnsureLayer(doc, n, (short)(n == "KT-TENTRUC" ? 3 : n == "KT-DIM" ? 2 : 7), Weight(grp, 0), null, true);
      }
      // Any other key falls back to colour 7 and the role-0 weight of the current group.
      return EnsureLayer(doc, n, 7, Weight(grp, 0), null, true);
    }

    internal static TextStyle TextStyleOf(CadDocument doc)
    {
      TextStyle st;
      if (doc.TextStyles.TryGetValue("DALMERIX", out st)) return st;
      // Created once per document with arial.ttf and width 0.8. Later calls return the existing
      // style even if someone has edited it.
      st = new TextStyle("DALMERIX") { Filename = "arial.ttf", Width = 0.8 };
      doc.TextStyles.Add(st);
      return st;
    }

    // ---------------- KÝ HIỆU THÉP trên mặt cắt — block VNM_KyHieuThep.dwg; thuộc tính SH = số hiệu,
    // DK = đường kính, KC = khoảng cách.
    static string KeyBlockFile()
    {
      string dir = AppContext.BaseDirectory;
      // Candidates are checked in list order: next to the executable, its Library subfolder, the
      // per-user ApplicationData folder, then the upward search below.
      var cands = new List<string>
      {
        System.IO.Path.Combine(dir, "VNM_KyHieuThep.dwg"),
        System.IO.Path.Combine(dir, "Library", "VNM_KyHieuThep.dwg"),
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "VNM_KyHieuThep.dwg")
      };
      var di = new System.IO.DirectoryInfo(dir);
      // Walks up at most 8 parent folders from the base directory, adding an AutoCAD/res path for
      // each one, and stops early at the root where Parent is null.
      for (int i = 0; i < 8 && di != null; i++, di = di.Parent)
        cands.Add(System.IO.Path.Combine(di.FullName, "AutoCAD", "res", "VNM_KyHieuThep.dwg"));
      return cands.FirstOrDefault(System.IO.File.Exists);
    }

    static BlockRecord KeyBlock(CadDocument doc)
    {
      BlockRecord b;
      // Once this block exists in the document, it is reused and never reimported.
      if (doc.BlockRecords.TryGetValue("DALMERIX_KYHIEU_THEP", out b)) return b;
      // Nhập block ký hiệu từ thư viện nếu có; không có thì tự dựng block đơn giản
      try
      {
        var file = KeyBlockFile();
        if (file != null)
        {
          // The library drawing is opened only when nothing is cached or the file path has
          // changed.
          if (keySrc == null || keySrcFile != file)
          {
            var db = DalmerixCad.Open(file);
            keySrcFile = file;
            // If the library has only the VNM_KYHIEU_THEP block, that block is renamed in the
            // opened library copy so it imports under the expected name.
            if (!db.BlockRecords.TryGetValue("DALMERIX_KYHIEU_THEP", out keySrc) &&
                db.BlockRecords.TryGetValue("VNM_KYHIEU_THEP", out keySrc))
              keySrc.Name = "DALMERIX_KYHIEU_THEP";
          }
          if (keySrc != null)
          {
            string kn;
            // DynImport.Def copies the definition into this document. A null result, or any
            // exception, falls through to the built-in block below.
            var kb = DynImport.Def(doc, keySrc, out kn);
            if (kb != null) return kb;
          }
        }
      }
      catch { }
      // This fallback block is drawn at unit size, a circle of radius 2.5 centred at (2.5, 0), so
      // KeyInsert can scale it by e.R / 2.5.
      var st = TextStyleOf(doc);
      b = new BlockRecord("DALMERIX_KYHIEU_THEP");
      // Hình vẽ: vòng tròn r=2.5 + 3 thuộc tính SH/DK/KC
      b.Entities.Add(new Circle { Center = new CSMath.XYZ(2.5, 0, 0), Radius = 2.5, Layer = LayerOf(doc, "KT") });
      Action<string, string, double, double, TextHorizontalAlignment, TextVerticalAlignmentType> att =
        (tag, val, x, y, ha, va) =>
        {
          b.Entities.Add(new AttributeDefinition
          {
            Tag = tag, Prompt = tag, Value = val, InsertPoint = new CSMath.XYZ(x, y, 0), AlignmentPoint = new CSMath.XYZ(x, y, 0),
            Height = 2.5, WidthFactor = 0.8,
            HorizontalAlignment = ha, VerticalAlignment = va, Style = st,
            Layer = LayerOf(doc, "TEXT")
          });
        };
      // SH sits centred in the circle. DK sits above-left on its baseline and KC sits below-left
      // hanging from its top, both right-aligned at x = −0.85.
      att("SH", "1", 2.5, 0, TextHorizontalAlignment.Center, TextVerticalAlignmentType.Middle);
      att("DK", "2Ø16", -0.85, 0.85, TextHorizontalAlignment.Right, TextVerticalAlignmentType.Baseline);
      att("KC", "", -0.85, -0.85, TextHorizontalAlignment.Right, TextVerticalAlignmentType.Top);
      doc.BlockRecords.Add(b);
      return b;
    }

    static Insert KeyInsert(CadDocument doc, TorvoLia.E e, double ox, double oy, Layer layer)
    {
      var b = KeyBlock(doc);
      // Matches the radius-2.5 geometry of the block. For example, e.R = 5 gives scale 2 on all
      // three axes.
      double scale = e.R / 2.5;
      Insert ins = null;
      var dyn = DynDef.Of(b);
      if (dyn != null && dyn.Unsupported == null)
      {
        // chọn trạng thái hiển thị theo loại/căn chỉnh ký hiệu (P/T)
        string want = (e.Ha == 'l' ? "P1" : "T1") + (e.Va == '2' ? "2" : e.Va == '0' ? "3" : "1");
        var v = dyn.Defaults();
        foreach (var vp in dyn.Vis)
          if (vp.States.ContainsKey(want)) v.Vis[vp.Id] = want;
        // If the dynamic insert cannot be built, the code falls back to a plain insert of the
        // block below.
        try { ins = DynBlock.NewInsert(doc, dyn, v); } catch { ins = null; }
      }
      if (ins == null) ins = CadEditor.InsertOf(b);
      ins.InsertPoint = new CSMath.XYZ(e.X1 + ox, e.Y1 + oy, 0);
      ins.YScale = ins.ZScale = ins.XScale = scale;
      ins.Layer = layer;
      string s = e.S ?? "";
      string sh, rest;
      // e.S is split once. The first part goes to DK-type tags and the remainder to KC-type tags.
      TorvoLia.Dwg.SplitLab(s, out sh, out rest);
      // chỉ giữ các thuộc tính có trong định nghĩa block; bỏ thuộc tính hằng
      var defs = (ins.Block ?? b).Entities.OfType<AttributeDefinition>().ToList();
      // Iterates over a copy because attributes are removed from the collection inside the loop.
      foreach (var at in ins.Attributes.ToList())
      {
        var d = defs.FirstOrDefault(a => a.Tag == at.Tag);
        if (d == null || d.Flags.HasFlag(AttributeFlags.Constant)) { ins.Attributes.Remove(at); continue; }
        string tag = at.Tag.ToUpperInvariant();
        // SOHIEU, SH, or SH followed by one digit (for example SH1) receive e.Pat. THEP and DKKC*
        // receive the whole label. This test must come before the plain DK test, because DKKC also
        // starts with DK.
        if (tag == "SOHIEU" || tag == "SH" || (tag.StartsWith("SH") && tag.Length == 3 && char.IsDigit(tag[2])))
          at.Value = e.Pat;
        else if (tag == "THEP" || tag.StartsWith("DKKC")) at.Value = s;
        else if (tag.StartsWith("DK")) at.Value = sh;
        else if (tag.StartsWith("KC")) at.Value = rest;
        else at.Value = d.Value;
        // vị trí/cỡ chữ thực của từng thuộc tính theo định nghĩa block và tỉ lệ chèn
        at.InsertPoint = new CSMath.XYZ(ins.InsertPoint.X + d.InsertPoint.X * scale, ins.InsertPoint.Y + d.InsertPoint.Y * scale, 0);
        // Offsets are scaled from the definition and added to the insert point without any
        // rotation. For example, with scale 2, a DK definition at (−0.85, 0.85) lands at insert
        // point + (−1.7, 1.7).
        at.AlignmentPoint = new CSMath.XYZ(ins.InsertPoint.X + d.AlignmentPoint.X * scale, ins.InsertPoint.Y + d.AlignmentPoint.Y * scale, 0);
        at.Height = d.Height * scale;
        at.WidthFactor = d.WidthFactor;
        at.HorizontalAlignment = d.HorizontalAlignment;
        at.VerticalAlignment = d.VerticalAlignment;
        at.Style = d.Style;
        at.Layer = d.Layer;
      }
      return ins;
    }

    // Mẫu gạch đổ bê tông: ký hiệu ANSI31
    static HatchPattern Ansi31()
    {
      // Built once and cached in the static field.
      if (ansi31 != null) return ansi31;
      double a = Math.PI / 4;
      var p = new HatchPattern("ANSI31");
      // A single 45° family of lines. The offset vector is perpendicular to the line direction and
      // has length 3.175, which is the spacing between lines before PatternScale is applied.
      p.Lines.Add(new HatchPattern.Line { Angle = a, BasePoint = CSMath.XY.Zero, Offset = new CSMath.XY(-3.175 * Math.Sin(a), 3.175 * Math.Cos(a)) });
      ansi31 = p;
      return p;
    }

    static void Style(Entity ent, CadDocument doc, string lt, double S)
    {
      // Returns early when lt is null or LtName gives no name. Returns without a change when the
      // linetype cannot be created.
      string ltName = lt == null ? null : TorvoLia.Acad.LtName(lt);
      if (ltName == null) return;
      var t = EnsureLinetype(doc, ltName);
      // The linetype scale follows the drawing scale S: 0.25 × S for CENTER and 0.3 × S for any
      // other linetype. For example, S = 100 gives 25 for CENTER.
      if (t != null) { ent.LineType = t; ent.LineTypeScale = (lt == "CENTER" ? 0.25 : 0.3) * S; }
    }

    static TextEntity Text(string s, double x, double y, double h, double rotDeg, char ha, char va,
      Layer ly, TextStyle st)
    {
      var t = new TextEntity
      {
        Value = s ?? "",
        Height = h,
        Rotation = rotDeg * Math.PI / 180,
        WidthFactor = .8,
        Layer = ly,
        Style = st
      };
      var p = new CSMath.XYZ(x, y, 0);
      // Single-letter codes: horizontal 'r' and 'c', anything else is left. Vertical 't' and 'm',
      // anything else is baseline.
      t.HorizontalAlignment = ha == 'r' ? TextHorizontalAlignment.Right : ha == 'c' ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Left;
      t.VerticalAlignment = va == 't' ? TextVerticalAlignmentType.Top : va == 'm' ? TextVerticalAlignmentType.Middle : TextVerticalAlignmentType.Baseline;
      t.InsertPoint = p;
      // Insert and alignment points are set to the same point, so the chosen alignment anchors the
      // text at (x, y) whatever the alignment.
      t.AlignmentPoint = p;
      return t;
    }

    /// <summary>Chuyển hình vẽ TorvoLia (toạ độ mm) thành đối tượng bản vẽ dời (ox, oy): đường, đa tuyến,
    /// tròn, chấm thép, chữ, hatch, kích thước ngang/đứng, ký hiệu thép, mũi tên; gắn XData app + recs khi có app.</summary>
    public static List<Entity> Emit(CadDocument doc, TorvoLia.Dwg d, double ox = 0, double oy = 0, string app = null, List<ExtendedDataRecord> recs = null)
    {
      var o = new List<Entity>();
      var st = TextStyleOf(doc);
      // Every point goes through this helper so the whole drawing is shifted by (ox, oy). Polyline
      // vertices are shifted inline because they use 2D points.
      CSMath.XYZ P(double x, double y) => new CSMath.XYZ(x + ox, y + oy, 0);
      foreach (var e in d.Es)
      {
        // Records with no layer key go on the BT layer. The layer is assigned again after the
        // switch, which also covers entity types whose constructors do not take it.
        var ly = LayerOf(doc, e.Ly ?? "BT");
        Entity ent = null;
        switch (e.T)
        {
          case 'L': ent = new Line { StartPoint = P(e.X1, e.Y1), EndPoint = P(e.X2, e.Y2) }; break;
          case 'P':
            var pl = new LwPolyline { IsClosed = e.Cl };
            // Each point is read as a two-element array [x, y].
            foreach (var q in e.Pts) pl.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(q[0] + ox, q[1] + oy)));
            ent = pl; break;
          case 'C': ent = new Circle { Center = P(e.X1, e.Y1), Radius = e.R }; break;
          case 'D':
          {
            // Chấm thép: hatch đặc trên biên tròn (hai cung nửa vòng, độ phồng 1).
            var h = new Hatch { Pattern = HatchPattern.Solid, IsSolid = true };
            var path = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
            var b = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            // The Z of each vertex carries the bulge. Two vertices at opposite ends of the
            // diameter, each with bulge 1, form two half-circle arcs that close a full disc of
            // radius e.R.
            b.Vertices.Add(new CSMath.XYZ(e.X1 - e.R + ox, e.Y1 + oy, 1)); b.Vertices.Add(new CSMath.XYZ(e.X1 + e.R + ox, e.Y1 + oy, 1));
            path.Edges.Add(b); h.Paths.Add(path); ent = h; break;
          }
          case 'X':
          {
            var solid = string.Equals(e.Pat, "SOLID", StringComparison.OrdinalIgnoreCase);
            // SOLID is matched without regard to case. ANSI31 uses the cached definition. Any
            // other name, or null which becomes ANSI31, creates an uncached pattern object with
            // that name.
            var h = new Hatch { Pattern = solid ? HatchPattern.Solid : e.Pat == "ANSI31" ? Ansi31() : new HatchPattern(e.Pat ?? "ANSI31"), IsSolid = solid };
            // A non-positive scale becomes 1, and the angle is converted from degrees to radians.
            if (!solid) { h.PatternScale = e.Sc > 0 ? e.Sc : 1; h.PatternAngle = e.Ang * Math.PI / 180; }
            var path = new Hatch.BoundaryPath { Flags = BoundaryPathFlags.External | BoundaryPathFlags.Polyline };
            var b = new Hatch.BoundaryPath.Polyline { IsClosed = true };
            foreach (var q in e.Pts) b.Vertices.Add(P(q[0], q[1]));
            path.Edges.Add(b); h.Paths.Add(path); ent = h; break;
          }
          case 'S':
            // Only the first three points are read. The fourth corner repeats the third, so the
            // solid is a triangle.
            ent = new Solid { FirstCorner = P(e.Pts[0][0], e.Pts[0][1]), SecondCorner = P(e.Pts[1][0], e.Pts[1][1]),
              ThirdCorner = P(e.Pts[2][0], e.Pts[2][1]), FourthCorner = P(e.Pts[2][0], e.Pts[2][1]) };
            break;
          case 'T': ent = Text(e.S, e.X1 + ox, e.Y1 + oy, e.H, e.Rot, e.Ha, e.Va, ly, st); break;
          case 'K': ent = KeyInsert(doc, e, ox, oy, ly); break;
          case 'H':
          case 'V':
          {
            // H: hai điểm trên đường công trình y = Y1, đường kích thước y = Y2; V: x = X1, đường kích thước x = X2.
            bool hz = e.T == 'H';
            // For 'H', the second point shares Y1 and rotation is 0. For 'V', it shares X1 and
            // rotation is 90°. The definition point (X2, Y2) places the dimension line.
            var dm = new DimensionLinear
            {
              FirstPoint = P(e.X1, e.Y1), SecondPoint = hz ? P(e.X2, e.Y1) : P(e.X1, e.Y2),
              DefinitionPoint = P(e.X2, e.Y2), Rotation = hz ? 0 : Math.PI / 2,
              Style = KtDims.EnsureStyle(doc, d.S),
            };
            // Hệ số đổi chiều dài: số ghi = chiều dài đo × Lf (0 = 1).
            if (e.Lf != 0 && Math.Abs(e.Lf - 1) > 1e-12) dm.Text = Math.Round(dm.Measurement * e.Lf).ToString(CI);
            ent = dm; break;
          }
        }
        // Record types not handled above produce no entity and are skipped.
        if (ent == null) continue;
        ent.Layer = ly;
        // Only lines, polylines and circles get a linetype and scale from e.Lt.
        if (e.T is 'L' or 'P' or 'C') Style(ent, doc, e.Lt, d.S);
        // Every entity gets its own ExtendedData built from the same recs list. When recs is null,
        // an empty record list is attached so the app name alone still tags the entity.
        if (app != null) ent.ExtendedData.Add(app, new ExtendedData(recs ?? new List<ExtendedDataRecord>()));
        o.Add(ent);
      }
      return o;
    }

    public static BlockRecord DefineBlock(CadEditor ed, string name, TorvoLia.Dwg d)
    {
      var doc = ed.Doc;
      // Geometry is emitted at the origin with no XData, so the block's base point is the
      // drawing's (0, 0).
      var ents = Emit(doc, d, 0, 0, null, null);
      BlockRecord b;
      // An existing block is redefined in place through the editor, so every insert of it picks up
      // the new geometry.
      if (doc.BlockRecords.TryGetValue(name, out b)) // định nghĩa lại → cập nhật tại chỗ
      {
        ed.Redefine(b, ents, "Định nghĩa lại " + name);
        return b;
      }
      b = new BlockRecord(name);
      foreach (var e in ents) b.Entities.Add(e);
      // Adding the block is wrapped in RunFn, and the add is skipped if the name appeared
      // meanwhile. The undo action does nothing.
      ed.RunFn("Tạo block " + name, () => { if (!doc.BlockRecords.Contains(name)) doc.BlockRecords.Add(b); },
        () => { });
      return b;
    }

    public static Insert NewInsert(CadDocument doc, BlockRecord b, double x, double y, double rot)
    {
      var ins = CadEditor.InsertOf(b);
      ins.InsertPoint = new CSMath.XYZ(x, y, 0);
      ins.Rotation = rot;
      // New inserts always go on the MB layer. PlaceAttributes then positions the insert's
      // attributes.
      ins.Layer = LayerOf(doc, "MB");
      CadEditor.PlaceAttributes(ins);
      return ins;
    }

    // Đọc vị trí móng: đếm block chuẩn (DALMERIX_<TÊN>) + dầm (_S<nhịp>), ô sàn (_P<kích thước>), giằng/băng (_L<độ dài>).
    public static void CountPlacements(CadDocument doc, TorvoLia.Project prj,
      out Dictionary<string, int> counts, out List<TorvoLia.StripInst> strips,
      HashSet<Entity> only = null)
    {
      counts = new Dictionary<string, int>();
      strips = new List<TorvoLia.StripInst>();
      // Maps the upper-case block name of each point-type item (not linear, not beam, not cocbt)
      // to that item. These are matched by exact block name.
      var byName = new Dictionary<string, TorvoLia.Mong>();
      foreach (var it in prj.Items)
        if (!TorvoLia.Defs.IsLinear(it.Type) && !TorvoLia.Defs.IsBeam(it.Type) && it.Type != "cocbt")
          byName[TorvoLia.Acad.BlockName(it).ToUpperInvariant()] = it;
      var linear = prj.Items.Where(i => TorvoLia.Defs.IsLinear(i.Type)).ToList();
      // Longer names are tried first. If one item's name extends another's, the longer prefix
      // matches before the shorter one can claim the block.
      var beams = prj.Items.Where(i => TorvoLia.Defs.IsBeam(i.Type)).OrderByDescending(i => i.Name.Length).ToList();
      var slabs = prj.Items.Where(i => TorvoLia.Defs.IsPanel(i.Type)).OrderByDescending(i => i.Name.Length).ToList();
      foreach (var e in doc.Entities.OfType<Insert>())
      {
        if (e.Block == null) continue;
        // When only is given, beam inserts outside it are still recorded, with Sel = false.
        // Counts, panels and linear strips are recorded only for selected inserts.
        bool one = only == null || only.Contains(e);
        string bn = e.Block.Name.ToUpperInvariant();
        // Only blocks with the DALMERIX_ prefix are considered.
        if (!bn.StartsWith("DALMERIX_")) continue;
        TorvoLia.Mong it;
        // Exact block-name matches are counted per upper-case item name and never checked against
        // the prefix forms below.
        if (byName.TryGetValue(bn, out it))
        {
          if (one)
          {
            string key = it.Name.ToUpperInvariant();
            counts.TryGetValue(key, out int c0); counts[key] = c0 + 1;
          }
          continue;
        }
        bool done = false;
        foreach (var it2 in beams)
        {
          string pre = ("DALMERIX_" + TorvoLia.Acad.SafeName(it2.Name) + "_S").ToUpperInvariant();
          if (!bn.StartsWith(pre)) continue;
          // The text after _S is parsed into spans. A block whose span text yields no spans is not
          // treated as that beam, and the next beam is tried.
          double[] sp = TorvoLia.Acad.ParseBeamSpans(bn.Substring(pre.Length));
          if (sp.Length == 0) continue;
          // L is the sum of the spans. For example, spans [3000, 4500] give L = 7500.
          strips.Add(new TorvoLia.StripInst { Name = it2.Name, L = sp.Sum(), Spans = TorvoLia.BeamCalc.SpansKey(sp),
            X = e.InsertPoint.X, Y = e.InsertPoint.Y, Rot = e.Rotation, Sel = one });
          done = true; break;
        }
        if (done) continue;
        if (one)
        {
          bool pdone = false;
          foreach (var it3 in slabs)
          {
            string pre = ("DALMERIX_" + TorvoLia.Acad.SafeName(it3.Name) + "_P").ToUpperInvariant();
            if (!bn.StartsWith(pre)) continue;
            // Parsing the _P suffix gives panel length and width. A block that does not parse is
            // tried against the next panel item.
            if (TorvoLia.Acad.ParsePanel(bn.Substring(pre.Length), out double pl, out double pw))
            {
              strips.Add(new TorvoLia.StripInst { Name = it3.Name, L = pl, W = pw, Panel = true,
                X = e.InsertPoint.X, Y = e.InsertPoint.Y, Rot = e.Rotation });
              pdone = true; break;
            }
          }
          if (pdone) continue;
          foreach (var it4 in linear)
          {
            string pre = ("DALMERIX_" + TorvoLia.Acad.SafeName(it4.Name) + "_L").ToUpperInvariant();
            double L;
            // The length after _L is parsed with the invariant culture. For example
            // DALMERIX_GM1_L3600 gives L = 3600.
            if (bn.StartsWith(pre) && double.TryParse(bn.Substring(pre.Length), NumberStyles.Float, CI, out L))
            {
              strips.Add(new TorvoLia.StripInst { Name = it4.Name, L = L,
                X = e.InsertPoint.X, Y = e.InsertPoint.Y, Rot = e.Rotation });
              break;
            }
          }
        }
      }
    }

    /// <summary>Đa giác cột trên mặt bằng: polyline kín trên layer cột + block cột đã chèn.</summary>
    public static List<List<double[]>> PlanColumns(CadDocument doc)
    {
      var r = new List<List<double[]>>();
      // Column outlines come from two sources: closed polylines with at least 3 vertices on the
      // column layer, matched without regard to case, and inserts of column blocks.
      string ly = TorvoLia.Acad.LayerName("COT");
      foreach (var pl in doc.Entities.OfType<LwPolyline>())
        if (pl.IsClosed && pl.Vertices.Count >= 3 && pl.Layer != null && string.Equals(pl.Layer.Name, ly, StringComparison.OrdinalIgnoreCase))
          r.Add(pl.Vertices.Select(v => new[] { v.Location.X, v.Location.Y }).ToList());
      var cols = new Dictionary<string, TorvoLia.Mong>();
      // Reads the current project from Ctx.Prj, not from a parameter, so Open must have run first.
      foreach (var c in TorvoLia.Ctx.Prj.Items.Where(i => i.Type == "cot"))
      {
        cols[TorvoLia.Acad.BlockName(c).ToUpperInvariant()] = c;
        // DTOOLREF_ reference inserts placed by StoreyRefresh count as columns too.
        cols[("DTOOLREF_" + TorvoLia.Acad.SafeName(c.Name)).ToUpperInvariant()] = c;
      }
      if (cols.Count > 0)
        foreach (var ins in doc.Entities.OfType<Insert>())
        {
          TorvoLia.Mong col;
          if (ins.Block != null && cols.TryGetValue(ins.Block.Name.ToUpperInvariant(), out col))
            r.Add(TorvoLia.ColShape.Placed(col.P, ins.InsertPoint.X, ins.InsertPoint.Y, ins.Rotation, 1, 1));
        }
      return r;
    }

    /// <summary>Đổi tên block theo tên cấu kiện mới rồi định nghĩa lại mọi block cấu kiện có trong bản vẽ.
    /// Trả số block đã định nghĩa lại.</summary>
    public static int SyncBlocks(CadEditor ed, TorvoLia.Project prj)
    {
      var doc = ed.Doc;
      int n = 0;
      foreach (var it in prj.Items)
      {
        // Only items renamed since Open or the last sync are processed in this first pass.
        if (it.OrigName == null || it.OrigName == it.Name) continue;
        string oldB = "DALMERIX_" + TorvoLia.Acad.SafeName(it.OrigName), newB = "DALMERIX_" + TorvoLia.Acad.SafeName(it.Name);
        foreach (var bl in doc.BlockRecords.ToList())
        {
          string nb = null;
          // Point-type items rename only the block with exactly the old name. Linear, beam and
          // panel items rename every block whose name starts with the old prefix followed by _L,
          // _S or _P, keeping the suffix.
          if (!TorvoLia.Defs.IsLinear(it.Type) && string.Equals(bl.Name, oldB, StringComparison.OrdinalIgnoreCase))
            nb = newB;
          else if (TorvoLia.Defs.IsLinear(it.Type) || TorvoLia.Defs.IsBeam(it.Type) || TorvoLia.Defs.IsPanel(it.Type))
          { if (bl.Name.StartsWith(oldB + "_", StringComparison.OrdinalIgnoreCase) &&
              (bl.Name.StartsWith(oldB + "_L", StringComparison.OrdinalIgnoreCase) || bl.Name.StartsWith(oldB + "_S", StringComparison.OrdinalIgnoreCase) || bl.Name.StartsWith(oldB + "_P", StringComparison.OrdinalIgnoreCase)))
              nb = newB + bl.Name.Substring(oldB.Length); }
          // A rename is skipped if a block with the new name already exists.
          if (nb == null || doc.BlockRecords.Contains(nb)) continue;
          string onm = bl.Name, nnm = nb; var blk = bl;
          // Each rename is its own undo step. Inserts of the block are passed to RunFn along with
          // it.
          ed.RunFn("Đổi tên block " + onm, () => blk.Name = nnm, () => blk.Name = onm,
            doc.Entities.OfType<Insert>().Where(i => i.Block == blk).Cast<Entity>().ToList());
        }
        // OrigName is updated even when some renames were skipped, so later syncs treat the item
        // as already renamed.
        it.OrigName = it.Name;
      }
      // định nghĩa lại các block cấu kiện đang có trong bản vẽ theo thông số hiện tại
      var names = doc.BlockRecords.Select(b => b.Name).ToList();
      // Second pass: every item block still in the drawing is redefined from current parameters.
      // The block names are captured before this loop begins.
      foreach (var m in prj.Items)
      {
        if (m.Type == "cocbt") continue;
        if (TorvoLia.Defs.IsBeam(m.Type))
        {
          string preS = "DALMERIX_" + TorvoLia.Acad.SafeName(m.Name) + "_S";
          foreach (var q in names.Where(x => x.StartsWith(preS, StringComparison.OrdinalIgnoreCase)))
          {
            double[] sp = TorvoLia.Acad.ParseBeamSpans(q.Substring(preS.Length));
            // The spans are parsed from the block name, so each span variant keeps its own
            // geometry. Suffixes that give no spans are skipped.
            if (sp.Length != 0) { DefineBlock(ed, q, TorvoLia.Views.Footprint(TorvoLia.Acad.WithSpans(m, sp), 0)); n++; }
          }
          continue;
        }
        if (TorvoLia.Defs.IsPanel(m.Type))
        {
          string preP = "DALMERIX_" + TorvoLia.Acad.SafeName(m.Name) + "_P";
          foreach (var q in names.Where(x => x.StartsWith(preP, StringComparison.OrdinalIgnoreCase)))
          {
            double pl, pw;
            if (TorvoLia.Acad.ParsePanel(q.Substring(preP.Length), out pl, out pw))
            { DefineBlock(ed, q, TorvoLia.Views.Footprint(TorvoLia.Acad.WithPanel(m, pl, pw), 0)); n++; }
          }
          continue;
        }
        if (!TorvoLia.Defs.IsLinear(m.Type))
        {
          string nm = TorvoLia.Acad.BlockName(m);
          if (names.Any(x => string.Equals(x, nm, StringComparison.OrdinalIgnoreCase)))
          { DefineBlock(ed, nm, TorvoLia.Views.Footprint(m, 0)); n++; }
        }
        else
        {
          string pre = "DALMERIX_" + TorvoLia.Acad.SafeName(m.Name) + "_L";
          foreach (var q in names.Where(x => x.StartsWith(pre, StringComparison.OrdinalIgnoreCase)))
          {
            double L;
            // The length is parsed from the name. For example, a name ending in _L3600 is redrawn
            // with L = 3600.
            if (double.TryParse(q.Substring(pre.Length), NumberStyles.Float, CI, out L))
            { DefineBlock(ed, q, TorvoLia.Views.Footprint(m, L)); n++; }
          }
        }
      }
      return n;
    }

    public static double DrawDetail(CadEditor ed, TorvoLia.Project prj, TorvoLia.Mong it, double atX, double atY)
    { double xe; return DrawDetail(ed, prj, it, atX, atY, out xe); }

    /// <summary>Dựng chi tiết cấu kiện lên bản vẽ. xEnd = mép phải lớn nhất của các hình đã dựng
    /// (để bố trí các chi tiết không chồng nhau theo chiều ngang).</summary>
    public static double DrawDetail(CadEditor ed, TorvoLia.Project prj, TorvoLia.Mong it, double atX, double atY, out double xEnd)
    {
      xEnd = atX;
      // The mode set from the item type stays in force for everything below, including table
      // building. The using ends just before the method returns.
      using (TorvoLia.Ctx.Mode(TorvoLia.Defs.UsesD(it.Type)))
      {
      var doc = ed.Doc;
      Dictionary<string, int> counts;
      List<TorvoLia.StripInst> strips;
      CountPlacements(doc, prj, out counts, out strips);
      // Ô sàn đã gộp vào mặt bằng thép sàn: không thống kê thép riêng cho các ô đó
      List<string> sanhMB = null; int nSan = 0; bool daGop = false;
      var allStrips = strips;
      // Only auto-quantity panels are checked against embedded slab plans. An exception while
      // reading coverage is treated as no coverage.
      if (TorvoLia.Defs.IsPanel(it.Type) && it.QtyAuto)
      {
        List<Tuple<double, double, string>> cov;
        try { using (TorvoLia.Ctx.BodyMode(true)) cov = TorvoLia.SlabShop.Covered(prj); }
        catch { cov = new List<Tuple<double, double, string>>(); }
        if (cov.Count > 0)
        {
          // A panel insert counts as covered when a coverage entry lies within 1 unit of it in
          // both X and Y.
          Func<TorvoLia.StripInst, Tuple<double, double, string>> hit = s => cov.FirstOrDefault(q => Math.Abs(q.Item1 - s.X) < 1 && Math.Abs(q.Item2 - s.Y) < 1);
          var mine = strips.Where(s => s.Panel && string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)).ToList();
          var gopY = mine.Where(s => hit(s) != null).ToList();
          if (gopY.Count > 0)
          {
            sanhMB = gopY.Select(s => hit(s).Item3).Distinct().OrderBy(x => x, StringComparer.CurrentCulture).ToList();
            // daGop is true only when every placed panel of this item is covered. In the partial
            // case, the covered inserts are removed from strips, so only uncovered panels are
            // counted and detailed.
            nSan = gopY.Count; daGop = gopY.Count == mine.Count;
            if (!daGop) { var drop = new HashSet<TorvoLia.StripInst>(gopY); strips = strips.Where(s => !drop.Contains(s)).ToList(); }
          }
        }
      }
      // Số cấu kiện đã đặt trên bản vẽ
      counts.TryGetValue(it.Name.ToUpperInvariant(), out int placed);
      int done = TorvoLia.Defs.IsLinear(it.Type) || TorvoLia.Defs.IsBeam(it.Type) || TorvoLia.Defs.IsPanel(it.Type)
        ? strips.Count(s => string.Equals(s.Name, it.Name, StringComparison.OrdinalIgnoreCase)) : placed;
      int qty = it.CountFor(done);
      if (it.Type == "cocbt")
      {
        // For cocbt the quantity comes from the N of this item's group in a full QModel built from
        // the whole drawing. If there is no group, the stored Qty is used.
        var qgTH = TorvoLia.QModel.Build(prj, counts, strips).Gs.FirstOrDefault(g => g.It == it);
        qty = qgTH != null ? qgTH.N : it.Qty;
      }
      int lm;
      TorvoLia.Cmds.LinearMode(it, strips, out lm); if (lm > 0) qty = lm;
      // Auto-quantity giang items that are placed are detailed as a single piece.
      if (it.Type == "giang" && it.QtyAuto && done > 0) qty = 1;
      List<TorvoLia.View> views; TorvoLia.Res res;
      if (daGop)
      {
        // sàn đã gộp hết → chỉ thể hiện cấu tạo 1 ô, tạm tắt thống kê thép
        var pn = TorvoLia.Ctx.Prj.N;
        double oldKc; bool hadKc = pn.TryGetValue("kcThepTH", out oldKc);
        // The kcThepTH value is forced to 1 only while the detail is built. The finally block
        // restores the old value, or removes the key if it was absent, even when Detail throws.
        pn["kcThepTH"] = 1;
        try { views = TorvoLia.Views.Detail(TorvoLia.Cmds.ForDetail(it, allStrips), 1, out res); }
        finally { if (hadKc) pn["kcThepTH"] = oldKc; else pn.Remove("kcThepTH"); }
      }
      else
      {
        // Quantity is at least 1, so an unplaced item is still detailed once.
        views = TorvoLia.Views.Detail(TorvoLia.Cmds.ForDetail(it, strips), Math.Max(1, qty), out res);
      }
      if (sanhMB != null)
      {
        double S = TorvoLia.Ctx.G("sDet");
        var gd = new TorvoLia.Dwg(S); double gy = 0;
        var note = new List<string> {
          daGop ? "THÉP SÀN " + it.Name + ": THEO MẶT BẰNG THÉP SÀN (MBTS)" : "GHI CHÚ THÉP SÀN " + it.Name,
          (daGop ? "Toàn bộ " : "") + nSan + " ô sàn " + it.Name + " đã gộp vào mặt bằng thép sàn " + string.Join(", ", sanhMB) + ":",
          "thép bố trí và thống kê theo các mặt bằng đó" + (daGop ? "; hình ô sàn trên chỉ thể hiện cấu tạo — KHÔNG thống kê thép riêng."
            : "; bảng thép trên chỉ tính " + Math.Max(1, qty) + " ô chưa gộp.")};
        // The first note line is taller (3.5) and moves down 6 × S. Each later line is 2.5 tall
        // and moves down 4.4 × S.
        foreach (var ln in note) { gd.T(0, gy, ln, ln == note[0] ? 3.5 : 2.5, 'l', 'b', 0, "TEXT", ln == note[0]); gy -= (ln == note[0] ? 6 : 4.4) * S; }
        views.Add(new TorvoLia.View("Thép theo mặt bằng", gd));
      }
      // Ghi chú chung bật → bỏ các hình trống
      if (TorvoLia.GhiChuChung.On) views = views.Where(v => v.D.Es.Count > 0).ToList();
      double xArr;
      var arr = TorvoLia.Views.Arrange(views.Select(v => v.D).ToList(), atX, atY, out xArr);
      // xEnd is the largest right edge over the arranged views. A view whose bounds are empty (X1
      // < X0) is ignored.
      foreach (var p in arr) { var bb = p.Item1.Bounds(); if (bb.X1 >= bb.X0) xEnd = Math.Max(xEnd, p.Item2 + bb.X1); }
      string stamp = TorvoLia.Cmds.Stamp(prj, it);
      var all = new List<Entity>();
      for (int i = 0; i < arr.Count; i++)
      {
        // The record order is what DetailTag reads back: 0 holds the item Id and 2 and 3 hold the
        // detail origin. 4 holds the view index and 5 holds the stamp.
        var recs = new List<ExtendedDataRecord>
        {
          new ExtendedDataString(it.Id), new ExtendedDataString(it.Name),
          new ExtendedDataReal(atX), new ExtendedDataReal(atY),
          new ExtendedDataInteger16((short)i), new ExtendedDataString(stamp)
        };
        all.AddRange(Emit(doc, arr[i].Item1, arr[i].Item2, arr[i].Item3, "VNM_CT", recs));
      }
      ed.AddEntities(all, "Chi tiết " + TorvoLia.Defs.Label[it.Type].ToLower() + " " + it.Name);
      return xArr;
      } // Ctx.Mode
    }

    /// <summary>Id cấu kiện của chi tiết (XData VNM_CT) + gốc chi tiết.</summary>
    internal static Tuple<string, double, double> DetailTag(Entity e)
    {
      foreach (var kv in e.ExtendedData)
      {
        // Needs at least four records. Only records 0, 2 and 3 are used. Entities with malformed
        // XData are skipped, and null means the entity is not a tagged detail.
        if (kv.Key.Name != "VNM_CT" || kv.Value.Records.Count < 4) continue;
        var nm = kv.Value.Records[0] as ExtendedDataString;
        if (nm == null) continue;
        var dx = kv.Value.Records[2] as ExtendedDataReal;
        var dy = kv.Value.Records[3] as ExtendedDataReal;
        if (dx == null || dy == null) continue;
        return Tuple.Create(nm.Value, dx.Value, dy.Value);
      }
      return null;
    }

    // Các cấu kiện có trong chi tiết
    public static HashSet<string> DetailItems(IEnumerable<Entity> es)
    {
      var ids = new HashSet<string>();
      foreach (var e in es) { var t = DetailTag(e); if (t != null) ids.Add(t.Item1); }
      return ids;
    }

    /// <summary>Dựng mô hình THỐNG KÊ từ bản vẽ. only != null → giới hạn vào các đối tượng đã chọn.</summary>
    public static TorvoLia.QModel BuildModel(CadDocument doc, TorvoLia.Project prj,
      bool beams, HashSet<Entity> only = null)
    {
      Dictionary<string, int> counts; List<TorvoLia.StripInst> strips;
      CountPlacements(doc, prj, out counts, out strips, only);
      HashSet<string> full = null;
      if (only != null)
      {
        // Items whose detail entities lie inside the selection are found through DetailTag Ids.
        full = DetailItems(only);
        var sel = prj.Items.Where(i => full.Contains(i.Id)).ToList();
        if (sel.Count > 0)
        {
          // cấu kiện có chi tiết trong vùng chọn: số lượng lấy theo cả bản vẽ
          Dictionary<string, int> counts0; List<TorvoLia.StripInst> strips0;
          CountPlacements(doc, prj, out counts0, out strips0);
          var names = new HashSet<string>(sel.Select(i => i.Name.ToUpperInvariant()));
          // For those items, placement counts are taken from the whole drawing instead of the
          // selection.
          foreach (var nm in names) { int v; if (counts0.TryGetValue(nm, out v)) counts[nm] = v; }
          // Straight strips (Spans == null) of those items are swapped for the whole-drawing set.
          // Beam strips with spans stay limited to the selection.
          strips.RemoveAll(s => s.Spans == null && names.Contains(s.Name.ToUpperInvariant()));
          strips.AddRange(strips0.Where(s => s.Spans == null && names.Contains(s.Name.ToUpperInvariant())));
        }
      }
      // Column polygons are computed only for the beam model.
      var m = TorvoLia.QModel.Build(prj, counts, strips, beams, beams ? PlanColumns(doc) : null, only != null, full);
      if (only != null) m.SelCount = only.Count;
      return m;
    }

    /// <summary>Bảng thống kê cốt thép; nhiều tờ thì đặt cạnh nhau theo chiều ngang.</summary>
    public static void EmitSteelTable(CadEditor ed, TorvoLia.QModel M, bool beams, double x, double y)
    {
      using (TorvoLia.Ctx.Mode(beams))
      {
        // The title depends on Ctx.Body and beams. A suffix is added when the model was built from
        // a selection.
        var gs = TorvoLia.ViewsTK.SteelTables(M, (TorvoLia.Ctx.Body ? "THỐNG KÊ CỐT THÉP CỘT, VÁCH, SÀN, LANH TÔ, Ô VĂNG, THANG" : beams ? "THỐNG KÊ CỐT THÉP DẦM" : "THỐNG KÊ CỐT THÉP MÓNG, GIẰNG, CỌC") + (M.FromSel ? " (CÁC CẤU KIỆN ĐÃ CHỌN)" : ""), 26);
        double step = 205 * TorvoLia.Ctx.G("sDet");
        var all = new List<Entity>();
        for (int i = 0; i < gs.Count; i++)
        {
          // Record 0 is the table kind: 2 for body mode, 1 for beams and 0 for foundations. Record
          // 1 flags a selection-based model, and records 2 and 3 hold the origin. RefreshDrawn
          // groups tables by these values.
          var recs = new List<ExtendedDataRecord> { new ExtendedDataInteger16((short)(TorvoLia.Ctx.Body ? 2 : beams ? 1 : 0)),
            new ExtendedDataInteger16((short)(M.FromSel ? 1 : 0)), new ExtendedDataReal(x), new ExtendedDataReal(y) };
          // The page index is added only for multi-page tables. RefreshDrawn's key does not
          // include it, so all pages of one table are deleted and rebuilt together.
          if (gs.Count > 1) recs.Add(new ExtendedDataInteger16((short)i));
          // Pages are laid left to right, 205 × G("sDet") apart.
          all.AddRange(Emit(ed.Doc, gs[i], x + i * step, y, TableApp, recs));
        }
        ed.AddEntities(all, "Bảng thống kê cốt thép");
      }
    }

    /// <summary>Các nhóm cấu kiện (theo loại) cho bảng tổng hợp, mỗi cấu kiện chỉ tính một lần.</summary>
    internal static List<Tuple<string, List<TorvoLia.QGroup>>> SummaryParts(CadDocument doc, TorvoLia.Project prj)
    {
      var rank = new List<string> { "don", "bang", "coc", "cocbt", "giang", "cot", "vach", "dam", "san", "lanhto", "ovang", "thang" };
      var by = new Dictionary<string, List<TorvoLia.QGroup>>(); var rk = new Dictionary<string, int>();
      var seen = new HashSet<string>();
      Action<TorvoLia.QModel> add = M =>
      {
        var have = new HashSet<string>();
        foreach (var g in M.Gs)
        {
          // Items already taken by an earlier model are skipped, as are groups with no count or no
          // bars. So the first model listing an item decides where it appears.
          if (seen.Contains(g.It.Id) || g.N <= 0 || g.R == null || g.R.Bars.Count == 0) continue;
          have.Add(g.It.Id);
          string nm; if (!TorvoLia.Defs.Label.TryGetValue(g.It.Type, out nm)) nm = g.It.Type;
          if (g.It.Type == "ovang" && TorvoLia.VomDoc.On(g.It.P)) nm = "Dải mái dốc";
          nm = nm.ToUpper(CultureInfo.CurrentCulture);
          List<TorvoLia.QGroup> l;
          // A group's rank is its type's position in the rank list. Unknown types get 99 and are
          // sorted last.
          if (!by.TryGetValue(nm, out l)) { by[nm] = l = new List<TorvoLia.QGroup>(); int rr = rank.IndexOf(g.It.Type); rk[nm] = rr < 0 ? 99 : rr; }
          l.Add(g);
        }
        // seen is updated only after the whole model is processed, so an item can add several
        // groups from the same model.
        seen.UnionWith(have);
      };
      using (TorvoLia.Ctx.BodyMode(false))
      {
        // Three passes, in order: foundations (body off, mode off), body elements (body on), then
        // beams (body off, mode on).
        using (TorvoLia.Ctx.Mode(false)) add(BuildModel(doc, prj, false, null));
      }
      using (TorvoLia.Ctx.BodyMode(true)) add(BuildModel(doc, prj, true, null));
      using (TorvoLia.Ctx.BodyMode(false))
      {
        using (TorvoLia.Ctx.Mode(true)) add(BuildModel(doc, prj, true, null));
      }
      return by.OrderBy(kv => rk[kv.Key]).Select(kv => Tuple.Create(kv.Key, kv.Value)).ToList();
    }

    /// <summary>Bảng TỔNG HỢP cốt thép. Trả tổng khối lượng (0 = không có gì để thống kê).</summary>
    public static double EmitSummary(CadEditor ed, TorvoLia.Project prj, double x, double y, int rpb)
    {
      var parts = SummaryParts(ed.Doc, prj);
      // Total weight is each group's sum of KgPer over bars with positive N and Len, multiplied by
      // the group count.
      double kg = parts.SelectMany(p => p.Item2).Sum(g => g.R.Bars.Where(b => b.N > 0 && b.Len > 0).Sum(b => b.KgPer) * g.N);
      if (kg <= 0) return 0;
      using (TorvoLia.Ctx.Mode(true))
      {
        var d = TorvoLia.ViewsTK.Summary(parts, "BẢNG TỔNG HỢP CỐT THÉP", rpb);
        var recs = new List<ExtendedDataRecord>
        {
          new ExtendedDataInteger16(3), new ExtendedDataInteger16(0),
          new ExtendedDataReal(x), new ExtendedDataReal(y),
          new ExtendedDataInteger16((short)Math.Max(0, Math.Min(rpb, 30000)))
        };
        ed.AddEntities(Emit(ed.Doc, d, x, y, TableApp, recs), "Bảng tổng hợp cốt thép");
      }
      return kg;
    }

    /// <summary>Bảng Ghi chú chung, chia tờ đặt cạnh nhau. Trả số tờ.</summary>
    public static int EmitGeneralNotes(CadEditor ed, System.Collections.Generic.IList<string> lines, double x, double y)
    {
      int n = 0;
      using (TorvoLia.Ctx.Mode(true))
      {
        // The notes are split into pages by GhiChuChung.Pages.
        var ts = TorvoLia.GhiChuChung.Pages(lines, 165, 3, 300);
        double S = TorvoLia.Ctx.G("sDet");
        var all = new System.Collections.Generic.List<ACadSharp.Entities.Entity>();
        for (int i = 0; i < ts.Count; i++)
        {
          // Each sheet's own origin is written into its XData. For example, with S = 1, sheet 2
          // starts at x + 1280.
          double dx = x + i * 640 * S; // tờ tiếp theo đặt cạnh nhau bên phải gốc
          var recs = new System.Collections.Generic.List<ACadSharp.XData.ExtendedDataRecord>
          { new ACadSharp.XData.ExtendedDataInteger16((short)4), new ACadSharp.XData.ExtendedDataInteger16(0),
            new ACadSharp.XData.ExtendedDataReal(dx), new ACadSharp.XData.ExtendedDataReal(y), new ACadSharp.XData.ExtendedDataInteger16((short)i) };
          all.AddRange(Emit(ed.Doc, ts[i], dx, y, TableApp, recs));
          n++;
        }
        if (all.Count > 0) ed.AddEntities(all, "Ghi chú chung");
      }
      return n;
    }

    public static int RefreshDrawn(CadEditor ed, TorvoLia.Project prj, HashSet<string> changed, bool? tablesBeams, bool body = false)
    {
      var doc = ed.Doc;
      var groups = new Dictionary<string, List<Entity>>();   // chi tiết từng cấu kiện
      var tgroups = new Dictionary<string, List<Entity>>();  // bảng thống kê
      foreach (var e in doc.Entities)
      {
        var dt = DetailTag(e);
        if (dt != null)
        {
          // The round-trip "R" format lets the origin parse back to the exact double used when the
          // detail was drawn, so the redraw lands in the same place.
          string key = dt.Item1 + "|" + dt.Item2.ToString("R", CI) + "|" + dt.Item3.ToString("R", CI);
          List<Entity> g;
          if (!groups.TryGetValue(key, out g)) groups[key] = g = new List<Entity>();
          g.Add(e);
          continue;
        }
        // Table tags are looked up only when the entity has no detail tag. A table entity that
        // carries several VNM_TK entries is added to each matching group.
        foreach (var kv in e.ExtendedData)
        {
          if (kv.Key.Name != TableApp || kv.Value.Records.Count < 4) continue;
          var site = kv.Value.Records[0] as ExtendedDataInteger16;
          var dims = kv.Value.Records[1] as ExtendedDataInteger16;
          var dx = kv.Value.Records[2] as ExtendedDataReal;
          var dy = kv.Value.Records[3] as ExtendedDataReal;
          if (site == null || dims == null || dx == null || dy == null) continue;
          string key = site.Value + "|" + dims.Value + "|" + dx.Value.ToString("R", CI) + "|" + dy.Value.ToString("R", CI);
          // bảng tổng hợp: bản ghi 5 = số dòng mỗi khung
          if (site.Value == 3)
          {
            var pg = kv.Value.Records.Count > 4 ? kv.Value.Records[4] as ExtendedDataInteger16 : null;
            // Summary tables also key on rows per sheet. A missing record 4 becomes 0.
            key += "|" + (pg != null ? pg.Value : (short)0).ToString(CI);
          }
          if (!tgroups.TryGetValue(key, out var g)) tgroups[key] = g = new List<Entity>();
          g.Add(e);
        }
      }
      // chỉ vẽ lại các chi tiết liên quan cấu kiện vừa sửa
      int cnt = 0;
      foreach (var kv in groups)
      {
        string[] k = kv.Key.Split('|');
        // A null changed set means every detail is redrawn.
        if (changed != null && !changed.Contains(k[0])) continue;
        var mg = prj.Items.FirstOrDefault(i => i.Id == k[0]);
        // Old detail entities are deleted before redrawing. If the item no longer exists, they are
        // removed and nothing is drawn.
        ed.Delete(kv.Value); // luôn dọn chi tiết cũ (kể cả cấu kiện đã xoá)
        if (mg != null) { DrawDetail(ed, prj, mg, double.Parse(k[1], CI), double.Parse(k[2], CI)); cnt++; }
      }
      if (tablesBeams != null)
      {
        foreach (var kv in tgroups)
        {
          string[] k = kv.Key.Split('|');
          int site; int.TryParse(k[0], out site);
          // Kinds 1 and up are built in beam mode, and "1" in the second key field marks a
          // selection-based table.
          bool beams = site >= 1, fromSel = k[1] == "1";
          if (site == 3)
          {
            int perSheet = 0;
            // A missing or unparsable rows value gives 0.
            if (k.Length > 4) int.TryParse(k[4], out perSheet);
            ed.Delete(kv.Value);
            EmitSummary(ed, prj, double.Parse(k[2], CI), double.Parse(k[3], CI), perSheet);
            cnt++;
          }
          else if (site == (body ? 2 : tablesBeams.Value ? 1 : 0) && !fromSel)
          {
            ed.Delete(kv.Value); // xóa bảng cũ → dựng lại
            using (TorvoLia.Ctx.BodyMode(site == 2)) using (TorvoLia.Ctx.Mode(beams))
            {
              var M = BuildModel(doc, prj, beams);
              // If the rebuilt model has no groups, the old table is still deleted and nothing
              // replaces it.
              if (M.Gs.Count > 0) EmitSteelTable(ed, M, beams, double.Parse(k[2], CI), double.Parse(k[3], CI));
            }
            cnt++;
          }
        }
      }
      return cnt;
    }

    /// <summary>Lưới trục lên bản vẽ.</summary>
    public static void DrawGrid(CadEditor ed, TorvoLia.Project prj, double[] xs, double[] ys, double x, double y)
    {
      // When KtDatum.PlaceGrid handles the grid, it returns true and the plain TorvoLia grid below
      // is not drawn.
      if (KtDatum.PlaceGrid(ed, prj, xs, ys, x, y)) return;
      var d = TorvoLia.Views.Grid(xs, ys, TorvoLia.Views.GridExt(prj));
      // The title counts axes, which is one more than the spans. For example, three X spans give 4
      // axes.
      EmitAxes(ed, d, x, y, "Lưới trục " + (xs.Length + 1) + " × " + (ys.Length + 1));
    }

    /// <summary>Dựng trục lên bản vẽ; nhóm layer "KT" → dùng các layer KT-*.</summary>
    public static void EmitAxes(CadEditor ed, TorvoLia.Dwg d, double x, double y, string name)
    {
      // LayerOverride is a shared static. While it is set, LayerOf skips the Lay table for the
      // remapped keys. The finally block clears it even if emitting fails.
      if (string.Equals(TorvoLia.Ctx.GS("gLay"), "KT", StringComparison.OrdinalIgnoreCase))
        TorvoLia.Acad.LayerOverride = new Dictionary<string, string> { { "TRUC", "KT-TRUC" }, { "TRUCKH", "KT-KYHIEU" }, { "TEXT", "KT-TENTRUC" }, { "KT", "KT-DIM" } };
      try { ed.AddEntities(Emit(ed.Doc, d, x, y, null, null), name); }
      finally { TorvoLia.Acad.LayerOverride = null; }
    }

    // ---- Mặt bằng thép sàn nhúng trong bản vẽ (VNM_SANMB/<tên>) ----

    /// <summary>Đọc toàn bộ mặt bằng thép sàn nhúng (tên → dòng dữ liệu).</summary>
    public static void LoadEmb(CadDocument doc)
    {
      // The cache is cleared first. An error part-way leaves only the entries read so far, and a
      // missing dictionary leaves the cache empty.
      TorvoLia.SlabShop.ClearEmb();
      try
      {
        CadDictionary d;
        if (doc == null || doc.RootDictionary == null || !doc.RootDictionary.TryGetEntry(SlabRunDict, out d)) return;
        foreach (var nm in d.EntryNames)
        {
          XRecord xr;
          if (d.TryGetEntry(nm, out xr)) TorvoLia.SlabShop.SetEmb(nm, EmbLines(xr));
        }
      }
      catch { }
    }

    static List<string> EmbLines(XRecord xr)
    {
      return xr.Entries.Select(en => Convert.ToString(en.Value, CI) ?? "").ToList();
    }

    static void WriteEmb(CadDocument doc, string name, List<string> lines)
    {
      CadDictionary d;
      if (!doc.RootDictionary.TryGetEntry(SlabRunDict, out d))
      {
        // With null lines and no dictionary, there is nothing to remove, so no dictionary is
        // created.
        if (lines == null) return;
        d = new CadDictionary(SlabRunDict);
        doc.RootDictionary.Add(d);
      }
      XRecord xr;
      bool had = d.TryGetEntry(name, out xr);
      // Null lines delete the named entry. Otherwise the entry is created if needed and rewritten
      // line by line.
      if (lines == null) { if (had) d.Remove(name); }
      else
      {
        if (!had) { xr = new XRecord(name); d.Add(xr); }
        xr.Clear();
        foreach (var ln in lines) xr.CreateEntry(1, ln);
      }
      // Reloads the cache after every write, so undo and redo also keep it in step with the
      // document.
      LoadEmb(doc);
    }

    static List<string> ReadEmb(CadDocument doc, string name)
    {
      try
      {
        CadDictionary d;
        XRecord xr;
        // Null means the name is not embedded. Callers tell "absent" apart from "empty plan" by
        // this.
        if (doc.RootDictionary.TryGetEntry(SlabRunDict, out d) && d.TryGetEntry(name, out xr)) return EmbLines(xr);
      }
      catch { }
      return null;
    }

    /// <summary>Ghi (lines != null) hoặc xóa mặt bằng đã nhúng; hoàn tác được.</summary>
    public static void SaveEmb(CadEditor ed, string name, List<string> lines)
    {
      var doc = ed.Doc;
      var old = ReadEmb(doc, name);
      if (old == null && lines == null) return;
      // Identical content only refreshes the cache and records no undo step.
      if (old != null && lines != null && old.SequenceEqual(lines)) { LoadEmb(doc); return; }
      // Undo writes back the old lines. When old is null, WriteEmb removes the entry, so undoing a
      // first save deletes it.
      ed.RunFn(lines != null ? "Mặt bằng thép sàn " + name : "Xóa mặt bằng thép sàn " + name,
        () => WriteEmb(doc, name, lines), () => WriteEmb(doc, name, old));
    }

    // ---------------- ĐƯỜNG BAO MÓNG BĂNG / DẦM (đánh dấu bằng app XData để vẽ lại được)

    internal static bool HasApp(Entity e, string app)
    {
      return e.ExtendedData.Any(kv => kv.Key.Name == app);
    }

    static List<Entity> EdgeLines(CadDocument doc, IEnumerable<AcisWriter.Face> faces, string app, string note, string lt)
    {
      var r = new List<Entity>();
      var lay = LayerOf(doc, "MB");
      double S = TorvoLia.Ctx.G("sLay");
      foreach (var lp in PolyOps.AllLoops(faces))
      {
        // Each loop is a flat array [x0, y0, x1, y1, …], so n is the vertex count.
        int n = lp.Length / 2;
        for (int k = 0; k < n; k++)
        {
          // The modulo closes the loop. The last vertex connects back to vertex 0.
          double x1 = lp[2 * k], y1 = lp[2 * k + 1], x2 = lp[2 * ((k + 1) % n)], y2 = lp[2 * ((k + 1) % n) + 1];
          // Segments shorter than 1e-6 in both directions are dropped.
          if (Math.Abs(x2 - x1) < 1e-6 && Math.Abs(y2 - y1) < 1e-6) continue;
          var ln = new Line { StartPoint = new CSMath.XYZ(x1, y1, 0), EndPoint = new CSMath.XYZ(x2, y2, 0), Layer = lay };
          if (lt != null) Style(ln, doc, lt, S);
          // Every edge carries the app name with a note string. Replace and HasApp find these
          // lines again by the app name alone.
          ln.ExtendedData.Add(app, new ExtendedData(new List<ExtendedDataRecord> { new ExtendedDataString(note) }));
          r.Add(ln);
        }
      }
      return r;
    }

    /// <summary>Thay toàn bộ đối tượng cùng app XData bằng danh sách mới (1 undo).</summary>
    static int Replace(CadEditor ed, string app, List<Entity> add, string name)
    {
      var doc = ed.Doc;
      var old = doc.Entities.Where(e => HasApp(e, app)).ToList();
      // When there is nothing to delete and nothing to add, no undo group is opened.
      if (old.Count == 0 && add.Count == 0) return 0;
      ed.Begin(name);
      // Delete and add share one Begin/End group, so one undo restores the previous set. End runs
      // even if a step throws.
      try { if (old.Count > 0) ed.Delete(old); if (add.Count > 0) ed.AddEntities(add, name); }
      finally { ed.End(); }
      return add.Count;
    }

    static double[] Rect(TorvoLia.StripGeo g, double t0, double t1, double s0, double s1)
    {
      var pts = new List<double>();
      // The four corners in strip coordinates (s along the strip, t across it) are mapped through
      // g.World. The result is a flat x,y array in counter-clockwise local order.
      foreach (var p in new double[][] { new[] { s0, t0 }, new[] { s1, t0 }, new[] { s1, t1 }, new[] { s0, t1 } })
      {
        g.World(p[0], p[1], out double x, out double y);
        pts.Add(x); pts.Add(y);
      }
      return pts.ToArray();
    }

    /// <summary>Đường bao MÓNG BĂNG: mép ngoài hợp các băng.</summary>
    public static int StripOutline(CadEditor ed, TorvoLia.Project prj)
    {
      var doc = ed.Doc;
      Dictionary<string, int> counts; List<TorvoLia.StripInst> strips;
      CountPlacements(doc, prj, out counts, out strips);
      // StripRib.Assign is called on the placed strips before geometry is built.
      TorvoLia.StripRib.Assign(prj, strips);
      var geos = new List<TorvoLia.StripGeo>();
      // Only straight strips are used here (no spans, not panels), and only those whose name
      // matches a bang item.
      foreach (var s in strips.Where(x => x.Spans == null && !x.Panel))
      {
        var mg = prj.Items.FirstOrDefault(i => i.Type == "bang" && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
        if (mg != null) geos.Add(new TorvoLia.StripGeo(mg, s));
      }
      var add = new List<Entity>();
      if (geos.Count > 0)
      {
        // Footing rectangles span ±B/2 across and ±L/2 along each strip. Their union gives one
        // outline for overlapping strips.
        var bot = PolyOps.Union(geos.Select(g => new[] { Rect(g, -g.B / 2, g.B / 2, -g.L / 2, g.L / 2) }));
        add.AddRange(EdgeLines(doc, bot, StripApp, "duong bao mong bang", null));
        var st = geos.Where(g => g.bs > 0).ToList();
        if (st.Count > 0)
        {
          // Strips with a positive bs add a second union of rectangles centred at es, bs wide,
          // from sR0 to sR1. Its edges are drawn separately from the footing outline.
          var sup = PolyOps.Union(st.Select(g => new[] { Rect(g, g.es - g.bs / 2, g.es + g.bs / 2, g.sR0, g.sR1) }));
          add.AddRange(EdgeLines(doc, sup, StripApp, "duong bao mong bang", null));
        }
      }
      return Replace(ed, StripApp, add, "Đường bao móng băng");
    }

    /// <summary>Đường bao DẦM trừ phần cột.</summary>
    public static int BeamOutline(CadEditor ed, TorvoLia.Project prj)
    {
      var doc = ed.Doc;
      using (TorvoLia.Ctx.Mode(true))
      {
      Dictionary<string, int> _c; List<TorvoLia.StripInst> _s;
      CountPlacements(doc, prj, out _c, out _s);
      // Beam bodies come from BeamJoin using the placed strips, counted in beam mode.
      var bodies = TorvoLia.BeamJoin.Bodies(prj, _s);
      var add = new List<Entity>();
      if (bodies.Count > 0)
      {
        var atom = PolyOps.Union(bodies.Select(b =>
        {
          var pt = new List<double>();
          // Each body is a rectangle from xs to xe along the beam and ±b/2 across it, mapped to
          // world coordinates by World.
          foreach (var p in new double[][] { new[] { b.G.xs, -b.G.b / 2 }, new[] { b.G.xe, -b.G.b / 2 },
            new[] { b.G.xe, b.G.b / 2 }, new[] { b.G.xs, b.G.b / 2 } })
          {
            b.World(p[0], p[1], out double x, out double y);
            pt.Add(x); pt.Add(y);
          }
          return new[] { pt.ToArray() };
        }));
        var cols = PlanColumns(doc)
          .Select(c => (IEnumerable<double[]>)new[] { c.SelectMany(q => q).ToArray() }).ToList();
        // Column polygons from PlanColumns are subtracted from the union, so the outline stops at
        // column faces.
        if (cols.Count > 0) atom = PolyOps.Difference(PolyOps.AllLoops(atom), cols);
        add.AddRange(EdgeLines(doc, atom, BeamApp, "duong bao dam", "DASHED")); // nét đứt
      }
      return Replace(ed, BeamApp, add, "Đường bao dầm");
      }
    }

    // ---------------- MẶT BẰNG NHANH theo lưới trục
    static List<double> Axes(double[] sp)
    {
      // Turns spans into cumulative axis positions that start at 0. For example, [3000, 4000]
      // gives [0, 3000, 7000].
      var r = new List<double> { 0 };
      foreach (var s in sp) r.Add(r[r.Count - 1] + s);
      return r;
    }

    /// <summary>Vẽ mặt bằng móng theo lưới trục: móng băng theo trục, móng tại giao trục, giằng giữa các móng.</summary>
    public static string QuickPlan(CadEditor ed, TorvoLia.Project prj, TorvoLia.QuickPlanOpt o, double ax, double ay)
    {
      var doc = ed.Doc;
      double[] sx = TorvoLia.Views.ParseSp(o.Xs), sy = TorvoLia.Views.ParseSp(o.Ys);
      var xs = Axes(sx); var ys = Axes(sy);
      if (o.Grid) DrawGrid(ed, prj, sx, sy, ax, ay);
      int nStrip = 0, nPoint = 0, nBeam = 0;
      var add = new List<Entity>();
      var vAx = new List<int>(); var hAx = new List<int>();
      using (TorvoLia.Ctx.Mode(false))
      {
        Func<TorvoLia.Mong, double, double, double, double, bool> place = (it, cx, cy, L, rot) =>
        {
          // Pieces shorter than 100 are not placed and do not add to nStrip or nBeam.
          if (L < 100) return false;
          // The block name depends on the length, so every distinct length gets its own block.
          // Repeating a length redefines that block.
          var b = DefineBlock(ed, TorvoLia.Acad.StripBlockName(it, L), TorvoLia.Views.Footprint(it, L));
          add.Add(NewInsert(doc, b, ax + cx, ay + cy, rot));
          return true;
        };
        if (o.Strip != null)
        {
          double ext = o.Strip.P["ext"];
          // When strips run both ways, the end extension is at least half the strip width B.
          if (o.StripV && o.StripH) ext = Math.Max(ext, o.Strip.P["B"] / 2);
          if (o.StripV)
            for (int q = 0; q < xs.Count; q++)
              if (TorvoLia.QuickPlan.Pick(o.Axes, TorvoLia.Views.AxisNum(q), q, true)) vAx.Add(q);
          if (o.StripH)
            for (int q = 0; q < ys.Count; q++)
              if (TorvoLia.QuickPlan.Pick(o.Axes, TorvoLia.Views.AxisChu(q), q, false)) hAx.Add(q);
          foreach (int t in vAx)
          {
            if (o.Continuous)
            {
              // A continuous strip spans the whole axis plus ext at each end. For example, ys =
              // [0, 3000, 7000] with ext 500 gives L = 8000 centred at 3500.
              if (place(o.Strip, xs[t], (ys[0] + ys[ys.Count - 1]) / 2, ys[ys.Count - 1] - ys[0] + 2 * ext, Math.PI / 2)) nStrip++;
            }
            else
              for (int u = 0; u + 1 < ys.Count; u++)
              {
                // Segments get ext only at the outer ends. With the same ys, segment 0 runs
                // −500..3000 (L 3500) and segment 1 runs 3000..7500 (L 4500).
                double y0 = ys[u] - (u == 0 ? ext : 0), y1 = ys[u + 1] + (u + 2 == ys.Count ? ext : 0);
                if (place(o.Strip, xs[t], (y0 + y1) / 2, y1 - y0, Math.PI / 2)) nStrip++;
              }
          }
          foreach (int t in hAx)
          {
            if (o.Continuous)
            {
              if (place(o.Strip, (xs[0] + xs[xs.Count - 1]) / 2, ys[t], xs[xs.Count - 1] - xs[0] + 2 * ext, 0)) nStrip++;
            }
            else
              for (int u = 0; u + 1 < xs.Count; u++)
              {
                double x0 = xs[u] - (u == 0 ? ext : 0), x1 = xs[u + 1] + (u + 2 == xs.Count ? ext : 0);
                if (place(o.Strip, (x0 + x1) / 2, ys[t], x1 - x0, 0)) nStrip++;
              }
          }
        }
        // Marks grid intersections that received a point footing. Beams are placed only between
        // two marked neighbours.
        var at = new bool[xs.Count, ys.Count];
        if (o.Point != null)
        {
          var pb = DefineBlock(ed, TorvoLia.Acad.BlockName(o.Point), TorvoLia.Views.Footprint(o.Point, 0));
          for (int i = 0; i < xs.Count; i++)
            for (int j = 0; j < ys.Count; j++)
            {
              // With SkipOnStrip, intersections on any axis that received a strip get no point
              // footing.
              if (o.SkipOnStrip && (vAx.Contains(i) || hAx.Contains(j))) continue;
              add.Add(NewInsert(doc, pb, ax + xs[i], ay + ys[j], 0));
              at[i, j] = true;
              nPoint++;
            }
        }
        if (o.Beam != null)
        {
          double tru = o.Beam.P["tru"];
          if (o.BeamH)
            for (int j = 0; j < ys.Count; j++)
              for (int i = 0; i + 1 < xs.Count; i++)
                if (at[i, j] && at[i + 1, j] && place(o.Beam, (xs[i] + xs[i + 1]) / 2, ys[j], xs[i + 1] - xs[i] - 2 * tru, 0)) nBeam++;
          if (o.BeamV)
            for (int i = 0; i < xs.Count; i++)
              for (int j = 0; j + 1 < ys.Count; j++)
                if (at[i, j] && at[i, j + 1] && place(o.Beam, xs[i], (ys[j] + ys[j + 1]) / 2, ys[j + 1] - ys[j] - 2 * tru, Math.PI / 2)) nBeam++;
        }
      }
      if (add.Count > 0) ed.AddEntities(add, "Mặt bằng móng");
      prj.GridX = o.Xs;
      prj.GridY = o.Ys;
      prj.OriginX = ax;
      prj.OriginY = ay;
      prj.HasOrigin = true;
      // The grid spans and origin are saved to the project before the outline is regenerated.
      Save(ed, prj);
      if (nStrip > 0)
        using (TorvoLia.Ctx.Mode(false)) StripOutline(ed, prj);
      return string.Format("Đã vẽ: lưới {0}×{1} trục, {2} đoạn móng băng, {3} móng tại giao trục, {4} đoạn giằng.",
        xs.Count, ys.Count, nStrip, nPoint, nBeam);
    }

    /// <summary>Vẽ mặt bằng dầm theo lưới trục (+ cột tại giao trục).</summary>
    public static string BeamPlan(CadEditor ed, TorvoLia.Project prj, TorvoLia.BeamPlanOpt o, double ax, double ay)
    {
      var doc = ed.Doc;
      using (TorvoLia.Ctx.Mode(true))
      {
        double[] sx = TorvoLia.Views.ParseSp(o.Xs), sy = TorvoLia.Views.ParseSp(o.Ys);
        var xs = Axes(sx); var ys = Axes(sy);
        if (o.Grid) DrawGrid(ed, prj, sx, sy, ax, ay);
        int nH = 0, nV = 0, nCol = 0;
        var add = new List<Entity>();
        Action<TorvoLia.Mong, double[], double, double, double> place = (it, spans, x, y, rot) =>
        {
          var b = DefineBlock(ed, TorvoLia.Acad.BeamBlockName(it, spans), TorvoLia.Views.Footprint(TorvoLia.Acad.WithSpans(it, spans), 0));
          add.Add(NewInsert(doc, b, x, y, rot));
        };
        if (o.BeamH != null && sx.Length != 0)
          for (int k = 0; k < ys.Count; k++)
            if (TorvoLia.BeamPlan.Pick(o.Axes, TorvoLia.Views.AxisChu(k))) { place(o.BeamH, sx, ax, ay + ys[k], 0); nH++; }
        if (o.BeamV != null && sy.Length != 0)
          for (int k = 0; k < xs.Count; k++)
            if (TorvoLia.BeamPlan.Pick(o.Axes, TorvoLia.Views.AxisNum(k))) { place(o.BeamV, sy, ax + xs[k], ay, Math.PI / 2); nV++; }
        if (o.Cols)
        {
          var m = o.BeamH ?? o.BeamV;
          // Column size comes from the first available beam item's bc and hcot. With no beam item,
          // both default to 220.
          double bc = m != null ? m.P["bc"] : 220, hc = m != null ? m.P["hcot"] : 220;
          var d = new TorvoLia.Dwg(TorvoLia.Ctx.G("sLay"));
          for (int i = 0; i < xs.Count; i++)
            for (int j = 0; j < ys.Count; j++)
            {
              // A bc × hc rectangle is centred on every intersection, regardless of the picked
              // axes, and outlined and hatched on the COT layer.
              var r = TorvoLia.Dwg.Rect(xs[i] - bc / 2, ys[j] - hc / 2, xs[i] + bc / 2, ys[j] + hc / 2);
              d.P(r, true, "COT", (string)null);
              d.Hatch(r, "ANSI31", 0.25, 0, "COT");
              nCol++;
            }
          add.AddRange(Emit(doc, d, ax, ay, null, null));
        }
        if (add.Count > 0) ed.AddEntities(add, "Mặt bằng dầm");
        prj.GridX = o.Xs;
        prj.GridY = o.Ys;
        prj.OriginX = ax;
        prj.OriginY = ay;
        prj.HasOrigin = true;
        Save(ed, prj);
        BeamOutline(ed, prj);
        return string.Format("Đã vẽ: {0} dầm theo trục chữ, {1} dầm theo trục số, {2} cột.", nH, nV, nCol);
      }
    }

    // ---------------- TẦNG: khung vùng, tên mặt bằng, cột nhiều tầng, sao chép tầng
    internal static string StoreySig(TorvoLia.Storey t)
    {
      // The signature is the name plus corners rounded to whole units. It is compared with the
      // ~-separated list in the project's mbtd_tang setting.
      return t.Name + ";" + Math.Round(t.X0) + ";" + Math.Round(t.Y0) + ";" + Math.Round(t.X1) + ";" + Math.Round(t.Y1);
    }

    internal static HashSet<string> OwnStoreys(TorvoLia.Project prj)
    {
      string s = null;
      if (prj != null) prj.S.TryGetValue("mbtd_tang", out s);
      // Empty pieces are dropped, so a missing or empty setting gives an empty set.
      return new HashSet<string>((s ?? "").Split('~').Where(x => x != ""));
    }

    static List<Entity> OwnStoreyTitles(CadDocument doc, TorvoLia.Project prj, List<TorvoLia.Storey> list, double S)
    {
      var own = OwnStoreys(prj);
      var kc = KcSheet.StoreysWithKc(doc, prj);
      var r = new List<Entity>();
      // Titles are drawn only for non-Arch storeys that have a region, appear in the project list
      // and are also reported by KcSheet.StoreysWithKc.
      foreach (var t in list.Where(x => x.HasRegion && !x.Arch && own.Contains(StoreySig(x)) && kc.Contains(StoreySig(x))))
      {
        var d = new TorvoLia.Dwg(S);
        d.Title((t.X0 + t.X1) / 2, t.Y0 - 12 * S, TorvoLia.Storeys.Title(t), (string)null);
        r.AddRange(Emit(doc, d, 0, 0, StoreyApp, new List<ExtendedDataRecord> { new ExtendedDataString(t.Name) }));
      }
      return r;
    }

    public static int AddOwnStoreyTitles(CadEditor ed, TorvoLia.Project prj)
    {
      List<Entity> add;
      using (TorvoLia.Ctx.BodyMode(true))
        add = OwnStoreyTitles(ed.Doc, prj, TorvoLia.Storeys.Get(prj), TorvoLia.Ctx.G("sLay"));
      if (add.Count > 0) ed.AddEntities(add, "Tên mặt bằng kết cấu");
      return add.Count;
    }

    /// <summary>Vẽ lại khung tầng + chèn bản tham chiếu của cột nhiều tầng lên các tầng trên (1 undo).
    /// Trả số cột tham chiếu đã chèn.</summary>
    public static int StoreyRefresh(CadEditor ed, TorvoLia.Project prj)
    {
      var doc = ed.Doc;
      var list = TorvoLia.Storeys.Get(prj);
      int n = 0;
      // Everything to remove is captured before the undo group opens: tagged frames and titles,
      // and all DTOOLREF_ inserts. This same list also keeps old references from counting as real
      // columns below.
      var old = doc.Entities.Where(e => HasApp(e, StoreyApp) ||
        (e is Insert ri && ri.Block != null && ri.Block.Name.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase))).ToList();
      var add = new List<Entity>();
      ed.Begin("Cập nhật tầng");
      try
      {
        using (TorvoLia.Ctx.BodyMode(true))
        {
          double S = TorvoLia.Ctx.G("sLay");
          var own = OwnStoreys(prj);
          add.AddRange(OwnStoreyTitles(doc, prj, list, S));
          // Storeys in the project list get only titles (added above). All other storeys with a
          // region get a frame rectangle plus a title or an Arch label.
          foreach (var t in list.Where(x => x.HasRegion && !own.Contains(StoreySig(x))))
          {
            var d = new TorvoLia.Dwg(S);
            d.P(TorvoLia.Dwg.Rect(t.X0, t.Y0, t.X1, t.Y1), true, "VUNG", (string)null);
            if (!t.Arch) d.Title((t.X0 + t.X1) / 2, t.Y0 - 12 * S, TorvoLia.Storeys.Title(t), (string)null);
            else d.T(t.X0, t.Y1 + 2 * S, t.Name + "  " + TorvoLia.Dwg.FmtElev(t.Elev), 3.5, 'l', 'b', 0, "VUNG", false);
            add.AddRange(Emit(doc, d, 0, 0, StoreyApp, new List<ExtendedDataRecord> { new ExtendedDataString(t.Name) }));
          }
          // cột nhiều tầng (nt ≥ 2): chèn bản tham chiếu lên các tầng phía trên nếu vị trí đó còn trống
          var cols = new Dictionary<string, TorvoLia.Mong>(StringComparer.OrdinalIgnoreCase);
          foreach (var c in prj.Items.Where(i => i.Type == "cot")) cols[TorvoLia.Acad.BlockName(c)] = c;
          var refs = new List<Tuple<TorvoLia.Mong, double, double, double>>();
          var real = new List<double[]>();
          foreach (var ins in doc.Entities.OfType<Insert>())
          {
            if (ins.Block == null || old.Contains(ins) || !cols.ContainsKey(ins.Block.Name)) continue;
            double[] bx = null;
            try { bx = ed.ModelCs.BoxOf(ins); } catch { }
            // Each real column occupies its display box grown by 10 on every side. If BoxOf fails,
            // a 100 × 100 square around the insert point is used.
            real.Add(bx != null ? new[] { bx[0] - 10, bx[1] - 10, bx[2] + 10, bx[3] + 10 }
              : new[] { ins.InsertPoint.X - 50, ins.InsertPoint.Y - 50, ins.InsertPoint.X + 50, ins.InsertPoint.Y + 50 });
          }
          Func<double, double, bool> occupied = (x, y) => real.Any(rb => x >= rb[0] && x <= rb[2] && y >= rb[1] && y <= rb[3]);
          var seen = new HashSet<string>();
          foreach (var ins in doc.Entities.OfType<Insert>())
          {
            TorvoLia.Mong col;
            if (ins.Block == null || old.Contains(ins) || !cols.TryGetValue(ins.Block.Name, out col)) continue;
            // A missing or non-positive nt counts as 1. Only columns with nt of 2 or more get
            // references.
            int nt = (int)Math.Max(1, col.P.ContainsKey("nt") ? col.P["nt"] : 1);
            if (nt < 2) continue;
            // The storey is the first one in list order that contains the insert point. Columns
            // outside every storey are skipped.
            int si = list.FindIndex(x => x.Contains(ins.InsertPoint.X, ins.InsertPoint.Y));
            if (si < 0) continue;
            for (int k = 1; k < nt && si + k < list.Count; k++)
            {
              if (!list[si + k].HasRegion) continue;
              // The position keeps the column's offset from its storey origin. For example, X 1000
              // with origin 0 in storey si and origin 30000 in storey si+1 gives 31000.
              double px = ins.InsertPoint.X - list[si].Ox + list[si + k].Ox;
              double py = ins.InsertPoint.Y - list[si].Oy + list[si + k].Oy;
              // Stops at the first occupied upper storey, so no references are placed above a
              // storey that already holds a real column there.
              if (occupied(px, py)) break;
              // The key uses the storey index and rounded position, so two columns landing on the
              // same spot give one reference.
              if (seen.Add((si + k) + ":" + Math.Round(px) + "," + Math.Round(py)))
                refs.Add(Tuple.Create(col, px, py, ins.Rotation));
            }
          }
          var defs = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);
          foreach (var r in refs)
          {
            string bn = "DTOOLREF_" + TorvoLia.Acad.SafeName(r.Item1.Name);
            BlockRecord b;
            // Each column's reference block is defined once per refresh and shared by all its
            // references.
            if (!defs.TryGetValue(bn, out b)) defs[bn] = b = DefineBlock(ed, bn, TorvoLia.Views.Footprint(r.Item1, 0));
            add.Add(NewInsert(doc, b, r.Item2, r.Item3, r.Item4));
            n++;
          }
        }
        if (old.Count > 0) ed.Delete(old);
        if (add.Count > 0) ed.AddEntities(add, "Khung tầng");
      }
      finally { ed.End(); }
      return n;
    }

    /// <summary>Sao chép đối tượng trong vùng tầng src sang tầng dst (chưa có vùng → đặt bên phải các tầng).
    /// all = false: bỏ các đối tượng kết cấu (layer cột/dầm/thép/... và block cấu kiện). Trả số đối tượng đã chép.</summary>
    public static int CopyStorey(CadEditor ed, TorvoLia.Project prj, List<TorvoLia.Storey> list, TorvoLia.Storey src, TorvoLia.Storey dst, bool all)
    {
      if (!dst.HasRegion)
      {
        double w = src.X1 - src.X0;
        // An undefined target is placed to the right of all storeys. For example, src 0..20000
        // with the rightmost X1 at 45000 gives a shift of 45000 + max(3000, 5000) − 0 = 50000.
        double sh = list.Where(t => t.HasRegion).Max(t => t.X1) + Math.Max(3000, 0.25 * w) - src.X0;
        dst.HasRegion = true;
        dst.X0 = src.X0 + sh;
        dst.X1 = src.X1 + sh;
        dst.Y0 = src.Y0;
        dst.Y1 = src.Y1;
        dst.Ox = src.Ox + sh;
        dst.Oy = src.Oy;
      }
      // Copied entities move by the difference between the two storey origins.
      double dx = dst.Ox - src.Ox, dy = dst.Oy - src.Oy;
      var multi = new HashSet<string>(prj.Items.Where(i => i.Type == "cot" && i.P.ContainsKey("nt") && i.P["nt"] > 1)
        .Select(i => TorvoLia.Acad.BlockName(i)), StringComparer.OrdinalIgnoreCase);
      var box = new Dictionary<Entity, double[]>(ReferenceEqualityComparer.Instance);
      // Bounding boxes come from the scene's display primitives, merged per owning entity.
      // Entities with no valid primitive box are never copied.
      foreach (Prim p in ed.Cs.Scene.Items)
      {
        var owner = p.Owner as Entity;
        if (owner == null || p.Bx0 > p.Bx1) continue;
        double[] b;
        if (!box.TryGetValue(owner, out b)) box[owner] = new[] { p.Bx0, p.By0, p.Bx1, p.By1 };
        else
        {
          b[0] = Math.Min(b[0], p.Bx0);
          b[1] = Math.Min(b[1], p.By0);
          b[2] = Math.Max(b[2], p.Bx1);
          b[3] = Math.Max(b[3], p.By1);
        }
      }
      var structural = new[] { "COT", "DAM", "-BT", "THEP", "MATBANG", "MB-", "HATCH", "VACH", "SAN", "THANG", "TUONG" };
      var pick = new List<Entity>();
      foreach (var e in ed.Doc.Entities)
      {
        double[] b;
        // Storey frames, details, grid-tagged entities and entities without a box are skipped.
        if (HasApp(e, StoreyApp) || HasApp(e, "VNM_CT") || HasApp(e, "DALMERIX_GRID") || !box.TryGetValue(e, out b)) continue;
        double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
        // The box centre must lie inside the source storey. Entities wider than twice the storey
        // width (plus 1) are skipped.
        if (!src.Contains(cx, cy) || b[2] - b[0] > 2 * (src.X1 - src.X0) + 1) continue;
        var ins = e as Insert;
        string bn = ins != null && ins.Block != null ? ins.Block.Name : null;
        if (bn != null && bn.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase)) continue;
        // Reference inserts and multi-storey column blocks are skipped, because StoreyRefresh
        // places those on upper storeys.
        if (bn != null && multi.Contains(bn)) continue;
        if (!all)
        {
          string ly = e.Layer != null ? e.Layer.Name.ToUpperInvariant() : "";
          // Without all, any layer whose upper-case name contains one of the structural fragments,
          // and any DALMERIX_ block insert, is left out.
          if (structural.Any(ly.Contains) || bn != null && bn.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase)) continue;
        }
        pick.Add(e);
      }
      if (pick.Count == 0) return 0;
      // Returns the number of entities the editor actually copied.
      return ed.Copy(pick, dx, dy).Count;
    }
  }
}
