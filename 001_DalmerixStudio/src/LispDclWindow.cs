/*
 * Builds an Avalonia window from a parsed DCL tile tree (D.Root) and runs it modally, passing tile
 * events to a script callback and applying the operations it returns. Build walks the DclNode tree
 * recursively. It registers keyed controls in ctl, radio buttons in groups, and detached field
 * labels in lbls, so later lookups work by tile key. The constructor then pushes the initial
 * lists, values, images and disabled states while quiet is set. User events go through Fire, which
 * calls D.Fire with a snapshot of all input values, then Apply replays the returned DlgOp list,
 * and Finish or OnClosing record D.Done, D.Status and the window position for Run to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dalmerix.Studio.Lisp;
using CC = System.StringComparer;

namespace Dalmerix.Studio;

/// <summary>
/// Modal window whose controls mirror one LispDialog; D is the state shared between this window,
/// the script callback and the caller of Run.
/// </summary>
public sealed class LispDclWindow : Window
{
    /// <summary>
    /// All numbers sent to or parsed from the script use the invariant culture, so a slider value
    /// or list index never depends on the user's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    static readonly IBrush Dim = new SolidColorBrush(Color.FromRgb(154, 167, 180), 1);
    static readonly IBrush Frame = new SolidColorBrush(Color.FromRgb(74, 84, 96), 1);
    static readonly IBrush Err = new SolidColorBrush(Color.FromRgb(255, 123, 107), 1);
    /// <summary>
    /// GraphicsBg, DlgBg, DlgFg and Frame are also returned by BrushOf for the symbolic negative
    /// color codes produced by ColorCode.
    /// </summary>
    static readonly IBrush GraphicsBg = new SolidColorBrush(Color.FromRgb(27, 32, 38), 1);
    static readonly IBrush DlgBg = new SolidColorBrush(Color.FromRgb(37, 43, 51), 1);
    static readonly IBrush DlgFg = new SolidColorBrush(Color.FromRgb(230, 234, 238), 1);

    const double CW = 7.0, CH = 15.0;   // DCL char cell: 7px wide, 15px high

    public readonly LispDialog D;
    /// <summary>
    /// Tile key to control; a keyed radio host maps to its panel, or to its border when boxed.
    /// </summary>
    readonly Dictionary<string, Control> ctl = new(CC.Ordinal);
    /// <summary>
    /// Radio group name (host key or a generated "#rN") to its buttons; ValueOf, SetValue and
    /// Enable check this before ctl, so a keyed radio host behaves as one tile.
    /// </summary>
    readonly Dictionary<string, List<RadioButton>> groups = new(CC.Ordinal);
    /// <summary>
    /// Only edit boxes are tracked here, so a focus-out with unchanged text does not run the action
    /// again.
    /// </summary>
    readonly Dictionary<string, string> sent = new(CC.Ordinal);   // last value reported to the script
    readonly Dictionary<string, TextBlock> lbls = new(CC.Ordinal);   // external labels
    /// <summary>
    /// quiet blocks Fire while the window changes controls itself, busy marks a running callback,
    /// and closeTried lets a user close try the cancel tile only once.
    /// </summary>
    bool quiet, busy, closeTried;
    /// <summary>
    /// Counter that gives each unkeyed radio host its own group name.
    /// </summary>
    int radioSeq;

    /// <summary>Optional headless driver, run once the dialog has opened.</summary>
    public static Action<LispDclWindow> AutoScript;

    /// <summary>Shows the dialog modally; returns its done_dialog status, or 0 when it never finished.</summary>
    public static int Run(LispDialog d)
    {
        // Done is set by Finish, by the error path in Fire, or by OnClosing with status 0;
        // otherwise Run reports 0.
        AvaUi.ShowModal(new LispDclWindow(d), null);
        return d.Done ? d.Status : 0;
    }

    public LispDclWindow(LispDialog d)
    {
        D = d;
        Title = string.IsNullOrWhiteSpace(d.Title) ? "Lorlefen" : d.Title.Trim();
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;

        // Controls must exist and be registered in ctl before the initial values below can find
        // them by key.
        var root = Build(d.Root, null);
        root.Margin = new Thickness(10, 8, 10, 10);
        Content = root;

        // Setting items, selections and images raises change events; quiet keeps them from
        // reaching the script as user actions.
        quiet = true;
        try
        {
            // Lists are filled before values, because SetValue only accepts a popup or list index
            // below the current item count.
            foreach (var kv in d.Lists.ToList()) SetItems(kv.Key, kv.Value);
            // Only tiles that have an entry in D.Values get a value here; the others keep their
            // control defaults.
            foreach (var t in d.Tiles) if (d.Values.TryGetValue(t.Key, out var v)) SetValue(t.Key, v);
            foreach (var kv in d.Images) SetImage(kv.Key, kv.Value);
            foreach (var k in d.Disabled) Enable(k, false);
        }
        finally { quiet = false; }

        // Seeding sent with the starting text means the first focus-out without an edit does not
        // fire the edit_box action.
        foreach (var t in d.Tiles)
            if (t.Type == "edit_box") sent[t.Key] = ValueOf(t.Key);

        // Tunnel routing sees Esc before the focused child; Close still goes through OnClosing, so
        // the cancel tile logic applies.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && !ctl.Values.OfType<Button>().Any(b => b.IsCancel))
            { e.Handled = true; Close(); }   // *cancel* is what Esc already does
        }, RoutingStrategies.Tunnel);
        Opened += (_, _) =>
        {
            // Focus is posted so it runs after the window has been shown; a focused text box also
            // gets its text selected.
            if (D.Focus != null && ctl.TryGetValue(D.Focus, out var f))
                Dispatcher.UIThread.Post(() => { f.Focus(); if (f is TextBox tb) tb.SelectAll(); });
            var auto = AutoScript;
            if (auto != null)
                // Queue the headless driver at Background priority so layout has run
                // before the script touches the dialog.
                Dispatcher.UIThread.Post(() => { try { auto(this); } catch (Exception ex) { D.Error = ex; Finish(-1); } },
                    DispatcherPriority.Background);
        };
        Closing += OnClosing;
    }

    /// <summary>
    /// Dialog, paragraph and every type ending in "column" (column, radio_column, boxed_column)
    /// stack vertically; row, radio_row and concatenation lay out horizontally.
    /// </summary>
    static bool Vertical(string t) => t == "dialog" || t.EndsWith("column", StringComparison.Ordinal) || t == "paragraph";

    /// <summary>
    /// Maps one DclNode to a control. group carries the enclosing radio group name down the tree,
    /// so radio buttons nested inside rows still join their host's group.
    /// </summary>
    Control Build(DclNode n, string group)
    {
        var t = n.Type;
        if (t == "dialog" || t == "row" || t == "column" || t == "radio_row" || t == "radio_column"
            || t == "concatenation" || t == "paragraph")
            return Stack(n, Vertical(t), group);
        if (t.StartsWith("boxed_", StringComparison.Ordinal))
            return Boxed(n, group);
        // Defaults give one character wide and half a line high, for example 7 by 7.5 pixels.
        if (t == "spacer")
            return new Border { Width = Math.Max(0, n.Num("width", 1) * CW),
                                Height = Math.Max(0, n.Num("height", 0.5) * CH) };
        // popup_list goes through EditBox as well, so it gets the same optional label row as an
        // edit box.
        Control c = t switch
        {
            "edit_box" => EditBox(n),
            "popup_list" => EditBox(n),
            "list_box" => ListTile(n),
            "toggle" => Toggle(n),
            "radio_button" => Radio(n, group),
            "button" => Btn(n),
            "text" or "text_part" => TextTile(n),
            "image_button" or "image" => ImageTile(n),
            "slider" => SliderTile(n),
            _ => null,
        };
        // An unknown type with children is laid out as a vertical stack; an unknown leaf becomes
        // an empty Border.
        if (c == null) return n.Kids.Count > 0 ? Stack(n, true, group) : new Border();
        Size(c, n);
        return c;
    }

    static void Size(Control e, DclNode n)
    {
        // These types size themselves from width, edit_width or the image pixel size, so the
        // generic hint is skipped.
        if (n.Type == "edit_box" || n.Type == "popup_list" || n.Type == "list_box" || n.Type == "image" || n.Type == "image_button") return;
        // width/height are a size hint; only fixed_* forces the exact cell box,
        // and a button always keeps room for its label.
        double w = n.Num("width", 0), h = n.Num("height", 0);
        // Example: width 10 gives MinWidth 70; with fixed_width, Width is also 70, except for a
        // button.
        if (w > 0) { e.MinWidth = w * CW; if (n.Flag("fixed_width") && n.Type != "button") e.Width = w * CW; }
        if (h > 0) { e.MinHeight = h * CH; if (n.Flag("fixed_height")) e.Height = h * CH; }
    }

    /// <summary>
    /// Unrecognised or missing alignment text falls back to the caller's default, which differs
    /// between vertical and horizontal stacks.
    /// </summary>
    static HorizontalAlignment HAlign(string a, HorizontalAlignment fb) => (a ?? "").ToLowerInvariant() switch
    { "left" => HorizontalAlignment.Left, "right" => HorizontalAlignment.Right,
      "centered" => HorizontalAlignment.Center, _ => fb };
    static VerticalAlignment VAlign(string a, VerticalAlignment fb) => (a ?? "").ToLowerInvariant() switch
    { "top" => VerticalAlignment.Top, "bottom" => VerticalAlignment.Bottom,
      "centered" => VerticalAlignment.Center, _ => fb };

    /// <summary>DCL '&' marks the next character as a keyboard accelerator: '_'
    /// underlines it (Alt+key focuses the field), '__' is a literal '_', '&&' a
    /// literal '&'. Only the first occurrence is consumed.</summary>
    static string Acc(string s)
    {
        // Example: "&Save" becomes "_Save" and "a_b&&c" becomes "a__b&c"; a '&' at the very end is
        // removed with no accelerator.
        s = (s ?? "").Trim().Replace("_", "__").Replace("&&", "\x1");
        int i = s.IndexOf('&');
        if (i >= 0 && i + 1 < s.Length) s = s[..i] + '_' + s[(i + 1)..].Replace("&", "");
        return s.Replace("&", "").Replace("\x1", "&");
    }
    /// <summary>
    /// Labels that are not access text only need the markers stripped, keeping "&amp;&amp;" as a
    /// literal '&amp;'.
    /// </summary>
    static string Plain(string s) => (s ?? "").Replace("&&", "\x1").Replace("&", "").Replace("\x1", "&");

    static bool LabeledField(DclNode k) => (k.Type == "edit_box" || k.Type == "popup_list") && k.Label.Trim() != "";

    Control Stack(DclNode n, bool vertical, string group)
    {
        // A radio host starts a new group: its key, or for example "#r1" for the first unkeyed
        // host.
        if (LispDialog.IsRadioHost(n.Type)) group = n.Key != "" ? n.Key : "#r" + (++radioSeq);
        var p = new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal };
        // children_alignment is the default for each child that has no alignment attribute of its
        // own.
        var align = n.Get("children_alignment", null);
        // Consecutive labelled edit fields form a two-column grid (label | textbox) so
        // the boxes line up.
        Grid grid = null; int gr = 0;
        foreach (var k in n.Kids)
        {
            // Only vertical stacks do this, and a field with an explicit width keeps its own
            // labelled layout through Build.
            if (vertical && LabeledField(k) && !k.Has("width"))
            {
                // A run of labelled fields shares one grid; any other child resets grid to null,
                // so the next run opens a new one.
                if (grid == null)
                {
                    grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
                    p.Children.Add(grid); gr = 0;
                }
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var lab = new TextBlock { Text = Plain(k.Label.Trim()),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 6, 2) };
                var ed = Field(k);
                ed.HorizontalAlignment = HorizontalAlignment.Left;   // hug content width
                Grid.SetRow(lab, gr); Grid.SetRow(ed, gr); Grid.SetColumn(ed, 1);
                grid.Children.Add(lab); grid.Children.Add(ed);
                gr++;
                // Kept so Enable can dim the label together with its field.
                if (k.Key != "") lbls[k.Key] = lab;
                continue;
            }
            grid = null;
            var c = Build(k, group);
            if (c == null) continue;
            string a = k.Get("alignment", align);
            // In a column, buttons and fixed_width rows default to centred and everything else
            // stretches; in a row, children default to vertical centring.
            if (vertical) c.HorizontalAlignment = HAlign(a, k.Type == "button" || (k.Type == "row" && k.Flag("fixed_width")) ? HorizontalAlignment.Center : HorizontalAlignment.Stretch);
            else c.VerticalAlignment = VAlign(a, VerticalAlignment.Center);
            p.Children.Add(c);
        }
        // The dialog only takes a minimum width; its height follows the content because the window
        // sizes to content.
        if (n.Type != "dialog") Size(p, n);
        else { double w = n.Num("width", 0); if (w > 0) p.MinWidth = w * CW; }
        // A radio_* host with a key is itself a tile: its value is the key of the
        // checked radio_button.
        if (n.Key != "" && LispDialog.IsRadioHost(n.Type))
            ctl[n.Key] = p;
        return p;
    }

    /// <summary>
    /// Wraps the inner stack in a framed border with an optional dim, bold caption above it.
    /// </summary>
    Control Boxed(DclNode n, string group)
    {
        // boxed_column and boxed_radio_column stack vertically; other boxed types lay out
        // horizontally.
        bool v = n.Type.EndsWith("column", StringComparison.Ordinal);
        var inner = Stack(n, v, group);
        var sp = new StackPanel();
        string lbl = n.Label.Trim();
        if (lbl != "")
            sp.Children.Add(new TextBlock { Text = Plain(lbl), Foreground = Dim, FontWeight = FontWeight.DemiBold,
                                            Margin = new Thickness(2, 0, 2, 4) });
        sp.Children.Add(inner);
        var box = new Border { BorderBrush = Frame, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                               Padding = new Thickness(8, 5, 8, 6), Margin = new Thickness(2, 4, 2, 4), Child = sp };
        // A boxed radio host registers the box under its key.
        if (n.Key != "" && LispDialog.IsRadioHost(n.Type["boxed_".Length..])) ctl[n.Key] = box;
        return box;
    }

    /// <summary>edit_box width is in DCL characters: edit_width sizes the text
    /// cell alone, while width spans the whole tile including its label.</summary>
    static double FieldWidth(DclNode n, double defChars)
    {
        // Example: edit_width 10 gives 84 pixels; width 20 with label "Name:" gives (20-5)*7+14 =
        // 119; the label subtraction never leaves fewer than 4 characters.
        double ew = n.Num("edit_width", 0), w = n.Num("width", 0);
        if (ew > 0) return ew * CW + 14;
        if (w > 0) return Math.Max(4, w - n.Label.Trim().Length) * CW + 14;
        return defChars * CW + 14;
    }

    Control Field(DclNode n)
    {
        if (n.Type == "popup_list")
        {
            // Popup width defaults to 18 characters and is never below 80 pixels.
            var cb = new ComboBox
            {
                Width = Math.Max(80, FieldWidth(n, 18) + 20),
                Margin = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 26,
                Padding = new Thickness(6, 2, 4, 2),
            };
            if (n.Key != "") ctl[n.Key] = cb;
            // The value sent is the selected index as text, or "" when nothing is selected.
            cb.SelectionChanged += (_, _) => { if (!quiet && n.Key != "") Fire(n.Key, cb.SelectedIndex < 0 ? "" : cb.SelectedIndex.ToString(CI)); };
            return cb;
        }
        var tb = new TextBox { Width = Math.Max(48, FieldWidth(n, 12)), Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center, MinHeight = 26,
                               Padding = new Thickness(5, 2, 5, 2) };
        string pw = n.Get("password_char", "");
        // Only the first character of password_char is used.
        if (pw != "") tb.PasswordChar = pw[0];
        int lim = (int)n.Num("edit_limit", 0);
        if (lim > 0) tb.MaxLength = lim;
        if (n.Key != "") ctl[n.Key] = tb;
        // Leaving the field reports reason 2 and fires only if the text changed since it was last
        // sent.
        tb.LostFocus += (_, _) => EditDone(n.Key, 2);                // focus out
        tb.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Enter reports reason 1 and fires even when the text is unchanged.
            EditDone(n.Key, 1, always: true);                        // Enter = accept/action
            // Without allow_accept the key is marked handled, so later handlers do not act on this
            // Enter.
            if (!n.Flag("allow_accept")) e.Handled = true;
        }, RoutingStrategies.Tunnel);
        return tb;
    }

    // edit_box fires action= on focus-out and Enter, not per keystroke.
    void EditDone(string key, int reason, bool always = false)
    {
        if (quiet || string.IsNullOrEmpty(key) || D.Done) return;
        string v = ValueOf(key);
        if (!always && sent.TryGetValue(key, out var s) && s == v) return;   // unchanged
        sent[key] = v;
        Fire(key, v, reason);
    }

    /// <summary>
    /// An unlabelled edit box is returned bare; otherwise the label sits to its left and is
    /// recorded in lbls for dimming.
    /// </summary>
    Control EditBox(DclNode n)
    {
        var field = Field(n);
        string lbl = n.Label.Trim();
        if (lbl == "") return field;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var l = new TextBlock { Text = Plain(lbl), VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(2, 2, 6, 2) };
        if (n.Key != "") lbls[n.Key] = l;
        row.Children.Add(l);
        row.Children.Add(field);
        return row;
    }

    /// <summary>
    /// Defaults to 30 characters wide and 8 rows at 16 pixels each, so height 10 gives 160 pixels;
    /// the minimums are 80 by 48.
    /// </summary>
    Control ListTile(DclNode n)
    {
        var box = new StackPanel();
        string lbl = n.Label.Trim();
        if (lbl != "") { var l = new TextBlock { Text = Plain(lbl), Margin = new Thickness(2) };
            box.Children.Add(l);
            if (n.Key != "") lbls[n.Key] = l; }
        var list = new ListBox
        {
            Width = Math.Max(80, (n.Num("width", 0) > 0 ? n.Num("width", 0) : 30) * CW),
            Height = Math.Max(48, (n.Num("height", 0) > 0 ? n.Num("height", 0) : 8) * 16),
            SelectionMode = n.Flag("multiple_select") ? SelectionMode.Multiple : SelectionMode.Single,
            Margin = new Thickness(2),
        };
        // Tab stops are kept on the control so SetItems can lay out rows whenever the list is
        // refilled.
        list.Tag = Tabs(n.Get("tabs", ""));   // tab stops for the items
        if (n.Key != "") ctl[n.Key] = list;
        list.SelectionChanged += (_, _) => { if (!quiet && n.Key != "") Fire(n.Key, ValueOf(n.Key)); };
        // A double tap on a selected row reports reason 4 with the current selection.
        list.DoubleTapped += (_, _) => { if (!quiet && n.Key != "" && list.SelectedIndex >= 0) Fire(n.Key, ValueOf(n.Key), 4); };
        box.Children.Add(list);
        return box;
    }

    /// <summary>DCL list_box rows may carry tab-separated columns; the tabs
    /// attribute lists the stops in characters. Unparsable stops are skipped.</summary>
    static double[] Tabs(string s) =>
        s.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
         .Select(x => double.TryParse(x, System.Globalization.NumberStyles.Float, CI, out var v) ? v : -1).Where(v => v >= 0).ToArray();

    /// <summary>One list row: plain text, or one cell per tab-separated column
    /// sized from the tab stops.</summary>
    static object ListItem(string s, double[] tabs)
    {
        // Rows without tabs, or lists without stops, become a single text cell with each tab shown
        // as four spaces.
        if (tabs is null || tabs.Length == 0 || s.IndexOf('\t') < 0)
            return new ListBoxItem { Content = s.Replace("\t", "    "), Padding = new Thickness(6, 1, 6, 1), MinHeight = 0 };
        var parts = s.Split('\t');
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        double used = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            // Reserve width from the stop distances; the last cell takes the rest.
            var part = new TextBlock { Text = parts[i] };
            if (i + 1 < parts.Length && i < tabs.Length)
            {
                // Example: stops [10, 20] and "a\tb\tc" give widths 70 and 70, and "c" takes the
                // rest; each width is at least 4 pixels.
                double w = Math.Max(4, tabs[i] * CW - used);
                part.Width = w; part.TextTrimming = TextTrimming.CharacterEllipsis; used += w;
            }
            panel.Children.Add(part);
        }
        return new ListBoxItem { Content = panel, Padding = new Thickness(6, 1, 6, 1), MinHeight = 0 };
    }

    /// <summary>
    /// Sends "1" or "0" from the state after the click.
    /// </summary>
    Control Toggle(DclNode n)
    {
        var c = new CheckBox { Content = Acc(n.Label), Margin = new Thickness(2, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center, MinHeight = 24 };
        if (n.Key != "") ctl[n.Key] = c;
        c.Click += (_, _) => { if (!quiet && n.Key != "") Fire(n.Key, c.IsChecked == true ? "1" : "0"); };
        return c;
    }

    Control Radio(DclNode n, string group)
    {
        // Radio buttons outside any host share "#r0"; the window's hash code in GroupName keeps
        // groups of separate dialog windows apart.
        string g = group ?? "#r0";   // grouping is structural
        var r = new RadioButton { Content = Acc(n.Label), GroupName = "dcl" + GetHashCode() + g,
                                  Margin = new Thickness(2, 1, 8, 1), VerticalAlignment = VerticalAlignment.Center,
                                  Tag = n.Key, MinHeight = 24 };
        if (n.Key != "") ctl[n.Key] = r;
        if (!groups.TryGetValue(g, out var gl)) groups[g] = gl = new List<RadioButton>();
        gl.Add(r);
        // Click covers mouse clicks AND Alt+<accelerator>.
        r.Click += (_, _) =>
        {
            // Nothing is sent on a click that leaves the button unchecked.
            if (quiet || r.IsChecked != true) return;
            if (n.Key != "") Fire(n.Key, "1");            // radio_button action
            // The host action receives the clicked button's key as its value, and only if the
            // group name is a known tile key and the first callback did not end the dialog.
            if (!D.Done && D.ByKey.ContainsKey(g)) Fire(g, n.Key);   // radio_column action
        };
        return r;
    }

    /// <summary>
    /// Buttons report an empty value; is_default and is_cancel map onto the Avalonia button flags.
    /// </summary>
    Control Btn(DclNode n)
    {
        var b = new Button { Content = Acc(n.Label), MinWidth = 76,
                             Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(4, 6, 4, 2),
                             IsDefault = n.Flag("is_default"), IsCancel = n.Flag("is_cancel"),
                             HorizontalContentAlignment = HorizontalAlignment.Center };
        if (n.Key != "") ctl[n.Key] = b;
        b.Click += (_, _) => { if (!quiet && n.Key != "") Fire(n.Key, ""); };
        return b;
    }

    Control TextTile(DclNode n)
    {
        var t = new TextBlock { Text = Plain(n.Label), Margin = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        if (n.Flag("is_bold")) t.FontWeight = FontWeight.Bold;
        // A tile keyed "error", or one flagged is_error_tile, is drawn in the error color.
        if (n.Key == "error" || n.Flag("is_error_tile")) t.Foreground = Err;
        if (n.Key != "") ctl[n.Key] = t;
        return t;
    }

    Control ImageTile(DclNode n)
    {
        // The pixel size comes from D, and the background comes from the color attribute mapped by
        // ColorCode, default "0".
        var im = new DclImage { Width = D.WidthPx(n), Height = D.HeightPx(n), Back = ColorCode(n.Get("color", "0")),
                                Margin = new Thickness(2, 3, 2, 3) };
        if (n.Key != "") ctl[n.Key] = im;
        if (n.Type == "image_button")
        {
            im.Cursor = new Cursor(StandardCursorType.Hand);
            im.PointerPressed += (_, e) =>
            {
                if (quiet || n.Key == "" || !e.GetCurrentPoint(im).Properties.IsLeftButtonPressed) return;
                var p = e.GetPosition(im);
                // Reports reason 4 on a double click, otherwise 1, with the point truncated to
                // whole pixels inside the image.
                Fire(n.Key, "", e.ClickCount >= 2 ? 4 : 1, (int)p.X, (int)p.Y);
            };
        }
        return im;
    }

    Control SliderTile(DclNode n)
    {
        // Defaults to a horizontal range of 0 to 10000, snapped to whole steps.
        bool vert = string.Equals(n.Get("layout", ""), "vertical", StringComparison.OrdinalIgnoreCase);
        var sl = new Slider
        {
            Minimum = n.Num("min_value", 0), Maximum = n.Num("max_value", 10000),
            SmallChange = n.Num("small_increment", 1), LargeChange = n.Num("big_increment", 10),
            IsSnapToTickEnabled = true, TickFrequency = 1,
            Orientation = vert ? Orientation.Vertical : Orientation.Horizontal,
            Margin = new Thickness(2, 3, 2, 3),
        };
        if (vert) sl.Height = Math.Max(60, n.Num("height", 8) * CH);
        else sl.Width = Math.Max(80, n.Num("width", 24) * CW);
        if (n.Key != "") ctl[n.Key] = sl;
        // The value is sent as a rounded integer string, matching ValueOf.
        sl.ValueChanged += (_, _) => { if (!quiet && n.Key != "") Fire(n.Key, ((int)Math.Round(sl.Value)).ToString(CI)); };
        return sl;
    }

    // ---- script contract -------------------------------------------------

    public string ValueOf(string key)
    {
        if (groups.TryGetValue(key, out var rs))
        {
            var c = rs.FirstOrDefault(x => x.IsChecked == true);
            // An empty string means no button in the group is checked.
            return c?.Tag as string ?? "";
        }
        if (!ctl.TryGetValue(key, out var e)) return D.Values.TryGetValue(key, out var v) ? v : "";
        return e switch
        {
            TextBox t => t.Text ?? "",
            RadioButton r => r.IsChecked == true ? "1" : "0",
            CheckBox c => c.IsChecked == true ? "1" : "0",
            ComboBox cb => cb.SelectedIndex >= 0 ? cb.SelectedIndex.ToString(CI) : "",
            ListBox lb => string.Join(" ", (lb.SelectedItems?.Cast<object>() ?? [])
                              .Select(o => lb.Items.IndexOf(o)).Where(i => i >= 0).OrderBy(i => i)
                              .Select(i => i.ToString(CI))),
            Slider s => ((int)Math.Round(s.Value)).ToString(CI),
            TextBlock t => t.Text ?? "",
            _ => D.Values.TryGetValue(key, out var v2) ? v2 : "",
        };
    }

    /// <summary>
    /// Writes a script value into a control without firing actions, because every caller runs with
    /// quiet set.
    /// </summary>
    void SetValue(string key, string v)
    {
        v ??= "";
        if (groups.TryGetValue(key, out var rs))
        { foreach (var r in rs) r.IsChecked = (r.Tag as string) == v; return; }
        if (!ctl.TryGetValue(key, out var e)) return;
        switch (e)
        {
            // Recording the value in sent means a later focus-out does not report a value set by
            // the script.
            case TextBox t: t.Text = v; sent[key] = v; break;
            case RadioButton r: r.IsChecked = v.Trim() == "1"; break;
            case CheckBox c: c.IsChecked = v.Trim() == "1"; break;
            // Non-numeric or out-of-range text clears the selection.
            case ComboBox cb: cb.SelectedIndex = int.TryParse(v.Trim(), out int i) && i >= 0 && i < cb.Items.Count ? i : -1; break;
            case ListBox lb:
                // Example: "2 0 9" with 5 items keeps [2, 0]; a single-select list selects 2, and
                // a multi-select list selects both.
                lb.UnselectAll();
                var sel = v.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => int.TryParse(x, out var u) ? u : -1)
                           .Where(k => k >= 0 && k < lb.Items.Count).ToList();
                if (lb.SelectionMode == SelectionMode.Single) lb.SelectedIndex = sel.Count > 0 ? sel[0] : -1;
                else
                    // Add to the existing SelectedItems collection rather than replacing it.
                    foreach (int k in sel) lb.SelectedItems.Add(lb.Items[k]);
                if (sel.Count > 0) lb.ScrollIntoView(sel[0]);
                break;
            // Unparsable text is ignored, and a parsed number is clamped to the slider range.
            case Slider s: if (double.TryParse(v, System.Globalization.NumberStyles.Float, CI, out double d)) s.Value = Math.Max(s.Minimum, Math.Min(s.Maximum, d)); break;
            case TextBlock t: t.Text = v; break;
        }
    }

    /// <summary>
    /// Replaces popup or list rows. A popup keeps its index if it is still in range; a list loses
    /// its selection, which Apply restores from D.Values.
    /// </summary>
    void SetItems(string key, List<string> items)
    {
        if (!ctl.TryGetValue(key, out var e)) return;
        switch (e)
        {
            case ComboBox cb:
                int si = cb.SelectedIndex; cb.Items.Clear();
                foreach (var i in items) cb.Items.Add(i.Replace("\t", "    "));
                cb.SelectedIndex = si >= 0 && si < cb.Items.Count ? si : -1; break;
            case ListBox lb:
                var tabs = lb.Tag as double[]; lb.Items.Clear();
                foreach (var i in items) lb.Items.Add(ListItem(i, tabs)); break;
        }
    }

    void SetImage(string key, List<int[]> ops)
    {
        // Stores the drawing ops and forces a repaint; keys that are not image tiles are ignored.
        if (ctl.TryGetValue(key, out var e) && e is DclImage im) { im.Ops = ops; im.InvalidateVisual(); }
    }

    /// <summary>
    /// Covers radio groups, the control itself and any detached label, which is dimmed to half
    /// opacity.
    /// </summary>
    void Enable(string key, bool on)
    {
        if (groups.TryGetValue(key, out var rs)) foreach (var r in rs) r.IsEnabled = on;
        if (ctl.TryGetValue(key, out var e)) e.IsEnabled = on;
        if (lbls.TryGetValue(key, out var l)) l.Opacity = on ? 1.0 : 0.5;
    }

    /// <summary>
    /// Collects the current value of every input tile, keyed by tile key, for the callback to read.
    /// </summary>
    Dictionary<string, string> Snapshot()
    {
        var snap = new Dictionary<string, string>(CC.Ordinal);
        foreach (var t in D.Tiles)
            if (LispDialog.IsInput(t.Type)) snap[t.Key] = ValueOf(t.Key);
        return snap;
    }

    /// <summary>Runs the script's callback for a tile event and applies the
    /// operations it returns. Only one callback runs at a time; events raised
    /// while one is running are dropped.</summary>
    void Fire(string key, string val, int reason = 1, int x = -1, int y = -1)
    {
        // Drops the event while the window is updating controls, while another callback runs,
        // after the dialog is done, or when no callback is set.
        if (quiet || busy || D.Done || D.Fire is null) return;
        busy = true;
        List<DlgOp> ops;
        // A throwing callback is turned into a finished dialog with status -1 and an error in
        // D.Error.
        try { ops = D.Fire(key, val, reason, x, y, Snapshot()); }
        catch (Exception ex)
        {
            D.Error = ex;
            ops = [new DlgOp { Kind = 'D', Value = "-1" }];
            D.Done = true; D.Status = -1;
        }
        finally { busy = false; }
        Apply(ops);
    }

    void Apply(List<DlgOp> ops)
    {
        bool done = false;
        quiet = true;
        try
        {
            foreach (var op in ops ?? [])
            {
                switch (op.Kind)
                {
                    case 'E': Enable(op.Key, op.Value == "1"); break;
                    case 'F':
                        // Focus changes are posted so they run after the current event finishes.
                        if (ctl.TryGetValue(op.Key, out var f)) { var fc = f; Dispatcher.UIThread.Post(() => fc.Focus()); }
                        break;
                    case 'S':
                        if (ctl.TryGetValue(op.Key, out var s) && s is TextBox st)
                        { var tb = st; Dispatcher.UIThread.Post(() => { tb.Focus(); tb.SelectAll(); }); }
                        break;
                    case 'L':
                        SetItems(op.Key, op.Items);
                        // A new item list clears a list box selection, so the stored value is
                        // applied again.
                        if (D.Values.TryGetValue(op.Key, out var lv)) SetValue(op.Key, lv);   // keep the selection
                        break;
                    case 'I': SetImage(op.Key, op.Image); break;
                    case 'H': if (ctl.TryGetValue(op.Key, out var h) && h is DclImage hi) { hi.Hi = !hi.Hi; hi.InvalidateVisual(); } break;
                    // D only marks the dialog done, so the ops after it are still applied before
                    // the window closes.
                    case 'D': done = true; break;
                    case 'V': SetValue(op.Key, op.Value); break;
                }
            }
        }
        finally { quiet = false; }
        // D.Done can already be true from the error path in Fire, in which case the stored status
        // is kept.
        if (done || D.Done) Finish(D.Status);
    }

    /// <summary>
    /// The first recorded status wins; the window position is saved, and Close is posted so it runs
    /// after the current handler.
    /// </summary>
    void Finish(int status)
    {
        if (!D.Done) { D.Done = true; D.Status = status; }
        try { D.X = Position.X; D.Y = Position.Y; } catch { }
        Dispatcher.UIThread.Post(() => { if (IsVisible) Close(); });
    }

    /// <summary>
    /// Decides whether a close request, from the user, Esc or Finish, may proceed.
    /// </summary>
    void OnClosing(object sender, WindowClosingEventArgs e)
    {
        if (D.Done) return;
        // A close requested while a callback is running waits for it.
        if (busy) { e.Cancel = true; return; }
        // A user close goes through the cancel tile once; if its action keeps the
        // dialog open, the close is refused.
        var tile = D.Tiles.FirstOrDefault(t => t.Type == "button" && t.Flag("is_cancel"));
        // The dismiss tile is the first button flagged is_cancel, or else a tile keyed "cancel".
        string dismiss = tile != null ? tile.Key : D.ByKey.ContainsKey("cancel") ? "cancel" : null;
        if (dismiss != null && !closeTried)
        {
            closeTried = true;
            Fire(dismiss, "");
            // If the cancel action did not end the dialog, this close is refused; a second close
            // attempt skips the action and ends with status 0.
            if (!D.Done) { e.Cancel = true; return; }
        }
        if (!D.Done) { D.Done = true; D.Status = 0; }
        // The position is saved for a close that did not go through Finish.
        try { D.X = Position.X; D.Y = Position.Y; } catch { }
    }

    // ---- AutoCAD color codes for DCL image tiles -------------------------

    static int ColorCode(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        return s switch
        {
            "black" => 0, "red" => 1, "yellow" => 2, "green" => 3,
            "cyan" => 4, "blue" => 5, "magenta" => 6, "white" => 7,
            "graphics_foreground" => 7, "graphics_background" => -2,
            "dialog_background" => -15, "dialog_foreground" => -16, "dialog_line" => -18,
            _ => int.TryParse(s, System.Globalization.NumberStyles.Integer, CI, out int v) ? v : 0,
        };
    }

    /// <summary>
    /// Turns a color code into a brush: the four symbolic negatives use the fixed brushes, 0 is
    /// black, 7 is white, as are other negatives and values above 255, and 1 to 255 go through
    /// ACadSharp.Color.
    /// </summary>
    internal static IBrush BrushOf(int c)
    {
        if (c == -2) return GraphicsBg;
        if (c == -15) return DlgBg;
        if (c == -16) return DlgFg;
        if (c == -18) return Frame;
        if (c == 0) return Brushes.Black;                        // AutoCAD color 0 = BYBLOCK
        if (c == 7 || c < 0 || c > 255) return Brushes.White;
        var col = new ACadSharp.Color((short)c);
        return new SolidColorBrush(Color.FromRgb(col.R, col.G, col.B), 1);
    }

    // ======================================================================
    // Headless UI self-test: drives the window directly; the script only
    // supplies the action callbacks through D.Fire.
    // ======================================================================

    public void TestClick(string key, int x = -1, int y = -1)
    {
        // Buttons receive a raised Click so their own handler runs; other tiles go straight to
        // Fire with the given point. An unknown key throws.
        if (!ctl.TryGetValue(key, out var c)) throw new InvalidOperationException("không có ô " + key);
        if (c is Button) ((Button)c).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else Fire(key, "", 1, x, y);
    }
    public string TestValue(string key) => ValueOf(key);
    public bool TestEnabled(string key) {
        // A radio group counts as enabled only when all of its buttons are.
        if (!ctl.TryGetValue(key, out var c)) return groups.TryGetValue(key, out var rs) && rs.All(r => r.IsEnabled);
        return c.IsEnabled; }

    /// <summary>Write a control's value as a user would.</summary>
    public void TestSet(string key, string v)
    {
        // Throws unless the key is a registered control or a radio group.
        if (!ctl.TryGetValue(key, out var c) && !groups.ContainsKey(key))
            throw new InvalidOperationException("không có ô " + key);

        if (groups.TryGetValue(key, out var rs))
        {
            // The button whose key matches v is checked and clicked; if none matches, nothing
            // happens.
            var r = rs.FirstOrDefault(r => (r.Tag as string) == v);
            if (r != null) { r.IsChecked = true; r.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
            return;
        }
        switch (c)
        {
            // Committed as a focus-out would be, so the action fires only if the text differs from
            // the last value sent.
            case TextBox tb: tb.Text = v; EditDone(key, 2); break;   // commit  = LostFocus
            case RadioButton rb: rb.IsChecked = true; rb.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); break;
            // IsChecked is set before Click is raised because the toggle handler reports the state
            // it reads.
            case CheckBox cb: cb.IsChecked = v == "1"; cb.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); break;
            // Other tiles take the value directly, without firing an action.
            default: SetValue(key, v); break;   // restore a saved choice / slider / list
        }
    }

    /// <summary>Item count of a tile: list_box rows / popup_list entries —
    /// -1 when the tile holds no items.</summary>
    public int TestItems(string key)
        => ctl.TryGetValue(key, out var c) && c is ItemsControl ic ? ic.Items.Count : -1;

    /// <summary>Close the dialog as the window's close button would.</summary>
    public void TestClose() => Close();
}
