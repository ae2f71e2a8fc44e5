/*
 * Implements Lisp automation handlers that delete objects, build regions and run region Booleans,
 * create and fill hatches, edit tables, list dynamic block properties, and read or add dictionary
 * entries. Each handler checks its argument count with LispLib.Need, converts the arguments on the
 * calling side, then does the document work inside a Host.Ui delegate. Three collections are
 * shared across handlers: pendingHatch and pendingOwner hold hatches that AddHatch created but
 * that are not yet in a drawing, and emptyRegions marks regions whose Boolean result had no area.
 * A new hatch enters the drawing only when its first outer loop is appended. Table edits go
 * through Touch, set the returned LTable's Dirty flag, and FlushTableCtx is called by the read and
 * refresh handlers.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;
using SkiaSharp;

namespace Dalmerix.Studio.Lisp;

public static partial class LispVla
{
    private sealed partial class AutomationHandlers
    {
        /// <summary>
        /// Picks a deletion route by object kind: a pending hatch is only forgotten, entities are
        /// erased from the open drawing, layouts go through LayoutOps, and a named non-graphical
        /// object is removed from its owning dictionary as an undoable step. Any other object
        /// raises a LispError that points to PURGE.
        /// </summary>
        internal object Delete(LispVm v, List<object> a)
        {
            LispLib.Need(a, 1, 1);
            CadObject cadObject = ObjOf(a[0]);
            Host.Ui(delegate
            {
                switch (cadObject)
                {
                    case Entity entity:
                        {
                            // A hatch still waiting for its first outer loop was never added to a
                            // drawing, so dropping it from the pending set and the owner map is
                            // the whole deletion; the break skips the document check and Erase.
                            if (pendingHatch.Remove(entity))
                            {
                                pendingOwner.Remove(entity);
                                break;
                            }
                            // The region loses its empty mark before the document check, so it is
                            // unmarked even if the check below then throws.
                            if (entity is Region item)
                            {
                                emptyRegions.Remove(item);
                            }
                            // Only entities of the currently open document can be erased; any
                            // other entity raises an error here.
                            if (entity.Document != Host.Ctx.Doc)
                            {
                                throw new LispError("vla-Delete: đối tượng không thuộc bản vẽ đang mở");
                            }
                            Host.Ctx.Erase(new List<Entity> { entity });
                            break;
                        }
                    case Layout l:
                        {
                            // LayoutOps.Delete returns null when it succeeds; any other value is a
                            // message that becomes an Automation Error.
                            string text = LayoutOps.Delete(Host.Ctx.Ed, l);
                            if (text != null)
                            {
                                throw new LispError("Automation Error. " + text);
                            }
                            break;
                        }
                    default:
                        {
                            // Only an object that has a non-empty name and a CadDictionary owner
                            // qualifies, because that name is the key it is removed under and
                            // re-added under.
                            if (cadObject is NonGraphicalObject nonGraphicalObject && nonGraphicalObject.Owner is CadDictionary { } cadDictionary && !string.IsNullOrEmpty(nonGraphicalObject.Name))
                            {
                                string key = nonGraphicalObject.Name;
                                // RunFn takes a do action and an undo action. The undo puts the
                                // object back under the same key only when that key is free, so
                                // Dictionary.Add is never called with a duplicate key.
                                Host.Ctx.Ed.RunFn("Xóa " + key, delegate
                                {
                                    cadDictionary.Remove(key);
                                }, delegate
                                {
                                    if (!cadDictionary.ContainsKey(key))
                                    {
                                        cadDictionary.Add(key, nonGraphicalObject);
                                    }
                                });
                                break;
                            }
                            throw new LispError("vla-Delete: chưa hỗ trợ xóa " + cadObject.GetType().Name + " (dùng PURGE)");
                        }
                }
                return null;
            });
            return null;
        }

        /// <summary>
        /// a[0] names the owner and a[1] the source curves. RegionOps.Loops finds the closed loops,
        /// each loop becomes its own region, and the regions go into a[0] when it is a block record
        /// other than the current space, or into the current space otherwise. Example: two separate
        /// rectangles give two regions. The created regions are returned through V2sObj.
        /// </summary>
        internal object AddRegion(LispVm v, List<object> a)
        {
            LispLib.Need(a, 2, 2);
            List<Entity> src = Ents(a[1]);
            return Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                List<Entity> origins;
                int planes;
                int tjunctions;
                List<List<Seg>> list = RegionOps.Loops(src, out origins, out planes, out tjunctions);
                if (list.Count == 0)
                {
                    // No closed loop means no region. When RegionOps.Loops reported T-junctions, a
                    // note about a self-intersecting loop is added to the message.
                    throw new LispError("Automation Error. Không có vòng kín để tạo REGION" + ((tjunctions > 0) ? " (vòng tự cắt)" : ""));
                }
                List<Entity> list2 = new List<Entity>();
                foreach (List<Seg> item3 in list)
                {
                    // The single loop is wrapped in two list levels, so each loop is made into a
                    // separate region rather than combined with the others.
                    Region region = RegionOps.Make(new List<List<List<Seg>>>
                    {
                        new List<List<Seg>> { item3 }
                    });
                    // A null result from RegionOps.Make is skipped without error, so fewer regions
                    // than loops can be returned.
                    if (region != null)
                    {
                        ctx.Ed.ApplyCurrent(region);
                        list2.Add(region);
                    }
                }
                // ObjOfOrNull lets a[0] be a non-block object; that case and the current space
                // itself both take the AddEntities route.
                if (ObjOfOrNull(a[0]) is BlockRecord blockRecord && blockRecord != ctx.Ed.Space)
                {
                    ctx.Ed.AddTo(blockRecord, list2, "vla-AddRegion");
                }
                else
                {
                    ctx.Ed.AddEntities(list2, "vla-AddRegion");
                }
                return V2sObj(list2);
            });
        }

        /// <summary>
        /// Combines two regions. a[0] is the target and gets the result, a[1] is the operation
        /// code, and a[2] is the tool region, which is deleted afterwards. A region cannot be
        /// combined with itself. The segment data comes from RegionOps.Of, except that regions
        /// listed in emptyRegions count as having no faces.
        /// </summary>
        internal object Boolean(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            Region region = EntOf(a[0]) as Region ?? throw new LispError("vla-Boolean: đối tượng không phải REGION");
            int bop = LispLib.I(a[1]);
            Region region2 = EntOf(a[2]) as Region ?? throw new LispError("vla-Boolean: đối số không phải REGION");
            if (region == region2)
            {
                throw new LispError("Automation Error. Invalid input");
            }
            Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                Func<Region, List<List<List<Seg>>>> func = delegate(Region r)
                {
                    bool ok;
                    // A null from RegionOps.Of means the region's ACIS data could not be read,
                    // which is caught just below.
                    return emptyRegions.Contains(r) ? new List<List<List<Seg>>>() : RegionOps.Of(r, out ok);
                };
                List<List<List<Seg>>> list = func(region);
                List<List<List<Seg>>> list2 = func(region2);
                if (list == null || list2 == null)
                {
                    throw new LispError("Automation Error. REGION không đọc được dữ liệu ACIS");
                }
                // Code 0 is union and 1 is intersect; every other value, negatives included, is
                // subtract.
                RegionOps.Op op = bop switch
                {
                    0 => RegionOps.Op.Union,
                    1 => RegionOps.Op.Intersect,
                    _ => RegionOps.Op.Subtract,
                };
                List<List<List<Seg>>> list3;
                // Empty operands are settled without geometry. An empty target gives the tool's
                // faces for union and nothing otherwise. An empty tool gives nothing for intersect
                // and the target unchanged for union or subtract. Example: empty A union B yields
                // B's loops.
                if (list.Count == 0)
                {
                    list3 = ((op == RegionOps.Op.Union) ? list2 : new List<List<List<Seg>>>());
                }
                else if (list2.Count == 0)
                {
                    list3 = ((op == RegionOps.Op.Intersect) ? new List<List<List<Seg>>>() : list);
                }
                else if (op == RegionOps.Op.Subtract)
                {
                    // Subtract passes target and tool as separate groups, while union and
                    // intersect pass both regions in one group with a null second group.
                    list3 = RegionOps.Boolean(op, new List<List<List<List<Seg>>>> { list }, new List<List<List<List<Seg>>>> { list2 });
                }
                else
                {
                    list3 = RegionOps.Boolean(op, new List<List<List<List<Seg>>>> { list, list2 }, null);
                }
                // An empty result is not written as ACIS. The target is marked empty and its
                // AcisData stays as it was, so later Boolean and Delete calls treat it as empty.
                if (list3.Count == 0)
                {
                    emptyRegions.Add(region);
                }
                else
                {
                    // The old bytes are captured before RunFn so that its undo action can restore
                    // the region's earlier shape. The region is passed as the entity the step
                    // changes.
                    byte[] newBytes = AcisWriter.RegionSegs(list3);
                    byte[] oldBytes = region.AcisData;
                    ctx.Ed.RunFn("vla-Boolean", delegate
                    {
                        region.AcisData = newBytes;
                    }, delegate
                    {
                        region.AcisData = oldBytes;
                    }, new List<Entity> { region });
                    emptyRegions.Remove(region);
                }
                // The tool region is always unmarked, but it is deleted only when it belongs to
                // the open document.
                emptyRegions.Remove(region2);
                if (region2.Document == ctx.Doc)
                {
                    ctx.Ed.Delete(new List<Entity> { region2 });
                }
                return null;
            });
            return null;
        }

        /// <summary>
        /// a[0] gives the owner, a[1] the pattern type and a[2] the pattern name. Type 0 uses a
        /// LINE pattern looked up without a document and renames it _USER; other types look up the
        /// name in the document and host directory, with type 2 applied as custom. The hatch gets
        /// scale 1 and angle 0 and is not associative. It is not added to the drawing: it is parked
        /// in pendingHatch with its owner, which is null unless a[0] is a block record.
        /// </summary>
        internal object AddHatch(LispVm v, List<object> a)
        {
            LispLib.Need(a, 4, 5);
            int type = LispLib.I(a[1]);
            string name = LispLib.S(a[2]);
            return Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                Hatch hatch = new Hatch
                {
                    IsAssociative = false
                };
                string error;
                // The pattern is looked up only for non-zero types; the error text from the lookup
                // is not used.
                HatchPattern unit = ((type != 0) ? PatternLib.Unit(ctx.Doc, name, HostDir(ctx), out error) : null);
                if (type == 0)
                {
                    PatternLib.Apply(hatch, PatternLib.Unit(null, "LINE", null, out error), 1.0, 0.0, custom: false);
                }
                else
                {
                    PatternLib.Apply(hatch, unit, 1.0, 0.0, type == 2);
                }
                if (type == 0)
                {
                    hatch.Pattern.Name = "_USER";
                }
                ctx.Ed.ApplyCurrent(hatch);
                // From here the hatch waits, outside the drawing, until an outer loop is appended;
                // an inner loop before that is refused.
                pendingHatch.Add(hatch);
                pendingOwner[hatch] = ObjOfOrNull(a[0]) as BlockRecord;
                return new VlaObject(hatch, null, null);
            });
        }

        /// <summary>
        /// a[0] must be a hatch and a[1] the boundary curves. Each closed loop from RegionOps.Loops
        /// becomes a boundary path flagged outer or inner. For a pending hatch the paths are added
        /// directly and the hatch is then placed in the drawing as one undoable step. For a hatch
        /// already placed, the paths are added through EditProps under the matching command label.
        /// </summary>
        internal void AppendLoop(List<object> a, bool outer)
        {
            LispLib.Need(a, 2, 2);
            Hatch ht = EntOf(a[0]) as Hatch ?? throw new LispError("bad argument type: Hatch");
            List<Entity> src = Ents(a[1]);
            Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                List<Entity> origins;
                int planes;
                int tjunctions;
                List<List<Seg>> loops = RegionOps.Loops(src, out origins, out planes, out tjunctions);
                if (loops.Count == 0)
                {
                    // A boundary that yields no closed loop is rejected before the hatch is
                    // touched, so a pending hatch stays pending.
                    throw new LispError("Automation Error. Invalid input (biên hatch không kín)");
                }
                List<Hatch.BoundaryPath> paths = loops.Select((List<Seg> l) => HatchBoundary.ToPath(l, outer)).ToList();
                if (pendingHatch.Contains(ht))
                {
                    // A pending hatch must get an outer loop first, because that call is what
                    // moves it into the drawing.
                    if (!outer)
                    {
                        throw new LispError("Automation Error. Cần vla-AppendOuterLoop trước");
                    }
                    foreach (Hatch.BoundaryPath item in paths)
                    {
                        ht.Paths.Add(item);
                    }
                    pendingHatch.Remove(ht);
                    // TryGetValue leaves value null when no owner was stored. A null owner or the
                    // current space sends the hatch to AddEntities.
                    pendingOwner.TryGetValue(ht, out var value);
                    pendingOwner.Remove(ht);
                    if (value != null && value != ctx.Ed.Space)
                    {
                        ctx.Ed.AddTo(value, new List<Entity> { ht }, "vla-AddHatch");
                    }
                    else
                    {
                        ctx.Ed.AddEntities(new List<Entity> { ht }, "vla-AddHatch");
                    }
                }
                else
                {
                    ctx.Ed.EditProps(new Entity[1] { ht }, delegate(Entity x)
                    {
                        foreach (Hatch.BoundaryPath path in paths)
                        {
                            ((Hatch)x).Paths.Add(path);
                        }
                    }, outer ? "vla-AppendOuterLoop" : "vla-AppendInnerLoop");
                }
                return null;
            });
        }

        internal object AppendOuterLoop(LispVm v, List<object> a)
        {
            loop(a, arg2: true);
            return null;
        }

        internal object AppendInnerLoop(LispVm v, List<object> a)
        {
            loop(a, arg2: false);
            return null;
        }

        /// <summary>
        /// Changes the pattern of a[0] while keeping its scale and angle. Type 0 looks up LINE in
        /// the open document and renames it _USER, type 2 applies the pattern as custom, and other
        /// types use a[2] as the pattern name.
        /// </summary>
        internal object SetPattern(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            Hatch ht = EntOf(a[0]) as Hatch ?? throw new LispError("bad argument type: Hatch");
            int type = LispLib.I(a[1]);
            string name = LispLib.S(a[2]);
            Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                string error;
                HatchPattern unit = PatternLib.Unit(ctx.Doc, (type == 0) ? "LINE" : name, HostDir(ctx), out error);
                Action<Entity> action = delegate(Entity x)
                {
                    Hatch hatch = (Hatch)x;
                    PatternLib.Apply(hatch, unit, hatch.PatternScale, hatch.PatternAngle, type == 2);
                    // The null check guards the rename in case Apply left no pattern object.
                    if (type == 0 && hatch.Pattern != null)
                    {
                        hatch.Pattern.Name = "_USER";
                    }
                };
                // A pending hatch or a hatch from another document is changed directly, with no
                // undo step; only a hatch in the open drawing goes through EditProps.
                if (pendingHatch.Contains(ht) || ht.Document != ctx.Doc)
                {
                    action(ht);
                }
                else
                {
                    ctx.Ed.EditProps(new Entity[1] { ht }, action, "vla-SetPattern");
                }
                return null;
            });
            return null;
        }

        /// <summary>
        /// Arguments are the owner, insertion point, row count, column count, row height and column
        /// width. The count check rejects zero or negative counts, and the !(cw &gt; 0) form also
        /// rejects a NaN width. The table uses the Standard table style, created through
        /// TableGen.EnsureStyle when missing, and is registered with Touch after NewEntity places
        /// it.
        /// </summary>
        internal object AddTable(LispVm v, List<object> a)
        {
            LispLib.Need(a, 6, 6);
            XYZ p = ToXYZ(a[1]);
            int nr = LispLib.I(a[2]);
            int nc = LispLib.I(a[3]);
            double rh = LispLib.D(a[4]);
            double cw = LispLib.D(a[5]);
            if (nr < 1 || nc < 1 || !(cw > 0.0))
            {
                throw new LispError("Automation Error. Invalid input");
            }
            return Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                CadDocument doc = ctx.Doc;
                // A new text style is requested on every call, even when the Standard table style
                // already exists, because TableGen.Create takes it as an argument.
                TextStyle style = ctx.Ed.NewTextStyle();
                if (!doc.TableStyles.TryGet("Standard", out var value))
                {
                    value = TableGen.EnsureStyle(doc, style);
                }
                // Text height comes from the style's data cell only when that height is above 0.2;
                // otherwise it is 4.5.
                double num = ((value.DataCellStyle != null && value.DataCellStyle.TextHeight > 0.2) ? value.DataCellStyle.TextHeight : 4.5);
                // Cells start as an nr×nc array of null strings, and every column gets width cw:
                // nr=3, nc=2, cw=10 gives widths {10, 10}. Row height is raised to at least 1e-6.
                // After the check above, the first flag is always true, and the second is true
                // only with two or more rows.
                TableEntity obj = TableGen.Create(doc, value, p, new string[nr, nc], Enumerable.Repeat(cw, nc).ToArray(), num, Math.Max(rh, 1e-6), nr >= 1, nr >= 2, style, null);
                object result = NewEntity(Host, a[0], obj);
                Touch(ctx, obj);
                return result;
            });
        }

        internal object SetCellText(LispVm v, List<object> a)
        {
            LispLib.Need(a, 4, 4);
            TableEntity t = TableOf(a[0]);
            int r = LispLib.I(a[1]);
            int col = LispLib.I(a[2]);
            string s = LispLib.S(Unwrap(a[3]));
            Host.Ui(delegate
            {
                // Touch comes before the cell edit, and Dirty is set afterwards so a later
                // FlushTableCtx handles the change.
                LTable lTable = Touch(Host.Ctx, t);
                TableGen.SetText(CellOf(t, r, col), s);
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object GetCellText(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            TableEntity t = TableOf(a[0]);
            int r = LispLib.I(a[1]);
            int col = LispLib.I(a[2]);
            // The text is read straight from the cell, without Touch or a flush.
            return Host.Ui(() => TableGen.Text(CellOf(t, r, col)));
        }

        /// <summary>
        /// a[1] is a bit mask. Bit 1 sets DimensionHeight, bit 2 sets TextHeight and bit 4 sets
        /// HatchHeight. Example: 3 sets the first two to hh and 0 sets nothing, though Dirty is
        /// still raised. hh must be positive, and NaN fails that test.
        /// </summary>
        internal object SetRowHeights(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            TableEntity t = TableOf(a[0]);
            int rows = LispLib.I(a[1]);
            double hh = LispLib.D(a[2]);
            if (!(hh > 0.0))
            {
                throw new LispError("Automation Error. Invalid input");
            }
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                if ((rows & 1) != 0)
                {
                    lTable.DimensionHeight = hh;
                }
                if ((rows & 2) != 0)
                {
                    lTable.TextHeight = hh;
                }
                if ((rows & 4) != 0)
                {
                    lTable.HatchHeight = hh;
                }
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        /// <summary>
        /// a[1] is not read; a[2] is looked up as a text style of the open document and becomes the
        /// table's current text style.
        /// </summary>
        internal object SetTableStyle(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            TableEntity t = TableOf(a[0]);
            string n = LispLib.S(a[2]);
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                if (!Host.Ctx.Doc.TextStyles.TryGetValue(n, out var value))
                {
                    throw new LispError("Automation Error. Không có kiểu chữ " + n);
                }
                lTable.CurrentTextStyle = value;
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object SetColumnWidth(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            TableEntity t = TableOf(a[0]);
            int col = LispLib.I(a[1]);
            double w = LispLib.D(a[2]);
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                // Out-of-range column indices raise an error here, inside the UI call, after Touch
                // has already run.
                if (col < 0 || col >= t.Columns.Count)
                {
                    throw new LispError("Automation Error. Invalid index");
                }
                t.Columns[col].Width = w;
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object SetRowHeight(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            TableEntity t = TableOf(a[0]);
            int r = LispLib.I(a[1]);
            double rh = LispLib.D(a[2]);
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                if (r < 0 || r >= t.Rows.Count)
                {
                    throw new LispError("Automation Error. Invalid index");
                }
                t.Rows[r].Height = rh;
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object GetColumnWidth(LispVm v, List<object> a)
        {
            LispLib.Need(a, 2, 2);
            TableEntity t = TableOf(a[0]);
            int col = LispLib.I(a[1]);
            // The width is read without flushing; unlike GetRowHeight, this handler does not call
            // FlushTableCtx.
            return Host.Ui(() => t.Columns[col].Width);
        }

        internal object GetRowHeight(LispVm v, List<object> a)
        {
            LispLib.Need(a, 2, 2);
            TableEntity t = TableOf(a[0]);
            int r = LispLib.I(a[1]);
            return Host.Ui(delegate
            {
                // Pending table changes are flushed before the height is read.
                FlushTableCtx(Host.Ctx, t);
                return t.Rows[r].Height;
            });
        }

        internal object MergeCells(LispVm v, List<object> a)
        {
            LispLib.Need(a, 5, 5);
            TableEntity t = TableOf(a[0]);
            int r0 = LispLib.I(a[1]);
            int r1 = LispLib.I(a[2]);
            int c0 = LispLib.I(a[3]);
            int c1 = LispLib.I(a[4]);
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                // The two CellOf results are discarded; these calls run only for whatever CellOf
                // does with the two corners before the range is added.
                CellOf(t, r0, c0);
                CellOf(t, r1, c1);
                // Corners are put in order with Min and Max, so (r0=3, r1=1, c0=2, c1=0) becomes
                // rows 1–3 and columns 0–2. The new range is added without checking it against
                // existing ranges.
                t.MergedCellRanges.Add(new TableEntity.CellRange
                {
                    TopRowIndex = Math.Min(r0, r1),
                    LeftColumnIndex = Math.Min(c0, c1),
                    BottomRowIndex = Math.Max(r0, r1),
                    RightColumnIndex = Math.Max(c0, c1)
                });
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object InsertRows(LispVm v, List<object> a)
        {
            LispLib.Need(a, 4, 4);
            TableEntity t = TableOf(a[0]);
            int at = LispLib.I(a[1]);
            double rh = LispLib.D(a[2]);
            int n = LispLib.I(a[3]);
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                // The position is clamped to 0..Rows.Count, so a position of 10 in a four-row
                // table appends at the end. A count of zero or less inserts nothing.
                at = Math.Max(0, Math.Min(t.Rows.Count, at));
                for (int i = 0; i < n; i++)
                {
                    TableEntity.Row row = new TableEntity.Row
                    {
                        Height = rh,
                        CellStyle = TableStyle.CellStyle.DefaultDataCellStyle
                    };
                    // Each new row gets one empty cell per current column and the default data
                    // cell style.
                    for (int j = 0; j < t.Columns.Count; j++)
                    {
                        row.Cells.Add(new TableEntity.Cell());
                    }
                    t.Rows.Insert(at + i, row);
                }
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object DeleteRows(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            TableEntity t = TableOf(a[0]);
            int at = LispLib.I(a[1]);
            int n = LispLib.I(a[2]);
            Host.Ui(delegate
            {
                LTable lTable = Touch(Host.Ctx, t);
                int removed = 0;
                // Deletion stops at the end of the table, so removed can be less than n, and the
                // merged-range shift below uses the number of rows actually removed.
                for (int i = 0; i < n && at < t.Rows.Count; i++)
                {
                    t.Rows.RemoveAt(at);
                    removed++;
                }
                // Merged ranges are shifted up past the removed rows and trimmed where they
                // overlapped them. Ranges left empty or lying past the last row are dropped.
                List<TableEntity.CellRange> list = new List<TableEntity.CellRange>();
                foreach (TableEntity.CellRange g in t.MergedCellRanges)
                {
                    // Example with at=2 and removed=2: rows 1..4 become 1..2, rows 2..3 become
                    // 2..1 and are dropped, and rows 5..6 become 3..4.
                    int top = (g.TopRowIndex < at) ? g.TopRowIndex : Math.Max(at, g.TopRowIndex - removed);
                    int bottom = (g.BottomRowIndex < at) ? g.BottomRowIndex : Math.Max(at - 1, g.BottomRowIndex - removed);
                    if (top <= bottom && bottom < t.Rows.Count)
                    {
                        list.Add(new TableEntity.CellRange
                        {
                            TopRowIndex = top,
                            LeftColumnIndex = g.LeftColumnIndex,
                            BottomRowIndex = bottom,
                            RightColumnIndex = g.RightColumnIndex
                        });
                    }
                }
                // The adjusted ranges go into a separate list first and then replace the old ones,
                // because MergedCellRanges is being enumerated while the new values are computed.
                t.MergedCellRanges.Clear();
                foreach (TableEntity.CellRange item in list)
                {
                    t.MergedCellRanges.Add(item);
                }
                lTable.Dirty = true;
                return null;
            });
            return null;
        }

        internal object FlushTable2(LispVm v, List<object> a)
        {
            // An optional second argument is accepted but not read; like RefreshTable, this
            // handler only flushes the table.
            LispLib.Need(a, 1, 2);
            TableEntity t = TableOf(a[0]);
            Host.Ui(delegate
            {
                FlushTableCtx(Host.Ctx, t);
                return null;
            });
            return null;
        }

        internal object RefreshTable(LispVm v, List<object> a)
        {
            LispLib.Need(a, 1, 1);
            TableEntity t = TableOf(a[0]);
            Host.Ui(delegate
            {
                FlushTableCtx(Host.Ctx, t);
                return null;
            });
            return null;
        }

        /// <summary>
        /// Lists the dynamic properties of a block reference as DYNPROP objects that refer back to
        /// the insert by property id. A point property becomes two entries, one named with an X
        /// suffix and Sub 1 and one with a Y suffix and Sub 2, so "Position" yields "Position X"
        /// and "Position Y". Other properties keep their name and the default Sub.
        /// </summary>
        internal object GetDynamicProperties(LispVm v, List<object> a)
        {
            LispLib.Need(a, 1, 1);
            Insert ins = EntOf(a[0]) as Insert ?? throw new LispError("bad argument type: BlockReference");
            return Host.Ui(delegate
            {
                List<object> list = new List<object>();
                foreach (DynBlock.Prop item in DynBlock.Props(ins))
                {
                    if (item.Kind == DynBlock.PropKind.Point)
                    {
                        list.Add(new VlaObject(null, "DYNPROP", new DynRef
                        {
                            Ins = ins,
                            Id = item.Id,
                            Name = item.Name + " X",
                            Sub = 1
                        }));
                        list.Add(new VlaObject(null, "DYNPROP", new DynRef
                        {
                            Ins = ins,
                            Id = item.Id,
                            Name = item.Name + " Y",
                            Sub = 2
                        }));
                    }
                    else
                    {
                        list.Add(new VlaObject(null, "DYNPROP", new DynRef
                        {
                            Ins = ins,
                            Id = item.Id,
                            Name = item.Name
                        }));
                    }
                }
                SafeArray safeArray = new SafeArray
                {
                    Type = 9
                };
                safeArray.Items.AddRange(list);
                // The variant type 8201 is 8192 + 9, the VARIANT array flag combined with the
                // element type 9 set on the SafeArray above.
                return new Variant(safeArray, 8201);
            });
        }

        /// <summary>
        /// For an XDICT handle, Tag is the owning object. The ACAD_SORTENTS key, matched
        /// case-insensitively on a block record, returns a SORTENTS handle without consulting any
        /// dictionary. Otherwise the owner's extended dictionary is searched, and for other handles
        /// the wrapped object itself. A missing dictionary, a missing key, or an entry that is not
        /// a NonGraphicalObject ends in "Key not found".
        /// </summary>
        internal object GetDictionaryItem(LispVm v, List<object> a)
        {
            LispLib.Need(a, 2, 2);
            VlaObject vo = a[0] as VlaObject ?? throw new LispError("bad argument type: Dictionary");
            string n = LispLib.S(Unwrap(a[1]));
            return Host.Ui(delegate
            {
                CadDictionary cadDictionary = null;
                if (vo.Kind == "XDICT")
                {
                    CadObject cadObject = (CadObject)vo.Tag;
                    if (n.Equals("ACAD_SORTENTS", StringComparison.OrdinalIgnoreCase) && cadObject is BlockRecord bl)
                    {
                        return new VlaObject(null, "SORTENTS", bl);
                    }
                    cadDictionary = cadObject.XDictionary;
                }
                else
                {
                    cadDictionary = vo.Obj as CadDictionary;
                }
                if (cadDictionary != null && cadDictionary.TryGetEntry<NonGraphicalObject>(n, out var entry))
                {
                    return new VlaObject(entry, null, null);
                }
                throw new LispError("Automation Error. Key not found");
            });
        }

        /// <summary>
        /// Adds, or returns the existing, entry n of class AcDbXrecord or AcDbDictionary, matched
        /// case-insensitively. Other classes are refused, except that ACAD_SORTENTS on a block
        /// record's XDICT returns a SORTENTS handle before the class check.
        /// </summary>
        internal object AddDictionaryObject(LispVm v, List<object> a)
        {
            LispLib.Need(a, 3, 3);
            VlaObject vo = a[0] as VlaObject ?? throw new LispError("bad argument type: Dictionary");
            string n = LispLib.S(Unwrap(a[1]));
            string cls = LispLib.S(Unwrap(a[2]));
            return Host.Ui(delegate
            {
                ScriptCtx ctx = Host.Ctx;
                if (vo.Kind == "XDICT" && n.Equals("ACAD_SORTENTS", StringComparison.OrdinalIgnoreCase) && vo.Tag is BlockRecord blockRecord)
                {
                    return new VlaObject(null, "SORTENTS", blockRecord);
                }
                if (!cls.Equals("AcDbXrecord", StringComparison.OrdinalIgnoreCase) && !cls.Equals("AcDbDictionary", StringComparison.OrdinalIgnoreCase))
                {
                    throw new LispError("vla-AddObject: lớp " + cls + " chưa hỗ trợ");
                }
                CadObject cadObject = ((vo.Kind == "XDICT") ? ((CadObject)vo.Tag) : null);
                // For an XDICT handle, the owner's extended dictionary is created on demand.
                CadDictionary item = ((cadObject == null) ? (vo.Obj as CadDictionary) : (cadObject.XDictionary ?? cadObject.CreateExtendedDictionary()));
                if (item == null)
                {
                    throw new LispError("bad argument type: Dictionary");
                }
                // An existing entry under the key is returned as it is, whatever its class, and
                // nothing new is added.
                if (item.TryGetEntry<NonGraphicalObject>(n, out var entry))
                {
                    return new VlaObject(entry, null, null);
                }
                NonGraphicalObject nw = ((!cls.Equals("AcDbXrecord", StringComparison.OrdinalIgnoreCase)) ? new CadDictionary(n) : ((NonGraphicalObject)new XRecord(n)));
                // The do action checks the key again before adding, and the undo action removes
                // the key.
                ctx.Ed.RunFn("Từ điển " + n, delegate
                {
                    if (!item.ContainsKey(n))
                    {
                        item.Add(n, nw);
                    }
                }, delegate
                {
                    item.Remove(n);
                });
                return new VlaObject(nw, null, null);
            });
        }
    }
}
