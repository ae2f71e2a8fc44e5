/*
 * Opens the main window on the headless Avalonia platform and drives it as a user would, by typing
 * commands, pressing Enter or starting menu commands. It then checks the view, the dialogs, the
 * tour and the panels that result. NoClosePrompt lets each test close the window without a prompt.
 */
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Dalmerix.Studio;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void WindowOpensAndATypedLineDrawsIntoItsView()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        // The first frame fits the drawing to the view, which may not invalidate it during the render pass.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Forcing a render tick makes at least one frame draw, which Frames then counts.
        Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Assert.True(w.View.Frames > 0);
        Assert.NotNull(w.RibbonBarForTest);
        Assert.NotNull(w.StatusBarForTest);
        Assert.Same(w.Ed.Cs.Scene, w.View.Scene);
        // The count is taken before typing, so the new line must add scene items of its own.
        int prims = w.View.Scene.Items.Count;
        // The empty answer ends LINE after one segment, which gives a single entity.
        foreach (var t in new[] { "LINE", "0,0", "100,0", "" }) w.Send(t);
        Assert.Single(w.Doc.Entities);
        Assert.True(w.View.Scene.Items.Count > prims);
        w.Close();
    }

    [AvaloniaFact]
    public void TypedOptionsCommandOpensTheOptionsDialog()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        OptionsDialog shown = null;
        w.OptionsProbe = d => { shown = d; return false; };
        // typed in full and Enter, as a user does: the suggestion list must not swap it for a longer command
        w.CmdBox.Text = "OPTIONS";
        // Enter is sent through the window's key handler, as a key press would be, rather than
        // through Send.
        w.StudioKey(Avalonia.Input.Key.Enter);
        Assert.NotNull(shown);
        // Typed, OP reaches the window as DSETTINGS5.
        shown = null;
        w.Send("OP");
        Assert.NotNull(shown);
        w.Close();
    }

    [AvaloniaFact]
    public void The_structure_quick_guide_from_the_help_menu_starts_its_tour()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        w.StartCmd("HDNHANH_KC");
        Assert.True(w.TourActive);
        Assert.Equal("kc", w.TourKind);
        w.Close();
    }

    [AvaloniaFact]
    public void BlocksPanelListsTheDrawingsBlocksAndTypedWindowCommandsReachTheWindow()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        w.Doc.BlockRecords.Add(new ACadSharp.Tables.BlockRecord("DOOR_900"));
        w.StartCmd("BLOCKSPALETTE");
        var list = w.GetVisualDescendants().OfType<Avalonia.Controls.ListBox>().Single(l => l.Name == "bp_list");
        Assert.Contains("DOOR_900", list.ItemsSource!.Cast<string>());
        // Typed SPELL maps to a "UI:" name, which is the form that reaches the window.
        Assert.Equal("UI:SPELL", EditController.Alias("SPELL"));
        w.Close();
    }
}
