using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio;

public sealed class Model3D
{
	public sealed class Item
	{
		public ISurface? Surf;
		public bool Face;
		/// <summary>Triangles (9n floats) for faces; line segments (6n floats) otherwise.</summary>
		public float[] P = null!;
		/// <summary>Triangle outlines, for wireframe (null for line items).</summary>
		public List<float[]>? Edges;
		public float[]? Grid;
		public int Gu;
		public int Gv;
		public SKColor C;
		public object? Owner;
		/// <summary>True when this line item is an edge wire of a solid body.</summary>
		public bool SolidEdge;
		/// <summary>Parameter curves of a solid body's surfaces.</summary>
		public bool Iso;
		internal float Depth;
		/// <summary>True once the face's triangles have been turned outward.</summary>
		public bool Outward;
		public bool Glass;
		public string? Cat;
		public string? Sub;
		public DMat? Mat;
		public KtLights.Lamp? Lamp;
		public int Level = -1;
	}
	/// <summary>
	/// Items stores line strips as consecutive XYZ triples, and face items as 9 floats per
	/// triangle.
	/// </summary>
	public readonly List<Item> Items = [];
	/// <summary>The objects behind Items.</summary>
	public readonly HashSet<object> Owners = new(ReferenceEqualityComparer.Instance);
	/// <summary>Geometry that could only be approximated.</summary>
	public int Approx;
	public int Solids;
	public int Faces3D;
	public int Meshes;
	public double X0 = double.MaxValue, Y0 = double.MaxValue, Z0 = double.MaxValue;
	public double X1 = double.MinValue, Y1 = double.MinValue, Z1 = double.MinValue;

	private ACadSharp.CadDocument? doc;
	private object? owner;
	public bool Empty => Items.Count == 0;

