/*
 * Holds the layout data for the menu bar, the main ribbon and the context ribbon tabs as nested
 * string arrays, plus small static helpers that read that data. A ribbon cell encodes its role in
 * a prefix or marker. ColumnIds turns any cell into the command ids it carries. IsPanel,
 * IsExpander, MoreName and LayerRows classify groups and cells and pull out menu labels and layer
 * rows. TabInWorkspace filters tabs using DisciplineTabs, AdvancedTabs and Workspaces, while
 * LabelPriority and Category map a (tab, group) pair to a rank and a short category code.
 */
using System;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Bố cục dải băng &amp; menu.
/// </summary>
public static class UiLayout
{
    public static bool IsLayerCol(string c) => c == "@layer" || c.StartsWith("@layer:");

    public static string[][] LayerRows(string c) =>
        c.StartsWith("@layer:") ? c.Substring(7).Split('|').Select(r => r.Split(',')).ToArray() : Array.Empty<string[]>();

    public static bool IsPanel(string[] def) => def.Skip(1).Any(c => IsLayerCol(c) || c == "@props");

    public static System.Collections.Generic.IEnumerable<string> ColumnIds(string c)
    {
        // The properties panel carries no command ids, so it contributes nothing.
        if (c == "@props") return Array.Empty<string>();
        // Flattens the rows in order. A bare "@layer" yields nothing because LayerRows returns no
        // rows for it.
        if (IsLayerCol(c)) return LayerRows(c).SelectMany(r => r);
        // In an overflow menu the label sits between "M:" and the next colon and is not itself a
        // command.
        if (c.StartsWith("M:"))
        {
            // The search starts at index 2 to step past the prefix colon, so it finds the colon
            // that ends the menu label.
            int i = c.IndexOf(':', 2);
            // Only the first colon after the label splits, so ids that contain colons survive.
            // "M:Mẫu:MAU,SAMPLE:dam" yields MAU and SAMPLE:dam. A menu with no second colon yields
            // no ids.
            return i >= 0 ? c.Substring(i + 1).Split(',') : Array.Empty<string>();
        }
        // Size prefixes only change how a cell is drawn, so they are removed before splitting:
        // "L:LINE" yields LINE, and "I:SPLINE,XLINE,POINT" yields three ids.
        if ((c.StartsWith("L:") || c.StartsWith("I:"))) c = c.Substring(2);
        // Any remaining cell, such as "CIRCLE,ARC,RECT" or a single command with no comma, becomes
        // its comma-separated parts.
        return c.Split(',');
    }

    /// <summary>
    /// True only for a group's final cell when that cell is an "M:" menu whose label ends in
    /// "thêm". The last cell of Home "Vẽ" ("M:Vẽ thêm:...") qualifies. The last cell of Quản lý
    /// "Dòng lệnh" ("M:Lệnh dạng dòng lệnh:...") does not. "M:Mức chi tiết:..." in the middle of
    /// "Hiển thị 2D" never does, whatever its label.
    /// </summary>
    public static bool IsExpander(string[] def, int i)
    {
        // A null group, any index other than the last, or a last cell that is not a menu returns
        // false before the label is read.
        if (def == null || i != def.Length - 1 || !def[i].StartsWith("M:")) return false;
        int p = def[i].IndexOf(':', 2);
        // p is 2 for an empty label ("M::...") and -1 when there is no second colon. Both give an
        // empty label, which cannot end with the suffix.
        string header = p > 2 ? def[i].Substring(2, p - 2) : "";
        // The test looks only at the label text, so a label that no longer ends in "thêm" turns
        // the cell back into an ordinary menu.
        return header.EndsWith("thêm");
    }

    /// <summary>
    /// Returns the label of an "M:" cell, the text between the prefix and the next colon: "M:Sửa
    /// thêm:MOCORO,..." gives "Sửa thêm". It does not check the prefix, so it expects an "M:" cell.
    /// </summary>
    public static string MoreName(string c)
    {
        // The start index 2 needs c to be at least two characters long; IndexOf throws for a
        // shorter string.
        int p = c.IndexOf(':', 2);
        // With no second colon, or with an empty label, the result is an empty string.
        return p > 2 ? c.Substring(2, p - 2) : "";
    }

    /// <summary>
    /// Decides whether a ribbon tab is shown for the workspace row named ws, where adv turns the
    /// advanced tabs on. Advanced tabs depend only on adv. Tabs in neither list always show.
    /// Discipline tabs show only when the chosen workspace row lists them.
    /// </summary>
    public static bool TabInWorkspace(string tab, string ws, bool adv)
    {
        // This runs before the discipline test, so a name placed in both lists would follow adv
        // alone.
        if (Array.IndexOf(AdvancedTabs, tab) >= 0) return adv;
        // General tabs such as Trang chủ, Chèn, Xem or Quản lý are in neither list and so show in
        // every workspace.
        if (Array.IndexOf(DisciplineTabs, tab) < 0) return true;
        // An unknown or null workspace name falls back to the first row, "Tất cả", which lists all
        // seven discipline tabs, so nothing is hidden.
        var wt = Workspaces.FirstOrDefault(x => x[0] == ws) ?? Workspaces[0];
        // Index 0 holds the workspace name, not a member, so the search starts at 1 and the result
        // must be at least 1. Example: ws "Kết cấu" with tab "Kiến trúc" searches {"Kết cấu","3D"}
        // and gets -1, so the result is false; tab "3D" is found at 2, so the result is true. The
        // "Vẽ 2D" row has nothing after its name, so every discipline tab gets -1.
        return Array.IndexOf(wt, tab, 1) >= 1;
    }

    /// <summary>
    /// Ranks groups only on the Trang chủ tab: Sửa đổi gets 2, Vẽ gets 1 and any other group gets
    /// 0. Groups on every other tab get 0, including the same-named Sửa đổi group on LISP Việt.
    /// </summary>
    public static int LabelPriority(string tab, string group)
        => tab == "Trang chủ" ? (group == "Sửa đổi" ? 2 : group == "Vẽ" ? 1 : 0) : 0;

    /// <summary>
    /// Maps a tab and group to a short code. The tab is checked first, so every group on a
    /// discipline tab or on Chú thích takes that tab's code whatever its name. Only the other tabs
    /// fall through to the group name, and an unmatched group gets "chung". Example: Kiến trúc with
    /// "Hatch / tiện ích" gives "kt", Trang chủ with "Chú giải" gives "chu", and Xem with "Điều
    /// hướng" gives "chung".
    /// </summary>
    public static string Category(string tab, string group)
    {
        switch (tab)
        {
            // The architecture tab and its document tab share one code.
            case "Kiến trúc": case "Hồ sơ KT": return "kt";
            case "Kết cấu": return "kc";
            // The infrastructure tab shares the code of Điện nước.
            case "Điện nước": case "Hạ tầng": return "dn";
            case "Khối lượng": return "ql";
            // Every group on Chú thích, including Các kích thước and Bảng biểu, gets "chu".
            case "Chú thích": return "chu";
            // 3D is split by group: Khối 3D counts as drawing ("ve"), while Kiến trúc 3D, BIM,
            // Hiển thị and Xem 3D get "kt".
            case "3D": return group == "Khối 3D" ? "ve" : "kt";
        }
        // Reached only for tabs not listed above, for example Trang chủ, Chèn, Xem, Quản lý, Công
        // cụ Express and LISP Việt.
        switch (group)
        {
            // Matches Trang chủ/Vẽ; the 3D drawing group is already handled by the tab switch.
            case "Vẽ": return "ve";
            // Công cụ sửa is a group on Công cụ Express. It joins both Trang chủ/Sửa đổi and LISP
            // Việt/Sửa đổi under "sua".
            case "Sửa đổi": case "Công cụ sửa": return "sua";
            // These names match groups on Trang chủ (Chú giải), Công cụ Express (Công cụ chữ) and
            // LISP Việt (Chữ, Ký hiệu). The Chữ and Ký hiệu groups on Chú thích never get here.
            case "Ký hiệu": case "Công cụ chữ": case "Chú giải": case "Chữ": return "chu";
            // Any other group, such as Trang chủ/Các lớp or Quản lý/Dọn dẹp, takes the shared
            // default.
            default: return "chung";
        }
    }

