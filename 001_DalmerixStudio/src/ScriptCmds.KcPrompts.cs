/*
 * Runs interactive prompt sequences and supplies the helpers they use. Each sequence is an
 * iterator of Ask: it yields a prompt, then takes the answer with KcAns using the same default it
 * offered. From the answers it fills an options object, forwards the prompts of KcOrigin to get an
 * origin, and hands everything to KcCad for drawing. The result, or the exception message, goes to
 * c.Note. The other members build a storey fingerprint, step axis labels, draw axis lines with
 * bubbles, read project settings with defaults and pick an output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalmerix.Studio
{
    public static partial class ScriptCmds
    {
        // ---- prompt sequences ----
        static IEnumerable<Ask> KcQuickPlanLine(ScriptCtx c)
        {
            var prj = KcCad.Open(c.Ed);
            // "." means none and gives null; otherwise this takes the first item whose Type is one
            // of the '|'-separated types and whose Name matches case-insensitively, and gives null
            // when nothing matches, e.g. pk("m1", "don|coc") finds an item of type coc named M1.
            Func<string, string, TorvoLia.Mong> pk = (s, types) =>
                s == "." ? null
                : prj.Items.FirstOrDefault(i => types.Split('|').Contains(i.Type)
                    && string.Equals(i.Name, s, StringComparison.OrdinalIgnoreCase));
            var o = new TorvoLia.QuickPlanOpt();
            yield return KcAsk(c, "khoảng cách trục 1, 2, 3...", prj.GridX);
            o.Xs = KcAns(c, prj.GridX);
            yield return KcAsk(c, "khoảng cách trục A, B, C...", prj.GridY);
            o.Ys = KcAns(c, prj.GridY);
            // The default is the name of the first "bang" item, or "." when there is none, so
            // accepting the default in a project without strip footings skips them.
            string sd = prj.Items.Where(i => i.Type == "bang").Select(i => i.Name).FirstOrDefault() ?? ".";
            yield return KcAsk(c, "móng băng (. = không)", sd);
            o.Strip = pk(KcAns(c, sd), "bang");
            if (o.Strip != null)
            {
                yield return KcAsk(c, "phương móng băng [Ca/Dung/Ngang]", "Ca");
                string a = KcAns(c, "Ca").ToUpperInvariant();
                // The answer is uppercased: C sets both directions, D only vertical, N only
                // horizontal, and any other letter sets neither; "dung" becomes "DUNG", which
                // gives StripV true and StripH false.
                o.StripV = a.StartsWith("C") || a.StartsWith("D");
                o.StripH = a.StartsWith("C") || a.StartsWith("N");
                yield return KcAsk(c, "chia đoạn [Lientuc/Tungnhip]", "Lientuc");
                // Only an answer starting with T turns continuous off.
                o.Continuous = !KcAns(c, "Lientuc").ToUpperInvariant().StartsWith("T");
                yield return KcAsk(c, "chỉ các trục (. = tất cả)", ".");
                o.Axes = KcAns(c, ".");
                // "." stands for all axes and is stored as an empty string.
                if (o.Axes == ".") o.Axes = "";
            }
            yield return KcAsk(c, "móng tại giao trục (. = không)", ".");
            o.Point = pk(KcAns(c, "."), "don|coc");
            yield return KcAsk(c, "giằng móng (. = không)", ".");
            o.Beam = pk(KcAns(c, "."), "giang");
            o.BeamH = o.BeamV = true;
            double ax = 0, ay = 0; bool ok = false;
            // The prompts of KcOrigin are passed through; its callback stores the chosen point and
            // sets ok, and if it never runs the sequence ends without drawing.
            foreach (var a in KcOrigin(c, prj, o.Xs, o.Ys, (x, y) => { ax = x; ay = y; ok = true; })) yield return a;
            if (!ok) yield break;
            string r;
            // Any exception is turned into the note text instead of escaping the iterator.
            try { r = KcCad.QuickPlan(c.Ed, prj, o, ax, ay); }
            catch (Exception e) { r = "Lỗi MBM: " + e.Message; }
            c.Note(r);
        }

        static IEnumerable<Ask> KcBeamPlanLine(ScriptCtx c)
        {
            var prj = KcCad.Open(c.Ed);
            // When the project has no beam item, one is added and saved, so the beam prompts below
            // have a name to offer.
            if (!prj.Items.Any(i => TorvoLia.Defs.IsBeam(i.Type)))
            {
                prj.Items.Add(TorvoLia.Project.NewItem("dam", prj.NextName("dam")));
                KcCad.Save(c.Ed, prj);
            }
            var o = new TorvoLia.BeamPlanOpt();
            yield return KcAsk(c, "khoảng cách trục số", prj.GridX);
            o.Xs = KcAns(c, prj.GridX);
            yield return KcAsk(c, "khoảng cách trục chữ", prj.GridY);
            o.Ys = KcAns(c, prj.GridY);
            string hd = prj.Items.Where(i => TorvoLia.Defs.IsBeam(i.Type)).Select(i => i.Name).FirstOrDefault() ?? ".";
            yield return KcAsk(c, "dầm theo trục chữ (. = không)", hd);
            string h = KcAns(c, hd);
            // The answer for the lettered axes becomes the default here, so one beam name can
            // serve both directions.
            yield return KcAsk(c, "dầm theo trục số (. = không)", h);
            string v = KcAns(c, h);
            // A name that matches no beam item leaves that direction null.
            o.BeamH = prj.Items.FirstOrDefault(i => TorvoLia.Defs.IsBeam(i.Type) && string.Equals(i.Name, h, StringComparison.OrdinalIgnoreCase));
            o.BeamV = prj.Items.FirstOrDefault(i => TorvoLia.Defs.IsBeam(i.Type) && string.Equals(i.Name, v, StringComparison.OrdinalIgnoreCase));
            yield return KcAsk(c, "vẽ lưới trục [Co/Khong]", "Co");
            // Only an answer starting with K turns the grid off.
            o.Grid = !KcAns(c, "Co").ToUpperInvariant().StartsWith("K");
            double ax = 0, ay = 0; bool ok = false;
            foreach (var a in KcOrigin(c, prj, o.Xs, o.Ys, (x, y) => { ax = x; ay = y; ok = true; })) yield return a;
            if (!ok) yield break;
            string r;
            try { r = KcCad.BeamPlan(c.Ed, prj, o, ax, ay); }
            catch (Exception e) { r = "Lỗi MBD: " + e.Message; }
            c.Note(r);
        }

        static IEnumerable<Ask> KcStoreysLine(ScriptCtx c) { return KcStoreysLine(c, false); }

        // "~"-joined fingerprint of the storeys, ordered by elevation.
        static string StoreysSig(IEnumerable<TorvoLia.Storey> l)
        {
            // Storeys are sorted by elevation and joined with "~"; each gives name;elevation in
            // round-trip invariant format, then the six region values if HasRegion, then ";A" if
            // Arch, e.g. a plain storey T1 at 3.3 gives "T1;3.3".
            return string.Join("~", l.OrderBy(t => t.Elev).Select(t => t.Name + ";" +
                t.Elev.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
                (t.HasRegion ? ";" + string.Join(";", new[] { t.X0, t.Y0, t.X1, t.Y1, t.Ox, t.Oy }
                        .Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))
                    : "") + (t.Arch ? ";A" : "")));
        }

        // Next axis label: number + 1, letters as a column index, otherwise a prime mark.
        internal static string KcAxisNext(string s)
        {
            int n;
            // A whole number steps by one, e.g. "9" gives "10".
            if (int.TryParse(s, System.Globalization.NumberStyles.Integer, KIC, out n))
                return (n + 1).ToString(KIC);
            if (s.Length > 0 && s.All(ch => ch >= 'A' && ch <= 'Z'))
            {
                int col = 0;
                // Letters are read as base 26 with A = 1, e.g. "AB" gives 1*26+2 = 28, which is
                // passed to ColName.
                foreach (char ch in s) col = col * 26 + (ch - 'A' + 1);
                return TorvoLia.Views.ColName(col);
            }
            // Anything else, including "A1" or an empty string, gets a prime appended, e.g. "A1'".
            return s + "'";
        }

        // Axis line from a to b with its label bubble(s), relative to a.
        static TorvoLia.Dwg KcAxisDwg(CSMath.XY a, CSMath.XY b, string name)
        {
            var d = new TorvoLia.Dwg(TorvoLia.Ctx.G("sLay"));
            d.BubD = TorvoLia.Ctx.G("gDia");
            d.BubGap = TorvoLia.Ctx.G("gGap");
            d.BubTick = TorvoLia.Ctx.G("gTick");
            d.BubTxt = TorvoLia.Ctx.G("gTxt");
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length axis returns the drawing with its bubble settings but no line or
            // bubble.
            if (len < 1e-9) return d;
            double ux = dx / len, uy = dy / len;
            double r = d.BubR;
            // The line starts one bubble radius from a and, with axisBoth, stops one radius short
            // of b; for a=(0,0), b=(10,0), r=0.5 it runs from (0.5,0) to (9.5,0), or to (10,0)
            // without axisBoth.
            d.L(ux * r, uy * r, axisBoth ? dx - ux * r : dx, axisBoth ? dy - uy * r : dy, "TRUC", "CENTER");
            d.AxisBubble(0, 0, name);
            if (axisBoth) d.AxisBubble(dx, dy, name);
            return d;
        }

        // NHÀ PHỐ TRỌN GÓI.
        static void RegKcNhaPho()
        {
            Reg("NHAPHO", "NHÀ PHỐ TRỌN GÓI", "NHAPHO HSNP", NhaPho);
        }

        // Project setting lookups with defaults.
        static string Sx(TorvoLia.Project prj, string k, string def = "")
        {
            string v;
            // A missing, null or whitespace-only value falls back to def.
            return prj.S.TryGetValue(k, out v) && !string.IsNullOrWhiteSpace(v) ? v : def;
        }
        static double Dx(TorvoLia.Project prj, string k, double def = 0)
        {
            double v;
            // The text is parsed with KIC; a missing or unparsable value gives def.
            return double.TryParse(Sx(prj, k, ""), System.Globalization.NumberStyles.Float,
                   KIC, out v) ? v : def;
        }

        static string OutDir(ScriptCtx c)
        {
            // If the document's path cannot be read or the file does not exist, the next source is
            // tried; DALMERIX_OUTDIR comes next and then the Documents folder.
            try {
                string p = DalmerixCad.PathOf(c.Doc);
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    return Path.GetDirectoryName(Path.GetFullPath(p));
            } catch {}
            // The variable is used only when it is not blank.
            string env = Environment.GetEnvironmentVariable("DALMERIX_OUTDIR");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }
}
