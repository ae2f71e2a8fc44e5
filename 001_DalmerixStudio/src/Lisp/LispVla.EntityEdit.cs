/*
 * Implements a set of AutoLISP-style "vla-" automation calls that read and edit drawing data:
 * XRecord and XData contents, draw order, polyline vertex bulges and widths, 2D similarity
 * transforms, entity copying, zooming, dimensions, attribute definitions and layout plot settings.
 * Every handler follows the same pattern: it checks the argument count with LispLib.Need, converts
 * the LISP arguments to .NET values, and only then calls Host.Ui, whose callback does the document
 * reads and edits. Edits go through editor helpers such as EditProps, RunFn, AddEntities, AddTo
 * and LayoutSet, each given a command label. Results meant for LISP output variables are written
 * with SetOut instead of being returned.
 */
using ACadSharp;
using ACadSharp.Attributes;
using CSMath;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using AcadTablePub = ACadSharp.Entities.Table;
using CadImg = ACadSharp.Entities.Image;
using CadText = ACadSharp.Entities.TextEntity;
using Dalmerix.Studio;
using SkiaSharp;

namespace Dalmerix.Studio.Lisp;

public static partial class LispVla
{
    private sealed partial class AutomationHandlers
    {
        /// <summary>
        /// Needs exactly three arguments: the XRecord object plus two output variables. It returns
        /// nil itself and delivers the group codes and the values through SetOut.
        /// </summary>
        internal object GetXRecordEntries(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            XRecord xr = ObjOf(a[0]) as XRecord ?? throw new LispError("bad argument type: XRecord");
            Host.Ui(() =>
            {
                // Each group code is cast to short, and each value is converted through XVal, so
                // the two lists stay index-aligned with the entries.
                var codes = xr.Entries.Select(en => (object)(short)en.Code).ToList();
                var values = xr.Entries.Select(en => XVal(en.Value)).ToList();
                // An XRecord with no entries writes nil to both outputs rather than an empty
                // array.
                SetOut(a[1], codes.Count > 0 ? VArrT(codes, 2) : null);
                SetOut(a[2], values.Count > 0 ? VArr(values, 12) : null);
                return null;
            });
            return null;
        }

        /// <summary>
        /// Replaces all entries of an XRecord with the given code and value pairs. The arrays are
        /// read before Host.Ui, so a conversion error leaves the record untouched.
        /// </summary>
        internal object SetXRecordEntries(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            XRecord xr = ObjOf(a[0]) as XRecord ?? throw new LispError("bad argument type: XRecord");
            // Each type code is unwrapped and converted to an int; the values are kept raw until
            // XrecValue converts them per code.
            var ty = Items(a[1]).Select(x => LispLib.I(Unwrap(x))).ToList();
            var va = Items(a[2]).ToList();
            Host.Ui(() =>
            {
                // A snapshot of the current entries is taken before any change, because the second
                // delegate passed to RunFn needs them to rebuild the old contents.
                var old = xr.Entries.Select(en => Tuple.Create(en.Code, en.Value)).ToList();
                Host.Ctx.Ed.RunFn("XRECORD", () =>
                {
                    xr.Clear();
                    // Pairs are formed up to the shorter of the two arrays, so surplus codes or
                    // values are dropped. For example, three codes with two values create two
                    // entries.
                    for (int k = 0; k < ty.Count && k < va.Count; k++)
                    {
                        xr.CreateEntry(ty[k], XrecValue(ty[k], va[k]));
                    }
                }, () =>
                {
                    xr.Clear();
                    foreach (var entry in old)
                    {
                        xr.CreateEntry(entry.Item1, entry.Item2);
                    }
                }, null);
                return null;
            });
            return null;
        }

