/*
 * Converts JSON text into a tree of plain .NET values and back, and reads typed values out of
 * objects in that tree. Parse walks the JsonNode tree recursively through From, and Write turns a
 * tree back into JSON text through FromObj. In FromObj, string and dictionary are tested before
 * IEnumerable, and bool before IConvertible. Otherwise a string would become a character array and
 * true would become 1.0. The accessors Obj, Arr, Get, Num, Str and Bool return null or the given
 * default instead of throwing when a key is missing or holds another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorvoLia
{
    /// <summary>
    /// JSON của trợ lý dưới dạng cây thường: đối tượng Dictionary&lt;string, object&gt;, mảng
    /// List&lt;object&gt;, số double, chuỗi, bool, null. Đọc ghi qua System.Text.Json.
    /// </summary>
    public static class AiJson
    {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static object Parse(string s) => From(JsonNode.Parse(s));

        /// <summary>
        /// Every JSON number becomes a double, so 3 comes back as 3.0. Any remaining value, such as
        /// a string, falls through to ToString.
        /// </summary>
        static object From(JsonNode n) => n switch
        {
            null => null,
            JsonObject o => o.ToDictionary(kv => kv.Key, kv => From(kv.Value)),
            JsonArray a => a.Select(From).ToList(),
            JsonValue v when v.GetValueKind() == JsonValueKind.Number => v.GetValue<double>(),
            JsonValue v when v.GetValueKind() == JsonValueKind.True => true,
            JsonValue v when v.GetValueKind() == JsonValueKind.False => false,
            JsonValue v => v.ToString(),
        };

        /// <summary>Cây thường → JsonNode (để ghi ra hoặc gửi đi).</summary>
        public static JsonNode FromObj(object o) => o switch
        {
            null => null,
            JsonNode n => n,
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            IDictionary<string, object> d => new JsonObject(d.Select(kv => KeyValuePair.Create(kv.Key, FromObj(kv.Value)))),
            System.Collections.IEnumerable e => new JsonArray(e.Cast<object>().Select(FromObj).ToArray()),
            IConvertible c => JsonValue.Create(c.ToDouble(CI)),
            _ => JsonValue.Create(o.ToString()),
        };

        /// <summary>
        /// A null tree gives the text "null" instead of a null string.
        /// </summary>
        public static string Write(object o) => FromObj(o)?.ToJsonString() ?? "null";

        public static Dictionary<string, object> Obj(object o) => o as Dictionary<string, object>;
        public static List<object> Arr(object o) => o as List<object>;
        /// <summary>
        /// A null dictionary is treated like a missing key.
        /// </summary>
        public static object Get(Dictionary<string, object> d, string k) => d != null && d.TryGetValue(k, out var v) ? v : null;

        public static double Num(Dictionary<string, object> d, string k, double def = 0)
        {
            var v = Get(d, k);
            // Numeric strings are parsed with the invariant culture: "2.5" gives 2.5, but "2,5"
            // fails and returns def.
            if (v is string s) return double.TryParse(s, NumberStyles.Float, CI, out var x) ? x : def;
            // bool is excluded so that true does not turn into 1.
            return v is IConvertible c && v is not bool ? c.ToDouble(CI) : def;
        }

        /// <summary>
        /// Only a missing or null value gives def. A double 2.5 is returned as "2.5".
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k, string def) => Get(d, k) is { } v ? Convert.ToString(v, CI) : def;

        /// <summary>
        /// A string other than "1" or "true" in any case, such as "yes", gives false rather than
        /// def.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string k, bool def = false) => Get(d, k) switch
        {
            bool b => b,
            double x => x != 0,
            string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
            _ => def,
        };
    }
}
