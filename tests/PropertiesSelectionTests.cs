/*
 * The two window tests open a headless MainWindow, draw a circle with typed commands, select it
 * and let the dispatcher update the panels. They then either type into the properties palette or
 * erase the circle and check the quick card. The last test uses EditPickTests' editor and
 * controller to erase with a crossing polygon picked by clicks.
 */
using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// Drawing and editing in the window as a user does it: commands typed, objects picked, panels changed.
public class PropertiesSelectionTests
{
    static MainWindow Open()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        return w;
    }

    [AvaloniaFact]
    public void A_value_typed_into_the_properties_palette_changes_the_selected_object()
    {
        var w = Open();
        foreach (var t in new[] { "CIRCLE", "0,0", "30" }) w.Send(t);
        var c = Assert.Single(w.Doc.Entities.OfType<Circle>());
        w.Ed.Selection.Add(c);
        w.Ctl.SelectionEdited();
        // RunJobs processes the queued UI work, so the palette rows exist before the visual tree
        // is searched.
        Dispatcher.UIThread.RunJobs();
        // The row is found by its "Bán kính" label, and the test then expects the circle's Radius
        // to follow the value typed into it.
        var row = w.GetVisualDescendants().OfType<DockPanel>().Single(d => d.Children.OfType<TextBlock>().Any(t => t.Text == "Bán kính"));
        var box = row.Children.OfType<TextBox>().Single();
        box.Text = "45";
        box.Focus();
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The radius is compared to six decimal places.
        Assert.Equal(45, c.Radius, 6);
        w.Close();
    }

    [AvaloniaFact]
    public void The_quick_properties_card_leaves_with_the_objects_it_shows()
    {
        var w = Open();
        foreach (var t in new[] { "CIRCLE", "0,0", "30" }) w.Send(t);
        w.Ed.Selection.Add(w.Doc.Entities.OfType<Circle>().Single());
        w.Ctl.SelectionEdited();
        Dispatcher.UIThread.RunJobs();
        // The card is found as the border whose stack panel holds the "Tất cả thuộc tính…" text.
        var card = w.GetVisualDescendants().OfType<Border>().First(b => b.Child is StackPanel s && s.Children.OfType<TextBlock>().Any(t => t.Text == "Tất cả thuộc tính…"));
        Assert.True(card.IsVisible);
        w.Send("ERASE");
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(w.Doc.Entities.OfType<Circle>());
        Assert.False(card.IsVisible);
        w.Close();
    }

    [Fact]
    public void A_crossing_polygon_takes_the_lines_that_cross_it()
    {
        var (doc, ed, ctl) = EditPickTests.Open();
        // The three lines sit at y 0, 20 and 40. The polygon (50,-5), (60,-5), (60,25) spans y
        // from -5 to 25, so only the lines at 0 and 20 cross it.
        foreach (double y in new[] { 0.0, 20, 40 }) ed.AddLine(0, y, 100, y);
        ctl.Submit("ERASE");
        ctl.Submit("CP");
        foreach (var (x, y) in new[] { (50.0, -5.0), (60.0, -5.0), (60.0, 25.0) }) EditPickTests.Click(ctl, x, y);
        // Two empty answers follow the polygon points before the erase takes effect.
        ctl.Submit("");
        ctl.Submit("");
        Assert.Equal(40, Assert.Single(doc.Entities.OfType<Line>()).StartPoint.Y);
    }
}
