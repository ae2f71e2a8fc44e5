// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>The groups of each kind of entity, as the DXF format keeps them.</summary>
	internal static partial class DxfMaps
	{
		static readonly DxfMap<Entity> EntityMap = new DxfMap<Entity>(null)
			.Sub("AcDbEntity")
			.Field(67, (w, o, c) => { if (c.InPaperSpace) w.Write(67, 1); }, null)
			.Field(8, (w, o, c) => w.Write(8, o.Layer?.Name ?? "0"), (r, o, c) => o.Layer = c.Layer(r.Current.Value))
			.Field(6, (w, o, c) => { if (o.LineType != null) w.Write(6, o.LineType.Name); }, (r, o, c) => o.LineType = c.LineType(r.Current.Value))
			.Field(62, (w, o, c) => w.Write(62, o.Color.IsTrueColor ? o.Color.GetApproxIndex() : o.Color.Index), (r, o, c) => { if (!o.Color.IsTrueColor) o.Color = new Color(r.Current.AsShort); })
			.Field(420, (w, o, c) => { if (o.Color.IsTrueColor) w.Write(420, o.Color.TrueColor); }, (r, o, c) => o.Color = Color.FromTrueColor((uint)r.Current.AsInt))
			.Int(370, o => (long)o.LineWeight, (o, v) => o.LineWeight = (LineWeightType)v)
			.Dbl(48, o => o.LineTypeScale, (o, v) => o.LineTypeScale = v)
			.Bool(60, o => o.IsInvisible, (o, v) => o.IsInvisible = v)
			.Field(440, (w, o, c) => { if (!o.Transparency.IsByLayer) w.Write(440, TransparencyCode(o.Transparency)); },
				(r, o, c) => o.Transparency = TransparencyOf(r.Current.AsInt))
			.Int(380, o => (long)o.PlotStyleType, (o, v) => o.PlotStyleType = (PlotStyleType)v)
			.Ref<CadObject>(390, o => o.PlotStyle, (o, v) => o.PlotStyle = v);

		/// <summary>ByBlock is 0x01000000; a percentage is 0x02000000 with the opacity 0..255.</summary>
		static int TransparencyCode(Transparency t) => t.IsByBlock ? 0x01000000
			: 0x02000000 | (int)Math.Round((100 - t.Value) * 2.55);

		static Transparency TransparencyOf(int code) => (code & 0x01000000) != 0 ? Transparency.ByBlock
			: (code & 0x02000000) != 0 ? new Transparency((short)(100 - Math.Round((code & 0xFF) / 2.55))) : Transparency.ByLayer;

		static DxfMap<T> E<T>(string name) where T : Entity, new() => new DxfMap<T>(name, () => EntityMap, () => new T());

		static readonly DxfMap<Line> LineMap = E<Line>("LINE").Sub("AcDbLine")
			.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
			.Pt(10, o => o.StartPoint, (o, v) => o.StartPoint = v)
			.Pt(11, o => o.EndPoint, (o, v) => o.EndPoint = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v);

		static readonly DxfMap<Point> PointMap = E<Point>("POINT").Sub("AcDbPoint")
			.Pt(10, o => o.Location, (o, v) => o.Location = v)
			.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v);

		static readonly DxfMap<Circle> CircleMap = E<Circle>("CIRCLE").Sub("AcDbCircle")
			.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
			.Pt(10, o => o.Center, (o, v) => o.Center = v)
			.Dbl(40, o => o.Radius, (o, v) => o.Radius = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v);

		static readonly DxfMap<Arc> ArcMap = new DxfMap<Arc>("ARC", () => CircleMap, () => new Arc()).Sub("AcDbArc")
			.Deg(50, o => o.StartAngle, (o, v) => o.StartAngle = v)
			.Deg(51, o => o.EndAngle, (o, v) => o.EndAngle = v);

		static readonly DxfMap<Ellipse> EllipseMap = E<Ellipse>("ELLIPSE").Sub("AcDbEllipse")
			.Pt(10, o => o.Center, (o, v) => o.Center = v)
			.Pt(11, o => o.MajorAxisEndPoint, (o, v) => o.MajorAxisEndPoint = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Dbl(40, o => o.RadiusRatio, (o, v) => o.RadiusRatio = v)
			.Dbl(41, o => o.StartParameter, (o, v) => o.StartParameter = v)
			.Dbl(42, o => o.EndParameter, (o, v) => o.EndParameter = v);

		static readonly DxfMap<Ray> RayMap = E<Ray>("RAY").Sub("AcDbRay")
			.Pt(10, o => o.StartPoint, (o, v) => o.StartPoint = v)
			.Pt(11, o => o.Direction, (o, v) => o.Direction = v);

		static readonly DxfMap<XLine> XLineMap = E<XLine>("XLINE").Sub("AcDbXline")
			.Pt(10, o => o.FirstPoint, (o, v) => o.FirstPoint = v)
			.Pt(11, o => o.Direction, (o, v) => o.Direction = v);

		static readonly DxfMap<Solid> SolidMap = E<Solid>("SOLID").Sub("AcDbTrace")
			.Pt(10, o => o.FirstCorner, (o, v) => o.FirstCorner = v)
			.Pt(11, o => o.SecondCorner, (o, v) => o.SecondCorner = v)
			.Pt(12, o => o.ThirdCorner, (o, v) => o.ThirdCorner = v)
			.Pt(13, o => o.FourthCorner, (o, v) => o.FourthCorner = v)
			.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v);

		static readonly DxfMap<Face3D> Face3DMap = E<Face3D>("3DFACE").Sub("AcDbFace")
			.Pt(10, o => o.FirstCorner, (o, v) => o.FirstCorner = v)
			.Pt(11, o => o.SecondCorner, (o, v) => o.SecondCorner = v)
			.Pt(12, o => o.ThirdCorner, (o, v) => o.ThirdCorner = v)
			.Pt(13, o => o.FourthCorner, (o, v) => o.FourthCorner = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (InvisibleEdgeFlags)v);

		/// <summary>The groups of TEXT under AcDbText; an attribute keeps its vertical alignment apart.</summary>
		static DxfMap<T> Text<T>(string name, bool attribute) where T : TextEntity, new()
		{
			var m = E<T>(name).Sub("AcDbText")
				.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
				.Pt(10, o => o.InsertPoint, (o, v) => o.InsertPoint = v)
				.Dbl(40, o => o.Height, (o, v) => o.Height = v)
				.Str(1, o => o.Value, (o, v) => o.Value = v)
				.Deg(50, o => o.Rotation, (o, v) => o.Rotation = v)
				.Dbl(41, o => o.WidthFactor, (o, v) => o.WidthFactor = v)
				.Deg(51, o => o.ObliqueAngle, (o, v) => o.ObliqueAngle = v)
				.Field(7, (w, o, c) => w.Write(7, o.Style?.Name ?? "Standard"), (r, o, c) => o.Style = c.TextStyle(r.Current.Value))
				.Covers(nameof(TextEntity.Style))
				.Int(71, o => (long)o.Mirror, (o, v) => o.Mirror = (TextMirrorFlag)v)
				.Int(72, o => (long)o.HorizontalAlignment, (o, v) => o.HorizontalAlignment = (TextHorizontalAlignment)v)
				.Pt(11, o => o.AlignmentPoint, (o, v) => o.AlignmentPoint = v)
				.Pt(210, o => o.Normal, (o, v) => o.Normal = v);
			return m.Int(attribute ? 74 : 73, o => (long)o.VerticalAlignment, (o, v) => o.VerticalAlignment = (TextVerticalAlignmentType)v);
		}

		static readonly DxfMap<TextEntity> TextMap = Text<TextEntity>("TEXT", false);

		static readonly DxfMap<AttributeEntity> AttribMap = Text<AttributeEntity>("ATTRIB", true).Sub("AcDbAttribute")
			.Str(2, o => o.Tag, (o, v) => o.Tag = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (AttributeFlags)v)
			.Int(73, o => 0, null)
			.Int(71, o => (long)o.AttributeType, (o, v) => o.AttributeType = (AttributeType)v);

		static readonly DxfMap<AttributeDefinition> AttDefMap = Text<AttributeDefinition>("ATTDEF", true).Sub("AcDbAttributeDefinition")
			.Str(3, o => o.Prompt, (o, v) => o.Prompt = v)
			.Str(2, o => o.Tag, (o, v) => o.Tag = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (AttributeFlags)v)
			.Int(71, o => (long)o.AttributeType, (o, v) => o.AttributeType = (AttributeType)v);

		static readonly DxfMap<MText> MTextMap = E<MText>("MTEXT").Sub("AcDbMText")
			.Pt(10, o => o.InsertPoint, (o, v) => o.InsertPoint = v)
			.Dbl(40, o => o.Height, (o, v) => o.Height = v)
			.Dbl(41, o => o.RectangleWidth, (o, v) => o.RectangleWidth = v)
			.Dbl(46, o => o.RectangleHeight, (o, v) => o.RectangleHeight = v)
			.Int(71, o => (long)o.AttachmentPoint, (o, v) => o.AttachmentPoint = (AttachmentPointType)v)
			.Int(72, o => (long)o.DrawingDirection, (o, v) => o.DrawingDirection = (DrawingDirectionType)v)
			// The text in pieces of 250 characters: 3 for each but the last, 1 for the last.
			.Field(3, (w, o, c) =>
			{
				string s = o.Value ?? "";
				for (; s.Length > 250; s = s.Substring(250)) w.Write(3, s.Substring(0, 250));
				w.Write(1, s);
			}, null)
			.Field(1, null, (r, o, c) => o.Value = string.Concat(r.Pairs.Where(p => p.Code == 3).Select(p => p.Value)) + r.Current.Value)
			.Field(7, (w, o, c) => w.Write(7, o.Style?.Name ?? "Standard"), (r, o, c) => o.Style = c.TextStyle(r.Current.Value))
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Pt(11, o => o.AlignmentPoint, (o, v) => o.AlignmentPoint = v)
			.Field(50, null, (r, o, c) => o.Rotation = r.Current.AsDouble * Math.PI / 180)
			.Covers(nameof(MText.Value), nameof(MText.Style), nameof(MText.Rotation))
			.Int(73, o => (long)o.LineSpacingStyle, (o, v) => o.LineSpacingStyle = (LineSpacingStyleType)v)
			.Dbl(44, o => o.LineSpacingFactor, (o, v) => o.LineSpacingFactor = v)
			.Int(90, o => (long)o.BackgroundFillFlags, (o, v) => o.BackgroundFillFlags = (BackgroundFillFlags)v)
			.Dbl(45, o => o.BackgroundScale, (o, v) => o.BackgroundScale = v)
			.Int(75, o => (long)o.ColumnData.ColumnType, (o, v) => o.ColumnData.ColumnType = (ColumnType)v);

		static readonly DxfMap<LwPolyline> LwPolylineMap = E<LwPolyline>("LWPOLYLINE").Sub("AcDbPolyline")
			.Int(90, o => o.Vertices.Count, null)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (LwPolylineFlags)v)
			.Dbl(43, o => o.ConstantWidth, (o, v) => o.ConstantWidth = v)
			.Dbl(38, o => o.Elevation, (o, v) => o.Elevation = v)
			.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
			.Field(10, (w, o, c) =>
			{
				foreach (var v in o.Vertices)
				{
					w.Write(10, v.Location);
					if (v.StartWidth != 0 || v.EndWidth != 0) { w.Write(40, v.StartWidth); w.Write(41, v.EndWidth); }
					if (v.Bulge != 0) w.Write(42, v.Bulge);
				}
			}, (r, o, c) => { var p = r.Point(); o.Vertices.Add(new LwPolyline.Vertex { Location = new XY(p.X, p.Y) }); })
			.Field(40, null, (r, o, c) => o.Vertices.Last().StartWidth = r.Current.AsDouble)
			.Field(41, null, (r, o, c) => o.Vertices.Last().EndWidth = r.Current.AsDouble)
			.Field(42, null, (r, o, c) => o.Vertices.Last().Bulge = r.Current.AsDouble)
			.Covers(nameof(LwPolyline.Vertices))
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v);

		static readonly DxfMap<Spline> SplineMap = E<Spline>("SPLINE").Sub("AcDbSpline")
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (SplineFlags)v)
			.Int(71, o => o.Degree, (o, v) => o.Degree = (int)v)
			.Int(72, o => o.Knots.Count, null)
			.Int(73, o => o.ControlPoints.Count, null)
			.Int(74, o => o.FitPoints.Count, null)
			.Int(79, o => (long)o.KnotParametrization, (o, v) => o.KnotParametrization = (KnotParametrization)v)
			.Pt(12, o => o.StartTangent, (o, v) => o.StartTangent = v)
			.Pt(13, o => o.EndTangent, (o, v) => o.EndTangent = v)
			.Field(40, (w, o, c) => o.Knots.ForEach(k => w.Write(40, k)), (r, o, c) => o.Knots.Add(r.Current.AsDouble))
			.Field(41, (w, o, c) => o.Weights.ForEach(k => w.Write(41, k)), (r, o, c) => o.Weights.Add(r.Current.AsDouble))
			.Field(10, (w, o, c) => o.ControlPoints.ForEach(p => w.Write(10, p)), (r, o, c) => o.ControlPoints.Add(r.Point()))
			.Field(11, (w, o, c) => o.FitPoints.ForEach(p => w.Write(11, p)), (r, o, c) => o.FitPoints.Add(r.Point()))
			.Covers(nameof(Spline.Knots), nameof(Spline.Weights), nameof(Spline.ControlPoints), nameof(Spline.FitPoints));

		static readonly DxfMap<Insert> InsertMap = E<Insert>("INSERT").Sub("AcDbBlockReference")
			.Field(66, (w, o, c) => { if (o.Attributes.Count > 0) w.Write(66, 1); }, null)
			.Field(2, (w, o, c) => w.Write(2, o.Block?.Name ?? ""), (r, o, c) => { string n = r.Current.Value; c.Later(() => o.Block = c.Block(n)); })
			.Covers(nameof(Insert.Block))
			.Pt(10, o => o.InsertPoint, (o, v) => o.InsertPoint = v)
			.Dbl(41, o => o.XScale, (o, v) => o.XScale = v)
			.Dbl(42, o => o.YScale, (o, v) => o.YScale = v)
			.Dbl(43, o => o.ZScale, (o, v) => o.ZScale = v)
			.Deg(50, o => o.Rotation, (o, v) => o.Rotation = v)
			.Int(70, o => o.ColumnCount, (o, v) => o.ColumnCount = (ushort)v)
			.Int(71, o => o.RowCount, (o, v) => o.RowCount = (ushort)v)
			.Dbl(44, o => o.ColumnSpacing, (o, v) => o.ColumnSpacing = v)
			.Dbl(45, o => o.RowSpacing, (o, v) => o.RowSpacing = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Children(o => o.Attributes, (o, a) => o.Attributes.Add((AttributeEntity)a), AttribMap);

		static DxfMap<T> Polyline<T>(string marker) where T : Entities.Polyline, new() => E<T>("POLYLINE").Sub(marker)
			.Int(66, o => 1, null)
			.Pt(10, o => new XYZ(0, 0, o.Elevation), (o, v) => o.Elevation = v.Z)
			.Dbl(39, o => o.Thickness, (o, v) => o.Thickness = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (PolylineFlags)v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Covers(nameof(Entities.Polyline.Elevation), nameof(Entities.Polyline.IsClosed));

		static readonly DxfMap<Polyline2D> Polyline2DMap = Polyline<Polyline2D>("AcDb2dPolyline")
			.Children(o => o.Vertices, (o, v) => o.Vertices.Add((Vertex2D)v), Vertex<Vertex2D>("AcDb2dVertex"));

		static readonly DxfMap<Polyline3D> Polyline3DMap = Polyline<Polyline3D>("AcDb3dPolyline")
			.Children(o => o.Vertices, (o, v) => o.Vertices.Add((Vertex3D)v), Vertex<Vertex3D>("AcDb3dPolylineVertex"));

		static DxfMap<T> Vertex<T>(string marker) where T : Vertex, new() => E<T>("VERTEX").Sub(marker)
			.Pt(10, o => o.Location, (o, v) => o.Location = v)
			.Dbl(40, o => o.StartWidth, (o, v) => o.StartWidth = v)
			.Dbl(41, o => o.EndWidth, (o, v) => o.EndWidth = v)
			.Dbl(42, o => o.Bulge, (o, v) => o.Bulge = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (VertexFlags)v);
	}
}
