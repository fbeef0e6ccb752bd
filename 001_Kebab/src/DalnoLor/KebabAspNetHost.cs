/*
 * Runs an ASP.NET Core web app on its own background thread in front of the host process. It
 * serves token-gated HTTP routes that either forward to broker or gateway delegates handed in at
 * startup, or call task-center and agent-composer plugin code in-process, alongside Blazor server
 * components and a SignalR hub. StartIfEnabled must run first: it stores every delegate in static
 * fields that Run reads once to decide which routes exist, and that request handlers read on every
 * call. All proxy handlers return a BrokerProxyResult envelope that is copied onto the response. A
 * background loop broadcasts the live snapshot every few seconds, or sooner when a successful
 * terminal mutation calls NudgeBroadcast, and diffs each terminal's agent state to log
 * transitions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Features.Authentication;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Kebab.DalnoLor.Components;

namespace Kebab.DalnoLor
{
    /// <summary>
    /// All state is static and process-wide. StartIfEnabled writes the fields once on the caller's
    /// thread. After that, request threads, the broadcast loop and fire-and-forget tasks only read
    /// them, apart from the token, the nudge flag and the agent-state memo.
    /// </summary>
    internal static class KebabAspNetHost
    {
        /// <summary>
        /// Kestrel listen port. It is taken from Config.AspNetPort, or is basePort + 1 when that
        /// setting is zero or negative. The health JSON reports this value minus one as legacyPort.
        /// </summary>
        private static int _aspNetPort;
        /// <summary>
        /// Shared secret that every non-public request must present. The gate middleware compares
        /// it by exact, case-sensitive equality, and UpdateAppToken can replace it at runtime.
        /// </summary>
        private static string _appToken;
        /// <summary>
        /// Informational version of the executing assembly, or "0.0.0" when the attribute is
        /// absent. It appears in both health payloads and in every TerminalListChanged envelope.
        /// </summary>
        private static string _version;
        /// <summary>
        /// Never null after StartIfEnabled, because a null argument is replaced by a provider that
        /// returns an empty object. Both broadcast paths invoke it. Its result is sent as the
        /// LiveTick payload and also read for a "terminals" property.
        /// </summary>
        private static Func<object> _liveSnapshotProvider;
        /// <summary>
        /// This provider and the four text providers below it are checked for null only while Run
        /// builds the route table. The matching /api/info or /api/skills* route therefore exists
        /// only if the provider was supplied at start.
        /// </summary>
        private static Func<object> _infoProvider;
        private static Func<string> _skillsProvider;
        private static Func<string> _terminalSkillsProvider;
        private static Func<string> _httpGuideProvider;
        private static Func<string> _cockpitsSkillsProvider;
        /// <summary>
        /// Broker read forwarder, called with the decoded request path and the query string without
        /// its leading '?'. A non-null value at startup maps the whole broker read route set. The
        /// TUI fetch helpers also use it to pull a terminal's screen.
        /// </summary>
        private static Func<string, string, BrokerProxyResult> _brokerGetProxy;
        /// <summary>Optional native reader for terminal list GET paths (avoids broker TCP).</summary>
        private static Func<string, string, BrokerProxyResult> _terminalListGetProvider;
        /// <summary>Optional host snapshot builder for SignalR terminal-list nudges (same shape as LiveTick.terminals).</summary>
        private static Func<object> _terminalListSnapshotProvider;
        private static Func<object> _latencyProvider;
        private static Func<object> _brokerWatchProvider;
        private static Func<object> _brokerInventoryProvider;
        /// <summary>
        /// Takes a process id and returns the kill result. The body-based kill route passes 0 when
        /// it finds no usable pid, and leaves the provider to answer that case.
        /// </summary>
        private static Func<int, object> _brokerKillProvider;
        private static Func<object> _brokerKillAllProvider;

        /// <summary>SignalR event name for narrow terminal-list refresh.</summary>
        private const string TerminalListChangedEventName = "TerminalListChanged";
        /// <summary>Cookie holding the app token for the Blazor circuit's requests.</summary>
        private const string AppTokenCookie = "kebab_token";

        /// <summary>Optional terminal POST proxy. Args: path, query, body, contentType. Returns the broker envelope for the client.</summary>
        private static Func<string, string, byte[], string, BrokerProxyResult> _brokerPostProxy;
        /// <summary>Optional terminal DELETE proxy. Args: path, query. Returns the broker envelope for the client.</summary>
        private static Func<string, string, BrokerProxyResult> _brokerDeleteProxy;
        /// <summary>Optional Gateway GET forwarder. Args: path (e.g. /api/files), query (raw "?path=…"). Returns envelope.</summary>
        private static Func<string, string, BrokerProxyResult> _gatewayGetProxy;
        /// <summary>Optional Gateway POST forwarder for mutating file/plugin/auth/self-update routes.</summary>
        private static Func<string, string, byte[], string, BrokerProxyResult> _gatewayPostProxy;
        /// <summary>Optional Gateway DELETE forwarder for cockpit and file deletes.</summary>
        private static Func<string, string, BrokerProxyResult> _gatewayDeleteProxy;

        /// <summary>
        /// Stays null until Run has mapped the hub and resolved its context. Every broadcast helper
        /// checks for null first, so calls made before the host is up, or when it is disabled, do
        /// nothing.
        /// </summary>
        private static IHubContext<LiveHub> _liveHub;
        /// <summary>
        /// Its token is handed to BroadcastLoop. Cancelling it makes the loop exit through its
        /// OperationCanceledException handler.
        /// </summary>
        private static CancellationTokenSource _broadcastCts;
        /// <summary>
        /// Both ImmediateBroadcast and BroadcastLoop consume the flag with Interlocked.Exchange(…,
        /// 0). A single nudge is therefore taken by whichever reaches it first, and only that one
        /// treats its broadcast as nudged.
        /// </summary>
        private static int _nudgePending;                  // 0 = idle, 1 = caller asked to broadcast now
        /// <summary>
        /// The next periodic tick is scheduled 3000 ms after the previous broadcast finishes. Real
        /// spacing is 3000 ms plus the time the broadcast takes, plus up to one poll interval.
        /// </summary>
        private const int BroadcastIntervalMs = 3000;
        /// <summary>
        /// Sleep between loop checks. It bounds how long a nudge that the immediate path did not
        /// take can wait before the loop broadcasts it.
        /// </summary>
        private const int NudgePollMs = 100;

        /// <summary>替换 ASP.NET 外壳校验用的 App Token；空值忽略。</summary>
        public static void UpdateAppToken(string appToken)
        {
            // Null becomes empty, and whitespace-only input trims to empty, so such calls keep the
            // current token instead of clearing it. For example, "  abc \n" stores "abc".
            var trimmed = (appToken ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed)) return;
            // Plain field write with no lock. Requests that arrive afterwards are compared against
            // the new value, and their stale cookie no longer matches, so the gate reissues it.
            _appToken = trimmed;
        }

        /// <summary>
        /// Stores the providers and proxies, then starts the ASP.NET host on a background thread
        /// when it is enabled in the configuration.
        /// </summary>
        public static void StartIfEnabled(
            int basePort,
            string appToken,
            Func<object> liveSnapshot,
            Func<object> infoProvider = null,
            Func<string> skillsProvider = null,
            Func<string> terminalSkillsProvider = null,
            Func<string> httpGuideProvider = null,
            Func<string> cockpitsSkillsProvider = null,
            Func<string, string, BrokerProxyResult> brokerGetProxy = null,
            Func<string, string, BrokerProxyResult> terminalListGetProvider = null,
            Func<object> terminalListSnapshotProvider = null,
            Func<object> latencyProvider = null,
            Func<object> brokerWatchProvider = null,
            Func<object> brokerInventoryProvider = null,
            Func<int, object> brokerKillProvider = null,
            Func<object> brokerKillAllProvider = null,
            Func<string, string, byte[], string, BrokerProxyResult> brokerPostProxy = null,
            Func<string, string, BrokerProxyResult> gatewayGetProxy = null,
            Func<string, string, byte[], string, BrokerProxyResult> gatewayPostProxy = null,
            Func<string, string, BrokerProxyResult> gatewayDeleteProxy = null,
            Func<string, string, BrokerProxyResult> brokerDeleteProxy = null)
        {
            // When the host is disabled nothing is stored. The proxies stay null and _liveHub is
            // never set, so NudgeBroadcast, BroadcastTerminalRemoved and the TUI fetch helpers all
            // return without effect.
            if (!Config.AspNetEnabled)
            {
                return;
            }

            // Example: AspNetPort 0 with basePort 8080 listens on 8081. A configured 9000 is used
            // as-is.
            _aspNetPort = Config.AspNetPort;
            if (_aspNetPort <= 0)
            {
                _aspNetPort = basePort + 1;
            }

            // Stored without the trimming that UpdateAppToken applies. The gate always has at
            // least an empty string to compare, so a null token here makes every gated request
            // return 401 until UpdateAppToken sets one.
            _appToken = appToken;
            // Read from AssemblyInformationalVersionAttribute. The null-conditional falls back to
            // "0.0.0" when the attribute is missing.
            _version = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "0.0.0";
            // With the fallback provider, broadcasts still send an empty object as LiveTick.
            // ExtractTerminals then finds no terminals property, and the list event falls back to
            // the terminal-list snapshot provider.
            _liveSnapshotProvider = liveSnapshot ?? (() => new { });
            _infoProvider = infoProvider;
            _skillsProvider = skillsProvider;
            _terminalSkillsProvider = terminalSkillsProvider;
            _httpGuideProvider = httpGuideProvider;
            _cockpitsSkillsProvider = cockpitsSkillsProvider;
            // Every proxy and provider is stored before the thread starts. Run reads these fields
            // while building routes, so assigning them after thread.Start would race with route
            // mapping.
            _brokerGetProxy = brokerGetProxy;
            _terminalListGetProvider = terminalListGetProvider;
            _terminalListSnapshotProvider = terminalListSnapshotProvider;
            _latencyProvider = latencyProvider;
            _brokerWatchProvider = brokerWatchProvider;
            _brokerInventoryProvider = brokerInventoryProvider;
            _brokerKillProvider = brokerKillProvider;
            _brokerKillAllProvider = brokerKillAllProvider;
            _brokerPostProxy = brokerPostProxy;
            _gatewayGetProxy = gatewayGetProxy;
            _gatewayPostProxy = gatewayPostProxy;
            _gatewayDeleteProxy = gatewayDeleteProxy;
            _brokerDeleteProxy = brokerDeleteProxy;

            // Kestrel + Razor run blocking — hop to a dedicated background thread.
            var thread = new Thread(() =>
            {
                // Run blocks for the lifetime of the host. Whether it returns normally or throws,
                // the thread ends and nothing restarts the host.
                try
                {
                    Run();
                }
                catch (Exception ex)
                {
                    // Only the message is logged. StartIfEnabled has already returned by then, so
                    // its caller never learns that startup failed.
                    Console.Error.WriteLine("[aspnet] fatal: " + ex.Message);
                }
            })
            {
                // A background thread does not keep the process alive, so the web host stops when
                // the rest of the process exits.
                IsBackground = true,
                Name = "kebab-aspnet",
            };
            thread.Start();
        }

        /// <summary>
        /// Builds the services, the middleware pipeline and the route table from the fields stored
        /// by StartIfEnabled, starts the broadcast loop, then blocks in app.Run. Middleware order
        /// matters: static files, CORS, token gate, antiforgery, then the 404 text filter around
        /// the endpoints.
        /// </summary>
        private static void Run()
        {
            // No command-line arguments are passed. Configuration and the environment name come
            // from the default builder sources, such as appsettings files and
            // ASPNETCORE_ENVIRONMENT variables.
            var builder = WebApplication.CreateBuilder();
            // blazor.web.js is a static web asset of the framework package; outside Development
            // the build's manifest is only read when asked for.
            builder.WebHost.UseStaticWebAssets();
            builder.WebHost.ConfigureKestrel(o =>
            {
                // KebabHttp.ConfigureListen decides the bind address for the chosen port. The
                // startup log line uses KebabHttp.BindUrl for the same port.
                KebabHttp.ConfigureListen(o, _aspNetPort);
            });

            // SignalR serves LiveHub. The interactive server components below also run their
            // circuits over SignalR.
            builder.Services.AddSignalR();
            builder.Services.AddHttpClient();
            builder.Services
                .AddRazorComponents()
                .AddInteractiveServerComponents();
            // By default the antiforgery services add an X-Frame-Options header to rendered pages.
            // Suppressing it lets those pages be embedded in frames.
            builder.Services.AddAntiforgery(o => o.SuppressXFrameOptionsHeader = true);
            // Every origin is reflected back with credentials allowed. SetIsOriginAllowed is used
            // because AllowAnyOrigin cannot be combined with AllowCredentials.
            builder.Services.AddCors(opts =>
                opts.AddDefaultPolicy(p => p
                    .SetIsOriginAllowed(_ => true)
                    .AllowAnyMethod()
                    .AllowAnyHeader()
                    .AllowCredentials()));

            var app = builder.Build();
            // Static files are registered before the token gate. A file found in the web root is
            // answered without a token check; only requests it passes on reach the gate.
            app.UseStaticFiles();
            app.UseCors();
            // Token gate. The public list uses exact, case-sensitive string matches, so "/health"
            // passes but "/Health" or "/health/" must carry a token. Only the bare /api/skills is
            // public; /api/skills/terminal and its siblings are gated.
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "/";
                if (path == "/"
                    || path == "/health"
                    || path == "/app/health"
                    || path == "/favicon.ico"
                    || path == "/api/skills"
                    || path.StartsWith("/static/", StringComparison.Ordinal)
                    || path.StartsWith("/vendor/", StringComparison.Ordinal)
                    || Program.IsPublicNLangUiStaticPath(path)
                    || path == "/_framework/blazor.web.js"
                    || path == "/_blazor/initializers")
                {
                    await next();
                    return;
                }

                // Token sources are tried in this order: X-Kebab-Token header, Bearer
                // Authorization, token query, access_token query, then the cookie. The first
                // non-empty one is the only one compared, so a wrong header fails even when the
                // cookie is correct.
                var provided = ctx.Request.Headers["X-Kebab-Token"].ToString();
                if (string.IsNullOrEmpty(provided))
                {
                    var auth = ctx.Request.Headers["Authorization"].ToString();
                    if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    {
                        // The scheme test ignores case, so "bearer xyz" also works. Substring(7)
                        // skips the seven characters of "Bearer " and Trim removes padding, giving
                        // "xyz".
                        provided = auth.Substring(7).Trim();
                    }
                }
                if (string.IsNullOrEmpty(provided))
                {
                    provided = ctx.Request.Query["token"].ToString();
                }
                if (string.IsNullOrEmpty(provided))
                {
                    // SignalR clients can send their token as the access_token query parameter.
                    // This lets hub connections through the gate without a header.
                    provided = ctx.Request.Query["access_token"].ToString();
                }
                if (string.IsNullOrEmpty(provided))
                {
                    // The Blazor circuit (negotiate and its WebSocket) sends no header or query
                    // token; it carries the cookie set when its page was loaded with the token.
                    provided = ctx.Request.Cookies[AppTokenCookie] ?? "";
                }
                // Ordinal comparison of the whole string. The response is a fixed JSON body, and
                // next is never called, so neither the 404 filter nor any endpoint runs.
                if (provided != _appToken)
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsync("{\"error\":\"Unauthorized\"}");
                    return;
                }
                // Reissued whenever the request's cookie is missing or differs from the current
                // token, for example right after a token change. HttpOnly keeps it from page
                // scripts, and SameSite=Strict stops cross-site requests from sending it. No
                // expiry is set, so browsers keep it only for the session.
                if (ctx.Request.Cookies[AppTokenCookie] != _appToken)
                {
                    ctx.Response.Cookies.Append(AppTokenCookie, _appToken, new CookieOptions
                    {
                        HttpOnly = true,
                        SameSite = SameSiteMode.Strict,
                        Path = "/"
                    });
                }

                await next();
            });
            // Antiforgery runs after the gate, so a request without a valid token is rejected with
            // 401 before any antiforgery check.
            app.UseAntiforgery();

            // 凡 404 且响应尚未开始时，统一写入短文本正文（ASCII，无换行）。
            app.Use(async (ctx, next) =>
            {
                await next();
                // Unmatched routes and results such as the plain Results.NotFound() leave a bare
                // 404 with nothing written, so they get this text. Handlers that already wrote a
                // 404 body have started the response and are left alone.
                if (ctx.Response.StatusCode == 404 && !ctx.Response.HasStarted)
                {
                    ctx.Response.ContentType = "text/plain";
                    await ctx.Response.WriteAsync("Not found!");
                }
            });

            // Captured once while the app is being built. Both health routes compute uptime from
            // it on every request.
            var startedAt = DateTime.UtcNow;
            // legacyPort is reported as aspNetPort minus one, which equals basePort only when the
            // port was derived from it. With a configured port of 9000, for example, it reads 8999
            // whatever basePort is.
            app.MapGet("/app/health", () => Results.Json(new
            {
                ok = true,
                service = "dalnolor-aspnet",
                version = _version,
                milestone = "M18-scaffold",
                startedAt = startedAt.ToString("O"),
                uptimeSeconds = (int)(DateTime.UtcNow - startedAt).TotalSeconds,
                legacyPort = _aspNetPort - 1,
                aspNetPort = _aspNetPort,
                hubPath = "/app/hub/live"
            }));

            // Unprefixed compatibility path (same health JSON) for tools that only probe `/health`.
            app.MapGet("/health", () => Results.Json(new
            {
                ok = true,
                service = "dalnolor-aspnet",
                version = _version,
                milestone = "M18-scaffold",
                startedAt = startedAt.ToString("O"),
                uptimeSeconds = (int)(DateTime.UtcNow - startedAt).TotalSeconds,
                legacyPort = _aspNetPort - 1,
                aspNetPort = _aspNetPort,
                hubPath = "/app/hub/live"
            }));

            // Public per the gate. It returns a fixed text listing of the probe and hub paths.
            app.MapGet("/", () => Results.Text(
                "Kebab ASP.NET host (M18 scaffold)\n" +
                "GET /health · /app/health · /app/info · SignalR hub /app/hub/live\n",
                "text/plain; charset=utf-8"));

            // Browsers implicitly request /favicon.ico; serve the embedded icon resource as-is.
            app.MapGet("/favicon.ico", () =>
            {
                // GetManifestResourceStream matches the logical resource name exactly and returns
                // null when there is no such resource, which leads to the 404 branch.
                var asm = Assembly.GetExecutingAssembly();
                var stream = asm.GetManifestResourceStream("dalnolor.kebab.ico");
                if (stream is not null)
                {
                    return Results.Stream(stream, "image/x-icon");
                }
                // The resource wasn't embedded — surface the mistake instead of responding with bad bytes.
                return Results.NotFound();
            });

            // Not on the public list, so callers need the token. It closes over builder only to
            // report the environment name.
            app.MapGet("/app/info", () => Results.Json(new
            {
                ok = true,
                machine = Environment.MachineName,
                aspNetPort = _aspNetPort,
                environment = builder.Environment.EnvironmentName,
                startedAt = startedAt.ToString("O")
            }));
            // Listed as public in the gate so that a page loaded without headers can fetch the
            // Blazor script. The script is looked up in the web root provider first, which
            // includes static web assets, then in wwwroot/_framework beside the executable. A
            // missing file or any exception gives 404.
            app.MapGet("/_framework/blazor.web.js", () =>
            {
                try
                {
                    // Serve the Blazor client script from the static web assets (the build's
                    // manifest), or from wwwroot beside the program once published.
                    var file = app.Environment.WebRootFileProvider.GetFileInfo("_framework/blazor.web.js");
                    var published = Path.Combine(AppContext.BaseDirectory, "wwwroot", "_framework", "blazor.web.js");
                    Stream stream = file.Exists
                        ? file.CreateReadStream()
                        : File.Exists(published) ? File.OpenRead(published) : null;
                    return stream is null
                        ? Results.NotFound()
                        : Results.Stream(stream, "text/javascript; charset=utf-8");
                }
                catch
                {
                    return Results.NotFound();
                }
            });

            // Like every conditional route below, this is mapped only when its provider was
            // non-null at startup. Supplying a provider later would not add the route.
            if (_infoProvider is not null)
            {
                app.MapGet("/api/info", () => Results.Json(_infoProvider()));
            }
            if (_skillsProvider is not null)
            {
                // The skills text is the one provider route on the gate's public list. The other
                // skills routes below need the token.
                app.MapGet("/api/skills", (HttpContext ctx) =>
                {
                    // The provider runs inside the scope that KebabHttp.BeginRequestContext opens
                    // for this HttpContext, and the using disposes that scope when the handler
                    // returns.
                    using var requestContext = KebabHttp.BeginRequestContext(ctx);
                    return Results.Text(_skillsProvider(), "text/plain; charset=utf-8");
                });
            }
            if (_terminalSkillsProvider is not null)
            {
                app.MapGet("/api/skills/terminal", (HttpContext ctx) =>
                {
                    using var requestContext = KebabHttp.BeginRequestContext(ctx);
                    return Results.Text(_terminalSkillsProvider(), "text/plain; charset=utf-8");
                });
            }
            if (_httpGuideProvider is not null)
            {
                app.MapGet("/api/skills/http-guide", (HttpContext ctx) =>
                {
                    using var requestContext = KebabHttp.BeginRequestContext(ctx);
                    return Results.Text(_httpGuideProvider(), "text/plain; charset=utf-8");
                });
            }
            if (_cockpitsSkillsProvider is not null)
            {
                app.MapGet("/api/skills/cockpits", (HttpContext ctx) =>
                {
                    using var requestContext = KebabHttp.BeginRequestContext(ctx);
                    return Results.Text(_cockpitsSkillsProvider(), "text/plain; charset=utf-8");
                });
            }
            // Route templates like /api/terminal/{id} match a single segment only, so an id
            // containing a decoded '/' falls through to the 404 filter instead of reaching the
            // broker.
            if (_brokerGetProxy is not null)
            {
                // Broker read routes, forwarded with their path and query unchanged.
                Func<HttpContext, Task> proxyRoute = ctx => ProxyBrokerToResponse(ctx, ctx.Request.Path.Value);
                // When a native list provider exists, both list paths skip the broker entirely and
                // read through NativeTerminalListToResponse. Every other read still goes to the
                // broker.
                Func<HttpContext, Task> listProxyRoute = _terminalListGetProvider is null
                    ? proxyRoute
                    : ctx => NativeTerminalListToResponse(ctx);
                app.MapGet("/api/terminals", listProxyRoute);
                app.MapGet("/api/ai/terminals", listProxyRoute);
                app.MapGet("/api/terminal/{id}", proxyRoute);
                app.MapGet("/api/terminal/{id}/output", proxyRoute);
                app.MapGet("/api/ai/terminal/{id}/tui", proxyRoute);
                app.MapGet("/api/ai/terminal/{id}/vistui.jpg", proxyRoute);
                app.MapGet("/api/history/kebab", proxyRoute);
                app.MapGet("/api/ai/history/kebab", proxyRoute);
                app.MapGet("/api/history/terminalman", proxyRoute);
                app.MapGet("/api/ai/history/terminalman", proxyRoute);
                app.MapGet("/api/terminal/{id}/history", proxyRoute);
                app.MapGet("/api/ai/terminal/{id}/history", proxyRoute);
                app.MapGet("/api/broker/capabilities", proxyRoute);
                app.MapGet("/api/broker/latency", proxyRoute);
            }
            if (_latencyProvider is not null)
            {
                app.MapGet("/api/latency", () => Results.Json(_latencyProvider()));
            }
            if (_brokerWatchProvider is not null)
            {
                app.MapGet("/api/brokers/watch", () => Results.Json(_brokerWatchProvider()));
            }
            if (_brokerInventoryProvider is not null)
            {
                app.MapGet("/api/brokers/inventory", () => Results.Json(_brokerInventoryProvider()));
            }
            if (_brokerKillProvider is not null)
            {
                // The :int constraint means /api/brokers/kill/abc matches neither kill route and
                // ends as a 404. A numeric segment such as /kill/4321 calls the provider with
                // 4321.
                app.MapPost("/api/brokers/kill/{pid:int}", (int pid) => Results.Json(_brokerKillProvider(pid)));
                // Body form, for example {"pid":4321}. An empty or whitespace body is parsed as
                // "{}". A missing pid, a non-number such as "4321" (TryGetInt32 throws on a
                // string), or malformed JSON all lead to pid 0.
                app.MapPost("/api/brokers/kill", async (HttpContext ctx) =>
                {
                    int pid = 0;
                    try
                    {
                        using var reader = new StreamReader(ctx.Request.Body);
                        var raw = await reader.ReadToEndAsync();
                        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                        if (doc.RootElement.TryGetProperty("pid", out var pidEl) && pidEl.TryGetInt32(out var parsed))
                        {
                            pid = parsed;
                        }
                    }
                    catch
                    {
                        // malformed body — fall through with pid=0 so the provider returns its own badRequest
                    }
                    return Results.Json(_brokerKillProvider(pid));
                });
            }
            if (_brokerKillAllProvider is not null)
            {
                app.MapPost("/api/brokers/kill-all", () => Results.Json(_brokerKillAllProvider()));
            }

            // Mapped unconditionally, unlike the proxy groups. These routes work even when no
            // gateway or broker delegates were supplied.
            MapAgentComposerRoutes(app);

            // File-system / clipboard / plugin / auth / Agent API discovery.
            if (_gatewayGetProxy is not null)
            {
                // Every route in this group forwards the decoded path and raw query unchanged. The
                // gateway delegate decides what each path means.
                Func<HttpContext, Task> gw = ctx => ProxyGatewayToResponse(ctx);
                app.MapGet("/api/files", gw);
                app.MapGet("/api/file", gw);
                app.MapGet("/api/file/stat", gw);
                app.MapGet("/api/file/chunk", gw);
                app.MapGet("/api/file/download", gw);
                app.MapGet("/api/file/archive", gw);
                app.MapGet("/api/file/archive/list", gw);
                app.MapGet("/api/file/archive/entry", gw);
                app.MapGet("/api/file/text/index", gw);
                app.MapGet("/api/file/text/window", gw);
                app.MapGet("/api/clipboard", gw);
                app.MapGet("/api/plugins", gw);
                app.MapGet("/api/core/cockpits", gw);
                app.MapGet("/api/core/cockpits/state", gw);
                app.MapGet("/api/core/cockpits/{id}", gw);
                app.MapGet("/api/auth/info", gw);
                app.MapGet("/api/system/self-update/status", gw);
                app.MapGet("/api/plugins/{id}", gw);
                app.MapGet("/api/plugins/{id}/skills", gw);
                app.MapGet("/api/plugins/{id}/help", gw);
                app.MapGet("/api/plugins/{id}/ui", gw);
                // The {**asset} catch-all lets nested plugin UI files, such as ui/js/app.js, reach
                // the gateway as one route.
                app.MapGet("/api/plugins/{id}/ui/{**asset}", gw);
                app.MapGet("/api/plugins/reports/state", gw);
                app.MapGet("/api/plugins/reports/reports/{id}", gw);
                app.MapGet("/api/plugins/reverse-proxy/state", gw);
                app.MapGet("/api/plugins/agent-api/state", gw);
                app.MapGet("/api/plugins/agent-api/scripts/{id}", gw);
                // Although mapped inside the gateway block, these task-center and checklists reads
                // are served in-process by TaskCenterPlugin. They exist only when a gateway GET
                // proxy was supplied, and the checklists paths share the same handlers.
                Func<HttpContext, Task> taskCenterCore = ctx => NativeTaskCenterCoreReadToResponse(ctx);
                app.MapGet("/api/plugins/task-center/state", taskCenterCore);
                app.MapGet("/api/plugins/task-center/settings", taskCenterCore);
                app.MapGet("/api/plugins/task-center/lists/{name}", taskCenterCore);
                app.MapGet("/api/plugins/task-center/lists/{name}/items", taskCenterCore);
                app.MapGet("/api/plugins/task-center/lists/{name}/work-log", taskCenterCore);
                app.MapGet("/api/plugins/task-center/lists/{name}/dos-and-donts", taskCenterCore);
                app.MapGet("/api/plugins/checklists/state", taskCenterCore);
                app.MapGet("/api/plugins/checklists/settings", taskCenterCore);
                app.MapGet("/api/plugins/checklists/lists/{name}", taskCenterCore);
                app.MapGet("/api/plugins/checklists/lists/{name}/items", taskCenterCore);
                app.MapGet("/api/plugins/checklists/lists/{name}/work-log", taskCenterCore);
                app.MapGet("/api/plugins/checklists/lists/{name}/dos-and-donts", taskCenterCore);
                Func<HttpContext, Task> taskCenterChat = ctx => NativeTaskCenterChatReadToResponse(ctx);
                app.MapGet("/api/plugins/task-center/lists/{name}/chat", taskCenterChat);
                app.MapGet("/api/plugins/task-center/lists/{name}/chat/members", taskCenterChat);
                app.MapGet("/api/plugins/checklists/lists/{name}/chat", taskCenterChat);
                app.MapGet("/api/plugins/checklists/lists/{name}/chat/members", taskCenterChat);
                Func<HttpContext, Task> taskCenterReport = ctx => NativeTaskCenterReportReadToResponse(ctx);
                app.MapGet("/api/plugins/task-center/reports/state", taskCenterReport);
                app.MapGet("/api/plugins/task-center/reports/{id}", taskCenterReport);
                app.MapGet("/api/plugins/checklists/reports/state", taskCenterReport);
                app.MapGet("/api/plugins/checklists/reports/{id}", taskCenterReport);
                Func<HttpContext, Task> taskCenterAi = ctx => NativeTaskCenterAiReadToResponse(ctx);
                app.MapGet("/api/plugins/task-center/ai/lists/{name}/dos-and-donts", taskCenterAi);
                app.MapGet("/api/plugins/task-center/ai/lists/{name}/work-log", taskCenterAi);
                app.MapGet("/api/plugins/checklists/ai/lists/{name}/dos-and-donts", taskCenterAi);
                app.MapGet("/api/plugins/checklists/ai/lists/{name}/work-log", taskCenterAi);
                // Route precedence, not mapping order, decides matches. Literal segments beat
                // parameters and catch-alls, so any specific /api/plugins/... GET above wins and
                // only leftovers reach this 404 helper.
                app.MapGet("/api/plugins/{id}/{**rest}", new RequestDelegate(ctx => PluginStaticMissHandler(ctx)));
            }
            if (_gatewayPostProxy is not null)
            {
                // Gateway mutating routes. Their bodies are buffered in full before forwarding.
                Func<HttpContext, Task> gwPost = ctx => ProxyGatewayPostToResponse(ctx);
                app.MapPost("/api/file", gwPost);
                app.MapPost("/api/files/mkdir", gwPost);
                app.MapPost("/api/file/rename", gwPost);
                app.MapPost("/api/file/copy", gwPost);
                app.MapPost("/api/file/upload", gwPost);
                app.MapPost("/api/file/patch", gwPost);
                app.MapPost("/api/clipboard/image/save", gwPost);
                app.MapPost("/api/mcp", gwPost);
                app.MapPost("/api/auth/reset-token", gwPost);
                app.MapPost("/api/auth/refresh", gwPost);
                app.MapPost("/api/system/self-update", gwPost);
                app.MapPost("/api/core/cockpits", gwPost);
                app.MapPost("/api/core/cockpits/{id}/allowed-agents", gwPost);
                app.MapPost("/api/core/cockpits/{id}/acquire", gwPost);
                app.MapPost("/api/core/cockpits/{id}/release", gwPost);
                app.MapPost("/api/core/cockpits/{id}/hasten", gwPost);
                app.MapPost("/api/core/cockpits/{id}/human-involve", gwPost);
                app.MapPost("/api/core/cockpits/{id}/force-release", gwPost);
                app.MapPost("/api/core/cockpits/{id}/touch", gwPost);
                app.MapPost("/api/core/cockpits/ai/{id}/acquire", gwPost);
                app.MapPost("/api/core/cockpits/ai/{id}/release", gwPost);
                app.MapPost("/api/core/cockpits/ai/{id}/hasten", gwPost);
                // Chat posts, list administration, status or harness changes, guard-log writes and
                // item mutations are handled in-process below. Advisor, issue and loop routes in
                // the same list family are still forwarded to the gateway with gwPost.
                Func<HttpContext, Task> taskCenterChatPost = ctx => NativeTaskCenterChatPostToResponse(ctx);
                app.MapPost("/api/plugins/task-center/lists/{name}/chat/messages", taskCenterChatPost);
                app.MapPost("/api/plugins/checklists/lists/{name}/chat/messages", taskCenterChatPost);
                Func<HttpContext, Task> taskCenterListMutation = ctx => NativeTaskCenterListMutationToResponse(ctx);
                app.MapPost("/api/plugins/task-center/settings", taskCenterListMutation);
                app.MapPost("/api/plugins/task-center/lists", taskCenterListMutation);
                app.MapPost("/api/plugins/task-center/lists/{name}/rename", taskCenterListMutation);
                app.MapPost("/api/plugins/task-center/lists/{name}/head", taskCenterListMutation);
                app.MapPost("/api/plugins/task-center/lists/{name}/emergency", taskCenterListMutation);
                app.MapPost("/api/plugins/task-center/lists/{name}/advisor", gwPost);
                app.MapPost("/api/plugins/task-center/lists/{name}/settings", taskCenterListMutation);
                app.MapPost("/api/plugins/task-center/lists/{name}/agents", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/settings", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/lists", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/lists/{name}/rename", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/lists/{name}/head", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/lists/{name}/emergency", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/lists/{name}/advisor", gwPost);
                app.MapPost("/api/plugins/checklists/lists/{name}/settings", taskCenterListMutation);
                app.MapPost("/api/plugins/checklists/lists/{name}/agents", taskCenterListMutation);
                Func<HttpContext, Task> taskCenterStatus = ctx => NativeTaskCenterStatusHarnessToResponse(ctx);
                app.MapPost("/api/plugins/task-center/lists/{name}/status", taskCenterStatus);
                app.MapPost("/api/plugins/task-center/lists/{name}/harness/resume", taskCenterStatus);
                app.MapPost("/api/plugins/task-center/lists/{name}/harness/stop", taskCenterStatus);
                app.MapPost("/api/plugins/task-center/lists/{name}/harness/pause", taskCenterStatus);
                app.MapPost("/api/plugins/checklists/lists/{name}/status", taskCenterStatus);
                app.MapPost("/api/plugins/checklists/lists/{name}/harness/resume", taskCenterStatus);
                app.MapPost("/api/plugins/checklists/lists/{name}/harness/stop", taskCenterStatus);
                app.MapPost("/api/plugins/checklists/lists/{name}/harness/pause", taskCenterStatus);
                app.MapPost("/api/plugins/task-center/lists/{name}/issue/preview", gwPost);
                app.MapPost("/api/plugins/task-center/lists/{name}/loop/preview", gwPost);
                app.MapPost("/api/plugins/checklists/lists/{name}/issue/preview", gwPost);
                app.MapPost("/api/plugins/checklists/lists/{name}/loop/preview", gwPost);
                app.MapPost("/api/plugins/task-center/lists/{name}/issue", gwPost);
                app.MapPost("/api/plugins/checklists/lists/{name}/issue", gwPost);
                app.MapPost("/api/plugins/task-center/lists/{name}/loop/check", gwPost);
                app.MapPost("/api/plugins/checklists/lists/{name}/loop/check", gwPost);
                Func<HttpContext, Task> taskCenterGuardLog = ctx => NativeTaskCenterGuardLogWriteToResponse(ctx);
                app.MapPost("/api/plugins/task-center/lists/{name}/dos-and-donts", taskCenterGuardLog);
                app.MapPost("/api/plugins/task-center/lists/{name}/work-log", taskCenterGuardLog);
                app.MapPost("/api/plugins/checklists/lists/{name}/dos-and-donts", taskCenterGuardLog);
                app.MapPost("/api/plugins/checklists/lists/{name}/work-log", taskCenterGuardLog);
                Func<HttpContext, Task> taskCenterItem = ctx => NativeTaskCenterItemMutationToResponse(ctx);
                app.MapPost("/api/plugins/task-center/lists/{name}/items", taskCenterItem);
                app.MapPost("/api/plugins/task-center/lists/{name}/items/{itemId}/revise", taskCenterItem);
                app.MapPost("/api/plugins/task-center/lists/{name}/items/{itemId}/finish", taskCenterItem);
                app.MapPost("/api/plugins/task-center/lists/{name}/items/{itemId}/reopen", taskCenterItem);
                app.MapPost("/api/plugins/task-center/lists/{name}/items/{itemId}/reject", taskCenterItem);
                app.MapPost("/api/plugins/task-center/lists/{name}/items/{itemId}/remove", taskCenterItem);
                app.MapPost("/api/plugins/checklists/lists/{name}/items", taskCenterItem);
                app.MapPost("/api/plugins/checklists/lists/{name}/items/{itemId}/revise", taskCenterItem);
                app.MapPost("/api/plugins/checklists/lists/{name}/items/{itemId}/finish", taskCenterItem);
                app.MapPost("/api/plugins/checklists/lists/{name}/items/{itemId}/reopen", taskCenterItem);
                app.MapPost("/api/plugins/checklists/lists/{name}/items/{itemId}/reject", taskCenterItem);
                app.MapPost("/api/plugins/checklists/lists/{name}/items/{itemId}/remove", taskCenterItem);
            }
            if (_gatewayDeleteProxy is not null)
            {
                Func<HttpContext, Task> gwDel = ctx => ProxyGatewayDeleteToResponse(ctx);
                app.MapDelete("/api/file", gwDel);
                app.MapDelete("/api/core/cockpits/{id}", gwDel);
                // DELETE shares the list-mutation handler with POST. The handler passes the HTTP
                // method through, so the predicate and plugin can tell a list delete from an agent
                // removal.
                Func<HttpContext, Task> taskCenterListDelete = ctx => NativeTaskCenterListMutationToResponse(ctx);
                app.MapDelete("/api/plugins/task-center/lists/{name}", taskCenterListDelete);
                app.MapDelete("/api/plugins/task-center/lists/{name}/agents/{agentName}", taskCenterListDelete);
                app.MapDelete("/api/plugins/checklists/lists/{name}", taskCenterListDelete);
                app.MapDelete("/api/plugins/checklists/lists/{name}/agents/{agentName}", taskCenterListDelete);
                Func<HttpContext, Task> taskCenterItemDelete = ctx => NativeTaskCenterItemMutationToResponse(ctx);
                app.MapDelete("/api/plugins/task-center/lists/{name}/items/{itemId}", taskCenterItemDelete);
                app.MapDelete("/api/plugins/checklists/lists/{name}/items/{itemId}", taskCenterItemDelete);
                Func<HttpContext, Task> taskCenterGuardLogDelete = ctx => NativeTaskCenterGuardLogWriteToResponse(ctx);
                app.MapDelete("/api/plugins/task-center/lists/{name}/dos-and-donts/{entryId}", taskCenterGuardLogDelete);
                app.MapDelete("/api/plugins/checklists/lists/{name}/dos-and-donts/{entryId}", taskCenterGuardLogDelete);
            }
            if (_brokerPostProxy is not null)
            {
                // Successful responses here also trigger history recording, a TerminalRemoved push
                // for /delete, and a broadcast nudge inside ProxyBrokerPostToResponse.
                Func<HttpContext, Task> postProxyRoute = ctx => ProxyBrokerPostToResponse(ctx);
                app.MapPost("/api/terminal/create", postProxyRoute);
                app.MapPost("/api/ai/terminal/create", postProxyRoute);
                app.MapPost("/api/terminal/{id}/resize", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/resize", postProxyRoute);
                app.MapPost("/api/terminal/{id}/rename", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/rename", postProxyRoute);
                app.MapPost("/api/terminal/{id}/kill", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/kill", postProxyRoute);
                app.MapPost("/api/terminal/{id}/delete", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/delete", postProxyRoute);
                app.MapPost("/api/terminal/{id}/reset", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/reset", postProxyRoute);
                app.MapPost("/api/terminal/{id}/input", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/input", postProxyRoute);
                app.MapPost("/api/terminal/{id}/key", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/key", postProxyRoute);
                app.MapPost("/api/ai/terminal/{id}/pending-delivery", postProxyRoute);
            }
            if (_brokerDeleteProxy is not null)
            {
                Func<HttpContext, Task> deleteProxyRoute = ctx => ProxyBrokerDeleteToResponse(ctx);
                app.MapDelete("/api/ai/terminal/{id}/pending-delivery", deleteProxyRoute);
            }

            // Blazor pages and their circuit traffic pass through the gate. After one request with
            // a token, the HttpOnly cookie lets the circuit's negotiate and WebSocket requests
            // pass.
            app.MapRazorComponents<App>()
               .AddInteractiveServerRenderMode();
            // Hub clients connect here and receive LiveTick, TerminalListChanged and
            // TerminalRemoved events. The gate applies to this path too.
            app.MapHub<LiveHub>("/app/hub/live");

            // Resolved after the hub is mapped and before app.Run. The broadcast helpers can send
            // from this point, and the loop's first check waits 1500 ms.
            _liveHub = app.Services.GetRequiredService<IHubContext<LiveHub>>();
            _broadcastCts = new CancellationTokenSource();
            // The discarded task is never awaited. BroadcastLoop catches its own errors and
            // cancellation internally.
            _ = Task.Run(() => BroadcastLoop(_broadcastCts.Token));

            Console.WriteLine("[aspnet] M18 scaffold listening on " + KebabHttp.BindUrl(_aspNetPort) + "app/* (SignalR hub /app/hub/live)");
            // app.Run keeps the thread here until the host shuts down. An exception thrown from it
            // reaches the thread wrapper, which logs it.
            app.Run(); // blocks the dedicated background thread
        }

        /// <summary>
        /// Proxy a terminal POST to the broker, then wake the SignalR broadcast loop so clients
        /// see a fresher snapshot without waiting for the next periodic tick.
        /// </summary>
        private static async Task ProxyBrokerPostToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            // The query is passed without its '?', or as null when absent. For example,
            // "?rows=40&cols=120" becomes "rows=40&cols=120".
            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            string contentType = ctx.Request.ContentType;
            byte[] body;
            // The whole body is buffered into memory. It can then be inspected for /input and
            // handed to the delegate as a byte array.
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            // /input 的 JSON body 必须带 sourcePlugin 与 sourceFunction；
            // 来源被禁用时返回 423，不转发到 broker。
            if (path is not null
                && path.EndsWith("/input", StringComparison.OrdinalIgnoreCase)
                && body.Length > 0)
            {
                try
                {
                    using var jdoc = JsonDocument.Parse(body);
                    string srcPlug = jdoc.RootElement.TryGetProperty("sourcePlugin", out var srcPlugEl)
                        ? srcPlugEl.GetString()?.Trim()
                        : null;
                    string srcFunc = jdoc.RootElement.TryGetProperty("sourceFunction", out var srcFnEl)
                        ? srcFnEl.GetString()?.Trim()
                        : null;
                    // Both fields must be present and non-blank after trimming.
                    // {"sourcePlugin":"chat"} alone, for example, gets a 400 that lists the two
                    // required names.
                    if (string.IsNullOrWhiteSpace(srcPlug) || string.IsNullOrWhiteSpace(srcFunc))
                    {
                        ctx.Response.StatusCode = 400;
                        ctx.Response.ContentType = "application/json; charset=utf-8";
                        await ctx.Response.WriteAsync(JsonSerializer.Serialize(new
                        {
                            ok = false,
                            error = "agent message source required",
                            required = new[] { "sourcePlugin", "sourceFunction" }
                        }));
                        return;
                    }

                    // Only the plugin name is passed to the enable check. The caller's
                    // sourceFunction is echoed back in the 423 body together with the key returned
                    // by the check.
                    if (!AgentComposerPlugin.IsMessageSourceEnabled(srcPlug, out var fnKey))
                    {
                        ctx.Response.StatusCode = 423;
                        ctx.Response.ContentType = "application/json; charset=utf-8";
                        await ctx.Response.WriteAsync(JsonSerializer.Serialize(new
                        {
                            ok = false,
                            error = "agent message source paused",
                            sourcePlugin = srcPlug,
                            sourceFunction = srcFunc,
                            sourceFunctionKey = fnKey
                        }));
                        return;
                    }
                }
                catch (JsonException)
                {
                    // 非 JSON body 原样转发给 broker
                }
            }
            BrokerProxyResult pr;
            try
            {
                // The delegate is called synchronously on the request thread. Any exception
                // becomes a 502 JSON body carrying the exception message, with double quotes
                // escaped, and the route.
                pr = _brokerPostProxy(path, query, body, contentType);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            // Unlike WriteProxyResult, only status, content type and body are copied. The
            // envelope's Content-Disposition and extra headers are not applied on this path.
            ctx.Response.StatusCode = pr.StatusCode;
            ctx.Response.ContentType = pr.ContentType ?? "application/json; charset=utf-8";
            if (pr.Body is { Length: > 0 })
            {
                await ctx.Response.Body.WriteAsync(pr.Body, 0, pr.Body.Length);
            }

            // The side effects below run only for 2xx broker answers and after the client's body
            // has been written. Each step has its own catch so that a failing one does not skip
            // the others.
            if (pr.StatusCode >= 200 && pr.StatusCode < 300)
            {
                // When the broker just deleted a terminal record, tell SignalR clients the id is
                // gone so they can tear down their state immediately instead of waiting for the
                // next periodic LiveTick/TerminalListChanged to notice its absence.
                try
                {
                    if (path is not null
                        && path.EndsWith("/delete", StringComparison.OrdinalIgnoreCase))
                    {
                        // path is like /api/terminal/<id>/delete or /api/ai/terminal/<id>/delete
                        var deleteSuffix = "/delete";
                        // Worked example: "/api/terminal/abc/delete" has length 24. Searching back
                        // from index 16 finds the '/' at 13, and Substring(14, 24 − 13 − 1 − 7 =
                        // 3) yields "abc".
                        int cut = path.LastIndexOf('/', path.Length - deleteSuffix.Length - 1);
                        if (cut >= 0)
                        {
                            var deletedId = path.Substring(cut + 1, path.Length - cut - 1 - deleteSuffix.Length);
                            if (!string.IsNullOrWhiteSpace(deletedId))
                            {
                                BroadcastTerminalRemoved(deletedId);
                            }
                        }
                    }
                }
                catch
                {
                    // Never fail the client response over a broadcast bookkeeping bug.
                }
                try
                {
                    // Maps the path to an operation name and source, then writes a history entry.
                    RecordBrokerMutation(path);
                }
                catch
                {
                    // Keep terminal mutations independent from optional history bookkeeping.
                }
                try
                {
                    // Requests a prompt LiveTick so clients see the result of this mutation
                    // without waiting for the 3-second tick.
                    NudgeBroadcast();
                }
                catch
                {
                    // Nudge failures must not break the proxied write path.
                }
            }
        }

        /// <summary>Proxy a terminal DELETE to the broker (mirrors ProxyBrokerPostToResponse).</summary>
        private static async Task ProxyBrokerDeleteToResponse(HttpContext ctx)
        {
            // Unlike the POST path, this forwards no body. On success it only nudges: it neither
            // records history nor sends TerminalRemoved.
            var path = ctx.Request.Path.Value;
            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            BrokerProxyResult pr;
            try
            {
                pr = _brokerDeleteProxy(path, query);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            // Headers and Content-Disposition from the envelope are copied here, unlike the broker
            // POST path.
            await WriteProxyResult(ctx, pr);
            if (pr.StatusCode >= 200 && pr.StatusCode < 300)
            {
                try
                {
                    NudgeBroadcast();
                }
                catch
                {
                    // Nudge failures must not break the proxied write path.
                }
            }
        }

        /// <summary>
        /// Forward a GET route to the broker and pipe its body straight back to the caller.
        /// On broker-unavailable, returns a 502 envelope rather than hanging.
        /// </summary>
        private static async Task ProxyBrokerToResponse(HttpContext ctx, string path)
        {
            // The path comes from the caller instead of being reread, so the forwarded path is
            // exactly the one the route lambda passed.
            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            BrokerProxyResult pr;
            try
            {
                pr = _brokerGetProxy(path, query);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>Native read for terminal list GETs — no broker TCP. Still gated by the token middleware.</summary>
        private static async Task NativeTerminalListToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            // The handler is reached only via the two list routes. The case-insensitive check
            // keeps it from answering any other path if it is ever wired elsewhere.
            if (!IsNativeTerminalListRoute(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            BrokerProxyResult pr;
            try
            {
                // The native provider reads the list without broker TCP. Its failures still report
                // 502, the same as broker failures.
                pr = _terminalListGetProvider(path, query);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>Forward a GET to the Gateway and pass the response through.</summary>
        private static async Task ProxyGatewayToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            BrokerProxyResult pr;
            try
            {
                // Shared by all gateway GET routes. A thrown delegate yields 502, while a gateway
                // error envelope is passed through with its own status.
                pr = _gatewayGetProxy(path, query);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// Native ASP.NET routes for Agent Composer (and the AI-loop console alias).
        /// </summary>
        private static void MapAgentComposerRoutes(WebApplication app)
        {
            // Every endpoint here is mapped twice, once under agent-composer and once under the
            // ai-loop-console alias. The boolean argument is true only for the /ai/ variants.
            app.MapGet("/api/plugins/agent-composer/state", () => AgentComposerPlugin.WebState());
            app.MapGet("/api/plugins/ai-loop-console/state", () => AgentComposerPlugin.WebState());
            app.MapGet("/api/plugins/agent-composer/agents", () => AgentComposerPlugin.WebAgents());
            app.MapGet("/api/plugins/ai-loop-console/agents", () => AgentComposerPlugin.WebAgents());
            app.MapGet("/api/plugins/agent-composer/settings", () => AgentComposerPlugin.WebSettings());
            app.MapGet("/api/plugins/ai-loop-console/settings", () => AgentComposerPlugin.WebSettings());

            // The explicit cast to Func<HttpContext, Task<IResult>> makes minimal APIs treat the
            // lambda as a handler that returns an IResult, and that result is executed as the
            // response.
            app.MapPost("/api/plugins/agent-composer/settings", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebSettingsPost(ctx, false)));
            app.MapPost("/api/plugins/ai-loop-console/settings", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebSettingsPost(ctx, false)));
            app.MapPost("/api/plugins/agent-composer/ai/settings", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebSettingsPost(ctx, true)));
            app.MapPost("/api/plugins/ai-loop-console/ai/settings", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebSettingsPost(ctx, true)));

            app.MapPost("/api/plugins/agent-composer/agents/talk", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentTalk(ctx, false)));
            app.MapPost("/api/plugins/ai-loop-console/agents/talk", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentTalk(ctx, false)));
            app.MapPost("/api/plugins/agent-composer/ai/agents/talk", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentTalk(ctx, true)));
            app.MapPost("/api/plugins/ai-loop-console/ai/agents/talk", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentTalk(ctx, true)));

            app.MapPost("/api/plugins/agent-composer/agents/ensure", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentEnsure(ctx, false)));
            app.MapPost("/api/plugins/ai-loop-console/agents/ensure", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentEnsure(ctx, false)));
            app.MapPost("/api/plugins/agent-composer/ai/agents/ensure", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentEnsure(ctx, true)));
            app.MapPost("/api/plugins/ai-loop-console/ai/agents/ensure", (Func<HttpContext, Task<IResult>>)(ctx => AgentComposerPlugin.WebAgentEnsure(ctx, true)));

            // tail comes from the query string. When it is absent, GetValueOrDefault passes 0. A
            // non-integer tail fails parameter binding, which answers 400 before the plugin is
            // called.
            app.MapGet("/api/plugins/agent-composer/agents/{name}/chat", (string name, int? tail) => AgentComposerPlugin.WebAgentChat(name, tail.GetValueOrDefault()));
            app.MapGet("/api/plugins/ai-loop-console/agents/{name}/chat", (string name, int? tail) => AgentComposerPlugin.WebAgentChat(name, tail.GetValueOrDefault()));
            // name is bound from the route and HttpContext is injected, so the plugin reads the
            // body itself.
            app.MapPost("/api/plugins/agent-composer/agents/{name}/chat/messages", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatPost(ctx, name, false));
            app.MapPost("/api/plugins/ai-loop-console/agents/{name}/chat/messages", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatPost(ctx, name, false));
            app.MapPost("/api/plugins/agent-composer/ai/agents/{name}/chat/messages", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatPost(ctx, name, true));
            app.MapPost("/api/plugins/ai-loop-console/ai/agents/{name}/chat/messages", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatPost(ctx, name, true));

            app.MapPost("/api/plugins/agent-composer/agents/{name}/chat/reply", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatReply(ctx, name, false));
            app.MapPost("/api/plugins/ai-loop-console/agents/{name}/chat/reply", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatReply(ctx, name, false));
            app.MapPost("/api/plugins/agent-composer/ai/agents/{name}/chat/reply", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatReply(ctx, name, true));
            app.MapPost("/api/plugins/ai-loop-console/ai/agents/{name}/chat/reply", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentChatReply(ctx, name, true));

            app.MapPost("/api/plugins/agent-composer/agents/{name}/reset", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentReset(ctx, name, false));
            app.MapPost("/api/plugins/ai-loop-console/agents/{name}/reset", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentReset(ctx, name, false));
            app.MapPost("/api/plugins/agent-composer/ai/agents/{name}/reset", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentReset(ctx, name, true));
            app.MapPost("/api/plugins/ai-loop-console/ai/agents/{name}/reset", async (HttpContext ctx, string name) => await AgentComposerPlugin.WebAgentReset(ctx, name, true));
        }

        /// <summary>
        /// Native task-center read. The path is rechecked because one handler serves many
        /// templates. Route values are copied into a string dictionary, and TaskCenterPlugin builds
        /// the envelope. Exceptions become a 500 JSON body instead of the 502 used for proxies.
        /// </summary>
        private static async Task NativeTaskCenterCoreReadToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            if (!IsNativeTaskCenterCoreReadRoute(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            // Keys compare case-insensitively and null values are skipped. For
            // /lists/sprint/items, for example, the dictionary holds name = "sprint".
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterPlugin.HandleNativeCoreRead(path, query, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// Same pattern as the core read, restricted to the /ai/lists/{name}/work-log and
        /// /ai/lists/{name}/dos-and-donts paths and dispatched to HandleNativeAiRead.
        /// </summary>
        private static async Task NativeTaskCenterAiReadToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            if (!IsNativeTaskCenterAiReadRoute(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterPlugin.HandleNativeAiRead(path, query, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// Reads chat history or members for a list through TaskCenterChat. Other paths, including
        /// chat/messages, get the 404 text.
        /// </summary>
        private static async Task NativeTaskCenterChatReadToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            if (!IsNativeTaskCenterChatReadRoute(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterChat.HandleNativeRead(path, query, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// Posts a chat message in-process. The buffered body and the request content type are
        /// passed to TaskCenterChat with the route values.
        /// </summary>
        private static async Task NativeTaskCenterChatPostToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            if (!IsNativeTaskCenterChatPostRoute(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            // Buffered fully because the plugin takes a byte array rather than a stream.
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterChat.HandleNativePost(path, query, body, ctx.Request.ContentType, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// List-level mutations such as create, rename, head, emergency, settings, agents and
        /// deletes. The HTTP method is passed through because POST and DELETE share this handler.
        /// Failures here answer text/plain "Error:" + message rather than JSON.
        /// </summary>
        private static async Task NativeTaskCenterListMutationToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            var method = ctx.Request.Method ?? "";
            // The predicate checks the method and path together. A method other than POST or
            // DELETE, or a path outside the known suffixes, gets the 404 text.
            if (!IsNativeTaskCenterListMutationRoute(method, path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterPlugin.HandleNativeListMutation(method, path, query, body, ctx.Request.ContentType, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Error:" + ex.Message);
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// Writes or deletes dos-and-donts and work-log entries. Like the other mutation handlers,
        /// it reports plugin exceptions as plain text with status 500.
        /// </summary>
        private static async Task NativeTaskCenterGuardLogWriteToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            var method = ctx.Request.Method ?? "";
            if (!IsNativeTaskCenterGuardLogWriteRoute(method, path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterPlugin.HandleNativeGuardLogWriteMutation(method, path, query, body, ctx.Request.ContentType, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Error:" + ex.Message);
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        private static async Task NativeTaskCenterItemMutationToResponse(HttpContext ctx)
        {
            // Use the escaped path so an itemId carrying a Windows volume path keeps its encoded form.
            var path = ctx.Request.Path.ToUriComponent();
            var method = ctx.Request.Method ?? "";
            // The predicate and the plugin both see the escaped path, so characters escaped in the
            // request stay escaped and do not turn into extra segments.
            if (!IsNativeTaskCenterItemMutationRoute(method, path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            // Re-encode the decoded `{itemId}` so the plugin sees a stable wire string; when route
            // binding yields nothing, fall back to the id taken from the raw request target.
            if (routeValues.TryGetValue("itemId", out var decodedItemId) && !string.IsNullOrEmpty(decodedItemId))
            {
                routeValues["itemId"] = Uri.EscapeDataString(decodedItemId);
            }
            else if (TryExtractRawTaskCenterItemId(ctx, out var rawItemId))
            {
                routeValues["itemId"] = rawItemId;
            }
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterPlugin.HandleNativeItemMutation(method, path, query, body, ctx.Request.ContentType, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Error:" + ex.Message);
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        private static async Task NativeTaskCenterStatusHarnessToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            var method = ctx.Request.Method ?? "";
            // Only POST reaches this handler through routing. The explicit method check keeps the
            // plugin from seeing another method even if the handler is wired elsewhere.
            if (!IsNativeTaskCenterStatusHarnessPostRoute(path) || !string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterPlugin.HandleNativeStatusHarnessMutation(method, path, query, body, ctx.Request.ContentType, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Error:" + ex.Message);
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        private static async Task NativeTaskCenterReportReadToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            if (!IsNativeTaskCenterReportReadRoute(path))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("Not found!");
                return;
            }

            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var routeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in ctx.Request.RouteValues)
            {
                if (value.Value is not null) routeValues[value.Key] = value.Value.ToString();
            }
            // The id taken from the raw request target replaces the decoded route value, so the
            // report plugin receives the id exactly as the client encoded it. The reports/state
            // path produces no id and keeps the route values as bound.
            if (TryExtractRawTaskCenterReportId(ctx, out var rawReportId))
            {
                routeValues["id"] = rawReportId;
            }
            BrokerProxyResult pr;
            try
            {
                pr = TaskCenterReports.HandleNativeRead(path, query, routeValues);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }

            await WriteProxyResult(ctx, pr);
        }

        private static bool TryExtractRawTaskCenterReportId(HttpContext ctx, out string id)
        {
            id = "";
            // RawTarget is the request target as received, still percent-encoded and including any
            // query. When that feature is missing, the decoded path is used instead.
            var raw = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget;
            if (string.IsNullOrEmpty(raw)) raw = ctx.Request.Path.ToString();
            return TryExtractRawTaskCenterReportId(raw, out id);
        }

        private static bool TryExtractRawTaskCenterItemId(HttpContext ctx, out string id)
        {
            id = "";
            // The escaped path plus query is tried first. The raw request target is used only when
            // that yields no id.
            var raw = ctx.Request.Path.ToUriComponent();
            if (ctx.Request.QueryString.HasValue) raw += ctx.Request.QueryString.ToUriComponent();
            if (TryExtractRawTaskCenterItemId(raw, out id)) return true;
            raw = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget;
            if (string.IsNullOrEmpty(raw)) raw = ctx.Request.Path.ToString();
            return TryExtractRawTaskCenterItemId(raw, out id);
        }

        /// <summary>
        /// Takes the text after the first "/items/", matched case-insensitively, up to the next
        /// '/'. For example, "/api/plugins/task-center/lists/l1/items/abc/finish?x=1" gives "abc".
        /// It returns false when there is no marker or nothing follows it.
        /// </summary>
        private static bool TryExtractRawTaskCenterItemId(string rawTarget, out string id)
        {
            id = "";
            if (string.IsNullOrEmpty(rawTarget)) return false;
            var q = rawTarget.IndexOf('?');
            var noQuery = q >= 0 ? rawTarget.Substring(0, q) : rawTarget;
            const string marker = "/items/";
            var idx = noQuery.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            var segment = noQuery.Substring(idx + marker.Length);
            if (string.IsNullOrEmpty(segment)) return false;
            var slash = segment.IndexOf('/');
            id = slash >= 0 ? segment.Substring(0, slash) : segment;
            return !string.IsNullOrEmpty(id);
        }

        /// <summary>
        /// The query is cut before matching. For example,
        /// "/api/plugins/checklists/reports/r%2042?x=1" gives "r%2042", still encoded.
        /// </summary>
        private static bool TryExtractRawTaskCenterReportId(string rawTarget, out string id)
        {
            id = "";
            if (string.IsNullOrEmpty(rawTarget)) return false;
            var q = rawTarget.IndexOf('?');
            var noQuery = q >= 0 ? rawTarget.Substring(0, q) : rawTarget;
            return TryExtractReportIdSegment(noQuery, "/api/plugins/task-center/reports/", out id)
                || TryExtractReportIdSegment(noQuery, "/api/plugins/checklists/reports/", out id);
        }

        /// <summary>
        /// The prefix is matched case-insensitively. "state" and any rest containing '/' are
        /// rejected, so only a single non-empty segment such as "weekly" counts as an id.
        /// </summary>
        private static bool TryExtractReportIdSegment(string path, string prefix, out string id)
        {
            id = "";
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || path.Length <= prefix.Length)
            {
                return false;
            }

            var rest = path.Substring(prefix.Length);
            if (string.Equals(rest, "state", StringComparison.OrdinalIgnoreCase)) return false;
            if (rest.Contains('/')) return false;

            id = rest;
            return true;
        }

        /// <summary>
        /// Returns the text between prefix and suffix, and requires it to be non-empty. For
        /// example, prefix "/a/", suffix "/chat" and path "/a/bob/chat" give "bob".
        /// </summary>
        private static bool TryExtractMiddleSegment(string path, string prefix, string suffix, out string value)
        {
            value = "";
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || !path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                || path.Length <= prefix.Length + suffix.Length)
            {
                return false;
            }

            var startIndex = prefix.Length;
            var length = path.Length - prefix.Length - suffix.Length;
            value = path.Substring(startIndex, length);
            return true;
        }

        /// <summary>
        /// Tells an unknown plugin apart from an unknown route under a known plugin by asking the
        /// gateway for /api/plugins/{id}. The answer is 404 in both cases, and the gateway's own
        /// status is never passed on.
        /// </summary>
        private static async Task PluginStaticMissHandler(HttpContext ctx)
        {
            ctx.Request.RouteValues.TryGetValue("id", out var idObj);
            ctx.Request.RouteValues.TryGetValue("rest", out var restObj);
            string id = idObj?.ToString() ?? "";
            string rest = restObj?.ToString() ?? "";

            BrokerProxyResult envelope;
            try
            {
                // A thrown gateway call is treated the same as a missing plugin, so gateway
                // outages here show up as "plugin not found".
                envelope = _gatewayGetProxy("/api/plugins/" + id, null);
            }
            catch
            {
                await WritePluginMiss404(ctx, "plugin not found", id, subRoute: null);
                return;
            }

            // A 200 with a body means the plugin exists. The reply then names the sub-route that
            // failed, and prefers the gateway's "id" field so the client sees the plugin's
            // canonical id.
            if (envelope.StatusCode == 200 && envelope.Body is { Length: > 0 })
            {
                var canonical = id;
                try
                {
                    using var doc = JsonDocument.Parse(envelope.Body);
                    if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    {
                        canonical = idEl.GetString() ?? id;
                    }
                }
                catch
                {
                    // Keep the requested id when the gateway returned a non-JSON but successful body.
                }

                await WritePluginMiss404(ctx, "unknown plugin route", canonical, rest);
                return;
            }

            await WritePluginMiss404(ctx, "plugin not found", id, subRoute: null);
        }

        /// <summary>
        /// The anonymous type fixes the JSON names. With subRoute null, for example, the body is
        /// {"ok":false,"error":"plugin not found","id":"foo"}, and otherwise "subRoute" is added.
        /// </summary>
        private static async Task WritePluginMiss404(HttpContext ctx, string error, string id, string subRoute)
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            var body = subRoute is null
                ? (object)new { ok = false, error, id }
                : new { ok = false, error, id, subRoute };
            var json = System.Text.Json.JsonSerializer.Serialize(body);
            await ctx.Response.WriteAsync(json);
        }

        /// <summary>Forward a mutating POST (file, plugin, auth, self-update, cockpit) to the Gateway.</summary>
        private static async Task ProxyGatewayPostToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            var contentType = ctx.Request.ContentType;
            byte[] body;
            using (var ms = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(ms);
                body = ms.ToArray();
            }
            BrokerProxyResult pr;
            try
            {
                // Called synchronously with the fully buffered body and the original content type,
                // so multipart uploads reach the gateway unchanged.
                pr = _gatewayPostProxy(path, query, body, contentType);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }
            await WriteProxyResult(ctx, pr);
        }

        /// <summary>Forward a mutating DELETE (file or cockpit delete) to the Gateway.</summary>
        private static async Task ProxyGatewayDeleteToResponse(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value;
            var query = ctx.Request.QueryString.HasValue ? ctx.Request.QueryString.Value.TrimStart('?') : null;
            BrokerProxyResult pr;
            try
            {
                // No body is read for deletes. The target comes only from the path and query.
                pr = _gatewayDeleteProxy(path, query);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 502;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(
                    $"{{\"ok\":false,\"error\":\"{ex.Message.Replace("\"", "\\\"")}\",\"route\":\"{path}\"}}");
                return;
            }
            await WriteProxyResult(ctx, pr);
        }

        /// <summary>
        /// Copy a proxy envelope to the response: status, content type, optional Content-Disposition,
        /// extra headers (except Content-Disposition/Content-Type/Content-Length) and body.
        /// </summary>
        private static async Task WriteProxyResult(HttpContext ctx, BrokerProxyResult pr)
        {
            // Status is copied first. Content type falls back to UTF-8 JSON when the envelope
            // leaves it null.
            ctx.Response.StatusCode = pr.StatusCode;
            ctx.Response.ContentType = pr.ContentType ?? "application/json; charset=utf-8";
            // Content-Disposition comes only from its own envelope field, for example for file
            // downloads. A copy in the Headers map is ignored.
            if (!string.IsNullOrEmpty(pr.ContentDisposition))
            {
                ctx.Response.Headers["Content-Disposition"] = pr.ContentDisposition;
            }
            if (pr.Headers != null)
            {
                foreach (var kv in pr.Headers)
                {
                    // Blank names and empty values are dropped. Content-Type and
                    // Content-Disposition are set separately above, and Content-Length is left for
                    // the server to derive from the bytes actually written.
                    if (!string.IsNullOrWhiteSpace(kv.Key)
                        && !string.IsNullOrEmpty(kv.Value)
                        && !kv.Key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)
                        && !kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)
                        && !kv.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Response.Headers[kv.Key] = kv.Value;
                    }
                }
            }
            // A null or empty body sends headers and status only.
            if (pr.Body is { Length: > 0 })
            {
                await ctx.Response.Body.WriteAsync(pr.Body, 0, pr.Body.Length);
            }
        }

        /// <summary>
        /// Fire-and-forget: push a minimal <c>TerminalRemoved</c> envelope to every connected SignalR
        /// client. Called after a successful broker delete so clients can tear down UI state immediately,
        /// instead of waiting for the next periodic LiveTick/TerminalListChanged delta.
        /// No-op when SignalR isn't up yet or when <paramref name="id"/> is empty.
        /// </summary>
        public static void BroadcastTerminalRemoved(string id)
        {
            if (_liveHub is null || string.IsNullOrEmpty(id)) return;
            // Task.Run returns at once, so the proxied request never waits on SignalR. Send
            // failures are only logged to stderr.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _liveHub.Clients.All.SendAsync("TerminalRemoved", id);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[aspnet] TerminalRemoved send error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Can be called from any thread. Setting the flag before starting ImmediateBroadcast
        /// guarantees that either that task or the loop finds it set, so the nudge is not lost.
        /// </summary>
        public static void NudgeBroadcast()
        {
            Interlocked.Exchange(ref _nudgePending, 1);
            // Fire-and-forget immediate broadcast — does not wait for the next poll tick.
            _ = Task.Run(ImmediateBroadcast);
        }

        /// <summary>
        /// Last agent-state fields seen for one terminal id. Reason is kept for the "from" side of
        /// the next log entry but is not compared.
        /// </summary>
        private sealed class AgentStateMemo
        {
            public string State { get; set; }
            public string Reason { get; set; }
            public string AuxState { get; set; }
            public string RawState { get; set; }
        }

        /// <summary>
        /// Keyed by terminal id and guarded by locking on the dictionary itself. Only
        /// DiffAndRecordAgentStateTransitions reads or writes it, and only the periodic loop calls
        /// that method.
        /// </summary>
        private static readonly Dictionary<string, AgentStateMemo> _lastAgentStateById =
            new Dictionary<string, AgentStateMemo>();

        /// <summary>
        /// Walk the host snapshot, diff every terminal's agentState / agentAuxState / agentRawState
        /// against what was last recorded, and append one state-switch log entry for each real
        /// transition. The TUI fetch only runs on an actual transition.
        /// </summary>
        private static void DiffAndRecordAgentStateTransitions(object snapshot)
        {
            if (snapshot is null) return;

            JsonElement root;
            try
            {
                // A round trip through JSON lets anonymous or typed snapshots be read the same
                // way. Clone keeps the element valid after the document is disposed.
                var asJson = JsonSerializer.Serialize(snapshot);
                using var doc = JsonDocument.Parse(asJson);
                root = doc.RootElement.Clone();
            }
            catch
            {
                return;
            }

            if (root.ValueKind != JsonValueKind.Object) return;
            if (!root.TryGetProperty("terminals", out var terminalsEl)
                || terminalsEl.ValueKind != JsonValueKind.Array) return;

            foreach (var t in terminalsEl.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) continue;
                var id = t.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString()
                    : null;
                if (string.IsNullOrEmpty(id)) continue;

                var state   = ReadStr(t, "agentState");
                var reason  = ReadStr(t, "agentReason");
                var aux     = ReadStr(t, "agentAuxState");
                var raw     = ReadStr(t, "agentRawState");
                // A terminal whose state, aux state and raw state are all empty or absent is
                // skipped, and its stored memo is left unchanged.
                if (string.IsNullOrEmpty(state) && string.IsNullOrEmpty(aux) && string.IsNullOrEmpty(raw))
                    continue;

                lock (_lastAgentStateById)
                {
                    _lastAgentStateById.TryGetValue(id, out var prev);
                    // A change in agentReason alone is not a transition. For example, state "busy"
                    // to "busy" with a new reason logs nothing and does not update the stored
                    // reason.
                    var changed = prev is null
                        || prev.State    != state
                        || prev.AuxState != aux
                        || prev.RawState != raw;
                    if (!changed) continue;

                    // The first sighting of an id only stores a baseline, and the next differing
                    // snapshot is the first one logged.
                    if (prev is not null)
                    {
                        // Real transition. Collect full context for follow-up.
                        var name      = t.TryGetProperty("name", out var namEl) && namEl.ValueKind == JsonValueKind.String
                            ? namEl.GetString()
                            : null;
                        var bufOcc    = t.TryGetProperty("bufferOccupied", out var boEl) && boEl.ValueKind == JsonValueKind.True;
                        var bufReason = ReadStr(t, "bufferOccupiedReason");
                        var bufText   = ReadStr(t, "bufferText");
                        var observedAt= ReadStr(t, "observedAt");
                        // The TUI fetch makes a synchronous broker call while the lock is held. It
                        // returns null on any failure, and the log entry is still written.
                        object tui    = TryFetchTuiSnapshot(id);
                        try
                        {
                            AgentSendStateLogPlugin.AppendAgentStateSwitchLog(new
                            {
                                tsUtc            = DateTime.UtcNow.ToString("O"),
                                terminalId       = id,
                                terminalName     = name,
                                from             = prev.State,
                                fromReason       = prev.Reason,
                                fromAux          = prev.AuxState,
                                fromRaw          = prev.RawState,
                                to               = state,
                                toReason         = reason,
                                toAux            = aux,
                                toRaw            = raw,
                                bufferOccupied   = bufOcc,
                                bufferReason     = bufReason,
                                bufferText       = bufText,
                                observedAt       = observedAt,
                                tui              = tui
                            });
                        }
                        catch
                        {
                            // Telemetry must never break broadcasting.
                        }
                    }

                    // Replaced only when something changed, so the next comparison always starts
                    // from the last logged or baseline values.
                    _lastAgentStateById[id] = new AgentStateMemo
                    {
                        State   = state,
                        Reason  = reason,
                        AuxState= aux,
                        RawState= raw
                    };
                }
            }
        }

        /// <summary>
        /// An absent property, a non-string value or JSON null all read as "", so the diff treats
        /// them as equal.
        /// </summary>
        private static string ReadStr(JsonElement obj, string name)
        {
            if (!obj.TryGetProperty(name, out var v)) return "";
            if (v.ValueKind != JsonValueKind.String) return "";
            return v.GetString() ?? "";
        }

        /// <summary>
        /// Fetch ONE terminal's TUI snapshot (`/api/ai/terminal/{id}/tui`) and return a structured
        /// screen object for embedding into the switch log. Returns null on any failure so a TUI
        /// fetch hiccup never drops the entire state-switch record.
        /// </summary>
        public static object TryFetchTuiSnapshot(string terminalId)
        {
            if (string.IsNullOrEmpty(terminalId) || _brokerGetProxy is null) return null;
            try
            {
                // The id is interpolated into the path without escaping, so it must already be a
                // valid path segment.
                var envelope = _brokerGetProxy($"/api/ai/terminal/{terminalId}/tui", null);
                if (envelope.StatusCode < 200 || envelope.StatusCode >= 300) return null;
                if (envelope.Body is null || envelope.Body.Length == 0) return null;

                // The broker returns `screen` for tui (lines[] + cursor).
                using var doc = JsonDocument.Parse(envelope.Body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;

                var lines    = new List<string>();
                int? cursorRow = null;
                int? cursorCol = null;
                if (root.TryGetProperty("screen", out var screen) && screen.ValueKind == JsonValueKind.Object)
                {
                    if (screen.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var ln in ls.EnumerateArray())
                            if (ln.ValueKind == JsonValueKind.String) lines.Add(ln.GetString() ?? "");
                    }
                    if (screen.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.Object)
                    {
                        if (cur.TryGetProperty("row", out var r) && r.TryGetInt32(out var ri))
                        {
                            cursorRow = ri;
                        }
                        if (cur.TryGetProperty("col", out var col) && col.TryGetInt32(out var ci))
                        {
                            cursorCol = ci;
                        }
                    }
                }

                // Short single-line preview: the last non-blank line.
                var lastNonEmpty = "";
                for (int i = lines.Count - 1; i >= 0; --i)
                {
                    if (!string.IsNullOrWhiteSpace(lines[i]))
                    {
                        lastNonEmpty = lines[i];
                        break;
                    }
                }

                return new
                {
                    lineCount            = lines.Count,
                    bufferCursor         = cursorRow is null && cursorCol is null ? null : new { row = cursorRow, col = cursorCol },
                    preview              = lastNonEmpty,
                    lines                = lines,
                    raw                  = string.Join("\n", lines)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetch one terminal's TUI text (top-level or screen lines, newline-joined); "" on any failure.
        /// </summary>
        public static string TryFetchTuiText(string terminalId)
        {
            if (string.IsNullOrEmpty(terminalId) || _brokerGetProxy is null) return "";
            try
            {
                var envelope = _brokerGetProxy("/api/ai/terminal/" + terminalId + "/tui", null);
                if (envelope.StatusCode < 200 || envelope.StatusCode >= 300) return "";
                if (envelope.Body is null || envelope.Body.Length == 0) return "";
                using var doc = JsonDocument.Parse(envelope.Body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return "";
                var sb = new StringBuilder();
                JsonElement lines;
                bool hasLines = root.TryGetProperty("lines", out lines) && lines.ValueKind == JsonValueKind.Array;
                if (!hasLines && root.TryGetProperty("screen", out var screen) && screen.ValueKind == JsonValueKind.Object
                    && screen.TryGetProperty("lines", out lines) && lines.ValueKind == JsonValueKind.Array)
                    hasLines = true;
                if (hasLines)
                {
                    foreach (var ln in lines.EnumerateArray())
                        if (ln.ValueKind == JsonValueKind.String)
                            sb.Append(ln.GetString()).Append('\n');
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Classifies a successful broker POST by the first matching substring in the order shown,
        /// and takes the source from the /api/ai/ prefix. For example, "/api/ai/terminal/t7/input"
        /// records terminal t7, op "input", source "ai". Paths without a recognised op are ignored.
        /// </summary>
        public static void RecordBrokerMutation(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string op = null;
            if (path.Contains("/input")) op = "input";
            else if (path.Contains("/key")) op = "key";
            else if (path.Contains("/create")) op = "create";
            else if (path.Contains("/resize")) op = "resize";
            else if (path.Contains("/rename")) op = "rename";
            else if (path.Contains("/kill")) op = "kill";
            else if (path.Contains("/reset")) op = "reset";
            else if (path.Contains("/delete")) op = "delete";
            else if (path.Contains("/pending-delivery")) op = "pending-delivery";
            if (op is null) return;

            var source = path.StartsWith("/api/ai/", StringComparison.OrdinalIgnoreCase) ? "ai" : "human";
            string id = null;
            // The id is the text between "/terminal/" and the next '/'. "/api/terminal/create" has
            // no following slash, so id stays null and the create is recorded at Kebab level with
            // the full path.
            var idx = path.IndexOf("/terminal/", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var start = idx + "/terminal/".Length;
                var end = path.IndexOf('/', start);
                if (end > start) id = path.Substring(start, end - start);
            }
            if (!string.IsNullOrEmpty(id) && op != "create")
            {
                AgentOperationHistoryPlugin.RecordTerminalInternal(id, op, source, "", null);
            }
            else
            {
                AgentOperationHistoryPlugin.RecordKebabInternal(op, source, path, null, null);
            }
        }

        /// <summary>
        /// Clears the nudge flag and returns at once if the loop already took it. Otherwise it
        /// sends LiveTick followed by TerminalListChanged, without the agent-state diff.
        /// </summary>
        private static async Task ImmediateBroadcast()
        {
            if (Interlocked.Exchange(ref _nudgePending, 0) == 0) return;
            try
            {
                object snap;
                // A failing provider does not stop the broadcast. Clients receive an { ok = false,
                // error } object as the LiveTick payload instead.
                try { snap = _liveSnapshotProvider?.Invoke(); }
                catch (Exception ex) { snap = new { ok = false, error = ex.Message }; }
                if (_liveHub is not null && snap is not null)
                {
                    MaybeTraceSnapshot("immediate", snap);
                    await _liveHub.Clients.All.SendAsync("LiveTick", snap);
                    await SendTerminalListChangedAsync(snap, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[aspnet] immediate broadcast error: " + ex.Message);
            }
        }

        /// <summary>Diagnostic: write a compact summary of the host snapshot to stderr (only when
        /// Config.NudgeTrace is on).</summary>
        private static void MaybeTraceSnapshot(string source, object snap)
        {
            if (!Config.NudgeTrace) return;
            try
            {
                var asJson = JsonSerializer.Serialize(snap);
                using var doc = JsonDocument.Parse(asJson);
                if (doc.RootElement.TryGetProperty("terminals", out var term) && term.ValueKind == JsonValueKind.Array)
                {
                    var ids = new List<string>();
                    foreach (var t in term.EnumerateArray())
                    {
                        string id = t.TryGetProperty("id", out var idEl) ? idEl.GetString() : "?";
                        string st = t.TryGetProperty("status", out var stEl) ? stEl.GetString() : "?";
                        string pid = t.TryGetProperty("pid", out var pdEl) ? pdEl.ToString() : "?";
                        ids.Add($"{id}:{st}:pid={pid}");
                    }
                    Console.Error.WriteLine($"[nudge-trace] {source} terminals.count={ids.Count} ids=[{string.Join(",", ids)}]");
                }
                else
                {
                    Console.Error.WriteLine($"[nudge-trace] {source} terminals shape unexpected (json prefix: {asJson.Substring(0, Math.Min(120, asJson.Length))})");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[nudge-trace] " + source + " trace error: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits 1500 ms, then checks every 100 ms and broadcasts when a nudge is pending or the
        /// schedule is due. For example, a broadcast at 0 s followed by a nudge at 1.2 s broadcasts
        /// then and moves the next periodic tick to about 4.2 s. Cancellation ends the loop
        /// quietly.
        /// </summary>
        private static async Task BroadcastLoop(CancellationToken ct)
        {
            try
            {
                await Task.Delay(1500, ct);
                var nextScheduled = DateTime.UtcNow.AddMilliseconds(BroadcastIntervalMs);
                while (!ct.IsCancellationRequested)
                {
                    var now = DateTime.UtcNow;
                    // Taking the flag here can race with ImmediateBroadcast. Whichever exchanges
                    // first handles the nudge, and the other sees 0.
                    var nudge = Interlocked.Exchange(ref _nudgePending, 0) == 1;
                    var shouldBroadcast = nudge || now >= nextScheduled;
                    if (shouldBroadcast)
                    {
                        try
                        {
                            object snap;
                            try { snap = _liveSnapshotProvider?.Invoke(); }
                            catch (Exception ex) { snap = new { ok = false, error = ex.Message }; }
                            if (_liveHub is not null && snap is not null)
                            {
                                MaybeTraceSnapshot(nudge ? "loop-nudge" : "loop-periodic", snap);
                                // Runs before the send, so a slow TUI fetch inside the diff delays
                                // that LiveTick.
                                try { DiffAndRecordAgentStateTransitions(snap); }
                                catch { /* never break broadcasting on telemetry */ }
                                await _liveHub.Clients.All.SendAsync("LiveTick", snap, ct);
                                // nudge 额外发 TerminalListChanged，让订阅者只刷新 terminal-list 而不必重读完整 LiveTick。
                                if (nudge)
                                {
                                    await SendTerminalListChangedAsync(snap, ct);
                                }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("[aspnet] broadcast error: " + ex.Message);
                        }
                        // Rescheduled from the end of the broadcast, even after an error, so a
                        // failing provider is retried every 3 seconds instead of on every 100 ms
                        // check.
                        nextScheduled = DateTime.UtcNow.AddMilliseconds(BroadcastIntervalMs);
                    }
                    await Task.Delay(NudgePollMs, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // shutting down
            }
        }

        /// <summary>
        /// Prefers the terminals already in the snapshot so the list event matches the LiveTick
        /// just sent. The separate snapshot provider is used only when the snapshot has no such
        /// property, and its failure becomes an error object in the terminals field.
        /// </summary>
        private static async Task SendTerminalListChangedAsync(object liveSnapshot, CancellationToken ct)
        {
            if (_liveHub is null) return;
            object terminals = ExtractTerminals(liveSnapshot);
            if (terminals is null && _terminalListSnapshotProvider is not null)
            {
                try { terminals = _terminalListSnapshotProvider(); }
                catch (Exception ex) { terminals = new { ok = false, error = ex.Message }; }
            }

            var envelope = BuildTerminalListChangedPayload(terminals);
            await _liveHub.Clients.All.SendAsync(TerminalListChangedEventName, envelope, ct);
        }

        /// <summary>
        /// version and tickAt default to the assembly version and the current UTC time in
        /// round-trip "O" format. Null terminals become an empty array, so clients always receive a
        /// list.
        /// </summary>
        private static object BuildTerminalListChangedPayload(object terminals, string version = null, string tickAt = null)
        {
            return new
            {
                type = "terminal-list",
                tickAt = tickAt ?? DateTime.UtcNow.ToString("O"),
                version = version ?? _version,
                terminals = terminals ?? Array.Empty<object>(),
            };
        }

        /// <summary>Shallow property lookup on an anonymous host snapshot (e.g. LiveTick.terminals).</summary>
        private static object ExtractTerminals(object liveSnapshot)
        {
            if (liveSnapshot is null) return null;
            try
            {
                var prop = liveSnapshot.GetType().GetProperty("terminals", BindingFlags.Public | BindingFlags.Instance);
                return prop?.GetValue(liveSnapshot);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the two exact list paths, compared case-insensitively. A trailing slash or an extra
        /// segment fails.
        /// </summary>
        private static bool IsNativeTerminalListRoute(string path)
        {
            return string.Equals(path, "/api/terminals", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/ai/terminals", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Literal + parameterized Agent Composer read routes (primary paths and the ai-loop-console alias).
        /// </summary>
        private static bool IsNativeAgentComposerReadRoute(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.Equals(path, "/api/plugins/agent-composer/state", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/agent-composer/agents", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/agent-composer/settings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/ai-loop-console/state", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/ai-loop-console/agents", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(path, "/api/plugins/ai-loop-console/settings", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IsMiddleSegmentRoute(path, "/api/plugins/agent-composer/agents/", "/chat")
                || IsMiddleSegmentRoute(path, "/api/plugins/ai-loop-console/agents/", "/chat");
        }

        private static bool IsNativeTaskCenterCoreReadRoute(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.Equals(path, "/api/plugins/task-center/state", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/task-center/settings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/checklists/state", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/checklists/settings", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IsTaskCenterCoreListReadRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterCoreListReadRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Examples after the prefix: "sprint" and "sprint/items" are true, while "sprint/chat",
        /// "sprint/" and a leading "/x" are false. The suffix compares ordinally and
        /// case-sensitively, even though the prefix does not.
        /// </summary>
        private static bool IsTaskCenterCoreListReadRoute(string path, string prefix)
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            // Allow an optional /items, /work-log, or /dos-and-donts suffix.
            var slash = rest.IndexOf('/');
            if (slash < 0) return true;
            if (slash == 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "items" || suffix == "work-log" || suffix == "dos-and-donts";
        }

        private static bool IsNativeTaskCenterAiReadRoute(string path)
        {
            return !string.IsNullOrEmpty(path)
                && (IsTaskCenterAiListReadRoute(path, "/api/plugins/task-center/ai/lists/")
                    || IsTaskCenterAiListReadRoute(path, "/api/plugins/checklists/ai/lists/"));
        }

        /// <summary>
        /// Needs a non-empty list name followed by exactly work-log or dos-and-donts. For example,
        /// "/api/plugins/checklists/ai/lists/q3/work-log" is true.
        /// </summary>
        private static bool IsTaskCenterAiListReadRoute(string path, string prefix)
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "work-log" || suffix == "dos-and-donts";
        }

        private static bool IsNativeTaskCenterChatReadRoute(string path)
        {
            return IsTaskCenterChatListReadRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterChatListReadRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Accepts only {name}/chat and {name}/chat/members. An empty name, as in "/chat", fails
        /// because the slash would sit at index 0.
        /// </summary>
        private static bool IsTaskCenterChatListReadRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "chat" || suffix == "chat/members";
        }

        private static bool IsNativeTaskCenterChatPostRoute(string path)
        {
            return IsTaskCenterChatListPostRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterChatListPostRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Only {name}/chat/messages matches. A plain chat read path returns false here, so the
        /// POST handler answers 404 text for it.
        /// </summary>
        private static bool IsTaskCenterChatListPostRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "chat/messages";
        }

        /// <summary>
        /// POST and DELETE are checked against different route sets. Any other method returns
        /// false, and the handler then answers 404.
        /// </summary>
        private static bool IsNativeTaskCenterListMutationRoute(string method, string path)
        {
            if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                return IsNativeTaskCenterListMutationPostRoute(path);
            }
            return string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase)
                && IsNativeTaskCenterListMutationDeleteRoute(path);
        }

        /// <summary>
        /// The four bare settings and lists paths cover global settings and list creation. Per-list
        /// administration is checked by the helper below.
        /// </summary>
        private static bool IsNativeTaskCenterListMutationPostRoute(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.Equals(path, "/api/plugins/task-center/settings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/task-center/lists", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/checklists/settings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/checklists/lists", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IsTaskCenterListAdminMutationPostRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterListAdminMutationPostRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Only the five fixed admin suffixes after a non-empty list name match. For example,
        /// "sprint/rename" is true and "sprint/rename/x" is false.
        /// </summary>
        private static bool IsTaskCenterListAdminMutationPostRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "rename"
                || suffix == "head"
                || suffix == "emergency"
                || suffix == "settings"
                || suffix == "agents";
        }

        private static bool IsNativeTaskCenterListMutationDeleteRoute(string path)
        {
            return IsTaskCenterListAdminMutationDeleteRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterListAdminMutationDeleteRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// "sprint" alone means deleting the whole list. "sprint/agents/bob" removes one agent, and
        /// "sprint/agents/bob/x" or "sprint/agents/" is rejected.
        /// </summary>
        private static bool IsTaskCenterListAdminMutationDeleteRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash < 0) return true;
            if (slash == 0) return false;
            var suffix = rest.Substring(slash + 1);
            if (!suffix.StartsWith("agents/", StringComparison.Ordinal)) return false;
            var agent = suffix.Substring("agents/".Length);
            return !string.IsNullOrEmpty(agent) && agent.IndexOf('/') < 0;
        }

        private static bool IsNativeTaskCenterStatusHarnessPostRoute(string path)
        {
            return IsTaskCenterStatusHarnessPostRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterStatusHarnessPostRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Only the four exact suffixes match. For example, "sprint/harness/pause" is true and
        /// "sprint/harness" is false.
        /// </summary>
        private static bool IsTaskCenterStatusHarnessPostRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "status"
                || suffix == "harness/resume"
                || suffix == "harness/stop"
                || suffix == "harness/pause";
        }

        /// <summary>
        /// Mirrors the list-mutation dispatch. POST writes whole entries, and DELETE targets one
        /// dos-and-donts entry by id.
        /// </summary>
        private static bool IsNativeTaskCenterGuardLogWriteRoute(string method, string path)
        {
            if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                return IsNativeTaskCenterGuardLogWritePostRoute(path);
            }
            return string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase)
                && IsNativeTaskCenterGuardLogWriteDeleteRoute(path);
        }

        private static bool IsNativeTaskCenterGuardLogWritePostRoute(string path)
        {
            return IsTaskCenterGuardLogWritePostRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterGuardLogWritePostRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Both guard-log kinds accept POST, for example "sprint/work-log".
        /// </summary>
        private static bool IsTaskCenterGuardLogWritePostRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            return suffix == "dos-and-donts" || suffix == "work-log";
        }

        private static bool IsNativeTaskCenterGuardLogWriteDeleteRoute(string path)
        {
            return IsTaskCenterGuardLogWriteDeleteRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterGuardLogWriteDeleteRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Only dos-and-donts entries can be deleted by id. For example, "sprint/dos-and-donts/e1"
        /// is true, while work-log ids and nested ids are rejected.
        /// </summary>
        private static bool IsTaskCenterGuardLogWriteDeleteRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            if (!suffix.StartsWith("dos-and-donts/", StringComparison.Ordinal)) return false;
            var entryId = suffix.Substring("dos-and-donts/".Length);
            return !string.IsNullOrEmpty(entryId) && entryId.IndexOf('/') < 0;
        }

        private static bool IsNativeTaskCenterItemMutationRoute(string method, string path)
        {
            if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                return IsNativeTaskCenterItemMutationPostRoute(path);
            }
            return string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase)
                && IsNativeTaskCenterItemMutationDeleteRoute(path);
        }

        private static bool IsNativeTaskCenterItemMutationPostRoute(string path)
        {
            return IsTaskCenterItemMutationPostRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterItemMutationPostRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Examples after the prefix: "sprint/items" is a create, and "sprint/items/abc/finish" is
        /// true. "sprint/items/abc" alone and "sprint/items/a/b/finish" are false, because the
        /// action there reads "b/finish".
        /// </summary>
        private static bool IsTaskCenterItemMutationPostRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            if (suffix == "items") return true;
            if (!suffix.StartsWith("items/", StringComparison.Ordinal)) return false;
            var body = suffix.Substring("items/".Length);
            var bodySlash = body.IndexOf('/');
            if (bodySlash <= 0) return false;
            var action = body.Substring(bodySlash + 1);
            return action == "revise"
                || action == "finish"
                || action == "reopen"
                || action == "reject"
                || action == "remove";
        }

        private static bool IsNativeTaskCenterItemMutationDeleteRoute(string path)
        {
            return IsTaskCenterItemMutationDeleteRoute(path, "/api/plugins/task-center/lists/")
                || IsTaskCenterItemMutationDeleteRoute(path, "/api/plugins/checklists/lists/");
        }

        /// <summary>
        /// Requires a single non-empty id segment after items/. Because the handler checks the
        /// escaped path, an encoded slash inside the id does not split it.
        /// </summary>
        private static bool IsTaskCenterItemMutationDeleteRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            if (string.IsNullOrEmpty(rest)) return false;
            var slash = rest.IndexOf('/');
            if (slash <= 0) return false;
            var suffix = rest.Substring(slash + 1);
            if (!suffix.StartsWith("items/", StringComparison.Ordinal)) return false;
            var itemId = suffix.Substring("items/".Length);
            return !string.IsNullOrEmpty(itemId) && itemId.IndexOf('/') < 0;
        }

        /// <summary>
        /// The two reports/state paths are literal. Any other single segment under either reports
        /// prefix counts as a report id.
        /// </summary>
        private static bool IsNativeTaskCenterReportReadRoute(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (string.Equals(path, "/api/plugins/task-center/reports/state", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/api/plugins/checklists/reports/state", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IsTaskCenterReportDetailReadRoute(path, "/api/plugins/task-center/reports/")
                || IsTaskCenterReportDetailReadRoute(path, "/api/plugins/checklists/reports/");
        }

        /// <summary>
        /// True for exactly one non-empty segment after the prefix, so "weekly" passes and
        /// "weekly/x" does not.
        /// </summary>
        private static bool IsTaskCenterReportDetailReadRoute(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            var rest = path.Substring(prefix.Length);
            return !string.IsNullOrEmpty(rest) && rest.IndexOf('/') < 0;
        }

        /// <summary>
        /// Pure string test with case-insensitive ends. The length check requires at least one
        /// character between prefix and suffix.
        /// </summary>
        private static bool IsMiddleSegmentRoute(string path, string prefix, string suffix)
        {
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && path.Length > prefix.Length + suffix.Length;
        }

        /// <summary>
        /// Exact matches only. The internal accessors at the end of the class return these same two
        /// literals, so a change here must be made there as well.
        /// </summary>
        private static bool IsAgentComposerBlazorRoute(string path)
        {
            return string.Equals(path, "/plugins/agent-composer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/plugins/ai-loop-console", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTaskCenterBlazorRoute(string path)
        {
            return string.Equals(path, "/plugins/task-center", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/plugins/checklists", StringComparison.OrdinalIgnoreCase);
        }

        // ---- Internal seam (test-only): expose native route predicates + payload shape. ----

        internal static bool InternalIsNativeTerminalListRouteForTest(string path)
        {
            return IsNativeTerminalListRoute(path);
        }

        internal static string InternalTerminalListChangedEventNameForTest
        {
            get { return TerminalListChangedEventName; }
        }

        /// <summary>
        /// Passing explicit version and tickAt values gives a deterministic payload instead of the
        /// assembly version and the current time.
        /// </summary>
        internal static object InternalBuildTerminalListChangedPayloadForTest(object terminals, string version, string tickAt)
        {
            return BuildTerminalListChangedPayload(terminals, version, tickAt);
        }

        internal static bool InternalIsNativeAgentComposerReadRouteForTest(string path)
        {
            return IsNativeAgentComposerReadRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterCoreReadRouteForTest(string path)
        {
            return IsNativeTaskCenterCoreReadRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterAiReadRouteForTest(string path)
        {
            return IsNativeTaskCenterAiReadRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterChatReadRouteForTest(string path)
        {
            return IsNativeTaskCenterChatReadRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterChatPostRouteForTest(string path)
        {
            return IsNativeTaskCenterChatPostRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterListMutationPostRouteForTest(string path)
        {
            return IsNativeTaskCenterListMutationPostRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterListMutationDeleteRouteForTest(string path)
        {
            return IsNativeTaskCenterListMutationDeleteRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterStatusHarnessPostRouteForTest(string path)
        {
            return IsNativeTaskCenterStatusHarnessPostRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterGuardLogWritePostRouteForTest(string path)
        {
            return IsNativeTaskCenterGuardLogWritePostRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterGuardLogWriteDeleteRouteForTest(string path)
        {
            return IsNativeTaskCenterGuardLogWriteDeleteRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterItemMutationPostRouteForTest(string path)
        {
            return IsNativeTaskCenterItemMutationPostRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterItemMutationDeleteRouteForTest(string path)
        {
            return IsNativeTaskCenterItemMutationDeleteRoute(path);
        }

        internal static bool InternalIsNativeTaskCenterReportReadRouteForTest(string path)
        {
            return IsNativeTaskCenterReportReadRoute(path);
        }

        // Derives the {itemId} segment from a raw HTTP request target (path?query).
        internal static bool InternalTryExtractRawTaskCenterItemIdForTest(string rawPath, out string id)
        {
            // Works on the raw request target, query included. For example,
            // "/api/plugins/checklists/lists/l/items/x%2Fy/revise" yields "x%2Fy".
            return TryExtractRawTaskCenterItemId(rawPath, out id);
        }

        internal static bool InternalTryExtractRawTaskCenterReportIdForTest(string rawPath, out string id)
        {
            return TryExtractRawTaskCenterReportId(rawPath, out id);
        }

        // Agent Composer Blazor shell route probes.
        internal static bool InternalIsAgentComposerBlazorRouteForTest(string path)
        {
            return IsAgentComposerBlazorRoute(path);
        }

        internal static string InternalAgentComposerBlazorCanonicalRouteForTest
        {
            // Must equal the canonical literal checked in IsAgentComposerBlazorRoute.
            get { return "/plugins/agent-composer"; }
        }

        internal static string InternalAgentComposerBlazorCompatRouteForTest
        {
            get { return "/plugins/ai-loop-console"; }
        }

        // Task Center Blazor shell route probes.
        internal static bool InternalIsTaskCenterBlazorRouteForTest(string path)
        {
            return IsTaskCenterBlazorRoute(path);
        }

        internal static string InternalTaskCenterBlazorCanonicalRouteForTest
        {
            // Must equal the canonical literal checked in IsTaskCenterBlazorRoute. The compat
            // value below pairs with its checklists alias.
            get { return "/plugins/task-center"; }
        }

        internal static string InternalTaskCenterBlazorCompatRouteForTest
        {
            get { return "/plugins/checklists"; }
        }

    }
}
