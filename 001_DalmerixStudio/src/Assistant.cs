/*
 * Turns a Vietnamese sentence into a Plan for the editor. A Plan is one of three things: command
 * tokens to feed the command line, a Direct action run on the drawing, or a set of suggestions.
 * Parse folds the text first, then tries the branches in a fixed order: help, undo/redo and zoom,
 * selecting/counting/area by type and layer filter, layer operations, delete, drawing, editing the
 * selection, named commands, the External hook, and finally Suggest. Where the sentence gives no
 * coordinates, the drawing and editing branches add Need entries or read "@sel". The caller
 * supplies those picked points as a dictionary to Inputs or Direct. All lengths are converted to
 * drawing units through UnitMm, which reads the document header's insertion units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Tables;

namespace Dalmerix.Studio
{
    /// <summary>
    /// Trợ lý dòng lệnh — chuyển một câu nói tiếng Việt thành lệnh CAD có thể chạy; câu ngoài phạm vi rule thì hỏi AI bên ngoài.
    ///
    /// • Parse() chia câu ra ba phần: LỌC (chọn trước) · ĐỘNG TỪ · THAM SỐ.
    /// • Có ba nhánh: lệnh thẳng · thao tác lên tập chọn · quy trình bấm trên canvas (giong hệt CAD thật).
    /// • Câu không khớp phép nào thì gợi ý các lệnh gần nhất.
    /// </summary>
    public static class Assistant
    {
        /// <summary>Cửa hỏi AI (gán từ phía app). Trả null để giữ thông báo mặc định.</summary>
        public static Func<string, CadEditor, Plan> External;

        /// <summary>
        /// Invariant culture so numbers are parsed and printed with '.' regardless of the machine
        /// locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Signed number whose decimal separator may be '.' or ','; Parse turns ',' into '.' before
        /// converting.
        /// </summary>
        private const string NumRx = @"(-?\d+(?:[.,]\d+)?)";
        private const string UnitRx = @"(?:(mm|cm|met|m|phan|ly|li)\b)?";

        // ============================================================ CHUẨN HÓA
        /// <summary>Bỏ dấu tiếng Việt, chữ thường, gộp khoảng trắng — để so khớp ổn định.</summary>
        public static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // 'đ' has no decomposed form, so the FormD pass below would leave it in place; it is
            // mapped to 'd' by hand first.
            s = s.Replace('đ', 'd').Replace('Đ', 'D');
            var sb = new StringBuilder();
            // FormD splits each accented letter into a base letter plus combining marks, and
            // dropping the NonSpacingMark category removes the tones, e.g. "Vẽ hình" becomes "Ve
            // hinh".
            foreach (var ch in s.Normalize(NormalizationForm.FormD))
                if (char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            s = sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
            // Joins sizes written with spaces or with '×' or '*', so that Size2 and the AnyLen
            // exclusion see one token: "4 × 6m" → "4x6m".
            s = Regex.Replace(s, @"(\d)\s*[x×\*]\s*(\d)", "$1x$2");   // "4 x 6" = "4x6"
            // Punctuation and quote marks become spaces; quoted text is recovered later from the
            // original sentence by TextOfSentence, not from this folded form.
            s = Regex.Replace(s, @"[!?\""'“”]", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }
        /// <summary>
        /// Whole-phrase test on folded text: both sides are padded with spaces, so "len" matches
        /// "dich len 1m" but not "phong len" without a standalone word, and "tran" does not match
        /// inside "trang".
        /// </summary>
        private static bool Has(string f, params string[] ps)
        {
            string p = " " + f + " ";
            return ps.Any(x => p.Contains(" " + x + " "));
        }
        /// <summary>
        /// Prints up to three decimals with no trailing zeros, e.g. 4000 → "4000", 0.5 → "0.5", 1/3
        /// → "0.333"; every coordinate and value in the command tokens goes through this.
        /// </summary>
        private static string F(double v) { return v.ToString("0.###", IC); }

        /// <summary>Câu có ý câu không — dùng để quyết định hỏi AI khi rule không hiểu (xem CadEditor).</summary>
        public static bool LooksLikeSentence(string text)
        {
            var t = (text ?? "").Trim();
            // Text shorter than three characters, or starting with '(' or '!', is treated as a
            // command rather than a sentence.
            if (t.Length < 3 || t.StartsWith("(") || t.StartsWith("!")) return false;
            if (!t.Any(c => c > 127 && char.IsLetter(c))) return false;       // không có chữ tiếng Việt
            return t.IndexOf(' ') > 0;                                        // và là một câu ≥2 từ
        }
        private static double Parse(string s)
        {
            // TryParse leaves v at 0 on failure, so unparsable text yields 0 rather than throwing;
            // callers treat 0 as "no value" in several places.
            double v; double.TryParse(s.Replace(',', '.'), NumberStyles.Float, IC, out v); return v;
        }
        // ---- cụm từ tiếng Việt (không dấu) → mã lệnh
        private static readonly string[,] Syn = {   // cụm từ → mã lệnh
            {"mat bang tu dong","MBTD"},{"bo tri mat bang","MBTD"},
            {"dan trang kien truc","DTRKT"},{"dan trang ket cau","DTR"},{"dan trang dien nuoc","DTRDN"},
            {"boc khoi luong kien truc","KLKT"},{"khoi luong kien truc","KLKT"},{"boc khoi luong","KLKT"},
            {"khoi luong ket cau","KLDT"},{"du toan","DUTOAN"},
            {"nha pho tron goi","NHAPHO"},{"ho so xin phep","NHAPHO"},{"xin phep xay dung","NHAPHO"},
            {"ghi chu cong truong","GCCT"},{"danh sach ghi chu","DSCT"},{"bao cao hien truong","BCCT"},
            {"gui goi ghi chu","XGCT"},{"nhap goi ghi chu","NGCT"},
            {"soat loi","SOATBV"},{"kiem tra ban ve","SOATBV"},{"ra loi","SOATBV"},
            {"vector hoa","VECTOANH"},{"anh quet","VECTOANH"},{"chuyen anh","VECTOANH"},
            {"mat cat","MCAT"},{"mat dung","MDUNG"},{"cap nhat mat cat","CNMC"},
            {"mo hinh 3d","MH3D"},{"xem 3d","VIEW3D"},{"3d","MH3D"},
            {"cau thang","THANG"},{"thang bo","THANG"},{"mai","MAI"},{"be nuoc","CTBN"},{"chi tiet wc","CTWC"},{"chi tiet ve sinh","CTWC"},
            {"in theo khung","INKHUNG"},{"xuat pdf","PLOT"},{"in","PLOT"},{"luu thanh","SAVEAS"},{"luu","QSAVE"},{"mo ban ve","OPEN"},{"ban ve moi","NEW"},
            {"dat ten phong","PHONG"},{"lat san","LSAN"},{"tran","TRAN"},
            {"kich thuoc mat bang","DIMMB"},{"dim mat bang","DIMMB"},
            {"chuan hoa","CHUAN"},{"quan ly lop","LAYER"},{"hatch","HATCH"},{"bang","TABLE"},{"chu nhieu dong","MTEXT"},{"dien nuoc","DNBT"},{"bo tri dien","DNBT"},{"cua di","CDI"},
            {"cua so","CSO"},{"cot","COT"},{"tuong","TU"},{"noi tuong","NTUONG"},
            {"luoi truc","LUOIKT"},{"truc","DTRUC"},{"bang dien tich","BDT"},{"thong ke phong","BDT"},{"bang thong ke cua","BCUA"},{"khung ten","KTEN"},
            {"noi that phong ngu","BTPN"},{"noi that ve sinh","BTWC"},{"noi that bep","BTBEP"},{"noi that phong khach","BTKHACH"},
            {"thu vien block","INSERT"},{"chen block","INSERT"},{"duong thang","LINE"},{"da tuyen","PLINE"},{"duong tron","CIRCLE"},
            {"cung","ARC"},{"hinh chu nhat","RECTANG"},{"da giac","POLYGON"},{"elip","ELLIPSE"},{"spline","SPLINE"},
            {"offset","OFFSET"},{"cat","TRIM"},{"keo dai","EXTEND"},{"bo goc","FILLET"},{"vat goc","CHAMFER"},{"mang","ARRAY"},
            {"pha khoi","EXPLODE"},{"khoang cach","DIST"},{"dien tich","AREA"},{"thong tin","LIST"},{"don rac","PURGE"},
            {"xoa trung","OVERKILL"},{"dem block","BCOUNT"},{"nen pdf","PDFATTACH"},{"nhap pdf","PDFIMPORT"},{"tham chieu ngoai","XATTACH"},{"chen anh","IMAGEATTACH"},
            {"khoi hop","BOX"},{"dun khoi","EXTRUDE"},{"he toa do","UCS"},{"ban quyen","BQ"},
        };
        /// <summary>
        /// Returned as the description when the folded sentence is empty or asks for help.
        /// </summary>
        public const string Help =
            "Ví dụ: \"vẽ tròn bán kính 500 tại 100,100\" · \"vẽ đường từ 0,0 đến 5000,0\" · \"vẽ hình chữ nhật 4x6m\" · " +
            "\"vẽ tường dày 220 từ 0,0 đến 6000,0 đến 6000,4000\" · \"dời sang phải 1m\" · \"chép lên 3000 thành 3 bản\" · " +
            "\"xoay 90 độ\" · \"phóng to gấp 2\" · \"lật ngang\" · \"xóa hết chữ trên lớp 0\" · \"chọn tất cả cửa\" · \"đếm cửa\" · " +
            "\"diện tích phòng khách\" · \"tắt lớp trục\" · \"đưa sang lớp KT-TUONG\" · \"xem hết\" · \"hoàn tác 2 bước\" · " +
            "\"soát lỗi bản vẽ\" · \"dàn trang kiến trúc\".";

        /// <summary>
        /// Converts a spoken value to millimetres and then to drawing units by dividing by uf, the
        /// millimetres per drawing unit from UnitMm. An explicit unit wins: "4m" → 4000 mm, "5cm" →
        /// 50 mm. Without a unit the magnitude decides, differently for thickness and for length.
        /// </summary>
        private static double ToUnits(double v, string unit, Kind k, double uf)
        {
            double mm;
            switch (unit ?? "")
            {
                case "m": case "met": mm = v * 1000; break;
                case "cm": case "phan": mm = v * 10; break;
                case "mm": case "ly": case "li": mm = v; break;
                default:                                       // không có đơn vị: tùy bản vẽ và tùy loại
                    // Unitless thickness: below 1 is metres (0.22 → 220), up to 60 is centimetres
                    // (22 → 220), anything larger is already millimetres (220 → 220).
                    if (k == Kind.Thick) mm = v < 1 ? v * 1000 : (v <= 60 ? v * 10 : v);
                    else mm = Math.Abs(v) <= 50 ? v * 1000 : v;
                    break;
            }
            // In a centimetre drawing uf is 10, so "4m" → 4000 mm → 400 drawing units.
            return mm / uf;
        }
        /// <summary>
        /// Chooses which unitless heuristic ToUnits applies: Len for lengths and radii, Thick for
        /// wall thickness and text height.
        /// </summary>
        private enum Kind { Len, Thick }
        /// <summary>"tuong day 220", "ban kinh = 0.5m", "duong kinh 30".</summary>
        private static bool Measure(string f, string[] keys, Kind k, double uf, out double v)
        {
            // Keys are tried in order and the first that matches wins. Keys with more than one
            // word are matched literally after Regex.Escape, and the value may follow "la",
            // "bang", '=' or ':'.
            foreach (string key in keys)
            {
                // Group 1 is the number, group 2 the optional unit; e.g. "ban kinh = 0.5m" gives
                // 0.5 and "m", so the result is 500 mm / uf.
                var m = Regex.Match(f, @"\b" + Regex.Escape(key) + @"\s*(?:la|bang|=|:)?\s*(-?\d+(?:[.,]\d+)?)\s*(?:(mm|cm|met|m|phan|ly|li)\b)?");
                if (m.Success) { v = ToUnits(Parse(m.Groups[1].Value), m.Groups[2].Value, k, uf); return true; }
            }
            v = 0; return false;
        }
        /// <summary>"4 x 6m", "5000 x 3000", "0.6 x 2.2".</summary>
        private static bool Size2(string f, double uf, out double w, out double h)
        {
            // Matches "w[unit] x h[unit]". The 'x' form is guaranteed by Fold, which joined "4 ×
            // 6" into "4x6".
            var m = Regex.Match(f, @"(-?\d+(?:[.,]\d+)?)\s*(?:(mm|cm|met|m|phan|ly|li)\b)?\s*x\s*(-?\d+(?:[.,]\d+)?)\s*(?:(mm|cm|met|m|phan|ly|li)\b)?");
            w = h = 0;
            if (!m.Success) return false;
            string u1 = m.Groups[2].Value, u2 = m.Groups[4].Value;
            // A unit written only after the second number applies to both: "4x6m" gives w = 4000
            // and h = 6000 mm, not w = 4 taken as metres by the unitless rule alone.
            if (u1.Length == 0) u1 = u2;
            w = ToUnits(Parse(m.Groups[1].Value), u1, Kind.Len, uf);
            h = ToUnits(Parse(m.Groups[3].Value), u2.Length > 0 ? u2 : u1, Kind.Len, uf);
            // Zero or negative sizes count as no match, so callers fall back to other readings.
            return w > 0 && h > 0;
        }
        /// <summary>
        /// Coordinate pair separated by ',' or ';' with optional parentheses; only '.' is accepted
        /// as a decimal point here because ',' separates x from y.
        /// </summary>
        private static readonly string PtRx = @"\(?\s*(-?\d+(?:\.\d+)?)\s*[,;]\s*(-?\d+(?:\.\d+)?)\s*\)?";
        /// <summary>Điểm kiểu "tại 100,200" — câu chưa nói rõ toạ độ thì xin bấm.</summary>
        private static string Pt(string f, params string[] keys)
        {
            foreach (string k in keys)
            {
                // Keyword, optional "diem"/"toa do", then the pair; the result carries a '#'
                // prefix, e.g. "tai 100,200" → "#100,200".
                var m = Regex.Match(f, @"\b" + k + @"\s+(?:diem\s+|toa do\s+)?" + PtRx);
                if (m.Success) return "#" + F(Parse(m.Groups[1].Value)) + "," + F(Parse(m.Groups[2].Value));
                // "goc toa do" after the keyword stands for the origin without digits.
                if (Regex.IsMatch(f, @"\b" + k + @"\s+(?:diem\s+)?goc toa do\b")) return "#0,0";
            }
            return null;
        }
        /// <summary>Cả chuỗi điểm: "150,0 đến 150,3000 đến 6000,3000" — gặp "từ/đến/tới/qua/rồi/sang" + "x,y".</summary>
        private static List<string> PtChain(string f)
        {
            var pts = new List<string>();
            // Collects every point introduced by a connecting word, in sentence order, so "tu 0,0
            // den 5000,0 den 5000,3000" yields three points; a bare first pair with no keyword is
            // not collected.
            foreach (Match m in Regex.Matches(f, @"\b(?:tu|den|toi|qua|roi|sang)\s+(?:diem\s+)?" + PtRx))
                pts.Add("#" + F(Parse(m.Groups[1].Value)) + "," + F(Parse(m.Groups[2].Value)));
            return pts;
        }
        /// <summary>"45 do", "45°" — quay trong mặt phẳng XY.</summary>
        private static bool Angle(string f, out double deg)
        {
            // Only a number followed by the word "do" or by '°' counts as an angle; the first such
            // number is used.
            var m = Regex.Match(f, @"(-?\d+(?:[.,]\d+)?)\s*(?:do\b|°)");
            deg = m.Success ? Parse(m.Groups[1].Value) : 0;
            return m.Success;
        }
        /// <summary>"sang phải" / "lên trên" — hướng kiểu CAD.</summary>
        private static bool Dir(string f, out double dx, out double dy)
        {
            dx = dy = 0;
            // Right and left are tested before up and down, so a sentence naming both horizontal
            // and vertical directions moves horizontally only; the result is a unit vector.
            if (Has(f, "sang phai", "qua phai", "ve ben phai", "ve phia phai", "ben phai", "phia phai")) { dx = 1; return true; }
            if (Has(f, "sang trai", "qua trai", "ve ben trai", "ve phia trai", "ben trai", "phia trai")) { dx = -1; return true; }
            if (Has(f, "len tren", "len", "ve phia tren", "phia tren", "len phia tren")) { dy = 1; return true; }
            if (Has(f, "xuong duoi", "xuong", "ve phia duoi", "phia duoi", "xuong phia duoi")) { dy = -1; return true; }
            return false;
        }
        /// <summary>Một giá trị chiều dài bất kỳ trong câu — "xóa trùng 0.5", "vẽ hình vuông 6m", "di chuyển 1m".</summary>
        private static bool AnyLen(string f, double uf, out double v)
        {
            // A number with an explicit unit is preferred over any bare number.
            var m = Regex.Match(f, @"(-?\d+(?:[.,]\d+)?)\s*(mm|cm|met|m|phan)\b");
            // The bare-number fallback skips digits that are part of a larger number and numbers
            // followed by "do", "lan", "ban", "cai" or "xN". So in "chep len 3000 thanh 3 ban" it
            // takes 3000, not 3.
            if (!m.Success)   // hoặc số trần — nhưng không ăn trúng góc/số lần/kích cỡ
                m = Regex.Match(f, @"(?<![\d.,])(-?\d+(?:[.,]\d+)?)(?![\d.,]|\s*(?:do\b|lan\b|ban\b|cai\b|x\d))");
            // The fallback pattern has no unit group, so Groups.Count is 2 and the unitless rule
            // applies.
            v = m.Success ? ToUnits(Parse(m.Groups[1].Value), m.Groups.Count > 2 ? m.Groups[2].Value : "", Kind.Len, uf) : 0;
            // A value that converts to 0 counts as not found.
            return m.Success && v != 0;
        }

        /// <summary>mm/đơn vị bản vẽ — để đổi diện tích của AREA sang m².</summary>
        public static double UnitMm(CadEditor ed)
        {
            // Any insertion unit other than centimetres, inches or metres, unitless included, is
            // treated as millimetres.
            switch (ed.Doc.Header.InsUnits)
            {
                case ACadSharp.Types.Units.UnitsType.Centimeters: return 10;
                case ACadSharp.Types.Units.UnitsType.Inches:      return 25.4;
                case ACadSharp.Types.Units.UnitsType.Meters:      return 1000;
                default:                                         return 1;
            }
        }
        /// <summary>Cửa sổ: mã cửa ghi CUA SO, hoặc nằm trên lớp KT-CUA-SO.</summary>
        private static bool IsWindow(ACadSharp.Entities.Entity e)
        {
            // Checks the fifth value stored under KT_DOOR for the text "CUA SO"; failing that, the
            // layer name decides, compared without case.
            var v = Kx.Values(e, "KT_DOOR");
            if (v.Count >= 5 && Convert.ToString(v[4], IC) == "CUA SO") return true;
            return string.Equals(e.Layer?.Name, "KT-CUA-SO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Mọi đối tượng trên không gian làm việc — "tất cả" là CẢ bản vẽ, không chỉ trên màn hình.</summary>
        private static IEnumerable<ACadSharp.Entities.Entity> Scope(CadEditor ed)
        {
            // Viewports are left out so that select, count and delete never touch them.
            return ed.Space.Entities.Where(e => !(e is ACadSharp.Entities.Viewport));
        }

        // ========================================================= TỪ KHÓA / GỢI Ý (khi rule không hiểu)
        /// <summary>Các loại đối tượng nói được trong câu — từ khóa, tên hiển thị và phép thử.</summary>
        private static readonly TypeF[] Types =
        {
            new TypeF { Words = new[] { "duong tron", "vong tron", "hinh tron", "tron" }, Name = "đường tròn",
                        Is = e => e is ACadSharp.Entities.Circle && !(e is ACadSharp.Entities.Arc) },
            new TypeF { Words = new[] { "cung tron", "cung" }, Name = "cung",
                        Is = e => e is ACadSharp.Entities.Arc },
            new TypeF { Words = new[] { "da tuyen", "polyline", "pline" }, Name = "đa tuyến",
                        Is = e => e is ACadSharp.Entities.LwPolyline || e is ACadSharp.Entities.Polyline2D },
            new TypeF { Words = new[] { "kich thuoc", "dim" }, Name = "kích thước",
                        Is = e => e is ACadSharp.Entities.Dimension },
            new TypeF { Words = new[] { "ghi chu cong truong" }, Name = "ghi chú công trường",
                        Is = SiteNotes.IsNote },
            new TypeF { Words = new[] { "chu", "van ban", "text", "mtext" }, Name = "chữ",
                        Is = e => e is ACadSharp.Entities.TextEntity || e is ACadSharp.Entities.MText },
            new TypeF { Words = new[] { "hatch", "vat lieu" }, Name = "hatch",
                        Is = e => e is ACadSharp.Entities.Hatch },
            new TypeF { Words = new[] { "cua so" }, Name = "cửa sổ",
                        Is = e => e is ACadSharp.Entities.Insert && (Kx.Has(e, "KT_DOOR") || Kx.Has(e, "KT_OPENING")) && IsWindow(e) },
            new TypeF { Words = new[] { "cua di", "cua" }, Name = "cửa",
                        Is = e => e is ACadSharp.Entities.Insert && (Kx.Has(e, "KT_DOOR") || Kx.Has(e, "KT_OPENING")) },
            new TypeF { Words = new[] { "tuong" }, Name = "tường", Is = KtModel.IsWall },
            new TypeF { Words = new[] { "cot" }, Name = "cột", Is = KtModel.IsColumn },
            new TypeF { Words = new[] { "nhan phong", "phong" }, Name = "nhãn phòng",
                        Is = e => Kx.Has(e, "KT_ROOM") },
            new TypeF { Words = new[] { "block", "khoi" }, Name = "block",
                        Is = e => e is ACadSharp.Entities.Insert },
            new TypeF { Words = new[] { "anh", "hinh anh" }, Name = "ảnh",
                        Is = e => e is ACadSharp.Entities.RasterImage },
            new TypeF { Words = new[] { "duong thang", "doan thang", "duong", "net", "line" }, Name = "đường thẳng",
                        Is = e => e is ACadSharp.Entities.Line },
        };

        /// <summary>Chọn đối tượng theo LOẠI và LỚP — "tất cả tường", "mọi cửa sổ", "toàn bộ chữ trên lớp 0".</summary>
        private static TypeF TypeIn(string f, int from = 0)
        {
            // The start offset is clamped to the text length, so an offset past the end searches
            // an empty string.
            string s = f.Substring(Math.Min(from, f.Length));
            TypeF best = null; int bestAt = int.MaxValue;
            foreach (var tf in Types)
                foreach (string w in tf.Words)
                {
                    // Each word must stand as a whole word in the folded text.
                    var m = Regex.Match(s, @"\b" + w + @"\b");
                    if (!m.Success) continue;
                    // The type mentioned earliest in the sentence wins. On a tie the earlier entry
                    // in Types is kept unless its longest word is shorter than the new word. So
                    // "cua so" and "cua" both match at the same index and the window entry, listed
                    // first, stays.
                    if (m.Index < bestAt || (m.Index == bestAt && best != null && w.Length > best.Words.Max(x => x.Length)))
                    { bestAt = m.Index; best = tf; }
                    // Only the first matching word of each type is considered, which is why longer
                    // phrases such as "duong tron" come before "tron" in each list.
                    break;
                }
            return best;
        }
        /// <summary>Tên lớp trong câu — "trên lớp 0", "lớp bề mặt sàn", "sang lớp KT-TUONG".</summary>
        private static ACadSharp.Tables.Layer LayerIn(CadEditor ed, string orig, string f)
        {
            // Captures the words after "lop" up to a following preposition or the end, e.g. "dua
            // tuong sang lop kt tuong" → "kt tuong".
            var m = Regex.Match(f, @"\blop\s+(.+?)(?=\s+(?:sang|vao|thanh|ve|mau|cua|tren|duoi|trong)\b|$)");
            if (!m.Success) return null;
            string want = m.Groups[1].Value.Trim();
            // so khớp không dấu, bỏ khoảng trắng và gạch nối
            var L = ed.Doc.Layers.ToList();
            // Comparison key: folded, with spaces, hyphens and underscores removed, so "kt tuong"
            // and the layer "KT-TUONG" both become "kttuong".
            Func<string,string> key = s => Fold(s).Replace(" ", "").Replace("-", "").Replace("_", "");
            string kw = key(want);
            // The lookup tries three stages in order: exact key match first.
            Layer lay = L.FirstOrDefault(l => key(l.Name) == kw);               // 1. đúng cả tên mã
            // Next, a layer whose key contains the wanted text, shortest name first. Otherwise, a
            // layer whose key of at least three characters is contained in the wanted text,
            // longest name first.
            if (lay == null) lay = L.Where(l => key(l.Name).Contains(kw)).OrderBy(l => l.Name.Length).FirstOrDefault()   // 2. tên tiếng Việt đầy đủ
                                  ?? L.Where(l => kw.Contains(key(l.Name)) && key(l.Name).Length >= 3).OrderByDescending(l => l.Name.Length).FirstOrDefault();
            if (lay == null)                                                    // 3. một từ trong câu trùng đúng tên lớp
            {
                // As a last resort, any single word of the captured phrase that equals a layer
                // key, e.g. a layer named "0" in "lop 0 thoi".
                foreach (string w in want.Split(' '))
                {
                    Layer by = L.FirstOrDefault(x => key(x.Name) == key(w));
                    if (by != null) return by;
                }
            }
            return lay;
        }
        /// <summary>Các cụm lệnh có trong câu và có lệnh tương ứng.</summary>
        private static List<KeyValuePair<string,string>> Named(string f)
        {
            var hits = new List<KeyValuePair<string,string>>();
            // Keeps a phrase only when the sentence contains it as whole words and
            // EditController.Alias accepts its code.
            for (int i = 0; i < Syn.GetLength(0); i++)
                if (Has(f, Syn[i, 0]) && EditController.Alias(Syn[i, 1]) != null)
                    hits.Add(new KeyValuePair<string,string>(Syn[i, 0], Syn[i, 1]));
            // Longest phrase first, so "cap nhat mat cat" beats "mat cat", which in turn beats
            // "cat".
            return hits.OrderByDescending(h => h.Key.Length).ToList();     // cụm dài hơn thắng
        }

        /// <summary>Gợi ý lệnh theo chữ đã có — không rule, không AI: chấm điểm trên các từ của từng mục trong danh mục,
        /// từ nào trùng chữ trong câu được cộng phần thưởng (không phân biệt hoa thường, không phân biệt dấu).</summary>
        private static List<string> Suggest(string f)
        {
            // Words of one letter are ignored on both sides of the comparison.
            var words = new HashSet<string>(f.Split(' ').Where(w => w.Length >= 2));
            var hits = new List<KeyValuePair<double, string>>();
            foreach (var d in ScriptCmds.All.Values)
            {
                var name = Fold(d.Label).Split(' ').Where(w => w.Length >= 2).ToList();
                if (name.Count == 0) continue;
                // The score is the share of the entry's label words found in the sentence, plus
                // 0.1 per match. A two-word label fully matched scores 1.2; one of three words
                // scores about 0.433.
                int c = name.Count(words.Contains);
                if (c > 0) hits.Add(new KeyValuePair<double, string>((double)c / name.Count + c * 0.1, d.Id + " — " + d.Label));
            }
            for (int i = 0; i < Syn.GetLength(0); i++)                       // các cụm lệnh trong Syn
            {
                var k = Syn[i, 0].Split(' ');
                int c = k.Count(words.Contains);
                // Syn phrases are scored the same way, shown as "code — phrase".
                if (c > 0) hits.Add(new KeyValuePair<double, string>((double)c / k.Length + c * 0.1, Syn[i, 1] + " — " + Syn[i, 0]));
            }
            // Highest scores first, duplicate display strings dropped, at most five suggestions.
            return hits.OrderByDescending(x => x.Key).Select(x => x.Value).Distinct().Take(5).ToList();
        }

        /// <summary>
        /// Result of Parse. Callers run Inputs or Direct once the points named in Need have been
        /// picked and the selection check has passed, or show Suggest when neither is set.
        /// </summary>
        public sealed class Plan
        {
            public string Desc;                         // nói cho người dùng biết sẽ làm gì
            public List<KeyValuePair<string,string>> Need = new List<KeyValuePair<string,string>>();   // điểm cần bấm trên canvas, theo thứ tự
            /// <summary>
            /// True when the action works on the current selection, so it needs a non-empty one.
            /// </summary>
            public bool NeedSel;
            public Func<Dictionary<string,double[]>, List<string>> Inputs;  // mảng lệnh nhập; Need → {"@sel"} = tâm tập chọn
            public Func<ScriptCtx, Dictionary<string,double[]>, string> Direct; // thao tác lên bản vẽ, trả về kết quả
            public List<string> Suggest;                // không hiểu: các lệnh/tùy chọn gần nhất
        }

        /// <summary>
        /// One recognisable object type: the folded words that name it, the display name used in
        /// messages, and the entity test.
        /// </summary>
        private sealed class TypeF { public string[] Words; public string Name; public Func<ACadSharp.Entities.Entity, bool> Is; }

        /// <summary>
        /// Works on the folded sentence f, but keeps the original text for the External hook, the
        /// "not understood" message and text extraction. The first branch that applies returns; the
        /// order sets priority, e.g. "xoa trung" must skip the delete branch to reach OVERKILL
        /// through Named.
        /// </summary>
        public static Plan Parse(string text, CadEditor ed)
        {
            string f = Fold(text);
            var p = new Plan();

            // bỏ lời gọi / lời đệm ở đầu và cuối câu
            f = Regex.Replace(f, @"^(?:(?:lorlefen|ban|tro ly) oi|lam on|hay|giup toi|giup minh|cho toi|cho minh|xin)\s+", "");
            // Strips trailing particles repeatedly until nothing changes, so "ve tuong giup toi
            // nhe" loses "nhe" and then "giup toi".
            for (string b = null; b != f; b = f, f = Regex.Replace(f, @"\s+(?:giup toi|giup minh|giup|cho toi|cho minh|nhe|nha|voi|di|a)$", "").Trim()) { }
            // An empty sentence, or one that was only politeness words or a question about
            // capabilities, returns the help text.
            if (f.Length == 0 || f == "giup" || f == "help" || Regex.IsMatch(f, @"^(huong dan|tro giup|ban lam duoc gi|lam duoc gi)\b") || Has(f, "lam duoc gi", "lam duoc nhung gi"))
            { p.Desc = Help; return p; }

            // Millimetres per drawing unit, passed to every measure so the spoken values match the
            // drawing's units.
            double uf = UnitMm(ed);

            // ---------------- toàn cục
            if (Regex.IsMatch(f, @"^(hoan tac|undo|quay lai)\b"))
            {
                // The step count is optional and clamped to 1–50; "hoan tac 3 buoc" issues "U"
                // three times.
                int n = 1; var m = Regex.Match(f, @"(\d+)\s*(?:buoc|lan)");
                if (m.Success) n = Math.Max(1, Math.Min(50, int.Parse(m.Groups[1].Value, IC)));
                p.Desc = "Hoàn tác " + n + " bước";
                p.Inputs = _ => Enumerable.Repeat("U", n).ToList();
                return p;
            }
            if (Regex.IsMatch(f, @"^(lam lai|redo)\b")) { p.Desc = "Làm lại"; p.Inputs = _ => new List<string> { "REDO" }; return p; }

            // sel means an actual selection exists. selWord means the sentence refers to selected
            // things in words ("chung", "no", ...), which lets selection branches apply before
            // anything is picked.
            bool sel = ed.Selection.Count > 0;
            bool selWord = Has(f, "doi tuong", "da chon", "dang chon", "chung", "no", "cai nay", "nhung cai nay");
            // phóng to / thu nhỏ không kèm hệ số, hoặc không có đối tượng nào, là ZOOM khung nhìn
            if (Has(f, "xem het", "xem toan bo", "thu toan bo", "zoom het", "toan canh", "zoom e", "xem tat ca")) { p.Desc = "Xem hết bản vẽ"; p.Inputs = _ => new List<string> { "ZOOM", "E" }; return p; }
            // Wording about a factor or ratio ("gap", "ti le", "2 lan") marks a scaling request
            // rather than a view zoom.
            bool universal = Has(f, "gap", "ti le", "scale") || Regex.IsMatch(f, @"\d\s*lan\b");
            // "phong to" zooms the view unless it carries a factor and there is a selection or a
            // selection word; in that case it falls through to Modify, which scales the objects.
            if (Regex.IsMatch(f, @"^(phong to|phong lon|zoom in)\b")) { if (!universal || (!sel && !selWord)) { p.Desc = "Phóng to khung nhìn ×2"; p.Inputs = _ => new List<string> { "ZOOM", "2X" }; return p; } }
            if (Regex.IsMatch(f, @"^(thu nho|zoom out)\b")) { if (!universal || (!sel && !selWord)) { p.Desc = "Thu nhỏ khung nhìn ×0,5"; p.Inputs = _ => new List<string> { "ZOOM", "0.5X" }; return p; } }

            // ---------------- LỌC: đối tượng & lớp
            var tf = TypeIn(f, 0);
            Layer lay = LayerIn(ed, text, f);
            Func<string> filterName = () => (tf == null ? "đối tượng" : tf.Name) + (lay != null ? " trên lớp " + lay.Name : "");

            // An entity passes when it fits the recognised type (any type if none) and sits on the
            // recognised layer (any layer if none), layer names compared without case.
            Func<ACadSharp.Entities.Entity, bool> match = e => (tf == null || tf.Is(e)) && (lay == null || string.Equals(e.Layer?.Name, lay.Name, StringComparison.OrdinalIgnoreCase));
            if (Has(f, "bo chon", "huy chon")) { p.Desc = "Bỏ chọn"; p.Direct = (c, _) => { c.SetSelection(new ACadSharp.Entities.Entity[0]); return "Đã bỏ chọn"; }; return p; }
            // Selection by filter needs a type, a layer or an "all" word; a bare "chon" falls
            // through to later branches.
            if (Regex.IsMatch(f, @"^(chon|loc|tim)\b") && !Has(f, "chon lenh"))
                if (tf != null || lay != null || Has(f, "het", "tat ca", "toan bo"))
                {
                    p.Desc = "Chọn " + (tf == null && lay == null ? "tất cả" : "mọi " + filterName());
                    // Filters the whole space at run time, not at parse time, so the result
                    // reflects the drawing when the plan runs.
                    p.Direct = (c, _) => { var all = Scope(c.Ed).Where(match).ToList(); c.SetSelection(all); return "Đã chọn " + all.Count + " " + filterName(); };
                    return p;
                }
            if (Regex.IsMatch(f, @"^(dem|co bao nhieu|bao nhieu|so luong|thong ke so)\b"))
            {
                // Block counting goes to the BCOUNT command instead of the in-place count.
                if (tf == null && Has(f, "block", "khoi") || (tf != null && tf.Name == "block")) { p.Desc = "Đếm block (BCOUNT)"; p.Inputs = _ => new List<string> { "BCOUNT" }; return p; }
                p.Desc = "Đếm " + filterName();
                p.Direct = (c, _) =>
                {
                    var all = Scope(c.Ed).Where(match).ToList();
                    string detail = "";
                    // Doors and windows are grouped by the first KT_DOOR value, or by block name
                    // when there is none, giving e.g. "D1 × 4, S2 × 2".
                    if (tf != null && (tf.Name == "cửa" || tf.Name == "cửa sổ"))
                        detail = string.Join(", ", all.GroupBy(e => { var v = Kx.Values(e, "KT_DOOR"); return v.Count > 0 ? Convert.ToString(v[0], IC) : (((ACadSharp.Entities.Insert)e).Block?.Name ?? "?"); }).OrderBy(g => g.Key).Select(g => g.Key + " × " + g.Count()));
                    else if (tf != null && tf.Name == "nhãn phòng")
                        detail = string.Join(", ", all.Select(e => { var v = Kx.Values(e, "KT_ROOM"); return v.Count > 2 ? Convert.ToString(v[2], IC) : "?"; }).GroupBy(x => x).Select(g => g.Key + (g.Count() > 1 ? " × " + g.Count() : "")));
                    // The counted objects are also selected so the user can see them.
                    c.SetSelection(all);
                    return "Có " + all.Count + " " + filterName() + (detail.Length > 0 ? ": " + detail : "") + " (đã chọn để xem)";
                };
                return p;
            }
            if (Has(f, "dien tich"))              // diện tích một phòng theo tên, của tập chọn, hay đo bằng AREA
            {
                // "dien tich phong X" measures named rooms; the rest of the sentence after "phong"
                // is the name searched for.
                var m = Regex.Match(f, @"dien tich\s+(?:cua\s+)?phong\s+(.+)$");
                if (m.Success)
                {
                    // tổng diện tích mọi nhãn phòng tên có chữ đó, ĐO ĐƯỢC qua các đa tuyến kín gắn sẵn
                    string want = m.Groups[1].Value.Trim();
                    p.Desc = "Diện tích phòng \"" + want + "\"";
                    p.Direct = (c, _) => RoomArea(c, want);
                    return p;
                }
                // With a selection or a selection word, the closed shapes in the selection are
                // summed; with neither, the AREA command is started.
                if (sel || selWord)
                {
                    p.Desc = "Tổng diện tích đối tượng đã chọn"; p.NeedSel = true;
                    p.Direct = (c, _) => SelArea(c); return p;
                }
                p.Desc = "Đo diện tích (AREA)"; p.Inputs = _ => new List<string> { "AREA" }; return p;
            }
            // ---------------- LỚP: bật/tắt, khóa, đóng băng, đặt hiện hành, đổi màu, đưa đối tượng sang lớp
            if ((Has(f, "lop") && lay != null) || Regex.IsMatch(f, @"\b(bat|mo) (het|tat ca) (cac )?lop\b"))
            {
                // "bat het lop" turns every layer on and thaws it: ON for "*", then T for "*",
                // then an empty token to end the command.
                if (Regex.IsMatch(f, @"\b(bat|mo) (het|tat ca) (cac )?lop\b"))
                { p.Desc = "Bật mọi lớp"; p.Inputs = _ => new List<string> { "-LAYER", "ON", "*", "T", "*", "" }; return p; }
                string opt = null, say = null;
                // Order matters: "tan bang" is tested before "dong bang" because "bo dong bang"
                // contains it, and "mo khoa" before "khoa" for the same reason.
                if (Has(f, "tan bang", "bo dong bang")) { opt = "T"; say = "Tan băng"; }
                else if (Has(f, "dong bang")) { opt = "F"; say = "Đóng băng"; }
                else if (Has(f, "mo khoa", "bo khoa")) { opt = "U"; say = "Mở khóa"; }
                else if (Has(f, "khoa")) { opt = "LO"; say = "Khóa"; }
                else if (Regex.IsMatch(f, @"\b(tat|an)\b")) { opt = "OFF"; say = "Tắt"; }
                else if (Regex.IsMatch(f, @"\b(bat|hien)\b") && !Has(f, "hien hanh")) { opt = "ON"; say = "Bật"; }
                else if (Has(f, "hien hanh", "lam viec tren", "ve tren")) { opt = "S"; say = "Đặt hiện hành"; }
                // With a selection and a move verb, the state option is skipped so that "dua ...
                // sang lop ..." reaches the reassignment below; otherwise a word like "tat"
                // elsewhere in the sentence would be taken as a layer state.
                if (opt != null && (!sel || !Regex.IsMatch(f, @"\b(dua|chuyen|doi)\b")))   // "đưa tường ... sang lớp KT-TUONG" không bị cắt cụt
                {
                    var L = lay; p.Desc = say + " lớp " + L.Name;
                    p.Inputs = _ => new List<string> { "-LAYER", opt, L.Name, "" };
                    return p;
                }
                // A colour counts only when the word "mau" is present, so "sang lop do" is not
                // read as a colour change.
                int col = ColorOf(f);
                if (col > 0 && Has(f, "mau"))
                { var L = lay; p.Desc = "Đổi màu lớp " + L.Name + " → " + col; p.Inputs = _ => new List<string> { "-LAYER", "C", col.ToString(IC), L.Name, "" }; return p; }
                if (Regex.IsMatch(f, @"\b(dua|chuyen|doi|cho)\b"))
                {
                    var L = lay; p.Desc = "Đưa đối tượng đã chọn sang lớp " + L.Name; p.NeedSel = true;
                    p.Direct = (c, _) =>
                    {
                        var chosen = c.Ed.Selection.ToList();
                        // The layer change goes through the editor's property edit with the label
                        // "Doi lop", and the returned count is reported.
                        int n = c.Ed.EditProps(chosen, e => { e.Layer = L; }, "Đổi lớp");
                        return "Đã đưa " + n + " đối tượng sang lớp " + L.Name;
                    };
                    return p;
                }
            } else if (Has(f, "lop") && Regex.IsMatch(f, @"\b(tat|bat|dong bang|khoa|hien hanh|dua|chuyen)\b")) { p.Desc = "Không thấy lớp nhắc tới trong bản vẽ"; p.Suggest = new List<string> { "LAYER — quản lý lớp" }; return p; }

            // ---------------- xóa loại / đối tượng
            if (Regex.IsMatch(f, @"^(xoa|bo|go)\b") && !Has(f, "xoa trung", "bo goc"))
            {
                // With a type or layer filter, every matching object in the whole space is
                // deleted, not just the selection; with no filter, only the selection is.
                if (tf != null || lay != null)
                {
                    p.Desc = "Xóa mọi " + filterName();
                    // Reports a message and deletes nothing when the filter matches nothing.
                    p.Direct = (c, _) => { var all = Scope(c.Ed).Where(match).ToList(); if (all.Count == 0) return "Không có " + filterName(); int n = c.Ed.Delete(all); return "Đã xóa " + n + " " + filterName() + " (Ctrl+Z để hoàn tác)"; };
                    return p;
                }
                p.Desc = "Xóa đối tượng đã chọn"; p.NeedSel = true;
                p.Direct = (c, _) => { var n = c.Ed.Delete(c.Ed.Selection.ToList()); return "Đã xóa " + n + " đối tượng"; };
                return p;
            }

            // ---------------- vẽ mới
            if (Regex.IsMatch(f, @"^(ve|tao|dat|them|fendafen|ghi)\b"))
            {
                // A null result means no recognised shape, so parsing continues into Modify and
                // named commands.
                var d = Draw(f, text, ed, uf);
                if (d != null) return d;
            }

            // ---------------- lên tập chọn
            var mp = Modify(f, ed, uf, sel);
            if (mp != null) return mp;

            // ---------------- có tên lệnh rõ
            var hits = Named(f);
            // Several phrases can match; the longest one, first after Named's sort, decides the
            // command.
            if (hits.Count > 0)
            {
                // A command's code, run with no further tokens so the command itself prompts.
                string code = hits[0].Value;
                p.Desc = "Chạy lệnh " + code + " (" + hits[0].Key + ")";
                p.Inputs = _ => new List<string> { code };
                return p;
            }
            // A single word accepted by Alias is run as a command name, e.g. "line" → "LINE".
            string single = f.Replace(" ", "").ToUpperInvariant();
            if (EditController.Alias(single) != null && f.IndexOf(' ') < 0) { p.Desc = "Chạy lệnh " + single; p.Inputs = _ => new List<string> { single }; return p; }

            // ---------------- hỏi AI bên ngoài
            if (External != null)
                try { var ai = External(text, ed); if (ai != null) return ai; } catch { }

            // When nothing applies, the folded sentence feeds Suggest for the closest commands.
            p.Desc = "Chưa hiểu câu \"" + text + "\"."; p.Suggest = Suggest(f); return p;
        }

        // ============================================================ MÀU
        private static int ColorOf(string f)
        {
            // Colour words paired with colour numbers. Multi-word greens and blues come before
            // plain "xanh", so "mau xanh la" gives 3 rather than 5.
            string[,] names = { {"xanh la","3"},{"xanh luc","3"},{"xanh lo","4"},{"xanh duong","5"},{"xanh lam","5"},{"xanh","5"},{"do","1"},{"vang","2"},{"tim","6"},{"hong","6"},{"trang","7"},{"den","7"},{"xam","8"},{"cam","30"},{"nau","34"} };
            // An explicit "mau N" wins and is clamped to 1–255, e.g. "mau 300" → 255.
            var m = Regex.Match(f, @"\bmau\s+(?:so\s+)?(\d{1,3})\b"); if (m.Success) return Math.Max(1, Math.Min(255, int.Parse(m.Groups[1].Value, IC)));
            // A colour name must follow "mau", "sang" or "thanh"; 0 means no colour was found.
            for (int i = 0; i < names.GetLength(0); i++) if (Has(f, "mau " + names[i,0]) || Has(f, "sang " + names[i,0]) || Has(f, "thanh " + names[i,0])) return int.Parse(names[i,1], IC);
            return 0;
        }
        // ============================================================ VẼ MỚI
        private static Plan Draw(string f, string text, CadEditor ed, double uf)
        {
            // Shapes are tried in a fixed order: wall, circle, rectangle/square, regular polygon,
            // line, text. The first whose words appear returns.
            var p = new Plan();
            // điểm: nếu câu cho sẵn → dùng; nếu không → sinh điểm bấm
            Func<string, string, Func<Dictionary<string, double[]>, string>> ptOrNeed = (given, key) =>
            {
                // A point given in the sentence becomes a constant token.
                if (given != null) return _ => given;
                // Otherwise a pick is requested. The prompt text doubles as the dictionary key,
                // and Need keeps the order in which these calls happen.
                p.Need.Add(new KeyValuePair<string, string>(key, key));
                // The picked point is emitted as "#*x,y" from the dictionary entry under the same
                // key.
                return d => "#*" + F(d[key][0]) + "," + F(d[key][1]);
            };
            // ---- tường: lệnh TU, kèm bề dày "D<giá trị>" nếu câu có
            if (Has(f, "tuong"))
            {
                // Thickness is read with the Thick heuristic, so "day 22" → 220 mm and "day 0.2" →
                // 200 mm.
                double th; bool tHas = Measure(f, new[] { "day", "be day", "chieu day" }, Kind.Thick, uf, out th);
                // Thickness is passed to the wall command as an option token "D<value>" right
                // after "TU".
                string topt = tHas ? "D" + F(th) : null;
                var chain = PtChain(f);                         // "tường từ 150,0 đến 150,3000 đến 6000,3000"
                double w, h;
                // A size pair means a rectangular wall loop. For "tuong 4x6m day 220" in a
                // millimetre drawing the tokens are TU, D220, start point, @4000,0, @0,6000,
                // @-4000,0, C.
                if (Size2(f, uf, out w, out h))
                {
                    // The start corner comes from "tai"/"o"/"goc" or is picked.
                    var from = ptOrNeed(Pt(f, "tai", "o", "goc"), "góc trái dưới của tường");
                    p.Desc = "Vẽ tường bao hình chữ nhật " + F(w) + " × " + F(h) + (tHas ? ", dày " + F(th) : "") + " (theo tim tường)";
                    // các cạnh nhập theo tọa độ tương đối rồi khép kín
                    p.Inputs = d => { var L = new List<string> { "TU" }; if (topt != null) L.Add(topt); L.Add(from(d)); L.Add("@" + F(w) + ",0"); L.Add("@0," + F(h)); L.Add("@" + F(-w) + ",0"); L.Add("C"); return L; };
                    return p;
                }
                if (chain.Count >= 2)                           // ≥2 điểm tường → vẽ tường nối liên tục qua các điểm
                {
                    p.Desc = "Vẽ tường" + (tHas ? " dày " + F(th) : "") + " qua " + string.Join(" → ", chain);
                    // The empty token after the chain ends the wall command.
                    p.Inputs = _ => { var L = new List<string> { "TU" }; if (topt != null) L.Add(topt); L.AddRange(chain); L.Add(""); return L; };
                    return p;
                }
                double wl;
                // A single wall needs a "dai" length.
                if (Measure(f, new[] { "dai" }, Kind.Len, uf, out wl))
                {
                    double dx = 1, dy = 0;
                    // Horizontal by default, vertical on "doc"/"dung". An angle overrides both:
                    // "dai 5m 90 do" gives cos 90° × 5000, printed by F as 0, so the end is
                    // "@0,5000".
                    if (Has(f, "doc", "thang dung", "dung")) { dx = 0; dy = 1; }
                    double dg; if (Angle(f, out dg)) { dx = Math.Cos(dg * Math.PI / 180); dy = Math.Sin(dg * Math.PI / 180); }
                    // A chain with exactly one point supplies the start; otherwise "tai"/"o" does,
                    // or a pick.
                    var from = ptOrNeed(chain.Count == 1 ? chain[0] : Pt(f, "tai", "o"), "điểm đầu tường");
                    p.Desc = "Vẽ tường" + (tHas ? " dày " + F(th) : "") + " dài " + F(wl);
                    p.Inputs = d => { var L = new List<string> { "TU" }; if (topt != null) L.Add(topt); L.Add(from(d)); L.Add("@" + F(wl * dx) + "," + F(wl * dy)); L.Add(""); return L; };
                    return p;
                }
                // Without size, chain or length, the wall command starts with only the thickness
                // and the user picks the points.
                p.Desc = "Vẽ tường" + (tHas ? " dày " + F(th) : "") + " — bấm các điểm"; p.Inputs = _ => { var L = new List<string> { "TU" }; if (topt != null) L.Add(topt); return L; }; return p;
            }

            // ---- đường tròn
            if (Has(f, "tron", "duong tron", "vong tron", "hinh tron") && !Has(f, "cung"))
            {
                double r = 0; bool dia = false;
                // Radius keys are tried first, then diameter keys, then any length in the
                // sentence; "r 500" and "phi 30" both work.
                if (!Measure(f, new[] { "ban kinh", "r" }, Kind.Len, uf, out r))
                {
                    if (Measure(f, new[] { "duong kinh", "phi", "d" }, Kind.Len, uf, out r)) dia = true;
                    else if (!AnyLen(f, uf, out r)) r = 0;
                }
                var cen = ptOrNeed(Pt(f, "tam", "tai", "o"), "tâm đường tròn");
                // With no usable radius, the command receives only the centre and then waits for
                // the user.
                if (r <= 0)
                {
                    p.Desc = "Vẽ đường tròn (chưa có bán kính — bấm / gõ)";
                    p.Inputs = d => new List<string> { "CIRCLE", cen(d) };
                    return p;
                }
                p.Desc = "Vẽ đường tròn " + (dia ? "đường kính " : "bán kính ") + F(r);
                // The diameter is passed through the "D" option, otherwise the radius value
                // directly.
                p.Inputs = d => dia ? new List<string> { "CIRCLE", cen(d), "D", F(r) } : new List<string> { "CIRCLE", cen(d), F(r) };
                return p;
            }

            // ---- hình chữ nhật
            if (Has(f, "chu nhat", "hinh chu nhat", "hcn", "hinh vuong", "vuong"))
            {
                double w, h;
                // A square with no pair uses "canh" or any length for both sides; a rectangle with
                // no size starts REC so the user picks both corners.
                if (!Size2(f, uf, out w, out h))
                {
                    // hình vuông: rộng = cao = cạnh
                    if (Has(f, "vuong") && (Measure(f, new[] { "canh" }, Kind.Len, uf, out w) || AnyLen(f, uf, out w))) { h = w; }
                    else { p.Desc = "Vẽ hình chữ nhật — bấm hai góc"; p.Inputs = _ => new List<string> { "REC" }; return p; }
                }
                // The first corner, then the opposite corner relative to it: "hinh chu nhat 4x6m"
                // gives REC, corner, @4000,6000.
                var c1 = ptOrNeed(Pt(f, "tai", "goc", "o", "tu"), "góc thứ nhất");
                p.Desc = "Vẽ hình chữ nhật " + F(w) + " × " + F(h);
                p.Inputs = d => new List<string> { "REC", c1(d), "@" + F(w) + "," + F(h) };
                return p;
            }

            // ---- đa giác đều
            var pm = Regex.Match(f, @"da giac (?:deu )?(\d+) canh");
            if (pm.Success)
            {
                // The side count taken from "da giac N canh".
                int n = int.Parse(pm.Groups[1].Value, IC);
                // Any-length search runs on the sentence with the "da giac N canh" phrase removed,
                // so N is not read as the radius.
                double r; if (!Measure(f, new[] { "ban kinh", "r" }, Kind.Len, uf, out r)) if (!AnyLen(f.Remove(pm.Index, pm.Length), uf, out r)) r = 0;
                var cen = ptOrNeed(Pt(f, "tam", "tai", "o"), "tâm đa giác");
                p.Desc = "Vẽ đa giác đều " + n + " cạnh" + (r > 0 ? " nội tiếp bán kính " + F(r) : "");
                // "I" requests a polygon inscribed in the radius; with no radius, the command
                // waits after the centre.
                p.Inputs = d => r > 0 ? new List<string> { "POLYGON", n.ToString(IC), cen(d), "I", F(r) } : new List<string> { "POLYGON", n.ToString(IC), cen(d) };
                return p;
            }

            // ---- đường thẳng
            if (Has(f, "duong", "doan", "duong thang", "doan thang", "net", "line"))
            {
                var chain = PtChain(f);
                // Two or more chained points draw connected segments, and the empty token ends
                // LINE.
                if (chain.Count >= 2)
                {
                    p.Desc = "Vẽ đường " + string.Join(" → ", chain);
                    p.Inputs = _ => { var L = new List<string> { "LINE" }; L.AddRange(chain); L.Add(""); return L; };
                    return p;
                }
                double L2;
                // A length comes from "dai"/"chieu dai" or, failing that, from any length in the
                // sentence.
                if (Measure(f, new[] { "dai", "chieu dai" }, Kind.Len, uf, out L2) || AnyLen(f, uf, out L2))
                {
                    double dx = 1, dy = 0; string dtx = "ngang";
                    if (Has(f, "doc", "thang dung", "dung")) { dx = 0; dy = 1; dtx = "đứng"; }
                    // An angle overrides horizontal/vertical; dx and dy are the cosine and sine of
                    // the degrees.
                    double deg; if (Angle(f, out deg)) { dx = Math.Cos(deg * Math.PI / 180); dy = Math.Sin(deg * Math.PI / 180); dtx = "góc " + F(deg) + "°"; }
                    var from = ptOrNeed(chain.Count == 1 ? chain[0] : Pt(f, "tai", "o"), "điểm đầu");
                    p.Desc = "Vẽ đường " + dtx + " dài " + F(L2);
                    // The end point is relative to the start, then an empty token ends the command
                    // after one segment.
                    p.Inputs = d => new List<string> { "LINE", from(d), "@" + F(L2 * dx) + "," + F(L2 * dy), "" };
                    return p;
                }
                // With no chain and no length, LINE starts and the user picks the points.
                p.Desc = "Vẽ đường — bấm các điểm"; p.Inputs = _ => new List<string> { "LINE" }; return p;
            }

            // ---- chữ một dòng
            var mt = Regex.Match(f, @"\b(?:chu|ghi)\s+(?:la\s+)?(.+?)(?:\s+(?:cao|tai|o)\b.*)?$");
            // Only sentences starting "ghi chu", "tao chu" or "ve chu" write text; "cong truong"
            // is excluded so site-note requests reach the named command.
            if (Regex.IsMatch(f, @"^(fendafen|ghi|tao) chu\b|^ve chu\b") && mt.Success && !Has(f, "cong truong"))
            {
                p.Desc = "Viết chữ";
                // Height uses the Thick heuristic, so "cao 3" → 30 mm and "cao 250" → 250 mm,
                // before division by uf.
                double ht = Measure(f, new[] { "cao", "co chu" }, Kind.Thick, uf, out ht) ? ht : 0;
                var at = ptOrNeed(Pt(f, "tai", "o"), "điểm đặt chữ");
                p.Direct = (c, d) =>
                {
                    // The text is taken from the original sentence so diacritics and quotes
                    // survive.
                    string s = TextOfSentence(text);
                    // The default height is 2.5 times the KtDims.Scale value for the document,
                    // floored at 1.
                    double h = ht > 0 ? ht : Math.Max(1, KtDims.Scale(c.Doc)) * 2.5;
                    // A picked point is in the dictionary under the prompt key; otherwise the
                    // point given in the sentence is parsed back from its token.
                    var pos = d.ContainsKey("điểm đặt chữ") ? d["điểm đặt chữ"] : ParsePt(at(d));
                    c.Ed.AddText(s, pos[0], pos[1], h, 0, null);
                    return "Đã viết \"" + s + "\" cao " + F(h);
                };
                return p;
            }
            return null;
        }

        /// <summary>
        /// Reads "#x,y" or "#*x,y" back into two numbers; the token must contain a comma.
        /// </summary>
        private static double[] ParsePt(string s)
        {
            var q = s.TrimStart('#', '*').Split(',');
            return new[] { Parse(q[0]), Parse(q[1]) };
        }

        // ============================================================ LÊN TẬP CHỌN (MOVE/COPY/ROTATE/SCALE/MIRROR)
        private static Plan Modify(string f, CadEditor ed, double uf, bool sel)
        {
            // Every plan from here operates on the selection.
            var p = new Plan { NeedSel = true };
            // tâm thao tác: điểm nói trong câu, không thì tâm tập chọn
            string about = Pt(f, "quanh", "tai", "tam", "goc");
            // tâm tập chọn chỉ biết lúc chạy, nên đọc từ "@sel" trong Inputs
            Func<string, Func<Dictionary<string, double[]>, string>> aboutEnd = what =>
            {
                // A named pivot is used as is; otherwise the selection centre under "@sel" is
                // emitted as "#*x,y".
                if (about != null) return _ => about;
                return d => { var k = d["@sel"]; return "#*" + F(k[0]) + "," + F(k[1]); };
            };
            // số bản: "3 lần", "3 bản", "3 cái"
            int times = 1; var mt = Regex.Match(f, @"(\d+)\s*(?:lan|ban|cai)\b");
            // Copy count from "N lan/ban/cai", clamped to 1–100; 1 when absent.
            if (mt.Success) times = Math.Max(1, Math.Min(100, int.Parse(mt.Groups[1].Value, IC)));

            // ---- dời / chép theo hướng + khoảng cách ("chép lên 3000 thành 3 bản")
            bool copy = Regex.IsMatch(f, @"^(chep|sao chep|nhan ban|copy)\b");
            // "doi" is rejected when followed by "xung", so "doi xung" reaches the mirror branch.
            if (copy || Regex.IsMatch(f, @"^(doi(?! xung\b)|di chuyen|dich|chuyen|move|keo)\b"))
            {
                double dx, dy, d;
                // A move or copy needs both a direction and a distance, e.g. "doi sang phai 1m".
                if (!Dir(f, out dx, out dy) || (!Measure(f, new[] { "khoang", "cach", "mot doan" }, Kind.Len, uf, out d) && !AnyLen(f, uf, out d)))
                {
                    // thiếu hướng hay khoảng cách; câu "... sang lớp ..." để nhánh khác lo
                    if (Regex.IsMatch(f, @"\b(sang|vao|ve)\s+lop\b")) return null;
                    p.Desc = (copy ? "Chép" : "Dời") + " đối tượng đã chọn — bấm điểm gốc / điểm đến";
                    p.Inputs = _ => new List<string> { copy ? "COPY" : "MOVE" };
                    return p;
                }
                // Offset is unit direction times distance; with "len 3000" in a millimetre drawing
                // it is (0, 3000).
                double ox = dx * d, oy = dy * d;
                // Direction wording for the description, checked in the same order Dir used.
                string dir = dx > 0 ? "sang phải" : dx < 0 ? "sang trái" : dy > 0 ? "lên trên" : "xuống dưới";
                // Copies use base point #0,0 and one destination per copy at multiples of the
                // offset. "chep len 3000 thanh 3 ban" gives COPY, #0,0, #0,3000, #0,6000, #0,9000,
                // then an empty token.
                if (copy)
                {
                    p.Desc = "Chép " + (times > 1 ? times + " bản " : "") + dir + " " + F(d) + (times > 1 ? " mỗi bản" : "");
                    // gốc #0,0, mỗi bản đặt tại bội số của độ dời
                    p.Inputs = _ => { var L = new List<string> { "COPY", "#0,0" }; for (int i = 1; i <= times; i++) L.Add("#" + F(ox * i) + "," + F(oy * i)); L.Add(""); return L; };
                    return p;
                }
                p.Desc = "Dời " + dir + " " + F(d);
                // Move uses the same #0,0 base, so the destination equals the offset.
                p.Inputs = _ => new List<string> { "MOVE", "#0,0", "#" + F(ox) + "," + F(oy) };
                return p;
            }
            // ---- quay
            if (Regex.IsMatch(f, @"^(xoay|quay|rotate)\b"))
            {
                double deg;
                // Without a "do" or '°' angle, the first number in the sentence is taken as
                // degrees.
                if (!Angle(f, out deg))
                {
                    var m = Regex.Match(f, NumRx);
                    if (!m.Success) { p.Desc = "Xoay — bấm điểm gốc / góc"; p.Inputs = _ => new List<string> { "ROTATE" }; return p; }
                    deg = Parse(m.Groups[1].Value);
                }
                // Clockwise wording forces a negative angle; any other wording keeps the sign as
                // spoken.
                if (Has(f, "cung chieu kim dong ho", "theo chieu kim dong ho")) deg = -Math.Abs(deg);
                var aroundEnd = aboutEnd("gốc xoay");
                p.Desc = "Xoay " + F(deg) + "° quanh " + (about ?? "tâm tập chọn");
                p.Inputs = d => new List<string> { "ROTATE", aroundEnd(d), F(deg) };
                return p;
            }
            // ---- tỉ lệ ("gấp 2", "tỉ lệ 0.5", "thu nhỏ 2 lần")
            if (Regex.IsMatch(f, @"^(ti le|scale|phong to|thu nho|tang|giam|nhan)\b"))
            {
                // The factor follows "gap", "ti le", "he so", "scale" or "x"; failing that, the
                // number before "lan".
                var m = Regex.Match(f, @"(?:gap|ti le|he so|scale|x)\s*(-?\d+(?:[.,]\d+)?)");
                if (!m.Success) m = Regex.Match(f, @"(-?\d+(?:[.,]\d+)?)\s*lan\b");
                if (!m.Success) { p.Desc = "Tỉ lệ — bấm điểm gốc / hệ số"; p.Inputs = _ => new List<string> { "SCALE" }; return p; }
                double k = Parse(m.Groups[1].Value);
                // Shrinking with a factor above 1 uses its reciprocal: "thu nho 2 lan" → 0.5. "thu
                // nho 0.5" stays 0.5.
                if (Regex.IsMatch(f, @"^(thu nho|giam)\b") && k > 1) k = 1.0 / k;
                // A factor of zero or below returns null and the sentence continues to later
                // branches.
                if (k <= 0) return null;
                var aroundEnd = aboutEnd("gốc tỉ lệ");
                p.Desc = "Tỉ lệ ×" + F(k) + " quanh " + (about ?? "tâm tập chọn");
                p.Inputs = d => new List<string> { "SCALE", aroundEnd(d), F(k) };
                return p;
            }
            // ---- gương: trục theo hướng nói trong câu
            //   • lật ngang (mirror trái-phải)  → trục đứng qua tâm (điểm + 1000 theo trục Y)
            //   • lật dọc (mirror trên-dưới)    → trục ngang qua tâm (điểm + 1000 theo trục X)
            //   • giữ bản gốc                   → N
            if (Regex.IsMatch(f, @"^(guong|lat|doi xung|mirror)\b"))
            {
                // Keep-original words, "doi xung" included, answer N to the erase-source prompt;
                // otherwise Y.
                bool keep = Has(f, "giu", "giu ban goc", "chep", "doi xung");
                // Vertical flip means a horizontal mirror axis; horizontal flip, the default,
                // means a vertical axis.
                bool vert = Has(f, "doc", "len xuong", "tren duoi");    // lật theo chiều DỌC (trên-dưới) → trục ngang qua tâm
                var aroundEnd = aboutEnd("tâm gương");
                p.Desc = (keep ? "Gương (giữ bản gốc)" : "Lật") + (vert ? " theo chiều dọc (trục ngang)" : " theo chiều ngang (trục đứng)")
                       + " qua " + (about ?? "tâm tập chọn");
                p.Inputs = d =>
                {
                    string around = aroundEnd(d);                        // "#x,y" hoặc "#*x,y"
                    var pd = ParsePt(around);
                    // The second axis point uses the same prefix as the pivot, so both are given
                    // the same way.
                    string pre = around.StartsWith("#*") ? "#*" : "#";   // điểm thứ hai giữ cùng tiền tố với tâm
                    // The axis runs from the pivot to a point 1000 units along X for a vertical
                    // flip, or along Y for a horizontal flip.
                    string perp = vert ? pre + F(pd[0] + 1000) + "," + F(pd[1]) : pre + F(pd[0]) + "," + F(pd[1] + 1000);
                    return new List<string> { "MIRROR", around, perp, keep ? "N" : "Y" };
                };
                return p;
            }
            return null;
        }

        // Tổng diện tích phòng theo tên: nhãn KT_ROOM trỏ tới đa tuyến kín của phòng
        private static string RoomArea(ScriptCtx c, string want)
        {
            // Room names are matched after folding, so "khach" finds a label named "Phòng khách".
            string k = Fold(want);
            var hits = new List<string>(); double tot = 0; var grp = new List<ACadSharp.Entities.Entity>();
            foreach (var lbl in Scope(c.Ed).Where(e => Kx.Has(e, "KT_ROOM")))
            {
                var v = Kx.Values(lbl, "KT_ROOM");
                string nm = v.Count > 2 ? Convert.ToString(v[2], IC) : "";
                // The room name is the third KT_ROOM value; labels with fewer values have an empty
                // name, which only an empty search text matches.
                if (!Fold(nm).Contains(k)) continue;
                // The label stores a handle, and the room outline is the lightweight polyline in
                // the space with that handle.
                ulong bh = Kx.Handle(lbl, "KT_ROOM");
                var pl = c.Ed.Space.Entities.FirstOrDefault(x => x.Handle == bh) as ACadSharp.Entities.LwPolyline;
                // Area in drawing units² is divided by 1e6 and multiplied by the squared
                // mm-per-unit. A 4000×5000 mm room gives 20 m², and the same room drawn in cm
                // (400×500) also gives 20 m².
                double a = pl != null ? Math.Abs(PolyArea(pl)) / 1e6 * Math.Pow(UnitMm(c.Ed), 2) : double.NaN;
                // A label whose outline is missing or is not a lightweight polyline gets "?" and
                // is left out of the total.
                if (!double.IsNaN(a)) tot += a;
                hits.Add(nm + ": " + (double.IsNaN(a) ? "?" : a.ToString("0.00", IC) + " m²"));
                grp.Add(lbl);
            }
            if (hits.Count == 0) return "Không thấy phòng tên có \"" + want + "\" (nhãn phòng KT_ROOM).";
            // The matched labels are selected for the user to see.
            c.SetSelection(grp);
            // A total is appended only when more than one room matched.
            return string.Join("; ", hits) + (hits.Count > 1 ? " — tổng " + tot.ToString("0.00", IC) + " m²" : "");
        }
        private static string SelArea(ScriptCtx c)
        {
            double tot = 0; int n = 0;
            // Factor from drawing units² to m²: (mm per unit)² / 1e6.
            double u2 = Math.Pow(UnitMm(c.Ed), 2) / 1e6;     // đơn vị bản vẽ² → m²
            foreach (var e in c.Ed.Selection)
            {
                // Only closed lightweight polylines count, taken as absolute area whatever their
                // winding.
                if (e is ACadSharp.Entities.LwPolyline pl && pl.IsClosed) { tot += Math.Abs(PolyArea(pl)); n++; }   // giá trị tuyệt đối, bất kể chiều vẽ
                else if (e is ACadSharp.Entities.Circle ci && !(e is ACadSharp.Entities.Arc)) { tot += Math.PI * ci.Radius * ci.Radius; n++; }
            }
            // Other entity types are skipped, and if nothing qualifies the user is pointed to
            // AREA.
            if (n == 0) return "Tập chọn không có đa tuyến kín / đường tròn (AREA để đo đối tượng khác).";
            return "Tổng diện tích " + n + " hình: " + (tot * u2).ToString("0.000", IC) + " m²";
        }
        private static double PolyArea(ACadSharp.Entities.LwPolyline pl)
        {
            // Signed area by the shoelace formula. Vertices run counter-clockwise for a positive
            // result, and the last vertex joins the first through the modulo even when the
            // polyline is open.
            var v = pl.Vertices; int n = v.Count; double a = 0;
            for (int i = 0; i < n; i++)
            {
                var p = v[i].Location; var q = v[(i + 1) % n].Location;
                // Straight-edge contribution from the cross product of consecutive vertices.
                a += (p.X * q.Y - q.X * p.Y) / 2.0;
                var bg = v[i].Bulge;                                           // đoạn cung: cộng thêm diện tích viên phân;
                if (Math.Abs(bg) < 1e-12) continue;                            //  đoạn thẳng thì không
                double len = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
                // A bulge is tan(θ/4) of the arc's included angle θ, so θ = 4·atan(bulge). A bulge
                // of 1 is a half circle, θ = π.
                double th = 4 * Math.Atan(bg);
                // Radius from chord length and half angle: chord 2 with θ = π gives r = 1.
                double r = len / (2 * Math.Sin(Math.Abs(th) / 2));
                // Circular segment area r²/2·(θ − sin θ), signed like the bulge. The half circle
                // above adds π/2.
                a += Math.Sign(bg) * r * r / 2 * (Math.Abs(th) - Math.Sin(Math.Abs(th)));
            }
            return a;
        }

        // ============================================================ CHỮ TRONG CÂU
        private static string TextOfSentence(string text)
        {
            // Text in straight or curly quotes wins, e.g. "ghi chữ “Phòng ngủ” tại 0,0" → Phòng
            // ngủ.
            var q = Regex.Match(text ?? "", @"[""“](.+?)[""”]");
            if (q.Success) return q.Groups[1].Value;
            // Otherwise the text after "chữ" or "ghi" (optionally "là"), stopping before a
            // trailing "cao", "tại" or "ở" clause.
            var m = Regex.Match(text ?? "", @"(?i)\b(?:chữ|ghi)\s+(?:là\s+)?(.+?)(?:\s+(?:cao|tại|ở)\b.*)?$");
            // Falls back to the whole sentence when neither pattern matches.
            return m.Success ? m.Groups[1].Value.Trim() : text;
        }
    }
}
