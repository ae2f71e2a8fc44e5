/*
 * Manages paper-space layouts in an ACadSharp CadDocument. It builds new layouts, each with its
 * own *Paper_SpaceN block, entities and viewports. It reuses a layout that already holds
 * *Paper_Space, and it clears or deletes layouts. Each document change goes through ed.RunFn with
 * a do action and an undo action, and the undo actions depend on state captured before the call.
 * Block association and object removal are reached by reflection on AssociatedBlock and the
 * non-public RemoveCadObject. Plot settings are either set from a Paper or copied property by
 * property from another layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using TorvoLia;
using Viewport = ACadSharp.Entities.Viewport;
namespace Dalmerix.Studio;

/// Tạo, dùng lại và xóa layout giấy (kèm viewport) trong bản vẽ, có hoàn tác.
public static class LayoutWriter
{
    /// <summary>
    /// A null block, or a name not in the table, is ignored. Otherwise the record is removed by
    /// name, and each begin or end marker that still has a document is passed to the non-public
    /// remover.
    /// </summary>
    internal static void DropBlock(CadDocument doc, BlockRecord? b)
    {
        if (b is null || !doc.BlockRecords.Contains(b.Name)) return;
        doc.BlockRecords.Remove(b.Name);
        foreach (var o in new CadObject?[] { b.BlockEntity, b.BlockEnd })
            if (o is not null && o.Document is not null) RemoveObj!.Invoke(doc, new object[] { o });
    }
    /// <summary>
    /// Counts from 0 to the first free name. With *Paper_Space0 and *Paper_Space1 taken, it returns
    /// *Paper_Space2.
    /// </summary>
    private static string NextBlock(CadDocument doc)
    {
        int i = 0;
        while (true) { string n = "*Paper_Space" + i; if (!doc.BlockRecords.Contains(n)) return n; i++; }
    }
    private static readonly PropertyInfo? AssocBlock = typeof(Layout).GetProperty("AssociatedBlock");
    private static readonly MethodInfo? RemoveObj = typeof(CadDocument).GetMethod("RemoveCadObject",
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// ViewHeight is h*k, so k is model units per paper unit. With h=200 and k=50, the viewport
    /// shows 10000 model units of height around (mx, my).
    /// </summary>
    public static Viewport Viewport(CadDocument doc, double cx, double cy, double w, double h,
        double mx, double my, double k)
        => new()
        {
            Center = new XYZ(cx, cy, 0), Width = w, Height = h,
            ViewCenter = new XY(mx, my), ViewHeight = h * k, ViewTarget = XYZ.Zero, ViewDirection = XYZ.AxisZ,
            Status = ViewportStatusFlags.ViewportZoomLocking | ViewportStatusFlags.CurrentlyAlwaysEnabled,
            Layer = KtWalls.EnsureLayer(doc, Acad.LayerName("VP")),
        };

    /// <summary>Tạo layout mới theo khổ giấy; nếu tên đã có thì dùng lại hoặc thay thế.</summary>
    public static Layout? Create(CadEditor ed, string name, Paper p, List<Entity> ents, List<Viewport> viewports)
        => Create(ed, name, p, ents, viewports, false);
    /// <summary>
    /// Paper setup runs first and the transparency flag second. Both run inside the setup callback,
    /// so they apply equally to new and reused layouts.
    /// </summary>
    public static Layout? Create(CadEditor ed, string name, Paper p, List<Entity> ents, List<Viewport> viewports, bool plotTransparency)
        => Create(ed, name, l => { Setup(l, p); SetPlotTransparency(l, plotTransparency); }, ents, viewports);
    public const string PlotTransparencyApp = "PLOTTRANSPARENCY";
    /// <summary>
    /// Matches the application name without regard to case. The first int or short record found
    /// decides the flag, and other record types are skipped. A missing entry reads as off.
    /// </summary>
    public static bool PlotTransparency(Layout? l)
    {
        if (l is null) return false;
        foreach (var kv in l.ExtendedData)
            if (string.Equals(kv.Key.Name, PlotTransparencyApp, StringComparison.OrdinalIgnoreCase))
                foreach (var r in kv.Value.Records)
                    if (r.RawValue is int i) return i != 0;
                    else if (r.RawValue is short s) return s != 0;
        return false;
    }
    public static void SetPlotTransparency(Layout? l, bool on)
    {
        // Nothing happens when the flag already matches. Otherwise the application name is passed
        // to Kx.Remove, and turning the flag on adds a single 32-bit record of 1.
        if (l is null || PlotTransparency(l) == on) return;
        Kx.Remove(l, PlotTransparencyApp);
        if (on) l.ExtendedData.Add(PlotTransparencyApp,
            new ACadSharp.XData.ExtendedData([new ACadSharp.XData.ExtendedDataInteger32(1)]));
    }

    /// <summary>Tạo layout chép thiết lập in từ layout nguồn, in theo layout tỉ lệ 1:1.</summary>
    public static Layout? CreateLike(CadEditor ed, string name, Layout source, List<Entity> ents, List<Viewport> viewports)
        => Create(ed, name, l =>
        {
            CopySettings(source, l);
            // The scale is forced to 1:1 with layout plotting. The standard-scale flag is cleared
            // and lineweight printing is set, while the other source flags are kept.
            l.PlotType = PlotType.Layout; l.NumeratorScale = 1; l.DenominatorScale = 1;
            l.Flags = (l.Flags & ~PlotFlags.UseStandardScale) | PlotFlags.PrintLineweights;
        }, ents, viewports);

    /// <summary>CreateLike; exact thì chép nguyên thiết lập của layout nguồn.</summary>
    public static Layout? CreateLike(CadEditor ed, string name, Layout source, List<Entity> ents, List<Viewport> viewports, bool exact)
        => exact ? Create(ed, name, l => { CopySettings(source, l); }, ents, viewports)
                 : CreateLike(ed, name, source, ents, viewports);

    private static Layout? Create(CadEditor ed, string name, Action<Layout> setup, List<Entity> ents, List<Viewport> viewports)
    {
        var doc = ed.Doc;
        // If the existing layout owns *Paper_Space, it is reused in place and returned. Any other
        // layout with this name is deleted in its own undoable step before the new one is built.
        if (doc.Layouts.TryGet(name, out var old))
        {
            // Layout đang gắn *Paper_Space thì dùng lại, không xóa.
            if (IsActivePaper(old)) { Reuse(ed, old, setup, ents, viewports); return old; }
            Delete(ed, old);
        }
        // Block, settings, tab order and contents are all prepared before RunFn, so the do action
        // only has to attach them.
        var blk = new BlockRecord(NextBlock(doc));
        var lay = new Layout(name, blk.Name);
        AssocBlock!.SetValue(lay, blk);
        setup(lay);
        // Đặt tab cuối cùng.
        lay.TabOrder = doc.Layouts.Where(l => l.IsPaperSpace).Select(l => l.TabOrder).DefaultIfEmpty(0).Max() + 1;
        lay.UpdatePaperViewport();
        foreach (var e in ents) blk.Entities.Add(e);
        foreach (var v in viewports) blk.Entities.Add(v);
        ed.RunFn("Tạo Layout " + name,
            () =>
            {
                // On redo, a name that is already present causes a skip, and the block link is
                // restored if it changed in between.
                if (doc.Layouts.ContainsKey(name)) return;
                if (lay.AssociatedBlock != blk) AssocBlock!.SetValue(lay, blk);
                doc.Layouts.Add(lay);
            },
            () => { if (doc.Layouts.ContainsKey(name)) doc.Layouts.Remove(name); DropBlock(doc, blk); },
            null);
        return lay;
    }
    internal static void Setup(Layout lay, Paper p)
    {
        // The fixed configuration uses the PDF plotter, millimetres, monochrome style and 1:1
        // scale, with zero margins and limits equal to the sheet, so layout units are paper
        // millimetres. Without Media, a Paper named A3 gets ISO_full_bleed_A3.
        lay.SystemPrinterName = "DWG To PDF.pc3";
        lay.PaperSize = p.Media ?? "ISO_full_bleed_" + p.Name; lay.PaperWidth = p.W; lay.PaperHeight = p.H;
        lay.PaperUnits = PlotPaperUnits.Milimeters; lay.PaperRotation = PlotRotation.NoRotation;
        lay.PlotType = PlotType.Layout; lay.StyleSheet = "monochrome.ctb";
        lay.NumeratorScale = 1; lay.DenominatorScale = 1; lay.StandardScale = 1; lay.ScaledFit = ScaledType.OneToOne;
        lay.Flags |= PlotFlags.UseStandardScale;
        lay.UnprintableMargin = new PaperMargin(0, 0, 0, 0);
        lay.MinLimits = new XY(0, 0);
        lay.MaxLimits = new XY(p.W, p.H);
    }
    // ---------- Dùng lại ----------
    private static bool IsActivePaper(Layout? l)
        => l?.AssociatedBlock is not null
            && string.Equals(l.AssociatedBlock.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase);
    /// <summary>Các entity của layout, trừ viewport giấy.</summary>
    private static List<Entity> Content(Layout l)
    {
        // The block's first viewport is treated as the sheet's own paper viewport and left out, so
        // clearing or replacing content keeps it.
        var pv = l.AssociatedBlock!.Viewports.FirstOrDefault();
        return l.AssociatedBlock!.Entities.Where(e => !ReferenceEquals(e, pv)).ToList();
    }
    /// <summary>Thay nội dung và thiết lập của layout có sẵn.</summary>
    private static void Reuse(CadEditor ed, Layout l, Action<Layout> setup,
        List<Entity> ents, List<Viewport> viewports)
    {
        // The undo data is captured before RunFn because setup overwrites it: the old content, a
        // detached snapshot layout holding the settings, and the transparency flag.
        var blk = l.AssociatedBlock!;
        var oldEnts = Content(l);
        // Lưu thiết lập cũ để hoàn tác.
        var snap = new Layout("__snap");
        CopySettings(l, snap);
        bool tp0 = PlotTransparency(l);
        var add = ents.Cast<Entity>().Concat(viewports).ToList();
        ed.RunFn("Dùng lại Layout " + l.Name,
            () =>
            {
                // Content is read again at run time, so a redo clears whatever the block holds at
                // that moment.
                foreach (var e in Content(l)) blk.Entities.Remove(e);
                setup(l);
                l.UpdatePaperViewport();
                foreach (var e in add) blk.Entities.Add(e);
            },
            () =>
            {
                // Undo removes only the added items still owned by this block, then restores
                // settings, transparency and the paper viewport. It re-adds old entities only if
                // they have no owner, so anything moved elsewhere meanwhile is left alone.
                foreach (var e in add) if (ReferenceEquals(e.Owner, blk)) blk.Entities.Remove(e);
                CopySettings(snap, l); SetPlotTransparency(l, tp0); l.UpdatePaperViewport();
                foreach (var e in oldEnts) if (e.Owner is null) blk.Entities.Add(e);
            },
            null);
    }
    // Bỏ qua các thuộc tính không gán được.
    private static readonly System.Reflection.PropertyInfo[] PlotProps = typeof(PlotSettings)
        .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();
    /// <summary>
    /// Copies each public read/write, non-indexed property declared on PlotSettings itself, and a
    /// setter that throws is skipped without stopping the rest. Limits and layout flags are then
    /// copied directly.
    /// </summary>
    internal static void CopySettings(Layout from, Layout to)
    { foreach (var p in PlotProps) try { p.SetValue(to, p.GetValue(from)); } catch (System.Reflection.TargetInvocationException) { } to.MinLimits = from.MinLimits; to.MaxLimits = from.MaxLimits; to.LayoutFlags = from.LayoutFlags; }
    public static void Delete(CadEditor ed, Layout? l)
    {
        var doc = ed.Doc;
        // Null and model space are ignored. The layout holding *Paper_Space is only emptied,
        // keeping its paper viewport, while any other layout is removed along with its block.
        if (l is null || !l.IsPaperSpace) return;
        if (IsActivePaper(l))
        {
            // Layout gắn *Paper_Space thì giữ lại, chỉ dọn nội dung.
            var blk0 = l.AssociatedBlock!; var olds = Content(l);
            ed.RunFn("Dọn Layout " + l.Name,
                () => { foreach (var e in Content(l)) blk0.Entities.Remove(e); },
                () => { foreach (var e in olds) if (e.Owner is null) blk0.Entities.Add(e); }, null);
            return;
        }
        // The name and block are captured first because the internal Delete may rename the layout
        // and drops its block. Restore uses both.
        string name = l.Name; var block = l.AssociatedBlock;
        ed.RunFn("Xóa Layout " + name,
            () => Delete(doc, l),
            () => Restore(doc, l, block, name),
            null);
    }
    internal static void Delete(CadDocument doc, Layout l)
    {
        var blk0 = l.AssociatedBlock;
        // A layout named Layout1, in any letter case, gets a unique GUID-based name before
        // removal. Restore later sets the recorded name back.
        if (string.Equals(l.Name, "Layout1", System.StringComparison.OrdinalIgnoreCase))
            l.Name = "__xoa_" + System.Guid.NewGuid().ToString("N");
        if (doc.Layouts.ContainsKey(l.Name)) doc.Layouts.Remove(l.Name);
        DropBlock(doc, blk0);
    }
    /// <summary>Hoàn tác <see cref="Delete(CadDocument, Layout)"/>.</summary>
    internal static void Restore(CadDocument doc, Layout l, BlockRecord? block, string name)
    {
        // Each step checks first, so repeated runs change nothing. A renamed Layout1 re-enters the
        // table under its temporary name and is renamed afterwards.
        if (block is not null && l.AssociatedBlock != block) AssocBlock!.SetValue(l, block);
        if (!doc.Layouts.Any(x => ReferenceEquals(x, l))) doc.Layouts.Add(l);
        if (l.Name != name) l.Name = name;
    }
}
