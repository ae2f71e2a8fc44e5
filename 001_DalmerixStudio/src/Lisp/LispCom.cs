/*
 * Bridges the Lisp interpreter to COM automation servers through late binding on Windows. Create
 * and Running wrap a new or an already running server object in ComObj. The vlax-* and VLA-*
 * builtins registered here send ComObj arguments to GetProp, PutProp, Method and Items. These
 * convert arguments with ToCom, FromVariant and ToArray, call the server through Invoke, and map
 * results back with FromCom. Each of these paths first checks that the ComObj was not released,
 * and server errors surface as LispError. Register also defines the vl-registry-* functions over
 * the Windows registry through Key, and hands non-COM arguments to the builtin that was defined
 * before.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Dalmerix.Studio.Lisp;

// ActiveX / COM qua IDispatch + reflection lúc chạy (trên Windows): VLAX-CREATE-OBJECT dùng late
// binding (GetTypeFromProgID + InvokeMember).
public static class LispCom
{
    /// <summary>
    /// Get and Call both allow a property read or a method call, so InvokeMember accepts whichever
    /// kind the server exposes under the given name.
    /// </summary>
    const System.Reflection.BindingFlags Get = System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod;
    const System.Reflection.BindingFlags Put = System.Reflection.BindingFlags.SetProperty;
    const System.Reflection.BindingFlags Call = System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty;

    /// <summary>
    /// VariantClear frees what a returned VARIANT owns, and CLSIDFromProgID with GetActiveObject
    /// locate an instance that is already running instead of starting a new one.
    /// </summary>
    [DllImport("oleaut32.dll")] static extern int VariantClear(IntPtr v);
    [DllImport("ole32.dll", CharSet = CharSet.Unicode)] static extern int CLSIDFromProgID(string progId, out Guid clsid);
    [DllImport("oleaut32.dll")] static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    /// <summary>Enumerator (IEnumVARIANT) of any IDispatch COM object via DISPID_NEWENUM. null = not enumerable.</summary>
    static object NewEnum(object rcw)
    {
        // Returning null here makes Items try a _NewEnum member by name and then Count/Item.
        if (rcw is not IDispatchInfo disp) return null;
        var iid = Guid.Empty;
        var dp = new System.Runtime.InteropServices.ComTypes.DISPPARAMS();
        // 32 bytes covers a VARIANT in both 32- and 64-bit processes. Zeroing it first leaves an
        // empty VARIANT, so the VariantClear in finally also works when Invoke fails and writes
        // nothing.
        var res = Marshal.AllocCoTaskMem(32);  // VARIANT
        try
        {
            for (var i = 0; i < 32; i++) Marshal.WriteByte(res, i, 0);
            // Any non-zero HRESULT is read as "no enumerator", so null is returned rather than an
            // error.
            if (disp.Invoke(-4, ref iid, 0, 3 /* DISPATCH_METHOD | DISPATCH_PROPERTYGET */, ref dp, res, IntPtr.Zero, IntPtr.Zero) != 0) return null;
            return Marshal.GetObjectForNativeVariant(res);
        }
        catch (Exception) { return null; }
        finally { VariantClear(res); Marshal.FreeCoTaskMem(res); }
    }

    /// <summary>
    /// Gates Create, Running and Register: on other systems they return null or register nothing,
    /// so the earlier builtins stay in place.
    /// </summary>
    public static bool Available => OperatingSystem.IsWindows();

    public static object? Create(string progId)
    {
        // A blank ProgID or a non-Windows host gives null instead of an error, which Lisp code
        // sees as nil.
        if (!Available || string.IsNullOrWhiteSpace(progId)) return null;
        try
        {
            // The false argument makes an unknown ProgID return null instead of throwing.
            var type = Type.GetTypeFromProgID(progId.Trim(), false);
            if (type == null) return null;
            var obj = Activator.CreateInstance(type);
            // The raw wrapper is kept inside ComObj so that release state can be tracked for each
            // Lisp value.
            return obj == null ? null : new ComObj(obj);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Attaches to a running instance of the server and returns null when the ProgID is unknown or
    /// no instance is active.
    /// </summary>
    public static object? Running(string progId)
    {
        if (!Available || string.IsNullOrWhiteSpace(progId)) return null;
        try
        {
            // Both native calls report failure with a non-zero HRESULT, and each failure maps to
            // null.
            if (CLSIDFromProgID(progId.Trim(), out var clsid) != 0) return null;
            if (GetActiveObject(ref clsid, IntPtr.Zero, out var obj) != 0 || obj == null) return null;
            return new ComObj(obj);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Lisp value → value passed to COM (objects/arrays converted recursively).</summary>
    static object? ToCom(LispVm v, object? o) => o switch
    {
        null => null,
        ComObj c => Alive(c).Rcw,
        Sym s when ReferenceEquals(s, v.T) || s.Name == ":VLAX-TRUE" => true,
        Sym s when s.Name == ":VLAX-FALSE" => false,
        Sym s => s.Name,            // enum as NAME, CAD conventions
        Variant va => FromVariant(v, va),
        SafeArray sa => ToArray(v, sa),
        int or double or string => o,
        Cons => LispLib.Iter(o!).Select(x => ToCom(v, x)).ToArray(),
        VlaObject or Ename => throw new LispError("đối tượng bản vẽ Lorlefen không truyền được sang ứng dụng COM ngoài"),
        _ => o,
    };

    /// <summary>
    /// Maps a Lisp Variant to the CLR value for its type code: 2 gives short, 3 int, 5 double, 8
    /// string, 11 bool and 17 byte. Any unlisted code falls back to ToCom of the payload.
    /// </summary>
    static object? FromVariant(LispVm v, Variant va)
    {
        var val = va.Value; var t = va.Type;
        // The 0x2000 bit marks an array variant, and its SafeArray payload goes to ToArray
        // whatever the element code is.
        if ((t & 0x2000) != 0) return val is SafeArray sa ? ToArray(v, sa) : ToCom(v, val);
        // For code 8, nil becomes an empty string. For code 11, a symbol is true only when ToCom
        // maps it to true, and numbers are true unless they equal zero.
        return t switch
        {
            0 => null,
            1 => System.DBNull.Value,
            2 => (short)LispLib.I(val),
            3 => LispLib.I(val),
            4 => (float)LispLib.D(val),
            5 => LispLib.D(val),
            6 => (decimal)LispLib.D(val),
            7 => val is string ss ? DateTime.Parse(ss, System.Globalization.CultureInfo.InvariantCulture)
                                  : DateTime.FromOADate(LispLib.D(val)),
            8 => val == null ? "" : val as string ?? LispFmt.Str(val, false),
            11 => val is Sym ? ToCom(v, val) is bool bb && bb
                : val != null && !(val is int or double && LispLib.D(val) == 0),
            17 => (byte)LispLib.I(val),
            _ => ToCom(v, val),
        };
    }

    /// <summary>
    /// Uses only the low 12 bits, so an array-flagged code such as 0x2005 still yields double;
    /// unknown codes give object elements.
    /// </summary>
    static Type ElemType(int t) => (t & 0xFFF) switch
    {
        2 => typeof(short), 3 => typeof(int), 4 => typeof(float), 5 => typeof(double),
        7 => typeof(DateTime), 8 => typeof(string), 11 => typeof(bool), 17 => typeof(byte), _ => typeof(object),
    };

    /// <summary>
    /// Builds a CLR array for COM from a SafeArray, with one or two dimensions depending on N2.
    /// </summary>
    static object ToArray(LispVm v, SafeArray sa)
    {
        var et = ElemType(sa.Type);
        object? Conv(object? x)
        {
            // Each element is converted as a scalar first and then coerced to the element type, so
            // a typed array only receives values of that type.
            var o = x is Variant vx ? FromVariant(v, vx) : ToCom(v, x);
            if (et == typeof(object) || o == null) return o;
            // A number going into a date array is read as an OLE automation date, and a number
            // going into a bool array becomes true when it is non-zero.
            if (et == typeof(DateTime) && o is not DateTime) return DateTime.FromOADate(Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture));
            if (et == typeof(bool) && o is int or double) return Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture) != 0;
            // ChangeType with invariant culture throws when a value cannot convert, for example a
            // non-numeric string placed in a double array.
            return Convert.ChangeType(o, et, System.Globalization.CultureInfo.InvariantCulture);
        }
        // N2 > 0 means a two-dimensional array stored row by row in Items. With 6 items and N2 =
        // 3, rows = 2, and Items[1*3+2] lands at (1 + Lo, 2 + Lo2).
        if (sa.N2 > 0)
        {
            var rows = sa.Items.Count / sa.N2;
            // Lo and Lo2 become the array's lower bounds, so indices declared with base 1 keep
            // that base on the COM side.
            var arr = Array.CreateInstance(et, [rows, sa.N2], [sa.Lo, sa.Lo2]);
            for (var i = 0; i < rows; i++) for (var j = 0; j < sa.N2; j++)
                arr.SetValue(Conv(sa.Items[i * sa.N2 + j]), i + sa.Lo, j + sa.Lo2);
            return arr;
        }
        // A one-dimensional result is a zero-based array of Items.Count elements.
        var flat = Array.CreateInstance(et, sa.Items.Count);
        for (var i = 0; i < sa.Items.Count; i++) flat.SetValue(Conv(sa.Items[i]), i);
        return flat;
    }

    /// <summary>COM value → Lisp value. plain=true: VLAX-GET (booleans as -1/0, arrays unwrapped)</summary>
    static object? FromCom(LispVm v, object? r, bool plain)
    {
        // Integer types narrow to int when the value fits and fall back to double otherwise. For
        // example, a uint of 3000000000 exceeds int.MaxValue and returns 3.0E9.
        switch (r)
        {
            case null or DBNull or System.Reflection.Missing: return null;
            case string s: return s;
            // Plain mode returns -1 or 0; otherwise the :VLAX-TRUE or :VLAX-FALSE symbol is
            // interned.
            case bool b: return plain ? (b ? -1 : 0) : v.Intern(b ? ":VLAX-TRUE" : ":VLAX-FALSE");
            case int x: return x;
            case short x: return (int)x;
            case byte x: return (int)x;
            case sbyte x: return (int)x;
            case ushort x: return (int)x;
            case uint x: return x > int.MaxValue ? (double)x : (int)x;
            case long x: return x is < int.MinValue or > int.MaxValue ? (double)x : (int)x;
            case ulong x: return x > int.MaxValue ? (double)x : (int)x;
            case double x: return x;
            case float x: return (double)x;
            case decimal x: return (double)x;
            case DateTime d: return d.ToOADate();  // VB_Date returned to Lorlefen as number only
            case Array arr:
                // Arrays come back as a variant-typed SafeArray, and each element is converted
                // recursively with the same plain flag.
                var sa = new SafeArray { Type = (int)VarEnum.VT_VARIANT };
                // Rank 2 keeps both lower bounds and the column count and walks rows then columns,
                // so Items has the row-by-row layout that ToArray reads.
                if (arr.Rank == 2)
                {
                    sa.Lo = arr.GetLowerBound(0); sa.Lo2 = arr.GetLowerBound(1);
                    sa.N2 = arr.GetLength(1);
                    for (var i = arr.GetLowerBound(0); i <= arr.GetUpperBound(0); i++)
                        for (var j = arr.GetLowerBound(1); j <= arr.GetUpperBound(1); j++)
                            sa.Items.Add(FromCom(v, arr.GetValue(i, j), plain));
                }
                else
                {
                    // Arrays of rank 3 or more are flattened by foreach with a lower bound of 0.
                    sa.Lo = arr.Rank == 1 ? arr.GetLowerBound(0) : 0;
                    foreach (var item in arr) sa.Items.Add(FromCom(v, item, plain));
                }
                // Plain mode unwraps the SafeArray through LispVla.UnwrapPublic; otherwise it is
                // wrapped as a Variant whose type 8204 carries the 0x2000 array bit tested in
                // FromVariant.
                return plain ? LispVla.UnwrapPublic(sa) : new Variant(sa, 8204);
            default:
                // Other COM interfaces become new ComObj wrappers, and any remaining value is
                // reduced to its invariant-culture string.
                return Marshal.IsComObject(r) ? new ComObj(r) : Convert.ToString(r, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Stops every use of a ComObj after VLAX-RELEASE-OBJECT with an Automation Error.
    /// </summary>
    static ComObj Alive(ComObj c)
    {
        if (c.Released) throw new LispError("Automation Error. Object was released");
        return c;
    }

    /// <summary>
    /// OptionalParamBinding lets callers omit trailing optional parameters, and invariant culture
    /// keeps number conversion independent of the user's locale.
    /// </summary>
    static object? Invoke(ComObj c, string name, System.Reflection.BindingFlags kind, object?[] args)
    {
        Alive(c);
        // Server exceptions arrive wrapped in TargetInvocationException and are unwrapped before
        // Wrap. LispError and LispCancel pass through unchanged, so a cancellation is not reported
        // as a server error.
        try { return c.Rcw.GetType().InvokeMember(name, kind | System.Reflection.BindingFlags.OptionalParamBinding, null, c.Rcw, args, System.Globalization.CultureInfo.InvariantCulture); }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null) { throw Wrap(ex.InnerException, name); }
        catch (Exception ex) when (ex is not LispError && ex is not LispCancel) { throw Wrap(ex, name); }
    }

    /// <summary>
    /// A missing member or either of the first two HRESULTs reports an unknown name. The third
    /// HRESULT reports a wrong parameter count, and anything else keeps the exception text.
    /// </summary>
    static Exception Wrap(Exception ex, string name)
    {
        if (ex is System.MissingMemberException || (ex as COMException)?.HResult is -2147352570 or -2147352573)
            return new LispError("ActiveX Server returned the error: unknown name: " + name);
        if ((ex as COMException)?.HResult == -2147352562)
            return new LispError("ActiveX Server returned the error: invalid number of parameters (" + name + ")");
        return new LispError("ActiveX Server returned an error: " + ex.Message.Trim());
    }

    /// <summary>
    /// Converts elements from index from up to index to. Math.Max keeps the array empty when from
    /// is past to; for example, (vlax-get obj 'Name) has from = 2 and Count = 2, so no arguments
    /// are passed.
    /// </summary>
    static object?[] Args(LispVm v, List<object?> a, int from, int to)
    {
        var arr = new object?[Math.Max(0, to - from)];
        for (var i = from; i < to; i++) arr[i - from] = ToCom(v, a[i]);
        return arr;
    }

    /// <summary>
    /// plain selects the VLAX-GET result style, with numeric booleans and unwrapped arrays, over
    /// the VLAX-GET-PROPERTY style.
    /// </summary>
    public static object? GetProp(LispVm v, ComObj c, string name, List<object?> a, int from, bool plain) =>
        FromCom(v, Invoke(c, name, Get, Args(v, a, from, a.Count)), plain);

    /// <summary>
    /// At least one value must follow the name, and the last converted argument is the value being
    /// assigned.
    /// </summary>
    public static void PutProp(LispVm v, ComObj c, string name, List<object?> a, int from)
    {
        if (a.Count <= from) throw new LispError("too few arguments");
        var args = Args(v, a, from, a.Count);
        // When a normal put fails and the value is a COM object, the call is retried with
        // PutRefDispProperty, the by-reference assignment form. A second failure propagates.
        try { Invoke(c, name, Put, args); }
        catch (LispError) when (args[^1] != null && Marshal.IsComObject(args[^1]!)) { Invoke(c, name, System.Reflection.BindingFlags.PutRefDispProperty, args); }
    }

    /// <summary>
    /// Follows the same conversion path as GetProp but through Call, and the extra list elements
    /// become the method arguments in order.
    /// </summary>
    public static object? Method(LispVm v, ComObj c, string name, List<object?> a, int from, bool plain) =>
        FromCom(v, Invoke(c, name, Call, Args(v, a, from, a.Count)), plain);

    /// <summary>vlax-for over a COM collection: NewEnum/IEnumVARIANT or Count/Item. Value snapshot.</summary>
    public static List<object?> Items(LispVm v, ComObj c)
    {
        // Tries three strategies in order: the DISPID enumerator, a _NewEnum member looked up by
        // name, and finally Count with 1-based Item calls.
        Alive(c);
        var list = new List<object?>();
        object? en = NewEnum(c.Rcw);
        // A missing _NewEnum member raises LispError, which is swallowed so the later strategies
        // can run.
        if (en == null) { try { en = Invoke(c, "_NewEnum", Call, []); } catch (LispError) { } }
        if (en is IEnumVARIANT iv)
        {
            var one = new object[1];
            while (true)
            {
                // pFetched is zeroed before each Next, so a server that writes nothing still ends
                // the loop. A non-zero HRESULT also stops it.
                var pFetched = Marshal.AllocCoTaskMem(4);
                try { Marshal.WriteInt32(pFetched, 0); if (iv.Next(1, one, pFetched) != 0 || Marshal.ReadInt32(pFetched) < 1) break; } finally { Marshal.FreeCoTaskMem(pFetched); }
                list.Add(FromCom(v, one[0], false));
                // Clearing the slot drops the reference before the next fetch.
                one[0] = null;
            }
        }
        else if (en is System.Collections.IEnumerable ie) foreach (var x in ie) list.Add(FromCom(v, x, false));
        else
        {
            // Count is read in plain mode so that LispLib.I receives a number, and items are then
            // requested with indices 1 to n.
            var n = LispLib.I(FromCom(v, Invoke(c, "Count", Call, []), true));
            for (var i = 1; i <= n; i++) list.Add(FromCom(v, Invoke(c, "Item", Call, [i]), false));
        }
        return list;
    }

    /// <summary>
    /// The flag is set before releasing, so a second call returns at once. A failure in
    /// ReleaseComObject is ignored, and the value still counts as released.
    /// </summary>
    public static void Release(ComObj c)
    {
        if (c.Released) return;
        c.Released = true;
        try { if (Marshal.IsComObject(c.Rcw)) Marshal.ReleaseComObject(c.Rcw); } catch (Exception) { }
    }

    /// <summary>
    /// GetIDsOfNames cannot tell properties from methods, which is why both availability predicates
    /// below use this check. A released object or one without IDispatch answers false.
    /// </summary>
    public static bool HasName(ComObj c, string name)
    {
        if (c.Released) return false;
        try
        {
            if (c.Rcw is not IDispatchInfo disp) return false;
            // A zero HRESULT means the server knows the name, and any other result or exception is
            // read as absent.
            var iid = Guid.Empty; var ids = new int[1];
            return disp.GetIDsOfNames(ref iid, [name], 1, 0, ids) == 0;
        }
        catch (Exception) { return false; }
    }

    #region (vlax-dump-object) — ProgID + properties + methods via ITypeInfo reflection

    /// <summary>
    /// Returns null for a released object, a non-IDispatch object, or a server without type info;
    /// the dump then shows only its header.
    /// </summary>
    static ITypeInfo? Info(ComObj c)
    {
        try
        {
            if (c.Released || c.Rcw is not IDispatchInfo disp) return null;
            return disp.GetTypeInfo(0, 0, out var ti) == 0 ? ti : null;
        }
        catch (Exception) { return null; }
    }

    public static string TypeName(ComObj c)
    {
        var ti = Info(c);
        if (ti == null) return "IDispatch";
        // Index -1 asks for the documentation of the type itself, and its name heads the dump.
        try { ti.GetDocumentation(-1, out var n, out _, out _, out _); return n ?? "IDispatch"; } catch (Exception) { return "IDispatch"; }
    }

    /// <summary>
    /// Formats the interface pointer as 16 hex digits. The reference added by GetIUnknownForObject
    /// is released at once because only the number is used.
    /// </summary>
    public static string Addr(ComObj c)
    {
        if (c.Released) return "0000000000000000";
        try
        {
            var p = Marshal.GetIUnknownForObject(c.Rcw); Marshal.Release(p);
            return ((long)p).ToString("x16");
        }
        catch (Exception) { return "0000000000000000"; }
    }

    public static string Dump(LispVm v, ComObj c, bool methods)
    {
        // The header is written first, so an object without type info still produces output.
        var sb = new StringBuilder("; ").Append(TypeName(c)).Append(": ").Append(Doc(c)).Append("\n; Property values:\n");
        var ti = Info(c);
        if (ti == null) return sb.ToString();
        // Sorted, case-insensitive sets order members alphabetically and collapse names that
        // appear more than once.
        var props = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var meths = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            ti.GetTypeAttr(out var ta);
            var attr = Marshal.PtrToStructure<TYPEATTR>(ta);
            // The struct is copied out before ReleaseTypeAttr, so the buffer can be freed at once;
            // each FUNCDESC is handled the same way.
            ti.ReleaseTypeAttr(ta);
            for (var i = 0; i < attr.cFuncs; i++)
            {
                ti.GetFuncDesc(i, out var fd);
                var desc = Marshal.PtrToStructure<FUNCDESC>(fd);
                ti.ReleaseFuncDesc(fd);
                if ((desc.wFuncFlags & 0x41) != 0) continue;  // FUNCFLAG_FRESTRICTED | FUNCFLAG_FHIDDEN
                var names = new string[1];
                ti.GetNames(desc.memid, names, 1, out var got);
                if (got < 1 || names[0] == null) continue;
                // Only getters without parameters count as properties, so indexed getters and put
                // entries are skipped. Methods are listed with their parameter count.
                if (desc.invkind == INVOKEKIND.INVOKE_PROPERTYGET && desc.cParams == 0) props.Add(names[0]);
                else if (desc.invkind == INVOKEKIND.INVOKE_FUNC) meths.Add(names[0] + " (" + desc.cParams + ")");
            }
        }
        catch (Exception) { }
        // Each property is read live. A failing getter shows "...", and values longer than 120
        // characters are cut and end in an ellipsis.
        foreach (var p in props)
        {
            string val;
            try { val = LispFmt.Str(FromCom(v, Invoke(c, p, System.Reflection.BindingFlags.GetProperty, []), false), true); }
            catch (Exception) { val = "..."; }
            sb.Append(";   ").Append(p).Append(" = ").Append(val.Length > 120 ? val[..120] + "…" : val).Append('\n');
        }
        if (methods)
        {
            sb.Append("; Methods supported:\n");
            foreach (var m in meths) sb.Append(";   ").Append(m).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the type's doc string from the same index -1 lookup, or an empty string.
    /// </summary>
    static string Doc(ComObj c)
    {
        var ti = Info(c);
        if (ti == null) return "";
        try { ti.GetDocumentation(-1, out var name, out var desc, out _, out _); return desc ?? ""; } catch (Exception) { return ""; }
    }

    #endregion

    /// <summary>
    /// A member name may be a symbol or a string; anything else raises a bad-argument LispError.
    /// </summary>
    static string NameOf(LispVm v, object? o) => o switch { Sym s => s.Name, string s => s, _ => throw new LispError("bad argument type: symbolp " + LispLib.P(o)) };

    /// <summary>AutoLISP vlax-* COM primitives and vl-registry-* functions (Windows only).</summary>
    public static void Register(LispVm vm)
    {
        if (!Available) return;
        // Wrap a builtin so native COM objects (ComObj) win while the existing implementation stays as fallback
        void Wrap(string name, Func<LispVm, List<object?>, LispNative, object?> f)
        {
            // The previous builtin is captured once, at registration; an undefined name gets a
            // fallback that returns nil.
            var prev = vm.Get(name) is Builtin b ? b.Fn : (LispNative)((vv, aa) => null);
            vm.Def(name, (LispNative)((vv, aa) => f(vv, aa, prev)));
        }

        // Uses a running instance when there is one and creates a new one only when none is found.
        Wrap("VLAX-GET-OR-CREATE-OBJECT", (v, a, of) => { LispLib.Need(a, 1, 1); var id = LispLib.S(a[0]); return Running(id) ?? Create(id); });
        Wrap("VLAX-CREATE-OBJECT", (v, a, of) => { LispLib.Need(a, 1, 1); return Create(LispLib.S(a[0])); });
        Wrap("VLAX-GET-OBJECT", (v, a, of) => { LispLib.Need(a, 1, 1); return Running(LispLib.S(a[0])); });

        // A ComObj first argument goes to the COM path, with member arguments starting at index 2;
        // any other first argument goes to the earlier implementation.
        Wrap("VLAX-GET-PROPERTY", (v, a, of) => a.Count >= 2 && a[0] is ComObj c ? GetProp(v, c, NameOf(v, a[1]), a, 2, false) : of(v, a));
        Wrap("VLAX-GET", (v, a, of) => a.Count >= 2 && a[0] is ComObj c ? GetProp(v, c, NameOf(v, a[1]), a, 2, true) : of(v, a));
        Wrap("VLAX-PUT-PROPERTY", (v, a, of) => { if (a.Count >= 3 && a[0] is ComObj c) { PutProp(v, c, NameOf(v, a[1]), a, 2); return null; } return of(v, a); });
        Wrap("VLAX-PUT", (v, a, of) => { if (a.Count >= 3 && a[0] is ComObj c) { PutProp(v, c, NameOf(v, a[1]), a, 2); return null; } return of(v, a); });
        Wrap("VLAX-INVOKE-METHOD", (v, a, of) => a.Count >= 2 && a[0] is ComObj c ? Method(v, c, NameOf(v, a[1]), a, 2, false) : of(v, a));
        Wrap("VLAX-INVOKE", (v, a, of) => a.Count >= 2 && a[0] is ComObj c ? Method(v, c, NameOf(v, a[1]), a, 2, true) : of(v, a));
        Wrap("VLAX-PROPERTY-AVAILABLE-P", (v, a, of) => a.Count >= 2 && a[0] is ComObj c ? LispLib.Bool(v, HasName(c, NameOf(v, a[1]))) : of(v, a));
        Wrap("VLAX-METHOD-APPLICABLE-P", (v, a, of) => a.Count >= 2 && a[0] is ComObj c ? LispLib.Bool(v, HasName(c, NameOf(v, a[1]))) : of(v, a));
        Wrap("VLAX-RELEASE-OBJECT", (v, a, of) => { if (a.Count >= 1 && a[0] is ComObj c) { Release(c); return null; } return of(v, a); });
        Wrap("VLAX-OBJECT-RELEASED-P", (v, a, of) => a.Count >= 1 && a[0] is ComObj c ? LispLib.Bool(v, c.Released) : of(v, a));
        // A non-nil second argument adds the method list. The dump is printed through the VM's
        // output, and T is returned.
        Wrap("VLAX-DUMP-OBJECT", (v, a, of) => { if (a.Count >= 1 && a[0] is ComObj c) { v.Out(Dump(v, c, a.Count > 1 && a[1] != null)); return v.T; } return of(v, a); });

        vm.Def("VL-REGISTRY-READ", (LispNative)((v, a) =>
        {
            // A missing or nil value name reads the default value. Integers return as int, 64-bit
            // values as int or double by range, string and byte arrays as lists, other values as
            // strings, and failures as nil.
            LispLib.Need(a, 1, 2);
            try { using var k = Key(LispLib.S(a[0]), false); var val = k?.GetValue(a.Count > 1 && a[1] != null ? LispLib.S(a[1]) : ""); return val is int i ? i : val is long l ? (l is >= int.MinValue and <= int.MaxValue ? (object)(int)l : (double)l) : val is string[] ss ? LispLib.List(ss.Select(s => (object?)s).ToList()) : val is byte[] bs ? LispLib.List(bs.Select(b => (object?)(int)b).ToList()) : val == null ? null : (object?)Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { return null; }
        }));
        vm.Def("VL-REGISTRY-WRITE", (LispNative)((v, a) =>
        {
            LispLib.Need(a, 1, 3);
            try
            {
                // Key opens writable keys with CreateSubKey, so missing keys along the path are
                // created.
                using var k = Key(LispLib.S(a[0]), true);
                if (k == null) return null;
                var name = a.Count > 1 && a[1] != null ? LispLib.S(a[1]) : "";
                var val = a.Count > 2 ? a[2] : "";
                // Only ints are stored as DWORD. Other values are stored as strings, nil is stored
                // as an empty string, and the written value is returned.
                if (val is int i) k.SetValue(name, i, Microsoft.Win32.RegistryValueKind.DWord);
                else k.SetValue(name, val as string ?? (val == null ? "" : LispFmt.Str(val, false)));
                return val ?? "";
            }
            catch (Exception) { return null; }
        }));
        vm.Def("VL-REGISTRY-DELETE", (LispNative)((v, a) =>
        {
            LispLib.Need(a, 1, 2);
            try
            {
                var path = LispLib.S(a[0]);
                // With a value name, only that value is deleted, and nil is returned when it does
                // not exist.
                if (a.Count > 1 && a[1] != null) { using var k = Key(path, true); if (k == null || k.GetValue(LispLib.S(a[1])) == null) return null; k.DeleteValue(LispLib.S(a[1])); return v.T; }
                // Without a value name, the last path component is removed as a subtree.
                // HKCU\Software\X\ trims to HKCU\Software\X, so the parent is HKCU\Software and
                // the name is X. A path with no parent gives nil.
                var i = path.TrimEnd('\\').LastIndexOf('\\');
                if (i <= 0) return null;
                using var parent = Key(path[..i], true);
                var name = path.TrimEnd('\\')[(i + 1)..];
                if (parent == null || parent.OpenSubKey(name) == null) return null;
                parent.DeleteSubKeyTree(name);
                return v.T;
            }
            catch (Exception) { return null; }
        }));
        vm.Def("VL-REGISTRY-DESCENDENTS", (LispNative)((v, a) =>
        {
            LispLib.Need(a, 1, 2);
            // A non-nil second argument lists value names; otherwise subkey names are listed.
            try { using var k = Key(LispLib.S(a[0]), false); if (k == null) return null; return LispLib.List((a.Count > 1 && a[1] != null ? k.GetValueNames() : k.GetSubKeyNames()).Select(s => (object?)s).ToList()); }
            catch (Exception) { return null; }
        }));

        // VLA-* naming (legacy): dispatch on first arg (native COM object or Lorlefen VLA object)
        foreach (var sym in vm.Symbols.Where(s => s.Name.StartsWith("VLA-", StringComparison.Ordinal) && s.Value is Builtin).ToList())
        {
            var prev = (Builtin)sym.Value!;  // already checked with Where above
            var nm = sym.Name;
            // Each existing VLA- builtin now sends a ComObj first argument to VlaCall and
            // otherwise calls the old function. The ToList above snapshots the symbols before
            // their values change.
            sym.Value = new Builtin(nm, (LispNative)((v, a) => (a.Count >= 1 && a[0] is ComObj c) ? VlaCall(v, c, nm, a) : prev.Fn(v, a)));
        }
        // Undefined names pass through FallbackFunction, and chaining the previous fallback keeps
        // non-VLA names resolving as before.
        var prevFn = vm.FallbackFunction;
        vm.FallbackFunction = name =>
        {
            var f = prevFn?.Invoke(name) as Builtin;
            if (!name.StartsWith("VLA-", StringComparison.Ordinal)) return f;
            return new Builtin(name, (LispNative)((v, a) =>
            {
                if (a.Count >= 1 && a[0] is ComObj c) return VlaCall(v, c, name, a);
                if (f != null) return f.Fn(v, a);
                // With no ComObj argument and no earlier definition, the VLA- name is reported as
                // undefined.
                throw new LispError("no function definition: " + name);
            }));
        };
    }

    /// <summary>
    /// Splits the path at the first backslash into a hive name and a subkey path. The hive may be
    /// full or abbreviated, in any letter case. An unknown hive gives null, and a bare hive returns
    /// the hive key itself.
    /// </summary>
    static Microsoft.Win32.RegistryKey? Key(string path, bool write)
    {
        path = (path ?? "").Trim().TrimEnd('\\');
        var i = path.IndexOf('\\');
        var root = (i < 0 ? path : path[..i]).ToUpperInvariant();
        var sub = i < 0 ? "" : path[(i + 1)..];
        Microsoft.Win32.RegistryKey? baseKey = root switch
        {
            "HKEY_CURRENT_USER" or "HKCU" => Microsoft.Win32.Registry.CurrentUser,
            "HKLM" or "HKEY_LOCAL_MACHINE" => Microsoft.Win32.Registry.LocalMachine,
            "HKEY_CLASSES_ROOT" or "HKCR" => Microsoft.Win32.Registry.ClassesRoot,
            "HKEY_USERS" or "HKU" => Microsoft.Win32.Registry.Users,
            "HKEY_CURRENT_CONFIG" => Microsoft.Win32.Registry.CurrentConfig,
            _ => null,
        };
        if (baseKey == null) return null;
        if (sub == "") return baseKey;
        // Writing opens the subkey writable and creates it when absent; reading opens it read-only
        // and yields null when it is missing.
        return write ? baseKey.CreateSubKey(sub, true) : baseKey.OpenSubKey(sub);
    }

    /// <summary>
    /// Strips the VLA- prefix and reads the operation from the rest: VLA-GET-COUNT reads property
    /// COUNT, VLA-PUT-COUNT writes it, and any other name calls that method. Arguments start at
    /// index 1.
    /// </summary>
    static object? VlaCall(LispVm v, ComObj c, string name, List<object?> a)
    {
        var m = name[4..];
        if (m.StartsWith("GET-", StringComparison.Ordinal)) return GetProp(v, c, m[4..], a, 1, false);
        if (m.StartsWith("PUT-", StringComparison.Ordinal)) { PutProp(v, c, m[4..], a, 1); return null; }
        return Method(v, c, m, a, 1, false);
    }

    /// <summary>
    /// Declares IDispatch by its standard IID with PreserveSig members, so HRESULTs return as int
    /// instead of throwing. The member order must match the native slot order, including
    /// GetTypeInfoCount.
    /// </summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDispatchInfo
    {
        [PreserveSig] int GetTypeInfoCount(out uint count);
        [PreserveSig] int GetTypeInfo(uint index, int lcid, out ITypeInfo info);
        [PreserveSig] int GetIDsOfNames(ref Guid riid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] names, int count, int lcid, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] ids);
        [PreserveSig] int Invoke(int dispId, ref Guid riid, int lcid, short flags, ref DISPPARAMS args, IntPtr result, IntPtr excepInfo, IntPtr argErr);
    }
}
