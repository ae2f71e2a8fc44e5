// Stand-in for the ACadSharp drawing library (no registry here serves it): written from the
// program's calls, doing the real work.
using ACadSharp.Entities;
using CSMath;
using Path = ACadSharp.Entities.Hatch.BoundaryPath;

namespace ACadSharp.IO.DXF
{
	internal static partial class DxfMaps
	{
		const double Deg = 180 / Math.PI;

		/// <summary>HATCH: the boundary paths, pattern lines, seed points and gradient, group by group in order.</summary>
		static readonly DxfMap<Hatch> HatchMap = E<Hatch>("HATCH").Sub("AcDbHatch")
			.Pt(10, o => new XYZ(0, 0, o.Elevation), (o, v) => o.Elevation = v.Z)
			.Pt(210, o => o.Normal, (o, v) => o.Normal = v)
			.Str(2, o => o.Pattern?.Name ?? "SOLID", (o, v) => o.Pattern = new HatchPattern(v))
			.Bool(70, o => o.IsSolid, (o, v) => o.IsSolid = v)
			.Bool(71, o => o.IsAssociative, (o, v) => o.IsAssociative = v)
			.Field(91, (w, o, c) =>
			{
				w.Write(91, o.Paths.Count);
				foreach (var p in o.Paths) WritePath(w, p, c);
			}, (r, o, c) =>
			{
				for (int n = r.Current.AsInt; n > 0; n--) o.Paths.Add(ReadPath(r, c));
			})
			.Int(75, o => (long)o.Style, (o, v) => o.Style = (HatchStyleType)v)
			.Int(76, o => (long)o.PatternType, (o, v) => o.PatternType = (HatchPatternType)v)
			.Field(52, (w, o, c) => { if (!o.IsSolid) w.Write(52, o.PatternAngle * Deg); }, (r, o, c) => o.PatternAngle = r.Current.AsDouble / Deg)
			.Field(41, (w, o, c) => { if (!o.IsSolid) w.Write(41, o.PatternScale); }, (r, o, c) => o.PatternScale = r.Current.AsDouble)
			.Field(77, (w, o, c) => { if (!o.IsSolid) w.Write(77, o.IsDouble ? 1 : 0); }, (r, o, c) => o.IsDouble = r.Current.AsBool)
			.Field(78, (w, o, c) =>
			{
				if (o.IsSolid) return;
				var lines = o.Pattern?.Lines ?? new List<HatchPattern.Line>();
				w.Write(78, lines.Count);
				foreach (var l in lines)
				{
					w.Write(53, l.Angle * Deg);
					w.Write(43, l.BasePoint.X); w.Write(44, l.BasePoint.Y);
					w.Write(45, l.Offset.X); w.Write(46, l.Offset.Y);
					w.Write(79, l.DashLengths.Count);
					l.DashLengths.ForEach(d => w.Write(49, d));
				}
			}, (r, o, c) =>
			{
				o.Pattern ??= new HatchPattern("");
				for (int n = r.Current.AsInt; n > 0; n--)
				{
					var l = new HatchPattern.Line { Angle = (r.Take(53)?.AsDouble ?? 0) / Deg };
					l.BasePoint = new XY(r.Take(43)?.AsDouble ?? 0, r.Take(44)?.AsDouble ?? 0);
					l.Offset = new XY(r.Take(45)?.AsDouble ?? 0, r.Take(46)?.AsDouble ?? 0);
					for (int d = r.Int(79); d > 0; d--) l.DashLengths.Add(r.Take(49)?.AsDouble ?? 0);
					o.Pattern.Lines.Add(l);
				}
			})
			.Field(98, (w, o, c) =>
			{
				w.Write(98, o.SeedPoints.Count);
				o.SeedPoints.ForEach(p => w.Write(10, p));
			}, (r, o, c) =>
			{
				for (int n = r.Current.AsInt; n > 0 && r.Take(10) != null; n--) { var p = r.Point(); o.SeedPoints.Add(new XY(p.X, p.Y)); }
			})
			.Field(450, (w, o, c) =>
			{
				var g = o.GradientColor;
				if (g == null || !g.Enabled) return;
				w.Write(450, 1); w.Write(451, 0); w.Write(452, g.IsSingleColorGradient ? 1 : 0);
				w.Write(453, g.Colors.Count);
				foreach (var gc in g.Colors)
				{
					w.Write(463, gc.Value);
					w.Write(63, gc.Color.IsTrueColor ? gc.Color.GetApproxIndex() : gc.Color.Index);
					if (gc.Color.IsTrueColor) w.Write(421, gc.Color.TrueColor);
				}
				w.Write(460, g.Angle); w.Write(461, g.Shift); w.Write(462, g.ColorTint); w.Write(470, g.Name);
			}, (r, o, c) => (o.GradientColor ??= new HatchGradientPattern()).Enabled = r.Current.AsBool)
			.Field(452, null, (r, o, c) => o.GradientColor.IsSingleColorGradient = r.Current.AsBool)
			.Field(453, null, (r, o, c) =>
			{
				for (int n = r.Current.AsInt; n > 0; n--)
				{
					var gc = new GradientColor { Value = r.Take(463)?.AsDouble ?? 0 };
					short index = r.Take(63)?.AsShort ?? 0;
					var tc = r.Take(421);
					gc.Color = tc != null ? Color.FromTrueColor((uint)tc.Value.AsInt) : new Color(index);
					o.GradientColor.Colors.Add(gc);
				}
			})
			.Field(460, null, (r, o, c) => o.GradientColor.Angle = r.Current.AsDouble)
			.Field(461, null, (r, o, c) => o.GradientColor.Shift = r.Current.AsDouble)
			.Field(462, null, (r, o, c) => o.GradientColor.ColorTint = r.Current.AsDouble)
			.Field(470, null, (r, o, c) => o.GradientColor.Name = r.Current.Value)
			.Covers(nameof(Hatch.Elevation), nameof(Hatch.Pattern), nameof(Hatch.Paths), nameof(Hatch.PatternAngle), nameof(Hatch.PatternScale),
				nameof(Hatch.IsDouble), nameof(Hatch.SeedPoints), nameof(Hatch.GradientColor));

