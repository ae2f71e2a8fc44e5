using ACadSharp; using ACadSharp.Blocks; using ACadSharp.Entities; using ACadSharp.Tables; using CSMath;
using System.Diagnostics.CodeAnalysis;

namespace Dalmerix.Studio;

/// <summary>Lệnh dòng lệnh: hỏi tuần tự, có vẽ hỗ trợ.</summary>
public static partial class ScriptCmds
{
	// ---------- Biên cắt: chọn có sẵn hoặc vẽ mới (S / P / R) ----------

	/// <summary>Hỏi biên cắt: S chọn đa tuyến kín, P vẽ đa giác, R chữ nhật.
	/// Kết quả thêm vào outPts: 2 điểm = chữ nhật (góc dưới trái, góc trên phải); ≥3 = đa giác (cung chia thành dây cung).</summary>
	private static IEnumerable<Ask> AskBoundary( ScriptCtx c, List<XY> outPts, string what )
	{
		yield return c.Key( "biên cắt " + what + " [S chọn đa tuyến / P đa giác / R chữ nhật]", "S P R", "R" );
		if( c.R.None ) yield break;
		if( c.R.Key == "R" )
		{
			yield return c.Point( "góc thứ nhất", null );
			if( c.R.None ) yield break;
			var a = c.R.P;
			var q = c.Point( "góc đối diện", a );
			q.Rubber = ( x, y ) => RectSegs( a.X, a.Y, x, y );
			yield return q;
			if( c.R.None ) yield break;
			var b = c.R.P;
			// Corners are normalised to min/max, so the two picks can come in any order; callers
			// read 2 points as lower-left then upper-right.
			outPts.Add( new XY( Math.Min( a.X, b.X ), Math.Min( a.Y, b.Y ) ) );
			outPts.Add( new XY( Math.Max( a.X, b.X ), Math.Max( a.Y, b.Y ) ) );
		}
		else if( c.R.Key == "P" )
		{
			var pts = new List<XY>();
			while( true )
			{
				var q = c.Point( pts.Count == 0 ? "điểm đầu của đa giác" : "điểm kế (Enter = xong)", pts.Count > 0 ? pts[pts.Count - 1] : null );
				// The list is copied because the rubber-band lambda runs later, while pts keeps
				// growing.
				var snap = pts.ToList();
				if( snap.Count > 0 ) q.Rubber = ( x, y ) => RectSegs( snap.Concat( new[] { new XY( x, y ) } ).ToArray() );
				yield return q;
				if( c.R.None ) break;
				pts.Add( c.R.P );
			}
			// When fewer than 3 points are picked, outPts gets nothing, and callers take that as a
			// cancel.
			if( pts.Count < 3 ) { c.Note( "Đa giác cần ít nhất 3 điểm" ); yield break; }
			outPts.AddRange( pts );
		}
		else
		{
			// biên = đa tuyến kín; có cung thì chia cung thành dây cung (mỗi dây ≤ 7.5°)
			yield return c.Pick( "chọn đa tuyến kín làm biên", e => e is LwPolyline l && ( l.IsClosed || l.Vertices.Count > 2 ) ? null : "không phải đa tuyến kín" );
			if( c.R.None || c.R.Ent == null ) yield break;
			var pl = (LwPolyline)c.R.Ent;
			// A polyline whose normal points down has mirrored X in its vertex coordinates; sx
			// flips X back for the straight-only vertex path.
			double sx = pl.Normal.Z < 0 ? -1 : 1;
			var segs = Curves.Of( pl, out _ );
			if( segs != null && segs.Any( g => g.IsArc ) )
			{
				foreach( var s in segs )
				{
					// Arcs are split into chords of at most PI/24 (7.5°), with at least 2 per arc;
					// a 90° arc gives 12 chords, a 5° arc gives 2.
					int n = s.IsArc ? Math.Max( 2, (int)Math.Ceiling( Math.Abs( s.Sw ) / ( Math.PI / 24 ) ) ) : 1;
					for( int k = 0; k < n; k++ )
					{
						// k stops below n, so each segment's end point is left out; the next
						// segment's start adds it, and no vertex is repeated.
						var q = s.At( (double)k / n );
						outPts.Add( new XY( q.X, q.Y ) );
					}
				}
				yield break;
			}
			// This path runs only when no segment is an arc, so vertices are taken as they stand,
			// apart from the X mirror.
			foreach( var v in pl.Vertices ) outPts.Add( new XY( sx * v.Location.X, v.Location.Y ) );
		}
	}

