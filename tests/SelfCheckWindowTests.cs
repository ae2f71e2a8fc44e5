/*
 * Drives the real main window headlessly: each test opens it, runs startup, acts through the
 * window's own methods or typed commands, and reads the result from the visual tree or from inside
 * a dialog. The first test flips the shared light-theme flag and restores it afterwards. The
 * second sets the global dialog hook so that code runs inside the beam manager, and clears the
 * hook once the command returns.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dalmerix.Studio;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The window's in-window self-checks (--avatest), their faults held through the window itself.
public class SelfCheckWindowTests
{
    [AvaloniaFact]
    public void The_light_theme_darkens_a_tab_label_coloured_after_the_window_is_up_and_takes_its_own_accent()
    {
        // ThemeAva.Light is shared static state, so its old value is kept here and put back in the
        // finally.
        bool light = ThemeAva.Light;
        ThemeAva.Light = true;
        ThemeAva.Install();
        try
        {
            var w = new MainWindow { NoClosePrompt = true };
            w.Show();
            w.Startup(Array.Empty<string>());
            // Flushes pending dispatcher work so startup has finished before the tab is chosen.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            // The tab is chosen after startup, so its label is coloured while the window is
            // already up.
            w.SelectRibbonTab(1);
            string tab = Lang.T(UiLayout.RibbonDef[1][0][0]);
            var label = w.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == tab && t.FontWeight == FontWeight.SemiBold);
            var c = ((ISolidColorBrush)label.Foreground!).Color;
            // Max plus min channel is twice the HSL lightness, so the sum must stay under 255. Mid
            // grey 127,127,127 gives 254 and passes; white gives 510 and fails.
            Assert.True(Math.Max(c.R, Math.Max(c.G, c.B)) + Math.Min(c.R, Math.Min(c.G, c.B)) < 255, c.ToString());
            var mark = w.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "D");
            Assert.Equal(Tok.AccentLightTheme, ((ISolidColorBrush)mark.Foreground!).Color);
            w.Close();
        }
        finally { ThemeAva.Light = light; }
    }

    [AvaloniaFact]
    public void A_new_beam_in_the_beam_manager_shows_its_spans_as_numbers_to_edit_on_the_preview()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        List<string> hots = null;
        // Runs inside each dialog the window shows. The beam manager adds a beam, selects view 0,
        // refreshes, has its hot items copied and then discards. Any other dialog is closed.
        AvaUi.DialogShown = d =>
        {
            if (d is MainForm mf)
            {
                mf.TestAddItem();
                mf.TestSelectView(0);
                mf.TestRefresh();
                // A render tick and a job flush let the preview build its editable items before
                // they are read.
                Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                hots = mf.TestHots;
                mf.TestAct("discard");
            }
            else d.Close();
            return Task.CompletedTask;
        };
        // The hook is global, so it is cleared even if Send throws.
        try { w.Send("QLD"); }
        finally { AvaUi.DialogShown = null; }
        // Span 0 of the new beam shows its 4200 length as an editable number.
        Assert.Contains("spans#0=4200", hots);
        w.Close();
    }
}
