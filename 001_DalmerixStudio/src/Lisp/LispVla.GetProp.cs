/*
 * Reads VLA (vla-get-*) properties for AutoLISP from ACadSharp drawing objects. GetProp
 * upper-cases the property name and sends wrapper objects that hold no drawing object
 * (application, document and collection kinds) to GetSpecial. Otherwise it runs the lookup through
 * h.Ui, trying in turn: properties common to every object, GetProp2, layer, block record and other
 * named-object properties, curve properties, then entity properties by concrete type, and finally
 * GetEnt2. A name that matches nothing raises a LispError with the ActiveX "unknown name" message.
 * HatchArea, AlignCode and Coll are helpers for hatch area, text alignment codes and collection
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio.Lisp;

/// <summary>
/// ActiveX/VLA cho AutoLISP.
/// </summary>
public static partial class LispVla
{
  // ── Đọc thuộc tính VLA (vla-get-*) ────────────────────────────────────
  static object GetProp(ILispHost h, object target, string prop)
  {
    // Upper-casing makes property matching case-insensitive; a null prop throws here before any
    // lookup.
    string? p = prop.ToUpperInvariant();
    // vla-get-ActiveDocument trên đối tượng trống → đối tượng tài liệu
    if (target is VlaObject v && v.Obj == null) return GetSpecial(h, v, p);
    var o = ObjOf(target);
    // The whole lookup runs inside the delegate passed to h.Ui, and its return value becomes
    // GetProp's result.
    return h.Ui(() =>
    {
      // These common properties are checked first, so they win over any same-named case in the
      // type-specific switches below.
      switch (p)
      {
        case "OBJECTNAME": return AcName(o);
        case "HANDLE": return o.Handle.ToString("X");
        // The handle is masked to 31 bits so the id always fits a non-negative int; for example,
        // handle 0x1A3 gives 419.
        case "OBJECTID": return (int)(o.Handle & 0x7fffffff);
        // An object with no owner yields nil rather than an id.
        case "OWNERID": return o.Owner == null ? null : (int)(o.Owner.Handle & 0x7fffffff);
        case "DOCUMENT": return new VlaObject(null, "DOC");
        case "APPLICATION": return new VlaObject(null, "ACAD");
        case "HASEXTENSIONDICTIONARY": return BoolToVariant(o.XDictionary != null);
      }
      // GetProp2 is asked before the layer, block and entity switches, so a property it answers
      // overrides theirs.
      if (GetProp2(h, o, p, out var r)) return r;
      if (o is Layer l) switch (p)
        {
          case "NAME": return l.Name;
          case "COLOR": return LispDxf.Aci(l.Color);
          case "LAYERON": return BoolToVariant(l.IsOn);
          case "FREEZE": return BoolToVariant(l.Flags.HasFlag(LayerFlags.Frozen));
          case "LOCK": return BoolToVariant(l.Flags.HasFlag(LayerFlags.Locked));
          // A layer with no linetype reports "Continuous", whereas entities report "ByLayer".
          case "LINETYPE": return l.LineType?.Name ?? "Continuous";
          // Casting through short keeps the lineweight's signed value, so negative special codes
          // stay negative in the int.
          case "LINEWEIGHT": return (int)(short)l.LineWeight;
          case "PLOTTABLE": return BoolToVariant(l.PlotFlag);
          case "TRUECOLOR": return ColorObj(l.Color);
        }
      if (o is BlockRecord br) switch (p)
        {
          case "NAME": return br.Name;
          // Counting enumerates every entity of the block, so cost grows with block size.
          case "COUNT": return br.Entities.Count();
          case "ISXREF": return BoolToVariant(br.Flags.HasFlag(BlockTypeFlags.XRef));
          // A record counts as a layout purely by its name prefix, compared case-insensitively.
          case "ISLAYOUT": return BoolToVariant(br.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase)
                                    || br.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase));
          case "ISDYNAMICBLOCK": return BoolToVariant(br.IsDynamic);
          // A record with no block entity reports the origin 0,0,0.
          case "ORIGIN": return PointToVariant(br.BlockEntity?.BasePoint ?? XYZ.Zero);
        }
      // Only NAME is served for other table entries. Any other property falls to the next checks
      // and throws, because these are not entities.
      if (o is TableEntry te && p == "NAME") return te.Name;      // STYLE/LTYPE/DIMSTYLE/VIEW/UCS/VPORT/APPID
      if (o is NonGraphicalObject ngo && p == "NAME") return ngo.Name ?? "";
      if (o is not Entity e) throw new LispError("ActiveX Server returned the error: unknown name: " + prop);
      switch (p)
      {
        // An entity with no layer reports layer "0".
        case "LAYER": return e.Layer == null ? "0" : e.Layer.Name;
        case "COLOR": return LispDxf.Aci(e.Color);
        case "LINETYPE": return e.LineType?.Name ?? "ByLayer";
        case "LINEWEIGHT": return (int)(short)e.LineWeight;
        case "LINETYPESCALE": return e.LineTypeScale;
        case "VISIBLE": return BoolToVariant(!e.IsInvisible);
        case "TRUECOLOR": return ColorObj(e.Color);
        default:
          // Curve-level properties are tried before the per-type switches, so they take precedence
          // for any entity CurveOf turns into a curve.
          if (CurveOf(e) is Curve c)
            switch (p)
            {
              case "LENGTH":
                // This is false only for a full circle, which breaks out without a LENGTH. It then
                // reaches GetEnt2 or the error, since the Circle case below has no LENGTH either.
                if (e is not Circle || e is Arc) return Total(c);
                break;
              case "AREA": return Area(c);
              case "CLOSED": return BoolToVariant(c.Closed);
              case "CIRCUMFERENCE": return Total(c);
              case "ARCLENGTH": return Total(c);
            }
          switch (e)
          {
            case Line ln:
              switch (p)
              {
                case "STARTPOINT": return PointToVariant(ln.StartPoint);
                case "ENDPOINT": return PointToVariant(ln.EndPoint);
                // The angle is shifted into [0, 2π); for example, a line from (0,0) to (0,-1)
                // gives Atan2 = -π/2, returned as 3π/2.
                case "ANGLE": { double aa = Math.Atan2(ln.EndPoint.Y - ln.StartPoint.Y, ln.EndPoint.X - ln.StartPoint.X); return aa < 0 ? aa + 2 * Math.PI : aa; }
                case "DELTA": return PointToVariant(ln.EndPoint - ln.StartPoint);
                case "NORMAL": return PointToVariant(ln.Normal);
                case "THICKNESS": return ln.Thickness;
              }
              break;
            // Arc is matched before Circle, so arcs get their own cases instead of the circle
            // ones.
            case Arc ar:
              switch (p)
              {
                // End points are computed in the XY plane from center, radius and angle, keeping
                // the center's Z.
                case "STARTPOINT": return PointToVariant(new XYZ(ar.Center.X + ar.Radius * Math.Cos(ar.StartAngle), ar.Center.Y + ar.Radius * Math.Sin(ar.StartAngle), ar.Center.Z));
                case "ENDPOINT": return PointToVariant(new XYZ(ar.Center.X + ar.Radius * Math.Cos(ar.EndAngle), ar.Center.Y + ar.Radius * Math.Sin(ar.EndAngle), ar.Center.Z));
                case "CENTER": return PointToVariant(ar.Center);
                case "RADIUS": return ar.Radius;
                case "STARTANGLE": return ar.StartAngle;
                case "ENDANGLE": return ar.EndAngle;
                case "TOTALANGLE":
                  // A sweep of zero or less is raised by full turns; for example, start 6.109 and
                  // end 0.1745 give -5.934, then 0.349 (20°). Equal angles give a full 2π.
                  double sweep = ar.EndAngle - ar.StartAngle;
                  while (sweep <= 0) sweep += 2 * Math.PI;
                  return sweep;
              }
              break;
            case Circle cc:
              switch (p) { case "CENTER": return PointToVariant(cc.Center); case "RADIUS": return cc.Radius; case "DIAMETER": return 2 * cc.Radius; }
              break;
            case LwPolyline lw:
              switch (p)
              {
                // Vertices are flattened to x1,y1,x2,y2,…; bulges and Z are not included.
                case "COORDINATES": return DoublesToVariant(lw.Vertices.SelectMany(v => new double[] { v.Location.X, v.Location.Y }));
                case "ELEVATION": return lw.Elevation;
                case "CONSTANTWIDTH": return lw.ConstantWidth;
                case "NORMAL": return PointToVariant(lw.Normal);
              }
              break;
            case TextEntity tx:
              switch (p)
              {
                case "TEXTSTRING": return tx.Value ?? "";
                // A text that is neither an attribute nor an attribute definition yields nil.
                case "TAGSTRING": return tx is AttributeEntity a ? a.Tag : (tx as AttributeDefinition)?.Tag;
                case "PROMPTSTRING": return (tx as AttributeDefinition)?.Prompt;
                case "HEIGHT": return tx.Height;
                case "ROTATION": return tx.Rotation;
                case "INSERTIONPOINT": return PointToVariant(tx.InsertPoint);
                case "TEXTALIGNMENTPOINT": return PointToVariant(tx.AlignmentPoint);
                case "STYLENAME": return tx.Style?.Name ?? "Standard";
                case "SCALEFACTOR": return tx.WidthFactor;
                case "OBLIQUEANGLE": return tx.ObliqueAngle;
                case "ALIGNMENT": return AlignCode(tx);
              }
              break;
            case MText mt:
              switch (p)
              {
                case "TEXTSTRING": return mt.Value ?? "";
                case "HEIGHT": return mt.Height;
                case "WIDTH": return mt.RectangleWidth;
                case "INSERTIONPOINT": return PointToVariant(mt.InsertPoint);
                // Rotation is taken from the direction vector stored in AlignmentPoint, so it lies
                // in (-π, π], not in [0, 2π) as for lines.
                case "ROTATION": return Math.Atan2(mt.AlignmentPoint.Y, mt.AlignmentPoint.X);
                case "STYLENAME": return mt.Style?.Name ?? "Standard";
                case "ATTACHMENTPOINT": return (int)mt.AttachmentPoint;
                case "LINESPACINGFACTOR": return mt.LineSpacing;
              }
              break;
            case Insert ins:
              switch (p)
              {
                case "NAME": return ins.Block?.Name ?? "";
                // The name of the dynamic block definition is preferred, then the block's own
                // name, then "".
                case "EFFECTIVENAME": return DynBlock.Definition(ins)?.Name ?? ins.Block?.Name ?? "";
                case "INSERTIONPOINT": return PointToVariant(ins.InsertPoint);
                case "ROTATION": return ins.Rotation;
                // The effective scale factors return the same stored scales as the plain ones.
                case "XSCALEFACTOR": case "XEFFECTIVESCALEFACTOR": return ins.XScale;
                case "YSCALEFACTOR": case "YEFFECTIVESCALEFACTOR": return ins.YScale;
                case "ZSCALEFACTOR": case "ZEFFECTIVESCALEFACTOR": return ins.ZScale;
                case "HASATTRIBUTES": return BoolToVariant(ins.Attributes.Any());
                case "ISDYNAMICBLOCK": return BoolToVariant(DynBlock.Definition(ins) != null);
                case "NORMAL": return PointToVariant(ins.Normal);
              }
              break;
            case Hatch hh:
              switch (p)
              {
                case "PATTERNNAME": return hh.Pattern?.Name ?? "";
                case "PATTERNSCALE": return hh.PatternScale;
                case "PATTERNANGLE": return hh.PatternAngle;
                case "AREA": return HatchArea(hh);
                case "ASSOCIATIVEHATCH": return BoolToVariant(hh.IsAssociative);
                case "NUMBEROFLOOPS": return hh.Paths.Count;
              }
              break;
            case Dimension dim:
              switch (p)
              {
                // Any exception from the Measurement getter is swallowed and reported as 0.0.
                case "MEASUREMENT": try { return dim.Measurement; } catch { return 0.0; }
                case "TEXTOVERRIDE": return dim.Text ?? "";
                case "STYLENAME": return dim.Style?.Name ?? "Standard";
                case "TEXTPOSITION": return PointToVariant(dim.TextMiddlePoint);
              }
              break;
            case Point pt: if (p == "COORDINATES") return PointToVariant(pt.Location); break;
            case Ellipse el:
              switch (p)
              {
                case "CENTER": return PointToVariant(el.Center);
                case "MAJORAXIS": return PointToVariant(el.MajorAxisEndPoint);
                case "RADIUSRATIO": return el.RadiusRatio;
                case "STARTPARAMETER": return el.StartParameter;
                case "ENDPARAMETER": return el.EndParameter;
              }
              break;
          }
          // GetEnt2 is the last chance for entity properties not matched above.
          if (GetEnt2(h, e, p, out var r2)) return r2;
          throw new LispError("ActiveX Server returned the error: unknown name: " + prop);
      }
    });
  }

  /// <summary>
  /// Maps the text's horizontal and vertical alignment values to one alignment code.
  /// </summary>
  static int AlignCode(TextEntity t)
  {
    int hIdx = (int)t.HorizontalAlignment, vIdx = (int)t.VerticalAlignment;
    // On vertical value 0, horizontal values 0 to 4 are returned unchanged, and any other value
    // gives 5.
    if (vIdx == 0) return hIdx == 4 ? 4 : hIdx == 3 ? 3 : hIdx == 2 ? 2 : hIdx == 1 ? 1 : hIdx == 0 ? 0 : 5;
    // Otherwise the code is 6 + (3 - v)·3 + min(h, 2); for example, v = 3, h = 1 gives 7, and v =
    // 1, h = 2 gives 14. Horizontal values above 2 count as 2.
    return 6 + (3 - vIdx) * 3 + Math.Min(hIdx, 2);
  }
  // Diện tích Hatch: Shoelace, vòng ngoài trừ đi các lỗ.
  // Cạnh cung xấp xỉ bằng 64 đoạn thẳng.
  static double HatchArea(Hatch h)
  {
    // outer and inner sum the absolute loop areas of external and other paths, fill is the signed
    // total, and any records whether an external path was seen.
    double outer = 0, inner = 0, fill = 0; bool any = false;
    foreach (var path in h.Paths)
    {
      double loop = 0;
      foreach (var ed in path.Edges)
        if (ed is Hatch.BoundaryPath.Polyline pl)
        {
          var vs = pl.Vertices.ToList(); int n = vs.Count;
          if (n >= 2)
            for (int i = 0; i < (pl.IsClosed ? n : n - 1); i++)
            {
              var p = vs[i]; var q = vs[(i + 1) % n];
              // The vertex Z value is passed as the bulge of the segment from p to q.
              var sg = Seg.Bulge(p.X, p.Y, q.X, q.Y, p.Z);
              loop += (sg.X0 * sg.Y1 - sg.X1 * sg.Y0) / 2;
              // For an arc segment, the circular segment area R²(θ − sin θ)/2 is added to the
              // chord's shoelace term.
              if (sg.IsArc) loop += sg.R * sg.R * (sg.Sw - Math.Sin(sg.Sw)) / 2;
            }
        }
        else if (ed is Hatch.BoundaryPath.Line ln) loop += (ln.Start.X * ln.End.Y - ln.End.X * ln.Start.Y) / 2;
        else if (ed is Hatch.BoundaryPath.Arc ar)
        {
          // The end angle is lifted past the start. For clockwise edges both angles are then
          // negated, so the samples run clockwise.
          double a0 = ar.StartAngle, a1 = ar.EndAngle; if (a1 < a0) a1 += 2 * Math.PI; if (!ar.CounterClockWise) { a0 = -a0; a1 = -a1; }
          // The arc is replaced by 64 chords, so its area is slightly underestimated.
          const int n = 64;
          for (int i = 0; i < n; i++)
          {
            double t0 = a0 + (a1 - a0) * i / n, t1 = a0 + (a1 - a0) * (i + 1) / n;
            double x0 = ar.Center.X + ar.Radius * Math.Cos(t0), y0 = ar.Center.Y + ar.Radius * Math.Sin(t0);
            double x1 = ar.Center.X + ar.Radius * Math.Cos(t1), y1 = ar.Center.Y + ar.Radius * Math.Sin(t1);
            loop += (x0 * y1 - x1 * y0) / 2;
          }
        }
      fill += loop;
      // The External flag alone decides whether a loop adds to the outer or the inner total.
      if (path.Flags.HasFlag(BoundaryPathFlags.External)) { any = true; outer += Math.Abs(loop); }
      else inner += Math.Abs(loop);
    }
    // With no external loop, opposite windings cancel in the signed sum; for example, a 100 loop
    // and a reversed 20 hole give 80.
    if (!any) return Math.Abs(fill);
    // With external loops, holes are subtracted and the result is clamped at 0; for example, 100 −
    // 20 = 80, and holes totalling 120 give 0.
    return Math.Max(0, outer - inner);
  }

  /// <summary>
  /// Answers properties of wrapper objects that hold no drawing object, choosing by Kind after
  /// GetSpecial2 has had the first chance.
  /// </summary>
  static object GetSpecial(ILispHost h, VlaObject vo, string p)
  {
    if (GetSpecial2(h, vo, p, out var r)) return r;
    switch (vo.Kind)
    {
      case "ACAD":
        if (p == "ACTIVEDOCUMENT") return new VlaObject(null, "DOC");
        // Version and name are constant strings, not read from the drawing.
        if (p == "VERSION") return "24.2s (Lorlefen)";
        if (p == "NAME") return "Lorlefen";
        if (p == "DOCUMENTS") return new VlaObject(null, "DOCS");
        if (p == "PREFERENCES") return new VlaObject(null, "PREFS");
        break;
      case "DOC":
        switch (p)
        {
          case "MODELSPACE": return h.Ui(() => new VlaObject(DocOf(h, vo).ModelSpace));
          // A tagged document uses its own paper space, and an untagged one uses ActivePaper.
          case "PAPERSPACE": return h.Ui(() => new VlaObject(vo.Tag != null ? DocOf(h, vo).PaperSpace : ActivePaper(h)));
          case "ACTIVELAYER": return h.Ui(() => new VlaObject(h.Ctx.Ed.CurrentLayer));
          // Collection wrappers carry the document's Tag, so Coll later resolves the same
          // document.
          case "LAYERS": return new VlaObject(null, "LAYERS", vo.Tag);
          case "BLOCKS": return new VlaObject(null, "BLOCKS", vo.Tag);
          case "TEXTSTYLES": return new VlaObject(null, "STYLES", vo.Tag);
          case "LINETYPES": return new VlaObject(null, "LTYPES", vo.Tag);
          case "DIMSTYLES": return new VlaObject(null, "DIMSTYLES", vo.Tag);
          case "UTILITY": return new VlaObject(null, "UTIL");
          // The document name comes from the DWGNAME system variable.
          case "NAME": return LispCad.GetVar(DummyCtx(h), "DWGNAME", false);
          case "FULLNAME": return h.Ui(() => XrefCache.HostPath(h.Ctx.Doc) ?? "");
          case "PATH":
            // The directory of the host path, or "" when no path is known.
            return h.Ui(() => { var f = XrefCache.HostPath(h.Ctx.Doc); return f == null ? "" : Path.GetDirectoryName(f)!; });
          // Returns 0 in paper space and 1 in model space.
          case "ACTIVESPACE": return h.Ui(() => h.Ctx.Ed.InPaper ? 0 : 1);
          case "APPLICATION": return new VlaObject(null, "ACAD");
        }
        break;
      case "LAYERS":
      case "BLOCKS":
      case "STYLES":
      case "LTYPES":
      case "DIMSTYLES":
        // COUNT builds the full wrapped list through Coll just to count it.
        if (p == "COUNT") return h.Ui(() => Coll(h, vo).Count);
        break;
    }
    // Unlike GetProp, this message shows the upper-cased name.
    throw new LispError("ActiveX Server returned the error: unknown name: " + p);
  }

  /// <summary>
  /// Returns the host's own context.
  /// </summary>
  static ScriptCtx DummyCtx(ILispHost h) => h.Ctx;

  /// <summary>
  /// Lists a collection's members as VlaObject wrappers, using Coll2's list whenever it returns
  /// one.
  /// </summary>
  static List<object> Coll(ILispHost h, VlaObject vo)
  {
    var e = Coll2(h, vo); if (e != null) return e;
    var doc = DocOf(h, vo);
    switch (vo.Kind)
    {
      case "LAYERS": return doc.Layers.Select(x => (object)new VlaObject(x)).ToList();
      case "BLOCKS": return doc.BlockRecords.Select(x => (object)new VlaObject(x)).ToList();
      case "STYLES": return doc.TextStyles.Select(x => (object)new VlaObject(x)).ToList();
      case "LTYPES": return doc.LineTypes.Select(x => (object)new VlaObject(x)).ToList();
      case "DIMSTYLES": return doc.DimensionStyles.Select(x => (object)new VlaObject(x)).ToList();
      default:
        // A wrapper around a block record, such as the one MODELSPACE returns, lists the record's
        // entities.
        if (vo.Obj is BlockRecord br) return br.Entities.Select(x => (object)new VlaObject(x)).ToList();
        throw new LispError("không phải tập hợp: " + LispLib.P(vo));
    }
  }
}