	// ---------- BLOCK: cắt vùng hiển thị (XCLIP) ----------

	/// <summary>XCLIP: chọn các bản chèn block rồi bật/tắt, xóa, tạo đa tuyến theo vùng cắt hoặc cắt theo biên mới.</summary>
	private static IEnumerable<Ask> XClipCmd( ScriptCtx c )
	{
		yield return c.Select( "chọn block (bản chèn) cần cắt rồi Enter" );
		// Tables derive from Insert and are left out here, so only real block references get a
		// clip.
		var ins = (c.R.Sel ?? new List<Entity>()).OfType<Insert>().Where( i => i is not TableEntity ).ToList();
		if( ins.Count == 0 ) { c.Note( "Không có bản chèn block nào" ); yield break; }
		foreach( var a in XClipOn( c, ins ) )
			yield return a;
	}

	private static IEnumerable<Ask> XClipOn( ScriptCtx c, List<Insert> ins )
	{
		yield return c.Key( "vùng cắt [ON bật / OFF tắt / N biên mới / D xóa biên / P tạo đa tuyến theo biên]",
			"ON OFF N D P", "N" );
		if( c.R.None ) yield break;
		if( c.R.Key == "ON" || c.R.Key == "OFF" )
		{
			bool on = c.R.Key == "ON";
			var cl = ins.Where( i => XClip.FilterOf( i ) != null ).ToList();
			if( cl.Count == 0 ) { c.Note( "Các bản chèn chọn không có vùng cắt" ); yield break; }
			// FilterOf is non-null for every item here, because cl was filtered on it just above.
			XClipStep( c, cl, i => XClip.FilterOf( i )!.DisplayBoundary = on, on ? "Bật vùng cắt block" : "Tắt vùng cắt block" );
			c.Note( ( on ? "Đã bật" : "Đã tắt" ) + " vùng cắt " + cl.Count + " bản chèn" );
			yield break;
		}
		if( c.R.Key == "D" )
		{
			var cl = ins.Where( i => XClip.FilterOf( i ) != null ).ToList();
			if( cl.Count == 0 ) { c.Note( "Các bản chèn chọn không có vùng cắt" ); yield break; }
			XClipStep( c, cl, i => XClip.Put( i, null ), "Xóa vùng cắt block" );
			c.Note( "Đã xóa vùng cắt " + cl.Count + " bản chèn" );
			yield break;
		}
		if( c.R.Key == "P" )
		{
			// tạo đa tuyến theo vùng cắt hiện có, đặt ngay chỗ block (không liên kết)
			var made = new List<Entity>();
			foreach( var i in ins )
			{
				var pg = XClip.WorldPolygon( i );
				// pg is a flat x,y array; fewer than 6 numbers means fewer than 3 vertices, which
				// is not a closed area.
				if( pg == null || pg.Length < 6 ) continue;
				var lp = new LwPolyline { IsClosed = true };
				for( int k = 0; k + 1 < pg.Length; k += 2 ) lp.Vertices.Add( new LwPolyline.Vertex( new XY( pg[k], pg[k + 1] ) ) );
				made.Add( OnLayer( c, lp ) );
			}
			if( made.Count == 0 ) { c.Note( "Các bản chèn chọn không có vùng cắt" ); yield break; }
			c.Ed.AddEntities( made, "Đa tuyến theo vùng cắt" );
			c.Note( "Đã tạo " + made.Count + " đa tuyến theo vùng cắt" );
			yield break;
		}
		// cắt (mới, ghi đè): cắt rồi mất biên cũ — hỏi xác nhận
		if( ins.Any( i => XClip.FilterOf( i ) != null ) )
		{
			// Answering N leaves every insert unchanged, because a new clip replaces the old
			// boundary.
			yield return c.Key( "xóa biên cũ? [Y có / N không]", "Y N", "Y" );
			if( c.R.None ) yield break;
			if( c.R.Key == "N" ) yield break;
		}
		// N: hỏi biên mới (S chọn đa tuyến / P đa giác / R chữ nhật)
		var pts = new List<XY>();
		foreach( var a in AskBoundary( c, pts, "block" ) )
			yield return a;
		// AskBoundary adds 0 points on cancel, 2 for a rectangle and 3 or more for a polygon, so
		// fewer than 2 means nothing was chosen.
		if( pts.Count < 2 ) yield break;                       // hủy giữa chừng
		XClipStep( c, ins, i => XClip.SetPolygon( i, pts ), "Cắt block (XCLIP)" );
		c.Note( "Đã cắt " + ins.Count + " bản chèn theo biên " + ( pts.Count == 2 ? "chữ nhật" : pts.Count + " đỉnh" ) );
	}