    // ====================================================== Thực đơn (menu)

    /// <summary>Thứ tự sheet = thứ tự liệt kê; nhãn sau ký tự &ldquo;_&rdquo;.
    /// Token: lệnh ("-X" = dòng lệnh) · &ldquo;-&rdquo; phân cách ·
    /// &ldquo;@recent&rdquo; các bản vẽ mở gần đây · &ldquo;#heading&rdquo;
    /// tiêu đề nhóm phụ · &ldquo;&gt;nhãn:mã&rdquo; sheet con (mã có &ldquo;*&rdquo; → danh sách mã con).</summary>
    public static readonly string[][] MenuDef =
{
new[]{"_Tệp","NEW","OPEN","@recent","TRANGDAU","MAUBV","-","QSAVE","SAVEAS","CLOSE","CLOSEALL","DRAWINGRECOVERY","-","PLOT","PREVIEW","PUBLISH","PLOTSTAMP",
  "#Xuất / tập PDF","INKHUNG","TAPPDF","TAPPDFBO","DXFOUT","IFCOUT","XUAT3D","ETRANSMIT","EXPORTLAYOUT","PNGOUT","JPGOUT","BMPOUT",
  "#Tập bản vẽ","SHEETSET","SHEETINDEX","-SHEETSET","-",
  "#Bảo trì bản vẽ","DWGPROPS","PURGE","-PURGE","PURGEALL","AUDIT","RECOVER_UI","-",
  ">Chi tiết thép mẫu:SAMPLE:*","-","#Làm việc nhóm","TTTAO","TTBANSAO","DONGBO","TTXEM","NHOMLV","TTXINMUON","TTYEUCAU","TTKHOIPHUC","TTTACH","ANHXA","-","DSETTINGS5","EXIT"},
new[]{"_Chỉnh sửa","UNDO","REDO","MREDO","-","CUTCLIP","COPYCLIP","PASTECLIP","#Dán / chép khác","COPYBASE","PASTEORIG","PASTEBLOCK","PASTESPEC","-",
  "SELALL","#Chọn","SELECTSIMILAR","CREATESIMILAR","ADDSELECTED","COUNTSEL","QSELECT","SELECT","-","ERASE","OOPS","-","FIND","RENAME","-","#Nhóm","GROUP","UNGROUP","GROUPEDIT"},
new[]{"_Xem","ZE","ZPREV","PAN","#Thu phóng","ZOOMCMD","ZIN","ZOUT","-PAN","ZOOMPQ","ZOOMAQ","ZOOMWQ","ZOOMEQ","-","REGEN","REDRAW","LAMMIN","-","VIEW","#Khung nhìn mô hình","MBCAT","VG","-VG","MAUKN",
  "#Hiển thị 2D","VIEWDISPLAY",">Mức chi tiết 2D:DETAIL2D*",">Kiểu hiển thị 2D:STYLE2D*","ROOMCOLORFILL","ROOMCOLORSCHEME","ROOMLEGEND","PLANUNDERLAY","VIEWDISPLAYRESET","-VIEWDISPLAY",
  "#Cô lập đối tượng","ISOLATEOBJECTS","HIDEOBJECTS","UNISOLATEOBJECTS","-",
  "#Xem 3D","3DORBIT","VIEW3D","SWISO","SEISO","NEISO","NWISO","VPOINT","PERSP3D","CAMERA3D","GOCNHIN3D",
  "#Hiển thị 3D","VSCURRENT",">Kiểu hiển thị 3D:VS3D*",">Mức chi tiết 3D:DETAIL3D*","SHADOWS3D","AMBIENT3D","SILHOUETTE3D","GRAPHICDISPLAY","VISUALSTYLE3D","DETAILLEVEL",
  "#Mô hình 3D","LIVE3D","MH3D","SECTIONBOX","PROJECTBROWSER","VATLIEU","SONVL","PHONGCACH",
  "#Hình từ mô hình 3D","VIEWBASE","VIEWPROJ","VIEWUPDATE","FLATSHOT","SECTIONPLANE","SECTIONPLANETOBLOCK",
  "#Phối cảnh / dựng ảnh","PHOICANH","PCMB","PCMC","PCMD","PCCN","RENDER","DIQUANH","PHATDIQUANH","-",
  "#Layout / khung nhìn","MVIEW","LAYOUT","MSPACE","PSPACE","PAGESETUP","VPLAYER","CHSPACE","VPCLIP","VPMAX","VPMIN","VPSCALE",
  "#Thanh / bảng công cụ","CHIADOI","PANELPROPS","PANELLAYERS","PROPERTIESCLOSE","QPMODE","COMMANDLINE","COMMANDLINEHIDE","HIDEPALETTES","SHOWPALETTES",
  "#Giao diện","CLEANSCREENON","CLEANSCREENOFF","MENUBAR","RIB","QVLAYOUT","QVDRAWING","QVLAYOUTCLOSE","QVDRAWINGCLOSE"},
new[]{"C_hèn","INSERT","BLOCKSPALETTE","-INSERT","MINSERT","#Định nghĩa block","BLOCK","WBLOCK","BASE","BEDIT","BCLOSE","BSAVE",
  "#Công cụ block","BLOCKREPLACE","BCOUNT","BLOCKCOLOR","SLBMAKE","#Block động","BPARAMETER","BACTION","BVSTATE","BVHIDE","BVSHOW",
  "#Thuộc tính block","ATTDEF","ATTEDIT","ATTSYNC","BATTMAN","ATTREDEF","GATTE","ATTDISP","ATTEXT","ATTOUT","ATTIN","-",
  "ATTACH","XATTACH","IMAGEATTACH","PDFATTACH","XREF","#Tham chiếu ngoài","XBIND","XOPEN","BLOCKTOXREF","IMAGEADJUST","PDFADJUST","TFRAMES","ULAYERS",
  "#Cắt tham chiếu","XCLIP","CLIP","IMAGECLIP","PDFCLIP","CLIPIT","-","PDFIMPORT","#Liên kết mô hình","LKDCAD","LKIFC","IFCDCAD","-",
  "FIELD","UPDATEFIELD","FIELDTOTEXT","INSERTOBJ"},
new[]{"Định _dạng","LAYER","LAYERSTATE","LAYERQUICK","#Đổi lớp","TOCURRENT","LAYCUR","LAYMCUR","LAYMCH","COPYTOLAYER","LAYALLMTEXT","LAYALLHATCH","LAYALLDIM","LAYALLTEXT",
  "#Tắt / cô lập lớp","LAYISO","LAYUNISO","LAYOFF","LAYFRZ","ALLON","LAYON","LAYTHW","LAYWALK","LAYVPI",
  "#Khóa / lớp trước","LAYLCK","LAYULK","LAYERP","LAYERPMODE","#Gộp / xóa lớp","LAYMRG","LAYDEL","LAYTRANS","-",
  "COLOR","LINETYPE","CELTYPE","CELWEIGHT","CELTSCALE","-","STYLE","TEXTSTYLEQ","SHXDIR","DIMSTYLE","TABLESTYLE","MLEADERSTYLE","MLSTYLE","-",
  "UNITS","LIMITS","PTYPE"},
new[]{"Côn_g cụ","#Đo / tra cứu","DIST","AREA","LIST","XLIST","ID","MEASUREGEOM","MASSPROP","CAL","TCD","TDT",
  "#Thông tin bản vẽ","SETVAR","STATUS","TIME","DBLIST","XDLIST","DWGCOMPARE","TEXTSCR","COPYHIST","SCALELISTEDIT","-",
  "#Trợ lý","TROLY","TROLYAI","TROLYKEY","SOATBV","-SOATBV","VECTOANH",
  "#Công trường","GCCT","XLCT","DSCT","BCCT","XGCT","NGCT",
  "#Giai đoạn / phương án","GIAIDOAN","PHADO","PHUONGAN","NHOMMH","NHOMCT","GIAMSAT","KTGIAMSAT","-",
  "APPLOAD","#LISP / kịch bản","LISPCMDS","VLISP","SCRIPT","NETLOAD","PLUGINS","ACTRECORD","ACTSTOP","ACTPLAY",
  "#Phím tắt LISP Việt","PHIMTATVNLIST","PHIMTATVN_ON","PHIMTATVN","LENHKT1","LENHKT2","LENHKC","LENHHC","LENHCAD","-",
  "#UCS","UCS","UCSWORLD","UCSPREV","UCSOBJ","UCSMAN","UCSICON","UCSVP","PLAN",
  "#Trợ giúp vẽ","SNAPANG","SNAPBASE","ISODRAFT","ISOPLANE","GRID","GRIDDISPLAY","SNAPGRID","ORTHO","POLAR","OTRACK","SNAP","-OSNAP","DYN","LWT","THINLINES",
  "#Bắt điểm một chế độ","OSNAPCEN","OSNAPEND","OSNAPINT","OSNAPPER","OSNAPNEA","OSNAPQUA","OSNAPMID","OSNAPRESET",
  "#Ràng buộc tham số","AUTOCONSTRAIN","GEOMCONSTRAINT","DIMCONSTRAINT","PARAMETERS","DELCONSTRAINT","CONSTRAINTBAR","DCDISPLAY",
  "#Ràng buộc hình học","GCCOINCIDENT","GCCOLLINEAR","GCCONCENTRIC","GCFIX","GCPARALLEL","GCPERPENDICULAR","GCHORIZONTAL","GCVERTICAL","GCTANGENT","GCEQUAL",
  "#Ràng buộc kích thước","DCLINEAR","DCALIGNED","DCHORIZONTAL","DCVERTICAL","DCANGULAR","DCRADIUS","DCDIAMETER","-",
  "DSETTINGS","DSETTINGS5","IMPORTACAD",">Ngôn ngữ / Language:LANG_*"},
new[]{"_Vẽ","LINE","PLINE","CIRCLE","ARC","RECT","POLYGON","ELLIPSE","-","#Đường khác","SPLINE","XLINE","RAY","MLINE","DONUT","3DPOLY","PARALLELOGRAM","RECTROT","TRACE","HELIX","SKETCH",
  "#Điểm / chia","POINT","DIVIDE","MEASURE","PTYPE","-","#Chữ / bảng","TEXT","MTEXT","-MTEXT","TEXTQUICK","TEXTNEXT","TEXTARC","ARCTEXT","TABLE","TABLEDIT","TINSERT","TABLEEXPORT","TABLESTYLE",
  "#Hatch / vùng","HATCH","GRADIENT","SUPERHATCH","BOUNDARY","REGION","SOLID","WIPEOUT","#Ký hiệu","REVCLOUD","BREAKLINE","CENTERLINE","CIRCLETEXT","VIEWMARK","AXISMARK","SYMMARK","ARROWNOTE1","ARROWNOTE2","ARROWNOTE3","ARROWPATH","ARROWDRAW","-",
  "#Khối 3D","BOX","CYLINDER","CONE","SPHERE","WEDGE","TORUS","PYRAMID","EXTRUDE","REVOLVE","SWEEP","LOFT","PRESSPULL","3DFACE"},
new[]{"_Kích thước","DIMLIN","DIMALI","DIMCONT","DIMBASE","#Bán kính / góc","DIMRAD","DIMDIA","DIMANG","DIMORDINATE","DIMARC","DIMJOGGED","-",
  "#DIM Dalmerix","DIMMB","DIMT","SDIM","CCDIM","#Sửa kích thước","QDIM","DIMINSPECT","DIMSPACE","DIMCENTER","DIMTEDIT","DIMEDIT","DIMOVERRIDE","DIMREGEN","DIMJOGLINE","DIMBREAK","DIMDISASSOCIATE","DIMREASSOCIATE","DIMEXTCUT","DIMLINEUP","DIMLFACQ",
  "#Nhãn mô hình","THE","GHICHUKN","BANGKN","CAODIEM","CHUGIAI","THANHPHANCG","#Ghi chú dẫn","LEADER","MLEADER","MLEADEREDIT","MLEADERALIGN","MLEADERCOLLECT","MLEADERSTYLE","TOLERANCE",
  "#Chú thích tự co","CANNOSCALE","OBJECTSCALE","-OBJECTSCALE","AIOBJECTSCALEADD","AIOBJECTSCALEREMOVE","ANNORESET","ANNOALLVISIBLE","ANNOAUTOSCALE","-","DIMSTYLE"},
new[]{"_Sửa đổi","MOVE","COPY","ROTATE","SCALE","STRETCH","MIRROR","ERASE","-","OFFSET","TRIM","EXTEND","FILLET",
  "#Cắt / nối","BREAK","BREAKATPOINT","JOIN","CHAMFER","LENGTHEN","EXTRIM","ALIGN","LINEHALF","JOINPLINE","TRIMFENCE",
  "#Mảng / phá khối","ARRAY","ARRAYRECT","ARRAYPOLAR","ARRAYEDIT","ARRAYCLOSE","-ARRAY","ARRAYPATH","COPYM","MOCORO","EXPLODE","NCOPY",
  "#Đa tuyến / spline","PEDIT","MPEDIT","MLEDIT","SPLINEDIT","BLEND","REVERSE","CONVERTPOLY","FLATTEN","PLWIDTH","CIRCLERAD",
  "#Dời / xoay / tỉ lệ nhanh","MOVECENTER","COPYROT","SCALE1D","OFFSET2","ROT90","ROT-90","ROT45","ROT-45","ROT30","ROT-30","ROT60","ROT-60","ROT180","ROT-180",
  "#REGION","UNION","SUBTRACT","INTERSECT",
  "#Sửa khối 3D","3DMOVE","3DROTATE","MIRROR3D","SLICE","INTERFERE","-","MATCHPROP",
  "#Thuộc tính","CHPROP","SETBYLAYER","LTSCALE","OVERKILL",
  "#Chữ","TEXTEDIT","SPELL","-SPELL","SCALETEXT","TEXTFIT","JUSTIFYTEXT","TXT2MTXT","TCASE","TCOUNT","TEXTALIGN","TEXTMASK","TEXTUNMASK","TORIENT","TXTEXP",
  "#Chữ nhanh (LISP Việt)","TEXTULINE","TEXTCASESWAP","TEXTHT","TEXTHTMATCH","TEXTMATCH","TEXTROT2P","TEXTINC","TEXTJOIN","TEXTCALC",
  "#Hatch","HATCHEDIT","HATCHGENERATEBOUNDARY","HATCHSETBOUNDARY","HATCHMOVE","HATCHCOPY","HATCHANG","HATCHSCL",
  "#Thứ tự vẽ","DRAWORDER","TEXTTOFRONT","HATCHTOBACK"},
new[]{"K_iến trúc","#Lưới trục / cao độ","LUOIKT","QLTRUC","-QLTRUC","TRUCBONG","CAODO","-CAODO","MBTANG","XEMMB","MBNEN","KHOANGNHIN","TRUC","STRUC","DTRUC","DIMT",
  "#Tường","WALL","KIEUTUONG","SPLITELEMENT","TUONGCHONG","SANPHAC","LOSAN","DIEMCAOSAN","LOTHONG","MPTC","DOIKIEUTUONG","KEODAITUONG","WALLAXIS2","WALLEDGE2","WALLEDGE1","KEOTUONG","CANKHOA","KHOAKT","MOKHOA","CACHDEU","CANCAO","GHIM","BOGHIM","NTUONG","TUONGT","XTUONG","SCHEP","CNHT",
  "#Cửa","DOOR","DOOR1","DOOR2","GCUA","DCUA","TEMPDIMS","CNCUA","TDCUA","MCUA","NCUA","TAGALL","LOMO","LOMO3D",
  "#Family có tham số","FAMILY","FAMPLACE","MODELTAICHO","#Cột","COT","TTCOT","COTT","#Cầu thang / mái","THANG","SCT","STAIRELEV","MAI","NOIMAI","CUAMAI",
  "#Lan can / vách kính / dốc","LANCAN","VKMD","RAMDOC","SUALC","TAYVIN","SUAVK","-",
  "#Phòng / hoàn thiện","PHONG","CNPH","ROOMSEPARATION","LSAN","TRAN","DEN","OPLEN",
  "#Bảng thống kê","LBTK","SUABTK","XUATBTK","BDT","BSAN","BHT","DEMTB","BCUA","TKCUA","TKNT","AREATEXT","AREAOBJ",
  "#Nội thất","FURN","BTPN","BTWC","BTBEP","BTKHACH","BTAN","INTB","DMNT","HTG","PARKING",
  "#Ghi chú / ký hiệu","GCH","KH","DSO","STXT","CHIDAN","-",
  "#Mặt bằng tự động","MBTD","MBTDLO","MBTDVE","MBTDMC","MBTDNAP","NHAPHO",
  "#Mặt cắt / chi tiết","MCAT","MDUNG","MDMB","CNMC","TDMC","TCT","CNCT","DIMCT","CTWC","CTBP","CTBN","SLABSECTION","FOOTSECTION",
  "#Cốt cao độ","ELEVZERO","ELEVAUTO","ELEVMARK",
  "#Khung giấy","FRAMEA0","FRAMEA1","FRAMEA2","FRAMEA3","FRAMEA4",
  "#Hồ sơ","DTRKT","KTEN","TTHS","CHUTHICH","MATCHLINE","KTRA","XPDF","NANGLUONG","-",
  "#Quản lý sửa đổi","SUADOI","MAYSD","GANSD","CNSD","-",
  "#Thiết lập","CHUAN","BYL","GLAY","CNNET"},
new[]{"Kết cấ_u","#Móng","QLM","-QLM","MBM","-MBM","DM","MBA","GM","GMB","CTM","CTMN","TKM","KLM","#Dầm","QLD","-QLD","MBD","-MBD","DD","GDA","CTD","CTDN","TKD","KLD",
  "#Quản lý phần thân","QLTH","-QLTH","-SUACK","-XOACK","-TSC","QLC","QLS","QLV","QLLT","QLOV","QLTB","QLBE","#Đặt cấu kiện","DCOT","DVACH","DLT","DOVA","DSAN","SANTD","MBTS","DTB","DBE","KCTB",
  "#Chi tiết / thống kê thân","CTTH","CTC","CTS","CTV","CTLT","CTOV","CTTB","CTBE","CTNT","TKTH","KLTH","-THTHEP","-GHICHUCHUNG","-",
  "#Lưới trục / tầng","LUOI","-LUOI","LUOIKT","TRUC","STRUC","TANG","-TANG","CNTANG","CN","TEN",
  "#Phân tích (Lorlefen / ETABS / SAP2000)","PTKC","TKKC","TKMONG","KCTD","XUATETABS","NHAPETABS","KTTHEP","THEP3D",
  "#Thép / dự toán","CATTHEP","CATTHEPN","KLDT","KLDTN","MADM","RALOI","-RALOI","-XKL","-XTHEP","IFCKC","-IFCKC","XEM3D",
  "#Cốt thép sàn / dầm (LISP Việt)","BARBOTTOM","BARTOP","BARSLAB","BARHOOK","BARDOT","BARSTIRRUP","BARNOTEBEAM","BARNOTESLAB",
  "#Thống kê thép (LISP Việt)","BARTABLE","BARSCHEDULE","BARZERO","BARSUMMARY",
  "#Thép hình / đường hàn","STEELL","STEELBOX","STEELU","STEELPIPE","WELD1","WELD2","WELD3","WELD4","WELDSITE","WELDSHOP",
  "#Dàn trang","DTR","DTRK","DTRKM","-CHENMODEL",
  "-","MAU",">Chi tiết thép mẫu:SAMPLE:*"},
new[]{"Điện _nước","#Điện","DNBT","DNDD","DNKH","#Nước","DNCN","DNTN","#Hồ sơ","DNSD","DNSN","DNTK","DNCT","DNTM","DTRDN",
  "#Mô hình 3D","DN3D","VACHAM","ONGGIO","CAOONG","MIENGGIO","TINHGIO","-","DNNEN","DNOPT","DNTANG"},
new[]{"Hạ tầng","CTHG","-","HGTHAM","HGMUA","RANHDAN","-","DECONG","HDCONG","HDHG"},
new[]{"Khối _lượng","DUTOAN","KLDT","KLDTN","MADM","-","KLKT","KLKTCN","DGKL","-","#Gán thông tin","GCAO","GCAOT","GTRAT","TSON","TNGOAI",
  "#Tổng hợp","THKL","SKL",
  "#Bản vẽ / ID","LKBV","GANID","IDNHAN","TIMID","DSID",
  "#Tường / cửa","KLT","CNKL","CSVKL","DCKL",
  "#Bản vẽ người khác","KLLOP","NHANTUONG"},
new[]{"T_rợ giúp","HUONGDAN","TIMLENH","HDNHANH","#Hướng dẫn nhanh theo bộ môn","HDNHANH_KT","HDNHANH_KC","HDNHANH_QS",
  "#Thử nghiệm sử dụng","THUNGHIEM","THUNGHIEM_KT","THUNGHIEM_KC","THUNGHIEM_QS","-","HELPCMDS","CMDSTATS","-","MAUBV","TRANGDAU","-","BAOLOI","CNDCAD","-","BQ","-BQ","ABOUT"}
};

