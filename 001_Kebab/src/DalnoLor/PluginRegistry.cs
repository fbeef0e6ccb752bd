/*
 * Persists per-plugin JSON settings in one config file and keeps an in-memory registry of plugin
 * manifests found on disk. PluginConfigFileStore caches the parsed file, keyed by its length and
 * last-write time, and rereads it when that stamp changes. When the primary file is unreadable it
 * falls back to the ".bak" copy, and it writes through a temporary file swapped in with
 * File.Replace so the previous file becomes the backup. PluginRegistry scans plugin folders for
 * manifest.json, resolves plugins by id or alias, and keeps asset and entry paths inside the
 * plugin folder. It routes all config reads and writes, including an enabled map stored under a
 * reserved id, through one store, taking its own lock before the store's lock.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kebab.DalnoLor;

/// <summary>Durable writer/reader for kebab_config.json plugin settings.</summary>
internal sealed class PluginConfigFileStore
{
    private readonly string _path;
    private readonly string _backupPath;
    private readonly object _sync = new();
    private byte[]? _cachedBytes;
    private JsonDocument? _cachedDocument;
    /// <summary>
    /// Length and UTC write ticks of the primary file when the cache was filled; (-1,-1) means the
    /// file was absent and (-2,-2) means it could not be inspected. The cache is reused only while
    /// the current stamp equals this one.
    /// </summary>
    private (long Length, long LastWriteUtcTicks) _cachedStamp;

    internal PluginConfigFileStore(string path)
    {
        // Resolved once, so a later change of working directory cannot redirect reads and writes.
        _path = Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path)));
        _backupPath = _path + ".bak";
    }

    /// <summary>
    /// Returns a default JsonElement (ValueKind Undefined) when the file, "plugins_conf" or the
    /// entry is missing, so callers test ValueKind rather than null. A null id is looked up as the
    /// empty property name.
    /// </summary>
    internal JsonElement GetPluginConfig(string pluginId)
    {
        lock (_sync)
        {
            var root = LoadDocumentLocked().RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("plugins_conf", out var plugins)
                && plugins.ValueKind == JsonValueKind.Object
                && plugins.TryGetProperty(pluginId ?? "", out var value))
            {
                return value;
            }
        }
        return default;
    }

    internal void SetPluginConfig(string pluginId, JsonElement value)
    {
        if (string.IsNullOrWhiteSpace(pluginId)) throw new ArgumentException("plugin id is required", nameof(pluginId));
        lock (_sync)
        {
            // A fresh mutable tree parsed from the cached bytes, so editing it never alters the
            // cached immutable document.
            var root = LoadRootNodeLocked();
            if (root["plugins_conf"] is not JsonObject plugins)
            {
                plugins = new JsonObject();
                root["plugins_conf"] = plugins;
            }
            // Reparsing the raw text copies the value into a node detached from the caller's
            // document. Only this entry is replaced and the other plugins' entries are kept.
            plugins[pluginId] = JsonNode.Parse(value.GetRawText());
            SaveRootLocked(root);
        }
    }

    /// <summary>Returns a cached immutable document, revalidating by file stamp.
    /// Corrupt primary JSON restores the last known-good backup instead of
    /// silently presenting defaults and allowing the next save to erase user settings.</summary>
    private JsonDocument LoadDocumentLocked()
    {
        // Fast path: no reread while the file on disk still matches the stamp taken at caching
        // time.
        if (_cachedDocument is not null && CurrentStamp() == _cachedStamp) return _cachedDocument;

        var primary = TryReadDocument(_path, out var primaryDocument, out var primaryBytes, out var primaryError);
        if (primary == ReadState.Valid) return CacheLocked(primaryBytes!, primaryDocument!);

        var backup = TryReadDocument(_backupPath, out var backupDocument, out var backupBytes, out var backupError);
        if (backup == ReadState.Valid)
        {
            // The good backup is copied over the primary first, so later stamp checks and the next
            // save's File.Replace start from valid content.
            RestorePrimaryLocked(backupBytes!);
            return CacheLocked(backupBytes!, backupDocument!);
        }

        // Only a genuine first boot (both files absent) is an empty configuration.
        if (primary == ReadState.Missing && backup == ReadState.Missing)
        {
            var empty = "{}"u8.ToArray();
            return CacheLocked(empty, JsonDocument.Parse(empty));
        }

        // Reached when either file exists but neither is valid. For example, primary Invalid and
        // backup Missing throws here, and the exception also stops SetPluginConfig from
        // overwriting the damaged file.
        throw new InvalidDataException(
            $"plugin configuration is unreadable and has no known-good backup: {_path}; " +
            $"primary={primaryError ?? primary.ToString()}; backup={backupError ?? backup.ToString()}");
    }

    private JsonObject LoadRootNodeLocked()
    {
        LoadDocumentLocked();
        // LoadDocumentLocked has just filled _cachedBytes through CacheLocked, and every cached
        // document has an object root.
        var root = JsonNode.Parse(_cachedBytes!.AsSpan()) as JsonObject;
        return root ?? new JsonObject();
    }

    /// <summary>
    /// Missing means no file; Valid hands back the parsed document and its bytes; Invalid carries a
    /// message in error. Read I/O failures are not caught and reach the caller.
    /// </summary>
    private static ReadState TryReadDocument(string path, out JsonDocument? document, out byte[] bytes, out string error)
    {
        document = null;
        bytes = [];
        error = "";
        if (!File.Exists(path)) return ReadState.Missing;

        bytes = File.ReadAllBytes(path);
        try
        {
            var candidate = JsonDocument.Parse(bytes);
            // A well-formed non-object such as "[]" counts as Invalid, and its document is
            // disposed because nothing keeps it.
            if (candidate.RootElement.ValueKind == JsonValueKind.Object)
            {
                document = candidate;
                return ReadState.Valid;
            }
            candidate.Dispose();
            error = "root is not a JSON object";
        }
        catch (JsonException ex)
        {
            error = ex.Message;
        }
        return ReadState.Invalid;
    }

    private JsonDocument CacheLocked(byte[] bytes, JsonDocument document)
    {
        _cachedBytes = bytes;
        _cachedDocument = document;
        // The stamp is read after any write, so a save by this store does not trigger an immediate
        // reload.
        _cachedStamp = CurrentStamp();
        return document;
    }

    private void InvalidateLocked()
    {
        _cachedBytes = null;
        _cachedDocument = null;
        _cachedStamp = default;
    }

    private (long Length, long LastWriteUtcTicks) CurrentStamp()
    {
        try
        {
            var info = new FileInfo(_path);
            return info.Exists ? (info.Length, info.LastWriteTimeUtc.Ticks) : (-1L, -1L);
        }
        catch
        {
            return (-2L, -2L);
        }
    }

    private void SaveRootLocked(JsonObject root)
    {
        // The whole root is serialized; there is no partial update of the file.
        var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(JsonFile.Indented));
        var directory = Path.GetDirectoryName(_path);
        Directory.CreateDirectory(directory!);
        // Process id plus a GUID gives each attempt its own name, which WriteDurable needs because
        // it opens with CreateNew.
        var temporaryPath = TemporaryPath(_path);
        try
        {
            WriteDurable(temporaryPath, bytes);
            if (File.Exists(_path))
            {
                // In one call the temporary file becomes the primary and the old primary becomes
                // the .bak, so the backup holds the version before this save.
                File.Replace(temporaryPath, _path, _backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                // First save has no destination to use as rollback material.
                ReplaceWithDurableBytes(_backupPath, bytes);
                // On a first save the backup receives the same bytes, so a later corrupt primary
                // still has a valid fallback.
                File.Move(temporaryPath, _path);
            }
        }
        catch
        {
            // After a failed write the disk state is uncertain, so the cache is dropped and the
            // next read goes back to disk.
            InvalidateLocked();
            throw;
        }
        finally { TryDelete(temporaryPath); }
        // If the written bytes do not parse, the cache is cleared and the next load validates from
        // disk.
        try { CacheLocked(bytes, JsonDocument.Parse(bytes)); }
        catch { InvalidateLocked(); }
    }

    private void RestorePrimaryLocked(byte[] knownGoodBytes) => ReplaceWithDurableBytes(_path, knownGoodBytes);

    private static void ReplaceWithDurableBytes(string destination, byte[] bytes)
    {
        var temporary = TemporaryPath(destination);
        try
        {
            WriteDurable(temporary, bytes);
            if (File.Exists(destination))
            {
                // A null backup argument makes this a plain swap with no .bak produced.
                File.Replace(temporary, destination, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporary, destination);
            }
        }
        finally { TryDelete(temporary); }
    }

    private static void WriteDurable(string path, byte[] bytes)
    {
        // CreateNew fails if the temporary name already exists. WriteThrough together with
        // Flush(flushToDisk: true) pushes the bytes to the device before the caller renames the
        // file into place.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                          bufferSize: 64 * 1024, FileOptions.WriteThrough);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true);
    }

    private static string TemporaryPath(string destination)
        => destination + ".tmp." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N");

    private static void TryDelete(string path)
    {
        // Best-effort cleanup; after a successful move or replace the temporary file is gone and
        // this does nothing.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private enum ReadState { Missing, Valid, Invalid }
}

/// <summary>Loads manifest.json files from every plugin directory beneath the configured plugins root.</summary>
internal static class PluginRegistry
{
    private static readonly object _sync = new();
    /// <summary>
    /// Replaced as a whole by Reload; readers take a copy under the lock.
    /// </summary>
    private static List<PluginManifest> _manifests = new();
    /// <summary>
    /// Reserved plugins_conf key holding the enabled map read by IsEnabled and written by
    /// SetEnabled.
    /// </summary>
    private const string ControlConfigId = "_plugin-control";
    private static PluginConfigFileStore? _configStore;
    private static string _pluginsRoot = "", _configFile = "", _dataDir = "";

    public static void Init(string pluginsRoot, string dataDir)
    {
        lock (_sync)
        {
            _pluginsRoot = pluginsRoot;
            _dataDir = dataDir;
            _configFile = Path.Combine(dataDir, "kebab_config.json");
            // Runs before the store is built, so the store's first load already sees a migrated
            // file.
            MigrateLegacyConfigFile(dataDir, _configFile);
            _configStore = new PluginConfigFileStore(_configFile);
        }
        // Called after the lock is released; Reload takes the lock itself only for the swap.
        Reload();
    }

    /// <summary>One-time upgrade from a legacy data directory. The legacy config file
    /// is moved into place only when the main config is absent.</summary>
    private static void MigrateLegacyConfigFile(string dataDir, string configFile)
    {
        try
        {
            var legacy = Path.Combine(dataDir, "terminalman_config.json");
            // An existing main config is never overwritten, and move errors are ignored.
            if (File.Exists(legacy) && !File.Exists(configFile))
                File.Move(legacy, configFile);
        }
        catch { }
    }

    /// <summary>
    /// Builds new manifest objects, so a Status or Failure set earlier by MarkRuntimeStatus is not
    /// carried into the new list.
    /// </summary>
    public static void Reload()
    {
        var list = new List<PluginManifest>();
        if (!string.IsNullOrEmpty(_pluginsRoot) && Directory.Exists(_pluginsRoot))
        {
            foreach (var dir in Directory.EnumerateDirectories(_pluginsRoot))
            {
                var manifestPath = Path.Combine(dir, "manifest.json");
                if (!File.Exists(manifestPath)) continue;
                try
                {
                    var json = File.ReadAllText(manifestPath);
                    var manifest = JsonSerializer.Deserialize<PluginManifest>(json);
                    if (manifest == null) continue;
                    // A manifest without an id takes its folder name; for example, plugins/notes
                    // with no "Id" becomes "notes".
                    if (string.IsNullOrEmpty(manifest.Id)) manifest.Id = Path.GetFileName(dir);
                    manifest.PluginDir = dir;
                    list.Add(manifest);
                }
                catch { }
            }
        }
        lock (_sync) _manifests = list;
    }

    public static IEnumerable<PluginManifest> All()
    {
        // The list is copied, but the manifest objects are shared with the registry.
        lock (_sync) return _manifests.ToList();
    }

    /// <summary>
    /// Matches the id or any alias, ignoring case; the first manifest in scan order wins.
    /// </summary>
    public static PluginManifest? Resolve(string idOrAlias)
    {
        if (string.IsNullOrEmpty(idOrAlias)) return null;
        lock (_sync)
        {
            foreach (var m in _manifests)
            {
                if (string.Equals(m.Id, idOrAlias, StringComparison.OrdinalIgnoreCase)) return m;
                if (m.Aliases?.Any(a => string.Equals(a, idOrAlias, StringComparison.OrdinalIgnoreCase)) == true) return m;
            }
        }
        return null;
    }

    /// <summary>Updates a manifest's in-memory status from the loader.</summary>
    public static void MarkRuntimeStatus(string pluginId, string status, string failure = "")
    {
        if (string.IsNullOrWhiteSpace(pluginId)) return;
        lock (_sync)
        {
            var manifest = _manifests.FirstOrDefault(x => string.Equals(x.Id, pluginId, StringComparison.OrdinalIgnoreCase));
            if (manifest is null) return;
            // A blank status is recorded as "loaded".
            manifest.Status = string.IsNullOrWhiteSpace(status) ? "loaded" : status;
            manifest.Failure = failure ?? "";
        }
    }

    public static string? ResolvePluginAsset(PluginManifest? m, string subPath)
    {
        if (m == null || string.IsNullOrEmpty(subPath)) return null;
        // Leading slashes are dropped and forward slashes become the platform separator before the
        // path is resolved.
        var safe = subPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        var candidate = Path.Combine(m.PluginDir, "public", safe);
        var full = Path.GetFullPath(candidate);
        var publicDir = Path.GetFullPath(Path.Combine(m.PluginDir, "public"));
        // The separator appended to the prefix stops a sibling such as "public2" from passing. For
        // example, "../manifest.json" resolves to PluginDir/manifest.json, which lies outside
        // public, so the result is null.
        if (!full.StartsWith(publicDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, publicDir, StringComparison.OrdinalIgnoreCase))
            return null;
        // Only existing files are returned; a path to the folder itself still yields null here.
        return File.Exists(full) ? full : null;
    }

    public static string? ResolvePluginFile(PluginManifest? m, string entryRelative)
    {
        if (m == null || string.IsNullOrEmpty(entryRelative)) return null;
        var safe = entryRelative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        var candidate = Path.Combine(m.PluginDir, safe);
        var full = Path.GetFullPath(candidate);
        var root = Path.GetFullPath(m.PluginDir);
        // Unlike asset lookup, the plugin folder itself is not accepted, only paths beneath it.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return File.Exists(full) ? full : null;
    }

    /// <summary>Returns the saved config for one plugin from kebab_config.json under "plugins_conf".</summary>
    public static JsonElement GetPluginConfig(string pluginId)
    {
        lock (_sync)
        {
            return ConfigStoreLocked().GetPluginConfig(pluginId);
        }
    }

    private sealed class PluginControlState
    {
        [System.Text.Json.Serialization.JsonPropertyName("enabled")]
        public Dictionary<string, bool> Enabled { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>User-selected loader state. Missing/corrupt state defaults to enabled
    /// so adding this control never hides an existing plugin accidentally.</summary>
    public static bool IsEnabled(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId)) return false;
        lock (_sync)
        {
            try
            {
                var element = ConfigStoreLocked().GetPluginConfig(ControlConfigId);
                // A missing or non-object control entry yields a null state.
                var state = element.ValueKind == JsonValueKind.Object
                    ? JsonSerializer.Deserialize<PluginControlState>(element.GetRawText()) : null;
                // A plugin is disabled only by an explicit false. With {"enabled":{"foo":false}},
                // "foo" gives false and any id absent from the map gives true.
                return state?.Enabled is null || !state.Enabled.TryGetValue(pluginId, out var enabled) || enabled;
            }
            catch { return true; }
        }
    }

    public static void SetEnabled(string pluginId, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(pluginId)) throw new ArgumentException("plugin id required", nameof(pluginId));
        lock (_sync)
        {
            PluginControlState? state;
            try
            {
                var element = ConfigStoreLocked().GetPluginConfig(ControlConfigId);
                state = element.ValueKind == JsonValueKind.Object
                    ? JsonSerializer.Deserialize<PluginControlState>(element.GetRawText()) : null;
            }
            catch { state = null; }
            // A missing or corrupt control entry is rebuilt from an empty map, so other plugins'
            // earlier flags can be lost in that case.
            state ??= new();
            state.Enabled ??= new(StringComparer.OrdinalIgnoreCase);
            // The trimmed id is the stored key.
            state.Enabled[pluginId.Trim()] = enabled;
            // Clone copies the element out of the document, which is disposed when this block
            // ends.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(state));
            ConfigStoreLocked().SetPluginConfig(ControlConfigId, document.RootElement.Clone());
        }
    }

    /// <summary>Replaces only the requested plugins_conf entry, then writes the file atomically.</summary>
    public static void SetPluginConfig(string pluginId, JsonElement value)
    {
        lock (_sync) ConfigStoreLocked().SetPluginConfig(pluginId, value);
    }

    /// <summary>
    /// Builds the store lazily when Init has not run, falling back to Config.DataDir when no data
    /// directory was set.
    /// </summary>
    private static PluginConfigFileStore ConfigStoreLocked()
    {
        var store = _configStore;
        if (store is null)
        {
            store = new PluginConfigFileStore(string.IsNullOrWhiteSpace(_configFile)
                ? Path.Combine(string.IsNullOrWhiteSpace(_dataDir) ? Config.DataDir : _dataDir, "kebab_config.json")
                : _configFile);
            _configStore = store;
        }
        return store;
    }
}
