using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvoLia;

/// <summary>
/// Danh mục nội thất — ở ngoài (NoiThat.txt trong %APPDATA%\TorvoLia, mở bằng lệnh DMNT bằng Notepad) cho cả hai đồng nghiệp
/// tự thêm block sau của mình / block tải về mà không phải xin bản dựng mới. Mỗi dòng: LOẠI &lt;TAB&gt; file thư viện (KienTruc\Block
/// Library\By Category, không đuôi) &lt;TAB&gt; tên block &lt;TAB&gt; mặt tựa tường (TREN/DUOI/TRAI/PHAI) &lt;TAB&gt; trạng thái hiển thị (block
/// động có nhiều chế độ — ghi tên trạng thái MẶT BẰNG / MẶT ĐỨNG / MẶT BÊN; đặt xong vẫn là block động) &lt;TAB&gt; thông số (tùy chọn,
/// gán kích thước của block động: Tên thông số=giá trị; Tên=giá trị cách nhau bằng dấu ; — một block động cho nhiều CỠ = nhiều dòng
/// khác thông số; chữ không có dấu = là nhãn, bàn ăn: "6 ghế" là số chỗ của cỡ đó).
/// Phòng khách theo cỡ phòng: SOFA_L / SOFA_U / DON (ghế đôn) / BAN_GOC / TU_TB / CONSOLE / VACHTV.
/// </summary>
public static class FurnCat
{
    public class Row
    {
        public string Type, File, Block, State, Props;
        public int Back;
        /// <summary>Dòng mẫu theo kích thước: thông số / trạng thái ghi bằng mẫu {W} = dài, {D} = sâu — nối tự chạy theo cửa.</summary>
        public bool IsTemplate => (Props != null && Props.Contains("{")) || (State != null && State.Contains("{"));
    }

    // Thông số / trạng thái ghi mẫu {W} = dài, {D} = sâu (mm, làm tròn xuống 10; cộng trừ được: {D-20}), {N:600} = số cánh
    // ≈ dài/600 (1–6; {N:550:2-6} = trong 2–6): món theo kích thước (lệnh tự tính dài dọc tường / sâu), thay chữ thành số của món.
    public static string Fill(string t, double w, double d)
    {
        if (t == null) return null;
        var o = RegexOptions.IgnoreCase; var inv = CultureInfo.InvariantCulture;
        // {N} is replaced first. The count is round(w / step) away from zero, clamped to lo..hi.
        // The defaults are step 600 and range 1–6, and a step of 0 is treated as 1. For example, w
        // 2400 with {N:550:2-6} gives 4.36, which becomes 4.
        t = Regex.Replace(t, @"\{\s*N\s*(?::\s*(\d+(?:\.\d+)?))?\s*(?::\s*(\d+)\s*-\s*(\d+))?\s*\}", m =>
        {
            double cum = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, inv) : 600;
            int lo = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, inv) : 1;
            int hi = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, inv) : 6;
            return Math.Max(lo, Math.Min(hi, Math.Round(w / Math.Max(cum, 1), MidpointRounding.AwayFromZero))).ToString("0", inv);
        }, o);
        // The value is floored to 10 mm after the offset. The 1e-6 keeps a value like 599.9999 at
        // 600. For example, d 600 with {D-20} gives 580, and w 1234 gives 1230. IgnoreCase also
        // accepts {w}.
        return Regex.Replace(t, @"\{\s*([WD])\s*([+-]\s*\d+(?:\.\d+)?)?\s*\}", m =>
            (Math.Floor(((m.Groups[1].Value.ToUpperInvariant() == "W" ? w : d)
                + (m.Groups[2].Success ? double.Parse(m.Groups[2].Value.Replace(" ", ""), inv) : 0)) / 10 + 1e-6) * 10).ToString("0", inv), o);
    }

    /// <summary>
    /// The "# v10" marker is checked by Load. Changing it makes every existing NoiThat.txt get
    /// backed up and replaced by this text.
    /// </summary>
    const string Default = @"# Danh mục nội thất cho lệnh bố trí phòng (BTPN, BTWC, BTBEP, BTKHACH, BTAN) — mở bằng lệnh DMNT.  # v10
