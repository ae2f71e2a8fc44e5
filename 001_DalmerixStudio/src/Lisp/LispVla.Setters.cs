/*
 * Small holder classes that each capture one value (a name, code, point, flag or delegate) and
 * apply it to a layout, entity, text style, block or set of dynamic block values through a single
 * method, so callers can pass that method around as a delegate. Some holders pair an apply method
 * with a restore method that writes back a captured old value, and several share an ObjectHandle
 * or DynPropTarget so different steps act on the same object. Most entity setters cast to a
 * specific entity type, while the attribute setters skip entities of other types.
 * AutomationHandlers forwards calls to stored delegates and implements opening a drawing into a
 * DbxDoc and adding named items to collections, doing that work inside Host.Ui.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;

namespace Dalmerix.Studio.Lisp;

public static partial class LispVla
{
    /// <summary>
    /// Applies a linetype by building a one-pair list with group code 6 and passing it to
    /// LispDxf.Apply against Context.Document, instead of assigning the entity's linetype property
    /// directly; Context must be set before ApplyLinetype runs.
    /// </summary>
    private sealed class EntityLinetypeEdit
    {
        public string LinetypeName;
        public AddContext Context;

        internal void ApplyLinetype(Entity x)
        {
            LispDxf.Apply(Context.Document, x, LispLib.List(new object[] { new Cons(6, LinetypeName) }), false);
        }
    }

    private sealed class EntityLineweightEdit
    {
        public int LineWeightCode;

        internal void SetLineWeight(Entity x)
        {
            // The int code is narrowed to short before the enum cast, so only codes within short
            // range keep their numeric value.
            x.LineWeight = (LineWeightType)(short)LineWeightCode;
        }
    }

    private sealed class DynPropReader
    {
        public DynRef Reference;

        internal object GetValue() => DynValue(Reference);

        internal object GetAllowed() => DynAllowed(Reference);

        /// <summary>
        /// Returns 2 for XY or Point properties and 1 for Angle. Any other kind, or a reference
        /// that FindDyn cannot resolve to a property, gives 0.
        /// </summary>
        internal object GetKindCode()
        {
            DynBlock.Prop p = FindDyn(Reference);
            if (p == null) return 0;
            if (p.Kind == DynBlock.PropKind.XY || p.Kind == DynBlock.PropKind.Point) return 2;
            return p.Kind == DynBlock.PropKind.Angle ? 1 : 0;
        }
    }

    private sealed class LayoutAssigner
    {
        public Layout PaperLayout;

        internal object SelectRunLayout()
        {
            // Writes the shared runLayout field: a paper-space layout is stored, and a model-space
            // layout clears runLayout to null. The null return is the call's result value.
            runLayout = PaperLayout.IsPaperSpace ? PaperLayout : null;
            return null;
        }
    }

    /// <summary>
    /// Shared holder that lets the rename, base-point and text-style restorers reach the same block
    /// record or text style through one reference.
    /// </summary>
    private sealed class ObjectHandle
    {
        public BlockRecord Block;
        public TextStyle Style;
    }

    private sealed class PlotTypeSetter
    {
        public int PlotTypeCode;

        internal void SetPlotType(Layout x)
        {
            x.PlotType = (PlotType)PlotTypeCode;
        }
    }

    private sealed class ConfigNameSetter
    {
        public string PrinterName;

        internal void SetPrinterName(Layout x)
        {
            x.SystemPrinterName = PrinterName;
        }
    }

    private sealed class MediaNameSetter
    {
        public string PaperSizeName;

        internal void SetPaperSize(Layout x)
        {
            x.PaperSize = PaperSizeName;
        }
    }

    private sealed class PlotOriginSetter
    {
        public XYZ Origin;

        internal void SetPlotOrigin(Layout x)
        {
            x.PlotOriginX = Origin.X;
            x.PlotOriginY = Origin.Y;
        }
    }

    /// <summary>
    /// ApplyNewName and RestoreOldName form a do/undo pair on Handle.Block. The old name must be
    /// captured before ApplyNewName runs, or restoring writes back the new name.
    /// </summary>
    private sealed class BlockNameRenamer
    {
        public string NewName;
        public string old;
        public ObjectHandle Handle;

        internal void ApplyNewName()
        {
            Handle.Block.Name = NewName;
        }

        internal void RestoreOldName()
        {
            Handle.Block.Name = old;
        }
    }

    /// <summary>
    /// Same do/undo pattern for the block's base point: old must hold the base point from before
    /// ApplyBasePoint so RestoreBasePoint can put it back.
    /// </summary>
    private sealed class BlockBasePointRestorer
    {
        public XYZ BasePoint;
        public XYZ old;
        public ObjectHandle Target;

        internal void ApplyBasePoint()
        {
            Target.Block.BlockEntity.BasePoint = BasePoint;
        }

        internal void RestoreBasePoint()
        {
            Target.Block.BlockEntity.BasePoint = old;
        }
    }

    /// <summary>
    /// InvokeSetter runs whatever TextStyle action is stored in set, for example
    /// FontFileSetter.SetFontFile, against Handle.Style. RestoreSnapshot copies back only the five
    /// fields below from snap, so snap must be a separate TextStyle captured before the change. If
    /// it referred to Handle.Style itself, the restore would write back the changed values.
    /// </summary>
    private sealed class TextStyleRestorer
    {
        public Action<TextStyle> set;
        public TextStyle snap;
        public ObjectHandle Handle;

        internal void InvokeSetter()
        {
            set(Handle.Style);
        }

        internal void RestoreSnapshot()
        {
            Handle.Style.Filename = snap.Filename;
            Handle.Style.BigFontFilename = snap.BigFontFilename;
            Handle.Style.Height = snap.Height;
            Handle.Style.Width = snap.Width;
            Handle.Style.ObliqueAngle = snap.ObliqueAngle;
        }
    }

    private sealed class FontFileSetter
    {
        public string FontFileName;

        internal void SetFontFile(TextStyle x)
        {
            x.Filename = FontFileName;
        }
    }

    private sealed class BigFontFileSetter
    {
        public string BigFontFileName;

        internal void SetBigFontFile(TextStyle x)
        {
            x.BigFontFilename = BigFontFileName;
        }
    }

    private sealed class HeightSetter
    {
        public double Height;

        internal void SetTextHeight(TextStyle x)
        {
            x.Height = Height;
        }
    }

    private sealed class TextWidthSetter
    {
        public double Width;

        internal void SetTextWidth(TextStyle x)
        {
            x.Width = Width;
        }
    }

    private sealed class PlotFlag16Setter
    {
        public bool Enabled;

        internal void SetPlotFlag16(Layout x)
        {
            // Enabled ORs the UseStandardScale bit in; otherwise the flags are ANDed with its
            // complement. Either way every other plot flag bit is preserved.
            x.Flags = Enabled ? x.Flags | PlotFlags.UseStandardScale : x.Flags & ~PlotFlags.UseStandardScale;
        }
    }

    private sealed class ObliqueAngleSetter
    {
        public double Angle;

        internal void SetObliqueAngle(TextStyle x)
        {
            x.ObliqueAngle = Angle;
        }
    }

    private sealed class ScaledFitSetter
    {
        public int ScaleMode;

        internal void SetScaledFit(Layout x)
        {
            x.ScaledFit = (ScaledType)ScaleMode;
        }
    }

    /// <summary>
    /// Despite the name, this works on the layout's PrintLineweights plot flag, not on an entity's
    /// lineweight. It uses the same keep-other-bits pattern as the other flag setters.
    /// </summary>
    private sealed class LineWeightSetter
    {
        public bool Enabled;

        internal void SetPlotFlag128(Layout x)
        {
            x.Flags = Enabled ? x.Flags | PlotFlags.PrintLineweights : x.Flags & ~PlotFlags.PrintLineweights;
        }
    }

    private sealed class PlotFlag32Setter
    {
        public bool Enabled;

        internal void SetPlotFlag32(Layout x)
        {
            x.Flags = Enabled ? x.Flags | PlotFlags.PlotPlotStyles : x.Flags & ~PlotFlags.PlotPlotStyles;
        }
    }

    private sealed class CenterPlotSetter
    {
        public bool Enabled;

        internal void SetPlotFlag4(Layout x)
        {
            x.Flags = Enabled ? x.Flags | PlotFlags.PlotCentered : x.Flags & ~PlotFlags.PlotCentered;
        }
    }

    private sealed class PaperRotationSetter
    {
        public int RotationCode;

        internal void SetPaperRotation(Layout x)
        {
            // The int code is cast straight to the enum. A code with no named member is still
            // stored as that number.
            x.PaperRotation = (PlotRotation)RotationCode;
        }
    }

    private sealed class PaperUnitsSetter
    {
        public int UnitsCode;

        internal void SetPaperUnits(Layout x)
        {
            x.PaperUnits = (PlotPaperUnits)UnitsCode;
        }
    }

    private sealed class StyleSheetSetter
    {
        public string StyleSheetName;

        internal void SetStyleSheet(Layout x)
        {
            x.StyleSheet = StyleSheetName;
        }
    }

    private sealed class AttachmentPointSetter
    {
        public int AttachmentCode;

        internal void SetAttachmentPoint(Entity x)
        {
            ((MText)x).AttachmentPoint = (AttachmentPointType)(short)AttachmentCode;
        }
    }

    private sealed class BackgroundFillSetter
    {
        public bool Enabled;

        internal void SetBackgroundFill(Entity x)
        {
            var mt = (MText)x;
            // Enabling turns on both background fill flags together. Disabling clears all of them
            // but leaves BackgroundScale unchanged.
            mt.BackgroundFillFlags = Enabled
                ? BackgroundFillFlags.UseBackgroundFillColor | BackgroundFillFlags.UseDrawingWindowColor
                : BackgroundFillFlags.None;
            // Written as !(scale > 1) so a NaN scale is also replaced. For example, a scale of 1.0
            // becomes 1.5, while 2.0 is kept.
            if (Enabled && !(mt.BackgroundScale > 1d))
                mt.BackgroundScale = 1.5;
        }
    }

    private sealed class AttributeFlagSetter
    {
        public bool Enabled;
        public AttributeFlags FlagsToChange;

        /// <summary>
        /// Entities that are not attributes or attribute definitions are skipped without error.
        /// FlagsToChange may hold several bits, which are all set or all cleared together.
        /// </summary>
        internal void SetAttributeFlags(Entity x)
        {
            if (x is AttributeBase attr)
                attr.Flags = Enabled ? attr.Flags | FlagsToChange : attr.Flags & ~FlagsToChange;
        }
    }

    private sealed class ViewportCenterSetter
    {
        public XYZ Center;

        /// <summary>
        /// All three viewport size setters go through Grips.ResizeViewport and pass the current
        /// values for whatever they do not change, so only one of centre, width or height is
        /// replaced per call.
        /// </summary>
        internal void SetViewportCenter(Entity x)
        {
            var vp = (Viewport)x;
            Grips.ResizeViewport(vp, Center.X, Center.Y, vp.Width, vp.Height);
        }
    }

    private sealed class ViewportWidthSetter
    {
        public double Width;

        internal void SetViewportWidth(Entity x)
        {
            var vp = (Viewport)x;
            Grips.ResizeViewport(vp, vp.Center.X, vp.Center.Y, Width, vp.Height);
        }
    }

    private sealed class ViewportHeightSetter
    {
        public double Height;

        internal void SetViewportHeight(Entity x)
        {
            var vp = (Viewport)x;
            Grips.ResizeViewport(vp, vp.Center.X, vp.Center.Y, vp.Width, Height);
        }
    }

    private sealed class ViewHeightSetter
    {
        public double ScaleDivisor;

        internal void SetViewHeightFromScale(Entity x)
        {
            var vp = (Viewport)x;
            // The view height is the viewport's paper height divided by ScaleDivisor. For example,
            // height 200 with divisor 0.5 gives 400. A divisor of 0 yields infinity under double
            // division rather than an exception.
            vp.ViewHeight = vp.Height / ScaleDivisor;
        }
    }

    private sealed class ViewTargetSetter
    {
        public XYZ Target;

        internal void SetViewTarget(Entity x)
        {
            var vp = (Viewport)x;
            // ViewCenter is reset to (0,0) in the same step as the new target, so an earlier
            // centre offset is not carried over to it.
            vp.ViewTarget = Target;
            vp.ViewCenter = new XY(0d, 0d);
        }
    }

    private sealed class ViewDirectionSetter
    {
        public XYZ Direction;

        internal void SetViewDirection(Entity x)
        {
            ((Viewport)x).ViewDirection = Direction;
        }
    }

    private sealed class TwistAngleSetter
    {
        public double Angle;

        internal void SetTwistAngle(Entity x)
        {
            ((Viewport)x).TwistAngle = Angle;
        }
    }

    private sealed class ViewportLockSetter
    {
        public bool Enabled;

        internal void SetViewportStatusBit14(Entity x)
        {
            var vp = (Viewport)x;
            // Enabled sets the ViewportZoomLocking status bit, and disabled clears it; other
            // status bits are kept.
            vp.Status = Enabled
                ? vp.Status | ViewportStatusFlags.ViewportZoomLocking
                : vp.Status & ~ViewportStatusFlags.ViewportZoomLocking;
        }
    }

    private sealed class ViewportOnSetter
    {
        public bool Enabled;

        internal void SetViewportStatusBit17(Entity x)
        {
            var vp = (Viewport)x;
            // The logic is inverted here: Enabled clears the ViewportOff bit and disabled sets it,
            // because the stored flag marks the viewport as off.
            vp.Status = Enabled
                ? vp.Status & ~ViewportStatusFlags.ViewportOff
                : vp.Status | ViewportStatusFlags.ViewportOff;
        }
    }

    private sealed class MTextRectangleWidthSetter
    {
        public double Width;

        internal void SetRectangleWidth(Entity x)
        {
            ((MText)x).RectangleWidth = Width;
        }
    }

    private sealed class DimOverrideSetter
    {
        public int code;
        public object Value;

        internal void ApplyDimOverride(Entity x)
        {
            var dim = (Dimension)x;
            // The single code and value pair is wrapped in a one-entry dictionary for
            // DimSetOverrides. DimRebuild runs only after the override is stored.
            ScriptCmds.DimSetOverrides(dim, new Dictionary<int, object> { { code, Value } });
            DimRebuild(dim);
        }
    }

    private sealed class DimStyleSetter
    {
        public DimensionStyle DimStyle;

        internal void ApplyDimStyle(Entity x)
        {
            var dim = (Dimension)x;
            dim.Style = DimStyle;
            DimRebuild(dim);
        }
    }

    private sealed class DimTextPositionSetter
    {
        public XYZ TextPosition;

        internal void SetDimTextPosition(Entity x)
        {
            var dim = (Dimension)x;
            // The position is marked as user-defined before DimRebuild, so the rebuild runs with
            // the flag already set.
            dim.TextMiddlePoint = TextPosition;
            dim.IsTextUserDefinedLocation = true;
            DimRebuild(dim);
        }
    }

    private sealed class DimTextRotationSetter
    {
        public double Rotation;

        internal void SetDimTextRotation(Entity x)
        {
            var dim = (Dimension)x;
            dim.TextRotation = Rotation;
            DimRebuild(dim);
        }
    }

    private sealed class HatchStyleSetter
    {
        public int StyleCode;

        internal void SetHatchStyle(Entity x)
        {
            ((Hatch)x).Style = (HatchStyleType)StyleCode;
        }
    }

    private sealed class PointCoordinatesSetter
    {
        public XYZ Location;

        internal void SetPointLocation(Entity x)
        {
            ((Point)x).Location = Location;
        }
    }

    private sealed class ArcStartAngleSetter
    {
        public double Angle;

        internal void SetArcStartAngle(Entity x)
        {
            ((Arc)x).StartAngle = Angle;
        }
    }

    private sealed class ArcEndAngleSetter
    {
        public double Angle;

        internal void SetArcEndAngle(Entity x)
        {
            ((Arc)x).EndAngle = Angle;
        }
    }

    private sealed class InsertBlockNameSetter
    {
        public BlockRecord Block;

        internal void SetInsertBlock(Entity x)
        {
            // Goes through DynBlock.InsBlock.SetValue instead of assigning the block on the insert
            // directly.
            DynBlock.InsBlock.SetValue(x, Block);
        }
    }

    private sealed class LineSpacingFactorSetter
    {
        public double LineSpacingFactor;

        internal void SetLineSpacing(Entity x)
        {
            ((MText)x).LineSpacing = LineSpacingFactor;
        }
    }

    private sealed class LineSpacingStyleSetter
    {
        public int LineSpacingCode;

        internal void SetLineSpacingStyle(Entity x)
        {
            ((MText)x).LineSpacingStyle = (LineSpacingStyleType)(short)LineSpacingCode;
        }
    }

    private sealed class AlignmentSetter
    {
        public int HorizontalCode;
        public int VerticalCode;
        public int AlignToInsert;

        internal void SetTextAlignment(Entity x)
        {
            var text = (TextEntity)x;
            // The alignment state is read before the new codes are written. Only text that was
            // Left/Baseline counts as default.
            bool wasDefault = text.HorizontalAlignment == TextHorizontalAlignment.Left
                && text.VerticalAlignment == TextVerticalAlignmentType.Baseline;
            text.HorizontalAlignment = (TextHorizontalAlignment)(short)HorizontalCode;
            text.VerticalAlignment = (TextVerticalAlignmentType)(short)VerticalCode;
            // The AlignmentPoint is seeded from InsertPoint only when moving away from the default
            // and AlignToInsert is nonzero. For example, left-baseline text at (10,5) changed to
            // centre gets alignment point (10,5). Text that was already aligned keeps its existing
            // AlignmentPoint.
            if (wasDefault && AlignToInsert != 0)
                text.AlignmentPoint = text.InsertPoint;
        }
    }

    private sealed class TextAlignPointSetter
    {
        public XYZ AlignPoint;

        internal void SetAlignmentPoint(Entity x)
        {
            ((TextEntity)x).AlignmentPoint = AlignPoint;
        }
    }

    private sealed class ObliqueAngleSetter2
    {
        public double Oblique;

        internal void SetTextOblique(Entity x)
        {
            ((TextEntity)x).ObliqueAngle = Oblique;
        }
    }

    private sealed class AttributeTagSetter
    {
        public string Tag;

        internal void SetAttributeTag(Entity x)
        {
            // Non-attribute entities are skipped. The prompt setter below accepts only
            // definitions, so attribute references ignore a prompt change.
            if (x is AttributeBase attr)
                attr.Tag = Tag;
        }
    }

    private sealed class AttributePromptSetter
    {
        public string Prompt;

        internal void SetAttributePrompt(Entity x)
        {
            if (x is AttributeDefinition def)
                def.Prompt = Prompt;
        }
    }

    /// <summary>
    /// Shared holder for the dynamic property whose Id keys the tables in DynValues. It must be
    /// filled before any put closure runs.
    /// </summary>
    private sealed class DynPropTarget
    {
        public DynBlock.Prop DynProp;
    }

    private sealed class LinearPutClosure
    {
        public double Value;
        public DynPropTarget Target;

        internal void SetLinearValue(DynValues v)
        {
            // Each put closure writes one entry into a per-kind table of DynValues keyed by the
            // property Id: linear values here, then rotation, flip, visibility, XY and point. An
            // existing entry for that Id is overwritten.
            v.Lin[Target.DynProp.Id] = Value;
        }
    }

    private sealed class AnglePutClosure
    {
        public double Value;
        public DynPropTarget Target;

        internal void SetRotationValue(DynValues v)
        {
            v.Rot[Target.DynProp.Id] = Value;
        }
    }

    private sealed class FlipPutClosure
    {
        public bool Flipped;
        public DynPropTarget Target;

        internal void SetFlip(DynValues v)
        {
            v.Flip[Target.DynProp.Id] = Flipped;
        }
    }

    private sealed class VisibilityPutClosure
    {
        public string Expected;
        public string Text;
        public DynPropTarget Target;

        /// <summary>
        /// The comparison is ordinal and case-insensitive, so "ON" matches "on". x must not be
        /// null, because Equals is called on it.
        /// </summary>
        internal bool MatchesExpected(string x) => x.Equals(Expected, StringComparison.OrdinalIgnoreCase);

        internal void SetVisibilityState(DynValues v)
        {
            // Stores Text rather than Expected, so the matched name and the stored state name may
            // differ in case or content.
            v.Vis[Target.DynProp.Id] = Text;
        }
    }

    private sealed class LookupPutClosure
    {
        public string Expected;
        public DynDef Definition;
        public BlockLookupParameter LookupParameter;
        public string LookupValue;

        internal bool MatchesExpected(string x) => x.Equals(Expected, StringComparison.OrdinalIgnoreCase);

        internal void ApplyLookup(DynValues v)
        {
            // Unlike the other put closures, this one does not write a table entry itself but
            // hands the lookup parameter and value to Definition.SetLookup.
            Definition.SetLookup(v, LookupParameter, LookupValue, 0);
        }
    }

    private sealed class XYValueSetter
    {
        public XY Point2D;
        public DynPropTarget Target;

        internal void SetXYValue(DynValues v)
        {
            v.XYd[Target.DynProp.Id] = Point2D;
        }
    }

    private sealed class PointPutClosure
    {
        public XY Point2D;
        public DynPropTarget Target;

        internal void SetPointValue(DynValues v)
        {
            v.Pt[Target.DynProp.Id] = Point2D;
        }
    }

    private sealed partial class AutomationHandlers
    {
        /// <summary>
        /// Core handler taking the VM, argument list and a bool. InvokeWithTrue and InvokeWithFalse
        /// fix that bool so one delegate can serve two entry points.
        /// </summary>
        public Func<LispVm, List<object>, bool, object> invoke;
        public ILispHost Host;
        public Action<List<object>, bool> loop;
        public Action<List<object>, int> order;
        public Func<List<object>, Func<Dimension>, object> addDim;
        public Func<object> DefaultValueGetter;
        public Func<object> PlotToDeviceHandler;

        internal object InvokeWithTrue(LispVm v, List<object> a) => invoke(v, a, true);

        internal object InvokeWithFalse(LispVm v, List<object> a) => invoke(v, a, false);

        internal object OpenDbxDocument(LispVm v, List<object> a)
        {
            // Takes two or three arguments. The first must be a VlaObject whose Tag is a DbxDoc,
            // otherwise a LispError is thrown before anything is opened.
            LispLib.Need(a, 2, 3);
            var dd = (a[0] as VlaObject)?.Tag as DbxDoc
                ?? throw new LispError("vla-Open: Lorlefen chỉ mở bản vẽ qua ObjectDBX (vla-GetInterfaceObject \"ObjectDBX.AxDbDocument.24\")");
            string path = LispLib.S(a[1]);
            // The path is checked on the calling thread, so a missing file fails before any UI
            // work is queued.
            if (!File.Exists(path))
                throw new LispError("Automation Error. Filer error (không có tệp " + path + ")");
            // Opening the drawing and storing both Doc and Path on the DbxDoc happen together
            // inside Host.Ui. The handler returns null as its result either way.
            Host.Ui(() =>
            {
                dd.Doc = DalmerixCad.Open(path);
                dd.Path = path;
                return null;
            });
            return null;
        }

        internal object AddObject(LispVm v, List<object> a)
        {
            // Takes two or three arguments, except BLOCKS, which requires exactly three. The whole
            // add runs inside Host.Ui, and its return value becomes the result.
            LispLib.Need(a, 2, 3);
            var vo = a[0] as VlaObject;
            return Host.Ui(() =>
            {
                var ctx = new AddContext();
                ScriptCtx c = Host.Ctx;
                // A collection backed by a DbxDoc is refused here, inside the UI callback, before
                // any document is touched.
                if (vo != null && vo.Tag is DbxDoc)
                    throw new LispError("ObjectDBX: Lorlefen mở bản vẽ chỉ đọc");
                ctx.Document = c.Doc;
                // Dispatches on the collection kind. A null vo gives a null kind and falls to the
                // default branch, which then throws because there is no dictionary.
                switch (vo?.Kind)
                {
                    case "LAYERS":
                    {
                        string name = LispLib.S(Unwrap(a[1]));
                        // Get-or-create: an existing layer with this name is returned as is. A new
                        // layer is added straight to the table, not through c.Ed.RunFn as blocks
                        // and dictionaries are.
                        if (!ctx.Document.Layers.TryGetValue(name, out Layer layer))
                        {
                            layer = new Layer(name);
                            ctx.Document.Layers.Add(layer);
                        }
                        return new VlaObject(layer, null, null);
                    }
                    case "STYLES":
                    {
                        string name = LispLib.S(Unwrap(a[1]));
                        if (!ctx.Document.TextStyles.TryGetValue(name, out TextStyle style))
                        {
                            style = new TextStyle(name);
                            ctx.Document.TextStyles.Add(style);
                        }
                        return new VlaObject(style, null, null);
                    }
                    case "DIMSTYLES":
                    {
                        string name = LispLib.S(Unwrap(a[1]));
                        if (!ctx.Document.DimensionStyles.TryGetValue(name, out DimensionStyle dimStyle))
                        {
                            dimStyle = new DimensionStyle(name) { PostFix = "", AlternateDimensioningSuffix = "" };
                            ctx.Document.DimensionStyles.Add(dimStyle);
                        }
                        return new VlaObject(dimStyle, null, null);
                    }
                    case "BLOCKS":
                    {
                        var blockCtx = new BlockAddContext();
                        blockCtx.DocContext = ctx;
                        // Here a[1] is the base point and a[2] the name, unlike the other kinds,
                        // where a[1] is the name.
                        LispLib.Need(a, 3, 3);
                        XYZ basePoint = ToXYZ(a[1]);
                        blockCtx.BlockName = LispLib.S(Unwrap(a[2]));
                        // If the block already exists, it is returned unchanged and the given base
                        // point is ignored.
                        if (blockCtx.DocContext.Document.BlockRecords.TryGetValue(blockCtx.BlockName, out BlockRecord existing))
                            return new VlaObject(existing, null, null);
                        blockCtx.Block = new BlockRecord(blockCtx.BlockName);
                        blockCtx.Block.BlockEntity.BasePoint = basePoint;
                        // The block table insert goes through c.Ed.RunFn with an add and a remove
                        // method, so the step is recorded as a reversible edit labelled with the
                        // block name.
                        c.Ed.RunFn("Block " + blockCtx.BlockName, blockCtx.AddToBlockTable, blockCtx.RemoveBlock, null);
                        return new VlaObject(blockCtx.Block, null, null);
                    }
                    case "LAYOUTS":
                    {
                        string name = LispLib.S(Unwrap(a[1]));
                        // The layout is looked up by name first. Only when none is found does
                        // LayoutOps.New create one through the editor.
                        Layout layout = LayoutOps.ByName(ctx.Document, name);
                        if (layout != null)
                            return new VlaObject(layout, null, null);
                        return new VlaObject(LayoutOps.New(c.Ed, name, null), null, null);
                    }
                    default:
                    {
                        // Any other kind is handled only when the wrapped object is a
                        // CadDictionary. Otherwise the unsupported-collection error below is
                        // thrown.
                        ctx.RootDictionary = vo?.Obj as CadDictionary;
                        if (ctx.RootDictionary != null)
                        {
                            var dictCtx = new DictionaryAddContext();
                            dictCtx.Context = ctx;
                            dictCtx.Key = LispLib.S(Unwrap(a[1]));
                            // An existing entry of any NonGraphicalObject type under the key is
                            // returned. Only a missing key creates a new CadDictionary, added
                            // through RunFn like blocks.
                            if (dictCtx.Context.RootDictionary.TryGetEntry<NonGraphicalObject>(dictCtx.Key, out var entry))
                                return new VlaObject(entry, null, null);
                            dictCtx.Item = new CadDictionary(dictCtx.Key);
                            c.Ed.RunFn("Từ điển " + dictCtx.Key, dictCtx.AddToDictionary, dictCtx.RemoveFromDictionary, null);
                            return new VlaObject(dictCtx.Item, null, null);
                        }
                        throw new LispError("vla-Add: tập hợp chưa hỗ trợ");
                    }
                }
            });
        }
    }
}
