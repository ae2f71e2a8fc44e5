using System.Text;

namespace Dalmerix.Studio;

/// <summary>
/// --vgtest &lt;thư mục&gt;: kiểm bốn lệnh SETSA, SHEAREDIT, FLATLINKED2, BLOCKREFWODA có trong bộ lệnh và
/// chạy được tới lời nhắc đầu trên bản vẽ mới. Mã thoát 0 khi cả bốn ĐẠT.
/// </summary>
static class VgTest
{
    public static int Run(string dir, StringBuilder log)
    {
        int bad = 0;
        var doc = DalmerixCad.NewDocument();
        var ctl = new EditController();
        ctl.Attach(new CadEditor(doc, CadScene.From(doc, "vgtest")), new ViewXf { W = 1600, H = 1000 });
        foreach (var c in new[] { "SETSA", "SHEAREDIT", "FLATLINKED2", "BLOCKREFWODA" })
        {
            bool has = ScriptCmds.All.ContainsKey(c);
            string msg = "";
            if (has)
                try { ctl.Submit(c); msg = ctl.Prompt; ctl.Cancel(); }
                catch (Exception ex) { has = false; msg = ex.Message; }
            log.AppendLine((has ? "  ĐẠT  " : "  SAI   ") + c + (has ? ": " + msg : ": không có trong bộ lệnh " + msg));
            if (!has) bad++;
        }
        return bad == 0 ? 0 : 1;
    }
}