        /// <summary>
        /// how selects the operation: 0 and 1 call DrawOrderOps.Move with a flag that is true only
        /// for 0, and 2 and 3 call DrawOrderOps.MoveRelative with a flag that is true only for 2.
        /// The relative forms need a third argument, the reference entity.
        /// </summary>
        internal void MoveDrawOrder(System.Collections.Generic.List<object> a, int how)
        {
            LispLib.Need(a, how >= 2 ? 3 : 2, 3);
            var sortents = a[0] as VlaObject;
            // The first argument must be a VlaObject of Kind "SORTENTS" whose Tag is a
            // BlockRecord; that block is the owner passed to the draw-order operations.
            BlockRecord owner = sortents != null ? sortents.Tag as BlockRecord : null;
            if (sortents == null || sortents.Kind != "SORTENTS" || owner is null)
            {
                throw new LispError("bad argument type: SortentsTable");
            }
            var es = Ents(a[1]);
            Entity refE = how >= 2 ? EntOf(a[2]) : null;
            Host.Ui(() =>
            {
                CadEditor ed = Host.Ctx.Ed;
                if (how < 2)
                {
                    DrawOrderOps.Move(ed, es, how == 0, owner);
                }
                else
                {
                    DrawOrderOps.MoveRelative(ed, es, refE, how == 2, owner);
                }
                return null;
            });
        }

        /// <summary>
        /// Passes code 0 to order and always returns nil; the three handlers below differ only in
        /// the code they pass.
        /// </summary>
        internal object BringToFront(LispVm v, System.Collections.Generic.List<object> a)
        {
            order(a, 0);
            return null;
        }

        internal object SendToBack(LispVm v, System.Collections.Generic.List<object> a)
        {
            order(a, 1);
            return null;
        }

        internal object MoveAboveEntity(LispVm v, System.Collections.Generic.List<object> a)
        {
            order(a, 2);
            return null;
        }

        internal object MoveBelowEntity(LispVm v, System.Collections.Generic.List<object> a)
        {
            order(a, 3);
            return null;
        }

        /// <summary>
        /// Needs exactly four arguments. The whole argument list is stored in the call state, so
        /// CollectXData can reach the output arguments when Host.Ui runs it.
        /// </summary>
        internal object ExecuteAppCall(LispVm v, System.Collections.Generic.List<object> a)
        {
            var state = new VlaCallState();
            state.Results = a;
            LispLib.Need(state.Results, 4, 4);
            state.Target = ObjOf(state.Results[0]);
            state.app = LispLib.S(Unwrap(state.Results[1]));
            Host.Ui(new Func<object>(state.CollectXData));
            return null;
        }

        /// <summary>
        /// Builds XData from parallel arrays of type codes and values. Each 1001 code starts a new
        /// application group, and every later code adds a record to the most recent group.
        /// </summary>
        internal object SetXData(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            CadObject o = ObjOf(a[0]);
            var ty = Items(a[1]).Select(x => LispLib.I(Unwrap(x))).ToList();
            var va = Items(a[2]).Select<object, object>(Unwrap).ToList();
            Host.Ui(() =>
            {
                ScriptCtx ctx = Host.Ctx;
                var groups = new System.Collections.Generic.List<Tuple<string, System.Collections.Generic.List<ExtendedDataRecord>>>();
                // As with XRecords, only pairs up to the shorter array length are read.
                for (int k = 0; k < ty.Count && k < va.Count; k++)
                {
                    if (ty[k] == 1001)
                    {
                        groups.Add(Tuple.Create(LispLib.S(va[k]), new System.Collections.Generic.List<ExtendedDataRecord>()));
                    }
                    else
                    {
                        // A non-1001 code that arrives before any 1001 code has no group to join,
                        // so the whole call fails.
                        if (groups.Count == 0)
                        {
                            throw new LispError("Automation Error. XDATA phải bắt đầu bằng mã 1001 (tên ứng dụng)");
                        }
                        var records = groups[groups.Count - 1].Item2;
                        // For code 1005, a string value is passed on as it is, as a handle; every
                        // other value is passed unchanged to LispDxf.XRecord along with the
                        // document.
                        object value = ty[k] == 1005 && va[k] is string handle ? handle : va[k];
                        records.Add(LispDxf.XRecord(ty[k], value, ctx.Doc));
                    }
                }
                // Each application name that is not yet in the document's AppIds table is
                // registered before any data is attached to the object.
                foreach (var g in groups)
                {
                    if (!ctx.Doc.AppIds.TryGetValue(g.Item1, out AppId _))
                    {
                        ctx.Doc.AppIds.Add(new AppId(g.Item1));
                    }
                }
                Action<CadObject> set = x =>
                {
                    foreach (var group in groups)
                    {
                        Kx.Remove(x, group.Item1);
                        // A group with a name but no records is still passed to Kx.Remove, but no
                        // ExtendedData is added for it.
                        if (group.Item2.Count > 0)
                        {
                            x.ExtendedData.Add(group.Item1, new ExtendedData(group.Item2.ToList()));
                        }
                    }
                };
                // Entities that belong to the active document are edited through EditProps under
                // the label "vla-SetXData". Any other object, including entities from another
                // document, gets the change applied directly.
                if (o is Entity ent && ent.Document == ctx.Doc)
                {
                    ctx.Ed.EditProps(new Entity[] { ent }, x => set(x), "vla-SetXData");
                }
                else
                {
                    set(o);
                }
                return null;
            });
            return null;
        }

