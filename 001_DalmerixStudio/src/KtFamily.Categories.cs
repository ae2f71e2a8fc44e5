namespace Dalmerix.Studio
{
    public static partial class KtFamily
    {
        /// <summary>Family categories (Def.Category) and their names, in the same order; the first is the default.</summary>
        public static readonly string[] Categories = { "NOITHAT", "CUA", "CUASO", "TAICHO" };
        public static readonly string[] CategoryNames = { "Nội thất", "Cửa đi", "Cửa sổ", "Mô hình tại chỗ" };
    }
}