	private static XYZ Cross(XYZ a, XYZ b) => new(
		a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
	private static XYZ Unit(XYZ a)
	{
		double n = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
		return n < 1e-300 ? new XYZ(0, 0, 1) : new XYZ(a.X / n, a.Y / n, a.Z / n);
	}
	/// <summary>+Z only; -Z and an undefined normal count as tilted.</summary>
	private static bool IsZ(XYZ n) => Math.Abs(n.X) < 1e-9 && Math.Abs(n.Y) < 1e-9 && n.Z > 0;

	/// <summary>The whole model space, dispatched by what each entity IS.</summary>
	public static Model3D Build(CadDocument doc, BlockRecord? space = null,
		Func<Entity, bool>? skip = null)
	{
		// Each call builds a fresh model; the bounds start inverted, so the first point added sets
		// them.
		var m = new Model3D { doc = doc };
		if (doc == null) return m;
		space ??= doc.ModelSpace!;
		foreach (var e in space.Entities)
		{
			if (e == null || e.IsInvisible || !m.Is3D(e)) continue;
			if (skip != null && skip(e)) continue;
			m.owner = e;
			int n0 = m.Items.Count;
			try { m.Ent(e, Matrix3D.Identity, SKColors.White, null); }
			catch { m.Approx++; }
			// Only entities that produced at least one item are recorded as owners.
			if (m.Items.Count > n0) m.Owners.Add(e);
		}
		return m;
	}

	/// <summary>Is this entity 3D: thick, off elevation 0, or tilted out of the XY plane?</summary>
	private bool Is3D(Entity e, int depth = 0)
	{
		switch (e)
		{
			case Face3D: case PolyfaceMesh: case PolygonMesh: case Polyline3D: case Mesh:
				return true; // meshes and faces are 3D by definition
			case ModelerGeometry: return e is not Region; // a REGION is a 2D area
			case Line l: return l.Thickness != 0 || l.StartPoint.Z != 0 || l.EndPoint.Z != 0;
			case Arc a: return a.Thickness != 0 || a.Center.Z != 0 || !IsZ(a.Normal);
			case Circle c: return c.Thickness != 0 || c.Center.Z != 0 || !IsZ(c.Normal);
			case Ellipse el: return el.Center.Z != 0 || !IsZ(el.Normal) || el.MajorAxisEndPoint.Z != 0;
			case LwPolyline pl: return pl.Thickness != 0 || pl.Elevation != 0 || !IsZ(pl.Normal);
			case Polyline2D pl2: return pl2.Thickness != 0 || pl2.Elevation != 0 || !IsZ(pl2.Normal);
			case Solid so: return so.Thickness != 0 || so.FirstCorner.Z != 0 || !IsZ(so.Normal);
			case Spline s:
				return s.ControlPoints.Any(q => q.Z != 0) || s.FitPoints.Any(q => q.Z != 0);
			case Insert ins:
				if (ins.InsertPoint.Z != 0 || !IsZ(ins.Normal))
					return ins.Block != null && ins.Block.Entities.Count > 0; // off-plane
				if (ins.Block != null && depth < 16) return Block3D(ins.Block, depth);
				// An insert nested deeper than 16 levels is also treated as flat.
				return false; // flat: the flat path already draws it
			default: return false; // text, hatch, dims... the flat path's business
		}
	}

	private readonly Dictionary<BlockRecord, bool> blk3D = new(ReferenceEqualityComparer.Instance);

	/// <summary>Does this block contain anything 3D? (memoised; a block holding
	/// itself stops the recursion)</summary>
	private bool Block3D(BlockRecord b, int depth)
	{
		if (blk3D.TryGetValue(b, out bool r)) return r;
		// A block is stored as false before its entities are scanned, so a block that inserts
		// itself ends the recursion instead of looping.
		blk3D[b] = false; // cycle guard
		r = b.Entities.Any(e => e != null && Is3D(e, depth + 1));
		blk3D[b] = r;
		return r;
	}

	// the render's colour resolution: BYBLOCK resolves against the INSERT, and a
	// TRUECOLOR value (group 420) outranks the indexed colour
	private static SKColor Rgb(Color c, SKColor byBlock, Layer? layer, Layer? parentLayer)
	{
		if (c.IsByBlock) return byBlock;
		if (c.IsByLayer)
		{
			// An object on layer 0 resolves through the INSERT's layer.
			var l = layer is { Name: "0" } && parentLayer != null ? parentLayer : layer;
			if (l == null) return SKColors.White;
			c = l.Color;
		}
		if (c.IsTrueColor) return new SKColor(c.R, c.G, c.B);
		short i = c.Index;
		// Index 7 and any value outside 1..255 map to white, which also covers a BYLAYER colour
		// that resolves to an index of 0.
		if (i == 7 || i <= 0 || i > 255) return SKColors.White;
		var rgb = Color.GetIndexRGB((byte)i);
		return rgb.Length >= 3 ? new SKColor(rgb[0], rgb[1], rgb[2]) : SKColors.White;
	}

	private static bool Hidden(Layer? l) => l != null && (!l.IsOn || (l.Flags & LayerFlags.Frozen) != 0);

	private struct Matrix3D
	{
		// row-major p' = m·p
		public double M11, M12, M13, M21, M22, M23, M31, M32, M33, OffsetX, OffsetY, OffsetZ;
		public static Matrix3D Identity => new() { M11 = 1, M22 = 1, M33 = 1 };
		public XYZ TransformPoint(XYZ p) => new(M11 * p.X + M12 * p.Y + M13 * p.Z + OffsetX, M21 * p.X + M22 * p.Y + M23 * p.Z + OffsetY, M31 * p.X + M32 * p.Y + M33 * p.Z + OffsetZ);
		public XYZ Dir(XYZ p) => new(M11 * p.X + M12 * p.Y + M13 * p.Z, M21 * p.X + M22 * p.Y + M23 * p.Z, M31 * p.X + M32 * p.Y + M33 * p.Z);
		/// <summary>this∘o — apply `o` first, then `this`.</summary>
		public Matrix3D Multiply(Matrix3D o) => new()
		{
			M11 = M11 * o.M11 + M12 * o.M21 + M13 * o.M31, M12 = M11 * o.M12 + M12 * o.M22 + M13 * o.M32, M13 = M11 * o.M13 + M12 * o.M23 + M13 * o.M33, OffsetX = M11 * o.OffsetX + M12 * o.OffsetY + M13 * o.OffsetZ + OffsetX,
			M21 = M21 * o.M11 + M22 * o.M21 + M23 * o.M31, M22 = M21 * o.M12 + M22 * o.M22 + M23 * o.M32, M23 = M21 * o.M13 + M22 * o.M23 + M23 * o.M33, OffsetY = M21 * o.OffsetX + M22 * o.OffsetY + M23 * o.OffsetZ + OffsetY,
			M31 = M31 * o.M11 + M32 * o.M21 + M33 * o.M31, M32 = M31 * o.M12 + M32 * o.M22 + M33 * o.M32, M33 = M31 * o.M13 + M32 * o.M23 + M33 * o.M33, OffsetZ = M31 * o.OffsetX + M32 * o.OffsetY + M33 * o.OffsetZ + OffsetZ
		};
		public static Matrix3D Move(XYZ t) => new() { M11 = 1, M22 = 1, M33 = 1, OffsetX = t.X, OffsetY = t.Y, OffsetZ = t.Z };
		public static Matrix3D Scale(double sx, double sy, double sz) => new() { M11 = sx, M22 = sy, M33 = sz };
		public static Matrix3D RotZ(double r) { double cc = Math.Cos(r), s = Math.Sin(r); return new() { M11 = cc, M12 = -s, M21 = s, M22 = cc, M33 = 1 }; }
		/// <summary>OCS→WCS for an extrusion vector (DXF 210/230), by the arbitrary-axis algorithm.</summary>
		public static Matrix3D FromNormal(XYZ n)
		{
			double len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
			// A zero-length normal gives the identity matrix, so the entity is drawn as if it lay
			// in the XY plane.
			if (len < 1e-12) return Identity;                            // 0,0,0 = undefined
			var zo = new XYZ(n.X / len, n.Y / len, n.Z / len);
			// Arbitrary-axis rule: when the normal lies within 1/64 of world Z, the OCS X axis is
			// built from world Y, otherwise from world Z, which keeps the cross product well away
			// from zero length.
			var axis = Math.Abs(zo.X) < 1 / 64.0 && Math.Abs(zo.Y) < 1 / 64.0
				? Cross(new XYZ(0, 1, 0), zo) : Cross(new XYZ(0, 0, 1), zo);
			axis = Unit(axis);
			var other = Unit(Cross(zo, axis));
			return new() { M11 = axis.X, M12 = other.X, M13 = zo.X, M21 = axis.Y, M22 = other.Y, M23 = zo.Y, M31 = axis.Z, M32 = other.Z, M33 = zo.Z };
		}
		/// <summary>
		/// The sum of all entries is NaN or infinite whenever any single entry is, so one check
		/// covers all twelve values.
		/// </summary>
		public bool Finite => !double.IsNaN(M11 + M12 + M13 + M21 + M22 + M23 + M31 + M32 + M33 + OffsetX + OffsetY + OffsetZ)
			&& !double.IsInfinity(M11 + M12 + M13 + M21 + M22 + M23 + M31 + M32 + M33 + OffsetX + OffsetY + OffsetZ);
	}

	private void Ent(Entity e, Matrix3D m, SKColor byBlock, Layer? parentLayer, int depth = 0)
	{
		// Depth stops at 16, so a block that inserts itself ends here rather than recursing
		// without limit.
		if (e == null || e.IsInvisible || !m.Finite || depth > 16) return;
		// an object on layer 0 inside a block belongs to the INSERTING layer:
		// its colour and flags come from there, and a frozen insert hides it
		var l = e.Layer;
		var ly = l is { Name: "0" } && parentLayer != null ? parentLayer : l;
		// The check uses the resolved layer, so an entity on layer 0 inside a block on a frozen
		// layer is hidden as well.
		if (Hidden(ly)) return; // off or frozen — display state, not a change
		var col = Rgb(e.Color, byBlock, l, parentLayer);
		switch (e)
		{
			case Line ln:
			{
				var a = m.TransformPoint(ln.StartPoint); var b = m.TransformPoint(ln.EndPoint);
				if (ln.Thickness != 0)
				{ // a thick line extrudes along its normal into a quad
					var off = m.Dir(Mul(Unit(ln.Normal), ln.Thickness));
					var c = Add(a, off); var d = Add(b, off);
					Quad(a, b, d, c, col, true);
				}
				else Line(col, a, b);
				break;
			}
			case Arc ar:
			{
				var pts_ = ArcPts(ar.Center, ar.Radius, ar.StartAngle, ar.EndAngle);
				Curve(pts_, ar.Normal, ar.Thickness, false, m, col);
				break;
			}
			case Circle c:
			{
				var pts_ = ArcPts(c.Center, c.Radius, 0, 2 * Math.PI);
				Curve(pts_, c.Normal, c.Thickness, true, m, col);
				if (c.Thickness != 0)
				{
					// a thick circle is closed by a bottom and a top disc without outlines
					var om = m.Multiply(Matrix3D.FromNormal(c.Normal)); // OCS→WCS for the depth ring
					var dv = om.Dir(new XYZ(0, 0, c.Thickness));
					var bot = pts_.Take(pts_.Count - 1).Select(om.TransformPoint).ToList();
					var top = bot.Select(p => Add(p, dv)).ToList();
					FacePoly(bot, bot.Select(_ => false).ToList(), col);
					FacePoly(top, top.Select(_ => false).ToList(), col);
				}
				break;
			}
			case Ellipse el:
			{ // arbitrary-axis shapes, in WCS
				var c = el.Center; var ma = el.MajorAxisEndPoint;
				// The minor axis is normal × major, scaled by RadiusRatio, so it keeps the major
				// axis's length times the ratio.
				var mi = Mul(Cross(Unit(el.Normal), ma), el.RadiusRatio);
				double t0 = el.StartParameter, t1 = el.EndParameter;
				// An end parameter at or below the start wraps by one full turn; equal parameters
				// therefore give a whole ellipse.
				if (t1 <= t0) t1 += 2 * Math.PI;
				// Same density as ArcPts, with at least 8 segments; for example a half turn gives
				// ceil(π / (2π/72)) = 36 segments.
				int k = Math.Max(8, (int)Math.Ceiling((t1 - t0) / (2 * Math.PI / 72)));
				var pts = new List<XYZ>();
				for (int i = 0; i <= k; i++)
				{
					double t = t0 + (t1 - t0) * i / k;
					pts.Add(m.TransformPoint(Add(c, Add(Mul(ma, Math.Cos(t)), Mul(mi, Math.Sin(t))))));
				}
				Poly(col, pts, false);
				break;
			}
			case LwPolyline pl:
			{
				var pts = new List<XYZ>();
				var vs = pl.Vertices;
				int n = vs.Count;
				if (n < 2) break;
				for (int i = 0; i < n; i++)
				{
					// An open polyline's last vertex has no following segment, so its bulge is
					// ignored and only the point is added.
					if (i == n - 1 && !pl.IsClosed) { pts.Add(new XYZ(vs[i].Location.X, vs[i].Location.Y, pl.Elevation)); break; }
					var a = vs[i]; var b = vs[(i + 1) % n];
					Bulge(pts, a.Location.X, a.Location.Y, b.Location.X, b.Location.Y, a.Bulge, pl.Elevation, i == 0);
				}
				Curve(pts, pl.Normal, pl.Thickness, pl.IsClosed, m, col, true);
				break;
			}
			case Polyline2D p2:
			{
				var vs = p2.Vertices.ToList();
				int n = vs.Count;
				if (n < 2) break;
				bool closed = (p2.Flags & PolylineFlags.ClosedPolylineOrPolygonMeshInM) != 0;
				var pts = new List<XYZ>();
				for (int i = 0; i < n; i++)
				{
					if (i == n - 1 && !closed) { pts.Add(new XYZ(vs[i].Location.X, vs[i].Location.Y, p2.Elevation)); break; }
					var a = vs[i]; var b = vs[(i + 1) % n];
					Bulge(pts, a.Location.X, a.Location.Y, b.Location.X, b.Location.Y, a.Bulge, p2.Elevation, i == 0);
				}
				Curve(pts, p2.Normal, p2.Thickness, closed, m, col, true);
				break;
			}
			case Polyline3D p3:
			{
				var pts = p3.Vertices.Select(v => m.TransformPoint(v.Location)).ToList();
				if ((p3.Flags & PolylineFlags.ClosedPolylineOrPolygonMeshInM) != 0 && pts.Count > 2) pts.Add(pts[0]);
				Poly(col, pts, false);
				break;
			}
			case PolyfaceMesh pm:
			{
				// vertices plus faces that index them; a negative index hides that edge
				var pv = pm.Vertices.Select(v => m.TransformPoint(v.Location)).ToList();
				Meshes++;
				foreach (var face in pm.Faces)
				{
					var idx = new[] { face.Index1, face.Index2, face.Index3, face.Index4 };
					var fp = new List<XYZ>(); var vis = new List<bool>();
					foreach (short v in idx)
					{
						// A zero index marks an unused corner, so a triangle is stored in a
						// four-index face.
						if (v == 0) continue;
						// The indices count from one and a negative index marks a hidden edge, so
						// the absolute value minus one gives the list position.
						int k = Math.Abs(v) - 1;
						if (k < 0 || k >= pv.Count) continue;
						fp.Add(pv[k]); vis.Add(v > 0);
					}
					if (fp.Count >= 3) FacePoly(fp, vis, col);
				}
				break;
			}
			case PolygonMesh pmh:
			{ // an m×n grid of vertices, drawn as quads
				var pv = pmh.Vertices.Select(v => m.TransformPoint(v.Location)).ToList();
				Meshes++;
				int M_ = pmh.MVertexCount, N = pmh.NVertexCount;
				// The M·N grid is read row-major with stride N; a vertex list shorter than M·N
				// would index out of range, so such a mesh is skipped.
				if (M_ * N > pv.Count || M_ < 2 || N < 2) break; // the count says the array holds M·N; a lying header is bad data
				bool mC = (pmh.Flags & PolylineFlags.ClosedPolylineOrPolygonMeshInM) != 0; // 1
				bool nC = (pmh.Flags & PolylineFlags.ClosedPolygonMeshInN) != 0;          // 32
				// A direction closed in M or N adds a wrap-around row or column of quads that
				// joins back to index 0 through the modulo.
				int rows = mC ? M_ : M_ - 1, cols = nC ? N : N - 1;
				for (int i = 0; i < rows; i++)
					for (int j = 0; j < cols; j++)
						Quad(pv[i * N + j], pv[i * N + (j + 1) % N],
							 pv[((i + 1) % M_) * N + (j + 1) % N], pv[((i + 1) % M_) * N + j], col, true);
				break;
			}
			case Mesh msh:
			{
				var pv = msh.Vertices.Select(m.TransformPoint).ToList();
				Meshes++;
				foreach (var face in msh.Faces)
				{
					var fp = face.Where(k => k >= 0 && k < pv.Count).Select(k => pv[k]).ToList();
					if (fp.Count >= 3) FacePoly(fp, null, col);
				}
				break;
			}
			case Face3D f:
			{
				Faces3D++;
				var fp = new List<XYZ> { m.TransformPoint(f.FirstCorner), m.TransformPoint(f.SecondCorner), m.TransformPoint(f.ThirdCorner) };
				if (!Same(f.FourthCorner, f.ThirdCorner)) fp.Add(m.TransformPoint(f.FourthCorner));
				int fl = (int)f.Flags;
				// Face3D flag bits 1, 2, 4 and 8 hide edges one to four, and each edge runs from
				// its corner to the next.
				var vis = new List<bool> { (fl & 1) == 0, (fl & 2) == 0, (fl & 4) == 0, (fl & 8) == 0 };
				FacePoly(fp, vis.Take(fp.Count).ToList(), col);
				break;
			}
			case Solid s:
			{ // filled 2D area, third and fourth corners swapped: plus its thickness = a PRISM
				var om = m.Multiply(Matrix3D.FromNormal(s.Normal)); // OCS→WCS face + depth
				var corners = new List<XYZ> { s.FirstCorner, s.SecondCorner, s.FourthCorner, s.ThirdCorner };
				// The third and fourth corners are stored in swapped order, and matching corners
				// mean a triangle, so the copy at index 2 is removed.
				if (Same(s.ThirdCorner, s.FourthCorner)) corners.RemoveAt(2);
				// Every corner takes the first corner's Z as the elevation before the OCS-to-WCS
				// step.
				var pts = corners.Select(p => om.TransformPoint(new XYZ(p.X, p.Y, s.FirstCorner.Z))).ToList(); // OCS→WCS
				FacePoly(pts, null, col);
				if (s.Thickness == 0) break;
				var dv = om.Dir(new XYZ(0, 0, s.Thickness));
				var top = pts.Select(p => Add(p, dv)).ToList();
				FacePoly(top, null, col);
				for (int i = 0; i < pts.Count; i++)
					Quad(pts[i], pts[(i + 1) % pts.Count], top[(i + 1) % pts.Count], top[i], col, true);
				break;
			}
			case ModelerGeometry mg:
				if (mg.AcisData == null || mg.AcisData.Length == 0) break; // no body data
				AcisItems(Acis3D.From(mg.AcisData, mg.IsBinaryAcisData), m, col);
				break;
			case Spline sp:
			{
				// Only control points or fit points are joined by straight lines, with no spline
				// evaluation, so each spline is counted as approximated.
				var pts = (sp.FitPoints.Count >= 2 && sp.ControlPoints.Count == 0 ? sp.FitPoints : sp.ControlPoints).Select(m.TransformPoint).ToList();
				Poly(col, pts, false); Approx++;
				break;
			}
			case Insert ins:
			{
				if (ins.Block == null) break;
				var p = ins.InsertPoint;
				var bp = ins.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
				var im = Matrix3D.FromNormal(ins.Normal);
				// ColumnCount and RowCount of zero are treated as one, so a plain insert still
				// draws one copy.
				int cols = Math.Max(1, (int)ins.ColumnCount), rows = Math.Max(1, (int)ins.RowCount);
				// Nested BYBLOCK entities inherit this insert's resolved colour, not the outer
				// byBlock value.
				var blkCol = col; // nested BYBLOCK resolves against THIS insert colour
				for (int ri = 0; ri < rows; ri++)
				{
					for (int ci = 0; ci < cols; ci++)
					{
						// the row/column grid steps along the insert's own rotated axes
						var off = Matrix3D.RotZ(ins.Rotation).TransformPoint(new XYZ(ci * ins.ColumnSpacing, ri * ins.RowSpacing, 0));
						// Applied right to left, a block point is shifted by minus the base point,
						// then scaled, rotated, moved to the insert point plus the grid offset,
						// turned into the insert's OCS and finally put through the parent matrix.
						var mm = m.Multiply(im)
							.Multiply(Matrix3D.Move(Add(p, off)))
							.Multiply(Matrix3D.RotZ(ins.Rotation))
							.Multiply(Matrix3D.Scale(ins.XScale, ins.YScale, ins.ZScale))
							.Multiply(Matrix3D.Move(new XYZ(-bp.X, -bp.Y, -bp.Z)));
						foreach (var x in ins.Block.Entities)
							Ent(x, mm, blkCol, ly, depth + 1);
					}
				}
				break;
			}
			case Dimension dim:
			{ // the dimension's own block graphics
				if (dim.Block == null) break;
				foreach (var x in dim.Block.Entities)
					Ent(x, m, col, ly, depth + 1);
				break;
			}
		}
	}

	/// <summary>Render one parsed ACIS body into world space: its faces, its edge
	/// wires and its surfaces' parameter curves.</summary>
	private void AcisItems(Acis3D a, Matrix3D m, SKColor col)
	{
		Solids++;
		Approx += a.Approx;
		int i0 = Items.Count;
		foreach (var face in a.Faces)
		{
			var it = new Item
			{
				Face = true,
				P = Tf(face.Tri, m),
				Edges = face.Loops.Select(l => Tf(l, m)).ToList(),
				C = col,
				Owner = owner
			};
			if (face.Grid != null) { it.Grid = Tf(face.Grid, m); it.Gu = face.Gu; it.Gv = face.Gv; }
			// A face whose triangles form less than one triangle falls back to plain line items,
			// one per outline loop.
			if (it.P.Length >= 9) Add(it);
			else foreach (var loop in it.Edges) Add(new Item { P = loop, C = col, Owner = owner });
		}
		// Only the items this body added (from i0 on) are oriented, so faces of other bodies never
		// count as ray hits.
		Orient(Items, i0, Items.Count);
		foreach (var loop in a.Wire)
			Add(new Item { P = Tf(loop, m), C = col, Owner = owner, SolidEdge = true });
		foreach (var line in a.Iso)
			Add(new Item { P = Tf(line, m), C = col, Owner = owner, Iso = true });
	}

	/// <summary>Turns each face's triangles to one winding and then outward: triangles lying
	/// against the face's largest triangle flip to its side, and a ray from that triangle
	/// along its normal that crosses the other faces an odd number of times means the
	/// whole face points inward.</summary>
	private static void Orient(List<Item> items, int i0, int i1)
	{
		var faces = new List<Item>();
		for (int i = i0; i < i1; i++)
			if (items[i].Face && items[i].P != null && items[i].P.Length >= 9)
				faces.Add(items[i]);
		// A single face has nothing to cast a ray against, so it keeps its winding and stays
		// unmarked.
		if (faces.Count < 2) return;
		int totalTri = 0;
		foreach (var f in faces) totalTri += f.P.Length / 9;
		const int maxFaceTriangles = 60000;
		// Above 60000 triangles the ray test is skipped, since its cost grows with faces times
		// triangles; those faces keep their winding and Outward stays false.
		if (totalTri > maxFaceTriangles) return;
		double radius = 0;
		foreach (var f in faces) foreach (float c in f.P) radius = Math.Max(radius, Math.Abs(c));

		foreach (var face in faces)
		{
			var p = face.P;
			int best = -1;
			double bestLen = 0, nx = 0, ny = 0, nz = 0;
			for (int t = 0; t + 8 < p.Length; t += 9)
			{
				double len = TriNormal(p, t, out double cx, out double cy, out double cz);
				if (len > bestLen) { bestLen = len; best = t; nx = cx / len; ny = cy / len; nz = cz / len; }
			}
			if (best < 0) continue;
			// triangles on the largest one's plane turn to its side; the first bend stops this
			bool flat = true;
			for (int t = 0; t + 8 < p.Length && flat; t += 9)
			{
				double len = TriNormal(p, t, out double cx, out double cy, out double cz);
				if (len < 1e-12) continue;
				double cos = (cx * nx + cy * ny + cz * nz) / len;
				// Any triangle more than about 2.6 degrees off the largest one's normal (cos below
				// 0.999) stops the pass, so later triangles of a curved face keep their own
				// winding.
				if (Math.Abs(cos) < 0.999) flat = false;
				else if (cos < 0) Swap(p, t);
			}
			double ox = (p[best] + p[best + 3] + p[best + 6]) / 3f;
			double oy = (p[best + 1] + p[best + 4] + p[best + 7]) / 3f;
			double oz = (p[best + 2] + p[best + 5] + p[best + 8]) / 3f;
			// a slightly skewed ray, so it does not run exactly along edges
			double dx = nx + 0.00013, dy = ny + 0.00027, dz = nz + 9e-05;
			double dl = Math.Sqrt(dx * dx + dy * dy + dz * dz);
			dx /= dl; dy /= dl; dz /= dl;
			double eps = Math.Max(1e-6, radius * 1e-9);
			// The origin is nudged eps off the face, and hits nearer than eps are ignored, so the
			// ray does not hit the triangle it starts from or its neighbours on the same plane.
			ox += nx * eps; oy += ny * eps; oz += nz * eps;
			int hits = 0;
			foreach (var other in faces)
			{
				var q = other.P;
				for (int t = 0; t + 8 < q.Length; t += 9)
					if ((other != face || t != best) && RayTri(ox, oy, oz, dx, dy, dz, q, t, eps)) hits++;
			}
			// An odd number of crossings means the ray started inside the closed body, so every
			// triangle of the face is reversed.
			if (hits % 2 == 1)
				for (int t = 0; t + 8 < p.Length; t += 9) Swap(p, t);
			face.Outward = true;
		}
	}

	/// <summary>The unnormalised normal of triangle t; returns its length.</summary>
	private static double TriNormal(float[] p, int t, out double x, out double y, out double z)
	{
		double ax = p[t + 3] - p[t], ay = p[t + 4] - p[t + 1], az = p[t + 5] - p[t + 2];
		double bx = p[t + 6] - p[t], by = p[t + 7] - p[t + 1], bz = p[t + 8] - p[t + 2];
		x = ay * bz - az * by; y = az * bx - ax * bz; z = ax * by - ay * bx;
		return Math.Sqrt(x * x + y * y + z * z);
	}

	/// <summary>Reverses triangle t by swapping its second and third corners.</summary>
	private static void Swap(float[] p, int t)
	{
		for (int k = 0; k < 3; k++)
			(p[t + 3 + k], p[t + 6 + k]) = (p[t + 6 + k], p[t + 3 + k]);
	}

	/// <summary>Möller–Trumbore: does the ray hit triangle t of q farther away than eps?</summary>
	private static bool RayTri(double ox, double oy, double oz, double dx, double dy, double dz, float[] q, int t, double eps)
	{
		double e1x = q[t + 3] - q[t], e1y = q[t + 4] - q[t + 1], e1z = q[t + 5] - q[t + 2];
		double e2x = q[t + 6] - q[t], e2y = q[t + 7] - q[t + 1], e2z = q[t + 8] - q[t + 2];
		double px = dy * e2z - dz * e2y, py = dz * e2x - dx * e2z, pz = dx * e2y - dy * e2x;
		double det = e1x * px + e1y * py + e1z * pz;
		if (Math.Abs(det) < 1e-18) return false;
		double inv = 1 / det;
		double sx = ox - q[t], sy = oy - q[t + 1], sz = oz - q[t + 2];
		double u = (sx * px + sy * py + sz * pz) * inv;
		if (u < 0 || u > 1) return false;
		double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
		double v = (dx * qx + dy * qy + dz * qz) * inv;
		if (v < 0 || u + v > 1) return false;
		return (e2x * qx + e2y * qy + e2z * qz) * inv > eps;
	}

	public int AddAcis(byte[] data, bool binary, SKColor col, object? owner, int level = -1)
	{
		if (data == null || data.Length == 0) return 0;
		int at = Items.Count;
		var o0 = this.owner; this.owner = owner;
		try { AcisItems(Acis3D.From(data, binary), Matrix3D.Identity, col); }
		catch { Approx++; }
		finally { this.owner = o0; }
		// Level is set on every item this call added, including those from a partly finished body
		// before an exception.
		for (int i = at; i < Items.Count; i++) Items[i].Level = level;
		if (owner != null && Items.Count > at) Owners.Add(owner);
		return Items.Count - at;
	}

	/// <summary>Append already-built items (a child document's Model3D) in one colour.</summary>
	public void AddItems(List<Item> src, object owner, int level, SKColor col)
	{
		int at = Items.Count;
		foreach (var it in src)
			Add(new Item { Face = it.Face, P = it.P, Edges = it.Edges, Grid = it.Grid, Gu = it.Gu, Gv = it.Gv,
				C = col, Owner = owner, SolidEdge = it.SolidEdge, Iso = it.Iso, Level = level,
				Outward = it.Outward, Glass = it.Glass });
		Solids++;
		if (owner != null && Items.Count > at) Owners.Add(owner);
	}

	/// <summary>Append already-built items keeping their own colours and surfaces.</summary>
	public void AddItems(List<Item> src, object owner, int level)
	{
		int at = Items.Count;
		foreach (var it in src)
			Add(new Item { Face = it.Face, P = it.P, Edges = it.Edges, Grid = it.Grid, Gu = it.Gu, Gv = it.Gv,
				C = it.C, Owner = owner, SolidEdge = it.SolidEdge, Iso = it.Iso, Level = level,
				Outward = it.Outward, Glass = it.Glass, Surf = it.Surf });
		if (owner != null && Items.Count > at) Owners.Add(owner);
	}

	/// <summary>Append another Model3D (one child document's geometry).</summary>
	public void Merge(Model3D o)
	{
		if (o == null) return;
		// Items are shared with the source model rather than copied, so later changes to a face's
		// triangles show in both models.
		foreach (var it in o.Items) Add(it);
		foreach (var ow in o.Owners) Owners.Add(ow);
		Approx += o.Approx;
		Solids += o.Solids;
		Faces3D += o.Faces3D;
		Meshes += o.Meshes;
	}

	/// <summary>A COPY holding the items that pass <paramref name="keep"/> (null = all); when
	/// <paramref name="box"/> is given, items wholly inside pass whole and items straddling
	/// its edge are CLIPPED to it. <see cref="Items"/> stays the raw source.</summary>
	public Model3D Cut(Func<Item, bool>? keep, double[]? box)
	{
		var o = new Model3D { doc = doc, Approx = Approx, Solids = Solids,
			Faces3D = Faces3D, Meshes = Meshes };
		foreach (var it in Items)
		{
			if (keep != null && !keep(it)) continue;
			// The null comparison means an item with no Edges counts as inside whenever its points
			// are.
			if (box == null || InBox(it.P, box) && it.Edges?.All(e => InBox(e, box)) != false)
			{
				o.Add(it);
				continue;
			}
			foreach (var c in ClipItem(it, box)) o.Add(c);
		}
		// a CLIPPED item still belongs to its entity
		foreach (var it in o.Items) if (it.Owner != null) o.Owners.Add(it.Owner);
		return o;
	}

	private static bool InBox(float[] p, double[] b)
	{
		for (int i = 0; i + 2 < p.Length; i += 3)
			if (p[i] < b[0] || p[i] > b[3] || p[i + 1] < b[1] || p[i + 1] > b[4] || p[i + 2] < b[2] || p[i + 2] > b[5]) return false;
		return true;
	}

	/// <summary>Sutherland–Hodgman, both planes per axis, for each triangle; lines and
	/// outlines clip per segment.</summary>
	private static List<Item> ClipItem(Item it, double[] b)
	{
		var outs = new List<Item>();
		if (it.Face)
		{
			var tri = new List<float>();
			var p = it.P;
			var poly = new List<double[]>(9);
			for (int t = 0; t + 8 < p.Length; t += 9)
			{
				poly.Clear();
				for (int i = 0; i < 3; i++) poly.Add(new double[] { p[t + 3 * i], p[t + 3 * i + 1], p[t + 3 * i + 2] });
				for (int ax = 0; ax < 3 && poly.Count >= 3; ax++)
				{
					poly = ClipPlane(poly, ax, b[ax], true);
					// Each axis is cut against its low plane, then its high plane; b holds min X,
					// Y, Z at 0 to 2 and max X, Y, Z at 3 to 5.
					if (poly.Count >= 3) poly = ClipPlane(poly, ax, b[ax + 3], false);
				}
				// The clipped polygon stays convex, so a fan from its first corner triangulates
				// it; a triangle cut by one plane becomes a quad, which gives two triangles.
				for (int i = 1; i + 1 < poly.Count; i++)
					foreach (var q in new[] { poly[0], poly[i], poly[i + 1] })
					{
						tri.Add((float)q[0]); tri.Add((float)q[1]); tri.Add((float)q[2]);
					}
			}
			// A face clipped away entirely gives nothing, and its outlines are dropped with it.
			if (tri.Count < 9) { return outs; }
			var item = new Item { Face = true, P = tri.ToArray(), C = it.C, Owner = it.Owner,
				SolidEdge = it.SolidEdge, Iso = it.Iso, Level = it.Level, Outward = it.Outward, Glass = it.Glass, Surf = it.Surf,
				Cat = it.Cat, Sub = it.Sub, Mat = it.Mat, Lamp = it.Lamp };
			if (it.Edges != null) { item.Edges = [.. it.Edges.SelectMany(e => ClipStrip(e, b))]; }
			outs.Add(item);
			return outs;
		}
		foreach (var strip in ClipStrip(it.P, b))
			outs.Add(new Item { Face = false, P = strip, C = it.C, Owner = it.Owner, SolidEdge = it.SolidEdge, Iso = it.Iso, Level = it.Level });
		return outs;
	}

	private static List<double[]> ClipPlane(List<double[]> poly, int ax, double v, bool low)
	{
		var o = new List<double[]>(poly.Count + 2);
		for (int i = 0; i < poly.Count; i++)
		{
			var a = poly[i]; var c = poly[(i + 1) % poly.Count];
			double da = low ? a[ax] - v : v - a[ax], dc = low ? c[ax] - v : v - c[ax];
			if (da >= 0) o.Add(a);
			if ((da >= 0) != (dc >= 0))
			{
				// da and dc have opposite signs here, so da − dc cannot be zero; for example da =
				// 2 and dc = −1 give t = 2/3.
				double t = da / (da - dc); // t ∈[0,1] while crossing, so the XYZ stays in the box
				o.Add(new double[] { a[0] + (c[0] - a[0]) * t, a[1] + (c[1] - a[1]) * t, a[2] + (c[2] - a[2]) * t });
			}
		}
		return o;
	}

	/// <summary>Liang–Barsky, split into segments — a polyline may leave and re-enter.</summary>
	private static List<float[]> ClipStrip(float[] p, double[] b)
	{
		var o = new List<float[]>(); var cur = new List<float>();
		void Flush() { if (cur.Count >= 6) o.Add(cur.ToArray()); cur = []; }
		for (int i = 0; i + 5 < p.Length; i += 3)
		{
			double x0 = p[i], y0 = p[i + 1], z0 = p[i + 2], dx = p[i + 3] - x0, dy = p[i + 4] - y0, dz = p[i + 5] - z0;
			double t0 = 0, t1 = 1;
			bool ok = Clip1(-dx, x0 - b[0], ref t0, ref t1) && Clip1(dx, b[3] - x0, ref t0, ref t1)
				&& Clip1(-dy, y0 - b[1], ref t0, ref t1) && Clip1(dy, b[4] - y0, ref t0, ref t1)
				&& Clip1(-dz, z0 - b[2], ref t0, ref t1) && Clip1(dz, b[5] - z0, ref t0, ref t1);
			if (!ok) { Flush(); continue; }
			// A new run starts at the entry point when the segment enters the box partway, or when
			// no run is open yet.
			if (t0 > 0 || cur.Count == 0)
			{
				if (t0 > 0) Flush();
				cur.Add((float)(x0 + dx * t0)); cur.Add((float)(y0 + dy * t0)); cur.Add((float)(z0 + dz * t0));
			}
			cur.Add((float)(x0 + dx * t1)); cur.Add((float)(y0 + dy * t1)); cur.Add((float)(z0 + dz * t1));
			// When a segment leaves the box early the run is closed, so the outside part is never
			// joined back to the next piece inside.
			if (t1 < 1) Flush();  // this segment left the box: the next re-enters
		}
		Flush();
		return o;
	}

	private static bool Clip1(double p, double q, ref double t0, ref double t1)
	{
		// A segment parallel to this plane is kept only when it already lies on the inner side (q
		// ≥ 0).
		if (Math.Abs(p) < 1e-15) return q >= 0;
		double r = q / p;
		if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
		else { if (r < t0) return false; if (r < t1) t1 = r; }
		return true;
	}

	/// <summary>
	/// Only the transpose of the 3×3 part is taken and the offsets are left at zero, so the result
	/// is an inverse only for an orthonormal frame with no translation.
	/// </summary>
	private static Matrix3D Inv(Matrix3D o) => new()  // the rotation part's transpose, the inverse of an orthonormal frame
	{
		M11 = o.M11, M12 = o.M21, M13 = o.M31, M21 = o.M12, M22 = o.M22, M23 = o.M32, M31 = o.M13, M32 = o.M23, M33 = o.M33
	};

	private static bool Same(XYZ a, XYZ b)
		=> Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9 && Math.Abs(a.Z - b.Z) < 1e-9;

	private static XYZ Add(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	private static XYZ Sub(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

	private static XYZ Mul(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);

	private static List<XYZ> ArcPts(XYZ c, double r, double a0, double a1)
	{
		while (a1 <= a0) a1 += 2 * Math.PI;
		// There is at least one segment per 5 degrees and at least four in all; a full circle
		// gives 72 segments and 73 points, the last repeating the first.
		int n = Math.Max(4, (int)Math.Ceiling((a1 - a0) / (2 * Math.PI / 72)));
		var o = new List<XYZ>(n + 1);
		for (int i = 0; i <= n; i++)
		{
			double t = a0 + (a1 - a0) * i / n;
			o.Add(new XYZ(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t), c.Z));
		}
		return o;
	}

	/// <summary>A bulge (tan(θ/4)) turns a segment from a chord into its arc; 0 = straight.</summary>
	private static void Bulge(List<XYZ> o, double ax, double ay, double bx, double by, double bulge, double z, bool first)
	{
		if (first) o.Add(new XYZ(ax, ay, z));
		double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
		if (Math.Abs(bulge) < 1e-12 || len < 1e-12) { o.Add(new XYZ(bx, by, z)); return; }
		// The sweep is 4·atan(bulge), and the signed distance from the chord midpoint to the
		// centre is half the chord over tan(θ/2); for example bulge 1 gives a half circle with r =
		// 0, so the centre sits on the chord midpoint.
		double th = 4 * Math.Atan(bulge), h = len / 2, r = h / Math.Tan(th / 2);
		double nx = dx / len, ny = dy / len;
		double cx = (ax + bx) / 2 - ny * r, cy = (ay + by) / 2 + nx * r, R = Math.Abs(h / Math.Sin(th / 2));
		double a0 = Math.Atan2(ay - cy, ax - cx);
		int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(th) / (2 * Math.PI / 72)));
		// Only the inner arc points are added; the start is added once by the first segment and
		// the end just below, so adjacent segments never repeat a vertex.
		for (int i = 1; i < n; i++)
		{
			double t = a0 + th * i / n;
			o.Add(new XYZ(cx + R * Math.Cos(t), cy + R * Math.Sin(t), z));
		}
		o.Add(new XYZ(bx, by, z));
	}