        /// <summary>
        /// Returns the bulge of vertex i for LwPolyline and Polyline2D; any other entity type
        /// raises an error.
        /// </summary>
        internal object GetVertexBulge(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 2, 2);
            Entity e = EntOf(a[0]);
            int i = LispLib.I(a[1]);
            return Host.Ui(() =>
            {
                if (e is LwPolyline lw)
                {
                    if (i < 0 || i >= lw.Vertices.Count)
                    {
                        throw new LispError("Automation Error. Invalid index");
                    }
                    return (object)lw.Vertices[i].Bulge;
                }
                if (e is Polyline2D pl2)
                {
                    // The Polyline2D vertices are copied into a list so they can be indexed and
                    // counted.
                    var verts = pl2.Vertices.Cast<Vertex>().ToList();
                    if (i < 0 || i >= verts.Count)
                    {
                        throw new LispError("Automation Error. Invalid index");
                    }
                    return (object)verts[i].Bulge;
                }
                throw new LispError("vla-GetBulge: không phải đa tuyến");
            });
        }

        /// <summary>
        /// Unlike the getter, this neither validates the type nor the index: an out-of-range i or a
        /// non-polyline entity makes the EditProps callback do nothing, and no error is raised.
        /// </summary>
        internal object SetVertexBulge(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            Entity e = EntOf(a[0]);
            int i = LispLib.I(a[1]);
            double bulge = LispLib.D(a[2]);
            Host.Ui(() =>
            {
                Host.Ctx.Ed.EditProps(new Entity[] { e }, x =>
                {
                    if (x is LwPolyline lw && i >= 0 && i < lw.Vertices.Count)
                    {
                        lw.Vertices[i].Bulge = bulge;
                        return;
                    }
                    if (x is Polyline2D pl2)
                    {
                        var verts = pl2.Vertices.Cast<Vertex>().ToList();
                        if (i >= 0 && i < verts.Count)
                        {
                            verts[i].Bulge = bulge;
                        }
                    }
                }, "vla-SetBulge");
                return null;
            });
            return null;
        }

