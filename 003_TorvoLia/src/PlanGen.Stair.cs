using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TorvoLia
{
	// ===== nhóm THANG (tự nghỉ / vòng / chiếu nghỉ / xoắn / trần / lắp đặt) =====
	public static partial class PlanGen
	{
		private static void FreeUnderCaps(PgFloor fl, PgBox b, PgOpt o, double h)
		{
			PgStairPlace st;
			List<StairTread> bs;
			try { st = FreeStairPlace(b, o, h, 0); bs = StairGen.Treads(st.P); }
			catch { return; }
			if (bs == null || st.P.N < 2) return;
			double rise = h / st.P.N;
			var tr = bs.Where(t => t.Poly != null && t.Poly.Count >= 3).Select(t => new { I = t.Idx, W = t.Poly.Select(q => st.W(q[0], q[1])).ToList() }).ToList();
			foreach (var w in fl.Walls)
			{
				bool flu = w.AlongX;
				double mid = flu ? (w.Y0 + w.Y1) / 2 : (w.X0 + w.X1) / 2;
				double v0 = flu ? w.X0 : w.Y0, v1 = flu ? w.X1 : w.Y1;
				// Only walls that run through the stair box are capped. The wall axis must be more
				// than 1 mm inside, and its ends may reach up to 60 mm past the box.
				bool inside = flu ? (mid > b.Y0 + 1 && mid < b.Y1 - 1 && v0 >= b.X0 - 60 && v1 <= b.X1 + 60) : (mid > b.X0 + 1 && mid < b.X1 - 1 && v0 >= b.Y0 - 60 && v1 <= b.Y1 + 60);
				if (!inside) continue;
				var segs = new List<double[]>();
				// The wall is sampled in 50 mm pieces. Neighbouring pieces with the same height,
				// within 1 mm, are merged into one [start, end, height] segment.
				for (double s = v0; s < v1 - 1; s += 50)
				{
					double e = Math.Min(v1, s + 50); double need = double.MaxValue;
					foreach (var it in tr)
					{
						bool hit = flu ? TyPolyHits(it.W, s, mid - 10, e, mid + 10) : TyPolyHits(it.W, mid - 10, s, mid + 10, e);
						// The cap height is the height of that tread, less TreadI, and never below
						// 0. For overlapping treads the lowest one wins.
						if (hit) need = Math.Min(need, Math.Max(0, it.I * rise - TreadI));
					}
					if (need == double.MaxValue) continue;
					if (segs.Count > 0 && Math.Abs(segs[segs.Count - 1][1] - s) < 1 && Math.Abs(segs[segs.Count - 1][2] - need) < 1)
						segs[segs.Count - 1][1] = e;
					else segs.Add(new[] { s, e, need });
				}
				if (segs.Count > 0) w.Cap = segs;
			}
		}

		private static List<double[]> RectMinus(List<double[]> rs, double[] u)
		{
			var outR = new List<double[]>();
			foreach (var r in rs)
			{
				if (Math.Min(r[2], u[2]) - Math.Max(r[0], u[0]) >= 1 && Math.Min(r[3], u[3]) - Math.Max(r[1], u[1]) >= 1)
				{
					double ox0 = Math.Max(r[0], u[0]), ox1 = Math.Min(r[2], u[2]);
					var pieces = new[]
					{
						new[]{ r[0], r[1], r[2], Math.Max(r[1], u[1]) },
						new[]{ r[0], Math.Min(r[3], u[3]), r[2], r[3] },
						new[]{ r[0], Math.Max(r[1], u[1]), ox0, Math.Min(r[3], u[3]) },
						new[]{ ox1, Math.Max(r[1], u[1]), r[2], Math.Min(r[3], u[3]) },
					};
					// The cut leaves up to four pieces: below, above, left and right of the
					// overlap. Pieces under 50 mm on either side are dropped.
					outR.AddRange(pieces.Where(p => p[2] - p[0] >= 50 && p[3] - p[1] >= 50));
				}
				else outR.Add(r);
			}
			return outR;
		}

		// Chiều cao riêng của tầng k. 0/thiếu nghĩa là đúng lưới phẳng.
		public static double FreeFloorH(PgFree e, int k)
		{
			var f = e != null && k >= 0 && k < e.Floors.Count ? e.Floors[k] : null;
			// A missing floor or a non-positive H falls back to H1 for the ground floor and Hn
			// otherwise. The fallback is 3300 when there is no model.
			if (f == null || !(f.H > 0)) return e != null ? (k == 0 ? e.O.H1 : e.O.Hn) : 3300;
			return f.H;
		}
		public static double FreeFloorZ(PgFree e, int k) { double z = 0; for (int i = 0; i < k; i++) z += FreeFloorH(e, i); return z; }

		// mái lấy ở tầng cao nhất còn ô; lưới rỗng trả -1.
		public static int RoofFloor(PgPlan p)
		{
			if (p == null) return -1;
			for (int i = p.Floors.Count - 1; i >= 0; i--)
				if (p.Floors[i].Cells.Count > 0) return i;
			return -1;
		}
		// #219: mặt bằng không có ô vẫn là tầng mái nếu nó có khép kín riêng.
		public static int RoofFloor(PgFree e, PgPlan p)
		{
			int k = RoofFloor(p);
			if (e == null) return k;
			// Only floors above the cell-based roof floor are checked, and they must exist in the
			// plan.
			for (int i = e.Floors.Count - 1; i > k; i--)
				if (ElemGeo.HasEnclosure(e, i) && p != null && i < p.Floors.Count) return i;
			return k;
		}

		// Cao theo tầng: thang đổi dáng đúng CHỖ có sàn riêng, không giả rằng mọi
		// tầng bằng nhau. Giữ nguyên thang mang một cao duy nhất khi đồng phẳng.
		public static double[] FreeStairHs(PgFree e)
		{
			int n = e == null ? 0 : e.Floors.Count;
			// There is one height per floor-to-floor flight, so n floors give n-1 values. A single
			// floor still gives one value.
			return n > 1 ? Enumerable.Range(0, n - 1).Select(k => FreeFloorH(e, k)).ToArray() : new[] { FreeFloorH(e, 0) };
		}
		public static double FreeMaxH(PgFree e) { return FreeStairHs(e).Max(); }

		// Chỉ thay thang lắp sẵn khi hố không còn khớp côn. Cùng một nhịp giữa nhiều
		// sàn vẫn đi chung.
		public static void FreeRefit(PgFree e)
		{
			double h = FreeMaxH(e);
			// Linked stairs share a group key of -Link, so only the first box of each link is
			// refitted. Locked boxes are skipped.
			foreach (var b in e.Floors.SelectMany(f => f.Boxes).Where(q => q.IsStair && !q.Lock)
				.GroupBy(q => q.Link != 0 ? -q.Link : q.Id).Select(g => g.First()).ToList())
				if (!FreeStairFits(b, e.O, h))
				{
					var same = b.Link == 0 ? new List<PgBox> { b } : FreeLinkedBoxes(e, b).ToList();
					FreeStairFit(b, e.O, h);
					foreach (var x in same)
						if (!ReferenceEquals(x, b)) { x.SW = b.SW; x.SB = b.SB; x.SLand = b.SLand; }
					var cand = b.Clone();
					FreeStairBox(cand, e.O, h, false);
					// Hố mới đè lên khối đã khoá: đặt lại hố rồi khoét/giải lại sàn.
					if (e.Floors.Where(f => f.Boxes.Any(z => same.Contains(z))).SelectMany(f => f.Boxes)
						.Any(o => o.Lock && !same.Contains(o)
							&& Math.Min(o.X1, cand.X1) - Math.Max(o.X0, cand.X0) > 1 && Math.Min(o.Y1, cand.Y1) - Math.Max(o.Y0, cand.Y0) > 1))
					{
						foreach (var x in same) FreeStairBox(x, e.O, h, false);
						if (b.Link != 0) FreeCarve(e, b);
						else for (int k = 0; k < e.Floors.Count; k++) if (e.Floors[k].Boxes.Contains(b)) FreeResolve(e, k, b, 2);
						continue;
					}
				}
		}

		// Hộp hiện tại đã vừa côn thang chưa (đặt lại không đổi kích thước).
		public static bool FreeStairFits(PgBox b, PgOpt o, double h)
		{
			var x = b.Clone(); FreeStairBox(x, o, h, false);
			return Math.Abs(x.X0 - b.X0) < 1 && Math.Abs(x.X1 - b.X1) < 1 && Math.Abs(x.Y0 - b.Y0) < 1 && Math.Abs(x.Y1 - b.Y1) < 1;
		}

		// Xóa vệt lồi không đi được giữa khoảnh trống và một khoảnh cột.
		public static void FreeCloseSlivers(List<double[]> rs, List<bool> stair)
		{
			for (int pass = 0; pass < 4; pass++)
			{
				bool moved = false;
				for (int i = 0; i < rs.Count; i++) for (int j = 0; j < rs.Count; j++) if (i != j)
				{
					var a = rs[i]; var q = rs[j];
					// hai khung ngang nhau, khe hở cao 1..200, kênh thông >= 300
					for (int d = 0; d < 2; d++)
					{
						int p0 = d == 0 ? 0 : 1, p1 = d == 0 ? 2 : 3;
						int r0 = d == 0 ? 1 : 0, r1 = d == 0 ? 3 : 2;
						// d 0 checks a gap along X between a's right edge and q's left edge. d 1
						// does the same along Y.
						double gap = q[p0] - a[p1];
						if (gap <= 1 || gap > 200) continue;
						if (Math.Min(a[r1], q[r1]) - Math.Max(a[r0], q[r0]) < 300) continue;
						// chỉ giãn bên không phải thang và nằm gọn trong chiều kênh của bên kia.
						bool aZone = !stair[i] && a[r0] >= q[r0] - 1 && a[r1] <= q[r1] + 1;
						bool qZone = !stair[j] && q[r0] >= a[r0] - 1 && q[r1] <= a[r1] + 1;
						if (!(aZone || qZone)) continue;
						// dải phủ khe, bề ngang lấy theo bên được giãn.
						var strip = (double[])(aZone ? a : q).Clone();
						strip[p0] = a[p1]; strip[p1] = q[p0];
						int im = aZone ? i : j, io = aZone ? j : i;
						// không vá nếu dải đè lên một khung thứ ba.
						if (rs.Where((r, k) => k != im && k != io).Any(r =>
							Math.Min(r[2], strip[2]) - Math.Max(r[0], strip[0]) > 1 && Math.Min(r[3], strip[3]) - Math.Max(r[1], strip[1]) > 1)) continue;
						if (aZone) a[p1] = q[p0]; else q[p0] = a[p1];
						moved = true;
					}
				}
				if (!moved) break;
			}
		}

		// Gom các mép gần nhau (trong tol) về một giá trị: nhóm chạm biên về 0/W/D,
		// còn lại theo mép neo dài nhất; bỏ nếu tạo khung quá hẹp hay chồng lấn mới.
		public static void FreeAlignEdges(List<double[]> rs, List<bool> anchor, double W, double D, double tol)
		{
			int n = rs.Count;
			Func<double[], double[], bool> bodies =
				(a, b) => Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]) > 1 && Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]) > 1;
			for (int axis = 0; axis < 2; axis++)
			{
				double lim = axis == 0 ? W : D;
				var cand = new List<double[]>();
				for (int i = 0; i < n; i++)
					foreach (int p in new[] { axis, axis + 2 })
						cand.Add(new[] { rs[i][p], i, p, axis == 0 ? rs[i][3] - rs[i][1] : rs[i][2] - rs[i][0] });
				var vals = cand.Select(x => x[0]).Concat(new double[] { 0, lim }).Distinct().OrderBy(v => v).ToList();
				for (int u = 0; u < vals.Count; )
				{
					double v0 = vals[u]; int e = u;
					while (e + 1 < vals.Count && vals[e + 1] - v0 <= tol) e++;
					double v1 = vals[e]; u = e + 1;
					// A cluster spanning under 0.5 is treated as already aligned.
					if (v1 - v0 < 0.5) continue;
					var grp = cand.Where(x => x[0] >= v0 - 0.01 && x[0] <= v1 + 0.01).ToList();
					bool lot = v0 <= 0.01 || v1 >= lim - 0.01;
					// Clusters that touch no border are only snapped when they hold at least two
					// distinct values.
					if (!lot && grp.Select(x => x[0]).Distinct().Count() < 2) continue;
					double target;
					if (lot) target = v0 <= 0.01 ? 0 : lim;
					else
					{
						// ưu tiên mép neo; giá trị có tổng chiều dài lớn nhất thắng.
						var use = grp.Where(x => anchor[(int)x[1]]).ToList();
						if (use.Count == 0) use = grp;
						target = use.GroupBy(x => Math.Round(x[0], 3)).OrderByDescending(g => g.Sum(x => x[3])).First().Key;
					}
					// Anchored edges never move, except toward a border.
					var anchors = grp.Where(x => Math.Abs(x[0] - target) > 0.01 && (lot || !anchor[(int)x[1]])).ToList();
					if (anchors.Count == 0) continue;
					var snap = rs.Select(r => (double[])r.Clone()).ToList();
					foreach (var x in anchors) rs[(int)x[1]][(int)x[2]] = target;
					bool ok = rs.All(r => r[2] - r[0] >= 50 && r[3] - r[1] >= 50);
					// A snap is rolled back if any box becomes narrower than 50 or two boxes newly
					// overlap.
					for (int i = 0; ok && i < n; i++) for (int j = i + 1; ok && j < n; j++)
						if (bodies(rs[i], rs[j]) && !bodies(snap[i], snap[j])) ok = false;
					if (!ok) { for (int i = 0; i < n; i++) rs[i] = snap[i]; continue; }
					// The candidate list is updated so later clusters compare against the snapped
					// values.
					foreach (var x in anchors) x[0] = target;
				}
			}
		}

		// Số bậc lấy theo SN (3..99) hoặc tự tính theo chiều cao; luôn lẻ.
		public static int FreeStairN(PgBox b, double h)
		{
			int v = b.SN > 0 ? Math.Max(3, Math.Min(99, b.SN)) : StairP.AutoN(h);
			// The value is forced odd, so an SN of 99 can become 100.
			return v % 2 == 1 ? v : v + 1; // bậc phải lẻ
		}

		// Số bậc từng vế của thang quanh lõi (loại 5). end: 0 hết giữa vế, 1 hết đúng
		// cuối vế, 2 hết ở góc, 3 hố nhỏ thiếu bậc.
		public static List<int> FreeLiftRuns(PgBox b, double h, out int end)
		{
			var runs = new List<int>();
			int total = FreeStairN(b, h) - 1, steps = 0;
			end = 0;
			double tread = Math.Max(100, Math.Min(1000, b.SB));
			double sideX = Math.Max(MissTho, b.SLiftW - 220) + 220, sideZ = Math.Max(MissTho, b.SLiftD - 220) + 220;
			// Each side is rounded to whole treads, with at least one per side. Example: 1320 /
			// 260 gives 5.
			int nx = Math.Max(1, (int)Math.Round(sideX / tread)), nz = Math.Max(1, (int)Math.Round(sideZ / tread));
			var pat = new[] { nx, nz, nx, nz };
			for (int i = 0; i < pat.Length; i++)
			{
				if (i > 0)
				{
					// With STurn 1, a corner takes up to three winder steps instead of one landing
					// step.
					steps += b.STurn == 1 && total - steps >= 2 ? Math.Min(3, total - steps) : 1;
					if (steps >= total) { end = 2; return runs; }
				}
				int run = Math.Min(pat[i], total - steps);
				runs.Add(run); steps += run;
				if (steps >= total) { end = run == pat[i] ? 1 : 0; return runs; }
			}
			end = 3;
			return runs;
		}

		public static string FreeStepText(PgBox b, double[] hs, int n)
		{
			var ci = System.Globalization.CultureInfo.InvariantCulture;
			if (hs == null || hs.Length == 0) hs = new double[] { 3300 };
			var b1 = b.Clone(); b1.SN = n;
			var ns = hs.Select(h => FreeStairN(b1, h)).ToArray();
			string s = string.Join(" / ", ns.Distinct().Select(x => x.ToString(ci))) + " bậc, cao bậc " + string.Join(" / ", hs.Select((h, i) => Math.Round(h / ns[i]).ToString("0", ci)).Distinct()) + " mm";
			if (b.SKind == 5)
			{
				// Kind 5 runs are reported for the tallest floor height only.
				int hi = Array.IndexOf(hs, hs.Max()); b1.SN = ns[hi];
				int end; var runs = FreeLiftRuns(b1, hs[hi], out end);
				s += " · vế " + string.Join("–", runs.Select(x => x.ToString(ci))) + (end == 2 ? " + chiếu nghỉ (hết ở góc)" : end == 1 ? " (hết đúng cuối vế)" : end == 3 ? " (hố nhỏ: thiếu bậc)" : "");
			}
			return s;
		}

		// Xây côn thang từ tham số; bộ nhớ đệm tránh dựng lại cùng một cấu hình.
		private static StairOut StairBuild(StairP p) { string k = p.Spec(); StairOut o; lock (stairCache) { if (stairCache.TryGetValue(k, out o)) return o; if (stairCache.Count > 400) stairCache.Clear(); } o = StairGen.Build(p, 50); lock (stairCache) stairCache[k] = o; return o; }

		// Hộp cận của côn thang, chỉ đo các lớp VIS/WALL/HID.
		private static void StairBox(StairOut so, out double bx0, out double by0, out double bx1, out double by1)
		{
			var bb = new double[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
			Action<double, double> u = (x, y) => { if (x < bb[0]) bb[0] = x; if (y < bb[1]) bb[1] = y; if (x > bb[2]) bb[2] = x; if (y > bb[3]) bb[3] = y; };
			foreach (var e in so.Es)
			{
				if (e.Ly != "VIS" && e.Ly != "WALL" && e.Ly != "HID") continue;
				if (e.T == 'L') { u(e.X1, e.Y1); u(e.X2, e.Y2); }
				else if (e.T == 'P' && e.Pts != null) foreach (var pt in e.Pts) u(pt[0], pt[1]);
				else if (e.T == 'C') { u(e.X1 - e.R, e.Y1 - e.R); u(e.X1 + e.R, e.Y1 + e.R); }
			}
			bx0 = bb[0]; by0 = bb[1]; bx1 = bb[2]; by1 = bb[3];
			// With no VIS, WALL or HID geometry, it falls back to a 1000 x 1000 box so callers
			// never get inverted extents.
			if (bx0 > bx1) { bx0 = by0 = 0; bx1 = by1 = 1000; }
		}

		// Bề rộng và chiều sâu hộp của côn thang, theo xoay của hộp.
		public static void FreeStairSize(PgBox b, PgOpt o, double h, out double w, out double d)
		{
			double a, c, e, f;
			StairBox(StairBuild(FreeStairP(b, h, 0)), out a, out c, out e, out f);
			double bbw = e - a + o.Ti, bbh = f - c + o.Ti;
			if (b.SRot % 2 == 0) { w = bbw; d = bbh; }
			else { w = bbh; d = bbw; }
		}
		// Đặt hộp theo côn THẬT; bám tường ngoài khi hộp chạm biên (§2.2-2.3).
		public static void FreeStairBox(PgBox b, PgOpt o, double h, bool exact)
		{
			double a, c, e, f; StairBox(StairBuild(FreeStairP(b, h, 0)), out a, out c, out e, out f);
			double cw = b.SRot % 2 == 0 ? e - a : f - c, cd = b.SRot % 2 == 0 ? f - c : e - a; // bề rộng côn (chiều cao)
			// Two passes are made because FreeClamp can move the box onto or off a border. That
			// changes which sides take the outer wall To instead of Ti/2, and so the needed size.
			// Example: cw 2000, To 220 on the left and Ti 100 on the right give ceil(2270/10)*10 =
			// 2270.
			for (int it = 0; it < 2; it++)
			{
				bool inL = b.X0 <= 1, inR = b.X1 >= o.W - 1, inT = b.Y0 <= 1, inB = b.Y1 >= o.D - 1;
				// hố = côn + tường: To ở mép ngoài, Ti/2 ở mép trong, làm tròn 10mm.
				double wx = Math.Ceiling((cw + (inL ? o.To : o.Ti / 2) + (inR ? o.To : o.Ti / 2)) / 10) * 10, wz = Math.Ceiling((cd + (inT ? o.To : o.Ti / 2) + (inB ? o.To : o.Ti / 2)) / 10) * 10;
				// chỉ nới khi hố nhỏ hơn côn (hoặc exact): bám mép biên, không thì giữ tâm.
				if (exact || b.X1 - b.X0 < wx - 1) { if (inL && !inR) b.X1 = b.X0 + wx; else if (inR && !inL) b.X0 = b.X1 - wx; else { double m = (b.X0 + b.X1) / 2; b.X0 = Math.Round((m - wx / 2) / 10) * 10; b.X1 = b.X0 + wx; } }
				if (exact || b.Y1 - b.Y0 < wz - 1) { if (inT && !inB) b.Y1 = b.Y0 + wz; else if (inB && !inT) b.Y0 = b.Y1 - wz; else { double m = (b.Y0 + b.Y1) / 2; b.Y0 = Math.Round((m - wz / 2) / 10) * 10; b.Y1 = b.Y0 + wz; } }
				FreeClamp(b, o);
			}
		}
		// Cho thang khớp hốc có sẵn: đo theo côn thật, không dài hơn hốc (§2.2-2.3).
		public static void FreeStairFit(PgBox b, PgOpt o, double h)
		{
			double ix0, iy0, ix1, iy1; FreeInner(b, o, out ix0, out iy0, out ix1, out iy1);
			double holeL = b.SRot % 2 == 0 ? ix1 - ix0 : iy1 - iy0, holeW = b.SRot % 2 == 0 ? iy1 - iy0 : ix1 - ix0; // dài / rộng của hốc
			// Kind 5 and above keep their own size. The hole extents are still measured first, but
			// they are unused for these kinds.
			if (b.SKind >= 5) return; // loại 5 trở lên: không kéo theo hốc
			Func<double> runF = () => { double a, c, e, f; StairBox(StairBuild(FreeStairP(b, h, 0)), out a, out c, out e, out f); return e - a; };
			Func<double> rise = () => { double a, c, e, f; StairBox(StairBuild(FreeStairP(b, h, 0)), out a, out c, out e, out f); return f - c; };
			// Stair width is searched between 600 and VWcrD so the flight's cross extent fits the
			// hole width. It is floored to 10 mm afterwards, so the flight can only shrink, never
			// outgrow the hole.
			Bisect(v => b.SW = v, rise, holeW, 600, VWcrD); b.SW = Math.Floor(b.SW / 10 + 1e-6) * 10;
			// Kind 1 and kind 3 without a turn absorb the hole length in the landing, whose lower
			// bound is at least 600 or 0.8 of the width. Other kinds change the tread depth within
			// 220..320, floored to 5 mm.
			if (b.SKind == 1 || (b.SKind == 3 && b.STurn == 0)) { Bisect(v => b.SLand = v, runF, holeL, Math.Max(600, b.SW * 0.8), 5000); b.SLand = Math.Floor(b.SLand / 10 + 1e-6) * 10; } // chỉnh chiếu nghỉ
			else { Bisect(v => b.SB = v, runF, holeL, 220, 320); b.SB = Math.Floor(b.SB / 5 + 1e-6) * 5; } // chỉnh bề rộng bậc
		}
		// Chặn kích thước thang tăng dần cho tới khi côn chạm `target` (solver nhỏ, 18 lượt đủ).
		private static void Bisect(Action<double> set, Func<double> f, double target, double lo, double hi)
		{
			set(hi); if (f() <= target) return;
			set(lo); if (f() >= target) return;
			for (int k = 0; k < 18; k++) { double mid = (lo + hi) / 2; set(mid); if (f() > target) hi = mid; else lo = mid; }
			set(lo);
		}
		// Đặt côn thang vào hố: xoay theo SRot, đầu côn chạm mép trong theo hướng chạy, giữa theo bề ngang.
		public static PgStairPlace FreeStairPlace(PgBox b, PgOpt o, double h, int view)
		{
			var P = new PgStairPlace(); P.P = FreeStairP(b, h, view); P.Out = StairBuild(P.P);
			StairBox(P.Out, out P.BX0, out P.BY0, out P.BX1, out P.BY1);
			double ix0, iy0, ix1, iy1; FreeInner(b, o, out ix0, out iy0, out ix1, out iy1);
			double ang = b.SRot * Math.PI / 2; // góc xoay theo SRot
			// SRot is taken as quarter turns, and rounding turns cos and sin into exact -1, 0 or
			// 1.
			double cx = Math.Round(Math.Cos(ang)), cz = Math.Round(Math.Sin(ang));
			double DX = cx, DY = cz, NX = -cz, NY = cx;
			// Đầu côn đặt ở mép trong của hố theo hướng chạy, không lấy trọng tâm hộp.
			double xm = cx > 0 ? ix1 : cx < 0 ? -ix0 : (cz > 0 ? iy1 : -iy0);
			double zm = (-cz) * (ix0 + ix1) / 2 + cx * (iy0 + iy1) / 2;
			double u = xm - P.BX1, v = zm - (P.BY0 + P.BY1) / 2;
			P.TX = cx * u + NX * v; P.TY = cz * u + NY * v; P.DX = DX; P.DY = DY; P.NX = NX; P.NY = NY; P.Ang = ang;
			return P;
		}
	}
}
