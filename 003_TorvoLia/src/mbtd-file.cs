/*
 * Saves and loads a free-layout plan (PgFree) and its file metadata (MbtdDoc / MbFile) as indented
 * JSON text, and defines plain holders for plan-symbol geometry. Load runs Parse to turn text into
 * dictionaries, lists, doubles, strings and bools. To then maps those onto typed objects by
 * reflection, and Load records the file's identity plus the raw Struct, Extra and unknown root
 * keys on MbFile. Save renders objects back through Write, replays that raw data and increments
 * Rev only when the content signature differs from MbFile.Base. Load and Save both set Base, so
 * Changed only means something after one of them has run.
 */
namespace TorvoLia {
    using System; using System.Collections; using System.Reflection;
    using System.IO; using System.Collections.Generic; using System.Diagnostics;
    using System.Globalization; using System.Linq; using System.Security.Cryptography;
    using System.Text; using System.Timers;

    // ===== FILE .mbtd =====
    // JSON tự viết, không dùng JavaScriptSerializer. Nhóm gốc: Dalmerix/Ver/Id/Rev/Saved/By/
    // Opt/Free/Lot/Look/Struct/Extra. Khoá lạ ở tầng gốc, trong Extra (dạng lồng) và ở
    // More của từng đối tượng được giữ nguyên khi lưu lại. File có Ver mới hơn ⇒ chỉ đọc.
    public static class PlanStore {
        public const string Ext = ".mbtd";
        /// <summary>
        /// Save always stamps this value; Load marks any file with a higher Ver as read-only.
        /// </summary>
        public const int FormatVer = 2;
        public static string Tool = "MBTD";
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Root keys handled explicitly by Load and Save; every other root key is kept in file.Root
        /// on load and written back after these groups on save.
        /// </summary>
        static readonly string[] Known = { "Dalmerix", "Ver", "Id", "Rev", "Saved", "By", "Opt", "Free", "Lot", "Look", "Struct", "Extra" };

        public static string Save(PgFree e, Dictionary<string, string> extra) {
            // With keepFileExtra false, only the nested (object or array) entries of the file's
            // Extra survive. Scalar entries are expected to come back through extra, because Load
            // copies them there.
            return Save(e, extra, false);
        }

