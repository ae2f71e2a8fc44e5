using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Tầm nhìn 2D: Chi tiết/Trung bình/Thô + hiển thị (Style:
/// Như bản vẽ/Vật liệu/Đen trắng) + Phân loại phòng/Nền (tuỳ chọn). Mặc định "Như bản
/// vẽ, Chi tiết, không tô" = không đổi gì (Active=false).</summary>
public static class View2D
{
    /// <summary>0 Thô / 1 Trung bình / 2 Chi tiết.</summary>
    public static int Detail = 2;
    /// <summary>0 Như bản vẽ / 1 Tô màu vật liệu / 2 Đen trắng.</summary>
    public static int Style;
    public static bool RoomFill;
    public static bool RoomLegend = true;
    public static bool Underlay;
    /// <summary>Bảng màu phòng: 0 Loại phòng / 1 Diện tích / 2 Tên phòng.</summary>
    public static int RoomScheme;
    public static readonly string[] SchemeNames = { "Loại phòng", "Diện tích", "Tên phòng" };
    public static readonly string[] DetailNames = { "Thô", "Trung bình", "Chi tiết" };
    public static readonly string[] StyleNames = { "Như bản vẽ", "Tô màu vật liệu", "Đen trắng" };
    /// <summary>
    /// RoomLegend and RoomScheme are left out because they only matter while RoomFill is on.
    /// </summary>
    public static bool Active => Detail != 2 || Style != 0 || RoomFill || Underlay;

    /// <summary>Chuỗi lưu trạng thái: det/sty/room/leg/und/sch.</summary>
    public static string Save() => $"det={Detail};sty={Style};room={(RoomFill ? 1 : 0)};leg={(RoomLegend ? 1 : 0)};und={(Underlay ? 1 : 0)};sch={RoomScheme}";
    public static void Load(string s)
    {
        foreach (var kv in (s ?? "").Split(';'))
        {
            int e = kv.IndexOf('=');
            // Entries without '=', with an empty key or with a non-integer value are skipped, so a
            // null, empty or partly damaged string leaves the current settings unchanged.
            if (e <= 0 || !int.TryParse(kv[(e + 1)..], out int v)) continue;
            switch (kv[..e].Trim())
            {
                // Out-of-range numbers are clamped into 0..2, so "det=7" loads as 2 and "det=-1"
                // as 0, keeping every index valid for DetailNames, StyleNames and SchemeNames.
                case "det": Detail = Math.Max(0, Math.Min(2, v)); break;
                case "sty": Style = Math.Max(0, Math.Min(2, v)); break;
                // Any positive value turns the flag on; zero or a negative value turns it off.
                case "room": RoomFill = v > 0; break;
                case "leg": RoomLegend = v > 0; break;
                case "und": Underlay = v > 0; break;
                case "sch": RoomScheme = Math.Max(0, Math.Min(2, v)); break;
            }
        }
    }
    /// <summary>
    /// These values must match the field initialisers so that a reset view reports Active as false.
    /// </summary>
    public static void Reset() { Detail = 2; Style = 0; RoomFill = false; RoomLegend = true; Underlay = false; RoomScheme = 0; }

    public static Func<Scene, bool> IsMain;
    /// <summary>Vùng phòng kèm BBOX.</summary>
    public sealed class RoomFillItem
    {
        public List<double[]> Loops;
        /// <summary>Màu tô của phòng.</summary>
        public SKColor Color;
        public string Kind;
        public double Area;
        public double[] Box;
        /// <summary>Thứ tự sắp xếp (tie-break deterministic).</summary>
        public int Order;
    }
    public static Func<Scene, List<RoomFillItem>> Rooms;
    public sealed class UnderItem { public double[] Box; public double[] Src; public double Dx, Dy; }
    /// <summary>Nền làm ngữ cảnh, kèm độ lệch Dx/Dy.</summary>
    public static Func<Scene, List<UnderItem>> Unders;

    /// <summary>Hatch vật liệu (theo tên pattern KT-GACH/KT-BT/KT-DA/KT-CHUNG/AR-CONC
    /// hoặc layer KT-HATCH, KC...-HATCH, ...MATCAT) được tô nền.</summary>
    public static bool MaterialHatch(Prim p)
    {
        // Images, gradients and masks are never treated as material hatches, even on a hatch
        // layer.
        if (p.Kind != PrimKind.Fill || p.IsImage || p.Grad != null || p.Mask) return false;
        string pat = (p.Pattern ?? "").ToUpperInvariant();
        string lay = (p.Layer ?? "").ToUpperInvariant();
        // Matching is case-insensitive. Pattern names match by prefix except AR-CONC, which must
        // match exactly; layers match KT-HATCH exactly, KC...-HATCH by both ends, or any name
        // ending in MATCAT.
        return pat.StartsWith("KT-GACH") || pat.StartsWith("KT-BT") || pat.StartsWith("KT-DA") || pat.StartsWith("KT-CHUNG") || pat == "AR-CONC"
            || lay == "KT-HATCH" || (lay.EndsWith("-HATCH") && lay.StartsWith("KC"))
            || lay == "KT-MATCAT" || lay.EndsWith("MATCAT");
    }

    /// <summary>Màu TCVN theo tên pattern vật liệu.</summary>
    public static SKColor MaterialColor(Prim p)
    {
        string pat = (p.Pattern ?? "").ToUpperInvariant();
        if (pat.StartsWith("KT-GACH")) return new SKColor(196, 112, 82);
        // KT-BTCT must be tested before the shorter KT-BT prefix, because it also starts with
        // KT-BT and would otherwise get the plain concrete colour.
        if (pat.StartsWith("KT-BTCT") || pat == "ANSI31" || pat == "AR-CONC" || pat == "SOLID") return new SKColor(138, 148, 162);
        if (pat.StartsWith("KT-BT")) return new SKColor(176, 176, 168);
        if (pat.StartsWith("KT-DA")) return new SKColor(206, 190, 150);
        if (pat.StartsWith("KT-CHUNG")) return new SKColor(184, 184, 184);
        // Patterns with no match, including hatches picked only by their layer, get this neutral
        // grey.
        return new SKColor(170, 170, 170);
    }
}

public sealed class RenderStyle
{
    public SKColor Background;
    public Func<SKColor, SKColor> Map = c => c;
    public float[] Widths = { 1f, 1.5f, 2.2f };
    public float[] Dash = { 6f, 4f };
    public bool Print;
    public bool ExactLw;
    public float LwScale;
    public float LwMin;                 // nét tối thiểu (px màn)
    public bool Transparency = true;
    public PlotStyleTable Table;        // CTB (null = mặc định)
    public bool AciPalette;             // bảng màu ACI
    /// <summary>Bản sao cho chế độ NHÁP: Draft = true, LtMinDev rất lớn.</summary>
    public static RenderStyle DraftOf(RenderStyle b) { var d = (RenderStyle)b.MemberwiseClone(); d.Draft = true; d.LtMinDev = 1e9f; return d; }
    public bool Xps;                    // xuất XPS
    public System.Func<SkiaSharp.SKTypeface, SkiaSharp.SKTypeface> FaceMap; // ánh xạ font theo thiết bị
    public bool ShxText;                // chữ SHX
    // Chế độ nháp (PAN/ZOOM): vẽ nhanh khi thao tác; vẽ đủ lại khi thả chuột.
    public bool Draft;
    /// <summary>
    /// DraftOf raises this to 1e9 on the copy; the base style keeps 3.
    /// </summary>
    public float LtMinDev = 3f;
    /// <summary>
    /// DraftOf leaves this and DraftTextPx as they are on the copy.
    /// </summary>
    public int LtBudget = 400000;
    public float DraftTextPx = 3f;      // ngưỡng cỡ chữ (px) ở chế độ nháp
}
