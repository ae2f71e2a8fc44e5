using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Ảnh phối cảnh của mô hình: máy ảnh đặt tên (mắt + đích, hoặc hướng + chiều cao khung song song) và màu mặc định theo lớp 3D.</summary>
public static partial class KtRender3D
{
    /// <summary>Máy ảnh dựng ảnh: Eye + Target (phối cảnh, FovDeg) hoặc Dir + OrthoH (song song, chiều cao khung mm); Aspect = rộng / cao.</summary>
    public sealed class RenderCam
    {
        public double[] Eye, Target, Dir;
        public double FovDeg = 50, OrthoH, Aspect = 1.5;
        public string Name = "";
    }

    /// <summary>Màu mặc định của cấu kiện theo lớp 3D.</summary>
    public static SKColor MatOf(string layer) => (layer ?? "").ToUpperInvariant() switch
    {
        "KT-3D-SAN" => new SKColor(214, 212, 205),
        "KT-3D-COT" => new SKColor(242, 240, 234),
        "KT-3D-DAM" => new SKColor(214, 212, 205),
        "KT-3D-THANG" => new SKColor(142, 142, 140),
        "KT-3D-LANCAN" => new SKColor(242, 240, 234),
        "KT-3D-MAI" => new SKColor(168, 78, 50),
        "KT-3D-CUA" => new SKColor(132, 88, 58),
        "KT-3D-KINH" => new SKColor(150, 190, 214),
        "KT-3D-TRAN" => new SKColor(244, 242, 236),
        "KT-3D-MONG" => new SKColor(169, 170, 168),
        _ => new SKColor(238, 233, 222),
    };
}
