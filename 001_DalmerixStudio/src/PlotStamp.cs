/*
 * Holds the global plot-stamp settings, turns them into one or two text lines per page, and draws
 * those lines onto a page canvas measured in points. Settings persist as a semicolon-separated
 * key=value string: Load parses the stored string into the static Current, and Save writes Current
 * back. Draw takes the stamp from the plot options, may append the lines to a log file, sizes the
 * font so its capital height equals Height in mm, then places the block at one of four corners,
 * optionally rotated. Typefaces are cached by name across calls.
 */
namespace Dalmerix.Studio;

using ACadSharp.Entities;
using ACadSharp.Tables;
using SkiaSharp;
using System.Globalization;

/// <summary>
/// Nhãn in góc bản vẽ (PLOTSTAMP): tên bản vẽ, bố cục, ngày giờ,... đóng dấu LÊN chính trang PDF/Plot (không
/// phải bản xem). Vị trí/độ cao/lệch nằm trong mặt phẳng bản vẽ (mm), nên phóng-thu/quay trang cũng trong.
/// Cấu hình TOÀN CỤC, nhớ qua bộ nhớ (bền giữa các phiên Lorlefen) và giữa các trang trong tập.
/// </summary>
public sealed class PlotStamp {
    public bool DrawingName = true;
    public bool LayoutName = true;
    public bool DateTime = true;
    public bool LoginName = true;
    public bool DeviceName = true;
    public bool PaperSize = true;
    public bool PlotScale = true;
    public string User1 = "";
    public string User2 = "";

    /// <summary>
    /// Draw reads 0 and 2 as the left edge and 0 and 1 as the small-y edge; Parse clamps stored
    /// values into 0..3.
    /// </summary>
    public int Location = 2;
    public bool Vertical;
    public bool UpsideDown;
    public bool FromPaperBorder;
    public bool SingleLine = true;

    /// <summary>
    /// Offsets and Height are in mm; Draw converts them to points with PtPerMm.
    /// </summary>
    public double OffX = 2.5, OffY = 2.5;
    public double Height = 2.5;
    public string Font = "Arial";
    public bool Log;
    public string LogPath = "";

    /// <summary>
    /// 72 points per inch divided by 25.4 mm per inch.
    /// </summary>
    const double PtPerMm = 2.834645669291339;

    public PlotStamp Clone() => (PlotStamp)MemberwiseClone();

