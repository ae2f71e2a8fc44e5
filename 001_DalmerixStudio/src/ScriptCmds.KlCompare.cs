/*
 * Reads rows out of .xlsx sheets, diffs two row sets by key columns while summing a quantity
 * column, and writes detail, summary and comparison sheets into a workbook whose summary
 * quantities are SUMPRODUCT formulas over the detail sheet. KlCompare yields rows shaped [status,
 * key cells…, old, new, difference, percent]; KlCompareHeaders labels that shape, KlCompareCount
 * tallies it and CmpSheet renders it with status colours, so all four must keep the same column
 * layout. The rest registers the architecture commands and implements the wall-finish command and
 * the room-boundary picker it uses. Both run as iterators of prompts, and each answer is read from
 * c.R after its yield.
 */
using System;
using System.IO;
using System.Linq;
using CSMath;

namespace Dalmerix.Studio;

public static partial class ScriptCmds {
	// ---------------- Compare with the previous export (delta table) ----------------
	// sheets of an .xlsx in workbook order (workbook.xml → rels): shared strings + inline strings,
	// each row padded to its widest column index.
	private static System.Collections.Generic.List<System.Collections.Generic.List<string[]>> XlsxSheets(string path) {
		var res = new System.Collections.Generic.List<System.Collections.Generic.List<string[]>>();
		using var za = System.IO.Compression.ZipFile.OpenRead(path);
		System.Xml.Linq.XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		System.Xml.Linq.XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		System.Xml.Linq.XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
		// Returns null for a missing entry, so an absent shared-strings part, relationship part,
		// workbook part or sheet part is skipped rather than failing.
		System.Xml.Linq.XDocument XmlOf(string n) { var e = za.GetEntry(n); if (e == null) return null; using var s = e.Open(); return System.Xml.Linq.XDocument.Load(s); }
		var shared = new System.Collections.Generic.List<string>();
		var ss = XmlOf("xl/sharedStrings.xml");
		// Each si joins all of its t descendants, so rich-text runs become one string; the list
		// position equals the shared-string index used by cells of type "s".
		if (ss != null) foreach (var si in ss.Root.Elements(ns + "si")) shared.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value)));
		var rels = XmlOf("xl/_rels/workbook.xml.rels"); var wb = XmlOf("xl/workbook.xml");
		var order = new System.Collections.Generic.List<string>();
		if (wb != null && rels != null) {
			// Maps relationship Id to Target; ToDictionary throws if two relationships share an
			// Id.
			var map = rels.Root.Elements(pkg + "Relationship").ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
			// A target starting with '/' is package-absolute and loses the slash; any other target
			// is taken relative to xl/, e.g. "worksheets/sheet1.xml" becomes
			// "xl/worksheets/sheet1.xml".
			foreach (var sh in wb.Root.Descendants(ns + "sheet")) { var id = (string)sh.Attribute(rel + "id"); if (id != null && map.TryGetValue(id, out var tgt)) order.Add(tgt.StartsWith("/") ? tgt.TrimStart('/') : "xl/" + tgt); }
		}
		foreach (var sp in order) {
			var doc = XmlOf(sp); if (doc == null) continue;
			var rows = new System.Collections.Generic.List<string[]>();
			foreach (var row in doc.Root.Descendants(ns + "row")) {
				var dict = new System.Collections.Generic.SortedDictionary<int, string>();
				int next = 0;
				foreach (var c in row.Elements(ns + "c")) {
					var r = (string)c.Attribute("r"); var t = (string)c.Attribute("t");
					int idx = next;
					// Leading uppercase letters of the reference are read as bijective base 26 and
					// then made 0-based: "C5" gives 3, so idx is 2, and "AA1" gives 27, so idx is
					// 26. A cell without r takes the column after the previous cell.
					if (r != null) { idx = 0; foreach (char ch in r) { if (ch < 'A' || ch > 'Z') break; idx = idx * 26 + (ch - 'A' + 1); } idx -= 1; }
					next = idx + 1;
					string v;
					if (t == "inlineStr") v = string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
					else { var vv = c.Element(ns + "v"); v = vv != null ? vv.Value : ""; if (t == "s" && int.TryParse(v, out int ix)) v = ix >= 0 && ix < shared.Count ? shared[ix] : ""; }
					// idx is -1 when the reference has no leading letter, and such a cell is
					// dropped.
					if (idx >= 0) dict[idx] = v;
				}
				// Gaps between columns are filled with "", and a row with no cells becomes a
				// zero-length array.
				int width = dict.Count == 0 ? 0 : dict.Keys.Max() + 1;
				var arr = new string[width]; for (int i = 0; i < width; i++) arr[i] = dict.TryGetValue(i, out var s) ? s : "";
				rows.Add(arr);
			}
			res.Add(rows);
		}
		return res;
	}

	public static System.Collections.Generic.List<string[]> KlCompare(System.Collections.Generic.List<string[]> oldRows, System.Collections.Generic.List<string[]> newRows, int[] key, int qty, bool changedOnly) {
		// Trimmed key cells are joined with \x01, so ("AB","C") and ("A","BC") stay distinct keys.
		string Key(string[] r) => string.Join("\x01", key.Select(i => Cell(r, i).Trim()));
		var oldQ = new System.Collections.Generic.Dictionary<string, double>(); var oldRep = new System.Collections.Generic.Dictionary<string, string[]>();
		var order = new System.Collections.Generic.List<string>();
		foreach (var r in oldRows) {
			var k = Key(r);
			// Rows sharing a key add their quantities together, and the first such row is kept as
			// the representative for its key cells.
			oldQ[k] = (oldQ.TryGetValue(k, out var q) ? q : 0) + KlD(Cell(r, qty));
			if (!oldRep.ContainsKey(k)) oldRep[k] = r;
		}
		var newQ = new System.Collections.Generic.Dictionary<string, double>(); var newRep = new System.Collections.Generic.Dictionary<string, string[]>();
		foreach (var r in newRows) {
			var k = Key(r);
			newQ[k] = (newQ.TryGetValue(k, out var q) ? q : 0) + KlD(Cell(r, qty));
			if (!newRep.ContainsKey(k)) { newRep[k] = r; order.Add(k); }   // order = current drawings first
		}
		// Removed keys follow their first appearance in oldRows, after all keys from newRows.
		order.AddRange(oldRows.Select(Key).Distinct().Where(k => !newQ.ContainsKey(k))); // then removed
		var res = new System.Collections.Generic.List<string[]>();
		foreach (var k in order) {
			string[] src;
			// A missing key leaves its quantity at 0, which feeds the difference and percent
			// columns of new and removed rows.
			bool hadOld = oldQ.TryGetValue(k, out var q2), hasNew = newQ.TryGetValue(k, out var t);
			// Equality uses a tolerance of 5e-5 plus 1e-9 of the old value: old 10 and new
			// 10.00004 is KlSame, while new 10.0001 is KlChanged.
			string status = !hadOld ? KlNew : !hasNew ? KlGone
				: Math.Abs(t - q2) <= 5e-5 + 1e-9 * Math.Abs(q2) ? KlSame : KlChanged;
			if (changedOnly && status == KlSame) continue;
			// Removed keys have no new row, so their key cells come from the old representative.
			src = hasNew ? newRep[k] : oldRep[k];
			var outr = new System.Collections.Generic.List<string> { status };
			outr.AddRange(key.Select(i => Cell(src, i))); outr.Add(KlNum(q2)); outr.Add(KlNum(t)); outr.Add(KlNum(t - q2));
			// The percent is blank when the old quantity is about zero; old 8 and new 10 gives
			// "25".
			outr.Add(Math.Abs(q2) > 1e-12 ? Math.Round((t - q2) / q2 * 100, 2).ToString("0.##", KlvCI) : "");
			res.Add(outr.ToArray());
		}
		return res;
	}

	public static string[] KlCompareHeaders(string[] head, int[] key) {
		var h = new System.Collections.Generic.List<string> { "TRANG_THAI" };
		// Each key index must lie inside head, and the four trailing names match the four numbers
		// KlCompare appends.
		h.AddRange(key.Select(i => head[i])); h.AddRange(new[] { "KL_CU", "KL_MOI", "CHENH", "TY_LE_PT" }); return h.ToArray();
	}
	public static int[] KlCompareCount(System.Collections.Generic.List<string[]> cmp) =>
		new[] { cmp.Count(r => r[0] == KlChanged), cmp.Count(r => r[0] == KlNew), cmp.Count(r => r[0] == KlGone) };

	// .xlsx: «Tổng hợp» sums the «Chi tiết» columns through SUMPRODUCT, so editing «Chi tiết» updates
	// «Tổng hợp» on open; comparison sheets carry difference and %-change formulas, colour-coded by status.
	public static void KlWriteXlsx(string path, System.Collections.Generic.List<string[]> det, System.Collections.Generic.List<string[]> sum, System.Collections.Generic.List<string[]> cmpSum, System.Collections.Generic.List<string[]> cmpDet, string oldName) {
		Func<string, bool> numCol = h => h == "KHOI_LUONG" || h == "KL_DM";
		var ch0 = new TorvoLia.XSheet { Name = "Chi tiết", Cols = new[] { 24.0, 7, 12, 12, 38, 18, 8, 14, 9, 14, 34 }, Freeze = 1 };
		ch0.Add(KlCsvHeaders.Select(h => TorvoLia.Xlsx.V(h, TorvoLia.Xlsx.S.HEAD)).ToArray());
		// Numeric columns keep a blank cell blank with numeric style and otherwise parse through
		// KlD; the header position i picks the cell from each detail row.
		foreach (var r in det) ch0.Add(KlCsvHeaders.Select((h, i) => numCol(h) ? (Cell(r, i).Trim().Length == 0 ? TorvoLia.Xlsx.V("", 3) : TorvoLia.Xlsx.V(KlD(Cell(r, i)), 3))
			: TorvoLia.Xlsx.V(Cell(r, i), 1)).ToArray());
		// The header is row 1, so detail lines occupy rows 2 to det.Count+1 and the formula ranges
		// stop at last0.
		int last0 = det.Count + 1;                       // Excel row of last detail line
		var su = new TorvoLia.XSheet { Name = "Tổng hợp", Cols = new[] { 9.0, 12, 40, 18, 8, 15, 9, 15, 11 }, Freeze = 3 };
		su.Add(TorvoLia.Xlsx.V("", TorvoLia.Xlsx.S.TITLE)); su.Merges.Add("A1:I1");
		// The drawing count is the number of distinct first-column values, compared
		// case-insensitively.
		su.Add(TorvoLia.Xlsx.V(det.Select(r => Cell(r, 0)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count() + " bản vẽ — Lorlefen, " + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm", KlvCI) + " — KHOI_LUONG / KL_DM là công thức theo trang Chi tiết", TorvoLia.Xlsx.S.DIR));
		su.Add(KlSumHeaders.Select(h => TorvoLia.Xlsx.V(h, TorvoLia.Xlsx.S.HEAD)).ToArray());
		foreach (var r in sum) {
			// er is the row this summary line is about to occupy, so the formula can refer to
			// cells A–G of its own row.
			int er = su.Next;
			// Each factor is 1 only when a detail column matches the summary cell: summary A, B,
			// C, D, E and G are compared with detail B, D, E, F, G and I. With no details the
			// ranges would end at row 1, so plain values are written instead.
			string pred = det.Count == 0 ? null
				: string.Format(KlvCI, "('Chi tiết'!$B$2:$B${0}=A{1})*('Chi tiết'!$D$2:$D${0}=B{1})*('Chi tiết'!$E$2:$E${0}=C{1})*('Chi tiết'!$F$2:$F${0}=D{1})*('Chi tiết'!$G$2:$G${0}=E{1})*('Chi tiết'!$I$2:$I${0}=G{1})", last0, er);
			// Fm carries the already computed total as the cached value next to the formula;
			// column H of the detail sheet feeds the first total, and column J feeds the second
			// unless r[7] is empty.
			su.Add(System.Linq.Enumerable.ToArray<TorvoLia.XC>(new[] { TorvoLia.Xlsx.V(r[0], 10), TorvoLia.Xlsx.V(r[1], 1), TorvoLia.Xlsx.V(r[2], 1), TorvoLia.Xlsx.V(r[3], 1), TorvoLia.Xlsx.V(r[4], 10),
				pred != null ? TorvoLia.Xlsx.Fm("SUMPRODUCT(" + pred + "*'Chi tiết'!$H$2:$H$" + last0 + ")", KlD(r[5]), 3) : TorvoLia.Xlsx.V(KlD(r[5]), 3), TorvoLia.Xlsx.V(r[6], 10),
				r[7].Length == 0 ? TorvoLia.Xlsx.V("", 3) : (pred != null ? TorvoLia.Xlsx.Fm("SUMPRODUCT(" + pred + "*'Chi tiết'!$J$2:$J$" + last0 + ")", KlD(r[7]), 3) : TorvoLia.Xlsx.V(KlD(r[7]), 3)), TorvoLia.Xlsx.V(KlD(r[8]), 5) }));
		}
		// The summary sheet comes first and the detail sheet second; comparison sheets are added
		// only when their row lists are non-null.
		var sheets = new System.Collections.Generic.List<TorvoLia.XSheet> { su, ch0 };
		if (cmpSum != null) sheets.Add(CmpSheet("So sánh", "SO SÁNH KHỐI LƯỢNG THEO HẠNG MỤC", KlCompareHeaders(KlSumHeaders, KlSumKey), cmpSum, oldName, false));
		if (cmpDet != null) sheets.Add(CmpSheet("So sánh chi tiết", "SO SÁNH THEO BẢN VẼ · TẦNG (chỉ dòng đổi / mới / bỏ)", KlCompareHeaders(KlCsvHeaders, KlDetKey), cmpDet, oldName, true));
		string fp = Path.GetFullPath(path);
		string dir = Path.GetDirectoryName(fp);
		// GetDirectoryName can return null or empty for a root path, so the folder is created only
		// when one is named.
		if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
		TorvoLia.Xlsx.Save(fp, sheets.ToArray());
	}
	// widths: status 10 | key columns | KL_CU, KL_MOI, CHENH 14, TY_LE_PT 10
	private static TorvoLia.XSheet CmpSheet(string name, string title, string[] head, System.Collections.Generic.List<string[]> rows, string oldName, bool det) {
		// Subtracts the status column and the four trailing numeric columns.
		int nK = head.Length - 5;                        // key columns after TRANG_THAI
		var cols = new System.Collections.Generic.List<double> { 10 };
		// These widths assume the key column counts of the detail and summary comparisons; another
		// key length would misalign the widths.
		cols.AddRange(det ? new[] { 22.0, 7, 12, 12, 36, 16, 8 } : new[] { 9.0, 12, 38, 16, 8 });
		cols.AddRange(new[] { 14.0, 14, 14, 10 });
		var sh = new TorvoLia.XSheet { Name = name, Cols = cols.ToArray(), Freeze = 3 };
		string last = ColName(head.Length - 1);
		sh.Add(TorvoLia.Xlsx.V(title, TorvoLia.Xlsx.S.TITLE)); sh.Merges.Add("A1:" + last + "1");
		int[] c = KlCompareCount(rows);
		sh.Add(TorvoLia.Xlsx.V("So với " + Path.GetFileName(oldName ?? "") + ": " + c[0] + " đổi (vàng), " + c[1] + " mới (xanh), " + c[2] + " bỏ (đỏ). CHENH = KL_MOI − KL_CU, TY_LE_PT = % so với cũ", TorvoLia.Xlsx.S.DIR));
		sh.Add(head.Select(h => TorvoLia.Xlsx.V(h, TorvoLia.Xlsx.S.HEAD)).ToArray());
		// With five key columns, C is G (old), Pv is H (new) and Mv is I (difference), giving the
		// formulas H-G and IF(G=0,"",I/G*100).
		string C = ColName(nK + 1), Pv = ColName(nK + 2), Mv = ColName(nK + 3);
		foreach (var r in rows) {
			int er = sh.Next;
			string st = r[0];
			// Text cells and numeric cells get separate status colours; KlSame rows fall back to
			// the plain styles 1 and 3.
			int bgS = st == KlChanged ? TorvoLia.Xlsx.S.NUM_DIFF : (st == KlNew ? TorvoLia.Xlsx.S.NUM_NEW : (st == KlGone ? TorvoLia.Xlsx.S.NUM_GONE : 1));
			int bgD = st == KlChanged ? TorvoLia.Xlsx.S.NUM2_DIFF : (st == KlNew ? TorvoLia.Xlsx.S.NUM2_NEW : (st == KlGone ? TorvoLia.Xlsx.S.NUM2_GONE : 3));
			var line = new System.Collections.Generic.List<TorvoLia.XC> { TorvoLia.Xlsx.V(st, bgS) };
			for (int i = 1; i <= nK; i++) line.Add(TorvoLia.Xlsx.V(r[i], bgS));
			// The old and new quantities are parsed back from the strings KlNum produced.
			double q = KlD(r[nK + 1]), t = KlD(r[nK + 2]);
			line.Add(TorvoLia.Xlsx.V(q, bgD)); line.Add(TorvoLia.Xlsx.V(t, bgD));
			line.Add(TorvoLia.Xlsx.Fm(Pv + er + "-" + C + er, t - q, bgD));
			// The cached value is NaN when the old quantity is about zero, while the formula tests
			// for an exact zero.
			line.Add(TorvoLia.Xlsx.Fm("IF(" + C + er + "=0,\"\"," + Mv + er + "/" + C + er + "*100)", Math.Abs(q) > 1e-12 ? (t - q) / q * 100 : double.NaN, bgD));
			sh.Add(line.ToArray());
		}
		return sh;
	}
	// 0-based column index → Excel column letters (0 = A, 26 = AA).
	private static string ColName(int i) { string s = ""; i++; for (; i > 0; i = (i - 1) / 26) { int r = (i - 1) % 26; s = (char)('A' + r) + s; } return s; }
	// ---------------- Architecture: stairs / roofs / rooms / openings ----------------

	static void RegKt() {
		Reg("THANG", "CẦU THANG", "THANG THANGCU", KtStairCmd);
		Reg("SCT", "SỬA CHI TIẾT LIÊN KẾT", "SCT", KtEditLinked);
		Reg("MAI", "MÁI DỐC", "MAI", KtRoofCmd);
		Reg("NOIMAI", "NỐI MÁI", "NOIMAI JOINROOF", KtRoofJoinCmd);
		Reg("CUAMAI", "CỬA MÁI", "CUAMAI DORMER", KtDormerCmd);
		Reg("PHONG", "NHÃN PHÒNG", "PHONG", KtRoomCmd);
		Reg("CNPH", "CẬP NHẬT NHÃN PHÒNG", "CNPH", KtRoomUpdate);
		Reg("LSAN", "LÁT SÀN", "LSAN", KtFloorCmd);
		Reg("BDT", "BẢNG DIỆN TÍCH PHÒNG", "BDT", KtRoomTable);
		Reg("BSAN", "BẢNG LÁT SÀN", "BSAN", KtFloorTable);
		Reg("TRAN", "MẶT BẰNG TRẦN", "TRAN", KtCeilCmd);
		Reg("DEN", "RẢI ĐÈN ÂM TRẦN", "DEN", KtLightsCmd);
		Reg("DEMTB", "ĐẾM THIẾT BỊ / BLOCK", "DEMTB", KtCountTable);
		Reg("TKNT", "THỐNG KÊ NỘI THẤT", "TKNT BTKNT", KtFurnSchedule);
		Reg("BHT", "BẢNG HOÀN THIỆN PHÒNG", "BHT", KtFinishTable);
		Reg("OPLEN", "LEN CHÂN TƯỜNG / ỐP TƯỜNG", "OPLEN", KtWallFinish);
	}
	/// <summary>
	/// Asks once for the finish settings, then repeatedly picks rooms, stores the settings on each
	/// boundary and reports its length or area until the prompt is ended with Enter.
	/// </summary>
	static System.Collections.Generic.IEnumerable<Ask> KtWallFinish(ScriptCtx c) {
		var v = SimpleForm.Ask("Len chân tường / Ốp tường (OPLEN)", "oplen",
			new[] { SimpleForm.Field.Pick("kind", "Hạng mục", 0, new[] { "Len chân tường (tính mét dài)", "Ốp tường (tính m²)" }),
				SimpleForm.Field.Text("material", "Vật liệu (ghi vào bảng)", "GACH 300x600"), SimpleForm.Field.Num("height", "Chiều cao len / ốp (mm)", 2400),
				SimpleForm.Field.Num("dh", "Cao cửa đi khi cửa chưa có thông số (mm)", 2200), SimpleForm.Field.Num("sill", "Cao bệ cửa sổ khi chưa có thông số (mm)", 900), SimpleForm.Field.Num("wh", "Cao cửa sổ khi chưa có thông số (mm)", 1400) },
			"Trừ ô cửa nằm trên biên phòng; cửa lấy chiều cao từ dữ liệu khối lượng của cửa nếu có.",
			"Chọn phòng");
		// A null form result means the dialog was cancelled.
		if (v == null) yield break;
		bool tile = v.I("kind") == 1;
		double h = v.N("height", 2400);
		// The negated test also rejects NaN.
		if (!(h > 0)) { c.Note("Chiều cao len / ốp phải > 0."); yield break; }
		string app = tile ? "KT_WALLTILE" : "KT_SKIRT";
		string mat = v.S("material").Trim();
		double dh = v.N("dh", 2200), sill = v.N("sill", 900), wh = v.N("wh", 1400);
		while (true) {
			ACadSharp.Entities.Entity pick = null; bool any = false;
			// Every prompt from KtPickRoom is passed up; the callback sets any even when it
			// receives null.
			foreach (var a in KtPickRoom(c, "LEN / ỐP TƯỜNG", (e, px, py) => { pick = e; any = true; })) yield return a;
			// any stays false only when Enter ended the prompt; a null pick means nothing usable
			// was found, so the loop asks again.
			if (!any) break;
			if (pick == null) continue;
			if (KtEdit.Loops(pick).Count == 0) { c.Note("Biên phòng không đọc được đường bao."); continue; }
			// The settings are written onto the boundary entity through c.Ed.EditProps under a
			// labelled action.
			c.Ed.EditProps(new[] { pick }, x => Kx.Set(x, app, mat, h, dh, sill, wh), tile ? "Ốp tường" : "Len chân tường");
			double[] r = KtTables.WallFin(c.Doc, pick, h, dh, sill, wh);
			// WallFin returns length in metres at [0], area in m² at [1] and the count of deducted
			// openings at [2].
			c.Note((tile ? "Ốp tường: " + r[1].ToString("0.00", KCI) + " m²" : "Len chân tường: " + r[0].ToString("0.00", KCI) + " m") + ", đã trừ " + ((int)r[2]) + " ô cửa. BHT để lập bảng.");
		}
	}
	// Pick a room boundary: a click inside the room traces it, B picks an existing closed polyline / REGION,
	// V draws one by hand (a new one goes on layer KT-BIEN-PHONG). got(null, …) = nothing usable;
	// got is not called when the prompt is ended with Enter.
	static System.Collections.Generic.IEnumerable<Ask> KtPickRoom(ScriptCtx c, string msg, System.Action<ACadSharp.Entities.Entity, double, double> got) {
		yield return c.Point(msg + ": bấm vào GIỮA phòng [B = chọn biên có sẵn / V = vẽ biên] (Enter = xong)", null, "B V");
		// Enter ends the pick without calling got, which is how the caller's loop stops.
		if (c.R.None) yield break;
		if (c.R.Is("V")) {
			var pls = new System.Collections.Generic.List<ACadSharp.Entities.LwPolyline>(); var nw = new System.Collections.Generic.List<bool>();
			foreach (var a in BoundaryInput(c, pls, nw, false)) yield return a;
			if (pls.Count == 0) { got(null, 0, 0); yield break; }
			// Only the first boundary is used; a newly drawn one is moved to its layer and added
			// to the drawing.
			var b = pls[0]; if (nw[0]) { b.Layer = KtWalls.EnsureLayer(c.Doc, "KT-BIEN-PHONG"); c.Ed.AddEntities(new System.Collections.Generic.List<ACadSharp.Entities.Entity> { b }, "Biên vẽ tay"); }
			double ax = 0, cy = 0, ar = 0; int n = b.Vertices.Count;
			// Shoelace centroid using vertex locations only: ax is twice the signed area. For the
			// square (0,0),(2,0),(2,2),(0,2), ax=8 and cy=ar=24, so the point is (1,1).
			for (int i = 0; i < n; i++) { var p = b.Vertices[i].Location; var q = b.Vertices[(i + 1) % n].Location; double cr = p.X * q.Y - q.X * p.Y; ax += cr; cy += (p.X + q.X) * cr; ar += (p.Y + q.Y) * cr; }
			// A zero-area outline gives no usable centroid and is reported as null.
			if (Math.Abs(ax) < 1e-9) got(null, 0, 0); else got(b, cy / (3 * ax), ar / (3 * ax));
			yield break;
		}
		if (c.R.Is("B")) {
			// The validator returns null to accept a closed polyline or a REGION, and otherwise
			// returns the message to show.
			yield return c.Pick("chọn polyline kín / REGION biên phòng", e => e is ACadSharp.Entities.LwPolyline whole && whole.IsClosed || e is ACadSharp.Entities.Region ? null : "cần polyline kín hoặc REGION");
			// The pick point is passed as the room position.
			if (c.R.None || c.R.Ent == null) got(null, 0, 0); else got(c.R.Ent, c.R.X, c.R.Y);
			yield break;
		}
		// A plain click traces the room around the clicked point; on failure err is shown and got
		// receives null with the click coordinates.
		double x = c.R.X, y = c.R.Y;
		var pl = KtRoomBound(c, x, y, out var err);
		if (pl == null) c.Note(msg + ": " + err);
		got(pl, x, y);
	}
}
