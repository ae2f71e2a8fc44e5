using System.Collections;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Attributes;
using ACadSharp.Blocks;
using ACadSharp.Tables.Collections;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using CSMath;

namespace Dalmerix.Studio;

// Lệnh SCRIPT: so sánh bản vẽ, tạo đối tượng giống mẫu, gắn nhãn cửa.
public static partial class ScriptCmds
{
	/// <summary>
	/// Builds the text key that decides whether two objects have equal content: type, layer,
	/// colour, linetype, the rounded bounding box, then geometry specific to each type. Objects
	/// whose box cannot be measured still get a key without it.
	/// </summary>
	static string CompareKey(Entity e, Dictionary<BlockRecord, double[]> memo)
	{
		var a = new StringBuilder();
		a.Append(e.GetType().Name).Append('|').Append(e.Layer?.Name).Append('|').Append(e.Color.ToString()).Append('|').Append(e.LineType?.Name).Append('|');
		double[] bx = null;
		try { bx = CadScene.QuickBox(e, memo, 0); } catch { }
		if (bx != null) a.Append(Fx(bx[0])).Append(',').Append(Fx(bx[1])).Append(',').Append(Fx(bx[2])).Append(',').Append(Fx(bx[3]));
		switch (e)
		{
			case Line l: a.Append('|').Append(Fx(l.StartPoint.X)).Append(',').Append(Fx(l.StartPoint.Y)).Append(',').Append(Fx(l.EndPoint.X)).Append(',').Append(Fx(l.EndPoint.Y)); break;
			case LwPolyline lw: a.Append('|').Append(lw.Vertices.Count).Append('|').Append(lw.IsClosed); foreach (var v in lw.Vertices) a.Append(';').Append(Fx(v.Location.X)).Append(',').Append(Fx(v.Location.Y)).Append(',').Append(Fx(v.Bulge)); break;
			case Circle c: a.Append('|').Append(Fx(c.Center.X)).Append(',').Append(Fx(c.Center.Y)).Append(',').Append(Fx(c.Radius)); if (c is Arc ar) a.Append(',').Append(Fx(ar.StartAngle)).Append(',').Append(Fx(ar.EndAngle)); break;
			case TextEntity t: a.Append('|').Append(t.Value).Append('|').Append(Fx(t.Height)).Append('|').Append(Fx(t.Rotation)).Append('|').Append(Fx(t.InsertPoint.X)).Append(',').Append(Fx(t.InsertPoint.Y)); break;
			case MText t: a.Append('|').Append(t.Value).Append('|').Append(Fx(t.Height)).Append('|').Append(Fx(t.InsertPoint.X)).Append(',').Append(Fx(t.InsertPoint.Y)); break;
			// Anonymous block names ("*…") are swapped for the count of entities in the block, so
			// that names generated differently in the two files do not make the inserts look
			// changed.
			case Insert ins: a.Append('|').Append(ins.Block?.Name?.StartsWith("*") == true ? "*anon" + (ins.Block?.Entities.Count ?? 0) : ins.Block?.Name).Append('|').Append(Fx(ins.InsertPoint.X)).Append(',').Append(Fx(ins.InsertPoint.Y)).Append('|').Append(Fx(ins.XScale)).Append(',').Append(Fx(ins.YScale)).Append(',').Append(Fx(ins.Rotation)); foreach (var at in ins.Attributes) a.Append('|').Append(at.Tag).Append('=').Append(at.Value); break;
			case Dimension d: a.Append('|').Append(d.Text).Append('|').Append(Fx(d.Measurement)).Append('|').Append(d.Style?.Name); break;
			case Hatch h: a.Append('|').Append(h.Pattern?.Name).Append('|').Append(Fx(h.PatternScale)).Append('|').Append(Fx(h.PatternAngle)).Append('|').Append(h.Paths.Count); break;
		}
		return a.ToString();
	}

