/*
 * Loads, repairs and queries a tab-separated table of work items, each a key, code, name, unit and
 * factor, plus the elevation thresholds used for height tiers. Load reads the per-user file, or
 * creates it from the built-in Default text, and Parse turns the text into a Table. Merge then
 * fills in default rows that the user table lacks, leaves blank, or still holds at a superseded
 * code. UpgradeFile applies the same repair to the file text itself, replacing whole lines and
 * appending missing ones after a backup. Callers use Tier, Find, FindKt and SteelKey against the
 * resulting Table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    /// <summary>
    /// Bảng mã hiệu định mức của add-in KLDT (file %APPDATA%\TorvoLia\MaPelroroMuc.txt). Tab:
    ///   KHÓA &lt;TAB&gt; MÃ HIỆU &lt;TAB&gt; TÊN &lt;TAB&gt; ĐƠN VỊ &lt;TAB&gt; HỆ SỐ
    /// Khối lượng xuất = khối lượng add-in (m3/m2/m/kg) × hệ số; mã hiệu theo Phụ lục II
    /// TT 12/2021/TT-BXD (chữ số cuối = mác). Hậu tố @2 (cao &gt; ngưỡng #CAO), hạng mục kiến
    /// trúc KT:&lt;từ khóa&gt; (từ khóa DÀI nhất thắng; đơn vị m2 dùng cho hạng mục đo theo m).
    /// </summary>
    public static class PelroroMuc
    {
        /// <summary>
        /// Parsed table: rows in text order, followed by any rows Merge appends, and the elevation
        /// thresholds taken from the last usable #CAO line.
        /// </summary>
        public class Table
        {
            /// <summary>
            /// Lookups scan this list with FirstOrDefault or in order, so when a key appears twice
            /// the earlier row wins in Find, and the first-listed keyword of equal length wins in
            /// FindKt.
            /// </summary>
            public List<DmRow> Rows = new List<DmRow>();
            /// <summary>
            /// Parse replaces this array only when a #CAO line yields at least one number; Tier
            /// assumes the values are ascending.
            /// </summary>
            public double[] Tiers = new double[] { 6, 28 };   // ngưỡng cao độ (<= ngưỡng 1 thì dòng gốc, > ngưỡng 1 thì @2; > ngưỡng 2 → @3…)
        }

        /// <summary>
        /// The built-in table serves as the first-run file content, the fallback when the file
        /// cannot be read, the source rows for Merge, and the key order for lines appended by
        /// UpgradeFile. An empty code column, shown as two adjacent tabs, parses to a blank Code
        /// that Merge and UpgradeFile will fill. The doubled quotes are how a verbatim string holds
        /// a literal quote.
        /// </summary>
        public const string Default =
@"# BẢNG MÃ HIỆU ĐỊNH MỨC cho lệnh KLDT (Dalmerix). Mỗi dòng: KHÓA <Tab> MÃ HIỆU <Tab> TÊN CÔNG TÁC <Tab> ĐƠN VỊ <Tab> HỆ SỐ
# Khối lượng xuất = khối lượng add-in (m3, m2, m, kg) × HỆ SỐ (vd ván khuôn m2 × 0,01 = 100 m2; thép kg × 0,001 = tấn).
# MÃ HIỆU theo Phụ lục II TT 12/2021/TT-BXD (TT 38/2026/TT-BXD giữ nguyên các mã này); chữ số cuối = mác (bê tông 1 M100 … 4 M250, 5 M300; vữa 3 M50,
# 4 M75). Kiểm tra, sửa theo cấp đất, biện pháp thi công (thủ công hay máy, bê tông trộn tại chỗ hay thương phẩm, ván khuôn gỗ hay thép…) và mác
# của công trình. Việc không có định mức riêng để trống mã (chỉ ghi tên công tác) — điền mã vận dụng khi nhập vào phần mềm dự toán.
# Khóa có hậu tố @2 / @3: dùng cho tầng có cao độ sàn > ngưỡng thứ 1 / thứ 2 ở dòng #CAO (m); không có dòng riêng thì dùng dòng gốc.
# Dòng KT:<từ khóa>: công việc kiến trúc có tên chứa từ khóa (không phân biệt hoa thường) lấy mã, tên, đơn vị, hệ số của dòng đó.
#CAO	6	28
BTL	AF.11111	Bê tông lót móng, đá 4x6, chiều rộng ≤ 250 cm, mác 100	m3	1
BTM	AF.11214	Bê tông móng, đá 1x2, chiều rộng ≤ 250 cm, mác 250	m3	1
VK	AF.81111	Ván khuôn gỗ móng băng, móng bè, bệ máy (giằng móng)	100m2	0.01
VK_COT	AF.81122	Ván khuôn gỗ móng cột vuông, chữ nhật (móng đơn, đài cọc)	100m2	0.01
VKL	AF.81111	Ván khuôn gỗ bê tông lót móng	100m2	0.01
COC		Ép cọc bê tông cốt thép (chọn mã theo tiết diện, chiều dài đoạn cọc, cấp đất, máy ép)	100m	0.01
COC_15	AC.25221	Ép trước cọc BTCT 15x15 cm bằng máy ép 150 t, đoạn cọc > 4 m, đất cấp II	100m	0.01
COC_20	AC.25222	Ép trước cọc BTCT 20x20 cm bằng máy ép 150 t, đoạn cọc > 4 m, đất cấp II	100m	0.01
COC_25	AC.25223	Ép trước cọc BTCT 25x25 cm bằng máy ép 150 t, đoạn cọc > 4 m, đất cấp II	100m	0.01
COC_30	AC.26221	Ép trước cọc BTCT 30x30 cm bằng máy ép 200 t, đoạn cọc > 4 m, đất cấp II	100m	0.01
COC_35	AC.26222	Ép trước cọc BTCT 35x35 cm bằng máy ép 200 t, đoạn cọc > 4 m, đất cấp II	100m	0.01
COC_40	AC.26223	Ép trước cọc BTCT 40x40 cm bằng máy ép 200 t, đoạn cọc > 4 m, đất cấp II	100m	0.01
BTC	AG.11114	Bê tông cọc, cột đúc sẵn, đá 1x2, mác 250	m3	1
VKC	AG.31121	Ván khuôn gỗ cọc, cột đúc sẵn	100m2	0.01
BM		Sản xuất, lắp đặt bản mã nối cọc	tấn	0.001
TH_MONG_10	AF.61110	Cốt thép móng, đường kính ≤ 10 mm	tấn	0.001
TH_MONG_18	AF.61120	Cốt thép móng, đường kính ≤ 18 mm	tấn	0.001
TH_MONG_19	AF.61130	Cốt thép móng, đường kính > 18 mm	tấn	0.001
TH_COC_10	AG.13111	Cốt thép cột, cọc, cừ, xà dầm, giằng đúc sẵn, đường kính ≤ 10 mm	tấn	0.001
TH_COC_18	AG.13121	Cốt thép cột, cọc, cừ, xà dầm, giằng đúc sẵn, đường kính ≤ 18 mm	tấn	0.001
TH_COC_19	AG.13131	Cốt thép cột, cọc, cừ, xà dầm, giằng đúc sẵn, đường kính > 18 mm	tấn	0.001
BTD	AF.12314	Bê tông xà dầm, giằng nhà, đá 1x2, mác 250	m3	1
BTD@2	AF.12324	Bê tông xà dầm, giằng nhà, cao ≤ 28 m, đá 1x2, mác 250	m3	1
VKD	AF.81141	Ván khuôn gỗ xà dầm, giằng	100m2	0.01
TH_DAM_10	AF.61511	Cốt thép xà dầm, giằng, đường kính ≤ 10 mm	tấn	0.001
TH_DAM_18	AF.61521	Cốt thép xà dầm, giằng, đường kính ≤ 18 mm	tấn	0.001
TH_DAM_19	AF.61531	Cốt thép xà dầm, giằng, đường kính > 18 mm	tấn	0.001
TH_DAM_10@2	AF.61512	Cốt thép xà dầm, giằng, đường kính ≤ 10 mm, cao ≤ 28 m	tấn	0.001
TH_DAM_18@2	AF.61522	Cốt thép xà dầm, giằng, đường kính ≤ 18 mm, cao ≤ 28 m	tấn	0.001
TH_DAM_19@2	AF.61532	Cốt thép xà dầm, giằng, đường kính > 18 mm, cao ≤ 28 m	tấn	0.001
BTCO	AF.12214	Bê tông cột, tiết diện ≤ 0,1 m2, cao ≤ 6 m, đá 1x2, mác 250	m3	1
BTCO@2	AF.12224	Bê tông cột, tiết diện ≤ 0,1 m2, cao ≤ 28 m, đá 1x2, mác 250	m3	1
VKCO	AF.81132	Ván khuôn gỗ cột vuông, chữ nhật	100m2	0.01
TH_COT_10	AF.61411	Cốt thép cột, trụ, đường kính ≤ 10 mm	tấn	0.001
TH_COT_18	AF.61421	Cốt thép cột, trụ, đường kính ≤ 18 mm	tấn	0.001
TH_COT_19	AF.61431	Cốt thép cột, trụ, đường kính > 18 mm	tấn	0.001
TH_COT_10@2	AF.61412	Cốt thép cột, trụ, đường kính ≤ 10 mm, cao ≤ 28 m	tấn	0.001
TH_COT_18@2	AF.61422	Cốt thép cột, trụ, đường kính ≤ 18 mm, cao ≤ 28 m	tấn	0.001
TH_COT_19@2	AF.61432	Cốt thép cột, trụ, đường kính > 18 mm, cao ≤ 28 m	tấn	0.001
BTS	AF.12414	Bê tông sàn mái, đá 1x2, mác 250	m3	1
VKS	AF.81151	Ván khuôn gỗ sàn mái	100m2	0.01
TH_SAN_10	AF.61711	Cốt thép sàn mái, đường kính ≤ 10 mm	tấn	0.001
TH_SAN_18	AF.61721	Cốt thép sàn mái, đường kính > 10 mm	tấn	0.001
TH_SAN_19	AF.61721	Cốt thép sàn mái, đường kính > 10 mm	tấn	0.001
BTV	AF.12114	Bê tông tường thẳng, đá 1x2, mác 250	m3	1
BTV@2	AF.12124	Bê tông tường thẳng dày ≤ 45 cm, cao ≤ 28 m, đá 1x2, mác 250	m3	1
VKV	AF.81311	Ván khuôn gỗ tường thẳng, dày ≤ 45 cm	100m2	0.01
TH_VACH_10	AF.61311	Cốt thép tường, đường kính ≤ 10 mm, cao ≤ 6 m	tấn	0.001
TH_VACH_18	AF.61321	Cốt thép tường, đường kính ≤ 18 mm, cao ≤ 6 m	tấn	0.001
TH_VACH_19	AF.61331	Cốt thép tường, đường kính > 18 mm, cao ≤ 6 m	tấn	0.001
TH_VACH_10@2	AF.61312	Cốt thép tường, đường kính ≤ 10 mm, cao ≤ 28 m	tấn	0.001
TH_VACH_18@2	AF.61322	Cốt thép tường, đường kính ≤ 18 mm, cao ≤ 28 m	tấn	0.001
TH_VACH_19@2	AF.61332	Cốt thép tường, đường kính > 18 mm, cao ≤ 28 m	tấn	0.001
BTLT	AF.12514	Bê tông lanh tô, lanh tô liền mái hắt, máng nước, tấm đan, ô văng, đá 1x2, mác 250	m3	1
VKLT	AF.81152	Ván khuôn gỗ lanh tô, lanh tô liền mái hắt, máng nước, tấm đan	100m2	0.01
TH_LT_10	AF.61611	Cốt thép lanh tô liền mái hắt, máng nước, đường kính ≤ 10 mm	tấn	0.001
TH_LT_18	AF.61621	Cốt thép lanh tô liền mái hắt, máng nước, đường kính > 10 mm	tấn	0.001
TH_LT_19	AF.61621	Cốt thép lanh tô liền mái hắt, máng nước, đường kính > 10 mm	tấn	0.001
TH_LT_10@2	AF.61612	Cốt thép lanh tô liền mái hắt, máng nước, đường kính ≤ 10 mm, cao ≤ 28 m	tấn	0.001
TH_LT_18@2	AF.61622	Cốt thép lanh tô liền mái hắt, máng nước, đường kính > 10 mm, cao ≤ 28 m	tấn	0.001
TH_LT_19@2	AF.61622	Cốt thép lanh tô liền mái hắt, máng nước, đường kính > 10 mm, cao ≤ 28 m	tấn	0.001
BTOV	AF.12514	Bê tông ô văng, đá 1x2, mác 250	m3	1
VKOV	AF.81152	Ván khuôn gỗ ô văng (như lanh tô liền mái hắt, tấm đan)	100m2	0.01
TH_OV_10	AF.61611	Cốt thép ô văng (lanh tô liền mái hắt), đường kính ≤ 10 mm	tấn	0.001
TH_OV_18	AF.61621	Cốt thép ô văng (lanh tô liền mái hắt), đường kính > 10 mm	tấn	0.001
TH_OV_19	AF.61621	Cốt thép ô văng (lanh tô liền mái hắt), đường kính > 10 mm	tấn	0.001
TH_OV_10@2	AF.61612	Cốt thép ô văng (lanh tô liền mái hắt), đường kính ≤ 10 mm, cao ≤ 28 m	tấn	0.001
TH_OV_18@2	AF.61622	Cốt thép ô văng (lanh tô liền mái hắt), đường kính > 10 mm, cao ≤ 28 m	tấn	0.001
TH_OV_19@2	AF.61622	Cốt thép ô văng (lanh tô liền mái hắt), đường kính > 10 mm, cao ≤ 28 m	tấn	0.001
BTT	AF.12614	Bê tông cầu thang thường, đá 1x2, mác 250	m3	1
VKT	AF.81161	Ván khuôn gỗ cầu thang thường	100m2	0.01
TH_THANG_10	AF.61811	Cốt thép cầu thang, đường kính ≤ 10 mm	tấn	0.001
TH_THANG_18	AF.61821	Cốt thép cầu thang, đường kính > 10 mm	tấn	0.001
TH_THANG_19	AF.61821	Cốt thép cầu thang, đường kính > 10 mm	tấn	0.001
TH_THANG_10@2	AF.61812	Cốt thép cầu thang, đường kính ≤ 10 mm, cao ≤ 28 m	tấn	0.001
TH_THANG_18@2	AF.61822	Cốt thép cầu thang, đường kính > 10 mm, cao ≤ 28 m	tấn	0.001
TH_THANG_19@2	AF.61822	Cốt thép cầu thang, đường kính > 10 mm, cao ≤ 28 m	tấn	0.001
DAO	AB.11442	Đào móng cột, trụ, hố kiểm tra bằng thủ công, rộng > 1 m, sâu > 1 m, đất cấp II	m3	1
DAO_1	AB.11432	Đào móng cột, trụ, hố kiểm tra bằng thủ công, rộng > 1 m, sâu ≤ 1 m, đất cấp II	m3	1
DAP	AB.13111	Đắp đất nền móng công trình bằng thủ công	m3	1
XAY_11	AE.22114	Xây tường thẳng gạch đất sét nung 6,5x10,5x22, dày ≤ 11 cm, cao ≤ 6 m, vữa XM M75	m3	1
XAY_11@2	AE.22124	Xây tường thẳng gạch đất sét nung 6,5x10,5x22, dày ≤ 11 cm, cao ≤ 28 m, vữa XM M75	m3	1
XAY_33	AE.22214	Xây tường thẳng gạch đất sét nung 6,5x10,5x22, dày ≤ 33 cm, cao ≤ 6 m, vữa XM M75	m3	1
XAY_33@2	AE.22224	Xây tường thẳng gạch đất sét nung 6,5x10,5x22, dày ≤ 33 cm, cao ≤ 28 m, vữa XM M75	m3	1
BTLB	AF.11111	Bê tông lót đáy bể, đá 4x6, mác 100	m3	1
BTBD		Bê tông đáy bể nước, bể phốt, đá 1x2, mác 250 (chọn mã theo định mức)	m3	1
BTBT	AF.12114	Bê tông thành bể, vách ngăn (tường thẳng), đá 1x2, mác 250	m3	1
BTBN	AF.12514	Bê tông nắp bể (tấm đan), đá 1x2, mác 250	m3	1
VKB		Ván khuôn bể nước, bể phốt (chọn mã theo định mức)	100m2	0.01
TH_BE_10		Cốt thép bể nước, bể phốt, đường kính ≤ 10 mm	tấn	0.001
TH_BE_18		Cốt thép bể nước, bể phốt, đường kính ≤ 18 mm	tấn	0.001
TH_BE_19		Cốt thép bể nước, bể phốt, đường kính > 18 mm	tấn	0.001
# ----- kiến trúc: KT:<từ khóa trong tên công việc> (khớp nguyên từ; nhiều dòng khớp → từ khóa DÀI nhất). Xây tường gạch đặc: dòng XAY_11 / XAY_33 theo
# chiều dày. Dòng đơn vị m2 cho công việc đo theo m (len chân tường, lan can): khối lượng × chiều cao ghi trong tên (""cao 120""). Mã trống: điền khi nhập -----
KT:úp nóc		Lợp ngói úp nóc, úp sống mái	m	1
KT:ngói		Lợp / dán ngói mái (chọn mã theo loại ngói, kết cấu đỡ)	m2	1
KT:kèo thép		Sản xuất, lắp dựng hệ kèo thép mái (chọn mã theo khối lượng thép)	m2	1
KT:lợp ngói mái	AK.11120	Lợp mái ngói 22 viên/m2, chiều cao ≤ 16 m (đã gồm xây bờ nóc, ngói bò)	100m2	0.01
KT:dán ngói	AK.13120	Dán ngói 22 viên/m2 trên mái nghiêng bê tông	m2	1
KT:bê tông cốt thép bản mái	AF.12414	Bê tông sàn mái, đá 1x2, mác 250	m3	1
KT:ván khuôn bản mái	AF.81151	Ván khuôn gỗ sàn mái	100m2	0.01
KT:máng		Máng tôn khe mái	m	1
KT:diềm		Diềm mái, diềm đầu hồi	m	1
KT:xây		Xây tường (chọn mã theo loại gạch, chiều dày, chiều cao)	m3	1
KT:trát		Trát (chọn mã theo vị trí, chiều dày, vữa)	m2	1
KT:sơn		Sơn (chọn mã theo loại sơn, số nước)	m2	1
KT:bả		Bả matit	m2	1
KT:lát		Lát nền, sàn (chọn mã theo loại gạch, kích thước)	m2	1
KT:ốp		Ốp tường (chọn mã theo loại gạch, kích thước)	m2	1
KT:trần		Làm trần (chọn mã theo loại trần)	m2	1
KT:cửa	AH.32111	Lắp dựng cửa vào khuôn	m2	1
KT:nhôm kính	AI.63121	Lắp dựng cửa khung sắt, khung nhôm	m2	1
KT:trát tường trong - vữa xm m75 dày 15	AK.21224	Trát tường trong dày 1,5 cm, vữa XM M75	m2	1
KT:trát tường ngoài - vữa xm m75 dày 15	AK.21124	Trát tường ngoài dày 1,5 cm, vữa XM M75	m2	1
KT:trát tường ngoài - vữa xm m75 dày 20	AK.21134	Trát tường ngoài dày 2,0 cm, vữa XM M75	m2	1
KT:trát trần - vữa xm m75	AK.23214	Trát trần, vữa XM M75	m2	1
KT:bả tường	AK.82510	Bả bằng bột bả vào tường	m2	1
KT:bả trần	AK.82520	Bả bằng bột bả vào cột, dầm, trần	m2	1
KT:sơn tường trong	AK.84112	Sơn dầm, trần, cột, tường trong nhà đã bả, 1 nước lót 2 nước phủ	m2	1
KT:sơn trần	AK.84112	Sơn dầm, trần, cột, tường trong nhà đã bả, 1 nước lót 2 nước phủ	m2	1
KT:sơn tường ngoài	AK.84114	Sơn tường ngoài nhà đã bả, 1 nước lót 2 nước phủ	m2	1
KT:lát sàn - gạch 300x300	AK.51240	Lát nền, sàn gạch, kích thước viên ≤ 0,09 m2	m2	1
KT:lát sàn - gạch 400x400	AK.51250	Lát nền, sàn gạch, kích thước viên ≤ 0,16 m2	m2	1
KT:lát sàn - gạch 600x600	AK.51280	Lát nền, sàn gạch, kích thước viên ≤ 0,36 m2	m2	1
KT:lát mặt bậc	AK.56220	Lát đá granit tự nhiên bậc cầu thang	m2	1
KT:lát bậc tam cấp	AK.56210	Lát đá granit tự nhiên bậc tam cấp	m2	1
KT:ốp tường - gạch 300x600	AK.31150	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,25 m2	m2	1
KT:trần phẳng	AK.66110	Thi công trần phẳng bằng tấm thạch cao (khung chìm)	m2	1
KT:trần giật cấp	AK.66210	Thi công trần giật cấp bằng tấm thạch cao (khung chìm)	m2	1
KT:xây tường		Xây tường (chọn mã theo loại gạch, chiều dày, chiều cao)	m3	1
KT:lan can sắt	AI.63211	Lắp dựng lan can sắt (gia công lan can AI.11421 theo tấn thép — bổ sung)	m2	1
KT:tay vịn gỗ	AK.72210	Gia công và lắp đặt tay vịn cầu thang bằng gỗ 8x10 cm	m	1
KT:len chân tường	AK.31230	Ốp chân tường, viền tường gạch (len), kích thước viên ≤ 0,06 m2	m2	1
KT:len chân tường - gạch 120x600	AK.31270	Ốp chân tường, viền tường gạch (len), kích thước viên ≤ 0,075 m2	m2	1
KT:chống thấm	AK.92111	Quét dung dịch chống thấm mái, tường, sê nô, ô văng (sàn vệ sinh, sân thượng, ban công)	m2	1
KT:bê tông lót nền	AF.11311	Bê tông nền, đá 4x6, mác 100	m3	1
KT:đắp cát	AB.13411	Đắp cát nền móng công trình bằng thủ công	m3	1
KT:lan can		Sản xuất, lắp dựng lan can (chọn mã theo vật liệu)	m	1
KT:lan can song sắt	AI.63211	Lắp dựng lan can sắt (gia công lan can AI.11421 theo tấn thép — bổ sung)	m2	1
KT:tay vịn cầu thang		Sản xuất, lắp dựng lan can, tay vịn cầu thang (tay vịn gỗ 8x10: AK.72210)	m	1
KT:vách kính	AI.63231	Lắp dựng vách kính khung nhôm mặt tiền	m2	1
KT:bê tông đường dốc	AF.11314	Bê tông nền, đá 1x2, mác 250 (đường dốc trên nền)	m3	1
KT:láng		Láng mặt (chọn mã theo chiều dày, vữa)	m2	1
KT:láng mặt đường dốc	AK.41114	Láng nền, sàn không đánh màu dày 2,0 cm, vữa XM M75 (mặt dốc)	m2	1
KT:xây bậc	AE.28114	Xây các bộ phận, kết cấu phức tạp khác (bậc) gạch đất sét nung, cao ≤ 6 m, vữa XM M75	m3	1
LAT_10	AK.51210	Lát nền, sàn gạch, kích thước viên ≤ 0,023 m2	m2	1
LAT_20	AK.51220	Lát nền, sàn gạch, kích thước viên ≤ 0,04 m2	m2	1
LAT_30	AK.51230	Lát nền, sàn gạch, kích thước viên ≤ 0,06 m2	m2	1
LAT_40	AK.51240	Lát nền, sàn gạch, kích thước viên ≤ 0,09 m2	m2	1
LAT_50	AK.51250	Lát nền, sàn gạch, kích thước viên ≤ 0,16 m2	m2	1
LAT_60	AK.51260	Lát nền, sàn gạch, kích thước viên ≤ 0,25 m2	m2	1
LAT_70	AK.51270	Lát nền, sàn gạch, kích thước viên ≤ 0,27 m2	m2	1
LAT_80	AK.51280	Lát nền, sàn gạch, kích thước viên ≤ 0,36 m2	m2	1
LAT_90	AK.51290	Lát nền, sàn gạch, kích thước viên ≤ 0,54 m2	m2	1
OP_10	AK.31110	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,05 m2	m2	1
OP_20	AK.31120	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,06 m2	m2	1
OP_30	AK.31130	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,09 m2	m2	1
OP_40	AK.31140	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,16 m2	m2	1
OP_50	AK.31150	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,25 m2	m2	1
OP_60	AK.31160	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,36 m2	m2	1
OP_70	AK.31170	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,40 m2	m2	1
OP_80	AK.31180	Ốp tường, trụ, cột gạch, kích thước viên ≤ 0,54 m2	m2	1
# ----- điện nước (Lorlefen DUTOAN): DN:<từ khóa trong tên vật tư> — điền mã để gán; để trống mã thì giữ tên, đơn vị, khối lượng của bảng thống kê -----
DN:dây đơn		Kéo rải dây dẫn (chọn mã theo tiết diện)	m	1
DN:ống luồn		Lắp đặt ống nhựa luồn dây	m	1
DN:aptomat		Lắp đặt aptomat	cái	1
DN:ống PPR		Lắp đặt ống nhựa PPR cấp nước (chọn mã theo đường kính)	m	1
DN:uPVC		Lắp đặt ống nhựa uPVC thoát nước (chọn mã theo đường kính)	m	1
";

        /// <summary>
        /// Per-user roaming application-data path; it is recomputed on every access.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvoLia", "MaPelroroMuc.txt");
            }
        }

        // Đọc file (chưa có thì tạo từ bản mặc định) rồi bổ sung các dòng mặc định còn thiếu.
        public static Table Load()
        {
            // Starts as the default text so that any failure inside the try still leaves a usable
            // table.
            string txt = Default;
            // Any exception from creating, writing or reading the file is swallowed. The table
            // then comes from Default, or from whatever text was read before the failure.
            try
            {
                string p = FilePath;
                if (!File.Exists(p))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    // On first use the file is written with a UTF-8 byte-order mark, and txt stays
                    // equal to Default, so the merge below is skipped.
                    File.WriteAllText(p, Default, new UTF8Encoding(true));
                }
                else
                {
                    // Reading the file replaces the default text entirely. Rows the file lacks are
                    // restored only by the merge below.
                    txt = File.ReadAllText(p, System.Text.Encoding.UTF8);
                }
            }
            catch {}
            Table t = Parse(txt);
            // When the text is exactly the default, parsing it again would add nothing, so the
            // merge is skipped.
            if (txt != Default)
            {   // đưa vào các hạng mục mặc định mà bản đang dùng còn thiếu (hoặc còn trống mã)
                Merge(t, Parse(Default));
            }
            return t;
        }

        /// <summary>
        /// Brings table t up to date with default table d in memory. t's Tiers are left untouched,
        /// so a user's #CAO line is kept.
        /// </summary>
        static void Merge(Table t, Table d)
        {
            foreach (DmRow r in d.Rows)
            {
                // Keys match case-insensitively, and only the first user row with a key is
                // examined or updated.
                DmRow u = t.Rows.FirstOrDefault(x => string.Equals(x.Key, r.Key, StringComparison.OrdinalIgnoreCase));
                // A missing key gets the default row object appended at the end, so user rows keep
                // priority in lookups. Rows whose keys are not in the defaults are never changed.
                if (u == null) t.Rows.Add(r);
                else if ((string.IsNullOrWhiteSpace(u.Code) && !string.IsNullOrWhiteSpace(r.Code)) || Superseded(u))
                { u.Code = r.Code; u.Name = r.Name; u.Unit = r.Unit; u.K = r.K; }   // dòng trống mã hoặc còn mã cũ → lấy mã, tên, đơn vị, hệ số của bản mặc định
            }
        }

        // Nâng cấp file: dòng còn trống mã hoặc còn mã cũ được thay bằng dòng mặc định, các dòng mặc định còn thiếu được bổ sung
        // ở cuối file. Có thay đổi thì backup ra .bak rồi ghi lại file. Trả số mục cập nhật/thêm.
        public static int UpgradeFile()
        {
            // Upgrades the per-user file at FilePath.
            return UpgradeFile(FilePath);
        }

        /// <summary>
        /// Edits the file line by line rather than re-serialising the table, so comments, order and
        /// untouched user lines keep their original text. Returns 0 without touching the disk when
        /// the file is missing or nothing changed.
        /// </summary>
        public static int UpgradeFile(string f)
        {
            if (!File.Exists(f)) return 0;
            // Carriage returns are stripped, so the rewritten file uses LF line endings whatever
            // it had before.
            var lines = File.ReadAllText(f, System.Text.Encoding.UTF8).Replace("\r", "").Split('\n').ToList();
            // Parses a single line through Parse. It returns null for comments, #CAO lines, blank
            // lines and lines with fewer than three tab columns.
            Func<string, DmRow> keyOf = l => { Table t = Parse(l); return t.Rows.Count > 0 ? t.Rows[0] : null; };
            // Maps each default key to its raw default line, with the first occurrence winning.
            // dorder keeps default order so appended lines follow the layout of Default.
            var dmap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dorder = new List<string>();
            foreach (string line in Default.Replace("\r", "").Split('\n'))
            {
                // Comment and blank lines of Default never carry keys, so they are skipped.
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                DmRow k = keyOf(line);
                if (k != null && !dmap.ContainsKey(k.Key)) { dmap[k.Key] = line; dorder.Add(k.Key); }
            }
            int changed = 0;
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines beginning with # are comments or the #CAO line and are never rewritten.
                if (lines[i].StartsWith("#")) continue;
                DmRow u = keyOf(lines[i]);
                // Lines with fewer than three columns are kept as they are, and their keys do not
                // count as present.
                if (u == null) continue;
                // Records every key present in the file, upgraded or not, so that it is not
                // appended again below.
                have.Add(u.Key);
                string dl;
                if (dmap.TryGetValue(u.Key, out dl))
                {
                    DmRow d = keyOf(dl);
                    // Same test as Merge, but applied to every line with the key, including
                    // duplicates. A matching line is replaced wholesale by the default line, which
                    // discards the user's name, unit and factor as well.
                    if ((string.IsNullOrWhiteSpace(u.Code) && !string.IsNullOrWhiteSpace(d.Code)) || Superseded(u))
                    { lines[i] = dl; changed++; }
                }
            }
            // Default keys absent from the file, in default order. For example, a file lacking
            // TH_DAM_10@2 gets the full default line for that key appended.
            var miss = dorder.Where(k => !have.Contains(k)).Select(k => dmap[k]).ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Trim() == "") lines.RemoveAt(lines.Count - 1);
            // Trailing blank lines were removed first, so the appended block follows the last real
            // line directly.
            if (miss.Count > 0)
            {
                // Header line stamped with the current date in day/month/year form, formatted with
                // the invariant culture.
                lines.Add("# ----- dòng bổ sung theo bảng mặc định của phiên bản mới (" + DateTime.Now.ToString("dd/MM/yyyy", IC) + ") -----");
                lines.AddRange(miss);
                changed += miss.Count;
            }
            // Count equals the number of replaced lines plus the number of appended lines.
            if (changed == 0) return 0;
            // Overwrites any earlier .bak file with the pre-upgrade content before the rewrite.
            File.Copy(f, f + ".bak", true);
            // Rewrites the file with a byte-order mark and one final newline.
            File.WriteAllText(f, string.Join("\n", lines.ToArray()) + "\n", new UTF8Encoding(true));
            return changed;
        }

        /// <summary>
        /// Each entry holds a key and the exact code that marks a row as outdated for that key.
        /// </summary>
        static readonly string[][] Old = new string[][] {   // {khóa, mã bản cũ} — dòng của người dùng còn mã cũ được thay bằng dòng mặc định
            new[] { "BTCO", "AF.12224" }, new[] { "TH_VACH_10", "AF.61211" }, new[] { "TH_VACH_18", "AF.61221" }, new[] { "TH_VACH_19", "AF.61231" },
            new[] { "TH_LT_10", "AF.61811" }, new[] { "TH_LT_18", "AF.61821" }, new[] { "TH_LT_19", "AF.61821" },
            new[] { "TH_OV_10", "AF.61811" }, new[] { "TH_OV_18", "AF.61821" }, new[] { "TH_OV_19", "AF.61821" },
            new[] { "TH_THANG_10", "AF.61911" }, new[] { "TH_THANG_18", "AF.61921" }, new[] { "TH_THANG_19", "AF.61921" },
            new[] { "VKLT", "AF.81161" }, new[] { "VKOV", "AF.81161" }, new[] { "VKT", "AF.81171" }, new[] { "VKV", "AF.81131" }
        };
        /// <summary>
        /// The key is compared case-insensitively but the code exactly. Only the listed base keys
        /// match: a BTCO row with AF.12224 is superseded, while a BTCO@2 row with the same code is
        /// not.
        /// </summary>
        static bool Superseded(DmRow u) { return PelroroMuc.Old.Any(o => string.Equals(u.Key, o[0], StringComparison.OrdinalIgnoreCase) && u.Code == o[1]); }

        /// <summary>
        /// Unlike Load, this reads any path with no error handling, so a missing or unreadable file
        /// throws. It always merges the defaults, even when the text already equals Default.
        /// </summary>
        public static Table LoadFile(string path)
        {
            Table t = Parse(File.ReadAllText(path, System.Text.Encoding.UTF8)); Merge(t, Parse(Default)); return t;
        }

        /// <summary>
        /// Parses table text leniently: malformed lines are skipped or filled with defaults instead
        /// of raising errors.
        /// </summary>
        public static Table Parse(string txt)
        {
            Table t = new Table();
            foreach (string line in txt.Replace("\r", "").Split('\n'))
            {
                // This check runs before the general comment skip, because the threshold line
                // itself starts with #. A later #CAO line overrides an earlier one.
                if (line.StartsWith("#CAO", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the tab fields after the marker, accepts a comma as the decimal point,
                    // and drops fields that are not numbers. For example, "#CAO\t6\t28" gives {6,
                    // 28}.
                    double[] tiers = line.Split('\t').Skip(1).Select(x => { double v; return double.TryParse(x.Trim().Replace(',', '.'), NumberStyles.Float, IC, out v) ? (double?)v : null; })
                                         .Where(x => x.HasValue).Select(x => x.Value).ToArray();
                    // A #CAO line with no numbers keeps the previous thresholds.
                    if (tiers.Length > 0) t.Tiers = tiers;
                    continue;
                }
                // Checked on the untrimmed line, so a # that follows leading spaces does not make
                // a comment.
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                string[] c = line.Split('\t');
                // At least key, code and name are required; the unit and factor columns are
                // optional.
                if (c.Length < 3) continue;
                double k = 1;
                // When the factor column is absent, k stays 1. A failed parse sets k to 0, which
                // the next line turns back into 1. "0,01" parses as 0.01.
                if (c.Length > 4) double.TryParse(c[4].Trim().Replace(',', '.'), NumberStyles.Float, IC, out k);
                // A factor of 0, whether written or from a failed parse, becomes 1, so a row never
                // zeroes a quantity. A missing unit becomes an empty string.
                t.Rows.Add(new DmRow { Key = c[0].Trim(), Code = c[1].Trim(), Name = c[2].Trim(), Unit = c.Length > 3 ? c[3].Trim() : "", K = k == 0 ? 1 : k });
            }
            return t;
        }

        /// <summary>
        /// Invariant culture keeps number parsing and date formatting independent of the machine's
        /// regional settings.
        /// </summary>
        static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Counts the thresholds that the elevation strictly exceeds. With {6, 28}, 6 gives tier 1,
        /// 6.5 and 28 give tier 2, and 30 gives tier 3. Empty thresholds always give tier 1.
        /// </summary>
        public static int Tier(Table t, double elev)
        {   // cao độ so với mốc 0 → bậc theo các ngưỡng #CAO (1-based)
            int k = 0;
            while (k < t.Tiers.Length && elev > t.Tiers[k]) k++;
            return k + 1;
        }

        /// <summary>
        /// Returns the row for key, preferring the tier-specific key when tier is above 1. Returns
        /// null when neither row exists.
        /// </summary>
        public static DmRow Find(Table t, string key, int tier)
        {
            if (tier > 1)
            {
                // Looks up only the exact suffix for the tier. Tier 3 for BTD tries "BTD@3" and,
                // finding none in the default table, falls back to "BTD" rather than "BTD@2".
                DmRow r2 = t.Rows.FirstOrDefault(x => string.Equals(x.Key, key + "@" + tier.ToString(), StringComparison.OrdinalIgnoreCase));
                if (r2 != null) return r2;   // chưa có dòng riêng cho tầng cao → dùng dòng gốc
            }
            return t.Rows.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null for a null or unmatched title.
        /// </summary>
        public static DmRow FindKt(Table t, string title)
        {   // dòng KT:<từ khóa> khớp nguyên từ trong tên; nhiều dòng khớp → từ khóa DÀI nhất (trát tường trong … vữa xm m75 dày 15)
            // Title and keywords are both lowercased with the current culture, which makes the
            // match case-insensitive.
            string s = (title ?? "").ToLower(System.Globalization.CultureInfo.CurrentCulture);
            DmRow best = null; int bl = -1;
            foreach (DmRow r in t.Rows)
            {
                if (!r.Key.StartsWith("KT:", StringComparison.OrdinalIgnoreCase)) continue;
                string kt = r.Key.Substring(3).Trim().ToLower(System.Globalization.CultureInfo.CurrentCulture);
                // Skips empty keywords and any keyword not longer than the best so far. Shorter
                // ones can never win, and when lengths tie the row listed first is kept.
                if (kt.Length == 0 || kt.Length <= bl) continue;
                // The lookarounds stop a match inside a longer word or number: keyword "bả" does
                // not match "bảo". For the title "Lan can sắt cao 900", both "lan can" and "lan
                // can sắt" match, and the longer one wins.
                if (Regex.IsMatch(s, "(?<![\\p{L}\\d])" + Regex.Escape(kt) + "(?![\\p{L}\\d])")) { best = r; bl = kt.Length; }
            }
            return best;
        }

        /// <summary>
        /// Builds a rebar key from a group name and a bar diameter in whole units. The suffix "19"
        /// stands for any diameter above 18.
        /// </summary>
        public static string SteelKey(string grp, int d)
        {
            // Examples: SteelKey("DAM", 16) gives "TH_DAM_18", and 20 gives "TH_DAM_19". The
            // result can be passed to Find with a tier to reach rows such as "TH_DAM_18@2".
            return "TH_" + grp + "_" + (d <= 10 ? "10" : d <= 18 ? "18" : "19");
        }
    }
}
