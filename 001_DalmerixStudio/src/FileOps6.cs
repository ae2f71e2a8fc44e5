using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using Dalmerix.Studio.Lisp;

namespace Dalmerix.Studio;

/// <summary>
///     eTransmit and the input layer of SCRIPT. eTransmit packs the drawing,
///     its references and an inventory into one zip, listing each missing
///     reference instead of dropping it. SCRIPT's input is split into tokens
///     that are submitted to the command line one by one.
/// </summary>
public static class FileOps6
{
    public static string Etransmit(CadDocument doc, string dwgPath, string name,
        string zipPath)
    {
        var missing = new StringBuilder();
        string dir = !string.IsNullOrEmpty(dwgPath) ? Path.GetDirectoryName(Path.GetFullPath(dwgPath)) : null;
        // (resolved path, name inside the package, kind)
        var files = new List<Tuple<string, string, string>>();
        Action<string, string, string> add = (raw, kind, what) =>
        {
            string real = XrefCache.ResolveFile(doc, raw);
            if (real == null) { missing.AppendLine("THIẾU  " + kind + "  " + what + "  " + raw); return; }
            string relName = Path.GetFileName(real);
            // A file under the drawing's folder keeps its relative path inside the package; any
            // other file goes in by its file name alone, under a numbered folder when that name is taken.
            if (dir != null && real.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                relName = real.Substring(dir.Length + 1);
            // The duplicate check runs on the resolved path, case-insensitively, so two references
            // to one file are packed once.
            if (files.Any(f => string.Equals(f.Item1, real, StringComparison.OrdinalIgnoreCase))) return;
            string baseName = relName;
            int n = 1;
            while (files.Any(f => string.Equals(f.Item2, relName, StringComparison.OrdinalIgnoreCase)))
                relName = Path.Combine("_" + n++, baseName);
            files.Add(Tuple.Create(real, relName, kind));
        };
        foreach (BlockRecord b in doc.BlockRecords.Where(XrefCache.IsXref))
            add(b.BlockEntity != null ? b.BlockEntity.XRefPath : null, "XREF", b.Name);
        foreach (ImageDefinition d in doc.RootDictionary != null ? AllImageDefs(doc)
            : Enumerable.Empty<ImageDefinition>())
            add(d.FileName, "ẢNH", d.Name);

        string tmp = Path.Combine(Path.GetTempPath(), "dalmerix_etr_" + Guid.NewGuid().ToString("N") + ".dwg");
        try
        {
            // The drawing is saved to a temp copy, so the package holds the current in-memory
            // state and not the file on disk.
            DalmerixCad.Save(doc, tmp);
            // ZipArchiveMode.Create needs a new file, so an existing zip is deleted first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(tmp, name + ".dwg");
                foreach (Tuple<string, string, string> f in files)
                    zip.CreateEntryFromFile(f.Item1, f.Item2.Replace('\\', '/'));
                var list = new StringBuilder();
                list.AppendLine("Đóng gói bởi Lorlefen " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                list.AppendLine(name + ".dwg  (bản vẽ chính" + (string.IsNullOrEmpty(dwgPath) ? "" : ", từ " + dwgPath) + ")");
                foreach (Tuple<string, string, string> f in files)
                    list.AppendLine(f.Item2 + "  (" + f.Item3 + ", từ " + f.Item1 + ")");
                if (missing.Length > 0) list.AppendLine().Append(missing);
                // UTF8Encoding(true) writes a byte-order mark ahead of the inventory text.
                using (var sw = new StreamWriter(zip.CreateEntry("DanhSachTep.txt").Open(), new UTF8Encoding(true)))
                    sw.Write(list.ToString());
            }
        }
        finally { try { File.Delete(tmp); } catch { } }
        // The count is the main drawing plus each packed file; missing references are not counted.
        return "ETRANSMIT: " + (1 + files.Count) + " tệp → " + zipPath
            + (missing.Length > 0 ? "\n" + missing : "");
    }

    private static IEnumerable<ImageDefinition> AllImageDefs(CadDocument doc)
    {
        var seen = new HashSet<ImageDefinition>();
        foreach (RasterImage im in doc.Entities.OfType<RasterImage>()
            .Concat(doc.BlockRecords.SelectMany(b => b.Entities.OfType<RasterImage>())))
            if (im.Definition != null && seen.Add(im.Definition)) yield return im.Definition;
    }

    // --------------------------------------------------------------- SCRIPT

    /// <summary>Split script text into submissions: each space-separated word
    /// is one, and an empty line is one. An open (...) expression is one
    /// submission that keeps the file's newlines until it closes. A line that
    /// starts with ; is a comment; inside an expression, strings may hold
    /// parentheses and a ; outside a string ends the line.</summary>
    public static List<string> ScriptTokens(IEnumerable<string> lines, out int lisp)
    {
        return ScriptTokens(lines, out lisp, null);
    }

    /// <summary>As ScriptTokens, recording in `lineOf` the source line that
    /// began each token.</summary>
    public static List<string> ScriptTokens(IEnumerable<string> lines, out int lisp,
        List<int> lineOf)
    {
        var toks = new List<string>();
        lisp = 0;
        int ln = 0, at0 = 0;
        Action<string, int> emit = (t, at) => { toks.Add(t); if (lineOf != null) lineOf.Add(at); };
        StringBuilder exp = null;       // an open (...) expression
        int depth = 0;
        bool instr = false;
        foreach (string raw in lines)
        {
            string line = raw ?? "";
            ln++;
            string body = line.TrimEnd('\r');
            int i = 0;
            if (exp == null)
            {
                // Comment and empty-line rules apply only outside an open expression; inside one,
                // such lines become part of it.
                if (body.TrimStart().StartsWith(";")) continue;
                if (body.Length == 0) { emit("", ln); continue; }
            }
            else
                exp.Append('\n');
            var word = new StringBuilder();
            bool inq = false, claimed = false;
            for (; i < body.Length; i++)
            {
                char c = body[i];
                if (exp != null)
                {
                    if (instr)
                    {
                        exp.Append(c);
                        // A backslash escape is copied with the character after it, so an escaped
                        // quote does not end the string.
                        if (c == '\\' && i + 1 < body.Length) exp.Append(body[++i]);
                        else if (c == '"') instr = false;
                        continue;
                    }
                    // Outside a string, ";" ends the rest of the line.
                    if (c == ';') { i = body.Length; break; }
                    exp.Append(c);
                    if (c == '"') instr = true;
                    else if (c == '(') depth++;
                    else if (c == ')' && --depth == 0)
                    {
                        emit(exp.ToString(), at0);
                        lisp++;
                        exp = null;
                        instr = false;
                        claimed = true;
                        // One space after the closing parenthesis is consumed so that it does not
                        // emit an empty word.
                        if (i + 1 < body.Length && body[i + 1] == ' ') i++;
                    }
                    continue;
                }
                claimed = false;
                // "(" starts an expression only at the beginning of a word and outside quotes; for
                // example "a(b" stays a plain word.
                if (c == '(' && !inq && word.Length == 0)
                {
                    exp = new StringBuilder("(");
                    depth = 1; instr = false;
                    at0 = ln;
                    continue;
                }
                // Quotes are dropped from the word and only change whether a space splits it.
                if (c == '"') { inq = !inq; continue; }
                if (c == ' ' && !inq) { emit(word.ToString(), ln); word.Clear(); continue; }
                word.Append(c);
            }
            // The trailing word is emitted even when empty, so a line ending in a space still adds
            // an empty submission, just as Enter would.
            if (exp == null && !claimed) emit(word.ToString(), ln);
        }
        // An expression still open at the end of input is submitted as it stands.
        if (exp != null) { emit(exp.ToString(), at0); lisp++; }
        return toks;
    }

    /// <summary>AutoCAD's cancel token is "^C" — any number of pairs, and
    /// nothing else in the token. "^C^C" is a cancel; "a^C" is not, and "^"
    /// alone is not.</summary>
    public static bool IsCancel(string t)
    {
        t = (t ?? "").Trim();
        // Odd lengths fail early, so "^C^" is rejected before the loop reads past the end.
        if (t.Length < 2 || t.Length % 2 != 0) return false;
        for (int i = 0; i < t.Length; i += 2)
            if (t[i] != '^' || (t[i + 1] != 'C' && t[i + 1] != 'c')) return false;
        return true;
    }

    /// <summary>Submit one token to the session: "^C" pairs cancel, and while
    /// a command is running "(expr)" / "!expr" is evaluated as LISP and its
    /// result answers the prompt. Anything else is submitted as it is. Returns
    /// the LISP error, or null.</summary>
    public static string SubmitScriptToken(EditController c, string t)
    {
        t = t ?? "";
        if (IsCancel(t))
        {
            // Twice: the first Escape may only run the command's own cleanup.
            if (!c.IsIdle) { c.Escape(); if (!c.IsIdle) c.Escape(); }
            return null;
        }
        if (!c.IsIdle)
        {
            // A lone "!" is submitted as it is, not evaluated. While idle, expressions also go to
            // the command line unchanged.
            if (t.StartsWith("(") || (t.StartsWith("!") && t.Length > 1))
            {
                string miss;
                string got = LispRun.EvalForPrompt(t, out miss);
                // On a LISP error nothing is submitted to the prompt.
                if (miss != null) return miss;
                c.Submit(got);
                return null;
            }
        }
        c.Submit(t);
        return null;
    }

    public static int RunScript(EditController c, IEnumerable<string> lines,
        out string note)
    {
        int nLisp;
        List<string> toks = ScriptTokens(lines, out nLisp);
        int miss = 0;
        foreach (string tk in toks)
        {
            if (SubmitScriptToken(c, tk) != null) miss++;
        }
        note = "SCRIPT: " + toks.Count + " lần gõ"
            + (nLisp > 0 ? ", " + nLisp + " biểu thức LISP" + (miss > 0 ? " (" + miss + " lỗi)" : "") : "");
        return toks.Count;
    }
}
