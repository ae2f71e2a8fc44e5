/*
 * Runs a UI layout check across several window widths and UI scale sizes, then a text contrast
 * check. The window's size, scale and workspace are saved first and restored in the finally block.
 * In between, each configuration resizes the window and walks every ribbon tab. Overflow and
 * clipped-text findings go into the shared probs list, and one summary line per configuration goes
 * into rows. After restoring, both lists are written to a report and passed to Ok, which is given
 * one pass/fail verdict for layout and one for contrast.
 */
using System;
using System.Text;
using sys=System;
using sio=System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using SK=SkiaSharp;

namespace Dalmerix.Studio;

// --test layoutmatrix: bố cục ribbon × thanh trạng thái qua cỡ màn hình và cỡ
// chữ. Với từng cặp (bề rộng DIP, % cỡ giao diện), duyệt mọi thẻ ribbon, chờ
// RibbonFits rồi kiểm:
//  - mỗi thẻ phải vừa dải (không có nhóm tràn khỏi ribbon);
//  - không có chữ bị cắt trên ribbon và trên thanh trạng thái;
//  - phần khung cửa sổ được ChromeProbe kiểm thêm.
// Sau đó kiểm tương phản chữ của cửa sổ chính và Trang bắt đầu.
internal static class AvaTestLayoutMatrix {
    /// <summary>
    /// Formats with no decimals in the invariant culture, so 1091.6 becomes "1092" whatever the
    /// system locale is.
    /// </summary>
    private static string F(double v) => v.ToString("0", CI);