	// DWGCOMPARE — so bản đang mở với bản KHÁC: THÊM/BỚT/ĐỔI. Đối tượng cùng handle và cùng kiểu được ghép 1-1
	// (khác khoá so sánh = ĐỔI); phần còn lại ghép theo nội dung (khoá so sánh). Chọn phần THÊM+ĐỔI; [Khung] vẽ khung
	// xanh/đỏ/vàng trên lớp LORLEFEN-SOSANH (không in) — xoá lớp hoặc bấm HOÀN TÁC để bỏ.
	static IEnumerable<Ask> DwgCompareCmd(ScriptCtx c)
	{
		string path;
		if (Dlg.HasUi)
		{
			var f = new FilePick { Filter = Lang.T("Bản vẽ (*.dwg;*.dxf)|*.dwg;*.dxf"), Title = Lang.T("So sánh với bản vẽ (DWGCOMPARE)") };
			if (!Dlg.PickOpen(f)) yield break; path = f.FileName;
		}
		else
		{
			yield return c.Text("tệp DWG / DXF để so", "", true);
			if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break; path = c.R.Text.Trim().Trim('"');
		}
		if (!File.Exists(path)) { c.Note("Không có tệp " + path); yield break; }
		yield return c.Key("đánh dấu [Khung khung màu trên lớp LORLEFEN-SOSANH / Chon chỉ chọn phần thêm + đổi]", "KHUNG CHON", "KHUNG"); if (c.R.None) yield break;
		bool wantBox = c.R.Is("KHUNG");
		CadDocument doc2;
		try { doc2 = DalmerixCad.Open(path); } catch (Exception e) { c.Note("Không đọc được " + Path.GetFileName(path) + ": " + e.Message); yield break; }
		// memo hộp bao riêng cho từng bản vẽ.
		var memoA = new Dictionary<BlockRecord, double[]>(ReferenceEqualityComparer.Instance);
		var memoB = new Dictionary<BlockRecord, double[]>(ReferenceEqualityComparer.Instance);
		var A = c.Doc.Entities.ToList(); var B = doc2.Entities.ToList();
		// Keys are built once per object and looked up by reference, so objects whose keys are
		// equal still stay distinct entries.
		var kA = A.ToDictionary(a => (object)a, a => CompareKey(a, memoA), ReferenceEqualityComparer.Instance);
		var kB = B.ToDictionary(b => (object)b, b => CompareKey(b, memoB), ReferenceEqualityComparer.Instance);
		// GHÉP 1-1 theo handle khi cùng kiểu; phần không ghép được rơi về ghép theo nội dung.
		var bById = new Dictionary<ulong, Entity>();
		foreach (var b in B) bById[b.Handle] = b;
		var pairs = new List<Entity>(); var pairsB = new List<Entity>();
		var matchedB = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
		var unmatchedA = new List<Entity>();
		// An object pairs by handle only when its type matches too. A reused handle on a different
		// kind of object falls back to content matching instead of being reported as changed.
		foreach (var a in A)
			if (bById.TryGetValue(a.Handle, out var byId) && byId.GetType() == a.GetType()) { matchedB.Add(byId); if (kA[a] != kB[byId]) { pairs.Add(a); pairsB.Add(byId); } }
			else unmatchedA.Add(a);
		var remB = new Dictionary<string, int>();
		foreach (var b in B) if (!matchedB.Contains(b)) { remB.TryGetValue(kB[b], out var n0); remB[kB[b]] = n0 + 1; }
		var add = new List<Entity>();
		// Content matching happens only among objects left unpaired by handle, and each key in the
		// other file is used at most once, so duplicates pair off one for one. If three identical
		// lines are open and two are in the other file, one is reported as added.
		foreach (var a in unmatchedA)				// chỉ đối tượng KHÔNG ghép được theo handle mới ghép theo nội dung
			if (remB.TryGetValue(kA[a], out var n) && n > 0) remB[kA[a]] = n - 1; else add.Add(a);
		var remBA = new Dictionary<string, int>(remB);
		var sub = new List<Entity>();
		// This works on a copy of the leftover counts, so each leftover key removes exactly as
		// many objects from the other file as were not matched. Every copy of a key still in the
		// counts is reported as removed.
		foreach (var b in B) if (!matchedB.Contains(b) && remBA.TryGetValue(kB[b], out var n) && n > 0) { sub.Add(b); remBA[kB[b]] = n - 1; }
		// BÁO CÁO — kiểu + handle + lớp theo từng phần THÊM/BỚT/ĐỔI (tối đa 200 dòng mỗi phần).
		var rep = new StringBuilder();
		rep.AppendLine("So bản vẽ đang mở (" + A.Count + " đối tượng Mô hình) với " + Path.GetFileName(path) + " (" + B.Count + ")");
		rep.AppendLine("  THÊM (chỉ có ở bản đang mở): " + add.Count + "   BỚT (chỉ có ở " + Path.GetFileName(path) + "): " + sub.Count + "   ĐỔI: " + pairs.Count);
		Action<string, IEnumerable<Entity>> section = (tag, es) =>
		{
			int k = 0;
			foreach (var x in es)
			{
				// Each section stops after 200 lines and ends with an ellipsis, but the counts in
				// the header line stay complete.
				if (++k > 200) { rep.AppendLine("    …"); return; }
				rep.AppendLine("    " + tag + " " + global::Dalmerix.Studio.PropModel.TypeName(x) + " handle " + x.Handle.ToString("X") + " lớp " + x.Layer?.Name);
			}
		};
		section("+", add); section("−", sub); section("≈", pairs);
		// HIỆN VẾT: lớp LORLEFEN-SOSANH (màu 6, không in) + HÌNH KHUNG bao quanh từng phần — xoá lớp hoặc bấm HOÀN TÁC để bỏ.
		if (wantBox && (add.Count + sub.Count + pairs.Count) > 0)
		{
			int cap = add.Count + sub.Count + pairs.Count; if (cap > 5000) c.Note("Quá nhiều khác biệt (" + cap + ") — chỉ đánh dấu 5 000 đầu");
			var ed = c.Ed; var doc = c.Doc;
			// A new layer is only created here. It is added to the drawing inside the undo group
			// below, so undoing the comparison also removes the layer.
			if (!doc.Layers.TryGetValue("LORLEFEN-SOSANH", out var mk)) { mk = new Layer("LORLEFEN-SOSANH") { Color = new Color(6), PlotFlag = false }; }
			var marksE = new List<Entity>();
			int cap2 = 0;
			Action<IEnumerable<Entity>, Dictionary<BlockRecord, double[]>, short> drawMarks = (es, memo, col) =>
			{
				foreach (var e in es)
				{
					// The counter is shared across all three groups and goes up before the box is
					// measured. Objects with no box still use up the 5 000 limit.
					if (++cap2 > 5000) return;				// giới hạn 5 000 khung, tính trước khi lấy hộp bao
					double[] b = null;
					try { b = CadScene.QuickBox(e, memo, 0); } catch { }
					if (b == null) continue;
					// The margin is 5 % of the larger box side and never less than 1 unit. A
					// 100×40 box gets a margin of 5, and a point-sized box gets a margin of 1.
					double m = Math.Max(Math.Max(b[2] - b[0], b[3] - b[1]) * 0.05, 1.0);
					var rect = new LwPolyline { IsClosed = true, Color = new Color(col) };
					rect.Vertices.Add(new LwPolyline.Vertex(new XY(b[0] - m, b[1] - m)));
					rect.Vertices.Add(new LwPolyline.Vertex(new XY(b[2] + m, b[1] - m)));
					rect.Vertices.Add(new LwPolyline.Vertex(new XY(b[2] + m, b[3] + m)));
					rect.Vertices.Add(new LwPolyline.Vertex(new XY(b[0] - m, b[3] + m)));
					marksE.Add(rect);
				}
			};
			// Removed objects are framed using the other file's memo, because their positions come
			// from that drawing.
			drawMarks(add, memoA, (short)3); drawMarks(sub, memoB, (short)1); drawMarks(pairs, memoA, (short)2);
			ed.Begin("So sánh bản vẽ");
			try
			{
				// The check is repeated inside the step, so running it again never adds the layer
				// twice.
				if (mk.Document == null) ed.RunFn("Lớp LORLEFEN-SOSANH", () => { if (mk.Document == null) doc.Layers.Add(mk); }, () => { });   // đăng ký lớp vào BẢN VẼ (1 lần)
				foreach (var rmk in marksE) rmk.Layer = mk;
				ed.AddEntities(marksE, "Đánh dấu khác biệt");
			}
			finally { ed.End(); }
			rep.AppendLine("Khung đánh dấu (lớp LORLEFEN-SOSANH, không in): XANH LÁ = thêm, ĐỎ = bớt (vị trí ở bản kia), VÀNG = đổi. Xóa lớp / hoàn tác để bỏ.");
		}
		// Removed objects are not selected because they do not exist in the open drawing.
		c.SetSelection(add.Concat(pairs));										// chọn phần THÊM + ĐỔI (thực thể ở bản đang mở) — bớt không ở bản đang mở
		c.Report("So sánh bản vẽ", rep.ToString());
		c.Note("DWGCOMPARE: thêm " + add.Count + ", bớt " + sub.Count + ", đổi " + pairs.Count + " — đang chọn phần thêm + đổi");
	}