		static void WritePath(DxfStreamWriter w, Path p, DxfContext c)
		{
			// A path made of one polyline edge is a polyline path, whatever its flags say.
			var flags = p.Flags | (p.Edges.Count == 1 && p.Edges[0] is Path.Polyline ? BoundaryPathFlags.Polyline : 0);
			w.Write(92, (long)flags);
			if (flags.HasFlag(BoundaryPathFlags.Polyline) && p.Edges.FirstOrDefault() is Path.Polyline pl)
			{
				bool bulges = pl.Vertices.Any(v => v.Z != 0);
				w.Write(72, bulges ? 1 : 0); w.Write(73, pl.IsClosed ? 1 : 0); w.Write(93, pl.Vertices.Count);
				foreach (var v in pl.Vertices)
				{
					w.Write(10, new XY(v.X, v.Y));
					if (bulges) w.Write(42, v.Z);
				}
			}
			else
			{
				w.Write(93, p.Edges.Count);
				foreach (var e in p.Edges) WriteEdge(w, e);
			}
			var sources = p.Entities.Where(e => e.Handle != 0).ToList();
			w.Write(97, sources.Count);
			sources.ForEach(e => w.Write(330, e.Handle));
		}

		static void WriteEdge(DxfStreamWriter w, Path.Edge e)
		{
			switch (e)
			{
				case Path.Line l:
					w.Write(72, 1); w.Write(10, l.Start); w.Write(11, l.End);
					break;
				case Path.Arc a:
					w.Write(72, 2); w.Write(10, a.Center); w.Write(40, a.Radius);
					w.Write(50, a.StartAngle * Deg); w.Write(51, a.EndAngle * Deg); w.Write(73, a.CounterClockWise ? 1 : 0);
					break;
				case Path.Ellipse el:
					w.Write(72, 3); w.Write(10, el.Center); w.Write(11, el.MajorAxisEndPoint); w.Write(40, el.RadiusRatio);
					w.Write(50, el.StartAngle * Deg); w.Write(51, el.EndAngle * Deg); w.Write(73, el.CounterClockWise ? 1 : 0);
					break;
				case Path.Spline s:
					w.Write(72, 4); w.Write(94, s.Degree); w.Write(73, s.IsRational ? 1 : 0); w.Write(74, s.IsPeriodic ? 1 : 0);
					w.Write(95, s.Knots.Count); w.Write(96, s.ControlPoints.Count);
					s.Knots.ForEach(k => w.Write(40, k));
					foreach (var p in s.ControlPoints)
					{
						w.Write(10, new XY(p.X, p.Y));
						if (s.IsRational) w.Write(42, p.Z);
					}
					w.Write(97, s.FitPoints.Count);
					s.FitPoints.ForEach(p => w.Write(11, p));
					w.Write(12, s.StartTangent); w.Write(13, s.EndTangent);
					break;
			}
		}

