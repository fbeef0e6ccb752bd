/*
 * Connects the per-cockpit proxy store to the rest of the process and shapes its JSON replies.
 * ApplyEnvironment copies one cockpit's config into a child process environment. The two response
 * builders clone configs under Sync and never output a password. ParseCockpitApiPath and
 * ValidateCockpitId decide which paths and ids the routes accept. RestartBrowserCockpit is set
 * from outside; while it is null, changes are still saved but no cockpit restarts.
 */
using Kebab.Shared.Cockpits.Browser;
using static Kebab.DalnoLor.KebabHttp;

namespace Kebab.DalnoLor;

internal static partial class CockpitProxySettings
{
    /// <summary>
    /// Takes a cockpit id and returns a count; SafeRestart treats a null hook or a throw as 0.
    /// </summary>
    public static Func<string, int> RestartBrowserCockpit { get; set; }
    public static void ApplyEnvironment(string cockpitId, IDictionary<string, string> environment)
    {
        CockpitProxyConfig config;
        // A blank or unknown id gets a default disabled config, so all seven variables are always
        // written.
        lock (Sync) config = !string.IsNullOrWhiteSpace(cockpitId) && _byCockpit.TryGetValue(cockpitId, out var existing)
            ? Clone(existing) : new CockpitProxyConfig();
        environment["KEBAB_COCKPIT_PROXY_ENABLED"] = config.Enabled ? "1" : "0";
        environment["KEBAB_COCKPIT_PROXY_SCHEME"] = config.Scheme ?? "http";
        environment["KEBAB_COCKPIT_PROXY_HOST"] = config.Host ?? "";
        // Port 0 is written as an empty string rather than "0".
        environment["KEBAB_COCKPIT_PROXY_PORT"] = config.Port > 0 ? config.Port.ToString() : "";
        environment["KEBAB_COCKPIT_PROXY_USERNAME"] = config.Username ?? "";
        environment["KEBAB_COCKPIT_PROXY_PASSWORD"] = config.Password ?? "";
        // Bypass entries are joined with ';', e.g. [a.com, b] → a.com;b.
        environment["KEBAB_COCKPIT_PROXY_BYPASS"] = string.Join(';', config.BypassList ?? new List<string>());
    }

    private static object SnapshotResponse(string cockpitId, bool changed = false, bool restartRequested = false, int restarted = 0)
    {
        CockpitProxyConfig config;
        // An unknown id still answers ok with a default, disabled config.
        lock (Sync) config = _byCockpit.TryGetValue(cockpitId, out var existing) ? Clone(existing) : new CockpitProxyConfig();
        // restartRequired reports whether this call changed anything; restartedBrowserCockpits is
        // true only when the hook returned exactly 1.
        return new
        {
            ok = true, scope = "cockpit", cockpitId, proxy = PublicProxy(config),
            restartRequired = changed, restartRequested, restartedBrowserCockpits = restarted == 1,
            endpoint = CockpitApiPrefix + Uri.EscapeDataString(cockpitId) + CockpitApiSuffix,
            note = "this browser cockpit outbound HTTP(S) only",
            crossCockpitOverrideable = true, v2AccessTokenRequired = false
        };
    }

    private static object AggregateResponse()
    {
        KeyValuePair<string, CockpitProxyConfig>[] copy;
        // Copies under the lock, then sorts and shapes the copies outside it.
        lock (Sync) copy = _byCockpit.Select(pair => new KeyValuePair<string, CockpitProxyConfig>(pair.Key, Clone(pair.Value))).ToArray();
        return new
        {
            ok = true, scope = "per-cockpit", endpointPattern = CockpitApiPrefix + "{cockpitId}" + CockpitApiSuffix,
            cockpits = copy.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                           .Select(pair => new { cockpitId = pair.Key, proxy = PublicProxy(pair.Value) })
                           .ToArray(),
            legacyAggregateWriteIgnored = true
        };
    }

    /// <summary>
    /// The password itself is never included; only hasPassword tells whether one is set.
    /// </summary>
    private static object PublicProxy(CockpitProxyConfig config) => new {
        enabled = config.Enabled, scheme = config.Scheme, host = config.Host, port = config.Port,
        username = config.Username, proxyUrl = BuildProxyUrl(config), hasPassword = !string.IsNullOrEmpty(config.Password),
        bypassList = config.BypassList, updatedAt = config.UpdatedAt };

    /// <summary>
    /// Returns null rather than throwing when a path does not fit prefix/id/suffix or the decoded
    /// id fails validation, e.g. /api/core/cockpit-browser/my%2Did/proxy gives my-id. An escaped
    /// %2F decodes to '/' and is rejected.
    /// </summary>
    private static string ParseCockpitApiPath(string path)
    {
        if (!path.StartsWith(CockpitApiPrefix, StringComparison.OrdinalIgnoreCase) || !path.EndsWith(CockpitApiSuffix, StringComparison.OrdinalIgnoreCase))
            return null;
        string raw = path.Substring(CockpitApiPrefix.Length, path.Length - CockpitApiPrefix.Length - CockpitApiSuffix.Length).Trim('/');
        if (raw.Length == 0 || raw.Contains('/')) return null;
        try { string id = Uri.UnescapeDataString(raw); ValidateCockpitId(id); return id; }
        catch { return null; }
    }

    /// <summary>
    /// Allows letters, digits, '-', '.' and '_', up to 160 characters; char.IsLetterOrDigit also
    /// accepts non-ASCII letters.
    /// </summary>
    private static void ValidateCockpitId(string cockpitId)
    {
        if (string.IsNullOrWhiteSpace(cockpitId) || cockpitId.Length > 160 || cockpitId.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_')))
            throw new ArgumentException("cockpitId contains unsupported characters");
    }
}