	/// <summary>A curve from its OCS into world space; with thickness, a band of faces.</summary>
	private void Curve(List<XYZ> ocsPts, XYZ normal, double thick, bool closed, Matrix3D m, SKColor col, bool ocsHasZ = false)
	{
		var om = m.Multiply(Matrix3D.FromNormal(normal));
		var wpts = ocsPts.Select(p => om.TransformPoint(p)).ToList(); // OCS→WCS
		// A closed curve gets its first point added again at the end when the ends differ, so the
		// band also covers its last side.
		if (closed && wpts.Count > 2 && !Same(wpts[0], wpts[wpts.Count - 1])) wpts.Add(wpts[0]);
		if (Math.Abs(thick) < 1e-12) { Poly(col, wpts, false); return; }
		var t1 = om.Dir(new XYZ(0, 0, thick));
		var wpts2 = wpts.Select(p => Add(p, t1)).ToList();
		var tris = new List<float>();
		// Each step of the curve becomes two triangles joining the base ring to the ring pushed
		// out by the thickness.
		for (int i = 0; i + 1 < wpts.Count; i++) { PutTri(tris, wpts[i], wpts[i + 1], wpts2[i + 1]); PutTri(tris, wpts[i], wpts2[i + 1], wpts2[i]); }
		Add(new Item { Face = true, P = tris.ToArray(), Edges = new() { F(wpts), F(wpts2) }, C = col, Owner = owner });
	}

