using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

/// <summary>
/// Kích hoạt bản quyền qua mạng bằng mã mua LORLEFEN-XXXX-XXXX-XXXX. Bản thay thế: máy chủ kích hoạt không có ở đây,
/// nên mọi yêu cầu đều bị từ chối; kích hoạt ngoại tuyến (<see cref="LorlefenLic.Activate"/>) vẫn như cũ.
/// </summary>
public static class LorlefenOnline
{
    /// <summary>Mã mua viết chuẩn (chữ hoa, có gạch nối); null khi chuỗi không phải mã mua.</summary>
    public static string NormKey(string raw)
    {
        var m = Regex.Match(Regex.Replace(raw ?? "", @"\s", "").ToUpperInvariant(), "^LORLEFEN-?([A-Z0-9]{4})-?([A-Z0-9]{4})-?([A-Z0-9]{4})$");
        return m.Success ? "LORLEFEN-" + m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value : null;
    }

    /// <summary>Gửi mã mua lên máy chủ kích hoạt; luôn từ chối (không có máy chủ).</summary>
    public static bool Activate(string raw, out string msg)
    {
        msg = NormKey(raw) == null ? "mã mua không đúng dạng LORLEFEN-XXXX-XXXX-XXXX"
            : "không kết nối được máy chủ kích hoạt — dùng mã kích hoạt 112 ký tự cho mã máy " + LorlefenLic.MachineCode();
        return false;
    }
}
