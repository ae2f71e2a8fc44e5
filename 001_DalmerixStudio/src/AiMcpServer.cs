using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Dalmerix.Studio;

/// Máy chủ MCP (giao thức Model Context Protocol) chạy loopback trên cổng ngẫu nhiên, bảo vệ bằng token.
/// Streamable HTTP transport tối giản: JSON-RPC batch, yêu cầu 1 phản hồi
/// JSON (không dùng SSE). Chỉ nhận request từ 127.0.0.1 với Authorization: Bearer <token>.
internal sealed class AiMcpServer : IDisposable
{
    private readonly TcpListener tl;
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Called again for every tools/list request, so the tool set can change while the server runs.
    /// </summary>
    private readonly Func<List<Tool>> tools;
    /// <summary>
    /// Takes a tool name and its arguments object; its result is turned into the tools/call
    /// content.
    /// </summary>
    private readonly Func<string, JsonObject, Task<Result>> call;
    /// <summary>
    /// Optional sink for call names and connection errors; it may stay null.
    /// </summary>
    public Action<string>? Log;
    public int Port { get; private set; }
    public string Token { get; private set; }

    /// tools: danh sách tool; call(tên, tham số) → kết quả (text + danh sách ảnh PNG).
    public AiMcpServer(Func<List<Tool>> tools, Func<string, JsonObject, Task<Result>> call)
    {
        this.tools = tools;
        this.call = call;
        // 24 random bytes encode to 32 base64 characters with no padding; swapping '+' and '/'
        // keeps the token plain alphanumeric for the header.
        var b = new byte[24];
        RandomNumberGenerator.Fill(b);
        Token = Convert.ToBase64String(b).Replace('+', 'A').Replace('/', 'B').TrimEnd('=');
        // Port 0 lets the system pick a free port, which is read back after Start.
        tl = new TcpListener(IPAddress.Loopback, 0);
        tl.Start();
        Port = ((IPEndPoint)tl.LocalEndpoint).Port;
        // Fire-and-forget: the constructor returns while accepting goes on in the background.
        _ = Task.Run(Accept);
    }

    private async Task Accept()
    {
        while (!cts.IsCancellationRequested)
        {
            TcpClient c;
            // Cancellation or a stopped listener makes the accept throw, which ends the loop.
            try { c = await tl.AcceptTcpClientAsync(cts.Token); } catch { break; }
            // Each client is served on its own task, so a long tool call on one connection does
            // not block others.
            _ = Task.Run(() => Serve(c));
        }
    }

