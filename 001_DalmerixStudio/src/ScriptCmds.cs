/*
 * Runs interactive commands as iterator coroutines: each command yields an Ask prompt built by
 * c.Number or c.Key, then reads the answer from c.R on resume, where c.R.None means nothing was
 * entered. The class also keeps shared static state: pending inputs such as PendingTempDim,
 * delegate hooks, flags, name constants and cached last results. TempDimEditCmd takes the pending
 * temporary dimension, asks for a new distance, applies it with KtTempDims.Apply and then restores
 * a selection. TempDimsCmd and CmdStatsCmd switch flags on or off, Cli runs any prompt chain with
 * CliOnly forced on during each step, and RegCmdStats registers the statistics command.
 */
using System;

using System.IO.Compression;

using System.Collections;

using System.Collections.Generic;


using System.Globalization;


using System.Linq;


using System.Reflection;

using System.Runtime.CompilerServices;



using System.Text.Json;

using System.Text.RegularExpressions;


using System.Windows.Input;

using ACadSharp;

using ACadSharp.Entities;

using ACadSharp.Types.Units;

using CSMath;

namespace Dalmerix.Studio;



public static partial class ScriptCmds {

    /// <summary>Hook cập nhật trạng thái nút trên dải lệnh khi bật/tắt thống kê lệnh.</summary>
    public static Action<bool> CmdStatsSetHook;

    // ── Kích thước tạm (đổi khoảng cách theo số đo trực tiếp trên mặt bằng) ──

    // Bấm số của kích thước tạm, gõ giá trị mới (mặc định là giá trị cũ) +

    // Enter: dời tường/cửa/trục tương ứng
    internal static TempDim PendingTempDim;

    /// <summary>
    /// Takes the temporary dimension that was set when a blue dimension number was clicked. t.Kind
    /// picks the case: 2 moves a grid axis, 1 sets a clear distance for an element, and any lower
    /// value moves a door along its wall.
    /// </summary>
    static IEnumerable<Ask> TempDimEditCmd(ScriptCtx c) {
        TempDim t = PendingTempDim;
        // The pending value is cleared before anything else, so one click is used only once, even
        // if the command stops early.
        PendingTempDim = null;
        // If t is null, t?.Kind >= 1 is false and t?.Door is null, so who ends up null and the
        // command gives the hint and stops. An element that is no longer in a document is treated
        // the same way.
        var who = t?.Kind >= 1 ? t.Elem : t?.Door;
        if (who == null || who.Document == null) {
            c.Note("Chọn một cấu kiện (cửa, tường, cột, đồ đạc) trên mặt bằng rồi bấm số của kích thước tạm (xanh) để đổi khoảng cách");
            yield break;
        }
        // The prompt text depends on Kind, and the current measured distance t.Value is offered as
        // the default, so pressing Enter keeps it.
        yield return c.Number(t.Kind == 2 ? "khoảng cách từ " + t.RefWhat + " tới trục " + t.GName + " (mm)"
            : t.Kind == 1 ? "khoảng thông thủy tới " + t.RefWhat + " (mm)"
            : "khoảng cách từ " + t.RefWhat + " tới mép ô cửa (mm)", t.Value);
        // When nothing is entered, the original element is selected again and nothing is moved.
        if (c.R.None) { c.SetSelection(new List<ACadSharp.Entities.Entity> { who }); yield break; }
        // The old value a is kept for the "old → new" message, because t may change once Apply
        // runs.
        double v = c.R.Num, a = t.Value;
        // A non-null bl is a message from Apply. It is shown in place of the success text, in both
        // the axis branch and the element branch.
        string bl = KtTempDims.Apply(c.Ed, t, v);
        // This is checked after Apply because the edit can take the element out of the document.
        // In that case sel becomes null and a replacement is searched for below.
        var sel = who.Document != null ? who : null;
        // For an axis, the axis found by storey, direction and name is selected instead of the
        // element. Any AutoNote from the editor is added to the message.
        if (t.Kind == 2) {
            var gx = KtDatum.FindAxis(c.Doc, t.GStorey, t.GDir, t.GName);
            if (gx != null) c.SetSelection(new List<ACadSharp.Entities.Entity> { gx });
            c.Note(bl != null ? "Kích thước tạm: " + bl
                : "Đã dời trục " + t.GName + ": " + PropModel.F(a) + " → " + PropModel.F(v) + " mm (từ " + t.RefWhat + ")"
                  + (string.IsNullOrEmpty(c.Ed.AutoNote) ? "" : " — " + c.Ed.AutoNote));
            yield break;
        }
        // This finds the wall that replaced a stretched element. The probe point is the centre of
        // StretchBox, moved by (old − new) along angle A. Example: centre (5000, 2000), A = 0, old
        // 1200, new 1000 gives the probe (5200, 2000).
        if (sel == null && t.Kind == 1 && t.StretchBox != null) {
            double cx = (t.StretchBox[0] + t.StretchBox[2]) / 2, cy = (t.StretchBox[1] + t.StretchBox[3]) / 2;
            // The loops are taken from the source entity when SourceOf returns one, and from the
            // wall itself otherwise. The first wall that has a loop containing the probe point is
            // selected.
            sel = c.Doc.Entities.FirstOrDefault(e => KtModel.IsWall(e) && KtEdit.Loops(KtDoors.SourceOf(c.Doc, e) ?? e)
                .Any(l => KtWalls.Inside(l, cx + Math.Cos(t.A) * (t.Value - v), cy + Math.Sin(t.A) * (t.Value - v))));
        }
        if (sel != null) c.SetSelection(new List<ACadSharp.Entities.Entity> { sel });
        // Kind 1 reports "wall" or "element" depending on the kind of who. Every lower Kind
        // reports "door along the wall".
        string what = t.Kind == 1 ? (KtModel.IsWall(who) ? "tường" : "cấu kiện") : "cửa dọc tường";
        c.Note(bl != null ? "Kích thước tạm: " + bl
            : "Đã dời " + what + ": " + PropModel.F(a) + " → " + PropModel.F(v) + " mm (" + (t.Kind == 1 ? "thông thủy tới " : "từ ") + t.RefWhat + ")");
    }