    // ================================================================== Ribbon

    /// <summary>Ruy băng: tab → danh sách nhóm. Mỗi nhóm: [0] tên, còn lại là các ô:
    /// chuỗi đơn = nút lệnh, &ldquo;a,b,c&rdquo; = cột, &ldquo;L:..&rdquo; = lớn,
    /// &ldquo;I:..&rdquo; = nhỏ, &ldquo;M:Nhãn:..&rdquo; = menu thả (overflow),
    /// &ldquo;@layer...&rdquo; = bảng lớp, &ldquo;@props&rdquo; = thuộc tính.</summary>
    public static readonly string[][][] RibbonDef =
{
new[]{new[]{"Trang chủ"},
  new[]{"Vẽ","L:LINE","L:PLINE","CIRCLE,ARC,RECT","ELLIPSE,POLYGON,HATCH","I:SPLINE,XLINE,POINT","I:REVCLOUD,WIPEOUT,REGION","M:Vẽ thêm:RAY,DIVIDE,MEASURE,DONUT,BOUNDARY,GRADIENT,MLINE,3DPOLY,SOLID,3DFACE,PARALLELOGRAM,RECTROT,TRACE,HELIX,SKETCH,ARCTEXT,SUPERHATCH"},
  new[]{"Sửa đổi","MOVE,ROTATE,TRIM","COPY,MIRROR,FILLET","STRETCH,SCALE,ARRAY","I:ERASE,EXPLODE,OFFSET","I:EXTEND,CHAMFER,JOIN","I:BREAK,PEDIT,DRAWORDER","M:Sửa thêm:MOCORO,MPEDIT,MLEDIT,MLSTYLE,HATCHSETBOUNDARY,BLEND,BREAKATPOINT,LENGTHEN,ALIGN,REVERSE,OVERKILL,ARRAYRECT,ARRAYPOLAR,ARRAYEDIT,ARRAYPATH,-ARRAY,CONVERTPOLY,SPLINEDIT,UNION,SUBTRACT,INTERSECT,CHPROP,LTSCALE,TEXTTOFRONT,HATCHTOBACK,HATCHEDIT,HATCHGENERATEBOUNDARY,OOPS"},
  new[]{"Chú giải","L:MTEXT","DIMLIN,MLEADER,TABLE","I:TEXT,DIMSTYLE,STYLE"},
  new[]{"Các lớp","L:LAYER","@layer:LAYOFF,LAYISO,LAYFRZ,LAYLCK,LAYMCUR,LAYMCH|ALLON,LAYUNISO,LAYTHW,LAYULK,LAYERP,TOCURRENT","M:Lớp thêm:LAYERSTATE,LAYCUR,LAYON,LAYERPMODE,LAYERQUICK"},
  new[]{"Block","L:INSERT","I:BLOCK,BEDIT,ATTEDIT"},
  new[]{"Thuộc tính","L:MATCHPROP","@props","I:LIST,SETBYLAYER,SELECTSIMILAR","M:Thuộc tính thêm:COLOR,LINETYPE,CELWEIGHT"},
  new[]{"Tiện ích","L:MEASUREGEOM","I:PASTECLIP,COPYCLIP,CUTCLIP","I:GROUP,UNGROUP,SELALL","M:Tiện ích thêm:QSELECT,CREATESIMILAR,ADDSELECTED,COUNTSEL,GROUPEDIT,CAL,DIST,AREA,ID,PTYPE,FIND,COPYBASE,PASTESPEC,PASTEBLOCK,PASTEORIG"}},
new[]{new[]{"Chèn"},
  new[]{"Block","L:INSERT","I:ATTEDIT,ATTSYNC,BCOUNT","M:Block thêm:MINSERT,-INSERT,BASE,BSAVE,ATTDISP,ATTEXT,ATTREDEF,BLOCKCOLOR,SLBMAKE"},
  new[]{"Định nghĩa block","L:BLOCK","ATTDEF,BATTMAN,BEDIT","I:BCLOSE,WBLOCK,BLOCKREPLACE"},
  new[]{"Block động","BPARAMETER,BACTION,BVSTATE","I:BVHIDE,BVSHOW"},
  new[]{"Tham chiếu","L:XATTACH","XCLIP,XREF,XOPEN","IMAGEATTACH,PDFATTACH,ULAYERS","I:XBIND,IMAGECLIP,PDFCLIP","M:Tham chiếu thêm:ATTACH,INSERTOBJ,PDFADJUST,IMAGEADJUST,CLIP,CLIPIT,TFRAMES,BLOCKTOXREF"},
  new[]{"Nhập / liên kết","L:PDFIMPORT","L:LKDCAD","I:IFCDCAD"},
  new[]{"Dữ liệu","L:FIELD","UPDATEFIELD,FIELDTOTEXT"},
  new[]{"Nội dung","L:BLOCKSPALETTE"}},
new[]{new[]{"Chú thích"},
  new[]{"Chữ","L:MTEXT","TEXT,STYLE,FIND","I:SCALETEXT,JUSTIFYTEXT,TEXTALIGN","I:TEXTFIT,TCASE,TXT2MTXT","I:SPELL,TEXTEDIT,TCOUNT","M:Chữ thêm:-MTEXT,TEXTQUICK,TEXTNEXT,TEXTINC,TEXTHT,TEXTULINE,ARCTEXT,TORIENT,TXTEXP"},
  new[]{"Các kích thước","L:DIMLIN","DIMALI,DIMANG,DIMARC","DIMRAD,DIMDIA,DIMJOGGED","DIMORDINATE,DIMCONT,DIMBASE","I:QDIM,DIMSPACE,DIMBREAK","I:DIMTEDIT,DIMEDIT,DIMJOGLINE","I:DIMSTYLE,DIMOVERRIDE,TOLERANCE","I:DIMMB,DIMT,SDIM","I:CCDIM","M:Sửa DIM thêm:DIMINSPECT,DIMDISASSOCIATE,DIMREASSOCIATE,DIMREGEN,DIMEXTCUT,DIMLINEUP,DIMLFACQ"},
  new[]{"Đường tâm","DIMCENTER,CENTERLINE"},
  new[]{"Ghi chú dẫn","L:MLEADER","MLEADEREDIT,MLEADERALIGN,MLEADERSTYLE","I:LEADER,MLEADERCOLLECT"},
  new[]{"Bảng biểu","L:TABLE","TABLEDIT,TABLEEXPORT,TABLESTYLE","I:TINSERT"},
  new[]{"Ký hiệu","L:KH","I:GCH,STXT,REVCLOUD","I:WIPEOUT,TEXTMASK"},
  new[]{"Nhãn mô hình","L:THE","GHICHUKN,BANGKN,CAODIEM","I:CHUGIAI,THANHPHANCG"},
  new[]{"Tỉ lệ chú thích","L:OBJECTSCALE","CANNOSCALE,AIOBJECTSCALEADD,AIOBJECTSCALEREMOVE","I:ANNORESET,SCALELISTEDIT","I:ANNOALLVISIBLE,ANNOAUTOSCALE,-OBJECTSCALE"}},
new[]{new[]{"Xem"},
  new[]{"Hiển thị 2D","L:VIEWDISPLAY","M:Mức chi tiết:DETAIL2DCOARSE,DETAIL2DMEDIUM,DETAIL2DFINE","M:Kiểu hiển thị:STYLE2DDRAWN,STYLE2DMATERIAL,STYLE2DMONO","ROOMCOLORFILL,ROOMLEGEND,PLANUNDERLAY","M:Hiển thị 2D thêm:ROOMCOLORSCHEME,VIEWDISPLAYRESET,-VIEWDISPLAY"},
  new[]{"Bộ môn","BOMON_T","M:Kiến trúc:BOMON_KT,BOMON_CUA,BOMON_XAY,BOMON_TRAN,BOMON_SAN","M:Kết cấu:BOMON_KC,BOMON_NOILUC,BOMON_KIEMTHEP","M:Điện nước:BOMON_DN,BOMON_DIEN,BOMON_CAP,BOMON_THOAT,BOMON_DH","I:BOMONSUA,BOMONSOAT"},
  new[]{"Điều hướng","L:ZE","ZOOMCMD,ZPREV,PAN","I:ZIN,ZOUT,REGEN","M:Điều hướng thêm:REDRAW,-PAN,LAMMIN"},
  new[]{"Khung nhìn Layout","L:MVIEW","LAYOUT,MSPACE,PSPACE","I:VPMAX,VPMIN,VPLAYER","M:Layout thêm:PAGESETUP,CHSPACE,VPCLIP,VPSCALE,EXPORTLAYOUT"},
  new[]{"Khung nhìn có tên","L:VIEW","I:MBCAT,VG,MAUKN"},
  new[]{"UCS","L:UCS","UCSWORLD,UCSPREV,UCSOBJ","I:UCSMAN,PLAN,UCSICON"},
  new[]{"Cô lập đối tượng","ISOLATEOBJECTS,HIDEOBJECTS,UNISOLATEOBJECTS"},
  new[]{"Bảng công cụ","L:CHIADOI","L:PANELPROPS","PANELLAYERS,BLOCKSPALETTE,TEXTSCR","I:COMMANDLINE,QPMODE,PROPERTIESCLOSE"},
  new[]{"Giao diện","CLEANSCREENON,HIDEPALETTES,SHOWPALETTES","I:QVLAYOUT,QVDRAWING,MENUBAR","M:Giao diện thêm:QVLAYOUTCLOSE,QVDRAWINGCLOSE,RIB,CLEANSCREENOFF,COMMANDLINEHIDE"}},
new[]{new[]{"Quản lý"},
  new[]{"Tùy biến","L:DSETTINGS5","L:IMPORTACAD","I:LIMITS,CELTSCALE,CELTYPE","I:SHXDIR,SETVAR,SNAPBASE"},
  new[]{"Ứng dụng","L:SCRIPT","APPLOAD,LISPCMDS,NETLOAD","I:PLUGINS,VLISP","M:Phím tắt LISP Việt:PHIMTATVNLIST,PHIMTATVN_ON,PHIMTATVN,LENHKT1,LENHKT2,LENHKC,LENHHC,LENHCAD"},
  new[]{"Chuẩn CAD","L:LAYTRANS"},
  new[]{"Ghi thao tác","ACTRECORD,ACTSTOP,ACTPLAY"},
  new[]{"Cộng tác","L:DONGBO","TTTAO,TTBANSAO,TTXEM","NHOMLV,TTXINMUON,TTYEUCAU","I:TTTACH,LKDCAD,TTKHOIPHUC"},
  new[]{"Giai đoạn / phương án","L:GIAIDOAN","PHADO,PHUONGAN,NHOMMH","NHOMCT,GIAMSAT,KTGIAMSAT"},
  new[]{"Dọn dẹp","L:PURGE","AUDIT,RECOVER_UI,OVERKILL","I:RENAME,DWGPROPS,UNITS","I:PURGEALL"},
  new[]{"Thông tin","STATUS,TIME,COPYHIST","I:MASSPROP,SELECT,XLIST","I:DBLIST,XDLIST,DWGCOMPARE"},
  new[]{"Dòng lệnh","M:Lệnh dạng dòng lệnh:-VG,-SPELL,-PURGE,-INSERT,-MTEXT,-OBJECTSCALE,-OSNAP,-PAN,-SHEETSET,-SOATBV,-BQ,-ARRAY,-LUOI,-QLTRUC,-MBM,-MBD,-TANG,-QLM,-QLD,-QLTH,-SUACK,-XOACK,-TSC,-RALOI,-XKL,-XTHEP,-THTHEP,-GHICHUCHUNG,-IFCKC"}},
new[]{new[]{"Đầu ra"},
  new[]{"In ấn","L:PLOT","PAGESETUP,PREVIEW,PUBLISH","I:PLOTSTAMP"},
  new[]{"Xuất PDF","INKHUNG,TAPPDF,EXPORTLAYOUT","I:ETRANSMIT,DXFOUT,TAPPDFBO","I:PNGOUT,JPGOUT,BMPOUT"},
  new[]{"Phát hành","L:SHEETSET","SHEETINDEX"}},
new[]{new[]{"Công cụ Express"},
  new[]{"Các block","BCOUNT,BLOCKREPLACE,NCOPY","I:ATTOUT,ATTIN,GATTE"},
  new[]{"Công cụ chữ","TEXTFIT,TEXTMASK,TCASE","I:TXT2MTXT,TEXTUNMASK"},
  new[]{"Công cụ sửa","COPYM,EXTRIM,FLATTEN","I:BREAKLINE,OVERKILL"},
  new[]{"Công cụ lớp","LAYWALK,LAYMRG,LAYDEL","I:COPYTOLAYER,LAYVPI"},
  new[]{"Công cụ khác","CAL"}},
new[]{new[]{"Kiến trúc"},
  new[]{"Lưới trục / cao độ","L:LUOIKT","L:CAODO","QLTRUC,STRUC,DTRUC","I:TRUCBONG,MBTANG,XEMMB"},
  new[]{"Tường","L:WALL","L:KIEUTUONG","KEOTUONG,NTUONG,TUONGT","I:DOIKIEUTUONG,KEODAITUONG,XTUONG,VKMD","M:Tường thêm:SPLITELEMENT,CNHT,SCHEP,SUAVK,CANKHOA,KHOAKT,MOKHOA,CACHDEU,CANCAO,GHIM,BOGHIM"},
  new[]{"Cửa","L:DOOR","DOOR1,DOOR2,LOMO","I:GCUA,DCUA,CNCUA","M:Cửa thêm:TAGALL,MCUA,NCUA,TDCUA,TEMPDIMS,LOMO3D"},
  new[]{"Cột / sàn","L:COT","SANPHAC,LOTHONG,TUONGCHONG","I:TTCOT,COTT,MPTC","I:LOSAN,DIEMCAOSAN"},
  new[]{"Cầu thang / mái","L:THANG","L:MAI","LANCAN,RAMDOC,NOIMAI","I:SCT,SUALC,TAYVIN,MODELTAICHO,CUAMAI"},
  new[]{"Phòng","L:PHONG","CNPH,LSAN,ROOMSEPARATION","I:TRAN,DEN,OPLEN"},
  new[]{"Nội thất","L:FURN","I:BTPN,BTWC,BTBEP","M:Nội thất thêm:BTKHACH,BTAN,INTB,DMNT,PARKING"},
  new[]{"Hatch / tiện ích","L:HATCH","I:HTG,TCD,TDT","I:DSO,BYL,GLAY","M:Tiện ích KT thêm:CNNET,CHUAN,MATCHLINE"}},
new[]{new[]{"Hồ sơ KT"},
  new[]{"Thiết kế","L:MBTD","L:NHAPHO","MBTDLO,MBTDVE,MBTDMC","L:MAUBV","M:Thiết kế thêm:MBTDNAP"},
  new[]{"Mặt cắt","L:MCAT","MDUNG,CNMC,TDMC","M:Mặt cắt thêm:MDMB"},
  new[]{"Chi tiết","L:TCT","CNCT,DIMCT,CTWC","I:CTBP,CTBN,CHIDAN"},
  new[]{"Bảng thống kê","L:LBTK","I:SUABTK,XUATBTK","BDT,BSAN","BHT,DEMTB","BCUA,TKCUA","I:TKNT"},
  new[]{"Hồ sơ","L:DTRKT","KTEN,KTRA,XPDF","I:SUADOI,MAYSD,GANSD","I:CNSD,CHUTHICH,TTHS"},
  new[]{"Hình từ 3D","L:VIEWBASE","VIEWPROJ,VIEWUPDATE,FLATSHOT","I:SECTIONPLANE,SECTIONPLANETOBLOCK"}},
new[]{new[]{"Kết cấu"},
  new[]{"Móng","L:QLM","MBM,DM,MBA","GM,GMB,CTM","I:CTMN,TKM,KLM"},
  new[]{"Dầm","L:QLD","MBD,DD,GDA","I:CTD,CTDN,TKD","I:KLD"},
  new[]{"Phần thân","L:QLTH","I:QLC,QLS,QLV","I:QLLT,QLOV,QLTB","DCOT,DSAN,SANTD","DVACH,DLT,DOVA","I:DTB,DBE,QLBE","I:CTTH,CTNT,TKTH","I:KLTH,MBTS,XEM3D","M:Chi tiết thân:CTC,CTS,CTV,CTLT,CTOV,CTTB,CTBE"},
  new[]{"Chung","L:LUOI","TANG,CNTANG","I:TRUC,CN,TEN","M:Mẫu:MAU,SAMPLE:dam,SAMPLE:cot,SAMPLE:san,SAMPLE:thang,SAMPLE:vach,SAMPLE:lanhto,SAMPLE:ovang,SAMPLE:don,SAMPLE:coc,SAMPLE:bang,SAMPLE:giang,SAMPLE:cocbt"},
  new[]{"Phân tích","L:PTKC","L:TKKC","L:XUATETABS","I:NHAPETABS,KTTHEP,THEP3D","I:TKMONG,KCTD"},
  new[]{"Hồ sơ","I:DTR,CATTHEP,KLDT","I:RALOI,KCTB,IFCKC","I:DTRK,DTRKM,-CHENMODEL","I:CATTHEPN,KLDTN"}},
new[]{new[]{"Điện nước"},
  new[]{"Điện","L:DNBT","DNDD,DNKH"},
  new[]{"Nước","L:DNCN","L:DNTN"},
  new[]{"Hồ sơ","DNSD,DNSN,DNTM","I:DNTK,DNCT","L:DTRDN"},
  new[]{"Mô hình 3D","L:DN3D","L:VACHAM","ONGGIO,CAOONG","MIENGGIO,TINHGIO"},
  new[]{"Chung","DNNEN,DNOPT,DNTANG"}},
new[]{new[]{"Hạ tầng"},
  new[]{"Thoát nước","L:CTHG","HGTHAM,HGMUA,RANHDAN"},
  new[]{"Cống / hố đào","L:DECONG","HDCONG,HDHG"}},
new[]{new[]{"Khối lượng"},
  new[]{"Dự toán","L:DUTOAN","KLDT,KLDTN,MADM"},
  new[]{"Excel","L:KLKT","KLKTCN,DGKL"},
  new[]{"Gán thông tin","L:GCAO","GCAOT,GTRAT"},
  new[]{"Hoàn thiện","L:TSON","L:TNGOAI"},
  new[]{"Tổng hợp","L:THKL","L:SKL"},
  new[]{"Bản vẽ / ID","L:LKBV","GANID,TIMID","I:IDNHAN,DSID"},
  new[]{"Tường / cửa","L:KLT","CNKL,CSVKL,DCKL"},
  new[]{"Bản vẽ người khác","L:KLLOP","L:NHANTUONG"}},
new[]{new[]{"3D"},
  new[]{"Khối 3D","L:BOX","L:CYLINDER","CONE,SPHERE,WEDGE","TORUS,PYRAMID,XUAT3D","L:EXTRUDE","REVOLVE,SWEEP,LOFT","I:PRESSPULL,SLICE,INTERFERE","I:3DMOVE,3DROTATE,MIRROR3D"},
  new[]{"Kiến trúc 3D","L:LIVE3D","L:MH3D","SECTIONBOX,PROJECTBROWSER,PHOICANH","I:PCMB,PCMC,PCMD","I:VATLIEU,SONVL,CAMERA3D","I:PCCN,DIQUANH,PHATDIQUANH","I:NANGLUONG,RENDER,PHONGCACH"},
  new[]{"BIM","L:FAMILY","FAMPLACE,IFCOUT,LKIFC"},
  new[]{"Hiển thị","M:Kiểu hiển thị:VS3DWIREFRAME,VS3DHIDDEN,VS3DSHADED,VS3DSHADEDEDGES,VS3DCONSISTENT,VS3DREALISTIC,VS3DRAYTRACE","M:Mức chi tiết:DETAIL3DCOARSE,DETAIL3DMEDIUM,DETAIL3DFINE","SHADOWS3D,AMBIENT3D,SILHOUETTE3D","L:GRAPHICDISPLAY","I:VISUALSTYLE3D,DETAILLEVEL"},
  new[]{"Xem 3D","L:3DORBIT","VIEW3D,VSCURRENT,VPOINT","I:SWISO,SEISO,PERSP3D","I:NEISO,NWISO,GOCNHIN3D"}},
new[]{new[]{"Trợ lý"},
  new[]{"Trợ lý","L:TROLY","TROLYAI,TROLYKEY","L:SOATBV","L:VECTOANH"},
  new[]{"Công trường","L:GCCT","XLCT,DSCT,BCCT","XGCT,NGCT"}},
new[]{new[]{"LISP Việt"},
  new[]{"Chữ","L:TEXTQUICK","TEXTINC,TEXTNEXT,TEXTHT","I:TEXTULINE,TEXTCASESWAP,TEXTHTMATCH","M:Chữ thêm:TEXTMATCH,TEXTROT2P,TEXTARC,TEXTJOIN,TEXTCALC,TEXTSTYLEQ"},
  new[]{"Ký hiệu","VIEWMARK,AXISMARK,SYMMARK","I:ARROWNOTE1,ARROWNOTE2,ARROWNOTE3","M:Ký hiệu thêm:ARROWPATH,ARROWDRAW,CIRCLETEXT"},
  new[]{"Kiến trúc","WALLAXIS2,WALLEDGE2,WALLEDGE1","STAIRELEV,SLABSECTION,FOOTSECTION","M:Khung giấy:FRAMEA0,FRAMEA1,FRAMEA2,FRAMEA3,FRAMEA4","M:Kiến trúc thêm:ELEVZERO,ELEVAUTO,ELEVMARK,PARALLELOGRAM,RECTROT,AREATEXT,AREAOBJ"},
  new[]{"Cốt thép","L:BARSLAB","BARBOTTOM,BARTOP,BARHOOK","I:BARSTIRRUP,BARDOT,BARNOTEBEAM","L:BARSCHEDULE","M:Cốt thép thêm:BARNOTESLAB,BARTABLE,BARSUMMARY,BARZERO"},
  new[]{"Thép hình / hàn","M:Thép hình:STEELL,STEELBOX,STEELU,STEELPIPE","M:Đường hàn:WELD1,WELD2,WELD3,WELD4,WELDSITE,WELDSHOP"},
  new[]{"Sửa đổi","LINEHALF,JOINPLINE,OFFSET2","MOVECENTER,COPYROT,SCALE1D","I:HATCHMOVE,HATCHCOPY,HATCHANG","M:Sửa đổi thêm:HATCHSCL,PLWIDTH,CIRCLERAD,BLOCKCOLOR,TRIMFENCE,PURGEALL,DIMEXTCUT,DIMLINEUP,DIMLFACQ,SLBMAKE,LAYERQUICK"},
  new[]{"Lớp / xem","I:LAYALLMTEXT,LAYALLHATCH,LAYALLDIM","I:LAYALLTEXT","M:Xoay nhanh:ROT90,ROT-90,ROT45,ROT-45,ROT30,ROT-30,ROT60,ROT-60,ROT180,ROT-180","M:Bắt điểm:OSNAPCEN,OSNAPEND,OSNAPINT,OSNAPPER,OSNAPNEA,OSNAPQUA,OSNAPMID,OSNAPRESET","M:Zoom:ZOOMPQ,ZOOMAQ,ZOOMWQ,ZOOMEQ"},
  new[]{"Bảng phím tắt","L:PHIMTATVNLIST","PHIMTATVN_ON,PHIMTATVN","M:Phím tắt theo nhóm thêm:LENHKT1,LENHKT2,LENHKC,LENHHC,LENHCAD"}},
new[]{new[]{"Tệp & trợ giúp"},
  new[]{"Tệp","L:NEW","L:OPEN","QSAVE,SAVEAS,CLOSE","I:CLOSEALL,DRAWINGRECOVERY,TRANGDAU","I:MAUBV,EXIT"},
  new[]{"Chỉnh sửa","L:UNDO","REDO,MREDO,OOPS"},
  new[]{"Trợ giúp vẽ","L:DSETTINGS","SNAP,ORTHO,POLAR","OTRACK,DYN,GRID","I:SNAPGRID,SNAPANG,LWT","I:ISODRAFT,ISOPLANE,UCSVP","I:GRIDDISPLAY,THINLINES"},
  new[]{"Trợ giúp","L:HUONGDAN","HDNHANH,HELPCMDS,CMDSTATS","BAOLOI,BQ,CNDCAD","I:ABOUT","M:Ngôn ngữ / Language:LANG_VI,LANG_EN"}},
new[]{new[]{"Tham số"},
  new[]{"Hình học","L:AUTOCONSTRAIN","GCCOINCIDENT,GCCOLLINEAR,GCCONCENTRIC","GCFIX,GCPARALLEL,GCPERPENDICULAR","GCHORIZONTAL,GCVERTICAL,GCTANGENT","I:GCEQUAL,GEOMCONSTRAINT,CONSTRAINTBAR"},
  new[]{"Kích thước","L:DIMCONSTRAINT","DCLINEAR,DCALIGNED,DCANGULAR","DCHORIZONTAL,DCVERTICAL,DCRADIUS","I:DCDIAMETER,DCDISPLAY"},
  new[]{"Quản lý","L:PARAMETERS","L:DELCONSTRAINT"}}};

