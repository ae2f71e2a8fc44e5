using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>KHÓA CAO ĐỘ — "bên A chạy lên thì bên B phải chạy theo".
///
///   • Trục A = mặt của một cấu kiện ("Z,k") hoặc sàn một tầng ("L,tên tầng").
///   • Trục B = "Z,k" của cấu kiện theo, cộng thêm độ lệch Off.
///   • A lên ⇒ B = A + Off. Chỉnh theo loại cấu kiện:
///       tường   → chỉnh lệch chân / đỉnh (WallOffset)
///       cửa/lỗ  → chỉnh BẬU nó (bậu = bậu + ΔZ)
///
/// Cao độ của mọi thứ SUY DẪN từ số liệu hiện có (lệch của tường, qty của cửa, số liệu
/// lỗ mở) — KHÔNG lưu cao độ nào thêm.
/// k: 0 = mặt dưới (chân / bậu), 1 = mặt trên (đỉnh tường / đỉnh cửa).</summary>
public static class KtAlignZ
{
    public const double Tol = 0.5;

    public static bool IsZDesc(string d) => d != null && (d.StartsWith("Z,", StringComparison.Ordinal)
                                                       || d.StartsWith("L,", StringComparison.Ordinal));
    public static bool IsZ(AlignLock k) => k != null && IsZDesc(k.TgtDesc);

    /// <summary>
    /// Order matters: '%' is escaped first and restored last in Unesc, so a storey name that
    /// already contains "%2C" round-trips unchanged instead of turning into a comma. For example,
    /// "A,B" is stored as "A%2CB". Commas, semicolons and '~' are escaped so the name cannot split
    /// the lock text.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(",", "%2C")
                                                                         .Replace(";", "%3B").Replace("~", "%7E");
    /// <summary>
    /// This reverses Esc step by step in the opposite order. "%25" must be restored last.
    /// </summary>
    private static string Unesc(string s) => (s ?? "").Replace("%7E", "~").Replace("%3B", ";")
                                                       .Replace("%2C", ",").Replace("%25", "%");

    // ═══════════════════════════════════════════════════════════════════
    //  MỐC TẦNG
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>Một tầng = một ô vùng có elev. Dải cao độ suy từ elev của tầng liền trên.</summary>
    public sealed class Lv
    {
        public string Name;
        public double Z0, Z1;
        public double[] Box;   // X0,Y0,X1,Y1
    }

    public static List<Lv> Levels(CadDocument doc)
    {
        var outL = new List<Lv>();
        Kt3D.Opts O = new();
        List<TorvoLia.Storey> sts;
        // Any failure reading storeys yields an empty list, which LevelOf then treats as one
        // assumed storey.
        try { sts = TorvoLia.Storeys.Get(KcCad.Load(doc, null)); }
        catch { return outL; }
        for (int i = 0; i < sts.Count; i++)
        {
            var st = sts[i];
            if (!st.HasRegion) continue;
            // Storey elevations are in metres and faces are in mm, hence ×1000.
            double z0 = st.Elev * 1000.0;
            // The band ends at the next storey's floor. The last storey gets the default height.
            double z1 = i + 1 < sts.Count ? sts[i + 1].Elev * 1000.0 : z0 + O.DefH;
            // A band thinner than 500 mm, including a next storey that is lower, is treated as bad
            // data and replaced by the default height.
            if (z1 - z0 < 500) z1 = z0 + O.DefH;
            outL.Add(new Lv { Name = st.Name, Z0 = z0, Z1 = z1,
                              Box = new[] { st.X0, st.Y0, st.X1, st.Y1 } });
        }
        return outL;
    }

