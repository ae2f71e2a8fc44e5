/*
 * Drives the main window and the INSERT dialog headlessly, as a user would, and checks what ends
 * up drawn or shown. Most tests type into the command box, press keys through StudioKey, and let
 * WindowFixTests.Frame render. Redraws are proven by comparing the view's Frames or SyncRenders
 * counters before and after an action. Each test closes the window it opened.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Dalmerix.Studio.Tests;

/// The window's prompts and dialogs as a user meets them: the tip beside the cursor, the INSERT dialog, the ribbon's layer box.
public class WindowPromptTests
{
    [AvaloniaFact]
    public void A_prompt_answered_in_the_command_line_redraws_the_tip_beside_the_cursor()
    {
        var w = WindowFixTests.Open();
        w.CmdBox.Text = "LINE";
        w.StudioKey(Key.Enter);
        w.Ctl.OnMove(300, 300);
        w.View.InvalidateVisual();
        WindowFixTests.Frame();
        // The counter is read only after the tip has been drawn once at the cursor, so any later
        // growth comes from answering the prompt.
        int frames = w.View.Frames;
        w.CmdBox.Text = "0,0";
        w.StudioKey(Key.Enter);
        WindowFixTests.Frame();
        // The prompt text is compared as LINE shows it once a first point has been given.
        Assert.StartsWith("ĐƯỜNG: điểm tiếp theo", w.Ctl.Prompt);
        Assert.True(w.View.Frames > frames);
        w.Close();
    }

    [AvaloniaFact]
    public void What_is_typed_in_the_command_box_is_drawn_in_the_tip_and_as_TEXT_s_live_text()
    {
        var w = WindowFixTests.Open();
        w.Ctl.OnMove(300, 300);
        // Each pair holds the text to type and the commands entered before it. The first pair runs
        // with no command active, so the text goes to the tip (DynText). The second starts TEXT
        // with a point and two more answers, so the text is TEXT's live text (LiveText).
        foreach (var (typed, start) in new[] { ("LIN", new string[0]), ("Hello world", new[] { "TEXT", "0,0", "10", "0" }) })
        {
            foreach (var t in start) { w.CmdBox.Text = t; w.StudioKey(Key.Enter); }
            WindowFixTests.Frame();
            int frames = w.View.Frames;
            w.CmdBox.Text = typed;
            WindowFixTests.Frame();
            Assert.Equal(typed, start.Length == 0 ? w.Ctl.DynText : w.Ctl.LiveText);
            Assert.True(w.View.Frames > frames);
            // Escape drops the tip text, while Enter commits the TEXT string. Either way the shown
            // text must go back to empty.
            w.StudioKey(start.Length == 0 ? Key.Escape : Key.Enter);
            Assert.Equal("", start.Length == 0 ? w.Ctl.DynText : w.Ctl.LiveText);
        }
        // Only the TEXT pass adds an entity, so exactly one text holds the typed string.
        Assert.Equal("Hello world", w.Ctl.Ed.Doc.Entities.OfType<TextEntity>().Single().Value);
        w.Close();
    }

    [AvaloniaFact]
    public void The_insert_dialog_at_its_opening_size_shows_its_placement_box_and_its_scale_and_angle()
    {
        var doc = new CadDocument();
        var b = new BlockRecord("B1");
        b.Entities.Add(new Circle { Radius = 10 });
        doc.BlockRecords.Add(b);
        var dlg = new InsertDialog(doc, new List<BlockRecord> { b }, null);
        dlg.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.True(dlg.TestHasPreview);
        // The controls counted are the check box and the two text boxes showing their default "1"
        // or "0". Three are expected.
        var boxes = dlg.GetVisualDescendants().OfType<Control>().Where(c => c is CheckBox || c is TextBox t && (t.Text == "1" || t.Text == "0")).ToList();
        Assert.Equal(3, boxes.Count);
        foreach (var c in boxes)
            Assert.True(c.TranslatePoint(new Avalonia.Point(0, c.Bounds.Height), dlg)!.Value.Y <= dlg.ClientSize.Height, c.GetType().Name);
        dlg.Close();
    }

    [AvaloniaFact]
    public void In_the_light_theme_the_ribbon_layer_box_writes_layer_names_dark()
    {
        // ThemeAva.Light is static and shared by every test, so it is saved here and restored in
        // the finally block.
        bool light = ThemeAva.Light;
        ThemeAva.Light = true;
        try
        {
            var w = WindowFixTests.Open();
            var box = w.GetVisualDescendants().OfType<ComboBox>().First(c => c.SelectedItem is Control { Tag: Layer });
            var name = ((Panel)box.SelectedItem!).Children.OfType<TextBlock>().Single();
            var c = ((ISolidColorBrush)name.Foreground!).Color;
            // The sum of the largest and smallest channel stays under 255 only when the lightness
            // is below half. Black gives 0+0=0 and passes, while a mid grey of 128 gives 256 and
            // fails.
            Assert.True(Math.Max(c.R, Math.Max(c.G, c.B)) + Math.Min(c.R, Math.Min(c.G, c.B)) < 255, c.ToString());
            w.Close();
        }
        finally { ThemeAva.Light = light; }
    }

    [AvaloniaFact]
    public void After_erasing_a_picked_object_the_ribbon_layer_box_shows_the_current_layer()
    {
        var w = WindowFixTests.Open();
        WindowFixTests.Frame();
        var kt = new Layer("KT");
        w.Doc.Layers.Add(kt);
        w.Ed.AddLine(0, 0, 200, 0).Layer = kt;
        // Renders a frame first, so the ribbon has caught up with the selection, then reads the
        // layer carried in the Tag of the layer box's selected item.
        string Shown()
        {
            WindowFixTests.Frame();
            var box = w.GetVisualDescendants().OfType<ComboBox>().First(c => c.SelectedItem is Control { Tag: Layer });
            return ((Layer)((Control)box.SelectedItem!).Tag!).Name;
        }
        // Clicking at the screen position of world point (100,0), the line's midpoint, picks the
        // line.
        w.Ctl.OnClick(w.Ctl.View.Sx(100), w.Ctl.View.Sy(0));
        Assert.Equal("KT", Shown());
        w.CmdBox.Text = "ERASE";
        w.StudioKey(Key.Enter);
        Assert.Empty(w.Doc.Entities);
        // With nothing selected, the box falls back to the current layer "0".
        Assert.Equal("0", Shown());
        w.Close();
    }

    [AvaloniaFact]
    public void A_segment_placed_while_LINE_still_runs_is_drawn_at_once()
    {
        var w = WindowFixTests.Open();
        foreach (var t in new[] { "LINE", "0,0" }) { w.CmdBox.Text = t; w.StudioKey(Key.Enter); }
        WindowFixTests.Frame();
        int renders = w.View.SyncRenders;
        w.CmdBox.Text = "200,0";
        w.StudioKey(Key.Enter);
        WindowFixTests.Frame();
        Assert.Single(w.Doc.Entities.OfType<Line>());
        Assert.StartsWith("ĐƯỜNG: điểm tiếp theo", w.Ctl.Prompt);
        // SyncRenders must grow while LINE is still asking for its next point, not only once the
        // command ends.
        Assert.True(w.View.SyncRenders > renders);
        w.Close();
    }
}