		static XY Xy(DxfRecord r, int code) { var p = r.TakePoint(code); return new XY(p.X, p.Y); }

		static Path ReadPath(DxfRecord r, DxfContext c)
		{
			var p = new Path { Flags = (BoundaryPathFlags)r.Int(92) };
			if (p.Flags.HasFlag(BoundaryPathFlags.Polyline))
			{
				bool bulges = r.Int(72) != 0;
				var pl = new Path.Polyline { IsClosed = r.Int(73) != 0 };
				for (int n = r.Int(93); n > 0; n--)
				{
					var v = Xy(r, 10);
					pl.Vertices.Add(new XYZ(v.X, v.Y, bulges ? r.Take(42)?.AsDouble ?? 0 : 0));
				}
				p.Edges.Add(pl);
			}
			else
				for (int n = r.Int(93); n > 0; n--) p.Edges.Add(ReadEdge(r));
			for (int n = r.Int(97); n > 0; n--)
			{
				ulong h = r.Handle(330);
				c.Later(() => { if (c.Lookup(h) is Entity e) p.Entities.Add(e); });
			}
			return p;
		}

		static Path.Edge ReadEdge(DxfRecord r)
		{
			switch (r.Int(72))
			{
				case 1:
					return new Path.Line { Start = Xy(r, 10), End = Xy(r, 11) };
				case 2:
					return new Path.Arc
					{
						Center = Xy(r, 10), Radius = r.Take(40)?.AsDouble ?? 0, StartAngle = (r.Take(50)?.AsDouble ?? 0) / Deg,
						EndAngle = (r.Take(51)?.AsDouble ?? 0) / Deg, CounterClockWise = r.Int(73) != 0,
					};
				case 3:
					return new Path.Ellipse
					{
						Center = Xy(r, 10), MajorAxisEndPoint = Xy(r, 11), RadiusRatio = r.Take(40)?.AsDouble ?? 0,
						StartAngle = (r.Take(50)?.AsDouble ?? 0) / Deg, EndAngle = (r.Take(51)?.AsDouble ?? 0) / Deg,
						CounterClockWise = r.Int(73) != 0,
					};
				default:
					var s = new Path.Spline { Degree = r.Int(94), IsRational = r.Int(73) != 0, IsPeriodic = r.Int(74) != 0 };
					int knots = r.Int(95), points = r.Int(96);
					for (; knots > 0; knots--) s.Knots.Add(r.Take(40)?.AsDouble ?? 0);
					for (; points > 0; points--)
					{
						var v = Xy(r, 10);
						s.ControlPoints.Add(new XYZ(v.X, v.Y, s.IsRational ? r.Take(42)?.AsDouble ?? 1 : 0));
					}
					for (int n = r.Int(97); n > 0; n--) s.FitPoints.Add(Xy(r, 11));
					if (r.Take(12) != null) { var t = r.Point(); s.StartTangent = new XY(t.X, t.Y); }
					if (r.Take(13) != null) { var t = r.Point(); s.EndTangent = new XY(t.X, t.Y); }
					return s;
			}
		}
	}
}