    // Bật/tắt kích thước tạm khi chọn cửa/tường/cột/đồ đạc
    static IEnumerable<Ask> TempDimsCmd(ScriptCtx c) {
        // The default answer follows the current state, so pressing Enter with B/T shown keeps it.
        // An empty answer leaves the flag unchanged.
        bool cur = EditController.TempDimsOn;
        yield return c.Key("kích thước tạm khi chọn cửa / tường / cột / đồ đạc [B = bật / T = tắt] <" + (cur ? "B" : "T") + ">", "B T", cur ? "B" : "T");
        if (c.R.None) yield break;
        // Only "B" switches it on. Any other key that is accepted switches it off.
        EditController.TempDimsOn = c.R.Is("B");
        c.Note("Kích thước tạm: " + (EditController.TempDimsOn
            ? "bật — chọn một cửa / tường / cột / đồ đạc trên mặt bằng, bấm số xanh để đổi khoảng cách"
            : "tắt"));
    }


    /// <summary>Chế độ dòng lệnh: mọi bước hỏi đổi sang nhập/chọn qua dòng lệnh, Enter bỏ qua.</summary>
    public static bool CliOnly;

    /// <summary>Bọc chuỗi hỏi: mỗi bước của chuỗi gốc chạy với <see cref="CliOnly"/> bật,
    /// rồi trả lại giá trị cũ.</summary>
    public static IEnumerable<Ask> Cli(IEnumerable<Ask> src) {
        // Each MoveNext of the source chain runs with CliOnly set to true. The flag is put back in
        // finally even if the step throws, so it holds only while the step builds its next Ask,
        // and not while the caller answers it.
        var it = src.GetEnumerator();
        while (true) {
            bool more; var prev = CliOnly; CliOnly = true;
            try { more = it.MoveNext(); } finally { CliOnly = prev; }
            // The source enumerator is disposed once it has no more steps.
            if (!more) { it.Dispose(); yield break; }
            yield return it.Current;
        }
    }