    // ====================================================== Ngữ cảnh (edit-mode)
    public static readonly string[][] CtxBlockEditor = {
        new[]{"Trình sửa block"},
        new[]{"Tham số","L:BPARAMETER","BACTION,BVSTATE","I:BVHIDE,BVSHOW"},
        new[]{"Thuộc tính block","ATTDEF,BATTMAN"},
        new[]{"Đóng","L:BCLOSE"}};

    /// <summary>
    /// Each context tab has the same shape as one RibbonDef tab entry: the first inner array holds
    /// only the title and each later array is a group. Here XOPEN and XCLIP are single large
    /// buttons, and XREF,XBIND form one plain column.
    /// </summary>
    public static readonly string[][] CtxXref = {
        new[]{"Tham chiếu ngoài"},
        new[]{"Sửa","L:XOPEN"},
        new[]{"Cắt xén","L:XCLIP"},
        new[]{"Tùy chọn","XREF,XBIND"}};

    /// <summary>
    /// Both groups hold a single large button. XREF also appears in the Xref tab's options column.
    /// </summary>
    public static readonly string[][] CtxImage = {
        new[]{"Ảnh"},
        new[]{"Cắt xén","L:IMAGECLIP"},
        new[]{"Tùy chọn","L:XREF"}};

    /// <summary>
    /// Four one-button groups, each holding one large command.
    /// </summary>
    public static readonly string[][] CtxPdf = {
        new[]{"Nền PDF"},
        new[]{"Cắt xén","L:PDFCLIP"},
        new[]{"Lớp nền PDF","L:ULAYERS"},
        new[]{"Chỉnh","L:PDFADJUST"},
        new[]{"Nhập","L:PDFIMPORT"}};

