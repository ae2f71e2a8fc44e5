// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.Objects
{
	/// <summary>What an annotative object holds for one view of it.</summary>
	public abstract partial class ObjectContextData : NonGraphicalObject
	{
		public bool HasFileToExtensionDictionary { get; set; } = true;

		public bool IsDefault { get; set; }
	}

	/// <summary>What an annotative object holds for one annotation scale.</summary>
	public abstract partial class AnnotScaleObjectContextData : ObjectContextData
	{
		public Scale Scale { get; set; }
	}
}
