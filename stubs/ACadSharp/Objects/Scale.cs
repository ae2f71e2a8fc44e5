// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	/// <summary>An annotation scale: so many paper units for so many drawing units.</summary>
	public partial class Scale : NonGraphicalObject
	{
		public double PaperUnits { get; set; } = 1;

		public double DrawingUnits { get; set; } = 1;

		public bool IsUnitScale { get; set; }

		/// <summary>Paper units per drawing unit.</summary>
		public double ScaleFactor => DrawingUnits == 0 ? 0 : PaperUnits / DrawingUnits;

		public Scale() { }

		public Scale(string name, double paperUnits, double drawingUnits) : base(name)
		{
			PaperUnits = paperUnits;
			DrawingUnits = drawingUnits;
			IsUnitScale = paperUnits == drawingUnits;
		}
	}
}
