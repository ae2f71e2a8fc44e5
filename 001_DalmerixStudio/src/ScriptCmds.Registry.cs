/*
 * Builds the registry of string-based script commands, alongside the lookup tables and session
 * defaults kept as static state of the class. The static constructor runs a long chain of Reg*
 * groups and then the plugin loader. Reg stores a Def in All under its canonical id and records
 * the id and its space-separated aliases in a case-insensitive alias table. All compares keys
 * ordinally while the alias table ignores case, so a typed name is matched through Alias, which
 * returns the id that All uses as its key. Plugin commands enter through Register, which
 * uppercases names and refuses to shadow program commands; RegInternal skips those checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using ACadSharp.XData;

namespace Dalmerix.Studio;

/// <summary>
/// Các lệnh cấp script dạng chuỗi.
/// </summary>
public static partial class ScriptCmds
    {
        /// <summary>Map lệnh: ID chính tắc → định nghĩa; biệt danh (cả ID lẫn alias đều tra được).</summary>
        public static readonly Dictionary<string, Def> All = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps every name that resolves to a command (its id and each alias) to the canonical id,
        /// ignoring case. A later Reg call that reuses a name overwrites the earlier mapping, so
        /// the last registration wins.
        /// </summary>
        static readonly Dictionary<string, string> alias = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Canonical ids added through Register. Membership lets a plugin id be registered again
        /// and lets aliases that point at plugin ids be reclaimed, while program ids stay
        /// protected.
        /// </summary>
        readonly static HashSet<string> pluginIds = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Type-pattern test, so subclasses of the listed entity types also count. The field is
        /// public and not readonly, so it can be reassigned at run time.
        /// </summary>
        public static Func<Entity, bool> Curve = e => e is Line or Arc or Circle or LwPolyline or Region or Polyline2D
            or Spline or Ellipse;

        readonly static string[] OsNames =
        [
            "END", "MID", "CEN", "NOD", "QUA", "INT", "INS", "PER", "TAN", "NEA",
        ];
        /// <summary>
        /// Resolved once by reflection against the non-public instance field "_reactors" of
        /// CadObject; it is null if that field does not exist, so users must check for null.
        /// </summary>
        readonly static System.Reflection.FieldInfo? HsbReactors =
            typeof(ACadSharp.CadObject).GetField("_reactors", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// The environment variable takes precedence; only when it is unset does the path fall back
        /// to a folder under the user's local application data.
        /// </summary>
        public static string MacroDir = Environment.GetEnvironmentVariable("LORLEFEN_MACRO_DIR")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmerixStudio", "thaotac");
        /// <summary>
        /// Each row holds a short key, a command-style name and a Vietnamese caption, in that
        /// column order.
        /// </summary>
        readonly static string[][] GeoTypes =
        [
            ["H", "GCHORIZONTAL", "RÀNG BUỘC NGANG"],
            ["V", "GCVERTICAL", "RÀNG BUỘC ĐỨNG"],
            ["PA", "GCPARALLEL", "RÀNG BUỘC SONG SONG"],
            ["PE", "GCPERPENDICULAR", "RÀNG BUỘC VUÔNG GÓC"],
            ["C", "GCCOINCIDENT", "RÀNG BUỘC TRÙNG ĐIỂM"],
            ["COL", "GCCOLLINEAR", "RÀNG BUỘC THẲNG HÀNG"],
            ["EQ", "GCEQUAL", "RÀNG BUỘC BẰNG NHAU"],
            ["CON", "GCCONCENTRIC", "RÀNG BUỘC ĐỒNG TÂM"],
            ["T", "GCTANGENT", "RÀNG BUỘC TIẾP XÚC"],
            ["F", "GCFIX", "RÀNG BUỘC CỐ ĐỊNH"],
            ["SY", "GCSYMMETRIC", "RÀNG BUỘC ĐỐI XỨNG"],
        ];
        /// <summary>
        /// Same three-column layout as GeoTypes. Some keys (for example "H" and "V") also appear in
        /// GeoTypes, so the two tables must be searched separately.
        /// </summary>
        readonly static string[][] DimTypes =
        [
            ["L", "DCLINEAR", "RÀNG BUỘC KÍCH THƯỚC TUYẾN TÍNH"],
            ["A", "DCALIGNED", "RÀNG BUỘC KHOẢNG CÁCH"],
            ["H", "DCHORIZONTAL", "RÀNG BUỘC KHOẢNG NGANG"],
            ["V", "DCVERTICAL", "RÀNG BUỘC KHOẢNG ĐỨNG"],
            ["AN", "DCANGULAR", "RÀNG BUỘC GÓC"],
            ["R", "DCRADIUS", "RÀNG BUỘC BÁN KÍNH"],
            ["D", "DCDIAMETER", "RÀNG BUỘC ĐƯỜNG KÍNH"],
        ];
        /// <summary>
        /// Invariant culture for parsing and formatting, so decimal points do not depend on the
        /// machine's locale. The other CultureInfo fields below hold the same invariant instance.
        /// </summary>
        readonly static System.Globalization.CultureInfo DIC = System.Globalization.CultureInfo.InvariantCulture;

        // Danh sách cặp block Điện/Nước (alias tiếng Việt → tên block thực tế).
        readonly static string[][] DnKhList =
        [
            ["Den",        "DEN_OP"   ],
            ["Downlight",  "DEN_AM"   ],
            ["Chum",       "DEN_CHUM" ],
            ["Tha",        "DEN_THA"  ],
            ["Chongam",    "DEN_OPCA" ],
            ["Guong",      "DEN_GUONG"],
            ["Tuong",      "DEN_TUONG"],
            ["Tuyp",       "DEN_TUYP" ],
            ["Quattran",   "QUAT_TRAN"],
            ["Quathut",    "QUAT_HUT" ],
            ["CT1",        "CT1"      ],
            ["CT2",        "CT2"      ],
            ["CT3",        "CT3"      ],
            ["Daochieu",   "CT_DAO"   ],
            ["Daochieu2",  "CT2_DAO"  ],
            ["Ocam",       "OC"       ],
            ["Occao",      "OC_CAO"   ],
            ["Ocnuoc",     "OC_KN"    ],
            ["Ocrieng",    "OC_R"     ],
            ["Dieuhoa",    "DH"       ],
            ["Binhnl",     "BNL"      ],
            ["Tudien",     "TD"       ],
        ];
        public static string MTextAskLine = "\u0001";
        readonly static System.Globalization.CultureInfo D2C = System.Globalization.CultureInfo.InvariantCulture;
        public static FieldSpec FieldAskLine = new FieldSpec();
        /// <summary>
        /// Five columns per row: key, Vietnamese label, a name in the third column, a property name
        /// in the fourth and a format string in the fifth. Each row fills only one of the third and
        /// fourth columns, and the other is empty.
        /// </summary>
        readonly static string[][] FieldKinds =
        [
            ["N", "ngày hôm nay", "Date", "", "dd/MM/yyyy"],
            ["L", "ngày lưu", "SaveDate", "", "dd/MM/yyyy"],
            ["T", "tên tệp", "Filename", "", "%fn2"],
            ["A", "tác giả", "Author", "", ""],
            ["TI", "tiêu đề", "Title", "", ""],
            ["S", "chủ đề", "Subject", "", ""],
            ["K", "từ khóa", "Keywords", "", ""],
            ["G", "người lưu cuối", "LastSavedBy", "", ""],
            ["D", "tên người dùng", "Login", "", ""],
            ["B", "tên Layout", "ctab", "", ""],
            ["SO", "số hiệu tờ (tập bản vẽ)", "CurrentSheetNumber", "", ""],
            ["TT", "tên tờ (tập bản vẽ)", "CurrentSheetTitle", "", ""],
            ["DT", "diện tích đối tượng", "", "Area", "%lu2%pr2%ct8[1e-006]"],
            ["CD", "chiều dài đối tượng", "", "Length", "%lu2%pr0"],
            ["BK", "bán kính", "", "Radius", "%lu2%pr0"],
            ["DK", "đường kính", "", "Diameter", "%lu2%pr0"],
            ["CV", "chu vi đường tròn", "", "Circumference", "%lu2%pr0"],
        ];
        /// <summary>
        /// Seven display captions in a fixed order, so an index into this array selects a caption
        /// by position.
        /// </summary>
        public readonly static string[] Vs3Names = ["Khung dây", "Khuất", "Tô bóng", "Tô bóng có cạnh", "Màu đồng nhất", "Thực tế", "Dò tia"];
        readonly static string[] IsoNames = ["Trái", "Trên", "Phải"];
        /// <summary>
        /// Pairs of a stored key and the prompt shown for it. Several prompts say what an empty
        /// value means, for example "(trống = tên công trình)".
        /// </summary>
        readonly static string[][] TitleInfoKeys =
        [
            ["sdCdt", "Chủ đầu tư"],
            ["sdDuAn", "Dự án (trống = tên công trình)"],
            ["tkDiaDiem", "Địa điểm"],
            ["sdTk", "Đơn vị thiết kế"],
            ["tkDvDiaChi", "Địa chỉ / điện thoại đơn vị (~ = xuống dòng)"],
            ["tkGiamDoc", "Giám đốc điều hành"],
            ["tkChuNhiem", "Chủ nhiệm dự án"],
            ["tkChuTri", "Chủ trì thiết kế"],
            ["tkChuTriKC", "Chủ trì TK kết cấu"],
            ["tkChuTriDN", "Chủ trì điện, nước"],
            ["tkKiem", "Người kiểm (trống = ô Kiểm tra khi dàn trang)"],
            ["tkLoaiHS", "Loại hồ sơ (trống = THIẾT KẾ THI CÔNG)"],
            ["tkNgay", "Ngày hoàn thành (trống = tháng / năm hiện tại)"],
        ];
        readonly static System.Globalization.CultureInfo KIC = System.Globalization.CultureInfo.InvariantCulture;
        readonly static System.Globalization.CultureInfo SIC = System.Globalization.CultureInfo.InvariantCulture;
        internal readonly static string[] ShellQty = ["MX", "MY", "MXY", "UZ"];
        /// <summary>
        /// Twelve triples, each component within 0–255, ordered from the first colour to the last
        /// so an index or a scaled position can pick a band.
        /// </summary>
        internal readonly static int[][] ShellRamp =
        [
            [30, 60, 200], [30, 110, 235], [40, 160, 245], [40, 200, 230], [50, 210, 170], [90, 200, 90],
            [160, 215, 60], [225, 225, 40], [250, 190, 40], [245, 140, 35], [235, 85, 30], [210, 30, 30],
        ];
        /// <summary>
        /// Column order for the quantity CSV; KHOI_LUONG is at index 7 and KL_DM at index 9.
        /// </summary>
        public readonly static string[] KlCsvHeaders = ["BAN_VE", "BO_MON", "TANG", "MA_HIEU", "HANG_MUC", "QUY_CACH", "DVT", "KHOI_LUONG", "DVT_DM", "KL_DM", "GHI_CHU"];
        readonly static System.Globalization.CultureInfo KlvCI = System.Globalization.CultureInfo.InvariantCulture;
        public readonly static string[] KlSumHeaders = ["BO_MON", "MA_HIEU", "HANG_MUC", "QUY_CACH", "DVT", "KHOI_LUONG", "DVT_DM", "KL_DM", "SO_BAN_VE"];
        /// <summary>
        /// Positions 0 through 4; in KlSumHeaders these are the five text columns BO_MON to DVT
        /// that come before KHOI_LUONG.
        /// </summary>
        public readonly static int[] KlSumKey = [0, 1, 2, 3, 4];
        /// <summary>
        /// Positions 0 through 6; against KlCsvHeaders these run from BAN_VE to DVT, the columns
        /// before KHOI_LUONG.
        /// </summary>
        public readonly static int[] KlDetKey = [0, 1, 2, 3, 4, 5, 6];
        readonly static string[] SymbolKinds = ["Cao độ", "Mặt cắt", "Chi tiết", "Hướng Bắc", "Độ dốc"];
        /// <summary>
        /// Layer names matched without regard to case; the set also includes the value of the
        /// LevelLayer constant next to the literal names.
        /// </summary>
        readonly static HashSet<string> DetailSkipLayers = new(
            ["KT-DIM", "KT-TENTRUC", "KT-KYHIEU", LevelLayer, "KT-NHANCUA", "KT-TENHINH", "KT-GHICHU", "KT-LINK-NOPLOT",
             "KT-BIEN-PHONG", "KT-VPORT", "KT-CHITIET", "KT-TRAN", "KT-TRAN-KHUAT", "KT-DEN"],
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are matched without regard to case; each value holds two names with the number 90
        /// between them.
        /// </summary>
        readonly static Dictionary<string, Tuple<string, double, string>> KnownLink = new(StringComparer.OrdinalIgnoreCase)
        {
            ["CANH DEU"] = Tuple.Create("Distance1", 90d, "Distance2"),
            ["EDITDOORXINGFA 03"] = Tuple.Create("d2", 90d, "d1"),
        };
        /// <summary>
        /// Eleven headers, matched one-to-one by position with the eleven widths in
        /// DoorTableWidths; adding a column means extending both arrays.
        /// </summary>
        internal readonly static string[] DoorTableHeaders = ["STT", "Mã", "Loại", "Rộng (mm)", "Cao (mm)", "Bệ (mm)", "Vật liệu", "Số lượng theo tầng", "Tổng SL", "DT 1 bộ (m²)", "Tổng (m²)"];
        internal readonly static double?[] DoorTableWidths = [6, 10, 12, 12, 12, 12, 20, 26, 10, 14, 14];
        readonly static string[] YesNo = ["Không", "Có"];
        readonly static System.Globalization.CultureInfo KlCI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Thirteen characters; BadName below holds the same thirteen in a different order.
        /// </summary>
        readonly static char[] LayoutBadChars = "<>/\\\":;?*|,=`".ToCharArray();
        readonly static double?[] QtyWidths = [12, 12, 40, 12, 12, 12, 12, 12, 12, 12, 12, 12, 12, 60];
        /// <summary>
        /// Parallel to SchedCatCodes: the key at index i selects the code at the same index, for
        /// example "P" at index 2 gives "PHONG".
        /// </summary>
        readonly static string[] SchedCatKeys = ["C", "T", "P", "D", "O", "L", "V"];
        readonly static string[] SchedCatCodes = ["CUA", "TUONG", "PHONG", "DODAC", "COT", "LOMO", "VATLIEU"];
        readonly static string[] McNo = ["Không", "Có"];
        readonly static string[] McSrc = ["Theo quy tắc từ mặt bằng (như add-in Dalmerix)", "Chiếu từ mô hình 3D (như Revit: khối tự do, kết cấu, kính…)"];
        readonly static string[] McHid = ["Không", "Kết cấu bị che (móng, dầm, cột)", "Mọi cấu kiện bị che"];
        readonly static System.Globalization.CultureInfo SCI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// The second and third items repeat the width and height written in each label, for
        /// example 420 and 297 for "A3 ngang 420 x 297".
        /// </summary>
        readonly static Tuple<string, double, double>[] KtFrameSizes =
        [
            Tuple.Create("A4 dọc 210 x 297", 210d, 297d),
            Tuple.Create("A3 ngang 420 x 297", 420d, 297d),
            Tuple.Create("A3 dọc 297 x 420", 297d, 420d),
            Tuple.Create("A2 ngang 594 x 420", 594d, 420d),
            Tuple.Create("A1 ngang 841 x 594", 841d, 594d),
            Tuple.Create("A0 ngang 1189 x 841", 1189d, 841d),
        ];
        /// <summary>
        /// Each row holds a settings key, its prompt and a number that the prompt gives in
        /// millimetres, for example 3.5 for "axisplan".
        /// </summary>
        readonly static Tuple<string, string, double>[] KtPaperRows =
        [
            Tuple.Create("title", "Cỡ chữ giấy: tiêu đề chính (mm)", 5d),
            Tuple.Create("axisplan", "Cỡ chữ giấy: trục mặt bằng (mm)", 3.5),
            Tuple.Create("axisdetail", "Cỡ chữ giấy: trục chi tiết (mm)", 2.5),
            Tuple.Create("section", "Cỡ chữ giấy: số hiệu mặt cắt / chi tiết (mm)", 3.5),
            Tuple.Create("note", "Cỡ chữ giấy: ghi chú / tên cấu kiện (mm)", 2.5),
            Tuple.Create("notehead", "Cỡ chữ giấy: tiêu đề GHI CHÚ, tên hình chi tiết (mm)", 3.5),
        ];
        /// <summary>
        /// Property names given as strings, so any use has to look them up by name at run time.
        /// </summary>
        readonly static string[] KtStyleProps =
        [
            "ScaleFactor", "TextHeight", "ExtensionLineOffset", "ExtensionLineExtension", "DimensionLineGap", "DecimalPlaces",
            "AngularDecimalPlaces", "TickSize", "ArrowSize", "SeparateArrowBlocks", "TextVerticalAlignment", "TextInsideHorizontal",
            "TextOutsideHorizontal", "LinearUnitFormat", "ZeroHandling", "TextMovement", "DimensionTextArrowFit", "LinearScaleFactor",
            "DimensionLineColor", "ExtensionLineColor", "TextColor", "DimensionLineWeight", "ExtensionLineWeight", "ArrowBlock",
            "DimensionLineExtension", "Style", "IsExtensionLineLengthFixed", "FixedExtensionLineLength",
        ];
        readonly static System.Globalization.CultureInfo KCI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Process-wide defaults (prefix, start number, step, height) that persist between command
        /// runs because they are static.
        /// </summary>
        static string dsPre = "";
        static int dsN = 1;
        static int dsStep = 1;
        static double dsH = 2.5;
        /// <summary>
        /// Parallel to NoteKeys by index: caption 0 ("Ghi chú / Tên cấu kiện") goes with key
        /// "note", and so on through "section".
        /// </summary>
        readonly static string[] NoteKinds = ["Ghi chú / Tên cấu kiện", "Tiêu đề chính", "Tiêu đề GHI CHÚ", "Số hiệu mặt cắt (chỉ chữ)"];
        readonly static string[] NoteKeys = ["note", "title", "notehead", "section"];
        static int htgMat = 2;
        /// <summary>
        /// The value equals π/4. It and the other settings here are static, so a change made by one
        /// run carries over to later runs in the same process.
        /// </summary>
        static double htgAng = 0.7853981633974483;
        static int cnhtMat = 2;
        static double cnhtAng = 0.7853981633974483;
        /// <summary>
        /// Holds one IsoState per CadDocument without keeping the document alive; the entry is
        /// released once the document is collected.
        /// </summary>
        readonly static ConditionalWeakTable<CadDocument, IsoState> iso = new();
        public readonly static string[] MarkupStates = ["Chưa xem", "Câu hỏi", "Cần xem xét", "Đã xong"];
        static string mlStyle = "Standard";
        readonly static char[] BadName = ['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', '`', ','];
        public static HashSet<string> ULayersAskLine = new();
        public readonly static string PdfImageDirName = "PDF Images";
        static string qsLayers = "";
        /// <summary>
        /// Comma-separated wildcard patterns such as "*DOOR*,*WIND*" that match layer names; the
        /// heights below are plain numbers with no unit attached.
        /// </summary>
        static string wrWall = "*WALL*";
        static string wrDoor = "*DOOR*,*WIND*";
        static string wrFloor = "T1";
        static double wrH = 3000d;
        static double wrDoorH = 2200d;
        /// <summary>
        /// Public and reassignable, so code can replace how a document's file path is obtained.
        /// </summary>
        public static Func<CadDocument, string> DocFile = d => DalmerixCad.PathOf(d);
        /// <summary>
        /// Layer name mapped to a short colour number; the lookup is case-sensitive because no
        /// comparer is given.
        /// </summary>
        readonly static Dictionary<string, short> Mh3dColor = new()
        {
            { "KT-3D-TUONG", 254 }, { "KT-3D-SAN", 252 }, { "KT-3D-COT", 251 }, { "KT-3D-THANG", 41 },
            { "KT-3D-LANCAN", 151 }, { "KT-3D-MAI", 22 }, { "KT-3D-CUA", 33 }, { "KT-3D-KINH", 141 },
        };
        readonly static KeyValuePair<string, char>[] TolSyms =
        [
            new("VITRI", 'j'), new("DONGTAM", 'r'), new("DOIXUNG", 'i'), new("SONGSONG", 'f'),
            new("VUONGGOC", 'b'), new("GOC", 'a'), new("TRU", 'g'), new("PHANG", 'c'),
            new("TRON", 'e'), new("THANG", 'u'), new("BDMAT", 'd'), new("BDDUONG", 'k'),
            new("DAO", 'h'), new("DAOTP", 't'),
        ];
        public static LayTransPlan LayTransAskLine = new LayTransPlan();
        readonly static System.Globalization.CultureInfo U11 = System.Globalization.CultureInfo.InvariantCulture;
        public readonly static string[] RenameKinds = ["Block", "Lớp", "Kiểu đường", "Kiểu chữ", "Kiểu kích thước", "Kiểu bảng", "Layout"];
        public readonly static string[] QProps = ["Lớp", "Màu", "Kiểu đường", "Tên block", "Nội dung chữ", "Chiều cao chữ"];
        readonly static System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Computed once by SettableProps when the static fields are initialized, before the static
        /// constructor body runs.
        /// </summary>
        internal static PropertyInfo[] DimProps = SettableProps(typeof(DimensionStyle));
        /// <summary>
        /// Reflection lookups by name; any entry is null if TextStyle has no public property with
        /// that name.
        /// </summary>
        readonly static PropertyInfo?[] TsProps =
        [
            typeof(TextStyle).GetProperty("Filename"),
            typeof(TextStyle).GetProperty("BigFontFilename"),
            typeof(TextStyle).GetProperty("Height"),
            typeof(TextStyle).GetProperty("Width"),
            typeof(TextStyle).GetProperty("ObliqueAngle"),
        ];
        readonly static PropertyInfo? RecValue = typeof(ExtendedDataRecord).GetProperty("Value");
        /// <summary>
        /// Parallel to UnitNames: index 1 is Millimeters and "Milimét", index 3 is Meters and
        /// "Mét".
        /// </summary>
        public readonly static UnitsType[] UnitChoices =
        [
            UnitsType.Unitless, UnitsType.Millimeters, UnitsType.Centimeters, UnitsType.Meters, UnitsType.Inches, UnitsType.Feet,
        ];
        public readonly static string[] UnitNames = ["Không đơn vị", "Milimét", "Centimét", "Mét", "Inch", "Feet"];
        readonly static string[] JustKeys = ["L", "C", "R", "M", "TL", "TC", "TR", "ML", "MC", "MR", "BL", "BC", "BR"];
        readonly static System.Globalization.CultureInfo U7 = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Variable names matched without regard to case.
        /// </summary>
        readonly static HashSet<string> RegenVars = new(StringComparer.OrdinalIgnoreCase)
        {
            "PDMODE", "PDSIZE", "LTSCALE", "PSLTSCALE", "CELTSCALE", "FILLMODE", "QTEXTMODE", "MIRRTEXT", "ATTMODE", "LWDISPLAY", "TEXTFILL",
        };
        /// <summary>
        /// Maps each dimension variable name to an integer code, matched without regard to case.
        /// </summary>
        readonly static Dictionary<string, int> DimCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            { "DIMPOST", 3 }, { "DIMAPOST", 4 }, { "DIMSCALE", 40 }, { "DIMASZ", 41 }, { "DIMEXO", 42 }, { "DIMDLI", 43 },
            { "DIMEXE", 44 }, { "DIMRND", 45 }, { "DIMDLE", 46 }, { "DIMTP", 47 }, { "DIMTM", 48 }, { "DIMTXT", 140 },
            { "DIMCEN", 141 }, { "DIMTSZ", 142 }, { "DIMALTF", 143 }, { "DIMLFAC", 144 }, { "DIMTVP", 145 }, { "DIMTFAC", 146 },
            { "DIMGAP", 147 }, { "DIMALTRND", 148 }, { "DIMTOL", 71 }, { "DIMLIM", 72 }, { "DIMTIH", 73 }, { "DIMTOH", 74 },
            { "DIMSE1", 75 }, { "DIMSE2", 76 }, { "DIMTAD", 77 }, { "DIMZIN", 78 }, { "DIMAZIN", 79 }, { "DIMALT", 170 },
            { "DIMALTD", 171 }, { "DIMTOFL", 172 }, { "DIMSAH", 173 }, { "DIMTIX", 174 }, { "DIMSOXD", 175 }, { "DIMCLRD", 176 },
            { "DIMCLRE", 177 }, { "DIMCLRT", 178 }, { "DIMADEC", 179 }, { "DIMDEC", 271 }, { "DIMTDEC", 272 }, { "DIMALTU", 273 },
            { "DIMALTTD", 274 }, { "DIMAUNIT", 275 }, { "DIMFRAC", 276 }, { "DIMLUNIT", 277 }, { "DIMDSEP", 278 }, { "DIMTMOVE", 279 },
            { "DIMJUST", 280 }, { "DIMSD1", 281 }, { "DIMSD2", 282 }, { "DIMTOLJ", 283 }, { "DIMTZIN", 284 }, { "DIMALTZ", 285 },
            { "DIMALTTZ", 286 }, { "DIMUPT", 288 }, { "DIMATFIT", 289 }, { "DIMLWD", 371 }, { "DIMLWE", 372 },
        };
        public static bool MLeaderStyleUi = true;
        readonly static string[] GradNames = ["LINEAR", "CYLINDER", "INVCYLINDER", "SPHERICAL", "INVSPHERICAL", "HEMISPHERICAL", "INVHEMISPHERICAL", "CURVED", "INVCURVED"];
        public static KtModelVis.ViewState VgAskLine = new KtModelVis.ViewState();
        /// <summary>
        /// Matches the last number on a line: an optional minus sign, digits, and an optional
        /// fraction after '.' or ','. The lookahead rejects a match if any digit follows on the
        /// same line. For "Tang 12.5 x 3" the match is "3", because "12.5" is followed by a digit.
        /// Since '.' does not match a newline, a digit on a later line does not block the match.
        /// </summary>
        readonly static Regex LastNum = new(@"-?\d+(?:[.,]\d+)?(?!.*\d)");
        /// <summary>
        /// Reflection handles for private Hatch fields; each is null if the field is not found, so
        /// callers must check before reading or writing.
        /// </summary>
        readonly static FieldInfo? HAngF = typeof(Hatch).GetField("_patternAngle", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly static FieldInfo? HScaleF = typeof(Hatch).GetField("_patternScale", BindingFlags.Instance | BindingFlags.NonPublic);
        // Thép góc: cạnh (mm), dày (mm), khối lượng (kg/m).
        readonly static double[] SteelLTab =
        [
            20, 3, 0.89, 20, 4, 1.15, 25, 3, 1.12, 25, 4, 1.46, 28, 3, 1.27, 30, 3, 1.36,
            30, 4, 1.78, 32, 3, 1.46, 32, 4, 1.91, 35, 3, 1.6, 35, 4, 2.1, 35, 5, 2.58,
            40, 3, 1.85, 40, 4, 2.42, 40, 5, 2.98, 45, 3, 2.08, 45, 4, 2.73, 45, 5, 3.37,
            50, 3, 2.32, 50, 4, 3.05, 50, 5, 3.77, 50, 6, 4.47, 56, 4, 3.44, 56, 5, 4.25,
            63, 4, 3.9, 63, 5, 4.81, 63, 6, 5.72, 70, 4.5, 4.87, 70, 5, 5.38, 70, 6, 6.39,
            70, 7, 7.39, 70, 8, 8.37, 75, 5, 5.8, 75, 6, 6.89, 75, 7, 7.96, 75, 8, 9.02,
            75, 9, 10.07, 80, 5.5, 6.78, 80, 6, 7.36, 80, 7, 8.51, 80, 8, 9.65, 90, 6, 8.33,
            90, 7, 9.64, 90, 8, 10.93, 90, 9, 12.2, 100, 6.5, 10.06, 100, 7, 10.79, 100, 8, 12.25,
            100, 10, 15.1, 100, 12, 17.9, 100, 14, 20.63, 100, 16, 23.3, 110, 7, 11.89, 110, 8, 13.5,
            125, 8, 15.46, 125, 9, 17.3, 125, 10, 19.1, 125, 12, 22.68, 125, 14, 26.2, 125, 16, 29.65,
            140, 9, 19.41, 140, 10, 21.45, 140, 12, 25.5, 160, 10, 24.67, 160, 11, 27.02, 160, 12, 29.35,
            160, 14, 34.2, 160, 16, 38.52, 160, 18, 43.01, 160, 20, 47.41, 180, 11, 30.47, 180, 12, 33.12,
            200, 12, 36.97, 200, 13, 39.92, 200, 14, 42.8, 200, 16, 48.65, 200, 20, 60.08, 200, 25, 74.02,
            200, 30, 87.56, 220, 14, 47.4, 220, 16, 53.83, 250, 16, 61.55, 250, 18, 68.86, 250, 20, 76.11,
            250, 22, 83.31, 250, 25, 93.97, 250, 28, 104.5, 250, 30, 111.44, 250, 35, 128.51,
        ];
        /// <summary>
        /// Each entry is a profile label followed by five numbers; the label is a string so that
        /// variants like "16a" can sit next to "16".
        /// </summary>
        readonly static (string, double, double, double, double, double)[] SteelUTab =
        [
            ("5", 50, 32, 4.4, 7, 4.84),
            ("6.5", 65, 36, 4.4, 7.2, 5.9),
            ("8", 80, 40, 4.5, 7.4, 7.05),
            ("10", 100, 46, 4.5, 7.6, 8.59),
            ("12", 120, 52, 4.8, 7.8, 10.4),
            ("14", 140, 58, 4.9, 8.1, 12.3),
            ("16", 160, 64, 5, 8.4, 14.2),
            ("16a", 160, 68, 5, 9, 15.3),
            ("18", 180, 70, 5.1, 8.7, 16.3),
            ("18a", 180, 74, 5.1, 9.3, 17.4),
            ("20", 200, 76, 5.2, 9, 18.4),
            ("22", 220, 82, 5.4, 9.5, 21),
            ("24", 240, 90, 5.6, 10, 24),
            ("27", 270, 95, 6, 10.5, 27.7),
            ("30", 300, 100, 6.5, 11, 31.8),
            ("33", 330, 105, 7, 11.7, 36.5),
            ("36", 360, 110, 7.5, 12.6, 41.9),
            ("40", 400, 115, 8, 13.5, 48.3),
        ];
        readonly static System.Globalization.CultureInfo TIC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Eight headers paired by position with the eight widths in SchedW.
        /// </summary>
        readonly static string[] SchedHead = ["SH", "Hình dạng - kích thước", "Ø (mm)", "Dài 1 thanh (mm)", "SL 1 CK", "Tổng SL", "Tổng dài (m)", "KL (kg)"];
        readonly static double[] SchedW = [4.5, 18, 6.5, 12.5, 7, 7, 10.5, 8];

        /// <summary>
        /// Field initializers above run before this body, so the shared tables exist when the
        /// groups register. Plugins load last so that Register can compare their names against
        /// every program command already present.
        /// </summary>
        static ScriptCmds()
        {
            RegInquiry();
            RegDraw();
            RegModify();
            RegLayer();
            RegView();
            RegView3D();
            Reg3D();
            RegSolid();
            RegSolid3();
            RegSolid4();
            RegPersp3D();
            RegDatum();
            RegKc();
            RegKt();
            RegKtUtil();
            RegKtAxis();
            RegKtDoor();
            RegKtWall();
            RegKtAnno();
            RegKtDetail();
            RegKtDim();
            RegKtPaper();
            RegKtSection();
            RegKtElevMb();
            RegKtMbtd();
            RegKtMbtd2();
            RegKtLegend();
            RegKtFurn();
            RegKtElems();
            RegDn();
            RegKtQty();
            RegKtKl();
            RegKhoiLuong();
            RegGanTT();
            RegKtDg();
            RegMisc();
            RegKtTank();
            RegDrain();
            RegKtSetup();
            RegDraw2();
            RegSysVar();
            RegLayout();
            RegAttr();
            RegTable();
            RegPurge();
            RegUtil2();
            RegXref();
            RegUtil3();
            RegUtil4();
            RegUtil6();
            RegUtil7();
            RegUtil8();
            RegUtil9();
            RegDynAuthor();
            RegUcs();
            RegField();
            RegUtil10();
            RegBattman();
            RegAnnoScale();
            RegVnLisp();
            RegVnLisp2();
            RegVnThep();
            RegUtil11();
            RegIso();
            RegPdf();
            RegPrint();
            RegLisp();
            RegSite();
            RegAssist();
            RegAcad();
            RegOle();
            RegGfx3D();
            RegView2D();
            RegFamily();
            RegKtWallType();
            RegKtSched();
            RegKtRevision();
            RegKtMat();
            RegExport3D();
            RegCamera3D();
            RegViews3D();
            RegKtAlign();
            RegIfcLink();
            RegDn3D();
            RegDwgLink();
            RegTeam();
            RegCsi();
            RegTeam2();
            RegPhase();
            RegArch2();
            RegView5();
            RegExch6();
            RegKcAnalysis();
            RegDuct();
            RegWalk();
            RegEnergy();
            Plugins.PluginLoader.Init();
        }

        /// <summary>
        /// Overwrites any existing Def with the same id without warning. A null aliases string is
        /// treated as empty, and repeated spaces are ignored by RemoveEmptyEntries. The id itself
        /// is mapped too, so Alias(id) returns id.
        /// </summary>
        static void Reg(string id, string label, string? aliases, Func<ScriptCtx, IEnumerable<Ask>> run)
        {
            All[id] = new Def { Id = id, Label = label, Run = run };
            alias[id] = id;
            foreach (var c in (aliases ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                alias[c] = id;
        }

        /// <summary>
        /// Same as Reg: no conflict check, no case change and no entry in pluginIds, so later
        /// plugin registrations treat this command as a program command.
        /// </summary>
        internal static void RegInternal(string id, string label, string? aliases, Func<ScriptCtx, IEnumerable<Ask>> run)
        {
            Reg(id, label, aliases, run);
        }

        /// <summary>Mã lệnh script của tên hoặc gõ tắt <paramref name="t"/>; null khi không có.</summary>
        public static string? Alias(string t) => alias.TryGetValue((t ?? "").Trim(), out var id) ? id : null;
        /// <summary>Mọi cặp tên / gõ tắt → mã lệnh script.</summary>
        public static IEnumerable<KeyValuePair<string, string>> AliasPairs => alias;

        /// <summary>Đăng ký lệnh của plugin: tên trùng lệnh có sẵn (của chương trình) bị từ chối, trả về lý do;
        /// gõ tắt đã có chủ bị bỏ và ghi vào <paramref name="skipped"/>. Thành công: null.</summary>
        internal static string? Register(string name, string label, string? aliases, Func<ScriptCtx, IEnumerable<Ask>> run, List<string>? skipped = null)
        {
            // Plugin ids are trimmed and uppercased; program ids passed to Reg keep their case.
            string id = (name ?? "").Trim().ToUpperInvariant();
            if (id.Length == 0) return "lệnh plugin không có tên";
            // A plugin may replace its own command, never one of the program's.
            if (!pluginIds.Contains(id) && (Alias(id) != null || EditController.Alias(id) != null))
                return "lệnh " + id + " trùng lệnh có sẵn";
            // Aliases are uppercased but otherwise kept as given. Example: aliases "w2 L", where
            // "L" already names a program command, give keep = ["W2"] and skipped = ["L"].
            var keep = new List<string>();
            foreach (var a in (aliases ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => a.ToUpperInvariant()))
            {
                // Counts as its own when the alias already points at any id registered through
                // Register, so such an alias is taken over by the new command.
                bool own = Alias(a) is string to && pluginIds.Contains(to);
                if (!own && (Alias(a) != null || EditController.Alias(a) != null)) skipped?.Add(a);
                else keep.Add(a);
            }
            // Aliases from an earlier registration of the same id stay mapped to it, because Reg
            // only adds or overwrites mappings.
            Reg(id, label, string.Join(" ", keep), run);
            pluginIds.Add(id);
            return null;
        }
    }
