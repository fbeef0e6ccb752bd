/*
 * Runs JavaScript worker functions from plugin folders inside a Jint engine, either on a polling
 * schedule or on demand over HTTP. StartAutomata seeds the official plugins and then starts a
 * background thread that calls AutomataTick about once a second. Each tick reads the enabled
 * bindings and uses AutomataLastRun to skip those not yet due. It hands due bindings to
 * RunAutomataBinding, which calls RunAutomataFunc and records the outcome in AutomataLastResult
 * and the capped AutomataRuns log. AutomataHttp serves the state listing, binding create, update,
 * delete and run, one-off runs, plugin source and htdocs files; Sync guards config loads and
 * saves, and AutomataSync guards the run-time dictionaries and log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Jint;
using Kebab.Shared.Json;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    // ---- Feature: plugin-platform (Automata runtime) ----
    // Automata: named worker functions. A plugin folder holds manifest.json, main.js and htdocs/index.html.
    // main.js exports one function per func. Bindings run them on a schedule, or they are run on demand,
    // inside a sandboxed Jint engine.

    public static void StartAutomata()
    {
        // Seed new/updated official plugins even if the runner is already up.
        try { SeedOfficialAutomata(AutomataRoot()); } catch (Exception ex) { Console.Error.WriteLine("[automata] seed failed: " + ex.Message); }
        // Seeding happens on every call, but only a call made while the flag is false creates the
        // loop thread; StopAutomata clears the flag, and the loop leaves once it next checks it.
        if (_automataRunning) return;
        _automataRunning = true;
        _automataThread = new Thread(() =>
        {
            while (_automataRunning)
            {
                // Exceptions from a tick are discarded so the loop keeps going. Bindings run
                // synchronously on this thread, so a pass takes one second plus the time of every
                // run in it.
                try { AutomataTick(); } catch { }
                Thread.Sleep(1000);
            }
        })
        { IsBackground = true, Name = "automata" };
        _automataThread.Start();
    }

    public static void StopAutomata() { _automataRunning = false; }

    private static void AutomataTick()
    {
        List<AutomataBinding> bindings;
        // Null and disabled entries are dropped, and a missing section gives an empty list. The
        // filtered copy is taken under Sync, so edits made during the pass do not change it.
        lock (Sync) bindings = (PluginConfig.LoadSection<List<AutomataBinding>>("agent-composer", "automata") ?? []).Where(b => b != null && b.Enabled).ToList();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var binding in bindings)
        {
            // A zero or negative interval becomes 30, and the result is clamped to 5..86400
            // seconds. For example 2 gives 5, -1 gives 30 and 100000 gives 86400.
            var interval = Math.Clamp(binding.IntervalSeconds <= 0 ? 30 : binding.IntervalSeconds, 5, 86400);
            lock (AutomataSync)
            {
                // With interval 30, a last run at 1000000 ms and now at 1025000 ms, the gap is
                // 25000 < 30000, so the binding is skipped. A binding with no entry is due at
                // once. The stamp is written before the run, so the next due time counts from the
                // start of this run.
                if (AutomataLastRun.TryGetValue(binding.Id, out var last) && now - last < interval * 1000L) continue;
                AutomataLastRun[binding.Id] = now;
            }
            RunAutomataBinding(binding);
        }
    }

    private static void RunAutomataBinding(AutomataBinding b)
    {
        var sw = Stopwatch.StartNew();
        var address = "plugins/" + b.Plugin + "/" + b.Func;
        var ok = true;
        string result;
        // Any exception becomes the text "error: <message>" with ok false, so a failing func is
        // logged and never thrown out of the loop.
        try { result = RunAutomataFunc(b.Plugin, b.Func, b.AgentName, b.Config, b.Id); }
        catch (Exception ex) { result = "error: " + ex.Message; ok = false; }
        sw.Stop();
        lock (AutomataSync)
        {
            AutomataLastResult[b.Id] = result;
            // The newest record goes first, with the result passed through Cut with 400. Records
            // are then dropped from the oldest end until the count is at most AutomataRunLogCap.
            AutomataRuns.AddFirst(new AutomataRunRecord { At = DateTime.UtcNow.ToString("O"), BindingId = b.Id, Address = address, AgentName = b.AgentName, Ok = ok, Result = Cut(result, 400), DurationMs = sw.ElapsedMilliseconds });
            while (AutomataRuns.Count > AutomataRunLogCap) AutomataRuns.RemoveLast();
        }
    }

    internal static string RunAutomataFunc(string plugin, string func, string agentName, JsonElement? config, string bindingId = "")
    {
        // Only the plugin name becomes part of a path, so it is passed through SafePathSegment
        // before being joined to the automata root.
        plugin = SafePathSegment(plugin);
        var pluginDir = Path.Combine(AutomataRoot(), plugin);
        var mainJs = Path.Combine(pluginDir, "main.js");
        if (!File.Exists(mainJs)) throw new FileNotFoundException("automata plugin has no main.js: " + plugin);
        if (string.IsNullOrWhiteSpace(func)) throw new ArgumentException("func required");
        // One-off runs get an id built from their parts, e.g. plugin weather, func poll and agent
        // alice give "once:weather/poll/alice", and the host API receives that id.
        if (string.IsNullOrWhiteSpace(bindingId)) bindingId = "once:" + plugin + "/" + func + "/" + agentName;
        var api = new AutomataHostApi(agentName, bindingId, plugin);
        // A new engine is built for every call, so JS globals never carry over to the next run.
        // Each run is limited to 10 seconds, recursion depth 64 and 500000 statements.
        var engine = new Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(10)).LimitRecursion(64).MaxStatements(500000));
        engine.SetValue("__host", api);
        // The bootstrap runs before main.js, so anything it defines is in place when the plugin
        // code loads.
        engine.Execute(AutomataBootstrapJs);
        engine.Execute(File.ReadAllText(mainJs));
        // The func name is embedded as a JSON string literal so quotes in it cannot change the
        // expression. For example func poll yields (module.exports["poll"] || exports["poll"]).
        var fn = engine.Evaluate("(module.exports[" + JsonSerializer.Serialize(func) + "] || exports[" + JsonSerializer.Serialize(func) + "])");
        if (fn.IsUndefined() || fn.IsNull()) throw new MissingMethodException($"main.js of '{plugin}' does not export '{func}'");
        // The argument carries agent (empty when null), plugin, func, config (an empty object when
        // none) and the current Unix time in ms. It is parsed with the engine's JSON.parse so the
        // func receives a plain JS object.
        var argJson = JsonSerializer.Serialize(new { agent = agentName ?? "", plugin, func, config = config ?? JsonSerializer.SerializeToElement(new { }), now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, AgentComposerJsonOptions);
        var jsonFn = engine.Evaluate("JSON.parse");
        var res = engine.Invoke(fn, engine.Invoke(jsonFn, argJson));
        var stringify = engine.Evaluate("JSON.stringify");
        var serialized = engine.Invoke(stringify, res);
        // The return value goes through JSON.stringify. When that gives no string, as for
        // undefined, the text "null" is returned.
        return serialized.IsString() ? serialized.AsString() : "null";
    }

    private static object[] ListAutomataPlugins()
    {
        var root = AutomataRoot();
        if (!Directory.Exists(root)) return [];
        var result = new List<object>();
        // Plugins are listed in case-insensitive name order. A manifest that is missing or fails
        // to parse is left as default and reported as null, as is any manifest whose root is not a
        // JSON object.
        foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(dir);
            JsonElement manifest = default;
            try { var mp = Path.Combine(dir, "manifest.json"); if (File.Exists(mp)) manifest = JsonDocument.Parse(File.ReadAllText(mp)).RootElement.Clone(); } catch { }
            result.Add(new
            {
                name,
                official = OfficialAutomataNames.Contains(name),
                hasMain = File.Exists(Path.Combine(dir, "main.js")),
                hasHtdocs = File.Exists(Path.Combine(dir, "htdocs", "index.html")),
                manifest = manifest.ValueKind == JsonValueKind.Object ? manifest : (object?)null,
            });
        }
        return result.ToArray();
    }

    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/automata/state", "List automata plugins, per-agent bindings, and recent runs.")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/automata/bindings", "Create or update an automata binding.", Body = "{id?, agentName, plugin, func, intervalSeconds?, enabled?, config?}")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/automata/bindings/{id}/delete", "Delete an automata binding.")]
    [KebabSkillDoc("plugin:agent-composer", "POST", "/api/plugins/agent-composer/automata/run", "Run one automata func immediately.", Body = "{plugin, func, agentName?, config?} or {address:\"plugins/<plugin>/<func>\", ...}")]
    [KebabSkillDoc("plugin:agent-composer", "GET", "/api/plugins/agent-composer/automata/plugins/{name}/source", "Read one automata plugin's manifest.json and main.js (workspace detail view).")]
    private static bool AutomataHttp(HTTPCtx ctx, string sub, string method, bool ai)
    {
        if (sub == "automata/state" && method == "GET")
        {
            List<AutomataBinding> bindings;
            // Bindings here come from LoadConfig().Automata under Sync, and the run-time data is
            // read under AutomataSync. A binding that has never run shows lastRun and lastResult
            // as "".
            lock (Sync) bindings = LoadConfig().Automata ?? [];
            object[] bindingViews;
            AutomataRunRecord[] runs;
            lock (AutomataSync)
            {
                bindingViews = bindings.Select(b => (object)new { b.Id, b.AgentName, b.Plugin, b.Func, address = "plugins/" + b.Plugin + "/" + b.Func, b.Enabled, b.IntervalSeconds, b.Config, b.CreatedAt, b.UpdatedAt, lastRun = AutomataLastRun.TryGetValue(b.Id, out var ts) ? DateTimeOffset.FromUnixTimeMilliseconds(ts).UtcDateTime.ToString("O") : "", lastResult = AutomataLastResult.TryGetValue(b.Id, out var lr) ? lr : "" }).ToArray();
                // The run log is copied into an array so the response can be serialized outside
                // the lock.
                runs = [.. AutomataRuns];
            }
            Json(ctx.Response, 200, new { ok = true, dir = AutomataRoot(), plugins = ListAutomataPlugins(), bindings = bindingViews, runs });
            return true;
        }

        if (sub == "automata/bindings" && method == "POST")
        {
            // enabled is true unless the body has an explicit false. intervalSeconds defaults to
            // 30 and is stored as given, because clamping happens only at tick time.
            var b = ParseBody(ctx);
            var binding = new AutomataBinding
            {
                Id = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "id"), ""),
                AgentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "agentName"), ""),
                Plugin = SafePathSegment(JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "plugin"), "")),
                Func = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "func"), ""),
                Enabled = JsonHelper.GetPropertyOrDefault(b, "enabled").ValueKind != JsonValueKind.False,
                IntervalSeconds = JsonHelper.GetInt32OrDefault(JsonHelper.GetPropertyOrDefault(b, "intervalSeconds"), 30),
                Config = CloneAutomataConfig(JsonHelper.GetPropertyOrDefault(b, "config")),
            };
            if (string.IsNullOrWhiteSpace(binding.AgentName)) { Err400(ctx, "agentName required"); return true; }
            if (string.IsNullOrWhiteSpace(binding.Plugin) || string.IsNullOrWhiteSpace(binding.Func)) { Err400(ctx, "plugin and func required"); return true; }
            lock (Sync)
            {
                var cfg = LoadConfig();
                cfg.Automata ??= [];
                var now = DateTime.UtcNow.ToString("O");
                // A blank id never matches, so it always creates a new binding. A non-blank id
                // that matches nothing is kept as the new binding's id.
                var existing = cfg.Automata.FirstOrDefault(x => x.Id == binding.Id && !string.IsNullOrWhiteSpace(binding.Id));
                if (existing == null)
                {
                    // A generated id is the first 10 hex characters of a GUID in "N" format.
                    binding.Id = string.IsNullOrWhiteSpace(binding.Id) ? Guid.NewGuid().ToString("N")[..10] : binding.Id;
                    binding.CreatedAt = now;
                    binding.UpdatedAt = now;
                    cfg.Automata.Add(binding);
                }
                else
                {
                    existing.AgentName = binding.AgentName;
                    existing.Plugin = binding.Plugin;
                    existing.Func = binding.Func;
                    existing.Enabled = binding.Enabled;
                    existing.IntervalSeconds = binding.IntervalSeconds;
                    existing.Config = binding.Config;
                    existing.UpdatedAt = now;
                    // An update keeps the existing Id and CreatedAt, and the response returns the
                    // stored object.
                    binding = existing;
                }
                SaveConfig(cfg);
            }
            Json(ctx.Response, 200, new { ok = true, binding });
            return true;
        }

        if (sub.StartsWith("automata/bindings/", StringComparison.OrdinalIgnoreCase))
        {
            // "automata/bindings/abc/delete" splits into id abc and child delete, while
            // "automata/bindings/abc" gives child "".
            var rest = sub["automata/bindings/".Length..];
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest[..slash];
            var child = slash < 0 ? "" : rest[(slash + 1)..];
            if ((method == "DELETE" && child == "") || (method == "POST" && child == "delete"))
            {
                lock (Sync)
                {
                    var cfg = LoadConfig();
                    // The config is saved even when nothing matched, and the reply is then 404
                    // with removed 0.
                    var removed = cfg.Automata?.RemoveAll(x => x.Id == id) ?? 0;
                    SaveConfig(cfg);
                    Json(ctx.Response, removed > 0 ? 200 : 404, new { ok = removed > 0, id, removed });
                }
                // The binding's last run, last result and store entry are dropped too, so a reused
                // id starts fresh.
                lock (AutomataSync) { AutomataLastRun.Remove(id); AutomataLastResult.Remove(id); AutomataStores.Remove(id); }
                return true;
            }
            if (method == "POST" && child == "run")
            {
                AutomataBinding? binding;
                lock (Sync) binding = LoadConfig().Automata?.FirstOrDefault(x => x.Id == id);
                if (binding == null) { Json(ctx.Response, 404, new { ok = false, error = "binding not found", id }); return true; }
                // The run is stamped first so the scheduler waits a full interval after a manual
                // run. The run is synchronous, and ok is true even when the stored result begins
                // with "error: ".
                lock (AutomataSync) AutomataLastRun[binding.Id] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                RunAutomataBinding(binding);
                string last; lock (AutomataSync) last = AutomataLastResult.TryGetValue(binding.Id, out var lr2) ? lr2 : "";
                Json(ctx.Response, 200, new { ok = true, id, result = last });
                return true;
            }
            // Other methods or child paths are left unhandled for the caller.
            return false;
        }

        if (sub == "automata/run" && method == "POST")
        {
            var b = ParseBody(ctx);
            var plugin = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "plugin"), "");
            var func = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "func"), "");
            var address = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "address"), "");
            if (!string.IsNullOrWhiteSpace(address))
            {
                // For example "#/plugins/weather/poll/" trims to "plugins/weather/poll", giving
                // plugin weather and func poll. Any other shape is ignored, and the plugin and
                // func fields are used instead.
                var seg = address.Trim('#', '/').Split('/');
                if (seg.Length == 3 && seg[0].Equals("plugins", StringComparison.OrdinalIgnoreCase)) { plugin = seg[1]; func = seg[2]; }
            }
            var agentName = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(b, "agentName"), "");
            JsonElement? config = CloneAutomataConfig(JsonHelper.GetPropertyOrDefault(b, "config"));
            if (string.IsNullOrWhiteSpace(plugin) || string.IsNullOrWhiteSpace(func)) { Err400(ctx, "plugin and func required (or address plugins/<plugin>/<func>)"); return true; }
            try
            {
                // No binding id is passed, so this run uses the "once:" id and is not added to the
                // run log.
                var result = RunAutomataFunc(plugin, func, agentName, config);
                Json(ctx.Response, 200, new { ok = true, address = "plugins/" + plugin + "/" + func, agentName, result });
            }
            catch (Exception ex)
            {
                Json(ctx.Response, 500, new { ok = false, address = "plugins/" + plugin + "/" + func, error = ex.Message });
            }
            return true;
        }

        if (sub.StartsWith("automata/plugins/", StringComparison.OrdinalIgnoreCase) && method == "GET")
        {
            var rest = sub["automata/plugins/".Length..];
            var slash = rest.IndexOf('/');
            // Both a name and a tail are needed, so a missing or leading slash falls through.
            if (slash <= 0) return false;
            // The name is URL-decoded before it is passed through SafePathSegment.
            var name = SafePathSegment(Uri.UnescapeDataString(rest[..slash]));
            var tail = rest[(slash + 1)..];

            // GET automata/plugins/<name>/source -> manifest + main.js (workspace detail view)
            if (string.Equals(tail, "source", StringComparison.OrdinalIgnoreCase))
            {
                var pluginDir = Path.Combine(AutomataRoot(), name);
                if (!Directory.Exists(pluginDir)) { Json(ctx.Response, 404, new { ok = false, error = "plugin not found", plugin = name }); return true; }
                // A missing file reads as "", and a read error becomes "(unreadable: <message>)"
                // instead of failing the request.
                string Read(string file) { var p = Path.Combine(pluginDir, file); try { return File.Exists(p) ? File.ReadAllText(p) : ""; } catch (Exception ex) { return "(unreadable: " + ex.Message + ")"; } }
                var manifestText = Read("manifest.json");
                JsonElement manifest = default;
                try { if (!string.IsNullOrWhiteSpace(manifestText)) manifest = JsonDocument.Parse(manifestText).RootElement.Clone(); } catch { }
                object[] funcs = [];
                // Each entry of the manifest's funcs array gives a name and a description, each ""
                // when absent.
                if (manifest.ValueKind == JsonValueKind.Object && manifest.TryGetProperty("funcs", out var fx) && fx.ValueKind == JsonValueKind.Array)
                    funcs = fx.EnumerateArray().Select(f => (object)new { name = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(f, "name"), ""), description = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(f, "description"), "") }).ToArray();
                Json(ctx.Response, 200, new { ok = true, name, dir = pluginDir, official = OfficialAutomataNames.Contains(name), hasHtdocs = File.Exists(Path.Combine(pluginDir, "htdocs", "index.html")), displayName = manifest.ValueKind == JsonValueKind.Object ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(manifest, "displayName"), name) : name, description = manifest.ValueKind == JsonValueKind.Object ? JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(manifest, "description"), "") : "", funcs, manifestText, mainJs = Read("main.js") });
                return true;
            }

            // serve the plugin's own htdocs assets
            if (!tail.StartsWith("htdocs/", StringComparison.OrdinalIgnoreCase)) return false;
            var htdocsRoot = Path.GetFullPath(Path.Combine(AutomataRoot(), name, "htdocs"));
            // The resolved path must start with the resolved htdocs folder. For example
            // "htdocs/../main.js" resolves outside it and gets 404.
            var full = Path.GetFullPath(Path.Combine(AutomataRoot(), name, tail.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(htdocsRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                Json(ctx.Response, 404, new { ok = false, error = "not found" });
                return true;
            }
            var ext = Path.GetExtension(full).ToLowerInvariant();
            // The content type is chosen by file extension, and unknown extensions are sent as
            // application/octet-stream.
            var ct = ext switch { ".html" or ".htm" => "text/html; charset=utf-8", ".css" => "text/css; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".json" => "application/json; charset=utf-8", ".png" => "image/png", ".svg" => "image/svg+xml", _ => "application/octet-stream" };
            KebabHttp.Bytes(ctx.Response, 200, ct, File.ReadAllBytes(full), null);
            return true;
        }

        // Routes not matched above return false so the caller can try other handlers.
        return false;
    }
}
