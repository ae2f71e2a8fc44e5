// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp.IO.DXF
{
	internal static partial class DxfMaps
	{
		/// <summary>The groups every DIMENSION has (AcDbDimension); the kind is in the flags, group 70.</summary>
		static DxfMap<T> Dim<T>(string marker) where T : Dimension, new() => E<T>("DIMENSION").Sub("AcDbDimension")
			.Field(2, (w, o, c) => { if (o.Block != null) w.Write(2, o.Block.Name); },
				(r, o, c) => { string n = r.Current.Value; c.Later(() => o.Block = c.Block(n)); })
			.Pt(10, o => o.DefinitionPoint, (o, v) => o.DefinitionPoint = v)
			.Pt(11, o => o.TextMiddlePoint, (o, v) => o.TextMiddlePoint = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (DimensionType)v)
			.Int(71, o => (long)o.AttachmentPoint, (o, v) => o.AttachmentPoint = (AttachmentPointType)v)
			.Int(72, o => (long)o.LineSpacingStyle, (o, v) => o.LineSpacingStyle = (LineSpacingStyleType)v)
			.Dbl(41, o => o.LineSpacingFactor, (o, v) => o.LineSpacingFactor = v)
			.Str(1, o => o.Text, (o, v) => o.Text = v)
			.Deg(53, o => o.TextRotation, (o, v) => o.TextRotation = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Field(3, (w, o, c) => { if (o.Style != null) w.Write(3, o.Style.Name); }, (r, o, c) => o.Style = c.DimensionStyle(r.Current.Value))
			.Covers(nameof(Dimension.Block), nameof(Dimension.Style), nameof(Dimension.IsTextUserDefinedLocation))
			.Sub(marker);


		static readonly DxfMap<DimensionAligned> DimAlignedMap = Dim<DimensionAligned>("AcDbAlignedDimension")
			.Pt(13, o => o.FirstPoint, (o, v) => o.FirstPoint = v)
			.Pt(14, o => o.SecondPoint, (o, v) => o.SecondPoint = v)
			.Deg(52, o => o.ExtLineRotation, (o, v) => o.ExtLineRotation = v);

		static readonly DxfMap<DimensionLinear> DimLinearMap = Dim<DimensionLinear>("AcDbAlignedDimension")
			.Pt(13, o => o.FirstPoint, (o, v) => o.FirstPoint = v)
			.Pt(14, o => o.SecondPoint, (o, v) => o.SecondPoint = v)
			.Sub("AcDbRotatedDimension")
			.Deg(50, o => o.Rotation, (o, v) => o.Rotation = v)
			.Deg(52, o => o.ExtLineRotation, (o, v) => o.ExtLineRotation = v);

		/// <summary>
		/// Radial and diametric dimensions carry only group 15 in this stub. The DXF format also
		/// gives them a leader length in group 40, which ACadSharp reads and writes but this map
		/// neither reads nor writes.
		/// </summary>
		static readonly DxfMap<DimensionRadius> DimRadiusMap = Dim<DimensionRadius>("AcDbRadialDimension")
			.Pt(15, o => o.AngleVertex, (o, v) => o.AngleVertex = v);

		static readonly DxfMap<DimensionDiameter> DimDiameterMap = Dim<DimensionDiameter>("AcDbDiametricDimension")
			.Pt(15, o => o.AngleVertex, (o, v) => o.AngleVertex = v);

		static readonly DxfMap<DimensionAngular2Line> DimAngular2LineMap = Dim<DimensionAngular2Line>("AcDb2LineAngularDimension")
			.Pt(13, o => o.FirstPoint, (o, v) => o.FirstPoint = v)
			.Pt(14, o => o.SecondPoint, (o, v) => o.SecondPoint = v)
			.Pt(15, o => o.AngleVertex, (o, v) => o.AngleVertex = v)
			.Pt(16, o => o.DimensionArc, (o, v) => o.DimensionArc = v);

		static readonly DxfMap<DimensionAngular3Pt> DimAngular3PtMap = Dim<DimensionAngular3Pt>("AcDb3PointAngularDimension")
			.Pt(13, o => o.FirstPoint, (o, v) => o.FirstPoint = v)
			.Pt(14, o => o.SecondPoint, (o, v) => o.SecondPoint = v)
			.Pt(15, o => o.AngleVertex, (o, v) => o.AngleVertex = v);

		static readonly DxfMap<DimensionOrdinate> DimOrdinateMap = Dim<DimensionOrdinate>("AcDbOrdinateDimension")
			.Pt(13, o => o.FeatureLocation, (o, v) => o.FeatureLocation = v)
			.Pt(14, o => o.LeaderEndpoint, (o, v) => o.LeaderEndpoint = v);

		/// <summary>The kind of a DIMENSION by the low bits of its flags.</summary>
		static DxfMap DimensionKind(DxfRecord r) => (r.Pairs.FirstOrDefault(p => p.Code == 70).Value is string f ? new DxfPair(70, f).AsInt & 7 : 0) switch
		{
			1 => DimAlignedMap,
			2 => DimAngular2LineMap,
			3 => DimDiameterMap,
			4 => DimRadiusMap,
			5 => DimAngular3PtMap,
			6 => DimOrdinateMap,
			_ => DimLinearMap,
		};
	}
}
