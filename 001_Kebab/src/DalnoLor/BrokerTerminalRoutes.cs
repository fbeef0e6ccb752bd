/*
 * Routes terminal, broker, history and latency requests either to the broker process that owns the
 * terminal or to answers built from dalnolor's own state. On the KebabHttp port, TryHandle filters
 * paths with Claims and passes them to Proxy, which holds the routing. TryHandle writes the answer
 * and then, after a successful write to a terminal path, runs the AfterMutation bookkeeping. Proxy
 * finds the owning broker through BrokerManager.OwnerOf and forwards with BrokerManager.Call;
 * after a kill or delete it also stops that broker's output feed. The WebSocket handler streams a
 * TerminalOutputHub subscription to the client while a background receive loop turns typed text
 * and resize frames into broker calls.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared.Json;
using Kebab.Shared.Ws;

namespace Kebab.DalnoLor;

/// <summary>
/// The terminal routes of both ports. <see cref="Proxy"/> answers a terminal request as the broker
/// that holds the terminal does, plus the routes dalnolor answers itself (terminal list across
/// brokers, create in a new broker, /history, vistui.jpg, /api/brokers/*, /api/latency).
/// The KebabHttp port reaches it through <see cref="TryHandle"/>, which the plugin dispatch calls;
/// the ASP.NET port through the providers given to KebabAspNetHost.StartIfEnabled.
/// </summary>
internal static class BrokerTerminalRoutes
{
    private const string TerminalPrefix = "/api/terminal/";
    private const string AiTerminalPrefix = "/api/ai/terminal/";

    /// <summary>True when the path is one of the terminal, broker or history routes.</summary>
    public static bool Claims(string path) =>
        path is "/api/terminals" or "/api/ai/terminals" or "/api/latency"
        || path.StartsWith(TerminalPrefix, StringComparison.Ordinal)
        || path.StartsWith(AiTerminalPrefix, StringComparison.Ordinal)
        || path.StartsWith("/api/broker/", StringComparison.Ordinal)
        || path.StartsWith("/api/brokers/", StringComparison.Ordinal)
        || path.StartsWith("/api/history/", StringComparison.Ordinal)
        || path.StartsWith("/api/ai/history/", StringComparison.Ordinal);

    /// <summary>KebabHttp entry: answers the routes of <see cref="Claims"/>, false for any other path.</summary>
    [KebabSkillDoc("terminal", "GET", "/api/terminals", "List the terminals of every broker (/api/ai/terminals: the agents' view of the same list).")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/create", "Start a terminal in a new broker; the answer carries its id and brokerPid.", Body = "{name?, command?:[...], workdir?, cols?, rows?, env?:{}, id?, temporary?}")]
    [KebabSkillDoc("terminal", "GET", "/api/terminal/{id}", "Read one terminal's info.")]
    [KebabSkillDoc("terminal", "GET", "/api/terminal/{id}/output", "Read the last output lines.", Notes = "?n=200")]
    [KebabSkillDoc("terminal", "GET", "/api/ai/terminal/{id}/tui", "Read the screen: lines, cursor, status, size and the pending delivery.", Notes = "?n=")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/input", "Type text into the terminal.", Body = "{text|base64, submit?, bracketed?, submitDelayMs?}", Notes = "On /api/ai/terminal/{id}/input, and on the ASP.NET port, also senderName, reason, sourcePlugin, sourceFunction.")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/key", "Send one named key (enter, tab, escape, up, ctrl+c, f1, ...).", Body = "{key, expectedTuiHash?}", Notes = "On /api/ai/terminal/{id}/key also senderName, reason.")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/resize", "Resize the terminal.", Body = "{cols, rows}")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/rename", "Rename the terminal.", Body = "{name}")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/temporary", "Mark the terminal temporary or permanent.", Body = "{temporary:true|false}")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/kill", "Kill the terminal's program; the terminal stays listed and can be reset.")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/reset", "Start the terminal's program again.")]
    [KebabSkillDoc("terminal", "POST", "/api/terminal/{id}/delete", "Kill the terminal and drop it from the list.")]
    [KebabSkillDoc("terminal", "GET", "/api/terminal/{id}/pending-delivery", "Read the delivery queued for the terminal (POST sets it, DELETE clears it).", Body = "POST: {messageText, senderName?, reason?, mode?, waitingFor?, deliveryId?}")]
    [KebabSkillDoc("terminal", "GET", "/api/terminal/{id}/history", "Read the terminal's operation history.")]
    [KebabSkillDoc("terminal", "GET", "/api/terminal/{id}/vistui.jpg", "The terminal's screen as a JPEG.")]
    [KebabSkillDoc("terminal", "GET", "/api/history/kebab", "Read the terminal operation history of all terminals.", Notes = "?limit=200&aiOnly=true")]
    [KebabSkillDoc("terminal", "GET", "/api/brokers/inventory", "List the live brokers with their terminals.")]
    [KebabSkillDoc("terminal", "GET", "/api/brokers/watch", "Check each live broker's health.")]
    [KebabSkillDoc("terminal", "POST", "/api/brokers/kill/{pid}", "Kill one broker and its terminals (also POST /api/brokers/kill {pid}).")]
    [KebabSkillDoc("terminal", "POST", "/api/brokers/kill-all", "Kill every live broker.")]
    [KebabSkillDoc("terminal", "GET", "/api/latency", "Measure the round trip to each live broker.")]
    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath;
        // Returning false hands the path back to the plugin dispatch, so other handlers can answer
        // it.
        if (!Claims(path)) return false;
        var method = ctx.Request.Method.ToUpperInvariant();
        // GET bodies are dropped, so Proxy and the broker see null rather than whatever the client
        // sent.
        var body = method == "GET" ? null : ctx.Request.Body;
        BrokerProxyResult result;
        // A throw from routing, from a broker call or from the history loopback becomes a 502 that
        // names the route, so the client still gets a JSON answer.
        try { result = Proxy(method, path, ctx.Request.Query, body, ctx.Request.ContentType); }
        catch (Exception ex) { result = KebabHttp.JsonResult(502, new { ok = false, error = ex.Message, route = path }); }
        // A result without a content type is sent as JSON, and one without a body is sent as zero
        // bytes.
        ctx.Response.WriteStatus(result.StatusCode, result.ContentType ?? "application/json; charset=utf-8", result.Body ?? Array.Empty<byte>());
        // Bookkeeping runs after the response is written and only for 2xx non-GET answers on
        // /api/terminal/ or /api/ai/terminal/ paths, create included; writes to broker and history
        // routes skip it.
        if (method != "GET" && result.StatusCode is >= 200 and < 300 && IsTerminalPath(path))
            AfterMutation(path);
        return true;
    }

    /// <summary>What the ASP.NET proxy does after a terminal write: history, TerminalRemoved, nudge.</summary>
    private static void AfterMutation(string path)
    {
        try
        {
            // Only a delete announces a removal: for "/api/terminal/abc/delete" the split gives id
            // "abc". Every qualifying write is then recorded and nudged.
            if (path.EndsWith("/delete", StringComparison.Ordinal))
            {
                var (id, _) = SplitTerminalPath(path);
                if (!string.IsNullOrEmpty(id)) KebabAspNetHost.BroadcastTerminalRemoved(id);
            }
            KebabAspNetHost.RecordBrokerMutation(path);
            KebabAspNetHost.NudgeBroadcast();
        }
        catch
        {
            // Bookkeeping never fails the answered write.
        }
    }

    private static bool IsTerminalPath(string path) =>
        path.StartsWith(TerminalPrefix, StringComparison.Ordinal) || path.StartsWith(AiTerminalPrefix, StringComparison.Ordinal);

    /// <summary>(id, action) of /api/[ai/]terminal/{id}[/action]; ("", "") for other paths.</summary>
    private static (string Id, string Action) SplitTerminalPath(string path)
    {
        string rest;
        if (path.StartsWith(AiTerminalPrefix, StringComparison.Ordinal)) rest = path.Substring(AiTerminalPrefix.Length);
        else if (path.StartsWith(TerminalPrefix, StringComparison.Ordinal)) rest = path.Substring(TerminalPrefix.Length);
        else return ("", "");
        // The id is the first segment after the prefix and the action is the rest.
        // "/api/ai/terminal/t1/key" gives ("t1", "key"), "/api/terminal/t1" gives ("t1", "") and
        // "/api/terminal/t1/a/b" gives ("t1", "a/b").
        var slash = rest.IndexOf('/');
        return slash >= 0 ? (rest.Substring(0, slash), rest.Substring(slash + 1)) : (rest, "");
    }

    private static BrokerProxyResult Json(int status, object payload) => KebabHttp.JsonResult(status, payload);

    /// <summary>Answers one terminal route. Query comes without '?', null or empty when absent.</summary>
    public static BrokerProxyResult Proxy(string method, string path, string? query, byte[]? body, string? contentType)
    {
        // Uppercasing lets the ASP.NET side pass the method in any case; all later comparisons use
        // uppercase literals.
        method = method.ToUpperInvariant();
        if (path is "/api/terminals" or "/api/ai/terminals")
        {
            if (method != "GET") return Json(405, new { ok = false, error = "method not allowed" });
            // The rows are sent as a bare JSON array, not wrapped in an ok envelope; the flag
            // selects the agents' view on the /api/ai path.
            var rows = new JsonArray(BrokerManager.ListTerminals(path == "/api/ai/terminals").Select(r => (JsonNode)r).ToArray());
            return new BrokerProxyResult { StatusCode = 200, ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(rows.ToJsonString()) };
        }
        // Create must be matched before SplitTerminalPath, which would otherwise take "create" for
        // a terminal id.
        if (path is "/api/terminal/create" or "/api/ai/terminal/create")
        {
            if (method != "POST") return Json(405, new { ok = false, error = "method not allowed" });
            return BrokerManager.CreateTerminal(body, contentType);
        }
        // Latency is answered for any method.
        if (path == "/api/latency") return Json(200, BrokerManager.Latency());
        if (path.StartsWith("/api/brokers/", StringComparison.Ordinal)) return Brokers(method, path, body);
        if (path.StartsWith("/api/broker/", StringComparison.Ordinal))
        {
            // Broker-wide routes go unchanged to the first live broker that BrokerManager.Live
            // yields, and get a 503 when there is none.
            var any = BrokerManager.Live().FirstOrDefault();
            return any is null
                ? Json(503, new { ok = false, error = "no broker running" })
                : BrokerManager.Call(any, method, path, query, body, contentType);
        }
        if (path.StartsWith("/api/history/", StringComparison.Ordinal) || path.StartsWith("/api/ai/history/", StringComparison.Ordinal))
            return KebabHistory(path, query);

        var (id, action) = SplitTerminalPath(path);
        // A bare "/api/terminal/" splits to an empty id.
        if (string.IsNullOrEmpty(id)) return Json(404, new { ok = false, error = "missing session id" });
        // History comes from the history plugin, not a broker, so it is served before the owner
        // lookup and works for terminals no live broker holds.
        if (action == "history" && method == "GET") return TerminalHistory(id, query);
        var owner = BrokerManager.OwnerOf(id);
        if (owner is null) return Json(404, new { ok = false, error = "not found", id });
        // The JPEG is drawn here from the broker's /tui answer; the broker is never asked for an
        // image.
        if (action == "vistui.jpg" && method == "GET") return VisTui(owner, id);
        var result = BrokerManager.Call(owner, method, path, query, body, contentType);
        // Cleanup runs only when the broker accepted the kill or delete. A delete also drops the
        // id from BrokerManager, while a killed terminal stays listed.
        if (method == "POST" && action is ("kill" or "delete") && result.StatusCode is >= 200 and < 300)
        {
            // The broker holds this one terminal, so its output ring has no reader left to feed.
            TerminalOutputHub.StopFor(owner.Pid);
            if (action == "delete") BrokerManager.ForgetTerminal(id);
        }
        return result;
    }

    private static BrokerProxyResult Brokers(string method, string path, byte[]? body)
    {
        // rest is the route after "/api/brokers/", e.g. "kill/4242" or "inventory".
        var rest = path.Substring("/api/brokers/".Length);
        if (method == "GET" && rest == "inventory") return Json(200, BrokerManager.Inventory());
        if (method == "GET" && rest == "watch") return Json(200, BrokerManager.Watch());
        if (method == "POST" && rest == "kill-all") return Json(200, BrokerManager.KillAll());
        // "kill/4242" kills pid 4242. A non-numeric tail such as "kill/abc" is answered like an
        // unknown route.
        if (method == "POST" && rest.StartsWith("kill/", StringComparison.Ordinal))
            return int.TryParse(rest.Substring(5), out var pidInPath)
                ? Json(200, BrokerManager.Kill(pidInPath))
                : Json(404, new { ok = false, error = "unknown route", path });
        if (method == "POST" && rest == "kill")
        {
            var pid = 0;
            try
            {
                // An empty body parses as "{}". A missing, malformed or non-numeric pid leaves pid
                // at 0, and that 0 is still passed to Kill.
                using var doc = JsonDocument.Parse(body is { Length: > 0 } ? body : "{}"u8.ToArray());
                pid = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(doc.RootElement, "pid"), 0);
            }
            catch { }
            return Json(200, BrokerManager.Kill(pid));
        }
        return Json(404, new { ok = false, error = "unknown route", path });
    }

    /// <summary>/api/[ai/]history/kebab and its old name terminalman: the operation history's kebab ring.</summary>
    private static BrokerProxyResult KebabHistory(string path, string? query)
    {
        // The scope is the last path segment, so "/api/history/kebab" and "/api/ai/history/kebab"
        // both give "kebab".
        var scope = path.Substring(path.LastIndexOf('/') + 1);
        if (scope is not ("kebab" or "terminalman")) return Json(404, new { ok = false, error = "unknown route", path });
        var q = KebabHttp.ParseQuery(query ?? "");
        // The limit defaults to 200 when it is absent or not an integer; it is not bounded here.
        var limit = q.TryGetValue("limit", out var l) && int.TryParse(l, out var n) ? n : 200;
        // The /api/ai path forces aiOnly. Elsewhere only the exact lowercase value "true" turns it
        // on.
        var aiOnly = path.StartsWith("/api/ai/", StringComparison.Ordinal) || (q.TryGetValue("aiOnly", out var a) && a == "true");
        return Json(200, new { ok = true, log = AgentOperationHistoryPlugin.GetKebabEntries(limit, aiOnly) });
    }

    /// <summary>A terminal's operation history, read from the history plugin on the KebabHttp port.</summary>
    private static BrokerProxyResult TerminalHistory(string id, string? query)
    {
        // The history is fetched over loopback HTTP from this process's own KebabHttp port with
        // the current token, synchronously and with a 10 s timeout. Failures throw up to
        // TryHandle's 502.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"http://127.0.0.1:{Config.Port}/api/plugins/agent-operation-history/terminal/{Uri.EscapeDataString(id)}"
            + (string.IsNullOrEmpty(query) ? "" : "?" + query));
        request.Headers.TryAddWithoutValidation("X-Kebab-Token", Auth.CurrentToken());
        using var response = http.Send(request);
        using var ms = new MemoryStream();
        response.Content.ReadAsStream().CopyTo(ms);
        // The plugin's status, content type and bytes are passed through untouched.
        return new BrokerProxyResult { StatusCode = (int)response.StatusCode, ContentType = response.Content.Headers.ContentType?.ToString(), Body = ms.ToArray() };
    }

    /// <summary>The terminal's screen as a JPEG, drawn from its /tui snapshot.</summary>
    private static BrokerProxyResult VisTui(BrokerManager.BrokerInfo owner, string id)
    {
        // The snapshot is always read through the /api/ai/ route, whichever route asked for the
        // picture.
        var tui = BrokerManager.Call(owner, "GET", AiTerminalPrefix + id + "/tui", null, null, null);
        // A failed or empty /tui answer is returned as is, so the client sees the broker's status
        // instead of an image.
        if (tui.StatusCode != 200 || tui.Body is null) return tui;
        var (lines, row, col) = ReadScreen(JsonDocument.Parse(tui.Body).RootElement);
        return new BrokerProxyResult
        {
            StatusCode = 200,
            ContentType = "image/jpeg",
            Body = TuiPngRenderer.Render(lines, row, col, TuiPngRenderer.ImageFormat.Jpeg),
            Headers = new Dictionary<string, string> { ["Cache-Control"] = "no-store" }
        };
    }

    /// <summary>Screen lines and the cursor as a row index from the top (-1 when none) of a /tui answer.</summary>
    internal static (List<string> Lines, int Row, int Col) ReadScreen(JsonElement tui)
    {
        var lines = new List<string>();
        var lv = JsonHelper.GetPropertyOrDefault(tui, "lines");
        if (lv.ValueKind == JsonValueKind.Array)
            foreach (var l in lv.EnumerateArray())
                lines.Add(l.ValueKind == JsonValueKind.String ? l.GetString() ?? "" : "");
        var cursor = JsonHelper.GetPropertyOrDefault(tui, "cursor");
        // The broker counts the cursor row from the last screen line.
        var fromTail = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(cursor, "row"), -1);
        var col = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(cursor, "col"), -1);
        // With 24 lines, a tail row of 0 gives row 23 and a tail row of 3 gives row 20. A tail row
        // of 24, or a missing one, gives -1. The column is not range-checked.
        var row = fromTail >= 0 && fromTail < lines.Count ? lines.Count - 1 - fromTail : -1;
        return (lines, row, col);
    }

    /// <summary>
    /// /ws/terminal/{id} on the KebabHttp port: the terminal's live output from its broker's ring
    /// (through TerminalOutputHub), and input and resize sent back to the broker.
    /// </summary>
    public static void HandleTerminalWebSocket(string requestText, Stream stream, object? state)
    {
        var path = CockpitRequestParsing.ReadRequestPath(requestText, true);
        // The id is the rest of the path with surrounding slashes trimmed, so "/ws/terminal/abc/"
        // gives "abc".
        var id = path.Length > "/ws/terminal/".Length ? path.Substring("/ws/terminal/".Length).Trim('/') : "";
        // The raw stream already carries the upgraded connection, so the socket is created
        // directly over it in server mode with a 30 s keep-alive.
        using var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
        var owner = BrokerManager.OwnerOf(id);
        if (owner is null)
        {
            // An unknown terminal is closed with PolicyViolation; close errors are ignored because
            // the client may already be gone.
            try { ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "terminal not found", CancellationToken.None).GetAwaiter().GetResult(); } catch { }
            return;
        }
        // The subscription follows the owning broker's pid and is disposed when the handler
        // returns.
        using var subscription = TerminalOutputHub.Subscribe(owner.Pid);
        // Input is received on its own task, so reading from the client never blocks the send loop
        // below.
        var reader = Task.Run(() => ReceiveInput(ws, owner, id));
        try
        {
            // The loop stops when the socket leaves Open or when the receive task ends, for
            // example after the client sends Close.
            while (ws.State == WebSocketState.Open && !reader.IsCompleted)
            {
                // A null chunk means there is nothing to send, and the loop goes back to re-check
                // the socket state.
                var chunk = subscription.Take(250);
                if (chunk != null)
                    ws.SendAsync(chunk, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        catch
        {
            // The client went away.
        }
        // The receive task gets up to one second to finish; its failures are ignored.
        try { reader.Wait(1000); } catch { }
    }

    private static async Task ReceiveInput(WebSocket ws, BrokerManager.BrokerInfo owner, string id)
    {
        // Fragments are collected in message until EndOfMessage, so a message larger than the 64
        // KiB buffer is still decoded whole.
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var received = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                // The Close reply is best effort, since the peer may have dropped the connection
                // already.
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                return;
            }
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            // The binary flag lets the decoder tell raw pty bytes from text control frames.
            var frame = WebSocketFrame.Decode(message.ToArray(), received.MessageType == WebSocketMessageType.Binary);
            // Clearing the stream here starts the next message empty.
            message.SetLength(0);
            // Only pty frames with text and resize frames with positive cols and rows reach the
            // broker. Other frames are dropped, and the broker's answers are not read.
            if (frame.Kind == WsFrameKind.Pty && frame.Text.Length > 0)
                BrokerManager.Call(owner, "POST", TerminalPrefix + id + "/input", null, JsonSerializer.SerializeToUtf8Bytes(new { text = frame.Text }), "application/json");
            else if (frame.Type == "resize" && frame.Cols > 0 && frame.Rows > 0)
                BrokerManager.Call(owner, "POST", TerminalPrefix + id + "/resize", null, JsonSerializer.SerializeToUtf8Bytes(new { cols = frame.Cols, rows = frame.Rows }), "application/json");
        }
    }
}
