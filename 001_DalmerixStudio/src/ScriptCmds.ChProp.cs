/*
 * Runs two interactive commands as iterators: each step yields an Ask, and after the yield the
 * method reads the reply from c.R, which always refers to the latest prompt. ChProp takes a
 * selection, then repeatedly asks which property to change and for its new value. It applies each
 * accepted value to the whole selection through c.Ed.EditProps and counts the changes. Chamfer
 * keeps its distances, angle and mode in c.Mem between runs, and the D and A options update them
 * and restart the loop. It then takes two different lines and passes them to DoChamfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvoLia;
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;
using MText = ACadSharp.Entities.MText;
using static Dalmerix.Studio.ScriptCmds;
using LineType = ACadSharp.Tables.LineType;
using Layer = ACadSharp.Tables.Layer;

namespace Dalmerix.Studio;

/// <summary>
/// Class hỗ trợ Studio
/// </summary>
public static partial class ScriptCmds
{
    /// <summary>
    /// Đổi thuộc tính đối tượng (DDCHPROP/CHPROP): nhập Key màu/lớp/kiểu đường/tỉ lệ/nét/trong suốt rồi
    /// giá trị tương ứng, lặp đến khi Enter rỗng.
    /// </summary>
    internal static IEnumerable<Ask> ChProp(ScriptCtx c)
    {
        var doc = c.Doc;

        yield return c.Select(L("chọn đối tượng cần đổi thuộc tính", "Select objects"));
        // The command goes on only when the selection reply is not None and holds at least one
        // entity; otherwise it ends without further prompts.
        if (c.R is { None: false, Sel: { Count: > 0 } sels })
        {
            // Copies the selection once, so every EditProps call targets the same entities and
            // list.Count in the closing note matches them.
            var list = sels.ToList();
            int done = 0;
            while (true)
            {
                Ask q;
                // The English prompt offers full keywords, which are mapped to the short keys
                // below; the Vietnamese prompt uses the short keys directly.
                if (Lang.En)
                {
                    q = c.Key(
                        "Enter property to change [Color/LAyer/LType/ltScale/LWeight/Thickness/TRansparency/Material/Annotative]",
                        "COLOR LAYER LTYPE LTSCALE LWEIGHT THICKNESS TRANSPARENCY MATERIAL ANNOTATIVE");
                }
                else
                {
                    q = c.Key(
                        "đổi [C màu / LA lớp / LT kiểu đường / S tỉ lệ kiểu đường / LW nét / TR trong suốt] (Enter = xong)",
                        "C LA LT S LW TR", "");
                }
                yield return q;
                // A cancelled or empty key reply is the only way out of the property loop.
                if (c.R.None || string.IsNullOrEmpty(c.R.Key))
                {
                    break;
                }

                // Maps English keywords to short keys, so "LTYPE" becomes "LT"; short keys and
                // THICKNESS, MATERIAL and ANNOTATIVE pass through unchanged.
                string k = c.R.Key switch
                {
                    "COLOR" => "C",
                    "LAYER" => "LA",
                    "LTYPE" => "LT",
                    "LTSCALE" => "S",
                    "LWEIGHT" => "LW",
                    "TRANSPARENCY" => "TR",
                    _ => c.R.Key
                };

                // These three keywords have no handler, so a note is shown and the loop asks
                // again.
                if (k == "THICKNESS" || k == "MATERIAL" || k == "ANNOTATIVE")
                {
                    c.Note("This CHPROP property is not available in Lorlefen yet.");
                }
                else if (k == "C")
                {
                    yield return c.Text(
                        L("màu mới (ByLayer / ByBlock / 1–255 / RGB r,g,b)",
                          "New color [Truecolor/COlorbook]:"),
                        L("ByLayer", "BYLAYER"));
                    // Cancelling the value goes back to the property prompt rather than ending the
                    // command.
                    if (c.R.None)
                    {
                        continue;
                    }

                    // The parsed colour is captured by the lambda and set on each entity; done
                    // counts property changes, not entities.
                    if (PropModel.ParseColor(c.R.Text, out var col2))
                    {
                        c.Ed.EditProps(list, e => e.Color = col2, "Đổi màu");
                        done++;
                    }
                    else
                    {
                        c.Note("Màu không hợp lệ");
                    }
                }
                else if (k == "LA")
                {
                    yield return c.Text(L("tên lớp mới", "Enter new layer name"), null, true);
                    if (c.R.None)
                    {
                        continue;
                    }

                    // The trimmed name must match an existing layer; no layer is created, so an
                    // unknown name only produces a note.
                    if (doc.Layers.TryGetValue(c.R.Text.Trim(), out var l2))
                    {
                        c.Ed.EditProps(list, e => e.Layer = l2, "Đổi lớp");
                        done++;
                    }
                    else
                    {
                        c.Note("Không có lớp " + c.R.Text.Trim());
                    }
                }
                else if (k == "LT")
                {
                    yield return c.Text(L("kiểu đường mới (ByLayer / ByBlock / tên)",
                                          "Enter new linetype name"),
                        "ByLayer");
                    if (c.R.None)
                    {
                        continue;
                    }

                    string ltName = c.R.Text.Trim();
                    // A linetype not yet in the document is first loaded through LinetypeLib, then
                    // looked up again; if it is still missing, the user gets a note.
                    if (!doc.LineTypes.Contains(ltName))
                    {
                        LinetypeLib.Load(c.Ed, new[] { ltName });
                    }

                    if (doc.LineTypes.TryGetValue(ltName, out var lt2))
                    {
                        c.Ed.EditProps(list, e => e.LineType = lt2, "Đổi kiểu đường");
                        done++;
                    }
                    else
                    {
                        c.Note("Không có kiểu đường " + ltName);
                    }
                }
                else if (k == "S")
                {
                    yield return c.Number(
                        L("tỉ lệ kiểu đường mới", "Specify new linetype scale"), 1.0);
                    // A cancel, zero or a negative scale is skipped without a note, and the loop
                    // returns to the property prompt.
                    if (!c.R.None && c.R.Num > 0)
                    {
                        double v = c.R.Num;
                        c.Ed.EditProps(list, e => e.LineTypeScale = v,
                            "Đổi tỉ lệ kiểu đường");
                        done++;
                    }
                }
                else if (k == "LW")
                {
                    yield return c.Text(
                        L("nét mới (ByLayer / ByBlock / Default / mm)", "Enter new lineweight"),
                        "ByLayer");
                    if (c.R.None)
                    {
                        continue;
                    }

                    // The edit is applied only when ParseLw succeeds; otherwise the user gets a
                    // note and nothing changes.
                    if (ParseLw(c.R.Text, out var w2))
                    {
                        c.Ed.EditProps(list, e => e.LineWeight = w2, "Đổi nét");
                        done++;
                    }
                    else
                    {
                        c.Note("Nét không hợp lệ");
                    }
                }
                else if (k == "TR")
                {
                    // tr stays null only on the invalid-input branch, which continues before the
                    // edit, so tr!.Value is read only after one of the three assignments.
                    Transparency? tr = null;
                    yield return c.Text(
                        L("độ trong suốt (ByLayer / ByBlock / 0–90)",
                          "Enter transparency value (0-90) or [ByLayer/ByBlock]"),
                        "ByLayer");
                    if (c.R.None)
                    {
                        continue;
                    }

                    // Compares keywords without regard to case, so "bylayer" works; a number must
                    // be an integer from 0 to 90, e.g. "45" gives new Transparency(45) and "95" is
                    // rejected.
                    string t = c.R.Text.Trim();
                    if (t.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
                    {
                        tr = Transparency.ByLayer;
                    }
                    else if (t.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
                    {
                        tr = Transparency.ByBlock;
                    }
                    else if (int.TryParse(t, out int p) && p is >= 0 and <= 90)
                    {
                        tr = new Transparency((short)p);
                    }
                    else
                    {
                        c.Note("Độ trong suốt không hợp lệ");
                        continue;
                    }

                    c.Ed.EditProps(list, e => e.Transparency = tr!.Value, "Đổi độ trong suốt");
                    done++;
                }
            }

            // The summary appears only in Vietnamese mode, e.g. two changes on three objects give
            // "Đã đổi 2 thuộc tính của 3 đối tượng".
            if (done > 0 && !Lang.En)
            {
                c.Note($"Đã đổi {done} thuộc tính của {list.Count} đối tượng");
            }
        }
    }

    /// <summary>
    /// DDCHAMFER — vát góc giữa hai đường thẳng theo hai khoảng (D) hoặc khoảng + góc (A);
    /// các giá trị được nhớ giữa các lần gọi, khoảng bằng 0 thì chỉ nối góc.
    /// </summary>
    internal static IEnumerable<Ask> Chamfer(ScriptCtx c)
    {
        // Memory is read again on each pass, so values set through D or A show up in the next
        // prompt.
        while (true)
        {
            // Defaults are zero distances, a 45° angle and mode flag 0, which means two-distance
            // mode; stored values carry over to later runs.
            double d1 = c.Mem("d1", 0d);
            double d2 = c.Mem("d2", 0d);
            double angle = c.Mem("a", 45d);
            bool angleMode = c.Mem("m", 0d) > 0d;
            string info = angleMode
                ? "khoảng " + F(d1) + ", góc " + F(angle) + "°"
                : "D1 = " + F(d1) + ", D2 = " + F(d2);

            yield return c.Pick(
                "chọn đường thẳng thứ nhất hoặc [D = hai khoảng / A = khoảng + góc] (" + info + ")",
                LineOnly, "D A");
            if (c.R.None)
            {
                yield break;
            }

            // D stores absolute values and switches to distance mode; the second prompt offers the
            // first distance as its default, e.g. 5 for both.
            if (c.R.Is("D"))
            {
                yield return c.Number("khoảng vát thứ nhất", d1);
                if (c.R.None)
                {
                    yield break;
                }

                double first = Math.Abs(c.R.Num);
                yield return c.Number("khoảng vát thứ hai", first);
                if (c.R.None)
                {
                    yield break;
                }

                c.SetMem("d1", first);
                c.SetMem("d2", Math.Abs(c.R.Num));
                c.SetMem("m", 0d);
                continue;
            }

            // A stores the absolute distance and the angle as entered, with no Math.Abs on the
            // angle, and sets the mode flag to 1.
            if (c.R.Is("A"))
            {
                yield return c.Number("khoảng vát trên đường thứ nhất", d1);
                if (c.R.None)
                {
                    yield break;
                }

                double first = Math.Abs(c.R.Num);
                yield return c.Number("góc vát so với đường thứ nhất (độ)", angle);
                if (c.R.None)
                {
                    yield break;
                }

                c.SetMem("d1", first);
                c.SetMem("a", c.R.Num);
                c.SetMem("m", 1d);
                continue;
            }

            // The first pick is filtered by LineOnly, so its entity is cast to Line; the pick
            // point is kept for DoChamfer.
            var l1 = (Line)c.R.Ent;
            XY p1 = c.R.P;
            // The filter returns a message when the first line is picked again and otherwise uses
            // LineOnly.
            yield return c.Pick("chọn đường thẳng thứ hai",
                e => ReferenceEquals(e, l1) ? "chọn đường thẳng khác" : LineOnly(e));
            if (c.R.None)
            {
                yield break;
            }

            // In distance mode the angle argument is NaN; d2 is always passed, whichever mode is
            // set.
            string err = DoChamfer(c.Ed, l1, p1, (Line)c.R.Ent, c.R.P, d1, d2,
                angleMode ? angle : double.NaN);
            // A null result means success; the message is "Đã nối góc" when both distances are
            // zero, and otherwise reports the chamfer with its settings.
            c.Note(err ?? (d1 > 0d || d2 > 0d ? "Đã vát góc " + info : "Đã nối góc"));
            // Each run makes at most one chamfer and then ends.
            yield break;
        }
    }
}
