/*
 * Exercises the main window headlessly through typed commands and simulated keys, plus a few
 * checks on stored views and room label text. Open and Frame are shared helpers. Tests that change
 * process-wide state, such as the licence platform or the stored language, put it back in finally
 * blocks so later tests start from the default.
 */
using ACadSharp;
using ACadSharp.Entities;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class WindowFixTests
{
    /// <summary>
    /// NoClosePrompt is set so that closing at the end of a test does not ask; startup runs with no
    /// command-line arguments.
    /// </summary>
    internal static MainWindow Open()
    {
        var w = new MainWindow { NoClosePrompt = true };
        w.Show();
        w.Startup(Array.Empty<string>());
        return w;
    }

    /// <summary>
    /// Runs queued jobs, forces a render tick, then runs the jobs that tick queued, so layout and
    /// rendering can settle.
    /// </summary>
    internal static void Frame()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    [Fact]
    public void A_saved_new_drawing_opens_to_its_extents_not_to_a_stored_view()
    {
        var doc = new CadDocument();
        doc.Entities.Add(new Circle { Center = new CSMath.XYZ(5, 5, 0), Radius = 2 });
        string path = Path.Combine(Directory.CreateTempSubdirectory("openview").FullName, "c.dwg");
        DalmerixCad.Save(doc, path);
        // A drawing saved from a fresh document has no stored view, so opening it falls back to
        // extents.
        Assert.Null(OpenView.Saved(DalmerixCad.Open(path)));
    }

    [AvaloniaFact]
    public void Space_inside_an_open_lisp_expression_types_a_space()
    {
        var w = Open();
        // Typed key by key: a Space the window takes submits the line, any other one is typed.
        foreach (char ch in "(command \"CIRCLE\" \"40,40\" \"9\")")
            if (ch != ' ' || !w.StudioKey(Key.Space)) w.CmdBox.Text += ch;
        w.StudioKey(Key.Enter);
        Assert.Single(w.Doc.Entities.OfType<Circle>());
        // A "?" sentence for the assistant takes its spaces too.
        w.CmdBox.Text = "?CIRCLE";
        // A line starting with "?" keeps its spaces: StudioKey returns false and leaves the key to
        // the text box.
        Assert.False(w.StudioKey(Key.Space));
        // Outside an expression Space still ends the typed command.
        w.CmdBox.Text = "LINE";
        // Here the window consumes Space and starts LINE, so the controller is no longer idle.
        Assert.True(w.StudioKey(Key.Space));
        Assert.False(w.Ctl.IsIdle);
        w.Close();
    }

    [AvaloniaFact]
    public void Keys_typed_into_the_ai_chat_box_stay_there()
    {
        var w = Open();
        w.OpenAssistChat();
        Frame();
        var chat = w.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "chatinput");
        chat.Focus();
        // Each letter is pressed, typed as text and released, as a real keyboard would send it.
        foreach (var (key, text) in new[] { (PhysicalKey.H, "h"), (PhysicalKey.O, "o"), (PhysicalKey.I, "i") })
        {
            w.KeyPressQwerty(key, RawInputModifiers.None);
            w.KeyTextInput(text);
            w.KeyReleaseQwerty(key, RawInputModifiers.None);
        }
        Assert.Equal("hoi", chat.Text);
        // None of the keys leaked into the command line.
        Assert.True(string.IsNullOrEmpty(w.CmdBox.Text));
        w.Close();
    }

    [AvaloniaFact]
    public void Ctrl_Z_in_the_command_line_undoes_the_last_command_and_Ctrl_Shift_Z_redoes_it()
    {
        var w = Open();
        foreach (var t in new[] { "CIRCLE", "40,40", "9" }) w.Send(t);
        w.CmdBox.Focus();
        // With focus in the command box, Ctrl+Z still undoes the circle instead of editing the
        // box's text.
        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Empty(w.Doc.Entities.OfType<Circle>());
        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Single(w.Doc.Entities.OfType<Circle>());
        w.Close();
    }

    static void Box(MainWindow w)
    {
        // A 100 × 50 footprint, 30 high.
        foreach (var t in new[] { "BOX", "0,0", "100,50", "30" }) w.Send(t);
        Assert.Single(w.Doc.Entities.OfType<Solid3D>());
    }

    [AvaloniaFact]
    public void A_typed_BOMON_shows_its_discipline_on_the_status_button()
    {
        var w = Open();
        w.Send("BOMON");
        w.Send("KC");
        Frame();
        // Finds the visible status button by the start of its text.
        Assert.Contains(w.GetVisualDescendants().OfType<Button>(), b => b.IsVisible && b.Content is string s && s.StartsWith("Bộ môn: Kết cấu"));
        w.Close();
    }

    [AvaloniaFact]
    public void The_inline_3d_view_lies_over_the_plan()
    {
        var w = Open();
        Box(w);
        w.Send("SWISO");
        // The inline pane is the View3DPane that is not the docked Pane3D.
        var pane = w.GetVisualDescendants().OfType<View3DPane>().Single(p => p != w.Pane3D);
        Assert.True(pane.IsVisible);
        var host = (Panel)w.View.Parent!;
        // A later child of the shared panel draws on top, so the pane must come after the plan
        // view.
        Assert.True(host.Children.IndexOf(pane) > host.Children.IndexOf(w.View));
        w.Close();
    }

    [AvaloniaFact]
    public void The_live_3d_pane_fits_the_model_once_it_has_a_size()
    {
        var w = Open();
        Box(w);
        w.Send("LIVE3D");
        // A first render comes before the pane is laid out.
        Assert.Equal(0, w.Pane3D.Bounds.Width);
        // Renders once into an 8 × 8 bitmap while the pane still has zero width.
        using (var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(8, 8)))
        using (var ctx = bmp.CreateDrawingContext()) w.Pane3D.Render(ctx);
        // After two frames of jobs and render ticks the pane must have a width.
        Frame();
        Frame();
        var cam = w.Pane3D.Cam;
        Assert.True(w.Pane3D.Bounds.Width > 0);
        // The box's half diagonal is about 58: fitted, it spans most of the pane.
        Assert.InRange(cam.K * 2.2 * 58.3, 0.8 * Math.Min(cam.W, cam.H), 1.2 * Math.Min(cam.W, cam.H));
        w.Close();
    }

    [AvaloniaFact]
    public void A_3d_solid_is_drawn_in_plan_and_a_window_selects_it()
    {
        var w = Open();
        int prims = w.View.Scene.Items.Count;
        Box(w);
        // The solid adds at least four scene items to the plan.
        Assert.True(w.View.Scene.Items.Count >= prims + 4);
        // The window −10,−10 to 110,60 encloses the 100 × 50 footprint; the empty entry ends the
        // selection.
        foreach (var t in new[] { "ERASE", "W", "-10,-10", "110,60", "" }) w.Send(t);
        Assert.Empty(w.Doc.Entities.OfType<Solid3D>());
        w.Close();
    }

    [Fact]
    public void A_room_label_shows_its_square_metre_sign()
    {
        var label = new MText { Value = KtRooms.Text("P01", "KHACH", "", "", 45.24, 2, "111") };
        Assert.Contains("(S=45.24M²)", CadScene.MTextPlain(label));
        // The MText escape \U+00B2 becomes the ² character.
        Assert.Equal("m²", CadScene.MTextPlain(new MText { Value = @"m{\U+00B2}" }));
    }

    [AvaloniaFact]
    public void View_mode_refuses_lisp_ltscale_and_a_save_after_a_refused_step()
    {
        string root = Directory.CreateTempSubdirectory("viewmode").FullName, path = Path.Combine(root, "v.dwg");
        var w = Open();
        w.Send("LINE"); w.Send("0,0"); w.Send("10,0"); w.Send("");
        Assert.True(w.SaveTo(path));
        // A fixed past time on the file shows whether any later save writes to it.
        var saved = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, saved);
        // The trial is over: the one mark was edited by hand.
        File.WriteAllText(Path.Combine(root, ".lorlefen_bq"), "zz");
        // Points the licence at the temp folder, turns enforcement on and resets, so the edited
        // mark is read afresh.
        LorlefenLic.Platform = new LorlefenLicUnix(root);
        LorlefenLic.Enforce = true;
        LorlefenLic.Reset();
        try
        {
            Assert.True(LorlefenLic.ViewOnly);
            w.Send("(setvar \"LTSCALE\" 7)");
            // The lisp setvar is refused, so LTSCALE stays at 1.
            Assert.Equal(1, w.Doc.Header.LineTypeScale);
            foreach (var t in new[] { "LINE", "0,0", "5,5", "" }) w.Send(t);
            w.Send("QSAVE");
            // QSAVE did not write: the file keeps its fixed time.
            Assert.Equal(saved, File.GetLastWriteTimeUtc(path));
            // The refused LINE added nothing, so only the first line remains.
            Assert.Single(w.Doc.Entities);
        }
        finally
        {
            // Restores the default licence state and resets again so later tests do not start in
            // view mode.
            LorlefenLic.Platform = null;
            LorlefenLic.Enforce = false;
            LorlefenLic.Reset();
            w.Close();
        }
    }

    [AvaloniaFact]
    public void The_language_menu_keeps_the_choice_for_the_next_start()
    {
        var w = Open();
        try
        {
            w.Send("LANG_EN");
            // The choice is written to UiMem; the finally sets it back to Vietnamese.
            Assert.Equal("en", TorvoLia.UiMem.Get("ava_lang"));
        }
        finally { TorvoLia.UiMem.Set("ava_lang", "vi"); w.Close(); }
    }
}
