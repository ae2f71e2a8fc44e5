using System;
using System.Text;
using sio=System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using Avalonia;
using Avalonia.Controls;

namespace Dalmerix.Studio;

// Bài kiểm hoãn vẽ lại hình liên kết: mặt cắt/mặt đứng liên kết vẽ lại khi nguồn
// của nó đổi; khi bật hoãn, sửa tường xong ngay và việc vẽ lại chờ tới lúc rảnh.
// Mở bản sao bản vẽ, dời một tường trong vùng nguồn mặt cắt rồi so chữ ký mọi
// mặt cắt và khối nền (số hình + mã băm hình học): không hoãn → vẽ lại ngay;
// bật hoãn → dời tường chỉ hẹn vẽ lại; chờ rảnh → tự vẽ lại, hình trùng lúc không
// hoãn, ghép vào bước dời, một Ctrl+Z trả cả tường + hình đã vẽ lại; xem cả bản
// vẽ thì hình đang thấy vẽ lại ngay; lưu khi còn hoãn phải vẽ hết rồi mới ghi.
internal static class AvaTestLinkDefer {
    static Dictionary<string,string> Sig(CadDocument doc) {
        var r=new Dictionary<string,string>();
        foreach (var v in KtStair.All(doc).Where(v=>v.Kind=="MCAT" || v.Kind=="CTWC")) {
            var rows=new List<string>();
            foreach (ulong h in v.Handles) {
                if (!doc.TryGetCadObject(h,out CadObject co) || co is not Entity e) continue;
                double[] b=ScriptCmds.EntBoxOf(e);
                // Rows round box coordinates to 0.1 and are sorted, so the signature ignores
                // entity order and sub-0.1 noise. Each view maps to "count hash".
                rows.Add(e.GetType().Name+"|"+e.Layer?.Name+"|"+(b==null?"-":string.Join(",",b.Select(x=>Math.Round(x,1).ToString("0.0",IC)))));
            }
            rows.Sort(StringComparer.Ordinal);
            r["V "+v.Id]=rows.Count+" "+Hash(string.Join(";",rows));
        }
        foreach (BlockRecord b in doc.BlockRecords.Where(b=>b.Name.StartsWith("DALMERIX_DN_NEN_",StringComparison.OrdinalIgnoreCase))) {
            var rows=b.Entities.Select(e=>{double[] bb=ScriptCmds.EntBoxOf(e);
                return e.GetType().Name+"|"+(bb==null?"-":string.Join(",",bb.Select(x=>Math.Round(x,1).ToString("0.0",IC))));}).ToList();
            rows.Sort(StringComparer.Ordinal);
            r["N "+b.Name]=rows.Count+" "+Hash(string.Join(";",rows));
        }
        return r;
    }
    /// <summary>
    /// Only the first 12 hex digits of the MD5 are kept, enough to compare signatures within one
    /// run.
    /// </summary>
    static string Hash(string s) { using var h=MD5.Create(); return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","")[..12]; }
    static int Diff(Dictionary<string,string> a, Dictionary<string,string> b) =>
        a.Keys.Union(b.Keys).Count(k=>!a.TryGetValue(k,out var x) || !b.TryGetValue(k,out var y) || x!=y);
    static async Task<bool> Until(Func<bool> cond, int ms) {
        var sw=Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds<ms) { if (cond()) return true; await Task.Delay(50); }
        // Checks once more after the timeout, so a condition that becomes true on the last delay
        // still counts.
        return cond();
    }

