/*
 * Turns short aliases typed in the Lisp tab into command names, but only while the On switch is
 * set. Each Item expands its space-separated Names into alias-to-command pairs. Map folds the
 * pairs from every Item, in list order, into one case-insensitive lookup that is built once and
 * cached. Command trims the user's text and looks it up there. The On switch is written to UiMem
 * under a fixed key only after Load has run, and Groups with GroupNames supply the section order
 * and titles for displaying Items.
 */
namespace Dalmerix.Studio;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// VnLisp : bảng phím tắt lệnh Việt cho tab Lisp. Khi bật, chữ người dùng gõ
/// được tra trong bảng (không phân biệt hoa thường) để ra lệnh gốc.
///
/// Mỗi mục thuộc một nhóm, có một hoặc nhiều tên cách nhau bởi dấu cách.
/// Tên dạng "TÊN=LỆNH" trỏ tới lệnh riêng; tên thường dùng lệnh chung của mục.
/// Tên trùng nhau thì mục đứng trước được dùng.
/// </summary>
public static class VnLisp {
	/// <summary>
	/// Command checks this switch. It is a public field, so assigning it directly changes lookups
	/// without saving anything; use Set to make the change persistent.
	/// </summary>
	public static bool On; // lệnh VnLisp (Lisp tab = Việt)
	/// <summary>
	/// Stays false until Load runs. Until then, Set changes On in memory only and writes nothing to
	/// UiMem.
	/// </summary>
	static bool persist;
	/// <summary>
	/// On becomes true only when the stored value is exactly "1", compared ordinally. A missing
	/// value, any other text, or an exception leaves it false. Persistence is enabled even when the
	/// read fails, so later Set calls still try to write.
	/// </summary>
	public static void Load() { persist = true; try { On = System.String.Equals(TorvoLia.UiMem.Get("lorlefen_vnlisp"), "1", System.StringComparison.Ordinal); } catch { On = false; } }
	/// <summary>
	/// Writes "1" or "0", the same text Load compares against. A failed write is swallowed, so On
	/// keeps its new value for this session but may not survive a restart.
	/// </summary>
	public static void Set(bool on) { On = on; if (persist) { try { TorvoLia.UiMem.Set("lorlefen_vnlisp", on ? "1" : "0"); } catch { } } }

