/*
 * Holds a fixed catalogue of fixture specifications that are looked up by type code, plus plain
 * data classes for pipes, marks, stacks and placed fixtures. DnPlumbResult gathers all of these
 * into one container.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

public class DnFixSpec
{
    public string Type, Name;
    public bool Cold, Hot;
    public char Drain;            // 'X','R' hoặc ' '
    public double Dd, Fu, Dfu;
    public DnFixSpec(string t, string n, bool c, bool h, char dr, double dd, double fu, double dfu)
    { Type=t; Name=n; Cold=c; Hot=h; Drain=dr; Dd=dd; Fu=fu; Dfu=dfu; }
    /// <summary>
    /// Matches Type by exact, case-sensitive string equality and returns null for an unknown code,
    /// so callers must check the result.
    /// </summary>
    public static DnFixSpec Of(string t) => All.FirstOrDefault(s => s.Type == t);
    /// <summary>
    /// Each type code appears once, so the first match is the only one. The MAY_LOC entry has a
    /// blank drain with zero Dd and Dfu, and PHEU has neither cold nor hot supply.
    /// </summary>
    public static readonly List<DnFixSpec> All = new(){
        new("BON_CAU","Xí bệt",    true,false, 'X',110,0.5,6),
        new("LAVABO","Lavabo",     true,true,  'R', 42,0.33,1),
        new("SEN","Sen tắm",       true,true,  'R', 60,0.67,2),
        new("BON_TAM","Bồn tắm",   true,true,  'R', 60,1.00,3),
        new("TIEU","Tiểu nam",     true,false, 'R', 42,0.17,2),
        new("CHAU_RUA","Chậu rửa bếp",true,true,'R',60,1.00,2),
        new("MAY_GIAT","Máy giặt", true,false, 'R', 60,1.00,3),
        new("CHAU_GIAT","Chậu giặt",true,false,'R', 60,1.00,2),
        new("MAY_RUA_BAT","Máy rửa bát",true,false,'R',42,0.50,2),
        new("MAY_LOC","Máy lọc nước",true,false,' ', 0,0.20,0),
        new("PHEU","Phễu thu sàn", false,false,'R', 60,0,1),
    };
}
public class DnPipe { public string Sys = "C"; public int Floor; public List<DnPt> Pts = new(); public double D, Slope; public string Label=""; public DnPt LabelAt; public double LabelRot; }
public class DnMark { public int Floor; public DnPt P; public double Rot; public string Code="", Note=""; public char Sys='C'; }
public class DnStack
{
    public int Col; public DnPt L; public int Z0, Z1; public bool Kept;
    /// <summary>
    /// Falls back to 0 when D is empty, because Max throws on an empty sequence.
    /// </summary>
    public double Dmax => D.Count>0 ? D.Values.Max():0;
    public string Code="", Sys="X";
    public Dictionary<int,double> D = new();
}
public class DnFix
{
    public int Floor, Room;
    public DnFixSpec Spec; public string Type="", Stack="", Supply="";
    public DnPt C, Wall, Back, Along;
    public double W,D;
    public bool Hot; public DnPt ColdAt, HotAt, DrainAt;
}
public class DnPlumbResult
{
    /// <summary>
    /// Floors has no initializer and stays null until it is assigned, unlike the other lists.
    /// </summary>
    public List<DnFloor> Floors;
    public List<DnStack> Stacks = new();
    public List<DnPipe> Pipes = new();
    public List<DnMark> Marks = new();
    public List<DnFix> Fix = new();
    public List<string> Notes = new();
    public Dictionary<string,double> HeaterOf = new();
}