	/// <summary>Một bước XCLIP có hoàn tác: chụp vùng cắt của từng bản chèn trước và sau khi làm;
	/// làm lại / hoàn tác đặt lại vùng cắt theo ảnh chụp.</summary>
	private static void XClipStep( ScriptCtx c, List<Insert> ins, Action<Insert> act, string name )
	{
		// Snapshots are taken before and after act, so undo and redo restore each insert's own
		// filter by index; ins must not change order between them.
		var before = ins.Select( i => XClip.Copy( XClip.FilterOf( i ) ) ).ToList();
		foreach( var i in ins ) act( i );
		var after = ins.Select( i => XClip.Copy( XClip.FilterOf( i ) ) ).ToList();
		// The action has already been applied above, so RunFn only records the undo and redo
		// steps.
		c.Ed.RunFn( name,
			() => { for( int k = 0; k < ins.Count; k++ ) XClip.Put( ins[k], after[k] ); },
			() => { for( int k = 0; k < ins.Count; k++ ) XClip.Put( ins[k], before[k] ); },
			ins.Cast<Entity>().ToList() );
	}

	// ---------- CLIP: cắt đối tượng (block / ảnh / khung nhìn) ----------

	/// <summary>CLIP: chọn đối tượng → block: vùng cắt XCLIP; khung nhìn: VPCLIP; ảnh: chuyển sang IMAGECLIP.</summary>
	private static IEnumerable<Ask> ClipCmd( ScriptCtx c )
	{
		yield return c.Pick( "chọn đối tượng cần cắt (block / ảnh / khung nhìn)",
			e => e is Insert and not TableEntity or RasterImage and not Wipeout or Viewport ? null : "chỉ cắt được block, ảnh, khung nhìn" );
		if( c.R.None || c.R.Ent == null ) yield break;
		var ent = c.R.Ent;
		if( ent is Insert ibl ) { foreach( var a in XClipOn( c, new List<Insert> { ibl } ) ) yield return a; }
		else if( ent is Viewport vp ) { foreach( var a in VpClipCmd( c, vp ) ) yield return a; }
		else
		{
			// The image is preselected so that IMAGECLIP takes it without asking again.
			c.SetSelection( new List<Entity> { ent } );
			// Started after CLIP's script ends, because a second command cannot run while this one
			// is still asking.
			c.Later( () => c.C.Start( "IMAGECLIP" ) ); // lệnh chạy sau khi script của CLIP kết thúc
			c.Note( "Ảnh: dùng IMAGECLIP" );
		}
	}

