/*
 * Exposes local TCP ports to the public internet by keeping, for each configured tunnel, one
 * outbound WebSocket to a gateway and replaying the framed HTTP and WebSocket traffic it receives
 * against 127.0.0.1. TryHandle routes the plugin's HTTP API to handlers that edit the shared,
 * persisted ShowcaseConfig under _sync and then start or stop EdgeTunnel instances kept in
 * _tunnels by tunnel Id. Each EdgeTunnel runs its own reconnect loop: connect, send a bind frame,
 * read frames, dispatch them to local requests or local sockets, and write replies back through
 * one serialized sender. Init must run first, because it sets the config path, loads the config
 * and auto-starts tunnels and the optional DemoServer. The dashboard page drives everything
 * through the same API, polling the state endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Kebab;
using Kebab.DalnoLor;

namespace Kebab.DalnoLor
{
    // ============================================================
    // /api/plugins/showcase/*
    //
    // Reverse-proxy a LOCAL port (e.g. 7000) to the public internet via elvitia's
    // Showcase gateway. elvitia assigns a public Host, kebab
    // keeps one OUTBOUND WebSocket tunnel (/showcase/ws), and every public request
    // to that Host comes back as a framed http_req that kebab replays against
    // http://127.0.0.1:<port><url> and returns as an http_res. Built for the Webagent
    // demo, but generic: proxy ANY local service.
    //
    // Endpoints:
    //   GET  state                       tunnels + status + demo server
    //   GET  ui                          dashboard page
    //   POST register   {name,port,email,password}   logs in to elvitia, registers a
    //                                                 Showcase, starts a tunnel to it
    //   POST tunnels   {name,host,edgeToken,port}    add a tunnel directly (when you
    //                                                 already have host + edgeToken)
    //   POST tunnels/{id}/start|stop|port {port?}
    //   DELETE tunnels/{id}
    //   POST demo/start {port} / demo/stop           built-in local demo (ws+http)
    //
    // OUTBOUND only (kebab dials elvitia) — no inbound port needed up here.
    // ============================================================
    internal static class ShowcasePlugin
    {
        /// <summary>
        /// Version tag reported by the state endpoint and echoed in the demo server's /getip reply.
        /// </summary>
        public const string Version = "elvitia-showcase/1";
        /// <summary>
        /// TryHandle compares this prefix case-insensitively and strips it, so the routes below are
        /// matched on the remainder only.
        /// </summary>
        private const string Prefix = "/api/plugins/showcase/";
        /// <summary>
        /// Guards edits to _config.Tunnels, DemoPort and Email together with the SaveConfig call
        /// that follows them, so concurrent handlers don't interleave list changes and file writes.
        /// </summary>
        private static readonly object _sync = new();
        /// <summary>
        /// Web defaults make property-name matching case-insensitive when LoadConfig reads
        /// showcase.json.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Shape of showcase.json; the initializers below apply when the file is missing,
        /// unreadable, or lacks a property.
        /// </summary>
        public sealed class ShowcaseConfig
        {
            /// <summary>
            /// HandleRegister appends "/auth/login" and "/showcase" to this base for its two POSTs.
            /// </summary>
            public string ApiBase { get; set; } = "https://elvitia.ai/api";
            /// <summary>
            /// Each EdgeTunnel dials this address with role and token appended as a query string.
            /// </summary>
            public string EdgeWs { get; set; } = "wss://elvitia.ai/showcase/ws";
            /// <summary>
            /// Fallback login email; HandleRegister uses it when the request omits one and
            /// overwrites it after a successful registration.
            /// </summary>
            public string Email { get; set; } = "galtavia@gmail.com";
            /// <summary>
            /// Every tunnel known to the plugin, running or not; the live runtime objects are kept
            /// separately in _tunnels.
            /// </summary>
            public List<TunnelCfg> Tunnels { get; set; } = new();
            /// <summary>
            /// Zero means no demo server; a positive value makes Init start DemoServer on that
            /// port.
            /// </summary>
            public int DemoPort { get; set; }
        }

        /// <summary>
        /// Empty until Init runs, in which case Path.Combine yields the bare relative name
        /// "showcase.json".
        /// </summary>
        private static string _dataDir = "";
        private static string _configPath = "";
        /// <summary>
        /// Replaced wholesale by LoadConfig; the TunnelCfg objects inside it are shared with
        /// running EdgeTunnels, which read Port and Host from them.
        /// </summary>
        private static ShowcaseConfig _config = new();
        /// <summary>
        /// Live EdgeTunnel per config Id; an entry exists only between StartTunnel and StopTunnel,
        /// and BuildState reports a tunnel without an entry as "stopped".
        /// </summary>
        private static readonly ConcurrentDictionary<string, EdgeTunnel> _tunnels = new();
        /// <summary>
        /// Null when no demo server exists; HandleDemoStart replaces the instance rather than
        /// restarting it.
        /// </summary>
        private static DemoServer? _demo;

        /// <summary>
        /// Loads config, starts each autostart tunnel that already has an edge token, then starts
        /// the demo if DemoPort is positive. If the demo fails to start, the error is only printed
        /// and _demo keeps an instance whose Running stays false.
        /// </summary>
        public static void Init(string dataDir)
        {
            _dataDir = dataDir ?? "";
            _configPath = Path.Combine(_dataDir, "showcase.json");
            LoadConfig();
            // Tunnels with no EdgeToken are skipped because the edge URL is built from the token.
            foreach (var t in _config.Tunnels.Where(t => t.Autostart && !string.IsNullOrEmpty(t.EdgeToken)))
                StartTunnel(t);
            if (_config.DemoPort > 0)
                try { _demo = new DemoServer(_config.DemoPort); _demo.Start(); Console.WriteLine($"[showcase] demo auto-started on {_config.DemoPort}"); }
                catch (Exception ex) { Console.WriteLine("[showcase] demo autostart: " + ex.Message); }
        }

        // -------------------------- config ------------------------------

        private static void LoadConfig()
        {
            try
            {
                // A missing file leaves the current _config; a JSON null document yields fresh
                // defaults, and any read or parse error also resets to defaults instead of failing
                // Init.
                if (File.Exists(_configPath))
                    _config = JsonSerializer.Deserialize<ShowcaseConfig>(File.ReadAllText(_configPath), _json) ?? new ShowcaseConfig();
            }
            catch { _config = new ShowcaseConfig(); }
        }
        private static void SaveConfig()
        {
            // Writes the whole config, creating the data directory first; errors are printed and
            // swallowed, so a failed write never aborts the API call that triggered it.
            try { Directory.CreateDirectory(_dataDir); File.WriteAllText(_configPath, JsonSerializer.Serialize(_config, JsonFile.Indented)); }
            catch (Exception ex) { Console.WriteLine("[showcase] config save: " + ex.Message); }
        }

        // -------------------------- dispatch ----------------------------

        public static bool TryHandle(KebabHttp.HTTPCtx ctx)
        {
            // Returns false for anything outside the prefix so the host server can try its other
            // handlers.
            var path = ctx.Request.LocalPath ?? "";
            if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Example: "/api/plugins/showcase/tunnels/ab12cd34/start/" becomes route
            // "tunnels/ab12cd34/start"; the trailing slash is trimmed so "state/" and "state"
            // match alike.
            var route = path.Substring(Prefix.Length).TrimEnd('/');
            // Verbs below are compared with ordinal ==, so a lowercase method matches nothing and
            // falls through to the JSON 404.
            var method = ctx.Request.Method ?? "GET";
            try
            {
                // The dashboard polls this every 2.5 seconds and redraws its tunnel table from the
                // reply.
                if (method == "GET" && route == "state") { KebabHttp.Json(ctx.Response, 200, BuildState()); return true; }
                if (method == "GET" && route == "ui") { KebabHttp.Bytes(ctx.Response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(DashboardHtml())); return true; }
                if (method == "POST" && route == "register") return HandleRegister(ctx);
                if (method == "POST" && route == "tunnels") return HandleAddTunnel(ctx);
                // Splits at the first slash: "ab12cd34/port" gives id "ab12cd34" and action
                // "port", while "ab12cd34" alone gives an empty action, which HandleTunnelAction
                // answers with 400.
                if (method == "POST" && route.StartsWith("tunnels/"))
                {
                    var rest = route.Substring("tunnels/".Length);
                    int slash = rest.IndexOf('/');
                    var id = slash < 0 ? rest : rest.Substring(0, slash);
                    var action = slash < 0 ? "" : rest.Substring(slash + 1);
                    return HandleTunnelAction(ctx, id, action);
                }
                // Everything after "tunnels/" is taken as the id, so extra path segments become
                // part of it and match no tunnel.
                if (method == "DELETE" && route.StartsWith("tunnels/"))
                    return HandleDeleteTunnel(ctx, route.Substring("tunnels/".Length));
                if (method == "POST" && route == "demo/start") return HandleDemoStart(ctx);
                // Stopping also clears DemoPort so Init won't auto-start the demo on the next
                // launch; the null-conditional makes it a no-op when no demo exists.
                if (method == "POST" && route == "demo/stop") { _demo?.Stop(); _demo = null; lock(_sync){ _config.DemoPort = 0; SaveConfig(); } KebabHttp.Json(ctx.Response, 200, new { ok = true, running = false }); return true; }
                // Unknown routes under the prefix still return true, since the request belongs to
                // this plugin and has been answered.
                KebabHttp.Json(ctx.Response, 404, new { ok = false, error = "showcase: not found", route });
                return true;
            }
            catch (Exception ex)
            {
                // Any exception escaping a handler becomes a JSON 500 carrying only the exception
                // message.
                KebabHttp.Json(ctx.Response, 500, new { ok = false, error = ex.Message });
                return true;
            }
        }

        // -------------------------- handlers -----------------------------

        private static object BuildState()
        {
            // Joins each persisted tunnel with its live EdgeTunnel, if any, so stopped tunnels
            // still appear with zero counters and an empty log; the edge token itself is never
            // returned, only whether one is set.
            return new
            {
                ok = true,
                version = Version,
                apiBase = _config.ApiBase,
                edgeWs = _config.EdgeWs,
                email = _config.Email,
                demo = _demo == null ? (object?)null : new { running = _demo.Running, port = _demo.Port, url = $"http://127.0.0.1:{_demo.Port}/" },
                tunnels = _config.Tunnels.Select(t =>
                {
                    // rt stays null for tunnels that are not running, and the ?? fallbacks below
                    // turn that into "stopped", zeros and an empty log.
                    _tunnels.TryGetValue(t.Id, out var rt);
                    return new
                    {
                        id = t.Id,
                        name = t.Name,
                        host = t.Host,
                        port = t.Port,
                        autostart = t.Autostart,
                        hasEdgeToken = !string.IsNullOrEmpty(t.EdgeToken),
                        status = rt?.Status ?? "stopped",
                        publicUrl = string.IsNullOrEmpty(t.Host) ? "" : $"https://{t.Host}/",
                        lastError = rt?.LastError ?? "",
                        reqCount = rt?.ReqCount ?? 0,
                        wsCount = rt?.WsCount ?? 0,
                        log = rt?.SnapshotLog() ?? Array.Empty<string>()
                    };
                }).ToArray()
            };
        }

        /// <summary>
        /// Empty, whitespace-only or invalid bodies, and JSON that is not an object (an array or a
        /// number), all yield an empty object, so handlers fall back to their defaults.
        /// </summary>
        private static JsonObject Body(KebabHttp.HTTPCtx ctx)
        {
            try { return (JsonNode.Parse(string.IsNullOrWhiteSpace(ctx.Request.BodyText()) ? "{}" : ctx.Request.BodyText()) as JsonObject) ?? new JsonObject(); }
            catch { return new JsonObject(); }
        }
        /// <summary>
        /// Returns d when the key is missing or null; a value of another JSON type makes GetValue
        /// throw, which the surrounding catch turns into a 500 reply.
        /// </summary>
        private static string S(JsonObject o, string k, string d = "") => o[k]?.GetValue<string>() ?? d;
        /// <summary>
        /// Accepts a JSON number or a numeric string: {"port":7000} and {"port":"7000"} both give
        /// 7000, while "abc", a fraction or a missing key give d.
        /// </summary>
        private static int I(JsonObject o, string k, int d) { try { return o[k]?.GetValue<int>() ?? d; } catch { try { return int.Parse(o[k]?.GetValue<string>() ?? ""); } catch { return d; } } }
        /// <summary>
        /// Only a JSON true or false is read; a string such as "true" or any other type gives d.
        /// </summary>
        private static bool B(JsonObject o, string k, bool d) { try { return o[k]?.GetValue<bool>() ?? d; } catch { return d; } }

        // One-click: login -> register showcase -> add + start tunnel.
        private static bool HandleRegister(KebabHttp.HTTPCtx ctx)
        {
            // Missing fields fall back to name "show1", port 7000, the configured email and an
            // empty password.
            var body = Body(ctx);
            var name = S(body, "name", "show1");
            int port = I(body, "port", 7000);
            var email = S(body, "email", _config.Email);
            var password = S(body, "password", "");
            try
            {
                // The cookie container carries whatever the login response sets into the
                // registration POST; both client and handler are disposed when the method returns,
                // so no session outlives the request.
                using var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                var loginBody = new JsonObject { ["email"] = email, ["password"] = password }.ToJsonString();
                // The async calls are waited on with GetResult, so the API request thread blocks
                // through both round-trips, each bounded by the 30-second timeout.
                using (var lr = http.PostAsync(_config.ApiBase + "/auth/login", new StringContent(loginBody, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
                {
                    var ans = lr.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A failed login maps to 401 with the remote body as detail, and registration
                    // is never attempted.
                    if (!lr.IsSuccessStatusCode) { KebabHttp.Json(ctx.Response, 401, new { ok = false, error = "elvitia login failed", detail = ans }); return true; }
                }
                var regBody = new JsonObject { ["name"] = name }.ToJsonString();
                using (var rr = http.PostAsync(_config.ApiBase + "/showcase", new StringContent(regBody, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
                {
                    var ans = rr.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!rr.IsSuccessStatusCode) { KebabHttp.Json(ctx.Response, 502, new { ok = false, error = "register failed", detail = ans }); return true; }
                    // A reply that is JSON but not an object leaves js null and fails the
                    // host/edgeToken check with 502; a reply that is not JSON at all throws here
                    // and reaches the catch as a 500.
                    var js = JsonNode.Parse(ans) as JsonObject;
                    var host = js?["host"]?.GetValue<string>() ?? "";
                    var edgeToken = js?["edgeToken"]?.GetValue<string>() ?? "";
                    if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(edgeToken)) { KebabHttp.Json(ctx.Response, 502, new { ok = false, error = "register response missing host/edgeToken", detail = ans }); return true; }
                    TunnelCfg cfg;
                    lock (_sync)
                    {
                        // Registering again under an existing name updates that entry in place and
                        // keeps its Id, so StartTunnel replaces its running tunnel instead of
                        // adding a second one.
                        cfg = _config.Tunnels.FirstOrDefault(t => t.Name == name) ?? new TunnelCfg { Name = name };
                        cfg.Host = host; cfg.EdgeToken = edgeToken; cfg.Port = port; cfg.Autostart = true;
                        // TypeScript-free reference check: only a newly created TunnelCfg is
                        // appended, because an existing one is already in the list.
                        if (!_config.Tunnels.Contains(cfg)) _config.Tunnels.Add(cfg);
                        _config.Email = email;
                        SaveConfig();
                    }
                    // Called outside the lock; StartTunnel stops any tunnel with the same Id
                    // before starting the new one.
                    StartTunnel(cfg);
                    KebabHttp.Json(ctx.Response, 200, new { ok = true, id = cfg.Id, host, port, publicUrl = $"https://{host}/" });
                }
            }
            catch (Exception ex) { KebabHttp.Json(ctx.Response, 500, new { ok = false, error = ex.Message }); }
            return true;
        }

        /// <summary>
        /// Adds a tunnel from a host and edge token supplied directly, with no remote call; there
        /// is no name check, so each call adds a new entry with a new Id, and one without an edge
        /// token is saved but shown as stopped.
        /// </summary>
        private static bool HandleAddTunnel(KebabHttp.HTTPCtx ctx)
        {
            var body = Body(ctx);
            var cfg = new TunnelCfg
            {
                Name = S(body, "name", "show1"),
                Host = S(body, "host", ""),
                EdgeToken = S(body, "edgeToken", ""),
                Port = I(body, "port", 7000),
                Autostart = B(body, "autostart", true)
            };
            lock (_sync) { _config.Tunnels.Add(cfg); SaveConfig(); }
            if (!string.IsNullOrEmpty(cfg.EdgeToken)) StartTunnel(cfg);
            KebabHttp.Json(ctx.Response, 200, new { ok = true, id = cfg.Id });
            return true;
        }

        /// <summary>
        /// "start" restarts the tunnel, first taking a new port if the body has one; "stop" stops
        /// it; "port" always re-reads the port, saves and restarts. Example: tunnels/ab12cd34/port
        /// with {"port":8080} stops the old EdgeTunnel and binds a new one to 8080.
        /// </summary>
        private static bool HandleTunnelAction(KebabHttp.HTTPCtx ctx, string id, string action)
        {
            var cfg = _config.Tunnels.FirstOrDefault(t => t.Id == id);
            if (cfg == null) { KebabHttp.Json(ctx.Response, 404, new { ok = false, error = "tunnel not found" }); return true; }
            var body = Body(ctx);
            if (action == "start")
            {
                // The null check skips the config write when no port was sent.
                if (body["port"] != null) { cfg.Port = I(body, "port", cfg.Port); SaveConfig(); }
                StartTunnel(cfg);
            }
            else if (action == "stop") StopTunnel(id);
            else if (action == "port") { cfg.Port = I(body, "port", cfg.Port); SaveConfig(); StopTunnel(id); StartTunnel(cfg); }
            else { KebabHttp.Json(ctx.Response, 400, new { ok = false, error = "unknown action" }); return true; }
            // Replies with the full state; a just-started tunnel usually shows "starting" or
            // "connecting" here, because Start only queues RunAsync.
            KebabHttp.Json(ctx.Response, 200, BuildState());
            return true;
        }

        /// <summary>
        /// Stops the runtime before removing the config entry; an unknown id stops and removes
        /// nothing but still gets ok.
        /// </summary>
        private static bool HandleDeleteTunnel(KebabHttp.HTTPCtx ctx, string id)
        {
            StopTunnel(id);
            lock (_sync) { _config.Tunnels.RemoveAll(t => t.Id == id); SaveConfig(); }
            KebabHttp.Json(ctx.Response, 200, new { ok = true });
            return true;
        }

        /// <summary>
        /// Any running demo is stopped and replaced. If Start throws, for example on a port already
        /// in use, the exception reaches TryHandle's 500 and DemoPort is not saved, though _demo
        /// holds the instance that failed.
        /// </summary>
        private static bool HandleDemoStart(KebabHttp.HTTPCtx ctx)
        {
            var body = Body(ctx);
            int port = I(body, "port", 7000);
            _demo?.Stop();
            _demo = new DemoServer(port);
            _demo.Start();
            lock (_sync) { _config.DemoPort = port; SaveConfig(); }
            KebabHttp.Json(ctx.Response, 200, new { ok = true, running = _demo.Running, port, url = $"http://127.0.0.1:{port}/" });
            return true;
        }

        // -------------------------- tunnel lifecycle ----------------------

        private static void StartTunnel(TunnelCfg cfg)
        {
            // Stopping first turns StartTunnel into a restart and keeps at most one live
            // EdgeTunnel per Id.
            StopTunnel(cfg.Id);
            // The edge address is captured at creation, so a later change to EdgeWs only applies
            // after a restart.
            var tunnel = new EdgeTunnel(cfg, _config.EdgeWs);
            // Stored before Start so BuildState can report the tunnel as "starting" immediately.
            _tunnels[cfg.Id] = tunnel;
            tunnel.Start();
        }
        private static void StopTunnel(string id)
        {
            // TryRemove lets exactly one of two racing callers stop a given tunnel.
            if (_tunnels.TryRemove(id, out var tunnel)) tunnel.Stop();
        }

        // ==========================================================
        // Edge tunnel — one outbound WebSocket to elvitia; every public request to
        // the Showcase's Host comes back as an http_req we forward to 127.0.0.1:<port>.
        // ==========================================================
        public sealed class TunnelCfg
        {
            /// <summary>
            /// Eight hex characters of a new GUID, used in routes such as tunnels/{id}/start;
            /// entries read from showcase.json keep their stored Id, because the setter overwrites
            /// this default.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
            public string Name { get; set; } = "show1";
            public string Host { get; set; } = "";
            public string EdgeToken { get; set; } = "";
            public int Port { get; set; } = 7000;
            /// <summary>
            /// Read only by Init; HandleRegister always sets it true and HandleAddTunnel defaults
            /// it to true.
            /// </summary>
            public bool Autostart { get; set; }
        }

        /// <summary>
        /// One reconnecting gateway client per tunnel. RunAsync owns the connection, ReceiveLoop
        /// turns frames into Dispatch calls, every outgoing frame goes through SendAsync, and local
        /// WebSocket connections live in _wsConns, each with its own pump task. Stop cancels the
        /// shared token and aborts the edge socket and every local socket.
        /// </summary>
        private sealed class EdgeTunnel
        {
            private readonly TunnelCfg _cfg;
            private readonly string _edgeWs;
            private CancellationTokenSource? _cts;
            /// <summary>
            /// One client per tunnel, reused for every forwarded request; each forward is limited
            /// to 60 seconds.
            /// </summary>
            private readonly HttpClient _fwd = new() { Timeout = TimeSpan.FromSeconds(60) };

            // browser ws connections multiplexed over this one edge socket, keyed by connId
            private readonly ConcurrentDictionary<string, ClientWebSocket> _wsConns = new();
            /// <summary>
            /// A ClientWebSocket allows only one send at a time, so frames from concurrent request
            /// tasks, socket pumps and pongs all wait here.
            /// </summary>
            private readonly SemaphoreSlim _sendLock = new(1, 1);
            /// <summary>
            /// Set by RunAsync and Stop and read by BuildState; the dashboard uses the value as a
            /// CSS class, so "online", "error", "stopped" and "connecting" get their own styling.
            /// </summary>
            public string Status = "starting";
            public string LastError = "";
            /// <summary>
            /// Incremented with Interlocked because requests are dispatched concurrently.
            /// </summary>
            public long ReqCount, WsCount;
            /// <summary>
            /// Holds the newest 200 lines; access is guarded by locking the list itself.
            /// </summary>
            private readonly List<string> _log = new();

            public EdgeTunnel(TunnelCfg cfg, string edgeWs) { _cfg = cfg; _edgeWs = edgeWs; }

            public void Start()
            {
                // Returns at once; RunAsync runs on the thread pool and handles its own errors.
                _cts = new CancellationTokenSource();
                _ = Task.Run(() => RunAsync(_cts.Token));
            }
            public void Stop()
            {
                // Each teardown step swallows its own error so Stop always reaches the status
                // update; aborting the edge socket also ends a pending ReceiveAsync right away.
                try { _cts?.Cancel(); } catch { }
                try { _edge?.Abort(); } catch { }
                foreach (var c in _wsConns.Values) { try { c.Abort(); } catch { } }
                _wsConns.Clear();
                Status = "stopped";
            }
            public string[] SnapshotLog() { lock (_log) return _log.ToArray(); }
            /// <summary>
            /// Prints the line and keeps a UTC-stamped copy; once the list passes 200 entries the
            /// oldest are removed, so a 201st entry drops the first.
            /// </summary>
            private void Log(string m) { Console.WriteLine($"[showcase {_cfg.Name}] {m}"); lock (_log) { _log.Add($"{DateTime.UtcNow:HH:mm:ss} {m}"); if (_log.Count > 200) _log.RemoveRange(0, _log.Count - 200); } }

            /// <summary>
            /// Set for each connection attempt and nulled when it ends; SendAsync reads it, so
            /// frames produced between connections are dropped.
            /// </summary>
            private ClientWebSocket? _edge;

            /// <summary>
            /// Reconnect loop: each pass creates a fresh socket, connects with the token, sends the
            /// bind frame, marks the tunnel online and reads until the socket closes. Errors record
            /// LastError and retry after 3 seconds, while cancellation exits quietly.
            /// </summary>
            private async Task RunAsync(CancellationToken ct)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        using var ws = new ClientWebSocket();
                        _edge = ws;
                        Status = "connecting";
                        // The token is escaped so reserved characters survive inside the query
                        // string.
                        var url = new Uri(_edgeWs + "?role=edge&token=" + Uri.EscapeDataString(_cfg.EdgeToken));
                        Log("connecting edge " + url.Host);
                        await ws.ConnectAsync(url, ct);
                        Status = "connected";
                        // Tells the gateway which public host and local port this socket serves,
                        // before any frame is read.
                        await SendAsync(new JsonObject { ["type"] = "bind", ["host"] = _cfg.Host, ["port"] = _cfg.Port }, ct);
                        Log($"bind {_cfg.Host} -> 127.0.0.1:{_cfg.Port}");
                        Status = "online";
                        // Returns normally on a Close frame or a closed socket; the loop then
                        // waits 3 seconds and reconnects without setting "error".
                        await ReceiveLoop(ws, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                    catch (Exception ex)
                    {
                        // LastError is not cleared by a later successful connect, so the state
                        // reply keeps showing the most recent failure.
                        Status = "error"; LastError = ex.Message;
                        Log("edge disconnected: " + ex.Message);
                    }
                    finally { _edge = null; }
                    if (ct.IsCancellationRequested) break;
                    // The delay observes ct, so Stop during the wait ends the loop without another
                    // attempt.
                    try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch { break; }
                }
            }

            /// <summary>
            /// Reassembles fragmented messages through a 64 KiB buffer until EndOfMessage, then
            /// parses them as JSON. Valid JSON that is not an object is skipped, but invalid JSON
            /// throws out to RunAsync, which treats it as a disconnect and reconnects.
            /// </summary>
            private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
            {
                var buf = new byte[65536];
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        ms.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                    var msg = JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray())) as JsonObject;
                    if (msg == null) continue;
                    // ws_msg frames are awaited inline so they reach each local socket in arrival
                    // order and local sends never overlap; other frames run on the pool so a slow
                    // local HTTP request doesn't stall the read loop.
                    if (msg["type"]?.ToString() == "ws_msg") await Dispatch(msg, ct); // in order, one send at a time
                    else _ = Task.Run(() => Dispatch(msg, ct), ct); // concurrent
                }
            }

            /// <summary>
            /// Unknown or missing types are ignored, and every exception is logged here rather than
            /// rethrown, so one bad frame never drops the edge connection.
            /// </summary>
            private async Task Dispatch(JsonObject msg, CancellationToken ct)
            {
                try
                {
                    switch (msg["type"]?.GetValue<string>())
                    {
                        case "http_req": await HandleHttpReq(msg, ct); break;
                        case "ws_open": await HandleWsOpen(msg, ct); break;
                        case "ws_msg": await HandleWsMsg(msg, ct); break;
                        case "ws_close": HandleWsClose(msg); break;
                        case "ping": await SendAsync(new JsonObject { ["type"] = "pong" }, ct); break;
                    }
                }
                catch (Exception ex) { Log("dispatch: " + ex.Message); }
            }

            /// <summary>
            /// Takes a snapshot of _edge; with no open edge socket the frame is silently discarded,
            /// such as an http_res finishing after a disconnect. Each frame goes out as one
            /// complete text message.
            /// </summary>
            private async Task SendAsync(JsonObject m, CancellationToken ct)
            {
                var ws = _edge;
                if (ws == null || ws.State != WebSocketState.Open) return;
                var bytes = Encoding.UTF8.GetBytes(m.ToJsonString());
                await _sendLock.WaitAsync(ct);
                try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct); }
                finally { _sendLock.Release(); }
            }

            private async Task HandleHttpReq(JsonObject msg, CancellationToken ct)
            {
                Interlocked.Increment(ref ReqCount);
                var reqId = msg["reqId"]?.GetValue<string>() ?? "";
                var method = msg["method"]?.GetValue<string>() ?? "GET";
                var url = msg["url"]?.GetValue<string>() ?? "/";
                // Port is read from the shared TunnelCfg on every request, so it reflects the
                // latest value stored there.
                var target = $"http://127.0.0.1:{_cfg.Port}{url}";
                try
                {
                    using var req = new HttpRequestMessage(new HttpMethod(method), target);
                    byte[] body = Array.Empty<byte>();
                    var b64 = msg["body"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(b64)) body = Convert.FromBase64String(b64);

                    string? ctype = null;
                    var hdrs = msg["headers"] as JsonObject;
                    if (hdrs != null)
                        foreach (var kv in hdrs)
                        {
                            var k = kv.Key; var v = kv.Value?.GetValue<string>() ?? "";
                            // HttpClient generates Host, Content-Length and connection framing for
                            // the local request itself, so the public values are dropped.
                            if (k.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                                k.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                                k.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
                                k.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                            // HttpClient keeps Content-Type on the content object, not the request
                            // headers, so it is held until content exists.
                            if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) ctype = v;
                            else req.Headers.TryAddWithoutValidation(k, v);
                        }
                    // Content is attached when there are bytes or the method normally carries a
                    // body, so an empty POST still reaches the local service with length 0 and its
                    // Content-Type.
                    if (body.Length > 0 || method == "POST" || method == "PUT" || method == "PATCH")
                    {
                        req.Content = new ByteArrayContent(body);
                        if (!string.IsNullOrEmpty(ctype)) req.Content.Headers.TryAddWithoutValidation("Content-Type", ctype);
                    }

                    using var rsp = await _fwd.SendAsync(req, ct);
                    var rbody = await rsp.Content.ReadAsByteArrayAsync(ct);
                    var rh = new JsonObject();
                    // Multi-valued headers are joined with commas: two Set-Cookie values a=1 and
                    // b=2 become the single string "a=1,b=2".
                    foreach (var h in rsp.Headers) rh[h.Key] = string.Join(",", h.Value);
                    foreach (var h in rsp.Content.Headers) rh[h.Key] = string.Join(",", h.Value);
                    await SendAsync(new JsonObject
                    {
                        ["type"] = "http_res", ["reqId"] = reqId,
                        ["status"] = (int)rsp.StatusCode, ["headers"] = rh,
                        ["body"] = Convert.ToBase64String(rbody)
                    }, ct);
                }
                catch (Exception ex)
                {
                    // Reached on bad base64, an invalid method, a refused connection or a timeout;
                    // the text body carries the exception message.
                    Log($"http_req {method} {url}: {ex.Message}");
                    var eb = Encoding.UTF8.GetBytes("showcase upstream error: " + ex.Message);
                    await SendAsync(new JsonObject
                    {
                        ["type"] = "http_res", ["reqId"] = reqId, ["status"] = 502,
                        ["headers"] = new JsonObject { ["Content-Type"] = "text/plain" },
                        ["body"] = Convert.ToBase64String(eb)
                    }, ct);
                }
            }

            private async Task HandleWsOpen(JsonObject msg, CancellationToken ct)
            {
                Interlocked.Increment(ref WsCount);
                var connId = msg["connId"]?.GetValue<string>() ?? "";
                var url = msg["url"]?.GetValue<string>() ?? "/";
                try
                {
                    var local = new ClientWebSocket();
                    var hdrs = msg["headers"] as JsonObject;
                    if (hdrs != null)
                        foreach (var kv in hdrs)
                        {
                            var k = kv.Key;
                            // ClientWebSocket generates its own handshake headers; others it
                            // rejects throw from SetRequestHeader, and those are skipped one by
                            // one.
                            if (k.StartsWith("Sec-WebSocket", StringComparison.OrdinalIgnoreCase) ||
                                k.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                                k.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
                                k.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)) continue;
                            try { local.Options.SetRequestHeader(k, kv.Value?.GetValue<string>() ?? ""); } catch { }
                        }
                    await local.ConnectAsync(new Uri($"ws://127.0.0.1:{_cfg.Port}{url}"), ct);
                    // Registered only after the connect succeeds, so ws_msg frames arriving before
                    // then are dropped by HandleWsMsg.
                    _wsConns[connId] = local;
                    // The pump runs for the lifetime of the local connection and is the only
                    // reader of that socket.
                    _ = Task.Run(() => PumpLocalToEdge(connId, local, ct), ct);
                    Log($"ws_open {connId} -> ws://127.0.0.1:{_cfg.Port}{url}");
                }
                catch (Exception ex)
                {
                    Log("ws_open " + connId + ": " + ex.Message);
                    await SendAsync(new JsonObject { ["type"] = "ws_close", ["connId"] = connId }, ct);
                }
            }

            /// <summary>
            /// Frames for an unknown or non-open connection are dropped silently; binary data
            /// arrives base64 and text as plain string, and each frame is sent as one whole local
            /// message.
            /// </summary>
            private async Task HandleWsMsg(JsonObject msg, CancellationToken ct)
            {
                var connId = msg["connId"]?.GetValue<string>() ?? "";
                if (!_wsConns.TryGetValue(connId, out var local) || local.State != WebSocketState.Open) return;
                var binary = msg["binary"]?.GetValue<bool>() ?? false;
                var data = msg["data"]?.GetValue<string>() ?? "";
                var bytes = binary ? Convert.FromBase64String(data) : Encoding.UTF8.GetBytes(data);
                await local.SendAsync(new ArraySegment<byte>(bytes),
                    binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, ct);
            }

            /// <summary>
            /// Aborts instead of doing a close handshake and sends nothing back, since the close
            /// came from the gateway side.
            /// </summary>
            private void HandleWsClose(JsonObject msg)
            {
                var connId = msg["connId"]?.GetValue<string>() ?? "";
                if (_wsConns.TryRemove(connId, out var local))
                    try { local.Abort(); } catch { }
            }

            /// <summary>
            /// Forwards each complete local message as ws_msg, base64 for binary and UTF-8 for
            /// text. A local Close sends ws_close and forgets the connId; an abort from
            /// HandleWsClose or Stop surfaces as an exception and takes the catch path.
            /// </summary>
            private async Task PumpLocalToEdge(string connId, ClientWebSocket local, CancellationToken ct)
            {
                var buf = new byte[65536];
                try
                {
                    while (local.State == WebSocketState.Open && !ct.IsCancellationRequested)
                    {
                        using var ms = new MemoryStream();
                        WebSocketReceiveResult r;
                        do
                        {
                            r = await local.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                            if (r.MessageType == WebSocketMessageType.Close)
                            {
                                await SendAsync(new JsonObject { ["type"] = "ws_close", ["connId"] = connId }, ct);
                                _wsConns.TryRemove(connId, out _);
                                return;
                            }
                            ms.Write(buf, 0, r.Count);
                        } while (!r.EndOfMessage);
                        var data = ms.ToArray();
                        // The type comes from the last fragment, since all fragments of one
                        // message share a type.
                        bool isBin = r.MessageType == WebSocketMessageType.Binary;
                        await SendAsync(new JsonObject
                        {
                            ["type"] = "ws_msg", ["connId"] = connId, ["binary"] = isBin,
                            ["data"] = isBin ? Convert.ToBase64String(data) : Encoding.UTF8.GetString(data)
                        }, ct);
                    }
                }
                catch (Exception ex)
                {
                    Log("ws pump " + connId + ": " + ex.Message);
                    try { await SendAsync(new JsonObject { ["type"] = "ws_close", ["connId"] = connId }, ct); } catch { }
                    _wsConns.TryRemove(connId, out _);
                }
            }
        }

        // ==========================================================
        // Built-in local demo server (ws + http + a page you can talk to)
        // ==========================================================
        private sealed class DemoServer
        {
            /// <summary>
            /// Created by Start and stopped by Stop; Loop reads it without locking.
            /// </summary>
            private HttpListener? _listener;
            private CancellationTokenSource? _cts;
            public int Port { get; }
            public bool Running { get; private set; }
            public DemoServer(int port) { Port = port; }

            public void Start()
            {
                _cts = new CancellationTokenSource();
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://+:{Port}/");
                try { _listener.Start(); } catch { _listener = new HttpListener(); _listener.Prefixes.Add($"http://127.0.0.1:{Port}/"); _listener.Start(); }
                Running = true;
                _ = Task.Run(() => Loop(_cts.Token));
            }
            /// <summary>
            /// Running is cleared first so Loop stops accepting; stopping the listener makes the
            /// pending GetContextAsync throw, which ends Loop.
            /// </summary>
            public void Stop() { Running = false; try { _cts?.Cancel(); } catch { } try { _listener?.Stop(); } catch { } }

            /// <summary>
            /// Each request is handled on its own task; GetContextAsync takes no token, so the loop
            /// ends through the listener stop in Stop.
            /// </summary>
            private async Task Loop(CancellationToken ct)
            {
                while (Running && !ct.IsCancellationRequested)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener!.GetContextAsync(); } catch { break; }
                    _ = Task.Run(() => Handle(ctx, ct));
                }
            }

            /// <summary>
            /// "/ws" with an upgrade is an echo socket, "/api/time" and "/getip" return JSON, and
            /// every other path returns the demo page, always with status 200 and a wildcard CORS
            /// header.
            /// </summary>
            private async Task Handle(HttpListenerContext ctx, CancellationToken ct)
            {
                var path = ctx.Request.Url?.AbsolutePath ?? "/";
                try
                {
                    if (ctx.Request.IsWebSocketRequest && path == "/ws")
                    {
                        var wsCtx = await ctx.AcceptWebSocketAsync(null);
                        var ws = wsCtx.WebSocket;
                        // Each receive is echoed on its own without reassembly, so a 20000-byte
                        // message comes back as a 16384-byte echo and a 3616-byte echo.
                        var buf = new byte[16384];
                        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("hello from kebab showcase demo /ws echo")), WebSocketMessageType.Text, true, ct);
                        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                        {
                            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                            // Answers a Close frame with a normal closure.
                            if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct); return; }
                            var text = Encoding.UTF8.GetString(buf, 0, r.Count);
                            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("echo: " + text)), WebSocketMessageType.Text, true, ct);
                        }
                        return;
                    }
                    string ctype = "text/html; charset=utf-8";
                    byte[] body;
                    // Only these two exact paths return JSON; the comparison is case-sensitive, so
                    // "/API/time" gets the page.
                    if (path == "/api/time")
                    {
                        ctype = "application/json";
                        body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { utc = DateTime.UtcNow.ToString("O"), host = ctx.Request.UserHostName, served_by = "kebab-showcase" }));
                    }
                    else if (path == "/getip")
                    {
                        ctype = "application/json";
                        var ip = ctx.Request.RemoteEndPoint?.Address?.ToString() ?? "";
                        body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ip = ip, at = DateTime.UtcNow.ToString("O"), version = Version }));
                    }
                    else body = Encoding.UTF8.GetBytes(DemoPageHtml());
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = ctype;
                    ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                    // The length is set before writing, so the response is sent with a fixed
                    // length rather than chunked.
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body, ct);
                    ctx.Response.Close();
                }
                catch { try { ctx.Response.Abort(); } catch { } }
            }

            /// <summary>
            /// The placeholder token in the script tag is substituted on every render by
            /// DemoPageHtml.
            /// </summary>
            private const string DemoPageTemplate = """
<!doctype html><html lang="zh"><head><meta charset="utf-8"/><meta name="viewport" content="width=device-width,initial-scale=1"/>
<title>dalnolor Webagent demo</title>
<style>body{font:15px system-ui;margin:40px;max-width:680px;color:#111}button{padding:8px 14px;margin:4px 0}code{background:#f2f2f2;padding:1px 5px;border-radius:4px}#log{white-space:pre-wrap;background:#111;color:#9f9;padding:10px;border-radius:6px;margin-top:12px;min-height:60px}.row{margin:10px 0}</style>
</head><body>
<h1>🍢 dalnolor Webagent demo</h1>
<p>Served by dalnolor, tunneled through elvitia Showcase. Open the chatbox (bottom-right) and ask:
<br/><b>当前用户ip是多少？测试的结果是什么？</b></p>
<div class="row"><button id="testButton">测试</button> 测试结果: <code id="testResult">(未运行)</code></div>
<div class="row"><button id="mkfile">createfile()</button> <span id="fileState"></span></div>
<div id="log"></div>
<script src="https://galtavia.github.io/webagent/llm-control-full.js" data-webagent-token="__WEBAGENT_TOKEN__"></script>
<script>
  const log=(m)=>{const l=document.getElementById('log');l.textContent+=m+'\n';};
  // testButton: clicking it writes a datetime into #testResult
  document.getElementById('testButton').onclick=()=>{document.getElementById('testResult').textContent=new Date().toISOString();};
  // createfile(): declares a text file via the SDK
  function createfile(){
    const content='dalnolor webagent demo file\ncreated '+new Date().toISOString();
    try{ if(window.webagent&&webagent.putfile){ webagent.putfile('demo.txt', new Blob([content],{type:'text/plain'})); document.getElementById('fileState').textContent='demo.txt declared'; log('createfile: demo.txt declared via webagent.putfile'); } else { document.getElementById('fileState').textContent='webagent not ready'; } }catch(e){ log('createfile error: '+e); }
  }
  document.getElementById('mkfile').onclick=createfile;
  // declare agent skills with the official API
  function declareSkills(){
    if(window.webagent&&webagent.skills){
      webagent.skills({
        description:'dalnolor Webagent demo page. Customer-origin GET /getip returns {ip,at,version}; a 测试 button writes an ISO datetime into #testResult; createfile() declares demo.txt via webagent.putfile.',
        apis:[{name:'getip',method:'GET',url:'/getip',description:'Returns the current user IP as {ip,at,version}.'}],
        functions:[
          {name:'testButton',description:'Click #testButton, then read #testResult (an ISO datetime).'},
          {name:'createfile',description:'Calls createfile() which declares demo.txt via webagent.putfile.'}
        ]
      });
      log('webagent skills declared');
    } else { setTimeout(declareSkills,400); }
  }
  declareSkills();
</script>
</body></html>
""";

            /// <summary>
            /// Reads the current access key on each request, so the page always carries the latest
            /// value, or an empty string when there is none.
            /// </summary>
            private static string DemoPageHtml() => DemoPageTemplate.Replace("__WEBAGENT_TOKEN__", ElvitiaPlugin.CurrentAccessKey ?? "");
        }

        // ==========================================================
        // Browser-side showcase dashboard (Delivery · Ports)
        // ==========================================================
        private static string DashboardHtml()
        {
            // Minimal, kebab dark theme. Embedded as a raw string; no other deps.
            return """
<!doctype html><html lang="en"><head><meta charset="utf-8"/><meta name="viewport" content="width=device-width,initial-scale=1"/>
<title>Delivery · Ports</title>
<style>
  :root{--bg:#0b0f0e;--bg2:#111816;--line:#243029;--fg:#dfe7e1;--dim:#8aa093;--accent:#e0a34a;--ok:#4ec98a;--err:#e0604a;--ember:#d2603a}
  *{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--fg);font:13px/1.5 system-ui,sans-serif;padding:14px}
  h1{font-size:15px;margin:0 0 2px}.sub{color:var(--dim);font-size:11px;margin-bottom:12px}
  .card{background:var(--bg2);border:1px solid var(--line);border-radius:8px;padding:12px;margin-bottom:12px}
  .card h2{font-size:11px;text-transform:uppercase;letter-spacing:.05em;color:var(--dim);margin:0 0 9px}
  label{display:block;font-size:11px;color:var(--dim);margin:8px 0 3px}
  input{width:100%;background:#0a0d0c;border:1px solid var(--line);color:var(--fg);border-radius:5px;padding:6px 8px;font:inherit}
  .row{display:flex;gap:8px}.row>*{flex:1}
  button{background:#1b2521;border:1px solid var(--line);color:var(--fg);border-radius:6px;padding:7px 13px;font:inherit;cursor:pointer;margin-top:8px}
  button:hover{border-color:var(--accent)}button.primary{background:var(--ember);border-color:var(--ember);color:#1a0f08;font-weight:600}
  table{width:100%;border-collapse:collapse;font-size:12px;margin-top:6px}td,th{text-align:left;padding:4px 6px;border-bottom:1px solid var(--line);vertical-align:top}th{color:var(--dim);font-weight:500}
  a{color:var(--accent)}.pill{font-size:10px;padding:1px 7px;border-radius:9px;border:1px solid var(--line);text-transform:uppercase}
  .pill.online{background:rgba(78,201,138,.14);border-color:var(--ok);color:var(--ok)}.pill.error{border-color:var(--err);color:var(--err)}.pill.stopped,.pill.connecting{color:var(--dim)}
  .err{color:var(--err);font-size:11px;min-height:14px}
  pre{background:#070908;border:1px solid var(--line);border-radius:6px;padding:6px;margin:6px 0 0;max-height:120px;overflow:auto;font:10px/1.4 ui-monospace,monospace;color:#bcd0c4;white-space:pre-wrap}
</style></head><body>
<h1>Delivery · Ports <span class="sub">— reverse-proxy a local port to the public internet via elvitia</span></h1>
<div class="card">
  <h2>Register a port (elvitia SSO)</h2>
  <div class="row"><div><label>elvitia email</label><input id="email" type="text"/></div><div><label>password</label><input id="password" type="password"/></div></div>
  <div class="row"><div><label>tunnel name</label><input id="name" type="text" value="show1"/></div><div><label>local port</label><input id="port" type="text" value="7000"/></div></div>
  <button class="primary" id="bReg">Register + bind</button>
  <div class="err" id="err"></div>
</div>
<div class="card">
  <h2>Built-in ws+http demo</h2>
  <div class="row"><div><label>demo port</label><input id="demoPort" type="text" value="7000"/></div><div style="display:flex;align-items:flex-end;gap:8px"><button id="bDemo">Start demo</button><button id="bDemoStop">Stop</button></div></div>
  <div class="sub" id="demoState">demo: stopped</div>
</div>
<div class="card">
  <h2>Tunnels</h2>
  <table><thead><tr><th>name</th><th>public url</th><th>→ port</th><th>status</th><th>reqs/ws</th><th></th></tr></thead><tbody id="tuns"><tr><td colspan="6" style="color:var(--dim)">none</td></tr></tbody></table>
</div>
<script>
  const qp=new URLSearchParams(location.search);const TOKEN=qp.get('token')||localStorage.getItem('kebab_token')||'';
  const H=()=>TOKEN?{'Authorization':'Bearer '+TOKEN}:{};
  const $=id=>document.getElementById(id);
  const api=(p,o)=>fetch('/api/plugins/showcase/'+p,Object.assign({headers:Object.assign({'Content-Type':'application/json'},H())},o||{}));
  $('bReg').onclick=async()=>{$('err').textContent='';try{const r=await api('register',{method:'POST',body:JSON.stringify({email:$('email').value,password:$('password').value,name:$('name').value,port:Number($('port').value)})});const j=await r.json();if(!j.ok){$('err').textContent=j.error+(j.detail?(' — '+j.detail):'');}else{$('password').value='';poll();}}catch(e){$('err').textContent=String(e);}};
  $('bDemo').onclick=async()=>{await api('demo/start',{method:'POST',body:JSON.stringify({port:Number($('demoPort').value)})});poll();};
  $('bDemoStop').onclick=async()=>{await api('demo/stop',{method:'POST',body:'{}'});poll();};
  async function act(id,action,port){await api('tunnels/'+id+'/'+action,{method:'POST',body:JSON.stringify(port?{port:Number(port)}:{})});poll();}
  async function del(id){await api('tunnels/'+id,{method:'DELETE'});poll();}
  function esc(s){return String(s==null?'':s).replace(/[&<>"]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'}[c]));}
  async function poll(){
    let s;try{s=await(await api('state')).json();}catch{return;}
    if(!$('email').value)$('email').value=s.email||'';
    $('demoState').textContent=s.demo&&s.demo.running?('demo: running on '+s.demo.url):'demo: stopped';
    const tb=$('tuns');
    if(s.tunnels&&s.tunnels.length){tb.innerHTML=s.tunnels.map(t=>`<tr><td>${esc(t.name)}</td><td>${t.host?`<a href="${esc(t.publicUrl)}" target="_blank">${esc(t.host)}</a>`:'-'}</td><td>${t.port}</td><td><span class="pill ${esc(t.status)}">${esc(t.status)}</span>${t.lastError?`<div class="err">${esc(t.lastError)}</div>`:''}</td><td>${t.reqCount}/${t.wsCount}</td><td><button onclick="act('${t.id}','${t.status==='stopped'?'start':'stop'}')">${t.status==='stopped'?'start':'stop'}</button> <button onclick="del('${t.id}')">del</button>${t.log&&t.log.length?`<pre>${esc(t.log.slice(-6).join('\n'))}</pre>`:''}</td></tr>`).join('');}
    else tb.innerHTML='<tr><td colspan="6" style="color:var(--dim)">none — register a Showcase above</td></tr>';
  }
  window.act=act;window.del=del;poll();setInterval(poll,2500);
</script></body></html>
""";
        }
    } // class ShowcasePlugin
} // namespace Kebab.DalnoLor
