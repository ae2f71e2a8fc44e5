/*
 * Implements automation calls that a LISP program makes on the drawing: adding and showing
 * paper-space viewports, and plotting layouts to a PDF file. Each handler checks its arguments
 * first and then does document work inside Host.Ui, so bad input throws before anything is
 * touched. SetPlotLayouts and PlotToFile share the plotLayouts field: the first stores names, and
 * the next plot reads and clears them. The small context classes pair an add step with a remove
 * step for a block record or a dictionary entry, and VlaCallState turns an object's extended data
 * into parallel code and value arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Exceptions;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using CSMath;

namespace Dalmerix.Studio.Lisp
{
    public static partial class LispVla
    {
        private sealed partial class AutomationHandlers
        {
            internal object AddPaperViewport(LispVm v, List<object> a) // (space point width height)
            {
                LispLib.Need(a, 4, 4);
                var p = ToXYZ(a[1]);
                double w = LispLib.D(a[2]), hh = LispLib.D(a[3]);
                // The negated comparisons reject NaN as well as zero and negative sizes, since any
                // comparison with NaN is false.
                if (!(w > 0) || !(hh > 0)) throw new LispError("Automation Error. Invalid input");
                return Host.Ui(() =>
                {
                    var ctx = Host.Ctx;
                    // When the first argument does not resolve to a BlockRecord, the viewport goes
                    // into the active paper space.
                    var space = ObjOfOrNull(a[0]) as BlockRecord ?? ActivePaper(Host);
                    var vp = LayoutOps.FitViewport(ctx.Ed.ModelCs, p.X, p.Y, w, hh,
                                                   ctx.Ed.CurrentLayer);
                    // New viewports start switched off; SetViewportDisplay is what turns them on.
                    vp.Status |= ViewportStatusFlags.ViewportOff;
                    // The editor's current space takes the AddEntities path and any other space
                    // takes AddTo, both under the same label.
                    if (space == ctx.Ed.Space)
                        ctx.Ed.AddEntities(new List<Entity> { vp }, "vla-AddPViewport");
                    else ctx.Ed.AddTo(space, new List<Entity> { vp }, "vla-AddPViewport");
                    return new VlaObject(vp, null, null);
                });
            }

            /// <summary>
            /// A true argument clears ViewportOff and nil sets it. The call always returns nil.
            /// </summary>
            internal object SetViewportDisplay(LispVm v, List<object> a) // (viewport bool)
            {
                LispLib.Need(a, 2, 2);
                var vp = EntOf(a[0]) as Viewport ?? throw new LispError("bad argument type: Viewport");
                bool on = Truthy(a[1]);
                Host.Ui(() =>
                {
                    LayoutOps.SetFlag(Host.Ctx.Ed, new[] { vp },
                                      ViewportStatusFlags.ViewportOff, !on, "vla-Display");
                    return null;
                });
                return null;
            }

            /// <summary>
            /// The first argument is only counted. The names are stored inside Host.Ui, the same
            /// place PlotToFile reads and clears them.
            /// </summary>
            internal object SetPlotLayouts(LispVm v, List<object> a) // (target names)
            {
                LispLib.Need(a, 2, 2);
                var names = Items(a[1]).Select(x => LispLib.S(Unwrap(x))).ToList();
                Host.Ui(() => { plotLayouts = names; return null; });
                return null;
            }

            /// <summary>
            /// The first argument is not read, and an optional third argument is accepted but
            /// ignored.
            /// </summary>
            internal object PlotToFile(LispVm v, List<object> a) // (plot path) → :vlax-true/:vlax-false
            {
                LispLib.Need(a, 2, 3);
                string file = LispLib.S(a[1]);
                return Host.Ui(() =>
                {
                    var ctx = Host.Ctx;
                    // With no earlier SetPlotLayouts call, only the active layout is plotted, and
                    // an empty name is used when there is none.
                    var list = plotLayouts ?? [ActiveLayout(Host)?.Name ?? ""];
                    var pages = new List<PlotPage>();
                    foreach (string n in list)
                    {
                        var l = LayoutOps.ByName(ctx.Doc, n);
                        // Unknown names, and layouts for which LayoutPage gives null, are skipped
                        // without a message.
                        if (l == null) continue;
                        var pg = Plot.LayoutPage(l);
                        if (pg != null) pages.Add(pg);
                    }
                    // Cleared before plotting, so a stored list applies to one PlotToFile call
                    // even when that call fails.
                    plotLayouts = null;
                    if (pages.Count == 0)
                    {
                        ctx.Note("vla-PlotToFile: không có Layout giấy để in (Lorlefen in Layout; Model in bằng lệnh PLOT)");
                        return v.Intern(":VLAX-FALSE");
                    }
                    // "sheet1" becomes "sheet1.pdf", while "sheet1.png" keeps its extension and is
                    // still written by Plot.Pdf.
                    if (!System.IO.Path.HasExtension(file)) file += ".pdf";
                    string err = Plot.Pdf(ctx.Ed.ModelCs, pages, new PlotOpts(), file);
                    // A non-null string from Plot.Pdf is treated as an error message.
                    if (err != null) { ctx.Note("vla-PlotToFile: " + err); return v.Intern(":VLAX-FALSE"); }
                    return v.Intern(":VLAX-TRUE");
                });
            }

            internal object PlotToDevice(LispVm v, List<object> a) // (page) — Lorlefen in ra máy in
            {
                // The delegate is created once and cached. Nothing is printed, and the call always
                // answers :VLAX-FALSE.
                Host.Ui(PlotToDeviceHandler ??= new Func<object>(NotifyDevicePlot));
                return v.Intern(":VLAX-FALSE");
            }

            internal object NotifyDevicePlot()
            {
                Host.Ctx.Note("vla-PlotToDevice: Lorlefen in ra máy in bằng lệnh PLOT");
                return null;
            }
        }

        private sealed class VlaCallState
        {
            public CadObject Target;
            public string app;
            public List<object> Results;

            internal object CollectXData()
            {
                var codes = new List<object>();
                var values = new List<object>();
                foreach (var e in Target.ExtendedData)
                {
                    // An empty filter or "*" keeps every application. Otherwise names are matched
                    // as wildcards after both sides are upper-cased, so the match ignores case.
                    if (app.Length > 0 && app != "*" &&
                        !LispLib.WcMatch(e.Key.Name.ToUpperInvariant(), app.ToUpperInvariant())) continue;
                    // Each kept application contributes a 1001 code with its name, followed by its
                    // own records.
                    codes.Add((short)1001);
                    values.Add(e.Key.Name);
                    foreach (ExtendedDataRecord r in e.Value.Records)
                    {
                        codes.Add((short)r.Code);
                        // Control strings are written as "{" or "}" according to IsClosing, not as
                        // their raw value.
                        if (r is ExtendedDataControlString cs) values.Add(cs.IsClosing ? "}" : "{");
                        else values.Add(XVal(r.RawValue));
                    }
                }
                // When nothing matched, both output places are set to nil.
                SetOut(Results[2], codes.Count > 0 ? VArrT(codes, 2) : null);
                SetOut(Results[3], values.Count > 0 ? VArr(values, 12) : null);
                return null;
            }
        }

        private sealed class AddContext
        {
            public CadDocument Document;
            public CadDictionary RootDictionary;
        }

        private sealed class BlockAddContext
        {
            public string BlockName;
            public BlockRecord Block;
            public AddContext DocContext;

            internal void AddToBlockTable()
            {
                // A block is added only when no record of that name exists, so a duplicate name
                // leaves the existing record in place.
                if (!DocContext.Document.BlockRecords.Contains(BlockName))
                    DocContext.Document.BlockRecords.Add(Block);
            }

            internal void RemoveBlock() => LayoutWriter.DropBlock(DocContext.Document, Block);
        }

        private sealed class DictionaryAddContext
        {
            public string Key;
            public CadDictionary Item;
            public AddContext Context;

            internal void AddToDictionary()
            {
                // An existing key is left holding its current item.
                if (!Context.RootDictionary.ContainsKey(Key))
                    Context.RootDictionary.Add(Key, Item);
            }

            internal void RemoveFromDictionary() => Context.RootDictionary.Remove(Key);
        }

        /// <summary>
        /// These static delegate slots are null until something assigns them.
        /// </summary>
        private static class ConverterCache
        {
            public static Func<object, object> ConvertToObject;
            public static Func<object, double> ConvertToDouble;
            public static Func<object, CadObject> ConvertToCadObject;
            public static Action<LispHost, ScriptCtx> SetupHostContext;
        }
    }
}
