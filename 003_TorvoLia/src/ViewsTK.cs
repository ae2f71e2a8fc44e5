/*
 * Builds steel schedule drawings (Dwg) from bar groups. SteelTables splits a model's groups into
 * pages, and Column draws each page: one row per bar, and on the last page the weight totals by
 * diameter band plus a side table by diameter. Summary adds up weights per diameter across several
 * named parts into a sectioned table and lays its rows out in side-by-side columns. Every size is
 * scaled by the factor Ctx.G("sDet"), and y starts at 0 and goes negative downward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
namespace TorvoLia{
  public static class ViewsTK{
    public const int MaxRows=26;

    static string I(double v){return Calc.I(v);}
    static string F2(double v){return v.ToString("0.00",Calc.IC);}

    /// <summary>
    /// A maxRows of 0 turns paging off, so the single page holds every group.
    /// </summary>
    public static Dwg SteelTable(QModel M,string title){return SteelTables(M,title,0)[0];}
    // Bảng thống kê thép: chia trang khi số thanh vượt maxRows
    public static List<Dwg> SteelTables(QModel M,string title,int maxRows){
      // Groups without bars are dropped, and a group is never split across pages. Example with
      // maxRows 26 and groups of 10, 12 and 8 bars: 10+12=22 fits, but 22+8=30 exceeds 26, so the
      // third group starts page 2.
      List<QGroup> all=M.Gs.Where(g=>g.R.Bars.Count>0).ToList();
      var pages=new List<List<QGroup>>();var cur=new List<QGroup>();int cn=0;
      foreach(var g in all){
        int n=g.R.Bars.Count;
        // The cur.Count>0 test keeps a group larger than maxRows from leaving an empty page before
        // it.
        if(maxRows>0 && cur.Count>0 && cn+n>maxRows){pages.Add(cur);cur=new List<QGroup>();cn=0;}
        cur.Add(g);cn+=n;
      }
      // The last page is always added, even when empty, so the result has at least one Dwg.
      pages.Add(cur);
      var list=new List<Dwg>();
      for(int i=0;i<pages.Count;i++) list.Add(Column(M,pages[i],title,i,pages.Count));
      return list;
    }
    // Một trang của bảng thống kê thép
    static Dwg Column(QModel M,List<QGroup> gs,string title,int idx,int cnt){
      bool last=(idx==cnt-1);
      double S=Ctx.G("sDet");Dwg dw=new Dwg(S);
      var baseW=new[]{16,12,48,11,18,17,15,18,20}.Select(v=>v*S).ToArray();
      // x holds the ten boundaries as running sums of the nine widths, so column i spans x[i] to
      // x[i+1] and tw is the full width.
      var x=new List<double>{0};foreach(var wv in baseW) x.Add(x[x.Count-1]+wv);
      double tw=x[x.Count-1],rh=14*S,rs=11*S,srh=8*S,y=0;
      dw.Title(tw/2,y+12*S,title,cnt==1?"(THỐNG KÊ CHO TOÀN BỘ CẤU KIỆN)":(idx==0?"(THỐNG KÊ CHO TOÀN BỘ CẤU KIỆN — BẢNG 1/"+cnt+")":"(TIẾP THEO — BẢNG "+(idx+1)+"/"+cnt+")"));
      Views.SteelHead(dw,x,y,rh,S);double y0=y;y-=rh;dw.L(0,y0,tw,y0);dw.L(0,y,tw,y);
      foreach(var grp in gs){
        double r0=y;
        foreach(var b in grp.R.Bars){
          // kgt is KgPer times the group count. Cells 0 and 2 stay blank because the group label
          // and the bar sketch are drawn separately. Cell 7 is Len·N·grp.N/1000, for example
          // 1500·4·3/1000 = 18.0.
          double kgt=b.KgPer*grp.N,cy=y-rs/2;
          var cells=new[]{"",b.Mk,"",b.D.ToString(),I(b.Len),b.N.ToString(),(b.N*grp.N).ToString(),(b.Len*b.N*grp.N/1000.0).ToString("0.0",Calc.IC),kgt.ToString("0.0",Calc.IC)};
          for(int ci=1;ci<cells.Length;ci++){
            // Columns 7 and 8 are right-aligned 2·S inside their right edge, and the other cells
            // are centred.
            if(ci==2) Views.Sketch(dw,b,x[2]+7*S,cy,x[3]-x[2]-14*S,1.8);
            else dw.T(ci>=7?x[ci+1]-2*S:(x[ci]+x[ci+1])/2,cy,cells[ci],2.5,ci>=7?'r':'c','m');
          }
          // The row separator starts at x[1], so the first column stays one merged cell for the
          // whole group.
          y-=rs;dw.L(x[1],y,tw,y);
        }
        double mid=(r0+y)/2,cx=(x[0]+x[1])/2;
        // The label and the count are rotated 90° and centred over the group's rows.
        dw.T(cx-2.2*S,mid,grp.Label,2.5,'c','m',90,"TEXT",false);
        dw.T(cx+2.2*S,mid,"SL:"+grp.N.ToString("00"),2.5,'c','m',90,"TEXT",false);
        dw.L(0,y,tw,y);
        for(int j=1;j<x.Count-1;j++) dw.L(x[j],r0,x[j],y);
      }
      if(last){
        // tổng khối lượng theo nhóm đường kính, cho toàn bộ cấu kiện
        double tA=0,tr10=0,to1810=0,to18=0;
        // These totals run over every group in M.Gs, not only this page's groups, so the last page
        // covers the whole model. Bands: D≤10, 10<D≤18, D>18; for example D=12 goes to to1810.
        foreach(var grp in M.Gs.Where(g=>g.R.Bars.Count>0))
          foreach(var b in grp.R.Bars){
            double c=b.KgPer*grp.N;tA+=c;
            if(b.D<=10) tr10+=c;else if(b.D<=18) to1810+=c;else to18+=c;
          }
        var rows=new List<Tuple<string,double>>();
        // A band row appears only when its weight is non-zero. The total row is always added and
        // is bold as the last row.
        if(tr10>0)rows.Add(Tuple.Create("Ø ≤ 10 ("+Ctx.GS("thep1")+")",tr10));
        if(to1810>0)rows.Add(Tuple.Create("10 < Ø ≤ 18 ("+Ctx.GS("thep2")+")",to1810));
        if(to18>0)rows.Add(Tuple.Create("Ø > 18 ("+Ctx.GS("thep2")+")",to18));
        rows.Add(Tuple.Create("TỔNG KHỐI LƯỢNG (kg)",tA));
        for(int k=0;k<rows.Count;k++){
          double cy=y-srh/2;bool bold=(k==rows.Count-1);
          dw.T(x[8]-2*S,cy,rows[k].Item1,2.5,'r','m',0,"TEXT",bold);
          dw.T(tw-2*S,cy,rows[k].Item2.ToString("0.0",Calc.IC),2.5,'r','m',0,"TEXT",bold);
          // The label ends at x[8], and the vertical at x[8] separates it from the value cell.
          dw.L(x[8],y,x[8],y-srh);y-=srh;dw.L(0,y,tw,y);
        }
      }
      dw.L(0,y0,0,y);dw.L(tw,y0,tw,y);
      // The boundary at x[6] covers only the lower half of the header, which leaves the upper half
      // open across the two columns beside it.
      for(int i=1;i<x.Count-1;i++) dw.L(x[i],i==6?y0-rh/2:y0,x[i],y0-rh);
      // bảng chưa hết: ghi rõ bảng tiếp theo
      if(!last){
        // Pages before the last stop here with a pointer to table idx+2 and have no side table.
        dw.T(tw-2*S,y-4*S,"(XEM TIẾP BẢNG "+(idx+2)+"/"+cnt+")",2.2,'r');
        return dw;
      }
      // Tổng hợp theo đường kính (bên phải bảng)
      double x0=tw+15*S;
      // The side table sits 15·S to the right, and xe holds its four column boundaries.
      var xe=new[]{0,18,46,78}.Select(v=>x0+v*S).ToArray();double ty=0;
      dw.T((xe[0]+xe[3])/2,ty+4*S,"TỔNG HỢP THÉP THEO ĐƯỜNG KÍNH",3.5,'c','b',0,"TEXT",true);
      var heads=new[]{"Ø (mm)","TỔNG DÀI (m)","TRỌNG LƯỢNG (kg)"};
      for(int i=0;i<3;i++)dw.T((xe[i]+xe[i+1])/2,ty-rh/2,heads[i],2.5,'c','m',0,"TEXT",true);
      double tys=ty;ty-=rh;dw.L(xe[0],tys,xe[3],tys);dw.L(xe[0],ty,xe[3],ty);
      foreach(var kv in M.ByDia){
        double cy=ty-srh/2;
        dw.T((xe[0]+xe[1])/2,cy,"Ø"+kv.Key);
        // Length is weight divided by Calc.Kgm of that diameter. Rows follow ByDia's enumeration
        // order.
        dw.T((xe[1]+xe[2])/2,cy,F2(kv.Value/Calc.Kgm(kv.Key)));
        dw.T((xe[2]+xe[3])/2,cy,F2(kv.Value));
        ty-=srh;dw.L(xe[0],ty,xe[3],ty);
      }
      dw.T((xe[0]+xe[2])/2,ty-srh/2,"TỔNG CỘNG",2.5,'c','m',0,"TEXT",true);
      dw.T((xe[2]+xe[3])/2,ty-srh/2,F2(M.ByDia.Values.Sum()),2.5,'c','m',0,"TEXT",true);
      double ys=ty;ty-=srh;dw.L(xe[0],ty,xe[3],ty);
      dw.L(xe[0],tys,xe[0],ty);dw.L(xe[3],tys,xe[3],ty);
      // The xe[1] line stops at ys, so the TỔNG CỘNG label spans the first two columns.
      dw.L(xe[1],tys,xe[1],ys);dw.L(xe[2],tys,xe[2],ty);
      return dw;
    }
    static string Roman(int n){
      var r=new[]{"I","II","III","IV","V","VI","VII","VIII","IX","X","XI","XII"};
      // Values outside 1–12 fall back to decimal digits.
      return(n>=1&&n<=r.Length)?r[n-1]:n.ToString();
    }
    // Bảng tổng hợp: STT·CẤU KIỆN·SL | KHỐI LƯỢNG THEO ĐƯỜNG KÍNH (kg) Ø6 Ø8…·TỔNG (kg)
    public static Dwg Summary(List<Tuple<string,List<QGroup>>> parts,string title,int rpb){
      double S=Ctx.G("sDet");Dwg dw=new Dwg(S);
      // Only bars with a positive count and length count anywhere in Summary.
      Func<Bar,bool> ok=null;ok=b=>b.N>0&&b.Len>0;
      // ds gives the diameter columns in ascending order. In the per-row arrays of length nd+1,
      // index i belongs to ds[i] and index nd holds the row total.
      var ds=parts.SelectMany(p=>p.Item2).Where(g=>g.N>0).SelectMany(g=>g.R.Bars).Where(ok).Select(b=>b.D).Distinct().OrderBy(v=>v).ToList();
      int nd=ds.Count;
      // Item1 is the row class: 0 part heading, 1 element, 2 part subtotal, 3 grand total, 4
      // footer figure. Item5 is null for headings and holds one value for class 4.
      var rows=new List<Tuple<int,string,string,string,double[]>>();
      var tot=new double[nd+1];int si=0;
      foreach(var p in parts){
        var gs=p.Item2.Where(g=>g.N>0&&g.R.Bars.Any(ok)).ToList();
        if(gs.Count==0) continue;
        rows.Add(Tuple.Create(0,"",Roman(++si)+". "+p.Item1,"",(double[])null));
        var sub=new double[nd+1];int n=0;
        // cột "cấu kiện": các nhóm cùng cấu kiện (theo Id hoặc tên) thì cộng dồn
        foreach(var eg in gs.GroupBy(v=>v.It.Id??v.It.Name)){
          var eb=new double[nd+1];int en=0;
          foreach(var g in eg){
            en+=g.N;
            foreach(var b in g.R.Bars.Where(ok)){
              double kg=b.KgPer*g.N;
              eb[ds.IndexOf(b.D)]+=kg;eb[nd]+=kg;
            }
          }
          for(int i=0;i<=nd;i++)sub[i]+=eb[i];
          rows.Add(Tuple.Create(1,(++n).ToString(),eg.First().It.Name,en.ToString(),eb));
        }
        for(int i=0;i<=nd;i++)tot[i]+=sub[i];
        rows.Add(Tuple.Create(2,"","CỘNG "+p.Item1,"",sub));
      }
      rows.Add(Tuple.Create(3,"","TỔNG CỘNG (kg)","",tot));
      double s10=0,so18=0;
      // The footer split is only ≤10 and >10, unlike the three bands in Column.
      for(int i=0;i<nd;i++)if(ds[i]<=10)s10+=tot[i];else so18+=tot[i];
      if(s10>0)rows.Add(Tuple.Create(4,"","THÉP Ø ≤ 10 (kg)","",new[]{s10}));
      if(so18>0)rows.Add(Tuple.Create(4,"","THÉP Ø > 10 (kg)","",new[]{so18}));
      // The tonnes value is printed with three decimals, because the renderer picks "0.000" when
      // the label contains "tấn".
      rows.Add(Tuple.Create(4,"","TỔNG KHỐI LƯỢNG CỐT THÉP (tấn)","",new[]{tot[nd]/1000}));
      var W=new List<double>{8,25,9};for(int i=0;i<nd;i++)W.Add(15);W.Add(19);
      var x=new List<double>{0};foreach(var wv in W) x.Add(x[x.Count-1]+wv*S);
      double tw=x[x.Count-1],rhL=8*S,rhS=7*S,rhX=6*S,rhH=rhS+rhX,rhC=6*S;
      int total=rows.Count;
      int cnt=1;
      // Example: 23 rows with rpb 10 gives ceil(2.3) = 3 columns.
      if(rpb>0) cnt=Math.Max(1,(int)Math.Ceiling((double)total/rpb));
      else{// tự chọn số cột
        double best=1e9;
        // Tries 1–6 columns and keeps the one whose width/height ratio is closest to 1.5 on a log
        // scale. Width is nc tables plus gaps, and height is the header plus ceil(total/nc) rows.
        // The 1e-9 margin keeps the smaller nc on ties.
        for(int nc=1;nc<=6;nc++){
          double hHn=nc*tw+(nc-1)*rhL,highN=rhH+Math.Ceiling((double)total/nc)*rhC;
          double d=Math.Abs(Math.Log(hHn/highN/1.5));
          if(d<best-1e-9){best=d;cnt=nc;}
        }
      }
      // chia cột: dòng tiêu đề phần (loại 0) không đứng cuối cột
      int ppb=(int)Math.Ceiling((double)total/cnt);
      var parts2=new List<List<int>>{new List<int>()};
      for(int i=0;i<total;i++){
        var cur=parts2[parts2.Count-1];
        // A heading that would take the last slot of a non-empty column moves to a new column.
        // Example: with ppb 10 and 9 rows already placed, it opens the next column. This rule can
        // give more columns than cnt.
        if(cur.Count>=ppb||(rows[i].Item1==0&&cur.Count>=ppb-1&&cur.Count>0)){cur=new List<int>();parts2.Add(cur);}
        cur.Add(i);
      }
      // Width uses the actual column count after the split.
      double gap=rhL,hH=parts2.Count*tw+(parts2.Count-1)*gap;
      dw.Title(hH/2,12*S,title,"(KHỐI LƯỢNG CHO TOÀN BỘ SỐ LƯỢNG CẤU KIỆN)");
      // Values up to 0.05 print blank, so empty cells stay empty.
      Func<double,string> n1=v=>v>0.05?v.ToString("0.0",Calc.IC):"";// số KL dùng 1 số lẻ
      double cyMin=0;
      for(int pi=0;pi<parts2.Count;pi++){
        double ox=pi*(tw+gap);
        Func<int,double> X=i=>ox+x[i];
        double yt=0;// khung tiêu đề, chữ đậm
        dw.T((X(0)+X(1))/2,yt-rhH/2,"STT",2.2,'c','m',0,"TEXT",true);
        dw.T((X(1)+X(2))/2,yt-rhH/2,"CẤU KIỆN",2.2,'c','m',0,"TEXT",true);
        dw.T((X(2)+X(3))/2,yt-rhH/2,"SL",2.2,'c','m',0,"TEXT",true);
        dw.T((X(3)+X(3+nd))/2,yt-rhS/2,"KHỐI LƯỢNG THEO ĐƯỜNG KÍNH (kg)",2.2,'c','m',0,"TEXT",true);
        for(int i=0;i<nd;i++)dw.T((X(3+i)+X(4+i))/2,yt-rhS-rhX/2,"Ø"+ds[i],2.2,'c','m',0,"TEXT",true);
        dw.T((X(3+nd)+X(4+nd))/2,yt-rhH/2+1.6*S,"TỔNG",2.2,'c','m',0,"TEXT",true);
        dw.T((X(3+nd)+X(4+nd))/2,yt-rhH/2-1.6*S,"(kg)",2.2,'c','m',0,"TEXT",true);
        dw.L(X(0),0,X(4+nd),0);
        dw.L(X(3),-rhS,X(3+nd),-rhS);
        // Lines between diameter columns start at -rhS, so the caption above them spans all
        // diameters.
        for(int i=1;i<=3+nd;i++) dw.L(X(i),i>3&&i<3+nd?-rhS:0,X(i),-rhH);
        yt-=rhH;
        dw.L(X(0),yt,X(4+nd),yt);
        foreach(int idx in parts2[pi]){
          var r=rows[idx];int cls=r.Item1;
          double ty=yt-rhC/2,tyN=yt-rhC;bool bold=cls>=2;
          if(cls==0)dw.T(X(0)+1.5*S,ty,r.Item3,2.5,'l','m',0,"TEXT",true);
          else if(cls==4){dw.T(X(3+nd)-2*S,ty,r.Item3,2.5,'r','m',0,"TEXT",true);dw.T(X(4+nd)-1.5*S,ty,r.Item5[0].ToString(r.Item3.Contains("tấn")?"0.000":"0.0",Calc.IC),2.5,'r','m',0,"TEXT",true);dw.L(X(3+nd),yt,X(3+nd),tyN);}
          else{
            if(cls==1){dw.T((X(0)+X(1))/2,ty,r.Item2,2.5,'c','m',0,"TEXT",false);dw.T(X(1)+1.5*S,ty,r.Item3,2.5,'l','m',0,"TEXT",false);dw.T((X(2)+X(3))/2,ty,r.Item4,2.5,'c','m',0,"TEXT",false);}
            else dw.T(X(0)+1.5*S,ty,r.Item3,2.5,'l','m',0,"TEXT",true);
            // The total column (i==nd) is always bold.
            for(int i=0;i<=nd;i++)dw.T(X(4+i)-1.5*S,ty,n1(r.Item5[i]),2.5,'r','m',0,"TEXT",bold||i==nd);
            // Element rows draw every inner line from X(1). Subtotals and the grand total start at
            // X(3), so their label spans STT, CẤU KIỆN and SL.
            for(int i=cls==1?1:3;i<=3+nd;i++) dw.L(X(i),yt,X(i),tyN);
          }
          yt=tyN;dw.L(X(0),yt,X(4+nd),yt);
        }
        dw.L(X(0),0,X(0),yt);dw.L(X(4+nd),0,X(4+nd),yt);
        // The notes start 8·S below the lowest column bottom.
        cyMin=Math.Min(cyMin,yt);
      }
      // ghi chú dưới bảng, bắt đầu từ mép trái
      double cyN=cyMin-8*S;
      // When GhiChuChung.On is set, the notes go there under one heading. Otherwise they are drawn
      // from x=0 with the first line bold, one line every 4.4·S.
      var notes=new[]{"GHI CHÚ:","1. Khối lượng tính theo chiều dài thép trên các bản vẽ chi tiết, cho toàn bộ số lượng cấu kiện (cột SL); chưa kể hao hụt, nối buộc, con kê.","2. Thép Ø ≤ 10: "+Ctx.GS("thep1")+"; thép Ø > 10: "+Ctx.GS("thep2")+"."};
      // khi dùng ghi chú chung thì chuyển ghi chú sang đó
      if(GhiChuChung.On) GhiChuChung.Add("THỐNG KÊ CỐT THÉP",notes);
      else
      for(int i=0;i<notes.Length;i++){dw.T(0,cyN,notes[i],2.5,'l','b',0,"TEXT",i==0);cyN-=4.4*S;}
      return dw;
    }
  }
}
