/*
 * Builds a modal picker for drawing colors with a grid of index swatches, a row of base and gray
 * indices, optional ByLayer and ByBlock buttons, and a text box for typed input. Swatch clicks and
 * the By buttons all go through Set, which updates Result, the text box and the preview together.
 * OK instead parses the text box, so an edited value wins over the last clicked swatch. Pick
 * builds the dialog and returns Result only when ShowModal reports true, otherwise null.
 */
using ACadSharp;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Color = ACadSharp.Color;

namespace Dalmerix.Studio;

/// <summary>
/// Chọn màu hồ sơ + lưới bảng màu Index của AutoCAD (ACI 1..255) + RGB gõ tay.
/// ByLayer/ByBlock ở hàng riêng.
/// </summary>
public sealed class ColorDialog : AvaDialog
{
    readonly TextBox txt;
    readonly Border preview;
    public Color Result { get; private set; }

    /// <summary>Xem trước: màu hồ sơ → Avalonia Brush.</summary>
    public static IBrush BrushOf(Color c)
    {
        // ByLayer and ByBlock get a transparent brush, so their preview shows no fill.
        if (c.IsByLayer || c.IsByBlock) return Brushes.Transparent;
        // True colors and indices 1..255 both take R, G and B; any other index, such as 0, falls
        // back to white.
        var col = c.IsTrueColor ? Avalonia.Media.Color.FromRgb(c.R, c.G, c.B)
            : c.Index > 0 && c.Index < 256 ? Avalonia.Media.Color.FromRgb(c.R, c.G, c.B) : Colors.White;
        return ThemeAva.Data(new SolidColorBrush(col));
    }

    public static Color? Pick(object owner, Color init, bool allowBy)
    {
        var d = new ColorDialog(init, allowBy);
        // Result can change while the user clicks swatches, so it is read only after a confirmed
        // close.
        return Dlg.ShowModal(d, owner) == true ? d.Result : null;
    }

    public ColorDialog(Color init, bool allowBy)
    {
        txt = new TextBox { Width = 170, Padding = new Avalonia.Thickness(5,2), MinHeight = 26 };
        preview = new Border { Width = 46, Height = 24, BorderBrush = Brushes.Gray, BorderThickness = new Avalonia.Thickness(1), Margin = new Avalonia.Thickness(8,0,0,0) };
        Title = Lang.T("Chọn màu");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        Result = init;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(12) };

        // Bảng màu Index: lưới 24 cột × 10 hàng (10..249).
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 24, Rows = 10 };
        for (int row = 0; row < 10; row++)
            for (int col = 0; col < 24; col++)
            {
                // Each column holds one decade of indices, running top to bottom: column 0, row 0
                // gives 10, and column 23, row 9 gives 10 + 230 + 9 = 249.
                int idx = 10 + col * 10 + row; // 10..249
                grid.Children.Add(Swatch((short)idx, 17));
            }

        panel.Children.Add(new TextBlock { Text = Lang.T("Màu chỉ số (ACI)"), Foreground = DlgUi.Dim, Margin = new Avalonia.Thickness(0,0,0,4) });
        panel.Children.Add(grid);

        // Hàng 1-9 cơ bản
        var baseRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0,8,0,0) };
        // Indices 1..9 come first, then an empty spacer border separates them from 250..255.
        for (short i = 1; i <= 9; i++) baseRow.Children.Add(Swatch(i, 22));
        baseRow.Children.Add(new Border { Width = 18 });
        // Gradient cuối: xám 250-255
        for (short i = 250; i <= 255; i++) baseRow.Children.Add(Swatch(i, 22));
        panel.Children.Add(baseRow);

        // ByLayer / ByBlock
        var byRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0,10,0,0) };
        // Without allowBy the buttons are left out, and the OK handler also rejects ByLayer or
        // ByBlock typed by hand.
        if (allowBy)
        {
            var bl = DlgUi.Btn("ByLayer", false, false); bl.Margin = new Avalonia.Thickness(0,0,6,0);
            bl.Click += (_,_) => Set(Color.ByLayer);
            var bb = DlgUi.Btn("ByBlock", false, false); bb.Margin = new Avalonia.Thickness(0,0,12,0);
            bb.Click += (_,_) => Set(Color.ByBlock);
            byRow.Children.Add(bl); byRow.Children.Add(bb);
        }
        byRow.Children.Add(new TextBlock { Text = Lang.T("Màu: "), VerticalAlignment = VerticalAlignment.Center });
        byRow.Children.Add(txt);
        byRow.Children.Add(preview);
        panel.Children.Add(byRow);

        panel.Children.Add(new TextBlock { Text = Lang.T("Gõ số 1–255, ByLayer, ByBlock hoặc RGB r,g,b"), Foreground = DlgUi.Dim, Margin = new Avalonia.Thickness(0,4,0,0) });

        var bOk = DlgUi.Btn("Đồng ý", true);
        var bCancel = DlgUi.Btn("Thôi", false, true);
        bOk.Name = "ok";
        bCancel.Name = "cancel";
        bOk.Click += (_, _) =>
        {
            // If parsing fails or gives a By color that is not allowed, the dialog stays open and
            // the box turns dark red until the next Set clears it.
            if (PropModel.ParseColor(txt.Text, out var c) && (allowBy || (!c.IsByLayer && !c.IsByBlock)))
            {
                Result = c; DialogResult = true;
            }
            else
                txt.Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(90, 30, 30));
        };
        // Cancel closes without setting DialogResult.
        bCancel.Click += (_, _) => Close();
        var bar = DlgUi.Bar(bOk, bCancel);
        bar.Margin = new Avalonia.Thickness(0,12,0,0);
        panel.Children.Add(bar);

        Content = panel;
        // Runs last because it writes into txt and preview, which must already exist.
        Set(init);
    }

    Border Swatch(short i, double size)
    {
        var c = new Color(i);
        var b = new Border
        {
            Width = size,
            Height = size,
            Margin = new Avalonia.Thickness(1),
            Background = BrushOf(c),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.FromRgb(60, 66, 72), 1),
            BorderThickness = new Avalonia.Thickness(1),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        ToolTip.SetTip(b, Lang.T("Màu ") + i);
        b.PointerPressed += (_, e) =>
        {
            Set(c);
            // A double click both selects and accepts, skipping the OK parse, since a swatch
            // always holds a plain index.
            if (e.ClickCount == 2) DialogResult = true;
        };
        return b;
    }

    public void Set(Color c)
    {
        Result = c;
        var text = PropModel.ColorText(c);
        // Keeps the whole text only when it starts with "RGB". Otherwise only the first
        // space-separated word is kept, so any trailing words are dropped.
        txt.Text = text.Split(' ')[0] == "RGB" ? text : text.Split(' ')[0];
        preview.Background = BrushOf(c);
        // Reset 'error' nếu có
        txt.ClearValue(BackgroundProperty);
    }
}
