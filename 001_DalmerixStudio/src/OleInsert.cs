using ACadSharp.Entities;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Đối tượng OLE từ tệp ảnh: nội dung ảnh (PNG) nằm trong bản vẽ.</summary>
public static class OleInsert
{
    /// <summary>Kích thước điểm ảnh của tệp ảnh; false khi không đọc được.</summary>
    public static bool ImageSize(string path, out int w, out int h)
    {
        w = h = 0;
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec == null) return false;
            w = codec.Info.Width; h = codec.Info.Height;
            return w > 0 && h > 0;
        }
        catch { return false; }
    }

    /// <summary>Khung OLE góc trên trái at, rộng width (cao theo tỉ lệ ảnh), chứa ảnh mã lại thành PNG; null và lý do khi không đọc được.</summary>
    public static Ole2Frame FromImage(string path, XYZ at, double width, out string msg)
    {
        msg = null;
        try
        {
            using var bmp = SKBitmap.Decode(path);
            if (bmp == null || bmp.Width == 0 || bmp.Height == 0) { msg = "không giải mã được ảnh"; return null; }
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
            double h = width * bmp.Height / bmp.Width;
            return new Ole2Frame
            {
                BinaryData = data.ToArray(), UpperLeftCorner = at, LowerRightCorner = new XYZ(at.X + width, at.Y - h, at.Z),
            };
        }
        catch (Exception ex) { msg = ex.Message; return null; }
    }
}
