/*
 * Implements part of a VLA-style automation layer that lets Lisp scripts read and edit ACadSharp
 * drawing objects. Dynamic-block writes go through PropModel.ApplyDyn with a small setter object
 * per property kind, and a failure text from ApplyDyn becomes a LispError. Table edits share the
 * static `tables` map: Touch creates one LTable record per table, and FlushTableCtx turns the
 * accumulated changes into a single undoable step. At the end of a run, OnRunEnding flushes every
 * cached table, deletes empty regions and hands queued layout switches and posted input to the
 * host. It then clears all of this per-run static state. Register2 installs that run-end hook,
 * binds the automation symbols and enumeration constants, and defines the native functions.
 */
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
    /// Writes one dynamic block property. The current property is looked up again through FindDyn,
    /// so a reference that is no longer valid raises an error. Each kind converts the Lisp value
    /// and returns without an edit when the result equals the current value. Otherwise it passes a
    /// setter for the new value to ApplyDyn, so every change goes through the same editing path.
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
          // Snapping happens before the comparison, so a value that snaps to the current value
          // makes no edit. For example, if 10.03 snaps to a current 10.0, nothing is applied.
          double x = p.Snap(LispLib.D(val));
          if (Math.Abs(x - p.Value) < 1e-9) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new LinearPutClosure { Value = x, Target = new DynPropTarget { DynProp = p } }.SetLinearValue,
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Angle:
          // The angle is folded into [0, 2π) before snapping. For example, -π/2 gives -π/2 from %,
          // and adding 2π gives 3π/2. A value of 7 gives about 0.717.
          double ang = LispLib.D(val) % (Math.PI * 2);
          if (ang < 0) ang += Math.PI * 2;
          ang = p.Snap(ang);
          if (Math.Abs(ang - p.Value) < 1e-12) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new AnglePutClosure { Value = ang, Target = new DynPropTarget { DynProp = p } }.SetRotationValue,
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Flip:
          bool flp = Truthy(val);
          if (flp == p.Flipped) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new FlipPutClosure { Flipped = flp, Target = new DynPropTarget { DynProp = p } }.SetFlip, purpose + dr.Name);
          break;
        case DynBlock.PropKind.Visibility:
          string vst = LispLib.S(val);
          // The match is exact and case-sensitive against the listed states. An unknown name
          // raises an error that quotes it.
          string stv = p.States.FirstOrDefault(x => x == vst)
                    ?? throw new LispError("Automation Error. Invalid input (không có trạng thái \"" + vst + "\")");
          if (stv == p.State) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new VisibilityPutClosure { Text = stv, Target = new DynPropTarget { DynProp = p } }.SetVisibilityState,
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Lookup:
          string ls = LispLib.S(val);
          string stl = p.States.FirstOrDefault(x => x == ls)
                    ?? throw new LispError("Automation Error. Invalid input (bảng tra cứu không có \"" + ls + "\")");
          if (stl == p.State) return;
          // A lookup needs the whole block definition, and the parameter node is resolved by the
          // property's Id. This is because the closure works on the definition rather than on a
          // single property target.
          var def = DynDef.Of(DynBlock.Definition(dr.Ins));
          var lk = def.Node[p.Id] as BlockLookupParameter;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new LookupPutClosure { Definition = def, LookupParameter = lk, LookupValue = stl }.ApplyLookup, purpose + dr.Name);
          break;
        case DynBlock.PropKind.XY:
          double xv = LispLib.D(val);
          // For XY properties, the property's own Sub picks the axis: 0 replaces X and any other
          // value replaces Y. With Pt (3,4), Sub 0 and a value of 5, the result is (5,4).
          var npx = p.Sub == 0 ? new XY(xv, p.Pt.Y) : new XY(p.Pt.X, xv);
          if (npx.Equals(p.Pt)) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new XYValueSetter { Point2D = npx, Target = new DynPropTarget { DynProp = p } }.SetXYValue,
                                   purpose + dr.Name);
          break;
        case DynBlock.PropKind.Point:
          double pv = LispLib.D(val);
          // Point properties take the axis from the reference's Sub, not the property's. Here 1
          // replaces X and any other value replaces Y, so the meaning is reversed compared with
          // the XY case.
          var np = dr.Sub == 1 ? new XY(pv, p.Pt.Y) : new XY(p.Pt.X, pv);
          if (np.Equals(p.Pt)) return;
          why = PropModel.ApplyDyn(ed, dr.Ins,
                                   new PointPutClosure { Point2D = np, Target = new DynPropTarget { DynProp = p } }.SetPointValue,
                                   purpose + dr.Name);
          break;
      }
      // ApplyDyn reports failure through a non-null reason string. Reaching this point without an
      // early return and with null means the edit was applied.
      if (why != null)
        throw new LispError("Automation Error. " + why);
    }

    /// <summary>
    /// Lists the members of a collection-like automation object, each wrapped as a new VlaObject.
    /// Null means this object is not one of the collections handled here. An extension dictionary
    /// that does not exist yields an empty list.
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
        // Cast throws an InvalidCastException if any dictionary entry is not a NonGraphicalObject.
        return cd is null ? [] : cd.Cast<NonGraphicalObject>().Select(x => (object)new VlaObject(x, null, null)).ToList();
      }
      if (vo.Obj is CadDictionary cd2)
        return cd2.Cast<NonGraphicalObject>().Select(x => (object)new VlaObject(x, null, null)).ToList();
      return null;
    }

    /// <summary>
    /// Unwraps the argument with ObjOf. Anything that is not a table raises a Lisp type error that
    /// prints the value.
    /// </summary>
    static TableEntity TableOf(object o) => ObjOf(o) as TableEntity ?? throw new LispError("bad argument type: Table " + LispLib.P(o));

    // Bảng đã dựng lần này, bản mờ để vẽ lại khi đổi kiểu
    static LTable Touch(ScriptCtx c, TableEntity t)
    {
      // The first call in a run wins: a cached record is returned as is, so its Before snapshot
      // stays the undo baseline for every later edit until a flush.
      if (tables.TryGetValue(t, out var lt)) return lt;
      var b = t.Style;
      // A style height is used only when it is above 0.2. Otherwise data text falls back to
      // TableGen.DataHeight with 2.5 as its default, header text falls back to the data height,
      // and title text to 4/3 of it. With a data height of 3, the title height is 4.
      double hd = (b?.DataCellStyle is { TextHeight: > 0.2 } dc) ? dc.TextHeight : TableGen.DataHeight(t, 2.5);
      double hh = (b?.HeaderCellStyle is { TextHeight: > 0.2 } hc) ? hc.TextHeight : hd;
      double ht = (b?.TitleCellStyle is { TextHeight: > 0.2 } tc) ? tc.TextHeight : hd * 4d / 3d;
      var ts = TableGen.TextStyleOf(t, c.Ed.NewTextStyle());
      // The *Before fields hold the state that undo restores. The other height and style fields
      // hold the values the next flush applies.
      lt = new LTable
      {
        Before = TableGen.Snap(t), StyleBefore = b, HdBefore = hd, TsBefore = ts,
        DimensionHeight = hd, HatchHeight = hh, TextHeight = ht, CurrentTextStyle = ts,
      };
      tables[t] = lt;
      return lt;
    }

    /// <summary>
    /// Checks the row's own cell count as well as the column count, because a row can hold fewer
    /// cells than there are columns. Negative or too large indexes raise an error that names the
    /// row and column.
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
      // Only tables touched in this run and marked dirty are flushed. Dirty is cleared first, so
      // an exception later in the flush is not retried at run end.
      if (t is null || !tables.TryGetValue(t, out var lt) || !lt.Dirty) return;
      lt.Dirty = false;
      // A table that is not in a document is skipped, with Dirty already cleared.
      if (t.Document is null) return;
      var st = TableGen.EnsureStyle(c.Doc, lt.CurrentTextStyle, lt.DimensionHeight, lt.HatchHeight, lt.TextHeight);
      // The values are copied into locals because the do and undo lambdas run later, while lt's
      // fields are overwritten right after RunFn. Undo must keep the old snapshot, style, height
      // and text style.
      var after = TableGen.Snap(t);
      var before = lt.Before;
      var stB = lt.StyleBefore;
      double hB = lt.HdBefore;
      var tsB = lt.TsBefore;
      double hd = lt.DimensionHeight;
      var ts = lt.CurrentTextStyle;
      // The first action applies the new style and snapshot, and the second restores the state
      // from before the flush. The table is passed as the affected entity.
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
      // A fresh baseline is stored so that a later flush in the same run undoes only back to this
      // point, not past this step.
      lt.Before = TableGen.Snap(t);
      lt.StyleBefore = st;
      lt.HdBefore = hd;
      lt.TsBefore = ts;
    }

    /// <summary>
    /// Runs when a Lisp run ends. Each table is flushed in its own try block, so one failing table
    /// only produces a note and the others are still written.
    /// </summary>
    static void OnRunEnding(LispHost host, ScriptCtx c)
    {
      try
      {
        foreach (var t in tables.Keys.ToList())
        {
          try
          {
            FlushTableCtx(c, t);
          }
          catch (Exception ex)
          {
            c.Note("LISP: bảng — " + ex.Message);
          }
        }
        // Only empty regions that belong to the current document are deleted here. The whole list
        // is still cleared in finally.
        var dead = emptyRegions.Where(r => r.Document == c.Doc).Cast<Entity>().ToList();
        if (dead.Count > 0)
          c.Ed.Delete(dead);
        if (runLayout != null)
        {
          // runLayout is copied into a local because the deferred action runs after finally has
          // set the field to null.
          var l = runLayout;
          c.Later(() => c.C.LayoutSwitch?.Invoke(l));
        }
        if (postQueue.Count > 0)
          c.C.PostInput(postQueue.ToList());
      }
      finally
      {
        // Per-run state is reset even when a step above throws, so nothing carries over into the
        // next run.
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
    /// Splits a posted command string into tokens at spaces, CR or LF that lie outside parentheses.
    /// Quotes start a string only inside parentheses, so separators inside a quoted Lisp string do
    /// not split. A token is emitted only when a separator follows it, so trailing text without a
    /// separator is not returned. Repeated separators give empty tokens. "_.ZOOM E " gives "ZOOM"
    /// and "E".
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
          // The depth never goes below zero, so a stray closing parenthesis does not affect later
          // splitting.
          if (ch == ')' && depth > 0) depth--;
          if (depth == 0 && (ch == ' ' || ch == '\r' || ch == '\n'))
          {
            string tok = sb.ToString();
            sb.Clear();
            // Leading '_', '.' and quote characters are stripped in any combination from plain
            // tokens only. A parenthesised expression is kept as written.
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

    /// <summary>
    /// Installs this file's run-end handler on LispHost, then sets up the automation symbols,
    /// constants and native functions in the given VM.
    /// </summary>
    static void Register2(LispVm vm, ILispHost h)
    {
      LispHost.RunEnding = OnRunEnding;
      // These symbols evaluate to themselves, so a script can compare a result with :vlax-true by
      // identity.
      foreach (string name in new[] { ":VLAX-TRUE", ":VLAX-FALSE", ":VLAX-NULL" })
      {
        Sym sym = vm.Intern(name);
        sym.Value = sym;
        sym.Bound = true;
      }
      // Enumeration names become global integer variables. Several share values, for example
      // acUnion and acHatchObject are both 0. Codes such as acColorMethodByRGB 194 or vlax-vbArray
      // 8192 are used as plain ints.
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

      // One handler instance owns the host for all natives. Its four delegate fields are wired to
      // its own methods before any function is defined.
      var ah = new AutomationHandlers { Host = h };
      ah.invoke = ah.InvokeMethod; ah.loop = ah.AppendLoop; ah.order = ah.MoveDrawOrder; ah.addDim = ah.AddDimensionEntity;
      vm.Def("VLAX-INVOKE", new LispNative(ah.InvokeWithTrue));
      vm.Def("VLAX-INVOKE-METHOD", new LispNative(ah.InvokeWithFalse));
      vm.Def("VLAX-LDATA-LIST", new LispNative(ah.ListDataByPrefix));
      vm.Def("VLAX-LDATA-TEST", new LispNative(ah.ReturnTrue));
      vm.Def("VLA-GETINTERFACEOBJECT", new LispNative(ah.CreateAutomationObject));
      vm.Def("VLA-OPEN", new LispNative(ah.OpenDbxDocument));
      vm.Def("VLA-CLOSE", new LispNative(ah.CloseDocument));
      vm.Def("VLA-SETRGB", new LispNative(ah.SetColorRgb));
      vm.Def("VLA-SETCOLORBOOKCOLOR", new LispNative(ah.DoNothing));
      vm.Def("VLA-ADD", new LispNative(ah.AddObject));
      vm.Def("VLA-DELETE", new LispNative(ah.Delete));
      vm.Def("VLA-ADDREGION", new LispNative(ah.AddRegion));
      vm.Def("VLA-BOOLEAN", new LispNative(ah.Boolean));
      vm.Def("VLA-ADDHATCH", new LispNative(ah.AddHatch));
      vm.Def("VLA-APPENDOUTERLOOP", new LispNative(ah.AppendOuterLoop));
      vm.Def("VLA-APPENDINNERLOOP", new LispNative(ah.AppendInnerLoop));
      vm.Def("VLA-EVALUATE", new LispNative(ah.DoNothingAlt));
      vm.Def("VLA-SETPATTERN", new LispNative(ah.SetPattern));
      vm.Def("VLA-SETGRADIENT", new LispNative(ah.DoNothingOther));
      vm.Def("VLA-ADDTABLE", new LispNative(ah.AddTable));
      vm.Def("VLA-SETTEXT", new LispNative(ah.SetCellText));
      vm.Def("VLA-GETTEXT", new LispNative(ah.GetCellText));
      vm.Def("VLA-SETTEXTHEIGHT", new LispNative(ah.SetRowHeights));
      vm.Def("VLA-SETTEXTSTYLE", new LispNative(ah.SetTableStyle));
      vm.Def("VLA-SETCOLUMNWIDTH", new LispNative(ah.SetColumnWidth));
      vm.Def("VLA-SETROWHEIGHT", new LispNative(ah.SetRowHeight));
      vm.Def("VLA-GETCOLUMNWIDTH", new LispNative(ah.GetColumnWidth));
      vm.Def("VLA-GETROWHEIGHT", new LispNative(ah.GetRowHeight));
      vm.Def("VLA-MERGECELLS", new LispNative(ah.MergeCells));
      vm.Def("VLA-INSERTROWS", new LispNative(ah.InsertRows));
      vm.Def("VLA-DELETEROWS", new LispNative(ah.DeleteRows));
      vm.Def("VLA-RECOMPUTETABLEBLOCK", new LispNative(ah.FlushTable2));
      vm.Def("VLA-GENERATELAYOUT", new LispNative(ah.RefreshTable));
      vm.Def("VLA-GETDYNAMICBLOCKPROPERTIES", new LispNative(ah.GetDynamicProperties));
      vm.Def("VLA-RESETBLOCK", new LispNative(ah.DoNothingMore));
      vm.Def("VLA-CONVERTTOSTATICBLOCK", new LispNative(ah.ConvertToStaticBlockUnsupported));
      vm.Def("VLA-GETEXTENSIONDICTIONARY", new LispNative(ah.WrapXDict));
      vm.Def("VLA-GETOBJECT", new LispNative(ah.GetDictionaryItem));
      vm.Def("VLA-ADDOBJECT", new LispNative(ah.AddDictionaryObject));
      vm.Def("VLA-ADDXRECORD", new LispNative(ah.AddXrecord));
      vm.Def("VLA-GETXRECORDDATA", new LispNative(ah.GetXRecordEntries));
      vm.Def("VLA-SETXRECORDDATA", new LispNative(ah.SetXRecordEntries));
      vm.Def("VLA-MOVETOBOTTOM", new LispNative(ah.BringToFront));
      vm.Def("VLA-MOVETOTOP", new LispNative(ah.SendToBack));
      vm.Def("VLA-MOVEABOVE", new LispNative(ah.MoveAboveEntity));
      vm.Def("VLA-MOVEBELOW", new LispNative(ah.MoveBelowEntity));
      vm.Def("VLA-GETXDATA", new LispNative(ah.ExecuteAppCall));
      vm.Def("VLA-SETXDATA", new LispNative(ah.SetXData));
      vm.Def("VLA-GETBULGE", new LispNative(ah.GetVertexBulge));
      vm.Def("VLA-SETBULGE", new LispNative(ah.SetVertexBulge));
      vm.Def("VLA-GETWIDTH", new LispNative(ah.GetVertexWidths));
      vm.Def("VLA-SETWIDTH", new LispNative(ah.SetVertexWidths));
      vm.Def("VLA-ADDVERTEX", new LispNative(ah.AddPolylineVertex));
      vm.Def("VLA-TRANSFORMBY", new LispNative(ah.TransformEntity));
      vm.Def("VLA-COPYOBJECTS", new LispNative(ah.CopyEntities));
      vm.Def("VLA-ZOOMWINDOW", new LispNative(ah.ZoomToWindow));
      vm.Def("VLA-ZOOMPREVIOUS", new LispNative(ah.ZoomPreviousView));
      vm.Def("VLA-ZOOMCENTER", new LispNative(ah.ZoomToPointRadius));
      vm.Def("VLA-ZOOMSCALED", new LispNative(ah.ZoomByScale));
      vm.Def("VLA-POSTCOMMAND", new LispNative(ah.QueuePostTokens));
      vm.Def("VLA-ADDDIMROTATED", new LispNative(ah.AddLinearDimension));
      vm.Def("VLA-ADDDIMALIGNED", new LispNative(ah.AddAlignedDimension));
      vm.Def("VLA-ADDATTRIBUTE", new LispNative(ah.AddAttributeDefinition));
      vm.Def("VLA-GETPAPERSIZE", new LispNative(ah.GetPaperSize));
      vm.Def("VLA-GETCUSTOMSCALE", new LispNative(ah.GetPlotScale));
      vm.Def("VLA-SETCUSTOMSCALE", new LispNative(ah.SetPlotCustomScale));
      vm.Def("VLA-COPYFROM", new LispNative(ah.CopyPlotSettings));
      vm.Def("VLA-REFRESHPLOTDEVICEINFO", new LispNative(ah.DoNothingLast));
      vm.Def("VLA-ADDPVIEWPORT", new LispNative(ah.AddPaperViewport));
      vm.Def("VLA-DISPLAY", new LispNative(ah.SetViewportDisplay));
      vm.Def("VLA-SETLAYOUTSTOPLOT", new LispNative(ah.SetPlotLayouts));
      vm.Def("VLA-PLOTTOFILE", new LispNative(ah.PlotToFile));
      vm.Def("VLA-PLOTTODEVICE", new LispNative(ah.PlotToDevice));
      vm.Def("VLA-DISPLAYPLOTPREVIEW", new LispNative(ah.DoNothingEnd));
    }

    static string HostDir(ScriptCtx c)
    {
      // Returns null when the document has no known host path. Otherwise it returns the folder
      // that contains that path.
      string path = XrefCache.HostPath(c.Doc);
      return path == null ? null : Path.GetDirectoryName(path);
    }

    /// <summary>
    /// Returns [minX, minY, maxX, maxY], or null when no extent can be found. An entity in the
    /// current document is measured from its primitives, with 40000 passed to PrimsOf. Otherwise
    /// its geometry is measured directly.
    /// </summary>
    static double[] EntBox(ILispHost h, Entity e)
    {
      double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
      if (e.Document == h.Ctx.Doc)
      {
        foreach (var p in h.Ctx.PrimsOf(new Entity[] { e }, 40000))
        {
          // A primitive whose Bx0 is greater than Bx1 has no extent and is skipped.
          if (p.Bx0 > p.Bx1) continue;
          mnx = Math.Min(mnx, p.Bx0); mny = Math.Min(mny, p.By0);
          mxx = Math.Max(mxx, p.Bx1); mxy = Math.Max(mxy, p.By1);
        }
      }
      // The start values are MaxValue for the minimums and MinValue for the maximums, so mnx <=
      // mxx holds only after at least one point was added.
      if (mnx <= mxx) return [mnx, mny, mxx, mxy];
      // Đối tượng CHƯA vào bản vẽ: chưa có prim → dùng
      // hình học trực tiếp
      var crv = CurveOf(e);
      if (crv != null)
      {
        // Each curve segment is sampled at 17 evenly spaced parameters (k = 0..16, t = k/16). For
        // arcs, the box is therefore approximate and can fall short of the true extreme.
        foreach (var s in crv.Segs)
          for (int k = 0; k <= 16; k++)
          {
            var pt = s.At(k / 16.0);
            mnx = Math.Min(mnx, pt.X); mny = Math.Min(mny, pt.Y); mxx = Math.Max(mxx, pt.X); mxy = Math.Max(mxy, pt.Y);
          }
        return mnx <= mxx ? [mnx, mny, mxx, mxy] : null;
      }
      if (e is Line ln)
        return [Math.Min(ln.StartPoint.X, ln.EndPoint.X), Math.Min(ln.StartPoint.Y, ln.EndPoint.Y), Math.Max(ln.StartPoint.X, ln.EndPoint.X), Math.Max(ln.StartPoint.Y, ln.EndPoint.Y)];
      if (e is ACadSharp.Entities.Point po) return [po.Location.X, po.Location.Y, po.Location.X, po.Location.Y];
      // Entities that are neither curves, lines nor points are measured with KtModel.Box.
      return KtModel.Box(e);
    }

    /// <summary>
    /// Wraps a Lisp list as a typed safe array. The variant type ORs in 8192, the same value as
    /// vlax-vbArray, so vt 5 (vlax-vbDouble) gives 8197.
    /// </summary>
    static object VArrT(List<object> xs, int vt)
    {
      var sa = new SafeArray { Type = vt };
      sa.Items.AddRange(xs);
      return new Variant(sa, 8192 | vt);
    }
  }
