/*
 * Builds the property-panel rows for the selected drawing entity and applies the edits made
 * through them. Rows picks a row builder by entity kind: doors, wall openings, walls, furniture,
 * or rail, curtain-wall and ramp polylines. Each PropRow carries a Set callback that returns null
 * on success or a message on failure, and most edits sit between ed.Begin and ed.End. Type-wide
 * edits read the static WholeType flag when they run, then apply either to every mate from
 * SameType/SameFurn or only to the clicked insert. Editing a single door this way gives it its own
 * code through SplitCode. Sample lists from library drawings are cached per file path and
 * last-write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using TorvoLia;
using ACadSharp;
using ACadSharp.Entities;

namespace Dalmerix.Studio;

/// <summary>Sửa đồ đạc, cửa đi và cửa sổ.</summary>
public static class KtTypes
{
    /// <summary>
    /// Keyed case-insensitively by file path. Each entry pairs the file's last-write UTC time with
    /// the sample list read at that time. SamplesOf treats an entry as valid only while that time
    /// is unchanged.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string,System.Tuple<System.DateTime,System.Collections.Generic.List<DoorSample>>> sampleCache=new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by door and furniture edits and flipped by the scope row in ScopeRows. Each Set
    /// callback reads it when it runs, not when its row was built, so toggling scope affects rows
    /// that are already on screen.
    /// </summary>
    public static bool WholeType=true;
    public const string G="Kiểu (Dalmerix)";
    public const string ScopeAll="Cả kiểu";
    public const string ScopeOne="Chỉ cái đang chọn";
    static readonly CultureInfo CI=CultureInfo.InvariantCulture;
    /// <summary>
    /// The index is the wall material number used by WallMaterial and SetWallMaterial. The seven
    /// labels cover 0..6, matching the range check in SetWallMaterial.
    /// </summary>
    static readonly string[] MatLabels={"Không hatch","Gạch","Bê tông","BTCT","Đá","Chung","Tô đặc"};
    static string Str(object o) => Convert.ToString(o,CI)??"";
    /// <summary>
    /// Returns 0 both when the index is past the end and when the value is not a boxed double, such
    /// as a short or a string. Callers therefore read 0 as missing.
    /// </summary>
    static double Dbl(List<object> v,int i){object o=v.Count>i?v[i]:null;return o is double d?d:0;}

    public static void SetVal(Entity e,string app,int i,object v)
    {
        // Does nothing when the list has no entry at i, so it only overwrites and never extends
        // the stored list.
        var v0=Kx.Values(e,app); if(v0.Count<=i) return;
        v0[i]=v;
        // Boxed int values are narrowed to short before writing back; for example int 3 is stored
        // as (short)3. Other types pass through unchanged.
        Kx.Set(e,app,v0.Select(x=>x is int n?(object)(short)n:x).ToArray());
    }

    /// <summary>Các dòng thuộc tính theo loại đối tượng đang chọn.</summary>
    public static void Rows(CadEditor ed,Entity e,List<PropRow> o)
    {
        // A null editor or entity adds no rows at all.
        if(ed==null||e==null) return;
        try
        {
            // Only the first matching branch adds kind rows, so the order matters: schedules and
            // family inserts are tested before the broader opening, door and furniture tests that
            // the same insert might also pass. View walls (VNM_VIEW) are kept out of the wall
            // branch.
            if(e is Insert ins&&KtSchedDef.IsSchedule(ins)) KtSchedDef.Rows(ed,ins,o);
            else if(e is Insert fam&&Kx.Has(fam,"LORLEFEN_FAM")) KtFamily.Rows(ed,fam,o);
            else if(e is Insert kc&&KcMembers.IsKc(ed.Doc,kc)) KcMembers.Rows(ed,kc,o);
            else if(e is Insert opn&&KtElems.OpeningOf(opn)!=null) OpeningRows(ed,opn,o);
            else if(e is Insert door&&KtTempDims.HostSource(ed.Doc,door)!=null) DoorRows(ed,door,o);
            else if(KtModel.IsWall(e)&&!Kx.Has(e,"VNM_VIEW")) WallRows(ed,e,o);
            else if(e is Insert fu&&KtSchedules.IsFurniture(fu)) FurnRows(ed,fu,o);
            else if(e is LwPolyline pl&&(KtElems.RailOf(pl)!=null||KtElems.CurtainOf(pl)!=null||KtElems.RampOf(pl)!=null)) ElemRows(ed,pl,o);
            // Light and material rows are appended for every entity after the kind rows. An
            // exception anywhere in this block adds a single error row and keeps the rows already
            // added.
            KtLights.Rows(ed,e,o);
            KtMaterials.Rows(ed,e,o);
        }
        catch(System.Exception ex){o.Add(new PropRow {Group=G,Name="(lỗi)",Value=ex.Message});}
    }

    /// <summary>Các mẫu trong một tệp thư viện, nhớ đệm theo thời điểm sửa tệp.</summary>
    public static System.Collections.Generic.List<DoorSample> SamplesOf(string file)
    {
        // A missing file yields a new empty list that is not cached, so the file is checked again
        // on the next call.
        if(string.IsNullOrEmpty(file)||!System.IO.File.Exists(file)) return new();
        System.DateTime t=System.IO.File.GetLastWriteTimeUtc(file);
        // On a cache hit the cached list instance itself is returned, so every caller shares it.
        if(sampleCache.TryGetValue(file,out var c)&&c.Item1==t) return c.Item2;
        var s=KtDoors.Samples(file);
        sampleCache[file]=System.Tuple.Create(t,s);
        return s;
    }

    /// <summary>
    /// Only the first visibility parameter of the dynamic definition is read. Returns null when
    /// there is no definition, no visibility parameter, or no stored value for it.
    /// </summary>
    static string VisOf(Insert d)
    {
        var def=DynDef.Of(DynBlock.Definition(d));
        if(def==null||def.Vis.Count==0) return null;
        return DynBlock.Values(d).Vis.TryGetValue(def.Vis[0].Id,out var s)?s:null;
    }

    /// <summary>Họ mẫu của cửa/cửa sổ (door.dwg, window.dwg, glass.dwg): tệp
    /// có khối trùng tên, không có thì theo lớp; mẫu hiện tại ưu tiên trùng
    /// trạng thái hiển thị.</summary>
    public static System.Collections.Generic.List<DoorSample> FamilyOf(Insert d,out DoorSample cur)
    {
        // Returns null only when the library folder or the block definition is missing. Otherwise
        // it returns a list, possibly empty, and cur stays null if no sample has the insert's
        // definition name.
        cur=null;
        var root=KtDoors.FindLibrary();
        var def=DynBlock.Definition(d);
        if(root==null||def==null) return null;
        string name=def.Name,vis=VisOf(d);
        System.Collections.Generic.List<DoorSample> fam=null;
        // The files are searched in fixed order, and the first one holding a sample with the same
        // definition name becomes the family.
        foreach(var f in new[]{"door.dwg","window.dwg","glass.dwg"})
        {
            var path=System.IO.Path.Combine(root,f);
            var list=SamplesOf(path);
            if(list.Any(s=>string.Equals(s.Def.Name,name,System.StringComparison.OrdinalIgnoreCase)))
            {fam=list;break;}
        }
        // If no file contains the name, the family falls back by layer: KT-CUA-SO uses window.dwg,
        // any other layer uses door.dwg.
        if(fam==null) fam=SamplesOf(System.IO.Path.Combine(root,
            ((d.Layer?.Name??"").ToUpperInvariant()=="KT-CUA-SO"?"window.dwg":"door.dwg")));
        // The current sample prefers a name match whose view is empty or equals the insert's
        // visibility state, then falls back to any name match.
        cur=fam.FirstOrDefault(s=>string.Equals(s.Def.Name,name,System.StringComparison.OrdinalIgnoreCase)
            &&(s.View==null||s.View==vis))
          ??fam.FirstOrDefault(s=>string.Equals(s.Def.Name,name,System.StringComparison.OrdinalIgnoreCase));
        return fam;
    }

    static double DoorWidth(Insert d)
    {
        // Width is the distance between the first two footprint corners, rounded to a whole unit
        // away from zero; corners (0,0) and (899.5,0) give 900. It is 0 when there is no
        // footprint, which callers treat as no width.
        var fp=KtEdit.Footprint(d,0,out _);
        if(fp==null) return 0;
        return System.Math.Round(System.Math.Sqrt((fp[2]-fp[0])*(fp[2]-fp[0])+(fp[3]-fp[1])*(fp[3]-fp[1])),
            System.MidpointRounding.AwayFromZero);
    }

    static void DoorRows(CadEditor ed,Insert d,List<PropRow> o)
    {
        var doc=ed.Doc;
        var qty=Kx.Values(d,"KT_QTY");
        var door=Kx.Values(d,"KT_DOOR");
        // An insert counts as a window if its layer is KT-CUA-SO or KT_DOOR[4] is "CUA SO"; the
        // latter needs at least five KT_DOOR entries.
        bool win=(d.Layer?.Name??"").ToUpperInvariant()=="KT-CUA-SO"||(door.Count>=5&&Str(door[4])=="CUA SO");
        // The sample switch is offered only to inserts carrying KT_AUTOFOOT.
        if(Kx.Has(d,"KT_AUTOFOOT"))
        {
            // Đổi mẫu trong cùng họ (door.dwg, window.dwg, glass.dwg).
            var fam=FamilyOf(d,out var cur);
            if(fam!=null&&fam.Count>0)
            {
                // Choices are distinct display strings, and a pick resolves to the first sample
                // with that string.
                var names=fam.Select(s=>s.ToString()).Distinct().ToList();
                o.Add(new PropRow{Group=G,Name=win?"Mẫu cửa sổ":"Mẫu cửa",
                    Value=cur==null?(DynBlock.Definition(d)?.Name??""):cur.ToString(),
                    Edit=PropEdit.Choice,Choices=names,
                    Set=s=>{
                        var pick=fam.FirstOrDefault(x=>x.ToString()==s);
                        if(pick==null) return "Không có mẫu "+s;
                        // Picking the current sample compares by reference and changes nothing.
                        if(pick==cur) return null;
                        var group=WholeType?SameType(doc,d):new System.Collections.Generic.List<Insert>{d};
                        // With several doors, every swap runs inside one Begin/End pair. Each
                        // SwapDoor deletes its old insert, and made records the replacement of the
                        // clicked door so the selection moves to it. The first error is returned
                        // at once and leaves the earlier swaps in place.
                        if(group.Count>1)
                        {
                            Insert made=null;
                            ed.Begin("Đổi mẫu cửa "+pick.Name+" (cả kiểu, "+group.Count+" cửa)");
                            try
                            {
                                foreach(var m in group)
                                {
                                    var er=SwapDoor(ed,m,pick,out var mm); if(er!=null) return er;
                                    if(m==d) made=mm;
                                }
                                ed.Selection.Clear(); if(made!=null) ed.Selection.Add(made);
                            }
                            finally{ed.End();}
                            return null;
                        }
                        return SwapDoor(ed,d,pick,out _);
                    }});
            }
        }
        // The code comes from KT_QTY[1] when that list has two entries, otherwise from KT_DOOR[0],
        // otherwise it is empty.
        string code=qty.Count>=2?Str(qty[1]):door.Count>0?Str(door[0]):"";
        var mates=SameType(doc,d);
        // Code, scope, material, height and sill rows appear only when KT_QTY or KT_DOOR holds at
        // least five entries.
        if(qty.Count>=5||door.Count>=5)
        {
            o.Add(new PropRow{Group=G,Name="Mã",Value=code,Edit=PropEdit.Text,
                Set=s=>SetDoorCode(ed,d,s)});
            ScopeRows(ed,o,mates,"cửa",code+": ");
            string mat=qty.Count>=4?Str(qty[3]):door.Count>=4?Str(door[3]):"";
            o.Add(new PropRow{Group=G,Name="Vật liệu",Value=mat,
                Edit=PropEdit.EditableChoice,Choices=new(){"GO","NHOM KINH","NHUA LOI THEP","THEP","KINH"},
                Set=s=>SetDoorType(ed,d,3,(s??"").Trim().ToUpperInvariant(),"Vật liệu cửa")});
            // Height is read from KT_QTY[4] only; Dbl gives 0 when that list is shorter.
            double h=Dbl(qty,4);
            o.Add(new PropRow{Group=G,Name="Cao (mm)",Value=PropModel.F(h),Edit=PropEdit.Number,
                Set=s=>PropModel.Num(s,out var v)&&v>0?SetDoorType(ed,d,4,v,"Cao cửa"):"Cần số > 0"});
            // The sill row appears for windows, or for doors whose stored sill is above 0.
            if(win||Dbl(qty,5)>0)
            {
                double sill=Dbl(qty,5);
                o.Add(new PropRow{Group=G,Name="Cao bậu (mm)",Value=PropModel.F(sill),Edit=PropEdit.Number,
                    Set=s=>PropModel.Num(s,out var v)&&v>=0?SetDoorSill(ed,d,v):"Cần số ≥ 0"});
            }
        }
        double w=DoorWidth(d);
        if(w>0)
        {
            // Width is editable only when the block has a linear width parameter and KT_AUTOFOOT.
            // Otherwise the footprint width is shown read-only.
            if(WidthProp(d)!=null&&Kx.Has(d,"KT_AUTOFOOT"))
                o.Add(new PropRow{Group=G,Name="Rộng (mm)",Value=PropModel.F(w),Edit=PropEdit.Number,
                    Set=s=>PropModel.Num(s,out var v)&&v>=100?SetDoorWidth(ed,d,v):"Cần số ≥ 100"});
            else o.Add(new PropRow{Group=G,Name="Rộng ô (mm)",Value=PropModel.F(w)});
        }
    }

    static void ScopeRows(CadEditor ed,List<PropRow> o,System.Collections.Generic.List<Insert> mates,string what,string prefix)
    {
        // Example: prefix "D1: " with three mates gives "D1: 3 cửa" and "Chọn cả 3 cửa".
        string b=prefix+mates.Count+" "+what,pick="Chọn cả "+mates.Count+" "+what;
        o.Add(new PropRow{Group=G,Name="Cùng kiểu",Value=b,
            Edit=mates.Count>1?PropEdit.Choice:PropEdit.Text,
            Choices=new(){b,pick},
            Set=s=>{
                // Only the second choice acts. It replaces the selection with every mate still
                // attached to a document.
                if(s!=pick) return null;
                ed.Selection.Clear();
                foreach(var m in mates) if(m.Document!=null) ed.Selection.Add(m);
                return null;
            }});
        // The scope row appears only when there is more than one mate, because with a single
        // insert both scopes edit the same entity.
        if(mates.Count>1)
            o.Add(new PropRow{Group=G,Name="Sửa kiểu cho",Value=WholeType?ScopeAll:ScopeOne,
                Edit=PropEdit.Choice,Choices=new(){ScopeAll,ScopeOne},
                Set=s=>{WholeType=s==ScopeAll;return null;}});
    }

    /// <summary>
    /// The kind is taken from the layer alone and ignores KT_DOOR[4].
    /// </summary>
    static string KindOf(Insert d)=>
        (d.Layer?.Name??"").ToUpperInvariant()=="KT-CUA-SO"?"CUA SO":"CUA DI";

    /// <summary>Cửa cùng kiểu: cùng mã (KT_DOOR[0]) và cùng loại (KT_DOOR[4]).
    /// Cửa chưa đủ số liệu KT_DOOR chỉ cùng kiểu với chính nó.</summary>
    public static System.Collections.Generic.List<Insert> SameType(
        ACadSharp.CadDocument doc,Insert d)
    {
        var v=Kx.Values(d,"KT_DOOR");
        // An insert with fewer than five KT_DOOR entries matches only itself.
        if(v.Count<5) return new(){d};
        string code=Str(v[0]),mat=Str(v[4]);
        var list=new System.Collections.Generic.List<Insert>{d};
        // Every Insert in the document is scanned, and KT_DOOR[0] and [4] are compared as exact,
        // case-sensitive strings; "D1" and "d1" are different types. The given insert is always
        // first in the list.
        foreach(var e in doc.Entities.OfType<Insert>())
        {
            if(e==d) continue;
            var w=Kx.Values(e,"KT_DOOR");
            if(w.Count<5||Str(w[0])!=code||Str(w[4])!=mat) continue;
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// Scans other doors with at least five KT_DOOR entries. It returns the code of the first one
    /// whose width and height are within 1 unit and whose material and kind match exactly, so the
    /// door joins that type. Codes are collected upper-cased as the scan goes.
    /// </summary>
    static string NewCode(ACadSharp.CadDocument doc,Insert self,
        double w,double h,string mat,string kind)
    {
        var used=new System.Collections.Generic.HashSet<string>();
        foreach(var e in doc.Entities.OfType<Insert>())
        {
            if(e==self) continue;
            var v=Kx.Values(e,"KT_DOOR");
            if(v.Count<5) continue;
            string c=Str(v[0]).ToUpperInvariant();
            used.Add(c);
            if(Math.Abs(Dbl(v,1)-w)>1||Math.Abs(Dbl(v,2)-h)>1
                ||Str(v[3])!=mat||Str(v[4])!=kind) continue;
            return Str(v[0]);
        }
        // With no match, the result is the prefix S for windows or D for doors plus the smallest
        // unused positive number. For example, D1, D2 and D4 in use give D3.
        string p=kind=="CUA SO"?"S":"D";
        int i=1;
        while(used.Contains(p+i)) i++;
        return p+i;
    }

    /// <summary>Tách cửa khỏi kiểu: dùng mã của cửa khác cùng rộng × cao ×
    /// vật liệu × loại, không có thì cấp mã mới.</summary>
    static string SplitCode(CadEditor ed,Insert insert)
    {
        var door=Kx.Values(insert,"KT_DOOR");
        var qty=Kx.Values(insert,"KT_QTY");
        double w=DoorWidth(insert);
        // Height prefers a positive KT_QTY[4] and otherwise falls back to KT_DOOR[2].
        double h=Dbl(qty,4)>0?Dbl(qty,4):Dbl(door,2);
        string mat=qty.Count>=4?Str(qty[3]):Str(door.Count>=4?door[3]:"");
        // The insert itself is skipped inside NewCode, so its current code neither matches nor
        // counts as used.
        string code=NewCode(ed.Doc,insert,w,h,mat,KindOf(insert));
        ed.EditProps(new[]{insert},x=>
        {
            // Ghi mã vào cả KT_QTY[1] và KT_DOOR[0].
            SetVal(x,"KT_QTY",1,code);
            SetVal(x,"KT_DOOR",0,code);
        },"Mã cửa");
        // The label is synchronised after the new code is written to both lists.
        KtDoors.LabelSync(ed,insert,true);
        return code;
    }

    public static string SetDoorType(CadEditor ed,Insert d,int i,object v,string what)
    {
        var mates=SameType(ed.Doc,d);
        // A door with no mates is written directly, without the outer Begin/End or a split.
        if(mates.Count<=1) return SetDoorQty(ed,d,i,v,what);
        ed.Begin(what+(WholeType?" (cả kiểu)":""));
        try
        {
            // Each SetDoorQty opens its own Begin/End inside this one, and the first error returns
            // at once. With WholeType off, only the clicked door is changed, and it is then moved
            // to a separate code by SplitCode.
            var group=WholeType?mates:new(){d};
            foreach(var m in group)
            {
                var e=SetDoorQty(ed,m,i,v,what); if(e!=null) return e;
            }
            // Chỉ sửa cái đang chọn: tách nó ra mã riêng.
            if(!WholeType) SplitCode(ed,d);
        }
        finally{ed.End();}
        return null;
    }

    /// <summary>Prop Linear chiều rộng của cửa, nhận theo tên
    /// (chieurong, rong, width).</summary>
    static DynBlock.Prop WidthProp(Insert d)
    {
        try
        {
            // Parameter names are normalised by KtFurn3D.Key before being compared with the three
            // width keys. Any exception while reading parameters yields null, so the door is
            // treated as having no width parameter.
            return DynBlock.Props(d).FirstOrDefault(p=>p.Kind==DynBlock.PropKind.Linear
                && new[]{"chieurong","rong","width"}.Contains(KtFurn3D.Key(p.Name)));
        }
        catch{return null;}
    }

    /// <summary>Đặt rộng cửa qua prop Linear rộng (bám lưới giá trị của prop).</summary>
    public static string SetDoorWidth(CadEditor ed,Insert d,double w)
    {
        var group=SameType(ed.Doc,d);
        // With WholeType on, every door of the type is resized; otherwise only the clicked door
        // is.
        var targets=WholeType?group:new(){d};
        ed.Begin("Rộng cửa"+(WholeType&&group.Count>1?" (cả kiểu)":""));
        try
        {
            foreach(var m in targets)
            {
                var p=WidthProp(m);
                if(p==null) continue;
                // Millimetres are converted to parameter units by dividing by K, with 1 used when
                // K is near zero, and then snapped to the parameter's allowed values. For example,
                // w=900 with K=1000 gives 0.9 before snapping. Doors without a width parameter are
                // skipped.
                double val=p.Snap(w/(p.K>1e-12?p.K:1)); int id=p.Id;
                var e=PropModel.ApplyDyn(ed,m,v=>v.Lin[id]=val,"Rộng cửa");
                if(e!=null) return e;
            }
            // A split happens only when the door really had mates and scope is a single door.
            if(!WholeType&&group.Count>1) SplitCode(ed,d);
        }
        finally{ed.End();}
        return null;
    }

    /// <summary>Mẫu trong cùng họ đồ đạc: tệp lấy từ danh mục đồ đạc theo tên
    /// khối; chỉ giữ mẫu không có trạng thái hoặc trạng thái mặt bằng.</summary>
    public static System.Collections.Generic.List<DoorSample> FurnFamily(Insert ins,out DoorSample cur)
    {
        cur=null;
        var root=KtDoors.FindLibrary();
        string name=KtFurn3D.BlockName(ins);
        if(root==null||string.IsNullOrEmpty(name)) return null;
        string file=null;
        try
        {
            // The library file comes from the first furniture catalog row whose Block matches the
            // block name after trimming, ignoring case. A catalog exception is swallowed and
            // leaves file null.
            file=FurnCat.Cached()
                .Where(r=>string.Equals((r.Block??"").Trim(),(name??"").Trim(),
                    StringComparison.OrdinalIgnoreCase))
                .Select(r=>r.File).FirstOrDefault(f=>!string.IsNullOrEmpty(f));
        }
        catch{}
        if(file==null) return null;
        // Catalog entries without an extension get ".dwg" appended.
        string path=System.IO.Path.Combine(root,System.IO.Path.HasExtension(file)?file:file+".dwg");
        if(!System.IO.File.Exists(path)) return null;
        var all=SamplesOf(path);
        if(all.Count==0) return null;
        string vis=VisOf(ins);
        // cur is chosen from the full sample list, so it can be a sample that the filtered result
        // below leaves out.
        cur=all.FirstOrDefault(s=>string.Equals(s.Def.Name,name,System.StringComparison.OrdinalIgnoreCase)
                &&(s.View==null||s.View==vis))
            ?? all.FirstOrDefault(s=>string.Equals(s.Def.Name,name,System.StringComparison.OrdinalIgnoreCase));
        // Only samples with no view, or whose normalised view starts with "matbang", are offered
        // as choices.
        return all.Where(s=>s.View==null||KtFurn3D.Key(s.View).StartsWith("matbang")).ToList();
    }

    /// <summary>Khoá so sánh đồ đạc: tên khối, giá trị các prop Linear,
    /// trạng thái Visibility/Lookup và |XScale|, |YScale|.</summary>
    static string FurnKey(Insert ins)
    {
        // Example key: block "B" with one linear "L" of value 1.2 and K=1000, at scale -1 by 1,
        // gives "B|L=1200|1,1". The absolute scales mean mirrored copies share a key. If reading
        // parameters throws, the key holds only the name and scales.
        var sb=new System.Text.StringBuilder(KtFurn3D.BlockName(ins)??"");
        try{
            foreach(var pr in DynBlock.Props(ins))
                if(pr.Kind==DynBlock.PropKind.Linear) sb.Append('|').Append(pr.Name).Append('=')
                    .Append(System.Math.Round(pr.Value*pr.K).ToString(CI));
                else if(pr.Kind==DynBlock.PropKind.Visibility||pr.Kind==DynBlock.PropKind.Lookup)
                    sb.Append('|').Append(pr.Name).Append('=').Append(pr.State);
        }catch{}
        sb.Append('|').Append(System.Math.Round(System.Math.Abs(ins.XScale),4).ToString(CI))
          .Append(',').Append(System.Math.Round(System.Math.Abs(ins.YScale),4).ToString(CI));
        return sb.ToString();
    }

    public static System.Collections.Generic.List<Insert> SameFurn(ACadSharp.CadDocument doc,Insert ins)
    {
        string key=FurnKey(ins);
        var list=new System.Collections.Generic.List<Insert>{ins};
        // Only model-space inserts that pass IsFurniture and have an equal key are collected; the
        // given insert comes first.
        foreach(var e in doc.ModelSpace.Entities)
            if(e is Insert o&&!ReferenceEquals(o,ins)&&KtSchedules.IsFurniture(o)
                &&FurnKey(o)==key) list.Add(o);
        return list;
    }

    static void FurnRows(CadEditor ed,Insert ins,List<PropRow> o)
    {
        var m=KtFurn3D.MatchOf(ins);
        // The hint reports, in order of checks: no 3D match, a match without a model file, or
        // block plus parameters or state. A stretch note is added when either factor differs from
        // 1 by more than 0.01.
        string hint=m==null?"khối hộp (chưa có model 3D)":
            KtFurn3D.ModelOf(m.Row)==null?"chưa có tệp model "+m.Row.Id
            :m.Row.Block+(string.IsNullOrEmpty(m.Row.Props)?" ["+m.Row.State+"]"
                :" "+m.Row.Props)
            +(System.Math.Abs(m.Sx-1)>0.01||System.Math.Abs(m.Sy-1)>0.01
                ?" — giãn "+PropModel.F(System.Math.Round(m.Sx,2))+" × "+PropModel.F(System.Math.Round(m.Sy,2)):"");
        var fam=FurnFamily(ins,out var cur);
        var mates=SameFurn(ed.Doc,ins);
        if(fam!=null&&fam.Count>0)
        {
            var names=fam.Select(s=>s.ToString()).Distinct().ToList();
            o.Add(new PropRow{Group=G,Name="Mẫu đồ đạc",
                Value=cur==null?(KtFurn3D.BlockName(ins)??""):cur.ToString(),
                Edit=PropEdit.Choice,Choices=names,
                Set=s=>{
                    var pick=fam.FirstOrDefault(x=>x.ToString()==s);
                    if(pick==null) return "Không có mẫu "+s;
                    if(pick==cur) return null;
                    // Mates are recomputed when the sample is picked, so edits made since the rows
                    // were built are taken into account.
                    var group=WholeType?SameFurn(ed.Doc,ins):new System.Collections.Generic.List<Insert>{ins};
                    return SwapFurn(ed,group,ins,pick);
                }});
        }
        o.Add(new PropRow{Group=G,Name="Model 3D",Value=hint});
        ScopeRows(ed,o,mates,"món","");
        // Per-type parameter rows are shown only when at least one other item shares the key.
        if(mates.Count>1)
        {
            System.Collections.Generic.List<DynBlock.Prop> all;
            try{all=DynBlock.Props(ins);}
            catch{all=new();}
            var props=all.Where(x=>x.Kind==DynBlock.PropKind.Linear).ToList();
            foreach(var pp in props)
            {
                // Values and allowed choices are shown in drawing units (value × K). Input is
                // converted back per item using that item's own K.
                o.Add(new PropRow{Group=G,Name=pp.Name+" (kiểu)",
                    Value=PropModel.F(pp.Value*pp.K),
                    Edit=pp.Allowed!=null&&pp.Allowed.Count>0?PropEdit.EditableChoice:PropEdit.Number,
                    Choices=pp.Allowed?.Select(a=>PropModel.F(a*pp.K)).ToList(),
                    Set=s=>{
                        if(!PropModel.Num(s,out var v)||v<=0) return "Cần số > 0";
                        var group=WholeType?SameFurn(ed.Doc,ins):new System.Collections.Generic.List<Insert>{ins};
                        ed.Begin(pp.Name+(WholeType?" (cả kiểu)":""));
                        try{
                            foreach(var e in group)
                            {
                                // Each item's parameter is found by the same name; items without
                                // it are skipped.
                                var prop=DynBlock.Props(e).FirstOrDefault(q=>q.Kind==DynBlock.PropKind.Linear&&q.Name==pp.Name);
                                if(prop==null) continue;
                                double val=prop.Snap(v/(prop.K>1e-12?prop.K:1)); int id=prop.Id;
                                var er=PropModel.ApplyDyn(ed,e,x=>x.Lin[id]=val,pp.Name);
                                if(er!=null) return er;
                            }
                        }finally{ed.End();}
                        return null;
                    }});
            }
        }
    }

    /// <summary>Dài polyline theo đường, cộng cả đoạn khép kín.</summary>
    static double PathLen(LwPolyline pl)
    {
        // Example: a closed square with four points and sides of 1000 gives three segments (3000)
        // plus the closing segment (1000), for 4000.
        var path=KtElems.PathOf(pl,out bool closed);
        double L=0;
        for(int i=0;i+1<path.Count;i++) L+=System.Math.Sqrt(
            System.Math.Pow(path[i+1][0]-path[i][0],2)+System.Math.Pow(path[i+1][1]-path[i][1],2));
        if(closed&&path.Count>2) L+=System.Math.Sqrt(
            System.Math.Pow(path[0][0]-path[path.Count-1][0],2)+System.Math.Pow(path[0][1]-path[path.Count-1][1],2));
        return L;
    }

    /// <summary>
    /// Input is rejected when it is not a number or is below min. The after callback runs inside
    /// the same property edit on the edited polyline, so dependent widths change together with the
    /// value.
    /// </summary>
    static PropRow NumRow(CadEditor ed,LwPolyline pl,string app,int i,string name,
        double v,double min,System.Action<LwPolyline> after=null)=>new()
    {
        Group=G,Name=name,Value=PropModel.F(v),Edit=PropEdit.Number,
        Set=s=>{
            if(!PropModel.Num(s,out var x)||x<min) return "Cần số ≥ "+PropModel.F(min);
            ed.Begin(name);
            try{ed.EditProps(new[]{pl},e=>{SetVal(e,app,i,x);after?.Invoke((LwPolyline)e);},name);}
            finally{ed.End();}
            return null;
        }
    };

    /// <summary>Lỗ mở tường: rộng, cao, cao bậu.</summary>
    static void OpeningRows(CadEditor ed,Insert d,List<PropRow> o)
    {
        var op=KtElems.OpeningOf(d);
        var v=Kx.Values(d,"KT_QTY");
        o.Add(new PropRow{Group=G,Name="Loại",Value="Lỗ mở tường"});
        if(v.Count>=2) o.Add(new PropRow{Group=G,Name="Mã",Value=Str(v[1])});
        // i picks which of width, height and sill is replaced. The other two come from op as read
        // when the rows were built, and no minimum is checked here.
        Func<string,double,int,PropRow> row=(name,val,i)=>new PropRow
        {
            Group=G,Name=name,Value=PropModel.F(val),Edit=PropEdit.Number,
            Set=s=>{
                if(!PropModel.Num(s,out var x)) return "Cần số";
                double w=op.W,h=op.H,sill=op.Sill;
                if(i==0)w=x;else if(i==1)h=x;else sill=x;
                return KtElems.SetOpening(ed,d,w,h,sill);
            }
        };
        o.Add(row("Rộng (mm)",op.W,0));
        o.Add(row("Cao (mm)",op.H,1));
        o.Add(row("Cao bậu (mm)",op.Sill,2));
        o.Add(new PropRow{Group=G,Name="Mặt bằng",Value=Kx.Has(d,"KT_NOCUT")?"Nét khuất (không vắt qua mặt cắt 1200)":"Cắt tường"});
    }

    /// <summary>Phần tử theo polyline: lan can, vách kính, dốc.</summary>
    static void ElemRows(CadEditor ed,LwPolyline pl,List<PropRow> o)
    {
        // Rails, curtain walls and ramps are tested in that order, and each branch returns, so a
        // polyline gets rows for only one of them.
        var rl=KtElems.RailOf(pl);
        if(rl!=null)
        {
            // The stored kind is clamped to 0..2 for display only.
            o.Add(new PropRow{Group=G,Name="Kiểu lan can",Value=KtElems.RailKinds[Math.Max(0,Math.Min(2,rl.Kind))],
                Edit=PropEdit.Choice,Choices=KtElems.RailKinds.ToList(),
                Set=s=>{
                    int k=Array.IndexOf(KtElems.RailKinds,s);
                    if(k<0) return "Kiểu không hợp lệ";
                    if(k==rl.Kind) return null;
                    ed.EditProps(new[]{pl},e=>{
                        SetVal(e,"KT_RAIL",0,(short)k);
                        var p=(LwPolyline)e;
                        // Kind 0 keeps the stored thickness as the polyline width; every other
                        // kind uses 50. Every vertex width is set too, so no per-vertex width
                        // overrides the constant width.
                        double t=k==0?rl.T:50;
                        p.ConstantWidth=t;
                        foreach(var nn in p.Vertices){nn.StartWidth=t;nn.EndWidth=t;}
                    },"Kiểu lan can");
                    return null;
                }});
            o.Add(NumRow(ed,pl,"KT_RAIL",1,"Cao lan can (mm)",rl.H,300));
            if(rl.Kind!=0)
            {
                var prof=rl.ProfPts; var size=prof!=null?KtElems.ProfSize(prof):null;
                o.Add(new PropRow{Group=G,Name="Tiết diện tay vịn",
                    Value=prof!=null?"tùy ý "+PropModel.F(Math.Round(size[0],1))+" × "+PropModel.F(Math.Round(size[1],1))+" ("+prof.Count+" đỉnh; đổi: TAYVIN)"
                                     :(rl.HRound?"tròn Ø":"vuông ")+PropModel.F(rl.Hw)});
            }
            // After the thickness is stored, it is read back through RailOf and applied as the
            // polyline width.
            if(rl.Kind==0) o.Add(NumRow(ed,pl,"KT_RAIL",2,"Dày xây (mm)",rl.T,50,
                p=>{double t=KtElems.RailOf(p).T;p.ConstantWidth=t;foreach(var nn in p.Vertices){nn.StartWidth=t;nn.EndWidth=t;}}));
            o.Add(new PropRow{Group=G,Name="Dài (m)",Value=PropModel.F(Math.Round(PathLen(pl)/1000,3))});
            return;
        }
        var cur=KtElems.CurtainOf(pl);
        if(cur!=null)
        {
            o.Add(NumRow(ed,pl,"KT_CURTAIN",0,"Cao vách (mm)",cur.H,300));
            o.Add(NumRow(ed,pl,"KT_CURTAIN",1,"Lưới đứng (mm)",cur.Du,200));
            o.Add(NumRow(ed,pl,"KT_CURTAIN",2,"Lưới ngang (mm)",cur.Dv,200));
            o.Add(NumRow(ed,pl,"KT_CURTAIN",3,"Đố rộng (mm)",cur.Mw,20));
            // Changing the mullion depth also resets the polyline width to the new depth.
            o.Add(NumRow(ed,pl,"KT_CURTAIN",4,"Đố sâu (mm)",cur.Md,30,
                p=>{double t=KtElems.CurtainOf(p).Md;p.ConstantWidth=t;foreach(var nn in p.Vertices){nn.StartWidth=t;nn.EndWidth=t;}}));
            o.Add(NumRow(ed,pl,"KT_CURTAIN",5,"Cao độ chân (mm)",cur.Z0,-1e6));
            o.Add(new PropRow{Group=G,Name="Nhúng tường",
                Value=cur.NoEmbed?"Không":"Có (khoét tường chứa vách)",
                Edit=PropEdit.Choice,Choices=new(){"Có (khoét tường chứa vách)","Không"},
                Set=s=>{
                    // The curtain is re-read when Set runs, and nothing happens if the flag
                    // already equals the choice. Embed runs after the flag is stored, inside the
                    // same Begin/End.
                    bool ne=s=="Không";
                    var c2=KtElems.CurtainOf(pl); if(c2==null||c2.NoEmbed==ne) return null;
                    ed.Begin(ne?"Thôi nhúng vách kính":"Nhúng vách kính vào tường");
                    try
                    {
                        ed.EditProps(new List<ACadSharp.Entities.Entity>{pl},e=>{
                            var x=KtElems.CurtainOf(e);x.NoEmbed=ne;KtElems.SetCurtain(e,x);
                        },"Nhúng vách kính");
                        KtCurtainEmbed.Embed(ed,pl,true);
                    }
                    finally{ed.End();}
                    return null;
                }});
            o.Add(new PropRow{Group=G,Name="Tấm theo ô (SUAVK T)",
                Value=cur.Panels.Count==0?"—":string.Join(", ",cur.Panels.GroupBy(kv=>KtElems.PanelName(kv.Value))
                    .Select(g=>g.Count()+" "+g.Key))});
            double L=PathLen(pl);
            // Area is path length × height converted from mm² to m²; L=5000 and H=3000 give 15.
            o.Add(new PropRow{Group=G,Name="Diện tích (m²)",Value=PropModel.F(Math.Round(L*cur.H/1e6,2))});
            return;
        }
        var rp=KtElems.RampOf(pl);
        if(rp!=null)
        {
            // Rewrites every text linked to this ramp through KT_RAMPPART with the slope
            // |Z1−Z0|/len×100. For example, Z0=0, Z1=450 and len=6000 give "DỐC i = 7.5%". Nothing
            // changes if the ramp or its axis cannot be resolved.
            Action<LwPolyline> relabel=p=>{
                // Cập nhật chữ độ dốc (KT_RAMPPART) gắn với dốc.
                var r=KtElems.RampOf(p);
                if(r==null||!KtElems.RampAxis(KtElems.Pts(p),r.Edge,out _,out _,out _,out _,out double len)) return;
                foreach(var t in ed.Doc.Entities.OfType<TextEntity>().Where(q=>Kx.Handle(q,"KT_RAMPPART")==p.Handle).ToList())
                    ed.EditProps(new[]{t},x=>((TextEntity)x).Value=
                        "DỐC i = "+(Math.Abs(r.Z1-r.Z0)/len*100).ToString("0.#",CI)+"%","Chữ độ dốc");
            };
            o.Add(NumRow(ed,pl,"KT_RAMP",0,"Cao độ đầu thấp (mm)",rp.Z0,-1e6));
            o.Add(NumRow(ed,pl,"KT_RAMP",1,"Cao độ đầu cao (mm)",rp.Z1,-1e6));
            // Thickness is stored at index 3 of KT_RAMP.
            o.Add(NumRow(ed,pl,"KT_RAMP",3,"Dày bản (mm)",rp.T,50));
            if(KtElems.RampAxis(KtElems.Pts(pl),rp.Edge,out _,out _,out _,out _,out double len0))
            {
                o.Add(new PropRow{Group=G,Name="Dài dốc (mm)",Value=PropModel.F(Math.Round(len0))});
                // Slope uses the same formula as the label, rounded to one decimal.
                o.Add(new PropRow{Group=G,Name="Độ dốc (%)",Value=PropModel.F(Math.Round(Math.Abs(rp.Z1-rp.Z0)/len0*100,1))});
            }
            // Sửa cao độ đầu dốc thì cập nhật luôn chữ độ dốc.
            foreach(var r in o.Where(x=>x.Group==G&&(x.Name=="Cao độ đầu thấp (mm)"||x.Name=="Cao độ đầu cao (mm)")).ToList())
            {
                // The original Set runs first and opens its own Begin/End inside this one. The
                // labels are relabelled only when it reports no error.
                var set0=r.Set; r.Set=s=>{
                    ed.Begin(r.Name);
                    try{var e2=set0(s);if(e2!=null)return e2;relabel(pl);return null;}
                    finally{ed.End();}
                };
            }
        }
    }

    /// <summary>Đổi mẫu đồ đạc: chèn mẫu mới đúng vị trí, hướng, lật, lớp và
    /// màu của mẫu cũ rồi xoá mẫu cũ.</summary>
    public static string SwapFurn(CadEditor ed,System.Collections.Generic.List<Insert> targets,Insert cur,DoorSample s)
    {
        Insert made=null;
        // Each target gets a new sample placed at its insert point and rotation, then the old
        // insert is deleted. The first placement error returns at once, leaving the targets
        // already swapped in place.
        ed.Begin("Đổi mẫu "+s.Name+(targets.Count>1?" ("+targets.Count+" món)":""));
        try
        {
            foreach(var d in targets)
            {
                string err=KtDoors.PlaceBlock(ed,s,d.InsertPoint.X,d.InsertPoint.Y,d.Rotation,out var ins);
                if(err!=null||ins==null) return err??"Không đặt được mẫu "+s.Name;
                var src=d;
                ed.EditProps(new[]{ins},x=>{
                    var e=(Insert)x;
                    // A sign is flipped only when the mirror states differ, so the new sample
                    // keeps its own scale magnitude but copies the old one's mirroring.
                    if(src.XScale<0!=e.XScale<0) e.XScale=-e.XScale;
                    if(src.YScale<0!=e.YScale<0) e.YScale=-e.YScale;
                    e.InsertPoint=src.InsertPoint; e.Normal=src.Normal;
                    if(src.Layer!=null) e.Layer=src.Layer;
                    e.Color=src.Color;
                },"Đổi mẫu đồ đạc");
                ed.Delete(new List<Entity>{d});
                // The selection moves to the replacement of the clicked item.
                if(d==cur) made=ins;
            }
            ed.Selection.Clear();
            if(made!=null) ed.Selection.Add(made);
        }finally{ed.End();}
        return null;
    }

    /// <summary>Đổi cao cửa (KT_QTY[4]).</summary>
    public static string SetDoorHeight(CadEditor ed,Insert d,double h)
    {
        // Written as !(h>0) so that NaN is rejected too.
        if(!(h>0)) return "Cần số > 0";
        return SetDoorQty(ed,d,4,h,"Cao cửa");
    }

    /// <summary>Cao bậu: KT_QTY[5].</summary>
    public static string SetDoorSill(CadEditor ed,Insert d,double v)
    {
        if(!(v>=0)) return "Cần số ≥ 0";
        // A sill needs KT_QTY to hold at least six entries; otherwise SetVal would ignore index 5.
        if(Kx.Values(d,"KT_QTY").Count<6) return "Cửa chưa có số liệu cao bậu (KT_QTY) — đặt lại bằng CUA / DATCUA";
        return SetDoorQty(ed,d,5,v,"Cao bậu cửa");
    }

    static string SetDoorQty(CadEditor ed,Insert d,int i,object v,string what)
    {
        // An empty string is rejected, while other values, including 0, are written.
        if(v is string s&&s.Length==0) return "Giá trị trống";
        ed.Begin(what);
        try
        {
            ed.EditProps(new[]{d},x=>{
                // Material (i=3) goes to KT_DOOR[3] and height (i=4) to KT_DOOR[2], keeping
                // SameType and NewCode comparisons in step with KT_QTY.
                SetVal(x,"KT_QTY",i,v);
                // Vật liệu (i=3) và chiều cao (i=4) cũng ghi vào KT_DOOR.
                if(i==3) SetVal(x,"KT_DOOR",3,v);
                else if(i==4) SetVal(x,"KT_DOOR",2,v);
            },what);
            KtDoors.LabelSync(ed,d,true);
        }
        finally{ed.End();}
        return null;
    }

    /// <summary>Đổi mã cửa: ghi KT_QTY[1] và KT_DOOR[0]; từ chối nếu mã đã
    /// dùng cho cửa khác khác rộng, cao, vật liệu hoặc loại.</summary>
    static string SetDoorCode(CadEditor ed,Insert d,string s)
    {
        // Codes are trimmed and upper-cased, so "d1 " is stored as "D1".
        s=(s??"").Trim().ToUpperInvariant();
        if(s.Length==0) return "Mã cửa trống";
        var qty=Kx.Values(d,"KT_QTY");
        double w=DoorWidth(d),h=Dbl(qty,4);
        string mat=qty.Count>=4?Str(qty[3]):"";
        string kind=(d.Layer?.Name??"").ToUpperInvariant()=="KT-CUA-SO"?"CUA SO":"CUA DI";
        // A code already used by another door is accepted only when width and height are within 1
        // unit and material and kind match; the door then joins that type. Material is read from
        // KT_QTY only here.
        foreach(var x in ed.Doc.Entities.OfType<Insert>())
        {
            if(x==d) continue;
            var v=Kx.Values(x,"KT_DOOR");
            if(v.Count<5||Str(v[0])!=s) continue;
            if(Math.Abs(Dbl(v,1)-w)>1||Math.Abs(Dbl(v,2)-h)>1||Str(v[3])!=mat||Str(v[4])!=kind)
                return "Mã "+s+" đã dùng cho cửa khác ("+Str(v[4])+" "+PropModel.F(Dbl(v,1))+"×"
                    +PropModel.F(Dbl(v,2))+" "+Str(v[3])+")";
        }
        ed.Begin("Mã cửa");
        try
        {
            ed.EditProps(new[]{d},x=>{
                SetVal(x,"KT_QTY",1,s);SetVal(x,"KT_DOOR",0,s);
            },"Mã cửa");
            KtDoors.LabelSync(ed,d,true);
        }finally{ed.End();}
        return null;
    }

    /// <summary>Đổi cửa sang mẫu khác: đặt mẫu mới vào tường chủ với số liệu
    /// của cửa cũ (rộng, dày, mã, vật liệu, cao, bậu), xoá cửa cũ cùng nhãn
    /// rồi dựng lại tường.</summary>
    public static string SwapDoor(CadEditor ed,Insert d,DoorSample s,out Insert made)
    {
        made=null;
        var doc=ed.Doc;
        var src=KtTempDims.HostSource(doc,d);
        if(src==null) return "Cửa chưa liên kết tường";
        // Corners 0 and 2 of the footprint give the centre. Corner 0 to the point at indexes 6 and
        // 7 gives the wall-normal direction, and that length is the opening thickness nl.
        var fp=KtEdit.Footprint(d,0,out string err);
        if(fp==null) return err;
        double cx=(fp[0]+fp[4])/2,cy=(fp[1]+fp[5])/2;
        double nnx=fp[6]-fp[0],nny=fp[7]-fp[1],nl=Math.Sqrt(nnx*nnx+nny*nny);
        if(nl<1e-6) return "Cửa không có bề dày ô mở";
        nnx/=nl;nny/=nl;
        var dm=KtDoors.Measure(d,out _);
        double sideV=1;
        // The opening side comes from the sign of dm[4], flipped when YScale is negative and
        // rotated into drawing space, then compared with the normal. With no measurement it
        // defaults to the positive normal side.
        if(dm!=null&&dm[4]!=0)
        {
            // Phía mở của cửa theo hướng vuông góc trục khối.
            double sxs=dm[4]*(d.YScale<0?-1:1);
            double ex=-Math.Sin(d.Rotation)*sxs,ey=Math.Cos(d.Rotation)*sxs;
            sideV=ex*nnx+ey*nny>=0?1:-1;
        }
        // The new door is placed near the face on the opening side. For example, nl=200 gives an
        // inset of 5, so the point lies 95 from the centre along the normal.
        double inset=Math.Min(nl*0.1,5);
        double px=cx+nnx*sideV*(nl/2-inset);
        double py=cy+nny*sideV*(nl/2-inset);
        // Only walls whose KT_HOSTW points at the source are candidates. The one whose bounding
        // box, widened by 1, contains the centre is preferred, otherwise the first candidate.
        var walls=doc.Entities.Where(e=>KtModel.IsWall(e)&&Kx.Handle(e,"KT_HOSTW")==src.Handle).ToList();
        var wall=walls.FirstOrDefault(e=>{
                var b=KtModel.Box(e);
                return b!=null&&cx>=b[0]-1&&cx<=b[2]+1&&cy>=b[1]-1&&cy<=b[3]+1;
            })
            ??walls.FirstOrDefault();
        if(wall==null) return "Không tìm thấy tường hiện của cửa";
        var qty=Kx.Values(d,"KT_QTY");
        var door=Kx.Values(d,"KT_DOOR");
        bool win=(d.Layer?.Name??"").ToUpperInvariant()=="KT-CUA-SO";
        // Windows always use the family 2 options, whatever the sample's family.
        var opts=DoorOpts.For(s.Family==2||win?2:s.Family);
        opts.Width=DoorWidth(d);
        // Thickness is rounded to the nearest 10; nl=195 gives Floor(19.5+0.5)×10 = 200.
        opts.Thick=10*Math.Floor(nl/10+0.5);
        opts.Mode=0;
        // A KT_QTY list with at least six entries supplies code, floor, material, height and sill.
        // Otherwise KT_DOOR supplies code, material and height, and zero heights keep the option
        // default.
        if(qty.Count>=6)
        {
            opts.Code=Str(qty[1]);
            opts.Floor=Str(qty[2]);
            opts.Material=Str(qty[3]);
            opts.Height=Dbl(qty,4)>0?Dbl(qty,4):opts.Height;
            opts.Sill=Dbl(qty,5);
        }
        else if(door.Count>=5)
        {
            opts.Code=Str(door[0]);
            opts.Material=Str(door[3]);
            opts.Height=Dbl(door,2)>0?Dbl(door,2):opts.Height;
        }
        if(string.IsNullOrEmpty(opts.Code)) opts.Code="AUTO";
        var labels=KtModel.Build(doc).RefsTo(d,"KT_DOOR_LABEL").ToList();
        // A label is placed when the old door had none or at least one visible label.
        opts.Label=labels.Count==0||labels.Any(x=>!x.IsInvisible);
        ed.Begin("Đổi mẫu cửa "+s.Name);
        try
        {
            err=KtDoors.Place(ed,s,opts,wall,px,py,out made);
            // A rejected code, recognised by the error prefix, is retried once with AUTO.
            if(err!=null&&opts.Code!="AUTO"&&err.StartsWith("Mã cửa",StringComparison.Ordinal))
            {
                // Mã cũ không dùng được cho mẫu mới: cấp mã tự động.
                opts.Code="AUTO";
                err=KtDoors.Place(ed,s,opts,wall,px,py,out made);
            }
            if(err!=null){made=null;return err;}
            var gone=new List<Entity>{d};
            gone.AddRange(labels);
            // The old insert and its labels are deleted only after the new door is placed. The
            // host walls are then rebuilt from the source handle.
            ed.Delete(gone);
            KtEdit.RebuildHosts(ed,new[]{src.Handle});
            KtDoors.LabelSync(ed,made,opts.Label);
            ed.Selection.Clear();
            ed.Selection.Add(made);
        }
        finally{ed.End();}
        return null;
    }

    /// <summary>Vật liệu tường: theo KT_SOURCE của nguồn, hoặc theo hatch của
    /// tường, hoặc theo vật liệu trong KT_QTY[3].</summary>
    public static int WallMaterial(ACadSharp.CadDocument doc,Entity wall)
    {
        // Priority order: KT_SOURCE[0] if it converts to an integer, then the material recovered
        // from the owned hatch, then the KT_QTY[3] text. A failed conversion falls through to the
        // next source.
        var src=KtDoors.SourceOf(doc,wall);
        if(src!=null)
        {
            var sv=Kx.Values(src,"KT_SOURCE");
            if(sv.Count>=1)
            {
                try{return Convert.ToInt32(sv[0],CI);}
                catch{}
            }
        }
        var hatch=KtModel.Build(doc).RefsTo(wall,"KT_OWNER").OfType<Hatch>().FirstOrDefault();
        if(hatch!=null&&KtDoors.Recover(doc,hatch,out int mat,out _,out _)) return mat;
        var qty=Kx.Values(wall,"KT_QTY");
        switch(qty.Count>=4?Str(qty[3]):"")
        {
            case "BTCT": return 3;
            case "BT": return 2;
            case "DA": return 4;
            // Any other text, including "GACH", gives 1 when a hatch exists and 0 otherwise.
            default: return hatch!=null?1:0;
        }
    }

    /// <summary>
    /// Maps 2..4 back to the same texts that WallMaterial reads. Every other number, including 0, 5
    /// and 6, becomes "GACH".
    /// </summary>
    static string QtyMat(int mat)
    {
        switch(mat)
        {
            case 4: return "DA";
            case 3: return "BTCT";
            case 2: return "BT";
            default: return "GACH";
        }
    }

    public static string SetWallMaterial(CadEditor ed,Entity wall,int mat)
    {
        // Material numbers outside 0..6, the MatLabels range, are refused before any edit begins.
        if(mat<0||mat>6) return "Vật liệu không hợp lệ";
        var doc=ed.Doc;
        var src=KtDoors.SourceOf(doc,wall);
        ed.Begin("Đổi vật liệu tường");
        try
        {
            var ents=new List<Entity>{wall};
            if(src!=null) ents.Add(src);
            // KT_QTY[3] is written on the wall and its source only where the list has at least
            // four entries.
            var withQty=ents.Where(x=>Kx.Values(x,"KT_QTY").Count>=4).ToList();
            if(withQty.Count>0)
                ed.EditProps(withQty,x=>SetVal(x,"KT_QTY",3,QtyMat(mat)),"Vật liệu tường");
            KtWallTypes.SetCoreMat(ed,wall,mat);
            if(src!=null)
            {
                var sv=Kx.Values(src,"KT_SOURCE");
                // A positive stored gap and a stored angle are kept; otherwise the document
                // default gap and π/4 are used. The hosts are then rebuilt from the source, so
                // hatches are not edited directly in this branch.
                double gap=sv.Count>=2&&sv[1] is double g0&&g0>0?g0:KtWalls.DefaultGap(doc);
                double ang=sv.Count>=3&&sv[2] is double a0?a0:Math.PI/4;
                ed.EditProps(new[]{src},x=>Kx.Set(x,"KT_SOURCE",new object[]{(short)mat,gap,ang}),"Vật liệu tường");
                KtEdit.RebuildHosts(ed,new[]{src.Handle});
                return null;
            }
            var hatches=KtModel.Build(doc).RefsTo(wall,"KT_OWNER").OfType<Hatch>().ToList();
            // With no source, material 0 removes the owned hatches and adds none.
            if(mat==0)
            {
                if(hatches.Count>0) ed.Delete(hatches.Cast<Entity>().ToList());
                return null;
            }
            if(hatches.Count>0)
            {
                foreach(var h in hatches)
                {
                    // Gap and angle are kept from the existing hatch unless they cannot be
                    // recovered or its old material was 0 or 6.
                    if(!KtDoors.Recover(doc,h,out int old,out double gap,out double ang)||old==0||old==6)
                    {
                        gap=KtWalls.DefaultGap(doc);
                        ang=Math.PI/4;
                    }
                    double gg=gap,aa=ang;
                    ed.EditProps(new[]{h},x=>KtWalls.SetPattern((Hatch)x,mat,gg,aa),"Vật liệu tường");
                }
                return null;
            }
            var loops=KtEdit.Loops(wall);
            // With no hatch yet, one is made from the wall loops and tied to the wall through
            // KT_OWNER. Nothing is added when there are no loops.
            var nh=loops.Count>0?KtWalls.MakeHatch(doc,loops,mat,KtWalls.DefaultGap(doc),Math.PI/4):null;
            if(nh!=null)
            {
                Kx.Set(nh,"KT_OWNER",new object[]{wall.Handle});
                ed.AddEntities(new List<Entity>{nh},"Hatch tường");
            }
        }
        finally{ed.End();}
        return null;
    }

    /// <summary>Chiều cao tầng (mm) tại điểm: hiệu cao độ tầng trên và tầng
    /// chứa điểm; 0 nếu không xác định.</summary>
    public static double StoreyHeight(ACadSharp.CadDocument doc,double x,double y)
    {
        List<Storey> all;
        // Any failure while loading storeys gives 0.
        try{all=Storeys.Get(KcCad.Load(doc,null));}
        catch{return 0;}
        var zoned=all.Where(t=>t.HasRegion).ToList();
        // Only storeys with a region are considered, in the order returned. The first one
        // containing the point gives the next storey's elevation minus its own, times 1000; 3.3
        // and 6.6 give 3300. The last storey gives 0.
        for(int i=0;i<zoned.Count;i++)
            if(zoned[i].Contains(x,y))
                return i+1<zoned.Count?(zoned[i+1].Elev-zoned[i].Elev)*1000:0;
        return 0;
    }

    static void WallRows(CadEditor ed,Entity wall,List<PropRow> o)
    {
        var doc=ed.Doc;
        var qty=Kx.Values(wall,"KT_QTY");
        var info=KtWallTypes.InfoOf(doc,wall);
        var names=KtWallTypes.All(doc).Select(t=>t.Name).ToList();
        // The picked point is copied now, so the Set callbacks still act on the segment that was
        // clicked when the rows were built.
        var seg=KtWallTypes.PickedComp(doc,wall,info.Comps);
        if(seg!=null)
        {
            string sl=seg.Type.Length>0?seg.Type:"(tự do)";
            double px=KtWallTypes.PickX,py=KtWallTypes.PickY;
            var segNames=new List<string>(names);
            // A label that is not a named type is put first, so the current value stays among the
            // choices.
            if(!names.Contains(sl)) segNames.Insert(0,sl);
            o.Add(new PropRow{Group=G,Name="Kiểu tường (đoạn bấm)",Value=sl,
                Edit=PropEdit.Choice,Choices=segNames,
                Set=s=>{
                    if(s==sl) return null;
                    var t=KtWallTypes.Get(doc,s);
                    if(t==null) return "Không có kiểu tường \""+s+"\"";
                    return KtWallTypes.SetTypeAt(ed,wall,t,px,py);
                }});
            o.Add(new PropRow{Group=G,Name="Cấu tạo (đoạn bấm)",Value=seg.Layers.Describe()});
            o.Add(new PropRow{Group=G,Name="Dày lõi (đoạn bấm, mm)",Value=PropModel.F(seg.Layers.CoreT),Edit=PropEdit.Number,
                Set=s=>{
                    // Accepts 10..3000 mm. The type is cloned with the new core thickness, and an
                    // existing type with an identical Spec is reused instead of the clone.
                    if(!PropModel.Num(s,out var v)||v<10||v>3000) return "Cần số từ 10 đến 3000 (mm)";
                    if(Math.Abs(v-seg.Layers.CoreT)<1e-6) return null;
                    var t=seg.Layers.Clone("");
                    t.Core.T=v;
                    var same=KtWallTypes.All(doc).FirstOrDefault(x=>x.Spec==t.Spec);
                    if(same!=null) t=same;
                    return KtWallTypes.SetTypeAt(ed,wall,t,px,py);
                }});
        }
        var choices=new List<string>(names);
        if(!names.Contains(info.TypeLabel)) choices.Insert(0,info.TypeLabel);
        o.Add(new PropRow{Group=G,Name=seg!=null?"Kiểu tường (cả tường)":"Kiểu tường",Value=info.TypeLabel,
            Edit=info.Comps.Count>0?PropEdit.Choice:PropEdit.Text,Choices=choices,
            Set=s=>{
                if(s==info.TypeLabel) return null;
                var t=KtWallTypes.Get(doc,s);
                if(t==null) return "Không có kiểu tường \""+s+"\"";
                return KtWallTypes.SetType(ed,wall,t,null);
            }});
        if(info.Layers.Length>0&&seg==null)
            o.Add(new PropRow{Group=G,Name="Cấu tạo (trái → phải chiều vẽ)",Value=info.Layers});
        int mat=WallMaterial(doc,wall);
        // The material is clamped to 0..6 for display; a change calls SetWallMaterial only when
        // the index differs.
        o.Add(new PropRow{Group=G,Name="Vật liệu tường",Value=MatLabels[Math.Max(0,Math.Min(6,mat))],
            Edit=PropEdit.Choice,Choices=MatLabels.ToList(),
            Set=s=>{
                int k=Array.IndexOf(MatLabels,s);
                if(k<0) return "Vật liệu không hợp lệ";
                return k!=mat?SetWallMaterial(ed,wall,k):null;
            }});
        // Thickness comes from KT_QTY[5]; failing that, a code like "T220" is parsed to 220.
        double thick=Dbl(qty,5);
        if(thick<=0&&qty.Count>=2)
        {
            string code=Str(qty[1]);
            if(code.StartsWith("T")) double.TryParse(code.Substring(1),NumberStyles.Float,CI,out thick);
        }
        // Core thickness is editable only for a layered wall with no picked segment. Otherwise a
        // positive plain thickness is shown read-only.
        if(info.Comps.Count>0&&seg==null)
            o.Add(new PropRow{Group=G,Name="Dày lõi (mm)",Value=PropModel.F(info.CoreT),Edit=PropEdit.Number,
                Set=s=>{
                    if(!PropModel.Num(s,out var v)) return "Cần số (mm)";
                    return Math.Abs(v-info.CoreT)<1e-6?null:KtWallTypes.SetCoreT(ed,wall,v);
                }});
        else if(thick>0)
            o.Add(new PropRow{Group=G,Name="Dày (mm)",Value=PropModel.F(thick)});
        if(qty.Count>=5)
        {
            var box=KtModel.Box(wall);
            double sh=box!=null?StoreyHeight(doc,(box[0]+box[2])/2,(box[1]+box[3])/2):0;
            string auto=sh>0?"Theo tầng ("+PropModel.F(sh)+")":null;
            // The storey-height choice is offered only when StoreyHeight gives a positive value.
            // Picking it writes that height; any other input must be a positive number.
            o.Add(new PropRow{Group=G,Name="Chiều cao (mm)",Value=PropModel.F(Dbl(qty,4)),Edit=PropEdit.EditableChoice,
                Choices=auto==null?new List<string>():new List<string>{auto},
                Set=s=>{
                    double h;
                    if(auto!=null&&s==auto) h=sh;
                    else if(!PropModel.Num(s,out h)||h<=0) return "Cần số > 0"+(auto!=null?" hoặc \""+auto+"\"":"");
                    return SetWallHeight(ed,wall,h);
                }});
            if(qty.Count>=3) o.Add(new PropRow{Group=G,Name="Tầng",Value=Str(qty[2])});
        }
        var off=Kt3D.WallOffsets(wall);
        // k copies i so that each callback keeps its own index: 0 for the base offset, 1 for the
        // top. Values beyond ±100000 are rejected.
        for(int i=0;i<2;i++)
        {
            int k=i;
            o.Add(new PropRow{Group=G,Name=k==0?"Lệch chân (mm)":"Lệch đỉnh (mm)",Value=PropModel.F(off[k]),Edit=PropEdit.Number,
                Set=s=>PropModel.Num(s,out var v)&&!(Math.Abs(v)>100000)?SetWallOffset(ed,wall,k,v):"Cần số (mm, âm = xuống)"});
        }
    }

    /// <summary>Lệch chân (i=0) hoặc đỉnh (i=1) tường trong KT_WALL3D; cả hai
    /// bằng 0 thì bỏ dữ liệu.</summary>
    public static string SetWallOffset(CadEditor ed,Entity wall,int i,double v)
    {
        var src=KtDoors.SourceOf(ed.Doc,wall);
        var ents=new List<Entity>{wall};
        if(src!=null) ents.Add(src);
        // The offset is written on the wall and its source. When both offsets are zero, KT_WALL3D
        // is removed instead of being stored as zeros.
        ed.EditProps(ents,x=>{
            var off=Kt3D.WallOffsets(x);
            off[i]=v;
            if(off[0]==0&&off[1]==0) Kx.Remove(x,"KT_WALL3D");
            else Kx.Set(x,"KT_WALL3D",new object[]{off[0],off[1]});
        },i==0?"Lệch chân tường":"Lệch đỉnh tường");
        return null;
    }

    public static string SetWallHeight(CadEditor ed,Entity wall,double h)
    {
        var src=KtDoors.SourceOf(ed.Doc,wall);
        var ents=new List<Entity>{wall};
        if(src!=null) ents.Add(src);
        // Height is written to KT_QTY[4] on the wall and its source wherever the list has at least
        // five entries. If neither has such a list, an error is returned.
        var withQty=ents.Where(x=>Kx.Values(x,"KT_QTY").Count>=5).ToList();
        if(withQty.Count==0) return "Tường chưa có số liệu khối lượng (KT_QTY)";
        ed.EditProps(withQty,x=>SetVal(x,"KT_QTY",4,h),"Chiều cao tường");
        return null;
    }
}
