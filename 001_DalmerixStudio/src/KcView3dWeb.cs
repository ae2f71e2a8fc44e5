/*
 * Holds the shared state of a loopback viewer server and builds the model JSON it serves. Start
 * opens a listener on a free port once per session, and Serve hands each accepted connection to
 * Handle on the thread pool. Open and OpenCore choose which editor to follow, then Rebuild calls
 * Scan to collect DALMERIX_ block inserts, builds the model and serializes it with Json. Rebuild
 * then swaps the lookup tables, model JSON and built-document reference together under gate and
 * queues a reload event. Push appends to a numbered event list capped at 60, which pages read
 * through /ev; Msg and RequestSnap produce such events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ACadSharp.Entities;
using ACadSharp.XData;
using TorvoLia;
using Acad = TorvoLia.Acad;

namespace Dalmerix.Studio;

/// <summary>Xem 3D kết cấu — một cổng nội bộ mỗi phiên.
/// Dựng mô hình từ bản vẽ thành JSON và đẩy sự kiện cho trang xem (Viewer3D/index.html).</summary>
public static partial class KcView3dWeb
{
    internal static readonly CultureInfo IC =
        CultureInfo.InvariantCulture;

    /// <summary>
    /// Non-null once Start succeeds; Url returns null until then.
    /// </summary>
    static TcpListener srv;
    static int port;
    /// <summary>
    /// Root folder that Static serves files from, set by Start from FindDir.
    /// </summary>
    static string dir;
    /// <summary>
    /// Guards evs, seq, ver, the table swap in Rebuild, and the one-time setup in Start.
    /// </summary>
    static readonly object gate = new object();
    /// <summary>
    /// Replaced as a whole string and read without the lock by Handle; null until the first
    /// Rebuild.
    /// </summary>
    static volatile string data;                       // JSON mô hình hiện tại
    static int ver;                                     // số phiên bản mô hình
    /// <summary>
    /// Number of the last queued event; each Push increments it and nothing resets it, so numbers
    /// keep rising for the session.
    /// </summary>
    static int seq;
    /// <summary>
    /// Pairs of (seq, event JSON), oldest first, never more than 60.
    /// </summary>
    static readonly List<KeyValuePair<int, string>> evs = [];
    // Trạng thái trang do trang tự đẩy lên (/act op=state).
    static volatile string pageState = "";
    public static string PageState => pageState;
    /// <summary>
    /// Written under gate by Events and read with Interlocked.Read by OnSel.
    /// </summary>
    static long lastPoll;
    /// <summary>
    /// Keys are upper-case hex handles; Rebuild upper-cases them, and Scan and OnSel format handles
    /// with "X".
    /// </summary>
    static Dictionary<string, string> byHandle = [];   // handle khối → key cấu kiện
    static Dictionary<string, string> byItem = [];     // Id hạng mục → key cấu kiện
    static Dictionary<string, string> idByTag = [];    // tên hạng mục → Id
    static EditController ctl;                         // bản vẽ đang theo dõi chọn
    /// <summary>
    /// Weak, so a closed editor window is not kept alive by this reference.
    /// </summary>
    static WeakReference<CadEditor> lastEd;            // cửa sổ mở /view gần nhất
    /// <summary>
    /// IsBuilt compares its target by reference with an editor's current document.
    /// </summary>
    static WeakReference<ACadSharp.CadDocument> built; // bản vẽ đã dựng JSON
    static System.Threading.SynchronizationContext ui; // luồng UI để chạy lệnh từ trang
    static string lastSel;
    /// <summary>
    /// Cleared by each Rebuild so a later mismatch is reported once again.
    /// </summary>
    static bool staleSent;                             // đã báo "không khớp" chưa

    /// <summary>File PNG vừa Snap gần nhất (null = chưa xin).</summary>
    public static string SnapPath;

    // ---------------------------------------------------------------- máy chủ

    public static int Port => port;
    public static string Url => srv != null
        ? "http://127.0.0.1:" + port + "/index.html?theme=dark" : null;
    public static int Version => ver;

    /// <summary>Các khối Dalmerix đặt trong bản vẽ, ghép với hạng mục của dự án.</summary>
    public static List<KcInst> Scan(ACadSharp.CadDocument doc, Project prj)
    {
        // Items that are neither linear nor beam nor of type "cocbt" match by exact upper-cased
        // block name; beams, panels and linears match by name prefix below.
        var list = new List<KcInst>();
        var byBlock = new Dictionary<string, Mong>();
        foreach (var it in prj.Items.Where(i => !Defs.IsLinear(i.Type) && !Defs.IsBeam(i.Type) && i.Type != "cocbt"))
            byBlock[Acad.BlockName(it).ToUpperInvariant()] = it;
        // Tên dài xét trước để tiền tố của tên ngắn không bắt nhầm.
        var beams = prj.Items.Where(i => Defs.IsBeam(i.Type)).OrderByDescending(i => i.Name.Length).ToList();
        var panels = prj.Items.Where(i => Defs.IsPanel(i.Type)).OrderByDescending(i => i.Name.Length).ToList();
        var linears = prj.Items.Where(i => Defs.IsLinear(i.Type)).OrderByDescending(i => i.Name.Length).ToList();
        // Inserts whose block matches no item in any of the four passes are left out of the
        // result.
        foreach (var ins in doc.Entities.OfType<Insert>())
        {
            if (ins.Block == null) continue;
            string name = ins.Block.Name.ToUpperInvariant();
            // Only blocks whose names start with DALMERIX_ are members; everything else in the
            // drawing is ignored.
            if (!name.StartsWith("DALMERIX_", StringComparison.Ordinal)) continue;
            double x = ins.InsertPoint.X, rot = ins.Rotation, sx = ins.XScale, sy = ins.YScale;
            // With a downward normal the insert is mirrored in X, so X, rotation and X scale are
            // negated. For example, point (1000,500) at rotation 0.5 becomes x=-1000, rot=-0.5.
            if (ins.Normal.Z < 0)
            {
                x = -x;
                rot = -rot;
                sx = -sx;
            }
            // Key is the upper-case hex handle, the same form used for byHandle lookups.
            var inst = new KcInst { X = x, Y = ins.InsertPoint.Y, Rot = rot, Key = ins.Handle.ToString("X", IC) };
            // A negative scale product means one axis is flipped, and MirX records it. A Y flip
            // equals an X flip plus a half turn, hence the added π. With both scales negative
            // (sx=-1, sy=-1) the product is positive and only π is added.
            if (sx * sy < 0)
            {
                inst.MirX = true;
                if (sy < 0) inst.Rot += Math.PI;
            }
            else if (sx < 0)
                inst.Rot += Math.PI;

            if (byBlock.TryGetValue(name, out var item))
            {
                inst.It = item;
                // The parameters are copied so later changes to this instance leave the project
                // item untouched.
                inst.P = new Dictionary<string, double>(item.P);
                inst.Spans = "";
                list.Add(inst);
                continue;
            }
            bool found = false;
            foreach (var bm in beams)
            {
                // Beams are matched by prefix plus a span list, for example DALMERIX_<name>_S
                // followed by the spans. Because beams are sorted longest name first, a beam named
                // "D1" cannot claim a block that belongs to "D10".
                string pre = ("DALMERIX_" + Acad.SafeName(bm.Name) + "_S").ToUpperInvariant();
                if (!name.StartsWith(pre, StringComparison.Ordinal)) continue;
                double[] spans = Acad.ParseBeamSpans(name.Substring(pre.Length));
                // An unparsable span suffix is skipped rather than accepted, and the next, shorter
                // beam name is tried.
                if (spans.Length == 0) continue;
                var withSpans = Acad.WithSpans(bm, spans);
                inst.It = bm;
                inst.P = withSpans.P;
                inst.Spans = BeamCalc.SpansKey(spans);
                list.Add(inst);
                found = true;
                break;
            }
            if (found) continue;
            foreach (var pn in panels)
            {
                string pre = ("DALMERIX_" + Acad.SafeName(pn.Name) + "_P").ToUpperInvariant();
                // Panels use the _P suffix followed by length and width; the first panel whose
                // prefix matches and whose suffix parses wins.
                if (name.StartsWith(pre, StringComparison.Ordinal)
                    && Acad.ParsePanel(name.Substring(pre.Length), out double len, out double wid))
                {
                    var withPanel = Acad.WithPanel(pn, len, wid);
                    inst.It = pn;
                    inst.P = withPanel.P;
                    inst.L = len;
                    inst.W = wid;
                    inst.Spans = "";
                    list.Add(inst);
                    found = true;
                    break;
                }
            }
            if (found) continue;
            foreach (var ln in linears)
            {
                string pre = ("DALMERIX_" + Acad.SafeName(ln.Name) + "_L").ToUpperInvariant();
                // Linears use _L plus a number. For example, DALMERIX_<name>_L2400 gives L=2400,
                // written to both P["L"] and inst.L.
                if (name.StartsWith(pre, StringComparison.Ordinal)
                    && double.TryParse(name.Substring(pre.Length), NumberStyles.Float, IC, out double l))
                {
                    inst.It = ln;
                    inst.P = new Dictionary<string, double>(ln.P);
                    inst.P["L"] = l;
                    inst.L = l;
                    inst.Spans = "";
                    list.Add(inst);
                    break;
                }
            }
        }
        return list;
    }

    /// <summary>Mở trang xem cho bản vẽ của cửa sổ điều khiển; trả về tóm tắt mô hình.</summary>
    public static string Open(EditController c, out string url)
    {
        if (c == null || c.Ed == null)
            throw new InvalidOperationException("không có bản vẽ đang mở");
        // Tracking is attached before the build so the page's selection sync follows this
        // controller.
        Track(c);
        return OpenCore(c.Ed, out url);
    }

    /// <summary>Mở trang xem cho chính bản vẽ này.</summary>
    public static string Open(CadEditor ed, out string url)
    {
        if (ed == null)
            throw new ArgumentNullException(nameof(ed));
        if (ctl != null && !ReferenceEquals(ctl.Ed, ed))
            Track(null);     // cửa sổ điều khiển đang ở bản vẽ khác: thôi theo dõi chọn
        return OpenCore(ed, out url);
    }

    /// <summary>Gắn theo dõi chọn vào cửa sổ điều khiển (null = bỏ).</summary>
    static void Track(EditController c)
    {
        // Re-tracking the same controller changes nothing, which keeps OnSel from being subscribed
        // twice.
        if (ReferenceEquals(ctl, c))
            return;
        // The old controller is unsubscribed first, so at most one controller drives OnSel.
        if (ctl != null) ctl.SelectionChanged -= OnSel;
        ctl = c;
        if (c != null) c.SelectionChanged += OnSel;
    }

    static string OpenCore(CadEditor ed, out string url)
    {
        // Start returns immediately when the server is already running, so repeated opens share
        // one port.
        Start();
        lastEd = new WeakReference<CadEditor>(ed);
        // Chỉ lưu ngữ cảnh đồng bộ khi có UI thật.
        if (Dlg.HasUi)
            ui = SynchronizationContext.Current ?? ui;
        // The model is rebuilt on the caller's thread every time a view is opened.
        string msg = Rebuild(ed);
        url = Url;
        return msg;
    }

    /// <summary>Khởi động máy chủ một lần cho cả phiên.</summary>
    public static string Start()
    {
        // Holding the lock means concurrent callers create only one listener and one serving
        // thread.
        lock (gate)
        {
            if (srv != null) return Url;
            string d = FindDir();
            if (d == null)
                throw new InvalidOperationException("không tìm thấy thư mục trang xem (Viewer3D)");
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            dir = d;
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            srv = listener;
            // A background thread does not keep the process alive at exit.
            var th = new Thread(Serve) { IsBackground = true, Name = "Lorlefen3D" };
            th.Start(listener);
        }
        return Url;
    }

    /// <summary>Thư mục trang xem: cạnh chương trình, hoặc AutoCAD\KienTruc\Viewer3D ở thư mục cha.</summary>
    public static string FindDir()
    {
        // index.html is the marker file. Viewer3D next to the program is tried first, then
        // AutoCAD/KienTruc/Viewer3D under each parent up to the root; null when neither is found.
        string baseDir = AppContext.BaseDirectory;
        string d = Path.Combine(baseDir, "Viewer3D");
        if (File.Exists(Path.Combine(d, "index.html")))
            return Path.GetFullPath(d);
        for (var di = new DirectoryInfo(baseDir); di != null; di = di.Parent)
        {
            d = Path.Combine(di.FullName, "AutoCAD", "KienTruc", "Viewer3D");
            if (File.Exists(Path.Combine(d, "index.html")))
                return Path.GetFullPath(d);
        }
        return null;
    }

    /// <summary>Dựng lại mô hình từ bản vẽ và báo trang tải lại.</summary>
    public static string Rebuild(CadEditor ed)
    {
        // The model and tables are built outside the lock; only the final swap is done under gate.
        var doc = ed.Doc;
        Project prj = KcCad.Open(ed);
        KcModel md = KcIfc.Build(prj, Scan(doc, prj));
        var handles = new Dictionary<string, string>();
        var items = new Dictionary<string, string>();
        var ids = new Dictionary<string, string>();
        // When several items share a name, the first one's Id is kept.
        foreach (var it in prj.Items)
            if (!ids.ContainsKey(it.Name))
                ids[it.Name] = it.Id;
        foreach (var el in md.Els)
        {
            if (el.Key == null) continue;
            // Keys containing "SHOP" are left out of byHandle, and the first element per handle
            // wins. byItem keeps the first element key per item id, found through the element's
            // tag.
            string h = el.Key.Split(':')[0].ToUpperInvariant();
            if (!h.Contains("SHOP") && !handles.ContainsKey(h))
                handles[h] = el.Key;
            if (el.Tag != null && ids.TryGetValue(el.Tag, out var id) && !items.ContainsKey(id))
                items[id] = el.Key;
        }
        string path = null;
        // A document without a resolvable path falls back to the scene title below.
        try { path = DalmerixCad.PathOf(doc); } catch { }
        string title = ed.ModelCs?.Scene.Title;
        // Name priority: the "name" setting from Ctx.GS, then the file name without extension,
        // then the scene title, then "Dalmerix".
        string name = Ctx.GS("name");
        if (string.IsNullOrWhiteSpace(name))
            name = !string.IsNullOrEmpty(path) ? Path.GetFileNameWithoutExtension(path)
                : !string.IsNullOrWhiteSpace(title) ? title : "Dalmerix";
        string json = Json(md, name, string.IsNullOrEmpty(path) ? title ?? "" : Path.GetFileName(path));
        lock (gate)
        {
            byHandle = handles;
            byItem = items;
            idByTag = ids;
            data = json;
            built = new WeakReference<ACadSharp.CadDocument>(doc);
            // The tables, JSON, built reference and ver change together, so a reader holding gate
            // never sees them from different builds.
            staleSent = false;
            ver++;
            Push("{\"reload\":" + ver + "}");
        }
        int bars = md.Els.Sum(e => e.Bars.Sum(b => b.Lines.Count));
        double kg = md.Els.Sum(e => e.KgBuilt);
        // Thousands use dots and the decimal uses a comma. For example, 12345 bars and 3456.7 kg
        // give "12.345 thanh, 3,5 tấn thép".
        return md.Els.Count + " cấu kiện, " + bars.ToString("#,0", IC).Replace(",", ".") + " thanh, "
            + (kg / 1000).ToString("0.0", IC).Replace(".", ",") + " tấn thép";
    }

    /// <summary>
    /// Maps the IFC class, predefined type and a Vietnamese type prefix to a category label;
    /// unrecognised classes give "Khác".
    /// </summary>
    static string Kind(KcElem e)
    {
        string ty = e.Type ?? "";
        switch (e.Ifc)
        {
            case "IfcBeam":
                return ty.StartsWith("Lanh tô", StringComparison.Ordinal) ? "Lanh tô" : "Dầm";
            case "IfcColumn":
                return "Cột";
            case "IfcSlab":
                return e.Predef == "ROOF" || ty.StartsWith("Ô văng", StringComparison.Ordinal)
                    || ty.StartsWith("Dải mái", StringComparison.Ordinal) ? "Ô văng" : "Sàn";
            case "IfcFooting":
                return e.Predef == "FOOTING_BEAM" ? "Giằng" : "Móng";
            case "IfcPile":
                return "Cọc";
            case "IfcWall":
                return "Vách";
            case "IfcStair":
                return "Thang";
            default:
                return "Khác";
        }
    }

    /// <summary>Mô hình thành JSON cho trang xem.</summary>
    public static string Json(KcModel md, string project, string file)
    {
        var sb = new StringBuilder(1 << 20);
        sb.Append("{\"project\":");
        Q(sb, project);
        sb.Append(",\"src\":");
        Q(sb, file);
        sb.Append(",\"storeys\":[");
        // Storeys are written as [name, elevation] pairs, with the elevation rounded to an
        // integer.
        for (int i = 0; i < md.Sts.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('[');
            Q(sb, md.Sts[i].Name);
            sb.Append(',').Append(I(md.Sts[i].Elev)).Append(']');
        }
        sb.Append("],\"els\":[");
        bool first = true;
        foreach (var e in md.Els)
        {
            // Elements with neither solids nor bars are omitted, and no comma is emitted for them.
            if (e.Body.Count == 0 && e.Bars.Count == 0) continue;
            if (!first) sb.Append(',');
            first = false;
            // An out-of-range storey index adds 0 to Z instead of throwing.
            double baseZ = e.St >= 0 && e.St < md.Sts.Count ? md.Sts[e.St].Elev : 0;
            sb.Append("{\"n\":");
            Q(sb, e.Name ?? e.Tag ?? "");
            sb.Append(",\"t\":");
            Q(sb, e.Tag ?? "");
            sb.Append(",\"k\":");
            Q(sb, Kind(e));
            sb.Append(",\"ty\":");
            Q(sb, e.Type ?? "");
            sb.Append(",\"key\":");
            Q(sb, e.Key ?? "");
            // p is [x, y, z plus storey elevation, rotation]; the coordinates are rounded, and the
            // rotation keeps up to 6 decimals.
            sb.Append(",\"s\":").Append(N(e.St)).Append(",\"p\":[").Append(I(e.X)).Append(',').Append(I(e.Y))
              .Append(',').Append(I(e.Z + baseZ)).Append(',').Append(F(e.Rot, "0.######")).Append(']');
            sb.Append(",\"kg\":[").Append(F(e.KgSched, "0.#")).Append(',').Append(F(e.KgBuilt, "0.#")).Append(']');
            sb.Append(",\"sol\":[");
            for (int h = 0; h < e.Body.Count; h++)
            {
                var s = e.Body[h];
                if (h > 0) sb.Append(',');
                // A solid is either a list of 3D faces or a 2D outline extruded from z by depth,
                // with optional 2D holes.
                if (s.Faces != null)
                {
                    sb.Append("{\"f\":[");
                    for (int j = 0; j < s.Faces.Count; j++)
                    {
                        if (j > 0) sb.Append(',');
                        Pts(sb, s.Faces[j], 3);
                    }
                    sb.Append("]}");
                }
                else
                {
                    sb.Append("{\"p\":");
                    Pts(sb, s.Poly, 2);
                    sb.Append(",\"z\":").Append(I(s.Z0)).Append(",\"d\":").Append(I(s.Depth));
                    if (s.Holes != null && s.Holes.Count > 0)
                    {
                        sb.Append(",\"h\":[");
                        for (int k = 0; k < s.Holes.Count; k++)
                        {
                            if (k > 0) sb.Append(',');
                            Pts(sb, s.Holes[k], 2);
                        }
                        sb.Append(']');
                    }
                    sb.Append('}');
                }
            }
            sb.Append("],\"b\":[");
            bool firstBar = true;
            foreach (var grp in e.Bars)
            {
                if (grp.Lines.Count == 0) continue;
                if (!firstBar) sb.Append(',');
                firstBar = false;
                var bar = grp.Bar;
                sb.Append("{\"mk\":");
                Q(sb, bar.Mk);
                sb.Append(",\"d\":").Append(N(bar.D)).Append(",\"n\":").Append(N(grp.Lines.Count));
                sb.Append(",\"sh\":");
                Q(sb, bar.Type ?? "");
                sb.Append(",\"dm\":");
                Q(sb, string.Join(",", (bar.Dims ?? new int[0]).Select(N)));
                sb.Append(",\"len\":").Append(N(bar.Len)).Append(",\"kg1\":")
                  .Append(F(bar.Len / 1000.0 * Calc.Kgm(bar.D), "0.###"));
                sb.Append(",\"nm\":");
                Q(sb, bar.Name ?? "");
                sb.Append(",\"w\":");
                Q(sb, grp.Where ?? "");
                // Thanh cùng hình (toạ độ tương đối với điểm đầu) gom thành một nhóm.
                var shapes = new Dictionary<string, List<int[]>>();
                // order keeps shapes in first-seen order, because Dictionary enumeration order is
                // not something to rely on.
                var order = new List<string>();
                foreach (double[][] line in grp.Lines)
                {
                    if (line.Length == 0) continue;
                    int x0 = R(line[0][0]), y0 = R(line[0][1]), z0 = R(line[0][2]);
                    var rel = new int[line.Length * 3];
                    for (int z = 0; z < line.Length; z++)
                    {
                        rel[3 * z] = R(line[z][0]) - x0;
                        rel[3 * z + 1] = R(line[z][1]) - y0;
                        rel[3 * z + 2] = R(line[z][2]) - z0;
                    }
                    string shape = string.Join(",", rel.Select(N));
                    if (!shapes.TryGetValue(shape, out var at))
                    {
                        at = new List<int[]>();
                        shapes[shape] = at;
                        order.Add(shape);
                    }
                    at.Add(new[] { x0, y0, z0 });
                }
                sb.Append(",\"g\":[");
                for (int k = 0; k < order.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    // Each group is written as [[relative shape],[flat list of start x,y,z]].
                    sb.Append("[[").Append(order[k]).Append("],[")
                      .Append(string.Join(",", shapes[order[k]].Select(p => N(p[0]) + "," + N(p[1]) + "," + N(p[2]))))
                      .Append("]]");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a flat array. Missing coordinates are padded with 0 and extra ones are dropped; with
    /// dim 2, [[1,2,3],[4]] becomes [1,2,4,0].
    /// </summary>
    static void Pts(StringBuilder sb, List<double[]> pts, int dim)
    {
        sb.Append('[');
        for (int i = 0; i < pts.Count; i++)
            for (int j = 0; j < dim; j++)
            {
                if (i > 0 || j > 0) sb.Append(',');
                sb.Append(I(j < pts[i].Length ? pts[i][j] : 0));
            }
        sb.Append(']');
    }

    static bool Fin(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4; the same applies
    /// in I.
    /// </summary>
    static int R(double v) => Fin(v) ? (int)Math.Round(v) : 0;

    static string N(int v) => v.ToString(IC);

    static string I(double v) => Fin(v) ? Math.Round(v).ToString("0", IC) : "0";

    static string F(double v, string fmt) => Fin(v) ? v.ToString(fmt, IC) : "0";

    static void Q(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s ?? "")
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ' || c == '\u2028' || c == '\u2029')
                        sb.Append("\\u").Append(((int)c).ToString("x4", IC));
                    else
                        sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    static string Q(string s)
    {
        var sb = new StringBuilder();
        Q(sb, s);
        return sb.ToString();
    }

    /// <summary>Gửi sự kiện đến các trang đang theo dõi.</summary>
    static void Push(string json)
    {
        lock (gate)
        {
            // Trimming drops the oldest events and keeps the newest 60, while seq keeps counting.
            seq++;
            evs.Add(new KeyValuePair<int, string>(seq, json));
            if (evs.Count > 60) evs.RemoveRange(0, evs.Count - 60);
        }
    }

    static void Msg(string m) => Push("{\"msg\":" + Q(m) + "}");

    /// <summary>Xin trang chụp ảnh và lưu PNG vào <paramref name="file"/>.</summary>
    public static void RequestSnap(string file)
    {
        // SnapPath is set before the event is queued, so when the page answers, Act already has a
        // file to write.
        SnapPath = file;
        Push("{\"snap\":1}");
    }

    /// <summary>
    /// Requests declaring a larger body than this get 413 in Handle.
    /// </summary>
    const int MaxBody = 16 * 1024 * 1024;

    static void Serve(object listener)
    {
        var l = (TcpListener)listener;
        while (true)
        {
            TcpClient c;
            // The loop ends when AcceptTcpClient throws, for example once the listener has been
            // stopped.
            try { c = l.AcceptTcpClient(); }
            catch { break; }                     // máy chủ đã dừng
            // Each connection is handled on a pool thread so one slow client does not block
            // accepting others.
            ThreadPool.QueueUserWorkItem(o => Handle((TcpClient)o), c);
        }
    }

    const string NotFound = "404", TooBig = "413", Denied = "403";
    static readonly byte[] NotFoundB = U(NotFound), TooBigB = U(TooBig), DeniedB = U(Denied);

    static byte[] U(string s) => Encoding.UTF8.GetBytes(s);

    // Host/Origin phải đúng là cổng này trên máy cục bộ.
    static bool Mine(string v, string scheme) =>
        string.Equals(v, scheme + "127.0.0.1:" + port, StringComparison.OrdinalIgnoreCase)
        || string.Equals(v, scheme + "localhost:" + port, StringComparison.OrdinalIgnoreCase);
}
