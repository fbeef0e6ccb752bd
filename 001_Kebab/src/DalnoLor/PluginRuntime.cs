/*
 * Loads plugin assemblies named in registry manifests and serves the HTTP routes those plugins
 * register. Init stores the plugin and data folders and calls LoadAll. LoadAll loads each
 * manifest's assembly, picks a plugin type and gives the new instance a RuntimeContext whose
 * RuntimeRouter collects routes during Initialize. Those routes are then copied into the shared
 * NativeRoutes list under Gate, and TryHandle walks a snapshot of that list for each request. Map
 * and MapRaw wrap a plugin's async handlers into synchronous handlers that write the response
 * themselves.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Kebab.DalnoLor.Plugins;
using Kebab.Shared.Json;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

internal static class PluginRuntime {
  /// <summary>
  /// Guards NativeRoutes and LoadedPlugins, which LoadAll changes while TryHandle may be reading
  /// them.
  /// </summary>
  private static readonly object Gate = new();
  private static readonly List<NativeRoute> NativeRoutes = [];
  private static readonly List<IKebabPlugin> LoadedPlugins = [];
  private static string PluginsRoot = "";
  private static string DataDir = "";

  public static void Init(string pluginsRoot, string dataDir, IEnumerable<string> reservedIds) {
    PluginsRoot = pluginsRoot ?? "";
    DataDir = dataDir ?? "";
    // Reserved ids compare without case, so a manifest id 'Reports' is refused when 'reports' is
    // reserved.
    LoadAll(new HashSet<string>(reservedIds, StringComparer.OrdinalIgnoreCase));
  }

  public static bool TryHandle(HTTPCtx ctx) {
    if (ctx == null) return false;
    var method = ctx.Request.Method ?? "GET";
    var path = ctx.Request.LocalPath ?? "/";
    NativeRoute[] routes;
    // Copying under the lock lets the loop, and the handlers it calls, run without holding Gate,
    // while a concurrent LoadAll can still clear or extend the list.
    lock (Gate) routes = [.. NativeRoutes];
    // Routes are tried in the order plugins loaded and mapped them, and a matching handler that
    // returns false passes the request on to the next match. Prefix matching ignores case and
    // checks no boundary, so a route on /api/plugins/x/a also takes /api/plugins/x/abc.
    foreach (var route in routes)
      if (route.MethodMatches(method) && path.StartsWith(route.PathPrefix, StringComparison.OrdinalIgnoreCase))
        try { if (route.Handler(ctx)) return true; }
        catch (Exception e) {
          // A throwing handler still counts as handled: the caller gets a 500 JSON body naming the
          // plugin and the exception message, and no later route is tried.
          KebabHttp.WriteJson(ctx.Response, 500, new { ok = false, pluginId = route.PluginId, error = e.Message });
          return true;
        }
    return false;
  }

  /// <summary>
  /// Each manifest loads on its own: one failure is recorded as "failed" and the loop goes on.
  /// Routes are added only after Initialize returns, so a plugin that throws there adds no routes.
  /// A manifest whose id is reserved (a built-in's) is refused as DynamicPluginRegistry refuses it.
  /// </summary>
  private static void LoadAll(HashSet<string> reserved) {
    // Clearing first means a second call replaces the earlier routes and plugin instances instead
    // of adding to them.
    lock (Gate) {
      NativeRoutes.Clear();
      LoadedPlugins.Clear();
    }
    foreach (var manifest in PluginRegistry.All()) {
      // Manifests without an assembly are skipped with no runtime status recorded.
      if (string.IsNullOrWhiteSpace(manifest.Assembly)) continue;
      if (reserved.Contains(manifest.Id)) {
        PluginRegistry.MarkRuntimeStatus(manifest.Id, "refused-duplicate-id", "plugin id '" + manifest.Id + "' is already registered");
        continue;
      }
      try {
        // The registry's own resolution wins. Otherwise the assembly name is combined with the
        // manifest's PluginDir, or with PluginsRoot when that is null, and made absolute.
        var full = PluginRegistry.ResolvePluginFile(manifest, manifest.Assembly)
                   ?? Path.GetFullPath(Path.Combine(manifest.PluginDir ?? PluginsRoot, manifest.Assembly));
        if (!File.Exists(full)) throw new FileNotFoundException("plugin assembly not found", full);
        // The assembly goes into the default load context, which is not collectible, so it stays
        // loaded for the life of the process.
        var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(full);
        var type = ResolvePluginType(assembly, manifest.Type);
        if (type == null) throw new InvalidOperationException("plugin type not found");
        // Activator throws for a type with no public parameterless constructor, and the catch
        // below records that as 'failed'.
        var plugin = (IKebabPlugin) Activator.CreateInstance(type)!;
        // Each plugin gets its own router, so every route it maps is tagged with its id, and
        // relative paths are placed under /api/plugins/{id}/.
        var router = new RuntimeRouter(manifest.Id);
        var context = new RuntimeContext(manifest, DataDir, router);
        plugin.Initialize(context);
        lock (Gate) {
          LoadedPlugins.Add(plugin);
          NativeRoutes.AddRange(router.Routes);
        }
        PluginRegistry.MarkRuntimeStatus(manifest.Id, "loaded", "");
      } catch (Exception e) {
        PluginRegistry.MarkRuntimeStatus(manifest.Id, "failed", e.Message);
      }
    }
  }

  /// <summary>
  /// A configured name is looked up case-sensitively and without throwing. If it is missing or not
  /// an IKebabPlugin, the first concrete plugin type with a parameterless constructor is used, or
  /// null if none exists. A configured abstract type passes this check and fails later at
  /// CreateInstance.
  /// </summary>
  private static Type? ResolvePluginType(Assembly assembly, string configuredType) {
    if (!string.IsNullOrWhiteSpace(configuredType)) {
      var type = assembly.GetType(configuredType, false, false);
      if (type != null && typeof(IKebabPlugin).IsAssignableFrom(type)) return type;
    }
    return assembly.GetTypes().FirstOrDefault(t =>
      typeof(IKebabPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
  }

  /// <summary>
  /// A blank method means any method, and ' post ' becomes 'POST', which MethodMatches then
  /// compares without case.
  /// </summary>
  private static string NormalizeMethod(string? method) => string.IsNullOrWhiteSpace(method) ? "*" : method.Trim().ToUpperInvariant();

  /// <summary>
  /// A leading slash keeps the path as given, so a plugin may claim any absolute prefix. Otherwise
  /// the escaped id becomes a folder: id 'my plug' with 'items' gives
  /// '/api/plugins/my%20plug/items'.
  /// </summary>
  private static string NormalizeRoute(string pluginId, string value) {
    var v = (value ?? "").Trim();
    if (v.StartsWith("/", StringComparison.Ordinal)) return v;
    return "/api/plugins/" + Uri.EscapeDataString(pluginId ?? "") + "/" + v.TrimStart('/');
  }

  private sealed class RuntimeRouter : IKebabPluginRouter {
    private readonly string _pluginId;
    public readonly List<NativeRoute> Routes = [];

    public RuntimeRouter(string pluginId) {
      _pluginId = pluginId ?? "";
    }

    public void Map(string method, string relativePath, KebabPluginRouteHandler handler) {
      if (handler == null) return;
      MapNative(method, relativePath, ctx => {
        var request = BuildRequest(ctx, _pluginId);
        // The async handler is waited on synchronously with the request's abort token. A null
        // response becomes a 204 with an empty body and the JSON content type.
        var response = handler(request, ctx.Underlying.RequestAborted).GetAwaiter().GetResult();
        ctx.Response.WriteStatus(response?.StatusCode ?? 204, response?.ContentType ?? "application/json; charset=utf-8",
          response?.Body ?? [], response?.Headers);
        // The route always reports the request as handled, so no later route sees it.
        return true;
      });
    }

    public void MapRaw(string method, string relativePath, KebabPluginRawRouteHandler handler) {
      if (handler == null) return;
      MapNative(method, relativePath, ctx => {
        // A raw handler writes through RawContext itself, and the route counts the request as
        // handled once the task completes.
        handler(new RawContext(ctx, _pluginId), ctx.Underlying.RequestAborted).GetAwaiter().GetResult();
        return true;
      });
    }

    public void MapNative(string method, string pathPrefix, Func<HTTPCtx, bool> handler) {
      // Null handlers and blank paths are dropped without any error to the plugin.
      if (handler == null || string.IsNullOrWhiteSpace(pathPrefix)) return;
      Routes.Add(new NativeRoute(_pluginId, NormalizeMethod(method), NormalizeRoute(_pluginId, pathPrefix), handler));
    }

    /// <summary>
    /// Headers is always an empty dictionary here, so plugins see no request headers.
    /// </summary>
    private static KebabPluginRequest BuildRequest(HTTPCtx ctx, string pluginId) => new() {
      PluginId = pluginId ?? "",
      Method = ctx.Request.Method ?? "GET",
      Path = ctx.Request.LocalPath ?? "/",
      ContentType = ctx.Request.ContentType ?? "",
      Body = ctx.Request.Body ?? [],
      Query = KebabHttp.ParseQuery(ctx.Request.Query, false, true),
      Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    };
  }

  /// <summary>
  /// PluginId and PluginDirectory are read from the manifest on each access. DataDirectory is the
  /// shared data folder passed to every plugin, not a folder of its own.
  /// </summary>
  private sealed class RuntimeContext : IKebabPluginContext {
    private readonly PluginManifest _manifest;
    public RuntimeContext(PluginManifest manifest, string dataDir, IKebabPluginRouter routes) {
      _manifest = manifest;
      DataDirectory = dataDir ?? "";
      Routes = routes;
    }

    public string PluginId => _manifest.Id ?? "";
    public string PluginDirectory => _manifest.PluginDir ?? "";
    public string DataDirectory { get; }
    /// <summary>
    /// Each plugin logs to its own file in the shared data folder: id 'notes' writes
    /// plugin-notes.log.
    /// </summary>
    public string LogFile => Path.Combine(DataDirectory, "plugin-" + PluginId + ".log");
    public IKebabPluginRouter Routes { get; }
    public IKebabCockpitRegistry Cockpits { get; } = new RuntimeCockpitRegistry();

    public void Log(string message) {
      try {
        // The folder is created on every call and any failure is swallowed, so logging never
        // throws into the plugin.
        Directory.CreateDirectory(DataDirectory);
        File.AppendAllText(LogFile, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
      } catch {
      }
    }

    private sealed class RuntimeCockpitRegistry : IKebabCockpitRegistry {
      /// <summary>
      /// Accepts contributions and keeps none of them.
      /// </summary>
      public void Register(IKebabCockpitContribution contribution) {}
    }
  }

  /// <summary>
  /// Reads every property from the live request on each access: Query is parsed again each time and
  /// Headers is a new empty dictionary. SenderName and AuthenticatedUserId are always empty.
  /// </summary>
  private sealed class RawContext : IKebabRawHttpContext {
    private readonly HTTPCtx _ctx;

    public RawContext(HTTPCtx ctx, string pluginId) {
      _ctx = ctx;
      PluginId = pluginId ?? "";
    }

    public string PluginId { get; }
    public string Method => _ctx.Request.Method ?? "GET";
    public string Path => _ctx.Request.LocalPath ?? "/";
    public string ContentType => _ctx.Request.ContentType ?? "";
    public byte[] Body => _ctx.Request.Body ?? [];
    public IReadOnlyDictionary<string, string> Query => KebabHttp.ParseQuery(_ctx.Request.Query, false, true);
    public IReadOnlyDictionary<string, string> Headers => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string SenderName => "";
    public string AuthenticatedUserId => "";

    /// <summary>
    /// Writes synchronously and returns an already completed task; a null response writes a 204
    /// with an empty body.
    /// </summary>
    public Task WriteAsync(KebabPluginResponse response, CancellationToken ct) {
      _ctx.Response.WriteStatus(response?.StatusCode ?? 204, response?.ContentType ?? "application/json; charset=utf-8",
        response?.Body ?? [], response?.Headers);
      return Task.CompletedTask;
    }
  }

  private sealed record NativeRoute(string PluginId, string Method, string PathPrefix, Func<HTTPCtx, bool> Handler) {
    /// <summary>
    /// '*' matches any method, and a null request method is treated as GET.
    /// </summary>
    public bool MethodMatches(string value) => Method == "*" || string.Equals(Method, value ?? "GET", StringComparison.OrdinalIgnoreCase);
  }
}