    /// <summary>
    /// Its ids carry a CTX_ prefix and appear in neither MenuDef nor RibbonDef, unlike the other
    /// context tabs, which reuse command ids from those tables.
    /// </summary>
    public static readonly string[][] CtxHatchNew = {
        new[]{"Tạo hatch"},
        new[]{"Mẫu","L:CTX_HATCHLIST"},
        new[]{"Biên","L:CTX_HATCHUNDO"},
        new[]{"Tùy chọn","L:CTX_HATCHANNO"},
        new[]{"Đóng","L:CTX_HATCHCLOSE"}};

    /// <summary>
    /// HATCHEDIT, HATCHGENERATEBOUNDARY and HATCHTOBACK all also appear in the Sửa đổi menu.
    /// </summary>
    public static readonly string[][] CtxHatchEdit = {
        new[]{"Sửa hatch"},
        new[]{"Thuộc tính","L:HATCHEDIT"},
        new[]{"Biên","L:HATCHGENERATEBOUNDARY"},
        new[]{"Thứ tự","L:HATCHTOBACK"}};

    public static readonly string[][] CtxWall = {
        new[]{"Sửa | Tường"},
        new[]{"Kiểu tường","L:DOIKIEUTUONG","L:KIEUTUONG"},
        new[]{"Hình dạng","KEOTUONG,KEODAITUONG,SPLITELEMENT","I:NTUONG,XTUONG,CANKHOA"},
        new[]{"Cửa / lỗ mở","L:DOOR","LOMO,LOMO3D,TTCOT"},
        new[]{"Tạo / chọn","CREATESIMILAR,SELECTSIMILAR,MATCHPROP"}};