    public const string SectionPlaneApp = "LORLEFEN_SECTIONPLANE";
    public const string ViewBaseApp = "LORLEFEN_VIEWBASE";
    public const string ViewDetailApp = "LORLEFEN_VIEWDETAIL";
    const string ViewRegDict = "LORLEFEN_HINHCHIEU";
    public static string BlockToXrefDir;
    /// <summary>
    /// Each hook is a delegate field that stays null until it is assigned from outside this file.
    /// CmdStatsCmd shows how such a hook is called, with ?.Invoke, only when it is set.
    /// </summary>
    public static Action<string, List<DrawCheck.Item>, Func<List<DrawCheck.Item>>, Action<double, double, double>> CheckListHook;
    public static Func<string> ImagePickHook;
    public static Action<string, string> GallebexHook;
    public static Action GallebexKeyHook;
    public static Func<bool, bool> AssistUiHook;
    public static Func<CadEditor, ACadSharp.Tables.BlockRecord, Tuple<List<AttDefEdit>, bool>> BattmanHook;
    public static Func<int, double, string> Persp3DHook;
    public static Func<double[], double[], string> Camera3DHook;
    public static double[] LastCamera;
    public const string CsiMapKey = "LORLEFEN_CSI_MAP";
    public const string CheckApp = "LORLEFEN_KIEMTHEP";
    public static Func<List<TorvoLia.Storey>, string, List<TorvoLia.Storey>> LevelDialogHook;
    public static Func<string, bool, bool> OpenPlanHook;
    public static Action PlanChangedHook;
    public static Func<CadDocument, int, Dictionary<string, Dictionary<string, char>>, Dictionary<string, string>, Tuple<Dictionary<string, Dictionary<string, char>>, Dictionary<string, string>>> DisciplineDialogHook;
    public static Func<CadDocument, string, Dictionary<string, string>, Dictionary<string, string>> DisciplineCheckHook;
    public static Action Dn3DRefreshHook;
    public static Func<string, double, ACadSharp.Tables.TextStyle, string> MTextEditorHook;
    const double CloudBulge = 0.52057;
    internal static KtDuctNet.Net LastDuctNet;
    public static Func<string> DwgLinkOpenHook;
    internal static KtEnergy.Result LastEnergy;
    public const string RoofDefault = "GACHLANEM:40|VUA:30|BTCT:120*|VUA:15";
    public static Func<string, string> Export3DPathHook;
    public static Func<CadDocument, string, FamilyEdit> FamilyEditorHook;
    public static Func<string, string> IfcPathHook;
    public static Func<CadDocument, FieldSpec> FieldDialogHook;
    public static Func<string, bool> Gfx3DHook;
    public static Func<string> IfcOpenHook;
    public static Action Live3DRefreshHook;
    static TorvoLia.Mong kcPreselect;
    public static Func<TorvoLia.Project, Dictionary<string, int>, List<TorvoLia.StripInst>, string, Tuple<string, List<string>>> KcManageHook;
    public const string ForceApp = "LORLEFEN_NOILUC";
    public const string LatKey = "ptkcTaiNgang";
    internal static KcSolver.Result LastAnalysis;
    internal static List<KcDesign.Row> LastDesign;
    internal static string LastDesignCsv;
    internal static List<CheckRow> LastCheck;
    internal static string LastReportText;
    internal static List<KcDesign.WallRow> LastWalls;
    internal static string LastWallCsv;
    internal static List<KcDesign.SlabRow> LastSlabs;
    internal static KcAutoDesign.Plan LastKcPlan;
    internal static string LastKcDesignReport;
    internal static KcAutoDesign.Opts KcDesignOptsHook;
    const string DtSnapKey = "LORLEFEN_DUTOAN";
    internal static List<TorvoLia.Sheet> LastSheets;
    internal static KcFootDesign.Plan LastFootPlan;
    internal static string LastFootReport;
    public const string FootRKey = "mongR";
    public const string FootPcKey = "cocP";
    static string axisLast;
    static bool axisBoth;
    public const string ShellDiagKey = "ptkcBieuDoVo";
    public const string ShellDiagLayer = "KC-NOILUC-SAN";
    internal static Func<TorvoLia.Storey, Tuple<List<TorvoLia.SlabRun.Axis>, List<TorvoLia.SlabRun.Axis>>> SlabAxes;
    public const string KlSame = "GIỮ";
    public const string KlChanged = "ĐỔI";
    public const string KlNew = "MỚI";
    public const string KlGone = "BỎ";
    public static string StairNoUiSpec;
    internal const string LevelLayer = "KT-CAODO";
    public const string DetailApp = "KT_DETAIL";
    internal const string DoorTableTitle = "BẢNG THỐNG KÊ CỬA";
    internal const string DoorTableTag = "KT_DOORTABLE";
    const string ElevMbName = "MẶT ĐỨNG CHÍNH";
    public static Action MbtdUiHook;
    public static Func<CadEditor, List<Rev>, List<Rev>> RevDialogHook;
    public static bool? RevPerSheetResult;
    internal const int DefaultNetGroup = 3;
    static bool dsRing;
    static double htgGap;
    static double cnhtGap;
    public const string MarkupApp = "LORLEFEN_MARKUP";
    public static string PendingMarkupPdf;
    public static Action<string> LicenseUiHook;
    const double JoinTol = 0.001;
    static ClipData clip;
    public static Action ClipCopiedHook;
    public static Action PasteOsHook;
    static string lastBlock;
    public static string PendingOleImage;
    public static Func<string, List<string>, HashSet<string>, HashSet<string>> ULayersHook;
    public static string PendingPdf;
    public const string SheetIndexApp = "LORLEFEN_SHEETINDEX";
    public static Action SheetSetChanged;
    public static Func<string> SitePhotoHook;
    public static Action<string> SiteFileHook;
    public static Func<string> SitePackHook;
    public static string TableStyleCurrent;
    public static Func<string> DocPathHook;
    public static Action<string> TeamReloadHook;
    public static Action<string> TeamOpenHook;
    public static Action<string> OpenFileHook;
    public static Func<CadDocument, LayTransPlan> LayTransHook;
    static string lastLayMap;
    public static string PendingVar;
    static Dictionary<string, PropertyInfo> headerVars;
    const string MaskApp = "DALMERIX_TEXTMASK";
    public static Func<CadEditor, bool> RegenHook;
    public static Func<string, bool> View2DHook;
    public static Func<string, double[], string> View3DHook;
    public static Func<double[]> View3DState;
    public static Func<string, KtModelVis.ViewState, KtModelVis.ViewState> VgDialogHook;
    public static Func<View3DState> View3DGetHook;
    public static Func<View3DState, string> View3DSetHook;
    public static View3DState LastView3D;
    public static Func<string, string> VnLispDialogHook;
    public const string VnLispAskLine = "<hop:dong-lenh>";
    const string Cot0Var = "LORLEFEN_COT00";
    const string ThepApp = "LORLEFEN_THEP";
    const string TktApp = "LORLEFEN_TKT";
    const string Tkt0App = "LORLEFEN_THEP0";
    public static Func<List<double[]>, KtWalk.Opts, string> WalkPlayHook;
    internal static KtWalk.Result LastWalk;
    internal static string WalkPathHook;
    public static string PendingImage;
    public static string PendingText;

