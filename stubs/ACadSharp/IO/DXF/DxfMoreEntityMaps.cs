// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO.DXF
{
	/// <summary>The usual groups of leaders, multilines, viewports, images, wipeouts and tolerances.</summary>
	internal static partial class DxfMaps
	{
		static readonly DxfMap<Leader> LeaderMap = E<Leader>("LEADER").Sub("AcDbLeader")
			.Field(3, (w, o, c) => { if (o.Style != null) w.Write(3, o.Style.Name); }, (r, o, c) => o.Style = c.DimensionStyle(r.Current.Value))
			.Bool(71, o => o.ArrowHeadEnabled, (o, v) => o.ArrowHeadEnabled = v)
			.Int(72, o => (long)o.PathType, (o, v) => o.PathType = (LeaderPathType)v)
			.Int(73, o => (long)o.CreationType, (o, v) => o.CreationType = (LeaderCreationType)v)
			.Dbl(40, o => o.TextHeight, (o, v) => o.TextHeight = v)
			.Dbl(41, o => o.TextWidth, (o, v) => o.TextWidth = v)
			.Field(76, (w, o, c) => { w.Write(76, o.Vertices.Count); o.Vertices.ForEach(p => w.Write(10, p)); }, null)
			.Field(10, null, (r, o, c) => o.Vertices.Add(r.Point()))
			.Ref(340, o => o.AssociatedAnnotation, (o, v) => o.AssociatedAnnotation = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Pt(211, o => o.HorizontalDirection, (o, v) => o.HorizontalDirection = v)
			.Covers(nameof(Leader.Style), nameof(Leader.Vertices));

		/// <summary>MLINE: each vertex with its direction and miter, then the parameters of each line of the style.</summary>
		static readonly DxfMap<MLine> MLineMap = E<MLine>("MLINE").Sub("AcDbMline")
			.Field(2, (w, o, c) => { if (o.Style != null) w.Write(2, o.Style.Name); }, null)
			.Ref(340, o => o.Style, (o, v) => o.Style = v)
			.Dbl(40, o => o.ScaleFactor, (o, v) => o.ScaleFactor = v)
			.Int(70, o => (long)o.Justification, (o, v) => o.Justification = (MLineJustification)v)
			.Int(71, o => (long)o.Flags, (o, v) => o.Flags = (MLineFlags)v)
			.Field(72, (w, o, c) => { w.Write(72, o.Vertices.Count); w.Write(73, o.Vertices.FirstOrDefault()?.Segments.Count ?? 0); }, null)
			.Pt(10, o => o.StartPoint, (o, v) => o.StartPoint = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Field(11, (w, o, c) =>
			{
				foreach (var v in o.Vertices)
				{
					w.Write(11, v.Position); w.Write(12, v.Direction); w.Write(13, v.Miter);
					foreach (var g in v.Segments)
					{
						w.Write(74, g.Parameters.Count); g.Parameters.ForEach(x => w.Write(41, x));
						w.Write(75, g.AreaFillParameters.Count); g.AreaFillParameters.ForEach(x => w.Write(42, x));
					}
				}
			}, (r, o, c) =>
			{
				var v = new MLine.Vertex { Position = r.Point(), Direction = r.TakePoint(12), Miter = r.TakePoint(13) };
				while (r.Take(74) is DxfPair n)
				{
					var g = new MLine.Vertex.Segment();
					for (int i = n.AsInt; i > 0; i--) g.Parameters.Add(r.Take(41)?.AsDouble ?? 0);
					for (int i = r.Int(75); i > 0; i--) g.AreaFillParameters.Add(r.Take(42)?.AsDouble ?? 0);
					v.Segments.Add(g);
				}
				o.Vertices.Add(v);
			})
			.Covers(nameof(MLine.Vertices));

		static readonly DxfMap<Viewport> ViewportMap = E<Viewport>("VIEWPORT").Sub("AcDbViewport")
			.Pt(10, o => o.Center, (o, v) => o.Center = v)
			.Dbl(40, o => o.Width, (o, v) => o.Width = v)
			.Dbl(41, o => o.Height, (o, v) => o.Height = v)
			.Int(69, o => o.Id, (o, v) => o.Id = (short)v)
			.Pt2(12, o => o.ViewCenter, (o, v) => o.ViewCenter = v)
			.Pt(16, o => o.ViewDirection, (o, v) => o.ViewDirection = v)
			.Pt(17, o => o.ViewTarget, (o, v) => o.ViewTarget = v)
			.Dbl(45, o => o.ViewHeight, (o, v) => o.ViewHeight = v)
			.Deg(51, o => o.TwistAngle, (o, v) => o.TwistAngle = v)
			.Field(341, (w, o, c) => o.FrozenLayers.ForEach(l => w.Write(341, c.HandleOf(l))),
				(r, o, c) => { ulong h = r.Current.AsHandle; c.Later(() => { if (c.Lookup(h) is Layer l) o.FrozenLayers.Add(l); }); })
			.Int(90, o => (long)o.Status, (o, v) => o.Status = (ViewportStatusFlags)v)
			.Ref(340, o => o.Boundary, (o, v) => o.Boundary = v)
			.Pt(110, o => o.UcsOrigin, (o, v) => o.UcsOrigin = v)
			.Pt(111, o => o.UcsXAxis, (o, v) => o.UcsXAxis = v)
			.Pt(112, o => o.UcsYAxis, (o, v) => o.UcsYAxis = v)
			.Bool(71, o => o.UcsPerViewport, (o, v) => o.UcsPerViewport = v)
			.Covers(nameof(Viewport.FrozenLayers));

		/// <summary>IMAGE and WIPEOUT share the groups of AcDbRasterImage.</summary>
		static DxfMap<T> Image<T>(string name, string marker) where T : RasterImage, new() => E<T>(name).Sub(marker)
			.Pt(10, o => o.InsertPoint, (o, v) => o.InsertPoint = v)
			.Pt(11, o => o.UVector, (o, v) => o.UVector = v)
			.Pt(12, o => o.VVector, (o, v) => o.VVector = v)
			.Pt2(13, o => o.Size, (o, v) => o.Size = v)
			.Ref(340, o => o.Definition, (o, v) => o.Definition = v)
			.Int(70, o => (long)o.Flags, (o, v) => o.Flags = (ImageDisplayFlags)v)
			.Bool(280, o => o.ClippingState, (o, v) => o.ClippingState = v)
			.Int(281, o => o.Brightness, (o, v) => o.Brightness = (byte)v)
			.Int(282, o => o.Contrast, (o, v) => o.Contrast = (byte)v)
			.Int(283, o => o.Fade, (o, v) => o.Fade = (byte)v)
			.Field(91, (w, o, c) => { w.Write(91, o.ClipBoundaryVertices.Count); o.ClipBoundaryVertices.ForEach(p => w.Write(14, p)); }, null)
			.Field(14, null, (r, o, c) => { var p = r.Point(); o.ClipBoundaryVertices.Add(new XY(p.X, p.Y)); })
			.Covers(nameof(RasterImage.ClipBoundaryVertices));

		static readonly DxfMap<RasterImage> ImageMap = Image<RasterImage>("IMAGE", "AcDbRasterImage");

		static readonly DxfMap<Wipeout> WipeoutMap = Image<Wipeout>("WIPEOUT", "AcDbWipeout");

		static readonly DxfMap<Tolerance> ToleranceMap = E<Tolerance>("TOLERANCE").Sub("AcDbFcf")
			.Field(3, (w, o, c) => { if (o.Style != null) w.Write(3, o.Style.Name); }, (r, o, c) => o.Style = c.DimensionStyle(r.Current.Value))
			.Pt(10, o => o.InsertionPoint, (o, v) => o.InsertionPoint = v)
			.Str(1, o => o.Text, (o, v) => o.Text = v)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Pt(11, o => o.Direction, (o, v) => o.Direction = v)
			.Covers(nameof(Tolerance.Style));
	}
}
