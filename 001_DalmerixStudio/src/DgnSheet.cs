using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>Dựng bản vẽ MicroStation V7 (DGN) trực tiếp vào DwfSheet để
/// Pane xem/in như mọi định dạng khác: đoạn, đa tuyến, shape, chuỗi/hình
/// phức, elip, cung, chữ, B-spline, cell header và cell đặt, màu 8 bit qua
/// bảng màu (mặc định hoặc bảng màu của bản vẽ). Tệp V8 (OLE) trả lỗi "V8".</summary>
public static class DgnSheet
{
	/// <summary>
	/// Keys compare without regard to case, so two spellings of the same path share one entry.
	/// </summary>
	static readonly Dictionary<string, Entry> cache
		= new(StringComparer.OrdinalIgnoreCase);
	sealed class Entry
	{
		public DateTime Stamp;
		public DwfSheet Sheet;
	}
	/// <summary>Cache theo đường dẫn trong phiên + dấu ngày sửa: gọi lại không
	/// dựng lại cả tệp từng lượt.</summary>
	public static DwfSheet Get(string file)
	{
		if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
		// The stamp is read before loading, so a file rewritten during the load is stored under
		// the older stamp and gets rebuilt on the next call.
		DateTime stamp = File.GetLastWriteTimeUtc(file);
		lock (cache)
			if (cache.TryGetValue(file, out var e) && e.Stamp == stamp) return e.Sheet;
		DwfSheet sh;
		try { sh = Load(file); }
		catch (Exception ex) { sh = new DwfSheet { Error = ex.Message }; }
		lock (cache) cache[file] = new Entry { Stamp = stamp, Sheet = sh };
		return sh;
	}
	/// <summary>
	/// These four bytes are the start of an OLE compound file signature, which is how the V8
	/// container begins.
	/// </summary>
	public static bool IsV8(byte[] b)
		=> b != null && b.Length >= 8
			&& b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0;
	public static DwfSheet Load(string file)
	{
		byte[] b = File.ReadAllBytes(file);
		DwfSheet s = new() { Sheet = "Default" };
		if (IsV8(b))
		{
			s.Error = "V8";
			return s;
		}
		// A V7 file has to hold at least 1536 bytes. It must also start with an element of type 9
		// at level 8, with the deleted bit masked off.
		if (b.Length < 1536 || (b[1] & 0x7f) != 9 || (b[0] & 0x3f) != 8)
		{
			s.Error = "không phải tệp DGN V7";
			return s;
		}
		new Reader(b, s).Run();
		s.Finish();
		return s;
	}
	sealed class Cell
	{
		public readonly List<DwfSheet.Poly> Polys = new();
		public readonly List<DwfSheet.Txt> Texts = new();
		public readonly List<Inst> Insts = new();
		public double Ox, Oy;
	}
	sealed class Inst
	{
		public string Name;
		/// <summary>
		/// The mapping is x' = A*x + B*y + E and y' = C*x + D*y + F.
		/// </summary>
		public double A, B, C, D, E, F; // ma trận affine + dời
	}
	/// <summary>Bảng màu mặc định: 0..15 là 16 màu cố định, rồi 8 sắc lặp
	/// lại với độ sáng từ 240 giảm 15 sau mỗi 16 chỉ số (tối thiểu 15);
	/// 255 là đen.</summary>
	static SKColor[] DefaultPalette()
	{
		var p = new SKColor[256];
		byte[][] basic =
		{
			new byte[]{255,255,255},new byte[]{0,0,255},    new byte[]{0,255,0},  new byte[]{255,0,0},
			new byte[]{255,255,0},  new byte[]{255,0,255},  new byte[]{255,127,0},new byte[]{0,255,255},
			new byte[]{64,64,64},   new byte[]{192,192,192},new byte[]{254,0,96}, new byte[]{160,224,0},
			new byte[]{0,254,160},  new byte[]{128,0,160},  new byte[]{176,176,176},new byte[]{0,240,240},
		};
		for (int i = 0; i < 16; i++)
			p[i] = new SKColor(basic[i][0], basic[i][1], basic[i][2]);
		for (int i = 16; i < 255; i++)
		{
			// Hue cycles every 8 indices and brightness drops every 16. For example, i = 40 gives
			// bi = 0 and hi = 240 - 15*1 = 225, a grey of 225.
			int bi = (i - 16) % 8;
			byte hi = (byte)Math.Max(15, 240 - 15 * ((i - 16) / 16));
			byte lo = (byte)(hi / 2);
			p[i] = bi switch
			{
				0 => new SKColor(hi, hi, hi),
				1 => new SKColor(0, 0, hi),
				2 => new SKColor(0, hi, 0),
				3 => new SKColor(hi, 0, 0),
				4 => new SKColor(hi, hi, 0),
				5 => new SKColor(hi, 0, hi),
				6 => new SKColor(hi, lo, 0),
				_ => new SKColor(0, hi, hi),
			};
		}
		p[255] = new SKColor(0, 0, 0);
		return p;
	}
	sealed class Reader
	{
		readonly byte[] b;
		readonly DwfSheet s;
		/// <summary>
		/// This reads a little-endian 16-bit word.
		/// </summary>
		int U16(int o) => b[o] | b[o + 1] << 8;
		/// <summary>
		/// This reads a 32-bit value whose high word is stored first and each word little-endian.
		/// It is used for coordinates, angles and knots.
		/// </summary>
		int I32(int o) => b[o + 2] | b[o + 3] << 8 | b[o] << 16 | b[o + 1] << 24;
		/// <summary>
		/// This reads a plain little-endian int32 in host order. It is used only for cell origins.
		/// </summary>
		int L32(int o) => BitConverter.ToInt32(b, o);
		/// <summary>Số thực VAX D-float ở o, đổi sang double IEEE.</summary>
		double Vax(int o)
		{
			// Each 16-bit half is little-endian and the high half comes first, so the bytes are
			// swapped back into one 32-bit word.
			uint hi = (uint)(b[o] << 16 | b[o + 1] << 24 | b[o + 2] | b[o + 3] << 8);
			uint lo = (uint)(b[o + 4] << 16 | b[o + 5] << 24 | b[o + 6] | b[o + 7] << 8);
			uint sign = hi & 0x80000000u;
			uint exp = hi >> 23 & 0xff;
			// VAX bias is 128 with the hidden bit at 0.1, so it acts like 129 against IEEE's 1.x
			// form. VAX exp 129, meaning 1.0, becomes 1023. Zero stays zero.
			if (exp != 0) exp = exp - 129 + 1023;
			uint low = lo & 7;
			lo >>= 3;
			lo = (lo & 0x1fffffff) | (hi << 29);
			// The three mantissa bits lost by the shift are folded into a sticky low bit.
			if (low != 0) lo |= 1;
			hi >>= 3;
			hi &= 0xfffff;
			hi |= (exp << 20) | sign;
			long bits = (long)hi << 32 | lo;
			return BitConverter.Int64BitsToDouble(bits);
		}
		double scale = 1;
		double gox, goy;
		bool gotTcb;
		/// <summary>Đang giải cell (type 34 tới hết phần thân): X/Y thành tọa
		/// độ cục bộ trừ gốc cell thay cho gốc toàn cục.</summary>
		bool InDef => cur != root;
		/// <summary>
		/// Raw units times scale give master units, then the global origin or the open cell's
		/// origin is subtracted.
		/// </summary>
		double X(double u) => u * scale - (InDef ? cur.Ox : gox);
		double Y(double u) => u * scale - (InDef ? cur.Oy : goy);
		int dim = 2;
		readonly Dictionary<string, Cell> defs = new(StringComparer.OrdinalIgnoreCase);
		readonly Cell root = new();
		Cell cur;
		int defEnd = -1;
		readonly SortedDictionary<int, int> skipped = new();
		/// <summary>Bảng màu bản vẽ; mặc định cho tới khi gặp bảng màu
		/// (type 5).</summary>
		readonly SKColor[] pal = DefaultPalette();
		public Reader(byte[] b, DwfSheet s)
		{
			this.b = b;
			this.s = s;
			cur = root;
		}
		public void Run()
		{
			int o = 0;
			while (o + 4 <= b.Length)
			{
				// 0xFFFF in the first word is the end-of-design marker.
				if (b[o] == 0xff && b[o + 1] == 0xff) break;
				// The word count at o+2 excludes the first two header words. For example, 10 gives
				// (10+2)*2 = 24 bytes.
				int len = (U16(o + 2) + 2) * 2;
				if (o + len > b.Length)
				{
					s.Partial = true;
					break;
				}
				int type = b[o + 1] & 0x7f;
				bool deleted = (b[o + 1] & 0x80) != 0;
				// Both checks happen before the current element is handled. The element that
				// starts at defEnd or chainEnd therefore already lands outside the cell or chain.
				bool defEnded = defEnd >= 0 && o >= defEnd;
				bool chainBreak = chain != null && (o >= chainEnd || defEnded);
				// B-spline đang gom được đóng khi gặp phần tử khác loại
				// 21/26/28, kể cả phần tử đã xóa.
				if (bs != null && type is not (21 or 26 or 28) || chainBreak || defEnded)
					FlushBs();
				if (chainBreak) FlushChain();
				if (defEnded)
				{
					cur = root;
					defEnd = -1;
				}
				if (!deleted)
					try { Element(o, len, type); }
					catch (IndexOutOfRangeException) { s.Partial = true; }
					catch (ArgumentException) { s.Partial = true; }
				o += len;
			}
			FlushAll();
			// Đọc hết định nghĩa rồi mới bung các cell đặt ở mức gốc.
			cur = root;
			// Expansion appends to root.Polys, so the list of instances is copied first. Only
			// instances recorded at root level are expanded. Instances inside definitions are
			// reached through recursion.
			foreach (var it in root.Insts.ToList())
				Expand(it, new Inst { A = 1, D = 1 }, 0);
			s.Polys.AddRange(root.Polys);
			s.Texts.AddRange(root.Texts);
			if (skipped.Count > 0)
			{
				s.Partial = true;
				s.Stop = "bỏ qua loại " + string.Join(", ",
					skipped.Select(k => k.Key + " × " + k.Value));
			}
		}
		void FlushAll()
		{
			FlushChain();
			FlushBs();
		}
		/// <summary>Bung một cell đặt vào root theo phép biến đổi gộp với
		/// cấp ngoài; cell lồng được bung đệ quy tối đa 8 cấp.</summary>
		void Expand(Inst it, Inst outer, int depth)
		{
			// A missing definition name or a depth over 8 drops the instance silently. This also
			// stops self-referencing cells.
			if (depth > 8 || it.Name == null || !defs.TryGetValue(it.Name, out var d))
				return;
			// This is outer × it, so the instance transform is applied first and then the
			// enclosing one.
			var m = new Inst
			{
				A = outer.A * it.A + outer.B * it.C,
				B = outer.A * it.B + outer.B * it.D,
				C = outer.C * it.A + outer.D * it.C,
				D = outer.C * it.B + outer.D * it.D,
				E = outer.A * it.E + outer.B * it.F + outer.E,
				F = outer.C * it.E + outer.D * it.F + outer.F,
			};
			// |det|^½ + atan2: hệ số co giãn/góc chung cho chữ trong cell
			double cs = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
			double ra = Math.Atan2(m.C, m.A);
			foreach (var p in d.Polys)
			{
				var q = new double[p.P.Length];
				for (int k = 0; k + 1 < q.Length; k += 2)
				{
					q[k] = m.A * p.P[k] + m.B * p.P[k + 1] + m.E;
					q[k + 1] = m.C * p.P[k] + m.D * p.P[k + 1] + m.F;
				}
				root.Polys.Add(new() { P = q, Closed = p.Closed, Fill = p.Fill, C = p.C });
			}
			foreach (var t in d.Texts)
				root.Texts.Add(new DwfSheet.Txt
				{
					S = t.S,
					X = m.A * t.X + m.B * t.Y + m.E,
					Y = m.C * t.X + m.D * t.Y + m.F,
					H = t.H * cs,
					Rot = t.Rot + ra,
					C = t.C,
					W = t.W,
				});
			foreach (var c in d.Insts)
				Expand(c, m, depth + 1);
		}
		/// <summary>Màu tô đặc lấy từ dữ liệu thuộc tính (linkage id 65) của
		/// phần tử, nếu có.</summary>
		SKColor? FillOf(int o, int len)
		{
			// Attribute data starts after the element's own words, where the word count comes from
			// o+30. Each linkage is either a fixed 8 bytes or (first byte × 2 + 2) bytes when bit
			// 0x10 is set. Anything else ends the scan.
			int p = o + 32 + U16(o + 30) * 2, end = o + len;
			while (p + 4 <= end)
			{
				int i = b[p] == 0 && (b[p + 1] == 0 || b[p + 1] == 128)
					? 8 : (b[p + 1] & 0x10) != 0 ? b[p] * 2 + 2 : -1;
				if (i < 4 || p + i > end) break;
				if (i >= 9 && U16(p + 2) == 65
					&& (b[p] != 0 || (b[p + 1] != 0 && b[p + 1] != 128)))
					return pal[b[p + 8]];
				p += i;
			}
			return null;
		}
		/// <summary>Ghi đa tuyến (kín thì bỏ điểm cuối trùng điểm đầu), kèm
		/// vùng tô trước đường viền nếu có màu tô.</summary>
		void Emit(List<double> pts, bool closed, SKColor c, SKColor? fill)
		{
			if (pts == null || pts.Count < 4) return;
			// The closing duplicate is dropped because Closed already joins the last point to the
			// first.
			if (closed && pts.Count >= 6 && Math.Abs(pts[0] - pts[^2]) < 1e-9
				&& Math.Abs(pts[1] - pts[^1]) < 1e-9)
				pts.RemoveRange(pts.Count - 2, 2);
			var arr = pts.ToArray();
			// The fill is added before the outline so the outline draws on top. The outline gets
			// its own array copy.
			if (fill.HasValue && arr.Length >= 6)
				cur.Polys.Add(new DwfSheet.Poly
				{
					P = arr,
					Closed = true,
					Fill = true,
					C = fill.Value,
				});
			cur.Polys.Add(new DwfSheet.Poly
			{
				P = (double[])arr.Clone(),
				Closed = closed,
				C = c,
			});
		}
		/// <summary>Ghi thẳng, hoặc nối vào chuỗi phức đang mở (bỏ điểm đầu
		/// trùng điểm cuối của chuỗi).</summary>
		void Out(List<double> pts, bool closed, SKColor c, SKColor? fill)
		{
			if (chain == null)
			{
				Emit(pts, closed, c, fill);
				return;
			}
			int k = 0;
			// A child that starts where the chain ends skips its first point, so no zero-length
			// segment is added.
			if (chain.Count >= 2 && pts.Count >= 2
				&& Math.Abs(chain[^2] - pts[0]) < 1e-6
				&& Math.Abs(chain[^1] - pts[1]) < 1e-6)
				k = 2;
			for (int i = k; i < pts.Count; i++) chain.Add(pts[i]);
		}
		// Chuỗi phức (type 12) / hình phức (type 14): các phần tử con
		// ghép thành một đa tuyến/đa giác khi chuỗi kết thúc.
		List<double> chain;
		int chainEnd;
		bool chainClosed;
		SKColor chainCol;
		SKColor? chainFill;
		void FlushChain()
		{
			if (chain == null) return;
			var p = chain;
			chain = null;
			Emit(p, chainClosed, chainCol, chainFill);
		}
		/// <summary>Dựng B-spline đã gom (header 27 + cực 21, nút 26, trọng số
		/// 28) bằng SplineEval.SampleNurbs; thiếu nút thì dùng nút đều, đường
		/// kín lặp lại P cực đầu. Lỗi thì vẽ đa giác cực.</summary>
		Bs bs;
		void FlushBs()
		{
			if (bs == null)
			{
				return;
			}
			var bs1 = bs;
			bs = null;
			int n = bs1.Poles.Count, P = bs1.Order - 1;
			// With fewer than 2 poles, nothing is drawn.
			if (n < 2) return;
			double[] sampled = null;
			if (n > P && P >= 1)
			{
				try
				{
					var poles = bs1.Poles.ToList(); // chia cực cho trọng số
					var ws = bs1.Rational && bs1.W.Count == n
						? bs1.W.ToList() : null;
					if (ws != null)
						for (int i = 0; i < n; i++)
							if (Math.Abs(ws[i]) > 1e-12)
								poles[i] = new CSMath.XY(poles[i].X / ws[i], poles[i].Y / ws[i]);
					var knots = new List<double>();
					if (bs1.Closed)
					{
						for (int i = 0; i < P; i++)
							{ poles.Add(poles[i]); if (ws != null) ws.Add(ws[i]); }
						// A closed curve wraps its first P poles and uses uniform integer knots.
						for (int i = 0; i < poles.Count + P + 1; i++) knots.Add(i);
					}
					else
					{
						// An open curve needs n − P − 1 interior knots between clamped ends of P+1
						// zeros and ones. The stored knots are used only when their count matches
						// exactly. For example, n = 6 and P = 3 give 2 interior knots, 1/3 and
						// 2/3.
						int mid = n - P - 1;
						var interior = bs1.Knots.Count == mid ? bs1.Knots
							: Enumerable.Range(1, mid).Select(i => (double)i / (mid + 1)).ToList();
						for (int i = 0; i <= P; i++) knots.Add(0);
						knots.AddRange(interior);
						for (int i = 0; i <= P; i++) knots.Add(1);
					}
					sampled = SplineEval.SampleNurbs(P, knots, poles, ws, 24);
				}
				catch { sampled = null; }
			}
			var pts = sampled != null
				? sampled.ToList() : bs1.Poles.SelectMany(v => new[] { v.X, v.Y }).ToList();
			Out(pts, bs1.Closed, bs1.Col, null);
		}
		/// <summary>Đỉnh XY (int32) của phần tử, bỏ skipEnds đỉnh ở mỗi đầu;
		/// bản 3D bỏ qua Z.</summary>
		List<double> Verts(int o, int len, int skipEnds)
		{
			// The stride is 8 bytes in 2D and 12 bytes in 3D. Z is skipped by the stride.
			int cnt = U16(o + 36), st = dim * 4;
			var pts = new List<double>();
			for (int i = skipEnds; i < cnt - skipEnds; i++)
			{
				int p = o + 38 + i * st;
				if (p + 8 > o + len) break;
				pts.Add(X(I32(p)));
				pts.Add(Y(I32(p + 4)));
			}
			return pts;
		}
		/// <summary>Ma trận xoay [m0 m1; m2 m3]: góc (1/360000 độ) ở o2d khi
		/// 2D, hoặc quaternion ở o3d khi 3D.</summary>
		double[] Rot(int o2d, int o3d)
		{
			if (dim == 2)
			{
				// The angle is stored in units of 1/360000 degree. For example, 9000000 gives 25°.
				double a = I32(o2d) / 360000.0 * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
				return new[] { c, -s, s, c };
			}
			double q0 = I32(o3d) / 2147483647.0, q1 = I32(o3d + 4) / 2147483647.0;
			double q2 = I32(o3d + 8) / 2147483647.0, q3 = I32(o3d + 12) / 2147483647.0;
			double nn = q0 * q0 + q1 * q1 + q2 * q2 + q3 * q3;
			// A near-zero quaternion falls back to identity.
			if (nn < 1e-12) return new[] { 1.0, 0, 0, 1.0 };
			double iv = 1 / Math.Sqrt(nn);
			q0 *= iv; q1 *= iv; q2 *= iv; q3 *= iv;
			return new[] { 1 - 2 * (q2 * q2 + q3 * q3), 2 * (q1 * q2 + q0 * q3),
				2 * (q1 * q2 - q0 * q3), 1 - 2 * (q1 * q1 + q3 * q3) };
		}
		/// <summary>Lấy mẫu cung elip mỗi ≤5°, bán trục a/bb xoay theo m quanh
		/// tâm (cx, cy) đã qua X/Y.</summary>
		List<double> Arc(double cx, double cy, double a, double bb, double[] m,
			double startDeg, double sweepDeg)
		{
			// Segments are at most 5°, with a minimum of 2. For example, a 90° sweep gives 18
			// segments and 19 points. The 1e-9 keeps an exact 90 from rounding up to 19.
			int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweepDeg) / 5 - 1e-9));
			var pts = new List<double>((n + 1) * 2);
			for (int i = 0; i <= n; i++)
			{
				double t = (startDeg + sweepDeg * i / n) * Math.PI / 180;
				double ex = a * Math.Cos(t), ey = bb * Math.Sin(t);
				pts.Add(cx + m[0] * ex + m[1] * ey);
				pts.Add(cy + m[2] * ex + m[3] * ey);
			}
			return pts;
		}
		string Name(int o, int len)
		{
			int p = o + 164, end = Math.Min(o + len, o + 32 + U16(o + 30) * 2);
			var sb = new System.Text.StringBuilder();
			for (; p < end && b[p] != 0; p++) sb.Append((char)b[p]);
			return sb.ToString();
		}
		void Element(int o, int len, int type)
		{
			if (type == 9)
			{
				// Only the first type 9 (TCB) element is used. Its 3D flag and its unit divisors
				// set the scale for every later coordinate.
				if (gotTcb || len < 36 + 1228) return;
				gotTcb = true;
				dim = (b[o + 1214] & 0x40) != 0 ? 3 : 2;
				int uorDiv = I32(o + 1112), subDiv = I32(o + 1116);
				if (uorDiv > 0 && subDiv > 0)
				{
					// The long product avoids int overflow. For example, uorDiv 10 and subDiv 1000
					// give a scale of 1e-4.
					scale = 1.0 / ((long)uorDiv * subDiv);
					// gốc toàn cục (VAX) đổi sang đơn vị chủ
					gox = Vax(o + 1240) * scale;
					goy = Vax(o + 1248) * scale;
				}
				return;
			}
			else if (type == 5 && (b[o] & 0x3f) == 1) // color table
			{
				// Entry 255 is stored first in the table, ahead of entries 0..254.
				if (len >= 41) pal[255] = new SKColor(b[o + 38], b[o + 39], b[o + 40]);
				for (int i = 0; i < 255 && o + 41 + 3 * i + 3 <= o + len; i++)
					pal[i] = new SKColor(b[o + 41 + 3 * i],
						b[o + 42 + 3 * i], b[o + 43 + 3 * i]);
				return;
			}
			if (len < 38) return; // graphic element header
			SKColor c = pal[b[o + 35]];
			switch (type)
			{
				case 3: // line
				{
					int st = dim * 4;
					if (len < 36 + 2 * st) return;
					Out(new() { X(I32(o + 36)), Y(I32(o + 40)),
						X(I32(o + 36 + st)), Y(I32(o + 40 + st)) }, false, c, null);
					break;
				}
				case 4: // linestring
					Out(Verts(o, len, 0), false, c, null);
					break;
				case 6: // shape; trong chuỗi phức thì không tô riêng
					Out(Verts(o, len, 0), true, c, chain != null ? null : FillOf(o, len));
					break;
				case 11: // curve
				{
					int np = U16(o + 36);
					// For curves with more than 4 points, the two end points at each end are
					// skipped.
					Out(Verts(o, len, np > 4 ? 2 : 0), false, c, null);
					break;
				}
				case 12: // complex chain
				case 14: // complex shape
					FlushChain();
					chain = new List<double>();
					chainEnd = o + 38 + U16(o + 36) * 2;
					chainClosed = type == 14;
					chainCol = c;
					chainFill = type == 14 ? FillOf(o, len) : null;
					break;
				case 15: // ellipse
				{
					double pa = Vax(o + 36) * scale, pb = Vax(o + 44) * scale;
					var mA = Rot(o + 52, o + 52);
					double cx = X(Vax(dim == 2 ? o + 56 : o + 68));
					double cy = Y(Vax(dim == 2 ? o + 64 : o + 76));
					Out(Arc(cx, cy, pa, pb, mA, 0, 360), true, c, chain != null ? null : FillOf(o, len)); // tô đặc kèm viền
					break;
				}
				case 16: // arc
				{
					double start = I32(o + 36) / 360000.0;
					int sw = I32(o + 40);
					bool neg = (sw & unchecked((int)0x80000000)) != 0;
					// The sweep is sign and magnitude, not two's complement. A zero sweep means a
					// full circle.
					double sweep = ((uint)(sw & 0x7fffffff)) / 360000.0 * (neg ? -1 : 1);
					if (sweep == 0) sweep = 360;
					double pa = Vax(o + 44) * scale, pb = Vax(o + 52) * scale;
					var mA = Rot(o + 60, o + 60);
					double cx = X(Vax(dim == 2 ? o + 64 : o + 76));
					double cy = Y(Vax(dim == 2 ? o + 72 : o + 84));
					Out(Arc(cx, cy, pa, pb, mA, start, sweep), false, c, null);
					break;
				}
				case 17: // text
				{
					// The stored size is scaled by 6/1000 into master units.
					double tWid = I32(o + 38) * scale * 6 / 1000;
					double tHgt = I32(o + 42) * scale * 6 / 1000;
					var mT = Rot(o + 46, o + 46);
					int posO = dim == 2 ? o + 50 : o + 62;
					int lenO = dim == 2 ? o + 58 : o + 74;
					int txtO = lenO + 2, n = b[lenO];
					if (txtO + n > o + len) n = Math.Max(0, o + len - txtO);
					// A leading FF FD marks UTF-16 text. The count includes those two bytes.
					string txt = n >= 2 && b[txtO] == 0xff && b[txtO + 1] == 0xfd
						? System.Text.Encoding.Unicode.GetString(b, txtO + 2, (n / 2 - 1) * 2)
						: System.Text.Encoding.Latin1.GetString(b, txtO, n);
					txt = txt.TrimEnd('\0');
					if (txt.Trim().Length == 0 || Math.Abs(tHgt) < 1e-12) break;
					cur.Texts.Add(new DwfSheet.Txt
					{
						S = txt,
						X = X(I32(posO)),
						Y = Y(I32(posO + 4)),
						H = Math.Abs(tHgt),
						Rot = Math.Atan2(mT[2], mT[0]),
						C = c,
						W = Math.Max(0.1, Math.Min(10, Math.Abs(tWid / tHgt))),
					});
					break;
				}
				case 21: // B-spline poles
				{
					// Poles, knots and weights are ignored unless a type 27 header is open.
					if (bs == null) break;
					var vs = Verts(o, len, 0);
					for (int i = 0; i + 1 < vs.Count; i += 2)
						bs.Poles.Add(new CSMath.XY(vs[i], vs[i + 1]));
					break;
				}
				case 26: // B-spline knots
					if (bs != null)
						for (int end = Math.Min(o + len, o + 32 + U16(o + 30) * 2), p = o + 36;
							p + 4 <= end; p += 4)
							bs.Knots.Add(I32(p) / 2147483647.0);
					break;
				case 28: // B-spline weights
					if (bs != null)
						for (int end = Math.Min(o + len, o + 32 + U16(o + 30) * 2), p = o + 36;
							p + 4 <= end; p += 4)
							bs.W.Add(I32(p) / 2147483647.0);
					break;
				case 27: // B-spline curve header
					if (len < 46) break;
					bs = new Bs
					{
						Order = (b[o + 40] & 0x0f) + 2,
						Rational = (b[o + 40] & 0x40) != 0,
						Closed = (b[o + 40] & 0x80) != 0,
						NPoles = U16(o + 42),
						Col = c,
					};
					break;
				case 34: // cell header
				{
					// A new cell closes any open chain or spline, so they are not emitted into the
					// new definition.
					FlushAll();
					if (len < 34 + 146) break;
					var def = new Cell
					{
						Ox = L32(o + 148) * scale,
						Oy = L32(o + 152) * scale,
					};
					var nm = Name(o, len);
					// An unnamed definition still becomes cur, so its contents are gathered but
					// can never be placed.
					if (nm.Length > 0) defs[nm] = def;
					cur = def;
					defEnd = o + 38 + U16(o + 36) * 2;
					break;
				}
				case 35: // component (instance)
				{
					if (len < 164) break;
					string nm = Name(o, len);
					if (nm.Length == 0) break;
					double aA = Vax(o + 76), bC = Vax(o + 84);
					// In 3D the matrix is 3×3, so the second row starts further on.
					double cB = Vax(dim == 2 ? o + 92 : o + 100);
					double dD = Vax(dim == 2 ? o + 100 : o + 108);
					cur.Insts.Add(new Inst
					{
						Name = nm, A = aA, B = bC, C = cB, D = dD,
						E = X(L32(o + 148)), F = Y(L32(o + 152)),
					});
					break;
				}
				// loại đã biết nhưng chưa dựng: ghi vào danh sách bỏ qua
				case 23: case 24: case 33: case 36: case 87: case 88:
				{
					skipped.TryGetValue(type, out int n);
					skipped[type] = n + 1;
					break;
				}
				default:
					break;
			}
		}
		sealed class Bs
		{
			public int Order, NPoles;
			public bool Closed, Rational;
			public SKColor Col;
			public List<CSMath.XY> Poles = new();
			public List<double> Knots = new();
			public List<double> W = new();
		}
	}
}