    /// <summary>
    /// Shows the current report first, passing 60 to CmdStats.Report, and then asks what to do. The
    /// default is empty, so pressing Enter just closes the report.
    /// </summary>
    static IEnumerable<Ask> CmdStatsCmd(ScriptCtx c) {
        c.Report(Lang.En ? "Command statistics" : "Thống kê lệnh", CmdStats.Report(60));
        yield return c.Key(Lang.En
            ? "Command statistics " + (CmdStats.On ? "(recording)" : "(off)") + " [ON/OFF/Clear]"
            : "thống kê lệnh " + (CmdStats.On ? "(đang ghi)" : "(đang tắt)") + " [B bật / T tắt / X xóa số liệu]",
            Lang.En ? "ON OFF Clear" : "B T X", "");
        // Nothing entered, or an answer that is not a key, ends the command with the recording
        // state unchanged.
        if (c.R.None || c.R.Key == null) yield break;
        // X or Clear empties the statistics without changing whether recording is on.
        if (c.R.Is("X") || c.R.Is("Clear")) { CmdStats.Clear(); c.Note(Lang.En ? "Command statistics cleared" : "Đã xóa số liệu thống kê lệnh"); yield break; }
        // B or ON turns recording on. Any other accepted key (T or OFF) turns it off.
        bool on = c.R.Is("B") || c.R.Is("ON");
        CmdStats.On = on;
        // The ribbon button state is updated only when a hook has been set.
        CmdStatsSetHook?.Invoke(on);
        c.Note(on ? (Lang.En ? "Recording command statistics (stored on this computer only, never sent)"
            : "Bật ghi thống kê lệnh (chỉ lưu trên máy này, không gửi đi đâu)")
            : (Lang.En ? "Command statistics off" : "Tắt ghi thống kê lệnh"));
    }

    /// <summary>
    /// Registers the command name, its Vietnamese title, the space-separated typed names and the
    /// handler through Reg.
    /// </summary>
    static void RegCmdStats() {
        Reg("CMDSTATS", "THỐNG KÊ LỆNH", "CMDSTATS THONGKELENH", CmdStatsCmd);
    }

}
