/*
 * Turns typed command text into internal command codes and starts the chosen command on the
 * editor's document. Alias runs a fixed chain of lookups (user aliases, VnLisp commands, PGP, the
 * static table in AliasCore, PGP equivalents, the VnLisp map), and a same-named LISP command can
 * override its result. NativeKeyword maps a typed abbreviation back to an option word listed in a
 * prompt. Start takes a code from Alias, ends any running command and raises the start
 * notifications. It then either handles the code at once or sets `cmd` and `mode` so later point
 * and object picks drive a multi-step command; commands that end inside Start report through
 * FireEnded, which consumes the shared finishCancel flag.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>
/// Điều khiển dòng lệnh của trình sửa bản vẽ: tra alias lệnh và bắt đầu các lệnh nhiều bước
/// (chọn điểm/chọn đối tượng) trên tài liệu.
/// </summary>
public sealed partial class EditController
{
    // ══════════════════════ Lệnh ══════════════════════

    /// <summary>Khi lời nhắc có danh sách từ khoá (vd "[Open/New]:"), trả về từ khoá gốc mà chữ gõ vào
    /// khớp (trùng hẳn, hoặc là tiền tố đủ dài của từ trong lời nhắc); không khớp thì trả nguyên chữ gõ.</summary>
    private static string NativeKeyword(string prompt, string text)
    {
        // Only plain letter-or-digit input is matched against keywords, so input with spaces,
        // signs or digits mixed with punctuation passes through unchanged.
        if (string.IsNullOrEmpty(prompt) || prompt.IndexOf('[') < 0 || text.Length == 0
            || !text.All(char.IsLetterOrDigit)) return text;
        // Only the first bracketed group counts; a prompt with '[' but no later ']' returns the
        // input as is.
        int a = prompt.IndexOf('['), b = prompt.IndexOf(']', a + 1);
        if (b < 0) return text;
        foreach (string tok in prompt[(a + 1)..b].Split('/'))
        {
            // Each option is cut at its first non letter-or-digit character, so trailing text or
            // markup after the word is ignored before the word goes to AcadKey.
            string word = new string([.. tok.Trim().TakeWhile(char.IsLetterOrDigit)]);
            string live = AcadKey(word);
            // A match needs either the exact key AcadKey returns, or input at least as long as
            // that key that is also a case-insensitive prefix of the full option word. A shorter
            // prefix never matches, even if it is unambiguous.
            if (live != null
                && (string.Equals(text, live, StringComparison.OrdinalIgnoreCase)
                    || (text.Length >= live.Length
                        && word.StartsWith(text, StringComparison.OrdinalIgnoreCase))))
                return live;
        }
        return text;
    }

    /// <summary>Tra chữ gõ vào ra mã lệnh: alias của người dùng, lệnh VnLISP, PGP, bảng alias tĩnh,
    /// tên tương đương trong PGP, bản đồ VnLISP; lệnh LISP cùng tên được ưu tiên.</summary>
    internal static string Alias(string t)
    {
        // T is the normalised form used by every dictionary lookup below; a null input becomes an
        // empty string here.
        string T = (t ?? "").Trim().ToUpperInvariant();
        string r = null;
        // A user alias that maps to itself is ignored, so a self-alias cannot shadow the rest of
        // the chain.
        if (UserAliases.Count > 0 && T.Length > 0 && UserAliases.TryGetValue(T, out string al)
            && !string.Equals(al, T, StringComparison.OrdinalIgnoreCase))
            r = AliasCore(al);
        // A VnLisp command name is tried first as a static alias, then through the PGP equivalents
        // table.
        if (r == null && VnLisp.On && T.Length > 0 && VnLisp.Command(T) is string vc)
            r = AliasCore(vc) ?? EquivCore(vc);
        // A PGP entry naming itself is skipped, so later steps still resolve the name directly.
        if (r == null && AcadPgp.On && AcadPgp.Command(T) is string pv
            && !string.Equals(pv, T, StringComparison.OrdinalIgnoreCase))
        {
            r = AliasCore(pv) ?? EquivCore(pv);
            if (r == null) return null;   // PGP trỏ tới lệnh không biết: không tra tiếp
        }
        // The trimmed original text is passed here, keeping its case. AliasCore upper-cases it
        // itself; a null input skips this step.
        r ??= t == null ? null : AliasCore(t.Trim());
        // Reached only when no earlier step matched. It tries the PGP equivalent of the typed name
        // itself.
        if (r == null && T.Length > 0) r = EquivCore(T);
        // The VnLisp map is the last fallback, and its target must still be known to AliasCore.
        if (r == null && T.Length > 0 && VnLisp.Map.TryGetValue(T, out var cm)) r = AliasCore(cm);
        // A loaded LISP command with the same name wins over any resolved code, unless that code
        // is already the same name. Typing MOVE with a LISP MOVE loaded still starts the built-in
        // command. The early null return for an unknown PGP target skips this check.
        if (T.Length > 0 && Lisp.LispRun.HasCommand(T) && !string.Equals(r, T, StringComparison.OrdinalIgnoreCase))
            return "LISP:" + T;
        return r;
    }

    /// <summary>
    /// Resolves one level of PGP equivalence only. A name that maps to itself yields null, so the
    /// lookup cannot loop.
    /// </summary>
    private static string EquivCore(string name)
    {
        // Returns null both when the name has no entry and when the entry points back to the same
        // name.
        if (!AcadPgp.Equiv.TryGetValue(name, out string e) || string.Equals(e, name, StringComparison.OrdinalIgnoreCase)) return null;
        return AliasCore(e);
    }

    private static string AliasCore(string t)
    {
        // Matching is case-insensitive through this upper-cased copy, but the default branch
        // passes the original text on to script, UI and header-variable lookups.
        var u = t.ToUpperInvariant();
        switch (u)
        {
            case "M": case "MOVE": case "DOI": return "MOVE";
            case "CO": case "CP": case "COPY": case "CHEP": return "COPY";
            case "RO": case "ROTATE": case "XOAY": return "ROTATE";
            case "SC": case "SCALE": case "TILE": return "SCALE";
            case "L": case "LINE": case "DUONG": return "LINE";
            case "PL": case "PLINE": case "DATUYEN": return "PLINE";
            case "DT": case "TEXT": case "DTEXT": case "CHU": return "TEXT";
            case "TUONG": case "TU": case "WALL": case "W": return "WALL";
            case "KEOTUONG": case "KT": case "KEO": case "S": case "STRETCH": return "KEOTUONG";
            case "E": case "ERASE": case "XOA": return "ERASE";
            case "U": case "UNDO": return "UNDO";
            case "REDO": return "REDO";
            case "ZE": return "ZOOM";
            case "CUA": case "DATCUA": case "DOOR": case "CUATV": return "DOOR";
            case "CDI": case "CDICU": return "DOOR1";
            case "CSO": case "CSOCU": return "DOOR2";
            case "NTUONG": case "NT": case "NOITUONG": return "NTUONG";
            case "TTCOT": case "CATCOT": return "TTCOT";
            case "COT": case "COLUMN": return "COT";
            case "C": case "CIRCLE": case "TRON": return "CIRCLE";
            case "A": case "ARC": case "CUNG": return "ARC";
            case "REC": case "RECTANG": case "RECTANGLE": case "CHUNHAT": return "RECT";
            case "MI": case "MIRROR": case "GUONG": return "MIRROR";
            case "O": case "OFFSET": return "OFFSET";
            case "TR": case "TRIM": case "CAT": return "TRIM";
            case "EX": case "EXTEND": case "KEODAI": return "EXTEND";
            case "F": case "FILLET": case "BOGOC": return "FILLET";
            case "CNTV": case "NOITHAT": case "DOVAT": case "THUVIEN": case "DONG": return "FURN";
            case "DIM": case "DLI": case "DIMLINEAR": case "KICHTHUOC": case "DIMTHANG": return "DIMLIN";
            case "DAL": case "DIMALIGNED": case "DIMNGHIENG": return "DIMALI";
            case "H": case "HATCH":
            case "BH": case "BHATCH": case "VMC": case "MATCAT": return "HATCH";
            case "IN": case "PDF": case "PLOT": case "INBO": case "XUATPDF": return "PLOT";
            case "DCO": case "DIMCONTINUE": case "DIMNOI": return "DIMCONT";
            case "DRA": case "DIMRADIUS": case "BANKINH": return "DIMRAD";
            case "DDI": case "DIMDIAMETER": case "DUONGKINH": return "DIMDIA";
            case "DAN": case "DIMANGULAR": case "GOC": return "DIMANG";
            case "DBA": case "DIMBASELINE": case "DIMGOC": return "DIMBASE";
            case "X": case "EXPLODE": case "PHAKHOI": case "PHA": case "BURST": return "EXPLODE";
            case "AR": case "ARRAY": case "MANG": case "ARRAYCLASSIC": return "ARRAY";
            case "ARRAYRECT": return "ARRAYRECT";
            case "ARRAYPOLAR": return "ARRAYPOLAR";
            case "MA": case "MATCHPROP": case "KHOPTT": case "PAINTER": return "MATCHPROP";
            case "LTS": case "LTSCALE": case "TLKD": return "LTSCALE";
            case "QSAVE": case "SAVE": case "LUU": return "UI:QSAVE";
            case "SAVEAS": case "LUUTHANH": return "UI:SAVEAS";
            case "NEW": case "QNEW": case "MOI": return "UI:NEW";
            case "OPEN": return "UI:OPEN";
            case "CLOSE": return "UI:CLOSE";
            case "REVERT": case "MOLAI": return "UI:REVERT";
            case "EXIT": case "QUIT": case "QQUIT": return "UI:EXIT";
            case "LENH": case "DALMERIX": case "NHOM": case "GDIEN": return "UI:HELPCMDS";
            case "BLV": return "UI:PANELPROPS";
            case "TEXTSCR": return "UI:TEXTSCR";
            case "CLOSEALL": return "UI:CLOSEALL";
            case "COPYHIST": return "UI:COPYHIST";
            case "CLEANSCREENON": return "UI:CLEANSCREENON";
            case "CLEANSCREENOFF": return "UI:CLEANSCREENOFF";
            case "PROPERTIES": case "PR": case "CH": case "MO": case "PROPS": case "QUICKPROPERTIES": return "UI:PANELPROPS";
            case "BLOCKSPALETTE": case "ADCENTER": case "DC": case "DCENTER": case "BANGBLOCK": return "UI:BLOCKSPALETTE";
            case "SHEETSET": case "SSM": case "SHEETSETMANAGER": case "TAPBV": case "OPENSHEETSET": case "NEWSHEETSET": return "UI:SHEETSET";
            case "LIVE3D": case "3DS": case "3DLIVE": case "KHUNG3D": return "UI:LIVE3D";
            case "SECTIONBOX": case "BX": case "HOPCAT": return "UI:SECTIONBOX";
            case "THEP3D": case "REBAR3D": case "COTTHEP3D": return "UI:THEP3D";
            case "PROJECTBROWSER": case "PB": case "DUAN": return "UI:PROJECTBROWSER";
            case "HATCHDLG": return "UI:HATCH";
            case "P": case "PAN": case "TRUOT": return "UI:PAN";
            case "MS": case "MSPACE": return "UI:MSPACE";
            case "PS": case "PSPACE": return "UI:PSPACE";
            case "PAGESETUP": return "UI:PAGESETUP";
            case "RECOVER": case "RECOVERALL": return "UI:RECOVER_UI";
            case "OS": case "OSNAP": case "DS": case "DSETTINGS": case "SE": case "DDOSNAP": case "DDRMODES": return "UI:DSETTINGS";
            case "OP": case "OPTIONS": return "UI:DSETTINGS5";
            case "DXFOUT": return "UI:DXFOUT";
            case "DXFIN": return "UI:OPEN";
            // Without a UI hook, PUBLISH falls back to the plain PDF plot command.
            case "PUBLISH": return UiAliasHook == null ? "PLOT" : "UI:PUBLISH";                   // không có giao diện (UiAliasHook) thì vẫn in PDF
            case "EXPORTPDF": case "EXPORT": return "PLOT";
            case "SCR": case "SCRIPT": return "UI:SCRIPT";
            case "ETRANSMIT": return "UI:ETRANSMIT";
            case "BAOLOI": case "BUGREPORT": return "UI:BAOLOI";
            // The fallbacks have side effects. A script alias resolving to SETVAR clears
            // ScriptCmds.PendingVar, and a header-variable name stores itself there upper-cased.
            // Because Alias can call AliasCore more than once, the last such call decides
            // PendingVar.
            default: {
                // Lệnh script trước, rồi alias của giao diện, cuối cùng là tên biến header (SETVAR).
                string acScript = ScriptCmds.Alias(t);
                if (acScript == "SETVAR") ScriptCmds.PendingVar = null;
                if (acScript != null) return acScript;
                // The UI hook receives the trimmed text in its original case and is consulted only
                // when no script command matched.
                string ui = UiAliasHook?.Invoke(t.Trim());
                if (ui != null) return ui;
                // Header variable names become a SETVAR command with the variable already chosen,
                // so the later value prompt knows which variable to set.
                if (ScriptCmds.IsHeaderVar(t)) { ScriptCmds.PendingVar = t.ToUpperInvariant(); return "SETVAR"; }
                return null;
            }
        }
    }


    /// <summary>
    /// Raised with the raw code at the very start of Start. It fires before any running command is
    /// finished, and before the UI or LISP filtering that applies to CommandStarted.
    /// </summary>
    public event Action<string> Starting;

    /// <summary>
    /// Reports a command's end to CommandEnded subscribers, passing whether the command was
    /// cancelled.
    /// </summary>
    private void FireEnded(string c)
    {
        // The cancel flag is read and reset before any early return, so a cancel set for one
        // command can never be reported for the next.
        bool cancelled = finishCancel; finishCancel = false;
        var ended = CommandEnded;
        // UI codes never produce an end event, matching Start, which does not announce them
        // either.
        if (ended == null || c == null || c.StartsWith("UI:", StringComparison.Ordinal)) return;
        // A failing subscriber is routed to ErrorHook instead of breaking the command flow.
        try { ended(this, c, cancelled); } catch (Exception ex) { ErrorHook?.Invoke("reactor", ex); }
    }

    /// <summary>Đặt đối tượng mẫu (LIKE) rồi bắt lệnh; <see cref="Start"/> thường thì xoá đối tượng mẫu.</summary>
    internal void StartLike(ACadSharp.Entities.Entity src, string code)
    { if (Ed == null) return; Ed.LikeEntity = src; likeArmed = true; Start(code); }
    /// <summary>
    /// Takes a code as produced by Alias, for example "MOVE", "UI:QSAVE" or "LISP:NAME".
    /// </summary>
    public void Start(string c)
    {
        if (Ed == null) return;
        // The LIKE source entity set by StartLike survives exactly one Start. The armed flag is
        // consumed here, and any other start clears the entity.
        if (likeArmed) likeArmed = false; else Ed.LikeEntity = null;
        Starting?.Invoke(c);
        // A new command replaces the one in progress; Finish runs before any state for the new
        // command is set.
        if (mode != Mode.Idle) Finish();    // lệnh mới thay lệnh đang bắt
        Message = "";
        // CommandStarted is raised only for drawing and script commands. UI and LISP codes are
        // excluded, and the same notify value later gates FireEnded for the immediate commands.
        bool notify = CommandStarted != null && !c.StartsWith("UI:", StringComparison.Ordinal)
            && !c.StartsWith("LISP:", StringComparison.Ordinal);
        if (notify) try { CommandStarted!(this, c); } catch (Exception ex) { ErrorHook?.Invoke("reactor", ex); }
        switch (c)
        {
            // Undo and redo complete inside Start. The message names the step just undone or
            // redone, and grips are marked for rebuilding because geometry may have changed.
            case "UNDO":
                Note(Ed.Undo() ? "Đã hoàn tác: " + Ed.RedoName : "Không còn gì để hoàn tác");
                gripsDirty = true;
                if (notify) FireEnded(c); return;
            case "REDO":
                Note(Ed.Redo() ? "Đã làm lại: " + Ed.UndoName : "Không còn gì để làm lại");
                gripsDirty = true;
                if (notify) FireEnded(c); return;
            case "ZOOM": ZoomExtentsRequested?.Invoke(); if (notify) FireEnded(c); return;
            // Lệnh giao diện: chuyển cho UI xử lý.
            case string u when u.StartsWith("UI:", StringComparison.Ordinal):
                // The UI receives the code without its prefix, so "UI:QSAVE" arrives as "QSAVE".
                // No command state is set.
                UpdatePrompt(); UiCommandRequested?.Invoke(u[3..]); return;
            // Lệnh LISP và lệnh script chạy qua StartScript.
            case string ls when ls.StartsWith("LISP:", StringComparison.Ordinal):
            { string nm = ls[5..];
              // A LISP code is wrapped in a one-off script definition whose Id keeps the full
              // "LISP:" code and whose Label is the bare name, so it runs through the same script
              // path as built-in script commands.
              StartScript(new ScriptCmds.Def { Id = ls, Label = nm, Run = ctx => Lisp.LispRun.RunCommand(ctx, nm) });
              return; }
            default:
                // Registered script commands take over here. Everything below handles the built-in
                // interactive commands.
                if (ScriptCmds.All.TryGetValue(c, out var def)) { StartScript(def); return; }
                break;   // không phải lệnh script — xuống switch bên dưới
        }
        {
            // Recording the code before the second switch matters, because most branches only set
            // the pick mode and rely on cmd to know which command the later picks belong to.
            cmd = c; lastCmd = c;
            // With PickFirst off, commands listed in PreSelCmds drop any existing selection. Those
            // commands then always ask for their own objects instead of using the earlier
            // selection.
            if (!PickFirst && Ed.Selection.Count > 0 && PreSelCmds.Contains(c)) {
                Ed.Selection.Clear(); SelChanged();
            }
            switch (c)
            {
                // An existing selection is erased at once and the command ends here. Without one,
                // the command waits for objects in Select mode.
                case "ERASE": if (Ed.Selection.Count > 0) { DoErase(Group(Ed.Selection, true)); cmd = null; mode = Mode.Idle;
                    gripsDirty = true;
                    UpdatePrompt(); FireEnded(c); return; } mode = Mode.Select; break;
                case "MOVE": case "COPY": case "ROTATE":
                // With a selection, the transform commands skip object picking and go straight to
                // asking for the base point.
                case "SCALE": if (Ed.Selection.Count > 0) { cmdSel = Group(Ed.Selection, false); mode = Mode.Base; break; } mode = Mode.Select; break;
                // Opening an undo group here lets all segments drawn by one LINE command undo as a
                // single step; groupOpen records that the group must be closed later.
                case "LINE": Ed.Begin("Vẽ đường"); groupOpen = true; segs = 0; lineSegs.Clear(); mode = Mode.LineFirst; break;
                case "PLINE": plPts.Clear(); mode = Mode.PlFirst; break;
                case "WALL":
                    // A ParamDialog that returns false cancels the command before it starts.
                    // finishCancel is set so the end event reports a cancellation; while posting,
                    // the dialog is skipped.
                    if (ParamDialog != null && !posting && !ParamDialog("WALL")) { cmd = null; mode = Mode.Idle; UpdatePrompt(); if (notify) { finishCancel = true; FireEnded(c); } return; }
                    // The wall type is re-read from the document each time. A type whose name
                    // differs from the current setting is replaced with the current one; otherwise
                    // the same-named type is refreshed, keeping the old object if the document has
                    // none.
                    if (Wall.Type == null || !string.Equals(Wall.Type.Name, KtWallTypes.Current, StringComparison.OrdinalIgnoreCase))
                    { var wt = KtWallTypes.Get(Ed.Doc, KtWallTypes.Current); if (wt != null) Wall.Type = wt; }
                    else Wall.Type = KtWallTypes.Get(Ed.Doc, Wall.Type.Name) ?? Wall.Type;
                    wallPts.Clear(); mode = Mode.WallFirst; break;
                case "KEOTUONG": mode = Mode.KwBox1; break;
                // Door commands only open the door dialog. DOOR1 passes 1, DOOR2 passes 2, and
                // plain DOOR passes 0.
                case "DOOR": case "DOOR1": case "DOOR2": cmd = null; mode = Mode.Idle; UpdatePrompt(); DoorDialogRequested?.Invoke(c == "DOOR1" ? 1 : c == "DOOR2" ? 2 : 0); if (notify) FireEnded(c); return;
                case "TTCOT": case "NTUONG":
                    if (c == "NTUONG" && ParamDialog != null && !posting && !ParamDialog("NTUONG")) { cmd = null; mode = Mode.Idle; UpdatePrompt(); if (notify) { finishCancel = true; FireEnded(c); } return; }
                    // With a selection, these commands run immediately on a copy of the selected
                    // set.
                    if (Ed.Selection.Count > 0) { RunSelCmd(c, Ed.Selection.ToList()); return; }
                    mode = Mode.Select; break;
                case "COT":
                    if (ParamDialog != null && !posting && !ParamDialog("COT")) { cmd = null; mode = Mode.Idle; UpdatePrompt(); if (notify) { finishCancel = true; FireEnded(c); } return; }
                    mode = Mode.ColPoint; break;
                case "FURN": cmd = null; mode = Mode.Idle; UpdatePrompt(); FurnDialogRequested?.Invoke(); if (notify) FireEnded(c); return;
                case "PLOT": cmd = null; mode = Mode.Idle; UpdatePrompt(); PlotDialogRequested?.Invoke(); if (notify) FireEnded(c); return;
                case "CIRCLE": cirDiam = false; mode = Mode.CirCenter; break;
                case "ARC": mode = Mode.ArcP1; break;
                case "RECT": mode = Mode.RectP1; break;
                case "MIRROR": if (Ed.Selection.Count > 0) { cmdSel = Group(Ed.Selection, false); mode = Mode.MirP1; break; } mode = Mode.Select; break;
                case "OFFSET": mode = Mode.OffDist; break;
                case "TRIM": mode = Mode.TrimPick; break;
                case "EXTEND": mode = Mode.ExtPick; break;
                case "FILLET": filEnt = null; mode = Mode.FilFirst; break;
                case "TEXT":
                    txtAsk = null; txtHasP2 = false;
                    if (Lang.En && AcadPgp.On)
                    {   // báo kiểu chữ và chiều cao hiện hành như AutoCAD
                        var ts = Ed.NewTextStyle();
                        // The status line uses the last height used, or the document default when
                        // none has been set yet.
                        double h0 = lastTxtH > 0 ? lastTxtH : Ed.Doc.Header.TextHeightDefault;
                        Note($"Current text style:  \"{ts?.Name ?? "Standard"}\"  Text height:  "
                           + h0.ToString("F" + Luprec(), System.Globalization.CultureInfo.InvariantCulture)
                           + $"  Annotative:  No  Justify:  {TxtJustName()}"); }
                    // On first use the height becomes the document default times the dimension
                    // scale, never scaled below 1. A default of 2.5 with a scale of 100 gives 250,
                    // and with 0.5 it stays 2.5. A header read that throws leaves the scale at 1.
                    if (lastTxtH <= 0) { double dsf = 1; try { dsf = Ed.Doc.Header.DimensionScaleFactor; } catch { } lastTxtH = Ed.Doc.Header.TextHeightDefault * Math.Max(1, dsf); }  // chiều cao mặc định nhân tỉ lệ kích thước
                    mode = Mode.TxtPoint; break;
                case "DIMLIN": case "DIMALI": dimKind = c == "DIMLIN" ? "LIN" : "ALI"; dimRot = null; dimText = null;
                    DimPrepare(); mode = Mode.DimP1; break;
                case "DIMRAD": case "DIMDIA": dimKind = c == "DIMRAD" ? "RAD" : "DIA"; dimText = null;
                    DimPrepare(); mode = Mode.DimArcPick; break;
                case "DIMANG": dimKind = "ANG"; dimText = null; angL1 = angL2 = null; ang3 = false;
                    DimPrepare(); mode = Mode.DimAngPick1; break;
                case "DIMCONT": case "DIMBASE": dimKind = c == "DIMCONT" ? "CONT" : "BASE"; dimSeries.Clear();
                    DimPrepare();
                    // When the last dimension can be continued, its first point becomes the base
                    // and the series goes straight to asking for the next point. Otherwise the
                    // user must pick a base dimension first.
                    if (DimUsable(dimLast)) { dimBaseP1 = ((DimensionAligned)dimLast).FirstPoint; dimSrcBase = Ed.DimLinks?.SrcOf((Dimension)dimLast, '3'); mode = Mode.DimNext; break; }
                    mode = Mode.DimSelBase; break;
                case "HATCH":
                    // A hatch gap of zero or less is replaced by the document's default gap before
                    // picking starts.
                    if (HatchGap <= 0) HatchGap = KtWalls.DefaultGap(Ed.Doc);
                    hatchRegions.Clear(); hatchSeeds.Clear(); hatchPreview = null;
                    mode = Mode.HatchPick;
                    break;
                case "EXPLODE": if (Ed.Selection.Count > 0) { DoExplode(Ed.Selection.ToList()); return; } mode = Mode.Select; break;
                case "ARRAY": case "ARRAYRECT": case "ARRAYPOLAR":
                    // All three array variants share one command under the name ARRAY. arPreset
                    // keeps the variant the user chose.
                    arPreset = c; cmd = "ARRAY"; lastCmd = c;
                    if (Ed.Selection.Count > 0) { cmdSel = Group(Ed.Selection, false); ArAfterSel(); return; }
                    mode = Mode.Select; break;
                case "MATCHPROP":
                    maSrc = null;
                    // Exactly one selected object becomes the property source, and the selection
                    // is cleared so the destination picks start empty. Any other selection count
                    // asks for the source first.
                    if (Ed.Selection.Count == 1) { maSrc = Ed.Selection.First(); Ed.Selection.Clear(); SelChanged(); mode = Mode.MaDest; break; }
                    mode = Mode.MaSrc; break;
                case "LTSCALE": mode = Mode.LtsVal; break;
            }
            // Commands that ended earlier have already returned; this refresh and prompt update
            // happen only for commands now waiting for input.
            if (PointMode) Refresh();
            UpdatePrompt();
        }
    }
}
