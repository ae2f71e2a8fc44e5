// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp
{
	/// <summary>The kind of value a field or table cell holds (the numbers of the drawing file).</summary>
	public enum CadValueType
	{
		Unknown = 0,
		Double = 2,
		String = 4,
		Date = 8,
		Handle = 64,
	}

	/// <summary>A typed value of a field or table cell, with its format and shown text.</summary>
	public class CadValue
	{
		public CadValueType ValueType { get; set; }

		public object Value { get; private set; }

		public int Flags { get; set; }

		public string Format { get; set; } = "";

		public string FormattedValue { get; set; } = "";

		public int Units { get; set; }

		/// <summary>Sets the value and takes its type from it.</summary>
		public void SetValue(object value)
		{
			Value = value;
			ValueType = value switch
			{
				null => CadValueType.Unknown,
				string => CadValueType.String,
				DateTime => CadValueType.Date,
				CadObject or ulong => CadValueType.Handle,
				double or float or int or short or long or decimal => CadValueType.Double,
				_ => ValueType,
			};
		}

		public void SetValue(object value, CadValueType type)
		{
			Value = value;
			ValueType = type;
		}
	}
}
