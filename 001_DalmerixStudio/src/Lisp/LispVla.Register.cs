/*
 * Registers the Visual LISP style VLAX-, VLR- and VLA- built-ins on a LispVm and connects them to
 * an ILispHost drawing host. Each lambda first checks its argument count with LispLib.Need. Work
 * that reads or changes the drawing runs inside h.Ui(...). Property access goes through the shared
 * GetProp/PutProp helpers. A vm.FallbackFunction turns any VLA-GET-xxx or VLA-PUT-xxx name into
 * such an accessor. Reactor, undo and COM-creation functions are stubs that return nil, T or their
 * first argument. Registration ends by calling Register2, so its definitions are added after the
 * ones here.
 */
namespace Dalmerix.Studio.Lisp;

public static partial class LispVla
{
    /// <summary>
    /// Binds every name with vm.Def (or vm.DefSpecial for VLAX-FOR), capturing the host h in the
    /// closures so later calls reach the same drawing context.
    /// </summary>
    public static void Register(LispVm vm, ILispHost h)
    {
        vm.Def("VLAX-GET-ACAD-OBJECT", (v, a) => (object)new VlaObject(null, "ACAD"));
        // Wraps the entity held by an Ename in a VlaObject. Any other argument type raises a
        // LispError that includes the printed argument.
        vm.Def("VLAX-ENAME->VLA-OBJECT", (v, a) => { LispLib.Need(a, 1, 1); return a[0] is Ename en ? new VlaObject(en.Obj) : throw new LispError("bad argument type: lentityp " + LispLib.P(a[0])); });
        vm.Def("VLAX-VLA-OBJECT->ENAME", (v, a) => { LispLib.Need(a, 1, 1); return new Ename(ObjOf(a[0])); });
        // Reads the name of the property from the second argument. The result goes through VBool
        // here but through Unwrap in VLAX-GET below, so the two functions can return different
        // forms of the same value.
        vm.Def("VLAX-GET-PROPERTY", (v, a) => { LispLib.Need(a, 2); return VBool(v, GetProp(h, a[0], Prop(v, a[1]).Name)); });
        vm.Def("VLAX-GET", (v, a) => { LispLib.Need(a, 2); return Unwrap(GetProp(h, a[0], Prop(v, a[1]).Name)); });
        vm.Def("VLAX-PUT-PROPERTY", (v, a) => { LispLib.Need(a, 3, 3); PutProp(h, a[0], Prop(v, a[1]).Name, a[2]); return null; });
        vm.Def("VLAX-PUT", (v, a) => { LispLib.Need(a, 3, 3); PutProp(h, a[0], Prop(v, a[1]).Name, a[2]); return null; });
        // Tests availability by actually reading the property: any LispError gives nil. An
        // optional third argument is accepted but not used.
        vm.Def("VLAX-PROPERTY-AVAILABLE-P", (v, a) => { LispLib.Need(a, 2, 3); try { GetProp(h, a[0], Prop(v, a[1]).Name); return v.T; } catch (LispError) { return null; } });
        vm.Def("VLAX-METHOD-APPLICABLE-P", (v, a) => v.T);
        vm.Def("VLAX-TYPEINFO-AVAILABLE-P", (v, a) => v.T);
        vm.Def("VLAX-OBJECT-RELEASED-P", (v, a) => (object?)null);
        vm.Def("VLAX-RELEASE-OBJECT", (v, a) => (object?)null);
        // Treats an entity whose Document is null as erased. Objects that are not entities always
        // give nil.
        vm.Def("VLAX-ERASED-P", (v, a) => { LispLib.Need(a, 1, 1); var o = ObjOf(a[0]); return h.Ui(() => LispLib.Bool(v, o is ACadSharp.Entities.Entity e && e.Document == null)); });
        vm.Def("VLAX-READ-ENABLED-P", (v, a) => v.T);
        vm.Def("VLAX-WRITE-ENABLED-P", (v, a) => v.T);
        vm.Def("VLAX-GET-OR-CREATE-OBJECT", (v, a) => (object?)null);
        vm.Def("VLAX-CREATE-OBJECT", (v, a) => (object?)null);
        vm.Def("VLAX-GET-OBJECT", (v, a) => (object?)null);
        // Tries ten fixed property names in turn, printing each readable one as ";   Name =
        // value". Names whose read throws a LispError are skipped silently, and the result is
        // always T.
        vm.Def("VLAX-DUMP-OBJECT", (v, a) => { LispLib.Need(a, 1, 2); foreach (var k in new[] { "ObjectName", "Handle", "Layer", "Color", "Linetype", "Length", "Area", "TextString", "InsertionPoint", "Name" }) try { var val = GetProp(h, a[0], k); v.Out(";   " + k + " = " + LispFmt.Str(Unwrap(val), true) + "\n"); } catch (LispError) { } return v.T; });

        // phản ứng
        foreach (var r in new[] { "VLR-COMMAND-REACTOR", "VLR-OBJECT-REACTOR", "VLR-EDITOR-REACTOR", "VLR-DWG-REACTOR", "VLR-DOCMANAGER-REACTOR", "VLR-LISP-REACTOR", "VLR-MOUSE-REACTOR", "VLR-SYSVAR-REACTOR", "VLR-ACDB-REACTOR", "VLR-MISCELLANEOUS-REACTOR", "VLR-TOOLBAR-REACTOR", "VLR-UNDO-REACTOR", "VLR-WBLOCK-REACTOR", "VLR-INSERT-REACTOR", "VLR-LINKER-REACTOR", "VLR-DEEPCLONE-REACTOR", "VLR-XREF-REACTOR", "VLR-WINDOW-REACTOR" })
            vm.Def(r, (v, a) => new VlaObject(null, "REACTOR"));
        // These reactor management calls do nothing and hand back their first argument, or nil
        // when called with none.
        foreach (var rm in new[] { "VLR-REMOVE", "VLR-ADD", "VLR-OWNER-ADD", "VLR-OWNER-REMOVE", "VLR-DATA-SET", "VLR-PERS", "VLR-PERS-RELEASE", "VLR-REMOVE-ALL", "VLR-TRACE-REACTION", "VLR-BEEP-REACTION", "VLR-SET-NOTIFICATION" })
            vm.Def(rm, (v, a) => a.Count > 0 ? a[0] : null);
        vm.Def("VLR-REACTORS", (v, a) => (object?)null);
        vm.Def("VLR-PERS-LIST", (v, a) => (object?)null);
        vm.Def("VLR-ADDED-P", (v, a) => (object?)null);
        vm.Def("VLR-OWNERS", (v, a) => (object?)null);
        vm.Def("VLR-DATA", (v, a) => (object?)null);
        vm.Def("VLR-TYPE", (v, a) => (object?)null);
        vm.Def("VLR-REACTIONS", (v, a) => (object?)null);
        vm.Def("VLR-TYPES", (v, a) => (object?)null);
        vm.Def("VLR-PERS-P", (v, a) => (object?)null);
        // Always answers with the same keyword symbol, whatever the arguments.
        vm.Def("VLR-NOTIFICATION", (v, a) => v.Intern(":VLR-ACTIVE-DOCUMENT-ONLY"));

        // safearray / variant
        vm.Def("VLAX-MAKE-SAFEARRAY", (v, a) =>
        {
            // The first argument is the element type code; the second is a bounds pair (lo . hi),
            // and an optional third gives a second dimension.
            LispLib.Need(a, 2);
            var s = new SafeArray { Type = LispLib.I(a[0]) };
            // Default element by type code: 5 (the code VLAX-VARIANT-TYPE reports for doubles)
            // gives 0.0, 8 (strings) gives "", 9 or 12 give nil, and any other code gives integer
            // 0.
            object d = s.Type == 5 ? 0.0 : s.Type == 8 ? "" : (s.Type == 12 || s.Type == 9) ? (object?)null : 0;
            if (a[1] is Cons c1)
            {
                // n is clamped at 0, so (0 . 3) makes 4 slots and (3 . 1) makes none. If the
                // bounds argument is not a cons, the array stays empty.
                int lo = LispLib.I(c1.Car), hi = LispLib.I(c1.Cdr), n = Math.Max(0, hi - lo + 1), n2 = 1;
                s.Lo = lo;
                if (a.Count > 2 && a[2] is Cons c2)
                {
                    int lo2 = LispLib.I(c2.Car), hi2 = LispLib.I(c2.Cdr);
                    // A second dimension has at least one slot. For example, bounds (0 . 2) and (1
                    // . 3) give n = 3 and N2 = 3.
                    s.Lo2 = lo2; s.N2 = n2 = Math.Max(1, hi2 - lo2 + 1);
                }
                // Elements are kept in one flat list of n × n2 entries, so the example above holds
                // 9 items.
                for (int i = 0; i < n * n2; i++) s.Items.Add(d);
            }
            return s;
        });
        vm.Def("VLAX-SAFEARRAY-FILL", (v, a) =>
        {
            LispLib.Need(a, 2, 2);
            var s = a[0] as SafeArray ?? throw new LispError("bad argument type: safearray");
            var data = LispLib.ToList(a[1]);
            // For two-dimensional arrays, nested rows are flattened one level, so ((1 2) (3 4))
            // fills as 1 2 3 4.
            if (s.N2 > 0) data = data.SelectMany(x => x is Cons ? LispLib.ToList(x) : new List<object?> { x }).ToList();
            // Extra data is ignored. Shorter data leaves the remaining slots at their defaults.
            for (int i = 0; i < data.Count && i < s.Items.Count; i++) s.Items[i] = data[i];
            return s;
        });
        vm.Def("VLAX-SAFEARRAY->LIST", (v, a) => { LispLib.Need(a, 1, 1); return Unwrap(a[0]); });
        vm.Def("VLAX-SAFEARRAY-GET-ELEMENT", (v, a) => { LispLib.Need(a, 2); var s = a[0] as SafeArray ?? throw new LispError("bad argument type: safearray"); return s.Items[s.Index(a, 1)]; });
        // The new value is always the last argument; the arguments between the array and it are
        // the indices resolved by s.Index.
        vm.Def("VLAX-SAFEARRAY-PUT-ELEMENT", (v, a) => { LispLib.Need(a, 3); var s = a[0] as SafeArray ?? throw new LispError("bad argument type: safearray"); s.Items[s.Index(a, 1)] = a[a.Count - 1]; return a[a.Count - 1]; });
        // Anything that does not unwrap to a SafeArray reports one dimension.
        vm.Def("VLAX-SAFEARRAY-GET-DIM", (v, a) => { LispLib.Need(a, 1, 1); return (Unwrap1(a[0]) as SafeArray)?.Dims ?? 1; });
        vm.Def("VLAX-SAFEARRAY-GET-L-BOUND", (v, a) => { LispLib.Need(a, 2, 2); var s = Unwrap1(a[0]) as SafeArray; return s == null ? (object)0 : LispLib.I(a[1]) == 2 ? s.Lo2 : s.Lo; });
        // For two dimensions, dimension 2 gives Lo2 + N2 − 1, and any other dimension gives Lo +
        // Count/N2 − 1. With Lo = 0, Lo2 = 1, N2 = 3 and 9 items, that is 2 and 3. A
        // one-dimensional array gives Lo + Count − 1.
        vm.Def("VLAX-SAFEARRAY-GET-U-BOUND", (v, a) => { LispLib.Need(a, 2, 2); var s = Unwrap1(a[0]) as SafeArray; if (s == null) return (object)0; return s.N2 > 0 ? (LispLib.I(a[1]) == 2 ? s.Lo2 + s.N2 - 1 : s.Lo + s.Items.Count / s.N2 - 1) : s.Lo + s.Items.Count - 1; });
        vm.Def("VLAX-SAFEARRAY-TYPE", (v, a) => { LispLib.Need(a, 1, 1); return (object)(a[0] as SafeArray)?.Type ?? 0; });
        vm.Def("VLAX-MAKE-VARIANT", (v, a) => { LispLib.Need(a, 0, 2); return new Variant(a.Count > 0 ? a[0] : null, a.Count > 1 ? LispLib.I(a[1]) : 0); });
        vm.Def("VLAX-VARIANT-VALUE", (v, a) => { LispLib.Need(a, 1, 1); return a[0] is Variant val ? val.Value : a[0]; });
        // Values that are not Variants get an inferred type: double 5, int 3, string 8, and 0 for
        // anything else.
        vm.Def("VLAX-VARIANT-TYPE", (v, a) => { LispLib.Need(a, 1, 1); return (object)(a[0] is Variant val ? val.Type : a[0] is double ? 5 : a[0] is int ? 3 : a[0] is string ? 8 : 0); });
        // The requested type is ignored and the value is returned unchanged.
        vm.Def("VLAX-VARIANT-CHANGE-TYPE", (v, a) => { LispLib.Need(a, 2, 2); return a[0]; });
        // Takes either one point argument or two or three numbers; a missing z defaults to 0.
        vm.Def("VLAX-3D-POINT", (v, a) => { LispLib.Need(a, 1, 3); return PointToVariant(a.Count == 1 ? ToXYZ(a[0]) : new CSMath.XYZ(LispLib.D(a[0]), LispLib.D(a[1]), a.Count > 2 ? LispLib.D(a[2]) : 0)); });
        vm.Def("VLAX-TMATRIX", (v, a) => a.Count > 0 ? a[0] : null);
        // ldata riêng phiên — key là chuỗi thường; bảo toàn giá trị gồm nil
        vm.Def("VLAX-LDATA-GET", (v, a) => { LispLib.Need(a, 2, 3); return ldata.TryGetValue(LispFmt.Str(a[0], true) + "|" + LispFmt.Str(a[1], false), out var x) ? x : (a.Count > 2 ? a[2] : null); });
        vm.Def("VLAX-LDATA-PUT", (v, a) => { LispLib.Need(a, 3, 4); ldata[LispFmt.Str(a[0], true) + "|" + LispFmt.Str(a[1], false)] = a[2]; return a[2]; });
        // Returns T only when an entry with that key was actually removed.
        vm.Def("VLAX-LDATA-DELETE", (v, a) => { LispLib.Need(a, 2, 3); return LispLib.Bool(v, ldata.Remove(LispFmt.Str(a[0], true) + "|" + LispFmt.Str(a[1], false))); });
        // Special form (vlax-for sym collection body...): the arguments arrive unevaluated, so the
        // collection is evaluated here exactly once.
        vm.DefSpecial("VLAX-FOR", f =>
        {
            // Requires a symbol followed by at least the collection expression; the body may be
            // empty.
            if (!(f.Cdr is Cons c1 && c1.Car is Sym v0 && c1.Cdr is Cons body)) throw new LispError("too few arguments");
            // COM objects are enumerated through LispCom.Items, VlaObject collections through Coll
            // on the Ui path, and anything else is unwrapped to a plain list.
            var items = vm.Eval(body.Car) switch { ComObj co => LispCom.Items(vm, co), VlaObject o => (List<object?>)h.Ui(() => Coll(h, o)), var oth => LispLib.ToList(Unwrap(oth)) };
            var save = v0.Value; bool had = v0.Bound; object? res = null;
            // Each body form is evaluated in order for every item. The result is the last form's
            // value from the final pass, or nil when there are no items or no body.
            try { foreach (var it in items) { v0.Value = it; v0.Bound = true; object? x = body.Cdr; while (x is Cons xc) { res = vm.Eval(xc.Car); x = xc.Cdr; } } }
            finally { v0.Value = save; v0.Bound = had; }
            return res;
        });

        // biến đổi / tạo / lặp
        vm.Def("VLA-DELETE", (v, a) => { LispLib.Need(a, 1, 1); var e = EntOf(a[0]); h.Ui(() => { h.Ctx.Erase(new List<ACadSharp.Entities.Entity> { e }); return (object?)null; }); return null; });
        vm.Def("VLA-UPDATE", (v, a) => (object?)null);
        vm.Def("VLA-REGEN", (v, a) => { h.Ui(() => { h.Ctx.Ed.Regen(); return (object?)null; }); return null; });
        vm.Def("VLA-ZOOMEXTENTS", (v, a) => { h.Ui(() => { h.Ctx.ZoomExtents(); return (object?)null; }); return null; });
        // ZOOMALL does the same as ZOOMEXTENTS.
        vm.Def("VLA-ZOOMALL", (v, a) => { h.Ui(() => { h.Ctx.ZoomExtents(); return (object?)null; }); return null; });
        vm.Def("VLA-STARTUNDOMARK", (v, a) => (object?)null);
        vm.Def("VLA-ENDUNDOMARK", (v, a) => (object?)null);
        // Carriage returns are removed and the text is split on spaces and newlines. Each piece
        // goes to h.Command as a separate string token, and adjacent separators produce empty
        // tokens.
        vm.Def("VLA-SENDCOMMAND", (v, a) => { LispLib.Need(a, 2, 2); var toks = LispLib.S(a[1]).Replace("\r", "").Split(new[] { ' ', '\n' }).Select(t => (object?)t).ToList(); h.Command(toks); return null; });
        // Only the x and y difference is used. Moving from (0 0) to (5 2) translates the entity by
        // 5, 2, and any z difference is ignored.
        vm.Def("VLA-MOVE", (v, a) => { LispLib.Need(a, 3, 3); var e = EntOf(a[0]); var p0 = ToXYZ(a[1]); var p1 = ToXYZ(a[2]); h.Ui(() => { h.Ctx.Xform(new List<ACadSharp.Entities.Entity> { e }, Xf2.Move(p1.X - p0.X, p1.Y - p0.Y), "vla-Move"); return (object?)null; }); return null; });
        // Copies in place with zero offset and returns the first copy wrapped, or nil if nothing
        // was copied.
        vm.Def("VLA-COPY", (v, a) => { LispLib.Need(a, 1, 1); var e = EntOf(a[0]); return h.Ui(() => { var c = h.Ctx.Ed.Copy(new[] { e }, 0, 0); return c.Count > 0 ? (object)new VlaObject(c[0]) : null; }); });
        vm.Def("VLA-ROTATE", (v, a) => { LispLib.Need(a, 3, 3); var e = EntOf(a[0]); var b = ToXYZ(a[1]); double an = LispLib.D(a[2]); h.Ui(() => { h.Ctx.Xform(new List<ACadSharp.Entities.Entity> { e }, Xf2.Rotate(b.X, b.Y, an), "vla-Rotate"); return (object?)null; }); return null; });
        vm.Def("VLA-SCALEENTITY", (v, a) => { LispLib.Need(a, 3, 3); var e = EntOf(a[0]); var b = ToXYZ(a[1]); double k = LispLib.D(a[2]); h.Ui(() => { h.Ctx.Xform(new List<ACadSharp.Entities.Entity> { e }, Xf2.Scale(b.X, b.Y, k), "vla-ScaleEntity"); return (object?)null; }); return null; });
        // The mirror call does not return the new entity, so it is found by comparing the space's
        // entities against a snapshot taken before the call.
        vm.Def("VLA-MIRROR", (v, a) =>
        {
            LispLib.Need(a, 3, 3); var src = EntOf(a[0]); var p0 = ToXYZ(a[1]); var p1 = ToXYZ(a[2]);
            return h.Ui(() =>
            {
                // Reference equality keeps the snapshot independent of how entities define Equals.
                var before = new HashSet<ACadSharp.Entities.Entity>(h.Ctx.Ed.Space.Entities, ReferenceEqualityComparer.Instance);
                DraftOps.Mirror(h.Ctx.Ed, new List<ACadSharp.Entities.Entity> { src }, p0.X, p0.Y, p1.X, p1.Y, false);
                // Only the first new entity is returned; if none appeared, the result is nil.
                var added = h.Ctx.Ed.Space.Entities.FirstOrDefault(x => !before.Contains(x));
                return added != null ? (object)new VlaObject(added) : null;
            });
        });
        // Offsets toward a pick point built from the first segment: its midpoint is shifted by |d|
        // along (dir.Y, −dir.X) scaled by the sign of d. For a segment running along (1, 0) with
        // midpoint (5, 0) and d = 2, the pick point is (5, −2). The result is nil for non-curves
        // or an empty offset; otherwise the new entities are added and returned.
        vm.Def("VLA-OFFSET", (v, a) => { LispLib.Need(a, 2, 2); var e = EntOf(a[0]); double d = LispLib.D(a[1]); return h.Ui(() => { var c = CurveOf(e); if (c == null) return (object?)null; var s = c.Segs[0]; var m = s.At(0.5); var dir = s.Dir(0.5); double aL = dir.Y, aN = -dir.X; if (c.Closed) Area(c); var res = DraftOps.Offset(e, Math.Abs(d), m.X + aL * Math.Sign(d) * Math.Abs(d), m.Y + aN * Math.Sign(d) * Math.Abs(d), out _); if (res == null || res.Count == 0) return null; h.Ctx.Ed.AddEntities(res, "vla-Offset"); return V2sObj(res); }); });
        // Like VLA-MIRROR, this finds the exploded pieces by comparing against a reference
        // snapshot of the space taken before the explode.
        vm.Def("VLA-EXPLODE", (v, a) => { LispLib.Need(a, 1, 1); var e = EntOf(a[0]); return h.Ui(() => { var before = new HashSet<ACadSharp.Entities.Entity>(h.Ctx.Ed.Space.Entities, ReferenceEqualityComparer.Instance); var map = new Dictionary<ACadSharp.Entities.Entity, List<ACadSharp.Entities.Entity>>(); ModifyOps.Explode(h.Ctx.Ed, new[] { e }, map); return V2sObj(h.Ctx.Ed.Space.Entities.Where(x => !before.Contains(x)).ToList()); }); });
        vm.Def("VLA-GETBOUNDINGBOX", (v, a) =>
        {
            LispLib.Need(a, 3, 3); var e = EntOf(a[0]);
            // Tables are flushed before measuring so the box covers their current content. The box
            // is read as min x, min y, max x, max y.
            var bb = (double[]?)h.Ui(() => { FlushTable(h, e as ACadSharp.Entities.TableEntity); return EntBox(h, e); });
            if (bb == null) throw new LispError("Automation Error. Không tính được khung bao");
            // The output arguments must be quoted symbols, which receive the corner points with z
            // set to 0. Other argument types are left untouched.
            if (a[1] is Sym p1v) { p1v.Value = PointToVariant(new CSMath.XYZ(bb[0], bb[1], 0)); p1v.Bound = true; }
            if (a[2] is Sym p2v) { p2v.Value = PointToVariant(new CSMath.XYZ(bb[2], bb[3], 0)); p2v.Bound = true; }
            return null;
        });
        // Returns the block reference's attributes, or an empty result for anything that is not an
        // Insert.
        vm.Def("VLA-GETATTRIBUTES", (v, a) => { LispLib.Need(a, 1, 1); var e = EntOf(a[0]); return h.Ui(() => V2sObj(e is ACadSharp.Entities.Insert ins ? ins.Attributes.Cast<ACadSharp.Entities.Entity>().ToList() : new List<ACadSharp.Entities.Entity>())); });
        vm.Def("VLA-GETCONSTANTATTRIBUTES", (v, a) => V2sObj(new List<ACadSharp.Entities.Entity>()));
        vm.Def("VLA-INTERSECTWITH", (v, a) =>
        {
            // The third argument selects the mode. Mode 3 uses IntersectInf, mode 1 calls
            // Intersect(s1, s2, true), and any other mode calls Intersect(s2, s1, mode == 2).
            LispLib.Need(a, 3, 3); var e1 = EntOf(a[0]); var e2 = EntOf(a[1]); int mode = LispLib.I(a[2]);
            return h.Ui(() =>
            {
                var c1 = CurveOf(e1); var c2 = CurveOf(e2); var pts = new List<double>();
                // Every segment of one curve is tested against every segment of the other; if
                // either entity is not a curve, the result is empty.
                if (c1 != null && c2 != null)
                    foreach (var s1 in c1.Segs) foreach (var s2 in c2.Segs)
                        foreach (var p in mode == 3 ? Curves.IntersectInf(s1, s2).Select(q => new[] { q.X, q.Y }).ToList() : mode == 1 ? Curves.Intersect(s1, s2, true) : Curves.Intersect(s2, s1, mode == 2))
                            if (!pts.Where((_, k) => k % 3 == 0).Select((xx, k) => Hyp(xx - p[0], pts[k * 3 + 1] - p[1])).Any(dd => dd < 1e-9)) { pts.Add(p[0]); pts.Add(p[1]); pts.Add(0); }
                return DoublesToVariant(pts);
            });
        });
        // An integer key is a zero-based index checked against the count. Any other key is
        // compared with each item's name, ignoring case. Both kinds of miss raise "Key not found".
        vm.Def("VLA-ITEM", (v, a) => { LispLib.Need(a, 2, 2); return h.Ui(() => { var c = Coll(h, a[0] as VlaObject ?? throw new LispError("bad argument type: collection")); var key = Unwrap(a[1]); if (key is int i) return i >= 0 && i < c.Count ? (object)c[i] : throw new LispError("Automation Error. Key not found"); var nm = LispLib.S(key); return c.FirstOrDefault(x => x is VlaObject o && string.Equals(NameOf(o), nm, StringComparison.OrdinalIgnoreCase)) ?? throw new LispError("Automation Error. Key not found"); }); });
        vm.Def("VLA-GET-COUNT", (v, a) => { LispLib.Need(a, 1, 1); return h.Ui(() => (object)Coll(h, a[0] as VlaObject ?? throw new LispError("bad argument type: collection")).Count); });

        // thêm vào bảng — GHI XUỐNG bản vẽ.
        vm.Def("VLA-ADDLINE", (v, a) => { LispLib.Need(a, 3, 3); var p0 = ToXYZ(a[1]); var p1 = ToXYZ(a[2]); return NewEntity(h, a[0], new ACadSharp.Entities.Line { StartPoint = p0, EndPoint = p1 }); });
        vm.Def("VLA-ADDCIRCLE", (v, a) => { LispLib.Need(a, 3, 3); return NewEntity(h, a[0], new ACadSharp.Entities.Circle { Center = ToXYZ(a[1]), Radius = LispLib.D(a[2]) }); });
        vm.Def("VLA-ADDARC", (v, a) => { LispLib.Need(a, 5, 5); return NewEntity(h, a[0], new ACadSharp.Entities.Arc { Center = ToXYZ(a[1]), Radius = LispLib.D(a[2]), StartAngle = LispLib.D(a[3]), EndAngle = LispLib.D(a[4]) }); });
        vm.Def("VLA-ADDPOINT", (v, a) => { LispLib.Need(a, 2, 2); return NewEntity(h, a[0], new ACadSharp.Entities.Point { Location = ToXYZ(a[1]) }); });
        vm.Def("VLA-ADDTEXT", (v, a) =>
        {
            LispLib.Need(a, 4, 4);
            var p = ToXYZ(a[2]);
            // VLA-ADDTEXT không có Style: nhận kiểu chữ mặc định của bản vẽ
            var t = new ACadSharp.Entities.TextEntity { Value = LispLib.S(a[1]), InsertPoint = p, AlignmentPoint = p, Height = LispLib.D(a[3]) };
            // The drawing's text style is applied only when NewTextStyle returns one; otherwise
            // the entity keeps its own default.
            h.Ui(() => { var s = h.Ctx.Ed.NewTextStyle(); if (s != null) t.Style = s; return (object?)null; });
            return NewEntity(h, a[0], t);
        });
        vm.Def("VLA-ADDMTEXT", (v, a) =>
        {
            LispLib.Need(a, 4, 4);
            var m = new ACadSharp.Entities.MText { InsertPoint = ToXYZ(a[1]), RectangleWidth = LispLib.D(a[2]), Value = LispLib.S(a[3]) };
            h.Ui(() =>
            {
                // Uses the header's default text height when it is positive and falls back to 2.5
                // otherwise.
                var doc = h.Ctx.Doc; m.Height = doc.Header.TextHeightDefault > 0 ? doc.Header.TextHeightDefault : 2.5;
                var s = h.Ctx.Ed.NewTextStyle(); if (s != null) m.Style = s;
                return (object?)null;
            });
            return NewEntity(h, a[0], m);
        });
        vm.Def("VLA-ADDLIGHTWEIGHTPOLYLINE", (v, a) =>
        {
            LispLib.Need(a, 2, 2);
            var nums = LispLib.Iter(Unwrap(a[1])).Select(x => LispLib.D(x)).ToList();
            var pl = new ACadSharp.Entities.LwPolyline();
            // Reads the numbers as x y pairs, and an odd trailing number is dropped. (0 0 10 0 10
            // 5) gives 3 vertices.
            for (int i = 0; i + 1 < nums.Count; i += 2) pl.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(nums[i], nums[i + 1])));
            return NewEntity(h, a[0], pl);
        });
        vm.Def("VLA-ADDPOLYLINE", (v, a) =>
        {
            LispLib.Need(a, 2, 2);
            // Polyline 3D (LISTPOINTS kiểu 3D): điểm xếp (x y z)
            var nums = LispLib.Iter(Unwrap(a[1])).Select(x => LispLib.D(x)).ToList();
            var pl = new ACadSharp.Entities.LwPolyline();
            // Steps through the numbers in threes and keeps only x and y. A trailing group still
            // yields a vertex when it has both x and y, so 8 numbers give 3 vertices.
            for (int i = 0; i + 2 < nums.Count + 1 && i + 1 < nums.Count; i += 3) pl.Vertices.Add(new ACadSharp.Entities.LwPolyline.Vertex(new CSMath.XY(nums[i], nums[i + 1])));
            return NewEntity(h, a[0], pl);
        });
        vm.Def("VLA-INSERTBLOCK", (v, a) =>
        {
            LispLib.Need(a, 7, 8);
            var p = ToXYZ(a[1]); string bn = LispLib.S(a[2]); double sx = LispLib.D(a[3]), sy = LispLib.D(a[4]), sz = LispLib.D(a[5]), rot = LispLib.D(a[6]);
            return h.Ui(() =>
            {
                // The block must already exist in the drawing; the lookup uses the name exactly as
                // given.
                if (!h.Ctx.Doc.BlockRecords.TryGetValue(bn, out var br)) throw new LispError("Automation Error. Block \"" + bn + "\" chưa có trong bản vẽ");
                var ins = CadEditor.InsertOf(br);
                ins.InsertPoint = p; ins.XScale = sx; ins.YScale = sy; ins.ZScale = sz; ins.Rotation = rot;
                // Attributes are placed after the insert's position, scale and rotation are set,
                // so they follow that transform. Current settings are then applied before the
                // insert is added.
                CadEditor.PlaceAttributes(ins);
                h.Ctx.Ed.ApplyCurrent(ins);
                h.Ctx.Ed.AddEntities(new List<ACadSharp.Entities.Entity> { ins }, "vla-InsertBlock");
                return (object)new VlaObject(ins);
            });
        });
        // VLA-GET-<Prop> / VLA-PUT-<Prop> cho thuộc tính chưa có mặt
        vm.FallbackFunction = name =>
        {
            // Any unknown name starting with "VLA-GET-" or "VLA-PUT-" becomes a built-in that
            // reads or writes the property named by the rest of the name after those eight
            // characters. Other names give null.
            if (name.StartsWith("VLA-GET-", StringComparison.Ordinal)) { string p = name[8..]; return (object)new Builtin(name, (vv, a) => { LispLib.Need(a, 1, 1); return VBool(vv, GetProp(h, a[0], p)); }); }
            if (name.StartsWith("VLA-PUT-", StringComparison.Ordinal)) { string p = name[8..]; return (object)new Builtin(name, (vv, a) => { LispLib.Need(a, 2, 2); PutProp(h, a[0], p, a[1]); return (object?)null; }); }
            return null;
        };

        // ——— truy vấn hình học VLAX-CURVE-* ———
        vm.Def("VLAX-CURVE-GETSTARTPOINT", (v, a) => { LispLib.Need(a, 1, 1); var c = CurveArg(h, a[0]); var s = c.Segs[0]; return LispLib.List(s.X0, s.Y0, c.Z); });
        // For a closed curve, the end point is reported as the start of the first segment.
        vm.Def("VLAX-CURVE-GETENDPOINT", (v, a) => { LispLib.Need(a, 1, 1); var c = CurveArg(h, a[0]); var s = c.Segs[c.Segs.Count - 1]; return c.Closed ? LispLib.List(c.Segs[0].X0, c.Segs[0].Y0, c.Z) : LispLib.List(s.X1, s.Y1, c.Z); });
        vm.Def("VLAX-CURVE-GETSTARTPARAM", (v, a) => { LispLib.Need(a, 1, 1); return CurveArg(h, a[0]).StartParam; });
        vm.Def("VLAX-CURVE-GETENDPARAM", (v, a) => { LispLib.Need(a, 1, 1); return CurveArg(h, a[0]).EndParam; });
        vm.Def("VLAX-CURVE-ISCLOSED", (v, a) => { LispLib.Need(a, 1, 1); return LispLib.Bool(v, CurveArg(h, a[0]).Closed); });
        vm.Def("VLAX-CURVE-ISPLANAR", (v, a) => v.T);
        // Counts circles but not arcs as periodic, along with ellipses whose IsFullEllipse is
        // true.
        vm.Def("VLAX-CURVE-ISPERIODIC", (v, a) => { LispLib.Need(a, 1, 1); var c = CurveArg(h, a[0]); return LispLib.Bool(v, c.Source is ACadSharp.Entities.Circle && !(c.Source is ACadSharp.Entities.Arc) || (c.Source as ACadSharp.Entities.Ellipse)?.IsFullEllipse == true); });
        vm.Def("VLAX-CURVE-GETAREA", (v, a) => { LispLib.Need(a, 1, 1); return Area(CurveArg(h, a[0])); });
        // A parameter outside the start-to-end range, with a 1e-9 tolerance, gives nil instead of
        // an error.
        vm.Def("VLAX-CURVE-GETDISTATPARAM", (v, a) => { LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); double pr = LispLib.D(a[1]); if (pr < c.StartParam - 1e-9 || pr > c.EndParam + 1e-9) return null; var (i, t) = c.FromParam(pr); return DistAt(c, i, t); });
        // A distance below 0 or beyond the total length, with a 1e-9 tolerance, gives nil.
        vm.Def("VLAX-CURVE-GETPARAMATDIST", (v, a) => { LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); double d = LispLib.D(a[1]); if (d < -1e-9 || d > Total(c) + 1e-9) return null; var (i, t) = AtDist(c, d); return c.ToParam(i, t); });
        vm.Def("VLAX-CURVE-GETPOINTATPARAM", (v, a) => { LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); double pr = LispLib.D(a[1]); if (pr < c.StartParam - 1e-9 || pr > c.EndParam + 1e-9) return null; var (i, t) = c.FromParam(pr); return PointWithElevation(c.Segs[i].At(t), c.Z); });
        vm.Def("VLAX-CURVE-GETPOINTATDIST", (v, a) => { LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); double d = LispLib.D(a[1]); if (d < -1e-9 || d > Total(c) + 1e-9) return null; var (i, t) = AtDist(c, d); return PointWithElevation(c.Segs[i].At(t), c.Z); });
        vm.Def("VLAX-CURVE-GETCLOSESTPOINTTO", (v, a) =>
        {
            LispLib.Need(a, 2, 3); var c = CurveArg(h, a[0]);
            // Projects the point onto the nearest segment position and returns it at the curve's
            // elevation; the optional third argument is ignored.
            LispLib.Pt(Unwrap(a[1]), out double px, out double py); var (i, t, _) = Nearest(c, px, py);
            return PointWithElevation(c.Segs[i].At(t), c.Z);
        });
        // The point must lie within 1e-6 × max(1, total length) of the curve, otherwise the result
        // is nil. For a curve of length 500, the tolerance is 5e-4.
        vm.Def("VLAX-CURVE-GETPARAMATPOINT", (v, a) => { LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); LispLib.Pt(Unwrap(a[1]), out double px, out double py); var (i, t, dd) = Nearest(c, px, py); return dd > 1e-6 * Math.Max(1, Total(c)) ? null : c.ToParam(i, t); });
        vm.Def("VLAX-CURVE-GETDISTATPOINT", (v, a) => { LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); LispLib.Pt(Unwrap(a[1]), out double px, out double py); var (i, t, dd) = Nearest(c, px, py); return dd > 1e-6 * Math.Max(1, Total(c)) ? null : DistAt(c, i, t); });
        vm.Def("VLAX-CURVE-GETFIRSTDERIV", (v, a) =>
        {
            // FromParam splits the parameter into a segment index and a local t along that
            // segment.
            LispLib.Need(a, 2, 2); var c = CurveArg(h, a[0]); double pr = LispLib.D(a[1]); var (i, t) = c.FromParam(pr); var s = c.Segs[i]; var dd = s.Dir(t);
            // The unit direction is scaled by arc length (R·|sweep|) or segment length. This is
            // then overridden for lines (scale 1) and for arcs and circles (scale R). z is always
            // 0.
            double mul = s.IsArc ? s.R * Math.Abs(s.Sw) : s.Length;
            if (c.Source is ACadSharp.Entities.Line) mul = 1; else if (c.Source is ACadSharp.Entities.Arc || c.Source is ACadSharp.Entities.Circle) mul = s.R;
            return LispLib.List(dd.X * mul, dd.Y * mul, 0.0);
        });

        // Adds the rest of the built-ins after the ones defined above.
        Register2(vm, h);
    }
}
