using ACadSharp;

namespace Dalmerix.Studio.Lisp;

public static partial class LispVla
{
    private sealed partial class AutomationHandlers
    {
        /// <summary>vlax-invoke / vlax-invoke-method: (obj method args…) runs vla-method on obj;
        /// plain (vlax-invoke) unwraps the result as vlax-get does.</summary>
        internal object InvokeMethod(LispVm v, List<object> a, bool plain)
        {
            LispLib.Need(a, 2);
            string name = a[1] is Sym s ? s.Name : LispLib.S(a[1]).ToUpperInvariant();
            var args = new List<object> { a[0] };
            args.AddRange(a.Skip(2));
            var r = v.Apply(v.Intern("VLA-" + name), args);
            return plain ? Unwrap(r) : r;
        }

        /// <summary>vlax-ldata-list (dict): the (key . value) pairs stored under dict.</summary>
        internal object ListDataByPrefix(LispVm v, List<object> a)
        {
            LispLib.Need(a, 1, 2);
            string prefix = LispFmt.Str(a[0], true) + "|";
            return LispLib.List(ldata.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(kv => (object)new Cons(kv.Key[prefix.Length..], kv.Value)).ToList());
        }

        /// <summary>vlax-ldata-test: every LISP value can be stored as ldata here.</summary>
        internal object ReturnTrue(LispVm v, List<object> a) { LispLib.Need(a, 1, 1); return v.T; }

        /// <summary>vla-GetInterfaceObject: only the ObjectDBX document, which opens drawings without the editor.</summary>
        internal object CreateAutomationObject(LispVm v, List<object> a)
        {
            LispLib.Need(a, 2, 2);
            string id = LispLib.S(Unwrap(a[1]));
            if (!id.StartsWith("ObjectDBX.AxDbDocument", StringComparison.OrdinalIgnoreCase))
                throw new LispError("Automation Error. Problem in loading application: " + id);
            return new VlaObject(null, "DOC", new DbxDoc());
        }

        /// <summary>vla-Close of an ObjectDBX document: forgets the drawing it opened.</summary>
        internal object CloseDocument(LispVm v, List<object> a)
        {
            LispLib.Need(a, 1, 2);
            if ((a[0] as VlaObject)?.Tag is DbxDoc d) { d.Doc = null; d.Path = null; }
            return null;
        }

        /// <summary>vla-SetRGB (color r g b).</summary>
        internal object SetColorRgb(LispVm v, List<object> a)
        {
            LispLib.Need(a, 4, 4);
            var cb = (a[0] as VlaObject)?.Tag as ColorBox ?? throw new LispError("bad argument type: AcCmColor " + LispLib.P(a[0]));
            cb.Color = new Color((byte)LispLib.I(Unwrap(a[1])), (byte)LispLib.I(Unwrap(a[2])), (byte)LispLib.I(Unwrap(a[3])));
            return null;
        }

        /// <summary>Methods with nothing to do in this program (colour books, gradients, hatch
        /// evaluation, block reset, plot device refresh and preview).</summary>
        internal object DoNothing(LispVm v, List<object> a) => null;
        internal object DoNothingAlt(LispVm v, List<object> a) => null;
        internal object DoNothingOther(LispVm v, List<object> a) => null;
        internal object DoNothingMore(LispVm v, List<object> a) => null;
        internal object DoNothingLast(LispVm v, List<object> a) => null;
        internal object DoNothingEnd(LispVm v, List<object> a) => null;

        internal object ConvertToStaticBlockUnsupported(LispVm v, List<object> a) =>
            throw new LispError("vla-ConvertToStaticBlock: chưa hỗ trợ");

        /// <summary>vla-GetExtensionDictionary (obj): the object's extension dictionary, made on first add.</summary>
        internal object WrapXDict(LispVm v, List<object> a) { LispLib.Need(a, 1, 1); return new VlaObject(null, "XDICT", ObjOf(a[0])); }

        /// <summary>vla-AddXRecord (dict name).</summary>
        internal object AddXrecord(LispVm v, List<object> a)
        {
            LispLib.Need(a, 2, 2);
            return AddDictionaryObject(v, new List<object> { a[0], a[1], "AcDbXrecord" });
        }
    }
}
