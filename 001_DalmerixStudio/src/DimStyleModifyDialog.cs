/*
 * Edits a dimension style in a tabbed dialog that works on a private copy. The constructor copies
 * every ScriptCmds.DimProps property from the given style into w, and each tab builder adds rows
 * whose getter and setter lambdas read and write that copy. Rows are laid out through shared
 * state: Section creates a fresh two-column grid and resets the row counter, then Put, Num, Chk
 * and Pick append to that grid and record each control under its label in inputs. Every accepted
 * edit calls Refresh, which re-renders the preview from the copy. The original style is left alone
 * until Commit hands a copy-back callback to ScriptCmds.DimStyleModify, which can also rebuild the
 * dimensions that use the style.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Color = ACadSharp.Color;
namespace Dalmerix.Studio;
/// <summary>Sửa kiểu kích thước — đủ các tab (Đường · Ký hiệu·Mũi tên · Chữ · Vừa khít · Đơn vị chính · Đơn vị phụ · Dung sai). Mọi thay đổi dựng lại ngay trên bản xem trước. Lưu = một bước hoàn tác, tùy chọn dựng lại các DIM đang dùng kiểu — qua ScriptCmds.DimStyleModify.</summary>
public sealed class DimStyleModifyDialog : AvaDialog
{
    /// <summary>
    /// Invariant culture, so numbers are shown and parsed with a period whatever the system locale;
    /// Num turns commas into periods before parsing.
    /// </summary>
    private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Negative top and bottom margin for the checkbox rows added by Chk, packing them tighter than
    /// the 2-pixel margins that Put gives label rows.
    /// </summary>
    private static readonly Thickness Tight = new Thickness(0, -2, 0, -2);
    /// <summary>
    /// Runs parallel to the labels from Weights(): position k in one array is position k in the
    /// other, so a combo index is used directly as an index here. Both arrays must keep the same
    /// order.
    /// </summary>
    private static readonly LineWeightType[] WeightVals = {
        LineWeightType.ByBlock, LineWeightType.ByLayer, LineWeightType.Default, LineWeightType.W13, LineWeightType.W18,
        LineWeightType.W25, LineWeightType.W35, LineWeightType.W50, LineWeightType.W70 };
    private readonly CadEditor ed;
    /// <summary>
    /// orig is the document's style and is written only through Commit; w is the working copy that
    /// every control edits and the preview renders.
    /// </summary>
    private readonly DimensionStyle orig, w;
    private readonly Image preview;
    private readonly CheckBox rebuild;
    private readonly TabControl tabs;
    /// <summary>
    /// Every input with its label, in creation order; TestSet walks this list, so repeated labels
    /// such as the two "Color:" rows are told apart by position.
    /// </summary>
    private readonly List<KeyValuePair<string, Control>> inputs = new List<KeyValuePair<string, Control>>();
    /// <summary>
    /// True while the constructor builds the tabs, so Refresh renders nothing until every control
    /// exists.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Stays null until Commit fills it with the status message.
    /// </summary>
    public string Done { get; private set; } = null;
    /// <summary>
    /// Returns the English text when Lang.En is set and the Vietnamese text otherwise; labels, and
    /// so the keys TestSet matches, follow the active language.
    /// </summary>
    private static string L(string vi, string en)
    {
        return Lang.En ? en : vi;
    }

    public DimStyleModifyDialog(CadEditor e, DimensionStyle d)
    {
        ed = e;
        orig = d;
        // Builds a separate style with the same name and copies each DimProps property of d into
        // it through a snapshot, so edits cannot reach d before Commit.
        w = new DimensionStyle(d.Name);
        ScriptCmds.RestoreAll(w, ScriptCmds.DimProps, ScriptCmds.SnapAll(d, ScriptCmds.DimProps));
        Title = L("Sửa kiểu kích thước: ", "Modify Dimension Style: ") + d.Name;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        rebuild = new CheckBox { IsChecked = true, Content = L("Dựng lại các DIM đang dùng kiểu này", "Update dimensions that use this style"), Margin = new Thickness(0, 8, 0, 0) }; rebuild.Name = "rebuild";
        tabs = new TabControl { Width = 660, Height = 470, Padding = new Thickness(0) }; tabs.Name = "tabs";
        preview = new Image { Width = 300, Height = 230, Stretch = Stretch.Uniform }; preview.Name = "preview";
        tabs.Items.Add(Tab(L("Đường", "Lines"), LinesTab()));
        tabs.Items.Add(Tab(L("Ký hiệu và mũi tên", "Symbols and Arrows"), ArrowsTab()));
        tabs.Items.Add(Tab(L("Chữ", "Text"), TextTab()));
        tabs.Items.Add(Tab(L("Vừa khít", "Fit"), FitTab()));
        tabs.Items.Add(Tab(L("Đơn vị chính", "Primary Units"), UnitsTab()));
        tabs.Items.Add(Tab(L("Đơn vị phụ", "Alternate Units"), AltTab()));
        tabs.Items.Add(Tab(L("Dung sai", "Tolerances"), TolTab()));
        tabs.SelectedIndex = 0;
        StackPanel right = new StackPanel { Margin = new Thickness(12, 30, 0, 0) };
        right.Children.Add(new Border { BorderBrush = DimPreview.FrameBrush, BorderThickness = new Thickness(1), Background = DimPreview.BackBrush, Child = preview });
        right.Children.Add(rebuild);
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(tabs);
        row.Children.Add(right);
        Button ok = DlgUi.Btn("OK", true, false); ok.Name = "ok"; ok.Width = 90; ok.Click += (s, a) => Save();
        Button cancel = DlgUi.Btn(L("Hủy", "Cancel"), false, true); cancel.Name = "cancel"; cancel.Width = 90; cancel.Click += (s, a) => Close();
        Content = DlgUi.Shell(row, DlgUi.Bar(ok, cancel));
        DlgUi.Cap(this, 1200, 800);
        // Clamps the tab height to 300..560 from MaxHeight minus 84, read after DlgUi.Cap has run:
        // a MaxHeight of 800 gives 716, clamped to 560, while 450 gives 366.
        tabs.Height = Math.Max(300, Math.Min(560, MaxHeight - 84));
        // Cleared only after all tabs are built, so the Refresh below renders the first preview
        // exactly once.
        loading = false;
        Refresh();
    }

    private static TabItem Tab(string h, Control c)
    {
        // Puts each page in a vertical scroll viewer with horizontal scrolling disabled, so tall
        // pages scroll inside the fixed tab height.
        return new TabItem { Header = new TextBlock { Text = h, FontSize = 12.5 }, Padding = new Thickness(10, 2, 10, 2), MinHeight = 26, Content = new ScrollViewer { Content = c, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };
    }

    private void Refresh()
    {
        // Renders w at the Image's own 300 by 230 size; does nothing while loading is set.
        if (!loading) preview.Source = DimPreview.Render(ed.Doc, w, 300, 230);
    }

    private StackPanel NewPanel()
    {
        return new StackPanel { Margin = new Thickness(10) };
    }

    private void Section(StackPanel sp, string head)
    {
        sp.Children.Add(new TextBlock { Text = head, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap });
        // New grid with a 240-pixel label column and a 210-pixel input column, and the row counter
        // is reset; every row helper appends here, so each tab must call Section before adding
        // rows.
        grid = new Grid { ColumnDefinitions = new ColumnDefinitions("240,210"), HorizontalAlignment = HorizontalAlignment.Left };
        gr = 0;
        sp.Children.Add(grid);
    }

    /// <summary>
    /// Current section grid and its next free row index, shared by the row helpers and replaced on
    /// each Section call.
    /// </summary>
    private Grid grid;
    private int gr;
    private void Put(string label, Control c)
    {
        // Each call adds one auto-height row, with the label in column 0 and the control in column
        // 1, then advances gr.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        TextBlock tb = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 6, 2)
        };
        Grid.SetRow(tb, gr);
        grid.Children.Add(tb);
        c.Margin = new Thickness(0, 2, 0, 2);
        Grid.SetRow(c, gr);
        Grid.SetColumn(c, 1);
        grid.Children.Add(c);
        gr++;
        inputs.Add(new KeyValuePair<string, Control>(label, c));
    }

    private void Num(string label, Func<double> get, Action<double> set)
    {
        // Shows up to four decimals with no trailing zeros: 2.5 shows as "2.5" and 1.23456 as
        // "1.2346".
        TextBox tb = DlgUi.Box(get().ToString("0.####", CI));
        tb.TextChanging += (s, a) =>
        {
            double v;
            // Parses on every keystroke, so "1,5" reads as 1.5. Text that does not parse, such as
            // an empty box or a lone "-", leaves the property unchanged and skips the preview
            // update.
            if (double.TryParse((tb.Text ?? "").Replace(',', '.'), NumberStyles.Float, CI, out v)) { set(v); Refresh(); }
        };
        Put(label, tb);
    }

    private void Chk(string label, Func<bool> get, Action<bool> set)
    {
        CheckBox cb = new CheckBox { IsChecked = get(), Content = label };
        // Only true counts as checked, so an indeterminate state writes false.
        cb.IsCheckedChanged += (s, a) => { set(cb.IsChecked == true); Refresh(); };
        // The checkbox carries its own label and spans both columns, so no separate TextBlock is
        // added.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        cb.Margin = Tight;
        Grid.SetRow(cb, gr);
        Grid.SetColumnSpan(cb, 2);
        grid.Children.Add(cb);
        gr++;
        inputs.Add(new KeyValuePair<string, Control>(label, cb));
    }

    private void Pick(string label, string[] items, Func<int> get, Action<int> set)
    {
        ComboBox cb = new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = items.Length == 0 ? -1 : Math.Max(0, Math.Min(items.Length - 1, get())),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 26,
            Padding = new Thickness(6, 1, 2, 1)
        };
        // Ignores -1 (no selection), so the setter never receives an invalid index.
        cb.SelectionChanged += (s, a) => { if (cb.SelectedIndex >= 0) { set(cb.SelectedIndex); Refresh(); } };
        Put(label, cb);
    }

    private static string[] ColorNames()
    {
        // Positions are combo indexes: 0 is ByBlock, 1 is ByLayer, and each position from 2 on
        // stands for color number position minus 1.
        return new string[] { "ByBlock", "ByLayer", "1 Red", "2 Yellow", "3 Green", "4 Cyan", "5 Blue", "6 Magenta", "7 White", "8", "9" };
    }

    private static int ColorIdx(Color c)
    {
        if (c.IsByBlock) return 0;
        if (c.IsByLayer) return 1;
        // Color numbers 1..9 shift up by one, so color 1 is position 2; any other number,
        // including those above 9, shows as position 0, ByBlock.
        return c.Index >= 1 && c.Index <= 9 ? c.Index + 1 : 0;
    }

    private static Color ColorOf(int i)
    {
        if (i == 1) return Color.ByLayer;
        if (i == 0) return Color.ByBlock;
        // Inverse of ColorIdx: position 4 gives color number 3.
        return new Color((short)(i - 1));
    }

    private static string[] Weights()
    {
        return new string[] { "ByBlock", "ByLayer", "Default", "0.13 mm", "0.18 mm", "0.25 mm", "0.35 mm", "0.50 mm", "0.70 mm" };
    }

    private static int WeightIdx(LineWeightType t)
    {
        int k = Array.IndexOf(WeightVals, t);
        // A weight that is not in WeightVals shows as position 0, ByBlock.
        return k < 0 ? 0 : k;
    }

    private Control LinesTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Đường kích thước", "Dimension lines"));
        Pick(L("Màu:", "Color:"), ColorNames(), () => ColorIdx(w.DimensionLineColor), i => w.DimensionLineColor = ColorOf(i));
        // The setter indexes WeightVals by the combo index and relies on it lining up with
        // Weights().
        Pick(L("Bề dày nét:", "Lineweight:"), Weights(), () => WeightIdx(w.DimensionLineWeight), i => w.DimensionLineWeight = WeightVals[i]);
        Num(L("Vượt qua gạch:", "Extend beyond ticks:"), () => w.DimensionLineExtension, v => w.DimensionLineExtension = v);
        Num(L("Khoảng cách hàng cơ sở:", "Baseline spacing:"), () => w.DimensionLineIncrement, v => w.DimensionLineIncrement = v);
        Chk(L("Ẩn đường DIM 1", "Suppress Dim line 1"), () => w.SuppressFirstDimensionLine, b => w.SuppressFirstDimensionLine = b);
        Chk(L("Ẩn đường DIM 2", "Suppress Dim line 2"), () => w.SuppressSecondDimensionLine, b => w.SuppressSecondDimensionLine = b);
        Section(sp, L("Đường gióng", "Extension lines"));
        Pick(L("Màu:", "Color:"), ColorNames(), () => ColorIdx(w.ExtensionLineColor), i => w.ExtensionLineColor = ColorOf(i));
        Pick(L("Bề dày nét:", "Lineweight:"), Weights(), () => WeightIdx(w.ExtensionLineWeight), i => w.ExtensionLineWeight = WeightVals[i]);
        Chk(L("Ẩn gióng 1", "Suppress Ext line 1"), () => w.SuppressFirstExtensionLine, b => w.SuppressFirstExtensionLine = b);
        Chk(L("Ẩn gióng 2", "Suppress Ext line 2"), () => w.SuppressSecondExtensionLine, b => w.SuppressSecondExtensionLine = b);
        Num(L("Vượt qua đường DIM:", "Extend beyond dim lines:"), () => w.ExtensionLineExtension, v => w.ExtensionLineExtension = v);
        Num(L("Cách gốc đo:", "Offset from origin:"), () => w.ExtensionLineOffset, v => w.ExtensionLineOffset = v);
        Chk(L("Gióng dài cố định", "Fixed length extension lines"), () => w.IsExtensionLineLengthFixed, b => w.IsExtensionLineLengthFixed = b);
        Num(L("Chiều dài:", "Length:"), () => w.FixedExtensionLineLength, v => w.FixedExtensionLineLength = v);
        return sp;
    }

    /// <summary>Khối gạch kiến trúc (xem KtDims.Tick) — gán khi người dùng chọn "Gạch kiến trúc".</summary>
    private BlockRecord TickBlock()
    {
        CadDocument doc = ed.Doc;
        BlockRecord rec;
        // Reuses an existing "_ArchTick" block, so choosing the tick again does not build a second
        // one.
        if (doc.BlockRecords.TryGetValue("_ArchTick", out rec)) return rec;
        BlockRecord nb = null;
        // Otherwise builds the block inside ed.RunFn. nb is whatever the callback assigned; if the
        // callback does not run, null is returned, the setter stores a null ArrowBlock, and that
        // reads back as Closed filled.
        ed.RunFn("Khối gạch DIM", () => nb = KtDims.Tick(doc, KtDims.Std(doc)), () => { }, null);
        return nb;
    }

    private Control ArrowsTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Đầu mũi tên", "Arrowheads"));
        string[] arrows = { L("Mũi tên kín tô đặc", "Closed filled"), L("Gạch kiến trúc", "Architectural tick") };
        // Both arrowheads share the single ArrowBlock. The name comparison ignores case, and any
        // other block shows as Closed filled.
        Pick(L("Thứ nhất / thứ hai:", "First / Second:"), arrows,
            () => w.ArrowBlock != null && w.ArrowBlock.Name.Equals("_ArchTick", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            i => w.ArrowBlock = i == 1 ? TickBlock() : (BlockRecord)null);
        Num(L("Cỡ mũi tên:", "Arrow size:"), () => w.ArrowSize, v => w.ArrowSize = v);
        Section(sp, L("Dấu tâm", "Center marks"));
        // The sign of CenterMarkSize encodes the type: 0 is None, positive is Mark, negative is
        // Line. Switching keeps the magnitude and uses 2.5 when it was 0: a Mark of 3 switched to
        // Line becomes -3, and None switched to Mark becomes 2.5.
        Pick(L("Kiểu:", "Type:"), new[] { L("Không", "None"), L("Dấu", "Mark"), L("Đường", "Line") },
            () => w.CenterMarkSize == 0 ? 0 : w.CenterMarkSize > 0 ? 1 : 2,
            i => { double mag = Math.Abs(w.CenterMarkSize); if (mag == 0) mag = 2.5; w.CenterMarkSize = i == 1 ? mag : i == 0 ? 0.0 : -mag; });
        // Edits only the magnitude and keeps a negative sign. While the type is None the stored
        // value is 0, so a typed size comes out positive and the style becomes Mark.
        Num(L("Cỡ:", "Size:"), () => Math.Abs(w.CenterMarkSize), v => w.CenterMarkSize = w.CenterMarkSize < 0 ? -Math.Abs(v) : Math.Abs(v));
        return sp;
    }

    private Control TextTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Hình dạng chữ", "Text appearance"));
        // Names of the document's text styles in collection order; indexes into this array are the
        // combo indexes.
        string[] styles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ed.Doc.TextStyles, t => t.Name));
        // A style that is missing from the list, or no style at all (looked up as "Standard"),
        // shows as the first entry.
        Pick(L("Kiểu chữ:", "Text style:"), styles, () => Math.Max(0, Array.IndexOf(styles, w.Style != null ? w.Style.Name : "Standard")),
            i => { TextStyle st; if (ed.Doc.TextStyles.TryGetValue(styles[i], out st)) w.Style = st; });
        Pick(L("Màu chữ:", "Text color:"), ColorNames(), () => ColorIdx(w.TextColor), i => w.TextColor = ColorOf(i));
        // Zero or negative heights are ignored.
        Num(L("Cao chữ:", "Text height:"), () => w.TextHeight, v => { if (v > 0) w.TextHeight = v; });
        // The frame flag is stored as the sign of DimensionLineGap, with negative meaning a frame.
        // Toggling flips the sign and keeps the magnitude, so a gap of 0.625 becomes -0.625. A gap
        // of 0 cannot hold the flag, because -0 is not below 0.
        Chk(L("Khung quanh chữ", "Draw frame around text"), () => w.DimensionLineGap < 0, ck => w.DimensionLineGap = ck ? -Math.Abs(w.DimensionLineGap) : Math.Abs(w.DimensionLineGap));
        Section(sp, L("Vị trí chữ", "Text placement"));
        // The combo index is cast directly to the enum, so item order must follow the enum values.
        Pick(L("Đứng:", "Vertical:"), new[] { L("Giữa", "Centered"), L("Trên", "Above"), L("Ngoài", "Outside"), "JIS", L("Dưới", "Below") },
            () => (int)w.TextVerticalAlignment, i => w.TextVerticalAlignment = (DimensionTextVerticalAlignment)i);
        Pick(L("Ngang:", "Horizontal:"), new[] { L("Giữa", "Centered"), L("Sát gióng 1", "At Ext Line 1"), L("Sát gióng 2", "At Ext Line 2"), L("Trên gióng 1", "Over Ext Line 1"), L("Trên gióng 2", "Over Ext Line 2") },
            () => (int)w.TextHorizontalAlignment, i => w.TextHorizontalAlignment = (DimensionTextHorizontalAlignment)i);
        // Edits the magnitude and keeps the sign set by the frame checkbox.
        Num(L("Cách đường DIM:", "Offset from dim line:"), () => Math.Abs(w.DimensionLineGap), v => w.DimensionLineGap = w.DimensionLineGap < 0 ? -Math.Abs(v) : Math.Abs(v));
        Section(sp, L("Hướng chữ", "Text alignment"));
        // Derived from two flags: both true is Horizontal; inside false with outside true is ISO;
        // any other pair, including inside true with outside false, is Aligned. The setter writes
        // true/true, false/false and false/true for the three items.
        Pick(L("Hướng:", "Alignment:"), new[] { L("Nằm ngang", "Horizontal"), L("Theo đường DIM", "Aligned with dimension line"), L("Chuẩn ISO", "ISO standard") },
            () => w.TextInsideHorizontal && w.TextOutsideHorizontal ? 0 : !w.TextInsideHorizontal && w.TextOutsideHorizontal ? 2 : 1,
            i => { w.TextInsideHorizontal = i == 0; w.TextOutsideHorizontal = (i != 1); });
        return sp;
    }

    private Control FitTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Khi không đủ chỗ cho cả chữ và mũi tên, đưa ra ngoài gióng", "If there isn't enough room to place both text and arrows inside extension lines, move out"));
        // The index is cast through byte to TextArrowFitType, so item order follows the enum
        // values.
        Pick(L("Ưu tiên:", "Fit option:"), new[] { L("Cả chữ và mũi tên", "Both text and arrows"), L("Mũi tên", "Arrows"), L("Chữ", "Text"), L("Chữ hoặc mũi tên (vừa nhất)", "Either text or arrows (best fit)") }, () => (int)w.DimensionTextArrowFit, i => w.DimensionTextArrowFit = (TextArrowFitType)(byte)i);
        Chk(L("Luôn giữ chữ giữa hai gióng", "Always keep text between ext lines"), () => w.TextInsideExtensions, b => w.TextInsideExtensions = b);
        Chk(L("Bỏ mũi tên khi không vừa", "Suppress arrows if they don't fit"), () => w.SuppressOutsideExtensions, b => w.SuppressOutsideExtensions = b);
        Section(sp, L("Vị trí chữ khi không ở chỗ mặc định", "Text placement when not in the default position"));
        // The index is cast through short to TextMovement, so item order follows the enum values.
        Pick(L("Đặt chữ:", "Placement:"), new[] { L("Cạnh đường DIM", "Beside the dimension line"), L("Trên đường DIM, có đường dẫn", "Over dimension line, with leader"), L("Trên đường DIM, không đường dẫn", "Over dimension line, without leader") }, () => (int)w.TextMovement, i => w.TextMovement = (TextMovement)(short)i);
        Section(sp, L("Tỉ lệ kích thước", "Scale for dimension features"));
        // Negative scales are ignored; 0 is accepted.
        Num(L("Tỉ lệ chung:", "Use overall scale of:"), () => w.ScaleFactor, v => { if (v >= 0) w.ScaleFactor = v; });
        Section(sp, L("Tinh chỉnh", "Fine tuning"));
        Chk(L("Đặt chữ bằng tay", "Place text manually"), () => w.CursorUpdate, b => w.CursorUpdate = b);
        Chk(L("Luôn vẽ đường DIM giữa hai gióng", "Draw dim line between ext lines"), () => w.TextOutsideExtensions, b => w.TextOutsideExtensions = b);
        return sp;
    }

    private Control UnitsTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Kích thước thẳng", "Linear dimensions"));
        // Listed from LinearUnitFormat value 1, so combo index i stores value i+1: Decimal at
        // index 1 stores 2.
        string[] formats = { "Scientific", "Decimal", "Engineering", "Architectural", "Fractional", "Windows Desktop" };
        // A stored value of 0 or lower shows as Scientific.
        Pick(L("Dạng đơn vị:", "Unit format:"), formats, () => Math.Max(0, (short)w.LinearUnitFormat - 1), i => w.LinearUnitFormat = (ACadSharp.Types.Units.LinearUnitFormat)(short)(i + 1));
        // Labels for 0 to 8 decimals: n=0 gives "0" and n=3 gives "0.000", so the index equals the
        // decimal count. Larger stored counts show as 8 because Pick clamps them.
        string[] prec = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 9), n => n == 0 ? "0" : "0." + new string('0', n)));
        Pick(L("Độ chính xác:", "Precision:"), prec, () => w.DecimalPlaces, i => w.DecimalPlaces = (short)i);
        // Any separator other than a comma or a space shows as Period.
        Pick(L("Dấu thập phân:", "Decimal separator:"), new[] { "'.' (Period)", "',' (Comma)", "' ' (Space)" }, () => w.DecimalSeparator == ',' ? 1 : w.DecimalSeparator == ' ' ? 2 : 0, i => w.DecimalSeparator = i == 2 ? ' ' : i == 1 ? ',' : '.');
        // A negative rounding value is stored as 0.
        Num(L("Làm tròn:", "Round off:"), () => w.Rounding, v => w.Rounding = Math.Max(0, v));
        string pre, suf;
        // Splits the current PostFix at the first "<>", which marks where the measured value goes.
        SplitPost(w.PostFix, out pre, out suf);
        TextBox tp = DlgUi.Box(pre);
        TextBox ts = DlgUi.Box(suf);
        // Joins both boxes around "<>": prefix "R" and suffix " mm" give "R<> mm". Both empty give
        // "", so clearing both boxes clears PostFix instead of storing a bare "<>".
        Action upd = () => { string a = tp.Text ?? "", b = ts.Text ?? ""; w.PostFix = (a.Length == 0 && b.Length == 0) ? "" : a + "<>" + b; Refresh(); };
        tp.TextChanging += (s, a) => upd();
        ts.TextChanging += (s, a) => upd();
        // Added through Put because these are free text rather than numbers; they still join
        // inputs for TestSet.
        Put(L("Tiền tố:", "Prefix:"), tp);
        Put(L("Hậu tố:", "Suffix:"), ts);
        Section(sp, L("Hệ số đo", "Measurement scale"));
        // A zero factor is ignored; negative factors are accepted.
        Num(L("Hệ số tỉ lệ:", "Scale factor:"), () => w.LinearScaleFactor, v => { if (v != 0) w.LinearScaleFactor = v; });
        Section(sp, L("Bỏ số 0", "Zero suppression"));
        // Each checkbox sets or clears one bit of ZeroHandling and leaves the other bits as they
        // are.
        Chk(L("Số 0 đứng đầu", "Leading"), () => (w.ZeroHandling & ZeroHandling.LeadingZeros) != 0, b => w.ZeroHandling = b ? (w.ZeroHandling | ZeroHandling.LeadingZeros) : (w.ZeroHandling & ~ZeroHandling.LeadingZeros));
        Chk(L("Số 0 ở cuối", "Trailing"), () => (w.ZeroHandling & ZeroHandling.TrailingZeros) != 0, b => w.ZeroHandling = b ? (w.ZeroHandling | ZeroHandling.TrailingZeros) : (w.ZeroHandling & ~ZeroHandling.TrailingZeros));
        Section(sp, L("Kích thước góc", "Angular dimensions"));
        // Stored values above 3 show as Radians; the setter casts the index directly to the enum.
        Pick(L("Dạng đơn vị:", "Units format:"), new[] { "Decimal Degrees", "Degrees Minutes Seconds", "Gradians", "Radians" }, () => Math.Min(3, (int)(short)w.AngularUnit), i => w.AngularUnit = (ACadSharp.Types.Units.AngularUnitFormat)(short)i);
        Pick(L("Độ chính xác:", "Precision:"), prec, () => w.AngularDecimalPlaces, i => w.AngularDecimalPlaces = (short)i);
        return sp;
    }

    private static void SplitPost(string p, out string pre, out string suf)
    {
        p = p ?? "";
        int k = p.IndexOf("<>", StringComparison.Ordinal);
        if (k < 0)
        {
            // Without a "<>", the whole text is taken as the suffix: "mm" gives "" and "mm", and
            // the next edit writes it back as "<>mm".
            pre = "";
            suf = p;
            return;
        }
        pre = p.Substring(0, k);
        // "R<> mm" gives "R" and " mm"; any later "<>" stays in the suffix.
        suf = p.Substring(k + 2);
    }

    private Control AltTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Đơn vị phụ", "Alternate units"));
        Chk(L("Hiện đơn vị phụ", "Display alternate units"), () => w.AlternateUnitDimensioning, b => w.AlternateUnitDimensioning = b);
        Num(L("Hệ số nhân:", "Multiplier for alt units:"), () => w.AlternateUnitScaleFactor, v => w.AlternateUnitScaleFactor = v);
        // Rounds and clamps to 0..8: 3.6 stores 4, 12 stores 8, and -1 stores 0, while the box
        // keeps the text as typed.
        Num(L("Số chữ số lẻ:", "Precision:"), () => w.AlternateUnitDecimalPlaces, v => w.AlternateUnitDecimalPlaces = (short)Math.Max(0, Math.Min(8, Math.Round(v))));
        Num(L("Làm tròn:", "Round distances to:"), () => w.AlternateUnitRounding, v => w.AlternateUnitRounding = Math.Max(0, v));
        TextBlock note = new TextBlock { Text = L("Lorlefen lưu thiết lập đơn vị phụ cho AutoCAD; hình DIM trong Lorlefen chưa vẽ phần đơn vị phụ.", "Lorlefen keeps these settings for AutoCAD; Lorlefen does not draw alternate units yet."), TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new Thickness(0, 10, 0, 0) };
        sp.Children.Add(note);
        return sp;
    }

    private Control TolTab()
    {
        StackPanel sp = NewPanel();
        Section(sp, L("Dạng dung sai", "Tolerance format"));
        Pick(L("Cách ghi:", "Method:"), new[] { L("Không", "None"), L("Đối xứng", "Symmetrical"), L("Sai lệch", "Deviation"), L("Giới hạn", "Limits") },
            () => w.LimitsGeneration ? 3 : !w.GenerateTolerances ? 0 : Math.Abs(w.PlusTolerance - w.MinusTolerance) < 1e-12 ? 1 : 2,
            i => { w.GenerateTolerances = (i == 1 || i == 2); w.LimitsGeneration = (i == 3); if (i == 1) w.MinusTolerance = w.PlusTolerance; });
        // Rounds and clamps to 0..8, the same as the alternate-unit precision.
        Num(L("Số chữ số lẻ:", "Precision:"), () => w.ToleranceDecimalPlaces, v => w.ToleranceDecimalPlaces = (short)Math.Max(0, Math.Min(8, Math.Round(v))));
        Num(L("Giá trị trên:", "Upper value:"), () => w.PlusTolerance, v => w.PlusTolerance = v);
        Num(L("Giá trị dưới:", "Lower value:"), () => w.MinusTolerance, v => w.MinusTolerance = v);
        // Non-positive factors are ignored.
        Num(L("Tỉ lệ cao chữ:", "Scaling for height:"), () => w.ToleranceScaleFactor, v => { if (v > 0) w.ToleranceScaleFactor = v; });
        TextBlock note = new TextBlock { Text = L("Lorlefen lưu thiết lập dung sai cho AutoCAD; hình DIM trong Lorlefen chưa vẽ phần dung sai.", "Lorlefen keeps these settings for AutoCAD; Lorlefen does not draw tolerances yet."), TextWrapping = TextWrapping.Wrap, Foreground = DlgUi.Dim, Margin = new Thickness(0, 10, 0, 0) };
        sp.Children.Add(note);
        return sp;
    }

    private void Save()
    {
        // The style is written before DialogResult is set, so Done holds the message by then.
        Commit();
        DialogResult = true;
    }

    internal int Commit()
    {
        DimensionStyle snap = w;
        bool upd = rebuild.IsChecked == true;
        // DimStyleModify receives orig and a callback that snapshots every DimProps property of
        // the working copy and restores it onto whatever style it is given; upd says whether
        // dimensions are rebuilt. The returned n is reported as the number of rebuilt dimensions.
        int n = ScriptCmds.DimStyleModify(ed, orig, s => ScriptCmds.RestoreAll(s, ScriptCmds.DimProps, ScriptCmds.SnapAll(snap, ScriptCmds.DimProps)), upd);
        // The count is appended only when rebuilding is checked, for example "Modified style
        // Standard — updated 4 dimensions".
        Done = L("Đã sửa kiểu ", "Modified style ") + orig.Name + (upd ? L(" — dựng lại " + n + " DIM", " — updated " + n + " dimensions") : "");
        return n;
    }

    /// <summary>
    /// The same object the controls edit, not a snapshot.
    /// </summary>
    internal DimensionStyle Work
    {
        get { return w; }
    }

    /// <summary>Gắn giá trị vào ô theo nhãn; nhãn trùng thì lấy cái thứ nth.</summary>
    public bool TestSet(string label, string value, int nth = 0)
    {
        // Normalizes labels by trimming spaces and trailing colons, so "color" and " Color: " both
        // match "Color:", ignoring case in the current culture.
        string k = (label ?? "").Trim().TrimEnd(':').Trim();
        foreach (KeyValuePair<string, Control> p in inputs)
        {
            if (p.Key.Trim().TrimEnd(':').Trim().Equals(k, StringComparison.CurrentCultureIgnoreCase))
            {
                // nth counts down over matches: nth=1 skips the dimension-line "Color:" row and
                // lands on the extension-line one.
                if (nth-- > 0) continue;
                TextBox tb = p.Value as TextBox;
                // Setting Text raises the same TextChanging handlers as typing, so the model and
                // preview update, and text that does not parse is dropped as usual.
                if (tb != null) { tb.Text = value ?? ""; return true; }
                CheckBox cb = p.Value as CheckBox;
                // "1" or "true" in any case checks the box; anything else, including null,
                // unchecks it.
                if (cb != null) { cb.IsChecked = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); return true; }
                ComboBox cbx = p.Value as ComboBox;
                if (cbx != null)
                {
                    string[] items = cbx.ItemsSource as string[]; if (items == null) return false;
                    // The value is read first as an index and then as exact item text: "Decimal"
                    // on the unit format gives 1 and "3" gives 3, so item texts that look like
                    // numbers are taken as indexes.
                    int ix; if (!int.TryParse(value, NumberStyles.Integer, CI, out ix)) ix = Array.IndexOf(items, value);
                    // An out-of-range index returns false and leaves the selection as it was.
                    if (ix < 0 || ix >= items.Length) return false;
                    cbx.SelectedIndex = ix; return true;
                }
                // A matching label on some other control type returns false.
                return false;
            }
        }
        return false;
    }

    /// <summary>Chuyển tab của hộp thoại sửa qua mã.</summary>
    public void TestTab(int i)
    {
        // Indexes out of range are ignored.
        if (i >= 0 && i < tabs.ItemCount) tabs.SelectedIndex = i;
    }

    public int TestTabCount
    {
        get { return tabs.ItemCount; }
    }

    public int TestInputCount
    {
        get { return inputs.Count; }
    }

    public bool TestHasPreview
    {
        // False until Refresh has set a non-null image.
        get { return preview.Source != null; }
    }
}