    /// <summary>
    /// Shares the Tạo / chọn column with CtxWall. TDCUA sits alone as a large button in its own
    /// group.
    /// </summary>
    public static readonly string[][] CtxDoor = {
        new[]{"Sửa | Cửa"},
        new[]{"Cửa","L:DOOR","DCUA,GCUA,CNCUA"},
        new[]{"Nhãn / mã","MCUA,NCUA,TAGALL"},
        new[]{"Tường chủ","L:TDCUA"},
        new[]{"Tạo / chọn","CREATESIMILAR,SELECTSIMILAR,MATCHPROP"}};

    /// <summary>
    /// The Kiểu group sets MATCHPROP and SELECTSIMILAR in a small-icon column next to the large
    /// DIMSTYLE.
    /// </summary>
    public static readonly string[][] CtxDim = {
        new[]{"Sửa | Kích thước"},
        new[]{"Chữ","DIMTEDIT,DIMEDIT,DIMOVERRIDE"},
        new[]{"Đường kích thước","DIMBREAK,DIMSPACE,DIMJOGLINE"},
        new[]{"Kiểu","L:DIMSTYLE","I:DIMREGEN,MATCHPROP,SELECTSIMILAR"}};

    /// <summary>
    /// Same layout as CtxDim's Kiểu group, with STYLE as the large button and a two-id small
    /// column.
    /// </summary>
    public static readonly string[][] CtxText = {
        new[]{"Sửa | Chữ"},
        new[]{"Nội dung","L:TEXTEDIT","FIND,SPELL,TCASE"},
        new[]{"Định dạng","SCALETEXT,JUSTIFYTEXT,TEXTALIGN","I:TEXTFIT,TXT2MTXT,TEXTMASK"},
        new[]{"Kiểu","L:STYLE","I:MATCHPROP,SELECTSIMILAR"}};

