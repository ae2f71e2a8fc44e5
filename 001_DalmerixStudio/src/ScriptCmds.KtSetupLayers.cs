using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types;
using ACadSharp.Types.Units;
using CSMath;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        /// <summary>Dựng lại CHI TIẾT WC từ tham số (record input), rồi thay đúng nhóm cũ. Dùng cho SỬA record.</summary>
        internal static string KtWcRebuild(CadEditor ed, KtStair.ViewRec v)
        {
            var W = KtSection.WcParse(v.Input); if (W == null) return v.Id + ": không đọc được đầu vào";
            // DỊCH tham số theo độ dời neo: tham số input là toạ độ bản vẽ gốc
            var dShift = KtStair.AnchorShift(ed.Doc, v);
            Func<double[], double[]> shp = p => p == null ? null : new[]{p[0]+dShift.X, p[1]+dShift.Y};
            W.Target = shp(W.Target); W.Pt1 = shp(W.Pt1); W.Pt2 = shp(W.Pt2);
            var r = KtSection.WcBuild(ed, W);
            if (r.Err != null) return v.Id + ": " + r.Err + " — giữ hình cũ";
            var hs = new HashSet<ulong>(v.Handles);
            var old = ed.Doc.Entities.Where(e => hs.Contains(e.Handle)).ToList();
            if (old.Count > 0) ed.Delete(old);
            KtStair.Tag(r.Ents, v.Id);
            ed.AddEntities(r.Ents, "Vẽ lại chi tiết WC " + W.S("name"));
            KtStair.Put(ed, v.Id, "CTWC", KtSection.WcFormat(W), v.Scale > 0 ? v.Scale : KtDims.Scale(ed.Doc), r.Ents, W.Target[0], W.Target[1], r.Boxes, r.Srcs);
            return v.Id + " " + W.S("name") + ": " + r.Ents.Count + " đối tượng";
        }

        /// <summary>Công tắc TỰ CẬP NHẬT mặt cắt / mặt đứng theo mặt bằng.
        /// BẬT: sửa mặt bằng thì MCAT liên quan tự vẽ lại, cùng bước hoàn tác.</summary>
        private static IEnumerable<Ask> KtLinkAutoCmd(ScriptCtx c)
        {
            yield return c.Key("tự cập nhật mặt cắt / mặt đứng theo mặt bằng [B bật / T tắt]", "B T",
                KtLinkAuto.On ? "B" : "T");
            if (!c.R.None) KtLinkAuto.On = c.R.Is("B");
            c.Note("Tự cập nhật: " + (KtLinkAuto.On
                ? "BẬT — sửa mặt bằng thì mặt cắt / mặt đứng MCAT liên quan tự vẽ lại (cùng bước hoàn tác)."
                : "TẮT — dùng CNMC để vẽ lại."));
        }

        /// <summary>CNMC: chọn một đối tượng của mặt cắt / mặt đứng hay chi tiết WC (Enter = tất cả) -> vẽ lại theo bối cảnh lưu.</summary>
        private static IEnumerable<Ask> KtSectionUpdate(ScriptCtx c)
        {
            var all = KtStair.All(c.Doc).Where(x => x.Kind == "MCAT" || x.Kind == "CTWC").ToList();
            if (all.Count == 0) { c.Note("Bản vẽ chưa có mặt cắt / mặt đứng MCAT nào."); yield break; }
            yield return c.Pick("chọn một đối tượng của mặt cắt cần vẽ lại (Enter = mọi mặt cắt MCAT)", null, null, null);
            var views = all;
            if (!c.R.None && c.R.Ent != null)
            {
                var v = KtStair.Get(c.Doc, c.R.Ent);
                if (v == null || (v.Kind != "MCAT" && v.Kind != "CTWC")) { c.Note("Đối tượng không thuộc mặt cắt / mặt đứng MCAT hay chi tiết WC."); yield break; }
                views = new List<KtStair.ViewRec> { v };
            }
            var outs = views.Select(v => KtSectionRebuild(c.Ed, v)).ToList();
            c.Note("CNMC: " + string.Join("; ", outs));
        }

        private static void RegKtSetup()
        {
            //  KT: chuẩn hóa bản vẽ + sửa lưới trục
            Reg("CHUAN", "CHUẨN HÓA BẢN VẼ", "CHUAN", KtSetup);
            Reg("STRUC", "SỬA LƯỚI TRỤC LTC", "STRUC", KtAxisFix);
        }

        /// <summary>Đọc các tham số thiết lập (UiMem) — có mặc định khi chưa lưu.</summary>
        internal static bool KtAutoHatch => TorvoLia.UiMem.Get("kt_setup_auto") != "1";   // chế độ hatch ngoài: mặc định TỰ ĐỘNG
        internal static double KtPaper(string key)
        {
            var row = KtPaperRows.FirstOrDefault(t => t.Item1 == key);
            double dflt = row != null ? row.Item3 : 2.5, v;
            string s = TorvoLia.UiMem.Get("kt_setup_" + key);
            return !string.IsNullOrEmpty(s) && double.TryParse(s.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, SCI, out v) && v > 0 && v < 100 ? v : dflt;
        }
        // ---- Nhóm nét: 4 nhóm + ánh xạ lớp (thang TCVN/ISO: 0.13/0.18/0.25/0.35/0.5/0.7/1.0/1.4) ----
        /// <summary>Ba mức nét ĐẶC TRƯNG {thin, medium, thick} (1/100 mm) của nhóm g.</summary>
        private static int[] KtNets(int g)
        {
            g = Math.Max(0, Math.Min(3, g));
            return new[] { new[] { 13, 18, 25, 13 }[g], new[] { 25, 35, 50, 40 }[g], new[] { 50, 70, 100, 50 }[g] };
        }
        /// <summary>Màu / nét / kiểu đường của layer KT theo nhóm nét g.</summary>
        private static void KtLayerRow(string name, int g, out short aci, out int lw, out string lt)
        {
            // nhóm 4 (g == 3): bảng riêng KtWalls.HsktRow
            if (g == 3 && KtWalls.HsktRow(name, out aci, out lw, out lt))
            {
                if (lt == null) lt = "Continuous";
                return;
            }
            var ww = KtNets(g); int th = ww[0], md = ww[1], th2 = ww[2];
            if (name == "KT-TRUC" || name == "KT-HATCH" || name == "KT-KHUAT" || name == "KT-VPORT")
                aci = 8;
            else if (name == "KT-TENTRUC") aci = 3;
            else if (name == "KT-COT") aci = 4;
            else if (name == "KT-TUONG" || name == "KT-VUA") aci = 1;
            else if (name == "KT-CUA-DI" || name == "KT-CUA-SO") aci = 5;
            else if (name == "KT-GHICHU" || name == "KT-DIM") aci = 2;
            else aci = 7;   // 7 = màu nền (đen/trắng hiển thị theo nền)

            lw = (name == "KT-COT" || name == "KT-TUONG") ? md
                : (name == "KT-MATCAT" || name == "KT-KHUNG") ? th2
                : name == "KT-HATCH" ? (th <= 13 ? 9 : 13)   // hatch 09: nét rất mảnh
                : th;
            lt = name == "KT-TRUC" ? "KT-04-" + th
                : name == "KT-KHUAT" ? "KT-02-" + th
                : "Continuous";
        }
        /// <summary>Nhóm nét đã lưu (XRecord VNM_NHOMNET) — trả def khi chưa lưu.</summary>
        private static int KtGroupOf(CadDocument doc, int def)
        {
            try
            {
                XRecord xr;
                if (doc.RootDictionary.TryGetEntry("VNM_NHOMNET", out xr))
                    foreach (var e in xr.Entries)
                        if (e.Code == 90 || e.Code == 70)
                        { int v = Convert.ToInt32(e.Value, SCI); if (v >= 0 && v <= 3) return v; }
            }
            catch { }
            return def;
        }
        /// <summary>Ghi/xóa bản ghi 1 giá trị trên từ điển gốc kèm Hoàn tác.</summary>
        private static void KtPutRootRecord(CadEditor ed, string key, int code, object value, string what)
        {
            var doc = ed.Doc;
            object old = null; int oldCode = 0; bool had = false;
            XRecord xr;
            if (doc.RootDictionary.TryGetEntry(key, out xr))
            {
                had = true;
                var e = xr.Entries.FirstOrDefault();
                if (e != null) { old = e.Value; oldCode = e.Code; }
            }
            // exists = false: xóa bản ghi; true: ghi (tạo mới nếu chưa có)
            Action<bool, int, object> write = (exists, cd, v) =>
            {
                XRecord cur; bool has = doc.RootDictionary.TryGetEntry(key, out cur);
                if (!exists) { if (has) doc.RootDictionary.Remove(key); return; }
                if (!has) { cur = new XRecord(key); doc.RootDictionary.Add(cur); }
                cur.Clear(); cur.CreateEntry(cd, v);
            };
            ed.RunFn(what, () => write(true, code, value), () => write(had, oldCode, old));
        }

        /// <summary>Đồng bộ layer kết cấu lên nhóm nét g (Hoàn tác đủ): màu, kiểu đường, nét, in/không in.
        /// objects = đưa đối tượng chưa khóa trên các lớp đó về ByLayer.
        /// Trả {số lớp đã đặt, số đối tượng đã sửa, số đối tượng khóa}.</summary>
        static int[] KcLayerSync(ScriptCtx c, int g, bool update, bool objects)
        {
            var doc = c.Doc;
            KcCad.Open(c.Ed);
            // 4 nhóm × 3 mức nét {mảnh, vừa, đậm} (1/100 mm)
            int[,] levels={{13,25,50},{18,35,70},{25,50,100},{13,30,40}};
            var lays=new List<Tuple<Layer,ACadSharp.Color,LineType,LineWeightType,bool>>();
            var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var kv in TorvoLia.Acad.Lay){
                string n=TorvoLia.Acad.LayerName(kv.Key); names.Add(n);
                if(!doc.Layers.Contains(n)||update){
                    var L=KcCad.LayerOf(doc,kv.Key);
                    var lt=kv.Key=="TRUC"?TorvoLia.Acad.LtName("CENTER"):"Continuous";
                    var ltl=lt=="Continuous"?(doc.LineTypes.TryGetValue("Continuous",out var t)?t:null):KcCad.EnsureLinetype(doc,lt);
                    lays.Add(Tuple.Create(L,new ACadSharp.Color(kv.Value.Item2),ltl,
                        (LineWeightType)(short)levels[Math.Max(0,Math.Min(3,g)),Math.Max(0,Math.Min(2,kv.Value.Item3))],
                        kv.Key!="MBTIM"&&kv.Key!="VUNG"&&kv.Key!="VP"));
                }
            }
            var before=lays.Select(t=>Tuple.Create(t.Item1,t.Item1.Color,t.Item1.LineType,t.Item1.LineWeight,t.Item1.PlotFlag)).ToList();
            Action<List<Tuple<Layer,ACadSharp.Color,LineType,LineWeightType,bool>>> apply=ls=>{
                foreach(var v in ls){v.Item1.Color=v.Item2;if(v.Item3!=null)v.Item1.LineType=v.Item3;v.Item1.LineWeight=v.Item4;v.Item1.PlotFlag=v.Item5;}};
            if(lays.Count>0)c.Ed.RunFn("Lớp kết cấu",()=>apply(lays),()=>apply(before));
            int nObj=0,nLocked=0;
            if(objects)
            {
                var onLay=doc.Entities.Where(e=>e.Layer!=null&&names.Contains(e.Layer.Name)).ToList();
                var todo=onLay.Where(e=>!KtLocked(e)&&(!e.Color.IsByLayer||e.LineWeight!=(LineWeightType)(-1))).ToList();
                nLocked=onLay.Count(e=>KtLocked(e));
                nObj=c.Ed.EditProps(todo,e=>{
                    e.Color=ACadSharp.Color.ByLayer;e.LineWeight=(LineWeightType)(short)(-1);},
                    "Đối tượng KC về ByLayer");
            }
            return new[]{lays.Count,nObj,nLocked};
        }
        /// <summary>Chuẩn kích thước 1:n: tạo / cập nhật kiểu DIM "DALMERIX_1-n" theo KtDims.Std và đặt làm hiện hành
        /// (Hoàn tác đủ). update = đưa mọi DIM chưa khóa về chuẩn. Trả (tên kiểu, số DIM đã sửa).</summary>
        static Tuple<string,int> KtDimStd(ScriptCtx c,double n,bool update)
        {
            var doc=c.Doc;var sd=KtDims.Std(doc);
            string name="DALMERIX_1-"+Math.Round(n).ToString(SCI);
            bool creating=!doc.DimensionStyles.Contains(name);
            DimensionStyle ds=null;
            if(creating)c.Ed.RunFn("Kiểu DIM "+name,()=>{ds=KtDims.EnsureStyle(doc,n);},()=>{});
            else doc.DimensionStyles.TryGetValue(name,out ds);
            var txt=KtDims.TextStyle(doc,sd);
            var tick=sd["mark"]>0?null:KtTick(c.Ed,sd);   // mark>0: dùng mũi tên, không dùng tick
            var snap=KtStyleSnap(ds);string oldCur=null;
            try{oldCur=doc.Header.CurrentDimensionStyleName;}catch{}
            var hdr=KtHeaderOverrides(doc);
            DimensionStyle oldHdr=hdr!=null?(DimensionStyle)hdr.Clone():null;
            Action apply=()=>{
                ds.ScaleFactor=Math.Round(n);ds.TextHeight=sd["txt"];
                ds.ExtensionLineOffset=sd["exo"];ds.ExtensionLineExtension=sd["exe"];
                ds.DimensionLineGap=sd["gap"];
                ds.DecimalPlaces=(short)sd["dec"];ds.AngularDecimalPlaces=(short)sd["dec"];
                ds.TickSize=0;
                ds.ArrowSize=sd["asz"];ds.SeparateArrowBlocks=false;
                ds.TextVerticalAlignment=DimensionTextVerticalAlignment.Above;
                ds.TextInsideHorizontal=false;ds.TextOutsideHorizontal=false;
                ds.LinearUnitFormat=LinearUnitFormat.Decimal;ds.ZeroHandling=ZeroHandling.SuppressDecimalTrailingZeroes;
                ds.TextMovement=TextMovement.FreeMove;
                ds.DimensionTextArrowFit=TextArrowFitType.BestFit;
                ds.LinearScaleFactor=1.0;
                ds.DimensionLineColor=ACadSharp.Color.ByLayer;ds.ExtensionLineColor=ACadSharp.Color.ByLayer;
                ds.TextColor=ACadSharp.Color.ByLayer;
                ds.DimensionLineWeight=(LineWeightType)(-1);ds.ExtensionLineWeight=(LineWeightType)(-1);
                ds.IsExtensionLineLengthFixed=sd["fxl"]>0;
                ds.FixedExtensionLineLength=sd["fxl"]>0?sd["fxl"]:1.0;
                ds.ArrowBlock=tick;
                ds.DimensionLineExtension=tick!=null?sd["dle"]:0d;
                ds.Style=txt;
                doc.Header.CurrentDimensionStyleName=name;
                if(hdr!=null)KtCopyDimVars(ds,hdr);
                doc.Header.DimensionScaleFactor=Math.Round(n);
            };
            Action rv=()=>{KtStyleRestore(ds,snap);
                if(oldCur!=null&&doc.DimensionStyles.Contains(oldCur))doc.Header.CurrentDimensionStyleName=oldCur;
                if(hdr!=null&&oldHdr!=null)KtCopyDimVars(oldHdr,hdr);};
            c.Ed.RunFn("Chuẩn kích thước "+name,apply,rv);
            int nO=0;
            if(update)
            {
                var ov=new Dictionary<int,object>{{140,sd["txt"]},{42,sd["exo"]},
                    {44,sd["exe"]},{147,sd["gap"]},{271,(short)sd["dec"]},{142,0d},
                    {41,sd["asz"]},{173,(short)0},
                    {290,(short)(sd["fxl"]>0?1:0)},{49,sd["fxl"]>0?sd["fxl"]:1.0},
                    {77,(short)1},   // DIMTAD=1: chữ trên đường kích thước
                    {73,(short)0},   // DIMTIH=0
                    {74,(short)0},   // DIMTOH=0
                    {176,ACadSharp.Color.ByLayer.Index},{177,ACadSharp.Color.ByLayer.Index},{178,ACadSharp.Color.ByLayer.Index},
                    {340,txt}};
                if (tick != null) { ov[342] = tick; ov[46] = sd["dle"]; }
                else ov[46] = 0d;
                var dims=doc.Entities.OfType<Dimension>().Where(d=>!KtLocked(d)).ToList();
                nO=c.Ed.EditProps(dims,e=>{
                    if(tick==null){Dictionary<int,object>ovHav=DimGen.Overrides((Dimension)e);if(ovHav.ContainsKey(342)||ovHav.ContainsKey(341)||ovHav.ContainsKey(343))KtDimClearArrows((Dimension)e);}
                    DimSetOverrides((Dimension)e,ov);
                    if(DimGen.CanRebuild((Dimension)e))DimGen.Rebuild((Dimension)e);},
                    "DIM đã có về chuẩn");
            }
            return Tuple.Create(name,nO);
        }
        static void KtDimClearArrows(Dimension d)
        {
            var ov=DimGen.Overrides(d); ov.Remove(341); ov.Remove(342); ov.Remove(343);
            Kx.Remove(d,"ACAD");
            if(ov.Count>0)DimSetOverrides(d,ov);
        }
    }
}
