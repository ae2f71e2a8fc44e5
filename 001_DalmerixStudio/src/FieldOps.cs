using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using Dalmerix.Studio.Lisp;

namespace Dalmerix.Studio;

/// <summary>
///     A field is a real object-tree node under the entity's extension dictionary:
///     ACAD_FIELD → TEXT (the evaluated container) with AcVar/AcObjProp
///     children, and one shared FIELDLIST at the root.
/// </summary>
public static class FieldOps
{
    /// <summary>One value source of a template: a variable or an object
    ///     property, with an optional format.</summary>
    public sealed class Part
    {
        public string Var;       // \AcVar NAME, or null for an object property
        public string Prop;      // \AcObjProp property, with Obj
        public string Fmt;       // \f "..."
        public Entity Obj;

        public string Code
        {
            get
            {
                string f = string.IsNullOrEmpty(Fmt) ? "" : " \\f \"" + Fmt + "\"";
                return Obj == null ? "\\AcVar " + Var + f
                    : "\\AcObjProp Object(%<\\_ObjIdx 0>%)." + Prop + f;
            }
        }

        public override string ToString() => "%<" + Code + ">%";
    }

    // ----------------------------------------------------------------- author

    /// <summary>Replace `e`'s text with a template and attach its field network.</summary>
    public static void Attach(CadDocument doc, Entity e, string template, IList<Part> parts, string space)
    {
        // Any existing network is dropped first, so a second Attach replaces the ACAD_FIELD
        // dictionary rather than adding another one.
        Detach(e);

        var children = parts.Select(p => Child(p, doc, space)).ToList();

        // The entity's own TEXT/MTEXT value is the template with each part's
        // rendered text inlined; the field code has %<\_FldIdx n>% in its place.
        // Backslashes in an MTEXT value are doubled.
        string idxCode = template, idxVal = template;
        // Indices run high to low so that replacing "{1}" never touches the tail of "{10}" or
        // above; with ascending order "{10}" would become the value of part 1 followed by "0".
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            idxCode = idxCode.Replace("{" + i + "}", "%<\\_FldIdx " + i + ">%");
            idxVal = idxVal.Replace("{" + i + "}",
                e is MText ? (children[i].FormatString ?? "").Replace("\\", "\\\\") : children[i].FormatString ?? "");
        }
        // The stored text is set before the checksum is taken, and the checksum is computed over
        // this exact inlined text.
        SetRaw(e, idxVal);

        var top = new Field
        {
            Name = "TEXT",
            EvaluatorId = "_text",
            FieldCode = idxCode,
            FieldStateFlags = e is MText
                ? FieldStateFlags.Initialized | FieldStateFlags.Modified | FieldStateFlags.Evaluated
                : FieldStateFlags.Initialized | FieldStateFlags.Evaluated,
            EvaluationOptionFlags = EvaluationOptionFlags.OnOpen | EvaluationOptionFlags.OnSave
                | EvaluationOptionFlags.OnPlot | EvaluationOptionFlags.OnEtransmit
                | EvaluationOptionFlags.OnRegen | EvaluationOptionFlags.OnDemand,
            EvaluationStatusFlags = EvaluationStatusFlags.Success,
            EvaluationErrorMessage = "",
            FormatString = "",
            Value = Val(CadValueType.Unknown, null, 3),
        };
        top.Values["ACFD_FIELDTEXT_CHECKSUM"] = Val(CadValueType.Double,
            FieldEval.Checksum(idxVal), 2);

        // Under the entity's extension dictionary: ACAD_FIELD → TEXT.
        var xdict = e.XDictionary ?? e.CreateExtendedDictionary();
        var aff = new CadDictionary("ACAD_FIELD")
        {
            HardOwnerFlag = true,
            ClonningFlags = DictionaryCloningFlags.KeepExisting,
        };
        xdict.Add(aff);
        aff.Add(top);
        foreach (Field c in children) top.Children.Add(c);