	private void Line(SKColor c, XYZ a, XYZ b)
	{
		Add(new Item
		{
			P = [(float)a.X, (float)a.Y, (float)a.Z, (float)b.X, (float)b.Y, (float)b.Z],
			C = c, Owner = owner
		});
	}

	private void Poly(SKColor c, List<XYZ> pts, bool close)
	{
		if (pts.Count < 2) return;
		var f = F(pts);
		if (close)
		{
			var g = f.ToList();
			// Closing repeats the first point's three coordinates at the end of the strip.
			g.Add(f[0]); g.Add(f[1]); g.Add(f[2]);
			f = g.ToArray();
		}
		Add(new Item { P = f, C = c, Owner = owner });
	}

	private void Quad(XYZ a, XYZ b, XYZ c, XYZ d, SKColor col, bool edges)
	{
		var tris = new List<float>();
		PutTri(tris, a, b, c);
		PutTri(tris, a, c, d);
		Add(new Item
		{
			Face = true,
			P = tris.ToArray(),
			Edges = edges ? new() { F(new List<XYZ> { a, b, c, d, a }) } : null,
			C = col,
			Owner = owner
		});
	}

	/// <summary>One FACE from a polygon — fan-triangulated, edges per its visibility.</summary>
	private void FacePoly(List<XYZ> poly, List<bool>? vis, SKColor col)
	{
		var tris = new List<float>();
		for (int i = 1; i + 1 < poly.Count; i++) PutTri(tris, poly[0], poly[i], poly[i + 1]);
		var edges = new List<float[]>();
		for (int i = 0; i < poly.Count; i++)
			if (vis == null || i >= vis.Count || vis[i]) // invisible edges draw NOTHING
				edges.Add(F(new List<XYZ> { poly[i], poly[(i + 1) % poly.Count] }));
		Add(new Item { Face = true, P = tris.ToArray(), Edges = edges, C = col, Owner = owner });
	}

