/*
 * Collects a printer, a copy count and a fit-to-page choice for a batch of plot pages. Each
 * control is seeded from values remembered in TorvoLia.UiMem, and those values are written back
 * only when Print passes validation. Pages are grouped by the media name that PlotCups.Media
 * derives from their width and height, and a note shows the page count for each group. On success
 * the public properties hold the choices and DialogResult is set to true; Cancel only closes.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Hộp thoại "In": chọn máy in, số bản và co giãn vừa giấy. Các trang được gom theo khổ giấy
/// (PlotCups.Media); mỗi khổ giấy gửi một việc in.
/// </summary>
public sealed class PrinterDialog : AvaDialog
{
    private readonly ComboBox printer;
    private readonly TextBox copies;
    private readonly CheckBox fit;

    /// <summary>
    /// These three properties are assigned only in the Print handler, so they carry the user's
    /// choices only when DialogResult is true.
    /// </summary>
    public string Printer { get; private set; }
    public int Copies { get; private set; }
    public bool Fit { get; private set; }

    private static string L(string vi, string en) => Lang.En ? en : vi;

    public PrinterDialog(List<string> printers, string? def, IList<PlotPage> pages)
    {
        Title = L("In ra máy in", "Print");
        SizeToContent = SizeToContent.WidthAndHeight; CanResize = false;
        printer = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, MinWidth = 280 };
        copies = DlgUi.Box("1", 70); fit = new CheckBox();
        printer.Name = "printer"; copies.Name = "copies"; fit.Name = "fit"; // headless test nhắm bằng tên

        printer.ItemsSource = printers;
        var remP = TorvoLia.UiMem.Get("cups_printer");
        // The remembered printer wins if it is still listed, then def, then the first entry;
        // Math.Max turns a -1 from IndexOf into 0. Example: printers A and B, remembered C, def B
        // gives index 1.
        printer.SelectedIndex = Math.Max(0, printers.IndexOf(
            (remP is not null && printers.Contains(remP)) ? remP : (def ?? (printers.Count > 0 ? printers[0] : null))));
        // A remembered copy count is used only if it parses and lies in 1–999; otherwise the box
        // keeps "1".
        if (int.TryParse(TorvoLia.UiMem.Get("cups_copies") ?? "1", out var remC) && remC is >= 1 and <= 999) copies.Text = remC.ToString();
        fit.Content = L("Co giãn vừa vùng in của giấy (bỏ chọn: in đúng 1:1)", "Scale to the printable area (unchecked: print at 1:1)");
        // A missing key counts as checked; only a stored "0" unchecks the box.
        fit.IsChecked = TorvoLia.UiMem.Get("cups_fit") != "0";

        var grid = DlgUi.Grid2(90);
        DlgUi.Row(grid, L("Máy in", "Printer"), printer);
        DlgUi.Row(grid, L("Số bản", "Copies"), copies, 70);
        DlgUi.Span(grid, fit);
        // Gom trang theo khổ (= tập giấy) để người đặt biết: mỗi khổ giấy gửi một việc in.
        var groups = pages.GroupBy(p => PlotCups.Media(p.PW, p.PH))
            .Select(q => $"{q.Count()} × {q.Key}");
        var body = new StackPanel();
        body.Children.Add(grid);
        body.Children.Add(DlgUi.Note(L("Trang: ", "Pages: ") + string.Join(", ", groups)
            + L(" — mỗi khổ giấy gửi một việc in (khổ chọn theo tờ, hướng theo trang).",
                " — one print job per paper size (paper from the sheet, orientation from the page)."))); 

        var okBtn = DlgUi.Btn(L("In", "Print"), accent: true); okBtn.Name = "ok";
        var cancel = DlgUi.Btn(L("Thôi", "Cancel"), cancel: true);
        cancel.Name = "cancel";               // headless test nhắm nút Thôi bằng tên
        var err = DlgUi.Note(""); err.Foreground = DlgUi.Err;
        body.Children.Add(err);

        okBtn.Click += (_, _) =>
        {
            // Copies are checked before the printer, and any failure leaves the dialog open with
            // DialogResult unset.
            if (!int.TryParse((copies.Text ?? "").Trim(), out var n) || n < 1 || n > 999) { err.Text = L("Số bản 1–999", "Copies 1–999"); return; }
            if (printer.SelectedIndex < 0) { err.Text = L("Chọn máy in", "Choose a printer"); return; }
            Printer = printers[printer.SelectedIndex];
            Copies = n;
            Fit = fit.IsChecked == true;
            // Preferences are saved only after both checks pass.
            TorvoLia.UiMem.Set("cups_printer", Printer);
            TorvoLia.UiMem.Set("cups_copies", n.ToString());
            TorvoLia.UiMem.Set("cups_fit", Fit ? "1" : "0");
            DialogResult = true;
        };
        cancel.Click += (_, _) => Close();

        Content = DlgUi.Shell(body,
            DlgUi.Bar(okBtn, cancel));
    }
}
