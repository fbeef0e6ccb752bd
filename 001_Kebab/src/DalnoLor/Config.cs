/*
 * Loads config.json from the application base directory once, on first access, and serves every
 * setting from that cached KebabConfig for the life of the process, so later edits to the file are
 * not seen. A missing file is written out with defaults. A file that cannot be read or parsed logs
 * a warning to stderr and falls back to defaults without being overwritten. Path settings are
 * resolved against the base directory.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Kebab.DalnoLor;

/// <summary>
/// Loader for config.json next to the executable; writes defaults when missing.
/// Keys camelCase.
/// </summary>
internal static class Config
{
    /// <summary>
    /// Null until the first Ensure and never reset afterwards.
    /// </summary>
    private static KebabConfig? _instance;
    private static string? _path;
    private static readonly object _lock = new();
    /// <summary>
    /// Used only to write the default file; Parse reads with default options and relies on the
    /// JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };
    public static string ConfigPath { get { Ensure(); return _path!; } }
    public static int Port => Get().Port;

    /// <summary>Effective bind host; empty or unset → "127.0.0.1" (loopback).</summary>
    public static string BindHost
    {
        get
        {
            string h = Get().BindHost;
            // Whitespace counts as unset, and other values are trimmed; a file without the key
            // gets "*" from Parse, so loopback applies only when the key is present but blank.
            return !string.IsNullOrWhiteSpace(h) ? h.Trim() : "127.0.0.1";
        }
    }

    public static string DataDir => ResolvePath(Get().DataDir);
    public static string PluginsRoot => ResolvePath(Get().PluginsRoot);
    public static string Token => Get().Token ?? "";
    public static int BrokerEmptyExitMs => Get().BrokerEmptyExitMs;
    public static bool AspNetEnabled => Get().AspNetEnabled;

    public static int AspNetPort => Get().AspNetPort;
    public static bool NudgeTrace => Get().NudgeTrace;
    public static string DefaultUser => Get().DefaultUser ?? "";
    public static string DefaultPass => Get().DefaultPass ?? "";

    public static string FrontendDir => Get().FrontendDir ?? "";

    public static KebabConfig Get() { Ensure(); return _instance!; }

    /// <summary>
    /// Double-checked locking: the outer check skips the lock once loading is done, and the inner
    /// check keeps two threads from both loading.
    /// </summary>
    private static void Ensure()
    {
        if (_instance != null) return;
        lock (_lock)
        {
            if (_instance != null) return;
            _path = ResolveConfigPath();
            _instance = LoadOrCreate(_path);
        }
    }

    private static string ResolveConfigPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "config.json");
    }

    private static KebabConfig LoadOrCreate(string path)
    {
        // If writing the default file fails, a warning is logged but the defaults are still
        // returned, so the next start tries to write it again.
        if (!File.Exists(path))
        {
            var fresh = new KebabConfig();
            try
            {
                File.WriteAllText(path, JsonSerializer.Serialize(fresh, _serializerOptions));
                Console.WriteLine($"[dalnolor] wrote default config.json at {path}");
            }
            catch (Exception ex)
            {
                Warn($"could not write default config.json at {path}: {ex.Message}");
            }

            return fresh;
        }

        try
        {
            string json = File.ReadAllText(path);
            KebabConfig? parsed = Parse(json);

            if (parsed != null)
            {
                return parsed;
            }

            Warn($"config.json at {path} parsed to null; using defaults");
        }
        catch (Exception ex)
        {
            Warn($"failed to parse config.json at {path}: {ex.Message}; using defaults");
        }

        return new KebabConfig();
    }

    private static KebabConfig? Parse(string json)
    {
        // Returns null for a JSON null literal; invalid JSON throws and is caught in LoadOrCreate.
        KebabConfig? c = JsonSerializer.Deserialize<KebabConfig>(json);
        if (c == null)
        {
            return null;
        }

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (!doc.RootElement.TryGetProperty("bindHost", out _))
            {
                c.BindHost = "*";
            }
        }

        return c;
    }

    /// <summary>Test-only: parse the exact same JSON the config loader uses,
    /// including the "*" backward-compat bind override.</summary>
    internal static KebabConfig? InternalParseForTest(string json) => Parse(json);

    private static void Warn(string msg)
    {
        Console.Error.WriteLine("[dalnolor] warning: " + msg);
    }

    /// <summary>
    /// Example: "data" becomes the full path of &lt;base&gt;/data, a rooted path is kept as it is,
    /// and null or empty falls back to &lt;base&gt;/data.
    /// </summary>
    private static string ResolvePath(string? p)
    {
        if (!string.IsNullOrEmpty(p))
        {
            return Path.IsPathRooted(p)
                ? p
                : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, p));
        }

        return Path.Combine(AppContext.BaseDirectory, "data");
    }
}
