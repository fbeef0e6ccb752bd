/*
 * Registers the plugin layer and the core routes, and routes every request that no registered
 * route answers. InitPlugins starts each built-in plugin and the two plugin-folder scanners, and
 * hooks up the MCP bridge, self-update, WebSocket, auth and skills routes. Its last step makes
 * DispatchPluginRequest KebabHttp's fallback. That fallback first tries the plugin list and page
 * routes, then PluginHandlers in order until one returns true. Built-in plugins come from
 * reflection over [KebabPluginDoc] methods; external ones come from DynamicPluginRegistry and
 * PluginRegistry. The built-in and external lists also feed the markdown that the skills routes
 * serve.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Kebab.DalnoLor;

/// <summary>
/// Plugin registries, the built-in plugins' inits, the request dispatch (KebabHttp's fallback),
/// the core routes (MCP, self-update, auth, plugin list, skills), the gateway the ASP.NET host
/// forwards to, and the tray.
/// </summary>
public static partial class Program
{
    /// <summary>
    /// Assigned in InitPlugins before the self-update routes that call it are registered.
    /// </summary>
    private static SelfUpdateManager _selfUpdate = null!;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. McpFileRead answers 413 for a file of 5,242,881 bytes or
    /// more.
    /// </summary>
    private const long McpFileReadLimit = 5L * 1024 * 1024;

    /// <summary>
    /// Built-ins that own an /api/plugins/&lt;id&gt;/ prefix without a [KebabPluginDoc]; reserved with the
    /// documented ids so that no external plugin takes them.
    /// </summary>
    private static readonly string[] UndocumentedBuiltInIds =
    {
        "nlang", "coaching", "showcase", "delivery",
        "agent-operation-history", "agent-send-log", "agent-state-switch-log",
    };

    /// <summary>The request handlers, tried in this order until one answers.</summary>
    private static readonly Func<KebabHttp.HTTPCtx, bool>[] PluginHandlers =
    {
        AgentHooks.TryHandle,
        OperationAudit.TryHandle,
        BrokerTerminalRoutes.TryHandle,
        CockpitsCore.TryHandle,
        PluginCockpitCore.TryHandle,
        CockpitStreamsCore.TryHandle,
        BrowserCockpitRoutes.TryHandle,
        CockpitProxySettings.TryHandle,
        LlmOverseerApi.TryHandle,
        DeliveryPlugin.TryHandleStaticServe,
        DeliveryPlugin.TryHandle,
        ChuaPlugin.TryHandle,
        NLangPlugin.TryHandle,
        AgentComposerPlugin.TryHandle,
        TaskCenterPlugin.TryHandle,
        AgentApiPlugin.TryHandle,
        AgentOperationHistoryPlugin.TryHandle,
        AgentSendStateLogPlugin.TryHandle,
        AiToolboxPlugin.TryHandle,
        // ArtifactPlugin answers /api/plugins/bulletin/ too (it is the newer Bulletin) and claims
        // every path there, so the one Bulletin route it lacks goes to Bulletin first.
        ctx => IsBulletinOnlyRoute(ctx.Request.LocalPath) && BulletinPlugin.TryHandle(ctx),
        ArtifactPlugin.TryHandle,
        BulletinPlugin.TryHandle,
        CoachingPlugin.TryHandle,
        NotifyPlugin.TryHandle,
        OverseerNotifications.TryHandle,
        ReceptionPlugin.TryHandle,
        ReportsPlugin.TryHandle,
        ReverseProxyPlugin.TryHandle,
        ShowcasePlugin.TryHandle,
        // External plugins.
        PluginRuntime.TryHandle,
        TryHandleDynamicPlugin,
    };

    static partial void InitPlugins()
    {
        var dataDir = Config.DataDir;
        var pluginsRoot = Config.PluginsRoot;

        OperationAudit.Init(dataDir);
        // PluginRegistry is started before the folder scans below, which call PluginRegistry.All()
        // to reserve the ids of manifests that name an assembly.
        PluginRegistry.Init(pluginsRoot, dataDir);

        AiToolboxPlugin.Init(dataDir);
        ArtifactPlugin.Init(dataDir);
        BulletinPlugin.Init(dataDir);
        ChuaPlugin.Init(dataDir);
        CockpitProxySettings.Init(dataDir);
        CockpitsCore.Init(dataDir);
        NLangPlugin.Init(dataDir);
        NotifyPlugin.Init(dataDir);
        PluginCockpitCore.Init(dataDir);
        ReceptionPlugin.Init(dataDir);
        ReportsPlugin.Init(dataDir);
        ShowcasePlugin.Init(dataDir);
        TaskCenterPlugin.Init(dataDir);
        TaskCenterReports.Init(dataDir);
        CoachingPlugin.Init(dataDir, pluginsRoot);
        // The relay posts to the KebabHttp port: the ASP.NET host has no /api/agent-hooks/ routes.
        AgentHooks.Configure(dataDir, () => Config.Port, Auth.CurrentToken);

        // Both scan the plugins folder: PluginRuntime takes the folders whose manifest.json names an
        // assembly, DynamicPluginRegistry the others, and neither takes an id already in use.
        var reserved = BuiltInPlugins.SelectMany(p => p.Aliases.Prepend(p.Id)).Concat(UndocumentedBuiltInIds).ToList();
        // reserved holds each built-in id and its aliases, plus UndocumentedBuiltInIds. A built-in
        // with id "a" and alias "b" adds both names.
        PluginRuntime.Init(pluginsRoot, dataDir, reserved);
        // On top of reserved, the dynamic registry also gets the ids and aliases of every
        // PluginRegistry manifest with a non-blank Assembly.
        DynamicPluginRegistry.Init(pluginsRoot, dataDir, Version, reserved
            .Concat(PluginRegistry.All().Where(m => !string.IsNullOrWhiteSpace(m.Assembly)).SelectMany(m => m.Aliases.Prepend(m.Id))));

        // The bridge's hooks are set before /api/mcp is registered, so they are in place for its
        // first request.
        McpBridge.SkillsMarkdownProvider = SkillsMarkdown;
        McpBridge.FileRead = McpFileRead;
        McpBridge.FileWrite = McpFileWrite;
        McpBridge.FileList = McpFileList;
        McpBridge.ChuaLookup = ChuaPlugin.LookupResult;
        // The bridge's walk delegate has no slot for the fifth argument, so 50 is always passed
        // between direction and root.
        McpBridge.ChuaWalk = (path, line, depth, direction, root) => ChuaPlugin.WalkResult(path, line, depth, direction, 50, root);
        KebabHttp.AddPostTextHandler("/api/mcp", McpBridge.Handle);

        // When Environment.ProcessPath is null, a file named dalnolor in the app's base folder is
        // used instead.
        _selfUpdate = new SelfUpdateManager(dataDir, Version, Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "dalnolor"), Config.Port);
        KebabHttp.AddPostByteContextHandler("/api/system/self-update", _selfUpdate.Install);
        KebabHttp.AddGetHandler("/api/system/self-update/status", () => _selfUpdate.Snapshot());

        // The same handler also answers /api/ai/stream/diagnostic, registered in InitCockpits.
        KebabHttp.AddSpecialTreat("/ws/cockpit-stream/diagnostic", CockpitStreamsCore.HandleDiagnosticWebSocket);
        KebabHttp.AddSpecialTreat("/ws/cockpit-stream/remote/", CockpitStreamsCore.HandleRemoteSessionWebSocket);
        KebabHttp.AddSpecialTreat("/ws/cockpit-stream/plugin/", PluginCockpitCore.HandlePluginWebSocket);

        KebabHttp.AddGetHandler("/api/auth/info", AuthInfo);
        KebabHttp.AddPostTextHandler("/api/auth/reset-token", AuthResetToken);
        KebabHttp.AddPostTextHandler("/api/auth/refresh", _ => AuthRefresh());
        KebabHttp.AddPostTextHandler("/api/auth/credentials", AuthCredentials);

        KebabHttp.AddGetHandler("/api/skills", () => MarkdownReply(SkillsMarkdown()));
        KebabHttp.AddGetHandler("/api/skills/terminal", () => MarkdownReply(TerminalSkillsMarkdown()));
        KebabHttp.AddGetHandler("/api/skills/http-guide", () => MarkdownReply(HttpGuideMarkdown()));
        KebabHttp.AddGetHandler("/api/skills/cockpits", () => MarkdownReply(CockpitsSkillsMarkdown()));

        // Registered last, after all the direct routes above.
        KebabHttp.SetFallbackHandler(DispatchPluginRequest);
    }

    static partial void AllowScopedToken(string path, string token, ref bool allowed)
    {
        // The incoming value is overwritten, not combined: PluginCockpitCore alone decides for
        // scoped tokens.
        allowed = PluginCockpitCore.IsScopedTokenAllowed(path, token);
    }

    static partial void StartTray()
    {
        // The log callback returns the RuntimeLogFile of the first live broker that has a
        // non-empty one, or "" when none does. The exit callback ends the process with code 0.
        KebabTray.InstallIfWindows(Version, Config.DataDir, Config.Port, Auth.CurrentToken,
            () => BrokerManager.Live().Select(b => b.Snapshot?.RuntimeLogFile).FirstOrDefault(f => !string.IsNullOrEmpty(f)) ?? "",
            () => Environment.Exit(0));
    }

    /// <summary>KebabHttp's fallback: the plugin list and pages, then the handlers in order.</summary>
    private static bool DispatchPluginRequest(KebabHttp.HTTPCtx ctx)
    {
        // Plugin list and page routes are checked before any handler. A plugin whose handler would
        // also claim GET /api/plugins/{id}, /skills or /help never sees those requests.
        if (TryHandlePluginPages(ctx)) return true;
        // The first handler to return true ends the loop. Returning false means no plugin took the
        // request.
        foreach (var handler in PluginHandlers)
            if (handler(ctx)) return true;
        return false;
    }

    /// <summary>
    /// Only these two exact paths match, ignoring case. "/api/plugins/bulletin/templates/x" or a
    /// trailing slash falls through to ArtifactPlugin.
    /// </summary>
    private static bool IsBulletinOnlyRoute(string path) =>
        string.Equals(path, "/api/plugins/bulletin/templates", StringComparison.OrdinalIgnoreCase)
        || string.Equals(path, "/api/plugins/bulletin/ai/templates", StringComparison.OrdinalIgnoreCase);

    /// <summary>/api/plugins/{id}/{sub} of a plugin loaded by DynamicPluginRegistry, by id or alias.</summary>
    private static bool TryHandleDynamicPlugin(KebabHttp.HTTPCtx ctx)
    {
        var (id, sub) = SplitPluginPath(ctx.Request.LocalPath);
        if (id.Length == 0) return false;
        // Resolve accepts an id or alias. The request is passed on under manifest.Id, so the
        // handler gets the manifest's id even when an alias was used.
        var manifest = DynamicPluginRegistry.Resolve(id);
        return manifest != null && DynamicPluginRegistry.TryHandle(ctx, manifest.Id, sub);
    }

    /// <summary>"/api/plugins/a/b/c" gives ("a", "b/c"); paths outside /api/plugins/ give ("", "").</summary>
    private static (string Id, string Sub) SplitPluginPath(string path)
    {
        const string prefix = "/api/plugins/";
        // The prefix check ignores case, but the returned id keeps the caller's casing.
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return ("", "");
        var rest = path[prefix.Length..];
        var slash = rest.IndexOf('/');
        // "/api/plugins/foo" and "/api/plugins/foo/" both give ("foo", ""). "/api/plugins/" gives
        // ("", ""), the same as a path outside the prefix.
        return slash < 0 ? (rest, "") : (rest[..slash], rest[(slash + 1)..]);
    }

    // ── Gateway for the ASP.NET host ─────────────────────────────────────────────────────────
    // Pass these to KebabAspNetHost.StartIfEnabled as gatewayGetProxy: Program.GatewayGet,
    // gatewayPostProxy: Program.GatewayPost, gatewayDeleteProxy: Program.GatewayDelete. Each hands
    // the forwarded request (query without '?') to the same handlers as the KebabHttp port, in
    // process; the ASP.NET token gate has already checked the caller.

    /// <summary>Gateway GET delegate for KebabAspNetHost.StartIfEnabled.</summary>
    public static BrokerProxyResult GatewayGet(string path, string query) => KebabHttp.Dispatch("GET", path, query);

    /// <summary>Gateway POST delegate for KebabAspNetHost.StartIfEnabled.</summary>
    public static BrokerProxyResult GatewayPost(string path, string query, byte[] body, string contentType) =>
        KebabHttp.Dispatch("POST", path, query, body, contentType);

    /// <summary>Gateway DELETE delegate for KebabAspNetHost.StartIfEnabled.</summary>
    public static BrokerProxyResult GatewayDelete(string path, string query) => KebabHttp.Dispatch("DELETE", path, query);

    // ── Plugin list and pages ────────────────────────────────────────────────────────────────

    /// <summary>A built-in plugin as its [KebabPluginDoc] names it, with the [KebabSkillDoc]s of its TryHandle.</summary>
    private sealed record BuiltInPlugin(string Id, string Name, string Description, string[] Aliases, KebabSkillDocAttribute[] Skills);

    /// <summary>
    /// Built once on first use. Every static method declared on any type in this assembly, public
    /// or not, that carries [KebabPluginDoc] becomes a plugin. Its Aliases string is split on
    /// commas, trimmed, with blanks dropped, so " a, ,b" gives ["a", "b"]. Its [KebabSkillDoc]
    /// attributes become its routes. The list is sorted by id, ignoring case.
    /// </summary>
    private static readonly Lazy<List<BuiltInPlugin>> BuiltInPluginList = new(() =>
        typeof(Program).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
            .Select(m => (Method: m, Doc: m.GetCustomAttribute<KebabPluginDocAttribute>()))
            .Where(x => x.Doc != null)
            .Select(x => new BuiltInPlugin(x.Doc!.Id, x.Doc.Name, x.Doc.Description,
                x.Doc.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                x.Method.GetCustomAttributes<KebabSkillDocAttribute>().ToArray()))
            .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .ToList());

    private static IReadOnlyList<BuiltInPlugin> BuiltInPlugins => BuiltInPluginList.Value;

    /// <summary>
    /// Plugins are checked in sorted order, each by id then aliases, ignoring case. If two plugins
    /// share a name, the one with the alphabetically first id wins.
    /// </summary>
    private static BuiltInPlugin? FindBuiltIn(string idOrAlias) => BuiltInPlugins.FirstOrDefault(p =>
        string.Equals(p.Id, idOrAlias, StringComparison.OrdinalIgnoreCase)
        || p.Aliases.Any(a => string.Equals(a, idOrAlias, StringComparison.OrdinalIgnoreCase)));

    /// <summary>External plugins: the loaded ones, then manifest-only folders, one row per folder.</summary>
    private static List<PluginManifest> ExternalPlugins()
    {
        // Rebuilt on every call. Dynamic manifests come first. A PluginRegistry manifest is added
        // only if no listed one has the same folder or id, ignoring case; aliases are not
        // compared.
        var list = DynamicPluginRegistry.AllManifests().ToList();
        foreach (var m in PluginRegistry.All())
            if (!list.Any(x => string.Equals(x.PluginDir, m.PluginDir, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(x.Id, m.Id, StringComparison.OrdinalIgnoreCase)))
                list.Add(m);
        return list;
    }

    /// <summary>
    /// Builds the full external list on every lookup, then matches id or any alias, ignoring case.
    /// </summary>
    private static PluginManifest? FindExternal(string idOrAlias) => ExternalPlugins().FirstOrDefault(m =>
        string.Equals(m.Id, idOrAlias, StringComparison.OrdinalIgnoreCase)
        || m.Aliases.Any(a => string.Equals(a, idOrAlias, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A built-in always reports status "loaded" and hidden false; only enabled is looked up.
    /// </summary>
    private static object DescribePlugin(BuiltInPlugin p) => new
    {
        id = p.Id, name = p.Name, description = p.Description, aliases = p.Aliases,
        builtIn = true, status = "loaded", enabled = PluginRegistry.IsEnabled(p.Id), hidden = false,
        skills = "/api/plugins/" + p.Id + "/skills", help = "/api/plugins/" + p.Id + "/help",
    };

    /// <summary>
    /// An empty Status is shown as "registered", the same fallback SkillsMarkdown uses.
    /// </summary>
    private static object DescribePlugin(PluginManifest m) => new
    {
        id = m.Id, name = m.Name, description = m.Description, aliases = m.Aliases,
        builtIn = false, status = string.IsNullOrEmpty(m.Status) ? "registered" : m.Status, failure = m.Failure,
        enabled = PluginRegistry.IsEnabled(m.Id), hidden = m.Hidden, ui = m.Ui, icon = m.Icon,
        skills = "/api/plugins/" + m.Id + "/skills", help = "/api/plugins/" + m.Id + "/help",
    };

    /// <summary>
    /// GET /api/plugins, /api/plugins/{id}, /api/plugins/{id}/skills, /api/plugins/{id}/help, and an
    /// external plugin's /ui (its manifest's entry page) and /ui/{asset} (under its public/ folder).
    /// A built-in's own routes under /ui stay its own.
    /// </summary>
    private static bool TryHandlePluginPages(KebabHttp.HTTPCtx ctx)
    {
        // Only GET is handled here; every other method goes straight on to PluginHandlers.
        if (ctx.Request.Method != "GET") return false;
        var path = ctx.Request.LocalPath;
        // Matches "/api/plugins" with any number of trailing slashes.
        if (string.Equals(path.TrimEnd('/'), "/api/plugins", StringComparison.OrdinalIgnoreCase))
        {
            var plugins = BuiltInPlugins.Select(DescribePlugin).Concat(ExternalPlugins().Select(DescribePlugin)).ToList();
            KebabHttp.WriteJson(ctx.Response, 200, new { ok = true, count = plugins.Count, plugins });
            return true;
        }
        // Only these subs continue: "", "skills", "help", "ui" and "ui/…". A trailing slash
        // refuses the request unless sub is exactly "ui/". So "/api/plugins/foo/" (sub "") and
        // "/api/plugins/foo/ui/css/" are both left to the handlers, but "/api/plugins/foo/ui/" is
        // served.
        var (id, sub) = SplitPluginPath(path);
        // "/api/plugins/{id}/" (with the slash) is the plugin's own root route, not its description.
        if (id.Length == 0 || path.EndsWith('/') && sub != "ui/"
            || sub is not ("" or "skills" or "help") && sub != "ui" && !sub.StartsWith("ui/", StringComparison.Ordinal))
            return false;

        // A built-in takes precedence; external plugins are searched only when no built-in has
        // that id or alias.
        var builtIn = FindBuiltIn(id);
        var external = builtIn == null ? FindExternal(id) : null;
        if (sub == "ui" || sub.StartsWith("ui/", StringComparison.Ordinal))
        {
            // /ui on a built-in returns false, so the built-in's own handler answers it.
            if (external == null) return false;
            // Bare /ui serves the manifest's entry file, passing "" when the manifest has no Ui.
            // For "ui/css/a.css", the asset name passed is "css/a.css".
            var file = sub == "ui"
                ? PluginRegistry.ResolvePluginFile(external, external.Ui?.Entry ?? "")
                : PluginRegistry.ResolvePluginAsset(external, sub["ui/".Length..]);
            // Writing the 404 and returning true stops dispatch, so no later handler tries this
            // path.
            if (file == null)
            {
                KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "plugin asset not found", id = external.Id, subRoute = sub });
                return true;
            }
            // The whole file is read into memory before it is sent.
            KebabHttp.Bytes(ctx.Response, 200, KebabHttp.GuessContentType(file), File.ReadAllBytes(file));
            return true;
        }
        if (builtIn == null && external == null)
        {
            // An unknown id ends dispatch with a 404, except the undocumented built-ins. Their
            // bare, /skills and /help routes fall through to their own handlers in PluginHandlers.
            if (UndocumentedBuiltInIds.Contains(id, StringComparer.OrdinalIgnoreCase)) return false;
            KebabHttp.WriteJson(ctx.Response, 404, new { ok = false, error = "plugin not found", id });
            return true;
        }
        // After the checks above, "help" is the only sub that reaches default. An external plugin
        // gets an empty routes list there.
        switch (sub)
        {
            case "":
                KebabHttp.WriteJson(ctx.Response, 200, builtIn != null ? DescribePlugin(builtIn) : DescribePlugin(external!));
                break;
            case "skills":
                KebabHttp.Bytes(ctx.Response, 200, "text/markdown; charset=utf-8", Encoding.UTF8.GetBytes(
                    builtIn != null ? PluginSkillsMarkdown(builtIn) : ExternalSkillsMarkdown(external!)));
                break;
            default:
                KebabHttp.WriteJson(ctx.Response, 200, new
                {
                    ok = true,
                    id = builtIn?.Id ?? external!.Id,
                    name = builtIn?.Name ?? external!.Name,
                    description = builtIn?.Description ?? external!.Description,
                    aliases = builtIn?.Aliases ?? external!.Aliases.ToArray(),
                    builtIn = builtIn != null,
                    routes = (builtIn?.Skills ?? Array.Empty<KebabSkillDocAttribute>()).Select(s => new
                    {
                        method = s.Method, path = s.Path, summary = s.Summary, body = s.Body, notes = s.Notes, auth = s.Auth,
                    }),
                });
                break;
        }
        return true;
    }

    // ── Skills: markdown built from the doc attributes and the registered routes ─────────────

    private static KebabHttp.BCType MarkdownReply(string text) =>
        new() { contentType = "text/markdown; charset=utf-8", bytes = Encoding.UTF8.GetBytes(text) };

    /// <summary>
    /// Each doc becomes a line like "- `GET /x` — summary". Body and Notes are added as indented
    /// sub-lines only when they are not blank.
    /// </summary>
    private static void AppendSkillRoutes(StringBuilder sb, IEnumerable<KebabSkillDocAttribute> docs)
    {
        foreach (var d in docs)
        {
            sb.Append("- `").Append(d.Method).Append(' ').Append(d.Path).Append("` — ").Append(d.Summary).Append('\n');
            if (!string.IsNullOrWhiteSpace(d.Body)) sb.Append("  - Body: `").Append(d.Body).Append("`\n");
            if (!string.IsNullOrWhiteSpace(d.Notes)) sb.Append("  - Notes: ").Append(d.Notes).Append('\n');
        }
    }

    private static string PluginSkillsMarkdown(BuiltInPlugin p)
    {
        var sb = new StringBuilder();
        sb.Append("# ").Append(p.Name).Append(" (`").Append(p.Id).Append("`)\n\n").Append(p.Description).Append("\n\n");
        // Each alias is shown as its full route prefix, e.g. alias "b" becomes `/api/plugins/b/`.
        if (p.Aliases.Length > 0) sb.Append("Also answers under: ").Append(string.Join(", ", p.Aliases.Select(a => "`/api/plugins/" + a + "/`"))).Append("\n\n");
        sb.Append("## Routes\n");
        AppendSkillRoutes(sb, p.Skills);
        return sb.ToString();
    }

    /// <summary>
    /// No routes are listed for an external plugin, since it has no [KebabSkillDoc] attributes to
    /// read.
    /// </summary>
    private static string ExternalSkillsMarkdown(PluginManifest m) =>
        "# " + m.Name + " (`" + m.Id + "`)\n\n" + m.Description + "\n\nExternal plugin; its routes live under `/api/plugins/" + m.Id + "/`.\n";

    /// <summary>The skills index: plugins, terminal and cockpit routes, and the registered core routes.</summary>
    public static string SkillsMarkdown()
    {
        var sb = new StringBuilder("# dalnolor skills\n\n");
        sb.Append("Every route needs the token: header `X-Kebab-Token: <token>` (or `Authorization: Bearer <token>`, or `?token=`). ")
          .Append("See `/api/skills/http-guide`.\n\n## Plugins\n");
        // Built-ins are listed in the sorted order of BuiltInPluginList, each with a link to its
        // skills route.
        foreach (var p in BuiltInPlugins)
            sb.Append("- **").Append(p.Name).Append("** (`").Append(p.Id).Append("`): ").Append(p.Description)
              .Append(" Skills: `GET /api/plugins/").Append(p.Id).Append("/skills`\n");
        // External lines show status in place of a skills link, using the same "registered"
        // fallback as DescribePlugin.
        foreach (var m in ExternalPlugins())
            sb.Append("- **").Append(m.Name).Append("** (`").Append(m.Id).Append("`, external, ").Append(string.IsNullOrEmpty(m.Status) ? "registered" : m.Status)
              .Append("): ").Append(m.Description).Append('\n');
        // The terminal and cockpit sections are embedded whole, so this index repeats what their
        // own routes return.
        sb.Append('\n').Append(TerminalSkillsMarkdown()).Append('\n').Append(CockpitsSkillsMarkdown()).Append('\n');
        sb.Append("# Core routes\n");
        AppendRegisteredRoutes(sb);
        return sb.ToString();
    }

    /// <summary>The routes documented under the "terminal" topic.</summary>
    public static string TerminalSkillsMarkdown()
    {
        var sb = new StringBuilder("# Terminal\n\n");
        // Unlike BuiltInPluginList, this scan runs on every call. It takes docs from any static
        // method, plugin or not, whose Topic is exactly "terminal", case-sensitive.
        AppendSkillRoutes(sb, typeof(Program).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
            .SelectMany(m => m.GetCustomAttributes<KebabSkillDocAttribute>())
            .Where(d => d.Topic == "terminal"));
        return sb.ToString();
    }

    /// <summary>How to call the HTTP API, and the routes registered on the KebabHttp port.</summary>
    public static string HttpGuideMarkdown()
    {
        var sb = new StringBuilder("# dalnolor HTTP guide\n\n");
        sb.Append("- Send the token as `X-Kebab-Token: <token>`, `Authorization: Bearer <token>`, `?token=` or `?access_token=`; `GET /health` needs none.\n")
          .Append("- Bodies are JSON (`Content-Type: application/json`); answers are JSON unless a route says otherwise.\n")
          .Append("- A missing or wrong token gets 401 `{\"error\":\"Unauthorized\"}`; an unknown route 404.\n")
          .Append("- Mutating `/api/*` requests are recorded in `GET /api/audit`.\n\n## Registered routes\n");
        AppendRegisteredRoutes(sb);
        return sb.ToString();
    }

    /// <summary>
    /// The two stream and cockpit sections are joined with a single newline between them.
    /// </summary>
    public static string CockpitsSkillsMarkdown() => CockpitsCore.SkillsMarkdown() + "\n" + CockpitStreamsCore.SkillsMarkdown();

    private static void AppendRegisteredRoutes(StringBuilder sb)
    {
        // The summary suffix is added only when it is not blank.
        foreach (var r in KebabHttp.DescribeRoutes())
            sb.Append("- `").Append(r.Method).Append(' ').Append(r.Path).Append('`')
              .Append(string.IsNullOrWhiteSpace(r.Summary) ? "" : " — " + r.Summary).Append('\n');
    }

    // ── Auth ─────────────────────────────────────────────────────────────────────────────────

    private static KebabHttp.BCType AuthJson(int status, object payload) => new()
    {
        statusCode = status,
        contentType = "application/json; charset=utf-8",
        bytes = JsonSerializer.SerializeToUtf8Bytes(payload),
    };

    private static JsonElement ParseAuthBody(string body)
    {
        // Malformed JSON yields the default JsonElement instead of throwing, so a bad body never
        // becomes an exception in the auth routes.
        try { return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<JsonElement>(body); }
        catch (JsonException) { return default; }
    }

    private static object AuthInfo()
    {
        // LoadAuth's result is checked with ?., so a null auth gives an empty user and false for
        // both flags.
        var auth = Auth.LoadAuth();
        return new
        {
            ok = true,
            user = auth?.Creds?.Username ?? "",
            credentialsSet = !string.IsNullOrEmpty(auth?.Creds?.PasswordHash),
            tokenSet = !string.IsNullOrEmpty(auth?.Token),
            authFile = Auth.AuthFilePath,
        };
    }

    /// <summary>{token?}: sets the given token, or a new random one; both ports take it at once.</summary>
    private static KebabHttp.BCType AuthResetToken(string body)
    {
        // The reply carries the token that was actually set, so a generated one can be read back
        // by the caller.
        var token = Auth.ResetToken(KebabHttp.JsonString(ParseAuthBody(body), "token"));
        KebabAspNetHost.UpdateAppToken(token);
        return AuthJson(200, new { ok = true, token });
    }

    /// <summary>Hands the token stored in auth.json (e.g. edited by hand) to the ASP.NET port.</summary>
    private static KebabHttp.BCType AuthRefresh()
    {
        // Re-reads the current token rather than generating one, so calling it repeatedly is
        // harmless.
        var token = Auth.CurrentToken();
        KebabAspNetHost.UpdateAppToken(token);
        return AuthJson(200, new { ok = true, token });
    }

    /// <summary>{username?, password}: replaces the login credentials.</summary>
    private static KebabHttp.BCType AuthCredentials(string body)
    {
        var json = ParseAuthBody(body);
        var password = KebabHttp.JsonString(json, "password");
        // A missing or empty password is refused before any credential change.
        if (password.Length == 0) return AuthJson(400, new { ok = false, error = "password is required" });
        var username = KebabHttp.JsonString(json, "username");
        // The username falls back from the request, to the stored one, to Config.DefaultUser.
        if (username.Length == 0) username = Auth.LoadAuth()?.Creds?.Username ?? Config.DefaultUser;
        Auth.SetCredentials(username, password);
        return AuthJson(200, new { ok = true, user = username });
    }

    // ── MCP file tools ───────────────────────────────────────────────────────────────────────

    private static (int StatusCode, string Body) McpFileReply(int status, object payload) => (status, JsonSerializer.Serialize(payload));

    private static (int StatusCode, string Body) McpFileRead(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return McpFileReply(400, new { ok = false, error = "path is required" });
        try
        {
            // A relative path resolves against the process's current directory.
            var full = Path.GetFullPath(path);
            if (!File.Exists(full)) return McpFileReply(404, new { ok = false, error = "file not found", path = full });
            var size = new FileInfo(full).Length;
            // The size is checked before reading, so an oversized file is never loaded.
            if (size > McpFileReadLimit) return McpFileReply(413, new { ok = false, error = "file is larger than 5 MB", path = full, size });
            return McpFileReply(200, new { ok = true, path = full, size, content = File.ReadAllText(full) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The error reply echoes the path as given, not the resolved one.
            return McpFileReply(500, new { ok = false, error = ex.Message, path });
        }
    }

    private static (int StatusCode, string Body) McpFileWrite(string path, string content)
    {
        if (string.IsNullOrWhiteSpace(path)) return McpFileReply(400, new { ok = false, error = "path is required" });
        try
        {
            var full = Path.GetFullPath(path);
            // Missing parent folders are created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // Written as UTF-8 without a byte order mark; null content writes an empty file.
            var bytes = new UTF8Encoding(false).GetBytes(content ?? "");
            // Overwrites any existing file in full.
            File.WriteAllBytes(full, bytes);
            return McpFileReply(200, new { ok = true, path = full, size = bytes.Length });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return McpFileReply(500, new { ok = false, error = ex.Message, path });
        }
    }

    /// <summary>Lists a folder; with no path, the drives on Windows and / elsewhere.</summary>
    private static (int StatusCode, string Body) McpFileList(string path)
    {
        try
        {
            // A blank path lists the drives on Windows. Drive entries carry only name, path and
            // isDir.
            if (string.IsNullOrWhiteSpace(path) && OperatingSystem.IsWindows())
            {
                var drives = DriveInfo.GetDrives().Select(d => new { name = d.Name, path = d.Name, isDir = true }).ToList();
                return McpFileReply(200, new { ok = true, path = "", entries = drives });
            }
            // Elsewhere, a blank path becomes "/".
            var full = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? "/" : path);
            if (!Directory.Exists(full)) return McpFileReply(404, new { ok = false, error = "directory not found", path = full });
            var dir = new DirectoryInfo(full);
            // Folders come first, sorted by name ignoring case, then files sorted the same way.
            // Folder size is 0, and times are UTC in round-trip "O" format.
            var entries = dir.EnumerateDirectories().Select(d => new { name = d.Name, path = d.FullName, isDir = true, size = 0L, modifiedAt = d.LastWriteTimeUtc.ToString("O") })
                .OrderBy(e => e.name, StringComparer.OrdinalIgnoreCase)
                .Concat(dir.EnumerateFiles().Select(f => new { name = f.Name, path = f.FullName, isDir = false, size = f.Length, modifiedAt = f.LastWriteTimeUtc.ToString("O") })
                    .OrderBy(e => e.name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            return McpFileReply(200, new { ok = true, path = full, entries });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return McpFileReply(500, new { ok = false, error = ex.Message, path });
        }
    }
}
