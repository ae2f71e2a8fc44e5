/*
 * Holds two case-insensitive lookup tables for AutoCAD-style command entry. Table maps short
 * aliases and retired command names to full AutoCAD command names. Equiv maps full AutoCAD command
 * names to an equivalent existing command. On is read once from UiMem key "lorlefen_mode" when the
 * type initializes, and Set writes it back as "acad" or "dalmerix". Command and IsAcadCommand only
 * read Table; neither one chains a result into Equiv, so a caller that wants the final command
 * must do both lookups itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>
/// Bảng viết tắt lệnh kiểu acad.pgp của AutoCAD: chữ viết tắt → tên lệnh đầy đủ (Table),
/// và tên lệnh AutoCAD → lệnh tương đương đã có (Equiv).
/// </summary>
public static class AcadPgp
{
    // Chế độ lệnh AutoCAD; lưu trong UiMem khóa "lorlefen_mode".
    public static bool On = !string.Equals(TorvoLia.UiMem.Get("lorlefen_mode"), "dalmerix",
                                           StringComparison.OrdinalIgnoreCase);

    // Tên lệnh AutoCAD đầy đủ → lệnh tương đương đã có.
    public static readonly Dictionary<string, string> Equiv = new(StringComparer.OrdinalIgnoreCase)
    {
        ["3DMOVE"] = "MOVE", ["3DROTATE"] = "ROTATE", ["3DSCALE"] = "SCALE", ["3DALIGN"] = "ALIGN",
        ["3DARRAY"] = "ARRAY", ["MIRROR3D"] = "MIRROR",
        ["CLASSICINSERT"] = "INSERT", ["-BLOCK"] = "BLOCK", ["-HATCH"] = "HATCH",
        ["-BOUNDARY"] = "BOUNDARY", ["CTABLESTYLE"] = "TABLESTYLE",
        ["-PARTIALOPEN"] = "OPEN", ["PARTIALOPEN"] = "OPEN",
        ["EXTERNALREFERENCES"] = "XREF", ["IMAGE"] = "XREF", ["-IMAGE"] = "IMAGEATTACH",
        ["IMPORT"] = "PDFIMPORT", ["VISUALSTYLES"] = "VSCURRENT", ["-VISUALSTYLES"] = "VSCURRENT",
        ["HIDE"] = "VSCURRENT", ["SHADEMODE"] = "VSCURRENT",
        ["NEWVIEW"] = "VIEW", ["VIEWGO"] = "VIEW", ["-VIEW"] = "VIEW",
        ["-VPOINT"] = "VPOINT", ["VPORTS"] = "MVIEW", ["-VPORTS"] = "MVIEW",
        ["TOOLPALETTES"] = "BLOCKSPALETTE", ["QUICKPROPERTIES"] = "QPMODE",
        ["EXPORTTOAUTOCAD"] = "SAVEAS", ["-EXPORTTOAUTOCAD"] = "SAVEAS",
        ["-EXPORT"] = "EXPORT", ["DDGRIPS"] = "OPTIONS",
        ["GRAPHICSCONFIG"] = "OPTIONS", ["-GRAPHICSCONFIG"] = "OPTIONS",
        ["-INPUTSEARCHOPTIONS"] = "OPTIONS", ["INPUTSEARCHOPTIONS"] = "OPTIONS", ["INPUTSEARCHDELAY"] = "OPTIONS",
        ["-LAYER"] = "-LAYER", ["-LINETYPE"] = "LINETYPE",
        ["-RENAME"] = "-RENAME", ["-UNITS"] = "UNITS", ["-GROUP"] = "GROUP",
        ["-XBIND"] = "-XBIND", ["-XREF"] = "-XREF", ["-WBLOCK"] = "-WBLOCK",
        ["-ATTDEF"] = "ATTDEF", ["-ATTEDIT"] = "ATTEDIT",
        ["LWEIGHT"] = "CELWEIGHT", ["LINEWEIGHT"] = "CELWEIGHT",
        ["ADCENTER"] = "BLOCKSPALETTE", ["THICKNESS"] = "THICKNESS", ["TILEMODE"] = "TILEMODE",
        ["DELETE"] = "ERASE", ["PRINT"] = "PLOT", ["DWFOUT"] = "PLOT", ["EPDF"] = "EXPORTPDF",
        ["SHOWMAT"] = "LIST", ["SAVEURL"] = "SAVE", ["OPENURL"] = "OPEN", ["INSERTURL"] = "INSERT",
        ["DDATTEXT"] = "ATTEXT", ["DDCHPROP"] = "PROPERTIES", ["DDMODIFY"] = "PROPERTIES",
        ["DDCOLOR"] = "COLOR", ["DDUCSP"] = "UCSMAN", ["DDVIEW"] = "VIEW",
        ["DIMHORIZONTAL"] = "DIMLINEAR", ["DIMVERTICAL"] = "DIMLINEAR", ["DIMROTATED"] = "DIMLINEAR",
        ["BMOD"] = "BLOCK", ["ACADBLOCKDIALOG"] = "BLOCK", ["ACADWBLOCKDIALOG"] = "WBLOCK",
        ["CONTENT"] = "BLOCKSPALETTE", ["PREFERENCES"] = "OPTIONS",
        ["-PURGE"] = "-PURGE", ["DDVPOINT"] = "VPOINT", ["CENTERMARK"] = "DIMCENTER",
        ["ATTIPEDIT"] = "ATTEDIT", ["TEDIT"] = "TEXTEDIT", ["LAYERSTATE"] = "LAYERSTATE", ["BPARAMETER"] = "BPARAMETER",
        ["BACTION"] = "BACTION", ["HATCHTOBACK"] = "HATCHTOBACK", ["DIMOVERRIDE"] = "DIMOVERRIDE", ["DIMEDIT"] = "DIMEDIT",
        ["DIMLINEAR"] = "DIMLINEAR", ["DIMALIGNED"] = "DIMALIGNED", ["DIMANGULAR"] = "DIMANGULAR",
        ["DIMBASELINE"] = "DIMBASELINE", ["DIMCONTINUE"] = "DIMCONTINUE", ["DIMDIAMETER"] = "DIMDIAMETER",
        ["DIMRADIUS"] = "DIMRADIUS",
    };

    /// <summary>
    /// Caches the distinct values of Table for IsAcadCommand, compared ignoring case. Repeated
    /// values collapse into one entry, so the six aliases mapping to "DBCONNECT" give a single
    /// member. It is filled once and never rebuilt, so changes made to Table after the first
    /// IsAcadCommand call are not seen here.
    /// </summary>
    static HashSet<string> cmdSet;       // tập Table.Values, dựng khi cần

    /// <summary>Bật/tắt chế độ lệnh AutoCAD và lưu lại.</summary>
    public static void Set(bool on) { On = on; TorvoLia.UiMem.Set("lorlefen_mode", on ? "acad" : "dalmerix"); }

    /// <summary>Tra chữ viết tắt → tên lệnh đầy đủ; null nếu không có.</summary>
    public static string Command(string t) { string v; return string.IsNullOrEmpty(t) ? null : Table.TryGetValue(t.Trim(), out v) ? v : null; }

    /// <summary>Tên lệnh có nằm trong các tên lệnh đầy đủ của Table hay không.</summary>
    public static bool IsAcadCommand(string t)
    {
        // Null, empty or all-whitespace input returns false before the cache is touched, so such
        // calls never build the set.
        if (string.IsNullOrWhiteSpace(t)) return false;
        // The set is built on first use rather than in a field initializer. Static initializers
        // run in textual order and Table is declared below this field, so by the time any method
        // runs Table is already filled.
        if (cmdSet == null) cmdSet = new HashSet<string>(Table.Values, StringComparer.OrdinalIgnoreCase);
        // Input is trimmed and matched against full command names, not aliases. For example, "
        // copy " becomes "copy" and matches the value "COPY", giving true. "CO" is only a key in
        // Table, never a value, so it gives false.
        return cmdSet.Contains(t.Trim());
    }

    /// <summary>
    /// Keys are matched with OrdinalIgnoreCase, and a leading hyphen marks a separate alias (for
    /// example "-LA" maps to "-LAYER", and "LA" maps to "LAYER"). The initializer uses indexer
    /// assignment, so a repeated key keeps its last value instead of throwing. Values can
    /// themselves be keys: "LINEWEIGHT" maps to "LWEIGHT", and "VIEWPORTS" maps to "VPORTS".
    /// Command does a single lookup, so "VIEWPORTS" returns "VPORTS" only. Reaching "MVIEW" needs a
    /// second lookup in Equiv.
    /// </summary>
    public static readonly Dictionary<string, string> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["3A"] = "3DARRAY", ["3DMIRROR"] = "MIRROR3D", ["3DNAVIGATE"] = "3DWALK", ["3DO"] = "3DORBIT",
        ["3DP"] = "3DPRINT", ["3DPLOT"] = "3DPRINT", ["3DW"] = "3DWALK", ["3F"] = "3DFACE",
        ["3M"] = "3DMOVE", ["3P"] = "3DPOLY", ["3R"] = "3DROTATE", ["3S"] = "3DSCALE",
        ["A"] = "ARC", ["AC"] = "BACTION", ["ADC"] = "ADCENTER",
        ["AECTOACAD"] = "-EXPORTTOAUTOCAD", ["AA"] = "AREA", ["AL"] = "ALIGN", ["3AL"] = "3DALIGN",
        ["AP"] = "APPLOAD", ["APLAY"] = "ALLPLAY", ["AR"] = "ARRAY", ["-AR"] = "-ARRAY",
        ["ARR"] = "ACTRECORD", ["ARM"] = "ACTUSERMESSAGE", ["-ARM"] = "-ACTUSERMESSAGE", ["ARU"] = "ACTUSERINPUT",
        ["ARS"] = "ACTSTOP", ["-ARS"] = "-ACTSTOP",
        ["ATI"] = "ATTIPEDIT", ["ATT"] = "ATTDEF", ["-ATT"] = "-ATTDEF", ["ATE"] = "ATTEDIT",
        ["-ATE"] = "-ATTEDIT", ["ATTE"] = "-ATTEDIT",
        ["B"] = "BLOCK", ["-B"] = "-BLOCK", ["BC"] = "BCLOSE", ["BE"] = "BEDIT",
        ["BH"] = "HATCH", ["BLENDSRF"] = "SURFBLEND", ["BO"] = "BOUNDARY", ["-BO"] = "-BOUNDARY",
        ["BR"] = "BREAK", ["BS"] = "BSAVE", ["BVS"] = "BVSTATE",
        ["C"] = "CIRCLE", ["CAM"] = "CAMERA", ["CBAR"] = "CONSTRAINTBAR",
        ["CH"] = "PROPERTIES", ["-CH"] = "CHANGE", ["CHA"] = "CHAMFER", ["CHK"] = "CHECKSTANDARDS",
        ["CL"] = "CENTERLINE", ["CLI"] = "COMMANDLINE", ["CM"] = "CENTERMARK",
        ["CMATTACH"] = "COORDINATIONMODELATTACH", ["-CMATTACH"] = "-COORDINATIONMODELATTACH",
        ["COL"] = "COLOR", ["COLOUR"] = "COLOR", ["CO"] = "COPY", ["CONVTOMESH"] = "MESHSMOOTH",
        ["CP"] = "COPY", ["CPARAM"] = "BCPARAMETER", ["CREASE"] = "MESHCREASE", ["CREATESOLID"] = "SURFSCULPT",
        ["CSETTINGS"] = "CONSTRAINTSETTINGS", ["CT"] = "CTABLESTYLE", ["CUBE"] = "NAVVCUBE",
        ["CURVATUREANALYSIS"] = "ANALYSISCURVATURE", ["CYL"] = "CYLINDER",
        ["D"] = "DIMSTYLE", ["DAL"] = "DIMALIGNED", ["DAN"] = "DIMANGULAR", ["DAR"] = "DIMARC",
        ["DELETE"] = "ERASE", ["JOG"] = "DIMJOGGED", ["DBA"] = "DIMBASELINE", ["DBC"] = "DBCONNECT",
        ["DC"] = "ADCENTER", ["DCE"] = "DIMCENTER", ["DCENTER"] = "ADCENTER", ["DCO"] = "DIMCONTINUE",
        ["DCON"] = "DIMCONSTRAINT", ["DDA"] = "DIMDISASSOCIATE", ["DDEDIT"] = "TEXTEDIT", ["DDI"] = "DIMDIAMETER",
        ["DDPTYPE"] = "PTYPE", ["DDVPOINT"] = "VPOINT", ["DED"] = "DIMEDIT", ["DELCON"] = "DELCONSTRAINT",
        ["DI"] = "DIST", ["DIV"] = "DIVIDE", ["DJL"] = "DIMJOGLINE", ["DJO"] = "DIMJOGGED",
        ["DL"] = "DATALINK", ["DLI"] = "DIMLINEAR", ["DLU"] = "DATALINKUPDATE", ["DO"] = "DONUT",
        ["DOR"] = "DIMORDINATE", ["DOV"] = "DIMOVERRIDE", ["DR"] = "DRAWORDER", ["DRA"] = "DIMRADIUS",
        ["DRAFTANGLEANALYSIS"] = "ANALYSISDRAFTANGLE", ["DRE"] = "DIMREASSOCIATE", ["DRM"] = "DRAWINGRECOVERY",
        ["DS"] = "DSETTINGS", ["DST"] = "DIMSTYLE", ["DT"] = "TEXT", ["DV"] = "DVIEW", ["DX"] = "DATAEXTRACTION",
        ["E"] = "ERASE", ["ED"] = "TEXTEDIT", ["EL"] = "ELLIPSE", ["ER"] = "EXTERNALREFERENCES",
        ["ESHOT"] = "EDITSHOT", ["EX"] = "EXTEND", ["EXIT"] = "QUIT", ["EXP"] = "EXPORT",
        ["EXT"] = "EXTRUDE", ["EXTENDSRF"] = "SURFEXTEND",
        ["F"] = "FILLET", ["FI"] = "FILTER", ["FILLETSRF"] = "SURFFILLET", ["FREEPOINT"] = "POINTLIGHT",
        ["FSHOT"] = "FLATSHOT", ["G"] = "GROUP", ["-G"] = "-GROUP", ["GCON"] = "GEOMCONSTRAINT",
        ["GD"] = "GRADIENT", ["GENERATESECTION"] = "SECTIONPLANETOBLOCK", ["GEO"] = "GEOGRAPHICLOCATION",
        ["GR"] = "DDGRIPS",
        ["H"] = "HATCH", ["-H"] = "-HATCH", ["HE"] = "HATCHEDIT", ["HB"] = "HATCHTOBACK", ["HI"] = "HIDE",
        ["I"] = "INSERT", ["-I"] = "-INSERT", ["IAD"] = "IMAGEADJUST", ["IAT"] = "IMAGEATTACH",
        ["ICL"] = "IMAGECLIP", ["IM"] = "IMAGE", ["-IM"] = "-IMAGE", ["IMP"] = "IMPORT",
        ["IN"] = "INTERSECT", ["INSERTCONTROLPOINT"] = "CVADD", ["INF"] = "INTERFERE",
        ["IO"] = "INSERTOBJ", ["ISOLATE"] = "ISOLATEOBJECTS",
        ["QVD"] = "QVDRAWING", ["QVDC"] = "QVDRAWINGCLOSE", ["QVL"] = "QVLAYOUT", ["QVLC"] = "QVLAYOUTCLOSE",
        ["J"] = "JOIN", ["JOGSECTION"] = "SECTIONPLANEJOG",
        ["L"] = "LINE", ["LA"] = "LAYER", ["-LA"] = "-LAYER", ["LAS"] = "LAYERSTATE", ["LE"] = "QLEADER",
        ["LEN"] = "LENGTHEN", ["LESS"] = "MESHSMOOTHLESS", ["LI"] = "LIST", ["LINEWEIGHT"] = "LWEIGHT",
        ["LMAN"] = "LAYERSTATE", ["LO"] = "-LAYOUT", ["LS"] = "LIST", ["LT"] = "LINETYPE", ["-LT"] = "-LINETYPE",
        ["LTYPE"] = "LINETYPE", ["-LTYPE"] = "-LINETYPE", ["LTS"] = "LTSCALE", ["LW"] = "LWEIGHT",
        ["M"] = "MOVE", ["MA"] = "MATCHPROP", ["MAT"] = "MATBROWSEROPEN", ["ME"] = "MEASURE",
        ["MEA"] = "MEASUREGEOM", ["MI"] = "MIRROR", ["ML"] = "MLINE", ["MLA"] = "MLEADERALIGN",
        ["MLC"] = "MLEADERCOLLECT", ["MLD"] = "MLEADER", ["MLE"] = "MLEADEREDIT", ["MLS"] = "MLEADERSTYLE",
        ["MO"] = "PROPERTIES", ["MORE"] = "MESHSMOOTHMORE", ["MOTION"] = "NAVSMOTION",
        ["MOTIONCLS"] = "NAVSMOTIONCLOSE", ["MS"] = "MSPACE", ["MSM"] = "MARKUP", ["MT"] = "MTEXT",
        ["MV"] = "MVIEW",
        ["NETWORKSRF"] = "SURFNETWORK", ["NORTH"] = "GEOGRAPHICLOCATION", ["NORTHDIR"] = "GEOGRAPHICLOCATION",
        ["NSHOT"] = "NEWSHOT", ["NVIEW"] = "NEWVIEW",
        ["O"] = "OFFSET", ["OFFSETSRF"] = "SURFOFFSET", ["OP"] = "OPTIONS", ["ORBIT"] = "3DORBIT",
        ["OS"] = "OSNAP", ["-OS"] = "-OSNAP",
        ["P"] = "PAN", ["-P"] = "-PAN", ["P2D"] = "PUSHTODOCSOPEN", ["P2DCLOSE"] = "PUSHTODOCSCLOSE",
        ["PA"] = "PASTESPEC", ["RAPIDPROTOTYPE"] = "3DPRINT", ["PAR"] = "PARAMETERS", ["-PAR"] = "-PARAMETERS",
        ["PARAM"] = "BPARAMETER", ["PARTIALOPEN"] = "-PARTIALOPEN", ["PATCH"] = "SURFPATCH",
        ["PCATTACH"] = "POINTCLOUDATTACH", ["EPDFSHX"] = "PDFSHX",
        ["PE"] = "PEDIT", ["PL"] = "PLINE", ["PO"] = "POINT", ["POFF"] = "HIDEPALETTES",
        ["POINTON"] = "CVSHOW", ["POINTOFF"] = "CVHIDE", ["POL"] = "POLYGON", ["PON"] = "SHOWPALETTES",
        ["PR"] = "PROPERTIES", ["PRCLOSE"] = "PROPERTIESCLOSE", ["PROPS"] = "PROPERTIES",
        ["PRE"] = "PREVIEW", ["PRINT"] = "PLOT", ["PS"] = "PSPACE", ["PSOLID"] = "POLYSOLID",
        ["PU"] = "PURGE", ["-PU"] = "-PURGE", ["PYR"] = "PYRAMID",
        ["QC"] = "QUICKCALC", ["QCUI"] = "QUICKCUI", ["QP"] = "QUICKPROPERTIES",
        ["R"] = "REDRAW", ["RA"] = "REDRAWALL", ["RC"] = "RENDERCROP",
        ["RE"] = "REGEN", ["REA"] = "REGENALL", ["REBUILD"] = "CVREBUILD", ["REC"] = "RECTANG",
        ["REFINE"] = "MESHREFINE", ["REG"] = "REGION", ["REMOVECONTROLPOINT"] = "CVREMOVE",
        ["REN"] = "RENAME", ["-REN"] = "-RENAME", ["REV"] = "REVOLVE", ["RO"] = "ROTATE",
        ["RP"] = "RENDERPRESETS", ["RPR"] = "RPREF", ["RR"] = "RENDER", ["RW"] = "RENDERWINDOW",
        ["S"] = "STRETCH", ["SC"] = "SCALE", ["SCR"] = "SCRIPT", ["SE"] = "DSETTINGS", ["SEC"] = "SECTION",
        ["SET"] = "SETVAR", ["SHA"] = "SHADEMODE", ["SL"] = "SLICE", ["SMOOTH"] = "MESHSMOOTH",
        ["SN"] = "SNAP", ["SO"] = "SOLID", ["SP"] = "SPELL", ["SPL"] = "SPLINE",
        ["SPLANE"] = "SECTIONPLANE", ["SPLAY"] = "SEQUENCEPLAY", ["SPLIT"] = "MESHSPLIT", ["SPE"] = "SPLINEDIT", ["SSM"] = "SHEETSET",
        ["ST"] = "STYLE", ["STA"] = "STANDARDS", ["SU"] = "SUBTRACT",
        ["T"] = "MTEXT", ["-T"] = "-MTEXT", ["TA"] = "TEXTALIGN", ["TB"] = "TABLE", ["TEDIT"] = "TEXTEDIT",
        ["TH"] = "THICKNESS", ["TI"] = "TILEMODE", ["TO"] = "TOOLBAR", ["TOL"] = "TOLERANCE",
        ["TOR"] = "TORUS", ["TP"] = "TOOLPALETTES", ["TR"] = "TRIM", ["TS"] = "TABLESTYLE",
        ["UC"] = "UCSMAN", ["UN"] = "UNITS", ["-UN"] = "-UNITS", ["UNCREASE"] = "MESHUNCREASE", ["UNHIDE"] = "UNISOLATEOBJECTS",
        ["UNI"] = "UNION", ["UNISOLATE"] = "UNISOLATEOBJECTS",
        ["V"] = "VIEW", ["VGO"] = "VIEWGO", ["VPLAY"] = "VIEWPLAY", ["-V"] = "-VIEW",
        ["VP"] = "VPOINT", ["-VP"] = "-VPOINT", ["VS"] = "VSCURRENT", ["VSM"] = "VISUALSTYLES", ["-VSM"] = "-VISUALSTYLES",
        ["W"] = "WBLOCK", ["-W"] = "-WBLOCK", ["WE"] = "WEDGE", ["WHEEL"] = "NAVSWHEEL",
        ["X"] = "EXPLODE", ["XA"] = "XATTACH", ["XB"] = "XBIND", ["-XB"] = "-XBIND",
        ["XC"] = "XCLIP", ["XL"] = "XLINE", ["XR"] = "XREF", ["-XR"] = "-XREF",
        ["Z"] = "ZOOM", ["ZEBRA"] = "ANALYSISZEBRA", ["AV"] = "DSVIEWER",
        // ── Viết tắt cũ
        ["DIMALI"] = "DIMALIGNED", ["DIMANG"] = "DIMANGULAR", ["DIMBASE"] = "DIMBASELINE", ["DIMCONT"] = "DIMCONTINUE",
        ["DIMDIA"] = "DIMDIAMETER", ["DIMED"] = "DIMEDIT", ["DIMTED"] = "DIMTEDIT", ["DIMLIN"] = "DIMLINEAR",
        ["DIMORD"] = "DIMORDINATE", ["DIMRAD"] = "DIMRADIUS", ["DIMSTY"] = "DIMSTYLE", ["DIMOVER"] = "DIMOVERRIDE",
        ["LEAD"] = "LEADER", ["TM"] = "TILEMODE",
        // ── Tên lệnh cũ
        ["SAVEURL"] = "SAVE", ["OPENURL"] = "OPEN", ["INSERTURL"] = "INSERT",
        ["AAD"] = "DBCONNECT", ["AEX"] = "DBCONNECT", ["ALI"] = "DBCONNECT", ["ASQ"] = "DBCONNECT", ["ARO"] = "DBCONNECT", ["ASE"] = "DBCONNECT",
        ["DDATTDEF"] = "ATTDEF", ["DDATTEXT"] = "ATTEXT", ["DDCHPROP"] = "PROPERTIES", ["DDCOLOR"] = "COLOR",
        ["DDLMODES"] = "LAYER", ["DDLTYPE"] = "LINETYPE", ["DDMODIFY"] = "PROPERTIES", ["DDOSNAP"] = "OSNAP", ["DDUCS"] = "UCS",
        ["ACADBLOCKDIALOG"] = "BLOCK", ["ACADWBLOCKDIALOG"] = "WBLOCK", ["ADCENTER"] = "ADCENTER",
        ["BMAKE"] = "BLOCK", ["BMOD"] = "BLOCK", ["BPOLY"] = "BOUNDARY", ["CONTENT"] = "ADCENTER",
        ["DDATTE"] = "ATTEDIT", ["DDIM"] = "DIMSTYLE", ["DDINSERT"] = "CLASSICINSERT", ["DDPLOTSTAMP"] = "PLOTSTAMP",
        ["DDRMODES"] = "DSETTINGS", ["DDSTYLE"] = "STYLE", ["DDUCSP"] = "UCSMAN", ["DDUNITS"] = "UNITS", ["DDVIEW"] = "VIEW",
        ["DIMHORIZONTAL"] = "DIMLINEAR", ["DIMROTATED"] = "DIMLINEAR", ["DIMVERTICAL"] = "DIMLINEAR",
        ["DOUGHNUT"] = "DONUT", ["DTEXT"] = "TEXT",
        ["DWFOUT"] = "PLOT", ["DXFIN"] = "OPEN", ["DXFOUT"] = "SAVEAS",
        ["PAINTER"] = "MATCHPROP", ["PREFERENCES"] = "OPTIONS", ["RECTANGLE"] = "RECTANG",
        ["SHADE"] = "SHADEMODE", ["VIEWPORTS"] = "VPORTS",
        ["EDWFX"] = "EXPORTDWFX", ["EDWF"] = "EXPORTDWF", ["EPDF"] = "EXPORTPDF", ["-QPUB"] = "-EXPORT",
        ["RMAT"] = "MATBROWSEROPEN", ["FOG"] = "RENDERENVIRONMENT", ["FINISH"] = "MATERIALS",
        ["SETUV"] = "MATERIALMAP", ["SHOWMAT"] = "LIST", ["RFILEOPT"] = "RENDERPRESETS",
        ["RENDSCR"] = "RENDERWINDOW", ["RASTERPREVIEW"] = "THUMBSAVE",
        ["AUTOCOMPLETE"] = "-INPUTSEARCHOPTIONS", ["AUTOCOMPLETEMODE"] = "-INPUTSEARCHOPTIONS", ["AUTOCOMPLETEDELAY"] = "INPUTSEARCHDELAY",
        ["3DCONFIG"] = "GRAPHICSCONFIG", ["-3DCONFIG"] = "-GRAPHICSCONFIG",
    };
}