        // The shared list is created on demand. It can still come back null when the root already
        // has a non-empty dictionary under that name, and then the fields stay attached but
        // unlisted.
        FieldList fl = ListOf(doc, true);
        if (fl != null)
        {
            // Every node of the tree, the top one and all nested children, is registered once;
            // Contains keeps a node from being added twice.
            foreach (Field f in Walk(top))
                if (!fl.Fields.Contains(f)) fl.Fields.Add(f);
        }
    }

    private static Field Child(Part p, CadDocument doc, string space)
    {
        var f = new Field
        {
            EvaluatorId = p.Obj != null ? "AcObjProp" : "AcVar",
            FieldCode = p.Code,
            FieldStateFlags = FieldStateFlags.Initialized | FieldStateFlags.Compiled
                | FieldStateFlags.Evaluated | FieldStateFlags.HasCache
                | FieldStateFlags.HasFormattedString,
            EvaluationOptionFlags = p.Obj == null
                && string.Equals(p.Var, "Date", StringComparison.OrdinalIgnoreCase)
                ? EvaluationOptionFlags.OnDemand
                : EvaluationOptionFlags.OnOpen | EvaluationOptionFlags.OnSave
                | EvaluationOptionFlags.OnPlot | EvaluationOptionFlags.OnEtransmit
                | EvaluationOptionFlags.OnRegen | EvaluationOptionFlags.OnDemand,
            EvaluationStatusFlags = EvaluationStatusFlags.Success,
            EvaluationErrorMessage = "",
        };
        if (p.Obj != null) f.CadObjects.Add(p.Obj);

        // The part is rendered once here. That text becomes the child's FormatString and is also
        // inlined into the entity text by Attach.
        string rendered = FieldEval.Eval(f, doc, space) ?? "";
        f.FormatString = rendered;
        if (p.Obj != null)
        {
            double? v = FieldEval.PropValue(p.Obj, p.Prop);
            // A property with no numeric value is stored as 0, but its formatted value stays the
            // rendered text.
            f.Value = Val(CadValueType.Double, v ?? 0, 4, p.Fmt, rendered);
            f.Values["ObjectPropertyId"] = Val(CadValueType.Handle, p.Obj, 2);
            f.Values["ObjectPropertyName"] = Val(CadValueType.String, p.Prop, 2);
        }
        else
        {
            // A date variable keeps its date as the value, a file name its
            // path; any other variable keeps its rendered text. The variable
            // name stays in the value table.
            string v = (p.Var ?? "").ToLowerInvariant();
            if (v == "date" || v == "savedate" || v == "createdate")
            {
                var d = v == "date" ? DateTime.Now
                    : v == "savedate" ? doc.Header.UpdateDateTime : doc.Header.CreateDateTime;
                f.Value = Val(CadValueType.Date, d, 4, p.Fmt, rendered);
            }
            else if (v == "filename")
                f.Value = Val(CadValueType.String, DalmerixCad.PathOf(doc) ?? rendered, 4, p.Fmt, rendered);
            else
                f.Value = Val(CadValueType.String, rendered, 4, p.Fmt, rendered);
            f.Values["Variable"] = Val(CadValueType.String, p.Var, 2);
        }
        return f;
    }

    private static CadValue Val(CadValueType t, object v, int flags, string fmt = "", string fv = "")
    {
        var c = new CadValue { Flags = flags, Format = fmt ?? "", FormattedValue = fv ?? "" };
        c.ValueType = t;
        // A null value leaves only the type and the formatting set.
        if (v != null) c.SetValue(v);
        return c;
    }

    private static FieldList ListOf(CadDocument doc, bool create)
    {
        CadDictionary root = doc.RootDictionary;
        NonGraphicalObject got = root.FirstOrDefault(e => e.Name == "ACAD_FIELDLIST");
        if (got is FieldList fl) return fl;
        if (!create) return null;
        // A non-field entry under the name is replaced only when it is empty; a populated
        // dictionary is never removed.
        if (got != null)
        {
            if (got is CadDictionary d && d.Any()) return null;
            root.Remove("ACAD_FIELDLIST");
        }
        root.Add(fl = new FieldList { Name = "ACAD_FIELDLIST" });
        return fl;
    }

    /// <summary>
    /// Depth-first, parent before its children.
    /// </summary>
    private static IEnumerable<Field> Walk(Field f)
    {
        if (f == null) yield break;
        yield return f;
        foreach (Field c in f.Children)
            foreach (Field n in Walk(c)) yield return n;
    }

    private static void SetRaw(CadObject e, string s)
    {
        switch (e)
        {
            case MText m: m.Value = s; break;
            case TextEntity t: t.Value = s; break;
        }
    }

    // ----------------------------------------------------------------- remove

    /// <summary>Remove `e`'s field network.</summary>
    public static bool Detach(CadObject e)
    {
        CadDictionary xd = e.XDictionary;
        if (xd == null) return false;
        if (!(xd.FirstOrDefault(x => x.Name == "ACAD_FIELD")
            is CadDictionary aff)) return false;

        FieldList fl = e.Document != null ? ListOf(e.Document, false) : null;
        if (fl != null)
        {
            // The walk is copied to a list before any removal. Every node is taken out of the
            // shared list before the dictionary goes.
            foreach (Field f in aff.OfType<Field>().SelectMany(Walk).ToList())
                fl.Fields.Remove(f);
        }
        xd.Remove("ACAD_FIELD");
        return true;
    }

    // ----------------------------------------------------------------- update

    /// <summary>Re-evaluate `e`'s children against current model state. Returns
    ///     how many changed, or -1 when it has no live field.</summary>
    public static int Update(CadObject e, string space)
    {
        Field top = FieldEval.TopOf(e);
        // A stale or empty top field is reported as "no live field", so callers cannot tell it
        // apart from an entity with none.
        if (top == null || FieldEval.Stale(e, top) || string.IsNullOrEmpty(top.FieldCode)) return -1;
        CadDocument doc = e.Document;
        int n = 0;

        foreach (Field c in top.Children.ToList())
        {
            string v = FieldEval.Eval(c, doc, space);
            // A child that cannot be evaluated keeps its stored values and is not counted.
            if (v == null) continue;
            // A change is the rendering differing from what is stored.
            if (v != c.FormatString || (c.Value != null && v != c.Value.FormattedValue)) n++;
            c.FormatString = v;
            if (c.Value != null)
            {
                c.Value.FormattedValue = v;
                if (c.Value.ValueType == CadValueType.Double && c.CadObjects.Count > 0
                    && c.CadObjects[0] is Entity oe)
                {
                    // The property name is read from the code as the word after ").", for example
                    // "Object(%<\_ObjIdx 0>%).Length" gives Length.
                    var m = Regex.Match(c.FieldCode ?? "", @"\)\.(\w+)");
                    double? pv = m.Success ? FieldEval.PropValue(oe, m.Groups[1].Value) : (double?)null;
                    if (pv.HasValue) c.Value.SetValue(pv.Value);
                }
                else if (c.Value.ValueType == CadValueType.Date
                    && (c.FieldCode ?? "").IndexOf("Date", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Saved and created dates keep their stored value; only the current date is
                    // reset to now.
                    if ((c.FieldCode ?? "").IndexOf("\\AcVar Date", StringComparison.OrdinalIgnoreCase) >= 0)
                        c.Value.SetValue(DateTime.Now);
                }
                else if (c.Value.ValueType == CadValueType.String
                    && (c.FieldCode ?? "").IndexOf("Filename", StringComparison.OrdinalIgnoreCase) < 0)
                    c.Value.SetValue(v);
            }
        }

        string txt = FieldEval.Text(e, space);
        // The text is written only when it differs. The checksum below is always recomputed from
        // the stored text.
        if (txt != null && txt != FieldEval.RawText(e)) SetRaw(e, txt);

        if (top.Values.TryGetValue("ACFD_FIELDTEXT_CHECKSUM", out CadValue cv))
            cv.SetValue(FieldEval.Checksum(FieldEval.RawText(e)));

        return n;
    }

    /// <summary>The entity a nested field hangs off (dictionary → ACAD_FIELD →
    ///     TEXT → [ATTRIB] child).</summary>
    public static Entity HolderOf(Field f)
    {
        CadObject o = f;
        // The search goes up at most 8 owners, which reaches the dictionary → ACAD_FIELD → TEXT →
        // child chain with room to spare.
        for (int i = 0; i < 8 && o != null; i++)
        {
            o = o.Owner;
            if (o is Entity e)
            {
                // An attribute's field is shown through the Insert that owns it.
                if (e is AttributeEntity ae && ae.Owner is Insert ins) return ins;
                return e;
            }
        }
        return null;
    }

    /// <summary>Add the holder of every field whose object list includes a
    ///     touched entity. Only this document.</summary>
    public static void AddDependents(CadDocument doc, HashSet<Entity> touched)
    {
        if (doc == null || touched == null || touched.Count == 0) return;
        FieldList fl = ListOf(doc, false);
        if (fl == null || fl.Fields.Count == 0) return;
        List<Entity> extra = null;
        foreach (Field f in fl.Fields)
        {
            if (f == null || f.CadObjects.Count == 0) continue;
            bool hit = false;
            foreach (CadObject c in f.CadObjects)
                if (c is Entity e && touched.Contains(e)) { hit = true; break; }
            if (!hit) continue;
            Entity holder = HolderOf(f);
            // Holders in another document, or already touched, are skipped. Additions are
            // collected first because the set cannot change while it is being read.
            if (holder == null || holder.Document != doc || touched.Contains(holder)) continue;
            (extra ??= new List<Entity>()).Add(holder);
        }
        if (extra != null) foreach (Entity e in extra) touched.Add(e);
    }

    /// <summary>Remove every field that is not in this document before saving.
    ///     Returns the list as it was, so it can be restored.</summary>
    public static List<Field> PruneForSave(CadDocument doc)
    {
        FieldList fl = ListOf(doc, false);
        if (fl == null) return null;
        // The snapshot is the full list before any removal, so Restore puts back foreign and null
        // entries too.
        var removed = fl.Fields.ToList();
        fl.Fields.RemoveAll(f => f == null || f.Document != doc);
        return removed;
    }

    public static void Restore(CadDocument doc, List<Field> old)
    {
        if (old == null) return;
        FieldList fl = ListOf(doc, false);
        if (fl == null) return;
        fl.Fields.Clear();
        fl.Fields.AddRange(old);
    }
}
