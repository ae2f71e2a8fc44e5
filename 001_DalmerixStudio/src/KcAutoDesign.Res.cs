namespace Dalmerix.Studio;

public static partial class KcAutoDesign
{
    public sealed partial class TypeRes
    {
        /// <summary>Lực cắt thiết kế lớn nhất của loại dầm (kN); thép yêu cầu / đặt ở mặt dưới (mm²).</summary>
        public double V, ReqBot, ProvBot;
        /// <summary>Lý do đổi tiết diện / thép, từng mục một dòng; ghi chú thêm cho báo cáo.</summary>
        public List<string> Why = new();
        public string Note = "";
        /// <summary>Chiều cao riêng từng nhịp (hsp) mới khi TKKC tăng một nhịp; null = giữ.</summary>
        public string Hsp;
        /// <summary>Loại mới tách ra (tên NewName) thay vì sửa chính loại cũ.</summary>
        public bool NewType;
        /// <summary>Các bản chèn thuộc loại này sau khi ghi kế hoạch.</summary>
        public List<ACadSharp.Entities.Insert> Inserts = new();
    }
}
