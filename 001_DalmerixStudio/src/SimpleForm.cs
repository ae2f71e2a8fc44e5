/*
 * Builds a simple input form and returns its answers as strings. Each Field describes one entry
 * with a default. Ask seeds a Values map from remembered or default strings, hands it to the
 * UiHook renderer if one is set, and returns what the renderer gives back. Values reads entries as
 * strings, doubles or ints, falling back to a default when a read fails. Answers are written back
 * through UiMem under box plus "_" plus key, so a later Ask with the same box starts from them
 * unless NoMemOnce skips that lookup for one call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dalmerix.Studio
{
    public sealed class SimpleForm
    {
        public sealed class Field
        {
            public string Key;
            public string Label;
            public string Def;
            public string Tip;
            public string[] Choices;
            public bool Number;
            public static Field Num(string key, string label, double def, string tip =
                null)
            {
                return new Field
                {
                    Key = key,
                    Label = label,
                    Def = def.ToString("0.###", CultureInfo.InvariantCulture),
                    Number = true,
                    Tip = tip
                };
            }
            public static Field Text(string key, string label, string def, string tip =
                null)
            {
                return new Field { Key = key, Label = label, Def = def, Tip = tip };
            }
            public static Field Pick(string key, string label, int def, params string[] choices)
            {
                return new Field
                {
                    Key = key,
                    Label = label,
                    Def = def.ToString(CultureInfo.InvariantCulture),
                    Choices = choices
                };
            }
        }
        public sealed class Values
        {
            public readonly Dictionary<string, string> V =new Dictionary<string,string>();
            public string S(string k)
            {
                string v;
                return V.TryGetValue(k, out v) ? v : "";
            }
            public double N(string k,double def =0)
            {
                double vv;
                // The comma is swapped for a dot so "2,5" parses as 2.5, and text that still fails
                // to parse returns def.
                return double.TryParse(S(k).Replace(',','.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out vv)?vv :def;
            }
            public int I(string k)
            {
                int vv;
                // This parse uses the current culture, and a failed parse gives 0.
                return int.TryParse(S(k), out vv) ? vv :0;
            }
        }
        /// <summary>
        /// Đặt true (ThreadStatic) để lần Ask kế tiếp KHÔNG dùng giá trị đã nhớ – luôn
        /// dùng Def. Dùng khi vào một composite/FOLDER mới: không được kéo giá trị (ví
        /// dụ wall_height) từ lần beam trước sang dù trùng tên box/field.
        /// </summary>
        [ThreadStatic] public static bool NoMemOnce = false;
        [ThreadStatic] static bool noMem = false;

        static string Mem(string box, Field f)
        {
            var here = noMem ? null : TorvoLia.UiMem.Get(box + "_" + f.Key);
            // An empty or missing remembered value falls back to the field's Def.
            return !string.IsNullOrEmpty(here) ? here : f.Def;
        }

        public static Values Ask(string title, string box, Field[] fields,
                                 string note = null, string okText = null)
        {
            // The flag is copied and then cleared, so it affects only this call, and Mem reads the
            // copy.
            noMem = NoMemOnce; NoMemOnce = false;
            var res = new Values();
            foreach (var f in fields) res.V[f.Key] = Mem(box, f);
            var h = UiHook;
            // With no hook, the seeded values are returned as they are and nothing is remembered.
            if (h == null) return res;
            var r = h(title, fields, res.V, note, okText);
            // A null result from the hook means no answer, so Ask returns null and callers must
            // check for it.
            if (r == null) return null;
            var o = new Values();
            // Only keys the hook returns are kept and remembered, so a field it leaves out is
            // absent from the result.
            foreach (var kv in r)
            {
                o.V[kv.Key] = kv.Value;
                TorvoLia.UiMem.Set(box + "_" + kv.Key, kv.Value);
            }
            return o;
        }
        /// <summary>Hook render UI.</summary>
        public static Func<string, Field[], Dictionary<string, string>, string,
                           string, Dictionary<string, string>> UiHook;
    }
}
