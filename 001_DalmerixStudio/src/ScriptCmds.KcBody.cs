/*
 * Implements interactive placement commands for concrete members: columns, wall, lintel and canopy
 * strips, slabs, stairs and tanks. Each command is an iterator of Ask prompts that first picks a
 * member definition through KcPick, then loops, yielding a prompt and reading the answer from c.R
 * after each yield, until Enter ends the loop. Members are inserted as block references whose
 * blocks are defined inside Ctx.BodyMode(true); strips and slab panels get one block per rounded
 * length or size. Axis lines (LINEs on layers containing TRUC) drive batch placement: columns at
 * pairwise crossings and slabs in grid cells, skipping centres that already hold a matching insert
 * within 1 unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using Ins = ACadSharp.Entities.Insert;
using Ln = ACadSharp.Entities.Line;

namespace Dalmerix.Studio;

/// <summary>
/// Block mục G — kết cấu BÊ TÔNG: cột, vách, lanh tô, ô văng, sàn, thang bộ, bể.
/// </summary>
public static partial class ScriptCmds
{
	/// <summary>
	/// Parses "x,y" text with invariant culture, so "12.5,3e2" gives 12.5 and 300; fields after the
	/// second are ignored, and false is returned for fewer than two fields or a failed parse.
	/// </summary>
	static bool Pt(string t, out double x, out double y)
	{
		// Both out values must be assigned before the early false return when the split yields
		// fewer than two parts.
		x = y = 0;
		var q = t.Split(',');
		return q.Length >= 2 && double.TryParse(q[0], System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out x)
		                    && double.TryParse(q[1], System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out y);
	}

	// ---------------------------------------------------------------- Define
	static void RegKcBody()
	{
		// A null preset makes each command ask the user to choose the member definition;
		// KcBodyPlace passes a preset instead.
		Reg("DCOT", "ĐẶT CỘT", "DCOT",
			c => KcCol(c, null));
		Reg("DVACH", "ĐẶT VÁCH", "DVACH",
			c => KcStrip(c, "vach", null));
		Reg("DLT", "ĐẶT LANH TÔ", "DLT",
			c => KcStrip(c, "lanhto", null));
		Reg("DOVA", "ĐẶT Ô VĂNG", "DOVA",
			c => KcStrip(c, "ovang", null));
		Reg("DSAN", "ĐẶT SÀN", "DSAN",
			c => KcSlab(c, null));
		Reg("SANTD", "VẼ SÀN TỰ ĐỘNG", "SANTD", KcSlabAuto);
		Reg("DTB", "ĐẶT THANG BỘ", "DTB",
			c => KcStairPlace(c, "thang", null));
		Reg("DBE", "ĐẶT BỂ", "DBE",
			c => KcStairPlace(c, "be", null));
	}

	/// <summary>Đặt cấu kiện tùy loại — dùng cho "Đặt CK" và "Đặt lại".</summary>
	static IEnumerable<Ask> KcBodyPlace(ScriptCtx c, Mong it)
	{
		// Returns null for a missing item or an unmatched type, so callers must check before
		// iterating.
		if (it == null) return null;
		if (it.Type == "cot") return KcCol(c, it);
		if (it.Type == "san") return KcSlab(c, it);
		if (it.Type == "thang" || it.Type == "be") return KcStairPlace(c, it.Type, it);
		if (Defs.IsLinear(it.Type)) return KcStrip(c, it.Type, it); // vách/lanh tô/ô văng
		return null;
	}

	static IEnumerable<Ask> KcPick(ScriptCtx c, Project prj, string type,
		string what, Mong pre, Action<Mong> got)
	{
		return KcChoose(c, prj, i => i.Type == type, type, what, pre, got);
	}

	// ================================================================= COT
	static IEnumerable<Ask> KcCol(ScriptCtx c, Mong pre)
	{
		var prj = KcCad.Open(c.Ed);
		Mong it = null;
		// KcPick yields its own prompts and reports the choice through the callback, so it stays
		// null when the user cancels.
		foreach (var d in KcPick(c, prj, "cot", "cột", pre, m => it = m)) yield return d;
		if (it == null) yield break;
		BlockRecord blk;
		// The column block is defined once per command with a zero length and reused for every
		// insert.
		using (Ctx.BodyMode(true))
			blk = KcCad.DefineBlock(c.Ed, Acad.BlockName(it), Views.Footprint(it, 0));

		var ghost = BlockGhost(c, blk);
		double rot = 0;
		int placed = 0;
		while (true)
		{
			var g = c.Point("tâm cột " + it.Name + " [X = xoay 90°, góc " +
					Math.Round(rot * 180 / Math.PI) + "° / G = mọi giao trục] (Enter = xong)",
				null, "X G");
			// Each prompt captures the current rotation, so its ghost transform keeps that angle
			// after rot changes.
			double r0 = rot;
			g.Ghost = ghost;
			g.GhostXf = (x, y) => new Xf2 { Cos = Math.Cos(r0), Sin = Math.Sin(r0), Ang = r0, K = 1, Dx = x, Dy = y };
			yield return g;
			if (c.R.None) break;
			// X steps the rotation by 90° modulo 2π: 0, 90, 180, 270, then back to 0.
			if (c.R.Is("X")) { rot = (rot + Math.PI / 2) % (Math.PI * 2); continue; }
			if (c.R.Is("G"))
			{
				// Đặt hàng loạt tại giao điểm mọi cặp đường trục (lớp …TRUC) được
				// chọn. Giao nằm ngoài đoạn bỏ qua; giao đã có cột cùng block
				// cũng bỏ qua.
				yield return c.Select("chọn các đường trục (lớp …TRUC) rồi Enter");
				var seg = AxisSegs(c.R.Sel);
				if (seg.Count < 2) { c.Note("Cần ít nhất 2 đường trục (LINE trên lớp có chữ TRUC)."); continue; }
				// Existing inserts of this same block are collected so a rerun does not stack
				// columns.
				var inc = c.Doc.Entities.OfType<Ins>().Where(i => i.Block == blk)
					.Select(i => new XY(i.InsertPoint.X, i.InsertPoint.Y)).ToList();
				var pts = new List<XY>();
				// Each unordered pair is tested once: three horizontal and three vertical axes
				// give 15 pairs, of which the nine crossing pairs yield points.
				for (int a = 0; a < seg.Count; a++)
					for (int b = a + 1; b < seg.Count; b++)
					{
						if (!Cross(seg[a], seg[b], out var p)) continue;
						// Points within 1 unit are merged, so three axes meeting at one spot give
						// a single column.
						if (pts.Any(q => D(q.X, q.Y, p.X, p.Y) < 1)) continue;
						if (inc.Any(q => D(q.X, q.Y, p.X, p.Y) < 1)) continue;
						pts.Add(p);
					}
				if (pts.Count > 0)
					c.Ed.AddEntities(pts.Select(p => (ACadSharp.Entities.Entity)KcCad.NewInsert(
						c.Doc, blk, p.X, p.Y, rot)).ToList(), "Đặt cột " + it.Name);
				placed += pts.Count;
				c.Note("Đã đặt " + pts.Count + " cột tại giao trục (bỏ qua chỗ đã có cột)");
				continue;
			}
			c.Ed.AddEntities(new List<ACadSharp.Entities.Entity>
				{ KcCad.NewInsert(c.Doc, blk, c.R.X, c.R.Y, rot) }, "Đặt cột " + it.Name);
			placed++;
		}
		c.Note("Đã đặt " + placed + " cột " + it.Name + ". Số lượng cột tự đếm theo bản vẽ.");
	}

	// ----------------------------------------------------------------- TRỤC
	// Các LINE được chọn nằm trên lớp có chữ TRUC; đoạn ngắn ≤ 1 bỏ qua.
	static List<XY[]> AxisSegs(IEnumerable<ACadSharp.Entities.Entity> sel)
	{
		var res = new List<XY[]>();
		if (sel == null) return res;
		// The layer test is a case-insensitive substring match, and lines no longer than 1 unit
		// are dropped.
		foreach (var l in sel.OfType<Ln>())
			if (l.Layer != null && l.Layer.Name.ToUpperInvariant().IndexOf("TRUC", StringComparison.Ordinal) >= 0
				&& D(l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y) > 1)
				res.Add(new[] { new XY(l.StartPoint.X, l.StartPoint.Y), new XY(l.EndPoint.X, l.EndPoint.Y) });
		return res;
	}

	/// <summary>Giao hai đoạn (tham số trong [0,1]); false nếu song song.</summary>
	static bool Cross(XY[] a, XY[] b, out XY p)
	{
		p = new XY(0, 0);
		double x1 = a[0].X, y1 = a[0].Y, x2 = a[1].X, y2 = a[1].Y;
		double x3 = b[0].X, y3 = b[0].Y, x4 = b[1].X, y4 = b[1].Y;
		// den is the cross product of the two directions; near zero means parallel or collinear,
		// and both are rejected.
		double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
		if (Math.Abs(den) < 1e-9) return false;
		double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
		double u = -((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / den;
		// t and u are positions along a and b; the small tolerance keeps touching endpoints.
		// Example: a (0,0)–(10,0), b (5,−5)–(5,5): den = 100, t = 0.5, u = 0.5, p = (5,0).
		if (t < -1e-6 || t > 1.000001 || u < -1e-6 || u > 1.000001) return false;
		p = new XY(x1 + t * (x2 - x1), y1 + t * (y2 - y1));
		return true;
	}

	// ================================================================ LineStrip
	// Vách/lanh tô/ô văng: bấm điểm đầu và điểm cuối; đoạn < 100 bỏ qua. Mỗi
	// chiều dài một block riêng, chèn tại trung điểm đoạn.
	static IEnumerable<Ask> KcStrip(ScriptCtx c, string type, Mong pre)
	{
		var prj = KcCad.Open(c.Ed);
		Mong it = null;
		string lb = Defs.Label[type].ToLower();
		foreach (var d in KcPick(c, prj, type, lb, pre, m => it = m)) yield return d;
		if (it == null) yield break;

		string p1s = type == "lanhto" ? "mép ô cửa thứ nhất"
		            : type == "ovang" ? "điểm đầu ô văng (dọc mép tường, vươn ra bên phải hướng bấm)"
		            : "điểm đầu vách (tim)";
		string p2s = type == "lanhto" ? "mép ô cửa thứ hai" : "điểm cuối";
		int placed = 0;
		while (true)
		{
			yield return c.Point(p1s + " — " + lb + " " + it.Name + " (Enter = xong)");
			if (c.R.None) break;
			var p = c.R.P;
			yield return c.Point(p2s, p);
			if (c.R.None) break;
			var q = c.R.P;
			// Length is rounded before the minimum check and block naming, so 99.6 becomes 100 and
			// is accepted, and equal rounded lengths share a block.
			double len = Math.Round(D(p.X, p.Y, q.X, q.Y));
			if (len < 100) { c.Note("Đoạn quá ngắn."); continue; }
			// The raw direction from p to q is passed to KcMembers.ReadableRot, and its result
			// becomes the insert rotation.
			double rot = KcMembers.ReadableRot(it, Math.Atan2(q.Y - p.Y, q.X - p.X));
			BlockRecord sb;
			using (Ctx.BodyMode(true))
			{
				sb = KcCad.DefineBlock(c.Ed, Acad.StripBlockName(it, len), Views.Footprint(it, len));
				c.Ed.AddEntities(new List<ACadSharp.Entities.Entity>
					{ KcCad.NewInsert(c.Doc, sb, (p.X + q.X) / 2, (p.Y + q.Y) / 2, rot) },
					Defs.Label[type] + " " + it.Name);
			}
			placed++;
			c.Note(Defs.Label[type] + " " + it.Name + " thứ " + placed + ": L = " + F(len) + " mm");
		}
		if (placed > 0) c.Note("Đã đặt " + placed + " " + lb + " " + it.Name +
		                       ". Khối lượng, chi tiết lấy theo chiều dài trên bản vẽ.");
	}

	// ================================================================== Sàn
	// Sàn công xôn: bấm hai đầu trục gối, sàn vươn ra bên phải hướng bấm một
	// đoạn Lx. Sàn thường: bấm hai góc đối diện, hoặc G = đặt vào mọi ô lưới
	// trục được chọn.
	static IEnumerable<Ask> KcSlab(ScriptCtx c, Mong pre)
	{
		var prj = KcCad.Open(c.Ed);
		Mong it = null;
		foreach (var d in KcPick(c, prj, "san", "sàn", pre, m => it = m)) yield return d;
		if (it == null) yield break;
		int placed = 0;
		// Type 2 is the cantilever case: the picked line is the support axis, and the slab depth
		// Lx comes from the definition.
		if (it.P["kieu"] == 2) // công xôn: góc đầu neo theo TRỤC GỐI
		{
			while (true)
			{
				yield return c.Point("điểm đầu trục gối sàn công xôn " + it.Name +
					" (sàn vươn ra bên phải hướng bấm, Enter = xong)");
				if (c.R.None) break;
				var p = c.R.P;
				double lx0 = it.P["Lx"];
				var h = c.Point("điểm cuối trục gối", p);
				h.Rubber = (x, y) => {
					double ax = x - p.X, ay = y - p.Y;
					double al = Math.Sqrt(ax * ax + ay * ay);
					if (al < 1) return new List<Seg>();
					// (ay, −ax)/al turns the drag direction 90° clockwise, to the right of it.
					// Example: p = (0,0), cursor (1000,0), Lx = 1500 gives n = (0,−1500),
					// previewing the rectangle down to y = −1500.
					double nx = ay / al * lx0, ny = -ax / al * lx0;
					return RectSegs(new[] { p, new XY(x, y), new XY(x + nx, y + ny), new XY(p.X + nx, p.Y + ny) });
				};
				yield return h;
				if (c.R.None) break;
				var q = c.R.P;
				double len = Math.Round(D(p.X, p.Y, q.X, q.Y));
				if (len < 300) { c.Note("Đoạn quá ngắn."); continue; }
				// The cell is centred on the midpoint of the support line, sized Lx by the support
				// length, and rotated to the line's angle.
				placed += PlacePanels(c, it, new List<double[]> { new[] {
					(p.X + q.X) / 2, (p.Y + q.Y) / 2, it.P["Lx"], len,
					Math.Atan2(q.Y - p.Y, q.X - p.X) } });
			}
			c.Note("Đã đặt " + placed + " sàn công xôn " + it.Name + ".");
			yield break;
		}
		while (true)
		{
			yield return c.Point("góc thứ nhất ô sàn " + it.Name +
				" (giao trục) [G = mọi ô lưới trục] (Enter = xong)", null, "G");
			if (c.R.None) break;
			if (c.R.Is("G"))
			{
				// Mọi ô lưới trục được chọn; bỏ qua ô đã có sàn cùng loại
				// (chạy lại vô hại).
				yield return c.Select("chọn các đường trục (lớp …TRUC) bao các ô sàn rồi Enter");
				string gmsg;
				// gmsg is either the failure text or a suffix appended to the success note.
				var cells = GridCells(AxisSegs(c.R.Sel), out gmsg);
				if (cells.Count == 0) { c.Note(gmsg); continue; }
				int n = PlacePanels(c, it, cells);
				placed += n;
				c.Note("Đã đặt " + n + "/" + cells.Count + " ô (bỏ qua ô đã có sàn " + it.Name + ")" + gmsg);
				continue;
			}
			var p1 = c.R.P;
			var h = c.Point("góc đối diện", p1);
			h.Rubber = (x, y) => RectSegs(new[] { p1, new XY(x, p1.Y), new XY(x, y), new XY(p1.X, y) });
			yield return h;
			if (c.R.None) break;
			var p2 = c.R.P;
			// Ordinary slabs are axis-aligned with rotation 0; sizes under 300 are dropped
			// silently by PlacePanels.
			placed += PlacePanels(c, it, new List<double[]> { new[] {
				(p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2,
				Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y), 0.0 } });
		}
		c.Note("Đã đặt " + placed + " ô sàn " + it.Name +
		       ". Khối lượng tính theo nhịp từng ô; chi tiết vẽ theo nhịp gặp nhiều nhất.");
	}

	/// <summary>Đoạn trục → các ô lưới: [cx,cy,w,h,rot]. Hai phương lưới lấy
	/// từ góc các đoạn (lệch 90°); tim ô ở giữa hai trục kề nhau; ô &lt; 500
	/// trên một phương bỏ qua.</summary>
	static List<double[]> GridCells(List<XY[]> segs, out string msg)
	{
		msg = "";
		var cells = new List<double[]>();
		// Fewer than four segments cannot give two axes in each direction.
		if (segs.Count < 4) { msg = "Cần ít nhất 2 trục mỗi phương."; return cells; }
		// Ang folds a direction into [0, π) so reversed lines compare equal; Am is the angular
		// distance modulo π, at most π/2.
		double Ang(XY[] s) { double z = Math.Atan2(s[1].Y - s[0].Y, s[1].X - s[0].X) % Math.PI; return z < 0 ? z + Math.PI : z; }
		double Am(double x, double y) { double z = Math.Abs(x - y) % Math.PI; return Math.Min(z, Math.PI - z); }
		double u = segs.Select(Ang).OrderBy(v => Math.Min(v, Math.PI - v)).First();
		// u is the segment angle nearest horizontal, mapped into (−π/2, π/2], so 179° becomes −1°.
		if (u > Math.PI / 2) u -= Math.PI;
		// (cu, su) is the unit vector along u, and (cv, sv) is perpendicular to it. Lines along u
		// are located by projection on v, lines across by projection on u, and lines off both
		// directions by more than 1° are ignored.
		double cu = Math.Cos(u), su = Math.Sin(u), cv = -su, sv = cu;
		const double tol = Math.PI / 180; // 1°
		var us = new List<double>(); var vs = new List<double>();
		foreach (var s in segs)
		{
			double a = Ang(s);
			if (Am(a, u) < tol) vs.Add(Math.Round(s[0].X * cv + s[0].Y * sv, 1));
			else if (Am(a, u + Math.PI / 2) < tol) us.Add(Math.Round(s[0].X * cu + s[0].Y * su, 1));
		}
		// Offsets rounded to 0.1 let Distinct merge duplicate axes before sorting.
		us = us.Distinct().OrderBy(v => v).ToList();
		vs = vs.Distinct().OrderBy(v => v).ToList();
		for (int i = 0; i + 1 < us.Count; i++)
			for (int j = 0; j + 1 < vs.Count; j++)
			{
				// Example with u = 0: axes x = 0, 4000, 8000 and y = 0, 5000 give two 4000×5000
				// cells centred at (2000,2500) and (6000,2500); spacings under 500 are skipped.
				double w = us[i + 1] - us[i], h = vs[j + 1] - vs[j];
				if (w < 500 || h < 500) continue;
				double a0 = (us[i] + us[i + 1]) / 2, b0 = (vs[j] + vs[j + 1]) / 2;
				// The centre goes back to world coordinates as a0 along u plus b0 along v.
				cells.Add(new[] { a0 * cu + b0 * cv, a0 * su + b0 * sv, w, h, u });
			}
		if (cells.Count == 0) msg = "Không có ô lưới nào (cần ≥ 2 trục mỗi phương, hai phương vuông góc).";
		else if (Math.Abs(u) > tol) msg = ", lưới xoay " + Math.Round(u * 180 / Math.PI, 1) + "°";
		return cells;
	}

	/// <summary>Đặt sàn tại tim mỗi ô [cx,cy,w,h,rot]; bỏ ô &lt; 300×300 và chỗ
	/// đã có sàn cùng loại (tim lệch &lt; 1). Trả số sàn đặt.</summary>
	static int PlacePanels(ScriptCtx c, Mong it, List<double[]> cells)
	{
		// Existing inserts whose block name starts with this prefix count as this slab type,
		// whatever their size.
		string pre = ("DALMERIX_" + Acad.SafeName(it.Name) + "_P").ToUpperInvariant();
		var inc = c.Doc.Entities.OfType<Ins>()
			.Where(i => i.Block != null && i.Block.Name.ToUpperInvariant().StartsWith(pre, StringComparison.Ordinal))
			.Select(i => new XY(i.InsertPoint.X, i.InsertPoint.Y)).ToList();
		// The cache defines each distinct panel size only once per call.
		var cache = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);
		var ents = new List<ACadSharp.Entities.Entity>();
		using (Ctx.BodyMode(true))
			foreach (var cl in cells)
			{
				double ww = Math.Round(cl[2]), hh = Math.Round(cl[3]);
				if (ww < 300 || hh < 300) continue; // < 300×300 mm: lắt nhắt — bỏ
				if (inc.Any(q => D(q.X, q.Y, cl[0], cl[1]) < 1)) continue; // tim này đã có sàn
				string name = Acad.PanelBlockName(it, ww, hh);
				if (!cache.TryGetValue(name, out var br))
					cache[name] = br = KcCad.DefineBlock(c.Ed, name,
						Views.Footprint(Acad.WithPanel(it, ww, hh), 0));
				ents.Add(KcCad.NewInsert(c.Doc, br, cl[0], cl[1], cl[4]));
				// Recording the new centre also skips duplicate cells within the same batch.
				inc.Add(new XY(cl[0], cl[1]));
			}
		// The whole batch goes to the editor in a single AddEntities call.
		if (ents.Count > 0) c.Ed.AddEntities(ents, "Đặt sàn " + it.Name);
		return ents.Count;
	}
}
