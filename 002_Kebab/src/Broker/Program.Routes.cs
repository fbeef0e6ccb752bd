/*
 * Routes each request that reaches the broker's HTTP listener. It first checks a shared token,
 * then matches the path and method in order against health and state reports, terminal listing and
 * creation, and the per-terminal actions under /api/terminal/{id}/ and /api/ai/terminal/{id}/. The
 * Sessions dictionary, keyed by terminal id, is the state every route reads. Routes that change a
 * session or that dictionary then write an audit record and call PersistRunningTerminalsState with
 * a short reason tag. The /api/ai/ variants also require sender and reason fields on writes and
 * update the session's HumanInput tracker.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kebab.Shared;
using Kebab.Shared.Json;
using Kebab.Shared.Models;
using Kebab.Shared.Terminal;

namespace Kebab.Broker;

static partial class Program
{
    /// <summary>
    /// Writes exactly one response per request: each matched branch writes its JSON and returns, a
    /// matched prefix with no matching action ends in a 404, and the outer catch turns any escaped
    /// exception into a 500.
    /// </summary>
    static async Task HandleUnifiedRequest(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        try
        {
            var path = req.Url?.AbsolutePath ?? "/";
            var method = req.HttpMethod;
            // The token is taken from the X-Kebab-Token header first, then from Authorization with
            // "Bearer " removed, then from the ?token= query value; the first non-null one wins.
            var token = req.Headers["X-Kebab-Token"] ?? req.Headers["Authorization"]?.Replace("Bearer ", "") ?? req.QueryString["token"];

            // Only /health is reachable without the token; every other path needs an exact,
            // case-sensitive match with Token.
            if (path != "/health" && token != Token)
            {
                // A WebSocket upgrade request gets a bare 401 status and a closed response, while
                // a plain HTTP request gets a JSON error body.
                if (req.IsWebSocketRequest) { res.StatusCode = 401; res.Close(); } else await WriteJson(res, 401, new { ok = false, error = "unauthorized" });
                return;
            }

            // Endpoints
            if (req.IsWebSocketRequest && path.StartsWith("/ws/terminal/"))
            {
                // The session id is what follows the prefix, with slashes trimmed from both ends;
                // for example "/ws/terminal/ab12/" gives "ab12".
                var sessionId = path.Substring("/ws/terminal/".Length).Trim('/');
                await HandleWebSocketAsync(ctx, sessionId);
                return;
            }

            // Browser abort endpoint
            if (path == "/api/browser/close" && method == "POST" && BrokerKind == "browser")
            {
                // This route matches only on a broker whose BrokerKind is "browser". On any other
                // broker the path matches no later route and ends in the final 404.
                await CloseBrowserGracefully();
                await WriteJson(res, 200, new { ok = true, shuttingDown = true });
                return;
            }

            // GET /health is the one route the token check lets through, so it must not need any
            // session to exist. It reports broker version, process id, session counts and the log
            // file paths.
            if (path == "/health" && method == "GET")
            {
                // Only sessions whose Status is exactly "running" count as active and supply
                // names, and names that are empty are skipped; totalSessions counts every entry in
                // Sessions.
                var active = Sessions.Values.Where(s => s.Status == "running").ToArray();
                var names = active.Select(s => s.Name).Where(n => !string.IsNullOrEmpty(n)).ToArray();
                await WriteJson(res, 200, new
                {
                    ok = true,
                    broker = Version,
                    pid = Environment.ProcessId,
                    readyForConnections = true,
                    activeSessions = active.Length,
                    totalSessions = Sessions.Count,
                    names = names,
                    startedUtc = StartedUtc.ToString("O"),
                    logRootDir = LogLayout?.LogRootDir,
                    logDir = LogLayout?.LogDir,
                    stderrFile = LogLayout?.StderrFile,
                    stdoutStderrFile = LogLayout?.StdoutStderrFile,
                    runtimeLogFile = LogLayout?.RuntimeLogFile,
                    inputLogFile = LogLayout?.InputLogFile,
                    tuiAuditLogFile = LogLayout?.TuiAuditLogFile,
                    latestTuiFile = LogLayout?.LatestTuiFile,
                    metadataFile = LogLayout?.MetadataFile,
                    traceToken = (int?)null,
                });
                return;
            }

            // Capabilities endpoint
            if (path == "/api/broker/capabilities" && method == "GET")
            {
                // Returns fixed capability values; nothing here depends on session or broker
                // state.
                await WriteJson(res, 200, new
                {
                    ok = true,
                    capabilities = new { supportsBrowserAbort = false }
                });
                return;
            }

            if (path == "/api/broker/latency" && method == "GET")
            {
                // Always reports a current delay of 0.
                await WriteJson(res, 200, new
                {
                    ok = true,
                    delayMs = new { current = 0 }
                });
                return;
            }

            if (path == "/api/state" && method == "GET")
            {
                // Combines the broker snapshot with one SnapshotPtySession result per session and
                // serializes the result with the pretty-printing options.
                var brokerSnap = CurrentBrokerSnapshot();
                var state = RunningTerminalsState.Build(brokerSnap, Sessions.Values.Select(SnapshotPtySession).ToList());
                await WriteJsonRaw(res, 200, System.Text.Json.JsonSerializer.Serialize(state, KebabJson.PrettyOptions));
                return;
            }

            if (path == "/api/terminals" && method == "GET")
            {
                // Sessions are listed oldest first by CreatedUtc. This route passes false to
                // SessionInfo, and the /api/ai/terminals route below passes true for the same
                // list.
                var sessions = Sessions.Values.OrderBy(s => s.CreatedUtc).Select(s => SessionInfo(s, false)).ToArray();
                await WriteJsonRaw(res, 200, System.Text.Json.JsonSerializer.Serialize(sessions, KebabJson.Options));
                return;
            }

            if (path == "/api/ai/terminals" && method == "GET")
            {
                var sessions = Sessions.Values.OrderBy(s => s.CreatedUtc).Select(s => SessionInfo(s, true)).ToArray();
                await WriteJsonRaw(res, 200, System.Text.Json.JsonSerializer.Serialize(sessions, KebabJson.Options));
                return;
            }

            if (path == "/api/terminal/create" && method == "POST")
            {
                // Create defaults: name and workdir are empty strings, cols is 120 and rows is 30
                // when the body leaves them out.
                var body = await ReadJson(req);
                var name = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "name"), "");
                var workdir = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "workdir"), "");
                var cols = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "cols"), 120);
                var rows = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "rows"), 30);
                List<string> command = null;
                var cmdEl = JsonHelper.GetPropertyOrDefault(body, "command");
                if (cmdEl.ValueKind == JsonValueKind.Array)
                {
                    // Only non-empty string elements are kept, so ["bash", 5, "", "-l"] becomes
                    // ["bash", "-l"]. When "command" is not an array, command stays null.
                    command = cmdEl.EnumerateArray()
                        .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : null)
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();
                }
                Dictionary<string, string> env = null;
                var envEl = JsonHelper.GetPropertyOrDefault(body, "env");
                if (envEl.ValueKind == JsonValueKind.Object)
                {
                    // Only properties with string values are copied into env. When "env" is not a
                    // JSON object, env stays null.
                    env = new Dictionary<string, string>();
                    foreach (var prop in envEl.EnumerateObject())
                    {
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            env[prop.Name] = prop.Value.GetString() ?? "";
                    }
                }

                workdir = NormalizeWorkdir(workdir);

                var requestedId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "id"), "").Trim();
                // A client-supplied id is trimmed and used as given. Without one, the id is the
                // first 10 characters of a new Guid in "N" format, which is 32 hex digits.
                var id = requestedId.Length > 0 ? requestedId : Guid.NewGuid().ToString("N").Substring(0, 10);
                // An id that already exists is refused with 409 rather than replacing the running
                // session.
                if (Sessions.ContainsKey(id))
                {
                    await WriteJson(res, 409, new { ok = false, error = "terminal id already exists", id });
                    return;
                }

                var sess = new PtySession(id, name, workdir, cols, rows, command, env)
                {
                    Temporary = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(body, "temporary"), false)
                };
                // The session is started before it is added to Sessions. A start failure therefore
                // returns 500 and leaves no entry behind.
                try { sess.Start(); }
                catch (Exception ex) { await WriteJson(res, 500, new { ok = false, error = ex.Message }); return; }

                // Only after a successful start is the session stored, audited and persisted.
                Sessions[id] = sess;
                AuditWriter.RecordActivity(ActivityLogPath, "terminal/create", "http", sess, $"created {sess.Name}");
                PersistRunningTerminalsState("session-create");

                var result = SessionInfo(sess, false);
                // Flattens SessionInfo into the top-level object next to ok=true. It serializes
                // the info to a JsonElement and copies each property, so the field names follow
                // KebabJson.Options.
                var response = new Dictionary<string, object> { ["ok"] = true };
                foreach (var kv in JsonSerializer.SerializeToElement(result, KebabJson.Options).EnumerateObject())
                    response[kv.Name] = JsonSerializer.Deserialize<object>(kv.Value.GetRawText());
                await WriteJsonRaw(res, 200, System.Text.Json.JsonSerializer.Serialize(response, KebabJson.Options));
                return;
            }

            // Per-terminal routes: the text after the prefix is split at its first slash into id
            // and action. For example "/api/ai/terminal/ab12/output" gives isAi true, id "ab12"
            // and action "output", and "/api/terminal/ab12" gives action "".
            if (path.StartsWith("/api/terminal/") || path.StartsWith("/api/ai/terminal/"))
            {
                var isAi = path.StartsWith("/api/ai/terminal/");
                var rest = isAi ? path.Substring("/api/ai/terminal/".Length) : path.Substring("/api/terminal/".Length);
                var slash = rest.IndexOf('/');
                var id = slash >= 0 ? rest.Substring(0, slash) : rest;
                var action = slash >= 0 ? rest.Substring(slash + 1) : "";

                // A bare prefix with no id and an unknown id both return 404, each with its own
                // error text.
                if (string.IsNullOrEmpty(id)) { await WriteJson(res, 404, new { ok = false, error = "missing session id" }); return; }
                if (!Sessions.TryGetValue(id, out var sess)) { await WriteJson(res, 404, new { ok = false, error = "not found" }); return; }

                // Each case checks the method. A wrong method breaks out of the switch and falls
                // to the "unknown route" 404 below.
                switch (action)
                {
                    case "":
                        if (method == "GET")
                        {
                            // Same flattening as create, so the fields sit at the top level beside
                            // ok. The isAi flag is passed to SessionInfo.
                            var info = SessionInfo(sess, isAi);
                            var response = new Dictionary<string, object> { ["ok"] = true };
                            foreach (var kv in JsonSerializer.SerializeToElement(info, KebabJson.Options).EnumerateObject())
                                response[kv.Name] = JsonSerializer.Deserialize<object>(kv.Value.GetRawText());
                            await WriteJsonRaw(res, 200, System.Text.Json.JsonSerializer.Serialize(response, KebabJson.Options));
                            return;
                        }
                        break;
                    case "output":
                        if (method == "GET")
                        {
                            // n defaults to 200 lines when it is missing or is not an integer.
                            var n = !int.TryParse(req.QueryString["n"], out var nv) ? 200 : nv;
                            var tail = sess.LastLines(n);
                            await WriteJson(res, 200, new { ok = true, id = sess.id_safe(), lines = tail, count = sess.OutputLineCount });
                            return;
                        }
                        break;
                    case "tui":
                        if (method == "GET")
                        {
                            // Here n defaults to 0 when it is missing or is not an integer, and it
                            // is passed on to GetScreenSnapshot.
                            var n = !int.TryParse(req.QueryString["n"], out var nv) ? 0 : nv;
                            var snap = sess.GetScreenSnapshot(n);
                            // Without a cursor in the snapshot, row and col are 0. The row and
                            // rowfromtail fields both carry the snapshot's Rowfromtail value.
                            var curRow = snap.Cursor?.Rowfromtail ?? 0;
                            var curCol = snap.Cursor?.Col ?? 0;
                            var cursor = new { row = curRow, rowfromtail = curRow, col = curCol };
                            // The human-input state is read with the current time in milliseconds
                            // and two fixed millisecond values.
                            var human = sess.HumanInput.Snapshot(NowMs(), 15000L, 60000L);
                            var payload = new Dictionary<string, object>
                            {
                                ["ok"] = true,
                                ["id"] = sess.id_safe(),
                                ["name"] = sess.Name,
                                ["status"] = sess.Status,
                                ["isIdle"] = sess.IsIdle,
                                ["pid"] = sess.Pid,
                                ["cols"] = sess.Cols,
                                ["rows"] = sess.Rows,
                                ["activeProgram"] = null,
                                ["humanInputState"] = human.State,
                                ["humanInputLength"] = human.Length,
                                ["humanInputLastChangedAt"] = human.LastChangedAt,
                                ["humanInputLastChar"] = null,
                                ["cursor"] = cursor,
                                ["lines"] = snap.Lines,
                                ["screen"] = new { lines = snap.Lines, cursor },
                                ["lineCount"] = snap.LineCount,
                                ["tui"] = PtySession.FormatTuiSnapshot(snap)
                            };
                            // pendingAiDelivery is added only when the session has one, so clients
                            // must treat it as optional.
                            if (sess.PendingAiDelivery != null) payload["pendingAiDelivery"] = sess.PendingAiDelivery;
                            await WriteJsonRaw(res, 200, JsonSerializer.Serialize(payload, KebabJson.Options));
                            return;
                        }
                        break;
                    case "input":
                        if (method == "POST")
                        {
                            var body = await ReadJson(req);
                            // Accept `text` (canonical) or `Input` / `input` (interop aliases).
                            var inputPayload = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "text"), null)
                                         ?? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "Input"), null)
                                         ?? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "input"), null);
                            // base64 is used only when none of text, Input or input is present; a
                            // text field always takes precedence. The decoded bytes are read as
                            // UTF-8, and a decode error returns 400.
                            var b64 = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "base64"), null);
                            if (inputPayload == null && !string.IsNullOrEmpty(b64))
                            {
                                try { inputPayload = Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
                                catch (Exception ex) { await WriteJson(res, 400, new { ok = false, error = "base64 decode failed: " + ex.Message }); return; }
                            }
                            // An empty string is refused the same way as a missing one.
                            if (string.IsNullOrEmpty(inputPayload)) { await WriteJson(res, 400, new { ok = false, error = "no input supplied", hint = "send one of: text, input, base64" }); return; }

                            var bracketed = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(body, "bracketed"), false);
                            var inputSenderName = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "") ?? "").Trim();
                            var inputReason = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "") ?? "").Trim();
                            var inputSourcePlugin = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "sourcePlugin"), "") ?? "").Trim();
                            var inputSourceFunction = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "sourceFunction"), "") ?? "").Trim();
                            // The AI route refuses input unless all four attribution fields are
                            // non-empty after trimming; the plain route accepts them empty.
                            if (isAi)
                            {
                                if (string.IsNullOrEmpty(inputSenderName)) { await WriteJson(res, 400, new { ok = false, error = "senderName required" }); return; }
                                if (string.IsNullOrEmpty(inputReason)) { await WriteJson(res, 400, new { ok = false, error = "reason required" }); return; }
                                if (string.IsNullOrEmpty(inputSourcePlugin)) { await WriteJson(res, 400, new { ok = false, error = "sourcePlugin required" }); return; }
                                if (string.IsNullOrEmpty(inputSourceFunction)) { await WriteJson(res, 400, new { ok = false, error = "sourceFunction required" }); return; }
                            }
                            var inputSubmit = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(body, "submit"), false);
                            // The submit delay defaults to 180 ms and is clamped to the range 0 to
                            // 5000, so 9000 becomes 5000 and -5 becomes 0.
                            var inputSubmitDelayMs = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "submitDelayMs"), 180);
                            if (inputSubmitDelayMs < 0) inputSubmitDelayMs = 0;
                            if (inputSubmitDelayMs > 5000) inputSubmitDelayMs = 5000;
                            // With bracketed set, the text is wrapped in the bracketed-paste
                            // markers ESC[200~ and ESC[201~.
                            var toWrite = !bracketed ? inputPayload : "\x1b[200~" + inputPayload + "\x1b[201~";
                            try
                            {
                                sess.Write(toWrite);
                                // The carriage return is a separate write made after the delay, so
                                // it arrives after the text; a delay of 0 skips the wait.
                                if (inputSubmit) { if (inputSubmitDelayMs > 0) await Task.Delay(inputSubmitDelayMs); sess.Write("\r"); }
                            }
                            catch (Exception ex) { await WriteJson(res, 500, new { ok = false, error = ex.Message }); return; }
                            if (isAi)
                            {
                                // After input arrives on the AI route, the session's human-input
                                // tracker is cleared.
                                sess.HumanInput.Clear();
                            }

                            // The log source is "http" for the plain route, or "ai:P/F:S" made
                            // from plugin, function and sender for the AI route.
                            var logSource = !isAi ? "http" : $"ai:{inputSourcePlugin}/{inputSourceFunction}:{inputSenderName}";
                            // The audit preview holds at most the first 200 characters of the
                            // payload; len records the full length.
                            AuditWriter.RecordTerminalInput(LogLayout, sess, "input", logSource, new Dictionary<string, object>
                            {
                                ["senderName"] = inputSenderName,
                                ["reason"] = inputReason,
                                ["sourcePlugin"] = inputSourcePlugin,
                                ["sourceFunction"] = inputSourceFunction,
                                ["len"] = inputPayload.Length,
                                ["bracketed"] = bracketed,
                                ["preview"] = inputPayload.Length <= 200 ? inputPayload : inputPayload.Substring(0, 200),
                            });
                            PersistRunningTerminalsState("input");

                            // bytesWritten is the UTF-8 byte count of the text written, including
                            // any paste markers but not the submit "\r".
                            await WriteJson(res, 200, new { ok = true, bytesWritten = System.Text.Encoding.UTF8.GetByteCount(toWrite), sourcePlugin = inputSourcePlugin, sourceFunction = inputSourceFunction });
                            return;
                        }
                        break;
                    case "key":
                        if (method == "POST")
                        {
                            var body = await ReadJson(req);
                            // The key name is lowercased before MapKey turns it into the byte
                            // sequence to send.
                            var keyName = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "key"), "") ?? "").ToLowerInvariant();
                            var expectedTuiHash = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "expectedTuiHash"), "") ?? "").Trim();
                            var seq = MapKey(keyName);
                            var keySenderName = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "") ?? "").Trim();
                            var keyReason = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "") ?? "").Trim();
                            if (isAi)
                            {
                                if (string.IsNullOrEmpty(keySenderName)) { await WriteJson(res, 400, new { ok = false, error = "senderName required" }); return; }
                                if (string.IsNullOrEmpty(keyReason)) { await WriteJson(res, 400, new { ok = false, error = "reason required" }); return; }
                            }
                            // With expectedTuiHash set, the key is written only if the session's
                            // current screen hash matches. A mismatch returns 409 with
                            // currentTuiHash so the caller can read the screen again before
                            // retrying. Without the hash, the key is written unconditionally.
                            if (expectedTuiHash.Length > 0)
                            {
                                try
                                {
                                    if (!sess.TryWriteIfTuiHash(expectedTuiHash, seq, out var currentHash))
                                    {
                                        await WriteJson(res, 409, new { ok = false, error = "tui_snapshot_mismatch", currentTuiHash = currentHash });
                                        return;
                                    }
                                }
                                catch (Exception ex) { await WriteJson(res, 500, new { ok = false, error = ex.Message }); return; }
                            }
                            else
                            {
                                try { sess.Write(seq); }
                                catch (Exception ex) { await WriteJson(res, 500, new { ok = false, error = ex.Message }); return; }
                            }
                            if (isAi)
                            {
                                // For AI keys, the key name is also passed to the human-input
                                // tracker with the current time.
                                sess.HumanInput.ApplyKey(keyName, NowMs());
                            }

                            // Unlike input, the key's log source holds only the sender name, not
                            // the plugin and function.
                            var seqSource = !isAi ? "http" : $"ai:{keySenderName}";
                            AuditWriter.RecordTerminalInput(LogLayout, sess, "key", seqSource, new Dictionary<string, object>
                            {
                                ["senderName"] = keySenderName,
                                ["reason"] = keyReason,
                                ["key"] = keyName,
                                ["seqHex"] = ToHex(seq),
                            });
                            // Each key produces two audit records: an input record carrying the
                            // hex of the sequence, and a TUI record.
                            AuditWriter.RecordTerminalTui(LogLayout, sess, "key", seqSource, $"sent key={keyName}", new Dictionary<string, object>
                            {
                                ["senderName"] = keySenderName,
                                ["reason"] = keyReason,
                                ["key"] = keyName,
                            });
                            PersistRunningTerminalsState("key");
                            await WriteJson(res, 200, new { ok = true, key = keyName, seqHex = ToHex(seq) });
                            return;
                        }
                        break;
                    case "resize":
                        if (method == "POST")
                        {
                            var body = await ReadJson(req);
                            // A missing cols or rows keeps the session's current value.
                            var cols = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "cols"), sess.Cols);
                            var rows = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(body, "rows"), sess.Rows);
                            sess.Resize(cols, rows);
                            // The resize is broadcast for this session id with null as the second
                            // argument.
                            BroadcastResize(sess.Id, null, cols, rows);
                            AuditWriter.RecordTerminalTui(LogLayout, sess, "resize", !isAi ? "http" : "ai", $"resized to {cols}x{rows}");
                            PersistRunningTerminalsState("resize");
                            // The reply reports the session's Cols and Rows as read after Resize,
                            // not the requested values.
                            await WriteJson(res, 200, new { ok = true, cols = sess.Cols, rows = sess.Rows });
                            return;
                        }
                        break;
                    case "kill":
                        if (method == "POST")
                        {
                            var senderName = "";
                            var reason = "";
                            if (isAi)
                            {
                                (senderName, reason) = await ReadAiCreds(req);
                                // On the AI route, kill requires both sender name and reason from
                                // ReadAiCreds.
                                if (string.IsNullOrEmpty(senderName) || string.IsNullOrEmpty(reason)) { await WriteJson(res, 400, new { ok = false, error = "senderName + reason required" }); return; }
                            }
                            // The exit hint is recorded before Kill is called.
                            sess.MarkExitHint("terminal-kill-requested");
                            // Kill leaves the entry in Sessions; only the delete action removes
                            // it.
                            sess.Kill("terminal-kill-requested");
                            AuditWriter.RecordActivity(ActivityLogPath, "terminal/kill", !isAi ? "http" : $"ai:{senderName}", sess, $"killed {sess.Name}");
                            PersistRunningTerminalsState("kill");
                            await WriteJson(res, 200, new { ok = true });
                            return;
                        }
                        break;
                    case "pending-delivery":
                        // POST sets the pending AI delivery, GET reads it and DELETE clears it.
                        // Any other method breaks out to the 404.
                        switch (method)
                        {
                            case "POST":
                                var body = await ReadJson(req);
                                var payload = new PendingAiDelivery
                                {
                                    DeliveryId = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "deliveryId"), null),
                                    SenderName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), ""),
                                    Reason = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), ""),
                                    Mode = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "mode"), "queue"),
                                    WaitingFor = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "waitingFor"), ""),
                                    RequestedAt = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "requestedAt"), DateTime.UtcNow.ToString("O")),
                                    MessageText = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "messageText"), ""),
                                    MessagePreview = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "messagePreview"), ""),
                                };
                                // Sanitize can return null, which is answered as an empty delivery
                                // with 400. Before it runs, mode defaults to "queue" and
                                // requestedAt defaults to the current UTC time in round-trip
                                // format.
                                payload = PendingAiDelivery.Sanitize(payload);
                                if (payload == null) { await WriteJson(res, 400, new { ok = false, error = "empty delivery" }); return; }
                                // A delivery without an id gets the first 12 characters of a new
                                // Guid in "N" format.
                                if (string.IsNullOrEmpty(payload.DeliveryId)) payload.DeliveryId = Guid.NewGuid().ToString("N").Substring(0, 12);
                                sess.SetPendingAiDelivery(payload);
                                PersistRunningTerminalsState("pending-delivery-set");
                                await WriteJson(res, 200, new { ok = true, delivery = payload });
                                return;
                            case "GET":
                                // GET returns delivery as null when the session has none.
                                await WriteJson(res, 200, new { ok = true, delivery = sess.PendingAiDelivery });
                                return;
                            case "DELETE":
                                sess.ClearPendingAiDelivery();
                                PersistRunningTerminalsState("pending-delivery-clear");
                                await WriteJson(res, 200, new { ok = true });
                                return;
                        }
                        break;
                    case "delete":
                        if (method == "POST")
                        {
                            var senderName = "";
                            var reason = "";
                            if (isAi)
                            {
                                (senderName, reason) = await ReadAiCreds(req);
                                if (string.IsNullOrEmpty(senderName) || string.IsNullOrEmpty(reason)) { await WriteJson(res, 400, new { ok = false, error = "senderName + reason required" }); return; }
                            }
                            // Delete runs in this order: hint, kill, remove from Sessions,
                            // dispose, clear the stored frames, then audit and persist. Removing
                            // the entry before Dispose means later requests for this id get 404.
                            sess.MarkExitHint("terminal-delete-requested");
                            sess.Kill("terminal-delete-requested");
                            Sessions.TryRemove(id, out _);
                            sess.Dispose();
                            ClearReliableTerminalFrames(id);
                            AuditWriter.RecordActivity(ActivityLogPath, "terminal/delete", !isAi ? "http" : $"ai:{senderName}", sess, $"discarded {sess.Name}");
                            PersistRunningTerminalsState("delete");
                            await WriteJson(res, 200, new { ok = true });
                            return;
                        }
                        break;
                    case "rename":
                        if (method == "POST")
                        {
                            var body = await ReadJson(req);
                            // The new name is trimmed, and an empty one is refused. On the AI
                            // route, sender name and reason are also required.
                            var newName = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "name"), "") ?? "").Trim();
                            var renameSenderName = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "") ?? "").Trim();
                            var renameReason = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "") ?? "").Trim();
                            if (newName.Length == 0) { await WriteJson(res, 400, new { ok = false, error = "name required" }); return; }
                            if (isAi && (renameSenderName.Length == 0 || renameReason.Length == 0)) { await WriteJson(res, 400, new { ok = false, error = "senderName + reason required" }); return; }
                            // The old name is captured before Rename so the audit record can hold
                            // both names.
                            var oldName = sess.Name;
                            sess.Rename(newName);
                            AuditWriter.RecordActivity(ActivityLogPath, "terminal/rename", !isAi ? "http" : $"ai:{renameSenderName}", sess, $"renamed {oldName} -> {newName}", new Dictionary<string, object>
                            {
                                ["previousName"] = oldName,
                                ["newName"] = newName,
                            });
                            PersistRunningTerminalsState("rename");
                            await WriteJson(res, 200, new { ok = true, id = sess.id_safe(), name = sess.Name });
                            return;
                        }
                        break;
                    case "temporary":
                        if (method == "POST")
                        {
                            var body = await ReadJson(req);
                            var tempEl = JsonHelper.GetPropertyOrDefault(body, "temporary");
                            // temporary must be a JSON boolean; a string such as "true", a number
                            // or a missing field returns 400.
                            if (tempEl.ValueKind != JsonValueKind.True && tempEl.ValueKind != JsonValueKind.False)
                            {
                                await WriteJson(res, 400, new { ok = false, error = "temporary must be true or false" });
                                return;
                            }
                            var senderName = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "senderName"), "") ?? "").Trim();
                            var reason = (JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(body, "reason"), "") ?? "").Trim();
                            if (isAi && (senderName.Length == 0 || reason.Length == 0))
                            {
                                await WriteJson(res, 400, new { ok = false, error = "senderName + reason required" });
                                return;
                            }
                            var newTemp = tempEl.ValueKind == JsonValueKind.True;
                            sess.Temporary = newTemp;
                            AuditWriter.RecordActivity(ActivityLogPath, "terminal/temporary", !isAi ? "http" : $"ai:{senderName}", sess, newTemp ? "marked temporary" : "marked permanent");
                            PersistRunningTerminalsState("temporary");
                            // The retention decision is computed after the flag changes, so the
                            // reply shows the state that results from the new value.
                            var decision = RetentionDecision(sess);
                            await WriteJson(res, 200, new
                            {
                                ok = true,
                                id = sess.id_safe(),
                                temporary = sess.Temporary,
                                idleForMs = sess.IdleForMs,
                                retentionState = decision.State,
                                reapInMs = decision.ReapInMs,
                                reason = decision.Reason
                            });
                            return;
                        }
                        break;
                    case "reset":
                        if (method == "POST")
                        {
                            // On the AI route, sender name and reason are read only to check that
                            // both are present.
                            if (isAi)
                            {
                                var (senderName, reason) = await ReadAiCreds(req);
                                if (string.IsNullOrEmpty(senderName) || string.IsNullOrEmpty(reason)) { await WriteJson(res, 400, new { ok = false, error = "senderName + reason required" }); return; }
                            }
                            try
                            {
                                // State is persisted only after Reset succeeds. A Reset exception
                                // returns 500, and the return below runs either way.
                                sess.Reset();
                                PersistRunningTerminalsState("reset");
                                await WriteJson(res, 200, new { ok = true, id = sess.id_safe(), status = sess.Status });
                            }
                            catch (Exception ex) { await WriteJson(res, 500, new { ok = false, error = ex.Message }); }
                            return;
                        }
                        break;
                }

                // Reached when the action is unknown or its method does not match; the reply
                // echoes path, action and method.
                await WriteJson(res, 404, new { ok = false, error = "unknown route", path, action, method });
                return;
            }

            // /list matches any HTTP method and returns a short summary of every session, in the
            // dictionary's order.
            if (path == "/list")
            {
                // Creation and last-output times use the round-trip "O" format.
                var sessions = Sessions.Values.Select(s => new { id = s.id_safe(), name = s.Name, workdir = s.Workdir, running = s.IsRunning, created = s.CreatedUtc.ToString("O"), lastOutput = s.LastOutputUtc.ToString("O") }).ToArray();
                await WriteJson(res, 200, new { ok = true, sessions });
                return;
            }

            // Any path not matched above, including /api/browser/close on a broker that is not a
            // browser broker, ends here.
            await WriteJson(res, 404, new { ok = false, error = "unknown route", path, method });
        }
        catch (Exception ex)
        {
            // Writing the error response can itself throw, for example if the connection is gone.
            // That exception is swallowed so the handler still completes.
            try { await WriteJson(res, 500, new { ok = false, error = ex.Message }); } catch { }
        }
    }
}