        /// <summary>
        /// Mutates e.Doc, creating it if null, and its MbFile (Rev, Base, By, Ver) and returns the
        /// full file text; nothing is written to disk here.
        /// </summary>
        public static string Save(PgFree e, Dictionary<string, string> extra, bool keepFileExtra) {
            if (e.Doc == null) { e.Doc = new MbtdDoc(); }
            MbtdDoc doc = e.Doc;
            MbFile file = doc.F;
            // Thrown before Rev or Base is touched, so a read-only document keeps the baseline it
            // was loaded with.
            if (file.ReadOnly) { throw new MbtdReadOnlyException(file.Why ?? "file chỉ đọc"); }
            // Options are stored as their own serialized string, not as a JSON object; null
            // options give "", which Load treats as absent and replaces with defaults.
            string opt = e.O != null ? e.O.Save() : "";
            string free = Json(e, 1);
            string lot = doc.Lot != null ? Json(doc.Lot, 1) : null;
            string look = doc.Look != null && !doc.Look.IsEmpty ? Json(doc.Look, 1) : null;
            // The signature covers only opt, free, lot and look, so edits confined to Struct,
            // Extra or unknown keys do not raise Rev. Example: two saves with no edits keep Rev
            // at, say, 5; moving a box makes sig differ and Rev becomes 6.
            string sig = Sig(opt, free, lot, look);
            // Storing the new signature makes Changed return false right after a save.
            if (sig != file.Base) { file.Rev++; file.Base = sig; }
            file.By = Tool;
            file.Ver = FormatVer;

            var sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            Prop(sb, ref first, "Dalmerix", "MBTD");
            Prop(sb, ref first, "Ver", FormatVer);
            Prop(sb, ref first, "Id", file.Id);
            Prop(sb, ref first, "Rev", file.Rev);
            // Local time at minute precision; it is not part of the signature, so a new stamp
            // alone never raises Rev.
            Prop(sb, ref first, "Saved", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI));
            Prop(sb, ref first, "By", file.By);
            Prop(sb, ref first, "Opt", opt);
            // Free, Lot and Look were already rendered at indent 1 above, so only the key is
            // written here and the text is appended as is.
            Key(sb, ref first, "Free");
            sb.Append(free);
            if (lot != null) { Key(sb, ref first, "Lot"); sb.Append(lot); }
            if (look != null) { Key(sb, ref first, "Look"); sb.Append(look); }
            if (doc.Struct != null) {
                Key(sb, ref first, "Struct");
                // Struct chưa sửa ⇒ ghi lại đúng bản gốc đọc được
                if (file.StructRaw != null && (object)doc.Struct == (object)file.StructParsed) { Write(sb, file.StructRaw, 1); }
                else { Write(sb, doc.Struct, 1); }
            }
            // Null means neither the file nor the caller has Extra data worth writing, and the
            // group is left out.
            var ex = ExtraOut(file.ExtraRaw, extra, keepFileExtra);
            if (ex != null) { Key(sb, ref first, "Extra"); Write(sb, ex, 1); }
            if (file.Root != null) {
                foreach (var kv in file.Root) {
                    // The value is whatever Parse produced (dictionary, list, double, string, bool
                    // or null) and goes back out through Write unchanged.
                    if (Array.IndexOf(Known, kv.Key) < 0) { Prop(sb, ref first, kv.Key, kv.Value); }
                }
            }
            // Closing brace of the root object sits on its own line at column 0.
            NL(sb, 0);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Builds the Extra object to write: raw entries come first (all of them if keep, otherwise
        /// only nested ones), then caller entries override them, and a null caller value deletes
        /// the key. Example: raw {a:"1", b:{…}}, extra {a:"2", c:null}, keep false gives {b:{…},
        /// a:"2"}. A non-null but empty extra with no raw yields an empty object.
        /// </summary>
        static Dictionary<string, object> ExtraOut(Dictionary<string, object> raw, Dictionary<string, string> extra, bool keep) {
            if (extra == null && (raw == null || (!keep && !raw.Values.Any(IsStructured)))) { return null; }
            var res = new Dictionary<string, object>();
            if (raw != null) {
                foreach (var kv in raw) {
                    if (keep || IsStructured(kv.Value)) { res[kv.Key] = kv.Value; }
                }
            }
            if (extra != null) {
                foreach (var kv in extra) {
                    if (kv.Value == null) { res.Remove(kv.Key); }
                    else { res[kv.Key] = kv.Value; }
                }
            }
            return res;
        }

        /// <summary>
        /// Parsed JSON objects and arrays arrive as Dictionary and List and match here; strings,
        /// doubles and bools do not.
        /// </summary>
        static bool IsStructured(object v) {
            return v is IDictionary || v is IList;
        }

        /// <summary>
        /// Throws FormatException for malformed or foreign text. Otherwise returns the plan with
        /// Doc attached, null collections filled and Base set so Changed starts out false. extra
        /// receives only the scalar Extra entries as invariant strings, and saved receives the
        /// Saved stamp or "".
        /// </summary>
        public static PgFree Load(string text, PgOpt def, out Dictionary<string, string> extra, out string saved) {
            extra = new Dictionary<string, string>();
            saved = "";
            // A JSON root that is not an object becomes null here and is rejected just below.
            var root = Parse(text) as Dictionary<string, object>;
            // A file without Dalmerix is still accepted as long as it has Free; only a Dalmerix naming
            // another tool is rejected.
            if (root == null || !root.ContainsKey("Free") || (root.ContainsKey("Dalmerix") && root["Dalmerix"] as string != "MBTD")) {
                throw new FormatException("không phải file bố trí MBTD của Dalmerix");
            }
            // Mapped field by field through To, which ignores unknown fields (or keeps them in
            // More) and leaves a field at its default when its value fails to convert.
            var free = (PgFree)To(typeof(PgFree), root["Free"]);
            var doc = new MbtdDoc();
            free.Doc = doc;
            MbFile file = doc.F;
            object val;
            // Numbers always parse as double, so Ver is rounded; a missing or non-numeric Ver
            // counts as 1.
            file.Ver = root.TryGetValue("Ver", out val) && val is double ? (int)Math.Round((double)val) : 1;
            // Read-only is only a flag here: the plan still loads fully, and Save refuses it later
            // with Why as the message.
            if (file.Ver > FormatVer) {
                file.ReadOnly = true;
                file.Why = "File từ phiên bản Dalmerix mới hơn (định dạng MBTD bản " + file.Ver.ToString(CI)
                    + ", bản đang chạy hiểu tới bản " + FormatVer.ToString(CI)
                    + ") — chỉ mở để xem, không lưu đè được. Cập nhật Dalmerix / app để sửa file này.";
            }
            // A missing or empty Id leaves file.Id as MbFile initialized it.
            if (root.TryGetValue("Id", out val) && val is string && ((string)val).Length > 0) { file.Id = (string)val; }
            if (root.TryGetValue("Rev", out val) && val is double) { file.Rev = (long)Math.Round((double)val); }
            if (root.TryGetValue("By", out val) && val is string) { file.By = (string)val; }
            if (root.TryGetValue("Lot", out val) && val is Dictionary<string, object>) { doc.Lot = (MbLot)To(typeof(MbLot), val); }
            if (root.TryGetValue("Look", out val) && val is Dictionary<string, object>) { doc.Look = (MbLook)To(typeof(MbLook), val); }
            if (root.TryGetValue("Struct", out val) && val is Dictionary<string, object>) {
                file.StructRaw = val;
                // If Struct fails to map, an empty MbStruct stands in. StructParsed points at that
                // same object, so Save still writes the raw Struct back unchanged.
                try { doc.Struct = (MbStruct)To(typeof(MbStruct), val); }
                catch { doc.Struct = null; }
                // Save compares doc.Struct to this reference, so Struct changes are only written
                // once doc.Struct is replaced by a different object.
                file.StructParsed = doc.Struct;
                if (doc.Struct == null) { doc.Struct = file.StructParsed = new MbStruct(); }
            }
            // Every key outside Known is kept verbatim for Save to re-emit.
            foreach (var kv in root) {
                if (Array.IndexOf(Known, kv.Key) < 0) {
                    if (file.Root == null) { file.Root = new Dictionary<string, object>(); }
                    file.Root[kv.Key] = kv.Value;
                }
            }
            string opt = root.ContainsKey("Opt") ? root["Opt"] as string : null;
            // Without a usable Opt string, a clone of the default is used (def, or
            // PgOpt.Typical(3, true) when def is null); with one, PgOpt.Parse receives that same
            // default.
            free.O = !string.IsNullOrEmpty(opt) ? PgOpt.Parse(opt, def ?? PgOpt.Typical(3, true)) : (def ?? PgOpt.Typical(3, true)).Clone();
            // Null collections are replaced so later code can iterate floors, boxes, openings,
            // walls and furniture without null checks.
            if (free.Grid == null) { free.Grid = new PgGrid(); }
            if (free.Cuts == null) { free.Cuts = new List<PgCut>(); }
            if (free.Floors == null) { free.Floors = new List<PgFreeFloor>(); }
            foreach (var fl in free.Floors) {
                if (fl.Boxes == null) { fl.Boxes = new List<PgBox>(); }
                if (fl.Opens == null) { fl.Opens = new List<PgFreeOpen>(); }
                if (fl.Hide == null) { fl.Hide = new List<double[]>(); }
                if (fl.Walls == null) { fl.Walls = new List<PgWallT>(); }
                foreach (var box in fl.Boxes) {
                    if (box.Furn == null) { box.Furn = new List<PgFurn>(); }
                }
            }
            // Highest box Id across all floors, or 0 with no floors or no boxes. Example: floors
            // with Ids {3, 7} and {} give 7, so a Next of 5 becomes 8. Next is only ever raised,
            // never lowered.
            int maxId = free.Floors.Max(fl => (int?)fl.Boxes.Select(bx => bx.Id).DefaultIfEmpty(0).Max()).GetValueOrDefault();
            if (free.Next <= maxId) { free.Next = maxId + 1; }
            // Scalar Extra entries are exposed through extra (a double 2.5 becomes "2.5"). Nested
            // ones are reachable only through ExtraRaw, and ExtraOut writes them back.
            if (root.ContainsKey("Extra")) {
                var raw = root["Extra"] as Dictionary<string, object>;
                if (raw != null) {
                    file.ExtraRaw = raw;
                    foreach (var kv in raw) {
                        if (kv.Value != null && !IsStructured(kv.Value)) { extra[kv.Key] = Convert.ToString(kv.Value, CI); }
                    }
                }
            }
            if (root.ContainsKey("Saved")) { saved = root["Saved"] as string ?? ""; }
            // If door normalization throws, the plan is still returned, with DoorVer set to 1.
            try { PlanGen.FreeOwnDoors(free); }
            catch { free.DoorVer = 1; }
            // The baseline is taken after defaults and door normalization, so a freshly loaded
            // plan reports no change even if that filling altered its rendered text.
            file.Base = Sig(free.O.Save(), Json(free, 1), doc.Lot != null ? Json(doc.Lot, 1) : null,
                doc.Look != null && !doc.Look.IsEmpty ? Json(doc.Look, 1) : null);
            return free;
        }

        // Nhà mới: danh tính/Rev mới, giữ phần lạ của file
        public static void NewHouse(PgFree e) {
            // Replaces the file identity with a fresh MbFile but carries over unknown root keys,
            // raw Extra and both Struct references. Base is not copied over.
            if (e.Doc == null) { e.Doc = new MbtdDoc(); return; }
            MbFile old = e.Doc.F;
            var file = new MbFile();
            file.Root = old.Root;
            file.ExtraRaw = old.ExtraRaw;
            file.StructRaw = old.StructRaw;
            file.StructParsed = old.StructParsed;
            e.Doc.F = file;
        }

        public static List<double[]> LotOf(PgFree e, IDictionary<string, string> extra) {
            // Prefers the document's lot polygon when it has at least 3 points. Otherwise it falls
            // back to the "lot" entry in extra, read by MbLot.FromExtra, and returns null when
            // neither exists.
            if (e != null && e.Doc != null && e.Doc.Lot != null && e.Doc.Lot.Poly != null && e.Doc.Lot.Poly.Count >= 3) { return e.Doc.Lot.Poly; }
            string s;
            if (extra == null || !extra.TryGetValue("lot", out s)) { return null; }
            return MbLot.FromExtra(s);
        }

        public static MbLook LookOf(PgFree e, IDictionary<string, string> extra) {
            // Uses the document's Look unless it is missing or empty, in which case it is rebuilt
            // from extra.
            if (e != null && e.Doc != null && e.Doc.Look != null && !e.Doc.Look.IsEmpty) { return e.Doc.Look; }
            return MbLook.FromExtra(extra);
        }

        public static bool Changed(PgFree e) {
            if (e == null || e.Doc == null) { return false; }
            MbtdDoc doc = e.Doc;
            // Recomputes the signature exactly as Save does and compares it with the baseline;
            // returns false when there is no Doc.
            return Sig(e.O != null ? e.O.Save() : "", Json(e, 1), doc.Lot != null ? Json(doc.Lot, 1) : null,
                doc.Look != null && !doc.Look.IsEmpty ? Json(doc.Look, 1) : null) != doc.F.Base;
        }

        // FNV-1a 64 bit + độ dài
        static string Sig(string opt, string free, string lot, string look) {
            // The separator characters keep part boundaries in the hash, so opt "ab" + free "c"
            // differs from "a" + "bc"; a null lot or look counts as empty. n counts every hashed
            // char, separators included.
            ulong h = 1469598103934665603UL;
            long n = 0;
            foreach (var part in new[] { opt, "\u0001", free, "\u0002", lot ?? "", "\u0003", look ?? "" }) {
                foreach (char ch in part) { h ^= ch; h *= 1099511628211UL; n++; }
            }
            // Result has the form 16 lowercase hex digits, a colon, then the decimal length.
            return h.ToString("x16", CI) + ":" + n.ToString(CI);
        }

        static string Json(object v, int ind) {
            var sb = new StringBuilder();
            Write(sb, v, ind);
            return sb.ToString();
        }

        /// <summary>
        /// Always indents at level 1, so it only suits root-level properties; the caller writes the
        /// value after the colon.
        /// </summary>
        static void Key(StringBuilder sb, ref bool first, string k) {
            if (!first) { sb.Append(','); }
            first = false;
            NL(sb, 1);
            Str(sb, k);
            sb.Append(':');
        }

        static void Prop(StringBuilder sb, ref bool first, string k, object v) {
            Key(sb, ref first, k);
            Write(sb, v, 1);
        }

        static bool Num(object x) {
            // Used only to decide whether a parsed list of numbers is written on one line.
            return x is double || x is int || x is long || x is float || x is decimal || x is short;
        }

        /// <summary>
        /// Public instance fields that are not readonly, not const and not marked MbSkip. Write and
        /// To both use this same set, so written and read shapes match; properties are never
        /// serialized.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type t) {
            return t.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(fi => !fi.IsInitOnly && !fi.IsLiteral && !fi.IsDefined(typeof(MbSkipAttribute), false));
        }

