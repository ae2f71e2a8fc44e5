/*
 * Lays out a ribbon tab so its command groups fit the available width, and builds the group
 * controls. LayoutRibbon0 gets each group's width in three states (full, compact, collapsed to one
 * button), either by building and measuring real controls, cached per tab, or from GroupW
 * estimates. It then shrinks groups until the total fits and widens any it can afford again.
 * Group, CollapsedGroup and the button builders turn each group definition's column strings into
 * buttons, drop-down menus and popups. All of them share the RibbonButtons counter through
 * RibbonBtn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Shapes = Avalonia.Controls.Shapes;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// tab[0] holds the tab's own entry (tab[0][0] is passed to LabelPriority); tab[1..] are group
    /// definitions whose element 0 is the group name and the rest are column strings, so there are
    /// tab.Length - 1 groups.
    /// </summary>
    private void LayoutRibbon0(string[][] tab, double avail)
    {
        int n = tab.Length - 1;
        // Mỗi nhóm 3 trạng thái: 0 = đầy đủ, 1 = gọn, 2 = thu thành một nút.
        double[,] w = new double[n, 3];
        // Real measuring needs groupsHost to be attached to a top level; otherwise the widths come
        // from the GroupW estimates and are not cached.
        bool measured = TopLevel.GetTopLevel(groupsHost) != null;  // đo thật (cửa sổ đang hiển thị)
        var key = (Lang.En ? "en" : "vi") + "|" + UiCmds.Count;
        // Cached widths depend on the label language and the command count, so the whole cache is
        // dropped when either changes. Entries are keyed by the tab array reference, not its
        // contents.
        if (key != ribbonWidthsKey) { ribbonWidths.Clear(); ribbonWidthsKey = key; }
        if (measured && ribbonWidths.TryGetValue(tab, out var cached) && cached.GetLength(0) == n)
        {
            w = cached;
        }
        else if (measured)
        {
            // Every group is built in all three states and measured at infinite size, then removed
            // again. This also bumps RibbonButtons, which is reset before the final build.
            RibbonMeasures++;
            groupsHost.Children.Clear();
            var grp = new Control[n, 3];
            for (int i = 0; i < n; i++)
                for (int s = 0; s < 3; s++)
                {
                    grp[i, s] = s == 2 ? CollapsedGroup(tab[i + 1]) : Group(tab[i + 1], s == 1);
                    groupsHost.Children.Add(grp[i, s]);
                }
            for (int i = 0; i < n; i++)
                for (int s = 0; s < 3; s++)
                {
                    grp[i, s].Measure(Size.Infinity);
                    w[i, s] = grp[i, s].DesiredSize.Width;
                }
            groupsHost.Children.Clear();
            ribbonWidths[tab] = w;
        }
        else
        {
            for (int i = 0; i < n; i++)
                for (int s = 0; s < 3; s++)
                    w[i, s] = GroupW(tab[i + 1], s);
        }
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < n; i++) sb.Append(tab[i + 1][0]).Append(' ')
            .Append((int)w[i, 0]).Append('/').Append((int)w[i, 1]).Append('/').Append((int)w[i, 2]).Append("; ");
        // Diagnostic text holding the available width (capped at 99999) and each group's
        // full/compact/collapsed widths.
        RibbonWidthsText = "khả dụng " + (int)Math.Min(99999, avail) + ": " + sb;
        var states = new int[n];
        double Rem()
        {
            // Total width: 8 for outer padding plus 9 per separator (the 1-wide border with 4+4
            // side margins), plus each group's width in its current state.
            double x = 8 + 9 * Math.Max(0, n - 1);
            for (int i = 0; i < n; i++) x += w[i, states[i]];
            return x;
        }
        // The first two groups (or fewer if there are fewer) are shrunk only after every group to
        // their right.
        int kFix = Math.Min(2, n);
        var pri = new int[n];
        for (int i = 0; i < n; i++) pri[i] = UiLayout.LabelPriority(tab[0][0], tab[i + 1][0]);
        // When some group has a label priority, groups with priority 0 give way first: they are
        // compacted right to left, then non-panel ones are collapsed. After that, prioritised
        // groups are compacted in ascending priority, rightmost first on ties.
        if (pri.Any(p => p > 0))
        {
            // A state change is taken only if it saves more than half a unit of width. This also
            // stops a compact step from undoing a collapse whose button is narrower.
            for (int i = n - 1; i >= 0 && Rem() > avail; i--)
                if (pri[i] == 0 && w[i, 1] < w[i, states[i]] - 0.5)
                    states[i] = 1;
            for (int i = n - 1; i >= 0 && Rem() > avail; i--)
                if (pri[i] == 0 && !UiLayout.IsPanel(tab[i + 1]) && w[i, 2] < w[i, states[i]] - 0.5)
                    states[i] = 2;
            foreach (int i in Enumerable.Range(0, n).Where(x => pri[x] > 0).OrderBy(x => pri[x]).ThenByDescending(x => x))
                if (Rem() > avail && w[i, 1] < w[i, states[i]] - 0.5) states[i] = 1;
        }
        // General order while the total is still too wide: compact groups after the first two
        // (right to left), then the first two, then collapse non-panel groups after the first two,
        // then panel ones, then the first two.
        for (int i = n - 1; i >= kFix && Rem() > avail; i--)
            if (w[i, 1] < w[i, states[i]] - 0.5) states[i] = 1;
        for (int i = kFix - 1; i >= 0 && Rem() > avail; i--)
            if (w[i, 1] < w[i, states[i]] - 0.5) states[i] = 1;
        for (int i = n - 1; i >= kFix && Rem() > avail; i--)
            if (!UiLayout.IsPanel(tab[i + 1]) && w[i, 2] < w[i, states[i]] - 0.5)
                states[i] = 2;
        for (int i = n - 1; i >= kFix && Rem() > avail; i--)
            if (UiLayout.IsPanel(tab[i + 1]) && w[i, 2] < w[i, states[i]] - 0.5)
                states[i] = 2;
        for (int i = kFix - 1; i >= 0 && Rem() > avail; i--)
            if (w[i, 2] < w[i, states[i]] - 0.5) states[i] = 2;

        // Re-widening: groups are visited by descending priority, leftmost first on ties. Each
        // takes the widest lower state that still fits, or keeps its state. Example: widths
        // (200,150,60), (180,120,60), (160,100,60) with avail 500 start at 566. Compacting group 2
        // gives 506 and group 1 gives 446. Expanding either back gives 506, so the result is
        // [0,1,1].
        foreach (int i in Enumerable.Range(0, n).OrderByDescending(x => pri[x]).ThenBy(x => x))
            for (int j = 0; j < states[i]; j++) { int t = states[i]; states[i] = j; if (Rem() <= avail) break; states[i] = t; }
        // The measuring pass also added to these collections and counter, so they are reset before
        // the final build.
        groupsHost.Children.Clear(); layerBoxes.Clear(); propBoxes.Clear(); RibbonButtons = 0;
        for (int i = 0; i < n; i++)
        {
            if (i > 0)
            {
                groupsHost.Children.Add(new Border
                {
                    Width = 1, Margin = new Thickness(4, 4, 4, 8), Background = Line
                });
            }
            groupsHost.Children.Add(
                states[i] == 2 ? CollapsedGroup(tab[i + 1])
              : Group(tab[i + 1], states[i] == 1));
        }
        RibbonGroupStates = states;
    }

    private Control Caption(string name)
    {
        return new TextBlock { Text = Lang.T(name), Foreground = Dim, FontSize = 11,
                               HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 2) };
    }

    private Control GroupCaption(string[] def)
    {
        // Only a group whose last column is an expander gets a ▾ button beside its caption; the
        // expander column is not drawn in the group body.
        if (!UiLayout.IsExpander(def, def.Length - 1)) return Caption(def[0]);
        var ids = ColumnIds(def[def.Length - 1]).Where(UiCmds.ContainsKey).ToList();
        var arrowBtn = new Button { Content = new TextBlock { Text = "\u25be", FontSize = 11, Foreground = Dim, LineHeight = 14 }, Background = Brushes.Transparent, Padding = new Thickness(4, 0, 4, 0), BorderThickness = new Thickness(0), Margin = new Thickness(3, 0, 0, 0),
            MinHeight = 0, Height = 16, Focusable = false, VerticalContentAlignment = VerticalAlignment.Center,
            Tag = "M:" + UiLayout.MoreName(def[def.Length - 1])
        };
        ToolTip.SetTip(arrowBtn, Lang.T(UiLayout.MoreName(def[def.Length - 1])) + ": " + string.Join(", ", ids.Select(LabelOf)));
        // The menu is rebuilt on every click so check states come from SyncChecks at that moment.
        // When MoreMenuProbe is set, it receives the menu instead of it being opened.
        arrowBtn.Click += (s, e) => {
            var mm = new ContextMenu();
            foreach (var id in ids) mm.Items.Add(MenuFor(id));
            SyncChecks(mm);
            LastMoreMenu = mm;
            if (MoreMenuProbe != null) { MoreMenuProbe(mm); return; }
            mm.Open(arrowBtn);
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                                     Margin = new Thickness(0, 0, 0, 1) };
        panel.Children.Add(new TextBlock { Text = Lang.T(def[0]), Foreground = Dim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(arrowBtn); return panel;
    }

    private Control Group(string[] def, bool compact)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Height = LargeMaxText };
        for (int c = 1; c < def.Length; c++)
        {
            var col = def[c];
            if (UiLayout.IsLayerCol(col)) { row.Children.Add(LayerColumn(UiLayout.LayerRows(col))); continue; }
            if (col == "@props") { row.Children.Add(PropsColumn()); continue; }
            if (col.StartsWith("L:"))
            { var id = col.Substring(2); if (UiCmds.ContainsKey(id)) row.Children.Add(Large(id)); continue; }
            if (UiLayout.IsExpander(def, c)) continue;   // cột mở rộng hiện ở nút ▾ của chú thích nhóm
            if (col.StartsWith("M:")) { row.Children.Add(MoreButton(col)); continue; }
            var compactCol = col.StartsWith("I:") || compact;
            if (col.StartsWith("I:")) col = col.Substring(2);
            var stk = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Top,
                                       Margin = new Thickness(1, 1, 1, 0) };
            // Ids missing from UiCmds are skipped, and a column left with no buttons adds no
            // stack.
            foreach (var id in col.Split(','))
                if (UiCmds.ContainsKey(id)) stk.Children.Add(Small(id, compactCol));
            if (stk.Children.Count > 0) row.Children.Add(stk);
        }
        var cell = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2, 0, 2, 0) };
        cell.Children.Add(row);
        cell.Children.Add(GroupCaption(def));
        return cell;
    }

    private Button RibbonBtn(Control content, object tip)
    {
        var btn = new Button { Content = content, Background = Brushes.Transparent, Focusable = false,
                               VerticalContentAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(3) };
        if (tip != null) ToolTip.SetTip(btn, tip);
        // Counts every ribbon button built since the last reset in LayoutRibbon0.
        RibbonButtons++;
        return btn;
    }

    private Control LargeFace(string? id, string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        // Without a command, the face shows the generic "list" icon.
        Control img = id == null ? IconOf("list", 28) : CmdIcon(id, 28);
        img.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(img);
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                                           FontSize = 11.5, MaxWidth = LargeMaxText, Margin = new Thickness(0, 3, 0, 0), LineHeight = 13.5,
                                           HorizontalAlignment = HorizontalAlignment.Center });
        return panel;
    }

    private Button Large(string id)
    {
        var info = UiCmds[id];
        var face = LargeFace(id, LabelOf(id));
        var btn = RibbonBtn(face, RichTip(id));
        btn.MinWidth = 50; btn.Padding = new Thickness(5, 4, 5, 2); btn.Margin = new Thickness(1, 1, 1, 0); btn.Height = 70;
        btn.Tag = id;
        TrackHover(btn, id);
        btn.Click += (s, e) => RunUi(id);
        return btn;
    }

    private Button Small(string id, bool iconOnly)
    {
        var info = UiCmds[id];
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CmdIcon(id, 16));
        if (!iconOnly)
        {
            panel.Children.Add(new TextBlock { Text = LabelOf(id), VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Margin = new Thickness(5, 0, 2, 0) });
        }
        var btn = RibbonBtn(panel, RichTip(id)); TrackHover(btn, id); btn.Height = 23;
        btn.Padding = iconOnly ? new Thickness(5, 2, 5, 2) : new Thickness(4, 2, 6, 2);
        btn.HorizontalContentAlignment = HorizontalAlignment.Left;
        btn.VerticalContentAlignment = VerticalAlignment.Center; btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.Tag = id;
        btn.Click += (s, e) => RunUi(id);
        return btn;
    }

    private Button MoreButton(string c)
    {
        // The name sits between "M:" and the next colon; for "M:Export:a,b", kw is 8 and name is
        // "Export". With no further colon, or one directly at index 2, name is empty.
        var kw = c.IndexOf(':', 2);
        var name = kw > 2 ? c.Substring(2, kw - 2) : "";
        var ids = ColumnIds(c).Where(UiCmds.ContainsKey).ToList();
        // The face uses the first known command's icon; the tooltip lists every command label in
        // the menu.
        var btn = RibbonBtn(LargeFace(ids.Count > 0 ? ids[0] : null, Lang.T(name) + " ▾"),
                            string.Join(", ", ids.Select(LabelOf)));
        btn.MinWidth = 50; btn.Padding = new Thickness(5, 4, 5, 2); btn.Margin = new Thickness(1, 1, 1, 0); btn.Height = 70;
        btn.Tag = "M:" + name;
        btn.Click += (s, e) =>
        {
            var mm = new ContextMenu();
            foreach (var id in ids) mm.Items.Add(MenuFor(id));
            SyncChecks(mm);
            LastMoreMenu = mm;
            if (MoreMenuProbe != null) { MoreMenuProbe(mm); return; }
            mm.Open(btn);
        };
        return btn;
    }

    private Control CollapsedGroup(string[] def)
    {
        bool panel = UiLayout.IsPanel(def);
        // Gathers the commands of every column in the group, for the icon, the tooltip and the
        // non-panel menu.
        var ids = def.Skip(1).SelectMany(ColumnIds).Where(UiCmds.ContainsKey).ToList();
        var btn = RibbonBtn(LargeFace(ids.Count > 0 ? ids[0] : null, Lang.T(def[0]) + " ▾"),
                            string.Join(", ", ids.Select(LabelOf)));
        btn.MinWidth = 50; btn.Padding = new Thickness(5, 4, 5, 2); btn.Margin = new Thickness(1, 1, 1, 0); btn.Height = 70;
        btn.Tag = "G:" + def[0];
        btn.Click += (s, e) =>
        {
            if (panel)
            {
                // Panel groups open a light-dismiss popup holding the full-size group instead of a
                // flat menu.
                var pop = new Popup { PlacementTarget = btn, Placement = PlacementMode.BottomEdgeAlignedLeft, IsLightDismissEnabled = true,
                    Child = new Border { Background = RibbonBg, BorderBrush = Line, BorderThickness = new Thickness(1), Padding = new Thickness(4, 4, 4, 2), Child = Group(def, false) } };
                UiScaleAva.WrapPopup(pop);
                // The popup is added to groupsHost on open and removed when it closes, so repeated
                // clicks do not leave popups behind.
                groupsHost.Children.Add(pop);
                pop.Closed += (s2, e2) => groupsHost.Children.Remove(pop);
                pop.IsOpen = true;
            }
            else
            {
                var mm = new ContextMenu();
                foreach (var id in ids) mm.Items.Add(MenuFor(id));
                SyncChecks(mm);
                LastMoreMenu = mm;
                if (MoreMenuProbe != null) { MoreMenuProbe(mm); return; }
                mm.Open(btn);
            }
        };
        // Wrapped in the same row-plus-caption cell as Group so collapsed and full groups line up.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Height = LargeMaxText };
        row.Children.Add(btn);
        var cell = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2, 0, 2, 0) };
        cell.Children.Add(row);
        cell.Children.Add(Caption(def[0]));
        return cell;
    }
}
