using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed partial class CadScene {
	// Địa chỉ Y của từng dòng khi MText có thuộc tính đoạn (giãn dòng riêng, khoảng trước/sau đoạn):
	// lpara cho chỉ số đoạn của mỗi dòng, props là thuộc tính từng đoạn; bottom = đáy khối chữ.
	private static double[] MLinesP(double h, double lsf, bool exact, double[] chh, double[] top, double[] bot, List<int> lpara, List<MPara> props, out double bottom) {
		int n = chh.Length;
		double[] Y = new double[n];
		Func<int, MPara> P = i => i < lpara.Count && lpara[i] >= 0 && lpara[i] < props.Count ? props[lpara[i]] : null;
		Func<int, double> a = i => Math.Max(chh[i], top[i]);
		// A paragraph spacing code of '\0' means the MText-wide style applies: 'E' for exact, 'L'
		// otherwise.
		Func<int, char> mode = i => { char s = P(i)?.Sp ?? '\0'; return s == '\0' ? (exact ? 'E' : 'L') : s; };
		// Paragraph Sp of 0 means the MText line-spacing factor lsf is used instead of the
		// paragraph factor SpF.
		Func<int, double> fac = i => { var p = P(i); return p == null || p.Sp == 0 ? lsf : p.SpF; };
		// bc_i: bước nhảy phía trên hàng i
		Func<int, double> bc = j => { char m = mode(j); double sf = fac(j);
			return m == 'e' || m == 'E' ? sf * h : (m == 'a' ? Math.Max(a(j), sf * 5.0 / 3.0 * h - h) : a(j)); };
		// fc_i: bước nhảy phía dưới hàng i
		Func<int, double> fc = i => { char m = mode(i); double sf = fac(i);
			if (m == 'm') return chh[i] * (5.0 * sf / 3.0 - 1) + (1.25 * sf - 1) * Math.Max(0, top[i] - chh[i]);
			if (m == 'e' || m == 'E') return 2.0 / 3.0 * sf * h;
			if (m == 'a') return 2.0 / 3.0 * chh[i];
			return (sf - 1) * a(i) + sf * (chh[i] + h) / 3.0; };
		for (int i = 0; i < n; i++) {
			// The first line sits below the origin by its paragraph's space-before plus its own
			// upper step.
			if (i == 0) { Y[0] = -(P(0)?.B ?? 0) - bc(0); continue; }
			// hai hàng liền nhau cùng kiểu 'a': lấy max của hai ước lượng thay cho fc + bc
			double jump = mode(i - 1) == 'a' && mode(i) == 'a'
				? Math.Max(fac(i-1) * ((chh[i-1] + h) / 3 + chh[i]), chh[i-1] * 2d / 3 + 0.25 * Math.Max(0, top[i-1] - chh[i-1]) + a(i))
				: fc(i - 1) + bc(i);
			// The space-after of the previous paragraph and the space-before of the next are added
			// only where the source paragraph changes.
			if (i < lpara.Count && lpara[i] != lpara[i - 1]) jump += (P(i - 1)?.A ?? 0) + (P(i)?.B ?? 0); // khoảng đoạn (sau A / trước B)
			Y[i] = Y[i - 1] - jump;
		}
		// Exact spacing with no paragraph override ends a third of h below the last baseline;
		// otherwise the bottom is the last baseline lowered by any descent below it.
		bottom = n == 0 ? 0 : (exact && (P(n - 1)?.Sp ?? 0) == 0 ? Y[n - 1] - h / 3 : Y[n - 1] + Math.Min(0, bot[n - 1]));
		return Y;
	}

	private static double AtomWidth(string s, MFmt f, MFace fc, double h) {
		if (string.IsNullOrEmpty(s)) return 0;
		if (fc.Enc != VnEnc.None) s = VnLegacy.ToUnicode(s, fc.Enc);
		else if (fc.St != null) s = DimGen.DisplayText(fc.St, s);
		double track = f.Track > 0 ? f.Track : 1;
		if (fc.Shx != null) // font SHX
			return ShxWidth(fc.Shx, s, h, f.Wf, true) * track;
		return DrawnWidth(s, fc.Face, fc.CapK, h, f.Wf) + (track - 1) * TtfTrack(fc, h, f.Wf) * s.Length;
	}

	// Phát lại các op đã bố cục: xoay theo rotDeg quanh (x, y), lật theo mir; op có UseCol lấy màu col.
	private static void RichReplay(Scene sc, List<ROp> ops, double x, double y, double rotDeg, SKColor col, string ly, bool mir = false) {
		double r = rotDeg * Math.PI / 180, cs = Math.Cos(r), sn = Math.Sin(r), my = mir ? -1 : 1;
		foreach (var op in ops) {
			SKColor c = op.UseCol ? col : op.C;
			// Local y is flipped by my before the rotation, so mirroring happens in the text's own
			// frame, around the baseline through (x, y).
			double gx = x + op.X0 * cs - op.Y0 * my * sn, gy = y + op.X0 * sn + op.Y0 * my * cs;
			if (op.Line) {
				sc.Line(gx, gy, x + op.X1 * cs - op.Y1 * my * sn, y + op.X1 * sn + op.Y1 * my * cs, c, 0, false, ly);
				continue;
			}
			var t = sc.Text(op.S, gx, gy, op.H, rotDeg, 'l', 'b', c, op.Wf, ly);
			if (t == null) continue;
			t.Face = op.Face; t.CapK = op.CapK; t.Oblique = op.Obl; t.Mirror = mir;
			// A mirrored text recomputes its bounds after the flag is set.
			if (mir) t.Bounds(t.TextBox());
			if (op.Shx != null) t.UseShx(op.Shx, null, true);
		}
	}

	// Bề rộng trung bình một ký tự TTF (EM=1000, chia capK), nhân chiều cao và width factor; dùng cho giãn cách chữ.
	private static double TtfTrack(MFace fc, double h, double wf) {
		try {
			SKFont f = drawFont ?? (drawFont = new SKFont(SKTypeface.Default, 1000));
			SKTypeface tf = fc.Face ?? DimGen.FendafenFace("Arial");
			if (f.Typeface != tf) f.Typeface = tf;
			double avg = f.Metrics.AverageCharacterWidth / 1000d;
			// Without a known face the cap ratio falls back to 0.716, matched with the Arial face
			// chosen above.
			double capK = fc.Face != null && fc.CapK > 0 ? fc.CapK : 0.716;
			if (avg > 0) return avg / capK * h * wf;
		} catch {}
		// Used when the font gives no positive average width or measuring throws; it scales with h
		// and the width factor like the measured value.
		return 0.6166 * h * wf;   // Arial default floor
	}

	private static double ShxLead(MAtom a, MFace fc) {   // lề trái mực của ký tự đầu một run
		string s = a.Stack == 0 ? a.Text : null;
		if (string.IsNullOrEmpty(s)) return 0;
		double llx;
		if (fc.Shx == null) {
			// Legacy-encoded text gets no bearing correction.
			if (fc.Enc != VnEnc.None) return 0;
			DimGen.FaceInk(fc.Face, fc.CapK, s[0].ToString(), a.F.H, out llx, out _);
			return Math.Max(0, (double)llx * a.F.Wf);
		}
		fc.Shx.Ink(s[0].ToString(), true, out double above, out _, out _, out _);
		return above * a.F.H / fc.Shx.Above * a.F.Wf;
	}

	private static double ShxTrail(MAtom a, MFace fc) {   // phần advance thừa sau mực của ký tự cuối: advance − ink
		string s = a.Stack == 0 ? a.Text : null;
		if (string.IsNullOrEmpty(s)) return 0;
		if (fc.Shx == null) {
			if (fc.Enc != VnEnc.None) return 0;
			string last = s[^1..];
			DimGen.FaceInk(fc.Face, fc.CapK, last, a.F.H, out _, out double inkW);
			return DrawnWidth(last, fc.Face, fc.CapK, a.F.H, a.F.Wf) - inkW * a.F.Wf;
		}
		string l = s[^1..];
		fc.Shx.Ink(l, true, out _, out double width, out _, out _);
		return (fc.Shx.Advance(l, true) * (a.F.Track > 0 ? a.F.Track : 1) - width) * a.F.H / fc.Shx.Above * a.F.Wf;
	}

	private static void RichRun(List<ROp> ops, string s, double lx, double lyb, double h, SKColor c, bool uc,
			MFmt f, MFace fc, Func<double, double, double[]> W) {
		// Runs of only spaces or no-break spaces emit no op.
		if (string.IsNullOrEmpty(s) || string.IsNullOrWhiteSpace(s.Replace('\u00A0', ' '))) return;
		if (fc.Enc != VnEnc.None) s = VnLegacy.ToUnicode(s, fc.Enc);
		else if (fc.St != null) s = DimGen.DisplayText(fc.St, s);
		// With tracking other than 1, each character is emitted on its own at its tracked offset,
		// with tracking reset to 1 so the recursion stops after one level; whitespace only
		// advances.
		if (f.Track != 1 && s.Length > 1) {
			var f1 = f.Clone(); f1.Track = 1;
			var c1 = new MFace { Face = fc.Face, CapK = fc.CapK, Shx = fc.Shx };
			bool pen = fc.Shx != null; double adv = 0;
			foreach (char ch in s) {
				string sc = ch.ToString();
				if (!char.IsWhiteSpace(ch)) RichRun(ops, sc, lx + adv, lyb, h, c, uc, f1, c1, W);
				adv += pen ? ShxWidth(fc.Shx, sc, h, f.Wf, true) * f.Track : DrawnWidth(sc, fc.Face, fc.CapK, h, f.Wf) + (f.Track - 1) * TtfTrack(fc, h, f.Wf);
			}
			return;
		}
		var p = W(lx, lyb);
		ops.Add(new ROp { S = s.Replace('\u00A0', ' '), X0 = p[0], Y0 = p[1], H = h, C = c, UseCol = uc,
			Wf = f.Wf, Obl = f.Obl, Face = fc.Face, CapK = fc.CapK, Shx = fc.Shx });
	}

	private void RichMText(Scene sc, MText mt, double x, double y, double h, double hScale, double rotDeg,
			SKColor col, double wf, string ly, string value = null, bool mir = false) {
		// Cache: khóa = nội dung + chiều cao/tỉ lệ + thuộc tính style và MText ảnh hưởng bố cục; màu không nằm
		// trong khóa vì RichReplay áp màu lúc phát lại.
		var styleFace = DimGen.TextFace(mt.Style, out float styleCapK);
		var b = mt.Style;
		value = value ?? mt.Value ?? "";
		string key = value + '\u0001' + h.ToString("R") + '|' + hScale.ToString("R") + '|'     // '\u0001' tách nội dung khỏi các tham số
			+ mt.RectangleWidth.ToString("R") + '|' + (b?.Name) + '|' + (b?.Filename) + '|' + (b?.BigFontFilename) + '|' + (b?.ObliqueAngle.ToString("R") ?? "") + '|' + wf.ToString("R") + '|'
			+ ((int)mt.AttachmentPoint) + '|' + mt.LineSpacing.ToString("R") + '|' + ((int)mt.LineSpacingStyle) + '|'
			+ styleFace?.FamilyName + '|' + styleCapK.ToString("R");
		// A cache hit needs the same MText and the same key; any change to text, height, style or
		// spacing rebuilds the ops.
		if (rlayCache.TryGetValue(mt, out RLay cached) && cached.Key == key) { RichReplay(sc, cached.Ops, x, y, rotDeg, col, ly, mir); return; }
		var ops = new List<ROp>();
		var fmt = new MFmt { H = h, Wf = wf };
		var props = new List<MPara>();
		var lines = RichParse(TextCodes(value), fmt, hScale, props);
		double lim = mt.RectangleWidth > 0 ? mt.RectangleWidth * hScale : 0;
		var wc = new Func<MFmt, MFace>(f => FaceOf(f, mt.Style, styleFace, styleCapK));
		foreach (var al in lines)
			foreach (var a in al) {
				var fc = wc(a.F);
				if (a.Stack != 0) {
					double ah = a.F.H * 0.7, wt = AtomWidth(a.Top, a.F, fc, ah), wb = AtomWidth(a.Bot, a.F, fc, ah);
					// '#' places top and bottom side by side with 0.35h between them; the other
					// stacks take the wider part, and '/' adds 0.1h for the bar. Both parts are
					// measured at 0.7 of the height.
					a.W = a.Stack == '#' ? wt + 0.35 * a.F.H + wb : Math.Max(wt, wb) + (a.Stack == '/' ? 0.1 * a.F.H : 0);
				} else a.W = AtomWidth(a.Text, a.F, fc, a.F.H);
			}
		var split = new List<List<MAtom>>(); var splitInd = new List<double>(); var splitW = new List<double>();
		// paraOf: chỉ số đoạn nguồn của mỗi dòng sau khi ngắt
		var paraOf = new List<int>();
		// Strips trailing spaces and returns their largest height, so a line of only spaces still
		// gets a height from them in the height pass.
		double rwCap(List<MAtom> l) { double rs = 0; while (l.Count > 0 && l[^1].Space) { rs = Math.Max(rs, l[^1].F.H); l.RemoveAt(l.Count - 1); } return rs; };
		for (int paraIdx = 0; paraIdx < lines.Count; paraIdx++) {
			var al = lines[paraIdx];
			var pr = paraIdx < props.Count ? props[paraIdx] : new MPara();
			// A width limit of 0 means no wrapping at all.
			double lim0 = lim > 0 ? lim - pr.R : 0;                          // bề rộng khả dụng: lim − lề phải
			double ind = Math.Max(0, pr.L + pr.I);   // thụt dòng đầu không về trái quá x=0
			var line = new List<MAtom>(); double w = 0, lead0 = 0, leadF = 0; bool started = false;   // lead0: khoảng đầu dùng kiểm lim0; leadF: lề trái mực của ký tự đầu dòng
			Func<double, double> nextStop = w2 => {   // điểm dừng tab kế tiếp: lề L, các tab của đoạn, rồi lưới 4h
				double best = double.MaxValue, posMax = 0;
				// A left margin still ahead of the cursor counts as the first stop, so a tab at
				// the start of a hanging indent jumps to L.
				if (pr.L > w2 + 1e-9) best = pr.L;
				if (pr.Tabs != null) foreach (double tp in pr.Tabs) { posMax = Math.Max(posMax, tp); if (tp > w2 + 1e-9 && tp < best) best = tp; }
				if (best < double.MaxValue) return best;
				// With no explicit stop beyond w2, fall back to a grid of 4h starting past the
				// last defined tab. Example: h=2.5, w2=7, no tabs gives pitch 10 and stop 10; the
				// 1e-9 keeps a position already on a grid line from being pushed to the next one.
				double pitch = 4.0 * h; return (Math.Floor(Math.Max(w2, posMax) / pitch + 1e-9) + 1) * pitch; };
			Action<MAtom> wrt = ta => { if (!started) { started = true; leadF = 0; lead0 = w; }
				double cx = ind - leadF + w, ts = nextStop(cx);
				var tb = new MAtom { Text = "", Tab = true, F = ta.F, W = ts - cx }; line.Add(tb); w += tb.W; };
			foreach (var a in al) {
				if (a.Tab) { wrt(a); continue; }
				// A word wraps only when the line already holds visible text, so a single word
				// wider than the box stays on its line. The trailing advance after the last
				// glyph's ink is not counted, and the 1e-4 relative slack keeps rounding from
				// forcing a wrap on an exact fit.
				if (!a.Space && lim0 > 0 && line.Exists(q => !q.Space && !q.Tab) && ind + w + a.W - ShxTrail(a, wc(a.F)) - lead0 > lim0 * (1 + 1e-4)) {
					bool mv = false; double cs = rwCap(line);          // tab cuối dòng ngay trước từ vượt lim ⇒ chuyển tab sang dòng mới
					// A tab directly before the overflowing word moves with it. Trailing spaces
					// are trimmed again under the tab, and the largest trimmed height is kept for
					// the line height.
					if (line.Count > 0 && line[^1].Tab) { mv = true; line.RemoveAt(line.Count - 1); cs = Math.Max(cs, rwCap(line)); }
					split.Add(line); splitInd.Add(ind); splitW.Add(cs); paraOf.Add(paraIdx);
					line = new List<MAtom>(); w = 0; started = false; ind = Math.Max(0, pr.L);
					if (mv) wrt(a);
				}
				// After a wrap, a space never opens the next line, so wrapped lines stay flush at
				// the indent; the first line of a paragraph, or a box with no width limit, keeps
				// leading spaces.
				if (a.Space && line.Count == 0 && split.Count > 0 && lim > 0) continue;   // không mở dòng bằng dấu cách
				if (!a.Space) {
					double lead = ShxLead(a, wc(a.F));
					if (!started) { started = true; leadF = lead; lead0 = w + lead; }   // ký tự đầu dòng: ghi lề trái mực
					else if (line.Count > 0 && line[^1].Tab) { line[^1].W -= lead; w -= lead; }   // sau tab: trừ lề trái mực của ký tự đầu
				}
				line.Add(a); w += a.W;
			}
			double cu = rwCap(line); split.Add(line); splitInd.Add(ind); splitW.Add(cu); paraOf.Add(paraIdx);
		}
		double lsf = mt.LineSpacing > 0 ? mt.LineSpacing : 1;
		var th = new double[split.Count]; var tw = new double[split.Count]; var ty = new double[split.Count]; var tb2 = new double[split.Count];
		for (int i = 0; i < split.Count; i++) {
			var l = split[i]; double mh = splitW[i], lw = 0;
			foreach (var a in l) { mh = Math.Max(mh, a.F.H); lw += a.W; }
			th[i] = mh > 0 ? mh : h; tw[i] = lw;
			foreach (var a in l) {
				if (a.Space || a.Stack != 0) continue;
				AtomInk(a.Text, a.F, wc(a.F), a.F.H, out double ay, out double by);
				double dy = a.F.VA == 1 ? (th[i] - a.F.H) / 2 : (a.F.VA == 2 ? th[i] - a.F.H : 0);
				ty[i] = Math.Max(ty[i], ay + dy); tb2[i] = Math.Min(tb2[i], by + dy);
			}
		}
		// có đoạn mang giãn dòng riêng hoặc khoảng trước/sau đoạn → MLinesP theo chỉ số đoạn; còn lại qua MLines.
		double yb;
		// MLinesP runs only when some paragraph sets its own spacing or a positive space before or
		// after; otherwise every line uses the MText-wide spacing.
		double[] Yy = props.Exists(q => q.Sp != 0 || q.B > 0 || q.A > 0) ? MLinesP(h, lsf, mt.LineSpacingStyle == LineSpacingStyleType.Exact, th, ty, tb2, paraOf, props, out yb)
			: MLines(h, lsf, mt.LineSpacingStyle == LineSpacingStyleType.Exact, th, ty, tb2, out yb);
		// Values outside 1–9 fall back to top-left.
		int ap = (int)mt.AttachmentPoint; if (ap is < 1 or > 9) ap = 1;
		// AttachmentPoint 1–9 runs row by row: av2 0 is top, 1 middle, 2 bottom; yb is the block
		// bottom, a negative value, so -yb/2 lifts a middle-attached block by half its height.
		int ah2 = (ap - 1) % 3, av2 = (ap - 1) / 3; double yOfs = av2 == 1 ? -yb / 2 : (av2 == 0 ? 0 : -yb);
		var Pp = new Func<double, double, double[]>((lx, lyy) => new[] { lx, lyy });   // tọa độ cục bộ; xoay/lật khi phát lại
		for (int i = 0; i < split.Count; i++) {
			var al = split[i];
			// căn ngang theo AttachmentPoint
			MAtom first = al.Find(q => !q.Space), last = al.FindLast(q => !q.Space);
			double cut = first != null ? ShxLead(first, wc(first.F)) : 0;   // lề trái mực của ký tự đầu dòng
			double cutT = last != null ? ShxTrail(last, wc(last.F)) : 0;
			// Centre and right alignment use the ink extent, from the first glyph's left bearing
			// to the last glyph's ink end. Left alignment keeps the paragraph indent and only
			// pulls back by the left bearing.
			double xo = ah2 == 1 ? -(cut + tw[i] - cutT) / 2 : ah2 == 0 ? splitInd[i] - cut : -(tw[i] - cutT);
			double liy = Yy[i] + yOfs;
			var lineAtoms = al;
			for (int k2 = 0; k2 < lineAtoms.Count; k2++) {
				var a = lineAtoms[k2];
				if (a.Tab) { xo += a.W; continue; }
				double dy = a.F.VA == 1 ? (th[i] - a.F.H) / 2 : (a.F.VA == 2 ? th[i] - a.F.H : 0);
				SKColor c = a.F.Rgb ?? (a.F.Aci is > 0 and < 256 ? Rgb(new ACadSharp.Color(a.F.Aci)) : col);
				// Only text without its own RGB or a valid ACI 1–255 follows the replay colour;
				// the cache key leaves out colour for this reason.
				bool uc = a.F.Rgb == null && a.F.Aci is not (> 0 and < 256);
				var fc = wc(a.F);
				if (a.Stack != 0) {      // phân số xếp chồng: tử/mẫu + gạch
					double fh = a.F.H; double h2 = fh * 0.7, wt = AtomWidth(a.Top, a.F, fc, h2), wb = AtomWidth(a.Bot, a.F, fc, h2);
					double xTop, xBot, yTop, yBot;
					if (a.Stack == '#') { xTop = xo; yTop = liy + dy + 0.45 * fh; xBot = xo + wt + 0.35 * fh; yBot = liy + dy - 0.15 * fh; }
					else {
						double bw = a.W;
						xTop = a.Stack == '^' ? xo : xo + (bw - wt) / 2; xBot = a.Stack == '^' ? xo : xo + (bw - wb) / 2;
						yTop = liy + dy + 0.55 * fh; yBot = liy + dy - 0.35 * fh;
					}
					RichRun(ops, a.Top, xTop, yTop, h2, c, uc, a.F, fc, Pp);
					RichRun(ops, a.Bot, xBot, yBot, h2, c, uc, a.F, fc, Pp);
					if (a.Stack == '/' && a.Top.Length > 0 && a.Bot.Length > 0) { var p1 = Pp(xo, liy + dy + 0.45 * fh); var p2 = Pp(xo + a.W, liy + dy + 0.45 * fh); ops.Add(new ROp { Line = true, X0 = p1[0], Y0 = p1[1], X1 = p2[0], Y1 = p2[1], C = c, UseCol = uc }); }
					if (a.Stack == '#') { var g1 = Pp(xo + wt + 0.05 * fh, liy + dy - 0.15 * fh); var g2 = Pp(xo + wt + 0.3 * fh, liy + dy + 1.05 * fh); ops.Add(new ROp { Line = true, X0 = g1[0], Y0 = g1[1], X1 = g2[0], Y1 = g2[1], C = c, UseCol = uc }); }
					xo += a.W; continue;
				}
				// gộp các atom liền nhau cùng định dạng (không xếp chồng, không tab) rồi vẽ một lượt.
				var sb = new System.Text.StringBuilder(); double seg = 0; int k2e = k2;
				// Adjacent atoms with equal format are joined into one run, so underline and
				// strike lines span the whole run as one segment.
				while (k2e < lineAtoms.Count && lineAtoms[k2e].Stack == 0 && !lineAtoms[k2e].Tab && lineAtoms[k2e].F.Same(a.F)) { sb.Append(lineAtoms[k2e].Text); seg += lineAtoms[k2e].W; k2e++; }
				var segTxt = sb.ToString();
				double ry = liy + dy;
				RichRun(ops, segTxt, xo, ry, a.F.H, c, uc, a.F, fc, Pp);
				if (a.F.U) { var q1 = Pp(xo, ry - 0.2 * a.F.H); var q2 = Pp(xo + seg, ry - 0.2 * a.F.H); ops.Add(new ROp { Line = true, X0 = q1[0], Y0 = q1[1], X1 = q2[0], Y1 = q2[1], C = c, UseCol = uc }); }
				if (a.F.O) { var q1 = Pp(xo, ry + 1.2 * a.F.H); var q2 = Pp(xo + seg, ry + 1.2 * a.F.H); ops.Add(new ROp { Line = true, X0 = q1[0], Y0 = q1[1], X1 = q2[0], Y1 = q2[1], C = c, UseCol = uc }); }
				if (a.F.K) { var q1 = Pp(xo, ry + 0.5 * a.F.H); var q2 = Pp(xo + seg, ry + 0.5 * a.F.H); ops.Add(new ROp { Line = true, X0 = q1[0], Y0 = q1[1], X1 = q2[0], Y1 = q2[1], C = c, UseCol = uc }); }   // gạch ngang giữa
				// Skips the atoms already drawn in the joined run.
				xo += seg; k2 = k2e - 1;
			}
		}
		rlayCache.AddOrUpdate(mt, new RLay { Key = key, Ops = ops });
		RichReplay(sc, ops, x, y, rotDeg, col, ly, mir);
	}
}
