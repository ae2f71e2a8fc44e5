/*
 * Builds a complete demonstration drawing of an 8 × 20 m commercial townhouse without any user
 * interface, by feeding scripted token sequences to the editor's command controller and then
 * checking each result through the document API. Run creates the document, editor, controller and
 * the shared Ctx, then calls the stages in a fixed order: architecture, structure with analysis
 * and design, annotation and documentation, zone layout, MEP, exports and sheets. All storey work
 * uses storey-local coordinates shifted along X by OX, so axis 1-A of storey k sits at (k × 30
 * 000, 0). Every failed command or check raises one shared counter, and Run returns 1 when that
 * counter is not zero. Dialog memory changed through Form is written back at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using TorvoLia;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Bản vẽ trình diễn không giao diện: NHÀ PHỐ THƯƠNG MẠI 8 × 20 m, 5 tầng + tum —
/// kiến trúc, kết cấu, điện nước trong MỘT bản vẽ. Mọi phần tử là một lệnh dòng lệnh,
/// kết quả kiểm chứng bằng API.
/// </summary>
public static class HeadlessTrinhDien
{
    // ============ mặt bằng: 3 trục số (1, 2, 3) × 5 trục chữ (A … E) ============
    // Trục chữ: B y = 5 000, C y = 8 400, D y = 12 600, E y = 17 200.
    public const double W = 7_780, X2 = 3_890, YB = 5_000, YC = 8_400, YD = 12_600, YE = 17_200;
    /// <summary>
    /// X positions of the numbered axes 1, 2 and 3 in storey-local millimetres. Structural
    /// placement loops over this array to place caps, ties, columns and beams.
    /// </summary>
    private static readonly double[] AX = { 0, X2, W };
    /// <summary>
    /// Y positions of the lettered axes A … E. The spacings in GY add up to exactly these values:
    /// 5000, then 5000 + 3400 = 8400, and so on up to 17 200.
    /// </summary>
    private static readonly double[] AY = { 0, YB, YC, YD, YE };
    /// <summary>
    /// Axis spacings passed to -LUOI. Because 3890 + 3890 = 7780 = W, the command grid and AX / AY
    /// describe the same lines.
    /// </summary>
    public const string GX = "3890 3890", GY = "5000 3400 4200 4600";
    // hố thang máy, mép thang bộ, điểm đặt thang
    public const double XLIFT = 1_900, YLIFT = 10_400, XSTAIR = 5_470, STX = 7_670, STY = 8_510;

    // Các tầng: tên, cao độ sàn (m), chiều cao tường (mm), mã tầng.
    public static readonly string[] TName = { "Móng", "Tầng 1", "Tầng 2", "Tầng 3", "Tầng 4", "Tầng 5", "Tầng 6", "Mái" };
    /// <summary>
    /// TName, TElev, TH and TCode are parallel arrays indexed by storey k, from 0 (foundation) to 7
    /// (roof). TElev is in metres and feeds -TANG, the level tags and the beam top levels.
    /// </summary>
    public static readonly double[] TElev = { -1.8, 0, 3.9, 7.5, 11.1, 14.7, 18.3, 21.9 };
    /// <summary>
    /// Wall height per storey in mm. Storey 1 is 3 900 because TElev rises from 0 to 3.9 there; the
    /// others are 3 600. Entries 0 and 7 are zero, and Walls never builds walls on those storeys.
    /// </summary>
    public static readonly double[] TH = { 0, 3_900, 3_600, 3_600, 3_600, 3_600, 3_600, 0 };
    /// <summary>
    /// Storey codes. They are used as the wall floor token ("F" + code), as the door floor option
    /// and as PNG file-name suffixes.
    /// </summary>
    public static readonly string[] TCode = { "MONG", "T1", "T2", "T3", "T4", "T5", "T6", "MAI" };

    /// <summary>
    /// DWG file name inside the output folder. Run sets the document path to it, saves there and
    /// re-reads the file to compare entity counts.
    /// </summary>
    public const string DwgName = "NhaPhoThuongMai_8x20m.dwg";
    /// <summary>
    /// Prefix for the exported files: IFC, glTF, e2k, walk video and the three discipline PDFs.
    /// </summary>
    public const string Base = "NhaPhoThuongMai_8x20m";
    /// <summary>
    /// Name passed to CadScene.From when Run creates the editor's scene.
    /// </summary>
    public const string Title = "NHÀ PHỐ THƯƠNG MẠI 8 x 20 M";
    public const double YLEG = -170_000, YDOC = -50_000, YCT = -80_000, YKC = -125_000, XPC = 440_000, YPC = -27_000;

    // bố cục khu dưới hàng mặt bằng + chỗ dựng tạm từng nhóm
    private const double ZoneX0 = -6_500, ZoneW = 240_000, ZoneGap = 6_000;
    /// <summary>
    /// Staging area for documentation groups, far away from the plans. InZone gives group n the
    /// point (3 000 000 + n × 400 000, −3 000 000), and ArrangeZones later moves each group back
    /// under the plan row.
    /// </summary>
    private const double StageX0 = 3_000_000, StagePitch = 400_000, StageY = -3_000_000;

    /// <summary>
    /// Invariant culture, so every number in a command token is written with a dot as the decimal
    /// separator.
    /// </summary>
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>
    /// Shared state for the current run, replaced by each call to Run. Every helper reaches the
    /// document, controller and log through it, so the helpers need Run to have set it first.
    /// </summary>
    private static Ctx X;
    /// <summary>
    /// Full path of the drawing. Run sets it before any stage runs and saves there at the end.
    /// </summary>
    private static string DwgPath;

    /// <summary>
    /// Per-run context holding the document, editor, command controller, view, log and output
    /// folder, plus counters for steps and failures.
    /// </summary>
    private sealed class Ctx
    {
        public CadDocument Doc;
        public CadEditor Ed;
        /// <summary>
        /// The controller that receives every scripted token. T, Door, Furn, RoomLabel and Roof all
        /// submit through it.
        /// </summary>
        public EditController C;
        public ViewXf V;
        public StringBuilder Log;
        /// <summary>
        /// Bad counts failed commands and failed checks, and it decides Run's exit code. Steps
        /// counts issued commands and is reported in the final log line.
        /// </summary>
        public int Bad, Steps;
        public string Dir;
        /// <summary>
        /// Original dialog-memory values keyed by the full key. Each key is captured the first time
        /// Form or Roof touches it, so that RestoreMem can write it back. A null original is
        /// restored by deleting the registry value.
        /// </summary>
        public readonly Dictionary<string, string> MemOld = new Dictionary<string, string>();
    }

    /// <summary>
    /// A room outline recorded by Room, so that RoomLabels can later label it with the same code,
    /// name and floor finish.
    /// </summary>
    private sealed class RoomDef
    {
        /// <summary>
        /// Storey index. It is used to shift Xy by OX(K) whenever absolute coordinates are needed.
        /// </summary>
        public int K;
        public string Code, Name, Floor;
        /// <summary>
        /// Outline as flat x, y pairs in storey-local coordinates, not yet offset by OX.
        /// </summary>
        public double[] Xy;
    }

    /// <summary>
    /// One documentation group drawn in the staging area. It records the zone letter it belongs to,
    /// its sort order inside that zone and the staging point it was drawn at.
    /// </summary>
    private sealed class Grp
    {
        public string Zone, Name;
        public int Order;
        /// <summary>
        /// Staging point given by InZone. ArrangeZones collects the entities around this point when
        /// it moves the group.
        /// </summary>
        public double Sx, Sy;
    }

    /// <summary>Thư viện mẫu (.dwg) nạp lười theo tên tệp.</summary>
    private static readonly Dictionary<string, List<DoorSample>> LibCache = new Dictionary<string, List<DoorSample>>();
    /// <summary>
    /// Rooms in the order Room drew them. RoomLabels labels them in the same order, which matters
    /// because DoneRooms grows as labelling proceeds.
    /// </summary>
    private static readonly List<RoomDef> RoomList = new List<RoomDef>();
    /// <summary>
    /// Storey-1 hall outline as storey-local x, y pairs, used by room P102. It wraps around the
    /// front WC and the lift shaft.
    /// </summary>
    private static readonly double[] HallT1 = { 1955, 5000, 7670, 5000, 7670, 12545, 110, 12545, 110, 10510, 2010, 10510, 2010, 8290, 1955, 8290 };
    /// <summary>
    /// Storey-2 hall outline. It has a notch at x 3835 = X2 − 55, the face of the 110 wall along
    /// axis 2, leaving room for the meeting room.
    /// </summary>
    private static readonly double[] HallT2 = { 1955, 5000, 3835, 5000, 3835, 8455, 7670, 8455, 7670, 12545, 110, 12545, 110, 10510, 2010, 10510, 2010, 8290, 1955, 8290 };
    /// <summary>
    /// Hall outline used on storeys 3–5. It starts at y 8455, above the kitchen partition, and
    /// steps around the lift shaft at XLIFT.
    /// </summary>
    private static readonly double[] HallUp = { 2010, 8455, 7670, 8455, 7670, 12545, 110, 12545, 110, 10510, 2010, 10510 };
    /// <summary>
    /// L-shaped rear-left room outline used on storeys 1–5. It is cut around the rear WC corner at
    /// (1855, 15355).
    /// </summary>
    private static readonly double[] BackL = { 110, 12655, 3835, 12655, 3835, 17090, 1855, 17090, 1855, 15355, 110, 15355 };
    /// <summary>
    /// Absolute outlines of rooms already labelled. RoomLabel avoids any edge midpoint that lies on
    /// one of them.
    /// </summary>
    private static readonly List<double[]> DoneRooms = new List<double[]>();  // biên phòng đã ghi nhãn (toạ độ tuyệt đối)
    /// <summary>
    /// Groups staged by InZone, in call order. Run clears this list at the start.
    /// </summary>
    private static readonly List<Grp> Groups = new List<Grp>();
    /// <summary>
    /// Extent of each arranged zone as [x0, y0, x1, y1], keyed by zone letter. Run reads it for the
    /// section image and TitleDn reads it to place the MEP title.
    /// </summary>
    private static readonly Dictionary<string, double[]> ZoneBox = new Dictionary<string, double[]>();
    /// <summary>
    /// Zones in the order ArrangeZones stacks them from top to bottom. Each entry holds the letter
    /// first and the title text second.
    /// </summary>
    private static readonly string[][] Zones =
    {
        new[] { "B", "B. MẶT CẮT · MẶT ĐỨNG · PHỐI CẢNH" },
        new[] { "C", "C. CHI TIẾT · THUYẾT MINH · BẢNG KIẾN TRÚC" },
        new[] { "D", "D. HỒ SƠ KẾT CẤU — CHI TIẾT + THỐNG KÊ THÉP" },
    };

    // mỗi tầng một ô, cách nhau 30 000 mm theo X
    public static double OX(int k) { return k * 30_000.0; }

    /// <summary>
    /// Runs one command by submitting every token in order, then judges success by whether the
    /// controller has returned to idle. A command still waiting for input counts as a failure: its
    /// pending prompt is logged and up to two escapes cancel it, so the next step starts clean.
    /// </summary>
    private static void T(string title, params string[] toks)
    {
        // Steps counts calls to T, not individual tokens.
        var c = X.C; X.Steps++;
        foreach (var t in toks) c.Submit(t);
        var msg = c.Message ?? "";
        // On success only the controller message is logged, shortened by Short.
        if (!c.IsIdle) { X.Bad++; X.Log.AppendLine("  LỖI  " + title + ": lệnh chưa xong — nhắc \"" + c.Prompt + "\" — " + msg); c.Escape(); if (!c.IsIdle) c.Escape(); }
        else X.Log.AppendLine("  ok   " + title + (msg.Length > 0 ? " — " + Short(msg) : ""));
    }
    /// <summary>
    /// Folds line breaks into spaces and cuts the text to 240 characters plus an ellipsis, so each
    /// log entry stays on a single line.
    /// </summary>
    private static string Short(string s) { s = s.Replace("\r", " ").Replace("\n", " "); return s.Length <= 240 ? s : s.Substring(0, 240) + "…"; }
    /// <summary>
    /// Logs a verification made through the API. A false result counts as a failure, just like a
    /// failed command.
    /// </summary>
    private static void Check(bool ok, string what) { X.Log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + what); if (!ok) X.Bad++; }

    /// <summary>Ghi cặp khoá / giá trị vào bộ nhớ hộp thoại (cùng khoá mà hộp thoại dùng).
    /// Giá trị gốc được lưu để trả lại khi xong.</summary>
    private static void Form(string box, params string[] kv)
    {
        // Walks kv as name / value pairs, and an odd trailing name is ignored. For box "kt_setup"
        // and name "scale" the key becomes "kt_setup_scale".
        for (int q = 0; q + 1 < kv.Length; q += 2)
        {
            var key = box + "_" + kv[q];
            // Only the first original value per key is kept. Repeated Form calls on the same key
            // during one run therefore still restore the value from before the run.
            if (!X.MemOld.ContainsKey(key)) X.MemOld[key] = UiMem.Get(key);
            UiMem.Set(key, kv[q + 1]);
        }
    }
    /// <summary>Trả lại các giá trị nhớ hộp thoại đã đổi trong lần chạy này.</summary>
    private static void RestoreMem()
    {
        try
        {
            // Writes directly to the registry key instead of going through UiMem. CreateSubKey
            // opens the key, or creates it when it is absent.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\TorvoLia\UiMem")!;
            // Null originals are deleted, with no exception if the value is already gone. All
            // other originals are written back as string values.
            foreach (var kv in X.MemOld)
                if (kv.Value == null) k.DeleteValue(kv.Key, false); else k.SetValue(kv.Key, kv.Value);
        }
        catch (Exception e) { X.Log.AppendLine("  (trả giá trị nhớ hộp thoại lỗi: " + e.Message + ")"); }
    }

    /// <summary>Ảnh vùng vẽ bằng đúng bộ dựng của chương trình (SceneRenderer):
    /// nền trắng, màu sáng in đen, màu khác tối đi.</summary>
    private static void Png(string name, double x0, double y0, double x1, double y1, double pxPerM = 60)
    {
        try
        {
            // A fresh scene is built from the document on every call, so the image includes every
            // entity added up to that point.
            var cs = Dalmerix.Studio.CadScene.From(X.Doc, "td_png");
            // Image size comes from the drawing extents in mm and the pixels per metre. A storey
            // frame of 21 000 × 33 000 mm at 70 px/m gives 1470 × 2310 px.
            int w = (int)Math.Ceiling((x1 - x0) / 1000 * pxPerM), h = (int)Math.Ceiling((y1 - y0) / 1000 * pxPerM);
            // Each side is clamped to 200–6000 px, so very small or very large regions still
            // produce a usable image.
            w = Math.Max(200, Math.Min(6000, w)); h = Math.Max(200, Math.Min(6000, h));
            // One scale in pixels per mm is used for both axes, taken as the smaller of the two
            // fits, so the region is never stretched. In the storey example both fits are 0.07.
            double k = Math.Min(w / (x1 - x0), h / (y1 - y0));
            var view = new ViewXf { K = k, Cx = (x0 + x1) / 2, Cy = (y0 + y1) / 2, W = w, H = h };
            // Print mapping. Colours whose RGB sum exceeds 600, such as (200, 200, 250) with a sum
            // of 650, print black. All other colours are darkened to 70 %, so (255, 0, 0) becomes
            // (178, 0, 0).
            var style = new RenderStyle { Background = SKColors.White, Map = col => col.Red + col.Green + col.Blue > 600 ? SKColors.Black : new SKColor((byte)(col.Red * 0.7), (byte)(col.Green * 0.7), (byte)(col.Blue * 0.7)), Print = true, Widths = new float[] { 1f, 1.6f, 2.4f } };
            using var surf = SKSurface.Create(new SKImageInfo(w, h));
            // Renders the scene's items through SceneRenderer with the view and style above onto
            // the surface canvas.
            SceneRenderer.Render(surf.Canvas, cs.Scene, view, null, style, true, 1.0);
            using var img = surf.Snapshot(); using var dat = img.Encode(SKEncodedImageFormat.Png, 90);
            // File.Create overwrites any earlier image with the same name in the output folder.
            using var fs = File.Create(Path.Combine(X.Dir, name + ".png")); dat.SaveTo(fs);
        }
        catch (Exception ex) { X.Log.AppendLine("  (ảnh " + name + " lỗi: " + ex.Message + ")"); }
    }
    private static void PngStorey(int k, string name)
    {
        double o = OX(k);
        // Frame for storey k: x from 6 500 mm left of axis 1 to 14 500 mm beyond it, y from −10
        // 500 to 22 500. The x range and top match the -TANG region, with extra room below for the
        // plan titles.
        Png(name, o - 6_500, -10_500, o + 14_500, 22_500, 70);
    }
    /// <summary>Ảnh từng tầng vào cùng một thư mục, theo từng giai đoạn vẽ (a_…, b_…).</summary>
    private static void PlanImages(string pre) { for (int k = 0; k < TName.Length; k++) PngStorey(k, pre + TCode[k]); }

    // ============ helpers ============
    private static string F(double v) { return v.ToString("0.###", CI); }
    /// <summary>
    /// Formats a point as an "x,y" token. For example, P(63890, 5000) gives "63890,5000".
    /// </summary>
    private static string P(double x, double y) { return F(x) + "," + F(y); }
    /// <summary>
    /// Tokens for a crossing window: "C" followed by two corners given in storey-local coordinates
    /// and shifted by OX(k).
    /// </summary>
    private static string[] Cross(int k, double x0, double y0, double x1, double y1)
    { var o = OX(k); return new[] { "C", P(o + x0, y0), P(o + x1, y1) }; }
    /// <summary>
    /// Converts a storey-local point into an absolute token. Pt(3, 6500, -600) gives "96500,-600",
    /// because OX(3) = 90 000.
    /// </summary>
    private static string Pt(int k, double x, double y) { return P(OX(k) + x, y); }

    // ============ chạy ============
    public static int Run(string dir, StringBuilder log)
    {
        // The output folder may not exist yet.
        Directory.CreateDirectory(dir);
        // Old td_ images are deleted first, so a shorter run cannot leave stale images from stages
        // it skipped. Delete failures are ignored.
        foreach (var f in Directory.GetFiles(dir, "td_*.png")) { try { File.Delete(f); } catch { } }
        // These static collections survive between runs and are reset here. RoomList and DoneRooms
        // are reset by the stages that fill them.
        Groups.Clear(); ZoneBox.Clear();
        var doc = DalmerixCad.NewDocument();
        // The editor is created over a scene of the new document, and KtLinkAuto.Run is attached
        // as its after-step hook.
        var ed = new CadEditor(doc, CadScene.From(doc, Title)) { AfterStep = KtLinkAuto.Run };
        // The previous value is kept so the finally block can put it back, even when it was unset.
        var oldOut = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
        // Commands that write files read DALMERIX_OUTDIR. It is pointed at the output folder and put
        // back in finally.
        Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
        var c = new EditController();
        var v = new ViewXf { W = 1600, H = 1000 };
        // The controller is attached to the editor with a 1600 × 1000 view before the shared
        // context is built.
        c.Attach(ed, v);
        X = new Ctx { Doc = doc, Ed = ed, C = c, V = v, Log = log, Dir = dir };
        DwgPath = Path.Combine(dir, DwgName);
        // The document path is set before any stage runs, not only at save time.
        DalmerixCad.SetPath(doc, DwgPath);
        bool oldWhole = KtTypes.WholeType;
        // WholeType is forced on for the whole run, and the previous value is restored in finally.
        KtTypes.WholeType = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // TD_STOP limits the run. "kt" stops after the architectural stage, "dn" skips only the
        // sheets, and an empty value runs everything. Any other value runs the structure but skips
        // documentation and sheets.
        string stop = Environment.GetEnvironmentVariable("TD_STOP") ?? "";
        try
        {
            // Architectural stages. Later stages pick points on what earlier ones drew: doors,
            // SONVL and DIMMB pick walls, and the finishes pick inside rooms. Reordering these
            // calls would break those picks.
            Setup(); Walls(); Curtains(); Openings(); Stairs(); Rails(); Rooms(); Roof(); Families(); Furniture(); Materials(); Site();
            // Plan images of every storey after the architectural stage, prefixed td_a_.
            PlanImages("td_a_");
            if (stop != "kt")
            {
                // Structural types must exist before they are placed. Design reads the analysis
                // result that Analysis leaves in ScriptCmds.
                StructTypes(); StructPlace(); Analysis(); Design();
                PlanImages("td_b_");
                // 3D images are taken after the structure is in place, under the prefix td_c_3d.
                Png3D("td_c_3d");
            }
            if (stop == "" || stop == "dn")
            {
                // Annotation and documentation. Groups built by InZone in these calls stay in the
                // staging area until ArrangeZones moves them.
                Annot(); ExtraAnnot(); RoomLabels(); Finishes(); PlanTitles(); Docs(); ArchDetails(); PerspDocs(); StructDocs();
                // ArrangeZones has to run after every InZone call. TitleDn runs after the MEP
                // stages and after ZoneBox has been filled.
                ArrangeZones(); MepWorks(); Ducts(); TitleDn(); Showcase();
                // Image of zone B with a 2 000 mm margin, taken only if ArrangeZones recorded that
                // zone.
                if (ZoneBox.TryGetValue("B", out var zb)) Png("td_d_matcat_matdung", zb[0] - 2000, zb[1] - 2000, zb[2] + 2000, zb[3] + 2000, 40);
                if (stop == "") Sheets();
            }
            // Collects raster images whose file name looks absolute: it contains a drive colon or
            // starts with a backslash or a slash.
            var abs = doc.Entities.OfType<RasterImage>().Select(i => i.Definition?.FileName ?? "")
                .Where(f => f.Contains(":") || f.StartsWith("\\") || f.StartsWith("/")).ToList();
            // The check passes only when no raster image stores such a path, and it lists at most
            // three offenders.
            Check(abs.Count == 0, "ảnh lưu đường dẫn tương đối (bản vẽ mẫu chép sang máy khác / Android): " + (abs.Count == 0 ? "đạt" : string.Join(", ", abs.Take(3))));
            // Saves the drawing, reopens it from disk and compares entity counts, so a write or
            // read that loses entities shows up as a failed check.
            DalmerixCad.Save(doc, DwgPath);
            var back = DalmerixCad.Open(DwgPath);
            int nBack = back.Entities.Count(), nDoc = doc.Entities.Count();
            Check(nBack == nDoc, "lưu DWG → đọc lại: " + nBack + " / " + nDoc + " đối tượng");
        }
        catch (Exception ex) { X.Bad++; log.AppendLine("  LỖI ngoại lệ: " + ex); }
        finally
        {
            // Runs even after an exception. Dialog memory, the output-folder variable and
            // WholeType are all restored.
            RestoreMem();
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", oldOut);
            KtTypes.WholeType = oldWhole;
        }
        // Summary line with the command count, the failure count and the elapsed seconds.
        log.AppendLine("trinhdien: " + X.Steps + " lệnh, " + X.Bad + " lỗi, " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", CI) + " s");
        // Exit code 1 when any command or check failed, otherwise 0.
        return X.Bad != 0 ? 1 : 0;
    }

    // ============ 1. thiết lập ============
    private static void Setup()
    {
        X.Log.AppendLine("— 1. Thiết lập bản vẽ, giai đoạn, tầng, lưới trục");
        // Form writes the remembered setup-dialog values before CHUAN runs, and they are restored
        // at the end of Run.
        Form("kt_setup", "scale", "100", "netgroup", "1", "layerset", "2", "frame", "1", "dimupdate", "0", "auto", "0");
        T("CHUAN tỉ lệ 1:100, layer KT + KC", "CHUAN");
        T("GIAIDOAN tạo giai đoạn Hiện trạng → Xây mới (vẽ mới thuộc Xây mới)", "GIAIDOAN", "C");
        // Builds a single -TANG command. It sends THEM, name and elevation for all eight storeys,
        // then VUNG, name, two corners and an origin for each storey, then an empty token to
        // finish.
        var toks = new List<string> { "-TANG" };
        for (int k = 0; k < TName.Length; k++) { toks.Add("THEM"); toks.Add(TName[k]); toks.Add(F(TElev[k])); }
        for (int k = 0; k < TName.Length; k++)
        {
            toks.Add("VUNG"); toks.Add(TName[k]);
            // The roof region starts at −8 500 instead of −7 000. Storey 2, for example, gets
            // corners (53500,-7000) and (74500,22500) with origin (60000,0).
            toks.Add(P(OX(k) - 6_500, k == 7 ? -8_500 : -7_000));
            toks.Add(P(OX(k) + 14_500, 22_500));
            toks.Add(P(OX(k), 0));
        }
        toks.Add("");
        T("-TANG 8 tầng (Móng, tầng 1 … 6, mái — vùng + gốc trục 1-A)", toks.ToArray());
        var st = TorvoLia.Storeys.Get(KcCad.Load(X.Doc, null));
        // Reads the storeys back through KcCad.Load and Storeys.Get to confirm that eight exist
        // and that each has a region.
        Check(st.Count == 8 && st.All(s => s.HasRegion), "khai báo tầng: " + string.Join(", ", st.Select(s => s.Name + " " + TorvoLia.Dwg.FmtElev(s.Elev))));
        T("-TSC đầu trục riêng phía mặt tiền (ra ngoài sân trước)", "-TSC", "gExtB=2900", "");
        // One shared grid per storey, placed at that storey's origin with the spacings GX and GY.
        for (int k = 0; k < TName.Length; k++)
            T("-LUOI lưới trục " + TName[k] + " (3 × 5 trục, một lưới chung kiến trúc + kết cấu)", "-LUOI", GX, GY, "KC", P(OX(k), 0));
    }

    // ============ 2. tường, cột ============
    private static void Wall(int k, string what, double w, bool closed, params double[] xy) { WallH(k, what, w, TH[k], closed, xy); }
    /// <summary>
    /// Builds one wall command. The tokens are width D, V0, M1, floor F + storey code and height H,
    /// then the vertices, then "C" to close or "" to leave the wall open. Wall(3, …, 220, …)
    /// produces D220, FT3 and H3600.
    /// </summary>
    private static void WallH(int k, string what, double w, double h, bool closed, params double[] xy)
    {
        var toks = new List<string> { "TU", "D" + F(w), "V0", "M1", "F" + TCode[k], "H" + F(h) };
        // Vertices are storey-local; Pt shifts them by OX(k).
        for (int q = 0; q + 1 < xy.Length; q += 2) toks.Add(Pt(k, xy[q], xy[q + 1]));
        toks.Add(closed ? "C" : "");
        T(TName[k] + ": tường " + what + " " + F(w), toks.ToArray());
    }
    private static void Walls()
    {
        X.Log.AppendLine("— 2. Tường, cột");
        // Only storeys 1–6 get walls; the foundation (0) and the roof (7) get none.
        for (int k = 1; k <= 6; k++)
        {
            // Storeys 1–2 get an open U (left, back, right), leaving y = 0 free for the curtain
            // walls added in Curtains. Storeys 3–5 get a closed box, and storey 6 only the core
            // between axes B and D.
            if (k <= 2) Wall(k, "bao chữ U (mặt tiền là vách kính mặt dựng)", 220, false, 0, 0, 0, YE, W, YE, W, 0);
            else if (k <= 5) Wall(k, "bao ngoài", 220, true, 0, 0, W, 0, W, YE, 0, YE);
            else Wall(k, "bao tum (phòng thờ + lõi thang)", 220, true, 0, YB, W, YB, W, YD, 0, YD);
            // Lift shaft from axis C up to YLIFT, left open on the x = 0 side, where the outer
            // wall already runs.
            Wall(k, "hố thang máy", 220, false, 0, YC, XLIFT, YC, XLIFT, YLIFT, 0, YLIFT);
            if (k <= 5)
            {
                // Partitions below only on storeys 1–5, which have the rear rooms and both WCs.
                Wall(k, "trục D (lõi / phòng sau)", 110, false, 0, YD, W, YD);
                Wall(k, "ngăn hai phòng sau (trục 2)", 110, false, X2, YD, X2, YE);
                Wall(k, "WC sau", 110, false, 1800, 15300, 1800, YE);
                Wall(k, "WC sau (ngang)", 110, false, 0, 15300, 1800, 15300);
                Wall(k, "WC trước", 110, false, XLIFT, YB, XLIFT, YC);
                Wall(k, "WC trước (ngang trục B)", 110, false, 0, YB, XLIFT, YB);
            }
            if (k == 2) Wall(k, "phòng họp / sảnh (trục C)", 110, false, X2, YC, W, YC);
            if (k >= 3 && k <= 5) Wall(k, "căn hộ / sảnh tầng (trục C)", 110, false, XLIFT, YC, W, YC);
            if (k == 6) Wall(k, "phòng thờ / sảnh thang", 110, false, XLIFT, YC, W, YC);
            var nt = new List<string> { "NTUONG" };
            // The crossing window reaches 500 mm beyond the 7 780 × 17 200 footprint, from (−500,
            // −500) to (8280, 17700), so it takes in every wall of the storey.
            nt.AddRange(Cross(k, -500, -500, 8280, 17700));
            nt.Add("");
            T(TName[k] + ": NTUONG nối tường", nt.ToArray());
        }
        for (int k = 1; k <= 6; k++)
        {
            // The column dialog values are written again before each COTT run.
            Form("cott", "kind", "2", "size", "220", "length", "400", "angle", "0", "skip", "0", "mat", "6");
            var toks = new List<string> { "COTT" };
            // Storeys 1–5 use a window over the whole grid. Storey 6 uses only y 4 100–13 500,
            // which covers axes B, C and D (5 000–12 600), where that storey has walls.
            toks.AddRange(k <= 5 ? Cross(k, -2000, -2000, 9780, 19200) : Cross(k, -2000, 4100, 9780, 13500));
            toks.Add("");
            T(TName[k] + ": COTT cột 220 × 400 tại giao trục", toks.ToArray());
        }
    }

    private static void Grid(bool on)
    {
        // Finds every layer whose upper-cased name contains TRUC. If none exists, no command is
        // sent.
        var lay = X.Doc.Layers.Select(l => l.Name).Where(n => n.ToUpperInvariant().Contains("TRUC")).ToList();
        if (lay.Count > 0)
            T((on ? "bật" : "tắt tạm") + " lớp lưới trục (" + string.Join(", ", lay) + ")", "-LAYER", on ? "ON" : "OFF", string.Join(",", lay), "");
    }

    private static void Curtains()
    {
        X.Log.AppendLine("— 2b. Vách kính mặt dựng (VKMD) + ô cửa / hàng ô đặc (SUAVK)");
        // Front curtain wall at y 0 from x 110 to STX (7 670), between the inner faces of the 220
        // side walls (0 + 110 and 7 780 − 110).
        T("Tầng 1: VKMD mặt tiền showroom cao 3 600, lưới 1 260 × 1 800", "VKMD", "H", "3600", "Z", "0", "L", "1260", "N", "1800", Pt(1, 110, 0), Pt(1, STX, 0), "");
        // The axis layers are off while the SUAVK and VKMD picks below are made, and Grid(true)
        // turns them back on afterwards.
        Grid(false);
        // Door cell picked on the storey-1 curtain wall and its cell, with height 2 700.
        T("Tầng 1: SUAVK ô cửa đi lối vào (ô thứ 3) cao 2 700", "SUAVK", Pt(1, 700, 0), "C", Pt(1, 3260, 0), "H", "2700", "");
        T("Tầng 2: VKMD mặt tiền văn phòng cao 3 200, lưới 1 260 × 800", "VKMD", "H", "3200", "Z", "0", "L", "1260", "N", "800", Pt(2, 110, 0), Pt(2, STX, 0), "");
        T("Tầng 2: SUAVK một hàng ô đặc dưới (lan can đặc)", "SUAVK", Pt(2, 700, 0), "D", "1", "");
        // Meeting-room glass along axis 2 from y 8 345 down to 5 055. Each end stops 55 short of
        // axes C and B (8 400 − 55 and 5 000 + 55).
        T("Tầng 2: VKMD vách kính phòng họp dọc trục 2", "VKMD", "H", "3000", "Z", "0", "L", "1100", "N", "3000", Pt(2, X2, 8345), Pt(2, X2, 5055), "");
        // Glass along axis B from 3 945 (X2 + 55) to STX.
        T("Tầng 2: VKMD vách kính phòng họp dọc trục B", "VKMD", "H", "3000", "Z", "0", "L", "1100", "N", "3000", Pt(2, 3945, YB), Pt(2, STX, YB), "");
        T("Tầng 2: SUAVK ô cửa đi phòng họp", "SUAVK", Pt(2, X2, 7900), "C", Pt(2, X2, 6800), "");
        Grid(true);
        // Four VKMD commands and two door-cell SUAVK commands were issued, so the check expects
        // exactly 4 curtain walls with 2 door cells between them.
        int walls = X.Doc.Entities.Count(e => KtElems.CurtainOf(e) != null);
        int doors = X.Doc.Entities.Select(e => KtElems.CurtainOf(e)).Where(c => c != null).Sum(c => c.Doors.Count);
        Check(walls == 4 && doors == 2, "vách kính mặt dựng: " + walls + " vách, " + doors + " ô cửa đi");
    }

    // ============ 3. cửa ============
    private static DoorSample Sample(string libFile, string name, string view)
    {
        // Each library file is read once per process and cached, and later lookups reuse the list.
        if (!LibCache.TryGetValue(libFile, out var lib))
            LibCache[libFile] = lib = KtDoors.Samples(Path.Combine(KtDoors.FindLibrary(), libFile)).ToList();
        // Prefers a sample that matches both name and view, and a null view accepts any. If the
        // view is not found, the first sample with that name is used; the result is null when the
        // name is absent.
        return lib.FirstOrDefault(s => s.Name == name && (view == null || s.View == view)) ?? lib.FirstOrDefault(s => s.Name == name);
    }
    private static void Door(int k, string libFile, string name, string view, double w, double h, double sill, string mat, double x, double y, bool flip = false)
    {
        var smp = Sample(libFile, name, view);
        // A missing sample counts as a failure, and nothing is placed.
        if (smp == null) { X.Bad++; X.Log.AppendLine("  LỖI  không có mẫu " + libFile + " / " + name + " / " + view); return; }
        // Options start from the family defaults. Width, height, sill, material and floor code are
        // then overwritten.
        var opt = DoorOpts.For(smp.Family);
        opt.Width = w; opt.Height = h; opt.Sill = sill; opt.Material = mat; opt.Floor = TCode[k]; opt.Mode = 0;
        // Insert count before placement; success requires it to grow.
        int n0 = X.Doc.Entities.OfType<Insert>().Count();
        X.C.StartDoor(smp, opt);
        X.C.PointForTest(OX(k) + x, y);
        // The message is read right after the point pick and before the flip and confirm tokens,
        // and the success test uses this message.
        var msg = X.C.Message ?? "";
        if (flip) X.C.Submit("B");
        X.C.Submit("");
        X.Steps++;
        // Success needs both a new insert and a message that starts with the expected
        // placed-prefix text.
        bool ok = X.Doc.Entities.OfType<Insert>().Count() > n0 && msg.StartsWith("Đã đặt");
        if (!ok) X.Bad++;
        X.Log.AppendLine((ok ? "  ok   " : "  LỖI  ") + TName[k] + ": " + name + " " + F(w) + " × " + F(h) + (sill > 0 ? " bậu " + F(sill) : "") + " tại " + F(x) + "," + F(y) + " — " + Short(msg));
        // Leaves the controller idle for the next step.
        if (!X.C.IsIdle) X.C.Escape();
    }
    private static void Openings()
    {
        X.Log.AppendLine("— 3. Cửa đi, cửa sổ, lỗ mở, ô văng");
        for (int k = 1; k <= 5; k++)
        {
            Door(k, "door.dwg", "Cửa đi nhôm kính 1 cánh", "Mặt bằng", 700, 2100, 0, "NHOM KINH", 1840, 7600);
            Door(k, "door.dwg", "Cửa đi gỗ 1 cánh", "Mặt bằng", 900, 2200, 0, "GO", 2800, 12660);
            Door(k, "door.dwg", "Cửa đi gỗ 1 cánh", "Mặt bằng", 900, 2200, 0, "GO", 5000, 12660);
            Door(k, "door.dwg", "Cửa đi nhôm kính 1 cánh", "Mặt bằng", 700, 2100, 0, "NHOM KINH", 1740, 15900);
            // Rear windows at y 17 100, inside the 220 rear wall centred on YE, which spans 17 090
            // … 17 310.
            Door(k, "window.dwg", "Cửa sổ nhôm kính 2 cánh", "Mặt bằng", 1800, 1400, 900, "NHOM KINH", 5835, 17100);
            Door(k, "window.dwg", "Cửa sổ nhôm kính 2 cánh", "Mặt bằng", 1200, 1400, 900, "NHOM KINH", 2850, 17100);
            Door(k, "window.dwg", "Cửa sổ mở hất", "Mặt bằng", 600, 600, 1600, "NHOM KINH", 900, 17100);
            if (k >= 3)
            {
                // Only storeys 3–5 have a closed front wall, so their balcony door and window are
                // placed at y 100 in that wall. On storeys 1–2 the front is glass.
                Door(k, "door.dwg", "Cửa đi lùa nhôm kính 4 cánh", "Mặt bằng", 3000, 2600, 0, "NHOM KINH", 1945, 100);
                Door(k, "window.dwg", "Cửa sổ nhôm kính 2 cánh", "Mặt bằng", 1800, 1400, 900, "NHOM KINH", 5835, 100);
                Door(k, "door.dwg", "Cửa đi gỗ 1 cánh", "Mặt bằng", 1000, 2200, 0, "GO", 3000, 8340);
            }
        }
        // Storey-6 openings sit in its B and D walls (y 5 100 and 12 500) and in the axis-C
        // partition (y 8 340).
        Door(6, "door.dwg", "Cửa đi nhôm kính 2 cánh", "Mặt bằng", 1400, 2400, 0, "NHOM KINH", 2200, 5100);
        Door(6, "window.dwg", "Cửa sổ nhôm kính 2 cánh", "Mặt bằng", 1200, 1400, 900, "NHOM KINH", 5800, 5100);
        Door(6, "door.dwg", "Cửa đi gỗ 2 cánh", "Mặt bằng", 1200, 2400, 0, "GO", 2900, 8340);
        Door(6, "door.dwg", "Cửa đi nhôm kính 1 cánh", "Mặt bằng", 900, 2400, 0, "NHOM KINH", 2700, 12500);
        // Lift door on every storey 1–6 at x 1 960, close to the shaft wall at XLIFT.
        for (int k = 1; k <= 6; k++)
            T(TName[k] + ": LOMO cửa thang máy 900 × 2100", "LOMO", "R", "900", "H", "2100", "B", "0", Pt(k, 1960, 9400), "");
        // Two canopies over each rear window, each extending 100 beyond the window on both sides:
        // 4 835 … 6 835 around the 1 800 window at 5 835, and 2 150 … 3 550 around the 1 200
        // window at 2 850. y 17 310 is the outer face of the rear wall.
        for (int k = 2; k <= 5; k++)
            T(TName[k] + ": DOVA ô văng 600 × 100 trên hai cửa sổ mặt sau", "DOVA", "600x100", Pt(k, 6835, 17310), Pt(k, 4835, 17310), Pt(k, 3550, 17310), Pt(k, 2150, 17310), "");
    }

    // ============ 4. thang bộ ============
    private static void Stairs()
    {
        X.Log.AppendLine("— 4. Cầu thang bộ chữ U (áp tường phải lõi)");
        for (int k = 1; k <= 6; k++)
        {
            // Options shared by every storey. THANG receives them together with the per-storey
            // part as one option string.
            string common = "Kind=3;Turn=0;Dir=0;W=1000;Gap=150;B=260;Land=1000;Draw=0;Rail=1;Num=1;Dim=0;Lvl=0;RailH=900;Ang=90;";
            // Storey 1 climbs 3 900 in 23 risers (about 169.6 mm each); storeys 2–6 climb 3 600 in
            // 21 (about 171.4 mm). View is 1 for storey 1, 3 for storey 6 and 2 for the rest.
            string per = k == 1 ? "N=23;H=3900;View=1;" : k == 6 ? "N=21;H=3600;View=3;" : "N=21;H=3600;View=2;";
            string opt = common + per;
            // Each stair is placed at (STX, STY) with angle 90.
            T(TName[k] + ": THANG chữ U (" + opt + ")", "THANG", "T", opt, Pt(k, STX, STY), "90");
        }
    }

    // ============ 5. lan can, dốc, hiện trạng ============
    private static void Rails()
    {
        X.Log.AppendLine("— 5. Lan can, tường chắn, dốc dắt xe, tường rào chồng, nhà kho cũ (hiện trạng → phá dỡ)");
        for (int k = 3; k <= 5; k++)
            T(TName[k] + ": lan can kính ban công", "LANCAN", "K", "H", "1100", Pt(k, 100, -100), Pt(k, 100, -1150), Pt(k, 7680, -1150), Pt(k, 7680, -100), "");
        // Parapet of width 110 with its centre line at −55 and 7 835. Its outer face therefore
        // lines up with the 220 wall faces at −110 and 7 890 (W + 110).
        T("Tầng 6: tường chắn sân thượng 110 cao 1100", "LANCAN", "X", "H", "1100", "D", "110", Pt(6, -55, 4890), Pt(6, -55, -55), Pt(6, 7835, -55), Pt(6, 7835, 4890), "");
        T("Tầng 6: tường chắn sân phơi 110 cao 1100", "LANCAN", "X", "H", "1100", "D", "110", Pt(6, -55, 12710), Pt(6, -55, 17255), Pt(6, 7835, 17255), Pt(6, 7835, 12710), "");
        // Ramp boundary in front of storey 1 from y −1 400 to −110, which is the wall face. After
        // an empty token come a point on its outer edge and the values −150, 0 and 150.
        T("Tầng 1: RAMDOC dốc dắt xe sân trước (−150 → ±0)", "RAMDOC", Pt(1, -110, -1400), Pt(1, 7890, -1400), Pt(1, 7890, -110), Pt(1, -110, -110), "", Pt(1, X2, -1400), "-150", "0", "150");
        // Boundary wall 2 000 high along y 18 600, beyond the rear yard.
        WallH(1, "rào sau ranh đất cao 2 000", 220, 2000, false, -110, 18600, 7890, 18600);
        T("Tầng 1: TUONGCHONG tường rào: chân 600 + trên gạch 110", "TUONGCHONG", Pt(1, 2000, 18600), "600", "GACH:110*", "0");
        // Closed shed outline over 5 000–7 200 × 17 600–18 300.
        WallH(1, "nhà kho cũ (hiện trạng)", 110, 2400, true, 5000, 17600, 7200, 17600, 7200, 18300, 5000, 18300);
        // The window lies 100 mm outside the shed on every side and is reused for both phase
        // commands, so both select the same walls.
        var shed = Cross(1, 4900, 17500, 7300, 18400);
        // The shed is first assigned to the existing phase with G, and only then marked demolished
        // with P.
        var g = new List<string> { "GIAIDOAN", "G" };
        g.AddRange(shed); g.Add(""); g.Add("Hiện trạng");
        T("GIAIDOAN G: nhà kho cũ thuộc giai đoạn Hiện trạng", g.ToArray());
        var p = new List<string> { "GIAIDOAN", "P" };
        p.AddRange(shed); p.Add("");
        T("GIAIDOAN P: phá dỡ nhà kho cũ ở giai đoạn Xây mới", p.ToArray());
    }

    // ============ 6. biên phòng ============
    private static void Room(int k, string code, string name, string floor, params double[] xy)
    {
        // One command sequence: make KT-BIEN-PHONG current, draw a closed polyline through the
        // outline, then make layer 0 current again so later steps do not draw on the room layer.
        var toks = new List<string> { "-LAYER", "M", "KT-BIEN-PHONG", "", "PL" };
        for (int q = 0; q + 1 < xy.Length; q += 2) toks.Add(Pt(k, xy[q], xy[q + 1]));
        toks.Add("C"); toks.Add("-LAYER"); toks.Add("S"); toks.Add("0"); toks.Add("");
        T(TName[k] + ": biên phòng " + code + " " + name, toks.ToArray());
        // Keeps the storey-local outline for RoomLabels.
        RoomList.Add(new RoomDef { K = k, Code = code, Name = name, Floor = floor, Xy = xy });
    }
    /// <summary>
    /// Rect(110, 110, STX, YB) gives 110,110, 7670,110, 7670,5000, 110,5000, in counter-clockwise
    /// order.
    /// </summary>
    private static double[] Rect(double x0, double y0, double x1, double y1) { return new[] { x0, y0, x1, y0, x1, y1, x0, y1 }; }
    private static void Rooms()
    {
        X.Log.AppendLine("— 6. Biên phòng");
        // Cleared so a repeated Run does not label rooms twice.
        RoomList.Clear();
        Room(1, "P101", "SHOWROOM", "Gạch 600x600", Rect(110, 110, STX, YB));
        Room(1, "P102", "SẢNH + QUẦY", "Gạch 600x600", HallT1);
        Room(1, "P103", "WC", "Gạch 300x300 chống trơn", Rect(110, 5055, 1845, 8290));
        Room(1, "P104", "KHO HÀNG", "Gạch 600x600", BackL);
        Room(1, "P105", "PHÒNG QUẢN LÝ", "Gạch 600x600", Rect(3945, 12655, STX, 17090));
        Room(1, "P106", "WC", "Gạch 300x300 chống trơn", Rect(110, 15355, 1745, 17090));
        Room(1, "P107", "SÂN SAU", "Gạch 400x400 sân vườn", Rect(-110, 17310, 7890, 18490));
        Room(2, "P201", "VĂN PHÒNG", "Gạch 600x600", Rect(110, 110, STX, 4940));
        Room(2, "P202", "PHÒNG HỌP", "Gạch 600x600", Rect(3945, 5060, STX, 8345));
        Room(2, "P203", "WC", "Gạch 300x300 chống trơn", Rect(110, 5055, 1845, 8290));
        Room(2, "P204", "SẢNH", "Gạch 600x600", HallT2);
        Room(2, "P205", "KHO HỒ SƠ", "Gạch 600x600", BackL);
        Room(2, "P206", "PHÒNG GIÁM ĐỐC", "Sàn gỗ", Rect(3945, 12655, STX, 17090));
        Room(2, "P207", "WC", "Gạch 300x300 chống trơn", Rect(110, 15355, 1745, 17090));
        for (int k = 3; k <= 5; k++)
        {
            // fl is k followed by 0, so the storey-3 rooms are P301 … P308.
            string fl = k.ToString(CI) + "0";
            Room(k, "P" + fl + "1", k == 5 ? "SINH HOẠT CHUNG" : "PHÒNG KHÁCH", "Gạch 600x600", Rect(110, 110, STX, YB));
            Room(k, "P" + fl + "2", "BẾP + ĂN", "Gạch 600x600", Rect(1955, YB, STX, 8345));
            Room(k, "P" + fl + "3", "WC", "Gạch 300x300 chống trơn", Rect(110, 5055, 1845, 8290));
            Room(k, "P" + fl + "4", "SẢNH TẦNG", "Gạch 600x600", HallUp);
            Room(k, "P" + fl + "5", k == 5 ? "PHÒNG LÀM VIỆC" : "PHÒNG NGỦ 2", "Sàn gỗ", BackL);
            Room(k, "P" + fl + "6", k == 5 ? "PHÒNG NGỦ MASTER" : "PHÒNG NGỦ 1", "Sàn gỗ", Rect(3945, 12655, STX, 17090));
            Room(k, "P" + fl + "7", "WC", "Gạch 300x300 chống trơn", Rect(110, 15355, 1745, 17090));
            // Balcony outline from −1 150 to −110, in front of the front wall.
            Room(k, "P" + fl + "8", "BAN CÔNG", "Gạch 400x400 sân vườn", Rect(100, -1150, 7680, -110));
        }
        Room(6, "P601", "SÂN THƯỢNG", "Gạch 400x400 sân vườn", Rect(0, 0, W, 4890));
        Room(6, "P602", "PHÒNG THỜ", "Sàn gỗ", Rect(110, 5110, STX, 8290));
        // The storey-6 hall uses explicit vertices ending at y 12 490 instead of HallUp.
        Room(6, "P603", "SẢNH", "Gạch 600x600", 2010, 8455, STX, 8455, STX, 12490, 110, 12490, 110, 10510, 2010, 10510);
        Room(6, "P604", "SÂN PHƠI", "Gạch 400x400 sân vườn", Rect(0, 12710, W, YE));
    }

    // ============ 7. mái ============
    private static void Roof()
    {
        X.Log.AppendLine("— 7. Mái");
        // MAI is driven directly instead of through Form, so its remembered option value is saved
        // here for RestoreMem.
        if (!X.MemOld.ContainsKey("mai_opt")) X.MemOld["mai_opt"] = UiMem.Get("mai_opt");
        // o = OX(7) = 210 000.
        double o = OX(7);
        // Outline at the outer face of the storey-6 walls: 110 beyond 0 and W, from y 4 890 to 12
        // 710 (YB − 110 to YD + 110).
        T("Mái: đường bao mặt ngoài tường tum (PL)", "PL", P(o - 110, 4890), P(o + W + 110, 4890), P(o + W + 110, 12710), P(o - 110, 12710), "C");
        // MAI and its pick go straight to the controller, and T then sends the remaining options.
        // T's idle test therefore covers the whole command but counts it as one step. The pick at
        // (o + 2000, 4890) lies on the bottom edge of the outline just drawn.
        X.C.Submit("MAI");
        X.C.Submit(P(o + 2000, 4890));
        T("Mái: MAI mái Thái 4 mái hông dốc 30°, đua 500, chân mái +21.900, kèo thép lợp ngói (trên sàn mái BTCT)", "K", "T", "D", "H", "O", "30", "U", "500", "C", "21900", "T", "K", "", "");
        // Drawing scale used to size the texts below at 2.5 × scale.
        double sc = KtDims.Scale(X.Doc);
        T("lớp nét nhìn thấy", "-LAYER", "M", "KT-NHIN", "");
        // Visible parapet lines are drawn on KT-NHIN, which the previous command made current.
        T("Mái: tường chắn sân thượng nhìn thấy", "PL", P(o - 110, 4890), P(o - 110, -110), P(o + W + 110, -110), P(o + W + 110, 4890), "");
        T("Mái: tường chắn sân phơi nhìn thấy", "PL", P(o - 110, 12710), P(o - 110, 17310), P(o + W + 110, 17310), P(o + W + 110, 12710), "");
        T("lớp ghi chú hiện hành", "-LAYER", "M", "KT-GHICHU", "");
        T("Mái: ghi chú sân thượng", "DT", "J", "C", P(o + X2, 2900), F(2.5 * sc), "0", "SÂN THƯỢNG TẦNG 6", "");
        T("Mái: cốt sân thượng", "DT", "J", "C", P(o + X2, 2200), F(2.5 * sc), "0", "SÀN +18.300", "");
        T("Mái: ghi chú sân phơi", "DT", "J", "C", P(o + X2, 15400), F(2.5 * sc), "0", "SÂN PHƠI TẦNG 6", "");
        T("Mái: cốt sân phơi", "DT", "J", "C", P(o + X2, 14700), F(2.5 * sc), "0", "SÀN +18.300", "");
        // Layer 0 is made current again so the next stages do not draw on the note layer.
        T("lớp 0 hiện hành", "-LAYER", "S", "0", "");
    }

    // ============ 8. family ============
    private static void Fam(int k, string name, double x, double y, double ang)
    {
        var defs = KtFamily.All(X.Doc);
        // The family index is found by exact name match in the document's family list.
        int ix = defs.FindIndex(d => d.Name == name);
        if (ix < 0) { X.Bad++; X.Log.AppendLine("  LỖI  không có family " + name); return; }
        var toks = new List<string> { "FAMPLACE" };
        // FAMPLACE is given a family number only when more than one family exists. The number is
        // 1-based, so index 0 is sent as "1".
        if (defs.Count > 1) toks.Add((ix + 1).ToString(CI));
        // The type prompt is answered with "1" only when the family has several types.
        if (defs[ix].Types.Count > 1) toks.Add("1");
        toks.Add(Pt(k, x, y)); toks.Add(F(ang)); toks.Add("");
        // The instance count is compared before and after, because T alone only checks that the
        // controller returned to idle.
        int n0 = X.Doc.Entities.OfType<Insert>().Count(e => KtFamily.InstanceOf(e) != null);
        T(TName[k] + ": FAMPLACE " + name + " tại " + F(x) + "," + F(y) + " góc " + F(ang), toks.ToArray());
        if (X.Doc.Entities.OfType<Insert>().Count(e => KtFamily.InstanceOf(e) != null) <= n0)
        { X.Bad++; X.Log.AppendLine("  LỖI  FAMPLACE " + name + " không thêm bản chèn"); }
    }
    private static void Families()
    {
        X.Log.AppendLine("— 8. Family 3D có tham số (thư viện mẫu: đùn / quét / xoay / BLEND / quét đường 3D / mặt làm việc / rỗng / lồng)");
        // The templates are stored between Begin and End as one editor step. The step is counted
        // by hand because no command is issued.
        X.Ed.Begin("Lưu family mẫu vào bản vẽ");
        for (int i = 0; i < KtFamily.TemplateNames.Length; i++) KtFamily.Put(X.Ed, KtFamily.Template(i));
        X.Ed.End();
        X.Steps++;
        X.Log.AppendLine("  ok   FAMILY: lưu " + KtFamily.TemplateNames.Length + " family mẫu vào bản vẽ (" + string.Join(", ", KtFamily.TemplateNames) + ")");
        // Placed after the templates exist, so Fam can find them by name.
        Fam(1, "Mái kính nghiêng", 3260, 0, 0);
        foreach (var d in new[] { new[] { 1500.0, 1300 }, new[] { 1500.0, 3300 }, new[] { 6200.0, 1300 }, new[] { 6200.0, 3300 } })
            Fam(2, "Bàn làm việc", d[0], d[1], 0);
        for (int k = 3; k <= 5; k++) Fam(k, "Bộ bàn ăn 4 ghế", 3500, 6700, 0);
        Fam(6, "Chậu cây vuông – tròn", 1300, 2500, 0);
        Fam(6, "Chậu cây vuông – tròn", 6480, 2500, 0);
        Fam(1, "Cột tròn trang trí", 600, 600, 0);
        Fam(1, "Cột tròn trang trí", 7180, 600, 0);
    }

    // ============ 9. nội thất ============
    /// <summary>Lệnh bố trí tự động: bộ ba (tầng, x, y) mỗi phòng.</summary>
    private static void Bt(string cmd, string what, params double[] pts)
    {
        var toks = new List<string> { cmd };
        // pts is read as triples (storey, x, y), and each room point is followed by an empty
        // token. Bt(cmd, …, 3, 2000, 2600) sends "92000,2600", then "", then the closing "". A
        // trailing incomplete triple is ignored.
        for (int q = 0; q + 2 < pts.Length; q += 3) { toks.Add(Pt((int)pts[q], pts[q + 1], pts[q + 2])); toks.Add(""); }
        toks.Add("");
        T(cmd + " " + what, toks.ToArray());
    }
    private static void Furn(int k, string libFile, string name, string view, double x, double y, double ang = 0)
    {
        var smp = Sample(libFile, name, view);
        if (smp == null) { X.Bad++; X.Log.AppendLine("  LỖI  không có mẫu " + libFile + " / " + name + " / " + view); return; }
        // Insert count before placement; success requires it to grow.
        int n0 = X.Doc.Entities.OfType<Insert>().Count();
        X.C.StartFurn(smp);
        // The point and angle are submitted and the message is read before the final empty token
        // confirms.
        X.C.Submit(Pt(k, x, y));
        X.C.Submit(F(ang));
        var msg = X.C.Message ?? "";
        X.C.Submit("");
        X.Steps++;
        bool ok = X.Doc.Entities.OfType<Insert>().Count() > n0;
        // The newest insert is taken to be the one with the highest handle.
        var ins = ok ? X.Doc.Entities.OfType<Insert>().OrderByDescending(i => i.Handle).FirstOrDefault() : null;
        var bx = ins != null ? KtDoors.InsBox(ins) : null;
        // If the bounding-box centre is more than 1 mm from the requested point, the last object
        // is moved so that its centre lands there. A box centred 150 mm to the right of the target
        // moves 150 mm left.
        if (bx != null)
        {
            // dời cho tâm hộp bao trùng điểm đặt
            double cx = (bx[0] + bx[2]) / 2, cy = (bx[1] + bx[3]) / 2;
            if (Math.Abs(cx - OX(k) - x) > 1 || Math.Abs(cy - y) > 1)
                foreach (var t in new[] { "MOVE", "L", "", P(cx, cy), Pt(k, x, y) }) X.C.Submit(t);
            // Makes sure the MOVE command is finished before logging.
            if (!X.C.IsIdle) X.C.Escape();
        }
        // Success depends only on a new insert appearing, not on the move.
        if (!ok) X.Bad++;
        X.Log.AppendLine((ok ? "  ok   " : "  LỖI  ") + TName[k] + ": CNTV " + name + (view != null ? " (" + view + ")" : "") + " tại " + F(x) + "," + F(y) + " góc " + F(ang) + " — " + Short(msg));
        if (!X.C.IsIdle) X.C.Escape();
    }
    private static void Furniture()
    {
        X.Log.AppendLine("— 9. Nội thất, thiết bị (thư viện + bố trí tự động)");
        Bt("BTKHACH", "phòng khách T3, T4 + sinh hoạt T5", 3, 2000, 2600, 4, 2000, 2600, 5, 2000, 2600);
        for (int k = 3; k <= 5; k++)
            T(TName[k] + ": BTBEP bếp (khung 2 điểm — phần phải phòng bếp + ăn)", "BTBEP", "K", Pt(k, 5200, YB), Pt(k, STX, 8345), "", "");
        Bt("BTPN", "phòng ngủ sau", 3, 5800, 14800, 4, 5800, 14800, 5, 5800, 14800, 3, 2800, 14000, 4, 2800, 14000);
        var wc = new List<double>();
        // Two WC points on each of storeys 1–5, which makes ten rooms.
        for (int k = 1; k <= 5; k++) wc.AddRange(new double[] { k, 980, 6670, k, 930, 16220 });
        Bt("BTWC", "vệ sinh (10 phòng)", wc.ToArray());
        Furn(1, "vehicle.dwg", "Ô tô con", "Mặt bằng", 4900, 2500, 0);
        Furn(1, "vehicle.dwg", "Xe máy", null, 6600, 6600, 90);
        Furn(1, "vehicle.dwg", "Xe máy", null, 7200, 6600, 90);
        Furn(2, "dining-table.dwg", "Bàn ăn + ghế", "Mặt bằng 6 ghế", 5800, 6700, 0);
        for (int k = 1; k <= 6; k++) Furn(k, "appliance.dwg", "Thang máy gia đình", "Mặt bằng", 950, 9400, 90);
        Furn(6, "decor.dwg", "Bàn thờ", "Mặt bằng + đồ thờ", 450, 6700, 270);
        Furn(6, "appliance.dwg", "Máy giặt", null, 600, 16600, 0);
        Furn(6, "appliance.dwg", "Bồn nước inox đứng", "Mặt bằng 1500L", 6800, 16500, 0);
        Furn(6, "landscape.dwg", "Cây cảnh", "Mặt bằng - kim tiền", 600, 600, 0);
        Furn(6, "landscape.dwg", "Cây cảnh", "Mặt bằng - kim tiền", 7180, 600, 0);
    }

    private static void Materials()
    {
        X.Log.AppendLine("— 9b. Vật liệu 3D gán cho tường (SONVL)");
        // The pick at x 0, y 15 000 lies on the left outer wall line of storeys 1–5.
        for (int k = 1; k <= 5; k++)
            T(TName[k] + ": SONVL sơn ngoài trời trắng — tường bao", "SONVL", "Sơn ngoài trời trắng", Pt(k, 0, 15000), "");
        // y 7 000 lies on storey 6's left wall, between YB and YD.
        T(TName[6] + ": SONVL sơn xám đậm — tường tum", "SONVL", "Sơn xám đậm", Pt(6, 0, 7000), "");
    }

    private static void Site()
    {
        X.Log.AppendLine("— 10. Kích thước tường + cửa");
        // The DIMMB dialog values are written once and apply to every storey.
        Form("dimmb", "scope", "1", "chain", "0", "total", "1", "top", "0", "right", "0", "offset", "10", "spacing", "7", "tol", "0.1", "angle", "0");
        for (int k = 1; k <= 5; k++)
            T(TName[k] + ": DIMMB DIM tường + cửa", "DIMMB", Pt(k, -500, -1300), Pt(k, 8280, 17700), Pt(k, X2, -2100), "K");
        // On storey 6 the window starts at y 3 000 and the placement point is at y 3 700.
        T(TName[6] + ": DIMMB DIM tường + cửa (trên sân thượng, trước tường trục B)", "DIMMB", Pt(6, -500, 3000), Pt(6, 8280, 17700), Pt(6, X2, 3700), "K");
    }

    // ============ 11–12. kết cấu ============
    private static void QL(string cmd, string kind, string name, params string[] kv)
    {
        // Builds cmd, the optional kind, name, the key=value tokens and a closing "". The kind is
        // left out when it is null, as for -SUACK and -QLD.
        var toks = new List<string> { cmd };
        if (kind != null) toks.Add(kind);
        toks.Add(name);
        toks.AddRange(kv);
        toks.Add("");
        T(cmd + " " + name + " (" + string.Join(" ", kv) + ")", toks.ToArray());
    }
    /// <summary>
    /// Level text used in beam names: the storey index as text, or M for storey 7. Lv(3) gives "3"
    /// and Lv(7) gives "M".
    /// </summary>
    private static string Lv(int k) { return k != 7 ? k.ToString(CI) : "M"; }

    private static void StructTypes()
    {
        X.Log.AppendLine("— 11. Kết cấu: khai báo cấu kiện (cọc, đài, giằng, cột, sàn, dầm theo trục)");
        T("-XOACK xóa loại mẫu không dùng (M1, MB1, cọc C1)", "-XOACK", "M1 MB1 C1");
        // Parameters shared by the three cap types. lvl adds the bottom, ground and top levels in
        // metres.
        string[] pc = { "A=800", "B=1800", "H=700", "nx=1", "ny=2", "sx=900", "sy=1050", "Dc=250", "Lc=18", "bc=220", "hc=400" };
        string[] lvl = { "cotDay=-1.8", "cotDat=-0.15", "cotCo=-0.05" };
        // The three caps differ only in ex: −290, +290 and 0. StructPlace uses MC1 on axis 1 (x
        // 0), MC2 on axis 3 (x W) and MC3 on axis 2.
        QL("-SUACK", null, "MC1", pc.Concat(new[] { "ex=-290" }).Concat(lvl).ToArray());
        QL("-QLM", "Coc", "MC2", pc.Concat(new[] { "ex=290" }).Concat(lvl).ToArray());
        QL("-QLM", "Coc", "MC3", pc.Concat(new[] { "ex=0" }).Concat(lvl).ToArray());
        QL("-QLM", "Cocbt", "P1", "D=250", "Lc=18", "nDoan=3", "sl=30", "tang=Móng");
        QL("-SUACK", null, "GM1", "b=220", "h=400", "cotPelroro=-0.05", "cotDat=-0.15");
        // C1 covers nt=5 storeys and C2 covers nt=6. StructPlace uses C1 on axes A and E of
        // storeys 1–5, and C2 on axes B, C and D of storeys 1–6.
        QL("-QLTH", "Cot", "C1", "b=220", "h=400", "nt=5", "H1=3900", "H=3600", "hd=450", "cotChan=-0.05");
        QL("-QLTH", "Cot", "C2", "b=220", "h=400", "nt=6", "H1=3900", "H=3600", "hd=450", "cotChan=-0.05");
        QL("-QLTH", "San", "S1", "t=120", "bd=220", "hdam=450");
        QL("-QLTH", "San", "S2", "t=100", "bd=220", "hdam=400");
        // Beam types for levels 2 … 7 are named D + level + letter, for example D3A. Their top
        // level comes from TElev[k], so storey 3 gives 7.5.
        for (int k = 2; k <= 7; k++)
        {
            string top = "cotPelroro=" + F(TElev[k]);
            // The roof uses hs=100 and the other levels hs=120, matching slab types S2 and S1.
            string hs = k == 7 ? "hs=100" : "hs=120";
            string lv = Lv(k);
            QL("-QLD", null, "D" + lv + "A", "b=220", "h=450", hs, top, "spans=3890 3890", "truc=1 2 3");
            if (k <= 6)
            {
                var kv = new List<string> { "b=220", "h=400", hs, top, "spans=5000 3400 4200 4600", "truc=A B C D E" };
                // Storeys 3–5 get cL=1200, the same depth as the balcony slabs that StructPlace
                // adds from y −1 200 to 0.
                if (k >= 3 && k <= 5) kv.Add("cL=1200");
                QL("-QLD", null, "D" + lv + "B", kv.ToArray());
                // Secondary beam types D…C and D…D are declared only for storeys 2–6, which have
                // the lift and stair openings.
                QL("-QLD", null, "D" + lv + "C", "b=220", "h=300", hs, top, "spans=4200", "goidam=450 450", "truc=D C");
                QL("-QLD", null, "D" + lv + "D", "b=220", "h=300", hs, top, "spans=1900", "goidam=400 300", "truc=1 1a");
            }
            else QL("-QLD", null, "D" + lv + "B", "b=220", "h=400", hs, top, "spans=3400 4200", "truc=B C D");
        }
        var prj = KcCad.Load(X.Doc, null);
        // Lower bound on the number of types in the structural project read back through KcCad.
        Check(prj.Items.Count >= 29, "dự án kết cấu: " + prj.Items.Count + " loại — " + string.Join(", ", prj.Items.Select(i => i.Name)));
    }

    private static void StructPlace()
    {
        X.Log.AppendLine("— 12. Kết cấu: đặt đài cọc, giằng, cột, dầm, sàn, thang");
        // One DM command per column line, with a point on every lettered axis: 3 × 5 = 15 caps,
        // which is the coc count expected below.
        foreach (var (typ, x) in new[] { ("MC1", 0.0), ("MC3", X2), ("MC2", W) })
        {
            var toks = new List<string> { "DM", typ };
            foreach (var y in AY) toks.Add(Pt(0, x, y));
            toks.Add("");
            T("Móng: DM đài cọc " + typ + " trục x = " + F(x) + " (5 đài)", toks.ToArray());
        }
        var gm = new List<string> { "GM", "GM1" };
        // Tie pairs: two spans along each lettered axis (1–2 and 2–3) give 10, and four spans
        // along each numbered axis give 12. All 22 ties go into one GM command.
        void Tie(double x0, double y0, double x1, double y1) { gm.Add(Pt(0, x0, y0)); gm.Add(Pt(0, x1, y1)); }
        foreach (var y in AY) { Tie(0, y, X2, y); Tie(X2, y, W, y); }
        foreach (var x in AX) for (int q = 0; q + 1 < AY.Length; q++) Tie(x, AY[q], x, AY[q + 1]);
        gm.Add("");
        T("Móng: GM giằng móng GM1 theo các trục", gm.ToArray());
        for (int k = 1; k <= 6; k++)
        {
            List<string> toks;
            if (k <= 5)
            {
                toks = new List<string> { "DCOT", "C1" };
                foreach (var y in new[] { 0.0, YE }) foreach (var x in AX) toks.Add(Pt(k, x, y));
                toks.Add("");
                T(TName[k] + ": DCOT cột C1 trục A, E", toks.ToArray());
            }
            toks = new List<string> { "DCOT", "C2" };
            foreach (var y in new[] { YB, YC, YD }) foreach (var x in AX) toks.Add(Pt(k, x, y));
            toks.Add("");
            T(TName[k] + ": DCOT cột C2 trục B, C, D", toks.ToArray());
        }
        for (int k = 2; k <= 7; k++)
        {
            string lv = Lv(k);
            // The roof only has beams on axes B, C and D.
            double[] ys = k <= 6 ? AY : new[] { YB, YC, YD };
            var dd = new List<string> { "DD", "D" + lv + "A" };
            // Each lettered row is one chained run through the three numbered axes, ended by "".
            // The final "" ends the DD command.
            foreach (var y in ys) { foreach (var x in AX) dd.Add(Pt(k, x, y)); dd.Add(""); }
            dd.Add("");
            T(TName[k] + ": DD dầm ngang D" + lv + "A (trục chữ)", dd.ToArray());
            dd = new List<string> { "DD", "D" + lv + "B" };
            // The same pattern runs along the numbered axes, through every Y in ys.
            foreach (var x in AX) { foreach (var y in ys) dd.Add(Pt(k, x, y)); dd.Add(""); }
            dd.Add("");
            T(TName[k] + ": DD dầm dọc D" + lv + "B (trục 1, 2, 3)", dd.ToArray());
            if (k <= 6)
            {
                // Secondary beams D…C run from axis D down to C at XLIFT and XSTAIR. D…D runs
                // across the shaft at YLIFT.
                T(TName[k] + ": DD dầm phụ D" + lv + "C (mép hố thang máy, mép thang bộ)", "DD", "D" + lv + "C", Pt(k, XLIFT, YD), Pt(k, XLIFT, YC), "", Pt(k, XSTAIR, YD), Pt(k, XSTAIR, YC), "", "");
                T(TName[k] + ": DD dầm phụ D" + lv + "D (trên hố thang máy)", "DD", "D" + lv + "D", Pt(k, 0, YLIFT), Pt(k, XLIFT, YLIFT), "", "");
            }
            var sl = new List<string> { "DSAN", k == 7 ? "S2" : "S1" };
            // Each panel is given by two opposite corners. The roof uses slab type S2 and the
            // other storeys S1.
            void Panel(double x0, double y0, double x1, double y1) { sl.Add(Pt(k, x0, y0)); sl.Add(Pt(k, x1, y1)); }
            if (k <= 6)
            {
                Panel(0, 0, X2, YB); Panel(X2, 0, W, YB);
                Panel(0, YB, X2, YC); Panel(X2, YB, W, YC);
                // The C–D band leaves out the lift shaft (0 … XLIFT, YC … YLIFT) and the stair
                // (XSTAIR … W, YC … YD). Only the part of the shaft bay above YLIFT gets a slab.
                Panel(XLIFT, YC, X2, YD); Panel(X2, YC, XSTAIR, YD);
                Panel(0, YLIFT, XLIFT, YD);
                Panel(0, YD, X2, YE); Panel(X2, YD, W, YE);
                // Balcony panels from y −1 200 to 0 on storeys 3–5, matching cL=1200 on the D…B
                // beams.
                if (k >= 3 && k <= 5) { Panel(0, -1200, X2, 0); Panel(X2, -1200, W, 0); }
            }
            else
            {
                Panel(0, YB, X2, YC); Panel(X2, YB, W, YC);
                Panel(0, YC, X2, YD); Panel(X2, YC, W, YD);
            }
            sl.Add("");
            T(TName[k] + ": DSAN sàn " + (k == 7 ? "mái S2 dày 100" : "S1 dày 120 (bỏ hố thang máy + thang bộ)"), sl.ToArray());
        }
        for (int k = 1; k <= 5; k++)
        {
            // KCTB needs a pick on an architectural stair line. It runs only for storeys 1–5 and
            // names the results TB1 … TB5.
            var pick = StairPick(k);
            if (pick == null) { X.Bad++; X.Log.AppendLine("  LỖI  " + TName[k] + ": không tìm thấy nét thang kiến trúc để KCTB"); }
            else T(TName[k] + ": KCTB thang bộ kết cấu TB" + k + " từ thang kiến trúc", "KCTB", P(pick[0], pick[1]), "TB" + k, "");
        }
        var prj = KcCad.Load(X.Doc, null);
        var mem = KcMembers.All(X.Doc, prj);
        int nStair = prj.Items.Count(i => i.Type == "thang");
        // The check expects 15 members of type coc (one per DM point), 84 of type cot, more than
        // 60 beams and 5 stair items from KCTB.
        bool ok = mem.Count(m => m.It.Type == "coc") == 15 && mem.Count(m => m.It.Type == "cot") == 84
            && mem.Count(m => TorvoLia.Defs.IsBeam(m.It.Type)) > 60 && nStair == 5;
        Check(ok, "cấu kiện trên mặt bằng: " + string.Join(", ", mem.GroupBy(m => TorvoLia.Defs.Label[m.It.Type]).Select(g => g.Key + " " + g.Count())) + "; thang bộ " + nStair);
    }

    /// <summary>Điểm trên nét thang kiến trúc trong lõi thang tầng k (để KCTB chọn).</summary>
    private static double[] StairPick(int k)
    {
        // Tally of entity types found in the stair core, logged only when no pick point is found.
        var kinds = new Dictionary<string, int>();
        foreach (var e in X.Doc.Entities)
        {
            // Only entities carrying VNM_VIEW extended data are considered.
            if (!e.ExtendedData.Any(kv => kv.Key.Name == "VNM_VIEW")) continue;
            var b = EntBox(e);
            if (b == null) continue;
            // In storey-local terms, the box centre must lie in the stair core: x 5 270 … W and y
            // YC … YD.
            double cx = (b[0] + b[2]) / 2 - OX(k), cy = (b[1] + b[3]) / 2;
            if (cx < 5_270 || cx > W || cy < YC || cy > YD) continue;
            string tn = e.GetType().Name;
            kinds[tn] = kinds.TryGetValue(tn, out var c) ? c + 1 : 1;
            // The first straight Line at least 500 long is used, and its midpoint is returned in
            // absolute coordinates.
            if (e is ACadSharp.Entities.Line ln
                && Math.Sqrt(Math.Pow(ln.EndPoint.X - ln.StartPoint.X, 2) + Math.Pow(ln.EndPoint.Y - ln.StartPoint.Y, 2)) >= 500)
                return new[] { (ln.StartPoint.X + ln.EndPoint.X) / 2, (ln.StartPoint.Y + ln.EndPoint.Y) / 2 };
            if (e is ACadSharp.Entities.LwPolyline pl && pl.Vertices.Count >= 2)
                for (int q = 0; q + 1 < pl.Vertices.Count; q++)
                {
                    var p0 = pl.Vertices[q].Location; var p1 = pl.Vertices[q + 1].Location;
                    double mx = (p0.X + p1.X) / 2 - OX(k), my = (p0.Y + p1.Y) / 2;
                    // A polyline segment qualifies only if it is straight (bulge 0), at least 500
                    // long, and its midpoint lies in x 5 770 … 7 380 and y 8 800 … 12 200. That
                    // area is 300 inside XSTAIR and 400 inside W, YC and YD.
                    if (Math.Abs(pl.Vertices[q].Bulge) > 1e-9 || Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y)) < 500
                        || mx < 5_770 || mx > 7_380 || my < 8_800 || my > 12_200) continue;
                    // The midpoint is converted back to absolute coordinates by adding OX(k).
                    return new[] { mx + OX(k), my };
                }
        }
        // When nothing is found, the type tally is logged to show what the core did contain, and
        // the method returns null.
        X.Log.AppendLine("        đối tượng thang trong lõi: " + string.Join(", ", kinds.Select(kv => kv.Key + " " + kv.Value)));
        return null;
    }

    private static void Analysis()
    {
        X.Log.AppendLine("— 12b. PTKC: phân tích khung không gian NGAY TRONG LORLEFEN — tải đứng + GIÓ TCVN 2737:2023 + ĐỘNG ĐẤT TCVN 9386:2012, sàn tuyệt đối cứng");
        // All analysis inputs go into one PTKC run, each token answering the next prompt in turn.
        T("PTKC T: gió W3s,10 0,95 kN/m² địa hình B (c 1,4, Gf 0,85) + động đất agR 0,1g đất C q 3,3 → phân tích, biểu đồ, kiểm thép",
            "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "");
        // The result is read from ScriptCmds.LastAnalysis, which the PTKC run just set.
        var a = ScriptCmds.LastAnalysis;
        // The check requires no error, a lateral result, exactly 14 combinations, spectrum
        // analysis, modal mass sums of at least 90 % in X and in Y, and no unstable items.
        Check(a != null && a.Error == null && a.Lat != null && a.All.Count == 14 && a.Spectrum && a.ModalSumX >= 0.9 && a.ModalSumY >= 0.9 && a.Unstable == 0,
            "PTKC: " + (a == null ? "không có kết quả" : a.Nodes.Count + " nút, " + a.Elems.Count + " phần tử, T1 X / Y " + a.T1x.ToString("0.00", CI) + " / " + a.T1y.ToString("0.00", CI)
            + " s (" + a.Modes.Count + " dạng, Σ MX / MY " + (100 * a.ModalSumX).ToString("0", CI) + " / " + (100 * a.ModalSumY).ToString("0", CI) + " %), Fb CQC "
            + a.FbX.ToString("0", CI) + " / " + a.FbY.ToString("0", CI) + " kN, θ " + a.ThetaX.ToString("0.00", CI) + " / " + a.ThetaY.ToString("0.00", CI)
            + ", gió X " + a.Levels.Sum(L => L.Wx).ToString("0", CI) + " kN, " + a.All.Count + " tổ hợp, yếu " + a.Unstable));
    }

    private static void Design()
    {
        X.Log.AppendLine("— 12c. TKKC: tự thiết kế lại tiết diện cột / dầm + bố trí thép theo kết quả PTKC (TCVN 5574 / 9386)");
        // Number of failing checks before TKKC runs; −1 means no check list exists yet.
        int miss0 = ScriptCmds.LastCheck != null ? ScriptCmds.LastCheck.Count(x => !x.Ok) : -1;
        T("TKKC: tăng tiết diện khi thiếu bền / thiếu độ cứng ngang, sửa thép chỗ thiếu, ghi vào loại cấu kiện, PTKC lại", "TKKC", "");
        var plan = ScriptCmds.LastKcPlan;
        // The same count after TKKC, which must reach 0 for the check below to pass.
        int miss1 = ScriptCmds.LastCheck != null ? ScriptCmds.LastCheck.Count(x => !x.Ok) : -1;
        var res = ScriptCmds.LastAnalysis;
        // θ must stay at or below 0.2 in both directions. The small tolerance lets a value of 0.2
        // with rounding noise still pass.
        Check(plan != null && plan.Error == null && plan.Fail.Count == 0 && miss1 == 0 && res != null && res.ThetaX <= 0.200000001 && res.ThetaY <= 0.200000001,
            "TKKC: " + (plan == null ? "không có kế hoạch" : plan.Types.Count + " loại, " + plan.Types.Count(t => t.Skip == null && t.SecChanged) + " đổi tiết diện, "
            + plan.Changes().Count + " loại sửa; bê tông " + plan.Vol0.ToString("0.0", CI) + " → " + plan.Vol.ToString("0.0", CI) + " m³; THIẾU thép " + miss0 + " → " + miss1
            + "; θ " + (res != null ? res.ThetaX.ToString("0.00", CI) + " / " + res.ThetaY.ToString("0.00", CI) : "-")
            + (plan.Fail.Count > 0 ? " — " + string.Join(" | ", plan.Fail) : "")));
    }

    /// <summary>Hai ảnh 3D (hướng tây nam / đông bắc) từ mô hình sống.</summary>
    private static void Png3D(string name)
    {
        try
        {
            var live = KtLive3D.Build(X.Doc);
            var m = live?.Model;
            if (m == null) { X.Log.AppendLine("  (ảnh 3D: không dựng được mô hình)"); return; }
            // Two views from opposite diagonals, (−1, −1, 0.8) and (1, 1, 0.8), saved with the
            // suffixes _tn and _db.
            foreach (var (suf, dir) in new[] { ("_tn", new[] { -1.0, -1, 0.8 }), ("_db", new[] { 1.0, 1, 0.8 }) })
            {
                int w = 1400, h = 900;
                var cam = new Camera3D { W = w, H = h };
                cam.SetDir(dir[0], dir[1], dir[2]);
                // The camera is fitted to the model's bounding box in all three axes.
                cam.Fit(m.X0, m.Y0, m.Z0, m.X1, m.Y1, m.Z1);
                using var bmp = new SKBitmap(w, h, false);
                using (var cv = new SKCanvas(bmp))
                {
                    cv.Clear(SKColors.White);
                    Render3D.Draw(cv, cam, m, null, VisualStyle3D.ShadedEdges, null, null, false, (SKColor?)null, true);
                }
                using var img = SKImage.FromBitmap(bmp); using var dat = img.Encode(SKEncodedImageFormat.Png, 90);
                using var fs = File.Create(Path.Combine(X.Dir, name + suf + ".png")); dat.SaveTo(fs);
            }
            // Number of faces and lines in the model, for comparison between runs.
            X.Log.AppendLine("  ảnh 3D: " + m.Items.Count + " mặt / nét");
        }
        catch (Exception ex) { X.Log.AppendLine("  (ảnh 3D lỗi: " + ex.Message + ")"); }
    }

    // ============ nhãn phòng ============

    /// <summary>Bề rộng chữ lớn nhất giữa tên phòng và dòng diện tích.</summary>
    private static double LabW(string name, double h)
    {
        double w = 0;
        // Width needed for the label block: the larger of the room name and a sample area line.
        // With the fallback at h 200, a 2-character name gives 280 while the 12-character sample
        // gives 1 680, so 1 680 is used.
        foreach (var s in new[] { name ?? "", "S = 00.00 m²" })
        {
            // Measured with the room-label text style. Any exception falls back to 0.7 × h per
            // character.
            try { var ts = KtRooms.LabelStyle(X.Doc); DimGen.TextBox(s, ts, h, out var tw, out _, out _);
                w = Math.Max(w, tw); } catch { w = Math.Max(w, s.Length * 0.7 * h); }
        }
        return w;
    }

    /// <summary>Hộp bao một đối tượng từ các đoạn biên của nó.</summary>
    private static double[] EntBox(Entity e)
    {
        var segs = new List<Seg>();
        // Bounds come from the boundary segments HatchBoundary collects. The result is null when
        // there are no segments, and callers then skip the entity.
        HatchBoundary.Collect(e, segs);
        if (segs.Count == 0) return null;
        return new[] { segs.Min(g => Math.Min(g.X0, g.X1)), segs.Min(g => Math.Min(g.Y0, g.Y1)),
            segs.Max(g => Math.Max(g.X0, g.X1)), segs.Max(g => Math.Max(g.Y0, g.Y1)) };
    }

    /// <summary>Điểm đặt nhãn trong biên phòng, ít chồng đối tượng nhất; thử cỡ chữ 100 %, 85 %, 75 %.
    /// Trả về x, y và hệ số cỡ chữ.</summary>
    private static double[] LabelSpot(RoomDef r, double h)
    {
        double[] best = null; double bestOv = double.MaxValue;
        // Tries the full text size, then 85 %, then 75 %.
        foreach (var rel in new[] { 1.0, 0.85, 0.75 })
        {
            var p = LabelSpotK(r, h * rel, out double ov);
            // A smaller size replaces the current best only if it lowers the overlap by more than
            // 1 mm².
            if (best == null || ov < bestOv - 1) { bestOv = ov; best = new[] { p[0], p[1], rel }; }
            // Stops at the first size whose overlap is at most 15 000 mm², for example 150 × 100.
            if (ov <= 15_000) break;
        }
        // Returns x, y and the size factor; RoomLabel multiplies h by that factor.
        return best;
    }
    private static double[] LabelSpotK(RoomDef r, double h, out double bestOv)
    {
        double o = OX(r.K); int N = r.Xy.Length / 2;
        bestOv = double.MaxValue;
        var xy = new double[r.Xy.Length];
        // The outline is shifted to absolute coordinates by OX(K).
        for (int k = 0; k < N; k++) { xy[2 * k] = r.Xy[2 * k] + o; xy[2 * k + 1] = r.Xy[2 * k + 1]; }
        double x0 = xy.Where((v, i) => i % 2 == 0).Min(), x1 = xy.Where((v, i) => i % 2 == 0).Max();
        double y0 = xy.Where((v, i) => i % 2 == 1).Min(), y1 = xy.Where((v, i) => i % 2 == 1).Max();
        // Vertex average of the outline, not its area centroid. The score pulls candidate
        // positions toward this point.
        double cx = 0, cy = 0; for (int k = 0; k < N; k++) { cx += xy[2 * k]; cy += xy[2 * k + 1]; } cx /= N; cy /= N;

        // nửa bề rộng / nửa chiều cao khối nhãn
        double hw = LabW(r.Name, h) / 2 + 150;
        double hh = 1.6 * h + 100;
        var rects = new List<double[]>();
        var wts = new List<double>();
        foreach (var e in X.Doc.Entities)
        {
            double[] bx = null; double wt = 1;
            string ly = e.Layer?.Name ?? "";
            // Entities on any layer starting with KC- are skipped entirely.
            if (ly.StartsWith("KC-")) continue;  // kết cấu không tính là vật cản của nhãn
            if (ly == "KT-LANCAN")
            {   // lan can: từng đoạn nét, nở 60 mỗi phía
                var segs = new List<Seg>();
                try { HatchBoundary.Collect(e, segs); } catch { }
                foreach (var g in segs)
                {
                    var sb = new[] { Math.Min(g.X0, g.X1) - 60, Math.Min(g.Y0, g.Y1) - 60, Math.Max(g.X0, g.X1) + 60, Math.Max(g.Y0, g.Y1) + 60 };
                    if (sb[2] > x0 && sb[0] < x1 && sb[3] > y0 && sb[1] < y1) { rects.Add(sb); wts.Add(1); }
                }
                continue;
            }
            if (e is Insert ins)
            { bx = KtDoors.InsBox(ins); if (Kx.Has(ins, "KT_OPENING")) wt = 0.15; }  // lỗ mở được đè nhẹ
            else if (ly == "KT-COT") bx = EntBox(e);
            else if (e is TextEntity t && !string.IsNullOrEmpty(t.Value))
            {  // chữ thường, trừ nhãn cửa
                if (Kx.Has(t, "KT_DOOR_LABEL")) continue;
                // Text that is not left / baseline aligned is anchored at its alignment point;
                // otherwise at its insert point.
                bool ali = t.HorizontalAlignment != TextHorizontalAlignment.Left || t.VerticalAlignment != TextVerticalAlignmentType.Baseline;
                var ap = ali ? t.AlignmentPoint : t.InsertPoint;
                // Text width is estimated at 0.62 × height per character.
                double tw = t.Value.Length * 0.62 * t.Height, ang = t.Rotation;
                double ca = Math.Abs(Math.Cos(ang)), sa = Math.Abs(Math.Sin(ang));
                double ax = ap.X, ay = ap.Y;
                // Left-baseline text is moved to its centre: half its width along the rotation and
                // half its height perpendicular to it.
                if (!ali) { ax += tw / 2 * Math.Cos(ang) - t.Height / 2 * Math.Sin(ang); ay += tw / 2 * Math.Sin(ang) + t.Height / 2 * Math.Cos(ang); }
                // Half extents of the rotated box plus 40 padding. At 0° they are tw / 2 + 40 and
                // height / 2 + 40.
                double thw = tw / 2 * ca + t.Height / 2 * sa + 40, thh = tw / 2 * sa + t.Height / 2 * ca + 40;
                bx = new[] { ax - thw, ay - thh, ax + thw, ay + thh };
            }
            else if (e is MText m && Kx.Has(m, "KT_ROOM"))
            { double mw = 8.68 * m.Height; bx = new[] { m.InsertPoint.X, m.InsertPoint.Y - 2.7 * m.Height, m.InsertPoint.X + mw, m.InsertPoint.Y }; }
            // Only obstacles whose box touches the room's bounding box are kept.
            if (bx != null && bx[2] > x0 && bx[0] < x1 && bx[3] > y0 && bx[1] < y1)
            { rects.Add(bx); wts.Add(wt); }
        }
        // thang bộ: hộp bao gộp mọi nét của từng thang
        foreach (var vr in KtStair.All(X.Doc).Where(q => q.Kind == "THANG"))
        {
            double[] bx = null;
            foreach (ulong h2 in vr.Handles)
            {
                if (!X.Doc.TryGetCadObject<CadObject>(h2, out var rc) || !(rc is Entity re) || re.Document == null
                    || re is TextEntity || re is MText || re is Dimension) continue;
                try { var eb = re is Insert bi ? KtDoors.InsBox(bi) : KtKl.EntBox(re) ?? EntBox(re);
                    if (eb == null) continue;
                    bx = bx == null ? eb : new[] { Math.Min(bx[0], eb[0]), Math.Min(bx[1], eb[1]), Math.Max(bx[2], eb[2]), Math.Max(bx[3], eb[3]) };
                } catch { }
            }
            if (bx != null && bx[2] > x0 && bx[0] < x1 && bx[3] > y0 && bx[1] < y1) { rects.Add(bx); wts.Add(1); }
        }
        double[] best = null;
        double bestScore = double.MaxValue;
        // khối nhãn phải nằm trọn trong biên; điểm = diện tích chồng × 100 + bình phương khoảng cách tới tâm
        for (double py = y0 + hh; py <= y1 - hh; py += 50)
            for (double px = x0 + hw; px <= x1 - hw; px += 50)
                if (Inside(xy, px - hw, py - hh) && Inside(xy, px + hw, py - hh) && Inside(xy, px + hw, py + hh) && Inside(xy, px - hw, py + hh))
                {
                    double ov = 0;
                    for (int kk = 0; kk < rects.Count; kk++)
                    {
                        var bx = rects[kk]; double iw = Math.Min(bx[2], px + hw) - Math.Max(bx[0], px - hw), ih = Math.Min(bx[3], py + hh) - Math.Max(bx[1], py - hh);
                        // Overlap is the sum of weighted rectangle intersection areas.
                        if (iw > 0 && ih > 0) ov += iw * ih * wts[kk];
                    }
                    // Score = overlap × 100 + squared distance to the centre. For example, 1 000
                    // mm² of overlap costs as much as being about 316 mm off-centre, since 316² ≈
                    // 100 000.
                    var score = ov * 100 + (px - cx) * (px - cx) + (py - cy) * (py - cy);
                    if (score < bestScore) { bestScore = score; best = new[] { px, py }; bestOv = ov; }
                }
        // When no grid point fits because the room is narrower than the block, y is scanned at x =
        // cx and the block is placed at x0 + hw − 30. The 1 000 000 added to the overlap makes
        // LabelSpot go on to try a smaller size.
        if (best == null)  // phòng hẹp hơn khối nhãn: dò theo chiều dọc qua tâm, đặt sát mép trái
        {
            for (double py = y0 + hh; py <= y1 - hh; py += 50)
            {
                double ov = 0;
                for (int kk = 0; kk < rects.Count; kk++)
                {
                    var bx = rects[kk]; double iw = Math.Min(bx[2], cx + hw) - Math.Max(bx[0], cx - hw), ih = Math.Min(bx[3], py + hh) - Math.Max(bx[1], py - hh);
                    if (iw > 0 && ih > 0) ov += iw * ih * wts[kk];
                }
                double score = ov * 100 + (py - cy) * (py - cy);
                if (score < bestScore) { bestScore = score; best = new[] { x0 + 30 + (hw - 60), py }; bestOv = ov + 1_000_000; }
            }
        }
        // If even the vertical scan found nothing, the vertex average is used and bestOv stays at
        // MaxValue.
        return best ?? new[] { cx, cy };
    }

    private static bool Inside(double[] poly, double x, double y)
    {
        // Even-odd ray test: it toggles for each edge that straddles y with its crossing to the
        // right of x. An edge with yi equal to yj never straddles, so the division never has a
        // zero divisor.
        bool c = false; int n = poly.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        { double xi = poly[2 * i], yi = poly[2 * i + 1], xj = poly[2 * j], yj = poly[2 * j + 1];
          if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) c = !c; }
        return c;
    }

    /// <summary>Đặt nhãn một phòng bằng PHONG: chọn biên tại trung điểm một cạnh chưa dùng chung
    /// với phòng đã ghi nhãn, nhãn vào chỗ trống (xem LabelSpot).</summary>
    private static void RoomLabel(RoomDef r, double h)
    {
        int k = r.K; var xy = r.Xy; int n = xy.Length / 2;
        // The room dialog fields are written before PHONG. Height is drawing units divided by the
        // scale, so 200 / 100 = 2.
        Form("room", "code", r.Code, "name", r.Name, "floor", r.Floor, "level", TName[k].ToUpperInvariant(), "auto", "0",
            "height", F(h / KtDims.Scale(X.Doc)), "prec", "2", "flags", "01100");
        // Default pick: the midpoint of the first edge.
        double px = (xy[0] + xy[2]) / 2, py = (xy[1] + xy[3]) / 2;
        // Takes the midpoint of the first edge that does not lie on any already labelled outline,
        // so PHONG picks this room's own boundary rather than an edge it shares with a labelled
        // neighbour. If every edge is shared, the default stays.
        for (int q = 0; q < n; q++)
        {
            int s = (q + 1) % n;
            double mx = (xy[2 * q] + xy[2 * s]) / 2, my = (xy[2 * q + 1] + xy[2 * s + 1]) / 2;
            if (!DoneRooms.Any(d => OnPoly(d, mx + OX(k), my))) { px = mx; py = my; break; }
        }
        // The room is added after its edge has been chosen, so it cannot block itself.
        DoneRooms.Add(xy.Select((v, i) => i % 2 == 0 ? v + OX(k) : v).ToArray());
        px += OX(k);
        var spot = LabelSpot(r, h);
        // A reduced size is also written back to the dialog height.
        if (spot[2] < 0.999) { h *= spot[2]; Form("room", "height", F(h / KtDims.Scale(X.Doc))); }
        int n0 = X.Doc.Entities.OfType<MText>().Count(m => Kx.Has(m, "KT_ROOM"));
        var trace = new StringBuilder();
        // Label block size: width from LabW and height 2.7 h.
        double lw = LabW(r.Name, h), lh = 2.7 * h;
        // PHONG, the boundary pick, and the label's top-left corner (spot centre minus half the
        // width, plus half the height), followed by an empty token.
        foreach (var tok in new[] { "PHONG", P(px, py), P(spot[0] - lw / 2, spot[1] + lh / 2), "" })
        {
            X.C.Submit(tok);
            // The prompt and message after each token are collected and logged only on failure.
            trace.Append(" [" + tok + " → " + X.C.Prompt + " | " + X.C.Message + "]");
        }
        X.Steps++;
        var msg = X.C.Message ?? "";
        // Success needs the controller idle and exactly one new room MText.
        bool ok = X.C.IsIdle && X.Doc.Entities.OfType<MText>().Count(m => Kx.Has(m, "KT_ROOM")) == n0 + 1;
        if (!ok)
        {
            X.Log.AppendLine("        " + trace);
            X.Bad++;
            if (!X.C.IsIdle) X.C.Escape();
        }
        X.Log.AppendLine((ok ? "  ok   " : "  LỖI  ") + TName[k] + ": PHONG " + r.Code + " " + r.Name + " (nhãn tại " + F(spot[0] - OX(k)) + "," + F(spot[1]) + ") — " + Short(msg));
    }

    /// <summary>Điểm nằm trên một cạnh của đa giác (sai số 1 mm).</summary>
    private static bool OnPoly(double[] r, double x, double y)
    {
        int n = r.Length / 2;
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            double ax = r[2 * i], ay = r[2 * i + 1], bx = r[2 * j], by = r[2 * j + 1];
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            if (len2 < 1e-9) continue;
            // t is the projection of the point onto the edge and must lie between 0 and 1.
            // Zero-length edges are skipped before this division.
            double t = ((x - ax) * dx + (y - ay) * dy) / len2;
            if (t < -1e-9 || t > 1.000000001) continue;
            double ex = ax + t * dx - x, ey = ay + t * dy - y;
            // A squared distance under 1 means the point is within 1 mm of the edge.
            if (ex * ex + ey * ey < 1) return true;
        }
        return false;
    }

    private static void RoomLabels()
    {
        X.Log.AppendLine("— 12. Nhãn phòng (PHONG chọn biên, nhãn vào chỗ trống) + nhãn cửa");
        DoneRooms.Clear();
        // Every layer except the room-boundary layer and 0 is switched off while labels are
        // placed. -LAYER M makes KT-BIEN-PHONG current.
        var others = X.Doc.Layers.Select(l => l.Name).Where(nm => nm != "KT-BIEN-PHONG" && nm != "0").ToList();
        T("tắt tạm các lớp khác khi đặt nhãn phòng", "-LAYER", "M", "KT-BIEN-PHONG", "OFF", string.Join(",", others), "");
        // Label height is 2 × drawing scale. WC and balcony rooms get 90 % of it.
        double h = 2.0 * KtDims.Scale(X.Doc);
        foreach (var r in RoomList) RoomLabel(r, r.Name == "WC" || r.Name.StartsWith("BAN CÔNG") ? 0.9 * h : h);
        // Turns every layer back on and makes 0 current.
        T("bật lại các lớp", "-LAYER", "ON", "*", "S", "0", "");
        T("NCUA K M: nhãn cửa chỉ ghi mã, xếp lại né nhãn phòng / chữ / đồ đạc", "NCUA", "K", "M");
        var labs = X.Doc.Entities.OfType<TextEntity>().Where(t => Kx.Has(t, "KT_DOOR_LABEL")).ToList();
        // Door labels must be codes only, so none of them may contain a space.
        Check(labs.Count > 0 && labs.All(t => !(t.Value ?? "").Contains(" ")),
            "nhãn cửa chỉ mã: " + labs.Count + " nhãn (" + string.Join(", ", labs.Select(t => t.Value).Distinct().OrderBy(v => v)) + ")");
        // Confirms that ON * left no layer switched off.
        var off = X.Doc.Layers.Where(l => !l.IsOn).Select(l => l.Name).ToList();
        Check(off.Count == 0, "các lớp đã bật lại" + (off.Count > 0 ? " — còn tắt: " + string.Join(", ", off) : ""));
    }

    // ============ 13–15. chú thích ============
    private static void Annot()
    {
        X.Log.AppendLine("— 13a. Cốt cao độ, hướng Bắc");
        void Lvl(int k, string label, double x, double y)
        {
            // The level-tag dialog is written again before each KH, because the label text changes
            // every time.
            Form("kh", "kind", "0", "label", label, "height", "2.5", "size", "8", "angle", "0");
            T(TName[k] + ": KH cốt " + label, "KH", Pt(k, x, y), "");
        }
        Lvl(1, "±0.000", 3000, 6600);
        Lvl(1, "-0.150", 900, -800);
        // Storeys 2–6 are tagged with their elevation; TElev[2] = 3.9 becomes "+3.900".
        for (int k = 2; k <= 6; k++) Lvl(k, "+" + TElev[k].ToString("0.000", CI), 3000, 11400);
        // kind 3 with a larger size, placed at the same local point on storey 1 and storey 7.
        Form("kh", "kind", "3", "height", "3.5", "size", "12", "angle", "0");
        T("hướng Bắc trên mặt bằng tầng 1, mái", "KH", Pt(1, -4500, 19500), Pt(7, -4500, 19500), "");
    }

    private static void Finishes()
    {
        X.Log.AppendLine("— 14. Lát sàn (LSAN), trần (TRAN), len chân tường (OPLEN)");
        void Lsan(string mat, string what, List<string> pts)
        {
            // LSAN dialog values: the material number changes per call, while angle, waste and
            // centre stay the same.
            Form("lsan", "mat", mat, "ang", "0", "waste", "5", "center", "1");
            var toks = new List<string> { "LSAN" };
            toks.AddRange(pts); toks.Add("");
            T("LSAN " + what, toks.ToArray());
        }
        // Points inside rooms, in storey-local coordinates. The same lists are reused later for
        // skirting and WC cladding.
        var tile = new List<string> { Pt(1, 2000, 2500), Pt(1, 3000, 11500), Pt(1, 2700, 14000), Pt(1, 5800, 14800), Pt(2, 2000, 2500), Pt(2, 5800, 6900), Pt(2, 3000, 11500), Pt(2, 2700, 14000) };
        for (int k = 3; k <= 5; k++) { tile.Add(Pt(k, 2000, 2500)); tile.Add(Pt(k, 5000, 6900)); tile.Add(Pt(k, 3000, 11500)); }
        tile.Add(Pt(6, 3000, 11500));
        Lsan("12", "gạch 600 × 600: showroom, sảnh, kho, quản lý, văn phòng, họp, khách, bếp, sảnh tầng", tile);
        var wood = new List<string> { Pt(2, 5800, 14800), Pt(3, 5800, 14800), Pt(4, 5800, 14800), Pt(5, 5800, 14800), Pt(3, 2700, 14000), Pt(4, 2700, 14000), Pt(5, 2700, 14000), Pt(6, 3800, 6700) };
        Lsan("36", "sàn gỗ ván 120 × 1200: phòng giám đốc, phòng ngủ, làm việc, phòng thờ", wood);
        var wc = new List<string>();
        for (int k = 1; k <= 5; k++) { wc.Add(Pt(k, 980, 6670)); wc.Add(Pt(k, 930, 16220)); }
        Lsan("8", "gạch 300 × 300 chống trơn: WC", wc);
        var outd = new List<string> { Pt(6, 3000, 2500), Pt(6, 3000, 15000), Pt(1, 2000, 17900) };
        for (int k = 3; k <= 5; k++) outd.Add(Pt(k, 3000, -600));
        Lsan("11", "gạch 400 × 400: ban công, sân thượng, sân phơi, sân sau", outd);
        void Tran(string kind, string what, int k, string level, params double[][] rooms)
        {
            // Ceiling dialog values: kind and level change per call, while drop, step and cove
            // sizes stay fixed.
            Form("tran", "kind", kind, "level", level, "drop", "300", "steph", "200", "covew", "150", "coveh", "100", "height", "2.2");
            var toks = new List<string> { "TRAN" };
            foreach (var r in rooms) toks.Add(Pt(k, r[0], r[1]));
            toks.Add("");
            T(TName[k] + ": TRAN " + what, toks.ToArray());
        }
        Tran("1", "giật cấp: showroom", 1, "3400", new[] { 1500.0, 1000 });
        Tran("0", "phẳng: sảnh, kho, quản lý", 1, "3200", new[] { 3000.0, 11500 }, new[] { 2700.0, 14000 }, new[] { 5800.0, 14800 });
        Tran("2", "thả 600 × 600: WC", 1, "3200", new[] { 500.0, 5500 }, new[] { 500.0, 15700 });
        Tran("2", "thả 600 × 600: văn phòng (trên trần: ống gió)", 2, "2800", new[] { 1500.0, 1000 }, new[] { 5800.0, 6900 });
        Tran("1", "giật cấp: phòng giám đốc", 2, "3000", new[] { 5800.0, 14800 });
        Tran("0", "phẳng: sảnh, kho hồ sơ", 2, "3000", new[] { 3000.0, 11500 }, new[] { 2700.0, 14000 });
        Tran("2", "thả 600 × 600: WC", 2, "3000", new[] { 500.0, 5500 }, new[] { 500.0, 15700 });
        for (int k = 3; k <= 5; k++)
        {
            Tran("1", "giật cấp: khách, phòng ngủ", k, "3000", new[] { 1500.0, 1000 }, new[] { 5800.0, 14800 }, new[] { 2700.0, 14000 });
            Tran("0", "phẳng: bếp + ăn, sảnh tầng", k, "3000", new[] { 5000.0, 6900 }, new[] { 3000.0, 11500 });
            Tran("2", "thả 600 × 600: WC", k, "3000", new[] { 500.0, 5500 }, new[] { 500.0, 15700 });
        }
        Tran("1", "giật cấp: phòng thờ", 6, "3000", new[] { 1000.0, 6000 });
        Tran("0", "phẳng: sảnh tum", 6, "3000", new[] { 3000.0, 11500 });
        Form("oplen", "kind", "0", "material", "GACH 120x600", "height", "120");
        var len = new List<string> { "OPLEN" };
        // Skirting for every tiled and wood-floored room, reusing those pick lists.
        len.AddRange(tile); len.AddRange(wood); len.Add("");
        T("OPLEN len chân tường các phòng", len.ToArray());
        // A second OPLEN with kind 1 and height 3 000 for the WC wall tiling, reusing the WC
        // picks.
        Form("oplen", "kind", "1", "material", "GACH 300x600", "height", "3000");
        var op = new List<string> { "OPLEN" };
        op.AddRange(wc); op.Add("");
        T("OPLEN ốp tường WC gạch 300 × 600 cao 3 000", op.ToArray());
    }

    private static void PlanTitles()
    {
        X.Log.AppendLine("— 15. Tên hình mặt bằng");
        double sc = KtDims.Scale(X.Doc);
        // Indexed by storey; entry 0 is never used because the loop starts at 1.
        string[] sub = { "", " (SHOWROOM)", " (VĂN PHÒNG)", " (CĂN HỘ)", " (CĂN HỘ)", " (CĂN HỘ CHỦ NHÀ)", " (TUM)" };
        T("lớp tên hình hiện hành", "-LAYER", "M", "KT-TENHINH", "");
        for (int k = 1; k <= 6; k++)
        {
            string t = "MẶT BẰNG TẦNG " + k + sub[k];
            T("DT tên hình " + t, "DT", "J", "C", Pt(k, X2, -5900), F(5 * sc), "0", t, "");
            T("DT tỉ lệ dưới tên hình", "DT", "J", "C", Pt(k, X2, -6600), F(2.5 * sc), "0", "TL 1:100", "");
        }
        T("lớp 0 hiện hành", "-LAYER", "S", "0", "");
    }

    private static void ExtraAnnot()
    {
        X.Log.AppendLine("— 15b. Chú thích kiểu BIM: cao độ điểm, nhãn theo tham số, ghi chú mã, chú giải, bảng thống kê tùy biến");
        T("CAODIEM cao độ điểm: sàn ban công, sàn WC tầng 3", "CAODIEM", Pt(3, 6500, -600), Pt(3, 1000, 7600), "");
        // The axis layers are off while the THE and GHICHUKN picks are made.
        Grid(false);
        // Counts the entities for which Kx.Has(…, "LORLEFEN_TAG") holds, before and after THE.
        // Exactly one more is required.
        int n0 = X.Doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_TAG"));
        T("THE nhãn theo tham số: bộ bàn ăn (family) tầng 3 — bấm mép trái mặt bàn", "THE", Pt(3, 2800, 6700), "", Pt(3, 3500, 7950));
        Check(X.Doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_TAG")) == n0 + 1, "THE: thêm 1 nhãn theo tham số");
        // The pick at (W, 3000) lies on storey 3's right outer wall, and the note is placed 2 600
        // further right.
        T("GHICHUKN ghi chú mã: tường bao tầng 3", "GHICHUKN", Pt(3, W, 3000), "A.01.10", Pt(3, 10380, 3000));
        Grid(true);
        // Legends and tables go to zone C with orders 60–64, after every other zone C group.
        InZone("C", 60, "chú giải kiểu tường", (sx, sy) => T("CHUGIAI chú giải kiểu tường", "CHUGIAI", "T", P(sx, sy)));
        InZone("C", 61, "chú giải cửa", (sx, sy) => T("CHUGIAI chú giải cửa", "CHUGIAI", "C", P(sx, sy)));
        InZone("C", 62, "LBTK cửa", (sx, sy) => T("LBTK bảng thống kê tùy biến: cửa", "LBTK", "C", "", P(sx, sy)));
        InZone("C", 63, "LBTK vật liệu tường", (sx, sy) => T("LBTK bảng thống kê tùy biến: vật liệu tường theo lớp", "LBTK", "V", "", P(sx, sy)));
        InZone("C", 64, "LBTK phòng", (sx, sy) => T("LBTK bảng thống kê tùy biến: phòng", "LBTK", "P", "", P(sx, sy)));
    }

    // ============ 16. hồ sơ kiến trúc ============
    private static void Docs()
    {
        X.Log.AppendLine("— 16. Mặt cắt, mặt đứng, phối cảnh, bảng thống kê");
        // Section dialog values shared by both MCAT runs. Later Form calls change only the name
        // and the depth.
        Form("mcat", "dir", "0", "zero", "0", "ground", "-150", "slab", "120", "beam", "450", "beamb", "220", "lintel", "150", "conc", "0", "parapet", "1100", "depth", "6000",
            "axes", "1", "ceil", "1", "ceilh", "3000", "steps", "1", "earth", "1", "pit", "1200", "finish", "2", "finh", "50");
        Form("mcat", "name", "1-1");
        // Section line at x 6 600 from y −4 000 to 19 200, beyond both ends of the 17 200
        // building. The result is drawn at the staging point InZone supplies.
        InZone("B", 10, "mặt cắt 1-1", (sx, sy) => T("MCAT mặt cắt 1-1 dọc nhà qua thang bộ (nhìn trái)", "MCAT", Pt(1, 6600, -4000), Pt(1, 6600, 19200), "T", P(sx, sy)));
        // The depth of 9 000 replaces 6 000 from here on, until RestoreMem runs.
        Form("mcat", "name", "2-2", "depth", "9000");
        // Cross line at y 9 400, starting and ending 600 beyond the side walls (−600 and 8 380 = W
        // + 600).
        InZone("B", 11, "mặt cắt 2-2", (sx, sy) => T("MCAT mặt cắt 2-2 ngang nhà qua thang máy + sảnh (nhìn lên)", "MCAT", Pt(1, -600, 9400), Pt(1, 8380, 9400), "L", P(sx, sy)));
        Form("mdung", "zero", "0", "ground", "-150", "slab", "120", "parapet", "1100", "depth", "22000", "axes", "1");
        Form("mdung", "name", "MẶT ĐỨNG CHÍNH");
        InZone("B", 12, "mặt đứng chính", (sx, sy) => T("MDUNG mặt đứng chính (vách kính tầng 1–2, ban công tầng 3–5)", "MDUNG", Pt(1, -1500, -4500), Pt(1, 9280, -4500), "L", P(sx, sy)));
        Form("mdung", "name", "MẶT ĐỨNG SAU");
        // The rear line at y 20 200 is given right to left with option X; the front line at −4 500
        // runs left to right with L.
        InZone("B", 13, "mặt đứng sau", (sx, sy) => T("MDUNG mặt đứng sau (ô văng che nắng)", "MDUNG", Pt(1, 9280, 20200), Pt(1, -1500, 20200), "X", P(sx, sy)));
        InZone("B", 14, "phối cảnh", (sx, sy) => T("PHOICANH phối cảnh 3D", "PHOICANH", P(sx, sy)));
        InZone("C", 40, "thống kê cửa", (sx, sy) => T("TKCUA thống kê cửa theo mã", "TKCUA", "T", P(sx, sy), ""));
        InZone("C", 41, "bảng diện tích", (sx, sy) => T("BDT bảng diện tích phòng", "BDT", "T", P(sx, sy), ""));
    }

    private static void ArchDetails()
    {
        X.Log.AppendLine("— 16b. Chi tiết thang, WC, thuyết minh, bảng hoàn thiện / lát sàn / nội thất / cửa");
        // Titles keyed by the detail name passed to Tct.
        var tctTitle = new Dictionary<string, string> { ["1"] = "CẦU THANG + THANG MÁY TẦNG 1", ["2"] = "CẦU THANG + THANG MÁY TẦNG ĐIỂN HÌNH" };
        void Tct(string name, int k, double at)
        {
            Form("tct", "name", name, "title", tctTitle[name], "scale", "50");
            // Zone C order 10 + k: 11 for storey 1 and 13 for storey 3.
            InZone("C", 10 + k, "chi tiết thang " + name, (sx, sy) =>
                T("TCT chi tiết " + name + " (" + TName[k] + ")", "TCT", Pt(k, -300, 8100), Pt(k, 8080, 12900), Pt(k, 8980, 13800), P(sx, sy)));
        }
        Tct("1", 1, -10_000);
        Tct("2", 3, 6_000);
        void Ctwc(string name, int k, double x, double y, double at, string storey)
        {
            Form("ctwc", "name", name, "scale", "25", "margin", "400", "slope", "i=2%", "level", "-50", "sections", "1", "dir1", "0", "dir2", "0",
                "storey", storey, "slab", "120", "conc", "0", "tileh", "0", "ceilh", "2700");
            // Order 20 for WC1 and 21 for any other name.
            InZone("C", name == "WC1" ? 20 : 21, "chi tiết " + name, (sx, sy) =>
                T("CTWC chi tiết " + name + " (" + TName[k] + ")", "CTWC", Pt(k, x, y), "", P(sx, sy), "", "", "", ""));
        }
        // The pick points are the same WC points that BTWC and LSAN use on storey 3.
        Ctwc("WC1", 3, 980, 6670, 36_000, "3600");
        Ctwc("WC2", 3, 930, 16220, 98_000, "3600");
        InZone("C", 30, "thuyết minh", (sx, sy) => Notes(sx, sy));
        InZone("C", 42, "bảng hoàn thiện", (sx, sy) => T("BHT bảng hoàn thiện phòng", "BHT", P(sx, sy), ""));
        InZone("C", 43, "bảng lát sàn", (sx, sy) => T("BSAN bảng thống kê lát sàn", "BSAN", P(sx, sy), ""));
        InZone("C", 44, "thống kê nội thất", (sx, sy) => T("TKNT thống kê nội thất", "TKNT", P(sx, sy), ""));
        InZone("C", 45, "bảng cửa theo tầng", (sx, sy) => T("BCUA bảng cửa theo tầng", "BCUA", "T", P(sx, sy), ""));
    }

    private static void PerspDocs()
    {
        X.Log.AppendLine("— 16c. Phối cảnh mặt bằng tầng 1, 2, 3 + mặt cắt 1-1, 2-2 (ảnh từ mô hình 3D, cắt như hộp cắt Revit)");
        // Pc numbers its groups in call order, giving zone B orders 21 … 25, and appends the
        // staging point as the last token.
        int n = 0;
        void Pc(string title, params string[] toks)
        {
            n++;
            InZone("B", 20 + n, title, (sx, sy) =>
            {
                var d = new List<string>(toks) { P(sx, sy) };
                T(title, d.ToArray());
            });
        }
        Pc("PCMB phối cảnh mặt bằng tầng 1 (cắt +1,4 m)", "PCMB", "2", "1400");
        Pc("PCMB phối cảnh mặt bằng tầng 2 (cắt +1,4 m)", "PCMB", "3", "1400");
        Pc("PCMB phối cảnh mặt bằng tầng 3 (cắt +1,4 m)", "PCMB", "4", "1400");
        Pc("PCMC phối cảnh mặt cắt 1-1", "PCMC", "1");
        Pc("PCMC phối cảnh mặt cắt 2-2", "PCMC", "2");
        // Captions found through Kx.Has(…, "DALMERIX_PHOICANH") are only logged, not checked.
        var cap = X.Doc.Entities.OfType<MText>().Where(t => Kx.Has(t, "DALMERIX_PHOICANH")).Select(t => t.Value).ToList();
        X.Log.AppendLine("  phối cảnh: " + string.Join(" | ", cap));
    }

    private static void Notes(double x, double y)
    {
        double sc = KtDims.Scale(X.Doc);
        string[] lines =
        {
            "1. Kích thước ghi bằng mm, cao độ bằng m. Cốt ±0.000 là mặt sàn hoàn thiện tầng 1; sân trước -0.150 (dốc dắt xe).",
            "2. Tầng 1 showroom, tầng 2 văn phòng: mặt tiền vách kính mặt dựng khung nhôm, kính hộp an toàn; tầng 2 hàng ô dưới bịt tấm đặc. Mái kính nghiêng 15° trên lối vào.",
            "3. Tầng 3, 4: căn hộ 2 phòng ngủ; tầng 5: căn hộ chủ nhà; ban công lan can kính cao 1 100. Tum: phòng thờ, sân thượng, sân phơi.",
            "4. Tường bao, tường trục, hố thang máy xây gạch đặc VXM M75 dày 220; tường ngăn dày 110; sơn ngoài trời màu trắng, tum sơn xám đậm. Ô văng BTCT 600 trên cửa sổ mặt sau.",
            "5. Sàn: gạch 600 x 600 (showroom, văn phòng, khách, bếp); sàn gỗ (phòng ngủ, giám đốc, phòng thờ); WC gạch 300 x 300 chống trơn, hạ 50, dốc 2% về phễu.",
            "6. Điều hòa văn phòng tầng 2 bằng ống gió trên trần thả (miệng gió cấp 600 x 600); các tầng khác máy treo tường. Thang máy 350 kg, 6 điểm dừng.",
            "7. Kết cấu khung BTCT, móng cọc ép 250 x 250 dài 18 m; đã kiểm tra tải gió TCVN 2737:2023 và động đất TCVN 9386:2012 (PTKC). Đối chiếu hồ sơ kết cấu, điện nước.",
            "8. Nhà kho cũ ở sân sau thuộc giai đoạn hiện trạng — phá dỡ trước khi thi công.",
        };
        T("lớp tên hình", "-LAYER", "M", "KT-TENHINH", "");
        // Title centred 12 000 to the right of the text origin and 1 500 above it.
        T("DT tiêu đề thuyết minh", "DT", "J", "C", P(x + 12000, y + 1500), F(5 * sc), "0", "THUYẾT MINH THIẾT KẾ KIẾN TRÚC", "");
        T("lớp ghi chú", "-LAYER", "M", "KT-GHICHU", "");
        // MT with height 2.5 × scale and a box 24 000 × 18 000 hanging from (x, y). Each note line
        // is one token, and "" ends the text.
        var mt = new List<string> { "MT", "H", F(2.5 * sc), P(x, y), P(x + 24000, y - 18000) };
        mt.AddRange(lines); mt.Add("");
        T("MTEXT thuyết minh 8 mục", mt.ToArray());
        // Frame reaching 600 beyond the text width on each side, 3 000 above the origin and 6 400
        // below it.
        T("khung thuyết minh", "PL", P(x - 600, y + 3000), P(x + 24600, y + 3000), P(x + 24600, y - 6400), P(x - 600, y - 6400), "C");
        T("lớp 0", "-LAYER", "S", "0", "");
    }

    // ============ bố cục khu ============
    /// <summary>Dựng một nhóm ở chỗ tạm riêng (xa mặt bằng); ArrangeZones dời về khu sau.</summary>
    private static void InZone(string zone, int order, string name, Action<double, double> make)
    {
        // The staging point depends on how many groups already exist; the fifth group (count 4)
        // gets x 4 600 000. make runs at once, so everything it draws stays around that point
        // until ArrangeZones moves it.
        double sx = StageX0 + Groups.Count * StagePitch, sy = StageY;
        Groups.Add(new Grp { Zone = zone, Order = order, Name = name, Sx = sx, Sy = sy });
        make(sx, sy);
    }

    private static Dictionary<Entity, double[]> SceneBoxes()
    {
        // Keyed by object identity, so distinct entities never merge into one box.
        var map = new Dictionary<Entity, double[]>(ReferenceEqualityComparer.Instance);
        foreach (var p in X.Ed.ModelCs.Scene.Items)
        {
            // Skips primitives without an owning entity and empty boxes, where Bx0 > Bx1.
            if (!(p.Owner is Entity e) || p.Bx0 > p.Bx1) continue;
            // Unions the boxes of all primitives that one entity produced.
            if (!map.TryGetValue(e, out var b)) map[e] = new[] { p.Bx0, p.By0, p.Bx1, p.By1 };
            else { b[0] = Math.Min(b[0], p.Bx0); b[1] = Math.Min(b[1], p.By0); b[2] = Math.Max(b[2], p.Bx1); b[3] = Math.Max(b[3], p.By1); }
        }
        return map;
    }

    private static bool OnPlans(double[] b)
    {
        double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
        // The centre must lie within the storey row: x from −7 000 to OX(7) + 15 000 = 225 000,
        // and y from −9 000 to 23 000.
        return cx > OX(0) - 7_000 && cx < OX(TName.Length - 1) + 15_000 && cy > -9_000 && cy < 23_000;
    }

    private static void ZoneTitle(string text, double x, double y)
    {
        double sc = KtDims.Scale(X.Doc);
        // Makes LORLEFEN-KHU current, sets its colour to 30 and marks it not to plot.
        T("lớp tên khu (không in)", "-LAYER", "M", "LORLEFEN-KHU", "C", "30", "LORLEFEN-KHU", "P", "N", "LORLEFEN-KHU", "");
        // Zone titles are 8 × scale high.
        T("DT tên khu " + text, "DT", P(x, y), F(8 * sc), "0", text, "");
        T("lớp 0", "-LAYER", "S", "0", "");
    }

    private static void ArrangeZones()
    {
        X.Log.AppendLine("— 16d. Xếp bố cục Model theo khu (dưới hàng mặt bằng)");
        var boxes = SceneBoxes();
        // The top of the documentation area is the lowest bottom of anything on the plan row,
        // never higher than −9 000, then moved 12 000 further down.
        double top = -9_000;
        foreach (var p in X.Ed.ModelCs.Scene.Items)
            if (p.Owner is Entity && !(p.Bx0 > p.Bx1) && OnPlans(new[] { p.Bx0, p.By0, p.Bx1, p.By1 })) top = Math.Min(top, p.By0);
        top -= 12_000;
        double sc = KtDims.Scale(X.Doc);
        foreach (var z in Zones)
        {
            // Groups of this zone sorted by Order. A zone without groups gets no title and no box,
            // and the final check then fails.
            var grps = Groups.Where(g => g.Zone == z[0]).OrderBy(g => g.Order).ToList();
            if (grps.Count == 0) continue;
            // The first row starts 5 000 below the zone title, which itself sits 8 × scale below
            // top.
            double rowY = top - 8 * sc - 5_000, curX = ZoneX0, rowH = 0, minY = rowY, maxX = ZoneX0;
            foreach (var g in grps)
            {
                var ents = new List<Entity>();
                double[] ext = null;
                foreach (var kv in boxes)
                {
                    var b = kv.Value;
                    double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
                    // Takes entities whose centre lies from −100 000 to +300 000 in x and from −2
                    // 000 000 to +200 000 in y around the staging point. With a 400 000 pitch,
                    // neighbouring windows meet only at a shared edge.
                    if (cx < g.Sx - 100_000 || cx > g.Sx + 300_000 || cy < g.Sy - 2_000_000 || cy > g.Sy + 200_000) continue;
                    ents.Add(kv.Key);
                    if (ext == null) ext = (double[])b.Clone();
                    else { ext[0] = Math.Min(ext[0], b[0]); ext[1] = Math.Min(ext[1], b[1]); ext[2] = Math.Max(ext[2], b[2]); ext[3] = Math.Max(ext[3], b[3]); }
                }
                // An empty staging area is logged and skipped, and no space is reserved for it.
                if (ext == null) { X.Log.AppendLine("  khu " + z[0] + ": " + g.Name + " — ô tạm trống"); continue; }
                double w = ext[2] - ext[0], h = ext[3] - ext[1];
                // Starts a new row when the group would pass ZoneX0 + ZoneW = 233 500, unless it
                // is the first in its row, so an oversized group is still placed. The new row
                // starts 12 000 below the tallest group of the previous row.
                if (curX > ZoneX0 && curX + w > ZoneX0 + ZoneW) { rowY -= rowH + 12_000; curX = ZoneX0; rowH = 0; }
                // The group moves so that its box's top-left corner sits at (curX, rowY). Moves
                // smaller than 1 mm are skipped.
                double dx = curX - ext[0], dy = rowY - ext[3];
                if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1) X.Ed.Move(ents, dx, dy);
                X.Log.AppendLine("  khu " + z[0] + ": " + g.Name + " → " + F(curX) + "," + F(rowY) + " (" + F(w) + " × " + F(h) + ", " + ents.Count + " đối tượng)");
                // The next group starts ZoneGap = 6 000 to the right of this one.
                curX += w + ZoneGap;
                maxX = Math.Max(maxX, curX);
                rowH = Math.Max(rowH, h);
                minY = Math.Min(minY, rowY - h);
            }
            ZoneTitle(z[1], ZoneX0, top - 8 * sc);
            // The zone extent is recorded as x from ZoneX0 to maxX and y from minY to top. The
            // next zone starts 20 000 below the lowest group.
            ZoneBox[z[0]] = new[] { ZoneX0, minY, maxX, top };
            top = minY - 20_000;
        }
        // phần còn ở chỗ tạm (khối 3D của PHOICANH) → cạnh phải hàng mặt bằng
        boxes = SceneBoxes();
        var solid = new List<Entity>();
        double[] sb = null;
        foreach (var kv in boxes)
        {
            var b = kv.Value;
            // Anything still centred at x ≥ 2 800 000 is left over in the staging area, which
            // starts at 3 000 000.
            if ((b[0] + b[2]) / 2 < 2_800_000) continue;
            solid.Add(kv.Key);
            if (sb == null) sb = (double[])b.Clone();
            else { sb[0] = Math.Min(sb[0], b[0]); sb[1] = Math.Min(sb[1], b[1]); sb[2] = Math.Max(sb[2], b[2]); sb[3] = Math.Max(sb[3], b[3]); }
        }
        if (sb != null)
        {
            // Leftovers move as one block, with their top-left at (OX(7) + 25 000, 22 500) = (235
            // 000, 22 500), to the right of the last storey.
            double ax = OX(TName.Length - 1) + 25_000, ay = 22_500;
            X.Ed.Move(solid, ax - sb[0], ay - sb[3]);
            X.Log.AppendLine("  mô hình 3D khối đặc (" + solid.Count + " đối tượng) → cạnh phải hàng mặt bằng " + F(ax) + "," + F(ay));
            ZoneTitle("MÔ HÌNH 3D KHỐI ĐẶC (PHOICANH) — xem bằng 3DORBIT", ax, ay + 3_000);
        }
        // Passes only when every zone in Zones got a box.
        Check(ZoneBox.Count == Zones.Length, "bố cục Model: " + string.Join(", ", ZoneBox.Select(kv => kv.Key + " " + F((kv.Value[2] - kv.Value[0]) / 1000) + " × " + F((kv.Value[3] - kv.Value[1]) / 1000) + " m")));
    }

    private static void TitleDn()
    {
        KtDims.Scale(X.Doc);
        double x = double.MaxValue, y = double.MinValue;
        var boxes = SceneBoxes();
        // Lowest bottom of all arranged zones, or −9 000 when there are none.
        double below = ZoneBox.Count > 0 ? ZoneBox.Values.Min(b => b[1]) : -9_000;
        foreach (var kv in boxes)
            if (Kx.Has(kv.Key, "VNM_DN") && kv.Value[3] < below) { x = Math.Min(x, kv.Value[0]); y = Math.Max(y, kv.Value[3]); }
        // The title goes 4 000 above that point, and only when such entities exist.
        if (x < double.MaxValue) ZoneTitle("E. ĐIỆN NƯỚC — MẶT BẰNG TỪNG HỆ, SƠ ĐỒ, THỐNG KÊ", x, y + 4_000);
        // The plan-row title is placed left of storey 0 at y 25 500, above the 22 500 top of the
        // storey regions.
        ZoneTitle("A. MẶT BẰNG CÁC TẦNG — kiến trúc + kết cấu chung một mô hình (thanh trạng thái ▸ Bộ môn: xem riêng từng bộ môn)", OX(0) - 6_500, 25_500);
    }

    /// <summary>Kiểm các khung lọc bộ môn: lớp nào ẩn / hiện, và tờ in không đổi theo khung Mô hình.</summary>
    private static void DisciplineCheck(List<PlotPage> pages)
    {
        var cs = X.Ed.ModelCs;
        var names = cs.LayerNames;
        // Hid reads the scene's per-layer hidden flags by the layer's index in LayerNames, and
        // HidDoc reads the document-level flags. Unknown layers and short arrays read as not
        // hidden.
        bool Hid(string n) { int t = names.IndexOf(n); return t >= 0 && cs.Scene.LayerHidden != null && t < cs.Scene.LayerHidden.Length && cs.Scene.LayerHidden[t]; }
        bool HidDoc(string n) { int t = names.IndexOf(n); return t >= 0 && cs.Scene.LayerHiddenDoc != null && t < cs.Scene.LayerHiddenDoc.Length && cs.Scene.LayerHiddenDoc[t]; }
        const string kc = "KC-MATBANG";
        // Page KC-02 if present, otherwise the first page whose name starts with KC-0; the result
        // may be null.
        var page = pages.FirstOrDefault(p => p.Name == "KC-02") ?? pages.FirstOrDefault(p => p.Name.StartsWith("KC-0", StringComparison.Ordinal));
        string pngAll = Path.Combine(X.Dir, "td_bomon_tatca.png");
        string pngKt = Path.Combine(X.Dir, "td_bomon_kientruc.png");
        DisciplineView.Apply(X.Ed, 0);
        // View 0 must hide the force layer and show the structural plan and furniture. The KC page
        // is then plotted to PNG.
        bool okAll = Hid("KC-NOILUC") && !Hid(kc) && !Hid("KT-NOITHAT");
        if (page != null) Plot.Png(cs, page, new PlotOpts { Mono = true }, pngAll, 40);
        DisciplineView.Apply(X.Ed, 1);
        // View 1 must hide the structural and electrical layers and show the walls, while the
        // document-level flag for the structural plan stays clear. Filtering the model view must
        // not change the document layers.
        bool okKt = Hid("KC-NOILUC") && Hid(kc) && !Hid("KT-TUONG") && Hid("DN-D-DAY") && !HidDoc(kc);
        if (!okKt)
            X.Log.AppendLine("    (Kiến trúc: KC-NOILUC " + Hid("KC-NOILUC") + ", " + kc + " " + Hid(kc) + ", KT-TUONG " + Hid("KT-TUONG") + ", DN-D-DAY " + Hid("DN-D-DAY")
                + ", gốc " + kc + " " + HidDoc(kc) + "; lớp chỉ kết cấu: " + string.Join(", ", names.Where(n => Hid(n) && n.StartsWith("KC", StringComparison.OrdinalIgnoreCase)).Take(20)) + ")");
        if (page != null) Plot.Png(cs, page, new PlotOpts { Mono = true }, pngKt, 40);
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("NOILUC"));
        // The view found for NOILUC must show the force layer, hide the reinforcement check and
        // furniture, and leave the document furniture flag clear. The KC view must then hide the
        // force layer again.
        bool okKc = !Hid("KC-NOILUC") && Hid("KC-KIEMTHEP") && !Hid(kc) && Hid("KT-NOITHAT") && !Hid("KT-TUONG") && !HidDoc("KT-NOITHAT");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("KC"));
        okKc &= Hid("KC-NOILUC") && !Hid(kc);

        bool subOk = true;
        var why = new List<string>();
        // Sub clears subOk and records the view key with its expectation text whenever a check
        // fails.
        void Sub(string m, bool ok, string w) { if (!ok) { subOk = false; why.Add(m + ": " + w); } }
        // Each remaining view is looked up by its key and checked against its expected pattern of
        // hidden and shown layers.
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("KT"));
        Sub("KT", Hid("KT-SAN") && Hid("KT-TRAN") && !Hid("KT-NOITHAT") && Hid(kc), "KT-SAN / KT-TRAN ẩn, đồ đạc hiện");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("CUA"));
        Sub("CUA", Hid("KT-NOITHAT") && Hid("KT-SAN") && Hid("KT-TRAN") && !Hid("KT-TUONG"), "đồ đạc / sàn / trần ẩn");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("XAY"));
        Sub("XAY", Hid("KT-NOITHAT") && Hid("KT-SAN") && Hid("KT-TRAN") && !Hid("KT-TUONG") && !Hid("KT-DIM"), "chỉ tường + kích thước");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("TRAN"));
        Sub("TRAN", !Hid("KT-TRAN") && Hid("KT-SAN") && Hid("KT-NOITHAT"), "trần hiện, sàn / đồ đạc ẩn");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("SAN"));
        Sub("SAN", !Hid("KT-SAN") && Hid("KT-TRAN") && Hid("KT-NOITHAT"), "sàn hiện, trần / đồ đạc ẩn");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("DIEN"));
        Sub("DIEN", !Hid("DN-D-DAY") && Hid("DN-N-LANH") && Hid("DN-N-XI") && Hid("DN-DH-ONG") && !Hid("DN-NEN") && Hid(kc), "chỉ điện");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("CAP"));
        Sub("CAP", Hid("DN-D-DAY") && !Hid("DN-N-LANH") && Hid("DN-N-XI"), "chỉ cấp nước");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("THOAT"));
        Sub("THOAT", Hid("DN-D-DAY") && Hid("DN-N-LANH") && !Hid("DN-N-XI") && !Hid("DN-N-MUA"), "chỉ thoát nước");
        DisciplineView.Apply(X.Ed, DisciplineView.IndexOf("DH"));
        Sub("DH", Hid("DN-D-DAY") && Hid("DN-N-LANH") && !Hid("DN-DH-ONG") && !Hid("DH-ONGGIO"), "chỉ điều hòa");
        Check(subOk, "BỘ MÔN khung con (kiến trúc cửa / xây / trần / lát sàn; điện / cấp / thoát / điều hòa): " + (subOk ? "đạt" : string.Join("; ", why)));
        // View 0 is restored so later steps see every discipline.
        DisciplineView.Apply(X.Ed, 0);

        // The page is plotted once under view 0 and once under view 1, and the two images must
        // match in size and in every pixel. With no page the comparison counts as passed; a
        // missing file counts as different.
        bool same = page == null;
        if (page != null && File.Exists(pngAll) && File.Exists(pngKt))
        {
            using var a = SKBitmap.Decode(pngAll);
            using var b = SKBitmap.Decode(pngKt);
            same = a != null && b != null && a.Width == b.Width && a.Height == b.Height;
            if (same)
            {
                var pa = a.Pixels; var pb = b.Pixels;
                for (int s = 0; s < pa.Length && same; s++) if (pa[s] != pb[s]) same = false;
            }
        }
        Check(okAll & okKt & okKc & same, "BỘ MÔN khung Mô hình: Tất cả ẩn phân tích " + okAll + ", Kiến trúc ẩn " + kc + " / phân tích / điện nước " + okKt
            + ", Kết cấu ▸ Nội lực ẩn nội thất KT, hiện nội lực, ẩn kiểm thép " + okKc + "; tờ " + (page != null ? page.Name : "—") + " in giống hệt khi khung Mô hình lọc Kiến trúc " + same);
    }

    // ============ 17. hồ sơ kết cấu ============
    /// <summary>Hộp bao các đối tượng mới (không có trong tập handle trước đó).</summary>
    private static double[] NewExt(HashSet<ulong> before)
    {
        // The bounds start inverted so any real box replaces them; x0 > x1 at the end means no new
        // entity had a box.
        double x0 = 1e300, y0 = 1e300, x1 = -1e300, y1 = -1e300;
        foreach (var e in X.Doc.Entities)
        {
            if (before.Contains(e.Handle)) continue;
            var b = EntBox(e);
            // Fallbacks when boundary segments are empty: text is estimated at 0.7 × height per
            // character and reaches 1.2 h above its insert point; MText gets 20 h × 3 h below its
            // insert point; inserts use KtDoors.InsBox.
            if (b == null && e is TextEntity t)
                b = new[] { t.InsertPoint.X, t.InsertPoint.Y - t.Height, t.InsertPoint.X + (t.Value ?? "").Length * 0.7 * t.Height, t.InsertPoint.Y + 1.2 * t.Height };
            if (b == null && e is MText m)
                b = new[] { m.InsertPoint.X, m.InsertPoint.Y - 3 * m.Height, m.InsertPoint.X + 20 * m.Height, m.InsertPoint.Y };
            if (b == null && e is Insert ins) b = KtDoors.InsBox(ins);
            if (b == null) continue;
            x0 = Math.Min(x0, b[0]); y0 = Math.Min(y0, b[1]); x1 = Math.Max(x1, b[2]); y1 = Math.Max(y1, b[3]);
        }
        return x0 > x1 ? null : new[] { x0, y0, x1, y1 };
    }

    /// <summary>Chạy lệnh với "@" thay bằng điểm (x, y); ghi khung các đối tượng mới.</summary>
    private static double[] Draw(string title, double x, double y, params string[] toks)
    {
        // Handles present before the command, so the extent covers only what the command adds.
        var before = new HashSet<ulong>(X.Doc.Entities.Select(e => e.Handle));
        var list = new List<string>();
        // Every "@" token is replaced by the point. Draw(t, 100, 200, "CTMN", "*", "@") sends
        // CTMN, *, and "100,200".
        foreach (var t in toks) list.Add(t == "@" ? P(x, y) : t);
        T(title, list.ToArray());
        var ext = NewExt(before);
        X.Log.AppendLine("        khung: " + (ext == null ? "không có đối tượng mới" : F(ext[0]) + "," + F(ext[1]) + " → " + F(ext[2]) + "," + F(ext[3])));
        return ext;
    }

    private static void StructDocs()
    {
        X.Log.AppendLine("— 17. Hồ sơ kết cấu: chi tiết đài cọc, cọc, giằng, dầm, cột, sàn, thang; thống kê thép");
        int order = 10;
        // Six zone D groups with orders 10 … 15: three detail commands given "*", then three
        // tables given "T". InZone runs each lambda at once, while d still holds the current
        // entry.
        foreach (var d in new[] { new[] { "CTMN chi tiết mọi móng + giằng + cọc", "CTMN" }, new[] { "CTDN chi tiết mọi dầm", "CTDN" }, new[] { "CTNT chi tiết mọi cấu kiện thân (cột, sàn, thang)", "CTNT" } })
            InZone("D", order++, d[0], (sx, sy) => Draw(d[0], sx, sy, d[1], "*", "@"));
        foreach (var d in new[] { new[] { "TKM thống kê thép móng", "TKM" }, new[] { "TKD thống kê thép dầm", "TKD" }, new[] { "TKTH thống kê thép phần thân", "TKTH" } })
            InZone("D", order++, d[0], (sx, sy) => Draw(d[0], sx, sy, d[1], "T", "@"));
    }

    // ============ 18. điện nước ============
    private static void MepWorks()
    {
        X.Log.AppendLine("— 18. Điện, nước: bố trí điện + đi dây, cấp nước, thoát nước, sơ đồ nguyên lý, thống kê vật tư, chú thích, thuyết minh");
        T("DNBT bố trí điện tự động mọi tầng (đèn, công tắc, ổ cắm, điều hòa, bình nóng lạnh, tủ điện, đi dây)", "DNBT", "TatCa");
        T("DNCN cấp nước (bồn mái → ống đứng → thiết bị)", "DNCN");
        T("DNTN thoát nước (thoát xí, thoát rửa, thông hơi, thoát mưa)", "DNTN");
        T("DNSD sơ đồ nguyên lý điện + bảng phụ tải", "DNSD", "");
        T("DNSN sơ đồ nguyên lý cấp thoát nước", "DNSN", "");
        T("DNTK thống kê vật tư điện nước", "DNTK", "");
        T("DNCT chú thích ký hiệu điện nước", "DNCT", "");
        T("DNTM thuyết minh tính toán điện nước", "DNTM", "");
        var tg = DnCad.Tagged(new DnCtx(X.Ed));
        // The check needs more than 50 tagged items whose first tag is DEV and at least one whose
        // first tag is ONG. The counts per tag are logged.
        Check(tg.Count(t => t.Item2.Length > 1 && t.Item2[0] == "DEV") > 50 && tg.Any(t => t.Item2.Length > 1 && t.Item2[0] == "ONG"),
            "điện nước: " + string.Join(", ", tg.GroupBy(t => t.Item2[0]).Select(g => g.Key + " " + g.Count())));
    }

    private static void Ducts()
    {
        X.Log.AppendLine("— 18b. Điều hòa ống gió văn phòng tầng 2: ống chính + nhánh, miệng gió cấp, tính lưu lượng / chọn cỡ / tổn thất áp / phụ kiện");
        // Main duct on storey 2 along y 4 200, from x 600 to 7 200.
        T("Tầng 2: ONGGIO ống chính dọc văn phòng 500 × 250, tâm +2 975", "ONGGIO", Pt(2, 600, 4200), Pt(2, 7200, 4200), "", "C", "500", "250", "2975", "C");
        // Branch leaving the main duct at x 5 800 and running to y 6 900.
        T("Tầng 2: ONGGIO nhánh vào phòng họp 300 × 250", "ONGGIO", Pt(2, 5800, 4200), Pt(2, 5800, 6900), "", "C", "300", "250", "2975", "C");
        // Five diffusers: four on the main line and one at the end of the branch.
        foreach (var c in new[] { new[] { 1300.0, 4200 }, new[] { 2700.0, 4200 }, new[] { 4900.0, 4200 }, new[] { 6900.0, 4200 }, new[] { 5800.0, 6900 } })
            T("Tầng 2: MIENGGIO miệng gió cấp 450 m³/h 600 × 600 tại " + F(c[0]) + "," + F(c[1]), "MIENGGIO", "C", "450", "C", "600", "600", "2800", Pt(2, c[0], c[1]), "");
        // TINHGIO runs after every duct and diffuser exists.
        T("TINHGIO tính lưu lượng, chọn cỡ ma sát đều, chia ống, nhãn, tổn thất áp", "TINHGIO", "");
    }

    // ============ 19. năng lượng, video, xuất ============
    private static void Showcase()
    {
        X.Log.AppendLine("— 19. Kiểm tra năng lượng QCVN 09, video đi quanh, kiểm va chạm, xuất IFC4 / glTF / ETABS, sửa đổi");
        T("NANGLUONG kiểm tra vỏ bao che QCVN 09:2017 (Bắc = lên trên bản vẽ, kính Low-E SHGC 0,40, mái thêm xốp cách nhiệt 50; che nắng ô văng / ban công tính tự động)",
            "NANGLUONG", "90", "0.4", "CACHNHIET:50|GACHLANEM:40|VUA:30|BTCT:120*|VUA:15", "B");
        // Result read from ScriptCmds.LastEnergy, which the NANGLUONG run just set.
        var en = ScriptCmds.LastEnergy;
        var south = en?.Groups.FirstOrDefault(g => g.Cls == 'N');
        // Needs no error, at least three groups, exactly two glazing items flagged Curtain, and a
        // group with Cls 'N' whose WWR is above 30 %. SHGC and roof checks must also pass.
        bool okE = en != null && en.Error == null && en.Groups.Count >= 3 && en.Wins.Count(w => w.Curtain) == 2 && south != null && south.Wwr > 30 && en.ShgcOk && en.RoofOk;
        string msgE = en == null ? "không có kết quả" : en.Error ?? (en.Groups.Count + " hướng, " + en.Wins.Count + " phần xuyên sáng (" + en.Wins.Count(w => w.Curtain) + " vách kính mặt dựng), "
            + en.Shaded + " có che nắng, WWR hướng Nam " + (south != null ? south.Wwr.ToString("0.0", CI) : "-") + " % / chung " + en.WwrAll.ToString("0.0", CI)
            + " %, SHGC " + (en.ShgcOk ? "đạt" : "không đạt") + ", mái " + (en.RoofOk ? "đạt" : "không đạt"));
        Check(okE, "NANGLUONG: " + msgE);

        // The video path is handed to DIQUANH through a static hook, which is cleared in finally
        // even if T throws.
        ScriptCmds.WalkPathHook = Path.Combine(X.Dir, Base + "_diquanh.avi");
        try
        {
            T("DIQUANH video đi quanh: từ vỉa hè tiến vào mặt tiền rồi vòng hông nhà (cao mắt 1 600, 2 m/s, 854 × 480)",
                "DIQUANH", "V", Pt(1, X2, -9000), Pt(1, X2, -3500), Pt(1, 10780, -3500), Pt(1, 10780, 9000), "", "1600", "2", "S");
        }
        finally { ScriptCmds.WalkPathHook = null; }
        var walk = ScriptCmds.LastWalk;
        // Needs a result with no error and a video file that exists on disk.
        Check(walk != null && walk.Error == null && File.Exists(walk.File), "DIQUANH: " + (walk == null ? "không có kết quả"
            : walk.Error ?? Path.GetFileName(walk.File) + " " + walk.Frames + " khung, " + walk.Length.ToString("0.0", CI) + " m — lộ trình lưu trong dự án cho PHATDIQUANH"));

        T("VACHAM kiểm va chạm ống / thiết bị × dầm / cột", "VACHAM", "T");
        string ifc = Path.Combine(X.Dir, Base + ".ifc");
        string glb = Path.Combine(X.Dir, Base + "_3D.glb");
        string e2k = Path.Combine(X.Dir, Base + ".e2k");
        // Old export files are deleted first, so the existence check below reflects this run.
        // Delete errors are ignored.
        foreach (var f in new[] { ifc, glb, e2k }) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        T("IFCOUT xuất IFC4 (mở bằng Revit / Archicad / BIM viewer)", "IFCOUT", ifc, "4");
        T("XUAT3D xuất mô hình 3D có vật liệu (.glb)", "XUAT3D", "", glb);
        T("XUATETABS xuất mô hình phân tích sang ETABS (.e2k)", "XUATETABS", e2k);
        Check(File.Exists(ifc) && File.Exists(glb) && File.Exists(e2k), "tệp xuất: " + string.Join(", ", new[] { ifc, glb, e2k }.Select(f =>
            Path.GetFileName(f) + (File.Exists(f) ? " " + new FileInfo(f).Length / 1024 + " KB" : " THIẾU"))));
        // Two revision entries in one SUADOI run; the second leaves its last two fields empty.
        T("SUADOI hai lần sửa đổi hồ sơ (bảng sửa đổi trên khung tên)", "SUADOI", "T", "1", "09/11/2026", "Đổi mặt tiền tầng 1 sang vách kính mặt dựng", "KTS", "Chủ đầu tư",
            "T", "2", "09/11/2026", "Thêm ô văng che nắng cửa sổ mặt sau", "", "", "");
    }

    // ============ 20. dàn trang, PDF, dự toán ============
    private static void Sheets()
    {
        X.Log.AppendLine("— 20. Dàn trang A2 (kiến trúc, kết cấu, điện nước), xuất PDF, dự toán");
        // One layout command per discipline prefix: KT-, KC- and DN-.
        T("DTRKT dàn trang kiến trúc A2 trên Layout", "DTRKT", "A2", "KT-", "C", "L");
        T("DTR dàn trang kết cấu A2 trên Layout (mặt bằng móng, dầm sàn từng tầng + chi tiết + bảng thép)", "DTR", "A2", "KC-", "C", "L");
        T("DTRDN dàn trang điện nước A2 trên Layout", "DTRDN", "A2", "DN-", "C", "L");
        var pages = Plot.LayoutPages(X.Doc);
        // At least 20 layout pages must exist.
        Check(pages.Count >= 20, "Layout có nội dung: " + pages.Count + " (" + string.Join(", ", pages.Select(p => p.Name)) + ")");
        foreach (var (pre, nm) in new[] { ("KT-", "HoSoKienTruc"), ("KC-", "HoSoKetCau"), ("DN-", "HoSoDienNuoc") })
        {
            // Pages are selected by name prefix, giving one PDF per discipline. Plot.Pdf returns
            // null on success or an error text otherwise; a discipline with no pages gets an error
            // without plotting.
            var sel = pages.Where(p => p.Name.StartsWith(pre, StringComparison.Ordinal)).ToList();
            string pdf = Path.Combine(X.Dir, Base + "_" + nm + ".pdf");
            string err = sel.Count == 0 ? "không có tờ" : Plot.Pdf(X.Ed.Cs, sel, new PlotOpts { Mono = true }, pdf);
            Check(err == null && File.Exists(pdf), "PDF " + nm + " " + sel.Count + " tờ: " + (err ?? Path.GetFileName(pdf) + " " + new FileInfo(pdf).Length / 1024 + " KB"));
        }
        try
        {
            // A fresh scene for the page PNGs. The resolution comes from TD_DPI, or 50 when it is
            // missing or not a number. Any exception is logged and the run continues.
            var cs = CadScene.From(X.Doc, "td_pg");
            foreach (var p in pages)
                Plot.Png(cs, p, new PlotOpts { Mono = true }, Path.Combine(X.Dir, "td_to_" + p.Name + ".png"),
                    int.TryParse(Environment.GetEnvironmentVariable("TD_DPI"), out var dpi) ? dpi : 50);
        }
        catch (Exception ex) { X.Log.AppendLine("  (ảnh tờ lỗi: " + ex.Message + ")"); }
        T("DUTOAN dự toán toàn công trình → Excel", "DUTOAN", "T", "X");
        // The discipline view checks run last, on the pages just laid out.
        DisciplineCheck(pages);
    }
}
