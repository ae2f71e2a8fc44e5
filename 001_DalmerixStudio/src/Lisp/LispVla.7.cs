using System.Text;
using CSMath;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using SkiaSharp;

namespace Dalmerix.Studio.Lisp;

  public static partial class LispVla
  {
    /// <summary>
    /// Writes one dynamic block property from LISP. Each case returns early when the value would
    /// not change, and throws when the property can no longer be found.
    /// </summary>
    static void DynPut(ILispHost h, DynRef dr, object val)
    {
      var p = FindDyn(dr) ?? throw new LispError("Automation Error. Tham số động không còn");
      var ed = h.Ctx.Ed;
      string why = null;
      const string purpose = "vla-put-Value ";
      switch (p.Kind)
      {
        case DynBlock.PropKind.Linear:
          double x = p.Snap(LispLib.D(val));
          // The comparison runs after snapping, so a value that snaps back to the current one
          // applies no edit.
          if (Math.Abs(x - p.Value) < 1e-9) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Linear[p.Id].Set<double>(-1d, -1d, x),
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Angle:
          // C# % keeps the sign of the dividend, so -π/2 stays -π/2 here and becomes 3π/2 on the
          // next line. The angle always lies in [0, 2π) before snapping.
          double ang = LispLib.D(val) % (Math.PI * 2);
          if (ang < 0) ang += Math.PI * 2;
          ang = p.Snap(ang);
          if (Math.Abs(ang - p.Value) < 1e-12) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Angular[p.Id].Set<float>(-1f, -1f, (float)ang),
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Flip:
          bool flp = Truthy(val);
          if (flp == p.Flipped) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Flip[p.Id].Set<bool>(-1d, flp), purpose + dr.Name);
          break;
        case DynBlock.PropKind.Visibility:
          string vst = LispLib.S(val);
          // Exact, case-sensitive match against the known states; an unknown name throws instead
          // of being applied.
          string stv = p.States.FirstOrDefault(x => x == vst)
                    ?? throw new LispError("Automation Error. Invalid input (không có trạng thái \"" + vst + "\")");
          if (stv == p.State) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Visibility[p.Id].Set<int>(-1d, -1, stv),
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Lookup:
          string ls = LispLib.S(val);
          string stl = p.States.FirstOrDefault(x => x == ls)
                    ?? throw new LispError("Automation Error. Invalid input (bảng tra cứu không có \"" + ls + "\")");
          if (stl == p.State) return;
          var def = DynDef.Of(DynBlock.Definition(dr.Ins));
          var lk = def.Node[p.Id] as BlockLookupParameter;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Lookup.Put(lk, stl), purpose + dr.Name);
          break;
        case DynBlock.PropKind.XY:
          double xv = LispLib.D(val);
          // Sub 0 replaces X and any other value replaces Y.
          var npx = p.Sub == 0 ? new XY(xv, p.Pt.Y) : new XY(p.Pt.X, xv);
          if (npx.Equals(p.Pt)) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Xy[p.Id].Set<XY>(-1d, -1d, npx),
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Point:
          double pv = LispLib.D(val);
          // This case reads dr.Sub, not p.Sub: 1 replaces X and any other value replaces Y.
          var np = dr.Sub == 1 ? new XY(pv, p.Pt.Y) : new XY(p.Pt.X, pv);
          if (np.Equals(p.Pt)) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   dv => dv.Pt[p.Id].Set<XY>(-1d, -1d, np),
                                   purpose + dr.Name);
          break;
      }
      // ApplyDyn returns a reason on failure and null on success.
      if (why != null)
        throw new LispError("Automation Error. " + why);
    }

    /// <summary>
    /// Returns null when the object is not a collection kind handled here. Cast throws if an entry
    /// is not a NonGraphicalObject.
    /// </summary>
    static List<object> Coll2(ILispHost h, VlaObject vo)
    {
      // Layouts: theo TabOrder (vla-get-layouts paperspace); xdicttree: các Object trong Dictionary
      string kind = vo.Kind;
      if (kind == "LAYOUTS")
        return h.Ctx.Doc.Layouts.Where(l => l.IsPaperSpace).OrderBy(l => l.TabOrder)
          .Select(l => (object)new VlaObject(l, null, null)).ToList();
      if (kind == "XDICT" && vo.Tag is CadObject co)
      {
        var cd = co.XDictionary;
        // A missing extension dictionary gives an empty list, not null.
        return cd is null ? [] : cd.Cast<NonGraphicalObject>().Select(x => (object)new VlaObject(x, null, null)).ToList();
      }
      if (vo.Obj is CadDictionary cd2)
        return cd2.Cast<NonGraphicalObject>().Select(x => (object)new VlaObject(x, null, null)).ToList();
      return null;
    }

    static TableEntity TableOf(object o) => ObjOf(o) as TableEntity ?? throw new LispError("bad argument type: Table " + LispLib.P(o));

    // Bảng đã dựng lần này, bản mờ để vẽ lại khi đổi kiểu
    static LTable Touch(ScriptCtx c, TableEntity t)
    {
      if (tables.TryGetValue(t, out var lt)) return lt;
      var b = t.Style;
      // A cell-style height of 0.2 or less counts as unset. The header falls back to the data
      // height and the title to 4/3 of it, e.g. data 3 gives title 4.
      double hd = (b?.DataCellStyle is { TextHeight: > 0.2 } dc) ? dc.TextHeight : TableGen.DataHeight(t, 2.5);
      double hh = (b?.HeaderCellStyle is { TextHeight: > 0.2 } hc) ? hc.TextHeight : hd;
      double ht = (b?.TitleCellStyle is { TextHeight: > 0.2 } tc) ? tc.TextHeight : hd * 4d / 3d;
      var ts = TableGen.TextStyleOf(t, c.Ed.NewTextStyle());
      lt = new LTable
      {
        Before = TableGen.Snap(t), StyleBefore = b, HdBefore = hd, TsBefore = ts,
        DimensionHeight = hd, HatchHeight = hh, TextHeight = ht, CurrentTextStyle = ts,
      };
      tables[t] = lt;
      return lt;
    }

    /// <summary>
    /// Also checks the row's own cell count, since a row may hold fewer cells than Columns.Count.
    /// </summary>
    static TableEntity.Cell CellOf(TableEntity t, int r, int c)
        => r < 0 || r >= t.Rows.Count || c < 0 || c >= t.Columns.Count || c >= t.Rows[r].Cells.Count
            ? throw new LispError("Automation Error. Invalid index (hàng " + r + ", cột " + c + ")")
            : t.Rows[r].Cells[c];

    static void FlushTable(ILispHost h, TableEntity t)
    {
      if (t != null)
        FlushTableCtx(h.Ctx, t);
    }

    static void FlushTableCtx(ScriptCtx c, TableEntity t)
    {
      if (t is null || !tables.TryGetValue(t, out var lt) || !lt.Dirty) return;
      // Cleared before any work, so a failure further down is not retried when the run ends.
      lt.Dirty = false;
      // A table no longer in a document is not committed, and its pending edits are dropped.
      if (t.Document is null) return;
      var st = TableGen.EnsureStyle(c.Doc, lt.CurrentTextStyle, lt.DimensionHeight, lt.HatchHeight, lt.TextHeight);
      var after = TableGen.Snap(t);
      var before = lt.Before;
      var stB = lt.StyleBefore;
      double hB = lt.HdBefore;
      // The values are copied into locals because lt's fields are overwritten after RunFn returns;
      // closures reading lt directly would undo to the new state instead of the one before this
      // flush.
      var tsB = lt.TsBefore;
      double hd = lt.DimensionHeight;
      var ts = lt.CurrentTextStyle;
      c.Ed.RunFn("Bảng (LISP)",
        () =>
        {
          t.Style = st;
          TableGen.Restore(t, after, hd, ts);
        },
        () =>
        {
          t.Style = stB;
          TableGen.Restore(t, before, hB, tsB);
        },
        new List<Entity> { t });
      // Rebase the snapshot so a later flush in the same run records only the changes made after
      // this one.
      lt.Before = TableGen.Snap(t);
      lt.StyleBefore = st;
      lt.HdBefore = hd;
      lt.TsBefore = ts;
    }

    /// <summary>
    /// Flushes tables first, then deletes empty regions, then schedules the layout switch and posts
    /// queued input. The finally block always resets the run state, even when a step throws.
    /// </summary>
    static void OnRunEnding(LispHost host, ScriptCtx c)
    {
      try
      {
        foreach (var t in tables.Keys.ToList())
        {
          // A failing table is reported and does not stop the other tables from flushing.
          try
          {
            FlushTableCtx(c, t);
          }
          catch (Exception ex)
          {
            c.Note("LISP: bảng — " + ex.Message);
          }
        }
        // Only regions owned by this document are deleted; the rest are just dropped from the
        // list.
        var dead = emptyRegions.Where(r => r.Document == c.Doc).Cast<Entity>().ToList();
        if (dead.Count > 0)
          c.Ed.Delete(dead);
        if (runLayout != null)
        {
          // Copied to a local because the finally block nulls runLayout before the deferred switch
          // runs.
          var l = runLayout;
          c.Later(() => c.C.LayoutSwitch?.Invoke(l));
        }
        if (postQueue.Count > 0)
          c.C.PostInput(postQueue.ToList());
      }
      finally
      {
        tables.Clear();
        pendingHatch.Clear();
        pendingOwner.Clear();
        emptyRegions.Clear();
        postQueue.Clear();
        runLayout = null;
        plotLayouts = null;
      }
    }

    /// <summary>
    /// Splits text at spaces, CR and LF outside parentheses; quotes are only tracked inside
    /// parentheses. A token is only emitted at a separator, so trailing text with no separator
    /// after it is never returned. Two separators in a row yield an empty token. Null input gives
    /// an empty list.
    /// </summary>
    static List<string> PostTokens(string s)
    {
      var toks = new List<string>();
      var sb = new StringBuilder();
      int depth = 0;
      bool inStr = false;
      foreach (char ch in s ?? "")
      {
        if (inStr)
        {
          sb.Append(ch);
          if (ch == '"') inStr = false;
        }
        else if (ch == '"' && depth > 0)
        {
          inStr = true;
          sb.Append(ch);
        }
        else
        {
          if (ch == '(') depth++;
          // A stray ')' at depth 0 is kept as text and does not make the depth negative.
          if (ch == ')' && depth > 0) depth--;
          if (depth == 0 && (ch == ' ' || ch == '\r' || ch == '\n'))
          {
            string tok = sb.ToString();
            sb.Clear();
            if (!tok.StartsWith("("))
              tok = tok.TrimStart('_', '.', '\'');
            toks.Add(tok);
          }
          else
            sb.Append(ch);
        }
      }
      return toks;
    }

    static void Register2(LispVm vm, ILispHost h)
    {
      // Plain assignment, so it replaces any handler set before it.
      LispHost.RunEnding = OnRunEnding;
      foreach (string name in new[] { ":VLAX-TRUE", ":VLAX-FALSE", ":VLAX-NULL" })
      {
        Sym sym = vm.Intern(name);
        // These symbols evaluate to themselves, so scripts can compare against them with eq.
        sym.Value = sym;
        sym.Bound = true;
      }
      // Keys must stay unique, because the collection initializer calls Add and a duplicate throws
      // during registration.
      var consts = new Dictionary<string, int>
      {
        { "acUnion", 0 }, { "acIntersection", 1 }, { "acSubtraction", 2 },
        { "acHatchPatternTypeUserDefined", 0 }, { "acHatchPatternTypePreDefined", 1 }, { "acHatchPatternTypeCustomDefined", 2 },
        { "acHatchObject", 0 }, { "acGradientObject", 1 },
        { "acHatchStyleNormal", 0 }, { "acHatchStyleOuter", 1 }, { "acHatchStyleIgnore", 2 },
        { "acAlignmentLeft", 0 }, { "acAlignmentCenter", 1 }, { "acAlignmentRight", 2 }, { "acAlignmentAligned", 3 },
        { "acAlignmentMiddle", 4 }, { "acAlignmentFit", 5 }, { "acAlignmentTopLeft", 6 }, { "acAlignmentTopCenter", 7 },
        { "acAlignmentTopRight", 8 }, { "acAlignmentMiddleLeft", 9 }, { "acAlignmentMiddleCenter", 10 }, { "acAlignmentMiddleRight", 11 },
        { "acAlignmentBottomLeft", 12 }, { "acAlignmentBottomCenter", 13 }, { "acAlignmentBottomRight", 14 },
        { "acAttachmentPointTopLeft", 1 }, { "acAttachmentPointTopCenter", 2 }, { "acAttachmentPointTopRight", 3 },
        { "acAttachmentPointMiddleLeft", 4 }, { "acAttachmentPointMiddleCenter", 5 }, { "acAttachmentPointMiddleRight", 6 },
        { "acAttachmentPointBottomLeft", 7 }, { "acAttachmentPointBottomCenter", 8 }, { "acAttachmentPointBottomRight", 9 },
        { "acDataRow", 1 }, { "acTitleRow", 2 }, { "acHeaderRow", 4 },
        { "acColorMethodByLayer", 192 }, { "acColorMethodByBlock", 193 }, { "acColorMethodByRGB", 194 },
        { "acColorMethodByACI", 195 }, { "acColorMethodForeground", 197 },
        { "acByBlock", 0 }, { "acRed", 1 }, { "acYellow", 2 }, { "acGreen", 3 }, { "acCyan", 4 }, { "acBlue", 5 },
        { "acMagenta", 6 }, { "acWhite", 7 }, { "acByLayer", 256 },
        { "acPaperSpace", 0 }, { "acModelSpace", 1 },
        { "acAttributeModeNormal", 0 }, { "acAttributeModeInvisible", 1 }, { "acAttributeModeConstant", 2 },
        { "acAttributeModeVerify", 4 }, { "acAttributeModePreset", 8 }, { "acAttributeModeLockPosition", 16 },
        { "acAttributeModeMultipleLine", 32 },
        { "acExtendNone", 0 }, { "acExtendThisEntity", 1 }, { "acExtendOtherEntity", 2 }, { "acExtendBoth", 3 },
        { "acDisplay", 0 }, { "acExtents", 1 }, { "acLimits", 2 }, { "acView", 3 }, { "acWindow", 4 }, { "acLayout", 5 },
        { "acInches", 0 }, { "acMillimeters", 1 }, { "acPixels", 2 },
        { "ac0degrees", 0 }, { "ac90degrees", 1 }, { "ac180degrees", 2 }, { "ac270degrees", 3 },
        { "acVpScaleToFit", 0 }, { "acVpCustomScale", 1 }, { "acScaleToFit", 0 },
        { "acLnWtByLayer", -1 }, { "acLnWtByBlock", -2 }, { "acLnWtByLwDefault", -3 },
        { "acZoomScaledAbsolute", 0 }, { "acZoomScaledRelative", 1 }, { "acZoomScaledRelativePSpace", 2 },
        { "acVertCentered", 0 }, { "acAbove", 1 }, { "acOutside", 2 }, { "acJIS", 3 }, { "acUnder", 4 },
        { "acHorzCentered", 0 }, { "acFirstExtensionLine", 1 }, { "acSecondExtensionLine", 2 },
        { "acOverFirstExtension", 3 }, { "acOverSecondExtension", 4 },
        { "acDimLineWithText", 0 }, { "acMoveTextAddLeader", 1 }, { "acMoveTextNoLeader", 2 },
        { "acTextAndArrows", 0 }, { "acArrowsOnly", 1 }, { "acTextOnly", 2 }, { "acBestFit", 3 },
        { "acActiveViewport", 0 }, { "acAllViewports", 1 },
        { "acDynamicBlockReferencePropertyNotForDisplay", 0 },
        { "vlax-vbEmpty", 0 }, { "vlax-vbNull", 1 }, { "vlax-vbInteger", 2 }, { "vlax-vbLong", 3 },
        { "vlax-vbSingle", 4 }, { "vlax-vbDouble", 5 }, { "vlax-vbCurrency", 6 }, { "vlax-vbDate", 7 },
        { "vlax-vbString", 8 }, { "vlax-vbObject", 9 }, { "vlax-vbError", 10 }, { "vlax-vbBoolean", 11 },
        { "vlax-vbVariant", 12 }, { "vlax-vbDataObject", 13 }, { "vlax-vbDecimal", 14 }, { "vlax-vbByte", 17 },
        { "vlax-vbArray", 8192 },
      };
      foreach (var (key, num) in consts)
        vm.Set(key, num);

      vm.Def("VLAX-INVOKE", new LispNative((v, a) => InvokeWithTrue(h, v, a)));
      vm.Def("VLAX-INVOKE-METHOD", new LispNative((v, a) => InvokeWithFalse(h, v, a)));
      vm.Def("VLAX-LDATA-LIST", new LispNative(ListDataByPrefix));
      vm.Def("VLAX-LDATA-TEST", new LispNative(ReturnTrue));
      vm.Def("VLA-GETINTERFACEOBJECT", new LispNative(CreateAutomationObject));
      vm.Def("VLA-OPEN", new LispNative((v, a) => OpenDbxDocument(h, v, a)));
      vm.Def("VLA-CLOSE", new LispNative(CloseDocument));
      vm.Def("VLA-SETRGB", new LispNative(SetColorRgb));
      vm.Def("VLA-SETCOLORBOOKCOLOR", new LispNative(DoNothing));
      vm.Def("VLA-ADD", new LispNative((v, a) => AddObject(h, v, a)));
      vm.Def("VLA-DELETE", new LispNative((v, a) => Delete(h, v, a)));
      vm.Def("VLA-ADDREGION", new LispNative((v, a) => AddRegion(h, v, a)));
      vm.Def("VLA-BOOLEAN", new LispNative((v, a) => Boolean(h, v, a)));
      vm.Def("VLA-ADDHATCH", new LispNative((v, a) => AddHatch(h, v, a)));
      vm.Def("VLA-APPENDOUTERLOOP", new LispNative((v, a) => AppendOuterLoop(h, v, a)));
      vm.Def("VLA-APPENDINNERLOOP", new LispNative((v, a) => AppendInnerLoop(h, v, a)));
      vm.Def("VLA-EVALUATE", new LispNative(DoNothingAlt));
      vm.Def("VLA-SETPATTERN", new LispNative((v, a) => SetPattern(h, v, a)));
      vm.Def("VLA-SETGRADIENT", new LispNative(DoNothingOther));
      vm.Def("VLA-ADDTABLE", new LispNative((v, a) => AddTable(h, v, a)));
      vm.Def("VLA-SETTEXT", new LispNative((v, a) => SetCellText(h, v, a)));
      vm.Def("VLA-GETTEXT", new LispNative((v, a) => GetCellText(h, v, a)));
      vm.Def("VLA-SETTEXTHEIGHT", new LispNative((v, a) => SetRowHeights(h, v, a)));
      vm.Def("VLA-SETTEXTSTYLE", new LispNative((v, a) => SetTableStyle(h, v, a)));
      vm.Def("VLA-SETCOLUMNWIDTH", new LispNative((v, a) => SetColumnWidth(h, v, a)));
      vm.Def("VLA-SETROWHEIGHT", new LispNative((v, a) => SetRowHeight(h, v, a)));
      vm.Def("VLA-GETCOLUMNWIDTH", new LispNative((v, a) => GetColumnWidth(h, v, a)));
      vm.Def("VLA-GETROWHEIGHT", new LispNative((v, a) => GetRowHeight(h, v, a)));
      vm.Def("VLA-MERGECELLS", new LispNative((v, a) => MergeCells(h, v, a)));
      vm.Def("VLA-INSERTROWS", new LispNative((v, a) => InsertRows(h, v, a)));
      vm.Def("VLA-DELETEROWS", new LispNative((v, a) => DeleteRows(h, v, a)));
      vm.Def("VLA-RECOMPUTETABLEBLOCK", new LispNative((v, a) => FlushTable2(h, v, a)));
      vm.Def("VLA-GENERATELAYOUT", new LispNative((v, a) => RefreshTable(h, v, a)));
      vm.Def("VLA-GETDYNAMICBLOCKPROPERTIES", new LispNative((v, a) => GetDynamicProperties(h, v, a)));
      vm.Def("VLA-RESETBLOCK", new LispNative(DoNothingMore));
      vm.Def("VLA-CONVERTTOSTATICBLOCK", new LispNative(ConvertToStaticBlockUnsupported));
      vm.Def("VLA-GETEXTENSIONDICTIONARY", new LispNative(WrapXDict));
      vm.Def("VLA-GETOBJECT", new LispNative((v, a) => GetDictionaryItem(h, v, a)));
      vm.Def("VLA-ADDOBJECT", new LispNative((v, a) => AddDictionaryObject(h, v, a)));
      vm.Def("VLA-ADDXRECORD", new LispNative(AddXrecord));
      vm.Def("VLA-GETXRECORDDATA", new LispNative((v, a) => GetXRecordEntries(h, v, a)));
      vm.Def("VLA-SETXRECORDDATA", new LispNative((v, a) => SetXRecordEntries(h, v, a)));
      vm.Def("VLA-MOVETOBOTTOM", new LispNative((v, a) => BringToFront(h, v, a)));
      vm.Def("VLA-MOVETOTOP", new LispNative((v, a) => SendToBack(h, v, a)));
      vm.Def("VLA-MOVEABOVE", new LispNative((v, a) => MoveAboveEntity(h, v, a)));
      vm.Def("VLA-MOVEBELOW", new LispNative((v, a) => MoveBelowEntity(h, v, a)));
      vm.Def("VLA-GETXDATA", new LispNative((v, a) => ExecuteAppCall(h, v, a)));
      vm.Def("VLA-SETXDATA", new LispNative((v, a) => SetXData(h, v, a)));
      vm.Def("VLA-GETBULGE", new LispNative((v, a) => GetVertexBulge(h, v, a)));
      vm.Def("VLA-SETBULGE", new LispNative((v, a) => SetVertexBulge(h, v, a)));
      vm.Def("VLA-GETWIDTH", new LispNative((v, a) => GetVertexWidths(h, v, a)));
      vm.Def("VLA-SETWIDTH", new LispNative((v, a) => SetVertexWidths(h, v, a)));
      vm.Def("VLA-ADDVERTEX", new LispNative((v, a) => AddPolylineVertex(h, v, a)));
      vm.Def("VLA-TRANSFORMBY", new LispNative((v, a) => TransformEntity(h, v, a)));
      vm.Def("VLA-COPYOBJECTS", new LispNative((v, a) => CopyEntities(h, v, a)));
      vm.Def("VLA-ZOOMWINDOW", new LispNative((v, a) => ZoomToWindow(h, v, a)));
      vm.Def("VLA-ZOOMPREVIOUS", new LispNative((v, a) => ZoomPreviousView(h, v, a)));
      vm.Def("VLA-ZOOMCENTER", new LispNative((v, a) => ZoomToPointRadius(h, v, a)));
      vm.Def("VLA-ZOOMSCALED", new LispNative((v, a) => ZoomByScale(h, v, a)));
      vm.Def("VLA-POSTCOMMAND", new LispNative((v, a) => QueuePostTokens(h, v, a)));
      vm.Def("VLA-ADDDIMROTATED", new LispNative((v, a) => AddLinearDimension(h, v, a)));
      vm.Def("VLA-ADDDIMALIGNED", new LispNative((v, a) => AddAlignedDimension(h, v, a)));
      vm.Def("VLA-ADDATTRIBUTE", new LispNative((v, a) => AddAttributeDefinition(h, v, a)));
      vm.Def("VLA-GETPAPERSIZE", new LispNative((v, a) => GetPaperSize(h, v, a)));
      vm.Def("VLA-GETCUSTOMSCALE", new LispNative((v, a) => GetPlotScale(h, v, a)));
      vm.Def("VLA-SETCUSTOMSCALE", new LispNative((v, a) => SetPlotCustomScale(h, v, a)));
      vm.Def("VLA-COPYFROM", new LispNative((v, a) => CopyPlotSettings(h, v, a)));
      vm.Def("VLA-REFRESHPLOTDEVICEINFO", new LispNative(DoNothingLast));
      vm.Def("VLA-ADDPVIEWPORT", new LispNative((v, a) => AddPaperViewport(h, v, a)));
      vm.Def("VLA-DISPLAY", new LispNative((v, a) => SetViewportDisplay(h, v, a)));
      vm.Def("VLA-SETLAYOUTSTOPLOT", new LispNative((v, a) => SetPlotLayouts(h, v, a)));
      vm.Def("VLA-PLOTTOFILE", new LispNative((v, a) => PlotToFile(h, v, a)));
      vm.Def("VLA-PLOTTODEVICE", new LispNative((v, a) => PlotToDevice(h, v, a)));
      vm.Def("VLA-DISPLAYPLOTPREVIEW", new LispNative(DoNothingEnd));
    }

    static string HostDir(ScriptCtx c)
    {
      string path = XrefCache.HostPath(c.Doc);
      // Null when the document has no file path.
      return path == null ? null : Path.GetDirectoryName(path);
    }

    /// <summary>
    /// Returns [minX, minY, maxX, maxY], or null when no extent is found. Display primitives are
    /// used only for entities in the current document.
    /// </summary>
    static double[] EntBox(ILispHost h, Entity e)
    {
      double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
      if (e.Document == h.Ctx.Doc)
      {
        foreach (var p in h.Ctx.PrimsOf(new Entity[] { e }, 40000))
        {
          // A primitive with Bx0 > Bx1 carries no extent and is skipped.
          if (p.Bx0 > p.Bx1) continue;
          mnx = Math.Min(mnx, p.Bx0); mny = Math.Min(mny, p.By0);
          mxx = Math.Max(mxx, p.Bx1); mxy = Math.Max(mxy, p.By1);
        }
      }
      // mnx <= mxx holds only when at least one point was taken in.
      if (mnx <= mxx) return [mnx, mny, mxx, mxy];
      // Đối tượng CHƯA vào bản vẽ: chưa có prim → dùng
      // hình học trực tiếp
      var crv = CurveOf(e);
      if (crv != null)
      {
        // Each segment is sampled at 17 points (t = 0, 1/16 … 1). An arc's extreme can fall
        // between samples, so the box may sit slightly inside its true extent.
        foreach (var s in crv.Segs)
          for (int k = 0; k <= 16; k++)
          {
            var pt = s.At(k / 16.0);
            mnx = Math.Min(mnx, pt.X); mny = Math.Min(mny, pt.Y); mxx = Math.Max(mxx, pt.X); mxy = Math.Max(mxy, pt.Y);
          }
        // A curve with no segments gives null.
        return mnx <= mxx ? [mnx, mny, mxx, mxy] : null;
      }
      if (e is Line ln)
        return [Math.Min(ln.StartPoint.X, ln.EndPoint.X), Math.Min(ln.StartPoint.Y, ln.EndPoint.Y), Math.Max(ln.StartPoint.X, ln.EndPoint.X), Math.Max(ln.StartPoint.Y, ln.EndPoint.Y)];
      if (e is ACadSharp.Entities.Point po) return [po.Location.X, po.Location.Y, po.Location.X, po.Location.Y];
      return KtModel.Box(e);
    }

    static object VArrT(List<object> xs, int vt)
    {
      // The variant type ORs the array flag 8192 with the element type, e.g. 5 gives 8197.
      var sa = new SafeArray { Type = vt };
      sa.Items.AddRange(xs);
      return new Variant(sa, 8192 | vt);
    }
  }
