/*
 * Discovers plugin assemblies in the subfolders of a plugins root and loads each folder into its
 * own AssemblyLoadContext. It creates the first IKebabPlugin type found, checks it, and lets it
 * register HTTP routes and cockpit contributions. Init stores the paths and host version, then
 * calls Reload, which builds fresh collections outside the lock and swaps them into the shared
 * static Loaded and Manifests under Sync. TryHandle finds a plugin by id under that lock, then
 * uses its PluginRouter to run a native, raw or standard handler. Query tokens and auth headers
 * are removed from the request data that plugins see.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Kebab.DalnoLor.Plugins;
using Microsoft.Extensions.Primitives;

namespace Kebab.DalnoLor;

internal static class DynamicPluginRegistry
{
    /// <summary>
    /// Guards Loaded and Manifests: Reload replaces their contents under it, and readers either
    /// copy or look up while holding it.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keyed by the descriptor id, ignoring case, and holds only plugins that passed every check
    /// and initialized.
    /// </summary>
    private static readonly Dictionary<string, LoadedPlugin> Loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one entry per loaded plugin and per refused or failed folder; skipped folders and
    /// folders without DLLs add nothing.
    /// </summary>
    private static readonly List<PluginManifest> Manifests = new();
    /// <summary>
    /// Set by Init; while it is empty, Reload finds no folders and clears both collections.
    /// </summary>
    private static string _pluginsRoot = "";
    private static string _dataDir = "";
    private static string _currentVersion = "";

    /// <summary>
    /// Keeps a plugin instance together with its router, context, load context and the manifest
    /// reported for it.
    /// </summary>
    private sealed class LoadedPlugin
    {
        public KebabPluginDescriptor Descriptor { get; set; } = null!;
        public IKebabPlugin Plugin { get; set; } = null!;
        public PluginContext Context { get; set; } = null!;
        public PluginRouter Router { get; set; } = null!;
        public PluginLoadContext LoadContext { get; set; } = null!;
        public PluginManifest Manifest { get; set; } = null!;
    }

    /// <summary>
    /// Routes stay in registration order, and Resolve uses LastOrDefault, so a later registration
    /// overrides an earlier one with the same method and path.
    /// </summary>
    internal sealed class PluginRouter : IKebabPluginRouter
    {
        private readonly List<RouteEntry> _routes = new();

        /// <summary>
        /// Each entry sets exactly one of the three handler properties; Map, MapRaw and MapNative
        /// differ only in which one.
        /// </summary>
        public void Map(string method, string relativePath, KebabPluginRouteHandler handler)
        {
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            _routes.Add(new RouteEntry
            {
                Method = NormalizeMethod(method),
                Path = DynamicPluginRegistry.NormalizeRoute(relativePath),
                Handler = handler
            });
        }

        public void MapRaw(string method, string relativePath, KebabPluginRawRouteHandler handler)
        {
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            _routes.Add(new RouteEntry
            {
                Method = NormalizeMethod(method),
                Path = DynamicPluginRegistry.NormalizeRoute(relativePath),
                RawHandler = handler
            });
        }

        public void MapNative(string method, string relativePath, Func<KebabHttp.HTTPCtx, bool> handler)
        {
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            _routes.Add(new RouteEntry
            {
                Method = NormalizeMethod(method),
                Path = DynamicPluginRegistry.NormalizeRoute(relativePath),
                NativeHandler = handler
            });
        }

        public RouteEntry? Resolve(string method, string relativePath)
        {
            string m = NormalizeMethod(method);
            string p = DynamicPluginRegistry.NormalizeRoute(relativePath);
            var exact = _routes.LastOrDefault(r => (r.Method == "*" || string.Equals(r.Method, m, StringComparison.OrdinalIgnoreCase))
                && string.Equals(r.Path, p, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact;
            return _routes.LastOrDefault(r =>
            {
                if (r.Method != "*" && !string.Equals(r.Method, m, StringComparison.OrdinalIgnoreCase)) return false;
                // A bare "*" path matches every sub-path, including the empty one.
                if (r.Path == "*") return true;
                if (!r.Path.EndsWith("/*", StringComparison.Ordinal)) return false;
                string prefix = r.Path[..^1].TrimEnd('/');
                return p.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase) || string.Equals(p, prefix, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static string NormalizeMethod(string method)
        {
            // A blank method counts as GET, so routes mapped without a method answer GET requests.
            return string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// TryHandle checks NativeHandler first, then RawHandler, then Handler, so only the first one
    /// set is used.
    /// </summary>
    internal sealed class RouteEntry
    {
        public string Method { get; set; } = "";
        public string Path { get; set; } = "";
        public KebabPluginRouteHandler? Handler { get; set; }
        public KebabPluginRawRouteHandler? RawHandler { get; set; }
        public Func<KebabHttp.HTTPCtx, bool>? NativeHandler { get; set; }
    }

    /// <summary>
    /// Gives each plugin a data folder at dataDir/plugins/id and a log at
    /// dataDir/logs/plugin-id.log. Cockpit contributions are queued here and registered only when
    /// FlushPendingCockpits runs after the plugin has loaded.
    /// </summary>
    private sealed class PluginContext : IKebabPluginContext
    {
        private readonly List<IKebabCockpitContribution> _pendingCockpits = new();

        public PluginContext(string pluginId, string pluginDirectory, string dataDir, IKebabPluginRouter router)
        {
            PluginId = pluginId;
            PluginDirectory = pluginDirectory;
            DataDirectory = Path.Combine(dataDir, "plugins", pluginId);
            LogFile = Path.Combine(dataDir, "logs", "plugin-" + pluginId + ".log");
            Routes = router;
            Cockpits = new CockpitRegistryAdapter(this);
        }

        public string PluginId { get; }
        public string PluginDirectory { get; }
        public string DataDirectory { get; }
        public string LogFile { get; }
        public IKebabPluginRouter Routes { get; }
        public IKebabCockpitRegistry Cockpits { get; }

        /// <summary>
        /// Each line is a round-trip UTC timestamp, a tab, then the message; any IO failure is
        /// swallowed so logging can never break a route.
        /// </summary>
        public void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, DateTime.UtcNow.ToString("O") + "\t" + message + Environment.NewLine);
            }
            catch { }
        }

        public void AddCockpit(IKebabCockpitContribution contribution)
        {
            if (contribution is null) throw new ArgumentNullException(nameof(contribution));
            _pendingCockpits.Add(contribution);
        }

        /// <summary>
        /// Leaves the queue as it is; LoadPluginFolder calls it once, after the plugin has been
        /// recorded.
        /// </summary>
        public void FlushPendingCockpits(KebabPluginDescriptor descriptor)
        {
            foreach (var c in _pendingCockpits)
                PluginCockpitCore.Register(PluginId, descriptor, c);
        }
    }

    /// <summary>
    /// Sends registrations made through Cockpits into the same pending queue as AddCockpit, so they
    /// also wait for the flush.
    /// </summary>
    private sealed class CockpitRegistryAdapter : IKebabCockpitRegistry
    {
        private readonly PluginContext _context;
        public CockpitRegistryAdapter(PluginContext context) { _context = context; }
        public void Register(IKebabCockpitContribution contribution) { _context.AddCockpit(contribution); }
    }

    /// <summary>
    /// Path, query, headers and sender name are captured once at construction; method, content type
    /// and body are read from the live request on each access.
    /// </summary>
    private sealed class RawHttpContextAdapter : IKebabRawHttpContext
    {
        private readonly KebabHttp.HTTPCtx _ctx;
        public RawHttpContextAdapter(KebabHttp.HTTPCtx ctx, string pluginId, string path)
        {
            _ctx = ctx;
            Path = DynamicPluginRegistry.NormalizeRoute(path);
            Query = DynamicPluginRegistry.ParseQuery(ctx.Request.Query ?? "", stripSecrets: true);
            Headers = DynamicPluginRegistry.ReadHeaders(ctx, stripSecrets: true);
            SenderName = DynamicPluginRegistry.ReadSenderName(ctx);
        }

        public string Method => _ctx.Request.Method ?? "GET";
        public string Path { get; }
        public string ContentType => _ctx.Request.ContentType ?? "";
        public byte[] Body => _ctx.Request.Body ?? Array.Empty<byte>();
        public IReadOnlyDictionary<string, string> Query { get; }
        public IReadOnlyDictionary<string, string> Headers { get; }
        public string SenderName { get; }
        public string AuthenticatedUserId => Config.DefaultUser;

        /// <summary>
        /// A null response is written as an empty 204; the write happens synchronously and an
        /// already-completed task is returned.
        /// </summary>
        public Task WriteAsync(KebabPluginResponse response, CancellationToken ct)
        {
            DynamicPluginRegistry.WritePluginResponse(_ctx.Response, response ?? KebabPluginResponse.Text("", "text/plain; charset=utf-8", 204));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Non-collectible, so a loaded plugin's assemblies stay in memory after a Reload drops it.
    /// </summary>
    private sealed class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public PluginLoadContext(string pluginDir, string mainAssemblyPath) : base("kebab-plugin:" + Path.GetFileName(pluginDir), isCollectible: false)
        {
            _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
        }

        /// <summary>
        /// The contract assembly always resolves to the host's own copy, so IKebabPlugin in the
        /// plugin is the same type as in the host and the cast in LoadPluginFolder succeeds. Other
        /// dependencies come from the main assembly's dependency data; returning null falls back to
        /// the default context.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            var contract = typeof(IKebabPlugin).Assembly.GetName();
            if (string.Equals(assemblyName.Name, contract.Name, StringComparison.OrdinalIgnoreCase))
                return typeof(IKebabPlugin).Assembly;
            string? path = _resolver.ResolveAssemblyToPath(assemblyName);
            return path is not null ? LoadFromAssemblyPath(path) : null;
        }
    }

    /// <summary>
    /// Null arguments become empty strings, so an empty root loads no plugins instead of throwing.
    /// </summary>
    public static void Init(string pluginsRoot, string dataDir, string currentVersion, IEnumerable<string> reservedIds)
    {
        _pluginsRoot = pluginsRoot ?? "";
        _dataDir = dataDir ?? "";
        _currentVersion = currentVersion ?? "";
        Reload(reservedIds ?? Array.Empty<string>());
    }

    /// <summary>
    /// The taken set starts with the reserved ids. Folders are visited in case-insensitive name
    /// order, so when two folders claim the same id the earlier one wins. Loading happens before
    /// the lock, so requests keep reaching the old set until the swap.
    /// </summary>
    public static void Reload(IEnumerable<string> reservedIds)
    {
        var newLoaded = new Dictionary<string, LoadedPlugin>(StringComparer.OrdinalIgnoreCase);
        var manifests = new List<PluginManifest>();
        var taken = new HashSet<string>(reservedIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrEmpty(_pluginsRoot) && Directory.Exists(_pluginsRoot))
        {
            foreach (string dir in Directory.EnumerateDirectories(_pluginsRoot).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                LoadPluginFolder(dir, taken, newLoaded, manifests);
        }

        lock (Sync)
        {
            Loaded.Clear();
            foreach (var kv in newLoaded) Loaded[kv.Key] = kv.Value;
            Manifests.Clear();
            Manifests.AddRange(manifests);
        }
    }

    public static IReadOnlyList<PluginManifest> AllManifests()
    {
        // Returns a copy so callers can enumerate without holding Sync.
        lock (Sync) return Manifests.ToList();
    }

    /// <summary>
    /// Matches the id or any alias, ignoring case, but only among loaded plugins; refused or failed
    /// manifests are never returned.
    /// </summary>
    public static PluginManifest? Resolve(string idOrAlias)
    {
        if (string.IsNullOrWhiteSpace(idOrAlias)) return null;
        lock (Sync)
        {
            foreach (var lp in Loaded.Values)
            {
                if (string.Equals(lp.Descriptor.Id, idOrAlias, StringComparison.OrdinalIgnoreCase)) return lp.Manifest;
                if (lp.Descriptor.Aliases is { } aliases && aliases.Any(a => string.Equals(a, idOrAlias, StringComparison.OrdinalIgnoreCase))) return lp.Manifest;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns false when the plugin id is unknown or no route matches, so the caller can fall
    /// through. Handlers run after the lock is released, and async handlers are waited on
    /// synchronously.
    /// </summary>
    public static bool TryHandle(KebabHttp.HTTPCtx ctx, string canonicalPluginId, string subPath)
    {
        LoadedPlugin? loaded;
        lock (Sync)
        {
            if (!Loaded.TryGetValue(canonicalPluginId ?? "", out loaded)) return false;
        }

        var route = loaded!.Router.Resolve(ctx.Request.Method ?? "GET", subPath ?? "");
        if (route is null) return false;
        try
        {
            // The native handler's own result is passed through, so it can decline a request it
            // matched.
            if (route.NativeHandler is not null)
                return route.NativeHandler(ctx);
            if (route.RawHandler is not null)
            {
                var raw = new RawHttpContextAdapter(ctx, loaded.Descriptor.Id, subPath ?? "");
                route.RawHandler(raw, CancellationToken.None).GetAwaiter().GetResult();
                return true;
            }
            var req = BuildRequest(ctx, loaded.Descriptor.Id, subPath ?? "");
            // A null response from the handler becomes an empty 204.
            var response = route.Handler!(req, CancellationToken.None).GetAwaiter().GetResult() ?? KebabPluginResponse.Text("", "text/plain; charset=utf-8", 204);
            WritePluginResponse(ctx.Response, response);
            return true;
        }
        catch (Exception ex)
        {
            // The full exception goes to the plugin's log, while the client receives only its
            // message in a 500 JSON body; true is returned because a response was written.
            loaded.Context.Log("route failure " + subPath + ": " + ex);
            KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, error = "dynamic plugin route failed", plugin = loaded.Descriptor.Id, detail = ex.Message });
            return true;
        }
    }

    /// <summary>
    /// Produces at most one plugin per folder. DLLs are loaded in name order until the first
    /// IKebabPlugin type appears, and that type alone decides the outcome. A plugin is refused by
    /// API version, minimum host version or duplicate id, in that order. Any exception from
    /// loading, construction or Initialize is recorded as a failed manifest.
    /// </summary>
    private static void LoadPluginFolder(string dir, HashSet<string> taken, Dictionary<string, LoadedPlugin> loaded, List<PluginManifest> manifests)
    {
        string folderName = Path.GetFileName(dir);
        // A folder whose manifest.json names its assembly is PluginRuntime's; loading it here as
        // well would run the plugin twice.
        if (PluginRegistry.All().Any(m => !string.IsNullOrWhiteSpace(m.Assembly)
                && string.Equals(Path.GetFullPath(m.PluginDir), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)))
            return;
        // Files named dalnolor and the contract assembly are skipped; the first remaining DLL in
        // sorted order becomes the main assembly for dependency resolution.
        var dlls = Directory.EnumerateFiles(dir, "*.dll", SearchOption.TopDirectoryOnly)
            .Where(p => !string.Equals(Path.GetFileNameWithoutExtension(p), "dalnolor", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Path.GetFileNameWithoutExtension(p), "Kebab.DalnoLor.Plugins.Contract", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A folder with no DLLs is skipped silently and gets no manifest.
        if (dlls.Count == 0) return;

        PluginLoadContext? loadContext = null;
        try
        {
            loadContext = new PluginLoadContext(dir, dlls[0]);
            var pluginInterface = typeof(IKebabPlugin);

            foreach (var dll in dlls)
            {
                Assembly asm = loadContext.LoadFromAssemblyPath(Path.GetFullPath(dll));
                foreach (Type t in SafeTypes(asm))
                {
                    if (t is null || t.IsAbstract || !pluginInterface.IsAssignableFrom(t)) continue;
                    // Needs a parameterless constructor; if Activator throws, the catch below
                    // records the folder as failed.
                    var plugin = (IKebabPlugin)Activator.CreateInstance(t)!;
                    var d = plugin.Descriptor ?? new KebabPluginDescriptor();
                    // A blank id falls back to the folder name, and a blank name falls back to the
                    // id.
                    if (string.IsNullOrWhiteSpace(d.Id)) d.Id = folderName;
                    if (string.IsNullOrWhiteSpace(d.Name)) d.Name = d.Id;
                    d.Ui ??= new KebabPluginUiDescriptor();
                    // Any mismatch with the host API version refuses the folder without creating
                    // data folders or calling Initialize.
                    if (d.ApiVersion != KebabPlugins.CurrentApiVersion)
                    {
                        manifests.Add(FailedManifest(dir, d.Id, d.Name, "refused-by-api-version", $"plugin apiVersion {d.ApiVersion} != host 1", d));
                        return;
                    }
                    if (!IsVersionAtLeast(_currentVersion, d.MinimumKebabVersion))
                    {
                        manifests.Add(FailedManifest(dir, d.Id, d.Name, "refused-by-minimum-kebab-version", "plugin requires Kebab " + d.MinimumKebabVersion + ", host is " + _currentVersion, d));
                        return;
                    }
                    // Contains the reserved ids plus every id loaded earlier in this Reload.
                    if (taken.Contains(d.Id))
                    {
                        manifests.Add(FailedManifest(dir, d.Id, d.Name, "refused-duplicate-id", "plugin id '" + d.Id + "' is already registered", d));
                        return;
                    }

                    // The folders are created before Initialize so the plugin can use its data and
                    // log paths straight away.
                    Directory.CreateDirectory(Path.Combine(_dataDir, "plugins", d.Id));
                    Directory.CreateDirectory(Path.Combine(_dataDir, "logs"));

                    var router = new PluginRouter();
                    var ctx = new PluginContext(d.Id, dir, _dataDir, router);
                    // If Initialize throws, the plugin is not recorded and its id stays free for
                    // later folders.
                    plugin.Initialize(ctx);

                    var entry = new LoadedPlugin
                    {
                        Descriptor = d,
                        Plugin = plugin,
                        Context = ctx,
                        Router = router,
                        LoadContext = loadContext,
                        Manifest = ToManifest(dir, d, "loaded", "")
                    };
                    loaded[d.Id] = entry;
                    manifests.Add(entry.Manifest);
                    // The id is claimed only after a successful Initialize.
                    taken.Add(d.Id);
                    ctx.FlushPendingCockpits(d);
                    return;
                }
            }

            // Reached only when none of the DLLs contains a concrete IKebabPlugin type.
            manifests.Add(FailedManifest(dir, folderName, folderName, "failed", "no IKebabPlugin implementation found", null));
        }
        catch (Exception ex)
        {
            manifests.Add(FailedManifest(dir, folderName, folderName, "failed", ex.Message, null));
        }
    }

    /// <summary>
    /// When some types fail to load, the types that did load are still returned, and the null slots
    /// are filtered out.
    /// </summary>
    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null)!; }
    }

    /// <summary>
    /// Copies the descriptor's UI and icon into new manifest objects, keeping null when the
    /// descriptor has none.
    /// </summary>
    private static PluginManifest ToManifest(string dir, KebabPluginDescriptor d, string status, string failure)
    {
        return new PluginManifest
        {
            Id = d.Id,
            Aliases = d.Aliases ?? new List<string>(),
            Name = d.Name,
            Hidden = d.Hidden,
            Description = d.Description,
            PluginDir = dir,
            Ui = d.Ui is null ? null : new PluginEntry
            {
                Entry = d.Ui.Entry,
                TabTitle = d.Ui.TabTitle,
                Summary = d.Ui.Summary
            },
            Icon = d.Icon is null ? null : new PluginIcon
            {
                Symbol = d.Icon.Symbol,
                Asset = d.Icon.Asset,
                Label = d.Icon.Label
            },
            Status = status,
            Failure = failure
        };
    }

    /// <summary>
    /// Blank ids or names fall back to the folder name. Hidden is forced to false so failures stay
    /// visible, and no UI entry is set.
    /// </summary>
    private static PluginManifest FailedManifest(string dir, string id, string name, string status, string failure, KebabPluginDescriptor? descriptor)
    {
        return new PluginManifest
        {
            Id = string.IsNullOrWhiteSpace(id) ? Path.GetFileName(dir) : id,
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(dir) : name,
            Description = descriptor?.Description ?? "",
            Aliases = descriptor?.Aliases ?? new List<string>(),
            Hidden = false,
            PluginDir = dir,
            Icon = descriptor?.Icon is null ? null : new PluginIcon
            {
                Symbol = descriptor.Icon.Symbol,
                Asset = descriptor.Icon.Asset,
                Label = descriptor.Icon.Label
            },
            Status = status,
            Failure = failure
        };
    }

    /// <summary>
    /// SourceIp comes from the underlying connection and is empty when the remote address is
    /// unknown.
    /// </summary>
    private static KebabPluginRequest BuildRequest(KebabHttp.HTTPCtx ctx, string pluginId, string path)
    {
        return new KebabPluginRequest
        {
            PluginId = pluginId,
            Method = ctx.Request.Method ?? "GET",
            Path = NormalizeRoute(path),
            ContentType = ctx.Request.ContentType ?? "",
            Body = ctx.Request.Body ?? Array.Empty<byte>(),
            Query = ParseQuery(ctx.Request.Query ?? "", stripSecrets: true),
            Headers = ReadHeaders(ctx, stripSecrets: true),
            SenderName = ReadSenderName(ctx),
            AuthenticatedUserId = Config.DefaultUser,
            SourceIp = ctx.Underlying.Connection.RemoteIpAddress?.ToString() ?? ""
        };
    }

    /// <summary>
    /// X-Kebab-Token and Authorization are dropped; multi-valued headers are joined by
    /// StringValues.ToString into one comma-separated string.
    /// </summary>
    private static Dictionary<string, string> ReadHeaders(KebabHttp.HTTPCtx ctx, bool stripSecrets)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in ctx.Underlying.Request.Headers)
        {
            if (stripSecrets && (string.Equals(h.Key, "X-Kebab-Token", StringComparison.OrdinalIgnoreCase)
                || string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase))) continue;
            headers[h.Key] = h.Value.ToString();
        }
        return headers;
    }

    /// <summary>
    /// The query value wins when it is non-blank. Otherwise a top-level string senderName in a JSON
    /// body is used. Invalid JSON or a non-object root throws inside the try, and the result is "".
    /// </summary>
    private static string ReadSenderName(KebabHttp.HTTPCtx ctx)
    {
        var q = ParseQuery(ctx.Request.Query ?? "", stripSecrets: true);
        if (q.TryGetValue("senderName", out string? v) && !string.IsNullOrWhiteSpace(v)) return v;
        try
        {
            byte[] body = ctx.Request.Body;
            if (body is { Length: > 0 })
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("senderName", out var e) && e.ValueKind == JsonValueKind.String)
                    return e.GetString() ?? "";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Example: "/a/b//" becomes "a/b", while "/" and null both become "". Route keys and request
    /// paths compare in this form.
    /// </summary>
    internal static string NormalizeRoute(string path)
    {
        string p = (path ?? "").TrimStart('/');
        if (p.EndsWith("/", StringComparison.Ordinal)) p = p.TrimEnd('/');
        return p;
    }

    /// <summary>
    /// Splits on the first '=' only, so "a=1=2" gives a → "1=2" and "flag" gives flag → "". A
    /// repeated key keeps its last value. Uri.UnescapeDataString leaves '+' as it is rather than
    /// turning it into a space.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query, bool stripSecrets)
    {
        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string pair in (query ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = pair.Split('=', 2);
            string key = Uri.UnescapeDataString(kv[0] ?? "");
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (stripSecrets && string.Equals(key, "token", StringComparison.OrdinalIgnoreCase)) continue;
            q[key] = kv.Length == 2 ? Uri.UnescapeDataString(kv[1] ?? "") : "";
        }
        return q;
    }

    /// <summary>
    /// A missing content type becomes application/octet-stream, headers with blank names are
    /// skipped, and a null body writes zero bytes.
    /// </summary>
    private static void WritePluginResponse(KebabHttp.HTTPResponse res, KebabPluginResponse response)
    {
        res.StatusCode = response.StatusCode;
        res.ContentType = response.ContentType ?? "application/octet-stream";
        if (response.Headers is not null)
        {
            foreach (var kv in response.Headers)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                res.Headers[kv.Key] = kv.Value ?? "";
            }
        }
        res.Write(response.Body ?? Array.Empty<byte>());
    }

    /// <summary>
    /// A blank minimum always passes, and an unparsable version on either side fails. Missing parts
    /// count as 0, so "1.4" meets "1.4.0", and "1.10" beats "1.9" because 10 &gt; 9.
    /// </summary>
    private static bool IsVersionAtLeast(string current, string minimum)
    {
        if (string.IsNullOrWhiteSpace(minimum)) return true;
        int[] c = ParseVersionNumbers(current);
        int[] m = ParseVersionNumbers(minimum);
        if (c.Length == 0 || m.Length == 0) return false;
        int count = Math.Max(c.Length, m.Length);
        for (int i = 0; i < count; i++)
        {
            int cv = i < c.Length ? c[i] : 0;
            int mv = i < m.Length ? m[i] : 0;
            if (cv > mv) return true;
            if (cv < mv) return false;
        }
        return true;
    }

    /// <summary>
    /// Only the leading run of digits and dots is read, so "2.3.1-beta" gives [2,3,1] and "v2.0"
    /// gives an empty array. Segments too large for int are dropped.
    /// </summary>
    private static int[] ParseVersionNumbers(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Array.Empty<int>();
        string digits = new string(value.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()).Trim('.');
        return digits.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out int v) ? v : -1)
            .Where(v => v >= 0)
            .ToArray();
    }
}
