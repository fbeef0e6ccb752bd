/*
 * Serves the proxy-settings HTTP routes and keeps the per-cockpit store in _byCockpit, loaded by
 * Init from cockpit-proxies.json. TryHandle answers GET with a snapshot. For POST it merges the
 * body onto a clone of the stored config, validates it, and saves only when the result differs
 * from what is stored. Sync guards the dictionary, and configs are cloned going in and out so no
 * caller holds a live stored object. Proxy text may be a URL or a curl-style command line, which
 * ApplyProxyText splits into scheme, host, port and credentials.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

// Per-cockpit outbound-proxy settings for browser cockpits. Each cockpit's
// config is stored in cockpit-proxies.json and handed to its browser process
// through environment variables.
internal static partial class CockpitProxySettings
{
    /// <summary>
    /// On GET this route lists every cockpit; on POST it needs a cockpitId in the body.
    /// </summary>
    private const string AggregateApiPath = "/api/settings/proxy";
    /// <summary>
    /// A per-cockpit route is prefix + escaped id + suffix, e.g.
    /// /api/core/cockpit-browser/main/proxy.
    /// </summary>
    private const string CockpitApiPrefix = "/api/core/cockpit-browser/";
    private const string CockpitApiSuffix = "/proxy";
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };
    private static string _path = "";
    /// <summary>
    /// Keys compare ignoring case, so the ids Main and main share one config.
    /// </summary>
    private static Dictionary<string, CockpitProxyConfig> _byCockpit = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Regex ProxyFlagPattern = new(@"(?:^|\s)(?:-x|--proxy|--preproxy)(?:[=\s]+)(""[^""]*""|'[^']*'|\S+)");
    /// <summary>
    /// Same pattern for -U / --proxy-user, whose value is user or user:password.
    /// </summary>
    private static readonly Regex ProxyUserFlagPattern = new(@"(?:^|\s)(?:-U|--proxy-user)(?:[=\s]+)(""[^""]*""|'[^']*'|\S+)");

    /// <summary>
    /// Must run before any route is served, since Save writes to _path; a missing or unreadable
    /// file leaves an empty store.
    /// </summary>
    public static void Init(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, "cockpit-proxies.json");
        lock (Sync) _byCockpit = Load();
    }

    public static bool TryHandle(HTTPCtx ctx)
    {
        string path = ctx.Request.LocalPath ?? "";
        string cockpitIdFromPath = ParseCockpitApiPath(path);
        bool aggregateApi = string.Equals(path, AggregateApiPath, StringComparison.OrdinalIgnoreCase);
        // Any other path returns false so the caller can try other handlers; every matched path
        // returns true, even when it answers with an error.
        if (cockpitIdFromPath == null && !aggregateApi) return false;
        string method = ctx.Request.Method ?? "GET";
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            WriteJson(ctx.Response, 200, cockpitIdFromPath == null ? AggregateResponse() : SnapshotResponse(cockpitIdFromPath));
            return true;
        }
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            WriteJson(ctx.Response, 405, new { ok = false, error = "method_not_allowed", allow = new[] { "GET", "POST" } });
            return true;
        }
        try
        {
            // A missing or empty body fails to parse and becomes 400 invalid_json.
            using var doc = JsonDocument.Parse(ctx.Request.Body ?? Array.Empty<byte>());
            var root = doc.RootElement;
            // An id taken from the path takes precedence; the body's cockpitId is read only on the
            // aggregate route.
            string cockpitId = cockpitIdFromPath;
            if (cockpitId == null)
            {
                if (!root.TryGetProperty("cockpitId", out var cid) || cid.ValueKind != JsonValueKind.String)
                    throw new ArgumentException("cockpitId is required; proxy settings are scoped to one cockpit");
                cockpitId = (cid.GetString() ?? "").Trim();
            }
            ValidateCockpitId(cockpitId);
            CockpitProxyConfig next;
            // Starting from a clone of the stored config means fields absent from the body keep
            // their stored values; an unknown id starts from defaults.
            lock (Sync) next = _byCockpit.TryGetValue(cockpitId, out var existing)
                ? Clone(existing) : new CockpitProxyConfig();
            ApplyRequest(root, next);
            // With allowDisabledIncomplete false, an enabled config needs a host and a port in
            // 1..65535, and a disabled one still needs a port in 0..65535.
            Validate(next, false);
            bool changed;
            lock (Sync)
            {
                // The comparison runs again under the lock, so the timestamp and the file change
                // only on a real difference; the first post for a new id always counts as a
                // change.
                changed = !_byCockpit.TryGetValue(cockpitId, out var old) || !Equivalent(old, next);
                if (changed)
                {
                    next.UpdatedAt = DateTime.UtcNow.ToString("O");
                    // A clone is stored so later use of next cannot reach the stored entry; Save
                    // runs inside the lock so two posts never write the file at once.
                    _byCockpit[cockpitId] = Clone(next);
                    Save();
                }
            }
            bool restart = ReadRestart(root);
            // Restarts only when something changed and the body did not opt out; SafeRestart
            // yields 0 when no hook is set or the hook throws.
            int restarted = changed && restart ? SafeRestart(cockpitId) : 0;
            WriteJson(ctx.Response, 200, SnapshotResponse(cockpitId, changed, restart, restarted));
        }
        catch (JsonException ex) { WriteJson(ctx.Response, 400, new { ok = false, error = "invalid_json", detail = ex.Message }); }
        catch (ArgumentException ex) { WriteJson(ctx.Response, 400, new { ok = false, error = "invalid_proxy_settings", detail = ex.Message }); }
        catch (Exception ex) { WriteJson(ctx.Response, 500, new { ok = false, error = "proxy_settings_save_failed", detail = ex.Message }); }
        return true;
    }

    /// <summary>
    /// Merges only the properties present in the body. Order matters: proxy text first sets scheme,
    /// host, port and credentials, then explicit scheme, host, port, username and password fields
    /// override it, and clearPassword wins over password.
    /// </summary>
    private static void ApplyRequest(JsonElement root, CockpitProxyConfig next)
    {
        if (root.TryGetProperty("enabled", out var enabled))
        {
            if (enabled.ValueKind != JsonValueKind.True && enabled.ValueKind != JsonValueKind.False)
                throw new ArgumentException("enabled must be boolean");
            next.Enabled = enabled.GetBoolean();
        }
        // Each of these fields may hold a proxy URL or a shell command line
        // carrying a -x / --proxy value; the first one present is used.
        foreach (string field in new[] { "url", "proxyUrl", "curl", "command" })
        {
            // A non-string value is skipped and the next field name is tried.
            if (root.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String)
            {
                ApplyProxyText(value.GetString(), next);
                break;
            }
        }
        if (root.TryGetProperty("scheme", out var scheme) && scheme.ValueKind == JsonValueKind.String)
            next.Scheme = (scheme.GetString() ?? "").Trim().ToLowerInvariant();
        if (root.TryGetProperty("host", out var host) && host.ValueKind == JsonValueKind.String)
            next.Host = (host.GetString() ?? "").Trim();
        if (root.TryGetProperty("port", out var port))
        {
            // Rejects strings and non-integer numbers such as 8080.5.
            if (port.ValueKind != JsonValueKind.Number || !port.TryGetInt32(out int parsedPort)) throw new ArgumentException("port must be an integer");
            next.Port = parsedPort;
        }
        // null clears the username; any other non-string throws.
        if (root.TryGetProperty("username", out var username))
            next.Username = username.ValueKind == JsonValueKind.Null ? "" : ReadString(username, "username");
        if (root.TryGetProperty("password", out var password))
            next.Password = password.ValueKind == JsonValueKind.Null ? "" : ReadString(password, "password");
        if (root.TryGetProperty("clearPassword", out var clear) && clear.ValueKind == JsonValueKind.True)
            next.Password = "";
        // A bypassList in the body replaces the whole stored list rather than adding to it.
        if (root.TryGetProperty("bypassList", out var bypass))
            next.BypassList = ParseBypassList(bypass);
    }

    /// <summary>
    /// Removes one pair of matching outer quotes, e.g. 'h:1' → h:1; a lone or mismatched quote
    /// stays.
    /// </summary>
    private static string Unquote(string value)
    {
        string v = (value ?? "").Trim();
        if (v.Length >= 2 && (v[0] == '"' || v[0] == '\'') && v[v.Length - 1] == v[0]) v = v[1..^1];
        return v.Trim();
    }

    // Accepts a bare proxy URL / host:port, or a whole shell command line
    // (curl ...) and pulls the -x / --proxy / --preproxy value out of it.
    private static void ApplyProxyText(string raw, CockpitProxyConfig next)
    {
        string text = (raw ?? "").Trim();
        // Empty text turns the proxy off and clears host, port and credentials, but keeps the
        // scheme and the bypass list.
        if (text.Length == 0)
        {
            next.Host = "";
            next.Port = 0;
            next.Username = "";
            next.Password = "";
            next.Enabled = false;
            return;
        }
        // When no flag matches, Groups[1].Value is empty rather than null, so the Length checks
        // below work.
        string value = Unquote(ProxyFlagPattern.Match(text).Groups[1].Value);
        string userValue = Unquote(ProxyUserFlagPattern.Match(text).Groups[1].Value);
        bool userEncoded = false;
        if (value.Length == 0)
        {
            // Text with a space but no proxy flag is rejected rather than read as a host.
            if (text.IndexOf(' ') >= 0)
                throw new ArgumentException("that looks like a command line but has no --proxy/-x in it");
            value = Unquote(text);
        }
        string scheme = "http";
        int schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd > 0) { scheme = value.Substring(0, schemeEnd).ToLowerInvariant(); value = value[(schemeEnd + 3)..]; }
        // Drops surrounding slashes and any path, e.g. h:8080/x/ becomes h:8080.
        value = value.Trim('/');
        int pathStart = value.IndexOf('/');
        if (pathStart >= 0) value = value[..pathStart];
        // Splitting at the last '@' lets the user part contain '@', e.g. user:p@ss@h:1 gives user
        // part user:p@ss and host h:1.
        int at = value.LastIndexOf('@');
        if (at >= 0)
        {
            // Credentials in the URL are used only when no -U value was given, and are
            // percent-decoded later; the @ part is stripped from the host either way.
            if (userValue.Length == 0) { userValue = value[..at]; userEncoded = true; }
            value = value[(at + 1)..];
        }
        int port = 0;
        int colon = value.LastIndexOf(':');
        // The port colon must come after any ']', so [::1]:8080 splits into [::1] and 8080, while
        // a bare [::1] keeps all its colons.
        if (colon >= 0 && colon > value.LastIndexOf(']'))
        {
            // A non-numeric or out-of-range port throws, e.g. h:99999.
            if (!int.TryParse(value[(colon + 1)..], out port) || port < 1 || port > 65535)
                throw new ArgumentException("'" + value[(colon + 1)..] + "' is not a port number");
            value = value[..colon];
        }
        // Every socks variant collapses to socks5.
        string normalizedScheme = scheme switch
        {
            "http" => "http",
            "https" => "https",
            "socks" or "socks5" or "socks4" or "socks5h" or "socks4a" => "socks5",
            _ => throw new ArgumentException("proxy scheme '" + scheme + "' is not supported; use http, https or socks5")
        };
        next.Scheme = normalizedScheme;
        next.Host = value.Trim('[', ']');
        if (next.Host.Length == 0) throw new ArgumentException("no proxy host in that string");
        next.Port = port > 0 ? port : (next.Scheme == "https" ? 443 : 1080);
        if (userValue.Length == 0) { next.Username = ""; next.Password = ""; }
        else
        {
            // Splits at the first colon, so a password may contain colons; a user part with no
            // colon sets the username and leaves the password as it was.
            int userColon = userValue.IndexOf(':');
            string user = userColon < 0 ? userValue : userValue[..userColon];
            next.Username = userEncoded ? Uri.UnescapeDataString(user) : user;
            if (userColon >= 0)
            {
                string pwd = userValue[(userColon + 1)..];
                next.Password = userEncoded ? Uri.UnescapeDataString(pwd) : pwd;
            }
        }
    }

    private static string BuildProxyUrl(CockpitProxyConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.Host)) return "";
        // Any colon in the host is taken as IPv6 and gets brackets, e.g. ::1 → [::1].
        string host = config.Host.Contains(':') ? "[" + config.Host + "]" : config.Host;
        // Only the escaped username goes into the URL; the password is never included, so the URL
        // shown in responses omits it.
        string auth = string.IsNullOrEmpty(config.Username) ? "" : Uri.EscapeDataString(config.Username) + "@";
        return $"{config.Scheme}://{auth}{host}:{config.Port}";
    }

    private static bool ReadRestart(JsonElement root)
    {
        // Restart is on by default; set restartCockpit / restartCockpits to
        // false to skip it.
        if (root.TryGetProperty("restartCockpit", out var one) && one.ValueKind == JsonValueKind.False) return false;
        // Only a JSON false disables the restart; any other value, including the string "false",
        // keeps it on.
        return !(root.TryGetProperty("restartCockpits", out var all) && all.ValueKind == JsonValueKind.False);
    }

    /// <summary>
    /// Any read, parse or validation failure discards the whole file and returns an empty store,
    /// not a partial one.
    /// </summary>
    private static Dictionary<string, CockpitProxyConfig> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new Dictionary<string, CockpitProxyConfig>(StringComparer.OrdinalIgnoreCase);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, CockpitProxyConfig>>(File.ReadAllText(_path), JsonOptions)
                ?? new Dictionary<string, CockpitProxyConfig>();
            var normalized = new Dictionary<string, CockpitProxyConfig>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in loaded)
            {
                // Entries are validated with allowDisabledIncomplete true, so a disabled entry
                // skips the port range check.
                ValidateCockpitId(entry.Key);
                var config = entry.Value ?? new CockpitProxyConfig();
                config.BypassList ??= new List<string>();
                Validate(config, true);
                // The deserialized dictionary is rebuilt with a case-insensitive comparer; if two
                // keys differ only in case, the later one wins.
                normalized[entry.Key] = Clone(config);
            }
            return normalized;
        }
        catch { return new Dictionary<string, CockpitProxyConfig>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// The full text goes to a .tmp file that then replaces the target, so the target is
    /// overwritten only after the write completes. Callers hold Sync.
    /// </summary>
    private static void Save()
    {
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_byCockpit, JsonOptions));
        File.Move(tmp, _path, true);
    }

    /// <summary>
    /// Shape rules always apply. The completeness rules (host and port range) depend on Enabled,
    /// and a disabled config with allowDisabledIncomplete true skips them.
    /// </summary>
    private static void Validate(CockpitProxyConfig config, bool allowDisabledIncomplete = false)
    {
        if (config.Scheme != "http" && config.Scheme != "https" && config.Scheme != "socks5")
            throw new ArgumentException("scheme must be http, https, or socks5");
        if (config.Host.Length > 255 || config.Host.Any(char.IsWhiteSpace) || config.Host.Contains('/') || config.Host.Contains("://"))
            throw new ArgumentException("host must be a hostname or IP address without a URL scheme");
        if (config.Username.Length > 512 || config.Password.Length > 2048)
            throw new ArgumentException("proxy credentials are too long");
        if (config.BypassList.Count > 128 || config.BypassList.Any(item => item.Length > 512))
            throw new ArgumentException("bypassList is too large");
        // This check runs before the Enabled check, so even a disabled socks5 config may not carry
        // a username or password.
        if (config.Scheme == "socks5" && (!string.IsNullOrEmpty(config.Username) || !string.IsNullOrEmpty(config.Password)))
            throw new ArgumentException("Chromium does not support authenticated SOCKS5 proxy settings; use an unauthenticated SOCKS5 endpoint or HTTP/HTTPS proxy");
        if (!config.Enabled && allowDisabledIncomplete) return;
        if (config.Enabled && string.IsNullOrWhiteSpace(config.Host)) throw new ArgumentException("host is required when enabled");
        if (config.Enabled) { if (config.Port < 1 || config.Port > 65535) throw new ArgumentException("port must be 1..65535 when enabled"); }
        // A disabled config may keep port 0, which is what clearing the proxy text sets.
        if (!config.Enabled) { if (config.Port < 0 || config.Port > 65535) throw new ArgumentException("port must be 0..65535"); }
    }

    /// <summary>
    /// Accepts an array, or a string split on commas, semicolons or line breaks; entries are
    /// trimmed, blanks dropped and case-insensitive duplicates removed, keeping the first, e.g.
    /// "a.com; A.com,,b" → [a.com, b].
    /// </summary>
    private static List<string> ParseBypassList(JsonElement element)
    {
        IEnumerable<string> values = element.ValueKind switch
        {
            JsonValueKind.Array => element.EnumerateArray().Select(item => ReadString(item, "bypassList item")),
            JsonValueKind.String => (element.GetString() ?? "").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
            JsonValueKind.Null => Array.Empty<string>(),
            _ => throw new ArgumentException("bypassList must be an array of strings or a comma/newline-delimited string")
        };
        return values.Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.String) throw new ArgumentException(name + " must be a string");
        return element.GetString() ?? "";
    }

    /// <summary>
    /// The returned count feeds restartedBrowserCockpits, which is true only for exactly 1.
    /// </summary>
    private static int SafeRestart(string cockpitId)
    {
        try { return RestartBrowserCockpit?.Invoke(cockpitId) ?? 0; } catch { return 0; }
    }

    /// <summary>
    /// Compares every stored field except UpdatedAt. Bypass entries compare in order and ignoring
    /// case, so a case-only edit to the list is not a change, while host and credentials compare
    /// exactly.
    /// </summary>
    private static bool Equivalent(CockpitProxyConfig left, CockpitProxyConfig right)
    {
        return left.Enabled == right.Enabled && left.Scheme == right.Scheme && left.Host == right.Host && left.Port == right.Port
            && left.Username == right.Username && left.Password == right.Password
            && left.BypassList.SequenceEqual(right.BypassList, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deep copy with nulls replaced by defaults; the list is copied so edits never reach a stored
    /// config.
    /// </summary>
    private static CockpitProxyConfig Clone(CockpitProxyConfig source) => new()
    {
        Enabled = source.Enabled, Scheme = source.Scheme ?? "http", Host = source.Host ?? "", Port = source.Port,
        Username = source.Username ?? "", Password = source.Password ?? "",
        BypassList = new List<string>(source.BypassList ?? new List<string>()), UpdatedAt = source.UpdatedAt ?? ""
    };
}
