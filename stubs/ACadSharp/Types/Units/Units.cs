// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Types.Units
{
	/// <summary>The drawing's insertion unit ($INSUNITS), numbered as in the drawing file.</summary>
	public enum UnitsType : short
	{
		Unitless = 0,
		Inches = 1,
		Feet = 2,
		Millimeters = 4,
		Centimeters = 5,
		Meters = 6,
		Decimeters = 14,
	}

	/// <summary>How lengths are shown ($LUNITS).</summary>
	public enum LinearUnitFormat : short
	{
		Scientific = 1,
		Decimal = 2,
		Engineering = 3,
		Architectural = 4,
		Fractional = 5,
	}

	/// <summary>How angles are shown ($AUNITS).</summary>
	public enum AngularUnitFormat : short
	{
		DecimalDegrees = 0,
		DegreesMinutesSeconds = 1,
		Gradians = 2,
		Radians = 3,
		SurveyorsUnits = 4,
	}
}