	/// <summary>VPCLIP: biên = đa tuyến kín / đường tròn / ellipse có sẵn (S) hoặc đa giác vẽ mới (P); D bỏ cắt.
	/// Khung nhìn dời về khung bao của biên, tâm nhìn Model dời theo để hình giữ nguyên chỗ trên giấy.</summary>
	private static IEnumerable<Ask> VpClipCmd( ScriptCtx c, Viewport? vp )
	{
		if( vp == null )
		{
			yield return c.Pick( "chọn khung nhìn cần cắt", e => e is Viewport j && j.Id > 1 ? null : "không phải khung nhìn" );
			if( c.R.None || c.R.Ent == null ) yield break;
			vp = (Viewport)c.R.Ent;
		}
		yield return c.Key( "cắt khung nhìn [S chọn đa tuyến kín / tròn — P vẽ đa giác — D bỏ cắt]", "S P D", "S" );
		if( c.R.None ) yield break;
		if( c.R.Key == "D" )
		{
			if( ( vp.Status & ViewportStatusFlags.NonRectangularClipping ) == 0 ) { c.Note( "Khung nhìn chưa cắt" ); yield break; }
			// Clearing the flag and the boundary reference together brings the viewport back to
			// its plain rectangle.
			c.Ed.EditProps( new List<Entity> { vp }, e => { var x = (Viewport)e; x.Status &= ~ViewportStatusFlags.NonRectangularClipping; x.Boundary = null; }, "Bỏ cắt khung nhìn" );
			c.Note( "Đã bỏ cắt khung nhìn (khung chữ nhật theo khung bao)" );
			yield break;
		}
		Entity bnd;
		if( c.R.Key == "P" )
		{
			var pts = new List<XY>();
			while( true )
			{
				var q = c.Point( pts.Count == 0 ? "điểm đầu của đa giác" : "điểm kế (Enter = xong)", pts.Count > 0 ? pts[pts.Count - 1] : null );
				var snap = pts.ToList();
				if( snap.Count > 0 ) q.Rubber = ( x, y ) => RectSegs( snap.Concat( new[] { new XY( x, y ) } ).ToArray() );
				yield return q;
				if( c.R.None ) break;
				pts.Add( c.R.P );
			}
			if( pts.Count < 3 ) { c.Note( "Đa giác cần ít nhất 3 điểm" ); yield break; }
			var lp = new LwPolyline { IsClosed = true };
			foreach( var p in pts ) lp.Vertices.Add( new LwPolyline.Vertex( p ) );
			bnd = OnLayer( c, lp );
			// The drawn polygon is added as its own undo step, before the viewport clip step.
			c.Ed.AddEntities( new List<Entity> { bnd }, "Biên cắt khung nhìn" );
		}
		else
		{
			yield return c.Pick( "chọn đa tuyến kín / đường tròn làm biên", e => e is LwPolyline l && ( l.IsClosed || l.Vertices.Count > 2 ) || e is Circle and not Arc || e is Ellipse ? null : "không phải đa tuyến kín / tròn" );
			if( c.R.None || c.R.Ent == null ) yield break;
			bnd = c.R.Ent;
			// The boundary has to be owned by the same layout as the viewport.
			if( bnd.Owner != vp.Owner ) { c.Note( "Biên phải nằm cùng Layout với khung nhìn" ); yield break; }
		}
		string? msg = VpClipTo( c.Ed, vp, bnd );
		c.Note( msg ?? "Đã cắt khung nhìn theo " + PropModel.TypeName( bnd ) + " — hình Model giữ nguyên chỗ, tỉ lệ 1:" + F( Math.Round( LayoutOps.ScaleN( vp ), 4 ) ) );
	}