    // HTTP/1.1 keep-alive: cùng một kết nối được dùng lặp lại cho nhiều JSON-RPC batch — tránh handshake lại mỗi
    // request (LLM call MCP liên tục khi phiên bản vẽ nhiều bước, nhiều sub-agent dùng chung port).
    private async Task Serve(TcpClient c)
    {
        using (c) try
        {
            var s = c.GetStream();
            s.ReadTimeout = 300000; // 5 phút không nhận request → drop kết nối (client đã ngắt hoặc treo)
            while (true)
            {
                var line = await ReadLine(s);
                // End of stream or an empty request line closes the connection.
                if (string.IsNullOrEmpty(line)) break;
                // Only the method is used; the request path is ignored.
                var rl = line.Split(' ');
                var method = rl[0];
                var head = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (true)
                {
                    var h = await ReadLine(s);
                    if (string.IsNullOrEmpty(h)) break;
                    var i = h.IndexOf(':');
                    // Header names are case-insensitive, and a repeated header keeps its last
                    // value.
                    if (i > 0) head[h[..i].Trim()] = h[(i + 1)..].Trim();
                }
                // A missing or non-numeric Content-Length is treated as an empty body.
                int len = head.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n) ? n : 0;
                var body = new byte[len];
                int got = 0;
                // If the peer closes mid-body, Serve returns without replying.
                while (got < len) { int r = await s.ReadAsync(body, got, len - got); if (r <= 0) return; got += r; }
                // Connections stay open by default unless the client sends Connection: close.
                bool keep = !head.TryGetValue("Connection", out var cv) || !cv.Equals("close", StringComparison.OrdinalIgnoreCase);
                if (!head.TryGetValue("Authorization", out var auth) || auth != "Bearer " + Token)
                    await Reply(s, 401, "text/plain", "unauthorized", keep);
                else if (method != "POST")
                    await Reply(s, 405, "text/plain", "method not allowed", keep);
                else
                {
                    var reply = await Handle(Encoding.UTF8.GetString(body));
                    // A null result means every message was a notification, so a 202 is sent with
                    // an empty body.
                    if (reply == null) await Reply(s, 202, null, null, keep);
                    else await Reply(s, 200, "application/json", reply, keep);
                    if (!keep) break;
                }
            }
        }
        catch (Exception e) { try { Log?.Invoke("mcp: " + e.Message); } catch { } }
    }

    /// <summary>
    /// Reads one byte at a time so no body bytes past the blank header line are consumed. It drops
    /// CR, stops at LF, and returns null on end of stream with nothing read or when a line passes
    /// 64 KiB.
    /// </summary>
    private static async Task<string?> ReadLine(Stream s)
    {
        var sb = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, 0, 1) <= 0) return sb.Count > 0 ? Encoding.UTF8.GetString(sb.ToArray()) : null;
            if (one[0] == '\n') break;
            if (one[0] != '\r') sb.Add(one[0]);
            if (sb.Count > 64 * 1024) return null;
        }
        return Encoding.UTF8.GetString(sb.ToArray());
    }

    private static async Task Reply(Stream s, int code, string? type, string? body, bool keep)
    {
        var data = body != null ? Encoding.UTF8.GetBytes(body) : [];
        var status = code == 200 ? "OK" : code == 202 ? "Accepted" : code == 401 ? "Unauthorized" : code == 405 ? "Method Not Allowed" : "Error";
        var head = new StringBuilder($"HTTP/1.1 {code} {status}\r\n");
        if (type != null) head.Append($"Content-Type: {type}; charset=utf-8\r\n");
        // Content-Length is always written so the client can find the end of each response on a
        // reused connection.
        head.Append($"Content-Length: {data.Length}\r\n").Append(keep ? "Connection: keep-alive\r\n" : "Connection: close\r\n").Append("\r\n");
        var hb = Encoding.ASCII.GetBytes(head.ToString());
        await s.WriteAsync(hb, 0, hb.Length);
        if (data.Length > 0) await s.WriteAsync(data, 0, data.Length);
        await s.FlushAsync();
    }

    private async Task<string?> Handle(string json)
    {
        JsonNode? root;
        // Unparsable JSON gets error -32700 with a null id.
        try { root = JsonNode.Parse(json); } catch { return Err(null, -32700, "parse error"); }
        // Batch items run one after another; each reply string is parsed back into a node to place
        // in the output array, and a batch with only notifications yields null.
        if (root is JsonArray batch)
        {
            var outs = new JsonArray();
            foreach (var it in batch)
            {
                var r = await One(it as JsonObject);
                if (r != null) outs.Add(JsonNode.Parse(r));
            }
            return outs.Count > 0 ? outs.ToJsonString() : null;
        }
        return await One(root as JsonObject);
    }

    private async Task<string?> One(JsonObject? m)
    {
        if (m == null) return Err(null, -32600, "invalid request");
        // Cloned because a JsonNode can belong to only one parent, and it is attached to the
        // response object.
        var id = m["id"]?.DeepClone();
        var method = (string?)m["method"] ?? "";
        // The id is checked before the method, so any message without an id, even one with an
        // unknown method, is silently ignored.
        if (id == null) return null; // notification — không phản hồi
        var p = m["params"] as JsonObject ?? new JsonObject();
        try
        {
            switch (method)
            {
                case "initialize":
                    // Echoes the client's protocolVersion when given, otherwise a fixed default.
                    return Ok(id, new JsonObject
                    {
                        ["protocolVersion"] = (string?)p["protocolVersion"] ?? "2025-06-18",
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = "lorlefen", ["version"] = "1.0" }
                    });
                case "ping":
                    return Ok(id, new JsonObject());
                case "tools/list":
                    var arr = new JsonArray();
                    foreach (var t in tools())
                        arr.Add(new JsonObject { ["name"] = t.Name, ["description"] = t.Desc, ["inputSchema"] = t.Schema.DeepClone() });
                    return Ok(id, new JsonObject { ["tools"] = arr });
                case "tools/call":
                    var name = (string?)p["name"] ?? "";
                    var args = p["arguments"] as JsonObject ?? new JsonObject();
                    Log?.Invoke($"mcp call {name}");
                    Result res;
                    // A throwing tool becomes a normal result with isError set and no JSON-RPC
                    // error, so the model sees the message.
                    try { res = await call(name, args); }
                    catch (Exception e) { res = new Result { Error = true }.Text("Lỗi: " + e.Message); }
                    var content = new JsonArray();
                    foreach (var ci in res.Content) content.Add(ci.DeepClone());
                    return Ok(id, new JsonObject { ["content"] = content, ["isError"] = res.Error });
                default:
                    return Err(id, -32601, "method not found: " + method);
            }
        }
        catch (Exception e) { return Err(id, -32603, e.Message); }
    }

    private static string Ok(JsonNode id, JsonObject result) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToJsonString();

    private static string Err(JsonNode? id, int code, string msg) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = msg } }.ToJsonString();

    public void Dispose() { try { cts.Cancel(); tl.Stop(); } catch { } }

    public sealed class Tool { public string Name; public string Desc; public JsonObject Schema; }

    public sealed class Result
    {
        public bool Error;
        public List<JsonObject> Content = [];
        /// <summary>
        /// Text and Image return the same Result so calls can be chained; null text is stored as an
        /// empty string.
        /// </summary>
        public Result Text(string t) { Content.Add(new JsonObject { ["type"] = "text", ["text"] = t ?? "" }); return this; }
        /// <summary>
        /// The bytes are always labelled image/png, so callers must pass PNG data.
        /// </summary>
        public Result Image(byte[] png) { Content.Add(new JsonObject { ["type"] = "image", ["data"] = Convert.ToBase64String(png), ["mimeType"] = "image/png" }); return this; }
    }
}
