/*
 * Edits reinforcement polylines in place where beam, column and wall bars meet at joints, and
 * returns text notes that count and locate the changes. Resolve reduces each beam to straight
 * longitudinal runs in its local frame, and hashes the vertical main-bar segments of columns,
 * walls and footings into 1 m plan cells. Steps 1 and 2 only queue displacement ranges per bar set
 * and line. That queue is applied in one pass, the same ranges then drive the stirrup shifts, and
 * queued wall starter offsets are bent with WarpZ. Step 3 and the closing top-bar check test
 * points against a 2 m grid of element concrete bodies, and the static Skip string turns steps off
 * by digit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia {
// Chỉnh thép IFC ở nút trước khi xuất:
//  (1) thép dọc dầm chạm thép đứng của cột / vách / đài: dời ngang trong tiết diện dầm; đoạn dầm trên vách
//      có đai thì giữ thép dầm, dời thép chờ vách luồn vào trong lồng thép dầm;
//  (2) hai dầm giao nhau có thép cùng lớp chạm nhau: hạ / nâng cục bộ thép của một dầm, đai dời ra sau đoạn bẻ;
//  (3) đoạn bẻ đầu cột: đổi hướng theo dầm hoặc vào lõi sao cho nằm trong bê tông và không đụng thanh khác.
public static class KcIfcRebar {
	// Bỏ qua từng bước theo số ("1", "2", "3").
	public static string Skip = "";

	private static bool IsBeam(KcElem e) {
		// Because && binds tighter than ||, an element whose Predef is FOOTING_BEAM counts as a
		// beam whatever its Ifc class or Type. Any other element must be an IfcBeam whose Type
		// starts with the beam prefix.
		return e.Ifc == "IfcBeam" && e.Type != null && e.Type.StartsWith("Dầm") || e.Predef == "FOOTING_BEAM";
	}
	// Lớp thép dọc dầm: +1 lớp trên, -1 lớp dưới, 0 thép giá, 9 còn lại.
	private static int LayerOf(KcBars s) {
		// Non-main sets and sets without a location return 9, and Resolve skips those when it
		// builds beam runs.
		if (s.Role != "MAIN" || s.Where == null) return 9;
		string w = s.Where;
		if (w.StartsWith("lớp trên") || w.StartsWith("thép dọc trên")) return +1;
		if (w.StartsWith("lớp dưới") || w.StartsWith("thép dọc dưới")) return -1;
		if (w.StartsWith("thép giá")) return 0;
		return 9; // đai/xiên/neo/ống + lớp thường không hướng
	}
	// Chỉnh thép ở nút; trả về các ghi chú.
	public static List<string> Resolve(List<KcSt> sts, List<KcElem> els) {
		var notes = new List<string>();
		// World placement of an element: plan position and rotation come from the element, and
		// height is the storey elevation indexed by e.St plus the element's own Z. e.St must be a
		// valid index into sts.
		Func<KcElem, Xf> xf = e => new Xf {
			X = e.X, Y = e.Y, Z = sts[e.St].Elev + e.Z,
			C = Math.Cos(e.Rot), S = Math.Sin(e.Rot)
		};
		var bms = new List<Bm>();
		for (int i = 0; i < els.Count; i++) {
			var e = els[i];
			if (!IsBeam(e)) continue;
			// Depth is the largest body depth, or 0 for a beam without a body; it is used only to
			// pick which beam moves in step 2.
			var b = new Bm { El = i, E = e, F = xf(e),
				Depth = e.Body.Count == 0 ? 0 : e.Body.Max(q => q.Depth) };
			// The beam axis in world plan is local x, that is (cos Rot, sin Rot).
			b.Ux = b.F.C; b.Uy = b.F.S;
			foreach (var s in e.Bars) {
				int ld = LayerOf(s);
				if (ld == 9) continue;
				for (int i2 = 0; i2 < s.Lines.Count; i2++) {
					// Each bar line gives at most one run, its longest axial straight segment, and
					// lines with none over 50 mm are ignored. Idx keeps the line index so later
					// edits can replace that exact polyline.
					Ln w = Summ(s.Lines[i2]);
					if (w == null) continue;
					w.Set = s; w.Idx = i2; w.D = s.Bar.D; w.Layer = ld;
					b.Lns.Add(w);
				}
			}
			// A beam with no layered runs is left out of bms, and so out of every later step,
			// including the stirrup shift and the column direction search.
			if (b.Lns.Count == 0) continue;
			// Box is the world plan extent [minX, minY, maxX, maxY] of the run endpoints, not of
			// the concrete body. Steps 1 and 2 and BeamDirs use it for coarse rejection.
			var bx = new[] { 1e18, 1e18, -1e18, -1e18 };
			foreach (var l in b.Lns)
				foreach (var x in new[] { l.X0, l.X1 }) {
					var w = b.F.W(new[] { x, l.Y, l.Z });
					bx[0] = Math.Min(bx[0], w[0]); bx[1] = Math.Min(bx[1], w[1]);
					bx[2] = Math.Max(bx[2], w[0]); bx[3] = Math.Max(bx[3], w[1]);
				}
			b.Box = bx;
			bms.Add(b);
		}
		// Queued displacements per bar set and line index, applied later in insertion order. For
		// one line, step 1 entries come before step 2 entries, so a step 2 shift acts on the
		// polyline already shifted by step 1.
		var warps = new Dictionary<KcBars, Dictionary<int, List<Wp>>>();
		// The arguments are the run, the flat range xa..xb in beam local x, the shift, the
		// coordinate index it changes (1 for local y, 2 for local z) and the tag of the other
		// beam, which is null for step 1.
		Action<Ln, double, double, double, int, string> warp = (ln, a, bb, dv, ax, by) => {
			Dictionary<int, List<Wp>> g;
			if (!warps.TryGetValue(ln.Set, out g)) warps[ln.Set] = g = new Dictionary<int, List<Wp>>();
			List<Wp> v;
			if (!g.TryGetValue(ln.Idx, out v)) g[ln.Idx] = v = new List<Wp>();
			v.Add(new Wp { Xa = a, Xb = bb, Dv = dv, Ax = ax, By = by });
		};
		// Đoạn thẳng đứng của thép dọc cột / vách / đài.
		var vboxes = new List<Vb>();
		// Collects vertical segments: consecutive points within 1 mm in plan and at least 50 mm
		// apart in height. Z0 and Z1 are world heights, and N is the entry's own index so a
		// grouped entry can be traced back.
		foreach (var e in els) {
			if (IsBeam(e)) continue;
			if (e.Ifc != "IfcColumn" && e.Ifc != "IfcWall" && e.Ifc != "IfcFooting") continue;
			var f = xf(e);
			foreach (var s in e.Bars) {
				if (s.Role != "MAIN") continue;
				for (int i = 0; i < s.Lines.Count; i++) {
					var m = s.Lines[i];
					for (int j = 0; j + 1 < m.Length; j++) {
						var a = m[j]; var b = m[j + 1];
						if (Math.Abs(a[0] - b[0]) > 1 || Math.Abs(a[1] - b[1]) > 1) continue;
						if (Math.Abs(a[2] - b[2]) < 50) continue;
						var w = f.W(a);
						vboxes.Add(new Vb { X = w[0], Y = w[1],
							Z0 = f.Z + Math.Min(a[2], b[2]), Z1 = f.Z + Math.Max(a[2], b[2]),
							D = s.Bar.D, W = e.Ifc == "IfcWall" ? 1 : 0, S = s, I = i, E = e, N = vboxes.Count });
					}
				}
			}
		}
		// Hashes the segments into 1000 mm plan cells for the per-beam search.
		var vg = new Dictionary<long, List<Vb>>();
		foreach (var v2 in vboxes) {
			long k = Key(Math.Floor(v2.X / 1000.0), Math.Floor(v2.Y / 1000.0));
			List<Vb> z;
			if (!vg.TryGetValue(k, out z)) vg[k] = z = new List<Vb>();
			z.Add(v2);
		}
		// ---------------- (1) thép dầm chạm thép đứng
		int gioi = 0, nofit = 0, su = 0;
		var supL = new Dictionary<Tuple<KcBars, int>, Tuple<KcElem, double, double, double>>();
		foreach (var b in bms) {
			var apex = new List<double[]>();
			// Search envelope in beam-local terms: the lateral half-width is the outermost run
			// plus its radius plus 60 mm, the axial span is all runs ±60 mm, and the height range
			// is the run heights ±60 mm.
			double z2 = b.Lns.Max(q => Math.Abs(q.Y) + q.D / 2) + 60;
			double z1 = b.Lns.Min(q => q.X0) - 60;
			double z3 = b.Lns.Max(q => q.X1) + 60;
			double zo1 = b.Lns.Min(q => q.Z) - 60;
			double zo2 = b.Lns.Max(q => q.Z) + 60;
			// The scanned cells cover the beam's plan box grown by 200 mm, so the loop below only
			// filters candidates.
			for (long ix = (long)Math.Floor((b.Box[0] - 200) / 1000); ix <= (long)Math.Floor((b.Box[2] + 200) / 1000); ix++)
			for (long iy = (long)Math.Floor((b.Box[1] - 200) / 1000); iy <= (long)Math.Floor((b.Box[3] + 200) / 1000); iy++) {
				List<Vb> z;
				if (!vg.TryGetValue(Key(ix, iy), out z)) continue;
				foreach (var v in z) {
					var l = b.F.L(new[] { v.X, v.Y, 0.0 });
					if (Math.Abs(l[1]) > z2 || l[0] < z1 || l[0] > z3) continue;
					if (v.Z1 - b.F.Z < zo1 || v.Z0 - b.F.Z > zo2) continue;
					// Each entry holds local x, local y, the segment bottom and top relative to
					// the beam's placement height, the bar diameter, the wall flag and the vboxes
					// index.
					apex.Add(new[] { l[0], l[1], v.Z0 - b.F.Z, v.Z1 - b.F.Z, v.D, v.W, (double)v.N });
				}
			}
			if (apex.Count == 0) continue;
			// Entries are sorted by axial position so the 400 mm gap test can cluster them; for
			// example, x = 0, 150 and 700 give the groups {0, 150} and {700}.
			apex.Sort((p, q) => p[0].CompareTo(q[0]));
			// Gom thanh đứng thành từng nút (cách nhau quá 400 mm là nút khác).
			var groups = new List<List<double[]>>();
			foreach (var p in apex) {
				if (groups.Count == 0 || p[0] - groups[groups.Count - 1].Last()[0] > 400) groups.Add(new List<double[]>());
				groups[groups.Count - 1].Add(p);
			}
			// Vị trí đai dầm dọc trục.
			var stx = new List<double>();
			// Stirrup positions are non-main lines of three or more points whose x spread is at
			// most 40 mm, each recorded at its minimum x.
			foreach (var s in b.E.Bars) {
				if (s.Role == "MAIN") continue;
				foreach (var m in s.Lines) {
					if (m.Length < 3) continue;
					double minx = m.Min(q => q[0]);
					if (m.Max(q => q[0]) - minx <= 40) stx.Add(minx);
				}
			}
			foreach (var grp in groups) {
				double k0 = grp.First()[0], k1 = grp.Last()[0];
				// A group that holds any wall segment and has a stirrup within 30 mm of its x span
				// is handled as beam-on-wall. The beam bars stay, the clashing wall bars get a
				// starter offset, and the group skips the beam-shift branch below.
				if (grp.Any(q => q[5] > 0) && stx.Any(x => x > k0 - 30 && x < k1 + 30)) {
					// Dầm trên vách có đai: dời thép chờ vách.
					su++;
					foreach (var q in grp) {
						if (q[5] <= 0) continue;
						// Beam runs at this wall segment: the run height lies within the segment's
						// span ±30 mm, and the run's x span covers the segment ±20 mm.
						var rows = b.Lns.Where(ln => ln.Z >= q[2] - 30 && ln.Z <= q[3] + 30 && ln.X0 - 20 <= q[0] && ln.X1 + 20 >= q[0]).ToList();
						if (rows.Count == 0) continue;
						Func<double, bool> hit = y => rows.Any(ln => Math.Abs(ln.Y - y) < (ln.D + q[4]) / 2 + 2);
						if (!hit(q[1])) continue;
						double ymax = rows.Max(ln => Math.Abs(ln.Y));
						double sg = q[1] >= 0 ? 1 : -1;
						double ny = double.NaN;
						// Steps 1 mm at a time from the bar's side toward the axis and past it, up
						// to 2·ymax, and keeps the first position that is within the outermost run
						// and clears every run. For example, a bar at y = 120 with ymax 130 tries
						// 119, 118 and so on. A wall bar with no free spot is left alone.
						for (double st = 1; st <= 2 * ymax; st++) {
							double y = q[1] - sg * st;
							if (Math.Abs(y) <= ymax && !hit(y)) { ny = y; break; }
						}
						if (double.IsNaN(ny)) continue;
						var vb = vboxes[(int)q[6]];
						double dy = ny - q[1];
						// zt is the world height where the full offset is reached: below the
						// lowest run by half of (smallest run diameter + wall bar diameter), plus
						// 5 mm.
						double zt = b.F.Z + rows.Min(ln => ln.Z) - (rows.Min(ln => ln.D) + q[4]) / 2 - 5;
						var key = Tuple.Create(vb.S, vb.I);
						// The offset is turned into a world plan vector along the beam's local y
						// axis (-sin, cos). The first beam that claims a wall bar line keeps it.
						if (!supL.ContainsKey(key)) supL[key] = Tuple.Create(vb.E, -b.F.S * dy, b.F.C * dy, zt);
					}
					continue;
				}
				// In the remaining case, runs that overlap the group's x span ±40 mm are split
				// into rows whose Z/6 rounds to the same integer, so runs within a few millimetres
				// of height share a row.
				foreach (var grpZ in b.Lns.Where(ln => ln.X0 - 40 <= k1 && ln.X1 + 40 >= k0).ToList().GroupBy(ln => Math.Round(ln.Z / 6))) {
					var rl = grpZ.OrderBy(ln => ln.Y).ToList();
					double zc = rl.Average(q => q.Z);
					double dmx = rl.Max(q => q.D);
					// Keeps the vertical segments whose height span, widened by half the summed
					// diameters plus 1 mm, contains the row's mean height.
					var obs = grp.Where(q => q[2] - (dmx + q[4]) / 2 - 1 <= zc && zc <= q[3] + (dmx + q[4]) / 2 + 1).ToList();
					if (obs.Count == 0) continue;
					Func<Ln, double, bool> hits = (ln, y) => obs.Any(q => q[0] >= ln.X0 - (ln.D + q[4]) / 2 - 1 && q[0] <= ln.X1 + (ln.D + q[4]) / 2 + 1 && Math.Abs(q[1] - y) < (ln.D + q[4]) / 2 + 1);
					// A row where no run clashes at its current y is left untouched.
					if (!rl.Any(ln => hits(ln, ln.Y))) continue;
					double ylim = rl.Max(q => Math.Abs(q.Y));
					// A target y fits when it stays within the row's outermost |y| and clears
					// every obstacle by 2 mm beyond the summed radii. The clash test above uses 1
					// mm, so a moved bar ends up with extra clearance.
					Func<Ln, double, bool> fits = (ln, y) => Math.Abs(y) <= ylim + 0.5 && !obs.Any(q => q[0] >= ln.X0 - (ln.D + q[4]) / 2 - 1 && q[0] <= ln.X1 + (ln.D + q[4]) / 2 + 1 && Math.Abs(q[1] - y) < (ln.D + q[4]) / 2 + 2);
					int cnt = rl.Count;
					var ys = new double[cnt];
					bool ok = true;
					Func<int, int, double> gap = (i1, j1) => (rl[i1].D + rl[j1].D) / 2 + 2;
					// Xếp từ trái sang phải, tràn mép thì xếp lại từ phải sang trái.
					for (int fi = 0; fi < cnt && ok; fi++) {
						double y = rl[fi].Y;
						if (fi > 0) y = Math.Max(y, ys[fi - 1] + gap(fi - 1, fi));
						int guard = 0;
						while (!fits(rl[fi], y) && guard++ < 400) y++;
						ys[fi] = y;
					}
					// If the rightmost bar ends past the edge, it is clamped to the edge. A
					// right-to-left pass then packs the bars leftward, each at most one gap below
					// its right neighbour, moving −1 mm until it fits.
					if (ys[cnt - 1] > ylim + 0.5) {
						ys[cnt - 1] = Math.Min(ys[cnt - 1], ylim);
						for (int fi = cnt - 1; fi >= 0 && ok; fi--) {
							double y = Math.Min(ys[fi], fi < cnt - 1 ? ys[fi + 1] - gap(fi, fi + 1) : ylim);
							int guard = 0;
							while (!fits(rl[fi], y) && guard++ < 400) y--;
							ys[fi] = y;
						}
					}
					// Final check over the whole row: a bar that does not fit, or a spacing under
					// gap −0.5, rejects the row, which is counted in nofit and left unchanged.
					for (int fi = 0; fi < cnt; fi++)
						if (!fits(rl[fi], ys[fi]) || fi > 0 && ys[fi] - ys[fi - 1] < gap(fi - 1, fi) - 0.5) ok = false;
					if (!ok) { nofit++; continue; }
					// The flat range is the group's x span padded by 30 mm; Warp adds its own
					// ramps outside it.
					double xa = k0 - 30, xb = k1 + 30;
					for (int fi = 0; fi < cnt; fi++) {
						double dy = ys[fi] - rl[fi].Y;
						// When Skip contains 1, the layout and the nofit count still run, but no
						// shift is queued.
						if (Math.Abs(dy) < 0.5 || Skip.Contains("1")) continue;
						warp(rl[fi], xa, xb, dy, 1, null);
						gioi++;
					}
				}
			}
		}
		// ---------------- (2) hai dầm giao nhau, thép cùng lớp chạm nhau
		int mdt = 0;
		for (int ia = 0; ia < bms.Count; ia++)
		for (int ib = ia + 1; ib < bms.Count; ib++) {
			var A = bms[ia]; var B = bms[ib];
			// A pair is compared only when its axes differ by 60° to 120° in plan (|cos| ≤ 0.5)
			// and its plan boxes are within 50 mm of each other.
			if (Math.Abs(A.Ux * B.Ux + A.Uy * B.Uy) > 0.5) continue;
			if (A.Box[0] > B.Box[2] + 50 || B.Box[0] > A.Box[2] + 50 || A.Box[1] > B.Box[3] + 50 || B.Box[1] > A.Box[3] + 50) continue;
			// Top layers are compared with top layers and bottom layers with bottom layers; runs
			// with layer 0 take no part.
			foreach (int lay in new[] { 1, -1 }) {
				var ra = A.Lns.Where(q => q.Layer == lay).ToList();
				var rb = B.Lns.Where(q => q.Layer == lay).ToList();
				if (ra.Count == 0 || rb.Count == 0) continue;
				var hits = new List<double[]>();
				foreach (var la in ra)
					foreach (var lb in rb) {
						// B's run endpoints are taken into A's local frame. t is where that
						// projected run crosses A's run line y = la.Y, and it is accepted up to 2%
						// beyond either end.
						var p0 = A.F.L(B.F.W(new[] { lb.X0, lb.Y, lb.Z }));
						var p1 = A.F.L(B.F.W(new[] { lb.X1, lb.Y, lb.Z }));
						if (Math.Abs(p1[1] - p0[1]) < 1e-6) continue;
						double t = (la.Y - p0[1]) / (p1[1] - p0[1]);
						if (t < -0.02 || t > 1.02) continue;
						double xA = p0[0] + t * (p1[0] - p0[0]);
						if (xA < la.X0 - 20 || xA > la.X1 + 20) continue;
						// xB is the same crossing in B's own local x, since both endpoints share
						// lb.Y and lb.Z.
						double xB = lb.X0 + t * (lb.X1 - lb.X0);
						double zA = A.F.Z + la.Z, zB = B.F.Z + lb.Z;
						double need = (la.D + lb.D) / 2 + 2;
						// A hit needs vertical clearance. For example, diameters 20 and 22 give
						// need = 23, and a hit is recorded when the heights differ by under 22 mm.
						if (Math.Abs(zA - zB) < need - 1) hits.Add(new[] { xA, xB, zA, zB, need });
					}
				if (hits.Count == 0) continue;
				// Dầm chạy suốt qua nút (thừa trên 300 mm cả hai phía) thì giữ thép ở ngoài.
				Func<Bm, List<Ln>, double, double, bool> through = (bm, r, lo, hi) => r.Max(q => q.X1) - hi > 300 && lo - r.Min(q => q.X0) > 300;
				bool thA = through(A, ra, hits.Min(h => h[0]), hits.Max(h => h[0]));
				bool thB = through(B, rb, hits.Min(h => h[1]), hits.Max(h => h[1]));
				// upper favours A when A alone runs through. Otherwise the deeper beam wins, then
				// the one with the larger maximum diameter in this layer, then the one closer to
				// world x.
				bool upper = thA != thB ? thA
					: Math.Abs(A.Depth - B.Depth) > 1 ? A.Depth > B.Depth
					: Math.Abs(ra.Max(q => q.D) - rb.Max(q => q.D)) > 0.5 ? ra.Max(q => q.D) > rb.Max(q => q.D)
					: Math.Abs(A.Ux) >= Math.Abs(B.Ux);
				// On the top layer, the beam chosen by upper moves down; on the bottom layer, the
				// other beam moves up.
				bool moveA = lay == 1 ? upper : !upper;
				var mv = moveA ? ra : rb;
				double dz = 0;
				foreach (var h in hits) {
					double zm = moveA ? h[2] : h[3];
					double zf = moveA ? h[3] : h[2];
					// dz is the largest shift needed over all hits, kept ≤ 0 for the top layer and
					// ≥ 0 for the bottom. For example, top zm = 500, zf = 505 and need 23 give 505
					// − 23 − 500 = −18, that is 18 mm down.
					dz = lay == 1 ? Math.Min(dz, zf - h[4] - zm) : Math.Max(dz, zf + h[4] - zm);
				}
				if (Math.Abs(dz) < 0.5) continue;
				double xa = hits.Min(h => moveA ? h[0] : h[1]);
				double xb = hits.Max(h => moveA ? h[0] : h[1]);
				// The flat range spans the hits in the mover's local x, padded by the largest need
				// plus 10 mm. Every mover run of this layer that touches it is queued on local z.
				double ext = hits.Max(h => h[4]) + 10;
				if (Skip.Contains("2")) continue;
				foreach (var ln in mv)
					if (ln.X0 <= xb + ext && ln.X1 >= xa - ext) {
						warp(ln, xa - ext, xb + ext, dz, 2, (moveA ? B : A).E.Tag);
						mdt++;
					}
			}
		}
		// Applies the queue line by line. Each ramp is max(30, 6·|shift|) long, so 18 mm gives 108
		// mm and 4 mm gives 30 mm. Clean then merges points closer than half the bar diameter,
		// with a floor of 3 mm.
		foreach (var kv in warps)
			foreach (var kl in kv.Value) {
				var line = kv.Key.Lines[kl.Key];
				foreach (var w in kl.Value) line = Warp(line, w.Xa, w.Xb, Math.Max(30, 6 * Math.Abs(w.Dv)), w.Dv, w.Ax);
				kv.Key.Lines[kl.Key] = Clean(line, Math.Max(3, kv.Key.Bar.D / 2));
			}
		// Đai dời ra ngoài đoạn bẻ xiên; đai nằm giữa đoạn hạ thì ghi chú.
		int warpd = 0;
		var nml = new List<string>();
		foreach (var b in bms) {
			var zs = new List<double[]>();
			var bys = new List<string>();
			// The Ln ranges were captured before the warps. A ramp side is counted only where the
			// run extends more than 1 mm past the flat range.
			foreach (var ln in b.Lns) {
				Dictionary<int, List<Wp>> g2;
				List<Wp> ws;
				if (!warps.TryGetValue(ln.Set, out g2) || !g2.TryGetValue(ln.Idx, out ws)) continue;
				foreach (var w in ws) {
					double L = Math.Max(30, 6 * Math.Abs(w.Dv));
					bool lft = ln.X0 < w.Xa - 1, rgt = ln.X1 > w.Xb + 1;
					// The zone layout is [ramp start, flat start, flat end, ramp end].
					zs.Add(new[] { lft ? w.Xa - L : w.Xa, w.Xa, w.Xb, rgt ? w.Xb + L : w.Xb });
					bys.Add(w.By);
				}
			}
			if (zs.Count == 0) continue;
			// Zones are merged in order of ramp start whenever one starts before the previous one
			// ends. Each merged zone gathers the other-beam tags, which only step 2 entries carry.
			var order = Enumerable.Range(0, zs.Count).OrderBy(i => zs[i][0]).ToList();
			var sv = new List<double[]>();
			var sb = new List<HashSet<string>>();
			foreach (int i in order) {
				double[] p = zs[i];
				double[] last = sv.Count > 0 ? sv[sv.Count - 1] : null;
				if (last != null && p[0] <= last[3]) {
					last[1] = Math.Min(last[1], p[1]);
					last[2] = Math.Max(last[2], p[2]);
					last[3] = Math.Max(last[3], p[3]);
				} else {
					sv.Add((double[])p.Clone());
					sb.Add(new HashSet<string>());
				}
				if (bys[i] != null) sb[sb.Count - 1].Add(bys[i]);
			}
			// Stirrups are found as in step 1, but with their set and line index so they can be
			// rewritten. Positions within 5 mm of the previous sorted one share a cluster and move
			// together.
			var supR = new List<Tuple<KcBars, int, double>>();
			foreach (var s in b.E.Bars) {
				if (s.Role == "MAIN") continue;
				for (int i = 0; i < s.Lines.Count; i++) {
					var m = s.Lines[i];
					if (m.Length < 3) continue;
					double minx = m.Min(q => q[0]);
					if (m.Max(q => q[0]) - minx > 40) continue;
					supR.Add(Tuple.Create(s, i, minx));
				}
			}
			if (supR.Count == 0) continue;
			var posSet = new List<double>();
			var posIdx = new int[supR.Count];
			foreach (int i in Enumerable.Range(0, supR.Count).OrderBy(i => supR[i].Item3)) {
				if (posSet.Count == 0 || supR[i].Item3 - posSet[posSet.Count - 1] > 5) posSet.Add(supR[i].Item3);
				posIdx[i] = posSet.Count - 1;
			}
			var pos = posSet.ToArray();
			// Moves keep a 15 mm gap past a ramp and may not leave the original first-to-last
			// stirrup range.
			double gap = 15, poslo = pos[0], poshi = pos[pos.Length - 1];
			for (int gi = 0; gi < sv.Count; gi++) {
				var z = sv[gi];
				// A stirrup inside the flat part cannot be moved out, so the zone is skipped. If
				// the zone came from step 2, a note gives the beam, the other beams and the world
				// point of the flat middle.
				if (pos.Any(x => x > z[1] + 1 && x < z[2] - 1)) {
					if (sb[gi].Count > 0) {
						var c = b.F.W(new[] { (z[1] + z[2]) / 2, 0.0, 0.0 });
						nml.Add(b.E.Tag + " ← " + string.Join("/", sb[gi]) + " (" + Calc.I(c[0]) + ", " + Calc.I(c[1]) + ")");
					}
					continue;
				}
				foreach (int sgn in new[] { -1, 1 }) {
					// Sides without a ramp are skipped.
					if (sgn < 0 ? z[0] > z[1] - 0.5 : z[3] < z[2] + 0.5) continue;
					// Takes the stirrups at or beyond the flat edge on this side, nearest first.
					var tr = Enumerable.Range(0, pos.Length)
						.Where(i => sgn < 0 ? pos[i] <= z[1] : pos[i] >= z[2])
						.OrderBy(i => sgn < 0 ? -pos[i] : pos[i]).ToList();
					double wall = sgn < 0 ? z[0] - gap : z[3] + gap;
					double last = double.NaN, preprev = double.NaN;
					var changes = new List<KeyValuePair<int, double>>();
					bool ok = true;
					// The first stirrup is pushed just past the ramp. Each next one must stay lim
					// from the new position of the one before, where lim is the larger of 30 mm
					// and half its original spacing. For example, with ramp end 1000 and stirrups
					// at 990 and 1090, 990 moves to 1015; then lim = 50, and 1090 ≥ 1065 stays,
					// which ends the chain.
					foreach (int t in tr) {
						double p = pos[t];
						double t_ = p;
						if (double.IsNaN(last)) {
							if (sgn < 0 ? p > wall : p < wall) t_ = wall;
						} else {
							double lim = Math.Max(30, Math.Abs(p - preprev) / 2);
							if (sgn < 0 ? p > last - lim : p < last + lim) t_ = last + sgn * lim;
						}
						preprev = p;
						if (Math.Abs(t_ - p) < 0.5) break;
						// A chain that would leave the stirrup range is dropped as a whole.
						// Accepted moves update pos at once, so later zones see them.
						if (t_ < poslo - 0.5 || t_ > poshi + 0.5) { ok = false; break; }
						last = t_;
						changes.Add(new KeyValuePair<int, double>(t, t_));
					}
					if (!ok) continue;
					foreach (var ch in changes) { pos[ch.Key] = ch.Value; warpd++; }
				}
			}
			for (int i = 0; i < supR.Count; i++) {
				// Each stirrup line is translated along local x by its cluster's move; y and z
				// stay as they are.
				double dx = pos[posIdx[i]] - posSet[posIdx[i]];
				if (Math.Abs(dx) < 0.5) continue;
				KcBars bb = supR[i].Item1;
				bb.Lines[supR[i].Item2] = bb.Lines[supR[i].Item2].Select(q => new[] { q[0] + dx, q[1], q[2] }).ToArray();
			}
		}
		// Wall starter offsets: the world plan offset is rotated into the wall's local frame.
		// WarpZ reaches the full offset at zt, with a ramp of max(30, 6·|offset|) below it.
		foreach (var pp in supL) {
			var f = xf(pp.Value.Item1);
			double dox = pp.Value.Item2, doy = pp.Value.Item3;
			double gx = f.C * dox + f.S * doy, gy = -f.S * dox + f.C * doy;
			double wz = pp.Value.Item4 - f.Z;
			double L = Math.Max(30, 6 * Math.Sqrt(dox * dox + doy * doy));
			var ss = pp.Key.Item1;
			ss.Lines[pp.Key.Item2] = Clean(WarpZ(ss.Lines[pp.Key.Item2], wz, L, gx, gy), Math.Max(3, ss.Bar.D / 2));
		}
		// ---------------- (3) đoạn bẻ đầu cột
		var sol = new Solids(els, xf);
		int cut = 0, cut2 = 0;
		foreach (var e in els) {
			if (Skip.Contains("3") || e.Ifc != "IfcColumn" || e.Body.Count == 0 || e.Body[0].Poly == null) continue;
			var f = xf(e);
			var poly = e.Body[0].Poly;
			// Centre and half sizes of the first body polygon's bounding box, in column local
			// coordinates.
			double cx = (poly.Min(q => q[0]) + poly.Max(q => q[0])) / 2;
			double cy = (poly.Min(q => q[1]) + poly.Max(q => q[1])) / 2;
			double hx = (poly.Max(q => q[0]) - poly.Min(q => q[0])) / 2;
			double hy = (poly.Max(q => q[1]) - poly.Min(q => q[1])) / 2;
			List<double[]> dirs = null;
			var legs = new List<Tuple<KcBars, int, double[], double>>();
			foreach (var s in e.Bars) {
				if (s.Role != "MAIN") continue;
				for (int i = 0; i < s.Lines.Count; i++) {
					var m = s.Lines[i];
					int n = m.Length;
					if (n < 2) continue;
					var a = m[n - 2]; var t = m[n - 1];
					// đoạn cuối nằm ngang ở đỉnh thanh
					if (Math.Abs(a[2] - t[2]) > 1 || m.Any(q => q[2] > a[2] + 1)) continue;
					double len = Math.Sqrt((t[0] - a[0]) * (t[0] - a[0]) + (t[1] - a[1]) * (t[1] - a[1]));
					if (len < 20) continue;
					legs.Add(Tuple.Create(s, i, a, len));
				}
			}
			if (legs.Count == 0) continue;
			// Each leg is first recorded as a zero-length segment at its bend, so unprocessed legs
			// block only their bend points. A processed leg's chosen segment replaces its entry.
			var placed = legs.Select(t => new[] { t.Item3[0], t.Item3[1], t.Item3[0], t.Item3[1], t.Item3[2], t.Item1.Bar.D }).ToList();
			for (int li = 0; li < legs.Count; li++) {
				var leg = legs[li];
				var s = leg.Item1;
				var a = leg.Item3;
				double len = leg.Item4;
				double d = s.Bar.D;
				var m = s.Lines[leg.Item2];
				int n = m.Length;
				// Beam directions are found once per column, at the height of the first leg
				// handled.
				if (dirs == null) dirs = BeamDirs(bms, f, cx, cy, hx, hy, f.Z + a[2]);
				double ox = a[0] - cx, oy = a[1] - cy;
				var outs = new List<double[]>();
				// When the bend is within 120 mm of a bounding face, the outward normal on that
				// axis becomes a candidate, so corner bars get two.
				if (Math.Abs(ox) > hx - 120) outs.Add(new double[] { Math.Sign(ox), 0 });
				if (Math.Abs(oy) > hy - 120) outs.Add(new double[] { 0, Math.Sign(oy) });
				// Thứ tự thử: ra ngoài theo hướng có dầm, vào trong, rồi theo cạnh dài.
				var cand = new List<double[]>();
				// Candidate order: outward normals within about 32° of a beam direction (dot above
				// 0.85), then every inward normal, then along the longer plan axis toward the
				// centre. Candidates can repeat.
				foreach (var o in outs)
					if (dirs.Any(q => q[0] * o[0] + q[1] * o[1] > 0.85)) cand.Add(o);
				foreach (var o in outs) cand.Add(new[] { -o[0], -o[1] });
				cand.Add(hx >= hy ? new[] { ox > 1 ? -1.0 : 1.0, 0.0 } : new[] { 0.0, oy > 1 ? -1.0 : 1.0 });
				// Samples the leg every 25 mm from 15 mm, plus its end point. Each sample must lie
				// in some element's concrete, not only this column's.
				Func<double[], bool> inside = cd => {
					for (double st = 15; st < len; st += 25)
						if (!sol.In(f.W(new[] { a[0] + cd[0] * st, a[1] + cd[1] * st, a[2] }))) return false;
					return sol.In(f.W(new[] { a[0] + cd[0] * len, a[1] + cd[1] * len, a[2] }));
				};
				// The leg is clear when, in plan, it keeps half the summed diameters plus 1 mm
				// from every other leg at nearly the same height.
				Func<double[], bool> free = cd => {
					double ex = a[0] + cd[0] * len, ey = a[1] + cd[1] * len;
					for (int k2 = 0; k2 < placed.Count; k2++) {
						var pl = placed[k2];
						if (k2 == li || Math.Abs(pl[4] - a[2]) > (pl[5] + d) / 2 + 1) continue;
						if (SegDist(a[0], a[1], ex, ey, pl[0], pl[1], pl[2], pl[3]) < (pl[5] + d) / 2 + 1) return false;
					}
					return true;
				};
				// A clear direction inside concrete is preferred, then any direction inside
				// concrete. If there is none, cut2 counts the leg and the bar stays as it is. The
				// leg length is kept and only the end point changes, in a cloned array.
				var dir = cand.FirstOrDefault(cd => inside(cd) && free(cd)) ?? cand.FirstOrDefault(cd => inside(cd));
				if (dir == null) { cut2++; continue; }
				var end = new[] { a[0] + dir[0] * len, a[1] + dir[1] * len, a[2] };
				placed[li] = new[] { a[0], a[1], end[0], end[1], a[2], d };
				var last = m[n - 1];
				if (Math.Abs(end[0] - last[0]) > 0.5 || Math.Abs(end[1] - last[1]) > 0.5) {
					var nm = (double[][])m.Clone();
					nm[n - 1] = end;
					s.Lines[leg.Item2] = nm;
					cut++;
				}
			}
		}
		// Chân bẻ thép trên dầm ra ngoài bê tông gối.
		var ebW = new Dictionary<string, double>();
		foreach (var b in bms)
			foreach (var ln in b.Lns.Where(q => q.Layer == 1)) {
				var p = ln.Set.Lines[ln.Idx];
				foreach (int ax in new[] { 0, 1 }) {
					if (p.Length < 2) continue;
					var q = ax == 0 ? p[1] : p[p.Length - 2];
					var P = ax == 0 ? p[0] : p[p.Length - 1];
					if (Math.Abs(q[0] - P[0]) > 1 || Math.Abs(q[1] - P[1]) > 1) continue;      // chân xiên
					if (P[2] > q[2] - 50) continue;                                             // chân không bẻ xuống
					double dx2 = 0;
					// Samples every 10 mm. dx2 is the length from the tip up to the highest sample
					// outside concrete, plus 10; for example, a tip at 0 and a highest outside
					// sample at 200 give 210. Values under 20 mm are ignored, and each beam end
					// keeps its largest value.
					for (double z = q[2] - 10; z >= P[2] - 0.5; z -= 10)
						if (!sol.In(b.F.W(new[] { P[0], P[1], z }))) dx2 = Math.Max(dx2, z - P[2] + 10);
					if (dx2 < 20) continue;
					string why = b.E.Tag + (ax == 0 ? " (đầu trái)" : " (đầu phải)");
					double v5;
					if (!ebW.TryGetValue(why, out v5) || dx2 > v5) ebW[why] = dx2;
				}
			}
		// The notes list at most 25 ends, largest first, and at most 30 distinct mid-span joints.
		if (ebW.Count > 0) notes.Add("Chân bẻ thép trên ra ngoài bê tông gối (gối thật là dầm nông? khai báo \"goidam\" = chiều cao dầm đỡ — chân bẻ sẽ giới hạn trong dầm đỡ, neo thiếu có cảnh báo): " +
			string.Join(", ", ebW.OrderByDescending(kv => kv.Value).Take(25).Select(kv => kv.Key + " " + Calc.I(kv.Value) + " mm")) +
			(ebW.Count > 25 ? "…" : ""));
		if (nml.Count > 0) notes.Add("Dầm giao giữa nhịp: thép trên dầm đỡ đang hạ cục bộ dưới dầm gác lên (móc đai chạm thanh) — ghi tên dầm gác lên vào daigc của dầm đỡ (\"tâm/rộng/số đai/tên\") để hạ cả dầm theo quy ước, 2D và 3D cùng đổi: " + string.Join(", ", nml.Distinct().Take(30)) + (nml.Distinct().Count() > 30 ? "… (" + nml.Distinct().Count() + " chỗ)" : ""));
		// The summary is added only when gioi, mdt, cut or cut2 is non-zero, so stirrup moves or
		// wall starter offsets alone add none.
		if (gioi > 0 || mdt > 0 || cut > 0 || cut2 > 0) notes.Add("Thép ở nút (quy ước TCVN 5574:2018 10.3.2, 10.4.11; TCVN 9386:2012 5.6.2.2): " + gioi + " thanh dầm bẻ xiên vào trong thép cột / vách / đài, " + mdt + " thanh hạ / nâng ở chỗ hai dầm giao nhau, " + warpd + " đai dời ra sau đoạn bẻ xiên, " + cut + " đoạn bẻ đầu cột đổi hướng (theo dầm / vào lõi)" + (cut2 > 0 ? " (" + cut2 + " đoạn không hướng nào nằm trong bê tông — giữ như bản vẽ)" : "") + (nofit > 0 ? "; " + nofit + " hàng thép dầm không xếp được vào trong thép đứng (nút quá chật)" : "") + (su > 0 ? "; " + su + " đoạn dầm trên vách: thép dầm giữ ở góc đai, " + supL.Count + " thép chờ vách luồn vào trong lồng thép dầm" : ""));
		return notes;
	}

	// Hướng (trong hệ cục bộ của cột) của các dầm có thép trên đi qua đầu cột.
	private static List<double[]> BeamDirs(List<Bm> bms, Xf f, double cx, double cy, double hx, double hy, double z) {
		// Directions are beam axes rotated into the column frame: (cl, sl) is the cosine and sine
		// of the beam rotation minus the column rotation.
		var a = new List<double[]>();
		var b = f.W(new[] { cx, cy, 0.0 });
		foreach (var d in bms) {
			// Skips beams whose plan box is more than 1000 mm from the column centre. The others
			// need top runs within 500 mm of the given height, with the column centre inside their
			// lateral and axial reach grown by the larger half size.
			if (b[0] < d.Box[0] - 1000 || b[0] > d.Box[2] + 1000 || b[1] < d.Box[1] - 1000 || b[1] > d.Box[3] + 1000) continue;
			var q = d.F.L(new[] { b[0], b[1], z });
			var rows = d.Lns.Where(ln => ln.Layer == 1 && Math.Abs(ln.Z - q[2]) < 500).ToList();
			if (rows.Count == 0) continue;
			double ylim = rows.Max(ln => Math.Abs(ln.Y)) + Math.Max(hx, hy);
			if (Math.Abs(q[1]) > ylim) continue;
			if (q[0] < rows.Min(ln => ln.X0) - Math.Max(hx, hy)) continue;
			if (q[0] > rows.Max(ln => ln.X1) + Math.Max(hx, hy)) continue;
			var fl = d.F;
			double cl = fl.C * f.C + fl.S * f.S; double sl = -fl.C * f.S + fl.S * f.C;
			// A direction is added for each side where the top runs continue more than the larger
			// half size plus 100 mm past the column centre. A through beam therefore gives two
			// opposite directions and an ending beam gives one.
			if (rows.Max(ln => ln.X1) - q[0] > Math.Max(hx, hy) + 100) a.Add(new[] { cl, sl });
			if (q[0] - rows.Min(ln => ln.X0) > Math.Max(hx, hy) + 100) a.Add(new[] { -cl, -sl });
		}
		return a;
	}

	// Dời thanh theo độ cao: x/y cộng f(z)·(ox, oy), f tăng tuyến tính từ 0 tại za - L đến 1 tại za.
	private static double[][] WarpZ(double[][] l, double za, double L, double ox, double oy) {
		// The ramp is 0 at or below za − L and 1 at or above za; for example, za = 1000 and L =
		// 120 give half the offset at z = 940.
		Func<double, double> f = z => z <= za - L ? 0 : z >= za ? 1 : (z - (za - L)) / L;
		var def = new[] { za - L, za };
		var o = new List<double[]>();
		Action<double[]> add = q => {
			var n = f(q[2]);
			var p = new[] { q[0] + n * ox, q[1] + n * oy, q[2] };
			if (o.Count == 0) { o.Add(p); return; }
			var r = o[o.Count - 1];
			if (Math.Abs(r[0] - p[0]) + Math.Abs(r[1] - p[1]) + Math.Abs(r[2] - p[2]) > 0.01) o.Add(p);
		};
		// Breakpoints are inserted, in travel order, where a segment crosses za − L or za, so the
		// bent bar stays piecewise linear. Crossings at a segment's own ends are skipped, and
		// near-duplicate points (summed deltas ≤ 0.01) are dropped.
		for (int i = 0; i < l.Length; i++) {
			add(l[i]);
			if (i + 1 >= l.Length) continue;
			var a = l[i]; var b = l[i + 1];
			double dz = b[2] - a[2];
			if (Math.Abs(dz) < 1e-6) continue;
			foreach (var yp in (dz > 0 ? def.OrderBy(v => v) : def.OrderByDescending(v => v))) {
				double t = (yp - a[2]) / dz;
				if (t <= 1e-6 || t >= 0.999999) continue;
				add(new[] { a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1]), yp });
			}
		}
		return o.ToArray();
	}

	// Min distance between 2 2D segments
	private static double SegDist(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy) {
		Func<double, double, double, double, double, double, double> d = (px, py, x0, y0, x1, y1) => {
			double vx = x1 - x0, vy = y1 - y0;
			double l2 = vx * vx + vy * vy;
			// The projection parameter is clamped to the segment, and is 0 for a zero-length
			// segment, which then acts as a point.
			double t = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((px - x0) * vx + (py - y0) * vy) / l2));
			double fx = x0 + t * vx - px, fy = y0 + t * vy - py;
			return Math.Sqrt(fx * fx + fy * fy);
		};
		// The distance is the smallest of four point-to-segment distances, or 0 when the segments
		// cross. Parallel segments skip the crossing test.
		double m1 = d(ax, ay, cx, cy, dx, dy), m2 = d(bx, by, cx, cy, dx, dy);
		double m3 = d(cx, cy, ax, ay, bx, by), m4 = d(dx, dy, ax, ay, bx, by);
		// check intersection via segment-segment intersection parameters
		double d1x = bx - ax, d1y = by - ay, d2x = dx - cx, d2y = dy - cy;
		double det = d1x * d2y - d1y * d2x;
		if (Math.Abs(det) > 1e-9) {
			double t = ((cx - ax) * d2y - (cy - ay) * d2x) / det;
			double u2 = ((cx - ax) * d1y - (cy - ay) * d1x) / det;
			if (t >= 0 && t <= 1 && u2 >= 0 && u2 <= 1) return 0;
		}
		return Math.Min(Math.Min(m1, m2), Math.Min(m3, m4));
	}

	/// <summary>
	/// Element placement: W maps local to world by rotating through (C, S) about the vertical axis
	/// and translating, and L is its inverse. Height is only shifted.
	/// </summary>
	class Xf {
		public double X, Y, Z, C, S;
		public double[] W(double[] p) => new[] { X + C * p[0] - S * p[1], Y + S * p[0] + C * p[1], Z + p[2] };
		public double[] L(double[] w) {
			double dx = w[0] - X, dy = w[1] - Y;
			return new[] { C * dx + S * dy, -S * dx + C * dy, w[2] - Z };
		}
	}
	// Đoạn thẳng dọc trục dầm của một thanh thép dọc (hệ cục bộ dầm).
	class Ln {
		public KcBars Set;
		public int Idx;
		public double D;
		/// <summary>
		/// Y and Z are the run's constant local coordinates, and X0 ≤ X1 bound it along the axis.
		/// </summary>
		public double Y, Z, X0, X1;
		public int Layer; // +1 lớp trên, -1 lớp dưới, 0 thép giá
	}
	class Bm {
		public int El;
		public KcElem E;
		public Xf F;
		public double Depth;
		public double Ux, Uy;
		public double[] Box;
		public List<Ln> Lns = new List<Ln>();
	}
	class Vb {
		public double X, Y, Z0, Z1, D;
		/// <summary>
		/// 1 for wall segments, 0 for columns and footings.
		/// </summary>
		public double W;
		public KcBars S;
		public int I;
		public int N;
		public KcElem E;
	}
	class Wp {
		public double Xa, Xb, Dv;
		/// <summary>
		/// Index of the coordinate Warp shifts: 1 for local y, 2 for local z.
		/// </summary>
		public int Ax;
		public string By;
	}
	// Khối bê tông của mọi cấu kiện, chia lưới 2 m để tra điểm nằm trong bê tông.
	class Solids {
		readonly List<KcElem> els;
		readonly Func<KcElem, Xf> xf;
		const double C = 2000;
		/// <summary>
		/// Each body is registered in every 2000 mm cell its world plan box touches, so In needs to
		/// look only in the point's own cell.
		/// </summary>
		readonly Dictionary<long, List<Tuple<int, KcSolid, double[]>>> grid = new Dictionary<long, List<Tuple<int, KcSolid, double[]>>>();
		public Solids(List<KcElem> els, Func<KcElem, Xf> xf) {
			this.els = els;
			this.xf = xf;
			for (int i = 0; i < els.Count; i++) {
				var f = xf(els[i]);
				foreach (var s in els[i].Body) {
					var pts = new List<double[]>();
					// Box corners come from face points, or else from the polygon extruded between
					// Z0 and Z0 + Depth. A body with neither is not registered.
					if (s.Faces != null) {
						foreach (var fc in s.Faces) pts.AddRange(fc);
					} else if (s.Poly != null) {
						foreach (var k in s.Poly) {
							pts.Add(new[] { k[0], k[1], s.Z0 });
							pts.Add(new[] { k[0], k[1], s.Z0 + s.Depth });
						}
					}
					if (pts.Count == 0) continue;
					var bb = new[] { 1e18, 1e18, 1e18, -1e18, -1e18, -1e18 };
					foreach (var p in pts) {
						var w = f.W(p);
						for (int n = 0; n < 3; n++) {
							bb[n] = Math.Min(bb[n], w[n]);
							bb[n + 3] = Math.Max(bb[n + 3], w[n]);
						}
					}
					var item = Tuple.Create(i, s, bb);
					for (long ix = (long)Math.Floor(bb[0] / C); ix <= (long)Math.Floor(bb[3] / C); ix++)
					for (long iy = (long)Math.Floor(bb[1] / C); iy <= (long)Math.Floor(bb[4] / C); iy++) {
						long key = Key(ix, iy);
						List<Tuple<int, KcSolid, double[]>> cell;
						if (!grid.TryGetValue(key, out cell)) grid[key] = cell = new List<Tuple<int, KcSolid, double[]>>();
						cell.Add(item);
					}
				}
			}
		}
		public bool In(double[] w) {
			List<Tuple<int, KcSolid, double[]>> cell;
			if (!grid.TryGetValue(Key(Math.Floor(w[0] / C), Math.Floor(w[1] / C)), out cell)) return false;
			foreach (var c in cell) {
				var bb = c.Item3;
				if (w[0] < bb[0] - 0.5 || w[0] > bb[3] + 0.5 || w[1] < bb[1] - 0.5 || w[1] > bb[4] + 0.5 || w[2] < bb[2] - 0.5 || w[2] > bb[5] + 0.5) continue;
				var s = c.Item2;
				// Bodies given by faces, or without a polygon, count as containing any point in
				// their box. Polygon bodies also need the point inside the local height range,
				// inside the polygon and outside every hole.
				if (s.Faces != null || s.Poly == null) return true;
				var p = xf(els[c.Item1]).L(w);
				if (p[2] < s.Z0 - 0.5 || p[2] > s.Z0 + s.Depth + 0.5) continue;
				if (InPoly(s.Poly, p) && !s.Holes.Any(h => InPoly(h, p))) return true;
			}
			return false;
		}
	}
	/// <summary>
	/// Packs two cell indices into one key; keys stay distinct while the y index lies between
	/// -100000 and 899999.
	/// </summary>
	private static long Key(double ix, double iy) { return ((long)ix + 100000) * 1000000L + (long)iy + 100000; }
	private static bool InPoly(List<double[]> poly, double[] p) {
		// Even-odd ray test in plan along +x; a point lying on an edge may fall either way.
		bool inside = false;
		for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
			if ((poly[i][1] > p[1]) != (poly[j][1] > p[1]) && p[0] < (poly[j][0] - poly[i][0]) * (p[1] - poly[i][1]) / (poly[j][1] - poly[i][1]) + poly[i][0])
				inside = !inside;
		return inside;
	}

	// Đoạn dài nhất (trên 50 mm) chạy dọc trục x của thanh.
	private static Ln Summ(double[][] l) {
		// Only segments whose Y and Z match within 1 mm count, and the longest above 50 mm wins,
		// with its start point giving Y and Z. For example, a line whose such segments are 40 and
		// 30 mm yields null.
		int bi = -1; double bl = 50;
		for (int i = 0; i + 1 < l.Length; i++) {
			var A = l[i]; var B = l[i + 1];
			if (Math.Abs(A[1] - B[1]) > 1 || Math.Abs(A[2] - B[2]) > 1) continue;
			double d = Math.Abs(B[0] - A[0]);
			if (d > bl) { bl = d; bi = i; }
		}
		if (bi < 0) return null;
		var p = l[bi]; var q = l[bi + 1];
		return new Ln { Y = p[1], Z = p[2], X0 = Math.Min(p[0], q[0]), X1 = Math.Max(p[0], q[0]) };
	}

	// Bỏ các điểm giữa gần điểm trước hơn tol; giữ điểm đầu và điểm cuối.
	private static double[][] Clean(double[][] l, double tol) {
		// Example with tol 10: for x = 0, 4, 20, 26, the 4 is dropped and 26, only 6 past 20,
		// replaces 20, giving 0, 26. Lines under three points, or with nothing dropped, are
		// returned as they are.
		if (l.Length < 3) return l;
		Func<double[], double[], double> dd = (a, b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
		var o = new List<double[]>(); o.Add(l[0]);
		for (int i = 1; i < l.Length - 1; i++) if (dd(l[i], o[o.Count - 1]) >= tol) o.Add(l[i]);
		var last = l[l.Length - 1];
		if (o.Count > 1 && dd(last, o[o.Count - 1]) < tol) o[o.Count - 1] = last; else o.Add(last);
		return o.Count == l.Length ? l : o.ToArray();
	}

	// Dời thanh theo trục ax một lượng dv trong đoạn [xa, xb], chuyển tiếp tuyến tính dài L hai bên.
	private static double[][] Warp(double[][] l, double xa, double xb, double L, double dv, int ax) {
		// Trapezoid profile: 0 outside xa − L … xb + L, linear ramps on each side, and dv on the
		// flat range. For example, xa = 1000, L = 108 and dv = −18 give −9 at x = 946.
		if (Math.Abs(dv) < 0.05) return l;
		Func<double, double> f = x => x <= xa - L || x >= xb + L ? 0 : x < xa ? dv * (x - (xa - L)) / L : x > xb ? dv * (xb + L - x) / L : dv;
		var def = new[] { xa - L, xa, xb, xb + L };
		var o = new List<double[]>();
		Action<double[]> add = q => {
			var r = new[] { q[0], q[1], q[2] };
			r[ax] += f(q[0]);
			if (o.Count == 0) { o.Add(r); return; }
			var L0 = o[o.Count - 1];
			if (Math.Abs(L0[0] - r[0]) + Math.Abs(L0[1] - r[1]) + Math.Abs(L0[2] - r[2]) > 0.01) o.Add(r);
		};
		// Breakpoints are inserted at each of the four profile x values a segment crosses, so the
		// ramps stay linear; segments with no change in x get none.
		for (int i = 0; i < l.Length; i++) {
			add(l[i]);
			if (i + 1 >= l.Length) continue;
			var a = l[i]; var b = l[i + 1];
			double dx = b[0] - a[0];
			if (Math.Abs(dx) < 1e-6) continue;
			foreach (var xp in (dx > 0 ? def.OrderBy(v => v) : def.OrderByDescending(v => v))) {
				double t = (xp - a[0]) / dx;
				if (t <= 1e-6 || t >= 0.999999) continue;
				add(new[] { a[0] + t * dx, a[1] + t * (b[1] - a[1]), a[2] + t * (b[2] - a[2]) });
			}
		}
		return o.ToArray();
	}
}
}
