// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Blocks;
using ACadSharp.Tables;

namespace ACadSharp.IO.DXF
{
	internal static partial class DxfMaps
	{
		/// <summary>The groups every table entry starts with; an entry is made with its name by the reader.</summary>
		static DxfMap<T> T<T>(string name, string marker, bool flags = true) where T : TableEntry
		{
			var m = new DxfMap<T>(name).Sub("AcDbSymbolTableRecord").Sub(marker).Str(2, o => o.Name, (o, v) => o.Name = v);
			return flags ? m.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (StandardFlags)v) : m;
		}

		static readonly DxfMap<Layer> LayerMap = T<Layer>("LAYER", "AcDbLayerTableRecord", false)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (LayerFlags)v)
			// An off layer keeps its colour negative.
			.Field(62, (w, o, c) =>
			{
				short index = o.Color.IsTrueColor ? o.Color.GetApproxIndex() : o.Color.Index;
				w.Write(62, o.IsOn ? index : -index);
				if (o.Color.IsTrueColor) w.Write(420, o.Color.TrueColor);
			}, (r, o, c) =>
			{
				short index = r.Current.AsShort;
				o.IsOn = index >= 0;
				var tc = r.Take(420);
				o.Color = tc != null ? Color.FromTrueColor((uint)tc.Value.AsInt) : new Color(Math.Abs(index));
			})
			.Field(6, (w, o, c) => w.Write(6, o.LineType?.Name ?? "Continuous"), (r, o, c) => o.LineType = c.LineType(r.Current.Value))
			.Bool(290, o => o.PlotFlag, (o, v) => o.PlotFlag = v)
			.Int(370, o => (long)o.LineWeight, (o, v) => o.LineWeight = (LineWeightType)v)
			.Covers(nameof(Layer.Color), nameof(Layer.IsOn), nameof(Layer.LineType), nameof(Layer.IsPlottable));

		static readonly DxfMap<LineType> LineTypeMap = T<LineType>("LTYPE", "AcDbLinetypeTableRecord")
			.Str(3, o => o.Description, (o, v) => o.Description = v)
			.Int(72, o => 65, null)
			.Field(73, (w, o, c) =>
			{
				var segments = o.Segments.ToList();
				w.Write(73, segments.Count);
				w.Write(40, o.PatternLength);
				foreach (var s in segments)
				{
					w.Write(49, s.Length);
					w.Write(74, (long)s.Flags);
					if (s.Flags == LinetypeShapeFlags.None) continue;
					w.Write(75, s.ShapeNumber);
					if (s.Style != null) w.Write(340, c.HandleOf(s.Style));
					w.Write(46, s.Scale);
					w.Write(50, s.Rotation * 180 / Math.PI);
					w.Write(44, s.Offset.X);
					w.Write(45, s.Offset.Y);
					if (!string.IsNullOrEmpty(s.Text)) w.Write(9, s.Text);
				}
			}, null)
			.Field(49, null, (r, o, c) =>
			{
				var s = new LineType.Segment { Length = r.Current.AsDouble, Flags = (LinetypeShapeFlags)r.Int(74) };
				if (r.Take(75) is DxfPair n) s.ShapeNumber = n.AsShort;
				if (r.Take(340) is DxfPair st) { ulong h = st.AsHandle; c.Later(() => s.Style = c.Lookup(h) as TextStyle); }
				s.Scale = r.Take(46)?.AsDouble ?? 1;
				s.Rotation = (r.Take(50)?.AsDouble ?? 0) * Math.PI / 180;
				s.Offset = new CSMath.XY(r.Take(44)?.AsDouble ?? 0, r.Take(45)?.AsDouble ?? 0);
				s.Text = r.Take(9)?.Value ?? "";
				o.AddSegment(s);
			});

		static readonly DxfMap<TextStyle> TextStyleMap = T<TextStyle>("STYLE", "AcDbTextStyleTableRecord")
			.Dbl(40, o => o.Height, (o, v) => o.Height = v)
			.Dbl(41, o => o.Width, (o, v) => o.Width = v)
			.Deg(50, o => o.ObliqueAngle, (o, v) => o.ObliqueAngle = v)
			.Int(71, o => (long)o.MirrorFlag, (o, v) => o.MirrorFlag = (Entities.TextMirrorFlag)v)
			.Dbl(42, o => o.LastHeight, (o, v) => o.LastHeight = v)
			.Str(3, o => o.Filename, (o, v) => o.Filename = v)
			.Str(4, o => o.BigFontFilename, (o, v) => o.BigFontFilename = v);

		/// <summary>
		/// Only the scale, arrow, extension-line, text-height, linear-scale, gap and decimal-places
		/// groups are mapped here, so any other dimension variable in a DIMSTYLE record is neither
		/// read nor written back, unlike ACadSharp, which carries the full set of DIMSTYLE groups.
		/// </summary>
		static readonly DxfMap<DimensionStyle> DimensionStyleMap = T<DimensionStyle>("DIMSTYLE", "AcDbDimStyleTableRecord")
			.Dbl(40, o => o.ScaleFactor, (o, v) => o.ScaleFactor = v)
			.Dbl(41, o => o.ArrowSize, (o, v) => o.ArrowSize = v)
			.Dbl(42, o => o.ExtensionLineOffset, (o, v) => o.ExtensionLineOffset = v)
			.Dbl(44, o => o.ExtensionLineExtension, (o, v) => o.ExtensionLineExtension = v)
			.Dbl(140, o => o.TextHeight, (o, v) => o.TextHeight = v)
			.Dbl(144, o => o.LinearScaleFactor, (o, v) => o.LinearScaleFactor = v)
			.Dbl(147, o => o.DimensionLineGap, (o, v) => o.DimensionLineGap = v)
			.Int(271, o => o.DecimalPlaces, (o, v) => o.DecimalPlaces = (short)v);

		static readonly DxfMap<AppId> AppIdMap = T<AppId>("APPID", "AcDbRegAppTableRecord");

		/// <summary>
		/// Only the corners, centre, view direction, target, view height and aspect ratio are
		/// mapped, so a viewport's other settings are dropped on reading and not written, unlike
		/// ACadSharp, which maps many more VPORT groups.
		/// </summary>
		static readonly DxfMap<VPort> VPortMap = T<VPort>("VPORT", "AcDbViewportTableRecord")
			.Pt2(10, o => o.BottomLeft, (o, v) => o.BottomLeft = v)
			.Pt2(11, o => o.TopRight, (o, v) => o.TopRight = v)
			.Pt2(12, o => o.Center, (o, v) => o.Center = v)
			.Pt(16, o => o.Direction, (o, v) => o.Direction = v)
			.Pt(17, o => o.Target, (o, v) => o.Target = v)
			.Dbl(40, o => o.ViewHeight, (o, v) => o.ViewHeight = v)
			.Dbl(41, o => o.AspectRatio, (o, v) => o.AspectRatio = v);

		static readonly DxfMap<View> ViewMap = T<View>("VIEW", "AcDbViewTableRecord")
			.Dbl(40, o => o.Height, (o, v) => o.Height = v)
			.Pt2(10, o => o.Center, (o, v) => o.Center = v)
			.Dbl(41, o => o.Width, (o, v) => o.Width = v)
			.Pt(11, o => o.Direction, (o, v) => o.Direction = v)
			.Pt(12, o => o.Target, (o, v) => o.Target = v)
			.Dbl(42, o => o.LensLength, (o, v) => o.LensLength = v)
			.Int(71, o => (long)o.ViewMode, (o, v) => o.ViewMode = (ViewModeType)v);

		static readonly DxfMap<UCS> UcsMap = T<UCS>("UCS", "AcDbUCSTableRecord")
			.Pt(10, o => o.Origin, (o, v) => o.Origin = v)
			.Pt(11, o => o.XAxis, (o, v) => o.XAxis = v)
			.Pt(12, o => o.YAxis, (o, v) => o.YAxis = v)
			.Dbl(146, o => o.Elevation, (o, v) => o.Elevation = v);

		/// <summary>The entities of a block follow its BLOCK record; the record holds the rest.</summary>
		static readonly DxfMap<BlockRecord> BlockRecordMap = T<BlockRecord>("BLOCK_RECORD", "AcDbBlockTableRecord")
			.Covers(nameof(BlockRecord.Entities), nameof(BlockRecord.BlockEntity), nameof(BlockRecord.BlockEnd));

		static readonly DxfMap<Block> BlockMap = new DxfMap<Block>("BLOCK", () => EntityMap, () => new Block()).Sub("AcDbBlockBegin")
			.Field(2, (w, o, c) => w.Write(2, c.BlockName), null)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (BlockTypeFlags)v)
			.Pt(10, o => o.BasePoint, (o, v) => o.BasePoint = v)
			.Field(3, (w, o, c) => w.Write(3, c.BlockName), null)
			.Str(1, o => o.XRefPath, (o, v) => o.XRefPath = v)
			.Str(4, o => o.Comments, (o, v) => o.Comments = v);
	}
}