    private static double[] CenterOf(Entity e)
    {
        var b = KtModel.Box(e) ?? ScriptCmds.EntBoxOf(e);
        return b == null ? null : new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 };
    }

    /// <summary>Ô tầng chứa trọng tâm. Không có tầng nào (file kiểu cũ) ⇒ tầng giả 0..DefH.</summary>
    public static Lv LevelOf(List<Lv> lv, Entity e)
    {
        // With no storeys, an assumed storey from 0 to DefH is used, so older drawings still get
        // heights.
        if (lv.Count == 0) return new Lv { Name = "(chưa khai báo tầng)", Z0 = 0, Z1 = new Kt3D.Opts().DefH };
        var c = CenterOf(e);
        if (c == null) return null;
        // The first box containing the centre wins. A centre outside every box gives null, which
        // makes Z return NaN.
        return lv.FirstOrDefault(v => c[0] >= v.Box[0] && c[0] <= v.Box[2] && c[1] >= v.Box[1] && c[1] <= v.Box[3]);
    }

    // ═══════════════════════════════════════════════════════════════════
    //  MẶT ⇄ CAO ĐỘ
    // ═══════════════════════════════════════════════════════════════════

    private static bool IsOpening(Entity e) => e is Insert ins && Kx.Has(ins, "KT_OPENING");
    public static bool Supports(CadDocument doc, Entity e)
        => e != null && e.Document != null && !Kx.Has(e, "VNM_VIEW") && (KtModel.IsWall(e) || IsOpening(e));

    public static string FaceName(Entity e, int k)
    {
        if (!KtModel.IsWall(e)) return (k == 0 ? "bậu " : "đỉnh ") + KindOf(e);
        return k == 0 ? "chân tường" : "đỉnh tường";
    }
    private static string KindOf(Entity e)
    {
        if (e is Insert d && KtElems.OpeningOf(d) != null) return "lỗ mở";
        return string.Equals(e.Layer?.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase) ? "cửa sổ" : "cửa";
    }

    /// <summary>Cửa ⇄ bậu và cao, từ qty (qty[0] = cao, qty[1] = bậu). Lỗ mở: số liệu lấy
    /// từ KtElems. Thiếu dữ liệu ⇒ dùng giá trị mặc định.</summary>
    private static void SillH(Insert d, out double sill, out double h)
    {
        Kt3D.Opts O = new();
        var op = KtElems.OpeningOf(d);
        if (op != null) { sill = op.Sill; h = op.H; return; }
        bool isWin = string.Equals(d.Layer?.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase);
        var q = Kx.Values(d, "KT_QTY").OfType<double>().ToList();
        // A window whose stored sill is 0 or missing takes the default window sill. A door accepts
        // a stored sill of 0.
        sill = q.Count >= 2 && (!isWin || q[1] > 0) ? q[1] : isWin ? O.WinSill : 0;
        // A height of 0 or less falls back to the window or door default.
        h    = q.Count >= 1 && q[0] > 0 ? q[0] : isWin ? O.WinH : O.DoorH;
    }

    /// <summary>Cao độ tuyệt đối hiện tại của mặt k, từ số liệu hiện có.</summary>
    public static double Z(CadDocument doc, List<Lv> lv, Entity e, int k)
    {
        if (!Supports(doc, e)) return double.NaN;
        var t = LevelOf(lv, e);
        if (t == null) return double.NaN;

        if (e is Insert dr)
        {
            SillH(dr, out double sill, out double h);
            // SỔ CAO ĐỘ: đỉnh CŨNG suy từ số liệu (ss + hg) — KHÔNG đọc dr.Elevation.
            return t.Z0 + sill + (k == 1 ? h : 0);
        }

        var wo = Kt3D.WallOffsets(e);
        var O = new Kt3D.Opts();
        double baseM = Kx.Values(e, "KT_QTY").OfType<double>().FirstOrDefault();
        // The stored height counts only when it is positive and under 80% of the storey band.
        // Otherwise the top is taken as the next floor minus the slab. Example: band 0..3300 with
        // qty 3000 fails the check (3000 ≥ 2640), so the top falls back to ceiling minus slab.
        bool valid = baseM > 0 && baseM < 0.8 * (t.Z1 - t.Z0);
        double zf = t.Z0 + wo[0];
        // The top offset wo[1] is added in either case, and the bottom uses wo[0].
        double zc = (valid ? zf + baseM : t.Z1 - O.Slab) + wo[1];
        return k == 0 ? zf : zc;
    }

    /// <summary>Đẩy mặt k của e tới z (tuyệt đối). Cửa/lỗ ⇒ bậu = bậu + Δ.
    /// Tường ⇒ lệch mặt k = lệch + Δ.</summary>
    public static string SetZ(CadEditor ed, List<Lv> lv, Entity e, int k, double z)
    {
        double cur = Z(ed.Doc, lv, e, k);
        if (double.IsNaN(cur)) return "Không tính được cao độ của cấu kiện (tầng / số liệu)";
        double d = z - cur;
        // Moves within Tol (0.5 mm) are skipped, so followers that already match stay untouched.
        if (Math.Abs(d) <= Tol) return null;

        if (e is Insert ins)
        {
            SillH(ins, out double sill, out double h);
            double ns = Math.Round(sill + d, 3);
            // Tiny negatives down to -0.001 mm are accepted and clamped to 0 below. Anything lower
            // is refused.
            if (ns < -0.001) return "Bậu " + KindOf(e) + " sẽ âm (" + ns.ToString("0.#", CI) + " mm) — không căn được";
            ns = Math.Max(0, ns);
            var op = KtElems.OpeningOf(ins);
            // Openings keep their width and height; only the sill changes.
            if (op != null) return KtElems.SetOpening(ed, ins, op.W, op.H, ns);
            return KtTypes.SetDoorSill(ed, ins, ns);
        }
        var wo = Kt3D.WallOffsets(e);
        // A wall moves only the offset of the face asked for, so locking the top leaves the bottom
        // in place.
        return KtTypes.SetWallOffset(ed, e, k, Math.Round(wo[k] + d, 3));
    }

    /// <summary>Cao độ sàn (Z0) của tầng có tên cho trước.</summary>
    public static double LevelZ(List<Lv> lv, string name)
    {
        var t = lv.FirstOrDefault(v => v.Name == name);
        return t == null ? double.NaN : t.Z0;
    }

    // ═══════════════════════════════════════════════════════════════════
    //  KHÓA
    // ═══════════════════════════════════════════════════════════════════

    public static void Lock(CadEditor ed, Entity refE, int rk, string level, Entity tgt, int tk, double off = 0)
    {
        var L = KtAlign.Load(ed.Doc);
        var k = new AlignLock
        {
            RefH    = refE != null ? refE.Handle.ToString("X") : "",
            RefDesc = refE != null ? "Z," + rk : "L," + Esc(level),
            TgtH    = tgt.Handle.ToString("X"),
            TgtDesc = "Z," + tk,
            Off     = off,
        };
        // Each target face holds only one lock. Locking the same face again replaces the old link
        // rather than adding a second driver.
        L.RemoveAll(q => q.TgtH == k.TgtH && q.TgtDesc == k.TgtDesc);   // mỗi đối tượng 1 link
        L.Add(k);
        ed.Begin("Khóa cao độ");
        try { KtAlign.Save(ed, L); } finally { ed.End(); }
    }

    private static Entity ByHandle(CadDocument doc, string hex)
    {
        // Handles are stored as hex text, matching ToString("X") in Lock.
        if (string.IsNullOrEmpty(hex) || !ulong.TryParse(hex, NumberStyles.HexNumber, CI, out ulong h)) return null;
        // An entity that is no longer attached to the document counts as missing.
        return doc.TryGetCadObject<CadObject>(h, out var o) && o is Entity e && e.Document != null ? e : null;
    }
    /// <summary>
    /// Any description not ending in ",1" reads as face 0 (bottom).
    /// </summary>
    private static int K(string desc) => desc.EndsWith(",1", StringComparison.Ordinal) ? 1 : 0;

    /// <summary>Cao độ hiện tại của trục A.</summary>
    public static double RefZ(CadDocument doc, List<Lv> lv, AlignLock k)
    {
        // A storey reference follows the floor (Z0) of the storey with that exact name. A renamed
        // storey gives NaN.
        if (k.RefDesc.StartsWith("L,", StringComparison.Ordinal))
            return LevelZ(lv, Unesc(k.RefDesc.Substring(2)));
        var a = ByHandle(doc, k.RefH);
        return a == null ? double.NaN : Z(doc, lv, a, K(k.RefDesc));
    }

    /// <summary>Kéo B cho bằng A + lệch. Trả về 1 nếu đã chạm, -1 nếu link hỏng, 0 nếu đã khớp.</summary>
    public static int Follow(CadEditor ed, AlignLock k, HashSet<Entity> touched, out string err)
    {
        err = null;
        var doc = ed.Doc;
        // Storeys are re-read on every call, so each follow sees the current storey layout.
        var lv = Levels(doc);
        var tgt = ByHandle(doc, k.TgtH);
        if (tgt == null || !Supports(doc, tgt)) return -1;
        double rz = RefZ(doc, lv, k);
        if (double.IsNaN(rz)) return -1;
        int tk = K(k.TgtDesc);
        double cur = Z(doc, lv, tgt, tk);
        if (double.IsNaN(cur)) return -1;
        // The target is already within tolerance of reference plus offset.
        if (Math.Abs(cur - (rz + k.Off)) <= Tol) return 0;
        err = SetZ(ed, lv, tgt, tk, rz + k.Off);
        // A failed move is reported through err but counts as 0, so one stuck element does not
        // halt the rest of the chain.
        if (err != null) return 0;            // bỏ qua, không dừng cả mạch
        touched?.Add(tgt);
        return 1;
    }

    // ═══════════════════════════════════════════════════════════════════
    //  MÔ TẢ
    // ═══════════════════════════════════════════════════════════════════

    public static string Describe(CadDocument doc, AlignLock k)
    {
        var lv = Levels(doc);
        var tgt = ByHandle(doc, k.TgtH);
        // A missing entity is shown as "?" plus its stored handle.
        string t = tgt != null ? FaceName(tgt, K(k.TgtDesc)) + " (" + k.TgtH + ")" : "? " + k.TgtH;
        string r;
        if (k.RefDesc.StartsWith("L,", StringComparison.Ordinal))
            r = "sàn " + Unesc(k.RefDesc.Substring(2));
        else
        {
            var a = ByHandle(doc, k.RefH);
            r = a != null ? FaceName(a, K(k.RefDesc)) + " (" + k.RefH + ")" : "? " + k.RefH;
        }
        double z = RefZ(doc, lv, k);
        // The shown height is the target height (reference plus offset). The offset is listed only
        // when it is non-zero.
        return t + " ↔ " + r + " — CAO ĐỘ " + (double.IsNaN(z) ? "?" : (z + k.Off).ToString("0.#", CI) + " mm")
             + (Math.Abs(k.Off) > 1e-9 ? " (lệch " + k.Off.ToString("0.#", CI) + ")" : "");
    }

    private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
}
