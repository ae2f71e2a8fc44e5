using System;
using System.Collections.Generic;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lệnh hiển thị khung 3D: kiểu hiển thị, mức chi tiết, bóng đổ, bóng môi trường, nét viền, hộp thoại đồ họa.
/// Thiết lập nằm ở <see cref="Gfx3D"/> (cất vào bộ nhớ giao diện "gfx3d"); cửa sổ nhận báo qua <see cref="Gfx3DHook"/>:
/// "VS:i" đổi kiểu hiển thị i (<see cref="VisualStyle3D"/>), "DETAIL" dựng lại theo mức chi tiết, "LIGHT" vẽ lại theo
/// bóng / nét viền, "DIALOG" mở hộp thoại tùy chọn (trả true khi đã mở).</summary>
public static partial class ScriptCmds
{
    static IEnumerable<Ask> VisualStyle3DCmd(ScriptCtx c)
    {
        yield return c.Key("kiểu hiển thị 3D [W khung dây / H khuất / S tô bóng / E tô bóng có cạnh / C màu đồng nhất / R thực tế / T dò tia]",
            "W H S E C R T", "E");
        if (c.R.None || c.R.Key == null) yield break;
        int i = "WHSECRT".IndexOf(c.R.Key.ToUpperInvariant()[0]);
        foreach (var a in Vs3Apply(c, i < 0 ? 3 : i)) yield return a;
    }

    /// <summary>Đặt kiểu hiển thị <paramref name="i"/> cho khung 3D của cửa sổ.</summary>
    static IEnumerable<Ask> Vs3Apply(ScriptCtx c, int i)
    {
        if (Gfx3DHook == null) { c.Note("Khung 3D chỉ có trên cửa sổ Lorlefen"); yield break; }
        Gfx3DNotify("VS:" + i);
        c.Note("Kiểu hiển thị 3D: " + Vs3Names[i]);
    }

    static IEnumerable<Ask> DetailLevelCmd(ScriptCtx c)
    {
        yield return c.Key("mức chi tiết mô hình 3D [T thô / V trung bình / C chi tiết] <" + Gfx3D.DetailNames[Gfx3D.Detail] + ">",
            "T V C", "TVC"[Gfx3D.Detail].ToString());
        if (c.R.None || c.R.Key == null) yield break;
        foreach (var a in Detail3Apply(c, "TVC".IndexOf(c.R.Key.ToUpperInvariant()[0]))) yield return a;
    }

    /// <summary>Mức chi tiết mô hình 3D: 0 thô / 1 trung bình / 2 chi tiết; khung 3D dựng lại.</summary>
    static IEnumerable<Ask> Detail3Apply(ScriptCtx c, int i)
    {
        Gfx3D.Detail = System.Math.Max(0, System.Math.Min(2, i));
        Gfx3DSave("DETAIL");
        c.Note("Mức chi tiết 3D: " + Gfx3D.DetailNames[Gfx3D.Detail]);
        yield break;
    }

    static IEnumerable<Ask> Shadows3DCmd(ScriptCtx c) => Toggle3D(c, "Bóng đổ 3D", () => Gfx3D.Shadows = !Gfx3D.Shadows);
    static IEnumerable<Ask> Ambient3DCmd(ScriptCtx c) => Toggle3D(c, "Bóng môi trường 3D", () => Gfx3D.Ambient = !Gfx3D.Ambient);
    static IEnumerable<Ask> Silhouette3DCmd(ScriptCtx c) => Toggle3D(c, "Nét viền đậm 3D", () => Gfx3D.Silhouettes = !Gfx3D.Silhouettes);

    /// <summary>Bật / tắt một thiết lập 3D (flip trả trạng thái mới), cất và báo cửa sổ vẽ lại.</summary>
    static IEnumerable<Ask> Toggle3D(ScriptCtx c, string what, Func<bool> flip)
    {
        bool on = flip();
        Gfx3DSave("LIGHT");
        c.Note(what + ": " + OnOff(on));
        yield break;
    }

    /// <summary>GRAPHICDISPLAY: hộp thoại của cửa sổ; không có cửa sổ thì gõ thiết lập dạng "khóa=giá trị;…" (az, alt, det, sh, ao, li, bg, sil, silw, edg).</summary>
    static IEnumerable<Ask> GraphicDisplayCmd(ScriptCtx c)
    {
        bool shown = false;
        try { shown = Gfx3DHook?.Invoke("DIALOG") == true; } catch { }
        if (shown) yield break;
        yield return c.Text("thiết lập đồ họa 3D <" + Gfx3D.Save() + ">", Gfx3D.Save());
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        int det = Gfx3D.Detail;
        Gfx3D.Load(c.R.Text);
        Gfx3DSave(det != Gfx3D.Detail ? "DETAIL" : "LIGHT");
        c.Note("Đồ họa 3D: " + Gfx3D.Save());
    }

    /// <summary>Cất thiết lập vào bộ nhớ giao diện rồi báo cửa sổ.</summary>
    static void Gfx3DSave(string what)
    {
        try { UiMem.Set("gfx3d", Gfx3D.Save()); } catch { }
        Gfx3DNotify(what);
    }
}
