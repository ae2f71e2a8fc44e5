/*
 * Lets LISP (command ...) calls drive drawing commands. Find maps a command name to a generator of
 * Ask prompts, checking the shim table, then the alias tables, then scripted command definitions,
 * then header variables. Convert turns each script argument into a Reply for the current Ask. Each
 * shim is an iterator that yields one Ask, then reads the answer to it from c.R when resumed, so
 * whatever drives it must store the reply there before continuing. Script points are in the
 * current UCS and are mapped to WCS before they reach a shim. Shims finish by adding, erasing or
 * transforming entities, or by setting system variables.
 */
using ACadSharp.Entities;
using System.Text.RegularExpressions;
using static Dalmerix.Studio.Lisp.LispLib;

namespace Dalmerix.Studio.Lisp;

public static class LispCommands
{
    /// <summary>
    /// Every number parse and format here uses the invariant culture, so "1.5" means one and a half
    /// on any machine and a comma can only separate coordinates.
    /// </summary>
    static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Lookups ignore case, so "line" and "L" both reach Line. Several names share one shim. NoOp
    /// yields nothing, so a command mapped to it finishes at once without consuming any script
    /// arguments.
    /// </summary>
    static readonly Dictionary<string, Func<ScriptCtx, IEnumerable<Ask>>> shims =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["LINE"] = Line, ["L"] = Line,
            ["PLINE"] = Pline, ["PL"] = Pline,
            ["CIRCLE"] = Circle, ["C"] = Circle,
            ["ARC"] = ArcCmd, ["A"] = ArcCmd,
            ["RECTANG"] = Rect, ["RECTANGLE"] = Rect, ["REC"] = Rect, ["RECT"] = Rect,
            ["TEXT"] = Text, ["DTEXT"] = Text, ["-TEXT"] = Text, ["DT"] = Text,
            ["ERASE"] = Erase, ["E"] = Erase,
            ["MOVE"] = Move, ["M"] = Move,
            ["COPY"] = Copy, ["CO"] = Copy, ["CP"] = Copy,
            ["ROTATE"] = Rotate, ["RO"] = Rotate,
            ["SCALE"] = Scale, ["SC"] = Scale,
            ["MIRROR"] = Mirror, ["MI"] = Mirror,
            ["EXPLODE"] = Explode, ["X"] = Explode,
            ["OFFSET"] = Offset, ["O"] = Offset,
            ["ZOOM"] = Zoom, ["Z"] = Zoom,
            ["REGEN"] = NoOp, ["REGENALL"] = NoOp, ["REDRAW"] = NoOp, ["REDRAWALL"] = NoOp,
            ["UNDO"] = Undo, ["U"] = NoOp,
            ["OSNAP"] = Osnap, ["-OSNAP"] = Osnap, ["OS"] = Osnap,
            ["SETVAR"] = SetVar, ["SET"] = SetVar,
            ["LTSCALE"] = LtScale, ["LTS"] = LtScale,
        };

    /// <summary>Return the shim for <paramref name="name"/>, or null. On a null return
    /// <paramref name="why"/> says whether the name is unknown or cannot be driven from LISP.</summary>
    public static Func<ScriptCtx, IEnumerable<Ask>>? Find(string name, ScriptCtx c, out string? why)
    {
        why = null;
        // A direct hit in the shim table wins before any alias lookup.
        if (shims.TryGetValue(name, out var fn)) return fn;
        // Alias tables: the same names the command line uses.
        var full = ScriptCmds.Alias(name) ?? EditController.Alias(name);
        // An alias resolves to its full name, which is then tried again in the shim table.
        if (full != null && shims.TryGetValue(full, out fn)) return fn;
        // "-NAME" runs the command's command-line form, "NAME" its interactive one.
        if (full == null && name.StartsWith("-"))
            full = ScriptCmds.Alias(name[1..]) ?? EditController.Alias(name[1..]);
        // A full name with no shim falls back to its scripted definition. With a leading dash the
        // run is wrapped by ScriptCmds.Cli; otherwise def.Run is returned unchanged.
        if (full != null && ScriptCmds.All.TryGetValue(full, out var def))
            return name.StartsWith("-") ? c2 => ScriptCmds.Cli(def.Run(c2))
                                        : def.Run;
        // a header variable used as a command sets its value
        if (ScriptCmds.IsHeaderVar(name)) return c2 => SetVarNamed(c2, name.ToUpperInvariant());
        // A non-null full here means the name resolved but has neither a shim nor a ScriptCmds.All
        // entry, so the message says it cannot run from LISP rather than that it is unknown.
        why = full == null ? $"Không biết lệnh \"{name}\""   // genuinely not a command
            : $"Lorlefen chưa chạy được lệnh \"{name}\" từ LISP (chỉ chạy được khi gõ tay)";
        return null;
    }

    /// <summary>
    /// Matches typed input against the Ask's keywords after trimming, removing leading underscores
    /// and upper-casing. An exact match is tried first, then a prefix shared by exactly one key.
    /// For example, keys "3P 2P" with input "_2p" give "2P". Empty input or a missing key list
    /// gives null.
    /// </summary>
    static string? KeyOf(Ask a, string s)
    {
        var u = (s ?? "").Trim().TrimStart('_').ToUpperInvariant();
        if (u.Length == 0 || a.Keys == null || a.Keys.Length == 0) return null;
        if (Array.IndexOf(a.Keys, u) >= 0) return u;
        // Keys are compared ordinally with the upper-cased input, so only upper-case keys can
        // match. An input that prefixes several keys, such as "T" against "TL TC TR", is ambiguous
        // and yields null.
        var m = a.Keys.Where(k => k.StartsWith(u, StringComparison.Ordinal)).ToList();
        return m.Count == 1 ? m[0] : null;      // AutoCAD accepts a unique keyword abbreviation
    }

    /// <summary>
    /// Parses typed "x,y" or polar "d&lt;angle" with the angle in degrees. An optional "@" prefix
    /// makes the point relative to the Ask's base, and a following "*" switches to world
    /// coordinates. The result is always WCS.
    /// </summary>
    static bool ParsePt(string? s, Ask a, UcsFrame u, out double x, out double y)
    {
        x = y = 0; s = (s ?? "").Trim();
        // "@" only makes the point relative when the Ask has a base; without one the value is read
        // as absolute. "@" must come before "*", because the "*" check runs on what is left after
        // "@" is removed.
        bool rel = s.StartsWith("@"); if (rel) s = s[1..];
        if (s.StartsWith("*")) { s = s[1..]; u = UcsFrame.World; }   // absolute, WCS
        // lt > 0 requires a distance before '<', so "<45" alone falls through to the comma parse
        // and fails there.
        int lt = s.IndexOf('<');
        if (lt > 0 && double.TryParse(s[..lt], System.Globalization.NumberStyles.Float, CI, out var d)
                   && double.TryParse(s[(lt + 1)..], System.Globalization.NumberStyles.Float, CI, out var an))
        {
            // Example: "@10<90" with base (5,5) in an unrotated UCS gives dx≈0 and dy=10, so the
            // result is (5,15).
            var dx = d * Math.Cos(an * Math.PI / 180); var dy = d * Math.Sin(an * Math.PI / 180);
            // Relative values go through u.Dir and are added to the base Bx,By. Absolute values
            // are mapped whole by u.ToW.
            if (rel && a.HasBase) { var v = u.Dir(dx, dy); x = a.Bx + v.X; y = a.By + v.Y; }
            else { var v = u.ToW(dx, dy); x = v.X; y = v.Y; }
            return true;
        }
        // Only the first two comma fields are read, so "1,2,3" gives (1,2).
        var f = s.Split(',');
        if (f.Length < 2
            || !double.TryParse(f[0], System.Globalization.NumberStyles.Float, CI, out var nx)
            || !double.TryParse(f[1], System.Globalization.NumberStyles.Float, CI, out var ny)) return false;
        if (rel && a.HasBase) { var v = u.Dir(nx, ny); x = a.Bx + v.X; y = a.By + v.Y; }
        else { var v = u.ToW(nx, ny); x = v.X; y = v.Y; }
        return true;
    }

    /// Script points are in current-UCS coords; the controller wants WCS, so map them before matching.
    static bool PtW(object o, UcsFrame u, out double x, out double y)
    {
        // Pt from LispLib extracts x and y from a LISP point. Anything it rejects makes PtW fail
        // without mapping.
        if (!Pt(o, out x, out y, out _)) return false;
        var v = u.ToW(x, y); x = v.X; y = v.Y;
        return true;
    }

    /// <summary>
    /// Accepts a bare entity name or a list headed by one, such as a name paired with a pick point.
    /// Anything else, or a name whose object is not an Entity, gives null.
    /// </summary>
    static Entity? EntOf(object? o) => o switch
    {
        Ename e => e.Obj as Entity,
        Cons { Car: Ename e } => e.Obj as Entity,
        _ => null,
    };

    /// Turns the script argument at args[i] into a reply to the ask, advancing i past what it used.
    public static Reply? Convert(Ask a, List<object> args, ref int i, ScriptCtx c, out string? err)
    {
        err = null;
        // args[i] is read before the switch, so i must index a valid argument on entry.
        var o = args[i];
        // The current UCS is read once and used to map every point argument handled in this call.
        var u = c.C.Ucs;
        switch (a.Kind)
        {
            // Select keeps consuming arguments while it can use them, so one ask may absorb
            // several arguments. It stops at the first argument it cannot use and leaves i there
            // for the next ask.
            case AskKind.Select:
            {
                // any records that at least one argument was consumed, even one that added no
                // entity, such as "L" when LispCad.Last finds nothing.
                var got = new List<Entity>(); bool any = false;
                while (i < args.Count)
                {
                    var it = args[i];
                    // A pick set contributes each of its items that is an Entity.
                    if (it is PickSet ss) { got.AddRange(ss.Items.OfType<Entity>()); i++; any = true; continue; }
                    var e = EntOf(it);
                    if (e != null) { got.Add(e); i++; any = true; continue; }
                    if (it is string sk)
                    {
                        var id = sk.Trim().TrimStart('_').ToUpperInvariant();
                        // An empty string is the Enter that closes the selection: it is consumed
                        // and ends the loop.
                        if (id.Length == 0) { i++; break; }
                        if (id is "L" or "LAST") { var l = LispCad.Last(c); if (l != null) got.Add(l); i++; any = true; continue; }
                        if (id is "P" or "PREVIOUS") { got.AddRange(LispCad.Previous(c)); i++; any = true; continue; }
                        // ALL takes every entity in the editor's current space.
                        if (id is "ALL") { got.AddRange(c.Ed.Space.Entities); i++; any = true; continue; }
                        break;                      // some other typed token ends the ssget
                    }
                    // A point selects whatever c.EntityAt finds there. A miss still counts as
                    // consumed and is not an error.
                    if (it is Cons && PtW(it, u, out var tx, out var ty))
                    {
                        var h = c.EntityAt(tx, ty);
                        if (h != null) got.Add(h);
                        i++; any = true; continue;
                    }
                    break;
                }
                // If nothing was consumed, for example when the first argument is "", the reply is
                // None. The shims' Sel count checks then end them.
                if (!any) return new Reply { None = true };
                // Distinct drops an entity named twice, for example once through a pick set and
                // once through a point.
                return new Reply { Sel = got.Distinct().ToList() };
            }
            case AskKind.Pick:
            {
                // Pick always consumes exactly one argument, whether or not it succeeds.
                i++;
                if (EntOf(o) is { } e)
                {
                    // The Ask's Filter returns a reason string to reject the entity, or null to
                    // accept it.
                    if (a.Filter != null) { var why = a.Filter(e); if (why != null) { err = why; return null; } }
                    var rep = new Reply { Ent = e };
                    // For a name-and-point list, the second element is kept as the pick point,
                    // mapped to WCS.
                    if (o is Cons { Cdr: Cons { Car: var pt } } && PtW(pt, u, out var px, out var py))
                    { rep.X = px; rep.Y = py; }
                    return rep;
                }
                if (o is Cons && PtW(o, u, out var x, out var y))
                {
                    // A bare point picks by location. Unlike in Select, finding nothing here is an
                    // error.
                    var h = c.EntityAt(x, y);
                    if (h == null) { err = "không có đối tượng tại " + P(o); return null; }
                    return new Reply { Ent = h, X = x, Y = y };
                }
                if (o is string s)
                {
                    // An empty string means Enter. The None reply ends loops such as Offset's.
                    if (s.Length == 0) return new Reply { None = true };
                    var kw = KeyOf(a, s);
                    if (kw != null) return new Reply { Key = kw };
                }
                err = "cần chọn đối tượng, nhận " + P(o); return null;
            }
            case AskKind.Point:
            {
                i++;
                // A LISP list point is mapped from the UCS and used directly.
                if (o is Cons && PtW(o, u, out var x, out var y)) return new Reply { X = x, Y = y };
                if (o is string s)
                {
                    // Enter takes the prompt's default, if any
                    if (s.Trim().Length == 0)
                    {
                        // The default goes through the same keyword and coordinate parsing as
                        // typed text.
                        if (!string.IsNullOrEmpty(a.Default)) s = a.Default!;
                        else return new Reply { None = true };
                    }
                    // Keywords are tried before coordinates, so a string such as "C" becomes a key
                    // before ParsePt sees it.
                    var kw = KeyOf(a, s);
                    if (kw != null) return new Reply { Key = kw };
                    if (ParsePt(s, a, u, out x, out y)) return new Reply { X = x, Y = y };
                    // Custom lets an Ask accept other text forms. A null from it falls through to
                    // the error.
                    if (a.Custom != null) { var cr = a.Custom(s); if (cr != null) return cr; }
                    err = "cần điểm, nhận \"" + s + "\""; return null;
                }
                if (IsNum(o) && a.HasBase)                // a bare distance from the base point
                {
                    // The distance is laid along the UCS x direction. With base (2,3) in an
                    // unrotated UCS, 5 gives (7,3).
                    var v = u.Dir(D(o), 0);
                    return new Reply { X = a.Bx + v.X, Y = a.By + v.Y };
                }
                err = "cần điểm, nhận " + P(o); return null;
            }
            case AskKind.Number:
            {
                i++;
                // Any value IsNum accepts is taken as the number directly.
                if (IsNum(o)) return new Reply { Num = D(o) };
                if (o is Cons && PtW(o, u, out var px, out var py))
                {
                    if (a.HasBase && a.Angle)                        // getangle rubber-band arrives as a point
                    {
                        // The angle from the base to the point is measured in WCS, the UCS
                        // rotation u.Ang is subtracted, and the result is converted to degrees.
                        var ang = (Math.Atan2(py - a.By, px - a.Bx) - u.Ang) * 180 / Math.PI;
                        // This normalises the angle into [0,360). For example, a raw -90 becomes
                        // -90 after % and then 270.
                        ang %= 360; if (ang < 0) ang += 360;
                        return new Reply { Num = ang, Picked = true, X = px, Y = py };
                    }
                    if (a.HasBase)
                        return new Reply { Num = Math.Sqrt((px - a.Bx) * (px - a.Bx) + (py - a.By) * (py - a.By)), Picked = true, X = px, Y = py };
                    err = "cần số, nhận điểm"; return null;   // distance of one point without a base
                }
                if (o is string s)
                {
                    var t = s.Trim();
                    if (t.Length == 0)                 // Enter = the default
                    {
                        // The default must parse as a number. A missing or non-numeric default
                        // gives None.
                        if (!string.IsNullOrEmpty(a.Default) && double.TryParse(a.Default,
                                System.Globalization.NumberStyles.Float, CI, out var dv)) return new Reply { Num = dv };
                        return new Reply { None = true };
                    }
                    var kw = KeyOf(a, t);
                    if (kw != null) return new Reply { Key = kw };
                    if (double.TryParse(t, System.Globalization.NumberStyles.Float, CI, out var n))
                        return new Reply { Num = n };
                    // Distof from LispLib tries further distance formats after the plain number
                    // parse fails.
                    var dist = Distof(t);
                    if (dist is double dn) return new Reply { Num = dn };
                    if (a.Custom != null) { var cr = a.Custom(t); if (cr != null) return cr; }
                    err = "cần số, nhận \"" + s + "\""; return null;
                }
                err = "cần số, nhận " + P(o); return null;
            }
            case AskKind.Key:
            {
                i++;
                // A non-string argument is formatted as text before matching, so it can still
                // match a key.
                var raw = o as string ?? (o != null ? LispFmt.Str(o, false) : "");
                if (raw.Trim().Length == 0)
                {                                        // Enter = the prompt's default keyword
                    if (a.Default == null) return new Reply { None = true };
                    // The default is itself resolved as a keyword. If it matches none, its
                    // upper-cased text is used, so Mirror's default "N" yields key N.
                    return new Reply { Key = KeyOf(a, a.Default) ?? a.Default.ToUpperInvariant() };
                }
                var kb = KeyOf(a, raw);
                if (kb != null) return new Reply { Key = kb };
                // Non-empty text that KeyOf rejects is an error that lists the allowed keys.
                err = $"từ khóa không hợp lệ \"{raw}\" ({string.Join(" / ", a.Keys)})"; return null;
            }
            default:
            {
                // All remaining kinds, including text asks, consume one argument and work on it as
                // a string.
                i++;
                string txt;
                // Reals are printed with up to eight decimals and no trailing zeros, so 2.50
                // becomes "2.5". A point becomes "x,y" through Pt rather than PtW, so it keeps the
                // script's own coordinates.
                if (o is string s0) txt = s0;
                else if (o is double dv) txt = dv.ToString("0.########", CI);
                else if (o is Cons && Pt(o, out var dx, out var dy, out _))   // a point as "x,y"
                    txt = dx.ToString(CI) + "," + dy.ToString(CI);
                else txt = o == null ? "" : LispFmt.Str(o, false);
                if (txt.Length == 0)
                {                                        // Enter = the prompt's <default>
                    if (a.Default == null) return new Reply { None = true };
                    return new Reply { Text = a.Default };
                }
                // a keyword match still carries the text as typed
                var tkw = KeyOf(a, txt);
                if (tkw != null && a.Keys.Length > 0) return new Reply { Key = tkw, Text = txt };
                return new Reply { Text = txt };
            }
        }
    }

    // ===================================================================== shims
    static IEnumerable<Ask> NoOp(ScriptCtx c) { yield break; }

    /// <summary>
    /// Draws separate line segments. After the start point it keeps asking for next points and
    /// draws a segment from the previous one each time, until Enter or C ends it.
    /// </summary>
    static IEnumerable<Ask> Line(ScriptCtx c)
    {
        yield return c.Point("điểm đầu");
        // Enter or a keyword at the first prompt ends the command with nothing drawn.
        if (c.R.None || c.R.Key != null) yield break;
        var first = c.R.P; var last = first;
        var pts = new List<CSMath.XY> { first }; var segs = new List<Entity?>();
        int n = 0;
        while (true)
        {
            // C is offered only once two segments exist; U is always offered.
            yield return c.Point("điểm kế [C khép kín / U bỏ đoạn]", last, n >= 2 ? "C U" : "U");
            if (c.R.None) yield break;
            // C draws the closing segment back to the first point and ends the command.
            if (c.R.Is("C")) { if (n >= 2) c.Ed.AddLine(last.X, last.Y, first.X, first.Y); yield break; }
            // U removes the last segment from the drawing and moves last back to its start.
            if (c.R.Is("U"))
            {
                if (n > 0)
                {
                    // pts holds n+1 points and segs holds n segments. Removing segs[n-1] and
                    // pts[n] therefore drops the last segment and its end point together, and last
                    // returns to that segment's start.
                    var sg = segs[^1]; segs.RemoveAt(n - 1); pts.RemoveAt(n); n--; last = pts[n];
                    // The entity recorded from LispCad.Last may be null, in which case nothing is
                    // erased.
                    if (sg != null) c.Erase(new List<Entity> { sg });
                }
                continue;
            }
            // Each new segment is captured right after AddLine so that a later U can erase it.
            if (c.R.Key == null) { c.Ed.AddLine(last.X, last.Y, c.R.X, c.R.Y); segs.Add(LispCad.Last(c)); last = c.R.P; pts.Add(last); n++; }
        }
    }

    /// <summary>
    /// Collects vertices and creates one polyline only at the end. Nothing is drawn while the
    /// vertices are being collected.
    /// </summary>
    static IEnumerable<Ask> Pline(ScriptCtx c)
    {
        yield return c.Point("điểm đầu");
        if (c.R.None || c.R.Key != null) yield break;
        var pts = new List<CSMath.XY> { c.R.P };
        while (true)
        {
            yield return c.Point("điểm kế [C khép kín / U bỏ đỉnh / W bề rộng / A cung / L đoạn thẳng]",
                                 pts[^1], "C U W H A L");
            // Enter ends collection and falls through to the open-polyline creation below the
            // loop.
            if (c.R.None) break;
            if (c.R.Is("C")) { if (pts.Count >= 2) c.Ed.AddPolyline(pts, true); yield break; }
            // U drops the last vertex but never the first.
            if (c.R.Is("U")) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); continue; }
            if (c.R.Is("W") || c.R.Is("H"))
            {
                // W and H ask for a start width and an end width, consuming two arguments, then
                // return to the vertex prompt.
                yield return c.Number("bề rộng đầu", 0);
                yield return c.Number("bề rộng cuối", 0);
                continue;
            }
            // Other keywords, such as A and L, are accepted but add no vertex.
            if (c.R.Key == null) pts.Add(c.R.P);
        }
        // A polyline needs at least two vertices; with fewer, nothing is added.
        if (pts.Count >= 2) c.Ed.AddPolyline(pts, false);
    }

    /// <summary>
    /// ApplyCurrent runs before the entity is added, so shapes built here take the editor's current
    /// settings. what is passed on as the action's description.
    /// </summary>
    static void Add(ScriptCtx c, Entity e, string what) { c.Ed.ApplyCurrent(e); c.Ed.AddEntities(new() { e }, what); }

    /// <summary>
    /// Uses centre and radius by default. 2P builds the circle from the two ends of a diameter, and
    /// 3P builds it through three points.
    /// </summary>
    internal static IEnumerable<Ask> Circle(ScriptCtx c)
    {
        yield return c.Point("tâm [3P / 2P]", null, "3P 2P");
        if (c.R.None) yield break;
        if (c.R.Is("2P"))
        {
            yield return c.Point("điểm thứ nhất của đường kính"); if (c.R.None) yield break;
            var p1 = c.R.P;
            yield return c.Point("điểm thứ hai của đường kính", p1); if (c.R.None) yield break;
            var p2 = c.R.P;
            // The centre is the midpoint and the radius half the span; (0,0) and (4,0) give centre
            // (2,0) and radius 2.
            Add(c, new Circle { Center = new((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, 0),
                                Radius = Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y)) / 2 },
                "Vẽ đường tròn"); yield break;
        }
        if (c.R.Is("3P"))
        {
            yield return c.Point("điểm thứ nhất"); if (c.R.None) yield break;
            var p1 = c.R.P;
            yield return c.Point("điểm thứ hai", p1); if (c.R.None) yield break;
            var p2 = c.R.P;
            yield return c.Point("điểm thứ ba", p2); if (c.R.None) yield break;
            var p3 = c.R.P;
            var arc = DraftOps.Arc3(p1.X, p1.Y, p2.X, p2.Y, p3.X, p3.Y);   // null = collinear
            // Only the centre and radius of the computed arc are used. Collinear points draw
            // nothing.
            if (arc != null) Add(c, new Circle { Center = arc.Center, Radius = arc.Radius }, "Vẽ đường tròn");
            yield break;
        }
        var cen = c.R.P;
        // The radius can be a number or a point measured from the centre. D switches to diameter.
        yield return c.Number("bán kính [D đường kính]", null, cen, true, keys: "D");
        if (c.R.None) yield break;
        // Read before the D test; if D was chosen, r is replaced by half the diameter.
        var r = c.R.Num;
        if (c.R.Is("D"))
        {
            yield return c.Number("đường kính", null, cen, true); if (c.R.None) yield break;
            r = c.R.Num / 2;
        }
        // A zero or negative radius draws nothing.
        if (r > 0) Add(c, new Circle { Center = new(cen.X, cen.Y, 0), Radius = r }, "Vẽ đường tròn");
    }

    /// <summary>
    /// Draws a three-point arc by default. C asks for the centre first, then the start and end
    /// points.
    /// </summary>
    static IEnumerable<Ask> ArcCmd(ScriptCtx c)
    {
        yield return c.Point("điểm đầu [C tâm]", null, "C");
        if (c.R.None) yield break;
        if (c.R.Is("C"))
        {
            yield return c.Point("tâm"); if (c.R.None) yield break;
            var cen = c.R.P;
            yield return c.Point("điểm đầu", cen); if (c.R.None) yield break;
            var s = c.R.P;
            yield return c.Point("điểm cuối", cen); if (c.R.None) yield break;
            // The radius comes from the start point only. The end point contributes just its
            // direction.
            var e = c.R.P;
            // angles are measured from the centre, in radians
            Add(c, new Arc { Center = new(cen.X, cen.Y, 0),
                             Radius = Math.Sqrt((s.X - cen.X) * (s.X - cen.X) + (s.Y - cen.Y) * (s.Y - cen.Y)),
                             StartAngle = Math.Atan2(s.Y - cen.Y, s.X - cen.X),
                             EndAngle = Math.Atan2(e.Y - cen.Y, e.X - cen.X) }, "Vẽ cung"); yield break;
        }
        var p1 = c.R.P;
        yield return c.Point("điểm thứ hai", p1); if (c.R.None) yield break;
        var p2 = c.R.P;
        yield return c.Point("điểm cuối", p2); if (c.R.None) yield break;
        var p3 = c.R.P;
        var arc = DraftOps.Arc3(p1.X, p1.Y, p2.X, p2.Y, p3.X, p3.Y);   // null = collinear
        // Arc3 already returns an arc entity, which is added as is.
        if (arc != null) Add(c, arc, "Vẽ cung");
    }

    static IEnumerable<Ask> Rect(ScriptCtx c)
    {
        yield return c.Point("góc thứ nhất");
        // A keyword or Enter at either corner ends the command without drawing.
        if (c.R.None || c.R.Key != null) yield break;
        var p1 = c.R.P;
        yield return c.Point("góc đối diện", p1);
        if (c.R.None || c.R.Key != null) yield break;
        var p2 = c.R.P;
        // The vertices run p1, (p2.x,p1.y), p2, (p1.x,p2.y) and the polyline is closed; corners
        // (0,0) and (3,2) give (0,0), (3,0), (3,2), (0,2).
        c.Ed.AddPolyline(new() { p1, new(p2.X, p1.Y), p2, new(p1.X, p2.Y) }, true);
    }

    /// <summary>
    /// Single-line text: an optional justification or style step, then insertion point, height,
    /// rotation and content.
    /// </summary>
    static IEnumerable<Ask> Text(ScriptCtx c)
    {
        string? just = null;
        yield return c.Point("điểm đầu chữ [J căn lề / S kiểu chữ]", null, "J S");
        if (c.R.None) yield break;
        if (c.R.Is("J"))
        {
            yield return c.Key("căn lề [L / C / R / M / TL / TC / TR / ML / MC / MR / BL / BC / BR]",
                               "L C R M TL TC TR ML MC MR BL BC BR A F");
            // just holds the chosen key; without a J step it stays null.
            just = c.R.Key;
            yield return c.Point("điểm căn lề"); if (c.R.None) yield break;
        }
        else if (c.R.Is("S")) { yield return c.Text("tên kiểu chữ"); yield return c.Point("điểm đầu chữ"); if (c.R.None) yield break; }
        var p = c.R.P;
        // The default height comes from the drawing header, or 2.5 when the header value is not
        // positive.
        double h0 = c.Doc.Header.TextHeightDefault > 0 ? c.Doc.Header.TextHeightDefault : 2.5;
        yield return c.Number("chiều cao chữ", h0, p, true);
        // Enter keeps the default height h0.
        double h = c.R.None ? h0 : c.R.Num;
        yield return c.Number("góc xoay chữ (độ)", 0, p, angle: true);
        // Rotation is in degrees, with 0 on Enter.
        var rot = c.R.None ? 0 : c.R.Num;
        yield return c.Text("nội dung", null, raw: true);
        // Empty content adds no text.
        if (c.R.None || string.IsNullOrEmpty(c.R.Text)) yield break;
        // The rotation is converted to radians for AddText.
        var ta = c.Ed.AddText(c.R.Text, p.X, p.Y, h, rot * Math.PI / 180, null);
        // TL/TC/TR/ML/MC/MR/BL/BC/BR anchor the glyph box at the insert point via the alignment point.
        if (ta != null && just != null && just != "L" && Aligns.TryGetValue(just, out var hv))
            c.Ed.EditProps(new[] { ta }, x =>
            {
                // This edit runs only for keys present in Aligns. L, A and F leave the text as
                // added.
                var t = (TextEntity)x;
                t.HorizontalAlignment = hv.Item1;
                t.VerticalAlignment = hv.Item2;
                t.AlignmentPoint = t.InsertPoint;     // DXF group 11
            }, "Căn lề chữ");
    }

    /// <summary>
    /// Maps justification keys to horizontal and vertical alignment. C, R and M keep the baseline,
    /// and the two-letter keys set both directions.
    /// </summary>
    static readonly Dictionary<string, (TextHorizontalAlignment, TextVerticalAlignmentType)> Aligns = new()
    {
        ["C"] = (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Baseline),
        ["R"] = (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Baseline),
        ["M"] = (TextHorizontalAlignment.Middle, TextVerticalAlignmentType.Baseline),
        ["TL"] = (TextHorizontalAlignment.Left, TextVerticalAlignmentType.Top),
        ["TC"] = (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Top),
        ["TR"] = (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Top),
        ["ML"] = (TextHorizontalAlignment.Left, TextVerticalAlignmentType.Middle),
        ["MC"] = (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Middle),
        ["MR"] = (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Middle),
        ["BL"] = (TextHorizontalAlignment.Left, TextVerticalAlignmentType.Bottom),
        ["BC"] = (TextHorizontalAlignment.Center, TextVerticalAlignmentType.Bottom),
        ["BR"] = (TextHorizontalAlignment.Right, TextVerticalAlignmentType.Bottom),
    };

    // ===================================================== modify: select → point(s) → Xform
    static IEnumerable<Ask> Erase(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        // An empty or missing selection erases nothing.
        if (c.R.Sel is { Count: > 0 } s) c.Erase(s);
    }

    /// <summary>
    /// Asks for a base point and a destination; the shift is their difference.
    /// </summary>
    static IEnumerable<Ask> Move(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        if (c.R.Sel is not { Count: > 0 } sel) yield break;
        yield return c.Point("điểm gốc [D độ dời]", null, "D");
        if (c.R.None) yield break;
        // With D, the next point is itself the displacement, so (5,0) moves the selection 5 units
        // along x.
        if (c.R.Is("D"))
        {
            yield return c.Point("độ dời"); if (c.R.None) yield break;
            c.Xform(c.Group(sel), Xf2.Move(c.R.X, c.R.Y), "Dời");
            yield break;
        }
        var p1 = c.R.P;
        yield return c.Point("điểm đến <dùng điểm gốc làm độ dời>", p1);
        var p2 = c.R.None ? p1 : c.R.P;          // CR = keyboard <displacement>
        // On Enter the base point itself becomes the displacement, so base (3,4) followed by Enter
        // moves by (3,4).
        var dx = c.R.None ? p1.X : p2.X - p1.X; var dy = c.R.None ? p1.Y : p2.Y - p1.Y;
        c.Xform(c.Group(sel), Xf2.Move(dx, dy), "Dời");
    }

    static IEnumerable<Ask> Copy(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        if (c.R.Sel is not { Count: > 0 } sel) yield break;
        yield return c.Point("điểm gốc [M nhiều lần]", null, "M O D");
        if (c.R.None) yield break;
        while (c.R.Key != null)                    // a keyword asks again for the base point
        {
            yield return c.Point("điểm gốc"); if (c.R.None) yield break;
        }
        // p0 stays fixed, so every later copy is measured from the same base.
        var p0 = c.R.P;
        while (true)
        {
            yield return c.Point("điểm đến", p0);
            if (c.R.None || c.R.Key != null) yield break;
            // Each destination adds a copy displaced by its offset from p0, and the originals stay
            // in place.
            c.Ed.Copy(c.Group(sel), c.R.X - p0.X, c.R.Y - p0.Y);
        }
    }

    static IEnumerable<Ask> Rotate(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        if (c.R.Sel is not { Count: > 0 } sel) yield break;
        yield return c.Point("điểm gốc"); if (c.R.None) yield break;
        var p = c.R.P;
        // With R, a reference angle and a new angle are asked for and the rotation is their
        // difference: 30 then 90 rotates by 60 degrees.
        yield return c.Number("góc xoay (độ) [R tham chiếu]", 0, p, angle: true, keys: "R C");
        double ang;
        if (c.R.Is("R"))
        {
            yield return c.Number("góc tham chiếu", 0, p, angle: true); var r0 = c.R.Num;
            yield return c.Number("góc mới", 0, p, angle: true);
            ang = c.R.Num - r0;
        }
        else { if (c.R.None) yield break; ang = c.R.Num; }
        // The angle is converted from degrees to radians about the base point.
        c.Xform(c.Group(sel), Xf2.Rotate(p.X, p.Y, ang * Math.PI / 180), "Xoay");
    }

    static IEnumerable<Ask> Scale(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        if (c.R.Sel is not { Count: > 0 } sel) yield break;
        yield return c.Point("điểm gốc"); if (c.R.None) yield break;
        var p = c.R.P;
        yield return c.Number("hệ số tỉ lệ [R tham chiếu]", 1, p, true, keys: "R C");
        double k;
        if (c.R.Is("R"))
        {
            yield return c.Number("chiều dài tham chiếu", 1, p, true); var l0 = c.R.Num;
            yield return c.Number("chiều dài mới", 1, p, true);
            // The factor is the new length over the reference length, so 2 then 6 gives 3. A zero
            // reference length falls back to 1.
            k = l0 != 0 ? c.R.Num / l0 : 1;
        }
        else { if (c.R.None) yield break; k = c.R.Num; }
        // A zero or negative factor scales nothing.
        if (k > 0) c.Xform(c.Group(sel), Xf2.Scale(p.X, p.Y, k), "Tỉ lệ");
    }

    static IEnumerable<Ask> Mirror(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        if (c.R.Sel is not { Count: > 0 } sel) yield break;
        yield return c.Point("điểm thứ nhất của đường gương"); if (c.R.None) yield break;
        var p1 = c.R.P;
        yield return c.Point("điểm thứ hai của đường gương", p1); if (c.R.None) yield break;
        var p2 = c.R.P;
        yield return c.Key("xóa đối tượng gốc? [Y có / N không]", "Y N C K", "N");
        // Y and C both mean erase the source objects; the default N keeps them.
        var erase = c.R.Is("Y") || c.R.Is("C");
        c.Note(DraftOps.Mirror(c.Ed, sel, p1.X, p1.Y, p2.X, p2.Y, erase));
    }

    static IEnumerable<Ask> Explode(ScriptCtx c)
    {
        yield return c.Select("chọn đối tượng rồi Enter");
        if (c.R.Sel is not { Count: > 0 } sel) yield break;
        c.Note(ModifyOps.Explode(c.Ed, sel));
    }

    static IEnumerable<Ask> Offset(ScriptCtx c)
    {
        // The distance defaults to the last value stored under "offset" through c.Mem, or 1 the
        // first time. SetMem stores the new value for next time.
        yield return c.Number("khoảng cách offset", c.Mem("offset", 1), null, true);
        if (c.R.None) yield break;
        var d = c.R.Num; c.SetMem("offset", d);
        // Keeps offsetting with the same distance until Enter or a pick with no entity.
        while (true)
        {
            yield return c.Pick("đối tượng cần offset");
            if (c.R.None || c.R.Ent == null) yield break;
            var e = c.R.Ent;
            yield return c.Point("điểm về phía cần offset"); if (c.R.None) yield break;
            // The side point chooses which side the copy goes to. When nothing is made, any reason
            // in why is passed to c.Note.
            var made = DraftOps.Offset(e, d, c.R.X, c.R.Y, out var why);
            if (made is { Count: > 0 }) c.Ed.AddEntities(made, "Offset");
            else if (why != null) c.Note(why);
        }
    }

    /// <summary>
    /// A point starts a window directly. E and A zoom to extents, and P returns to the previous
    /// view.
    /// </summary>
    static IEnumerable<Ask> Zoom(ScriptCtx c)
    {
        yield return c.Point("góc cửa sổ [E phạm vi / A tất cả / P trước / W cửa sổ / C tâm / S tỉ lệ]",
                             null, "E A P W C S O");
        if (c.R.None) yield break;
        if (c.R.Is("E") || c.R.Is("A")) { c.ZoomExtents(); yield break; }
        if (c.R.Is("P")) { c.ZoomPrevious(); yield break; }
        // C, S and O read their replies and then end the command without calling a zoom method.
        if (c.R.Is("C")) { yield return c.Point("tâm"); yield return c.Number("độ cao / tỉ lệ"); yield break; }
        if (c.R.Is("S")) { yield return c.Text("tỉ lệ (nX)"); yield break; }
        if (c.R.Is("O")) { yield return c.Select("chọn đối tượng rồi Enter"); yield break; }
        // W asks for the first corner, then continues into the same opposite-corner step used when
        // a point was given at the first prompt.
        if (c.R.Is("W")) { yield return c.Point("góc thứ nhất"); if (c.R.None) yield break; }
        var p1 = c.R.P;
        yield return c.Point("góc đối diện", p1);
        if (c.R.None) yield break;
        c.ZoomWindow(p1.X, p1.Y, c.R.X, c.R.Y);
    }

    static IEnumerable<Ask> Undo(ScriptCtx c)
    {
        yield return c.Text("UNDO [BE / E / M / B / số]", def: "E");
    }

    static IEnumerable<Ask> Osnap(ScriptCtx c)
    {
        yield return c.Text("chế độ bắt điểm (END,MID,CEN,NOD,QUA,INT,INS,PER,TAN,NEA,NONE)", "");
        if (c.R.None) yield break;
        var names = new[] { "END", "MID", "CEN", "NOD", "QUA", "INT", "INS", "PER", "TAN", "NEA" };
        int bits = 0;
        // Tokens are split on commas or spaces. Each token's position k in names sets bit 1<<k, so
        // "END,MID" gives 1|2 = 3. NONE matches no name, which leaves 0.
        foreach (var tok in (c.R.Text ?? "").ToUpperInvariant().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = tok.TrimStart('_');
            // Every name has three letters, so a longer token such as "ENDPOINT" still matches
            // END.
            int k = Array.FindIndex(names, n => t.StartsWith(n[..3]));
            if (k >= 0) bits |= 1 << k;
        }
        LispCad.SetVar(c, "OSMODE", bits);
    }

    static IEnumerable<Ask> SetVar(ScriptCtx c)
    {
        // (command "_.SETVAR" "OSMODE" ...): the NAME is a text reply, not a point
        yield return c.Text("tên biến");
        // A blank name ends the command without asking for a value.
        if (c.R.None || string.IsNullOrWhiteSpace(c.R.Text)) yield break;
        var name = c.R.Text.Trim().ToUpperInvariant();
        foreach (var ask in SetVarNamed(c, name)) yield return ask;
    }

    /// Prompts for the new value of the named variable and sets it.
    static IEnumerable<Ask> SetVarNamed(ScriptCtx c, string name)
    {
        yield return c.Text("giá trị mới cho " + name, raw: true);
        if (c.R.None) yield break;
        var text = c.R.Text ?? "";
        object v;
        // The value type is inferred in order: integer, real, a comma list of numbers as a LISP
        // list, else the text. So "3" gives 3, "2.5" gives 2.5, and "1,2" gives (1.0 2.0).
        if (int.TryParse(text, System.Globalization.NumberStyles.Integer, CI, out var vi)) v = vi;
        else if (double.TryParse(text, System.Globalization.NumberStyles.Float, CI, out var vd)) v = vd;
        else if (text.Contains(',') && text.Split(',').All(x => double.TryParse(x, System.Globalization.NumberStyles.Float, CI, out _)))
            v = List(text.Split(',').Select(x => (object)double.Parse(x, System.Globalization.NumberStyles.Float, CI)).ToList());
        else v = text;
        LispCad.SetVar(c, name, v);
    }

    static IEnumerable<Ask> LtScale(ScriptCtx c)
    {
        yield return c.Number("tỉ lệ kiểu đường", c.Doc.Header.LineTypeScale);
        // Only a positive number is applied; !(x > 0) also rejects NaN.
        if (c.R.None || !(c.R.Num > 0)) yield break;
        LispCad.SetVar(c, "LTSCALE", c.R.Num);
    }
}
