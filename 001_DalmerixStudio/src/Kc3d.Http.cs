/*
 * Serves one HTTP/1.1 request per TCP connection for the local 3D viewer. Handle reads the header
 * block up to the first blank line. It takes the method, path, query and the Content-Length, Host
 * and Origin headers, reads the body, then routes the request. POST /act goes to Act, GET
 * /data.json returns the current model JSON, GET /ev returns queued events through Events, and any
 * other path is read from the viewer folder by Static. Every response closes the connection and
 * carries no-store caching, so pages must poll /ev again for new events.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Dalmerix.Studio;

// Toàn bộ lớp nằm trong partial class KcView3dWeb (khai báo ở Kc3d.cs).
static partial class KcView3dWeb
{
    static void Handle(TcpClient c)
    {
        try
        {
            using (c)
            {
                // These timeouts make a stalled Read or Write throw, and the outer catch ends the
                // request instead of holding a pool thread.
                c.ReceiveTimeout = 10000; c.SendTimeout = 30000;
                var ns = c.GetStream();
                // Đọc tiêu đề (kết thúc bằng dòng trống).
                var hb = new byte[16384];
                // n counts the bytes buffered so far; bodyAt is the index just past the CRLFCRLF
                // terminator and stays -1 until it is found.
                int n = 0, bodyAt = -1;
                // The headers must fit in 16384 bytes. If the buffer fills with no terminator, the
                // loop stops and the connection closes without a reply.
                while (bodyAt < 0 && n < hb.Length)
                {
                    int r = ns.Read(hb, n, hb.Length - n);
                    if (r <= 0) return;
                    // The scan restarts 3 bytes before the new data so a terminator split across
                    // reads is still found. For example, if the previous read ended in "\r\n\r" at
                    // n=100, scanning resumes at k=97.
                    for (int k = Math.Max(0, n - 3); k + 3 < n + r; k++)
                        if (hb[k] == 13 && hb[k + 1] == 10 && hb[k + 2] == 13 && hb[k + 3] == 10)
                        { bodyAt = k + 4; break; }
                    n += r;
                }
                if (bodyAt < 0) return;
                var hdr = Encoding.ASCII.GetString(hb, 0, bodyAt).Split("\r\n");
                var req = hdr[0].Split(' ');
                // A request line with fewer than two space-separated parts gets no response.
                if (req.Length < 2) return;
                var method = req[0];
                var target = req[1];
                int q = target.IndexOf('?');
                string path = q < 0 ? target : target.Substring(0, q);
                string query = q < 0 ? "" : target.Substring(q + 1);
                long len = 0; string host = null, origin = null;
                for (int i = 1; i < hdr.Length; i++)
                {
                    int colon = hdr[i].IndexOf(':');
                    // colon <= 0 skips lines with no header name, including the empty strings that
                    // the split leaves after the final CRLF pair.
                    if (colon <= 0) continue;
                    var key = hdr[i].Substring(0, colon).Trim();
                    var val = hdr[i].Substring(colon + 1).Trim();
                    // NumberStyles.None accepts digits only, so a signed or malformed length makes
                    // TryParse leave len at 0 and the body is read as empty. When a header
                    // repeats, its last occurrence decides.
                    if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        long.TryParse(val, NumberStyles.None, IC, out len);
                    else if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)) host = val;
                    else if (key.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = val;
                }
                int code = 200; string ctype = "application/json; charset=utf-8";
                byte[] outBytes;
                // The declared length is checked before the body buffer is allocated, so an
                // oversize request is answered 413 without reading its body.
                if (len > MaxBody)
                { code = 413; ctype = "text/plain; charset=utf-8"; outBytes = TooBigB; }
                else
                {
                byte[] body = new byte[(int)len];
                int got = Math.Min(n - bodyAt, body.Length);
                Buffer.BlockCopy(hb, bodyAt, body, 0, got);
                // If the client closes early, the body stays short and only the got bytes are
                // decoded for /act.
                while (got < body.Length)
                {
                    int r = ns.Read(body, got, body.Length - got);
                    if (r <= 0) break;
                    got += r;
                }
                if ((host != null && !Mine(host, "")) || (method == "POST" && origin != null
                    && !Mine(origin, "http://")))
                { code = 403; ctype = "text/plain; charset=utf-8"; outBytes = DeniedB; }
                else if (method == "POST" && path == "/act")
                { Act(Encoding.UTF8.GetString(body, 0, got)); outBytes = U("{\"ok\":true}"); }
                else if (method != "GET" && method != "HEAD")
                { code = 405; ctype = "text/plain; charset=utf-8"; outBytes = U("405"); }
                else if (path == "/data.json")
                    outBytes = U(data ?? "{\"els\":[],\"storeys\":[]}");
                else if (path == "/ev")
                    outBytes = U(Events(query));
                else
                    outBytes = Static(path, out code, out ctype);
                }   // đuôi đóng if (len > MaxBody)

                // The reason phrase follows the code, and any code not listed here falls through
                // to "Payload Too Large", so a new status code needs its own branch.
                var resp =
                    "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 404 ? "Not Found" : code == 403 ? "Forbidden" : code == 405 ? "Method Not Allowed" : "Payload Too Large") + "\r\n" +
                    "Content-Type: " + ctype + "\r\n" +
                    "Content-Length: " + outBytes.Length + "\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "X-Content-Type-Options: nosniff\r\n" +   // không đoán ngược html/svg thành mã chạy
                    "Connection: close\r\n\r\n";
                var h = Encoding.ASCII.GetBytes(resp);
                ns.Write(h, 0, h.Length);
                // HEAD receives the same headers, including the Content-Length of the body it
                // would have got, but no body.
                if (method != "HEAD") ns.Write(outBytes, 0, outBytes.Length);
            }
        }
        catch { /* client đóng giữa chừng */ }
    }

    /// <summary>Sự kiện mới hơn <c>since</c> cho trang đang hỏi.</summary>
    static string Events(string query)
    {
        // since stays 0 when the parameter is missing or unparsable, so every buffered event is
        // returned; if several since= parts appear, the last parsable one wins.
        int since = 0;
        foreach (var part in query.Split('&'))
            if (part.StartsWith("since=", StringComparison.Ordinal))
                int.TryParse(part.Substring(6), NumberStyles.Integer, IC, out since);
        var ed = ctl?.Ed;
        // When a model exists but the editor now shows a different document from the one built,
        // one stale event is queued. staleSent stops it repeating until Rebuild clears the flag.
        if (ed != null && data != null && !staleSent && !IsBuilt(ed.Doc))
        {
            staleSent = true;
            Push("{\"stale\":1}");
        }
        var sb = new StringBuilder();
        lock (gate)
        {
            // OnSel reads this timestamp and ignores selection changes when no poll has arrived in
            // the last 5 seconds.
            lastPoll = Environment.TickCount64;
            // The result looks like {"seq":7,"ver":2,"ev":[...]}, with each event's stored JSON
            // appended raw. A later call with since=7 then returns only events pushed after this
            // one.
            sb.Append("{\"seq\":").Append(N(seq)).Append(",\"ver\":").Append(N(ver)).Append(",\"ev\":[");
            bool first = true;
            foreach (var ev in evs)
            {
                // Push keeps only the newest 60 events, so a caller that falls further behind
                // never sees the older ones.
                if (ev.Key <= since) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(ev.Value);
            }
            sb.Append("]}");
        }
        return sb.ToString();
    }

    static byte[] Static(string path, out int code, out string type)
    {
        // Every path except a successful read leaves a 404 or 403 plain-text answer.
        code = 404;
        type = "text/plain; charset=utf-8";
        try
        {
            // "/" maps to index.html. Other paths are percent-decoded after the leading slash, so
            // "/img%20a.png" becomes "img a.png".
            string f = path == "/" ? "index.html"
                : path.StartsWith("/", StringComparison.Ordinal) ? Uri.UnescapeDataString(path.Substring(1))
                : null;
            if (string.IsNullOrEmpty(f)) return U(NotFound);
            // A colon would let Path.Combine treat a drive-qualified name such as C:x as rooted,
            // and NUL is refused outright; both get 403.
            if (f.IndexOf('\0') >= 0 || f.IndexOf(':') >= 0)
            { code = 403; return U(Denied); }
            string root = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments. For example, "../x" resolves outside root,
            // fails the prefix test below and returns 403. Root ends with a separator, so a
            // sibling folder whose name merely starts with the same text cannot pass.
            string fp = Path.GetFullPath(Path.Combine(root, f.Replace('/', Path.DirectorySeparatorChar)));
            if (!fp.StartsWith(root, StringComparison.Ordinal))
            { code = 403; return U(Denied); }
            if (!File.Exists(fp)) return U(NotFound);
            var b = File.ReadAllBytes(fp);
            // The content type comes from the file extension only; unknown extensions are sent as
            // octet-stream, and the nosniff header keeps browsers from reinterpreting them.
            switch (Path.GetExtension(fp).ToLowerInvariant())
            {
                case ".html": type = "text/html; charset=utf-8"; break;
                case ".js": type = "text/javascript; charset=utf-8"; break;
                case ".css": type = "text/css; charset=utf-8"; break;
                case ".json": type = "application/json; charset=utf-8"; break;
                case ".png": type = "image/png"; break;
                case ".svg": type = "image/svg+xml"; break;
                default: type = "application/octet-stream"; break;
            }
            code = 200;
            return b;
        }
        catch { code = 404; type = "text/plain; charset=utf-8"; return U(NotFound); }
    }
}
