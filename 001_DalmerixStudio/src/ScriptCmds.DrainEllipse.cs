/*
 * Holds script commands for electrical and plumbing work in the studio: an options dialog that
 * edits the shared DnCmds.Opt object and saves it, a switch that shows or hides the electrical and
 * plumbing categories in the live 3D view, a clash check between pipes and beams or columns, a
 * manhole and culvert detail generator, and drawing commands with the geometry helpers behind
 * their previews. Each command is an iterator that yields an Ask prompt and then reads the user's
 * reply from c.R. A None reply ends the command through yield break. The Reg* methods bind command
 * names and aliases to these iterators.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CSMath;
using ACadSharp.Entities;
using TorvoLia;

namespace Dalmerix.Studio;

public static partial class ScriptCmds
{
	static IEnumerable<Ask> DnOptCmd(ScriptCtx c)
	{
		var o = DnCmds.Opt;
		// In each yes/no pick the first choice is "Có", so true maps to index 0, and the results
		// are read back by comparing with 0.
		System.Func<bool, int> onoff = b => b ? 0 : 1;
		// xóa giá trị nhớ của hộp thoại để hiện đúng tùy chọn hiện hành
		foreach (var k in new[] { "sc", "ac", "acp", "bnl", "hot", "fan", "hood", "pnsw", "ocp", "gap", "ml", "ms", "ocw", "pha", "dl", "tank" }) UiMem.Set("dnopt_" + k, "");
		var f = SimpleForm.Ask("Tùy chọn điện nước (DNOPT)", "dnopt", new SimpleForm.Field[] {
			SimpleForm.Field.Num("sc", "Tỉ lệ bản vẽ 1:N (0 = theo DIM bản vẽ)", o.Scale),
			SimpleForm.Field.Pick("ac", "Tự đặt điều hòa phòng ngủ / khách", onoff(o.AutoAC), "Có", "Không"),
			SimpleForm.Field.Pick("acp", "Mặt bằng điều hòa riêng", onoff(o.AcPlan), "Có", "Không"),
			SimpleForm.Field.Pick("bnl", "Tự đặt bình nóng lạnh WC", onoff(o.AutoHeater), "Có", "Không"),
			SimpleForm.Field.Pick("hot", "Cấp nước nóng từ bình nóng lạnh", onoff(o.HotWater), "Có", "Không"),
			SimpleForm.Field.Pick("fan", "Quạt trần phòng ngủ / khách", onoff(o.Fan), "Có", "Không"),
			SimpleForm.Field.Pick("hood", "Ổ riêng hút mùi bếp", onoff(o.Hood), "Có", "Không"),
			SimpleForm.Field.Pick("pnsw", "Phòng ngủ: công tắc đảo chiều cửa + đầu giường", onoff(o.BedSwitch), "Có", "Không"),
			SimpleForm.Field.Pick("ocp", "Ổ cắm: mỗi phòng một lộ", onoff(o.SocketPerRoom), "Có", "Không (gom theo số ổ)"),
			SimpleForm.Field.Num("gap", "Khoảng cách đèn (mm)", o.LightGap),
			SimpleForm.Field.Num("ml", "Số đèn tối đa / lộ", o.MaxLight),
			SimpleForm.Field.Num("ms", "Số ổ cắm tối đa / lộ", o.MaxSocket),
			SimpleForm.Field.Num("ocw", "Dây lộ ổ cắm tối thiểu (mm²)", o.SocketWire),
			SimpleForm.Field.Pick("pha", "Nguồn điện", o.Phase == 1 ? 1 : o.Phase == 3 ? 2 : 0, "Tự động (> 11 kW → 3 pha)", "1 pha 220 V", "3 pha 380 / 220 V"),
			SimpleForm.Field.Pick("dl", "Đèn âm trần (lỗ khoét)", o.Downlight == 90 ? 0 : 1, "Ø90", "Ø110"),
			SimpleForm.Field.Num("tank", "Bồn nước mái (L)", o.Tank) },
			"Thông số chung với bảng Điện nước của Dalmerix trong AutoCAD.", "Lưu");
		// A cancelled form returns before any assignment, so the options object and the saved
		// string stay unchanged.
		if (f == null) yield break;
		o.Scale = f.N("sc", 0);
		o.AutoAC = f.I("ac") == 0;
		o.AcPlan = f.I("acp") == 0;
		o.AutoHeater = f.I("bnl") == 0;
		o.HotWater = f.I("hot") == 0;
		o.Fan = f.I("fan") == 0;
		o.Hood = f.I("hood") == 0;
		o.BedSwitch = f.I("pnsw") == 0;
		o.SocketPerRoom = f.I("ocp") == 0;
		// Lower bounds are applied to the entered values: a light gap of 400 is stored as 600, and
		// the light and socket counts never drop below 1.
		o.LightGap = System.Math.Max(600, f.N("gap", 1500));
		o.MaxLight = System.Math.Max(1, (int)f.N("ml", 12));
		o.MaxSocket = System.Math.Max(1, (int)f.N("ms", 8));
		o.SocketWire = System.Math.Max(1.5, f.N("ocw", 4));
		// This reverses the pick mapping above: index 0 is automatic and stores 0, index 1 stores
		// 1 phase, and index 2 stores 3 phases.
		o.Phase = f.I("pha") == 1 ? 1 : f.I("pha") == 2 ? 3 : 0;
		o.Downlight = f.I("dl") == 0 ? 90 : 110;
		o.Tank = System.Math.Max(300, (int)f.N("tank", 2000));
		// Persistence happens only after every field has been written back, so the saved string
		// always reflects the whole form.
		UiMem.Set("dn_opt", o.Save());
		c.Note("Đã lưu tùy chọn điện nước.");
	}

	static void RegDn3D()
	{
		Reg("VACHAM", "KIỂM VA CHẠM ĐIỆN NƯỚC", "VACHAM KIEMVACHAM CLASH INTERFERENCE", Dn3DClashCmd);
		Reg("DN3D", "ĐIỆN NƯỚC TRONG 3D", "DN3D DIENNUOC3D MEP3D", Dn3DShowCmd);
	}

	static IEnumerable<Ask> Dn3DShowCmd(ScriptCtx c)
	{
		// If any category is currently hidden, the default answer becomes B (show), otherwise T,
		// so pressing Enter flips the current state.
		var on = KtDn3D.Cats.Any(x => KtLive3D.Hidden.Contains(x));
		yield return c.Key("ĐIỆN NƯỚC trong khung 3D sống [B bật / T tắt] <" + (on ? "B" : "T") + ">", "B T", on ? "B" : "T");
		// A reply with no keyword counts as accepting the default, which is B exactly when on is
		// true.
		var show = c.R.Is("B") || (c.R.Key == null && on);
		foreach (var k in KtDn3D.Cats)
			if (show) KtLive3D.Hidden.Remove(k); else KtLive3D.Hidden.Add(k);
		// The null-conditional call does nothing when no refresh hook has been assigned.
		Dn3DRefreshHook?.Invoke();
		c.Note(show ? "Khung 3D: hiện điện nước (điện, điều hòa, cấp nước, thoát nước) — Hiển thị ▸ từng loại để ẩn riêng." : "Khung 3D: ẩn điện nước.");
	}

	/// <summary>Kiểm va chạm ống và trục điện nước với dầm, cột.</summary>
	static IEnumerable<Ask> Dn3DClashCmd(ScriptCtx c)
	{
		yield return c.Key("KIỂM VA CHẠM ống / trục điện nước với [D dầm / C cột / T cả hai] <T>", "D C T", "T");
		var cats = c.R.Is("D") ? new[] { "DAM" } : c.R.Is("C") ? new[] { "COT" } : new[] { "DAM", "COT" };
		// Build decides from KtLive3D.Hidden what goes into the model, so the user's set is
		// copied, the needed categories are unhidden, and the finally block restores the exact set
		// even if Build throws.
		var saved = new HashSet<string>(KtLive3D.Hidden);
		KtLive3D? live;
		try { foreach (var k in KtDn3D.Cats.Concat(cats)) KtLive3D.Hidden.Remove(k); live = KtLive3D.Build(c.Doc); }
		finally { KtLive3D.Hidden.Clear(); foreach (var k in saved) KtLive3D.Hidden.Add(k); }
		if (live.Dn.Runs.Count == 0) { c.Note("Chưa có ống / trục điện nước (DNCN / DNTN) để kiểm."); yield break; }
		// Distinct owners are counted, so a structural member made of several items counts once in
		// the no-clash summary.
		var nTo = live.Model.Items.Where(it => it.Cat != null && cats.Contains(it.Cat)).Select(it => it.Owner).Distinct().Count();
		// The timer starts after the model is built, so the reported milliseconds cover only the
		// clash search and the reporting.
		var sw = System.Diagnostics.Stopwatch.StartNew();
		var hits = KtDn3D.Clashes(live, cats);
		var tag = cats.Length == 2 ? "dầm, cột" : cats[0] == "DAM" ? "dầm" : "cột";
		if (hits.Count == 0)
		{
			c.Note("Không có va chạm: " + live.Dn.Runs.Count + " tuyến ống / trục × " + nTo + " " + tag + " (" + sw.ElapsedMilliseconds + " ms).");
			yield break;
		}
		var iv = CultureInfo.InvariantCulture;
		var lines = new List<string>();
		// Hits are grouped by level index in ascending order. An index outside Levels, such as -1,
		// is labelled as the linked model.
		foreach (var g in hits.GroupBy(q => q.Level).OrderBy(g => g.Key))
		{
			var lv = g.Key >= 0 && g.Key < live.Levels.Count ? live.Levels[g.Key] : null;
			lines.Add((lv != null ? lv.Name : "Mô hình liên kết") + ": " + g.Count() + " va chạm");
			foreach (var q in g)
			{
				// The level offsets Dx and Dy are subtracted so coordinates read in that level's
				// own plan frame. Hits without a level keep their raw coordinates.
				var lx = q.X - (lv?.Dx ?? 0); var ly = q.Y - (lv?.Dy ?? 0);
				// Handles are printed in hex. Structure that comes through a DWG link shows its
				// file name and, when present, the linked entity's handle.
				lines.Add("  " + q.PipeWhat + (q.Pipe is ACadSharp.Entities.Entity pe ? " (" + pe.Handle.ToString("X") + ")" : "")
					+ " × " + (q.StructWhat ?? q.StructCat) + (q.Struct is ACadSharp.Entities.Entity se ? " (" + se.Handle.ToString("X") + ")"
						: q.Struct is DwgLinkRef lr ? " [" + lr.File + (lr.E != null ? " " + lr.E.Handle.ToString("X") : "") + "]" : "")
					+ " — tại " + lx.ToString("0", iv) + ", " + ly.ToString("0", iv) + ", cao độ " + q.Z.ToString("0", iv));
			}
		}
		c.Report("Va chạm điện nước", string.Join("\n", lines));
		// chọn các ống / trục bị va chạm trên bản vẽ nền — khung 3D tô theo mục chọn
		var tubes = hits.Select(q => q.Pipe).OfType<ACadSharp.Entities.Entity>().Where(e => e.Document == c.Doc).Distinct().ToList();
		c.SetSelection(tubes);
		c.Note(hits.Count + " va chạm ống / trục × " + tag + " (" + sw.ElapsedMilliseconds + " ms) — đã chọn " + tubes.Count + " ống / trục trên mặt bằng nền (khung 3D tô theo); bảng chi tiết theo tầng.");
	}

	static void RegDrain()
	{
		// CTHG passes -1 so DrainCmd falls back to the last remembered kind. Each per-kind command
		// passes its own index as a preset.
		Reg("CTHG", "CHI TIẾT HỐ GA, CỐNG", "CTHG HOGA", c => DrainCmd(c, -1));
		for (int k = 0; k < DrainP.KindCmds.Length; k++)
		{
			// A for loop shares one variable across iterations, so copying k gives each lambda its
			// own index instead of the value k has after the loop.
			int kk = k;
			Reg(DrainP.KindCmds[k], DrainP.KindShort[k].ToUpper(CultureInfo.CurrentCulture), DrainP.KindCmds[k], c => DrainCmd(c, kk));
		}
	}

	static IEnumerable<Ask> DrainCmd(ScriptCtx c, int preset)
	{
		int kind = 0;
		// A missing, unparsable or failing memory read leaves kind at 0.
		try { string s = UiMem.Get("hg_kind"); if (s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k)) kind = k; } catch { }
		if (preset >= 0) kind = preset;
		DrainP p = DrainP.Defaults(kind);
		if (Dlg.HasUi)
		{
			using var f = new DrainForm(kind);
			if (Dlg.ShowModal(f) != true) yield break;
			p = f.P;
		}
		else
		{
			p = DrainAsk(kind); if (p == null) yield break;
		}
		var fixes = new List<string>();
		// Checked returns corrected parameters and records each adjustment in fixes, and these are
		// appended to the final note.
		var P = p.Checked(fixes);
		Dwg dwg;
		try { dwg = DrainGen.Build(P); }
		catch (System.Exception x) { c.Note("Lỗi dựng chi tiết: " + x.Message); yield break; }
		// The offset below moves the drawing's top-left corner (X0, Y1) onto the picked point. For
		// example, with bounds X0 = -50 and Y1 = 300 and a pick at (1000, 2000), the offset is
		// (1050, 1700).
		var b = dwg.Bounds();
		// điểm đặt: góc trái trên của bản vẽ
		yield return c.Point("điểm đặt chi tiết (góc trái trên)");
		if (c.R.None) yield break;
		List<Entity> ents;
		try { ents = KcCad.Emit(c.Doc, dwg, c.R.X - b.X0, c.R.Y - b.Y1, null, null); }
		catch (System.Exception x) { c.Note("Lỗi vẽ chi tiết: " + x.Message); yield break; }
		c.Ed.Begin("Chi tiết hố ga, cống");
		// End is in a finally block, so the named edit opened by Begin is closed even if
		// AddEntities throws.
		try { c.Ed.AddEntities(ents, "Chi tiết hố ga, cống"); } finally { c.Ed.End(); }
		c.Note("Đã vẽ " + DrainP.Kinds[P.Kind].ToLower(CultureInfo.CurrentCulture) + " (tỉ lệ 1:" + P["scale"].ToString("0.##", CultureInfo.InvariantCulture) + ", " + ents.Count + " đối tượng)." + (fixes.Count > 0 ? " Đã chỉnh: " + string.Join("; ", fixes) + "." : ""));
	}

	/// <summary>Hộp thoại Studio nhập chi tiết hố ga / cống (mm); ghi nhớ theo từng loại.</summary>
	static DrainP DrainAsk(int kind)
	{
		// The dialog has two steps: first the kind, clamped into the range of DrainP.Kinds, then
		// that kind's fields, prefilled from the string remembered under "hg" plus the kind.
		var f0 = SimpleForm.Ask("Chi tiết hố ga, cống", "hg_a", new[] {
			SimpleForm.Field.Pick("Kind", "Loại chi tiết", System.Math.Max(0, System.Math.Min(DrainP.Kinds.Length - 1, kind)), DrainP.Kinds) }, null, "Tiếp");
		if (f0 == null) return null;
		kind = System.Math.Max(0, System.Math.Min(DrainP.Kinds.Length - 1, f0.I("Kind")));
		string mem = null; try { mem = UiMem.Get("hg" + kind); } catch { }
		var p = DrainP.Parse(mem, kind);
		var fs = new List<SimpleForm.Field> { SimpleForm.Field.Text("Conc", kind == 2 ? "Mác bê tông đế" : "Mác bê tông (BTCT)", p.Conc) };
		foreach (var fd in DrainP.Fields(kind))
			fs.Add(fd.Opts != null
				? SimpleForm.Field.Pick(fd.K, fd.L, (int)System.Math.Round(p[fd.K]), fd.Opts)
				: SimpleForm.Field.Num(fd.K, fd.U == "mm" ? fd.L + " (mm)" : fd.L, p[fd.K]));
		var f = SimpleForm.Ask(DrainP.Kinds[kind], "hg_b" + kind, fs.ToArray(),
			"Kích thước theo mm; vẽ theo tỉ lệ 1:S (chữ 2,5 mm giấy).", "Vẽ");
		if (f == null) return null;
		// A blank concrete grade keeps the previous value rather than clearing it.
		string cv = (f.S("Conc") ?? "").Trim(); if (cv != "") p.Conc = cv;
		foreach (var fd in DrainP.Fields(kind))
			p[fd.K] = fd.Opts != null ? f.I(fd.K) : f.N(fd.K, p[fd.K]);
		// Failures while saving to memory are swallowed, so the entered parameters are still
		// returned and drawn.
		try { UiMem.Set("hg" + kind, p.Save()); UiMem.Set("hg_kind", kind.ToString(CultureInfo.InvariantCulture)); } catch { }
		return p;
	}

	/// <summary>Lệnh vẽ cho dân kỹ thuật: elip, đa giác đều, vành khuyên, điểm, kiểu điểm, chia đều, đo chia, chữ nhiều dòng.</summary>
	static void RegDraw()
	{
		Reg("ELLIPSE", "ELIP", "EL ELIP", EllipseCmd);
		Reg("POLYGON", "ĐA GIÁC", "POL DAGIAC", Polygon);
		Reg("DONUT", "VÀNH KHUYÊN", "DO DOUGHNUT VANHKHUYEN", Donut);
		Reg("POINT", "ĐIỂM", "PO DIEM", PointCmd);
		Reg("PTYPE", "KIỂU ĐIỂM", "DDPTYPE KIEUDIEM", PType);
		Reg("DIVIDE", "CHIA ĐỀU", "DIV CHIADEU", Divide);
		Reg("MEASURE", "ĐO CHIA", "ME DOCHIA", Measure);
		Reg("MTEXT", "CHỮ NHIỀU DÒNG", "T MT MTEXT CHUNHIEUDONG", MTextCmd);
		Reg("-MTEXT", "CHỮ NHIỀU DÒNG (DÒNG LỆNH)", "-MTEXT -T", MTextCli);
	}

	/// <summary>Đối tượng tạo ra nhận các thuộc tính hiện hành.</summary>
	static T OnLayer<T>(ScriptCtx c, T e) where T : Entity
	{
		// The same entity is returned so the call can wrap a constructor inside an expression.
		c.Ed.ApplyCurrent(e);
		return e;
	}

	/// <summary>Chuỗi đoạn thẳng nối các đỉnh; closed nối lại (dùng làm nét xem trước của các lệnh hình).</summary>
	static List<Seg> Ring(System.Collections.Generic.IList<XY> pts, bool closed)
	{
		var r = new List<Seg>();
		// Consecutive points are joined. The closing segment is added only for more than two
		// points, so two points give one segment, and zero or one point give none.
		for (int i = 0; i + 1 < pts.Count; i++) r.Add(Seg.Line(pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y));
		if (closed && pts.Count > 2) r.Add(Seg.Line(pts[^1].X, pts[^1].Y, pts[0].X, pts[0].Y));
		return r;
	}

	static List<Seg> RectSegs(double x0, double y0, double x1, double y1)
	{
		return Ring([new XY(x0, y0), new XY(x1, y0), new XY(x1, y1), new XY(x0, y1)], true);
	}

	static List<Seg> RectSegs(XY[] p)
	{
		var r = new List<Seg>();
		for (int i = 0; i < p.Length; i++)
		{
			// Unlike Ring, this array overload always wraps back to the first point, whatever the
			// count.
			var a = p[i]; var b = p[(i + 1) % p.Length];
			r.Add(Seg.Line(a.X, a.Y, b.X, b.Y));
		}
		return r;
	}

	/// <summary>Elip tham số (tâm, nửa trục m, b = nửa trục kia), gần đúng bằng vòng gấp khúc.</summary>
	static List<Seg>? EllipseSegs(double cx, double cy, double mx, double my, double b, int k = 72)
	{
		// Each point is centre + m·cos t + u·sin t, where u is m turned 90° anticlockwise and
		// scaled to length b. With k = 72, points are 5° apart, and a zero-length m returns null.
		double L = System.Math.Sqrt(mx * mx + my * my);
		if (L < 1e-12) return null;
		double ux = -my / L * b, uy = mx / L * b; // trục kia: vuông góc trục m
		var pts = new List<XY>();
		for (int i = 0; i < k; i++)
		{
			double t = System.Math.PI * 2 * i / k;
			pts.Add(new XY(cx + mx * System.Math.Cos(t) + ux * System.Math.Sin(t),
				cy + my * System.Math.Cos(t) + uy * System.Math.Sin(t)));
		}
		return Ring(pts, true);
	}

	/// <summary>
	/// ELIP (ELLIPSE): hai đầu một trục, hoặc C = tâm rồi một đầu trục, hoặc I = vòng tròn đẳng cự
	/// (khi bật chế độ đẳng cự). Sau đó: khoảng cách đến trục kia, hoặc R = góc xoay quanh trục lớn.
	/// </summary>
	static IEnumerable<Ask> EllipseCmd(ScriptCtx c)
	{
		var iso = c.C.IsoMode;
		yield return c.Point("điểm đầu trục hoặc [C = tâm" + (iso ? " / I = vòng tròn đẳng cự" : "") + "]", null, iso ? "C I" : "C");
		if (c.R.None) yield break;
		if (c.R.Is("I"))
		{
			foreach (var a in IsoCircleCmd(c)) yield return a;
			yield break;
		}
		double cx, cy, mx, my;
		if (c.R.Is("C"))
		{
			yield return c.Point("tâm elip", null, null);
			if (c.R.None) yield break;
			var ce = c.R.P;
			yield return c.Point("điểm cuối của một trục", ce);
			if (c.R.None) yield break;
			cx = ce.X; cy = ce.Y; mx = c.R.X - cx; my = c.R.Y - cy;
		}
		else
		{
			var p1 = c.R.P;
			yield return c.Point("điểm cuối kia của trục", p1);
			if (c.R.None) yield break;
			// The two axis endpoints give the centre as their midpoint and m as the half-axis. For
			// example, (0,0) and (10,0) give centre (5,0), m = (5,0) and L = 5.
			cx = (p1.X + c.R.X) / 2; cy = (p1.Y + c.R.Y) / 2; mx = c.R.X - cx; my = c.R.Y - cy;
		}
		double L = System.Math.Sqrt(mx * mx + my * my);
		if (L < 1e-9) { c.Note("Trục dài bằng 0"); yield break; }
		var b = c.Number("khoảng cách tới trục kia hoặc [R = xoay]", null, new XY(cx, cy), true, false, "R");
		// The preview uses the cursor's distance from the centre as the other half-axis.
		b.Rubber = (x, y) => EllipseSegs(cx, cy, mx, my, D(cx, cy, x, y));
		yield return b;
		if (c.R.None) yield break;
		double b0;
		if (c.R.Is("R"))
		{
			var a = c.Number("góc xoay quanh trục lớn (độ, 0 … 89,4)", 0, new XY(cx, cy), false, true);
			a.Rubber = (x, y) =>
			{
				double ang = System.Math.Atan2(y - cy, x - cx);
				return EllipseSegs(cx, cy, mx, my, L * System.Math.Abs(System.Math.Cos(ang)));
			};
			yield return a;
			if (c.R.None) yield break;
			// The angle is folded into 0–90°, so 120 becomes 60. With L = 5 and a rotation of 60°,
			// b0 = 5·cos 60° = 2.5. The 89.4° limit keeps the other axis above about 1% of L.
			double rot = System.Math.Abs(c.R.Num) % 180;
			if (rot > 90) rot = 180 - rot;
			if (rot > 89.4) { c.Note("Góc xoay phải nhỏ hơn 89,4°"); yield break; }
			b0 = L * System.Math.Cos(rot * System.Math.PI / 180);
		}
		else b0 = System.Math.Abs(c.R.Num);
		if (b0 < 1e-9) { c.Note("Trục kia dài bằng 0"); yield break; }
		XYZ ax; double ratio;
		// An ACadSharp ellipse needs a major axis with a ratio of at most 1. When b0 exceeds L,
		// the perpendicular becomes the major axis. For example, L = 5 and b0 = 8 give a major
		// half-length of 8 and a ratio of 0.625.
		if (b0 <= L)
		{
			ax = new XYZ(mx, my, 0); ratio = b0 / L;
		}
		else
		{
			// trục kia dài hơn trục đã chọn thì đổi vai hai trục
			ax = new XYZ(-my / L * b0, mx / L * b0, 0); ratio = L / b0;
		}
		var e = OnLayer(c, new Ellipse { Center = new XYZ(cx, cy, 0), MajorAxisEndPoint = ax, RadiusRatio = ratio, StartParameter = 0, EndParameter = 2 * System.Math.PI, Normal = XYZ.AxisZ });
		c.Ed.AddEntities([e], "Vẽ elip");
		// Full axis lengths are reported as twice the half-axis lengths.
		c.Note("Đã vẽ elip: trục lớn " + F(2 * Len(ax)) + ", trục nhỏ " + F(2 * Len(ax) * ratio));
	}

	/// <summary>Các đỉnh của đa giác đều n cạnh theo đường tròn bán kính r, tâm ce, hướng theo ang; circ = cạnh tiếp xúc đường tròn (ngoại tiếp), không thì đỉnh nằm trên đường tròn.</summary>
	static List<XY> PolyByRadius(XY ce, double r, double ang, int n, bool circ)
	{
		// bán kính nội tiếp ⇒ tăng bán kính ra ngoài r/cos(π/n) để cạnh đúng chạm vòng tròn r
		double R = circ ? r / System.Math.Cos(System.Math.PI / n) : r;
		// Starting π/n before ang puts the midpoint of the first edge in direction ang. For n = 4
		// and r = 10, R = 10/cos 45° ≈ 14.14, and vertices run anticlockwise.
		double ang0 = circ ? ang - System.Math.PI / n : ang;
		var pts = new List<XY>();
		for (int i = 0; i < n; i++)
		{
			double t = ang0 + 2 * System.Math.PI * i / n;
			pts.Add(new XY(ce.X + R * System.Math.Cos(t), ce.Y + R * System.Math.Sin(t)));
		}
		return pts;
	}

	/// <summary>Đa giác đều n cạnh có cạnh p1-p2, các đỉnh tiếp theo quay ngược chiều kim đồng hồ.</summary>
	static List<XY> PolyByEdge(XY p1, XY p2, int n)
	{
		// Each new vertex adds the previous edge turned anticlockwise by the exterior angle 2π/n.
		// For p1 = (0,0), p2 = (10,0) and n = 4, this gives (10,10) and then (0,10). The list has
		// n points with no repeated closing point, and n below 3 returns just p1 and p2.
		var pts = new List<XY> { p1, p2 };
		double vx = p2.X - p1.X, vy = p2.Y - p1.Y;
		double a = 2 * System.Math.PI / n;
		for (int i = 2; i < n; i++)
		{
			double cos = System.Math.Cos(a), sin = System.Math.Sin(a);
			double nx = vx * cos - vy * sin, ny = vx * sin + vy * cos; // quay cạnh vừa qua một góc ngoài đa giác đều
			vx = nx; vy = ny;
			var last = pts[^1]; pts.Add(new XY(last.X + vx, last.Y + vy));
		}
		return pts;
	}
}
