/*
 * Relays broker requests to an upstream HTTP API and keeps a registry of PTY relays, one per
 * instance. OptionsFrom resolves the API base, bearer token and cookie from the request body
 * first, then the query, then the environment. ToServerPath and ForwardQuery turn the incoming
 * route and query into the upstream path and query string. SendAsync sends through one shared
 * HttpClient after removing broker-only control fields. TinyboxElvitiaPtyRelays keeps the live
 * relay for each instance id in a concurrent dictionary and stops any relay it replaces.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kebab.Broker.Tinybox;

internal sealed class TinyboxElvitiaOptions
{
    public string ApiBase { get; set; } = "";
    public string AuthToken { get; set; } = "";
    public string Cookie { get; set; } = "";
}

internal sealed class TinyboxElvitiaResponse
{
    public int StatusCode { get; set; }
    public string Body { get; set; } = "{}";
}

internal static class TinyboxElvitiaClient
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    // Control fields Tinybox/broker-internal; never forwarded to the upstream.
    private static readonly HashSet<string> ControlFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "api_base","apiBase","elvitia_api_base","elvitiaApiBase",
        "auth_token","authToken","elvitia_token","elvitiaToken","cookie",
        "keep_alive","keepAlive"
    };

    public static TinyboxElvitiaOptions OptionsFrom(NameValueCollection query, JsonElement body)
    {
        string Body(string[] names) => body.StringProperty(names);
        // Returns the first non-whitespace value among the names, in list order, or an empty
        // string when the query is null or nothing matches.
        string Query(string[] names)
        {
            foreach (var name in names)
            {
                var v = query?[name];
                if (!string.IsNullOrWhiteSpace(v)) return v!;
            }
            return "";
        }

        var configuredApiBase = Environment.GetEnvironmentVariable("KEBAB_ELVITIA_API_BASE");
        if (string.IsNullOrWhiteSpace(configuredApiBase)) configuredApiBase = "https://api.example/api";

        var apiBase = Body(new[] { "api_base", "apiBase", "elvitia_api_base", "elvitiaApiBase" });
        // The query name list is shorter than the body list, so elvitia_api_base is honoured only
        // in the body.
        if (string.IsNullOrWhiteSpace(apiBase)) apiBase = Query(new[] { "api_base", "apiBase", "elvitiaApiBase" });
        if (string.IsNullOrWhiteSpace(apiBase)) apiBase = configuredApiBase;

        // Credentials from the environment belong to the configured API base only.
        var usesConfiguredApiBase = string.Equals(
            apiBase.TrimEnd('/'), configuredApiBase.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        var token = Body(new[] { "auth_token", "authToken", "elvitia_token", "elvitiaToken" });
        if (string.IsNullOrWhiteSpace(token)) token = Query(new[] { "elvitiaToken", "authToken", "auth_token" });
        if (string.IsNullOrWhiteSpace(token) && usesConfiguredApiBase) token = Environment.GetEnvironmentVariable("KEBAB_ELVITIA_AUTH_TOKEN");

        var cookie = Body(new[] { "cookie" });
        if (string.IsNullOrWhiteSpace(cookie)) cookie = Query(new[] { "cookie" });
        if (string.IsNullOrWhiteSpace(cookie) && usesConfiguredApiBase) cookie = Environment.GetEnvironmentVariable("KEBAB_ELVITIA_COOKIE");

        // The environment lookups can return null, hence the coalescing. ApiBase is stored without
        // a trailing slash so a path starting with one can be appended.
        return new TinyboxElvitiaOptions
        {
            ApiBase = apiBase.TrimEnd('/'),
            AuthToken = token ?? "",
            Cookie = cookie ?? "",
        };
    }

    // /elvitia/classes → /agents/tinybox/classes ; /elvitia/offer → /agents/tinybox/offers
    public static string ToServerPath(string elvitiaRoute)
    {
        // The prefix match is ordinal and case-sensitive. A route without the prefix is appended
        // as is, so "/status" becomes "/agents/tinybox/status".
        var rest = elvitiaRoute.StartsWith("/elvitia", StringComparison.Ordinal)
            ? elvitiaRoute.Substring("/elvitia".Length)
            : elvitiaRoute;
        if (rest == "" || rest == "/") rest = "/classes";
        // The singular offer and recruit routes map to plural upstream paths.
        if (rest == "/offer") rest = "/offers";
        if (rest == "/recruit") rest = "/recruits";
        return "/agents/tinybox" + rest;
    }

    /// <summary>
    /// Drops blank keys, "token" and every control field, and gives each value of a repeated key
    /// its own pair. For example, a=1&amp;a=2&amp;token=x&amp;apiBase=y yields "?a=1&amp;a=2". A
    /// query left empty yields "" rather than "?".
    /// </summary>
    public static string ForwardQuery(NameValueCollection query)
    {
        if (query is null || query.Count == 0) return "";
        var pairs = new List<string>();
        foreach (var raw in query.AllKeys.Select(k => k ?? ""))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (raw.Equals("token", StringComparison.OrdinalIgnoreCase)) continue;
            if (ControlFields.Contains(raw)) continue;
            // WebUtility.UrlEncode writes a space as '+'. A key with no values adds nothing.
            foreach (var v in query.GetValues(raw) ?? Array.Empty<string>())
                pairs.Add(WebUtility.UrlEncode(raw) + "=" + WebUtility.UrlEncode(v ?? ""));
        }
        return pairs.Count == 0 ? "" : "?" + string.Join("&", pairs);
    }

    /// <summary>
    /// Throws ArgumentException when options or its ApiBase is missing. Non-success upstream
    /// statuses come back in StatusCode instead of being thrown, and a blank response body becomes
    /// "{}".
    /// </summary>
    public static async Task<TinyboxElvitiaResponse> SendAsync(
        string method, string serverPath, TinyboxElvitiaOptions options, JsonElement body)
    {
        if (string.IsNullOrWhiteSpace(options?.ApiBase))
            throw new ArgumentException("api_base required");

        var url = options.ApiBase.TrimEnd('/') + serverPath;
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (!string.IsNullOrWhiteSpace(options.AuthToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.AuthToken);
        if (!string.IsNullOrWhiteSpace(options.Cookie))
            request.Headers.TryAddWithoutValidation("Cookie", options.Cookie);

        // The method is compared exactly. Every other method gets a JSON body, which is "{}" when
        // the incoming body is not an object.
        if (method != "GET" && method != "HEAD")
        {
            var payload = StripControlFields(body).ToJsonString(TinyboxJson.Options);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        }

        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(text)) text = "{}";
        return new TinyboxElvitiaResponse { StatusCode = (int)response.StatusCode, Body = text };
    }

    /// <summary>
    /// Copies each top-level property except control fields, re-parsing its raw text so the result
    /// shares nothing with the source. Nested objects are copied whole, so control names inside
    /// them remain. Non-object input, including an undefined element, yields an empty object.
    /// </summary>
    public static JsonObject StripControlFields(JsonElement body)
    {
        var result = new JsonObject();
        if (body.ValueKind != JsonValueKind.Object) return result;
        foreach (var prop in body.EnumerateObject())
        {
            if (ControlFields.Contains(prop.Name)) continue;
            result[prop.Name] = JsonNode.Parse(prop.Value.GetRawText());
        }
        return result;
    }
}

internal static class TinyboxElvitiaPtyRelays
{
    private static readonly ConcurrentDictionary<string, TinyboxElvitiaPtyRelay> Relays = new();

    /// <summary>
    /// A missing InstanceId on the request is filled from the argument. An existing relay for the
    /// id is stopped with reason "replaced". The new relay is started only if it is the one the
    /// dictionary holds after AddOrUpdate, and the returned status comes from that stored relay.
    /// </summary>
    public static TinyboxPtyRelayStatus Start(string instanceId, PtySession session, TinyboxPtyRelayRequest request)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));
        request ??= new TinyboxPtyRelayRequest();
        request.InstanceId = string.IsNullOrWhiteSpace(request.InstanceId) ? instanceId : request.InstanceId;

        var relay = new TinyboxElvitiaPtyRelay(instanceId, session, request);
        var existing = Relays.AddOrUpdate(instanceId, relay, (_, old) =>
        {
            old.Stop("replaced");
            return relay;
        });
        if (ReferenceEquals(existing, relay))
            relay.Start();
        return existing.Status();
    }

    public static TinyboxPtyRelayStatus Status(string instanceId)
    {
        if (!Relays.TryGetValue(instanceId, out var relay))
            return new TinyboxPtyRelayStatus { InstanceId = instanceId, State = "stopped", Running = false };
        return relay.Status();
    }

    /// <summary>
    /// Removes the relay first, then stops it with the given reason and reports its status. An
    /// unknown id yields the same stopped status as Status.
    /// </summary>
    public static TinyboxPtyRelayStatus Stop(string instanceId, string reason = "stopped")
    {
        if (!Relays.TryRemove(instanceId, out var relay))
            return new TinyboxPtyRelayStatus { InstanceId = instanceId, State = "stopped", Running = false };
        relay.Stop(reason);
        return relay.Status();
    }
}
