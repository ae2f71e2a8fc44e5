// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
namespace ACadSharp.XData
{
	/// <summary>The extended data one application keeps on an object: a list of records.</summary>
	public class ExtendedData
	{
		public List<ExtendedDataRecord> Records { get; }

		public ExtendedData() { Records = new List<ExtendedDataRecord>(); }

		public ExtendedData(IEnumerable<ExtendedDataRecord> records) { Records = new List<ExtendedDataRecord>(records); }
	}

	/// <summary>One value of extended data, with its group code.</summary>
	public abstract class ExtendedDataRecord
	{
		public DxfCode Code { get; }

		/// <summary>The record's value as an object (a string, double, short, int, ulong, XYZ or bool).</summary>
		public abstract object RawValue { get; }

		protected ExtendedDataRecord(DxfCode code) { Code = code; }
	}

	/// <summary>A record holding one typed value.</summary>
	public abstract class ExtendedDataRecord<T> : ExtendedDataRecord
	{
		public T Value { get; }

		public override object RawValue => Value;

		protected ExtendedDataRecord(DxfCode code, T value) : base(code) { Value = value; }
	}

	public class ExtendedDataString : ExtendedDataRecord<string>
	{
		public ExtendedDataString(string value) : base(DxfCode.ExtendedDataAsciiString, value) { }
	}

	/// <summary>An opening "{" or closing "}" of a group.</summary>
	public class ExtendedDataControlString : ExtendedDataRecord<string>
	{
		public bool IsClosing => Value == "}";

		public ExtendedDataControlString(bool isClosing) : base(DxfCode.ExtendedDataControlString, isClosing ? "}" : "{") { }
	}

	/// <summary>A layer, by its handle.</summary>
	public class ExtendedDataLayer : ExtendedDataRecord<ulong>
	{
		public ExtendedDataLayer(ulong handle) : base(DxfCode.ExtendedDataLayerName, handle) { }
	}

	public class ExtendedDataHandle : ExtendedDataRecord<ulong>
	{
		public ExtendedDataHandle(ulong handle) : base(DxfCode.ExtendedDataHandle, handle) { }
	}

	public class ExtendedDataCoordinate : ExtendedDataRecord<CSMath.XYZ>
	{
		public ExtendedDataCoordinate(CSMath.XYZ value) : base(DxfCode.ExtendedDataXCoordinate, value) { }
	}

	public class ExtendedDataWorldCoordinate : ExtendedDataRecord<CSMath.XYZ>
	{
		public ExtendedDataWorldCoordinate(CSMath.XYZ value) : base(DxfCode.ExtendedDataWorldXCoordinate, value) { }
	}

	public class ExtendedDataDisplacement : ExtendedDataRecord<CSMath.XYZ>
	{
		public ExtendedDataDisplacement(CSMath.XYZ value) : base(DxfCode.ExtendedDataWorldXDisp, value) { }
	}

	public class ExtendedDataDirection : ExtendedDataRecord<CSMath.XYZ>
	{
		public ExtendedDataDirection(CSMath.XYZ value) : base(DxfCode.ExtendedDataWorldXDir, value) { }
	}

	public class ExtendedDataReal : ExtendedDataRecord<double>
	{
		public ExtendedDataReal(double value) : base(DxfCode.ExtendedDataReal, value) { }
	}

	public class ExtendedDataDistance : ExtendedDataRecord<double>
	{
		public ExtendedDataDistance(double value) : base(DxfCode.ExtendedDataDist, value) { }
	}

	public class ExtendedDataScale : ExtendedDataRecord<double>
	{
		public ExtendedDataScale(double value) : base(DxfCode.ExtendedDataScale, value) { }
	}

	public class ExtendedDataInteger16 : ExtendedDataRecord<short>
	{
		public ExtendedDataInteger16(short value) : base(DxfCode.ExtendedDataInteger16, value) { }
	}

	public class ExtendedDataInteger32 : ExtendedDataRecord<int>
	{
		public ExtendedDataInteger32(int value) : base(DxfCode.ExtendedDataInteger32, value) { }
	}
}
