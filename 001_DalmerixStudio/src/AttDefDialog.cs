/*
 * Builds a modal form for creating or editing an attribute definition and hands the validated
 * values back through its public properties. The constructor lays out a column of mode checkboxes
 * beside a label/field grid. It fills the fields either from an existing definition or from the
 * caller's default height and style, then wires OK to Apply. Apply reads every control and returns
 * false on the first invalid field, leaving the dialog open with the error shown. On success it
 * writes the properties and the OK handler sets DialogResult. JustOf and JustNames share one 0–3
 * alignment index.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

/// <summary>ATTDEF dialog: attribute tag, prompt, the default value with modes and the same text
/// settings a TEXT carries (style, alignment, height, angle). Modes are the four standard AutoCAD attribute-definition
/// flags — Invisible, Constant, Verify, Preset. Apply validates the tag (non-empty, spaces become underscores).</summary>
public sealed class AttDefDialog : AvaDialog
{
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    /// <summary>
    /// The order here is the meaning of the alignment index: JustOf returns positions in this array
    /// and Justify holds one, so reordering entries changes what stored values mean.
    /// </summary>
    public static readonly string[] JustNames = { "Trái (Left)", "Giữa (Center)", "Phải (Right)", "Giữa khung (Middle)" };

    readonly TextBox tag = DlgUi.Box("", 220), prompt = DlgUi.Box("", 220), def = DlgUi.Box("", 220),
                     height = DlgUi.Box("", 90), rot = DlgUi.Box("", 90);
    readonly CheckBox inv = new() { Content = Lang.T("Ẩn (Invisible)") }, con = new() { Content = Lang.T("Hằng (Constant)") },
                      ver = new() { Content = Lang.T("Kiểm tra (Verify)") }, pre = new() { Content = Lang.T("Đặt sẵn (Preset)") };
    readonly ComboBox style = new() { Width = 220 }, just = new() { Width = 220 };
    /// <summary>
    /// Hidden until a failed Apply; Apply sets the message text and the OK handler makes it
    /// visible.
    /// </summary>
    readonly TextBlock err = new() { Foreground = DlgUi.Err, Margin = new(14, 0, 14, 4), TextWrapping = TextWrapping.Wrap, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };

    /// <summary>Outputs: tag (uppercase, no spaces), prompt, default value, the four attribute flags, then the same
    /// text-settings the TEXT dialog collects (height, angle, alignment, style name).</summary>
    public string Tag { get; private set; } public string PromptText { get; private set; }
    public string Default { get; private set; } public AttributeFlags Flags { get; private set; }
    public string StyleName { get; private set; } public double TextHeight { get; private set; }
    public double RotationDeg { get; private set; } public int Justify { get; private set; }

    /// <summary>New (<paramref name="src"/>==null): default style and height; else loads the ATTDEF's tag/prompt/default/modes/text.</summary>
    public AttDefDialog(CadDocument doc, AttributeDefinition? src, double defHeight, string defStyle)
    {
        Title = Lang.T(src == null ? "Định nghĩa thuộc tính (ATTDEF)" : "Sửa định nghĩa thuộc tính");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        tag.Name = "tag"; prompt.Name = "prompt"; def.Name = "value"; height.Name = "height"; rot.Name = "rotation";
        style.Name = "style"; just.Name = "justify"; inv.Name = "invisible"; con.Name = "constant";
        ver.Name = "verify"; pre.Name = "preset"; err.Name = "error";

        // Style names come in table order, and the selected index points into this same list, so
        // StyleName is always one of these strings when a style is selected.
        var styles = doc.TextStyles.Select(s => s.Name).ToList(); style.ItemsSource = styles;
        // Only the display text is translated; position i still corresponds to JustNames[i].
        just.ItemsSource = JustNames.Select(j => Lang.X(j)).ToList();

        var left = new StackPanel { Margin = new(0, 0, 18, 0) };
        left.Children.Add(new TextBlock { Text = Lang.T("Chế độ"), FontWeight = FontWeight.SemiBold, Margin = new(0, 0, 0, 4) });
        foreach (var cb in new[] { inv, con, ver, pre }) { cb.Margin = new(0, 2, 0, 2); left.Children.Add(cb); }

        var grid = new Grid { ColumnDefinitions = new("Auto,Auto") }; grid.ColumnDefinitions[0].MinWidth = 130;
        int r = 0;
        // Row captures r and increments it after each call, so the order of the Row calls below is
        // the on-screen row order.
        void Row(string lbl, Control el)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var t = new TextBlock { Text = Lang.T(lbl), VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 3, 6, 3) };
            Grid.SetRow(t, r); grid.Children.Add(t);
            el.Margin = new(0, 3, 0, 3); el.HorizontalAlignment = HorizontalAlignment.Left; Grid.SetRow(el, r); Grid.SetColumn(el, 1); grid.Children.Add(el);
            r++;
        }
        Row("Thẻ (tag):", tag); Row("Lời nhắc:", prompt); Row("Giá trị mặc định:", def);
        Row("Kiểu chữ:", style); Row("Căn lề:", just); Row("Chiều cao chữ:", height); Row("Góc (độ):", rot);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(14, 12, 14, 8) };
        content.Children.Add(left); content.Children.Add(grid);

        string? sn;
        if (src is { } a) { // edit: load the definition's tag/prompt/value/modes/style/height/angle/alignment
            tag.Text = a.Tag ?? ""; prompt.Text = a.Prompt ?? ""; def.Text = a.Value ?? "";
            inv.IsChecked = a.Flags.HasFlag(AttributeFlags.Invisible); con.IsChecked = a.Flags.HasFlag(AttributeFlags.Constant);
            ver.IsChecked = a.Flags.HasFlag(AttributeFlags.Verification); pre.IsChecked = a.Flags.HasFlag(AttributeFlags.Preset);
            // Invariant culture keeps '.' as the decimal separator in every locale; "0.###" trims
            // to three decimals, e.g. 2.5 → "2.5", 0.12345 → "0.123".
            sn = a.Style != null ? a.Style.Name : defStyle; height.Text = a.Height.ToString("0.###", CI);
            // The entity stores rotation in radians and the field shows degrees, e.g. π/2 → "90".
            rot.Text = (a.Rotation * 180 / System.Math.PI).ToString("0.###", CI); just.SelectedIndex = JustOf(a);
        }
        else { sn = defStyle; height.Text = defHeight.ToString("0.###", CI); rot.Text = "0"; just.SelectedIndex = 0; }
        // A missing or unknown style name falls back to the first style; with no styles at all
        // nothing is selected (-1).
        int si = sn == null ? -1 : styles.IndexOf(sn); style.SelectedIndex = si >= 0 ? si : (styles.Count > 0 ? 0 : -1);

        var note = new TextBlock { Text = Lang.T(src == null ? "Đồng ý → bấm điểm đặt thuộc tính. Gom định nghĩa thuộc tính vào block bằng lệnh BLOCK; INSERT sẽ hỏi giá trị theo lời nhắc." : "Bản chèn đã có của block: chạy ATTSYNC để cập nhật."), Foreground = DlgUi.Dim, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Margin = new(14, 0, 14, 6), HorizontalAlignment = HorizontalAlignment.Left };
        var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        // On invalid input DialogResult is left unset, so the user can correct the field in place.
        ok.Click += (_, _) => { if (Apply()) DialogResult = true; else err.IsVisible = true; };
        cancel.Click += (_, _) => Close();
        var bar = DlgUi.Bar(ok, cancel); bar.Margin = DlgUi.BarPad;
        var root = new StackPanel(); root.Children.Add(content); root.Children.Add(note); root.Children.Add(err); root.Children.Add(bar);
        Content = root;
        // Selecting the whole tag lets typing replace an existing tag when editing.
        Opened += (_, _) => { tag.Focus(); tag.SelectAll(); };
    }

    /// <summary>0-3 index into JustNames for a TEXT-family entity: vertical takes precedence (Middle wins over horizontal Centered).</summary>
    public static int JustOf(TextEntity t)
        => t.VerticalAlignment == TextVerticalAlignmentType.Middle && t.HorizontalAlignment == TextHorizontalAlignment.Center ? 3
         : t.HorizontalAlignment == TextHorizontalAlignment.Center ? 1 : t.HorizontalAlignment == TextHorizontalAlignment.Right ? 2 : 0;

    /// <summary>Validates and stores: trimmed tag (uppercase, spaces → underscores, never empty), height &gt; 0, valid angle.</summary>
    bool Apply()
    {
        // Only space characters become underscores, each one separately: "  my  tag " trims to "my
        // tag", then gives "MY__TAG".
        var t = (tag.Text ?? "").Trim().ToUpperInvariant().Replace(' ', '_');
        if (t.Length == 0) { err.Text = Lang.T("Thẻ (tag) không được trống"); return false; }
        // Zero or negative heights are rejected along with text that fails to parse.
        if (!PropModel.Num(height.Text, out var h) || h <= 0) { err.Text = Lang.T("Chiều cao phải > 0"); return false; }
        // Any parsed angle is accepted with no range limit, and it is kept in degrees.
        if (!PropModel.Num(rot.Text, out var rd)) { err.Text = Lang.T("Góc không hợp lệ"); return false; }
        // Flags are rebuilt from the checkboxes alone, so an unchecked mode is cleared even if the
        // loaded definition had it.
        var f = AttributeFlags.None;
        if (inv.IsChecked == true) f |= AttributeFlags.Invisible; if (con.IsChecked == true) f |= AttributeFlags.Constant;
        if (ver.IsChecked == true) f |= AttributeFlags.Verification; if (pre.IsChecked == true) f |= AttributeFlags.Preset;
        // Properties are assigned only after every check has passed, so a failed attempt leaves
        // their previous values untouched.
        Tag = t; PromptText = prompt.Text ?? ""; Default = def.Text ?? ""; Flags = f;
        // Max turns "no selection" (-1) into 0, which is Left.
        StyleName = (style.SelectedItem as string)!; TextHeight = h; RotationDeg = rd; Justify = System.Math.Max(0, just.SelectedIndex);
        return true;
    }
}