    public static string DefaultLog => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "plotstamp.log");

    // ---------- bền ----------
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// Read once when the type is first used; changes to Current are persisted only when Save is
    /// called.
    /// </summary>
    public static PlotStamp Current = Load();

    public string Serialize() {
        Func<bool, string> b = x => x ? "1" : "0";
        // The seven flags are packed as 0/1 characters in a fixed order that Parse reads by
        // position; doubles use round-trip "R" in invariant culture so they reload exactly.
        return string.Join(";", "f=" + b(DrawingName) + b(LayoutName) + b(DateTime) + b(LoginName) + b(DeviceName) + b(PaperSize) + b(PlotScale),
            "u1=" + Esc(User1), "u2=" + Esc(User2), "loc=" + Location, "vert=" + b(Vertical), "ud=" + b(UpsideDown),
            "pb=" + b(FromPaperBorder), "one=" + b(SingleLine), "log=" + b(Log),
            "ox=" + OffX.ToString("R", CI), "oy=" + OffY.ToString("R", CI), "h=" + Height.ToString("R", CI),
            "font=" + Esc(Font), "lp=" + Esc(LogPath));
    }
    /// <summary>
    /// Percent-escaping keeps ';' and '=' inside user text from splitting tokens; null is stored as
    /// empty.
    /// </summary>
    static string Esc(string s) => Uri.EscapeDataString(s ?? "");

    public static PlotStamp Parse(string s) {
        var t = new PlotStamp();
        if (string.IsNullOrEmpty(s)) return t;
        foreach (var tok in s.Split(';')) {
            int q = tok.IndexOf('=');
            // Tokens with no '=' or an empty key are skipped.
            if (q <= 0) continue;
            string k = tok[..q], v = tok[(q + 1)..];
            // A malformed value throws only inside its own token, so that field keeps its default
            // and the remaining tokens still parse.
            try {
                switch (k) {
                    case "f":
                        if (v.Length == 7) { t.DrawingName = v[0] == '1'; t.LayoutName = v[1] == '1'; t.DateTime = v[2] == '1'; t.LoginName = v[3] == '1'; t.DeviceName = v[4] == '1'; t.PaperSize = v[5] == '1'; t.PlotScale = v[6] == '1'; }
                        break;
                    case "u1": t.User1 = Uri.UnescapeDataString(v); break;
                    case "u2": t.User2 = Uri.UnescapeDataString(v); break;
                    // Out-of-range corners are clamped, so "7" becomes 3 and "-1" becomes 0.
                    case "loc": t.Location = Math.Max(0, Math.Min(3, int.Parse(v, CI))); break;
                    case "vert": t.Vertical = v == "1"; break;
                    case "ud": t.UpsideDown = v == "1"; break;
                    case "pb": t.FromPaperBorder = v == "1"; break;
                    case "one": t.SingleLine = v == "1"; break;
                    case "log": t.Log = v == "1"; break;
                    case "ox": t.OffX = double.Parse(v, CI); break;
                    case "oy": t.OffY = double.Parse(v, CI); break;
                    // Height is floored at 0.1 mm so the font size computed in Draw stays
                    // positive.
                    case "h": t.Height = Math.Max(0.1, double.Parse(v, CI)); break;
                    case "font": t.Font = Uri.UnescapeDataString(v); break;
                    case "lp": t.LogPath = Uri.UnescapeDataString(v); break;
                }
            } catch { }
        }
        return t;
    }
    /// <summary>
    /// Any read or parse failure falls back to default settings.
    /// </summary>
    static PlotStamp Load() { try { return Parse(TorvoLia.UiMem.Get("plotstamp")); } catch { return new PlotStamp(); } }
    public static void Save() { try { TorvoLia.UiMem.Set("plotstamp", Current.Serialize()); } catch { } }

    // ---------- nội dung ----------
    /// <summary>Tỉ lệ in: hệ số gấp/thu (đẳng hướng CadScene.FitScale: scale &gt; 1 = phóng, 1:K = thu).</summary>
    public static string ScaleText(PlotPage p) {
        double k = p.K;
        // A model page without a positive K gets a fit scale from the paper less 10 mm against the
        // extents: paper 420x297, extents 4100x1000 gives min(410/4100, 287/1000) = 0.1, so k = 10
        // and the text is "1:10".
        if (p.Layout == null && !(k > 0))
            k = 1 / Math.Min((p.PW - 10) / Math.Max(1e-9, p.X1 - p.X0), (p.PH - 10) / Math.Max(1e-9, p.Y1 - p.Y0));
        if (!(k > 0)) k = 1;
        // A reduction shows as 1:k; an enlargement such as k = 0.25 shows as "4:1".
        return k >= 1 ? "1:" + k.ToString("0.####", CI) : (1 / k).ToString("0.####", CI) + ":1";
    }

    public List<string> Fields(PlotPage p, PlotOpts o, string dwgName, DateTime when) {
        var f = new List<string>();
        if (DrawingName) f.Add(string.IsNullOrEmpty(dwgName) ? "Drawing1.dwg" : dwgName);
        if (LayoutName) f.Add(p.Layout != null ? p.Layout.Name : "Model");
        if (DateTime) f.Add(when.ToString("g", System.Globalization.CultureInfo.CurrentCulture));
        if (LoginName) f.Add(Environment.UserName);
        if (DeviceName) f.Add(string.IsNullOrEmpty(o.Device) ? "Lorlefen PDF" : o.Device);
        if (PaperSize) f.Add(Plot.PaperName(p.PW, p.PH) + " (" + p.PW.ToString("0.00", CI) + " x " + p.PH.ToString("0.00", CI) + " MM)");
        if (PlotScale) f.Add(ScaleText(p));
        if (!string.IsNullOrWhiteSpace(User1)) f.Add(User1.Trim());
        if (!string.IsNullOrWhiteSpace(User2)) f.Add(User2.Trim());
        return f;
    }

    /// <summary>Số dòng: một dòng (gộp) hoặc hai dòng (tách đôi lần lượt).</summary>
    public List<string> Lines(PlotPage p, PlotOpts o, string dwgName, DateTime when) {
        var f = Fields(p, o, dwgName, when);
        if (f.Count == 0) return new();
        if (SingleLine || f.Count == 1) return new() { string.Join(", ", f) };
        // The first line takes the larger half, so 5 fields split as 3 and 2.
        int n = (f.Count + 1) / 2;
        return new() { string.Join(", ", f.Take(n)), string.Join(", ", f.Skip(n)) };
    }

    // ---------- vẽ lên canvas trang (mm, y hướng lên) ----------
    // Typeface hiển thị nhãn có thể được thay qua map —
    // null = dùng thẳng typeface gốc.
    public static void Draw(SKCanvas c, PlotPage p, PlotOpts o, string dwgName, Func<SKTypeface, SKTypeface> map = null) {
        var s = o?.Stamp;
        if (s == null) return;
        var lines = s.Lines(p, o, dwgName, o.StampTime ?? System.DateTime.Now);
        if (lines.Count == 0) return;
        // Logging failures are swallowed so the stamp is still drawn.
        if (s.Log) { try { var log = string.IsNullOrWhiteSpace(s.LogPath) ? DefaultLog : s.LogPath; Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))); File.AppendAllText(log, string.Join(" | ", lines) + Environment.NewLine); } catch { } }

        const float ptPerMm = (float)PtPerMm;
        var face = FaceOf(s.Font);
        var face2 = map?.Invoke(face) ?? face;   // map null hoặc trả null = không thay
        using var font = new SKFont(face2, 100, 1f, 0f);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // (chiều cao chữ quy về đúng Height theo CAP-HEIGHT thật của phông)
        float capUnit;
        // The outline of 'H' at size 100 gives cap height per unit of font size.
        using (var hp = font.GetGlyphPath(font.GetGlyph('H')))
            capUnit = hp != null && hp.Bounds.Height > 0 ? hp.Bounds.Height / 100f : 0.716f; // phông lỗi/thiếu H
        // Example: Height 2.5 mm is 7.087 pt; with capUnit 0.716 the font size is about 9.9 so
        // capitals measure 2.5 mm.
        font.Size = (float)(s.Height * ptPerMm / capUnit);
        float capSz = (float)(s.Height * ptPerMm);
        // Line pitch is 1.6 times the cap height.
        float lead = capSz * 1.6f;
        float total = (float)(p.PW * ptPerMm), totalH = (float)(p.PH * ptPerMm);
        float offX = (float)(s.OffX * ptPerMm), offY = (float)(s.OffY * ptPerMm);

        // đo nội dung
        float width = lines.Max(l0 => font.MeasureText(l0));
        float blockH = capSz + lead * (lines.Count - 1);
        // A vertical block swaps its footprint: the text width becomes its height.
        float bw = s.Vertical ? blockH : width, bh = s.Vertical ? width : blockH;
        bool left = s.Location == 0 || s.Location == 2; bool bottomish = s.Location == 0 || s.Location == 1;
        float x = left ? offX : total - offX - bw;
        float y = bottomish ? offY : totalH - offY - bh;

        c.Save();
        // The 180-degree turn is about the block centre and is applied before the translate, so
        // the block stays in the same corner.
        if (s.UpsideDown) c.RotateDegrees(180, x + bw / 2, y + bh / 2);
        // For vertical text the origin moves to the block's far edge and turns -90 degrees, so
        // lines run along the block's height.
        if (s.Vertical) { c.Translate(x, y + bh); c.RotateDegrees(-90); }
        else c.Translate(x, y);
        // Line i has its baseline at capSz + i * lead from the block origin, so the first line's
        // capitals start at the origin.
        for (int i = 0; i < lines.Count; i++) c.DrawText(lines[i], 0, capSz + i * lead, font, paint);
        c.Restore();
    }

    /// <summary>
    /// Case-insensitive cache shared by all calls and guarded by the lock in FaceOf; an unknown
    /// family is stored as SKTypeface.Default, so each name is resolved only once.
    /// </summary>
    static readonly Dictionary<string, SKTypeface> faces = new(StringComparer.OrdinalIgnoreCase);
    static SKTypeface FaceOf(string name) {
        if (string.IsNullOrWhiteSpace(name)) name = "Arial";
        lock (faces) {
            if (!faces.TryGetValue(name, out var f)) f = faces[name] = SKTypeface.FromFamilyName(name) ?? SKTypeface.Default;
            return f;
        }
    }
}
