/*
 * Keeps a library of named render materials in three layers. The layers are a fixed built-in
 * array, a per-user tab-separated text file shared by all drawings, and per-drawing records in one
 * branch of the drawing's root dictionary. All merges them so that the drawing overrides the user
 * file and the user file overrides the built-ins; an empty drawing record hides a name. Entities
 * carry only a material name, so changing a material reaches every entity that names it, and
 * Rename rewrites those names inside the same undo group. Drawing writes go through CadEditor
 * do/undo pairs, while the user file is cached by path and write time under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Thư viện vật liệu bản vẽ. Tên là chỗ nối: phần tử gán theo tên, đổi vật liệu ở một chỗ thì mọi phần tử cùng tên ăn theo.
    /// Lưu vào từ điển đối tượng của bản vẽ.
    /// </summary>
    public static class KtMaterials
    {
        /// <summary>
        /// Tag under which Of reads, and Assign and Rename write, the material name carried by an
        /// entity.
        /// </summary>
        public const string App = "LORLEFEN_MAT";
        /// <summary>
        /// Name of the root-dictionary entry that holds one XRecord per material stored in this
        /// drawing.
        /// </summary>
        public const string Dict = "LORLEFEN_MATERIALS";

        /// <summary>
        /// Thư viện của tôi: vật liệu cất vào máy, dùng cho mọi bản vẽ. UserLibPath trỏ sang file khác (thử tay, kiểm thử).
        /// </summary>
        public static string UserLibPath;
        /// <summary>
        /// Guards ulCache, ulFor and ulTime together, so a reader never sees a cache paired with
        /// another file's path or time.
        /// </summary>
        private static readonly object ULock = new object();
        /// <summary>
        /// Last parsed user library; UserLib hands out copies, so callers may mutate what they get
        /// without touching this map.
        /// </summary>
        private static Dictionary<string, string> ulCache;
        /// <summary>
        /// Path and last-write UTC time that ulCache was read from; the cache is reused only when
        /// both still match the current file.
        /// </summary>
        private static string ulFor; private static DateTime ulTime;

        /// <summary>
        /// UseDialog treats this hook as switched on only while it is non-null.
        /// </summary>
        public static Func<CadEditor, bool, string, string> DialogHook;
        public static Func<bool> DialogOk;

        /// <summary>
        /// True only when DialogHook is set and DialogOk is either unset or returns true.
        /// </summary>
        public static bool UseDialog => DialogHook != null && (DialogOk == null || DialogOk());

        // Tên + danh mục + màu + họa tiết + kích thước ô + mạch + màu mạch + độ trong suốt.
        private static DMat M(string name, string cat, int rgb, int pat = 0, double w = 600, double h = 600, double j = 3,
                              int jrgb = -1, double a = 1)
            => new DMat { Name = name, Cat = cat, Rgb = rgb, Pat = pat, W = w, H = h, Joint = j, JointRgb = jrgb, Alpha = a };

        // Nguồn sáng: Lum = độ chói tự phát. Màu theo nhiệt độ màu.
        private static DMat L(string name, double k, double lum) => new DMat
        {
            Name = name, Cat = "Đèn", Rgb = KtLights.Kelvin(k), Lum = lum
        };

        // =================== Loại sẵn ===================
        private static readonly DMat[] Defaults = new[] {
            // --- Sơn ---
            M("Sơn trắng","Sơn",0xF2F0EA),
            M("Sơn trắng ngà","Sơn",0xF3EDDC),
            M("Sơn kem","Sơn",0xEEE9DE),
            M("Sơn be","Sơn",0xE4D6BC),
            M("Sơn xám nhạt","Sơn",0xD6D6D2),
            M("Sơn xám ghi","Sơn",0x9A9B98),
            M("Sơn xám đậm","Sơn",0x5E6063),
            M("Sơn vàng nhạt","Sơn",0xF1E3B8),
            M("Sơn vàng nghệ","Sơn",0xE3B04B),
            M("Sơn cam đất","Sơn",0xC8794A),
            M("Sơn hồng phấn","Sơn",0xEBCFC8),
            M("Sơn đỏ đô","Sơn",0x8E2A2A),
            M("Sơn xanh ngọc nhạt","Sơn",0xBFDCD3),
            M("Sơn xanh dương nhạt","Sơn",0xBCD3E6),
            M("Sơn xanh navy","Sơn",0x2E3F5C),
            M("Sơn xanh lá nhạt","Sơn",0xCFDDB8),
            M("Sơn xanh rêu","Sơn",0x7D8B62),
            M("Sơn nâu socola","Sơn",0x6B4A3A),
            M("Sơn đen","Sơn",0x2B2B2B),
            M("Sơn ngoài trời trắng","Sơn",0xEFEDE6),
            M("Sơn ngoài trời ghi","Sơn",0xC8C6BE),
            M("Sơn ngoài trời vàng kem","Sơn",0xEAD9A8),
            M("Sơn gai (sần)","Sơn",0xE8E2D4,13,3),
            M("Sơn đá (giả đá)","Sơn",0xD3C8B5,13,4),
            M("Sơn giả bê tông","Sơn",0xB9B8B3,6),

            // --- Khối xây (họa tiết xếp mạch) ---
            M("Gạch xây","Khối xây",0xB0603E,1,230,75,10,0xC8C0B4),
            M("Gạch đỏ mạch xám","Khối xây",0x9C4A32,1,230,75,10,0x9E9A92),
            M("Gạch nung sẫm màu","Khối xây",0x7E3B2C,1,230,75,10,0xB8B0A4),
            M("Gạch thẻ ốp","Khối xây",0xB5683F,1,240,60,8,0xD8D2C8),
            M("Gạch thẻ nâu","Khối xây",0x8A5A3C,1,240,60,8,0xCFC6B8),
            M("Gạch thẻ xám","Khối xây",0x8C8A86,1,240,60,8,0xCCCAC4),
            M("Gạch không nung xám","Khối xây",0xA3A29D,1,230,75,10,0xBDBBB5),
            M("Gạch block bê tông","Khối xây",0x9FA0A0,1,400,200,10,0xB5B5B2),
            M("Gạch bê tông khí (AAC)","Khối xây",0xE2E1DB,1,600,200,3,0xCFCEC8),
            M("Gạch kính","Khối xây",0x9CC4D4,2,200,200,10,0xE6E6E2,0.55),

            // --- Bê tông, vữa ---
            M("Bê tông","Bê tông, vữa",0xD6D4CD,6),
            M("Bê tông xám","Bê tông, vữa",0xBABEC4,6),
            M("Bê tông trần","Bê tông, vữa",0xA9AAA8,6),
            M("Bê tông mài bóng","Bê tông, vữa",0xC9C7C1,10,7,7,2.2,0xA9A6A0),
            M("Bê tông vân ván khuôn","Bê tông, vữa",0xA7A8A6,2,1200,150,1,0x8E8F8D),
            M("Bê tông tấm 1200×600","Bê tông, vữa",0xB2B3B0,2,1200,600,2,0x8C8D8A),
            M("Vữa xi măng (chưa sơn)","Bê tông, vữa",0xBDB9AF,6),
            M("Xi măng láng nền","Bê tông, vữa",0xADABA5,6),

            // --- Ốp lát ---
            M("Gạch lát 300×300 nhám xám","Ốp lát",0xA9A7A2,2,300,300,3,0x8A8884),
            M("Gạch lát 400×400 kem","Ốp lát",0xE2D7C2,2,400,400,3,0xB5AB98),
            M("Gạch lát 500×500 be","Ốp lát",0xD8C9AE,2,500,500,3,0xAE9F86),
            M("Gạch lát 600×600 kem","Ốp lát",0xE6DDCB,2,600,600,2,0xB8AF9E),
            M("Gạch lát 600×600 trắng bóng","Ốp lát",0xF1F0EC,2,600,600,2,0xD2D1CC),
            M("Gạch lát 600×600 xám","Ốp lát",0xD0CFCB,2,600,600,2,0xA9A8A4),
            M("Gạch lát 600×600 vân đá","Ốp lát",0xE9E6DF,11,600,600,2,0xB8B4AC),
            M("Gạch lát 800×800 xám","Ốp lát",0xC9C8C4,2,800,800,2,0x9C9B97),
            M("Gạch lát 800×800 kem","Ốp lát",0xDDD2BE,2,800,800,2,0xB3A893),
            M("Gạch lát 800×800 trắng vân đá","Ốp lát",0xF0EEE9,11,800,800,2,0xC4BFB6),
            M("Gạch lát 600×1200 xám xi măng","Ốp lát",0xB8B6B1,2,1200,600,2,0x96948F),
            M("Gạch vân gỗ 150×800","Ốp lát",0xB48A60,3,800,150,2,0x8B6A4A),
            M("Gạch ốp trắng 300×600","Ốp lát",0xF4F4F0,2,300,600,2,0xC9C9C4),
            M("Gạch ốp 300×600 xám","Ốp lát",0xC9C9C5,2,300,600,2,0xA3A39F),
            M("Gạch ốp 300×600 xanh nhạt","Ốp lát",0xB9D4D8,2,300,600,2,0xE2E6E6),
            M("Gạch ốp 300×600 vân đá trắng","Ốp lát",0xEEECE6,11,300,600,2,0xC6C1B8),
            M("Gạch thẻ ốp trắng 75×300","Ốp lát",0xF2F1EC,1,300,75,2,0xC8C6C0),
            M("Gạch thẻ ốp xanh 75×300","Ốp lát",0x7FA3A8,1,300,75,2,0xE4E6E4),
            M("Gạch mosaic 25×25 xanh (bể bơi)","Ốp lát",0x4FA7C6,2,25,25,2,0xE8EEF0),
            M("Gạch mosaic 25×25 trắng","Ốp lát",0xF0F0EE,2,25,25,2,0xC6C6C2),
            M("Gạch mosaic 50×50 xám","Ốp lát",0x9EA2A3,2,50,50,3,0xD6D8D8),
            M("Gạch bông 200×200 xanh","Ốp lát",0xE9E2D0,15,200,200,1,0x3E6E8C),
            M("Gạch bông 200×200 đỏ","Ốp lát",0xE8DFCB,15,200,200,1,0xA8432F),
            M("Gạch bông 200×200 đen trắng","Ốp lát",0xEDEBE5,15,200,200,1,0x2E2E2E),
            M("Gạch lục giác trắng","Ốp lát",0xEDEBE6,9,200,200,3,0xBDBBB5),
            M("Gạch lục giác xi măng","Ốp lát",0xA8A7A3,9,200,200,3,0x868581),
            M("Gạch lục giác đất nung","Ốp lát",0xC47A55,9,200,200,4,0xD9D0C2),
            M("Gạch đất nung lát sân 300×300","Ốp lát",0xB9663F,2,300,300,8,0xC9BFB0),
            M("Gạch thẻ lát xương cá","Ốp lát",0xB36A47,8,240,60,3,0xC9C0B2),
            M("Gạch terrazzo","Ốp lát",0xE3DED4,10,10,10,2,0x8F8A80),

            // --- Đá ---
            M("Đá granite xám","Đá",0x8E8E8C,4,600,300,2,0x6E6E6C),
            M("Đá granite đen kim sa","Đá",0x2A2A2C,10,3,3,1.2,0xB9B3A2),
            M("Đá granite trắng muối tiêu","Đá",0xDCDAD5,10,5,5,0,0x3C3C3C),
            M("Đá granite đỏ ruby","Đá",0x8A3A34,10,5,5,0,0x2D2222),
            M("Đá granite xám lông chuột","Đá",0x8E8E8C,10,4,4,0,0x5A5A58),
            M("Đá marble trắng","Đá",0xF1EFEA,11,1200,600,1,0xA9A49C),
            M("Đá marble kem","Đá",0xE7DCC6,11,1200,600,1,0xC2A983),
            M("Đá marble đen vân trắng","Đá",0x2C2C2E,11,1200,600,1,0xD8D6D0),
            M("Đá marble xanh","Đá",0x3F5E50,11,1200,600,1,0xA9C1B3),
            M("Đá thạch anh trắng","Đá",0xECEAE5,10,3,3,0,0xBDB8AF),
            M("Đá ốp vàng","Đá",0xD2BC92,4,600,300,2,0xA89470),
            M("Đá travertine","Đá",0xD8C7A6,4,600,300,2,0xB9A685),
            M("Đá ong","Đá",0xB3693C,4,400,200,6,0x7C4A30),
            M("Đá xanh Thanh Hóa","Đá",0x5F6B70,4,600,300,2,0x4F585C),
            M("Đá bazan đen","Đá",0x3A3B3D,4,400,200,3,0x2A2B2D),
            M("Đá slate xám","Đá",0x6C6E70,4,600,300,3,0x4C4E50),
            M("Đá chẻ ốp tường xám","Đá",0x8D8B85,14,150,150,10,0x5E5C58),
            M("Đá chẻ vàng","Đá",0xB9A57D,14,150,150,10,0x6E6450),
            M("Đá cuội","Đá",0xC3BBAE,14,60,60,6,0x6B655C),
            M("Đá rửa","Đá",0xB9B2A4,13,8,600,3,-1,1),
            M("Đá mài (terrazzo)","Đá",0xE5E1D8,10,12,12,2.5,0x6E6A62),

            // --- Gỗ ---
            M("Sàn gỗ","Gỗ",0xB07D4F,3,1200,120,1,0x7A5232),
            M("Sàn gỗ sồi tự nhiên","Gỗ",0xC49A6C,3,1200,150,1,0x8E6A45),
            M("Sàn gỗ sồi trắng","Gỗ",0xD9C4A3,3,1200,150,1,0xA99472),
            M("Sàn gỗ óc chó","Gỗ",0x6E4A33,3,1200,150,1,0x4A3122),
            M("Sàn gỗ công nghiệp xám","Gỗ",0xA69F95,3,1200,190,1,0x7E776E),
            M("Sàn gỗ xương cá","Gỗ",0xC09068,8,600,100,1,0x8A6448),
            M("Sàn gỗ xương cá óc chó","Gỗ",0x72503A,8,600,100,1,0x4D3424),
            M("Gỗ tự nhiên (cửa)","Gỗ",0x84583A,3,2200,160,0,-1),
            M("Gỗ lim nâu đỏ","Gỗ",0x6A3B26,3,2000,180,0,-1),
            M("Gỗ teak","Gỗ",0xA8743F,3,2000,180,0,-1),
            M("Gỗ thông","Gỗ",0xD9B27E,3,2000,180,0,-1),
            M("Gỗ tre ép","Gỗ",0xCDAA6E,3,1800,100,1,0xA88850),
            M("Ván ốp gỗ ngang","Gỗ",0xB88A5C,3,2400,150,3,0x6E4E32),
            M("Lam gỗ ốp tường","Gỗ",0xA97B52,12,60,60,8,0x4A3828),
            M("Ván MDF","Gỗ",0xCDB896,6,600,600,3,-1),
            M("Sàn gỗ ngoài trời (decking)","Gỗ",0x8C6A4E,3,2400,140,6,0x3A2E26),

            // --- Kim loại ---
            M("Nhôm trắng","Kim loại",0xE4E6E8,0,600,600,3,-1),
            M("Nhôm xám","Kim loại",0x5E6268,0,600,600,3,-1),
            M("Nhôm xước bạc","Kim loại",0xB9BCC0,16,600,600,3,-1),
            M("Nhôm vân gỗ","Kim loại",0x9C6E48,3,3000,120,0,-1),
            M("Thép sơn đen","Kim loại",0x3A3C40,0,600,600,3,-1),
            M("Thép mạ kẽm","Kim loại",0xA9ADB0,16,600,600,3,-1),
            M("Thép gỉ (corten)","Kim loại",0x8A4A2A,6,600,600,3,-1),
            M("Inox","Kim loại",0xC4C6CC,0,600,600,3,-1),
            M("Inox xước","Kim loại",0xC8CACE,16,600,600,3,-1),
            M("Đồng đỏ","Kim loại",0xB87333,16,600,600,3,-1),
            M("Đồng thau","Kim loại",0xC9A64A,16,600,600,3,-1),
            M("Tôn sóng xanh","Kim loại",0x3E6C8E,12,76,76,0,-1),
            M("Tôn sóng đỏ","Kim loại",0x9A3A2E,12,76,76,0,-1),
            M("Tôn sóng xám","Kim loại",0x8E9296,12,76,76,0,-1),
            M("Tôn lạnh bạc","Kim loại",0xC7CACC,12,250,250,0,-1),
            M("Tấm ốp nhôm alu xám","Kim loại",0x7C8086,2,1220,2440,10,0x2A2C30),
            M("Tấm ốp nhôm alu trắng","Kim loại",0xECEDEE,2,1220,2440,10,0x2A2C30),

            // --- Kính (trong suốt) ---
            M("Kính trong","Kính",0x96BED6,0,600,600,3,-1,0.36),
            M("Kính siêu trong","Kính",0xB8D8E2,0,600,600,3,-1,0.25),
            M("Kính xanh","Kính",0x6FA3B8,0,600,600,3,-1,0.5),
            M("Kính trà","Kính",0x9A7A55,0,600,600,3,-1,0.5),
            M("Kính xám khói","Kính",0x5E666C,0,600,600,3,-1,0.45),
            M("Kính mờ (phun cát)","Kính",0xDDE5E8,0,600,600,3,-1,0.8),
            M("Kính phản quang xanh","Kính",0x4E7A93,0,600,600,3,-1,0.7),
            M("Gương","Kính",0xD9DEE2,0,600,600,3,-1,1),

            // --- Nguồn sáng (nhiệt độ màu Kelvin) ---
            L("Đèn phát sáng trắng ấm 3000K", 3000, 2500),
            L("Đèn phát sáng trắng 4000K", 4000, 2500),
            L("Đèn hắt LED vàng 2700K", 2700, 1200),

            // --- Mái ---
            M("Ngói đỏ","Mái",0xA84E32,5,330,260,0,-1),
            M("Ngói nâu","Mái",0x6E4636,5,330,260,0,-1),
            M("Ngói xám đen","Mái",0x4A4D52,5,330,260,0,-1),
            M("Ngói xanh rêu","Mái",0x4E6650,5,330,260,0,-1),
            M("Ngói phẳng ghi","Mái",0x6E7176,1,400,330,5,0x3C3E42),
            M("Ngói âm dương","Mái",0x9A5A3E,5,200,180,0,-1),
            M("Ngói men xanh lưu ly","Mái",0x2F6E73,5,300,250,0,-1),
            M("Mái lá","Mái",0xA08A5A,12,40,40,0,-1),
            M("Mái bê tông chống thấm","Mái",0x9E9D99,6,600,600,3,-1),

            // --- Trần ---
            M("Thạch cao trắng","Trần",0xF4F2EC,0,600,600,3,-1),
            M("Trần thạch cao khung nổi 600×600","Trần",0xE9E8E2,2,600,600,15,0xF7F7F5),
            M("Trần nhựa ốp lam","Trần",0xEFEFEB,12,180,180,2,0xC8C8C4),
            M("Trần nhôm lam","Trần",0xD7D9DB,12,100,100,10,0x2A2C30),
            M("Trần lam gỗ","Trần",0xA97B52,12,80,80,20,0x2E2A26),
            M("Trần ván gỗ","Trần",0xB88A5C,3,2400,120,2,0x6E4E32),

            // --- Nội thất (bọc vải/da/nhựa) ---
            M("Vải bố be","Nội thất",0xCBBFA8,6,600,600,3,-1),
            M("Vải xám","Nội thất",0x8E8F92,6,600,600,3,-1),
            M("Vải xanh navy","Nội thất",0x34405A,6,600,600,3,-1),
            M("Da nâu","Nội thất",0x6B4330,6,600,600,3,-1),
            M("Da đen","Nội thất",0x2B2A2A,6,600,600,3,-1),
            M("Thảm xám","Nội thất",0x7E7C78,13,2,600,3,-1),
            M("Nhựa trắng bóng","Nội thất",0xF4F4F2,0,600,600,3,-1),
            M("Nhựa đen","Nội thất",0x222325,0,600,600,3,-1),
            M("Sứ trắng","Nội thất",0xF6F6F4,0,600,600,3,-1),
            M("Laminate trắng","Nội thất",0xEEEDEA,0,600,600,3,-1),
            M("Laminate vân gỗ sồi","Nội thất",0xC4A27A,3,2000,300,0,-1),
            M("Acrylic đỏ bóng","Nội thất",0xA62B2B,0,600,600,3,-1),

            // --- Ngoại thất ---
            M("Cỏ","Ngoại thất",0x7DA453,6,600,600,3,-1),
            M("Cỏ nhân tạo","Ngoại thất",0x5E9A3C,13,3,600,3,-1),
            M("Đất","Ngoại thất",0x7A5B3E,13,6,600,3,-1),
            M("Cát vàng","Ngoại thất",0xD6C08E,13,2,600,3,-1),
            M("Sỏi trắng","Ngoại thất",0xE3E0D8,13,25,600,3,-1),
            M("Sỏi đen","Ngoại thất",0x4A4A4A,13,25,600,3,-1),
            M("Đá dăm xám","Ngoại thất",0x8E8C88,13,30,600,3,-1),
            M("Nhựa đường","Ngoại thất",0x3C3D3F,13,4,600,3,-1),
            M("Gạch block tự chèn xám","Ngoại thất",0x9B9995,8,200,100,3,0x6E6C68),
            M("Gạch block tự chèn đỏ","Ngoại thất",0xA2563C,1,200,100,3,0x6E4A3A),
            M("Gạch lát vỉa hè 400×400","Ngoại thất",0xBFB6A6,2,400,400,4,0x8E877C),
            M("Đá lát sân xám","Ngoại thất",0x8E8C86,4,600,300,8,0x6C6A64),
            M("Bê tông đổ tại chỗ (có khe co)","Ngoại thất",0xA9A6A0,2,1500,1500,10,0x6E6C68),
            M("Nước (hồ, bể)","Ngoại thất",0x3E86A8,0,600,600,3,-1,0.6),

            // --- Khác ---
            M("Xốp cách nhiệt (EPS)","Khác",0xEEEEEA,13,4,600,3,-1),
            M("Bông khoáng cách nhiệt","Khác",0xD9C37A,13,5,600,3,-1),
            M("Màng chống thấm","Khác",0x5B5D60,0,600,600,3,-1),
        };

        // Tên các mục mặc định.
        private static readonly HashSet<string> DefaultSet = new HashSet<string>(Defaults.Select(d => d.Name),
                                                                  StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by RGB value and locked on itself in Plain; it grows by one entry per distinct
        /// colour requested and is never cleared.
        /// </summary>
        private static readonly Dictionary<int, DMat> PlainCache = new Dictionary<int, DMat>();

        /// <summary>
        /// Built-in names in array order only, re-enumerated on each use; user-library and drawing
        /// entries are not included.
        /// </summary>
        public static IEnumerable<string> DefaultNames => Defaults.Select(d => d.Name);

        // =================== Lưu trữ (từ điển XRecord, nhánh riêng Dict) ===================
        static CadDictionary Root(CadDocument doc, bool make)
        {
            // Read paths pass make=false, so looking up materials never adds an empty branch to a
            // drawing that has none.
            if (doc.RootDictionary.TryGetEntry(Dict, out CadDictionary d)) return d;
            if (!make) return null;
            d = new CadDictionary(Dict);
            doc.RootDictionary.Add(d);
            return d;
        }
        /// <summary>
        /// Record key is "M_" plus URL-safe Base64 of the UTF-8 name with padding stripped; for
        /// example "A" gives bytes 0x41, then "QQ==", then "M_QQ". Different letter case gives a
        /// different key, even though Stored matches names case-insensitively.
        /// </summary>
        static string KeyOf(string name) => "M_" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name ?? "")).Replace('/', '_').Replace('+', '-').TrimEnd('=');

        // tên (không phân biệt hoa/thường) → thông số đã cất trong bản vẽ, chưa giải mã.
        static Dictionary<string, string> Stored(CadDocument doc)
        {
            // Names compare case-insensitively, so a lookup finds "sơn trắng" under the stored
            // "Sơn trắng".
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null document or a drawing without the branch both yield an empty map, meaning
            // nothing is overridden or hidden.
            var root = doc == null ? null : Root(doc, false);
            if (root == null) return m;
            foreach (var it in root)
                if (it is XRecord xr)
                {
                    // Reads code-300 entries in order; the first holds the display name and the
                    // second holds the encoded spec, as WriteRec writes them.
                    var f = xr.Entries.Where(e => e.Code == 300).Select(e => Convert.ToString(e.Value, CI) ?? "").ToList();
                    // Records without a name are skipped; a record with no second entry maps to
                    // "", which All treats as hidden. If two records share a name, the later one
                    // wins.
                    if (f.Count >= 1 && f[0].Length > 0) m[f[0]] = f.Count >= 2 ? f[1] : "";
                }
            return m;
        }

        /// <summary>Mục có trong danh mục vật liệu mặc định (không tính bản của mình cất trùng tên).</summary>
        public static bool IsDefault(string name) => name != null && DefaultSet.Contains(name.Trim());

        /// <summary>Danh mục hiện dùng của bản vẽ = loại sẵn + thư viện của tôi + mục cất riêng trong bản vẽ. Bản vẽ đè
        /// thư viện của tôi, thư viện của tôi đè loại sẵn.</summary>
        public static List<DMat> All(CadDocument doc)
        {
            // Result order is built-ins in array order, then user-only names, then drawing-only
            // names, each of the last two sorted by current culture.
            var stored = Stored(doc);                                     // phần đã cất trong bản vẽ
            var ul = UserLib();                                           // thư viện của tôi
            var outL = new List<DMat>();
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // DMat.Decode returning null drops that entry from the list, so one bad spec does not
            // break the rest.
            Action<string, string> take = (n, s) => { var m = DMat.Decode(n, s); if (m != null) outL.Add(m); }; // mục hỏng bỏ qua
            foreach (var d in Defaults)
            {
                // Every built-in name is marked taken up front, so user or drawing entries with
                // the same name are never listed twice.
                taken.Add(d.Name);
                // A drawing record beats the user file. An empty spec leaves the name out of this
                // drawing entirely, and the built-in is not used as a fallback.
                if (stored.TryGetValue(d.Name, out var s)) { if (s.Length > 0) take(d.Name, s); continue; }  // rỗng = giấu khỏi bản vẽ này
                if (ul.TryGetValue(d.Name, out s)) { take(d.Name, s); continue; }
                // Cloned so that callers editing the result cannot change the shared Defaults
                // entries.
                outL.Add(d.Clone());
            }
            // taken.Add fails for names already emitted as built-ins, so only names that exist
            // just in the user file reach the body.
            foreach (var kv in ul.OrderBy(k => k.Key, StringComparer.CurrentCulture))
                if (taken.Add(kv.Key))
                {
                    // A drawing record still overrides the user spec here, and an empty record
                    // hides the user entry in this drawing.
                    if (stored.TryGetValue(kv.Key, out var s)) { if (s.Length > 0) take(kv.Key, s); }
                    else take(kv.Key, kv.Value);
                }
            // Only drawing-only names remain; empty records are skipped because there is nothing
            // left for them to hide.
            foreach (var kv in stored.OrderBy(k => k.Key, StringComparer.CurrentCulture))
                if (kv.Value.Length > 0 && taken.Add(kv.Key)) take(kv.Key, kv.Value);
            return outL;
        }

        /// <summary>Nguồn gốc 3 bậc: 0 bản sẵn · 1 thư viện của tôi · 2 bản vẽ.</summary>
        public static int Origin(CadDocument doc, string name)
        {
            // Blank names report origin 0, the built-in level.
            if (string.IsNullOrWhiteSpace(name)) return 0;
            var k = name.Trim();
            // A non-empty drawing record gives 2, otherwise a user-file entry gives 1. For
            // example, a name hidden in the drawing ("") but present in the user file reports 1.
            return Stored(doc).TryGetValue(k, out var s) && s.Length > 0 ? 2 : (UserLib().ContainsKey(k) ? 1 : 0);
        }

        /// <summary>
        /// Falls back to thuvien.txt in ImageDir when no UserLibPath is set.
        /// </summary>
        private static string ULibFile => UserLibPath ?? Path.Combine(ImageDir, "thuvien.txt");

        /// <summary>Thư viện của tôi: tên → thông số; đọc lại khi file đổi.</summary>
        public static Dictionary<string, string> UserLib() => UserLib(out _);

        /// <summary>Như trên; <paramref name="bad"/> cho biết file có mà đọc lỗi.</summary>
        private static Dictionary<string, string> UserLib(out bool bad)
        {
            // Case-insensitive like Stored, so the user file and drawing records agree on which
            // names collide.
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bad = false;
            try
            {
                var f = ULibFile;
                // A missing file is not an error: it yields an empty library with bad left false.
                if (!File.Exists(f)) return o;
                // Taken before reading so the cache is stamped with the time the file had when it
                // was read.
                var t = File.GetLastWriteTimeUtc(f);
                // A cache hit returns a fresh copy, so callers such as SaveToUserLib can edit it
                // before writing back.
                lock (ULock) if (ulCache != null && ulFor == f && ulTime == t) return new Dictionary<string, string>(ulCache, StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(f, System.Text.Encoding.UTF8))
                {
                    // Each line is "name<TAB>spec"; lines without a tab, or starting with one (i
                    // <= 0), are ignored.
                    int i = line.IndexOf('\t');
                    if (i <= 0) continue;
                    var k = line.Substring(0, i).Trim(); var v = line.Substring(i + 1).Trim();
                    // Entries with an empty name or empty spec are dropped, and a later line with
                    // the same name replaces an earlier one.
                    if (k.Length > 0 && v.Length > 0) o[k] = v;
                }
                // Stores a copy, so the map returned to this caller is not shared with the cache.
                lock (ULock) { ulCache = new Dictionary<string, string>(o, StringComparer.OrdinalIgnoreCase); ulFor = f; ulTime = t; }
            }
            catch { bad = true; }
            // When reading throws, bad is true and o holds whatever lines were parsed before the
            // failure.
            return o;
        }

        /// <summary>
        /// Returns null on success and an error message otherwise; callers pass that result
        /// straight back to their own callers.
        /// </summary>
        private static string WriteUserLib(Dictionary<string, string> d)
        {
            try
            {
                var f = ULibFile;
                // Creates the folder first, because ImageDir may not exist yet on a first save.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(f));
                // Writes sorted lines as UTF-8 without a byte-order mark, in the same tab format
                // that UserLib parses.
                File.WriteAllLines(f, d.OrderBy(k => k.Key, StringComparer.CurrentCulture).Select(k => k.Key + "\t" + k.Value), new System.Text.UTF8Encoding(false));
                // Dropping the cache forces a re-read even if the file's write time did not
                // visibly change.
                lock (ULock) ulCache = null;                              // lần sau đọc lại file
                return null;
            }
            catch (Exception ex) { return "Không ghi được thư viện của tôi: " + ex.Message; }
        }

        /// <summary>Cất vào THƯ VIỆN CỦA TÔI (file txt, dùng cho mọi bản vẽ). Đổi ở bản vẽ không động đến thư viện của tôi;
        /// muốn thư viện của tôi cập nhật theo thì cất lại bằng cách này.</summary>
        public static string SaveToUserLib(DMat m)
        {
            // Names are trimmed before use, so leading and trailing spaces do not make a separate
            // entry.
            if (m == null || string.IsNullOrWhiteSpace(m.Name)) return "Vật liệu cần có tên";
            // A tab is rejected as well, because it is the separator in the library file and would
            // split the name on reading.
            if (m.Name.Length > 120 || m.Name.Contains("|") || m.Name.Contains("@") || m.Name.Contains("\t"))
                return "Tên vật liệu quá dài hoặc có ký tự | @";
            var d = UserLib(out bool bad);
            // Refuses to write after a failed read, so a partial read cannot overwrite the file
            // and lose entries.
            if (bad) return "Không đọc được thư viện của tôi";
            // Adds or replaces the entry; the rest of the file is rewritten unchanged apart from
            // sorting.
            d[m.Name.Trim()] = m.Encode();
            return WriteUserLib(d);
        }

        /// <summary>Xóa khỏi thư viện của tôi. Bản mặc định còn lại thì trở về loại sẵn.</summary>
        public static string RemoveFromUserLib(string name)
        {
            // Same guard as SaveToUserLib: nothing is written when the file could not be read
            // completely.
            var d = UserLib(out bool bad);
            if (bad) return "Không đọc được thư viện của tôi";
            // Removal is case-insensitive through the dictionary comparer; a missing or null name
            // returns a message and leaves the file untouched.
            if (name == null || !d.Remove(name.Trim())) return "Không có vật liệu \"" + name + "\" trong thư viện của tôi";
            return WriteUserLib(d);
        }

        /// <summary>Cất mục của thư viện của tôi vào bản vẽ, để bản vẽ giữ vật liệu dù thư viện của tôi đổi sau đó.</summary>
        public static void EnsureInDoc(CadEditor ed, string name)
        {
            // Built-in names need no drawing record, since All always supplies them unless hidden.
            if (ed == null || string.IsNullOrWhiteSpace(name) || IsDefault(name)) return;
            name = name.Trim();
            // Any existing record, including an empty hiding one, counts as present and is left
            // alone.
            if (Stored(ed.Doc).ContainsKey(name)) return;                 // đã có trong bản vẽ
            if (!UserLib().TryGetValue(name, out var s)) return;          // không có trong thư viện của tôi
            var m = DMat.Decode(name, s);
            // Goes through Put, so the copy is a normal undoable step; an undecodable spec is
            // skipped without any error.
            if (m != null) Put(ed, m);
        }

        /// <summary>Bảng tên → bản hiện hành, làm một lần rồi dùng lại.</summary>
        public static Dictionary<string, DMat> Snapshot(CadDocument doc)
        {
            // Built from one All call; a caller that needs many lookups pays for the merge once
            // and then uses Resolve or ForFloor.
            var o = new Dictionary<string, DMat>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in All(doc)) o[m.Name] = m;
            return o;
        }

        /// <summary>
        /// Rebuilds the full merged list on every call, and a hidden name is not found.
        /// </summary>
        public static DMat Get(CadDocument doc, string name)
            => string.IsNullOrWhiteSpace(name) ? null : All(doc).FirstOrDefault(m => string.Equals(m.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The spec selects the outcome: null deletes the record, "" writes a hiding record, and
        /// any other text stores that material.
        /// </summary>
        static void WriteRec(CadDocument doc, string name, string spec)
        {
            var d = Root(doc, true);
            var k = KeyOf(name);
            // The old record is removed first because the dictionary holds one entry per key.
            if (d.TryGetEntry(k, out XRecord old)) d.Remove(k);
            if (spec == null) return;
            var x = new XRecord(k);
            x.CreateEntry(300, name);
            x.CreateEntry(300, spec);
            d.Add(x);
        }

        /// <summary>
        /// Returns null when no record exists and "" when the record lacks a spec. That value is
        /// used as the undo argument, so undo restores exactly "absent", "hidden" or the old spec.
        /// </summary>
        static string RecOf(CadDocument doc, string name)
        {
            var r = Root(doc, false);
            if (r == null || !r.TryGetEntry(KeyOf(name), out XRecord x)) return null;
            var f = x.Entries.Where(e => e.Code == 300).Select(e => Convert.ToString(e.Value, CI) ?? "").ToList();
            return f.Count >= 2 ? f[1] : "";
        }

        /// <summary>Cất/sửa — lưu dưới tên lấy từ m.Name.</summary>
        public static string Put(CadEditor ed, DMat m)
        {
            if (m == null || string.IsNullOrWhiteSpace(m.Name)) return "Vật liệu cần có tên";
            if (m.Name.Length > 120 || m.Name.Contains("|") || m.Name.Contains("@")) return "Tên vật liệu quá dài hoặc có ký tự | @";
            // The previous record is captured before RunFn, so the undo lambda puts back the state
            // from before this save.
            var doc = ed.Doc; var name = m.Name.Trim(); var spec = m.Encode(); var old = RecOf(doc, name);
            // The do and undo lambdas both call WriteRec for the same name; only the spec differs.
            ed.RunFn("Lưu vật liệu " + name, () => WriteRec(doc, name, spec), () => WriteRec(doc, name, old));
            return null;
        }

        /// <summary>Xóa khỏi bản vẽ. Mục mặc định hoặc có trong thư viện của tôi thì giấu đi.</summary>
        public static string Remove(CadEditor ed, string name)
        {
            // Resolves through All, so an already hidden or unknown name returns the "not found"
            // message.
            var doc = ed.Doc; var m = Get(doc, name);
            if (m == null) return "Không có vật liệu \"" + name + "\"";
            // mục sẵn hoặc mục đang nằm trong thư viện của tôi: xóa ở bản vẽ = giấu trong bản vẽ này
            bool hide = IsDefault(m.Name) || UserLib().ContainsKey(m.Name);
            // m.Name is the stored spelling; using it rather than the caller's text keeps the
            // record key consistent with the one Put wrote.
            var old = RecOf(doc, m.Name); var nm = m.Name;
            // Hiding writes "" so the built-in or user entry stops showing in this drawing; a
            // drawing-only material is deleted outright with null.
            ed.RunFn("Xóa vật liệu " + nm, () => WriteRec(doc, nm, hide ? "" : null), () => WriteRec(doc, nm, old));
            return null;
        }

        /// <summary>Đổi tên — các phần tử đang gán tên cũ chuyển sang tên mới trong cùng một bước.</summary>
        public static string Rename(CadEditor ed, string from, string to)
        {
            var doc = ed.Doc;
            var m = Get(doc, from);
            if (m == null) return "Không có vật liệu \"" + from + "\"";
            to = (to ?? "").Trim();
            if (to.Length == 0) return "Tên mới trống";
            // Identical spelling is a no-op, while a change of case alone continues below.
            if (string.Equals(to, m.Name, StringComparison.Ordinal)) return null;
            // The conflict check ignores the material's own name, so renaming "Inox" to "INOX" is
            // not refused as a duplicate.
            if (Get(doc, to) != null && !string.Equals(to, m.Name, StringComparison.OrdinalIgnoreCase))
                return "Đã có vật liệu \"" + to + "\"";
            // Begin and End wrap every step below into one undo group; End also runs on the early
            // error returns inside try.
            ed.Begin("Đổi tên vật liệu");
            try
            {
                string err = null;
                // For a case-only rename, Remove would write a hiding record under the old key.
                // Stored reads it case-insensitively as the same name as the new record, so the
                // old record is deleted directly instead.
                if (string.Equals(to, m.Name, StringComparison.OrdinalIgnoreCase))
                {
                    var nm = m.Name; var old = RecOf(doc, nm);
                    ed.RunFn("Xóa vật liệu " + nm, () => WriteRec(doc, nm, null), () => WriteRec(doc, nm, old));
                }
                else err = Remove(ed, m.Name);
                if (err != null) return err;
                // The clone carries the same spec under the new name, so the material itself is
                // unchanged.
                err = Put(ed, m.Clone(to));
                if (err != null) return err;
                // Matches entities case-insensitively against the resolved name, so any spelling
                // variant on an entity is also moved to the new name.
                var refs = doc.Entities.Where(x => string.Equals(Of(x), m.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (refs.Count > 0) ed.EditProps(refs, (Entity x) => Kx.Set(x, App, to), "Tên vật liệu");
            }
            finally { ed.End(); }
            return null;
        }

        /// <summary>Vật liệu mặc định theo phần tử — null = phần tử không có vật liệu 3D.</summary>
        public static string DefaultFor(CadDocument doc, Entity e)
        {
            if (e == null) return null;
            if (KtModel.IsWall(e))
            {
                // The wall structure is read from the source wall that KtDoors.SourceOf finds, or
                // from the entity itself when it has no source.
                var layers = KtWallTypes.ReadAxes(KtDoors.SourceOf(doc, e) ?? e);
                if (layers.Count > 0)                            // có cấu tạo tường thì lấy theo lớp lõi
                {
                    // Only the first entry's core layer decides; its explicit material name wins
                    // over the core type code.
                    var c = layers[0].Layers.Core;
                    return string.IsNullOrEmpty(c.Material) ? ForCore(c.Mat) : c.Material;
                }
                // Without a wall structure, the fourth value of KT_QTY decides. For example, "BT"
                // maps to "BTCT" and gives "Bê tông xám", while anything else that is not DA,
                // including a missing value, gives the brick default.
                var q = Kx.Values(e, "KT_QTY"); var ct = q.Count >= 4 ? Convert.ToString(q[3], CI) : "";
                return ForCore(ct == "BTCT" || ct == "BT" ? "BTCT" : ct == "DA" ? "DA" : "GACH");
            }
            // The fallback finish code is VUA, which reaches ForFinish's default case.
            if (Kx.Has(e, "KT_FINISH_OWNER")) return ForFinish(Kx.Values(e, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA");
            // Returns descriptive text rather than a material name; Rows only shows it inside the
            // default label.
            if (e is ACadSharp.Entities.Hatch && Kx.Has(e, "KT_FLOOR"))
                return "theo lát sàn (" + Kx.Values(e, "KT_FLOOR").OfType<string>().FirstOrDefault() + ")";
            if (e is ACadSharp.Entities.Insert && Kx.Has(e, "KT_HOST")) return "theo vật liệu cửa";
            // cột vẽ trên lớp cột
            if (string.Equals(e.Layer?.Name, "KT-COT", StringComparison.OrdinalIgnoreCase)
                && (e is LwPolyline || e is ACadSharp.Entities.Circle || e is ACadSharp.Entities.Region))
                return ForLayer("KT-3D-COT");
            if (Kx.Has(e, "VNM_MAI")) return ForLayer("KT-3D-MAI");        // mái
            if (e is ACadSharp.Entities.MText && Kx.Has(e, "KT_CEIL")) return ForLayer("KT-3D-TRAN");  // nhãn hoàn thiện trần
            if (e is LwPolyline glr && KtElems.RailOf(glr) != null) return ForLayer("KT-3D-LANCAN"); // lan can
            if (e is LwPolyline glc && KtElems.CurtainOf(glc) != null) return "Kính trong"; // vách kính
            // Null tells Rows that this entity gets no material row at all.
            return null;
        }

        /// <summary>Mặc định theo loại lõi tường.</summary>
        public static string ForCore(string code)
        {
            // Codes other than BT, BTCT and DA, including null, fall to the last case.
            switch (code)
            {
                case "BT":
                case "BTCT": return "Bê tông xám";
                case "DA": return "Đá granite xám";
                default: return "Sơn kem";
            }
        }

        /// <summary>Mặc định theo loại lớp hoàn thiện.</summary>
        public static string ForFinish(string code)
        {
            // Unknown codes, including VUA, give the plain white paint.
            switch (code)
            {
                case "OPGACH": return "Gạch ốp trắng 300×600";
                case "OPDA": return "Đá granite xám";
                case "THACHCAO": return "Thạch cao trắng";
                default: return "Sơn trắng";
            }
        }

        /// <summary>Mặc định theo LỚP cấu kiện 3D: sàn, dầm bê tông, cột sơn trắng, thang đá granite, mái ngói đỏ,
        /// trần thạch cao.</summary>
        public static string ForLayer(string layer)
        {
            // Upper-cased with invariant rules, so layer names match regardless of case, and a
            // null layer takes the default.
            switch ((layer ?? "").ToUpperInvariant())
            {
                case "KT-3D-SAN": return "Bê tông";
                case "KT-3D-COT": return "Sơn trắng";
                case "KT-3D-THANG": return "Đá granite xám";
                case "KT-3D-LANCAN": return "Sơn trắng";
                case "KT-3D-MAI": return "Ngói đỏ";
                case "KT-3D-CUA": return "Gỗ tự nhiên (cửa)";
                case "KT-3D-KINH": return "Kính trong";
                case "KT-3D-TRAN": return "Thạch cao trắng";
                case "KT-3D-DAM": return "Bê tông";
                case "KT-3D-MONG": return "Bê tông trần";
                // Unlisted layers share the wall-core default through ForCore.
                default: return ForCore("GACH");
            }
        }

        /// <summary>
        /// Culture-independent formatting for stored values and for the size text in ForFloor
        /// names.
        /// </summary>
        static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Vật liệu lát sàn theo nhãn loại sàn và kích thước viên (w×h); họa tiết co theo kích thước viên.</summary>
        public static DMat ForFloor(Dictionary<string, DMat> lib, string label, double w, double h)
        {
            // The prefixes below are compared against KtDoors.Norm's result. Order matters: "SAN
            // GO XUONG CA" must be tested before "SAN GO", and the size rules apply only when no
            // prefix matches.
            var l0 = KtDoors.Norm(label ?? "");
            // a is the longer side and b the shorter, so a tile given as 1200×600 or 600×1200 is
            // treated the same.
            var a = Math.Max(w, h); var b = Math.Min(w, h);
            string nm;
            if (l0.StartsWith("SAN GO XUONG CA")) nm = "Sàn gỗ xương cá";
            else if (l0.StartsWith("SAN GO")) nm = "Sàn gỗ";
            else if (l0.StartsWith("LAM GO")) nm = "Sàn gỗ ngoài trời (decking)";
            else if (l0.StartsWith("GACH THE")) nm = "Gạch thẻ ốp";
            else if (l0.StartsWith("GACH INAX")) nm = "Gạch thẻ ốp trắng 75×300";
            else if (l0.StartsWith("BRICKS")) nm = "Gạch block tự chèn đỏ";
            else if (l0.StartsWith("CUBIC")) nm = "Gạch block tự chèn xám";
            else if (l0.StartsWith("DA")) nm = "Đá granite xám";
            else if (a > 0 && a <= 300) nm = "Gạch lát 300×300 nhám xám";
            else if (a > 0 && a <= 400) nm = "Gạch lát 400×400 kem";
            else if (a > 0 && a <= 500) nm = "Gạch lát 500×500 be";
            else if (a >= 1100 && b <= 700) nm = "Gạch lát 600×1200 xám xi măng";
            else if (a >= 800) nm = "Gạch lát 800×800 trắng vân đá";
            else nm = "Gạch lát 600×600 kem";

            // A name hidden in the drawing is missing from a Snapshot library, so the built-in is
            // used instead. Every name chosen above exists in Defaults.
            if (!lib.TryGetValue(nm, out var m)) m = Defaults.First(d => d.Name == nm);
            // The size is added to the name, so "Gạch lát 600×600 kem" at 600×600 becomes "Gạch
            // lát 600×600 kem 600×600". Zero or negative sizes keep the plain name.
            var clone = m.Clone(m.Name + (w > 0 && h > 0 ? " " + w.ToString("0", CI) + "×" + h.ToString("0", CI) : ""));
            if (w > 0 && h > 0)
            {
                // Pattern values 1, 3 and 8 take the long side as W. For example, a 150×800 plank
                // gets W=800 and H=150.
                if (clone.Pat == 3 || clone.Pat == 8 || clone.Pat == 1)
                {
                    // viên dài: chiều dài theo cạnh lớn
                    clone.W = a;
                    clone.H = b;
                }
                else if (clone.Pat == 2 || clone.Pat == 11)
                {
                    // ô lưới: đúng kích thước viên
                    clone.W = w;
                    // Pattern values 2 and 11 keep the given orientation. Other patterns keep the
                    // cell size from the library entry.
                    clone.H = h;
                }
            }
            // Raises the joint to at least 15 but never lowers a joint that is already wider.
            if (l0.Contains("RON RONG")) clone.Joint = Math.Max(clone.Joint, 15);
            // Switches pattern 2 to pattern 1, the value the long-unit branch above also handles,
            // and resizes it to long side by short side.
            if (l0.Contains("LAT SO LE") && clone.Pat == 2) { clone.Pat = 1; clone.W = a; clone.H = b; }
            return clone;
        }

        /// <summary>Màu trơn — cache để khỏi tạo liên tiếp.</summary>
        public static DMat Plain(int rgb)
        {
            // One shared instance is returned per colour; changes a caller makes to it are seen by
            // every later caller.
            lock (PlainCache)
            {
                if (!PlainCache.TryGetValue(rgb, out var m))
                    PlainCache[rgb] = m = new DMat { Name = "#" + rgb.ToString("X6"), Rgb = rgb };
                return m;
            }
        }

        /// <summary>Tra tên → vật liệu (thư viện bản vẽ trước, rồi mục sẵn). Không có thì null.</summary>
        public static DMat Resolve(Dictionary<string, DMat> lib, string name)
        {
            // The library's comparer decides case sensitivity here, and a Snapshot library is
            // case-insensitive.
            if (name != null && lib != null && lib.TryGetValue(name, out var m)) return m;
            if (name != null)
            {
                // Falls back to the shared Defaults instance, not a clone, even for a name hidden
                // in the drawing.
                var d = Defaults.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (d != null) return d;
            }
            return null;
        }

        /// <summary>Thư mục ảnh vật liệu, cùng mức với thư mục phông của người dùng; không có thì dùng thư mục tạm.</summary>
        public static string ImageDir
        {
            get
            {
                try
                {
                    var p = ShxFont.UserDir;
                    // The trailing separator is trimmed so GetDirectoryName returns the parent.
                    // For example, "C:\X\Fonts\" becomes "C:\X\Fonts", then "C:\X", then
                    // "C:\X\VatLieu".
                    if (!string.IsNullOrEmpty(p)) return Path.Combine(Path.GetDirectoryName(p.TrimEnd('\\', '/')) ?? p, "VatLieu");
                }
                catch { }
                // Used when no user font folder is set or reading it throws.
                return Path.Combine(Path.GetTempPath(), "DalmerixStudio", "VatLieu");
            }
        }

        /// <summary>
        /// Tries the path as given, then a file of the same name in ImageDir; any other case or an
        /// exception gives null.
        /// </summary>
        public static string FindImage(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            try
            {
                if (File.Exists(p)) return p;
                var q = Path.Combine(ImageDir, Path.GetFileName(p));
                if (File.Exists(q)) return q;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies into ImageDir, overwriting a file of the same name there, and returns the new
        /// path. Exceptions from the copy are not caught.
        /// </summary>
        public static string ImportImage(string src)
        {
            Directory.CreateDirectory(ImageDir);
            var dst = Path.Combine(ImageDir, Path.GetFileName(src));
            // Skips the copy when the source already is the destination, since copying a file onto
            // itself would fail.
            if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                File.Copy(src, dst, true);
            return dst;
        }

        // =================== Gán lên phần tử bản vẽ ===================
        /// <summary>Tên vật liệu gán riêng trên phần tử; null = chưa gán.</summary>
        public static string Of(Entity e)
        {
            if (e == null) return null;
            // Only the first string value counts; blank values are reported as unassigned.
            var s = Kx.Values(e, App).OfType<string>().FirstOrDefault();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>Gán (tên rỗng = bỏ gán) cho các phần tử của bản vẽ đang mở, trong một bước.</summary>
        public static void Assign(CadEditor ed, IEnumerable<Entity> es, string name)
        {
            // Entities from other drawings and repeated entities are dropped before any edit
            // starts, so WithLinked results can contain duplicates.
            var list = es.Where(e => e != null && e.Document == ed.Doc).Distinct().ToList();
            if (list.Count == 0) return;
            ed.Begin("Gán vật liệu");
            try
            {
                // A user-library material is copied into the drawing in the same undo group, so
                // the drawing keeps it if the user file changes later.
                EnsureInDoc(ed, name);
                ed.EditProps(list, (Entity x) =>
                {
                    // A blank name removes the tag rather than storing an empty name.
                    if (string.IsNullOrWhiteSpace(name)) Kx.Remove(x, App);
                    else Kx.Set(x, App, name.Trim());
                }, "Gán vật liệu");
            }
            finally { ed.End(); }
        }

        /// <summary>Phần tử kèm các phần tử đi cùng: tường gốc của đoạn tường; các lớp hoàn thiện cùng loại chồng lên nhau
        /// trên cùng tường gốc.</summary>
        public static List<Entity> WithLinked(CadDocument doc, Entity e)
        {
            // The entity itself always comes first, and the result may contain it again from the
            // loop below; Assign removes the duplicates.
            var o = new List<Entity> { e };
            try
            {
                if (KtModel.IsWall(e))
                {
                    var src = KtDoors.SourceOf(doc, e);
                    if (src != null) o.Add(src);
                }
                else if (Kx.Has(e, "KT_FINISH_OWNER"))
                {
                    // A zero handle or a handle that does not resolve to an entity leaves only the
                    // entity itself in the list.
                    var h = Kx.Handle(e, "KT_FINISH_OWNER");
                    if (h != 0 && doc.TryGetCadObject(h, out CadObject co) && co is Entity owner)
                    {
                        var src = KtDoors.SourceOf(doc, owner);
                        if (src != null)
                        {
                            var mat = Kx.Values(e, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA";
                            var box = KtModel.Box(e);
                            // Other finishes on the same source wall join the list only when they
                            // have the same finish code and their boxes overlap or touch.
                            foreach (var k in KtModel.Build(doc).RefsTo(src, "KT_FINISH_BASE"))
                            {
                                var kb = KtModel.Box(k);
                                var km = Kx.Values(k, "KT_FINISH_MAT").OfType<string>().FirstOrDefault() ?? "VUA";
                                // The test reads indexes 0/1 as the minimum and 2/3 as the maximum
                                // corner, and treats touching edges as overlap.
                                if (kb != null && box != null && km == mat
                                    && kb[0] <= box[2] && box[0] <= kb[2] && kb[1] <= box[3] && box[1] <= kb[3])
                                    o.Add(k);
                            }
                        }
                    }
                }
            }
            catch { }
            // An exception part-way through still returns the entities collected so far.
            return o;
        }

        // Dòng vật liệu trong bảng thuộc tính: chọn tên, hoặc để mặc định.
        public static void Rows(CadEditor ed, Entity e, List<PropRow> o)
        {
            if (ed == null || e == null) return;
            var def = DefaultFor(ed.Doc, e);
            // No default means this entity type takes no 3D material, so no row is added.
            if (def == null) return;
            var own = Of(e);
            List<string> ch;
            if (own == null && KtModel.IsWall(e))
            {
                var src = KtDoors.SourceOf(ed.Doc, e);
                // An unassigned wall segment shows its source wall's material as its own value.
                if (src != null) own = Of(src);   // đoạn tường chưa gán thì lấy theo tường gốc
            }
            // The default entry is a label, not a material name; choosing it maps back to null in
            // the setter.
            var dl = Lang.En ? "(default: " + Lang.T(def) + ")" : "(mặc định: " + def + ")";
            ch = new List<string> { dl };
            ch.AddRange(All(ed.Doc).Select(m => m.Name));
            // A name that is assigned but not listed, for example one hidden in this drawing, is
            // inserted just after the default label so it stays selectable.
            if (own != null && !ch.Contains(own)) ch.Insert(1, own);
            o.Add(new PropRow { Group = "Vật liệu", Name = "Vật liệu (3D)", Value = own ?? dl, Edit = PropEdit.Choice, Choices = ch, Set = s =>
            {
                // Picking the default label unassigns, because Assign treats null as removing the
                // tag.
                var v = s == dl ? null : s;
                // Compared exactly, so a case-only change is still applied.
                if (string.Equals(v, own, StringComparison.Ordinal)) return null;   // cùng giá trị = bỏ qua
                Assign(ed, KtMaterials.WithLinked(ed.Doc, e), v); return null;     // gán cả các phần tử đi cùng
            } });
            // The surface row appears only when the assigned name resolves to a material through
            // Get.
            if (own != null) { var mm = Get(ed.Doc, own); if (mm != null) o.Add(new PropRow { Group = "Vật liệu", Name = "Bề mặt", Value = mm.Describe() }); }
        }
    }
}
