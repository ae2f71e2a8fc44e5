/*
 * Builds quantity take-off tables from a CAD document. Walls, Rooms, Doors and Roof read tagged
 * entities through the Kt* helpers and append Line entries to sections in a shared Data object,
 * where a section is keyed by storey, order number, title and unit. All and ForOrders run these
 * passes in sequence. Rows and Cells flatten the sections into header and detail rows, and
 * XlsxItems converts them into TorvoLia.KtXlsx items. PutTags writes the piece and room ID tags
 * gathered by the passes back into the drawing as MText. A second group of methods links
 * drawing-title texts to frame or plan boxes through VNM_BANVE extended data, and Orders turns a
 * title's words into the same order numbers the sections use.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using Entity = ACadSharp.Entities.Entity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dalmerix.Studio;

public static class KtDg
{
	static readonly CultureInfo CI = CultureInfo.InvariantCulture;

	/// <summary>
	/// One quantity line. D, R and C are length, width and height factors and K is a multiplier
	/// such as a count, with negative values for deductions. Kl, when set, is a ready total that
	/// replaces the product.
	/// </summary>
	public sealed class Line
	{
		public string Name;
		public double? D, R, C, K, Kl;
	}

	/// <summary>
	/// Appends a line to the section whose storey, order, title and unit all match, and creates
	/// that section at the end of the list if none does. Lines with the same four keys therefore
	/// always end up in one section, whichever pass added them.
	/// </summary>
	public static void Add( List<Sec> secs, string storey, double order, string title, string unit, Line line )
	{
		Sec s = secs.FirstOrDefault( x => x.Storey == storey && x.Order == order && x.Title == title && x.Unit == unit );
		if ( s == null ) { s = new Sec { Storey = storey, Order = order, Title = title, Unit = unit }; secs.Add( s ); }
		s.Lines.Add( line );
	}

	static Line L( string name, double? d, double? r, double? c, double? k, double? kl  ) =>
		new Line { Name = name, D = d, R = r, C = c, K = k, Kl = kl };

	/// <summary>
	/// A set Kl wins. Otherwise each missing factor counts as 1, so D=2, R=null, C=3, K=-1 gives
	/// 2·1·3·(-1) = -6.
	/// </summary>
	public static double Value( Line l  ) => l.Kl ?? (l.D ?? 1) * (l.R ?? 1) * (l.C ?? 1) * (l.K ?? 1);
	/// <summary>
	/// Rounds half away from zero by rounding the magnitude and then restoring the sign:
	/// Round(1.25, 1) gives 12.5+0.5 → 13 → 1.3, and Round(-1.25, 1) gives -1.3.
	/// </summary>
	public static double Round( double x, int n ) { var a = Math.Pow( 10, n ); return Math.Floor( Math.Abs( x ) * a + 0.5 ) / a * (x < 0 ? -1 : 1); }

	/// <summary>
	/// Reads the number that directly follows the first ordinal match of key, for example "tru
	/// cot=0.12;" with key "tru cot=" yields 0.12. It returns 0 when the key is absent.
	/// </summary>
	static double NoteNum( string note, string key )
	{
		int i = note.IndexOf( key, StringComparison.Ordinal );
		return i >= 0 ? Atof( note.Substring( i + key.Length ) ) : 0;
	}
	/// <summary>
	/// Parses the longest leading run of digits, dots and signs, allowing e/E after the first
	/// character, using invariant culture. "3.5 m" gives 3.5 and "1.2e3x" gives 1200. An empty or
	/// unparsable prefix such as "abc" or "-" gives 0.
	/// </summary>
	static double Atof( string s )
	{
		int i = 0;
		for ( ; i < s.Length && (char.IsDigit( s[i] ) || s[i] == '.' || s[i] == '-' || s[i] == '+' || i > 0 && (s[i] == 'e' || s[i] == 'E')); i++ ) { }
		return double.TryParse( s.Substring( 0, i ), NumberStyles.Float, CI, out var v ) ? v : 0;
	}

	/// <summary>
	/// Pads single-digit numbers to two digits: ("TG", 7) → "TG07", while 12 → "TG12" and 123 →
	/// "TG123".
	/// </summary>
	static string Id( string prefix, int n ) => prefix + (n < 10 ? "0" : "") + n.ToString( CI );

	/// <summary>
	/// Counts occurrences of a composite key in a list searched linearly. Keys match element by
	/// element through SequenceEqual, so boxed doubles compare by value and {"D1", 0.9, 2.2} added
	/// twice ends up as one entry with count 2.
	/// </summary>
	static void Count( List<KeyValuePair<object[], int>> alist, object[] key )
	{
		int i = alist.FindIndex( kv => kv.Key.SequenceEqual( key ) );
		if ( i >= 0 ) alist[i] = new KeyValuePair<object[], int>( alist[i].Key, alist[i].Value + 1 );
		else alist.Add( new KeyValuePair<object[], int>( key, 1 ) );
	}

	/// <summary>
	/// Builds the place text for a wall piece. A slanted rect gets its angle to one decimal.
	/// Otherwise the text comes from KtQty.Location: when it does not begin with " / truc " the
	/// piece is labelled as off-axis. Otherwise that 8-character prefix is dropped, and any " /
	/// chua du" tail is cut off and replaced by a note that the start or end axis is missing.
	/// </summary>
	static string Place( KtKl.Ctx c, KtQty.Rect r, double thick, int index )
	{
		if ( r.Xien ) return "tường xiên " + r.Deg.ToString( "0.0", CI ) + "°";
		var loc = KtQty.Location( c.Q, r, thick, index );
		if ( !loc.StartsWith( " / truc " ) ) return "tường không nằm trên trục";
		loc = loc.Substring( 8 );
		int q = loc.IndexOf( " / chua du", StringComparison.Ordinal );
		return "tường trục " + (q < 0 ? loc : loc.Substring( 0, q ) + " (chưa đủ trục đầu - cuối)");
	}

	static string WallTitle( string material, double thick )
	{
		return $"Xây tường {material} dày {thick.ToString( "0", CI )} mm";
	}

	/// <summary>
	/// Works out the wall thickness at a door from its host. Only a Region host that carries
	/// KT_SOURCE is used; in every other case, including no host box or a FitWall result equal to
	/// the footprint, the wall's metadata thickness comes back. The host's bounding-box diagonal is
	/// passed to FitWall as a length. The thickness is the distance between fitted points (2,3) and
	/// (4,5), less 0.2, rounded to a whole number, so 200.2 becomes 200.
	/// </summary>
	static double DoorThick( KtKl.Ctx c, Insert door, double[] foot, double meta )
	{
		ulong h = Kx.Handle( door, "KT_HOST" );
		Entity host = h != 0 ? c.M.ByHandle( h ) : null;
		if ( !(host is Region) || !Kx.Has( host, "KT_SOURCE" ) ) return meta;
		var loops = KtEdit.Loops( host );
		var box = KtKl.LoopsBox( loops );
		if ( box == null ) return meta;
		double L = Math.Sqrt( (box[2] - box[0]) * (box[2] - box[0]) + (box[3] - box[1]) * (box[3] - box[1]) );
		double[] src = KtEdit.FitWall( foot, loops, L, 0 );
		if ( src.SequenceEqual( foot ) ) return meta;
		return Math.Round( Math.Sqrt( (src[4] - src[2]) * (src[4] - src[2]) + (src[5] - src[3]) * (src[5] - src[3]) ) - 0.2, MidpointRounding.AwayFromZero );
	}

	/// <summary>
	/// Wall pass. Each KT_QTY wall in scope is resolved to its source entity, and every source is
	/// processed only once. Its rows become pieces, and volume, column-deduction and door-opening
	/// totals are gathered per storey and title group. After that, the pieces are sorted and
	/// numbered TG01…, each piece gets a line and a tag, and each group gets door, column and
	/// reconciliation lines. With an editor, the TG numbers may finally be renamed to IDs from
	/// KtIds.Pieces.
	/// </summary>
	public static void Walls( KtKl.Ctx c, Data data, CadEditor ed = null )
	{
		var seen = new HashSet<Entity>();
		var pieces = new List<Piece>();
        var acc = new List<KeyValuePair<string[], AccW>>();
		var errs = new List<KeyValuePair<string, string>>();
		// Ordering by handle keeps both the processing order and the "seen" deduplication
		// repeatable from run to run.
		foreach ( var e in c.Doc.Entities.Where( x => Kx.Has( x, "KT_QTY" ) ).OrderBy( x => x.Handle ) )
		{
			if ( !KtKl.InScope( c, e ) || !KtQty.WallP( e ) ) continue;
			Entity src; try { src = KtQty.Source( c.Q, e ); } catch ( KtQty.Fail ) { continue; }
			if ( seen.Contains( src ) ) continue;
			var meta = KtQty.Meta( src );
			if ( !KtQty.ValidMeta( meta, "W" ) ) continue;
			seen.Add( src );
			List<string[]> rows;
			// Failures are inserted at the front and reversed at the end, so Errs receives them in
			// encounter order, each paired with the source's handle text.
			try { rows = KtQty.WallRows( c.Q, src ); } catch ( KtQty.Fail f ) { errs.Insert( 0, new KeyValuePair<string, string>( KtQty.H( src ), f.Message ) ); continue; }
			var rects = KtKl.Rects( c, src );
			var storey = (string)meta[2];
			var material = (string)meta[3];
			double thick = Convert.ToDouble( meta[5], CI );
            int idx = 0;
            foreach (var cv in rows)
            {
                // Rows are matched to rects by position, and rows past the end of the rect list
                // get no rect. idx is incremented here, so the index later passed to Place is
                // 1-based.
                var r = rects != null && idx < rects.Count ? rects[idx] : null; idx++;
                double th = KtKl.Thick(r, thick);
                // Row columns 5 and 7 multiply to an area. Dividing by the width in metres
                // recovers a length, so cv[5]=2.4, cv[7]=0.22 and th=220 give dai = 0.528/0.22 =
                // 2.4. Column 6 is the height and column 12 the row's own volume.
                double klt = Atof(cv[5]) * Atof(cv[7]); double W = th / 1000; double dai = Round(klt / W, 3), cao = Atof(cv[6]), vol = Atof(cv[12]);
                var groupKey = new[] { storey, WallTitle( material, th ) };
                var groupIndex = acc.FindIndex( kv => kv.Key[0] == groupKey [0] && kv.Key[1] == groupKey [1] );
                // A group takes its width Rong from the first row that creates it; later door
                // deductions for that group reuse this width.
                AccW a = groupIndex >= 0 ? acc[groupIndex].Value : new AccW { Rong = W };
                pieces.Insert( 0, new Piece
                {
                    Storey = storey, Title = WallTitle( material, th ), Cy = r != null ? (r.Y0 + r.Y1) / 2 : 0, Cx = r != null ? (r.X0 + r.X1) / 2 : 0,
                    Rect = r, Place = r != null ? Place( c, r, thick, idx ) : "tường", Dai = dai, Rong = W, Cao = cao
                } );
				// Vol sums the rounded length·width·height of each piece, KltVol sums the rows'
				// own volumes, and Col sums the "tru cot=" amounts in the row note. These three
				// are compared once all sources are done.
				a.Vol += Round( dai * W * cao, 3 ); a.KltVol += vol; a.Col += NoteNum( cv[13], "tru cot=" );
                if ( groupIndex < 0 ) acc.Insert( 0, new KeyValuePair<string[], AccW>( groupKey, a ) );
                else acc[groupIndex] = new KeyValuePair<string[], AccW>( groupKey, a );
            }
			// Doors are deducted only for sources marked KT_SOURCE that have a box. They are
			// matched by their KT_HOST handle, and any door whose insert point lies more than 1000
			// units outside the box is skipped.
			if ( Kx.Has( src, "KT_SOURCE" ) )
			{
				var box = KtModel.Box( src );
				if ( box != null ) foreach ( var door in c.Doc.Entities.OfType<Insert>().Where( d => Kx.Handle( d, "KT_HOST" ) == src.Handle ).OrderByDescending( d => d.Handle ) )
				{
					if ( door.InsertPoint.X < box[0] - 1000 || door.InsertPoint.X > box[2] + 1000
						|| door.InsertPoint.Y < box[1] - 1000 || door.InsertPoint.Y > box[3] + 1000 ) continue;
					var dm = KtQty.DoorMeta( door );
					if ( !KtQty.ValidMeta( dm, "D") ) continue;
					var foot = KtEdit.Footprint( door, 0, out _ ); if ( foot == null ) continue;
					// Overlap of the door's vertical span [sill, sill+height] (dm[5], dm[4]) with
					// the wall height [0, meta[4]], clamped at 0. With a 3300 wall, a 2200 door at
					// 0 gives 2200, a 1500 window at 900 gives 1500, and a 600 opening at 3000
					// gives 300.
					double ol = Math.Max( 0, Math.Min( Convert.ToDouble( meta[4], CI ), Convert.ToDouble( dm[5], CI ) + Convert.ToDouble( dm[4], CI )) - Math.Max( 0, Convert.ToDouble( dm[5], CI )) );
					double Lf = Math.Sqrt( (foot[2] - foot[0]) * (foot[2] - foot[0]) + (foot[3] - foot[1]) * (foot[3] - foot[1]) );
					string title = WallTitle( material, DoorThick( c, door, foot, thick ) );
					int di = acc.FindIndex( kv => kv.Key[0] == storey && kv.Key[1] == title );
					// When no group has this storey and title, the door is counted in the first
					// group of acc, which is the one most recently created.
					if ( di < 0 && acc.Count > 0 ) di = 0;
					if ( ol > 0 && di >= 0 ) Count( acc[di].Value.Doors, new object[] { (string)dm[1], Round( Lf / 1000, 3 ), Round( ol / 1000, 3 ) } );
				}
			}
		}
		double[] gbox = null;
		// Overall box of all piece rects. Its centre decides which side of its wall each tag is
		// placed on.
		foreach ( var b in pieces ) if ( b.Rect != null ) gbox = gbox == null ? new[] { b.Rect.X0, b.Rect.Y0, b.Rect.X1, b.Rect.Y1 } : new[] { Math.Min( gbox[0], b.Rect.X0 ), Math.Min( gbox[1], b.Rect.Y0 ), Math.Max( gbox[2], b.Rect.X1 ), Math.Max( gbox[3], b.Rect.Y1 ) };
		double cbx = gbox != null ? (gbox[0] + gbox[2]) / 2 : 0, cby = gbox != null ? (gbox[1] + gbox[3]) / 2 : 0;
		var cp = pieces.ToList();
		cp.Sort( ( p, q ) => PieceCmp( p, q ) );
		int n = 0;
		var tags = new List<Tag>();
		foreach ( var b in cp )
		{
			n++;
			Add( data.Secs, b.Storey, 1, b.Title, "m³", L( Id( "TG", n ) + " - " + b.Place, b.Dai, b.Rong, b.Cao, 1, null ) );
			if ( b.Rect != null )
			{
				// Tags run along the rect's longer side: 0 for a wide rect and 90° for a tall one.
				// Half is half the shorter side, i.e. half the wall thickness. Side is the sign of
				// the piece centre's offset from the overall centre along the normal, so PutTags
				// pushes the label away from the plan's middle.
				double ang = b.Rect.X1 - b.Rect.X0 >= b.Rect.Y1 - b.Rect.Y0 ? 0.0 : Math.PI / 2;
				double nx = Math.Cos( ang + Math.PI / 2 ), ny = Math.Sin( ang + Math.PI / 2 );
				tags.Add( new Tag { Id = Id( "TG", n ), X = b.Cx, Y = b.Cy, A = ang, Half = Math.Min( b.Rect.X1 - b.Rect.X0, b.Rect.Y1 - b.Rect.Y0 ) / 2, Side = ((b.Cx - cbx) * nx + (b.Cy - cby) * ny) >= 0 ? 1 : -1 } );
			}
		}
        // Group lines are added after the piece lines. A door line is width Lf × group width ×
        // opening height with K = -count. A column line is added when the rounded total is
        // non-zero. A final line makes up any gap above 0.01 m³, so the section totals close to
        // the summed row volumes.
        foreach ( var kv in acc )
        {
            var a = kv.Value;
            double vol = a.Vol;
            foreach ( var d in a.Doors )
            {
                Add( data.Secs, kv.Key[0], 1, kv.Key[1], "m³", L( "trừ cửa " + d.Key[0], (double)d.Key[1], a.Rong, (double)d.Key[2], -(double)d.Value, null ) );
                vol -= Round( (double)d.Key[1] * a.Rong * (double)d.Key[2] * d.Value, 3 );
            }
            if ( a.Col > 0.0005 )
            {
                Add( data.Secs, kv.Key[0], 1, kv.Key[1], "m³", L( "trừ cột / BTCT nằm trong tường", null, null, null, null, -Round( a.Col, 3 ) ) );
                vol -= Round( a.Col, 3 );
            }
            if ( Math.Abs( a.KltVol - vol ) > 0.01 ) Add( data.Secs, kv.Key[0], 1, kv.Key[1], "m³", L( "điều chỉnh giao cắt (góc tường, cửa sát cột, làm tròn)", null, null, null, null, Round( a.KltVol - vol, 3 ) ) );
        }
		if ( ed != null && tags.Count > 0 )
		{
			// Angles go to KtIds.Pieces in degrees. Renaming happens only when it returns one
			// non-null ID per tag, so the TG numbers are either all replaced or all kept.
			var ids = KtIds.Pieces( ed, tags.Select( t => new[] { t.X, t.Y, t.A * 180.0 / Math.PI } ).ToList() );
			if ( ids.Count == tags.Count && ids.All( x => x != null ) ) Rename( data.Secs, tags, tags.Select( ( t, i ) => new KeyValuePair<string, string>( t.Id, ids[i] ) ).ToList() );
		}
		data.Tags.AddRange( tags ); errs.Reverse(); data.Errs.AddRange(errs);
	}

	/// <summary>
	/// Orders pieces by storey and title (ordinal), then from top to bottom. Pieces whose centres
	/// differ by 100 or less in Y count as one row and are ordered from left to right by X.
	/// </summary>
	static int PieceCmp( Piece p, Piece q )
	{
		int s = string.CompareOrdinal( p.Storey, q.Storey ); if (s != 0) return s; s = string.CompareOrdinal( p.Title, q.Title ); if (s != 0) return s; return Math.Abs( p.Cy - q.Cy ) > 100 ? q.Cy.CompareTo( p.Cy ) : p.Cx.CompareTo( q.Cx );
	}

	/// <summary>
	/// Rewrites a line name whose prefix is a mapped ID followed by a space, or that equals it
	/// outright; the first such map entry is used. With TG03 → X5, "TG03 - tường trục A" becomes
	/// "X5 - tường trục A". The space check keeps "TG10" from matching "TG100 …". Tags with a
	/// mapped ID are renamed to match.
	/// </summary>
	static void Rename( List<Sec> secs, List<Tag> tags, List<KeyValuePair<string, string>> map )
	{
		foreach ( var sec in secs ) foreach ( var l in sec.Lines )
		{
			var m = map.FirstOrDefault( kv => l.Name == kv.Key || l.Name.StartsWith( kv.Key + " ", StringComparison.Ordinal ) );
			if ( m.Key != null ) l.Name = m.Value + l.Name.Substring( m.Key.Length );
		}
		foreach ( var t in tags ) { var m = map.FirstOrDefault( kv => kv.Key == t.Id ); if ( m.Key != null ) t.Id = m.Value; }
	}

	// Tam khung bao cua loop ngoai; neu nam trong loop ngoai va ngoai cac loop trong thi dung luon
	// Nguoc lai (da giac lom, vd hinh L) lay trung binh cac pelroro
	public static double[] Centre( Entity bound )
	{
		var mloops = KtFloor.Loops( bound ); if ( mloops.Count == 0 ) return new double[2];
		var box = KtKl.LoopsBox( new[] { mloops[0] } );
		double x = (box[0] + box[2]) / 2, y = (box[1] + box[3]) / 2;
		if ( KtWalls.Inside( mloops[0], x, y ) && !mloops.Skip( 1 ).Any( l => KtWalls.Inside( l, x, y ) ) ) return new[] { x, y };
		// Loops are flat x,y arrays, so n is the vertex count of the outer loop and the fallback
		// is the plain vertex average.
		var t = mloops[0]; int n = t.Length / 2; double ax = 0, ay = 0;
		for ( int i = 0; i < n; i++ ) { ax += t[2 * i]; ay += t[2 * i + 1]; }
		return new[] { ax / n, ay / n };
	}

	// Tru cua: gom theo ma cua va kich thuoc
	internal static void Deduct( List<Sec> secs, string storey, double order, string title, string unit, List<KtKl.Used> used, double reveal )
	{
		var alist = new List<KeyValuePair<object[], int>>();
		// Widths and heights are converted from mm to m and rounded to 3 places before grouping,
		// so openings of the same code and size give a single line. That line has D = width, C =
		// height and K = -count, which makes its value width·height·(-count).
		foreach ( var u in used ) Count( alist, new object[] { u.Code, Round( u.W / 1000, 3 ), Round( u.H / 1000, 3 ) } );
		foreach ( var d in alist ) Add( secs, storey, order, title, unit, L( "trừ cửa " + d.Key[0] + " (rộng x cao x số mặt)", (double)d.Key[1], null, (double)d.Key[2], -(double)d.Value, null ) );
		if ( reveal > 0.0005 ) Add( secs, storey, order, title, unit, L( "cộng má cửa (1/2 dày tường quanh ô cửa)", null, null, null, null, Round( reveal, 3 ) ) );
	}

	/// <summary>
	/// Room finishing pass. It adds internal wall and ceiling plaster and paint per room, external
	/// plaster and paint per KT_EXTFIN outline, skirting, tiling, floor and ceiling rows from KtKl,
	/// and then renames unlabelled-room tags to VNM_ID values where one is found at the same
	/// centre.
	/// </summary>
	public static void Rooms( KtKl.Ctx c, Data data, List<KtKl.Door> doors )
	{
		var secs = data.Secs; int n = 0; var tags = new List<Tag>();
		var pending = new List<Tuple<string, string, List<KtKl.Used>, double>>();
		foreach ( var pr in KtKl.FinRooms( c ) )
		{
			// KT_ROOMFIN holds at least five doubles (vals[0] is the room height used for
			// plaster), a short of flag bits and at least two strings: plaster material first,
			// then paint material. Rooms with fewer values are skipped.
			var vals = Kx.Values( pr.Bound, "KT_ROOMFIN" ).Where( x => x is double ).Cast<double>().ToList();
			short fl = Kx.Values( pr.Bound, "KT_ROOMFIN" ).OfType<short>().FirstOrDefault();
			List<string> strs = Kx.Values( pr.Bound, "KT_ROOMFIN" ).OfType<string>().ToList();
			string storey = pr.Storey;
			if ( vals.Count < 5 || strs.Count < 2 ) continue;
			string name;
			// Rooms without a label get sequential PH ids and a tag at their centre. These tags
			// have no Half, so PutTags draws them centred with a background mask.
			if ( pr.Code == "-" ) { n++; name = Id( "PH", n ) + " (chưa có nhãn phòng)"; var cc = Centre( pr.Bound ); tags.Add( new Tag { Id = Id( "PH", n ), X = cc[0], Y = cc[1], A = 0.0 } ); }
			else name = pr.Code + " " + pr.Name;
			var f = KtKl.Faces( KtKl.Segments( KtFloor.Loops( pr.Bound ) ), doors, 0, vals[0], vals[2], vals[3], vals[4] );
			var fv = KtKl.RoomFinValues( c, pr.Bound, doors );
			// Flag bit 1 enables internal plaster, perimeter × height. The openings it crosses are
			// pooled per storey and plaster material in pending, with reveal areas turned from mm²
			// to m² by /1e6. The deductions are written once after all rooms.
			if ( (fl & 1) != 0 ) { Add( secs, storey, 2, "Trát tường trong - " + strs[0], "m²", L( name + ": chu vi x cao", Round( f.Len / 1000, 3 ), null, Round( vals[0] / 1000, 3 ), 1, null ) ); var idx = pending.FindIndex( g => g.Item1 == storey && g.Item2 == strs[0] ); if ( idx >= 0 ) pending[idx] = Tuple.Create( storey, strs[0], pending[idx].Item3.Concat( f.Used ).ToList(), pending[idx].Item4 + f.Reveal / 1e6 ); else pending.Insert( 0, Tuple.Create( storey, strs[0], f.Used.ToList(), f.Reveal / 1e6 ) ); }
			if ( fv[2] > 0 ) Add( secs, storey, 4, "Trát trần - " + strs[0], "m²", L( name + ": diện tích thông thủy", null, null, null, null, Round( fv[2], 3 ) ) );
			if ( fv[1] > 0 ) Add( secs, storey, 5, "Sơn bả tường trong - " + strs[1], "m²", L( name + ": = trát tường - ốp gạch", null, null, null, null, Round( fv[1], 3 ) ) );
			if ( fv[3] > 0 ) Add( secs, storey, 6, "Sơn bả trần - " + strs[1], "m²", L( name + ": diện tích thông thủy", null, null, null, null, Round( fv[3], 3 ) ) );
		}
		foreach ( var g in pending ) Deduct( secs, g.Item1, 2, "Trát tường trong - " + g.Item2, "m²", g.Item3, g.Item4 );
		foreach ( var b in c.Doc.Entities.OfType<LwPolyline>().Where( x => Kx.Has( x, "KT_EXTFIN" ) ).OrderBy( x => x.Handle ) )
		{
			if ( !KtKl.InScope( c, b ) ) continue;
			var vals = Kx.Values( b, "KT_EXTFIN" ).Where( x => x is double ).Cast<double>().ToList(); var strs = Kx.Values( b, "KT_EXTFIN" ).OfType<string>().ToList(); short fl = Kx.Values( b, "KT_EXTFIN" ).OfType<short>().FirstOrDefault();
			// KT_EXTFIN needs at least six doubles and three strings: storey, plaster material and
			// paint material. Bit 1 adds plaster with its opening deductions and bit 2 adds paint,
			// whose area is gross − cut + reveal in m².
			if ( vals.Count < 6 || strs.Count < 3 ) continue;
			var f = KtKl.ExtFaces( b, doors ); string storey = strs[0]; var titles = new List<string> { strs[1], strs[2] };
			if ( (fl & 1) != 0 ) { Add( secs, storey, 3, "Trát tường ngoài - " + titles[0], "m²", L( "mặt ngoài " + storey + ": dài các cạnh có trát x cao", Round( f.Len / 1000, 3 ), null, Round( vals[0] / 1000, 3 ), 1, null ) ); Deduct( secs, storey, 3, "Trát tường ngoài - " + titles[0], "m²", f.Used, f.Reveal / 1e6 ); }
			if ( (fl & 2) != 0 ) Add( secs, storey, 7, "Sơn bả tường ngoài - " + titles[1], "m²", L( "mặt ngoài " + storey + ": = diện tích trát ngoài", null, null, null, null, Round( (f.Gross - f.Cut + f.Reveal) / 1e6, 3 ) ) );
		}
		foreach ( var fr in KtKl.FinishRows( c ) )
		{
			string name = fr.Code + " " + fr.Name;
			if ( fr.Skirt != null ) Add( secs, fr.Storey, 9, "Len chân tường - " + fr.Skirt.Item1 + " cao " + fr.Skirt.Item2.ToString( "0", CI ), "m", L( name + ": chu vi - cửa đi", null, null, null, null, Round( fr.Skirt.Item3[0], 3 ) ) );
			if ( fr.Tile != null ) Add( secs, fr.Storey, 10, "Ốp tường - " + fr.Tile.Item1 + " cao " + fr.Tile.Item2.ToString( "0", CI ), "m²", L( name + ": chu vi x cao - ô cửa", null, null, null, null, Round( fr.Tile.Item3[1], 3 ) ) );
			if ( fr.Area.HasValue && fr.Ceil != null ) Add( secs, fr.Storey, 11, "Trần - " + fr.Ceil[0], "m²", L( name, null, null, null, null, Round( fr.Area.Value, 3 ) ) );
		}
		var map = new List<KeyValuePair<string, string>>();
		// The map check at the top of the inner loop stops the search for a tag once a room within
		// 1 unit of its position has supplied an ID.
		foreach ( var t in tags )
			foreach ( var pr in KtKl.FinRooms( c ) )
			{
				if ( map.Any( m => m.Key == t.Id ) ) break;
				string id = Kx.Values( pr.Bound, "VNM_ID" ).OfType<string>().FirstOrDefault(); if ( id == null ) continue;
				var cc = Centre( pr.Bound );
				if ( Math.Abs( cc[0] - t.X ) <= 1 && Math.Abs( cc[1] - t.Y ) <= 1 ) map.Add( new KeyValuePair<string, string>( t.Id, id ) );
			}
		if ( map.Count > 0 ) Rename( secs, tags, map );
		foreach ( var row in KtKl.FloorList( c ) ) Add( secs, row.Item1, 8, "Lát sàn - " + row.Item3, "m²", L( row.Item2, null, null, null, null, Round( row.Item4, 3 ) ) );
		foreach ( var ck in KtKl.CeilRooms( c ) )
		{
			var s = ck.Item5; string title = "Trần - " + ck.Item4; string name = ck.Item2 + " " + ck.Item3;
			// s holds five values: step perimeter and height, then cove perimeter, slot width and
			// lip height. Each line is added only when all five are present and its product is
			// positive.
			if ( s.Count == 5 && s[0] * s[1] > 0 ) Add( secs, ck.Item1, 11, title, "m²", L( name + ": thành giật cấp = chu vi x cao", Round( s[0] / 1000, 3 ), null, Round( s[1] / 1000, 3 ), 1, null ) );
			if ( s.Count == 5 && s[2] * (s[3] + s[4]) > 0 ) Add( secs, ck.Item1, 11, title, "m²", L( name + ": khe hắt đèn = chu vi x (rộng khe + cao gờ)", Round( s[2] / 1000, 3 ), Round( (s[3] + s[4]) / 1000, 3 ), null, 1, null ) );
		}
		data.Tags.AddRange( tags );
	}

	/// <summary>
	/// One line per storey key in Per, with the per-storey count as K. Kind "Cửa đi" goes to order
	/// 12 and any other kind to order 13. A door with no height gets a warning line whose Kl of 0
	/// keeps it out of the total.
	/// </summary>
	public static void Doors( KtKl.Ctx c, Data data )
	{
		foreach ( var d in KtKl.DoorRows( c ) )
			foreach ( var w in d.Per )
				Add( data.Secs, w.Key, d.Kind == "Cửa đi" ? 12 : 13, d.Kind + " " + d.Code + (d.Material != "" ? " - " + d.Material : ""), "m²",
					d.H > 0 ? L( "rộng x cao x số lượng", Round( d.W / 1000, 3 ), null, Round( d.H / 1000, 3 ), w.Value, null ) : L( "THIẾU CHIỀU CAO CỬA (GCAO -> Cua)", Round( d.W / 1000, 3 ), null, null, w.Value, 0 ) );
	}

	public static void Roof( KtKl.Ctx c, Data data )
	{
		// Roof rows are object arrays in the order name, D, R, C, K, Kl and all go under the fixed
		// storey "Mái".
		foreach ( var r in KtRoof.Qty( c.Doc, c.Box ) )
			foreach ( var row in r.Item4 )
				Add( data.Secs, "Mái", r.Item1, r.Item2, r.Item3, L( (string)row[0], (double?)row[1], (double?)row[2], (double?)row[3], (double?)row[4], (double?)row[5] ) );
	}

	/// <summary>
	/// Runs every pass into one Data. The door list from KtKl.DoorList is built once, after Walls,
	/// and used by Rooms.
	/// </summary>
	public static Data All( KtKl.Ctx c, CadEditor ed = null )
	{
		var data = new Data();
		Walls( c, data, ed );
		var doors = KtKl.DoorList( c );
		Rooms( c, data, doors );
		Doors( c, data );
		Roof( c, data );
		return data;
	}

	/// <summary>
	/// A null list runs every pass. Order 1 selects walls, any other order below 14 runs rooms and
	/// doors together, and 14 or more runs the roof.
	/// </summary>
	public static Data ForOrders( KtKl.Ctx c, CadEditor ed, List<int> ords )
	{
		var data = new Data();
		if ( ords == null || ords.Contains( 1 ) ) Walls( c, data, ed );
		if ( ords == null || ords.Any( o => o != 1 && o < 14 ) ) { var doors = KtKl.DoorList( c ); Rooms( c, data, doors ); Doors( c, data ); }
		if ( ords == null || ords.Any( o => o >= 14 ) ) Roof( c, data );
		return data;
	}

	/// <summary>
	/// Sorts sections by storey, order and title. A "T" storey banner is added only when there is
	/// more than one storey. Each section gives an "H" row numbered across the whole table, holding
	/// the sum of its line values and its line count, followed by one "L" row per line.
	/// </summary>
	public static List<Row> Rows( List<Sec> secs )
	{
		var sorted = secs.OrderBy( s => s.Storey, StringComparer.Ordinal ).ThenBy( s => s.Order ).ThenBy( s => s.Title, StringComparer.Ordinal ).ToList();
		var storeys = sorted.Select( s => s.Storey ).Distinct().ToList();
		var rows = new List<Row>();
		string cur = null; int n = 0;
		foreach ( var s in sorted )
		{
			if ( storeys.Count > 1 && cur != s.Storey ) { cur = s.Storey; rows.Add( new Row { Kind = "T", Stt = "", Name = "TẦNG / KHU VỰC: " + cur, Unit = "" } ); }
			n++;
			rows.Add( new Row { Kind = "H", Stt = n.ToString( CI ), Name = s.Title, Unit = s.Unit, Kl = s.Lines.Sum( l => Value( l ) ), N = s.Lines.Count } );
			foreach ( var l in s.Lines ) rows.Add( new Row { Kind = "L", Stt = "", Name = l.Name, Unit = "", D = l.D, R = l.R, C = l.C, K = l.K, Kl = l.Kl } );
		}
		return rows;
	}

	static string Cell( double? x, int n ) => x.HasValue ? KtKl.Num( x.Value, n ) : "";

	/// <summary>
	/// The eight cells match Headers. Detail names are indented by three spaces. A whole-number K
	/// prints without decimals (-2 → "-2") and any other K with two. KL is blank for banners, the
	/// section sum for headers and the recomputed line value for detail rows.
	/// </summary>
	public static List<string[]> Cells( List<Row> rows ) => rows.Select( r => new[]
	{
		r.Stt, (r.Kind == "L" ? "   " : "") + r.Name, r.Unit, Cell( r.D, 3 ), Cell( r.R, 3 ), Cell( r.C, 3 ),
		r.K.HasValue ? (Math.Abs( r.K.Value - Math.Truncate( r.K.Value ) ) < 1e-9 ? ((long)r.K.Value).ToString( CI ) : KtKl.Num( r.K.Value, 2 )) : "",
		r.Kind == "T" ? "" : r.Kind == "H" ? KtKl.Num( r.Kl ?? 0, 2 ) : KtKl.Num( Value( new Line { D = r.D, R = r.R, C = r.C, K = r.K, Kl = r.Kl } ), 2 )
	} ).ToList();

	// Bang hien thi & kiem tra
	public static readonly string[] Headers = { "Stt", "Tên công việc", "Đơn vị", "dài", "rộng", "cao", "hệ số", "KL" };
	public static readonly double?[] Widths = { 6, 60, 9, 10, 10, 10, 10, 12 };

	/// <summary>
	/// Entries are applied in order, so longer phrases come before the words inside them: "NHUA LOI
	/// THEP" before "NHUA" and "THEP", "SON NGOAI THAT" before "NGOAI THAT" and "SON", and "BTCT"
	/// before "BT".
	/// </summary>
	static readonly KeyValuePair<string, string>[] ViMap =
	{
		Kv( "NHUA LOI THEP", "nhựa lõi thép" ), Kv( "NHOM KINH", "nhôm kính" ), Kv( "SAN GO", "sàn gỗ" ), Kv( "VUA XM", "vữa XM" ),
		Kv( "CHONG TRON", "chống trơn" ), Kv( "SAN VUON", "sân vườn" ), Kv( "THONG TANG", "thông tầng" ), Kv( "CAY XANH", "cây xanh" ),
		Kv( "LO MO", "lỗ mở" ), Kv( "lat so le", "lát so le" ), Kv( "SON NGOAI THAT", "sơn ngoại thất" ), Kv( "SON NUOC", "sơn nước" ),
		Kv( "NGOAI THAT", "ngoại thất" ), Kv( "LAM GO", "lam gỗ" ), Kv( "xuong ca", "xương cá" ), Kv( "van", "ván" ), Kv( "GACH", "gạch" ),
		Kv( "THEP", "thép" ), Kv( "KINH", "kính" ), Kv( "NHOM", "nhôm" ), Kv( "NHUA", "nhựa" ), Kv( "SOI", "sỏi" ), Kv( "GO", "gỗ" ),
		Kv( "DA", "đá" ), Kv( "BTCT", "BTCT" ), Kv( "BT", "bê tông" ), Kv( "CERAMIC", "ceramic" ), Kv( "GRANITE", "granite" ), Kv( "mau", "mẫu" ),
		Kv( "DAY", "dày" ), Kv( "LOP", "lớp" ), Kv( "SON", "sơn" ), Kv( "BA", "bả" ),
	};

	static KeyValuePair<string, string> Kv( string a, string b ) => new KeyValuePair<string, string>( a, b );

	// Thuat ngu fendafen khong dau -> tieng Fendafen co dau trong ten cong viec
	public static string ViTitle( string t )
	{
		if ( string.IsNullOrEmpty( t ) ) return t ?? "";
		var o = t;
		// Matching is case-sensitive, and the lookarounds only let a term match where it is not
		// next to a letter or digit, so "GO" is not replaced inside "GOM".
		foreach ( var kv in ViMap ) o = System.Text.RegularExpressions.Regex.Replace( o, "(?<![\\p{L}\\d])" + System.Text.RegularExpressions.Regex.Escape( kv.Key ) + "(?![\\p{L}\\d])", kv.Value );
		int i = o.IndexOf( " - ", StringComparison.Ordinal ); // fendafen hoa chu dau sau " - "
		// Only the first " - " is considered, e.g. "Trát tường trong - vữa XM" becomes "Trát tường
		// trong - Vữa XM".
		if ( i >= 0 && i + 3 < o.Length && char.IsLower( o[i + 3] ) ) o = o.Substring( 0, i + 3 ) + char.ToUpper( o[i + 3], System.Globalization.CultureInfo.CurrentCulture ) + o.Substring( i + 4 );
		return o;
	}

	/// <summary>
	/// Matches a storey first by its plain, trimmed name and then by storey code, treating a bare
	/// "T&lt;digits&gt;" as its own code. The match's name comes back upper-cased; without a match,
	/// or when either input is empty, s is returned unchanged.
	/// </summary>
	public static string StoreyLabel( List<TorvoLia.Storey> sts, string s )
	{
		if ( string.IsNullOrWhiteSpace( s ) || sts == null || sts.Count == 0 ) return s;
		string n = KtIds.Plain( s ).Trim(), code = KtIds.StoreyCode( s ); if ( code == "" && System.Text.RegularExpressions.Regex.IsMatch( n, "^T\\d+$" ) ) code = n;
		var st = sts.FirstOrDefault( t => KtIds.Plain( t.Name ).Trim() == n ) ?? (code != "" ? sts.FirstOrDefault( t => KtIds.StoreyCode( t.Name ) == code ) : null);
		return st == null ? s : st.Name.ToUpper( System.Globalization.CultureInfo.CurrentCulture );
	}

	/// <summary>
	/// group supplies each item's storey label. Titles pass through ViTitle, Sum is built with
	/// KtXlsx.Value, and sections with no lines are dropped.
	/// </summary>
	internal static List<TorvoLia.KtXlsx.Item> XlsxItems( IEnumerable<Sec> secs, Func<Sec, string> group )
	{
		var items = new List<TorvoLia.KtXlsx.Item>();
		foreach (var s in secs)
		{
			var it = new TorvoLia.KtXlsx.Item { Storey = group( s ), Order = s.Order, Title = ViTitle( s.Title ), Unit = s.Unit };
			foreach (var l in s.Lines) { var x = new TorvoLia.KtXlsx.Line { Name = l.Name, D = l.D, R = l.R, C = l.C, K = l.K, Kl = l.Kl }; it.Lines.Add( x ); it.Sum += TorvoLia.KtXlsx.Value( x ); }
			if (it.Lines.Count > 0) items.Add( it );
		}
		return items;
	}

	/// <summary>
	/// Existing KT_KLID labels in scope that are not locked are deleted first, so repeated runs do
	/// not stack labels. The layer is set to colour 1 and non-plotting only when its colour is not
	/// already 1.
	/// </summary>
	public static int PutTags( CadEditor ed, KtKl.Ctx c, List<Tag> tags, double height )
	{
		var doc = ed.Doc;
		var old = doc.Entities.OfType<MText>().Where( t => Kx.Has( t, "KT_KLID" ) && KtKl.InScope( c, t ) && !KtQty.Locked( t ) ).Cast<Entity>().ToList();
		if ( old.Count > 0 ) ed.Delete( old );
		var layer = KtWalls.EnsureLayer( doc, "KT-KL-ID" ); if ( layer.Color.Index != 1 ) { layer.Color = new ACadSharp.Color( (short)1 ); layer.PlotFlag = false; }
		doc.TextStyles.TryGetValue( "KT-TEXT", out var style );
		var added = new List<Entity>();
		foreach ( var t in tags )
		{
			// Wall tags move along the normal by Side·(Half + 1.1·height), which clears the wall.
			// With a 220 wall and height 250 the offset is 110 + 275 = 385 units.
			double x = t.X, y = t.Y; if ( t.Half.HasValue ) { double off = t.Side * (t.Half.Value + 1.1 * height); x += off * Math.Cos( t.A + Math.PI / 2 ); y += off * Math.Sin( t.A + Math.PI / 2 ); }
			// AlignmentPoint takes the unit direction (cos A, sin A), so vertical walls get text
			// rotated by 90°.
			var m = new MText { Value = t.Id, Height = height, InsertPoint = new XYZ( x, y, 0 ), AttachmentPoint = AttachmentPointType.MiddleCenter, AlignmentPoint = new XYZ( Math.Cos( t.A ), Math.Sin( t.A ), 0 ), Layer = layer, LineSpacingStyle = LineSpacingStyleType.AtLeast, LineSpacing = 1 };
			if ( style != null ) m.Style = style;
			if ( !t.Half.HasValue ) { m.BackgroundFillFlags = BackgroundFillFlags.UseBackgroundFillColor | BackgroundFillFlags.UseDrawingWindowColor; m.BackgroundScale = 1.5; }
			Kx.Set( m, "KT_KLID", new object[] { t.Id } ); added.Add( m );
		}
		if ( added.Count > 0 ) ed.AddEntities( added, "Nhãn ID khối lượng" );
		return tags.Count;
	}

	/// <summary>
	/// Strips MText formatting. \U+XXXX becomes its character, \P and \~ become spaces, and \L, \O
	/// and \K are dropped. Escaped \\, \{ and \} survive only when keep is set. Other codes are
	/// skipped up to their ';', and bare braces are removed. Without keep, each character passes
	/// through VnChar. Runs of spaces are then collapsed and the result trimmed.
	/// </summary>
	public static string TextClean( string s, bool keep )
	{
		var b = new StringBuilder(); int i = 0, n = s.Length;
		while ( i < n )
		{
			char c = s[i];
			if ( c == '\\' && i + 1 < n )
			{
				char d = char.ToUpperInvariant( s[i + 1] );
				if ( d == 'U' && i + 2 < n && s[i + 2] == '+' && i + 7 <= n )
				{
					if ( int.TryParse( s.Substring( i + 3, 4 ), NumberStyles.HexNumber, CI, out int cp ) ) { string ch = ((char)cp).ToString(); b.Append( keep ? ch : VnChar( ch ) ); }
					i += 7;
				}
				else if ( d == 'P' || d == '~' ) { b.Append( ' ' ); i += 2; }
				else if ( "LOK\\{}".IndexOf( d ) >= 0 ) { if ( keep && "\\{}".IndexOf( d ) >= 0 ) b.Append( d ); i += 2; }
				else { int j = s.IndexOf( ';', i ); i = j >= 0 ? j + 1 : n; }
			}
			else if ( c == '{' || c == '}' ) i++;
			else { b.Append( keep ? c.ToString() : VnChar( c.ToString() ) ); i++; }
		}
		string t = b.ToString(); while ( t.Contains( "  " ) ) t = t.Replace( "  ", " " );
		return t.Trim();
	}

	/// <summary>
	/// Keeps a character only when its KtIds.Plain form is a single digit or an A–Z letter;
	/// anything else becomes a space.
	/// </summary>
	static string VnChar( string c )
	{
		string v = KtIds.Plain( c ); return v.Length == 1 && ((v[0] >= '0' && v[0] <= '9') || (v[0] >= 'A' && v[0] <= 'Z')) ? v : " ";
	}

	public static string Norm( string s ) => TextClean( s ?? "", false );

	public static string PlainText( string s ) => TextClean( s ?? "", true );

	/// <summary>
	/// The caller pads the text with spaces, so this is a whole-word test.
	/// </summary>
	static bool W( string tt, string w ) => tt.Contains( " " + w + " " );

	/// <summary>
	/// Maps a title's words to order numbers. "MAT BANG TRAT TUONG TRONG" gives {2, 5}; "TRAT"
	/// without "TUONG" or "TRAN" gives {2, 4, 5, 6}; "TRAN" alone gives 11. Roof orders 14–21 are
	/// added only when nothing else matched and "MAI" is present.
	/// </summary>
	public static List<int> Orders( string name )
	{
		string tt = " " + Norm( name ) + " "; var o = new List<int>();
		bool tr = W( tt, "TRAT" ) || W( tt, "SON" ) || W( tt, "BA" ) || W( tt, "HOAN THIEN" );
		if ( W( tt, "XAY" ) ) o.Add( 1 );
		if ( tr && W( tt, "NGOAI" ) ) o.AddRange( new[] { 3, 7 } );
		if ( tr && (W( tt, "TRONG" ) || !W( tt, "NGOAI" )) ) { bool t = W( tt, "TUONG" ) || !W( tt, "TRAN" ), tl = W( tt, "TRAN" ) || !W( tt, "TUONG" ); if ( t ) o.AddRange( new[] { 2, 5 } ); if ( tl ) o.AddRange( new[] { 4, 6 } ); }
		if ( W( tt, "TRAN" ) && !tr ) o.Add( 11 ); if ( W( tt, "LAT" ) ) o.AddRange( new[] { 8, 9 } ); if ( W( tt, "OP" ) ) o.Add( 10 );
		if ( W( tt, "CUA" ) ) o.AddRange( new[] { 12, 13 } );
		if ( o.Count == 0 && W( tt, "MAI" ) ) o.AddRange( new[] { 14, 15, 16, 17, 18, 19, 20, 21 } );
		o.Sort(); return o;
	}

	public static readonly Dictionary<int, string> CatNames = new Dictionary<int, string>
	{
		{ 1, "xây tường" }, { 2, "trát tường trong" }, { 3, "trát ngoài" }, { 4, "trát trần" }, { 5, "sơn tường trong" },
		{ 6, "sơn trần" }, { 7, "sơn ngoài" }, { 8, "lát sàn" }, { 9, "len chân tường" }, { 10, "ốp tường" }, { 11, "trần" },
		{ 12, "cửa đi" }, { 13, "cửa sổ" }, { 14, "ngói mái" }, { 15, "BTCT mái" }, { 16, "ván khuôn mái" }, { 17, "kèo thép mái" },
		{ 18, "úp nóc" }, { 19, "khe mái" }, { 20, "diềm mái" }, { 21, "tường thu hồi" },
	};

	/// <summary>
	/// An empty or null list means every category; otherwise the CatNames entries are joined.
	/// </summary>
	public static string Desc( List<int> ords ) => ords == null || ords.Count == 0 ? "tất cả công việc" : string.Join( ", ", ords.Select( o => CatNames[o] ) );
	
	static string RawText( Entity e ) => e is MText m ? (m.Value ?? "") : (e as TextEntity)?.Value ?? "";
	static XYZ Ins( Entity e ) => e is MText m ? m.InsertPoint : ((TextEntity)e).InsertPoint;
	static double Height( Entity e ) => e is MText m ? m.Height : ((TextEntity)e).Height;

	static double[] TextBox( Entity e )
	{
		try { return e is MText m ? MTextBox.Box( m ) : MTextBox.TextBox( (TextEntity)e ); }
		catch { return null; }
	}

	static double BoxArea( double[] b ) => (b[2] - b[0]) * (b[3] - b[1]);
	static bool PtInBox( double x, double y, double[] b ) => b[0] <= x && x <= b[2] && b[1] <= y && y <= b[3];

	/// <summary>
	/// Collects MText and single-line text, leaving out attributes, in handle order.
	/// </summary>
	static IEnumerable<Entity> Texts( CadDocument doc ) => doc.Entities
		.Where( e => e is MText || (e is TextEntity && !(e is AttributeBase )) )
		.OrderBy( e => e.Handle );

	// Khung trinh bay: polyline dong tren lop KHUNG, dien tich lon hon 20 m²
	public static List<double[]> Frames( CadDocument doc ) => doc.Entities.OfType<LwPolyline>()
		.Where( p => p.IsClosed && p.Layer != null && p.Layer.Name.ToUpperInvariant().Contains( "KHUNG" ) )
		.Select( KtKl.EntBox ).Where( b => b != null && BoxArea( b ) > 2e7 ).ToList();

	/// <summary>
	/// When frames are nested, the smallest frame that contains the point is returned.
	/// </summary>
	static double[] FrameOf( double x, double y, List<double[]> frames )
	{
		double[] best = null; foreach (var f in frames) if (PtInBox( x, y, f ) && (best == null || BoxArea( f ) < BoxArea( best ))) best = f; return best;
	}

	/// <summary>
	/// The box is stored relative to the text's insertion point, so BoxOf moves it along with the
	/// text. A trailing "PLAN" string marks links made to a plan rather than a frame.
	/// </summary>
	public static void Put( Entity e, double[] box, bool plan )
	{
		var p = Ins( e );
		Kx.Set( e, "VNM_BANVE", plan ? new object[] { box[0] - p.X, box[1] - p.Y, box[2] - p.X, box[3] - p.Y, "PLAN" }
			: new object[] { box[0] - p.X, box[1] - p.Y, box[2] - p.X, box[3] - p.Y } );
	}

	public static double[] BoxOf( Entity e )
	{
		var o = Kx.Values( e, "VNM_BANVE" ).Where( v => v is double ).Cast<double>().ToList();
		if ( o.Count != 4 ) return null;
		var p = Ins( e ); return new[] { p.X + o[0], p.Y + o[1], p.X + o[2], p.Y + o[3] };
	}

	public static bool PlanP( Entity e ) => Kx.Values( e, "VNM_BANVE" ).OfType<string>().Contains( "PLAN" );

	public static List<Link> List( CadDocument doc )
    {
        var r = new List<Link>();
        foreach (var e in Texts( doc ).Where( e => Kx.Has( e, "VNM_BANVE" ) ))
        {
            var b = BoxOf( e ); if ( b != null ) r.Insert(0, new Link { E = e, Name = PlainText( RawText( e ) ), Box = b, Ords = Orders( RawText( e ) ) } );
        }
        // Links whose left edges lie within 1000 of each other count as one column and are ordered
        // by top edge, highest first; otherwise they run from left to right.
        r.Sort( (x, y) => Math.Abs( x.Box[0] - y.Box[0] ) <= 1000 ? y.Box[3].CompareTo( x.Box[3] ) : x.Box[0].CompareTo( y.Box[0] ) );
        return r;
    }

    public static string Report(Link lk) => lk.Name + " → " + Desc( lk.Ords ) + " (vùng " + ((lk.Box[2] - lk.Box[0]) / 1000).ToString( "0.0", CI ) + " × "
        + ((lk.Box[3] - lk.Box[1]) / 1000).ToString( "0.0", CI ) + " m)";

	public static List<Entity> Titles( CadDocument doc ) => Texts( doc ).Where( e => W( " " + Norm( RawText( e ) ) + " ", "MAT BANG" ) ).ToList();

	static double[] TextCentre( Entity e ) { var b = TextBox( e ); return b != null ? new[] { (b[0] + b[2]) / 2, (b[1] + b[3]) / 2 } : new[] { Ins( e ).X, Ins( e ).Y }; }
	/// <summary>
	/// Distance from a point to a box. Distance above the box counts double, so a title 1000 above
	/// scores 2000 while one 1000 below scores 1000.
	/// </summary>
	static double PlanDist( double[] p, double[] b )
	{
		double dx = p[0] < b[0] ? b[0] - p[0] : (p[0] > b[2] ? p[0] - b[2] : 0), dy = p[1] < b[1] ? b[1] - p[1] : (p[1] > b[3] ? 2 * (p[1] - b[3]) : 0);
		return Math.Sqrt( dx * dx + dy * dy );
	}

	public static Tuple<double[], double> NearPlan( Entity e, List<double[]> plans )
	{
		var t = TextCentre( e ); double[] best = null; double bd = 0;
		foreach (var p in plans)
		{
			double d = PlanDist( t, p );
			// A plan qualifies within max(15000, half its longer side), and the nearest qualifying
			// plan wins.
			if ( d <= Math.Max( 15000, 0.5 * Math.Max( p[2] - p[0], p[3] - p[1] ) ) && (best == null || d < bd) ) { best = p; bd = d; }
		}
		return best != null ? Tuple.Create( best, bd ) : null;
	}

	/// <summary>
	/// A frame is ambiguous when more than one title is at least 70% as tall as the tallest: 500
	/// and 400 are ambiguous (400 ≥ 350), while 500 and 300 are not.
	/// </summary>
	static bool Multi( List<Entity> es ) { double h = es.Max( Height ); return es.Count( x => Height( x ) >= 0.7 * h ) > 1; }
	static Entity Tallest( List<Entity> es ) => es.OrderByDescending( Height ).First();

	/// <summary>
	/// Links "MAT BANG" titles to plan boxes from KtKl.Plans. Titles already linked to a frame, or
	/// with no categories, are skipped, as are plans whose centre lies inside a frame link.
	/// Candidates are grouped by plan, and the tallest title wins, then the nearest. Plan links no
	/// winner kept are removed. The returned count is of winners that had no VNM_BANVE before.
	/// </summary>
	static int PlanLink( CadEditor ed, KtKl.Ctx c )
	{
		var doc = ed.Doc; var plans = KtKl.Plans( c ).Select( p => p.Box ).ToList();
		int removed = 0;
		var links = List( doc ).Where( lk => !PlanP( lk.E ) ).ToList();
		var existing = new List<Entity>();
		var groups = new List<Tuple<double[], List<Tuple<Entity, double>>>>();
		foreach (var e in Titles( doc ))
		{
			if ( PlanP( e ) ) existing.Add( e );
			if ( Kx.Has( e, "VNM_BANVE" ) && !PlanP( e ) || Orders( RawText( e ) ).Count == 0 ) continue;
			var near = NearPlan( e, plans ); if ( near == null ) continue;
			double mx = (near.Item1[0] + near.Item1[2]) / 2, my = (near.Item1[1] + near.Item1[3]) / 2;
			if ( links.Any( lk => PtInBox( mx, my, lk.Box ) ) ) continue;
			// Grouping compares box arrays by reference, which works because every NearPlan result
			// comes from the same plans list.
			var g = groups.FirstOrDefault( x => x.Item1 == near.Item1 );
			if ( g == null ) groups.Insert( 0, Tuple.Create( near.Item1, new List<Tuple<Entity, double>> { Tuple.Create( e, near.Item2 ) } ) );
			else g.Item2.Insert( 0, Tuple.Create( e, near.Item2 ) );
		}
		foreach (var g in groups)
		{
			var winner = g.Item2.OrderByDescending( x => Math.Round( Height( x.Item1 ), 6 ) ).ThenBy( x => x.Item2 ).First().Item1;
			if ( !Kx.Has( winner, "VNM_BANVE" ) ) removed++;
			var bx = g.Item1; ed.EditProps( new[] { winner }, x => Put( x, bx, true ), "Liên kết tên bản vẽ" );
			existing.Remove( winner );
		}
		if ( existing.Count > 0 ) ed.EditProps( existing, x => { Kx.Remove( x, "VNM_BANVE" ); }, "Bỏ liên kết tên bản vẽ" );
		return removed;
	}

	static List<Tuple<double[], List<Entity>>> FrameGroups( CadDocument doc, List<double[]> frames )
	{
		var o = new List<Tuple<double[], List<Entity>>>();
		foreach (var t in Titles( doc ))
		{
			var p = Ins( t ); var fr = FrameOf( p.X, p.Y, frames ); if ( fr == null ) continue;
			var g = o.FirstOrDefault( x => x.Item1 == fr );
			if ( g == null ) o.Insert( 0, Tuple.Create( fr, new List<Entity> { t } ) ); else g.Item2.Insert( 0, t );
		}
		return o;
	}

	/// <summary>
	/// Relinks every frame: ambiguous frames lose their non-plan links; otherwise the tallest title
	/// is linked and any other title's link is removed. Plan links come after, and the total number
	/// of links is returned.
	/// </summary>
	public static int Auto( CadEditor ed, KtKl.Ctx c )
	{
		var doc = ed.Doc;
		foreach (var g in FrameGroups( doc, Frames( doc ) ))
		{
			if ( Multi( g.Item2 ) )
			{
				var old = g.Item2.Where( x => Kx.Has( x, "VNM_BANVE" ) && !PlanP( x ) ).ToList();
				if ( old.Count > 0 ) ed.EditProps( old, x => { Kx.Remove( x, "VNM_BANVE" ); }, "Bỏ liên kết tên bản vẽ" );
				continue;
			}
			var w = Tallest( g.Item2 );
			var oth = g.Item2.Where( x => x != w && Kx.Has( x, "VNM_BANVE" ) ).ToList();
			if ( oth.Count > 0 ) ed.EditProps( oth, x => Kx.Remove( x, "VNM_BANVE" ), "Bỏ liên kết tên bản vẽ" );
			var b = g.Item1;
			ed.EditProps( new[] { w }, x => Put( x, b, false ), "Liên kết tên bản vẽ" );
		}
		PlanLink( ed, c );
		return List( doc ).Count;
	}

	/// <summary>
	/// Fills in links without replacing any. An ambiguous frame only loses non-plan links whose box
	/// equals the frame within 1 unit, and a frame that already has a non-plan link is left alone.
	/// The count is of new frame links plus new plan links.
	/// </summary>
	public static int AutolinkNew( CadEditor ed, KtKl.Ctx c )
	{
		var doc = ed.Doc; int n = 0;
		foreach (var g in FrameGroups( doc, Frames( doc ) ))
		{
			if ( Multi( g.Item2 ) )
			{
				var stale = g.Item2.Where( x => !PlanP( x ) && BoxOf( x ) != null && Enumerable.Range( 0, 4 ).All( i => Math.Abs( BoxOf( x )[i] - g.Item1[i] ) <= 1 ) ).ToList();
				if ( stale.Count > 0 ) ed.EditProps( stale, x => Kx.Remove( x, "VNM_BANVE" ), "Bỏ liên kết tên bản vẽ" );
				continue;
			}
			if ( g.Item2.Any( x => Kx.Has( x, "VNM_BANVE" ) && !PlanP( x ) ) ) continue;
			var w = Tallest( g.Item2 );
			if ( !Kx.Has( w, "VNM_BANVE" ) ) n++;
			var b = g.Item1;
			ed.EditProps( new[] { w }, x => Put( x, b, false ), "Liên kết tên bản vẽ" );
		}
		return n + PlanLink( ed, c );
	}

	/// <summary>
	/// Counts walls on layer KT-TUONG whose bounding-box centre lies outside every link box.
	/// </summary>
	public static int Untitled( CadDocument doc, List<Link> links )
	{
		int n = 0;
		foreach (var e in doc.Entities.Where( e =>
			(e is LwPolyline || e is Region) && e.Layer != null && e.Layer.Name.ToUpperInvariant() == "KT-TUONG" && KtQty.WallP( e ) ))
		{
			var b = KtKl.EntBox( e ); if ( b == null ) continue;
			double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
			if ( !links.Any( lk => PtInBox( cx, cy, lk.Box ) ) ) n++;
		}
		return n;
	}

	public static double[] FrameAt( CadDocument doc, Entity e ) { var p = Ins( e ); return FrameOf( p.X, p.Y, Frames( doc ) ); }

	public sealed class Sec { public string Storey, Title, Unit; public double Order; public List<Line> Lines = new List<Line>(); }
	/// <summary>
	/// Half and Side are set only for wall pieces; room tags leave Half null.
	/// </summary>
	public sealed class Tag { public string Id; public double X, Y, A; public double? Half; public double Side; }
	public sealed class Data { public List<Sec> Secs = new List<Sec>(); public List<Tag> Tags = new List<Tag>(); public List<KeyValuePair<string, string>> Errs = new List<KeyValuePair<string, string>>(); }
	sealed class Piece { public string Storey, Title, Place; public double Cy, Cx, Dai, Rong, Cao; public KtQty.Rect Rect; }
	
	/// <summary>
	/// Vol, KltVol and Col are in m³, and Doors counts openings keyed by code, width and height in
	/// metres.
	/// </summary>
	sealed class AccW { public double Vol, KltVol, Col; public double Rong; public List<KeyValuePair<object[], int>> Doors = new List<KeyValuePair<object[], int>>(); }
	/// <summary>
	/// Kind is "T" for a storey banner, "H" for a section header and "L" for a detail line.
	/// </summary>
	public sealed class Row { public string Kind, Stt, Name, Unit; public double? D, R, C, K, Kl; public int N; }
	public sealed class Link { public Entity E; public string Name; public double[] Box; public List<int> Ords; }
}
