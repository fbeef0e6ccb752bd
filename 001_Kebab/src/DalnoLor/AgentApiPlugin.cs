using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kebab.Shared.Json;
using Jint;
using Jint.Native;

namespace Kebab.DalnoLor;

internal static class AgentApiPlugin
{
    private static readonly object Sync = new();

    // ── Persistent JS engine registry ────────────────────────────────────────
    // Keyed by script ID. Engine survives across HTTP requests (POST /run/{scriptId}).
    // Single-threaded access enforced via per-engine lock object.
    private static readonly Dictionary<string, (Jint.Engine engine, ScriptApi api, object lk)>
        _scriptEngines = new();
    private static readonly object _enginesLock = new();

    public sealed class Script
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string Code { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; } = "stopped";
        [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
        public string CreatedAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("updatedAt")]
        public string UpdatedAt { get; set; }
    }

    public sealed class Config
    {
        [System.Text.Json.Serialization.JsonPropertyName("scripts")]
        public List<Script> Scripts { get; set; } = new();
    }

    [KebabPluginDoc("agent-api","Agent API","Manage and run local JavaScript endpoint scripts.")]
    [KebabSkillDoc("plugin:agent-api","GET","/api/plugins/agent-api/state","Read script catalog and status counters.")]
    [KebabSkillDoc("plugin:agent-api","POST","/api/plugins/agent-api/scripts","Create a script.",Body="{name, code, enabled?}")]
    [KebabSkillDoc("plugin:agent-api","GET","/api/plugins/agent-api/scripts/{id}","Read one script.")]
    [KebabSkillDoc("plugin:agent-api","PATCH","/api/plugins/agent-api/scripts/{id}","Update one script.",Body="{name?, code?, enabled?}")]
    [KebabSkillDoc("plugin:agent-api","DELETE","/api/plugins/agent-api/scripts/{id}","Delete one script.")]
    [KebabSkillDoc("plugin:agent-api","POST","/api/plugins/agent-api/run/{id}","Run a script in the embedded JavaScript engine.",Body="any JSON")]
    [KebabSkillDoc("plugin:agent-api","ANY","/api/plugins/agent-api/run/{id}/dispatch/{route}","Dispatch to a script-registered route.")]


    public static bool TryHandle(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath ?? "";
        // Returning false lets other handlers try paths outside this plugin.
        if (!path.StartsWith("/api/plugins/agent-api/", StringComparison.OrdinalIgnoreCase)) return false;
        // Trim "/api/plugins/agent-api/"
        var route = path["/api/plugins/agent-api/".Length..];
        // A null method is treated as GET. Verb checks below are exact and case-sensitive.
        var method = ctx.Request.Method ?? "GET";
        if (route == "state" && method == "GET") return State(ctx);
        if (route == "scripts" && method == "POST") return Create(ctx);
        // A scripts/{id} request whose sub-path or verb matches nothing here falls through and
        // ends unhandled.
        if (route.StartsWith("scripts/"))
        {
            var rest = route["scripts/".Length..];
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest[..slash];
            var sub = slash < 0 ? "" : rest[(slash + 1)..];
            if (sub == "" && method == "GET") return Read(ctx, id);
            if (sub == "" && method == "PATCH") return Update(ctx, id);
            if (sub == "" && method == "DELETE") return Delete(ctx, id);
            if (sub == "start" && method == "POST") return SetStatus(ctx, id, "running", true);
            if (sub == "stop" && method == "POST") return SetStatus(ctx, id, "stopped", false);
            // Restart sets the same stored state as start.
            if (sub == "restart" && method == "POST") return SetStatus(ctx, id, "running", true);
        }
        // Execute route
        if (route.StartsWith("run/"))
        {
            var sub = route["run/".Length..];

            // POST /run/{id} — execute script, return {ok, scriptId, logs, registeredRoutes}
            if (sub.IndexOf('/') < 0 && method == "POST")
            {
                return RunScript(ctx, sub);
            }

            // POST|GET /run/{id}/dispatch/{route} — invoke a registered route handler
            {
                var slash = sub.IndexOf('/');
                // A GET or other non-POST to /run/{id} with no further path ends here and is left
                // unhandled.
                if (slash < 0) return false;
                var scriptId  = sub[..slash];
                // Everything after the script id, slashes included, is kept, so route names may
                // contain "/".
                var rest        = sub[(slash + 1)..];   // "dispatch/pet/agent-101/state"
                if (!rest.StartsWith("dispatch/", StringComparison.OrdinalIgnoreCase)) return false;
                var routeName  = rest["dispatch/".Length..];  // "pet/agent-101/state"
                return DispatchScriptRoute(ctx, scriptId, routeName, method);
            }
        }
        return false;
    }

    // ── /run/{scriptId} — execute a stored script in a fresh Jint engine ──────
    //
    // The engine registers hostable functions that the script can call:
    //   console.log(msg)          → appends to results.logs[]
    //   api.use(route, handler)   → records route in results.registeredRoutes[]
    //   api.all(route, handler)   → same, any verb
    //   api.sleep(ms)             → blocks for ms milliseconds (capped at 30 s)
    //   api.log(level, msg)       → same as console.log; useful for type-tagging
    //
    // Response: {ok:true, scriptId, logs:[...], registeredRoutes:[...]}

    private static bool RunScript(KebabHttp.HTTPCtx ctx, string scriptId)
    {
        var cfg    = LoadConfig();
        var script = cfg.Scripts.FirstOrDefault(x => x.Id == scriptId);
        if (script == null)
        {
            Json(ctx.Response, 404, new { ok = false, error = "script not found", scriptId });
            return true;
        }
        if (string.IsNullOrWhiteSpace(script.Code))
        {
            Json(ctx.Response, 400, new { ok = false, error = "script has no code", scriptId });
            return true;
        }

        // A new ScriptApi and engine are created on every run, so routes and logs from an earlier
        // run of the same script are dropped.
        var captureApi = new ScriptApi();
        var engine     = new Engine();

        // Wire up host functions
        engine.SetValue("api",     captureApi);
        engine.SetValue("console", captureApi.Console);

        var engineLock = new object();
        // The engine is registered before the script runs and replaces any engine held for the
        // same id. If execution throws, the new engine stays registered, so dispatch can still
        // reach routes registered before the error.
        lock (_enginesLock)
            _scriptEngines[scriptId] = (engine, captureApi, engineLock);

        try
        {
            // The per-engine lock serialises Execute here with Invoke in DispatchScriptRoute.
            // _enginesLock only guards the dictionary, never the engine itself.
            lock (engineLock)
                engine.Execute(script.Code);

            Json(ctx.Response, 200, new
            {
                ok                  = true,
                scriptId,
                logs                = captureApi.Console.Lines,
                registeredRoutes    = captureApi.Routes.Keys.ToArray(),
                note                = "agent-api script runtime (Jint). Helpers: console.log/error, api.use/all/get/post/put/patch/delete, api.sendMessage, api.sendMessageAndWait, api.sleep, api.log, api.listAgents, api.createAgent, api.deleteAgent. Use POST /run/{scriptId}/dispatch/{route} to invoke a registered route handler.",
            });
        }
        catch (Jint.Runtime.JavaScriptException jex)
        {
            Json(ctx.Response, 500, new
            {
                ok    = false,
                error = "javascript runtime error",
                detail = jex.Message,
                logs  = captureApi.Console.Lines,
            });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 500, new
            {
                ok    = false,
                error = ex.Message,
                logs  = captureApi.Console.Lines,
            });
        }

        return true;
    }

    // ── /run/{scriptId}/dispatch/{routeName} — invoke a registered route ───────

    private static bool DispatchScriptRoute(KebabHttp.HTTPCtx ctx, string scriptId, string routeName, string verb)
    {
        // Whitespace-only ids or routes are rejected before any engine lookup.
        if (string.IsNullOrWhiteSpace(scriptId) || string.IsNullOrWhiteSpace(routeName))
        {
            Json(ctx.Response, 400, new { ok = false, error = "scriptId + route required" });
            return true;
        }

        (Jint.Engine engine, ScriptApi api, object lk) held;
        // Only the dictionary read is done under _enginesLock. The tuple is used after the lock is
        // released.
        lock (_enginesLock)
        {
            if (!_scriptEngines.TryGetValue(scriptId, out held))
            {
                Json(ctx.Response, 404, new
                {
                    ok    = false,
                    error = "script engine not loaded; POST /run/{scriptId} first",
                    scriptId,
                });
                return true;
            }
        }

        // ResolveRoute lowercases the verb, so an incoming "POST" matches a handler stored under
        // "post:...".
        var jsHandler = held.api.ResolveRoute(verb, routeName);
        if (jsHandler == null)
        {
            // List what's available for the client
            Json(ctx.Response, 404, new
            {
                ok              = false,
                error           = "route not registered",
                scriptId,
                route           = routeName,
                verb,
                registeredRoutes = held.api.Routes.Keys.ToArray(),
            });
            return true;
        }

        var body         = ParseBody(ctx);

        try
        {
            JsValue result;
            // The JS value is built and invoked under the same per-engine lock, so no two requests
            // ever run code in one engine at once.
            lock (held.lk)
            {
                // An Undefined body is passed to the handler as JS undefined. Any other body is
                // first flattened to plain .NET values, so the handler sees ordinary objects,
                // arrays and numbers.
                var jsBody = body.ValueKind == JsonValueKind.Undefined
                    ? JsValue.Undefined
                    : JsValue.FromObject(held.engine, JsonElementToNetObject(body));
                // Call the JS handler with the parsed request body
                result = held.engine.Invoke(
                    jsHandler,
                    jsBody);
            }

            Json(ctx.Response, 200, new
            {
                ok              = true,
                scriptId,
                route           = routeName,
                handlerResult   = result?.ToObject(),
                logs            = held.api.Console.Lines,
            });
        }
        catch (Jint.Runtime.JavaScriptException jex)
        {
            Json(ctx.Response, 500, new
            {
                ok    = false,
                error = "javascript runtime error",
                detail = jex.Message,
                logs  = held.api.Console.Lines,
            });
        }
        catch (Exception ex)
        {
            Json(ctx.Response, 500, new
            {
                ok   = false,
                error = ex.Message,
                logs  = held.api.Console.Lines,
            });
        }

        return true;
    }

    /// <summary>Convert a System.Text.Json JsonElement to a plain .NET object — avoids Jint CLR→JS marshalling issues.</summary>
    private static object? JsonElementToNetObject(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String  => el.GetString(),
        JsonValueKind.Number  => el.TryGetInt64(out var l) ? (object)l : el.GetDouble(),
        JsonValueKind.True    => true,
        JsonValueKind.False   => false,
        JsonValueKind.Null    => null,
        JsonValueKind.Undefined => null,
        JsonValueKind.Array   => el.EnumerateArray().Select(JsonElementToNetObject).ToList(),
        JsonValueKind.Object  => el.EnumerateObject().GroupBy(p => p.Name).ToDictionary(g => g.Key, g => JsonElementToNetObject(g.Last().Value)),
        _ => null,
    };

    /// <summary>
    /// API surface exposed to scripts via the Jint engine.
    /// api.use / api.all / api.sleep / api.log are hostable .NET methods.
    /// console.log / console.error map to ScriptConsole.
    /// </summary>
    private sealed class ScriptApi
    {
        public ScriptConsole Console { get; } = new();
        public Dictionary<string, JsValue> Routes { get; } = new();

        /// <summary>
        /// Keys have the form "verb:route", for example ("GET", "pet/a/state") gives
        /// "get:pet/a/state". A null verb maps to "any".
        /// </summary>
        private static string RouteKey(string verb, string route) => $"{(verb ?? "any").ToLowerInvariant()}:{route}";

        /// <summary>api.use / api.all — register for all verbs</summary>
        public void Use(string route, JsValue handler)  => RegisterRoute("any", route, handler);
        public void All(string route, JsValue handler)  => RegisterRoute("any", route, handler);

        /// <summary>api.get / api.post / api.put / api.patch / api.delete — verb-specific handler</summary>
        public void Get   (string route, JsValue handler) => RegisterRoute("get",    route, handler);
        public void Put   (string route, JsValue handler) => RegisterRoute("put",    route, handler);
        public void Patch (string route, JsValue handler) => RegisterRoute("patch",  route, handler);
        public void Delete(string route, JsValue handler) => RegisterRoute("delete", route, handler);

        private void RegisterRoute(string verb, string route, JsValue handler)
        {
            // A missing route or an undefined/null handler is ignored silently rather than raising
            // an error in the script.
            if (string.IsNullOrEmpty(route) || handler == null) return;
            if (handler.Type == Jint.Runtime.Types.Undefined || handler.Type == Jint.Runtime.Types.Null) return;
            // Registering the same verb and route again replaces the earlier handler.
            Routes[RouteKey(verb, route)] = handler;
        }

        /// <summary>Look up route handler — tries verb-specific first, then any.</summary>
        public JsValue? ResolveRoute(string verb, string route)
        {
            // A verb-specific handler wins over one registered with use/all for the same route.
            if (Routes.TryGetValue(RouteKey(verb, route), out var h)) return h;
            if (Routes.TryGetValue(RouteKey("any", route), out var any)) return any;
            return null;
        }

        /// <summary>api.sleep(ms) — cap at 30 000 ms</summary>
        public void Sleep(int ms)
        {
            // Zero or negative sleeps return at once. Longer ones block the request thread for at
            // most 30 s.
            if (ms <= 0) return;
            if (ms > 30_000) ms = 30_000;
            System.Threading.Thread.Sleep(ms);
        }
        public void Log(params object?[] args)
        {
            // No arguments logs one empty line.
            if (args == null || args.Length == 0) { Console.Log(""); return; }
            var sb = new StringBuilder();
            for (var i = 0; i < args.Length; i++)
            {
                // Arguments are joined with single spaces. Null prints "null".
                if (i > 0) sb.Append(' ');
                var a = args[i];
                if (a == null) { sb.Append("null"); continue; }
                switch (a)
                {
                    case string s: sb.Append(s); break;
                    default:
                        var t = a.GetType();
                        // Primitives and decimals use ToString. Other values are JSON-serialized,
                        // with ToString as the fallback when that throws.
                        if (t.IsPrimitive || a is decimal) sb.Append(a.ToString());
                        else
                        {
                            try { sb.Append(System.Text.Json.JsonSerializer.Serialize(a)); }
                            catch { sb.Append(a.ToString() ?? "null"); }
                        }
                        break;
                }
            }
            Console.Log(sb.ToString());
        }

        /// <summary>
        /// api.listAgents() — GET /api/plugins/agent-composer/state, return the agent catalog.
        /// Uses the same HTTP endpoint the dashboard calls; no DLL reference needed for
        /// state. The result is a stable shape: { ok, status, body } where body is a
        /// serialized JSON string of the agent-composer state document.
        /// </summary>
        public PostResult ListAgents()
        {
            try
            {
                // The body is returned as a raw string, so a script has to parse it itself.
                using var http = NewLoopbackClient();
                var port = Kebab.DalnoLor.Config.Get().Port;
                using var resp = http.GetAsync($"http://127.0.0.1:{port}/api/plugins/agent-composer/state").GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return new PostResult
                {
                    ok = resp.IsSuccessStatusCode,
                    status = (int)resp.StatusCode,
                    body = body,
                };
            }
            catch (Exception ex)
            {
                return new PostResult { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// api.createAgent(payload) — POST /api/plugins/agent-composer/agents/create.
        /// Pass an object that matches AgentComposerPlugin's create body; we serialize
        /// it via System.Text.Json so the script doesn't have to JSON-stringify.
        /// </summary>
        public PostResult CreateAgent(object? payload)
        {
            try
            {
                // A null payload posts "{}".
                var json = payload == null ? "{}" : JsonSerializer.Serialize(payload);
                return PostLoopback("/api/plugins/agent-composer/agents/create", json);
            }
            catch (Exception ex)
            {
                return new PostResult { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// api.deleteAgent(target) — POST /api/plugins/agent-composer/agents/delete.
        /// Server expects a single "name" or "id" field on the body; pass an object
        /// with one of those keys, or a bare string (caller should pre-wrap into
        /// {name: '...'} since that's the dashboard's convention).
        /// </summary>
        public PostResult DeleteAgent(object? target)
        {
            try
            {
                // A null target posts "{}". A bare string is serialized as a JSON string, not
                // wrapped in an object.
                var json = target == null ? "{}" : JsonSerializer.Serialize(target);
                return PostLoopback("/api/plugins/agent-composer/agents/delete", json);
            }
            catch (Exception ex)
            {
                return new PostResult { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Self-loopback HttpClient that automatically attaches the running
        /// instance's Bearer token. Auth gate otherwise 401s every internal call.
        /// </summary>
        private static HttpClient NewLoopbackClient(int timeoutSec = 5)
        {
            // Default per-request timeout is 5 s.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
            try
            {
                // Any failure reading the token is swallowed. The request then goes out without an
                // Authorization header.
                var token = Auth.CurrentToken();
                if (!string.IsNullOrEmpty(token))
                {
                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }
            }
            catch { /* best-effort; if Auth isn't initialised yet the request still goes through */ }
            return http;
        }

        /// <summary>POST to the running server (loopback). Route should start with "/api/...".</summary>
        public object Post(string route, JsValue? arg)
        {
            // api.post(route, handlerFunction) — when the second arg is a
            // function, register it as the POST handler instead of firing a request.
            if (arg != null && arg.Type == Jint.Runtime.Types.Object)
            {
                // api.post shares its name between registering a handler and firing a request. An
                // object argument whose CLR type name mentions "Function" is treated as a handler
                // and is never sent.
                var typeName = arg.GetType().Name;
                if (typeName.Contains("Function") || typeName.EndsWith("Function"))
                {
                    RegisterRoute("post", route, arg);
                    return new PostResult { ok = true, status = 0, body = $"registered POST handler for {route}" };
                }
            }
            string body;
            if (arg == null || arg.Type == Jint.Runtime.Types.Undefined || arg.Type == Jint.Runtime.Types.Null)
                body = "{}";
            else
                body = arg.ToString();
            return PostLoopback(route, body);
        }

        private PostResult PostLoopback(string route, string body)
        {
            // An empty route returns an error result without sending a request.
            if (string.IsNullOrEmpty(route)) return new PostResult { ok = false, error = "route required" };
            try
            {
                using var http = NewLoopbackClient();
                var port = Kebab.DalnoLor.Config.Get().Port;
                var baseUrl = $"http://127.0.0.1:{port}";
                var content = new StringContent(body ?? "{}", Encoding.UTF8, "application/json");
                // The route is appended to the base URL as-is, so it must begin with "/".
                using var resp = http.PostAsync(baseUrl + route, content).GetAwaiter().GetResult();
                var respBody = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return new PostResult
                {
                    ok = resp.IsSuccessStatusCode,
                    status = (int)resp.StatusCode,
                    body = respBody,
                };
            }
            catch (Exception ex)
            {
                return new PostResult { ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Convenience: send a user message to an agent's terminal. Wraps the
        /// canonical POST /api/plugins/agent-composer/agents/talk route so
        /// scripts don't have to build the JSON manually.
        /// senderName defaults to "agent-api-script"; reason defaults to
        /// "script-initiated".
        /// </summary>
        public PostResult SendMessage(string agentName, string text, string? senderName = null, string? reason = null)
        {
            // Blank agent names or text are rejected locally, without a loopback request.
            if (string.IsNullOrWhiteSpace(agentName)) return new PostResult { ok = false, error = "agentName required" };
            if (string.IsNullOrWhiteSpace(text)) return new PostResult { ok = false, error = "text required" };
            var payload = new
            {
                agentName = agentName,
                text = text,
                senderName = senderName ?? "agent-api-script",
                reason = reason ?? "script-initiated",
                mode = "queue",
            };
            var json = JsonSerializer.Serialize(payload);
            return PostLoopback("/api/plugins/agent-composer/agents/talk", json);
        }

        /// <summary>
        /// Convenience composite: send a message to an agent's terminal, then poll
        /// the TUI panel for a response and return the captured lines.
        ///
        /// Strategy:
        ///  1) POST agents/talk (mode=queue) so the message lands and Claude
        ///     starts processing.
        ///  2) Poll GET /api/ai/terminal/{id}/tui every 400ms (loopback).
        ///  3) Locate the last TUI line that contains the first non-empty line of
        ///     the just-sent text (the "anchor"). Lines that follow the anchor
        ///     — with empty lines dropped — are the response candidates.
        ///  4) Bail out when either the response candidate window has been
        ///     stable for 1.2s (no new lines) AND we have at least one
        ///     non-empty response line, or when timeoutMs elapses.
        ///
        /// The terminalId must be extracted from the talk response: the talk
        /// route returns delivery.debug.terminalId pointing at the agent's
        /// terminal. Without it, the send result is returned with an empty reply.
        /// Default timeoutMs = 10000 (caller may override; capped at 60000).
        /// </summary>
        public SendAndWaitResult SendMessageAndWait(string agentName, string text, string? senderName = null, string? reason = null, int timeoutMs = 0)
        {
            // Clamp, for example: 0 or -5 gives 10000, and 90000 gives 60000.
            if (timeoutMs <= 0) timeoutMs = 10_000;
            if (timeoutMs > 60_000) timeoutMs = 60_000;

            var send = SendMessage(agentName, text, senderName, reason);
            string? terminalId = null;
            try
            {
                // A failed send has a null body, which parses as "{}" and so yields no terminalId.
                using var doc = JsonDocument.Parse(send.body ?? "{}");
                if (doc.RootElement.TryGetProperty("delivery", out var d) &&
                    d.TryGetProperty("debug", out var dbg) &&
                    dbg.TryGetProperty("terminalId", out var tid) &&
                    tid.ValueKind == JsonValueKind.String)
                {
                    terminalId = tid.GetString();
                }
            }
            catch { /* leave terminalId null — caller still gets the send result */ }

            // Blank text is rejected by SendMessage without a request. That leaves body null,
            // which parses as "{}" and lands here with elapsedMs 0, so the anchor is never empty
            // inside the poll loop.
            if (string.IsNullOrEmpty(terminalId))
            {
                return new SendAndWaitResult
                {
                    send = send,
                    reply = new ReplyResult
                    {
                        lines = new List<string>(),
                        timedOut = false,
                        anchorFound = false,
                        elapsedMs = 0,
                        note = "no terminalId in delivery response (SDK path or not_found)",
                    }
                };
            }

            var port = Kebab.DalnoLor.Config.Get().Port;
            var baseUrl = $"http://127.0.0.1:{port}";

            // Anchor: the first non-empty line of the message we just sent.
            // Using only the first line keeps the anchor stable through wrapping,
            // and avoids matching on the agent's own "thinking..." earlier.
            var anchor = "";
            // Example: "\r\n  hello\nworld" gives the anchor "hello".
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var l = raw.TrimEnd('\r').Trim();
                if (l.Length > 0) { anchor = l; break; }
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var lastStable = -1;
            var stableTicks = 0;
            var responseLines = new List<string>();
            var anchorFound = false;

            // Each poll has its own 3 s client timeout, separate from the overall timeoutMs.
            using var http = NewLoopbackClient(3);

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // Non-success responses are ignored and the loop polls again.
                    using var resp = http.GetAsync($"{baseUrl}/api/ai/terminal/{terminalId}/tui").GetAwaiter().GetResult();
                    if (resp.IsSuccessStatusCode)
                    {
                        var bodyText = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        using var doc = JsonDocument.Parse(bodyText);
                        var lines = new List<string>();
                        if (doc.RootElement.TryGetProperty("screen", out var screen) &&
                            screen.TryGetProperty("lines", out var arr) &&
                            arr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var l in arr.EnumerateArray())
                                if (l.ValueKind == JsonValueKind.String) lines.Add(l.GetString() ?? "");
                        }

                        // Walk from the bottom: find the LAST occurrence of the anchor.
                        // Using the last avoids picking up an earlier identical message
                        // line in a previous turn.
                        int anchorIdx = -1;
                        for (int i = lines.Count - 1; i >= 0; i--)
                        {
                            // Matching is ordinal and substring-based, so the anchor may sit
                            // inside a longer screen line.
                            if (!string.IsNullOrEmpty(anchor) && lines[i].Contains(anchor, StringComparison.Ordinal))
                            {
                                anchorIdx = i;
                                break;
                            }
                        }

                        if (anchorIdx >= 0)
                        {
                            anchorFound = true;
                            // The window is rebuilt from the latest screen on every poll, so
                            // responseLines always holds the most recent capture, not a growing
                            // list.
                            responseLines = lines.Skip(anchorIdx + 1).Where(l => l.Length > 0).ToList();
                            // Stable when count stops changing for ~3 polls (~1.2s).
                            if (responseLines.Count == lastStable && responseLines.Count > 0) stableTicks++;
                            else { stableTicks = 0; lastStable = responseLines.Count; }
                            if (stableTicks >= 3) break;
                        }
                    }
                }
                catch { /* tolerate transient connection issue, retry on next tick */ }
                // The 400 ms pause also follows failed polls. A break on stability skips it.
                System.Threading.Thread.Sleep(400);
            }

            return new SendAndWaitResult
            {
                send = send,
                reply = new ReplyResult
                {
                    lines = responseLines,
                    timedOut = sw.ElapsedMilliseconds >= timeoutMs,
                    anchorFound = anchorFound,
                    elapsedMs = (int)sw.ElapsedMilliseconds,
                    note = anchorFound ? null : "anchor (message first-line) never appeared in TUI — message may not have reached the terminal",
                },
            };
        }
    }

    public class ReplyResult
    {
        public List<string>? lines { get; set; }
        public bool timedOut { get; set; }
        public bool anchorFound { get; set; }
        public int elapsedMs { get; set; }
        public string? note { get; set; }
    }

    public class SendAndWaitResult
    {
        public PostResult? send { get; set; }
        public ReplyResult? reply { get; set; }
    }

    /// <summary>Captures console.log output for the response payload.</summary>
    private sealed class ScriptConsole
    {
        public List<string> Lines { get; } = new();
        /// <summary>
        /// A null message is stored as an empty line.
        /// </summary>
        public void Log(string msg)   => Lines.Add(msg ?? "");
        public void Error(string msg) => Lines.Add($"[ERROR] {msg}");
    }

    /// <summary>Shape of the results of loopback calls (api.post, api.sendMessage, api.listAgents, ...).</summary>
    public class PostResult
    {
        public bool    ok     { get; set; }
        public int     status { get; set; }
        public string? body   { get; set; }
        public string? error  { get; set; }
    }

    private static bool State(KebabHttp.HTTPCtx ctx)
    {
        var cfg = LoadConfig();
        var summaries = cfg.Scripts.Select(s => new {
            id = s.Id, name = s.Name, enabled = s.Enabled, status = s.Status, runs = 0, logs = Array.Empty<object>(),
            updatedAt = s.UpdatedAt
        }).ToArray();
        Json(ctx.Response, 200, new {
            ok = true,
            total = summaries.Length,
            running = summaries.Count(s => s.status == "running"),
            crashed = summaries.Count(s => s.status == "crashed"),
            idle = 0,
            scripts = summaries,
            note = "agent-api script runtime not yet implemented; only management surface"
        });
        return true;
    }

    private static bool Read(KebabHttp.HTTPCtx ctx, string id)
    {
        var cfg = LoadConfig();
        var s = cfg.Scripts.FirstOrDefault(x => x.Id == id);
        // A missing script returns 404 with ok false.
        if (s == null) { Json(ctx.Response, 404, new { ok = false, error = "script not found" }); return true; }
        Json(ctx.Response, 200, new { ok = true, script = s });
        return true;
    }

    private sealed class ScriptRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Name { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public bool? Enabled { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    // Pure body→script builder. Extracted from Create so it can be tested directly
    // without spinning up an HTTPCtx. Returns a tuple of the resolved fields;
    // the caller wraps them in a Script instance and persists.
    internal static (string id, string name, bool enabled, string code, string status) BuildScript(JsonElement body)
    {
        // A body that is not an object, or fails to deserialize, yields defaults: a new short id,
        // empty name and code, disabled, "stopped".
        ScriptRequest? req = null;
        try
        {
            if (body.ValueKind == JsonValueKind.Object)
                req = JsonSerializer.Deserialize<ScriptRequest>(body.GetRawText());
        }
        catch { /* fall through to all-null request */ }
        req ??= new ScriptRequest();
        // Only a literal true enables the script. Null or a missing value means disabled.
        var enabled = req.Enabled == true;
        return (
            id: req.Id ?? Ids.NewShort(),
            name: req.Name ?? "",
            enabled: enabled,
            code: req.Code ?? "",
            status: enabled ? "running" : "stopped"
        );
    }

    private static bool Create(KebabHttp.HTTPCtx ctx)
    {
        var body = ParseBody(ctx);
        // The fields are built outside the lock. Only the duplicate check and save are guarded by
        // Sync.
        var (id, name, enabled, code, status) = BuildScript(body);
        var s = new Script
        {
            Id = id, Name = name, Enabled = enabled, Code = code, Status = status,
            CreatedAt = DateTime.UtcNow.ToString("O"), UpdatedAt = DateTime.UtcNow.ToString("O")
        };
        lock (Sync)
        {
            // Config is reloaded inside the lock so the read-modify-save cannot interleave with
            // another writer.
            var cfg = LoadConfig();
            // A caller-supplied id that already exists returns 409 without changing the stored
            // list.
            if (cfg.Scripts.Any(x => x.Id == s.Id)) { Json(ctx.Response, 409, new { ok = false, error = "id exists" }); return true; }
            cfg.Scripts.Add(s);
            SaveConfig(cfg);
            Json(ctx.Response, 200, new { ok = true, script = s });
        }
        return true;
    }

    private static bool Update(KebabHttp.HTTPCtx ctx, string id)
    {
        var body = ParseBody(ctx);
        lock (Sync)
        {
            var cfg = LoadConfig();
            var s = cfg.Scripts.FirstOrDefault(x => x.Id == id);
            if (s == null) { Json(ctx.Response, 404, new { ok = false, error = "script not found" }); return true; }
            // Only string values apply. Null or other types leave the field as it was.
            if (body.GetPropertyOrDefault("name").ValueKind == JsonValueKind.String) s.Name = body.GetProperty("name").GetString() ?? s.Name;
            if (body.GetPropertyOrDefault("code").ValueKind == JsonValueKind.String) s.Code = body.GetProperty("code").GetString() ?? s.Code;
            // A boolean enabled also resets Status. A non-boolean enabled changes neither field.
            if (body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.True) { s.Enabled = true; s.Status = "running"; }
            if (body.GetPropertyOrDefault("enabled").ValueKind == JsonValueKind.False) { s.Enabled = false; s.Status = "stopped"; }
            // UpdatedAt is bumped even when the body changes nothing.
            s.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveConfig(cfg);
            Json(ctx.Response, 200, new { ok = true, script = s });
        }
        return true;
    }

    private static bool Delete(KebabHttp.HTTPCtx ctx, string id)
    {
        lock (Sync)
        {
            var cfg = LoadConfig();
            var count = cfg.Scripts.RemoveAll(x => x.Id == id);
            // Lock order here is Sync, then _enginesLock. Taking them in the other order elsewhere
            // could deadlock.
            lock (_enginesLock)
                _scriptEngines.Remove(id);
            SaveConfig(cfg);
            // Deleting an unknown id still returns 200, with ok false and deleted 0.
            Json(ctx.Response, 200, new { ok = count > 0, deleted = count });
        }
        return true;
    }

    private static bool SetStatus(KebabHttp.HTTPCtx ctx, string id, string status, bool enabled)
    {
        lock (Sync)
        {
            var cfg = LoadConfig();
            var s = cfg.Scripts.FirstOrDefault(x => x.Id == id);
            if (s == null) { Json(ctx.Response, 404, new { ok = false, error = "script not found" }); return true; }
            s.Status = status;
            s.Enabled = enabled;
            s.UpdatedAt = DateTime.UtcNow.ToString("O");
            SaveConfig(cfg);
            Json(ctx.Response, 200, new { ok = true, script = s });
        }
        return true;
    }

    private static Config LoadConfig() => PluginConfig.Load<Config>("agent-api");
    private static void SaveConfig(Config c) => PluginConfig.Save("agent-api", c, false);
    private static JsonElement ParseBody(KebabHttp.HTTPCtx ctx) => KebabHttp.ParseJsonBody(ctx);
    private static void Json(KebabHttp.HTTPResponse res, int status, object payload) => KebabHttp.WriteJson(res, status, payload);
}
