/*
 * Runs the console start end to end. Run parses the arguments, sets the licence platform, runs the
 * commands and returns the exit code with the captured output. Shapes reopens the saved file and
 * lists each entity by type and first point, sorted. The tests cover undo and redo of command
 * steps, the trial and expired-trial licence paths, picks at a select prompt, nested scripts and
 * the assistant's phrases. Each test works in its own temporary directory, which Dispose removes.
 */
using ACadSharp;
using ACadSharp.Entities;
using Xunit;

namespace Dalmerix.Studio.Tests;

// The console start (--core) as a user runs it: options, command lines, save, then the file read back.
public class CoreConsoleTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("core").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static int Run(LorlefenLic.IPlatform lic, out string text, params string[] args)
    {
        // A null licence goes straight into the options.
        var o = CoreConsole.Parse(args, out _);
        o.License = lic;
        var sw = new StringWriter();
        int code = CoreConsole.Run(o, sw, out _);
        text = sw.ToString();
        return code;
    }

    /// <summary>
    /// Sorting makes the comparison independent of entity order; any other type is listed by its
    /// type name.
    /// </summary>
    static List<string> Shapes(string file) => DalmerixCad.Open(file).Entities.Select(e => e switch
    {
        Line l => "LINE " + l.StartPoint.X + "," + l.StartPoint.Y,
        Circle c => "CIRCLE " + c.Center.X + "," + c.Center.Y,
        LwPolyline p => "LWPOLYLINE " + p.Vertices[0].Location.X + "," + p.Vertices[0].Location.Y,
        _ => e.GetType().Name,
    }).OrderBy(s => s).ToList();

    [Fact]
    public void New_drawing_drawn_moved_copied_erased_undone_and_redone_saves_exactly_what_is_left()
    {
        string a = Path.Combine(dir, "a.dwg");
        // Selection by window (W), by a typed point and by the last object (L); each command is one undo step.
        Assert.Equal(0, Run(null, out string text, "/new", a, "/c", "LINE 0,0 100,0 ", "/c", "CIRCLE 50,50 20",
            "/c", "RECTANG 200,0 300,100", "/c", "LINE 0,300 100,300 ", "/c", "MOVE W 190,-10 310,110  0,0 0,200",
            "/c", "COPY 50,70  0,0 500,0 1000,0 ", "/c", "ERASE 100,0 ", "/c", "ERASE L ", "/c", "U", "/c", "U", "/c", "REDO", "/save"));
        Assert.Contains("Đã làm lại: Xóa 1 đối tượng", text);
        // MOVE shifts the rectangle from 200,0 to 200,200, and COPY adds circles at 550 and 1050.
        // ERASE at 100,0 takes the first line and ERASE L the last copy. Two U restore both, then
        // REDO erases the first line again, leaving this list.
        Assert.Equal(new[] { "CIRCLE 1050,50", "CIRCLE 50,50", "CIRCLE 550,50", "LINE 0,300", "LWPOLYLINE 200,200" }, Shapes(a));
    }

    [Fact]
    public void The_trial_saves_an_edit_and_an_expired_trial_refuses_it_with_the_view_mode_message()
    {
        string a = Path.Combine(dir, "a.dwg");
        Run(null, out _, "/new", a, "/c", "CIRCLE 50,50 20", "/save");
        string[] edit = { "/i", a, "/c", "CIRCLE 0,0 10", "/c", "QSAVE" };

        var trial = new LorlefenLicUnix(Path.Combine(dir, "trial"));
        // A fresh trial directory starts the trial, so the edit is saved and both circles are in
        // the file.
        Assert.Equal(0, Run(trial, out string text, edit));
        Assert.Contains("Bản quyền: dùng thử — còn 30 ngày", text);
        Assert.Equal(new[] { "CIRCLE 0,0", "CIRCLE 50,50" }, Shapes(a));

        // a trial begun 31 days ago, last run yesterday
        string over = Path.Combine(dir, "over");
        Directory.CreateDirectory(over);
        var m = new LorlefenLicUnix(null).Machine();
        // Mark builds the licence record for this machine from the two days given.
        File.WriteAllText(Path.Combine(over, ".lorlefen_bq"), LorlefenLic.Mark(DateTime.Today.AddDays(-31), DateTime.Today.AddDays(-1), m));
        // Exit code 1, with the file's shapes unchanged below, shows the save was refused.
        Assert.Equal(1, Run(new LorlefenLicUnix(over), out text, edit));
        Assert.Contains("CHẾ ĐỘ XEM: đọc / đo / xuất PDF được, sửa / lưu bị chặn", text);
        Assert.Contains("LỖI: không lưu " + a + ": Lorlefen đang ở CHẾ ĐỘ XEM (hết thời gian dùng thử, chưa kích hoạt)", text);
        Assert.Equal(new[] { "CIRCLE 0,0", "CIRCLE 50,50" }, Shapes(a));
        // The run leaves no licence platform set once it ends.
        Assert.Null(LorlefenLic.Platform);
    }

    [Fact]
    public void U_at_a_select_prompt_takes_back_the_last_pick_and_DWGNAME_is_the_drawing_file()
    {
        string a = Path.Combine(dir, "a.dwg");
        Assert.Equal(0, Run(null, out string text, "/new", a, "/c", "LINE 0,0 100,0 ", "/c", "LINE 0,50 100,50 ",
            "/c", "ERASE L ALL U ", "/c", "(princ (getvar \"DWGNAME\"))", "/save"));
        // ERASE picks the last line, then ALL, then U takes back the ALL pick, so only the line at
        // y 50 is erased.
        Assert.Equal(new[] { "LINE 0,0" }, Shapes(a));
        // The drawing's name is printed in quotes.
        Assert.Contains("\"a.dwg\"", text);
    }

    [Fact]
    public void Nine_sub_scripts_called_one_after_another_all_run()
    {
        string a = Path.Combine(dir, "a.dwg"), main = Path.Combine(dir, "main.scr");
        var calls = new List<string>();
        for (int i = 1; i <= 9; i++)
        {
            string sub = Path.Combine(dir, "s" + i + ".scr");
            // Each sub-script draws one line and ends with a blank line that closes LINE.
            File.WriteAllText(sub, "LINE 0," + i + " 100," + i + "\n\n");
            calls.Add("SCRIPT " + sub);
        }
        File.WriteAllLines(main, calls);
        // Nine lines in the saved file show every nested SCRIPT call ran.
        Assert.Equal(0, Run(null, out _, "/new", a, "/s", main, "/save"));
        Assert.Equal(9, DalmerixCad.Open(a).Entities.OfType<Line>().Count());
    }

    [Fact]
    public void The_assistant_runs_fillet_for_its_phrase_and_keeps_the_selected_lines()
    {
        string a = Path.Combine(dir, "a.dwg");
        Run(null, out string text, "/new", a, "/c", "LINE 0,0 100,0 ", "/c", "LINE 100,0 100,100 ", "/c", "SELECT ALL ",
            "/c", "\"?bỏ góc\"", "/save");
        // The quoted line starting with a question mark goes to the assistant, whose chosen
        // command must appear in the output while both lines stay in the file.
        Assert.Contains("FILLET", text);
        Assert.Equal(new[] { "LINE 0,0", "LINE 100,0" }, Shapes(a));
    }
}