	/// <summary>Cắt khung nhìn theo biên đã chọn: khung nhìn = khung bao của biên, tỉ lệ giữ nguyên, tâm nhìn Model
	/// dời để hình giữ nguyên chỗ trên giấy; một bước hoàn tác. Lỗi trả thông điệp, khung giữ nguyên. Gọi lại được
	/// với biên mới = đổi biên cắt.</summary>
	internal static string? VpClipTo( CadEditor ed, Viewport vp, Entity bnd)
	{
		var bb = KtModel.Box( bnd );
		if( bb == null ) return "Không đo được biên";
		var t = PaperToModel( vp );
		double ncx = ( bb[0] + bb[2] ) / 2, ncy = ( bb[1] + bb[3] ) / 2;
		double nw = bb[2] - bb[0], nh = bb[3] - bb[1];
		// Written as !(x > 0), so NaN sizes are rejected along with zero and negative ones.
		if( !( nw > 0 ) || !( nh > 0 ) ) return "Biên không có diện tích";
		// The new paper centre is mapped to model space with the viewport still unchanged, so the
		// model point seen there becomes the new view centre and the image does not shift.
		t.P( ncx, ncy, out double mx, out double my); // model đang hiện ra đâu → tâm nhìn dời theo, hình không nhảy
		// sc is model height per paper height, and it keeps the scale; height 100 with view height
		// 500 gives sc 5, so a new height of 40 gets view height 200. A viewport with zero height
		// falls back to 1.
		double sc = vp.Height > 0 ? vp.ViewHeight / vp.Height : 1;
		ed.EditProps( new List<Entity> { vp }, e =>
		{
			var v = (Viewport)e;
			v.Center = new XYZ( ncx, ncy, v.Center.Z ); v.Width = nw; v.Height = nh; v.ViewHeight = nh * sc;
			v.ViewCenter = LayoutOps.DcsOf( v, mx, my );
			v.Boundary = bnd;                      // tham chiếu trực tiếp sang đối tượng (không chép hình học) — đổi biên thì đổi theo
			v.Status |= ViewportStatusFlags.NonRectangularClipping;
		}, "Cắt khung nhìn (VPCLIP)" );
		return null;
	}

	// ---------- XOPEN: mở bản vẽ của XREF ----------

	/// <summary>XOPEN: chọn block XREF → mở bản vẽ nguồn ở thẻ mới (nếu app đã gán OpenFileHook),
	/// không thì báo đường dẫn tệp.</summary>
	private static IEnumerable<Ask> XOpenCmd( ScriptCtx c )
	{
		yield return c.Pick( "chọn XREF cần mở", e => e is Insert ii && XrefCache.IsXref( ii.Block ) ? null : "không phải XREF" );
		if( c.R.None || c.R.Ent == null ) yield break;
		var br = ( (Insert)c.R.Ent ).Block;
		string? path = XrefCache.Resolve( c.Doc, br );
		if( path == null ) { c.Note( "Không tìm thấy tệp XREF \"" + ( br.BlockEntity != null ? br.BlockEntity.XRefPath : br.Name ) + "\"" ); yield break; }
		if( OpenFileHook == null ) { c.Note( "Tệp XREF: " + path ); yield break; }
		// Deferred until the command has ended, so the new tab opens outside the running script.
		c.Later( () => OpenFileHook( path ) ); // mở SAU khi lệnh kết thúc
		c.Note( "Mở " + Path.GetFileName( path ) + " ở thẻ mới" );
	}

	// ---------- BOUNDARY: biên của hatch ----------