	// Một mục phím tắt: tên cách nhau bởi dấu cách, "TÊN=LỆNH" để trỏ lệnh riêng.
	public sealed class Item {
		/// <summary>
		/// Names holds space-separated aliases. Cmd is the command for every alias without its own
		/// "=" target, and Desc is only descriptive text.
		/// </summary>
		public string Group, Names, Cmd, Desc;
		/// <summary>
		/// Arguments are stored as given with no checks. A null Names would make Pairs throw when
		/// enumerated.
		/// </summary>
		public Item(string g, string n, string c, string d) { Group = g; Names = n; Cmd = c; Desc = d; }
		/// <summary>
		/// Yields pairs lazily in token order. Map depends on this order when it decides which
		/// duplicate alias wins.
		/// </summary>
		public IEnumerable<KeyValuePair<string,string>> Pairs {
			get {
				// The text is split on single spaces and empty tokens are dropped, so doubled
				// spaces never produce an empty alias. For example, "CH CHU" gives CH and CHU, and
				// both map to TEXTHT.
				foreach (string x in Names.Split(' ').Where(y => y.Length > 0)) {
					// The search starts at index 1, so a leading "=" is never treated as the
					// separator. For "R-90=ROT-90", eq is 4, which gives key "R-90". For the
					// one-character token "`", the search starts at the end of the string and
					// returns -1.
					int eq = x.IndexOf('=', 1);
					// Splits only at the first "=", so any later "=" stays in the command text.
					// "R-90=ROT-90" yields ("R-90","ROT-90"), while "TU" falls back to Cmd and
					// yields ("TU","TEXTULINE"). When every token in an item carries "=", that
					// item's Cmd is never used.
					yield return eq > 0 ? new KeyValuePair<string,string>(x.Substring(0, eq), x.Substring(eq + 1)) : new KeyValuePair<string,string>(x, Cmd);
				}
			}
		}
		/// <summary>Dòng Việt hiển thị cho người dùng biết chữ nào kích hoạt.</summary>
		public string Shown { get { return String.Join(", ", Pairs.Select(p => p.Key)); } }
	}
	/// <summary>
	/// Display order of the sections. Item.Group and the keys of GroupNames use these same codes,
	/// but nothing checks that they match.
	/// </summary>
	public static readonly string[] Groups = { "KT1", "KT2", "KC", "HC", "CAD" };
	/// <summary>
	/// Section titles keyed by group code. An Item whose Group is not a key here has no title to
	/// look up.
	/// </summary>
	public static readonly Dictionary<string,string> GroupNames = new Dictionary<string,string> {
		{"KT1","Kiến trúc 1 — chữ, ghi chú, ký hiệu"},
		{"KT2","Kiến trúc 2 — tường, cửa, chi tiết, khung giấy"},
		{"KC","Kết cấu — cốt thép, thép hình, đường hàn"},
		{"HC","Sửa đổi (Modify)"},
		{"CAD","Lệnh AutoCAD bổ sung"} };
	/// <summary>
	/// Order matters: if two items share an alias, ignoring case, the one earlier in this list wins
	/// in Map. Several items may point at the same command, as C1 and C2 both do with CDI. Changes
	/// to this list after Map has first been read are not seen, because Map is cached.
	/// </summary>
	public static readonly List<Item> Items = new List<Item> {
		// ── KT1 ── chữ, ghi chú, ký hiệu
		new Item("KT1","TU","TEXTULINE","Thêm %%U (gạch chân) vào đầu chữ — chọn lại lần nữa để bỏ"),
		new Item("KT1","DNT","TEXTCASESWAP","Đảo chữ Hoa ↔ Thường"),
		new Item("KT1","CH CHU","TEXTHT","Đổi chiều cao nhiều chữ cùng lúc"),
		new Item("KT1","TEH","TEXTHTMATCH","Đổi chiều cao chữ = chiều cao một chữ có sẵn"),
		new Item("KT1","TET","TEXTMATCH","Đổi nội dung chữ = nội dung một chữ có sẵn"),
		new Item("KT1","CTR","TEXTROT2P","Xoay chữ theo hướng hai điểm bấm"),
		new Item("KT1","TAOC","TEXTQUICK","Viết nhanh chữ mới (nhớ cao chữ, góc)"),
		new Item("KT1","CTE","TEXTARC","Viết chữ cong rời theo cung / đường tròn"),
		new Item("KT1","CVV","TEXTINC","Chép chữ hoặc số tăng dần"),
		new Item("KT1","TCO","TEXTNEXT","Viết dòng chữ tiếp theo dưới một chữ có sẵn"),
		new Item("KT1","TTH","TEXTALIGN","Gióng chữ thẳng hàng"),
		new Item("KT1","HT","TEXTJOIN","Hàn (ghép) nhiều chữ thành một"),
		new Item("KT1","CALT","TEXTCALC","Tính toán với các số trên chữ (cộng, trừ, nhân, chia, trung bình)"),
		new Item("KT1","GC","TEXTSTYLEQ","Tạo kiểu chữ Dtext"),
		new Item("KT1","DM","CIRCLETEXT","Vẽ đường tròn có chữ bên trong"),
		new Item("KT1","SM","LAYALLMTEXT","Chuyển toàn bộ MTEXT về cùng một lớp"),
		new Item("KT1","SA","LAYALLHATCH","Chuyển toàn bộ HATCH về cùng một lớp"),
		new Item("KT1","SD","LAYALLDIM","Chuyển toàn bộ DIM về cùng một lớp"),
		new Item("KT1","SX","LAYALLTEXT","Chuyển toàn bộ TEXT (Dtext) về cùng một lớp"),
		new Item("KT1","KH","VIEWMARK","Vẽ ký hiệu hướng nhìn"),
		new Item("KT1","VC","AXISMARK","Vẽ ký hiệu trục"),
		new Item("KT1","DDX","SYMMARK","Vẽ ký hiệu dấu đối xứng"),
		new Item("KT1","NC CA","BREAKLINE","Vẽ dấu cắt lửng"),
		new Item("KT1","MT","ARROWNOTE1","Mũi tên ghi chú 1 (mũi tên kín + chữ trên đường nằm ngang)"),
		new Item("KT1","MTT","ARROWNOTE2","Mũi tên ghi chú 2 (chấm tròn + chữ trên đường nằm ngang)"),
		new Item("KT1","MT2","ARROWNOTE3","Mũi tên ghi chú 3 (gạch xiên + chữ trên đường nằm ngang)"),
		new Item("KT1","MTD","ARROWPATH","Vẽ mũi tên theo đường gấp khúc"),
		new Item("KT1","AW","ARROWDRAW","Vẽ mũi tên"),
		// ── KT2 ── tường, cửa, chi tiết, khung giấy
		new Item("KT2","T5","WALLAXIS2","Vẽ tường theo trục, hai lớp hoàn thiện (vữa hai bên)"),
		new Item("KT2","T6","WALLEDGE2","Vẽ tường từ mép tường, hai lớp hoàn thiện"),
		new Item("KT2","T7","WALLEDGE1","Vẽ tường từ mép tường, một lớp hoàn thiện"),
		new Item("KT2","C1 1D","CDI","Vẽ cửa đi một cánh (thư viện cửa)"),
		new Item("KT2","C2 2D","CDI","Vẽ cửa đi hai cánh (thư viện cửa)"),
		new Item("KT2","WD","DOOR","Vẽ cửa đi / cửa sổ theo tường"),
		new Item("KT2","CS","CSO","Vẽ cửa sổ"),
		new Item("KT2","COT","COT","Vẽ mặt bằng cột kiến trúc"),
		new Item("KT2","CT","STAIRELEV","Vẽ mặt đứng cầu thang"),
		new Item("KT2","VS","SLABSECTION","Vẽ cơ bản mặt cắt sàn"),
		new Item("KT2","MCM","FOOTSECTION","Vẽ mặt cắt móng băng, móng cột"),
		new Item("KT2","COT00","ELEVZERO","Định vị cốt ±0.000 (dùng cho lệnh DC)"),
		new Item("KT2","DC","ELEVAUTO","Đánh cốt mặt đứng tự động"),
		new Item("KT2","VCT","ELEVMARK","Vẽ ký hiệu cốt cao trình"),
		new Item("KT2","A0","FRAMEA0","Vẽ khung giấy A0 chuẩn"),
		new Item("KT2","A1","FRAMEA1","Vẽ khung giấy A1 chuẩn"),
		new Item("KT2","A2","FRAMEA2","Vẽ khung giấy A2 chuẩn"),
		new Item("KT2","A3","FRAMEA3","Vẽ khung giấy A3 chuẩn"),
		new Item("KT2","A4","FRAMEA4","Vẽ khung giấy A4 chuẩn"),
		new Item("KT2","HBH","PARALLELOGRAM","Vẽ nhanh hình bình hành"),
		new Item("KT2","CN","RECTROT","Vẽ hình chữ nhật nghiêng"),
		new Item("KT2","DTM","AREATEXT","Tính diện tích miền kín (bấm trong miền) — ghi chữ diện tích"),
		new Item("KT2","DTH","AREAOBJ","Tính diện tích đối tượng kín / hatch đã chọn — ghi chữ diện tích"),
		new Item("KT2","TG TCD","TCD","Tính tổng chiều dài các Line / Arc / Pline"),
		// ── KC ── kết cấu
		new Item("KC","CTS","BARBOTTOM","Vẽ cốt thép dưới sàn"),
		new Item("KC","CTM","BARTOP","Vẽ cốt thép mũ"),
		new Item("KC","TS","BARSLAB","Vẽ cốt thép sàn + mũ"),
		new Item("KC","BM","BARHOOK","Bẻ móc thép"),
		new Item("KC","FT","BARDOT","Vẽ chấm thép"),
		new Item("KC","RCD","BARSTIRRUP","Rải cốt thép đai"),
		new Item("KC","GCD","BARNOTEBEAM","Ghi chú thép dầm"),
		new Item("KC","GCS","BARNOTESLAB","Ghi chú thép sàn"),
		new Item("KC","BTK","BARTABLE","Chèn bảng thống kê thép"),
		new Item("KC","TKT","BARSCHEDULE","Thống kê thép (điền bảng thống kê từ các thanh thép đã vẽ)"),
		new Item("KC","SGT","TABLEDIT","Sửa giá trị bảng thống kê"),
		new Item("KC","BTT","BARZERO","Bật / tắt các giá trị 0 của bảng thống kê"),
		new Item("KC","THT","BARSUMMARY","Tổng hợp cốt thép theo đường kính"),
		new Item("KC","THL","STEELL","Tính trọng lượng thép góc L"),
		new Item("KC","THH","STEELBOX","Tính trọng lượng thép hộp"),
		new Item("KC","THC","STEELU","Tính trọng lượng thép U (C)"),
		new Item("KC","THO","STEELPIPE","Tính trọng lượng thép ống"),
		new Item("KC","H1","WELD1","Vẽ đường hàn kiểu 1 (cung tròn liên tiếp)"),
		new Item("KC","H2","WELD2","Vẽ đường hàn kiểu 2 (gạch vuông góc)"),
		new Item("KC","H3","WELD3","Vẽ đường hàn kiểu 3 (tam giác tô đặc)"),
		new Item("KC","H4","WELD4","Vẽ đường hàn kiểu 4 (dấu ×)"),
		new Item("KC","HJ HAN","WELD1","Vẽ đường hàn"),
		new Item("KC","HCT","WELDSITE","Vẽ ký hiệu đường hàn công trình"),
		new Item("KC","HNM","WELDSHOP","Vẽ ký hiệu đường hàn nhà máy"),
		// ── HC ── chỉnh sửa
		new Item("HC","BKL","LINEHALF","Chia LINE thành hai đoạn bằng nhau"),
		new Item("HC","CLD","SPLINE","Vẽ Pline cong (đường cong qua các điểm)"),
		new Item("HC","RV","REVCLOUD","Vẽ đường cong không cần bấm chuột (đám mây rê chuột)"),
		new Item("HC","TAOL","LAYERQUICK","Tạo nhanh lớp mới (làm lớp hiện hành)"),
		new Item("HC","HM","HATCHMOVE","Di chuyển nhanh hatch sang vùng khác (bấm điểm trong vùng mới)"),
		new Item("HC","HC","HATCHCOPY","Chép nhanh hatch sang vùng khác (bấm điểm trong vùng)"),
		new Item("HC","HA","HATCHANG","Chỉnh góc mẫu hatch"),
		new Item("HC","HS","HATCHSCL","Chỉnh tỉ lệ mẫu hatch"),
		new Item("HC","DCT","MOVECENTER","Di chuyển đối tượng vào tâm hình chữ nhật"),
		new Item("HC","BF","BREAKATPOINT","Chặt đối tượng tại một điểm bất kỳ"),
		new Item("HC","NN","JOINPLINE","Nối LINE / ARC thành Pline"),
		new Item("HC","`","OSNAPRESET","Bật lại các chế độ truy bắt điểm"),
		new Item("HC","DMB","BLOCKCOLOR","Đổi màu block"),
		new Item("HC","SLB","SLBMAKE","Tạo hàng loạt tệp SLB (thư viện slide)"),
		new Item("HC","XD","DIMEXTCUT","Cắt chân đường gióng DIM bằng nhau"),
		new Item("HC","VD","DIMLINEUP","Gióng đường DIM thẳng hàng"),
		new Item("HC","OO","OFFSET2","Offset sang hai bên"),
		new Item("HC","QE","PURGEALL","Quét rác bản vẽ (PURGE tất cả)"),
		new Item("HC","XSC","SCALE1D","Tỉ lệ theo một phương"),
		new Item("HC","AN","HIDEOBJECTS","Ẩn nhanh đối tượng"),
		new Item("HC","HIEN","UNISOLATEOBJECTS","Hiện toàn bộ đối tượng đã ẩn (lệnh AN)"),
		new Item("HC","WQ","PLWIDTH","Thay đổi độ rộng Polyline"),
		new Item("HC","BK","CIRCLERAD","Thay đổi bán kính nhiều đường tròn"),
		new Item("HC","CR","COPYROT","Chép và xoay đối tượng"),
		new Item("HC","CL CG","LAYMCUR","Chuyển nhanh lớp hiện hành (theo đối tượng bấm)"),
		new Item("HC","LM","LAYCUR","Đưa đối tượng vào lớp hiện hành"),
		new Item("HC","LENHKT1","LENHKT1","Hiện bảng phím tắt Kiến trúc 1"),
		new Item("HC","LENHKT2","LENHKT2","Hiện bảng phím tắt Kiến trúc 2"),
		new Item("HC","LENHKC","LENHKC","Hiện bảng phím tắt Kết cấu"),
		new Item("HC","LENHHC","LENHHC","Hiện bảng phím tắt Sửa đổi (Modify)"),
		new Item("HC","LENHCAD","LENHCAD","Hiện bảng phím tắt các lệnh AutoCAD bổ sung"),
		// ── CAD ── lệnh AutoCAD bổ sung
		new Item("CAD","R","ROTATE","ROTATE (xoay)"),
		new Item("CAD","R90=ROT90 R-90=ROT-90 R45=ROT45 R-45=ROT-45 R30=ROT30 R-30=ROT-30 R60=ROT60 R-60=ROT-60 R180=ROT180 R-180=ROT-180","ROT90","Xoay đối tượng một góc tương ứng (90, 45, 30, 60, 180, âm = ngược)"),
		new Item("CAD","LL","LAYLCK","Khóa nhanh lớp của đối tượng"),
		new Item("CAD","LU","LAYULK","Mở khóa nhanh lớp của đối tượng"),
		new Item("CAD","LF","LAYFRZ","Đóng băng lớp"),
		new Item("CAD","1","LINE","LINE"),
		new Item("CAD","2","LAYOFF","Tắt lớp (Layer OFF)"),
		new Item("CAD","3","LAYON","Bật mọi lớp (Layer ON)"),
		new Item("CAD","4","LAYISO","Cô lập lớp (Layer ISO)"),
		new Item("CAD","ZZ=ZOOMPQ ZA=ZOOMAQ ZW=ZOOMWQ ZE=ZOOMEQ","ZOOMPQ","Các chế độ ZOOM (trước / tất cả / cửa sổ / toàn bộ)"),
		new Item("CAD","OC=OSNAPCEN OE=OSNAPEND OI=OSNAPINT OR=OSNAPPER ON=OSNAPNEA OQ=OSNAPQUA OM=OSNAPMID","OSNAPEND","Truy bắt điểm một chế độ (tâm / cuối / giao / vuông góc / gần / góc phần tư / giữa)"),
		new Item("CAD","AD","AUDIT","AUDIT"),
		new Item("CAD","CV","CONVERTPOLY","CONVERT (đổi đa tuyến)"),
		new Item("CAD","C","COPY","COPY (chép nhiều lần)"),
		new Item("CAD","CC","CIRCLE","CIRCLE"),
		new Item("CAD","Q","MATCHPROP","MATCHPROP"),
		new Item("CAD","D","DIMLINEAR","DIMLINEAR"),
		new Item("CAD","DE","DIMCONTINUE","DIMCONTINUE"),
		new Item("CAD","DD","DIMDIAMETER","DIMDIAMETER"),
		new Item("CAD","DR","DIMRADIUS","DIMRADIUS"),
		new Item("CAD","DX","DIMALIGNED","DIMALIGNED"),
		new Item("CAD","DA","DIMANGULAR","DIMANGULAR"),
		new Item("CAD","DT","DIMSTYLE","DIMSTYLE"),
		new Item("CAD","DF","DIMLFACQ","DIMLFAC (hệ số đo chiều dài)"),
		new Item("CAD","REG","REGEN","REGEN"),
		new Item("CAD","RE","RECTANG","RECTANG"),
		new Item("CAD","TE","TEXT","TEXT"),
		new Item("CAD","ET","EXTRIM","EXTRIM"),
		new Item("CAD","AS","EXTEND","EXTEND"),
		new Item("CAD","AZ","OFFSET","OFFSET"),
		new Item("CAD","T","TRIM","TRIM"),
		new Item("CAD","TF","TRIMFENCE","TRIM chọn cạnh bằng đường hàng rào"),
	};
	/// <summary>
	/// Null until Map is first read, and kept from then on.
	/// </summary>
	static Dictionary<string,string> map;
	/// <summary>
	/// Builds the lookup on first access and returns the same instance afterwards. The returned
	/// dictionary is mutable, so any edit to it changes later results from Command.
	/// </summary>
	public static Dictionary<string,string> Map { get {
		if (map != null) return map;
		// OrdinalIgnoreCase lets "tu", "Tu" and "TU" all find TEXTULINE.
		Dictionary<string,string> m = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		// Walks Items and their Pairs in order. ContainsKey skips any alias already present, so
		// the first definition is kept and later duplicates are silently ignored.
		foreach (Item it in Items)
			foreach (KeyValuePair<string,string> pr in it.Pairs)
				if (!m.ContainsKey(pr.Key)) m[pr.Key] = pr.Value;
		// Stores the finished dictionary in the cache and returns it in one expression.
		return map = m;
	} }
	/// <summary>
	/// Returns null when On is false, when the text is null or whitespace only, or when no alias
	/// matches. Otherwise it returns the command text from Map.
	/// </summary>
	public static string Command(string t) {
		// The blank check runs before Trim, so a null argument never reaches Trim.
		if (!On || String.IsNullOrWhiteSpace(t)) return null;
		// Only leading and trailing whitespace is removed. " r90 " becomes "r90" and yields
		// "ROT90", but "CH CHU" typed whole keeps its inner space and matches nothing.
		string c; return Map.TryGetValue(t.Trim(), out c) ? c : null;
	}
}
