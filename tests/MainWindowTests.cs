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
        Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Assert.True(w.View.Frames > 0);
        Assert.NotNull(w.RibbonBarForTest);
        Assert.NotNull(w.StatusBarForTest);
        Assert.Same(w.Ed.Cs.Scene, w.View.Scene);
        int prims = w.View.Scene.Items.Count;
        foreach (var t in new[] { "LINE", "0,0", "100,0", "" }) w.Send(t);
        Assert.Single(w.Doc.Entities);
        Assert.True(w.View.Scene.Items.Count > prims);
        w.Close();
    }

    [AvaloniaFact]
    public void OptionsCommandOpensTheOptionsDialog()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        OptionsDialog shown = null;
        w.OptionsProbe = d => { shown = d; return false; };
        w.StartCmd("OPTIONS");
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
}