	/// <summary>BOUNDARY: chọn hatch → mỗi vòng biên thành một đa tuyến, cùng lớp / màu / kiểu nét / độ dày nét
	/// với hatch; không liên kết với hatch.</summary>
	private static IEnumerable<Ask> HatchBoundaryCmd( ScriptCtx c )
	{
		yield return c.Select( "chọn hatch rồi Enter" );
		var hs = ( c.R.Sel ?? new List<Entity>() ).OfType<Hatch>().ToList();
		if( hs.Count == 0 ) { c.Note( "Không có hatch nào" ); yield break; }
		var made = new List<Entity>();
		foreach( var h in hs )
		{
			foreach( var poly in HatchLoops( h ) )
			{
				// Empty loops are skipped, and loops that LoopPolyline cannot build are skipped
				// too.
				if( poly.Count == 0 ) continue;
				var lp = LoopPolyline( poly );
				if( lp == null ) continue;
				lp.Layer = h.Layer; lp.Color = h.Color; lp.LineType = h.LineType; lp.LineWeight = h.LineWeight;
				made.Add( lp );
			}
		}
		if( made.Count == 0 ) { c.Note( "Không dựng được biên" ); yield break; }
		c.Ed.AddEntities( made, "Biên của hatch" );
		c.Note( "Đã tạo " + made.Count + " đa tuyến biên của " + hs.Count + " hatch (không liên kết)" );
	}

	// ---------- LAYERP: trạng thái lớp trước ----------

	/// <summary>lp — khôi phục trạng thái lớp trước.</summary>
	private static IEnumerable<Ask> LayerPrevCmd( ScriptCtx c )
	{
		string msg = LayerPrev.Previous( c.Ed ); c.Note( msg );
		yield break;
	}

	/// <summary>lpm — bật/tắt theo dõi thay đổi lớp cho LAYERP; tắt = xóa lịch sử.</summary>
	private static IEnumerable<Ask> LayerPModeCmd( ScriptCtx c )
	{
		bool now = LayerPrev.On( c.Doc );
		// The default answer is the current state, so pressing Enter keeps it.
		yield return c.Key( "theo dõi thay đổi lớp cho LAYERP (đang " + ( now ? "bật" : "tắt" ) + ") [ON bật / OFF tắt]", "ON OFF", now ? "ON" : "OFF" );
		if( c.R.None ) yield break;
		LayerPrev.SetOn( c.Doc, c.R.Key == "ON" );
		c.Note( "LAYERPMODE " + ( c.R.Key == "ON" ? "bật" : "tắt (xóa lịch sử)" ) );
	}

	// ---------- COPYM: chép nhiều lần đến từng điểm ----------

