// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;

namespace ACadSharp.Objects
{
	/// <summary>
	/// The link of an associative dimension to the geometry it measures, kept under ACAD_DIMASSOC
	/// in the dimension's extension dictionary: one reference for each of its definition points.
	/// </summary>
	public class DimensionAssociation : NonGraphicalObject
	{
		/// <summary>A definition point held on an object snap of an entity.</summary>
		public class OsnapPointRef
		{
			/// <summary>The entity the point lies on.</summary>
			public Entity Geometry { get; set; }

			/// <summary>The kind of snap point.</summary>
			public int ObjectOsnapType { get; set; }

			/// <summary>Which of the entity's snap points of that kind.</summary>
			public int GeometryParameter { get; set; }
		}

		public OsnapPointRef FirstPointRef { get; set; }

		public OsnapPointRef SecondPointRef { get; set; }

		public OsnapPointRef ThirdPointRef { get; set; }

		public OsnapPointRef FourthPointRef { get; set; }

		public DimensionAssociation() : base("ACAD_DIMASSOC") { }
	}
}
