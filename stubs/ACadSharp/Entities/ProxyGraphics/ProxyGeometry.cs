// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using CSMath;

namespace ACadSharp.Entities.ProxyGraphics
{
	/// <summary>One record of an entity's proxy graphics: geometry, or a change of drawing state.</summary>
	public abstract partial class ProxyGeometry
	{
	}

	/// <summary>Pushes a transform that applies to the records up to the matching pop.</summary>
	public partial class ProxyPushModelTransform : ProxyGeometry
	{
		public Matrix4 TransformationMatrix { get; set; }
	}

	/// <summary>The second form of the push of a transform.</summary>
	public partial class ProxyPushModelTransform2 : ProxyGeometry
	{
		public Matrix4 TransformationMatrix { get; set; }
	}

	/// <summary>Returns to the transform before the last push.</summary>
	public partial class ProxyPopModelTransform : ProxyGeometry
	{
	}

	/// <summary>The colour index of the records that follow.</summary>
	public partial class ProxySubentColor : ProxyGeometry
	{
		public int ColorIndex { get; set; }
	}

	/// <summary>The true colour of the records that follow.</summary>
	public partial class ProxySubentTrueColor : ProxyGeometry
	{
		public Color Color { get; set; }
	}

	/// <summary>Whether the closed shapes that follow are filled.</summary>
	public partial class ProxySubentFillon : ProxyGeometry
	{
		public bool IsOn { get; set; }
	}

	/// <summary>The line weight of the records that follow.</summary>
	public partial class ProxySubentLineWeight : ProxyGeometry
	{
		public LineWeightType LineWeight { get; set; }
	}

	/// <summary>A closed polygon.</summary>
	public partial class ProxyPolygon : ProxyGeometry
	{
		public List<XYZ> Points { get; set; } = new List<XYZ>();
	}

	/// <summary>An open polyline.</summary>
	public partial class ProxyPolyline : ProxyGeometry
	{
		public List<XYZ> Points { get; set; } = new List<XYZ>();
	}

	/// <summary>A circle by centre, radius and normal.</summary>
	public partial class ProxyCircle : ProxyGeometry
	{
		public XYZ Center { get; set; }

		public double Radius { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;
	}

	/// <summary>A circle through three points.</summary>
	public partial class ProxyCirclePt3 : ProxyGeometry
	{
		public XYZ Point1 { get; set; }

		public XYZ Point2 { get; set; }

		public XYZ Point3 { get; set; }
	}

	/// <summary>An arc by centre, radius, normal, start direction and sweep (radians); type 1 is a pie, 2 a chord.</summary>
	public partial class ProxyCircularArc : ProxyGeometry
	{
		public XYZ Center { get; set; }

		public double Radius { get; set; }

		public XYZ Normal { get; set; } = XYZ.AxisZ;

		public XYZ StartVectorDirection { get; set; } = XYZ.AxisX;

		public double SweepAngle { get; set; }

		public int ArcType { get; set; }
	}

	/// <summary>An arc through three points; type 1 is a pie, 2 a chord.</summary>
	public partial class ProxyCircularArc3Pt : ProxyGeometry
	{
		public XYZ Point1 { get; set; }

		public XYZ Point2 { get; set; }

		public XYZ Point3 { get; set; }

		public int ArcType { get; set; }
	}

	/// <summary>Faces that list indices into the vertices; a negative index hides the edge that follows.</summary>
	public partial class ProxyShell : ProxyGeometry
	{
		public List<XYZ> Vertices { get; set; } = new List<XYZ>();

		public List<int[]> Faces { get; set; } = new List<int[]>();
	}

	/// <summary>A grid of vertices, row by row.</summary>
	public partial class ProxyMesh : ProxyGeometry
	{
		public int RowCount { get; set; }

		public int ColumnCount { get; set; }

		public List<XYZ> Vertices { get; set; } = new List<XYZ>();
	}

	/// <summary>A light polyline, held as the entity it stands for.</summary>
	public partial class ProxyLwPolyine : ProxyGeometry
	{
		public LwPolyline Entity { get; set; }
	}

	/// <summary>What the text records share: the text and its placement.</summary>
	public abstract partial class ProxyTextBase : ProxyGeometry
	{
		public string Text { get; set; } = string.Empty;

		public XYZ StartPoint { get; set; }

		public XYZ TextDirection { get; set; } = XYZ.AxisX;

		public double Height { get; set; }

		public double WidthFactor { get; set; } = 1.0;

		/// <summary>Radians.</summary>
		public double ObliqueAngle { get; set; }
	}

	/// <summary>A line of text.</summary>
	public partial class ProxyText : ProxyTextBase
	{
	}

	/// <summary>A line of text with its font file.</summary>
	public partial class ProxyText2 : ProxyTextBase
	{
		public string FontFilename { get; set; } = string.Empty;
	}

	/// <summary>A line of Unicode text.</summary>
	public partial class ProxyUnicodeText : ProxyTextBase
	{
	}

	/// <summary>A line of Unicode text, second form.</summary>
	public partial class ProxyUnicodeText2 : ProxyTextBase
	{
	}
}
