/*
 * Holds shared UI helpers: invariant-culture number parsing, a modal one-line text prompt, and a
 * two-column grid that pairs labels with input controls. The prompt builds its controls, wires the
 * buttons, shows the window modally and reads the text box only after it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dalmerix.Studio;

// Các tiện ích và dialog dùng chung của UI Kit.
public static class DlgUi3
{
    /// <summary>Định dạng một số thực (invariant, dấu chấm).</summary>
    public static string F(double v) => v.ToString("0.####", CI);

    /// <summary>
    /// Commas become dots before parsing, so "1,5" gives 1.5, but "1,000.5" becomes "1.000.5" and
    /// fails; null text parses as empty and returns false.
    /// </summary>
    public static bool Num(TextBox t, out double v)
        => double.TryParse((t.Text ?? "").Trim().Replace(',', '.'),
            NumberStyles.Float, CI, out v);

    public static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Hộp nhập một dòng văn bản (có OK/Thôi).</summary>
    public static string? Ask(Window owner, string title, string prompt, string def)
    {
        var tb = new TextBox { Text = def ?? "", Margin = new Thickness(10, 4),
            MinWidth = 300, MinHeight = 26, Padding = new Thickness(5, 2),
            Name = "text" };
        var ok = DlgUi.Btn("Đồng ý", true, false);
        ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true);
        cancel.Name = "cancel";

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
            { Text = Lang.T(prompt), Margin = new Thickness(10, 10, 10, 0) });
        panel.Children.Add(tb);
        panel.Children.Add(DlgUi.Bar(ok, cancel));

        var w = new AvaDialog { Title = Lang.T(title), Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
        ok.Click += (_, _) => w.DialogResult = true;
        cancel.Click += (_, _) => w.Close();
        // Focusing and selecting all on open lets typing replace the default text at once.
        w.Opened += (_, _) => { tb.Focus(); tb.SelectAll(); };
        // Only a true dialog result yields text, trimmed and possibly empty; cancel or any other
        // close gives null.
        return Dlg.ShowModal(w, owner) == true ? (tb.Text ?? "").Trim() : null;
    }

    /// <summary>Lưới nhãn — ô nhập.</summary>
    public static Grid Form(IList<KeyValuePair<string, Control>> rows)
    {
        var g = new Grid { Margin = new Thickness(10, 4) };
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Labels size to their text while every input control gets a fixed 150-pixel column.
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(150)));
        for (int i = 0; i < rows.Count; i++)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var lbl = new TextBlock { Text = Lang.T(rows[i].Key),
                Margin = new Thickness(0, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
            // Labels stay in column 0 by default; each row index i is shared by its label and its
            // control.
            Grid.SetRow(lbl, i);
            g.Children.Add(lbl);
            var c = rows[i].Value;
            c.Margin = new Thickness(0, 2);
            Grid.SetRow(c, i); Grid.SetColumn(c, 1);
            g.Children.Add(c);
        }
        return g;
    }
}