	/// <summary>COPYM: chọn đối tượng → điểm gốc → mỗi lần một điểm = một bản chép; Enter kết thúc.
	/// Phím tắt trong lúc chọn điểm: R = lặp bước lần trước, D = chia đoạn gốc→điểm cuối thành n phần (mặc 2),
	/// M = chép theo bước đo trên đoạn gốc→điểm cuối, A = mảng n bản (mặc 3) theo bước gốc→điểm,
	/// U = bỏ nhóm bản chép vừa rồi (nhiều lần = lùi dần).</summary>
	private static IEnumerable<Ask> CopyMCmd( ScriptCtx c )
	{
		yield return c.Select( "chọn đối tượng cần chép rồi Enter" );
		var sel = c.Group( c.R.Sel ?? new List<Entity>() );
		if( sel.Count == 0 ) yield break;
		yield return c.Point( "điểm gốc" );
		if( c.R.None ) yield break;
		var baseP = c.R.P;
		var last = baseP;
		XY? lastD = null;
		var made = new List<List<Entity>>();
		var ghost = c.PrimsOf( sel, 40000 );
		Func<double, double, List<Entity>> copy = ( dx, dy ) => c.Ed.Copy( sel, dx, dy );
		while( true )
		{
			var q = c.Point( "điểm thứ hai hoặc [R lặp lần trước / D chia / M đo / A mảng / U bỏ] <thoát>", last, "R D M A U" );
			// The ghost follows the cursor by its offset from the base point, matching where a
			// copy would land.
			q.Ghost = ghost; q.GhostXf = ( x, y ) => Xf2.Move( x - baseP.X, y - baseP.Y );
			yield return q;
			if( c.R.None ) break;
			if( c.R.Is( "U" ) )
			{
				// Each U pops the most recent group only; repeated U works back through earlier
				// groups.
				if( made.Count == 0 ) c.Note( "Không còn bản chép" );
				else { var g = made[made.Count - 1]; made.RemoveAt( made.Count - 1 ); c.Ed.Delete( g ); }
			}
			else if( c.R.Is( "R" ) )
			{
				// R repeats the last step from the last placed point, not from the base.
				if( lastD == null ) c.Note( "Chưa có lần chép trước" );
				else { var p2 = new XY( last.X + lastD.Value.X, last.Y + lastD.Value.Y ); made.Add( copy( p2.X - baseP.X, p2.Y - baseP.Y ) ); last = p2; }
			}
			else if( c.R.Is( "D" ) || c.R.Is( "M" ) || c.R.Is( "A" ) )
			{
				string mode = c.R.Key;
				yield return c.Point( mode == "A" ? "điểm của bản chép thứ hai (bước mảng)" : "điểm cuối", baseP );
				// Cancelling a sub-prompt goes back to the main point prompt and does not end
				// COPYM.
				if( c.R.None ) continue;
				var p = c.R.P;
				double dx = p.X - baseP.X, dy = p.Y - baseP.Y, L = Math.Sqrt( dx * dx + dy * dy );
				if( L < 1e-9 ) { c.Note( "Điểm trùng điểm gốc" ); continue; }
				var grp = new List<Entity>();
				if( mode == "D" )
				{
					yield return c.Number( "số đoạn chia", 2 );
					if( c.R.None ) continue;
					// The count is rounded with a minimum of 1; n = 4 over dx 100 places copies at
					// 25, 50, 75 and 100, and the last lands on the end point.
					int n = Math.Max( 1, (int)Math.Round( c.R.Num ) );
					for( int k = 1; k <= n; k++ ) grp.AddRange( copy( dx * k / n, dy * k / n ) );
					lastD = new XY( dx / n, dy / n ); last = p;
				}
				else if( mode == "M" )
				{
					yield return c.Number( "khoảng cách bước", L / 2, baseP, dist: true );
					if( c.R.None ) continue;
					// Zero, negative and NaN steps are ignored.
					if( !( c.R.Num > 0 ) ) continue;
					// The tolerance keeps exact multiples from losing a copy to rounding; L = 10
					// with step 2.5 gives 4.
					int cnt = (int)Math.Floor( L / c.R.Num + 1e-9 );
					for( int k = 1; k <= cnt; k++ ) grp.AddRange( copy( dx / L * c.R.Num * k, dy / L * c.R.Num * k ) );
					lastD = new XY( dx / L * c.R.Num, dy / L * c.R.Num );
					last = new XY( baseP.X + dx / L * c.R.Num * cnt, baseP.Y + dy / L * c.R.Num * cnt ); // điểm bắt giữ lần sau = điểm đuôi cuối
				}
				else
				{
					yield return c.Number( "số bản chép", 3 );
					if( c.R.None ) continue;
					int n = Math.Max( 1, (int)Math.Round( c.R.Num ) );
					// Array copies repeat the base-to-point step n times; dx 10 with n = 3 places
					// copies at 10, 20 and 30.
					for( int k = 1; k <= n; k++ ) grp.AddRange( copy( dx * k, dy * k ) );
					lastD = new XY( dx, dy ); last = new XY( baseP.X + dx * n, baseP.Y + dy * n );
				}
				// The whole D/M/A batch is stored as one group, so a single U removes all of it.
				made.Add( grp );
			}
			else
			{
				var p = c.R.P;
				made.Add( copy( p.X - baseP.X, p.Y - baseP.Y ) );
				// The step is taken from the previous point, so R continues the spacing between
				// picks rather than their distance from the base.
				lastD = new XY( p.X - last.X, p.Y - last.Y );
				last = p;
			}
		}
		c.Note( "COPYM: " + made.Sum( g => g.Count ) + " đối tượng chép" );
	}
}