    internal static async Task Run(MainWindow w, string dir, StringBuilder log, Action<bool, string> Ok) {
        double w0 = w.Width, h0 = w.Height; int scale0 = w.UiScalePct;
        string ws0 = w.WorkspaceName; bool adv0 = w.WorkspaceAdvanced;

        // W is set directly as the window width in DIPs, and S is the UI scale percent. The names
        // give the physical screen each width stands for; for example, 1366 px at 125 % gives
        // 1366/1.25 ≈ 1092 DIP, and 1920 px at 150 % gives 1280 DIP.
        var configs = new[] {
            (W: 1092, S: 100, Name: "1366px@125%"),
            (W: 1280, S: 100, Name: "1920px@150%"),
            (W: 1366, S: 100, Name: "1366px"),
            (W: 1536, S: 100, Name: "1920px@125%"),
            (W: 1920, S: 100, Name: "1920px / 4K@200%"),
            (W: 1366, S: 125, Name: "1366px + Lorlefen 125%"),
            (W: 1920, S: 125, Name: "1920px + Lorlefen 125%"),
        };
        var probs = new List<string>();
        var rows = new List<string>();
        // An exception stops the remaining configurations and is recorded as a problem, so the
        // layout verdict fails while the finally block still restores the window.
        try {
            if (w.StartPageShown) w.HideStartPage();
            w.SetWorkspace("Tất cả", true);
            w.SetMenuBar(false);
            if (w.Tabs.Count == 0 || w.Doc==null) w.NewDrawing();
            foreach (var c in configs) {
                // The scale is changed only when it differs, and the 300 ms wait lets it take
                // effect before the resize.
                if (w.UiScalePct != c.S) { w.SetUiScale(c.S); await Task.Delay(300); }
                w.Width = c.W; w.Height = 900;
                await Task.Delay(350);
                w.UpdateLayout();
                int nTabs=UiLayout.RibbonDef.Length;
                int collapsedTotal=0, iconTotal=0;
                var tabsShown=new List<int>();
                for (int t=0;t<nTabs;t++) {
                    w.SelectRibbonTab(t);
                    await Task.Delay(40);
                    // After the 40 ms settle, RibbonFits is polled up to 20 × 50 ms (about 1 s).
                    // If it is still false after that, the tab is reported as overflowing.
                    for (int i=0;i<20 && !w.RibbonFits;i++) await Task.Delay(50);
                    var st=w.RibbonGroupStates;
                    // States 2 and 1 are summed over all tabs as the collapsed and icon-only group
                    // counts shown in the row.
                    collapsedTotal+=st.Count(x=>x==2);
                    iconTotal+=st.Count(x=>x==1);
                    string tabName=UiLayout.RibbonDef[t][0][0];
                    if (!w.RibbonFits) probs.Add($"{c.Name} | thẻ {tabName}: nhóm tràn khỏi ribbon");
                    var bad=new List<string>();
                    // Clipped collects at most 20 findings, and only the first three are quoted in
                    // the problem text.
                    if (UiAudit.Clipped(w.RibbonBarForTest,bad,20)>0)
                        probs.Add($"{c.Name} | thẻ {tabName}: chữ bị cắt {string.Join("; ",bad.Take(3))}");
                    tabsShown.Add(w.RibbonTabsShown);
                    // A screenshot is taken only on the first tab, for example
                    // ava_mt_1092_100.png. Capture or save failures are swallowed so they cannot
                    // fail the check.
                    if (t==0) { try { using var bmp=w.CaptureForReport();
                        if (bmp!=null) bmp.Save(sio.Path.Combine(dir,"ava_mt_"+c.W+"_"+c.S+".png")); } catch {} }
                }
                w.SelectRibbonTab(0);
                await Task.Delay(100);
                w.UpdateLayout();
                // ChromeProbe may add its own entries to probs, and its returned text ends the
                // summary row.
                string panel=w.ChromeProbe(probs,c.Name);
                var sbad=new List<string>();
                if (UiAudit.Clipped(w.StatusBarForTest,sbad,20)>0)
                    probs.Add($"{c.Name} | thanh trạng thái: chữ bị cắt {string.Join("; ",sbad.Take(3))}");
                rows.Add($"{c.Name} ({c.W} DIP, cỡ {c.S} %): thẻ hiện {tabsShown.Min()}–{tabsShown.Max()} / {nTabs}, "
                    +$"nhóm chỉ biểu tượng {iconTotal}, nhóm gộp {collapsedTotal}; {panel}");
            }
        } catch (Exception ex) { probs.Add("LỖI " + ex.Message); }
        finally {
            if (w.UiScalePct != scale0) w.SetUiScale(scale0);
            w.Width = w0; w.Height = h0;
            w.SetWorkspace(ws0, adv0);
            w.SelectRibbonTab(0);
            await Task.Delay(300);
        }
        foreach (var r in rows) log.AppendLine("     " + r);
        // The report holds the summary rows, a blank line, then the problems, written as UTF-8
        // without a BOM. A write failure is ignored.
        try { sio.File.WriteAllLines(sio.Path.Combine(dir,"bocuc_comanhinh.txt"), rows.Concat(new[]{""}).Concat(probs), new UTF8Encoding(false)); } catch {}
        Ok(probs.Count == 0, $"bố cục theo cỡ màn hình: {configs.Length} cỡ × {UiLayout.RibbonDef.Length} thẻ — "+(probs.Count>0?$"{probs.Count} chỗ: "+string.Join(" ‖ ",probs.Take(8)):"không chỗ tràn / đè / cắt chữ")+" (bocuc_comanhinh.txt)");
        // Tương phản chữ trong giao diện hiện hành: ngưỡng WCAG 3,0.
        var lines=new List<string>();
        w.UpdateLayout();
        // Each Contrast call adds at most 40 findings below the 3.0 ratio to the shared lines
        // list.
        int nMain=UiAudit.Contrast(w,3.0,lines,40);
        int nStart=0;
        // The start page is shown only for this measurement and hidden again even on failure. If
        // StartPageForTest is null, nStart stays 0.
        try { w.ShowStartPage(); await Task.Delay(400); w.UpdateLayout();
            var sp=w.StartPageForTest; if (sp!=null) nStart=UiAudit.Contrast(sp,3.0,lines,40);
        } finally { w.HideStartPage(); }
        try { sio.File.WriteAllLines(sio.Path.Combine(dir,"tuongphan_ava.txt"),lines,new UTF8Encoding(false)); } catch {}
        Ok(nMain+nStart==0,"tương phản chữ (WCAG ≥ 3,0, giao diện "+(ThemeAva.Light?"sáng":"tối")+"): cửa sổ chính "+nMain+" chỗ, Trang bắt đầu "+nStart+" chỗ"+(lines.Count>0?" — "+string.Join(" ‖ ",lines.Take(8))+" (tuongphan_ava.txt)":""));
    }

    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
}
