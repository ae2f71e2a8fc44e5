/*
 * Holds the text specifications of several dialog layouts and parses them into a tree of tabs,
 * columns, sections and rows that a caller looks up by dialog name or label. Parse turns each spec
 * string into a Layout line by line. Find parses every spec on its first call and caches the
 * result for all later calls. Lookup walks the layouts in the order the specs are written and
 * returns the first one whose match names fit, so that order decides ties. The parsed objects are
 * shared, so any change a caller makes to a returned Layout is seen by every later lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Bố cục hộp thoại: mỗi dòng "loại: khóa | nhãn | đơn vị", các hàng cách nhau bằng '\n';
// "tab:", "col:", "sec:" mở thẻ, cột, nhóm mới; tùy chọn của "r:" cách nhau bằng ';'.
namespace TorvoLia;

public static class KtLayouts
{
    /// <summary>
    /// One string per dialog, in lookup order. The match value may list several names separated by
    /// '|'. The title and ok lines may be absent, which leaves those fields empty. Indentation is
    /// trimmed away and lines without a colon are ignored. Only the first colon splits the kind
    /// from the value, so labels such as 1 : N keep their colons. In r, c and p rows the key part
    /// holds several space-separated keys.
    /// </summary>
    static string[] Specs = {
// ===== kt_setup =====
@"match: kt_setup
title: Chuẩn hóa bản vẽ - tỉ lệ, chữ, layer (Kiến trúc + Kết cấu)
ok: Áp dụng
sec: Tỉ lệ và đơn vị
f: scale | Tỉ lệ in 1 : N |
f: auto | Tự hatch cột / tường mới vẽ
n: Đơn vị mm, hình học vẽ 1:1; chữ và nét quy đổi theo tỉ lệ in.
sec: Chiều cao chữ trên giấy
f: title | Tiêu đề chính | mm
f: axisplan | Tên trục mặt bằng | mm
f: axisdetail | Tên trục chi tiết | mm
f: section | Số hiệu mặt cắt | mm
f: note | Ghi chú / tên cấu kiện | mm
f: notehead | Tiêu đề GHI CHÚ | mm
sec: Kích thước (DIM) - TCVN 5705
f: dimtxt | Cao chữ DIM | mm
f: dimmark | Đầu đường kích thước |
f: dimasz | Cỡ gạch chéo / mũi tên | mm
f: dimtw | Độ dày nét gạch chéo | mm
f: dimexo | Đường gióng cách vật | mm
f: dimexe | Gióng vượt đường kích thước | mm
f: dimgap | Khe chữ - đường kích thước | mm
f: dimdle | Đường kích thước vượt gióng | mm
f: dimdec | Số lẻ |
f: dimfont | Font chữ DIM |
f: dimupdate | Áp dụng cho các DIM đã có trong Model
n: Cỡ theo mm giấy, nhân tỉ lệ 1:N. Mọi DIM do Dalmerix vẽ (kiến trúc, kết cấu) và DIM vẽ tay (kiểu DALMERIX_1-N hiện hành) theo chuẩn này, chỉ tỉ lệ tùy lệnh.
col:
sec: Layer và nét vẽ (TCVN 8-20 / 8-23:2002)
f: netgroup | Nhóm nét mảnh / đậm / rất đậm |
f: layerset | Tạo bảng layer |
f: sync | Cập nhật màu, kiểu nét, độ dày các layer đã có
f: objects | Đưa đối tượng Model trên các layer đó về ByLayer
f: display | Bật hiển thị độ dày nét (LWDISPLAY)
f: netscale | Đồng bộ nét theo tỉ lệ (LTSCALE = 1, MS/PSLTSCALE = 0)
n: Nhóm nét lưu trong bản vẽ và dùng chung cho layer KT- (kiến trúc) và KC- (kết cấu).
sec: Khung bản vẽ (TCVN 7285 / ISO 5457)
f: frame | Tạo khung bản vẽ (chọn góc dưới trái sau khi Áp dụng)
f: framesize | Khổ giấy |
f: frametitle | Kèm khung tên 180 × 65 (TCVN 5571)
n: Vẽ tại Model theo tỉ lệ 1:N: mép tờ nét mảnh, khung nét đậm, lề trái 20 mm, các lề khác 10 mm; layer theo bảng layer đã chọn (KT- hoặc KC-).",

// ===== kt_column =====
@"match: kt_column
title: Cột
ok: Vẽ cột (bấm từng tâm)
sec: Tiết diện
r: square round rectangle | Hình dạng | Vuông;Tròn;Chữ nhật
f: size | Cạnh / rộng / đường kính | mm
f: length | Dài (cột chữ nhật) | mm
f: angle | Góc xoay | độ
sec: Đặt tại giao trục
f: offx | Lệch tâm X (+ sang phải) | mm
f: offy | Lệch tâm Y (+ lên trên) | mm
f: skip | Bỏ qua giao điểm đã có cột
n: Bấm “Đặt tại giao trục…” rồi quét chọn các đường trục (lưới KT hoặc KC): cột đặt ở mọi giao điểm.
col:
sec: Hatch vật liệu mặt cắt (TCVN 7:1993)
f: material | Vật liệu |
f: gap | Bước giấy / tỉ lệ PAT |
f: bold | Nét đậm khi in | mm
f: hangle | Góc hatch | độ
n: Tự hatch chỉ chạy khi bật trong Chuẩn hóa.",

// ===== kt_wall =====
@"match: kt_wall
title: Vẽ tường
ok: Vẽ tường
sec: Tường
f: width | Bề dày lõi tường | mm
r: center left right | Vị trí so với đường vẽ | Tim - đối xứng;Mép trái;Mép phải
n: Bấm lần lượt các điểm; Enter để kết thúc, góc tường tự liền.
sec: Vữa trát
f: plaster | Vẽ lớp vữa trát ngoài lõi tường
f: plasterthick | Dày vữa mỗi bên | mm
f: plastersides | Phía trát |
sec: Hatch vật liệu mặt cắt (TCVN 7:1993)
f: material | Vật liệu |
f: gap | Bước giấy / tỉ lệ PAT |
f: bold | Nét đậm khi in | mm
f: hangle | Góc hatch so với WCS | độ
n: Bước nên 0,7 - 1,0 mm giấy; PAT: 1 = kích thước gốc. Tự hatch chỉ chạy khi bật trong Chuẩn hóa.
sec: Công cụ tường khác
f: axiswall | Dựng tường theo trục… (dùng thông số trên)
f: joinwall | Nối tường (hợp L / T / X)
f: colcut | Trừ cột khỏi tường
f: hatchw | Hatch vật liệu hàng loạt…
f: hatchupd | Cập nhật hatch tường
f: copyfix | Sửa mặt bằng chép
n: “Theo trục”: quét chọn các đường trục (lưới KT hoặc KC). Các nút còn lại đóng hộp này rồi chạy lệnh tương ứng.",

// ===== kt_door =====
@"match: kt_door
title: Vẽ cửa đi
ok: Vẽ cửa
sec: Loại và kích thước
f: leaves | Loại cửa |
f: width | Tổng rộng thông thủy | mm
f: leaf | Dày cánh | mm
r: left right | Phía mở (từ bản lề nhìn sang) | Trái;Phải
f: jamb | Rộng khuôn mỗi bên | mm
f: depth | Sâu khuôn theo tường | mm
f: library | Dùng block động từ thư viện (mở ở bước sau)
n: 1 - 2 cánh mở quay, 3 - 4 cánh gấp. Cửa tự cắt tường khi đặt vào tường.
sec: Thông số cửa / khối lượng
f: qcode | Mã cửa |
f: qheight | Chiều cao cửa | mm
f: qsill | Cao độ đáy cửa | mm
f: qfloor | Tầng / khu vực |
f: qmaterial | Vật liệu cửa |
f: qlabel | Hiện mã + RỘNG × CAO trên bản vẽ
n: Mã AUTO = tự đánh D1, D2… (cùng kích thước dùng chung mã). Ẩn nhãn vẫn giữ dữ liệu khối lượng.",

// ===== kt_window =====
@"match: kt_window
title: Vẽ cửa sổ
ok: Vẽ cửa sổ
sec: Loại và kích thước
f: leaves | Số cánh |
f: width | Tổng rộng ngoài khung | mm
f: depth | Dày khung theo tường | mm
f: frame | Rộng đố khung hai đầu | mm
f: library | Dùng cửa sổ động từ thư viện (mở ở bước sau)
n: Chia đều 1 - 4 cánh. Cửa tự cắt tường khi đặt vào tường.
sec: Thông số cửa / khối lượng
f: qcode | Mã cửa |
f: qheight | Chiều cao cửa sổ | mm
f: qsill | Cao bệ cửa sổ | mm
f: qfloor | Tầng / khu vực |
f: qmaterial | Vật liệu cửa |
f: qlabel | Hiện mã + RỘNG × CAO trên bản vẽ
n: Mã AUTO = tự đánh S1, S2… (cùng kích thước dùng chung mã).",

// ===== kt_room =====
@"match: kt_room
title: Nhãn phòng - tên và diện tích
ok: Đặt nhãn phòng
sec: Thông tin phòng
c: code showcode | Mã phòng |
c: name showname | Tên phòng |
c: floor showfloor | Vật liệu sàn |
c: level showlevel | Tầng |
f: showarea | Hiện diện tích S = … m² trên nhãn
n: Tick “Hiện” = mục đó ghi lên nhãn phòng. Mục không hiện vẫn lưu trong nhãn, bảng diện tích (BDT / BDT) vẫn đọc được.
sec: Biên phòng và nhãn
f: auto | Tự dò biên: bấm 1 điểm trong phòng
f: height | Cao chữ | mm giấy
f: precision | Số lẻ diện tích |
n: Biên thông thủy kín; diện tích m². Sửa biên xong gõ CNPH (CNPH) để cập nhật.",

// ===== kt_grid =====
@"match: kt_grid
title: Vẽ lưới trục
ok: Vẽ lưới trục
sec: Nhịp trục
f: xs | Trục X (đánh số 1, 2, 3…) | mm
f: ys | Trục Y (đánh chữ A, B, C…) | mm
n: Nhập các nhịp cách nhau bằng dấu cách, ví dụ 4000 5000 4000.
sec: Đầu trục (kích thước trên giấy)
f: detail | Dùng mẫu trục CHI TIẾT (bỏ chọn: mặt bằng)
f: axisheight | Cao chữ tên trục | mm
f: diameter | Đường kính vòng ngoài | mm
f: extension | Từ trục ngoài tới tâm vòng | mm
f: ringgap | Khoảng giữa hai vòng | mm
f: tick | Đoạn tim nhô ra | mm",

        // ===== kt_elevation (4 tab) =====
@"match: kt_elevation | kt_section
tab: Kích thước
sec: Dữ liệu mặt bằng
f: direction | Hướng triển khai |
f: takeplan | Lấy dữ liệu từ mặt bằng…
f: bays | Các nhịp trục | mm
f: floors | Chiều cao các tầng | mm
n: Mỗi số một nhịp / một tầng, cách nhau bằng dấu cách.
f: title | Tên hình |
col:
sec: Cao độ và cấu tạo
f: zero | Cao độ sàn tầng 1 | mm
f: ground | Nền ngoài so với sàn | mm
f: slab | Dày sàn | mm
f: beam | Cao dầm | mm
f: column | Rộng cột | mm
f: parapet | Cao lan can mái (0 = không) | mm
tab: Cửa
sec: Cửa khi vẽ theo nhịp
f: winwidth | Rộng cửa sổ | mm
f: winheight | Cao cửa sổ | mm
f: sill | Cao bệ cửa sổ | mm
f: doorwidth | Rộng cửa đi | mm
f: doorheight | Cao cửa đi | mm
sec: Cửa lấy từ mặt bằng
f: repeatplan | Lặp lại cửa mặt bằng cho mọi tầng
f: librarykind | Block liên kết chưa gán loại |
tab: Mái - móng - thang
sec: Mái
f: roof | Kiểu mái |
f: roofslope | Độ dốc mái | độ
f: overhang | Đua mái | mm
f: roofdepth | Khẩu độ mái (vuông góc hướng nhìn) | mm
sec: Móng
f: footing | Vẽ móng đơn dưới cột + ký hiệu đất (mặt cắt)
f: footdepth | Đáy móng dưới nền ngoài | mm
f: footwidth | Rộng đế móng | mm
col:
sec: Thang - ban công - trần
f: stairbay | Thang 2 vế ở nhịp thứ (0 = không) |
f: tread | Rộng mặt bậc | mm
f: balcony | Ban công vươn từ tầng 2 (0 = không) | mm
f: balconyside | Phía ban công |
f: ceiling | Cao trần giả từ sàn (0 = không) | mm
tab: Thể hiện
sec: Nội dung vẽ
f: openings | Vẽ cửa
f: axes | Vẽ trục và tên trục
f: levels | Ghi cao độ
f: dims | DIM nhịp và cao tầng
f: opdims | DIM cao bệ cửa / cửa / đáy dầm
f: fill | Hatch cấu kiện bị cắt (mặt cắt)
n: Cao độ khai báo ở thẻ Kích thước (không tự suy ra từ mặt bằng 2D). Mặt cắt: sau khi vẽ, chọn điểm trên đường cắt song song X / Y.",

        @"match: kt6_layout
title: Tạo Layout và khung tên
ok: Tạo Layout
sec: Layout
f: pageset | Page Setup lấy từ Layout |
f: name | Tên Layout mới |
f: scale | Tỉ lệ viewport 1 : N |
sec: Nội dung khung tên
f: project | Tên công trình |
f: title | Tên bản vẽ |
f: sheet | Số hiệu bản vẽ |
n: Khung tên 180 × 65 mm ở góc dưới phải (TCVN 5571:2012). Bước tiếp theo: đơn vị, chủ đầu tư, người thực hiện.",

@"match: kt28_title
title: Thông tin khung tên (TCVN 5571:2012)
ok: Ghi khung tên
sec: Thông tin chung
f: unit | Đơn vị thiết kế |
f: client | Chủ đầu tư |
f: stage | Loại hồ sơ |
f: discipline | Bộ môn |
f: date | Ngày duyệt |
f: revision | Phiên bản / ký hiệu |
col:
sec: Người thực hiện
p: role1 person1 | Chức danh 1 | Họ tên
p: role2 person2 | Chức danh 2 | Họ tên
p: role3 person3 | Chức danh 3 | Họ tên
p: role4 person4 | Chức danh 4 | Họ tên
p: role5 person5 | Chức danh 5 | Họ tên
p: role6 person6 | Chức danh 6 | Họ tên
p: role7 person7 | Chức danh 7 | Họ tên
n: Dòng không dùng để trống. Cột chữ ký trên bản vẽ để trống cho chữ ký thật.",

// ===== TSON =====
@"match: TSON
title: Trát / sơn bả trong nhà theo phòng
ok: Tiếp tục
sec: Trát
f: pwall | Trát tường
f: pceil | Trát trần (bỏ chọn khi phòng có trần giả)
f: height | Cao trát tường từ sàn | mm
f: plaster | Loại vữa (ghi vào bảng) |
f: thick | Dày vữa trát | mm
sec: Sơn bả
f: swall | Sơn bả tường (trừ phần ốp của OPLEN)
f: sceil | Sơn bả trần
f: paint | Loại sơn (ghi vào bảng) |
col:
sec: Ô cửa chưa có thông số
f: dh | Cao cửa đi | mm
f: sill | Cao bệ cửa sổ | mm
f: wh | Cao cửa sổ | mm
sec: Tầng
f: storey | Tên tầng |
n: Tên tầng dùng để lọc khi gán tất cả / ghi cho phòng chưa có nhãn. Trừ ô cửa trên biên phòng, cộng má cửa = 1/2 dày tường. Lập bảng: THKL (THKL).",

// ===== TNGOAI =====
@"match: TNGOAI
title: Trát / sơn mặt ngoài của một tầng
ok: Tiếp tục - chọn tường, cột
sec: Phạm vi
f: storey | Tên tầng |
f: height | Cao mặt ngoài của tầng | mm
f: base | Bắt đầu từ cao độ (so với chân tường) | mm
sec: Trát / sơn
f: ptog | Trát
f: plaster | Loại vữa |
f: thick | Dày vữa | mm
f: stog | Sơn
f: paint | Loại sơn |
col:
sec: Ô cửa chưa có thông số
f: dh | Cao cửa đi | mm
f: sill | Cao bệ cửa sổ | mm
f: wh | Cao cửa sổ | mm
n: Sau khi bấm Tiếp tục: quét chọn TƯỜNG + CỘT của tầng; biên mặt ngoài tự lấy.",

// ===== LSAN =====
@"match: LSAN
title: Lát sàn gạch / sàn gỗ
ok: Tiếp tục
sec: Loại sàn và mẫu
f: kind | Loại sàn |
f: tile | Mẫu gạch / đá |
f: plank | Khổ ván gỗ |
f: herb | Thanh xương cá |
f: other | Mẫu khác |
dep: kind | tile plank herb other
n: Chỉ mẫu của loại sàn đang chọn được dùng.
sec: Cách lát
f: angle | Góc lát (gỗ: 0 = ván theo X) | độ
f: origin | Điểm bắt đầu lát |
f: waste | Hao hụt (gạch 5, gỗ 7 - 10) | %
f: scope | Phạm vi |
f: minarea | Bỏ qua ô nhỏ hơn | m²
n: Gạch đếm viên nguyên / viên cắt; sàn gỗ tính m² + hao hụt.",
    };

    /// <summary>
    /// One control line of a spec. Kind is the text before the colon, taken unchanged, so every
    /// kind other than match, title, ok, tab, col and sec becomes a row, dep included. Keys come
    /// from the first '|' part split on spaces. The third part goes to Options for r, to Label2 for
    /// p and to Unit for every other kind. Note rows keep their whole value in Label and have no
    /// keys.
    /// </summary>
    public class Row { public string Kind; public string[] Keys; public string Label = "", Unit = "", Label2 = ""; public string[] Options = Array.Empty<string>(); }
    /// <summary>
    /// A row that comes before any sec line, or right after a col or tab line, lands in a new
    /// section with an empty Title.
    /// </summary>
    public class Section { public string Title = ""; public List<Row> Rows = new(); }
    /// <summary>
    /// Cols is a list of columns, each an ordered list of sections. A spec without tab lines gets a
    /// single tab whose Name is empty.
    /// </summary>
    public class Tab { public string Name = ""; public List<List<Section>> Cols = new(); }
    /// <summary>
    /// Match keeps the raw match value with its '|' separators; Find splits it at lookup time.
    /// </summary>
    public class Layout { public string Match = ""; public string Title = ""; public string Ok = ""; public List<Tab> Tabs = new(); }

    /// <summary>
    /// Parsed layouts, built from Specs by the first Find call and reused after that.
    /// </summary>
    static List<Layout> all;
    public static Layout Find(string dialog, string label)
    {
        // Parses all specs on the first call only; later calls reuse the same Layout objects.
        all ??= Specs.Select(Parse).ToList();
        // Each non-empty match name is tried against two tests: case-insensitive equality with
        // dialog, or being a case-insensitive prefix of label. Empty names are dropped because
        // every string starts with an empty string, so they would match any label. For example,
        // Find("KT_SECTION", null) splits "kt_elevation | kt_section" into two names and returns
        // that layout on the second one. A null label is treated as empty, so only the dialog test
        // can succeed.
        foreach (var L in all)
        foreach (string m in L.Match.Split('|').Select(x => x.Trim()).Where(x => x != ""))
            if (string.Equals(m, dialog, StringComparison.OrdinalIgnoreCase)
                || (label ?? "").StartsWith(m, StringComparison.OrdinalIgnoreCase))
                return L;
        // No layout matched, so callers get null rather than an empty layout.
        return null;
    }

    /// <summary>
    /// Builds one Layout with a small state machine. tab, col and sec hold the current insertion
    /// point, and the three helper lambdas create missing parents on demand. A spec may therefore
    /// start straight with a sec line or even with a row.
    /// </summary>
    static Layout Parse(string spec)
    {
        var L = new Layout();
        Tab tab = null; List<Section> col = null; Section sec = null;
        // A new tab clears the current column and section, so the next section opens a fresh
        // column inside this tab.
        Action newTab = () => { tab = new Tab(); L.Tabs.Add(tab); col = null; sec = null; };
        // Creates a tab first if none is open. Clearing sec forces the next row or sec line to
        // open a new section in this column.
        Action newCol = () => { if (tab == null) newTab(); col = new List<Section>(); tab.Cols.Add(col); sec = null; };
        // Opens a column, and possibly a tab, when none is open, then appends the section to it.
        Action newSec = () => { if (col == null) newCol(); sec = new Section(); col.Add(sec); };

        foreach (string raw in spec.Split('\n'))
        {
            // Trim removes the indentation and any carriage return that splitting on '\n' leaves
            // behind.
            string line = raw.Trim();
            if (line == "") continue;
            int i = line.IndexOf(':');
            if (i < 0) continue;
            // Only the first colon counts: in "f: scale | Tỉ lệ in 1 : N |" the head is "f" and
            // val keeps "1 : N".
            string head = line[..i].Trim(), val = line[(i + 1)..].Trim();
            // A trailing '|' yields an empty last part, so "f: dimmark | Đầu đường kích thước |"
            // gives three parts with an empty unit.
            var p = val.Split('|').Select(x => x.Trim()).ToArray();
            // The kind is matched case-sensitively. Any kind not listed here falls to default and
            // becomes a row.
            switch (head)
            {
                case "match": L.Match = val; break;
                case "title": L.Title = val; break;
                case "ok": L.Ok = val; break;
                // The name is set after the helper call so that it goes to the tab just created.
                case "tab": newTab(); tab.Name = val; break;
                case "col": newCol(); break;
                case "sec": newSec(); sec.Title = val; break;
                default:
                    if (sec == null) newSec();
                    var r = new Row { Kind = head };
                    // Note text is kept whole, so a '|' inside it stays in the label instead of
                    // splitting it.
                    if (head == "n") { r.Label = val; r.Keys = Array.Empty<string>(); }
                    else
                    {
                        // "r: square round rectangle" gives three keys, while "c: code showcode"
                        // and "p: role1 person1" give two each.
                        r.Keys = p[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length > 1) r.Label = p[1];
                        // Parts that are absent leave Label, Unit, Label2 and Options at their
                        // empty defaults.
                        if (p.Length > 2)
                        {
                            // Options are split on ';' and trimmed, so "Vuông;Tròn;Chữ nhật"
                            // becomes three entries. Nothing here checks that the count of options
                            // equals the count of keys.
                            if (head == "r") r.Options = p[2].Split(';').Select(x => x.Trim()).ToArray();
                            else if (head == "p") r.Label2 = p[2];
                            else r.Unit = p[2];
                        }
                    }
                    sec.Rows.Add(r);
                    break;
            }
        }
        // A layout is returned even if no match line was seen, but then its Match is empty and
        // Find can never select it.
        return L;
    }
}
