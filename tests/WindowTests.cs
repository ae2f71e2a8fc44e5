/*
 * Sets up the headless Avalonia application for the UI tests and checks the command data files and
 * dialog results. Rows reads a tab-separated resource embedded with UiLayout, which lets the
 * catalogue test compare ids placed in the ribbon and menus against UiCmds.tsv.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Themes.Fluent;
using Dalmerix.Studio;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Dalmerix.Studio.Tests.HeadlessApp))]

namespace Dalmerix.Studio.Tests;

/// <summary>Avalonia application for the headless window tests.</summary>
public sealed class HeadlessApp : Application
{
    /// <summary>
    /// The AvaloniaTestApplication attribute points the headless test runner at this class, which
    /// builds the app from this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    /// <summary>
    /// The Fluent theme is added so that controls get their templates and lay out as they would in
    /// the real window.
    /// </summary>
    public override void Initialize() => Styles.Add(new FluentTheme());
}

public class WindowTests
{
    static List<string[]> Rows(string name)
    {
        using var s = typeof(UiLayout).Assembly.GetManifestResourceStream(name);
        Assert.NotNull(s);
        using var r = new StreamReader(s);
        // Strips a trailing \r so files with CRLF endings split the same way. Blank lines and
        // lines starting with # are skipped, and each remaining line becomes its tab-separated
        // columns.
        return r.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToList();
    }

    [Fact]
    public void EveryRibbonAndMenuCommandHasACatalogueRow()
    {
        // The window drops ribbon and menu ids that UiCmds.tsv lacks, and rows under 7 columns.
        var ui = Rows("Dalmerix.Studio.UiCmds.tsv").Where(c => c.Length >= 7).Select(c => c[0]).ToHashSet();
        var placed = UiLayout.RibbonDef.Concat(UiLayout.AllContextTabs)
            .SelectMany(tab => tab.Skip(1)).SelectMany(panel => panel.Skip(1)).SelectMany(UiLayout.ColumnIds)
            .Concat(UiLayout.MenuDef.SelectMany(m => m.Skip(1)).Where(t => t != "-" && !"@#>".Contains(t[0])));
        Assert.Empty(placed.Where(id => !ui.Contains(id)).Distinct());
        Assert.All(Rows("Dalmerix.Studio.CmdCatalog.tsv"), c => Assert.True(c.Length >= 5, string.Join("|", c)));
    }

    [AvaloniaFact]
    public void DialogClosesWithItsResult()
    {
        var owner = new Window();
        owner.Show();
        AvaDialog Open(out Task<object> shown)
        {
            var d = new AvaDialog();
            var ok = new Button { Name = "ok" };
            ok.Click += (_, _) => d.DialogResult = true;
            d.Content = ok;
            // ShowDialog returns a task that completes with the dialog's result once the dialog
            // closes.
            shown = d.ShowDialog<object>(owner);
            return d;
        }
        var dlg = Open(out var t);
        ((Button)dlg.Content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(dlg.DialogResult);
        Assert.False(dlg.IsVisible);
        // Result is read at once, which only works if setting DialogResult has already closed the
        // dialog and completed the task; otherwise the read would block the UI thread.
        Assert.Equal(true, t.Result);
        // Closed without a button: no result, which callers read as Cancel.
        var cancelled = Open(out var t2);
        cancelled.Close();
        Assert.Null(cancelled.DialogResult);
        Assert.Null(t2.Result);
    }
}