    /// <summary>
    /// Every group after Định nghĩa is a plain column with no size prefix.
    /// </summary>
    public static readonly string[][] CtxBlock = {
        new[]{"Sửa | Block"},
        new[]{"Định nghĩa","L:BEDIT","BLOCKREPLACE,WBLOCK,BLOCKCOLOR"},
        new[]{"Thuộc tính","ATTEDIT,ATTSYNC,BCOUNT"},
        new[]{"Phá / chép","EXPLODE,NCOPY,XLIST"},
        new[]{"Chọn","SELECTSIMILAR,MATCHPROP"}};

    /// <summary>
    /// The Đo group reuses measuring commands (AREA, MEASUREGEOM, LIST) that the ribbon places on
    /// other tabs.
    /// </summary>
    public static readonly string[][] CtxPline = {
        new[]{"Sửa | Đa tuyến"},
        new[]{"Sửa","L:PEDIT","JOIN,REVERSE,CONVERTPOLY"},
        new[]{"Đo","AREA,MEASUREGEOM,LIST"},
        new[]{"Tạo / chọn","OFFSET,SELECTSIMILAR,MATCHPROP"}};

    /// <summary>
    /// A single group: one large button and one small column of three ids.
    /// </summary>
    public static readonly string[][] CtxArray = {
        new[]{"Sửa | Mảng"},
        new[]{"Mảng liên kết","L:ARRAYEDIT","I:EXPLODE,SELECTSIMILAR,MATCHPROP"}};