    public static async Task Run(MainWindow w, string dir, string dwg, StringBuilder log, Action<bool,string> Ok) {
        if (dwg==null || !sio.File.Exists(dwg)) { Ok(false,"cần bản vẽ có mặt cắt liên kết (MCAT): --linkdefertest <thư mục> <dwg>"); return; }
        string run=sio.Path.Combine(dir,"ld_run.dwg");
        // Runs on a copy so the test never writes to the given drawing. The fresh write time keeps
        // the copy from looking older than any saved file.
        sio.File.Copy(dwg,run,true); sio.File.SetLastWriteTime(run,DateTime.Now);
        foreach (var t in w.Tabs.ToList()) { try { w.CloseTab(t,false); } catch {} }
        if (!await w.OpenPath(run,false) || w.Doc==null) { Ok(false,"không mở được "+run); return; }
        await Task.Delay(300);
        // Auto-linking is forced on for the test. The finally block restores the old value and
        // turns deferral off even when a step throws.
        bool on0=KtLinkAuto.On; KtLinkAuto.On=true;
        // The save runs while redraws are still pending, so this checks that saving flushes them
        // first: nothing pending afterwards and signatures equal to the immediate redraw.
        try {
            CadDocument doc=w.Doc; CadEditor ed=w.Ed;
            var views=KtStair.All(doc).Where(v=>v.Kind=="MCAT").ToList();
            Ok(views.Count>0,"bản vẽ có "+views.Count+" mặt cắt / mặt đứng liên kết");
            if (views.Count==0) return;
            // Tường liên kết: trong vùng một mặt cắt nguồn. Dời nó thì hình liên
            // kết vẽ lại.
            Entity target=null; double[] tb=null;
            foreach (var e in doc.Entities.Where(e=>KtModel.IsWall(e) && !Kx.Has(e,"VNM_VIEW"))) {
                double[] b=ScriptCmds.EntBoxOf(e);
                // Boxes are [minX,minY,maxX,maxY]. This keeps the smallest-area wall whose box
                // touches any source box of a section view. Walls carrying VNM_VIEW are skipped.
                if (b!=null && views.Any(v=>v.Boxes.Any(s=>b[0]<=s[2] && s[0]<=b[2] && b[1]<=s[3] && s[1]<=b[3])))
                    if (tb==null || (b[2]-b[0])*(b[3]-b[1])<(tb[2]-tb[0])*(tb[3]-tb[1])) { target=e; tb=b; }
            }
            Ok(target!=null, "tường trong vùng nguồn mặt cắt: "+(target!=null?target.Handle.ToString("X"):"KHÔNG có"));
            if (target==null) return;
            // Dời cả cụm KT chứa tường, không dời lẻ một tường.
            var grp=KtModel.ExpandIfKt(doc,new[]{target},false);
            // Moves the whole KT group, +300 in x, as one named edit. back() is the exact inverse.
            void move() { ed.Begin("Dời tường"); ed.Move(grp,300,0); ed.End(); }
            void back() { ed.Begin("Dời tường"); ed.Move(grp,-300,0); ed.End(); }
            var s0=Sig(doc);
            // Chưa bật hoãn: vẽ lại ngay.
            w.EnableLinkDefer(false);
            // Pads the zoom box by 60 % of the wall's longer side plus 500, e.g. a 2000×200 box
            // gives 1700. The wall stays in view but the linked views stay off screen and get
            // deferred.
            double pad=Math.Max(tb[2]-tb[0],tb[3]-tb[1])*0.6+500;
            w.View.ZoomTo(tb[0]-pad,tb[1]-pad,tb[2]+pad,tb[3]+pad);
            await Task.Delay(250);
            var sw=Stopwatch.StartNew();
            move();
            double tNow=sw.Elapsed.TotalMilliseconds;
            var sNow=Sig(doc);
            int dNow=Diff(s0,sNow);
            Ok(KtLinkAuto.PendingCount(ed)==0 && dNow>0,
                "không hoãn: dời tường "+tNow.ToString("0",IC)+" ms, "+dNow+" hình liên kết vẽ lại ngay");
            ed.Undo(); await Task.Delay(100);
            Ok(Diff(s0,Sig(doc))==0,"hoàn tác trả hình như trước");
            // Hoãn: dời tường không vẽ lại, chỉ hẹn.
            w.EnableLinkDefer(true);
            w.View.ZoomTo(tb[0]-pad,tb[1]-pad,tb[2]+pad,tb[3]+pad);
            await Task.Delay(250);
            int undo0=ed.UndoCount;
            sw.Restart();
            move();
            double td=sw.Elapsed.TotalMilliseconds;
            int pend=KtLinkAuto.PendingCount(ed);
            Ok(pend>0,"hoãn: dời tường "+td.ToString("0",IC)+" ms (không hoãn "+tNow.ToString("0",IC)+" ms), "+pend+" hình chờ vẽ lại");
            // Rảnh: vẽ lại tại chỗ, một bước hoàn tác ghép cùng bước dời.
            bool drained=await Until(()=>KtLinkAuto.PendingCount(ed)==0,30000);
            var s1=Sig(doc);
            Ok(drained && Diff(sNow,s1)==0,
                "lúc rảnh tự vẽ lại hết → hình TRÙNG vẽ lại ngay ("+Diff(sNow,s1)+" khác)"+(drained?"":" — còn "+KtLinkAuto.PendingCount(ed)+" hình sau 30 s"));
            // The idle redraw must join the move's undo step, not push its own. So the count rises
            // by exactly one.
            Ok(ed.UndoCount==undo0+1,"vẽ lại ghép vào bước dời (số bước hoàn tác +"+(ed.UndoCount-undo0)+")");
            ed.Undo(); await Task.Delay(100);
            Ok(Diff(s0,Sig(doc))==0 && KtLinkAuto.PendingCount(ed)==0,"Ctrl+Z một lần trả cả tường + hình liên kết");
            ed.Redo(); await Task.Delay(100);
            Ok(Diff(sNow,Sig(doc))==0,"làm lại trả hình đã vẽ lại");
            ed.Undo(); await Task.Delay(100);
            // Xem cả bản vẽ: dời tường phải vẽ lại ngay mọi hình đang thấy.
            w.View.ZoomExtents(); await Task.Delay(300);
            // Zoomed out, every affected view is on screen and redraws at once, so fewer stay
            // pending than at the close zoom that gave pend.
            move();
            int shown=KtLinkAuto.PendingCount(ed);
            Ok(shown<pend,"xem cả bản vẽ: hình đang thấy vẽ lại ngay (còn hoãn "+shown+" / lúc phóng "+pend+")");
            ed.Undo(); await Task.Delay(100);
            await Until(()=>KtLinkAuto.PendingCount(ed)==0,3000);
            // Lưu: hình hoãn phải vẽ hết rồi mới ghi.
            w.View.ZoomTo(tb[0]-pad,tb[1]-pad,tb[2]+pad,tb[3]+pad);
            await Task.Delay(250);
            move();
            int pend2=KtLinkAuto.PendingCount(ed);
            string save=sio.Path.Combine(dir,"ld_saved.dwg");
            bool saved=w.SaveTo(save);
            Ok(pend2>0 & saved && KtLinkAuto.PendingCount(ed)==0 && Diff(sNow,Sig(doc))==0,
                "lưu khi còn "+pend2+" hình hoãn → vẽ hết trước khi ghi, hình trùng vẽ lại ngay");
            if (saved) {
                CadDocument re=DalmerixCad.Open(save);
                Ok(Diff(sNow,Sig(re))==0,"tệp đã lưu: hình liên kết khớp mặt bằng (mở lại)");
            }
            // Moves the wall back after the save check so the in-memory drawing returns to its
            // starting geometry.
            back();
        } finally { KtLinkAuto.On=on0; w.EnableLinkDefer(false); }
    }

    static readonly CultureInfo IC=CultureInfo.InvariantCulture;
}
