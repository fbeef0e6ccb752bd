/*
 * Keeps two shared maps: Spawned holds brokers this process started, keyed by pid, and OwnerById
 * maps terminal ids to broker pids. Live merges the descriptor-listed brokers from this install
 * with Spawned, dropping dead entries and their terminal mappings. ListTerminals and
 * CreateTerminal fill OwnerById, and OwnerOf reads it, falling back to a full terminal listing
 * when an id is unknown or its broker is gone. Every HTTP exchange goes through Call, which
 * returns a BrokerProxyResult. The diagnostic methods return anonymous objects. Kill removes a
 * broker's descriptor, temp file and map entries after killing its process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared.Ipc;
using Kebab.Shared.Json;
using Kebab.Shared.Models;

namespace Kebab.DalnoLor;

/// <summary>
/// Starts, finds and calls kebab_broker processes. Each terminal gets a broker of its own (the
/// broker's output ring carries one PTY stream and a broker with no terminal exits after
/// Config.BrokerEmptyExitMs). Live brokers are found again through their descriptors, so
/// terminals survive a dalnolor restart. Every call goes to 127.0.0.1 with the broker's token.
/// </summary>
internal static class BrokerManager
{
    internal sealed class BrokerInfo
    {
        public int Pid;
        public int Port;
        public string Token = "";
        /// <summary>
        /// Used as the first sort key in Live.
        /// </summary>
        public string StartedAt = "";
        /// <summary>
        /// The parsed descriptor, which keeps extra fields such as log locations for Inventory.
        /// </summary>
        public BrokerSnapshot? Snapshot;
    }

    /// <summary>
    /// One client is shared by every Call; the 20-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<int, BrokerInfo> Spawned = new();
    /// <summary>
    /// Terminal ids are compared ordinally, so ids differing only in case are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> OwnerById = new(StringComparer.Ordinal);
    private const int SpawnTimeoutMs = 20000;

    public static string BrokerPath =>
        Path.Combine(AppContext.BaseDirectory, BrokerLaunch.ProcessName + (OperatingSystem.IsWindows() ? ".exe" : ""));

    /// <summary>Starts a broker as the launch contract says and waits for its sidecar descriptor.</summary>
    public static BrokerInfo Spawn(string kind = "terminal", IDictionary<string, string>? extraEnv = null)
    {
        var sidecarDir = Path.Combine(Config.DataDir, "brokers");
        Directory.CreateDirectory(sidecarDir);
        // Each spawn gets its own randomly named sidecar, so concurrent spawns never read each
        // other's descriptor.
        var sidecar = Path.Combine(sidecarDir, "broker-" + Guid.NewGuid().ToString("N") + ".json");
        var psi = new ProcessStartInfo(BrokerPath) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
        // The broker is given port 0, and the real port is learned from the sidecar, which the
        // loop below waits on until Port is above zero.
        psi.Environment[BrokerLaunch.PortEnv] = "0";
        // 24 random bytes give a 48-character lowercase hex token, which Call sends back as
        // X-Kebab-Token.
        psi.Environment[BrokerLaunch.TokenEnv] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        psi.Environment[BrokerLaunch.SidecarEnv] = sidecar;
        psi.Environment[BrokerLaunch.KindEnv] = kind;
        psi.Environment[BrokerLaunch.DataDirEnv] = Config.DataDir;
        psi.Environment[BrokerLaunch.EmptyExitMsEnv] = Config.BrokerEmptyExitMs.ToString();
        if (extraEnv != null)
            foreach (var kv in extraEnv) psi.Environment[kv.Key] = kv.Value;

        // The using statement disposes only the Process handle; the broker itself keeps running
        // after Spawn returns.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("kebab_broker did not start");
        // TickCount64 is monotonic, so clock changes do not move the deadline. Polling every 50 ms
        // allows about 400 checks in 20 seconds.
        var deadline = Environment.TickCount64 + SpawnTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (process.HasExited)
                throw new InvalidOperationException($"kebab_broker exited with code {process.ExitCode} before it was ready");
            var snapshot = ReadSidecar(sidecar);
            // A sidecar that is missing, half written or unparsable reads as null, so the loop
            // simply tries again.
            if (snapshot is { Port: > 0 })
            {
                // The sidecar is only needed for the handoff. From here on the broker is tracked
                // in Spawned and found through the descriptors that Live enumerates.
                try { File.Delete(sidecar); } catch { }
                var info = new BrokerInfo
                {
                    Pid = process.Id,
                    Port = snapshot.Port,
                    Token = snapshot.Token ?? "",
                    StartedAt = snapshot.StartedAt ?? "",
                    Snapshot = snapshot
                };
                Spawned[info.Pid] = info;
                return info;
            }
            Thread.Sleep(50);
        }
        // On timeout the whole process tree is killed before throwing, so no broker is left
        // unreachable.
        try { process.Kill(true); } catch { }
        throw new TimeoutException("kebab_broker wrote no descriptor within " + SpawnTimeoutMs + " ms");
    }

    private static BrokerSnapshot? ReadSidecar(string path)
    {
        // Any read or parse error yields null rather than an exception.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<BrokerSnapshot>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Brokers of this installation that are alive: the ones this process started and the ones
    /// the descriptors show running from the same folder (left from an earlier dalnolor).
    /// </summary>
    public static List<BrokerInfo> Live()
    {
        var found = new Dictionary<int, BrokerInfo>();
        foreach (var (pid, json) in BrokerDescriptor.EnumerateLive())
        {
            // A descriptor counts only if this process spawned that pid or the pid runs this
            // install's broker executable.
            if (!Spawned.ContainsKey(pid) && !FromThisInstall(pid)) continue;
            BrokerSnapshot? snapshot;
            try { snapshot = JsonSerializer.Deserialize<BrokerSnapshot>(json); } catch { continue; }
            if (snapshot is not { Port: > 0 }) continue;
            found[pid] = new BrokerInfo { Pid = pid, Port = snapshot.Port, Token = snapshot.Token ?? "", StartedAt = snapshot.StartedAt ?? "", Snapshot = snapshot };
        }
        // Spawned brokers with no live descriptor are kept while their process is alive; dead ones
        // are forgotten along with their terminal mappings.
        foreach (var info in Spawned.Values)
        {
            if (found.ContainsKey(info.Pid)) continue;
            if (IsAlive(info.Pid)) found[info.Pid] = info;
            else Forget(info.Pid);
        }
        // Sorted by StartedAt as an ordinal string, with pid breaking ties, so callers see a
        // stable order.
        return found.Values.OrderBy(b => b.StartedAt, StringComparer.Ordinal).ThenBy(b => b.Pid).ToList();
    }

    private static bool FromThisInstall(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            var file = process.MainModule?.FileName;
            // Any failure, such as a process that exited or whose main module cannot be read,
            // counts as not from this install. Paths are compared case-insensitively only on
            // Windows.
            return file != null && string.Equals(Path.GetFullPath(file), Path.GetFullPath(BrokerPath),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private static bool IsAlive(int pid)
    {
        // GetProcessById throws for an unknown pid, which counts as dead.
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch { return false; }
    }

    private static void Forget(int pid)
    {
        Spawned.TryRemove(pid, out _);
        // ConcurrentDictionary allows removal while it is being enumerated, so every terminal
        // mapped to the pid is dropped in one pass.
        foreach (var kv in OwnerById)
            if (kv.Value == pid) OwnerById.TryRemove(kv.Key, out _);
    }

    public static void ForgetTerminal(string id) => OwnerById.TryRemove(id, out _);

    /// <summary>One HTTP call to a broker on 127.0.0.1 with its token.</summary>
    public static BrokerProxyResult Call(BrokerInfo broker, string method, string path, string? query, byte[]? body, string? contentType)
    {
        // "?" is added only for a non-empty query.
        var url = $"http://127.0.0.1:{broker.Port}{path}" + (string.IsNullOrEmpty(query) ? "" : "?" + query);
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        request.Headers.TryAddWithoutValidation("X-Kebab-Token", broker.Token);
        // GET and HEAD go without a body. Every other method gets one, empty when body is null,
        // with application/json as the default content type.
        if (method != "GET" && method != "HEAD")
        {
            request.Content = new ByteArrayContent(body ?? Array.Empty<byte>());
            request.Content.Headers.TryAddWithoutValidation("Content-Type", string.IsNullOrEmpty(contentType) ? "application/json" : contentType);
        }
        // Non-success statuses are returned rather than thrown, but connection failures and the
        // 20-second timeout throw to the caller.
        using var response = Http.Send(request);
        using var ms = new MemoryStream();
        response.Content.ReadAsStream().CopyTo(ms);
        return new BrokerProxyResult
        {
            StatusCode = (int)response.StatusCode,
            ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8",
            Body = ms.ToArray()
        };
    }

    /// <summary>Terminal rows of every live broker, each with the pid of the broker that holds it.</summary>
    public static List<JsonObject> ListTerminals(bool ai)
    {
        var rows = new List<JsonObject>();
        foreach (var broker in Live())
        {
            try
            {
                var result = Call(broker, "GET", ai ? "/api/ai/terminals" : "/api/terminals", null, null, null);
                if (result.StatusCode != 200 || result.Body is null) continue;
                if (JsonNode.Parse(result.Body) is not JsonArray array) continue;
                foreach (var node in array)
                {
                    if (node is not JsonObject row) continue;
                    var id = row["id"]?.GetValue<string>() ?? "";
                    // Each listed id refreshes OwnerById, which is how OwnerOf learns terminals it
                    // has not seen before.
                    if (id.Length > 0) OwnerById[id] = broker.Pid;
                    row["brokerPid"] = broker.Pid;
                    // The clone detaches the row from the parsed array, so callers can insert it
                    // into another JSON tree; a node that still has a parent would throw there.
                    rows.Add((JsonObject)row.DeepClone());
                }
            }
            catch
            {
                // A broker that is going away answers nothing; the others still list.
            }
        }
        return rows;
    }

    /// <summary>AI terminal rows with the agent hook state applied, as the agent code reads them.</summary>
    public static List<JsonObject> DecoratedTerminals()
    {
        var rows = ListTerminals(true);
        foreach (var row in rows)
        {
            // An element snapshot is taken so ApplyState can read the row's original values while
            // writing into the row. agentKind reads as "" when it is absent.
            var element = JsonSerializer.SerializeToElement(row);
            AgentHooks.ApplyState(row, element, JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(element, "agentKind"), ""));
            // Every row is stamped with the same-format UTC time of this decoration.
            row["observedAt"] = DateTime.UtcNow.ToString("O");
        }
        return rows;
    }

    public static List<JsonElement> DecoratedTerminalElements() =>
        DecoratedTerminals().Select(row => JsonSerializer.SerializeToElement(row)).ToList();

    /// <summary>The broker that holds a terminal, asking every live broker when it is not known yet.</summary>
    public static BrokerInfo? OwnerOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var live = Live();
        // A cached pid is used only while that broker is still in the live list; a stale mapping
        // is removed before the full lookup.
        if (OwnerById.TryGetValue(id, out var pid))
        {
            var known = live.FirstOrDefault(b => b.Pid == pid);
            if (known != null) return known;
            OwnerById.TryRemove(id, out _);
        }
        // Called only to refill OwnerById as a side effect; the rows are discarded. The match is
        // then made against the live list taken above.
        ListTerminals(false);
        return OwnerById.TryGetValue(id, out pid) ? live.FirstOrDefault(b => b.Pid == pid) : null;
    }

    /// <summary>Starts a broker for a new terminal and creates the terminal in it.</summary>
    public static BrokerProxyResult CreateTerminal(byte[]? body, string? contentType)
    {
        BrokerInfo broker;
        // A failed spawn becomes a 503 JSON answer instead of an exception.
        try { broker = Spawn(); }
        catch (Exception ex) { return KebabHttp.JsonResult(503, new { ok = false, error = "broker start failed: " + ex.Message }); }
        var result = Call(broker, "POST", "/api/terminal/create", null, body, contentType);
        // On a 2xx reply with a body, the created object is rewritten to carry brokerPid. If the
        // body does not parse, control falls through to the raw result.
        if (result.StatusCode is >= 200 and < 300 && result.Body != null)
        {
            try
            {
                if (JsonNode.Parse(result.Body) is JsonObject created)
                {
                    var id = created["id"]?.GetValue<string>() ?? "";
                    if (id.Length > 0) OwnerById[id] = broker.Pid;
                    created["brokerPid"] = broker.Pid;
                    return new BrokerProxyResult { StatusCode = result.StatusCode, ContentType = result.ContentType, Body = Encoding.UTF8.GetBytes(created.ToJsonString()) };
                }
            }
            catch { }
        }
        // Any other reply, including an error, is passed on unchanged, and the spawned broker is
        // not stopped here.
        return result;
    }

    public static object Inventory()
    {
        var brokers = Live().Select(b =>
        {
            var terminals = new List<string>();
            try
            {
                var result = Call(b, "GET", "/api/terminals", null, null, null);
                if (result.StatusCode == 200 && result.Body != null && JsonNode.Parse(result.Body) is JsonArray array)
                    terminals.AddRange(array.OfType<JsonObject>().Select(r => r["id"]?.GetValue<string>() ?? "").Where(id => id.Length > 0));
            }
            catch { }
            return new
            {
                pid = b.Pid,
                port = b.Port,
                startedAt = b.StartedAt,
                spawnedHere = Spawned.ContainsKey(b.Pid),
                terminals,
                logDir = b.Snapshot?.LogDir,
                runtimeLogFile = b.Snapshot?.RuntimeLogFile
            };
        }).ToList();
        return new { ok = true, count = brokers.Count, brokers };
    }

    public static object Watch()
    {
        var brokers = Live().Select(b =>
        {
            var sw = Stopwatch.StartNew();
            int status;
            // An exception counts as status 0, so healthy is false. healthMs covers failed calls
            // too.
            try { status = Call(b, "GET", "/health", null, null, null).StatusCode; }
            catch { status = 0; }
            return new { pid = b.Pid, port = b.Port, startedAt = b.StartedAt, healthy = status == 200, healthMs = sw.ElapsedMilliseconds };
        }).ToList();
        return new { ok = true, count = brokers.Count, brokers, outputPumps = TerminalOutputHub.DiagnosticsSnapshot() };
    }

    public static object Latency()
    {
        var brokers = Live().Select(b =>
        {
            var sw = Stopwatch.StartNew();
            // The response status is ignored; only an exception marks a broker not ok, with
            // roundTripMs set to -1.
            try { Call(b, "GET", "/api/broker/latency", null, null, null); }
            catch { return new { pid = b.Pid, ok = false, roundTripMs = -1L }; }
            return new { pid = b.Pid, ok = true, roundTripMs = sw.ElapsedMilliseconds };
        }).ToList();
        return new { ok = true, brokers };
    }

    public static object Kill(int pid)
    {
        if (pid <= 0) return new { ok = false, error = "pid required" };
        // Only a pid that Live currently reports is killed, so an arbitrary process id is refused.
        if (!Live().Any(b => b.Pid == pid)) return new { ok = false, pid, error = "no live broker with this pid" };
        try
        {
            using var process = Process.GetProcessById(pid);
            // The whole process tree is killed, then up to 5 seconds are spent waiting for the
            // exit.
            process.Kill(true);
            process.WaitForExit(5000);
        }
        catch (Exception ex)
        {
            return new { ok = false, pid, error = ex.Message };
        }
        // Cleanup runs only after a successful kill: output pumps, descriptor, temp ring file,
        // then the in-memory maps.
        TerminalOutputHub.StopFor(pid);
        BrokerDescriptor.RemoveStale(pid);
        // Killed, the broker can't remove its output ring's temp file as its own shutdown does.
        try { File.Delete(Path.Combine(Path.GetTempPath(), $"kebab-broker-pid{pid}-out")); } catch { }
        Forget(pid);
        KebabAspNetHost.NudgeBroadcast();
        return new { ok = true, pid, killed = true };
    }

    public static object KillAll()
    {
        // Brokers are killed one at a time; failures appear in results while the overall ok stays
        // true.
        var results = Live().Select(b => Kill(b.Pid)).ToList();
        return new { ok = true, count = results.Count, results };
    }
}
