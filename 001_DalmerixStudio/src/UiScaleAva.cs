using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace Dalmerix.Studio;

/// <summary>Uniform UI scale factor <see cref="K"/>, applied to popups, context menu/tooltip templates and secondary windows.</summary>
public static class UiScaleAva
{
    /// <summary>
    /// A value of 1.0 means no scaling; Apply must be called after changing it.
    /// </summary>
    public static double K = 1.0;
    static bool hooked;
    // marks the LayoutTransformControl wrappers created here
    const string Marker = "lorlefen-uiscale";
    static readonly List<WeakReference<LayoutTransformControl>> popupWraps = new();

    static ITransform Tf() => new ScaleTransform(K, K);

    static bool IsOne => Math.Abs(K - 1.0) < 1e-9;
    public static void Hook()
    {
        if (hooked) return;
        hooked = true;
        // wrap the popup of every templated control as soon as its template is applied
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<TemplatedControl>((c, e) =>
        {
            Popup? pop = null;
            try { pop = e.NameScope.Find<Popup>("PART_Popup"); } catch { }
            if (pop is not null) WrapPopup(pop);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // refresh the scale of wrapped popups when they open
        Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((p, e) =>
        {
            // The transform is rebuilt on each open so popups wrapped earlier pick up the current
            // K.
            if (p.IsOpen && p.Child is LayoutTransformControl ltc2 && Equals(ltc2.Tag, Marker)) ltc2.LayoutTransform = Tf();
        });
        // The main window is excluded because only secondary windows are scaled here.
        Window.LoadedEvent.AddClassHandler<Window>((w, e) => { if (!(w is MainWindow)) ApplyWindow(w); }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
    /// <summary>Wraps the popup's child in a scaled <see cref="LayoutTransformControl"/>; idempotent.</summary>
    public static void WrapPopup(Popup? p)
    {
        // Open popups are skipped because swapping their child while shown would disturb layout.
        // Popups that inherit their owner's transform are skipped too, since they would otherwise
        // scale twice.
        if (p is null || p.IsOpen || p.InheritsTransform) return;
        var ch = p.Child;
        if (ch is not null && (ch is not LayoutTransformControl ltc0 || !Equals(ltc0.Tag, Marker))) { /* wrap */ }
        else return; // already wrapped
        // The child is detached before re-parenting, since a control can have only one logical
        // parent.
        p.Child = null;
        var sc = new LayoutTransformControl { Tag = Marker, LayoutTransform = Tf(), Child = ch };
        p.Child = sc;
        // Weak references let closed popups be collected; dead entries are pruned on each add.
        lock (popupWraps) { popupWraps.RemoveAll(r => !r.TryGetTarget(out _)); popupWraps.Add(new WeakReference<LayoutTransformControl>(sc)); }
    }
    /// <summary>Reapplies the current scale to wrapped popups and rebuilds the scaled ContextMenu/ToolTip templates.</summary>
    internal static void Apply()
    {
        lock (popupWraps) foreach (var r in popupWraps) if (r.TryGetTarget(out var ltc)) ltc.LayoutTransform = Tf();
        if (Application.Current is not { } app) return;
        // The previous template styles are always removed first, so repeated calls never stack
        // scales.
        if (templStyles is not null) { app.Styles.Remove(templStyles); templStyles = null; }
        // At a scale of 1 the stock templates are left in place.
        if (IsOne) return;
        templStyles = new Styles();
        AddWrapped<ContextMenu>(app, templStyles);
        AddWrapped<ToolTip>(app, templStyles);
        if (templStyles.Count > 0) app.Styles.Add(templStyles); else templStyles = null;
    }
    static Styles? templStyles;
    /// <summary>
    /// Adds a style whose template builds the theme's original template and wraps it in a <see cref="LayoutTransformControl"/> scaled by <see cref="K"/>.
    /// </summary>
    static void AddWrapped<T>(Application app, Styles into) where T : TemplatedControl
    {
        if (!app.TryFindResource(typeof(T), app.ActualThemeVariant, out var res) || res is not Avalonia.Styling.ControlTheme theme) return;
        Avalonia.Controls.Templates.IControlTemplate? baseT = null;
        // The setter is searched up the BasedOn chain, stopping at the first theme that defines a
        // Template.
        for (Avalonia.Styling.ControlTheme? t = theme; t is not null && baseT is null; t = t.BasedOn)
            foreach (var s in t.Setters.OfType<Avalonia.Styling.Setter>())
                if (ReferenceEquals(s.Property, TemplatedControl.TemplateProperty)) { baseT = s.Value as Avalonia.Controls.Templates.IControlTemplate; break; }
        if (baseT is null) return;
        // K is captured now, so a later change needs Apply to rebuild the templates.
        var k = K;
        var tmpl = new FuncControlTemplate<T>((c, ns) =>
        {
            var built = baseT.Build(c);
            // An empty Panel stands in when the base template builds nothing.
            if (built?.Result is null) return new Panel();
            // copy the template's names into the name scope of this template
            foreach (var kv in NamesOf(built)) { try { ns.Register(kv.Key, kv.Value); } catch { } }
            return new LayoutTransformControl { Tag = Marker, LayoutTransform = new ScaleTransform(k, k), Child = built.Result };
        });
        var ms = new Avalonia.Styling.Style(x => x.OfType<T>());
        ms.Setters.Add(new Avalonia.Styling.Setter(TemplatedControl.TemplateProperty, tmpl));
        into.Add(ms);
    }
    // named controls of the built template tree that are registered in its name scope
    static IEnumerable<KeyValuePair<string, object>> NamesOf(Avalonia.Controls.Templates.TemplateResult<Avalonia.Controls.Control> r)
    {
        var stack = new Stack<Visual>(); stack.Push(r.Result);
        while (stack.Count > 0)
        {
            var v = stack.Pop();
            // Only controls that the built scope actually maps to this name are yielded, so nested
            // scopes with the same name are excluded.
            if (v is Control c && !string.IsNullOrEmpty(c.Name) && ReferenceEquals(r.NameScope.Find(c.Name), c)) yield return new KeyValuePair<string, object>(c.Name!, c);
            foreach (var ch in v.GetVisualChildren()) stack.Push(ch);
            // Logical children are followed only when no visual children exist yet, for example
            // before the template is applied.
            if (v is ContentControl cc && cc.Content is Visual cv && !v.GetVisualChildren().Any()) stack.Push(cv);
            if (v is Decorator dd && dd.Child is not null && !v.GetVisualChildren().Any()) stack.Push(dd.Child);
            if (v is Panel pnl && !v.GetVisualChildren().Any()) foreach (var ch in pnl.Children) stack.Push(ch);
        }
    }
    /// <summary>Wraps the content of a secondary window in a scaled <see cref="LayoutTransformControl"/> and scales its size and limits.</summary>
    public static void ApplyWindow(Window? w)
    {
        if (w is null || w is MainWindow) return;
        var cur = w.Content as Control;
        // A window that is already wrapped only gets the current scale; its size is not multiplied
        // again.
        if (cur is LayoutTransformControl ltc && Equals(ltc.Tag, Marker)) { ltc.LayoutTransform = Tf(); return; }
        // Content tagged "lorlefen-dlg-fit" is left unscaled.
        if (cur is not null && Equals(cur.Tag, "lorlefen-dlg-fit")) return;
        if (cur is null || IsOne) return;
        w.Content = null;
        var sc = new LayoutTransformControl { Child = cur, LayoutTransform = Tf(), Tag = Marker };
        w.Content = sc;
        // scale explicit size and limits
        if (w.SizeToContent != SizeToContent.WidthAndHeight) { if (w.SizeToContent != SizeToContent.Width && !double.IsNaN(w.Width)) w.Width *= K; if (w.SizeToContent != SizeToContent.Height && !double.IsNaN(w.Height)) w.Height *= K; }
        // Zero minimums and infinite maximums stay unbounded.
        if (w.MinWidth > 0) w.MinWidth *= K; if (w.MinHeight > 0) w.MinHeight *= K;
        if (!double.IsInfinity(w.MaxWidth)) w.MaxWidth *= K; if (!double.IsInfinity(w.MaxHeight)) w.MaxHeight *= K;
    }
}