    public static readonly string[][][] AllContextTabs =
        { CtxBlockEditor, CtxXref, CtxImage, CtxPdf, CtxHatchNew, CtxHatchEdit, CtxWall, CtxDoor, CtxDim, CtxText, CtxBlock, CtxPline, CtxArray };

    /// <summary>
    /// The same seven titles that the "Tất cả" workspace lists and that Category switches on by
    /// tab, besides Chú thích. A tab missing from this list is treated as general by TabInWorkspace
    /// and shown in every workspace.
    /// </summary>
    public static readonly string[] DisciplineTabs =
        { "Kiến trúc", "Hồ sơ KT", "Kết cấu", "Điện nước", "Hạ tầng", "Khối lượng", "3D" };
    /// <summary>
    /// These four titles ignore the workspace and depend only on the adv flag. None of them is also
    /// a discipline tab.
    /// </summary>
    public static readonly string[] AdvancedTabs =
        { "Công cụ Express", "LISP Việt", "Tham số", "Tệp & trợ giúp" };
    /// <summary>
    /// Each row starts with a workspace name, matched exactly against ws, followed by the
    /// discipline tabs it shows. Row 0 is the fallback for unknown names, so it must keep every
    /// discipline tab. A row with only a name, like Vẽ 2D, hides them all. The name "Khối lượng
    /// (QS)" differs from its tab title, so ws must carry the full name.
    /// </summary>
    public static readonly string[][] Workspaces =
    {
        new[]{"Tất cả","Kiến trúc","Hồ sơ KT","Kết cấu","Điện nước","Hạ tầng","Khối lượng","3D"},
        new[]{"Kiến trúc","Kiến trúc","Hồ sơ KT","3D"},
        new[]{"Kết cấu","Kết cấu","3D"},
        new[]{"Điện nước","Điện nước","3D"},
        new[]{"Hạ tầng","Hạ tầng"},
        new[]{"Khối lượng (QS)","Khối lượng"},
        new[]{"Vẽ 2D"}
    };

    /// <summary>
    /// Orders the same eighteen tab titles that RibbonDef defines in a different sequence, with the
    /// discipline tabs placed right after Trang chủ. A title added to RibbonDef but not here gets
    /// no place in this order.
    /// </summary>
    public static readonly string[] TabOrder =
        { "Trang chủ", "Kiến trúc", "Hồ sơ KT", "Kết cấu", "Điện nước", "Hạ tầng", "Khối lượng", "Chèn",
          "Chú thích", "Xem", "3D", "Quản lý", "Đầu ra", "Trợ lý", "Công cụ Express", "LISP Việt", "Tham số", "Tệp & trợ giúp" };
}