        /// <summary>
        /// Order of checks matters: string must come before IEnumerable, and IDictionary before
        /// IEnumerable, or strings and maps would be written as arrays.
        /// </summary>
        static void Write(StringBuilder sb, object v, int ind) {
            if (v == null) { sb.Append("null"); return; }
            Type t = v.GetType();
            if (v is string) { Str(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double) {
                double d = (double)v;
                // "R" keeps the exact double value. NaN and infinities become null, and To turns
                // null back into NaN for double fields.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CI));
                return;
            }
            // Non-double numbers, including float, use plain invariant formatting rather than "R".
            if (v is int || v is long || v is short || v is float || v is decimal) { sb.Append(Convert.ToString(v, CI)); return; }
            if (v is IDictionary) {
                sb.Append('{');
                bool firstEntry = true;
                foreach (DictionaryEntry de in (IDictionary)v) {
                    if (!firstEntry) { sb.Append(','); }
                    firstEntry = false;
                    NL(sb, ind + 1);
                    Str(sb, Convert.ToString(de.Key, CI));
                    sb.Append(':');
                    Write(sb, de.Value, ind + 1);
                }
                NL(sb, ind);
                sb.Append('}');
                return;
            }
            if (v is IEnumerable) {
                sb.Append('[');
                bool firstItem = true;
                // mảng số ghi trên một dòng
                bool flatNums = t == typeof(double[]) || t == typeof(List<double>) || (v is List<object> && ((List<object>)v).All(Num));
                foreach (object item in (IEnumerable)v) {
                    if (!firstItem) { sb.Append(','); }
                    firstItem = false;
                    if (!flatNums) { NL(sb, ind + 1); }
                    Write(sb, item, ind + 1);
                }
                // An empty list is written as [] with no line break.
                if (!flatNums && !firstItem) { NL(sb, ind); }
                sb.Append(']');
                return;
            }
            sb.Append('{');
            bool first = true;
            // Types implementing IMbOmitNull drop every null field; MbOmitEmpty drops only the
            // marked field when it is null, an empty collection or an IMbEmpty that reports empty.
            bool omitNull = v is IMbOmitNull;
            var names = new HashSet<string>();
            foreach (var fi in Fields(t)) {
                object val = fi.GetValue(v);
                names.Add(fi.Name);
                if (omitNull && val == null) { continue; }
                if (fi.IsDefined(typeof(MbOmitEmptyAttribute), false)
                    && (val == null || (val is ICollection && ((ICollection)val).Count == 0) || (val is IMbEmpty && ((IMbEmpty)val).IsEmpty))) { continue; }
                if (!first) { sb.Append(','); }
                first = false;
                NL(sb, ind + 1);
                Str(sb, fi.Name);
                sb.Append(':');
                Write(sb, val, ind + 1);
            }
            // More entries are appended after the fields, skipping any name that matches a field
            // (even one omitted above) so no key is written twice.
            var more = v as MbMore;
            if (more != null && more.More != null) {
                foreach (var kv in more.More) {
                    if (names.Contains(kv.Key)) { continue; }
                    if (!first) { sb.Append(','); }
                    first = false;
                    NL(sb, ind + 1);
                    Str(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value, ind + 1);
                }
            }
            NL(sb, ind);
            sb.Append('}');
        }

        static void NL(StringBuilder sb, int ind) {
            sb.Append('\n');
            // Indentation is two spaces per level, capped at 40 spaces.
            sb.Append(' ', Math.Min(40, ind * 2));
        }

        static void Str(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char ch in s) {
                if (ch == '"') { sb.Append("\\\""); }
                else if (ch == '\\') { sb.Append("\\\\"); }
                else if (ch == '\n') { sb.Append("\\n"); }
                else if (ch == '\r') { sb.Append("\\r"); }
                else if (ch == '\t') { sb.Append("\\t"); }
                else if (ch < ' ') { sb.Append("\\u" + ((int)ch).ToString("x4", CI)); }
                else { sb.Append(ch); }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Returns Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool or
        /// null; anything but whitespace after the value throws.
        /// </summary>
        public static object Parse(string s) {
            int i = 0;
            object v = Val(s, ref i);
            Ws(s, ref i);
            if (i < s.Length) { throw new FormatException("thừa ký tự ở vị trí " + i.ToString()); }
            return v;
        }

        static void Ws(string s, ref int i) {
            // A byte-order mark is skipped like whitespace, so files with a BOM still parse.
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) { i++; }
        }

        /// <summary>
        /// Recursive descent parser: each call skips whitespace, reads one value and leaves i just
        /// after it.
        /// </summary>
        static object Val(string s, ref int i) {
            Ws(s, ref i);
            if (i >= s.Length) { throw new FormatException("hết file giữa chừng"); }
            char ch = s[i];
            if (ch == '{') {
                var obj = new Dictionary<string, object>();
                i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                while (true) {
                    Ws(s, ref i);
                    // A key that is not a string makes this cast throw InvalidCastException rather
                    // than FormatException.
                    string key = (string)Val(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') { throw new FormatException("thiếu ':' ở vị trí " + i.ToString()); }
                    i++;
                    // With a duplicate key, the later value replaces the earlier one.
                    obj[key] = Val(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ',') { break; }
                    i++;
                }
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                throw new FormatException("thiếu '}' ở vị trí " + i.ToString());
            }
            if (ch == '[') {
                var arr = new List<object>();
                i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return arr; }
                while (true) {
                    arr.Add(Val(s, ref i));
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ',') { break; }
                    i++;
                }
                if (i < s.Length && s[i] == ']') { i++; return arr; }
                throw new FormatException("thiếu ']' ở vị trí " + i.ToString());
            }
            if (ch == '"') {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"') {
                    if (s[i] == '\\' && i + 1 < s.Length) {
                        char esc = s[i + 1];
                        i += 2;
                        if (esc == 'n') { sb.Append('\n'); }
                        else if (esc == 'r') { sb.Append('\r'); }
                        else if (esc == 't') { sb.Append('\t'); }
                        else if (esc == 'b') { sb.Append('\b'); }
                        else if (esc == 'f') { sb.Append('\f'); }
                        else if (esc == 'u' && i + 4 <= s.Length) {
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CI));
                            i += 4;
                        }
                        else { sb.Append(esc); }
                    } else {
                        sb.Append(s[i++]);
                    }
                }
                i++;
                return sb.ToString();
            }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return true; }
            if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return null; }
            int end = i;
            // Every number becomes a double: the scan collects sign, digit, dot and exponent
            // characters and double.Parse validates them, so "-1.5e3" gives -1500.
            while (end < s.Length && "+-0123456789.eE".IndexOf(s[end]) >= 0) { end++; }
            if (end == i) { throw new FormatException("ký tự lạ '" + ch.ToString() + "' ở vị trí " + i.ToString()); }
            double num = double.Parse(s.Substring(i, end - i), NumberStyles.Float, CI);
            i = end;
            return num;
        }

        /// <summary>
        /// Converts a parsed value to type t. Null becomes NaN for double, the default for other
        /// value types and null for reference types; a non-list for an array or List type gives an
        /// empty one.
        /// </summary>
        static object To(Type t, object v) {
            if (v == null) {
                if (t == typeof(double)) { return double.NaN; }
                return t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            if (t == typeof(object)) { return v; }
            if (t == typeof(string)) { return Convert.ToString(v, CI); }
            if (t == typeof(double)) { return Convert.ToDouble(v, CI); }
            // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            if (t == typeof(int)) { return (int)Math.Round(Convert.ToDouble(v, CI)); }
            if (t == typeof(long)) { return (long)Math.Round(Convert.ToDouble(v, CI)); }
            // Accepts a real bool or any number, where non-zero means true.
            if (t == typeof(bool)) { return v is bool ? (bool)v : Convert.ToDouble(v, CI) != 0d; }
            if (t == typeof(float)) { return (float)Convert.ToDouble(v, CI); }
            var list = v as List<object>;
            if (t.IsArray) {
                Type et = t.GetElementType();
                if (list == null) { return Array.CreateInstance(et, 0); }
                Array arr = Array.CreateInstance(et, list.Count);
                for (int i = 0; i < list.Count; i++) { arr.SetValue(To(et, list[i]), i); }
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                Type et = t.GetGenericArguments()[0];
                var res = (IList)Activator.CreateInstance(t);
                if (list != null) {
                    foreach (object item in list) { res.Add(To(et, item)); }
                }
                return res;
            }
            var dict = v as Dictionary<string, object>;
            // Only dictionaries keyed by string are mapped this way; other dictionary types fall
            // through to field mapping.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) && t.GetGenericArguments()[0] == typeof(string)) {
                Type vt = t.GetGenericArguments()[1];
                var res = (IDictionary)Activator.CreateInstance(t);
                if (dict != null) {
                    foreach (var kv in dict) { res[kv.Key] = To(vt, kv.Value); }
                }
                return res;
            }
            // Other types need a parameterless constructor. Fields missing from the JSON keep
            // their constructor values, and a field that fails to convert is skipped silently.
            object obj = Activator.CreateInstance(t);
            if (dict == null) { return obj; }
            var names = new HashSet<string>();
            foreach (var fi in Fields(t)) {
                names.Add(fi.Name);
                object raw;
                if (dict.TryGetValue(fi.Name, out raw)) {
                    try { fi.SetValue(obj, To(fi.FieldType, raw)); }
                    catch { }
                }
            }
            // khoá không biết ⇒ giữ ở More để ghi lại
            var more = obj as MbMore;
            if (more != null) {
                foreach (var kv in dict) {
                    if (names.Contains(kv.Key)) { continue; }
                    if (more.More == null) { more.More = new Dictionary<string, object>(); }
                    more.More[kv.Key] = kv.Value;
                }
            }
            return obj;
        }
    }

    public class PlanSymPath {
        public string Style;
        public bool Closed;
        public double[] XY;
        /// <summary>
        /// Fill styles are exactly "m", "k", "g" or any style beginning with "#"; a two-character
        /// style whose second character is '-' is dashed.
        /// </summary>
        public bool IsFill { get { return Style == "m" || Style == "k" || Style == "g" || Style.StartsWith("#"); } }
        public bool Dashed { get { return Style.Length == 2 && Style[1] == '-'; } }
    }

    public class PlanSymSolid {
        public double Z0, Z1;
        public string Color;
        public List<double[]> Rings;
    }

    public class PlanSymSample {
        public double W, D, OX, OY;
        public bool Fixed;
        public string Props, PropsKey, Fam;
        public string ModelId {
            get {
                // 32-bit FNV-1a over the UTF-8 bytes of Fam + "|" + Props, giving 8 hex digits. It
                // is recomputed on each read, so equal Fam and Props give equal ids; PropsKey and
                // sizes play no part.
                uint h = 2166136261; foreach (var b in Encoding.UTF8.GetBytes(Fam + "|" + Props)) { h = (h ^ b) * 16777619; }
                return h.ToString("x8");
            }
        }
        internal readonly List<PlanSymSolid> Solid = new List<PlanSymSolid>();

        /// <summary>
        /// Styles, Closed, Raw and Circle are parallel lists indexed together; Flat reads Raw,
        /// Circle and Closed at the same index, so they must grow in step.
        /// </summary>
        internal readonly List<string> Styles = new List<string>();
        internal readonly List<bool> Closed = new List<bool>();
        internal readonly List<double[]> Raw = new List<double[]>();
        internal readonly List<bool> Circle = new List<bool>();
        List<double[]> flat;
        /// <summary>
        /// Built on first access and cached, so entries added to Raw afterwards are not reflected.
        /// Circle entries pass the first three Raw values to CirclePts, and others go to BulgePts
        /// with their Closed flag.
        /// </summary>
        internal List<double[]> Flat {
            get {
                if (flat != null) { return flat; }
                var ls = new List<double[]>();
                for (int i = 0; i < Raw.Count; i++) {
                    ls.Add(Circle[i] ? PlanSym.CirclePts(Raw[i][0], Raw[i][1], Raw[i][2]) : PlanSym.BulgePts(Raw[i], Closed[i]));
                }
                flat = ls; return ls;
            }
        }
    }
}
