/*
 * Interactive drafting commands for splines, multileader styles, multileader leader lines and
 * multileader alignment, plus a builder for gradient hatches. Each command is an iterator that
 * yields an Ask prompt and, when resumed, reads the answer from c.R, where None means the prompt
 * was cancelled. Changes go through the editor in one of three ways: EditProps edits an entity in
 * place, a Begin/End pair adds a replacement and deletes the old entity, or RunFn runs a pair of
 * do and undo lambdas. The current multileader style name is kept in UiMem, which
 * MLeaderStyleApply sets and restores and MLeaderStyleDelete checks.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lệnh sửa spline, kiểu và đường dẫn MLEADER, gradient.</summary>
public static partial class ScriptCmds
{
	static IEnumerable<Ask> SplineEditCmd(ScriptCtx c)
	{
		yield return c.Pick("chọn SPLINE", e => e is Spline ? null : "không phải SPLINE");
		// c.R always holds the answer to the most recent yield, so it must be checked right after
		// each prompt.
		if (c.R.None || c.R.Ent == null) yield break;
		Spline sp = (Spline)c.R.Ent;

		while (true)
		{
			// fit and closed are read again on every pass because C, O and M can replace sp with a
			// newly built spline.
			bool fit = sp.FitPoints.Count >= 2;
			bool closed = IsClosedSpline(sp);
			yield return c.Key("SPLINEDIT [" + (closed ? "O mở" : "C đóng") + " / P thành đa tuyến / R đảo chiều"
				+ " / M dời " + (fit ? "điểm qua" : "điểm điều khiển") + " / X xong]", "C O P R M X", "X");
			if (c.R.None || c.R.Is("X")) yield break;
			string ch = c.R.Key;
			if (ch == "R")                                                              // đảo chiều
			{
				c.Ed.EditProps(new[] { sp }, e => ReverseOne(e), "Đảo chiều SPLINE");
				c.Note("Đã đảo chiều"); continue;
			}
			if (ch == "P")                                                              // đổi sang đa tuyến
			{
				double[] P = SplineEval.Sample(sp, 10);
				if (P == null) { c.Note("Không lấy mẫu được spline"); continue; }
				var lp = new LwPolyline { IsClosed = closed };
				// P is a flat array of x,y pairs. For example, 12 values give 6 points, and a
				// closed spline keeps 5 of them because the closed polyline joins its last vertex
				// back to the first.
				int n = P.Length / 2;
				if (closed && n > 1) n--;                                               // LWPOLYLINE đã đóng thì vị trí cuối là ảo
				for (int i = 0; i < n; i++) lp.Vertices.Add(new LwPolyline.Vertex(new XY(P[2 * i], P[2 * i + 1])));
				DraftOps.CopyProps(sp, lp);
				// Begin and End group the add and the delete into one undo step, and the finally
				// block makes sure End runs even if one of the calls throws.
				c.Ed.Begin("SPLINEDIT → đa tuyến");
				try { c.Ed.AddEntities(new List<Entity> { lp }, "Đa tuyến"); c.Ed.Delete(new[] { sp }); } finally { c.Ed.End(); }
				// The command ends here because the spline it was editing has been deleted.
				c.Note("Đã đổi SPLINE thành đa tuyến " + n + " đỉnh"); yield break;
			}
			if (ch == "C" || ch == "O")                                                 // đóng / mở
			{
				// Closing and opening work only on fit-point splines, since the spline is rebuilt
				// from its fit points.
				if (!fit) { c.Note("Đóng / mở: Lorlefen chỉ làm với spline qua điểm (spline điều khiển thì vẽ lại)"); continue; }
				var pts = sp.FitPoints.Select(p => new XY(p.X, p.Y)).ToList();
				// A closed fit list that ends on a copy of its first point, within 1e-9 and with
				// more than two points, drops that copy before the rebuild.
				if (closed && pts.Count > 2 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-9 && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-9)
					pts.RemoveAt(pts.Count - 1);                                        // dựng lại spline từ danh sách đỉnh gốc
				Spline ns = SplineEval.Make(pts, ch == "C");
				if (ns == null) { c.Note("Không dựng được"); continue; }
				DraftOps.CopyProps(sp, ns);
				c.Ed.Begin("SPLINEDIT " + (ch == "C" ? "đóng" : "mở"));
				try { c.Ed.AddEntities(new List<Entity> { ns }, "SPLINE"); c.Ed.Delete(new[] { sp }); } finally { c.Ed.End(); }
				// sp now refers to the new entity, so later passes of the loop edit the
				// replacement and not the deleted spline.
				sp = ns; c.Note(ch == "C" ? "Đã đóng spline" : "Đã mở spline"); continue;
			}
			if (ch == "M")                                                              // dời một điểm
			{
				yield return c.Point("chọn " + (fit ? "điểm qua" : "điểm điều khiển") + " cần dời");
				if (c.R.None) continue;
				var list = fit ? sp.FitPoints : sp.ControlPoints;
				// Chooses the point with the smallest squared distance to the click. OrderBy is
				// stable, so a tie goes to the lower index.
				int bi = Enumerable.Range(0, list.Count).OrderBy(i =>
					(list[i].X - c.R.X) * (list[i].X - c.R.X) + (list[i].Y - c.R.Y) * (list[i].Y - c.R.Y)).First();
				XY ba = new XY(list[bi].X, list[bi].Y);
				yield return c.Point("vị trí mới", ba);
				if (c.R.None) continue;
				XYZ to = new XYZ(c.R.X, c.R.Y, 0);
				int idx = bi;
				if (fit)                                                                // spline qua điểm: dựng lại theo danh sách đỉnh mới
				{
					var pts = sp.FitPoints.Select(p => new XY(p.X, p.Y)).ToList();
					bool dup = closed && pts.Count > 2 && Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-9 && Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-9;
					pts[idx] = new XY(to.X, to.Y);
					if (dup && idx == 0) pts[pts.Count - 1] = pts[0];
					if (dup) pts.RemoveAt(pts.Count - 1);
					Spline nsp = SplineEval.Make(pts, closed);
					if (nsp == null) { c.Note("Không dựng được"); continue; }
					DraftOps.CopyProps(sp, nsp);
					c.Ed.Begin("SPLINEDIT dời điểm");
					try { c.Ed.AddEntities(new List<Entity> { nsp }, "SPLINE"); c.Ed.Delete(new[] { sp }); } finally { c.Ed.End(); }
					sp = nsp;
				}
				else
					c.Ed.EditProps(new[] { sp }, e => ((Spline)e).ControlPoints[idx] = to, "SPLINEDIT dời điểm điều khiển");
				c.Note("Đã dời điểm " + (idx + 1));
			}
		}
	}

	/// <summary>Spline có khép kín không (cờ Closed, hoặc điểm đầu trùng điểm cuối).</summary>
	public static bool IsClosedSpline(Spline sp)
	{
		// The Closed flag decides first. Otherwise the first and last points must match within
		// 1e-9 in X and Y, checked on the fit points when there are at least two, else on the
		// control points, and at least four points are needed. For example, four control points
		// whose first and last coincide count as closed.
		if ((sp.Flags & SplineFlags.Closed) != 0) return true;
		Func<System.Collections.Generic.IList<XYZ>, bool> shut = l =>
			l.Count >= 4 && Math.Abs(l[0].X - l[l.Count - 1].X) < 1e-9 && Math.Abs(l[0].Y - l[l.Count - 1].Y) < 1e-9;
		return sp.FitPoints.Count >= 2 ? shut(sp.FitPoints) : shut(sp.ControlPoints);
	}

	/// <summary>Kiểu MLEADER hiện hành, lưu trong UiMem; mặc định Standard.</summary>
	public static string CurrentMLeaderStyle
	{
		// A missing or empty stored value falls back to Standard.
		get { string s = UiMem.Get("mleader_style"); return string.IsNullOrEmpty(s) ? "Standard" : s; }
		set => UiMem.Set("mleader_style", value ?? "Standard");
	}

	/// <summary>Quản lý kiểu MLEADER / MULTILEADERSTYLE: tạo hoặc sửa kiểu rồi chọn làm hiện hành.</summary>
	static IEnumerable<Ask> MLeaderStyleCmd(ScriptCtx c)
	{
		// There are three paths: the manager window when a UI is present and MLeaderStyleUi is
		// set, a form when only the UI is present, and command-line prompts otherwise; the last
		// two both end in MLeaderStyleApply with makeCurrent true.
		var styles = c.Doc.MLeaderStyles;
		if (styles == null) { c.Note("Bản vẽ chưa có bảng kiểu MLEADER"); yield break; }

		if (Dlg.HasUi && MLeaderStyleUi)                                // cửa sổ quản lý
		{
			var sm = new MLeaderStyleManager(c.Ed);
			Dlg.ShowModal(sm);
			if (sm.Done != null) c.Note(sm.Done);
			yield break;
		}

		var names = styles.Select(s => s.Name).ToList();
		string cur = CurrentMLeaderStyle;
		// A stored name that is no longer in the table falls back to the first style, or to
		// Standard if the table is empty.
		if (!names.Contains(cur)) cur = names.FirstOrDefault() ?? "Standard";
		MultiLeaderStyle st0;
		// st0 stays null when cur is not found, and the defaults of 2.5, 4, 1 and 2.5 and the
		// drawing scale are offered instead.
		styles.TryGet(cur, out st0);

		string name; double arrow, dog, gap, txt, scale;
		if (Dlg.HasUi)
		{
			// The extra new-style entry sits at index names.Count, after all existing styles.
			var opts = names.Concat(new[] { "(kiểu mới…)" }).ToArray();
			UiMem.Set("mls_style", Array.IndexOf(opts, cur).ToString());
			var v = SimpleForm.Ask("Kiểu ghi chú MLEADER (MLEADERSTYLE)", "mls", new[]
			{
				SimpleForm.Field.Pick("style", "Kiểu", Math.Max(0, Array.IndexOf(opts, cur)), opts),
				SimpleForm.Field.Text("newname", "Tên kiểu mới (khi chọn kiểu mới)", "DALMERIX_MLEADER"),
				SimpleForm.Field.Num("arrow", "Cỡ mũi tên (mm giấy)", st0 != null ? st0.ArrowheadSize : 2.5),
				SimpleForm.Field.Num("dog", "Đoạn gãy (mm giấy)", st0 != null ? st0.LandingDistance : 4.0),
				SimpleForm.Field.Num("gap", "Khe chữ (mm giấy)", st0 != null ? st0.LandingGap : 1.0),
				SimpleForm.Field.Num("txt", "Cao chữ (mm giấy)", st0 != null ? st0.TextHeight : 2.5),
				SimpleForm.Field.Num("scale", "Tỉ lệ (1:N)", st0 != null ? st0.ScaleFactor : KtDims.Scale(c.Doc)),
			}, "Kiểu chọn thành hiện hành cho lệnh MLEADER.", "Áp dụng");
			if (v == null) yield break;
			int si = v.I("style");
			// An index inside names selects that existing style; the extra entry uses the trimmed
			// new name. For example, with names Standard and A, index 2 takes the text field.
			name = (si >= 0 && si < names.Count) ? names[si] : v.S("newname").Trim();
			arrow = v.N("arrow", 2.5); dog = v.N("dog", 4.0); gap = v.N("gap", 1.0);
			txt = v.N("txt", 2.5); scale = v.N("scale", 100);
			// The numbers were filled from the current style, so for another existing style each one
			// left as filled takes that style's own value.
			if (st0 != null && styles.TryGet(name, out var st1) && st1 != st0)
			{
				// The comparison uses exact equality, so a value typed again with exactly the
				// current style's number is also replaced by the chosen style's value.
				if (arrow == st0.ArrowheadSize) arrow = st1.ArrowheadSize;
				if (dog == st0.LandingDistance) dog = st1.LandingDistance;
				if (gap == st0.LandingGap) gap = st1.LandingGap;
				if (txt == st0.TextHeight) txt = st1.TextHeight;
				if (scale == st0.ScaleFactor) scale = st1.ScaleFactor;
			}
		}
		else
		{
			yield return c.Text("tên kiểu (có hoặc mới; ? = liệt kê)", cur);
			if (c.R.None) yield break;
			name = c.R.Text.Trim();
			// Entering ? prints one line per style and ends the command without changing anything.
			if (name == "?") { c.Report("Kiểu MLEADER", string.Join("\n", styles.Select(s => s.Name + " | mũi tên " + F(s.ArrowheadSize) + " | gãy " + F(s.LandingDistance) + " | chữ " + F(s.TextHeight) + " | tỉ lệ " + F(s.ScaleFactor)))); yield break; }

			// Looked up again by the typed name so the default answers follow the style being
			// edited; for a new name st0 becomes null.
			styles.TryGet(name, out st0);
			yield return c.Number("cỡ mũi tên (mm giấy)", st0 != null ? st0.ArrowheadSize : 2.5);
			if (c.R.None) yield break;
			arrow = c.R.Num;
			yield return c.Number("đoạn gãy (mm giấy)", st0 != null ? st0.LandingDistance : 4.0);
			if (c.R.None) yield break;
			dog = c.R.Num;
			yield return c.Number("khe chữ (mm giấy)", st0 != null ? st0.LandingGap : 1.0);
			if (c.R.None) yield break;
			gap = c.R.Num;
			yield return c.Number("cao chữ (mm giấy)", st0 != null ? st0.TextHeight : 2.5);
			if (c.R.None) yield break;
			txt = c.R.Num;
			yield return c.Number("tỉ lệ (1:N)", st0 != null ? st0.ScaleFactor : KtDims.Scale(c.Doc));
			if (c.R.None) yield break;
			scale = c.R.Num;
		}
		c.Note(MLeaderStyleApply(c.Ed, name, arrow, dog, gap, txt, scale, true));
	}

	/// <summary>Tạo kiểu nếu chưa có, rồi đặt tham số và có thể chọn làm hiện hành cho MLEADER sau này; có hoàn tác.</summary>
	public static string MLeaderStyleApply(CadEditor ed, string name, double arrow, double dog, double gap, double txt, double scale, bool makeCurrent)
	{
		var styles = ed.Doc.MLeaderStyles;
		if (styles == null) return "Bản vẽ chưa có bảng kiểu MLEADER";
		// A null name is treated as empty and rejected by the next check.
		name = (name ?? "").Trim();
		if (string.IsNullOrWhiteSpace(name)) return "Tên kiểu trống";
		MultiLeaderStyle st;
		bool isNew = !styles.TryGet(name, out st);
		if (isNew)
		{
			MultiLeaderStyle proto;
			styles.TryGet("Standard", out proto);
			// A new style is cloned from Standard when it exists, so it inherits Standard's other
			// settings, and it is renamed after the clone.
			st = proto != null ? (MultiLeaderStyle)proto.Clone() : new MultiLeaderStyle(name);
			st.Name = name;
		}
		// A scale of zero or less becomes 1.
		double aA = arrow, aD = dog, aG = gap, aT = txt, aK = scale > 0 ? scale : 1;
		// The old values and the old current name are captured before RunFn so the undo lambda can
		// restore them.
		double oA = st.ArrowheadSize, oD = st.LandingDistance, oG = st.LandingGap, oT = st.TextHeight, oK = st.ScaleFactor;
		string oCur = CurrentMLeaderStyle;
		ed.RunFn("MLEADERSTYLE " + name, () =>
		{
			// The ContainsKey guard lets a redo after undo add the new style again without adding
			// it twice.
			if (isNew && !styles.ContainsKey(st.Name)) styles.Add(st);
			st.ArrowheadSize = aA; st.LandingDistance = aD; st.LandingGap = aG;
			st.TextHeight = aT; st.ScaleFactor = aK;
			if (makeCurrent) CurrentMLeaderStyle = st.Name;
		}, () =>
		{
			st.ArrowheadSize = oA; st.LandingDistance = oD; st.LandingGap = oG;
			st.TextHeight = oT; st.ScaleFactor = oK;
			// Undo removes a style only if this call created it, and it always restores the
			// previous current name.
			if (isNew) styles.Remove(st.Name);
			CurrentMLeaderStyle = oCur;
		});
		return "Kiểu MLEADER \"" + name + "\" " + (isNew ? "mới, " : "") + (makeCurrent ? "hiện hành: " : "")
			+ "mũi tên " + F(aA) + ", gãy " + F(aD) + ", chữ " + F(aT) + " mm × " + F(aK);
	}

	/// <summary>Xóa một kiểu MLEADER. Không xóa Standard, kiểu hiện hành, hoặc kiểu đang được MLEADER nào dùng.</summary>
	public static string MLeaderStyleDelete(CadEditor ed, string name)
	{
		var doc = ed.Doc;
		var styles = doc.MLeaderStyles;
		MultiLeaderStyle st;
		if (styles == null || !styles.TryGet(name, out st)) return "Không có kiểu " + name;
		// A null return means the style was deleted; any string returned gives the reason it was
		// refused, checked in this order: missing, Standard, current, in use.
		if (name.Equals("Standard", StringComparison.OrdinalIgnoreCase)) return "Không xóa kiểu Standard";
		if (name.Equals(CurrentMLeaderStyle, StringComparison.OrdinalIgnoreCase)) return "Không xóa kiểu hiện hành";
		// Scans the entities of every block record for a multileader whose Style is this same
		// style object.
		if (doc.BlockRecords.SelectMany(b => b.Entities).OfType<MultiLeader>().Any(m => m.Style == st))
			return "Kiểu " + name + " đang được dùng";

		// Both lambdas check ContainsKey, so repeated undo and redo never remove or add the style
		// twice.
		ed.RunFn("Xóa kiểu MLEADER " + name, () => { if (styles.ContainsKey(name)) styles.Remove(name); },
			() => { if (!styles.ContainsKey(name)) styles.Add(st); });
		return null;
	}

	/// <summary>Thêm hoặc bớt đường dẫn của ghi chú đa đường dẫn: chọn MLEADER rồi nhập A (thêm) / R (bớt).</summary>
	static IEnumerable<Ask> MLeaderEditCmd(ScriptCtx c)
	{
		yield return c.Pick("chọn MLEADER", e => e is MultiLeader ? null : "không phải MLEADER");
		if (c.R.None || c.R.Ent == null) yield break;
		MultiLeader ml = (MultiLeader)c.R.Ent;
		var cd = ml.ContextData;
		// Only the first leader root is edited, and at least one root must exist.
		if (cd == null || cd.LeaderRoots.Count == 0) { c.Note("MLEADER không có dữ liệu đường dẫn"); yield break; }

		yield return c.Key("[A thêm đường dẫn / R bớt đường dẫn]", "A R", "A");
		if (c.R.None) yield break;
		var root = cd.LeaderRoots[0];

		if (c.R.Is("A"))
		{
			int added = 0;
			while (true)
			{
				// The default point is the root's connection point, and the empty string passed as
				// the last argument goes with the keyword check below.
				var pr = c.Point("vị trí mũi tên của đường dẫn mới (Enter = xong)", new XY(root.ConnectionPoint.X, root.ConnectionPoint.Y), null, "");
				yield return pr;
				if (c.R.None || c.R.Key != null) break;                 // Enter kết thúc
				var arrow = new XYZ(c.R.X, c.R.Y, 0);
				// A new line gets the next index, straight segments, ByBlock color and weight, and
				// only its arrow point. Each line added is its own undo step, and ml is passed as
				// the affected entity.
				var nl = new MultiLeaderObjectContextData.LeaderLine
				{
					Index = root.Lines.Count, PathType = MultiLeaderPathType.StraightLineSegments,
					LineColor = ACadSharp.Color.ByBlock, LineWeight = LineWeightType.ByBlock
				};
				nl.Points.Add(arrow);
				c.Ed.RunFn("Thêm đường dẫn", () => root.Lines.Add(nl), () => root.Lines.Remove(nl), new List<Entity> { ml });
				added++;
			}
			c.Note("MLEADEREDIT: thêm " + added + " đường dẫn");
			yield break;
		}

		// The last remaining line is never removed.
		if (root.Lines.Count <= 1) { c.Note("Chỉ còn một đường dẫn — không bớt"); yield break; }
		yield return c.Point("bấm gần mũi tên của đường dẫn cần bớt");
		if (c.R.None) yield break;
		double px = c.R.X, py = c.R.Y;
		// Finds the line whose first point lies closest to the click by squared distance; lines
		// with no points are skipped.
		var del = root.Lines.Where(l => l.Points.Count > 0).OrderBy(l => (l.Points[0].X - px) * (l.Points[0].X - px) + (l.Points[0].Y - py) * (l.Points[0].Y - py)).First();
		int at = root.Lines.IndexOf(del);
		// Undo puts the line back at its old index, clamped to the current count.
		c.Ed.RunFn("Bớt đường dẫn", () => root.Lines.Remove(del), () => root.Lines.Insert(Math.Min(at, root.Lines.Count), del), new List<Entity> { ml });
		c.Note("MLEADEREDIT: đã bớt một đường dẫn");
	}

	/// <summary>Xếp các MLEADER thẳng hàng với MLEADER chuẩn theo hướng chọn.</summary>
	static IEnumerable<Ask> MLeaderAlignCmd(ScriptCtx c)
	{
		yield return c.Select("chọn các MLEADER cần xếp");
		if (c.R.None || c.R.Sel == null) yield break;
		// Multileaders without context data are left out because alignment moves their context
		// points.
		var mls = c.R.Sel.OfType<MultiLeader>().Where(m => m.ContextData != null).ToList();
		if (mls.Count < 2) { c.Note("Cần ít nhất 2 MLEADER"); yield break; }
		yield return c.Pick("chọn MLEADER làm chuẩn", e => e is MultiLeader m && mls.Contains(m) ? null : "chọn một MLEADER trong tập đã chọn");
		if (c.R.None || c.R.Ent == null) yield break;
		var refm = (MultiLeader)c.R.Ent;
		var B0 = refm.ContextData.ContentBasePoint;
		yield return c.Point("hướng xếp", new XY(B0.X, B0.Y));
		if (c.R.None) yield break;
		// u is the unit direction from the reference content base point toward the picked point; a
		// zero-length pick falls back to straight down (0,-1).
		double ux = c.R.X - B0.X, uy = c.R.Y - B0.Y, L = Math.Sqrt(ux * ux + uy * uy);
		if (L < 1e-9) { ux = 0; uy = -1; } else { ux /= L; uy /= L; }

		var rest = mls.Where(m => m != refm).ToList();
		int done = c.Ed.EditProps(rest.Cast<Entity>().ToList(), e =>
		{
			var cd = ((MultiLeader)e).ContextData;
			var B = cd.ContentBasePoint;
			double k = (B.X - B0.X) * ux + (B.Y - B0.Y) * uy;            // giữ thành phần chiếu trên trục hàng
			// dx and dy move B onto the line through B0 along u. For example, with B0 (0,0), u
			// (1,0) and B (5,3), k is 5, the target is (5,0), and the shift is (0,-3).
			double dx = B0.X + ux * k - B.X, dy = B0.Y + uy * k - B.Y;
			Func<XYZ, XYZ> mv = q => new XYZ(q.X + dx, q.Y + dy, q.Z);
			// The same shift moves the base point, the text location and each root's connection
			// point; the leader line points are not moved, so the arrowheads stay where they are.
			cd.ContentBasePoint = mv(cd.ContentBasePoint);
			cd.TextLocation = mv(cd.TextLocation);
			foreach (var r in cd.LeaderRoots) r.ConnectionPoint = mv(r.ConnectionPoint);
		}, "MLEADERALIGN");
		c.Note("MLEADERALIGN: xếp " + done + " ghi chú theo chuẩn");
	}

	/// <summary>Gradient: tên, hai màu (màu thứ hai ≤ 0 thì lấy sắc nhạt của màu đầu), góc trong mặt phẳng bản vẽ (độ), căn giữa hoặc lệch (Shift 0,25).</summary>
	public static Hatch GradientHatch(IEnumerable<List<Seg>> loops, string name, short col1, short col2, double angleDeg, bool centered)
	{
		// The hatch is a solid, non-associative fill, and the gradient below sets how its colors
		// are shown.
		var h = new Hatch { IsAssociative = false, IsSolid = true, Pattern = HatchPattern.Solid, PatternType = HatchPatternType.PreDefined };
		// The second argument to ToPath is true when the loop's signed area is positive.
		foreach (var lp in loops) h.Paths.Add(HatchBoundary.ToPath(lp, HatchBoundary.Area(lp) > 0));
		var c2 = new ACadSharp.Color(col1);
		if (col2 > 0) c2 = new ACadSharp.Color(col2);
		else
		{
			// With no second color, a tint of col1's RGB from TintOf with a factor of 1 becomes
			// the end color.
			var lighter = TintOf(new SkiaSharp.SKColor(new ACadSharp.Color(col1).R, new ACadSharp.Color(col1).G, new ACadSharp.Color(col1).B), 1);
			c2 = new ACadSharp.Color(lighter.Red, lighter.Green, lighter.Blue);
		}
		// The angle is turned from degrees into radians, and Shift is 0 when centered or 0.25
		// otherwise. The gradient is marked single-color with tint 1 when col2 is zero or less,
		// and it has two stops, col1 at 0 and c2 at 1.
		h.GradientColor = new HatchGradientPattern
		{
			Enabled = true, Name = name, Angle = angleDeg * Math.PI / 180, Shift = centered ? 0 : 0.25,
			IsSingleColorGradient = col2 <= 0, ColorTint = col2 <= 0 ? 1 : 0,
			Colors = new List<GradientColor>
			{
				new GradientColor { Value = 0, Color = new ACadSharp.Color(col1) },
				new GradientColor { Value = 1, Color = c2 }
			}
		};
		return h;
	}
}
