using System.IO;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia.Controls;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Tuỳ chọn chèn cửa đi / cửa sổ.
    /// </summary>
    public sealed class DoorOpts
    {
        /// <summary>
        /// Any value other than 2 is treated as a door, with the defaults for a door.
        /// </summary>
        public int Family = 1; // 1 cửa đi · 2 cửa sổ
        public double Dist = 100;
        public double Height = 2200;
        public string Code = "AUTO"; // mã cửa cho nhãn
        public string Floor = "T1";
        public string Material = "GO"; // vật liệu hiển thị: GO / NHOM KINH ...
        public bool Label = true; // thêm nhãn mã cửa
        public double Width;
        public double Thick;
        public int Mode;
        public double Sill;
        /// <summary>
        /// Windows start at 1400 high on a 900 sill with aluminium and glass; other families keep
        /// the field defaults.
        /// </summary>
        public static DoorOpts For(int family) => family == 2
            ? new DoorOpts { Family = 2, Height = 1400, Sill = 900, Material = "NHOM KINH" }
            : new DoorOpts { Family = family };
    }

    public sealed class DoorSample
    {
        public string File, Name, View;
        public CadDocument Doc;
        public Insert Ins;
        public BlockRecord Def;
        public int Family;
        public override string ToString() => Name + (string.IsNullOrEmpty(View) ? "" : " — " + View);
    }
}