# Mỗi dòng: LOẠI <TAB> file thư viện (KienTruc\Block Library\By Category, không đuôi) <TAB> tên block <TAB> mặt tựa tường <TAB> trạng thái hiển thị <TAB> thông số
# Mặt tựa tường: TREN / DUOI / TRAI / PHAI = phía của block (vẽ mặt bằng) áp vào tường.
# Trạng thái hiển thị: block ĐỘNG có nhiều chế độ (mặt bằng / mặt đứng / mặt bên) — ghi tên trạng thái MẶT BẰNG;
#   đặt xong vẫn là block động, chọn block đổi sang mặt đứng / mặt bên như thường. Block thường: để trống.
# Thông số (cột 6, tùy chọn): gán kích thước của block động, ""Tên thông số=giá trị"" cách nhau bằng dấu ;  (vd. Rộng nệm=1800; Dài nệm=2000).
#   Một block động cho nhiều CỠ = nhiều dòng khác thông số. Chữ không có dấu = là nhãn (bàn ăn: ""6 ghế"" = số chỗ của cỡ đó).
# Nhiều dòng cùng LOẠI = nhiều CỠ: lệnh tự chọn cỡ hợp với phòng (giường theo diện tích, bồn tắm / lavabo theo phòng WC, tủ lạnh /
#   bếp nấu / chậu theo chiều dài dãy tủ bếp, bàn ăn theo diện tích, TV theo kệ), vẫn chọn tay được bằng tùy chọn; sofa / bàn trà / ghế đơn: lệnh tự chọn
#   mẫu vừa tường (bàn trà theo cỡ sofa), hoặc chọn tay bằng tùy chọn Sofa / Bantra / Ghedon; loại khác lấy dòng đầu.
# Phòng khách theo cỡ phòng: SOFA_L (sofa góc L, từ 16 m²), SOFA_U (sofa chữ U, từ 24 m²), DON (ghế đôn — phòng nhỏ), BAN_GOC (bàn góc hai đầu sofa),
#   TU_TB / CONSOLE (tủ trưng bày / bàn console trên tường trống, từ 20 m²), VACHTV (vách tivi thay kệ TV, từ 22 m²).
# Thư viện block: block động tự dựng của Dalmerix (mặt bằng / mặt đứng / mặt bên).
# Món THEO KÍCH THƯỚC (lệnh tự tính dài dọc tường / sâu: tủ áo, tab, bàn học, cabin tắm, sen tắm, vách tắm kính, tủ bếp dưới / trên, kệ TV): thông số và trạng thái
#   ghi mẫu {W} = dài, {D} = sâu (mm, làm tròn xuống 10; cộng trừ được: {D-20}), {N:600} = số cánh ≈ dài / 600 (1–6; {N:550:2-6} = trong 2–6).
#   Nhiều dòng mẫu cùng loại = nhiều KIỂU (sen tắm âm tường / thanh trượt / bát sen âm trần, cabin cánh lùa / góc cong): lệnh bố trí lấy dòng đầu,
#   khung kéo thả MBTD liệt kê từng kiểu (Đổi mẫu).
#   Xóa dòng của loại đó (TUAO, TAB, BANHOC, SEN, KHUTAM, VACHTAM, VACHLUA, VACHGOC, TUBEP, TUBEPTREN, KETV, VACHTV) = lệnh vẽ khung đơn giản NT_… như bản cũ.
GIUONG_DOI	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1600
GIUONG_DOI	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1800
GIUONG_DON	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1200
GIUONG_DON	bed	Giường ngủ	TREN	Mặt bằng	Rộng nệm=1400
TUAO	storage	Tủ áo cánh mở	TREN	Mặt bằng {N:550:2-6} cánh	Chiều rộng={W}; Chiều sâu={D}
TAB	bed	Tab đầu giường	TREN	Mặt bằng	Rộng={W}; Sâu={D}
BANHOC	office-chair	Bàn học	TREN	Mặt bằng	Dài={W}; Sâu={D}
SEN	bathroom	Vách tắm đứng	TREN	Mặt bằng	Rộng={W}; Sâu={D}
SEN	bathroom	Vách tắm đứng	TREN	Mặt bằng - cánh lùa	Rộng={W}; Sâu={D}
SEN	bathroom	Vách tắm đứng	TREN	Mặt bằng - góc cong	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng - âm tường	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng - sen thường thanh trượt	Rộng={W}; Sâu={D}
KHUTAM	bathroom	Sen tắm	TREN	Mặt bằng - bát sen âm trần	Rộng={W}; Sâu={D}
VACHTAM	glass	Vách tắm kính	TREN	Mặt bằng cửa mở	Rộng={W}
VACHLUA	glass	Vách tắm kính	TREN	Mặt bằng cửa lùa	Rộng={W}
VACHGOC	glass	Vách tắm kính góc	TREN	Mặt bằng	Rộng={W}; Sâu={D}
TUBEP	kitchen	Tủ bếp dưới	TREN	Mặt bằng {N:600} cánh	Dài={W}; Sâu={D-20}
TUBEPTREN	kitchen	Tủ bếp trên	TREN	Mặt bằng {N:600} cánh	Dài={W}; Sâu={D}
KETV	storage	Kệ tivi	TREN	Mặt bằng	Dài={W}; Sâu={D}
BON_CAU	bathroom	Bồn cầu	TREN	Mặt bằng	
LAVABO	bathroom	Lavabo	TREN	Mặt bằng	Rộng tủ=600; Sâu tủ=460
LAVABO	bathroom	Lavabo	TREN	Mặt bằng	Rộng tủ=500; Sâu tủ=400
LAVABO	bathroom	Lavabo đặt bàn	TREN	Mặt bằng	Dài mặt bàn=1200; Sâu mặt bàn=500
LAVABO	bathroom	Lavabo	TREN	Mặt bằng	Rộng tủ=800; Sâu tủ=500
BON_TAM	bathroom	Bồn tắm	TREN	Mặt bằng	Dài bồn=1700; Rộng bồn=750
BON_TAM	bathroom	Bồn tắm	TREN	Mặt bằng	Dài bồn=1500; Rộng bồn=750
BON_TAM	bathroom	Bồn tắm	TREN	Mặt bằng	Dài bồn=1400; Rộng bồn=700
GHE_HOC	office-chair	Ghế học	TREN	Mặt bằng	
GHE_AN	chair	Ghế ăn	TREN	Mặt bằng	
TU_LANH	kitchen	Tủ lạnh	TREN	Mặt bằng	Rộng=600; Sâu=650
TU_LANH	kitchen	Tủ lạnh	TREN	Mặt bằng	Rộng=700; Sâu=700
TU_LANH	kitchen	Tủ lạnh	TREN	Mặt bằng	Rộng=900; Sâu=750
BEP	kitchen	Bếp nấu	TREN	Mặt bằng 2 vùng nấu	Rộng=730; Sâu=430
BEP	kitchen	Bếp nấu	TREN	Mặt bằng 2 vùng nấu	Rộng=600; Sâu=400
BEP	kitchen	Bếp nấu	TREN	Mặt bằng 3 vùng nấu	Rộng=860; Sâu=500
CHAU_RUA	kitchen	Chậu rửa	TREN	Mặt bằng 1 hố	Rộng=600; Sâu=450
CHAU_RUA	kitchen	Chậu rửa	TREN	Mặt bằng 2 hố	Rộng=900; Sâu=450
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=2200
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=2600
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=2000
SOFA	sofa	Sofa văng	TREN	Mặt bằng 2 chỗ	Chiều dài=1600
SOFA	sofa	Sofa văng	TREN	Mặt bằng 2 chỗ	Chiều dài=1800
SOFA	sofa	Sofa văng	TREN	Mặt bằng 3 chỗ	Chiều dài=3000
SOFA	sofa	Sofa văng	TREN	Mặt bằng 4 chỗ	Chiều dài=3300
SOFA	sofa	Sofa văng	TREN	Mặt bằng 4 chỗ	Chiều dài=3600
SOFA	sofa	Sofa giường	TREN	Mặt bằng	Chiều dài=1800
SOFA	sofa	Sofa giường	TREN	Mặt bằng	Chiều dài=1600
SOFA	sofa	Sofa tay mỏng	TREN	Mặt bằng 2 chỗ	Chiều dài=1600
SOFA	sofa	Sofa tay mỏng	TREN	Mặt bằng 3 chỗ	Chiều dài=2200
SOFA_L	sofa	Sofa góc L	TREN	Mặt bằng	Chiều dài=2800; Chiều sâu=900; Dài góc=1600
SOFA_L	sofa	Sofa góc L	TREN	Mặt bằng	Chiều dài=3200; Chiều sâu=900; Dài góc=1800
SOFA_U	sofa	Sofa chữ U	TREN	Mặt bằng	Chiều dài=3600; Chiều sâu=900; Dài cánh=2000
SOFA_U	sofa	Sofa chữ U	TREN	Mặt bằng	Chiều dài=4200; Chiều sâu=900; Dài cánh=2200
GHE_DON	sofa	Ghế đơn	TREN	Mặt bằng	Rộng=800; Sâu=800
GHE_DON	sofa	Ghế đơn	TREN	Mặt bằng	Rộng=900; Sâu=850
GHE_DON	sofa	Ghế thư giãn	TREN	Mặt bằng	Rộng=800; Sâu=820
DON	sofa	Ghế đôn	TREN	Mặt bằng	Rộng=500; Sâu=500
DON	sofa	Ghế đôn tròn	TREN	Mặt bằng Ø500	
BAN_GOC	coffee-table	Bàn góc sofa	TREN	Mặt bằng	Rộng=500; Sâu=500
TU_TB	storage	Tủ trưng bày	TREN	Mặt bằng	Rộng=1200; Sâu=420
CONSOLE	coffee-table	Bàn console	TREN	Mặt bằng	Dài=1200; Sâu=350
VACHTV	storage	Vách tivi	TREN	Mặt bằng	Dài={W}; Sâu={D}
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=1100; Rộng=600
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=900; Rộng=500
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=1300; Rộng=700
BAN_TRA	coffee-table	Bàn trà	TREN	Mặt bằng	Dài=1400; Rộng=700
BAN_TRA	coffee-table	Bàn trà tròn	TREN	Mặt bằng Ø800	
BAN_TRA	coffee-table	Bàn trà tròn	TREN	Mặt bằng Ø600	
BAN_AN	dining-table	Bàn ăn	TREN	Mặt bằng	Dài bàn=1200; Rộng bàn=800; 4 ghế
BAN_AN	dining-table	Bàn ăn	TREN	Mặt bằng	Dài bàn=1600; Rộng bàn=900; 6 ghế
BAN_AN	dining-table	Bàn ăn	TREN	Mặt bằng	Dài bàn=2000; Rộng bàn=1000; 8 ghế
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=1450; Cao=820; Cao đáy=550
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=1230; Cao=710; Cao đáy=550
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=1100; Cao=630; Cao đáy=550
TV	appliance	Tivi	TREN	Mặt bằng	Rộng=960; Cao=560; Cao đáy=550
";

    static List<Row> cache; static DateTime cacheTime; static string cachePath; static int cacheTick;

    public static string PathOf => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "NoiThat.txt");

    /// <summary>Danh mục đã đọc — đọc lại khi tệp đổi; các lần gọi trong vòng 1 giây dùng lại bộ nhớ đệm mà không xem tệp.</summary>
    public static List<Row> Cached()
    {
        try
        {
            int now = Environment.TickCount;
            // Within 1000 ms of the last check, the cache is returned without touching the disk. A
            // negative tick difference forces a recheck.
            if (cache != null && now - cacheTick >= 0 && now - cacheTick < 1000) return cache;
            string p = PathOf;
            var t = File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
            cacheTick = now;
            if (cache == null || t != cacheTime || p != cachePath)
            { cache = Load(); cachePath = p; cacheTime = File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue; }
            return cache;
        }
        catch { return Load(); }
    }

    /// <summary>Quên bộ nhớ đệm — lần Cached() sau đọc lại tệp.</summary>
    public static void Forget() { cache = null; }

    public static List<Row> Load()
    {
        string p = PathOf;
        // tệp cũ (không có dấu # v10): chép sang NoiThat_cu.txt rồi viết lại bản mặc định
        if (File.Exists(p) && !File.ReadAllText(p, Encoding.UTF8).Contains("# v10"))
        {
            // The backup overwrites any earlier NoiThat_cu.txt. If the delete fails, the old file
            // remains and is parsed as it is.
            try { File.Copy(p, Path.Combine(Path.GetDirectoryName(p), "NoiThat_cu.txt"), true); File.Delete(p); }
            catch {} // không chép / xóa được: giữ tệp cũ
        }
        if (!File.Exists(p))
        { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, Default, new UTF8Encoding(true)); }
        var rows = Parse(File.ReadAllLines(p, Encoding.UTF8));
        // chỉ CỘNG dòng mặc định của loại còn thiếu
        var have = new HashSet<string>(rows.Select(r => r.Type));
        // Any user row of a type replaces all default rows of that type. Types with no user rows
        // get the default rows, appended after the user rows.
        rows.AddRange(Parse(Default.Split('\n')).Where(r => !have.Contains(r.Type)));
        return rows;
    }

    static List<Row> Parse(IEnumerable<string> lines)
    {
        var rows = new List<Row>();
        foreach (string raw in lines)
        {
            // The split on '\n' leaves '\r' at the end of Default lines, so it is trimmed here.
            string line = raw.TrimEnd('\r');
            if (line.TrimStart().StartsWith("#") || line.Trim() == "") continue;
            var c = line.Split('\t');
            // Lines with fewer than three tab-separated columns are skipped silently.
            if (c.Length < 3) continue;
            string back = c.Length > 3 ? Ids.Plain(c[3]).Trim() : "TREN";
            // Back maps DUOI to 0, PHAI to 1 and TRAI to 3. Any other value, including TREN or a
            // missing column, becomes 2. State and Props are null when blank.
            rows.Add(new Row { Type = c[0].Trim().ToUpperInvariant(), File = c[1].Trim(), Block = c[2].Trim(),
                Back = back == "DUOI" ? 0 : back == "PHAI" ? 1 : back == "TRAI" ? 3 : 2,
                State = c.Length > 4 && c[4].Trim() != "" ? c[4].Trim() : null,
                Props = c.Length > 5 && c[5].Trim() != "" ? c[5].Trim() : null });
        }
        return rows;
    }
}