        /// <summary>
        /// Needs the polyline, the index and two output variables; the start width and end width of
        /// vertex i are written to the outputs.
        /// </summary>
        internal object GetVertexWidths(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 4, 4);
            LwPolyline pl = EntOf(a[0]) as LwPolyline ?? throw new LispError("vla-GetWidth: không phải LWPOLYLINE");
            int i = LispLib.I(a[1]);
            Host.Ui(() =>
            {
                if (i < 0 || i >= pl.Vertices.Count)
                {
                    throw new LispError("Automation Error. Invalid index");
                }
                SetOut(a[2], pl.Vertices[i].StartWidth);
                SetOut(a[3], pl.Vertices[i].EndWidth);
                return null;
            });
            return null;
        }

        /// <summary>
        /// Only the LwPolyline type is checked up front; an out-of-range index leaves the widths
        /// unchanged without raising an error.
        /// </summary>
        internal object SetVertexWidths(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 4, 4);
            LwPolyline pl = EntOf(a[0]) as LwPolyline ?? throw new LispError("vla-SetWidth: không phải LWPOLYLINE");
            int i = LispLib.I(a[1]);
            double w0 = LispLib.D(a[2]);
            double w1 = LispLib.D(a[3]);
            Host.Ui(() =>
            {
                Host.Ctx.Ed.EditProps(new Entity[] { pl }, x =>
                {
                    var lw = (LwPolyline)x;
                    if (i >= 0 && i < lw.Vertices.Count)
                    {
                        lw.Vertices[i].StartWidth = w0;
                        lw.Vertices[i].EndWidth = w1;
                    }
                }, "vla-SetWidth");
                return null;
            });
            return null;
        }

        /// <summary>
        /// Inserts a new vertex built from the first two numbers of the point array; any further
        /// coordinates are ignored.
        /// </summary>
        internal object AddPolylineVertex(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            LwPolyline pl = EntOf(a[0]) as LwPolyline ?? throw new LispError("vla-AddVertex: không phải LWPOLYLINE");
            int i = LispLib.I(a[1]);
            var xs = Items(a[2]).Select(x => LispLib.D(Unwrap(x))).ToList();
            if (xs.Count < 2)
            {
                throw new LispError("Automation Error. Invalid input");
            }
            Host.Ui(() =>
            {
                Host.Ctx.Ed.EditProps(new Entity[] { pl }, x =>
                {
                    var lw = (LwPolyline)x;
                    // The index is clamped to the range 0 through Count. With three vertices, i =
                    // 10 appends at position 3 and i = -2 inserts at position 0.
                    lw.Vertices.Insert(Math.Max(0, Math.Min(lw.Vertices.Count, i)), new LwPolyline.Vertex(new XY(xs[0], xs[1])));
                }, "vla-AddVertex");
                return null;
            });
            return null;
        }

        /// <summary>
        /// Reads only the 2D part of a 4 × 4 matrix, namely columns 0, 1 and 3 of rows 0 and 1, and
        /// applies it as either a rotation with uniform scale and move, or a mirror with scale and
        /// move.
        /// </summary>
        internal object TransformEntity(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 2, 2);
            Entity e = EntOf(a[0]);
            var rows = Items(a[1]).Select(r => Items(r).Select(x => LispLib.D(Unwrap(x))).ToList()).ToList();
            if (rows.Count < 2 || rows[0].Count < 4 || rows[1].Count < 4)
            {
                throw new LispError("Automation Error. Ma trận 4 × 4 không hợp lệ");
            }
            double m00 = rows[0][0];
            double m01 = rows[0][1];
            double tx = rows[0][3];
            double m10 = rows[1][0];
            double m11 = rows[1][1];
            double ty = rows[1][3];
            // The sign of the determinant picks the case. A similarity matrix [[k·cos, −k·sin],
            // [k·sin, k·cos]] has det = k², while a reflection has det = −k².
            double det = m00 * m11 - m01 * m10;
            Host.Ui(() =>
            {
                ScriptCtx ctx = Host.Ctx;
                if (det > 1e-12)
                {
                    double scale = Math.Sqrt(det);
                    // A rotation needs m00 = m11 and m01 = −m10, within a tolerance of 1e-9 scaled
                    // by max(1, scale). A 90° turn with scale 2 gives m00 = 0, m01 = −2, m10 = 2
                    // and m11 = 0, so det = 4, scale = 2 and ang = π/2.
                    if (Math.Abs(m00 - m11) > 1e-09 * Math.Max(1d, scale) || Math.Abs(m01 + m10) > 1e-09 * Math.Max(1d, scale))
                    {
                        throw new LispError("vla-TransformBy: chỉ hỗ trợ phép đồng dạng (xoay + tỉ lệ đều + dời) / gương");
                    }
                    double ang = Math.Atan2(m10, m00);
                    ctx.Xform(new System.Collections.Generic.List<Entity> { e }, new Xf2 { Cos = Math.Cos(ang), Sin = Math.Sin(ang), Ang = ang, K = scale, Dx = tx, Dy = ty }, "vla-TransformBy");
                }
                else if (det < -1e-12)
                {
                    // A reflection matrix [[k·cos2θ, k·sin2θ], [k·sin2θ, −k·cos2θ]] must satisfy
                    // m00 = −m11 and m01 = m10.
                    double scale = Math.Sqrt(-det);
                    if (Math.Abs(m00 + m11) > 1e-09 * Math.Max(1d, scale) || Math.Abs(m01 - m10) > 1e-09 * Math.Max(1d, scale))
                    {
                        throw new LispError("vla-TransformBy: chỉ hỗ trợ phép đồng dạng / gương");
                    }
                    // half is θ, the direction of the mirror axis. The translation is split into
                    // offN, the part normal to the axis, and offD, the part along it.
                    double half = Math.Atan2(m10, m00) / 2d;
                    double dirX = Math.Cos(half);
                    double dirY = Math.Sin(half);
                    double normX = -dirY;
                    double normY = dirX;
                    double offN = tx * normX + ty * normY;
                    double offD = tx * dirX + ty * dirY;
                    // Scaling happens first, about the origin, so the translation that follows is
                    // not scaled; the combined result is k·R·p + t.
                    if (Math.Abs(scale - 1d) > 1e-12)
                    {
                        ctx.Xform(new System.Collections.Generic.List<Entity> { e }, Xf2.Scale(0d, 0d, scale), "vla-TransformBy");
                    }
                    // Mirroring across a line offset by offN/2 along the normal shifts points by
                    // offN in that direction. For example, a flip about the x-axis with ty = 4
                    // mirrors across y = 2, mapping y to 4 − y.
                    double px = normX * offN / 2d;
                    double py = normY * offN / 2d;
                    DraftOps.Mirror(ctx.Ed, new System.Collections.Generic.List<Entity> { e }, px, py, px + dirX, py + dirY, true);
                    // Any remaining translation along the axis is applied as a final move.
                    if (Math.Abs(offD) > 1e-12)
                    {
                        ctx.Xform(new System.Collections.Generic.List<Entity> { e }, Xf2.Move(offD * dirX, offD * dirY), "vla-TransformBy");
                    }
                }
                else
                {
                    // A determinant within 1e-12 of zero has no scale or angle that can be
                    // recovered, so it is rejected.
                    throw new LispError("vla-TransformBy: ma trận suy biến");
                }
                return null;
            });
            return null;
        }

        /// <summary>
        /// Copies entities into the active document and returns them through V2sObj. The optional
        /// third argument chooses a target block, and it must belong to the active document.
        /// </summary>
        internal object CopyEntities(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 2, 4);
            var src = Ents(a[1]);
            BlockRecord ownerArg = a.Count > 2 ? ObjOfOrNull(a[2]) as BlockRecord : null;
            return Host.Ui(() =>
            {
                ScriptCtx ctx = Host.Ctx;
                // An empty source returns an empty result before the source document is read from
                // src[0].
                if (src.Count == 0)
                {
                    return V2sObj(new System.Collections.Generic.List<Entity>());
                }
                CadDocument srcDoc = src[0].Document;
                if (ownerArg != null && ownerArg.Document != ctx.Doc)
                {
                    throw new LispError("vla-CopyObjects: Lorlefen chỉ chép vào bản vẽ đang mở");
                }
                // The document of the first entity decides whether the copy stays within the same
                // document. Same-document copies are cloned and added to the current space, or to
                // the chosen block.
                if (srcDoc == ctx.Doc)
                {
                    BlockRecord owner = ownerArg ?? ctx.Ed.Space;
                    var clones = src.Select(e => ctx.Ed.CloneEntity(e)).ToList();
                    if (owner == ctx.Ed.Space)
                    {
                        ctx.Ed.AddEntities(clones, "vla-CopyObjects");
                    }
                    else
                    {
                        ctx.Ed.AddTo(owner, clones, "vla-CopyObjects");
                    }
                    return V2sObj(clones);
                }
                // Cross-document copies go through ScriptCmds.CopyAcross. If a block other than
                // the current space was chosen, those copies are cloned into that block, and the
                // first copies are deleted.
                var copies = ScriptCmds.CopyAcross(ctx, srcDoc, src);
                if (ownerArg != null && ownerArg != ctx.Ed.Space && copies.Count > 0)
                {
                    var moved = copies.Select(e => ctx.Ed.CloneEntity(e)).ToList();
                    ctx.Ed.Delete(copies);
                    ctx.Ed.AddTo(ownerArg, moved, "vla-CopyObjects");
                    copies = moved;
                }
                return V2sObj(copies);
            });
        }

        /// <summary>
        /// Only the X and Y of the two corner points are used; the first argument is not read.
        /// </summary>
        internal object ZoomToWindow(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            XYZ p = ToXYZ(a[1]);
            XYZ q = ToXYZ(a[2]);
            Host.Ui(() =>
            {
                Host.Ctx.ZoomWindow(p.X, p.Y, q.X, q.Y);
                return null;
            });
            return null;
        }

        internal object ZoomPreviousView(LispVm v, System.Collections.Generic.List<object> a)
        {
            // The delegate is created once and kept in the DefaultValueGetter field, so later
            // calls reuse it.
            Host.Ui(DefaultValueGetter ?? (DefaultValueGetter = new Func<object>(InvokeZoomPrevious)));
            return null;
        }

        internal object InvokeZoomPrevious()
        {
            Host.Ctx.ZoomPrevious();
            return null;
        }

        /// <summary>
        /// m is the full side length of a square window centred on p. Centre (10, 5) with m = 4
        /// gives (8, 3) to (12, 7); an m of zero or less falls back to a 2 × 2 window.
        /// </summary>
        internal object ZoomToPointRadius(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            XYZ p = ToXYZ(a[1]);
            double m = LispLib.D(a[2]);
            Host.Ui(() =>
            {
                double half = m > 0d ? m / 2d : 1d;
                Host.Ctx.ZoomWindow(p.X - half, p.Y - half, p.X + half, p.Y + half);
                return null;
            });
            return null;
        }

        internal object ZoomByScale(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            double k = LispLib.D(a[1]);
            Host.Ui(() =>
            {
                Host.Ctx.ZoomScale(k);
                return null;
            });
            return null;
        }

        /// <summary>
        /// The string is split into tokens before Host.Ui, and the tokens are then appended to the
        /// shared postQueue.
        /// </summary>
        internal object QueuePostTokens(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 2, 2);
            var toks = PostTokens(LispLib.S(a[1]));
            Host.Ui(() =>
            {
                postQueue.AddRange(toks);
                return null;
            });
            return null;
        }

        /// <summary>
        /// Shared by the dimension handlers: mk builds the dimension inside Host.Ui, then the style
        /// is set, the dimension is prepared and added to a[0] or to the current space.
        /// </summary>
        internal object AddDimensionEntity(System.Collections.Generic.List<object> a, Func<Dimension> mk)
        {
            return Host.Ui(() =>
            {
                ScriptCtx ctx = Host.Ctx;
                CadDocument doc = ctx.Doc;
                Dimension dim = mk();
                if (dim is null)
                {
                    throw new LispError("Automation Error. Invalid input");
                }
                // The style lookup tries, in order, the header's current style name, then
                // "Standard", then KtDims.Current. Any exception from the first lookup is
                // swallowed, so the chain moves on to the next choice.
                DimensionStyle style = null;
                try
                {
                    string current = doc.Header.CurrentDimensionStyleName;
                    if (!string.IsNullOrEmpty(current))
                    {
                        doc.DimensionStyles.TryGetValue(current, out style);
                    }
                }
                catch
                {
                }
                if (style is null)
                {
                    doc.DimensionStyles.TryGetValue("Standard", out style);
                }
                if (style is null)
                {
                    style = KtDims.Current(doc);
                }
                dim.Style = style;
                // ApplyCurrent runs before the text settings are fixed, so the attachment point
                // and line spacing set below take precedence over whatever it applies.
                ctx.Ed.ApplyCurrent(dim);
                dim.AttachmentPoint = AttachmentPointType.MiddleCenter;
                dim.LineSpacingFactor = 1d;
                dim.LineSpacingStyle = LineSpacingStyleType.AtLeast;
                // A non-null string from DimGen.Prepare is an error message; it is raised before
                // the dimension is added to any block.
                string err = DimGen.Prepare(dim, doc);
                if (err != null)
                {
                    throw new LispError("Automation Error. " + err);
                }
                var owner = ObjOfOrNull(a[0]) as BlockRecord;
                if (owner != null && owner != ctx.Ed.Space)
                {
                    ctx.Ed.AddTo(owner, new System.Collections.Generic.List<Entity> { dim }, "vla-AddDim");
                }
                else
                {
                    ctx.Ed.AddEntities(new System.Collections.Generic.List<Entity> { dim }, "vla-AddDim");
                }
                return new VlaObject(dim, null, null);
            });
        }

        /// <summary>
        /// Needs five arguments. Only X and Y of the dimension-line location are passed, along with
        /// the rotation, to KtDims.Linear.
        /// </summary>
        internal object AddLinearDimension(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 5, 5);
            XYZ p1 = ToXYZ(a[1]);
            XYZ p2 = ToXYZ(a[2]);
            XYZ loc = ToXYZ(a[3]);
            double rot = LispLib.D(a[4]);
            return addDim(a, () => KtDims.Linear(p1, p2, loc.X, loc.Y, rot));
        }

        /// <summary>
        /// Like the linear form, but with no rotation argument.
        /// </summary>
        internal object AddAlignedDimension(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 4, 4);
            XYZ p1 = ToXYZ(a[1]);
            XYZ p2 = ToXYZ(a[2]);
            XYZ loc = ToXYZ(a[3]);
            return addDim(a, () => KtDims.Aligned(p1, p2, loc.X, loc.Y));
        }

        /// <summary>
        /// The attribute definition is built before Host.Ui. The insertion point is also used as
        /// the alignment point, and only the low four bits of mode become flags, so a mode of 18
        /// gives 2.
        /// </summary>
        internal object AddAttributeDefinition(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 7, 7);
            double height = LispLib.D(a[1]);
            int mode = LispLib.I(a[2]);
            string prompt = LispLib.S(a[3]);
            XYZ insertion = ToXYZ(a[4]);
            string tag = LispLib.S(a[5]);
            string value = LispLib.S(a[6]);
            var ad = new AttributeDefinition
            {
                Height = height,
                Flags = (AttributeFlags)(mode & 15),
                Prompt = prompt,
                InsertPoint = insertion,
                AlignmentPoint = insertion,
                Tag = tag,
                Value = value,
            };
            // The text style is replaced only when NewTextStyle returns one; otherwise the
            // definition keeps its default style.
            Host.Ui(() =>
            {
                TextStyle style = Host.Ctx.Ed.NewTextStyle();
                if (style != null)
                {
                    ad.Style = style;
                }
                return null;
            });
            return NewEntity(Host, a[0], ad);
        }

        internal object GetPaperSize(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            Layout l = ObjOf(a[0]) as Layout ?? throw new LispError("bad argument type: Layout");
            Host.Ui(() =>
            {
                // When PaperUnits is Inches, the stored size is multiplied by 1/25.4, so a width
                // of 210 is reported as about 8.27; for other units the value is returned
                // unchanged.
                double factor = l.PaperUnits == PlotPaperUnits.Inches ? 0.03937007874015748 : 1d;
                SetOut(a[1], l.PaperWidth * factor);
                SetOut(a[2], l.PaperHeight * factor);
                return null;
            });
            return null;
        }

        /// <summary>
        /// The numerator and the denominator are written to two output variables rather than being
        /// combined into a single ratio.
        /// </summary>
        internal object GetPlotScale(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            Layout l = ObjOf(a[0]) as Layout ?? throw new LispError("bad argument type: Layout");
            Host.Ui(() =>
            {
                SetOut(a[1], l.NumeratorScale);
                SetOut(a[2], l.DenominatorScale);
                return null;
            });
            return null;
        }

        internal object SetPlotCustomScale(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 3, 3);
            Layout l = ObjOf(a[0]) as Layout ?? throw new LispError("bad argument type: Layout");
            double n = LispLib.D(a[1]);
            double d = LispLib.D(a[2]);
            // The negated comparisons also reject NaN, because NaN > 0 is false.
            if (!(n > 0d) || !(d > 0d))
            {
                throw new LispError("Automation Error. Invalid input");
            }
            Host.Ui(() =>
            {
                LayoutSet(Host.Ctx.Ed, l, x =>
                {
                    x.NumeratorScale = n;
                    x.DenominatorScale = d;
                }, "vla-SetCustomScale");
                return null;
            });
            return null;
        }

        /// <summary>
        /// Copies the settings from the second layout into the first, through LayoutSet under the
        /// label "vla-CopyFrom".
        /// </summary>
        internal object CopyPlotSettings(LispVm v, System.Collections.Generic.List<object> a)
        {
            LispLib.Need(a, 2, 2);
            Layout l = ObjOf(a[0]) as Layout ?? throw new LispError("bad argument type: Layout");
            Layout src = ObjOf(a[1]) as Layout ?? throw new LispError("bad argument type: Layout");
            Host.Ui(() =>
            {
                LayoutSet(Host.Ctx.Ed, l, x =>
                {
                    LayoutWriter.CopySettings(src, x);
                }, "vla-CopyFrom");
                return null;
            });
            return null;
        }
    }
}