	// CREATESIMILAR: lấy thuộc tính của mẫu (lớp/màu/kiểu đường/độ dày nét/tỉ lệ kiểu đường, kiểu chữ + chiều cao chữ,
	// kiểu kích thước) làm hiện hành rồi mở lệnh tạo tương ứng; cửa KT → CUA, tường KT → TU (lấy loại tường của mẫu);
	// block → chép bản chèn tới từng điểm chỉ.
	static IEnumerable<Ask> CreateSimilarCmd(ScriptCtx c)
	{
		yield return c.Pick("chọn đối tượng mẫu");
		var src = c.R.Ent; if (c.R.None || src == null) yield break;
		var doc = c.Doc; var hdr = doc.Header;
		if (src.Layer != null) c.Ed.CurrentLayer = src.Layer;
		try { hdr.CurrentEntityColor = src.Color; } catch { }
		try { if (src.LineType != null) hdr.CurrentLineTypeName = src.LineType.Name; } catch { }
		try { hdr.CurrentEntityLineWeight = src.LineWeight; } catch { }					// độ dày nét hiện hành
		try { hdr.CurrentEntityLinetypeScale = src.LineTypeScale; } catch { }			// tỉ lệ kiểu đường hiện hành
		string code = null;
		// Opening tags are tested before the general type switch, so a door tagged this way opens
		// the door command even when its entity is a block insert.
		if (Kx.Has(src, "KT_OPENING") || Kx.Has(src, "KT_DOOR")) code = "CUA";
		else if (Kx.Has(src, "KT_SOURCE") || (Kx.Has(src, "KT_QTY") && src is ModelerGeometry or LwPolyline))
		{
			// The wall type is taken from the first component only. Any failure leaves the current
			// wall type unchanged.
			try { var info = KtWallTypes.InfoOf(doc, src); if (info.Comps.Count > 0) c.C.Wall.Type = info.Comps[0].Layers.Clone(); } catch { }
			code = "TU";
		}
		else switch (src)
		{
			case Line: code = "LINE"; break;
			case LwPolyline or Polyline2D: code = "PLINE"; break;
			case Arc: code = "ARC"; break; case Circle: code = "CIRCLE"; break; case Ellipse: code = "ELLIPSE"; break; case Spline: code = "SPLINE"; break;
			case TextEntity t: try { if (t.Style != null) hdr.CurrentTextStyleName = t.Style.Name; hdr.TextHeightDefault = t.Height; } catch { } code = "DTEXT"; break;
			case MText t: try { if (t.Style != null) hdr.CurrentTextStyleName = t.Style.Name; hdr.TextHeightDefault = t.Height; } catch { } code = "MTEXT"; break;
			case Hatch: code = "HATCH"; break;
			case Dimension d:
				try { if (d.Style != null) hdr.CurrentDimensionStyleName = d.Style.Name; } catch { }
				// Aligned dimensions are tested with DimensionLinear excluded, so a linear
				// dimension is not reported as aligned.
				code = d is DimensionAligned && d is not DimensionLinear ? "DIMALIGNED" : d is DimensionRadius ? "DIMRADIUS"
					: d is DimensionDiameter ? "DIMDIAMETER" : d is DimensionAngular2Line or DimensionAngular3Pt ? "DIMANGULAR" : "DIMLINEAR";
				break;
			case MLine: code = "MLINE"; break;
			case Insert ins:
				// chép bản chèn tới từng điểm chỉ, giữ nguyên tỉ lệ/góc — KHÔNG đổi block định nghĩa.
				double bx = ins.InsertPoint.X, by = ins.InsertPoint.Y;
				var one = new List<Entity> { ins }; var ghost = c.PrimsOf(one, 40000);		// hình xem trước (cả block lồng)
				int made = 0;
				// The loop repeats until the user presses Enter, placing one copy per point. The
				// offset is measured from the sample's insertion point, so the preview follows the
				// cursor.
				while (true)
				{
					var ask = c.Point("điểm chèn bản giống " + (ins.Block?.Name ?? "block") + " <xong>");
					ask.Ghost = ghost; ask.GhostXf = (x, y) => Xf2.Move(x - bx, y - by);
					yield return ask;
					if (c.R.None) break;
					CopyBy(c, one, new[] { Xf2.Move(c.R.X - bx, c.R.Y - by) }); made++;
				}
				c.Note("Tạo giống: " + made + " bản " + (ins.Block?.Name ?? "block"));
				yield break;
			default: code = null; break;
		}
		c.C.RaiseAidsChanged();
		if (code == null) { c.Note("Đã lấy thuộc tính của " + global::Dalmerix.Studio.PropModel.TypeName(src) + " làm hiện hành (chưa có lệnh tạo tương ứng)"); yield break; }
		var name = EditController.Alias(code) ?? code;
		// mở lệnh tạo tương ứng sau khi lệnh này kết thúc
		c.Note("Tạo giống " + global::Dalmerix.Studio.PropModel.TypeName(src) + ": lớp " + src.Layer?.Name + " — lệnh " + code);
		// The creation command starts only after this script has finished, so that it does not run
		// while this command is still active.
		c.Later(() => c.C.Start(name));
	}

