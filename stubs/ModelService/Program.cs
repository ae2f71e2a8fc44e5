// Plain stand-in for the assistant's model service (the service can't be had here). It listens on
// 127.0.0.1 at the port given as its argument and answers POST /v1/messages in the shape that
// AssistantGallebex.AskAsync reads: a message whose one text block is the JSON of the reply schema.
// It understands nothing: the words of the user's request come back as command-line keys (mode
// "keys"), so the program's own parsing and applying run on the user's input. Any key is taken; a
// request with no key, another path or no user text gets a plain error.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 8790;
var http = new HttpListener();
http.Prefixes.Add($"http://127.0.0.1:{port}/");
http.Start();
Console.WriteLine($"model service stand-in on http://127.0.0.1:{port}");
while (true)
{
    var ctx = http.GetContext();
    _ = Task.Run(() =>
    {
        try { Answer(ctx); }
        catch (Exception e) { Send(ctx, 500, Error("api_error", e.Message)); }
    });
}

static void Answer(HttpListenerContext ctx)
{
    var rq = ctx.Request;
    if (rq.HttpMethod != "POST" || rq.Url!.AbsolutePath != "/v1/messages")
    { Send(ctx, 404, Error("not_found_error", rq.HttpMethod + " " + rq.Url!.AbsolutePath + " is not served")); return; }
    if (string.IsNullOrEmpty(rq.Headers["x-api-key"]) && string.IsNullOrEmpty(rq.Headers["authorization"]))
    { Send(ctx, 401, Error("authentication_error", "no API key given")); return; }
    JsonNode body;
    try { body = JsonNode.Parse(new StreamReader(rq.InputStream, Encoding.UTF8).ReadToEnd())!; }
    catch (Exception e) { Send(ctx, 400, Error("invalid_request_error", "body is not JSON: " + e.Message)); return; }
    // The last user message's text: a plain string, or the text blocks of its content.
    string text = null;
    foreach (var m in body["messages"] as JsonArray ?? [])
        if ((string)m?["role"] == "user")
            text = m["content"] is JsonArray blocks
                ? string.Concat(blocks.Where(b => (string)b?["type"] == "text").Select(b => (string)b["text"]))
                : (string)m["content"];
    if (string.IsNullOrWhiteSpace(text))
    { Send(ctx, 400, Error("invalid_request_error", "messages: a user message with text is required")); return; }
    // The program puts the drawing's context first and the request after "User request:".
    int at = text.LastIndexOf("User request:", StringComparison.Ordinal);
    var words = (at >= 0 ? text[(at + 13)..] : text).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    var reply = new JsonObject
    {
        ["mode"] = "keys", ["sentence"] = "",
        ["steps"] = new JsonArray(words.Select(w => (JsonNode)w).ToArray()),
        ["needs_selection"] = false,
        ["explanation"] = "Gõ các từ của yêu cầu vào dòng lệnh.",
    };
    Send(ctx, 200, new JsonObject
    {
        ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant",
        ["model"] = (string)body["model"] ?? "",
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply.ToJsonString() }),
        ["stop_reason"] = "end_turn", ["stop_sequence"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length, ["output_tokens"] = words.Length },
    });
}

static JsonObject Error(string type, string message) => new()
{ ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };

static void Send(HttpListenerContext ctx, int code, JsonObject json)
{
    var data = Encoding.UTF8.GetBytes(json.ToJsonString());
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = "application/json";
    ctx.Response.ContentLength64 = data.Length;
    ctx.Response.OutputStream.Write(data);
    ctx.Response.Close();
}
