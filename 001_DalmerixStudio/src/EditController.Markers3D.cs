using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed partial class EditController
{
	/* ---------- Dấu bắt điểm ----------
	 * Vẽ dấu theo kiểu điểm bắt: Điểm cuối ▢ · Trung điểm △ · Tâm ○ · Điểm chèn ⊠ ·
	 * Vuông góc └ · Góc phần tư ◇ · Gần nhất · Giao ✕ · Tiếp tuyến; kèm nhãn cạnh con trỏ. */

	private static string KindName(SnapKind k) => k switch
	{
		SnapKind.End => "Điểm cuối", SnapKind.Mid => "Trung điểm", SnapKind.Center => "Tâm",
		SnapKind.Quad => "Góc phần tư", SnapKind.Node => "Điểm chèn", SnapKind.Per => "Vuông góc",
		SnapKind.Tan => "Tiếp tuyến", SnapKind.Near => "Gần nhất", _ => "Giao điểm",
	};

	private static void Marker(SKCanvas c, SKPaint st, SKFont font, SKPaint fl, float x, float y,
		SnapKind k, float cx, float cy)
	{
		// The stroke paint is shared with other drawing, so colour, width and dash are reset here
		// before every marker.
		st.Color = SnapCol; st.StrokeWidth = 2; st.PathEffect = null;
		// Marker radius is MarkerPx clamped to 2..20 px, so a bad setting cannot shrink the glyph
		// to nothing or flood the view.
		float s = (float)Math.Max(2, Math.Min(20, MarkerPx));   // bán kính
		switch (k)
		{
			case SnapKind.End:
				c.DrawRect(new SKRect(x - s, y - s, x + s, y + s), st); break;
			case SnapKind.Mid:
				using (var p = new SKPath()) { p.MoveTo(x, y - s - 1); p.LineTo(x + s + 1, y + s); p.LineTo(x - s - 1, y + s); p.Close(); c.DrawPath(p, st); }
				break;
			case SnapKind.Center:
				c.DrawCircle(x, y, s, st); break;
			case SnapKind.Quad:
				using (var p = new SKPath()) { p.MoveTo(x, y - s - 1); p.LineTo(x + s + 1, y); p.LineTo(x, y + s + 1); p.LineTo(x - s - 1, y); p.Close(); c.DrawPath(p, st); }
				break;
			case SnapKind.Node:
				// Node draws two overlapping squares that share a 2 px centre cell, giving the
				// crossed-box glyph.
				c.DrawRect(new SKRect(x - s, y - s, x + 1, y + 1), st);
				c.DrawRect(new SKRect(x - 1, y - 1, x + s, y + s), st);
				break;
			case SnapKind.Per:
				c.DrawLine(x - s, y - s, x - s, y + s, st);
				c.DrawLine(x - s, y + s, x + s, y + s, st);
				c.DrawLine(x - s, y, x, y, st);
				c.DrawLine(x, y, x, y + s, st);
				break;
			case SnapKind.Tan:
				// Tangent shifts the circle down 2 px and draws the bar one pixel inside its top,
				// so the line sits just above the circle.
				c.DrawCircle(x, y + 2, s - 1, st);
				c.DrawLine(x - s - 1, y - s + 1, x + s + 1, y - s + 1, st);
				break;
			case SnapKind.Near:
				using (var p = new SKPath()) { p.MoveTo(x - s, y - s); p.LineTo(x + s, y - s); p.LineTo(x - s, y + s); p.LineTo(x + s, y + s); p.Close(); c.DrawPath(p, st); }
				break;
			default:  // Giao điểm — ✕
				c.DrawLine(x - s, y - s, x + s, y + s, st);
				c.DrawLine(x - s, y + s, x + s, y - s, st);
				break;
		}
		// The label is drawn beside the cursor (cx, cy), not beside the snapped point, so it
		// follows the mouse even when the marker is elsewhere.
		Tip(c, font, fl, st, cx + 18, cy + 16, KindName(k), SnapCol);
	}

	/// <summary>Nhãn chú thích khi bắt (nền tối mờ + chữ theo màu truyền vào).</summary>
	private static void Tip(SKCanvas c, SKFont font, SKPaint fl, SKPaint st,
		float x, float y, string text, SKColor col)
	{
		// The font is shared, so size and horizontal scale are forced back to 12 and 1 before
		// measuring; the width would otherwise come from whatever the last caller set.
		font.Size = 12; font.ScaleX = 1;
		float w = font.MeasureText(text);
		fl.Color = new SKColor(20, 24, 28, 220);
		// The background box runs 4 px past the text on each side and from 12 px above to 4 px
		// below the baseline, matching the 12 px size.
		c.DrawRect(new SKRect(x - 4, y - 12, x + w + 4, y + 4), fl);
		fl.Color = col;
		c.DrawText(text, x, y, SKTextAlign.Left, font, fl);
	}

	/* ---------- Xem trước 3D ----------
	 * Khung chữ nhật 3D khi lấy điểm, đường bao tường đang vẽ, hoặc cột chờ chèn. */
	public Ghost3D Preview3D(double curZ)
	{
		if (Ed == null || mode == Mode.Idle) return null;
		var ghost = new Ghost3D();
		if (Rect3D != null && PointMode)                    // lấy điểm 3D
		{
			// The six values are the stored corner (x, y, z) followed by the cursor at the current
			// height curZ.
			ghost.Rect = new[] { Rect3D[0], Rect3D[1], Rect3D[2], px, py, curZ };
			return ghost;
		}
		if (mode == Mode.WallNext && wallPts.Count > 0)      // bản xem trước tường đang vẽ
		{
			double th = Wall.Type != null ? Wall.Type.Total : Wall.Width;
			// A missing, zero or NaN thickness (the negated test also catches NaN) falls back to
			// 200 drawing units.
			if (!(th > 1)) th = 200;
			// Just 1 puts the wall on the left of the path direction, Just 2 on the right,
			// anything else centres it. For example th 200 and centred gives off -100 and off2
			// 100.
			double off = Wall.Just == 1 ? 0 : Wall.Just == 2 ? -th : -th / 2, off2 = off + th;
			// A copy is made so the live cursor point is appended to the preview without changing
			// the stored wall points.
			var pts = new List<CSMath.XY>(wallPts) { new(px, py) };
			for (int i = 0; i + 1 < pts.Count; i++)
			{
				double dx = pts[i + 1].X - pts[i].X, dy = pts[i + 1].Y - pts[i].Y, len = Math.Sqrt(dx * dx + dy * dy);
				// Segments shorter than 1 unit are skipped because their unit normal would divide
				// by a near-zero length.
				if (len < 1) continue;
				double nx = -dy / len, ny = dx / len;
				ghost.Feet.Add(new List<CSMath.XY>
				{
					new(pts[i].X + nx * off, pts[i].Y + ny * off),
					new(pts[i + 1].X + nx * off, pts[i + 1].Y + ny * off),
					new(pts[i + 1].X + nx * off2, pts[i + 1].Y + ny * off2),
					new(pts[i].X + nx * off2, pts[i].Y + ny * off2),
				});
			}
			ghost.WallH = Wall.Height;
			// Returns null when every segment was skipped, so the caller draws nothing.
			return ghost.Feet.Count > 0 ? ghost : null;
		}
		if (mode == Mode.ColPoint)                           // khung cột chờ chèn
		{
			var foot = new List<CSMath.XY>();
			double a = Column.Angle, ca = Math.Cos(a), sa = Math.Sin(a);
			if (Column.Round)
				for (int k = 0; k < 24; k++)
				{
					double u = 2 * Math.PI * k / 24;
					// A round column is drawn as a 24-sided polygon of radius Size/2.
					foot.Add(new(px + Column.Size / 2 * Math.Cos(u), py + Column.Size / 2 * Math.Sin(u)));
				}
			else
			{
				// A square column uses Size for both sides; a rectangular one uses Length for the
				// second side, then the corners are rotated by Angle.
				double hx = Column.Size / 2, hy = (Column.Rect ? Column.Length : Column.Size) / 2;
				foreach (var (x, y) in new[] { (-hx, -hy), (hx, -hy), (hx, hy), (-hx, hy) })
					foot.Add(new(px + x * ca - y * sa, py + x * sa + y * ca));
			}
			ghost.Feet.Add(foot);
			ghost.Full = true;
			return ghost;
		}
		return null;
	}

	/// <summary>Chế độ đang chờ nhận bấm ở 3D: đặt cửa, lấy điểm hoặc lệnh cuộn chờ chọn đối tượng.</summary>
	public bool Wants3D => Ed != null && mode != Mode.Idle && (mode == Mode.DoorPick || PointMode || ScriptPickMode);

	/// <summary>Chế độ nhận điểm bấm ở 3D: đặt cửa hoặc lấy điểm.</summary>
	public bool Wants3DPoint => Ed != null && mode != Mode.Idle && (mode == Mode.DoorPick || PointMode);

	/// <summary>Điểm tham chiếu đang dùng khi lấy điểm; false khi không có.</summary>
	public bool Ref3D(out double x, out double y) { x = rbX; y = rbY; return Ed != null && PointMode && HasRef; }

	/// <summary>Điểm con trỏ trên 3D, đã khóa góc / vuông góc theo điểm tham chiếu.</summary>
	public void Hover3D(double wx, double wy, out double ox, out double oy) { ox = wx; oy = wy;
		if (Ed == null || !PointMode) return;
		// Snap, tracking and hover state from the plan view are cleared, because a 3D hover only
		// honours the angle lock or ortho.
		px = wx; py = wy; snapped = false; polarHit = false; trackV = trackH = null; trackLines.Clear(); hover = null;
		if (angleLock is { } a && HasRef) ProjectRay(rbX, rbY, a, wx, wy);
		else if (OrthoOn && HasRef) OrthoAt(wx, wy);
		ox = px; oy = py; OverlayChanged?.Invoke();
	}

	/// <summary>Bấm trên 3D. <paramref name="zRel"/> là cao độ của điểm bấm (NaN = không có).</summary>
	public string Click3D(double wx, double wy, ACadSharp.Entities.Entity hit, double zRel = double.NaN)
	{
		if (Ed == null) return "không có bản vẽ";
		// The click height is stored before accepting, and ScriptAccept reads it once and then
		// resets it to NaN.
		click3DZ = zRel;
		Last3DX = wx; Last3DY = wy;
		if (mode == Mode.DoorPick) { PlaceDoor(wx, wy); return null; }
		if (ScriptPickMode)
		{
			if (hit == null) { Note("3D: bấm trúng khối của một đối tượng (sàn / mái bằng không có đối tượng mặt bằng)"); return Message; }
			ScriptPick(hit, wx, wy);
			return null;
		}
		if (PointMode)
		{
			// The point goes through Hover3D first, so the angle lock or ortho applies to clicks
			// the same way it does to hovering.
			Hover3D(wx, wy, out double hx, out double hy);
			if (mode == Mode.Script) ScriptAccept(hx, hy);
			else Accept(hx, hy);
			return null;
		}
		Note("3D: câu hỏi này trả lời trên mặt bằng");
		return Message;
	}
}
