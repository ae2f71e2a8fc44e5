/*
 * Turns a flat dictionary of named doubles (dimensions in mm, levels in m) into a Res holding
 * rebar lines and concrete, formwork and pile quantity parts, plus a list of detailing warnings.
 * Run picks a builder by type code, and each builder reads global settings through Ctx.G. Each
 * builder adds bars through MkBar, which derives the cut length and the splice count, and adds
 * Part records. Finish then drops empty bars, numbers the rest and multiplies part dimensions into
 * quantities. Before builders or Warnings read the dictionary, SyncSpans/SyncDesign and
 * SetGiangRuns flatten text layouts and tie-beam runs into indexed keys (sp0, cgl1, bs0n, _g0s1…),
 * clearing stale ones first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorvoLia{public static class Calc{
/// <summary>
/// Shared invariant culture so labels and parsed numbers use '.' as the decimal point whatever the
/// machine locale is.
/// </summary>
public static readonly System.Globalization.CultureInfo IC=System.Globalization.CultureInfo.InvariantCulture;
/// <summary>
/// Grows with the square of the diameter: Kgm(16) = 0.00617·256 ≈ 1.58, and Kgm(10) ≈ 0.62.
/// </summary>
public static double Kgm(double d)=>0.00617*d*d;
/// <summary>
/// Bar count over a span at spacing s, both ends included: span 1000, s 200 gives floor(5)+1 = 6.
/// The 1e-9 keeps exact multiples from losing a bar to rounding. The result is at least 2, or 0
/// when span or s is not positive.
/// </summary>
public static int Cnt(double span,double s)=>span<=0||s<=0?0:Math.Max(2,(int)Math.Floor(span/s+1e-9)+1);
/// <summary>
/// Returns n positions symmetric about zero from -span/2 to +span/2: span 600, n 4 gives -300,
/// -100, 100, 300. When n ≤ 1 the result is the single value 0.
/// </summary>
public static double[] Spread(double span,int n){if(n<=1)return new double[1];var a=new double[n];for(int i=0;i<n;i++)a[i]=-span/2+i*span/(n-1);return a;}
/// <summary>n giá trị cách đều trong [a,b] (gồm cả hai đầu) — dùng cho trục trải giữa hai Y.</summary>
public static double[] Range(double a,double b,int n){if(n<=0)return new double[0];if(n==1)return new double[]{(a+b)/2};var r=new double[n];for(int i=0;i<n;i++)r[i]=a+i*(b-a)/(n-1);return r;}
/// <summary>
/// Rounds to whole numbers before de-duplicating, using .NET's default to-even rounding: {1.4, 0.6,
/// 2.5} becomes {1, 1, 2} and then {1, 2}.
/// </summary>
public static double[] Uniq(IEnumerable<double> a)=>a.Select(v=>Math.Round(v)).Distinct().OrderBy(v=>v).ToArray();
/// <summary>
/// Whole-number text for labels and messages: 199.6 becomes "200".
/// </summary>
public static string I(double v)=>Math.Round(v).ToString(IC);
/// <summary>
/// Divides by 1000. Part dimensions go through it so a 2000×1500×400 block is stored as 2×1.5×0.4,
/// and Finish multiplies that to 1.2.
/// </summary>
static double mm(double v)=>v/1000;
/// <summary>
/// Separators accepted between entries of every layout string decoded in SyncDesign.
/// </summary>
static char[] ListSep=new[]{' ',',',';'};
/// <summary>Tạo thanh thép: chiều dài theo dạng thanh, cộng nối chồng khi vượt Lmax (trừ đai O và móc S).</summary>
static Bar MkBar(string key,string name,double d,string type,double[] dims,double n,string lab){
  // U/Un có một chân bằng 0 → thanh L (còn một chân) hoặc thanh thẳng I (không còn chân nào)
  var di=dims.Select(v=>(int)Math.Round(v)).ToArray();
  // A U shape with a zero leg is reduced: {0,1500,200} becomes L {1500,200}, and {0,1500,0}
  // becomes I {1500}. The checks use the dims after rounding, so a 0.4 leg also counts as zero.
  if((type=="U"||type=="Un")&&di.Length==3&&(di[0]<=0||di[2]<=0)){if(di[0]>0||di[2]>0){type="L";di=new[]{di[1],Math.Max(di[0],di[2])};}else{type="I";di=new[]{di[1]};}}
  // Cut length by shape. O is twice the perimeter sum plus two ends of max(75,10d): 200×400 with d
  // 8 gives 1200+160 = 1360. R and P add one Tcvn.Lap(d). V adds only its first two dims, and
  // other shapes sum all dims.
  double L=type=="O"  ?2*(di[0]+di[1])+2*Math.Max(75,10*d)
        :type=="S"  ?di[0]+2*Math.Max(75,10*d)
        :type=="R"  ?2*(di[0]+di[1])+Tcvn.Lap(d)
        :type=="P"  ?di[0]+Tcvn.Lap(d)
        :type=="V"  ?di[0]+di[1]
        :di.Sum();
  // nl is the number of splices the bar needs; it stays 0 for O and S shapes, which are never
  // spliced.
  int nl=0;
  // Each extra stock length adds one lap: with Lmax 11700, a 13000 bar gives ceil(1.11)-1 = 1
  // splice, and its length grows by Tcvn.Lap(d).
  if(type!="O"&&type!="S"&&L>Ctx.G("Lmax")){nl=(int)Math.Ceiling(L/Ctx.G("Lmax"))-1;L+=nl*Tcvn.Lap(d);}
  // The diameter is truncated to int, the length is rounded to whole mm, and a negative count is
  // clamped to 0 so that Finish drops the bar.
  return new Bar{Key=key,Name=name,D=(int)d,Type=type,Dims=di,Len=(int)Math.Round(L),N=Math.Max(0,(int)Math.Round(n)),Nl=nl,Lab=lab};
}
/// <summary>
/// Spacing label, e.g. Lab(12,150) gives "Ø12a150".
/// </summary>
static string Lab(double d,double s)=>"Ø"+I(d)+"a"+I(s);
/// <summary>
/// Count label, e.g. LabN(4,16) gives "4Ø16".
/// </summary>
public static string LabN(double n,double d)=>I(n)+"Ø"+I(d);
/// <summary>Toạ độ thép dọc cổ móng theo chu vi tiết diện cột (nX × nY thanh, lệch tâm ex/ey).</summary>
public static NeckB Neck(Dictionary<string,double> p){
  // Inset from the column face to the bar centre: cover plus stirrup diameter plus half the
  // main-bar diameter.
  double inX=Ctx.G("c")+p["dd"]+p["dc"]/2;
  // Each face needs at least two bars so that corners exist; smaller or fractional counts are
  // raised or truncated.
  int nX=Math.Max(2,(int)p["nX"]),nY=Math.Max(2,(int)p["nY"]);
  double ex=p.ContainsKey("ex")?p["ex"]:0, ey=p.ContainsKey("ey")?p["ey"]:0;
  // Bar centres across the column width, shifted by the eccentricity so they follow an off-centre
  // column.
  var xs=Spread(p["bc"]-2*inX,nX).Select(v=>v+ex).ToArray();
  var ys=Spread(p["hc"]-2*inX,nY).Select(v=>v+ey).ToArray();
  var pts=new List<double[]>();
  // Every x position gets a bar on the first and last y rows; these rows include the four corners.
  foreach(var x in xs){pts.Add(new[]{x,ys[0]});pts.Add(new[]{x,ys[nY-1]});}
  // Side columns take only the inner y rows, so corners are not doubled: nX 3, nY 4 gives 6+4 = 10
  // points.
  for(int i=1;i<nY-1;i++){pts.Add(new[]{xs[0],ys[i]});pts.Add(new[]{xs[nX-1],ys[i]});}
  return new NeckB{Xs=xs,Ys=ys,Pts=pts,N=pts.Count};
}
/// <summary>Vị trí tim cọc quanh tim đài: pat 1 = 3 cọc, pat 2 = 5 cọc, còn lại lưới nx × ny.</summary>
public static List<double[]> PilePos(Dictionary<string,double> p){
  double sx=p["sx"],sy=p["sy"];
  // Three piles: two on the lower row at ±sx/2 and one centred on the upper row.
  if(p["pat"]==1) return new(){new[]{-sx/2,-sy/2},new[]{sx/2,-sy/2},new[]{0,sy/2}};
  // Four corner piles plus one at the origin; new double[2] is {0,0}.
  if(p["pat"]==2) return new(){new[]{-sx/2,-sy/2},new[]{sx/2,-sy/2},new[]{sx/2,sy/2},new[]{-sx/2,sy/2},new double[2]};
  int nx=Math.Max(1,(int)p["nx"]),ny=Math.Max(1,(int)p["ny"]);
  var lst=new List<double[]>();
  // Grid centred on the cap: nx 3, sx 900 gives x = -900, 0, 900. Rows are filled one y at a time.
  for(int j=0;j<ny;j++)for(int i=0;i<nx;i++)lst.Add(new[]{(i-(nx-1)/2.0)*sx,(j-(ny-1)/2.0)*sy});
  return lst;
}
/// <summary>
/// Public entry to MkBar for builders that live in other classes.
/// </summary>
public static Bar Bar(string key,string name,double d,string type,double[] dims,double n,string lab)=>MkBar(key,name,d,type,dims,n,lab);
/// <summary>Hoàn tất kết quả: bỏ thanh rỗng, đánh số, tính khối lượng.</summary>
public static Res Done(Res r)=>Finish(r);
/// <summary>Dãy nhịp đọc từ nSp/sp…; thiếu thì một nhịp 4000.</summary>
public static double[] SpansOf(Dictionary<string,double> p){
  // A missing or below-1 nSp gives one 4000 span. A fractional nSp is truncated, so 2.7 reads two
  // spans.
  double n; if(!p.TryGetValue("nSp",out n)||n<1) return new[]{4000.0};
  // Any missing spN key falls back to 4000, so partial data still yields nSp spans.
  var sp=new double[(int)n]; for(int i=0;i<sp.Length;i++){double v;sp[i]=p.TryGetValue("sp"+i,out v)?v:4000.0;} return sp;
}
/// <summary>Ghi dãy span (+ nSp) phẳng vào tham số — chỗ duy nhất khoá "sp…" được tạo.</summary>
public static void SetSpans(Dictionary<string,double> p,double[] sp){
  // Removes the old sp0, sp1… keys first, so shrinking the span list leaves no stale entries. Keys
  // such as "spX" or "sp" alone are kept, because the third character must be a digit.
  foreach(var k in p.Keys.Where(k=>k.StartsWith("sp")&&k.Length>2&&char.IsDigit(k[2])).ToList())p.Remove(k);
  p["nSp"]=sp.Length; for(int i=0;i<sp.Length;i++) p["sp"+i]=sp[i];
}
/// <summary>Đồng bộ bố cục trên-bảng dầm → P trước khi gọi builder: spans (chữ) → sp..., hsp → chiều cao riêng hh.. trong mm.
/// Dùng chung viewer/IFC/kiểm tra — không ai parse "spans" cho riêng mình.</summary>
public static void SyncSpans(Mong it){
  // Columns, slabs and walls have their own sync and never reach the beam decoding below.
  if(it.Type=="cot"){ColShop.Sync(it);return;} if(it.Type=="san"){SlabShop.Sync(it);return;} if(it.Type=="vach"){WallShop.Sync(it);return;}
  if(!Defs.IsBeam(it.Type))return;
  // The span text is parsed by Views.ParseSp; an empty result still produces one 4000 span so
  // later code always has at least one.
  var sp=Views.ParseSp(it.TS("spans")); if(sp.Length==0)sp=new[]{4000.0};
  SetSpans(it.P,sp);
  // Per-span heights are rebuilt from scratch each time, so removing an entry from hsp also
  // removes its hh key.
  foreach(var k in it.P.Keys.Where(k=>k.StartsWith("hh")&&k.Length>2&&char.IsDigit(k[2])).ToList())it.P.Remove(k);
  var hs=(it.TS("hsp")??"").Split(new[]{' ',',',';'},StringSplitOptions.RemoveEmptyEntries);
  // Heights are matched to spans by position, and extra entries are ignored. A value that fails to
  // parse or is not positive leaves that span without an hh key.
  for(int i=0;i<hs.Length&&i<sp.Length;i++) if(double.TryParse(hs[i],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)&&v>0)it.P["hh"+i]=v;
  SyncDesign(it,sp.Length);
}
/// <summary>Đọc số thực theo InvariantCulture (chuỗi null coi như rỗng).</summary>
static bool Num(string s,out double v)=>double.TryParse((s??"").Trim(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v);
/// <summary>Xoá các key tố "<paramref name="pre"/><chỉ số>" cũ trước khi nạp lại.</summary>
static void DropKeys(Dictionary<string,double> p,string pre)=>p.Keys.Where(k=>k.StartsWith(pre)&&k.Length>pre.Length&&char.IsDigit(k[pre.Length])).ToList().ForEach(k=>p.Remove(k));
/// <summary>Giải mã các chuỗi bố trí tại chỗ (cotgoi, daigoi, botsp, goidam, daigc, them, hadinh, vaibo, dcat) thành key tham số builder đọc.</summary>
static void SyncDesign(Mong it,int nSpan){
  // SyncDesign rewrites every decoded key on each call, so earlier entries never survive an edit
  // of the text fields.
  var p=it.P;
  DropKeys(p,"cgl");DropKeys(p,"cgr");DropKeys(p,"dzl");DropKeys(p,"dzr");DropKeys(p,"bs");DropKeys(p,"gd");DropKeys(p,"gc");
  // Count keys need explicit removal: DropKeys only removes a prefix followed by a digit, so "gcN"
  // and "bsN" would stay. For the same reason a plain "bs" key is left alone.
  p.Remove("gcN");p.Remove("bsN");
  DropKeys(p,"hd");p.Remove("hdN");DropKeys(p,"vb");p.Remove("vbN");DropKeys(p,"dpc");p.Remove("dpcN");
  DropKeys(p,"dsl");DropKeys(p,"dsr");DropKeys(p,"bn");DropKeys(p,"bd");
  // cotgoi holds "left/right" values per support, with nSpan+1 supports.
  var cg=it.TS("cotgoi").Split(ListSep,StringSplitOptions.RemoveEmptyEntries);
  // Both halves must parse and sum above zero. With nSpan 2, "300/200 0/0 250/250" gives cgl0/cgr0
  // = 300/200 and cgl2/cgr2 = 250/250, and support 1 is skipped.
  for(int i=0;i<cg.Length&&i<=nSpan;i++){var t=cg[i].Split('/');if(t.Length==2&&Num(t[0],out var l)&&Num(t[1],out var r)&&l+r>0){p["cgl"+i]=l;p["cgr"+i]=r;}}
  var dg=it.TS("daigoi").Split(ListSep,StringSplitOptions.RemoveEmptyEntries);
  // daigoi holds one "zl[@sl]/zr[@sr]" entry per span: zone lengths at each end with optional
  // spacings.
  for(int i=0;i<dg.Length&&i<nSpan;i++){
    var t=dg[i].Split('/'); if(t.Length!=2)continue;
    var sl=t[0].Split('@');var sr=t[1].Split('@');
    // Zone lengths are stored only when both parse and are non-negative. The spacings below are
    // stored independently when positive: "800@100/600" gives dzl 800, dsl 100, dzr 600.
    if(Num(sl[0],out var zl)&&Num(sr[0],out var zr)&&zl>=0&&zr>=0){p["dzl"+i]=zl;p["dzr"+i]=zr;}
    if(sl.Length==2&&Num(sl[1],out var s1)&&s1>0)p["dsl"+i]=s1;
    if(sr.Length==2&&Num(sr[1],out var s2)&&s2>0)p["dsr"+i]=s2;
  }
  var bsp=it.TS("botsp").Split(ListSep,StringSplitOptions.RemoveEmptyEntries);
  // botsp entries like "2xØ18": lower-casing turns Ø into ø, which is then removed, leaving "2x18"
  // → bn 2, bd 18. The count is rounded.
  for(int i=0;i<bsp.Length&&i<nSpan;i++){var t=bsp[i].ToLowerInvariant().Replace("ø","").Split('x');if(t.Length==2&&Num(t[0],out var n)&&Num(t[1],out var d)&&n>=1&&d>0){p["bn"+i]=Math.Round(n);p["bd"+i]=d;}}
  var gdm=it.TS("goidam").Split(ListSep,StringSplitOptions.RemoveEmptyEntries);
  // goidam holds one height per support; only positive values are kept.
  for(int i=0;i<gdm.Length&&i<=nSpan;i++)if(Num(gdm[i],out var hg)&&hg>0)p["gd"+i]=hg;
  int nGc=0;
  // Entries are "x/width/count[/name]". nGc counts only accepted entries, so gc0, gc1… stay
  // contiguous even when some entries are rejected.
  foreach(var e in it.TS("daigc").Split(ListSep,StringSplitOptions.RemoveEmptyEntries)){
    var t=e.Split('/');
    if(t.Length>=3&&Num(t[0],out var x)&&Num(t[1],out var wd)&&Num(t[2],out var n)&&n>=1){
      // A negative width is stored as 0, and the count is rounded.
      p["gc"+nGc+"x"]=x;p["gc"+nGc+"w"]=Math.Max(0,wd);p["gc"+nGc+"n"]=Math.Round(n);
      // An optional non-blank name is turned into a number by BeamCalc.NameHash, because the
      // dictionary holds only doubles.
      if(t.Length>3&&t[3].Trim().Length>0)p["gc"+nGc+"h"]=BeamCalc.NameHash(t[3]);
      nGc++;
    }
  }
  // The count key is written only when something was accepted; otherwise it stays removed.
  if(nGc>0)p["gcN"]=nGc;
  int nBs=0;
  // them entries are "T|B<n>x<d>:x1:x2[:layer]". Upper-casing maps ø to Ø, so 'X', '*', 'Ø' and
  // '×' all split count from diameter.
  foreach(var e in it.TS("them").Split(ListSep,StringSplitOptions.RemoveEmptyEntries)){
    var t=e.Split(':'); if(t.Length<3)continue;
    string h=t[0].Trim().ToUpperInvariant(); if(h.Length<2||h[0]!='T'&&h[0]!='B')continue;
    var nd=h.Substring(1).Split(new[]{'X','*','Ø','×'},StringSplitOptions.RemoveEmptyEntries);
    double lay=1;
    // Accepts n ≥ 1, d ≥ 6 and a bar at least 50 long.
    if(nd.Length==2&&Num(nd[0],out var n)&&Num(nd[1],out var d)&&n>=1&&d>=6&&Num(t[1],out var x1)&&Num(t[2],out var x2)&&Math.Abs(x2-x1)>=50){
      // A layer that is missing, unparsable or below 1 becomes 1.
      if(t.Length>3&&(!Num(t[3],out lay)||lay<1))lay=1;
      p["bs"+nBs+"t"]=h[0]=='T'?1:0;
      p["bs"+nBs+"n"]=Math.Round(n);
      p["bs"+nBs+"d"]=d;
      p["bs"+nBs+"a"]=Math.Min(x1,x2);
      p["bs"+nBs+"b"]=Math.Max(x1,x2);
      // The layer is stored as 1 or 2 only: "B3Ø20:3500:1000:2" gives t 0, n 3, d 20, a 1000, b
      // 3500, l 2.
      p["bs"+nBs+"l"]=lay>=1.5?2:1;
      nBs++;
    }
  }
  if(nBs>0)p["bsN"]=nBs;
  int nHd=0;
  foreach(var e in it.TS("hadinh").Split(ListSep,StringSplitOptions.RemoveEmptyEntries)){
    var t=e.Split('/'); double len=0;
    // hadinh entries are "x1/x2/z[/len]"; z must be positive and the ends at least 50 apart. They
    // are stored ordered, and a bad len becomes 0.
    if(t.Length>=3&&Num(t[0],out var x1)&&Num(t[1],out var x2)&&Num(t[2],out var z)&&z>0&&Math.Abs(x2-x1)>=50){
      if(t.Length>3&&(!Num(t[3],out len)||len<0))len=0;
      p["hd"+nHd+"a"]=Math.Min(x1,x2);p["hd"+nHd+"b"]=Math.Max(x1,x2);p["hd"+nHd+"z"]=z;p["hd"+nHd+"l"]=len;
      nHd++;
    }
  }
  if(nHd>0)p["hdN"]=nHd;
  int nVb=0;
  foreach(var e in it.TS("vaibo").Split(ListSep,StringSplitOptions.RemoveEmptyEntries)){
    var t=e.Split('/'); double len=0,sp=0;
    // vaibo entries are "x/width/nxd[/len[/spacing]]". The width must be positive, and len or
    // spacing become 0 when they are bad or negative.
    if(t.Length>=3&&Num(t[0],out var x)&&Num(t[1],out var wd)&&wd>0){
      var nd=t[2].ToUpperInvariant().Split(new[]{'X','*','Ø','×'},StringSplitOptions.RemoveEmptyEntries);
      if(nd.Length==2&&Num(nd[0],out var n)&&Num(nd[1],out var d)&&n>=1&&d>=6){
        if(t.Length>3&&(!Num(t[3],out len)||len<0))len=0;
        if(t.Length>4&&(!Num(t[4],out sp)||sp<0))sp=0;
        p["vb"+nVb+"x"]=x;p["vb"+nVb+"w"]=wd;p["vb"+nVb+"n"]=Math.Round(n);p["vb"+nVb+"d"]=d;p["vb"+nVb+"l"]=len;p["vb"+nVb+"s"]=sp;
        nVb++;
      }
    }
  }
  if(nVb>0)p["vbN"]=nVb;
  int nDc=0;
  foreach(var e in it.TS("dcat").Split(ListSep,StringSplitOptions.RemoveEmptyEntries)){
    var t=e.Split('/'); double z=0;
    // dcat entries are "x/b/h[/z]" with positive b and h. z may be any parsed value, including
    // negative, and defaults to 0.
    if(t.Length>=3&&Num(t[0],out var x)&&Num(t[1],out var bw)&&Num(t[2],out var hh)&&bw>0&&hh>0){
      if(t.Length>3&&!Num(t[3],out z))z=0;
      p["dpc"+nDc+"x"]=x;p["dpc"+nDc+"b"]=bw;p["dpc"+nDc+"h"]=hh;p["dpc"+nDc+"z"]=z;
      nDc++;
    }
  }
  if(nDc>0)p["dpcN"]=nDc;
}
/// <summary>Bỏ thanh có số lượng/chiều dài 0, đánh số thanh, tính thể tích cấu kiện từ kích thước và tổng khối lượng thép.</summary>
static Res Finish(Res r){
  // Bars with no count or no length are removed before numbering, so marks run 1..n without gaps.
  r.Bars=r.Bars.Where(b=>b.N>0&&b.Len>0).ToList();
  for(int i=0;i<r.Bars.Count;i++)r.Bars[i].No=i+1;
  // Null dims are skipped in the product, so {perimeter, null, height} yields an area while three
  // dims yield a volume. Parts without Dims keep the V they were given.
  foreach(var pt in r.Parts)if(pt.Dims!=null){double v=1;foreach(var x in pt.Dims)if(x.HasValue)v*=x.Value;pt.V=v;}
  // Total mass is the sum of each bar's KgPer.
  r.Kg=r.Bars.Sum(b=>b.KgPer);
  return r;
}
/// <summary>Tính theo loại cấu kiện; loại không nhận ra được tính như đài cọc (bổ sung tham số mặc định).</summary>
public static Res Run(string type,Dictionary<string,double> p){
  // The Ctx.Mode(true) scope is disposed once the builder returns, so it covers only that call.
  if(type=="dam"){using(Ctx.Mode(true))return BeamCalc.Run(p,SpansOf(p));}
  if(Defs.IsBody(type)){using(Ctx.Mode(true))return BodyCalc.Run(type,p);}
  if(type=="giang")return Giang(p);
  if(type=="cocbt")return CocBT(p);
  if(type=="don")return Don(p);
  if(type=="bang")return Bang(p);
  // Any other type is treated as a pile cap. Missing keys are filled from the "coc" defaults,
  // which writes into the caller's dictionary.
  foreach(var kv in Defs.Def("coc"))if(!p.ContainsKey(kv.Key))p[kv.Key]=kv.Value;
  return Coc(p);
}
/// <summary>Độ dịch của nhóm nối cao: kKhe&gt;0 → lap + kKhe·d, ngược lại theo Tcvn.StaggerShift.</summary>
public static double ShiftOf(Dictionary<string,double> p,double lap,double d){var kr=PadShape.Pv(p,"kKhe",0);return kr>0?lap+kr*d:Tcvn.StaggerShift(lap);}
/// <summary>Thép chờ cổ móng. Khi Tcvn.Stagger chia 2 nhóm nối so le (nhóm cao dịch thêm ShiftOf). n&lt;0 lấy số thanh cổ móng.</summary>
static void DowelBars(Res r,Dictionary<string,double> p,double inFooting,double dc,int n=-1,string k1="nk",string k2="nk2",string sfx=""){
  // The lap is Tcvn.ColLap(dc) plus an optional extra hCho. A negative n means "use the neck bar
  // count", which needs r.Nb to be set first.
  double lap=Tcvn.ColLap(dc)+PadShape.Pv(p,"hCho",0); if(n<0)n=r.Nb.N;
  double kr=PadShape.Pv(p,"kKhe",0); string gnc=kr>0?"so le Llap + "+I(kr)+"d":"so le 1,3 Llap";
  // The first group takes the extra bar: 7 bars split 4 low and 3 high. The high group is longer
  // by ShiftOf, so its splices sit above the low ones.
  if(Tcvn.Stagger&&n>1){int n1=(n+1)/2,n2=n-n1; double sh=ShiftOf(p,Tcvn.ColLap(dc),dc);
    r.Bars.Add(MkBar(k1,"Thép dọc cổ móng"+sfx+" (nhóm nối thấp)",dc,"L",new[]{inFooting+lap,p["chan"]},n1,LabN(n1,dc)));
    r.Bars.Add(MkBar(k2,"Thép dọc cổ móng"+sfx+" (nhóm nối cao, "+gnc+")",dc,"L",new[]{inFooting+sh+lap,p["chan"]},n2,LabN(n2,dc)));
  }else r.Bars.Add(MkBar(k1,"Thép dọc cổ móng"+sfx,dc,"L",new[]{inFooting+lap,p["chan"]},n,LabN(n,dc)));
}
/// <summary>Móng đơn: đế hộp + phần vát lăng trụ cụt, cổ móng, thép lưới đáy/trên, thép chờ và đai cổ.</summary>
static Res Don(Dictionary<string,double> p){
  // Base geometry: h1 is the straight block height, capped at h, and hv = h-h1 is the sloped part.
  double a=Ctx.G("a"),c=Ctx.G("c"),tl=Ctx.G("tl"),el=Ctx.G("el"); Ctx.G("kLap");
  double A=p["A"],B=p["B"],h=p["h"],h1=Math.Min(p["h1"],h),hv=h-h1,ex=p["ex"],ey=p["ey"];
  // The top platform is the column footprint widened by dv and clipped to the base. A=2000,
  // bc=400, ex=0, dv=50 gives x0=-250, x1=250, a0=500.
  double x0=Math.Max(-A/2,ex-p["bc"]/2-p["dv"]),x1=Math.Min(A/2,ex+p["bc"]/2+p["dv"]);
  double y0=Math.Max(-B/2,ey-p["hc"]/2-p["dv"]),y1=Math.Min(B/2,ey+p["hc"]/2+p["dv"]);
  double a0=x1-x0,b0=y1-y0;
  // Neck height is the level difference, converted from m to mm, minus the base depth: 1.5 and 0
  // with h 500 give 1000. A negative result becomes 0.
  double hc=Math.Max(0,Math.Round((p["cotCo"]-p["cotDay"])*1000-h));
  var r=new Res{Hc=hc,H1=h1,A0=a0,B0=b0,Xt0=x0,Xt1=x1,Yt0=y0,Yt1=y1,Nb=Neck(p)};
  // Bars along X are counted across B and bars along Y across A. Both run A-2a or B-2a between
  // covers, with moc legs.
  r.Bars.Add(MkBar("b1","Thép đáy phương X",p["d1"],"U",new[]{p["moc"],A-2*a,p["moc"]},Cnt(B-2*a,p["s1"]),Lab(p["d1"],p["s1"])));
  r.Bars.Add(MkBar("b2","Thép đáy phương Y",p["d2"],"U",new[]{p["moc"],B-2*a,p["moc"]},Cnt(A-2*a,p["s2"]),Lab(p["d2"],p["s2"])));
  if(p["top"]>0){
    r.Bars.Add(MkBar("t1","Thép trên phương X",p["d3"],"Un",new[]{p["mocT"],A-2*a,p["mocT"]},Cnt(B-2*a,p["s3"]),Lab(p["d3"],p["s3"])));
    r.Bars.Add(MkBar("t2","Thép trên phương Y",p["d3"],"Un",new[]{p["mocT"],B-2*a,p["mocT"]},Cnt(A-2*a,p["s3"]),Lab(p["d3"],p["s3"])));
  }
  // Height of the dowel foot above the underside, taken as cover plus both bottom-mesh diameters.
  double bot=a+p["d1"]+p["d2"];
  // The dowel embedment runs from the neck top (h+hc above the underside) down to that foot.
  DowelBars(r,p,h+hc-bot,p["dc"]);
  // Stirrups at spacing sd along the neck beyond the first 50, plus two more: hc 1000, sd 200
  // gives floor(4.75)+1+2 = 7. A neck of 50 or less gets 2.
  int nSt=(hc>50?(int)Math.Floor((hc-50)/p["sd"])+1:0)+2;
  // p["hc"] here is the column depth, not the local neck height hc.
  r.Bars.Add(MkBar("st","Thép đai cổ móng",p["dd"],"O",new[]{p["bc"]-2*c,p["hc"]-2*c},nSt,Lab(p["dd"],p["sd"])));
  r.Parts.Add(new Part{Code="BTL",Name="Bê tông lót",Dims=new double?[]{mm(A+2*el),mm(B+2*el),mm(tl)}});
  r.Parts.Add(new Part{Code="BTM",Name="Đế móng, phần hộp",Dims=new double?[]{mm(A),mm(B),mm(h1)}});
  // Prismoid volume of the sloped part, with mm³/1e9 giving m³. A=B=2000, a0=b0=500, hv=300 gives
  // 50·(4e6+0.25e6+6.25e6)/1e9 = 0.525.
  if(hv>0)r.Parts.Add(new Part{Code="BTM",Name="Đế móng, phần vát (lăng trụ cụt)",V=hv/6*(A*B+a0*b0+(A+a0)*(B+b0))/1e9});
  if(hc>0)r.Parts.Add(new Part{Code="BTM",Name="Cổ móng",Dims=new double?[]{mm(p["bc"]),mm(p["hc"]),mm(hc)}});
  r.Parts.Add(new Part{Code="VK",Name="Thành đế móng",Dims=new double?[]{mm(2*(A+B)),null,mm(h1)}});
  if(hv>0){
    // For each side: the horizontal run from platform edge to base edge, then the outer and inner
    // edge widths.
    var sides=new[]{new[]{B/2-y1,A,a0},new[]{y0+B/2,A,a0},new[]{A/2-x1,B,b0},new[]{x0+A/2,B,b0}};
    double vert=0,slope=0;
    // A run under 1 mm means the platform reaches the edge, so that face is vertical; other faces
    // count their sloped area, using the mean width times the slant height.
    foreach(var sd in sides){double w=(sd[1]+sd[2])/2; if(sd[0]<1)vert+=w*hv; else slope+=w*Math.Sqrt(sd[0]*sd[0]+hv*hv);}
    if(vert>0)r.Parts.Add(new Part{Code="VK",Name="Thành đứng phần vát (phía lệch tâm)",V=vert/1e6});
    if(Ctx.G("vkVat")>0&&slope>0)r.Parts.Add(new Part{Code="VK",Name="Mặt vát đế móng",V=slope/1e6});
  }
  if(hc>0)r.Parts.Add(new Part{Code="VK",Name="Cổ móng",Dims=new double?[]{mm(2*(p["bc"]+p["hc"])),null,mm(hc)}});
  // Lean-concrete formwork perimeter grows by el on every side, which gives the 4·el term.
  if(Ctx.G("vkLot")>0)r.Parts.Add(new Part{Code="VKL",Name="Thành bê tông lót",Dims=new double?[]{mm(2*(A+B+4*el)),null,mm(tl)}});
  return Finish(r);
}
/// <summary>Diện tích tiết diện móng băng: bản + phần vát hai cánh + sườn.</summary>
public static double StripArea(Dictionary<string,double> p){
  // Without a rib (bs 0) the haunch term spans the full width B.
  bool rib=p["bs"]>0; double h2=Math.Max(p["h1"],p["h2"]);
  // Slab, two haunch triangles, and the rib above h1. B 1200, h1 300, h2 400, bs 400, H 800 gives
  // 360000+40000+200000 = 600000 mm².
  return p["B"]*p["h1"]+(p["B"]-p["bs"])*(h2-p["h1"])/2+(rib?p["bs"]*(Math.Max(p["H"],h2)-p["h1"]):0);
}
/// <summary>Đoạn thẳng của thép sườn trong phần mở rộng đầu móng (0 khi sườn bị rút ngắn rbL/rbR).</summary>
public static double RibStraight(Dictionary<string,double> p){
  p.TryGetValue("rbL",out var rl); p.TryGetValue("rbR",out var rr);
  // rbL and rbR read as 0 when missing. Shortening either end removes the straight part; otherwise
  // it is the end extension less cover and half the rib width.
  return rl>1||rr>1?0:Math.Max(0,p["ext"]-Ctx.G("c")-p["bs"]/2);
}
public static double RibLegMax(Dictionary<string,double> p)=>Math.Max(p["H"],p["h2"])-2*Ctx.G("c")-50;
/// <summary>Đoạn bẻ neo thép sườn: neo nhập tay, hoặc tự tính theo neo có bẻ, giới hạn bởi chiều cao sườn, làm tròn 10.</summary>
public static double RibNeo(Dictionary<string,double> p,double d){
  if(p["neo"]>0)return p["neo"];
  // The bend needed beyond the straight part is at least 10d and is capped at the rib leg limit
  // (itself at least 10d), then rounded up to 10. With a need of 527 and a cap of 650, the result
  // is 530.
  return Math.Ceiling(Math.Min(Math.Max(10*d,Tcvn.AnchorBent(d,null)-RibStraight(p)),Math.Max(10*d,RibLegMax(p)))/10)*10;
}
/// <summary>Móng băng: bản móng (có vát) và sườn tuỳ chọn, lệch tâm es.</summary>
static Res Bang(Dictionary<string,double> p){
  double a=Ctx.G("a"),c=Ctx.G("c"),tl=Ctx.G("tl"),el=Ctx.G("el");
  double L=p["L"],B=p["B"],bs=p["bs"],h1=p["h1"];
  bool rib=bs>0;
  double h2=Math.Max(h1,p["h2"]),hRib=rib?Math.Max(p["H"],h2):h2,wing=(B-bs)/2;
  double es=p.ContainsKey("es")?p["es"]:0;
  // Wing widths either side of the rib after the eccentricity: B 1200, bs 400, es 100 gives wl 500
  // and wr 300. Each is clamped at 0.
  double wl=Math.Max(0,B/2+es-bs/2),wr=Math.Max(0,B/2-es-bs/2);
  p.TryGetValue("rbL",out var rbL); p.TryGetValue("rbR",out var rbR);
  // The rib shrinks by the end cut-backs but never drops below 200.
  double Lr=rib?Math.Max(200,L-rbL-rbR):L;
  var r=new Res{Rib=rib,H2=h2,H=hRib,Wing=wing,WL=wl,WR=wr};
  r.Bars.Add(MkBar("b1","Thép ngang bản móng",p["d1"],"U",new[]{p["moc"],B-2*a,p["moc"]},Cnt(L-2*a,p["s1"]),Lab(p["d1"],p["s1"])));
  // With a rib, distribution bars sit only on each wing, inside a and another 50; without one,
  // they span B-2a.
  r.N2L=rib?Cnt(wl-a-50,p["s2"]):0; r.N2R=rib?Cnt(wr-a-50,p["s2"]):0;
  int n2=rib?r.N2L+r.N2R:Cnt(B-2*a,p["s2"]);
  r.Bars.Add(MkBar("b2","Thép dọc phân bố bản",p["d2"],"I",new[]{L-2*a},n2,Lab(p["d2"],p["s2"])));
  // Stirrup height runs from the rib top down to the bottom mesh, less cover, a and d1.
  double hSt=hRib-a-p["d1"]-c;
  if(rib){
    double n3=RibNeo(p,p["d3"]),n4=RibNeo(p,p["d4"]);
    r.Bars.Add(MkBar("r3","Thép dưới sườn móng",p["d3"],"U",new[]{n3,Lr-2*c,n3},p["n3"],LabN(p["n3"],p["d3"])));
    r.Bars.Add(MkBar("r4","Thép trên sườn móng",p["d4"],"Un",new[]{n4,Lr-2*c,n4},p["n4"],LabN(p["n4"],p["d4"])));
    if(p["nG"]>0)r.Bars.Add(MkBar("rg","Thép giá sườn móng",p["dG"],"I",new[]{Lr-2*c},p["nG"],LabN(p["nG"],p["dG"])));
    // Stirrups are counted over the rib length less 100.
    int nSt=Cnt(Lr-100,p["sd"]);
    r.Bars.Add(MkBar("st","Thép đai sườn móng",p["dd"],"O",new[]{bs-2*c,hSt},nSt,Lab(p["dd"],p["sd"])));
    // With four legs (nh 4), an inner closed stirrup a third of the clear width plus one bar
    // diameter is added with the same count.
    if((int)p["nh"]==4)r.Bars.Add(MkBar("st2","Thép đai trong sườn",p["dd"],"O",new[]{(bs-2*c)/3+p["d3"],hSt},nSt,Lab(p["dd"],p["sd"])));
  }
  double F=StripArea(p); r.F=F;
  r.Parts.Add(new Part{Code="BTL",Name="Bê tông lót",Dims=new double?[]{mm(L+2*el),mm(B+2*el),mm(tl)}});
  r.Parts.Add(new Part{Code="BTM",Name="Bản móng",Dims=new double?[]{mm(L),mm(B),mm(h1)}});
  if(h2>h1)r.Parts.Add(new Part{Code="BTM",Name="Phần vát bản móng (2 bên)",Dims=new double?[]{mm(L),mm(wing),mm(h2-h1)}});
  if(rib)r.Parts.Add(new Part{Code="BTM",Name="Sườn móng"+(Lr<L-1?" (dài "+I(Lr)+")":""),Dims=new double?[]{mm(Lr),mm(bs),mm(hRib-h1)}});
  // Under a shortened rib, the haunch strip of width bs is filled as its own block over the length
  // L-Lr.
  if(rib&&Lr<L-1&&h2>h1)r.Parts.Add(new Part{Code="BTM",Name="Bản móng dưới đoạn không có sườn",Dims=new double?[]{mm(L-Lr),mm(bs),mm(h2-h1)}});
  r.Parts.Add(new Part{Code="VK",Name="Thành bản móng (2 bên)",Dims=new double?[]{mm(2*L),null,mm(h1)}});
  int nSide=0; double edge=0;
  // A wing under 1 mm means that rib face is flush with the slab edge, so formwork there takes the
  // full rib height above h1.
  foreach(var w in rib?new[]{wl,wr}:new double[0]){if(w>=1)nSide++;else edge+=hRib-h1;}
  // Rib sides with a wing only need formwork above the haunch, hRib-h2, over the rib length.
  if(rib&&hRib>h2&&nSide>0)r.Parts.Add(new Part{Code="VK",Name="Thành sườn móng ("+nSide+" bên)",Dims=new double?[]{mm(nSide*Lr),null,mm(hRib-h2)}});
  if(edge>0)r.Parts.Add(new Part{Code="VK",Name="Thành sườn sát mép (phía lệch tâm)",Dims=new double?[]{mm(Lr),null,mm(edge)}});
  if(Ctx.G("vkVat")>0&&h2>h1)
    foreach(var w in rib?new[]{wl,wr}:new[]{B/2+es,B/2-es})
      if(w>=1)r.Parts.Add(new Part{Code="VK",Name="Mặt vát bản móng (cánh "+I(w)+")",Dims=new double?[]{mm(L),null,mm(Math.Sqrt(w*w+(h2-h1)*(h2-h1)))}});
  // Both end faces of the strip in m², from the section area F in mm².
  r.Parts.Add(new Part{Code="VK",Name="Hai đầu móng (2 × tiết diện)",V=2*F/1e6});
  if(Ctx.G("vkLot")>0)r.Parts.Add(new Part{Code="VKL",Name="Thành bê tông lót",Dims=new double?[]{mm(2*(L+B+4*el)),null,mm(tl)}});
  return Finish(r);
}
/// <summary>Đài cọc chữ nhật hoặc vát góc, cổ móng (có thể thêm cột thứ 2) và cọc.</summary>
static Res Coc(Dictionary<string,double> p){
  double a=Ctx.G("a"),c=Ctx.G("c"),tl=Ctx.G("tl"),el=Ctx.G("el"); Ctx.G("kLap");
  double A=p["A"],B=p["B"],H=p["H"];
  double hc=Math.Max(0,Math.Round((p["cotCo"]-p["cotDay"])*1000-H));
  var r=new Res{Hc=hc,H1=H,Nb=Neck(p),Piles=PilePos(p)};
  // PadShape.Cut selects the cut-corner outline; its meshes and perimeter bars come from PadShape
  // instead of plain rectangles.
  bool cut=PadShape.Cut(p);
  if(cut){
    PadShape.Mesh(r,p,"b1","Thép đáy đài phương X",p["d1"],p["s1"],"U",p["moc"],true,Lab(p["d1"],p["s1"]));
    PadShape.Mesh(r,p,"b2","Thép đáy đài phương Y",p["d2"],p["s2"],"U",p["moc"],false,Lab(p["d2"],p["s2"]));
    if(p["top"]>0){
      PadShape.Mesh(r,p,"t1","Thép trên đài phương X",p["d3"],p["s3"],"Un",p["mocT"],true,Lab(p["d3"],p["s3"]));
      PadShape.Mesh(r,p,"t2","Thép trên đài phương Y",p["d3"],p["s3"],"Un",p["mocT"],false,Lab(p["d3"],p["s3"]));
    }
    // The side bar loops the outline inset by the cover a, with one lap (P shape).
    if(p["nS"]>0)r.Bars.Add(MkBar("sd","Thép cấu tạo mặt bên (vòng theo chu vi đài)",p["dS"],"P",new[]{PadShape.Perim(PadShape.Outline(p,-a))},p["nS"],LabN(p["nS"],p["dS"])));
  }else{
    r.Bars.Add(MkBar("b1","Thép đáy đài phương X",p["d1"],"U",new[]{p["moc"],A-2*a,p["moc"]},Cnt(B-2*a,p["s1"]),Lab(p["d1"],p["s1"])));
    r.Bars.Add(MkBar("b2","Thép đáy đài phương Y",p["d2"],"U",new[]{p["moc"],B-2*a,p["moc"]},Cnt(A-2*a,p["s2"]),Lab(p["d2"],p["s2"])));
    if(p["top"]>0){
      r.Bars.Add(MkBar("t1","Thép trên đài phương X",p["d3"],"Un",new[]{p["mocT"],A-2*a,p["mocT"]},Cnt(B-2*a,p["s3"]),Lab(p["d3"],p["s3"])));
      r.Bars.Add(MkBar("t2","Thép trên đài phương Y",p["d3"],"Un",new[]{p["mocT"],B-2*a,p["mocT"]},Cnt(A-2*a,p["s3"]),Lab(p["d3"],p["s3"])));
    }
    if(p["nS"]>0)r.Bars.Add(MkBar("sd","Thép cấu tạo mặt bên",p["dS"],"R",new[]{A-2*a,B-2*a},p["nS"],LabN(p["nS"],p["dS"])));
  }
  // The dowel foot uses the cap's own bottom cover aDay rather than the global a.
  double bot=p["aDay"]+p["d1"]+p["d2"];
  DowelBars(r,p,H+hc-bot,p["dc"]);
  int nSt=(hc>50?(int)Math.Floor((hc-50)/p["sd"])+1:0)+2;
  r.Bars.Add(MkBar("st","Thép đai cổ móng",p["dd"],"O",new[]{p["bc"]-2*c,p["hc"]-2*c},nSt,Lab(p["dd"],p["sd"])));
  if(PadShape.Col2(p)){
    r.Nb2=PadShape.Neck2(p);
    // Second-column dowels reuse the same embedment and take their count from Nb2, with distinct
    // keys so marks stay separate.
    DowelBars(r,p,H+hc-bot,p["dc2"],r.Nb2.N,"nk3","nk4"," cột 2");
    r.Bars.Add(MkBar("st2","Thép đai định vị thép chờ cột 2",p["dd"],"O",new[]{p["bc2"]-2*c,p["hc2"]-2*c},nSt,Lab(p["dd"],p["sd"])));
  }
  // A positive shape gives a round pile label "D…"; otherwise a square section "…x…".
  string pile=p["shape"]>0?"Cọc D"+I(p["Dc"]):"Cọc BTCT "+I(p["Dc"])+"x"+I(p["Dc"]);
  if(cut){
    var ol=PadShape.Outline(p,0); double ar=PadShape.Area(ol),pe=PadShape.Perim(ol);
    // The lean concrete follows the outline offset outward by el; area in mm² times tl in mm, /1e9
    // gives m³.
    r.Parts.Add(new Part{Code="BTL",Name="Bê tông lót (đài vát góc)",V=PadShape.Area(PadShape.Outline(p,el))*tl/1e9});
    r.Parts.Add(new Part{Code="BTM",Name="Đài cọc vát góc (diện tích "+(ar/1e6).ToString("0.000",IC)+" m² × cao)",V=ar*H/1e9});
    if(hc>0)r.Parts.Add(new Part{Code="BTM",Name="Cổ móng",Dims=new double?[]{mm(p["bc"]),mm(p["hc"]),mm(hc)}});
    r.Parts.Add(new Part{Code="VK",Name="Thành đài cọc (theo chu vi "+(pe/1000).ToString("0.00",IC)+" m)",V=pe*H/1e6});
  }else{
    r.Parts.Add(new Part{Code="BTL",Name="Bê tông lót",Dims=new double?[]{mm(A+2*el),mm(B+2*el),mm(tl)}});
    r.Parts.Add(new Part{Code="BTM",Name="Đài cọc",Dims=new double?[]{mm(A),mm(B),mm(H)}});
    if(hc>0)r.Parts.Add(new Part{Code="BTM",Name="Cổ móng",Dims=new double?[]{mm(p["bc"]),mm(p["hc"]),mm(hc)}});
    r.Parts.Add(new Part{Code="VK",Name="Thành đài cọc",Dims=new double?[]{mm(2*(A+B)),null,mm(H)}});
  }
  if(hc>0)r.Parts.Add(new Part{Code="VK",Name="Cổ móng",Dims=new double?[]{mm(2*(p["bc"]+p["hc"])),null,mm(hc)}});
  if(Ctx.G("vkLot")>0)r.Parts.Add(new Part{Code="VKL",Name="Thành bê tông lót",Dims=new double?[]{mm(2*(A+B+4*el)),null,mm(tl)}});
  // The single dim Lc gives V = pile length in m, and K carries the number of piles per cap.
  r.Parts.Add(new Part{Code="COC",Name=pile+", L = "+p["Lc"].ToString("0.##",IC)+" m ("+r.Piles.Count+" cọc/đài)",Dims=new double?[]{p["Lc"]},K=r.Piles.Count});
  return Finish(r);
}
/// <summary>Gom các đoạn giằng thẳng hàng (cùng phương, cùng tuyến) thành tuyến liên tục; khe giữa hai đoạn ≤ 50 thì nối.</summary>
public static List<GRun> GiangRuns(IEnumerable<StripInst> inst,double tru){
  var segs=inst.Select(s=>{
    double ux=Math.Cos(s.Rot),uy=Math.Sin(s.Rot);
    // Direction is normalised to point right, or up when vertical, so segments rotated by 180°
    // share a line and an along-axis.
    if(ux< -1e-9||Math.Abs(ux)<1e-9&&uy<0){ux=-ux;uy=-uy;}
    // along is the centre position on the line and off the perpendicular offset. Each end is
    // extended by tru before grouping.
    double along=s.X*ux+s.Y*uy,off=-s.X*uy+s.Y*ux,half=s.L/2+tru;
    return new{ux,uy,off,a=along-half,b=along+half,s.L};
  }).ToList();
  var runs=new List<GRun>();
  // Groups by angle in half-degree steps and offset in 100 mm buckets. An offset of 140 falls in
  // bucket 1 and one of 160 in bucket 2.
  foreach(var grp in segs.GroupBy(q=>Math.Round(Math.Atan2(q.uy,q.ux)*180/Math.PI*2).ToString()+"|"+Math.Round(q.off/100).ToString())){
    GRun cur=null; double lastB=double.MinValue,lastEnd=0;
    foreach(var h in grp.OrderBy(q=>q.a)){
      // A new run starts when the next extended start is more than 50 past the previous extended
      // end; overlapping or touching segments join.
      if(cur==null||h.a-lastB>50){cur=new GRun();runs.Add(cur);}
      else cur.G.Add(Math.Max(0,h.a+tru-lastEnd));
      // The recorded gap is between the unextended ends: with tru 200, a previous end at 5000 and
      // a next start at 5300, the gap is 300.
      cur.S.Add(h.L); lastB=h.b; lastEnd=h.b-tru;
    }
  }
  return runs;
}
/// <summary>Ghi các tuyến giằng phẳng vào tham số (_gr, _g…n/s/p) và L = tổng chiều dài đoạn.</summary>
public static void SetGiangRuns(Dictionary<string,double> p,List<GRun> runs){
  // Clears every "_g" key, including "_gr", so fewer runs leave nothing stale.
  foreach(var k in p.Keys.Where(k=>k.StartsWith("_g")).ToList())p.Remove(k);
  // L holds segment lengths only, without gaps; GRun.Len includes the gaps.
  p["_gr"]=runs.Count; p["L"]=runs.Sum(r=>r.S.Sum());
  for(int i=0;i<runs.Count;i++){
    p["_g"+i+"n"]=runs[i].S.Count;
    for(int j=0;j<runs[i].S.Count;j++)p["_g"+i+"s"+j]=runs[i].S[j];
    for(int j=0;j<runs[i].G.Count;j++)p["_g"+i+"p"+j]=runs[i].G[j];
  }
}
/// <summary>
/// Reads back what SetGiangRuns wrote. Without "_gr" it returns no runs, and each run needs its n,
/// s and p keys present.
/// </summary>
public static List<GRun> GiangRunsOf(Dictionary<string,double> p){
  var runs=new List<GRun>(); if(!p.TryGetValue("_gr",out var nr))return runs;
  for(int i=0;i<(int)nr;i++){
    var g=new GRun(); int n=(int)p["_g"+i+"n"];
    // Gap j-1 lies between segments j-1 and j, so a run of n segments gets n-1 gaps.
    for(int j=0;j<n;j++){g.S.Add(p["_g"+i+"s"+j]);if(j>0)g.G.Add(p["_g"+i+"p"+(j-1)]);}
    runs.Add(g);
  }
  return runs;
}
/// <summary>Thép dọc giằng tổng hợp cho mọi tuyến: neo hai đầu (hoặc bẻ móc trong giằng đỡ), nối khi vượt Lmax.</summary>
static Bar GiangLong(string key,string what,double d,double n,double neo,List<GRun> runs,int nGoi=0,double goiL=0){
  double lmax=Ctx.G("Lmax"),net=0,tot=0; int nl=0;
  foreach(var run in runs){
    // Each run spans segments plus gaps. Ends resting on a supporting tie beam take goiL and the
    // others take neo: a 14000 run with neo 600 and nGoi 0 gives 15200.
    double len=run.Len+(2-nGoi)*neo+nGoi*goiL;
    // Splices per run: with Lmax 11700, 15200 needs 1.
    int k=len>lmax?(int)Math.Ceiling(len/lmax)-1:0;
    net+=len; tot+=len+k*Tcvn.Lap(d); nl+=k;
  }
  var b=MkBar(key,what+" (tổng "+runs.Count+" tuyến"+(nl>0?", "+nl+" mối nối":"")+(nGoi>0?", "+nGoi+" đầu/tuyến bẻ móc trong giằng đỡ":"")+")",d,"I",new[]{1000.0},n,LabN(n,d));
  // Dims carries the total without laps, and Len carries the total with laps used for mass.
  b.Dims=new[]{(int)Math.Round(net)}; b.Len=(int)Math.Round(tot); b.Nl=nl;
  return b;
}
/// <summary>
/// A manual neo wins; otherwise Tcvn.Anchor(d,true,null).
/// </summary>
public static double GNeo(Dictionary<string,double> p,double d)=>p["neo"]>0?p["neo"]:Tcvn.Anchor(d,true,null);
/// <summary>Số đầu giằng gối lên giằng đỡ: goiG 3 = hai đầu, 1/2 = một đầu.</summary>
public static int GoiN(Dictionary<string,double> p){int g=(int)Math.Round(PadShape.Pv(p,"goiG",0));return g==3?2:g==1||g==2?1:0;}
/// <summary>Neo trong giằng đỡ: đoạn ngang st và móc leg (giới hạn trong chiều cao giằng, làm tròn 10).</summary>
public static void GiangGoi(Dictionary<string,double> p,double d,out double st,out double leg){
  double c=Ctx.G("c"),dd=p["dd"],need=p["neo"]>0?p["neo"]:Tcvn.AnchorBent(d,null);
  // The horizontal part inside the supporting beam is its width less cover and stirrup.
  st=Math.Max(0,p["b"]-c-dd);
  double cap=Math.Max(0,p["h"]-2*(c+dd)-d);
  // The hook makes up the rest of the anchorage, at least 10d, and is limited by cap.
  leg=Math.Min(cap,Math.Max(need-st,10*d));
  leg=Math.Ceiling(leg/10-1e-9)*10;
  // Rounding up may pass the cap, so it is floored: b 300, c 40, dd 8, h 400, d 16 give st 252,
  // cap 288 and leg 280.
  if(leg>cap)leg=Math.Floor(cap/10)*10;
}
static Bar GiangBarGoi(Dictionary<string,double> p,string key,string name,double d,double n,double L,bool top){
  // Called only when GoiN > 0, so g is 1, 2 or 3; both 2 and any other value are named as the
  // right end.
  int g=(int)Math.Round(PadShape.Pv(p,"goiG",0));
  GiangGoi(p,d,out var st,out var leg);
  double neo=GNeo(p,d);
  string nm=name+(g==3?" (hai đầu":g==1?" (đầu trái":" (đầu phải")+" bẻ móc "+(top?"xuống":"lên")+" trong giằng đỡ)";
  // With both ends resting, one U (Un for top bars, hooks down) spans L plus both horizontal
  // parts.
  if(g==3)return MkBar(key,nm,d,top?"Un":"U",new[]{leg,L+2*st,leg},n,LabN(n,d));
  // With one end resting, an L bar has the hook at the resting end and a straight neo at the
  // other.
  return MkBar(key,nm,d,"L",new[]{L+st+neo,leg},n,LabN(n,d));
}
/// <summary>Giằng móng tổng hợp theo các tuyến đã gom.</summary>
static Res GiangTotal(Dictionary<string,double> p,List<GRun> runs){
  double c=Ctx.G("c"),tl=Ctx.G("tl"),el=Ctx.G("el"),b=p["b"],h=p["h"];
  var segs=runs.SelectMany(x=>x.S).ToList(); double L=segs.Sum();
  var r=new Res{H=h};
  int nGoi=GoiN(p);
  GiangGoi(p,p["d1"],out var st1,out var leg1);
  GiangGoi(p,p["d2"],out var st2,out var leg2);
  r.Bars.Add(GiangLong("g1","Thép dọc trên",p["d1"],p["n1"],GNeo(p,p["d1"]),runs,nGoi,st1+leg1));
  r.Bars.Add(GiangLong("g2","Thép dọc dưới",p["d2"],p["n2"],GNeo(p,p["d2"]),runs,nGoi,st2+leg2));
  if(p["nG"]>0)r.Bars.Add(GiangLong("gg","Thép giá",p["dG"],p["nG"],0,runs));
  int nSt=0;
  // Per segment: dense zones kd at both ends (kd set, capped at s/2, or s/4) plus a sparse middle.
  // With s 4000, kd 1000, s1 100 and s2 200, this gives 2·10+9 = 29.
  foreach(var s in segs){double kd=p["kd"]>0?Math.Min(p["kd"],s/2):s/4; nSt+=2*((int)Math.Floor((kd-50)/p["s1"])+1)+Math.Max(0,(int)Math.Floor((s-2*kd)/p["s2"])-1);}
  // Wing records the dense-zone length; without kd it uses a quarter of the longest segment.
  r.Wing=p["kd"]>0?p["kd"]:segs.Max()/4;
  r.Bars.Add(MkBar("st","Thép đai giằng ("+segs.Count+" đoạn)",p["dd"],"O",new[]{b-2*c,h-2*c},nSt,"Ø"+I(p["dd"])+"a"+I(p["s1"])+"/a"+I(p["s2"])));
  string tag=" (tổng "+segs.Count+" đoạn, "+(L/1000).ToString("0.00",IC)+" m)";
  if(p["lot"]>0)r.Parts.Add(new Part{Code="BTL",Name="Bê tông lót giằng"+tag,Dims=new double?[]{mm(L),mm(b+2*el),mm(tl)}});
  r.Parts.Add(new Part{Code="BTM",Name="Giằng móng"+tag,Dims=new double?[]{mm(L),mm(b),mm(h)}});
  r.Parts.Add(new Part{Code="VK",Name="Thành giằng (2 bên)"+tag,Dims=new double?[]{mm(2*L),null,mm(h)}});
  // Without lean concrete the underside needs formwork; the null height makes this an area.
  if(p["lot"]<=0)r.Parts.Add(new Part{Code="VK",Name="Đáy giằng"+tag,Dims=new double?[]{mm(L),mm(b),null}});
  return Finish(r);
}
/// <summary>Giằng móng một đoạn (hoặc theo tuyến nếu đã gom).</summary>
static Res Giang(Dictionary<string,double> p){
  // Runs collected by SetGiangRuns take priority over the single-segment L.
  var runs=GiangRunsOf(p); if(runs.Count>0)return GiangTotal(p,runs);
  double c=Ctx.G("c"),tl=Ctx.G("tl"),el=Ctx.G("el"),L=p["L"],b=p["b"],h=p["h"];
  var r=new Res{H=h};
  if(GoiN(p)>0){
    r.Bars.Add(GiangBarGoi(p,"g1","Thép dọc trên",p["d1"],p["n1"],L,true));
    r.Bars.Add(GiangBarGoi(p,"g2","Thép dọc dưới",p["d2"],p["n2"],L,false));
  }else{
    r.Bars.Add(MkBar("g1","Thép dọc trên",p["d1"],"I",new[]{L+2*GNeo(p,p["d1"])},p["n1"],LabN(p["n1"],p["d1"])));
    r.Bars.Add(MkBar("g2","Thép dọc dưới",p["d2"],"I",new[]{L+2*GNeo(p,p["d2"])},p["n2"],LabN(p["n2"],p["d2"])));
  }
  if(p["nG"]>0)r.Bars.Add(MkBar("gg","Thép giá",p["dG"],"I",new[]{L},p["nG"],LabN(p["nG"],p["dG"])));
  double kd=p["kd"]>0?Math.Min(p["kd"],L/2):L/4; r.Wing=kd;
  // Same stirrup count as per segment in GiangTotal, applied to the one length L.
  int n1=(int)Math.Floor((kd-50)/p["s1"])+1,n2=Math.Max(0,(int)Math.Floor((L-2*kd)/p["s2"])-1);
  r.Bars.Add(MkBar("st","Thép đai giằng",p["dd"],"O",new[]{b-2*c,h-2*c},2*n1+n2,"Ø"+I(p["dd"])+"a"+I(p["s1"])+"/a"+I(p["s2"])));
  if(p["lot"]>0)r.Parts.Add(new Part{Code="BTL",Name="Bê tông lót",Dims=new double?[]{mm(L),mm(b+2*el),mm(tl)}});
  r.Parts.Add(new Part{Code="BTM",Name="Giằng móng",Dims=new double?[]{mm(L),mm(b),mm(h)}});
  r.Parts.Add(new Part{Code="VK",Name="Thành giằng (2 bên)",Dims=new double?[]{mm(2*L),null,mm(h)}});
  if(p["lot"]<=0)r.Parts.Add(new Part{Code="VK",Name="Đáy giằng",Dims=new double?[]{mm(L),mm(b),null}});
  return Finish(r);
}
/// <summary>Vị trí đai dọc một đoạn cọc: dày s1 ở hai đầu (dài ld), thưa s2 ở giữa; đoạn mũi bắt đầu sau phần mũi.</summary>
public static List<double> CocDaiX(Dictionary<string,double> p,double Ld,double ld,bool tip){
  // The tip segment starts past its tip length (at most Ld/3) plus 20; other segments start at 50.
  double mui=tip?Math.Min(p["lMui"],Ld/3):0,x0=(tip?mui:30)+20;
  var xs=new List<double>();
  // Dense positions from the start over ld, then sparse ones up to ld+20 short of the end, then
  // dense ones back from Ld-20.
  for(double x=x0;x<=x0+ld;x+=p["s1"])xs.Add(x);
  for(double x=x0+ld+p["s2"];x<Ld-ld-20;x+=p["s2"])xs.Add(x);
  for(double x=Ld-20;x>=Ld-20-ld;x-=p["s1"])xs.Add(x);
  return xs;
}
/// <summary>Cọc bê tông cốt thép đúc sẵn nhiều đoạn.</summary>
static Res CocBT(Dictionary<string,double> p){
  // The pile length is converted from m to mm and split into nDoan equal segments, at least 1.
  double c=Ctx.G("c"),D=p["D"],Lc=p["Lc"]*1000; int nD=Math.Max(1,(int)p["nDoan"]); double Ld=Lc/nD;
  var r=new Res{H=Ld,Wing=Math.Min(p["ldc"],Ld/2)};
  // Eight main bars when nMain is 8; any other value gives 4.
  int nM=(int)p["nMain"]==8?8:4; double ld=r.Wing;
  // The default stirrup count repeats the per-segment dense/sparse pattern nD times. CocDaiX
  // recounts it when the tip detail is enabled.
  int n1=(int)Math.Floor(ld/p["s1"])+1,n2=Math.Max(0,(int)Math.Floor((Ld-2*ld)/p["s2"])-1),nSt=(2*n1+n2)*nD;
  if(Ctx.G("kcMongNhan")>0){
    // rr is the bar radius from the pile axis to a face-centre position; the corner bars sit at
    // rr·√2.
    double mui=Math.Min(p["lMui"],Ld/3),rr=D/2-c-p["dd"]-p["dM"]/2,lv=0.65*mui,straight=Ld-30-mui;
    // Body-segment bars cover only nD-1 segments; the tip segment gets the bent bars below.
    r.Bars.Add(MkBar("cm","Thép dọc cọc đoạn thân",p["dM"],"I",new[]{Ld-60},nM*(nD-1),LabN(nM,p["dM"])));
    var tips=nM==8?new[]{(k:"cmm",rad:rr*Math.Sqrt(2),n:4,s:" (thanh góc)"),(k:"cmm2",rad:rr,n:4,s:" (thanh giữa cạnh)")}:new[]{(k:"cmm",rad:rr*Math.Sqrt(2),n:4,s:"")};
    foreach(var u in tips){
      // The bent part spans lv along the pile and the bar's radius inward. rr 100 and lv 130 give
      // v ≈ 164 and an angle of 180-37.6 ≈ 142°.
      double v=Math.Sqrt(lv*lv+u.rad*u.rad),ang=180-Math.Atan2(u.rad,lv)*180/Math.PI;
      r.Bars.Add(MkBar(u.k,"Thép dọc cọc đoạn mũi, chụm vào mũi"+u.s,p["dM"],"V",new[]{straight,v,Math.Round(ang)},u.n,LabN(u.n,p["dM"])));
    }
    nSt=CocDaiX(p,Ld,ld,true).Count+(nD-1)*CocDaiX(p,Ld,ld,false).Count;
  }else r.Bars.Add(MkBar("cm","Thép dọc cọc",p["dM"],"I",new[]{Ld-60},nM*nD,LabN(nM,p["dM"])));
  r.Bars.Add(MkBar("cd","Thép đai cọc",p["dd"],"O",new[]{D-2*c,D-2*c},nSt,"Ø"+I(p["dd"])+"a"+I(p["s1"])+"/a"+I(p["s2"])));
  // Head meshes: nL bars per direction at spacing aL, two directions, p["nL"] layers, on 2nD-1
  // heads (3 for two segments).
  int nL=(int)Math.Floor((D-60)/p["aL"])+1,nHead=2*nD-1;
  r.Bars.Add(MkBar("cl","Lưới thép đầu cọc",p["dL"],"I",new[]{D-60},2*nL*p["nL"]*nHead,I(p["nL"])+" lớp Ø"+I(p["dL"])+"a"+I(p["aL"])));
  r.Bars.Add(MkBar("cmu","Thép mũi cọc",p["dMui"],"I",new[]{p["lMui"]+300},1,"1Ø"+I(p["dMui"])));
  r.Parts.Add(new Part{Code="BTC",Name="Bê tông cọc "+I(D)+"x"+I(D)+", "+nD+" đoạn",Dims=new double?[]{mm(Lc),mm(D),mm(D)}});
  // Side forms over the whole length on two faces plus two end faces per segment, in m².
  r.Parts.Add(new Part{Code="VKC",Name="Ván khuôn cọc (2 thành bên + 2 đầu mỗi đoạn)",V=(2*Lc*D+2*nD*D*D)/1e6});
  // Plate volume in mm³ (nHead×4 plates of D×hBM×tBM) times 7.85e-6.
  if(p["tBM"]>0&&p["hBM"]>0)r.Parts.Add(new Part{Code="BM",Name="Bản mã "+I(p["hBM"])+"x"+I(p["tBM"])+" ("+nHead+" đầu nối × 4 tấm)",V=nHead*4*D*p["hBM"]*p["tBM"]*7.85e-6});
  return Finish(r);
}
/// <summary>Cảnh báo cấu tạo theo loại cấu kiện (lớp bảo vệ, neo, khe hở thép, hình học).</summary>
public static List<string> Warnings(Mong it){
  var p=it.P; var w=new List<string>(); double a=Ctx.G("a");
  // Body types are checked entirely elsewhere, and nothing below is added for them.
  if(Defs.IsBody(it.Type))return BodyCalc.Warnings(it);
  // Cover checks run for all other types except beams and tie beams; precast piles use 35 as the
  // minimum, the rest 40.
  if(!Defs.IsBeam(it.Type)&&it.Type!="giang"){
    if(a<40)w.Add("Lớp bảo vệ đáy móng "+I(a)+" < 40 mm (TCVN 5574:2018 Bảng 19)");
    int cMin=it.Type=="cocbt"?35:40;
    if(Ctx.G("c")<cMin)w.Add("Lớp bảo vệ "+(it.Type=="cocbt"?"cọc ":"cổ, sườn móng ")+I(Ctx.G("c"))+" < "+cMin+" mm (Bảng 19)");
  }
  if(it.Type=="dam"){
    var sp=SpansOf(p);
    if(sp.Any(v=>v<=p["bc"]+200))w.Add("Có nhịp quá ngắn so với bề rộng cột");
    if(p["hs"]>=p["h"])w.Add("Chiều dày sàn lớn hơn chiều cao dầm");
    if(p["h"]>700&&p["nGia"]<=0)w.Add("Dầm cao > 700: nên có thép giá");
    using(Ctx.Mode(true)){
      double cov=Ctx.G("c")+p["dd"],minC=Tcvn.MinCover(false,false);
      if(cov+0.5<minC)w.Add("Lớp bảo vệ thép chủ dầm "+I(cov)+" < "+I(minC)+" mm (Bảng 19)");
      // The available anchorage is the column width less cover plus BeamCalc.Neo(p), compared with
      // the bent anchorage of the larger main bar.
      double dMax=Math.Max(p["dTop"],p["dBot"]),have=p["bc"]-Ctx.G("c")+BeamCalc.Neo(p),need=Tcvn.AnchorBent(dMax,null);
      if(have+0.5<need)w.Add("Neo thép Ø"+I(dMax)+" vào cột biên "+I(have)+" < "+I(need)+" mm (TCVN 5574:2018, có bẻ) — tăng đoạn bẻ neo");
    }
    double clear; using(Ctx.Mode(true))clear=p["b"]-2*Ctx.G("c")-2*p["dd"];
    foreach(var (kn,kd,kl,side) in new[]{("nTop","dTop","lTop","trên"),("nBot","dBot","lBot","dưới")}){
      // With two layers the outer layer holds ceil(n/2) bars. The clear gap is (clear -
      // nOut·d)/(nOut-1): a clear width of 204 with 4Ø20 gives 41.3, which is not below 25.
      int n=(int)p[kn],lay=BeamCalc.Layers(p,kl),nOut=lay==2?(n+1)/2:n; double d=p[kd];
      if(nOut>1&&(clear-nOut*d)/(nOut-1)<Math.Max(25,d)-0.5)w.Add("Thép "+side+" "+n+"Ø"+I(d)+" không đủ khe hở trong "+(lay==2?"lớp ngoài":"1 lớp")+(lay==1?" — chọn 2 lớp":" — tăng bề rộng dầm"));
    }
    using(Ctx.Mode(true)){
      var g=new BeamGeo(p,sp);
      w.AddRange(BeamCalc.MocWarn(p,g,(it.TS("truc")??"").Split(new[]{' ',',',';'},StringSplitOptions.RemoveEmptyEntries)));
      foreach(int x in new[]{0,g.N}){
        bool left=x==0;
        // Only end supports with a positive goidam height, meaning the beam sits on another beam,
        // are checked.
        if(!p.TryGetValue("gd"+x,out var hg)||hg<=0)continue;
        // Cantilever ends and a manual neo are skipped.
        if((left?g.CantL:g.CantR)||p["neo"]>0)continue;
        double d=p["dTop"],ein=g.EndIn(left,0),st=g.ColW(x)-ein,leg=Math.Min(g.LegCap(left),BeamCalc.Neo(p,d,g.ColW(x),ein)),need=Math.Max(Tcvn.AnchorBent(d,null),Ctx.G("neoMinD")*d);
        if(st+leg+0.5<need)w.Add("Neo thép trên Ø"+I(d)+" vào dầm đỡ tại gối "+(x+1)+": "+I(st+leg)+" < "+I(need)+" mm, thiếu "+I(need-st-leg)+" mm (chân bẻ tối đa "+I(Math.Max(0,leg))+" trong dầm đỡ cao "+I(hg)+") — tính lại theo As,tt/As,thực (TCVN 5574:2018 10.3.5.5, giảm ≤ 30 %), kéo dài đoạn neo ngang hoặc dùng neo đặc biệt (10.3.5.8)");
      }
      foreach(var z in BeamCalc.GcMerged(p).Where(q=>q.M.Count>1))
        w.Add("Đai gia cường: "+z.M.Count+" mục daigc cùng vị trí "+I(z.X)+" — đặt một bộ "+z.N+" đai mỗi bên (số đai lớn nhất); cần thêm đai thì tăng số đai của mục đó");
      // Warns once per bottom extra bar, at the first support it crosses where the beam height
      // changes by more than 1.
      foreach(var ex in BeamExtra.Of(p).Where(q=>!q.Top))
        for(int k=1;k<g.N;k++)
          if(Math.Abs(g.Hi(k-1)-g.Hi(k))>1&&ex.A<g.Ax[k]-1&&ex.B>g.Ax[k]+1){
            w.Add("Thép bổ sung lớp dưới "+ex.N+"Ø"+I(ex.D)+" chạy qua gối thứ "+(k+1)+" nơi chiều cao dầm đổi "+I(g.Hi(k-1))+" → "+I(g.Hi(k))+": thanh thẳng không theo đáy dầm — cắt tại gối");
            break;
          }
      // Runs the beam builder on a copy of p to get bar slots for the clearance scan.
      var slots=KcIfcBeam.Layout(p,Run("dam",new Dictionary<string,double>(p)),g);
      foreach(var (row,label) in new[]{(1,"trên hàng 1"),(2,"trên hàng 2"),(4,"dưới hàng 1"),(5,"dưới hàng 2")}){
        var rs=slots.Where(q=>q.Row==row).ToList(); if(rs.Count==0)continue;
        // Breakpoints are the slot ends and the column faces; each interval between neighbours is
        // tested at its midpoint.
        var xs=rs.SelectMany(q=>new[]{q.R.X1,q.R.X2}).Concat(Enumerable.Range(0,g.N).SelectMany(i=>new[]{g.FaceL(i),g.FaceR(i)})).Distinct().OrderBy(v=>v).ToList();
        double gap=1e9,gx=0,gNeed=0;
        for(int k=0;k+1<xs.Count;k++){
          double xm=(xs[k]+xs[k+1])/2;
          // Midpoints inside a column are ignored; only clear spans are checked.
          if(!Enumerable.Range(0,g.N).Any(i=>xm>g.FaceL(i)&&xm<g.FaceR(i)))continue;
          var ys=rs.Where(q=>q.R.X1-0.5<=xm&&xm<=q.R.X2+0.5).SelectMany(q=>q.YZ.Select(v=>new[]{v[0],q.R.D})).OrderBy(v=>v[0]).ToList();
          for(int m=1;m<ys.Count;m++){
            // The clear gap is centre distance minus half of each diameter. Centres 40 apart with
            // Ø20 and Ø16 give 22 against a need of 25.
            double cl=ys[m][0]-ys[m-1][0]-(ys[m][1]+ys[m-1][1])/2,need=Math.Max(25,Math.Max(ys[m][1],ys[m-1][1]));
            // Keeps the pair with the smallest margin cl-need, so one message reports the worst
            // spot per row.
            if(cl-need<gap-gNeed){gap=cl;gNeed=need;gx=xm;}
          }
        }
        if(gap<gNeed-0.5)w.Add("Thép "+label+" không đủ khe hở: "+I(Math.Max(0,gap))+" < "+I(gNeed)+" mm tại x = "+I(gx)+" (thép chủ + thép bổ sung cùng hàng) — chuyển thanh bổ sung xuống hàng 2");
      }
    }
    return w;
  }
  if(it.Type=="giang"||it.Type=="cocbt"){
    // Compares the doubled dense-zone length with one segment length in mm.
    if(it.Type=="cocbt"&&2*p["ldc"]>p["Lc"]*1000/Math.Max(1,p["nDoan"]))w.Add("Vùng đai dày dài hơn nửa đoạn cọc");
    double dg=it.Type=="giang"?Math.Max(p["d1"],p["d2"]):0;
    if(it.Type=="giang"&&p["neo"]>0&&p["neo"]<Tcvn.Anchor(dg,true,null))w.Add("Neo "+I(p["neo"])+" < "+I(Tcvn.Anchor(dg,true,null))+" mm (neo chịu kéo Ø"+I(dg)+" theo TCVN 5574:2018) — để 0 cho tự tính");
    if(it.Type=="giang"&&Ctx.G("c")<40)w.Add("Lớp bảo vệ giằng (thông số chung) "+I(Ctx.G("c"))+" < 40 mm (kết cấu trong đất, Bảng 19)");
    if(it.Type=="giang"&&GoiN(p)>0)
      foreach(var d in new[]{p["d1"],p["d2"]}.Distinct()){
        double need=p["neo"]>0?p["neo"]:Tcvn.AnchorBent(d,null);
        GiangGoi(p,d,out var st,out var leg);
        if(st+leg+0.5<need)w.Add("Neo thép Ø"+I(d)+" trong giằng đỡ "+I(st+leg)+" < "+I(need)+" mm (đoạn ngang "+I(st)+" + móc "+I(leg)+", móc giới hạn trong chiều cao giằng)");
      }
    return w;
  }
  if(it.Type=="bang"&&p["bs"]>0)
    foreach(var d in new[]{p["d3"],p["d4"]}.Distinct()){
      // Rib bars have only the straight end part plus the bend to reach the bent anchorage.
      double have=RibStraight(p)+RibNeo(p,d),need=Tcvn.AnchorBent(d,null);
      if(have+0.5<need)w.Add("Neo thép sườn Ø"+I(d)+" ở đầu móng "+I(have)+" < "+I(need)+" mm (TCVN 5574:2018)"+(p["neo"]>0?" — để 0 cho tự tính":" — sườn thấp: tăng phần mở rộng đầu móng hoặc kéo thép vào sườn vuông góc"));
    }
  // Pad footing and pile cap checks, which also cover any type Run treats as a pile cap.
  if(it.Type!="bang"){
    double hm=it.Type=="don"?p["h"]:p["H"];
    if((p["cotCo"]-p["cotDay"])*1000<hm)w.Add("Cốt đỉnh cổ móng thấp hơn mặt móng");
    if(p["bc"]>=p["A"]||p["hc"]>=p["B"])w.Add("Cổ móng lớn hơn đế móng");
    else if(Math.Abs(p["ex"])+p["bc"]/2>p["A"]/2+0.5||Math.Abs(p["ey"])+p["hc"]/2>p["B"]/2+0.5)w.Add("Cổ móng lệch tâm vượt ra ngoài mép móng");
    if(p["nX"]<2||p["nY"]<2)w.Add("Mỗi cạnh cổ móng cần ít nhất 2 thanh");
    // The edge height is h1 (capped at h) for a pad footing and H for a cap; the hook leg must fit
    // within it less 2a.
    double hEdge=it.Type=="don"?Math.Min(p["h1"],p["h"]):p["H"];
    if(p["moc"]>hEdge-2*a)w.Add("Đoạn móc thép đáy vượt quá chiều cao mép móng");
  }
  if(it.Type=="don"&&p["h1"]>p["h"])w.Add("h1 lớn hơn h: tính theo h1 = h");
  if(it.Type=="coc"){
    var pl=PilePos(p); double D=p["Dc"],edge=1e9,dist=1e9;
    // The smallest distance from any pile face to the nearest cap edge, in X or Y.
    foreach(var q in pl)edge=Math.Min(edge,Math.Min(p["A"]/2-Math.Abs(q[0])-D/2,p["B"]/2-Math.Abs(q[1])-D/2));
    // The smallest centre-to-centre distance over all pile pairs.
    for(int i=0;i<pl.Count;i++)for(int j=i+1;j<pl.Count;j++)dist=Math.Min(dist,Math.Sqrt(Math.Pow(pl[i][0]-pl[j][0],2)+Math.Pow(pl[i][1]-pl[j][1],2)));
    if(edge<150)w.Add("Mép cọc cách mép đài "+I(edge)+" mm (nên ≥ 150)");
    // Only meaningful with two or more piles; the 1 mm slack allows spacings of exactly 3D.
    if(pl.Count>1&&dist<3*D-1)w.Add("Khoảng cách cọc "+I(dist)+" < 3D = "+I(3*D));
    if(p["aDay"]<=p["ngam"])w.Add("Lưới thép đáy nằm thấp hơn đầu cọc");
  }
  if(it.Type=="bang"){
    if(p["bs"]>=p["B"])w.Add("Sườn rộng hơn bản móng");
    else if(Math.Abs(p["es"])+p["bs"]/2>p["B"]/2+0.5)w.Add("Sườn lệch tâm vượt ra ngoài mép bản móng");
    if(p["bs"]>0&&p["H"]<Math.Max(p["h1"],p["h2"]))w.Add("Chiều cao sườn nhỏ hơn chiều dày bản");
  }
  return w;
}
/// <summary>Một tuyến giằng liên tục: S = chiều dài các đoạn, G = khe giữa hai đoạn liền kề.</summary>
public class GRun{
  /// <summary>
  /// Total run length: segments plus the gaps between them.
  /// </summary>
  public double Len=>S.Sum()+G.Sum();
  public List<double> S=new List<double>();
  public List<double> G=new List<double>();
}
}}