	private static void PutTri(List<float> o, XYZ a, XYZ b, XYZ c)
	{
		foreach (var p in new[] { a, b, c }) { o.Add((float)p.X); o.Add((float)p.Y); o.Add((float)p.Z); }
	}

	private static float[] F(List<XYZ> pts)
	{
		var f = new float[pts.Count * 3];
		for (int i = 0; i < pts.Count; i++) { f[3 * i] = (float)pts[i].X; f[3 * i + 1] = (float)pts[i].Y; f[3 * i + 2] = (float)pts[i].Z; }
		return f;
	}

	private static float[] Tf(float[] p, Matrix3D m)
	{
		var o = new float[p.Length];
		for (int i = 0; i + 2 < p.Length; i += 3)
		{
			var v = m.TransformPoint(new XYZ(p[i], p[i + 1], p[i + 2]));
			o[i] = (float)v.X; o[i + 1] = (float)v.Y; o[i + 2] = (float)v.Z;
		}
		return o;
	}
	public void Add(Item it)
	{
		// Fewer than two points cannot make a segment, so such items are dropped and leave the
		// bounds unchanged.
		if (it.P == null || it.P.Length < 6) return;
		for (int i = 0; i + 2 < it.P.Length; i += 3)
		{
			double x = it.P[i], y = it.P[i + 1], z = it.P[i + 2];
			// Only X is checked for NaN or infinity; a bad Y or Z still passes, and bounds already
			// widened by earlier corners stay widened when the item is dropped.
			if (float.IsNaN(it.P[i]) || float.IsInfinity(it.P[i])) return; // a corrupt coordinate
			if (x < X0) X0 = x; if (x > X1) X1 = x;
			if (y < Y0) Y0 = y; if (y > Y1) Y1 = y;
			if (z < Z0) Z0 = z; if (z > Z1) Z1 = z;
		}
		Items.Add(it);
	}
}
