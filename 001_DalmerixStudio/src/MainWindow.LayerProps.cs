/*
 * Builds two ribbon columns: a current-layer combo with optional rows of small buttons, and a
 * narrow column of color, linetype and lineweight combos. Each combo rebuilds its items when its
 * drop-down opens and again through RefreshRibbonState, and the shared comboBusy flag stops
 * SelectionChanged from acting while items are being rebuilt. Picking a value changes the selected
 * entities when there are any, otherwise sets the drawing default, then logs history, redraws,
 * refreshes properties and returns focus to the command box. The same refresh also chooses a
 * contextual ribbon tab from the running command or the kind of selection, and read-only queries
 * report shown tabs, button ids and side panel state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    // --- Cột Lớp hiện hành và cột Properties trên ribbon.

    private Control LayerColumn(string[][] rows)
    {
        // With no rows the column gets a caption instead of a button row, so it uses a top margin
        // of 4, width 190 and a 26-high combo; with rows it uses width 176 and a 24-high combo.
        var col = new StackPanel { Orientation = Orientation.Vertical,
            Margin = new Thickness(4, rows.Length != 0 ? 0 : 4, 4, 0),
            Width = rows.Length != 0 ? 176 : 190 };
        // Hàng nút nhỏ đặt trên / dưới combo lớp.
        Func<string[], Control> rib = ids =>
        {
            var r = new StackPanel { Orientation = Orientation.Horizontal };
            // Ids not registered in UiCmds are skipped, so a row can end up empty.
            foreach (var id in ids)
                if (UiCmds.ContainsKey(id)) r.Children.Add(Small(id, true));
            return r;
        };
        // Only rows[0] (above the combo) and rows[1] (below it, see the later check) are used;
        // further rows are ignored.
        if (rows.Length != 0) col.Children.Add(rib(rows[0]));
        else col.Children.Add(new TextBlock { Text = Lang.T("Lớp hiện hành"), Foreground = Dim,
            FontSize = 11, Margin = new Thickness(1, 0, 0, 2) });
        // Combo không nhận focus: sau khi dùng combo, nhấn ENTER ở dòng lệnh PHẢI
        // là lặp lệnh trước — combo ăn ENTER thì phím tắt bị nuốt.
        var cb = new ComboBox { Focusable = false, Height = rows.Length != 0 ? 24 : 26, MinHeight = 0,
            Padding = new Thickness(6, 0, 4, 0), Margin = new Thickness(0, 1, 0, 1),
            HorizontalAlignment = HorizontalAlignment.Left, FontSize = 12, Name = "curlayer" };
        ToolTip.SetTip(cb, Lang.T("Lớp cho đối tượng vẽ mới — đang chọn đối tượng thì đổi lớp của chúng"));
        // Refilling on open picks up layer and selection changes made since the last fill.
        cb.DropDownOpened += (_, _) => FillLayerBox(cb);
        cb.SelectionChanged += (_, _) =>
        {
            // Items are StackPanels whose Tag holds the Layer; comboBusy is true while
            // FillLayerBox assigns the selection, so that assignment is not treated as a user
            // choice.
            if (comboBusy || Ed == null || cb.SelectedItem is not Control it ||
                it.Tag is not ACadSharp.Tables.Layer ly) return;
            // Only selected entities of the active document count, so a selection from another
            // document falls through to the current-layer branch.
            var sel = Ed.Selection.Where(x => ReferenceEquals(x.Document, Ed.Doc)).ToList();
            if (sel.Count > 0)
            {
                // The same description text goes to EditProps and to the history list.
                Ed.EditProps(sel, x => x.Layer = ly,
                    "Đổi lớp " + sel.Count + " đối tượng → " + ly.Name);
                AddHistory("Đổi lớp " + sel.Count + " đối tượng → " + ly.Name);
            }
            else
            {
                Ed.CurrentLayer = ly;
                AddHistory("Lớp hiện hành: " + ly.Name);
            }
            View.InvalidateScene();
            RefreshProps();
            // The combo is not focusable, so focus goes back to the command box and ENTER there
            // repeats the previous command.
            CmdBox.Focus();
        };
        FillLayerBox(cb);
        // Registered so RefreshRibbonState refills this combo along with the others.
        layerBoxes.Add(cb);
        col.Children.Add(cb);
        if (rows.Length > 1) col.Children.Add(rib(rows[1]));
        return col;
    }

    /// <summary>Màu ô mẫu của lớp.</summary>
    private static IBrush LayerBrush(ACadSharp.Tables.Layer l)
    {
        try
        {
            var c = l.Color;
            // Only true colors and index colors 1–255 use their RGB; any other index, or an
            // exception while reading the color, gives a white swatch.
            if (c.IsTrueColor || (c.Index > 0 && c.Index < 256))
                return ThemeAva.Data(new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)));
        }
        catch { }
        return ThemeAva.Data(new SolidColorBrush(Colors.White));
    }

    /// <summary>Nạp danh mục các lớp (ô mẫu + tên, lớp tắt mờ kèm “(tắt)”) và
    /// chọn sẵn lớp hiện hành — giống palette Layers của AutoCAD.</summary>
    private void FillLayerBox(ComboBox cb)
    {
        // Without an editor the combo keeps its previous items.
        if (Ed == null) return;
        // The flag is cleared in finally, so a failure during the rebuild cannot leave both combo
        // handlers permanently disabled.
        comboBusy = true;
        try
        {
            var items = new List<Control>();
            Control? selItem = null;
            var cur = Ed.CurrentLayer;
            var sel = Ed.Selection.Where(x => ReferenceEquals(x.Document, Ed.Doc)).ToList();
            if (sel.Count > 0)
            {
                // Có đối tượng đang chọn → hiện lớp của chúng
                var ls = sel.Select(x => x.Layer).Distinct().ToList();
                // Entities spread over several layers leave cur null, so no item matches and the
                // combo shows blank with the placeholder set below.
                cur = ls.Count == 1 ? ls[0] : null;   // ô trống = nhiều lớp khác nhau
            }
            // Sorted by name ignoring case under the current culture, so "a" and "A" sort
            // together.
            foreach (var ly in Doc.Layers.OrderBy(x => x.Name,
                         StringComparer.CurrentCultureIgnoreCase))
            {
                var it = new StackPanel { Orientation = Orientation.Horizontal, Tag = ly };
                it.Children.Add(new Border { Width = 11, Height = 11, Background = LayerBrush(ly),
                    BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                it.Children.Add(new TextBlock { Text = ly.Name + (ly.IsOn ? "" : "  (" + Lang.T("tắt") + ")"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ly.IsOn ? ThemeAva.Map(Brushes.White) : Dim });   // IsOn=false: lớp tắt, đối tượng ẩn
                items.Add(it);
                // Matched by reference against the layer object, not by name.
                if (ReferenceEquals(ly, cur)) selItem = it;
            }
            cb.ItemsSource = items;
            cb.SelectedItem = selItem;
            if (selItem == null && sel.Count > 0) cb.PlaceholderText = Lang.T("*nhiều lớp*");
        }
        finally { comboBusy = false; }
    }

    /// <summary>Cột Properties (hẹp): Màu / Kiểu đường / Độ dày — ba ComboBox
    /// hiển thị giá trị hiện hành, đổi đối tượng đang chọn hoặc đặt mặc định.</summary>
    private Control PropsColumn()
    {
        var col = new StackPanel { Orientation = Orientation.Vertical,
            Margin = new Thickness(4, 2, 4, 0), Width = 150 };
        // Each current() callback supplies the drawing default shown when nothing is selected.
        col.Children.Add(PropCombo("Màu", ColorItems,
            () => Ed != null ? PropModel.ColorText(Ed.Doc.Header.CurrentEntityColor) : "ByLayer"));
        col.Children.Add(PropCombo("Kiểu đường", LtItems,
            () => Ed != null && Ed.Doc.Header.CurrentLineType != null
                ? Ed.Doc.Header.CurrentLineType.Name : "ByLayer"));
        // ByLayer and ByBlock are put first and filtered out of WeightChoices so they appear
        // exactly once, at the top.
        col.Children.Add(PropCombo("Độ dày nét",
            () => new[] { "ByLayer", "ByBlock" }.Concat(
                PropModel.WeightChoices().Where(x => x != "ByLayer" && x != "ByBlock")).ToList(),
            () => Ed != null ? PropModel.WeightText(Ed.Doc.Header.CurrentEntityLineWeight) : "ByLayer"));
        return col;
    }

    private List<string> ColorItems()
    {
        var l = new List<string> { "ByLayer", "ByBlock" };
        // Adds index colors 1 through 7 in their PropModel text form.
        for (short i = 1; i <= 7; i++) l.Add(PropModel.ColorText(new ACadSharp.Color(i)));
        // This last entry is an action rather than a value; choosing it starts the COLOR command.
        l.Add(Lang.T("Chọn màu…"));
        return l;
    }

    private List<string> LtItems()
    {
        var l = new List<string> { "ByLayer", "ByBlock" };
        // Các kiểu đường của bản vẽ, trừ ByLayer/ByBlock đã có ở đầu danh sách
        if (Ed != null)
            l.AddRange(Ed.Doc.LineTypes.Select(x => x.Name)
                .Where(n => !n.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) &&
                    !n.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)));
        // This last entry starts the LINETYPE command instead of setting a value.
        l.Add(Lang.T("Khác…"));
        return l;
    }

    /// <summary>
    /// what is used both as the tooltip text and as the PropModel row name to look up, so it must
    /// equal that row's Name.
    /// </summary>
    private ComboBox PropCombo(string what, Func<List<string>> items, Func<string> current)
    {
        var cb = new ComboBox { Focusable = false, Height = 22, MinHeight = 0,
            Margin = new Thickness(0, 1, 0, 1), FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 0, 6, 0) };
        ToolTip.SetTip(cb, Lang.T(what));
        Action fill = () =>
        {
            comboBusy = true;
            try
            {
                // A fresh list is taken on every fill, so the insert below never accumulates
                // entries.
                var list = items();
                var cur = current();
                // Có đối tượng đang chọn → giá trị hiển thị lấy từ PropModel.Build.
                if (Ed != null && Ed.Selection.Count > 0)
                {
                    // With a selection, the value of the PropModel row named what replaces the
                    // drawing default; unlike the layer combo, this selection is not filtered by
                    // document.
                    var row = PropModel.Build(Ed, Ed.Selection.ToList())
                        .FirstOrDefault(r => r.Name == what);
                    if (row != null) cur = row.Value;
                }
                // A value absent from the list, such as a true color or a lineweight outside the
                // choices, is inserted at the top so SelectedItem can match it.
                if (!list.Contains(cur)) list.Insert(0, cur);
                cb.ItemsSource = list;
                cb.SelectedItem = cur;
            }
            catch { }
            finally { comboBusy = false; }
        };
        // Initial fill; later fills come from drop-down opening and RefreshRibbonState.
        fill();
        cb.DropDownOpened += (_, _) => fill();
        cb.SelectionChanged += (_, _) =>
        {
            // Ignores changes made while a fill is assigning items.
            if (comboBusy || Ed == null || cb.SelectedItem is not string v) return;
            // Compared with the translated labels because the item lists were built with Lang.T.
            if (v == Lang.T("Chọn màu…")) { StartCmd("COLOR"); return; }
            if (v == Lang.T("Khác…")) { StartCmd("LINETYPE"); return; }
            // undo holds the history text; "?" marks a value that could not be applied to the
            // drawing default.
            string? undo = null;
            if (Ed.Selection.Count > 0)
            {
                // Đổi thuộc tính của các đối tượng đang chọn
                var row = PropModel.Build(Ed, Ed.Selection.ToList()).FirstOrDefault(r => r.Name == what);
                // row.Set applies the value to the selection and returns the history text, or null
                // to log nothing.
                if (row != null && row.Set != null) undo = row.Set(v);
            }
            else
            {
                // Đặt mặc định bản vẽ — chính xác là SET COLOR/LINETYPE/LWEIGHT
                var h = Ed.Doc.Header;
                if (what == "Màu")
                {
                    if (PropModel.ParseColor(v, out var col)) h.CurrentEntityColor = col;
                    else undo = "?";
                }
                else if (what == "Kiểu đường")
                {
                    // LT có sẵn → đổi mặc định (giống script SET LINETYPE)
                    if (Ed.Doc.LineTypes.TryGetValue(v, out var lt))
                        ScriptCmds.SetCurrentLinetype(Ed, lt.Name);
                    else undo = "?";
                }
                else if (PropModel.ParseWeight(v, out var w)) h.CurrentEntityLineWeight = w;
                else undo = "?";
            }
            if (undo != null) AddHistory(undo);
            View.InvalidateScene();
            RefreshProps();
            CmdBox.Focus();
        };
        // The fill action is kept so RefreshRibbonState can rerun it.
        propBoxes.Add(Tuple.Create(cb, fill));
        return cb;
    }

    private void RefreshRibbonState()
    {
        foreach (var cb in layerBoxes) FillLayerBox(cb);
        // Item2 is the fill action stored by PropCombo.
        foreach (var t in propBoxes) t.Item2();
        SyncContextTab();
    }

    /// <summary>Tab NGỮ CẢNH tự hiện theo loại đối tượng đang chọn hoặc lệnh
    /// đang chạy, biến mất khi bỏ chọn.</summary>
    private void SyncContextTab()
    {
        // want is the contextual tab definition to show; null means no contextual tab.
        string[][]? want = null;
        if (Ed != null)
        {
            var act = Ctl.ActiveCommand;
            // Priority: block editing, then a running HATCH command, then a single xref, image,
            // PDF or hatch, then a uniform selection kind.
            if (Ed.BlockEdit != null) want = UiLayout.CtxBlockEditor;   // soạn block
            else if (act == "HATCH") want = UiLayout.CtxHatchNew;       // lệnh tô màu đang chạy
            else if (act == null && Ed.Selection.Count == 1)
            {
                var ex = Ed.Selection.First();
                if (ex is ACadSharp.Entities.Insert bi && bi.Block != null &&
                    (bi.Block.Flags & (ACadSharp.Blocks.BlockTypeFlags.XRef | ACadSharp.Blocks.BlockTypeFlags.XRefOverlay)) != 0)
                    want = UiLayout.CtxXref;
                else if (ex is ACadSharp.Entities.RasterImage) want = UiLayout.CtxImage;
                else if (ex is ACadSharp.Entities.PdfUnderlay) want = UiLayout.CtxPdf;
                else if (ex is ACadSharp.Entities.Hatch) want = UiLayout.CtxHatchEdit;
            }
            // A uniform selection kind is considered only while no command is running.
            if (want == null && act == null) want = SelectionContext();
        }
        // Compared by reference with the tab already shown, so an unchanged context does nothing.
        if (want == ctxDef || tabRow == null) return;
        // The contextual tab sits at index RibbonDef.Length, just past the fixed tabs; reopen is
        // true when one exists and is the tab being viewed.
        bool reopen = ctxDef != null && ribbonTab == UiLayout.RibbonDef.Length;
        if (ctxHead != null) { tabRow.Children.Remove(ctxHead); ctxHead = null; }
        ctxDef = want;
        if (want == null)
        {
            // Goes back to the tab viewed before the context appeared, or only relays out the tabs
            // if the user had moved away.
            if (reopen) SelectRibbonTab(ctxPrevTab); else LayoutRibbonTabs();   // giữ tab đang xem
            return;
        }
        // Saved only when the user is not already on a contextual tab, so switching between two
        // contexts still returns to the original tab.
        if (!reopen) ctxPrevTab = ribbonTab;
        ctxHead = TabHead(want[0][0], UiLayout.RibbonDef.Length, true);
        // The contextual header is inserted just before the tabMore header.
        tabRow.Children.Insert(tabRow.Children.IndexOf(tabMore), ctxHead);
        SelectRibbonTab(UiLayout.RibbonDef.Length);
    }

    private string[][]? SelectionContext()
    {
        var es = Ed!.Selection;
        var n = es.Count;
        // Example: 401 selected entities give null without inspecting any of them.
        if (n == 0 || n > 400) return null;   // lựa chọn quá lớn thì không dò loại
        string? kind = null;
        bool child = false;
        foreach (var e in es)
        {
            var k = SelKind(e);
            // Wall parts do not set kind; they are allowed only alongside walls.
            if (k == "wallpart") child = true;   // mặt tường vua/tô/nắp — đi cùng tường
            else
            {
                // Any unknown entity or a second kind ends the scan, e.g. a wall plus a door gives
                // null.
                if (k == null || (kind != null && k != kind)) return null;
                kind = k;
            }
        }
        // Example: two KT_OWNER hatches alone give null, while a wall plus its hatch gives the
        // wall tab.
        if (child && kind != "wall") return null;   // chỉ mặt tường mà không có tường
        return kind switch
        {
            "wall" => UiLayout.CtxWall,
            "door" => UiLayout.CtxDoor,
            "dim" => UiLayout.CtxDim,
            "text" => UiLayout.CtxText,
            "block" => UiLayout.CtxBlock,
            "pline" => UiLayout.CtxPline,
            "array" => UiLayout.CtxArray,
            _ => null,
        };
    }

    private static string? SelKind(ACadSharp.Entities.Entity e)
    {
        // The wall test runs first, ahead of the layer and type tests.
        if (KtModel.IsWall(e)) return "wall";
        // Upper-cased invariantly, so a layer named "kt-vua" also matches.
        var ln = e.Layer != null ? e.Layer.Name.ToUpperInvariant() : "";
        // Mặt tường vua/tô/nắp — KHÔNG phải tô màu thường
        if ((e is ACadSharp.Entities.Hatch && Kx.Has(e, "KT_OWNER")) || ln == "KT-VUA") return "wallpart";
        if (e is ACadSharp.Entities.Insert ins)
        {
            // Opening and door data are checked before the array tag; xref inserts give null here.
            if (Kx.Has(e, "KT_OPENING") || Kx.Has(e, "KT_DOOR")) return "door";
            if (Kx.Has(e, "LORLEFEN_MANG")) return "array";
            return ins.Block == null ||
                (ins.Block.Flags & (ACadSharp.Blocks.BlockTypeFlags.XRef | ACadSharp.Blocks.BlockTypeFlags.XRefOverlay)) != 0
                ? null : "block";
        }
        if (e is ACadSharp.Entities.Dimension) return "dim";
        if (e is ACadSharp.Entities.TextEntity || e is ACadSharp.Entities.MText) return "text";
        if (e is ACadSharp.Entities.LwPolyline || e is ACadSharp.Entities.Polyline2D) return "pline";
        return null;
    }

    internal List<string> RibbonTabNamesShown()
    {
        // The current tab is listed even if TabAllowed rejects it.
        int sel = ribbonTab;
        // Each header's Tag is its index into RibbonDef, and a tab's name is the first cell of its
        // first row.
        return tabHeads.Where(h => (int)h.Tag! is var i && (TabAllowed(i) || i == sel))
            .Select(h => UiLayout.RibbonDef[(int)h.Tag!][0][0]).ToList();
    }

    internal int RibbonTabIndex(string name)
    {
        for (int i = 0; i < UiLayout.RibbonDef.Length; i++)
            if (UiLayout.RibbonDef[i][0][0] == name) return i;
        // -1 when no tab has that name.
        return -1;
    }

    internal List<string> RibbonIdsShown()
    {
        var ids = new List<string>();
        // Declared first so the lambda can call itself recursively.
        Action<Control> walk = null!;
        walk = c =>
        {
            // Buttons with a string Tag are recorded, and their content is not walked.
            if (c is Button b && b.Tag is string id) ids.Add(id);
            if (c is Panel p) { foreach (var ch in p.Children) walk(ch); }
            else if (c is Decorator d && d.Child != null) walk(d.Child);
            else if (c is ContentControl cc && cc.Content is Control inner && c is not Button) walk(inner);
        };
        // Nothing is collected before groupsHost exists.
        if (groupsHost != null) walk(groupsHost);
        return ids;
    }

    /// <summary>
    /// The side panel counts as detached whenever a floating window is held.
    /// </summary>
    internal bool SideDetached => sideFloat != null;
    internal Window? SideFloatWindow => sideFloat;
    internal bool SideHiddenByStart => sideHiddenByStart;
    internal int SideStripCount => sideStripBtns.Count;
    internal Control? SidePanelForTest => sidePanel;
    /// <summary>
    /// False until the properties panel has been created.
    /// </summary>
    internal bool SideVisible => propsPanel != null && propsPanel.IsVisible;
}
