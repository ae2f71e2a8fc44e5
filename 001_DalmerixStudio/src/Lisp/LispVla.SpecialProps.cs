/*
 * Handles the Visual LISP properties that do not map straight to a field on the wrapped object.
 * These include ObjectDBX document info, the boxed color object, dynamic block properties, layout
 * plot settings, block records and text styles. GetSpecial2 and PutSpecial2 dispatch on the
 * VlaObject's Kind string, while GetProp2 and PutObj2 dispatch on the ACadSharp object's type. In
 * all four, false means the property was not handled here. Setters that change the drawing pass
 * ed.RunFn a forward action and a reverse action, the reverse built from values captured before
 * the change. Small helpers convert between LISP values and COM-style Variant and SafeArray
 * values, and choose the active layout or paper block, consulting the runLayout field before
 * editor state.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using System.Runtime.InteropServices;
using ACadSharp.IO;

namespace Dalmerix.Studio.Lisp;

/// <summary>Tương thích VLA — ngữ nghĩa theo Visual LISP (AutoCAD OLE), không phải enum .NET.</summary>
public static partial class LispVla
{
    /// <summary>
    /// Packs entities into a COM-style array of object references: element type 9 is VT_DISPATCH,
    /// and 0x2009 marks the Variant as VT_ARRAY|VT_DISPATCH. Each entity gets its own new VlaObject
    /// wrapper.
    /// </summary>
    static object V2sObj(List<Entity> es)
    {
        var a = new SafeArray { Type = 9 };
        a.Items.AddRange(es.Select(e => (object)new VlaObject(e)));
        return new Variant(a, 0x2009);
    }
    /// <summary>
    /// Only a Variant of type 11 (VT_BOOL) is turned into a symbol: any nonzero value gives
    /// :VLAX-TRUE, and 0 gives :VLAX-FALSE. Every other value, null included, comes back unchanged.
    /// </summary>
    static object VBool(LispVm vm, object? r) =>
        r is Variant vb && vb.Type == 11 ? vm.Intern(Convert.ToInt32(vb.Value, Culture) != 0 ? ":VLAX-TRUE" : ":VLAX-FALSE") : (object?)r;

    /// <summary>
    /// After unwrapping, null, :VLAX-FALSE, NIL, integer 0, 0.0, the empty string and the string
    /// "0" count as false. Everything else is true, so "1", "no" and 2.5 are all true.
    /// </summary>
    static bool Truthy(object? v)
    {
        v = Unwrap(v);
        return v switch
        {
            null or Sym { Name: ":VLAX-FALSE" } or Sym { Name: "NIL" } or int and 0 or double and 0.0 or "" or "0" => false,
            _ => true
        };
    }

    // Color là value type trong ACadSharp ⇒ giữ trong VlaObject(kind COLOR, hộp ColorBox) để vla-put thấy được thay đổi.
    static object ColorObj(ACadSharp.Color c) => new VlaObject(null, "COLOR", new ColorBox { Color = c });

    /// Document bound for an object's records: the ObjectDBX document when the
    /// object is one (error when no drawing was opened with vla-Open),
    /// otherwise the host document.
    static CadDocument DocOf(ILispHost h, VlaObject? vo) =>
        vo?.Tag is DbxDoc d ? d.Doc ?? throw new LispError("ObjectDBX: chưa mở bản vẽ (vla-Open)") : h.Ctx.Doc;

    /// <summary>
    /// Tries a table entry name, then a non-graphical object name, then the name of a dynamic
    /// property reference held in Tag. It returns null when none of these apply.
    /// </summary>
    static string? NameOf(VlaObject vo) => vo.Obj is TableEntry te ? te.Name : vo.Obj is NonGraphicalObject ng ? ng.Name : (vo.Tag as DynRef)?.Name;
    /// <summary>
    /// Nested Variants are peeled off first. A SafeArray yields its items with one Variant layer
    /// removed from each, null yields an empty sequence, a LISP list yields its elements, and any
    /// other value becomes a one-element sequence.
    /// </summary>
    static IEnumerable<object> Items(object? v)
    {
        while (v is Variant w) v = w.Value;
        return v is SafeArray a ? a.Items.Select(x => x is Variant y ? y.Value : x).ToList()
            : v == null ? (IEnumerable<object>)Array.Empty<object?>() : v is Cons ? LispLib.ToList(v) : new[] { v };
    }
    /// <summary>
    /// Values that do not resolve to an Entity are dropped without error, so the result can be
    /// shorter than the input, or empty.
    /// </summary>
    static List<Entity> Ents(object? v) => Items(v).Select(ObjOfOrNull).OfType<Entity>().ToList();
    /// Gán cho biến nếu truyền (setq bên trong).
    static void SetOut(object a, object? val) { if (a is Sym s) { s.Value = val; s.Bound = true; } }
    /// <summary>
    /// Builds a VT_ARRAY|VT_VARIANT value (0x200C, element type 12), wrapping each item in a
    /// Variant of the given type vt. For example, vt 5 gives an array of VT_R8 doubles.
    /// </summary>
    static object VArr(IEnumerable<object> xs, int vt)
    {
        var a = new SafeArray { Type = 12 };
        a.Items.AddRange(xs.Select(x => (object)new Variant(x, vt)));
        return new Variant(a, 0x200C);
    }

    /// Dựng lại block hiển thị của kích thước khi có thể; lỗi thì bỏ qua.
    static void DimRebuild(Dimension d)
    {
        // Rebuilding is skipped for a dimension not attached to a document. Every exception is
        // swallowed, so a failed rebuild leaves the old block in place.
        try { if (d.Document != null && DimGen.CanRebuild(d)) { DimGen.Rebuild(d); } }
        catch { }
    }
    // In paper space — paper block of the run layout first, then the current
    // paper layout, then the first paper layout of the document.
    static BlockRecord ActivePaper(ILispHost h)
    {
        var ctx = h.Ctx;
        // A layout chosen by vla-put-ActiveLayout during the run takes priority over the editor
        // state, so later paper-space calls target that layout.
        if (runLayout?.AssociatedBlock != null) return runLayout.AssociatedBlock;
        if (ctx.Ed.InPaper) return ctx.Ed.Space;
        var l = ctx.C.LayoutNow?.Invoke();
        // If the current layout is missing or has no block, the first paper layout's block is
        // used. If the document has no paper layout at all, the document's PaperSpace record is
        // returned.
        return l?.AssociatedBlock ?? (LayoutOps.Paper(ctx.Doc).FirstOrDefault() is { } p ? p.AssociatedBlock : ctx.Doc.PaperSpace);
    }
    // Layout của cuộc chạy (runLayout) trước, rồi mới tới layout tab hiện tại.
    static Layout? ActiveLayout(ILispHost h)
    {
        var ctx = h.Ctx;
        if (runLayout != null) return runLayout;
        if (ctx.Ed.InPaper && LayoutOps.Of(ctx.Ed) is { } l) return l;
        // The last fallback is the first layout that is not paper space, the model layout. The
        // result is null only if that search also finds nothing.
        return ctx.C.LayoutNow?.Invoke() ?? ctx.Doc.Layouts.FirstOrDefault(x => !x.IsPaperSpace);
    }

    // === Các điểm thuộc tính đặc biệt (getter) ===
    /// Xử lý điểm mà không nhất thiết map tới trường nào trên đối tượng (dbx/màu/dynprop/vv.).
    /// true = đã giải quyết.
    static bool GetSpecial2(ILispHost h, VlaObject vo, string p, out object? r)
    {
        r = null;
        switch (vo.Kind)
        {
            case "DOC": // ObjectDBX document
                // An ObjectDBX document answers its file properties from the path it was opened
                // from, giving empty strings when it has none. It always reports READONLY as true.
                // Other properties fall through to the shared switch below.
                if (vo.Tag is DbxDoc d) switch (p)
                    {
                        case "NAME": r = d.Path is null ? "" : Path.GetFileName(d.Path); return true;
                        case "FULLNAME": r = d.Path ?? ""; return true;
                        case "PATH": r = d.Path is null ? "" : Path.GetDirectoryName(d.Path); return true;
                        case "READONLY": r = BoolToVariant(true); return true;
                    }
                switch (p)
                {
                    // The LAYOUTS collection carries the same Tag, so a DbxDoc tag still leads to
                    // the ObjectDBX drawing when the collection is read.
                    case "LAYOUTS": r = new VlaObject(null, "LAYOUTS", vo.Tag); return true;
                    case "DICTIONARIES": r = h.Ui(() => new VlaObject(DocOf(h, vo).RootDictionary)); return true;
                    case "ACTIVELAYOUT": r = h.Ui(() => new VlaObject(ActiveLayout(h))); return true;
                    case "PLOT": r = new VlaObject(null, "PLOT", null); return true;
                    // Reports model space only when the editor is not in paper space and a current
                    // viewport exists.
                    case "MSPACE": r = h.Ui(() => BoolToVariant(!h.Ctx.Ed.InPaper && h.Ctx.C.ViewportNow?.Invoke() is not null)); return true;
                    case "DATABASE": r = vo; return true; // lõi là Document
                    // Reached only by host documents, because the DbxDoc branch above already
                    // returned true for READONLY.
                    case "READONLY": r = BoolToVariant(false); return true;
                    case "ACTIVETEXTSTYLE": r = h.Ui(() => { var ts = h.Ctx.Ed.NewTextStyle(); return ts is null ? null : new VlaObject(ts); }); return true;
                }
                break;
            case "COLOR":
                var cb = (ColorBox)vo.Tag!;
                switch (p)
                {
                    // A true color has no exact ACI, so its nearest index is reported instead.
                    case "COLORINDEX": r = (object)(cb.Color.IsTrueColor ? cb.Color.GetApproxIndex() : LispDxf.Aci(cb.Color)); return true;
                    // 192 to 195 are the AcColorMethod values ByLayer, ByBlock, ByRGB and ByACI
                    // (0xC0 to 0xC3). They are tested in that order, so any color that is not
                    // ByLayer, ByBlock or true color reports ACI.
                    case "COLORMETHOD": r = (object)(cb.Color.IsByLayer ? 192 : cb.Color.IsByBlock ? 193 : cb.Color.IsTrueColor ? 194 : 195); return true; // AcColorValue
                    // The high byte holds the color method and the low bytes hold the value. For
                    // example, RGB(255,128,0) gives 0xC2FF8000, and ACI 1 gives 0xC3000001.
                    case "ENTITYCOLOR": r = (object)(cb.Color.IsTrueColor ? unchecked((int)0xC2000000) | (cb.Color.R << 16) | (cb.Color.G << 8) | cb.Color.B : unchecked((int)0xC3000000) | LispDxf.Aci(cb.Color)); return true;
                    case "RED": r = (object)(int)cb.Color.R; return true;
                    case "GREEN": r = (object)(int)cb.Color.G; return true;
                    case "BLUE": r = (object)(int)cb.Color.B; return true;
                    case "COLORNAME": case "BOOKNAME": r = ""; return true;
                }
                break;
            case "DYNPROP":
                var dr = (DynRef)vo.Tag!;
                switch (p)
                {
                    case "PROPERTYNAME": r = dr.Name; return true;
                    // Each read builds a fresh DynPropReader around the reference and runs its
                    // method inside h.Ui.
                    case "VALUE": r = h.Ui(new DynPropReader { Reference = dr }.GetValue); return true;
                    case "ALLOWEDVALUES": r = h.Ui(new DynPropReader { Reference = dr }.GetAllowed); return true;
                    case "READONLY": r = BoolToVariant(false); return true;
                    case "SHOW": r = BoolToVariant(true); return true;
                    case "DESCRIPTION": r = ""; return true;
                    case "UNITSTYPE": r = h.Ui(new DynPropReader { Reference = dr }.GetKindCode); return true;
                }
                break;
            case "XDICT":
                // COUNT is computed from Coll2 each time it is read, so it follows later changes
                // to the collection.
                if (p == "COUNT") { r = h.Ui(() => (object)Coll2(h, vo).Count); return true; }
                if (p == "NAME") { r = ""; return true; }
                break;
            case "LAYOUTS":
                if (p == "COUNT") { r = h.Ui(() => (object)Coll2(h, vo).Count); return true; }
                break;
            case "PLOT":
                if (p == "QUIETERRORMODE") { r = BoolToVariant(true); return true; }
                if (p == "NUMBEROFCOPIES") { r = (object)1; return true; }
                break;
        }
        // No Kind/property pair matched here.
        return false;
    }

    // === Vla-put đặc biệt theo lớp ===
    /// Ghi thuộc tính đặc biệt theo loại đối tượng (document, hộp màu, dynprop); true = đã xử lý.
    static bool PutSpecial2(ILispHost h, VlaObject vo, string p, object? val)
    {
        switch (vo.Kind)
        {
            case "DOC": // vla-put-ActiveLayout = Layout = tab hiện tại
                if (p == "ACTIVELAYOUT")
                {
                    // The value must resolve to a Layout. Anything else raises a LISP type error
                    // before the current layout is touched.
                    Layout lay = ObjOf(val) as Layout ?? throw new LispError("bad argument type: Layout");
                    h.Ui(new LayoutAssigner { PaperLayout = lay }.SelectRunLayout);
                    return true;
                }
                // MSPACE writes are accepted and ignored, so the put succeeds but nothing changes.
                if (p == "MSPACE") return true;
                break;
            case "COLOR":
                var cb = (ColorBox)vo.Tag!;
                switch (p)
                {
                    case "COLORINDEX":
                        {
                            int ci = LispLib.I(val);
                            // 256 maps to ByLayer and 0 to ByBlock. Other numbers are cast to
                            // short as a plain index, so 7 becomes ACI 7.
                            cb.Color = ci == 256 ? Color.ByLayer : ci == 0 ? Color.ByBlock : new Color((short)ci);
                            return true;
                        }
                    case "COLORMETHOD":
                        {
                            int m = LispLib.I(val);
                            // Only 192 and 193 force a method. 195 converts a true color to its
                            // nearest index, and 194 or any other number leaves the color as it is
                            // while still reporting success.
                            if (m == 192) cb.Color = Color.ByLayer; else if (m == 193) cb.Color = Color.ByBlock;
                            else if (m == 195 && cb.Color.IsTrueColor) cb.Color = new Color(cb.Color.GetApproxIndex());
                            return true;
                        }
                }
                break;
            case "DYNPROP":
                // The lambda returns null only so it can be passed to h.Ui. The write itself
                // happens in DynPut.
                if (p == "VALUE") { h.Ui(() => { DynPut(h, (DynRef)vo.Tag!, val); return (object?)null; }); return true; }
                break;
        }
        return false;
    }

    // === Vla-put / get trên một đối tượng ACadSharp ===
    static bool GetProp2(ILispHost h, CadObject o, string p, out object? r)
    {
        r = null;
        if (o is Layout l) // ←→ PLOT* (AcPlotType/Rotation/PaperUnits)
            switch (p)
            {
                case "NAME": r = l.Name; return true;
                case "BLOCK": r = new VlaObject(l.AssociatedBlock); return true;
                case "TABORDER": r = (object)l.TabOrder; return true;
                case "MODELTYPE": r = BoolToVariant(!l.IsPaperSpace); return true;
                // Enum properties are returned as their integer codes, with no name mapping.
                case "PAPERUNITS": r = (object)(int)l.PaperUnits; return true;
                case "PLOTROTATION": r = (object)(int)l.PaperRotation; return true;
                case "PLOTTYPE": r = (object)(int)l.PlotType; return true;
                case "USESTANDARDSCALE": r = BoolToVariant(l.Flags.HasFlag(PlotFlags.UseStandardScale)); return true;
                case "STANDARDSCALE": r = (object)(int)l.ScaledFit; return true;
                case "CANONICALMEDIANAME": r = l.PaperSize ?? ""; return true;
                case "CONFIGNAME": r = l.SystemPrinterName ?? ""; return true;
                case "STYLESHEET": r = l.StyleSheet ?? ""; return true;
                case "CENTERPLOT": r = BoolToVariant(l.Flags.HasFlag(PlotFlags.PlotCentered)); return true;
                case "PLOTWITHLINEWEIGHTS": r = BoolToVariant(l.Flags.HasFlag(PlotFlags.PrintLineweights)); return true;
                case "PLOTWITHPLOTSTYLES": r = BoolToVariant(l.Flags.HasFlag(PlotFlags.PlotPlotStyles)); return true;
                // Points are returned as two-element double arrays with X and Y only.
                case "PLOTORIGIN": r = DoublesToVariant(new[] { l.PlotOriginX, l.PlotOriginY }); return true;
                case "LIMMIN": r = DoublesToVariant(new[] { l.MinLimits.X, l.MinLimits.Y }); return true;
                case "LIMMAX": r = DoublesToVariant(new[] { l.MaxLimits.X, l.MaxLimits.Y }); return true;
            }
        // Count() enumerates the dictionary each time it is read.
        if (o is CadDictionary cd && p == "COUNT") { r = (object)cd.Count(); return true; }
        if (o is TextStyle ts)
            switch (p)
            {
                case "FONTFILE": r = ts.Filename ?? ""; return true;
                case "BIGFONTFILE": r = ts.BigFontFilename ?? ""; return true;
                case "HEIGHT": r = (object)ts.Height; return true;
                case "WIDTH": r = (object)ts.Width; return true;
                case "OBLIQUEANGLE": r = (object)ts.ObliqueAngle; return true;
            }
        return false;
    }
    static bool PutObj2(ILispHost h, CadObject o, string p, object? val)
    {
        CadEditor ed = h.Ctx.Ed;
        // Each case converts val before building the setter. A bad argument therefore fails before
        // anything changes and before an undo step is recorded.
        if (o is Layout lay) // ←→ PLOT*
        {
            Action<Layout>? set = null;
            switch (p)
            {
                case "PLOTTYPE": { int t = LispLib.I(val); set = x => x.PlotType = (PlotType)t; break; }
                case "USESTANDARDSCALE": { bool b = Truthy(val); set = x => { if (b) x.Flags |= PlotFlags.UseStandardScale; else x.Flags &= ~PlotFlags.UseStandardScale; }; break; }
                case "STANDARDSCALE": { int s = LispLib.I(val); set = x => x.ScaledFit = (ScaledType)s; break; }
                case "PLOTWITHLINEWEIGHTS": { bool b = Truthy(val); set = x => { if (b) x.Flags |= PlotFlags.PrintLineweights; else x.Flags &= ~PlotFlags.PrintLineweights; }; break; }
                case "PLOTWITHPLOTSTYLES": { bool b = Truthy(val); set = x => { if (b) x.Flags |= PlotFlags.PlotPlotStyles; else x.Flags &= ~PlotFlags.PlotPlotStyles; }; break; }
                case "CENTERPLOT": { bool b = Truthy(val); set = x => { if (b) x.Flags |= PlotFlags.PlotCentered; else x.Flags &= ~PlotFlags.PlotCentered; }; break; }
                case "PLOTROTATION": { int r = LispLib.I(val); set = x => x.PaperRotation = (PlotRotation)r; break; }
                case "PAPERUNITS": { int u = LispLib.I(val); set = x => x.PaperUnits = (PlotPaperUnits)u; break; }
                case "STYLESHEET": { string s = LispLib.S(val); set = x => x.StyleSheet = s; break; }
                case "CONFIGNAME": { string s = LispLib.S(val); set = x => x.SystemPrinterName = s; break; }
                // The named paper's size goes with it, so the layout plots on that sheet.
                case "CANONICALMEDIANAME": { string s = LispLib.S(val); var wh = Plot.MediaSize(s); set = x => { x.PaperSize = s; if (wh != null) { x.PaperWidth = wh[0]; x.PaperHeight = wh[1]; } }; break; }
                case "PLOTORIGIN": { var pt = ToXYZ(val); set = x => { x.PlotOriginX = pt.X; x.PlotOriginY = pt.Y; }; break; }
                // LayoutOps.Rename returns a message on failure and null on success. Renaming
                // bypasses LayoutSet, so it records no snapshot here.
                case "NAME": { var ren = LayoutOps.Rename(ed, lay, LispLib.S(val)); if (ren != null) throw new LispError("Automation Error. " + ren); return true; }
                default: return false;
            }
            // set is non-null here because every case that reaches this line assigns it, and the
            // others return.
            LayoutSet(ed, lay, set!, "vla-put-" + p);
            return true;
        }

        BlockRecord? br = o as BlockRecord;
        if (br != null) switch (p)
            {
                case "NAME":
                    {
                        string n = LispLib.S(val); string old = br.Name;
                        // The old name is captured before the change so the reverse action can
                        // restore it.
                        ed.RunFn("Đổi tên block", () => br.Name = n, () => br.Name = old);
                        return true;
                    }
                case "ORIGIN":
                    {
                        var q = ToXYZ(val); var old = br.BlockEntity.BasePoint;
                        ed.RunFn("Gốc block", () => br.BlockEntity.BasePoint = q, () => br.BlockEntity.BasePoint = old);
                        return true;
                    }
            }
        // A BlockRecord asked for any other property falls through here and ends with false.
        TextStyle? ts = o as TextStyle;
        if (ts != null)
        {
            Action<TextStyle>? set = null;
            switch (p)
            {
                case "FONTFILE": { string s = LispLib.S(val); set = x => x.Filename = s; break; }
                case "BIGFONTFILE": { string s = LispLib.S(val); set = x => x.BigFontFilename = s; break; }
                case "HEIGHT": { double v = LispLib.D(val); set = x => x.Height = v; break; }
                case "WIDTH": { double v = LispLib.D(val); set = x => x.Width = v; break; }
                case "OBLIQUEANGLE": { double v = LispLib.D(val); set = x => x.ObliqueAngle = v; break; }
                default: return false;
            }
            // The detached "__snap" style stores only the five fields a put can change, and the
            // reverse action copies exactly those back.
            var snap = new TextStyle("__snap") { Filename = ts.Filename, BigFontFilename = ts.BigFontFilename, Height = ts.Height, Width = ts.Width, ObliqueAngle = ts.ObliqueAngle };
            ed.RunFn("Kiểu chữ " + ts.Name, () => set!(ts), () => { ts.Filename = snap.Filename; ts.BigFontFilename = snap.BigFontFilename; ts.Height = snap.Height; ts.Width = snap.Width; ts.ObliqueAngle = snap.ObliqueAngle; });
            // Regen redraws the drawing after the style change, so text using this style shows the
            // new values.
            ed.Regen(); return true;
        }
        return false;
    }
    static void LayoutSet(CadEditor ed, Layout l, Action<Layout> set, string name)
    {
        // Every layout setting is copied into a detached layout before the change. Undo copies the
        // settings back as a whole, whichever single property the setter changed.
        var snap = new Layout("__snap"); LayoutWriter.CopySettings(l, snap);
        ed.RunFn(name, () => set(l), () => LayoutWriter.CopySettings(snap, l));
    }
}