	// TAGALL: gắn nhãn MỌI cửa + CỬA SỔ KT trong phạm vi — nhãn đang ẩn được hiện lại.
	static IEnumerable<Ask> TagAllCmd(ScriptCtx c)
	{
		yield return c.Key("phạm vi [Khung khung nhìn đang xem / Tatca cả bản vẽ]", "KHUNG TATCA", "KHUNG");
		if (c.R.None) yield break;
		List<Entity> ents;
		if (c.R.Is("TATCA") || c.View == null) ents = c.Doc.Entities.Where(IsKtDoor).ToList();
		else
		{
			// Screen y grows downwards, so screen row H gives the lower world y. Min and Max put
			// the box in the right order anyway.
			var v = c.View; var vx1 = v.Wx(0); var vx2 = v.Wx(v.W); var vy1 = v.Wy(v.H); var vy2 = v.Wy(0);
			ents = c.InBox(Math.Min(vx1, vx2), Math.Min(vy1, vy2), Math.Max(vx1, vx2), Math.Max(vy1, vy2), true).Where(IsKtDoor).ToList();
		}
		if (ents.Count == 0) { c.Note("Không có cửa / cửa sổ KT nào trong phạm vi."); yield break; }
		var set = new HashSet<ulong>(ents.Select(e => e.Handle));
		// This is recalculated on each call, so the counts before and after see labels created or
		// un-hidden inside the edit.
		List<Entity> mine() => c.Doc.Entities.Where(t => (t is TextEntity || t is Circle) && set.Contains(Kx.Handle(t, "KT_DOOR_LABEL"))).ToList();
		int before = mine().OfType<TextEntity>().Count();
		// The number reported as shown again is counted before syncing, so labels hidden by
		// LabelSync itself are shown but not counted.
		int hiddenBefore = mine().Count(t => t.IsInvisible);
		int tagged = 0;
		c.Ed.Begin("Gắn nhãn mọi cửa");
		try
		{
			foreach (var door in ents.OfType<Insert>())
				if (KtDoors.LabelSync(c.Ed, door, true) != null) tagged++;
			var hidden = mine().Where(t => t.IsInvisible).ToList();
			if (hidden.Count > 0) c.Ed.EditProps(hidden, t => t.IsInvisible = false, "Hiện nhãn cửa");
		}
		finally { c.Ed.End(); }
		// Only text labels count as new. Circles that belong to labels are left out of this
		// number.
		int added = mine().OfType<TextEntity>().Count() - before;
		c.Note("TAGALL: " + tagged + " / " + ents.Count + " cửa / cửa sổ có nhãn — gắn mới " + added + ", hiện lại " + hiddenBefore + " nhãn đang ẩn");
	}
}
