// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Tables;

namespace ACadSharp.Objects
{
	[Flags]
	public enum MLineStyleFlags : short
	{
		None = 0,
		FillOn = 1,
		DisplayJoints = 2,
		StartSquareCap = 16,
		StartInnerArcsCap = 32,
		StartRoundCap = 64,
		EndSquareCap = 256,
		EndInnerArcsCap = 512,
		EndRoundCap = 1024,
	}

	/// <summary>A multiline style: the parallel lines of a multiline, by their offsets.</summary>
	public partial class MLineStyle : NonGraphicalObject
	{
		public const string DefaultName = "Standard";

		/// <summary>One line of the style, at an offset from the multiline's axis.</summary>
		public class Element
		{
			public double Offset { get; set; }

			public Color Color { get; set; } = Color.ByLayer;

			public LineType LineType { get; set; }

			public Element Clone() => (Element)MemberwiseClone();
		}

		List<Element> _elements = new List<Element>();

		public MLineStyleFlags Flags { get; set; }

		public string Description { get; set; } = string.Empty;

		public Color FillColor { get; set; } = Color.ByLayer;

		/// <summary>The angle of the start cap, in radians.</summary>
		public double StartAngle { get; set; } = Math.PI / 2;

		/// <summary>The angle of the end cap, in radians.</summary>
		public double EndAngle { get; set; } = Math.PI / 2;

		public IEnumerable<Element> Elements => _elements;

		public MLineStyle() { }

		public MLineStyle(string name) : base(name) { }

		public void AddElement(Element element) => _elements.Add(element);

		public override CadObject Clone()
		{
			var c = (MLineStyle)base.Clone();
			c._elements = _elements.Select(e => e.Clone()).ToList();
			return c;
		}
	}
}
